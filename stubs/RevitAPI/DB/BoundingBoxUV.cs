// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class BoundingBoxUV
    {
        public UV Min { get; set; } = UV.Zero;
        public UV Max { get; set; } = UV.Zero;
        public BoundingBoxUV() { }
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
    }
}
