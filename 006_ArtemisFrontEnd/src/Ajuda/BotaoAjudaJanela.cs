/*
 * Creates a help button shaped after an existing title-bar button: it takes the neighbour's style
 * and copies the neighbour's local appearance values. It then places the new button before that
 * neighbour. The owner window and the tutorial id come from callbacks that are read only on click,
 * and the click hands them to TutoriaisGancho.Ajuda.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Ajuda
{
    /// <summary>
    /// Botão "?" de tutoriais inserido na barra de título de uma janela,
    /// no molde de um botão vizinho.
    /// </summary>
    public static class BotaoAjudaJanela
    {
        /// <summary>
        /// Returns null when the neighbour is null, when insertion reports failure, or when
        /// anything throws, so callers check for null instead of catching.
        /// </summary>
        public static Button InserirAntes(Button vizinho, Func<Window> dono, Func<string> tutId)
        {
            try
            {
                if (vizinho == null) return null;
                var novo = NoMoldeDe(vizinho, dono, tutId);
                return TitleBarButtons.InserirAntes(vizinho, novo) ? novo : null;
            }
            catch { return null; }
        }

        public static Button NoMoldeDe(Button vizinho, Func<Window> dono, Func<string> tutId)
        {
            // The icon is fixed at 10×10 with Stretch.None and ignores hit testing, so clicks on
            // the glyph reach the button.
            var formaPath = new System.Windows.Shapes.Path { Data = TitleBarButtons.GeometriaAjuda() };
            formaPath.StrokeThickness = 1.5;
            formaPath.Fill = Brushes.Transparent;
            formaPath.Width = 10;
            formaPath.Height = 10;
            formaPath.Stretch = Stretch.None;
            formaPath.HorizontalAlignment = HorizontalAlignment.Center;
            formaPath.VerticalAlignment = VerticalAlignment.Center;
            formaPath.SnapsToDevicePixels = true;
            formaPath.StrokeStartLineCap = PenLineCap.Round;
            formaPath.StrokeEndLineCap = PenLineCap.Round;
            formaPath.IsHitTestVisible = false;
            var path = formaPath;
            // O traço segue o Foreground do botão.
            path.SetBinding(Shape.StrokeProperty, new Binding
            {
                Path = new PropertyPath(System.Windows.Documents.TextElement.ForegroundProperty),
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor,
                    typeof(ContentPresenter), 1)
            });

            var btn = new Button
            {
                Name = "btnAjuda",
                Style = vizinho.Style,
                Content = path,
                ToolTip = "Tutoriais",
                Focusable = false
            };

            // Copia do vizinho os valores locais de aparência.
            foreach (var prop in _COPIADAS)
            {
                // ReadLocalValue sees only values set directly on the neighbour; unset properties
                // keep the shared style's value, and bindings or other expressions are skipped, so
                // only plain values are copied.
                var local = vizinho.ReadLocalValue(prop);
                if (local != DependencyProperty.UnsetValue && !(local is System.Windows.Expression))
                    btn.SetValue(prop, local);
            }

            // Both callbacks run at click time, so the current window and id are used; their
            // exceptions are swallowed, and an empty id makes the click do nothing.
            btn.Click += (s, e) =>
            {
                Window w = null;
                string id = null;
                try { w = dono?.Invoke(); } catch { }
                try { id = tutId?.Invoke(); } catch { }
                if (!string.IsNullOrEmpty(id))
                    TutoriaisGancho.Ajuda(w, id);
            };
            return btn;
        }

        /// <summary>
        /// Appearance properties copied from the neighbour so the new button matches its size,
        /// spacing, font and colours.
        /// </summary>
        private static readonly DependencyProperty[] _COPIADAS =
        {
            FrameworkElement.WidthProperty, FrameworkElement.HeightProperty,
            FrameworkElement.MarginProperty, FrameworkElement.VerticalAlignmentProperty,
            FrameworkElement.HorizontalAlignmentProperty, Control.PaddingProperty, Control.FontSizeProperty,
            Control.FontWeightProperty, Control.FontFamilyProperty, Control.ForegroundProperty,
            Control.BackgroundProperty, Control.BorderThicknessProperty,
        };
    }
}
