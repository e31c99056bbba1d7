/*
 * Represents a number as the unevaluated sum Hi + Lo of two doubles, which carries about twice the
 * precision of one double. Each operator ends by renormalizing, so Lo stays a small correction to
 * Hi, and Valor collapses the pair back to a single double.
 */
namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes
{
    // [PRECISÃO-CX] Aritmética de dois doubles ("double-double" / Dekker).
    internal struct DD
    {
        public double Hi, Lo;
        const double SPLIT = 134217729.0; // 2^27 + 1, para o produto de Dekker sem FMA.
        public DD(double h, double l = 0) { Hi = h; Lo = l; }
        public static DD operator +(DD a, DD y)
        {
            // 2Sum de Knuth/Dekker sem condição de magnitude.
            double sHi = a.Hi + y.Hi, t, th, tl;
            // t is the share of sHi that came from y.Hi, so bHi recovers a.Hi's share and e1 is
            // the exact rounding error of a.Hi + y.Hi. The next line does the same for the Lo
            // parts.
            t = sHi - a.Hi; double bHi = sHi - t;
            double sLo = a.Lo + y.Lo; th = sLo - a.Lo; double bLo = sLo - th;
            double e1 = y.Hi - t + (a.Hi - bHi); double e2 = y.Lo - th + (a.Lo - bLo);
            // Folds the Lo sum and both errors into the high sum through two fast-two-sum steps.
            // Each step yields a new head and the rounding error it left behind.
            double u = e1 + sLo; th = sHi + u; tl = u + (sHi - th);
            u = e2 + tl; double hi = th + u; double lo = u + (th - hi);
            return new DD(hi, lo);
        }
        public static DD operator -(DD a, DD y) { return a + new DD(-y.Hi, -y.Lo); }
        public static DD operator *(DD a, DD y)
        {
            double pHi = SPLIT * a.Hi, pLo = SPLIT * y.Hi, t;
            // Multiplying by SPLIT cuts each Hi into high and low halves whose products are exact.
            // This lets pLo rebuild the rounding error of a.Hi * y.Hi and add the cross terms with
            // Lo.
            double aHi = pHi - a.Hi; aHi = pHi - aHi; double al = a.Hi - aHi;
            double yHi = pLo - y.Hi; yHi = pLo - yHi; double yl = y.Hi - yHi;
            pHi = a.Hi * y.Hi;
            pLo = aHi * yHi - pHi + aHi * yl + al * yHi + al * yl + (a.Hi * y.Lo + a.Lo * y.Hi);
            double hi = pHi + pLo; t = pHi - hi; double lo = pLo + t;
            return new DD(hi, lo);
        }
        public static DD operator /(DD a, DD y)
        {
            double q1 = a.Hi / y.Hi;
            double pHi = SPLIT * q1, pLo = SPLIT * y.Hi;
            double aHi = pHi - q1; aHi = pHi - aHi; double al = q1 - aHi;
            double yHi = pLo - y.Hi; yHi = pLo - yHi; double yl = y.Hi - yHi;
            pHi = q1 * y.Hi;
            pLo = aHi * yHi - pHi + aHi * yl + al * yHi + al * yl;
            // q2 corrects q1 by dividing the remainder a - q1*y by y.Hi, using the exact product
            // pHi + pLo.
            double q2 = (a.Hi - pHi - pLo + a.Lo - q1 * y.Lo) / y.Hi;
            pLo = q1 + q2;
            return new DD(pLo, q1 - pLo + q2);
        }
        public double Valor { get { return Hi + Lo; } }
    }
}
