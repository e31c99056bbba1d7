/*
 * Builds a borderless dialog window entirely in code that asks for an environment name and reports
 * it back through Nome, with Orientacao set to "herdada". The constructor stores the plan angle
 * and calls _Montar, which sets up the transparent window shell and stacks the header, body and
 * footer built by _Cabecalho, _Corpo and _Rodape. Enter and the main button both call _Confirmar,
 * which accepts only non-blank text. Esc, the close glyph and Cancelar set Nome to null and close.
 * Option cards built by _Cartao share the dictionaries and the _escolha state that _Selecionar
 * restyles, and button and text box looks come from XAML templates parsed at run time.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace CriarVistas
{
    // ------------------------------------------------------------------------
    // NovaSubAreaWindow — "Novo Ambiente". Nome do ambiente, cabeçalho em
    // Segoe UI, fundo #F4F6FA, selos/caixa de texto com acento #1464BE.
    // Retorna Nome + Orientacao ("herdada"); Nome null quando cancelada.
    // ------------------------------------------------------------------------
    public class NovaSubAreaWindow : Window
    {
        /// <summary>
        /// Set only by _Confirmar, to the trimmed non-empty name. It stays null if the window
        /// closes any other way, and the cancel paths also set it to null explicitly before
        /// closing.
        /// </summary>
        public string Nome { get; private set; }

        public double AnguloGraus { get; private set; }

        /// <summary>
        /// Parses a hex color such as "#1464BE" into a SolidColorBrush and freezes it. A frozen
        /// brush is immutable, so the static instances below can be shared by every window and
        /// element.
        /// </summary>
        private static Brush Br(string hex)
        {
            var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
            b.Freeze();
            return b;
        }

        private static readonly Brush CNavy = Br("#0D1B3E");
        private static readonly Brush CAcc = Br("#1464BE");
        private static readonly Brush CAccSuv = Br("#E8F1FB");
        private static readonly Brush CFundo = Br("#F4F6FA");
        private static readonly Brush CBorda = Br("#DEE3EF");
        private static readonly Brush CTexto = Br("#242B3A");
        private static readonly Brush CSuave = Br("#6B748C");
        /// <summary>
        /// CFechaHover also serves as the error border that _Confirmar puts on the name box when
        /// the name is blank.
        /// </summary>
        private static readonly Brush CFechaHover = Br("#E81123");
        private static readonly Brush CFechaPress = Br("#B0000A");

        public string Orientacao { get; private set; } = "herdada";
        /// <summary>
        /// Key of the currently selected card. _Selecionar writes it, and the hover handlers in
        /// _Cartao read it so the selected card's accent border is not touched.
        /// </summary>
        private string _escolha = "herdada";
        /// <summary>
        /// The three lookups are filled together by _Cartao under the same key: the card border,
        /// its round selection ring and the check mark inside the ring. _Selecionar indexes _aneis
        /// and _checks with the keys of _cartoes, so every key must be present in all three.
        /// </summary>
        private readonly Dictionary<string, Border> _cartoes = new Dictionary<string, Border>();
        private readonly Dictionary<string, Border> _aneis = new Dictionary<string, Border>();
        private readonly Dictionary<string, UIElement> _checks = new Dictionary<string, UIElement>();
        private readonly double _anguloPlantaGraus;

        public NovaSubAreaWindow(double anguloPlantaGraus)
        {
            _anguloPlantaGraus = anguloPlantaGraus;
            // All controls are created here, so _txtNome already exists before Loaded or any key
            // handler can run.
            _Montar();
        }

        /// <summary>
        /// True when the plan rotation is at least 0.01 degrees in either direction, so smaller
        /// magnitudes count as unrotated: 0.004 gives false, and -0.5 gives true.
        /// </summary>
        private bool PlantaGirada => Math.Abs(_anguloPlantaGraus) >= 0.01;

        // ----- montagem ---------------------------------------------------
        private void _Montar()
        {
            Title = "Novo Ambiente";
            Width = 560;
            // Width is fixed at 560 while height follows the content, so anything added to the
            // body grows the window vertically.
            SizeToContent = System.Windows.SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // WPF allows AllowsTransparency only together with WindowStyle.None. With the
            // transparent background, these settings let the rounded, shadowed casca border act as
            // the visible window edge instead of a system frame.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI, Arial");
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
            UseLayoutRounding = true;

            // The 12-unit margin leaves transparent room around the border so the 24-unit blur of
            // the zero-depth shadow, which spreads evenly on all sides, is not cut off at the
            // window edge.
            var casca = new Border
            {
                Background = CFundo,
                CornerRadius = new CornerRadius(14),
                BorderBrush = CBorda,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(12),
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 24,
                    ShadowDepth = 0,
                    Opacity = 0.30
                }
            };
            Content = casca;

            var capa = new Grid();
            casca.Child = capa;
            // A Border does not clip its child to its CornerRadius, so the grid is clipped to a
            // rounded rectangle of radius 14, matching casca, whenever its size changes. Without
            // this, the white header and footer would paint square corners over the rounded frame.
            capa.SizeChanged += (s, e) =>
            {
                try { capa.Clip = new RectangleGeometry(new Rect(0, 0, capa.ActualWidth, capa.ActualHeight), 14, 14); }
                catch { }
            };

            var stack = new StackPanel();
            capa.Children.Add(stack);
            stack.Children.Add(_Cabecalho());
            stack.Children.Add(_Corpo());
            stack.Children.Add(_Rodape());

            // PreviewKeyDown tunnels through the window before the focused TextBox sees the key,
            // so Esc cancels and Enter confirms from anywhere in the dialog. Marking the key
            // handled stops the text box from also processing it.
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape) { Nome = null; Close(); e.Handled = true; return; }
                if (e.Key == Key.Enter) { _Confirmar(); e.Handled = true; }
            };
            // Focus sets logical focus and Keyboard.Focus moves keyboard input there, so typing
            // can start at once. Any exception is swallowed, and the window then simply opens
            // without the caret in the box.
            Loaded += (s, e) =>
            {
                try
                {
                    _txtNome.Focus();
                    Keyboard.Focus(_txtNome);
                }
                catch { }
            };
        }

        /// <summary>
        /// _txtNome is created in _Corpo and read by the Loaded handler and by _Confirmar;
        /// _txtAngulo is read by the card click handler for the "angulo" key.
        /// </summary>
        private TextBox _txtNome, _txtAngulo;

        private UIElement _Cabecalho()
        {
            var casca = new Border
            {
                Background = Brushes.White,
                Padding = new Thickness(24, 18, 18, 18),
                BorderBrush = CBorda, BorderThickness = new Thickness(0, 0, 0, 1),
                Cursor = Cursors.SizeAll
            };
            // With no system title bar, pressing the left button on the header drags the window.
            // DragMove throws when the left button is not actually down, and that exception is
            // swallowed.
            casca.MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };

            var grade = new Grid();
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // selo
            var icone = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 4,4 L 20,4 L 20,20 L 4,20 Z M 8,13 L 13,8 L 17,12 L 12,17 Z"),
                Stroke = CAcc, StrokeThickness = 1.6,
                Fill = Brushes.Transparent,
                StrokeLineJoin = PenLineJoin.Round,
                Stretch = Stretch.None,
                Width = 24, Height = 24,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            var selo = new Border
            {
                Background = CAccSuv,
                CornerRadius = new CornerRadius(11),
                Width = 42, Height = 42,
                Margin = new Thickness(0, 0, 15, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Child = icone
            };
            Grid.SetColumn(selo, 0);
            grade.Children.Add(selo);

            // títulos
            var textos = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            textos.Children.Add(new TextBlock
            {
                Text = "Novo Ambiente",
                Foreground = CNavy,
                FontSize = 17.5, FontWeight = FontWeights.SemiBold
            });
            textos.Children.Add(new TextBlock
            {
                Text = "O ambiente é o recorte que vira uma prancha de detalhamento.",
                Foreground = CSuave,
                FontSize = 12.5,
                Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap
            });
            Grid.SetColumn(textos, 1);
            grade.Children.Add(textos);

            // fechar
            var fecha = new Button
            {
                Width = 34, Height = 34,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Template = _TemplateBotao(8, "Transparent", "#E81123", "#B0000A"),
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                ToolTip = "Cancelar (Esc)",
                Content = new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse("M 2,2 L 10,10 M 10,2 L 2,10"),
                    Stroke = CSuave, StrokeThickness = 1.6,
                    Stretch = Stretch.None,
                    Width = 12, Height = 12,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    IsHitTestVisible = false
                }
            };
            // The template turns this button red on hover and darker red when pressed, so the X
            // stroke switches to white while the pointer is over it and back to the muted color on
            // leave. The path is not hit-testable, so these events are raised for the button
            // itself.
            fecha.MouseEnter += (s, e) => ((System.Windows.Shapes.Path)fecha.Content).Stroke = Brushes.White;
            fecha.MouseLeave += (s, e) => ((System.Windows.Shapes.Path)fecha.Content).Stroke = CSuave;
            // Closing through the X counts as a cancel: Nome is forced to null before Close.
            fecha.Click += (s, e) => { Nome = null; Close(); };
            Grid.SetColumn(fecha, 2);
            grade.Children.Add(fecha);

            casca.Child = grade;
            return casca;
        }

        private UIElement _Corpo()
        {
            var corpo = new StackPanel { Margin = new Thickness(24, 18, 24, 6) };

            corpo.Children.Add(_Rotulo("NOME DO AMBIENTE"));
            // Single-line input for the name. Its template rounds the corners and uses the accent
            // border while focused, and this BorderBrush is the one _Confirmar turns red on blank
            // input.
            _txtNome = new TextBox
            {
                FontSize = 13.5,
                Padding = new Thickness(10, 7, 10, 7),
                Background = Brushes.White,
                Foreground = CTexto,
                BorderBrush = CBorda,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 6, 0, 0),
                ToolTip = "Ex.: BWC Masculino, Área de Serviço",
                Template = _TemplateCaixaTexto()
            };
            corpo.Children.Add(_txtNome);

            return corpo;
        }

        private static TextBlock _Rotulo(string t)
        {
            return new TextBlock
            {
                Text = t, Foreground = CSuave, FontSize = 10.5,
                FontWeight = FontWeights.SemiBold
            };
        }

        // ----- cartão seletor (check + radio) -----------------------------
        private Border _Cartao(string chave, string titulo, string sub, UIElement extra)
        {
            // Builds a clickable option card: a round ring with a hidden check mark on the left,
            // and on the right a title, a wrapped subtitle and an optional extra element. The card
            // is registered under chave in _cartoes, _aneis and _checks. A repeated key overwrites
            // the earlier entries, so _Selecionar then restyles only the last card built with that
            // key.
            var casca = new Border
            {
                Background = Brushes.White,
                BorderBrush = CBorda, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 11),
                Cursor = Cursors.Hand
            };
            var grade = new Grid();
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var marca = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 3,7 L 6,10 L 11,4"),
                Stroke = Brushes.White, StrokeThickness = 1.8,
                Stretch = Stretch.None, Width = 14, Height = 14,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };
            var ecolha = new Border
            {
                Width = 18, Height = 18,
                CornerRadius = new CornerRadius(9),
                BorderBrush = CBorda, BorderThickness = new Thickness(1.5),
                Background = Brushes.Transparent,
                Margin = new Thickness(0, 1, 10, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Child = marca
            };
            Grid.SetColumn(ecolha, 0);
            grade.Children.Add(ecolha);

            var textos = new StackPanel();
            textos.Children.Add(new TextBlock
            {
                Text = titulo, Foreground = CTexto, FontSize = 13, FontWeight = FontWeights.SemiBold
            });
            textos.Children.Add(new TextBlock
            {
                Text = sub, Foreground = CSuave, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            });
            // extra sits under the subtitle inside the same card, so its mouse events bubble up to
            // the card's handler below.
            if (extra != null) textos.Children.Add(extra);
            Grid.SetColumn(textos, 1);
            grade.Children.Add(textos);

            casca.Child = grade;
            // A left click anywhere on the card selects it. For the "angulo" card, the angle box
            // also gets focus with its whole text selected. The event is marked handled unless its
            // original source is a TextBox.
            casca.MouseLeftButtonDown += (s, e) =>
            {
                _Selecionar(chave);
                if (chave == "angulo")
                {
                    try { _txtAngulo.Focus(); _txtAngulo.SelectAll(); } catch { }
                }
                if (!(e.OriginalSource is TextBox))
                    e.Handled = true;
            };
            // Hover previews the accent border only on unselected cards, so leaving the selected
            // card does not reset the styling _Selecionar gave it.
            casca.MouseEnter += (s, e) => { if (_escolha != chave) casca.BorderBrush = CAcc; };
            casca.MouseLeave += (s, e) => { if (_escolha != chave) casca.BorderBrush = CBorda; };

            _cartoes[chave] = casca;
            _aneis[chave] = ecolha;
            _checks[chave] = marca;
            return casca;
        }

        private void _Selecionar(string chave)
        {
            // Keys that were never registered by _Cartao are ignored, leaving _escolha and all
            // card styling unchanged.
            if (!_cartoes.ContainsKey(chave)) return;
            _escolha = chave;
            // Every registered card is restyled in one pass, so afterwards exactly one card looks
            // selected. It gets a 2-unit accent border, a soft accent background, a filled
            // borderless ring and a visible check. The others revert to a 1-unit neutral border, a
            // white background, a hollow ring and a hidden check.
            foreach (var kv in _cartoes)
            {
                bool on = kv.Key == chave;
                kv.Value.BorderBrush = on ? CAcc : CBorda;
                kv.Value.BorderThickness = new Thickness(on ? 2 : 1);
                kv.Value.Background = on ? CAccSuv : Brushes.White;
                _aneis[kv.Key].Background = on ? CAcc : Brushes.Transparent;
                _aneis[kv.Key].BorderBrush = on ? CAcc : CBorda;
                _aneis[kv.Key].BorderThickness = new Thickness(on ? 0 : 1.5);
                _checks[kv.Key].Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        // ----- rodapé -----------------------------------------------------
        private UIElement _Rodape()
        {
            var casca = new Border
            {
                Background = Brushes.White,
                BorderBrush = CBorda, BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(24, 14, 24, 16)
            };
            var grade = new Grid();
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // dicas de teclado
            var dicas = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // Adds one keyboard hint: a small bordered badge with the key name, followed by a
            // muted caption. Calls append left to right, so Enter appears before Esc.
            Action<string, string> tecla = (t, leg) =>
            {
                dicas.Children.Add(new Border
                {
                    Background = CFundo, BorderBrush = CBorda, BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(7, 1, 7, 2), Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = t, FontSize = 10.5, Foreground = CTexto, FontWeight = FontWeights.SemiBold
                    }
                });
                dicas.Children.Add(new TextBlock { Text = leg, FontSize = 11, Foreground = CSuave, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) });
            };
            tecla("Enter", "Criar");
            tecla("Esc", "Cancelar");
            Grid.SetColumn(dicas, 0);
            grade.Children.Add(dicas);

            // This is the only template call that passes the optional border color, which gives
            // the secondary button a 1-unit outline. Its hover and pressed states shift to light
            // blue tints.
            var cancelar = new Button
            {
                Content = new TextBlock { Text = "Cancelar", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = CAcc },
                Background = Brushes.White, BorderBrush = CBorda, BorderThickness = new Thickness(1),
                Padding = new Thickness(18, 8, 18, 8), Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 10, 0),
                Template = _TemplateBotao(8, "#FFFFFF", "#E8F1FB", "#DCE6FA", "#DEE3EF")
            };
            // Same cancel behavior as the X button and the Esc key: Nome is null and the window
            // closes.
            cancelar.Click += (s, e) => { Nome = null; Close(); };
            Grid.SetColumn(cancelar, 1);
            grade.Children.Add(cancelar);

            // Primary action, with a white check icon beside its label on an accent background
            // that darkens on hover and darkens further when pressed.
            var principal = new Button
            {
                Content = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Children =
                    {
                        new System.Windows.Shapes.Path
                        {
                            Data = Geometry.Parse("M 2,8 L 6,12 L 14,3"),
                            Stroke = Brushes.White, StrokeThickness = 1.8,
                            Stretch = Stretch.None, Width = 16, Height = 16,
                            StrokeStartLineCap = PenLineCap.Round,
                            StrokeEndLineCap = PenLineCap.Round,
                            StrokeLineJoin = PenLineJoin.Round,
                            VerticalAlignment = System.Windows.VerticalAlignment.Center,
                            Margin = new Thickness(0, 0, 8, 0)
                        },
                        new TextBlock
                        {
                            Text = "Criar ambiente",
                            FontSize = 13, FontWeight = FontWeights.SemiBold,
                            Foreground = Brushes.White,
                            VerticalAlignment = System.Windows.VerticalAlignment.Center
                        }
                    }
                },
                Background = CAcc, BorderThickness = new Thickness(0),
                Padding = new Thickness(22, 8, 22, 8), Cursor = Cursors.Hand,
                Template = _TemplateBotao(8, "#1464BE", "#1256A6", "#0E4788")
            };
            // Same confirmation path as the Enter key handler.
            principal.Click += (s, e) => _Confirmar();
            Grid.SetColumn(principal, 2);
            grade.Children.Add(principal);

            casca.Child = grade;
            return casca;
        }

        /// <summary>
        /// Trims the text. If nothing remains, for example from an empty box or "   ", it refocuses
        /// the box, paints the border red and returns, leaving the window open and Nome unchanged.
        /// Otherwise, " Cozinha " becomes "Cozinha" in Nome, Orientacao is set to "herdada" and the
        /// window closes. The ?? "" lets a null Text count as blank.
        /// </summary>
        private void _Confirmar()
        {
            string n = (_txtNome.Text ?? "").Trim();
            if (n.Length == 0)
            {
                try { _txtNome.Focus(); } catch { }
                _txtNome.BorderBrush = CFechaHover;
                return;
            }
            Orientacao = "herdada";
            Nome = n;
            Close();
        }

        // ----- templates reutilizáveis -----------------------------------
        private static ControlTemplate _TemplateBotao(double raio, string fundo, string hover, string press, string borda = null)
        {
            // Builds a Button template as XAML text and parses it: a Border named bd with the
            // given background and corner radius, a 1-unit border only when borda is given, and
            // the button's Padding passed through to centered content. Color strings are inserted
            // verbatim as attribute values, so each must be something the XAML brush converter
            // accepts, such as "#1464BE" or "Transparent".
            string borderStr = borda != null ? $" BorderBrush='{borda}' BorderThickness='1'" : "";
            // The radius is formatted with the invariant culture, so 8.5 is written as "8.5" even
            // under a culture that uses a decimal comma. IsPressed is declared after IsMouseOver,
            // so while a hovered button is pressed, the later trigger's color wins.
            string xaml =
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
                "<Border x:Name='bd' Background='" + fundo + "' CornerRadius='" +
                raio.ToString(System.Globalization.CultureInfo.InvariantCulture) + "'" + borderStr + " Padding='{TemplateBinding Padding}'>" +
                "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
                "</Border><ControlTemplate.Triggers>" +
                "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Background' Value='" + hover + "'/></Trigger>" +
                "<Trigger Property='IsPressed' Value='True'><Setter TargetName='bd' Property='Background' Value='" + press + "'/></Trigger>" +
                "</ControlTemplate.Triggers></ControlTemplate>";
            // Each call parses a fresh template. XamlReader.Parse throws on malformed markup, for
            // example an invalid color string, and nothing here catches that exception.
            return (ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
        }

        private static ControlTemplate _TemplateCaixaTexto()
        {
            // TextBox template: a rounded Border takes its background, border and padding from the
            // control. The ScrollViewer must be named PART_ContentHost because TextBox hosts its
            // editable text there, and keyboard focus inside the box switches the border to the
            // accent color.
            const string xaml =
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='TextBox'>" +
                "<Border x:Name='bd' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' " +
                "BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='8' Padding='{TemplateBinding Padding}'>" +
                "<ScrollViewer x:Name='PART_ContentHost' VerticalAlignment='Center'/></Border>" +
                "<ControlTemplate.Triggers>" +
                "<Trigger Property='IsKeyboardFocusWithin' Value='True'>" +
                "<Setter TargetName='bd' Property='BorderBrush' Value='#1464BE'/></Trigger>" +
                "</ControlTemplate.Triggers></ControlTemplate>";
            return (ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
        }
    }
}
