// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class Options
    {
        public View View { get; set; }
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
    }
}
