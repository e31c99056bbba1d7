// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public abstract partial class Curve
    {
        /// <summary>Ponto no parâmetro dado (normalizado 0..1, ou em comprimento), entre as pontas.</summary>
        public XYZ Evaluate(double parametro, bool normalized)
        {
            double t = normalized ? parametro : (Length > 0 ? parametro / Length : 0);
            return GetEndPoint(0) + (GetEndPoint(1) - GetEndPoint(0)) * t;
        }
    }
}
