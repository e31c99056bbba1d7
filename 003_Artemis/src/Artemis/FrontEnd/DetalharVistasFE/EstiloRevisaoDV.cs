/*
 * Builds the WPF pieces shared by the review windows (buttons, cards, badges, captions, list
 * items, status icons) from the theme brushes, and prepares borderless, topmost windows sized to
 * their content. Morfar swaps one window for another: the source fades out over MS_MORFAR, is
 * hidden, then the target is shown and fades in, and only after that are the callbacks run.
 * _Entrar counts a swap when it starts and _Fim uncounts it at the end, both under the lock on
 * _porDispatcher, so other code can ask EmTransicao or PalcoNaTela. EsquecerTransicoesDe drops the
 * counts left by a dispatcher whose thread ended. MorfarDeFora hides the source on its own
 * dispatcher, then queues the fade-in on the target's dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    /// <summary>
    /// Estilo comum das janelas da revisão (balão, lista, gaveta, espera): botões, cartão,
    /// selos, legendas, e a troca animada de uma janela pela outra.
    /// </summary>
    internal static class EstiloRevisaoDV
    {
        /// <summary>
        /// Length of each half of a swap, so a swap with a visible source takes about 360 ms: 180
        /// to fade out, then 180 to fade in.
        /// </summary>
        private const int MS_MORFAR = 180;
        /// <summary>
        /// Swaps started but not yet finished, across all dispatchers; changed under the lock on
        /// _porDispatcher.
        /// </summary>
        private static int _transicoes;
        /// <summary>
        /// Targets whose fade-in is running: raised in Morfar before Show, lowered in the
        /// animation's Completed handler, reset only by EsquecerTransicoesDe(null).
        /// </summary>
        private static int _palcos;
        // Transições em curso por dispatcher: a sessão esquece as de um fio que acabou.
        private static readonly Dictionary<Dispatcher, int> _porDispatcher = new Dictionary<Dispatcher, int>();

        /// <summary>Alguma janela está no meio de uma troca animada.</summary>
        public static bool EmTransicao { get { return _transicoes > 0; } }

        /// <summary>A janela de destino de uma troca está entrando na tela.</summary>
        public static bool PalcoNaTela { get { return _palcos > 0; } }

        /// <summary>
        /// A primary button is filled with the accent and has no border; a secondary one is
        /// outlined over a subtle background. The height is fixed and the width follows the content
        /// plus 14 on each side; a null clique attaches no handler.
        /// </summary>
        public static Button Botao(object conteudo, bool primario, Action clique, double altura)
        {
            var b = new Button
            {
                Content = conteudo,
                Height = altura,
                Padding = new Thickness(14, 0, 14, 0),
                FontSize = 12.5,
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(primario ? 0 : 1),
                Background = primario ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.BotaoOutlineFundoSutilBrush,
                Foreground = primario ? ArtemisTheme.TextoSobreAcentoBrush : ArtemisTheme.TextoCorpoBrush,
                BorderBrush = ArtemisTheme.BordaSutilBrush,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            if (clique != null) b.Click += (s, e) => clique();
            return b;
        }

        /// <summary>
        /// Built as a secondary Botao, then stripped of padding, border and background so only the
        /// 12-unit icon shows in a square of side lado.
        /// </summary>
        public static Button BotaoIcone(string geometria, string dica, Action clique, double lado)
        {
            var b = Botao(_Icone(geometria, ArtemisTheme.TextoCorpoBrush, 12), false, clique, lado);
            b.Width = lado;
            b.Padding = new Thickness(0);
            b.BorderThickness = new Thickness(0);
            b.Background = Brushes.Transparent;
            b.ToolTip = dica;
            return b;
        }

        /// <summary>Ícone (geometria de traço) seguido do texto, para o conteúdo de um botão.</summary>
        public static StackPanel ComIcone(string geometria, string texto, Brush cor)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            var ic = _Icone(geometria, cor, 12);
            ic.Margin = new Thickness(0, 0, 6, 0);
            sp.Children.Add(ic);
            sp.Children.Add(new TextBlock { Text = texto, Foreground = cor, VerticalAlignment = VerticalAlignment.Center });
            return sp;
        }

        /// <summary>
        /// Null fundo, borda or raio fall back to the theme card background, the theme border and a
        /// 12 radius; padding is always 16.
        /// </summary>
        public static Border Cartao(UIElement conteudo, Brush fundo, Brush borda, CornerRadius? raio)
        {
            return new Border
            {
                Child = conteudo,
                Background = fundo ?? ArtemisTheme.FundoCardBrush,
                BorderBrush = borda ?? ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = raio ?? new CornerRadius(12),
                Padding = new Thickness(16)
            };
        }

        /// <summary>Linha fina de separação, com as margens de cima e de baixo.</summary>
        public static Border Fio(double acima, double abaixo)
        {
            return new Border { Height = 1, Background = ArtemisTheme.BordaSutilBrush, Margin = new Thickness(0, acima, 0, abaixo) };
        }

        public static TextBlock Legenda(string texto)
        {
            return new TextBlock { Text = texto, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(0, 4, 0, 4) };
        }

        /// <summary>
        /// Changes the given ComboBox in place rather than building a new one.
        /// </summary>
        public static void FonteDaLista(ComboBox lista)
        {
            lista.FontSize = 12.5;
            lista.Height = 30;
            lista.Margin = new Thickness(0, 4, 0, 10);
            lista.Foreground = ArtemisTheme.InputTextoBrush;
            lista.Background = ArtemisTheme.InputFundoBrush;
            lista.BorderBrush = ArtemisTheme.InputBordaBrush;
        }

        /// <summary>Item de lista com o nome e, quando há, uma linha de descrição menor.</summary>
        public static ComboBoxItem ItemDaLista(string nome, string descricao)
        {
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = nome, Foreground = ArtemisTheme.TextoCorpoBrush });
            // The smaller line appears only when there is a description; the tooltip repeats it so
            // a line cut by the ellipsis can be read whole.
            if (!string.IsNullOrEmpty(descricao))
                sp.Children.Add(new TextBlock { Text = descricao, FontSize = 10.5, Foreground = ArtemisTheme.TextoDicaBrush, TextTrimming = TextTrimming.CharacterEllipsis });
            return new ComboBoxItem { Content = sp, ToolTip = descricao };
        }

        public static Border Selo(string texto, Brush fundo, Brush cor)
        {
            return new Border
            {
                Background = fundo,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 2, 8, 2),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock { Text = texto, FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = cor }
            };
        }

        /// <summary>Círculo com um "x" (erro) ou um visto (sem erro).</summary>
        public static FrameworkElement IconeStatus(bool erro, double lado)
        {
            var g = new Grid { Width = lado, Height = lado };
            g.Children.Add(new Ellipse { Fill = erro ? ArtemisTheme.StatusErroFundoBrush : ArtemisTheme.StatusOkFundoBrush });
            // The mark is stretched uniformly to 45% of the circle's side, e.g. lado 14 gives a
            // mark about 6.3 units wide.
            var marca = _Icone(erro ? "M 0,0 L 8,8 M 8,0 L 0,8" : "M 0,4 L 3,7 L 9,0", erro ? ArtemisTheme.StatusErroTextoBrush : ArtemisTheme.StatusOkTextoBrush, lado * 0.45);
            marca.HorizontalAlignment = HorizontalAlignment.Center;
            marca.VerticalAlignment = VerticalAlignment.Center;
            g.Children.Add(marca);
            return g;
        }

        /// <summary>Janela sem borda, transparente, por cima, com a largura dada.</summary>
        public static void PrepararJanela(Window w, double largura, bool semTarefa)
        {
            w.WindowStyle = WindowStyle.None;
            // WPF allows AllowsTransparency only with WindowStyle None and only before the window
            // is first shown, so this must run before Show.
            w.AllowsTransparency = true;
            w.Background = Brushes.Transparent;
            w.ResizeMode = ResizeMode.NoResize;
            w.Topmost = true;
            w.ShowInTaskbar = !semTarefa;
            // semTarefa keeps the window off the taskbar; ShowActivated false lets it appear
            // without taking focus.
            w.ShowActivated = false;
            w.Width = largura;
            w.SizeToContent = SizeToContent.Height;
            w.FontFamily = new FontFamily("Segoe UI");
        }

        /// <summary>Área de trabalho do monitor da janela do Revit, em unidades WPF.</summary>
        public static Rect AreaDoMonitorDoRevit(Visual referencia)
        {
            nint revit = SessaoRevisaoDV.JanelaRevit;
            // A zero handle means the Revit window is unknown, so the primary monitor's work area
            // is used instead.
            if (revit == 0) return SystemParameters.WorkArea;
            var a = System.Windows.Forms.Screen.FromHandle(revit).WorkingArea;
            Matrix m = Matrix.Identity;
            var fonte = referencia != null ? PresentationSource.FromVisual(referencia) : null;
            // WorkingArea is in device pixels; TransformFromDevice turns it into WPF units with
            // the reference's DPI, e.g. 1920 pixels at 150% scale become 1280 units. With no
            // presentation source the identity matrix is kept and the rectangle stays in pixels.
            if (fonte != null && fonte.CompositionTarget != null) m = fonte.CompositionTarget.TransformFromDevice;
            Point p0 = m.Transform(new Point(a.Left, a.Top)), p1 = m.Transform(new Point(a.Right, a.Bottom));
            return new Rect(p0, p1);
        }

        /// <summary>Troca a janela de por para: uma some, a outra aparece; depois e fimDe(de) no fim.</summary>
        public static void Morfar(Window de, Window para, Action depois, Action<Window> fimDe)
        {
            // Counted on para's dispatcher, or de's when para is null; _Fim picks the dispatcher
            // by the same rule so it uncounts the same entry.
            _Entrar(para != null ? para.Dispatcher : de?.Dispatcher);
            Action entrar = () =>
            {
                // Exceptions from Hide are swallowed so the swap still goes on; opacity is set
                // back to 1 so de is opaque the next time it is shown.
                if (de != null) { try { de.Hide(); de.Opacity = 1; } catch { } }
                // With no target the swap ends here and depois and fimDe(de) run at once.
                if (para == null) { _Fim(para, de, depois, fimDe); return; }
                _palcos++;
                // Starting at 0 before Show keeps the window from flashing at full opacity before
                // the fade-in begins.
                para.Opacity = 0;
                try { para.Show(); } catch { }
                var anim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(MS_MORFAR));
                // The callbacks come only when the fade-in completes, about MS_MORFAR after Show.
                anim.Completed += (s, e) => { _palcos--; _Fim(para, de, depois, fimDe); };
                para.BeginAnimation(UIElement.OpacityProperty, anim);
            };
            // A missing or hidden source needs no fade-out, so the target is shown right away.
            if (de == null || !de.IsVisible) { entrar(); return; }
            var saida = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(MS_MORFAR));
            // Removing the animation drops the value of 0 it holds before entrar hides the source.
            saida.Completed += (s, e) => { de.BeginAnimation(UIElement.OpacityProperty, null); entrar(); };
            de.BeginAnimation(UIElement.OpacityProperty, saida);
        }

        /// <summary>A troca entre janelas de fios diferentes: cada parte roda no dispatcher da sua janela.</summary>
        public static void MorfarDeFora(Window de, Window para, Action depois, Action<Window> fimDe)
        {
            // Invoke blocks until the source is hidden on its own thread, and there is no
            // fade-out.
            de.Dispatcher.Invoke(() => { try { de.Hide(); } catch { } });
            // Without a target the callbacks run on the calling thread and nothing is counted,
            // since Morfar is never called.
            if (para == null) { depois?.Invoke(); fimDe?.Invoke(de); return; }
            // Morfar gets null as de, so the fade-out is skipped and fimDe receives null, not this
            // de.
            para.Dispatcher.BeginInvoke(new Action(() => Morfar(null, para, depois, fimDe)));
        }

        /// <summary>Zera as transições presas a um dispatcher (null: todas), quando o fio delas acaba.</summary>
        public static void EsquecerTransicoesDe(Dispatcher d)
        {
            lock (_porDispatcher)
            {
                // A null dispatcher clears everything, including _palcos.
                if (d == null) { _porDispatcher.Clear(); _transicoes = 0; _palcos = 0; return; }
                // Subtracts that dispatcher's pending swaps from the total, floored at 0, e.g. a
                // total of 3 with 2 on d leaves 1; _palcos is not touched.
                if (_porDispatcher.TryGetValue(d, out int n)) { _transicoes = Math.Max(0, _transicoes - n); _porDispatcher.Remove(d); }
            }
        }

        private static void _Entrar(Dispatcher d)
        {
            lock (_porDispatcher)
            {
                _transicoes++;
                // Each swap raises its dispatcher's entry by one, e.g. 0 to 1, then 1 to 2 for a
                // second overlapping swap.
                if (d != null) _porDispatcher[d] = (_porDispatcher.TryGetValue(d, out int n) ? n : 0) + 1;
            }
        }

        private static void _Fim(Window para, Window de, Action depois, Action<Window> fimDe)
        {
            lock (_porDispatcher)
            {
                Dispatcher d = para != null ? para.Dispatcher : de?.Dispatcher;
                // Uncounted only while the dispatcher still has an entry, so a swap already
                // dropped by EsquecerTransicoesDe does not lower the total twice; the entry is
                // removed when it would reach zero.
                if (d != null && _porDispatcher.TryGetValue(d, out int n))
                {
                    if (n <= 1) _porDispatcher.Remove(d); else _porDispatcher[d] = n - 1;
                    _transicoes = Math.Max(0, _transicoes - 1);
                }
            }
            // The callbacks run outside the lock, each in its own try, so a failing depois still
            // lets fimDe run.
            try { depois?.Invoke(); } catch { }
            try { fimDe?.Invoke(de); } catch { }
        }

        /// <summary>
        /// A stroke-only path with round caps, stretched uniformly into a square of side lado.
        /// </summary>
        private static Path _Icone(string geometria, Brush cor, double lado)
        {
            return new Path
            {
                Data = Geometry.Parse(geometria),
                Stroke = cor,
                StrokeThickness = 1.6,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Stretch = Stretch.Uniform,
                Width = lado,
                Height = lado
            };
        }
    }
}
