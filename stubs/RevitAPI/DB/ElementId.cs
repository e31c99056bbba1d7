// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.DB
{
    public partial class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);
        public long Value { get; }
        public int IntegerValue => (int)Value;
        public ElementId(long value) { Value = value; }
        public ElementId(int value) { Value = value; }
        public ElementId(BuiltInCategory bic) { Value = (long)bic; }
        public ElementId(BuiltInParameter bip) { Value = (long)bip; }
        public bool Equals(ElementId other) => other is object && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => Value.CompareTo(other?.Value ?? long.MinValue);
        public override string ToString() => Value.ToString();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public static bool operator <(ElementId a, ElementId b) => a.Value < b.Value;
        public static bool operator >(ElementId a, ElementId b) => a.Value > b.Value;
    }
}
