using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace RaltaTix.Instalador
{
    /// <summary>
    /// Caixa de mensagem no visual do instalador: um selo colorido, o título, a mensagem e até
    /// dois botões.
    /// </summary>
    internal static class DialogoArtemis
    {
        internal static readonly Brush SeloAtencao = JanelaInstalador.Br(Color.FromRgb(214, 122, 0));
        internal static readonly Brush SeloOk = JanelaInstalador.Br(Color.FromRgb(30, 150, 90));

        /// <summary>
        /// Mostra o diálogo e devolve o botão escolhido: 1 para o primeiro, 2 para o segundo e 0
        /// quando a janela é fechada sem escolha.
        /// </summary>
        internal static int Mostrar(Window owner, string seloTexto, Brush selo, string titulo, string subtitulo, string mensagem, string botao1, string botao2)
        {
            int escolha = 0;
            Window w = new Window
            {
                Title = titulo,
                Width = 500.0,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = (owner != null) ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI, Arial")
            };
            try
            {
                w.Owner = owner;
            }
            catch
            {
            }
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
            w.Content = content;
            StackPanel stack = new StackPanel();
            content.Child = stack;
            stack.Children.Add(JanelaInstalador.MontarCabecalho(w, titulo));
            StackPanel corpo = new StackPanel
            {
                Margin = new Thickness(24.0, 16.0, 24.0, 8.0)
            };
            corpo.Children.Add(new Border
            {
                Background = selo,
                CornerRadius = new CornerRadius(6.0),
                Padding = new Thickness(10.0, 3.0, 10.0, 3.0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock
                {
                    Text = seloTexto,
                    Foreground = Brushes.White,
                    FontSize = 11.0,
                    FontWeight = FontWeights.Bold
                }
            });
            Border card = JanelaInstalador._Card(titulo, subtitulo ?? "");
            if (string.IsNullOrEmpty(subtitulo))
            {
                ((StackPanel)card.Child).Children.RemoveAt(1);
            }
            ((StackPanel)card.Child).Children.Add(new TextBlock
            {
                Text = mensagem,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                Foreground = JanelaInstalador.BrTexto,
                Margin = new Thickness(0.0, 10.0, 0.0, 0.0)
            });
            corpo.Children.Add(card);
            stack.Children.Add(corpo);
            StackPanel botoes = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(24.0, 4.0, 24.0, 20.0)
            };
            // The first button is the safe choice and the default; the second, when there is
            // one, stands before it as the plain button.
            if (botao2 != null)
            {
                Button b2 = JanelaInstalador._BotaoRodape(botao2, primario: false);
                b2.Margin = new Thickness(0.0, 0.0, 10.0, 0.0);
                b2.Click += delegate
                {
                    escolha = 2;
                    w.Close();
                };
                botoes.Children.Add(b2);
            }
            Button b1 = JanelaInstalador._BotaoRodape(botao1, primario: true, "M 5,12.5 L 10,17.5 L 19,6.5");
            b1.IsDefault = true;
            b1.Click += delegate
            {
                escolha = 1;
                w.Close();
            };
            botoes.Children.Add(b1);
            stack.Children.Add(botoes);
            w.ShowDialog();
            return escolha;
        }
    }
}
