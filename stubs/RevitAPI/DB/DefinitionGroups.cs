// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    public partial class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly DefinitionFile _arquivo;
        private readonly List<DefinitionGroup> _itens = new List<DefinitionGroup>();
        public DefinitionGroups(DefinitionFile arquivo) { _arquivo = arquivo; }
        internal DefinitionGroup _Novo(string nome) { var g = new DefinitionGroup(_arquivo, nome); _itens.Add(g); return g; }
        public DefinitionGroup Create(string nome)
        {
            if (get_Item(nome) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("Grupo já existe: " + nome);
            var g = _Novo(nome); _arquivo._Gravar(); return g;
        }
        public DefinitionGroup get_Item(string nome) => _itens.FirstOrDefault(g => g.Name == nome);
        public int Size => _itens.Count;
        public IEnumerator<DefinitionGroup> GetEnumerator() => _itens.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
