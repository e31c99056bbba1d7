// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public enum FitDirectionType { Horizontal, Vertical }

    public partial class ImageExportOptions
    {
        public FitDirectionType FitDirection { get; set; }
    }
}
