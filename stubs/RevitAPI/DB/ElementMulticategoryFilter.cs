// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<BuiltInCategory> _categorias;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { _categorias = new HashSet<BuiltInCategory>(categories); }
        public override bool PassesFilter(Element element) => element?.Category != null && _categorias.Contains(element.Category.BuiltInCategory);
    }
}
