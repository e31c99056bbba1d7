using System;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Artemis.Shared;

/// <summary>
/// Parametro de PROJETO de instancia do RaltaTix para futuras tags de conexao (PipeFitting + PipeAccessory).
/// Nome fixo em portugues: "RaltaTix - Conexão - Tag". Lido e gravado no elemento pelo GUID do parametro.
/// </summary>
public static class ConexaoTagParametro
{
    // ---- Nomenclatura FIXA - nao localizar ----
    public const string NOME = "RaltaTix - Conexão - Tag";
    public const string GRUPO = "RaltaTix";
    public const string DESCRICAO =
        "Numero da conexao gravado pelo RaltaTix. A mesma peca (familia, tipo, diametros e angulo) tem o mesmo numero no projeto inteiro.";

    public const string NOME_ARQUIVO = "RaltaTix - Parametros Compartilhados.txt";
    public const string CABECALHO_ARQUIVO =
        "# This is a Revit shared parameter file.\r\n" +
        "# Do not edit manually.\r\n" +
        "*META\tVERSION\tMINVERSION\r\n" +
        "META\t2\t1\r\n" +
        "*GROUP\tID\tNAME\r\n" +
        "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\r\n";

    public static readonly Guid GUID = TagParametroRaltaTix.Guid(CategoriaTagRaltaTix.Conexao);

