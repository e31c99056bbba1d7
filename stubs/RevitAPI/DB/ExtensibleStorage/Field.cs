// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public partial class Field
    {
        public string FieldName { get; }
        public Type ValueType { get; }
        public Field(string nome, Type tipo) { FieldName = nome; ValueType = tipo; }
    }
}
