// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<Definition, Binding>> _itens;
        private int _i = -1;
        public DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> itens) { _itens = itens; }
        public void Reset() { _i = -1; }
        public bool MoveNext() => ++_i < _itens.Count;
        public Definition Key => _i >= 0 && _i < _itens.Count ? _itens[_i].Key : null;
        public object Current => _i >= 0 && _i < _itens.Count ? _itens[_i].Value : null;
    }
}
