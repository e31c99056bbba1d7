// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Reflection;

namespace Autodesk.Revit.DB
{
    public partial class ElementType
    {
        /// <summary>Cópia do tipo, com outro nome e parâmetros próprios, no mesmo documento.</summary>
        public virtual ElementType Duplicate(string name)
        {
            Document._ExigirTransacao();
            var copia = (ElementType)MemberwiseClone();
            typeof(Element).GetField("_parametros", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(copia, new List<Parameter>());
            foreach (var p in ParametrosLista)
            {
                var q = copia.DefinirParametro(p.Definition.Name, p.StorageType, p.BuiltIn);
                if (p.StorageType == StorageType.Double) q.Set(p.AsDouble());
                else if (p.StorageType == StorageType.Integer) q.Set(p.AsInteger());
                else if (p.StorageType == StorageType.String) q.Set(p.AsString());
                else if (p.StorageType == StorageType.ElementId) q.Set(p.AsElementId());
                q.IsReadOnly = p.IsReadOnly;
            }
            copia.Id = ElementId.InvalidElementId;
            copia.UniqueId = System.Guid.NewGuid().ToString();
            copia.Name = name;
            return Document.Adicionar(copia);
        }
    }
}
