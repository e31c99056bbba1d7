// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class ElementCategoryFilter : ElementFilter
    {
        private readonly BuiltInCategory _bic;
        public ElementCategoryFilter(BuiltInCategory category) { _bic = category; }
        public override bool PassesFilter(Element e) => e.Category != null && e.Category.BuiltInCategory == _bic;
    }
}
