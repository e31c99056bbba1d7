using System.Linq;
using Artemis.BackEnd.Detalhamento.Cotas;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Xunit;

namespace Artemis.Tests.Backend
{
    public class MotorCotasTests
    {
        private const double CM = 30.48;

        [Fact]
        public void Planta_sem_paredes_cota_os_dois_tubos_paralelos_entre_si_numa_cadeia()
        {
            var doc = new Document();
            var v = doc.Adicionar(new ViewPlan { Name = "Terreo", ViewType = ViewType.FloorPlan, Scale = 50 });
            Pipe Tubo(double x) => doc.Adicionar(new Pipe { Diameter = 0.1, Location = new LocationCurve { Curve = Line.CreateBound(new XYZ(x, 0, 1), new XYZ(x, 10, 1)) } });
            var t1 = Tubo(0); var t2 = Tubo(2);

            CenaCotas cena = ConversorCenaRevit.Converter(CotasDoLote.Cena(doc, v, out string como).Arvore);
            ResultadoCotas res = MotorCotas.Resolver(cena, default, 100);

            var cota = Assert.Single(res.Cotas);
            Assert.Equal("x", cota.Eixo);
            Assert.Null(cota.Base);
            Assert.Equal(new[] { t1.Id.Value.ToString(), t2.Id.Value.ToString() }, cota.Pontos.Select(p => p.ElemId));
            Assert.All(cota.Pontos, p => Assert.Equal("eixo_tubo", p.Tipo));
            // A linha atravessa os dois tubos no meio do trecho comum, com o texto entre eles.
            Assert.Equal(5 * CM, cota.LinhaPCm, 1);
            var texto = Assert.Single(cota.Textos);
            Assert.Equal("61", texto.Valor);
            Assert.Equal(1 * CM, texto.CentroCm, 1);
            Assert.Equal(2, res.Pontos);
        }
    }
}
