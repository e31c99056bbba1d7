// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Visual
{
    public partial class AssetPropertyDoubleArray4d : AssetProperty
    {
        public List<double> Valores { get; set; } = new List<double> { 0, 0, 0, 1 };
        public IList<double> GetValueAsDoubles() => Valores;
    }
}
