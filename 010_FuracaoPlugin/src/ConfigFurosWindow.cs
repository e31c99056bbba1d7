using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FuracaoPlugin
{
    /// <summary>
    /// "Regras e Limites": a faixa em volta de cada pavimento que a varredura automática considera
    /// (metros abaixo e acima do nível) e se os vazios que a estrutura já tem são ignorados.
    /// </summary>
    public class ConfigFurosWindow : Window
    {
        public ConfigFurosWindow(HoleConfiguration config)
        {
            Title = "RaltaTix - Regras e Limites";
            Width = 320;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(240, 242, 248));

            var painel = new StackPanel { Margin = new Thickness(16) };
            var txtAbaixo = _Campo(painel, "Faixa abaixo do nível (m):", config.LevelOffsetDown);
            var txtAcima = _Campo(painel, "Faixa acima do nível (m):", config.LevelOffsetUp);
            var chkVazios = new CheckBox { Content = "Ignorar vazios existentes na estrutura", IsChecked = config.IgnoreExistingVoids, Margin = new Thickness(0, 4, 0, 12) };
            painel.Children.Add(chkVazios);

            var btnOk = new Button { Content = "Salvar", Padding = new Thickness(16, 4, 16, 4), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
            btnOk.Click += (s, e) =>
            {
                // Vírgula ou ponto, como nos campos de tolerância da janela principal. Texto que
                // não é número mantém o valor anterior.
                if (double.TryParse(txtAbaixo.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double abaixo)) config.LevelOffsetDown = abaixo;
                if (double.TryParse(txtAcima.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double acima)) config.LevelOffsetUp = acima;
                config.IgnoreExistingVoids = chkVazios.IsChecked == true;
                DialogResult = true;
            };
            painel.Children.Add(btnOk);
            Content = painel;
        }

        private static TextBox _Campo(StackPanel painel, string rotulo, double valor)
        {
            painel.Children.Add(new TextBlock { Text = rotulo, Foreground = new SolidColorBrush(Color.FromRgb(30, 58, 106)), Margin = new Thickness(0, 0, 0, 4) });
            var txt = new TextBox { Text = valor.ToString(CultureInfo.InvariantCulture), Margin = new Thickness(0, 0, 0, 10) };
            painel.Children.Add(txt);
            return txt;
        }
    }
}
