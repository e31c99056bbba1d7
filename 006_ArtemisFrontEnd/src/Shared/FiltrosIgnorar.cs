using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using CondicoesAvancadas = ListaMateriaisCore.CondicoesAvancadas;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>
    /// Os filtros «ignorar»: cada um é uma árvore de condições (CondicoesAvancadas.No) gravada no
    /// Artemis.cfg como «prefixo + NN = JSON», mais «total» e «migracoes» em cada assunto. As listas
    /// antigas de palavras separadas por vírgula viram, cada palavra, um filtro desses.
    /// </summary>
    /// <remarks>
    /// A forma do JSON é só [DataContract]/[DataMember] do No; leitor e gravador usam o mesmo serializador.</remarks>
    public static class FiltrosIgnorar
    {
        public const string PREFIXO_CFG_PECA = "filtro_ignorar_peca_";
        public const string PREFIXO_CFG_ACESSORIO = "filtro_ignorar_acessorio_";
        /// <summary>Prefixo das exceções dos equipamentos hidráulicos.</summary>
        public const string PREFIXO_CFG_EQUIPHIDR = "filtro_ignorar_equiphidr_";
        public const string SUFIXO_TOTAL = "total";
        /// <summary>
        /// As chaves antigas do cfg, com a lista de palavras por vírgula.</summary>
        public const string CHAVE_LEGADO_PECA = "peca_skip_keywords";
        public const string CHAVE_LEGADO_ACESSORIO = "acc_skip_keywords";
        public const string CHAVE_LEGADO_EQUIPHIDR = "filtros_equiphidr";
        /// <summary>
        /// A lista de fábrica das palavras do assunto das peças.</summary>
        public const string PALAVRAS_FABRICA_PECA = "antiespuma, porta grelha, porta-grelha, prolongamento, grelha quadrada";
        /// <summary>A palavra da «Torneira Boia», filtro de fábrica antigo que a migração D339 tira.</summary>
        public const string PALAVRA_FABRICA_TORNEIRA_BOIA = "torneira boia";
        public const string MIGRACAO_D339 = "D339";
        /// <summary>A família com esta palavra nunca é pulada pelos filtros vindos de palavra.</summary>
        private const string PROTEGIDA_FAMILIA = "sifonada";
        /// <summary>Palavra que pula a peça pela família mesmo quando ela é protegida.</summary>
        private const string PULA_MESMO_PROTEGIDA = "prolongamento";
        public const string PREFIXO_CFG_CONEXAO = "filtro_ignorar_conexao_";
        /// <summary>
        /// Chave do cfg antigo com a opção de pular a conexão inteira, lida para montar a lista de fábrica das conexões.</summary>
        public const string CHAVE_LEGADO_CONEXAO = "conexao_pular_interno_de_conexao";
        /// <summary>Id de fábrica e rótulo da «Luva no joelho».</summary>
        public const string FABRICA_LUVA_NO_JOELHO = "luva_no_joelho";
        public const string ROTULO_LUVA_NO_JOELHO = "Luva (lançar só no joelho)";
        private const string PALAVRA_LUVA = "luva";
        /// <summary>
        /// Marcas dos filtros de fábrica das peças: cada um leva a sua, para a comparação por marca na migração.</summary>
        public const string MARCA_FAMILIA_NO_LOCAL = "d251_familia_no_local";
        public const string MARCA_BASE_DE_INERCIA = "d254_base_de_inercia";
        public const string ROTULO_FAMILIA_NO_LOCAL = "Família modelada no local";
        public const string TERMO_BASE_DE_INERCIA = "base de inércia";
        /// <summary>Sufixo da chave com as migrações já aplicadas ao assunto.</summary>
        public const string SUFIXO_MIGRACOES = "migracoes";
        public const string MIGRACAO_D251 = "D251";
        public const string MIGRACAO_D254 = "D254";
        /// <summary>A cadeia «Base de madeira»: «base» E «madeira», em família OU tipo.</summary>
        public const string MARCA_BASE_DE_MADEIRA = "d333_base_de_madeira";
        public const string ROTULO_BASE_DE_MADEIRA = "base de madeira";
        public const string MIGRACAO_D333 = "D333";

        /// <summary>
        /// A «Luva no joelho», filtro de fábrica do assunto de conexões: família OU tipo contém «luva».
        /// </summary>
        public static FiltroIgnorar LuvaNoJoelho()
        {
            CondicoesAvancadas.No grupo = RegraEnumeracao.NovoGrupo(CondicoesAvancadas.TipoComposicao.OU);
            grupo.Filhos.Add(RegraEnumeracao.NovaRegra(
                CondicoesAvancadas.CampoRegra.NomeFamilia,
                CondicoesAvancadas.OperadorRegra.Contem,
                PALAVRA_LUVA));
            grupo.Filhos.Add(RegraEnumeracao.NovaRegra(
                CondicoesAvancadas.CampoRegra.NomeTipo,
                CondicoesAvancadas.OperadorRegra.Contem,
                PALAVRA_LUVA));
            CondicoesAvancadas.No raiz = RegraEnumeracao.NovoGrupo(CondicoesAvancadas.TipoComposicao.E);
            raiz.Filhos.Add(grupo);
            return new FiltroIgnorar
            {
                Ativa = true,
                Rotulo = ROTULO_LUVA_NO_JOELHO,
                Raiz = raiz,
                Fabrica = FABRICA_LUVA_NO_JOELHO,
            };
        }

        /// <summary>
        /// Lista de fábrica do assunto de conexões: a «Luva no joelho», a menos que o valor legado
        /// seja um «não» («false», «0», «nao» ou «não»).</summary>
        public static List<FiltroIgnorar> FabricaConexao(string legadoPularInterno)
        {
            List<FiltroIgnorar> saida = new List<FiltroIgnorar>();
            // A null legacy value is read as an empty string, and an empty string is not one of
            // the «não» values.
            string legado = (legadoPularInterno ?? "").Trim().ToLowerInvariant();
            // Only these four spellings turn the default off, after trimming and lowercasing. An
            // empty or null legacy value keeps «Luva no joelho». For example, " False " gives
            // "false" and produces an empty list.
            bool zerou = legado == "false" || legado == "0" || legado == "nao" || legado == "não";
            if (!zerou) saida.Add(LuvaNoJoelho());
            return saida;
        }

        /// <summary>True se a família ou o tipo, normalizados, contêm «luva».</summary>
        public static bool EhLuva(string nomeFamilia, string nomeTipo)
        {
            string f = RegrasEnumeracao.Normalizar(nomeFamilia ?? "");
            string t = RegrasEnumeracao.Normalizar(nomeTipo ?? "");
            return f.IndexOf(PALAVRA_LUVA, StringComparison.Ordinal) >= 0
                || t.IndexOf(PALAVRA_LUVA, StringComparison.Ordinal) >= 0;
        }

        /// <summary>O filtro ativo de fábrica com aquele id, ou null se não houver.</summary>
        public static FiltroIgnorar DeFabricaAtiva(List<FiltroIgnorar> filtros, string id)
        {
            if (filtros == null || string.IsNullOrEmpty(id)) return null;
            foreach (FiltroIgnorar f in filtros)
                if (f != null && f.Ativa && string.Equals(f.Fabrica, id, StringComparison.Ordinal)) return f;
            return null;
        }

        /// <summary>
        /// Decide se uma conexão é pulada: uma luva só é pulada com a «Luva no joelho» ativa; as
        /// outras seguem a opção fixa.
        /// </summary>
        public static bool PularInternoDeConexao(List<FiltroIgnorar> excecoes, bool pularFixo, string nomeFamilia, string nomeTipo, out string motivo)
        {
            motivo = null;
            // The luva test comes first, so pularFixo never applies to a luva.
            if (EhLuva(nomeFamilia, nomeTipo))
            {
                FiltroIgnorar fab = DeFabricaAtiva(excecoes, FABRICA_LUVA_NO_JOELHO);
                // An active factory «Luva no joelho» is required to skip a luva. Without it a luva
                // is kept even when pularFixo is true.
                if (fab == null) return false;
                motivo = "conexao, excecao " + fab.Rotulo;
                return true;
            }
            if (!pularFixo) return false;
            motivo = "conexao";
            return true;
        }

        /// <summary>
        /// O resumo legível de um filtro; a «Luva no joelho» tem texto próprio.
        /// </summary>
        public static string ResumoDe(FiltroIgnorar f)
        {
            if (f == null) return "";
            if (string.Equals(f.Fabrica, FABRICA_LUVA_NO_JOELHO, StringComparison.Ordinal))
                return "a luva dentro de outra conexão: só a conexão (o joelho) recebe tag";
            return Resumir(f.Raiz);
        }

        /// <summary>
        /// Filtro de fábrica: parâmetro «Família no local» igual a «Sim».</summary>
        public static FiltroIgnorar FamiliaNoLocal()
        {
            CondicoesAvancadas.No termo = RegraEnumeracao.NovaRegra(
                CondicoesAvancadas.CampoRegra.ParametroCustom,
                CondicoesAvancadas.OperadorRegra.Igual,
                "Sim");
            termo.NomeParametroCustom = "Família no local";
            CondicoesAvancadas.No raiz = RegraEnumeracao.NovoGrupo(CondicoesAvancadas.TipoComposicao.E);
            raiz.Filhos.Add(termo);
            return new FiltroIgnorar
            {
                Ativa = true,
                Rotulo = ROTULO_FAMILIA_NO_LOCAL,
                Raiz = raiz,
                Marca = MARCA_FAMILIA_NO_LOCAL,
            };
        }

        /// <summary>
        /// Filtro de fábrica: família OU tipo contém «base de inércia».
        /// </summary>
        public static FiltroIgnorar BaseDeInercia()
        {
            CondicoesAvancadas.No grupo = RegraEnumeracao.NovoGrupo(CondicoesAvancadas.TipoComposicao.OU);
            grupo.Filhos.Add(RegraEnumeracao.NovaRegra(
                CondicoesAvancadas.CampoRegra.NomeFamilia,
                CondicoesAvancadas.OperadorRegra.Contem,
                TERMO_BASE_DE_INERCIA));
            grupo.Filhos.Add(RegraEnumeracao.NovaRegra(
                CondicoesAvancadas.CampoRegra.NomeTipo,
                CondicoesAvancadas.OperadorRegra.Contem,
                TERMO_BASE_DE_INERCIA));
            CondicoesAvancadas.No raiz = RegraEnumeracao.NovoGrupo(CondicoesAvancadas.TipoComposicao.E);
            raiz.Filhos.Add(grupo);
            return new FiltroIgnorar { Ativa = true, Rotulo = TERMO_BASE_DE_INERCIA, Raiz = raiz, Marca = MARCA_BASE_DE_INERCIA };
        }

        /// <summary>«Base» E «madeira», cada uma em família OU tipo, em qualquer ordem.</summary>
        public static FiltroIgnorar BaseDeMadeira()
        {
            CondicoesAvancadas.No raiz = RegraEnumeracao.NovoGrupo(CondicoesAvancadas.TipoComposicao.E);
            string[] palavras = { "base", "madeira" };
            foreach (string palavra in palavras)
            {
                CondicoesAvancadas.No grupo = RegraEnumeracao.NovoGrupo(CondicoesAvancadas.TipoComposicao.OU);
                grupo.Filhos.Add(RegraEnumeracao.NovaRegra(CondicoesAvancadas.CampoRegra.NomeFamilia, CondicoesAvancadas.OperadorRegra.Contem, palavra));
                grupo.Filhos.Add(RegraEnumeracao.NovaRegra(CondicoesAvancadas.CampoRegra.NomeTipo, CondicoesAvancadas.OperadorRegra.Contem, palavra));
                raiz.Filhos.Add(grupo);
            }
            return new FiltroIgnorar { Ativa = true, Rotulo = ROTULO_BASE_DE_MADEIRA, Raiz = raiz, Marca = MARCA_BASE_DE_MADEIRA };
        }

        /// <summary>
        /// Os filtros de fábrica com marca do assunto; só o das peças tem.</summary>
        public static List<FiltroIgnorar> NovasDeFabrica(string prefixo)
        {
            List<FiltroIgnorar> saida = new List<FiltroIgnorar>();
            // Only the parts subject has marked factory filters. Every other prefix gets an empty
            // list, so MigracoesDaVersao returns "" for them and no «migracoes» line is written.
            if (!string.Equals(prefixo, PREFIXO_CFG_PECA, StringComparison.OrdinalIgnoreCase)) return saida;
            saida.Add(FamiliaNoLocal());
            saida.Add(BaseDeInercia());
            saida.Add(BaseDeMadeira());
            return saida;
        }

        /// <summary>O id da migração que trouxe o filtro de fábrica com aquela marca, ou null.</summary>
        private static string _IdMigracao(string marca)
        {
            if (string.Equals(marca, MARCA_FAMILIA_NO_LOCAL, StringComparison.Ordinal)) return MIGRACAO_D251;
            if (string.Equals(marca, MARCA_BASE_DE_INERCIA, StringComparison.Ordinal)) return MIGRACAO_D254;
            if (string.Equals(marca, MARCA_BASE_DE_MADEIRA, StringComparison.Ordinal)) return MIGRACAO_D333;
            return null;
        }

        /// <summary>
        /// O valor de «migracoes» gravado pela versão atual: os ids das cadeias com marca e, nas
        /// peças, também a D339.</summary>
        public static string MigracoesDaVersao(string prefixo)
        {
            List<string> ids = NovasDeFabrica(prefixo)
                .Select(f => _IdMigracao(f.Marca)).Where(s => s != null).ToList();
            // D339 is recorded so the next load does not run the removal again and strip a
            // «torneira boia» filter the user created on purpose.
            if (string.Equals(prefixo, PREFIXO_CFG_PECA, StringComparison.OrdinalIgnoreCase)) ids.Add(MIGRACAO_D339);
            return String.Join(",", ids.ToArray());
        }

        /// <summary>
        /// A migração D339: nas peças, se ela ainda não consta em «migracoes», tira os filtros sem
        /// marca nem id de fábrica com a mesma árvore da palavra «torneira boia».</summary>
        private static int _TirarTorneiraBoiaD339(string prefixo, List<FiltroIgnorar> l, string marcas)
        {
            if (l == null || !string.Equals(prefixo, PREFIXO_CFG_PECA, StringComparison.OrdinalIgnoreCase)) return 0;
            foreach (string m in (marcas ?? "").Split(','))
                if (string.Equals(m.Trim(), MIGRACAO_D339, StringComparison.OrdinalIgnoreCase)) return 0;
            CondicoesAvancadas.No fab = DePalavra(PALAVRA_FABRICA_TORNEIRA_BOIA).Raiz;
            // Only filters with no Marca and no Fabrica are removed. A user filter is removed only
            // when its tree equals the old factory word tree exactly. The same word with other
            // conditions is kept.
            return l.RemoveAll(f => f != null && f.Marca == null && f.Fabrica == null && _MesmaArvore(f.Raiz, fab));
        }

        /// <summary>
        /// Aplica à lista as migrações de fábrica: tira a «Torneira Boia» e, se a lista já tinha
        /// filtros, acrescenta os de fábrica que faltam.</summary>
        public static List<FiltroIgnorar> ComNovasDeFabrica(string prefixo, List<FiltroIgnorar> l)
        {
            if (l == null) l = new List<FiltroIgnorar>();
            bool tinha = l.Count > 0;
            // «marcas» is passed as null, so D339 always applies here and every marked factory
            // filter is a candidate.
            _TirarTorneiraBoiaD339(prefixo, l, null);
            // An empty incoming list gets no factory filters here; the caller's own factory list
            // covers that case.
            if (tinha) _AcrescentarNovas(prefixo, l, null);
            return l;
        }

        /// <summary>
        /// Acrescenta os filtros de fábrica cuja migração ainda não consta em «migracoes» e que a
        /// lista ainda não tem (mesma marca ou mesma árvore). Devolve quantos entraram.</summary>
        private static int _AcrescentarNovas(string prefixo, List<FiltroIgnorar> l, string marcas)
        {
            int acrescentadas = 0;
            HashSet<string> ja = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string m in (marcas ?? "").Split(','))
                if (m.Trim().Length > 0) ja.Add(m.Trim());
            foreach (FiltroIgnorar nova in NovasDeFabrica(prefixo))
            {
                string id = _IdMigracao(nova.Marca);
                // A filter whose migration id is already recorded is skipped even if it is missing
                // from the list. This lets a user delete a factory filter without it coming back.
                if (id == null || ja.Contains(id)) continue;
                bool jaTem = false;
                foreach (FiltroIgnorar f in l)
                    if (f != null && (string.Equals(f.Marca, nova.Marca, StringComparison.Ordinal) || _MesmaArvore(f.Raiz, nova.Raiz)))
                    {
                        jaTem = true;
                        break;
                    }
                if (jaTem) continue;
                // The flag marks the entries added during this load, as opposed to entries read
                // from the cfg.
                nova.EntrouAgora = true;
                l.Add(nova);
                acrescentadas++;
            }
            return acrescentadas;
        }

        private static bool _MesmaArvore(CondicoesAvancadas.No a, CondicoesAvancadas.No b)
        {
            if (a == null || b == null) return false;
            // The serialized trees are compared with every "Id" member stripped, so two trees that
            // differ only in their Ids count as the same. Everything else must match byte for
            // byte: field order, operator, text value and nesting.
            return String.Equals(_reId.Replace(_JsonNo(a), ""), _reId.Replace(_JsonNo(b), ""), StringComparison.Ordinal);
        }
        private static string _JsonNo(CondicoesAvancadas.No n)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(CondicoesAvancadas.No)).WriteObject(ms, n);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>A chave da contagem do assunto no cfg.</summary>
        public static string ChaveTotal(string prefixo) { return prefixo + SUFIXO_TOTAL; }

        /// <summary>True se a chave leva o prefixo dos filtros desse assunto (também <c>...total</c> e «migracoes»).</summary>
        public static bool EhChave(string chave, string prefixo)
        {
            return !String.IsNullOrEmpty(chave) && chave.Trim().StartsWith(prefixo, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A palavra solta da lista antiga como filtro: (família OU tipo OU descrição contém a palavra)
        /// E a família não contém a palavra protegida. Com «prolongamento», a família que contém a
        /// palavra pula sempre; tipo ou descrição só fora da família protegida.</summary>
        public static FiltroIgnorar DePalavra(string palavra)
        {
            string t = (palavra ?? "").Trim();
            CondicoesAvancadas.No palavraModelo;
            // The word is normalized before the «prolongamento» test, so other casing or spacing
            // of the word also takes the second branch.
            if (RegrasEnumeracao.Normalizar(t).IndexOf(PULA_MESMO_PROTEGIDA, StringComparison.Ordinal) < 0)
            {
                CondicoesAvancadas.No ou = RegraEnumeracao.NovoGrupo(CondicoesAvancadas.TipoComposicao.OU);
                ou.Filhos.Add(RegraEnumeracao.NovaRegra(CondicoesAvancadas.CampoRegra.NomeFamilia, CondicoesAvancadas.OperadorRegra.Contem, t));
                ou.Filhos.Add(RegraEnumeracao.NovaRegra(CondicoesAvancadas.CampoRegra.NomeTipo, CondicoesAvancadas.OperadorRegra.Contem, t));
                ou.Filhos.Add(RegraEnumeracao.NovaRegra(CondicoesAvancadas.CampoRegra.Descricao, CondicoesAvancadas.OperadorRegra.Contem, t));
                // Default shape: (family OR type OR description contains the word) AND the family
                // does not contain «sifonada».
                palavraModelo = RegraEnumeracao.NovoGrupo(CondicoesAvancadas.TipoComposicao.E);
                palavraModelo.Filhos.Add(ou);
                palavraModelo.Filhos.Add(RegraEnumeracao.NovaRegra(CondicoesAvancadas.CampoRegra.NomeFamilia, CondicoesAvancadas.OperadorRegra.NaoContem, PROTEGIDA_FAMILIA));
            }
            else
            {
                // In this branch a family containing the word matches even if it is the protected
                // «sifonada» one. Type or description matches only outside that family.
                CondicoesAvancadas.No ouSanitario = RegraEnumeracao.NovoGrupo(CondicoesAvancadas.TipoComposicao.OU);
                ouSanitario.Filhos.Add(RegraEnumeracao.NovaRegra(CondicoesAvancadas.CampoRegra.NomeTipo, CondicoesAvancadas.OperadorRegra.Contem, t));
                ouSanitario.Filhos.Add(RegraEnumeracao.NovaRegra(CondicoesAvancadas.CampoRegra.Descricao, CondicoesAvancadas.OperadorRegra.Contem, t));
                CondicoesAvancadas.No faltam = RegraEnumeracao.NovoGrupo(CondicoesAvancadas.TipoComposicao.E);
                faltam.Filhos.Add(ouSanitario);
                faltam.Filhos.Add(RegraEnumeracao.NovaRegra(CondicoesAvancadas.CampoRegra.NomeFamilia, CondicoesAvancadas.OperadorRegra.NaoContem, PROTEGIDA_FAMILIA));

                palavraModelo = RegraEnumeracao.NovoGrupo(CondicoesAvancadas.TipoComposicao.OU);
                palavraModelo.Filhos.Add(RegraEnumeracao.NovaRegra(CondicoesAvancadas.CampoRegra.NomeFamilia, CondicoesAvancadas.OperadorRegra.Contem, t));
                palavraModelo.Filhos.Add(faltam);
            }
            return new FiltroIgnorar { Ativa = true, Rotulo = t, Raiz = palavraModelo };
        }

        /// <summary>
        /// Lista legada (palavras por vírgula) em filtros, uma por palavra, sem repetir a mesma
        /// palavra normalizada.</summary>
        public static List<FiltroIgnorar> DePalavras(string listaPorVirgula)
        {
            List<FiltroIgnorar> saida = new List<FiltroIgnorar>();
            HashSet<string> ja = new HashSet<string>(StringComparer.Ordinal);
            foreach (string termo in (listaPorVirgula ?? "").Split(','))
            {
                string t = termo.Trim();
                if (t.Length == 0) continue;
                string normal = RegrasEnumeracao.Normalizar(t);
                // Duplicates are detected on the normalized form but the first spelling seen is
                // kept as the label. For example, "Grelha, grelha" gives one filter labelled
                // "Grelha".
                if (!ja.Add(normal)) continue;
                saida.Add(DePalavra(t));
            }
            return saida;
        }

        /// <summary>
        /// Como DePalavras, mas cada filtro olha só a família («família contém a palavra»).</summary>
        public static List<FiltroIgnorar> DePalavrasSoFamilia(string listaPorVirgula)
        {
            List<FiltroIgnorar> saida = new List<FiltroIgnorar>();
            HashSet<string> ja = new HashSet<string>(StringComparer.Ordinal);
            foreach (string termo in (listaPorVirgula ?? "").Split(','))
            {
                string t = termo.Trim();
                if (t.Length == 0) continue;
                // Same deduplication as DePalavras; the tree is just the single family rule inside
                // an E group.
                if (!ja.Add(RegrasEnumeracao.Normalizar(t))) continue;
                CondicoesAvancadas.No palavraModelo = RegraEnumeracao.NovoGrupo(CondicoesAvancadas.TipoComposicao.E);
                palavraModelo.Filhos.Add(RegraEnumeracao.NovaRegra(CondicoesAvancadas.CampoRegra.NomeFamilia, CondicoesAvancadas.OperadorRegra.Contem, t));
                saida.Add(new FiltroIgnorar { Ativa = true, Rotulo = t, Raiz = palavraModelo });
            }
            return saida;
        }

        /// <summary>True se algum filtro ativo pula o contexto.</summary>
        public static bool Casa(List<FiltroIgnorar> filtros, ContextoConexao ctx)
        {
            return Qual(filtros, ctx) != null;
        }

        /// <summary>
        /// O primeiro filtro ativo, na ordem da lista, que casa com o contexto, ou null. Filtros de
        /// fábrica (<c>Fabrica</c> preenchido) não entram nesta avaliação.</summary>
        public static FiltroIgnorar Qual(List<FiltroIgnorar> filtros, ContextoConexao ctx)
        {
            if (filtros == null || ctx == null) return null;
            foreach (FiltroIgnorar f in filtros)
                if (f != null && f.Ativa && f.Raiz != null && String.IsNullOrEmpty(f.Fabrica)
                    && RegrasEnumeracao.Avaliar(f.Raiz, ctx, 0)) return f;
            return null;
        }

        /// <summary>
        /// Remove da árvore as regras incompletas e os grupos que ficam vazios; devolve null se não
        /// sobra nada.</summary>
        public static CondicoesAvancadas.No SemRegrasVazias(CondicoesAvancadas.No raiz)
        {
            // SemRegrasVazias changes the tree in place; the same root is returned when anything
            // is left.
            if (!_Podar(raiz, 0)) return null;
            return raiz;
        }

        /// <summary>True se o nó continua na árvore depois da poda.</summary>
        private static bool _Podar(CondicoesAvancadas.No no, int prof)
        {
            // Nesting deeper than 8 levels is dropped, the same cap as in _Resumir and _Valores.
            if (no == null || prof > 8) return false;
            if (string.Equals(no.Tipo, "Grupo", StringComparison.OrdinalIgnoreCase))
            {
                // Children are pruned first, and a group is kept only if something survives. A
                // group that holds only empty groups disappears as well.
                no.Filhos = (no.Filhos ?? new List<CondicoesAvancadas.No>())
                    .Where(f => _Podar(f, prof + 1)).ToList();
                return no.Filhos.Count > 0;
            }
            if (no.Operador == null) return false;   // regra sem operador
            if (no.Campo == CondicoesAvancadas.CampoRegra.ParametroCustom && String.IsNullOrWhiteSpace(no.NomeParametroCustom))
                return false;
            // A no-value operator survives only on a custom parameter; on a built-in field the
            // rule is removed.
            if (RegrasEnumeracao.EhOperadorSemValor(no.Operador.Value))
                return no.Campo == CondicoesAvancadas.CampoRegra.ParametroCustom;
            if (RegrasEnumeracao.EhOperadorNumerico(no.Operador.Value))
                return no.ValorNum1 != null && (no.Operador.Value != CondicoesAvancadas.OperadorRegra.Entre || no.ValorNum2 != null);
            // Any other operator needs a non-blank text value.
            return !String.IsNullOrWhiteSpace(no.ValorTexto);
        }

        /// <summary>
        /// Resumo legível da árvore; a raiz só ganha parênteses quando negada. </summary>
        public static string Resumir(CondicoesAvancadas.No raiz)
        {
            return _Resumir(raiz, 0, true);
        }

        /// <summary>
        /// Resumo de um nó; um grupo OU de regras iguais sai na forma curta de _OuMesmoValor.
        /// </summary>
        private static string _Resumir(CondicoesAvancadas.No no, int prof, bool topo)
        {
            if (no == null) return "";
            if (prof > 8) return "...";
            if (!string.Equals(no.Tipo, "Grupo", StringComparison.OrdinalIgnoreCase))
                return RegrasEnumeracao.Resumir(no, 0);

            string esteCampoMesmo = _OuMesmoValor(no);
            // The short form is tried before the children are joined, so an OU of same-valued text
            // rules never gets parentheses.
            if (esteCampoMesmo != null) return esteCampoMesmo;

            List<string> partes = (no.Filhos ?? new List<CondicoesAvancadas.No>())
                .Select(f => _Resumir(f, prof + 1, false))
                .Where(t => t.Length > 0).ToList();
            if (partes.Count == 0) return "";
            string miolo = string.Join(
                no.Composicao.GetValueOrDefault() == CondicoesAvancadas.TipoComposicao.E ? " E " : " OU ", partes);
            // Inner groups with two or more parts are bracketed. The top group is bracketed only
            // when negated, so «NÃO» covers the whole expression.
            if (partes.Count > 1 && (!topo || no.Negado)) miolo = "(" + miolo + ")";
            return no.Negado ? "NÃO " + miolo : miolo;
        }

        /// <summary>
        /// Se o grupo é um OU só de regras de texto com o mesmo operador e o mesmo valor, devolve a
        /// forma curta «campo ou campo operador valor»; senão null.
        /// </summary>
        private static string _OuMesmoValor(CondicoesAvancadas.No g)
        {
            List<CondicoesAvancadas.No> filhos = g.Filhos ?? new List<CondicoesAvancadas.No>();
            // Negated groups, single-child groups and E groups never use the short form.
            if (g.Negado || filhos.Count < 2 || g.Composicao != CondicoesAvancadas.TipoComposicao.OU) return null;
            // Every child must be a plain non-negated rule with an operator, a non-numeric
            // operator and a built-in field. Custom parameters are excluded because their label
            // would need the parameter name.
            if (!filhos.All(f => f != null && !f.Negado && f.Operador != null && !string.Equals(f.Tipo, "Grupo", StringComparison.OrdinalIgnoreCase) && RegrasEnumeracao.EhOperadorNumerico(f.Operador.Value) == false && f.Campo.HasValue && f.Campo != CondicoesAvancadas.CampoRegra.ParametroCustom)) return null;
            CondicoesAvancadas.OperadorRegra op = filhos[0].Operador.Value;
            string v = filhos[0].ValorTexto ?? "";
            if (!filhos.All(f => f.Operador.Value == op && String.Equals(f.ValorTexto ?? "", v, StringComparison.Ordinal))) return null;
            List<string> campos = filhos.Select(f => RegrasEnumeracao.RotuloCampo(f.Campo.Value)).Distinct().ToList();
            // Distinct field labels are joined with commas and a final «ou». For example, three
            // fields A, B and C give "A, B ou C contém v".
            string rotulo = campos.Count == 1 ? campos[0]
                : String.Join(", ", campos.Take(campos.Count - 1)) + " ou " + campos[campos.Count - 1];
            return rotulo + " " + RegrasEnumeracao.RotuloOperador(op) + " " + v;
        }

        /// <summary>
        /// Rótulo de um filtro: os valores positivos das regras unidos por « + »; sem nenhum, o
        /// resumo; sem resumo, «Filtro».</summary>
        public static string RotuloDe(CondicoesAvancadas.No raiz)
        {
            List<string> valores = new List<string>();
            HashSet<string> vistos = new HashSet<string>(StringComparer.Ordinal);
            _Valores(raiz, valores, vistos, 0);
            // Example: rules «base» and «madeira» give "base + madeira". Repeats are dropped after
            // normalizing.
            if (valores.Count > 0) return string.Join(" + ", valores);
            string resumo = Resumir(raiz);
            return string.IsNullOrWhiteSpace(resumo) ? "Filtro" : resumo;
        }

        private static void _Valores(CondicoesAvancadas.No no, List<string> vals, HashSet<string> vistos, int prof)
        {
            if (no == null || prof > 8) return;
            if (string.Equals(no.Tipo, "Grupo", StringComparison.OrdinalIgnoreCase))
            {
                foreach (CondicoesAvancadas.No f in no.Filhos ?? new List<CondicoesAvancadas.No>()) _Valores(f, vals, vistos, prof + 1);
                return;
            }
            // parâmetro custom com «Existe»: o valor mostrado é o nome do parâmetro.
            if (!no.Negado && no.Operador == CondicoesAvancadas.OperadorRegra.Existe
                && no.Campo == CondicoesAvancadas.CampoRegra.ParametroCustom)
            {
                string campoSemValor = (no.NomeParametroCustom ?? "").Trim();
                if (campoSemValor.Length > 0 && vistos.Add(RegrasEnumeracao.Normalizar(campoSemValor)))
                    vals.Add(campoSemValor);
                return;
            }
            // Negated and negative rules and numeric rules add nothing, so the label lists only
            // what positively triggers the filter.
            if (no.Negado || no.Operador == null
                || no.Operador == CondicoesAvancadas.OperadorRegra.NaoContem
                || no.Operador == CondicoesAvancadas.OperadorRegra.NaoExiste
                || no.Operador == CondicoesAvancadas.OperadorRegra.Diferente
                || RegrasEnumeracao.EhOperadorNumerico(no.Operador.Value)) return;
            string v = (no.ValorTexto ?? "").Trim();
            // The «Família no local» pseudo parameter shows as its name when the value normalizes
            // to «Sim». Any other value shows as "Família no local = v".
            if (no.Campo == CondicoesAvancadas.CampoRegra.ParametroCustom
                && RegrasEnumeracao.EhPseudoFamiliaNoLocal(no.NomeParametroCustom))
                v = String.Equals(RegrasEnumeracao.Normalizar(v), RegrasEnumeracao.Normalizar("Sim"), StringComparison.Ordinal)
                    ? "Família no local" : "Família no local = " + v;
            if (v.Length > 0 && vistos.Add(RegrasEnumeracao.Normalizar(v))) vals.Add(v);
        }

        /// <summary>
        /// Carrega a lista do assunto do cfg; null se não há contagem (o chamador usa então a de fábrica).</summary>
        public static List<FiltroIgnorar> Carregar(string prefixo)
        {
            Dictionary<string, string> entradas = null;
            // Any failure reading the cfg is treated as no entries. The result is then null and
            // the caller falls back to factory defaults.
            try { entradas = ArtemisConfig.GetPrefixEntries(prefixo); } catch { entradas = null; }
            return _Montar(prefixo, entradas);
        }

        /// <summary>
        /// A mesma leitura, a partir das linhas de um cfg já lido.</summary>
        public static List<FiltroIgnorar> CarregarDeLinhas(string prefixo, IEnumerable<string> linhas)
        {
            Dictionary<string, string> entradas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (linhas != null)
                foreach (string l in linhas)
                {
                    if (String.IsNullOrEmpty(l)) continue;
                    string t = l.Trim();
                    if (t.Length == 0 || t.StartsWith("#")) continue;
                    int igual = t.IndexOf('=');
                    // This skips lines with no '=' and lines whose key would be empty.
                    if (igual < 1) continue;
                    string chave = t.Substring(0, igual).Trim();
                    // The key is stored without the prefix, so the result matches what
                    // GetPrefixEntries is expected to give _Montar: "01", "total", "migracoes".
                    if (chave.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase))
                        entradas[chave.Substring(prefixo.Length)] = t.Substring(igual + 1).Trim();
                }
            return _Montar(prefixo, entradas);
        }

        /// <summary>
        /// Monta a lista das entradas (chaves sem o prefixo): lê as numeradas de 1 até o total, na
        /// ordem, e aplica as migrações de fábrica conforme «migracoes».
        /// </summary>
        private static List<FiltroIgnorar> _Montar(string prefixo, IDictionary<string, string> entradas)
        {
            if (entradas == null) return null;
            string brutoTotal;
            if (!entradas.TryGetValue(SUFIXO_TOTAL, out brutoTotal)) return null;
            int total;
            // A missing, non-numeric or negative total gives null, the same as a subject that was
            // never saved.
            if (!int.TryParse((brutoTotal ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out total) || total < 0) return null;

            List<KeyValuePair<int, string>> ordenados = new List<KeyValuePair<int, string>>();
            foreach (KeyValuePair<string, string> kv in entradas)
            {
                int n;
                // Only numbered keys from 1 to total are read. Extra numbers beyond total are
                // ignored, and gaps are skipped. "01" and "1" both parse to 1; if both exist, both
                // are read.
                if (int.TryParse(kv.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n >= 1 && n <= total)
                    ordenados.Add(new KeyValuePair<int, string>(n, kv.Value));
            }
            ordenados.Sort((a, b) => a.Key.CompareTo(b.Key));

            List<FiltroIgnorar> saida = new List<FiltroIgnorar>();
            foreach (KeyValuePair<int, string> kv in ordenados)
            {
                FiltroIgnorarDto dto = _DeJson(kv.Value);
                // Entries whose JSON fails to parse or has no tree are dropped silently, so the
                // list can be shorter than total.
                if (dto == null || dto.Raiz == null) continue;
                saida.Add(new FiltroIgnorar
                {
                    Ativa = dto.Ativa,
                    Rotulo = String.IsNullOrWhiteSpace(dto.Rotulo) ? RotuloDe(dto.Raiz) : dto.Rotulo,
                    Raiz = dto.Raiz,
                    Fabrica = String.IsNullOrWhiteSpace(dto.Fabrica) ? null : dto.Fabrica,
                    Marca = String.IsNullOrWhiteSpace(dto.Marca) ? null : dto.Marca,
                });
            }

            string migracao = null;
            foreach (KeyValuePair<string, string> kv in entradas)
                if (String.Equals((kv.Key ?? "").Trim(), SUFIXO_MIGRACOES, StringComparison.OrdinalIgnoreCase)) migracao = kv.Value;
            // Factory filters are added only when the saved total is above zero. A saved total of
            // 0 means the user emptied the list, and that choice must not be undone on every load.
            if (total > 0) _AcrescentarNovas(prefixo, saida, migracao);
            // This runs after the additions and whatever the total is. A list that already records
            // D339 in «migracoes» keeps any «torneira boia» the user added back by hand.
            _TirarTorneiraBoiaD339(prefixo, saida, migracao);
            return saida;
        }

        /// <summary>
        /// As linhas do cfg de um assunto: os filtros numerados a partir de 1 (cada um com o seu
        /// JSON), «migracoes» e o total.</summary>
        public static List<string> LinhasParaSalvar(string prefixo, List<FiltroIgnorar> filtros)
        {
            List<string> saida = new List<string>();
            int n = 1;
            if (filtros != null)
                foreach (FiltroIgnorar f in filtros)
                {
                    // Filters with no tree are not written, and they do not use up a number.
                    if (f == null || f.Raiz == null) continue;
                    FiltroIgnorarDto dto = new FiltroIgnorarDto
                    {
                        Ativa = f.Ativa,
                        Rotulo = (f.Rotulo ?? "").Replace("\r", " ").Replace("\n", " "),
                        Raiz = f.Raiz,
                        Fabrica = f.Fabrica,
                        Marca = f.Marca,
                    };
                    // Numbers are padded to two digits: 1 gives "01" and 100 gives "100". Reading
                    // parses them as integers, so the width does not matter.
                    saida.Add(prefixo + n.ToString("00", CultureInfo.InvariantCulture) + "=" + _Json(dto));
                    n++;
                }
            string migracoes = MigracoesDaVersao(prefixo);
            // The current version's full migration list is always written, marking every factory
            // migration as applied for this subject.
            if (migracoes.Length > 0) saida.Add(prefixo + SUFIXO_MIGRACOES + "=" + migracoes);
            // The total is the count actually written, so it always matches the highest number.
            saida.Add(ChaveTotal(prefixo) + "=" + (n - 1).ToString(CultureInfo.InvariantCulture));
            return saida;
        }

        /// <summary>
        /// O JSON do filtro numa linha só.
        /// </summary>
        private static string _Json(FiltroIgnorarDto dto)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(FiltroIgnorarDto)).WriteObject(ms, dto);
                // The JSON must fit on one cfg line, so any line breaks become spaces. The label
                // is cleaned the same way above.
                return Encoding.UTF8.GetString(ms.ToArray()).Replace("\r", " ").Replace("\n", " ");
            }
        }

        private static FiltroIgnorarDto _DeJson(string json)
        {
            if (String.IsNullOrWhiteSpace(json)) return null;
            try
            {
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                    return new DataContractJsonSerializer(typeof(FiltroIgnorarDto)).ReadObject(ms) as FiltroIgnorarDto;
            }
            catch { return null; }
        }

        /// <summary>
        /// This matches one "Id":"…" member plus its trailing comma, so removing it leaves
        /// valid-looking JSON on both sides. It assumes the Id is always a JSON string.
        /// </summary>
        private static readonly Regex _reId = new Regex("\"Id\":\"[^\"]*\",?");

        /// <summary>
        /// A forma gravada no cfg.
        /// </summary>
        [DataContract]
        internal class FiltroIgnorarDto
        {
            [DataMember] public bool Ativa { get; set; }
            [DataMember] public string Rotulo { get; set; }
            [DataMember] public CondicoesAvancadas.No Raiz { get; set; }
            /// <summary>Id de fábrica; ausente nos filtros montados pelo usuário.</summary>
            [DataMember(IsRequired = false, EmitDefaultValue = false)] public string Fabrica { get; set; }
            /// <summary>Marca da migração que trouxe o filtro; ausente nos demais.</summary>
            [DataMember(IsRequired = false, EmitDefaultValue = false)] public string Marca { get; set; }
        }
    }
}
