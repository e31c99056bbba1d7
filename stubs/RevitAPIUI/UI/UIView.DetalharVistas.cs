// Stand-in for the Revit API (RevitAPIUI.dll): a plain model of the UI side the add-in calls, not Autodesk code.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIView
    {
        /// <summary>A janela da vista na tela, em pixels (o stand-in não tem tela: um retângulo fixo).</summary>
        public Rectangle GetWindowRectangle() => new Rectangle(0, 0, 1280, 720);
        /// <summary>O stand-in não tem janelas de vista a fechar.</summary>
        public void Close() { }
    }
}
