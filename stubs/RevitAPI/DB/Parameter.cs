// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public enum StorageType { None, Integer, Double, String, ElementId }

    public partial class Definition
    {
        public string Name { get; set; }
    }

    public partial class Parameter
    {
        private object _valor;
        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public BuiltInParameter BuiltIn { get; }
        public Guid GUID { get; set; }
        public bool IsShared => GUID != Guid.Empty;
        public bool IsReadOnly { get; set; }
        public bool HasValue => _valor != null;
        public ElementId Id => new ElementId(BuiltIn == BuiltInParameter.INVALID ? Math.Abs(Definition.Name.GetHashCode()) : (long)BuiltIn);

        public Parameter(Element dono, string nome, StorageType tipo, BuiltInParameter bip)
        {
            Element = dono; Definition = new Definition { Name = nome }; StorageType = tipo; BuiltIn = bip;
        }

        public string AsString() => StorageType == StorageType.String ? _valor as string : null;
        public double AsDouble() => _valor is double d ? d : 0.0;
        public int AsInteger() => _valor is int i ? i : 0;
        public ElementId AsElementId() => _valor as ElementId ?? ElementId.InvalidElementId;
        public string AsValueString()
        {
            switch (StorageType)
            {
                // Unlike Revit, which formats with the document's display units, this prints the
                // raw stored number with at most two decimals: 2.0 gives "2", 1.456 gives "1.46".
                case StorageType.Double: return HasValue ? AsDouble().ToString("0.##", CultureInfo.InvariantCulture) : null;
                case StorageType.Integer: return HasValue ? AsInteger().ToString(CultureInfo.InvariantCulture) : null;
                case StorageType.ElementId: return Element?.Document?.GetElement(AsElementId())?.Name;
                default: return AsString();
            }
        }

        /// <summary>
        /// Unlike Revit, these setters need no open transaction and return false instead of
        /// throwing on a read-only parameter.
        /// </summary>
        public bool Set(string v) { if (IsReadOnly || StorageType != StorageType.String) return false; _valor = v; return true; }
        public bool Set(double v) { if (IsReadOnly || StorageType != StorageType.Double) return false; _valor = v; return true; }
        public bool Set(int v) { if (IsReadOnly || StorageType != StorageType.Integer) return false; _valor = v; return true; }
        public bool Set(ElementId v) { if (IsReadOnly || StorageType != StorageType.ElementId) return false; _valor = v; return true; }
    }

    public partial class ParameterSet : System.Collections.Generic.List<Parameter>
    {
        public bool Insert(Parameter p) { Add(p); return true; }
        public bool IsEmpty => Count == 0;
        public int Size => Count;
    }
}
