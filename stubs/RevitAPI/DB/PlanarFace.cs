// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Face plana dada por um ponto e a normal (laterais de parede, topo de piso, planos de referência).</summary>
    public partial class PlanarFace : Face
    {
        public XYZ Origin { get; }
        public XYZ FaceNormal { get; }
        public PlanarFace(XYZ origin, XYZ normal) { Origin = origin; FaceNormal = normal.Normalize(); }
    }
}
