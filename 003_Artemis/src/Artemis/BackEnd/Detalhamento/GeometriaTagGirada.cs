using System;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>Geometria de retangulos girados (OBB) no plano UV: envelope e colisao por eixos separadores.</summary>
    public static class GeometriaTagGirada
    {
        /// <summary>Meia largura, em U, do envelope alinhado do retangulo girado.</summary>
        public static double MeiaEnvolventeU(double cos, double sin, double meiaLen, double meiaAlt)
        {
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
            hu1 += folga; hv1 += folga; hu2 += folga; hv2 += folga;
            double du = u2 - u1, dv = v2 - v1;
            double[][] eixos = { new[] { cos1, sin1 }, new[] { -sin1, cos1 }, new[] { cos2, sin2 }, new[] { -sin2, cos2 } };
            foreach (double[] e in eixos)
            {
                double r1 = hu1 * Math.Abs(cos1 * e[0] + sin1 * e[1]) + hv1 * Math.Abs(-sin1 * e[0] + cos1 * e[1]);
                double r2 = hu2 * Math.Abs(cos2 * e[0] + sin2 * e[1]) + hv2 * Math.Abs(-sin2 * e[0] + cos2 * e[1]);
                if (Math.Abs(du * e[0] + dv * e[1]) > r1 + r2) return false;
            }
            return true;
        }
    }
}
