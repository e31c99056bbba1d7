/*
 * Builds the WPF element tree for a splash screen about creating detail views. The constructor
 * picks a compact or a full layout once and builds it. Each layout stacks an animated logo,
 * titles, feature cards and a start button whose press invokes the callback given to the
 * constructor. Each also has a "don't show again" row that reads and writes a persisted flag under
 * a fixed key. Colours come from a static palette at the end of the class, icons are drawn from
 * path geometry or shapes, and callers get the finished tree through GetContent.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Artemis.FrontEnd.CriarVistas.Splash
{
    /// <summary>
    /// Holds a splash tree built once in the constructor; its only state is the start callback, the
    /// layout flag and the root element, and nothing rebuilds the tree afterwards.
    /// </summary>
    public class SplashPageCV
    {
        /// <summary>
        /// Start callback, which may be null: every button handler invokes it through the
        /// null-conditional operator, so a null callback makes the buttons do nothing. Handlers
        /// read this field when clicked, not when built.
        /// </summary>
        private readonly Action _onComecar;
        /// <summary>
        /// Layout flag read only by the constructor to choose a builder; showing the other layout
        /// requires a new instance.
        /// </summary>
        private readonly bool _isCompact;
        /// <summary>
        /// Root of the tree built by the constructor; every GetContent call hands out this same
        /// instance.
        /// </summary>
        private readonly UIElement _root;

        public SplashPageCV(Action onComecar, bool isCompact = false)
        {
            _onComecar = onComecar;
            _isCompact = isCompact;
            // True selects the single-column layout with three cards, the info note and a large
            // button. False selects the framed layout with four cards and a footer pinned to the
            // bottom.
            _root = _isCompact ? _BuildCompact() : _Build();
        }

        /// <summary>
        /// Returns the cached root rather than a new tree. A WPF element can have only one parent,
        /// so hosting the splash in two places at once needs two instances.
        /// </summary>
        public UIElement GetContent() => _root;

        // ------------------------------------------------------------------
        //  Versão COMPACTA (usada quando isCompact = true).
        // ------------------------------------------------------------------
        private UIElement _BuildCompact()
        {
            // Root of the compact layout. It is a Grid so the glow border and the content stack
            // share one cell and overlap, with the glow added first and therefore drawn behind.
            var content = new Grid
            {
                Background = new LinearGradientBrush(new GradientStopCollection
                {
                    new GradientStop((Color)ColorConverter.ConvertFromString("#0A1834"), 0),
                    new GradientStop((Color)ColorConverter.ConvertFromString("#0C1130"), 1)
                }, new Point(0, 0), new Point(0.4, 1))
            };

            // Decorative radial glow: the negative top margin pulls the 300x300 border 90 units
            // above the top edge, so only its lower part shows. IsHitTestVisible false keeps it
            // from taking clicks meant for the content above it.
            content.Children.Add(new Border
            {
                Width = 300,
                Height = 300,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -90, 0, 0),
                Background = new RadialGradientBrush(new GradientStopCollection
                {
                    new GradientStop(Color.FromArgb(56, 46, 139, 224), 0),
                    new GradientStop(Color.FromArgb(0, 46, 139, 224), 1)
                }),
                IsHitTestVisible = false
            });

            // Single vertical column holding every visible element of the compact layout, centred
            // in the grid with 26 units of margin at each side.
            var stack = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(26, 12, 26, 12)
            };

            // Uses the same logo helper as the full layout, so both layouts show the same animated
            // mark.
            stack.Children.Add(_BuildLogo());

            // The title is built character by character so its letter spacing can be set. The
            // zero-depth drop shadow spreads evenly around the glyphs as a glow rather than an
            // offset shadow.
            var titulo = _TextoComTracking("CRIAR VISTAS", 34, Brushes.White,
                FontWeights.Bold, 3);
            titulo.HorizontalAlignment = HorizontalAlignment.Center;
            titulo.Margin = new Thickness(0, 4, 0, 8);
            titulo.Effect = new DropShadowEffect
            {
                Color = Cyan,
                ShadowDepth = 0,
                BlurRadius = 26,
                Opacity = 0.45
            };
            stack.Children.Add(titulo);

            // Uses the same per-character builder with smaller spacing: each letter and dot gets
            // 2.4 units after it, and each space gets 1.2.
            var sub = _TextoComTracking(
                "CONFIGURE. SELECIONE. EXECUTE.", 12.5,
                new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5B9BF5")),
                FontWeights.SemiBold, 2.4);
            sub.HorizontalAlignment = HorizontalAlignment.Center;
            sub.Margin = new Thickness(0, 0, 0, 16);
            stack.Children.Add(sub);

            stack.Children.Add(_SeparadorFino());

            // The embedded newline forces a break after the first phrase. MaxWidth 330 with
            // wrapping lets the second line wrap again if it is longer than that.
            stack.Children.Add(new TextBlock
            {
                Text = "Crie vistas de detalhamento\nhidrossanitárias em lote com precisão e agilidade.",
                FontSize = 12.5,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B8C9E4")),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 330,
                LineHeight = 19,
                Margin = new Thickness(0, 16, 0, 20)
            });

            // 3 cards de recurso.
            var grid = new Grid { HorizontalAlignment = HorizontalAlignment.Center, Width = 378 };
            // The five columns alternate star and fixed widths. Even indices 0, 2 and 4 are equal
            // star columns for the cards, and odd indices 1 and 3 are 9-unit gutters. With the
            // grid width of 378, the gutters take 18 and each card column gets (378 − 18) / 3 =
            // 120 units.
            for (int i = 0; i < 5; i++)
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = i % 2 == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(9)
                });

            // Each card's accent colour is passed separately from its icon. The bar under the card
            // uses the accent, while the icon carries its own stroke colour.
            var card1 = _CardRecurso(_IconTuboPlanta(), "Plantas",
                "Configure e gere plantas automaticamente.",
                (Color)ColorConverter.ConvertFromString("#34D399"));
            var card2 = _CardRecurso(_IconTuboCorte(), "Cortes",
                "Gere cortes com precisão e padronização.",
                (Color)ColorConverter.ConvertFromString("#A78BFA"));
            var card3 = _CardRecurso(_IconCube(), "Vistas 3D",
                "Visualize e detalhe em 3D com qualidade.",
                (Color)ColorConverter.ConvertFromString("#60A5FA"));

            // Cards go only into columns 0, 2 and 4, leaving the gutter columns empty; a card
            // placed in an odd column would be squeezed into 9 units.
            Grid.SetColumn(card1, 0);
            Grid.SetColumn(card2, 2);
            Grid.SetColumn(card3, 4);
            grid.Children.Add(card1);
            grid.Children.Add(card2);
            grid.Children.Add(card3);

            stack.Children.Add(grid);

            // Children of the stack appear top to bottom in the order added: button, info note,
            // then the checkbox row.
            stack.Children.Add(_BotaoComecarGrande());
            stack.Children.Add(_RodapeInfo());
            // The checkbox row is bound to this splash's own preference key through
            // _CheckNaoMostrar.
            stack.Children.Add(_CheckNaoMostrar());

            content.Children.Add(stack);
            return content;
        }

        /// <summary>
        /// Simulates letter spacing by putting each character in its own TextBlock inside a
        /// horizontal panel. Each character gets a right margin of espaco, or half of it for a
        /// space. For "CRIAR VISTAS" with espaco 3, that is eleven letters × 3 plus one space × 1.5
        /// = 34.5 units of extra width, including the margin after the last letter. An empty string
        /// yields an empty panel.
        /// </summary>
        private StackPanel _TextoComTracking(String texto, double tamanho, Brush cor,
            FontWeight peso, double espaco)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            // Iterates the string's chars, so each char becomes one separate TextBlock laid out
            // independently of its neighbours.
            foreach (var c in texto)
                sp.Children.Add(new TextBlock
                {
                    Text = c.ToString(),
                    FontSize = tamanho,
                    FontWeight = peso,
                    Foreground = cor,
                    Margin = new Thickness(0, 0, c == ' ' ? espaco * 0.5 : espaco, 0)
                });
            return sp;
        }

        /// <summary>
        /// Thin horizontal rule whose gradient runs from transparent at both ends to the palette
        /// cyan in the middle, so it has no hard edges.
        /// </summary>
        private UIElement _SeparadorFino()
        {
            var b = new Border
            {
                Height = 1.5,
                Width = 220,
                Background = new LinearGradientBrush(new GradientStopCollection
                {
                    new GradientStop(Colors.Transparent, 0),
                    new GradientStop(Cyan, 0.5),
                    new GradientStop(Colors.Transparent, 1)
                }, new Point(0, 0), new Point(1, 0)),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            return b;
        }

        /// <summary>
        /// Card for the compact layout: an icon slot, a bold title, a wrapped description and a
        /// short bar in the accent colour, inside a rounded translucent border. The card has no
        /// width of its own; it fills the grid column it is placed in, and the description wraps to
        /// that width.
        /// </summary>
        private UIElement _CardRecurso(UIElement icone, String titulo,
                                       String descricao, Color accent)
        {
            var card = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(Color.FromArgb(0x1A, 0x9A, 0xC4, 0xFF)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x33, 0x5E, 0x8A, 0xD0)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 16, 10, 14)
            };

            // The body stack centres its children; the description's wrapping width comes from the
            // card column, not from this stack.
            var body = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };

            // A fixed 52-unit slot height keeps the titles of all three cards on the same line.
            // The 48-unit path icons sit centred in it.
            var iconWrap = new Grid
            {
                Height = 52,
                Margin = new Thickness(0, 0, 0, 12)
            };
            iconWrap.Children.Add(icone);
            body.Children.Add(iconWrap);

            body.Children.Add(new TextBlock
            {
                Text = titulo,
                FontSize = 13.5,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            body.Children.Add(new TextBlock
            {
                Text = descricao,
                FontSize = 10.5,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9DB1D6")),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 15,
                Margin = new Thickness(0, 5, 0, 12)
            });

            // Detalhe inferior: barrinha colorida caracteristica do accent.
            body.Children.Add(new Border
            {
                Width = 30,
                Height = 3,
                CornerRadius = new CornerRadius(1.5),
                Background = new SolidColorBrush(accent),
                HorizontalAlignment = HorizontalAlignment.Center
            });

            // A Border holds a single child, so the body stack is attached once all of its
            // children have been added.
            card.Child = body;
            return card;
        }

        // Icone de tubo com cotovelo (2 ramos). Usado no card "Plantas".
        private UIElement _IconTuboPlanta()
        {
            // Draws the shared elbow-pipe geometry with the same hex colour passed as the Plantas
            // card's accent, so the icon and the card's bar match.
            return _PathIcone(_TUBO_COTOVELO, "#34D399");
        }

        // Icone de tubo com marcas de corte. Usado no card "Cortes".
        private UIElement _IconTuboCorte()
        {
            // Adiciona duas linhas horizontais indicando o corte.
            var data = _TUBO_COTOVELO + " M 30,32 L 40,32 M 30,36 L 40,36";
            // Appends two more subpaths to the same data string; the leading space separates them
            // from the elbow's last command. The result is one Path with the elbow plus two short
            // horizontal strokes from x 30 to x 40, at y 32 and y 36.
            return _PathIcone(data, "#A78BFA");
        }

        // Tubo em L duplo (2 braços paralelos com dobra a 90°).
        // viewBox 48x48. Y grande = baixo, Y pequeno = cima.
        private const string _TUBO_COTOVELO =
            "M 12,40 L 12,24 A 12,12 0 0 1 24,12 L 40,12 M 24,40 L 24,24 L 40,24 M 8,40 L 28,40 M 40,8 L 40,28";

        /// <summary>
        /// Parses path mini-language data and strokes it with rounded joins and caps in the given
        /// colour. The glow reuses that colour. Stretch None in a 48x48 box draws the data at its
        /// own coordinates without scaling. Geometry.Parse throws on malformed data, so a bad
        /// string fails while the tree is being built.
        /// </summary>
        private UIElement _PathIcone(string data, string hex)
        {
            // ColorConverter.ConvertFromString throws on a string it cannot parse, and the cast
            // assumes the result is a Color.
            var cor = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            var path = new Path
            {
                Data = Geometry.Parse(data),
                Stroke = cor,
                StrokeThickness = 2.4,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Fill = Brushes.Transparent,
                Stretch = Stretch.None,
                Width = 48,
                Height = 48,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Effect = new DropShadowEffect
                {
                    Color = cor.Color,
                    ShadowDepth = 0,
                    BlurRadius = 14,
                    Opacity = 0.45
                }
            };
            return path;
        }

        /// <summary>
        /// Large start button for the compact layout: a pill-shaped Border holding a sparkle glyph,
        /// the label and an arrow, where corner radius 26 is half of its 52-unit height. As a
        /// Border rather than a Button, it has no command or keyboard activation; only the mouse
        /// handler below starts the flow.
        /// </summary>
        private UIElement _BotaoComecarGrande()
        {
            var btn = new Border
            {
                Height = 52,
                CornerRadius = new CornerRadius(26),
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 22, 0, 18),
                Background = new LinearGradientBrush(new GradientStopCollection
                {
                    new GradientStop((Color)ColorConverter.ConvertFromString("#2F6FEA"), 0),
                    new GradientStop((Color)ColorConverter.ConvertFromString("#8B4FE8"), 1)
                }, new Point(0, 0), new Point(1, 0)),
                Effect = new DropShadowEffect
                {
                    Color = (Color)ColorConverter.ConvertFromString("#4F7BF0"),
                    ShadowDepth = 0,
                    BlurRadius = 24,
                    Opacity = 0.55
                }
            };

            // Horizontal row centred inside the button; its three children lay out left to right
            // as glyph, label, then arrow.
            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Four-pointed star drawn as a closed path and filled white. Its coordinates span 3 to
            // 17, so with Stretch None it sits inside the 20x20 box.
            content.Children.Add(new Path
            {
                Data = Geometry.Parse("M 10,3 L 12,8 L 17,10 L 12,12 L 10,17 L 8,12 L 3,10 L 8,8 Z"),
                Fill = Brushes.White,
                Stretch = Stretch.None,
                Width = 20,
                Height = 20,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            });
            content.Children.Add(new TextBlock
            {
                Text = "Começar",
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            });
            // Arrow made of a shaft from x 4 to x 16 plus two strokes that meet at its tip,
            // (16,10).
            content.Children.Add(new Path
            {
                Data = Geometry.Parse("M 4,10 L 16,10 M 11,5 L 16,10 L 11,15"),
                Stroke = Brushes.White,
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Stretch = Stretch.None,
                Width = 20,
                Height = 20,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            });
            btn.Child = content;

            // Marks the press handled so it stops bubbling to ancestor elements, then runs the
            // callback if one was given.
            btn.MouseLeftButtonDown += (s, e) => { e.Handled = true; _onComecar?.Invoke(); };
            // Hover feedback only dims the opacity. The MouseLeave handler restores full opacity,
            // so the two handlers must be kept as a pair.
            btn.MouseEnter += (s, e) => btn.Opacity = 0.9;
            btn.MouseLeave += (s, e) => btn.Opacity = 1.0;
            return btn;
        }

        /// <summary>
        /// Info note: a rounded translucent border around a two-column grid. The Auto column holds
        /// the icon, and the star column lets the text wrap in whatever width remains.
        /// </summary>
        private UIElement _RodapeInfo()
        {
            var card = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Color.FromArgb(0x14, 0x9A, 0xC4, 0xFF)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x28, 0x5E, 0x8A, 0xD0)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 11, 14, 11)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Info glyph drawn as a single path. A large arc of radius 8.6 centred at (11,11) ends
            // 0.01 units short of where it starts, because an arc whose endpoints coincide is not
            // drawn; Z then closes the gap. A very short stroke with round caps forms the dot, and
            // a longer one forms the bar.
            var info = new Path
            {
                Data = Geometry.Parse("M 11,2.4 A 8.6,8.6 0 1 1 10.99,2.4 Z M 11,6.2 L 11,6.5 M 11,9.2 L 11,15.6"),
                Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5B9BF5")),
                StrokeThickness = 1.5,
                Fill = Brushes.Transparent,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Stretch = Stretch.None,
                Width = 22,
                Height = 22,
                Margin = new Thickness(0, 0, 11, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(info, 0);
            grid.Children.Add(info);

            // Wraps inside the star column, so a narrower note gets more lines and the auto-sized
            // border grows in height with it.
            var txt = new TextBlock
            {
                Text = "Todo o processo é configurável e os resultados seguem os padrões do seu projeto.",
                FontSize = 11,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9DB1D6")),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 16,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(txt, 1);
            grid.Children.Add(txt);

            card.Child = grid;
            return card;
        }

        // Linha com caixa de selecao + label "Nao mostrar esta tela novamente".
        private UIElement _CheckNaoMostrar()
        {
            // Fixed preference key for this splash. The same key is read for the checkbox's
            // starting state and written on every toggle.
            return CaixaNaoMostrar("splash_criar_vistas_oculto");
        }

        // Checkbox custom reutilizável. `chave` é a preferência persistida.
        internal static UIElement CaixaNaoMostrar(string chave)
        {
            // Reads the stored flag once, when the row is built, passing false as the default.
            // From then on the local marcado variable is the state the row shows.
            var marcado = Artemis.FrontEnd.Shared.PreferenciasUI.Ler(chave, false);

            // 16x16 box whose background and border colours are not set here; pintar assigns them
            // from the current state right after construction.
            var caixa = new Border
            {
                Width = 16,
                Height = 16,
                CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(1.4),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 9, 0)
            };
            // Tick mark drawn in the box's own 16-unit coordinates; pintar collapses it while the
            // box is unticked.
            var tique = new Path
            {
                Data = Geometry.Parse("M 4,8.4 L 6.8,11.2 L 12,5.6"),
                Stroke = Brushes.White,
                StrokeThickness = 1.9,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Width = 16,
                Height = 16,
                Stretch = Stretch.None
            };
            caixa.Child = tique;

            // The label's colour is left unset here because pintar chooses it from the state.
            var rotulo = new TextBlock
            {
                Text = "Não mostrar esta tela novamente",
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center
            };

            // A transparent background, unlike a null one, makes the whole row respond to the
            // mouse, including the gap between box and label. Hover and clicks therefore register
            // anywhere along it.
            var linha = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 16, 0, 0),
                Background = Brushes.Transparent
            };
            linha.Children.Add(caixa);
            linha.Children.Add(rotulo);

            // Repaints the box, the tick and the label from the captured marcado variable. All
            // handlers share that single closure variable, so a toggle made by the click handler
            // is seen by every later repaint.
            Action pintar = () =>
            {
                caixa.Background = marcado
                    ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2F6FEA"))
                    : Brushes.Transparent;
                caixa.BorderBrush = new SolidColorBrush(marcado
                    ? (Color)ColorConverter.ConvertFromString("#2F6FEA")
                    : Color.FromArgb(0x66, 0x9D, 0xB1, 0xD6));
                // The box keeps its fixed 16x16 size, so collapsing the tick does not move the
                // label.
                tique.Visibility = marcado ? Visibility.Visible : Visibility.Collapsed;
                rotulo.Foreground = new SolidColorBrush(marcado
                    ? (Color)ColorConverter.ConvertFromString("#C7D6EE")
                    : (Color)ColorConverter.ConvertFromString("#7E93B8"));
            };
            // Initial paint, so the row already shows the stored state when it first appears.
            pintar();

            // Hover previews the ticked colours on the border and label only, leaving the
            // background and tick unchanged. MouseLeave calls pintar to put back the colours for
            // the actual state.
            linha.MouseEnter += (s, e) =>
            {
                caixa.BorderBrush = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#2F6FEA"));
                rotulo.Foreground = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#C7D6EE"));
            };
            linha.MouseLeave += (s, e) => pintar();
            // A press flips the state, repaints, then persists the new value; Handled stops the
            // press from bubbling to ancestors. Every press writes the preference, so repeated
            // presses alternate the stored value.
            linha.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                marcado = !marcado;
                pintar();
                Artemis.FrontEnd.Shared.PreferenciasUI.Gravar(chave, marcado);
            };
            return linha;
        }

        /// <summary>
        /// Small pill with semibold text in the soft cyan. It sizes to its text and adds 3 units of
        /// margin at each side, so badges placed side by side stay apart.
        /// </summary>
        private UIElement _BadgeSimples(String texto)
        {
            var b = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x66, 0x1A, 0x2A, 0x4A)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x80, 0x2A, 0x4A, 0x7A)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(9, 3, 9, 3),
                Margin = new Thickness(3, 0, 3, 0)
            };
            b.Child = new TextBlock
            {
                Text = texto,
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(CyanSoft)
            };
            return b;
        }

        /// <summary>
        /// Smaller start button whose label and arrow are one TextBlock. Its press handler invokes
        /// the callback but does not mark the event handled, so the press keeps bubbling to
        /// ancestors.
        /// </summary>
        private UIElement _BuildBotaoComecarCompacto()
        {
            var btn = new Border();
            btn.Background = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(BlueAccent, 0),
                new GradientStop(Purple, 1)
            }, new System.Windows.Point(0, 0), new System.Windows.Point(1, 0));
            btn.CornerRadius = new CornerRadius(22);
            btn.Padding = new Thickness(44, 11, 44, 11);
            btn.HorizontalAlignment = HorizontalAlignment.Center;
            btn.Cursor = System.Windows.Input.Cursors.Hand;
            btn.Effect = new DropShadowEffect
            {
                Color = BlueAccent,
                ShadowDepth = 0,
                BlurRadius = 20,
                Opacity = 0.7
            };
            btn.Child = new TextBlock
            {
                Text = "Comecar  →",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(White),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // b is a second reference to the same border; the hover and press handlers capture it
            // to act on that border.
            var b = btn;
            b.MouseEnter += (s, e) => { b.Opacity = 0.9; };
            b.MouseLeave += (s, e) => { b.Opacity = 1.0; };
            b.MouseLeftButtonDown += (s, e) => { _onComecar?.Invoke(); };
            return btn;
        }

        /// <summary>
        /// Full layout: a diagonal gradient background holding a translucent rounded card with
        /// margins. Inside the card, a two-row grid puts the centred content in a star row and the
        /// footer in an Auto row at the bottom.
        /// </summary>
        private UIElement _Build()
        {
            var rootGrid = new Grid();
            rootGrid.Background = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop((Color)ColorConverter.ConvertFromString("#0A1530"), 0),
                new GradientStop((Color)ColorConverter.ConvertFromString("#160B26"), 1)
            }, new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));

            // ClipToBounds keeps the card's content from drawing outside the card's layout bounds.
            var card = new Border
            {
                Margin = new Thickness(22, 16, 22, 16),
                CornerRadius = new CornerRadius(16),
                Background = new SolidColorBrush(Color.FromArgb(0x70, 0x0E, 0x1B, 0x33)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x60, 0x2A, 0x4A, 0x7A)),
                BorderThickness = new Thickness(1),
                ClipToBounds = true
            };

            var cardGrid = new Grid();
            // Row 0 takes all the height left after the footer's Auto row, so the content centres
            // in the space above the footer.
            cardGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            cardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // A transparent background makes the empty area around the content hit-testable.
            var logoZone = new Grid { Margin = new Thickness(16, 10, 16, 6), Background = Brushes.Transparent };

            // MaxWidth 760 caps the column on wide windows; the stack centres inside the card.
            var stack = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 760
            };

            stack.Children.Add(_BuildLogo());
            // Pill badge shown above the title; it centres itself through its own
            // HorizontalAlignment.
            stack.Children.Add(_BuildPillBadge("CRIACAO DE VISTAS"));
            var titulo = new TextBlock
            {
                Text = "Criar Vistas de Detalhamento",
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(White),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 2)
            };
            titulo.Effect = new DropShadowEffect
            {
                Color = Cyan,
                ShadowDepth = 0,
                BlurRadius = 14,
                Opacity = 0.35
            };
            stack.Children.Add(titulo);
            // The foreground is a horizontal gradient relative to the text's own bounds, so the
            // colour runs from cyan at the first letter to purple at the last.
            var subtitulo = new TextBlock { Text = "Configure. Selecione. Execute.", FontSize = 14, FontWeight = FontWeights.SemiBold };
            subtitulo.Foreground = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(Cyan, 0),
                new GradientStop(Purple, 1)
            }, new System.Windows.Point(0, 0), new System.Windows.Point(1, 0));
            subtitulo.HorizontalAlignment = HorizontalAlignment.Center;
            subtitulo.Margin = new Thickness(0, 0, 0, 4);
            stack.Children.Add(subtitulo);
            stack.Children.Add(_BuildSeparator());
            // The two sentences are separated by an explicit newline and no wrapping is set, so
            // each sentence stays on one line.
            stack.Children.Add(new TextBlock
            {
                Text = "Crie vistas de detalhamento para projetos hidrossanitarios.\n" +
                       "Defina areas principais, ambientes, cortes e vistas 3D.",
                FontSize = 12,
                Foreground = new SolidColorBrush(TextSoft),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                LineHeight = 18,
                Margin = new Thickness(0, 8, 0, 12)
            });

            // Cards (4 colunas simétricas via UniformGrid).
            var grid = new UniformGrid
            {
                Rows = 1,
                Columns = 4,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14),
                MaxWidth = 720
            };
            // A UniformGrid with one row and four columns gives every card an equal cell. At the
            // 720 MaxWidth each cell is 180 units, or 168 after the card's 6-unit side margins.
            // Cells fill left to right in the order the cards are added, which is the on-screen
            // order.
            grid.Children.Add(_FeatureCard(_IconAreas(), "Areas", "Defina areas\nprincipais", Cyan));
            grid.Children.Add(_FeatureCard(_IconSubAreas(), "Ambientes", "Estruture seus\nambientes", CyanSoft));
            grid.Children.Add(_FeatureCard(_IconScissors(), "Cortes", "Configure cortes\ne elevacoes", PinkAccent));
            grid.Children.Add(_FeatureCard(_IconCube(), "Vistas 3D", "Gere vistas 3D\ndo projeto", Purple));
            stack.Children.Add(grid);

            // The full layout's start button, followed by the same persisted checkbox row the
            // compact layout uses.
            stack.Children.Add(_BuildBotaoComecar());
            stack.Children.Add(_CheckNaoMostrar());
            logoZone.Children.Add(stack);
            // The content zone goes into row 0, the star row; the footer goes into row 1 below it.
            Grid.SetRow(logoZone, 0);
            cardGrid.Children.Add(logoZone);

            // In the Auto row, the footer's height is exactly that of its content.
            var footer = _BuildFooter();
            Grid.SetRow(footer, 1);
            cardGrid.Children.Add(footer);

            card.Child = cardGrid;
            rootGrid.Children.Add(card);
            return rootGrid;
        }

        /// <summary>
        /// Pill badge with a horizontal gradient fill and a translucent border. Corner radius 12
        /// rounds the ends of the single-line label.
        /// </summary>
        private UIElement _BuildPillBadge(string text)
        {
            var border = new Border
            {
                Background = new LinearGradientBrush(new GradientStopCollection
                {
                    new GradientStop(Color.FromArgb(0x66, 0x1E, 0x50, 0xA0), 0),
                    new GradientStop(Color.FromArgb(0x66, 0x6B, 0x4F, 0xA0), 1)
                }, new System.Windows.Point(0, 0), new System.Windows.Point(1, 0)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x80, 0x4B, 0xE5, 0xFF)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 3, 14, 3),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 2)
            };
            border.Child = new TextBlock
            {
                Text = text,
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(CyanSoft),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            return border;
        }

        /// <summary>
        /// 320-unit rule that fades in from transparent, passes through cyan at 30% and purple at
        /// 70%, then fades back to transparent. The zero-depth shadow adds a cyan glow around the
        /// line.
        /// </summary>
        private UIElement _BuildSeparator()
        {
            var line = new Border
            {
                Height = 2,
                Width = 320,
                Background = new LinearGradientBrush(new GradientStopCollection
                {
                    new GradientStop(Colors.Transparent, 0),
                    new GradientStop(Cyan, 0.3),
                    new GradientStop(Purple, 0.7),
                    new GradientStop(Colors.Transparent, 1)
                }, new System.Windows.Point(0, 0), new System.Windows.Point(1, 0)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0)
            };
            line.Effect = new DropShadowEffect
            {
                Color = Cyan,
                ShadowDepth = 0,
                BlurRadius = 10,
                Opacity = 0.7
            };
            return line;
        }

        /// <summary>
        /// Card for the full layout with a glowing icon, a title and a two-line description. On
        /// hover the border becomes the accent colour at alpha 0xCC and the background lightens.
        /// Leaving puts back the same two colours the initializer sets, so those values must be
        /// changed in both places together.
        /// </summary>
        private UIElement _FeatureCard(UIElement icon, string title, string description, Color accent)
        {
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x55, 0x10, 0x1E, 0x3A)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x55, 0x2A, 0x4A, 0x7A)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 12, 10, 10),
                Margin = new Thickness(6, 0, 6, 0),
                Cursor = Cursors.Hand
            };

            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };

            // The glow is set on the 28x28 holder, so it applies to whatever icon sits inside it
            // and is tinted with the card's accent rather than the icon's stroke colour.
            var iconHolder = new Grid
            {
                Width = 28,
                Height = 28,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 6)
            };
            iconHolder.Effect = new DropShadowEffect
            {
                Color = accent,
                ShadowDepth = 0,
                BlurRadius = 12,
                Opacity = 0.7
            };
            iconHolder.Children.Add(icon);
            stack.Children.Add(iconHolder);

            stack.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(White),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 3)
            });
            // Descriptions contain explicit line breaks and no wrapping, so each card shows
            // exactly the lines in its string.
            stack.Children.Add(new TextBlock
            {
                Text = description,
                FontSize = 10,
                Foreground = new SolidColorBrush(TextDim),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                LineHeight = 13
            });

            card.Child = stack;

            // Keeps the accent's RGB and replaces only its alpha with 0xCC, so every card is
            // highlighted in its own colour at the same strength.
            card.MouseEnter += (s, e) =>
            {
                card.BorderBrush = new SolidColorBrush(Color.FromArgb(0xCC, accent.R, accent.G, accent.B));
                card.Background = new SolidColorBrush(Color.FromArgb(0x80, 0x14, 0x24, 0x44));
            };
            card.MouseLeave += (s, e) =>
            {
                card.BorderBrush = new SolidColorBrush(Color.FromArgb(0x55, 0x2A, 0x4A, 0x7A));
                card.Background = new SolidColorBrush(Color.FromArgb(0x55, 0x10, 0x1E, 0x3A));
            };

            return card;
        }

        /// <summary>
        /// Four 11x11 rounded squares aligned to the corners of a 28x28 grid. All four share one
        /// cell, so alignment alone positions them, leaving 28 − 2 × 11 = 6 units between
        /// neighbours. All four share one stroke brush.
        /// </summary>
        private UIElement _IconAreas()
        {
            // 4 quadrados com cantos arredondados.
            var borderBrush = new SolidColorBrush(Cyan);
            var iconGrid = new Grid { Width = 28, Height = 28 };

            // Square superior esquerdo - borda arredondada
            iconGrid.Children.Add(new Rectangle
            {
                Width = 11, Height = 11,
                RadiusX = 2.4, RadiusY = 2.4,
                Stroke = borderBrush,
                StrokeThickness = 2,
                Fill = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            });
            // Square superior direito - borda arredondada
            iconGrid.Children.Add(new Rectangle
            {
                Width = 11, Height = 11,
                RadiusX = 2.4, RadiusY = 2.4,
                Stroke = borderBrush,
                StrokeThickness = 2,
                Fill = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top
            });
            // Square inferior esquerdo - borda arredondada
            iconGrid.Children.Add(new Rectangle
            {
                Width = 11, Height = 11,
                RadiusX = 2.4, RadiusY = 2.4,
                Stroke = borderBrush,
                StrokeThickness = 2,
                Fill = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Bottom
            });
            // Square inferior direito - borda arredondada
            iconGrid.Children.Add(new Rectangle
            {
                Width = 11, Height = 11,
                RadiusX = 2.4, RadiusY = 2.4,
                Stroke = borderBrush,
                StrokeThickness = 2,
                Fill = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom
            });

            return iconGrid;
        }

        /// <summary>
        /// Stacked-layers icon: a closed diamond on top and two open chevrons beneath it, stroked
        /// and unfilled.
        /// </summary>
        private UIElement _IconSubAreas()
        {
            var fillColor = new SolidColorBrush(CyanSoft);
            var path = new Path
            {
                Stroke = fillColor,
                StrokeThickness = 2.2,
                StrokeLineJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent,
                Data = Geometry.Parse(
                    // Losango topo
                    "M 18,2 L 33,11 L 18,20 L 3,11 Z " +
                    // Camada do meio (perspectiva isometrica)
                    "M 4.5,17 L 18,25 L 31.5,17 " +
                    // Camada inferior (perspectiva isometrica)
                    "M 4.5,24 L 18,32 L 31.5,24")
            };
            // The path's coordinates reach about 33 units, so the Viewbox scales it down uniformly
            // to fit 28x28, and the stroke thickness scales with it.
            return new Viewbox { Width = 28, Height = 28, Child = path };
        }

        /// <summary>
        /// Two circles on the left and two crossing blades. Each circle is a move to its centre, a
        /// relative move 5 units left to its leftmost point, then two relative half-circle arcs of
        /// radius 5: for the first circle, from (2,9) to (12,9) and back. Two arcs are needed
        /// because one arc cannot end where it starts.
        /// </summary>
        private UIElement _IconScissors()
        {
            var fillColor = new SolidColorBrush(PinkAccent);
            var path = new Path
            {
                Stroke = fillColor,
                StrokeThickness = 2.2,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Fill = Brushes.Transparent,
                Data = Geometry.Parse(
                    // Circulo superior esquerdo
                    "M 7,9 m -5,0 a 5,5 0 1,0 10,0 a 5,5 0 1,0 -10,0 " +
                    // Circulo inferior esquerdo
                    "M 7,27 m -5,0 a 5,5 0 1,0 10,0 a 5,5 0 1,0 -10,0 " +
                    // Lamina descendente (da esquerda para a direita)
                    "M 11,12 L 32,29 " +
                    // Lamina ascendente (da esquerda para a direita)
                    "M 11,24 L 32,7")
            };
            // Same Viewbox scaling as the other icons, fitting a geometry of about 32 units into
            // 28.
            return new Viewbox { Width = 28, Height = 28, Child = path };
        }

        /// <summary>
        /// Hexagonal outline plus three inner strokes from the top, upper-left and upper-right
        /// vertices that meet at (18,18). The stroke is always the palette purple, whichever card
        /// or layout uses it.
        /// </summary>
        private UIElement _IconCube()
        {
            var fillColor = new SolidColorBrush(Purple);
            var path = new Path
            {
                Stroke = fillColor,
                StrokeThickness = 2.2,
                StrokeLineJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent,
                Data = Geometry.Parse(
                    "M 18,2 L 33,11 L 33,25 L 18,34 L 3,25 L 3,11 Z " +
                    "M 18,2 L 18,18 " +
                    "M 3,11 L 18,18 " +
                    "M 33,11 L 18,18")
            };
            return new Viewbox { Width = 28, Height = 28, Child = path };
        }

        /// <summary>
        /// Logo made of two copies of one bitmap stacked in a single Grid cell: a nearly opaque
        /// one, and a fainter one with a strong glow. The Grid carries the transform group that the
        /// animation drives. If building the image throws, a text fallback is shown instead.
        /// </summary>
        private UIElement _BuildLogo()
        {
            var stack = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 2)
            };

            // The four transforms must stay in this order, because the animation targets them by
            // index 0 to 3 in its property paths; reordering or inserting one would aim an
            // animation at the wrong transform. The 32,32 centres are the middle of the 64x64
            // image, so scaling, skewing and rotating all pivot on it. Every transform starts as
            // identity.
            var transform = new TransformGroup();
            transform.Children.Add(new ScaleTransform(1, 1, 32, 32));
            transform.Children.Add(new SkewTransform(0, 0, 32, 32));
            transform.Children.Add(new TranslateTransform(0, 0));
            transform.Children.Add(new RotateTransform(0, 32, 32));
            stack.RenderTransform = transform;

            // Creating the BitmapImage from the pack URI can throw if the resource cannot be
            // resolved. The catch takes any exception and shows text instead, so the splash still
            // builds.
            try
            {
                var imageUri = new Uri("pack://application:,,,/Artemis.Core;component/Imagens/Logotipo/IconLightBlue.png");
                var bmp = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                // Base image added first; the animation expects the glowing copy at index 1.
                stack.Children.Add(new Image
                {
                    Source = bmp,
                    Width = 64,
                    Height = 64,
                    Opacity = 0.92
                });
                // Child at index 1: the half-transparent copy whose glow BlurRadius is animated.
                // It shares the same BitmapImage as the base image.
                stack.Children.Add(new Image
                {
                    Source = bmp,
                    Width = 64,
                    Height = 64,
                    Opacity = 0.55,
                    Effect = new DropShadowEffect
                    {
                        Color = Cyan,
                        ShadowDepth = 0,
                        BlurRadius = 26,
                        Opacity = 1.0
                    }
                });
            }
            catch
            {
                // Fallback text. With only one child, the glow animation finds nothing at index 1
                // and is skipped, while the four transform animations still run.
                stack.Children.Add(new TextBlock
                {
                    Text = "RALTATIX",
                    FontSize = 24,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Cyan),
                    HorizontalAlignment = HorizontalAlignment.Center
                });
            }

            // Only sets up the animation here; the storyboard itself starts when the element
            // raises Loaded.
            _StartLogoAnimation(stack);
            return stack;
        }

        /// <summary>
        /// Builds a repeating storyboard over the target's four transforms, plus a separate pulsing
        /// glow. On a 6-second cycle, scale X dips to 0.82 at the one- and three-quarter marks,
        /// skew swings between −3 and 3 degrees, and rotation swings between −2 and 2 degrees. A
        /// 4-second timeline lifts the logo 6 units and back.
        /// </summary>
        private void _StartLogoAnimation(FrameworkElement target)
        {
            var board = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
            // One ease-in-out spline shared by all keyframes after the first; the first keyframe
            // sits at 0%, so it has no span to interpolate over.
            var spring = new KeySpline(0.4, 0, 0.6, 1.0);

            // Percent key times are relative to this timeline's 6-second duration, so 0.25 falls
            // at 1.5 seconds.
            var scaleXTimeline = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(6) };
            scaleXTimeline.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(0.0)));
            scaleXTimeline.KeyFrames.Add(new SplineDoubleKeyFrame(0.82, KeyTime.FromPercent(0.25), spring));
            scaleXTimeline.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(0.5), spring));
            scaleXTimeline.KeyFrames.Add(new SplineDoubleKeyFrame(0.82, KeyTime.FromPercent(0.75), spring));
            scaleXTimeline.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(1.0), spring));
            Storyboard.SetTarget(scaleXTimeline, target);
            Storyboard.SetTargetProperty(scaleXTimeline,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            board.Children.Add(scaleXTimeline);

            var skewTimeline = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(6) };
            skewTimeline.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(0.0)));
            skewTimeline.KeyFrames.Add(new SplineDoubleKeyFrame(-3, KeyTime.FromPercent(0.25), spring));
            skewTimeline.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(0.5), spring));
            skewTimeline.KeyFrames.Add(new SplineDoubleKeyFrame(3, KeyTime.FromPercent(0.75), spring));
            skewTimeline.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(1.0), spring));
            Storyboard.SetTarget(skewTimeline, target);
            Storyboard.SetTargetProperty(skewTimeline,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(SkewTransform.AngleY)"));
            board.Children.Add(skewTimeline);

            // This timeline lasts 4 seconds while the others last 6. The storyboard's cycle
            // follows its longest child, so the lift finishes and holds at 0 for the last 2
            // seconds before the next repeat.
            var translateTimeline = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(4) };
            translateTimeline.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(0.0)));
            translateTimeline.KeyFrames.Add(new SplineDoubleKeyFrame(-6, KeyTime.FromPercent(0.5), spring));
            translateTimeline.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(1.0), spring));
            Storyboard.SetTarget(translateTimeline, target);
            Storyboard.SetTargetProperty(translateTimeline,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.Y)"));
            board.Children.Add(translateTimeline);

            // The rotation pivot (32,32) comes from the RotateTransform itself; the animation
            // changes only the angle.
            var rotateTimeline = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(6) };
            rotateTimeline.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(0.0)));
            rotateTimeline.KeyFrames.Add(new SplineDoubleKeyFrame(-2, KeyTime.FromPercent(0.25), spring));
            rotateTimeline.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(0.5), spring));
            rotateTimeline.KeyFrames.Add(new SplineDoubleKeyFrame(2, KeyTime.FromPercent(0.75), spring));
            rotateTimeline.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(1.0), spring));
            Storyboard.SetTarget(rotateTimeline, target);
            Storyboard.SetTargetProperty(rotateTimeline,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(RotateTransform.Angle)"));
            board.Children.Add(rotateTimeline);

            // The glow animation depends on the shape _BuildLogo gives the element: a Grid whose
            // second child is an Image with a DropShadowEffect. Any other target skips this step.
            var grid = target as Grid;
            if (grid != null && grid.Children.Count >= 2)
            {
                var glow = grid.Children[1] as Image;
                if (glow != null && glow.Effect is DropShadowEffect shadow)
                {
                    var glowAnim = new DoubleAnimation
                    {
                        From = 26,
                        To = 50,
                        Duration = TimeSpan.FromSeconds(3),
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                    };
                    // Starts at once and runs apart from the storyboard: BlurRadius rises from 26
                    // to 50 over 3 seconds, returns over 3 seconds through AutoReverse and repeats
                    // forever, easing sinusoidally at both ends.
                    shadow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, glowAnim);
                }
            }

            // Begins once the element is loaded into a tree; the second argument makes the
            // storyboard controllable. Loaded can fire again if the element is removed and
            // re-added, which begins the storyboard again from the start.
            target.Loaded += (s, e) => board.Begin(target, true);
        }

        /// <summary>
        /// Start button for the full layout: a pill Border with a gradient, a glow and
        /// label-plus-arrow content. Hover dims the opacity, and a left press invokes the callback
        /// without marking the event handled.
        /// </summary>
        private UIElement _BuildBotaoComecar()
        {
            var btn = new Border();
            btn.Background = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(BlueAccent, 0),
                new GradientStop(Purple, 1)
            }, new System.Windows.Point(0, 0), new System.Windows.Point(1, 0));
            btn.CornerRadius = new CornerRadius(22);
            btn.Padding = new Thickness(48, 10, 48, 10);
            btn.HorizontalAlignment = HorizontalAlignment.Center;
            btn.Cursor = System.Windows.Input.Cursors.Hand;
            btn.Effect = new DropShadowEffect
            {
                Color = BlueAccent,
                ShadowDepth = 0,
                BlurRadius = 22,
                Opacity = 0.8
            };
            btn.Child = _BuildBotaoComecarContent();

            btn.MouseEnter += (s, e) => { btn.Opacity = 0.92; };
            btn.MouseLeave += (s, e) => { btn.Opacity = 1.0; };
            btn.MouseLeftButtonDown += (s, e) => { _onComecar?.Invoke(); };

            return btn;
        }

        /// <summary>
        /// Label and arrow side by side; the 10-unit right margin on the label separates them.
        /// </summary>
        private UIElement _BuildBotaoComecarContent()
        {
            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            content.Children.Add(new TextBlock
            {
                Text = "Comecar",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(White),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            });

            // Arrow made of a shaft from (0,6) to (11,6) and a chevron whose strokes meet at
            // (12,6), drawn unstretched in a 14x12 box.
            content.Children.Add(new Path
            {
                Stroke = new SolidColorBrush(White),
                StrokeThickness = 2.2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent,
                Data = Geometry.Parse("M 0,6 L 11,6 M 7,1 L 12,6 L 7,11"),
                Width = 14,
                Height = 12,
                VerticalAlignment = VerticalAlignment.Center
            });

            return content;
        }

        /// <summary>
        /// Footer bar for the full layout. Only a top border line, thickness (0,1,0,0), separates
        /// it from the content above. It shows an info glyph, a circle with an italic "i" overlaid
        /// in one grid cell, followed by the note text.
        /// </summary>
        private UIElement _BuildFooter()
        {
            var footer = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x55, 0x07, 0x10, 0x24)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, 0x2A, 0x4A, 0x7A)),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(14, 6, 14, 6)
            };

            // Left-aligned row, so the note starts at the footer's left padding rather than
            // centred.
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };

            var iconHolder = new Grid
            {
                Width = 14,
                Height = 14,
                Margin = new Thickness(0, 0, 8, 0)
            };
            iconHolder.Children.Add(new Ellipse
            {
                Width = 14,
                Height = 14,
                Stroke = new SolidColorBrush(CyanSoft),
                StrokeThickness = 1.2,
                Fill = Brushes.Transparent
            });
            // Raised 1 unit so the letter sits visually centred in the 14-unit circle.
            iconHolder.Children.Add(new TextBlock
            {
                Text = "i",
                FontSize = 9,
                FontWeight = FontWeights.Bold,
                FontStyle = FontStyles.Italic,
                Foreground = new SolidColorBrush(CyanSoft),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -1, 0, 0)
            });
            row.Children.Add(iconHolder);

            row.Children.Add(new TextBlock
            {
                Text = "Voce podera revisar todas as configuracoes antes de executar a criação das vistas.",
                FontSize = 10,
                Foreground = new SolidColorBrush(TextDim),
                LineHeight = 13,
                VerticalAlignment = VerticalAlignment.Center
            });

            footer.Child = row;
            return footer;
        }

        // Paleta.
        private static readonly Color Cyan = (Color)ColorConverter.ConvertFromString("#00D9FF");
        /// <summary>
        /// The palette fields, Cyan included, are static readonly and initialised before any
        /// constructor runs, so every builder can read them. A string here that ColorConverter
        /// cannot parse would make the type fail to initialise.
        /// </summary>
        private static readonly Color CyanSoft = (Color)ColorConverter.ConvertFromString("#4BE5FF");
        private static readonly Color BlueAccent = (Color)ColorConverter.ConvertFromString("#1E50A0");
        private static readonly Color Purple = (Color)ColorConverter.ConvertFromString("#8F65FF");
        private static readonly Color PinkAccent = (Color)ColorConverter.ConvertFromString("#FF6B9D");
        private static readonly Color White = Colors.White;
        private static readonly Color TextDim = (Color)ColorConverter.ConvertFromString("#9DB1D6");
        private static readonly Color TextSoft = (Color)ColorConverter.ConvertFromString("#B0CCFF");
    }
}
