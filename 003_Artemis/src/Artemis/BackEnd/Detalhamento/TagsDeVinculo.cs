using System;
using System.Globalization;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Modelo vindo de IFC no lote (EscolhasDoLote.IfcNoLote): as pecas chegam sem conectores e com
    /// nomes "Familia:Tipo". Aqui, o que os motores de tag precisam a mais para elas: o contexto das
    /// regras com os nomes limpos e a descricao do IFC, a medida que separa pecas de mesmo nome, a
    /// peca que e parte de uma conexao e a peca solta, sem tubo a vista.
    /// </summary>
    public static class TagsDeVinculo
    {
        /// <summary>Folga (pes) ao comparar caixas de pecas e tubos do IFC.</summary>
        private const double FOLGA_FT = 0.05;

        public static void CompletarContextoIfc(Element el, ContextoConexao ctx)
        {
            if (!EscolhasDoLote.IfcNoLote || el == null || ctx == null) return;
            ctx.Familia = EscolhasDoLote.NomeIfc(ctx.Familia);
            ctx.Tipo = EscolhasDoLote.NomeIfc(ctx.Tipo);
            if (string.IsNullOrEmpty(ctx.Descricao))
            {
                Parameter p = el.LookupParameter("IfcDescription");
                ctx.Descricao = p == null ? "" : p.AsString() ?? "";
            }
        }

        /// <summary>As medidas da caixa em mm, da maior para a menor ("300x150x80").</summary>
        public static string MedidaIfc(Element el)
        {
            BoundingBoxXYZ bb = el == null ? null : el.get_BoundingBox(null);
            if (bb == null) return "?";
            double[] m = { (bb.Max.X - bb.Min.X) * 304.8, (bb.Max.Y - bb.Min.Y) * 304.8, (bb.Max.Z - bb.Min.Z) * 304.8 };
            Array.Sort(m);
            return string.Format(CultureInfo.InvariantCulture, "{0:0}x{1:0}x{2:0}", m[2], m[1], m[0]);
        }

        /// <summary>Peca do IFC sem conectores cuja caixa cabe na de uma conexao: e parte dela.</summary>
        public static bool InternoDeConexaoIfc(Element el, string familia, string tipo, out string nomeHost)
        {
            nomeHost = null;
            if (!EscolhasDoLote.IfcNoLote || el == null || el.Document == null || _TemConectores(el)) return false;
            BoundingBoxXYZ bb = el.get_BoundingBox(null);
            if (bb == null) return false;
            foreach (Element c in new FilteredElementCollector(el.Document).OfCategory(BuiltInCategory.OST_PipeFitting).WhereElementIsNotElementType())
            {
                if (c.Id == el.Id) continue;
                BoundingBoxXYZ cb = c.get_BoundingBox(null);
                if (cb == null || !_Contem(cb, bb, FOLGA_FT)) continue;
                nomeHost = EscolhasDoLote.NomeIfc((c.Document.GetElement(c.GetTypeId()) as ElementType)?.FamilyName ?? c.Name);
                return true;
            }
            return false;
        }

        /// <summary>Peca do IFC sem conectores que nenhum tubo visivel na vista toca: nao recebe tag.</summary>
        public static bool PecaIfcSemTuboVisivel(Element el, View view)
        {
            if (!EscolhasDoLote.IfcNoLote || el == null || el.Document == null || view == null || _TemConectores(el)) return false;
            BoundingBoxXYZ bb = el.get_BoundingBox(null);
            if (bb == null) return false;
            foreach (Element t in new FilteredElementCollector(el.Document, view.Id).OfCategory(BuiltInCategory.OST_PipeCurves).WhereElementIsNotElementType())
            {
                BoundingBoxXYZ tb = t.get_BoundingBox(null);
                if (tb != null && tb.Min.X <= bb.Max.X + FOLGA_FT && tb.Max.X >= bb.Min.X - FOLGA_FT
                    && tb.Min.Y <= bb.Max.Y + FOLGA_FT && tb.Max.Y >= bb.Min.Y - FOLGA_FT
                    && tb.Min.Z <= bb.Max.Z + FOLGA_FT && tb.Max.Z >= bb.Min.Z - FOLGA_FT) return false;
            }
            return true;
        }

        private static bool _TemConectores(Element el)
        {
            ConnectorManager cm = (el as FamilyInstance)?.MEPModel?.ConnectorManager;
            return cm != null && cm.Connectors.Size > 0;
        }

        private static bool _Contem(BoundingBoxXYZ a, BoundingBoxXYZ b, double f)
        {
            return b.Min.X >= a.Min.X - f && b.Max.X <= a.Max.X + f && b.Min.Y >= a.Min.Y - f
                && b.Max.Y <= a.Max.Y + f && b.Min.Z >= a.Min.Z - f && b.Max.Z <= a.Max.Z + f;
        }
    }
}
