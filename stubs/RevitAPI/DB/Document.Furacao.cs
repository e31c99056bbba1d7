// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        public Autodesk.Revit.Creation.Document Create => new Autodesk.Revit.Creation.Document(this);
    }
}
