/*
 * Checks the tutorial data that ships with the plugin: loading, step flows, screens and follow-up
 * links. It then tests the search over that data and the progress store that keeps separate "done"
 * and "hidden" flags per id. The load and search tests both call TutoriaisDados.Carregar(true) and
 * feed the result into BuscaTutoriais.Pesquisar, so both depend on the same bundled JSON.
 */
using System;
using System.Linq;
using Artemis.FrontEnd.Suporte.Tutoriais;
using Xunit;

namespace Artemis.Tests.LoginSuporte
{
    public class TutoriaisTests
    {
        [Fact]
        public void O_json_que_vai_com_o_plugin_carrega()
        {
            TutoriaisDados d = TutoriaisDados.Carregar(true);

            Assert.Null(d.Erro);
            Assert.Equal(new[] { "cv", "dv", "pref", "pdf", "sup" }, d.Ordem);
            Assert.Equal("Detalhamento", d.Tutoriais["cv"].Painel);
            Assert.Equal("CriarVistasIcon32", d.Tutoriais["cv"].IconeBotao);
            // a receita fica fora do fluxo da lição; o passo "quebrado" nem entra.
            Assert.Equal(new[] { 0, 1, 2 }, d.PassosDoFluxo("cv").Select(p => p.Indice));
            // The "dv" flow has exactly the steps with indexes 0 and 1.
            Assert.Equal(new[] { 0, 1 }, d.PassosDoFluxo("dv").Select(p => p.Indice));
            Assert.True(d.PassosDoFluxo("cv")[0].AlvoFaixa);
            // The second "cv" step's target array holds four entries.
            Assert.Equal(4, d.PassosDoFluxo("cv")[1].Alvo.Length);
            // Caminho must turn the image of the "cv-janela" screen into a non-null path.
            Assert.NotNull(d.Caminho(d.Telas["cv-janela"].Img));
            // The follow-ups of "cv" and then "dv", concatenated in that order, must be exactly
            // "dv" and "pref".
            Assert.Equal(new[] { "dv", "pref" }, d.Tutoriais["cv"].Proximos.Select(p => p.TutId).Concat(d.Tutoriais["dv"].Proximos.Select(p => p.TutId)));
        }

        [Fact]
        public void A_busca_acha_pelo_nome_sem_acento_e_pela_intencao()
        {
            TutoriaisDados d = TutoriaisDados.Carregar(true);

            // Searching by the tutorial's own name must put the tutorial itself first, typed
            // "tutorial".
            ResultadoBusca nome = BuscaTutoriais.Pesquisar(d, "Criar Vistas");
            Assert.Equal("tutorial", nome.Achados[0].Tipo);
            Assert.Equal("cv", nome.Achados[0].TutId);

            // "preferencias" written without the accent still finds "pref".
            Assert.Contains(BuscaTutoriais.Pesquisar(d, "preferencias").Achados, i => i.TutId == "pref");

            // A phrase of intent, not a name, must reach the "sup-login" recipe.
            ResultadoBusca intencao = BuscaTutoriais.Pesquisar(d, "quero fazer login");
            Assert.Contains(intencao.Achados, i => i.Tipo == "receita" && i.CapId == "sup-login");

            // o termo que nada casa é apontado, e o resto ainda acha.
            ResultadoBusca parcial = BuscaTutoriais.Pesquisar(d, "tubos xilofone");
            // Ausentes lists only the term that matched nothing; Parcial is true and Vazia false
            // because "tubos" still found results.
            Assert.Equal(new[] { "xilofone" }, parcial.Ausentes);
            Assert.True(parcial.Parcial);
            Assert.False(parcial.Vazia);
            // A whitespace-only query counts as empty.
            Assert.True(BuscaTutoriais.Pesquisar(d, "   ").Vazia);
        }

        [Fact]
        public void O_progresso_guarda_feito_e_oculto_separados()
        {
            // A GUID-based id gives a known starting state: not done.
            string id = "teste-" + Guid.NewGuid().ToString("N");
            Assert.False(TutoriaisProgresso.Feito(id));

            TutoriaisProgresso.MarcarFeito(id);
            TutoriaisProgresso.Ocultar(id, true);
            Assert.True(TutoriaisProgresso.Feito(id));
            Assert.True(TutoriaisProgresso.Oculto(id));

            // Un-hiding clears only the hidden flag while done stays set, showing the two flags
            // are kept independently.
            TutoriaisProgresso.Ocultar(id, false);
            Assert.False(TutoriaisProgresso.Oculto(id));
            Assert.True(TutoriaisProgresso.Feito(id));
        }
    }
}
