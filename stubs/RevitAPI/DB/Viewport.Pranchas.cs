// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Viewport
    {
        private XYZ _centro = XYZ.Zero;
        /// <summary>Onde o título fica, a partir do canto de baixo-esquerda da caixa.</summary>
        public XYZ LabelOffset { get; set; } = XYZ.Zero;
        /// <summary>Altura do título no papel (pés).</summary>
        public const double ALTURA_TITULO = 0.03;

        public static bool CanAddViewToSheet(Document doc, ElementId sheetId, ElementId viewId)
        {
            if (!(doc.GetElement(sheetId) is ViewSheet) || !(doc.GetElement(viewId) is View v) || v is ViewSheet || v is ViewSchedule || v.IsTemplate) return false;
            // a legenda vai em várias folhas; as outras vistas, numa só
            return v.ViewType == ViewType.Legend || !doc.Elementos.OfType<Viewport>().Any(p => p.ViewId == viewId);
        }

        public static Viewport Create(Document doc, ElementId sheetId, ElementId viewId, XYZ point)
        {
            doc._ExigirTransacao();
            if (!CanAddViewToSheet(doc, sheetId, viewId)) throw new Autodesk.Revit.Exceptions.ArgumentException("A vista não pode ir para esta folha.");
            var tipo = doc.Elementos.OfType<ElementType>().FirstOrDefault(t => t.Category?.BuiltInCategory == BuiltInCategory.OST_Viewports);
            return doc.Adicionar(new Viewport
            {
                SheetId = sheetId, ViewId = viewId, OwnerViewId = sheetId, _centro = point,
                Category = Category.GetCategory(doc, BuiltInCategory.OST_Viewports), TipoId = tipo?.Id ?? ElementId.InvalidElementId,
            });
        }

        public XYZ GetBoxCenter() => _centro;
        public void SetBoxCenter(XYZ p) { _centro = p; }
        internal override void Mover(XYZ d) { _centro = _centro + d; }

        /// <summary>A caixa no papel: o contorno da vista em volta do centro.</summary>
        public Outline GetBoxOutline()
        {
            var o = (Document?.GetElement(ViewId) as View)?.Outline ?? new BoundingBoxUV();
            return new Outline(new XYZ(_centro.X + o.Min.U, _centro.Y + o.Min.V, 0), new XYZ(_centro.X + o.Max.U, _centro.Y + o.Max.V, 0));
        }

        /// <summary>O título: abaixo da caixa, largo como o nome da vista, deslocado por LabelOffset.</summary>
        public Outline GetLabelOutline()
        {
            var caixa = GetBoxOutline();
            string nome = Document?.GetElement(ViewId)?.Name ?? "";
            var min = new XYZ(caixa.MinimumPoint.X, caixa.MinimumPoint.Y - ALTURA_TITULO, 0) + LabelOffset;
            return new Outline(min, min + new XYZ(System.Math.Max(0.05, nome.Length * 0.01), ALTURA_TITULO, 0));
        }

        /// <summary>Os tipos de viewport do documento.</summary>
        public ICollection<ElementId> GetValidTypes() =>
            Document.Elementos.OfType<ElementType>().Where(t => t.Category?.BuiltInCategory == BuiltInCategory.OST_Viewports).Select(t => t.Id).ToList();
    }
}
