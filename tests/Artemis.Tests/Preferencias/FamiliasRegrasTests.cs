/*
 * Tests the preference rules the family tabs feed to detailing. It covers per-view dimension
 * settings read from the config file, the preview style read from a dimension type, and the
 * piece-tag conditions parsed from config lines. The first test overwrites the file at
 * ArtemisConfig.CaminhoArquivo and calls Recarregar so the new lines take effect. In finally it
 * restores the saved text, or deletes the file, and calls Recarregar again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Artemis.FrontEnd.Familias.Cotas;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.FrontEnd.Shared;
using Xunit;

namespace Artemis.Tests.Preferencias
{
    // Regras das abas de Famílias que o detalhamento lê: cotas por vista e condições da Tag de Peça.
    [Collection("Sessao")]
    public class FamiliasRegrasTests
    {
        [Fact]
        public void Cotas_por_vista_leem_o_que_a_aba_gravou_e_a_densidade_do_modo_vale_sem_a_da_categoria()
        {
            string cfg = ArtemisConfig.CaminhoArquivo;
            // Null means no file existed, which tells the finally block to delete instead of
            // restore.
            string guardado = File.Exists(cfg) ? File.ReadAllText(cfg) : null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cfg));
                // Keys for the "pb" mode: tubes off, mode density 40, pieces density 150; one
                // "corte" key is added as well.
                File.WriteAllLines(cfg, new[] { "cota_pb_tubos_ativo=0", "cota_pb_densidade=40", "cota_pb_pecas_densidade=150", "cota_corte_tubos_ativo=1" });
                ArtemisConfig.Recarregar();

                // Expected result: tubes off, pieces on without a key of their own, pieces density
                // read as 100 although 150 was written, and connections taking the mode's 40.
                CotasPorVista.LerPrefs(CotasPorVista.Modo("det_pbl_"), out Dictionary<string, bool> ligado, out Dictionary<string, int> densidade);

                Assert.False(ligado["tubos"]);
                Assert.True(ligado["pecas"]);
                Assert.Equal(100, densidade["pecas"]);
                Assert.Equal(40, densidade["conexoes"]);
                // One entry per category in CotasPorVista.Categorias, whether or not the file
                // named it.
                Assert.Equal(CotasPorVista.Categorias.Length, ligado.Count);
                CotasPorVista.LerPrefs(CotasPorVista.Modo("det_3d_"), out ligado, out densidade);
                // The 3D mode yields an empty enabled map.
                Assert.Empty(ligado);
            }
            finally
            {
                if (guardado != null) File.WriteAllText(cfg, guardado); else File.Delete(cfg);
                ArtemisConfig.Recarregar();
            }
        }

        [Fact]
        public void Previa_da_cota_le_a_marca_do_tipo_de_cota()
        {
            var doc = new Autodesk.Revit.DB.Document();
            var marca = doc.Adicionar(new Autodesk.Revit.DB.ElementType { Name = "Ponto 2mm" });
            var tipo = doc.Adicionar(new Autodesk.Revit.DB.DimensionType { Name = "Cota Artemis", StyleType = Autodesk.Revit.DB.DimensionStyleType.Linear });
            // Points the dimension type's leader arrowhead parameter at the "Ponto 2mm" element.
            tipo.DefinirParametro("Marca", Autodesk.Revit.DB.StorageType.ElementId, Autodesk.Revit.DB.BuiltInParameter.DIM_LEADER_ARROWHEAD).Set(marca.Id);

            var estilo = EstiloCotaPrevia.Ler(doc, "Cota Artemis");

            // Marca comes back as the short "ponto" while NomeMarca keeps the element's name.
            Assert.Equal("ponto", estilo.Marca);
            Assert.Equal("Ponto 2mm", estilo.NomeMarca);
        }

        [Fact]
        public void Condicao_de_peca_acima_com_tag_encobre_a_mais_estreita_abaixo_e_a_linha_ilegivel_vira_aviso()
        {
            // Builds a "peca_condicao=" line from a condition whose single rule matches family
            // names containing the given term.
            Func<string, string, string> linha = (nome, termo) => "peca_condicao=" + new CondicaoPeca
            {
                Nome = nome, TagFamiliaNome = "Tag " + nome,
                Regras = new List<RegraPeca> { new RegraPeca { Parametro = "Nome da familia", Operador = "contem", Valor = termo } }
            }.Serializar();
            // Four lines: a valid "Ralo", a truncated value, a valid "Ralo seco", and the line
            // from LinhaDaMarca.
            var lidas = CondicoesPecaFabrica.Ler(new[] { linha("Ralo", "ralo"), "peca_condicao={quebrada", linha("Ralo seco", "ralo seco"), CondicoesPecaFabrica.LinhaDaMarca() });

            Assert.Equal(new[] { "Ralo", "Ralo seco" }, lidas.Condicoes.ConvertAll(c => c.Nome));
            // Only the truncated line is reported, counted as "1 condição".
            Assert.Contains("1 condição", lidas.AvisoTela);
            // With "Ralo" (contains "ralo") first, the narrower "Ralo seco" at index 1 is covered
            // by index 0; after reversing, nothing above it covers it, giving -1.
            Assert.Equal(0, CondicoesPecaFabrica.EncobertaPor(lidas.Condicoes, 1));
            lidas.Condicoes.Reverse();
            Assert.Equal(-1, CondicoesPecaFabrica.EncobertaPor(lidas.Condicoes, 1));
        }
    }
}
