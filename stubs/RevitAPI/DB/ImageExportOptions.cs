// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum ExportRange { VisibleRegionOfCurrentView, CurrentView, SetOfViews }
    public enum ImageFileType { BMP, JPEGLossless, JPEGMedium, JPEGSmallest, PNG, TARGA, TIFF }
    public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }
    public enum ZoomFitType { FitToPage, Zoom }

    public partial class ImageExportOptions
    {
        private List<ElementId> _vistas = new List<ElementId>();
        public string FilePath { get; set; }
        public ExportRange ExportRange { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public int PixelSize { get; set; }
        public void SetViewsAndSheets(IList<ElementId> ids) { _vistas = new List<ElementId>(ids); }
    }
}
