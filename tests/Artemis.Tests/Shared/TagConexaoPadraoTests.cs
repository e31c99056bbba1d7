/*
 * Tests how the connection tag's family preference is resolved. A stored preference naming the old
 * family counts as the new one, and a blank preference falls back to the new name. Choosing from a
 * document's family list reports which case applied, along with an index. The migration holds only
 * for the connection category.
 */
using Artemis.Shared;
using Xunit;

namespace Artemis.Tests.Shared
{
    // A preferência que ainda aponta a família antiga vale pela nova; sem a nova no projeto, a antiga serve.
    public class TagConexaoPadraoTests
    {
        const string ANTIGA = TagConexaoPadrao.NOME_FAMILIA_ANTIGA;
        const string NOVA = TagConexaoPadrao.NOME_FAMILIA;

        [Fact]
        public void Migra_a_preferencia_da_familia_antiga_so_na_conexao()
        {
            // Matching the old name ignores case and surrounding spaces.
            Assert.True(TagConexaoPadrao.PreferenciaMigradaDaAntiga(" " + ANTIGA.ToLowerInvariant() + " "));
            Assert.Equal(NOVA, TagConexaoPadrao.FamiliaEfetiva(ANTIGA));
            Assert.Equal(NOVA, TagConexaoPadrao.FamiliaEfetiva(""));
            // Any other name is kept as is, only trimmed.
            Assert.Equal("Minha Tag", TagConexaoPadrao.FamiliaEfetiva(" Minha Tag "));
            // The piece category does not migrate the old name.
            Assert.False(TagConexaoPadrao.PreferenciaMigrada(CategoriaTagRaltaTix.Peca, ANTIGA));
            // With only the old family present its index, 1, is used; once the new family is
            // listed, index 2 wins.
            Assert.Equal(1, TagConexaoPadrao.IndiceDaFamiliaEfetiva(new[] { "Outra", ANTIGA }, ANTIGA));
            Assert.Equal(2, TagConexaoPadrao.IndiceDaFamiliaEfetiva(new[] { "Outra", ANTIGA, NOVA }, ANTIGA));
        }

        [Fact]
        public void Escolhe_a_familia_da_tag_pela_preferencia()
        {
            int i;
            Assert.Equal(EscolhaFamiliaTagConexao.Configurada, TagConexaoPadrao.EscolherFamiliaDaTag(new[] { "X", ANTIGA }, ANTIGA, out i));
            Assert.Equal(1, i);
            // A preference missing from the document yields -1 rather than a fallback index.
            Assert.Equal(EscolhaFamiliaTagConexao.ConfiguradaAusente, TagConexaoPadrao.EscolherFamiliaDaTag(new[] { NOVA }, "Sumiu", out i));
            Assert.Equal(-1, i);
            Assert.Equal(EscolhaFamiliaTagConexao.NossaSemPreferencia, TagConexaoPadrao.EscolherFamiliaDaTag(new[] { "X", NOVA }, null, out i));
            // Without a preference and without the new family, the first entry, index 0, is
            // chosen.
            Assert.Equal(EscolhaFamiliaTagConexao.PrimeiraSemPreferencia, TagConexaoPadrao.EscolherFamiliaDaTag(new[] { "X", "Y" }, null, out i));
            Assert.Equal(0, i);
            // An empty list reports no family in the document, whatever the preference.
            Assert.Equal(EscolhaFamiliaTagConexao.NenhumaNoDocumento, TagConexaoPadrao.EscolherFamiliaDaTag(new string[0], NOVA, out i));
        }
    }
}
