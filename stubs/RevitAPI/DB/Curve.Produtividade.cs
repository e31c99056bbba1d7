// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class IntersectionResult
    {
        public XYZ XYZPoint { get; set; }
        public double Parameter { get; set; }
        public double Distance { get; set; }
    }

    public abstract partial class Curve
    {
        /// <summary>Projeção no segmento entre as pontas (exata para Line); o parâmetro vai de 0 ao comprimento.</summary>
        public virtual IntersectionResult Project(XYZ point)
        {
            XYZ p0 = GetEndPoint(0), d = GetEndPoint(1) - p0;
            double t = System.Math.Max(0, System.Math.Min(1, (point - p0).DotProduct(d) / d.DotProduct(d)));
            XYZ q = p0 + d * t;
            return new IntersectionResult { XYZPoint = q, Parameter = t * Length, Distance = q.DistanceTo(point) };
        }

        public virtual double ComputeNormalizedParameter(double rawParameter) => rawParameter / Length;
    }
}
