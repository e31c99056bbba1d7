// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class Dimension
    {
        public DimensionType DimensionType => Document?.GetElement(TipoId) as DimensionType;
        public DimensionSegmentArray Segments { get; } = new DimensionSegmentArray();
        public int NumberOfSegments => Segments.Count;
        public XYZ TextPosition { get; set; }
        public string ValueString { get; set; } = "";
        public bool HasLeader => LeaderEndPosition != null;
        public XYZ LeaderEndPosition { get; set; }
    }
}
