// Stand-in for the Revit API (RevitAPIUI.dll): a plain model of the UI side the add-in calls, not Autodesk code.
namespace Autodesk.Revit.UI
{
    public partial class ExternalEvent
    {
        /// <summary>Raise roda o handler na hora, então nunca sobra pedido pendente.</summary>
        public bool IsPending => false;
    }
}
