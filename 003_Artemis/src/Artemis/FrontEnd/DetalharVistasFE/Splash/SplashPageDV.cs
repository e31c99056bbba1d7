/*
 * Builds the WPF element tree for a splash page in one of two layouts, chosen once in the
 * constructor: a compact centered column, or a full rounded card with feature tiles and a footer.
 * The tree is built eagerly, and GetContent hands out that single root. Both layouts share the
 * static palette and the logo builder, which attaches a looping storyboard to the logo. Both
 * layouts also build a start button that calls the caller-supplied callback when the left mouse
 * button is pressed. The class holds no mutable state after construction, so the callback and the
 * layout flag are fixed for the page's lifetime.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Artemis.FrontEnd.DetalharVistasFE.Splash
{
    public class SplashPageDV
    {
        /// <summary>
        /// Palette shared by both layouts; parsed once per type and reused by every brush and
        /// shadow the builders create.
        /// </summary>
        private static readonly Color Cyan = (Color)ColorConverter.ConvertFromString("#00D9FF");
        private static readonly Color CyanSoft = (Color)ColorConverter.ConvertFromString("#4BE5FF");
        private static readonly Color BlueAccent = (Color)ColorConverter.ConvertFromString("#1E50A0");
        private static readonly Color Purple = (Color)ColorConverter.ConvertFromString("#8F65FF");
        private static readonly Color PinkAccent = (Color)ColorConverter.ConvertFromString("#FF6B9D");
        private static readonly Color White = Colors.White;
        private static readonly Color TextDim = (Color)ColorConverter.ConvertFromString("#9DB1D6");
        private static readonly Color TextSoft = (Color)ColorConverter.ConvertFromString("#B0CCFF");

        /// <summary>
        /// Callback run by either start button; it may be null, because both buttons invoke it
        /// through the null-conditional operator, so a null callback makes a click do nothing.
        /// </summary>
        private readonly Action _onComecar;
        /// <summary>
        /// Layout flag read only in the constructor; changing it later would have no effect because
        /// the tree is already built.
        /// </summary>
        private readonly bool _isCompact;
        /// <summary>
        /// Root of the tree built in the constructor, held so the same element is returned on every
        /// GetContent call instead of being rebuilt.
        /// </summary>
        private readonly UIElement _root;

        public SplashPageDV(Action onComecar, bool isCompact = false)
        {
            _onComecar = onComecar;
            _isCompact = isCompact;
            // The tree is built here, after both fields are assigned, because the start-button
            // handlers capture this instance and read _onComecar when clicked.
            _root = _isCompact ? _BuildCompact() : _Build();
        }

        /// <summary>
        /// Returns the same instance on each call, so the element can sit in only one visual parent
        /// at a time.
        /// </summary>
        public UIElement GetContent() => _root;

        // ══════ VERSÃO COMPACTA ══════
        private UIElement _BuildCompact()
        {
            // Compact layout: a full-size Grid carries the diagonal background gradient, and one
            // centered StackPanel holds all content in top-to-bottom order.
            var root = new Grid();
            // Start point (0,0) and end point (1,1) are relative to the element's bounds, so the
            // gradient runs corner to corner at any window size.
            root.Background = new LinearGradientBrush(
                new GradientStopCollection {
                    new GradientStop((Color)ColorConverter.ConvertFromString("#0D1B3E"), 0),
                    new GradientStop((Color)ColorConverter.ConvertFromString("#1A0F2E"), 1)
                }, new Point(0, 0), new Point(1, 1));

            // MaxWidth 360 caps the column on wide hosts; centering in both axes keeps it in the
            // middle of the Grid.
            var stack = new StackPanel { 
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 360 
            };

            // Logo compacto
            stack.Children.Add(_BuildLogo());

            // Título
            stack.Children.Add(new TextBlock {
                Text = "DETALHAR VISTAS",
                FontSize = 28, FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4),
                Effect = new DropShadowEffect {
                    Color = Cyan, ShadowDepth = 0, BlurRadius = 24, Opacity = 0.6
                }
            });

            // Tagline
            stack.Children.Add(new TextBlock {
                Text = "Selecione. Configure. Detalhe.",
                FontSize = 13, FontStyle = FontStyles.Italic,
                Foreground = new SolidColorBrush(Cyan),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 18)
            });

            // Separador
            stack.Children.Add(new Border {
                Height = 1.5, Width = 220,
                Background = new LinearGradientBrush(
                    new GradientStopCollection {
                        new GradientStop(Colors.Transparent, 0),
                        new GradientStop(Cyan, 0.5),
                        new GradientStop(Colors.Transparent, 1)
                    }, new Point(0, 0), new Point(1, 0)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 18)
            });

            // Descrição curta
            stack.Children.Add(new TextBlock {
                Text = "Aplique detalhamento\nem vistas existentes.",
                FontSize = 11, Foreground = new SolidColorBrush(TextSoft),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                LineHeight = 17,
                Margin = new Thickness(0, 0, 0, 26)
            });

            // Badges tipos de vista (horizontais, compactos)
            var badgesPanel = new StackPanel { 
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 28)
            };
            // Three text-only badges side by side, each with 3 px of side margin, so neighbouring
            // badges sit 6 px apart.
            badgesPanel.Children.Add(_BadgeSimples("Plantas"));
            badgesPanel.Children.Add(_BadgeSimples("Cortes"));
            badgesPanel.Children.Add(_BadgeSimples("Vistas 3D"));
            stack.Children.Add(badgesPanel);

            // Botão Começar (compacto)
            stack.Children.Add(_BuildBotaoComecarCompacto());

            root.Children.Add(stack);
            return root;
        }

        /// <summary>
        /// Builds one rounded, semi-transparent pill around a small bold label; the alpha byte in
        /// each Color.FromArgb lets the page background show through.
        /// </summary>
        private UIElement _BadgeSimples(string texto)
        {
            var b = new Border {
                Background = new SolidColorBrush(Color.FromArgb(0x66, 0x1A, 0x2A, 0x4A)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x80, 0x2A, 0x4A, 0x7A)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(9, 3, 9, 3),
                Margin = new Thickness(3, 0, 3, 0)
            };
            b.Child = new TextBlock {
                Text = texto, FontSize = 10, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(CyanSoft)
            };
            return b;
        }

        /// <summary>
        /// Compact start button, built as a styled Border rather than a Button, so the hover and
        /// click behaviour come only from the three handlers below.
        /// </summary>
        private UIElement _BuildBotaoComecarCompacto()
        {
            var btn = new Border {
                Background = new LinearGradientBrush(
                    new GradientStopCollection {
                        new GradientStop(BlueAccent, 0),
                        new GradientStop(Purple, 1)
                    }, new Point(0, 0), new Point(1, 0)),
                CornerRadius = new CornerRadius(22),
                Padding = new Thickness(44, 11, 44, 11),
                HorizontalAlignment = HorizontalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Hand,
                Effect = new DropShadowEffect {
                    Color = BlueAccent, ShadowDepth = 0, BlurRadius = 20, Opacity = 0.7
                }
            };
            btn.Child = new TextBlock {
                Text = "Começar  →",
                FontSize = 14, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(White),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // Dims the whole button to 90 % opacity while the pointer is over it; MouseLeave
            // restores it to exactly 1.0.
            btn.MouseEnter += (s, e) => btn.Opacity = 0.9;
            btn.MouseLeave += (s, e) => btn.Opacity = 1.0;
            // Fires on button press, not on release, so the callback runs as soon as the left
            // button goes down over the border.
            btn.MouseLeftButtonDown += (s, e) => _onComecar?.Invoke();
            return btn;
        }

        // ══════ VERSÃO COMPLETA ══════
        private UIElement _Build()
        {
            // Full layout: background Grid, then an inset rounded card whose own Grid splits into
            // a stretching main area and a footer row.
            var root = new Grid();
            root.Background = new LinearGradientBrush(
                new GradientStopCollection {
                    new GradientStop((Color)ColorConverter.ConvertFromString("#0A1530"), 0),
                    new GradientStop((Color)ColorConverter.ConvertFromString("#160B26"), 1)
                }, new Point(0, 0), new Point(1, 1));

            // The 22/16 margin insets the card from the window edges; ClipToBounds keeps children
            // from drawing outside the card's rectangle.
            var cardBorder = new Border {
                Margin = new Thickness(22, 16, 22, 16),
                CornerRadius = new CornerRadius(16),
                Background = new SolidColorBrush(Color.FromArgb(0x70, 0x0E, 0x1B, 0x33)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x60, 0x2A, 0x4A, 0x7A)),
                BorderThickness = new Thickness(1),
                ClipToBounds = true
            };

            var contentGrid = new Grid();
            // Row 0 is star-sized and takes whatever height the Auto-sized footer row 1 leaves
            // over, so the footer stays pinned to the bottom of the card.
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // The transparent background makes the whole main area hit-testable, not only the
            // pixels its children draw.
            var mainArea = new Grid { Margin = new Thickness(16, 10, 16, 6), Background = Brushes.Transparent };
            var stack = new StackPanel {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 760
            };

            stack.Children.Add(_BuildLogo());
            // The pill badge and the title below it both use a 6 px top margin, which spaces them
            // evenly under the logo.
            stack.Children.Add(_BuildPillBadge("DETALHAMENTO DE VISTAS"));

            var title = new TextBlock {
                Text = "Detalhar Vistas Existentes",
                FontSize = 24, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(White),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 2),
                Effect = new DropShadowEffect {
                    Color = Cyan, ShadowDepth = 0, BlurRadius = 14, Opacity = 0.35
                }
            };
            stack.Children.Add(title);

            // The tagline's foreground is a horizontal gradient brush, so the colour shifts across
            // the text's width instead of being one solid colour.
            var tagline = new TextBlock {
                Text = "Selecione. Configure. Detalhe.",
                FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = new LinearGradientBrush(
                    new GradientStopCollection {
                        new GradientStop(Cyan, 0),
                        new GradientStop(Purple, 1)
                    }, new Point(0, 0), new Point(1, 0)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4)
            };
            stack.Children.Add(tagline);

            // The glowing separator sits between the tagline and the description.
            stack.Children.Add(_BuildSeparator());

            stack.Children.Add(new TextBlock {
                Text = "Aplique detalhamento automático em vistas já criadas.\nSelecione plantas, cortes, elevações e vistas 3D.",
                FontSize = 12, Foreground = new SolidColorBrush(TextSoft),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                LineHeight = 18,
                Margin = new Thickness(0, 8, 0, 12)
            });

            // Rows 1 and Columns 4 give the four cards added below one equal-width cell each;
            // MaxWidth 720 bounds the row inside the 760-wide stack.
            var featuresGrid = new UniformGrid { Rows = 1, Columns = 4,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14), MaxWidth = 720
            };
            featuresGrid.Children.Add(_FeatureCard(_IconPlanta(), "Plantas", "Detalhe plantas\nbaixas", Cyan));
            featuresGrid.Children.Add(_FeatureCard(_IconScissors(), "Cortes", "Aplique em\ncortes salvos", PinkAccent));
            featuresGrid.Children.Add(_FeatureCard(_IconElevacao(), "Elevações", "Detalhe vistas\nfrontais", CyanSoft));
            featuresGrid.Children.Add(_FeatureCard(_IconCube(), "Vistas 3D", "Detalhe vistas\ntridimensionais", Purple));
            stack.Children.Add(featuresGrid);

            stack.Children.Add(_BuildBotaoComecar());
            // Appends the element returned by a static helper on another splash class, called with
            // this page's key string, directly under the start button.
            stack.Children.Add(Artemis.FrontEnd.CriarVistas.Splash.SplashPageCV.CaixaNaoMostrar("splash_detalhar_vistas_oculto"));

            mainArea.Children.Add(stack);
            Grid.SetRow(mainArea, 0);
            contentGrid.Children.Add(mainArea);

            var footer = _BuildFooter();
            // The footer goes into row 1, the Auto row, so its height comes from its own padding
            // and text.
            Grid.SetRow(footer, 1);
            contentGrid.Children.Add(footer);

            cardBorder.Child = contentGrid;
            root.Children.Add(cardBorder);
            return root;
        }

        private UIElement _BuildPillBadge(string text)
        {
            // The pill's fill uses two gradient colours at the same alpha, so its transparency
            // stays uniform from left to right; the border's alpha is higher, so the outline reads
            // stronger than the fill.
            var pillBorder = new Border {
                Background = new LinearGradientBrush(
                    new GradientStopCollection {
                        new GradientStop(Color.FromArgb(0x66, 0x1E, 0x50, 0xA0), 0),
                        new GradientStop(Color.FromArgb(0x66, 0x6B, 0x4F, 0xA0), 1)
                    }, new Point(0, 0), new Point(1, 0)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x80, 0x4B, 0xE5, 0xFF)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 3, 14, 3),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 2),
                Child = new TextBlock {
                    Text = text,
                    FontSize = 10, FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(CyanSoft),
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            };
            return pillBorder;
        }

        private UIElement _BuildSeparator()
        {
            // The transparent ends at offsets 0 and 1 fade the 2 px line out at both sides; the
            // colour runs between offsets 0.3 and 0.7, and the drop shadow adds a glow around it.
            var sep = new Border {
                Height = 2, Width = 320,
                Background = new LinearGradientBrush(
                    new GradientStopCollection {
                        new GradientStop(Colors.Transparent, 0),
                        new GradientStop(Cyan, 0.3),
                        new GradientStop(Purple, 0.7),
                        new GradientStop(Colors.Transparent, 1)
                    }, new Point(0, 0), new Point(1, 0)),
                Effect = new DropShadowEffect {
                    Color = Cyan, ShadowDepth = 0, BlurRadius = 10, Opacity = 0.7
                },
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0)
            };
            return sep;
        }

        /// <summary>
        /// Builds one hoverable tile: the icon sits in a glowing 28×28 cell, with the title and a
        /// two-line description under it, all centered in a rounded border.
        /// </summary>
        private UIElement _FeatureCard(UIElement icon, string title, string description, Color accent)
        {
            var card = new Border {
                Background = new SolidColorBrush(Color.FromArgb(0x55, 0x10, 0x1E, 0x3A)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x55, 0x2A, 0x4A, 0x7A)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 12, 10, 10),
                Margin = new Thickness(6, 0, 6, 0),
                Cursor = System.Windows.Input.Cursors.Hand
            };

            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };

            // The drop shadow on this Grid takes its colour from the card's accent, so each tile's
            // icon glows in its own colour.
            var iconGrid = new Grid {
                Width = 28, Height = 28,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 6),
                Effect = new DropShadowEffect {
                    Color = accent, ShadowDepth = 0, BlurRadius = 12, Opacity = 0.7
                }
            };
            iconGrid.Children.Add(icon);
            stack.Children.Add(iconGrid);

            stack.Children.Add(new TextBlock {
                Text = title, FontSize = 12, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(White),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 3)
            });

            stack.Children.Add(new TextBlock {
                Text = description, FontSize = 10,
                Foreground = new SolidColorBrush(TextDim),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                LineHeight = 13
            });

            card.Child = stack;

            // Hover keeps the accent's RGB but sets alpha 0xCC; for example, with Purple the
            // border becomes Purple drawn at about 80 % opacity.
            card.MouseEnter += (s, e) => {
                card.BorderBrush = new SolidColorBrush(Color.FromArgb(0xCC, accent.R, accent.G, accent.B));
                card.Background = new SolidColorBrush(Color.FromArgb(0x80, 0x14, 0x24, 0x44));
            };
            // Restores the same colours the Border was created with; if the initial Background or
            // BorderBrush changes, these values must change with it, or the tile will look
            // different after the first hover.
            card.MouseLeave += (s, e) => {
                card.BorderBrush = new SolidColorBrush(Color.FromArgb(0x55, 0x2A, 0x4A, 0x7A));
                card.Background = new SolidColorBrush(Color.FromArgb(0x55, 0x10, 0x1E, 0x3A));
            };

            return card;
        }

        /// <summary>
        /// Each icon is a single stroked Path inside a 28×28 Viewbox, which scales the path's
        /// bounds uniformly to fit, so the path data can use its own larger coordinate space.
        /// </summary>
        private UIElement _IconPlanta() =>
            new Viewbox { Width = 28, Height = 28, Child = new Path {
                Stroke = new SolidColorBrush(Cyan),
                StrokeThickness = 2.2,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Fill = Brushes.Transparent,
                Data = Geometry.Parse("M 3,4 L 33,4 L 33,32 L 3,32 Z M 19,4 L 19,20 M 19,20 L 33,20 M 3,18 L 12,18")
            }};

        /// <summary>
        /// This path uses arc segments, so it relies on rounded caps and joins to keep the stroke
        /// ends smooth after the Viewbox scales it down.
        /// </summary>
        private UIElement _IconScissors() =>
            new Viewbox { Width = 28, Height = 28, Child = new Path {
                Stroke = new SolidColorBrush(PinkAccent),
                StrokeThickness = 2.2,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Fill = Brushes.Transparent,
                Data = Geometry.Parse("M 7,9 m -5,0 a 5,5 0 1,0 10,0 a 5,5 0 1,0 -10,0 M 7,27 m -5,0 a 5,5 0 1,0 10,0 a 5,5 0 1,0 -10,0 M 11,12 L 32,29 M 11,24 L 32,7")
            }};

        /// <summary>
        /// This icon and the next set only a round line join and keep the default flat caps, unlike
        /// the first two icons.
        /// </summary>
        private UIElement _IconElevacao() =>
            new Viewbox { Width = 28, Height = 28, Child = new Path {
                Stroke = new SolidColorBrush(CyanSoft),
                StrokeThickness = 2.2,
                StrokeLineJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent,
                Data = Geometry.Parse("M 4,4 L 32,4 L 32,32 L 4,32 Z M 9,9 L 16,9 L 16,16 L 9,16 Z M 20,9 L 27,9 L 27,16 L 20,16 Z M 9,20 L 16,20 L 16,27 L 9,27 Z M 20,20 L 27,20 L 27,27 L 20,27 Z")
            }};

        /// <summary>
        /// Like every icon here, the stroke colour matches the accent passed with this icon to
        /// _FeatureCard, so the icon and its tile glow share one hue.
        /// </summary>
        private UIElement _IconCube() =>
            new Viewbox { Width = 28, Height = 28, Child = new Path {
                Stroke = new SolidColorBrush(Purple),
                StrokeThickness = 2.2,
                StrokeLineJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent,
                Data = Geometry.Parse("M 18,2 L 33,11 L 33,25 L 18,34 L 3,25 L 3,11 Z M 18,2 L 18,18 M 3,11 L 18,18 M 33,11 L 18,18")
            }};

        // ── LOGO ARTEMIS COM ANIMAÇÃO ───────────────────────────────────

        private UIElement _BuildLogo()
        {
            // Both layouts call this method, and each call builds a separate logo with its own
            // storyboard.
            var logoContainer = new Grid {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 2)
            };

            // The order of these four transforms is a contract: the PropertyPath strings in
            // _StartLogoAnimation address them by index [0]..[3]. The center 32,32 is the middle
            // of the 64×64 images, so scale, skew and rotation pivot on the logo's center.
            logoContainer.RenderTransform = new TransformGroup {
                Children = new TransformCollection {
                    new ScaleTransform(1, 1, 32, 32),
                    new SkewTransform(0, 0, 32, 32),
                    new TranslateTransform(0, 0),
                    new RotateTransform(0, 32, 32)
                }
            };

            // BitmapImage is created from a pack URI into another assembly; if creating it throws,
            // the catch branch puts a text label in place of the images.
            try {
                var img1 = new BitmapImage(new Uri("pack://application:,,,/Artemis.Core;component/Imagens/Logotipo/IconLightBlue.png", UriKind.Absolute));

                // The base image is drawn at 0.92 opacity.
                logoContainer.Children.Add(new Image {
                    Source = img1, Width = 64, Height = 64, Opacity = .92
                });

                // A second copy of the same bitmap is stacked on top at lower opacity and carries
                // the glow. _StartLogoAnimation finds it as child index 1, so the two images must
                // stay in this order.
                logoContainer.Children.Add(new Image {
                    Source = img1, Width = 64, Height = 64, Opacity = .55,
                    Effect = new DropShadowEffect {
                        Color = Cyan, ShadowDepth = 0, BlurRadius = 28, Opacity = 1.0
                    }
                });

            } catch {
                // The fallback leaves only one child, so the blur-radius check in
                // _StartLogoAnimation finds no overlay and only the transform animations run.
                logoContainer.Children.Add(new TextBlock {
                    Text = "RALTATIX", FontSize = 22, FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Cyan),
                    HorizontalAlignment = HorizontalAlignment.Center
                });
            }

            // Called after the children exist, because the animation method inspects them to
            // decide whether to animate the glow.
            _StartLogoAnimation(logoContainer);

            return logoContainer;
        }

        private void _StartLogoAnimation(FrameworkElement target)
        {
            // The storyboard's length is its longest child, 6 s, and RepeatBehavior.Forever
            // restarts all four animations together each time.
            var sb = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
            // The control points (.4,0) and (.6,1) give an ease-in-out curve between key frames;
            // the first frame of each animation has no spline because it sits at time zero.
            var spline = new KeySpline(.4, 0, .6, 1);

            // Over a 6 s cycle, ScaleX goes 1.0 → 0.82 at 1.5 s → 1.0 at 3 s → 0.82 at 4.5 s → 1.0
            // at 6 s, so the logo narrows twice per cycle while its height stays the same.
            var breathe = new DoubleAnimationUsingKeyFrames {
                Duration = TimeSpan.FromSeconds(6)
            };
            breathe.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(0)));
            breathe.KeyFrames.Add(new SplineDoubleKeyFrame(0.82, KeyTime.FromPercent(.25), spline));
            breathe.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(.50), spline));
            breathe.KeyFrames.Add(new SplineDoubleKeyFrame(0.82, KeyTime.FromPercent(.75), spline));
            breathe.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(1.0), spline));
            Storyboard.SetTarget(breathe, target);
            // Index [0] in this path must match the ScaleTransform's position in the
            // TransformGroup built in _BuildLogo.
            Storyboard.SetTargetProperty(breathe,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            sb.Children.Add(breathe);

            // AngleY swings 0 → −3° → 0 → +3° → 0 across the same 6 s, so the skew peaks land on
            // the moments of the narrowest scale.
            var skew = new DoubleAnimationUsingKeyFrames {
                Duration = TimeSpan.FromSeconds(6)
            };
            skew.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(0)));
            skew.KeyFrames.Add(new SplineDoubleKeyFrame(-3.0, KeyTime.FromPercent(.25), spline));
            skew.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(.50), spline));
            skew.KeyFrames.Add(new SplineDoubleKeyFrame(3.0, KeyTime.FromPercent(.75), spline));
            skew.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(1.0), spline));
            Storyboard.SetTarget(skew, target);
            Storyboard.SetTargetProperty(skew,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(SkewTransform.AngleY)"));
            sb.Children.Add(skew);

            // The vertical float lasts 4 s, rising 6 px at 2 s and returning to 0 at 4 s. It then
            // holds 0 until the 6 s storyboard repeats, giving a 2 s pause each cycle.
            var float2 = new DoubleAnimationUsingKeyFrames {
                Duration = TimeSpan.FromSeconds(4)
            };
            float2.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(0)));
            float2.KeyFrames.Add(new SplineDoubleKeyFrame(-6.0, KeyTime.FromPercent(.50), spline));
            float2.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(1.0), spline));
            Storyboard.SetTarget(float2, target);
            Storyboard.SetTargetProperty(float2,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.Y)"));
            sb.Children.Add(float2);

            // Rotation is limited to ±2° around the 32,32 pivot, on the same 6 s timing as the
            // skew.
            var rot = new DoubleAnimationUsingKeyFrames {
                Duration = TimeSpan.FromSeconds(6)
            };
            rot.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(0)));
            rot.KeyFrames.Add(new SplineDoubleKeyFrame(-2.0, KeyTime.FromPercent(.25), spline));
            rot.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(.50), spline));
            rot.KeyFrames.Add(new SplineDoubleKeyFrame(2.0, KeyTime.FromPercent(.75), spline));
            rot.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(1.0), spline));
            Storyboard.SetTarget(rot, target);
            Storyboard.SetTargetProperty(rot,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(RotateTransform.Angle)"));
            sb.Children.Add(rot);

            // Only the image branch of _BuildLogo leaves a second child of type Image; the pattern
            // checks keep this block from running on the text fallback.
            if (target is Grid grid && grid.Children.Count >= 2 && grid.Children[1] is Image coreOverlay)
            {
                if (coreOverlay.Effect is DropShadowEffect)
                {
                    // Runs outside the storyboard with its own 3 s auto-reversing loop: the blur
                    // goes 26 → 50 → 26 every 6 s and replaces the static 28 set in _BuildLogo.
                    var blurAnim = new DoubleAnimation {
                        From = 26, To = 50,
                        Duration = TimeSpan.FromSeconds(3),
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                    };
                    // Starts immediately on the effect itself, not on Loaded like the storyboard
                    // below.
                    coreOverlay.Effect.BeginAnimation(DropShadowEffect.BlurRadiusProperty, blurAnim);
                }
            }

            // Starting is deferred to Loaded so the storyboard runs once the logo is in a visual
            // tree; Loaded can fire again after re-parenting, and each firing begins the
            // storyboard from its start. Passing true makes the storyboard controllable on this
            // target.
            target.Loaded += (s, e) => sb.Begin(target, true);
        }

        // ── BOTÃO COMEÇAR ───────────────────────────────────────────────

        private UIElement _BuildBotaoComecar()
        {
            // The full-layout start button matches the compact one in gradient and shape but uses
            // a stronger shadow and an icon-plus-text child.
            var btn = new Border {
                Background = new LinearGradientBrush(
                    new GradientStopCollection {
                        new GradientStop(BlueAccent, 0),
                        new GradientStop(Purple, 1)
                    }, new Point(0, 0), new Point(1, 0)),
                CornerRadius = new CornerRadius(22),
                Padding = new Thickness(48, 10, 48, 10),
                HorizontalAlignment = HorizontalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Hand,
                Effect = new DropShadowEffect {
                    Color = BlueAccent, ShadowDepth = 0, BlurRadius = 22, Opacity = 0.85
                },
                Child = _BuildBotaoComecarContent()
            };

            // The hover dim is 0.92 here versus 0.9 in the compact button; both restore 1.0 on
            // leave.
            btn.MouseEnter += (s, e) => btn.Opacity = 0.92;
            btn.MouseLeave += (s, e) => btn.Opacity = 1.0;
            // Same press-time, null-tolerant callback invocation as the compact button.
            btn.MouseLeftButtonDown += (s, e) => _onComecar?.Invoke();

            return btn;
        }

        /// <summary>
        /// Lays the label and a drawn arrow side by side, vertically centered; the 10 px right
        /// margin on the text sets the gap between them.
        /// </summary>
        private UIElement _BuildBotaoComecarContent()
        {
            var stack = new StackPanel {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            stack.Children.Add(new TextBlock {
                Text = "Começar",
                FontSize = 14, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(White),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            });

            // The path's coordinates span 0–12 horizontally and 1–11 vertically, so it fits inside
            // the 14×12 box without the Viewbox scaling the icons use.
            var arrow = new Path {
                Stroke = new SolidColorBrush(White),
                StrokeThickness = 2.2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent,
                Data = Geometry.Parse("M 0,6 L 12,6 M 7,1 L 12,6 L 7,11"),
                Width = 14, Height = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            stack.Children.Add(arrow);

            return stack;
        }

        // ── FOOTER ──────────────────────────────────────────────────────

        private UIElement _BuildFooter()
        {
            // Only the top edge gets a border line, which separates the footer from the main area
            // above.
            var footer = new Border {
                Background = new SolidColorBrush(Color.FromArgb(0x55, 0x07, 0x10, 0x24)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, 0x2A, 0x4A, 0x7A)),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(18, 12, 18, 12)
            };

            // Left-aligned, unlike the centered main content.
            var content = new StackPanel {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };

            // The circle and the italic letter share one Grid cell, so the letter is drawn over
            // the ellipse; its −1 top margin nudges it upward within the 18×18 circle.
            var infoIcon = new Grid { Width = 18, Height = 18, Margin = new Thickness(0, 0, 10, 0) };
            infoIcon.Children.Add(new Ellipse {
                Width = 18, Height = 18,
                Stroke = new SolidColorBrush(CyanSoft),
                StrokeThickness = 1.5,
                Fill = Brushes.Transparent
            });
            infoIcon.Children.Add(new TextBlock {
                Text = "i", FontSize = 11, FontWeight = FontWeights.Bold,
                FontStyle = FontStyles.Italic,
                Foreground = new SolidColorBrush(CyanSoft),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -1, 0, 0)
            });
            content.Children.Add(infoIcon);

            // The explicit \n fixes the line break, and LineHeight 15 sets the spacing for both
            // lines.
            content.Children.Add(new TextBlock {
                Text = "Selecione vistas existentes do projeto e aplique\no detalhamento automaticamente em todas elas.",
                FontSize = 11, Foreground = new SolidColorBrush(TextDim),
                LineHeight = 15, VerticalAlignment = VerticalAlignment.Center
            });

            footer.Child = content;
            return footer;
        }
    }
}
