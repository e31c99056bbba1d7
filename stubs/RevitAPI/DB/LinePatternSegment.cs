// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public enum LinePatternSegmentType { Dash, Space, Dot }

    public partial class LinePatternSegment
    {
        public LinePatternSegmentType Type { get; set; }
        public double Length { get; set; }
        public LinePatternSegment() { }
        public LinePatternSegment(LinePatternSegmentType type, double length) { Type = type; Length = length; }
    }
}
