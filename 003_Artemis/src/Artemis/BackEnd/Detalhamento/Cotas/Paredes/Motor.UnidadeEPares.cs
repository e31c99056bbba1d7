using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes;

internal static partial class Motor
{
    // Trusted peaks for every unit. The strongest peak is always kept. Another peak
    // survives only if its strips show wall evidence: a share of their length sitting at
    // corners, or a share of it abutting strips of the strongest peak's thickness.
    public static List<double[]> TrustedPeaks(Lin M, Pares P, Feat F, bool[] seed,
        List<double[]> peaks, double minRatio = 0.20, double tol = 0.015)
    {
        // With zero or one peak there is nothing to filter, so the list comes back as given; the
        // first peak is trusted without any strip evidence.
        if (peaks.Count <= 1) return peaks;
        Tiras St = StripsFromPairs(M, P, F, seed);
        var hasCorner = CornerSupport(St, 0.02, 0.3, 0.1);
        // Abutment is measured against strips within tol of the strongest peak only, so a thinner
        // or thicker family counts as confirmed when it meets walls of the dominant thickness.
        var opp = TAbut(St, St.D.Select(v => Math.Abs(v - peaks[0][0]) <= tol).ToArray(), 0.25);
        var trusted = new List<double[]>();
        for (int g = 0; g < peaks.Count; g++)
        {
            double th = peaks[g][0];
            var mask = new bool[St.N]; var mCorner = new bool[St.N]; var mOpp = new bool[St.N];
            for (int i = 0; i < St.N; i++)
            {
                mask[i] = Math.Abs(St.D[i] - th) <= tol;
                mCorner[i] = mask[i] && hasCorner[i];
                mOpp[i] = mask[i] && opp[i];
            }
            // The floor of 1e-9 keeps a peak with no strips inside tol from dividing by zero; both
            // shares then read 0 and the peak is dropped unless it is the first.
            double denom = Math.Max(Np.SumMask(St.Length, mask), 1e-9);
            double corner = Np.SumMask(St.Length, mCorner) / denom;
            double oppShr = Np.SumMask(St.Length, mOpp) / denom;
            // Corner share uses minRatio (0.20 by default) while abutment share has a fixed 0.30
            // threshold. Example: 10 of length at a peak, 2.5 of it at corners, gives 0.25 and the
            // peak is kept.
            if (g == 0 || corner >= minRatio || oppShr >= 0.30)
                trusted.Add(peaks[g]);
        }
        return trusted;
    }

    // ============================================================================
    // Unit score: thickness peaks of the seed pairs read at the given scale, kept
    // between 0.09 and 0.32. pk == those peaks; null when the layer has nothing usable
    // in this unit. Score == weight of the strongest peak divided by the scale.
    // ============================================================================
    public static double UnitScore(Geo G, double scale, double ox, double oy, out List<double[]> pk)
    {
        pk = null;
        var M = MergeCollinear(G.SX0, G.SY0, G.SX1, G.SY1, G.SLay, scale, ox, oy,
            CLASS_MIN_CORNER, 0.010, 0.020, 0.050);
        // Fewer than 10 merged lines at this scale is treated as no evidence, so the unit scores
        // 0.
        if (M.N < 10) { pk = null; return 0; }
        Pares P; try { P = FindPairs(M, DMIN, DMAX, OVMIN, OVMIN, 0.50, 150000000L); }
        catch (MuitosCandidatos) { return 0; }
        if (P.N == 0) { pk = null; return 0; }
        var F = PairFeatures(M, P, true);
        var seedQ = SeedMask(F);
        var dS = new List<double>(); var ovS = new List<double>();
        for (int k = 0; k < P.N; k++)
            if (seedQ[k]) { dS.Add(F.D[k]); ovS.Add(F.Ov[k]); }
        // Peaks are kept only between 0.09 and 0.32 in metres of the candidate scale, so a wrong
        // unit usually leaves no plausible wall thickness.
        var peaks = ThicknessPeaks(dS.ToArray(), ovS.ToArray(), 0.05, 1.0, 3).Where(p => 0.09 <= p[0] && p[0] <= 0.32).ToList();
        if (peaks.Count == 0) { pk = null; return 0; }
        // Dividing by the scale changes the score's magnitude per unit: a weight of 5 reads as
        // 5000 at mm, 500 at cm and 5 at m.
        pk = peaks; return pk[0][1] / scale;
    }

