/*
 * Builds an in-memory document with a floor plan, a pipe-tag family holding one type per arrow,
 * and two pipes drawn in the same direction, then hooks a pump and a fixture to opposite ends of
 * each pipe and runs Detalhar Tubos. The arrow type each tag receives is read back, so the test
 * passes only if the command takes the direction from the connected network rather than from the
 * drawn start and end. The tag model is handed to the command through ArtemisConfig keys, which
 * are written before the run and nulled again in the finally block.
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
    // A flecha de fluxo do Detalhar Tubos segue o sentido que a rede resolve: bomba -> tubo -> louça.
    [Collection("Sessao")]
    public class DetalharTubosFluxoTests
    {
        [Fact]
        public void A_flecha_segue_o_sentido_da_rede_e_nao_o_do_desenho()
        {
            // A new GUID makes the title and path unique for each run, so nothing kept per
            // document by an earlier test in the collection reaches this one.
            string nome = "Fluxo " + Guid.NewGuid().ToString("N");
            var doc = new Document { Title = nome, PathName = nome + ".rvt" };
            var terreo = doc.Adicionar(new Level { Name = "Térreo", Elevation = 0 });
            var planta = doc.Adicionar(new ViewPlan { Name = "Térreo Hidráulico", ViewType = ViewType.FloorPlan, Scale = 50, GenLevel = terreo });
            doc.ActiveView = planta;
            // The family and both of its types share the pipe-tag category, and the model below
            // points at the family by the name "Flecha".
            var cat = Category.GetCategory(doc, BuiltInCategory.OST_PipeTags);
            var familia = doc.Adicionar(new Family { Name = "Flecha", FamilyCategory = cat });
            // TipoPositivo in the model maps to "→" and TipoNegativo to "←", so the type name on a
            // tag shows which sign the command chose.
            foreach (string seta in new[] { "→", "←" })
                doc.Adicionar(new FamilySymbol { Name = seta, Family = familia, Category = cat });
            Pipe[] tubos;
            using (var t = new Transaction(doc, "tubos"))
            {
                t.Start();
                // Both pipes run from x=0 to x=10 at z=1, and y=0 and y=20 keep them apart; the
                // ids passed as InvalidElementId leave system and type unset.
                tubos = new[] { 0.0, 20.0 }.Select(y => Pipe.Create(doc, ElementId.InvalidElementId, ElementId.InvalidElementId, terreo.Id,
                    new XYZ(0, y, 1), new XYZ(10, y, 1))).ToArray();
                t.Commit();
            }
            // Os dois tubos vao da esquerda para a direita; a bomba do primeiro fica a direita, a do segundo a esquerda.
            void Ligar(Pipe tubo, int ponta, BuiltInCategory categoria)
            {
                // Ligar places a connector of a new instance at the origin of the chosen pipe
                // connector and joins the two; only the pump's connector gets the Out direction.
                var fi = doc.Adicionar(new FamilyInstance { Name = categoria.ToString(), Category = Category.GetCategory(doc, categoria) });
                XYZ p = tubo.ConnectorManager.Lookup(ponta).Origin;
                var c = fi.MEPModel.ConnectorManager.Adicionar(p, XYZ.BasisX);
                c.ConnectTo(tubo.ConnectorManager.Lookup(ponta));
                // a bomba e a fonte: o conector dela sai para o tubo
                if (categoria == BuiltInCategory.OST_MechanicalEquipment) c.Direction = FlowDirectionType.Out;
            }
            // On pipe 0 the pump sits on connector 1, so the flow runs against the drawing and "←"
            // is expected.
            Ligar(tubos[0], 1, BuiltInCategory.OST_MechanicalEquipment); Ligar(tubos[0], 0, BuiltInCategory.OST_PlumbingFixtures);
            // On pipe 1 the pump sits on connector 0, so the flow follows the drawing and "→" is
            // expected.
            Ligar(tubos[1], 0, BuiltInCategory.OST_MechanicalEquipment); Ligar(tubos[1], 1, BuiltInCategory.OST_PlumbingFixtures);
            var modelo = new ModeloTagTubo { Ativo = true, Nome = "Flecha", Familia = "Flecha", TipoPositivo = "→", TipoNegativo = "←" };
            // One model is stored at index 0 under "seminc", with the totals set to 1 for "seminc"
            // and 0 for "cominc".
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
                // Tipo finds the one tag that references the element and returns the name of its
                // type; Single throws when a pipe has no tag or more than one.
                string Tipo(Element el) => doc.GetElement(tags.Single(tg => tg.GetTaggedLocalElementIds().Contains(el.Id)).GetTypeId()).Name;
                Assert.Equal("←", Tipo(tubos[0]));
                Assert.Equal("→", Tipo(tubos[1]));
            }
            finally
            {
                // Nulls every key set above; running this in finally resets the shared config even
                // when an assertion fails.
                ArtemisConfig.GravarChaves(chaves.ToDictionary(kv => kv.Key, kv => (string)null));
            }
        }
    }
}
