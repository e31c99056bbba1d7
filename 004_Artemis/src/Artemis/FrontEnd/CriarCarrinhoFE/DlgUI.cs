/*
 * Builds the WPF pieces the dialogs share, all in code. MontarChrome turns a Window into a
 * borderless, transparent window that holds a rounded, shadowed card, and returns the inner Grid
 * that the caller fills. MontarHeader returns a title bar that drags that window and carries its
 * window buttons. The other helpers each return one themed element. Colors come from the
 * ArtemisTheme brushes, and many fills tint a single base color with a different alpha for the
 * dark theme (IsEscuro) and the light theme. Hex strings pass through ColorConverter, which throws
 * on a value it cannot parse.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.CriarCarrinhoFE
{
    // Helpers compartilhados pelos dialogs.
    internal static class DlgUI
    {
        // ===== BASE VISUAL COMUM =====
        public static SolidColorBrush Br(string h) { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(h)); }

        // Converte o codepoint de um glifo em string.
        // ConvertFromUtf32 trata automaticamente o par substituto (acima U+FFFF).
        public static string Glifo(int code) { return char.ConvertFromUtf32(code); }

        // Injeta os estilos do Artemis (container, textbox, botao, etc.) no dialog.
        public static void InjetarEstilos(Window w)
        {
            // Any failure in building or parsing the XAML is swallowed, so the window opens with
            // its default look instead of throwing. Every call adds another merged dictionary, so
            // call it once per window.
            try
            {
                // The markup from ArtemisStyles.AplicarTema is only a fragment. It is wrapped in a
                // ResourceDictionary root that declares the WPF presentation and x namespaces;
                // without them XamlReader.Parse cannot resolve its elements or its x: attributes.
                string r =
                    "<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'" +
                    " xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>" +
                    ArtemisStyles.AplicarTema(ArtemisStyles.ResourcesXaml) +
                    "</ResourceDictionary>";
                ResourceDictionary rd = (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(r);
                // Merging keeps whatever is already in the window's own Resources and makes the
                // styles reachable from every element inside the window.
                w.Resources.MergedDictionaries.Add(rd);
            }
            catch { }
        }

        // Container raiz padronizado. Retorna o Grid interno (filho do
        // CornerRadius 14 + DropShadow).
        public static Grid MontarChrome(Window w, double largura, double altura)
        {
            // WPF accepts AllowsTransparency only before the window is shown and requires
            // WindowStyle None alongside it, so this method must run before Show or ShowDialog.
            w.Width = largura; w.Height = altura;
            w.WindowStyle = WindowStyle.None;
            w.AllowsTransparency = true;
            // The transparent window background lets the empty band around the card show the
            // shadow instead of a solid fill.
            w.Background = Brushes.Transparent;
            w.ResizeMode = ResizeMode.NoResize;
            w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            TextOptions.SetTextFormattingMode(w, TextFormattingMode.Display);
            w.UseLayoutRounding = true;
            // The font list is a fallback chain: WPF uses the first family installed on the
            // machine.
            w.FontFamily = new FontFamily("Inter, Segoe UI Variable Display, Segoe UI Variable, Segoe UI, Arial, sans-serif");
            InjetarEstilos(w);

            // The 14-pixel margin leaves room for the shadow, because with ShadowDepth 0 the blur
            // spreads evenly on all sides of the card.
            Grid grid = new Grid { Margin = new Thickness(14) };
            w.Content = grid;
            // Sombra suave em volta do card.
            Border card = new Border
            {
                Background = ArtemisTheme.FundoJanelaBrush,
                CornerRadius = new CornerRadius(14),
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Color.FromRgb(0, 0, 0),
                    BlurRadius = 24,
                    ShadowDepth = 0,
                    Opacity = 0.32
                }
            };
            grid.Children.Add(card);

            // Grid interno clipado ao mesmo CornerRadius do card, usando RectangleGeometry.
            Grid inner = new Grid { ClipToBounds = true };
            // ClipToBounds alone clips to a square-cornered rectangle, so content would poke out
            // over the card's rounded corners. A RectangleGeometry with radius 14, rebuilt on
            // every size change, keeps the clip matched to the current ActualWidth and
            // ActualHeight.
            inner.SizeChanged += (s, e) =>
            {
                // If building the clip throws, the error is ignored and the previous clip stays.
                try { inner.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, inner.ActualWidth, inner.ActualHeight), 14, 14); }
                catch { }
            };
            card.Child = inner;
            // The caller receives the inner Grid rather than the Window content, and places its
            // header, body and footer in it.
            return inner;
        }

        // Header com icone + titulo + subtitulo + botoes minimizar/fechar.
        public static Border MontarHeader(Window w, int glifoIcone, string titulo, string subtitulo, bool comMaximizar = false)
        {
            // Only a bottom border is drawn, separating the title bar from the body.
            Border bar = new Border
            {
                Background = ArtemisTheme.CabecalhoBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(18, 14, 12, 14)
            };
            // Three columns: the icon and the buttons size to their content, while the title
            // column takes the remaining width. Long titles or wrapped subtitles therefore never
            // push the buttons off the bar.
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The icon square uses the glyph's base color at low alpha, 46 in the dark theme and
            // 26 in the light one, which gives a tint rather than a solid block.
            Border iconHost = new Border
            {
                Width = 34, Height = 34, CornerRadius = new CornerRadius(9),
                Background = new SolidColorBrush(Color.FromArgb((byte)(ArtemisTheme.IsEscuro ? 46 : 26), 0x73, 0x55, 0xC8)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            // Glifo throws for a value that is not a valid Unicode code point, so glifoIcone must
            // be one.
            iconHost.Child = new TextBlock
            {
                Text = Glifo(glifoIcone),
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 16, Foreground = Br("#7355C8"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(iconHost, 0);
            g.Children.Add(iconHost);

            StackPanel textoEsq = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            textoEsq.Children.Add(new TextBlock
            {
                Text = titulo,
                FontSize = 16, FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush
            });
            // A null or empty subtitulo adds no second line, so the title alone is centered
            // vertically.
            if (!string.IsNullOrEmpty(subtitulo))
            {
                textoEsq.Children.Add(new TextBlock
                {
                    Text = subtitulo,
                    FontSize = 11,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    Margin = new Thickness(0, 1, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
            }
            Grid.SetColumn(textoEsq, 1);
            g.Children.Add(textoEsq);

            // Buttons are added left to right as minimize, optional maximize, then close, so close
            // always sits at the far right.
            StackPanel botoes = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            botoes.Children.Add(BotaoJanela("─", () => { w.WindowState = WindowState.Minimized; }, false));
            if (comMaximizar)
                botoes.Children.Add(BotaoJanela("□", () =>
                {
                    // Each click toggles between maximized and normal.
                    w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                }, false));
            botoes.Children.Add(BotaoJanela("✕", () => { w.Close(); }, true));
            Grid.SetColumn(botoes, 2);
            g.Children.Add(botoes);

            bar.Child = g;

            // A double click toggles maximize only when comMaximizar is set. In every other case
            // the press starts a window drag, and the exception DragMove throws when the button is
            // no longer pressed is swallowed.
            bar.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ClickCount == 2 && comMaximizar)
                    w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                else
                    try { w.DragMove(); } catch { }
            };
            return bar;
        }

        // Botao invisivel do header (minimizar/fechar) com hover customizado.
        public static Border BotaoJanela(string glifo, Action acao, bool fechar)
        {
            // The border is the whole hit area. Its background is transparent rather than null, so
            // the empty space around the glyph also responds to the mouse.
            Border bd = new Border
            {
                Width = 32, Height = 26, CornerRadius = new CornerRadius(6),
                Margin = new Thickness(2, 0, 0, 0),
                Background = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            TextBlock tb = new TextBlock
            {
                Text = glifo,
                FontSize = 13, Foreground = ArtemisTheme.TextoDicaBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            bd.Child = tb;
            // On hover, the close variant uses a fixed hex fill with white text and the others use
            // theme brushes. Leaving restores the transparent background and the hint-colored
            // text.
            bd.MouseEnter += (s, e) =>
            {
                bd.Background = fechar ? Br("#E81123") : ArtemisTheme.BordaBrush;
                tb.Foreground = fechar ? Brushes.White : ArtemisTheme.TextoTituloBrush;
            };
            bd.MouseLeave += (s, e) =>
            {
                bd.Background = Brushes.Transparent;
                tb.Foreground = ArtemisTheme.TextoDicaBrush;
            };
            // The action runs on mouse down, not on release. Marking the event handled stops it
            // bubbling to the header's MouseLeftButtonDown, so pressing one of these buttons never
            // starts a DragMove. A null acao is ignored, and exceptions thrown by it are
            // swallowed.
            bd.MouseLeftButtonDown += (s, e) => { e.Handled = true; try { if (acao != null) acao(); } catch { } };
            return bd;
        }

        // Footer com fundo de rodape e divisao em cima.
        public static Border Rodape()
        {
            // The footer comes back empty with horizontal padding only; the caller sets its Child
            // and any height.
            return new Border
            {
                Background = ArtemisTheme.FundoRodapeBrush,
                BorderBrush = ArtemisTheme.BordaRodapeBrush,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(16, 0, 16, 0)
            };
        }

        // Botao padronizado. Tipos disponiveis: Primario, Verde, Outline, Vermelho, Roxo,
        // AzulEsc, AzulInfo, FantasmaVermelho, FantasmaRoxo, RoxoSuave.
        public enum TipoBotao { Primario, Verde, Outline, Vermelho, Roxo, AzulEsc, AzulInfo, FantasmaVermelho, FantasmaRoxo, RoxoSuave }
        /// <summary>
        /// Returns the styled Border that goes into the layout and hands the inner Button back
        /// through btn, so the caller can attach Click. A glifo of 0 means no icon, and a
        /// minLargura of 0 leaves the width free.
        /// </summary>
        public static Border BotaoAcao(string texto, TipoBotao tipo, out Button btn, int glifo = 0, double minLargura = 0)
        {
            string corN, corH;
            // Maps each solid type to a normal and a hover hex color. Primario, Outline and the
            // three translucent types fall to default, but the translucent ones return before
            // these values are read, and Outline uses theme brushes instead.
            switch (tipo)
            {
                case TipoBotao.Verde: corN = "#28A050"; corH = "#1F8A40"; break;
                case TipoBotao.Vermelho: corN = "#C83C3C"; corH = "#A82C2C"; break;
                case TipoBotao.Roxo: corN = "#7355C8"; corH = "#5F45A8"; break;
                case TipoBotao.AzulEsc: corN = "#3A5A80"; corH = "#2E486B"; break;
                case TipoBotao.AzulInfo: corN = "#1E78C8"; corH = "#1862A8"; break;
                default: corN = "#3B82F6"; corH = "#2563EB"; break;
            }
            bool outline = tipo == TipoBotao.Outline;
            // FantasmaVermelho / FantasmaRoxo / RoxoSuave - botao "secundario" com alfa:
            // texto na cor do tipo, fundo semi-transparente da mesma cor.
            if (tipo == TipoBotao.FantasmaVermelho || tipo == TipoBotao.FantasmaRoxo || tipo == TipoBotao.RoxoSuave) {
                // FantasmaRoxo and RoxoSuave share one base color; only FantasmaVermelho uses the
                // other.
                string hexCor = (tipo == TipoBotao.FantasmaVermelho) ? "#D14343" : "#6D5BD0";
                Color baseCor = (Color)ColorConverter.ConvertFromString(hexCor);
                // RoxoSuave differs from the other two only in having no border and a stronger
                // fill.
                bool temBorda = (tipo != TipoBotao.RoxoSuave);
                // Alpha depends on theme and border. For FantasmaRoxo in the dark theme, the fill
                // is 30 normally and 54 on hover, with a border alpha of 110. For RoxoSuave in the
                // light theme, the fill is 30 and 52 with no border.
                byte alphaN = (byte)(ArtemisTheme.IsEscuro ? (temBorda ? 30 : 52) : (temBorda ? 16 : 30));
                byte alphaH = (byte)(ArtemisTheme.IsEscuro ? (temBorda ? 54 : 78) : (temBorda ? 34 : 52));
                SolidColorBrush bgN = new SolidColorBrush(Color.FromArgb(alphaN, baseCor.R, baseCor.G, baseCor.B));
                SolidColorBrush bgH = new SolidColorBrush(Color.FromArgb(alphaH, baseCor.R, baseCor.G, baseCor.B));
                SolidColorBrush fgCor = Br(hexCor);
                Border bdF = new Border {
                    CornerRadius = new CornerRadius(10),
                    Background = bgN,
                    BorderBrush = temBorda ? new SolidColorBrush(Color.FromArgb(ArtemisTheme.IsEscuro ? (byte)110 : (byte)78, baseCor.R, baseCor.G, baseCor.B)) : Brushes.Transparent,
                    BorderThickness = new Thickness(temBorda ? 1 : 0),
                    SnapsToDevicePixels = true
                };
                StackPanel spF = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                if (glifo != 0) spF.Children.Add(new TextBlock { Text = Glifo(glifo), FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 13, Foreground = fgCor, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
                spF.Children.Add(new TextBlock { Text = texto, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = fgCor, VerticalAlignment = VerticalAlignment.Center });
                // The Button itself is transparent and borderless, so only the wrapping Border
                // shows. Its padding of 18 by 11 makes these buttons larger than the solid ones,
                // which use 16 by 9.
                Button btnF = new Button { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(18, 11, 18, 11), Cursor = System.Windows.Input.Cursors.Hand, Content = spF, MinWidth = minLargura };
                btn = btnF;
                bdF.Child = btn;
                // Hover is driven by the Button's mouse events but repaints the Border, swapping
                // between the two precomputed translucent brushes.
                btn.MouseEnter += (s, e) => { bdF.Background = bgH; };
                btn.MouseLeave += (s, e) => { bdF.Background = bgN; };
                return bdF;
            }

            SolidColorBrush cor = Br(corN);
            SolidColorBrush corH2 = Br(corH);

            // Outline buttons take the card background and input border from the theme; the other
            // types fill with the normal color and draw no border.
            Border bd = new Border
            {
                CornerRadius = new CornerRadius(8),
                Background = outline ? ArtemisTheme.FundoCardBrush : cor,
                BorderBrush = outline ? ArtemisTheme.InputBordaBrush : Brushes.Transparent,
                BorderThickness = new Thickness(outline ? 1 : 0),
                SnapsToDevicePixels = true,
                Margin = new Thickness(0)
            };
            StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // The icon and the label are white on solid fills and use the body text color on
            // Outline.
            if (glifo != 0)
                sp.Children.Add(new TextBlock
                {
                    Text = Glifo(glifo),
                    FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    FontSize = 12.5,
                    Foreground = outline ? ArtemisTheme.TextoCorpoBrush : Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 7, 0)
                });
            sp.Children.Add(new TextBlock
            {
                Text = texto,
                FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = outline ? ArtemisTheme.TextoCorpoBrush : Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            });
            Button b = new Button {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(16, 9, 16, 9),
                Cursor = System.Windows.Input.Cursors.Hand,
                Content = sp,
                MinWidth = minLargura
            };
            btn = b;
            bd.Child = btn;
            // Hover aplicado no Border que envolve o botao.
            var bgNormal = bd.Background;
            // bgNormal is captured when the button is built, so leaving always restores the
            // original fill. Outline hover uses the theme's active navigation fill instead of a
            // hover hex.
            btn.MouseEnter += (s, e) => { bd.Background = outline ? ArtemisTheme.NavAtivoFundoBrush : corH2; };
            btn.MouseLeave += (s, e) => { bd.Background = bgNormal; };
            return bd;
        }

        // Badge com icone colorido (quadrado de cantos arredondados).
        public static Border BadgeIcone(int glifo, string corHex = "#7355C8", double tam = 26)
        {
            // An invalid corHex throws. The color is used at alpha 46 in the dark theme or 26 in
            // the light one for the fill, and at full opacity for the glyph.
            Color c = (Color)ColorConverter.ConvertFromString(corHex);
            Border bd = new Border { Width = tam, Height = tam, CornerRadius = new CornerRadius(7) };
            bd.Background = new SolidColorBrush(Color.FromArgb((byte)(ArtemisTheme.IsEscuro ? 46 : 26), c.R, c.G, c.B));
            bd.VerticalAlignment = VerticalAlignment.Center;
            bd.Margin = new Thickness(0, 0, 10, 0);
            // The glyph size is half the badge size: 13 for the default of 26.
            bd.Child = new TextBlock
            {
                Text = Glifo(glifo),
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = tam * 0.5,
                Foreground = new SolidColorBrush(c),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            return bd;
        }

        // Label de cabecalho de coluna (texto pequeno cinza).
        public static TextBlock LabelColuna(string txt, string corHex = null)
        {
            // A null corHex uses the theme hint brush; any other value is parsed and must be a
            // valid color string.
            return new TextBlock
            {
                Text = txt,
                FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = corHex != null ? Br(corHex) : ArtemisTheme.TextoDicaBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        // Card com fundo do tema (cantos 8, borda suave).
        public static Border Card(double padding = 12)
        {
            // The padding applies equally to all four sides, and the caller supplies the Child.
            return new Border
            {
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(padding)
            };
        }

        // Caixa informativa colorida (banner roxo para dicas).
        public static Border CaixaInfo(string titulo, string texto, int glifo = 0xE946)
        {
            // Fill and border use the same base color at different alphas: 30 and 90 in the dark
            // theme, 18 and 60 in the light one.
            Color corBorda = (Color)ColorConverter.ConvertFromString("#7355C8");
            Border bd = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb((byte)(ArtemisTheme.IsEscuro ? 30 : 18), corBorda.R, corBorda.G, corBorda.B)),
                BorderBrush = new SolidColorBrush(Color.FromArgb((byte)(ArtemisTheme.IsEscuro ? 90 : 60), corBorda.R, corBorda.G, corBorda.B)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10)
            };
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Top alignment with a 1-pixel nudge keeps the icon beside the first line when the
            // text wraps onto several lines.
            TextBlock icon = new TextBlock
            {
                Text = Glifo(glifo),
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 15, Foreground = Br("#7355C8"),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 1, 10, 0)
            };
            Grid.SetColumn(icon, 0);
            g.Children.Add(icon);
            StackPanel textos = new StackPanel();
            Grid.SetColumn(textos, 1);
            // A null or empty titulo leaves only the wrapped body text.
            if (!string.IsNullOrEmpty(titulo))
                textos.Children.Add(new TextBlock
                {
                    Text = titulo,
                    FontSize = 12, FontWeight = FontWeights.SemiBold,
                    Foreground = ArtemisTheme.TextoTituloBrush,
                    Margin = new Thickness(0, 0, 0, 2)
                });
            textos.Children.Add(new TextBlock
            {
                Text = texto,
                FontSize = 11,
                Foreground = ArtemisTheme.TextoDicaBrush,
                TextWrapping = TextWrapping.Wrap
            });
            g.Children.Add(textos);
            bd.Child = g;
            return bd;
        }
    }   // fim de DlgUI
}     // fim de namespace
