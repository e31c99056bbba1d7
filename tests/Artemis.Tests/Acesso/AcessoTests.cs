/*
 * Checks that buttons registered with the access manager stay disabled while nobody is logged in.
 * It covers both the overload with a permission key and the overload without one.
 */
using Artemis.Acesso;
using Autodesk.Revit.UI;
using Xunit;

namespace Artemis.Tests.Acesso
{
    /// <summary>
    /// Belongs to the "Sessao" xUnit collection, so it never runs in parallel with the other tests
    /// in that collection.
    /// </summary>
    [Collection("Sessao")]
    public class AcessoTests
    {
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