    // ============================================================================
    // Door-leaf radii (file units), for the unit choice: a quarter-turn arc, not doubled
    // by another arc of the same radius at the same centre, with a line of about the
    // radius's length near its centre whose far end meets one of the arc's ends (the leaf).
    // ============================================================================
    public static List<double> DoorLeafRadii(Geo G)
    {
        var radii = new List<double>();
        int na = G.NA, ns = G.NS;
        if (na == 0 || ns == 0) return radii;
        // door-leaf arcs: 90-degree arcs
        var idx = new List<int>();
        for (int i = 0; i < na; i++)
            if (Math.Abs(Np.PyMod(G.AA1[i] - G.AA0[i], 360) - 90) < 15 && G.AR[i] > 0) idx.Add(i);
        if (idx.Count == 0) return radii;
        // Above 30000 arcs an evenly spaced subset is taken, so the result does not depend on
        // random sampling and the cost stays bounded.
        if (idx.Count > 30000)  // evenly spread, deterministic
        {
            int n = idx.Count; var sub = new List<int>(30000);
            double step2 = (double)(n - 1) / 29999;
            // The last slot is forced to n - 1 so that rounding in i * step2 cannot skip the final
            // arc.
            for (int i = 0; i < 30000; i++) sub.Add(idx[(int)(i == 29999 ? n - 1 : i * step2)]);
            idx = sub;
        }

        // every line end, with the other end of its line and the line's length
        var E0 = new double[2 * ns]; var E1 = new double[2 * ns];
        var OX = new double[2 * ns]; var OY = new double[2 * ns]; var SLEN = new double[2 * ns];
        for (int i = 0; i < ns; i++)
        {
            E0[i] = G.SX0[i]; E1[i] = G.SY0[i]; E0[ns + i] = G.SX1[i]; E1[ns + i] = G.SY1[i];
            OX[i] = G.SX1[i]; OY[i] = G.SY1[i];
            OX[ns + i] = G.SX0[i]; OY[ns + i] = G.SY0[i];
            double len = Np.Hypot(G.SX1[i] - G.SX0[i], G.SY1[i] - G.SY0[i]);
            SLEN[i] = len; SLEN[ns + i] = len;
        }
        var lineTree = new KdTree(E0, E1);
        var arcTree = new KdTree(G.AX, G.AY);
        var near = new List<int>();
        foreach (int a in idx)
        {
            double ex = G.AX[a], ey = G.AY[a], r = G.AR[a];
            // A second arc of almost the same radius near the same centre usually marks a
            // double-drawn or decorative arc, not a single leaf, so these are skipped.
            arcTree.Ball(ex, ey, 0.03 * r, near);
            bool dup = false;
            foreach (int o in near)
                if (o != a && Math.Abs(G.AR[o] - r) <= 0.03 * r) { dup = true; break; }
            if (dup) continue;
            // Only line ends within 8% of the radius of the arc centre count as the leaf's hinge
            // end.
            lineTree.Ball(ex, ey, 0.08 * r, near);
            if (near.Count == 0) continue;
            double e0 = Np.Rad(G.AA0[a]), e1 = Np.Rad(G.AA1[a]);
            double e0x = ex + r * Math.Cos(e0), e0y = ey + r * Math.Sin(e0);
            double e1x = ex + r * Math.Cos(e1), e1y = ey + r * Math.Sin(e1);
            double gap = double.PositiveInfinity; bool parallel = false;
            foreach (int l in near)
            {
                // The leaf line must be within 15% of the radius in length; parallel here only
                // means a fitting line was found, not a direction test.
                if (Math.Abs(SLEN[l] - r) > 0.15 * r) continue;  // only a line of leaf length
                parallel = true;
                gap = Math.Min(gap, Math.Min(Np.Hypot(OX[l] - e0x, OY[l] - e0y),
                    Np.Hypot(OX[l] - e1x, OY[l] - e1y)));
            }
            // The leaf's far end must lie within 15% of the radius of one arc end, for example
            // within 0.135 for a radius of 0.9.
            if (parallel && gap <= 0.15 * r) radii.Add(r);
        }
        return radii;
    }

