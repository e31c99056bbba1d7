/*
 * Lets one tag-measuring stage of a batch also measure the tags that later stages will need in the
 * same view, so they share a single regeneration, and keeps per-view statistics for the batch log.
 * InformarEtapas records which stages run for a view, PedidosDasSeguintes collects requests from
 * the later stages in ORDEM, and MedirJunto measures them together with the current stage's own
 * items. MedirJunto stores the extra results in MedidasDoLote and returns only the caller's own
 * sizes. Contar adds counts, and FecharVisita writes one log line per view. All shared state lives
 * in static collections guarded by _lk.
 */
namespace Artemis.BackEnd.Detalhamento;

using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

public static class MedidaUnicaDaVista
{
    public const string CHAVE = "dv_medir_uma_regen";
    public const string PECA = "peca";
    public const string ACESSORIO = "acessorio";
    public const string TUBO = "tubo";
    public const string AVULSA = "avulsa";
    /// <summary>
    /// Stage order used for look-ahead: only stages after the caller's position are collected. TUBO
    /// and AVULSA are not listed, so a caller passing either of them gets no requests.
    /// </summary>
    private static readonly string[] ORDEM = { PECA, ACESSORIO };

    /// <summary>
    /// Reads the CHAVE setting and passes true as its default.
    /// </summary>
    public static bool CfgLigada => CfgLeitura.LerBoolCfg(CHAVE, padrao: true);

    /// <summary>
    /// Both the batch mode and the configuration switch must be on before any look-ahead happens.
    /// </summary>
    public static bool Ligado => MedidasDoLote.Ligado && CfgLigada;

    // Zera o estado em memoria.
    public static void Limpar() { lock (_lk) { _ligadasPorVista.Clear(); _adiantadas.Clear(); _acum.Clear(); } }

    /// <summary>
    /// Returns the view's id as a long, or 0 for a null view or a failed read; InformarEtapas
    /// treats 0 as no view.
    /// </summary>
    static long Vid(View v) { try { return v == null ? 0 : ElementIdCompat.ValorId(v.Id); } catch { return 0; } }

    // Etapas ligadas para esta vista.
    public static void InformarEtapas(View v, params string[] ligadas)
    {
        try
        {
            long id = Vid(v);
            // Each call replaces the view's previous set; null or empty stage names are dropped.
            if (id == 0 || ligadas == null) return;
            var hs = new HashSet<string>(StringComparer.Ordinal);
            foreach (string l in ligadas) if (!string.IsNullOrEmpty(l)) hs.Add(l);
            lock (_lk) _ligadasPorVista[id] = hs;
        }
        catch { }
    }

    /// <summary>
    /// One tag measurement requested ahead for a later stage. Chave keys its stored result, and
    /// BbParaUv, when set, replaces the caller's projection for this item.
    /// </summary>
    public sealed class Pedido {
        public string Motor;
        public string Chave;
        public ElementId Simbolo;
        public Element El;
        public XYZ Ponto;
        public Func<BoundingBoxXYZ, (double, double, double, double)?> BbParaUv;
    }

    /// <summary>
    /// Returns an empty list when look-ahead is off, the view was never registered, or the caller's
    /// stage is not in ORDEM.
    /// </summary>
    public static List<Pedido> PedidosDasSeguintes(UIDocument uidoc, View view, string motor) {
        var lista = new List<Pedido>();
        try {
            if (!Ligado || uidoc == null || view == null) return lista;
            long vid = Vid(view);
            HashSet<string> hs;
            lock (_lk) { if (!_ligadasPorVista.TryGetValue(vid, out hs)) return lista; }
            // Example: for PECA, i is 0, so only ACESSORIO at index 1 is checked; for ACESSORIO, i
            // is 1 and the loop does not run.
            int i = Array.IndexOf(ORDEM, motor);
            if (i < 0) return lista;
            for (int k = i + 1; k < ORDEM.Length; k++) {
                string m = ORDEM[k];
                if (!hs.Contains(m)) continue;
                lock (_lk) { if (!_adiantadas.Add(vid + "|" + m)) continue; }       // cada (vista,motor) so uma vez
                // The preparation time and request count are recorded even when the provider
                // throws or returns null.
                var sp = System.Diagnostics.Stopwatch.StartNew();
                List<Pedido> pedidos = null;
                try { pedidos = Provedor(m, uidoc, view); } catch { pedidos = null; }
                lock (_lk) { var a = AcumDe(view); a.MsPreparo += sp.ElapsedMilliseconds; a.PedidosAdiantados += (pedidos == null ? 0 : pedidos.Count); }
                if (pedidos != null) lista.AddRange(pedidos);
            }
        } catch { }
        return lista;
    }

