/*
 * Pure math for rotated rectangles in the view plane. It computes the half extents of a
 * rectangle's axis-aligned envelope, tests overlap of two rectangles with the separating-axis
 * test, and tests segment contact with Liang-Barsky clipping in the rectangle's own frame.
 * DistanciaObbSegmento builds on the clipping test and on private helpers that move points into
 * the local frame and measure point-to-box and point-to-segment distances.
 */
using System;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>Geometria de retangulos girados (OBB) no plano UV: envelope e colisao por eixos separadores.</summary>
    public static class GeometriaTagGirada
    {
        /// <summary>Meia largura, em U, do envelope alinhado do retangulo girado.</summary>
        public static double MeiaEnvolventeU(double cos, double sin, double meiaLen, double meiaAlt)
        {
            // Projects the half length and half height onto U. For example, cos 0.6, sin 0.8 and
            // halves 2 and 1 give 1.2 + 0.8 = 2.0 here, and 1.6 + 0.6 = 2.2 in V below.
            return Math.Abs(cos) * meiaLen + Math.Abs(sin) * meiaAlt;
        }

        /// <summary>Meia altura, em V, do envelope alinhado do retangulo girado.</summary>
        public static double MeiaEnvolventeV(double cos, double sin, double meiaLen, double meiaAlt)
        {
            return Math.Abs(sin) * meiaLen + Math.Abs(cos) * meiaAlt;
        }

        /// <summary>Dois retangulos girados se tocam (com folga somada as meias medidas de ambos)?</summary>
        public static bool ObbColideObb(double u1, double v1, double cos1, double sin1, double hu1, double hv1,
            double u2, double v2, double cos2, double sin2, double hu2, double hv2, double folga)
        {
            // The clearance grows both rectangles, so they count as colliding when their gap is up
            // to twice folga.
            hu1 += folga; hv1 += folga; hu2 += folga; hv2 += folga;
            double du = u2 - u1, dv = v2 - v1;
            // These are each rectangle's two edge directions; for two rectangles these four axes
            // suffice, since finding no separating axis among them means overlap.
            double[][] eixos = { new[] { cos1, sin1 }, new[] { -sin1, cos1 }, new[] { cos2, sin2 }, new[] { -sin2, cos2 } };
            foreach (double[] e in eixos)
            {
                double r1 = hu1 * Math.Abs(cos1 * e[0] + sin1 * e[1]) + hv1 * Math.Abs(-sin1 * e[0] + cos1 * e[1]);
                double r2 = hu2 * Math.Abs(cos2 * e[0] + sin2 * e[1]) + hv2 * Math.Abs(-sin2 * e[0] + cos2 * e[1]);
                // The comparison is strict, so rectangles whose projections just touch count as
                // colliding.
                if (Math.Abs(du * e[0] + dv * e[1]) > r1 + r2) return false;
            }
            return true;
        }

        /// <summary>O segmento (a0-a1) toca o retangulo girado (centro, cos/sin, meias medidas + folga)?</summary>
        public static bool SegmentoColideObb(double a0u, double a0v, double a1u, double a1v,
            double cu, double cv, double cos, double sin, double hu, double hv, double folga)
        {
            double x0, y0, x1, y1;
            _Local(a0u - cu, a0v - cv, cos, sin, out x0, out y0);
            _Local(a1u - cu, a1v - cv, cos, sin, out x1, out y1);
            hu += folga; hv += folga;
            // Liang-Barsky: recorta o segmento pela caixa local [-hu, hu] x [-hv, hv].
            double t0 = 0, t1 = 1, dx = x1 - x0, dy = y1 - y0;
            // For each of the four box sides, p is the segment's direction component against that
            // side and q is how far the start point lies inside it.
            double[] p = { -dx, dx, -dy, dy }, q = { x0 + hu, hu - x0, y0 + hv, hv - y0 };
            for (int i = 0; i < 4; i++)
            {
                // A segment parallel to a side lies wholly outside the box when q is negative.
                if (p[i] == 0) { if (q[i] < 0) return false; continue; }
                double t = q[i] / p[i];
                if (p[i] < 0) { if (t > t1) return false; if (t > t0) t0 = t; }
                else { if (t < t0) return false; if (t < t1) t1 = t; }
            }
            // A nonempty [t0, t1] interval remains; a zero-length segment reaches here only when
            // its point is inside the box.
            return true;
        }

        /// <summary>Distancia do retangulo girado ao segmento (0 quando se tocam).</summary>
        public static double DistanciaObbSegmento(double cu, double cv, double cos, double sin, double hu, double hv,
            double x0, double y0, double x1, double y1)
        {
            if (SegmentoColideObb(x0, y0, x1, y1, cu, cv, cos, sin, hu, hv, 0)) return 0;
            double ax, ay, bx, by;
            _Local(x0 - cu, y0 - cv, cos, sin, out ax, out ay);
            _Local(x1 - cu, y1 - cv, cos, sin, out bx, out by);
            // When they don't touch, the nearest pair is either a segment endpoint against the box
            // or a box corner against the segment, so the minimum of these six distances is exact.
            double d = Math.Min(_DistCaixa(ax, ay, hu, hv), _DistCaixa(bx, by, hu, hv));
            foreach (double su in new[] { -hu, hu })
                foreach (double sv in new[] { -hv, hv })
                    d = Math.Min(d, _DistPontoSegmento(su, sv, ax, ay, bx, by));
            return d;
        }

        /// <summary>
        /// Rotates an offset by the inverse of (cos, sin), giving its coordinates along the
        /// rectangle's length (x) and height (y).
        /// </summary>
        private static void _Local(double du, double dv, double cos, double sin, out double x, out double y)
        {
            x = du * cos + dv * sin;
            y = -du * sin + dv * cos;
        }

        private static double _DistCaixa(double x, double y, double hu, double hv)
        {
            double dx = Math.Max(0, Math.Abs(x) - hu), dy = Math.Max(0, Math.Abs(y) - hv);
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static double _DistPontoSegmento(double px, double py, double ax, double ay, double bx, double by)
        {
            double dx = bx - ax, dy = by - ay, l2 = dx * dx + dy * dy;
            // The projection parameter is clamped to [0, 1]; a zero-length segment uses t = 0, its
            // single point.
            double t = l2 <= 0 ? 0 : Math.Max(0, Math.Min(1, ((px - ax) * dx + (py - ay) * dy) / l2));
            double ex = ax + t * dx - px, ey = ay + t * dy - py;
            return Math.Sqrt(ex * ex + ey * ey);
        }
    }
}
