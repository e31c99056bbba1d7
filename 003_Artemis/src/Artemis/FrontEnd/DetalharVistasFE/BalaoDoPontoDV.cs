using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    /// <summary>
    /// Balão acima do slider de nível: mostra o texto do ponto enquanto o ponteiro está no
    /// slider ou ele é arrastado.
    /// </summary>
    internal sealed class BalaoDoPontoDV
    {
        private readonly Slider _slider;
        private readonly Func<string> _texto;
        private readonly Popup _popup;
        private readonly TextBlock _txt;

        public BalaoDoPontoDV(Slider slider, Func<string> texto, FontFamily fonte, double distancia)
        {
            _slider = slider;
            _texto = texto;
            _txt = new TextBlock { FontFamily = fonte, FontSize = 11.5, Foreground = ArtemisTheme.TextoCorpoBrush, TextWrapping = TextWrapping.Wrap, MaxWidth = 260 };
            _popup = new Popup
            {
                PlacementTarget = slider,
                Placement = PlacementMode.Top,
                VerticalOffset = -distancia,
                AllowsTransparency = true,
                Child = new Border
                {
                    Child = _txt,
                    Background = ArtemisTheme.FundoCardBrush,
                    BorderBrush = ArtemisTheme.BordaBrush,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(8, 4, 8, 4)
                }
            };
            slider.MouseEnter += (s, e) => _Abrir();
            slider.MouseLeave += (s, e) => { if (!slider.IsMouseCaptureWithin) Fechar(); };
            slider.ValueChanged += (s, e) => { if (_popup.IsOpen) Atualizar(); };
        }

        /// <summary>Texto e posição de novo, com o valor atual do slider.</summary>
        public void Atualizar()
        {
            _txt.Text = _texto() ?? "";
            double frac = _slider.Maximum > _slider.Minimum ? (_slider.Value - _slider.Minimum) / (_slider.Maximum - _slider.Minimum) : 0;
            _popup.HorizontalOffset = frac * _slider.ActualWidth - 20;
        }

        public void Fechar()
        {
            _popup.IsOpen = false;
        }

        private void _Abrir()
        {
            Atualizar();
            _popup.IsOpen = true;
        }
    }
}
