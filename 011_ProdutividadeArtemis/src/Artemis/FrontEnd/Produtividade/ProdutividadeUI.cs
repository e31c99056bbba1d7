/*
 * Static helpers that build the themed look of a borderless WPF window. ConfigurarJanela sets the
 * window's size, style, text rendering and font, and merges a parsed resource dictionary.
 * MontarChrome then replaces the window content with a rounded, shadowed surface and returns the
 * inner grid. MontarHeader builds a title bar with drag and window buttons, which the caller must
 * place into that grid. The remaining factories create buttons, cards, labels and inputs. Every
 * palette method reads ArtemisTheme.IsEscuro at call time, so a control keeps the colors of the
 * theme that was active when it was built.
 */
using System;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using MediaBrush = System.Windows.Media.Brush; // evita ambiguidade com System.Drawing.Brush
using MediaBrushes = System.Windows.Media.Brushes;

namespace Artemis.FrontEnd.Produtividade
{
    /// <summary>
    /// Paleta e helpers de UI 100% nativos WPF (tema claro/escuro do RaltaTix).
    /// </summary>
    public static class ProdutividadeUI
    {
        /// <summary>
        /// Parses a color string through WPF's ColorConverter. A string it cannot parse makes the
        /// call throw instead of returning a fallback color.
        /// </summary>
        public static Color _Hex(string h)
            => (Color)ColorConverter.ConvertFromString(h);
        /// <summary>
        /// Builds a brand-new brush on every call. Callers therefore never share one brush instance
        /// and can change their own brush without affecting other controls.
        /// </summary>
        public static SolidColorBrush _Br(string h)
            => new SolidColorBrush(_Hex(h));

        // ===== Paleta (adaptativa por tema) =====
        public static SolidColorBrush BgJanela()    => Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? _Br("#0F0F12") : _Br("#FFFFFF");
        /// <summary>
        /// Like BgJanela, each of these picks the dark or light hex from IsEscuro and returns a
        /// fresh brush. Switching the theme later does not recolor controls that already hold the
        /// returned brush.
        /// </summary>
        public static SolidColorBrush BgCard()      => Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? _Br("#16161A") : _Br("#FFFFFF");
        public static SolidColorBrush BgSidebar()   => Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? _Br("#16161A") : _Br("#F8F9FB");
        public static SolidColorBrush Borda()       => Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? _Br("#26262C") : _Br("#E5E7EB");
        public static SolidColorBrush BordaForte()  => Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? _Br("#2E2E36") : _Br("#D1D5DB");
        public static SolidColorBrush Texto()       => Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? _Br("#E8EAF2") : _Br("#1F2937");
        public static SolidColorBrush TextoDica()   => Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? _Br("#9AA0B0") : _Br("#6B7280");

        // Acentos mantidos
        public static SolidColorBrush AzulPrim()    => _Br("#3B82F6");
        public static SolidColorBrush AzulHover()   => _Br("#2563EB");
        public static SolidColorBrush Verde()       => _Br("#28A050");
        public static SolidColorBrush VerdeHover()  => _Br("#1F8A40");
        public static SolidColorBrush Ambar()       => _Br("#C87820");
        public static SolidColorBrush Roxo()        => _Br("#7355C8");
        /// <summary>
        /// Unlike its accent neighbours, this subtle purple background does depend on the theme.
        /// </summary>
        public static SolidColorBrush RoxoSubtle()  => Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? _Br("#241B33") : _Br("#F5F3FA");

