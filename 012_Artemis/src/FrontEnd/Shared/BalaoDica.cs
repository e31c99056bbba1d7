using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>
    /// Balão de dica que fica sobre o Revit enquanto o usuário clica no modelo (PickBox,
    /// PickObject): título, texto e, opcional, um botão de ação ("Editar Modelo").
    ///
    /// COMO USAR:
    ///   using (BalaoDica.Mostrar(titulo, texto, null, null)) pb = uidoc.Selection.PickBox(...);
    /// O balão some no Dispose; quem o guarda (sessão suspensa) o descarta depois.
    /// </summary>
    public sealed class BalaoDica : IDisposable
    {
        private Window _janela;

        private BalaoDica() { }

        /// <summary>Abre o balão sem roubar o foco do Revit. Sem <paramref name="rotuloBotao"/>
        /// ou sem <paramref name="aoClicar"/>, o balão não tem botão.</summary>
        public static BalaoDica Mostrar(string titulo, string texto, string rotuloBotao, Action aoClicar)
        {
            BalaoDica b = new BalaoDica();
            StackPanel pilha = new StackPanel { Margin = new Thickness(16, 12, 16, 12) };
            pilha.Children.Add(new TextBlock { Text = titulo ?? "", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush });
            pilha.Children.Add(new TextBlock { Text = texto ?? "", FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0), Foreground = ArtemisTheme.TextoCorpoBrush });
            if (!string.IsNullOrEmpty(rotuloBotao) && aoClicar != null)
            {
                Button botao = new Button { Content = rotuloBotao, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(12, 4, 12, 4) };
                // O clique chega durante a escolha no modelo: a ação (ex.: postar ESC) fica com quem abriu.
                botao.Click += (s, e) => { try { aoClicar(); } catch { } };
                pilha.Children.Add(botao);
            }
            b._janela = new Window
            {
                WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, AllowsTransparency = true,
                Background = Brushes.Transparent, ShowInTaskbar = false, ShowActivated = false, Topmost = true,
                SizeToContent = SizeToContent.WidthAndHeight, MaxWidth = 380,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Content = new Border { Child = pilha, CornerRadius = new CornerRadius(10), Background = ArtemisTheme.FundoCardBrush, BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new Thickness(1) },
            };
            DonoRevit.Garantir(b._janela);
            // Centrado no alto da área de trabalho, longe do ponto onde o usuário vai clicar.
            b._janela.Loaded += (s, e) =>
            {
                Rect area = SystemParameters.WorkArea;
                b._janela.Left = area.Left + (area.Width - b._janela.ActualWidth) / 2;
                b._janela.Top = area.Top + 72;
            };
            try { b._janela.Show(); } catch { }
            return b;
        }

        /// <summary>Fecha o balão; chamar de novo não faz nada.</summary>
        public void Dispose()
        {
            Window j = _janela; _janela = null;
            if (j == null) return;
            try { j.Close(); } catch { }
        }
    }
}
