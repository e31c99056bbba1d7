/*
 * Runs Detalhar Tubos on a plan that has three parallel pipes, one of them already tagged, and a
 * plumbing fixture whose box spans the middle of the first pipe. The assertions cover three
 * points: the existing tag is neither duplicated nor moved, the new tag on the first pipe avoids
 * the fixture box in plan, and the second pipe also gets a tag. One tag model is supplied through
 * ArtemisConfig keys, which are nulled again in finally.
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
    // O comando Detalhar Tubos numa planta do documento em memória.
    [Collection("Sessao")]
    public class DetalharTubosTests
    {
        [Fact]
        public void Tagueia_os_tubos_sem_tag_fora_do_obstaculo_e_pula_o_ja_tagueado()
        {
            string nome = "Tubos " + Guid.NewGuid().ToString("N");   // a memoria de reaplicacao e por documento
            var doc = new Document { Title = nome, PathName = nome + ".rvt" };
            var terreo = doc.Adicionar(new Level { Name = "Térreo", Elevation = 0 });
            var planta = doc.Adicionar(new ViewPlan { Name = "Térreo Hidráulico", Scale = 50 });
            doc.ActiveView = planta;
            var familia = doc.Adicionar(new Family { Name = "Tag Tubo", FamilyCategory = Category.GetCategory(doc, BuiltInCategory.OST_PipeTags) });
            var tipo = doc.Adicionar(new FamilySymbol { Name = "Padrao", Family = familia, Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeTags) });
            Pipe[] tubos;
            using (var t = new Transaction(doc, "tubos"))
            {
                t.Start();
                tubos = new[] { 0.0, 10.0, 20.0 }.Select(y => Pipe.Create(doc, ElementId.InvalidElementId, ElementId.InvalidElementId, terreo.Id,
                    new XYZ(0, y, 1), new XYZ(10, y, 1))).ToArray();
                // The tag on pipe 2 is created inside the same transaction, and its head at (5,
                // 20.5, 1) is the position later asserted as unchanged.
                IndependentTag.Create(doc, tipo.Id, planta.Id, new Reference(tubos[2]), false, TagOrientation.Horizontal, new XYZ(5, 20.5, 1));
                t.Commit();
            }
            // Uma louça sobre e sob o meio do primeiro tubo, onde a tag iria sem ela.
            var louca = doc.Adicionar(new FamilyInstance { Name = "Lavatorio", Category = Category.GetCategory(doc, BuiltInCategory.OST_PlumbingFixtures),
                Caixa = new BoundingBoxXYZ { Min = new XYZ(2, -3, 0), Max = new XYZ(8, 3, 2) } });
            // The same type serves as both the positive and the negative type, so flow direction
            // cannot change which type is used here.
            var modelo = new ModeloTagTubo { Ativo = true, Nome = "Padrao", Familia = "Tag Tubo", TipoPositivo = "Padrao", TipoNegativo = "Padrao" };
            var chaves = new Dictionary<string, string>
            {
                [ModelosTagTubo.Chave("seminc", 0)] = ModelosTagTubo.Serializar(modelo),
                [ModelosTagTubo.ChaveTotal("seminc")] = "1",
                [ModelosTagTubo.ChaveTotal("cominc")] = "0",
            };
            ArtemisConfig.GravarChaves(chaves);
            try
            {
                var dados = new ExternalCommandData { Application = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) } };
                string msg = "";
                Assert.Equal(Result.Succeeded, new DetalharTubos.Detalhamento().Execute(dados, ref msg, new ElementSet()));

                var tags = doc.Elementos.OfType<IndependentTag>().ToList();
                // Single also enforces one tag per pipe, because a second tag on the same pipe
                // would make TagDe throw.
                IndependentTag TagDe(Element el) => tags.Single(tg => tg.GetTaggedLocalElementIds().Contains(el.Id));
                // 3 = the existing tag on pipe 2 plus one new tag for each of pipes 0 and 1.
                Assert.Equal(3, tags.Count);
                Assert.True(TagDe(tubos[2]).TagHeadPosition.IsAlmostEqualTo(new XYZ(5, 20.5, 1)));
                XYZ cabeca = TagDe(tubos[0]).TagHeadPosition;
                // The box spans x 2..8 and y -3..3, so the middle of pipe 0 at (5, 0) lies inside
                // it. The check uses strict inequalities, so a head placed exactly on an edge of
                // the box still passes.
                Assert.False(cabeca.X > louca.Caixa.Min.X && cabeca.X < louca.Caixa.Max.X && cabeca.Y > louca.Caixa.Min.Y && cabeca.Y < louca.Caixa.Max.Y, cabeca.ToString());
                // TagDe already throws when the tag is missing; NotNull only makes the expectation
                // explicit.
                Assert.NotNull(TagDe(tubos[1]));
            }
            finally
            {
                ArtemisConfig.GravarChaves(chaves.ToDictionary(kv => kv.Key, kv => (string)null));
            }
        }
    }
}
