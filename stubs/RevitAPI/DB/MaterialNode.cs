// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Material corrente da geometria: o material do tipo do elemento (ou nenhum) e a sua cor.</summary>
    public partial class MaterialNode : RenderNode
    {
        public ElementId MaterialId { get; internal set; } = ElementId.InvalidElementId;
        public Color Color { get; internal set; } = new Color(127, 127, 127);
        public double Transparency { get; internal set; }
    }
}
