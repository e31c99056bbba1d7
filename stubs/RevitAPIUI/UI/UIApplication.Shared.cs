// Stand-in for the Revit API (RevitAPIUI.dll): a plain model of the UI side the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        /// <summary>Comandos postados, na ordem; o Revit os rodaria ao fim do comando atual.</summary>
        public static List<string> ComandosPostados { get; } = new List<string>();
        public bool CanPostCommand(RevitCommandId id) => id != null;
        public void PostCommand(RevitCommandId id) { ComandosPostados.Add(id.Name); }
    }
}
