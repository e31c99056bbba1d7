// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum ShellLayerType { Exterior, Interior }

    /// <summary>Faces de hospedeiros: as laterais da parede (a meia espessura do eixo) e a de cima da caixa.</summary>
    public static partial class HostObjectUtils
    {
        /// <summary>A face externa fica à esquerda do sentido da parede (normal = Z x sentido); a interna, do outro lado.</summary>
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType sideType)
        {
            var lista = new List<Reference>();
            if (!(hostObject is Wall w) || !(w.Location is LocationCurve lc) || !(lc.Curve is Line eixo)) return lista;
            XYZ n = XYZ.BasisZ.CrossProduct(eixo.Direction).Normalize();
            if (sideType == ShellLayerType.Interior) n = -n;
            lista.Add(new Reference(w) { Objeto = new PlanarFace(eixo.Evaluate(0.5, true) + n * (w.Width / 2), n) });
            return lista;
        }

        public static IList<Reference> GetTopFaces(HostObject hostObject)
        {
            var lista = new List<Reference>();
            var bb = hostObject.get_BoundingBox(null);
            if (bb != null) lista.Add(new Reference(hostObject) { Objeto = new PlanarFace(new XYZ((bb.Min.X + bb.Max.X) / 2, (bb.Min.Y + bb.Max.Y) / 2, bb.Max.Z), XYZ.BasisZ) });
            return lista;
        }
    }
}
