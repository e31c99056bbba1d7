// Stand-in for the Revit API (RevitAPIUI.dll): a plain model of the UI side the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    /// <summary>Janela de uma vista aberta: guarda os cantos do zoom.</summary>
    public partial class UIView
    {
        private XYZ _c0 = new XYZ(-50, -50, 0), _c1 = new XYZ(50, 50, 0);
        public UIView(ElementId viewId) { ViewId = viewId; }
        public ElementId ViewId { get; }
        public IList<XYZ> GetZoomCorners() => new List<XYZ> { _c0, _c1 };
        public void ZoomAndCenterRectangle(XYZ a, XYZ b) { _c0 = a; _c1 = b; }
    }

    public partial class UIDocument
    {
        private readonly List<UIView> _abertas = new List<UIView>();

    }
}
