// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ExportLayerKey
    {
        public string CategoryName { get; set; } = "";
        public string SubCategoryName { get; set; } = "";
        public ExportLayerKey(string categoryName, string subCategoryName) { CategoryName = categoryName; SubCategoryName = subCategoryName; }
        public override bool Equals(object o) => o is ExportLayerKey k && k.CategoryName == CategoryName && k.SubCategoryName == SubCategoryName;
        public override int GetHashCode() => (CategoryName + "|" + SubCategoryName).GetHashCode();
    }

    public partial class ExportLayerInfo : IDisposable
    {
        public string LayerName { get; set; } = "";
        public int ColorNumber { get; set; } = -1;
        public ExportLayerInfo Copiar() => (ExportLayerInfo)MemberwiseClone();
        /// <summary>
        /// Dispose does nothing here; the Revit API's releases the native object.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>Tabela de camadas do DWG: chave (categoria, subcategoria) → camada.</summary>
    public partial class ExportLayerTable : IEnumerable<KeyValuePair<ExportLayerKey, ExportLayerInfo>>, IDisposable
    {
        private readonly Dictionary<ExportLayerKey, ExportLayerInfo> _itens = new Dictionary<ExportLayerKey, ExportLayerInfo>();
        public ExportLayerInfo this[ExportLayerKey k] { get => _itens[k].Copiar(); set => _itens[k] = value.Copiar(); }
        public ExportLayerTable Copiar() { var t = new ExportLayerTable(); foreach (var kv in _itens) t._itens[kv.Key] = kv.Value.Copiar(); return t; }
        public IEnumerator<KeyValuePair<ExportLayerKey, ExportLayerInfo>> GetEnumerator() => _itens.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Dispose is empty in this stub, unlike Revit, which frees the table's native object.
        /// </summary>
        public void Dispose() { }
    }
}
