using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Artemis.FrontEnd.Suporte.Tutoriais;

namespace Artemis.FrontEnd.Suporte
{
    /// <summary>
    /// Contato com o suporte, sem depender da Central: a segunda opção do Suporte.Comando quando a
    /// Central não chega a aparecer. Um botão por canal, aberto no programa padrão do sistema.
    /// </summary>
    public class ContatoSuporteWindow : Window
    {
        public ContatoSuporteWindow()
        {
            Title = "RaltaTix — Suporte";
            Width = 360;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var raiz = new StackPanel { Margin = new Thickness(20) };
            raiz.Children.Add(new TextBlock { Text = "Como podemos te ajudar?", FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
            _Canal(raiz, "WhatsApp (grupo)", CentralTutoriaisWindow.URL_WHATSAPP);
            _Canal(raiz, "Enviar e-mail", CentralTutoriaisWindow.URL_EMAIL);
            _Canal(raiz, "Instagram", CentralTutoriaisWindow.URL_INSTAGRAM);
            _Canal(raiz, "Site oficial", CentralTutoriaisWindow.URL_SITE);
            Content = raiz;
        }

        private static void _Canal(Panel p, string rotulo, string url)
        {
            var b = new Button { Content = rotulo, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 0, 8) };
            // Falha ao abrir não fecha a janela: os outros canais continuam à mão.
            b.Click += (s, e) => { try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); } catch { } };
            p.Children.Add(b);
        }
    }
}
