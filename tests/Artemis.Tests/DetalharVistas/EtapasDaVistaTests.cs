/*
 * Runs two stages one after the other through OcultacaoAteOFim.RodarEtapa: the pipe tagging of
 * Detalhar Tubos, then the fixture tagging of DetalharPecasHidrossanitarias on the same view. The
 * plan holds one pipe and a fixture just below its middle, so both tags compete for the same spot.
 * The final check, that the two tag boxes in the plan do not overlap, holds only if the second
 * stage takes into account the tag the first stage has just written. ArtemisConfig carries the
 * pipe tag model together with selfam_peca and seltipo_peca, which name the fixture tag family and
 * type; all of these keys are nulled in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Xunit;

namespace Artemis.Tests.DetalharVistas
{
    // As etapas de uma vista em sequência (OcultacaoAteOFim.RodarEtapa), numa planta do documento em memória.
    [Collection("Sessao")]
    public class EtapasDaVistaTests
    {
        [Fact]
        public void A_tag_da_peca_ve_a_tag_que_a_etapa_de_tubos_acabou_de_gravar()
        {
            // The unique name also keeps the per-document view snapshot mentioned here separate
            // from the snapshots of other tests.
            string nome = "Etapas " + Guid.NewGuid().ToString("N");   // a foto da vista e por documento
            var doc = new Document { Title = nome, PathName = nome + ".rvt" };
            var terreo = doc.Adicionar(new Level { Name = "Térreo", Elevation = 0 });
            var planta = doc.Adicionar(new ViewPlan { Name = "Térreo Hidráulico", Scale = 75 });
            doc.ActiveView = planta;
            var famTubo = doc.Adicionar(new Family { Name = "Tag Tubo", FamilyCategory = Category.GetCategory(doc, BuiltInCategory.OST_PipeTags) });
            doc.Adicionar(new FamilySymbol { Name = "Padrao", Family = famTubo, Category = famTubo.FamilyCategory });
            // The family name "Tag Peca" and its type "Padrao" are the values that selfam_peca and
            // seltipo_peca point to below.
            var famPeca = doc.Adicionar(new Family { Name = "Tag Peca", FamilyCategory = Category.GetCategory(doc, BuiltInCategory.OST_PlumbingFixtureTags) });
            doc.Adicionar(new FamilySymbol { Name = "Padrao", Family = famPeca, Category = famPeca.FamilyCategory });
            // The fixture's own family is added without a category; the instance below sets the
            // plumbing-fixture category directly.
            var tipoLouca = doc.Adicionar(new FamilySymbol { Name = "Lavatorio 50", Family = doc.Adicionar(new Family { Name = "Lavatorio" }) });
            Pipe tubo;
            using (var t = new Transaction(doc, "tubo"))
            {
                t.Start();
                // The pipe runs along the x axis from x=0 to x=16, so its middle is at (8, 0, 0).
                tubo = Pipe.Create(doc, ElementId.InvalidElementId, ElementId.InvalidElementId, terreo.Id, new XYZ(0, 0, 0), new XYZ(16, 0, 0));
                t.Commit();
            }
            // A louça logo abaixo do meio do tubo.
            var louca = doc.Adicionar(new FamilyInstance
            {
                Symbol = tipoLouca, Category = Category.GetCategory(doc, BuiltInCategory.OST_PlumbingFixtures), LevelId = terreo.Id,
                Location = new LocationPoint { Point = new XYZ(8, -0.5, 0) },
                Caixa = new BoundingBoxXYZ { Min = new XYZ(7.5, -1, 0), Max = new XYZ(8.5, 0, 1) }
            });
            var modelo = new ModeloTagTubo { Ativo = true, Nome = "Padrao", Familia = "Tag Tubo", TipoPositivo = "Padrao", TipoNegativo = "Padrao" };
            var chaves = new Dictionary<string, string>
            {
                [ModelosTagTubo.Chave("seminc", 0)] = ModelosTagTubo.Serializar(modelo),
                [ModelosTagTubo.ChaveTotal("seminc")] = "1",
                [ModelosTagTubo.ChaveTotal("cominc")] = "0",
                ["selfam_peca"] = "Tag Peca",
                ["seltipo_peca"] = "Padrao",
            };
            ArtemisConfig.GravarChaves(chaves);
            try
            {
                var dados = new ExternalCommandData { Application = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) } };
                string msg = "";
                // The lambda hands the Execute call to RodarEtapa, and "ET.01 Tubos" labels the
                // stage; both stages must return Succeeded.
                Assert.Equal(Result.Succeeded, OcultacaoAteOFim.RodarEtapa(() => new DetalharTubos.Detalhamento().Execute(dados, ref msg, new ElementSet()), "ET.01 Tubos"));
                // The second stage calls ExecutarNaVista on the same active UIDocument, so it
                // works on the document as the first stage left it.
                Assert.Equal(Result.Succeeded, OcultacaoAteOFim.RodarEtapa(() => new DetalharPecasHidrossanitarias.Detalhamento().ExecutarNaVista(dados.Application.ActiveUIDocument), "ET.02 Pecas"));

                var tags = doc.Elementos.OfType<IndependentTag>().ToList();
                IndependentTag TagDe(Element el) => tags.Single(tg => tg.GetTaggedLocalElementIds().Contains(el.Id));
                // Both boxes are read for the plan view, so the comparison is made in the same
                // view where the tags were placed.
                BoundingBoxXYZ a = TagDe(tubo).get_BoundingBox(planta), b = TagDe(louca).get_BoundingBox(planta);
                // The overlap test uses strict inequalities on both axes, so boxes that only share
                // an edge (for example a.Max.X equal to b.Min.X) are not counted as overlapping.
                bool sobre = a.Min.X < b.Max.X && b.Min.X < a.Max.X && a.Min.Y < b.Max.Y && b.Min.Y < a.Max.Y;
                Assert.False(sobre, "tag da peca " + b.Min + "-" + b.Max + " sobre a tag do tubo " + a.Min + "-" + a.Max);
            }
            finally
            {
                ArtemisConfig.GravarChaves(chaves.ToDictionary(kv => kv.Key, kv => (string)null));
            }
        }
    }
}
