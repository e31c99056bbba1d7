// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Ligações de parâmetros do documento. Ligar uma definição por instância cria o parâmetro
    /// (com o GUID da definição compartilhada) nos elementos das categorias ligadas.
    /// </summary>
    public partial class BindingMap
    {
        private readonly Document _doc;
        private readonly Dictionary<string, Binding> _mapa = new Dictionary<string, Binding>();
        public BindingMap(Document doc) { _doc = doc; }

        public Binding this[Definition d] => d != null && _mapa.TryGetValue(d.Name, out var b) ? b : null;
        public bool Contains(Definition d) => d != null && _mapa.ContainsKey(d.Name);
        public bool Insert(Definition d, Binding b, ForgeTypeId grupo) => !Contains(d) && _Ligar(d, b);
        public bool ReInsert(Definition d, Binding b, ForgeTypeId grupo) => Contains(d) && _Ligar(d, b);

        private bool _Ligar(Definition d, Binding b)
        {
            if (!_doc.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Documento fora de transação.");
            _mapa[d.Name] = b;
            Guid guid = (d as ExternalDefinition)?.GUID ?? Guid.Empty;
            if (guid != Guid.Empty && SharedParameterElement.Lookup(_doc, guid) == null)
                _doc.Adicionar(new SharedParameterElement(guid, d));
            CategorySet cats = (b as InstanceBinding)?.Categories ?? new CategorySet();
            foreach (Element e in _doc.Elementos.ToList())
            {
                if (e.Category == null || !cats.Contains(e.Category)) continue;
                Parameter p = e.DefinirParametro(d.Name, StorageType.Double);
                p.GUID = guid;
                p.Definition.TipoDeDado = d.GetDataType();
            }
            return true;
        }
    }
}
