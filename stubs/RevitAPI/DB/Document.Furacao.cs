// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private Autodesk.Revit.Creation.Document _create;
        public Autodesk.Revit.Creation.Document Create => _create ??= new Autodesk.Revit.Creation.Document(this);
    }
}
