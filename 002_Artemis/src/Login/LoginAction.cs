using System.Threading.Tasks;
using Artemis.Acesso;

namespace Login
{
    /// <summary>
    /// O que a LoginWindow faz no servidor: entrar (ApiClient.LoginAsync e, se aceito,
    /// Sessao.Logar) e redefinir a senha; cada falha volta como o texto a mostrar ao usuário.
    /// </summary>
    public static class LoginAction
    {
        /// <summary>Entra com e-mail e senha. Null se entrou; senão, o motivo.</summary>
        public static async Task<string> EntrarAsync(string email, string senha)
        {
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(senha))
                return "Informe o e-mail e a senha.";
            Resposta<LoginResposta> r = await ApiClient.LoginAsync(email.Trim(), senha).ConfigureAwait(false);
            if (!r.Ok) return Mensagem(r.Erro);
            Sessao.Logar(r.Dados);
            return Sessao.EstaLogado ? null : "Login aceito, mas a assinatura desta conta não está ativa.";
        }

        /// <summary>Pede o código de redefinição por e-mail. Null se foi enviado; senão, o motivo.</summary>
        public static async Task<string> SolicitarCodigoAsync(string email)
        {
            if (string.IsNullOrWhiteSpace(email)) return "Informe o e-mail da conta.";
            Resposta<SenhaResposta> r = await ApiClient.SolicitarCodigoSenhaAsync(email.Trim()).ConfigureAwait(false);
            return r.Ok ? null : r.Dados?.Mensagem ?? Mensagem(r.Erro);
        }

        /// <summary>Troca a senha com o código recebido. Null se trocou; senão, o motivo.</summary>
        public static async Task<string> RedefinirAsync(string email, string codigo, string novaSenha, string confirmacao)
        {
            Resposta<SenhaResposta> r = await ApiClient.RedefinirSenhaAsync(email?.Trim(), codigo?.Trim(), novaSenha, confirmacao).ConfigureAwait(false);
            return r.Ok ? null : r.Dados?.Mensagem ?? Mensagem(r.Erro);
        }

        /// <summary>
        /// O código de falha do ApiClient em texto: sem rede, tempo esgotado e erro interno têm
        /// texto próprio; a mensagem do servidor (senha errada, acesso recusado) vai como veio.
        /// </summary>
        public static string Mensagem(string erro)
        {
            if (string.IsNullOrEmpty(erro)) return "Não foi possível entrar.";
            if (erro == "OFFLINE") return "Sem conexão com o servidor. Verifique a internet e tente de novo.";
            if (erro == "TIMEOUT") return "O servidor demorou a responder. Tente de novo em instantes.";
            if (erro == "CREDENCIAIS_INVALIDAS") return "E-mail ou senha incorretos.";
            if (erro == "NAO_DISPONIVEL") return "Este serviço não está disponível no momento.";
            if (erro.StartsWith("HTTP_")) return "O servidor recusou o pedido (" + erro.Substring(5) + ").";
            if (erro.StartsWith("ERRO: ")) return "Erro ao falar com o servidor: " + erro.Substring(6);
            return erro;
        }
    }
}
