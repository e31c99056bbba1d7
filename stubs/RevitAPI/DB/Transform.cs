// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.DB
{
    public partial class Transform
    {
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public Transform(Transform source)
        {
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
        }
        private Transform() { }
        public static Transform Identity => new Transform();
        public bool IsIdentity => Origin.IsZeroLength() && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public static Transform CreateTranslation(XYZ v) => new Transform { Origin = v };
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            XYZ k = axis.Normalize();
            Func<XYZ, XYZ> rot = v => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            var t = new Transform { BasisX = rot(XYZ.BasisX), BasisY = rot(XYZ.BasisY), BasisZ = rot(XYZ.BasisZ) };
            t.Origin = point - t.OfVector(point);
            return t;
        }
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public Transform Multiply(Transform right) => this * right;
        public static Transform operator *(Transform a, Transform b) =>
            new Transform { BasisX = a.OfVector(b.BasisX), BasisY = a.OfVector(b.BasisY), BasisZ = a.OfVector(b.BasisZ), Origin = a.OfPoint(b.Origin) };
        public Transform Inverse
        {
            get
            {
                // Inversa geral 3x3 (colunas = bases) e origem.
                XYZ c0 = BasisX, c1 = BasisY, c2 = BasisZ;
                // A basis with zero determinant yields infinite or NaN entries here, where Revit's
                // Inverse throws InverseTransformFailedException instead.
                double det = c0.DotProduct(c1.CrossProduct(c2));
                XYZ r0 = c1.CrossProduct(c2) / det, r1 = c2.CrossProduct(c0) / det, r2 = c0.CrossProduct(c1) / det;
                var t = new Transform { BasisX = new XYZ(r0.X, r1.X, r2.X), BasisY = new XYZ(r0.Y, r1.Y, r2.Y), BasisZ = new XYZ(r0.Z, r1.Z, r2.Z) };
                t.Origin = -t.OfVector(Origin);
                return t;
            }
        }
    }
}
