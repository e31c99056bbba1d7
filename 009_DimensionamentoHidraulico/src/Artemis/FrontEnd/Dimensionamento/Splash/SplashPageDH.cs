using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Artemis.FrontEnd.Dimensionamento.Splash
{
    // Página de boas-vindas do Dimensionamento Hidráulico (mesmo desenho da do Criar Pranchas)
    public class SplashPageDH
    {
        private readonly Action _onExpand;
        private readonly UIElement _root;

        public SplashPageDH(Action onExpand)
        {
            _onExpand = onExpand;
            _root = _Build();
        }

        public UIElement GetContent() => _root;

        private UIElement _Build()
        {
            var root = new Grid
            {
                Background = new LinearGradientBrush(
                    (Color)ColorConverter.ConvertFromString("#0D1B3E"), (Color)ColorConverter.ConvertFromString("#1A0F2E"), 45)
            };
            var card = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 340 };
            card.Children.Add(new TextBlock
            {
                Text = "DIMENSIONAMENTO", FontSize = 30, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 4)
            });
            card.Children.Add(new TextBlock
            {
                Text = "Analise. Calcule. Dimensione.", FontSize = 15, FontStyle = FontStyles.Italic,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00D9FF")),
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 16)
            });
            card.Children.Add(new TextBlock
            {
                Text = "Rede de agua fria pela NBR 5626: vazoes pelos pesos, perdas de carga e pressao em cada trecho.",
                FontSize = 12, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B8C4D8")), Margin = new Thickness(0, 0, 0, 22)
            });
            // Um Border e não um Button, como no Criar Pranchas: o clique é o do mouse.
            var btn = new Border
            {
                CornerRadius = new CornerRadius(20), Padding = new Thickness(28, 10, 28, 10), Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00A3CC")),
                Child = new TextBlock { Text = "Comecar", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White }
            };
            btn.MouseLeftButtonDown += (s, e) => _onExpand?.Invoke();
            card.Children.Add(btn);
            root.Children.Add(card);
            return root;
        }
    }
}
