/*
 * Turns a loose set of 2D segments, each an array x0,y0,x1,y1, into polygons with holes.
 * Polygonize splits every segment where it meets another (NodaFlutuante). NodagemValida then
 * checks that the pieces touch only at shared endpoints; if not, the split is redone with
 * tolerance snapping (NodaSnap). The pieces become a graph whose vertices are exact coordinate
 * pairs: dangling edges are pruned, Faces walks the faces of the embedding, and Minimos cuts each
 * walk into simple cycles. Cycles are sorted by the sign of Geom.AreaAssinada into outer rings and
 * holes, and each hole is attached to an enclosing ring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes
{
    internal static class PoligonizaGeos
    {
        // Instrumentacao (vazia em execucao normal): nodagem patologica =>
        // todas as arestas na diagonal; e quantas vezes o caminho robusto foi usado.
        public static List<double[]> DiagArestas;
        /// <summary>
        /// Both fields are static and are only appended to or incremented here, so a caller wanting
        /// per-call figures must reset them itself.
        /// </summary>
        public static int Recusas;

        private static int Sign(double v) { return v > 0 ? 1 : v < 0 ? -1 : 0; }

        // Sinal exato do determinante de orientacao (toda conversao decimal->
        // binario e' exata; ordena na aritmetica inteira de BigInteger).
        public static int Orient(double p1x, double p1y, double p2x, double p2y,
            double qx, double qy)
        {
            // The result is the sign of the orientation determinant; a and b are its two products
            // and c is their difference.
            double a = (p1x - qx) * (p2y - qy), b = (p1y - qy) * (p2x - qx), c = a - b;
            double detsum;
            // If a and b differ in sign, or a is zero, the subtraction cannot cancel, so the
            // floating sign of c is returned directly.
            if (a > 0) { if (b <= 0) return Sign(c); detsum = a + b; }
            else if (a < 0) { if (b >= 0) return Sign(c); detsum = -a - b; }
            else return Sign(c);
            // The error bound is relative to detsum = |a|+|b|. For example, a = 1 and b =
            // 0.9999999999999999 give err ≈ 2e-15 but c ≈ 1.1e-16, so the exact path is taken.
            double err = 1e-15 * detsum;
            if (c >= err || -c >= err) return Sign(c);
            return OrientExata(p1x, p1y, p2x, p2y, qx, qy);
        }

        // double = (-1)^S . M . 2^E (exato)
        private static void Decompoe(double v, out BigInteger m, out int e)
        {
            long bits = BitConverter.DoubleToInt64Bits(v);
            bool neg = bits < 0;
            int ex = (int)((bits >> 52) & 0x7FF);
            long frac = bits & 0xFFFFFFFFFFFFFL;
            // A zero exponent field means zero or a subnormal, read with exponent 1 and no hidden
            // bit; otherwise the implicit leading 1 at bit 52 is restored.
            if (ex == 0) ex = 1; else frac |= (1L << 52);
            // 1075 is the bias 1023 plus the 52 fraction bits, so v == m * 2^e with integer m: 1.0
            // gives m = 2^52, e = -52.
            e = ex - 1075;
            m = neg ? -(new BigInteger(frac)) : new BigInteger(frac);
        }

        /// <summary>
        /// Computes Orient's sign exactly. The cross product (p2-p1) x (q-p2) has the same sign as
        /// Orient's determinant, and it is evaluated on integer mantissas that share one power of
        /// two.
        /// </summary>
        private static int OrientExata(double p1x, double p1y, double p2x, double p2y,
            double qx, double qy)
        {
            double[] v = { p1x, p1y, p2x, p2y, qx, qy };
            var ms = new BigInteger[6]; var es = new int[6];
            int min = int.MaxValue;
            for (int k = 0; k < 6; k++)
            {
                Decompoe(v[k], out ms[k], out es[k]);
                // The common scale is the smallest exponent among the nonzero values; zeros do not
                // take part.
                if (!ms[k].IsZero && es[k] < min) min = es[k];
            }
            // All six coordinates are zero, so the points coincide and the orientation is 0.
            if (min == int.MaxValue) return 0;
            // Aligns every mantissa to scale 2^min: 1.5 (m = 3·2^51, e = -52) and 0.25 (m = 2^52,
            // e = -54) give min = -54, and 1.5's mantissa shifts left by 2.
            for (int k = 0; k < 6; k++) ms[k] <<= es[k] - min;
            BigInteger ax = ms[2] - ms[0], ay = ms[3] - ms[1];
            BigInteger bx = ms[4] - ms[2], by = ms[5] - ms[3];
            return (ax * by - ay * bx).Sign;
        }

        /// <summary>
        /// Inclusive bounding-box test of q against p1-p2. For a point already known to be
        /// collinear, this amounts to lying on the segment.
        /// </summary>
        private static bool EnvInter(double p1x, double p1y, double p2x, double p2y,
            double qx, double qy) =>
            qx >= Math.Min(p1x, p2x) && qx <= Math.Max(p1x, p2x)
            && qy >= Math.Min(p1y, p2y) && qy <= Math.Max(p1y, p2y);

        private static double DistPontoSeg(double px, double py, double ax, double ay,
            double bx, double by)
        {
            if (ax == bx && ay == by) return Np.Hypot(px - ax, py - ay);
            double ld2 = (bx - ax) * (bx - ax) + (by - ay) * (by - ay);
            // t is the projection parameter of P onto AB. At or below 0 the nearest point is A; at
            // or above 1 it is B.
            double t = ((px - ax) * (bx - ax) + (py - ay) * (by - ay)) / ld2;
            if (t <= 0) return Np.Hypot(px - ax, py - ay);
            if (t >= 1) return Np.Hypot(px - bx, py - by);
            // |cross| / ld2 * sqrt(ld2) is |cross| / length. For P(1,1), A(0,0), B(2,0): t = 0.5,
            // cross = -2, giving 2/4*2 = 1.
            return Math.Abs(((ay - py) * (bx - ax) - (ax - px) * (by - ay)) / ld2) * Math.Sqrt(ld2);
        }

        /// <summary>
        /// Among the four endpoints, returns the one nearest the other segment. The strict &lt;
        /// keeps the earlier candidate on ties, in the order p start, p end, q start, q end.
        /// </summary>
        private static (double x, double y) NearestEndpoint(double[] p, double[] q)
        {
            double bx = p[0], by = p[1],
                d = DistPontoSeg(p[0], p[1], q[0], q[1], q[2], q[3]),
                d2 = DistPontoSeg(p[2], p[3], q[0], q[1], q[2], q[3]);
            if (d2 < d) { d = d2; bx = p[2]; by = p[3]; }
            d2 = DistPontoSeg(q[0], q[1], p[0], p[1], p[2], p[3]);
            if (d2 < d) { d = d2; bx = q[0]; by = q[1]; }
            d2 = DistPontoSeg(q[2], q[3], p[0], p[1], p[2], p[3]);
            if (d2 < d) { d = d2; bx = q[2]; by = q[3]; }
            return (bx, by);
        }

        /// <summary>
        /// l is the shared denominator, zero for parallel lines. x comes from p's parametrization
        /// with t, and y from q's with t2.
        /// </summary>
        private static (double x, double y)? IntersecaoDD(double[] p, double[] q)
        {
            var px = new DD(p[0], 0); var py = new DD(p[1], 0);
            var px2 = new DD(p[2], 0); var py2 = new DD(p[3], 0);
            var qx = new DD(q[0], 0); var qy = new DD(q[1], 0);
            var qx2 = new DD(q[2], 0); var qy2 = new DD(q[3], 0);
            var l = (qy2 - qy) * (px2 - px) - (qx2 - qx) * (py2 - py);
            var t = ((qx2 - qx) * (py - qy) - (qy2 - qy) * (px - qx)) / l;
            double xint = (px + (px2 - px) * t).Valor;
            var t2 = ((px2 - px) * (py - qy) - (py2 - py) * (px - qx)) / l;
            double yint = (qy + (qy2 - qy) * t2).Valor;
            // A non-finite coordinate returns null, so Intersecta falls back to an endpoint.
            if (double.IsNaN(xint) || double.IsInfinity(xint) || double.IsNaN(yint) || double.IsInfinity(yint))
                return null;
            return (xint, yint);
        }

        /// <summary>
        /// Writes zero, one or two meeting points of p and q into outp, which is cleared first so
        /// callers can reuse one buffer.
        /// </summary>
        private static void Intersecta(double[] p, double[] q, List<(double, double)> outp)
        {
            outp.Clear();
            // Disjoint bounding boxes cannot meet.
            if (Math.Min(p[0], p[2]) > Math.Max(q[0], q[2]) || Math.Max(p[0], p[2]) < Math.Min(q[0], q[2])
                || Math.Min(p[1], p[3]) > Math.Max(q[1], q[3]) || Math.Max(p[1], p[3]) < Math.Min(q[1], q[3]))
                return;
            int d1 = Orient(p[0], p[1], p[2], p[3], q[0], q[1]);
            int d2 = Orient(p[0], p[1], p[2], p[3], q[2], q[3]);
            // Both q endpoints strictly on the same side of p's line means no contact; d3/d4
            // repeat the test with the roles swapped.
            if ((d1 > 0 && d2 > 0) || (d1 < 0 && d2 < 0)) return;
            int d3 = Orient(q[0], q[1], q[2], q[3], p[0], p[1]);
            int d4 = Orient(q[0], q[1], q[2], q[3], p[2], p[3]);
            if ((d3 > 0 && d4 > 0) || (d3 < 0 && d4 < 0)) return;
            // All four orientations zero means collinear. EnvInter then tells which endpoints lie
            // on the other segment, and the overlap's two ends are returned: p (0,0)-(4,0) with q
            // (1,0)-(3,0) yields (1,0) and (3,0).
            if (d1 == 0 && d2 == 0 && d3 == 0 && d4 == 0)
            {
                bool p1Q = EnvInter(p[0], p[1], p[2], p[3], q[0], q[1]);
                bool p2Q = EnvInter(p[0], p[1], p[2], p[3], q[2], q[3]);
                bool q1P = EnvInter(q[0], q[1], q[2], q[3], p[0], p[1]);
                bool q2P = EnvInter(q[0], q[1], q[2], q[3], p[2], p[3]);
                if (p1Q && p2Q) { outp.Add((q[0], q[1])); outp.Add((q[2], q[3])); }
                else if (q1P && q2P) { outp.Add((p[0], p[1])); outp.Add((p[2], p[3])); }
                else if (p1Q && q1P) { outp.Add((q[0], q[1])); outp.Add((p[0], p[1])); }
                else if (p1Q && q2P) { outp.Add((q[0], q[1])); outp.Add((p[2], p[3])); }
                else if (p2Q && q1P) { outp.Add((q[2], q[3])); outp.Add((p[0], p[1])); }
                else if (p2Q && q2P) { outp.Add((q[2], q[3])); outp.Add((p[2], p[3])); }
                return;
            }
            // Touching case: an exactly shared endpoint is preferred; otherwise the first endpoint
            // whose orientation is zero is reported.
            if (d1 == 0 || d2 == 0 || d3 == 0 || d4 == 0)
            {
                if (p[0] == q[0] && p[1] == q[1]) { outp.Add((p[0], p[1])); return; }
                if (p[0] == q[2] && p[1] == q[3]) { outp.Add((p[0], p[1])); return; }
                if (p[2] == q[0] && p[3] == q[1]) { outp.Add((p[2], p[3])); return; }
                if (p[2] == q[2] && p[3] == q[3]) { outp.Add((p[2], p[3])); return; }
                if (d1 == 0) { outp.Add((q[0], q[1])); return; }
                if (d2 == 0) { outp.Add((q[2], q[3])); return; }
                if (d3 == 0) { outp.Add((p[0], p[1])); return; }
                if (d4 == 0) { outp.Add((p[2], p[3])); }
                return;
            }
            // Proper crossing. A computed point outside either segment's box is replaced by the
            // nearest endpoint, so nodes stay within both boxes.
            var ponto = IntersecaoDD(p, q);
            var xy = ponto ?? NearestEndpoint(p, q);
            if (!EnvInter(p[0], p[1], p[2], p[3], xy.x, xy.y) || !EnvInter(q[0], q[1], q[2], q[3], xy.x, xy.y))
                xy = NearestEndpoint(p, q);
            outp.Add(xy);
        }

        /// <summary>
        /// Grid broad phase: returns every pair i&lt;j whose boxes, each widened by folga, overlap,
        /// encoded as i&lt;&lt;32|j.
        /// </summary>
        private static List<long> Pares(List<double[]> L, double folga)
        {
            int m = L.Count;
            double x0 = L.Min(s => Math.Min(s[0], s[2])) - folga;
            double y0 = L.Min(s => Math.Min(s[1], s[3])) - folga;
            double x1 = L.Max(s => Math.Max(s[0], s[2])) + folga;
            double y1 = L.Max(s => Math.Max(s[1], s[3])) + folga;
            // About 256 cells span the longer side, with a floor of 1e-9 for degenerate extents.
            // For example, an extent of 512 gives h = 2 and W = 257.
            double h = Math.Max(Math.Max(x1 - x0, y1 - y0) / 256.0, 1e-9);
            int W = (int)((x1 - x0) / h) + 1;
            var celulas = new Dictionary<long, List<int>>();
            for (int i = 0; i < m; i++)
            {
                var s = L[i];
                int cx0 = (int)((Math.Min(s[0], s[2]) - folga - x0) / h);
                int cx1 = (int)((Math.Max(s[0], s[2]) + folga - x0) / h);
                int cy0 = (int)((Math.Min(s[1], s[3]) - folga - y0) / h);
                int cy1 = (int)((Math.Max(s[1], s[3]) + folga - y0) / h);
                for (int cx = cx0; cx <= cx1; cx++)
                    for (int cy = cy0; cy <= cy1; cy++)
                    {
                        // The row stride W+1 exceeds the largest cx, so each cell gets a distinct
                        // key.
                        long chave = (long)cy * (W + 1) + cx;
                        if (!celulas.TryGetValue(chave, out var l)) celulas[chave] = l = new List<int>();
                        l.Add(i);
                    }
            }
            var pares = new HashSet<long>();
            foreach (var l in celulas.Values)
                for (int u = 0; u < l.Count; u++)
                    for (int v = u + 1; v < l.Count; v++)
                    {
                        int i = Math.Min(l[u], l[v]), j = Math.Max(l[u], l[v]);
                        if (i == j) continue;
                        var a = L[i]; var b = L[j];
                        // Sharing a cell is only a candidate test; the widened boxes must really
                        // overlap.
                        if (Math.Min(a[0], a[2]) - folga > Math.Max(b[0], b[2]) || Math.Max(a[0], a[2]) + folga < Math.Min(b[0], b[2])) continue;
                        if (Math.Min(a[1], a[3]) - folga > Math.Max(b[1], b[3]) || Math.Max(a[1], a[3]) + folga < Math.Min(b[1], b[3])) continue;
                        pares.Add(((long)i << 32) | (uint)j);
                    }
            var r = pares.ToList();
            // The sort fixes pair order (by i, then j), which keeps results reproducible; this
            // matters because IndiceSnap's representatives depend on call order.
            r.Sort();
            return r;
        }

        /// <summary>
        /// Splits each segment at its node points, keeping the segment's direction.
        /// </summary>
        private static List<double[]> Divide(List<double[]> L, List<(double, double)>[] nos)
        {
            var saida = new List<double[]>();
            for (int i = 0; i < L.Count; i++)
            {
                var s = L[i];
                var pts = new List<(double, double)> { (s[0], s[1]), (s[2], s[3]) };
                pts.AddRange(nos[i]);
                double dx = s[2] - s[0], dy = s[3] - s[1];
                // Points are ordered along the dominant axis, signed by the segment's direction.
                // For example, (10,0)-(0,0) with node (4,0) sorts as (10,0), (4,0), (0,0).
                bool porX = Math.Abs(dx) >= Math.Abs(dy);
                double sx = dx >= 0 ? 1 : -1, sy = dy >= 0 ? 1 : -1;
                pts = pts.Distinct().OrderBy(p => porX ? sx * p.Item1 : sy * p.Item2).ThenBy(p => porX ? sy * p.Item2 : sx * p.Item1).ToList();
                // Consecutive sorted points become the pieces; n distinct points give n-1 pieces.
                for (int k = 1; k < pts.Count; k++)
                    if (pts[k - 1].Item1 != pts[k].Item1 || pts[k - 1].Item2 != pts[k].Item2)
                        saida.Add(new double[] { pts[k - 1].Item1, pts[k - 1].Item2, pts[k].Item1, pts[k].Item2 });
            }
            return saida;
        }

        /// <summary>
        /// Each meeting point is recorded on both segments, so both are split at the same
        /// coordinates.
        /// </summary>
        private static List<double[]> NodaFlutuante(List<double[]> L)
        {
            var nos = new List<(double, double)>[L.Count];
            for (int i = 0; i < L.Count; i++) nos[i] = new List<(double, double)>();
            var buf = new List<(double, double)>();
            foreach (long par in Pares(L, 0))
            {
                int i = (int)(par >> 32), j = (int)(par & 0xFFFFFFFFL);
                Intersecta(L[i], L[j], buf);
                foreach (var t in buf) { nos[i].Add(t); nos[j].Add(t); }
            }
            return Divide(L, nos);
        }

        /// <summary>
        /// Every meeting point between pieces must be an exact endpoint of both. An interior
        /// contact means rounding left crossings unsplit, and Polygonize then switches to snapping.
        /// </summary>
        private static bool NodagemValida(List<double[]> ed)
        {
            var buf = new List<(double, double)>();
            foreach (long par in Pares(ed, 0))
            {
                var p = ed[(int)(par >> 32)]; var q = ed[(int)(par & 0xFFFFFFFFL)];
                Intersecta(p, q, buf);
                foreach (var xy in buf)
                {
                    double x = xy.Item1, y = xy.Item2;
                    bool naP = (x == p[0] && y == p[1]) || (x == p[2] && y == p[3]);
                    bool naQ = (x == q[0] && y == q[1]) || (x == q[2] && y == q[3]);
                    if (!naP || !naQ) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Grid of representative points: each snapped point maps to an existing one within tol, or
        /// becomes a new one.
        /// </summary>
        private sealed class IndiceSnap
        {
            private readonly double tol, h;
            private readonly Dictionary<(long, long), List<(double, double)>> cel = new Dictionary<(long, long), List<(double, double)>>();
            /// <summary>
            /// With cell size 2·tol, any point within tol of p lies in p's cell or one of its eight
            /// neighbours. The 1e-300 floor keeps the division finite when tol is zero.
            /// </summary>
            public IndiceSnap(double t) { tol = t; h = Math.Max(t * 2, 1e-300); }
            public (double, double) Snap((double, double) p)
            {
                long cx = (long)Math.Floor(p.Item1 / h), cy = (long)Math.Floor(p.Item2 / h);
                (double, double)? achado = null;
                double melhor = double.PositiveInfinity;
                for (long dx = cx - 1; dx <= cx + 1; dx++)
                    for (long dy = cy - 1; dy <= cy + 1; dy++)
                    {
                        if (!cel.TryGetValue((dx, dy), out var l)) continue;
                        foreach (var q in l)
                        {
                            double dv = Np.Hypot(q.Item1 - p.Item1, q.Item2 - p.Item2);
                            if (dv > tol) continue;
                            // The nearest point within tol wins, with ties going to smaller x and
                            // then smaller y, so dictionary iteration order cannot change the
                            // result.
                            if (achado == null || dv < melhor
                                || (dv == melhor && (q.Item1 < achado.Value.Item1 || (q.Item1 == achado.Value.Item1 && q.Item2 < achado.Value.Item2))))
                            { achado = q; melhor = dv; }
                        }
                    }
                if (achado != null) return achado.Value;
                // With no representative nearby, p becomes one; the first point seen wins, so call
                // order matters.
                if (!cel.TryGetValue((cx, cy), out var lf)) cel[(cx, cy)] = lf = new List<(double, double)>();
                lf.Add(p);
                return p;
            }
        }

        /// <summary>
        /// Tolerance noding: endpoints and crossings are snapped through one shared index, so
        /// nearby coordinates become identical.
        /// </summary>
        private static List<double[]> NodaSnap(List<double[]> L0, double tol)
        {
            var snap = new IndiceSnap(tol);
            var L = new List<double[]>();
            foreach (var s in L0)
            {
                var a = snap.Snap((s[0], s[1]));
                var b = snap.Snap((s[2], s[3]));
                // Segments whose ends snap to the same point are dropped.
                if (a.Item1 != b.Item1 || a.Item2 != b.Item2)
                    L.Add(new double[] { a.Item1, a.Item2, b.Item1, b.Item2 });
            }
            var nos = new List<(double, double)>[L.Count];
            // If an endpoint of src lies within tol of seg's interior (not within tol of seg's
            // ends), it is added as a node to both segments.
            void Perto(int src, double px, double py, int seg)
            {
                var r = L[seg];
                if (Np.Hypot(px - r[0], py - r[1]) < tol || Np.Hypot(px - r[2], py - r[3]) < tol) return;
                if (DistPontoSeg(px, py, r[0], r[1], r[2], r[3]) < tol)
                { nos[seg].Add((px, py)); nos[src].Add((px, py)); }
            }
            for (int i = 0; i < L.Count; i++) nos[i] = new List<(double, double)>();
            var buf = new List<(double, double)>();
            // The 2·tol padding makes near misses candidates too.
            foreach (long par in Pares(L, 2 * tol))
            {
                int i = (int)(par >> 32), j = (int)(par & 0xFFFFFFFFL);
                var p = L[i]; var q = L[j];
                Intersecta(p, q, buf);
                // Only single-point results are used. Collinear overlaps return two points, and
                // their endpoints are instead caught by Perto.
                if (buf.Count == 1)
                {
                    var n = snap.Snap(buf[0]);
                    nos[i].Add(n); nos[j].Add(n);
                }
                Perto(i, p[0], p[1], j); Perto(i, p[2], p[3], j);
                Perto(j, q[0], q[1], i); Perto(j, q[2], q[3], i);
            }
            return Divide(L, nos);
        }

        /// <summary>
        /// Returns an empty list for fewer than three non-degenerate segments.
        /// </summary>
        public static List<Poli> Polygonize(List<double[]> segs0)
        {
            var polis = new List<Poli>();
            var segs = segs0.Where(s => s[0] != s[2] || s[1] != s[3]).ToList();
            // Key uses the same encoding as ChaveAresta and arestasRaw, with the smaller index in
            // the high 32 bits; the three must agree.
            long Key(int cs, int ct) => ((long)Math.Min(cs, ct) << 32) | (uint)Math.Max(cs, ct);
            if (segs.Count < 3) return polis;
            var ed = NodaFlutuante(segs);
            if (!NodagemValida(ed))
            {
                Recusas++;
                double base_ = 0;
                foreach (var s in segs)
                    base_ = Math.Max(base_, Math.Max(Math.Max(Math.Abs(s[0]), Math.Abs(s[1])),
                        Math.Max(Math.Abs(s[2]), Math.Abs(s[3]))));
                // The tolerance scales with the largest coordinate: a maximum of 5000 gives 5e-9.
                ed = NodaSnap(segs, base_ / 1e12);
            }
            // Vertices are identified by exact coordinates, so only points that noding made
            // identical merge.
            var dePonto = new Dictionary<(double, double), int>();
            var NX = new List<double>(); var NY = new List<double>();
            int IndiceNo((double, double) p)
            {
                if (!dePonto.TryGetValue(p, out int i2)) { i2 = NX.Count; dePonto[p] = i2; NX.Add(p.Item1); NY.Add(p.Item2); }
                return i2;
            }
            var arestasRaw = new HashSet<long>();
            foreach (var s in ed)
            {
                int a = IndiceNo((s[0], s[1])), b = IndiceNo((s[2], s[3]));
                // The undirected key removes duplicate edges between the same two vertices.
                if (a != b) arestasRaw.Add(((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b));
            }
            int n = NX.Count;
            if (DiagArestas != null)
                foreach (long e2 in arestasRaw)
                {
                    int p1 = (int)(e2 >> 32), p2 = (int)(e2 & 0xFFFFFFFFL);
                    DiagArestas.Add(new double[] { NX[p1], NY[p1], NX[p2], NY[p2] });
                }
            var adjRaw = new List<int>[n];
            for (int i = 0; i < n; i++) adjRaw[i] = new List<int>();
            foreach (long e in arestasRaw)
            {
                int p1 = (int)(e >> 32), p2 = (int)(e & 0xFFFFFFFFL);
                adjRaw[p1].Add(p2); adjRaw[p2].Add(p1);
            }
            var vivo = new HashSet<long>(arestasRaw);
            var deg = new int[n];
            foreach (long e in vivo) { deg[(int)(e >> 32)]++; deg[(int)(e & 0xFFFFFFFFL)]++; }
            var fila = new Queue<int>();
            // Iteratively strips degree-1 vertices, so dangling chains vanish entirely.
            for (int v = 0; v < n; v++) if (deg[v] == 1) fila.Enqueue(v);
            while (fila.Count > 0)
            {
                int x = fila.Dequeue();
                // Skips queue entries whose degree changed after they were enqueued.
                if (deg[x] != 1) continue;
                foreach (int y in adjRaw[x])
                {
                    long ck = Key(x, y);
                    if (vivo.Contains(ck))
                    {
                        vivo.Remove(ck);
                        deg[x]--; deg[y]--;
                        if (deg[y] == 1) fila.Enqueue(y);
                        break;
                    }
                }
            }
            // The first pass reports edges walked twice within one face, i.e. bridges. They are
            // removed and the faces are walked again.
            var fs = Faces(NX, NY, adjRaw, vivo, out var cortes);
            if (cortes.Count > 0)
            {
                foreach (long e in cortes) vivo.Remove(e);
                fs = Faces(NX, NY, adjRaw, vivo, out _);
            }
            var minimos = new List<List<int>>();
            foreach (var f0 in fs) Minimos(f0, minimos);
            var saida = new List<Poli>();
            var hol = new List<(double[], double[])>();
            foreach (var mini in minimos)
                if (mini.Count >= 3)
                {
                    var sx = mini.Select(w => NX[w]).ToArray();
                    var sy = mini.Select(w => NY[w]).ToArray();
                    // A positive value makes an outer ring and a negative one a hole; a zero value
                    // is dropped.
                    double s3 = Geom.AreaAssinada(sx, sy);
                    if (s3 > 0) saida.Add(new Poli
                    {
                        SX = sx,
                        SY = sy,
                        BX0 = sx.Min(),
                        BX1 = sx.Max(),
                        BY0 = sy.Min(),
                        BY1 = sy.Max()
                    });
                    else if (s3 < 0) hol.Add((sx, sy));
                }
            foreach (var (sxo, syo) in hol)
            {
                double bx0 = sxo.Min(), bx1 = sxo.Max(), by0 = syo.Min(), by1 = syo.Max();
                Poli bp = null;
                // Rings with exactly the hole's bounding box are excluded as hosts.
                foreach (var p in saida.Where(c => c.BX0 != bx0 || c.BX1 != bx1 || c.BY0 != by0 || c.BY1 != by1))
                {
                    if (p.BX0 > bx0 || p.BX1 < bx1 || p.BY0 > by0 || p.BY1 < by1) continue; // bbox envolve o furo
                    var ps = new HashSet<(double, double)>(p.SX.Select((x7, k7) => (x7, p.SY[k7])));
                    int c0 = -1;
                    // The test point is the first hole vertex that is not a ring vertex; if every
                    // vertex is shared, that ring is skipped.
                    for (int k = 0; k < sxo.Length; k++) if (!ps.Contains((sxo[k], syo[k]))) { c0 = k; break; }
                    if (c0 < 0) continue;
                    // The candidate qualifies if Geom.DentroAnel accepts the point or
                    // Geom.DistPontoAnel returns 0.
                    if (!Geom.DentroAnel(p.SX, p.SY, sxo[c0], syo[c0]) && Geom.DistPontoAnel(p.SX, p.SY, sxo[c0], syo[c0]) != 0) continue;
                    // Keeps the candidate whose box lies inside the current best's box.
                    if (bp == null || (bp.BX0 <= p.BX0 && bp.BX1 >= p.BX1 && bp.BY0 <= p.BY0 && bp.BY1 >= p.BY1)) bp = p;
                }
                // A hole with no qualifying ring is discarded.
                bp?.HX.Add(sxo);
                bp?.HY.Add(syo);
            }
            // Calcula runs only after every hole has been attached.
            foreach (var p in saida) { p.Calcula(); polis.Add(p); }
            return polis;
        }

        /// <summary>
        /// Cuts a closed vertex walk into simple cycles. For example, walk 1,2,3,4,2,5,6 emits
        /// 2,3,4 when 2 repeats, leaving stack 1,2, and finally emits 1,2,5,6.
        /// </summary>
        private static void Minimos(List<int> c, List<List<int>> outp)
        {
            var st = new List<int>();
            var no = new Dictionary<int, int>();
            foreach (var x in c)
            {
                if (no.TryGetValue(x, out int k))
                {
                    // GetRange copies the cycle before RemoveRange trims the stack back to the
                    // repeated vertex.
                    var ciclo = st.GetRange(k, st.Count - k);
                    outp.Add(ciclo);
                    for (int i = k + 1; i < st.Count; i++) no.Remove(st[i]);
                    st.RemoveRange(k + 1, st.Count - k - 1);
                }
                else { no[x] = st.Count; st.Add(x); }
            }
            if (st.Count >= 3) outp.Add(st);
        }

        /// <summary>
        /// Walks every face of the embedding. Each directed edge is used once, and each face is
        /// listed as its vertex sequence.
        /// </summary>
        private static List<List<int>> Faces(
            List<double> NX, List<double> NY, List<int>[] adj, HashSet<long> vivo, out List<long> corte)
        {
            int m = NX.Count;
            var rot = new List<int>[m];
            for (int v = 0; v < m; v++)
            {
                var nb = adj[v].Where(w => vivo.Contains(ChaveAresta(v, w))).Distinct().ToList();
                nb.Sort((p, q) =>
                {
                    // Neighbours are sorted counterclockwise by angle, with index order breaking
                    // ties.
                    int c = Math.Atan2(NY[p] - NY[v], NX[p] - NX[v]).CompareTo(Math.Atan2(NY[q] - NY[v], NX[q] - NX[v]));
                    return c != 0 ? c : p.CompareTo(q);
                });
                rot[v] = nb;
            }
            var idx = new Dictionary<long, int>();
            for (int v = 0; v < m; v++)
                for (int k = 0; k < rot[v].Count; k++) idx[((long)v << 32) | (uint)rot[v][k]] = k;
            var visitado = new HashSet<long>();
            var faces = new List<List<int>>();
            corte = new List<long>();
            var cortVisto = new HashSet<long>();
            for (int v = 0; v < m; v++)
                foreach (int w in rot[v])
                {
                    long ch = ((long)v << 32) | (uint)w;
                    if (visitado.Contains(ch)) continue;
                    var fc = new List<int>();
                    var dentroFace = new HashSet<long>();
                    int cx = v, cn = w;
                    while (true)
                    {
                        long ck = ((long)cx << 32) | (uint)cn;
                        if (visitado.Contains(ck)) break;
                        visitado.Add(ck);
                        fc.Add(cx);
                        long dl = ChaveAresta(cx, cn);
                        // An edge met twice in the same walk is reported once in corte.
                        if (!dentroFace.Add(dl) && cortVisto.Add(dl)) corte.Add(dl);
                        int i = idx[((long)cn << 32) | (uint)cx];
                        int d = rot[cn].Count;
                        // The next vertex is the neighbour just before the arrival edge in
                        // counterclockwise order. For the square A(0,0), B(1,0), C(1,1), D(0,1),
                        // starting A→B gives A,B,C,D, while starting A→D gives A,D,C,B.
                        int prox = rot[cn][(i - 1 + d) % d];
                        cx = cn; cn = prox;
                    }
                    // Walks with fewer than three vertices, such as a lone edge, are not faces.
                    if (fc.Count >= 3) faces.Add(fc);
                }
            return faces;
        }
        internal static long ChaveAresta(int a, int b) => ((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);
    }
}
