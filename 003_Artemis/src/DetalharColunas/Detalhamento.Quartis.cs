/*
 * Computes linearly interpolated percentiles over an already sorted list, quartiles from them, and
 * a Tukey upper fence from raw values, which it sorts into a copy first. It also sums a pairwise
 * proximity potential between candidate positions and cuts millimetre values into integer bands.
 */
using System;
using System.Collections.Generic;

namespace DetalharColunas
{
    public partial class Detalhamento
    {
        // ------------------------------------------------------------------
        // Percentis e Tukey dos cortes por quartil do motor individual
        // ------------------------------------------------------------------

        private static double PercentilOrdenado(List<double> ord, double p)
        {
            if (ord == null || ord.Count == 0) return 0.0;
            if (ord.Count == 1) return ord[0];
            // Example: 5 sorted values and p = 0.25 give pos 1.0, so i == j and ord[1] returns; 4
            // values give pos 0.75, three quarters of the way from ord[0] to ord[1].
            double pos = (ord.Count - 1) * p;
            int i = (int)Math.Floor(pos);
            int j = (int)Math.Ceiling(pos);
            if (i == j) return ord[i];
            return ord[i] + (pos - i) * (ord[j] - ord[i]);
        }

        private static double PrimeiroQuartil(List<double> ord)
        {
            return PercentilOrdenado(ord, 0.25);
        }

        private static double UltimoQuartil(List<double> ord)
        {
            return PercentilOrdenado(ord, 0.75);
        }

        private static double LimiteOutlierTukey(List<double> valoresBrutos)
        {
            // Under four values, or a zero spread, gives double.MaxValue, so nothing counts as an
            // outlier.
            if (valoresBrutos == null || valoresBrutos.Count < 4) return double.MaxValue;
            // Sorting a copy leaves the caller's list in its order.
            List<double> ord = new List<double>(valoresBrutos);
            ord.Sort();
            double q25 = PrimeiroQuartil(ord);
            double q75 = UltimoQuartil(ord);
            double iqr = q75 - q25;
            if (iqr <= 0) return double.MaxValue;
            return q75 + 1.5 * iqr;
        }

        // Potencial entre pares de posicoes: cai com a quinta potencia da distancia.
        private static void DensidadeEntrePosicoes(List<PosicaoCandidata> pos, double[] saida)
        {
            // saida must hold at least pos.Count slots; it is zeroed so each call starts fresh.
            for (int k = 0; k < pos.Count; k++) saida[k] = 0.0;
            for (int a = 0; a < pos.Count; a++)
            {
                for (int b = a + 1; b < pos.Count; b++)
                {
                    double du = pos[a].u - pos[b].u;
                    double dv = pos[a].v - pos[b].v;
                    double d2 = du * du + dv * dv;
                    // Coincident positions add a fixed 1e6 to both instead of dividing by zero.
                    if (d2 <= 0.0)
                    {
                        saida[a] += 1e6;
                        saida[b] += 1e6;
                        continue;
                    }
                    // d2 squared times sqrt(d2) is the distance to the fifth power: distance 2
                    // adds about 1/32 to both positions.
                    double interacao = 1.0 / (d2 * d2 * Math.Sqrt(d2) + 1e-06);
                    saida[a] += interacao;
                    saida[b] += interacao;
                }
            }
        }

        private static int FaixaLeader(double mm)
        {
            // Five-millimetre bands: 12.7 mm falls in band 2.
            return (int)Math.Floor(mm / 5.0);
        }

        private static int FaixaQuartil(double mm)
        {
            return (int)Math.Floor(mm / 1.0);
        }

        private static string NomeDoTipoObst(TipoObstaculo tipo)
        {
            return tipo.ToString();
        }
    }
}
