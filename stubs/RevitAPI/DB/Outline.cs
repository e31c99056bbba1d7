// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class Outline
    {
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public Outline(XYZ min, XYZ max) { MinimumPoint = min; MaximumPoint = max; }

        public bool Intersects(Outline o, double tol) =>
            MinimumPoint.X <= o.MaximumPoint.X + tol && o.MinimumPoint.X <= MaximumPoint.X + tol &&
            MinimumPoint.Y <= o.MaximumPoint.Y + tol && o.MinimumPoint.Y <= MaximumPoint.Y + tol &&
            MinimumPoint.Z <= o.MaximumPoint.Z + tol && o.MinimumPoint.Z <= MaximumPoint.Z + tol;
    }
}
