/*
 * Measures a tag's text box in a view and expresses it in the plane spanned by right and up. Medir
 * reads the bounding box and maps its centre and corners through the box transform when that
 * transform is not identity. It returns the centre as an offset from the tag head, plus half-sizes
 * along U and V, and falha gives the reason when no measure comes out.
 */
#nullable enable
using System;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    internal static class MedidorCaixaTexto
    {
        internal const int FALHA_NENHUMA   = 0; // medida obtida
        internal const int FALHA_BB_NULO   = 1; // API nao deu caixa
        internal const int FALHA_ERRO      = 2; // erro na leitura

        /// <summary>
        /// Dot products with right and up; u and v are distances along those axes only when right
        /// and up are unit vectors.
        /// </summary>
        internal static void Uv(XYZ p, XYZ right, XYZ up, out double u, out double v)
        {
            u = p.X * right.X + p.Y * right.Y + p.Z * right.Z;
            v = p.X * up.X + p.Y * up.Y + p.Z * up.Z;
        }

        // Monta o ponto a partir de (u, v), deslocando refPt no plano right/up.
        internal static XYZ Pt(double u, double v, XYZ refPt, XYZ right, XYZ up)
        {
            // Shifts refPt by the (u, v) difference, so refPt's component off the plane is kept.
            Uv(refPt, right, up, out double u0, out double v0);
            double du = u - u0, dv = v - v0;
            return new XYZ(refPt.X + right.X * du + up.X * dv,
                           refPt.Y + right.Y * du + up.Y * dv,
                           refPt.Z + right.Z * du + up.Z * dv);
        }

        // Mede a caixa da tag na vista: offset do centro da caixa em relacao a cabeca e meia-caixa em U/V.
        internal static CaixaTextoTag Medir(IndependentTag tag, View vista, XYZ right, XYZ up, out int falha)
        {
            CaixaTextoTag cx = default(CaixaTextoTag);
            falha = FALHA_NENHUMA;
            try
            {
                // No box in this view: cx stays default, so Ok is false.
                BoundingBoxXYZ bb = tag.get_BoundingBox(vista);
                if (bb == null)
                {
                    falha = FALHA_BB_NULO;
                    return cx;
                }

                Transform? transformada;
                // A failing Transform read is handled like no transform, and Min and Max are then
                // used as model coordinates.
                try
                {
                    transformada = bb.Transform;
                }
                catch
                {
                    transformada = null;
                }
                bool identidade = transformada == null || transformada.IsIdentity;

                Uv(tag.TagHeadPosition, right, up, out double uCabeca, out double vCabeca);

                XYZ min = bb.Min;
                XYZ max = bb.Max;
                XYZ centro = new XYZ((min.X + max.X) * 0.5, (min.Y + max.Y) * 0.5, (min.Z + max.Z) * 0.5);
                if (!identidade) centro = transformada!.OfPoint(centro);
                Uv(centro, right, up, out double uCentro, out double vCentro);

                // Meia-caixa pela envolvente dos oito cantos projetados.
                double envU = 0.0, envV = 0.0;
                // Bits 0, 1 and 2 of canto choose max or min in X, Y and Z; canto 5 (binary 101)
                // gives (max.X, min.Y, max.Z).
                for (int canto = 0; canto < 8; canto++)
                {
                    XYZ p = new XYZ((canto & 1) == 0 ? min.X : max.X,
                                    (canto & 2) == 0 ? min.Y : max.Y,
                                    (canto & 4) == 0 ? min.Z : max.Z);
                    if (!identidade) p = transformada!.OfPoint(p);
                    Uv(p, right, up, out double uCanto, out double vCanto);
                    if (Math.Abs(uCanto - uCentro) > envU) envU = Math.Abs(uCanto - uCentro);
                    if (Math.Abs(vCanto - vCentro) > envV) envV = Math.Abs(vCanto - vCentro);
                }

                double meiaU = envU;
                double meiaV = envV;
                bool exata = false;
                // Only an axis-aligned box gets the projected half extents, capped by the envelope
                // and marked exact; otherwise the envelope stands and MeiaExata stays false.
                if (identidade && SaidaRealComum.MeiaCaixaNoPlanoDaVista(
                        (max.X - min.X) * 0.5, (max.Y - min.Y) * 0.5, (max.Z - min.Z) * 0.5,
                        right.X, right.Y, right.Z, up.X, up.Y, up.Z,
                        out double projU, out double projV))
                {
                    meiaU = Math.Min(projU, envU);
                    meiaV = Math.Min(projV, envV);
                    exata = true;
                }

                cx.OffU = uCentro - uCabeca;
                cx.OffV = vCentro - vCabeca;
                cx.MeiaU = meiaU;
                cx.MeiaV = meiaV;
                cx.MeiaExata = exata;
                cx.Ok = true;
            }
            catch
            {
                // Any exception while reading is reported as FALHA_ERRO with Ok false.
                falha = FALHA_ERRO;
                cx.Ok = false;
            }
            return cx;
        }
    }
}
#pragma warning restore CS1591
