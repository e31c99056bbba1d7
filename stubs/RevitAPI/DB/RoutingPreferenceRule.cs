// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class RoutingPreferenceRule
    {
        public ElementId MEPPartId { get; set; } = ElementId.InvalidElementId;
        public RoutingPreferenceRule(ElementId mepPartId, string description) { MEPPartId = mepPartId; }
    }
}
