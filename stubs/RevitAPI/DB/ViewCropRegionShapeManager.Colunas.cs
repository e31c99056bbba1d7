// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class ViewCropRegionShapeManager
    {
        public double TopAnnotationCropOffset { get; set; }
        public double BottomAnnotationCropOffset { get; set; }
        public double LeftAnnotationCropOffset { get; set; }
        public double RightAnnotationCropOffset { get; set; }
    }
}
