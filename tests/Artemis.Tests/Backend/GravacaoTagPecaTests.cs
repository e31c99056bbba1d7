/*
 * Checks that writing the Peca tag parameters fills the sigla, diameter and height from a
 * fixture's connected pipe, and keeps a value it cannot compute. Two lavatories of one type sit on
 * the ground level, and only one of them has a connector joined to a 50 mm pipe. Before Executar
 * runs, both get every Peca shared parameter as a string carrying its GUID, so that get_Parameter
 * can find them by GUID.
 */
using System.Collections.Generic;
using Artemis.BackEnd.Detalhamento;
using Artemis.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Xunit;

namespace Artemis.Tests.Backend
{
    [Collection("Sessao")]
    public class GravacaoTagPecaTests
    {
        [Fact]
        public void Grava_diametro_e_altura_pela_ligacao_de_tubo_e_nao_apaga_o_que_nao_calcula()
        {
            var doc = new Document();
            var terreo = doc.Adicionar(new Level { Name = "Térreo", Elevation = 0 });
            var fam = doc.Adicionar(new Family { Name = "Lavatorio" });
            var tipo = doc.Adicionar(new FamilySymbol { Name = "Lavatorio 50", Family = fam });
            var peca = doc.Adicionar(new FamilyInstance { Symbol = tipo, LevelId = terreo.Id, Category = Category.GetCategory(doc, BuiltInCategory.OST_PlumbingFixtures) });
            var solta = doc.Adicionar(new FamilyInstance { Symbol = tipo, LevelId = terreo.Id, Category = Category.GetCategory(doc, BuiltInCategory.OST_PlumbingFixtures) });
            Pipe tubo;
            using (var t = new Transaction(doc, "tubo"))
            {
                t.Start();
                // The pipe runs at 1.5 ft above the level, and the connector is placed at that
                // same height.
                tubo = Pipe.Create(doc, ElementId.InvalidElementId, ElementId.InvalidElementId, terreo.Id, new XYZ(0, 0, 1.5), new XYZ(-5, 0, 1.5));
                t.Commit();
            }
            // 50 / 304.8 ft is 50 mm, which is written as ø50.
            tubo.Diameter = 50 / 304.8;
            var conn = peca.MEPModel.ConnectorManager.Adicionar(new XYZ(0, 0, 1.5), new XYZ(1, 0, 0));
            conn.ConnectTo(tubo.ConnectorManager.Connectors[0]);
            foreach (var el in new[] { peca, solta })
                foreach (var campo in TagParametroRaltaTix.Campos(CategoriaTagRaltaTix.Peca))
                    el.DefinirParametro(TagParametroRaltaTix.Nome(CategoriaTagRaltaTix.Peca, campo), StorageType.String).GUID = TagParametroRaltaTix.Guid(CategoriaTagRaltaTix.Peca, campo);
            var guidDiam = TagParametroRaltaTix.Guid(CategoriaTagRaltaTix.Peca, CampoTagRaltaTix.Diametro);
            // A hand-set diameter on the unconnected piece, used to see whether Executar
            // overwrites it.
            solta.get_Parameter(guidDiam).Set("75");

            // Both pieces go in and both are counted in Universo. The family list is empty and the
            // last argument is null.
            var res = GravacaoTagPecaAcessorio.Executar(doc, CategoriaTagRaltaTix.Peca, new List<Element> { peca, solta }, new List<Family>(), "05.3", null);

            Assert.Equal(TransactionStatus.Committed, res.Status);
            Assert.Equal(2, res.Universo);
            // sigla pela tabela de fabrica, diametro do tubo ligado, altura do conector sobre o nivel (cm)
            Assert.Equal("LV", peca.get_Parameter(TagParametroRaltaTix.Guid(CategoriaTagRaltaTix.Peca, CampoTagRaltaTix.Tag)).AsString());
            Assert.Equal("ø50", peca.get_Parameter(guidDiam).AsString());
            // The connector's 1.5 ft above the level is 45.72 cm, which is rounded to 46.
            Assert.Equal("h=46", peca.get_Parameter(TagParametroRaltaTix.Guid(CategoriaTagRaltaTix.Peca, CampoTagRaltaTix.Altura)).AsString());
            // a peca sem tubo nao tem diametro calculavel: o valor dela fica
            Assert.Equal(1, res.NaoCalculavel[1]);
            Assert.Equal("75", solta.get_Parameter(guidDiam).AsString());
        }
    }
}
