using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>Uma família de anotação do projeto, com os nomes dos tipos (as listas mostram o Nome).</summary>
    public class FamiliaInfo
    {
        public string Nome { get; set; }
        public List<string> Tipos { get; set; } = new List<string>();
        public ElementId PrimeiroSimboloId { get; set; }

        public override string ToString() { return Nome ?? ""; }
    }
}
