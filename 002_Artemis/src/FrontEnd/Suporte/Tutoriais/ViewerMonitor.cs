using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;

namespace Artemis.FrontEnd.Suporte.Tutoriais
{
    /// <summary>A área útil do monitor onde o visor abre, e o tamanho do visor nela.</summary>
    public static class ViewerMonitor
    {
        // o visor tem sempre a mesma medida; só encolhe quando o monitor não a comporta.
        public const double LARGURA = 1280, ALTURA = 800, FOLGA = 24;

        /// <summary>Área útil (sem a barra de tarefas), em DIP, do monitor do dono ou do Revit.</summary>
        public static Rect AreaUtilDip(Window dono)
        {
            try
            {
                IntPtr h = dono != null ? new WindowInteropHelper(dono).Handle : IntPtr.Zero;
                if (h == IntPtr.Zero) h = Process.GetCurrentProcess().MainWindowHandle;
                if (h != IntPtr.Zero)
                {
                    var wa = System.Windows.Forms.Screen.FromHandle(h).WorkingArea;
                    var prim = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                    // px -> DIP pela escala do monitor principal, a mesma que o WPF usa em WorkArea.
                    double k = prim.Width > 0 ? SystemParameters.WorkArea.Width / prim.Width : 1;
                    return new Rect(wa.Left * k, wa.Top * k, wa.Width * k, wa.Height * k);
                }
            }
            catch { }
            return SystemParameters.WorkArea;
        }

        public static Size TamanhoJanela(Size areaUtil)
        {
            return new Size(Math.Min(LARGURA, Math.Max(0, areaUtil.Width - FOLGA)),
                            Math.Min(ALTURA, Math.Max(0, areaUtil.Height - FOLGA)));
        }
    }
}
