// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        /// <summary>Oculto na vista: categoria desligada ou fora do isolamento temporário.</summary>
        public bool IsHidden(View view) =>
            (Category != null && view.GetCategoryHidden(Category.Id)) || (view.IsTemporaryHideIsolateActive() && !view.Isolados.Contains(Id));

        /// <summary>No stand-in a geometria de um elemento é a sua caixa, como um sólido.</summary>
        public GeometryElement get_Geometry(Options options)
        {
            var bb = get_BoundingBox(null);
            return _GeometriaPropria(bb == null ? null : new GeometryElement(new List<GeometryObject> { new Solid(bb.Min, bb.Max) }), options);
        }
    }
}
