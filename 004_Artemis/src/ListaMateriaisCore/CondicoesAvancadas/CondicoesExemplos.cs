using System;
using System.Collections.Generic;

namespace ListaMateriaisCore.CondicoesAvancadas
{
    /// <summary>
    /// Gera uma configuração avançada de partida com as categorias mais comuns
    /// do dia-a-dia de uma lista de materiais, e cards pré-carregados cobrindo
    /// os casos típicos (PVC/PPR/CPVC/Cobre/Ferro Fundido, conexões, diâmetros,
    /// marcas brasileiras e influenciadores BIM conhecidos).
    ///
    /// É só um ponto de partida: o usuário pode editar qualquer coisa na tela.
    /// </summary>
    public static class CondicoesExemplos
    {
        // ── helpers ───────────────────────────────────────────────────────────

        private static No Regra(CampoRegra c, OperadorRegra op, string v)
            => CondicoesFactory.NovaRegra(c, op, v);

        /// <summary>
        /// Cria um grupo com a composição indicada (E ou OU) e os filhos dados.
        /// </summary>
        private static No Grupo(TipoComposicao comp, params No[] filhos)
        {
            // The factory only supplies an empty root group, so the composition and children are
            // overwritten here; callers pass the array that becomes the child list.
            var g = CondicoesFactory.NovoGrupoRaiz();
            g.Composicao = comp;
            g.Filhos = new List<No>(filhos);
            return g;
        }

        /// <summary>
        /// E and OU are short wrappers so the card trees below read like the boolean expression
        /// they build.
        /// </summary>
        private static No E(params No[] f)  => Grupo(TipoComposicao.E,  f);
        private static No OU(params No[] f) => Grupo(TipoComposicao.OU, f);

        /// <summary>
        /// Pares (chaveNome[], termosDescricao[]). Para cada chave de nome de parâmetro,
        /// exige que o nome contenha a chave e que a descrição contenha algum dos termos.
        /// </summary>
        private static No Busca(string[] chavesNome, params string[] termos)
        {
            // Builds one E(name contains key, description matches) branch per key and joins them
            // with OU, so a match on any one parameter key is enough.
            var opcoes = new List<No>();
            foreach (var ch in chavesNome)
            {
                var descrTermos = new List<No>();
                foreach (var t in termos)
                    descrTermos.Add(Regra(CampoRegra.Descricao, OperadorRegra.Contem, t));
                // A single term is used directly instead of wrapping it in a one-child OU group.
                // With one key and terms "PN12", "PN 12" the result is OU(E(name contains key,
                // OU(descr contains "PN12", descr contains "PN 12"))).
                No descrBusca = descrTermos.Count == 1 ? descrTermos[0] : OU(descrTermos.ToArray());
                opcoes.Add(E(
                    Regra(CampoRegra.NomeParametro, OperadorRegra.Contem, ch),
                    descrBusca));
            }
            // Even a single key is returned inside an OU group, so every Busca result has the same
            // shape. With no keys the group has no children.
            return OU(opcoes.ToArray());
        }

        /// <summary>Busca só no nome — serve para os curingas (vai em 10).</summary>
        private static No BuscaNome(params string[] chavesNome)
        {
            // Only the parameter name is tested, with no description term, so these branches match
            // any item that has such a parameter at all; that is why they are given priority 10.
            var opcoes = new List<No>();
            foreach (var ch in chavesNome)
                opcoes.Add(Regra(CampoRegra.NomeParametro, OperadorRegra.Contem, ch));
            return OU(opcoes.ToArray());
        }

        /// <summary>
        /// The separator defaults to a single space; every category below passes " " explicitly
        /// anyway.
        /// </summary>
        private static Categoria Cat(string nome, int ordem, string sep = " ")
        {
            var c = CondicoesFactory.NovaCategoria(nome, ordem);
            c.Separador = sep;
            return c;
        }

        /// <summary>
        /// The card is created empty for the given category id and then filled in; the id must come
        /// from a category added to cfg.Categorias, or the card has no category to attach to.
        /// </summary>
        private static Condicao Card(string nome, string catId, int prio, string valor, No raiz)
        {
            var c = CondicoesFactory.NovaCondicaoVazia(catId);
            c.Nome = nome;
            c.Prioridade = prio;
            c.ValorAtribuido = valor;
            c.Raiz = raiz;
            return c;
        }

        // ── construtor principal ──────────────────────────────────────────────

