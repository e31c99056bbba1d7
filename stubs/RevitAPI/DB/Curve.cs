// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.DB
{
    public abstract partial class GeometryObject { }

    public abstract partial class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);
        public abstract double Length { get; }
        public bool IsBound { get; protected set; } = true;
    }

    public partial class Line : Curve
    {
        private readonly XYZ _p0, _p1;
        private Line(XYZ p0, XYZ p1) { _p0 = p0; _p1 = p1; }
        public static Line CreateBound(XYZ p0, XYZ p1)
        {
            // In this stub only end points under 1e-9 apart are rejected, unlike Revit, which
            // throws for any line below its larger short-curve tolerance.
            if (p0.DistanceTo(p1) < 1e-9) throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curva curta demais.");
            return new Line(p0, p1);
        }
        public static Line CreateUnbound(XYZ origin, XYZ dir) => new Line(origin, origin + dir) { IsBound = false };
        public override XYZ GetEndPoint(int index) => index == 0 ? _p0 : _p1;
        public override double Length => _p0.DistanceTo(_p1);
        public XYZ Direction => (_p1 - _p0).Normalize();
        public XYZ Origin => _p0;
    }
}
