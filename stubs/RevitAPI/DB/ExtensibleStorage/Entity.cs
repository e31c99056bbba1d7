// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>Valores de um esquema guardados num elemento.</summary>
    public partial class Entity
    {
        private readonly Dictionary<string, object> _valores = new Dictionary<string, object>();
        public Schema Schema { get; }
        public Guid SchemaGUID => Schema?.GUID ?? Guid.Empty;
        public Entity() { }
        public Entity(Schema s) { Schema = s; }
        public bool IsValid() => Schema != null;

        public void Set<T>(string campo, T valor)
        {
            if (Schema?.GetField(campo) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("Campo fora do esquema: " + campo);
            _valores[campo] = valor;
        }
        public T Get<T>(string campo)
        {
            if (Schema?.GetField(campo) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("Campo fora do esquema: " + campo);
            return _valores.TryGetValue(campo, out var v) ? (T)v : default(T);
        }
    }
}
