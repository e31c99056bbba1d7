/*
 * Builds WPF pieces in code for the configuration page: themed headers, cards, buttons and
 * checkboxes whose control templates are parsed from XAML strings at run time, plus a chromeless
 * modal text prompt. Builders that depend on the theme read ArtemisTheme when they are called and
 * bake the resulting colours into the new control. The file also turns a rectangle picked on the
 * canvas into a Revit BoundingBoxXYZ, taking the Z range from the selected level and passing the
 * corners with the active view to RotacaoVista.Converter. Name patterns are filled by plain text
 * substitution, and a selection filter limits Revit picks to curve-based elements.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Artemis.FrontEnd.Shared;
using CV = global::CriarVistas;

namespace Artemis.FrontEnd.CriarVistas.Configuracao
{
    public partial class ConfiguracaoPage
    {
        // Converte o PickBox do canvas num BBox 3D da view ativa (ou da view de contexto).
        private BoundingBoxXYZ _BboxDePickBox(PickedBox picked)
        {
            // Z = elevacao do nivel selecionado; sem nivel selecionado, Z=0.
            double zEtapa = _nivel != null ? _nivel.Elevation : 0.0;
            // The view is read inside try/catch: if reading the document's ActiveView throws or
            // yields null, the page's stored _viewAtiva is used instead, so the conversion still
            // gets a view.
            View viewAtiva = null;
            try { viewAtiva = _doc.ActiveView ?? _viewAtiva; } catch { viewAtiva = _viewAtiva; }
            // The Z range is fixed at ten Revit internal length units above the level, so an
            // elevation of 3.0 gives a box from Z 3.0 to 13.0, while the plan corners come
            // straight from the picked box.
            var bb = CV.RotacaoVista.Converter(viewAtiva, picked.Min, picked.Max, zEtapa, zEtapa + 10.0);
            // Logging is wrapped separately, so a failure in diagnostics never stops the box from
            // being returned.
            try { CV.DiagVistas.Log("PickBox -> " + CV.RotacaoVista.Descrever(viewAtiva)); } catch { }
            return bb;
        }

        #region ----- HELPERS DE UI -----

        // Dialogo estilizado com campo de texto.
        private static string _InputDialog(string titulo, string placeholder)
        {
            // Builds a borderless modal prompt that returns the typed text when OK is clicked or
            // Enter triggers the default button, and null when it is closed by the close button,
            // Escape or any other way; an empty box returns an empty string, not null.
            var dlg = new Window
            {
                Title                 = titulo,
                Width                 = 420,
                SizeToContent         = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode            = ResizeMode.NoResize,
                WindowStyle           = WindowStyle.None,
                AllowsTransparency    = true,
                Background            = System.Windows.Media.Brushes.Transparent,
                ShowInTaskbar         = false,
                UseLayoutRounding     = true,
                SnapsToDevicePixels   = true
            };
            // Nitidez de texto.
            System.Windows.Media.TextOptions.SetTextFormattingMode(dlg, System.Windows.Media.TextFormattingMode.Display);
            System.Windows.Media.TextOptions.SetTextRenderingMode(dlg, System.Windows.Media.TextRenderingMode.ClearType);
            System.Windows.Media.RenderOptions.SetClearTypeHint(dlg, System.Windows.Media.ClearTypeHint.Enabled);

            // The transparent window plus the 16-pixel margin leaves room around the white card
            // for its drop shadow to render; WPF allows AllowsTransparency only with WindowStyle
            // None, which is why the window has no system chrome.
            var outer = new Border
            {
                Background = System.Windows.Media.Brushes.White,
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(16),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color       = System.Windows.Media.Color.FromRgb(30, 42, 68),
                    BlurRadius  = 22,
                    ShadowDepth = 4,
                    Direction   = 270,
                    Opacity     = 0.28
                }
            };
            // The inner border holds a two-row grid, header in row 0 and body in row 1, both sized
            // to content so the window height follows SizeToContent.
            var inner = new Border { Background = System.Windows.Media.Brushes.White, CornerRadius = new CornerRadius(10), ClipToBounds = true };
            outer.Child = inner;

            var grid = new System.Windows.Controls.Grid();
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });

            // The header is parsed from a XAML string with a horizontal two-stop gradient and
            // top-only rounded corners that match the card radius.
            var header = (Border)System.Windows.Markup.XamlReader.Parse(
                "<Border xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' CornerRadius='10,10,0,0' Height='46'>" +
                "<Border.Background><LinearGradientBrush StartPoint='0,0' EndPoint='1,0'>" +
                "<GradientStop Color='#19316B' Offset='0'/><GradientStop Color='#1E50A0' Offset='1'/>" +
                "</LinearGradientBrush></Border.Background></Border>");
            var hGrid = new System.Windows.Controls.Grid();
            // The title takes the star column and the close button the auto column, so the button
            // stays flush right however long the title is.
            hGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            hGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            var titleTB = new TextBlock { Text = titulo, FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20, 0, 0, 0) };
            System.Windows.Controls.Grid.SetColumn(titleTB, 0);
            hGrid.Children.Add(titleTB);

            var closeBtn = new Button
            {
                Content     = "✕", Width = 32, Height = 32,
                Margin      = new Thickness(0, 0, 8, 0),
                Background  = System.Windows.Media.Brushes.Transparent,
                Foreground  = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                FontSize    = 12, FontWeight = FontWeights.SemiBold,
                Cursor      = System.Windows.Input.Cursors.Hand
            };
            const string closeXaml =
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
                "<Border x:Name='bd' Background='{TemplateBinding Background}' CornerRadius='6'>" +
                "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
                "</Border>" +
                "<ControlTemplate.Triggers>" +
                "<Trigger Property='IsMouseOver' Value='True'>" +
                "<Setter TargetName='bd' Property='Background' Value='#33FFFFFF'/>" +
                "</Trigger></ControlTemplate.Triggers></ControlTemplate>";
            // The custom template replaces the default button chrome, so only the glyph shows,
            // with a translucent white background on hover.
            closeBtn.Template = (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse(closeXaml);
            closeBtn.Click += (_, __) => dlg.Close();
            System.Windows.Controls.Grid.SetColumn(closeBtn, 1);
            hGrid.Children.Add(closeBtn);
            header.Child = hGrid;
            // DragMove is valid only while the left button is down, hence the state check;
            // dragging the header moves the whole chromeless window.
            header.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) dlg.DragMove(); };
            System.Windows.Controls.Grid.SetRow(header, 0);
            grid.Children.Add(header);

            var body = new StackPanel { Margin = new Thickness(24, 22, 24, 20) };
            // The placeholder argument is shown as a grey caption above the input, not as hint
            // text inside it.
            body.Children.Add(new TextBlock
            {
                Text       = placeholder,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 114, 128)),
                FontSize   = 11,
                Margin     = new Thickness(2, 0, 0, 8)
            });
            var tbBorder = new Border
            {
                BorderBrush     = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(216, 221, 230)),
                BorderThickness = new Thickness(1.3),
                CornerRadius    = new CornerRadius(7),
                Background      = System.Windows.Media.Brushes.White,
                Padding         = new Thickness(10, 8, 10, 8),
                Margin          = new Thickness(0, 0, 0, 18)
            };
            var tb = new TextBox
            {
                Text             = "",
                FontSize         = 13,
                BorderThickness  = new Thickness(0),
                Background       = System.Windows.Media.Brushes.Transparent,
                FontFamily       = new System.Windows.Media.FontFamily("Segoe UI")
            };
            tbBorder.Child = tb;
            // The TextBox's own border is zeroed and the surrounding Border acts as its visible
            // frame, so the focus handlers swap that frame's colour.
            tb.GotFocus  += (_, __) => tbBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 80, 160));
            tb.LostFocus += (_, __) => tbBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(216, 221, 230));
            body.Children.Add(tbBorder);

            var btn = _MakeButton("OK", 30, 80, 160);
            btn.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            btn.MinWidth = 110; btn.Padding = new Thickness(18, 8, 18, 8);
            // IsDefault makes Enter click OK, so pressing Enter returns the text exactly as a
            // mouse click would.
            btn.IsDefault = true;
            // resultado stays null unless the OK handler runs before the dialog closes; this is
            // what lets callers tell a cancel from an empty answer.
            string resultado = null;
            btn.Click += (_, __) => { resultado = tb.Text; dlg.Close(); };
            body.Children.Add(btn);
            System.Windows.Controls.Grid.SetRow(body, 1);
            grid.Children.Add(body);

            inner.Child = grid;
            dlg.Content = outer;

            // Escape closes without touching resultado, which therefore remains null.
            dlg.KeyDown += (_, e) => { if (e.Key == Key.Escape) dlg.Close(); };
            // Focus is set on Loaded because the TextBox cannot take keyboard focus before the
            // window is shown.
            dlg.Loaded  += (_, __) => { tb.Focus(); tb.SelectAll(); };

            try {
                // When no owner is set, the process main window handle becomes the native owner,
                // so the modal prompt stays above the host application; any interop failure is
                // swallowed and the dialog opens unowned.
                var _wih = new System.Windows.Interop.WindowInteropHelper(dlg);
                if (dlg.Owner == null && _wih.Owner == System.IntPtr.Zero) _wih.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            } catch { }
            // ShowDialog blocks until the window closes, so resultado holds its final value when
            // it is returned.
            dlg.ShowDialog();
            return resultado;
        }

        /// <summary>
        /// Overload chain: this one discards the title block and the next passes no accessory, so
        /// every call ends in the full version below.
        /// </summary>
        private static Border _MakeHeader(string texto, string icone, byte r, byte g, byte b)
            => _MakeHeader(texto, icone, r, g, b, out _);

        private static Border _MakeHeader(string texto, string icone, byte r, byte g, byte b, out TextBlock titleBlock)
            => _MakeHeader(texto, icone, r, g, b, out titleBlock, null);

        private static Border _MakeHeader(string texto, string icone, byte r, byte g, byte b, out TextBlock titleBlock, UIElement acessorio)
        {
            // The light theme keeps the given colour; the dark theme lifts each channel by 60,
            // capped at 255, so (30, 80, 160) becomes (90, 140, 220) and a channel of 220 becomes
            // 255.
            bool _claro = !ArtemisTheme.IsEscuro;
            byte _c(byte v) => _claro ? v : (byte)Math.Min(255, v + 60);
            byte ar = _c(r), ag = _c(g), ab = _c(b);
            // The icon tile uses the same colour at low alpha, 34 of 255 in light and 64 in dark,
            // while the glyph itself is drawn opaque.
            byte containerAlpha = (byte)(_claro ? 34 : 64);
            var border = new Border
            {
                Background      = ArtemisTheme.FundoCardBrush,
                BorderBrush     = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
                CornerRadius    = new CornerRadius(10, 10, 0, 0),
                Padding         = new Thickness(14, 10, 14, 10)
            };
            var h = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            var container = new Border
            {
                Width        = 28, Height = 28,
                Background   = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(containerAlpha, ar, ag, ab)),
                CornerRadius = new CornerRadius(7),
                Margin       = new Thickness(0, 0, 10, 0)
            };
            container.Child = new TextBlock
            {
                Text                = icone,
                FontSize            = 14,
                Foreground          = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(ar, ag, ab)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment   = System.Windows.VerticalAlignment.Center
            };

            // The title block is returned through the out parameter, giving callers a direct
            // reference for changing the header text afterwards.
            titleBlock = new TextBlock
            {
                Text              = texto,
                FontSize          = 13,
                FontWeight        = FontWeights.SemiBold,
                Foreground        = ArtemisTheme.TextoTituloBrush,
                VerticalAlignment = VerticalAlignment.Center
            };

            h.Children.Add(container);
            h.Children.Add(titleBlock);

            // Sem acessorio: header simples.
            if (acessorio == null) { border.Child = h; return border; }

            // Com acessorio: mesma linha, o acessorio colado a DIREITA e o grupo
            // icone+titulo no espaco restante da linha.
            var linha = new System.Windows.Controls.Grid();
            // A star column holds the icon and title and an auto column holds the accessory, so
            // the accessory sits at the right edge at its own width.
            linha.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            linha.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            System.Windows.Controls.Grid.SetColumn(h, 0);
            linha.Children.Add(h);
            System.Windows.Controls.Grid.SetColumn(acessorio, 1);
            ((FrameworkElement)acessorio).VerticalAlignment = VerticalAlignment.Center;
            linha.Children.Add(acessorio);
            border.Child = linha;
            return border;
        }

        /// <summary>
        /// The filled and outlined variants share one builder and differ only in the outlined flag.
        /// </summary>
        private static Button _MakeButton(string content, byte r, byte g, byte b, string icone = null)
            => _MakeButtonCore(content, r, g, b, outlined: false, icone: icone);

        private static Button _MakeButtonOutline(string content, byte r, byte g, byte b, string icone = null)
            => _MakeButtonCore(content, r, g, b, outlined: true, icone: icone);

        // Outline com cor-TOKEN (fallback: BotaoPrimarioBrush, depois SteelBlue).
        private static Button _MakeButtonOutline(string content, System.Windows.Media.Brush token, string icone)
        {
            // Colour fallback runs in order: the token's colour if it is a SolidColorBrush, then
            // the theme's primary button colour if that is solid, then SteelBlue. Gradients or
            // null fall through, and only RGB is passed on, so any alpha is dropped.
            var col = (token as System.Windows.Media.SolidColorBrush)?.Color
                   ?? (ArtemisTheme.BotaoPrimarioBrush as System.Windows.Media.SolidColorBrush)?.Color
                   ?? System.Windows.Media.Colors.SteelBlue;
            return _MakeButtonCore(content, col.R, col.G, col.B, outlined: true, icone: icone);
        }

        private static Button _MakeButtonCore(string content, byte r, byte g, byte b, bool outlined, string icone = null)
        {
            // Every colour becomes a XAML hex string, so (30, 80, 160) gives #1E50A0; filled
            // buttons use it as the background with white text, and outlined ones use it for text
            // and border over a transparent background.
            string hex  = $"#{r:X2}{g:X2}{b:X2}";
            var bg      = outlined ? "Transparent"  : hex;
            var fg      = outlined  ? hex           : "#FFFFFFFF";
            var border  = outlined  ? hex           : "Transparent";
            // On hover, the outlined variant prefixes alpha 0x26 (38 of 255, about 15%) to the
            // colour, as in #261E50A0, giving a faint tint; the filled variant keeps its colour
            // and dims the border to 0.88 opacity instead.
            var hoverBg = outlined  ? $"#26{r:X2}{g:X2}{b:X2}" : hex;
            var hoverOp = outlined  ? "1.0" : "0.88";
            var btn = new Button
            {
                FontSize        = 11.5,
                FontFamily      = new System.Windows.Media.FontFamily("Segoe UI"),
                FontWeight      = FontWeights.SemiBold,
                Padding         = new Thickness(13, 8, 13, 9),
                Background      = (System.Windows.Media.SolidColorBrush)new
                                    System.Windows.Media.BrushConverter().ConvertFromString(bg),
                Foreground      = (System.Windows.Media.SolidColorBrush)new
                                    System.Windows.Media.BrushConverter().ConvertFromString(fg),
                BorderThickness = new Thickness(0),
                Cursor          = System.Windows.Input.Cursors.Hand
            };
            // Without an icon the content is plain text; with one, icone is parsed as path
            // geometry markup, so a malformed string throws here.
            if (string.IsNullOrEmpty(icone))
            {
                btn.Content = content;
            }
            else
            {
                var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                // The icon is stroked in the foreground colour and left unstretched at 16 by 16,
                // so its path coordinates are drawn exactly as given.
                sp.Children.Add(new System.Windows.Shapes.Path
                {
                    Data                = System.Windows.Media.Geometry.Parse(icone),
                    Stroke              = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(fg),
                    StrokeThickness     = 1.4,
                    Fill                = System.Windows.Media.Brushes.Transparent,
                    StrokeStartLineCap  = System.Windows.Media.PenLineCap.Round,
                    StrokeEndLineCap    = System.Windows.Media.PenLineCap.Round,
                    StrokeLineJoin      = System.Windows.Media.PenLineJoin.Round,
                    Stretch             = System.Windows.Media.Stretch.None,
                    Width               = 16,
                    Height              = 16,
                    Margin              = new Thickness(0, 0, 7, 0),
                    VerticalAlignment   = VerticalAlignment.Center
                });
                sp.Children.Add(new TextBlock { Text = content, VerticalAlignment = VerticalAlignment.Center });
                btn.Content = sp;
            }
            // The template is built on each call because the border brush, border thickness, hover
            // colour and hover opacity are baked in as literals, while Background and Padding stay
            // bound to the button so later changes to them still show. Doubled braces in the
            // interpolated string produce the single braces that TemplateBinding needs.
            string btnXaml =
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
                $"<Border x:Name='bd' Background='{{TemplateBinding Background}}' " +
                $"BorderBrush='{border}' BorderThickness='{(outlined ? "1.3" : "0")}' CornerRadius='9' Padding='{{TemplateBinding Padding}}'>" +
                "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
                "</Border>" +
                "<ControlTemplate.Triggers>" +
                $"<Trigger Property='IsMouseOver' Value='True'>" +
                $"<Setter TargetName='bd' Property='Background' Value='{hoverBg}'/>" +
                $"<Setter TargetName='bd' Property='Opacity' Value='{hoverOp}'/>" +
                "</Trigger>" +
                "<Trigger Property='IsEnabled' Value='False'>" +
                "<Setter TargetName='bd' Property='Opacity' Value='0.4'/>" +
                "</Trigger>" +
                "</ControlTemplate.Triggers>" +
                "</ControlTemplate>";
            // In both variants, a disabled button renders at 0.4 opacity through the IsEnabled
            // trigger.
            btn.Template = (System.Windows.Controls.ControlTemplate)
                System.Windows.Markup.XamlReader.Parse(btnXaml);
            return btn;
        }

        private static Border _MakeCard()
        {
            // Cards share the theme's card background and border brushes; ClipToBounds clips
            // children to the card's layout rectangle, and layout rounding with pixel snapping
            // keeps the 1-pixel edge sharp.
            var b = new Border
            {
                Background      = ArtemisTheme.FundoCardBrush,
                BorderBrush     = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(10),
                ClipToBounds        = true,
                UseLayoutRounding   = true,
                SnapsToDevicePixels = true
            };
            return b;
        }

        // Cor do rodapé de cada card: um tint claro diferente por card;
        // no Escuro, um único tom escuro para todos.
        private static System.Windows.Media.Brush _FooterBg(bool areasTint = false, bool subsTint = false, bool detsTint = false)
            => ArtemisTheme.IsEscuro ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 25, 52)) :
               detsTint              ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(250, 247, 254)) :
               subsTint              ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 249, 253)) :
                                       new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 247, 251));
        #endregion

        #region Page1 - RODAPE -------------------------------------

        // CheckBox quadrado com template próprio (fundo preenchido quando checked,
        // borda neutra quando off, borda de destaque no hover).
        internal static CheckBox _MakeCheckBox(bool initial)
        {
            // Colours are picked once from the current theme and written into the template string,
            // so a checkbox keeps the colours of the theme in force when it was created.
            bool escuro = ArtemisTheme.IsEscuro;
            string bgOff     = escuro ? "#1E2540" : "#FFFFFF";
            string borderOff = escuro ? "#3A4466" : "#B8C2D4";
            string checkedBg = escuro ? "#8F65FF" : "#1E50A0";
            string hoverBrd  = escuro ? "#A889FF" : "#3A6FD0";
            var cb = new CheckBox
            {
                IsChecked         = initial,
                VerticalAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(0, 0, 4, 0),
                Cursor            = System.Windows.Input.Cursors.Hand,
                Background        = System.Windows.Media.Brushes.Transparent,
                BorderThickness   = new Thickness(0),
                FontFamily        = new System.Windows.Media.FontFamily("Segoe UI")
            };
            // The check mark Path starts collapsed and only the IsChecked=True trigger shows it,
            // so the unchecked and indeterminate (null) states look the same. The hover trigger
            // comes after the checked one, and when both set BorderBrush WPF applies the later
            // trigger, so a checked box under the mouse shows the hover border.
            string xaml =
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='CheckBox'>" +
                "<StackPanel Orientation='Horizontal' Background='Transparent'>" +
                $"<Border x:Name='bd' Width='17' Height='17' CornerRadius='4'" +
                $"        Background='{bgOff}'" +
                $"        BorderBrush='{borderOff}' BorderThickness='1.3'" +
                "        SnapsToDevicePixels='True' UseLayoutRounding='True'" +
                "        VerticalAlignment='Center'>" +
                "<Path x:Name='chk' Width='11' Height='11'" +
                "      HorizontalAlignment='Center' VerticalAlignment='Center'" +
                "      Stretch='Uniform' Stroke='White' StrokeThickness='2'" +
                "      StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round'" +
                "      Data='M1.5,5 L4.5,8.5 L10,2' Visibility='Collapsed'/>" +
                "</Border>" +
                "<ContentPresenter VerticalAlignment='Center' Margin='0'/>" +
                "</StackPanel>" +
                "<ControlTemplate.Triggers>" +
                "<Trigger Property='IsChecked' Value='True'>" +
                $"<Setter TargetName='bd' Property='Background' Value='{checkedBg}'/>" +
                $"<Setter TargetName='bd' Property='BorderBrush' Value='{checkedBg}'/>" +
                "<Setter TargetName='chk' Property='Visibility' Value='Visible'/>" +
                "</Trigger>" +
                "<Trigger Property='IsMouseOver' Value='True'>" +
                $"<Setter TargetName='bd' Property='BorderBrush' Value='{hoverBrd}'/>" +
                "</Trigger>" +
                "</ControlTemplate.Triggers>" +
                "</ControlTemplate>";
            // The ContentPresenter in the template still shows any Content given to the checkbox
            // beside the square.
            cb.Template = (System.Windows.Controls.ControlTemplate)
                System.Windows.Markup.XamlReader.Parse(xaml);
            return cb;
        }

        #endregion

        #region Page5 - NIVEIS -----
        private static readonly int[] Escalas = { 20, 25, 50, 75, 100, 200, 500 };
        #endregion

        #region Page6,7,8 - CRUD LINEAR ----
        /// <summary>
        /// A bare object has no value equality, so this instance works as a unique marker that only
        /// a reference comparison with this same field can match.
        /// </summary>
        internal static readonly object TAG_ACAO_DA_LINHA = new object();

        // Substitui os marcadores {area}, {subarea}, {ambiente} e {detalhe} do padrão.
        internal static string AplicarPadrao(string pattern, string a, string s = "", string d = "")
            => (pattern ?? "")
                .Replace("{area}",      a ?? "")
                .Replace("{subarea}",   s ?? "")
                .Replace("{ambiente}",  s ?? "")
                .Replace("{detalhe}",   d ?? "");

        // Ações de uma lista de CRUD: adicionar, editar e remover (estas recebem o texto da linha).
        internal sealed class DisciplinaAcoes
        {
            /// <summary>
            /// These are plain public fields, none of them assigned here: Adicionar takes no
            /// argument, while Editar and Remover receive the text of the row they act on.
            /// </summary>
            public System.Action Adicionar;
            public System.Action<string> Editar;
            public System.Action<string> Remover;
        }

        /// <summary>
        /// Revit's pick methods consult an ISelectionFilter; this one accepts elements that have a
        /// curve location or are CurveElement instances.
        /// </summary>
        private class _FiltroComCurva : ISelectionFilter
        {
            /// <summary>
            /// Null elements are rejected, and any exception while reading Location rejects the
            /// element instead of aborting the pick.
            /// </summary>
            public bool AllowElement(Element e)
            { try { return e != null && (e.Location is LocationCurve || e is CurveElement); }
              catch { return false; } }
            /// <summary>
            /// Returning false for every reference refuses sub-element picks such as faces or
            /// edges, leaving only the whole elements that pass AllowElement.
            /// </summary>
            public bool AllowReference(Reference r, XYZ p) => false;
        }

        #endregion
    }
}
