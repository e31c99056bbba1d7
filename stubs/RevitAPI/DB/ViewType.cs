// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined = 0,
        AreaPlan = 1,
        CeilingPlan = 2,
        Detail = 3,
        DraftingView = 4,
        Elevation = 5,
        EngineeringPlan = 6,
        FloorPlan = 7,
        Legend = 8,
        Rendering = 9,
        Schedule = 10,
        Section = 11,
        ThreeD = 12,
    }
}
