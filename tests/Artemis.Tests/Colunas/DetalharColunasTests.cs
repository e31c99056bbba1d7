using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Xunit;

namespace Artemis.Tests.Colunas
{
    // O comando Detalhar Colunas numa planta do documento em memória com duas prumadas.
    [Collection("Sessao")]
    public class DetalharColunasTests
    {
        [Fact]
        public void Tagueia_as_duas_colunas_e_as_nomeia_pela_regra()
        {
            var doc = new Document { Title = "Colunas " + Guid.NewGuid().ToString("N") };
            doc.Adicionar(new Level { Name = "Térreo", Elevation = 0 });
            var planta = doc.Adicionar(new ViewPlan { Name = "Térreo Hidráulico", ViewType = ViewType.FloorPlan, Scale = 50 });
            doc.ActiveView = planta;
            // A família padrão de tag de coluna, com os tipos Sobe/Desce de esgoto (a disciplina padrão).
            var famTag = doc.Adicionar(new Family { Name = "RaltaTix - Tag Coluna", FamilyCategory = Category.GetCategory(doc, BuiltInCategory.OST_PipeTags) });
            foreach (string tipo in new[] { "Coluna - Esgoto - Sobe", "Coluna - Esgoto - Desce" })
                doc.Adicionar(new FamilySymbol { Name = tipo, Family = famTag, Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeTags) });
            // Duas prumadas que atravessam a planta, cada uma com o parâmetro de texto "Coluna" que recebe o nome.
            Pipe Coluna(double x)
            {
                var p = doc.Adicionar(new Pipe { Diameter = 0.1, Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeCurves),
                    Location = new LocationCurve { Curve = Line.CreateBound(new XYZ(x, 0, -2), new XYZ(x, 0, 12)) } });
                p.DefinirParametro("Coluna", StorageType.String);
                return p;
            }
            var a = Coluna(0); var b = Coluna(20);

            var dados = new ExternalCommandData { Application = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) } };
            string msg = "";
            var cmd = new DetalharColunas.Detalhamento();
            Assert.Equal(Result.Succeeded, cmd.Execute(dados, ref msg, new ElementSet()));

            Assert.Equal(2, cmd.TagsInseridas);
            var tags = doc.Elementos.OfType<IndependentTag>().ToList();
            Assert.Equal(new[] { a.Id, b.Id }, tags.SelectMany(t => t.GetTaggedLocalElementIds()).OrderBy(id => id.Value));
            Assert.All(tags, t => Assert.Equal(planta.Id, t.OwnerViewId));
            // Sem regra que case, as duas caem na sigla de resto "G", numeradas com dois dígitos na ordem.
            Assert.Equal("G01", a.LookupParameter("Coluna").AsString());
            Assert.Equal("G02", b.LookupParameter("Coluna").AsString());
        }
    }
}
