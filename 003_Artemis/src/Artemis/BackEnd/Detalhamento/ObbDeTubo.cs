using System;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Caixa orientada de um trecho reto (tubo, duto) no plano da vista (U = RightDirection,
    /// V = UpDirection, em pes): centro, meio comprimento ao longo do eixo, meia largura (meio
    /// diametro) e angulo do eixo. Base comum do ExtrairObbTubo de cada motor de tags; null quando
    /// o elemento nao e uma curva reta com diametro, e o motor cai no caminho da caixa alinhada.
    /// </summary>
    public static class ObbDeTubo
    {
        public static (double cU, double cV, double hLen, double hWid, double ang)? Extrair(Element el, View view)
        {
            if (view == null || !(el?.Location is LocationCurve lc) || !(lc.Curve is Line)) return null;
            double diam = (el as MEPCurve)?.Diameter ?? 0;
            if (diam <= 0) return null;
            XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
            double au = a.DotProduct(view.RightDirection), av = a.DotProduct(view.UpDirection);
            double bu = b.DotProduct(view.RightDirection), bv = b.DotProduct(view.UpDirection);
            double du = bu - au, dv = bv - av, len = Math.Sqrt(du * du + dv * dv);
            // trecho visto de ponta (prumada numa planta): sem eixo no plano
            if (len < 1e-6) return null;
            return ((au + bu) * 0.5, (av + bv) * 0.5, len * 0.5, diam * 0.5, Math.Atan2(dv, du));
        }
    }
}
