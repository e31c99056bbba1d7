using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace CriarVistas
{
    /// <summary>
    /// Um ambiente interno (SUB_*), contido em um ENTE. Possui seus
    /// proprios detalhes (cortes / elevacoes).
    /// </summary>
    public class SubArea
    {
        public string Nome { get; set; }             // ex: "SUB_01"
        public int Escala { get; set; } = 50;
        /// <summary>
        /// "herdada" means no orientation of its own; any other value is one of the four compass
        /// letters.
        /// </summary>
        public string Orientacao { get; set; } = "herdada";  // herdada | N | S | L | O
        public BoundingBoxXYZ BB { get; set; }       // caixa de corte do ambiente
        public List<DetalheItem> Detalhes { get; set; } = new List<DetalheItem>();
        public string Label => $"{Nome}  [1:{Escala} | {Detalhes.Count} det.]";

        /// <summary>
        /// Null when no local angle is set; the value is in radians.
        /// </summary>
        public double? AnguloLocalRad { get; set; }
    }
}
