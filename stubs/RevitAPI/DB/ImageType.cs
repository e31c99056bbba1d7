// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public enum ImageTypeSource { Import, Link }

    /// <summary>Tipo de imagem: o arquivo de onde veio.</summary>
    public partial class ImageType : ElementType
    {
        public string Path { get; private set; }
        public static ImageType Create(Document doc, ImageTypeOptions options)
        {
            if (!doc.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Documento fora de transação.");
            if (!System.IO.File.Exists(options.Path)) throw new Autodesk.Revit.Exceptions.ArgumentException("Arquivo de imagem não existe.");
            return doc.Adicionar(new ImageType { Name = System.IO.Path.GetFileName(options.Path), Path = options.Path });
        }
    }

    public partial class ImageTypeOptions
    {
        public string Path { get; set; }
        public bool UseRelativePath { get; set; }
        public ImageTypeSource SourceType { get; set; }
        public ImageTypeOptions(string path, bool useRelativePath, ImageTypeSource source) { Path = path; UseRelativePath = useRelativePath; SourceType = source; }
    }
}
