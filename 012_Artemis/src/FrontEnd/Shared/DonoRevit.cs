using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>
    /// Dono das janelas do plugin: a janela WPF dada ou, sem ela, a janela principal do Revit (dono
    /// nativo). Ao fechar, devolve a ativação ao dono, para o Revit não ficar atrás de outro programa.
    /// </summary>
    public static class DonoRevit
    {
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool IsWindow(IntPtr hWnd);

        /// <summary>O que a última janela fechada fez com a ativação (para o diário).</summary>
        public static string UltimaDecisaoAoFechar { get; private set; }

        /// <summary>A janela principal do Revit (a do processo); IntPtr.Zero sem ela.</summary>
        public static IntPtr Principal()
        {
            try { return Process.GetCurrentProcess().MainWindowHandle; }
            catch { return IntPtr.Zero; }
        }

        /// <summary>Dá dono à janela antes do Show: o dono WPF pedido ou o Revit. Um dono já posto fica.</summary>
        public static void Garantir(Window w, Window dono = null)
        {
            if (w == null) return;
            try
            {
                if (dono != null && dono != w && dono.IsLoaded) { w.Owner = dono; return; }
                if (w.Owner != null) return;
                var helper = new WindowInteropHelper(w);
                if (helper.Owner == IntPtr.Zero) helper.Owner = Principal();
            }
            catch { }
        }

        /// <summary>Ao fechar a janela, ativa o dono dela (WPF ou nativo) ou o Revit.</summary>
        public static void DevolverAtivacaoAoFechar(Window w)
        {
            if (w == null) return;
            w.Closed += (s, e) =>
            {
                try
                {
                    if (w.Owner != null && w.Owner.IsVisible)
                    {
                        w.Owner.Activate();
                        UltimaDecisaoAoFechar = "dono WPF '" + w.Owner.Title + "'";
                        return;
                    }
                    IntPtr h = new WindowInteropHelper(w).Owner;
                    if (h == IntPtr.Zero || !IsWindow(h)) h = Principal();
                    UltimaDecisaoAoFechar = h == IntPtr.Zero ? "sem dono para ativar"
                        : (SetForegroundWindow(h) ? "ativou a janela 0x" : "nao ativou a janela 0x") + h.ToInt64().ToString("X");
                }
                catch (Exception ex) { UltimaDecisaoAoFechar = "falhou: " + ex.Message; }
            };
        }
    }
}
