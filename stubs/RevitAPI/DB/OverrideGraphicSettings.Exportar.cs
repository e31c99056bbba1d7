// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class OverrideGraphicSettings
    {
        public Color SurfaceBackgroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public Color CutForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public Color CutBackgroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public Color CutLineColor { get; private set; } = Color.InvalidColorValue;
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public bool IsSurfaceForegroundPatternVisible { get; private set; } = true;
        public bool IsCutForegroundPatternVisible { get; private set; } = true;
        /// <summary>
        /// Unlike Revit, which throws on a null argument, these setters store any value given, null
        /// included.
        /// </summary>
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color c) { CutForegroundPatternColor = c; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) { CutForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool v) { IsSurfaceForegroundPatternVisible = v; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternVisible(bool v) { IsCutForegroundPatternVisible = v; return this; }
    }
}
