// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class ImageTypeOptions
    {
        public string Path { get; set; }
        public bool UseRelativePath { get; set; }
        public ImageTypeSource SourceType { get; set; }
        public ImageTypeOptions(string path, bool useRelativePath, ImageTypeSource sourceType)
        { Path = path; UseRelativePath = useRelativePath; SourceType = sourceType; }
    }
}
