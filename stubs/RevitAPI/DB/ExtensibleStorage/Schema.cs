// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }

    /// <summary>Esquema registrado na sessão: nome, campos e níveis de acesso.</summary>
    public partial class Schema
    {
        private static readonly Dictionary<Guid, Schema> _registrados = new Dictionary<Guid, Schema>();
        internal readonly Dictionary<string, Field> Campos = new Dictionary<string, Field>();
        public Guid GUID { get; }
        public string SchemaName { get; internal set; }
        public string Documentation { get; internal set; }
        public AccessLevel ReadAccessLevel { get; internal set; }
        public AccessLevel WriteAccessLevel { get; internal set; }
        internal Schema(Guid guid) { GUID = guid; }

        public static Schema Lookup(Guid guid) { lock (_registrados) return _registrados.TryGetValue(guid, out var s) ? s : null; }
        internal static void _Registrar(Schema s) { lock (_registrados) _registrados[s.GUID] = s; }
        public Field GetField(string nome) => Campos.TryGetValue(nome, out var f) ? f : null;
        public IList<Field> ListFields() => new List<Field>(Campos.Values);
    }
}
