// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Malha de triângulos: vértices e índices de três em três.</summary>
    public partial class Mesh : GeometryObject
    {
        private readonly List<int> _indices;
        public IList<XYZ> Vertices { get; }
        public Mesh(IList<XYZ> vertices, List<int> indices) { Vertices = vertices; _indices = indices; }
        public int NumTriangles => _indices.Count / 3;
        public MeshTriangle get_Triangle(int idx) =>
            new MeshTriangle(Vertices[_indices[3 * idx]], Vertices[_indices[3 * idx + 1]], Vertices[_indices[3 * idx + 2]]);
    }
}
