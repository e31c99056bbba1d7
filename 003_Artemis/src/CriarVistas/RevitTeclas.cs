using System;
using System.Runtime.InteropServices;
using Artemis.FrontEnd.Shared;

namespace CriarVistas
{
    /// <summary>Teclas postadas à janela principal do Revit (ESC cancela a escolha no modelo em curso).</summary>
    public static class RevitTeclas
    {
        [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
        private const uint WM_KEYDOWN = 0x0100, WM_KEYUP = 0x0101;
        private static readonly IntPtr VK_ESCAPE = (IntPtr)0x1B;

        /// <summary>Posta ESC (tecla abaixo e acima) ao Revit; false sem janela ou se o Windows recusou.</summary>
        public static bool PostarEscape()
        {
            IntPtr h = DonoRevit.Principal();
            if (h == IntPtr.Zero) return false;
            try { return PostMessage(h, WM_KEYDOWN, VK_ESCAPE, IntPtr.Zero) && PostMessage(h, WM_KEYUP, VK_ESCAPE, IntPtr.Zero); }
            catch { return false; }
        }
    }
}
