// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Passa os elementos de vista cujo dono é a vista dada.</summary>
    public partial class ElementOwnerViewFilter : ElementFilter
    {
        private readonly ElementId _vista;
        public ElementOwnerViewFilter(ElementId viewId) { _vista = viewId; }
        public override bool PassesFilter(Element e) => e != null && e.OwnerViewId == _vista;
    }
}
