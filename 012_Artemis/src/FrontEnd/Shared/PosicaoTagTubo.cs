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

        /// <summary>Distancia (com sinal, + = para cima na tela) do eixo do tubo ao centro da caixa da tag:
        /// acima/abaixo encostada no tubo com a margem, meio sobre o eixo; offV desloca a caixa.</summary>
        public static double CentroDaCaixa(string posicao, double raio, double h, double offV, double margem)
        {
            double encosto = raio + margem + h / 2.0;
            if (posicao == "meio") return offV;
            return (posicao == "abaixo" ? -encosto : encosto) + offV;
        }

        /// <summary>O centro da caixa com o offset do usuario (pes de modelo, + = para cima).</summary>
        public static double CentroDaCaixaComOffset(string posicao, double raio, double h, double offV, double margem, double offFt)
        {
            return CentroDaCaixa(posicao, raio, h, offV, margem) + offFt;
        }

        /// <summary>Quanto a caixa (altura, centro com sinal a partir do eixo) invade o tubo pelo lado da posicao;
        /// negativo = folga. No meio nao ha lado.</summary>
        public static double Sobreposicao(string posicao, double raio, double altura, double centro)
        {
            if (posicao == "meio") return 0.0;
            return posicao == "abaixo" ? centro + altura / 2.0 + raio : raio - (centro - altura / 2.0);
        }

        /// <summary>Tubo alinhado a tela: a caixa perde o lado que cruza o eixo (mais a folga), mantendo ao menos
        /// a altura da tag do lado de fora; excessoFt = quanto ela passava do eixo. false se o tubo esta girado.</summary>
        public static bool CaixaSemOEixoTela(double du, double dv, double uPipe, double vPipe, double tagH, double folga,
            ref double uMin, ref double vMin, ref double uMax, ref double vMax, ref double excessoFt)
        {
            double n = Math.Sqrt(du * du + dv * dv);
            if (n < EPS || tagH <= 0) return false;
            bool horizontal = Math.Abs(dv / n) < 1e-6, vertical = Math.Abs(du / n) < 1e-6;
            if (!horizontal && !vertical) return false;
            if (horizontal) _TirarEixo(vPipe, tagH, folga, ref vMin, ref vMax, ref excessoFt);
            else _TirarEixo(uPipe, tagH, folga, ref uMin, ref uMax, ref excessoFt);
            return true;
        }

        /// <summary>Tubo girado: a tag (tagW x tagH, girada com o tubo, afastada do eixo) vai para o seu lado do
        /// eixo com a folga; a caixa vira o envelope da tag girada. excessoFt = quanto ela cruzava o eixo.</summary>
        public static bool CaixaSemOEixoTelaGirada(double du, double dv, double uPipe, double vPipe, double tagW, double tagH,
            double afastamento, double folga, ref double uMin, ref double vMin, ref double uMax, ref double vMax, ref double excessoFt)
        {
            double n = Math.Sqrt(du * du + dv * dv);
            if (n < EPS || tagW <= 0 || tagH <= 0) return false;
            du /= n; dv /= n;
            double perpU, perpV;
            PerpDaTela(du, dv, out perpU, out perpV);
            double lado = afastamento < 0 ? -1.0 : 1.0;
            double perto = Math.Abs(afastamento) - tagH / 2.0;
            excessoFt = perto < folga ? folga - perto : 0.0;
            double afast = lado * (Math.Abs(afastamento) + excessoFt);
            double along = ((uMin + uMax) / 2.0 - uPipe) * du + ((vMin + vMax) / 2.0 - vPipe) * dv;
            double uc = uPipe + du * along + perpU * afast, vc = vPipe + dv * along + perpV * afast;
            double hu = tagW / 2.0 * Math.Abs(du) + tagH / 2.0 * Math.Abs(perpU);
            double hv = tagW / 2.0 * Math.Abs(dv) + tagH / 2.0 * Math.Abs(perpV);
            uMin = uc - hu; uMax = uc + hu; vMin = vc - hv; vMax = vc + hv;
            return true;
        }

        private static void _TirarEixo(double eixo, double tagH, double folga, ref double min, ref double max, ref double excesso)
        {
            if (min >= eixo + folga || max <= eixo - folga) { excesso = 0.0; return; }
            if ((min + max) / 2.0 >= eixo)
            {
                excesso = eixo + folga - min;
                min = eixo + folga;
                if (max - min < tagH) max = min + tagH;
            }
            else
            {
                excesso = max - (eixo - folga);
                max = eixo - folga;
                if (max - min < tagH) min = max - tagH;
            }
        }
    }
}
