/*
 * Runs the plumbing-equipment tagging command on an in-memory document with one pump in the active
 * plan view, and checks the tag it places. Each test gives the document a unique title. The second
 * test writes the selfam_equip_hidr config key and clears it in finally, so other tests in the
 * Sessao collection do not see the setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace Artemis.Tests.DetalharEq
{
    [Collection("Sessao")]
    public class EqHidrTests
    {
        [Fact]
        public void Tagueia_o_equipamento_hidraulico_da_vista()
        {
            var doc = new Document { Title = "EqHidr " + Guid.NewGuid().ToString("N") };
            var planta = doc.Adicionar(new ViewPlan { Name = "Térreo", Scale = 50 });
            doc.ActiveView = planta;
            // The tag family is in the plumbing-equipment-tags category and has a single type,
            // Padrao, which the tag must use.
            var famTag = doc.Adicionar(new Family { Name = "Tag Eq", FamilyCategory = Category.GetCategory(doc, BuiltInCategory.OST_PlumbingEquipmentTags) });
            var tipoTag = doc.Adicionar(new FamilySymbol { Name = "Padrao", Family = famTag });
            var famEq = doc.Adicionar(new Family { Name = "Bomba" });
            var tipoEq = doc.Adicionar(new FamilySymbol { Name = "B1", Family = famEq });
            // The pump sits at (5,5,0) inside a box from (4,4,0) to (6,6,2). Those bounds decide
            // where the head and the leader end go.
            var bomba = doc.Adicionar(new FamilyInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_PlumbingEquipment), Symbol = tipoEq, TipoId = tipoEq.Id,
                Location = new LocationPoint { Point = new XYZ(5, 5, 0) }, Caixa = new BoundingBoxXYZ { Min = new XYZ(4, 4, 0), Max = new XYZ(6, 6, 2) } });
            // The command gets the document from the active UI document, whose active view is the
            // plan.
            var dados = new ExternalCommandData { Application = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) } };
            string msg = "";
            Assert.Equal(Result.Succeeded, new DetalharEqHidr.Detalhamento().Execute(dados, ref msg, new ElementSet()));
            var tag = doc.Elementos.OfType<IndependentTag>().Single();
            Assert.Equal(bomba.Id, tag.GetTaggedLocalElementIds().Single());
            Assert.Equal(tipoTag.Id, tag.GetTypeId());
            Assert.Equal(planta.Id, tag.OwnerViewId);
            // A cabeça fica ao lado do corpo (6 mm de folha a 1:50 além da caixa), a linha de chamada vai ao centro.
            Assert.True(tag.TagHeadPosition.X > 6 + 0.98 && Math.Abs(tag.TagHeadPosition.Y - 5) < 1e-9, tag.TagHeadPosition.ToString());
            Assert.True(tag.HasLeader);
            // The leader ends at the box centre (5,5,1), halfway up the 0 to 2 height.
            Assert.True(tag.GetLeaderEnd(tag.GetTaggedReferences()[0]).IsAlmostEqualTo(new XYZ(5, 5, 1)));
        }

        [Fact]
        public void A_familia_de_tag_configurada_sem_o_tipo_preferido_da_o_seu_proprio_tipo()
        {
            var doc = new Document { Title = "EqHidr " + Guid.NewGuid().ToString("N") };
            var planta = doc.Adicionar(new ViewPlan { Name = "Térreo", Scale = 50 });
            doc.ActiveView = planta;
            var famTag = doc.Adicionar(new Family { Name = "Tag Eq", FamilyCategory = Category.GetCategory(doc, BuiltInCategory.OST_PlumbingEquipmentTags) });
            var tipoTag = doc.Adicionar(new FamilySymbol { Name = "Padrao", Family = famTag });
            // Outra família de tag carregada, com o tipo de nome preferido.
            var famOutra = doc.Adicionar(new Family { Name = "Tag Outra", FamilyCategory = famTag.FamilyCategory });
            // This type carries the preferred name but belongs to the other family.
            doc.Adicionar(new FamilySymbol { Name = "ElleTor_Descrição", Family = famOutra });
            var tipoEq = doc.Adicionar(new FamilySymbol { Name = "B1", Family = doc.Adicionar(new Family { Name = "Bomba" }) });
            doc.Adicionar(new FamilyInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_PlumbingEquipment), Symbol = tipoEq, TipoId = tipoEq.Id,
                Location = new LocationPoint { Point = new XYZ(5, 5, 0) }, Caixa = new BoundingBoxXYZ { Min = new XYZ(4, 4, 0), Max = new XYZ(6, 6, 2) } });
            var dados = new ExternalCommandData { Application = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) } };
            // With Tag Eq configured, the command keeps to that family and uses its Padrao type,
            // not the preferred-name type from Tag Outra.
            ArtemisConfig.GravarChaves(new Dictionary<string, string> { ["selfam_equip_hidr"] = "Tag Eq" });
            try
            {
                string msg = "";
                Assert.Equal(Result.Succeeded, new DetalharEqHidr.Detalhamento().Execute(dados, ref msg, new ElementSet()));
                Assert.Equal(tipoTag.Id, doc.Elementos.OfType<IndependentTag>().Single().GetTypeId());
            }
            finally { ArtemisConfig.GravarChaves(new Dictionary<string, string> { ["selfam_equip_hidr"] = null }); }
        }
    }
}
