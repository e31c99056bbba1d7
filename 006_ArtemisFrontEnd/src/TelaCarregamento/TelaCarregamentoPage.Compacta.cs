/*
 * Builds the small floating progress window (the "compacta"), places it in a screen corner, and
 * manages a short-lived hint balloon that points at it. _MontarCompacta creates the visual tree
 * and keeps the percentage, time and list elements in fields so they can be filled in afterwards.
 * _PosicionarCompactaNoMonitorDoRevit converts a monitor's working area from pixels to DIPs to pin
 * the window near the bottom-right corner. The hint is a separate owned window tracked by
 * _dicaCompacta and timed by _timerDica. Every close path goes through _FecharDicaDaCompacta,
 * which clears both fields, so at most one hint is tracked at a time.
 */
using System;
using Artemis.FrontEnd.Shared;
namespace Artemis.FrontEnd.TelaCarregamento
{
    public partial class TelaCarregamentoPage
    {
        /// <summary>
        /// Mostra a dica "onde foi?" encostada na esquerda da janela compacta,
        /// numa janela propria que nao rouba o foco do Revit
        /// (WS_EX_NOACTIVATE). Nao aparece se o usuario marcou "nao mostrar
        /// novamente"; fecha sozinha depois de alguns segundos, ao mover a
        /// compacta ou ao clicar em "nao mostrar novamente".
        /// </summary>
        private void _MostrarDicaDaCompacta()
        {
            // Closes any earlier hint first, so that a second call does not leave an orphaned
            // window or a running timer behind.
            _FecharDicaDaCompacta();
            try
            {
                // The default is false, so the hint is shown when the key has never been saved.
                if (PreferenciasUI.Ler(CHAVE_DICA_OCULTA, false)) return;
            }
            catch { /* se nao le a preferencia, mostra de novo - melhor errar p/ mais do que p/ menos */ }

            var c = _compacta;
            // With no compacta to point at, or with _parado set, nothing is built and no timer is
            // started.
            if (c == null || _parado) return;
            try
            {
                // All coordinates are in DIPs. The hint window begins far enough left to hold the
                // balloon plus an 18-DIP gap, and it ends 10 DIPs past the compacta's right edge.
                // Example: with kx=1000, wk=300 and a balloon width of 250, x = 1000-250-18 = 732
                // and w = 1310-732 = 578.
                double kx = c.Left, ky = c.Top, wk = COMPACTA_LARGURA, hk = COMPACTA_ALTURA;
                double x = kx - DICA_LARG_BALAO - 12d - 6d;
                double y = ky - 10d;
                double w = (kx + wk + 10d) - x;
                // The height is based on the compacta's height rather than on the balloon's, so
                // the 120-DIP balloon group placed at top 32 must fit inside it.
                double h = hk + HEX_ESPESSURA;

                // Because the root and window backgrounds are null or transparent, the empty parts
                // of this layered window are not hit-testable, and clicks there reach whatever
                // lies beneath.
                var raiz = new System.Windows.Controls.Canvas { Width = w, Height = h };
                raiz.IsHitTestVisible = true;
                raiz.Background = null;

                // Contorno na cor de destaque em volta da compacta.
                var contorno = new System.Windows.Shapes.Rectangle
                {
                    Width = wk + 14d, Height = hk + 14d, RadiusX = 22d, RadiusY = 22d,
                    Stroke = new System.Windows.Media.SolidColorBrush(_CorAccent),
                    StrokeThickness = 3d, Opacity = 0d, IsHitTestVisible = false
                };
                // The canvas origin sits at (x, ky-10), so kx-x is the compacta's left edge in
                // canvas coordinates and top 10 is its top edge. Subtracting 7 on each side
                // centers the rectangle, which is 14 DIPs larger, as a 7-DIP ring around the
                // compacta.
                System.Windows.Controls.Canvas.SetLeft(contorno, kx - x - 7d);
                System.Windows.Controls.Canvas.SetTop(contorno, 3d);
                raiz.Children.Add(contorno);

                // The card and the arrow share one brush, so they read as a single shape.
                var roxoBalao = new System.Windows.Media.SolidColorBrush(_CorAccentForte);

                // Balao com o atalho "nao mostrar novamente" abaixo do texto.
                var pilula = new System.Windows.Controls.Border
                {
                    CornerRadius = new System.Windows.CornerRadius(8d), BorderThickness = new System.Windows.Thickness(1d),
                    BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(140, 255, 255, 255)),
                    Background = System.Windows.Media.Brushes.Transparent, Padding = new System.Windows.Thickness(10d, 4d, 10d, 4d),
                    Margin = new System.Windows.Thickness(0d, 10d, 0d, 0d),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Cursor = System.Windows.Input.Cursors.Hand,
                    Child = new System.Windows.Controls.TextBlock
                    {
                        Text = "Não mostrar novamente", FontSize = 12d, FontWeight = System.Windows.FontWeights.SemiBold,
                        Foreground = System.Windows.Media.Brushes.White, FontFamily = new System.Windows.Media.FontFamily("Inter, Segoe UI Variable Text, Segoe UI")
                    }
                };
                // Keeps the original semi-transparent border brush so that MouseLeave can restore
                // it after hover has swapped in white.
                var borda = (System.Windows.Media.SolidColorBrush)pilula.BorderBrush;
                var corFundoHover = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x29, 0xFF, 0xFF, 0xFF));
                pilula.MouseEnter += (s, e) => { pilula.Background = corFundoHover; pilula.BorderBrush = System.Windows.Media.Brushes.White; };
                pilula.MouseLeave += (s, e) => { pilula.Background = System.Windows.Media.Brushes.Transparent; pilula.BorderBrush = borda; };

