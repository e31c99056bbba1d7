using System.Windows;
using System.Windows.Controls;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>Peças de texto das páginas de tag: rótulo de seção e dica.</summary>
    public static class LayoutHelper
    {
        public static TextBlock MakeSectionLabel(string texto)
        {
            return new TextBlock
            {
                Text = texto ?? "", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush,
                Margin = new Thickness(0, 12, 0, 6), TextWrapping = TextWrapping.Wrap
            };
        }

        public static TextBlock MakeDica(string texto)
        {
            return new TextBlock
            {
                Text = texto ?? "", FontSize = 11, FontStyle = FontStyles.Italic, Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(0, 10, 0, 4), TextWrapping = TextWrapping.Wrap
            };
        }
    }
}
