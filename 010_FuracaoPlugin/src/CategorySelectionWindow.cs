/*
 * Small dialog with one button per target: clicking a button stores its category and sets
 * DialogResult to true. Setting DialogResult closes the window when it was opened with ShowDialog.
 * Closing the window without a button leaves Ambos and a result that is not true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FuracaoPlugin
{
    /// <summary>Escolhe o que a varredura automática fura: vigas, lajes ou ambas.</summary>
    public class CategorySelectionWindow : Window
    {
        public TargetCategory SelectedCategory { get; private set; } = TargetCategory.Ambos;

        public CategorySelectionWindow()
        {
            Title = "RaltaTix - Furar Pavimentos";
            Width = 300;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(240, 242, 248));

            var painel = new StackPanel { Margin = new Thickness(16) };
            painel.Children.Add(new TextBlock { Text = "Furar quais estruturas?", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) });
            foreach (var (texto, categoria) in new[] { ("Vigas", TargetCategory.Vigas), ("Lajes", TargetCategory.Lajes), ("Vigas e Lajes", TargetCategory.Ambos) })
            {
                var btn = new Button { Content = texto, Height = 32, Margin = new Thickness(0, 0, 0, 6) };
                // The foreach variable is fresh on each iteration, so every handler keeps its own
                // category.
                btn.Click += (s, e) => { SelectedCategory = categoria; DialogResult = true; };
                painel.Children.Add(btn);
            }
            Content = painel;
        }
    }
}
