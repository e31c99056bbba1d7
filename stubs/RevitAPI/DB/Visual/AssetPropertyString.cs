// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB.Visual
{
    public partial class AssetPropertyString : AssetProperty
    {
        public string Value { get; set; }
    }
}
