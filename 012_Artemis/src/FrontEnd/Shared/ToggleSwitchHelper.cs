/*
 * Draws an on/off switch as a rounded track holding a white knob, layered over an existing
 * CheckBox that keeps the state. The track repaints on the box's Checked and Unchecked events, and
 * a click on it flips the box. AtualizarVisualCardToggle recolours a card to match.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>Chave liga/desliga desenhada sobre um CheckBox (o estado continua no CheckBox) e o realce do cartão.</summary>
    public static class ToggleSwitchHelper
    {
        public static FrameworkElement BuildToggleSwitch(CheckBox chk)
        {
            var bola = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(8), Background = Brushes.White, Margin = new Thickness(2, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center };
            var trilho = new Border { Width = 38, Height = 20, CornerRadius = new CornerRadius(10), Child = bola, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
            void Pintar()
            {
                bool ligado = chk.IsChecked == true;
                trilho.Background = ligado ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.FaixaTrilhoBrush;
                // When on, the knob aligns right; the 2 px margins keep it inside the 38×20 track.
                bola.HorizontalAlignment = ligado ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            }
            // Paints once now, because the events only fire on later changes.
            Pintar();
            chk.Checked += (s, e) => Pintar();
            chk.Unchecked += (s, e) => Pintar();
            // Handled keeps the click from reaching parent elements. IsChecked != true turns both
            // false and null into true.
            trilho.MouseLeftButtonDown += (s, e) => { e.Handled = true; if (chk.IsEnabled) chk.IsChecked = chk.IsChecked != true; };
            return trilho;
        }

        public static void AtualizarVisualCardToggle(Border card, bool ligado)
        {
            if (card == null) return;
            card.BorderBrush = ligado ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.BordaBrush;
            card.Background = ligado ? ArtemisTheme.NavAtivoFundoBrush : ArtemisTheme.FundoCardBrush;
        }
    }
}
