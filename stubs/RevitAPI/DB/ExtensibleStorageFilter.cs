// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Passa os elementos que guardam uma entidade do esquema.</summary>
    public partial class ExtensibleStorageFilter : ElementFilter
    {
        private readonly Guid _schema;
        public ExtensibleStorageFilter(Guid schema) { _schema = schema; }
        public override bool PassesFilter(Element e) => e.GetEntitySchemaGuids().Contains(_schema);
    }
}
