// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{

    /// <summary>Tipo de imagem: o arquivo de onde veio.</summary>
    public partial class ImageType : ElementType
    {
    }

    public partial class ImageTypeOptions
    {
        public string Path { get; set; }
        public bool UseRelativePath { get; set; }
        public ImageTypeSource SourceType { get; set; }
        public ImageTypeOptions(string path, bool useRelativePath, ImageTypeSource source) { Path = path; UseRelativePath = useRelativePath; SourceType = source; }
    }
}
