// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class ViewCropRegionShapeManager
    {
        /// <summary>Há um contorno não retangular gravado.</summary>
        public bool ShapeSet => _forma != null;
        /// <summary>Recorte dividido: mais de um contorno.</summary>
        public bool Split => GetCropShape().Count > 1;
    }
}
