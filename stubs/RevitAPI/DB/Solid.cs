// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Sólido do stand-in: uma caixa alinhada aos eixos (não há motor de geometria aqui). Volume,
    /// faces e o corte por uma curva reta são calculados de verdade sobre a caixa.
    /// </summary>
    public partial class Solid : GeometryObject
    {
        public XYZ Min { get; }
        public XYZ Max { get; }
        public Solid(XYZ min, XYZ max) { Min = min; Max = max; }

        public double Volume => Math.Max(0, Max.X - Min.X) * Math.Max(0, Max.Y - Min.Y) * Math.Max(0, Max.Z - Min.Z);

        public FaceArray Faces
        {
            get
            {
                var faces = new FaceArray();
                if (Volume > 0)
                    for (int eixo = 0; eixo < 3; eixo++) { faces.Append(new Face(this, eixo, Min[eixo])); faces.Append(new Face(this, eixo, Max[eixo])); }
                return faces;
            }
        }

        /// <summary>Trecho da reta dentro da caixa (recorte por placas).</summary>
        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options)
        {
            var r = new SolidCurveIntersection();
            XYZ p0 = curve.GetEndPoint(0), d = curve.GetEndPoint(1) - p0;
            double t0 = 0, t1 = 1;
            for (int i = 0; i < 3 && t0 <= t1; i++)
            {
                if (Math.Abs(d[i]) < 1e-12) { if (p0[i] < Min[i] || p0[i] > Max[i]) return r; continue; }
                double a = (Min[i] - p0[i]) / d[i], b = (Max[i] - p0[i]) / d[i];
                t0 = Math.Max(t0, Math.Min(a, b));
                t1 = Math.Min(t1, Math.Max(a, b));
            }
            if (t1 - t0 > 1e-9 && d.GetLength() * (t1 - t0) > 1e-9) r.Segmentos.Add(Line.CreateBound(p0 + d * t0, p0 + d * t1));
            return r;
        }
    }
}
