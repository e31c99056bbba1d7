using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>
    /// Renderiza a janela do Artemis na CPU (RenderMode software) em vez de GPU.
    /// Aplica-se SOMENTE ao HWND da própria janela (WindowInteropHelper(w).Handle).
    /// </summary>
    public static class RenderJanela
    {
        /// <summary>Ativa MESMO com o toggle da configuração desligado (uso transitório de diagnóstico).</summary>
        public static bool Ligado;

        /// <summary>Vale se o toggle da configuração está ligado OU a flag transitória foi ligada.</summary>
        public static bool Vale
        {
            get
            {
                if (Ligado)
                    return true;
                // Any exception while reading the setting is treated as off.
                try { return ArtemisConfig.DiagRenderSoftware; }
                catch { return false; }
            }
        }

        /// <summary>Força RenderMode software no HWND de <paramref name="w"/>.
        /// Cedo demais (handle inexistente): aplica-se no SourceInitialized.</summary>
        public static void PorSoftware(Window w)
        {
            // Returns without doing anything when neither the flag nor the setting is on; errors
            // are ignored.
            if (w == null || !Vale) return;
            try
            {
                var h = new WindowInteropHelper(w).Handle;
                if (h != IntPtr.Zero)
                {
                    Aplicar(h);
                    return;
                }
                // The handle does not exist yet, so the mode is applied once the HWND is created.
                // Each early call adds another handler.
                w.SourceInitialized += (s, e) =>
                {
                    try { Aplicar(new WindowInteropHelper(w).Handle); }
                    catch { }
                };
            }
            catch { }
        }

        private static void Aplicar(IntPtr h)
        {
            var hs = HwndSource.FromHwnd(h);
            // Does nothing if the window has no HwndSource, or it is disposed or has no
            // composition target; the mode is not retried later.
            if (hs != null && !hs.IsDisposed && hs.CompositionTarget != null)
                hs.CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
        }

        /// <summary>Modo atual da janela: "software" ou "padrao" com o tier de renderização do WPF.</summary>
        public static string Modo(Window w)
        {
            try
            {
                var hs = PresentationSource.FromVisual(w) as HwndSource;
                if (hs == null || hs.IsDisposed || hs.CompositionTarget == null) return "?";
                if (hs.CompositionTarget.RenderMode == RenderMode.SoftwareOnly) return "software";
                int tier = -1;
                // The value is shifted right by 16 bits to get the tier number from the high word;
                // if reading it throws, the tier stays -1 and is shown as "?".
                try { tier = RenderCapability.Tier >> 16; } catch { }
                return "padrao/Tier" + (tier < 0 ? "?" : tier.ToString());
            }
            catch { return "?"; }
        }

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr h, IntPtr depois, int x, int y, int cx, int cy, uint f);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr h, out RECT r);

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr h);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr h);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr h);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int L, T, R, B; }

        /// <summary>
        /// The width and height change, but the position, Z order and activation stay as they are.
        /// </summary>
        internal const uint SWP_NOMOVE = 2, SWP_NOZORDER = 4, SWP_NOACTIVATE = 0x10;
        internal const uint SWP_FLAGS = SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE;

        /// <summary>Empurra a largura da janela em 1 px (ida) e volta ao tamanho original.
        /// Sequência: confere janela visível, SetWindowPos +1 (ou -1), confere o novo tamanho,
        /// SetWindowPos volta. Sempre restaura. Devolve "" (ok) ou motivo curto.</summary>
        public static string Cutucar1Px(IntPtr h, out long ms)
        {
            ms = 0;
            try
            {
                if (h == IntPtr.Zero || !IsWindow(h))
                    return "sem janela";
                if (!IsWindowVisible(h))
                    return "janela oculta";
                if (IsIconic(h))
                    return "janela minimizada";
                RECT r;
                if (!GetWindowRect(h, out r))
                    return "GetWindowRect falhou";
                int larg = r.R - r.L, alt = r.B - r.T;
                if (larg <= 1 || alt <= 0)
                    return "janela sem tamanho";
                var st = System.Diagnostics.Stopwatch.StartNew();
                // ida: +1 px na largura (ou -1 se não cresceu)
                bool ok1 = SetWindowPos(h, IntPtr.Zero, 0, 0, larg + 1, alt, SWP_FLAGS);
                // Reads the size back instead of trusting SetWindowPos's result, because the call
                // can succeed while min/max limits keep the width unchanged; _Largura returns -1
                // on failure, so a failed read counts as not grown.
                bool cresceu = _Largura(h) == larg + 1;
                if (!cresceu)
                {
                    // Falls back to shrinking by 1 px, which is why a width of 1 or less is
                    // rejected earlier: 1 - 1 would leave a zero width.
                    ok1 = SetWindowPos(h, IntPtr.Zero, 0, 0, larg - 1, alt, SWP_FLAGS);
                    cresceu = _Largura(h) == larg - 1;
                }
                // volta: restaura o tamanho original
                bool ok2 = SetWindowPos(h, IntPtr.Zero, 0, 0, larg, alt, SWP_FLAGS);
                // The time covers only the out-and-back resizes, not the checks or the second
                // restore attempt.
                ms = st.ElapsedMilliseconds;
                if (!ok2) ok2 = SetWindowPos(h, IntPtr.Zero, 0, 0, larg, alt, SWP_FLAGS); // 2ª chance volta
                RECT r2;
                // Compares all four edges to the first rectangle, so a shift in position also
                // counts as not restored, even though SWP_NOMOVE is passed.
                bool voltou = GetWindowRect(h, out r2) && r2.L == r.L && r2.T == r.T && r2.R == r.R && r2.B == r.B;
                // The order of checks gives priority to "size never changed" over a SetWindowPos
                // failure; restoring has already been tried by this point either way.
                if (!cresceu) return "a ida (+1 e -1 px) NAO mudou o tamanho (limite de largura?) - sem WM_SIZE";
                if (!ok1 || !ok2) return "SetWindowPos falhou (ida " + ok1 + ", volta " + ok2 + ")";
                if (!voltou) return "a janela nao voltou ao retangulo de antes";
                return "";
            }
            catch (Exception ex) { return ex.GetType().Name + ": " + ex.Message; }
        }

        private static int _Largura(IntPtr h)
        {
            RECT r;
            return GetWindowRect(h, out r) ? r.R - r.L : -1;
        }
    }
}
