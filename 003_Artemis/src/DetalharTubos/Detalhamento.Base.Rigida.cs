using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Globalization;

namespace DetalharTubos
{
    // Caixa PRESA A CABECA (05.2.59 / D-343): o centro da tag sai da cabeca mais o deslocamento
    // girado pela direcao legivel, para o tubo girado na tela ou a vista fora dos eixos do modelo.
    public partial class Detalhamento : IExternalCommand
    {
        private int _rigidaD343Caixas;

        private static bool CaixaPresaACabecaValeTubo(bool nosEixos, double du, double dv, bool meio)
        {
            bool alinhado = Math.Abs(Math.Abs(du) - 1) < 1e-6 || Math.Abs(Math.Abs(dv) - 1) < 1e-6;
            return !nosEixos || !alinhado;
        }

        private bool CentroRigidoDaTagTubo(Plano p, IndependentTag tag, out double cU, out double cV)
        {
            cU = cV = double.NaN;
            if (p == null || tag == null) return false;
            UvDePt(tag.TagHeadPosition, out double hU, out double hV);
            CentroRigidoPelaCabecaTubo(hU, hV, p.DuDir, p.DvDir, p.HeadOffU, p.HeadOffV, out cU, out cV);
            return !double.IsNaN(cU) && !double.IsNaN(cV) && !double.IsInfinity(cU) && !double.IsInfinity(cV);
        }

        // a caixa da tag montada no centro rigido com a envolvente da tag girada
        private bool CaixaRigidaDaTagD343Tubo(Plano p, ElementId tagId, ref double uMin, ref double vMin, ref double uMax, ref double vMax)
        {
            if (p == null || !(p.TagW > 0) || !(p.TagH > 0) || !CaixaPresaACabecaValeTubo(VistaNosEixosDoModeloTubo(), p.DuDir, p.DvDir, PlanoDoMeioTubo(p))) return false;
            if (!(_doc.GetElement(tagId) is IndependentTag tag) || !CentroRigidoDaTagTubo(p, tag, out double cU, out double cV)) return false;
            DirLegivelTubo(p.DuDir, p.DvDir, out double c, out double s);
            double eU = Math.Abs(c) * p.TagW / 2 + Math.Abs(s) * p.TagH / 2;
            double eV = Math.Abs(s) * p.TagW / 2 + Math.Abs(c) * p.TagH / 2;
            uMin = cU - eU; uMax = cU + eU; vMin = cV - eV; vMax = cV + eV;
            _rigidaD343Caixas++;
            return true;
        }

        // depois do Create e do delta fino: leva o centro rigido ao centro planejado
        private void CorrigirPelaCabecaRigidaTubo(Plano p, IndependentTag tag)
        {
            if (p == null || tag == null || !CaixaPresaACabecaValeTubo(VistaNosEixosDoModeloTubo(), p.DuDir, p.DvDir, PlanoDoMeioTubo(p))) return;
            if (!CentroRigidoDaTagTubo(p, tag, out double cU, out double cV)) return;
            double mu = p.UTag - cU, mv = p.VTag - cV;
            if (Math.Sqrt(mu * mu + mv * mv) > MmP(0.05)) MoverTagD343Tubo(tag, mu, mv);
        }

        private void ZerarRigidaD343Tubo()
        {
            _rigidaD343Caixas = 0;
        }

        private void LogResumoRigidaD343Tubo()
        {
            LogTubo(string.Format(CultureInfo.InvariantCulture, "  [TUBO-D343] caixa PRESA A CABECA: {0} caixa(s) de tag remontada(s) pelo centro rigido", _rigidaD343Caixas));
        }

        private string TrechoAltura3DD343()
        {
            return string.Format(CultureInfo.InvariantCulture, "altura 3D: {0} tentada(s), {1} corrigida(s), {2} sem corte (antes min {3:0.00}, depois max {4:0.00})",
                _alt3DTentadas, _alt3DCorrigidas, _alt3DSemCorte, _alt3DAntesMin, _alt3DDepoisMax);
        }

        // D-376: a cabeca de uma tag com leader so desliza enquanto fica no trecho do tubo (a
        // projecao dela no eixo cai entre as pontas, com a tolerancia)
        private static bool CabecaDentroDoTrechoD376(double u, double v, double su0, double sv0, double su1, double sv1, double tol)
        {
            double du = su1 - su0, dv = sv1 - sv0, len = Math.Sqrt(du * du + dv * dv);
            if (len < 1e-12) return Math.Sqrt((u - su0) * (u - su0) + (v - sv0) * (v - sv0)) <= tol;
            double t = ((u - su0) * du + (v - sv0) * dv) / len;
            return t >= -tol && t <= len + tol;
        }

        // Cabeca (o retangulo no centro rigido) e linha (da cabeca ao pe no tubo) de uma tag
        // planejada; cab/lin = {cU, cV, meiaLen, meiaLarg, ang}. false quando a linha nao tem tamanho.
        private static bool CabecaELinhaPelaCabecaTubo(double hU, double hV, double offU, double offV, double c, double s,
            double meiaW, double meiaH, double eU, double eV, double iU, double iV, double larg, out double[] cab, out double[] lin)
        {
            cab = new double[] { hU + offU, hV + offV, meiaW, meiaH, Math.Atan2(s, c) };
            PeNoSegmentoTubo(hU, hV, eU, eV, iU, iV, out double pu, out double pv);
            double du = pu - hU, dv = pv - hV, len = Math.Sqrt(du * du + dv * dv);
            lin = new double[] { (hU + pu) / 2, (hV + pv) / 2, len / 2, larg, Math.Atan2(dv, du) };
            return len > larg;
        }

        internal static bool EhPontaSobrePontaTubo(double angGraus)
        {
            return double.IsNaN(angGraus) || double.IsInfinity(angGraus);
        }
    }
}
