// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Os parâmetros de projeto do documento: definição → ligação. Ligar um compartilhado cria o
    /// SharedParameterElement e o parâmetro nos elementos das categorias ligadas.</summary>
    public partial class BindingMap
    {
        private readonly Document _doc;
        private readonly List<KeyValuePair<Definition, Binding>> _itens = new List<KeyValuePair<Definition, Binding>>();
        public BindingMap(Document doc) { _doc = doc; }

        public int Size => _itens.Count;
        public bool IsEmpty => _itens.Count == 0;
        private int _Indice(Definition d) => _itens.FindIndex(p => p.Key == d || (p.Key.Name == d.Name && _Guid(p.Key) == _Guid(d)));
        private static System.Guid _Guid(Definition d) => (d as ExternalDefinition)?.GUID ?? (d as InternalDefinition)?.GuidCompartilhado ?? System.Guid.Empty;
        public bool Contains(Definition d) => d != null && _Indice(d) >= 0;
        public Binding get_Item(Definition d) { int i = d == null ? -1 : _Indice(d); return i < 0 ? null : _itens[i].Value; }
        [System.Runtime.CompilerServices.IndexerName("Itens")] public Binding this[Definition d] => get_Item(d);

        public bool Insert(Definition d, Binding b) => Insert(d, b, null);
        /// <summary>
        /// The grupo argument is ignored in this stub, and in ReInsert below too, unlike Revit,
        /// which puts the parameter under that group.
        /// </summary>
        public bool Insert(Definition d, Binding b, ForgeTypeId grupo)
        {
            if (d == null || b == null || Contains(d) || !_doc.IsModifiable) return false;
            _itens.Add(new KeyValuePair<Definition, Binding>(_Interna(d), b));
            _Aplicar(d, b);
            return true;
        }

        public bool ReInsert(Definition d, Binding b) => ReInsert(d, b, null);
        public bool ReInsert(Definition d, Binding b, ForgeTypeId grupo)
        {
            if (d == null || b == null || !_doc.IsModifiable) return false;
            int i = _Indice(d);
            if (i < 0) return Insert(d, b);
            _itens[i] = new KeyValuePair<Definition, Binding>(_itens[i].Key, b);
            _Aplicar(d, b);
            return true;
        }

        /// <summary>
        /// This stub only drops the entry, so the parameters that _Aplicar gave the elements stay
        /// on them; in Revit, removing the binding also takes the project parameter off the
        /// elements.
        /// </summary>
        public bool Remove(Definition d) { int i = d == null ? -1 : _Indice(d); if (i < 0) return false; _itens.RemoveAt(i); return true; }

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(_itens.ToList());

        // Um compartilhado ligado vira InternalDefinition do documento, com o seu SharedParameterElement.
        private Definition _Interna(Definition d)
        {
            if (!(d is ExternalDefinition ext)) return d;
            var spe = SharedParameterElement.Lookup(_doc, ext.GUID) ?? _doc.Adicionar(new SharedParameterElement(ext.GUID, ext.Name));
            var di = spe.GetDefinition();
            di.TipoDeDado ??= ext.GetDataType();
            return di;
        }

        private void _Aplicar(Definition d, Binding b)
        {
            var cats = (b as ElementBinding)?.Categories;
            if (cats == null) return;
            var guid = _Guid(d);
            bool tipo = b is TypeBinding;
            var spec = (d as ExternalDefinition)?.GetDataType() ?? d.GetDataType();
            foreach (var e in _doc.Elementos.ToList())
            {
                if (e.Category == null || !cats.Contains(e.Category) || (e is ElementType) != tipo) continue;
                var p = e.DefinirParametro(d.Name, _Armazenamento(spec));
                p.GUID = guid;
                p.Definition.TipoDeDado = spec;
            }
        }

        // O valor segue a spec: texto em string, inteiro e sim/não em inteiro, as medidas e números em double.
        private static StorageType _Armazenamento(ForgeTypeId spec)
        {
            if (spec == null || spec.Empty() || spec == SpecTypeId.String.Text) return StorageType.String;
            if (spec == SpecTypeId.Int.Integer || spec == SpecTypeId.Boolean.YesNo) return StorageType.Integer;
            return StorageType.Double;
        }
    }
}