        public static ConfiguracaoAvancada Construir()
        {
            var cfg = new ConfiguracaoAvancada();

            // ── categorias (na ordem em que aparecem no parâmetro final) ──────

            var catNome      = Cat("Nome (peça)",            1, " ");
            var catMaterial  = Cat("Material",               2, " ");
            var catDiametro  = Cat("Diâmetro",               3, " ");
            var catMarca     = Cat("Marca",                  4, " ");
            var catDescricao = Cat("Descrição completa",     5, " ");
            var catAutor     = Cat("Nome do Influenciador",  6, " ");
            var catSobra     = Cat("Termos eliminados",      7, " ");

            // This insertion order matches the order numbers 1 to 7 given to Cat, so the list and
            // the ordem values agree.
            cfg.Categorias.AddRange(new[]
            {
                catNome, catMaterial, catDiametro, catMarca, catDescricao, catAutor, catSobra
            });

            // Cards are added to the configuration's own list, so every conds.Add below changes
            // cfg directly.
            var conds = cfg.Condicoes;

            // "Descri" is a prefix so that a Contem test matches both the Portuguese and the
            // English parameter name.
            const string pDesc  = "Descri";                 // "Descrição", "Description"
            const string pNome  = "Nome";
            const string pTipo  = "Tipo";
            const string pFam   = "Família";
            const string pDiam  = "Diâmetro";
            const string pBit   = "Bitola";
            const string pMarca = "Fabricante";
            const string pManuf = "Manufacturer";

            // chaves de nome reaproveitadas pelos cards de grupo
            var CHAVES_NOME_OBJETO = new[] { pDesc, pTipo, pNome, pFam, "Family", "Conexão" };
            // Every key list except CHAVES_NOME_OBJETO also contains pDesc, so a term written in
            // the description parameter can match several categories at the same time.
            var CHAVES_DESCRICAO   = new[] { pDesc, "Description", "Observ", "Comentário" };
            var CHAVES_MATERIAL    = new[] { pDesc, "Material", "Mat." };
            var CHAVES_DIAMETRO    = new[] { pDesc, pDiam, "Diameter", pBit, "DN", "Tamanho", "Size" };
            var CHAVES_MARCA       = new[] { pDesc, pMarca, pManuf, "Marca", pTipo, pFam };
            var CHAVES_AUTOR       = new[] { pDesc, "Autor", "Author", pMarca, "Comentário", "Comment", "Keynote", "Fonte" };
            var CHAVES_SOBRA       = new[] { pNome, pTipo, pFam, "Family", "Type", pDesc };

            // ───────────────────────────────────────────────────────────────
            // 1) MATERIAL — curinga primeiro, depois os específicos.
            // ───────────────────────────────────────────────────────────────

            // Curinga de material: prioridade 10.
            conds.Add(Card("Materiais gerais (curinga)", catMaterial.Id, 10,
                "{Descricao}",
                BuscaNome(CHAVES_MATERIAL)));

            // ── PVC Marrom (água fria soldável) ──  a partir daqui a prioridade sobe
            // pra 100+ — assim uma peça com descrição específica (ex.: "Soldável
            // Marrom") bate neste card e não no curinga genérico.
            conds.Add(Card("PVC Marrom (água fria)", catMaterial.Id, 100,
                "PVC Marrom",
                Busca(CHAVES_MATERIAL,
                    "PVC Marrom", "Marrom", "PVC Soldável",
                    "Soldável Marrom", "Água Fria Soldável")));

            // ── PVC Branco (esgoto) ──
            conds.Add(Card("PVC Branco (esgoto)", catMaterial.Id, 100,
                "PVC Branco",
                Busca(CHAVES_MATERIAL,
                    "PVC Branco", "Branco", "Esgoto Branco")));

            // ── PVC Série Normal (esgoto) ──  SN é a sigla padrão.
            conds.Add(Card("PVC Série Normal", catMaterial.Id, 110,
                "PVC Série Normal",
                Busca(CHAVES_MATERIAL,
                    "Série Normal", "Serie Normal", "Esgoto Série Normal",
                    " SN")));

            // ── PVC Série Reforçada (esgoto) ──  SR é a sigla padrão.
            conds.Add(Card("PVC Série Reforçada", catMaterial.Id, 110,
                "PVC Série Reforçada",
                Busca(CHAVES_MATERIAL,
                    "Série Reforçada", "Serie Reforçada", "Reforçada",
                    "Série R", " SR")));

            // ── PVC Silentium ──
            conds.Add(Card("PVC Silentium", catMaterial.Id, 120,
                "PVC Silentium",
                Busca(CHAVES_MATERIAL,
                    "Silentium", "Silent", "Acústico", "Silencioso")));

            // ── PVC Redux ──
            conds.Add(Card("PVC Redux", catMaterial.Id, 120,
                "PVC Redux",
                Busca(CHAVES_MATERIAL,
                    "Redux")));

            // ── PVC Roscável ──
            conds.Add(Card("PVC Roscável", catMaterial.Id, 100,
                "PVC Roscável",
                Busca(CHAVES_MATERIAL,
                    "Roscável", "Roscavel", "PVC Rosca", "Água Fria Roscável")));

            // ── PVC Soldável (genérico) — prioridade abaixo do Marrom para não engolir.
            conds.Add(Card("PVC Soldável", catMaterial.Id, 90,
                "PVC Soldável",
                Busca(CHAVES_MATERIAL,
                    "Soldável", "Soldavel")));

            // ── PVC PBA (junta elástica) ──
            conds.Add(Card("PVC PBA (junta elástica)", catMaterial.Id, 100,
                "PVC PBA",
                Busca(CHAVES_MATERIAL,
                    "PBA", "Junta Elástica", "Ponta e Bolsa", "JE ")));

            // ── PVC DEFOFO NBR7665 ──
            conds.Add(Card("PVC DEFOFO", catMaterial.Id, 100,
                "PVC DEFOFO",
                Busca(CHAVES_MATERIAL,
                    "DEFOFO", "DeFoFo", "Defofo")));

            // ── CPVC (água quente) ──
            conds.Add(Card("CPVC (água quente)", catMaterial.Id, 110,
                "CPVC",
                Busca(CHAVES_MATERIAL,
                    "CPVC", "Aquatherm", "C-PVC")));

            // ── PPR (curinga) + PPR PN12 + PPR PN20 ──  prioridade conforme a precisão.
            conds.Add(Card("PPR (geral)", catMaterial.Id, 90,
                "PPR",
                Busca(CHAVES_MATERIAL,
                    "PPR", "Polipropileno")));

            // ── PPR PN12 — múltiplas formas que aparecem nas planilhas de fornecedores.
            conds.Add(Card("PPR PN12", catMaterial.Id, 120,
                "PPR PN12",
                Busca(CHAVES_MATERIAL,
                    "PPR PN12", "PN12", "PN 12")));

            // ── PPR PN20 ──
            conds.Add(Card("PPR PN20", catMaterial.Id, 120,
                "PPR PN20",
                Busca(CHAVES_MATERIAL,
                    "PPR PN20", "PN20", "PN 20")));

            // ── PEX ──
            conds.Add(Card("PEX", catMaterial.Id, 100,
                "PEX",
                Busca(CHAVES_MATERIAL,
                    "PEX", "Polietileno Reticulado")));

            // ── Multicamada (PEX + alumínio) ──
            conds.Add(Card("Multicamada (PEX-AL)", catMaterial.Id, 100,
                "Multicamada",
                Busca(CHAVES_MATERIAL,
                    "Multicamada", "PEX-AL", "PEX/AL")));

            // ── Cobre ──
            conds.Add(Card("Cobre", catMaterial.Id, 100,
                "Cobre",
                Busca(CHAVES_MATERIAL,
                    "Cobre", "Cu ")));

            // ── Aço Galvanizado ──
            conds.Add(Card("Aço Galvanizado", catMaterial.Id, 100,
                "Aço Galvanizado",
                Busca(CHAVES_MATERIAL,
                    "Galvanizado", "Aço Galv", "Ferro Galv")));

            // ── Ferro Fundido ──
            conds.Add(Card("Ferro Fundido", catMaterial.Id, 100,
                "Ferro Fundido",
                Busca(CHAVES_MATERIAL,
                    "Ferro Fundido", "FoFo", "Fundido")));

            // ───────────────────────────────────────────────────────────────
            // 2) NOME DA PEÇA (curinga + específicos)
            // ───────────────────────────────────────────────────────────────

            // Curinga de peça: prioridade baixa (10) engolida por cards específicos.
            conds.Add(Card("Nome — geral (curinga)", catNome.Id, 10,
                "{NomeFamilia}",
                BuscaNome(CHAVES_NOME_OBJETO)));

            // Each row is { value assigned, search terms... }. Rows are placed from most specific
            // to least specific because priority falls by one per row (see below).
            string[][] J =
            {
                new[] { "Joelho 90",
                        "joelho 90", "joelho90", "cotovelo 90" },
                new[] { "Joelho 45",
                        "joelho 45", "joelho45", "cotovelo 45" },
                new[] { "Joelho",
                        "joelho", "cotovelo" },
                new[] { "Tê",
                        "tê", "tee", "te de", "te red", "tê de" },
                new[] { "Cruzeta",
                        "cruzeta", "cruz " },
                new[] { "Luva",
                        "luva" },
                new[] { "Curva",
                        "curva" },
                new[] { "Redução",
                        "redução", "reducao", "bucha de red", "red. ", "reducão" },
                new[] { "Registro",
                        "registro" },
                new[] { "Válvula",
                        "válvula", "valvula" },
                new[] { "Adaptador",
                        "adaptador", "adapt" },
                new[] { "União",
                        "união", "uniao" },
                new[] { "Cap/Tampão",
                        "cap", "tampão", "plug", "tampa " },
                new[] { "Bucha",
                        "bucha" },
                new[] { "Níple",
                        "níple", "nipel", "niple" },
                new[] { "Tubo",
                        "tubo", "barra " },
                new[] { "Sifão",
                        "sifão", "sifao" },
                new[] { "Ralo",
                        "ralo" },
                new[] { "Caixa Sifonada",
                        "caixa sifonada", "caixa sif" },
                new[] { "Conexão (genérico)",
                        "conexão", "conexao" },
            };

            // Priority starts at 119 and goes down by one per row, so "Joelho 90" gets 119 and
            // "Conexão (genérico)" gets 100. Moving a row changes its priority.
            var pi = 100 + J.Length - 1;
            foreach (var par in J)
            {
                // Element 0 is the label and the rest are search terms. A row holding only a label
                // would produce a Busca with no description terms.
                var outros = new string[par.Length - 1];
                Array.Copy(par, 1, outros, 0, outros.Length);
                // Removing " (genérico)" turns the label "Conexão (genérico)" into the assigned
                // value "Conexão"; the other labels are used unchanged.
                conds.Add(Card(
                    par[0], catNome.Id, pi--,
                    par[0].Replace(" (genérico)", ""),
                    Busca(CHAVES_NOME_OBJETO, outros)));
            }

            // ───────────────────────────────────────────────────────────────
            // 3) DIÂMETRO
            // ───────────────────────────────────────────────────────────────

            conds.Add(Card("Diâmetro — geral (curinga)", catDiametro.Id, 10,
                "{Descricao}",
                BuscaNome(CHAVES_DIAMETRO)));

            // Each row is { label, terms... }. The label is used both as the card name and as the
            // assigned value.
            string[][] D =
            {
                new[] { "½\" (20 mm)",     "½", "1/2\"",  "20 mm", "20mm", "DN15", "DN 15" },
                new[] { "¾\" (25 mm)",     "¾", "3/4\"",  "25 mm", "25mm", "DN20", "DN 20" },
                new[] { "1\" (32 mm)",     "1\"", "32 mm", "32mm", "DN25", "DN 25" },
                new[] { "1¼\" (40 mm)",    "1¼\"", "1.1/4", "40 mm", "40mm", "DN32", "DN 32" },
                new[] { "1½\" (50 mm)",    "1½\"", "1.1/2", "50 mm", "50mm", "DN40", "DN 40" },
                new[] { "2\" (60 mm)",     "2\"", "60 mm", "60mm", "DN50", "DN 50" },
                new[] { "2½\" (75 mm)",    "2½\"", "2.1/2", "75 mm", "75mm", "DN65", "DN 65" },
                new[] { "3\" (85 mm)",     "3\"", "85 mm", "85mm", "DN75", "DN 75" },
                new[] { "4\" (110 mm)",    "4\"", "110 mm", "110mm", "DN100", "DN 100" },
                new[] { "100 mm (esgoto)", "100 mm", "100mm" },
                new[] { "150 mm (esgoto)", "150 mm", "150mm", "DN150" },
            };

            // Rows whose terms contain another row's terms get a higher priority, so an item whose
            // text holds terms from two rows is labeled by the more specific card.
            int[] prioD = { 110, 110, 100, 120, 120, 100, 120, 100, 100, 100, 130 };
            var iD = 0;
            foreach (var d in D)
            {
                var termos = new string[d.Length - 1];
                Array.Copy(d, 1, termos, 0, termos.Length);
                conds.Add(Card(d[0], catDiametro.Id, prioD[iD++], d[0],
                    Busca(CHAVES_DIAMETRO, termos)));
            }

            // ───────────────────────────────────────────────────────────────
            // 4) MARCA / FABRICANTE
            // ───────────────────────────────────────────────────────────────

            conds.Add(Card("Marca — geral (curinga)", catMarca.Id, 10,
                "{Descricao}",
                BuscaNome(pMarca, pManuf, "Marca")));

            // Each brand name is used three times: as the card name, as the assigned value, and as
            // the only search term.
            string[] marcas =
            {
                "Amanco", "Tigre", "Krona", "Fortlev", "Plastilit",
                "Astra", "Deca", "Docol", "Tupy", "Schneider",
                "Tramontina", "Viqua", "Herc", "Mexichem", "Wetzel",
            };

            foreach (var m in marcas)
            {
                conds.Add(Card(m, catMarca.Id, 100, m,
                    Busca(CHAVES_MARCA, m)));
            }

            // ───────────────────────────────────────────────────────────────
            // 5) DESCRIÇÃO COMPLETA (param "Descrição")
            // ───────────────────────────────────────────────────────────────
            conds.Add(Card(
                "Descrição completa (param 'descri')",
                catDescricao.Id, 100,
                "{Descricao}",
                BuscaNome(CHAVES_DESCRICAO)));

            // ───────────────────────────────────────────────────────────────
            // 6) NOME DO INFLUENCIADOR (autor da família)
            // ───────────────────────────────────────────────────────────────
            conds.Add(Card(
                "Influenciador / Autor (geral)",
                catAutor.Id, 10,
                "{Descricao}",
                BuscaNome("Autor", "Author", "Comentário", "Comment",
                          "Keynote", "Fonte")));

            // The second term contains the first, so any text matching "Vanterra Projetos" also
            // matches "Vanterra".
            conds.Add(Card("Vanterra Projetos", catAutor.Id, 100,
                "Vanterra Projetos",
                Busca(CHAVES_AUTOR, "Vanterra", "Vanterra Projetos")));

            conds.Add(Card("Otavio", catAutor.Id, 100,
                "Otavio",
                Busca(CHAVES_AUTOR, "Otavio")));

            conds.Add(Card("BiblioCAD", catAutor.Id, 100,
                "BiblioCAD",
                Busca(CHAVES_AUTOR, "BiblioCAD", "Bibliocad")));

            // Casa por qualquer menção a conteúdo BIM genérico.
            conds.Add(Card("ProjetEEE / BIM genérico", catAutor.Id, 80,
                "Conteúdo BIM",
                Busca(CHAVES_AUTOR, "BIM", "Revit Family",
                      "Família BIM", "Content")));

            // ───────────────────────────────────────────────────────────────
            // 7) TERMOS ELIMINADOS — prefixos/sufixos técnicos e nomes provisórios.
            // ───────────────────────────────────────────────────────────────
            string[] PREFIXOS_SUFIXOS_TECNICOS =
            {
                "AN_", "SAN_", "HID_", "ELE_", "PVC_", "M_",
            };

            // The same value "(descartar)" is assigned by every card in this category; they differ
            // only in the terms they look for.
            conds.Add(Card("Prefixos de família (AN_/SAN_/HID_)", catSobra.Id, 100,
                "(descartar)",
                Busca(CHAVES_SOBRA, PREFIXOS_SUFIXOS_TECNICOS)));

            string[] SUFIXOS_TECNICOS =
            {
                "_FAMILIA", "_TEMP", "_BAK", "_OLD", "_REV",
            };

            conds.Add(Card("Sufixos / técnicos (_FAMILIA, _TEMP)", catSobra.Id, 100,
                "(descartar)",
                Busca(CHAVES_SOBRA, SUFIXOS_TECNICOS)));

            conds.Add(Card("Provisórios (teste/dummy/cópia)", catSobra.Id, 100,
                "(descartar)",
                Busca(CHAVES_SOBRA,
                      "teste", "dummy", "cópia", "copy",
                      "provisório", "rascunho", "xxx")));

            // This card has priority 80, below the other discard cards at 100.
            conds.Add(Card("Genéricos do Revit", catSobra.Id, 80,
                "(descartar)",
                Busca(CHAVES_SOBRA,
                      "Genérico", "Generic", "Padrão", "Default",
                      "Sem Nome", "Modelo Genérico")));

            return cfg;
        }
    }
}