    /// <summary>
    /// Only ACESSORIO has a provider; every other stage yields null and contributes no requests.
    /// </summary>
    static List<Pedido> Provedor(string motor, UIDocument uidoc, View view) {
        if (motor == ACESSORIO)
            return DetalharAcessorios.Detalhamento.PedidosParaMedidaUnica(uidoc, view);
        return null;
    }

    /// <summary>
    /// Measures the view's own items and any requests made ahead in one batch, returning sizes
    /// keyed by the caller's own keys.
    /// </summary>
    public static Dictionary<int, (double w, double h)> MedirJunto(Document doc, View view, string motor,
        IList<(int chave, ElementId simbolo, Element el, XYZ pt)> proprios,
        Func<BoundingBoxXYZ, (double, double, double, double)?> bbParaUv,
        List<Pedido> adiantados, out int adiantadasMedidas) {
        adiantadasMedidas = 0;
        if (adiantados == null || adiantados.Count == 0)
            return MedicaoTagNaVista.MedirVarias(doc, view, proprios, bbParaUv, motor);     // comportamento anterior, inalterado

        // Own items keep their keys, and requests made ahead get negative positions so that both
        // kinds can share one result dictionary.
        var it = new List<(int pos, ElementId simbolo, Element el, XYZ pt, Func<BoundingBoxXYZ, (double, double, double, double)?> bb)>();
        if (proprios != null) foreach (var p in proprios) it.Add((p.chave, p.simbolo, p.el, p.pt, bbParaUv));
        var motores = new List<string> { motor };
        var vistos = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < adiantados.Count; i++) {
            Pedido ped = adiantados[i];
            if (ped == null || ped.Chave == null || ped.Simbolo == null || ped.El == null || ped.Ponto == null) continue;
            if (!vistos.Add(ped.Chave)) continue;                                           // chave repetida: uma so vez
            if (MedidasDoLote.Existe(ped.Chave)) continue;                                  // ja medida uma vez no lote: nao repetir
            // Example: the request at index 0 gets key -1, and index 4 gets key -5.
            it.Add((-(i + 1), ped.Simbolo, ped.El, ped.Ponto, ped.BbParaUv ?? bbParaUv));
            if (ped.Motor != null && !motores.Contains(ped.Motor)) motores.Add(ped.Motor);
        }
        // The stage label joins the distinct stages, for example "peca+acessorio".
        Dictionary<int, (double w, double h)> m = MedicaoTagNaVista.MedirVariasMisto(doc, view, it, string.Join("+", motores));
        var proprio = new Dictionary<int, (double, double)>();
        foreach (var kv in m) {
            // A key of zero or more belongs to the caller; a negative key k maps back to index
            // -k-1, so -1 is index 0, whose size is stored under its Chave.
            if (kv.Key >= 0) proprio[kv.Key] = kv.Value;
            else { MedidasDoLote.Guardar(adiantados[-kv.Key - 1].Chave, view, kv.Value.w, kv.Value.h); adiantadasMedidas++; }
        }
        try { lock (_lk) { AcumDe(view).Adiantadas += adiantadasMedidas; } } catch { }
        return proprio;                                                                     // so os proprios da vista
    }

    /// <summary>
    /// Running totals for one view, kept until FecharVisita; each PorMotor entry holds {measures,
    /// regenerations} and MsPorMotor holds that stage's milliseconds.
    /// </summary>
    sealed class Acum { public string Nome; public int Medidas; public int Regens; public int Adiantadas; public int PedidosAdiantados; public long Ms; public long MsPreparo;
                        public readonly System.Collections.Generic.Dictionary<string, int[]> PorMotor = new System.Collections.Generic.Dictionary<string, int[]>(System.StringComparer.Ordinal);
                        public readonly System.Collections.Generic.Dictionary<string, long> MsPorMotor = new System.Collections.Generic.Dictionary<string, long>(System.StringComparer.Ordinal); }
    static readonly object _lk = new object();
    /// <summary>
    /// Enabled stages per view id, filled by InformarEtapas.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<long, HashSet<string>> _ligadasPorVista = new System.Collections.Generic.Dictionary<long, HashSet<string>>();
    /// <summary>
    /// Holds "viewId|stage" pairs, for example "42|acessorio", that were already collected; only
    /// Limpar clears them.
    /// </summary>
    static readonly HashSet<string> _adiantadas = new HashSet<string>(System.StringComparer.Ordinal);
    static readonly System.Collections.Generic.Dictionary<long, Acum> _acum = new System.Collections.Generic.Dictionary<long, Acum>();
    /// <summary>
    /// Callers must hold _lk; the entry is created on first use, with the view name captured once.
    /// </summary>
    static Acum AcumDe(View v) { long id = Vid(v);
        if (!_acum.TryGetValue(id, out Acum a)) { a = new Acum(); try { a.Nome = v == null ? null : v.Name; } catch { a.Nome = null; } _acum[id] = a; }
        return a; }

    /// <summary>
    /// Counts are added only in batch mode; an empty stage name is counted under AVULSA.
    /// </summary>
    public static void Contar(View v, string motor, int medidas, int regens, long ms) {
        try { if (!MedidasDoLote.Ligado || v == null) return; lock (_lk) { var a = AcumDe(v);
                  a.Medidas += medidas; a.Regens += regens; a.Ms += ms;
                  string k = string.IsNullOrEmpty(motor) ? AVULSA : motor;
                  if (!a.PorMotor.TryGetValue(k, out int[] pm)) { pm = new int[2]; a.PorMotor[k] = pm; }   // {medidas, regen}
                  pm[0] += medidas; pm[1] += regens;
                  a.MsPorMotor.TryGetValue(k, out long ms0); a.MsPorMotor[k] = ms0 + ms; } } catch { } }

    /// <summary>
    /// Lines are built under the lock and logged after it is released. All totals are then
    /// discarded, while the stage sets and collected pairs are kept.
    /// </summary>
    public static void FecharVisita() {
        try { if (!MedidasDoLote.Ligado) return;
              var linhas = new System.Collections.Generic.List<string>();
              lock (_lk) { foreach (var kv in _acum) { var a = kv.Value;
                      if (a.Regens == 0 && a.PedidosAdiantados == 0) continue;   // esta vista nao mediu nada
                      linhas.Add(Linha(kv.Key, a.Nome, a.Medidas, a.Regens, a.Ms, a.PorMotor, a.MsPorMotor, a.PedidosAdiantados, a.Adiantadas, a.MsPreparo, CfgLigada)); } _acum.Clear(); }
              foreach (string l in linhas) BatchLog.Log("  " + l); } catch { } }

    public static string Linha(long vista, string nome, int medidas, int regens, long ms,
        System.Collections.Generic.IDictionary<string, int[]> porMotor, System.Collections.Generic.IDictionary<string, long> msPorMotor,
        int pedidosAdiantados, int adiantadas, long msPreparo, bool cfg) {
        var ic = System.Globalization.CultureInfo.InvariantCulture;
        var sb = new System.Text.StringBuilder();
        sb.Append("[MEDIR-VISTA] vista ").Append(vista);
        if (!string.IsNullOrEmpty(nome)) sb.Append(" '").Append(nome).Append('\'');
        // Milliseconds are shown as seconds with one decimal in invariant culture, so 1530 becomes
        // "1.5 s".
        sb.AppendFormat(ic, ": {0} medida(s) em {1} regeneracao(oes), {2:0.0} s", medidas, regens, ms / 1000.0);
        if (porMotor != null && porMotor.Count > 0) {
            sb.Append(" | por motor:");
            bool primeiro = true;
            foreach (var kv in porMotor) {
                long mk = 0; if (msPorMotor != null) msPorMotor.TryGetValue(kv.Key, out mk);
                sb.Append(primeiro ? " " : ", ");
                sb.AppendFormat(ic, "{0} {1} medida(s) / {2} regen / {3:0.0} s", kv.Key, kv.Value[0], kv.Value[1], mk / 1000.0);
                primeiro = false;
            }
        }
        sb.AppendFormat(ic, " | adiantadas para a etapa seguinte (1 regeneracao so): {0} medida(s) de {1} pedido(s), preparo {2:0.0} s",
            adiantadas, pedidosAdiantados, msPreparo / 1000.0);
        // Ends the line with the configuration switch's current value.
        sb.Append(" | cfg ").Append(CHAVE).Append('=').Append(cfg ? "true" : "false");
        return sb.ToString();
    }
}
