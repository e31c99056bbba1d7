/*
 * Detects walls in a geometry through several passes of the same motor and keeps whichever result
 * passes each acceptance test. Detecta builds an Estado and calls RunUm. RunUm runs a first pass,
 * then either repeats it with the envelope flags or tries the V19a reread. It then rereads
 * small-scale islands (V19d) and applies V20a. The Envelope, JuntaNow and V21Aplica flags on
 * Estado are set around a rerun and reset afterwards. A failed later stage writes its message into
 * a Res field instead of discarding the earlier result. The file also holds constants and helper
 * types, among them LinhasCost, which measures how much of a segment is covered by parallel lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Diagnostics;
using Artemis.BackEnd;

namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes;

using static Np;
using static Geom;

// ----------------------------------------------------------------------------
// Motor.cs
// ----------------------------------------------------------------------------
internal static partial class Motor
{
    // Uma passada do motor.
    private static Res Run(Estado est) => RunUm1(est, Le(est), true);

    // v19a: releitura com envelope quando a 1a passada e fraca; aceita so se melhorar
    private static Res V19aRele(Estado est, Res res)
    {
        var conf = res.Conf;
        double? cob = conf.Cobertura;
        int aPlan = conf.ArcosPortaPlantas;
        // Rerun trigger: the status is not OK, or coverage is known with at least 4 arcs and below
        // 0.85 (e.g. coverage 0.80 with 5 arcs triggers; 0.80 with 3 arcs does not).
        bool gatilho = conf.Status != "OK"
                       || (cob.HasValue && aPlan >= 4 && cob.Value < 0.85);
        if (!gatilho) return res;
        // Both flags are reset in the finally block, so later stages see them false even when the
        // rerun throws.
        est.Envelope = true;
        est.JuntaNow = true;        // generalizado: envelope=somar-intra-banda
        Res res220 = null;
        // A throwing rerun is treated like a missing one, so the first result is kept.
        try { res220 = Run(est); }
        catch (Exception) { res220 = null; }
        finally { est.Envelope = false; est.JuntaNow = false; }
        var c2 = res220?.Conf ?? new Conf();
        // The rerun must have walls and either raise coverage by at least 0.10 (0.70 to 0.82 is
        // accepted, 0.70 to 0.78 is not) or turn a non-OK status into OK with Nota up by at least
        // 0.25; a null rerun coverage counts as 0.
        if (res220 != null && res220.Paredes.Count > 0
            && ((cob.HasValue && aPlan >= 4
                 && c2.Cobertura.GetValueOrDefault() - cob.Value >= 0.10)
                || (conf.Status != "OK" && c2.Status == "OK" && c2.Nota - conf.Nota >= 0.25)))
        {
            res220.V19a = "releitura aceita";
            return res220;
        }
        return res;
    }

    // ----- v19d: repasse por ilha em escala menor -----
    private static Res V19dEscalas(Estado est, Res res)
    {
        try
        {
            // Without thicknesses, walls or a unit, the result is returned unchanged.
            if (res.Espessuras.Count == 0 || res.Paredes.Count == 0 || !res.TemUnidade) return res;
            var esp = res.Espessuras[0];
            // Picks the thickness entry with the largest second element; on ties the earliest
            // entry wins.
            foreach (var e2 in res.Espessuras) if (e2[1] > esp[1]) esp = e2;
            double sc = res.Escala;
            var G = Le(est);
            var ilhas = DescobreV19d(G, sc, esp[0], esp[1]);
            if (ilhas.Count == 0) return res;
            var firmesOrig = new HashSet<int>(res.Firmes);
            var novas = new List<PW>();
            var firmesV19d = new List<int>();
            var regsNovas = new List<RegOut>();
            var aceitas = new List<double[]>();
            // New wall and region ids start past the first pass's maximum so they never collide;
            // Max is safe here because Paredes was checked non-empty.
            int nOff = (res.Paredes.Max(w => w.Id) + 1);
            int nOffR = (res.Regioes.Count > 0 ? res.Regioes.Max(r => r.Id) : -1) + 1;
            // v19d: ate 8 ilhas, por C decrescente
            foreach (var isl in ilhas.ToList().Select((il, i) => (il, i)).OrderBy(t => -t.il.C)
                .ThenBy(t => t.i).Select(t => t.il).Take(8))
                {
                // Islands are visited by descending C, ties by original order, at most 8; any
                // island overlapping an already accepted BboxM is skipped.
                if (aceitas.Any(b => Sobrepoe(isl.BboxM, b, CLASS_MIN_CORNER))) continue;
                var Gi = RecortaEscala(G, isl.BboxArq, isl.R);
                if (est.JuntaNow) JuntaArcos(Gi);   // generalizado: v19d tambem junta arcos
                Res resI;
                // An island whose pass throws is skipped without affecting the others.
                try { resI = RunUm1(est, Gi, false); }
                catch (Exception) { continue; }
                var port = AceitaV19d(resI);
                double cobPar = 0.0;
                if (port)
                {
                    var fi = new HashSet<int>(resI.Firmes);
                    foreach (var w in resI.Paredes) if (fi.Contains(w.Id)) cobPar += w.ComprimentoM;
                    // cobPar sums only the island pass's firm wall lengths.
                    cobPar /= isl.R;   // comprimento medido em px pequeno; volta a escala grande
                }
                // comprimento firme da 1a passada com centro dentro da ilha
                var w0 = isl.BboxArq.Select(v => v * sc).ToArray();
                // cba is the firm first-pass length whose axis midpoint lies inside that box.
                double cba = 0.0;
                for (int i = 0; i < res.Paredes.Count; i++)
                {
                    if (!firmesOrig.Contains(res.Paredes[i].Id)) continue;
                    var p = res.Paredes[i];
                    double cx5 = 0.5 * (p.Eixo[0] + p.Eixo[2]), cy5 = 0.5 * (p.Eixo[1] + p.Eixo[3]);
                    if (w0[0] <= cx5 && cx5 <= w0[2] && w0[1] <= cy5 && cy5 <= w0[3]) cba += p.ComprimentoM;
                }
                // The island must at least double that length plus 10: with cba 20 it needs cobPar
                // ≥ 50, and with cba 0 it needs 10.
                port = port && cobPar >= 2 * cba + 10;
                if (port)
                {
                    double k = isl.R;
                    var firmesResI = new HashSet<int>(resI.Firmes);
                    for (int i = 0; i < resI.Paredes.Count; i++)
                    {
                        // Each island wall is mapped back by k with the current id offsets;
                        // firmness is carried over by the new id.
                        var volta = VoltaEscala(resI.Paredes[i], k, nOff, nOffR);
                        novas.Add(volta);
                        if (firmesResI.Contains(resI.Paredes[i].Id)) firmesV19d.Add(volta.Id);
                    }
                    for (int i = 0; i < resI.Regioes.Count; i++)
                    {
                        var rg = resI.Regioes[i];
                        // Region ids are offset, and lengths and bbox values are divided by k and
                        // rounded to one decimal.
                        regsNovas.Add(new RegOut
                        {
                            Id = rg.Id + nOffR, Tipo = rg.Tipo,
                            Paredes = rg.Paredes, ComprimentoM = PyRound(rg.ComprimentoM / k, 1),
                            BboxM = rg.BboxM.Select(v => PyRound(v / k, 1)).ToArray(),
                            NotaPlanta = rg.NotaPlanta, PortasAncoradas = rg.PortasAncoradas,
                            Vaos = rg.Vaos, Aberturas = rg.Aberturas,
                            ArcosNaRegiao = rg.ArcosNaRegiao, Motivo = rg.Motivo,
                            EscalaV19d = PyRound(k, 3) });
                    }
                    // Offsets advance past the highest id used so far; the Math.Max with nOff-1
                    // keeps them from moving backwards (e.g. nOff 40 with new max id 45 becomes
                    // 46).
                    nOff = Math.Max(novas.Count > 0 ? novas.Max(w => w.Id) : nOff - 1, nOff - 1) + 1;
                    nOffR = Math.Max(regsNovas.Count > 0 ? regsNovas.Max(r => r.Id) : nOffR - 1, nOffR - 1) + 1;
                    aceitas.Add(isl.BboxM);
                }
            }
            // When no island was accepted, res is returned untouched.
            if (novas.Count == 0) return res;
            // troca: paredes da 1ª passada que viram ilha saem do firmes
            var sai = new HashSet<int>();
            for (int i = 0; i < res.Paredes.Count; i++)
            {
                var p = res.Paredes[i];
                double cx5 = 0.5 * (p.Eixo[0] + p.Eixo[2]), cy5 = 0.5 * (p.Eixo[1] + p.Eixo[3]);
                // First-pass firm walls whose axis midpoint falls inside an accepted BboxM are
                // retyped "fora_de_escala" and dropped from Firmes.
                if (firmesOrig.Contains(p.Id) && aceitas.Any(b => b[0] <= cx5 && cx5 <= b[2]
                                                                  && b[1] <= cy5 && cy5 <= b[3]))
                { p.Tipo = "fora_de_escala"; sai.Add(p.Id); }
            }
            // Surviving firm ids keep their order and the island firm ids are appended after them.
            res.Firmes = res.Firmes.Where(i => !sai.Contains(i)).Concat(firmesV19d).ToList();
            res.Paredes.AddRange(novas);
            res.Regioes.AddRange(regsNovas);
            res.V19dAplicado = true;
            res.Log.Add($"v19d: {aceitas.Count} planta(s) em escala menor relida(s)");
        }
        catch (Exception e) { res.V19d = $"FALHOU ({e.GetType().Name}: {e.Message})"; }
        // On any exception the message is stored in V19d and res is still returned.
        return res;
    }

    // Uma passada; se falhou sem paredes, repete com envelope, senao tenta a releitura v19a.
    // Depois aplica v19d e v20a.
    private static Res RunUm(Estado est)
    {
        est.Envelope = false;
        Res r1 = Run(est);
        // The envelope retry happens only for NAO_CONSEGUIU with no walls, and its result replaces
        // r1 without a comparison.
        if (r1.Conf.Status == "NAO_CONSEGUIU" && r1.Paredes.Count == 0)
        {
            est.Envelope = true;
            est.JuntaNow = true;   // generalizado: envelope=somar-intra-banda
            try { r1 = Run(est); }
            finally { est.Envelope = false; est.JuntaNow = false; }
        }
        else
        {
            // v19a: releitura com envelope para 1a passada fraca
            r1 = V19aRele(est, r1);
        }
        T0();
        r1 = V19dEscalas(est, r1);
        T("v19d");
        // A V20a failure is recorded on r1 and r1 is still returned.
        try { V20a(r1); }
        catch (Exception e) { r1.V20a = "FALHOU " + e.Message; }
        return r1;
    }

    // Entrada do detector de paredes.
    public static Res Detecta(Geo G, double? escalaFixa)
    {
        var estado = new Estado { Original = G, EscalaFixa = escalaFixa };
        // The V21 proposals and flag are cleared and nRun is zeroed so each call starts fresh.
        estado.V21Novas.Clear(); estado.V21Aplica = false;
        nRun = 0;
        var res = RunUm(estado);
        // v21a: com espessuras novas propostas, segunda passada que as aplica; os resultados
        //       sao juntados. Se a 2a passada falhar, a 1a passada fica intacta.
        var novoC = estado.V21Novas.Select(c => PyRound(c, 4)).Distinct().OrderBy(c => c).ToList();
        // The proposed values are rounded to 4 decimals, deduplicated and sorted (0.15004 and 0.15
        // both become 0.15); a second pass runs only if there are proposals and the first pass
        // found walls.
        if (novoC.Count > 0 && res.Paredes.Count > 0)
        {
            try
            {
                estado.V21Aplica = true;
                var r2 = RunUm(estado);
                estado.V21Aplica = false;
                res = JuntaV21a(res, r2, novoC);
            }
            catch (Exception e)
            {
                // V21Aplica is reset on both paths so the flag never outlives the second pass.
                estado.V21Aplica = false;
                res.V21a = $"FALHOU ({e.GetType().Name}: {e.Message}): 1a passada mantida";
            }
        }
        // Diag is optional; when present it gets the final wall and firm counts and the tally of
        // wall types.
        Diag?.Add("FINAL paredes=" + res.Paredes.Count + " firmes=" + res.Firmes.Count + " " + Ct(res.Paredes.Select(w => w.Tipo)));
        return res;
    }

    // ----------------------------------------------------------------------------
    // Constantes e tabelas
    // ----------------------------------------------------------------------------
    private static readonly string[] PADRAO_TIPOS = { "escada", "grade", "vaga", "moldura" };
    private static readonly string[] SEM_INFO = { "", "0", "(contorno)" };
    public static readonly Dictionary<string, double> Tempos = new();
    /// <summary>
    /// Started once at class load and never reset here.
    /// </summary>
    private static readonly Stopwatch relogio = Stopwatch.StartNew();

    // ----------------------------------------------------------------------------
    // Tipos auxiliares
    // ----------------------------------------------------------------------------
    public sealed class MuitosCandidatos : System.Exception { public MuitosCandidatos() : base("muitos candidatos: aumente lmin") { } }
    public sealed class Vaos { public bool[] EvPorta; public bool[] EvJanela; public bool[] EvVao; public List<(string ev, double i, double j, double d, double _cb, int v, int _anch)> Spans = new(); }

    public sealed class Curva { public int Regiao; public double Espessura, Comprimento, Conf; public double[] FaceA, FaceB, Axis; public bool Hatched; }

    private sealed class Serie
    {
        public double Theta, Ux, Uy, Nx, Ny, Periodo, Comp, R0, R1, T0, T1;
        public int NLin;
        public List<int> Membros;
        public bool Fino; public string Tipo; public double[] ZX, ZY;
    }

    private sealed class Comodo { public Poli P; public double Area; public bool Aberto, Porta; public double D0, D1; public string Serie; }
    public sealed class Ext { public double[] A, B; public int N; public double Acab; }

    /// <summary>
    /// Precomputes, for each line of a Lin shifted by (ox, oy), its endpoints, unit direction and
    /// bounding box padded by 0.02, for repeated coverage queries.
    /// </summary>
    private sealed class LinhasCost
    {
        public double[] AX, AY, BX, BY, UX, UY, LoX, LoY, HiX, HiY;
        public int N;
        public LinhasCost(Lin M, double ox, double oy)
        {
            N = M.N; AX = new double[N]; AY = new double[N]; BX = new double[N]; BY = new double[N];
            UX = new double[N]; UY = new double[N]; LoX = new double[N]; LoY = new double[N]; HiX = new double[N]; HiY = new double[N];
            for (int i = 0; i < N; i++)
            {
                AX[i] = M.X0[i] + ox; AY[i] = M.Y0[i] + oy; BX[i] = M.X1[i] + ox; BY[i] = M.Y1[i] + oy;
                // Degenerate segments get length 1e-9 to avoid dividing by zero.
                double dx = BX[i] - AX[i], dy = BY[i] - AY[i]; double L = Hypot(dx, dy); if (L < 1e-9) L = 1e-9;
                UX[i] = dx / L; UY[i] = dy / L;
                LoX[i] = Math.Min(AX[i], BX[i]) - 0.02; LoY[i] = Math.Min(AY[i], BY[i]) - 0.02;
                HiX[i] = Math.Max(AX[i], BX[i]) + 0.02; HiY[i] = Math.Max(AY[i], BY[i]) + 0.02;
            }
        }
        // fração do intervalo [t0,t1] coberto por linhas nominais com (u‖direção, normal-dist ≤ tol)
        public double Coberto(double p0x, double p0y, double ux, double uy, double t0, double t1, out bool[] ok)
        {
            // An empty interval counts as fully covered and returns an empty sample array.
            if (t1 - t0 < 1e-6) { ok = new bool[0]; return 1.0; }
            double bx = p0x + ux * t0, by = p0y + uy * t0, cx = p0x + ux * t1, cy = p0y + uy * t1;
            double wx0 = Math.Min(bx, cx) - 0.02, wy0 = Math.Min(by, cy) - 0.02; double wx1 = Math.Max(bx, cx) + 0.02, wy1 = Math.Max(by, cy) + 0.02;
            // Samples the interval at the midpoints of cells about 0.02 long: t0 = 0, t1 = 0.05
            // gives n = 3 and samples near 0.0083, 0.025 and 0.0417.
            int n = Math.Max(1, (int)Math.Ceiling((t1 - t0) / 0.02));
            var ts = new double[n]; for (int i = 0; i < n; i++) ts[i] = t0 + (i + 0.5) * (t1 - t0) / n;
            ok = new bool[n];
            double nx = -uy, ny = ux;
            for (int v = 0; v < N; v++)
            {
                // Cheap rejection of lines whose padded box misses the query window.
                if (HiX[v] < wx0 || LoX[v] > wx1 || HiY[v] < wy0 || LoY[v] > wy1) continue;
                // The cross product of the unit directions must be below 0.02, so nearly parallel
                // lines match in either direction.
                if (Math.Abs(UX[v] * uy - UY[v] * ux) >= 0.02) continue;
                double au = (AX[v] - p0x) * nx + (AY[v] - p0y) * ny, bu = (BX[v] - p0x) * nx + (BY[v] - p0y) * ny;
                // Both endpoints must lie within 0.02 of the query line, measured along its
                // normal.
                if (Math.Abs(au) > 0.02 || Math.Abs(bu) > 0.02) continue;
                double pa = (AX[v] - p0x) * ux + (AY[v] - p0y) * uy, pb = (BX[v] - p0x) * ux + (BY[v] - p0y) * uy;
                if (pa > pb) { double t = pa; pa = pb; pb = t; }
                // Marks the samples inside the line's projected interval, with 0.005 of slack at
                // each end.
                for (int i = 0; i < n; i++) if (ts[i] >= pa - 0.005 && ts[i] <= pb + 0.005) ok[i] = true;
            }
            // Returns the fraction of samples covered, between 0 and 1.
            return ok.Count(b => b) / (double)n;
        }
    }

    private sealed class WV19
    {
        public int Id; public List<string> Cams; public string Vao;
        public double C, Esp; public double[] Eixo; public bool Muro;
    }

    private sealed class Ilha { public double[] BboxM, BboxArq; public double C, R, Massa; }
}
