using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Artemis.Shared;

/// <summary>
/// Organização das vistas geradas pelo RaltaTix no Navegador de Projeto do Revit: garante os dois
/// parâmetros compartilhados de instância (GRUPO de 1º nível e SUBGRUPO de 2º nível) na categoria
/// Vistas e grava neles, só nas vistas marcadas pelo RaltaTix, o valor de cada nível.
/// </summary>
public static class NavegadorRaltaTix
{
    /// <summary>Tentativas de garantir parâmetros ou gravar nas vistas.</summary>
    public static int EscritasTentadas;

    /// <summary>Resposta segura de status: a transação aceitou a definição criada ou ela já existia.</summary>
    public static bool EstaOk(EstadoParametrosNavegador e)
        => e == EstadoParametrosNavegador.Ok || e == EstadoParametrosNavegador.Criado;

    /// <summary>Chamado depois que o addin criou as vistas: lê a configuração, garante os parâmetros
    /// nesse documento e grava os dois níveis nas vistas que o RaltaTix marcou. Tudo protegido:
    /// qualquer falha só fica no log.</summary>
    /// <param name="doc">O documento onde o addin acabou de criar as vistas.</param>
    /// <param name="log">Registro transparente da operação (pode ser nulo).</param>
    public static ResumoNavegador AposCriarVistas(Document doc, Action<string> log)
    {
        Action<string> L = s =>
        {
            try { log?.Invoke(s); }
            catch { }
        };
        var r = new ResumoNavegador();
        try
        {
            if (!NavegadorRegra.Ativo(ArtemisConfig.GetRaw("nav_ativo", "0")))
            {
                r.Resultado = "desligado";
                L(NavegadorRegra.LinhaLogSemLeitura(r.Resultado,
                    "nav_ativo='" + (ArtemisConfig.GetRaw("nav_ativo", null) ?? "(ausente)") + "' - nenhum parametro criado, nada gravado"));
                return r;
            }
            string nivel1 = NavegadorRegra.Grupo1(ArtemisConfig.GetRaw("nav_grupo1", null));
            string padraoGrupo2 = NavegadorRegra.Grupo2(ArtemisConfig.GetRaw("nav_grupo2", null));
            List<string> invalidos = NavegadorRegra.Validar(nivel1, padraoGrupo2);
            if (invalidos.Count > 0)
            {
                r.Resultado = "configuracao-invalida";
                L(NavegadorRegra.LinhaLogSemLeitura(r.Resultado,
                    string.Join(" | ", invalidos.ToArray()) + " - nada criado, nada gravado"));
                return r;
            }
            if (doc == null || !doc.IsValidObject || doc.IsFamilyDocument)
            {
                EstadoParametrosNavegador cVazio = GarantirParametros(doc, L);
                r.Parametros = cVazio.ToString();
                r.Resultado = "sem-documento";
                L(NavegadorRegra.LinhaLogSemLeitura(r.Resultado, "parametros: " + r.Parametros));
                return r;
            }
            EstadoParametrosNavegador c = GarantirParametros(doc, L);
            r.Parametros = c.ToString();
            if (!EstaOk(c))
            {
                r.Resultado = "parametros-indisponiveis";
                L(NavegadorRegra.LinhaLogSemLeitura(r.Resultado,
                    "parametros: " + r.Parametros + " - nada gravado"));
                return r;
            }
            Organizar(doc, nivel1, padraoGrupo2, r, L);
            L(NavegadorRegra.LinhaLog(r));
        }
        catch (Exception ex)
        {
            r.Resultado = "falhou";
            L(NavegadorRegra.LinhaLog(r) + " - " + ex.GetType().Name + ": " + ex.Message);
        }
        return r;
    }

