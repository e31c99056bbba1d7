using System;
using System.Collections.Generic;
using System.Globalization;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;

namespace DetalharTubos
{
    // Auxiliares da peca base: ids, conversoes de papel, leitura do cfg, direcao legivel e a
    // cabeca girada da tag. Pequenos e sem estado proprio.
    public partial class Detalhamento
    {
        private static long IdTuboF(Element pipe) { return pipe == null ? 0L : ElementIdCompat.ValorId(pipe.Id); }

        private static long IdSymF(FamilySymbol sym) { return sym == null ? 0L : ElementIdCompat.ValorId(sym.Id); }

        // id que nunca lanca: -1 para um elemento nulo ou ja apagado
        private static long SafeId(Element el)
        {
            try { return el == null ? -1L : ElementIdCompat.ValorId(el.Id); }
            catch { return -1L; }
        }

        private static int LerIntCfgTubo(string chave, int padrao)
        {
            return CfgLeitura.LerIntCfg(chave, padrao);
        }

        // mm de papel por pe de modelo na escala da vista (MmP ao contrario)
        private double FatorMmDeFolhaTubo()
        {
            double umMm = MmP(1.0);
            return umMm > 1e-12 ? 1.0 / umMm : 0d;
        }

        private double FtParaMmPapel(double ft) { return ft * FatorMmDeFolhaTubo(); }

        // chave de uma medida guardada: simbolo da tag x tipo do tubo
        private static string ChaveMedidaTubo(long idSym, long idTipo)
        {
            return idSym.ToString(CultureInfo.InvariantCulture) + "|" + idTipo.ToString(CultureInfo.InvariantCulture);
        }

        private static string MotivoDaFalhaDaMedidaTubo(Exception ex)
        {
            return ex == null ? "sem excecao" : ex.GetType().Name + ": " + ex.Message;
        }

        private string RotuloDoObstaculo(long id)
        {
            return _rotuloObst.TryGetValue(id, out string r) && !string.IsNullOrEmpty(r) ? r : "?";
        }

        private static string NomeVarianteTubo(int variante)
        {
            return "modelo " + (variante + 1).ToString(CultureInfo.InvariantCulture);
        }

        // faixa do comprimento do leader: 0 sem leader, 1 curto (ate 5 mm), 2 medio (ate 15 mm), 3 longo
        private static int FaixaLeaderTubo(double leaderMm)
        {
            if (leaderMm <= 1e-9) return 0;
            if (leaderMm <= 5.0) return 1;
            return leaderMm <= 15.0 ? 2 : 3;
        }

        // deslocamento do simbolo gravado no modelo (mm de papel), em pes
        private double OffsetFtTubo(SymClass sc) { return sc == null ? 0d : MmP(sc.OffsetMm); }

        private void MarcarOffsetNoPlanoTubo(Plano plano, SymClass sc)
        {
            if (plano == null || sc == null) return;
            plano.OffsetMm = sc.OffsetMm;
            plano.OffsetSentido = sc.Sentido;
            plano.Modelo = sc.Modelo;
            if (_grupoDoSymTubo.TryGetValue(sc, out string g)) _grupoDoPlanoTubo[plano] = g;
        }

        // o texto le da esquerda para a direita e de baixo para cima: a direcao do tubo e virada
        // quando apontaria para a esquerda (ou para baixo, na vertical)
        private static void DirLegivelTubo(double du, double dv, out double cosT, out double sinT)
        {
            double n = Math.Sqrt(du * du + dv * dv);
            if (n < 1e-12) { cosT = 1; sinT = 0; return; }
            cosT = du / n; sinT = dv / n;
            if (cosT < -1e-9 || (Math.Abs(cosT) <= 1e-9 && sinT < 0)) { cosT = -cosT; sinT = -sinT; }
        }

        // angulo em graus levado para (-90, 90]
        private static double AnguloLegivelDoTextoTubo(double graus)
        {
            double a = graus % 360.0;
            if (a > 180.0) a -= 360.0;
            if (a <= -180.0) a += 360.0;
            if (a > 90.0) a -= 180.0;
            else if (a <= -90.0) a += 180.0;
            return a;
        }

        // a cabeca da tag fica no centro menos o deslocamento girado pela direcao legivel
        private void OffsetCabecaGirado(Plano p, out double offU, out double offV)
        {
            DirLegivelTubo(p.DuDir, p.DvDir, out double c, out double s);
            offU = p.HeadOffU * c - p.HeadOffV * s;
            offV = p.HeadOffU * s + p.HeadOffV * c;
        }

        private static void CentroRigidoPelaCabecaTubo(double headU, double headV, double du, double dv,
            double offU, double offV, out double centroU, out double centroV)
        {
            DirLegivelTubo(du, dv, out double c, out double s);
            centroU = headU + offU * c - offV * s;
            centroV = headV + offU * s + offV * c;
        }

        // pe da perpendicular de (u0, v0) no segmento, preso as pontas
        private static void PeNoSegmentoTubo(double u0, double v0, double su0, double sv0, double su1, double sv1,
            out double u1, out double v1)
        {
            double du = su1 - su0, dv = sv1 - sv0, l2 = du * du + dv * dv;
            double t = l2 < 1e-18 ? 0 : ((u0 - su0) * du + (v0 - sv0) * dv) / l2;
            t = t < 0 ? 0 : (t > 1 ? 1 : t);
            u1 = su0 + du * t;
            v1 = sv0 + dv * t;
        }

        // leader quando pedido no plano; senao, quando a caixa da tag nao encosta no eixo do tubo
        private bool TemLeader(Plano p)
        {
            if (p == null) return false;
            if (p.ForcarLeader.HasValue) return p.ForcarLeader.Value;
            double n = Math.Sqrt(p.DuDir * p.DuDir + p.DvDir * p.DvDir);
            if (n < 1e-12) return false;
            double perp = Math.Abs((p.UTag - p.UPipe) * (-p.DvDir / n) + (p.VTag - p.VPipe) * (p.DuDir / n));
            double raio = RaioExternoTubo.Ler(p.Pipe);
            return perp > p.TagH * 0.5 + raio + MmP(1.0);
        }

        private void SomarCombinacoesNegoTubo(long combinacoes)
        {
            try { BatchMetrics.IncrementarCombinacoes(combinacoes); } catch { }
        }

        // raio externo do tubo em pes: metade do diametro externo quando o parametro existe,
        // senao metade do diametro nominal; 0 para o que nao e curva MEP
        private static class RaioExternoTubo
        {
            public static double Ler(Element el)
            {
                try
                {
                    double externo = el?.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER)?.AsDouble() ?? 0;
                    if (externo > 0) return externo * 0.5;
                    return ((el as MEPCurve)?.Diameter ?? 0) * 0.5;
                }
                catch { return 0; }
            }
        }
    }
}
