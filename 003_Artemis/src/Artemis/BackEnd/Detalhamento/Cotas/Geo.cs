using System;

namespace Artemis.BackEnd.Detalhamento.Cotas
{
    /// <summary>Geometria de caixas e segmentos usada na pontuacao das cotas (unidades da vista).</summary>
    public static class Geo
    {
        public static double Area(Caixa b) => (b.X2 - b.X1) * (b.Y2 - b.Y1);

        public static Caixa Expandir(Caixa b, double d) => new Caixa(b.X1 - d, b.Y1 - d, b.X2 + d, b.Y2 + d);

        public static Caixa Expandir(Caixa? b, double d) => Expandir(b.Value, d);

        /// <summary>Caixas se sobrepoem por mais que a folga (folga 0: qualquer area em comum).</summary>
        public static bool CaixasSobrepoem(Caixa a, Caixa b, double folga)
            => Math.Min(a.X2, b.X2) - Math.Max(a.X1, b.X1) > folga && Math.Min(a.Y2, b.Y2) - Math.Max(a.Y1, b.Y1) > folga;

        /// <summary>Distancia entre as bordas de duas caixas (0 quando se tocam ou sobrepoem).</summary>
        public static double FolgaCaixas(Caixa a, Caixa b)
        {
            double dx = Math.Max(0, Math.Max(a.X1 - b.X2, b.X1 - a.X2));
            double dy = Math.Max(0, Math.Max(a.Y1 - b.Y2, b.Y1 - a.Y2));
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>A caixa a esta inteira dentro de b.</summary>
        public static bool Dentro(Caixa a, Caixa b) => a.X1 >= b.X1 && a.Y1 >= b.Y1 && a.X2 <= b.X2 && a.Y2 <= b.Y2;

        /// <summary>O trecho [t0, t1] do segmento que fica dentro da caixa (Liang-Barsky); false quando nao entra.</summary>
        private static bool _Recorte(Seg s, Caixa b, out double t0, out double t1)
        {
            t0 = 0; t1 = 1;
            double dx = s.X1 - s.X0, dy = s.Y1 - s.Y0;
            double[] p = { -dx, dx, -dy, dy };
            double[] q = { s.X0 - b.X1, b.X2 - s.X0, s.Y0 - b.Y1, b.Y2 - s.Y0 };
            for (int i = 0; i < 4; i++)
            {
                if (p[i] == 0) { if (q[i] < 0) return false; continue; }
                double r = q[i] / p[i];
                if (p[i] < 0) { if (r > t1) return false; if (r > t0) t0 = r; }
                else { if (r < t0) return false; if (r < t1) t1 = r; }
            }
            return t0 <= t1;
        }

        public static bool SegCaixa(Seg s, Caixa b) => _Recorte(s, b, out _, out _);

        public static bool SegCaixa(Seg s, Caixa? b) => b.HasValue && SegCaixa(s, b.Value);

        /// <summary>Comprimento do segmento dentro da caixa.</summary>
        public static double CompDentro(Seg s, Caixa b)
            => _Recorte(s, b, out double t0, out double t1) ? (t1 - t0) * Math.Sqrt(Math.Pow(s.X1 - s.X0, 2) + Math.Pow(s.Y1 - s.Y0, 2)) : 0;

        private static double _DistPtSeg(double px, double py, Seg s)
        {
            double dx = s.X1 - s.X0, dy = s.Y1 - s.Y0, l2 = dx * dx + dy * dy;
            double t = l2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((px - s.X0) * dx + (py - s.Y0) * dy) / l2));
            double qx = s.X0 + t * dx - px, qy = s.Y0 + t * dy - py;
            return Math.Sqrt(qx * qx + qy * qy);
        }

        /// <summary>Menor distancia entre o segmento e a caixa (0 quando a toca).</summary>
        public static double DistSegCaixa(Seg s, Caixa b)
        {
            if (SegCaixa(s, b)) return 0;
            double d = Math.Min(_DistPtSeg(b.X1, b.Y1, s), Math.Min(_DistPtSeg(b.X2, b.Y1, s), Math.Min(_DistPtSeg(b.X1, b.Y2, s), _DistPtSeg(b.X2, b.Y2, s))));
            foreach (var (px, py) in new[] { (s.X0, s.Y0), (s.X1, s.Y1) })
            {
                double dx = Math.Max(0, Math.Max(b.X1 - px, px - b.X2)), dy = Math.Max(0, Math.Max(b.Y1 - py, py - b.Y2));
                d = Math.Min(d, Math.Sqrt(dx * dx + dy * dy));
            }
            return d;
        }

        /// <summary>Ponto de cruzamento de dois segmentos; tol alarga (ou, negativa, encolhe) os extremos. Paralelos: null.</summary>
        public static Pt? SegSeg(Seg a, Seg b, double tol)
        {
            double rx = a.X1 - a.X0, ry = a.Y1 - a.Y0, sx = b.X1 - b.X0, sy = b.Y1 - b.Y0;
            double den = rx * sy - ry * sx;
            if (Math.Abs(den) < 1e-12) return null;
            double qx = b.X0 - a.X0, qy = b.Y0 - a.Y0;
            double t = (qx * sy - qy * sx) / den, u = (qx * ry - qy * rx) / den;
            if (t < -tol || t > 1 + tol || u < -tol || u > 1 + tol) return null;
            return new Pt(a.X0 + t * rx, a.Y0 + t * ry);
        }
    }
}
