/*
 * Exercises static helpers used by detailing. They match a system name to an active numbering rule
 * after normalization and vetoes, decide when an element inside a connection is skipped under the
 * factory exception, and round-trip and apply pipe flow inversion. None of these tests touches a
 * document.
 */
using System.Collections.Generic;
using System.Linq;
using Artemis.FrontEnd.Shared;
using Xunit;

namespace Artemis.Tests.Shared
{
    // Regras puras de 006 Shared que o detalhamento usa: enumeração, exceções de conexão, inversão de fluxo.
    public class RegrasFamiliasTests
    {
        [Fact]
        public void RegrasEnumeracao_casa_a_primeira_regra_ativa_e_respeita_os_vetos()
        {
            var regras = RegrasEnumeracao.Padrao();
            // "Água Fria" matches the default Hydraulic rule, whose prefix is H.
            Assert.Equal("H", RegrasEnumeracao.CasarPorSistema(regras, "Água Fria").Prefixo);
            // "água" com o veto "esgoto" deixa a Hidráulica e cai no Esgoto.
            Assert.Equal("E", RegrasEnumeracao.CasarPorSistema(regras, "Agua de esgoto").Prefixo);
            // A system that no default rule matches yields null rather than a fallback rule.
            Assert.Null(RegrasEnumeracao.CasarPorSistema(regras, "Pluvial"));
            // With the first rule switched off, "Água Fria" finds no other rule and the result is
            // null.
            regras[0].Ativa = false;
            Assert.Null(RegrasEnumeracao.CasarPorSistema(regras, "Água Fria"));
            // Normalization lowercases and strips accents, so "AÇÃO" becomes "acao".
            Assert.Equal("acao", RegrasEnumeracao.Normalizar("AÇÃO"));
        }

        [Fact]
        public void FiltrosIgnorar_pula_luva_so_com_a_excecao_de_fabrica_ativa()
        {
            string motivo;
            // A null setting gives the factory configuration, under which the sleeve is skipped
            // even with the flag false.
            var fabrica = FiltrosIgnorar.FabricaConexao(null);
            Assert.True(FiltrosIgnorar.PularInternoDeConexao(fabrica, false, "Luva PVC", "25mm", out motivo));
            // With the exception turned off by "false", the sleeve is kept even when the flag is
            // true.
            Assert.False(FiltrosIgnorar.PularInternoDeConexao(FiltrosIgnorar.FabricaConexao("false"), true, "Luva PVC", "25mm", out motivo));
            // An elbow is skipped only when the flag is true, and the reason reported is
            // "conexao".
            Assert.True(FiltrosIgnorar.PularInternoDeConexao(fabrica, true, "Joelho 90", "25mm", out motivo));
            Assert.Equal("conexao", motivo);
            Assert.False(FiltrosIgnorar.PularInternoDeConexao(fabrica, false, "Joelho 90", "25mm", out motivo));
        }

        [Fact]
        public void InversaoFluxoTubo_fabrica_sobrevive_a_gravar_e_ler_e_inverte_o_sentido()
        {
            // Saving the factory list to lines and loading it back must equal the factory;
            // removing one entry breaks that equality.
            var lidas = InversaoFluxoTubo.CarregarDeLinhas(InversaoFluxoTubo.LinhasParaSalvar(InversaoFluxoTubo.Fabrica()));
            Assert.True(InversaoFluxoTubo.IgualAFabrica(lidas));
            lidas.RemoveAt(0);
            Assert.False(InversaoFluxoTubo.IgualAFabrica(lidas));

            // Inversion negates the direction sign only when the flag is true, so 1 becomes -1.
            Assert.Equal(-1, InversaoFluxoTubo.SentidoComInversao(1, true));
            Assert.Equal(1, InversaoFluxoTubo.SentidoComInversao(1, false));
            string a = "montante", b = "jusante";
            // With inversion on, the upstream and downstream labels swap through the ref
            // arguments.
            InversaoFluxoTubo.TrocarSeInverte(true, ref a, ref b);
            Assert.Equal(("jusante", "montante"), (a, b));
        }
    }
}
