/*
 * Builds a fixed-width WPF login dialog entirely in code. With a session already open it shows
 * only the account, the plan and a Sair button; otherwise it shows email and password, an Entrar
 * button and a collapsible password-reset panel. Each button disables itself while its LoginAction
 * call is awaited, then re-enables and shows the returned text in the shared status line, where
 * null means success.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Artemis.Acesso;

namespace Login
{
    /// <summary>
    /// Janela de login: e-mail e senha, "Esqueci a senha" (código por e-mail e nova senha) e,
    /// com a sessão aberta, quem está logado e o botão Sair. O trabalho no servidor é da LoginAction.
    /// </summary>
    public class LoginWindow : Window
    {
        private readonly TextBox _email = new TextBox();
        private readonly PasswordBox _senha = new PasswordBox();
        private readonly TextBox _codigo = new TextBox();
        private readonly PasswordBox _novaSenha = new PasswordBox();
        private readonly PasswordBox _confirmacao = new PasswordBox();
        /// <summary>
        /// The single status line that all three request buttons write to through _Status.
        /// </summary>
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
        /// <summary>
        /// Starts collapsed, and "Esqueci a senha" toggles it; it is added to raiz only after its
        /// own children are built.
        /// </summary>
        private readonly StackPanel _painelSenha = new StackPanel { Visibility = Visibility.Collapsed };

        public LoginWindow()
        {
            Title = "RaltaTix — Login";
            Width = 380;
            // Height follows the content, so showing the reset panel grows the window while the
            // width stays at 380.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var raiz = new StackPanel { Margin = new Thickness(20) };
            Content = raiz;

            // The early return below means the login fields and the status line never enter the
            // layout when a session is open.
            if (Sessao.EstaLogado && Sessao.Dados != null)
            {
                // Falls back to the email when the name is null.
                raiz.Children.Add(new TextBlock { Text = "Conectado como " + (Sessao.Dados.Nome ?? Sessao.Dados.Email), FontWeight = FontWeights.SemiBold });
                raiz.Children.Add(new TextBlock { Text = Sessao.Dados.Email + (string.IsNullOrEmpty(Sessao.Dados.Plano) ? "" : " — plano " + Sessao.Dados.Plano) });
                var sair = _Botao("Sair", raiz);
                // Disabled before the await so a second click cannot start another logout; the
                // window closes after DeslogarAsync completes.
                sair.Click += async (s, e) => { sair.IsEnabled = false; await Sessao.DeslogarAsync(); Close(); };
                return;
            }

            raiz.Children.Add(new TextBlock { Text = "Entre com a sua conta RaltaTix", FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) });
            _Campo(raiz, "E-mail", _email);
            _Campo(raiz, "Senha", _senha);
            var entrar = _Botao("Entrar", raiz);
            // IsDefault lets Enter in either field trigger Entrar.
            entrar.IsDefault = true;
            entrar.Click += async (s, e) =>
            {
                entrar.IsEnabled = false;
                _Status("Entrando...", false);
                // Without ConfigureAwait(false) this resumes on the UI thread, which the control
                // updates after it require.
                string erro = await LoginAction.EntrarAsync(_email.Text, _senha.Password);
                entrar.IsEnabled = true;
                // Setting DialogResult to true closes a window opened with ShowDialog, and the
                // status line is left as it was.
                if (erro == null) { DialogResult = true; return; }
                _Status(erro, true);
            };

            var esqueci = new Button { Content = "Esqueci a senha", Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Brushes.RoyalBlue };
            esqueci.Click += (s, e) => _painelSenha.Visibility = _painelSenha.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            raiz.Children.Add(esqueci);

            // Redefinição: o código vai para o e-mail acima; com ele, a nova senha.
            var enviar = _Botao("Enviar código para o e-mail", _painelSenha);
            enviar.Click += async (s, e) =>
            {
                enviar.IsEnabled = false;
                // Uses the email typed in the login field, because the reset panel has no email
                // field of its own.
                string erro = await LoginAction.SolicitarCodigoAsync(_email.Text);
                enviar.IsEnabled = true;
                // A null result becomes a success message in the non-error colour.
                _Status(erro ?? "Código enviado. Confira o seu e-mail.", erro != null);
            };
            _Campo(_painelSenha, "Código", _codigo);
            _Campo(_painelSenha, "Nova senha", _novaSenha);
            _Campo(_painelSenha, "Confirme a nova senha", _confirmacao);
            var redefinir = _Botao("Redefinir senha", _painelSenha);
            redefinir.Click += async (s, e) =>
            {
                redefinir.IsEnabled = false;
                // Both passwords go to LoginAction exactly as typed, and this window never
                // compares them.
                string erro = await LoginAction.RedefinirAsync(_email.Text, _codigo.Text, _novaSenha.Password, _confirmacao.Password);
                redefinir.IsEnabled = true;
                _Status(erro ?? "Senha redefinida. Entre com a nova senha.", erro != null);
            };
            raiz.Children.Add(_painelSenha);
            // Added after the panel, so messages appear below the reset fields.
            raiz.Children.Add(_status);
        }

        private void _Status(string texto, bool erro)
        {
            _status.Text = texto;
            _status.Foreground = erro ? Brushes.Firebrick : Brushes.DimGray;
        }

        /// <summary>
        /// Adds a label above the control and pads the control; the control itself is the stored
        /// field that the handlers read.
        /// </summary>
        private static void _Campo(Panel p, string rotulo, Control campo)
        {
            p.Children.Add(new TextBlock { Text = rotulo, Margin = new Thickness(0, 6, 0, 2) });
            campo.Padding = new Thickness(4);
            p.Children.Add(campo);
        }

        /// <summary>
        /// Appends the button to the panel and returns it so the caller can attach Click.
        /// </summary>
        private static Button _Botao(string texto, Panel p)
        {
            var b = new Button { Content = texto, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 12, 0, 0) };
            p.Children.Add(b);
            return b;
        }
    }
}
