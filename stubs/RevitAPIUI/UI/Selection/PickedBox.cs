// Stand-in for the Revit API (RevitAPIUI.dll): a plain model of the UI side the add-in calls, not Autodesk code.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum PickBoxStyle { Crossing = 0, Enclosing = 1, Directional = 2 }

    public partial class PickedBox
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }
}
