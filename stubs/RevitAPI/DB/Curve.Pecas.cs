// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.DB
{
    public abstract partial class Curve
    {
        // Distance from the point to the chord between the end points (exact for a bound Line).
        public double Distance(XYZ point)
        {
            XYZ a = GetEndPoint(0), ab = GetEndPoint(1) - a;
            double l2 = ab.DotProduct(ab);
            double t = l2 <= 0 ? 0 : Math.Max(0, Math.Min(1, (point - a).DotProduct(ab) / l2));
            return point.DistanceTo(a + ab * t);
        }
    }
}
