// Stand-in for the Revit API (RevitAPIUI.dll): a plain model of the UI side the add-in calls, not Autodesk code.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        private UIApplication _uiapp;
        public UIApplication Application => _uiapp ??= new UIApplication(Document.Application) { ActiveUIDocument = this };
        /// <summary>Sem usuário para clicar, a colocação termina como no Esc.</summary>
        public void PromptForFamilyInstancePlacement(FamilySymbol familySymbol) => throw new Autodesk.Revit.Exceptions.OperationCanceledException("Colocação cancelada.");
    }
}