        /// <summary>Configura a janela sem bordas e com fundo transparente.</summary>
        public static void ConfigurarJanela(Window w, string titulo, double largura, double altura)
        {
            // Every window title gets the same product prefix before the caller's title.
            w.Title = $"RaltaTix - {titulo}";
            w.Width = largura;
            w.Height = altura;
            // These minimums are fixed and do not depend on the requested size. For example, a
            // largura of 800 still yields a window at least 980 wide, because WPF clamps Width to
            // MinWidth.
            w.MinWidth = 980;
            w.MinHeight = 640;
            w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // WindowStyle None together with AllowsTransparency lets the rounded chrome and its
            // shadow show over the desktop. WPF only accepts AllowsTransparency before the window
            // is shown, so this method must run before Show.
            w.WindowStyle = WindowStyle.None;
            w.AllowsTransparency = true;
            w.Background = Brushes.Transparent;
            w.ResizeMode = ResizeMode.CanResize;

            // ClearType nativo
            TextOptions.SetTextFormattingMode(w, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(w, TextRenderingMode.ClearType);
            w.UseLayoutRounding = true;

            // DNA tipográfico Artemis: Inter quando existir no OS, fallback para Segoe UI Variable.
            w.FontFamily = new FontFamily("Inter, Segoe UI Variable Display, Segoe UI Variable, Segoe UI, Arial, sans-serif");

            // ==============================================================================
            // Carrega estilos de botão/combobox/etc — cobre TODAS as janelas.
            // ==============================================================================
            try
            {
                // Wraps the XAML from ArtemisStyles.AplicarTema(ResourcesXaml) in a
                // ResourceDictionary root that declares the default and x: namespaces. The
                // fragment must therefore consist of elements that are valid directly inside a
                // ResourceDictionary.
                var rd = (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(
                    "<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                    "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>" + Artemis.FrontEnd.Shared.ArtemisStyles.AplicarTema(Artemis.FrontEnd.Shared.ArtemisStyles.ResourcesXaml) + "</ResourceDictionary>"
                );
                // Because the dictionary is merged into the window's own resources, its styles
                // apply to controls in this window. A parse or cast failure is caught, and the
                // window keeps WPF's default styles.
                w.Resources.MergedDictionaries.Add(rd);
            }
            catch { /* falha silenciosa — janela continua funcional sem styles adicionais */ }
        }
        /// <summary>Monta a moldura da janela e retorna o painel interno principal.</summary>
        public static Grid MontarChrome(Window w)
        {
            // The 15-unit margin leaves transparent room around the surface so the 24-unit blur of
            // the drop shadow is not cut off at the window edge.
            var shell = new Grid { Margin = new Thickness(15) };
            // Setting Content discards whatever the window held before. Build the chrome first,
            // then add content to the returned grid.
            w.Content = shell;
            var surface = new Border
            {
                Background = BgJanela(),
                CornerRadius = new CornerRadius(14),
                BorderBrush = Borda(),
                BorderThickness = new Thickness(1),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Color.FromRgb(0, 0, 0),
                    BlurRadius = 24,
                    ShadowDepth = 0,
                    Opacity = 0.32
                }
            };
            shell.Children.Add(surface);

            // ClipToBounds alone clips to a square rectangle, which would let child content poke
            // past the rounded corners.
            var inner = new Grid { ClipToBounds = true };
            inner.SizeChanged += (s, e) =>
            {
                // Rebuilds the clip as a rounded rectangle with radius 14, matching the surface
                // CornerRadius, at the grid's current actual size. It runs on every resize because
                // the geometry has fixed dimensions. For example, a 900x600 grid gets
                // Rect(0,0,900,600).
                try { inner.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, inner.ActualWidth, inner.ActualHeight), 14, 14); } catch { }
            };
            surface.Child = inner;
            // Callers add their layout to this grid; the surface border and the shell grid stay as
            // the frame.
            return inner;
        }

        /// <summary>
        /// Header padrão: título à esquerda, controles de janela à direita, e arrastar a janela pelo header.
        /// </summary>
        public static Border MontarHeader(Window w, string titulo, string subtitulo)
        {
            // The bottom-only border draws a separator line between the header and the content
            // below it.
            var header = new Border
            {
                Background = BgSidebar(),
                BorderBrush = Borda(),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(22, 16, 14, 16)
            };
            var g = new Grid();
            // Star width gives the title all the leftover space, and Auto width lets the window
            // buttons take only what they need on the right.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.Child = g;

            var esq = new StackPanel { Orientation = Orientation.Vertical };
            Grid.SetColumn(esq, 0);
            var t = new TextBlock
            {
                Text = titulo,
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                Foreground = Texto()
            };
            esq.Children.Add(t);
            // A null or empty subtitle adds no second line, so the title block stays a single row.
            if (!string.IsNullOrEmpty(subtitulo))
            {
                var s = new TextBlock
                {
                    Text = subtitulo,
                    FontSize = 11,
                    Margin = new Thickness(0, 2, 0, 0),
                    Foreground = TextoDica()
                };
                esq.Children.Add(s);
            }
            g.Children.Add(esq);

            var dir = new StackPanel { Orientation = Orientation.Horizontal };
            Grid.SetColumn(dir, 1);
            // The buttons are added left to right as minimize, maximize/restore toggle, and close.
            // Only close gets the red hover.
            dir.Children.Add(BotaoTitulo("—", () => w.WindowState = WindowState.Minimized));
            dir.Children.Add(BotaoTitulo("☐", () => w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized));
            dir.Children.Add(BotaoTitulo("✕", () => w.Close(), fechar: true));
            g.Children.Add(dir);

            // Arrastar pela área do título
            header.MouseLeftButtonDown += (s, e) =>
            {
                // A single click starts a native drag, and a double click toggles between
                // maximized and normal. DragMove throws when the left button is no longer pressed,
                // which is why it is wrapped. Clicks on the title buttons never reach this
                // handler, because Button marks MouseLeftButtonDown as handled.
                if (e.ClickCount == 1)
                {
                    try { w.DragMove(); } catch { }
                }
                else if (e.ClickCount == 2)
                {
                    w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                }
            };

            // The header is returned without being attached; the caller decides where it sits in
            // the chrome grid.
            return header;
        }

