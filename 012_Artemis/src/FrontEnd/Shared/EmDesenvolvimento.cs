/*
 * Builds WPF overlays that mark a settings section as not yet configurable. Envolver stacks three
 * layers in one Grid: the faded, disabled content, a translucent backdrop, and a centered rotated
 * label with a caption, all handed back in a Veu. Selo returns a small standalone badge with the
 * same label. Colors come from ArtemisTheme.IsEscuro when the element is built, so a later theme
 * switch does not restyle elements already created.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Artemis.FrontEnd.Shared
{
    public static class EmDesenvolvimento
    {
        public const string ROTULO  = "EM DESENVOLVIMENTO";
        public const string LEGENDA = "Esta seção ainda não pode ser configurada.";

        /// <summary>
        /// Callers place Raiz in the tree. Soltar removes the wrapped content from Caixa so it can
        /// be given another parent, since a WPF element can have only one. With null content, Caixa
        /// stays null and Soltar does nothing.
        /// </summary>
        public class Veu
        {
            public Grid Raiz { get; internal set; }
            internal Border Caixa;
            public void Soltar() { if (Caixa != null) Caixa.Child = null; }
        }

        public static Veu Envolver(UIElement conteudo, string legenda = null)
        {
            bool e = ArtemisTheme.IsEscuro;
            var foco = new Grid();
            var v = new Veu { Raiz = foco };

            if (conteudo != null)
            {
                // The opacity fades the content and IsEnabled false blocks its input.
                v.Caixa = new Border { Child = conteudo, Opacity = 0.45, IsEnabled = false };
                foco.Children.Add(v.Caixa);
            }

            // Added after the content, so it sits above it in the Grid and covers the whole cell;
            // its background takes hit tests and shows the arrow cursor.
            foco.Children.Add(new Border
            {
                Background = new SolidColorBrush(e
                    ? Color.FromArgb(180, 14, 20, 32)
                    : Color.FromArgb(180, 232, 235, 242)),
                Cursor    = Cursors.Arrow,
                Focusable = false
            });

            // Not hit-testable, so clicks on the text reach the backdrop below instead.
            var painel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center,
                IsHitTestVisible    = false,
                Margin              = new Thickness(24)
            };

            // Rotated -14 degrees about its center. The render transform does not affect layout,
            // so the caption's 34 px top margin is measured from the label's unrotated box.
            var rotSoberana = new TextBlock
            {
                Text                = ROTULO,
                FontFamily          = new FontFamily("Segoe UI"),
                FontSize            = 50,
                FontWeight          = FontWeights.Bold,
                TextAlignment       = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground          = new SolidColorBrush(e
                    ? Color.FromArgb(75, 255, 255, 255)
                    : Color.FromArgb(60, 13, 27, 62)),
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform       = new RotateTransform(-14),
            };
            painel.Children.Add(rotSoberana);

            var leg = new TextBlock
            {
                Text                = legenda ?? LEGENDA,
                FontFamily          = new FontFamily("Segoe UI"),
                FontSize            = 12,
                FontWeight          = FontWeights.SemiBold,
                TextAlignment       = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin              = new Thickness(0, 34, 0, 0),
                Foreground          = new SolidColorBrush(e
                    ? Color.FromArgb(158, 255, 255, 255)
                    : Color.FromArgb(158, 13, 27, 62))
            };
            // Display mode snaps the small caption glyphs to pixels.
            TextOptions.SetTextFormattingMode(leg, TextFormattingMode.Display);
            painel.Children.Add(leg);

            foco.Children.Add(painel);
            return v;
        }

        // Carimbo discreto com o mesmo rótulo
        public static UIElement Selo()
        {
            // Left-aligned with a 5 px top margin and sized to its text; the caller decides where
            // to place it.
            bool e = ArtemisTheme.IsEscuro;
            var t = new TextBlock
            {
                Text       = ROTULO,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize   = 8, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(e
                    ? Color.FromRgb(184, 194, 212)
                    : Color.FromRgb(107, 116, 136))
            };
            TextOptions.SetTextFormattingMode(t, TextFormattingMode.Display);
            var b = new Border
            {
                Background      = e ? new SolidColorBrush(Color.FromRgb(34, 42, 58))
                                     : new SolidColorBrush(Color.FromRgb(228, 231, 238)),
                BorderBrush     = e ? new SolidColorBrush(Color.FromRgb(52, 62, 82))
                                     : new SolidColorBrush(Color.FromRgb(206, 211, 222)),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(3),
                Padding         = new Thickness(5, 1, 5, 1),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin          = new Thickness(0, 5, 0, 0),
                Child           = t,
            };
            return b;
        }
    }
}
