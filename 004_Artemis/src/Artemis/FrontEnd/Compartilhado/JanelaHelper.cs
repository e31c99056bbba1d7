using System.Windows;
using System.Windows.Interop;

namespace Artemis.FrontEnd.Compartilhado
{
    public static class JanelaHelper
    {
        /// <summary>Puxa a janela para dentro da área de trabalho do monitor em que ela está (em DIPs).</summary>
        public static void TravarDentroDaTela(Window w)
        {
            if (w == null) return;
            var area = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(w).Handle).WorkingArea;
            var m = PresentationSource.FromVisual(w)?.CompositionTarget?.TransformToDevice;
            double sx = m?.M11 ?? 1, sy = m?.M22 ?? 1;
            double esq = area.Left / sx, topo = area.Top / sy, dir = area.Right / sx, baixo = area.Bottom / sy;
            if (w.Left + w.ActualWidth > dir) w.Left = dir - w.ActualWidth;
            if (w.Top + w.ActualHeight > baixo) w.Top = baixo - w.ActualHeight;
            if (w.Left < esq) w.Left = esq;
            if (w.Top < topo) w.Top = topo;
        }
    }
}
