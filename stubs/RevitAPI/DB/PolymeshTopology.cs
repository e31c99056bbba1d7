// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum DistributionOfNormals { AtEachPoint, OnePerFace, OnEachFacet }

    public partial class PolymeshFacet
    {
        public int V1 { get; }
        public int V2 { get; }
        public int V3 { get; }
        public PolymeshFacet(int v1, int v2, int v3) { V1 = v1; V2 = v2; V3 = v3; }
    }

    /// <summary>Malha de uma face: pontos, triângulos, normais e UVs.</summary>
    public partial class PolymeshTopology
    {
        private readonly IList<XYZ> _pontos, _normais;
        private readonly IList<UV> _uvs;
        private readonly IList<PolymeshFacet> _facetas;
        public PolymeshTopology(IList<XYZ> pontos, IList<PolymeshFacet> facetas, IList<XYZ> normais, DistributionOfNormals distribuicao, IList<UV> uvs)
        { _pontos = pontos; _facetas = facetas; _normais = normais; DistributionOfNormals = distribuicao; _uvs = uvs; }
        public int NumberOfPoints => _pontos.Count;
        public int NumberOfFacets => _facetas.Count;
        public DistributionOfNormals DistributionOfNormals { get; }
        public IList<XYZ> GetPoints() => _pontos;
        public IList<PolymeshFacet> GetFacets() => _facetas;
        public IList<XYZ> GetNormals() => _normais;
        public IList<UV> GetUVs() => _uvs;
    }
}