    /// <summary>Garante os dois parâmetros do navegador no documento dado e devolve um estado para
    /// o log: <c>Ok</c> (já estão no lugar), <c>Criado</c> (o addin completou neste documento),
    /// <c>Falhou</c> (definição compartilhada, inserção, confirmação ou releitura falharam) ou
    /// conflito (um nome existe em parâmetro de tipo ou com outro GUID — nada é alterado).
    /// É o que o chamador deve consultar antes de gravar nas vistas — nunca presumir que já existe.
    /// </summary>
    /// <param name="doc">O documento onde os parâmetros devem existir.</param>
    /// <param name="log">Registro transparente da operação (pode ser nulo).</param>
    public static EstadoParametrosNavegador GarantirParametros(Document doc, Action<string> log)
    {
        EscritasTentadas++;
        Action<string> L = s =>
        {
            try { log?.Invoke(s); }
            catch { }
        };
        if (doc == null)
        {
            L("[navegador] sem documento - parametros nao garantidos");
            return EstadoParametrosNavegador.Falhou;
        }
        if (doc.IsFamilyDocument)
        {
            L("[navegador] documento de familia - ignorado");
            return EstadoParametrosNavegador.Falhou;
        }
        if (doc.IsModifiable)
        {
            // O addin nunca abre transação sobre transação: dentro de uma não cria nem altera o parâmetro.
            L("[navegador] ha transacao aberta - os parametros so sao criados fora dela; nada feito");
            return EstadoParametrosNavegador.Falhou;
        }
        // Categoria "Vistas" (OST_Views) resolvida pela categoria integral, não pelo nome localizado.
        Category catVistas = null;
        try { catVistas = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Views); }
        catch { }
        if (catVistas == null)
        {
            L("[navegador] categoria Vistas nao encontrada neste documento - parametros nao garantidos");
            return EstadoParametrosNavegador.Falhou;
        }

        _Lido lido = _LerEstado(doc, L);
        if (lido == null)
            return EstadoParametrosNavegador.Falhou;

