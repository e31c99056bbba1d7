// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Polilinha (de DWG importado): os vértices em ordem.</summary>
    public partial class PolyLine : GeometryObject
    {
        private readonly List<XYZ> _pontos;
        private PolyLine(IEnumerable<XYZ> pontos) { _pontos = new List<XYZ>(pontos); }
        public static PolyLine Create(IList<XYZ> coordinates) => new PolyLine(coordinates);
        public IList<XYZ> GetCoordinates() => new List<XYZ>(_pontos);
        public int NumberOfCoordinates => _pontos.Count;
    }
}
