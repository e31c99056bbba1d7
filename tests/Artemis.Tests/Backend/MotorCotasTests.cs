using System.Collections.Generic;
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

        [Fact]
        public void Corte_cota_do_nivel_abaixo_e_a_preferencia_isolada_da_uma_cota_por_ponto()
        {
            var doc = new Document();
            var recorte = Transform.Identity; recorte.BasisY = XYZ.BasisZ; recorte.BasisZ = -XYZ.BasisY;
            var v = doc.Adicionar(new ViewSection { Name = "Corte A", ViewType = ViewType.Section, RightDirection = XYZ.BasisX, UpDirection = XYZ.BasisZ, ViewDirection = -XYZ.BasisY,
                CropBoxActive = true, CropBox = new BoundingBoxXYZ { Min = new XYZ(-5, -2, 0), Max = new XYZ(20, 15, 5), Transform = recorte } });
            doc.Adicionar(new Level { Name = "Terreo", Elevation = 0 });
            doc.Adicionar(new Level { Name = "Superior", Elevation = 10 });
            Pipe Tubo(double x, double z) => doc.Adicionar(new Pipe { Diameter = 0.1, Location = new LocationCurve { Curve = Line.CreateBound(new XYZ(x, -3, z), new XYZ(x, 3, z)) } });
            // Os pontos ficam mais perto do Superior, mas a cota sobe do nivel abaixo deles.
            Tubo(3, 9); Tubo(8, 9.5);
            var arvore = CotasDoLote.Cena(doc, v, out string como).Arvore;

            // Agrupada (padrao): uma cadeia no nivel logo abaixo do ponto mais baixo, a que mede os dois.
            var cadeia = Assert.Single(MotorCotas.Resolver(ConversorCenaRevit.Converter(arvore), default, 100).Cotas);
            Assert.Equal("y", cadeia.Eixo);
            Assert.Equal("nivel", cadeia.Base.Tipo);
            Assert.Equal(0, cadeia.Base.ACm, 1);
            Assert.Equal(new[] { "274", "15" }, cadeia.Textos.Select(t => t.Valor));

            // Isolada: cada ponto na sua cota, as duas do mesmo nivel.
            CenaCotas cena = ConversorCenaRevit.Converter(arvore);
            cena.SobreporCategorias = new Dictionary<string, object> { ["tubos"] = new Dictionary<string, object> { ["preferencia"] = "isolada" } };
            ResultadoCotas res = MotorCotas.Resolver(cena, default, 100);
            Assert.Equal(2, res.Cotas.Count);
            Assert.All(res.Cotas, c => Assert.Equal("Terreo", c.Base.ElemId));
            Assert.Equal(new[] { "274", "290" }, res.Cotas.Select(c => Assert.Single(c.Textos).Valor));
        }
    }
}
