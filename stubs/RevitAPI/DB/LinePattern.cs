// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class LinePattern
    {
        private List<LinePatternSegment> _segmentos = new List<LinePatternSegment>();
        public string Name { get; set; }
        public LinePattern() { }
        public LinePattern(string name) { Name = name; }
        public IList<LinePatternSegment> GetSegments() => new List<LinePatternSegment>(_segmentos);
        public void SetSegments(IList<LinePatternSegment> segments) { _segmentos = new List<LinePatternSegment>(segments); }
    }
}
