/*
 * Exercises two Revisar helpers. AplicadorLimites writes one crop edge of a plan view, or refuses
 * the request with a message. ConfigTemporaria builds the temporary config lines for a batch from
 * the preference lines. Aplicar returns null on success and a message string on failure, so each
 * call is checked by its return value and by the crop box left afterwards.
 */
using System.Collections.Generic;
using Artemis.FrontEnd.DetalharVistasFE;
using Autodesk.Revit.DB;
using CriarVistas;
using Xunit;

namespace Artemis.Tests.CriarVistas
{
    // Revisar: o editor de limites grava o recorte pedido; "Utilizar uma vez" monta o cfg temporário do lote.
    public class LimitesEConfigTests
    {
        [Fact]
        public void Editor_grava_o_lado_pedido_e_recusa_recorte_menor_que_1cm_ou_poligonal()
        {
            var doc = new Document();
            var planta = doc.Adicionar(new ViewPlan { Name = "Bloco A", CropBoxActive = true,
                CropBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, -1), Max = new XYZ(10, 8, 1) } });

            // Only the right edge moves, from 10 to 12, and the left edge stays at 0. relidos
            // gives the edge as read back after the write.
            Assert.Null(AplicadorLimites.Aplicar(doc, planta, ModoEditor.PlantaRecorte,
                new Dictionary<string, double> { ["rec:Direita"] = 12 }, "ajustar", out IDictionary<string, double> relidos));
            Assert.Equal(12, planta.CropBox.Max.X, 9);
            Assert.Equal(0, planta.CropBox.Min.X, 9);
            Assert.Equal(12, relidos["rec:Direita"], 9);

            // A left edge of 11.995 against a right edge of 12 would leave a width of 0.005, under
            // 1 cm. The call fails and the crop box is unchanged.
            Assert.Contains("1 cm", AplicadorLimites.Aplicar(doc, planta, ModoEditor.PlantaRecorte,
                new Dictionary<string, double> { ["rec:Esquerda"] = 11.995 }, "ajustar", out _));
            Assert.Equal(0, planta.CropBox.Min.X, 9);
            // Using the Corte mode on a plan view returns the message that the view type changed.
            Assert.StartsWith("o tipo da vista mudou", AplicadorLimites.Aplicar(doc, planta, ModoEditor.Corte,
                new Dictionary<string, double> { ["rec:Direita"] = 11 }, "ajustar", out _));

            // Setting a crop shape from a curve loop makes the crop count as non-rectangular,
            // which Aplicar refuses.
            planta.GetCropRegionShapeManager().SetCropShape(CurveLoop.Create(new List<Curve>()));
            Assert.Equal("recorte nao retangular", AplicadorLimites.Aplicar(doc, planta, ModoEditor.PlantaRecorte,
                new Dictionary<string, double> { ["rec:Direita"] = 11 }, "ajustar", out _));
        }

        [Fact]
        public void Cfg_temporario_troca_as_chaves_do_override_tira_as_removidas_e_substitui_os_blocos_multivalor()
        {
            // "Escala" is replaced through the lower-case override key and written as
            // "escala=100". "cor" is dropped because COR is in the removal list. Both Load.familia
            // lines give way to the single new block. The comment line and the untouched tag_tubo
            // key stay first.
            var linhas = ConfigTemporaria.MontarLinhasTemporarias(
                new List<string> { "# prefs", "Escala = 50", "tag_tubo=A", "Load.familia=custom", "Load.familia=outra", "cor=azul" },
                new Dictionary<string, string> { ["escala"] = "100" },
                new List<string> { "Load.familia=A,B" },
                new List<string> { "COR" });
            Assert.Equal(new List<string> { "# prefs", "tag_tubo=A", "escala=100", "Load.familia=A,B" }, linhas);
        }
    }
}
