using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace RaltaTix.Instalador
{
    /// <summary>
    /// Janela de boas-vindas, mostrada sobre o instalador assim que ele abre.
    /// </summary>
    internal class JanelaBoasVindas : Window
    {
        public JanelaBoasVindas()
        {
            Title = "RaltaTix — Boas-vindas";
            base.Width = 480.0;
            base.SizeToContent = SizeToContent.Height;
            base.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            base.WindowStyle = WindowStyle.None;
            base.AllowsTransparency = true;
            base.Background = Brushes.Transparent;
            base.ResizeMode = ResizeMode.NoResize;
            base.ShowInTaskbar = false;
            base.FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI, Arial");
            Border content = new Border
            {
                Background = JanelaInstalador.BrFundo,
                CornerRadius = new CornerRadius(14.0),
                BorderBrush = JanelaInstalador.BrBorda,
                BorderThickness = new Thickness(1.0),
                Margin = new Thickness(12.0),
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 24.0,
                    ShadowDepth = 0.0,
                    Opacity = 0.3
                }
            };
            base.Content = content;
            StackPanel stack = new StackPanel();
            content.Child = stack;
            stack.Children.Add(JanelaInstalador.MontarCabecalho(this, "Bem-vindo ao instalador"));
            Border card = JanelaInstalador._Card("Obrigado por escolher o RaltaTix", "Plugin MEP hidrossanitário para Revit");
            card.Margin = new Thickness(24.0, 16.0, 24.0, 8.0);
            ((StackPanel)card.Child).Children.Add(new TextBlock
            {
                Text = "Em seguida, marque as versões do Revit, leia e aceite os Termos de Uso e clique em Instalar.\n\nFeche o Revit antes de instalar: arquivos em uso não podem ser substituídos.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                Foreground = JanelaInstalador.BrTexto,
                Margin = new Thickness(0.0, 10.0, 0.0, 0.0)
            });
            stack.Children.Add(card);
            Button btnComecar = JanelaInstalador._BotaoRodape("Começar", primario: true, "M 5,12.5 L 10,17.5 L 19,6.5");
            btnComecar.HorizontalAlignment = HorizontalAlignment.Right;
            btnComecar.Margin = new Thickness(24.0, 8.0, 24.0, 20.0);
            btnComecar.IsDefault = true;
            btnComecar.Click += delegate
            {
                Close();
            };
            stack.Children.Add(btnComecar);
        }
    }
}
