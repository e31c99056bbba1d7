// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public enum ViewFamily { Invalid, ThreeDimensional, FloorPlan, CeilingPlan, Section, Elevation, Drafting, Sheet, Schedule, Legend }

    public partial class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get; set; }
    }
}