        /// <summary>Botão de controle na barra de título com hover custom (vermelho pra fechar).</summary>
        public static Button BotaoTitulo(string glifo, System.Action acao, bool fechar = false)
        {
            var b = new Button
            {
                Content = glifo,
                Width = 34,
                Height = 26,
                Margin = new Thickness(2, 0, 0, 0),
                Background = MediaBrushes.Transparent,
                Foreground = TextoDica(),
                FontSize = 13,
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(0)
            };
            try
            {
                // The custom template is a single rounded Border bound to Background. This is what
                // makes the hover colors set below visible instead of WPF's default button chrome.
                // If parsing fails, the button keeps the default template.
                b.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                    "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>" +
                      "<Border Background='{TemplateBinding Background}' CornerRadius='6' SnapsToDevicePixels='True'>" +
                        "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
                      "</Border></ControlTemplate>");
            }
            catch { }
            b.MouseEnter += (s, e) =>
            {
                // The close button turns red with white text on hover. The others get a
                // theme-dependent grey with normal text color.
                b.Background = fechar ? _Br("#E81123") : (Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? _Br("#26262C") : _Br("#E5E7EB"));
                b.Foreground = fechar ? System.Windows.Media.Brushes.White : Texto();
            };
            b.MouseLeave += (s, e) =>
            {
                // Leaving always resets to a transparent background and hint-colored text,
                // whatever the colors were before the hover.
                b.Background = MediaBrushes.Transparent;
                b.Foreground = TextoDica();
            };
            // The null-conditional call makes a null action a no-op, and any exception the action
            // throws is swallowed inside the click handler.
            b.Click += (s, e) => { try { acao?.Invoke(); } catch { } };
            return b;
        }

        // =====================================================================
        // Cria Button WPF já estilizado (hover, cores Artemis)
        // =====================================================================
        public static Button BotaoPrimario(string texto, double largura = 140)
        {
            // Uses the shared cached template, so the Background set here and the hover brushes
            // from EstilizarBotao are what the rounded border paints.
            var b = new Button
            {
                Content = texto,
                Width = largura,
                Height = 36,
                Background = AzulPrim(),
                Foreground = System.Windows.Media.Brushes.White,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(0),
                Margin = new Thickness(8, 0, 0, 0),
                Template = _BtnTpl()
            };
            // Passes the same AzulPrim color used for Background as the resting brush, so mouse
            // leave restores the initial look.
            EstilizarBotao(b, AzulPrim(), AzulHover());
            return b;
        }

        /// <summary>
        /// Same construction as BotaoPrimario, with green as the resting and hover colors.
        /// </summary>
        public static Button BotaoVerde(string texto, double largura = 140)
        {
            var b = new Button
            {
                Content = texto,
                Width = largura,
                Height = 36,
                Background = Verde(),
                Foreground = System.Windows.Media.Brushes.White,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(0),
                Margin = new Thickness(8, 0, 0, 0),
                Template = _BtnTpl()
            };
            EstilizarBotao(b, Verde(), VerdeHover());
            return b;
        }

        /// <summary>
        /// Outlined variant: a card-colored fill with a visible border, themed text, and a smaller
        /// default width.
        /// </summary>
        public static Button BotaoSecundario(string texto, double largura = 120)
        {
            var b = new Button
            {
                Content = texto,
                Width = largura,
                Height = 36,
                Background = BgCard(),
                Foreground = Texto(),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderBrush = BordaForte(),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(8, 0, 0, 0),
                Template = _BtnTpl()
            };
            // The original brush is captured once at creation, so mouse leave restores the
            // creation-time theme color even if the theme has changed since.
            var bgOrig = b.Background;
            b.MouseEnter += (s, e) => { b.Background = Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? _Br("#1F1F26") : _Br("#F3F4F6"); };
            b.MouseLeave += (s, e) => { b.Background = bgOrig; };
            return b;
        }

        /// <summary>
        /// Only Background is swapped. Each call adds new handlers without removing old ones, so
        /// calling it twice on one button runs both pairs in order, and the brush from the later
        /// call is the one that stays.
        /// </summary>
        public static void EstilizarBotao(Button b, SolidColorBrush normal, SolidColorBrush hover)
        {
            b.MouseEnter += (s, e) => { b.Background = hover; };
            b.MouseLeave += (s, e) => { b.Background = normal; };
        }

        // ===== Template compartilhado dos botões =====
        private static System.Windows.Controls.ControlTemplate? _btnTpl;
        /// <summary>
        /// Lazily parses one ControlTemplate and reuses it for all primary, green and secondary
        /// buttons.
        /// </summary>
        private static System.Windows.Controls.ControlTemplate _BtnTpl()
        {
            // Unlike the title-bar template, a parse failure here is not caught: it reaches the
            // caller of the button factory, and _btnTpl stays null, so the next call parses again.
            if (_btnTpl != null) return _btnTpl;
            _btnTpl = (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                @"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>
                    <Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='8' SnapsToDevicePixels='True'>
                        <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
                    </Border>
                </ControlTemplate>");
            return _btnTpl;
        }

        // =====================================================================
        // Card (painel interno estilizado)
        // =====================================================================
        public static Border Card(double padding = 16)
        {
            // The 12-unit bottom margin spaces out cards stacked vertically in a panel without
            // extra spacer elements.
            return new Border
            {
                Background = BgCard(),
                BorderBrush = Borda(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(padding),
                Margin = new Thickness(0, 0, 0, 12)
            };
        }

        /// <summary>
        /// Section heading: semibold main text color, with a 10-unit gap before the content under
        /// it.
        /// </summary>
        public static TextBlock TituloSecao(string txt)
        {
            return new TextBlock
            {
                Text = txt,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = Texto(),
                Margin = new Thickness(0, 0, 0, 10)
            };
        }

        /// <summary>
        /// Small hint-colored caption with a 4-unit gap, meant to sit directly above an input.
        /// </summary>
        public static TextBlock Label(string txt)
        {
            return new TextBlock
            {
                Text = txt,
                FontSize = 11,
                Foreground = TextoDica(),
                Margin = new Thickness(0, 0, 0, 4)
            };
        }

        /// <summary>ComboBox estilizado vestindo o tema Artemis.</summary>
        public static ComboBox ComboBoxModerno()
        {
            // Sets only colors and sizing; the rest of the look comes from whatever styles
            // ConfigurarJanela merged into the window.
            return new ComboBox
            {
                Height = 30,
                FontSize = 12,
                Padding = new Thickness(6, 4, 6, 4),
                BorderBrush = Borda(),
                Background = BgCard(),
                Foreground = Texto()
            };
        }

        /// <summary>TextBox moderno com borda Artemis.</summary>
        public static TextBox TextBoxModerno(string textoInicial = "")
        {
            // A null textoInicial becomes an empty string, so Text is never set to null here.
            return new TextBox
            {
                Height = 30,
                FontSize = 12,
                Text = textoInicial ?? "",
                Padding = new Thickness(6, 4, 6, 4),
                BorderBrush = Borda(),
                Background = BgCard(),
                Foreground = Texto()
            };
        }

        /// <summary>
        /// Reuses TextBoxModerno with the same null handling and changes only the alignment.
        /// </summary>
        public static TextBox TextBoxNumerico(string textoInicial = "")
        {
            var tb = TextBoxModerno(textoInicial);
            // Right alignment keeps numbers lined up by their last digit when several boxes are
            // stacked.
            tb.TextAlignment = TextAlignment.Right;
            return tb;
        }
    }
}
