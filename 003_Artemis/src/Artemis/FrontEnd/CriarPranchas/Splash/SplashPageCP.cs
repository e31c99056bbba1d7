/*
 * Builds the Criar Pranchas welcome screen in code, with no XAML, and connects a caller-supplied
 * action to its start control. The constructor assembles the whole visual tree once and caches it,
 * and GetContent hands back that cached element. _Build stacks a centred card whose parts come
 * from helper builders: _BuildLogo gives a floating logo with a text fallback, _Badge gives each
 * step label, and _BuildBotaoComecar gives the clickable control that runs the stored action.
 * After construction, only the hover opacity and the logo animation change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace Artemis.FrontEnd.CriarPranchas.Splash
{
    // Página de boas-vindas do Criar Pranchas
    public class SplashPageCP
    {
        /// <summary>
        /// Invoked when the start control is pressed. It may be null, and then a press does nothing
        /// because the call is null-conditional.
        /// </summary>
        private readonly Action _onComecar;
        private readonly UIElement _root;

        public SplashPageCP(Action onComecar)
        {
            _onComecar = onComecar;
            // The tree is built eagerly, so every brush, effect and event handler exists before
            // the page is first shown.
            _root = _Build();
        }

        /// <summary>
        /// Returns the same instance on every call. A WPF element can have only one parent, so
        /// callers must detach it before placing it somewhere else.
        /// </summary>
        public UIElement GetContent() => _root;

        private UIElement _Build()
        {
            // The gradient runs diagonally from top-left (0,0) to bottom-right (1,1), blending the
            // two background colours across the whole page.
            var root = new Grid
            {
                Background = new LinearGradientBrush(
                    new GradientStopCollection
                    {
                        new((Color)ColorConverter.ConvertFromString("#0D1B3E"), 0),
                        new((Color)ColorConverter.ConvertFromString("#1A0F2E"), 1)
                    },
                    new Point(0, 0), new Point(1, 1))
            };

            // Centred in both directions inside the root grid. MaxWidth 340 caps the card, which
            // is the width the wrapping description text wraps against.
            var card = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 340
            };

            card.Children.Add(_BuildLogo());
            
            // ShadowDepth 0 keeps the shadow directly behind the text, so it shows as an even cyan
            // glow instead of an offset shadow.
            card.Children.Add(new TextBlock
            {
                Text = "PRANCHAS",
                FontSize = 34,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4),
                Effect = new DropShadowEffect
                {
                    Color = (Color)ColorConverter.ConvertFromString("#00D9FF"),
                    ShadowDepth = 0,
                    BlurRadius = 30,
                    Opacity = 0.7
                }
            });

            card.Children.Add(new TextBlock
            {
                Text = "Organize. Configure. Gere.",
                FontSize = 15,
                FontStyle = FontStyles.Italic,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00D9FF")),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14)
            });

            // A 2-pixel divider whose horizontal gradient is transparent at both ends and cyan at
            // 0.5, so it fades out toward the sides. The 20-pixel side margins inset it from the
            // card edges.
            card.Children.Add(new Border
            {
                Height = 2,
                Background = new LinearGradientBrush(
                    new GradientStopCollection
                    {
                        new(Colors.Transparent, 0),
                        new((Color)ColorConverter.ConvertFromString("#00D9FF"), 0.5),
                        new(Colors.Transparent, 1)
                    },
                    new Point(0, 0), new Point(1, 0)),
                Margin = new Thickness(20, 0, 20, 16)
            });

            // The text carries hard line breaks and also wraps, so any line wider than the card
            // breaks again.
            card.Children.Add(new TextBlock
            {
                Text = "Criação automatizada de pranchas para projetos MEP.\n" +
                       "Selecione vistas, tabelas e detalhes.\n" +
                       "Agrupe, escolha layouts e gere suas folhas.",
                FontSize = 11,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B0CCFF")),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 18,
                Margin = new Thickness(0, 0, 0, 20)
            });

            // Horizontal row that holds the step badges, centred under the description.
            var linha = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 24)
            };
            // The badges are plain labels with no handlers. Their order here is the left-to-right
            // order on screen.
            linha.Children.Add(_Badge("Vistas"));
            linha.Children.Add(_Badge("Agrupar"));
            linha.Children.Add(_Badge("Layouts"));
            linha.Children.Add(_Badge("Gerar"));
            card.Children.Add(linha);

            // Added last, so the start control sits at the bottom of the card.
            card.Children.Add(_BuildBotaoComecar());

            root.Children.Add(card);
            return root;
        }

        private UIElement _BuildLogo()
        {
            var logoGrid = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            };

            // The scale centre (40,40) is the middle of the 80x80 image, and a scale of 1.0 leaves
            // the size unchanged. The translate transform is the one the float animation drives.
            var scaleTransform = new ScaleTransform(1.0, 1.0, 40, 40);
            var translateTransform = new TranslateTransform(0, 0);
            var transformGroup = new TransformGroup();
            transformGroup.Children.Add(scaleTransform);
            transformGroup.Children.Add(translateTransform);
            logoGrid.RenderTransform = transformGroup;

            try
            {
                // A pack URI that points at a resource inside a referenced assembly. If building
                // the image throws here, the catch block shows text in place of both images.
                var bitmap = new BitmapImage(
                    new Uri("pack://application:,,,/Artemis.Core;component/Imagens/Logotipo/IconLightBlue.png"));

                logoGrid.Children.Add(new Image
                {
                    Source = bitmap,
                    Width = 80,
                    Height = 80,
                    Opacity = 0.9
                });

                // Draws the same bitmap a second time in the same grid cell, on top of the first.
                // Its 0.5 opacity and blurred glow give the logo a halo.
                logoGrid.Children.Add(new Image
                {
                    Source = bitmap,
                    Width = 80,
                    Height = 80,
                    Opacity = 0.5,
                    Effect = new DropShadowEffect
                    {
                        Color = (Color)ColorConverter.ConvertFromString("#00D9FF"),
                        ShadowDepth = 0,
                        BlurRadius = 40,
                        Opacity = 1.0
                    }
                });
            }
            catch
            {
                // Fallback shown when loading the logo image fails. The float animation still
                // applies to it.
                logoGrid.Children.Add(new TextBlock
                {
                    Text = "RALTATIX",
                    FontSize = 36,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00D9FF")),
                    HorizontalAlignment = HorizontalAlignment.Center
                });
            }

            // Moves Y from 0 to -6 over 2 seconds, and negative Y moves the logo up. AutoReverse
            // brings it back over another 2 seconds, so one full bob takes 4 seconds. The sine
            // easing slows the motion at the top and bottom.
            var floatAnim = new DoubleAnimation(0, -6, TimeSpan.FromSeconds(2.0))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            // Started on Loaded rather than right away. If Loaded fires again, BeginAnimation
            // replaces the running animation on YProperty instead of stacking a second one.
            logoGrid.Loaded += (s, e) =>
                translateTransform.BeginAnimation(TranslateTransform.YProperty, floatAnim);

            return logoGrid;
        }

        private UIElement _Badge(string texto)
        {
            // A rounded pill with fixed colours. Only the label text changes between badges.
            return new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1A2A4A")),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2A4A7A")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(4, 0, 4, 0),
                Child = new TextBlock
                {
                    Text = texto,
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7090C0"))
                }
            };
        }

        private UIElement _BuildBotaoComecar()
        {
            // A styled Border that acts as the button. It has no button behaviour of its own, so
            // the hand cursor and the mouse handlers below supply it.
            var btn = new Border
            {
                Background = new LinearGradientBrush(
                    new GradientStopCollection
                    {
                        new((Color)ColorConverter.ConvertFromString("#1E50A0"), 0),
                        new((Color)ColorConverter.ConvertFromString("#6B4FA0"), 1)
                    },
                    new Point(0, 0), new Point(1, 0)),
                CornerRadius = new CornerRadius(24),
                Padding = new Thickness(48, 13, 48, 13),
                HorizontalAlignment = HorizontalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Hand,
                Effect = new DropShadowEffect
                {
                    Color = (Color)ColorConverter.ConvertFromString("#1E50A0"),
                    ShadowDepth = 0,
                    BlurRadius = 20,
                    Opacity = 0.6
                },
                Child = new TextBlock
                {
                    Text = "Começar  →",
                    FontSize = 15,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            };

            // Hover feedback comes from lowering the opacity, and MouseLeave restores it to full.
            btn.MouseEnter += (s, e) => btn.Opacity = 0.85;
            btn.MouseLeave += (s, e) => btn.Opacity = 1.0;
            // Fires when the left button is pressed down, not when it is released.
            btn.MouseLeftButtonDown += (s, e) => _onComecar?.Invoke();

            return btn;
        }
    }
}
