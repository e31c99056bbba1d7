using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    /// <summary>Janela de tour que percorre o dialog de Detalhar e Plotar.
    ///
    /// Cobre o monitor do dialog (que é o seu Owner), escurece tudo menos o elemento do passo atual,
    /// marcado por um contorno ciano pulsante, e mostra um cartão com o texto do passo ao lado.</summary>
    internal sealed class TourJanela : Window
    {
        private readonly Window _dono;
        private readonly List<PassoAntes> _passos;
        private int _k;
        /// <summary>Chamado ao concluir o passo a passo inteiro (no último passo).</summary>
        public Action AoConcluir;
        /// <summary>Chave da preferência que registra a conclusão.</summary>
        public string ChaveConcluido = "tutorial_antes_de_detalhar_concluido";

        private readonly System.Windows.Controls.Canvas _tela;
        private readonly System.Windows.Shapes.Path _veu;
        private readonly Border _aro;
        private readonly Border _cartao;
        private readonly TextBlock _cap, _num, _tit;
        private readonly StackPanel _txt;
        private readonly Border _prog;
        private readonly Button _voltar, _prox;

        public TourJanela(Window dono, List<PassoAntes> passos, int inicio)
        {
            _dono = dono; _passos = passos;
            // Clamps the starting index into the step range; with 5 steps, inicio 9 becomes 4 and
            // -2 becomes 0.
            _k = Math.Max(0, Math.Min(passos.Count - 1, inicio));
            Owner = dono;   // fica à frente do dialog de Detalhar sem bloqueá-lo
            WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = System.Windows.Media.Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
            FontFamily = EstiloAntes.Fonte;
            UseLayoutRounding = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
            Title = "Tour"; WindowStartupLocation = WindowStartupLocation.Manual;
            _CobrirMonitor();
            _tela = new Canvas();
            _veu = new System.Windows.Shapes.Path { Fill = EstiloAntes.Veu };
            _aro = new Border { BorderBrush = EstiloAntes.Ciano, BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(12), IsHitTestVisible = false };
            Content = _tela;
            _tela.Background = System.Windows.Media.Brushes.Transparent;
            _tela.Children.Add(_veu); _tela.Children.Add(_aro);
            var pulso = new System.Windows.Media.Animation.DoubleAnimation(1, 0.25, TimeSpan.FromMilliseconds(900)) { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever };
            _aro.BeginAnimation(UIElement.OpacityProperty, pulso);

            var corpo = new StackPanel();   // recortado com cantos arredondados (ver SizeChanged abaixo)
            _cap = new TextBlock { FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = EstiloAntes.CianoTexto, VerticalAlignment = VerticalAlignment.Center };
            _num = new TextBlock { FontSize = 11.5, Foreground = EstiloAntes.NumTexto, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            var fechar = new Border { Background = System.Windows.Media.Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Fechar o tour", Padding = new Thickness(2),
                Child = new System.Windows.Shapes.Path { Data = System.Windows.Media.Geometry.Parse("M 1,1 L 11,11 M 11,1 L 1,11"), Stroke = EstiloAntes.NumTexto, StrokeThickness = 2, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Width = 12, Height = 12, Stretch = System.Windows.Media.Stretch.None } };
            // Marked handled so the click ends here when the tour closes.
            fechar.MouseLeftButtonDown += (s, e) => { e.Handled = true; Close(); };
            var topo = new DockPanel { LastChildFill = false };
            DockPanel.SetDock(_cap, Dock.Left); topo.Children.Add(_cap);
            DockPanel.SetDock(fechar, Dock.Right); topo.Children.Add(fechar);
            DockPanel.SetDock(_num, Dock.Right); topo.Children.Add(_num);
            corpo.Children.Add(new Border { Background = EstiloAntes.GradienteNavy(), Padding = new Thickness(14, 10, 14, 9), Child = topo });
            _prog = new Border { Height = 3, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            var trilha = new Border { Height = 3, Background = EstiloAntes.Br("#22356B"), Child = _prog };
            // Ciano→violeta na barra de progresso.
            var gradProg = new System.Windows.Media.LinearGradientBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#00D9FF"), (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#8B4CF0"), 0);
            // A frozen brush cannot be modified and can be shared without change tracking.
            gradProg.Freeze();
            _prog.Background = gradProg;
            corpo.Children.Add(trilha);

            var meio = new StackPanel { Margin = new Thickness(16, 14, 16, 6) };
            _tit = new TextBlock { FontSize = 16.5, FontWeight = FontWeights.SemiBold, Foreground = EstiloAntes.Navy, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
            _txt = new StackPanel();
            meio.Children.Add(_tit);
            meio.Children.Add(_txt);
            corpo.Children.Add(meio);

            var rodape = new DockPanel { LastChildFill = false, Margin = new Thickness(14, 10, 14, 10) };
            _voltar = EstiloAntes.Botao("‹ Voltar", false);
            _prox = EstiloAntes.Botao("Próximo ›", true);
            _voltar.Click += (s, e) => { if (_k > 0) { _k--; _Mostrar(); } };
            _prox.Click += (s, e) => { _Proximo(); };
            DockPanel.SetDock(_voltar, Dock.Left); rodape.Children.Add(_voltar);
            DockPanel.SetDock(_prox, Dock.Right); rodape.Children.Add(_prox);
            corpo.Children.Add(new Border { BorderBrush = EstiloAntes.Br("#EEF1F7"), BorderThickness = new Thickness(0, 1, 0, 0), Child = rodape });
            var pular = new TextBlock { Text = "Pular tour", FontSize = 13, Foreground = EstiloAntes.Dica, Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(18, 0, 14, 12) };
            pular.MouseLeftButtonDown += (s, e) => { e.Handled = true; Close(); };
            corpo.Children.Add(pular);

            _cartao = new Border { Width = 350, Background = System.Windows.Media.Brushes.White, CornerRadius = new CornerRadius(14),
                Child = corpo,
                Effect = new DropShadowEffect { Color = System.Windows.Media.Colors.Black, BlurRadius = 40, ShadowDepth = 12, Opacity = 0.4 } };
            // The clip is rebuilt on every resize with the card's 14 radius, so the header's
            // gradient does not paint over the card's rounded corners.
            corpo.SizeChanged += (s, e) => { try { corpo.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, corpo.ActualWidth, corpo.ActualHeight), 14, 14); } catch { } };
            _tela.Children.Add(_cartao);

            // Keys are handled in the tunnelling phase and marked handled, so a focused button
            // does not also react to Enter or the arrow keys.
            PreviewKeyDown += (s, e) => {
                if (e.Key == Key.Escape) { e.Handled = true; Close(); }
                else if (e.Key == Key.Right || e.Key == Key.Enter) { e.Handled = true; _Proximo(); }
                else if (e.Key == Key.Left) { e.Handled = true; if (_k > 0) { _k--; _Mostrar(); } }
            };
            // Ao carregar, ativa a janela para ela receber o teclado (Esc/setas), salvo com SemAtivar.
            Loaded += (s, e) => { try { if (!SemAtivar) { Activate(); Focus(); } } catch { } _Mostrar(); };
        }

        // Quando ligado, a janela não toma o foco ao abrir.
        internal static bool SemAtivar;

        private void _CobrirMonitor()
        {
            // Cobre o monitor onde está o dono; se falhar, a tela virtual inteira.
            try
            {
                var rb = System.Windows.Forms.Screen.FromHandle(
                    new System.Windows.Interop.WindowInteropHelper(_dono).Handle).Bounds;
                var src = System.Windows.PresentationSource.FromVisual(_dono);
                var dev = (src != null && src.CompositionTarget != null)
                    ? src.CompositionTarget.TransformFromDevice
                    : System.Windows.Media.Matrix.Identity;
                // Os dois cantos passam pra DIPs, E SÓ DEPOIS vira largura/altura.
                var p0 = dev.Transform(new Point(rb.Left, rb.Top));
                // Both corners are converted from device pixels to DIPs before subtracting. At
                // 150% scaling a 1920x1080 monitor at the origin becomes Left 0, Top 0, Width
                // 1280, Height 720, which matches this window's DIP coordinates.
                var p1 = dev.Transform(new Point(rb.Right, rb.Bottom));
                Left = p0.X; Top = p0.Y;
                Width = p1.X - p0.X; Height = p1.Y - p0.Y;
            }
            catch
            {
                // If the handle, screen or transform lookup throws, the window covers the whole
                // virtual desktop instead of one monitor.
                Left = SystemParameters.VirtualScreenLeft; Top = SystemParameters.VirtualScreenTop;
                Width = SystemParameters.VirtualScreenWidth; Height = SystemParameters.VirtualScreenHeight;
            }
        }

        /// <summary>
        /// On the last step this records completion, runs AoConcluir and closes. Failures in either
        /// are swallowed, so the tour still closes. Earlier steps only advance.
        /// </summary>
        private void _Proximo() { if (_k >= _passos.Count - 1) { try { Artemis.FrontEnd.Shared.PreferenciasUI.Gravar(ChaveConcluido ?? "tutorial_antes_de_detalhar_concluido", true); } catch { } if (AoConcluir != null) { try { AoConcluir(); } catch { } } Close(); } else { _k++; _Mostrar(); } }

        /// <summary>Posição do elemento NA TELA: ele dentro do scroll do dialog aparece onde o scroll o mandou,
        /// e pintar o holofote na posição de layout marcaria o lugar ERRADO. Devolve a fatia de elemento que
        /// aparece (interseção com o viewport do ScrollViewer ancestral).</summary>
        private Rect _RetanguloNaTela(FrameworkElement el)
        {
            // Both corners go through the screen and back into this window's space, so the
            // rectangle is in the same coordinates as the canvas that draws the veil, ring and
            // card.
            var a = PointFromScreen(el.PointToScreen(new Point(0, 0)));
            var b = PointFromScreen(el.PointToScreen(new Point(el.ActualWidth, el.ActualHeight)));
            var r = new Rect(a, b);
            var sv = _AncestralScroll(el);
            if (sv != null)
            {
                var va = PointFromScreen(sv.PointToScreen(new Point(0, 0)));
                var vb = PointFromScreen(sv.PointToScreen(new Point(sv.ActualWidth, sv.ActualHeight)));
                var v = Rect.Intersect(r, new Rect(va, vb));
                // An empty intersection means the element is entirely outside the viewport; the
                // full rectangle is kept then, so the highlight never collapses to nothing.
                if (!v.IsEmpty) r = v;
            }
            return r;
        }

        private static ScrollViewer _AncestralScroll(DependencyObject d)
        {
            while (d != null)
            {
                // The search starts at the parent, so an element that is itself a ScrollViewer is
                // never returned as its own ancestor.
                d = VisualTreeHelper.GetParent(d);
                if (d is ScrollViewer sv) return sv;
            }
            return null;
        }

        private void _Mostrar()
        {
            var ps = _passos[_k];
            // A null chapter, title, text list or note shows as empty instead of throwing.
            _cap.Text = (ps.Capitulo ?? "").ToUpperInvariant();
            _num.Text = (_k + 1) + "/" + _passos.Count;
            _tit.Text = ps.Titulo ?? "";
            _txt.Children.Clear();
            foreach (var t in ps.Textos ?? new string[0])
                _txt.Children.Add(new TextBlock { Text = t, FontSize = 13.6, LineHeight = 20.4, TextWrapping = TextWrapping.Wrap, Foreground = EstiloAntes.TextoCartao, Margin = new Thickness(0, 0, 0, 8) });
            if (!string.IsNullOrEmpty(ps.Nota))
                _txt.Children.Add(new Border { Background = EstiloAntes.NotaFundo, CornerRadius = new CornerRadius(8), Padding = new Thickness(9, 7, 9, 7), Margin = new Thickness(0, 0, 0, 8),
                    Child = new TextBlock { Text = ps.Nota, FontSize = 12.4, TextWrapping = TextWrapping.Wrap, Foreground = EstiloAntes.Dica } });
            _voltar.IsEnabled = _k > 0;
            _prox.Content = _k >= _passos.Count - 1 ? "Concluir" : "Próximo ›";
            // Progress fills the 350-wide track in proportion to the step; step 2 of 5 gives 140.
            _prog.Width = 350.0 * (_k + 1) / _passos.Count;
            // A target lookup that throws is treated as having no target, and the card is then
            // centred.
            FrameworkElement alvo = null; try { alvo = ps.Alvo != null ? ps.Alvo() : null; } catch { alvo = null; }
            // O dialog tem scroll: o alvo pode estar ABAIXO do viewport ou COLADO na borda (com o texto do
            // tooltip nascendo em cima dele). Manda rolar pra ele com folga antes de posicionar: o holofote e
            // o balão saem das coordenadas DEPOIS do scroll.
            if (alvo != null && alvo.IsVisible)
            {
                var sv = _AncestralScroll(alvo);
                if (sv != null)
                {
                    // Y of the target's top edge relative to the ScrollViewer. A negative value
                    // means it is above the viewport, and a value plus its height past
                    // ViewportHeight means it runs below it.
                    var topo = alvo.TransformToAncestor(sv).Transform(new Point(0, 0)).Y;
                    if (ps.RolarAoTopo || topo < 0 || topo + alvo.ActualHeight > sv.ViewportHeight)
                        sv.ScrollToVerticalOffset(Math.Max(0, sv.VerticalOffset + topo - 8));
                    // Forces layout now so the screen positions read later reflect the new scroll
                    // offset.
                    sv.UpdateLayout();
                }
            }
            // Positioning is deferred to Loaded priority so it runs after layout settles and
            // measures the scrolled, rebuilt card rather than stale positions.
            Dispatcher.BeginInvoke(new Action(() => _Posicionar(alvo)), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void _Posicionar(FrameworkElement alvo)
        {
            // Before the first layout pass ActualWidth and ActualHeight are 0, so the size set by
            // _CobrirMonitor is used instead.
            double W = ActualWidth > 0 ? ActualWidth : Width, H = ActualHeight > 0 ? ActualHeight : Height;
            var tela = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, W, H));
            // The card has a fixed width of 350, so it is measured with unbounded height to get
            // the height that the placement math needs.
            _cartao.Measure(new Size(350, double.PositiveInfinity));
            double cw = 350, ch = _cartao.DesiredSize.Height;
            if (alvo == null || !alvo.IsVisible)
            {
                // With no visible target the veil covers everything, the ring is hidden, and the
                // card is centred.
                _veu.Data = tela; _aro.Visibility = Visibility.Collapsed;
                Canvas.SetLeft(_cartao, W / 2 - cw / 2); Canvas.SetTop(_cartao, H / 2 - ch / 2);
                return;
            }
            // O alvo pode estar dentro do dialog scrollado: a posição NA TELA tem de ser a que o scroll mostra.
            var r = _RetanguloNaTela(alvo); r.Inflate(6, 6);   // contorno com folga em volta do elemento
            // Exclude cuts a rounded hole out of the full-screen veil, leaving the target
            // undimmed.
            _veu.Data = new System.Windows.Media.CombinedGeometry(System.Windows.Media.GeometryCombineMode.Exclude,
                tela, new System.Windows.Media.RectangleGeometry(r, 10, 10));
            _aro.Visibility = Visibility.Visible;
            // The ring sits 4 DIPs outside the hole on each side. Since the hole was already
            // inflated by 6, the ring ends up 10 DIPs from the element.
            _aro.Width = r.Width + 8; _aro.Height = r.Height + 8;
            Canvas.SetLeft(_aro, r.X - 4); Canvas.SetTop(_aro, r.Y - 4);
            // Encosta o cartão ao lado do dialog (à direita, senão à esquerda); se não couber, fica sobre o
            // dialog, abaixo do alvo.
            Rect dlg;
            try
            {
                var df = new Point(0, 0);
                var ds = new Point(_dono.ActualWidth, _dono.ActualHeight);
                dlg = new Rect(PointFromScreen(_dono.PointToScreen(df)), PointFromScreen(_dono.PointToScreen(ds)));
            }
            catch { dlg = r; }
            double g = 18;
            double x, y;
            // Vertically centres the card on the target, kept 10 DIPs inside the window. For H
            // 720, ch 300 and a target centred at 700, the result is min(410, 550) = 410.
            double vy = Math.Max(10, Math.Min(H - ch - 10, r.Y + r.Height / 2 - ch / 2));
            // The card goes beside the dialog only if it fits with the 18 DIP gap and stays 8 DIPs
            // inside the window edge.
            if (dlg.Right + g + cw < W - 8) { x = dlg.Right + g; }   // encostado na borda DIREITA do dialog
            else if (dlg.Left - g - cw > 8) { x = dlg.Left - g - cw; }   // encostado na ESQUERDA
            else
            {
                // alvo que cobre quase o dialog todo (ex.: Plotar): o cartão fica sobre o dialog, colado na
                // borda de BAIXO do alvo, e nunca fora da tela.
                x = Math.Max(8, Math.Min(W - cw - 8, r.X));
                // Below the target by 14 DIPs, but pulled up so the card's bottom stays 8 DIPs
                // inside the window.
                y = Math.Min(H - ch - 8, r.Bottom + 14);
                Canvas.SetLeft(_cartao, x); Canvas.SetTop(_cartao, y); return;
            }
            y = vy;
            Canvas.SetLeft(_cartao, x); Canvas.SetTop(_cartao, y);
        }
    }
}
