// Stand-in for the Revit API (RevitAPIUI.dll): a plain model of the UI side the add-in calls, not Autodesk code.
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public partial class Selection
    {
        private List<ElementId> _ids = new List<ElementId>();
        public void SetElementIds(ICollection<ElementId> ids) { _ids = new List<ElementId>(ids); }
        public ICollection<ElementId> GetElementIds() => new List<ElementId>(_ids);
    }
}
