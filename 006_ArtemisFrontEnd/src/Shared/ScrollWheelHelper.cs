using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace Artemis.FrontEnd.Shared
{
    public static class ScrollWheelHelper
    {
        const int WM_MOUSEHWHEEL = 0x020E;

        /// <summary>Roda do mouse rola na horizontal quando há o que rolar; a roda horizontal (trackpad) também.</summary>
        public static void HabilitarScrollHorizontal(ScrollViewer sv)
        {
            if (sv == null) return;
            sv.PreviewMouseWheel += (s, e) =>
            {
                if (sv.ScrollableWidth <= 0) return;
                sv.ScrollToHorizontalOffset(sv.HorizontalOffset - e.Delta);
                e.Handled = true;
            };
            sv.Loaded += (s, e) =>
            {
                if (!(System.Windows.PresentationSource.FromVisual(sv) is HwndSource src)) return;
                src.AddHook((IntPtr h, int msg, IntPtr w, IntPtr l, ref bool tratado) =>
                {
                    if (msg != WM_MOUSEHWHEEL || !sv.IsMouseOver || sv.ScrollableWidth <= 0) return IntPtr.Zero;
                    sv.ScrollToHorizontalOffset(sv.HorizontalOffset + (short)((w.ToInt64() >> 16) & 0xFFFF));
                    tratado = true;
                    return IntPtr.Zero;
                });
            };
        }
    }
}
