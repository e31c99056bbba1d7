// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Passa o elemento cuja caixa toca a caixa dada (tocar conta).</summary>
    public partial class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline _caixa;
        public BoundingBoxIntersectsFilter(Outline outline) { _caixa = outline; }
        public override bool PassesFilter(Element element)
        {
            var bb = element?.get_BoundingBox(null);
            if (bb == null) return false;
            XYZ a = _caixa.MinimumPoint, b = _caixa.MaximumPoint;
            return bb.Min.X <= b.X && bb.Max.X >= a.X && bb.Min.Y <= b.Y && bb.Max.Y >= a.Y && bb.Min.Z <= b.Z && bb.Max.Z >= a.Z;
        }
    }
}
