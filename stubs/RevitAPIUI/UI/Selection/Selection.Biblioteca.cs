// Stand-in for the Revit API (RevitAPIUI.dll): a plain model of the UI side the add-in calls, not Autodesk code.
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public partial class Selection
    {
        // Sem usuário no stand-in, a escolha interativa é cancelada (como o Esc).
        public Reference PickObject(ObjectType objectType, string statusPrompt) => throw new Autodesk.Revit.Exceptions.OperationCanceledException(statusPrompt);
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) => throw new Autodesk.Revit.Exceptions.OperationCanceledException(statusPrompt);
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt, IList<Reference> pPreSelected) => throw new Autodesk.Revit.Exceptions.OperationCanceledException(statusPrompt);
        public XYZ PickPoint(string statusPrompt) => throw new Autodesk.Revit.Exceptions.OperationCanceledException(statusPrompt);
    }
}
