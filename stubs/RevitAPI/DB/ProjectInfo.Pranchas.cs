// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class ProjectInfo
    {
        public string Number { get; set; } = "";
        public string ClientName { get; set; } = "";
        public string Address { get; set; } = "";
        public string BuildingName { get; set; } = "";
    }
}
