// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class RevitLinkType : ElementType
    {
        public ExternalFileReference Referencia { get; set; }
        public ExternalFileReference GetExternalFileReference() => Referencia;
    }

    public partial class ExternalFileReference
    {
        public ModelPath Caminho { get; set; }
        public ModelPath GetPath() => Caminho;
    }

    public partial class ModelPath
    {
        public string Texto { get; set; } = "";
    }

    public static partial class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path?.Texto ?? "";
    }
}