                // Stacks the title, the explanatory text and the "don't show again" pill
                // vertically inside the balloon card.
                var col = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(14d, 11d, 14d, 12d) };
                col.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "A janela foi para cá", FontSize = 13.5d, FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = System.Windows.Media.Brushes.White, FontFamily = new System.Windows.Media.FontFamily("Inter, Segoe UI Variable Text, Segoe UI")
                });
                col.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "O detalhamento continua aqui. Para ver a janela completa, clique em ⤢ ou no ícone na barra de tarefas.",
                    FontSize = 12d, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0d, 4d, 0d, 0d),
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xE6, 0xFF, 0xFF, 0xFF)),
                    FontFamily = new System.Windows.Media.FontFamily("Inter, Segoe UI Variable Text, Segoe UI")
                });
                col.Children.Add(pilula);

                // The card width equals DICA_LARG_BALAO, the same amount reserved to the left of
                // the compacta when x was computed.
                var cartao = new System.Windows.Controls.Border { Width = DICA_LARG_BALAO, CornerRadius = new System.Windows.CornerRadius(12d), Background = roxoBalao, Child = col };
                // Seta apontando para a compacta.
                var seta = new System.Windows.Shapes.Polygon { Fill = roxoBalao, Points = new System.Windows.Media.PointCollection { new System.Windows.Point(0, 0), new System.Windows.Point(12, 12), new System.Windows.Point(0, 24) } };
                var grupoBalao = new System.Windows.Controls.Canvas { Width = 262 - 2 + 2, Height = 120 };
                grupoBalao.Children.Add(cartao);
                // Placing the arrow at DICA_LARG_BALAO - 1 overlaps the card by one DIP so no seam
                // shows. Its tip lands at DICA_LARG_BALAO + 11, which equals kx - x - 7, the left
                // edge of the outline ring.
                System.Windows.Controls.Canvas.SetLeft(seta, DICA_LARG_BALAO - 1);
                System.Windows.Controls.Canvas.SetTop(seta, 18);
                grupoBalao.Children.Add(seta);

                // Entra deslizando da esquerda em direcao a compacta + fade.
                var desloca = new System.Windows.Media.TranslateTransform(-16, 0);
                // A render transform moves the balloon without changing its layout, so the
                // animated offset never resizes or reflows the canvas.
                grupoBalao.RenderTransform = desloca;

                // Starts fully transparent; the fade-in animation below supplies the visible
                // opacity, and the base value stays 0.
                grupoBalao.Opacity = 0d;
                System.Windows.Controls.Canvas.SetLeft(grupoBalao, 0d);
                System.Windows.Controls.Canvas.SetTop(grupoBalao, 32d);
                raiz.Children.Add(grupoBalao);

                // Janela propria, sem ativar e sem Topmost.
                var janela = new System.Windows.Window
                {
                    WindowStyle = System.Windows.WindowStyle.None,
                    AllowsTransparency = true,
                    Background = System.Windows.Media.Brushes.Transparent,
                    ShowInTaskbar = false,
                    ShowActivated = false,
                    ResizeMode = System.Windows.ResizeMode.NoResize,
                    Topmost = false,
                    WindowStartupLocation = System.Windows.WindowStartupLocation.Manual,
                    Left = x,
                    Top = y,
                    Width = w,
                    Height = h,
                    Title = "RaltaTix - onde a janela ficou",
                    Content = raiz,
                    Owner = c
                };
                // Display mode snaps glyphs to pixels, which keeps the 12-13.5 pt text sharp on a
                // transparent window.
                System.Windows.Media.TextOptions.SetTextFormattingMode(janela, System.Windows.Media.TextFormattingMode.Display);
                // SourceInitialized fires once the HWND exists and before the window is first
                // shown, so the extended style is already in place on the first frame. A failure
                // here only loses the style; the hint still shows.
                janela.SourceInitialized += (_, __) =>
                {
                    try
                    {
                        var hwnd = new System.Windows.Interop.WindowInteropHelper(janela).Handle;
                        // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW
                        _DSetWindowLong(hwnd, GWL_EXSTYLE,
                            _DGetWindowLong(hwnd, GWL_EXSTYLE) | 0x08000000 | 0x80);
                    }
                    catch { }
                };
                // The window is recorded in _dicaCompacta only after Show succeeds. The mouse
                // handlers compare against it to ignore events that arrive after this hint has
                // been replaced or closed.
                janela.Show();
                _dicaCompacta = janela;

                // Balao aparece em 260ms, fica ate 4,2 s e some ate 4,5 s.
                var fadeIn = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames();
                // Opacity timeline: 0 to 1 by 260 ms with ease-out, held at 1 until 4200 ms, then
                // linear down to 0 at 4500 ms.
                fadeIn.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0,
                    System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.Zero)));
                fadeIn.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(1d,
                    System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(260)),
                    new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }));
                fadeIn.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(1d,
                    System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(4200))));
                fadeIn.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0d,
                    System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(4500))));
                grupoBalao.BeginAnimation(System.Windows.UIElement.OpacityProperty, fadeIn);

                // Desliza ate encostar e depois balanca de leve tres vezes
                // apontando para a compacta.
                var desliza = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames();
                // Starts 16 DIPs left of the rest position and eases to 0 by 260 ms, the same
                // moment the fade-in completes.
                desliza.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(-16d,
                    System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.Zero)));
                desliza.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(0d,
                    System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(260)),
                    new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }));
                // off is 600, 1160 and 1720, so the peaks at +6 fall at 880, 1440 and 2000 ms and
                // the returns to 0 at 1160, 1720 and 2280 ms. The first push is eased over 620 ms
                // (260 to 880), the later ones over 280 ms. After 2280 ms the offset holds at 0.
                for (int k = 0; k < 3; k++)
                {
                    double off = 600 + k * 560;
                    desliza.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(6d,
                        System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(off + 280)),
                        new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }));
                    desliza.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(0d,
                        System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(off + 560)),
                        new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }));
                }
                desloca.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, desliza);

                // Contorno pisca tres vezes, fica aceso e apaga junto do balao.
                var pulso = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames();
                pulso.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0d,
                    System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.Zero)));
                // pulsoT advances 700 ms per pass, giving full-brightness peaks at 300, 1000 and
                // 1700 ms and dips to 0.25 at 700, 1400 and 2100 ms. After the loop pulsoT is
                // 2100, so the outline settles at 0.9 by 2400 ms and fades with the balloon from
                // 4200 to 4500 ms.
                double pulsoT = 0d;
                for (int pulso2 = 0; pulso2 < 3; pulso2++)
                {
                    pulso.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(1d,
                        System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(pulsoT + 300)),
                        new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }));
                    pulso.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(0.25d,
                        System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(pulsoT + 700)),
                        new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }));
                    pulsoT += 700d;
                }
                pulso.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0.9d,
                    System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(pulsoT + 300))));
                pulso.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0.9d,
                    System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(4200))));
                pulso.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0d,
                    System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(4500))));
                contorno.BeginAnimation(System.Windows.UIElement.OpacityProperty, pulso);

                // Fecha sozinha ao mover a compacta ou depois que o balao sumiu.
                System.EventHandler aoMoverPrincipal = null;
                aoMoverPrincipal = (s, ev) =>
                {
                    try { c.LocationChanged -= aoMoverPrincipal; } catch { }
                    _FecharDicaDaCompacta();
                };
                c.LocationChanged += aoMoverPrincipal;
                // 4600 ms is 100 ms after the balloon reaches opacity 0 at 4500 ms, so the window
                // closes only once nothing is visible.
                _timerDica = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(4600) };
                _timerDica.Tick += (s, e) =>
                {
                    try { c.LocationChanged -= aoMoverPrincipal; } catch { }
                    _FecharDicaDaCompacta();
                };
                _timerDica.Start();

                // "Nao mostrar novamente": grava a preferencia e fecha.
                pilula.MouseLeftButtonDown += (s, e) => { e.Handled = true; try { PreferenciasUI.Gravar(CHAVE_DICA_OCULTA, true); } catch { } try { c.LocationChanged -= aoMoverPrincipal; } catch { } _FecharDicaDaCompacta(); };

                grupoBalao.MouseEnter += (s, e) =>
                {
                    // Com o mouse em cima, o balao para as animacoes e fica aceso.
                    if (_dicaCompacta != janela) return;
                    try { _timerDica?.Stop(); } catch { }
                    // With no timer, a hovered hint stays until the mouse leaves, the compacta
                    // moves or the pill is clicked.
                    _timerDica = null;
                    try
                    {
                        // Removing an animation returns each property to its base value (opacity
                        // 0, X of -16, outline 0), so the final visible values are set right after
                        // each removal.
                        grupoBalao.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
                        grupoBalao.Opacity = 1d;
                        desloca.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
                        desloca.X = 0d;
                        contorno.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
                        contorno.Opacity = 0.9d;
                    }
                    catch { }
                };
                grupoBalao.MouseLeave += (s, e) =>
                {
                    if (_dicaCompacta != janela) return;
                    // Fecha 1,5 s depois que o mouse sai.
                    try { _timerDica?.Stop(); } catch { }
                    // The new timer becomes _timerDica, so re-entering the balloon stops it, and
                    // _FecharDicaDaCompacta stops it when the hint closes another way.
                    var tSaiu = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
                    tSaiu.Tick += (s2, e2) => { try { tSaiu.Stop(); } catch { } try { c.LocationChanged -= aoMoverPrincipal; } catch { } _FecharDicaDaCompacta(); };
                    _timerDica = tSaiu;
                    tSaiu.Start();
                };
            }
            catch
            {
                // If building or showing fails part way, this closes whatever window and timer
                // were already created.
                _FecharDicaDaCompacta();
            }
        }

        /// <summary>
        /// Clears both fields before calling Close, so a second call, or one made while Close is
        /// running, finds nothing to stop or close. Failures from Stop and Close are swallowed.
        /// </summary>
        private void _FecharDicaDaCompacta()
        {
            try { _timerDica?.Stop(); } catch { }
            _timerDica = null;
            var w = _dicaCompacta;
            _dicaCompacta = null;
            try { w?.Close(); } catch { }
        }

        private void _PosicionarCompactaNoMonitorDoRevit()
        {
            try
            {
                // Requires the stored window handle and a compacta that already has a presentation
                // source, which exists only after the window has been shown. Otherwise the
                // position is left unchanged.
                if (_hwndRevitCompacta == System.IntPtr.Zero) return;
                var fonte = System.Windows.PresentationSource.FromVisual(_compacta);
                if (fonte?.CompositionTarget == null) return;
                // Monitor onde o Revit esta agora (re-le toda vez - o usuario
                // pode mover o Revit de monitor sem fechar o plugin).
                var area = System.Windows.Forms.Screen.FromHandle(_hwndRevitCompacta).WorkingArea;
                // WorkingArea is in device pixels and excludes the taskbar. TransformFromDevice
                // converts it with the compacta's DPI scale. Example: at 150%, a bottom-right
                // corner of (1920, 1040) becomes (1280, 693.33) DIPs.
                var fundoDireitaEmDips = fonte.CompositionTarget.TransformFromDevice.Transform(
                    new System.Windows.Point(area.Right, area.Bottom));
                // Places the compacta 12 DIPs in from the right and bottom edges of that working
                // area.
                _compacta.Left = fundoDireitaEmDips.X - COMPACTA_LARGURA - 12d;
                _compacta.Top = fundoDireitaEmDips.Y - COMPACTA_ALTURA - 12d;
            }
            catch { }
        }

        // ---- COMPACTA -------------------------------------------------
        private System.Windows.FrameworkElement _MontarCompacta()
        {
            // The root grid supplies the opaque background color behind the single padded column
            // of content.
            var raiz = new System.Windows.Controls.Grid
            {
                Background = new System.Windows.Media.SolidColorBrush(_CorFundoTopo)
            };
            var coluna = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(14, 8, 14, 12) };
            raiz.Children.Add(coluna);

            // Linha do topo: alca de mover a esquerda, botoes (pausar,
            // minimizar, expandir, cancelar) a direita.
            var topo = new System.Windows.Controls.Grid();
            topo.Children.Add(_AlcaArrastarCompacta());
            var botoes = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            botoes.Children.Add(_BotaoPausaCompacta());
            // Hides the compacta and its hint rather than minimizing the window to the taskbar.
            botoes.Children.Add(_BotaoCompacta("M4,8 L12,8", "Minimizar (volta pela barra de tarefas)", _MinimizarTudo));
            // Expandir: duas setas diagonais apontando para fora.
            botoes.Children.Add(_BotaoCompacta("M9,3 L13,3 L13,7 M13,3 L8.5,7.5 M7,13 L3,13 L3,9 M3,13 L7.5,8.5",
                "Abrir janela completa", _VoltarParaJanelaGrande));
            // The lambda reads _acaoCancelarCompacta at click time, so an action assigned after
            // construction is used. A null action makes the button do nothing.
            botoes.Children.Add(_BotaoCompacta("M4,4 L12,12 M12,4 L4,12", "Cancelar", () => _acaoCancelarCompacta?.Invoke()));
            topo.Children.Add(botoes);
            coluna.Children.Add(topo);

            // The percentage, time and elapsed text blocks, and the list, are created empty and
            // kept in fields. This method fills in none of their content.
            coluna.Children.Add(_MontarHexagonoCompacto());

            // Porcentagem abaixo do hexagono.
            _compactaPct = new System.Windows.Controls.TextBlock
            {
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), FontSize = 24,
                FontWeight = System.Windows.FontWeights.Bold, Foreground = new System.Windows.Media.SolidColorBrush(_CorTextoForte),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new System.Windows.Thickness(0, 2, 0, 0)
            };
            coluna.Children.Add(_compactaPct);

            _compactaTempo = new System.Windows.Controls.TextBlock
            {
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), FontSize = 12,
                Foreground = new System.Windows.Media.SolidColorBrush(_CorTextoSec),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
            };
            coluna.Children.Add(_compactaTempo);

            // Texto de tempo decorrido.
            _compactaDecorrido = new System.Windows.Controls.TextBlock
            {
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), FontSize = 12,
                Foreground = new System.Windows.Media.SolidColorBrush(_CorTextoSec),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            coluna.Children.Add(_compactaDecorrido);

            // Separador fino entre o resumo e a etapa atual.
            coluna.Children.Add(new System.Windows.Controls.Border
            {
                Height = 1, Background = new System.Windows.Media.SolidColorBrush(_CorCardBorda),
                Margin = new System.Windows.Thickness(0, 10, 0, 2)
            });

            // An empty panel whose children are added elsewhere through the _compactaLista field.
            _compactaLista = new System.Windows.Controls.StackPanel();
            coluna.Children.Add(_compactaLista);

            // Each call builds a new tree and replaces the referenced fields, so only the most
            // recently built tree stays linked to them.
            return raiz;
        }

        // Botao pequeno da compacta: icone desenhado por path, em cor neutra,
        // com fundo que escurece no hover.
        private System.Windows.FrameworkElement _BotaoCompacta(string dados, string dica, System.Action clique)
        {
            // Transparent rather than null keeps the whole 26x26 square clickable, not only the
            // stroked lines of the icon.
            var normal = System.Windows.Media.Brushes.Transparent;
            var hover = new System.Windows.Media.SolidColorBrush(_CorBotaoHover);
            var borda = new System.Windows.Controls.Border
            {
                Width = 26, Height = 26, CornerRadius = new System.Windows.CornerRadius(8),
                Background = normal, Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = dica, Child = new System.Windows.Shapes.Path
                {
                    Data = System.Windows.Media.Geometry.Parse(dados),
                    Stroke = new System.Windows.Media.SolidColorBrush(_CorTextoMedio), StrokeThickness = 1.5,
                    StrokeStartLineCap = System.Windows.Media.PenLineCap.Round, StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                    StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                    Width = 16, Height = 16,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center
                }
            };
            borda.MouseEnter += (s, e) => borda.Background = hover;
            borda.MouseLeave += (s, e) => borda.Background = normal;
            // The action runs first and the click is then marked handled, so ancestor elements do
            // not also react to it.
            borda.MouseLeftButtonDown += (s, e) => { clique(); e.Handled = true; };
            return borda;
        }

        // Alca de arrasto desenhada por codigo: duas colunas de tres
        // pontinhos cinza.
        private System.Windows.FrameworkElement _AlcaArrastarCompacta()
        {
            // Two columns at x 0 and 6 and three rows at y 0, 5.5 and 11. With 3-DIP dots, the
            // last dot ends exactly at the 10x14 canvas bounds.
            var pontos = new System.Windows.Controls.Canvas { Width = 10, Height = 14 };
            for (int c = 0; c < 2; c++)
            {
                for (int r = 0; r < 3; r++)
                {
                    var ponto = new System.Windows.Shapes.Ellipse
                    {
                        Width = 3, Height = 3,
                        Fill = new System.Windows.Media.SolidColorBrush(_CorTextoSec),
                        IsHitTestVisible = false
                    };
                    System.Windows.Controls.Canvas.SetLeft(ponto, c * 6);
                    System.Windows.Controls.Canvas.SetTop(ponto, r * 5.5);
                    pontos.Children.Add(ponto);
                }
            }
            // The transparent outer border makes the full 26x26 area hit-testable, which the
            // individual dots are not.
            return new System.Windows.Controls.Border
            {
                Width = 26, Height = 26, Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.SizeAll, ToolTip = "Arraste para mover",
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Child = new System.Windows.Controls.Border
                {
                    Width = 10, Height = 14, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center, Child = pontos
                }
            };
        }

        // Esconde a janela compacta (e a dica junto).
        private void _MinimizarTudo()
        {
            // Copies the field to a local, so a concurrent change to _compacta during the call
            // does not affect which window is hidden.
            var compacta = _compacta;
            if (compacta == null) return;
            // The hint is closed first so its timer and LocationChanged handler do not outlive the
            // hidden window.
            _FecharDicaDaCompacta();
            // Topmost is cleared before hiding.
            try { compacta.Topmost = false; compacta.Hide(); } catch { }
        }

        /// <summary>
        /// True quando a janela compacta existe mas esta escondida (minimizada).
        /// </summary>
        public bool CompactaMinimizada => _compacta != null && !_compacta.IsVisible;

        /// <summary>
        /// Guarda a posicao atual da compacta - usado para voltar la quando
        /// ela reaparece, depois de um arraste manual pelo usuario.
        /// </summary>
        private void _GuardarPosicaoCompacta()
        {
            // Saves Left and Top in DIPs. When _compacta is null, the previously saved point is
            // left as it was.
            try { if (_compacta != null) _compactaPosicaoSalva = new System.Windows.Point(_compacta.Left, _compacta.Top); } catch { }
        }
    }
}
