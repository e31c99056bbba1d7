/*
 * Shows a borderless "Trabalhando…" veil with a spinning hexagon over an owner window, or
 * maximized when there is no usable owner area. It runs on its own STA thread with its own
 * dispatcher, so the animation keeps going while the calling thread is busy. AbrirComOpcoes builds
 * the window on that thread and waits for it; Dispose sends the close and the dispatcher shutdown
 * back to it. Open veils sit in a shared, locked list so FecharTodos can dispose them all.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Artemis.FrontEnd.Shared;

namespace CriarVistas
{
    /// <summary>
    /// Véu "Trabalhando" sobre a janela dona enquanto o Revit trabalha: janela sem moldura na área da
    /// dona (sem ela, no monitor), com o hexágono girando, numa thread própria para animar com o Revit
    /// ocupado. Dispose fecha; FecharTodos fecha os que estão no ar.
    /// </summary>
    public sealed class OverlayCarregando : IDisposable
    {
        /// <summary>
        /// Used from the caller's thread by AbrirComOpcoes, Dispose and FecharTodos; every access
        /// locks the list itself.
        /// </summary>
        private static readonly List<OverlayCarregando> _abertos = new List<OverlayCarregando>();
        private readonly OpcoesVeu _opcoes;
        private Window _janela;
        private System.Windows.Threading.Dispatcher _disp;
        /// <summary>
        /// Written by Dispose or by a failed build and read on the veil thread, hence volatile;
        /// once true it never goes back to false.
        /// </summary>
        private volatile bool _fechado;

        /// <summary>Área coberta, em DIP; vazia quando cobre o monitor.</summary>
        public Rect Area { get; private set; } = Rect.Empty;
        public string Motivo => _opcoes.Motivo;

        private OverlayCarregando(OpcoesVeu opcoes) { _opcoes = opcoes ?? new OpcoesVeu(); }

        public static OverlayCarregando Abrir(Window dono) { return AbrirComOpcoes(dono, null); }

        public static OverlayCarregando AbrirComOpcoes(Window dono, OpcoesVeu opcoes)
        {
            var v = new OverlayCarregando(opcoes?.Copia());
            IntPtr hDono = IntPtr.Zero;
            if (dono != null)
            {
                // Left and Top are in DIPs like Area; an owner not yet laid out has ActualWidth 0,
                // which later makes the veil maximize.
                v.Area = new Rect(dono.Left, dono.Top, dono.ActualWidth, dono.ActualHeight);
                try { hDono = new WindowInteropHelper(dono).Handle; } catch { }
            }
            var pronto = new ManualResetEventSlim(false);
            var t = new Thread(() =>
            {
                try
                {
                    v._janela = v._Montar();
                    v._disp = v._janela.Dispatcher;
                    // A WPF Owner must be a window of the same thread, so ownership is set through
                    // the owner's window handle.
                    if (hDono != IntPtr.Zero) new WindowInteropHelper(v._janela).Owner = hDono;
                    // Negative delays count as zero; with a delay, a veil disposed before the
                    // timer fires is never shown.
                    int atraso = Math.Max(0, v._opcoes.AtrasoMs);
                    if (atraso == 0) v._janela.Show();
                    else new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(atraso), System.Windows.Threading.DispatcherPriority.Normal,
                        (s, e) => { ((System.Windows.Threading.DispatcherTimer)s).Stop(); if (!v._fechado) v._janela.Show(); }, v._disp).Start();
                }
                catch { v._fechado = true; }
                pronto.Set();
                // The loop runs until Dispose calls InvokeShutdown; a failed build skips it and
                // the thread ends.
                if (!v._fechado) System.Windows.Threading.Dispatcher.Run();
            });
            // WPF windows need an STA thread; as a background thread it does not keep the process
            // alive.
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Name = "ArtemisVeu";
            t.Start();
            // Waits at most 2000 ms; null comes back only when the build failed within that time.
            pronto.Wait(2000);
            if (v._fechado) return null;
            lock (_abertos) _abertos.Add(v);
            return v;
        }

        public static void FecharTodos()
        {
            List<OverlayCarregando> lista;
            // Dispose removes each veil from _abertos, so the loop walks a copy taken under the
            // lock.
            lock (_abertos) lista = new List<OverlayCarregando>(_abertos);
            foreach (var v in lista) v.Dispose();
        }

        public void Dispose()
        {
            if (_fechado) return;
            _fechado = true;
            lock (_abertos) _abertos.Remove(this);
            // Close and shutdown must run on the veil's own thread; any failure is ignored, since
            // the veil is already marked closed.
            try { _disp?.BeginInvoke(new Action(() => { try { _janela.Close(); } catch { } _disp.InvokeShutdown(); })); } catch { }
        }

        private Window _Montar()
        {
            var painel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            painel.Children.Add(CriarHexagono(28, true));
            painel.Children.Add(new TextBlock { Text = "Trabalhando…", Margin = new Thickness(0, 12, 0, 0), FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center, Foreground = ArtemisTheme.TextoTituloBrush });
            var w = new Window
            {
                WindowStyle = WindowStyle.None, AllowsTransparency = true, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
                ShowActivated = !_opcoes.NaoAtivar, Background = Brushes.Transparent, Title = "RaltaTix",
                Content = new Border { CornerRadius = new CornerRadius(_opcoes.RaioCanto), Background = new SolidColorBrush(Color.FromArgb(0xB0, 0x0F, 0x1B, 0x3D)), Child = painel }
            };
            // No owner, or an owner with zero width, maximizes the veil over the monitor;
            // otherwise it matches the owner's rectangle.
            if (Area.IsEmpty || Area.Width <= 0) w.WindowState = WindowState.Maximized;
            else { w.Left = Area.Left; w.Top = Area.Top; w.Width = Area.Width; w.Height = Area.Height; }
            return w;
        }

        /// <summary>Hexágono de raio 'raio' (quadro 2·raio); girando, o lado aceso dá a volta.</summary>
        public static FrameworkElement CriarHexagono(double raio, bool girando)
        {
            var tela = new Canvas { Width = raio * 2, Height = raio * 2 };
            var cor = (Color)ColorConverter.ConvertFromString(ArtemisTheme.AccentHex);
            double interno = raio * 0.72;
            // Vertex k sits at 30 + 60k degrees around the centre (raio, raio); for raio 28,
            // vertex 0 is at about (52.25, 42) and the inner ring radius is 20.16.
            Func<double, int, Point> P = (r, k) =>
            {
                double a = (30 + 60 * k) * Math.PI / 180.0;
                return new Point(raio + r * Math.Cos(a), raio + r * Math.Sin(a));
            };
            for (int i = 0; i < 6; i++)
            {
                var lado = new Polygon { Points = new PointCollection { P(raio, i), P(raio, i + 1), P(interno, i + 1), P(interno, i) }, Fill = new SolidColorBrush(cor), Opacity = 0.22 };
                tela.Children.Add(lado);
                if (!girando) continue;
                // Cada lado acende na sua vez: 6 fatias de um ciclo de 1,2 s.
                var anim = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(1200), RepeatBehavior = RepeatBehavior.Forever };
                anim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.22, KeyTime.FromPercent(0)));
                // Side i is lit from i/6 to (i+1)/6 of the cycle, so side 2 is bright from 400 ms
                // to 600 ms and dim otherwise.
                anim.KeyFrames.Add(new DiscreteDoubleKeyFrame(1.0, KeyTime.FromPercent(i / 6.0)));
                anim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.22, KeyTime.FromPercent((i + 1) / 6.0)));
                lado.BeginAnimation(UIElement.OpacityProperty, anim);
            }
            return tela;
        }
    }
}
