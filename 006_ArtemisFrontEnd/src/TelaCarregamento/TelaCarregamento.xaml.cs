/*
 * Draws a looping glow of six trailing dots around the border of a canvas, and opens or closes a
 * small floating window when the main window is minimized or restored in the Detalhamento context.
 * _IniciarBorderLed turns the width and height into the points of the loop where each corner
 * falls, and _AnimateLedDot uses them for each dot; _PararBorderLed runs first so that starting
 * again does not stack dots. _AoMudarEstadoDaJanela reads the window state and calls
 * _AbrirCompacta or _FecharCompacta. Opening builds the window, places it and starts a 500 ms
 * timer. Closing clears the shared fields _compacta, _timerCompacta and _assistindo.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Artemis.Acesso;
using Artemis.Core;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;

namespace Artemis.FrontEnd.TelaCarregamento
{
    public partial class TelaCarregamentoPage
    {
        private void _IniciarBorderLed(double W, double H)
        {
            // When the size is too small, the method returns before _PararBorderLed, so any dots
            // already running keep running.
            if (_ledCanvas is null || W < 10 || H < 10) return;
            _PararBorderLed();

            // Each corner time is the distance along the perimeter divided by the perimeter, so
            // the dot moves at the same speed on every edge. For W=300 and H=200, P=1000, so the
            // corners fall at 0.3, 0.5 and 0.8 of the loop.
            double P = 2.0 * (W + H);
            double T_RT = W / P;                // top-right corner
            double T_BL = (W + H) / P;        // bottom-right corner
            double T_LR = (W + H + W) / P;        // bottom-left corner
            // All layers share this 7-second loop, so a delay becomes a fixed gap in space. With
            // P=1000 the dot moves about 142.9 px/s, and each 0.25 s delay is about 35.7 px behind
            // the layer before it.
            double DUR = 7.0;

            // The first layer is the leading dot. Each later layer is smaller, less blurred,
            // dimmer and starts later, which makes a fading tail.
            var camadas = new[]
            {
                (Size: 6.0, Blur: 16.0,  Delay: 0.00, Op: 1.00),
                (Size: 4.5, Blur: 12.0,  Delay: 0.25, Op: 0.80),
                (Size: 3.5, Blur: 10.0,  Delay: 0.50, Op: 0.60),
                (Size: 2.8, Blur: 8.0,   Delay: 0.75, Op: 0.42),
                (Size: 2.2, Blur: 6.0,   Delay: 1.00, Op: 0.28),
                (Size: 1.8, Blur: 5.0,   Delay: 1.25, Op: 0.16),
            };

            foreach (var (size, blur, delay, op) in camadas)
            {
                // Each later child draws on top of the earlier ones, so where they overlap the
                // trailing dots cover the leading dot.
                var dot = _CreateLedDot(size, blur);
                _ledCanvas.Children.Add(dot);
                // Passing half the size centers each dot on the border line instead of placing its
                // top-left corner there.
                _AnimateLedDot(dot, W, H,
                    T_RT, T_BL, T_LR, DUR,
                    size / 2.0, delay, op);
            }
        }

        private void _PararBorderLed()
        {
            if (_ledCanvas is null) return;
            foreach (UIElement child in _ledCanvas.Children)
            {
                // Passing null removes the animation so the property goes back to its base value.
                // This is done before the children are removed from the canvas.
                child.BeginAnimation(Canvas.LeftProperty, null);
                child.BeginAnimation(Canvas.TopProperty, null);
                child.BeginAnimation(UIElement.OpacityProperty, null);
            }
            _ledCanvas.Children.Clear();
        }

        private Ellipse _CreateLedDot(double size, double blur)
        {
            // solid core: white center → accent → transparent edge
            var brush = new RadialGradientBrush();
            // The white center fades through the accent color at 40% to clear at the rim.
            brush.GradientStops.Add(new GradientStop(Colors.White, 0.0));
            brush.GradientStops.Add(new GradientStop(COR_ACCENT, 0.40));
            brush.GradientStops.Add(new GradientStop(Colors.Transparent, 1.0));

            var dot = new Ellipse { Width = size, Height = size };
            dot.Fill = brush;
            // With ShadowDepth 0 the shadow sits right under the dot, so it shows as an even glow
            // and not as an offset shadow.
            dot.Effect = new DropShadowEffect
            {
                Color = COR_ACCENT,
                ShadowDepth = 0,
                BlurRadius = blur,
                Opacity = 1.0,
            };
            return dot;
        }

        /// <summary>
        /// Keyframe animation — the dot runs clockwise around the border, starting at the upper-left corner
        /// after <paramref name="beginSec"/> seconds.
        /// Shared timing: t1 / t2 / t3 are the corner fractions [0,1] of one loop.
        /// </summary>
        private static void _AnimateLedDot(Ellipse dot, double W, double H, double t1, double t2, double t3,
            double dur, double half, double beginSec, double fullOpacity)
        {
            // BeginTime delays only the first run. After that, RepeatBehavior.Forever repeats the
            // same duration, so the gaps between layers stay the same on every loop.
            var beginTime = TimeSpan.FromSeconds(beginSec);
            var duration = TimeSpan.FromSeconds(dur);

            var xAnim = new DoubleAnimationUsingKeyFrames
            {
                Duration = duration,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = beginTime,
            };
            // upper-left corner
            xAnim.KeyFrames.Add(new LinearDoubleKeyFrame(-half, KeyTime.FromPercent(0)));
            // top edge (left → right)
            xAnim.KeyFrames.Add(new LinearDoubleKeyFrame(W - half, KeyTime.FromPercent(t1)));
            // right edge (X constant)
            xAnim.KeyFrames.Add(new LinearDoubleKeyFrame(W - half, KeyTime.FromPercent(t2)));
            // bottom edge (right → left)
            xAnim.KeyFrames.Add(new LinearDoubleKeyFrame(-half, KeyTime.FromPercent(t3)));
            // left edge (X constant)
            xAnim.KeyFrames.Add(new LinearDoubleKeyFrame(-half, KeyTime.FromPercent(1.0)));
            dot.BeginAnimation(Canvas.LeftProperty, xAnim);

            var yAnim = new DoubleAnimationUsingKeyFrames
            {
                Duration = duration,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = beginTime,
            };
            // top edge (Y constant)
            yAnim.KeyFrames.Add(new LinearDoubleKeyFrame(-half, KeyTime.FromPercent(0)));
            // Y is held at -half until t1, so the top edge is a straight horizontal run.
            yAnim.KeyFrames.Add(new LinearDoubleKeyFrame(-half, KeyTime.FromPercent(t1)));
            // right edge (top → bottom)
            yAnim.KeyFrames.Add(new LinearDoubleKeyFrame(H - half, KeyTime.FromPercent(t2)));
            // bottom edge (Y constant)
            yAnim.KeyFrames.Add(new LinearDoubleKeyFrame(H - half, KeyTime.FromPercent(t3)));
            // left edge (bottom → top)
            yAnim.KeyFrames.Add(new LinearDoubleKeyFrame(-half, KeyTime.FromPercent(1.0)));
            dot.BeginAnimation(Canvas.TopProperty, yAnim);

            // --- FADE CONTROL: hidden along the top edge, fades in after the first corner, fades out at the end of the loop ---
            double bufIn = t1 + 0.03;      // fade IN region: t1 → bufIn
            // t1 is W/(2W+2H), which is at most 0.5, so bufIn is at most 0.53 and always comes
            // before bufOut.
            double bufOut = 0.97;            // fade OUT region: bufOut → 1.0

            var opAnim = new DoubleAnimationUsingKeyFrames
            {
                Duration = duration,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = beginTime,
            };
            // hidden region
            opAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.0, KeyTime.FromPercent(0)));
            // The discrete keyframes hold opacity at 0 along the whole top edge. From t1 the
            // linear frame ramps it up, which for t1=0.3 takes 0.03 of 7 s, about 0.21 s.
            opAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.0, KeyTime.FromPercent(t1)));
            // fade IN ramp
            opAnim.KeyFrames.Add(new LinearDoubleKeyFrame(fullOpacity, KeyTime.FromPercent(bufIn)));
            // Full opacity holds from bufIn to 0.97. The last 3% of the loop, near the end of the
            // left edge, fades back to 0 so the restart at the top-left corner is not seen.
            opAnim.KeyFrames.Add(new LinearDoubleKeyFrame(fullOpacity, KeyTime.FromPercent(bufOut)));
            // fade OUT ramp → back to hidden
            opAnim.KeyFrames.Add(new LinearDoubleKeyFrame(0.0, KeyTime.FromPercent(1.0)));
            dot.BeginAnimation(UIElement.OpacityProperty, opAnim);
        }

        /// <summary>
        /// This is true from the moment the compact window is shown until _FecharCompacta runs.
        /// </summary>
        public bool Assistindo => _assistindo;

        // ---------------------------------------------------------------- acha a janela principal do Revit

        private static nint _JanelaPrincipalDoRevit()
        {
            uint meu = (uint)Environment.ProcessId;
            nint achada = IntPtr.Zero;
            // The callback returns true to keep going and false once a match is found, which stops
            // the search at the first match.
            _CEnumWindows((h, l) => {
                uint p; _CGetWindowThreadProcessId(h, out p);
                // Windows of other processes are skipped, as are invisible windows and those for
                // which _CGetWindow with 4u returns a non-zero handle.
                if (p != meu || !_CIsWindowVisible(h) || _CGetWindow(h, 4u) != IntPtr.Zero) return true;
                // The title is read into a buffer sized by HIST_MAX_CHAVES, so longer titles are
                // cut to that length before the prefix test.
                var sb = new System.Text.StringBuilder(HIST_MAX_CHAVES);
                _CGetWindowText(h, sb, HIST_MAX_CHAVES);
                if (sb.ToString().StartsWith("Autodesk Revit", StringComparison.Ordinal))
                {
                    achada = h; return false;     // achei — pode parar
                }
                return true;
            }, IntPtr.Zero);
            // If no window matched, this falls back to the current process's main window handle.
            return achada == IntPtr.Zero ? System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle : achada;
        }

        // A compacta só existe no contexto de Detalhamento.
        private bool _TemJanelaCompacta => ContextoEfetivo == ContextoTela.Detalhamento;

        // Janela grande minimizada = abre a compacta; qualquer outro estado = fecha.
        private void _AoMudarEstadoDaJanela(Window win)
        {
            // Outside Detalhamento, window state changes are ignored and no compact window is
            // opened or closed.
            if (!_TemJanelaCompacta) return;
            if (win.WindowState == WindowState.Minimized)
            {
                _AbrirCompacta();
                return;
            }
            _FecharCompacta();
        }

        private void _AbrirCompacta()
        {
            // Calling this again while a compact window exists, or when _parado is set, does
            // nothing, so repeated minimize events never create two windows.
            if (_compacta is not null || _parado) return;

            // Any failure while searching is recorded as a zero handle and does not stop the
            // opening.
            try { _hwndRevitCompacta = _JanelaPrincipalDoRevit(); }
            catch { _hwndRevitCompacta = IntPtr.Zero; }

            Rect area = SystemParameters.WorkArea;
            FrameworkElement conteudo = _MontarCompacta();
            var moldura = new Border
            {
                Width = COMPACTA_LARGURA,
                Height = COMPACTA_ALTURA,
                CornerRadius = new CornerRadius(COMPACTA_RAIO),
                Background = new SolidColorBrush(_CorFundoTopo),
                BorderBrush = new SolidColorBrush(_CorBorda),
                BorderThickness = new Thickness(1),
                SnapsToDevicePixels = true,
                Child = conteudo,
            };
            // The content is clipped to a fixed 298 by 518 rectangle with 15-unit corners, so its
            // corners follow the rounded frame.
            conteudo.Clip = new RectangleGeometry(new Rect(0, 0, 298, 518), 15, 15);

            // The window first sits 12 units in from the bottom-right of the work area.
            // ShowActivated=false keeps it from taking focus when it appears.
            _compacta = new Window
            {
                Width = COMPACTA_LARGURA,
                Height = COMPACTA_ALTURA,
                Title = "RaltaTix",
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = area.Right - COMPACTA_LARGURA - 12,
                Top = area.Bottom - COMPACTA_ALTURA - 12,
                Content = moldura,
            };
            TextOptions.SetTextFormattingMode(_compacta, TextFormattingMode.Display);

            // arrastar a compacta guarda a posição para a sessão
            _compacta.MouseLeftButtonDown += (s, e) =>
            {
                try
                {
                    // DragMove runs until the button is released, so the position is saved only
                    // after the drag ends.
                    if (e.ButtonState == MouseButtonState.Pressed)
                    {
                        _compacta.DragMove();
                        _GuardarPosicaoCompacta();
                    }
                }
                catch { }
            };

            // The flag is reset here because the SourceInitialized handler below sets it during
            // Show, and the check after Show reads it.
            _compactaNaPosicaoSalva = false;
            _compacta.SourceInitialized += (s, e) =>
            {
                Point? salva = _compactaPosicaoSalva;
                // A saved position is used only if _PosicaoSalvaVisivel accepts it. Otherwise the
                // window is placed by _PosicionarCompactaNoMonitorDoRevit.
                if (salva.HasValue && _PosicaoSalvaVisivel(salva.Value))
                {
                    _compacta.Left = salva.Value.X;
                    _compacta.Top = salva.Value.Y;
                    _compactaNaPosicaoSalva = true;
                    return;
                }
                _PosicionarCompactaNoMonitorDoRevit();
            };

            _compacta.Show();
            _assistindo = true;
            // The window handle exists only after Show, so it is read here. If reading it fails,
            // the earlier value of _hwndCompacta is kept.
            try { _hwndCompacta = new WindowInteropHelper(_compacta).Handle; }
            catch { }
            // Topmost is turned on only after the window is shown.
            _compacta.Topmost = true;

            // One tick runs at once so the content is filled before the first 500 ms interval.
            _TickCompacta();
            _timerCompacta = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _timerCompacta.Tick += (s, e) => _TickCompacta();
            _timerCompacta.Start();

            if (!_compactaNaPosicaoSalva)
            {
                // The tip appears only when the window did not open at a saved position. It is
                // queued at Background priority so it runs after the window has been shown.
                try { _compacta.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(_MostrarDicaDaCompacta)); }
                catch { }
            }
        }

        private void _FecharCompacta()
        {
            // Every step here also works when no compact window is open: the timer is stopped with
            // ?., the field is cleared and Close runs only on a non-null window.
            _assistindo = false;
            _FecharDicaDaCompacta();
            try { _timerCompacta?.Stop(); }
            catch { }
            _timerCompacta = null;
            // The field is set to null before Close, so _AbrirCompacta can create a new window
            // afterward.
            Window? antiga = _compacta;
            _compacta = null;
            _compactaAssinatura = null;
            _compactaPcts.Clear();
            try { antiga?.Close(); }
            catch { }
        }

        // Volta da compacta para a janela grande (restaura e ativa).
        private void _VoltarParaJanelaGrande()
        {
            // Does nothing if there is no main window reference.
            if (_janela is null) return;
            _FecharDicaDaCompacta();
            try { _janela.Opacity = 1.0; }
            catch { }
            // In Detalhamento, any state other than Minimized is what _AoMudarEstadoDaJanela uses
            // to close the compact window.
            _janela.WindowState = WindowState.Normal;
            try { _janela.Activate(); }
            catch { }
        }

        // Minimizar a grande = a compacta aparece.
        private void _IrParaCompacta(Window w)
        {
            if (w is null) return;
            try { w.Opacity = 1.0; }
            catch { }
            // Minimizing is the state _AoMudarEstadoDaJanela uses to open the compact window.
            // Opacity is set back to 1.0 before minimizing.
            w.WindowState = WindowState.Minimized;
        }
    }
}
