using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Medidas para posicionar a etiqueta da ponta de tubo: peso dos aneis,
    /// colisao com as caixas desenhadas e direcoes de afastamento.</summary>
    internal static class ApertoPontaTubo
    {
        /// <summary>Peso do anel no escore: sem aneis nada, fora do primeiro anel 1,
        /// senao os aneis (ate o teto) vezes o peso do anel.</summary>
        internal static int Peso(bool anelPrimeiro, int aneis, int pesoAnel, int anelTeto)
        {
            if (aneis <= 0) return 0;
            if (!anelPrimeiro) return 1;
            // The ring count is capped at anelTeto-1. For example, with aneis=5, teto=4 and
            // peso=3, the result is 9.
            return Math.Min(aneis, anelTeto - 1) * pesoAnel;
        }

        /// <summary>A caixa nao colide exatamente (recuo 0) com nenhuma caixa, mas
        /// colide com alguma quando se soma a folga.</summary>
        internal static bool Apertada(double u, double v, double cos, double sin, double meiaLen, double meiaAlt,
            System.Collections.Generic.IList<double[]> caixas, double folga)
        {
            if (caixas == null || caixas.Count == 0 || folga <= 0) return false;
            bool aperta = false;
            foreach (var c in caixas)
            {
                // Any exact collision means it is not tight but blocked, so the check ends there.
                if (GeometriaTagGirada.ObbColideObb(u, v, cos, sin, meiaLen, meiaAlt,
                        c[0], c[1], c[2], c[3], c[4], c[5], 0)) return false;
                if (GeometriaTagGirada.ObbColideObb(u, v, cos, sin, meiaLen, meiaAlt,
                        c[0], c[1], c[2], c[3], c[4], c[5], folga)) aperta = true;
            }
            return aperta;
        }

        /// <summary>A direcao fica a no maximo <paramref name="graus"/> da vertical.</summary>
        internal static bool QuaseVertical(double du, double dv, double graus)
        {
            double n = Math.Sqrt(du * du + dv * dv);
            if (n < 1e-12) return false;
            // Two epsilons keep exactly vertical and zero vectors well behaved. A zero direction
            // never counts as vertical.
            return Math.Abs(dv) / n >= Math.Cos(graus * Math.PI / 180) - 1e-12;
        }

        /// <summary>Alguma das pontas fica a no maximo <paramref name="tol"/> do ponto.</summary>
        internal static bool PontaPresa(double x, double y, System.Collections.Generic.IList<double[]> pontas, double tol)
        {
            if (pontas == null) return false;
            foreach (var p in pontas)
            {
                double dx = p[0] - x;
                double dy = p[1] - y;
                if (dx * dx + dy * dy <= tol * tol) return true;
            }
            return false;
        }

        /// <summary>Direcao unitaria da origem ao ponto; falso se coincidem.</summary>
        internal static bool DirecaoParaFora(double oU, double oV, double xU, double xV, out double dU, out double dV)
        {
            dU = xU - oU; dV = xV - oV;
            double n = Math.Sqrt(dU * dU + dV * dV);
            if (n < 1e-12) { dU = dV = 0; return false; }
            dU /= n; dV /= n;
            return true;
        }

        /// <summary>Afastamentos da folga ate o alcance, de passo em passo.</summary>
        internal static IEnumerable<double> Afastamentos(double folga, double passo, double alcance)
        {
            // A zero step or an inverted range yields nothing. The 10000 cap bounds the loop, and
            // the 1e-9 keeps the end value despite rounding.
            if (passo <= 1e-12 || alcance < folga) yield break;
            int n = 0;
            double g = folga;
            while (g <= alcance + 1e-9 && n < 10000)
            {
                yield return g;
                g += passo;
                n++;
            }
        }

        /// <summary>O anel seguinte, para baixo ou para cima, nunca abaixo de zero.</summary>
        internal static int AnelDaAlem(int k, bool deBaixo)
        {
            return Math.Max(0, deBaixo ? k - 1 : k + 1);
        }
    }
}
