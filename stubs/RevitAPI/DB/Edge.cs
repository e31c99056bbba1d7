// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Aresta reta entre dois pontos.</summary>
    public partial class Edge : GeometryObject
    {
        private readonly XYZ _p0, _p1;
        public Edge(XYZ p0, XYZ p1) { _p0 = p0; _p1 = p1; }
        public IList<XYZ> Tessellate() => new List<XYZ> { _p0, _p1 };
    }
}
