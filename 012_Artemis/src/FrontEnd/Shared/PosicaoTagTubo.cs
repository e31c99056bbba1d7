using System;
using System.Globalization;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>
    /// Posição da tag do tubo: offset em mm de FOLHA (+ = para cima na tela), por papel do trecho
    /// (sentido positivo ou negativo), limitado a ±5 mm em passos de 0,5 mm.
    /// </summary>
    public static class PosicaoTagTubo
    {
        public const double LIMITE_OFFSET_MM = 5.0;
        public const double PASSO_OFFSET_MM = 0.5;
        const double EPS = 1e-9;

        /// <summary>Negativo → -1; zero ou positivo → +1.</summary>
        public static int PapelDoSentido(int sentido) { return sentido < 0 ? -1 : 1; }

        public static double LimitarOffsetMm(double mm)
        {
            if (double.IsNaN(mm) || double.IsInfinity(mm)) return 0.0;
            return Math.Round(Math.Max(-LIMITE_OFFSET_MM, Math.Min(LIMITE_OFFSET_MM, mm)), 2);
        }

        /// <summary>O offset do papel; sem a exceção do lado, vale o offset antigo (os dois lados).</summary>
        public static double OffsetDoSentidoMm(double positivoMm, double negativoMm, double legadoMm, int sentido)
        {
            double proprio = PapelDoSentido(sentido) < 0 ? negativoMm : positivoMm;
            return LimitarOffsetMm(proprio != 0.0 ? proprio : legadoMm);
        }

        /// <summary>Anda 'passos' de 0,5 mm a partir de 'antes', na grade de 0,5 mm e dentro do limite.</summary>
        public static double PassoOffsetMm(double antes, int passos)
        {
            double alvo = LimitarOffsetMm(antes) + passos * PASSO_OFFSET_MM;
            return LimitarOffsetMm(Math.Round(alvo / PASSO_OFFSET_MM, MidpointRounding.AwayFromZero) * PASSO_OFFSET_MM);
        }

        /// <summary>"+1,5 mm", "-2 mm", "0 mm".</summary>
        public static string TextoOffsetMm(double mm)
        {
            return LimitarOffsetMm(mm).ToString("+0.##;-0.##;0", CultureInfo.GetCultureInfo("pt-BR")) + " mm";
        }

        /// <summary>mm de folha → pés de modelo na escala da vista (1:escala).</summary>
        public static double OffsetFolhaParaModelo(double mm, double escala)
        {
            return mm * escala / 304.8;
        }

        /// <summary>Perpendicular unitária à direção do tubo na tela, apontando para cima (ou para a esquerda na vertical).</summary>
        public static void PerpDaTela(double du, double dv, out double perpU, out double perpV)
        {
            double n = Math.Sqrt(du * du + dv * dv);
            if (n < EPS) { perpU = 0; perpV = 1; return; }
            perpU = -dv / n;
            perpV = du / n;
            if (perpV < -EPS || (Math.Abs(perpV) <= EPS && perpU > 0)) { perpU = -perpU; perpV = -perpV; }
        }

        /// <summary>O trecho anda no sentido positivo da tela: para a direita, ou para cima quando vertical.</summary>
        public static bool SentidoPositivoNaTela(double du, double dv)
        {
            double n = Math.Sqrt(du * du + dv * dv);
            if (n < EPS) return true;
            return Math.Abs(du / n) > 1e-6 ? du > 0 : dv > 0;
        }
    }
}
