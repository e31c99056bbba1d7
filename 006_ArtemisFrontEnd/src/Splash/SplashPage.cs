/*
 * Builds a welcome screen entirely in WPF code and exposes it as a single UIElement. Its only exit
 * is a "Começar" button that invokes a caller-supplied Action. The constructors funnel into one
 * that stores the callback and an optional preference key, then builds the element tree once. That
 * build picks either a compact layout with fixed dark colours or an expanded layout whose colours
 * follow the theme flag as read at that moment. Both layouts share the animated logo builder, and
 * the compact one can append a checkbox that reads and writes a boolean preference under the
 * stored key.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Media = System.Windows.Media;

namespace Artemis.FrontEnd.Splash
{
    /// <summary>
    /// Tela inicial exibida ao abrir o RaltaTix: dá boas-vindas e leva o usuário para
    /// a tela de configurações.
    /// A versão compacta usa fundo escuro; a expandida acompanha o tema (claro ou escuro).
    /// </summary>
    public class SplashPage
    {
        // VISUAL: paleta na identidade "Artemis" — azul (azul "Imperial")
        // + ciano/roxo do texto neon.
        private static readonly Media.Color Cyan     = (Media.Color)Media.ColorConverter.ConvertFromString("#00D9FF"); // neon principal
        /// <summary>
        /// These static colours, together with Cyan above, are parsed from hex strings once at type
        /// initialisation and shared by every instance. Cyan also drives most of the glow shadows,
        /// the logo fallback glyph and several gradients.
        /// </summary>
        private static readonly Media.Color CyanSoft = (Media.Color)Media.ColorConverter.ConvertFromString("#4BE5FF"); // variante clara
        private static readonly Media.Color BlueAccent = (Media.Color)Media.ColorConverter.ConvertFromString("#1E50A0"); // azul "Imperial"
        private static readonly Media.Color Purple   = (Media.Color)Media.ColorConverter.ConvertFromString("#8F65FF"); // par do gradiente
        private static readonly Media.Color PinkAccent = (Media.Color)Media.ColorConverter.ConvertFromString("#FF6B9D"); // accent ícone Sistemas
        private static readonly Media.Color White    = Media.Colors.White;
        private static readonly Media.Color TextDim  = (Media.Color)Media.ColorConverter.ConvertFromString("#9DB1D6");
        private static readonly Media.Color TextSoft = (Media.Color)Media.ColorConverter.ConvertFromString("#B0CCFF");

        // VISUAL: paleta tema claro — mesma identidade, versões escuras dos tons neon.
        private static readonly Media.Color LBrandBlue = (Media.Color)Media.ColorConverter.ConvertFromString("#1464BE");
        /// <summary>
        /// Light-theme counterparts to the dark palette, used only by the expanded layout when the
        /// theme flag is light. Each feature card pairs one dark accent with one of these: Cyan
        /// with LBrandBlue, CyanSoft with LTeal, PinkAccent with LOrange and Purple with LPurple.
        /// </summary>
        private static readonly Media.Color LTeal      = (Media.Color)Media.ColorConverter.ConvertFromString("#0B7A75");
        private static readonly Media.Color LOrange    = (Media.Color)Media.ColorConverter.ConvertFromString("#D96000");
        private static readonly Media.Color LPurple    = (Media.Color)Media.ColorConverter.ConvertFromString("#7B4FA0");
        private static readonly Media.Color LTextTitle = (Media.Color)Media.ColorConverter.ConvertFromString("#0F1B3D");
        private static readonly Media.Color LTextBody  = (Media.Color)Media.ColorConverter.ConvertFromString("#4A5568");
        private static readonly Media.Color LTextDim   = (Media.Color)Media.ColorConverter.ConvertFromString("#6B7280");
        private static readonly Media.Color LBorder    = (Media.Color)Media.ColorConverter.ConvertFromString("#C0C8DC");

        /// <summary>
        /// Invoked by both start buttons through a null-conditional call. When it is null the
        /// buttons still react to hover, but pressing them does nothing.
        /// </summary>
        private readonly Action _onComecar;
        /// <summary>
        /// Chosen once at construction and never rebuilt, so showing the other layout needs a new
        /// instance.
        /// </summary>
        private readonly bool _isCompact;
        /// <summary>
        /// Derived from the key: true only when the key is neither null nor empty. Only the compact
        /// builder reads it, to decide whether to append the checkbox.
        /// </summary>
        private readonly bool _mostrarNaoMostrar;
        /// <summary>
        /// Preference key that the checkbox reads once at build time and writes on every toggle.
        /// </summary>
        private readonly string _chaveNaoMostrar;

        /// <summary>
        /// Built once in the constructor and handed out unchanged by GetContent.
        /// </summary>
        private readonly UIElement _root;

        /// <summary>
        /// Constrói a tela de splash.
        /// </summary>
        /// <param name="onComecar">Callback disparado quando o usuário clica em "Começar".</param>
        /// <param name="isCompact">Se true, exibe versão compacta (três cards em grid de 5 colunas, centralizado); caso contrário, versão expandida (quatro cards em uma linha).</param>
        public SplashPage(Action onComecar, bool isCompact = true) : this(onComecar, isCompact, mostrarNaoMostrar: true)
        {
        }

        /// <summary>
        /// Constrói a tela de splash com controle sobre o checkbox "Não mostrar esta tela novamente".
        /// </summary>
        /// <param name="onComecar">Callback disparado quando o usuário clica em "Começar".</param>
        /// <param name="isCompact">Se true, exibe versão compacta (três cards em grid de 5 colunas, centralizado); caso contrário, versão expandida (quatro cards em uma linha).</param>
        /// <param name="mostrarNaoMostrar">Se true, exibe o checkbox "Não mostrar esta tela novamente" que persiste a chave 'splash_preferencias_oculto'. Quando false, oculta o checkbox independentemente da chave.</param>
        public SplashPage(Action onComecar, bool isCompact, bool mostrarNaoMostrar)
            : this(onComecar, isCompact, mostrarNaoMostrar ? "splash_preferencias_oculto" : null)
        {
        }

        /// <summary>
        /// Constrói a tela de splash com controle sobre o checkbox "Não mostrar esta tela novamente"
        /// e a chave de preferência usada para persisti-lo.
        /// </summary>
        /// <param name="onComecar">Callback disparado quando o usuário clica em "Começar".</param>
        /// <param name="isCompact">Se true, exibe versão compacta (três cards em grid de 5 colunas, centralizado); caso contrário, versão expandida (quatro cards em uma linha).</param>
        /// <param name="chaveNaoMostrar">Chave persistida pelo checkbox "Não mostrar novamente". Passe null/vazio para ocultar o checkbox.</param>
        public SplashPage(Action onComecar, bool isCompact, string chaveNaoMostrar)
        {
            // Both shorter constructors end here. The two-argument one passes mostrarNaoMostrar
            // true, which the middle constructor turns into the default key, while false becomes
            // null.
            _onComecar = onComecar;
            _isCompact = isCompact;
            _chaveNaoMostrar = chaveNaoMostrar;
            // An empty string counts the same as null, so "" also hides the checkbox.
            _mostrarNaoMostrar = !string.IsNullOrEmpty(chaveNaoMostrar);
            // The fields must be assigned before this call because the builders read _onComecar,
            // _mostrarNaoMostrar and _chaveNaoMostrar. The expanded builder also samples the theme
            // flag here, so switching theme later leaves this page in its old colours.
            _root = _isCompact ? _BuildCompact() : _BuildExpanded();
        }

        /// <summary>
        /// Returns the same instance on every call. A WPF element can have only one logical parent,
        /// so it must be detached from one host before it is placed in another.
        /// </summary>
        public UIElement GetContent() => _root;

        /// <summary>
        /// Compact layout: a Grid holding a decorative glow layer plus a centred vertical stack.
        /// The stack contains the logo, tracked title, subtitle, separator, description, three
        /// resource cards, badges, start button, info card and, when a key was given, the checkbox.
        /// No colour here consults the theme flag.
        /// </summary>
        private UIElement _BuildCompact()
        {
            var outer = new Grid();
            // Points are relative to the grid's bounds. The end point (0.4, 1) tilts the gradient
            // slightly off vertical, running from the top-left corner toward the bottom.
            outer.Background = new LinearGradientBrush(
                new GradientStopCollection {
                    new GradientStop((Media.Color)Media.ColorConverter.ConvertFromString("#0A1834"), 0.0),
                    new GradientStop((Media.Color)Media.ColorConverter.ConvertFromString("#0C1130"), 1.0)
                }, new Point(0, 0), new Point(0.4, 1));

            // Brilho radial discreto no topo (gradiente centrado no logo, alpha 56 → 0).
            outer.Children.Add(new Border
            {
                Width = 300, Height = 300,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -90, 0, 0),
                Background = new RadialGradientBrush(new GradientStopCollection
                {
                    new GradientStop(Media.Color.FromArgb(56, 46, 139, 224), 0.0),
                    new GradientStop(Media.Color.FromArgb(0,  46, 139, 224), 1.0)
                }),
                IsHitTestVisible = false
            });

            // The content stack is centred both ways in the outer grid. Its 26px side margins keep
            // content off the edges when the host is narrow. The glow square above has a -90 top
            // margin, which puts its 300px centre 60px below the grid's top edge.
            var host = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(26, 12, 26, 12)
            };

            // 84px logo with a 6px bottom margin; the expanded layout uses 64 and 2.
            host.Children.Add(_BuildLogo(84, 6));

            // Título com letter-spacing + glow neon
            var titulo = _TextoComTracking("RALTATIX", 34, Media.Brushes.White, FontWeights.Bold, 3);
            // The tracked title is a horizontal StackPanel with one TextBlock per character, so
            // centring the panel aligns the whole row. A DropShadowEffect with depth 0 spreads
            // evenly around every letter as a glow.
            titulo.HorizontalAlignment = HorizontalAlignment.Center;
            titulo.Margin = new Thickness(0, 4, 0, 6);
            titulo.Effect = new DropShadowEffect { Color = Cyan, ShadowDepth = 0, BlurRadius = 26, Opacity = 0.45 };
            host.Children.Add(titulo);

            // Subtítulo em itálica neon
            host.Children.Add(new TextBlock
            {
                Text = "Detalhe mais. Configure menos.",
                FontSize = 13.5, FontStyle = FontStyles.Italic,
                Foreground = new SolidColorBrush(Cyan),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14)
            });

            // Thin separator whose ends fade to transparent, between the subtitle and the
            // description.
            host.Children.Add(_SeparadorFino());

            // MaxWidth 330 makes long lines wrap inside the stack instead of widening it. The
            // embedded newline still forces a break after the first sentence.
            host.Children.Add(new TextBlock
            {
                Text = "Configurador de detalhamento MEP para o Revit.\n" +
                       "Famílias de anotação, regras por sistema e os padrões do seu projeto.",
                FontSize = 12.5,
                Foreground = new SolidColorBrush((Media.Color)Media.ColorConverter.ConvertFromString("#B8C9E4")),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 330,
                LineHeight = 19,
                Margin = new Thickness(0, 10, 0, 12)
            });

            // Grid de 5 colunas para os cards com ícone
            var gridRecursos = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Width = 378
            };
            // Columns alternate star and 9px: indexes 0, 2 and 4 are star-sized for cards, and 1
            // and 3 are fixed gaps. With Width 378, each card column gets (378 - 2 × 9) / 3 =
            // 120px.
            for (int i = 0; i < 5; i++)
                gridRecursos.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = i % 2 == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(9)
                });

            // All three icons are requested in their dark variant to match this layout's fixed
            // dark background. Each card's accent colour only paints its bottom bar.
            var cardFamilias = _CardRecurso(_IconFamilias(true),     "Famílias",      "Anotações e tags por disciplina.",         (Media.Color)Media.ColorConverter.ConvertFromString("#34D399"));
            var cardDetalhamento = _CardRecurso(_IconDetalhamento(true), "Detalhamento",  "Regras por sistema, do seu jeito.",      (Media.Color)Media.ColorConverter.ConvertFromString("#A78BFA"));
            var cardSistemas = _CardRecurso(_IconSistemas(true),      "Sistemas",      "Cores e nomes padronizados.",          (Media.Color)Media.ColorConverter.ConvertFromString("#60A5FA"));

            // Cards go only in the even columns; a card placed in an odd column would be squeezed
            // into a 9px gap.
            Grid.SetColumn(cardFamilias, 0);
            Grid.SetColumn(cardDetalhamento, 2);
            Grid.SetColumn(cardSistemas, 4);
            gridRecursos.Children.Add(cardFamilias);
            gridRecursos.Children.Add(cardDetalhamento);
            gridRecursos.Children.Add(cardSistemas);

            host.Children.Add(gridRecursos);

            // Badges contextuais
            var badges = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0)
            };
            // Three fixed labels in a horizontal row, centred under the cards.
            badges.Children.Add(_Badge("Revit 2022 – 2027"));
            badges.Children.Add(_Badge("MEP"));
            badges.Children.Add(_Badge("Hidrossanitário"));
            host.Children.Add(badges);

            // Children are stacked top to bottom in the order they are added, so the button and
            // info card always sit below the badges.
            host.Children.Add(_BotaoComecarGrande());
            host.Children.Add(_RodapeInfo());

            // Depends on _mostrarNaoMostrar, so a null or empty key leaves the stack ending with
            // the info card.
            if (_mostrarNaoMostrar)
                host.Children.Add(_CheckNaoMostrar());

            // Added after the glow layer, so it renders above it in the same grid cell. The glow
            // has IsHitTestVisible false and never takes mouse input from the logo beneath.
            outer.Children.Add(host);
            return outer;
        }

        // Layout EXPANDIDO.
        // Dark:  gradiente diagonal #0A1530 -> #160B26.
        // Light: fundo #F0F2F8 com card branco.
        // Logo 64px, badge, título 24, subtítulo 14, separador, texto 12pt lh18,
        // quatro cards em uma linha e botão "Começar".
        private UIElement _BuildExpanded()
        {
            // The theme is read once here. Every brush below is chosen from this snapshot, and the
            // helpers receive it as a parameter instead of reading the flag themselves.
            var isDark = Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro;
            var outer = new Grid();
            // Dark mode uses a corner-to-corner diagonal gradient. Light mode uses a flat
            // background, so the white card stands out through its shadow.
            if (isDark)
            {
                outer.Background = new LinearGradientBrush(
                    new GradientStopCollection {
                        new GradientStop((Media.Color)Media.ColorConverter.ConvertFromString("#0A1530"), 0.0),
                        new GradientStop((Media.Color)Media.ColorConverter.ConvertFromString("#160B26"), 1.0)
                    }, new Point(0, 0), new Point(1, 1));
            }
            else
            {
                outer.Background = new SolidColorBrush((Media.Color)Media.ColorConverter.ConvertFromString("#F0F2F8"));
            }

            // Card Artemis: ClipToBounds para respeitar CornerRadius 16
            var card = new Border
            {
                Margin = new Thickness(22, 16, 22, 16),
                CornerRadius = new CornerRadius(16),
                BorderThickness = new Thickness(1),
                ClipToBounds = true
            };
            // The dark card is a translucent panel (alpha 112 of 255, about 44%) over the
            // gradient, with a 38% border.
            if (isDark)
            {
                card.Background  = new SolidColorBrush(Media.Color.FromArgb(112, 14, 27, 51));
                card.BorderBrush = new SolidColorBrush(Media.Color.FromArgb(96, 42, 74, 122));
            }
            else
            {
                // The light card is opaque white and draws a soft, even shadow (depth 0, blur 24,
                // opacity 0.08) instead of relying on translucency.
                card.Background  = new SolidColorBrush(Media.Colors.White);
                card.BorderBrush = new SolidColorBrush(LBorder);
                card.Effect      = new DropShadowEffect
                {
                    Color      = (Media.Color)Media.ColorConverter.ConvertFromString("#202A3A"),
                    ShadowDepth = 0, BlurRadius = 24, Opacity = 0.08
                };
            }

            // The star row takes all the height left after the Auto footer row. This pins the
            // footer to the bottom of the card while the content centres in the remaining space.
            var cardGrid = new Grid();
            cardGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            cardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // A Transparent background, as opposed to none, makes the whole content row
            // hit-testable rather than only its drawn children.
            var contentRow = new Grid
            {
                Margin = new Thickness(16, 10, 16, 6),
                Background = Media.Brushes.Transparent
            };

            // MaxWidth 760 caps the content stack; the four-card row inside it has its own 720
            // cap.
            var host = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center,
                MaxWidth = 760
            };

            // Logo (64px)
            host.Children.Add(_BuildLogo(64, 2));

            // Badge: pill com texto 10px bold, padding 14/3
            host.Children.Add(_BuildPillBadge("CONFIGURACAO DO PLUGIN", isDark));

            // Título (24) + subtítulo
            var titulo = new TextBlock
            {
                Text = "Configurar RaltaTix", FontSize = 24, FontWeight = FontWeights.Bold,
                Foreground = isDark ? (Media.Brush)new SolidColorBrush(White) : (Media.Brush)new SolidColorBrush(LTextTitle),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 2)
            };
            // The glow is added only in dark mode; on the light background the title stays plain.
            if (isDark) titulo.Effect = new DropShadowEffect { Color = Cyan, ShadowDepth = 0, BlurRadius = 14, Opacity = 0.35 };
            host.Children.Add(titulo);

            // In dark mode the subtitle text is filled with a horizontal cyan-to-purple gradient
            // across its own bounds. In light mode it is solid brand blue.
            var sub = new TextBlock
            {
                Text = "Detalhe mais. Configure menos.",
                FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = isDark ? (Media.Brush)new LinearGradientBrush(
                                new GradientStopCollection { new GradientStop(Cyan, 0), new GradientStop(Purple, 1) },
                                new Point(0,0), new Point(1,0)) : (Media.Brush)new SolidColorBrush(LBrandBlue),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4)
            };
            host.Children.Add(sub);

            // Separador: dark 320px com gradiente transparent -> cyan -> purple -> transparent; light 280px sólido
            host.Children.Add(_BuildSeparator(isDark));

            // Body centralizado
            host.Children.Add(new TextBlock
            {
                Text = "Configure famílias, sistemas, cores e detalhamento uma unica vez.\n" +
                       "Exporte seu perfil para compartilhar entre equipe.",
                FontSize = 12,
                Foreground = isDark ? (Media.Brush)new SolidColorBrush(TextSoft) : (Media.Brush)new SolidColorBrush(LTextBody),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                LineHeight = 18,
                Margin = new Thickness(0, 8, 0, 12)
            });

            // Uma linha com quatro cards: Familias, Detalhamento, Sistemas, Ajuda
            var grid2 = new UniformGrid
            {
                Rows = 1, Columns = 4,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14),
                MaxWidth = 720
            };
            // Margin 6 nos lados forma o gap horizontal entre colunas.
            grid2.Children.Add(_FeatureCard(_IconFamilias(isDark),     "Familias",      "Templates e\ntipos padrao",         Cyan,        LBrandBlue, isDark));
            // Each call passes a dark and a light accent, and _FeatureCard picks one by isDark for
            // the icon glow and the hover border. The icon's own stroke colour is picked
            // separately by the icon builder.
            grid2.Children.Add(_FeatureCard(_IconDetalhamento(isDark), "Detalhamento",   "Toggles por\ntipo de vista",        CyanSoft,    LTeal,      isDark));
            grid2.Children.Add(_FeatureCard(_IconSistemas(isDark),     "Sistemas",       "Cores e palavras-\nchave MEP",      PinkAccent,  LOrange,    isDark));
            grid2.Children.Add(_FeatureCard(_IconAjuda(isDark),         "Ajuda",          "Dicas, fluxo\ne suporte",            Purple,      LPurple,    isDark));
            // UniformGrid gives every column the same width, equal to the widest card's desired
            // width, so one longer description widens all four. MaxWidth 720 limits each slot to
            // 180px, including the card's 6px side margins.
            host.Children.Add(grid2);

            // Botão "Começar" grande
            host.Children.Add(_BuildBotaoComecar(isDark));

            // Assembly order: stack into the content row (row 0), footer into row 1, the grid into
            // the card, and the card into the outer grid.
            contentRow.Children.Add(host);
            Grid.SetRow(contentRow, 0);
            cardGrid.Children.Add(contentRow);

            // Footer (borda superior de 1px + ícone de informação + texto)
            var footer = _BuildFooter(isDark);
            // Row 1 is the Auto row, so the footer takes only its own height.
            Grid.SetRow(footer, 1);
            cardGrid.Children.Add(footer);

            card.Child = cardGrid;
            outer.Children.Add(card);
            return outer;
        }

        /// <summary>
        /// Pill-shaped label: CornerRadius 12 on small text with 3px vertical padding gives it
        /// rounded ends. Dark mode uses a translucent horizontal gradient with a cyan border. Light
        /// mode uses a very faint blue fill (alpha 24) and a stronger border in the same blue
        /// (alpha 160).
        /// </summary>
        private UIElement _BuildPillBadge(string text, bool dark)
        {
            Media.Brush background;
            Media.Brush border;
            Media.Color foreground;
            if (dark)
            {
                // The two gradient stops differ only in RGB; both use alpha 102, about 40%.
                background = new LinearGradientBrush(
                    new GradientStopCollection { new GradientStop(Media.Color.FromArgb(102, 30, 80, 160), 0.0), new GradientStop(Media.Color.FromArgb(102, 107, 79, 160), 1.0) },
                    new Point(0, 0), new Point(1, 0));
                border = new SolidColorBrush(Media.Color.FromArgb(128, 75, 229, 255));
                foreground = CyanSoft;
            }
            else
            {
                background = new SolidColorBrush(Media.Color.FromArgb(24, 20, 100, 190));
                border = new SolidColorBrush(Media.Color.FromArgb(160, 20, 100, 190));
                foreground = LBrandBlue;
            }
            return new Border
            {
                Background = background,
                BorderBrush = border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 3, 14, 3),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 2),
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(foreground),
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            };
        }

        /// <summary>
        /// Returns a 2px by 320px gradient bar with a cyan glow in dark mode, or a 1px by 280px
        /// solid line in the border colour in light mode.
        /// </summary>
        private UIElement _BuildSeparator(bool dark)
        {
            if (dark)
            {
                var sep = new Border { Height = 2, Width = 320 };
                // The stops at 0.3 and 0.7 leave fully transparent ends, so the bar fades in from
                // and out to its edges.
                sep.Background = new LinearGradientBrush(
                    new GradientStopCollection
                    {
                        new GradientStop(Media.Colors.Transparent, 0),
                        new GradientStop(Cyan, 0.3),
                        new GradientStop(Purple, 0.7),
                        new GradientStop(Media.Colors.Transparent, 1)
                    }, new Point(0,0), new Point(1,0));
                sep.Effect = new DropShadowEffect { Color = Cyan, ShadowDepth = 0, BlurRadius = 10, Opacity = 0.7 };
                sep.HorizontalAlignment = HorizontalAlignment.Center;
                sep.Margin = new Thickness(0, 2, 0, 0);
                return sep;
            }
            else
            {
                // Separador light: 280, 1px, cor da borda
                return new Border
                {
                    Height = 1, Width = 280,
                    Background = new SolidColorBrush(LBorder),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 4, 0, 0)
                };
            }
        }

        /// <summary>
        /// Builds one expanded-layout feature card: an icon in a 28px host, a bold title and a
        /// two-line description. The accent is picked once from dark and captured by the hover
        /// handlers below.
        /// </summary>
        private UIElement _FeatureCard(UIElement icon, string title, string description, Media.Color accentDark, Media.Color accentLight, bool dark)
        {
            // accent depende do tema
            var accent = dark ? accentDark : accentLight;
            // Padding 10/12, ícone 28x28, título 12, descrição 10.
            var card = new Border
            {
                BorderThickness  = new Thickness(1),
                CornerRadius     = new CornerRadius(10),
                Padding          = new Thickness(10, 12, 10, 10),
                Margin           = new Thickness(6, 0, 6, 0),
                Cursor           = System.Windows.Input.Cursors.Hand
            };
            // The resting colours set here must match what the MouseLeave handlers restore,
            // because those handlers build new brushes instead of remembering the originals.
            if (dark)
            {
                // The dark resting fill and border both use alpha 85, a third opaque, so the page
                // gradient shows through.
                card.Background  = new SolidColorBrush(Media.Color.FromArgb(85, 16, 30, 58));
                card.BorderBrush = new SolidColorBrush(Media.Color.FromArgb(85, 42, 74, 122));
            }
            else
            {
                card.Background  = new SolidColorBrush(Media.Colors.White);
                card.BorderBrush = new SolidColorBrush(LBorder);
                card.Effect      = new DropShadowEffect
                {
                    Color       = (Media.Color)Media.ColorConverter.ConvertFromString("#202A3A"),
                    ShadowDepth = 0, BlurRadius = 12, Opacity = 0.07
                };
            }

            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };

            // A fixed 28×28 host centres the icon. In dark mode its shadow uses the card's accent,
            // so the glow colour follows the card rather than the icon's own stroke.
            var iconHost = new Grid { Width = 28, Height = 28, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 6) };
            if (dark) iconHost.Effect = new DropShadowEffect { Color = accent, ShadowDepth = 0, BlurRadius = 12, Opacity = 0.7 };
            iconHost.Children.Add(icon);
            stack.Children.Add(iconHost);

            stack.Children.Add(new TextBlock
            {
                Text       = title, FontSize = 12, FontWeight = FontWeights.Bold,
                Foreground = dark ? (Media.Brush)new SolidColorBrush(White) : (Media.Brush)new SolidColorBrush(LTextTitle),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 3)
            });
            // Descriptions carry explicit newlines and no wrapping, so each line is laid out
            // exactly as written in the call.
            stack.Children.Add(new TextBlock
            {
                Text       = description, FontSize = 10,
                Foreground = dark ? (Media.Brush)new SolidColorBrush(TextDim) : (Media.Brush)new SolidColorBrush(LTextDim),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                LineHeight = 13
            });

            card.Child = stack;

            if (dark)
            {
                // Dark hover keeps the accent's RGB but sets alpha 204 (80%) on the border, and
                // raises the background alpha from 85 to 128.
                card.MouseEnter += (s, e) =>
                {
                    card.BorderBrush = new SolidColorBrush(Media.Color.FromArgb(204, accent.R, accent.G, accent.B));
                    card.Background  = new SolidColorBrush(Media.Color.FromArgb(128, 20, 36, 68));
                };
                // Restores exactly the dark resting values set above.
                card.MouseLeave += (s, e) =>
                {
                    card.BorderBrush = new SolidColorBrush(Media.Color.FromArgb(85, 42, 74, 122));
                    card.Background  = new SolidColorBrush(Media.Color.FromArgb(85, 16, 30, 58));
                };
            }
            else
            {
                // Light hover tints the border with the accent at alpha 160 and the background at
                // alpha 8, about 3%, which is barely visible over white.
                card.MouseEnter += (s, e) =>
                {
                    card.BorderBrush = new SolidColorBrush(Media.Color.FromArgb(160, accent.R, accent.G, accent.B));
                    card.Background  = new SolidColorBrush(Media.Color.FromArgb(8, accent.R, accent.G, accent.B));
                };
                card.MouseLeave += (s, e) =>
                {
                    // Restores the light resting border and white fill.
                    card.BorderBrush = new SolidColorBrush(LBorder);
                    card.Background  = new SolidColorBrush(Media.Colors.White);
                };
            }

            return card;
        }

        // Ícones baseados em path
        private UIElement _IconFamilias(bool dark)
        {
            // viewbox 28x28, stroke 2.2
            var stroke = new SolidColorBrush(dark ? Cyan : LBrandBlue);
            // The geometry spans roughly 2 to 34 units, and the Viewbox below scales the whole
            // path into 28px, stroke included. As a result, the 2.2 stroke renders thinner than
            // 2.2px. The shape is a closed hexagon plus three lines from the top, left and right
            // vertices to (18,18).
            var path = new Path
            {
                Stroke           = stroke,
                StrokeThickness  = 2.2,
                StrokeLineJoin   = PenLineJoin.Round,
                Fill             = Media.Brushes.Transparent,
                Data             = Geometry.Parse(
                    // Família: hexágono com arestas internas formando um cubo 3D
                    "M 18,2 L 33,11 L 33,25 L 18,34 L 3,25 L 3,11 Z " +
                    "M 18,2 L 18,18 M 3,11 L 18,18 M 33,11 L 18,18")
            };
            // A Viewbox with a fixed 28×28 size scales its child uniformly to fit, keeping the
            // aspect ratio.
            return new Viewbox { Width = 28, Height = 28, Child = path };
        }

        private UIElement _IconDetalhamento(bool dark)
        {
            var stroke = new SolidColorBrush(dark ? CyanSoft : LTeal);
            // Each circle is drawn as two half arcs, because an arc whose end equals its start
            // draws nothing. The circles share centre (18,18) with radii 15, 10 and 5; the first
            // starts at x = 3 and moves +30, then -30.
            var path = new Path
            {
                Stroke          = stroke,
                StrokeThickness = 2.2,
                Fill            = Media.Brushes.Transparent,
                Data            = Geometry.Parse(
                    // Detalhamento: três círculos concêntricos — remete a zoom de detalhe.
                    "M 3,18 a 15,15 0 1,0 30,0 a 15,15 0 1,0 -30,0 " +
                    "M 8,18 a 10,10 0 1,0 20,0 a 10,10 0 1,0 -20,0 " +
                    "M 13,18 a 5,5 0 1,0 10,0 a 5,5 0 1,0 -10,0")
            };
            return new Viewbox { Width = 28, Height = 28, Child = path };
        }

        private UIElement _IconSistemas(bool dark)
        {
            // Eight short rays, four axis-aligned and four diagonal, surround two circles of
            // radius 12 and 4 centred at (18,18). Round caps soften the ray ends.
            var stroke = new SolidColorBrush(dark ? PinkAccent : LOrange);
            var path = new Path
            {
                Stroke            = stroke,
                StrokeThickness   = 2.2,
                StrokeLineJoin    = PenLineJoin.Round,
                StrokeStartLineCap= PenLineCap.Round,
                StrokeEndLineCap  = PenLineCap.Round,
                Fill              = Media.Brushes.Transparent,
                Data              = Geometry.Parse(
                    "M 18,2 L 18,7 M 18,29 L 18,34 M 2,18 L 7,18 M 29,18 L 34,18 " +
                    "M 7,7 L 10,10 M 26,26 L 29,29 M 26,10 L 29,7 M 7,29 L 10,26 " +
                    "M 6,18 a 12,12 0 1,0 24,0 a 12,12 0 1,0 -24,0 " +
                    "M 14,18 a 4,4 0 1,0 8,0 a 4,4 0 1,0 -8,0")
            };
            return new Viewbox { Width = 28, Height = 28, Child = path };
        }

        private UIElement _IconAjuda(bool dark)
        {
            // Círculo com "?" dentro
            var stroke = new SolidColorBrush(dark ? Purple : LPurple);
            // Unlike the other icons this one is a 28×28 Grid, not a Viewbox, so the 25px ellipse
            // and the 17pt glyph are drawn at their own sizes.
            var grid = new Grid { Width = 28, Height = 28 };
            grid.Children.Add(new Ellipse
            {
                Width = 25, Height = 25,
                Stroke = stroke, StrokeThickness = 2,
                Fill = Media.Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            });
            // Uses the same brush instance as the ellipse stroke. The -2 top margin nudges the
            // glyph up so it looks centred in the circle.
            grid.Children.Add(new TextBlock
            {
                Text       = "?", FontSize = 17, FontWeight = FontWeights.Bold,
                Foreground = stroke,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Margin     = new Thickness(0, -2, 0, 0)
            });
            return grid;
        }

        /// <summary>
        /// Returns a centred Grid holding the logo image plus a glowing copy, or a fallback glyph,
        /// and starts its looping animation. The order scale, skew, translate, rotate must stay as
        /// is, because the animation addresses the group's children by index 0 to 3.
        /// </summary>
        private UIElement _BuildLogo(double size, double marginBottom)
        {
            var host = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, marginBottom)
            };

            // Transform composto para animação de respiração: escala + skew + translação Y + rotação.
            double half = size / 2;
            // Scale, skew and rotate pivot on (half, half), the centre of a size×size square; for
            // 84 that is (42, 42). That is the visual centre whenever the host is size wide and
            // tall, as the image branch makes it.
            var scaleT  = new ScaleTransform(1, 1, half, half);
            var skewT   = new SkewTransform(0, 0, half, half);
            var transT  = new TranslateTransform(0, 0);
            var rotT    = new RotateTransform(0, half, half);
            var composite = new TransformGroup();
            composite.Children.Add(scaleT);
            composite.Children.Add(skewT);
            composite.Children.Add(transT);
            composite.Children.Add(rotT);
            // RenderTransform changes drawing only, so the animated motion never shifts
            // neighbouring elements in the layout.
            host.RenderTransform = composite;

            // Creating the bitmap from the pack URI can throw when the resource is missing. Any
            // exception falls through to the glyph branch instead of failing the page.
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/Artemis.Core;component/Imagens/Logotipo/IconLightBlue.png"));

                // The base image is drawn at 92% opacity; the copy below reuses the same bitmap
                // object.
                host.Children.Add(new Image
                {
                    Source = bmp, Width = size, Height = size,
                    Opacity = 0.92
                });

                // Glow por cima: DropShadow ciano com BlurRadius largo (efeito bloom)
                var glow = new Image
                {
                    Source  = bmp, Width = size, Height = size,
                    Opacity = 0.55,
                    Effect  = new DropShadowEffect
                    {
                        Color       = Cyan,
                        ShadowDepth = 0,
                        BlurRadius  = 40,
                        Opacity     = 1.0
                    }
                };
                // The glow copy must be the second child, because _StartLogoAnimation looks for an
                // Image with a DropShadowEffect at index 1 to animate its blur.
                host.Children.Add(glow);
            }
            catch
            {
                // Fallback: símbolo gráfico simples
                host.Children.Add(new TextBlock
                {
                    Text = "✦",
                    FontSize = size * 0.7,
                    Foreground = new SolidColorBrush(Cyan),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Effect = new DropShadowEffect { Color = Cyan, ShadowDepth = 0, BlurRadius = 30, Opacity = 0.8 }
                });
            }

            // Called for both branches. With the fallback glyph the grid has a single child, so
            // only the transform animations run.
            _StartLogoAnimation(scaleT, skewT, transT, rotT, host);
            return host;
        }

        /// <summary>
        /// Runs every animation against target through property paths into its RenderTransform.
        /// Those paths index the TransformGroup children, so they rely on the order built in
        /// _BuildLogo.
        /// </summary>
        private void _StartLogoAnimation(ScaleTransform scale, SkewTransform skew, TranslateTransform translate,
                                        RotateTransform rotate, FrameworkElement target)
        {
            // Animação de respiração + bobbing + skew/rotate sutis, em loop infinito.
            var storyboard = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };

            // One KeySpline is shared by all segments: each segment starts and ends slowly and
            // moves fastest in the middle.
            var ease = new KeySpline(0.4, 0, 0.6, 1);

            // Pulse: ScaleX 1.0 → 0.82 → 1.0 → 0.82 → 1.0 (6s)
            var pulse = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(6) };
            // Only ScaleX is animated and ScaleY stays 1. The logo therefore narrows to 82% and
            // back twice per 6s loop, a horizontal squeeze rather than a uniform pulse.
            pulse.KeyFrames.Add(new SplineDoubleKeyFrame(1.0,  KeyTime.FromPercent(0.0)));
            pulse.KeyFrames.Add(new SplineDoubleKeyFrame(0.82, KeyTime.FromPercent(0.25), ease));
            pulse.KeyFrames.Add(new SplineDoubleKeyFrame(1.0,  KeyTime.FromPercent(0.5), ease));
            pulse.KeyFrames.Add(new SplineDoubleKeyFrame(0.82, KeyTime.FromPercent(0.75), ease));
            pulse.KeyFrames.Add(new SplineDoubleKeyFrame(1.0,  KeyTime.FromPercent(1.0), ease));
            Storyboard.SetTarget(pulse, target);
            // Index [0] in the path is scaleT, the first child added to the group.
            Storyboard.SetTargetProperty(pulse, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            storyboard.Children.Add(pulse);

            // Skew leve (~3 graus) para efeito "2.5D wobble"
            var skewAnim = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(6) };
            skewAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0,     KeyTime.FromPercent(0.0)));
            // Skew reaches -3 degrees at 1.5s, when the first squeeze is deepest, and +3 at 4.5s,
            // during the second. The two compressions therefore lean in opposite directions.
            skewAnim.KeyFrames.Add(new SplineDoubleKeyFrame(-3,    KeyTime.FromPercent(0.25), ease));
            skewAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0,     KeyTime.FromPercent(0.5),  ease));
            skewAnim.KeyFrames.Add(new SplineDoubleKeyFrame(3,     KeyTime.FromPercent(0.75), ease));
            skewAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0,     KeyTime.FromPercent(1.0),  ease));
            Storyboard.SetTarget(skewAnim, target);
            Storyboard.SetTargetProperty(skewAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(SkewTransform.AngleY)"));
            storyboard.Children.Add(skewAnim);

            // Vertical bob (6px) — efeito "flutuando"
            var bobAnim = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(4) };
            // The storyboard's own duration defaults to its longest child, 6s. The 4s bob
            // therefore rises 6px and returns, then holds at 0 for 2s before the whole storyboard
            // repeats.
            bobAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0,  KeyTime.FromPercent(0.0)));
            bobAnim.KeyFrames.Add(new SplineDoubleKeyFrame(-6, KeyTime.FromPercent(0.5), ease));
            bobAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0,  KeyTime.FromPercent(1.0), ease));
            Storyboard.SetTarget(bobAnim, target);
            Storyboard.SetTargetProperty(bobAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.Y)"));
            storyboard.Children.Add(bobAnim);

            // Leve rotação sutil (~2 graus)
            var rotAnim = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(6) };
            // Rotation swings to -2 and +2 degrees on the same beats as the skew, reinforcing the
            // same wobble.
            rotAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0,  KeyTime.FromPercent(0.0)));
            rotAnim.KeyFrames.Add(new SplineDoubleKeyFrame(-2, KeyTime.FromPercent(0.25), ease));
            rotAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0,  KeyTime.FromPercent(0.5),  ease));
            rotAnim.KeyFrames.Add(new SplineDoubleKeyFrame(2,  KeyTime.FromPercent(0.75), ease));
            rotAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0,  KeyTime.FromPercent(1.0),  ease));
            Storyboard.SetTarget(rotAnim, target);
            Storyboard.SetTargetProperty(rotAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(RotateTransform.Angle)"));
            storyboard.Children.Add(rotAnim);

            // Glow pulse: BlurRadius oscila entre 30 e 55
            if (target is Grid g && g.Children.Count >= 2 && g.Children[1] is Image glow && glow.Effect is DropShadowEffect ds)
            {
                // Runs on the effect directly, outside the storyboard, with its own 3s
                // auto-reversing cycle: 30 to 55 and back every 6s. It starts immediately rather
                // than on Loaded, and overrides the blur of 40 set in _BuildLogo.
                var glowPulse = new DoubleAnimation
                {
                    From = 30, To = 55,
                    Duration = TimeSpan.FromSeconds(3),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                };
                ds.BeginAnimation(DropShadowEffect.BlurRadiusProperty, glowPulse);
            }

            // The storyboard starts on Loaded, and again on every later Loaded event, such as
            // after the element is removed and re-added. isControllable true lets it be paused or
            // stopped later through the same target.
            target.Loaded += (s, e) => storyboard.Begin(target, /*isControllable*/ true);
        }

        /// <summary>
        /// Simulates letter spacing by giving each character its own TextBlock followed by a right
        /// margin of espaco, or half that for a space. For eight letters with espaco 3, that adds
        /// 24px, including 3px trailing after the last letter. Separate TextBlocks also mean no
        /// kerning between adjacent letters.
        /// </summary>
        private StackPanel _TextoComTracking(string texto, double tamanho, Media.Brush cor, FontWeight peso, double espaco)
        {
            var painel = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (char c in texto)
            {
                painel.Children.Add(new TextBlock
                {
                    Text        = c.ToString(),
                    FontSize    = tamanho,
                    FontWeight  = peso,
                    Foreground  = cor,
                    Margin      = new Thickness(0, 0, c == ' ' ? espaco * 0.5 : espaco, 0)
                });
            }
            return painel;
        }

        private UIElement _SeparadorFino()
        {
            // Compact-layout separator: 1.5px tall and 220px wide, with cyan peaking at the centre
            // and fading to transparent at both ends.
            var container = new Border { Height = 1.5, Width = 220 };
            container.Background = new LinearGradientBrush(
                new GradientStopCollection {
                    new GradientStop(Media.Colors.Transparent, 0.0),
                    new GradientStop(Cyan, 0.5),
                    new GradientStop(Media.Colors.Transparent, 1.0)
                }, new Point(0, 0), new Point(1, 0));
            container.HorizontalAlignment = HorizontalAlignment.Center;
            return container;
        }

        /// <summary>
        /// Compact resource card with fixed dark-style colours: a light-blue fill at alpha 26
        /// (about 10%) and a border at alpha 51 (20%). It holds the icon, title, wrapping
        /// description and a short bar in the accent colour.
        /// </summary>
        private UIElement _CardRecurso(UIElement icone, string titulo, string descricao, Media.Color accent)
        {
            var card = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background   = new SolidColorBrush(Media.Color.FromArgb(26, 154, 196, 255)),
                BorderBrush  = new SolidColorBrush(Media.Color.FromArgb(51, 94, 138, 208)),
                BorderThickness = new Thickness(1),
                Padding      = new Thickness(10, 14, 10, 12)
            };

            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };

            // Ícone (área de 46px de altura)
            var iconHost = new Grid { Height = 46, Margin = new Thickness(0, 0, 0, 10) };
            // The 46px-high host is taller than the 28px icons passed in. An explicitly sized
            // child with stretch alignment is centred, so the extra space splits above and below.
            iconHost.Children.Add(icone);
            stack.Children.Add(iconHost);

            stack.Children.Add(new TextBlock
            {
                Text        = titulo,
                FontSize    = 12.5,
                FontWeight  = FontWeights.Bold,
                Foreground  = Media.Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center
            });

            // Wraps within the card's 120px column less its 10px side padding and border, about
            // 98px of text width, at a fixed 14px line height.
            stack.Children.Add(new TextBlock
            {
                Text       = descricao,
                FontSize   = 10,
                Foreground = new SolidColorBrush((Media.Color)Media.ColorConverter.ConvertFromString("#9DB1D6")),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 14,
                Margin = new Thickness(0, 5, 0, 10)
            });

            // Divisor accent (barra de 28x3 na cor de destaque do card)
            stack.Children.Add(new Border
            {
                Width = 28, Height = 3,
                CornerRadius = new CornerRadius(1.5),
                Background = new SolidColorBrush(accent),
                HorizontalAlignment = HorizontalAlignment.Center
            });

            card.Child = stack;
            return card;
        }

        /// <summary>
        /// Compact start button: a Border acting as a pill, height 50 with corner radius 25, so
        /// both ends are semicircles. It stretches to the width of the stack, unlike the expanded
        /// button, which sizes to its content.
        /// </summary>
        private UIElement _BotaoComecarGrande()
        {
            // Botão pill de 50px de altura, gradiente azul (#2F6FEA) → roxo (#8B4FE8), glow shadow.
            var btn = new Border
            {
                Height      = 50,
                CornerRadius = new CornerRadius(25),
                Cursor      = System.Windows.Input.Cursors.Hand,
                Margin      = new Thickness(0, 12, 0, 10),
                Background  = new LinearGradientBrush(
                    new GradientStopCollection {
                        new GradientStop((Media.Color)Media.ColorConverter.ConvertFromString("#2F6FEA"), 0.0),
                        new GradientStop((Media.Color)Media.ColorConverter.ConvertFromString("#8B4FE8"), 1.0)
                    }, new Point(0, 0), new Point(1, 0))
            };
            btn.Effect = new DropShadowEffect
            {
                Color = (Media.Color)Media.ColorConverter.ConvertFromString("#4F7BF0"),
                ShadowDepth = 0, BlurRadius = 24, Opacity = 0.55
            };

            // Star, label and arrow sit in one row. Both paths use Stretch None at 20×20, so their
            // coordinates are drawn as given, in pixels.
            var host = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Estrela de quatro pontas antes do texto
            host.Children.Add(new Path
            {
                Data = Geometry.Parse("M 10,3 L 12,8 L 17,10 L 12,12 L 10,17 L 8,12 L 3,10 L 8,8 Z"),
                Fill = Media.Brushes.White,
                Stretch = Media.Stretch.None,
                Width = 20, Height = 20,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            });
            host.Children.Add(new TextBlock
            {
                Text = "Começar", FontSize = 16, FontWeight = FontWeights.Bold,
                Foreground = Media.Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            });
            host.Children.Add(new Path
            {
                Data = Geometry.Parse("M 4,10 L 16,10 M 11,5 L 16,10 L 11,15"),
                Stroke = Media.Brushes.White, StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Stretch = Media.Stretch.None,
                Width = 20, Height = 20,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            });

            btn.Child = host;

            // Marca Handled antes de chamar o callback, evitando que o clique
            // suba para o host do plugin (onComecar substitui esta pagina pela de configuracoes).
            btn.MouseLeftButtonDown += (s2, e2) => { e2.Handled = true; _onComecar?.Invoke(); };
            // Hover dims the button to 90% opacity and leave restores 1.0. The callback above
            // fires on mouse press rather than on a full click.
            btn.MouseEnter += (s2, e2) => { btn.Opacity = 0.9; };
            btn.MouseLeave += (s2, e2) => { btn.Opacity = 1.0; };

            return btn;
        }

        /// <summary>
        /// Compact info card: a two-column grid with an Auto column for the 22px icon and a star
        /// column for the text. The text wraps in whatever width remains.
        /// </summary>
        private UIElement _RodapeInfo()
        {
            var card = new Border
            {
                CornerRadius    = new CornerRadius(10),
                Background      = new SolidColorBrush(Media.Color.FromArgb(20, 154, 196, 255)),
                BorderBrush     = new SolidColorBrush(Media.Color.FromArgb(40, 94, 138, 208)),
                BorderThickness = new Thickness(1),
                Padding         = new Thickness(14, 10, 14, 10)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Ícone info (22x22)
            var infoIcon = new Path
            {
                Data = Geometry.Parse(
                    "M 11,2.4 A 8.6,8.6 0 1 1 10.99,2.4 Z " +
                    "M 11,6.2 L 11,6.5 " +
                    "M 11,9.2 L 11,15.6"),
                Stroke = new SolidColorBrush((Media.Color)Media.ColorConverter.ConvertFromString("#5B9BF5")),
                StrokeThickness = 1.5,
                Fill = Media.Brushes.Transparent,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Stretch = Media.Stretch.None,
                Width = 22, Height = 22,
                Margin = new Thickness(0, 0, 11, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The circle is one arc from (11, 2.4) to (10.99, 2.4). An arc whose endpoints
            // coincide draws nothing, so the 0.01 offset yields an almost full circle of radius
            // 8.6 around (11, 11), closed by Z. The 0.3-long segment with round caps renders as a
            // dot, and the longer one as the stem.
            Grid.SetColumn(infoIcon, 0);
            grid.Children.Add(infoIcon);

            // Texto info (quebra de linha automática)
            var textoInfo = new TextBlock
            {
                Text = "O que você configurar aqui vale para todo o detalhamento do projeto.",
                FontSize = 11,
                Foreground = new SolidColorBrush((Media.Color)Media.ColorConverter.ConvertFromString("#9DB1D6")),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 16,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(textoInfo, 1);
            grid.Children.Add(textoInfo);

            card.Child = grid;
            return card;
        }

        /// <summary>
        /// Checkbox "Não mostrar esta tela novamente" — lê/grava a preferência da propriedade configurada (default 'splash_preferencias_oculto').
        /// Caixa de 16px com tique branco.
        /// </summary>
        private UIElement _CheckNaoMostrar()
        {
            // The key is copied into a local captured by the click handler. This method is only
            // called when the key is non-empty.
            var chave = _chaveNaoMostrar;
            // Read once, when the page is built; false is passed to the reader as the default.
            bool marcado = Artemis.FrontEnd.Shared.PreferenciasUI.Ler(chave, false);

            // A 16px Border serves as the box. Its fill and border colour are set only by pintar
            // below, so they stay unset until that first call.
            var caixa = new Border
            {
                Width = 16, Height = 16,
                CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(1.4),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 9, 0)
            };
            // Tick path drawn in pixel coordinates inside the 16px box; it is visible only while
            // checked.
            var tique = new Path
            {
                Data = Geometry.Parse("M 4,8.4 L 6.8,11.2 L 12,5.6"),
                Stroke = Media.Brushes.White, StrokeThickness = 1.9,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
                Stretch = Media.Stretch.None, Width = 16, Height = 16
            };
            caixa.Child = tique;

            var rotulo = new TextBlock
            {
                Text = "Não mostrar esta tela novamente",
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center
            };

            // The whole row, box and label together, is the hover and click target.
            var linha = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 14, 0, 0),
                Background = Media.Brushes.Transparent,   // ampliar a área de clique sem pintar fundo
                Children = { caixa, rotulo }
            };

            // Repaints every visual purely from marcado, making it the single place that defines
            // the checked and unchecked looks. Hover changes are temporary and are undone by
            // calling it again.
            Action pintar = () =>
            {
                caixa.Background = marcado ? new SolidColorBrush((Media.Color)Media.ColorConverter.ConvertFromString("#2F6FEA")) : Media.Brushes.Transparent;
                caixa.BorderBrush = new SolidColorBrush(marcado ? (Media.Color)Media.ColorConverter.ConvertFromString("#2F6FEA") : Media.Color.FromArgb(102, 157, 177, 214));
                tique.Visibility  = marcado ? Visibility.Visible : Visibility.Collapsed;
                rotulo.Foreground = new SolidColorBrush(marcado ? (Media.Color)Media.ColorConverter.ConvertFromString("#C7D6EE") : (Media.Color)Media.ColorConverter.ConvertFromString("#7E93B8"));
            };
            // The initial paint makes the row match the stored value before it is first shown.
            pintar();

            // Feedback de hover: borda da caixa e rótulo ganham destaque.
            linha.MouseEnter += (s2, e2) =>
            {
                caixa.BorderBrush = new SolidColorBrush((Media.Color)Media.ColorConverter.ConvertFromString("#2F6FEA"));
                rotulo.Foreground = new SolidColorBrush((Media.Color)Media.ColorConverter.ConvertFromString("#C7D6EE"));
            };
            // Leaving restores the colours for the current state and discards the hover highlight.
            linha.MouseLeave += (s2, e2) => pintar();
            linha.MouseLeftButtonDown += (s2, e2) =>
            {
                // Handled stops the press from bubbling to parent elements.
                e2.Handled = true;
                // Flip, repaint, then persist, so the stored value equals what the box shows after
                // the click. The repaint also replaces the hover colours while the pointer is
                // still over the row, until the next MouseEnter.
                marcado = !marcado;
                pintar();
                Artemis.FrontEnd.Shared.PreferenciasUI.Gravar(chave, marcado);
            };
            return linha;
        }

        private UIElement _Badge(string texto)
        {
            // Small rounded label with fixed dark colours. Its 4px side margins put 8px between
            // adjacent badges.
            return new Border
            {
                Background    = new SolidColorBrush((Media.Color)Media.ColorConverter.ConvertFromString("#1A2A4A")),
                BorderBrush   = new SolidColorBrush((Media.Color)Media.ColorConverter.ConvertFromString("#2A4A7A")),
                BorderThickness = new Thickness(1),
                CornerRadius  = new CornerRadius(10),
                Padding       = new Thickness(10, 4, 10, 4),
                Margin        = new Thickness(4, 0, 4, 0),
                Child = new TextBlock
                {
                    Text = texto, FontSize = 10, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush((Media.Color)Media.ColorConverter.ConvertFromString("#7090C0"))
                }
            };
        }

        /// <summary>
        /// Expanded start button: sized to its label plus 48px horizontal padding and centred. Its
        /// fill and glow depend on the theme: blur 22 at 80% opacity in dark mode, 12 at 35% in
        /// light mode.
        /// </summary>
        private UIElement _BuildBotaoComecar(bool dark)
        {
            Media.Brush background;
            Media.Color shadow;
            if (dark)
            {
                // Botão "Começar" com gradiente horizontal (BlueAccent → Purple)
                background = new LinearGradientBrush(
                    new GradientStopCollection { new GradientStop(BlueAccent, 0.0), new GradientStop(Purple, 1.0) },
                    new Point(0, 0), new Point(1, 0));
                shadow = BlueAccent;
            }
            else
            {
                // Light: preenchimento azul marca sólido com texto branco
                background = new SolidColorBrush(LBrandBlue);
                shadow     = LBrandBlue;
            }

            var btn = new Border
            {
                Background   = background,
                CornerRadius = new CornerRadius(22),
                Padding      = new Thickness(48, 10, 48, 10),
                HorizontalAlignment = HorizontalAlignment.Center,
                Cursor       = System.Windows.Input.Cursors.Hand,
                Effect       = new DropShadowEffect { Color = shadow, ShadowDepth = 0, BlurRadius = dark ? 22 : 12, Opacity = dark ? 0.8 : 0.35 }
            };

            btn.Child = _BuildBotaoComecarContent();

            // Hover dims the button to 92% opacity, restored on leave.
            btn.MouseEnter += (s, e) => { btn.Opacity = 0.92; };
            btn.MouseLeave += (s, e) => { btn.Opacity = 1.0; };
            // Fires on mouse press. Here the event is not marked handled, so it keeps bubbling to
            // ancestors after the callback returns.
            btn.MouseLeftButtonDown += (s, e) => _onComecar?.Invoke();

            return btn;
        }

        /// <summary>
        /// Label and arrow in a row, both white in either theme because both button fills are
        /// saturated. The arrow path spans 0 to 12 across a 14×12 box.
        /// </summary>
        private UIElement _BuildBotaoComecarContent()
        {
            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center
            };
            content.Children.Add(new TextBlock
            {
                Text = "Começar", FontSize = 14, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(White),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            });
            content.Children.Add(new Path
            {
                Stroke = new SolidColorBrush(White), StrokeThickness = 2.2,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round, Fill = Media.Brushes.Transparent,
                Data = Geometry.Parse("M 0,6 L 11,6 M 7,1 L 12,6 L 7,11"),
                Width = 14, Height = 12, VerticalAlignment = VerticalAlignment.Center
            });
            return content;
        }

        // Footer: borda superior de 1px, ícone de informação (círculo com "i") e texto.
        private UIElement _BuildFooter(bool dark)
        {
            // Four brushes are picked per theme up front and then used in the tree below.
            // heartbeatBrush colours both the circle and the "i" of the info icon.
            Media.Brush fillBg, fillBorder, heartbeatBrush, fg;
            if (dark)
            {
                fillBg = new SolidColorBrush(Media.Color.FromArgb(85, 7, 16, 36));
                fillBorder = new SolidColorBrush(Media.Color.FromArgb(64, 42, 74, 122));
                heartbeatBrush = new SolidColorBrush(CyanSoft);
                fg = new SolidColorBrush(TextDim);
            }
            else
            {
                fillBg = new SolidColorBrush((Media.Color)Media.ColorConverter.ConvertFromString("#F0F2F8"));
                fillBorder = new SolidColorBrush(LBorder);
                heartbeatBrush = new SolidColorBrush(LBrandBlue);
                fg = new SolidColorBrush(LTextDim);
            }

            // Named grid but built as a Border with only a top border, which gives the 1px rule
            // separating the footer from the content above.
            var grid = new Border
            {
                Background = fillBg,
                BorderBrush = fillBorder,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(14, 6, 14, 6)
            };

            var host = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Ícone de informação 14px (círculo com "i")
            var pulse = new Grid { Width = 14, Height = 14, Margin = new Thickness(0, 0, 8, 0) };
            // The 14px circle and the italic "i" share one grid cell. The -1 top margin lifts the
            // glyph so it sits visually centred.
            pulse.Children.Add(new Ellipse
            {
                Width = 14, Height = 14,
                Stroke = heartbeatBrush,
                StrokeThickness = 1.2,
                Fill = Media.Brushes.Transparent
            });
            pulse.Children.Add(new TextBlock
            {
                Text = "i",
                FontSize = 9, FontWeight = FontWeights.Bold, FontStyle = FontStyles.Italic,
                Foreground = heartbeatBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -1, 0, 0)
            });
            host.Children.Add(pulse);
            // No wrapping is set and the horizontal StackPanel offers unlimited width, so the text
            // stays on one line whatever the card width.
            host.Children.Add(new TextBlock
            {
                Text = "Importe ou exporte seu perfil no cabecalho e salve as alteracoes com \"Salvar como Modelo\".",
                FontSize = 10,
                Foreground = fg,
                LineHeight = 13,
                VerticalAlignment = VerticalAlignment.Center
            });

            grid.Child = host;
            return grid;
        }

    }
}
