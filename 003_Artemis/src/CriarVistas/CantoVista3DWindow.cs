/*
 * Window for choosing the corner a 3D view looks from. The constructor builds a grid with a title
 * row on top and a 2x2 block below. It places the corners of PreviewCantos3D.CANTOS in index
 * order, each as a button made by _Botao. Clicking a button stores that corner in Resultado and
 * closes the window. Enter does the same for the suggested corner. Escape, or closing the window
 * any other way, leaves Resultado null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Artemis.FrontEnd.Shared;

namespace CriarVistas
{
    /// <summary>
    /// Escolha do canto de onde a Vista 3D olha: os quatro cantos em grade (NW NE / SW SE), com a
    /// miniatura quando há, o sugerido em destaque e os já usados avisados. Resultado: o canto, ou
    /// null no cancelar.
    /// </summary>
    public class CantoVista3DWindow : Window
    {
        public string Resultado { get; private set; }

        public CantoVista3DWindow(Dictionary<string, string> imagens, List<string> usados, string sugerido)
        {
            Title = "Vista 3D - de qual canto?";
            Width = 560; Height = 520;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            Background = ArtemisTheme.FundoJanelaBrush;
            var grade = new Grid { Margin = new Thickness(14) };
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // One loop adds both corner rows and both columns; the Auto row added just before it
            // holds the title.
            for (int i = 0; i < 2; i++)
            {
                grade.RowDefinitions.Add(new RowDefinition());
                grade.ColumnDefinitions.Add(new ColumnDefinition());
            }
            var titulo = new TextBlock { Text = "Clique no canto de onde a vista 3D deve olhar.", FontSize = 13, Foreground = ArtemisTheme.TextoTituloBrush, Margin = new Thickness(4, 0, 0, 10) };
            Grid.SetColumnSpan(titulo, 2);
            grade.Children.Add(titulo);
            // Row is 1 + k/2 and column is k%2. Example: index 0 goes to row 1, column 0, and
            // index 3 goes to row 2, column 1.
            for (int k = 0; k < PreviewCantos3D.CANTOS.Length; k++)
            {
                string canto = PreviewCantos3D.CANTOS[k];
                // A null usados list marks no corner as used.
                Button b = _Botao(canto, imagens, usados != null && usados.Contains(canto), canto == sugerido);
                Grid.SetRow(b, 1 + k / 2);
                Grid.SetColumn(b, k % 2);
                grade.Children.Add(b);
            }
            Content = grade;
            KeyDown += (s, e) =>
            {
                // Enter picks the suggested corner without a click; with no suggestion it does
                // nothing.
                if (e.Key == Key.Escape) Close();
                else if (e.Key == Key.Enter && !string.IsNullOrEmpty(sugerido)) { Resultado = sugerido; Close(); }
            };
        }

        private Button _Botao(string canto, Dictionary<string, string> imagens, bool usado, bool sugerido)
        {
            var painel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            string png;
            // The thumbnail is optional: a missing entry or a missing file leaves just the label.
            if (imagens != null && imagens.TryGetValue(canto, out png) && File.Exists(png))
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the file completely during EndInit, so the PNG is not kept open
                    // afterwards. Freeze makes the bitmap immutable for the UI.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.UriSource = new Uri(png, UriKind.Absolute);
                    bmp.EndInit();
                    bmp.Freeze();
                    painel.Children.Add(new Image { Source = bmp, Height = 160, Stretch = Stretch.Uniform });
                }
                catch { }
            }
            painel.Children.Add(new TextBlock
            {
                Text = _Nome(canto) + (sugerido ? "  (sugerido)" : "") + (usado ? "  - já usado" : ""),
                FontWeight = sugerido ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = ArtemisTheme.TextoCorpoBrush, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0)
            });
            // The suggested corner gets a 2-pixel border in the primary button colour. Used
            // corners are dimmed to 60% opacity but can still be clicked.
            var b = new Button
            {
                Content = painel, Margin = new Thickness(6), Cursor = Cursors.Hand, Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = sugerido ? (Brush)new SolidColorBrush((Color)ColorConverter.ConvertFromString(ArtemisTheme.BotaoPrimarioHex)) : ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(sugerido ? 2 : 1), Opacity = usado ? 0.6 : 1.0
            };
            // Each button's handler captures its own corner string, so a click returns that
            // corner.
            b.Click += (s, e) => { Resultado = canto; Close(); };
            return b;
        }

        /// <summary>
        /// Codes not in the list are shown as they are.
        /// </summary>
        private static string _Nome(string canto)
        {
            switch (canto)
            {
                case "NW": return "Noroeste";
                case "NE": return "Nordeste";
                case "SW": return "Sudoeste";
                case "SE": return "Sudeste";
                default: return canto;
            }
        }
    }
}