    // ============================================================================
    // File unit = whichever of mm/cm/metre scores best: the unit score, favoured by the
    // declared INSUNITS and weighed by how many door-leaf radii read as 0.5..1.3 m.
    // ============================================================================
    public static double ChooseUnit(Geo G, double ox, double oy, List<string> log, out string nome, out double nota)
    {
        var cands = new[] { (0.001, "mm"), (0.01, "cm"), (1.0, "m") };
        // Only INSUNITS 4, 5 and 6 map to a scale; any other value gives no preference.
        double? esperada = G.InsUnits switch { 4 => 0.001, 5 => 0.01, 6 => 1.0, _ => null };
        var radii = DoorLeafRadii(G);
        double bestN = 0; string best = null; double bestS = 0; bool found = false;
        var notas = new List<string>();
        foreach (var (sc, nm) in cands)
        {
            double n = UnitScore(G, sc, ox, oy, out _);
            // The declared unit gets a 15% boost, enough to break close scores but not to beat
            // clear geometric evidence.
            if (esperada == sc) n *= 1.15;
            if (radii.Count >= 1)
            {
                int com = radii.Count(rr => { double v = rr * sc; return 0.5 <= v && v <= 1.3; });
                // Example: 8 radii with 6 inside 0.5..1.3 m gives a factor of 7/3; with 0 inside
                // it gives 1/9.
                n *= (com + 1.0) / (radii.Count - com + 1.0);  // leafs agree -> boost; contradict -> damp
            }
            notas.Add(string.Format(CultureInfo.InvariantCulture, "{0}={1:F1}", nm, n));
            // The found flag makes the first candidate win when all scores are 0, so mm is
            // returned for an empty file.
            if (!found || n > bestN) { found = true; bestN = n; best = nm; bestS = sc; }
        }
        log.Add($"unidade: {string.Join(", ", notas)} -> {best} (INSUNITS={(G.InsUnits?.ToString() ?? "None")}, portas com folha={radii.Count})");
        nome = best; nota = bestN;
        return bestS;
    }

    // ============================================================================
    // Long lines (>= lmin) crossed in their interior by many other lines:
    // at least 8 crossings and at least GAP_MIN crossings per unit of length.
    // ============================================================================
    public static bool[] CrossingLines(Lin M, double lmin = 12.0)
    {
        var mask = new bool[M.N];
        // ---- lines long enough to count as crossings
        var line = new List<int>();
        // Only lines of at least 0.3 count as crossers, so short ticks and hatch bits do not
        // inflate the count.
        for (int i = 0; i < M.N; i++) if (M.Len[i] >= 0.3) line.Add(i);
        for (int i = 0; i < M.N; i++)
        {
            if (M.Len[i] < lmin) continue;
            double x0 = M.X0[i], y0 = M.Y0[i];
            double dx = (M.X1[i] - x0) / M.Len[i], dy = (M.Y1[i] - y0) / M.Len[i];
            double nx = -dy, ny = dx;  // normal to the line
            int interior = 0;
            foreach (int j in line)
            {
                double ax0 = M.X0[j] - x0, ay0 = M.Y0[j] - y0;
                double ax1 = M.X1[j] - x0, ay1 = M.Y1[j] - y0;
                double n0 = ax0 * nx + ay0 * ny, n1 = ax1 * nx + ay1 * ny;
                // Both ends of the other line must be more than 0.05 off the tested line, so
                // touching or abutting lines are not counted as crossings.
                if (n0 * n1 >= 0 || Math.Min(Math.Abs(n0), Math.Abs(n1)) <= 0.05) continue;
                double q = n0 / (n0 - n1);
                double sp = ax0 * dx + ay0 * dy + q * ((ax1 - ax0) * dx + (ay1 - ay0) * dy);
                // Crossings within 0.05 of either end are ignored, so lines meeting at a corner do
                // not count.
                if (sp > 0.05 && sp < M.Len[i] - 0.05) interior++;
            }
            // Both rules must hold: at least 8 crossings, and a density of at least GAP_MIN per
            // unit of length. For example, a line of 20 with 8 crossings fails when GAP_MIN times
            // 20 is above 8.
            if (interior >= 8 && interior >= GAP_MIN * M.Len[i]) mask[i] = true;
        }
        return mask;
    }

