// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Identificador de unidade, especificação ou grupo, comparado pelo texto.</summary>
    public partial class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public string TypeId { get; }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public bool Empty() => TypeId.Length == 0;
        public bool Equals(ForgeTypeId o) => o is object && o.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => TypeId;
    }
}
