// Stand-in for the Revit API (RevitAPIUI.dll): a plain model of the UI side the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        public void ShowElements(ElementId elementId) { }
        public void ShowElements(ICollection<ElementId> elementIds) { }
        /// <summary>Uma janela aberta por vista (a ativa).</summary>
        public IList<UIView> GetOpenUIViews() => ActiveView == null ? new List<UIView>() : new List<UIView> { new UIView(ActiveView.Id) };
    }
}
