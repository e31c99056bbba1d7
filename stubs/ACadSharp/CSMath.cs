// Stand-in for the CSMath part of the DWG library ACadSharp: points, vectors and boxes with real arithmetic.
using System;

namespace CSMath
{
    public struct XYZ
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public static XYZ operator +(XYZ a, XYZ b) { return new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static bool operator ==(XYZ a, XYZ b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z; }
        public static bool operator !=(XYZ a, XYZ b) { return !(a == b); }
        public override bool Equals(object o) { return o is XYZ p && p == this; }
        public override int GetHashCode() { return HashCode.Combine(X, Y, Z); }
    }

    public struct XY
    {
        public double X { get; set; }
        public double Y { get; set; }
        public XY(double x, double y) { X = x; Y = y; }
        public static XY operator +(XY a, XY b) { return new XY(a.X + b.X, a.Y + b.Y); }
    }

    public enum BoundingBoxExtent { Null, Point, Finite, Infinite }

    public struct BoundingBox
    {
        public XYZ Min { get; }
        public XYZ Max { get; }
        public BoundingBoxExtent Extent { get; }

        public BoundingBox(XYZ min, XYZ max)
        {
            Min = new XYZ(Math.Min(min.X, max.X), Math.Min(min.Y, max.Y), Math.Min(min.Z, max.Z));
            Max = new XYZ(Math.Max(min.X, max.X), Math.Max(min.Y, max.Y), Math.Max(min.Z, max.Z));
            Extent = Min == Max ? BoundingBoxExtent.Point : BoundingBoxExtent.Finite;
        }

        public static readonly BoundingBox Null = new BoundingBox();

        public BoundingBox Merge(BoundingBox b)
        {
            if (Extent == BoundingBoxExtent.Null) return b;
            if (b.Extent == BoundingBoxExtent.Null) return this;
            return new BoundingBox(new XYZ(Math.Min(Min.X, b.Min.X), Math.Min(Min.Y, b.Min.Y), Math.Min(Min.Z, b.Min.Z)),
                                   new XYZ(Math.Max(Max.X, b.Max.X), Math.Max(Max.Y, b.Max.Y), Math.Max(Max.Z, b.Max.Z)));
        }
    }
}
