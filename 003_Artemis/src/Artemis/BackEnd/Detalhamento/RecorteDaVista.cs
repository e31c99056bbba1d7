using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>O recorte (crop) da vista visto pelos motores de tag.</summary>
    public static class RecorteDaVista
    {
        // Folga de 0,5 mm de modelo nas bordas do recorte.
        private const double FOLGA_PES = 0.5 / 304.8;

        /// <summary>
        /// O centro da caixa do elemento cai dentro do recorte da vista (no plano da vista; a
        /// profundidade é do filtro de profundidade). Sem recorte ativo, tudo está dentro; sem caixa,
        /// nada.
        /// </summary>
        public static bool CentroDentro(View vista, Element el)
        {
            if (vista == null || el == null) return false;
            BoundingBoxXYZ bb = null;
            try { bb = el.get_BoundingBox(vista) ?? el.get_BoundingBox(null); } catch { }
            if (bb == null || bb.Min == null || bb.Max == null) return false;
            if (!vista.CropBoxActive || vista.CropBox == null) return true;
            BoundingBoxXYZ crop = vista.CropBox;
            XYZ c = (bb.Min + bb.Max) * 0.5;
            XYZ local = crop.Transform != null ? crop.Transform.Inverse.OfPoint(c) : c;
            return local.X >= crop.Min.X - FOLGA_PES && local.X <= crop.Max.X + FOLGA_PES
                && local.Y >= crop.Min.Y - FOLGA_PES && local.Y <= crop.Max.Y + FOLGA_PES;
        }
    }
}
