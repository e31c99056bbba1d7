/*
 * Runs the dimension step directly on an in-memory floor plan that holds two parallel pipes. It
 * checks that exactly one native dimension is created in that view and that it measures the
 * spacing between the pipes.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Xunit;

namespace Artemis.Tests.Cotas
{
    public class DetalharCotasTests
    {
        [Fact]
        public void Rodar_na_planta_lanca_a_cota_nativa_entre_os_dois_tubos()
        {
            var doc = new Document();
            var v = doc.Adicionar(new ViewPlan { Name = "Terreo", ViewType = ViewType.FloorPlan, Scale = 50 });
            Pipe Tubo(double x) => doc.Adicionar(new Pipe { Diameter = 0.1, Location = new LocationCurve { Curve = Line.CreateBound(new XYZ(x, 0, 1), new XYZ(x, 10, 1)) } });
            // Both pipes run along y at z 1 with their axes 2 feet apart in x, and that spacing is
            // the value the dimension must report.
            Tubo(0); Tubo(2);

            // Cena, motor, densidade, adaptador e lancamento: o caminho da etapa 05.6 sem o comando.
            string resumo = DetalharCotas.Detalhamento.Rodar(doc, v);

            // The summary is matched as literal text, so rewording it breaks this assertion.
            Assert.Contains("motor 1 cotas / 2 pontos; Revit 1 criadas, 0 falharam", resumo);
            var cota = Assert.Single(doc.Elementos.OfType<Dimension>());
            Assert.Equal(v.Id, cota.OwnerViewId);
            Assert.Equal(2, cota.Value.Value, 3);
        }
    }
}
