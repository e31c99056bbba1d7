/*
 * Runs the flow-direction command on a plan with three pipes. It checks that each horizontal pipe
 * gets one arrow tag at its midpoint, typed by flow direction, and that a second run adds none.
 * The family and its two types come from the fluxo_familia and fluxo_tipos config keys, which are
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

namespace Artemis.Tests.DetalharEq
{
    // A etapa "Sentido de Fluxo": flechas no meio dos tubos horizontais, no sentido resolvido.
    [Collection("Sessao")]
    public class SentidoDeFluxoTests
    {
        [Fact]
        public void Poe_a_flecha_no_meio_dos_tubos_horizontais_no_sentido_resolvido()
        {
            var doc = new Document { Title = "Fluxo " + Guid.NewGuid().ToString("N") };
            var terreo = doc.Adicionar(new Level { Name = "Térreo", Elevation = 0 });
            var planta = doc.Adicionar(new ViewPlan { Name = "Térreo Hidráulico", Scale = 50 });
            doc.ActiveView = planta;
            var familia = doc.Adicionar(new Family { Name = "Tag Fluxo" });
            // Both arrow types belong to Tag Fluxo in the pipe-tags category. tipos[0] is Direita
            // and tipos[1] is Esquerda.
            var tipos = new[] { "Direita", "Esquerda" }.Select(t => doc.Adicionar(new FamilySymbol { Name = t, Family = familia,
                Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeTags) })).ToList();
            var aguaFria = doc.Adicionar(new PipingSystemType { Name = "Água Fria" });
            var recalque = doc.Adicionar(new PipingSystemType { Name = "Recalque" });
            Pipe fria, bombeado, coluna;
            using (var t = new Transaction(doc, "tubos"))
            {
                t.Start();
                fria = Pipe.Create(doc, aguaFria.Id, ElementId.InvalidElementId, terreo.Id, new XYZ(0, 0, 1), new XYZ(10, 0, 1));
                bombeado = Pipe.Create(doc, recalque.Id, ElementId.InvalidElementId, terreo.Id, new XYZ(0, 5, 1), new XYZ(10, 5, 1));   // recalque: o fluxo vai contra o desenho
                // A vertical pipe from z 0 to z 10, which must get no tag.
                coluna = Pipe.Create(doc, aguaFria.Id, ElementId.InvalidElementId, terreo.Id, new XYZ(0, 10, 0), new XYZ(0, 10, 10));
                t.Commit();
            }
            var dados = new ExternalCommandData { Application = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) } };
            // The type names are joined with '|', Direita first.
            ArtemisConfig.GravarChaves(new Dictionary<string, string> { ["fluxo_familia"] = "Tag Fluxo", ["fluxo_tipos"] = "Direita|Esquerda" });
            try
            {
                string msg = "";
                Assert.Equal(Result.Succeeded, new DetalharSentidoDeFluxo.Detalhamento().Execute(dados, ref msg, new ElementSet()));
                // The tags are keyed by tagged pipe. Two entries show one tag on each horizontal
                // pipe and none on the column. ToDictionary would throw if one pipe had two tags.
                var tags = doc.Elementos.OfType<IndependentTag>().ToDictionary(t => t.GetTaggedLocalElementIds().Single());
                Assert.Equal(2, tags.Count);
                // Both horizontal pipes are drawn from x 0 to x 10. Água Fria gets Direita, and
                // Recalque, whose flow runs against the drawing, gets Esquerda.
                Assert.Equal(tipos[0].Id, tags[fria.Id].GetTypeId());
                Assert.Equal(tipos[1].Id, tags[bombeado.Id].GetTypeId());
                // The head sits at the midpoint (5,0,1) of the cold-water pipe, with no leader.
                Assert.True(tags[fria.Id].TagHeadPosition.IsAlmostEqualTo(new XYZ(5, 0, 1)));
                Assert.False(tags[fria.Id].HasLeader);

                Artemis.BackEnd.Detalhamento.FotoDaVista.Limpar();   // fim da vista: o lote esquece a foto; a proxima rodada relê as tags
                // After the snapshot is cleared, the rerun reads the existing tags and adds none,
                // so the count stays at 2.
                Assert.Equal(Result.Succeeded, new DetalharSentidoDeFluxo.Detalhamento().Execute(dados, ref msg, new ElementSet()));
                Assert.Equal(2, doc.Elementos.OfType<IndependentTag>().Count());
            }
            finally
            {
                ArtemisConfig.GravarChaves(new Dictionary<string, string> { ["fluxo_familia"] = null, ["fluxo_tipos"] = null });
            }
        }
    }
}
