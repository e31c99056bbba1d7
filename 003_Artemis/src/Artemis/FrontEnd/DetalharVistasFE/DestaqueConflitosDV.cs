using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    /// <summary>
    /// Destaque dos conflitos da revisão: o restante da vista fica levemente encoberto e os
    /// conflitos visíveis aparecem como furos no fundo, sem reenquadrar a vista.
    /// Implementado como uma janelinha transparente a clique sobreposta à janela da vista, nas mesmas
    /// coordenadas. Não altera nada na vista nem no modelo. Conversão ponto→pixel: o ponto-mundo é
    /// projetado nas direções direita/cima da vista e normalizado pelos cantos do zoom visível.
    /// Conflitos fora da tela são descartados. Estado global estático.
    /// </summary>
    internal static class DestaqueConflitosDV
    {
        /// <summary>Chave de configuração que liga/desliga o fundo opaco.</summary>
        public const string CHAVE = "dv_revisao_fundo_opaco";
        /// <summary>
        /// Veil alpha: 0.72 × 255 rounds to 184, so the rest of the view stays faintly visible
        /// through the background color.
        /// </summary>
        private const double ALFA = 0.72;
        /// <summary>
        /// Radius is in physical pixels. _Abrir scales it by the pixel-to-DIP factor, so at 150%
        /// DPI the radius becomes about 30.7 DIPs.
        /// </summary>
        private const double RAIO_FURO_PX = 46.0;      // raio de cada furo, em px

        /// <summary>Tempo de transição do fundo quando ele APARECE.</summary>
        private const double ENTRA_MS = 180.0;
        /// <summary>Tempo de transição do fundo quando ele SOME (mesma curva <see cref="_Suave"/>).</summary>
        private const double SAI_MS = 700.0;

        /// <summary>Tempo que o fundo fica aceso entre a entrada e o sumiço (ver <see cref="SAI_MS"/>).</summary>
        private const double FICA_MS = 1300.0;

        /// <summary>Janelinha do destaque aberta no momento.</summary>
        private static Window _w;

        /// <summary>Relógio do destaque; guardado para cancelar/reiniciar na hora se ele for redesenhado.</summary>
        private static DispatcherTimer _tm;

        /// <summary>
        /// Lê se o fundo opaco está ligado na configuração; padrão ligado.
        /// </summary>
        public static bool Ligado() {
            // A failure while reading the setting counts as on, the same as the default.
            try { return BackEnd.Detalhamento.CfgLeitura.LerBoolCfg(CHAVE, true); }
            catch { return true; }
        }

        /// <summary>
        /// Can be called when nothing is open. The timer is cleared before the window closes, so
        /// any tick already queued sees that _tm changed and stops itself.
        /// </summary>
        public static void Fechar() {
            try { CamadaCirculosDV.PararVeu(); } catch { }
            try { if (_tm != null) _tm.Stop(); } catch { }
            _tm = null;
            // The field is cleared before Close, so a re-entrant call during closing finds no
            // window to close again.
            Window w = _w; _w = null;
            try { if (w != null) w.Close(); } catch { }
        }

        public static void Mostrar(UIDocument uidoc, View v, IList<ConflitoResidualVista> conflitos, Func<IntPtr> frente) {
            // Any previous highlight is removed first, even when this call ends up showing
            // nothing.
            Fechar();
            if (uidoc == null || v == null || conflitos == null || conflitos.Count == 0) return;
            try {
                View3D a = v as View3D;
                // The linear projection onto the right and up directions below only matches the
                // screen in orthographic views, so perspective views get no background.
                if (a != null && a.IsPerspective) { SessaoRevisaoDV.Log("fundo opaco: vista em perspectiva, sem fundo"); return; }
                UIView u = null;
                foreach (UIView q in uidoc.GetOpenUIViews())
                    if (q.ViewId == v.Id) { u = q; break; }
                if (u == null) { SessaoRevisaoDV.Log("fundo opaco: a vista nao esta aberta na tela"); return; }
                Autodesk.Revit.DB.Rectangle r = u.GetWindowRectangle();
                IList<XYZ> z = u.GetZoomCorners();          // canto inferior-esquerdo e o superior-direito do paralelepipedo visivel
                if (z == null || z.Count < 2) return;
                // The window rectangle is in screen pixels. W and H are what the normalized 0..1
                // positions are scaled by.
                int L = r.Left, T = r.Top, W = r.Right - r.Left, H = r.Bottom - r.Top;
                // Views smaller than 40 px in either direction get no overlay.
                if (W < 40 || H < 40) return;
                XYZ dir = v.RightDirection, cim = v.UpDirection;
                XYZ o = z[0], pC = z[1];
                // p and q2 are the visible extent along right and up. For example, corners (0,0,0)
                // and (20,10,0) with right = X and up = Y give p = 20 and q2 = 10. Near-zero
                // extents would divide by zero in the loop.
                double p = pC.Subtract(o).DotProduct(dir);
                double q2 = pC.Subtract(o).DotProduct(cim);
                if (Math.Abs(p) < 1e-9 || Math.Abs(q2) < 1e-9) return;
                List<Point> furos = new List<Point>();
                foreach (ConflitoResidualVista c in conflitos) {
                    XYZ pt = IndicacaoConflitosDV.PontoDoConflito(v, c);
                    if (pt == null) continue;
                    XYZ d = pt.Subtract(o);
                    // With that example, a point at (5,7.5) gives x = 0.25 and y = 0.75, which is
                    // pixel (0.25·W, 0.25·H).
                    double x = d.DotProduct(dir) / p, y = d.DotProduct(cim) / q2;
                    if (x < 0 || x > 1 || y < 0 || y > 1) continue;         // fora do que está na tela
                    furos.Add(new Point(x * W, (1.0 - y) * H));              // y do Revit cresce para cima; o da janela, para baixo
                }
                // No window is opened when none of the conflicts is on screen.
                if (furos.Count == 0) { SessaoRevisaoDV.Log("fundo opaco: nenhum dos " + conflitos.Count + " conflito(s) esta na tela"); return; }
                _Abrir(L, T, W, H, furos, _CorDoFundo(uidoc), frente);
                SessaoRevisaoDV.Log("fundo opaco: " + furos.Count + " de " + conflitos.Count + " conflito(s) na tela, vista " + W + "x" + H + " px");
            } catch (Exception ex) { SessaoRevisaoDV.Log("fundo opaco: " + ex.Message); }
        }

        /// <summary>Cor do fundo da vista, a mesma do background do documento. Assim o que é o "fundo da folha" coincide com o que se vê.</summary>
        private static Color _CorDoFundo(UIDocument uidoc) {
            try {
                // If the color cannot be read or is invalid, white is used.
                Autodesk.Revit.DB.Color c = uidoc.Application.Application.BackgroundColor;
                if (c != null && c.IsValid) return Color.FromRgb(c.Red, c.Green, c.Blue);
            } catch { }
            return Colors.White;
        }

        /// <summary>
        /// Conversão de pixels de tela para DIPs, a partir de uma janela nativa de referência.
        /// </summary>
        internal static Matrix PixelParaDip(IntPtr referencia)
        {
            try {
                if (referencia != IntPtr.Zero) {
                    HwndSource s = HwndSource.FromHwnd(referencia);
                    // TransformFromDevice is only used from the HwndSource's own thread, hence the
                    // CheckAccess.
                    if (s != null && s.CheckAccess() && s.CompositionTarget != null)
                        return s.CompositionTarget.TransformFromDevice;
                    // Sem CompositionTarget acessível, usa o DPI da própria janela de referência.
                    uint dpi = 0;
                    try { dpi = GetDpiForWindow(referencia); } catch { dpi = 0; }
                    if (dpi > 0) {
                        // For example, 144 dpi gives a scale of 1.5, so one pixel maps to about
                        // 0.667 DIP.
                        double esc = dpi / 96.0;
                        return new Matrix(1.0 / esc, 0, 0, 1.0 / esc, 0, 0);
                    }
                }
                // As a last resort, the system DPI of the desktop device context is used. It is
                // held at a minimum of 1 so this path never enlarges.
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero)) {
                    double s = Math.Max(1.0, g.DpiX / 96.0);
                    return new Matrix(1.0 / s, 0, 0, 1.0 / s, 0, 0);
                }
            } catch { return Matrix.Identity; }
        }

        /// <summary>
        /// Conversão de pixels de tela para DIPs, a partir de uma janela WPF de referência.
        /// </summary>
        internal static Matrix PixelParaDip(Window referencia)
        {
            try {
                PresentationSource ps = referencia == null
                    ? null : PresentationSource.FromVisual(referencia);
                if (ps != null && ps.CompositionTarget != null)
                    return ps.CompositionTarget.TransformFromDevice;
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero)) {
                    double s = Math.Max(1.0, g.DpiX / 96.0);
                    return new Matrix(1.0 / s, 0, 0, 1.0 / s, 0, 0);
                }
            } catch { return Matrix.Identity; }
        }

        private static void _Abrir(int L, int T, int W, int H, List<Point> furos, Color cor, Func<IntPtr> frente) {
            // As coordenadas chegam em pixels da tela; esta matriz converte para DIPs do WPF.
            Func<IntPtr> hFrente = () => { try { return frente == null ? IntPtr.Zero : frente(); } catch { return IntPtr.Zero; } };
            // Only the diagonal (M11, M22) is used, for separate horizontal and vertical scaling.
            Matrix pixelDip = PixelParaDip(hFrente());
            double escH = pixelDip.M11, escV = pixelDip.M22;
            // The window starts at opacity 0 and ignores hit-testing, so the view beneath keeps
            // its mouse input. The timer fades it in.
            Window w = new Window {
                WindowStyle = System.Windows.WindowStyle.None, AllowsTransparency = true,
                Background = Brushes.Transparent, ShowInTaskbar = false, ShowActivated = false,
                ResizeMode = System.Windows.ResizeMode.NoResize, Topmost = false,
                Focusable = false, IsHitTestVisible = false, Opacity = 0,
                WindowStartupLocation = System.Windows.WindowStartupLocation.Manual,
                Title = "RaltaTix — Destaque dos conflitos",
                Left = L * escH, Top = T * escV, Width = W * escH, Height = H * escV,
            };
            // With the Nonzero rule, overlapping holes merge instead of cancelling each other back
            // into veil.
            GeometryGroup gg = new GeometryGroup { FillRule = FillRule.Nonzero };
            foreach (Point f in furos)
                gg.Children.Add(new EllipseGeometry(new Point(f.X * escH, f.Y * escV), RAIO_FURO_PX * escH, RAIO_FURO_PX * escV));
            Path path = new Path {
                IsHitTestVisible = false,
                // Fundo inteiro menos os furos dos conflitos, na cor do fundo da folha e com alfa parcial.
                Fill = new SolidColorBrush(Color.FromArgb((byte)Math.Round(ALFA * 255), cor.R, cor.G, cor.B)),
                Data = new CombinedGeometry(GeometryCombineMode.Exclude,
                        new RectangleGeometry(new Rect(0, 0, W * escH, H * escV)), gg),
            };
            w.Content = path;
            // Dono: a janela principal do Revit.
            try {
                IntPtr dono = SessaoRevisaoDV.JanelaRevit;
                if (dono == IntPtr.Zero) dono = DonoRevit.Principal();
                // Owner is set only when some Revit handle was found. Failures are ignored and the
                // overlay still shows.
                if (dono != IntPtr.Zero) new WindowInteropHelper(w).Owner = dono;
            } catch { }
            // Coloca a janelinha logo atrás da janela indicada por "frente" na ordem Z.
            Action atras = () => {
                try {
                    IntPtr mia = new WindowInteropHelper(w).Handle; IntPtr fren = hFrente();
                    // Passing `fren` as the insert-after handle puts this window right behind it
                    // in Z order. Size and position are kept and the window is not activated.
                    if (mia != IntPtr.Zero && fren != IntPtr.Zero) SetWindowPos(mia, fren, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
                } catch { }
            };
            // Transparente a clique, fora da barra de tarefas e sem ativação.
            w.SourceInitialized += (s, e) => {
                try {
                    IntPtr h = new WindowInteropHelper(w).Handle;
                    // TRANSPARENT lets clicks pass through to the view, TOOLWINDOW keeps the
                    // window out of the taskbar and Alt+Tab, and NOACTIVATE keeps focus where it
                    // was.
                    SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
                } catch { }
                atras();      // já no mesmo toque, antes de aparecer na tela
            };
            // _w is set before Show, so the tick check compares against this very window.
            _w = w;
            w.Show();
            atras();          // as vezes a ordem só se firma depois de visível
            // Animação por tempo real: entra, fica e sai, e então fecha.
            Stopwatch sw = Stopwatch.StartNew();
            // A 15 ms tick is roughly one frame at 60 Hz. Opacity comes from the Stopwatch, so
            // late or skipped ticks do not stretch the animation.
            DispatcherTimer tm = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(15) };
            _tm = tm;
            bool primeiro = true;
            tm.Tick += (s, e) => {
                // A new Mostrar or a Fechar replaces or clears _tm/_w, which makes an old timer
                // stop on its next tick.
                if (_tm != tm || _w != w) { tm.Stop(); return; }   // trocou de vista ou foi fechado por outro caminho: encerra este
                if (primeiro) { primeiro = false; atras(); }
                double t = sw.Elapsed.TotalMilliseconds;
                double a;                                          // opacidade da janela neste instante
                // Phases: fade in from 0 to 180 ms, full until 1480 ms (180 + 1300), fade out
                // until 2180 ms (1480 + 700), then close. At t = 1830 the fade-out argument is
                // 0.5, so opacity is 0.5.
                if (t < ENTRA_MS) { a = _Suave(t / ENTRA_MS); } else if (t < 1480.0) { a = 1.0; } else if (t < 2180.0) { a = 1.0 - _Suave((t - ENTRA_MS - FICA_MS) / SAI_MS); } else { Fechar(); return; }
                try { w.Opacity = a; } catch { }
            };
            tm.Start();
        }

        /// <summary>Curva em S (lenteza no começo e no fim, rápida no meio). Usada nos dois lados da transição do fundo.</summary>
        private static double _Suave(double k) { k = Math.Max(0.0, Math.Min(1.0, k)); return k * k * (3 - 2 * k); }

        // Estilos e flags Win32 da janelinha transparente a clique.
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x00000020, WS_EX_TOOLWINDOW = 0x00000080, WS_EX_NOACTIVATE = 0x08000000;
        private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010;
        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr h, int i);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr h, int i, int v);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr h, IntPtr depois, int x, int y, int cx, int cy, uint f);

        /// <summary>DPI da janela indicada.</summary>
        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr h);
    }
}
