// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public enum ZoomType { FitToPage, Zoom }
    public enum RasterQualityType { Low, Medium, High, Presentation }
    public enum ColorDepthType { BlackLine, GrayScale, Color }
    /// <summary>
    /// This stub has only Default; Revit's ExportPaperFormat also lists the standard paper sizes,
    /// which cannot be chosen here.
    /// </summary>
    public enum ExportPaperFormat { Default }

    public partial class PDFExportOptions
    {
        public bool AlwaysUseRaster { get; set; }
        public RasterQualityType RasterQuality { get; set; } = RasterQualityType.High;
        public ColorDepthType ColorDepth { get; set; } = ColorDepthType.Color;
        public ZoomType ZoomType { get; set; }
        public int ZoomPercentage { get; set; } = 100;
        public ExportPaperFormat PaperFormat { get; set; }
        public bool HideScopeBoxes { get; set; }
        public bool HideReferencePlane { get; set; }
        public bool HideCropBoundaries { get; set; }
        public bool HideUnreferencedViewTags { get; set; }
        public bool ReplaceHalftoneWithThinLines { get; set; }
        public bool MaskCoincidentLines { get; set; }
        public string FileName { get; set; } = "";
        public bool Combine { get; set; }
    }
}
