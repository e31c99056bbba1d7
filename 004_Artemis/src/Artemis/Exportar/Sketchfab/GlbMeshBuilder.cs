using System.Collections.Generic;

namespace Artemis.Exportar.Sketchfab
{
    /// <summary>
    /// Acumula geometria por cor (positions/normals/uvs/indices) ate o GLB
    /// ser montado. Cada CorKey = 1 primitive no mesh final.
    /// Roughness/Metallic controlam aparencia do material do glTF.
    /// </summary>
    internal class GlbMeshBuilder
    {
        public int CorKey;
        public long ElementoId;  // Revit ElementId.Value quando 1 mesh = 1 elemento (granular).
        public byte R, G, B, A;
        public float Roughness = 0.8f;
        public float Metallic = 0f;
        // Caminho absoluto pra textura JPG do acabamento.
        public string TexturaCaminho;

        /// <summary>
        /// Flat lists: three floats per vertex in Positions and Normals, two in UVs.
        /// </summary>
        public List<float> Positions = new List<float>();
        public List<float> Normals = new List<float>();
        public List<float> UVs = new List<float>();
        public List<uint> Indices = new List<uint>();

        // Cache de dedup de vertices.
        public Dictionary<long, uint> VertexDedupCache = new Dictionary<long, uint>();
    }
}
