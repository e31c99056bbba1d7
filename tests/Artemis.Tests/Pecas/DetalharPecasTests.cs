using System;
using System.Collections.Generic;
using System.Linq;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace Artemis.Tests.Pecas
{
    // "Detalhar Peças Hidrossanitárias" numa planta do documento em memória: duas peças a tagear,
    // uma já tagueada e uma nota de texto ao lado de uma delas.
    [Collection("Sessao")]
    public class DetalharPecasTests
    {
        private static FamilyInstance _Peca(Document doc, FamilySymbol tipo, Level nivel, double x, double y)
        {
            var peca = doc.Adicionar(new FamilyInstance
            {
                Symbol = tipo, Category = Category.GetCategory(doc, BuiltInCategory.OST_PlumbingFixtures), LevelId = nivel.Id,
                Location = new LocationPoint { Point = new XYZ(x, y, 0) },
                Caixa = new BoundingBoxXYZ { Min = new XYZ(x - 0.5, y - 0.5, 0), Max = new XYZ(x + 0.5, y + 0.5, 1) }
            });
            return peca;
        }

        [Fact]
        public void Tagueia_as_pecas_com_a_familia_escolhida_fora_dos_obstaculos_e_pula_a_ja_tagueada()
        {
            string nome = "Pecas " + Guid.NewGuid().ToString("N");   // a memoria de reaplicacao e por arquivo e vista
            var doc = new Document { Title = nome, PathName = nome + ".rvt" };
            var terreo = doc.Adicionar(new Level { Name = "Térreo", Elevation = 0 });
            var planta = doc.Adicionar(new ViewPlan { Name = "Térreo Hidráulico", Scale = 50 });
            doc.ActiveView = planta;
            var famTag = doc.Adicionar(new Family { Name = "Tag Peca", FamilyCategory = Category.GetCategory(doc, BuiltInCategory.OST_PlumbingFixtureTags) });
            var outro = doc.Adicionar(new FamilySymbol { Name = "Outro", Family = famTag, Category = famTag.FamilyCategory });
            var padrao = doc.Adicionar(new FamilySymbol { Name = "Padrao", Family = famTag, Category = famTag.FamilyCategory });
            var famPeca = doc.Adicionar(new Family { Name = "Lavatorio" });
            var tipoPeca = doc.Adicionar(new FamilySymbol { Name = "Lavatorio 50", Family = famPeca });
            var a = _Peca(doc, tipoPeca, terreo, 0, 0);
            var b = _Peca(doc, tipoPeca, terreo, 20, 0);
            var jaTagueada = _Peca(doc, tipoPeca, terreo, 0, 20);
            IndependentTag existente;
            TextNote nota;
            using (var t = new Transaction(doc, "preparo"))
            {
                t.Start();
                existente = IndependentTag.Create(doc, padrao.Id, planta.Id, new Reference(jaTagueada), false, TagOrientation.Horizontal, new XYZ(0, 21, 0));
                // A nota ocupa o lugar de cima da peca a, onde a tag iria sem ela.
                nota = TextNote.Create(doc, planta.Id, new XYZ(0, 2.5, 0), "NOTA", ElementId.InvalidElementId);
                nota.Caixa = new BoundingBoxXYZ { Min = new XYZ(-4, 0.6, 0), Max = new XYZ(4, 4.5, 0) };
                t.Commit();
            }
            var dados = new ExternalCommandData { Application = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) } };
            ArtemisConfig.GravarChaves(new Dictionary<string, string> { ["selfam_peca"] = "Tag Peca", ["seltipo_peca"] = "Padrao" });
            try
            {
                // O passe na vista, sem o aviso de fim do escopo de escrita (janela WPF).
                Assert.Equal(Result.Succeeded, new DetalharPecasHidrossanitarias.Detalhamento().ExecutarNaVista(dados.Application.ActiveUIDocument));
                var novas = doc.Elementos.OfType<IndependentTag>().Where(x => x.Id != existente.Id).ToList();
                Assert.Equal(new[] { a.Id, b.Id }.OrderBy(i => i.Value), novas.SelectMany(x => x.GetTaggedLocalElementIds()).OrderBy(i => i.Value));
                Assert.All(novas, x => Assert.Equal(padrao.Id, x.GetTypeId()));
                // Sem medida da tag, o motor reserva 40 x 18 mm de folha: a 1:50, 2 x 0,9 m em volta da cabeca.
                var tagA = novas.Single(x => x.GetTaggedLocalElementIds().Contains(a.Id));
                double meiaU = 0.020 * 50 / 0.3048, meiaV = 0.009 * 50 / 0.3048;
                XYZ c = tagA.TagHeadPosition, min = nota.Caixa.Min, max = nota.Caixa.Max;
                bool sobre = c.X - meiaU < max.X && c.X + meiaU > min.X && c.Y - meiaV < max.Y && c.Y + meiaV > min.Y;
                Assert.False(sobre, "tag da peca a sobre a nota, cabeca em " + c);
            }
            finally
            {
                ArtemisConfig.GravarChaves(new Dictionary<string, string> { ["selfam_peca"] = null, ["seltipo_peca"] = null });
            }
        }
    }
}
