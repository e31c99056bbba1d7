/*
 * Tests engine pieces of the sheet tool that work on plain data or the in-memory document: naming
 * rules for views, the layout store on disk, the marks a child view leaves on its parent's image,
 * straight-stroke detection in a title-block image, and schedule previews. The layout test points
 * storage at a fresh folder through the ARTEMIS_CP_LAYOUTS environment variable and clears it
 * afterwards, so that process-wide setting is shared with anything else that reads it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CriarPranchasEngine;
using Xunit;

namespace Artemis.Tests.CriarPranchas
{
    public class RegrasELayoutsTests
    {
        /// <summary>
        /// Every view gets sheet key A, so all numbers are checked against a single sheet.
        /// </summary>
        static VistaDaRegra _Vista(long id, string tipo, string sigla) => new VistaDaRegra { VistaId = id, Chave = "A", Tipo = tipo, Sigla = sigla, Nome = "V" + id };

        [Fact]
        public void MotorDeRegras_SiglaPulaONumeroJaUsadoNaFolhaEVistaSemRegraFicaComoEstava()
        {
            // This section rule is the fixed text C followed by a counter starting at 1, which
            // yields C1, C2 and so on.
            var corte = new RegraDePadrao { Tipo = RegraDePadrao.CORTE, Inicio = 1 };
            corte.Blocos.Add(new BlocoDePadrao { Texto = "C" });
            corte.Blocos.Add(new BlocoDePadrao { Numero = true });
            var r = MotorDeRegras.Siglas(new List<RegraDePadrao> { corte },
                new[] { _Vista(1, RegraDePadrao.CORTE, ""), _Vista(2, RegraDePadrao.PLANTA, "C1"), _Vista(3, RegraDePadrao.CORTE, "") });
            var porId = r.ToDictionary(x => x.Vista.VistaId);
            Assert.Equal("C2", porId[1].Depois);          // C1 já é da planta desta folha
            Assert.Equal("C3", porId[3].Depois);
            // The plan has no matching rule, so Casou is false and its sigla stays C1.
            Assert.False(porId[2].Casou);
            Assert.Equal("C1", porId[2].Depois);
            // a lista de regras volta igual do texto salvo
            var lida = RegraDePadrao.LerLista(RegraDePadrao.SerializarLista(new[] { corte })).Single();
            Assert.Equal(RegraDePadrao.CORTE, lida.Tipo);
            // The summary writes the blocks back as a pattern, keeping text as is and turning the
            // counter into {n}.
            Assert.Equal("C{n}", lida.ResumoDoResultado());
        }

        [Fact]
        public void ArmazemDeLayouts_GravaListaECarregaOLayoutComAsZonas()
        {
            string pasta = Path.Combine(Path.GetTempPath(), "artemis_layouts_" + Guid.NewGuid().ToString("N"));
            // Layouts are saved to a folder created for this run and deleted in the finally block.
            Environment.SetEnvironmentVariable("ARTEMIS_CP_LAYOUTS", pasta);
            try
            {
                var t = new LayoutTemplate { Id = "meu1", Name = "Planta + cortes", SheetSizeName = "A1", LarguraMm = 841, AlturaMm = 594, Orientacao = "Paisagem" };
                // Two zones sit side by side, covering 0 to 70 % and 70 to 100 % of the width,
                // both at full height.
                t.Regions.Add(new LayoutRegion { Id = "z1", Name = "Planta", RegionType = "planta", XPercent = 0, YPercent = 0, WidthPercent = 70, HeightPercent = 100 });
                t.Regions.Add(new LayoutRegion { Id = "z2", Name = "Cortes", RegionType = "corte", XPercent = 70, YPercent = 0, WidthPercent = 30, HeightPercent = 100 });
                Assert.NotNull(ArmazemDeLayouts.Salvar(t));

                var lido = ArmazemDeLayouts.CarregarTodos().Single(x => x.Id == "meu1");
                Assert.Equal("Planta + cortes", lido.Name);
                Assert.Equal(new[] { "planta", "corte" }, lido.Regions.Select(r => r.RegionType));
                // Percentages must survive the save and load round trip to three decimal places.
                Assert.Equal(70, lido.Regions[1].XPercent, 3);
                // o gerenciador da janela lista o layout gravado junto com os de fábrica, como não embutido
                var m = new LayoutManager();
                Assert.Contains(m.Templates, x => x.Id == "meu1" && !x.IsBuiltIn);
                // Excluir must report true, and the next load must no longer list the layout.
                Assert.True(ArmazemDeLayouts.Excluir("meu1"));
                Assert.DoesNotContain(ArmazemDeLayouts.CarregarTodos(), x => x.Id == "meu1");
            }
            finally
            {
                Environment.SetEnvironmentVariable("ARTEMIS_CP_LAYOUTS", null);
                // Cleanup ignores failures so that a leftover folder cannot fail the test.
                try { Directory.Delete(pasta, true); } catch { }
            }
        }

        [Fact]
        public void MarcaDeAssociada_CorteViraLinhaChamadaViraRetanguloEForaNaoMarca()
        {
            // a mãe: uma planta com recorte de 0..20 x 0..10 pés, eixos do mundo
            var mae = new GeoVista { RecorteOrigem = new double[] { 0, 0, 0 }, RecorteX = new double[] { 1, 0, 0 }, RecorteY = new double[] { 0, 1, 0 },
                RecorteMin = new double[] { 0, 0 }, RecorteMax = new double[] { 20, 10 } };
            var corte = new GeoVista { LinhaA = new double[] { 5, 5, 3 }, LinhaB = new double[] { 15, 5, 3 } };
            var m = MarcaDeAssociada.Calcular(mae, corte);
            Assert.Equal(TipoMarca.Linha, m.Tipo);
            // Marks are fractions of the parent crop: x 5 and 15 over a width of 20 give 0.25 and
            // 0.75, and y 5 over a height of 10 gives 0.5.
            Assert.Equal(0.25, m.X0, 6); Assert.Equal(0.75, m.X1, 6);
            Assert.Equal(0.5, m.Y0, 6);                     // y da imagem cresce para baixo
            // Corners (0,8) and (4,10) give x1 = 4/20 = 0.2, and because image y is flipped, y 10
            // maps to 0 and y 8 maps to (10-8)/10 = 0.2.
            var chamada = new GeoVista { Cantos = new List<double[]> { new double[] { 0, 8, 0 }, new double[] { 4, 10, 0 } } };
            m = MarcaDeAssociada.Calcular(mae, chamada);
            Assert.Equal(TipoMarca.Retangulo, m.Tipo);
            Assert.Equal(0, m.Y0, 6); Assert.Equal(0.2, m.Y1, 6); Assert.Equal(0.2, m.X1, 6);
            var longe = new GeoVista { Cantos = new List<double[]> { new double[] { 50, 50, 0 }, new double[] { 60, 60, 0 } } };
            // A callout entirely outside the crop leaves no mark.
            Assert.Equal(TipoMarca.Nenhuma, MarcaDeAssociada.Calcular(mae, longe).Tipo);
            // A parent with no crop data also yields no mark.
            Assert.Equal(TipoMarca.Nenhuma, MarcaDeAssociada.Calcular(new GeoVista(), corte).Tipo);
        }

        [Fact]
        public void DetectorDeEncaixes_AchaOsTracosRetosDaImagemEmMmDoCantoDeBaixo()
        {
            // The image is 100 x 50 pixels at 4 bytes per pixel, filled white with full alpha
            // before the strokes are drawn.
            int w = 100, h = 50, stride = w * 4;
            var px = new byte[stride * h];
            for (int i = 0; i < px.Length; i += 4) { px[i] = px[i + 1] = px[i + 2] = 255; px[i + 3] = 255; }
            void Escuro(int x, int y) { int i = y * stride + x * 4; px[i] = px[i + 1] = px[i + 2] = 0; }
            for (int x = 10; x < 90; x++) Escuro(x, 40);     // traço horizontal, a 10 px do fundo
            for (int y = 5; y < 45; y++) Escuro(70, y);      // traço vertical
            for (int x = 0; x < 5; x++) Escuro(x, 2);        // risco curto: não é encaixe
            // The image covers a 1000 x 500 mm sheet, so each pixel is 10 mm, and 77 is passed
            // through as the title-block type id.
            var enc = DetectorDeEncaixes.Detectar(px, w, h, stride, 1000, 500, 77);
            Assert.Equal(77, enc.TipoCarimboId);
            // The 5-pixel scratch is too short to count, so only the two long strokes are found.
            Assert.Equal(2, enc.Linhas.Count);
            var hz = enc.Linhas.Single(l => Math.Abs(l.Y0 - l.Y1) < 1e-9);
            // Pixels 10 to 89 span 100 to 900 mm, and row 40 of 50 lies 10 rows above the bottom
            // edge, giving y = 100 mm.
            Assert.Equal(100, hz.X0, 6); Assert.Equal(900, hz.X1, 6); Assert.Equal(100, hz.Y0, 6);
            var vt = enc.Linhas.Single(l => Math.Abs(l.X0 - l.X1) < 1e-9);
            // Column 70 at 10 mm per pixel gives x = 700 mm.
            Assert.Equal(700, vt.X0, 6);
            Assert.All(enc.Linhas, l => Assert.Equal("imagem", l.Origem));
        }

        [Fact]
        public void PreviaDeTabela_LeOCabecalhoEAsLinhasDaTabelaSemImagem()
        {
            var doc = new Autodesk.Revit.DB.Document();
            var vs = doc.Adicionar(new Autodesk.Revit.DB.ViewSchedule { Name = "Lista de tubos" });
            var td = vs.GetTableData();
            // The sections are filled directly: one header row and two body rows, each with two
            // columns.
            var cab = td.GetSectionData(Autodesk.Revit.DB.SectionType.Header);
            var corpo = td.GetSectionData(Autodesk.Revit.DB.SectionType.Body);
            cab.Larguras.AddRange(new[] { 0.1, 0.1 }); cab.Celulas.Add(new[] { "Diâmetro", "Comprimento" });
            corpo.Larguras.AddRange(new[] { 0.1, 0.1 });
            corpo.Celulas.Add(new[] { "25 mm", "12,5" }); corpo.Celulas.Add(new[] { "32 mm", "4,0" });
            var t = PreviaDeTabela.Ler(doc, vs.Id, out string motivo);
            // On success the reason stays null.
            Assert.Null(motivo);
            Assert.Equal("Lista de tubos", t.Titulo);
            Assert.Equal(new[] { "Diâmetro", "Comprimento" }, t.Cabecalho.Single());
            Assert.Equal(2, t.TotalLinhas); Assert.Equal(2, t.TotalColunas);
            Assert.Equal("32 mm", t.Linhas[1][0]);
            // o texto guardado no armazém volta igual
            Assert.Equal("4,0", TabelaPrevia.Ler(t.Serializar()).Linhas[1][1]);
            // An invalid id returns null along with a reason text, and does not throw.
            Assert.Null(PreviaDeTabela.Ler(doc, Autodesk.Revit.DB.ElementId.InvalidElementId, out motivo));
            Assert.Equal("tabela não encontrada", motivo);
        }
    }
}
