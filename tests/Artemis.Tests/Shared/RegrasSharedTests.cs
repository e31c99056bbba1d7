/*
 * Unit tests for pure rule classes: each test feeds literal inputs to one static rule and checks
 * the returned value, with no shared state between tests. Most need no model; the tag-parameter
 * tests build a snapshot through a local helper, and the group-listing test builds a small
 * in-memory document. The expected values act as worked examples of each rule.
 */
using System;
using System.Collections.Generic;
using Artemis.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Xunit;

namespace Artemis.Tests.Shared
{
    // Regras puras de 012_Artemis/src/Shared.
    public class RegrasSharedTests
    {
        [Fact]
        public void NomeVistaPadrao_troca_campos_e_tira_separadores_de_campo_vazio()
        {
            Assert.Equal("Térreo - Banho - Corte 02", NomeVistaPadrao.Aplicar("{area} - {subarea} - {detalhe}", "Térreo", "Banho", "Corte 02"));
            // With an empty middle field, its " - " separator is dropped too, so no doubled dash
            // remains.
            Assert.Equal("Térreo - Corte 02", NomeVistaPadrao.Aplicar("{area} - {ambiente} - {detalhe}", "Térreo", "", "Corte 02"));
            // "{ N }" with inner spaces still takes the detail number, here "02" taken from "Corte
            // 02".
            Assert.Equal("Det. 02 Banho", NomeVistaPadrao.Aplicar("Det. { N } {ambiente}", "", "Banho", "Corte 02"));
            Assert.Equal("07", NomeVistaPadrao.NumeroDoDetalhe("elevação 07"));
            // Surrounding spaces are trimmed and the whole text is returned when the rule extracts
            // nothing shorter.
            Assert.Equal("Corte A", NomeVistaPadrao.NumeroDoDetalhe(" Corte A "));
            Assert.Equal("Sala 3", NomeVistaPadrao.NumeroDoDetalhe("Sala 3"));
        }

        [Fact]
        public void PoliticaEscrita_nunca_sobrescreve_texto_do_usuario()
        {
            // The predicate marks values the plugin itself wrote; here anything starting with "H".
            Func<string, bool> doPlugin = v => v.StartsWith("H");
            // A blank current value counts as empty, so the new value is written.
            Assert.Equal(DecisaoEscrita.Escrever, PoliticaEscrita.Decidir("  ", "H1", doPlugin));
            // Trailing space is ignored when comparing with the new value.
            Assert.Equal(DecisaoEscrita.Igual, PoliticaEscrita.Decidir("H1 ", "H1", doPlugin));
            Assert.Equal(DecisaoEscrita.Sobrescrever, PoliticaEscrita.Decidir("H7", "H1", doPlugin));
            Assert.Equal(DecisaoEscrita.Preservar, PoliticaEscrita.Decidir("meu texto", "H1", doPlugin));
            // If the predicate throws, the current text is treated as the user's and kept.
            Assert.Equal(DecisaoEscrita.Preservar, PoliticaEscrita.Decidir("H7", "H1", v => throw new InvalidOperationException()));
        }

        [Fact]
        public void NavegadorRegra_valida_blocos_e_classifica_o_estado()
        {
            Assert.Empty(NavegadorRegra.Validar("RaltaTix", "{pavimento} - {disciplina}"));
            // The unknown block "{x}" is reported once despite appearing twice, and the unclosed
            // "{a" gives its own message.
            Assert.Equal(new[] { "{x}", "“{” sem “}”" }, NavegadorRegra.BlocosInvalidos("{x}{x}{a{area}", new[] { "area" }));
            // With a null list of allowed names, even "{area}" is invalid.
            Assert.Single(NavegadorRegra.BlocosInvalidos("{area}", null));
            // Case and surrounding spaces are ignored when comparing with the group name.
            var erros = NavegadorRegra.Validar("Torre", " TORRE ");
            Assert.Contains(erros, e => e.Contains("igual ao Grupo"));
            // The first argument being false wins over every other input.
            Assert.Equal(EstadoOrganizacaoNavegador.SemProjeto, NavegadorRegra.Classificar(false, true, 1, 2, 3, new List<long>()));
            // The -1 values yield ParametrosAusentes.
            Assert.Equal(EstadoOrganizacaoNavegador.ParametrosAusentes, NavegadorRegra.Classificar(true, true, -1, -1, 3, new List<long>()));
            Assert.Equal(EstadoOrganizacaoNavegador.SemVistasMarcadas, NavegadorRegra.Classificar(true, true, 1, 2, 0, new List<long>()));
            Assert.Equal(EstadoOrganizacaoNavegador.OrganizadoPeloRaltaTix, NavegadorRegra.Classificar(true, true, 1, 2, 3, new List<long> { 1, 2 }));
        }

