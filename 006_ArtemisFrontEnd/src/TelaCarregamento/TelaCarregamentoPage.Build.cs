/*
 * Builds parts of a WPF loading screen in code and starts its timers. The parts are expanding
 * ripple rings, an info card with an "i" badge, a subtitle whose text after the first colon is
 * highlighted, small window buttons, and a swaying logo with a pulsing glow. _IniciarTudo starts
 * the cycle. It records _inicio, shows a first phrase and starts a timer that calls
 * _AlternarFaseFrase, which switches between showing a phrase and fading it out. A separate
 * watchdog timer compares the current time with _ultimoHeartbeat. Every timer callback and most
 * methods return early once _parado is true, so setting that flag quiets all the work started
 * here.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Shapes = System.Windows.Shapes;

namespace Artemis.FrontEnd.TelaCarregamento
{
    public partial class TelaCarregamentoPage
    {
        /// <summary>
        /// When _RegistrarAnel returns false, the ring gets no animation at all. Otherwise it grows
        /// from 1x to 2.2x and fades from fully opaque to invisible over the same 3 s, and this
        /// repeats forever. BeginTime delays only the first cycle, so rings started with staggers
        /// of 0, 1 and 2 s stay 1 s apart on every repeat.
        /// </summary>
        private void _AnimarRipple(Shapes.Ellipse anel, ScaleTransform scale, double staggerSeg)
        {
            if (!_RegistrarAnel(anel, scale, staggerSeg))
                return;

            var dblAnim = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 1.0,
                To = 2.2,
                Duration = TimeSpan.FromSeconds(3),
                BeginTime = TimeSpan.FromSeconds(staggerSeg),
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
                }
            };
            // The same animation object drives both axes, so the ring grows evenly in X and Y.
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, dblAnim);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, dblAnim);

            var dblOp = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 1.0,
                To = 0.0,
                Duration = TimeSpan.FromSeconds(3),
                BeginTime = TimeSpan.FromSeconds(staggerSeg),
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            // The fade uses the same duration and delay as the scale, so the ring reaches full
            // transparency just as it reaches 2.2x. Without the quadratic ease-out, the fade runs
            // linearly.
            anel.BeginAnimation(UIElement.OpacityProperty, dblOp);
        }

        /// <summary>
        /// Returns a rounded, bordered card whose grid has two columns. The Auto column holds a
        /// 30x30 circle with an italic "i". The star column takes the remaining width and stacks
        /// the title above the description, and both wrap. A null title or description is shown as
        /// empty text instead of failing.
        /// </summary>
        private UIElement _BuildInfoCard(string titulo, string descricao)
        {
            Border card = new Border
            {
                Background = new SolidColorBrush(_CorCardBg),
                BorderBrush = new SolidColorBrush(_CorCardBorda),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(18, 12, 18, 12),
                Margin = new Thickness(28, 6, 28, 0)
            };

            // Column 0 sizes to the badge, which is 30 wide plus a 14 right margin, and column 1
            // takes the rest. This lets long text wrap without pushing the badge aside.
            Grid inner = new Grid();
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Grid badge = new Grid
            {
                Width = 30,
                Height = 30,
                Margin = new Thickness(0, 0, 14, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            badge.Children.Add(new Shapes.Ellipse
            {
                Width = 30,
                Height = 30,
                Stroke = new SolidColorBrush(_CorAccent),
                StrokeThickness = 1.5,
                Fill = Brushes.Transparent
            });
            badge.Children.Add(new TextBlock
            {
                Text = "i",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = COMPACTA_RAIO,
                FontWeight = FontWeights.SemiBold,
                FontStyle = System.Windows.FontStyles.Italic,
                Foreground = new SolidColorBrush(_CorAccent),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
            Grid.SetColumn(badge, 0);
            inner.Children.Add(badge);

            StackPanel centro = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Vertical,
                VerticalAlignment = VerticalAlignment.Center
            };
            centro.Children.Add(new TextBlock
            {
                Text = titulo ?? "",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(_CorTextoForte),
                TextWrapping = TextWrapping.Wrap
            });
            centro.Children.Add(new TextBlock
            {
                Text = descricao ?? "",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                FontWeight = FontWeights.Normal,
                Foreground = new SolidColorBrush(_CorTextoSec),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            });
            Grid.SetColumn(centro, 1);
            inner.Children.Add(centro);

            card.Child = inner;
            return card;
        }

        // Constroi a legenda destacando o trecho após o primeiro ':' e, caso exista, separa o sufixo
        // final entre parênteses com a cor secundária.
        private void _AplicarSubtituloDestacado(string texto)
        {
            // Does nothing when the subtitle label has not been created. Clearing Inlines first
            // keeps runs from an earlier call from piling up.
            if (_subtituloLabel == null) return;
            _subtituloLabel.Inlines.Clear();

            if (string.IsNullOrEmpty(texto))
            {
                _subtituloLabel.Text = "";
                return;
            }

            int sep = texto.IndexOf(':');
            // With no colon, or with the colon as the last character, the whole text is shown as
            // plain text with no highlighting.
            if (sep < 0 || sep >= texto.Length - 1)
            {
                _subtituloLabel.Text = texto;
                return;
            }

            // The left part keeps the colon and gains one space. The right part loses its leading
            // spaces, so the joined runs always have exactly one space after the colon. If only
            // spaces follow the colon, the highlighted run ends up empty.
            string parteA = texto.Substring(0, sep + 1) + " ";
            string parteB = texto.Substring(sep + 1).TrimStart();

            // Detecta sufixo entre parênteses no final.
            string sufixo = null;
            int parenIni = parteB.LastIndexOf('(');
            // Example: "Etapa: Carregando dados (2/5)" gives parteB "Carregando dados (2/5)". Here
            // parenIni is greater than 0 and the text ends with ")", so sufixo becomes "(2/5)" and
            // parteB becomes "Carregando dados". Requiring parenIni > 0 means a right part that
            // starts with "(" keeps its whole text highlighted rather than leaving the highlight
            // empty.
            if (parenIni > 0 && parteB.EndsWith(")", StringComparison.Ordinal))
            {
                sufixo = parteB.Substring(parenIni);
                parteB = parteB.Substring(0, parenIni).TrimEnd();
            }

            // The label before the colon uses the secondary color, the middle part uses the accent
            // color in semibold, and the optional suffix goes back to the secondary color.
            var runA = new System.Windows.Documents.Run(parteA)
            {
                Foreground = new SolidColorBrush(_CorTextoSec)
            };
            _subtituloLabel.Inlines.Add(runA);

            var runB = new System.Windows.Documents.Run(parteB)
            {
                Foreground = new SolidColorBrush(_CorAccent),
                FontWeight = FontWeights.SemiBold
            };
            _subtituloLabel.Inlines.Add(runB);

            if (sufixo != null)
            {
                // The suffix lost its separating space when parteB was trimmed, so the space is
                // added back here.
                var runC = new System.Windows.Documents.Run(" " + sufixo)
                {
                    Foreground = new SolidColorBrush(_CorTextoSec),
                    FontWeight = FontWeights.Normal
                };
                _subtituloLabel.Inlines.Add(runC);
            }
        }

        /// <summary>
        /// Returns a 30x22 clickable square that shows a glyph. Its background switches to hoverBg
        /// while the mouse is over it and back to transparent when the mouse leaves.
        /// </summary>
        private UIElement _BuildBotaoJanela(string glyph, Action onClick, Color hoverBg)
        {
            // The font list is a fallback chain, so WPF uses the next family when an earlier one
            // lacks the glyph.
            TextBlock gb = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets, Segoe UI Symbol, Segoe UI"),
                FontSize = 10,
                Foreground = new SolidColorBrush(COR_TEXTO),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            Border bd = new Border
            {
                Width = 30,
                Height = 22,
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(4),
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(3, 0, 0, 0),
                Child = gb
            };
            bd.MouseEnter += (s, e) => bd.Background = new SolidColorBrush(hoverBg);
            bd.MouseLeave += (s, e) => bd.Background = Brushes.Transparent;
            bd.MouseLeftButtonDown += (s, e) =>
            {
                // Marking the press as handled keeps MouseLeftButtonDown handlers on ancestor
                // elements from also receiving it. A null onClick only swallows the click.
                e.Handled = true;
                onClick?.Invoke();
            };
            return bd;
        }

        /// <summary>
        /// Loads the logo bitmap from a pack URI into the Artemis.Core assembly. If building the
        /// image throws, it returns an empty zero-height Grid so the screen still lays out without
        /// a logo. Otherwise it returns a 38x38 host that starts its animation when loaded.
        /// </summary>
        private UIElement _BuildLogoGirando()
        {
            System.Windows.Media.Imaging.BitmapImage iconLight;
            try
            {
                iconLight = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/Artemis.Core;component/Imagens/Logotipo/IconLightBlue.png"));
            }
            catch
            {
                return new Grid { Height = 0 };
            }

            const double RAIO_LOGO = 19;
            Grid host = new Grid
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, COMPACTA_RAIO, 0, 0),
                Width = RAIO_LOGO * 2,
                Height = RAIO_LOGO * 2
            };

            // The order scale, skew, translate, rotate must not change. _IniciarAnimacaoLogo
            // reaches these transforms by index 0 to 3 in its property paths. The center arguments
            // of 19,19 are the middle of the 38x38 host, so scaling, skewing and rotating pivot
            // around the logo's center.
            ScaleTransform scaleXform = new ScaleTransform(1.0, 1.0, RAIO_LOGO, RAIO_LOGO);
            SkewTransform skewXform = new SkewTransform(0, 0, RAIO_LOGO, RAIO_LOGO);
            TranslateTransform translateXform = new TranslateTransform(0, 0);
            RotateTransform rotateXform = new RotateTransform(0, RAIO_LOGO, RAIO_LOGO);
            TransformGroup dancaXform = new TransformGroup();
            dancaXform.Children.Add(scaleXform);
            dancaXform.Children.Add(skewXform);
            dancaXform.Children.Add(translateXform);
            dancaXform.Children.Add(rotateXform);
            host.RenderTransform = dancaXform;

            // The same bitmap is stacked twice. This base copy sits at 0.75 opacity.
            System.Windows.Controls.Image img = new System.Windows.Controls.Image
            {
                Source = iconLight,
                Width = RAIO_LOGO * 2,
                Height = RAIO_LOGO * 2,
                Opacity = 0.75
            };
            host.Children.Add(img);

            // This copy is added last, so it draws on top at 0.45 opacity. A drop shadow with zero
            // depth has no offset, so it spreads evenly as a halo around the logo shape.
            System.Windows.Controls.Image glow = new System.Windows.Controls.Image
            {
                Source = iconLight,
                Width = RAIO_LOGO * 2,
                Height = RAIO_LOGO * 2,
                Opacity = 0.45,
                Effect = new DropShadowEffect
                {
                    Color = COR_ACCENT,
                    ShadowDepth = 0,
                    BlurRadius = 14,
                    Opacity = 1.0
                }
            };
            host.Children.Add(glow);

            // The animation starts only once the host is in the visual tree, when Loaded fires.
            host.Loaded += (s, e) => _IniciarAnimacaoLogo(scaleXform, skewXform, translateXform, rotateXform, host, glow);

            return host;
        }

        /// <summary>
        /// Runs four key-frame tracks in one storyboard that repeats forever. Over 6 s, ScaleX goes
        /// 1 → 0.75 → 1 → 0.75 → 1, AngleY goes 0 → -3 → 0 → 3 → 0 degrees, and Angle goes 0 → -2 →
        /// 0 → 2 → 0 degrees. Every spline is (0.4,0,0.6,1), which eases each segment in and out.
        /// </summary>
        private void _IniciarAnimacaoLogo(ScaleTransform scale, SkewTransform skew,
            TranslateTransform translate, RotateTransform rotate, FrameworkElement target, System.Windows.Controls.Image glow)
        {
            var sb = new Storyboard { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever };
            Duration duracaoLevitacao = TimeSpan.FromSeconds(6);

            var overlayX = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames { Duration = duracaoLevitacao };
            overlayX.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(1.0, System.Windows.Media.Animation.KeyTime.FromPercent(0.0)));
            overlayX.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(0.75, System.Windows.Media.Animation.KeyTime.FromPercent(0.25), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            overlayX.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(1.0, System.Windows.Media.Animation.KeyTime.FromPercent(0.5), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            overlayX.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(0.75, System.Windows.Media.Animation.KeyTime.FromPercent(0.75), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            overlayX.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(1.0, System.Windows.Media.Animation.KeyTime.FromPercent(1.0), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            Storyboard.SetTarget(overlayX, target);
            Storyboard.SetTargetProperty(overlayX, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            sb.Children.Add(overlayX);

            var skewY = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames { Duration = duracaoLevitacao };
            skewY.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(0.0, System.Windows.Media.Animation.KeyTime.FromPercent(0.0)));
            skewY.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(-3.0, System.Windows.Media.Animation.KeyTime.FromPercent(0.25), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            skewY.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(0.0, System.Windows.Media.Animation.KeyTime.FromPercent(0.5), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            skewY.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(3.0, System.Windows.Media.Animation.KeyTime.FromPercent(0.75), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            skewY.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(0.0, System.Windows.Media.Animation.KeyTime.FromPercent(1.0), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            Storyboard.SetTarget(skewY, target);
            Storyboard.SetTargetProperty(skewY, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(SkewTransform.AngleY)"));
            sb.Children.Add(skewY);

            // This track lasts 4 s, while the storyboard's length is its longest child, 6 s. The
            // logo therefore rises 3 px and returns to 0 within the first 4 s, then holds at 0 for
            // 2 s before the next repeat.
            var trY = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(4) };
            trY.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(0.0, System.Windows.Media.Animation.KeyTime.FromPercent(0.0)));
            trY.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(-3.0, System.Windows.Media.Animation.KeyTime.FromPercent(0.5), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            trY.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(0.0, System.Windows.Media.Animation.KeyTime.FromPercent(1.0), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            Storyboard.SetTarget(trY, target);
            Storyboard.SetTargetProperty(trY, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.Y)"));
            sb.Children.Add(trY);

            var rot = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames { Duration = duracaoLevitacao };
            rot.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(0.0, System.Windows.Media.Animation.KeyTime.FromPercent(0.0)));
            rot.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(-2.0, System.Windows.Media.Animation.KeyTime.FromPercent(0.25), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            rot.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(0.0, System.Windows.Media.Animation.KeyTime.FromPercent(0.5), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            rot.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(2.0, System.Windows.Media.Animation.KeyTime.FromPercent(0.75), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            rot.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(0.0, System.Windows.Media.Animation.KeyTime.FromPercent(1.0), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            Storyboard.SetTarget(rot, target);
            Storyboard.SetTargetProperty(rot, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(RotateTransform.Angle)"));
            sb.Children.Add(rot);

            // Passing true makes the storyboard controllable, so it can later be paused or stopped
            // through this same target. That is why both the storyboard and its target are kept in
            // fields.
            sb.Begin(target, true);

            _sbLogo = sb;
            _sbLogoAlvo = target;
            // _glowLogo stays null when the glow image has no DropShadowEffect.
            _glowLogo = glow?.Effect as DropShadowEffect;

            if (glow?.Effect is DropShadowEffect dse)
            {
                // Once started, this replaces the initial blur of 14. The blur runs 10 → 22 → 10
                // with a sine ease, 3 s each way, for a 6 s breathing cycle.
                dse.BeginAnimation(DropShadowEffect.BlurRadiusProperty,
                    new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = 10,
                        To = 22,
                        Duration = TimeSpan.FromSeconds(3),
                        AutoReverse = true,
                        RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                        EasingFunction = new System.Windows.Media.Animation.SineEase
                        {
                            EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut
                        }
                    });
            }
        }

        /// <summary>
        /// Does nothing once _parado is set. The first phrase is chosen for zero elapsed time and
        /// shown at once, and the next timer tick moves to the silent phase. Both timers tick at
        /// Background priority on _root's dispatcher, or on the calling thread's dispatcher when
        /// _root is null.
        /// </summary>
        private void _IniciarTudo()
        {
            if (_parado) return;
            _inicio = DateTime.Now;

            _MostrarFrase(_EscolherFrase(TimeSpan.Zero));
            _faseSilencio = false;

            _timerFrase = new System.Windows.Threading.DispatcherTimer(
                TimeSpan.FromMilliseconds(FASE_DIALOGO_MS),
                System.Windows.Threading.DispatcherPriority.Background,
                (s, e) =>
                {
                    if (_parado) return;
                    _AlternarFaseFrase();
                },
                _root?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher);
            _timerFrase.Start();

            _IniciarHexagono();
            _IniciarProgresso();

            // The heartbeat uses UTC while _inicio uses local time, and each is compared only with
            // a value of its own kind.
            _ultimoHeartbeat = DateTime.UtcNow;
            _timerWatchdog = new System.Windows.Threading.DispatcherTimer(
                TimeSpan.FromMilliseconds(1500),
                System.Windows.Threading.DispatcherPriority.Background,
                (s, e) =>
                {
                    if (_parado) return;
                    try
                    {
                        // Example: if WATCHDOG_LIMITE_MS were 3000 and _ultimoHeartbeat was 3200
                        // ms ago, the root and the phrase label are invalidated and an empty
                        // action is queued at Render priority.
                        double msParado = (DateTime.UtcNow - _ultimoHeartbeat).TotalMilliseconds;
                        if (msParado > WATCHDOG_LIMITE_MS)
                        {
                            try { _root?.InvalidateVisual(); } catch { }
                            try { _fraseLabel?.InvalidateVisual(); } catch { }
                            try
                            {
                                // The heartbeat is reset before posting. This way the recovery
                                // step runs at most once per limit period instead of on every 1.5
                                // s tick.
                                _ultimoHeartbeat = DateTime.UtcNow;
                                _root?.Dispatcher?.BeginInvoke(
                                    System.Windows.Threading.DispatcherPriority.Render,
                                    (Action)(() => { }));
                            }
                            catch { }
                        }
                    }
                    catch { }
                },
                _root?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher);
            _timerWatchdog.Start();
        }

        /// <summary>
        /// Each timer tick moves between two phases. The silent phase picks a phrase for the time
        /// elapsed since _inicio, shows it and sets the timer to FASE_DIALOGO_MS. The dialog phase
        /// fades the phrase out and sets the timer to FASE_SILENCIO_MS. A full cycle therefore
        /// lasts the sum of both intervals.
        /// </summary>
        private void _AlternarFaseFrase()
        {
            if (_parado) return;

            if (_faseSilencio)
            {
                TimeSpan decorrido = DateTime.Now - _inicio;
                string prox = _EscolherFrase(decorrido);
                _MostrarFrase(prox);
                _faseSilencio = false;

                if (_timerFrase != null)
                    _timerFrase.Interval = TimeSpan.FromMilliseconds(FASE_DIALOGO_MS);
            }
            else
            {
                _OcultarFrase();
                _faseSilencio = true;

                if (_timerFrase != null)
                    _timerFrase.Interval = TimeSpan.FromMilliseconds(FASE_SILENCIO_MS);
            }
        }

        private void _OcultarFrase()
        {
            if (_fraseLabel == null || _parado) return;

            // The fade starts from the label's current opacity rather than 1, so a half-finished
            // fade-in fades out smoothly instead of jumping. It reaches 0 after 400 ms with an
            // ease-in.
            var fadeOut = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = _fraseLabel.Opacity,
                To = 0.0,
                Duration = System.TimeSpan.FromMilliseconds(400),
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn
                }
            };

            // BeginAnimation replaces any opacity animation already running on the label.
            _fraseLabel.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }
    }
}
