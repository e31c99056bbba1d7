using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>Centraliza as janelas do plugin sobre a janela do Revit (ou do dono), em DIP.</summary>
    public static class RevitWindowCentering
    {
        [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hWnd, out RECT r);

        /// <summary>Centraliza sobre o dono WPF, o dono nativo ou a janela principal do Revit.</summary>
        public static void CentralizarNoRevit(Window w)
        {
            if (w == null) return;
            Rect? area = _AreaDoDono(w);
            if (area == null) { w.WindowStartupLocation = WindowStartupLocation.CenterScreen; return; }
            _Centralizar(w, area.Value, _Medida(w.Width, w.ActualWidth), _Medida(w.Height, w.ActualHeight));
        }

        /// <summary>Troca o tamanho e centraliza; false quando não há janela do Revit para centralizar.</summary>
        public static bool RedimensionarECentralizar(Window w, double largura, double altura)
        {
            if (w == null) return false;
            Rect? area = _AreaDoDono(w);
            if (area == null) return false;
            w.Width = largura;
            w.Height = altura;
            _Centralizar(w, area.Value, largura, altura);
            return true;
        }

        static double _Medida(double pedida, double atual) { return double.IsNaN(pedida) || pedida <= 0 ? atual : pedida; }

        static void _Centralizar(Window w, Rect area, double largura, double altura)
        {
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Left = area.Left + Math.Max(0, (area.Width - largura) / 2);
            w.Top = area.Top + Math.Max(0, (area.Height - altura) / 2);
        }

        // Retângulo do dono em DIP (pixels do monitor ÷ escala da tela).
        static Rect? _AreaDoDono(Window w)
        {
            try
            {
                if (w.Owner != null && w.Owner.IsLoaded)
                    return new Rect(w.Owner.Left, w.Owner.Top, w.Owner.ActualWidth, w.Owner.ActualHeight);
                IntPtr h = new WindowInteropHelper(w).Owner;
                if (h == IntPtr.Zero) h = DonoRevit.Principal();
                RECT r;
                if (h == IntPtr.Zero || !GetWindowRect(h, out r) || r.Right <= r.Left) return null;
                double escala = 1.0;
                var fonte = HwndSource.FromHwnd(h);
                if (fonte?.CompositionTarget != null) escala = fonte.CompositionTarget.TransformToDevice.M11;
                return new Rect(r.Left / escala, r.Top / escala, (r.Right - r.Left) / escala, (r.Bottom - r.Top) / escala);
            }
            catch { return null; }
        }
    }
}
