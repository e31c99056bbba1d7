using System;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Juiz de choque entre duas formas de tag: corpo x corpo (com a margem), leader x leader
    /// (segmentos que se cruzam) e leader x corpo (segmento que entra no retangulo do outro).
    /// mm e um milimetro de papel em pes: a tolerancia dos testes de segmento.
    /// </summary>
    public static class JuizGlobal
    {
        public static bool Choca(FormaTag a, FormaTag b, double margem, double mm)
        {
            bool cc, ll, lc;
            return Choca(a, b, margem, mm, out cc, out ll, out lc);
        }

        public static bool Choca(FormaTag a, FormaTag b, double margem, double mm, out bool cc, out bool ll, out bool lc)
        {
            cc = ll = lc = false;
            if (a == null || b == null) return false;
            cc = GeometriaTagGirada.ObbColideObb(a.U, a.V, a.Cos, a.Sin, a.MeiaLen, a.MeiaAlt,
                b.U, b.V, b.Cos, b.Sin, b.MeiaLen, b.MeiaAlt, margem / 2);
            foreach (double[] sa in _Segmentos(a))
            {
                if (_SegmentoNoCorpo(sa, b, mm)) lc = true;
                foreach (double[] sb in _Segmentos(b))
                    if (_SegmentosCruzam(sa, sb)) ll = true;
            }
            foreach (double[] sb in _Segmentos(b))
                if (_SegmentoNoCorpo(sb, a, mm)) lc = true;
            return cc || ll || lc;
        }

        private static System.Collections.Generic.IEnumerable<double[]> _Segmentos(FormaTag f)
        {
            if (f.NSeg >= 1) yield return new[] { f.A0U, f.A0V, f.A1U, f.A1V };
            if (f.NSeg >= 2) yield return new[] { f.B0U, f.B0V, f.B1U, f.B1V };
        }

        /// <summary>O segmento entra no corpo (encolhido de mm, para a ponta que so encosta nao contar)?</summary>
        private static bool _SegmentoNoCorpo(double[] s, FormaTag f, double mm)
        {
            double hu = f.MeiaLen - mm, hv = f.MeiaAlt - mm;
            if (hu <= 0 || hv <= 0) return false;
            // No referencial do corpo, recorte de Liang-Barsky contra o retangulo alinhado.
            double x0 = (s[0] - f.U) * f.Cos + (s[1] - f.V) * f.Sin, y0 = -(s[0] - f.U) * f.Sin + (s[1] - f.V) * f.Cos;
            double x1 = (s[2] - f.U) * f.Cos + (s[3] - f.V) * f.Sin, y1 = -(s[2] - f.U) * f.Sin + (s[3] - f.V) * f.Cos;
            double t0 = 0, t1 = 1, dx = x1 - x0, dy = y1 - y0;
            double[] p = { -dx, dx, -dy, dy }, q = { x0 + hu, hu - x0, y0 + hv, hv - y0 };
            for (int i = 0; i < 4; i++)
            {
                if (Math.Abs(p[i]) < 1e-15) { if (q[i] < 0) return false; continue; }
                double t = q[i] / p[i];
                if (p[i] < 0) { if (t > t1) return false; if (t > t0) t0 = t; }
                else { if (t < t0) return false; if (t < t1) t1 = t; }
            }
            return t0 <= t1;
        }

        private static bool _SegmentosCruzam(double[] a, double[] b)
        {
            double d1 = _Lado(b[0], b[1], b[2], b[3], a[0], a[1]), d2 = _Lado(b[0], b[1], b[2], b[3], a[2], a[3]);
            double d3 = _Lado(a[0], a[1], a[2], a[3], b[0], b[1]), d4 = _Lado(a[0], a[1], a[2], a[3], b[2], b[3]);
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }

        private static double _Lado(double x0, double y0, double x1, double y1, double x, double y)
        {
            return (x1 - x0) * (y - y0) - (y1 - y0) * (x - x0);
        }
    }
}