        // Um nome com TypeBinding significa que esse nome já é parâmetro de TIPO neste documento — não se toca.
        if (lido.BindG is TypeBinding || lido.BindS is TypeBinding)
        {
            L("[navegador] CONFLITO: '" + (lido.BindG is TypeBinding ? "RaltaTix - Navegador - Grupo" : "RaltaTix - Navegador - Subgrupo") +
                "' existe como parametro de TIPO - nao alterei; nada sera gravado");
            return EstadoParametrosNavegador.ConflitoTipo;
        }
        // Sem o parâmetro do GUID esperado e com um homônimo de outro GUID: recusa, não cria homônimo.
        if ((lido.BindG == null && lido.HomonimosG.Length > 0) || (lido.BindS == null && lido.HomonimosS.Length > 0))
        {
            L("[navegador] CONFLITO: ja existe parametro com o nome de um dos 2 do RaltaTix e outro GUID (" + lido.HomonimosG + lido.HomonimosS + "); nao criei homonimo - nada sera gravado");
            return EstadoParametrosNavegador.ConflitoHomonimo;
        }
        if (lido.HomonimosG.Length > 0 || lido.HomonimosS.Length > 0)
        {
            L("[navegador] aviso: alem dos parametros do RaltaTix ha homonimo(s) com outro GUID: " + lido.HomonimosG + lido.HomonimosS);
        }
        bool gTem = lido.BindG is InstanceBinding gb && _TemCategoria(gb, catVistas);
        bool sTem = lido.BindS is InstanceBinding sb && _TemCategoria(sb, catVistas);
        if (gTem && sTem)
            return EstadoParametrosNavegador.Ok;
        return _CompletarOuCriar(doc, catVistas, lido, L);
    }

    // O que ParameterBindings (ForwardIterator) e o collector de SharedParameterElement ensinam
    // sobre os dois parâmetros do navegador.
    private sealed class _Lido
    {
        public Definition DefG;
        public Definition DefS;
        public Binding BindG;   // binding no documento, se existir
        public Binding BindS;
        public string HomonimosG = "";  // GUIDs lidos (texto) de definições do mesmo nome com outro GUID ou sem GUID
        public string HomonimosS = "";
    }

    // Lê os bindings do documento: os dois parâmetros pelo GUID e os homônimos com outro GUID ou sem GUID.
    private static _Lido _LerEstado(Document doc, Action<string> L)
    {
        _Lido lido = new _Lido();
        StringBuilder homonimosG = new StringBuilder();
        StringBuilder homonimosS = new StringBuilder();
        try
        {
            DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
            it.Reset();
            while (it.MoveNext())
            {
                Definition d = it.Key;
                if (d == null)
                    continue;
                Guid? guid = ConexaoTagParametro.GuidDe(doc, d);
                if (guid.HasValue && guid.Value == NavegadorRegra.GUID_GRUPO)
                {
                    lido.DefG = d;
                    lido.BindG = it.Current as Binding;
                }
                else if (guid.HasValue && guid.Value == NavegadorRegra.GUID_SUBGRUPO)
                {
                    lido.DefS = d;
                    lido.BindS = it.Current as Binding;
                }
                else
                {
                    string rotulo = guid.HasValue ? guid.Value.ToString() : "parametro de projeto sem GUID";
                    if (string.Equals(d.Name, "RaltaTix - Navegador - Grupo", StringComparison.OrdinalIgnoreCase))
                        homonimosG.Append(rotulo).Append("; ");
                    if (string.Equals(d.Name, "RaltaTix - Navegador - Subgrupo", StringComparison.OrdinalIgnoreCase))
                        homonimosS.Append(rotulo).Append("; ");
                }
            }
            // Parâmetros compartilhados presentes no documento sem binding também contam como homônimos.
            foreach (Element el in new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement)))
            {
                SharedParameterElement spe = el as SharedParameterElement;
                if (spe == null)
                    continue;
                try
                {
                    if (spe.GuidValue == NavegadorRegra.GUID_GRUPO || spe.GuidValue == NavegadorRegra.GUID_SUBGRUPO)
                        continue;
                    InternalDefinition def = spe.GetDefinition();
                    if (def == null)
                        continue;
                    string guidTexto = spe.GuidValue.ToString();
                    if (string.Equals(def.Name, "RaltaTix - Navegador - Grupo", StringComparison.OrdinalIgnoreCase) &&
                        homonimosG.ToString().IndexOf(guidTexto, StringComparison.OrdinalIgnoreCase) < 0)
                        homonimosG.Append(guidTexto).Append(" (sem binding); ");
                    if (string.Equals(def.Name, "RaltaTix - Navegador - Subgrupo", StringComparison.OrdinalIgnoreCase) &&
                        homonimosS.ToString().IndexOf(guidTexto, StringComparison.OrdinalIgnoreCase) < 0)
                        homonimosS.Append(guidTexto).Append(" (sem binding); ");
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            L("[navegador] falha ao ler ParameterBindings: " + ex.Message);
            return null;
        }
        lido.HomonimosG = homonimosG.ToString();
        lido.HomonimosS = homonimosS.ToString();
        return lido;
    }

    // Diz se a binding de instância cita a categoria dada (comparação pelo Id).
    private static bool _TemCategoria(InstanceBinding b, Category cat)
    {
        try
        {
            foreach (Category c in b.Categories)
            {
                if (ElementIdCompat.ValorId(c.Id) == ElementIdCompat.ValorId(cat.Id))
                    return true;
            }
        }
        catch { }
        return false;
    }

    // O que falta aos dois parâmetros numa só transação: no arquivo de parâmetros compartilhados só
    // os ausentes; no documento, Insert numa definição sem binding ou ReInsert com a união das
    // categorias. Depois do Commit, releitura para confirmar.
    private static EstadoParametrosNavegador _CompletarOuCriar(Document doc, Category catVistas, _Lido lido, Action<string> L)
    {
        Application app = doc.Application;
        bool criarG = lido.BindG == null;   // GRUPO: sem binding -> definição compartilhada e binding.
        bool criarS = lido.BindS == null;   // SUBGRUPO: mesma coisa, reusa o mesmo arquivo.
        string pathArq = ConexaoTagParametro.CaminhoArquivo();
        string anterior = null;
        bool conectou = false;
        bool gravouArq = false;
        ExternalDefinition extG = null;
        ExternalDefinition extS = null;
        try
        {
            // Só cria no arquivo o que de fato falta lá.
            if (criarG || criarS)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(pathArq));
                    if (!File.Exists(pathArq) || new FileInfo(pathArq).Length == 0)
                    {
                        File.WriteAllText(pathArq, "# This is a Revit shared parameter file.\r\n# Do not edit manually.\r\n*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n*GROUP\tID\tNAME\r\n*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\r\n");
                    }
                    anterior = app.SharedParametersFilename;
                    app.SharedParametersFilename = pathArq;
                    conectou = true;
                    DefinitionFile arq = app.OpenSharedParameterFile();
                    if (arq == null)
                    {
                        L("[navegador] o Revit nao abriu o arquivo de parametros compartilhados '" + pathArq + "'");
                        return EstadoParametrosNavegador.Falhou;
                    }
                    DefinitionGroup grupo = null;
                    foreach (DefinitionGroup g in arq.Groups)
                    {
                        if (string.Equals(g.Name, "RaltaTix", StringComparison.Ordinal))
                            grupo = g;
                        foreach (Definition dd in g.Definitions)
                        {
                            ExternalDefinition ed = dd as ExternalDefinition;
                            if (ed == null)
                                continue;
                            if (ed.GUID == NavegadorRegra.GUID_GRUPO)
                                extG = ed;
                            if (ed.GUID == NavegadorRegra.GUID_SUBGRUPO)
                                extS = ed;
                        }
                    }
                    if ((extG != null && !string.Equals(extG.Name, "RaltaTix - Navegador - Grupo", StringComparison.Ordinal)) ||
                        (extS != null && !string.Equals(extS.Name, "RaltaTix - Navegador - Subgrupo", StringComparison.Ordinal)))
                    {
                        L("[navegador] o arquivo '" + pathArq + "' tem um GUID do Navegador com outro nome - nao criei");
                        return EstadoParametrosNavegador.Falhou;
                    }
                    if (grupo == null && (criarG && extG == null || criarS && extS == null))
                        grupo = arq.Groups.Create("RaltaTix");
                    if (criarG && extG == null)
                        extG = _CriarDefinicao(grupo, "RaltaTix - Navegador - Grupo", NavegadorRegra.GUID_GRUPO, "Pasta do Navegador de Projeto (1o nivel) gravada pelo RaltaTix so nas vistas que ele criou.");
                    if (criarS && extS == null)
                        extS = _CriarDefinicao(grupo, "RaltaTix - Navegador - Subgrupo", NavegadorRegra.GUID_SUBGRUPO, "Pasta do Navegador de Projeto (2o nivel) gravada pelo RaltaTix so nas vistas que ele criou.");
                }
                catch (Exception ex)
                {
                    L("[navegador] arquivo de parametros compartilhados '" + pathArq + "': " + ex.Message);
                    return EstadoParametrosNavegador.Falhou;
                }
                if ((criarG && extG == null) || (criarS && extS == null))
                {
                    L("[navegador] a definicao nao foi criada no arquivo '" + pathArq + "'");
                    return EstadoParametrosNavegador.Falhou;
                }
            }

            string nomeTx = (criarG || criarS) ? "RaltaTix - Criar parametros do Navegador" : "RaltaTix - Completar categoria dos parametros do Navegador";
            using (Transaction t = new Transaction(doc, nomeTx))
            {
                try
                {
                    t.Start();
                    if (criarG)
                        _Inserir(doc, extG, catVistas);
                    else if (!_TemCategoria(lido.BindG as InstanceBinding, catVistas))
                        _Completar(doc, lido.DefG, (InstanceBinding)lido.BindG, catVistas);
                    if (criarS)
                        _Inserir(doc, extS, catVistas);
                    else if (!_TemCategoria(lido.BindS as InstanceBinding, catVistas))
                        _Completar(doc, lido.DefS, (InstanceBinding)lido.BindS, catVistas);
                    TransactionStatus status = t.Commit();
                    if (status != TransactionStatus.Committed)
                    {
                        L("[navegador] '" + nomeTx + "': transacao nao confirmada (status " + status + ")");
                        return EstadoParametrosNavegador.Falhou;
                    }
                    gravouArq = criarG || criarS;
                }
                catch (Exception ex)
                {
                    try { if (t.HasStarted()) t.RollBack(); } catch { }
                    L("[navegador] '" + nomeTx + "' falhou: " + ex.Message);
                    return EstadoParametrosNavegador.Falhou;
                }
            }
            // Sem esta confirmação por releitura nenhum parâmetro é adotado como utilizável.
            _Lido depois = _LerEstado(doc, L);
            if (depois != null && depois.BindG is InstanceBinding g2 && depois.BindS is InstanceBinding s2 && _TemCategoria(g2, catVistas) && _TemCategoria(s2, catVistas))
            {
                L("[navegador] parametros 'RaltaTix - Navegador - Grupo' e 'RaltaTix - Navegador - Subgrupo' " + (gravouArq ? "criados" : "com a categoria Vistas completada") + $" e relidos (GUIDs {NavegadorRegra.GUID_GRUPO}, {NavegadorRegra.GUID_SUBGRUPO}; arquivo {pathArq})");
                return gravouArq ? EstadoParametrosNavegador.Criado : EstadoParametrosNavegador.Ok;
            }
            L("[navegador] releitura depois do Commit nao achou os 2 bindings de instancia em Vistas");
            return EstadoParametrosNavegador.Falhou;
        }
        finally
        {
            if (conectou)
            {
                try { app.SharedParametersFilename = anterior ?? ""; } catch { }
            }
        }
    }

    private static ExternalDefinition _CriarDefinicao(DefinitionGroup grupo, string nome, Guid guid, string descricao)
    {
        ExternalDefinitionCreationOptions opts = new ExternalDefinitionCreationOptions(nome, SpecTypeId.String.Text)
        { GUID = guid, Visible = true, Description = descricao };
        return grupo.Definitions.Create(opts) as ExternalDefinition;
    }

    // Inserção de binding de INSTÂNCIA na categoria Vistas.
    private static void _Inserir(Document doc, ExternalDefinition ext, Category cat)
    {
        Application app = doc.Application;
        CategorySet cats = app.Create.NewCategorySet();
        cats.Insert(cat);
        if (!doc.ParameterBindings.Insert(ext, app.Create.NewInstanceBinding(cats)))
            throw new InvalidOperationException("ParameterBindings.Insert devolveu false para '" + ext.Name + "'");
    }

    // Completa uma binding de INSTÂNCIA que já existe e não cita a categoria Vistas: mantém as
    // categorias atuais da binding e acrescenta a Vistas.
    private static void _Completar(Document doc, Definition def, InstanceBinding atual, Category cat)
    {
        Application app = doc.Application;
        CategorySet cats = app.Create.NewCategorySet();
        foreach (Category c in atual.Categories)
            cats.Insert(c);
        cats.Insert(cat);
        if (!doc.ParameterBindings.ReInsert(def, app.Create.NewInstanceBinding(cats)))
            throw new InvalidOperationException("ParameterBindings.ReInsert devolveu false para '" + def.Name + "'");
    }

    /// <summary>Organiza as vistas marcadas pelo RaltaTix: calcula o 2º nível pelo padrão e grava,
    /// numa só transação, o que difere — o 1º nível com o valor fixo, o 2º com o valor calculado.
    /// Vistas emprestadas por outro usuário ou com parâmetro somente leitura são puladas; depois do
    /// Commit cada vista gravada é relida.</summary>
    public static void Organizar(Document doc, string grupo1, string padraoGrupo2, ResumoNavegador r, Action<string> log)
    {
        EscritasTentadas++;
        Action<string> L = s =>
        {
            try { log?.Invoke(s); }
            catch { }
        };
        if (r == null)
            r = new ResumoNavegador();
        if (doc == null)
        {
            r.Resultado = "sem-documento";
            return;
        }
        IDictionary<long, MarcaVistaRaltaTix> marcas = MarcadorVistaRaltaTix.LerTodas(doc);
        r.Marcadas = marcas.Count;
        bool workshared = false;
        try { workshared = doc.IsWorkshared; } catch { }
        List<View> alvo = new List<View>();
        List<string> vals1 = new List<string>();
        List<string> expr2 = new List<string>();
        Dictionary<string, string> cacheNome = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int pul = 0;
        int pulCk = 0;
        foreach (var par in marcas)
        {
            View v = null;
            try { v = doc.GetElement(ElementIdCompat.DeId(par.Key)) as View; }
            catch { }
            if (v == null || v.IsTemplate)
                continue;  // saiu do documento ou virou template: fora
            MarcaVistaRaltaTix m = par.Value;
            string disciplina = m.Disciplina ?? "";
            string nomeDis;
            if (!cacheNome.TryGetValue(disciplina, out nomeDis))
            {
                try { nomeDis = DisciplinasVista.NomeDe(disciplina); }
                catch { nomeDis = disciplina; }
                cacheNome[disciplina] = nomeDis;
            }
            string nivel2 = NavegadorRegra.Subgrupo(padraoGrupo2, m.Pavimento, m.Area, nomeDis);
            if (nivel2 == "(sem área)")
                r.SemArea++;
            // Parâmetros do GRUPO (1º nível) e do SUBGRUPO (2º nível), lidos só pelo GUID.
            Parameter pG = null;
            Parameter pS = null;
            try
            {
                pG = v.get_Parameter(NavegadorRegra.GUID_GRUPO);
                pS = v.get_Parameter(NavegadorRegra.GUID_SUBGRUPO);
            }
            catch { }
            if (pG == null || pS == null || pG.StorageType != StorageType.String || pS.StorageType != StorageType.String)
            {
                r.SemParametro++;
                continue;
            }
            string umaltado = null;
            string dois = null;
            try
            {
                umaltado = pG.AsString();
                dois = pS.AsString();
            }
            catch { }
            if (!NavegadorRegra.PrecisaGravar(umaltado, grupo1) && !NavegadorRegra.PrecisaGravar(dois, nivel2))
            {
                r.JaCertas++;
                continue;
            }
            if (workshared)
            {
                // Vista emprestada por outro usuário não é tocada; estado desconhecido segue como não emprestada.
                CheckoutStatus statusCk = CheckoutStatus.NotOwned;
                try
                {
                    statusCk = WorksharingUtils.GetCheckoutStatus(doc, v.Id);
                }
                catch { }
                if (statusCk == CheckoutStatus.OwnedByOtherUser)
                {
                    r.OutroDono++;
                    if (pulCk++ < 20)
                    {
                        L("[navegador] pulada (emprestada por outro usuario): \"" + v.Name + "\" (id " + par.Key + ")");
                    }
                    continue;
                }
            }
            if (pG.IsReadOnly || pS.IsReadOnly)
            {
                r.ControladasPeloModelo++;
                if (pul++ < 20)
                {
                    string tplPul = "";
                    try
                    {
                        Element tp = doc.GetElement(v.ViewTemplateId);
                        if (tp != null)
                            tplPul = tp.Name;
                    }
                    catch { }
                    L("[navegador] pulada (parametro somente leitura - modelo de vista \"" + tplPul + "\"?): \"" + v.Name + "\" (id " + par.Key + ")");
                }
                continue;
            }
            alvo.Add(v);
            vals1.Add(grupo1);
            expr2.Add(nivel2);
        }
        if (alvo.Count == 0)
        {
            r.Resultado = "nada-a-gravar";
            return;
        }
        using (Transaction t = new Transaction(doc, "RaltaTix - Organizar Navegador"))
        {
            int ok = 0;
            int som = 0;
            List<int> gravados = new List<int>();
            try
            {
                t.Start();
                for (int k = 0; k < alvo.Count; k++)
                {
                    View v = alvo[k];
                    bool fez = false;
                    try
                    {
                        Parameter pG = v.get_Parameter(NavegadorRegra.GUID_GRUPO);
                        Parameter pS = v.get_Parameter(NavegadorRegra.GUID_SUBGRUPO);
                        bool fezA = !NavegadorRegra.PrecisaGravar(pG.AsString(), vals1[k]) || pG.Set(vals1[k]);
                        bool fezB = !NavegadorRegra.PrecisaGravar(pS.AsString(), expr2[k]) || pS.Set(expr2[k]);
                        fez = fezA && fezB;
                    }
                    catch (Exception exLoc)
                    {
                        L("[navegador] falha ao gravar em \"" + v.Name + "\": " + exLoc.Message);
                    }
                    if (fez)
                    {
                        ok++;
                        gravados.Add(k);
                    }
                    else
                        som++;
                }
                TransactionStatus status = t.Commit();
                if (status != TransactionStatus.Committed)
                {
                    r.Falhas += alvo.Count;
                    r.Resultado = "falhou";
                    L("[navegador] 'RaltaTix - Organizar Navegador': transacao nao confirmada (status " + status + ")");
                    return;
                }
                // Releitura depois do Commit: só conta como gravada a vista cujos dois valores são os pretendidos.
                int diverge = 0;
                int logDiverge = 0;
                foreach (var k in gravados)
                {
                    bool igual = false;
                    try
                    {
                        Parameter pG = alvo[k].get_Parameter(NavegadorRegra.GUID_GRUPO);
                        Parameter pS = alvo[k].get_Parameter(NavegadorRegra.GUID_SUBGRUPO);
                        igual = pG != null && pS != null && !NavegadorRegra.PrecisaGravar(pG.AsString(), vals1[k]) && !NavegadorRegra.PrecisaGravar(pS.AsString(), expr2[k]);
                    }
                    catch { }
                    if (igual)
                        continue;
                    diverge++;
                    if (logDiverge++ < 20)
                    {
                        try
                        {
                            string tpl = "";
                            try
                            {
                                Element tp = doc.GetElement(alvo[k].ViewTemplateId);
                                if (tp != null)
                                    tpl = tp.Name;
                            }
                            catch { }
                            L("[navegador] releitura depois do Commit diverge do gravado (modelo de vista \"" + tpl + "\"?): \"" + alvo[k].Name + "\" (id " + ElementIdCompat.ValorId(alvo[k].Id) + ")");
                        }
                        catch { }
                    }
                }
                r.Gravadas += ok - diverge;
                r.ReleituraDiverge += diverge;
                r.Falhas += som;
                r.Resultado = som == 0 && diverge == 0 ? "organizado" : "falhou";
            }
            catch (Exception ex)
            {
                try { if (t.HasStarted()) t.RollBack(); } catch { }
                r.Falhas += alvo.Count;
                r.Resultado = "falhou";
                L("[navegador] 'RaltaTix - Organizar Navegador' desfeita: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }

    /// <summary>Estado do Navegador de Projeto, lido do documento: nome da organização atual,
    /// quantos dos dois parâmetros existem no projeto, quantas vistas estão marcadas e as folhas de
    /// agrupamento das vistas examinadas, classificados num estado com texto.</summary>
    public static EstadoNavegadorProjeto LerEstado(Document doc)
    {
        EstadoNavegadorProjeto e = new EstadoNavegadorProjeto();
        bool ativadaOk = false;
        long idG = -1;
        long idS = -1;
        var folhas = new List<long>();
        try
        {
            if (doc != null && doc.IsValidObject && !doc.IsFamilyDocument)
            {
                BrowserOrganization bo = BrowserOrganization.GetCurrentBrowserOrganizationForViews(doc);
                if (bo != null)
                    e.NomeOrganizacao = bo.Name ?? "";
                try
                {
                    SharedParameterElement psg = SharedParameterElement.Lookup(doc, NavegadorRegra.GUID_GRUPO);
                    if (psg != null)
                        idG = ElementIdCompat.ValorId(psg.Id);
                }
                catch
                { }
                try
                {
                    SharedParameterElement pss = SharedParameterElement.Lookup(doc, NavegadorRegra.GUID_SUBGRUPO);
                    if (pss != null)
                        idS = ElementIdCompat.ValorId(pss.Id);
                }
                catch
                { }
                e.ParametrosNoProjeto = (idG != -1 ? 1 : 0) + (idS != -1 ? 1 : 0);
                var marcas = MarcadorVistaRaltaTix.LerTodas(doc);
                e.VistasMarcadas = marcas.Count;
                // Folhas de agrupamento da primeira vista marcada (entre as 50 primeiras) que passa nos filtros.
                if (bo != null && marcas.Count > 0)
                {
                    int examinadas = 0;
                    foreach (var kv in marcas)
                    {
                        if (++examinadas > 50)
                            break;
                        ElementId idv = ElementIdCompat.DeId(kv.Key);
                        IList<FolderItemInfo> itens = null;
                        try
                        {
                            if (!bo.AreFiltersSatisfied(idv))
                                continue;
                        }
                        catch
                        { }
                        try
                        {
                            itens = bo.GetFolderItems(idv);
                        }
                        catch
                        {
                            itens = null;
                        }
                        if (itens == null || itens.Count == 0)
                            continue;
                        foreach (FolderItemInfo fi in itens)
                        {
                            if (fi == null)
                                continue;
                            IList<ElementId> path = fi.GetGroupingParameterIdPath();
                            if (path == null || path.Count == 0)
                                continue;
                            ElementId fo = path[path.Count - 1];
                            if (fo != null)
                                folhas.Add(ElementIdCompat.ValorId(fo));
                        }
                        break;
                    }
                }
                ativadaOk = bo != null;
            }
            e.Estado = NavegadorRegra.Classificar(doc != null, ativadaOk, idG, idS, e.VistasMarcadas, folhas);
        }
        catch
        {
            e.Estado = doc == null ? EstadoOrganizacaoNavegador.SemDocumento : EstadoOrganizacaoNavegador.Indisponivel;
        }
        e.Texto = NavegadorRegra.TextoEstado(e.Estado, e.NomeOrganizacao);
        return e;
    }

    /// <summary>Pede ao Revit o diálogo de Organização do Navegador (comando postado). Se o Revit não
    /// aceita o post (CanPostCommand falso), nada é improvisado — false e só o log. O diálogo abre
    /// quando o comando atual do addin terminar.</summary>
    public static bool AbrirOrganizacaoDoNavegador(Document doc, Action<string> log)
    {
        Action<string> L = s =>
        {
            try { log?.Invoke(s); }
            catch { }
        };
        if (doc == null)
        {
            L("[navegador] sem documento: o dialogo nao foi pedido");
            return false;
        }
        try
        {
            UIApplication uiapp = new UIApplication(doc.Application);
            RevitCommandId comando = RevitCommandId.LookupPostableCommandId(PostableCommand.BrowserOrganization);
            if (comando == null || !uiapp.CanPostCommand(comando))
            {
                L("[navegador] o Revit recusou o comando Organizacao do Navegador (CanPostCommand = false)");
                return false;
            }
            uiapp.PostCommand(comando);
            L("[navegador] comando Organizacao do Navegador pedido ao Revit (abre quando o comando atual do RaltaTix terminar)");
            return true;
        }
        catch (Exception ex)
        {
            L("[navegador] PostCommand(BrowserOrganization) falhou: " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }
}
