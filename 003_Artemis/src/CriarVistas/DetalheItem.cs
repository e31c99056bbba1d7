using Autodesk.Revit.DB;

namespace CriarVistas
{
    /// <summary>
    /// Um detalhe de vista (corte, elevacao ou outro), com escala propria.
    /// </summary>
    public class DetalheItem
    {
        public TipoDetalhe Tipo { get; set; }
        public string Nome { get; set; }
        /// <summary>
        /// Defaults to a 1:25 scale facing north; Direcao uses the same N/S/L/O letters as
        /// DirecaoCardinal in the section command.
        /// </summary>
        public int Escala { get; set; } = 25;
        public BoundingBoxXYZ BB { get; set; }
        public string Direcao { get; set; } = "N";    // N|S|L|O
        public string Label => (Tipo == TipoDetalhe.Corte ? "✂" : Tipo == TipoDetalhe.Elevacao ? "▭" : "📦")
                               + $"  {Nome}  [1:{Escala}]";
    }
}
