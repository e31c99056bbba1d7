// Stand-in for the Revit API (RevitAPIUI.dll): a plain model of the UI side the add-in calls, not Autodesk code.
namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        private Selection.Selection _selecao;
        public Selection.Selection Selection => _selecao ??= new Selection.Selection();
    }
}
