/*
 * Builds the icon buttons for the title bar of borderless windows. Each public factory parses one
 * 10×10 path geometry and passes it to _Botao, which wraps it in a flat 36×28 button with hover
 * colours and a click callback. InserirAntes adds an extra button next to an existing one and
 * copies that button's layout slot.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>Botões da barra de título das janelas sem moldura (minimizar, maximizar, fechar e o "?").</summary>
    public static partial class TitleBarButtons
    {
        /// <summary>
        /// These paths fit a 10×10 box, the size of the icon Path, and Stretch.None draws them
        /// unscaled.
        /// </summary>
        const string G_MINIMIZAR = "M 0,5 L 10,5";
        const string G_MAXIMIZAR = "M 0.5,0.5 L 9.5,0.5 L 9.5,9.5 L 0.5,9.5 Z";
        const string G_FECHAR = "M 0,0 L 10,10 M 10,0 L 0,10";

        /// <summary>O "?" em 10×10: arco, haste e ponto.</summary>
        public static Geometry GeometriaAjuda()
        {
            return Geometry.Parse("M 2.5,3.2 A 2.5,2.5 0 1 1 6.2,5.4 C 5.3,5.9 5,6.4 5,7.3 M 5,9.3 L 5,9.6");
        }

        public static Button CriarMinimizar(Action clique) { return _Botao(Geometry.Parse(G_MINIMIZAR), "Minimizar", clique, false); }
        public static Button CriarMaximizar(Action clique) { return _Botao(Geometry.Parse(G_MAXIMIZAR), "Maximizar", clique, false); }
        public static Button CriarFechar(Action clique) { return _Botao(Geometry.Parse(G_FECHAR), "Fechar", clique, true); }

        /// <summary>Põe 'novo' logo antes de 'vizinho' no mesmo painel; false quando o pai não é um painel.</summary>
        public static bool InserirAntes(Button vizinho, Button novo)
        {
            if (vizinho == null || novo == null || !(vizinho.Parent is Panel painel)) return false;
            int i = painel.Children.IndexOf(vizinho);
            painel.Children.Insert(i, novo);
            // Inserting at index i pushes vizinho back one place, so in a StackPanel the new
            // button sits just before it. Grid and DockPanel place children by attached properties
            // rather than order, so the row, column or dock side is copied.
            if (painel is Grid) { Grid.SetRow(novo, Grid.GetRow(vizinho)); Grid.SetColumn(novo, Grid.GetColumn(vizinho)); }
            if (painel is DockPanel) DockPanel.SetDock(novo, DockPanel.GetDock(vizinho));
            return true;
        }

        static Button _Botao(Geometry forma, string dica, Action clique, bool fechar)
        {
            var icone = new Path
            {
                Data = forma, Stroke = ArtemisTheme.TextoCorpoBrush, StrokeThickness = 1.2, Width = 10, Height = 10,
                Stretch = Stretch.None, SnapsToDevicePixels = true, IsHitTestVisible = false
            };
            var b = new Button
            {
                Content = icone, ToolTip = dica, Width = 36, Height = 28, Focusable = false, Cursor = System.Windows.Input.Cursors.Hand,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0)
            };
            // On hover the close button turns red with a white stroke, and the others take the
            // theme border brush. MouseLeave resets both the background and the stroke.
            var hover = fechar ? new SolidColorBrush(Color.FromRgb(0xD6, 0x45, 0x45)) : ArtemisTheme.BordaBrush;
            b.MouseEnter += (s, e) => { b.Background = hover; if (fechar) icone.Stroke = Brushes.White; };
            b.MouseLeave += (s, e) => { b.Background = Brushes.Transparent; icone.Stroke = ArtemisTheme.TextoCorpoBrush; };
            // A null clique makes the button do nothing.
            b.Click += (s, e) => clique?.Invoke();
            return b;
        }
    }
}
