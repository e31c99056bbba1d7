// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Região preenchida numa vista: os contornos e o estilo da borda.</summary>
    public partial class FilledRegion : Element
    {
        private List<CurveLoop> _contornos = new List<CurveLoop>();
        public ElementId LinhaId { get; private set; } = ElementId.InvalidElementId;

        public static FilledRegion Create(Document doc, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            doc._ExigirTransacao();
            if (!(doc.GetElement(typeId) is FilledRegionType)) throw new Autodesk.Revit.Exceptions.ArgumentException("Tipo de região inválido.");
            return doc.Adicionar(new FilledRegion { TipoId = typeId, OwnerViewId = viewId, _contornos = boundaries.ToList(), Category = Category.GetCategory(doc, BuiltInCategory.OST_DetailComponents) });
        }

        public static bool IsValidLineStyleIdForFilledRegion(Document doc, ElementId id) => doc.GetElement(id) is GraphicsStyle;
        public IList<CurveLoop> GetBoundaries() => _contornos.ToList();
        public void SetLineStyleId(ElementId id) { LinhaId = id; }

        internal override void Mover(XYZ d)
        {
            var t = Transform.CreateTranslation(d);
            _contornos = _contornos.Select(l => CurveLoop.Create(l.Select(c => c.CreateTransformed(t)).ToList())).ToList();
        }
    }
}
