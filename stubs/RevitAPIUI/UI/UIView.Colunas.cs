// Stand-in for the Revit API (RevitAPIUI.dll): a plain model of the UI side the add-in calls, not Autodesk code.
namespace Autodesk.Revit.UI
{
    public partial class UIView
    {
        /// <summary>Nada a desenhar no stand-in.</summary>
        public void ZoomToFit() { }
    }
}