    // ============================================================================
    // Candidate, seed and core pairs by thickness, with a wall score for ranking.
    // ============================================================================
    public static void SelectPairs(Lin M, Pares P, Feat F,
        List<double[]> peaks, List<double[]> peaksExt,
        out bool[] cand, out bool[] seed, out double[] score, out double[] dist, out bool[] core,
        int relaxExtra = 2, double relaxCov = 0.35, double tol = 0.015)
    {
        int n = P.N;
        // distance of each pair's thickness to the nearest peak (9 when there are none);
        // hatched pairs get 0 below
        double[] NearOf(List<double[]> pks)
        {
            var r = new double[n];
            for (int i = 0; i < n; i++)
            {
                if (pks == null || pks.Count == 0) { r[i] = 9; continue; }
                double dd2 = double.PositiveInfinity;
                foreach (var pk in pks) dd2 = Math.Min(dd2, Math.Abs(F.D[i] - pk[0]));
                r[i] = dd2;
            }
            return r;
        }
        dist = NearOf(peaks);
        // Seed = thickness in a trusted standard family (SeedMask) and the thickness is near
        // one of the confirmed standards.
        var thSeed = SeedMask(F);
        var distExt = NearOf(peaksExt ?? peaks);

        cand = new bool[n]; seed = new bool[n]; score = new double[n]; core = new bool[n];
        for (int k = 0; k < n; k++)
        {
            bool hat = F.Hatok[k];
            // Hatched pairs pass the thickness test whatever their distance to a peak.
            bool thinNear = (dist[k] <= tol) || hat;
            seed[k] = thSeed[k] && thinNear;
            // A seed pair is always core, so seeds can never drop out of the candidates.
            core[k] = (thinNear && F.Extra[k] <= relaxExtra && F.Cov[k] >= relaxCov) || (hat && F.Cov[k] >= relaxCov) || seed[k];
            // The extended set uses the optional wider peak list and allows extra lines that sit
            // inside the pair, as long as at most 4 more lie inside than outside.
            bool extended = distExt[k] <= tol && F.Cov[k] >= relaxCov &&
                (F.Extra[k] <= relaxExtra || (F.ExtraOut[k] <= relaxExtra &&
                    (F.Extra[k] - F.ExtraOut[k]) <= 4));
            cand[k] = core[k] || extended;
            // dist is zeroed for hatched pairs only after the masks are built, so it affects the
            // score and the returned dist only.
            if (hat) dist[k] = 0;
            double covK = Math.Min(F.Cov[k], 1.0);
            if (core[k])
                score[k] = (1.0 - 0.18 * Math.Min(F.Extra[k], 3)) * covK * (1.0 - DMAX * Math.Min(dist[k], tol) / tol)
                    + 0.5 * (seed[k] ? 1 : 0);
            else
                score[k] = 0.05 * covK * (1.0 - 0.5 * Math.Min(distExt[k], tol) / tol) / (1.0 + F.ExtraOut[k]);
        }
    }

    // ============================================================================
    // Pairs in rel whose lower face is the upper face of kept pairs (or whose upper face
    // is their lower face) over more than minShare of the pair's span.
    // ============================================================================
    public static bool[] OppositeSideFaces(Pares P, Feat F, bool[] rel, bool[] keepCore, double minShare = 0.35)
    {
        var byLo = new Dictionary<int, List<(double A, double B)>>();
        var byUp = new Dictionary<int, List<(double A, double B)>>();
        for (int i = 0; i < P.N; i++)
        {
            if (!keepCore[i]) continue;
            if (!byLo.TryGetValue(F.Lo[i], out var l0)) byLo[F.Lo[i]] = l0 = new List<(double, double)>();
            l0.Add((P.Tlo[i], P.Thi[i]));
            if (!byUp.TryGetValue(F.Up[i], out var u0)) byUp[F.Up[i]] = u0 = new List<(double, double)>();
            u0.Add((P.Tlo[i], P.Thi[i]));
        }
        var mask = new bool[P.N];
        for (int i = 0; i < P.N; i++)
        {
            if (!rel[i]) continue;
            double A = P.Tlo[i], B = P.Thi[i];
            double span = B - A;
            // A pair's lower face is looked up among kept upper faces and its upper face among
            // kept lower faces, which finds strips on the far side of a shared line.
            foreach (var (side, dict) in new (int, Dictionary<int, List<(double, double)>>)[]
                { (F.Lo[i], byUp), (F.Up[i], byLo) })
            {
                if (!dict.TryGetValue(side, out var onSide) || onSide.Count == 0) continue;
                double ov = 0;
                foreach (var (gA, gB) in onSide) ov += Math.Max(Math.Min(B, gB) - Math.Max(A, gA), 0.0);
                // Overlaps from several kept pairs are summed, so pieces together can pass
                // minShare.
                if (ov > minShare * span) { mask[i] = true; break; }
            }
        }
        return mask;
    }

