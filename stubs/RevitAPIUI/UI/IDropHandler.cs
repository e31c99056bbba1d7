// Stand-in for the Revit API (RevitAPIUI.dll): a plain model of the UI side the add-in calls, not Autodesk code.
namespace Autodesk.Revit.UI
{
    public partial interface IDropHandler
    {
        void Execute(UIDocument document, object data);
    }
}
