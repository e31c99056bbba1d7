// Stand-in for the Revit API (RevitAPIUI.dll): a plain model of the UI side the add-in calls, not Autodesk code.
namespace Autodesk.Revit.UI.Selection
{
    public partial class Selection
    {
        // Sem usuário no stand-in, a escolha interativa é cancelada (como o Esc).
        public Autodesk.Revit.DB.Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) => throw new Autodesk.Revit.Exceptions.OperationCanceledException(statusPrompt);
    }
}