    public static bool[] ResolveConflicts(Pares P, Feat F, bool[] cand, double[] score, double maxShare = 0.35)
    {
        // Candidates are visited in order of falling score; the stable sort keeps the original
        // index order on ties, so the result is repeatable.
        var idx0 = Tiras.Mascara(cand);
        var neg = new double[idx0.Count];
        for (int k = 0; k < idx0.Count; k++) neg[k] = -score[idx0[k]];
        int[] ordc = Np.ArgsortStable(neg);
        var used = new Dictionary<long, List<(double A, double B)>>();
        var rel = new bool[P.N];
        foreach (int kk in ordc)
        {
            int i = idx0[kk];
            double A = P.Tlo[i], B = P.Thi[i];
            double span = B - A;
            bool free = true;
            // The low bit tags which side of the line the face is on, so a line can bound one pair
            // below and another above without conflict.
            long keyLo = ((long)F.Lo[i] << 1) | 1, keyUp = (long)F.Up[i] << 1;
            foreach (long key in new[] { keyLo, keyUp })
            {
                if (used.TryGetValue(key, out var segs) && segs.Count > 0)
                {
                    double ov = 0;
                    foreach (var (sA, sB) in segs)
                    {
                        double t = Math.Min(B, sB) - Math.Max(A, sA);
                        if (t > 0) ov += t;
                    }
                    // A pair is refused once more than maxShare of its span is already claimed on
                    // either face; kept pairs mark their span on both faces.
                    if (ov > maxShare * span) { free = false; break; }
                }
            }
            if (free)
            {
                rel[i] = true;
                foreach (long key in new[] { keyLo, keyUp })
                {
                    if (!used.TryGetValue(key, out var segs)) used[key] = segs = new List<(double, double)>();
                    segs.Add((A, B));
                }
            }
        }
        return rel;
    }

    // ============================================================================
    // Roll the pair table up into wall strips.
    // ============================================================================
    public static Tiras StripsFromPairs(Lin M, Pares P, Feat F, bool[] sel)
    {
        var idx = Tiras.Mascara(sel);
        int n = idx.Count;
        var S = new Tiras
        {
            N = n,
            FA0x = new double[n], FA0y = new double[n], FA1x = new double[n], FA1y = new double[n],
            FB0x = new double[n], FB0y = new double[n], FB1x = new double[n], FB1y = new double[n],
            A0x = new double[n], A0y = new double[n], A1x = new double[n], A1y = new double[n],
            D = new double[n], Length = new double[n], Theta = new double[n], Cov = new double[n],
            Lo = new int[n], Up = new int[n], Extra = new int[n], ExtraOut = new int[n],
            Hat = new bool[n],
        };
        for (int k = 0; k < n; k++)
        {
            int i = idx[k];
            double th = P.Th[i], cth = Math.Cos(th), sth = Math.Sin(th);
            // The thickness is taken from the pair's offsets, not from the face order, so it is
            // never negative.
            double a = Math.Min(P.Ri[i], P.Rj[i]), b = Math.Max(P.Ri[i], P.Rj[i]);
            double lo = P.Tlo[i], hi = P.Thi[i];
            int lf = F.Lo[i], uf = F.Up[i];
            // t is a fraction along the face line, so lo and hi must share one parameterisation
            // for both faces.
            void PontoNaFace(int f, double t, out double x, out double y)
            {
                x = M.X0[f] + t * (M.X1[f] - M.X0[f]);
                y = M.Y0[f] + t * (M.Y1[f] - M.Y0[f]);
            }
            PontoNaFace(lf, lo, out double flax, out double flay);
            PontoNaFace(lf, hi, out double flbx, out double flby);
            PontoNaFace(uf, lo, out double fuax, out double fuay);
            PontoNaFace(uf, hi, out double fubx, out double fuby);
            S.FA0x[k] = flax; S.FA0y[k] = flay; S.FA1x[k] = flbx; S.FA1y[k] = flby;
            S.FB0x[k] = fuax; S.FB0y[k] = fuay; S.FB1x[k] = fubx; S.FB1y[k] = fuby;
            S.A0x[k] = (flax + fuax) / 2.0; S.A0y[k] = (flay + fuay) / 2.0;
            S.A1x[k] = (flbx + fubx) / 2.0; S.A1y[k] = (flby + fuby) / 2.0;
            S.D[k] = b - a; S.Length[k] = hi - lo; S.Theta[k] = th;
            S.Lo[k] = lf; S.Up[k] = uf;
            S.Cov[k] = F.Cov[i]; S.Extra[k] = F.Extra[i]; S.ExtraOut[k] = F.ExtraOut[i]; S.Hat[k] = F.Hatok[i];
        }
        return S;
    }

