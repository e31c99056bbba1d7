/*
 * Runs the dimensioning step for a single Revit view: a floor plan, section or elevation. It
 * builds a scene from the view and flags the tubes the column list identified. It converts the
 * scene, using DWG wall lines in a plan, then applies per-page preferences, callout exclusions and
 * conditions by editing the scene dictionaries. The dimension engine then runs, and each result is
 * thinned by density and turned into a launcher target. Dimensions are created inside one
 * transaction that is kept only if something was created, and timings and reasons are written to
 * the batch log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Artemis.BackEnd.Detalhamento;
using Artemis.BackEnd.Detalhamento.Cotas;
using Artemis.BackEnd.Detalhamento.Cotas.Paredes;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharCotas;

/// <summary>
/// Etapa de cotas do lote (05.6): roda so na vista corrente, em planta, corte
/// ou elevacao. Marca as colunas identificadas pelo 05.1, gera a cena, aplica
/// as preferencias e condicoes da pagina, roda o motor de cotas (na planta com
/// as paredes do DWG) e lanca as cotas nativas do Revit.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class Detalhamento : IExternalCommand
{
    /// <summary>
    /// Category keys used to build the per-page configuration keys, both in the preferences and in
    /// the conditions and exceptions. A category missing here is never read from configuration.
    /// </summary>
    private static readonly string[] CATS = { "pecas", "tubos", "colunas", "acessorios", "conexoes", "niveis", "calhas" };

    /// <summary>
    /// Only Execute sets this. Callers that use Rodar directly get the summary as the return value,
    /// and this property keeps the previous run's text.
    /// </summary>
    public static string UltimoResumo { get; private set; } = "";

    /// <summary>
    /// Always returns Succeeded, even after an error, so the batch continues. Cancellation and
    /// other failures are only logged, with the view name when a view was resolved.
    /// </summary>
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        Document doc = data.Application.ActiveUIDocument.Document;
        View v = VistaDoLote.Resolver(doc);
        try
        {
            UltimoResumo = Rodar(doc, v, data);
            BatchLog.Log(UltimoResumo);
        }
        catch (OperationCanceledException)
        {
            BatchLog.Log("[COTAS] cancelado na vista " + v?.Name);
        }
        catch (Exception ex)
        {
            BatchLog.LogErro("05.6 Cotas (" + v?.Name + ")", ex);
        }
        return Result.Succeeded;
    }

    /// <summary>
    /// Overload without command data. Without data, MarcarColunas cannot run the column
    /// identification on its own, so a missing column list falls back to the old rule.
    /// </summary>
    public static string Rodar(Document doc, View v)
    {
        return Rodar(doc, v, null);
    }

    public static string Rodar(Document doc, View v, ExternalCommandData data)
    {
        Stopwatch swT = Stopwatch.StartNew();
        // A null view returns a message instead of throwing, so Execute also copes with
        // VistaDoLote finding no view.
        if (v == null) return "[COTAS] sem vista";
        if (v.ViewType != ViewType.FloorPlan && v.ViewType != ViewType.Section && v.ViewType != ViewType.Elevation)
            return "[COTAS] vista " + v.Name + " (" + v.ViewType + "): o motor de cotas roda so em planta, corte e elevacao";

        // 1. Cena da vista e colunas.
        CenaDaVistaRevit cr = CotasDoLote.Cena(doc, v, out string comoCena);
        // Must run before the conversion below, because it writes "coluna" and "colunas_fonte"
        // into cr.Arvore, which the converter then reads.
        BatchLog.Log("[COTAS] colunas: " + MarcarColunas(doc, v, cr, data));
        double tCena = swT.Elapsed.TotalSeconds;

        // 2. Previsao da sombra antes do motor; na planta as paredes do DWG entram na conversao.
        Artemis.BackEnd.Detalhamento.Cotas.IACotasSombra.Previsao segredoD = IACotasSombraNoLote.Antes(cr.Arvore);
        // Filled by the wall callback below and written to the log only at the end, after the
        // engine and launcher logs.
        List<string> logParedes = new List<string>();
        // Stays "sem DWG" unless the plan callback runs, as in sections and elevations where no
        // callback is passed.
        string comoParedes = "sem DWG";

        // Only plans get a callback. It receives a crop region, fetches the DWG segments inside it
        // and returns the wall faces found from them.
        CenaCotas cena = ConversorCenaRevit.Converter(cr.Arvore, cr.TipoVista == "planta"
            ? (IList<object> rec) => {
                var segs = CotasDoLote.SegsDoRecorte(v, cr, rec);
                // With no DWG lines in the crop, it returns an empty face list rather than calling
                // the wall detector.
                if (segs.Count == 0)
                {
                    comoParedes = "recorte sem linha do DWG";
                    return new List<Dictionary<string, object>>();
                }
                var pb = CotasDoLote.ParedesPara(segs);
                logParedes.Add(pb.Valor.Log);
                // The wait time is shown only above 0.005 s, so 0.004 s is omitted while 0.012 s
                // prints as "0.01s". The detector time and line count are always shown, and the
                // vacancy error only when there is one.
                comoParedes = pb.Como + (pb.EsperaS > 0.005 ? " " + pb.EsperaS.ToString("0.00", CultureInfo.InvariantCulture) + "s" : "")
                              + " (detector " + pb.CalculoS.ToString("0.00", CultureInfo.InvariantCulture) + "s, " + segs.Count + " linhas"
                              + (pb.Erro != null ? ", vaga: " + pb.Erro : "") + ")";
                return pb.Valor.Faces;
            }
            : null);
        double tCena2 = swT.Elapsed.TotalSeconds;
        // Mode key used in every configuration key below: "pb" for plans and "corte" for both
        // sections and elevations.
        string comoModo = cr.TipoVista == "planta" ? "pb" : "corte";

        // Preferencias por pagina (aba Cotas da janela do Motor).
        BatchLog.Log(PreferenciasDaPagina(cena, comoModo));

        // Callouts sao ficha tecnica da propria planta: a cota que passa dentro
        // do retangulo do callout repete o que a ficha mostra. O detalhe fica
        // intocado; so as cotas da planta dentro dele ficam de fora.
        if (cr.TipoVista == "planta") BatchLog.Log(ForaDosCallouts(doc, v, cena));

        // 3. Condicoes, motor e lancamento.
        // Condicoes e excecoes por pagina, aplicadas na cena antes do motor.
        foreach (string linhaPag in CondicoesEExcecoes(doc, cena, comoModo)) BatchLog.Log(linhaPag);
        // If reading the current level throws, the engine runs at 100, which is also the value
        // shown in the summary.
        int nivel = 100;
        try { nivel = NivelProcessamento.Atual; } catch { }
        // Runs only after preferences, callouts and conditions have finished editing the scene.
        ResultadoCotas res = MotorCotas.Resolver(cena, default, nivel);
        double tMotor = swT.Elapsed.TotalSeconds;

        // Density thinning happens first. Then each engine dimension becomes a launcher target,
        // and those with fewer than two resolvable points come back null and are dropped.
        List<CotaAlvo> alvos = AplicarDensidade(res, comoModo).Select(c => Alvo(c, res))
                                   .Where(a => a != null).ToList();
        bool lancar = true;
        // Defaults to true when the key is missing or reading fails. The flag goes to the launcher
        // as is.
        try { lancar = CfgLeitura.LerBoolCfg("cota_lancar_lote", true); } catch { }
        double tAntesLanc = swT.Elapsed.TotalSeconds;
        ResultadoLancamento lanc;
        // One transaction per view. Its failure preprocessor collects Revit's failure messages
        // instead of showing dialogs, and those messages are logged after commit or rollback.
        using (var t = new Transaction(doc, "RaltaTix - Cotas"))
        {
            var semDlg = new LancadorCotas.SemDialogo();
            FailureHandlingOptions fho = t.GetFailureHandlingOptions();
            fho.SetFailuresPreprocessor(semDlg);
            // On rollback, pending failures are cleared so they do not carry over.
            fho.SetClearAfterRollback(true);
            t.SetFailureHandlingOptions(fho);
            t.Start();
            lanc = LancadorCotas.Lancar(doc, v, cr, alvos, TipoDaPagina(doc, comoModo), lancar);
            // Commits only when at least one dimension was created. An all-failed launch leaves
            // the model unchanged.
            if (lanc.Criadas > 0) t.Commit(); else t.RollBack();
            foreach (string om in semDlg.Mensagens) BatchLog.Log("[COTAS] Revit ao confirmar: " + om);
        }
        // Launch time counts from just before the transaction, so it includes transaction setup
        // and the commit or rollback.
        double tLanc = swT.Elapsed.TotalSeconds - tAntesLanc;

        // 4. Log e tempos.
        foreach (string l in logParedes) BatchLog.Log(l);
        foreach (string l in res.Log) BatchLog.Log(l);
        foreach (string l in lanc.Log) BatchLog.Log(l);
        foreach (string l in LancadorCotas.DiagTexto) BatchLog.Log(l);
        try {
            // Appends launcher text diagnostics and each engine dimension with its texts and text
            // centres to a file in the temp folder. Any file error is ignored.
            File.AppendAllLines(Path.Combine(Path.GetTempPath(), "artx_cotas_texto.log"),
                LancadorCotas.DiagTexto.Concat(res.Cotas.Select(c => "[MOTOR] " + c.Id + " " + c.Forma + " " + c.Origem
                    + " textos: " + string.Join(" ", c.Textos.Select(t => t.Valor + "@"
                        + t.CentroCm.ToString("0.0", CultureInfo.InvariantCulture))))));
        } catch { }
        // Includes the cuts added by AplicarDensidade, which appends to res.Eliminadas.
        foreach (var ex in res.Eliminadas)
            BatchLog.Log("[COTAS] eliminada: " + ex.Quem + " - " + ex.Motivo);
        IACotasSombraNoLote.Depois(segredoD, res);
        // Timing line: scene, conversion (tCena2 - tCena), engine (tMotor - tCena2), per-phase
        // engine times, launcher times and the total.
        BatchLog.Log(string.Format(CultureInfo.InvariantCulture,
            "[COTAS-TEMPO] {0} ({1}): cena {2:0.00}s [{3}] | paredes [{4}] | conv {5:0.00}s | motor {6:0.00}s [{7}] | {8} | Revit total {9:0.00}s | total {10:0.00}s",
            v.Name, cr.TipoVista, tCena, comoCena, comoParedes, tCena2 - tCena, tMotor - tCena2,
            string.Join(" ", res.Fases.Select(f => f.Item1 + " " + f.Item2.ToString("0.00", CultureInfo.InvariantCulture))),
            lanc.TempoTexto(), tLanc, swT.Elapsed.TotalSeconds));
        // Returned summary. Execute stores it in UltimoResumo and logs it.
        return string.Format(CultureInfo.InvariantCulture,
            "[COTAS] {0} ({1}, 1:{2}, nivel {3}%): motor {4} cotas / {5} pontos; Revit {6} criadas, {7} falharam, {8} pontos sem referencia | cena {9:0.0}s conv {10:0.0}s motor {11:0.0}s total {12:0.0}s",
            v.Name, cr.TipoVista, v.Scale, nivel, res.Cotas.Count, res.Pontos,
            lanc.Criadas, lanc.Falhas, lanc.PontosSemReferencia,
            tCena, tCena2 - tCena, tMotor - tCena2, swT.Elapsed.TotalSeconds);
    }

    // --- colunas (05.1) ---
    /// <summary>Marca as colunas da cena a partir da identificacao do 05.1. So
    /// roda na planta. Se o 05.1 nao rodou nesta vista, identifica agora com a
    /// propria rotina (SoIdentificar) e le a lista de novo.</summary>
    static string MarcarColunas(Document doc, View v, CenaDaVistaRevit cr, ExternalCommandData data)
    {
        // Columns apply only to plans with a scene tree. Sections and elevations return right
        // away.
        if (cr.TipoVista != "planta" || cr.Arvore == null) return "so na planta";
        // The document path, or its title when the path is null, plus the view id, is the key
        // under which the column list is looked up.
        string docPath = doc.PathName ?? doc.Title;
        long vistaId = ReaplicacaoRevit.Id(v.Id);
        // Null means no list exists for this document and view. An empty set is still a list and
        // skips the identification fallback.
        HashSet<long> ids = ColunasDoLote.Da(docPath, vistaId, out string origem);
        string de = "do 05.1 neste lote";
        // The fallback needs command data to run the column command. The overload without data
        // goes straight to the substitute rule.
        if (ids == null && data != null)
        {
            Stopwatch swId = Stopwatch.StartNew();
            // The static identify-only flag is saved and restored in finally, so the other command
            // returns to its previous mode even when it throws.
            bool era = DetalharColunas.Detalhamento.SoIdentificar;
            try
            {
                DetalharColunas.Detalhamento.SoIdentificar = true;
                string msgId = "";
                new DetalharColunas.Detalhamento().Execute(data, ref msgId, new ElementSet());
            }
            catch (Exception ex) { de = "05.1 so identificar falhou (" + ex.Message + ")"; }
            finally { DetalharColunas.Detalhamento.SoIdentificar = era; }
            // The list is read again after identification. If it is still null, the "de" text
            // explains why, including the exception message when the command failed.
            ids = ColunasDoLote.Da(docPath, vistaId, out origem);
            if (ids != null) de = "o 05.1 nao tinha rodado nesta vista: identificou agora em "
                + swId.Elapsed.TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture) + "s";
        }
        // Without a list, nothing is marked, and the message records that the converter uses the
        // 50 cm vertical-run rule.
        if (ids == null)
            return "SUBSTITUTA - sem as colunas do 05.1 (" + de + "): o conversor usa a regra antiga (tubo-ponto que sobe/desce >= "
                   + 50.0.ToString(CultureInfo.InvariantCulture) + " cm)";
        cr.Arvore["colunas_fonte"] = origem;
        // Elementos da cena desta vista casados com a lista: o relatorio de
        // exclusoes mostra quantos tubos a identificacao reconheceu aqui.
        int comColuna = 0;
        // Every tube dictionary gets "coluna" set, to false as well when its id is missing or not
        // in the list. This way a stale true never survives.
        if (cr.Arvore.TryGetValue("tubos", out object tub) && tub is List<object> lst)
            foreach (object o in lst)
                if (o is Dictionary<string, object> d)
                {
                    // Ids go through Num, so a double id such as 123.0 matches the long 123 in the
                    // set.
                    bool so = d.TryGetValue("id", out object id) && ids.Contains(Num(id));
                    d["coluna"] = so;
                    if (so) comColuna++;
                }
        // Reports the whole list count next to how many tubes of this scene matched. The two can
        // differ when the list covers elements outside the view.
        return origem + " (" + de + "): " + ids.Count + " coluna(s) identificada(s), " + comColuna + " tubo(s) desta cena";
    }

    // --- preferencias por pagina ---
    /// <summary>Le um valor cru da configuracao; null quando a leitura falha.</summary>
    static string Cfg(string chave)
    {
        // Any exception from the configuration becomes null, which callers treat the same as an
        // unset key.
        try { return ArtemisConfig.GetRaw(chave, null); } catch { return null; }
    }

    /// <summary>Monta cena.SobreporCategorias com o que a aba Cotas da janela do
    /// Motor guardou para esta pagina: cota_&lt;modo&gt;_&lt;cat&gt;_{ativo,forma}
    /// e _repetidas. So entra o que foi gravado; o resto segue o padrao da
    /// fabrica. Retorna a linha de log.</summary>
    static string PreferenciasDaPagina(CenaCotas cena, string modo)
    {
        // A aba Cotas grava o arquivo enquanto o motor roda o lote: relendo
        // agora chega o que foi gravado para esta vista.
        try { ArtemisConfig.Recarregar(); } catch { }
        // Ordinal keys, so category names must match CATS exactly in case.
        var sob = new Dictionary<string, object>(StringComparer.Ordinal);
        var logCat = new List<string>();
        // Com os tubos desligados na cena, ligar os tubos pela pagina nao entra:
        // o desligado prevalece.
        bool atuarTubos = false;
        // atuarTubos becomes true only when the scene has categorias.tubos.ativo set to false. Any
        // other shape leaves it false.
        try
        {
            if (cena.Dados.TryGetValue("categorias", out object catsAtu) && catsAtu is Dictionary<string, object> dicAtu
                && dicAtu.TryGetValue("tubos", out object tuAtu) && tuAtu is Dictionary<string, object> tuDic
                && tuDic.TryGetValue("ativo", out object tuAt) && tuAt is bool tuOn)
                atuarTubos = !tuOn;
        }
        catch { }
        // Each category gets an override entry only when something was recorded for it. Categories
        // with no keys keep the factory defaults.
        foreach (string cat in CATS)
        {
            var o = new Dictionary<string, object>(StringComparer.Ordinal);
            string at = Cfg("cota_" + modo + "_" + cat + "_ativo");
            if (!string.IsNullOrWhiteSpace(at))
            {
                // Only "1" or "true" in any case counts as on. Any other non-blank value, such as
                // "0" or "yes", counts as off.
                bool ativo = at.Trim() == "1" || at.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
                // When tubes are already off in the scene, a page "on" for tubes is dropped. A
                // page "off" is still written.
                if (!(ativo && cat == "tubos" && atuarTubos))
                    o["ativo"] = ativo;
            }
            string fo = Cfg("cota_" + modo + "_" + cat + "_forma");
            // Only these two exact values are accepted. Anything else leaves the shape choice to
            // the factory default.
            if (fo == "agrupada" || fo == "isolada") o["preferencia"] = fo;
            if (o.Count > 0)
            {
                sob[cat] = o;
                logCat.Add(cat + "=" + string.Join(",", o.Select(kv => kv.Key + ":" + Convert.ToString(kv.Value, CultureInfo.InvariantCulture))));
            }
        }
        // Replaces the whole override dictionary, so this must run before CondicoesEExcecoes,
        // which adds to it.
        if (sob.Count > 0) cena.SobreporCategorias = sob;
        string rp = Cfg("cota_" + modo + "_repetidas");
        if (!string.IsNullOrWhiteSpace(rp))
        {
            // Repeated dimensions are on only for exactly "1" after trimming. Any other non-blank
            // value turns them off.
            cena.IncluirRepetidas = rp.Trim() == "1";
            logCat.Add("repetidas=" + cena.IncluirRepetidas);
        }
        return "[COTAS] preferencias (" + modo + "): "
            + (logCat.Count > 0 ? string.Join(" | ", logCat) : "nenhuma gravada (padrao de fabrica)");
    }

    // --- callouts ---
    /// <summary>Cota de planta fica de fora quando o elemento cai dentro do
    /// retangulo de algum callout: o detalhe ja traz a cota propria (controle
    /// det_pbl_cotas). Corte e elevacao nao sao delimitados por callout.</summary>
    static string ForaDosCallouts(Document doc, View v, CenaCotas cena)
    {
        // When det_pbl_cotas is on, no element is excluded, and dimensions are placed inside
        // callouts too.
        bool deqPBL = false;
        try { deqPBL = ArtemisConfig.DetPBL_Cotas; } catch { }
        if (deqPBL) return "[COTAS] callouts: det_pbl_cotas ligado - cota tambem dentro das chamadas de detalhe";
        List<double[]> rets;
        // Only called for plans, so the cast holds. A read failure returns a log line and leaves
        // the scene as it is.
        try { rets = FiltroPlantaBaixaLocal.RetangulosDosCallouts(doc, (ViewPlan)v); }
        catch { return "[COTAS] callouts: nao lidos"; }
        // Each rectangle is read as [minX, minY, maxX, maxY], the layout PontoNoCallout relies on.
        if (rets == null || rets.Count == 0) return "[COTAS] callouts: nenhum nesta planta";
        int fora = 0;
        if (cena.Dados.TryGetValue("elementos", out object elO) && elO is List<object> elLst)
            foreach (object o in elLst)
            {
                // Entries that are not dictionaries or have no id are skipped. So are ids that Num
                // turns into 0 or -1.
                if (!(o is Dictionary<string, object> d) || !d.TryGetValue("id", out object id)) continue;
                long lid = Num(id);
                if (lid <= 0) continue;
                Element el = null;
                try { el = doc.GetElement(new ElementId(lid)); } catch { }
                if (el == null) continue;
                // The library test comes first. The point test catches elements it misses, judged
                // by their own reference point.
                if (FiltroPlantaBaixaLocal.DentroDeCallout(el, v, rets) || PontoNoCallout(el, v, rets))
                {
                    // Setting "cotar" to false takes the element out of the engine.
                    // CondicoesEExcecoes then skips it, so it is not counted twice.
                    d["cotar"] = false; fora++;
                }
            }
        return "[COTAS] callouts: " + rets.Count + " na planta; " + fora + " elementos dentro ficam sem cota (Planta Baixa (Local) > Cotas Lineares desligada)";
    }

    /// <summary>Ponto de referencia do elemento dentro de algum callout: as
    /// pontas ou o meio da curva, o ponto de insercao, ou o centro da caixa.</summary>
    static bool PontoNoCallout(Element el, View v, List<double[]> rets)
    {
        // Only X and Y are compared, and the edges count as inside. For example, with a rectangle
        // [0, 0, 10, 5], the point (10, 5, 99) is inside.
        bool Dentro(XYZ p) => rets.Any(r => p.X >= r[0] && p.X <= r[2] && p.Y >= r[1] && p.Y <= r[3]);
        try
        {
            // Curve-based elements are inside if either end or the middle is. The middle is taken
            // at normalized parameter 0.5.
            if (el.Location is LocationCurve lc)
            {
                Curve curva = lc.Curve;
                return Dentro(curva.GetEndPoint(0)) || Dentro(curva.GetEndPoint(1)) || Dentro(curva.Evaluate(0.5, true));
            }
            if (el.Location is LocationPoint lp) return Dentro(lp.Point);
            // Elements with neither location use the centre of their box in this view. No box
            // means outside.
            BoundingBoxXYZ caixa = el.get_BoundingBox(v);
            return caixa != null && Dentro((caixa.Min + caixa.Max) * 0.5);
        }
        catch { return false; }
    }

    /// <summary>
    /// Thins engine dimensions per group to the page density, in percent, keeping the shortest
    /// ones. Every cut dimension is recorded in res.Eliminadas with its reason.
    /// </summary>
    static List<CotaLancada> AplicarDensidade(ResultadoCotas res, string modo)
    {
        // The general density defaults to 100 when unset or not a number, read with the invariant
        // culture, so "50.5" parses and "50,5" does not.
        double Geral() { double d; return double.TryParse(Cfg("cota_" + modo + "_densidade"),
            NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 100; }
        // A category density that is missing or unparsable falls back to the general value.
        double DaCat(string cat) { double d; return double.TryParse(Cfg("cota_" + modo + "_" + cat + "_densidade"),
            NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : Geral(); }

        var ficam = new List<CotaLancada>();
        int cortadas = 0;
        var resumo = new List<string>();

        // Groups by the first category, or else by Origem, or else by "". Dimensions without a
        // category share a group with others of the same origin.
        foreach (var g in res.Cotas.GroupBy(c => c.Categorias.Count > 0 ? c.Categorias[0] : c.Origem ?? ""))
        {
            // Clamped to 0..100. Values of 100 or more keep the whole group, so 150 behaves as
            // 100.
            double d = Math.Max(0, Math.Min(100, DaCat(g.Key)));
            if (d >= 100) { ficam.AddRange(g); continue; }

            // Shortest first. Length read failures sort last, so those dimensions are cut first.
            List<CotaLancada> ordenadas = g.OrderBy(c => Comprimento(c)).ToList();
            // Keeps round(1 + (n-1)*d/100), and always at least one. For example, n=10 and d=50
            // gives 5.5, which rounds away to 6. With d=0, one dimension is kept.
            int n = ordenadas.Count, manter = Math.Max(1, Math.Min(n,
                    (int)Math.Round(1 + (n - 1) * d / 100.0, MidpointRounding.AwayFromZero)));
            ficam.AddRange(ordenadas.Take(manter));
            foreach (var fora in ordenadas.Skip(manter))
            {
                cortadas++;
                res.Eliminadas.Add(new CotaEliminada { Quem = fora.Id,
                    Motivo = "densidade " + d.ToString("0", CultureInfo.InvariantCulture) + "% (" + g.Key + ": ficam " + manter + " de " + n + ")" });
            }
            resumo.Add(g.Key + " " + d.ToString("0", CultureInfo.InvariantCulture) + "%: " + manter + "/" + n);
        }
        // With nothing cut, the engine's own list is returned unchanged.
        if (cortadas == 0) return res.Cotas;
        BatchLog.Log("[COTAS] densidade " + modo + ": " + string.Join(" | ", resumo)
                     + " -> " + ficam.Count + " de " + res.Cotas.Count + " cotas ficam (" + cortadas + " ao relatorio)");
        // Filters the original list instead of returning ficam, so the engine's order is kept
        // across groups.
        var manterSet = new HashSet<CotaLancada>(ficam);
        return res.Cotas.Where(manterSet.Contains).ToList();
    }

    static double Comprimento(CotaLancada c)
    {
        // Euclidean length of the line in millimetres. If reading the line throws, the result is
        // double.MaxValue.
        try { return Math.Sqrt(Math.Pow(c.LinhaMm.X1 - c.LinhaMm.X0, 2) + Math.Pow(c.LinhaMm.Y1 - c.LinhaMm.Y0, 2)); }
        catch { return double.MaxValue; }
    }

    // --- condicoes por pagina ---
    /// <summary>Condicoes e excecoes por pagina (cota_cond_&lt;modo&gt;_&lt;cat&gt;_
    /// e filtro_ignorar_cota_&lt;modo&gt;_&lt;cat&gt;_): os elementos da cena que
    /// caem numa excecao, ou que ficam fora das condicoes do usuario, saem do
    /// lote (cotar = false) antes do motor. Retorna as linhas de log.</summary>
    static List<string> CondicoesEExcecoes(Document doc, CenaCotas cena, string modo)
    {
        // Returns an empty log when the scene has no "elementos" list.
        var log = new List<string>();
        List<object> lst = null;
        if (cena.Dados.TryGetValue("elementos", out object elO) && elO is List<object> elL) lst = elL;
        if (lst == null) return log;
        foreach (string cat in CATS)
        {
            string pE = "filtro_ignorar_cota_" + modo + "_" + cat + "_";
            string pC = "cota_cond_" + modo + "_" + cat + "_";
            // A category is processed only when its exceptions or its conditions have a "total"
            // key with a value.
            bool temExc = !string.IsNullOrWhiteSpace(Cfg(pE + "total"));
            bool temCond = !string.IsNullOrWhiteSpace(Cfg(pC + "total"));
            if (!temExc && !temCond) continue;
            ExcecoesDoMotor excCfg = null, condCfg = null;
            // Load failures leave the configuration null. Null exceptions exclude nothing, and
            // null conditions exclude nothing either.
            try { if (temExc) excCfg = ExcecoesDoMotor.Carregar(new ExcecoesDoMotor.Cfg {
                      Prefixo = pE, ChaveLegado = pE + "legado_inexistente", PalavrasFabrica = "",
                      Rotulo = "cota " + modo + " " + cat }); } catch { }
            try { if (temCond) condCfg = ExcecoesDoMotor.Carregar(new ExcecoesDoMotor.Cfg {
                      Prefixo = pC, ChaveLegado = pC + "legado_inexistente", PalavrasFabrica = "",
                      Rotulo = "cota (condicao) " + modo + " " + cat }); } catch { }
            // Com condicoes do usuario, o que nao obedece a nenhuma sai.
            bool soCond = condCfg != null && condCfg.HaExcecaoDoUsuario;
            // Reuses the dictionary and category entries PreferenciasDaPagina may have created,
            // and only creates them when missing.
            cena.SobreporCategorias = cena.SobreporCategorias
                ?? new Dictionary<string, object>(StringComparer.Ordinal);
            if (!(cena.SobreporCategorias.TryGetValue(cat, out object catO) && catO is Dictionary<string, object> catD))
                cena.SobreporCategorias[cat] = catD = new Dictionary<string, object>(StringComparer.Ordinal);
            // These entries are written only for the kinds that have recorded keys. The exceptions
            // entry is an empty list and the conditions entry is null.
            if (temExc) catD["excecoes"] = new List<object>();
            if (temCond) catD["condicoes"] = null;
            int excFab = 0, condFora = 0;
            // Only elements whose "categoria" matches exactly and whose id resolves to a model
            // element are tested.
            foreach (object eo in lst)
            {
                if (!(eo is Dictionary<string, object> ed)) continue;
                if (!(ed.TryGetValue("categoria", out object cato) && string.Equals(cato as string, cat, StringComparison.Ordinal))) continue;
                // Elements already excluded, for example by a callout, keep their state and stay
                // out of these counts.
                if (ed.TryGetValue("cotar", out object cot) && cot is bool cotB && !cotB) continue; // ja fora, n conta de novo
                if (!ed.TryGetValue("id", out object ido)) continue;
                Element el = null;
                try { el = doc.GetElement(new ElementId(Num(ido))); } catch { }
                if (el == null) continue;
                try
                {
                    // Exceptions win. A matching element is excluded and counted once, without
                    // testing the conditions.
                    if (excCfg != null && excCfg.Qual(doc, el) != null) { ed["cotar"] = false; excFab++; continue; }
                    // Only with user conditions present, elements that match none of them are
                    // excluded. Errors on one element leave it unchanged.
                    if (soCond && condCfg.Qual(doc, el) == null) { ed["cotar"] = false; condFora++; }
                }
                catch { }
            }
            // Log line per category with the count of active recorded exceptions, the elements
            // excluded by them and the elements outside the conditions.
            log.Add("[COTAS] " + modo + "/" + cat + ": "
                    + (temExc ? (excCfg != null ? excCfg.Excecoes.Count(x => x != null && x.Ativa) : 0) + " excecao(oes) gravada(s), "
                                + excFab + " elemento(s) sem cota" : "excecoes de fabrica") + " | "
                    + (temCond ? (soCond ? condFora + " fora das condicoes" : "condicoes vazias (todos)") : "sem condicoes"));
        }
        return log;
    }

    // --- tipo de cota da pagina ---
    /// <summary>Tipo de cota da pagina (cota_&lt;modo&gt;_tipo): o tipo linear com
    /// esse nome neste projeto; se nao existe, o tipo padrao do lancador.</summary>
    static DimensionType TipoDaPagina(Document doc, string modo)
    {
        // A blank or missing name goes straight to the launcher's default type.
        string nome = Cfg("cota_" + modo + "_tipo");
        if (!string.IsNullOrWhiteSpace(nome))
        {
            // The first linear dimension type whose name matches the trimmed value, ignoring case.
            var t = new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>()
                        .FirstOrDefault(x => x.StyleType == DimensionStyleType.Linear
                                          && string.Equals(x.Name, nome.Trim(), StringComparison.OrdinalIgnoreCase));
            if (t != null) return t;
            BatchLog.Log("[COTAS] tipo de cota '" + nome + "' nao existe neste projeto: usado o automatico");
        }
        return LancadorCotas.TipoPadrao(doc);
    }

    // --- adaptador: CotaLancada do motor -> CotaAlvo do lancador ---
    static CotaAlvo Alvo(CotaLancada c, ResultadoCotas res)
    {
        // Any axis other than exactly "x" becomes 'y'.
        var a = new CotaAlvo
        {
            Eixo = c.Eixo == "x" ? 'x' : 'y',
            LinhaCm = c.LinhaPCm,
            Origem = c.Forma + " " + c.Origem
        };
        // The base reference goes first, followed by the points in engine order. References with
        // no resolvable point are dropped.
        var refs = new List<ReferenciaCota>();
        if (c.Base != null) refs.Add(c.Base);
        refs.AddRange(c.Pontos);
        foreach (var rref in refs)
        {
            var pt = Ponto(rref);
            if (pt != null) a.Pontos.Add(pt);
        }
        // Text centres are passed only when the engine reported a positive mm-per-cm scale and the
        // dimension has texts.
        if (res.MmPorCm > 0 && c.Textos.Count > 0)
            a.TextoCm = c.Textos.Select(tx => (double?)tx.CentroCm).ToList();
        // A dimension needs two points. Null results are filtered out in Rodar.
        return a.Pontos.Count >= 2 ? a : null;
    }

    /// <summary>
    /// Reads an id from a scene value. Null gives -1, and a double is truncated, so 123.9 becomes
    /// 123. Otherwise the value is parsed as an integer text, and a failed parse gives 0, as "12.5"
    /// does.
    /// </summary>
    static long Num(object o)
    {
        if (o == null) return -1;
        if (o is double d) return (long)d;
        long r; long.TryParse(Convert.ToString(o, CultureInfo.InvariantCulture),
                              NumberStyles.Integer, CultureInfo.InvariantCulture, out r);
        return r;
    }

    /// <summary>
    /// Tries the reference itself, then each alternative in order. The first one that resolves
    /// wins, and null means none did.
    /// </summary>
    static PontoAlvo Ponto(ReferenciaCota r)
    {
        var ponto = PontoUnico(r);
        if (ponto != null) return ponto;
        foreach (var alt in r.Alternativas)
        {
            var unico = PontoUnico(alt);
            if (unico != null) return unico;
        }
        return null;
    }

    static PontoAlvo PontoUnico(ReferenciaCota r)
    {
        // A null Origem becomes an empty dictionary, so the lookups below simply miss.
        var origem = r.Origem ?? new Dictionary<string, object>();
        string rot = r.Tipo + " " + r.ElemId;
        switch (r.Tipo)
        {
            // A missing "nivel_id" reaches Num as null and gives an element id of -1.
            case "nivel":
                origem.TryGetValue("nivel_id", out object nid);
                return new PontoAlvo { Tipo = TipoPontoAlvo.Nivel, ElemId = Num(nid), ACm = r.ACm, Rotulo = rot };
            case "face_parede":
                // Com linhas do DWG na origem, a cota vai nelas (o ponto guarda
                // todas). Sem elas, vai na face da parede do par.
                if (origem.TryGetValue("linhas", out object lin)
                    && lin is List<object> linLst && linLst.Count > 0)
                    return new PontoAlvo { Tipo = TipoPontoAlvo.LinhaDwg,
                        IndiceDwg = (int)Num(linLst[0]),
                        IndicesDwg = linLst.Select(x => (int)Num(x)).ToList(),
                        ACm = r.ACm, Rotulo = rot };
                // Without DWG lines, the wall id comes from "par". An id that is missing, or that
                // parses to 0 or less, gives no point, so an alternative is tried.
                origem.TryGetValue("par", out object par);
                long idDaParede = Num(par);
                if (idDaParede <= 0) return null;
                return new PontoAlvo { Tipo = TipoPontoAlvo.ParedeFace, ElemId = idDaParede, ACm = r.ACm, Rotulo = rot };
            // All three tube reference kinds map to the same tube target, keyed by the reference's
            // element id.
            case "eixo_tubo":
            case "tubo_atravessa":
            case "ponta_tubo":
                return new PontoAlvo { Tipo = TipoPontoAlvo.Tubo, ElemId = Num(r.ElemId), ACm = r.ACm, Rotulo = rot };
            // Only "conector" carries connector indices: the "conectores" list when it is
            // non-empty, or else the single "conector" value. The other kinds leave them null.
            case "local":
            case "ponto":
            case "conector":
            case "centro_conectores":
                List<int> conectores = null;
                if (r.Tipo == "conector")
                {
                    if (origem.TryGetValue("conectores", out object cs) && cs is List<object> csL && csL.Count > 0)
                        conectores = csL.Select(x => (int)Num(x)).ToList();
                    else if (origem.TryGetValue("conector", out object ci))
                        conectores = new List<int> { (int)Num(ci) };
                }
                return new PontoAlvo
                {
                    Tipo = TipoPontoAlvo.Peca,
                    ElemId = Num(r.ElemId),
                    ACm = r.ACm,
                    Rotulo = rot,
                    Conectores = conectores,
                    // "local" vai no centro da caixa da peca.
                    PreferirCentro = r.Tipo == "local"
                };
            // Unknown reference types give no point, and Ponto then tries the alternatives.
            default:
                return null;
        }
    }

}
