// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class OverrideGraphicSettings
    {
        public int ProjectionLineWeight { get; private set; } = -1;
        public OverrideGraphicSettings SetProjectionLineWeight(int lineWeight) { ProjectionLineWeight = lineWeight; return this; }
    }
}
