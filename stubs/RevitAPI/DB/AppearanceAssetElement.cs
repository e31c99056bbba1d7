// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Aparência de render de um material: guarda o seu Asset.</summary>
    public partial class AppearanceAssetElement : Element
    {
        public Visual.Asset Asset { get; set; } = new Visual.Asset();
        public Visual.Asset GetRenderingAsset() => Asset;
    }

    public partial class Material
    {
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
    }
}
