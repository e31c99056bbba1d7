// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class FilteredElementCollector
    {
        public FilteredElementCollector OwnedByView(ElementId viewId) { _fonte = _fonte.Where(e => e.OwnerViewId == viewId).ToList(); return this; }
    }
}
