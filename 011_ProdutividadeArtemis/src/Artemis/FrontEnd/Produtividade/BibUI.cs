/*
 * Builds the Organizer's WPF controls in code: footer buttons, pills, icon-only and title-bar
 * buttons, a search box, styled checkboxes and the vector geometries they draw. Colors come either
 * from fixed hex strings turned into brushes by Hex/Br, or from ArtemisTheme brushes and its
 * IsEscuro flag, read at the moment a control is built, so a control keeps the colors of the theme
 * active when it was created. Every button gets the same kind of rounded ControlTemplate from
 * RoundedTpl, cached per radius, and shows hover by swapping its Background in
 * MouseEnter/MouseLeave handlers. The checkbox template is parsed once and kept in a static field,
 * so its theme colors are fixed by the first call.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Produtividade
{
    /// <summary>Infraestrutura visual compartilhada do Organizador: paleta por brush (alternáveis),
    /// botões arredondados com ícones vetoriais. Fonte única — tocar aqui vale pra janela toda.</summary>
    internal static class BibUI
    {
        // ── Paleta (constantes pra brushes estáticos do XAML/templates que não re-tematizam) ──
        public const string HexNavy = "#0D1B3E";
        public const string HexNavyFundo = "#091327";
        public const string HexCiano = "#00D9FF";
        public const string HexAccent = "#1464BE";      // todo botão primário usa (lema visual)
        public const string HexVerde = "#28A050";

        /// <summary>
        /// ColorConverter returns an object, hence the cast; a string it cannot parse makes it
        /// throw, so callers must pass a valid color string such as the Hex* constants.
        /// </summary>
        public static Color Hex(string h) => (Color)ColorConverter.ConvertFromString(h);
        /// <summary>
        /// Each call allocates a new brush, so no two controls share one brush instance through
        /// this helper.
        /// </summary>
        public static SolidColorBrush Br(string h) => new SolidColorBrush(Hex(h));

        /// <summary>Branco com alpha — reusado em onde era `new SolidColorBrush(Color.FromArgb(..))`.</summary>
        public static SolidColorBrush BrancoAlpha(byte a) => new SolidColorBrush(Color.FromArgb(a, 255, 255, 255));

        /// <summary>Clareia a cor pra efeito "hover" sem ter que criar um biblioteca paralelo de brushes.</summary>
        public static Color Lighten(Color c, double f) =>
            Color.FromRgb((byte)Math.Min(255, c.R + (255 - c.R) * f),
                          (byte)Math.Min(255, c.G + (255 - c.G) * f),
                          (byte)Math.Min(255, c.B + (255 - c.B) * f));

        /// <summary>Botão do rodapé. primary=true colore com accent (ou cor custom opcional).</summary>
        public static Button BotaoRodape(string texto, Geometry icone, bool primario, string hexPrimario = HexAccent)
        {
            // In the primary case bgHex is the caller's color (accent by default), and it feeds
            // both the base brush and the lightened hover brush.
            string bgHex = primario ? hexPrimario : (ArtemisTheme.IsEscuro ? "#2A3050" : "#DCE0EC");
            // For secondary buttons the theme's card brush is cast to SolidColorBrush, so
            // FundoCardBrush must actually be a SolidColorBrush or this cast throws.
            SolidColorBrush bgBrush = primario ? Br(bgHex) : (SolidColorBrush)ArtemisTheme.FundoCardBrush;
            // Primary hover is the base color lightened by 12%; secondary hover is a fixed
            // per-theme color, not derived from the card brush.
            SolidColorBrush hoverBrush = primario
                ? new SolidColorBrush(Lighten(Hex(bgHex), 0.12))
                : new SolidColorBrush(Hex(ArtemisTheme.IsEscuro ? "#26262E" : "#F3F4F6")); // card_bg_hover dos temas

            Button btn;
            if (primario)
            {
                // Primary content is a horizontal stack of an optional icon and a white label;
                // with a null icone only the label is added.
                var content = new StackPanel { Orientation = Orientation.Horizontal };
                if (icone != null)
                    content.Children.Add(new Path { Data = icone, Stretch = Stretch.Uniform, Width = 15, Height = 15,
                        Stroke = Brushes.White, StrokeThickness = 1.8, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
                        Fill = Brushes.Transparent, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
                // The label carries its own white Foreground because a TextBlock inside a
                // StackPanel is styled here directly, not through the button's text settings.
                content.Children.Add(new TextBlock { Text = texto, Foreground = Brushes.White, FontSize = 13,
                    FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
                btn = new Button { Content = content, Padding = new Thickness(20, 10, 20, 10),
                    Background = bgBrush, Foreground = Brushes.White, BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand, MinWidth = 140 };
                // Drop-shadow azulado no primário em Dark — destaque subtil (único botão do rodapé com glow)
                if (ArtemisTheme.IsEscuro)
                    btn.Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = Hex(hexPrimario), BlurRadius = 12, ShadowDepth = 0, Opacity = 0.5
                    };
            }
            else
            {
                // Secondary buttons use the plain string as Content, so font size, weight and
                // color come from the button's own properties.
                btn = new Button { Content = texto, Padding = new Thickness(22, 10, 22, 10),
                    Background = bgBrush, Foreground = ArtemisTheme.TextoCorpoBrush,
                    BorderBrush = ArtemisTheme.InputBordaBrush, BorderThickness = new Thickness(1),
                    Cursor = System.Windows.Input.Cursors.Hand, FontSize = 13, FontWeight = FontWeights.SemiBold,
                    MinWidth = 110 };
            }
            // The custom template binds Background, BorderBrush, BorderThickness and Padding to a
            // Border, so the Background swaps below are what the user actually sees on hover.
            btn.Template = RoundedTpl(8);
            // Both brushes are captured once per button; leaving restores exactly the brush set at
            // construction.
            btn.MouseEnter += (s, e) => btn.Background = hoverBrush;
            btn.MouseLeave += (s, e) => btn.Background = bgBrush;
            return btn;
        }

        /// <summary>
        /// Cache of parsed button templates keyed by corner radius, shared by every button this
        /// class builds.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int, ControlTemplate> _tpls =
            new System.Collections.Generic.Dictionary<int, ControlTemplate>();
        public static ControlTemplate RoundedTpl(int radius)
        {
            // Radius 8 (BotaoRodape, Pill), 6 (IconBtn, IconBtnPrimario) and 0 (TitleBarBtn) each
            // get parsed once and then reused.
            if (_tpls.TryGetValue(radius, out var cached)) return cached;
            // The integer radius is concatenated into the XAML, so only whole-pixel radii are
            // possible; the button's Padding becomes the Border's inner spacing and content is
            // centered.
            var tpl = (ControlTemplate)XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>" +
                "<Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' Padding='{TemplateBinding Padding}' CornerRadius='" + radius + "' SnapsToDevicePixels='True'>" +
                "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border></ControlTemplate>");
            _tpls[radius] = tpl;
            return tpl;
        }

        /// <summary>CheckBox estilizado com a paleta — retira o caixinho nativo cinzão do Windows.
        /// Template é cacheado; cada check consome o mesmo template.</summary>
        static ControlTemplate _chkTpl;
        public static void EstilizarCheck(CheckBox chk)
        {
            try
            {
                // The fill and border colors are baked into the XAML string on the first call, so
                // later calls reuse the colors of the theme active then.
                if (_chkTpl == null)
                {
                    string fundo = ArtemisTheme.IsEscuro ? "#1B1E27" : "#FFFFFF";
                    string borda = ArtemisTheme.IsEscuro ? "#3A4055" : "#C4CCDC";
                    // Triggers: checked paints the box and its border with the accent and shows
                    // the check mark; mouse-over sets the accent border; disabled drops the box
                    // opacity to 0.45. Checked and mouse-over set the same border color, so their
                    // order does not change the result.
                    _chkTpl = (ControlTemplate)XamlReader.Parse(
                        "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='CheckBox'>" +
                        "<StackPanel Orientation='Horizontal' Background='Transparent'>" +
                        "<Border Name='cbBd' Width='17' Height='17' CornerRadius='4.5' Background='" + fundo + "' BorderBrush='" + borda +
                        "' BorderThickness='1.4' VerticalAlignment='Center' SnapsToDevicePixels='True'>" +
                        "<Path Name='cbCheck' Data='M 3.4,8.4 L 6.9,11.8 L 13.2,4.8' Stroke='White' StrokeThickness='2.2' StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round' Visibility='Collapsed'/>" +
                        "</Border>" +
                        "<ContentPresenter Margin='7,0,0,0' VerticalAlignment='Center' RecognizesAccessKey='True'/>" +
                        "</StackPanel>" +
                        "<ControlTemplate.Triggers>" +
                        "<Trigger Property='IsChecked' Value='True'>" +
                        "<Setter TargetName='cbBd' Property='Background' Value='" + HexAccent + "'/><Setter TargetName='cbBd' Property='BorderBrush' Value='" + HexAccent + "'/><Setter TargetName='cbCheck' Property='Visibility' Value='Visible'/>" +
                        "</Trigger>" +
                        "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='cbBd' Property='BorderBrush' Value='" + HexAccent + "'/></Trigger>" +
                        "<Trigger Property='IsEnabled' Value='False'><Setter TargetName='cbBd' Property='Opacity' Value='0.45'/></Trigger>" +
                        "</ControlTemplate.Triggers></ControlTemplate>");
                }
                // If parsing throws, _chkTpl stays null, the checkbox keeps its default look, and
                // the next call tries to parse again.
                chk.Template = _chkTpl;
            }
            catch { /* visual — nunca quebra a tela */ }
        }

        /// <summary>Ícone vetorial com StrokeCap/Join padronizados (Round).</summary>
        public static Path Icon(Geometry g, Brush brush, double size, double thickness = 1.7)
        {
            // Stretch.Uniform scales the geometry to fit a size × size box, so one path definition
            // serves every icon size; the transparent fill leaves closed shapes drawn as outlines.
            return new Path { Data = g, Stretch = Stretch.Uniform, Width = size, Height = size,
                Stroke = brush, StrokeThickness = thickness, StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        }

        /// <summary>Pill com ícone — usa em toolbars de tabs, secundariedade implicita, icone opcional.</summary>
        public static Button Pill(string texto, Geometry icone, bool primario, string hexPrimario = HexAccent, double fontSize = 11)
        {
            // Secondary pills use a per-theme background instead of the card brush used by
            // BotaoRodape.
            string bgHex = primario ? hexPrimario : (ArtemisTheme.IsEscuro ? "#2A3050" : "#E8ECF8");
            // The same foreground hex feeds the icon stroke, the label and the button Foreground,
            // each through its own new brush.
            string fgHex = primario ? "#FFFFFF" : ArtemisTheme.TextoCorpoHex;
            var baseBrush = Br(bgHex);
            // Secondary pills lighten more (25%) than primary ones (14%) on hover.
            var hoverBrush = new SolidColorBrush(Lighten(Hex(bgHex), primario ? 0.14 : 0.25));
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            if (icone != null)
            {
                var ic = Icon(icone, Br(fgHex), 13);
                ic.Margin = new Thickness(0, 0, 7, 0);
                sp.Children.Add(ic);
            }
            sp.Children.Add(new TextBlock { Text = texto, Foreground = Br(fgHex), FontSize = fontSize, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            // The right padding is 2 px wider than the left, and there is no MinWidth, so a pill
            // sizes to its content.
            var btn = new Button { Content = sp, Padding = new Thickness(13, 8, 15, 8),
                Background = baseBrush, Foreground = Br(fgHex), BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand };
            btn.Template = RoundedTpl(8);
            btn.MouseEnter += (s, e) => btn.Background = hoverBrush;
            btn.MouseLeave += (s, e) => btn.Background = baseBrush;
            return btn;
        }

        /// <summary>Ícone-only botão (transparente, canto arredondado) para toolbars compactas.
        /// Tooltip aparece no hover. Grupo de 2 icon-only costuma virar um "segmented control".</summary>
        public static Button IconBtn(Geometry icone, string tooltip, double size = 13)
        {
            // The resting stroke brush is captured once, so MouseLeave restores this brush even if
            // the theme changes afterwards.
            Brush normal = ArtemisTheme.TextoDicaBrush;
            var btn = new Button { Content = Icon(icone, normal, size),
                Width = 28, Height = 24, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand, ToolTip = tooltip };
            btn.Template = RoundedTpl(6);
            // Hover allocates a new background brush on every enter and casts Content to Path, so
            // Content must remain the Path created here.
            btn.MouseEnter += (s, e) => { btn.Background = Br(ArtemisTheme.IsEscuro ? "#26262E" : "#EEF1F6");
                ((Path)btn.Content).Stroke = ArtemisTheme.TextoCorpoBrush; };
            btn.MouseLeave += (s, e) => { btn.Background = Brushes.Transparent; ((Path)btn.Content).Stroke = normal; };
            return btn;
        }

        /// <summary>Variante de <see cref="IconBtn"/> com fundo accent (visual solicitado nas capas: lapis=caneta,
        /// mira=bisseção — ação principal da linha, ganha destaque).</summary>
        public static Button IconBtnPrimario(Geometry icone, string tooltip)
        {
            // Always uses the accent color; unlike BotaoRodape and Pill there is no custom-color
            // parameter.
            var baseBrush = Br(HexAccent);
            var hoverBrush = new SolidColorBrush(Lighten(Hex(HexAccent), 0.16));
            // The icon is drawn at 12 px with a 1.8 stroke, inside a button 2 px wider than
            // IconBtn.
            var btn = new Button { Content = Icon(icone, Brushes.White, 12, 1.8), Width = 30, Height = 24,
                Background = baseBrush, BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = tooltip };
            btn.Template = RoundedTpl(6);
            btn.MouseEnter += (s, e) => btn.Background = hoverBrush;
            btn.MouseLeave += (s, e) => btn.Background = baseBrush;
            return btn;
        }

        /// <summary>Botão de barra-do-título (–/×) — fechar=true dá o destaque 'fechar do Windows'.</summary>
        public static Button TitleBarBtn(Geometry g, bool fechar, double altura = 44)
        {
            Brush normal = ArtemisTheme.TextoDicaBrush;
            // altura lets the button match the title bar's height; VerticalAlignment.Top keeps it
            // pinned to the top edge if the row is taller.
            var btn = new Button { Content = Icon(g, normal, 10, 1.4), Width = 42, Height = altura,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Top };
            // Radius 0 reuses the shared template with square corners.
            btn.Template = RoundedTpl(0); // quadrado total — Window title bar
            btn.MouseEnter += (s, e) => {
                // The close variant gets a fixed hover color with a white stroke; the others use
                // the theme hover color and body text stroke.
                btn.Background = fechar ? Br("#E81123") : Br(ArtemisTheme.IsEscuro ? "#26262E" : "#EEF1F6");
                ((Path)btn.Content).Stroke = fechar ? Brushes.White : ArtemisTheme.TextoCorpoBrush;
            };
            btn.MouseLeave += (s, e) => { btn.Background = Brushes.Transparent; ((Path)btn.Content).Stroke = normal; };
            return btn;
        }

        /// <summary>Input de busca estilizado: caixa arredondada com lupa dentro e placeholder cor-de-dica.</summary>
        public static Border InputBusca(out TextBox txt, string placeholder)
        {
            // Outer rounded box with theme input colors; MinHeight keeps it at least 32 px tall.
            var caixaExterna = new Border { Background = ArtemisTheme.InputFundoBrush, BorderBrush = ArtemisTheme.InputBordaBrush,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), MinHeight = 32 };
            // Column 0 sizes to the magnifier icon and column 1 takes the rest for the text area.
            var inner = new Grid();
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var lupa = Icon(GeoSearch(), ArtemisTheme.TextoDicaBrush, 12);
            lupa.Margin = new Thickness(10, 0, 0, 0);
            inner.Children.Add(lupa);
            var grid = new Grid();
            var caixa = new TextBox { FontSize = 12, Padding = new Thickness(7, 6, 10, 6),
                BorderThickness = new Thickness(0), Background = Brushes.Transparent, Foreground = ArtemisTheme.InputTextoBrush,
                VerticalContentAlignment = VerticalAlignment.Center };
            // The placeholder ignores hit testing so clicks pass through to the TextBox beneath
            // it.
            var hint = new TextBlock { Text = placeholder, FontSize = 12, Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(9, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false, Opacity = .8 };
            // The placeholder is shown only while the text is empty; it starts visible because the
            // TextBox is created with no text.
            caixa.TextChanged += (s, e) => hint.Visibility = string.IsNullOrEmpty(caixa.Text) ? Visibility.Visible : Visibility.Collapsed;
            // The hint is added first, so the TextBox with its transparent background is drawn
            // over it and the hint shows through.
            grid.Children.Add(hint); grid.Children.Add(caixa);
            Grid.SetColumn(grid, 1);
            inner.Children.Add(grid);
            caixaExterna.Child = inner;
            // The TextBox is handed back through the out parameter so the caller can read its text
            // and attach handlers, while the Border is what goes into the layout.
            txt = caixa;
            return caixaExterna;
        }

        // ── Geometrias vetoriais dos ícones (paths) ──
        public static Geometry GeoMin()          => Geometry.Parse("M 4,12 L 20,12");
        public static Geometry GeoClose()        => Geometry.Parse("M 5,5 L 19,19 M 19,5 L 5,19");
        /// <summary>
        /// Two half-arcs from (10,3) to (10,17) and back close a circle of radius 7 centered at
        /// (10,10), and a separate line draws the handle.
        /// </summary>
        public static Geometry GeoSearch()       => Geometry.Parse("M 10,3 A 7,7 0 1 0 10,17 A 7,7 0 1 0 10,3 Z M 15.5,15.5 L 21,21");
        public static Geometry GeoFolder()       => Geometry.Parse("M 3,6 L 9,6 L 11,9 L 21,9 L 21,19 L 3,19 Z");
        /// <summary>
        /// The same outline as GeoFolder with a cross added, centered at (12,14).
        /// </summary>
        public static Geometry GeoFolderCfg()    => Geometry.Parse("M 3,6 L 9,6 L 11,9 L 21,9 L 21,19 L 3,19 Z M 12,11.5 L 12,16.5 M 9.5,14 L 14.5,14");
        public static Geometry GeoAbrir()        => Geometry.Parse("M 13,5 L 19,5 L 19,11 M 19,5 L 10,14 M 16,13 L 16,19 L 5,19 L 5,8 L 11,8");
        public static Geometry GeoPlus()         => Geometry.Parse("M 12,5 L 12,19 M 5,12 L 19,12");
        public static Geometry GeoCheck()        => Geometry.Parse("M 5,12.5 L 10,17.5 L 19,6.5");
        /// <summary>
        /// GeoUpload and GeoDownload share the shaft and the tray and differ only in which end of
        /// the shaft the arrowhead sits.
        /// </summary>
        public static Geometry GeoUpload()      => Geometry.Parse("M 12,4 L 12,15 M 7.5,8.5 L 12,4 L 16.5,8.5 M 4,16 L 4,20 L 20,20 L 20,16");
        public static Geometry GeoDownload()    => Geometry.Parse("M 12,4 L 12,15 M 7.5,10.5 L 12,15 L 16.5,10.5 M 4,16 L 4,20 L 20,20 L 20,16");
        public static Geometry GeoSwap()        => Geometry.Parse("M 4,8 L 17,8 M 13.5,4.5 L 17,8 L 13.5,11.5 M 20,16 L 7,16 M 10.5,12.5 L 7,16 L 10.5,19.5");
        public static Geometry GeoLayers()      => Geometry.Parse("M 12,3 L 22,8 L 12,13 L 2,8 Z M 2,12 L 12,17 L 22,12 M 2,16 L 12,21 L 22,16");
        public static Geometry GeoLivros()      => Geometry.Parse("M 4,4 L 8,4 L 8,20 L 4,20 Z M 10,4 L 14,4 L 14,20 L 10,20 Z M 15.5,5 L 19.3,6 L 15.8,20 L 12,19 Z"); // 2 livros em pé
        /// <summary>
        /// A circle of radius 7 centered at (12,12) with four tick marks crossing its edge.
        /// </summary>
        public static Geometry GeoMira()        => Geometry.Parse("M 12,5 A 7,7 0 1 0 12,19 A 7,7 0 1 0 12,5 Z M 12,2 L 12,7 M 12,17 L 12,22 M 2,12 L 7,12 M 17,12 L 22,12"); // alvo — bisseção
        public static Geometry GeoLapis()       => Geometry.Parse("M 4,20 L 4.8,16 L 16,4.8 L 19.2,8 L 8,19.2 L 4,20 Z M 13.5,7.3 L 16.7,10.5"); // lápis (Caneta de desenho)
        public static Geometry GeoImagem()      => Geometry.Parse("M 3,5 L 21,5 L 21,19 L 3,19 Z M 3,15 L 8,10 L 12,14 L 16,10 L 21,15 M 15.5,8.5 A 1.2,1.2 0 1 0 15.5,10.9 A 1.2,1.2 0 1 0 15.5,8.5 Z"); // moldura+paisagem+sol
        public static Geometry GeoChevronBaixo() => Geometry.Parse("M 6,9.5 L 12,15.5 L 18,9.5"); // caret do ComboBox
    }
}
