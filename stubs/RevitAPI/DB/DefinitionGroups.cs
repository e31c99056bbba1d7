// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class DefinitionGroups : List<DefinitionGroup>
    {
        private readonly DefinitionFile _arquivo;
        public DefinitionGroups(DefinitionFile arquivo) { _arquivo = arquivo; }

        public DefinitionGroup Create(string nome)
        {
            var g = new DefinitionGroup(_arquivo, (Count + 1).ToString(), nome);
            Add(g);
            _arquivo.Acrescentar("GROUP\t" + g.Id + "\t" + nome);
            return g;
        }
    }
}
