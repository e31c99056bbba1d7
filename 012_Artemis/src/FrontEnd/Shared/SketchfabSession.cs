using Autodesk.Revit.UI;

namespace Artemis.FrontEnd.Shared
{
    public static class SketchfabSession
    {
        /// <summary>
        /// Static fields persist for the whole session, and every caller sees the same values.
        /// </summary>
        public static UIApplication UiApp;
        public static bool AbrirGerenciadorMateriais;
        /// <summary>
        /// Null means no command is reopened after the dialog closes.
        /// </summary>
        public static PostableCommand? AbrirComandoAposClose;
    }
}
