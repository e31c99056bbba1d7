// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class Location { }

    public partial class LocationPoint : Location
    {
        public XYZ Point { get; set; } = XYZ.Zero;
        public double Rotation { get; set; }
    }

    public partial class LocationCurve : Location
    {
        public Curve Curve { get; set; }
    }
}