    // ============================================================================
    // Group strips whose sampled centre-lines come close to each other into components.
    // ============================================================================
    public static int[] StripComponents(double[] ax0, double[] ay0, double[] ax1, double[] ay1, double[] d,
        out List<long> edges, double radiusExtra = 0.12, double step = 0.25, bool returnEdges = false)
    {
        int n = ax0.Length;
        edges = returnEdges ? new List<long>() : null;
        if (n == 0) return new int[0];
        var allIdx = new List<int>(); for (int i = 0; i < n; i++) allIdx.Add(i);
        Amostra.Eixos(ax0, ay0, ax1, ay1, allIdx, step, out double[] ex, out double[] ey, out int[] owner);
        // The join radius grows with the median thickness, so thicker drawings link strips that
        // are further apart. Example: median 0.2 gives 0.1 + 0.12 + 0.125 = 0.345.
        double r = Np.Median(d) / 2.0 + radiusExtra + step / 2.0;
        var tree = new KdTree(ex, ey);
        var uf = new UniaoDeConjuntos(n);
        HashSet<long> eset = returnEdges ? new HashSet<long>() : null;
        var ball = new List<int>();
        for (int a = 0; a < ex.Length; a++)
        {
            tree.Ball(ex[a], ey[a], r, ball);
            int oa = owner[a];
            foreach (int b in ball)
            {
                // Ball also returns the sample itself and pairs already seen from the other side;
                // b <= a skips both.
                if (b <= a) continue;  // each sample pair once
                int ob = owner[b];
                if (oa == ob) continue;
                uf.Une(oa, ob);
                // The edge key packs the smaller index high and the larger low, so sorted keys
                // follow (min, max) order.
                if (eset != null) eset.Add(((long)Math.Min(oa, ob) << 32) | (uint)Math.Max(oa, ob));
            }
        }
        if (eset != null) { edges.AddRange(eset); edges.Sort(); }  // tuple order: (min, max)
        return uf.Rotulos(out _);
    }
    public static int[] StripComponents(Tiras St, out List<long> edges,
        double radiusExtra = 0.12, double step = 0.25, bool returnEdges = false)
        => StripComponents(St.A0x, St.A0y, St.A1x, St.A1y, St.D, out edges, radiusExtra, step, returnEdges);

