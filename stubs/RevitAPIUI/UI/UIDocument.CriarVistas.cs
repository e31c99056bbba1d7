// Stand-in for the Revit API (RevitAPIUI.dll): a plain model of the UI side the add-in calls, not Autodesk code.
namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        /// <summary>Redesenho das vistas abertas: nada a pintar aqui.</summary>
        public void UpdateAllOpenViews() { }
    }
}
