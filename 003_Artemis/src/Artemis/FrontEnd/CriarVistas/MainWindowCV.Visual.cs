/*
 * Restyles the main window, expands it from its compact layout to full size, rounds its corners
 * and runs the sidebar logo and LED-dot animations. Every method works on shared fields of the
 * partial class: the window `_window`, its grids, `_rootBorder`, `_ledCanvas` and the `_isCompact`
 * flag. Parts of the window are looked up by name with `FindName`, and a missing part is skipped
 * rather than raising an error. `_ExpandToFull` resizes the window and hides and empties the LED
 * canvas. It then switches to the Configuracao section and restarts the logo animation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Artemis.Acesso;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.CriarVistas
{
    public partial class MainWindowCV
    {
        // ===================================================
        // TEMAS E ESTILIZACAO
        // ===================================================
        private void _AplicarTemaJanela()
        {
            // The theme flag is read once, so every brush set below comes from the same light or
            // dark choice.
            bool esc = ArtemisTheme.IsEscuro;

            if (_window.FindName("headerBar") is Border hdr)
            {
                // Start (0,0) and end (1,0) make a horizontal gradient that runs from left to
                // right across the header.
                var gb = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
                if (esc)
                {
                    gb.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#0E1238"), 0));
                    gb.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#16193A"), 1));
                    hdr.Background  = gb;
                    hdr.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#232A4D"));
                }
                else
                {
                    // The light theme uses a flat white fill with no gradient.
                    hdr.Background  = System.Windows.Media.Brushes.White;
                    hdr.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E4E9F2"));
                }
                // Title and subtitle are recoloured only inside this branch, so they keep their
                // old colours when no element named `headerBar` exists.
                if (_window.FindName("hdrTitulo") is TextBlock ht)
                    ht.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(esc ? "#EAF0FF" : "#0D2B57"));
                if (_window.FindName("hdrSubtitulo") is TextBlock hs)
                    hs.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(esc ? "#8FA6D8" : "#6B748C"));
            }

            // The footer and sidebar take ready-made brushes from `ArtemisTheme` instead of local
            // hex colours.
            if (_window.FindName("footerBar") is Border ftr)
            {
                ftr.Background  = ArtemisTheme.FundoRodapeBrush;
                ftr.BorderBrush = ArtemisTheme.BordaRodapeBrush;
            }

            if (_window.FindName("navSidebar") is Border nav)
                nav.Background = ArtemisTheme.SidebarBrush;
        }

        // ===================================================
        // EXPAND / COLLAPSE (vias duplo clique e 🪄)
        // ===================================================
        private bool _ExpandToFull()
        {
            // When `_GarantirPlantaBaixaAtiva` fails, this returns false and changes neither the
            // layout nor the section.
            if (!_GarantirPlantaBaixaAtiva()) return false;

            // If the window is already at full size, only the section changes. Size, position and
            // animations stay as they are, and the call still returns true.
            if (!_isCompact)
            {
                _TrocarSecao("Configuracao");
                return true;
            }

            // The flag is cleared before the resize, so a repeat call takes the branch above.
            _isCompact = false;
            _window.Width  = 1440;
            _window.Height = 840;
            // This centres the window in the work area. For example, a 1920×1040 area gives Left =
            // 240 and Top = 100. A work area narrower than 1440 gives a negative Left.
            _window.Left = (SystemParameters.WorkArea.Width  - 1440) / 2;
            _window.Top  = (SystemParameters.WorkArea.Height - 840)  / 2;
            _window.ResizeMode = ResizeMode.CanResizeWithGrip;
            // Fixed sizes are set here: 80 for the first column of the main grid, and 74 and 56
            // for rows 0 and 2 of the right grid.
            _mainGrid.ColumnDefinitions[0].Width = new GridLength(80);
            _rightGrid.RowDefinitions[0].Height  = new GridLength(74);
            _rightGrid.RowDefinitions[2].Height  = new GridLength(56);
            _compactButtons.Visibility           = Visibility.Collapsed;

            // The LED canvas is hidden and its dots removed, which stops their animations from
            // showing in the full layout.
            if (_ledCanvas != null)
            {
                _ledCanvas.Visibility = Visibility.Collapsed;
                _ledCanvas.Children.Clear();
            }
            _rootBorder.Background = ArtemisTheme.FundoJanelaBrush;

            _TrocarSecao("Configuracao");
            // Each call builds a new transform group on the logo and starts a new storyboard on
            // it.
            _StartSidebarLogoAnimation();
            return true;
        }

        // ===================================================
        // ROUND CLIP
        // ===================================================
        private void _UpdateClip()
        {
            // The clip is rebuilt from the current `ActualWidth` and `ActualHeight`, with a corner
            // radius of 16. It must be called again whenever the border changes size, or the clip
            // keeps the old bounds.
            if (_rootBorder == null) return;
            _rootBorder.Clip = new System.Windows.Media.RectangleGeometry(
                new Rect(0, 0, _rootBorder.ActualWidth, _rootBorder.ActualHeight), 16, 16);
        }

        // ===================================================
        // ANIMACAO LOGO SIDEBAR (BREATHING)
        // ===================================================
        private void _StartSidebarLogoAnimation()
        {
            // Returns quietly when the logo grid is missing, so no transforms or storyboard are
            // created.
            if (!(_window.FindName("sidebarLogoGrid") is Grid logo)) return;

            // Transform group: scale + skew + translate + rotate
            var sc = new ScaleTransform(1.0, 1.0, 30, 30);
            var sk = new SkewTransform(0, 0, 30, 30);
            var tr = new TranslateTransform(0, 0);
            var rt = new RotateTransform(0, 30, 30);

            // The order of the children matters. The property paths below use index 0 for scale, 1
            // for skew, 2 for translate and 3 for rotate, so reordering them would animate the
            // wrong transform or fail to resolve.
            var tg = new TransformGroup();
            tg.Children.Add(sc); tg.Children.Add(sk); tg.Children.Add(tr); tg.Children.Add(rt);
            logo.RenderTransform = tg;
            logo.RenderTransformOrigin = new Point(0.5, 0.5);

            // New complex Keyframe Storyboard
            var sb = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
            // This spline gives each key-frame segment an ease-in-out curve. The first key frame
            // at 0% needs none.
            var keySpline = new KeySpline(0.4, 0, 0.6, 1);

            // 1. ScaleX and ScaleY Pulse
            var dblScaleX = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(7) };
            // The storyboard repeats every 11 s, the length of its longest child, the rotation.
            // The 5 s and 7 s tracks end on their starting values and hold there until the next
            // cycle, so the restart shows no jump.
            dblScaleX.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(0.0)));
            // ScaleX dips to 0.88 twice in 7 s, at 1.75 s and at 5.25 s, and returns to 1.0
            // between the dips.
            dblScaleX.KeyFrames.Add(new SplineDoubleKeyFrame(0.88, KeyTime.FromPercent(0.25), keySpline));
            dblScaleX.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(0.5), keySpline));
            dblScaleX.KeyFrames.Add(new SplineDoubleKeyFrame(0.88, KeyTime.FromPercent(0.75), keySpline));
            dblScaleX.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(1.0), keySpline));
            Storyboard.SetTarget(dblScaleX, logo);
            // Index [0] must match the `ScaleTransform`'s position in the group.
            Storyboard.SetTargetProperty(dblScaleX, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            sb.Children.Add(dblScaleX);

            var dblScaleY = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(5) };
            dblScaleY.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(0.0)));
            // ScaleY has a single dip to 0.92, at 2.5 s of its 5 s track.
            dblScaleY.KeyFrames.Add(new SplineDoubleKeyFrame(0.92, KeyTime.FromPercent(0.5), keySpline));
            dblScaleY.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(1.0), keySpline));
            Storyboard.SetTarget(dblScaleY, logo);
            Storyboard.SetTargetProperty(dblScaleY, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
            sb.Children.Add(dblScaleY);

            // 2. Skew Pulse
            var dblSkewY = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(7) };
            dblSkewY.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(0.0)));
            // The vertical skew swings to −3° and then to +3° within its 7 s track.
            dblSkewY.KeyFrames.Add(new SplineDoubleKeyFrame(-3.0, KeyTime.FromPercent(0.25), keySpline));
            dblSkewY.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(0.5), keySpline));
            dblSkewY.KeyFrames.Add(new SplineDoubleKeyFrame(3.0, KeyTime.FromPercent(0.75), keySpline));
            dblSkewY.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(1.0), keySpline));
            Storyboard.SetTarget(dblSkewY, logo);
            // Index [1] targets the `SkewTransform`.
            Storyboard.SetTargetProperty(dblSkewY, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(SkewTransform.AngleY)"));
            sb.Children.Add(dblSkewY);

            var dblSkewX = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(5) };
            dblSkewX.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(0.0)));
            dblSkewX.KeyFrames.Add(new SplineDoubleKeyFrame(2.0, KeyTime.FromPercent(0.5), keySpline));
            dblSkewX.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(1.0), keySpline));
            Storyboard.SetTarget(dblSkewX, logo);
            Storyboard.SetTargetProperty(dblSkewX, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(SkewTransform.AngleX)"));
            sb.Children.Add(dblSkewX);

            // 3. Translate shift
            var dblTranslateX = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(7) };
            dblTranslateX.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(0.0)));
            // A horizontal drift of ±2 px, timed in step with the 7 s scale and skew tracks.
            dblTranslateX.KeyFrames.Add(new SplineDoubleKeyFrame(-2.0, KeyTime.FromPercent(0.25), keySpline));
            dblTranslateX.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(0.5), keySpline));
            dblTranslateX.KeyFrames.Add(new SplineDoubleKeyFrame(2.0, KeyTime.FromPercent(0.75), keySpline));
            dblTranslateX.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(1.0), keySpline));
            Storyboard.SetTarget(dblTranslateX, logo);
            // Index [2] targets the `TranslateTransform`.
            Storyboard.SetTargetProperty(dblTranslateX, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.X)"));
            sb.Children.Add(dblTranslateX);

            var dblTranslateY = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(5) };
            dblTranslateY.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(0.0)));
            // A single upward lift of 3 px, peaking at 2.5 s.
            dblTranslateY.KeyFrames.Add(new SplineDoubleKeyFrame(-3.0, KeyTime.FromPercent(0.5), keySpline));
            dblTranslateY.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(1.0), keySpline));
            Storyboard.SetTarget(dblTranslateY, logo);
            Storyboard.SetTargetProperty(dblTranslateY, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.Y)"));
            sb.Children.Add(dblTranslateY);

            // 4. Rotation drift
            var dblRotate = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(11) };
            // A rotation of ±1.5°. At 11 s this track sets the length of the storyboard cycle.
            dblRotate.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(0.0)));
            dblRotate.KeyFrames.Add(new SplineDoubleKeyFrame(-1.5, KeyTime.FromPercent(0.25), keySpline));
            dblRotate.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(0.5), keySpline));
            dblRotate.KeyFrames.Add(new SplineDoubleKeyFrame(1.5, KeyTime.FromPercent(0.75), keySpline));
            dblRotate.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromPercent(1.0), keySpline));
            Storyboard.SetTarget(dblRotate, logo);
            // Index [3] targets the `RotateTransform`.
            Storyboard.SetTargetProperty(dblRotate, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(RotateTransform.Angle)"));
            sb.Children.Add(dblRotate);

            // 5. Glow intensity pulse
            var glow = (_window.FindName("sidebarLogoGlow") as Image)?.Effect as System.Windows.Media.Effects.DropShadowEffect;
            if (glow != null)
            {
                // The blur goes from 12 to 28 over 4 s and reverses, an 8 s cycle that runs
                // separately from the storyboard.
                var glowAnim = new DoubleAnimation
                {
                    From = 12, To = 28, Duration = TimeSpan.FromSeconds(4),
                    AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                };
                // The animation is applied straight to the effect, so pausing or stopping the
                // storyboard does not affect it.
                glow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.BlurRadiusProperty, glowAnim);
            }

            // Because `isControllable` is true, the storyboard can later be paused, resumed or
            // stopped through `logo`.
            sb.Begin(logo, isControllable: true);
        }

        // ===================================================
        // LED BORDER ANIMATION
        // ===================================================
        private void _StartBorderLED()
        {
            if (_ledCanvas == null) return;
            // Removes any dots that exist, together with their running animations.
            _ledCanvas.Children.Clear();
            _ledCanvas.Visibility = Visibility.Collapsed; // Desativado a pedido
        }

        /// <summary>
        /// Builds one glowing dot. Its radial fill fades from white at the centre, through cyan at
        /// half radius, to transparent at the edge. The shadow has depth 0 and a blur of `blur`,
        /// which gives an even halo. Opacity starts at 0, so the dot stays invisible until
        /// `_AnimateLedDot` fades it in.
        /// </summary>
        private Ellipse _CreateLedDot(double size, double blur)
        {
            var dot = new Ellipse { Width = size, Height = size, Opacity = 0 };
            dot.Fill = new RadialGradientBrush(new GradientStopCollection
            {
                new GradientStop(System.Windows.Media.Colors.White, 0.0),
                new GradientStop((Color)ColorConverter.ConvertFromString("#00D9FF"), 0.5),
                new GradientStop(System.Windows.Media.Colors.Transparent, 1.0)
            });
            dot.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = (Color)ColorConverter.ConvertFromString("#00D9FF"),
                ShadowDepth = 0, BlurRadius = blur, Opacity = 1
            };
            return dot;
        }

        /// <summary>
        /// Moves the dot clockwise around a W×H rectangle: top-left at 0, top-right at t1,
        /// bottom-right at t2, bottom-left at t3, and back at 1. Subtracting halfSize centres the
        /// dot on each corner. The key times must rise, with 0 &lt; t1 &lt; t2 &lt; t3 &lt; 1 and
        /// t1 + 0.03 no more than 0.97. For example, W = 400, H = 300, duration = 8 and t = 0.25,
        /// 0.5, 0.75 gives one edge every 2 s at constant speed.
        /// </summary>
        private void _AnimateLedDot(Ellipse dot, double W, double H,
            double t1, double t2, double t3, double duration, double halfSize,
            double beginSec = 0, double fullOpacity = 1.0)
        {
            // 1. Animate Canvas.Left
            var animLeft = new DoubleAnimationUsingKeyFrames
            {
                Duration = new Duration(TimeSpan.FromSeconds(duration)),
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = TimeSpan.FromSeconds(beginSec)
            };
            // `beginSec` delays all three tracks by the same amount, so several dots can follow
            // each other along the same path.
            animLeft.KeyFrames.Add(new LinearDoubleKeyFrame(-halfSize, KeyTime.FromPercent(0.0)));
            animLeft.KeyFrames.Add(new LinearDoubleKeyFrame(W - halfSize, KeyTime.FromPercent(t1)));
            animLeft.KeyFrames.Add(new LinearDoubleKeyFrame(W - halfSize, KeyTime.FromPercent(t2)));
            animLeft.KeyFrames.Add(new LinearDoubleKeyFrame(-halfSize, KeyTime.FromPercent(t3)));
            animLeft.KeyFrames.Add(new LinearDoubleKeyFrame(-halfSize, KeyTime.FromPercent(1.0)));
            // The dot must be a child of a Canvas for `Canvas.Left` and `Canvas.Top` to move it.
            dot.BeginAnimation(Canvas.LeftProperty, animLeft);

            // 2. Animate Canvas.Top
            var animTop = new DoubleAnimationUsingKeyFrames
            {
                Duration = new Duration(TimeSpan.FromSeconds(duration)),
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = TimeSpan.FromSeconds(beginSec)
            };
            animTop.KeyFrames.Add(new LinearDoubleKeyFrame(-halfSize, KeyTime.FromPercent(0.0)));
            animTop.KeyFrames.Add(new LinearDoubleKeyFrame(-halfSize, KeyTime.FromPercent(t1)));
            // Top changes only between t1 and t2 on the right edge and between t3 and 1 on the
            // left edge. It stays flat during the other two edges.
            animTop.KeyFrames.Add(new LinearDoubleKeyFrame(H - halfSize, KeyTime.FromPercent(t2)));
            animTop.KeyFrames.Add(new LinearDoubleKeyFrame(H - halfSize, KeyTime.FromPercent(t3)));
            animTop.KeyFrames.Add(new LinearDoubleKeyFrame(-halfSize, KeyTime.FromPercent(1.0)));
            dot.BeginAnimation(Canvas.TopProperty, animTop);

            // 3. Animate Opacity
            var animOp = new DoubleAnimationUsingKeyFrames
            {
                Duration = new Duration(TimeSpan.FromSeconds(duration)),
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = TimeSpan.FromSeconds(beginSec)
            };
            // The dot stays invisible along the first edge and fades in over 3% of the cycle after
            // t1. It stays at full opacity until 97% and fades out over the last 3% as it returns
            // to the start. In the example above it is hidden from 0 to 2 s, fades in until 2.24 s
            // and fades out from 7.76 s.
            animOp.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0.0)));
            animOp.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(t1)));
            animOp.KeyFrames.Add(new LinearDoubleKeyFrame(fullOpacity, KeyTime.FromPercent(t1 + 0.03)));
            animOp.KeyFrames.Add(new LinearDoubleKeyFrame(fullOpacity, KeyTime.FromPercent(0.97)));
            animOp.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1.0)));
            dot.BeginAnimation(UIElement.OpacityProperty, animOp);
        }
    }
}
