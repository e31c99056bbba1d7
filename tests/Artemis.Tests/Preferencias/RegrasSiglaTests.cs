/*
 * Migrates a legacy piece-tag condition into a sigla rule and resolves two pieces against a table
 * that holds only that rule. The condition is first round-tripped through Serializar and
 * Desserializar. A name containing "Ralo" gets the rule's tag family and type, and another piece
 * falls to the exception with index -1. A condition with an empty tag family yields no rule.
 */
using System.Collections.Generic;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.FrontEnd.Shared;
using Xunit;

namespace Artemis.Tests.Preferencias
{
    // Regras de siglas (006 Shared/RegrasSigla): condição antiga da Tag de Peça migrada e resolvida.
    public class RegrasSiglaTests
    {
        [Fact]
        public void Condicao_antiga_migra_para_regra_que_da_a_tag_e_o_resto_cai_na_excecao()
        {
            var antiga = CondicaoPeca.Desserializar(new CondicaoPeca
            {
                Nome = "Ralos",
                TagFamiliaNome = "Tag Ralo",
                TagTipoNome = "Padrao",
                Regras = new List<RegraPeca> { new RegraPeca { Parametro = "Nome da familia", Operador = "contem", Valor = "Ralo" } }
            }.Serializar());
            // exata comes back true here, for a single "contem" rule with family and type set.
            bool exata;
            var regra = RegrasSigla.DeCondicaoAntiga(antiga, out exata);
            Assert.True(exata);
            Assert.True(regra.Ativa);
            var tabela = new TabelaSiglas { Regras = new List<RegraSigla> { regra } };

            // IndiceRegraTag 0 points at the only rule in the table.
            var ralo = RegrasSigla.Resolver(tabela, "Ralo Seco 100", "100 mm", "Esgoto");
            Assert.Equal(0, ralo.IndiceRegraTag);
            Assert.Equal("Tag Ralo", ralo.TagFamilia);
            Assert.Equal("Padrao", ralo.TagTipo);
            Assert.False(ralo.TagDaExcecao);

            // No rule matches this name, so the tag comes from the exception and the index is -1.
            var bacia = RegrasSigla.Resolver(tabela, "Bacia Sanitaria", "Padrao", "Esgoto");
            Assert.Equal(-1, bacia.IndiceRegraTag);
            Assert.True(bacia.TagDaExcecao);

            // An empty TagFamiliaNome with the same rules returns null.
            Assert.Null(RegrasSigla.DeCondicaoAntiga(new CondicaoPeca { TagFamiliaNome = "", Regras = antiga.Regras }, out exata));
        }
    }
}
