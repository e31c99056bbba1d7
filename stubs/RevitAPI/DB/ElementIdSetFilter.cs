// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class ElementIdSetFilter : ElementFilter
    {
        private readonly HashSet<ElementId> _ids;
        public ElementIdSetFilter(ICollection<ElementId> ids) { _ids = new HashSet<ElementId>(ids); }
        public override bool PassesFilter(Element element) => element != null && _ids.Contains(element.Id);
    }
}
