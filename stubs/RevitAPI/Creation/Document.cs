// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.Creation
{
    /// <summary>Criação de elementos no documento em memória.</summary>
    public partial class Document
    {
        private readonly Autodesk.Revit.DB.Document _doc;
        public Document(Autodesk.Revit.DB.Document doc) { _doc = doc; }
    }
}
