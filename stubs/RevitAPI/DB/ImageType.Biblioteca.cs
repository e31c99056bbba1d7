// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.IO;

namespace Autodesk.Revit.DB
{
    public partial class ImageType : ElementType
    {
        public string Path { get; private set; }
        public static ImageType Create(Document document, ImageTypeOptions options)
        {
            if (!File.Exists(options.Path)) throw new Autodesk.Revit.Exceptions.ArgumentException("Imagem não existe: " + options.Path);
            return document.Adicionar(new ImageType { Path = options.Path, Name = System.IO.Path.GetFileName(options.Path) });
        }
    }

    public enum ImageTypeSource { Import, Link }
}