    // ============================================================================
    // Openings between collinear strips: two strip ends GAP_MIN..GAP_MAX apart along the
    // same axis, with the same thickness. A door-leaf point near the gap = door; else
    // >= 2 parallel lines of about the gap's length across it = window; else, with vaoNu,
    // a bare opening when it is the nearest one for both ends and no line crosses the gap.
    // ============================================================================
    public static Vaos AchaVaos(double[] a0x, double[] a0y, double[] a1x, double[] a1y, double[] th, double[] dd,
        Lin M, double[] doorX, double[] doorY, KdTree tree, Ctx cx, bool vaoNu = true)
    {
        int n = a0x.Length;
        var V = new Vaos { EvPorta = new bool[n], EvJanela = new bool[n], EvVao = new bool[n] };
        // One strip has no partner, so no opening is possible.
        if (n < 2) return V;
        // line midpoints - the line tree works on them
        var mcx = new double[M.N]; var mcy = new double[M.N];
        for (int i = 0; i < M.N; i++) { mcx[i] = (M.X0[i] + M.X1[i]) / 2.0; mcy[i] = (M.Y0[i] + M.Y1[i]) / 2.0; }
        tree ??= new KdTree(mcx, mcy);

        // both ends of every strip centre-line, with the strip they belong to
        var ex = new double[2 * n]; var ey = new double[2 * n]; var evid = new int[2 * n];
        for (int t = 0; t < n; t++)
        { ex[t] = a0x[t]; ey[t] = a0y[t]; ex[n + t] = a1x[t]; ey[n + t] = a1y[t]; evid[t] = t; evid[n + t] = t; }
        var tree2 = new KdScipy(ex, ey);
        var near = new List<int>();

        // bare gaps, kept for the nearest-pick below
        var cands = new List<(double L, int p, int q, int i, int j, double px, double py,
            double bx, double by, double ux, double uy, double nx, double ny, double dl)>();
        foreach (var (p, q) in tree2.Pares(GAP_MAX))
        {
            int sa = evid[p], sb = evid[q];
            // Both ends of one strip are indexed t and n + t, so evid is needed to spot them.
            if (sa == sb) continue;  // both ends of one strip
            if (Math.Abs(Math.Sin(th[sa] - th[sb])) > 0.035) continue;  // parallel strips
            if (Math.Abs(dd[sa] - dd[sb]) > 0.03) continue;  // same thickness
            double px = ex[p], py = ey[p], bx = ex[q], by = ey[q];
            double L = Np.Hypot(bx - px, by - py);
            if (L < GAP_MIN) continue;
            double ux = Math.Cos(th[sa]), uy = Math.Sin(th[sa]), nx = -uy, ny = ux;
            double Lx = bx - px, Ly = by - py;
            if (Math.Abs(Lx * nx + Ly * ny) > 0.05) continue;  // ends on the same axis
            if (Math.Abs(Lx * ux + Ly * uy) < GAP_MIN) continue;
            // The gap direction must also follow the wall angle, which rules out offset parallel
            // strips that only barely pass the 0.05 test.
            if (Math.Abs(Math.Sin(th[sa] - Math.Atan2(Ly, Lx))) > 0.03) continue;
            double mxa = (a0x[sa] + a1x[sa]) / 2.0, mya = (a0y[sa] + a1y[sa]) / 2.0;
            double mxb = (a0x[sb] + a1x[sb]) / 2.0, myb = (a0y[sb] + a1y[sb]) / 2.0;
            // each end must be its strip's end that faces the gap
            if (((px - mxa) * ux + (py - mya) * uy) * (Lx * ux + Ly * uy) < 0) continue;
            if (((bx - mxb) * ux + (by - myb) * uy) * ((px - bx) * ux + (py - by) * uy) < 0) continue;
            double gmx = (px + bx) / 2.0, gmy = (py + by) / 2.0;
            // window lines: parallel to the wall, inside its thickness, about as long as the gap
            tree.Ball(gmx, gmy, L / 2.0 + 0.3, near);
            int janela = 0;
            foreach (int k in near)
            {
                double dth = Math.Abs(Np.PyMod(M.Th[k] - th[sa] + Math.PI / 2, Math.PI) - Math.PI / 2);
                double across = Math.Abs((mcx[k] - gmx) * nx + (mcy[k] - gmy) * ny);
                double along = Math.Abs((mcx[k] - gmx) * ux + (mcy[k] - gmy) * uy);
                // A window line must be nearly parallel (under 2 degrees), within half the
                // thickness plus 0.06 of the axis, and between DMAX times and L plus GAP_MIN of
                // length.
                if (dth < Np.Rad(2) && across <= dd[sa] / 2.0 + 0.06 && along < L / 2.0
                    && M.Len[k] >= DMAX * L && M.Len[k] <= L + GAP_MIN)
                    janela++;
            }
            bool porta = false;
            for (int k = 0; k < doorX.Length; k++)
                if (Np.Hypot(doorX[k] - gmx, doorY[k] - gmy) <= L / 2.0 + 0.3) { porta = true; break; }
            string tipo;
            // A door takes precedence over a window when both kinds of evidence are present.
            if (porta) { tipo = "porta"; V.EvPorta[sa] = V.EvPorta[sb] = true; }
            else if (janela >= 2) { tipo = "janela"; V.EvJanela[sa] = V.EvJanela[sb] = true; }
            else
            {
                if (vaoNu) cands.Add((L, p, q, sa, sb, px, py, bx, by, ux, uy, nx, ny, dd[sa]));
                continue;
            }
            V.Spans.Add((tipo, px, py, bx, by, sa, sb));
        }
        // nearest bare gap for every end (the first one wins ties)
        var bested = new Dictionary<int, int>();
        for (int c = 0; c < cands.Count; c++)
        {
            var cc = cands[c];
            foreach (int ep in new[] { cc.p, cc.q })
                if (!bested.ContainsKey(ep) || cc.L < cands[bested[ep]].L)
                    bested[ep] = c;
        }
        IndiceSeg cx2 = null;
        for (int c = 0; c < cands.Count; c++)
        {
            var cc = cands[c];
            // A bare gap is kept only if it is the nearest for both of its ends, so each end gets
            // at most one bare opening.
            if (bested[cc.p] != c || bested[cc.q] != c) continue;
            // any line crossing the gap = no opening
            cx2 ??= cx.IndiceDe(M);
            // The test box is shrunk by 0.03 at each end and 0.010 per side so that lines at the
            // strip ends and faces do not count as crossing; the half-width is never below 0.02.
            double halfW = Math.Max(cc.dl / 2.0 - 0.010, 0.02), halfL = 0.5 * cc.L - 0.03;
            double gx = (cc.px + cc.bx) / 2.0, gy = (cc.py + cc.by) / 2.0;
            var lx = new double[]{ -halfL, halfL, halfL, -halfL };
            var ly = new double[]{ -halfW, -halfW, halfW, halfW };
            var qx = new double[4]; var qy = new double[4];
            for (int h = 0; h < 4; h++)
            { qx[h] = gx + cc.ux * lx[h] + cc.nx * ly[h]; qy[h] = gy + cc.uy * lx[h] + cc.ny * ly[h]; }
            if (cx2.AlgumaCruza(qx, qy)) continue;
            V.EvVao[cc.i] = V.EvVao[cc.j] = true;
            V.Spans.Add(("vao", cc.px, cc.py, cc.bx, cc.by, cc.i, cc.j));
        }
        return V;
    }

