namespace Artemis.Exportar.Sketchfab
{
    // Fragmento da gravação literal (um polymesh): material resolvido, tamanhos, escopo e onde os
    // seus dados estão nas arenas da GlbGravacao (VOff posições e normais, UOff UVs ou -1, TOff triângulos).
    internal sealed class GlbFrag
    {
        public int Key;
        public long ElementoId;
        public byte R, G, B, A;
        public float Metallic, Roughness;
        public string Textura;
        public int NVert, NTri;
        public int Escopo;
        public bool PosFilho;
        public long VOff, UOff, TOff;
    }
}
