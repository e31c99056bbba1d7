// Stand-in for the Revit API (RevitAPIUI.dll): a plain model of the UI side the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.UI.Events
{
    /// <summary>Um diálogo do Revit prestes a abrir; o handler pode respondê-lo.</summary>
    public partial class DialogBoxShowingEventArgs : EventArgs
    {
        public int Resposta { get; private set; }
        public bool OverrideResult(int resultCode) { Resposta = resultCode; return true; }
    }
}