    // ---------------- dominant wall direction and its balance ----------------
    // phi: middle of the 1-degree bin with the most length (3-bin smoothed, modulo 180);
    // bal: length within 12 degrees of phi against length within 12 degrees of phi + 90.
    private static void NormAngleBalance(double[] theta, double[] length, out double phi, out double bal)
    {
        int n = theta.Length;
        var t = new double[n]; var hist = new double[180];
        for (int i = 0; i < n; i++)
        {
            t[i] = Np.PyMod(Np.Deg(theta[i]), 180.0);
            int d = (int)Math.Floor(t[i]);
            d = ((d % 180) + 180) % 180;
            hist[d] += length[i];
        }
        var smooth = new double[180];
        // Bins wrap at 180, so walls near 0 and 179 degrees fall in one peak.
        for (int a = 0; a < 180; a++) smooth[a] = hist[a] + hist[(a + 179) % 180] + hist[(a + 1) % 180];
        int best = 0;
        for (int a = 1; a < 180; a++) if (smooth[a] > smooth[best]) best = a;
        phi = best + 0.5;
        var d0 = new List<double>(); var d90 = new List<double>();
        for (int i = 0; i < n; i++)
        {
            double d = Np.PyMod(t[i] - phi + 90.0, 180.0) - 90.0;
            if (Math.Abs(d) <= 12.0) d0.Add(length[i]);
            if (Math.Abs(Math.Abs(d) - 90.0) <= 12.0) d90.Add(length[i]);
        }
        double raw0 = Np.Sum(d0.ToArray()), raw90 = Np.Sum(d90.ToArray());
        // bal is 1 when both directions carry equal length and 0 when one is missing; the 1e-9
        // floor avoids dividing by zero when neither carries any.
        bal = Math.Min(raw0, raw90) / Math.Max(Math.Max(raw0, raw90), 1e-9);
    }

    // A door-leaf swing: the radius falls in the range doorR and the sweep is about a quarter turn.
    private static bool EhPorta(double r, double a0, double a1, double[] doorR)
    {
        double da = Np.PyMod(a1 - a0, 360);
        // doorR holds the lower and upper radius; the sweep may be 75 to 105 degrees.
        return r >= doorR[0] && r <= doorR[1] && Math.Abs(da - 90.0) < 15;
    }
}
