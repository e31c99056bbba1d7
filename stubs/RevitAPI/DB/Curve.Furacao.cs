// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public abstract partial class Curve
    {
        /// <summary>Ponto da curva (reta entre as pontas) no parâmetro dado.</summary>
        public XYZ Evaluate(double parameter, bool normalized)
        {
            XYZ p0 = GetEndPoint(0), d = GetEndPoint(1) - p0;
            return p0 + d * (normalized ? parameter : parameter / Length);
        }
    }
}
