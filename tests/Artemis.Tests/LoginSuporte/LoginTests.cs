/*
 * Checks the messages the login action returns against a local server and against a closed port.
 * Each test points the client at its target through the ARTEMIS_API_URL environment variable and
 * clears it in finally. The class is in the "Sessao" collection, so xUnit does not run it in
 * parallel with the other classes in that collection. Each test checks that Sessao.EstaLogado
 * stays false.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Artemis.Acesso;
using Login;
using Xunit;

namespace Artemis.Tests.LoginSuporte
{
    [Collection("Sessao")]
    public class LoginTests
    {
        /// <summary>
        /// Binding to port 0 lets the OS pick a free port; the listener is stopped at once so the
        /// number can be handed to the test server or left with nothing listening.
        /// </summary>
        private static int _PortaLivre()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int porta = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return porta;
        }

        [Fact]
        public async Task Login_da_janela_recusado_pelo_servidor_avisa_e_nao_loga()
        {
            using (var servidor = new AcessoServidor.Servidor(_PortaLivre()))
            {
                Environment.SetEnvironmentVariable("ARTEMIS_API_URL", servidor.Url);
                try
                {
                    Assert.Equal("E-mail ou senha incorretos.", await LoginAction.EntrarAsync("alguem@exemplo.com", "senha"));
                    Assert.False(Sessao.EstaLogado);
                    Assert.Equal("Este serviço não está disponível no momento.", await LoginAction.SolicitarCodigoAsync("alguem@exemplo.com"));
                }
                finally { Environment.SetEnvironmentVariable("ARTEMIS_API_URL", null); }
            }
        }

        [Fact]
        public async Task Sem_servidor_ou_sem_dados_o_login_diz_por_que()
        {
            // Nothing listens on the freed port, so the request cannot connect and the message
            // must start with "Sem conexão".
            Environment.SetEnvironmentVariable("ARTEMIS_API_URL", "http://127.0.0.1:" + _PortaLivre() + "/api");
            try
            {
                Assert.StartsWith("Sem conexão", await LoginAction.EntrarAsync("alguem@exemplo.com", "senha"));
                // A blank e-mail gets the fill-in message.
                Assert.Equal("Informe o e-mail e a senha.", await LoginAction.EntrarAsync(" ", "senha"));
                Assert.False(Sessao.EstaLogado);
            }
            finally { Environment.SetEnvironmentVariable("ARTEMIS_API_URL", null); }
        }
    }
}
