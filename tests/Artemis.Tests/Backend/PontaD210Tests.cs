/*
 * Tests ProlongadorPontaD210.Prolongar on two free-end tags that point at the same part. The tag
 * whose type has no leader arrowhead gets its leader end moved onto the part's body. The tag whose
 * type sets an arrowhead keeps its end. The telemetry counts one tag with an arrowhead, one write
 * and one confirmation, and neither tag head moves.
 */
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;
using Xunit;

namespace Artemis.Tests.Backend
{
    public class PontaD210Tests
    {
        [Fact]
        public void Ponta_sem_bolinha_encosta_no_corpo_e_a_com_bolinha_fica()
        {
            var doc = new Document();
            var view = doc.Adicionar(new ViewPlan { Name = "Planta", Scale = 50 });
            var semBolinha = doc.Adicionar(new FamilySymbol());
            var comBolinha = doc.Adicionar(new FamilySymbol());
            var seta = doc.Adicionar(new ElementType());
            // Only this type sets LEADER_ARROWHEAD, and that is what tel.ComBolinha counts.
            comBolinha.DefinirParametro("Seta", StorageType.ElementId, BuiltInParameter.LEADER_ARROWHEAD).Set(seta.Id);
            var peca = doc.Adicionar(new Element());
            IndependentTag a, b;
            using (var t = new Transaction(doc, "tags"))
            {
                t.Start();
                a = IndependentTag.Create(doc, semBolinha.Id, view.Id, new Reference(peca), true, TagOrientation.Horizontal, new XYZ(-1, 0, 0));
                b = IndependentTag.Create(doc, comBolinha.Id, view.Id, new Reference(peca), true, TagOrientation.Horizontal, new XYZ(-1, 1, 0));
                t.Commit();
            }
            var refA = a.GetTaggedReferences()[0];
            var refB = b.GetTaggedReferences()[0];
            // Both ends become free and start outside the body: a at u 0, short of the 0.1 edge,
            // and b at (0, 1).
            a.LeaderEndCondition = b.LeaderEndCondition = LeaderEndCondition.Free;
            a.SetLeaderEnd(refA, XYZ.Zero);
            b.SetLeaderEnd(refB, new XYZ(0, 1, 0));
            // Corpo da peca: u de 0,1 a 1,0 pe (1 mm de papel = 0,164 pe a 1:50).
            System.Func<double, double, bool> dentro = (u, v) => u >= 0.1 && u <= 1.0 && v >= -0.5 && v <= 1.5;
            var itens = new[]
            {
                new ItemPontaD210 { Tag = a, Ref = refA, IdAlvo = 7, Dentro = dentro, Regua = "envoltoria", ResolucaoMm = 0.3 },
                new ItemPontaD210 { Tag = b, Ref = refB, IdAlvo = 8, Dentro = dentro, Regua = "envoltoria", ResolucaoMm = 0.3 },
            };
            var tel = new TelemetriaPontaD210();
            var cache = new CachePontaPorTipo();

            // X and Y are given as the u and v axes, matching the dentro test, and the scale value
            // turns paper mm into feet.
            ProlongadorPontaD210.Prolongar(doc, itens, cache, XYZ.BasisX, XYZ.BasisY, 50 / 304.8, tel);

            Assert.Equal(1, tel.ComBolinha);
            Assert.Equal(1, tel.Escritas);
            Assert.Equal(1, tel.Confirmadas);
            XYZ fim = a.GetLeaderEnd(refA);
            // The end lands on the near side of the body, between the 0.1 edge and 0.5, and does
            // not run to the far edge at 1.0.
            Assert.True(fim.X > 0.1 && fim.X < 0.5, "ponta em " + fim.X);
            Assert.Equal(-1, a.TagHeadPosition.X, 9);
            // b's end stays at X 0, so the arrowhead type blocked the move.
            Assert.Equal(0, b.GetLeaderEnd(refB).X, 9);
        }
    }
}
