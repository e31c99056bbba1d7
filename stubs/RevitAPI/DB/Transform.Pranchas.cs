// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class Transform
    {
        /// <summary>A mesma transformação com os eixos multiplicados pelo fator.</summary>
        public Transform ScaleBasis(double scale) => new Transform(this) { BasisX = BasisX * scale, BasisY = BasisY * scale, BasisZ = BasisZ * scale };
    }
}
