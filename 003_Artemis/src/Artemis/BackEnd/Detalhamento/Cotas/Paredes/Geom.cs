/*
 * Provides plane-geometry routines for polygons given as parallel x and y arrays, where each ring
 * closes implicitly from its last vertex back to its first through a modulo index. AreaAssinada's
 * sign fixes orientation for the two convex clippers, so either winding is accepted. DistPontoSeg
 * underlies the ring and segment distances, and ComprimentoDentro backs SegToca.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes
{
    // Geometria de polígonos no plano
    internal static class Geom
    {
        public static double AreaAssinada(double[] x, double[] y) // positiva = CCW
        {
            int m = x.Length; double s = 0;
            // This is the shoelace sum. For the unit square (0,0),(1,0),(1,1),(0,1) the terms are
            // 0, 1, 1 and 0, giving 2 and an area of 1. An empty array returns 0.
            for (int i = 0; i < m; i++) { int j = (i + 1) % m; s += x[i] * y[j] - x[j] * y[i]; }
            return s / 2.0;
        }
        public static void CentroideAnel(double[] x, double[] y, out double cx, out double cy)
        {
            int n = x.Length; double A = 0, Cx = 0, Cy = 0;
            // Coordinates are taken relative to the first vertex to limit cancellation with large
            // offsets. An empty array throws on x[0].
            double rx = x[0], ry = y[0];
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                double cxr = x[i] - rx, cyr = y[i] - ry, cxj = x[j] - rx, cyj = y[j] - ry;
                double c = cxr * cyj - cxj * cyr;
                A += c; Cx += (cxr + cxj) * c; Cy += (cyr + cyj) * c;
            }
            // A ring with near-zero area has no defined centroid, so the code falls back to the
            // plain vertex average.
            if (Math.Abs(A) < 1e-300) { cx = x.Average(); cy = y.Average(); return; }
            cx = Cx / (3 * A) + rx; cy = Cy / (3 * A) + ry;
        }
        public static double Perim(double[] x, double[] y)
        {
            int n = x.Length; double s = 0;
            // Adds Np.Hypot of every edge's deltas, including the closing edge.
            for (int i = 0; i < n; i++) { int j = (i + 1) % n; s += Np.Hypot(x[j] - x[i], y[j] - y[i]); }
            return s;
        }
        public static bool DentroAnel(double[] x, double[] y, double px, double py)
        {
            bool dentro = false; int n = x.Length;
            for (int i = 0, j = n - 1; i < n; j = i++)
                if ((y[i] > py) != (y[j] > py) && px < (x[j] - x[i]) * (py - y[i]) / (y[j] - y[i] + 0.0) + x[i]) dentro = !dentro;
            return dentro;
        }
        public static double DistPontoSeg(double px, double py, double ax, double ay, double bx, double by)
        {
            double dx = bx - ax, dy = by - ay, l = dx * dx + dy * dy;
            // t is the projection of p onto the line; a zero-length segment uses t = 0, which
            // measures to a. Example: p=(2,1), a=(0,0), b=(1,0) gives t=2, clamped to 1, so the
            // distance to (1,0) is 1.
            double t = l > 0 ? ((px - ax) * dx + (py - ay) * dy) / l : 0;
            t = Math.Max(0, Math.Min(1, t));
            return Np.Hypot(px - (ax + t * dx), py - (ay + t * dy));
        }
        public static double DistPontoAnel(double[] x, double[] y, double px, double py)
        {
            int n = x.Length; double m = double.PositiveInfinity;
            // An empty ring leaves the result at +∞.
            for (int i = 0; i < n; i++) { int j = (i + 1) % n; m = Math.Min(m, DistPontoSeg(px, py, x[i], y[i], x[j], y[j])); }
            return m;
        }
        static double Cross(double ax, double ay, double bx, double by) { return ax * by - ay * bx; }
        public static bool SegCruza(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy)
        {
            bool On(double px, double py, double qx, double qy, double rx, double ry) { return Math.Min(px, qx) <= rx && rx <= Math.Max(px, qx) && Math.Min(py, qy) <= ry && ry <= Math.Max(py, qy); }
            double d1 = Cross(bx - ax, by - ay, cx - ax, cy - ay), d2 = Cross(bx - ax, by - ay, dx - ax, dy - ay);
            double d3 = Cross(dx - cx, dy - cy, ax - cx, ay - cy), d4 = Cross(dx - cx, dy - cy, bx - cx, by - cy);
            // A proper crossing requires strictly opposite orientations on both segments. The
            // zero-cross cases below catch touching or collinear overlap through a bounding-box
            // check.
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return true;
            if (d1 == 0 && On(ax, ay, bx, by, cx, cy)) return true;
            if (d2 == 0 && On(ax, ay, bx, by, dx, dy)) return true;
            if (d3 == 0 && On(cx, cy, dx, dy, ax, ay)) return true;
            if (d4 == 0 && On(cx, cy, dx, dy, bx, by)) return true;
            return false;
        }
        public static double DistSegSeg(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy)
        {
            if (SegCruza(ax, ay, bx, by, cx, cy, dx, dy)) return 0;
            // For segments that do not cross, the minimum distance is always reached at one of the
            // four endpoints.
            return Math.Min(Math.Min(DistPontoSeg(ax, ay, cx, cy, dx, dy), DistPontoSeg(bx, by, cx, cy, dx, dy)),
                            Math.Min(DistPontoSeg(cx, cy, ax, ay, bx, by), DistPontoSeg(dx, dy, ax, ay, bx, by)));
        }
        public static List<(double x, double y)> Fecho(double[] xs, double[] ys)
        {
            // Uses the monotone-chain hull. Duplicates are removed and points are sorted by x then
            // y. Inputs with fewer than 3 distinct points come back as they are.
            var p = xs.Select((x, i) => (x, y: ys[i])).Distinct().OrderBy(t => t.x).ThenBy(t => t.y).ToList();
            if (p.Count < 3) return p;
            var lo = new List<(double x, double y)>();
            // Builds the lower hull, popping any point that does not make a strict left turn, so
            // collinear points are dropped.
            foreach (var o in p) { while (lo.Count >= 2 && dlk(lo[lo.Count - 2], lo[lo.Count - 1], o) <= 0) lo.RemoveAt(lo.Count - 1); lo.Add(o); }
            // t2 keeps the upper-hull pass from popping into the finished lower hull.
            int t2 = lo.Count + 1;
            for (int i = p.Count - 2; i >= 0; i--) { var o = p[i]; while (lo.Count >= t2 && dlk(lo[lo.Count - 2], lo[lo.Count - 1], o) <= 0) lo.RemoveAt(lo.Count - 1); lo.Add(o); }
            // The last point added repeats the first, so it is removed. The hull comes out
            // counter-clockwise.
            lo.RemoveAt(lo.Count - 1);
            return lo;
        }
        // [PRECISÃO-ABP] recortar o polígono a por um CONVEXO b (Sutherland-Hodgman)
        // e devolver a área de a ∩ b.
        public static double AreaIntersecaoConvexa(double[] ax, double[] ay, double[] bx, double[] by)
        {
            var x = ax.ToList(); var y = ay.ToList();
            int m = bx.Length;
            // asg flips the sign of the cross products for a clockwise b, so "inside" always means
            // the interior side.
            double asg = AreaAssinada(bx, by) >= 0 ? 1 : -1;
            for (int e = 0; e < m && x.Count > 0; e++)
            {
                double Ex = bx[e], Ey = by[e], Fx = bx[(e + 1) % m], Fy = by[(e + 1) % m];
                var nx = new List<double>(); var ny = new List<double>();
                int n = x.Count;
                for (int i = 0; i < n; i++)
                {
                    double ux = x[i], uy = y[i], vx = x[(i + 1) % n], vy = y[(i + 1) % n];
                    // dentro = à esquerda da aresta orientada de b
                    double du = asg * Cross(Fx - Ex, Fy - Ey, ux - Ex, uy - Ey);
                    double dv = asg * Cross(Fx - Ex, Fy - Ey, vx - Ex, vy - Ey);
                    bool uIn = du >= 0, vIn = dv >= 0;
                    if (uIn) { nx.Add(ux); ny.Add(uy); }
                    if (uIn != vIn)
                    {
                        // du and dv have opposite signs here, so du - dv is nonzero and t lies in
                        // [0,1], placing the point where the edge meets b's edge line.
                        double t = du / (du - dv);
                        nx.Add(ux + t * (vx - ux)); ny.Add(uy + t * (vy - uy));
                    }
                }
                x = nx; y = ny;
            }
            // Clipping can leave fewer than 3 vertices, for example when there is no overlap or
            // only a touching edge; such cases report area 0.
            if (x.Count < 3) return 0;
            return Math.Abs(AreaAssinada(x.ToArray(), y.ToArray()));
        }
        // [PRECISÃO-ABP] comprimento do trecho do segmento (x0,y0)-(x1,y1) contido no
        // polígono convexo (px,py); -1 se não há trecho dentro.
        // Recorta o segmento pelos semiplanos das arestas.
        public static double ComprimentoDentro(double x0, double y0, double x1, double y1,
                                               double[] px, double[] py)
        {
            int m = px.Length;
            double asg = AreaAssinada(px, py) >= 0 ? 1 : -1;
            double tIn = 0, tOut = 1;
            for (int e = 0; e < m; e++)
            {
                double Ex = px[e], Ey = py[e];
                double Ux = px[(e + 1) % m] - Ex, Uy = py[(e + 1) % m] - Ey;
                // Along the segment, u(t) = u0 + t*du. A positive du means the segment enters this
                // half-plane at t, which raises tIn; a negative du means it leaves, which lowers
                // tOut.
                double u0 = asg * Cross(Ux, Uy, x0 - Ex, y0 - Ey); // >=0 dentro
                double du = asg * Cross(Ux, Uy, x1 - x0, y1 - y0);
                // A segment parallel to the edge is either wholly outside that half-plane, giving
                // -1, or it puts no bound on t.
                if (du == 0) { if (u0 < 0) return -1; continue; }
                double t = -u0 / du;
                if (du > 0) tIn = Math.Max(tIn, t); else tOut = Math.Min(tOut, t);
                if (tIn > tOut) return -1;
            }
            // Example: (-1,0.5)-(2,0.5) against the unit square gives tIn = 1/3 and tOut = 2/3, so
            // 1/3 of the length 3, which is 1. A single touching point gives 0.
            return (tOut - tIn) * Np.Hypot(x1 - x0, y1 - y0);
        }
        // verdadeiro se o segmento toca o polígono
        public static bool SegToca(double x0, double y0, double x1, double y1,
                                   double[] px, double[] py)
        {
            // Touching at a single point yields length 0, which still counts as touching.
            return ComprimentoDentro(x0, y0, x1, y1, px, py) >= 0;
        }
        // [PRECISÃO-ABP] ponto interior ao anel.
        // Varredura horizontal num corte entre vértices, escolhendo o maior intervalo entre cruzamentos.
        public static void PontoInterior(double[] x, double[] y, out double px, out double py)
        {
            double ymin = y.Min(), ymax = y.Max();
            double ymid = (ymin + ymax) / 2.0, yc = ymax, yb = ymin; // corte acima/abaixo de metade
            // yc is the lowest vertex y above the midpoint and yb is the highest at or below it.
            // Cutting halfway between them keeps the scan line off every vertex. For the unit
            // square, yc stays 1, yb stays 0, and the cut is 0.5.
            foreach (double v in y) { if (v > ymid && v < yc) yc = v; if (v <= ymid && v > yb) yb = v; }
            double cut = (yc + yb) / 2.0;
            var xs = new List<double>();
            int n = x.Length;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                if ((y[i] > cut) != (y[j] > cut))
                    xs.Add(x[i] + (cut - y[i]) * (x[j] - x[i]) / (y[j] - y[i]));
            }
            xs.Sort();
            double bestW = -1, bestX = x.Average();
            // Under even-odd rule the sorted crossings pair up as interior spans (0,1), (2,3) and
            // so on. The midpoint of the widest span is chosen. With no crossings, the vertex x
            // average is kept.
            for (int i = 0; i + 1 < xs.Count; i += 2)
            {
                double w = xs[i + 1] - xs[i];
                if (w > bestW) { bestW = w; bestX = (xs[i] + xs[i + 1]) / 2.0; }
            }
            px = bestX; py = cut;
        }
        // poligoniza segmentos (delegado a PoligonizaGeos).
        public static List<Poli> Polygonize(List<double[]> segs) => PoligonizaGeos.Polygonize(segs);
        internal static double dlk(ValueTuple<double, double> o, ValueTuple<double, double> a, ValueTuple<double, double> b)
        {
            // Cross product of (a - o) and (b - o). It is positive when o→a→b turns left and zero
            // when the three points are collinear.
            return (a.Item1 - o.Item1) * (b.Item2 - o.Item2) - (a.Item2 - o.Item2) * (b.Item1 - o.Item1);
        }
    }
}
