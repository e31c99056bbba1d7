// Stand-in for the Revit API (RevitAPIUI.dll): a plain model of the UI side the add-in calls, not Autodesk code.
namespace Autodesk.Revit.UI
{
    public enum PostableCommand { BrowserOrganization, CreateSimilar, LinkCAD, LinkIFC, Move, Pipe }
}
