/*
 * Builds a WPF splash view once per instance and hands it to a host through GetContent. When the
 * user presses the start button, it calls the supplied action. The constructor runs _Build, which
 * stacks a logo, headings, badges and the button in a centred panel and lays a transparent canvas
 * over the top. Two animations start only after layout. The logo storyboard begins on the logo
 * grid's Loaded event, and the border dots are created on the root's Loaded event because they
 * need the measured ActualWidth and ActualHeight. The only state shared across methods is the
 * callback and that overlay canvas.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Artemis.FrontEnd.ExportarPranchas.Splash
{
    public class SplashPageEP
    {
        /// <summary>
        /// Invoked when the left button goes down on the start button. It may be null, in which
        /// case the press does nothing because of the null-conditional call.
        /// </summary>
        private readonly Action        _onComecar;
        private readonly UIElement     _root;
        /// <summary>
        /// Overlay that receives the travelling dots. It is assigned in _Build and read later in
        /// the root's Loaded handler, which is why _StartBorderLED checks it for null.
        /// </summary>
        private Canvas                 _ledCanvas;

        public SplashPageEP(Action onComecar)
        {
            _onComecar = onComecar;
            // The tree is built eagerly here, so every GetContent call returns this same element.
            // Like any WPF element, it can have only one parent at a time.
            _root      = _Build();
        }

        public UIElement GetContent() => _root;

        private UIElement _Build()
        {
            // ClipToBounds trims the dots where they hang past the edge. Their centres ride
            // exactly on the border, so half of each dot lies outside the grid.
            var root = new Grid { ClipToBounds = true };
            root.Background = new LinearGradientBrush(
                new GradientStopCollection
                {
                    new GradientStop((Color)ColorConverter.ConvertFromString("#0D1B3E"), 0.0),
                    new GradientStop((Color)ColorConverter.ConvertFromString("#1A0F2E"), 1.0),
                },
                new Point(0, 0), new Point(1, 1));

            var panel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center,
                MaxWidth            = 520
            };

            // Logo animado
            panel.Children.Add(_BuildLogo());

            // Titulo
            var titulo = new TextBlock
            {
                Text               = "EXPORTAR PRANCHAS",
                FontSize           = 34,
                FontWeight         = FontWeights.Bold,
                Foreground         = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin             = new Thickness(0, 0, 0, 4),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = (Color)ColorConverter.ConvertFromString("#00D9FF"),
                    ShadowDepth = 0, BlurRadius = 30, Opacity = 0.7
                }
            };
            panel.Children.Add(titulo);

            // Subtitulo
            panel.Children.Add(new TextBlock
            {
                Text               = "Selecione. Configure. Exporte.",
                FontSize           = 15,
                FontStyle          = FontStyles.Italic,
                Foreground         = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00D9FF")),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin             = new Thickness(0, 0, 0, 20)
            });

            // Linha decorativa
            panel.Children.Add(new Border
            {
                Height     = 2,
                Background = new LinearGradientBrush(
                    new GradientStopCollection
                    {
                        new GradientStop(Colors.Transparent, 0.0),
                        new GradientStop((Color)ColorConverter.ConvertFromString("#00D9FF"), 0.5),
                        new GradientStop(Colors.Transparent, 1.0),
                    }, new Point(0, 0), new Point(1, 0)),
                Margin     = new Thickness(40, 0, 40, 24)
            });

            // Descricao
            panel.Children.Add(new TextBlock
            {
                Text               = "Exportação avançada de pranchas em PDF e DWG.\n" +
                                     "Nomenclatura personalizada e configuração detalhada.\n" +
                                     "Exporte todas as pranchas em lote automaticamente.",
                FontSize           = 12,
                Foreground         = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B0CCFF")),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment      = TextAlignment.Center,
                TextWrapping       = TextWrapping.Wrap,
                LineHeight         = 20,
                Margin             = new Thickness(0, 0, 0, 32)
            });

            // Badges
            var badges = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 36)
            };
            // The four badges are plain labels with no handlers; their order here is their
            // left-to-right order on screen.
            badges.Children.Add(_Badge("PDF"));
            badges.Children.Add(_Badge("DWG"));
            badges.Children.Add(_Badge("Nomenclatura"));
            badges.Children.Add(_Badge("Lote"));
            panel.Children.Add(badges);

            // Botao Comecar
            panel.Children.Add(_BuildBotaoComecar());

            // The panel goes in first so that the LED canvas added next is drawn above it.
            root.Children.Add(panel);

            // Canvas LED por cima de tudo
            _ledCanvas = new Canvas { IsHitTestVisible = false };
            // IsHitTestVisible is false so this topmost layer lets mouse input through to the
            // start button beneath it.
            root.Children.Add(_ledCanvas);

            // Deferred to Loaded because ActualWidth and ActualHeight are zero before the first
            // layout pass. The dot path is computed from the size at that moment only.
            root.Loaded += (s, e) => _StartBorderLED(root.ActualWidth, root.ActualHeight);

            return root;
        }

        private UIElement _BuildLogo()
        {
            var grid = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 16)
            };

            // RenderTransform group para o flip do cubo
            var scale     = new ScaleTransform(1, 1, 55, 55);
            var skew      = new SkewTransform(0, 0, 55, 55);
            var translate = new TranslateTransform(0, 0);
            var rotate    = new RotateTransform(0, 55, 55);
            var tg        = new TransformGroup();
            tg.Children.Add(scale);
            tg.Children.Add(skew);
            tg.Children.Add(translate);
            tg.Children.Add(rotate);
            grid.RenderTransform       = tg;

            // If building the bitmap throws, the catch swaps in a single text block. With no
            // second Image child, the glow pulse in _StartLogoAnimation is then skipped.
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/Artemis.Core;component/Imagens/Logotipo/IconLightBlue.png"));

                // Camada de fundo
                var glow = new Image
                {
                    Source  = bmp,
                    Width   = 110, Height = 110,
                    Opacity = 0.90,
                };
                // Two copies of the same bitmap are layered: this mostly opaque base and a fainter
                // copy that carries the shadow glow.
                grid.Children.Add(glow);

                // Camada com glow no topo
                var fg = new Image
                {
                    Source  = bmp,
                    Width   = 110, Height = 110,
                    Opacity = 0.50,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = (Color)ColorConverter.ConvertFromString("#00D9FF"),
                        ShadowDepth = 0, BlurRadius = 40, Opacity = 1.0
                    }
                };
                // The glow copy must stay at child index 1, because the pulse animation looks it
                // up by that position.
                grid.Children.Add(fg);
            }
            catch
            {
                grid.Children.Add(new TextBlock
                {
                    Text = "RALTATIX", FontSize = 36, FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00D9FF")),
                    HorizontalAlignment = HorizontalAlignment.Center
                });
            }

            // Animations are wired before the grid is returned, but the storyboard itself waits
            // for the grid's Loaded event.
            _StartLogoAnimation(scale, skew, translate, rotate, grid);
            return grid;
        }

        private void _StartLogoAnimation(ScaleTransform scale, SkewTransform skew,
                                          TranslateTransform translate, RotateTransform rotate,
                                          FrameworkElement target)
        {
            // The storyboard's cycle is 6 s, the length of its longest child. The 4 s float
            // therefore finishes, holds its end value 0 for the remaining 2 s, then restarts with
            // the others.
            var sb = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };

            // FlipY — achatamento horizontal (rotacao Y)
            var flipY = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromSeconds(6)
            };
            // Scale X goes 1, 0.82, 1, 0.82, 1, narrowing the logo twice per 6 s cycle. The
            // KeySpline (0.4,0,0.6,1) eases in and out of each key.
            flipY.KeyFrames.Add(new SplineDoubleKeyFrame(1.0,  KeyTime.FromPercent(0.0)));
            flipY.KeyFrames.Add(new SplineDoubleKeyFrame(0.82, KeyTime.FromPercent(0.25),
                new KeySpline(0.4,0,0.6,1)));
            flipY.KeyFrames.Add(new SplineDoubleKeyFrame(1.0,  KeyTime.FromPercent(0.50),
                new KeySpline(0.4,0,0.6,1)));
            flipY.KeyFrames.Add(new SplineDoubleKeyFrame(0.82, KeyTime.FromPercent(0.75),
                new KeySpline(0.4,0,0.6,1)));
            flipY.KeyFrames.Add(new SplineDoubleKeyFrame(1.0,  KeyTime.FromPercent(1.0),
                new KeySpline(0.4,0,0.6,1)));
            Storyboard.SetTarget(flipY, target);
            // The path indexes the TransformGroup by position. Changing the add order in
            // _BuildLogo would point these animations at the wrong transform types.
            Storyboard.SetTargetProperty(flipY,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)", Array.Empty<object>()));
            sb.Children.Add(flipY);

            // Flip Y-axis (horizontal): SkewY oscila +-3
            var flipSkew = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromSeconds(6)
            };
            // Skew shares the scale's key times: -3 degrees at 25% and +3 at 75%. Each narrowing
            // therefore leans the opposite way from the one before.
            flipSkew.KeyFrames.Add(new SplineDoubleKeyFrame(0,  KeyTime.FromPercent(0.0)));
            flipSkew.KeyFrames.Add(new SplineDoubleKeyFrame(-3, KeyTime.FromPercent(0.25),
                new KeySpline(0.4,0,0.6,1)));
            flipSkew.KeyFrames.Add(new SplineDoubleKeyFrame(0,  KeyTime.FromPercent(0.50),
                new KeySpline(0.4,0,0.6,1)));
            flipSkew.KeyFrames.Add(new SplineDoubleKeyFrame(3,  KeyTime.FromPercent(0.75),
                new KeySpline(0.4,0,0.6,1)));
            flipSkew.KeyFrames.Add(new SplineDoubleKeyFrame(0,  KeyTime.FromPercent(1.0),
                new KeySpline(0.4,0,0.6,1)));
            Storyboard.SetTarget(flipSkew, target);
            Storyboard.SetTargetProperty(flipSkew,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(SkewTransform.AngleY)", Array.Empty<object>()));
            sb.Children.Add(flipSkew);

            // Float vertical
            var floatY = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromSeconds(4)
            };
            // Rises 6 px by 2 s and returns to 0 at 4 s, since negative Y is upward in WPF.
            floatY.KeyFrames.Add(new SplineDoubleKeyFrame(0,  KeyTime.FromPercent(0.0)));
            floatY.KeyFrames.Add(new SplineDoubleKeyFrame(-6, KeyTime.FromPercent(0.5),
                new KeySpline(0.4,0,0.6,1)));
            floatY.KeyFrames.Add(new SplineDoubleKeyFrame(0,  KeyTime.FromPercent(1.0),
                new KeySpline(0.4,0,0.6,1)));
            Storyboard.SetTarget(floatY, target);
            Storyboard.SetTargetProperty(floatY,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.Y)", Array.Empty<object>()));
            sb.Children.Add(floatY);

            // Rotacao suave no Z (zigzag)
            var spin = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromSeconds(6)
            };
            // Tilts to -2 degrees and then +2 degrees on the same quarter marks as the scale and
            // skew keys.
            spin.KeyFrames.Add(new SplineDoubleKeyFrame(0,  KeyTime.FromPercent(0.0)));
            spin.KeyFrames.Add(new SplineDoubleKeyFrame(-2, KeyTime.FromPercent(0.25),
                new KeySpline(0.4,0,0.6,1)));
            spin.KeyFrames.Add(new SplineDoubleKeyFrame(0,  KeyTime.FromPercent(0.5),
                new KeySpline(0.4,0,0.6,1)));
            spin.KeyFrames.Add(new SplineDoubleKeyFrame(2,  KeyTime.FromPercent(0.75),
                new KeySpline(0.4,0,0.6,1)));
            spin.KeyFrames.Add(new SplineDoubleKeyFrame(0,  KeyTime.FromPercent(1.0),
                new KeySpline(0.4,0,0.6,1)));
            Storyboard.SetTarget(spin, target);
            Storyboard.SetTargetProperty(spin,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(RotateTransform.Angle)", Array.Empty<object>()));
            sb.Children.Add(spin);

            // Glow pulsa
            if (target is Grid g && g.Children.Count >= 2 && g.Children[1] is Image gi
                && gi.Effect is System.Windows.Media.Effects.DropShadowEffect ds)
            {
                // Blur runs 30 to 55 and back, 6 s per round trip, which matches the storyboard
                // period. It starts at once rather than on Loaded and replaces the initial
                // BlurRadius of 40.
                ds.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.BlurRadiusProperty,
                    new DoubleAnimation
                    {
                        From = 30, To = 55,
                        Duration = TimeSpan.FromSeconds(3),
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                    });
            }

            // Passing isControllable true lets the storyboard's clock be paused, resumed or
            // stopped later through this target.
            target.Loaded += (s, e) => sb.Begin(target, true);
        }

        private void _StartBorderLED(double W, double H)
        {
            // Below 10 px in either dimension, or before the canvas exists, no dots are created.
            if (W < 10 || H < 10 || _ledCanvas == null) return;

            // t1, t2 and t3 are the perimeter fractions at the top-right, bottom-right and
            // bottom-left corners, so one duration gives a constant speed. Example with W=800 and
            // H=600: perim is 2800, t1≈0.286, t2=0.5, t3≈0.786, and a 9 s lap is about 311 px/s.
            double perim = 2.0 * (W + H);
            double t1 = W / perim;
            double t2 = (W + H) / perim;
            double t3 = (W + H + W) / perim;

            // 6 LEDs em rastro, com tamanhos/atrasos diferentes
            var configs = new[]
            {
                // size, blur, delay, opacity
                (size: 6.0,  blur: 16.0, delay: 0.0, opacity: 1.0),
                (size: 4.5,  blur: 12.0, delay: 0.3, opacity: 0.80),
                (size: 3.5,  blur: 10.0, delay: 0.6, opacity: 0.60),
                (size: 2.8,  blur:  8.0, delay: 0.9, opacity: 0.42),
                (size: 2.2,  blur:  6.0, delay: 1.2, opacity: 0.28),
                (size: 1.8,  blur:  5.0, delay: 1.5, opacity: 0.16),
            };

            // Every dot gets the same 9 s lap and path, differing only in its start delay. Later
            // dots are smaller and dimmer, so they form a trail 0.3 s apart behind the first one.
            foreach (var cfg in configs)
            {
                var dot = _CreateLedDot(cfg.size, cfg.blur);
                _ledCanvas.Children.Add(dot);
                // half is the dot's radius, which the animations subtract so the dot's centre
                // lands on the corners.
                _AnimateLedDot(dot, W, H, t1, t2, t3, 9.0, cfg.size / 2, cfg.delay, cfg.opacity);
            }
        }

        private static Ellipse _CreateLedDot(double size, double blur)
        {
            // The gradient has a white core, the accent colour at 40% and a transparent rim, so
            // each dot fades out at its edge.
            var grad = new RadialGradientBrush();
            grad.GradientStops.Add(new GradientStop(Colors.White, 0.0));
            grad.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#00D9FF"), 0.4));
            grad.GradientStops.Add(new GradientStop(Colors.Transparent, 1.0));

            var dot = new Ellipse { Width = size, Height = size, Fill = grad };
            // The shadow uses the caller's blur size, which shrinks along the trail from 16 down
            // to 5.
            dot.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = (Color)ColorConverter.ConvertFromString("#00D9FF"),
                ShadowDepth = 0, BlurRadius = blur, Opacity = 1.0
            };
            return dot;
        }

        private static void _AnimateLedDot(Ellipse dot, double W, double H,
            double t1, double t2, double t3,
            double dur, double half, double beginSec, double fullOpacity)
        {
            // BeginTime delays only the first lap. After that each repeat lasts exactly dur, so
            // the spacing between trailing dots never drifts.
            var begin = TimeSpan.FromSeconds(beginSec);
            var dur_  = TimeSpan.FromSeconds(dur);

            var animL = new DoubleAnimationUsingKeyFrames { Duration = dur_, RepeatBehavior = RepeatBehavior.Forever, BeginTime = begin };
            // Left and Top place the ellipse's top-left corner, so -half puts its centre on x=0.
            // The horizontal keys run across the top to W by t1, hold down the right side until
            // t2, return along the bottom by t3, and hold up the left side to the end.
            animL.KeyFrames.Add(new LinearDoubleKeyFrame(-half,     KeyTime.FromPercent(0.0)));
            animL.KeyFrames.Add(new LinearDoubleKeyFrame(W - half,  KeyTime.FromPercent(t1)));
            animL.KeyFrames.Add(new LinearDoubleKeyFrame(W - half,  KeyTime.FromPercent(t2)));
            animL.KeyFrames.Add(new LinearDoubleKeyFrame(-half,     KeyTime.FromPercent(t3)));
            animL.KeyFrames.Add(new LinearDoubleKeyFrame(-half,     KeyTime.FromPercent(1.0)));
            dot.BeginAnimation(Canvas.LeftProperty, animL);

            var animT = new DoubleAnimationUsingKeyFrames { Duration = dur_, RepeatBehavior = RepeatBehavior.Forever, BeginTime = begin };
            // The vertical keys mirror that: fixed at the top until t1, down to H by t2, held
            // along the bottom, then back up by 1.0. Together the two animations make one
            // clockwise lap.
            animT.KeyFrames.Add(new LinearDoubleKeyFrame(-half,     KeyTime.FromPercent(0.0)));
            animT.KeyFrames.Add(new LinearDoubleKeyFrame(-half,     KeyTime.FromPercent(t1)));
            animT.KeyFrames.Add(new LinearDoubleKeyFrame(H - half,  KeyTime.FromPercent(t2)));
            animT.KeyFrames.Add(new LinearDoubleKeyFrame(H - half,  KeyTime.FromPercent(t3)));
            animT.KeyFrames.Add(new LinearDoubleKeyFrame(-half,     KeyTime.FromPercent(1.0)));
            dot.BeginAnimation(Canvas.TopProperty, animT);

            // Opacity stays 0 while the dot crosses the top edge, ramps to fullOpacity over the
            // next 3% of the lap, holds until 97%, then fades to 0 near the top-left corner. With
            // t1≈0.286 and 9 s, the fade-in runs from about 2.57 s to 2.84 s.
            double fadeStart = t1 + 0.03;
            double fadeEnd   = 0.97;
            var animOp = new DoubleAnimationUsingKeyFrames { Duration = dur_, RepeatBehavior = RepeatBehavior.Forever, BeginTime = begin };
            // Discrete keys jump rather than interpolate, so the dot stays fully hidden until t1
            // instead of slowly brightening from the start.
            animOp.KeyFrames.Add(new DiscreteDoubleKeyFrame(0,           KeyTime.FromPercent(0.0)));
            animOp.KeyFrames.Add(new DiscreteDoubleKeyFrame(0,           KeyTime.FromPercent(t1)));
            animOp.KeyFrames.Add(new LinearDoubleKeyFrame(fullOpacity,   KeyTime.FromPercent(fadeStart)));
            animOp.KeyFrames.Add(new LinearDoubleKeyFrame(fullOpacity,   KeyTime.FromPercent(fadeEnd)));
            animOp.KeyFrames.Add(new LinearDoubleKeyFrame(0,             KeyTime.FromPercent(1.0)));
            dot.BeginAnimation(UIElement.OpacityProperty, animOp);
        }

        private UIElement _Badge(string texto)
        {
            // Purely visual: a rounded pill with the given text and no input handlers.
            var b = new Border
            {
                Background      = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1A2A4A")),
                BorderBrush     = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2A4A7A")),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(10),
                Padding         = new Thickness(10, 4, 10, 4),
                Margin          = new Thickness(4, 0, 4, 0)
            };
            b.Child = new TextBlock
            {
                Text       = texto,
                FontSize   = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7090C0"))
            };
            return b;
        }

        private UIElement _BuildBotaoComecar()
        {
            // The Border itself acts as the button, so its behaviour comes only from the mouse
            // handlers attached below.
            var btn = new Border
            {
                Background = new LinearGradientBrush(
                    new GradientStopCollection
                    {
                        new GradientStop((Color)ColorConverter.ConvertFromString("#1E50A0"), 0.0),
                        new GradientStop((Color)ColorConverter.ConvertFromString("#6B4FA0"), 1.0),
                    }, new Point(0, 0), new Point(1, 0)),
                CornerRadius         = new CornerRadius(24),
                Padding              = new Thickness(48, 13, 48, 13),
                HorizontalAlignment  = HorizontalAlignment.Center,
                Cursor               = Cursors.Hand,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = (Color)ColorConverter.ConvertFromString("#1E50A0"),
                    ShadowDepth = 0, BlurRadius = 20, Opacity = 0.6
                }
            };
            btn.Child = new TextBlock
            {
                Text       = "Comecar  ->",
                FontSize   = 15,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // Hover feedback is only an opacity change while the pointer is over the border.
            btn.MouseEnter += (s,e) => btn.Opacity = 0.85;
            btn.MouseLeave += (s,e) => btn.Opacity = 1.0;
            // Fires on button down rather than release, and does not mark the event handled.
            btn.MouseLeftButtonDown += (s,e) => _onComecar?.Invoke();
            return btn;
        }
    }
}
