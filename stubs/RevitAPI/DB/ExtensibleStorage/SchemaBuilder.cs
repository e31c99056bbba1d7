// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public partial class SchemaBuilder
    {
        private readonly Schema _s;
        public SchemaBuilder(Guid guid) { _s = new Schema(guid); }
        public SchemaBuilder SetSchemaName(string nome) { _s.SchemaName = nome; return this; }
        public SchemaBuilder SetDocumentation(string doc) { _s.Documentation = doc; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel a) { _s.ReadAccessLevel = a; return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel a) { _s.WriteAccessLevel = a; return this; }
        /// <summary>
        /// The vendor id is ignored in this stub, whereas Revit records it on the schema being
        /// built.
        /// </summary>
        public SchemaBuilder SetVendorId(string id) { return this; }
        public FieldBuilder AddSimpleField(string nome, Type tipo) { _s.Campos[nome] = new Field(nome, tipo); return new FieldBuilder(); }
        public Schema Finish() { Schema._Registrar(_s); return _s; }
    }
}
