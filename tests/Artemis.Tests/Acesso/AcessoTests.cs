using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Artemis.Acesso;
using Autodesk.Revit.UI;
using Xunit;

namespace Artemis.Tests.Acesso
{
    [Collection("Sessao")]
    public class AcessoTests
    {
        private static int _PortaLivre()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int porta = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return porta;
        }

        [Fact]
        public async Task Login_recusado_pelo_servidor_deixa_a_sessao_deslogada()
        {
            using (var servidor = new AcessoServidor.Servidor(_PortaLivre()))
            {
                Environment.SetEnvironmentVariable("ARTEMIS_API_URL", servidor.Url);
                try
                {
                    var r = await ApiClient.LoginAsync("alguem@exemplo.com", "senha");
                    if (r.Ok) Sessao.Logar(r.Dados);

                    Assert.False(r.Ok);
                    Assert.Equal("CREDENCIAIS_INVALIDAS", r.Erro);
                    Assert.False(Sessao.EstaLogado);
                    Assert.Equal(StatusSessao.NaoAutenticado, await Sessao.ValidarAsync());
                }
                finally { Environment.SetEnvironmentVariable("ARTEMIS_API_URL", null); }
            }
        }

        [Fact]
        public void Botao_registrado_sem_login_fica_desabilitado()
        {
            var painel = new RibbonPanel("Detalhamento");
            RibbonItem botao = painel.AddItem(new PushButtonData("cmdTeste", "Teste", "RaltaTix.dll", "Teste.Comando"));
            RibbonItem soLogin = painel.AddItem(new PushButtonData("cmdTeste2", "Teste 2", "RaltaTix.dll", "Teste.Comando2"));

            AcessoManager.Registrar(botao, "botao_criar_vistas");
            AcessoManager.Registrar(soLogin);

            Assert.False(botao.Enabled);
            Assert.False(soLogin.Enabled);
        }
    }
}
