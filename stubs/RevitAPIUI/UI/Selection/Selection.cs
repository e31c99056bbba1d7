// Stand-in for the Revit API (RevitAPIUI.dll): a plain model of the UI side the add-in calls, not Autodesk code.
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    /// <summary>Seleção do usuário. Sem usuário no stand-in, toda escolha interativa é cancelada (Esc).</summary>
    public partial class Selection
    {
        private List<ElementId> _ids = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() => new List<ElementId>(_ids);
        public void SetElementIds(ICollection<ElementId> elementIds) { _ids = new List<ElementId>(elementIds); }
        public PickedBox PickBox(PickBoxStyle style, string statusPrompt) => throw new Autodesk.Revit.Exceptions.OperationCanceledException(statusPrompt);
    }
}
