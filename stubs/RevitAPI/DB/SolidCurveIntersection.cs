// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class SolidCurveIntersectionOptions { }

    public partial class SolidCurveIntersection
    {
        internal readonly List<Curve> Segmentos = new List<Curve>();
        public int SegmentCount => Segmentos.Count;
        public Curve GetCurveSegment(int index) => Segmentos[index];
    }
}
