/*
 * Labels repeated geometry as pattern zones and rooms, and derives per-wall-side signals in
 * metres. ZonasDePadrao tags each parallel series by its period, line length and line count, and
 * marks crossing, nearly perpendicular series as grade. Comodos builds faces from extended wall
 * axes, closed openings and door leaves, then tags groups of same-size doorless faces that sit at
 * a regular step. LadosEmComodo probes points beside each wall against those faces, so it needs
 * Comodos' rooms first. Tipicidade, Otsu and Encostados are separate scoring helpers: closeness of
 * thickness to modal peaks, a weighted threshold, and the wall each side rests against.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes;
    /// <summary>Port fiel de cotas_parede_v5.py: procedimentos paralelos (§6.3), cômodos (§6.4),
    /// larguras percebidas e escolha (§6.5-6.6). Resultado em metros.</summary>
    internal static partial class Motor
    {
        /// <summary>§6.3 em v5: rotula cada série paralela (hachura, escada, grade, vaga);
        /// séries que se cruzam quase perpendicularmente formam grade.</summary>
        private static List<Serie> ZonasDePadrao(Lin M, List<string> log)
        {
            var series = SeriesParalelas(M);
            if (series.Count == 0) return series;
            int A = series.Count;
            var polxs = new double[A][]; var polys = new double[A][]; var areas = new double[A];
            // Each series gets a rectangle with no margin. Its absolute area is kept so that a
            // degenerate series can be skipped as the first member of a pair.
            for (int k = 0; k < A; k++) { Rect(series[k], 0, 0, out polxs[k], out polys[k]); areas[k] = Math.Abs(Geom.AreaAssinada(polxs[k], polys[k])); }
            // séries quase perpendiculares cujas áreas se sobrepõem em pelo menos metade: grade
            var fach = new bool[A];
            for (int i = 0; i < A; i++)
            {
                if (areas[i] <= 0) continue;
                for (int j = i + 1; j < A; j++)
                {
                    // Pairs are dropped cheaply when their bounding boxes are disjoint, then by
                    // angle: |sin Δθ| below 0.95 means more than about 18° away from
                    // perpendicular.
                    if (polxs[i].Max() < polxs[j].Min() || polxs[j].Max() < polxs[i].Min() ||
                        polys[i].Max() < polys[j].Min() || polys[j].Max() < polys[i].Min() ||
                        Math.Abs(Math.Sin(series[i].Theta - series[j].Theta)) < 0.95) continue;
                    // A series whose spread R1−R0 is within DMAX cannot take part in a crossing
                    // grade.
                    if (Math.Min(series[i].R1 - series[i].R0, series[j].R1 - series[j].R0) <= DMAX) continue;   // eco da hachura (§6.3)
                    // The overlap must reach half of the smaller rectangle, and both series are
                    // then flagged. For example, areas 4 and 10 with an intersection of 2.5 meet
                    // the 2.0 bar.
                    if (Geom.AreaIntersecaoConvexa(polxs[i], polys[i], polxs[j], polys[j]) >= 0.5 * Math.Min(areas[i], areas[j])) fach[i] = fach[j] = true;
                }
            }
            int escada = 0, grade = 0, vaga = 0;
            for (int i = 0; i < A; i++)
            {
                var s = series[i]; double p = s.Periodo, lW = s.Comp; int nl = s.NLin;
                // The tests run in priority order: hatch, crossing grade, stair, long-line grade,
                // parking bay. The first match sets Tipo, and each type gets its own Rect margins.
                if (s.R1 - s.R0 <= DMAX) { s.Tipo = "hachura"; continue; }                                  // v82: eco da hachura atravessado
                if (fach[i]) { Rect(s, 0.1, 0.1, out s.ZX, out s.ZY); s.Tipo = "grade"; grade++; continue; }
                // A stair needs thin lines with a period of 0.15–0.4. For example, period 0.25,
                // line length 1.0 and 5 lines qualify; short lines of 0.3–0.5 need at least 6.
                if (s.Fino && 0.15 <= p && p <= 0.4 && ((0.5 <= lW && lW <= 3.2 && nl >= 4) || (0.3 <= lW && lW < 0.5 && nl >= 6)))
                { Rect(s, 0.25, 0.45, out s.ZX, out s.ZY); s.Tipo = "escada"; escada++; continue; }          // v43
                // Long thin lines (≥3) that are densely repeated (period ≤1.6, ≥5 lines, spread
                // ≥1.5) count as grade even without a crossing series.
                if (s.Fino && lW >= 3.0 && p <= 1.6 && nl >= 5 && s.R1 - s.R0 >= 1.5) { Rect(s, 0.10, 0.10, out s.ZX, out s.ZY); s.Tipo = "grade"; grade++; continue; }
                // Non-thin lines with a 2.1–3.3 period and 3.8–6.5 length match parking bays. The
                // same ranges appear in the room tagging below.
                if (!s.Fino && 2.1 <= p && p <= 3.3 && 3.8 <= lW && lW <= 6.5 && nl >= 4) { Rect(s, CLASS_MIN_CORNER, CLASS_MIN_CORNER, out s.ZX, out s.ZY); s.Tipo = "vaga"; vaga++; continue; }
                s.Tipo = null;                                                                               // minoritário: a varredura escolhe
            }
            log.Add($"v5 series: {A} (escada {escada}, grade {grade}, vaga {vaga})");
            return series;
        }

        /// <summary>Faces da partição interna (portas e aberturas fechadas) e sua serialidade (v23).</summary>
        private static List<Comodo> Comodos(double[] ax0, double[] ay0, double[] ax1, double[] ay1, double[] dd, List<double[]> spansOpen, List<double[]> doorArcs, List<string> log)
        {
            int nW = ax0.Length;
            if (nW == 0) return new List<Comodo>();
            var segs = new List<double[]>();
            for (int i = 0; i < nW; i++)
            {
                double dx = ax1[i] - ax0[i], dy = ay1[i] - ay0[i], L = Np.Hypot(dx, dy);
                // A zero-length axis has no direction to extend along, so it is dropped before it
                // can divide by L.
                if (L < 1e-6) continue;                                                    // L-POL2 (v67)
                // Each axis is pushed past both ends by half its thickness plus 0.3 so that
                // meeting walls cross rather than stop short. For example, a 4 m axis with
                // thickness 0.2 becomes a 4.8 m segment.
                double px = dx / L * (dd[i] / 2 + 0.3), py = dy / L * (dd[i] / 2 + 0.3);
                segs.Add(new double[] { ax0[i] - px, ay0[i] - py, ax1[i] + px, ay1[i] + py });
            }
            // Open spans are lengthened by 0.1 at each end so they close the gap between the walls
            // they bridge.
            foreach (var s in spansOpen) { double dx = s[2] - s[0], dy = s[3] - s[1], L = Np.Hypot(dx, dy); if (L > 1e-6) segs.Add(new double[] { s[0] - dx / L * 0.1, s[1] - dy / L * 0.1, s[2] + dx / L * 0.1, s[3] + dy / L * 0.1 }); }
            foreach (var a in doorArcs)
                foreach (double t in new[] { a[3], a[4] })
                {
                    double cx = Math.Cos(Np.Rad(t)), cy = Math.Sin(Np.Rad(t));
                    segs.Add(new[] { a[0] - 0.1 * cx, a[1] - 0.1 * cy, a[0] + (a[2] + OVMIN) * cx, a[1] + (a[2] + OVMIN) * cy });
                }
            // Above 60000 segments polygonizing is skipped entirely, and no rooms are returned.
            if (segs.Count > 60000) { log.Add("v5 comodos: grafo grande demais, pulado"); return new List<Comodo>(); }
            var faces = Geom.Polygonize(segs);
            var rooms = new List<Comodo>();
            foreach (var P in faces)
            {
                // Only faces of 1.2–400 in area are kept as rooms.
                double ar = P.Area; if (ar < 1.2 || ar > 400) continue;
                // comp is 4πA/P², which is 1 for a circle. A 1×40 strip gives 502.7/6724 ≈ 0.075
                // and is rejected below.
                double per = P.Perimetro, comp = 4 * Math.PI * ar / (per * per);
                P.RetanguloMinimo(out double d0, out double d1);
                if (Math.Min(d0, d1) < DMAX || comp < 0.1) continue;
                // A room is open when a span runs within 0.15 outside it or a hinge lies within
                // 0.35 outside it.
                bool aberto = spansOpen.Any(s => P.DistExteriorSeg(s[0], s[1], s[2], s[3]) < 0.15) || doorArcs.Any(a => P.DistExteriorPonto(a[0], a[1]) < 0.35);
                bool porta = doorArcs.Any(a => P.Dist(a[0], a[1]) < 0.35);
                rooms.Add(new Comodo { P = P, Area = ar, Aberto = aberto, D0 = Math.Min(d0, d1), D1 = Math.Max(d0, d1), Porta = porta });
            }
            var serial = new HashSet<int>();                                                // v23: serialidade por cômodos
            for (int i0 = 0; i0 < rooms.Count; i0++)
            {
                // Rooms with a door neither seed a group nor join one. A room already grouped does
                // not seed again.
                if (serial.Contains(i0) || rooms[i0].Porta) continue;
                var grupo = new List<int>();
                // Sizes must match within 6% plus 0.05 on each dimension. For example, D0 = 2.5
                // allows 2.3–2.7. The seed always matches itself.
                for (int j = 0; j < rooms.Count; j++) { var r = rooms[j]; if (!r.Porta && Math.Abs(r.D0 - rooms[i0].D0) <= 0.06 * rooms[i0].D0 + 0.05 && Math.Abs(r.D1 - rooms[i0].D1) <= 0.06 * rooms[i0].D1 + 0.05) grupo.Add(j); }
                if (grupo.Count < 4) continue;
                // The centroids' covariance gives the principal axis: the larger eigenvalue λ,
                // with eigenvector (λ−Syy, Sxy).
                double mx = grupo.Average(j => rooms[j].P.Cx), my = grupo.Average(j => rooms[j].P.Cy);
                double Sxx = 0, Sxy = 0, Syy = 0;
                foreach (int j in grupo) { double rx = rooms[j].P.Cx - mx, ry = rooms[j].P.Cy - my; Sxx += rx * rx; Sxy += rx * ry; Syy += ry * ry; }
                double tr = Sxx + Syy, det = Sxx * Syy - Sxy * Sxy;
                double lam = tr / 2 + Math.Sqrt(Math.Max(tr * tr / 4 - det, 0.0));
                double vx, vy;
                // When Sxy is about zero the matrix is diagonal, so the axis with the larger
                // spread is used instead.
                if (Math.Abs(Sxy) > 1e-300) { vx = lam - Syy; vy = Sxy; } else if (Sxx >= Syy) { vx = 1; vy = 0; } else { vx = 0; vy = 1; }
                double vn = Np.Hypot(vx, vy); vx /= vn; vy /= vn;
                var proj = grupo.Select(j => (rooms[j].P.Cx - mx) * vx + (rooms[j].P.Cy - my) * vy).OrderBy(z => z).ToArray();
                bool passo = false;
                if (proj.Length > 1)
                {
                    var deltas = new double[proj.Length - 1];
                    for (int t = 0; t < deltas.Length; t++) deltas[t] = proj[t + 1] - proj[t];
                    double mid = Np.Median(deltas); int T = 0;
                    // A gap counts as regular if it is within 0.1 plus 10% of the median gap, or
                    // below 0.3 (rooms side by side across the axis). For example, projections 0,
                    // 2.5, 5.0, 7.6 give gaps 2.5, 2.5, 2.6 and a tolerance of 0.35, so 3/3 ≥ 0.7.
                    foreach (double d in deltas) if (Math.Abs(d - mid) <= 0.1 + 0.1 * Math.Abs(mid) || d < 0.3) T++;
                    passo = (double)T / deltas.Length >= 0.7;
                }
                if (passo)
                {
                    // The tag comes from the seed's dimensions only and is written to every room
                    // in the group, overwriting any earlier tag.
                    string tag = (2.1 <= rooms[i0].D0 && rooms[i0].D0 <= 3.3 && 3.8 <= rooms[i0].D1 && rooms[i0].D1 <= 6.5) ? "vaga" : "grade";
                    foreach (int j in grupo) { rooms[j].Serie = tag; serial.Add(j); }
                }
            }
            log.Add($"v5 comodos: {rooms.Count} faces, {rooms.Count(c => c.Aberto)} com porta/janela, {rooms.Count(c => c.Serie != null)} repetidos sem porta (baia/celula)");
            return rooms;
        }

        /// <summary>Para cada lado da parede, quais cômodos (faces da partição interna) o
        /// atravessam a ~12 cm da face (port da v8 por shapely.contains).</summary>
        private static void LadosEmComodo(double[] ax0, double[] ay0, double[] ax1, double[] ay1, double[] dd,
            List<Comodo> rooms, out bool[] ab, out bool[] fe, out int[] nl, out double[] amin, out bool[] mesmo, out string[] rep)
        {
            int nW = ax0.Length;
            // amin starts at infinity, so a side with no room leaves it unchanged.
            ab = new bool[nW]; fe = new bool[nW]; nl = new int[nW]; amin = Enumerable.Repeat(double.PositiveInfinity, nW).ToArray();
            mesmo = new bool[nW]; rep = new string[nW];
            if (rooms.Count == 0) return;
            // Probe stations lie between 15% and 85% of the length, avoiding the ends, where
            // neighbouring rooms meet.
            double[] ss = Linspace(0.15, 0.85, 5);
            for (int i = 0; i < nW; i++)
            {
                double dx = ax1[i] - ax0[i], dy = ay1[i] - ay0[i], L = Np.Hypot(dx, dy);
                if (L < 1e-6) continue;                                                    // L-POL2 (v67)
                double ux = dx / L, uy = dy / L, nx = -(dy / L), ny = ux;
                var lados = new List<HashSet<int>>();
                foreach (int sg in new[] { 1, -1 })
                {
                    var hits = new Dictionary<int, int>(); var ordem = new List<int>();
                    foreach (double s in ss)
                    {
                        // Each probe sits half the thickness plus OVMIN off the axis, on side sg,
                        // just beyond the wall face.
                        double x = ax0[i] + dx * s + sg * nx * (dd[i] / 2 + OVMIN), y = ay0[i] + dy * s + sg * ny * (dd[i] / 2 + OVMIN);
                        for (int k = 0; k < rooms.Count; k++) if (rooms[k].P.Contem(x, y)) { if (!hits.ContainsKey(k)) { hits[k] = 0; ordem.Add(k); } hits[k]++; }
                    }
                    // A room must contain at least 3 of the 5 probes to count as lying along this
                    // side.
                    var idxs = ordem.Where(j => hits[j] >= 3).ToList();
                    lados.Add(new HashSet<int>(idxs));
                    // When every room hit is part of a repeated series, the side records that tag
                    // and is not counted in nl.
                    if (idxs.Count > 0 && idxs.All(j => rooms[j].Serie != null)) { rep[i] = rooms[idxs[0]].Serie; continue; }
                    if (idxs.Count > 0)
                    {
                        nl[i]++;
                        // ab is set by any open room, and fe by a closed room of at most 60. amin
                        // keeps the smallest area met on either side.
                        foreach (int j in idxs) { if (rooms[j].Aberto) ab[i] = true; else if (rooms[j].Area <= 60) fe[i] = true; amin[i] = Math.Min(amin[i], rooms[j].Area); }
                    }
                }
                // A nonempty identical room set on both sides means the wall lies inside a single
                // room.
                if (lados.Count == 2 && lados[0].Count > 0 && lados[0].SetEquals(lados[1])) mesmo[i] = true;   // mesmo cômodo dos dois lados (v30)
                // The series tag is kept only if no side found an ordinary room.
                if (rep[i] != null && nl[i] > 0) rep[i] = null;
            }
        }

        /// <summary>Tipicidade de dimensão (v41): proximidade a picos modais (σ=0,012),
        /// normalizada pelo peso do maior pico.</summary>
        private static double[] Tipicidade(double[] dd, List<double[]> peaks, double sig = 0.012)
        {
            var t = new double[dd.Length];
            // Without peaks every value gets a neutral 0.5.
            if (peaks.Count == 0) { for (int i = 0; i < t.Length; i++) t[i] = 0.5; return t; }
            double pmax = peaks.Max(p => p[1]);
            for (int i = 0; i < dd.Length; i++)
            {
                double s = 0;
                // This is a Gaussian-weighted sum over peaks. With peaks (0.15, w10) and (0.20,
                // w4), a thickness of 0.162 (one σ off) gives about 10·e^−0.5 ≈ 6.07, so 0.61
                // after dividing by 10.
                foreach (var kv in peaks) s += kv[1] * Math.Exp(-(dd[i] - kv[0]) * (dd[i] - kv[0]) / (2 * sig * sig));
                // Nearby peaks can push the sum past the largest peak's weight, hence the clip.
                t[i] = Np.Clip01(s / pmax);
            }
            return t;
        }

        /// <summary>Threshold de Otsu (variância interclasse maximizada) sobre uma
        /// coleção ponderada de scores, procurado em [0,2; 0,8]. Retorna o
        /// score que bipartitiona a massa entre <i>baixo</i> e <i>alto</i>
        /// maximizando a variância interclasse.
        /// </summary>
        private static double Otsu(double[] p, double[] w)
        {
            // Fewer than four scores is too little to split, so 0.5 is returned.
            if (p.Length < 4) return 0.5;
            // The midpoint of the grid is the fallback when no threshold leaves weight on both
            // sides.
            double best = -1, bestT = (CLASS_MIN_CORNER + 0.8) / 2;
            var grid = Linspace(CLASS_MIN_CORNER, 0.8, 61);
            for (int g = 0; g < 61; g++)
            {
                double t = grid[g];
                var lw = new List<double>(); var hw = new List<double>();
                var lws = new List<double>(); var hws = new List<double>();
                for (int i = 0; i < p.Length; i++) { if (p[i] < t) { lw.Add(w[i]); lws.Add(p[i] * w[i]); } else { hw.Add(w[i]); hws.Add(p[i] * w[i]); } }
                double wl = Np.Sum(lw.ToArray()), wh = Np.Sum(hw.ToArray());
                if (wl <= 0 || wh <= 0) continue;
                double ml = Np.Sum(lws.ToArray()) / wl, mh = Np.Sum(hws.ToArray()) / wh;
                // This is the between-class variance without dividing by the total weight². The
                // total is the same for every t, so the ranking is unchanged.
                double var = wl * wh * (ml - mh) * (ml - mh);
                // The strict comparison keeps the lowest threshold among ties.
                if (var > best) { best = var; bestT = t; }
            }
            return bestT;
        }

        /// <summary>Para cada lado, âncora por colagem geométrica (v16):
        /// maior interseção colinear, confiável se ≥ 60% do lado.</summary>
        private static int[] Encostados(double[] ax0, double[] ay0, double[] ax1, double[] ay1, double[] dd, double[] th)
        {
            // -1 marks a side with no anchor.
            int nW = ax0.Length; var anc = Enumerable.Repeat(-1, nW).ToArray();
            if (nW < 2) return anc;
            var mx = new double[nW]; var my = new double[nW]; var ln = new double[nW];
            for (int i = 0; i < nW; i++) { mx[i] = (ax0[i] + ax1[i]) / 2; my[i] = (ay0[i] + ay1[i]) / 2; ln[i] = Np.Hypot(ax1[i] - ax0[i], ay1[i] - ay0[i]); }
            var kd = new KdScipy(mx, my);
            for (int i = 0; i < nW; i++)
            {
                double L0 = Math.Max(ln[i], 1e-9);
                double ux = (ax1[i] - ax0[i]) / L0, uy = (ay1[i] - ay0[i]) / L0, nx = -uy, ny = ux;
                var cand = new List<(double lo, double hi, int q)>();
                // Candidates are walls whose midpoints lie within half this length plus 3.
                foreach (int q in kd.Bola(mx[i], my[i], ln[i] / 2 + 3))
                {
                    if (q == i) continue;
                    // Only walls parallel within |sin| ≤ 0.03 (about 1.7°) qualify.
                    if (Math.Abs(Math.Sin(th[i] - th[q])) > 0.03) continue;
                    // The midpoints' offset along the normal must equal the mean thickness within
                    // 0.025, so the faces touch. For example, thicknesses 0.15 and 0.20 need
                    // 0.15–0.20.
                    if (Math.Abs(Math.Abs((mx[q] - mx[i]) * nx + (my[q] - my[i]) * ny) - (dd[i] + dd[q]) / 2) > 0.025) continue;
                    double a = 0, b = (ax1[i] - ax0[i]) * ux + (ay1[i] - ay0[i]) * uy;
                    double lo = Math.Min(a, b), hi = Math.Max(a, b);
                    // q's endpoints are projected onto i's axis, where i spans [0, L], and only a
                    // positive overlap is kept.
                    double c0 = (ax0[q] - ax0[i]) * ux + (ay0[q] - ay0[i]) * uy, c1 = (ax1[q] - ax0[i]) * ux + (ay1[q] - ay0[i]) * uy;
                    double l2 = Math.Min(c0, c1), h2 = Math.Max(c0, c1);
                    if (Math.Min(hi, h2) - Math.Max(lo, l2) > 0) cand.Add((Math.Max(lo, l2), Math.Min(hi, h2), q));
                }
                if (cand.Count == 0) continue;
                double cob = 0, pos = -1e18;
                // Sweeping the intervals sorted by start gives the union length, so overlaps
                // between candidates are not counted twice.
                foreach (var c in cand.OrderBy(c => c.lo).ThenBy(c => c.hi).ThenBy(c => c.q))
                { double lok = Math.Max(c.lo, pos); if (c.hi > lok) { cob += c.hi - lok; pos = c.hi; } }
                // For example, a 5 m wall with overlaps [0,2] and [1.5,3.5] has a union of 3.5 ≥ 3
                // and is anchored.
                if (cob < 0.6 * ln[i]) continue;
                var best = cand[0];
                // The anchor is the single longest overlap, the first one on ties, even if it
                // alone covers less than 60%.
                foreach (var c in cand) if (c.hi - c.lo > best.hi - best.lo) best = c;
                anc[i] = best.q;
            }
            return anc;
        }
    }
