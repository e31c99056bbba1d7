/*
 * Finds curved walls by pairing near-concentric arcs, then cuts each accepted pair into straight
 * chord pieces that `Curva` records carry. `PosFiltro` runs over a finished `Res`. It flags short
 * walls and long walls that no crossing wall meets, lists the firm wall ids, and can downgrade the
 * status. `SeriesParalelas` groups lines of equal direction and length into evenly spaced series,
 * using `Runs` to find steady spacing. `Rect` turns a series into a four-corner outline.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes;

internal static partial class Motor
{
    /// <summary>
    /// Result pieces come out in pair order, with one record per chord. An empty list is returned
    /// when there are no arcs, fewer than two candidates or no kept region.
    /// </summary>
    public static List<Curva> CurvedWalls(Arcos A, Lin M, List<double[]> peaks, Tiras St,
        List<W> walls, List<Reg> regs, double[] doorR)
    {
        var res = new List<Curva>();
        if (A.N == 0) return res;
        // A zero sweep counts as a full circle of 360.
        double VarreduraGraus(int i) { var d = Np.PyMod(A.A1[i] - A.A0[i], 360); return d == 0 ? 360 : d; }
        // Centre of arc i, and the whole degrees its sweep covers (0..359).
        double CentroX(int i) => A.X[i];
        double CentroY(int i) => A.Y[i];
        // The loop starts at the ceiling of A0. For example, A0=10.5 with a sweep of 20 yields
        // degrees 11 through 30.
        HashSet<int> GrausCobertos(int i) { var z = new HashSet<int>(); int a = (int)Math.Ceiling(A.A0[i]); for (int g = a; g <= A.A0[i] + VarreduraGraus(i); g++) z.Add((int)Np.PyMod(g, 360)); return z; }
        var paird = new List<int>();
        // Candidates need a radius of at least GAP_MIN, and the sweep converted by Np.Rad times
        // the radius must reach 0.3.
        for (int i = 0; i < A.N; i++)
            if (A.R[i] >= GAP_MIN && Np.Rad(VarreduraGraus(i)) * A.R[i] >= 0.3) paird.Add(i);
        // A curved wall needs two arcs, so one candidate cannot form a pair.
        if (paird.Count < 2) return new();

        var wpary = walls.Where(w => w.Keep && w.Tipo == "parede").ToList();
        // Only the first value of each peak is compared with a pair's radius gap below.
        var dminSet = peaks.Select(p => p[0]).ToArray();
        var regsKeep = regs.Where(r => r.Keep).ToList();
        if (regsKeep.Count == 0) return new();

        KdTree? endP = null;
        // The tree holds every start point of the kept walls, followed by every end point.
        if (wpary.Count > 0)
        {
            var xs = new List<double>(); var ys = new List<double>();
            foreach (var w in wpary) { xs.Add(St.A0x[w.Gi]); ys.Add(St.A0y[w.Gi]); }
            foreach (var w in wpary) { xs.Add(St.A1x[w.Gi]); ys.Add(St.A1y[w.Gi]); }
            endP = new KdTree(xs.ToArray(), ys.ToArray());
        }
        var lc = new List<int>();
        // Only lines with a length from 0.03 to 1.0 are indexed.
        for (int i = 0; i < M.N; i++) if (M.Len[i] >= 0.03 && M.Len[i] <= 1.0) lc.Add(i);
        // Tree index k belongs to line `lc[k % lc.Count]` because all start points come before all
        // end points. For example, with 5 lines, index 7 maps to `lc[2]`.
        KdTree? bdP = null;
        if (lc.Count > 0)
        {
            var xs = new List<double>(); var ys = new List<double>();
            foreach (var i in lc) { xs.Add(M.X0[i]); ys.Add(M.Y0[i]); }
            foreach (var i in lc) { xs.Add(M.X1[i]); ys.Add(M.Y1[i]); }
            bdP = new KdTree(xs.ToArray(), ys.ToArray());
        }

        var qi = paird.ToArray(); int q = qi.Length;
        var kq = new KdScipy(qi.Select(CentroX).ToArray(), qi.Select(CentroY).ToArray());
        // Rounded keys make near-identical pairs count once, and the first one accepted wins.
        var aceitos = new HashSet<(double, double, double, double)>();
        var visBuf = new List<int>();
        // Pairs come from points within 0.02 of each other in the kq index (as CentroX/CentroY give them);
        // a single candidate gives no pairs.
        foreach (var (ii, jj) in q > 1 ? kq.Pares(0.02) : new List<(int, int)>())
        {
            int i = qi[ii], j = qi[jj];
            // The smaller radius gives the inner arc. With equal radii, j becomes inner, and dr is
            // 0.
            int iIn = A.R[i] < A.R[j] ? i : j, iOut = A.R[i] < A.R[j] ? j : i;
            double dr = A.R[iOut] - A.R[iIn];
            if (!(DMIN <= dr && dr <= 0.45)) continue;
            // Degrees shared by both arcs, as GrausCobertos gives them; a wall needs at least two.
            var conj = GrausCobertos(iIn); conj.IntersectWith(GrausCobertos(iOut));
            var mem = conj.OrderBy(z => z).ToList();
            if (mem.Count < 2) continue;
            // Consecutive degrees form a run, and a gap greater than 1 starts a new run.
            var runs = new List<List<int>> { new List<int> { mem[0] } };
            for (int k = 1; k < mem.Count; k++) { if (mem[k] - mem[k - 1] > 1) runs.Add(new List<int>()); runs[^1].Add(mem[k]); }
            // A run that wraps past 0 is joined with the run ending at 359, which is shifted by
            // -360. For example, {0,1,2,358,359} becomes [-2,-1,0,1,2].
            if (runs.Count > 1 && runs[0][0] == 0 && runs[^1][^1] == 359)
            {
                var head = runs[^1].Select(z => z - 360).ToList(); head.AddRange(runs[0]);
                runs[0] = head; runs.RemoveAt(runs.Count - 1);
            }
            // The longest run is kept, and on ties the earliest one wins.
            var seg = runs[0]; foreach (var rr in runs) if (rr.Count > seg.Count) seg = rr;
            double t0 = Np.Rad(seg[0]), t1 = Np.Rad(seg[^1]);
            double rm = (A.R[iIn] + A.R[iOut]) / 2;
            // Pairs whose overlap is shorter than 0.3 along the mean radius are dropped.
            if ((t1 - t0) * rm < 0.3) continue;
            var key = (Np.PyRound(A.X[iIn], 2), Np.PyRound(A.Y[iIn], 2),
                       Np.PyRound(A.R[iIn], 2), Np.PyRound(A.R[iOut], 2));
            if (!aceitos.Add(key)) continue;
            double cx = A.X[iIn], cy = A.Y[iIn];
            // The midpoint lies on the mean radius at the middle angle and selects the region.
            double mx = cx + rm * Math.Cos((t0 + t1) / 2), my = cy + rm * Math.Sin((t0 + t1) / 2);
            Reg? reg = null;
            // The first kept region whose box, grown by 1 on every side, holds the midpoint is
            // taken.
            foreach (var g in regsKeep)
                if (g.Bbox[0] - 1 <= mx && mx <= g.Bbox[2] + 1 && g.Bbox[1] - 1 <= my && my <= g.Bbox[3] + 1) { reg = g; break; }
            if (reg == null) continue;
            // The thickness passes when some peak value lies within 0.02 of the radius gap.
            bool okThick = dminSet.Length > 0 && dminSet.Min(p => Math.Abs(p - dr)) <= 0.02;
            int nh = 0;
            if (bdP != null)
            {
                // Sample angles are about 0.02 apart along the mean radius, with at least two.
                var pts = Linspace(t0, t1, Math.Max((int)((t1 - t0) * rm / 0.02), 2));
                var buf = new List<HashSet<int>>();
                foreach (double rad in new[] { A.R[iIn], A.R[iOut] })
                {
                    var s = new HashSet<int>();
                    foreach (double th in pts)
                    {
                        bdP.Ball(cx + rad * Math.Cos(th), cy + rad * Math.Sin(th), 0.012, visBuf);
                        foreach (int k in visBuf) s.Add(lc[k % lc.Count]);
                    }
                    buf.Add(s);
                }
                // After the intersection, the set holds only the lines that touch both the inner
                // and the outer circle.
                buf[0].IntersectWith(buf[1]);
                nh = buf[0].Count;
            }
            // The hatch test needs at least 3 such lines, or 3 per unit of arc length. For
            // example, an arc length of 2.0 needs 6.
            bool okHatch = nh >= Math.Max(3, 3 * (t1 - t0) * rm);
            // Diagnostics run only when Diag exists and the DIAG_CURVA environment variable is
            // set.
            bool dbg = Diag != null && Environment.GetEnvironmentVariable("DIAG_CURVA") != null;
            string? tg = dbg ? string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "({0}, {1}, {2}, {3})", key.Item1, key.Item2, key.Item3, key.Item4) : null;
            if (!(okThick || okHatch))
            { if (dbg) Diag!.Add("    curva key=" + tg + " REJ thick/hatch nh=" + nh); continue; }
            bool touch = false;
            if (endP != null)
            {
                // The arc touches a wall when either end, on the mean radius, lies within half the
                // thickness plus 0.35 of a kept wall endpoint.
                foreach (double th in new[] { t0, t1 })
                {
                    endP.Nearest(cx + rm * Math.Cos(th), cy + rm * Math.Sin(th), out var dd, double.PositiveInfinity);
                    if (dd <= dr / 2 + 0.35) { touch = true; break; }
                }
            }
            // `ntan` counts the ends, 0 to 2, where a line at least 0.3 long starts within 0.02 of
            // the inner or outer end point. That line must also run nearly perpendicular to the
            // radius, with a dot product below 0.1.
            int ntan = 0;
            foreach (double th in new[] { t0, t1 })
            {
                double ux = Math.Cos(th), uy = Math.Sin(th);
                bool v = false;
                foreach (double rr in new[] { A.R[iIn], A.R[iOut] })
                {
                    double px = cx + rr * ux, py = cy + rr * uy;
                    for (int k = 0; k < M.N; k++)
                    {
                        if (Math.Min(Np.Hypot(M.X0[k] - px, M.Y0[k] - py), Np.Hypot(M.X1[k] - px, M.Y1[k] - py)) <= 0.02 &&
                            M.Len[k] >= 0.3 && Math.Abs(Math.Cos(M.Th[k]) * ux + Math.Sin(M.Th[k]) * uy) < 0.1) { v = true; break; }
                    }
                    if (v) break;
                }
                if (v) ntan++;
            }
            double degA = Np.Deg(t1 - t0);
            // `porta` is an overlap of 75 to 105 degrees whose inner radius lies within `doorR`,
            // with 0.30 extra allowed above.
            bool porta = 75 <= degA && degA <= 105 && doorR[0] <= A.R[iIn] && A.R[iIn] <= doorR[1] + 0.30;
            // An unhatched `porta` pair survives only if it has a tangent line at one end.
            if (porta && !okHatch && ntan == 0) continue;
            // An unhatched `porta` pair is also dropped when any line endpoint lies within 0.03 of
            // the centre.
            if (porta && !okHatch)
            { bool dobra = false; for (int k = 0; k < M.N && !dobra; k++) if (Math.Min(Np.Hypot(M.X0[k] - cx, M.Y0[k] - cy), Np.Hypot(M.X1[k] - cx, M.Y1[k] - cy)) <= 0.03) dobra = true; if (dobra) continue; }
            // A pair is kept only if at least one of these holds: it touches a wall, it is
            // hatched, or it has a tangent line at an end.
            if (!(touch || okHatch || ntan > 0))
            { if (dbg) Diag!.Add("    curva key=" + tg + " REJ touch"); continue; }
            double aLen = (t1 - t0) * rm;
            if (dbg) Diag!.Add("    curva key=" + tg + " run=" + seg[0] + ".." + seg[^1] +
                " n=" + Math.Max((int)Math.Ceiling(aLen / Math.Min(1.0, Math.Sqrt(8 * A.R[iIn] * 0.012))), 1) +
                " touch=" + touch + " ntan=" + ntan + " hatched=" + okHatch + " t0=" + t0.ToString("F6", System.Globalization.CultureInfo.InvariantCulture) + " t1=" + t1.ToString("F6", System.Globalization.CultureInfo.InvariantCulture) + " rm=" + rm.ToString("F6", System.Globalization.CultureInfo.InvariantCulture) + " dr=" + dr.ToString("F6", System.Globalization.CultureInfo.InvariantCulture) + " ij=" + ii + "," + jj + " nC=" + qi.Length);
            // The chord length is capped at 1.0. sqrt(8·R·0.012) keeps each chord's sagitta near
            // 0.012 on the inner face. For example, R=1.5 gives about 0.379, so an arc length of
            // 1.2 makes 4 pieces.
            double ds = Math.Min(1.0, Math.Sqrt(8 * A.R[iIn] * 0.012));
            int nSeg = Math.Max((int)Math.Ceiling(aLen / ds), 1);
            var th2 = Linspace(t0, t1, nSeg + 1);
            for (int k = 0; k < nSeg; k++)
            {
                double tA = th2[k], tB = th2[k + 1];
                var pa = new[] { cx + A.R[iIn] * Math.Cos(tA), cy + A.R[iIn] * Math.Sin(tA),
                                  cx + A.R[iIn] * Math.Cos(tB), cy + A.R[iIn] * Math.Sin(tB) };
                var pb = new[] { cx + A.R[iOut] * Math.Cos(tA), cy + A.R[iOut] * Math.Sin(tA),
                                  cx + A.R[iOut] * Math.Cos(tB), cy + A.R[iOut] * Math.Sin(tB) };
                // The axis joins the midpoints of the inner and outer chord ends.
                var ax = new[] { (pa[0] + pb[0]) / 2, (pa[1] + pb[1]) / 2,
                                  (pa[2] + pb[2]) / 2, (pa[3] + pb[3]) / 2 };
                var mx2 = Np.Hypot(ax[2] - ax[0], ax[3] - ax[1]);
                // Comprimento is the axis chord length, not the arc length. Confidence is 0.90
                // when hatched and 0.70 otherwise.
                res.Add(new Curva { Regiao = reg.Id, Espessura = dr, Comprimento = mx2,
                                     FaceA = pa, FaceB = pb, Axis = ax, Conf = okHatch ? 0.90 : 0.70, Hatched = okHatch });
            }
        }
        return res;
    }

    /// <summary>
    /// The flags are reset and then recomputed, so running this again gives the same flags.
    /// </summary>
    public static void PosFiltro(Res res)
    {
        var paredes = res.Paredes;
        foreach (var p in paredes)
        {
            // Curved walls are never flagged as short.
            p.Curto = p.ComprimentoM < 0.5 && !p.Curva;
            p.Divisa = false;
        }
        // Walls are grouped by region in order of first appearance.
        var dicPor = new Dictionary<int, List<PW>>();
        var ordem = new List<int>();
        foreach (var p in paredes)
        {
            if (!dicPor.TryGetValue(p.Regiao, out var l)) { dicPor[p.Regiao] = l = new List<PW>(); ordem.Add(p.Regiao); }
            l.Add(p);
        }
        foreach (var rid in ordem)
        {
            var lst = dicPor[rid];
            foreach (var p in lst)
            {
                // Only walls of 12 or more are tested. One becomes Divisa when no other wall in
                // its region ends on it.
                if (p.ComprimentoM >= 12.0)
                {
                    double ax = p.Eixo[0], ay = p.Eixo[1], bx = p.Eixo[2], by = p.Eixo[3];
                    double comp = Np.Hypot(bx - ax, by - ay);
                    double ux = (bx - ax) / comp, uy = (by - ay) / comp;
                    int vizinhas = 0;
                    foreach (var o in lst)
                    {
                        if (object.ReferenceEquals(o, p)) continue;
                        double cx2 = o.Eixo[0], cy2 = o.Eixo[1], dx2 = o.Eixo[2], dy2 = o.Eixo[3];
                        // A zero-length axis uses a length of 1. Its cross product is then 0, so
                        // it is skipped as parallel.
                        double ol = Np.Hypot(dx2 - cx2, dy2 - cy2); if (ol == 0) ol = 1;
                        // Walls whose unit cross product is below 0.5, meaning less than 30
                        // degrees apart, are ignored.
                        if (Math.Abs(ux * (dy2 - cy2) / ol - uy * (dx2 - cx2) / ol) < 0.5) continue;
                        for (int k = 0; k < 2; k++)
                        {
                            double px = o.Eixo[2 * k], py = o.Eixo[2 * k + 1];
                            double tproj = (px - ax) * ux + (py - ay) * uy;
                            double dist = Math.Abs((-(px - ax)) * uy + (py - ay) * ux);
                            // An endpoint counts when it projects more than 0.3 inside either end
                            // and lies within GAP_MIN of the axis line.
                            if (0.300 < tproj && tproj < comp - 0.300 && dist < Motor.GAP_MIN) vizinhas++;
                        }
                    }
                    if (vizinhas < 1) p.Divisa = true;
                }
            }
        }
        // Firmes lists the ids of `parede` walls that are not short and have a confidence of at
        // least 0.30.
        res.Firmes = paredes.Where(p => p.Confianca >= 0.30 && !p.Curto && p.Tipo == "parede").Select(p => p.Id).ToList();
        var c = res.Conf;
        // An OK status with coverage below DMAX becomes PARCIAL, and the reason is added.
        if (c.Status == "OK" && c.Cobertura.HasValue && c.Cobertura.Value < Motor.DMAX)
        { c.Status = "PARCIAL"; c.Motivos.Add("portas apoiadas < 60%"); }
    }

    /// <summary>
    /// Logistic curve with values in (0,1). For example, z=0 gives 0.5.
    /// </summary>
    private static double Sig(double z) => 1.0 / (1.0 + Math.Exp(-z));

    /// <summary>
    /// `rr` is meant to be in ascending order. Each run (Lo, Hi) covers `rr[Lo..Hi]`, whose steps
    /// stay within relTol·median+0.01 of the run's median step and within [dmin, dmax]. For
    /// example, 0,1,2,3,5 gives one run, (0,3).
    /// </summary>
    private static List<(int Lo, int Hi)> Runs(double[] rr, double relTol = 0.12, double dmin = 0.08, double dmax = 12)
    {
        var res = new List<(int, int)>();
        // A run needs three steps, so fewer than four values cannot form one.
        if (rr.Length < 4) return res;
        var dd = new double[rr.Length - 1];
        for (int i = 0; i < dd.Length; i++) dd[i] = rr[i + 1] - rr[i];
        int start = 0;
        // The extra pass at i = dd.Length forces a break, which closes the last run.
        for (int i = 1; i < dd.Length + 1; i++)
        {
            bool brk = true;
            if (i < dd.Length && dmin <= dd[i] && dd[i] <= dmax && dmin <= dd[start] && dd[start] <= dmax)
            {
                var med = Np.Median(dd[start..i]);
                brk = Math.Abs(dd[i] - med) > relTol * med + 0.01;
            }
            if (brk)
            {
                // A run is recorded only if it has at least three steps and its first step lies in
                // range.
                if (i - start >= 3 && dmin <= dd[start] && dd[start] <= dmax) res.Add((start, i));
                start = i;
            }
        }
        return res;
    }

    private static List<Serie> SeriesParalelas(Lin M)
    {
        var serie = new List<Serie>();
        if (M.N < 4) return serie;
        var comp = new List<int>();
        // Only lines with a length from GAP_MIN to 60 are grouped, and at least four are needed.
        for (int k = 0; k < M.N; k++) if (M.Len[k] >= Motor.GAP_MIN && M.Len[k] <= 60.0) comp.Add(k);
        if (comp.Count < 4) return serie;
        var key = new long[comp.Count];
        for (int k = 0; k < comp.Count; k++)
        {
            long aq = (long)Math.Round(Np.Deg(M.Th[comp[k]]) / 1, MidpointRounding.ToEven);
            // The angle is taken modulo 180, so opposite directions share a bucket.
            aq = ((aq % 180) + 180) % 180;
            // The length bucket is the logarithm divided by 0.08, so lengths in one bucket differ
            // by about 8%.
            long bq = (long)Math.Round(Math.Log(M.Len[comp[k]]) / 0.08d, MidpointRounding.ToEven);
            // Adding 1000 keeps bq positive, so angle and length never collide in one key while bq
            // stays within ±1000.
            key[k] = aq * 100000 + (bq + 1000);
        }
        // The stable sort puts equal keys next to each other, and each block of equal keys is one
        // group.
        var ord = Np.ArgsortStable(key);
        int i = 0;
        while (i < ord.Length)
        {
            int j = i + 1; while (j < ord.Length && key[ord[j]] == key[ord[i]]) j++;
            if (j - i >= 4)
            {
                var idx = new List<int>(); for (int z = i; z < j; z++) idx.Add(comp[ord[z]]);
                double th = Np.MedianIdx(M.Th, idx);
                // u follows the group's median angle and n is u turned by 90 degrees. tm and rh
                // are the midpoint coordinates along u and n.
                double ux = Math.Cos(th), uy = Math.Sin(th), nx = -uy, ny = ux;
                int q = idx.Count;
                var tm = new double[q]; var rh = new double[q];
                for (int z = 0; z < q; z++)
                {
                    int kk = idx[z];
                    double qx = (M.X0[kk] + M.X1[kk]) / 2, qy = (M.Y0[kk] + M.Y1[kk]) / 2;
                    tm[z] = qx * ux + qy * uy; rh[z] = qx * nx + qy * ny;
                }
                double comp_ = Np.MedianIdx(M.Len, idx);
                var so = Np.ArgsortStable(tm);
                var sT = so.Select(z => tm[z]).ToArray(); var sR = so.Select(z => rh[z]).ToArray(); var sI = so.Select(z => idx[z]).ToArray();
                int seg0 = 0;
                // A group splits along u where consecutive midpoints lie more than 0.15 times the
                // median length plus 0.05 apart.
                for (int z = 1; z <= q; z++) if (z >= q || sT[z] - sT[z - 1] > 0.15 * comp_ + 0.05)
                    {
                        int len = z - seg0;
                        if (len >= 4)
                        {
                            var r = new double[len]; var latIdx = new int[len]; var tv = new double[len];
                            for (int k = 0; k < len; k++) { r[k] = sR[seg0 + k]; latIdx[k] = sI[seg0 + k]; tv[k] = sT[seg0 + k]; }
                            var so2 = Np.ArgsortStable(r);
                            r = so2.Select(z2 => r[z2]).ToArray(); latIdx = so2.Select(z2 => latIdx[z2]).ToArray(); tv = so2.Select(z2 => tv[z2]).ToArray();
                            // The fine pass groups offsets within 0.02 and allows a period of up
                            // to 1.6. The coarse pass groups offsets within 0.3 and needs steps
                            // and a period of at least 1.0.
                            foreach (var pass in new[] { (tol: 0.020, fino: true), (tol: 0.300, fino: false) })
                            {
                                var lab = new int[len]; int cur = 0;
                                // Offsets are sorted, so a new level starts wherever the gap
                                // exceeds the tolerance.
                                for (int k = 0; k < len; k++) { if (k > 0 && r[k] - r[k - 1] > pass.tol) cur++; lab[k] = cur; }
                                int nRaio = 1;
                                for (int k = 1; k < len; k++) { if (r[k] - r[k - 1] > pass.tol) nRaio++; }
                                var raios = new double[nRaio];
                                // Each level's offset is the mean of its members.
                                for (int m = 0; m < nRaio; m++)
                                {
                                    var bucket = new List<double>();
                                    for (int k = 0; k < len; k++) if (lab[k] == m) bucket.Add(r[k]);
                                    raios[m] = Np.Mean(bucket.ToArray());
                                }
                                // Level spacing goes through `Runs` with OVMIN as the relative
                                // tolerance.
                                foreach (var run in Runs(raios, Motor.OVMIN, pass.fino ? 0.08 : 1.0, 12.0))
                                {
                                    int lo = run.Lo, hi = run.Hi;
                                    var dd = new double[hi - lo];
                                    for (int k = lo; k < hi; k++) dd[k - lo] = raios[k + 1] - raios[k];
                                    double Pp = Np.Median(dd);
                                    if (!pass.fino && Pp < 1.0) continue;
                                    if (pass.fino && Pp > 1.6) continue;
                                    var mem = new List<int>();
                                    // Members are every line whose level falls within the run.
                                    for (int k = 0; k < len; k++) if (lab[k] >= lo && lab[k] <= hi) mem.Add(latIdx[k]);
                                    // The extent along u is widened by half the median length at
                                    // each end.
                                    serie.Add(new Serie
                                    {
                                        Theta = th, Ux = ux, Uy = uy, Nx = nx, Ny = ny, Periodo = Pp, NLin = hi - lo + 1,
                                        Comp = comp_, R0 = raios[lo], R1 = raios[hi],
                                        T0 = tv.Min() - comp_ / 2, T1 = tv.Max() + comp_ / 2,
                                        Membros = mem, Fino = pass.fino
                                    });
                                }
                            }
                        }
                        seg0 = z;
                    }
            }
            i = j;
        }
        return serie;
    }

    /// <summary>
    /// Corners run in the order (T0,R0), (T1,R0), (T1,R1), (T0,R1), padded and mapped from the u/n
    /// frame into x and y.
    /// </summary>
    private static void Rect(Serie s, double padR, double padT, out double[] x, out double[] y)
    {
        var tts = new[] { s.T0 - padT, s.T1 + padT, s.T1 + padT, s.T0 - padT };
        var rrs = new[] { s.R0 - padR, s.R0 - padR, s.R1 + padR, s.R1 + padR };
        x = tts.Select((t, k) => s.Ux * t + s.Nx * rrs[k]).ToArray();
        y = tts.Select((t, k) => s.Uy * t + s.Ny * rrs[k]).ToArray();
    }
}
