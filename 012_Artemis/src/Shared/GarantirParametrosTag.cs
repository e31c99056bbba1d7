using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Artemis.Shared
{
    /// <summary>
    /// Garante, antes da tag, os parametros de projeto que a tag le. Roda fora de
    /// transacao, em documento de projeto editavel.
    ///
    /// O que faz, na ordem:
    ///  1. le os bindings do projeto, os shared do documento e os shared das
    ///     familias de tag (pelo cache de leitura de familia), e amostra as pecas
    ///     das categorias alvo para ver quem ja tem cada GUID;
    ///  2. o plano (GarantirParametrosTagRegra.Planejar) decide o que fazer;
    ///  3. parametro proprio que existe sem a categoria alvo -> re-insere o binding
    ///     de instancia com a uniao das categorias;
    ///  4. parametro proprio que nao existe -> cria a definicao no arquivo de
    ///     parametros compartilhados (grupo "RaltaTix", texto) e insere o binding
    ///     de instancia nas categorias alvo;
    ///  5. shared da familia de tag: completa categorias ou cria no projeto a
    ///     partir de um arquivo temporario, com o mesmo GUID e tipo de dado;
    ///  6. rele os bindings pelo GUID e confirma.
    /// Cada atomo tem sua propria transacao: falhou um, os outros seguem.
    /// A tag de conexao delega para ConexaoTagParametro.Garantir.
    /// </summary>
    public static class GarantirParametrosTag
    {
        public const string GRUPO_TEMPORARIO = "Artemis";
        public const string PREFIXO_TEMPORARIO = "artemis_sp_";

        public static ResultadoGarantirParametrosTag Executar(
            Document doc,
            CategoriaTagRaltaTix categoria,
            IList<CampoTagRaltaTix> campos,
            IList<Family> familiasDeTag,
            Action<string> log)
        {
            return Executar(doc, categoria, campos, familiasDeTag, log, null);
        }

        // Pausa opcional entre os trechos; o tempo pausado nao conta em Ms.
        public static ResultadoGarantirParametrosTag Executar(
            Document doc,
            CategoriaTagRaltaTix categoria,
            IList<CampoTagRaltaTix> campos,
            IList<Family> familiasDeTag,
            Action<string> log,
            Action pausa)
        {
            System.Diagnostics.Stopwatch cronometro = System.Diagnostics.Stopwatch.StartNew();
            long pausadoEmMs = 0L;
            System.Action pausarAqui = null;
            if (pausa != null)
            {
                pausarAqui = delegate
                {
                    long antes = cronometro.ElapsedMilliseconds;
                    try { pausa(); }
                    catch { }
                    pausadoEmMs += cronometro.ElapsedMilliseconds - antes;
                };
            }

            RetratoParametrosTag r = new RetratoParametrosTag();
            r.Categoria = categoria;
            ResultadoGarantirParametrosTag res = null;
            try
            {
                _CamposDaCategoria(categoria, campos, r);
                string motivo = MotivoParaNaoRodar(doc);
                if (motivo != null)
                {
                    res = GarantirParametrosTagRegra.Falhar(r, motivo);
                }
                else if (categoria == CategoriaTagRaltaTix.Conexao)
                {
                    res = _Conexao(doc, r, familiasDeTag);
                }
                else
                {
                    Contexto ctx = new Contexto();
                    _Ler(doc, categoria, familiasDeTag, r, ctx, pausarAqui);
                    res = GarantirParametrosTagRegra.Planejar(r);
                    if (res.Erro == null) _Aplicar(doc, r, res, ctx);
                }
            }
            catch (Exception ex)
            {
                string msg = "excecao: " + ex.GetType().Name + ": " + ex.Message;
                if (res == null) res = GarantirParametrosTagRegra.Falhar(r, msg);
                else res.Erro = msg;
            }

            res.Ms = cronometro.ElapsedMilliseconds - pausadoEmMs;
            res.Resumo = GarantirParametrosTagRegra.Resumir(res, GarantirParametrosTagRegra.Prefixo(categoria));
            try { if (log != null) log(res.Resumo); }
            catch { }
            return res;
        }

        // Motivo para nao rodar no documento, ou null se pode rodar.
        public static string MotivoParaNaoRodar(Document doc)
        {
            if (doc == null) return "documento nulo";
            try
            {
                if (doc.IsFamilyDocument)
                    return "documento de familia (parametro de projeto so existe em projeto)";
                if (doc.IsReadOnly)
                    return "documento somente leitura";
                if (doc.IsModifiable)
                    return "chamado com transacao aberta - o Garantir roda ANTES da tag, fora de transacao (quem chama e o motor)";
            }
            catch (Exception ex)
            {
                return "estado do documento ilegivel: " + ex.GetType().Name + ": " + ex.Message;
            }
            return null;
        }

        // Traduz o estado do parametro de conexao para o estado do parametro da tag.
        public static EstadoParametroTag EstadoDaConexao(EstadoParametroConexao e)
        {
            switch (e)
            {
                case EstadoParametroConexao.Ok: return EstadoParametroTag.Ok;
                case EstadoParametroConexao.Criado: return EstadoParametroTag.Criado;
                case EstadoParametroConexao.ConflitoTipo: return EstadoParametroTag.ConflitoTipo;
                case EstadoParametroConexao.ConflitoHomonimo: return EstadoParametroTag.ConflitoHomonimo;
                default: return EstadoParametroTag.Falhou;
            }
        }

        // ================= leitura =================

        private static void _CamposDaCategoria(CategoriaTagRaltaTix categoria, IList<CampoTagRaltaTix> campos, RetratoParametrosTag r)
        {
            foreach (CampoTagRaltaTix c in TagParametroRaltaTix.Campos(categoria))
            {
                CampoLidoTag l = new CampoLidoTag();
                l.Campo = c;
                l.Guid = TagParametroRaltaTix.Guid(categoria, c);
                l.Nome = TagParametroRaltaTix.Nome(categoria, c);
                l.Pedido = campos == null || campos.Contains(c);
                r.Campos.Add(l);
            }
            // Ignorados com cuidado: pedido por campo que nao faz parte da categoria.
            if (campos != null)
            {
                foreach (var c in campos)
                {
                    if (!TagParametroRaltaTix.TemCampo(categoria, c))
                        r.Detalhes.Add("campo " + c
                            + " (" + ((int)c).ToString() + ") nao existe na tag de "
                            + categoria.ToString() + " - ignorado");
                }
            }
        }

        private static ResultadoGarantirParametrosTag _Conexao(Document doc, RetratoParametrosTag r, IList<Family> familiasDeTag)
        {
            ResultadoGarantirParametrosTag res = new ResultadoGarantirParametrosTag();
            res.Categoria = CategoriaTagRaltaTix.Conexao;
            res.Detalhes.AddRange(r.Detalhes);
            // As familias de tag de conexao nao sao tocadas aqui: so se registra quantas vieram.
            if (familiasDeTag != null && familiasDeTag.Count > 0)
            {
                res.FamiliasDeTag = familiasDeTag.Count;
                res.Detalhes.Add("conexao: os shared da(s) familia(s) de tag ficam com o 05.4 "
                    + "(GarantirBindingsNoFitting); aqui so o parametro da peca (unificacao registrada como divida)");
            }
            // Cada campo pedido e delegado a ConexaoTagParametro.Garantir.
            foreach (CampoLidoTag c in r.Campos)
            {
                if (!c.Pedido) continue;
                res.Campos.Add(c);
                c.Acao = AcaoParametroProprio.Delegado;
                List<string> linhas = new List<string>();
                EstadoParametroConexao e = ConexaoTagParametro.Garantir(doc, delegate (string m) { linhas.Add(m); });
                c.Estado = EstadoDaConexao(e);
                c.Executado = true;
                if (!GarantirParametrosTagRegra.EstaOk(c.Estado))
                {
                    c.Motivo = "ConexaoTagParametro.Garantir: " + e.ToString();
                }
                res.Detalhes.AddRange(linhas);
            }
            return res;
        }

        // ================= aplicar =================

        private sealed class Contexto
        {
            public Category Cat0;
            public Category Cat1;
            public Dictionary<Guid, Definition> Defs = new Dictionary<Guid, Definition>();
            public Dictionary<Guid, Binding> Binds = new Dictionary<Guid, Binding>();
        }

        private static void _Ler(Document doc, CategoriaTagRaltaTix categoria, IList<Family> familiasDeTag, RetratoParametrosTag r, Contexto ctx, Action pausa)
        {
            IList<BuiltInCategory> cats = TagParametroRaltaTix.CategoriasDoBinding(categoria);
            r.NAlvos = cats.Count;
            ctx.Cat0 = _Categoria(doc, cats[0]);
            ctx.Cat1 = cats.Count > 1 ? _Categoria(doc, cats[1]) : null;
            r.DocTemAlvo0 = ctx.Cat0 != null;
            r.DocTemAlvo1 = ctx.Cat1 != null;
            r.NomeAlvo0 = _NomeCategoria(ctx.Cat0, cats[0]);
            r.NomeAlvo1 = cats.Count > 1 ? _NomeCategoria(ctx.Cat1, cats[1]) : "";

            // Bindings do projeto: alimenta Defs/Binds para o re-insert e lista
            // o que ja existe no projeto para o resumo.
            try
            {
                DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
                it.Reset();
                while (it.MoveNext())
                {
                    Definition def = it.Key;
                    if (def == null) continue;
                    Binding bind = it.Current as Binding;

                    BindingLidoTag b = new BindingLidoTag();
                    b.Nome = def.Name;
                    Guid? g = ConexaoTagParametro.GuidDe(doc, def);
                    b.TemGuid = g.HasValue;
                    if (g.HasValue)
                    {
                        b.Guid = g.Value;
                        ctx.Defs[g.Value] = def;
                        ctx.Binds[g.Value] = bind;
                    }
                    b.DeTipo = bind is TypeBinding;
                    bool c0, c1;
                    string nomes;
                    _Cobre(bind, ctx.Cat0, ctx.Cat1, out c0, out c1, out nomes);
                    b.CobreAlvo0 = c0;
                    b.CobreAlvo1 = c1;
                    b.Descricao = (b.DeTipo ? "TIPO" : "instancia") + " em " + nomes;
                    r.Bindings.Add(b);
                }

                // Shared no documento, nome x GUID.
                foreach (SharedParameterElement spe in new FilteredElementCollector(doc)
                    .OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>())
                {
                    try
                    {
                        InternalDefinition d = spe.GetDefinition();
                        if (d == null) continue;
                        SharedDoDocumentoTag s = new SharedDoDocumentoTag();
                        s.Nome = d.Name;
                        s.Guid = spe.GuidValue;
                        r.SharedDoDocumento.Add(s);
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                r.ErroLeitura = "nao consegui ler os parametros do projeto ("
                    + ex.GetType().Name + ": " + ex.Message + ") - nada conferido; as tags seguem";
                return;
            }

            // Familias de tag: os shared que elas usam (GUID, nome e tipo de dado).
            HashSet<long> vistas = new HashSet<long>();
            if (familiasDeTag != null)
            {
                foreach (Family fam in familiasDeTag)
                {
                    if (fam == null) continue;
                    long chaveFam = -1;
                    try { chaveFam = ElementIdCompat.ValorId(fam.Id); } catch { }
                    if (!vistas.Add(chaveFam)) continue;
                    r.FamiliasDeTag++;
                    string nomeFam = "?";
                    try { nomeFam = fam.Name; } catch { }
                    if (pausa != null) pausa();
                    bool foiDoDisco;
                    string motivoFam;
                    LeituraDeFamiliaTag lido = FamiliaTagCache.Obter(doc, fam, out foiDoDisco, out motivoFam);
                    if (lido == null)
                    {
                        r.FamiliasNaoLidas++;
                        r.Detalhes.Add("familia de tag '" + nomeFam + "': " + motivoFam
                            + " - shared dela NAO conferidos");
                        continue;
                    }
                    if (foiDoDisco) r.Detalhes.Add("familia de tag '" + nomeFam + "': lida do disco, sem EditFamily");
                    HashSet<Guid> proprios = new HashSet<Guid>();
                    foreach (ParametroLidoDaFamilia p in lido.Parametros)
                        if (p.Shared) proprios.Add(p.Guid);
                    foreach (SharedLidoDaFamilia s in lido.Shared)
                    {
                        if (!s.TemDef) continue;
                        string nome = s.Nome ?? "";
                        if (string.IsNullOrWhiteSpace(nome)) continue;
                        SharedDaTagLido d = new SharedDaTagLido();
                        d.Guid = s.Guid;
                        d.Nome = nome;
                        d.SpecTypeId = s.SpecTypeId;
                        d.Familia = nomeFam;
                        d.EhParametroDaFamiliaDeTag = proprios.Contains(s.Guid);
                        r.SharedDaTag.Add(d);
                    }
                }
            }

            // Guarda: um shared da tag ja esta nas pecas da categoria alvo se os
            // tipos ou instancias dela ja o expoem com esse GUID.
            if (pausa != null) pausa();
            if (r.SharedDaTag.Count > 0)
            {
                List<KeyValuePair<Element, Element>> amo0 = r.DocTemAlvo0 ? _Amostras(doc, cats[0], r) : null;
                List<KeyValuePair<Element, Element>> amo1 = r.DocTemAlvo1 ? _Amostras(doc, cats[1], r) : null;
                foreach (SharedDaTagLido s in r.SharedDaTag)
                {
                    int colocados, com, sem; string ex;
                    _ContarGuidPelaFamilia(amo0, s.Guid, out colocados, out com, out sem, out ex);
                    s.Colocados0 = colocados; s.ComGuid0 = com; s.SemInstanciaComGuid0 = sem; s.Exemplo0 = ex;
                    _ContarGuidPelaFamilia(amo1, s.Guid, out colocados, out com, out sem, out ex);
                    s.Colocados1 = colocados; s.ComGuid1 = com; s.SemInstanciaComGuid1 = sem; s.Exemplo1 = ex;
                }
            }
        }

        private static Category _Categoria(Document doc, BuiltInCategory bic)
        {
            try { return doc.Settings.Categories[bic]; }
            catch { return null; }
        }

        private static string _NomeCategoria(Category c, BuiltInCategory bic)
        {
            try { if (c != null && !string.IsNullOrEmpty(c.Name)) return c.Name; }
            catch { }
            return bic.ToString();
        }

        private static void _Cobre(Binding bind, Category cat0, Category cat1, out bool c0, out bool c1, out string nomes)
        {
            c0 = false; c1 = false;
            List<string> lista = new List<string>();
            ElementBinding eb = bind as ElementBinding;
            if (eb != null && eb.Categories != null)
            {
                try
                {
                    foreach (Category c in eb.Categories)
                    {
                        if (cat0 != null && ElementIdCompat.ValorId(c.Id) == ElementIdCompat.ValorId(cat0.Id)) c0 = true;
                        if (cat1 != null && ElementIdCompat.ValorId(c.Id) == ElementIdCompat.ValorId(cat1.Id)) c1 = true;
                        lista.Add(c.Name);
                    }
                }
                catch { }
            }
            nomes = lista.Count > 0 ? string.Join(", ", lista.ToArray()) : "nenhuma categoria";
        }

        // Amostra de pecas da categoria: (tipo, instancia) aos pares com o mesmo
        // TypeId. Tipo sem instancia vai de par (tipo, null).
        private static List<KeyValuePair<Element, Element>> _Amostras(Document doc, BuiltInCategory bic, RetratoParametrosTag r)
        {
            List<KeyValuePair<Element, Element>> lista = new List<KeyValuePair<Element, Element>>();
            try
            {
                Dictionary<long, Element> instPorTipo = new Dictionary<long, Element>();
                foreach (Element inst in new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType())
                {
                    ElementId typeId = null;
                    try { typeId = inst.GetTypeId(); } catch { }
                    if (typeId == null || ElementIdCompat.ValorId(typeId) < 0) continue;
                    if (!instPorTipo.ContainsKey(ElementIdCompat.ValorId(typeId)))
                        instPorTipo[ElementIdCompat.ValorId(typeId)] = inst;
                }
                foreach (Element type in new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsElementType())
                {
                    Element inst;
                    instPorTipo.TryGetValue(ElementIdCompat.ValorId(type.Id), out inst);
                    lista.Add(new KeyValuePair<Element, Element>(type, inst));
                }
            }
            catch (Exception ex)
            {
                r.Detalhes.Add("nao consegui amostrar as pecas de " + bic.ToString()
                    + " (" + ex.GetType().Name + ": " + ex.Message + ") - a guarda 'ja tem pela familia' ficou sem essas pecas");
            }
            return lista;
        }

        // Dentro da amostra: quantos tipos tem instancia, em quantos destes o GUID
        // aparece, em quantos tipos sem instancia o GUID aparece e um nome de peca
        // que tem o parametro (para o resumo).
        private static void _ContarGuidPelaFamilia(List<KeyValuePair<Element, Element>> amostras, Guid g,
            out int tiposColocados, out int tiposComG, out int naoColocadosComG, out string exemplo)
        {
            tiposColocados = 0; tiposComG = 0; naoColocadosComG = 0; exemplo = null;
            if (amostras == null) return;
            foreach (KeyValuePair<Element, Element> par in amostras)
            {
                bool temNoTipo = false;
                try { temNoTipo = par.Key.get_Parameter(g) != null; }
                catch { }
                if (!temNoTipo && par.Value != null)
                {
                    try { temNoTipo = par.Value.get_Parameter(g) != null; }
                    catch { }
                }
                if (par.Value != null) tiposColocados++;
                if (temNoTipo)
                {
                    if (par.Value != null) tiposComG++;
                    else naoColocadosComG++;
                    if (exemplo == null)
                    {
                        try
                        {
                            ElementType et = par.Key as ElementType;
                            exemplo = et != null ? (et.FamilyName + " : " + et.Name) : par.Key.Name;
                        }
                        catch { }
                    }
                }
            }
        }

        private static void _Aplicar(Document doc, RetratoParametrosTag r, ResultadoGarantirParametrosTag res, Contexto ctx)
        {
            // 1) parametro proprio que existe sem a categoria alvo: completar categorias,
            // cada um com seu re-insert - falhou um, o outro segue.
            foreach (CampoLidoTag c in res.Campos)
            {
                if (c.Acao != AcaoParametroProprio.CompletarCategorias) continue;
                string falha = _ReInserirComUniao(doc, ctx, c.Guid, c.Alvo0, c.Alvo1, true, res);
                c.Executado = (falha == null);
                c.Motivo = falha;
                if (falha == null)
                    res.Detalhes.Add(GarantirParametrosTagRegra.RotuloCampo(c)
                        + ": existia sem " + GarantirParametrosTagRegra.Alvos(r, c.Alvo0, c.Alvo1)
                        + " - categorias completadas");
                else
                    res.Detalhes.Add(GarantirParametrosTagRegra.RotuloCampo(c)
                        + ": FALHOU completar " + GarantirParametrosTagRegra.Alvos(r, c.Alvo0, c.Alvo1) + " (" + falha + ")");
            }

            // 2) parametro proprio que nao existe: criar.
            List<CampoLidoTag> criar = new List<CampoLidoTag>();
            foreach (CampoLidoTag c in res.Campos)
                if (c.Acao == AcaoParametroProprio.Criar) criar.Add(c);
            if (criar.Count > 0)
                _CriarNossos(doc, r, res, ctx, criar);

            // 3) shared da familia de tag que existe sem a categoria alvo.
            foreach (SharedDaTagLido d in res.SharedDaTag)
            {
                if (d.Acao != AcaoVinculoShared.CompletarCategorias) continue;
                string falha = _ReInserirComUniao(doc, ctx, d.Guid, d.Alvo0, d.Alvo1, false, res);
                d.Executado = (falha == null);
                d.Motivo = falha;
                if (falha == null)
                {
                    res.SharedCompletados++;
                    res.Detalhes.Add(GarantirParametrosTagRegra.RotuloShared(d)
                        + ": ja existia no projeto sem " + GarantirParametrosTagRegra.Alvos(r, d.Alvo0, d.Alvo1)
                        + " - categorias completadas");
                }
                else { res.SharedFalhas++;
                    res.Detalhes.Add(GarantirParametrosTagRegra.RotuloShared(d)
                        + ": FALHOU completar " + GarantirParametrosTagRegra.Alvos(r, d.Alvo0, d.Alvo1)
                        + " (" + falha + ") - a tag que le este parametro pode sair em branco nessas pecas"); }
            }

            // 4) shared da familia de tag que nao existe no projeto: criar.
            List<SharedDaTagLido> criarShared = new List<SharedDaTagLido>();
            foreach (SharedDaTagLido d in res.SharedDaTag)
                if (d.Acao == AcaoVinculoShared.Criar) criarShared.Add(d);
            if (criarShared.Count > 0)
                _CriarShared(doc, r, res, ctx, criarShared);

            _Reler(doc, r, res, ctx);
        }

        // Re-insert do binding EXISTENTE, como instancia, com a uniao das categorias.
        // Devolve null em sucesso, senao o motivo da falha.
        private static string _ReInserirComUniao(Document doc, Contexto ctx, Guid g, bool a0, bool a1, bool variar, ResultadoGarantirParametrosTag res)
        {
            Definition def;
            Binding bindExistente;
            if (!ctx.Defs.TryGetValue(g, out def) || !ctx.Binds.TryGetValue(g, out bindExistente))
                return "binding existente nao encontrado na leitura";
            ElementBinding eb = bindExistente as ElementBinding;
            if (eb == null || eb.Categories == null)
                return "binding existente sem categorias legiveis";

            Application app = doc.Application;
            using (Transaction t = new Transaction(doc, "RaltaTix - Completar categorias do parametro da tag"))
            {
                try
                {
                    t.Start();
                    res.Transacoes++;
                    CategorySet cats = app.Create.NewCategorySet();
                    HashSet<long> jaTem = new HashSet<long>();
                    foreach (Category c in eb.Categories)
                    {
                        cats.Insert(c);
                        jaTem.Add(ElementIdCompat.ValorId(c.Id));
                    }
                    if (a0 && ctx.Cat0 != null && !jaTem.Contains(ElementIdCompat.ValorId(ctx.Cat0.Id))) cats.Insert(ctx.Cat0);
                    if (a1 && ctx.Cat1 != null && !jaTem.Contains(ElementIdCompat.ValorId(ctx.Cat1.Id))) cats.Insert(ctx.Cat1);

                    if (!doc.ParameterBindings.ReInsert(def, app.Create.NewInstanceBinding(cats)))
                    {
                        t.RollBack();
                        res.TransacoesDesfeitas++;
                        return "ReInsert devolveu false";
                    }
                    if (variar)
                        _TentarVariarEntreGrupos(doc, g, res);
                    TransactionStatus status = t.Commit();
                    if (status != TransactionStatus.Committed)
                    {
                        res.TransacoesDesfeitas++;
                        return "transacao nao confirmada (status " + status.ToString() + ")";
                    }
                    return null;
                }
                catch (Exception ex)
                {
                    try { if (t.GetStatus() == TransactionStatus.Started) t.RollBack(); } catch { }
                    res.TransacoesDesfeitas++;
                    return ex.GetType().Name + ": " + ex.Message;
                }
            }
        }

        // Insere o binding de instancia da definicao nas categorias alvo.
        // Devolve null em sucesso, senao o motivo da falha.
        private static string _InserirInstancia(Document doc, Contexto ctx, Definition def, Guid g, bool a0, bool a1, bool variar, ResultadoGarantirParametrosTag res)
        {
            Application app = doc.Application;
            using (Transaction t = new Transaction(doc, "RaltaTix - Criar parametro da tag"))
            {
                try
                {
                    t.Start();
                    res.Transacoes++;
                    CategorySet cats = app.Create.NewCategorySet();
                    if (a0 && ctx.Cat0 != null) cats.Insert(ctx.Cat0);
                    if (a1 && ctx.Cat1 != null) cats.Insert(ctx.Cat1);
                    if (!doc.ParameterBindings.Insert(def, app.Create.NewInstanceBinding(cats)))
                    {
                        t.RollBack();
                        res.TransacoesDesfeitas++;
                        return "Insert devolveu false";
                    }
                    if (variar)
                        _TentarVariarEntreGrupos(doc, g, res);
                    TransactionStatus status = t.Commit();
                    if (status != TransactionStatus.Committed)
                    {
                        res.TransacoesDesfeitas++;
                        return "transacao nao confirmada (status " + status.ToString() + ")";
                    }
                    return null;
                }
                catch (Exception ex)
                {
                    try { if (t.GetStatus() == TransactionStatus.Started) t.RollBack(); } catch { }
                    res.TransacoesDesfeitas++;
                    return ex.GetType().Name + ": " + ex.Message;
                }
            }
        }

        // Parametros proprios da tag: definicao (texto) no arquivo de parametros
        // compartilhados do RaltaTix, grupo "RaltaTix"; o arquivo do usuario e
        // restaurado no fim.
        private static void _CriarNossos(Document doc, RetratoParametrosTag r, ResultadoGarantirParametrosTag res, Contexto ctx, List<CampoLidoTag> criar)
        {
            Application app = doc.Application;
            string caminho = ConexaoTagParametro.CaminhoArquivo();
            string anterior = null;
            bool trocou = false;
            try
            {
                DefinitionFile arquivo = null;
                string aberturaFalhou = null;
                // Garante o arquivo no disco antes de aponta-lo e abri-lo.
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(caminho));
                    if (!File.Exists(caminho) || new FileInfo(caminho).Length == 0)
                        File.WriteAllText(caminho,
                            "# This is a Revit shared parameter file.\r\n# Do not edit manually.\r\n"
                            + "*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n"
                            + "*GROUP\tID\tNAME\r\n"
                            + "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\r\n");
                    anterior = app.SharedParametersFilename;
                    app.SharedParametersFilename = caminho;
                    trocou = true;
                    arquivo = app.OpenSharedParameterFile();
                    if (arquivo == null)
                        aberturaFalhou = "o Revit nao abriu o arquivo de parametros compartilhados '" + caminho + "'";
                }
                catch (Exception ex)
                {
                    aberturaFalhou = "arquivo de parametros compartilhados '" + caminho + "': " + ex.Message;
                }

                foreach (CampoLidoTag c in criar)
                {
                    string falha = aberturaFalhou;
                    ExternalDefinition def = null;
                    if (falha == null)
                    {
                        try
                        {
                            DefinitionGroup grupo = null;
                            foreach (DefinitionGroup g in arquivo.Groups)
                            {
                                if (string.Equals(g.Name, "RaltaTix", StringComparison.Ordinal))
                                    grupo = g;
                                foreach (Definition d in g.Definitions)
                                {
                                    ExternalDefinition ed = d as ExternalDefinition;
                                    if (ed != null && ed.GUID == c.Guid)
                                        def = ed;
                                }
                            }
                            if (def != null && !string.Equals(def.Name, c.Nome, StringComparison.Ordinal))
                            {
                                falha = "o arquivo '" + caminho + "' tem o GUID " + c.Guid.ToString()
                                    + " com outro nome ('" + def.Name + "') - nao criei";
                                def = null;
                            }
                            else if (def == null)
                            {
                                if (grupo == null) grupo = arquivo.Groups.Create("RaltaTix");
                                ExternalDefinitionCreationOptions op = new ExternalDefinitionCreationOptions(c.Nome, SpecTypeId.String.Text);
                                op.GUID = c.Guid;
                                op.Visible = true;
                                op.Description = TagParametroRaltaTix.Descricao(r.Categoria, c.Campo);
                                def = grupo.Definitions.Create(op) as ExternalDefinition;
                                if (def == null) falha = "a definicao nao foi criada no arquivo '" + caminho + "'";
                            }
                        }
                        catch (Exception ex)
                        {
                            falha = "arquivo de parametros compartilhados '" + caminho + "': " + ex.Message;
                        }
                    }
                    if (falha == null)
                    {
                        falha = _InserirInstancia(doc, ctx, def, c.Guid, c.Alvo0, c.Alvo1, true, res);
                    }
                    c.Executado = (falha == null);
                    c.Motivo = falha;
                    if (falha == null)
                        res.Detalhes.Add(GarantirParametrosTagRegra.RotuloCampo(c)
                            + ": nao existia no projeto - criado (instancia, "
                            + GarantirParametrosTagRegra.Alvos(r, c.Alvo0, c.Alvo1) + "); arquivo: " + caminho);
                    else
                        res.Detalhes.Add(GarantirParametrosTagRegra.RotuloCampo(c)
                            + ": FALHOU criar (" + falha + ")");
                }
            }
            finally
            {
                if (trocou)
                {
                    try { app.SharedParametersFilename = anterior ?? ""; } catch { }
                }
            }
        }

        private static void _CriarShared(Document doc, RetratoParametrosTag r, ResultadoGarantirParametrosTag res, Contexto ctx, List<SharedDaTagLido> criar)
        {
            Application app = doc.Application;
            string anterior = null;
            string erroLeitura = null;
            bool lido = false;
            bool trocou = false;
            List<string> temps = new List<string>();
            try
            {
                try { anterior = app.SharedParametersFilename; lido = true; }
                catch (Exception ex) { erroLeitura = ex.GetType().Name + ": " + ex.Message; }

                foreach (SharedDaTagLido d in criar)
                {
                    string falha = null;
                    ExternalDefinition def = null;
                    if (!lido)
                        falha = "nao li o arquivo de parametros compartilhados atual (" + erroLeitura + ") - nao troquei";
                    else if (string.IsNullOrEmpty(d.SpecTypeId))
                        falha = "tipo de dado nao lido da familia de tag";
                    else
                    {
                        try
                        {
                            string temp = Path.Combine(Path.GetTempPath(),
                                PREFIXO_TEMPORARIO + d.Guid.ToString("N") + "_" + Guid.NewGuid().ToString("N") + ".txt");
                            File.WriteAllText(temp,
                                "# This is a Revit shared parameter file.\r\n# Do not edit manually.\r\n"
                                + "*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n"
                                + "*GROUP\tID\tNAME\r\n"
                                + "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\r\n");
                            temps.Add(temp);
                            app.SharedParametersFilename = temp;
                            trocou = true;
                            DefinitionFile arq = app.OpenSharedParameterFile();
                            if (arq == null)
                                falha = "o Revit nao abriu o arquivo temporario";
                            else
                            {
                                DefinitionGroup g = arq.Groups.Create(GRUPO_TEMPORARIO);
                                ExternalDefinitionCreationOptions op = new ExternalDefinitionCreationOptions(d.Nome, new ForgeTypeId(d.SpecTypeId));
                                op.GUID = d.Guid;
                                op.Visible = true;
                                def = g.Definitions.Create(op) as ExternalDefinition;
                                if (def == null) falha = "Definitions.Create devolveu null";
                            }
                        }
                        catch (Exception ex)
                        {
                            falha = "definicao: " + ex.GetType().Name + ": " + ex.Message;
                        }
                    }
                    if (falha == null)
                    {
                        // Definicao pronta: so entao o binding.
                        falha = _InserirInstancia(doc, ctx, def, d.Guid, d.Alvo0, d.Alvo1, false, res);
                    }
                    d.Executado = (falha == null);
                    d.Motivo = falha;
                    if (falha == null)
                    {
                        res.SharedCriados++;
                        res.Detalhes.Add(GarantirParametrosTagRegra.RotuloShared(d)
                            + ": nao existia no projeto - criado (instancia, "
                            + GarantirParametrosTagRegra.Alvos(r, d.Alvo0, d.Alvo1) + ")");
                    }
                    else { res.SharedFalhas++;
                        res.Detalhes.Add(GarantirParametrosTagRegra.RotuloShared(d)
                            + ": FALHOU criar no projeto (" + falha + ") - a tag que le este parametro pode sair em branco"); }
                }
            }
            finally
            {
                try { if (trocou) app.SharedParametersFilename = anterior ?? ""; } catch { }
                foreach (string temp in temps)
                {
                    try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                }
            }
        }

        private static void _Reler(Document doc, RetratoParametrosTag r, ResultadoGarantirParametrosTag res, Contexto ctx)
        {
            bool houveAplicacao = false;
            foreach (CampoLidoTag c in res.Campos) if (c.Executado) houveAplicacao = true;
            foreach (SharedDaTagLido d in res.SharedDaTag) if (d.Executado) houveAplicacao = true;
            if (!houveAplicacao) return;

            Dictionary<Guid, Binding> mapa = new Dictionary<Guid, Binding>();
            string erroLeitura = null;
            try
            {
                // Um unico ParameterBindings.ForwardIterator().
                DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
                it.Reset();
                while (it.MoveNext())
                {
                    Definition def = it.Key;
                    if (def == null) continue;
                    Guid? g = ConexaoTagParametro.GuidDe(doc, def);
                    if (g.HasValue)
                        mapa[g.Value] = it.Current as Binding;
                }
            }
            catch (Exception ex)
            {
                erroLeitura = ex.GetType().Name + ": " + ex.Message;
                res.Detalhes.Add("releitura dos bindings depois do Commit falhou (" + erroLeitura + ")");
            }

            foreach (CampoLidoTag c in res.Campos)
            {
                if (!c.Executado) continue;
                if (erroLeitura == null && _TemInstancia(mapa, c.Guid, ctx, c.Alvo0, c.Alvo1))
                {
                    c.Estado = c.Acao == AcaoParametroProprio.Criar ? EstadoParametroTag.Criado : EstadoParametroTag.Ok;
                    c.Motivo = null;
                }
                else
                {
                    c.Estado = EstadoParametroTag.Falhou;
                    c.Motivo = "Commit confirmado, mas a releitura nao achou o binding de instancia em "
                        + GarantirParametrosTagRegra.Alvos(r, c.Alvo0, c.Alvo1);
                    res.Detalhes.Add(GarantirParametrosTagRegra.RotuloCampo(c) + ": " + c.Motivo);
                }
            }

            foreach (SharedDaTagLido d in res.SharedDaTag)
            {
                if (!d.Executado) continue;
                res.SharedFeitos++;
                bool verdadeiro = erroLeitura == null && _TemInstancia(mapa, d.Guid, ctx, d.Alvo0, d.Alvo1);
                d.Relido = verdadeiro;
                if (verdadeiro) res.SharedRelidos++;
                else res.Detalhes.Add(GarantirParametrosTagRegra.RotuloShared(d)
                    + ": Commit confirmado, mas a RELEITURA nao achou o binding de instancia em "
                    + GarantirParametrosTagRegra.Alvos(r, d.Alvo0, d.Alvo1));
            }
        }

        private static bool _TemInstancia(Dictionary<Guid, Binding> mapa, Guid g, Contexto ctx, bool a0, bool a1)
        {
            Binding bind;
            if (!mapa.TryGetValue(g, out bind) || !(bind is InstanceBinding)) return false;
            bool c0, c1;
            string nomes;
            _Cobre(bind, ctx.Cat0, ctx.Cat1, out c0, out c1, out nomes);
            return (!a0 || c0) && (!a1 || c1);
        }

        // Permite o valor variar entre instancias de grupo. Falha aqui so e registrada.
        private static void _TentarVariarEntreGrupos(Document doc, Guid g, ResultadoGarantirParametrosTag res)
        {
            try
            {
                SharedParameterElement spe = SharedParameterElement.Lookup(doc, g);
                InternalDefinition dIn = spe != null ? spe.GetDefinition() : null;
                if (dIn != null && !dIn.VariesAcrossGroups)
                    dIn.SetAllowVaryBetweenGroups(doc, true);
                return;
            }
            catch (Exception ex)
            {
                res.Detalhes.Add("SetAllowVaryBetweenGroups nao aplicado em " + g.ToString() + " (ignorado): " + ex.Message);
            }
        }
    }
}
