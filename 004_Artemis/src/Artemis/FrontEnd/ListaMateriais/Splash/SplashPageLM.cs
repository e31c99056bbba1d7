/*
 * Builds a splash screen as a WPF element tree: a dark gradient grid with a centered column
 * holding an animated logo, a title, a subtitle, a divider, a description, three badges and a
 * start button, plus a transparent canvas drawn over the column. The constructor builds the tree
 * once, and GetContent hands back that same root. The logo runs a looping storyboard that
 * squeezes, skews, bobs and tilts it, started when the logo loads. Six glowing dots are created
 * only after the root has loaded, because their path around the edges depends on the root's
 * measured size. A left click on the start button invokes the callback given to the constructor.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Artemis.FrontEnd.ListaMateriais.Splash
{
    public class SplashPageLM
    {
        /// <summary>
        /// Invoked when the start button is pressed; it may be null, since the call site uses a
        /// null-conditional invoke.
        /// </summary>
        private readonly Action _onComecar;
        /// <summary>
        /// Built once in the constructor, so every GetContent call returns the same element
        /// instance.
        /// </summary>
        private readonly UIElement _root;
        /// <summary>
        /// Assigned in _Build and read later by _StartBorderLED when the root's Loaded event fires;
        /// the dots are added to it.
        /// </summary>
        private Canvas _ledCanvas;

        public SplashPageLM(Action onComecar)
        {
            _onComecar = onComecar;
            _root = _Build();
        }

        public UIElement GetContent() => _root;

        /// <summary>
        /// Assembles the full tree. The order of children matters: the column is added before the
        /// LED canvas, so the canvas draws on top of it.
        /// </summary>
        private UIElement _Build()
        {
            var root = new Grid { ClipToBounds = true };

            // Diagonal gradient from the top-left corner to the bottom-right corner of the grid.
            root.Background = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop((Color)ColorConverter.ConvertFromString("#0D1B3E"), 0),
                new GradientStop((Color)ColorConverter.ConvertFromString("#1A0F2E"), 1)
            }, new Point(0,0), new Point(1,1));

            // MaxWidth limits the column so the wrapped description and the badge row stay narrow
            // on wide windows.
            var center = new StackPanel {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 560
            };

            center.Children.Add(_BuildLogo());

            center.Children.Add(new TextBlock {
                Text = "LISTA DE MATERIAIS",
                FontSize = 32, FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0,0,0,4),
                Effect = new DropShadowEffect { Color = (Color)ColorConverter.ConvertFromString("#00D9FF"), ShadowDepth=0, BlurRadius=30, Opacity=0.7 }
            });

            center.Children.Add(new TextBlock {
                Text = "Liste. Quantifique. Exporte.",
                FontSize = 15, FontStyle = FontStyles.Italic,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00D9FF")),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0,0,0,20)
            });

            // Two-pixel horizontal rule that fades from transparent at both ends to cyan in the
            // middle.
            center.Children.Add(new Border { Height=2, Background=new LinearGradientBrush
                { GradientStops=new GradientStopCollection { new GradientStop(Colors.Transparent,0), new GradientStop((Color)ColorConverter.ConvertFromString("#00D9FF"),0.5), new GradientStop(Colors.Transparent,1) }, StartPoint=new Point(0,0), EndPoint=new Point(1,0) },
                Margin=new Thickness(40,0,40,24) });

            center.Children.Add(new TextBlock {
                Text = "Gere a Lista de Materiais por pavimento.\nSelecione niveis, configure parametros e\nexporte em PDF, Excel ou ambos.",
                FontSize = 12, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B0CCFF")),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 20,
                Margin = new Thickness(0,0,0,32)
            });

            // Pill-shaped labels laid out side by side and centered as one row.
            var badges = new StackPanel { Orientation=Orientation.Horizontal, HorizontalAlignment=HorizontalAlignment.Center, Margin=new Thickness(0,0,0,36) };
            badges.Children.Add(_Badge("Niveis"));
            badges.Children.Add(_Badge("Config"));
            badges.Children.Add(_Badge("PDF / Excel / Tudo"));
            center.Children.Add(badges);

            center.Children.Add(_BuildBotaoComecar());

            root.Children.Add(center);
            // Hit testing is off so mouse input passes through the overlay to the start button
            // beneath it.
            _ledCanvas = new Canvas { IsHitTestVisible = false };
            root.Children.Add(_ledCanvas);

            // ActualWidth and ActualHeight are zero until layout has run, so the dot path is
            // computed on Loaded. It uses the size measured at that moment.
            root.Loaded += (s, e) => _StartBorderLED(root.ActualWidth, root.ActualHeight);

            return root;
        }

        /// <summary>
        /// Returns a grid holding the logo image, or a text fallback, with four transforms that
        /// _StartLogoAnimation animates.
        /// </summary>
        private UIElement _BuildLogo()
        {
            var outerGrid = new Grid { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 16) };

            // The center point (55, 55) is half of the 110-pixel image size, so scaling, skewing
            // and rotation pivot on the middle of the image.
            var scale = new ScaleTransform(1, 1, 55, 55);
            var skew = new SkewTransform(0, 0, 55, 55);
            var translate = new TranslateTransform(0, 0);
            var rotate = new RotateTransform(0, 55, 55);
            // The order in which the transforms are added fixes their indices 0 to 3. The property
            // paths in _StartLogoAnimation refer to them by index, so reordering these calls would
            // animate the wrong transform.
            var transformGroup = new TransformGroup();
            transformGroup.Children.Add(scale);
            transformGroup.Children.Add(skew);
            transformGroup.Children.Add(translate);
            transformGroup.Children.Add(rotate);
            outerGrid.RenderTransform = transformGroup;

            try
            {
                // Pack URI naming a resource in another assembly. If creating the bitmap throws,
                // the catch block below shows a text logo instead.
                var uri = new Uri("pack://application:,,,/Artemis.Core;component/Imagens/Logotipo/IconLightBlue.png");
                var img = new System.Windows.Media.Imaging.BitmapImage(uri);

                // Two copies of the same bitmap are stacked. The second, with the drop-shadow
                // glow, must stay at child index 1 because the blur animation finds it there.
                var glow = new Image { Source=img, Width=110, Height=110, Opacity=0.9 };
                outerGrid.Children.Add(glow);

                var bright = new Image {
                    Source=img, Width=110, Height=110, Opacity=0.5,
                    Effect=new DropShadowEffect { Color=(Color)ColorConverter.ConvertFromString("#00D9FF"), ShadowDepth=0, BlurRadius=40, Opacity=1 }
                };
                outerGrid.Children.Add(bright);
            }
            catch
            {
                // Fallback logo. This leaves the grid with one child, so the blur animation check
                // in _StartLogoAnimation fails and only the transforms animate.
                outerGrid.Children.Add(new TextBlock
                    { Text="RALTATIX", FontSize=36, FontWeight=FontWeights.Bold,
                      Foreground=new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00D9FF")),
                      HorizontalAlignment=HorizontalAlignment.Center });
            }

            _StartLogoAnimation(scale, skew, translate, rotate, outerGrid);
            return outerGrid;
        }

        /// <summary>
        /// Groups the four transform animations in one endlessly repeating storyboard. It also
        /// starts a separate blur pulse on the glowing image's shadow when that image is present.
        /// </summary>
        private void _StartLogoAnimation(ScaleTransform scale, SkewTransform skew, TranslateTransform translate, RotateTransform rotate, FrameworkElement target)
        {
            // The storyboard's length is its longest child, six seconds. The four-second bob
            // therefore holds its end value of 0 for the last two seconds of each cycle before it
            // repeats.
            var sb = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };

            // Only ScaleX is animated, so the logo narrows horizontally to 82% and recovers twice
            // per six-second cycle, 1.5 seconds per leg.
            var scaleAnim = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(6) };
            scaleAnim.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(0)));
            // KeySpline (0.4, 0, 0.6, 1) eases each segment in and out, so motion slows at every
            // keyframe value.
            scaleAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0.82, KeyTime.FromPercent(0.25), new KeySpline(0.4,0,0.6,1)));
            scaleAnim.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(0.5), new KeySpline(0.4,0,0.6,1)));
            scaleAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0.82, KeyTime.FromPercent(0.75), new KeySpline(0.4,0,0.6,1)));
            scaleAnim.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(1), new KeySpline(0.4,0,0.6,1)));
            Storyboard.SetTarget(scaleAnim, target);
            // Index [0] is the ScaleTransform added first in _BuildLogo.
            Storyboard.SetTargetProperty(scaleAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            sb.Children.Add(scaleAnim);

            // Tilts the vertical skew angle to -3 degrees, back to 0, then to +3 degrees, in step
            // with the squeeze.
            var skewAnim = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(6) };
            skewAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(0)));
            skewAnim.KeyFrames.Add(new SplineDoubleKeyFrame(-3, KeyTime.FromPercent(0.25), new KeySpline(0.4,0,0.6,1)));
            skewAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(0.5), new KeySpline(0.4,0,0.6,1)));
            skewAnim.KeyFrames.Add(new SplineDoubleKeyFrame(3, KeyTime.FromPercent(0.75), new KeySpline(0.4,0,0.6,1)));
            skewAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(1), new KeySpline(0.4,0,0.6,1)));
            Storyboard.SetTarget(skewAnim, target);
            Storyboard.SetTargetProperty(skewAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(SkewTransform.AngleY)"));
            sb.Children.Add(skewAnim);

            // Lifts the logo 6 pixels up and back down over four seconds. It runs at a different
            // rate from the six-second animations.
            var transAnim = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(4) };
            transAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(0)));
            transAnim.KeyFrames.Add(new SplineDoubleKeyFrame(-6, KeyTime.FromPercent(0.5), new KeySpline(0.4,0,0.6,1)));
            transAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(1), new KeySpline(0.4,0,0.6,1)));
            Storyboard.SetTarget(transAnim, target);
            Storyboard.SetTargetProperty(transAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.Y)"));
            sb.Children.Add(transAnim);

            // Rocks the rotation between -2 and +2 degrees about the image center.
            var rotAnim = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(6) };
            rotAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(0)));
            rotAnim.KeyFrames.Add(new SplineDoubleKeyFrame(-2, KeyTime.FromPercent(0.25), new KeySpline(0.4,0,0.6,1)));
            rotAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(0.5), new KeySpline(0.4,0,0.6,1)));
            rotAnim.KeyFrames.Add(new SplineDoubleKeyFrame(2, KeyTime.FromPercent(0.75), new KeySpline(0.4,0,0.6,1)));
            rotAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(1), new KeySpline(0.4,0,0.6,1)));
            Storyboard.SetTarget(rotAnim, target);
            Storyboard.SetTargetProperty(rotAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(RotateTransform.Angle)"));
            sb.Children.Add(rotAnim);

            // Finds the shadowed image by position and type. This only matches the two-image
            // layout from _BuildLogo.
            if (target is Grid gTarget && gTarget.Children.Count >= 2 &&
                gTarget.Children[1] is Image brightImg && brightImg.Effect is DropShadowEffect)
            {
                var effect = brightImg.Effect;
                // Pulses the blur radius from 30 to 55 and back: 3 seconds each way with
                // AutoReverse, so 6 seconds per round trip, in step with the storyboard.
                var blurAnim = new DoubleAnimation
                {
                    From = 30, To = 55,
                    Duration = TimeSpan.FromSeconds(3),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                };
                // Started directly on the effect, so the pulse begins at once, independently of
                // the storyboard and the Loaded event. It replaces the BlurRadius of 40 set in
                // _BuildLogo while it runs.
                effect.BeginAnimation(DropShadowEffect.BlurRadiusProperty, blurAnim);
            }

            // The storyboard begins only when the logo enters the loaded tree, with the logo grid
            // as the containing object for its targets.
            target.Loaded += (s, e) => { sb.Begin(target, isControllable: true); };
        }

        /// <summary>
        /// Creates six dots of shrinking size and brightness that chase each other clockwise around
        /// the border of the root.
        /// </summary>
        private void _StartBorderLED(double W, double H)
        {
            // Returns without creating any dots if the size is under 10 pixels or the canvas has
            // not been built.
            if (W < 10 || H < 10 || _ledCanvas == null) return;

            // t1, t2 and t3 are the fractions of one loop at which a dot reaches the top-right,
            // bottom-right and bottom-left corners. Each edge then gets time in proportion to its
            // length, so the speed is constant. Example: for W=800 and H=600, perim=2800,
            // t1≈0.286, t2=0.5 and t3≈0.786.
            double perim = 2 * (W + H);
            double t1 = W / perim;
            double t2 = (W + H) / perim;
            double t3 = (W + H + W) / perim;

            // Each entry is diameter, shadow blur, start delay in seconds and peak opacity. The
            // 0.3 s spacing with shrinking, fading dots makes a trail behind the first dot.
            var dots = new (double Size, double Blur, double Delay, double Opacity)[]
            {
                (6.0, 16, 0.0, 1.0),
                (4.5, 12, 0.30, 0.80),
                (3.5, 10, 0.60, 0.60),
                (2.8,  8, 0.90, 0.42),
                (2.2,  6, 1.20, 0.28),
                (1.8,  5, 1.50, 0.16),
            };

            foreach (var d in dots)
            {
                var ellipse = _CreateLedDot(d.Size, d.Blur);
                _ledCanvas.Children.Add(ellipse);
                // Every dot uses the same 9-second loop. Passing half the diameter centers the dot
                // on the edge line.
                _AnimateLedDot(ellipse, W, H, t1, t2, t3, 9.0, d.Size / 2, d.Delay, d.Opacity);
            }
        }

        /// <summary>
        /// Radial fill that is white at the center, cyan at 40% of the radius and transparent at
        /// the rim, with a cyan drop shadow as the glow.
        /// </summary>
        private static Ellipse _CreateLedDot(double size, double blur)
        {
            var brush = new RadialGradientBrush();
            brush.GradientStops.Add(new GradientStop(Colors.White, 0.0));
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#00D9FF"), 0.4));
            brush.GradientStops.Add(new GradientStop(Colors.Transparent, 1.0));

            var ellipse = new Ellipse { Width = size, Height = size, Fill = brush };
            ellipse.Effect = new DropShadowEffect {
                Color = (Color)ColorConverter.ConvertFromString("#00D9FF"),
                ShadowDepth = 0, BlurRadius = blur, Opacity = 1
            };
            return ellipse;
        }

        /// <summary>
        /// Animates Canvas.Left, Canvas.Top and Opacity with three separate animations. They share
        /// the same duration and begin time, so they stay in step.
        /// </summary>
        private static void _AnimateLedDot(Ellipse dot, double W, double H,
            double t1, double t2, double t3, double dur, double half,
            double beginSec, double fullOpacity)
        {
            var begin = TimeSpan.FromSeconds(beginSec);
            var dur_ = TimeSpan.FromSeconds(dur);

            // Left moves from -half to W-half along the top edge (0 to t1), holds down the right
            // edge, returns to -half along the bottom edge (t2 to t3), then holds up the left
            // edge. Example with size 6: half=3, so the dot's center runs from x=0 to x=W.
            var lAnim = new DoubleAnimationUsingKeyFrames { Duration = dur_, RepeatBehavior = RepeatBehavior.Forever, BeginTime = begin };
            lAnim.KeyFrames.Add(new LinearDoubleKeyFrame(-half,           KeyTime.FromPercent(0)));
            lAnim.KeyFrames.Add(new LinearDoubleKeyFrame(W - half,         KeyTime.FromPercent(t1)));
            lAnim.KeyFrames.Add(new LinearDoubleKeyFrame(W - half,         KeyTime.FromPercent(t2)));
            lAnim.KeyFrames.Add(new LinearDoubleKeyFrame(-half,            KeyTime.FromPercent(t3)));
            lAnim.KeyFrames.Add(new LinearDoubleKeyFrame(-half,            KeyTime.FromPercent(1.0)));
            dot.BeginAnimation(Canvas.LeftProperty, lAnim);

            // Top holds at -half along the top edge, drops to H-half down the right edge, holds
            // along the bottom edge, then climbs back up the left edge. This completes the
            // clockwise loop.
            var tAnim = new DoubleAnimationUsingKeyFrames { Duration = dur_, RepeatBehavior = RepeatBehavior.Forever, BeginTime = begin };
            tAnim.KeyFrames.Add(new LinearDoubleKeyFrame(-half,           KeyTime.FromPercent(0)));
            tAnim.KeyFrames.Add(new LinearDoubleKeyFrame(-half,            KeyTime.FromPercent(t1)));
            tAnim.KeyFrames.Add(new LinearDoubleKeyFrame(H - half,         KeyTime.FromPercent(t2)));
            tAnim.KeyFrames.Add(new LinearDoubleKeyFrame(H - half,         KeyTime.FromPercent(t3)));
            tAnim.KeyFrames.Add(new LinearDoubleKeyFrame(-half,            KeyTime.FromPercent(1.0)));
            dot.BeginAnimation(Canvas.TopProperty, tAnim);

            // t1 is under 0.5 for any positive width and height, so fadeIn stays below 0.53 and
            // the keyframe times stay in order before 0.97.
            double fadeIn = t1 + 0.03;
            double fadeOut = 0.97;
            var oAnim = new DoubleAnimationUsingKeyFrames { Duration = dur_, RepeatBehavior = RepeatBehavior.Forever, BeginTime = begin };
            // Discrete keyframes keep the dot invisible for the whole top-edge pass.
            oAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0,             KeyTime.FromPercent(0)));
            oAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0,              KeyTime.FromPercent(t1)));
            // Fades in over 3% of the loop just past the top-right corner. With 9 seconds and
            // t1≈0.286, that runs from about 2.57 s to 2.84 s.
            oAnim.KeyFrames.Add(new LinearDoubleKeyFrame(fullOpacity,     KeyTime.FromPercent(fadeIn)));
            oAnim.KeyFrames.Add(new LinearDoubleKeyFrame(fullOpacity,     KeyTime.FromPercent(fadeOut)));
            // Fades out over the last 3% of the loop, about 0.27 seconds, as the dot climbs back
            // up to the top-left corner.
            oAnim.KeyFrames.Add(new LinearDoubleKeyFrame(0,                KeyTime.FromPercent(1.0)));
            dot.BeginAnimation(UIElement.OpacityProperty, oAnim);
        }

        /// <summary>
        /// Returns a rounded, bordered label with small semibold text for the badge row.
        /// </summary>
        private UIElement _Badge(string texto)
        {
            var badge = new Border {
                Background=new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1A2A4A")),
                BorderBrush=new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2A4A7A")),
                BorderThickness=new Thickness(1), CornerRadius=new CornerRadius(10),
                Padding=new Thickness(10,4,10,4), Margin=new Thickness(4,0,4,0)
            };
            badge.Child = new TextBlock { Text=texto, FontSize=10, FontWeight=FontWeights.SemiBold, Foreground=new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7090C0")) };
            return badge;
        }

        /// <summary>
        /// A styled Border used as the start button rather than a Button control. Hover feedback
        /// and the click are wired through mouse events.
        /// </summary>
        private UIElement _BuildBotaoComecar()
        {
            var btn = new Border {
                Background=new LinearGradientBrush(new GradientStopCollection {
                    new GradientStop((Color)ColorConverter.ConvertFromString("#1E50A0"),0),
                    new GradientStop((Color)ColorConverter.ConvertFromString("#6B4FA0"),1) },
                    new Point(0,0), new Point(1,0)),
                CornerRadius=new CornerRadius(24), Padding=new Thickness(48,13,48,13),
                HorizontalAlignment=HorizontalAlignment.Center, Cursor=System.Windows.Input.Cursors.Hand,
                Effect=new DropShadowEffect { Color=(Color)ColorConverter.ConvertFromString("#1E50A0"), ShadowDepth=0, BlurRadius=20, Opacity=0.6 }
            };
            btn.Child = new TextBlock { Text="Comecar  ->", FontSize=15, FontWeight=FontWeights.Bold, Foreground=Brushes.White, HorizontalAlignment=HorizontalAlignment.Center };
            // Hover feedback dims the button to 85% opacity, and leaving the button restores it.
            btn.MouseEnter += (s,e) => btn.Opacity = 0.85;
            btn.MouseLeave += (s,e) => btn.Opacity = 1.0;
            // The callback fires on mouse-button press rather than on release. The
            // null-conditional call makes a null callback a no-op.
            btn.MouseLeftButtonDown += (s,e) => _onComecar?.Invoke();
            return btn;
        }
    }
}
