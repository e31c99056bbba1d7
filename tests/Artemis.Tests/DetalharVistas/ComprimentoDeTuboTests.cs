/*
 * Runs the pipe-length tagging command on a 1:50 plan with one long pipe and one short pipe. It
 * checks that only the long pipe gets a tag, of the configured type, placed above its midpoint,
 * and that a second run adds nothing. The comprimento_familia and comprimento_tipos keys are
 * written before the run and cleared in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Xunit;

namespace Artemis.Tests.DetalharVistas
{
    // A etapa "Comprimento de Tubo" dos detalhadores por vista, numa planta do documento em memória.
    [Collection("Sessao")]
    public class ComprimentoDeTuboTests
    {
        [Fact]
        public void Marca_o_meio_dos_tubos_longos_acima_do_eixo_e_nao_repete()
        {
            var doc = new Document { Title = "Comprimento " + Guid.NewGuid().ToString("N") };   // a foto da vista e por documento
            var terreo = doc.Adicionar(new Level { Name = "Térreo", Elevation = 0 });
            var planta = doc.Adicionar(new ViewPlan { Name = "Térreo Hidráulico", Scale = 50 });
            doc.ActiveView = planta;
            var familia = doc.Adicionar(new Family { Name = "Tag Comprimento" });
            // The family has two types. Only Padrao is named in comprimento_tipos, so Outro must
            // not be picked.
            foreach (string tipo in new[] { "Outro", "Padrao" })
                doc.Adicionar(new FamilySymbol { Name = tipo, Family = familia, Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeTags) });
            Pipe longo, curto;
            using (var t = new Transaction(doc, "tubos"))
            {
                t.Start();
                // A 10 ft pipe along x at height 1, with its midpoint at (5,0,1).
                longo = Pipe.Create(doc, ElementId.InvalidElementId, ElementId.InvalidElementId, terreo.Id, new XYZ(0, 0, 1), new XYZ(10, 0, 1));
                curto = Pipe.Create(doc, ElementId.InvalidElementId, ElementId.InvalidElementId, terreo.Id, new XYZ(0, 5, 1), new XYZ(0.5, 5, 1));   // 15 cm: 3 mm no papel a 1:50
                t.Commit();
            }
            var dados = new ExternalCommandData { Application = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) } };
            ArtemisConfig.GravarChaves(new Dictionary<string, string> { ["comprimento_familia"] = "Tag Comprimento", ["comprimento_tipos"] = "Padrao" });
            try
            {
                string msg = "";
                Assert.Equal(Result.Succeeded, new DetalharComprimentoDeTubo.Detalhamento().Execute(dados, ref msg, new ElementSet()));
                // Single also shows that the short pipe got no tag.
                var tag = doc.Elementos.OfType<IndependentTag>().Single();
                Assert.Equal(longo.Id, tag.GetTaggedLocalElementIds().Single());
                Assert.Equal("Padrao", doc.GetElement(tag.GetTypeId()).Name);
                Assert.Equal(planta.Id, tag.OwnerViewId);
                // 3 mm no papel a 1:50 = 150 mm acima do meio do tubo.
                Assert.True(tag.TagHeadPosition.IsAlmostEqualTo(new XYZ(5, 0.15 / 0.3048, 1)), tag.TagHeadPosition.ToString());

                // A fresh command instance on the same document finds the existing tag.
                // TagsInseridas is 0 and the tag count stays at one.
                var segunda = new DetalharComprimentoDeTubo.Detalhamento();
                Assert.Equal(Result.Succeeded, segunda.Execute(dados, ref msg, new ElementSet()));
                Assert.Equal(0, segunda.TagsInseridas);
                Assert.Single(doc.Elementos.OfType<IndependentTag>());
            }
            finally
            {
                ArtemisConfig.GravarChaves(new Dictionary<string, string> { ["comprimento_familia"] = null, ["comprimento_tipos"] = null });
            }
        }
    }
}
