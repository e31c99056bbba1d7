// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class Definitions : List<Definition>
    {
        private readonly DefinitionFile _arquivo;
        private readonly DefinitionGroup _grupo;
        public Definitions(DefinitionFile arquivo, DefinitionGroup grupo) { _arquivo = arquivo; _grupo = grupo; }

        public Definition Create(ExternalDefinitionCreationOptions o)
        {
            var d = new ExternalDefinition { Name = o.Name, GUID = o.GUID, TipoDeDado = o.Type, Visible = o.Visible };
            Add(d);
            _arquivo.Acrescentar("PARAM\t" + o.GUID + "\t" + o.Name + "\t" + o.Type + "\t\t" + _grupo.Id + "\t" + (o.Visible ? 1 : 0) + "\t\t1");
            return d;
        }
    }
}
