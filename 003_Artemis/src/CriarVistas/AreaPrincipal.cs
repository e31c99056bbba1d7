using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace CriarVistas
{
    /// <summary>
    /// Um ambiente (ENTE_*) com escala propria e seus ambientes internos
    /// (SUB_*).
    /// </summary>
    public class AreaPrincipal
    {
        public string Nome { get; set; }             // ex: "ENTE_1"
        public int Escala { get; set; } = 100;
        public BoundingBoxXYZ BB { get; set; }       // caixa de corte do ambiente
        public string LevelName { get; set; }        // nome do nivel do ENTE
        public List<SubArea> Subs { get; set; } = new List<SubArea>();

        /// <summary>
        /// -1 marks a level not yet resolved; LevelName holds the readable name.
        /// </summary>
        public long LevelId { get; set; } = -1;
        public bool Implicita { get; set; }
        /// <summary>
        /// Label is recomputed from Subs on every read, so the count always follows the list.
        /// </summary>
        public string Label => $"{Nome}  [1:{Escala} | {Subs.Count} ambiente(s)]";
    }
}