    /// <summary>%AppData%\Artemis\Parametros\RaltaTix - Parametros Compartilhados.txt</summary>
    public static string CaminhoArquivo() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "Parametros", NOME_ARQUIVO);

    /// <summary>true se ha um parametro gravavel identificado: existente (Ok) ou criado agora.</summary>
    public static bool EstaOk(EstadoParametroConexao e) =>
        e == EstadoParametroConexao.Ok || e == EstadoParametroConexao.Criado;

    /// <summary>Parametro do elemento pelo GUID; null se nao ha.</summary>
    public static Parameter? Parametro(Element? el)
    {
        if (el is null) return null;
        try { return el.get_Parameter(GUID); }
        catch { return null; }
    }

    /// <summary>Valor gravado no elemento (null se nao ha parametro/valor).</summary>
    public static string? Ler(Element? el)
    {
        var p = Parametro(el);
        if (p is null) return null;
        try { return p.AsString(); }
        catch { return null; }
    }

    /// <summary>Grava no parametro do elemento (so textos; silencioso se nao ha parametro ou se e somente leitura). Retorna se gravou.</summary>
    public static bool Gravar(Element? el, string? valor)
    {
        var p = Parametro(el);
        if (p is null || p.IsReadOnly || p.StorageType != StorageType.String) return false;
        try { return p.Set(valor ?? ""); }
        catch { return false; }
    }

    /// <summary>
    /// Confere (e se faltar, cria) o parametro de projeto 'RaltaTix - Conexão - Tag' (GUID da
    /// constante): existencia por GUID, tipo String, e categorias PipeFitting + PipeAccessory
    /// (com homonimo de outro GUID e sem o oficial, nao cria e devolve conflito). Criar = modo do
    /// bootstrap: arquivo compartilhado em %AppData% (novo, com cabecalho) -> SharedParametersFilename
    /// temporario -> ExternalDefinition -> Transaction curta -> Insert com CategorySet ->
    /// SetAllowVaryBetweenGroups(true) na definicao (nao baixa e re-grava) -> Commit.
    /// Depois do Commit RELE do documento. Nunca altera parametro de tipo. Requer Document nao
    /// readonly; fora de Transaction. Grava tudo em <paramref name="log"/> - nunca lanca.
    /// </summary>
    public static EstadoParametroConexao Garantir(Document doc, Action<string> log)
    {
        void L(string s) { try { log?.Invoke(s); } catch { } }
        if (doc is null) return EstadoParametroConexao.Falhou;

        Category? catFit = null, catAce = null;
        try { catFit = doc.Settings.Categories.get_Item(BuiltInCategory.OST_PipeFitting); } catch { }
        try { catAce = doc.Settings.Categories.get_Item(BuiltInCategory.OST_PipeAccessory); } catch { }
        if (catFit is null && catAce is null)
        {
            L("sem as categorias PipeFitting/PipeAccessory neste documento - parametro nao garantido");
            return EstadoParametroConexao.Falhou;
        }

        if (!_LerEstado(doc, out var defX, out var bindX, out var homonimos, L))
            return EstadoParametroConexao.Falhou;

        if (bindX is TypeBinding)
        {
            L("CONFLITO: 'RaltaTix - Conexão - Tag' (GUID " + GUID + ") existe como parametro de TIPO - nao alterei; a numeracao vai para o espelho");
            return EstadoParametroConexao.ConflitoTipo;
        }

        if (bindX is InstanceBinding ib)
        {
            if (homonimos.Length > 0)
                L("aviso: alem de 'RaltaTix - Conexão - Tag' (GUID " + GUID + ") ha homonimo(s) com outro GUID: " + homonimos);
            bool temFit = catFit is null, temAce = catAce is null;
            try
            {
                foreach (Category c in ib.Categories)
                {
                    if (catFit is not null && ElementIdCompat.ValorId(c.Id) == ElementIdCompat.ValorId(catFit.Id)) temFit = true;
                    if (catAce is not null && ElementIdCompat.ValorId(c.Id) == ElementIdCompat.ValorId(catAce.Id)) temAce = true;
                }
            }
            catch { }
            if (temFit && temAce) return EstadoParametroConexao.Ok;
            return _CompletarCategorias(doc, defX!, ib, catFit, catAce, L);
        }

        if (homonimos.Length > 0)
        {
            L("CONFLITO: ja existe parametro chamado 'RaltaTix - Conexão - Tag' com outro GUID (" + homonimos + "); o do RaltaTix e " + GUID + ". Nao criei homonimo - a numeracao vai para o espelho");
            return EstadoParametroConexao.ConflitoHomonimo;
        }

        return _Criar(doc, catFit, catAce, L);
    }

    /// <summary>Le o estado atual do parametro no documento: definicao/GUID (se existir) e os homonimos reconhecidos (texto).</summary>
    private static bool _LerEstado(Document doc, out Definition? defX, out Binding? bindX, out string homonimos, Action<string> L)
    {
        defX = null;
        bindX = null;
        homonimos = "";
        var h = new StringBuilder();
        try
        {
            DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
            it.Reset();
            while (it.MoveNext())
            {
                Definition? def = it.Key;
                if (def is null) continue;
                Guid? g = _GuidDe(doc, def);
                if (g.HasValue && g.Value == GUID)
                {
                    defX = def;
                    bindX = it.Current as Binding;
                }
                else if (string.Equals(def.Name, NOME, StringComparison.OrdinalIgnoreCase))
                {
                    h.Append(g.HasValue ? g.Value.ToString() : "parametro de projeto sem GUID").Append("; ");
                }
            }

            // parametros compartilhados inseridos no documento, com binding ou nao
            foreach (SharedParameterElement sp in new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>())
            {
                try
                {
                    if (sp.GuidValue == GUID) continue;
                    InternalDefinition? df = sp.GetDefinition();
                    if (df is null || !string.Equals(df.Name, NOME, StringComparison.OrdinalIgnoreCase)) continue;
                    string gs = sp.GuidValue.ToString();
                    if (h.ToString().IndexOf(gs, StringComparison.OrdinalIgnoreCase) < 0)
                        h.Append(gs).Append(" (sem binding); ");
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            L("falha ao ler ParameterBindings: " + ex.Message);
            return false;
        }
        homonimos = h.ToString();
        return true;
    }

    /// <summary>GUID do shared parameter da definicao: ExternalDefinition.GUID, ou SharedParameterElement do InternalDefinition.</summary>
    public static Guid? GuidDe(Document doc, Definition? d) => _GuidDe(doc, d);

    private static Guid? _GuidDe(Document doc, Definition? d)
    {
        try
        {
            switch (d)
            {
                case ExternalDefinition ext:
                    return ext.GUID;
                case InternalDefinition id:
                    return doc.GetElement(id.Id) is SharedParameterElement sp ? sp.GuidValue : null;
            }
        }
        catch { }
        return null;
    }

    /// <summary>Binding de instancia existente sem PipeFitting e/ou PipeAccessory: ReInsert com o CategorySet completo, com Transaction propria e commit.</summary>
    private static EstadoParametroConexao _CompletarCategorias(Document doc, Definition defX, InstanceBinding atual, Category? catFit, Category? catAce, Action<string> L)
    {
        var app = doc.Application;
        using (var t = new Transaction(doc, "RaltaTix - Completar categorias do parametro Conexao - Tag"))
        {
            try
            {
                t.Start();
                CategorySet cs = app.Create.NewCategorySet();
                var inseridas = new System.Collections.Generic.HashSet<long>();
                foreach (Category c in atual.Categories)
                {
                    cs.Insert(c);
                    inseridas.Add(ElementIdCompat.ValorId(c.Id));
                }
                if (catFit is not null && !inseridas.Contains(ElementIdCompat.ValorId(catFit.Id))) cs.Insert(catFit);
                if (catAce is not null && !inseridas.Contains(ElementIdCompat.ValorId(catAce.Id))) cs.Insert(catAce);
                if (!doc.ParameterBindings.ReInsert(defX, app.Create.NewInstanceBinding(cs)))
                {
                    t.RollBack();
                    L("ReInsert devolveu false ao completar as categorias - nada alterado");
                    return EstadoParametroConexao.Falhou;
                }
                _TentarVariarEntreGrupos(doc, L);
                TransactionStatus st = t.Commit();
                if (st != TransactionStatus.Committed)
                {
                    L("completar categorias: transacao nao confirmada (status " + st + ")");
                    return EstadoParametroConexao.Falhou;
                }
            }
            catch (Exception ex)
            {
                try { if (t.HasStarted()) t.RollBack(); } catch { }
                L("completar categorias falhou: " + ex.Message);
                return EstadoParametroConexao.Falhou;
            }
        }

        // RELE depois do Commit
        if (_LerEstado(doc, out _, out var bind2, out _, L) && bind2 is InstanceBinding)
        {
            L("'RaltaTix - Conexão - Tag' existia sem PipeFitting/PipeAccessory - categorias completadas e relidas");
            return EstadoParametroConexao.Ok;
        }
        L("completar categorias: releitura depois do Commit nao achou o binding de instancia");
        return EstadoParametroConexao.Falhou;
    }

    /// <summary>Caminho de CRIACAO do bootstrap: arquivo compartilhado em %AppData%, definicao, Transaction, Insert, releitura.</summary>
    private static EstadoParametroConexao _Criar(Document doc, Category? catFit, Category? catAce, Action<string> L)
    {
        Autodesk.Revit.ApplicationServices.Application app = doc.Application;
        string caminho = CaminhoArquivo();
        string? antigo = null;
        bool trocou = false;
        try
        {
            // 1) definicao (arquivo compartilhado em %AppData%)
            ExternalDefinition? defExt = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
                if (!File.Exists(caminho) || new FileInfo(caminho).Length == 0)
                    File.WriteAllText(caminho, CABECALHO_ARQUIVO);
                antigo = app.SharedParametersFilename;
                app.SharedParametersFilename = caminho;
                trocou = true;
                DefinitionFile arquivo = app.OpenSharedParameterFile();
                if (arquivo is null)
                {
                    L("o Revit nao abriu o arquivo de parametros compartilhados '" + caminho + "'");
                    return EstadoParametroConexao.Falhou;
                }
                DefinitionGroup? grupo = null;
                foreach (DefinitionGroup dg in arquivo.Groups)
                {
                    if (string.Equals(dg.Name, GRUPO, StringComparison.Ordinal)) grupo = dg;
                    foreach (Definition de in dg.Definitions)
                        if (de is ExternalDefinition ext && ext.GUID == GUID) defExt = ext;
                }
                if (defExt is not null && !string.Equals(defExt.Name, NOME, StringComparison.Ordinal))
                {
                    L("o arquivo '" + caminho + "' tem o GUID " + GUID + " com outro nome ('" + defExt.Name + "') - nao criei");
                    return EstadoParametroConexao.Falhou;
                }
                if (defExt is null)
                {
                    grupo ??= arquivo.Groups.Create(GRUPO);
                    var op = new ExternalDefinitionCreationOptions(NOME, SpecTypeId.String.Text)
                    {
                        GUID = GUID,
                        Visible = true,
                        Description = DESCRICAO,
                    };
                    defExt = grupo.Definitions.Create(op) as ExternalDefinition;
                }
            }
            catch (Exception ex)
            {
                L("arquivo de parametros compartilhados '" + caminho + "': " + ex.Message);
                return EstadoParametroConexao.Falhou;
            }
            if (defExt is null)
            {
                L("a definicao nao foi criada no arquivo '" + caminho + "'");
                return EstadoParametroConexao.Falhou;
            }

            // 2) insercao no projeto: Transaction curta
            using (var t = new Transaction(doc, "RaltaTix - Criar parametro Conexao - Tag"))
            {
                try
                {
                    t.Start();
                    CategorySet cs = app.Create.NewCategorySet();
                    if (catFit is not null) cs.Insert(catFit);
                    if (catAce is not null) cs.Insert(catAce);
                    if (!doc.ParameterBindings.Insert(defExt, app.Create.NewInstanceBinding(cs)))
                    {
                        t.RollBack();
                        L("ParameterBindings.Insert devolveu false - nada criado");
                        return EstadoParametroConexao.Falhou;
                    }
                    _TentarVariarEntreGrupos(doc, L);
                    TransactionStatus st = t.Commit();
                    if (st != TransactionStatus.Committed)
                    {
                        L("criar parametro: transacao nao confirmada (status " + st + ")");
                        return EstadoParametroConexao.Falhou;
                    }
                }
                catch (Exception ex)
                {
                    try { if (t.HasStarted()) t.RollBack(); } catch { }
                    L("criar parametro falhou: " + ex.Message);
                    return EstadoParametroConexao.Falhou;
                }
            }

            // 3) RELE depois do Commit
            if (_LerEstado(doc, out _, out var bind, out _, L) && bind is InstanceBinding)
            {
                L("parametro 'RaltaTix - Conexão - Tag' criado (GUID " + GUID + ", instancia, PipeFitting+PipeAccessory) e relido depois do Commit; arquivo: " + caminho);
                return EstadoParametroConexao.Criado;
            }
            L("criar parametro: releitura depois do Commit nao achou o binding de instancia");
            return EstadoParametroConexao.Falhou;
        }
        finally
        {
            if (trocou)
            {
                try { app.SharedParametersFilename = antigo ?? ""; } catch { }
            }
        }
    }

    /// <summary>SetAllowVaryBetweenGroups(true) na definicao do shared parameter (nao baixa e re-grava). Falha nao invalida. Chamar dentro da Transaction, antes do Commit.</summary>
    private static void _TentarVariarEntreGrupos(Document doc, Action<string> L)
    {
        try
        {
            var sp = SharedParameterElement.Lookup(doc, GUID);
            var id = sp?.GetDefinition();
            if (id is not null && !id.VariesAcrossGroups)
                id.SetAllowVaryBetweenGroups(doc, true);
        }
        catch (Exception ex)
        {
            L("SetAllowVaryBetweenGroups nao aplicado (ignorado): " + ex.Message);
        }
    }
}