        [Fact]
        public void ConferenciaTiposRegra_acha_exato_depois_sem_caixa_e_nao_repete()
        {
            var tipos = new[] { "Sobe ", "desce" };
            // Matching is exact after trimming, then case-insensitive; "passa" is not added again.
            Assert.Equal(new List<string> { "Passa" }, ConferenciaTiposRegra.QueFaltam(tipos, new[] { "Sobe", "DESCE", "Passa", "passa" }));
            Assert.Empty(ConferenciaTiposRegra.QueFaltam(tipos, null));
        }

        // Um shared da família de tag e o que o projeto já tem dele decidem o vínculo.
        static ResultadoGarantirParametrosTag _Planejar(bool daFamiliaDeTag, BindingLidoTag binding, int colocados = 0, int comGuid = 0)
        {
            // One fixed GUID links the shared parameter to its optional binding.
            var g = new Guid("11111111-2222-3333-4444-555555555555");
            var r = new RetratoParametrosTag { Categoria = CategoriaTagRaltaTix.Peca, DocTemAlvo0 = true };
            r.SharedDaTag.Add(new SharedDaTagLido { Guid = g, Nome = "Marca", Familia = "Tag", EhParametroDaFamiliaDeTag = daFamiliaDeTag, Colocados0 = colocados, ComGuid0 = comGuid });
            if (binding != null) { binding.Guid = g; binding.TemGuid = true; binding.Nome = "Marca"; r.Bindings.Add(binding); }
            return GarantirParametrosTagRegra.Planejar(r);
        }

        [Fact]
        public void GarantirParametrosTagRegra_decide_o_vinculo_dos_shared_da_tag()
        {
            Assert.Equal(1, _Planejar(false, null).SharedParaCriar);
            Assert.Equal(1, _Planejar(false, new BindingLidoTag { CobreAlvo0 = true }).SharedJaVinculados);
            Assert.Equal(1, _Planejar(false, new BindingLidoTag { CobreAlvo0 = false }).SharedParaCompletar);
            Assert.Equal(1, _Planejar(false, new BindingLidoTag { DeTipo = true, CobreAlvo0 = true }).SharedConflitoTipo);
            // Placed instances that carry the GUID put the parameter in the piece's family.
            Assert.Equal(1, _Planejar(false, null, colocados: 2, comGuid: 2).SharedNaFamiliaDaPeca);
            // A parameter of the tag family itself creates nothing and is left out of the list.
            var proprio = _Planejar(true, null);
            Assert.Equal(0, proprio.SharedParaCriar);
            Assert.Empty(proprio.SharedDaTag);
        }

        [Fact]
        public void EscolhasDoLote_ListarGrupos_lista_o_tipo_do_grupo_com_tubo_na_vista()
        {
            var doc = new Document();
            var vista = doc.Adicionar(new ViewPlan { Name = "Planta" });
            var tipo = doc.Adicionar(new GroupType { Name = "Banheiro" });
            var grupo = doc.Adicionar(new Group { GroupType = tipo });
            doc.Adicionar(new Pipe { Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeCurves), GroupId = grupo.Id });

            var item = Assert.Single(EscolhasDoLote.ListarGrupos(doc, new View[] { vista }));
            // The tuple is group type name, pieces and copies.
            Assert.Equal(("Banheiro", 1, 1), (item.Nome, item.Pecas, item.Copias));
        }
    }
}
