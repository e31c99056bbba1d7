// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public enum DimensionShape { Unknown, Linear, Angular, Radial, Diameter, ArcLength, Spot }

    public partial class Dimension
    {
        public DimensionShape DimensionShape { get; set; } = DimensionShape.Linear;
        public XYZ Origin { get; set; }
        public double? Value { get; set; }
    }

    public partial class DimensionSegment
    {
        public XYZ Origin { get; set; }
        public double? Value { get; set; }
    }
}
