// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Passa os elementos cuja caixa (ou, sem caixa, a localização) toca o Outline.</summary>
    public partial class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline _outline;
        public BoundingBoxIntersectsFilter(Outline outline) { _outline = outline; }

        public override bool PassesFilter(Element e)
        {
            BoundingBoxXYZ bb = e.get_BoundingBox(null);
            Outline caixa = bb != null ? new Outline(bb.Min, bb.Max) : null;
            if (caixa == null && e.Location is LocationPoint lp) caixa = new Outline(lp.Point, lp.Point);
            if (caixa == null && e.Location is LocationCurve lc)
            {
                XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
                caixa = new Outline(new XYZ(System.Math.Min(a.X, b.X), System.Math.Min(a.Y, b.Y), System.Math.Min(a.Z, b.Z)),
                                    new XYZ(System.Math.Max(a.X, b.X), System.Math.Max(a.Y, b.Y), System.Math.Max(a.Z, b.Z)));
            }
            return caixa != null && caixa.Intersects(_outline, 0);
        }
    }
}
