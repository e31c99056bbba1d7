// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class OverrideGraphicSettings
    {
        public ElementId ProjectionLinePatternId { get; private set; } = ElementId.InvalidElementId;
        public OverrideGraphicSettings SetProjectionLinePatternId(ElementId linePatternId) { ProjectionLinePatternId = linePatternId; return this; }
        public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
        public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public OverrideGraphicSettings SetProjectionLineColor(Color c) { ProjectionLineColor = c; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color c) { SurfaceForegroundPatternColor = c; return this; }
    }
}
