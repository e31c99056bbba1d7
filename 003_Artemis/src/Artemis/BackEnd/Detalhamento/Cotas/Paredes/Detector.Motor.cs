/*
 * Turns DWG segments and hatch loops into engine geometry, runs Motor.Detecta on it, and maps the
 * detected walls back into DWG units. Each wall face is matched to the original straight lines
 * lying along it. When options carry an IA model, IAParedes.Decidir reads an untouched copy of the
 * initial geometry. Its decision then overrides the caller's type filter for the walls it scored,
 * and an IA failure only leaves the rule result in place. Motor.TPub is called after each stage.
 * DiagTempos drains the engine's shared Motor.Diag and Motor.Tempos collections and exposes
 * polygonizing, noding and KD-pair dumps.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes;

// Estado do motor, entrada do detector (segmentos DWG para geometria e de volta)
// e diagnosticos.

internal sealed class Estado
{
    public bool Envelope;
    public bool JuntaNow;
    public bool V21Aplica;
    public double? EscalaFixa;              // escala do desenho
    public Geo Original;                    // geometria antes da cola
    /// <summary>
    /// Each Estado builds its own Ctx, so its segment-index cache is not shared with another state.
    /// </summary>
    public Ctx Ctx = new();
    public double[] DoorR = { 0.45, 1.30 };
    public List<double> V21Novas = new(), V21bVelhas = new();
    public List<double> Fortes = new();
}

public static class DetectorParedes
{
    /// <summary>
    /// ThreadStatic fields start null on each thread and are only written when IAFichas is set, so
    /// a thread keeps its previous values otherwise.
    /// </summary>
    [ThreadStatic] internal static Res UltimoRes;
    [ThreadStatic] internal static Geo UltimoG0;

    /// <summary>
    /// Returns only the accepted walls; status, log, timing and the unfiltered Todas list are
    /// dropped.
    /// </summary>
    public static System.Collections.Generic.List<ParedeDetectada> Detectar(
        System.Collections.Generic.IList<SegmentoDwg> segs, OpcoesV21b op)
    {
        return DetectarCompleto(segs, op).Paredes;
    }

    public static ResultadoV21b DetectarCompleto(System.Collections.Generic.IList<SegmentoDwg> segs, OpcoesV21b op)
    {
        // Null options become defaults, so every later op access is non-null.
        op = op ?? new OpcoesV21b();
        var cron = System.Diagnostics.Stopwatch.StartNew();
        // linhas holds only the straight segments, in the same order as G's segment arrays;
        // Converte uses it to attach line ids to faces.
        var G = MontaGeo(segs, op, out var linhas);
        // O motor muda G, entao a IA le uma copia da geometria inicial.
        Geo G0 = op.IA != null ? G.Copia() : null;
        var res = Motor.Detecta(G, op.EscalaParaMetros);
        Motor.TPub("", true);
        DecisaoIAParedes dec = null;
        string decErro = null;
        if (op.IA != null)
        {
            // Any exception from the IA leaves dec null, so Converte falls back to the type
            // filter; the exception type and message go to IAErro.
            try { dec = IAParedes.Decidir(G0, res, op.IA, op.IAFichas); }
            catch (Exception ex) { dec = null; decErro = ex.GetType().Name + ": " + ex.Message; }
            Motor.TPub("ia_paredes", false);
        }
        var r = Converte(res, linhas, op, dec);
        r.IA = dec;
        r.IAErro = decErro;
        if (op.IAFichas)
        {
            UltimoRes = res;      // fica por thread
            UltimoG0 = G0;
        }
        Motor.TPub("linhas_da_face", false);
        // TempoMs spans the whole pipeline, IA and conversion included.
        r.TempoMs = cron.Elapsed.TotalMilliseconds;
        return r;
    }

    /// <summary>Segmentos DWG viram a geometria do motor, uma camada por nome
    /// (nulo vira "0") e cada laco de hachura com seu padrao.</summary>
    private static Geo MontaGeo(System.Collections.Generic.IList<SegmentoDwg> segs, OpcoesV21b op,
        out System.Collections.Generic.List<LinhaOrig> linhas)
    {
        var G = new Geo { InsUnits = op.InsUnits };
        var lid = new System.Collections.Generic.Dictionary<string, int>();
        // Layer ids follow first appearance, shared by segments and hatches: layers "A", null, "A"
        // get ids 0, 1 (as "0"), 0.
        int Lid(string nome)
        {
            nome = nome ?? "0";
            if (!lid.TryGetValue(nome, out int id)) { id = G.Layers.Count; lid[nome] = id; G.Layers.Add(nome); }
            return id;
        }
        var x0 = new System.Collections.Generic.List<double>(); var y0 = new System.Collections.Generic.List<double>();
        var x1 = new System.Collections.Generic.List<double>(); var y1 = new System.Collections.Generic.List<double>();
        var lay = new System.Collections.Generic.List<double>(); var wid = new System.Collections.Generic.List<double>();
        var ax = new System.Collections.Generic.List<double>(); var ay = new System.Collections.Generic.List<double>();
        var ar = new System.Collections.Generic.List<double>(); var aa0 = new System.Collections.Generic.List<double>();
        var aa1 = new System.Collections.Generic.List<double>(); var alay = new System.Collections.Generic.List<double>();
        linhas = new System.Collections.Generic.List<LinhaOrig>();
        for (int k = 0; k < segs.Count; k++)
        {
            // Null entries are skipped but k still advances, so a fallback id below stays the
            // input index.
            var s = segs[k]; if (s == null) continue;
            int lk = Lid(s.Camada);
            if (s.EhArco)
            {
                // PyMod gives a non-negative remainder; a full circle 0 to 360 has tot 0 and a
                // span of 360, so it is dropped, while 0 to 0 is kept because its span is 0.
                double tot = Np.PyMod(s.AnguloFim - s.AnguloIni, 360.0);
                if (Math.Abs(s.AnguloFim - s.AnguloIni) >= 359.999999999 && tot == 0) continue;
                ax.Add(s.Cx); ay.Add(s.Cy); ar.Add(s.Raio); aa0.Add(s.AnguloIni); aa1.Add(s.AnguloFim); alay.Add(lk);
            }
            else
            {
                // All six segment lists and linhas grow together in this branch, so index i means
                // the same line in each.
                x0.Add(s.X0); y0.Add(s.Y0); x1.Add(s.X1); y1.Add(s.Y1); lay.Add(lk);
                wid.Add(s.Largura);
                // Without a caller id the line is named by its input index, e.g. "7".
                linhas.Add(new LinhaOrig { X0 = s.X0, Y0 = s.Y0, X1 = s.X1, Y1 = s.Y1, Id = s.Id ?? k.ToString() });
            }
        }
        G.SX0 = x0.ToArray(); G.SY0 = y0.ToArray(); G.SX1 = x1.ToArray(); G.SY1 = y1.ToArray();
        G.SLay = lay.ToArray(); G.SWid = wid.ToArray();
        G.AX = ax.ToArray(); G.AY = ay.ToArray(); G.AR = ar.ToArray();
        G.AA0 = aa0.ToArray(); G.AA1 = aa1.ToArray(); G.ALay = alay.ToArray();
        // The hatch arrays are set only when hatches are given; otherwise G keeps whatever Geo
        // defaults them to.
        if (op.Hachuras != null && op.Hachuras.Count > 0)
        {
            var peds = new System.Collections.Generic.Dictionary<string, int>();
            var hx = new System.Collections.Generic.List<double>(); var hy = new System.Collections.Generic.List<double>();
            // Offsets in CSR form: loop i owns points hoff[i] up to hoff[i+1]; loops of 3 and 4
            // points give {0, 3, 7}.
            var hoff = new System.Collections.Generic.List<int> { 0 };
            var info = new System.Collections.Generic.List<double[]>();
            foreach (var h in op.Hachuras)
            {
                // Loops with fewer than two points are skipped before any list grows, keeping hoff
                // and info aligned.
                if (h?.Pontos == null || h.Pontos.Count < 2) continue;
                foreach (var p in h.Pontos) { hx.Add(p[0]); hy.Add(p[1]); }
                hoff.Add(hx.Count);
                // Patterns are compared upper-cased, so "ansi31" and "ANSI31" share an id; a null
                // pattern becomes "" with its own id.
                string padU = (h.Padrao ?? "").ToUpperInvariant();
                if (!peds.TryGetValue(padU, out int pedId)) { pedId = peds.Count; peds[padU] = pedId; }
                // Row of five numbers: layer id, solid flag (null counts as solid because only
                // false gives 0), pattern id, colour and block.
                info.Add(new[] { (double)Lid(h.Camada ?? "0"), h.Solido != false ? 1.0 : 0.0,
                    pedId, (double)h.Cor, h.Bloco });
            }
            G.HX = hx.ToArray(); G.HY = hy.ToArray(); G.HOff = hoff.ToArray();
            G.HInfo = info.ToArray();
        }
        return G;
    }

    private static ResultadoV21b Converte(Res res,
        System.Collections.Generic.List<LinhaOrig> linhas, OpcoesV21b op,
        DecisaoIAParedes dec = null)
    {
        // With no Conf from the engine, Status is null and Nota 0.
        var r = new ResultadoV21b
        {
            Status = res.Conf?.Status,
            Nota = res.Conf != null ? res.Conf.Nota : 0,
            EscalaParaMetros = res.Escala,
            Unidade = res.UnidadeNome,
            Log = res.Log,
        };
        // Escala is metres per DWG unit, so dividing turns the engine's metres back into DWG
        // units: Escala 0.001 (mm) turns 2.5 into 2500.
        double fator = 1.0 / res.Escala;        // metros para unidades do DWG
        // The line tolerance is in metres, so it is scaled like the faces: 0.02 m at Escala 0.001
        // gives 20 DWG units.
        double tol = op.TolLinhaM / res.Escala;
        var indice = new IndiceLinhas(linhas);
        var firmes = new System.Collections.Generic.HashSet<int>(res.Firmes);
        // A null Tipos means no type filter; an empty list rejects every wall the IA did not
        // score.
        var filtro = op.Tipos == null ? null : new System.Collections.Generic.HashSet<string>(op.Tipos);
        foreach (var p in res.Paredes)
        {
            // Extended faces win over plain ones; a wall without face A is skipped entirely and
            // does not reach Todas.
            var fa = p.FaceExtA ?? p.FaceA; var fb = p.FaceExtB ?? p.FaceB;
            if (fa == null) continue;
            double[] A = fa.Select(v => v * fator).ToArray();
            double[] B = fb != null ? fb.Select(v => v * fator).ToArray() : null;
            var w = new ParedeDetectada
            {
                Id = "v21b" + p.Id, Tipo = p.Tipo, Subtipo = p.Subtipo, Confianca = p.Confianca,
                Firme = firmes.Contains(p.Id), Regiao = p.Regiao, Curva = p.Curva,
                FaceA = new FaceParede { Lado = "a", X0 = A[0], Y0 = A[1], X1 = A[2], Y1 = A[3],
                    Linhas = indice.DaFace(A, tol) }
            };
            double[] e;
            double espN = 0;
            if (B != null)
            {
                w.FaceB = new FaceParede { Lado = "b", X0 = B[0], Y0 = B[1], X1 = B[2], Y1 = B[3],
                    Linhas = indice.DaFace(B, tol) };
                // nao confia na ordem das faces
                double d1 = Np.Hypot(B[0] - A[0], B[1] - A[1]) + Np.Hypot(B[2] - A[2], B[3] - A[3]);
                double d2 = Np.Hypot(B[2] - A[0], B[3] - A[1]) + Np.Hypot(B[0] - A[2], B[1] - A[3]);
                double[] B2 = d1 <= d2 ? B : new[] { B[2], B[3], B[0], B[1] };
                e = new[] { (A[0] + B2[0]) / 2, (A[1] + B2[1]) / 2, (A[2] + B2[2]) / 2, (A[3] + B2[3]) / 2 };
                double dx = A[2] - A[0], dy = A[3] - A[1], L = Np.Hypot(dx, dy);
                if (L == 0) L = 1e-9;
                double mx = (B2[0] + B2[2]) / 2, my = (B2[1] + B2[3]) / 2;
                // Thickness is the distance from B's midpoint to the line through A along A's unit
                // normal; the example above gives 0.2.
                espN = Math.Abs((mx - A[0]) * (-dy / L) + (my - A[1]) * (dx / L));
            }
            else e = A;
            w.EixoX0 = e[0]; w.EixoY0 = e[1]; w.EixoX1 = e[2]; w.EixoY1 = e[3];
            w.Espessura = espN;
            w.Comprimento = Np.Hypot(e[2] - e[0], e[3] - e[1]);
            // Todas receives every converted wall before any filtering.
            r.Todas.Add(w);
            // filtro de tipos do chamador; a IA decide as paredes que pontuou
            bool aceita = filtro == null || filtro.Contains(p.Tipo);
            // The IA's verdict replaces the type filter only for walls it scored; other walls keep
            // the filter result.
            if (dec != null && dec.Pontuadas.Contains(p.Id))
            {
                aceita = dec.Aceitas.Contains(p.Id);
                w.NotaIA = dec.Nota[p.Id];
            }
            if (aceita)
            {
                r.Paredes.Add(w);
            }
        }
        return r;
    }

    private sealed class LinhaOrig
    {
        public double X0, Y0, X1, Y1;
        public string Id;
    }

    /// <summary>Malha de celulas de 4x a mediana dos comprimentos das linhas originais.</summary>
    private sealed class IndiceLinhas
    {
        /// <summary>
        /// h is the cell size; gx and gy are the grid origin at the lines' lower-left corner.
        /// </summary>
        private readonly System.Collections.Generic.List<LinhaOrig> L;
        private readonly double h, gx, gy;
        private readonly System.Collections.Generic.Dictionary<(long, long), System.Collections.Generic.List<int>> cel = new();
        private readonly System.Collections.Generic.List<int> grandes = new(); // cobrem celulas demais: vao sempre
        public IndiceLinhas(System.Collections.Generic.List<LinhaOrig> l)
        {
            L = l;
            // With no lines the grid stays empty and DaFace returns early.
            if (l.Count == 0) { h = 1.0; return; }
            double mnx = l.Min(s => Math.Min(s.X0, s.X1)), mxx = l.Max(s => Math.Max(s.X0, s.X1));
            double mny = l.Min(s => Math.Min(s.Y0, s.Y1)), mxy = l.Max(s => Math.Max(s.Y0, s.Y1));
            double[] ten = l.Select(z => Np.Hypot(z.X1 - z.X0, z.Y1 - z.Y0)).Where(v => v > 0).ToArray();
            // Zero-length lines are left out of the median: lengths 1, 2, 3 give h = 8.
            h = Math.Max(ten.Length > 0 ? 4 * Np.Median(ten) : 1.0, 1e-9);
            gx = mnx; gy = mny;
            for (int k = 0; k < l.Count; k++)
            {
                var s = l[k];
                // Coordinates are at least the origin here, so the cast truncates to the same cell
                // as a floor.
                long c0 = (long)((Math.Min(s.X0, s.X1) - gx) / h), c1 = (long)((Math.Max(s.X0, s.X1) - gx) / h);
                long c2 = (long)((Math.Min(s.Y0, s.Y1) - gy) / h), c3 = (long)((Math.Max(s.Y0, s.Y1) - gy) / h);
                // A line spanning more than 4096 cells is kept aside and tested against every face
                // instead.
                if ((c1 - c0 + 1) * (c3 - c2 + 1) > 4096) { grandes.Add(k); continue; }
                for (long a = c0; a <= c1; a++)
                {
                    for (long b = c2; b <= c3; b++)
                    {
                        var k2 = (a, b);
                        if (!cel.TryGetValue(k2, out var lista)) cel[k2] = lista = new System.Collections.Generic.List<int>();
                        lista.Add(k);
                    }
                }
            }
        }

        /// <summary>Ids das linhas colineares com a face (ate 1 grau e dentro da tolerancia),
        /// em ordem estavel; se a janela passar de 4 milhoes de celulas, testa todas.</summary>
        public System.Collections.Generic.List<string> DaFace(double[] face, double tol)
        {
            var res = new System.Collections.Generic.List<string>();
            double x0 = face[0], y0 = face[1], x1 = face[2], y1 = face[3];
            double dx = x1 - x0, dy = y1 - y0, len = Np.Hypot(dx, dy);
            if (len < 1e-9 || L.Count == 0) return res;
            dx /= len; dy /= len;
            double nx = -dy, ny = dx;
            // Candidates start with the oversized lines, which are never in the cells.
            var grandes2 = new System.Collections.Generic.HashSet<int>(grandes);
            tol = Math.Max(tol, 0.0);
            // The window is the face's box grown by tol; Floor is needed because it can reach
            // below the grid origin.
            long c0 = (long)Math.Floor((Math.Min(x0, x1) - tol - gx) / h), c1 = (long)Math.Floor((Math.Max(x0, x1) + tol - gx) / h);
            long c2 = (long)Math.Floor((Math.Min(y0, y1) - tol - gy) / h), c3 = (long)Math.Floor((Math.Max(y0, y1) + tol - gy) / h);
            // Past this many cells, scanning the grid costs more than testing every line.
            if ((c1 - c0 + 1) * (c3 - c2 + 1) > 4000000) grandes2 = new System.Collections.Generic.HashSet<int>(Enumerable.Range(0, L.Count));
            else
                for (long a = c0; a <= c1; a++)
                for (long b = c2; b <= c3; b++)
                    if (cel.TryGetValue((a, b), out var lst)) foreach (int k in lst) grandes2.Add(k);
            // Sorting the indices keeps results in input order whatever order the cells gave.
            var ks = grandes2.ToList(); ks.Sort();
            foreach (int k in ks)
            {
                var s = L[k];
                double ddx = s.X1 - s.X0, ddy = s.Y1 - s.Y0, lt = Np.Hypot(ddx, ddy);
                if (lt < 1e-9) continue;
                // The cross product of the unit directions is the sine of the angle between them;
                // its absolute value accepts both orientations.
                if (Math.Abs(dx * ddy / lt - dy * ddx / lt) > SIN1) continue; // nao e colinear
                // Both endpoints must lie within tol of the face's infinite line.
                if (Math.Abs((s.X0 - x0) * nx + (s.Y0 - y0) * ny) > tol) continue;
                if (Math.Abs((s.X1 - x0) * nx + (s.Y1 - y0) * ny) > tol) continue;
                // ta and tb are positions along the face: a face of length 10 and a line from 9.99
                // to 15 overlap 0.01, which with tol 0.02 is rejected below.
                double ta = (s.X0 - x0) * dx + (s.Y0 - y0) * dy, tb = (s.X1 - x0) * dx + (s.Y1 - y0) * dy;
                if (ta > tb) { var tmp = ta; ta = tb; tb = tmp; }
                if (Math.Min(tb, len) - Math.Max(ta, 0.0) <= tol) continue; // sobreposicao curta demais
                // Repeated caller ids are listed once.
                if (!res.Contains(s.Id)) res.Add(s.Id);
            }
            return res;
        }

        private static readonly double SIN1 = Math.Sin(Np.Rad(1.0));
    }
}
/// <summary>Diagnosticos do motor: poligonos, noda, pares do KD e tempos por rotina.</summary>
public static class DiagTempos
{
    /// <summary>Ciclos do Polygonize, uma linha por poligono com area, perimetro, centro
    /// e contagem; com DIAG_ANEL inclui os pontos do anel.</summary>
    public static System.Collections.Generic.List<string> Poligoniza(
        System.Collections.Generic.List<double[]> linhas)
    {
        var c = System.Globalization.CultureInfo.InvariantCulture;
        // Only whether DIAG_ANEL exists matters, not its value.
        bool anel = System.Environment.GetEnvironmentVariable("DIAG_ANEL") != null;
        // Per polygon: area, perimeter, centre x and y, then the HX count; ring points are
        // appended as x,y pairs.
        return Geom.Polygonize(linhas).Select(p =>
            string.Format(c, "{0:F4} {1:F4} {2:F3} {3:F3} {4}", p.Area, p.Perimetro, p.Cx, p.Cy, p.HX.Count)
            + (anel ? " | " + string.Join(" ", p.SX.Select((x, k) => x.ToString("F4", c) + "," + p.SY[k].ToString("F4", c))) : "")).ToList();
    }

    /// <summary>As arestas cruas da noda, antes do Polygonize as separar em ciclos.</summary>
    public static System.Collections.Generic.List<string> Noda(
        System.Collections.Generic.List<double[]> linhas)
    {
        // Setting the static list before Polygonize makes it record its edges; resetting it to
        // null afterwards stops later calls collecting.
        PoligonizaGeos.DiagArestas = new System.Collections.Generic.List<double[]>();
        Geom.Polygonize(linhas);
        var res = PoligonizaGeos.DiagArestas.Select(a =>
            string.Join(" ", a.Select(v => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture))))
            .ToList();
        PoligonizaGeos.DiagArestas = null;
        return res;
    }

    /// <summary>Pares a distancia r pela arvore KD, mais os indices da arvore.</summary>
    public static System.Collections.Generic.List<string> KdPares(
        double[] x, double[] y, double r)
    {
        var t = new KdScipy(x, y);
        var res = t.Pares(r).Select(p => p.Item1 + " " + p.Item2).ToList();
        // The last line, marked IND, lists the tree's index order after the pairs.
        res.Add("IND " + string.Join(" ", t.Ind));
        return res;
    }

    /// <summary>
    /// Turning on installs a fresh list, discarding anything collected; turning off sets it to
    /// null.
    /// </summary>
    public static void LigaDiag(bool on) { Motor.Diag = on ? new System.Collections.Generic.List<string>() : null; }
    public static System.Collections.Generic.List<string> LerDiag()
    {
        // Drains the log: returns the current list and starts a new one; with diagnostics off it
        // returns an empty list.
        var l = Motor.Diag ?? new System.Collections.Generic.List<string>();
        if (Motor.Diag != null) Motor.Diag = new System.Collections.Generic.List<string>();
        return l;
    }
    public static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, double>> Ler()
    {
        // Under the lock, the timings are copied ordered by largest value and then cleared, so
        // each call sees only what accumulated since the previous one.
        lock (Motor.Tempos)
        {
            var l = Motor.Tempos.OrderByDescending(k => k.Value).ToList();
            Motor.Tempos.Clear();
            return l;
        }
    }
}
