/*
 * Tests the pipe-colouring action against an in-memory Revit document. The test builds piping
 * system types, a plan view, a sheet and pipes tied to their system through the piping-system
 * parameter. It lists the target views and the systems, then passes those same lists straight into
 * Aplicar, so the TemplateItem and SistemaCor objects flow from listing to applying. The second
 * run reuses them after editing one colour. A second test passes a view id that is not in the
 * document and expects only a warning.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using DetalhamentoArtemis.Colorizar;
using Xunit;

namespace Artemis.Tests.LoginSuporte
{
    public class ColorizarTests
    {
        /// <summary>
        /// Creates a pipe-category element and sets its piping-system-type parameter to the given
        /// system's id, the value the per-system filters are checked against below.
        /// </summary>
        private static Element _Tubo(Document doc, PipingSystemType sistema)
        {
            var tubo = doc.Adicionar(new Element { Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeCurves) });
            tubo.DefinirParametro("Tipo de sistema", StorageType.ElementId, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).Set(sistema.Id);
            return tubo;
        }

        [Fact]
        public void Cada_tubo_fica_com_a_cor_do_seu_sistema()
        {
            var doc = new Document();
            var fria = doc.Adicionar(new PipingSystemType { Name = "Água Fria" });
            var esgoto = doc.Adicionar(new PipingSystemType { Name = "Esgoto" });
            var vista = doc.Adicionar(new ViewPlan { Name = "Térreo" });
            doc.Adicionar(new ViewSheet { Name = "Prancha" });
            // Three pipes, two of them on the same system, so one filter must cover more than one
            // pipe; the dictionary is keyed by the pipe elements themselves.
            var tubos = new Dictionary<Element, PipingSystemType> { [_Tubo(doc, fria)] = fria, [_Tubo(doc, esgoto)] = esgoto, [_Tubo(doc, fria)] = fria };

            List<TemplateItem> alvos = ColorizarAction.ListarTemplates(doc);
            List<SistemaCor> sistemas = ColorizarAction.ListarSistemas(doc);
            // Only the plan view is expected as a target; the sheet added above is left out.
            Assert.Equal(new[] { "Térreo" }, alvos.Select(a => a.Nome));
            Assert.Equal(new[] { "Água Fria", "Esgoto" }, sistemas.Select(s => s.Nome));
            // The two systems must start with different colours, or the per-pipe colour check
            // below could pass by chance.
            Assert.NotEqual(sistemas[0].HexFormatado(), sistemas[1].HexFormatado());

            ResumoColorizacao r = ColorizarAction.Aplicar(doc, alvos, sistemas);
            // First run: one view affected, two systems applied, two new filters.
            Assert.Equal((1, 2, 2), (r.TemplatesAfetados, r.SistemasAplicados, r.FiltrosCriados));

            foreach (var (tubo, sistema) in tubos)
            {
                // Each pipe must fall under exactly one of the view's filters, and that filter's
                // projection line colour must equal its system's R, G and B.
                var filtros = vista.GetFilters().Select(id => (ParameterFilterElement)doc.GetElement(id)).Where(f => f.Abrange(tubo)).ToList();
                Assert.Single(filtros);
                Color cor = vista.GetFilterOverrides(filtros[0].Id).ProjectionLineColor;
                SistemaCor esperado = sistemas.Single(s => s.SistemaId == sistema.Id);
                Assert.Equal((esperado.R, esperado.G, esperado.B), (cor.Red, cor.Green, cor.Blue));
            }

            // De novo, com outra cor: os filtros são os mesmos, só a cor muda.
            sistemas[1].R = 1; sistemas[1].G = 2; sistemas[1].B = 3;
            // Re-applying after changing the second system's colour creates no filter and the view
            // still has two, so existing filters are reused.
            r = ColorizarAction.Aplicar(doc, alvos, sistemas);
            Assert.Equal(0, r.FiltrosCriados);
            Assert.Equal(2, vista.GetFilters().Count);
        }

        [Fact]
        public void Vista_que_nao_existe_vira_aviso_e_nada_e_criado()
        {
            var doc = new Document();
            doc.Adicionar(new PipingSystemType { Name = "Água Fria" });
            // Id 123 is never added to the document, so Aplicar cannot find the view.
            var alvos = new List<TemplateItem> { new TemplateItem { Id = new ElementId(123L), Nome = "Sumiu" } };

            ResumoColorizacao r = ColorizarAction.Aplicar(doc, alvos, ColorizarAction.ListarSistemas(doc));

            Assert.Single(r.Avisos);
            Assert.Equal(0, r.FiltrosCriados);
            // Besides one warning and a zero count, the document must hold no filter element at
            // all.
            Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)));
        }
    }
}
