// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public enum ViewFamily { Invalid = 0, ThreeDimensional = 102, FloorPlan = 109, CeilingPlan = 110, StructuralPlan = 118, Section = 113, Elevation = 114, Drafting = 108, Sheet = 117, Legend = 119, Schedule = 120 }

    public partial class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get; set; }
    }
}
