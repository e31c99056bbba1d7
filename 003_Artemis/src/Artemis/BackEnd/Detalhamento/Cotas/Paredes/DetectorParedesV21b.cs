/*
 * Reproduces numpy and Python numeric behaviour in C#: pairwise summation, median, stable argsort,
 * searchsorted, arange, a weighted histogram, Python modulo and Python round with ties to even.
 * Every sum goes through the same pairwise routine Pw, and Histogram is built on ArgsortStable and
 * SearchSorted. FaceParede holds one wall face as a segment with the drawing lines that form it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes
{
    #region numpy -> C#

    internal static class Np
    {
        public const double PI = Math.PI;

        public static double Rad(double g) => g * (Math.PI / 180.0);
        public static double Deg(double r) => r * (180.0 / Math.PI);

        public static double Sum(double[] a) => Pw(a, 0, a.Length);
        public static double Sum(double[] a, int ini, int n) => Pw(a, ini, n);

        /// <summary>
        /// Under 8 items it is a plain loop; up to 128 it uses eight interleaved accumulators;
        /// above that it splits at half rounded down to a multiple of 8. Example: n=300 splits into
        /// 144 and 156, and then 144 into 72+72 and 156 into 72+84.
        /// </summary>
        private static double Pw(double[] a, int s, int n)
        {
            if (n < 8)
            {
                double r = 0.0;
                for (int i = 0; i < n; i++) r += a[s + i];
                return r;
            }
            if (n <= 128)
            {
                double r0 = a[s], r1 = a[s + 1], r2 = a[s + 2], r3 = a[s + 3];
                double r4 = a[s + 4], r5 = a[s + 5], r6 = a[s + 6], r7 = a[s + 7];
                int i = 8;
                // The loop runs only up to the last full block of 8; the remainder is added after
                // the accumulators are combined.
                for (; i < n - (n % 8); i += 8)
                {
                    r0 += a[s + i]; r1 += a[s + i + 1]; r2 += a[s + i + 2]; r3 += a[s + i + 3];
                    r4 += a[s + i + 4]; r5 += a[s + i + 5]; r6 += a[s + i + 6]; r7 += a[s + i + 7];
                }
                double tot = ((r0 + r1) + (r2 + r3)) + ((r4 + r5) + (r6 + r7));
                for (; i < n; i++) tot += a[s + i];
                return tot;
            }
            int mid = n / 2;
            mid -= mid % 8;
            return Pw(a, s, mid) + Pw(a, s + mid, n - mid);
        }

        public static double SumIdx(double[] a, IList<int> idx)
        {
            var v = new double[idx.Count];
            for (int i = 0; i < v.Length; i++) v[i] = a[idx[i]];
            return Sum(v);
        }

        public static double SumMask(double[] a, bool[] m)
        {
            var l = new List<double>();
            for (int i = 0; i < a.Length; i++) if (m[i]) l.Add(a[i]);
            return Sum(l.ToArray());
        }

        public static double SumReduceAt(double[] a, int ini, int fim)
        {
            // The first element is added alone to the pairwise sum of the rest; a range of length
            // 0 or 1 returns a[ini].
            if (fim - ini <= 1) return a[ini];
            return a[ini] + Pw(a, ini + 1, fim - ini - 1);
        }

        public static double Mean(double[] a) => a.Length == 0 ? double.NaN : Sum(a) / a.Length;

        /// (lo+hi)/2 no tamanho par.
        public static double Median(double[] a)
        {
            int n = a.Length;
            if (n == 0) return double.NaN;
            var s = (double[])a.Clone();
            System.Array.Sort(s);
            return n % 2 == 1 ? s[n / 2] : (s[n / 2 - 1] + s[n / 2]) / 2.0;
        }

        public static double MedianIdx(double[] a, IList<int> idx)
        {
            var v = new double[idx.Count];
            for (int i = 0; i < v.Length; i++) v[i] = a[idx[i]];
            return Median(v);
        }

        /// kind='stable'.
        public static int[] ArgsortStable(double[] k)
        {
            var idx = new int[k.Length];
            for (int i = 0; i < idx.Length; i++) idx[i] = i;
            System.Array.Sort(idx, (x, y) =>
            {
                int c = k[x].CompareTo(k[y]);
                return c != 0 ? c : x.CompareTo(y);
            });
            return idx;
        }

        /// Desempate estavel: pela ordem original.
        public static int[] ArgsortStable(long[] k)
        {
            var idx = new int[k.Length];
            for (int i = 0; i < idx.Length; i++) idx[i] = i;
            System.Array.Sort(idx, (x, y) =>
            {
                int c = k[x].CompareTo(k[y]);
                return c != 0 ? c : x.CompareTo(y);
            });
            return idx;
        }

        /// searchsorted(a, v, 'right') ou 'left'.
        public static int SearchSorted(double[] a, double v, bool right)
        {
            int lo = 0, hi = a.Length;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                bool cai = right ? a[mid] <= v : a[mid] < v;
                if (cai) lo = mid + 1; else hi = mid;
            }
            return lo;
        }

        /// <summary>np.arange(start, stop, step)</summary>
        public static double[] Arange(double start, double stop, double step)
        {
            // Values are start + k*d rather than a running total, so the error does not grow. d is
            // step as it actually lands after adding it to start. Example: (0,1,0.3) gives
            // n=ceil(3.33)=4: 0, 0.3, 0.6, 0.9.
            int n = (int)Math.Ceiling((stop - start) / step);
            if (n <= 0) return new double[0];
            var r = new double[n];
            r[0] = start;
            if (n > 1)
            {
                double d = (start + step) - start;
                r[1] = start + d;
                for (int k = 2; k < n; k++) r[k] = start + k * d;
            }
            return r;
        }

        /// <summary>np.histogram(a, bins=nbins, weights=w) com intervalos (edges) explicitos.</summary>
        public static double[] Histogram(double[] a, double[] w, double[] edges)
        {
            int nbins = edges.Length - 1;
            var cumAll = new double[edges.Length];
            const int CH = 65536;
            for (int c0 = 0; c0 < a.Length; c0 += CH)
            {
                int m = Math.Min(CH, a.Length - c0);
                var ac = new double[m]; var wc = new double[m];
                System.Array.Copy(a, c0, ac, 0, m); System.Array.Copy(w, c0, wc, 0, m);
                var ordc = ArgsortStable(ac);
                var sac = new double[m];
                var cum = new double[m + 1];
                double s = 0.0;
                for (int i = 0; i < m; i++) { sac[i] = ac[ordc[i]]; s += wc[ordc[i]]; cum[i + 1] = s; }
                for (int k = 0; k < edges.Length; k++)
                {
                    int p = SearchSorted(sac, edges[k], k == edges.Length - 1);
                    cumAll[k] += cum[p];
                }
            }
            var hist = new double[nbins];
            for (int i = 0; i < nbins; i++) hist[i] = cumAll[i + 1] - cumAll[i];
            return hist;
        }

        /// Python %: sinal do divisor.
        public static double PyMod(double a, double b)
        {
            double r = a % b;
            // Example: -1 % 3 is -1 in C#; the signs differ, so 3 is added, giving 2. A zero
            // result takes the divisor's sign, so PyMod(3,-3) is -0.0.
            if (r != 0 && ((b < 0) != (r < 0))) r += b;
            else if (r == 0) r = b < 0 ? -0.0 : 0.0;
            return r;
        }

        /// round(x, d) do Python: metade para o par, decidida exatamente pelos bits do double.
        public static double PyRound(double x, int d)
        {
            if (double.IsNaN(x) || double.IsInfinity(x)) return x;
            double p = P10[d];
            double y = x * p;
            if (Math.Abs(y) > 1e15) return x;
            double f = Math.Floor(y);
            double frac = y - f;
            double r;
            // Only when the fraction is within 1e-7 of one half is the exact test used. Example:
            // 2.675 at d=2 gives y near 267.49999999999997; its exact binary value is below 267.5,
            // so the result is 2.67.
            if (Math.Abs(frac - 0.5) > 1e-7) r = frac < 0.5 ? f : f + 1.0;
            else
            {
                int c = CmpExato(x, d, f);
                if (c < 0) r = f;
                else if (c > 0) r = f + 1.0;
                else r = Math.Abs(f) % 2.0 == 0.0 ? f : f + 1.0;
            }
            double res = r / p;
            // Keeps the sign of a negative input that rounds to zero.
            if (res == 0.0 && x < 0.0) res = -0.0;
            return res;
        }

        // Compara x * 10^d com f + 0.5 sem arredondar.
        private static int CmpExato(double x, int d, double f)
        {
            long bits = BitConverter.DoubleToInt64Bits(x);
            bool neg = bits < 0;
            int exp = (int)((bits >> 52) & 0x7FF);
            long man = bits & 0xFFFFFFFFFFFFFL;
            if (exp == 0) exp = 1;
            else man |= 1L << 52;
            exp -= 1075;
            var lhs = new BigInteger(man) * BigInteger.Pow(10, d) * 2;
            if (neg) lhs = -lhs;
            var rhs = new BigInteger(2.0 * f + 1.0);
            if (exp >= 0) lhs <<= exp;
            else rhs <<= -exp;
            return lhs.CompareTo(rhs);
        }

        public static double Clip01(double x) => Math.Min(Math.Max(x, 0.0), 1.0);

        public static double Hypot(double x, double y) => Math.Sqrt(x * x + y * y);

        // round exato: compara x com os limiares binarios (como o Python faz no C).
        private static readonly double[] P10 = { 1, 10, 100, 1000, 10000, 100000, 1e6 };
    }

    #endregion

    /// <summary>Face de uma parede (linhas do desenho que a formam).</summary>
    public sealed class FaceParede
    {
        public string Lado;
        public double X0, Y0, X1, Y1;
        public List<string> Linhas = new List<string>();
    }
}
