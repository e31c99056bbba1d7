// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Um tipo dentro do documento de família: o valor de cada parâmetro de família.</summary>
    public partial class FamilyType : APIObject
    {
        public string Name { get; set; } = "";
        public Dictionary<FamilyParameter, object> Valores { get; } = new Dictionary<FamilyParameter, object>();
        public string AsString(FamilyParameter p) => Valores.TryGetValue(p, out var v) ? v as string : null;
    }

    public partial class FamilyManager
    {
        public FamilyType CurrentType { get; set; }
    }
}
