// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public abstract partial class Curve
    {
        /// <summary>Ponto no parametro: normalizado de 0 (ponta 0) a 1 (ponta 1), ou em comprimento; reta entre as pontas.</summary>
        public virtual XYZ Evaluate(double parameter, bool normalized)
        {
            double t = normalized ? parameter : (Length > 0 ? parameter / Length : 0);
            return GetEndPoint(0) + (GetEndPoint(1) - GetEndPoint(0)) * t;
        }
    }
}
