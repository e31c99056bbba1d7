// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public string VersionNumber { get; set; } = "2025";
        public string VersionName { get; set; } = "Revit 2025";
        public string Username { get; set; } = "";
    }

    public partial class ControlledApplication
    {
        public string VersionNumber { get; set; } = "2025";
    }
}
