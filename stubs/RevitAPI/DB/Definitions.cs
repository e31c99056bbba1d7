// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    public partial class Definitions : IEnumerable<Definition>
    {
        private readonly DefinitionFile _arquivo;
        private readonly DefinitionGroup _grupo;
        private readonly List<Definition> _itens = new List<Definition>();
        public Definitions(DefinitionFile arquivo, DefinitionGroup grupo) { _arquivo = arquivo; _grupo = grupo; }
        internal void _Acrescentar(Definition d) => _itens.Add(d);
        public Definition Create(ExternalDefinitionCreationOptions op)
        {
            if (get_Item(op.Name) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("Definição já existe: " + op.Name);
            var d = new ExternalDefinition
            {
                Name = op.Name, GUID = op.GUID == Guid.Empty ? Guid.NewGuid() : op.GUID, Tipo = op.Type,
                Visible = op.Visible, Description = op.Description ?? "", OwnerGroup = _grupo
            };
            _itens.Add(d); _arquivo._Gravar(); return d;
        }
        public Definition get_Item(string nome) => _itens.FirstOrDefault(d => d.Name == nome);
        public int Size => _itens.Count;
        public IEnumerator<Definition> GetEnumerator() => _itens.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
