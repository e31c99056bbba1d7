// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class Level
    {
        /// <summary>O plano horizontal do nível, na elevação dele.</summary>
        public Reference GetPlaneReference() => new Reference(this) { Objeto = new PlanarFace(new XYZ(0, 0, Elevation), XYZ.BasisZ) };
    }
}
