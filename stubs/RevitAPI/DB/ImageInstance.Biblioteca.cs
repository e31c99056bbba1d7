// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class ImageInstance : Element
    {
        public static ImageInstance Create(Document document, View view, ElementId typeId, ImagePlacementOptions options)
        {
            document._ExigirTransacao();
            return document.Adicionar(new ImageInstance { TipoId = typeId, OwnerViewId = view.Id, Location = new LocationPoint { Point = options.Location } });
        }
    }
}
