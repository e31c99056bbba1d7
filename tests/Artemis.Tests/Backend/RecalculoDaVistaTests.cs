/*
 * Tests RecalculoDaVista.Reposicionar, which reads the view snapshot held by RetratoDaVista and
 * moves tags to the alternatives recorded there. Each test creates real tags in a view. It then
 * builds a Retrato keyed by the document key and the view id, listing each tag with its
 * alternative shapes, and passes it through Trocar and Registrar. After the recalculation runs,
 * Limpar empties the static snapshot so it cannot reach other tests.
 */
using System.Collections.Generic;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;
using Xunit;

namespace Artemis.Tests.Backend
{
    public class RecalculoDaVistaTests
    {
        private static FormaTag Forma(double u, double v)
        {
            // A shape at (u, v) with half-length 1 and half-height 0.5, and its envelope computed
            // before use.
            var f = new FormaTag { U = u, V = v, MeiaLen = 1, MeiaAlt = 0.5 };
            f.CalcularEnvolvente();
            return f;
        }

        [Fact]
        public void Recalculo_tira_a_tag_do_choque_pela_alternativa_do_retrato()
        {
            var doc = new Document();
            var view = doc.Adicionar(new ViewPlan { Name = "Planta", Scale = 50 });
            var tuboA = doc.Adicionar(new Element());
            var tuboB = doc.Adicionar(new Element());
            IndependentTag a, b;
            using (var t = new Transaction(doc, "tags"))
            {
                t.Start();
                // The heads at x 0 and x 1 are closer than the 2-wide shapes, which makes the one
                // conflict counted before.
                a = IndependentTag.Create(doc, ElementId.InvalidElementId, view.Id, new Reference(tuboA), false, TagOrientation.Horizontal, new XYZ(0, 0, 0));
                b = IndependentTag.Create(doc, ElementId.InvalidElementId, view.Id, new Reference(tuboB), false, TagOrientation.Horizontal, new XYZ(1, 0, 0));
                t.Commit();
            }
            // R (1,0,0) and U (0,1,0) map u to X and v to Y, so shape (1, 3) ends up as head Y =
            // 3.
            var r = new RetratoDaVista.Retrato
            {
                Doc = RevisaoDoLote.ChaveDoDocumento(doc), Vista = view.Id.ValorId(), Escala = 50, Nome = "Planta", Fonte = "teste",
                R = new[] { 1.0, 0, 0 }, U = new[] { 0, 1.0, 0 }
            };
            // Tag a has only its current shape, so it cannot leave the clash itself.
            var altA = new NegociacaoNoPlano.Alternativas { Alvo = tuboA.Id.ValorId(), Atual = 0 };
            altA.Formas.Add(Forma(0, 0));
            r.Tags.Add(new RetratoDaVista.TagRet { Motor = "tubo", Alvo = tuboA.Id.ValorId(), TagId = a.Id.ValorId(), Alt = altA });
            var alt = new NegociacaoNoPlano.Alternativas { Alvo = tuboB.Id.ValorId(), Atual = 0 };
            alt.Formas.Add(Forma(1, 0));
            alt.Formas.Add(Forma(1, 3));
            // Rank 0 marks the current shape and rank 1 the alternative at v 3.
            alt.Rank.Add(0); alt.Rank.Add(1);
            r.Tags.Add(new RetratoDaVista.TagRet { Motor = "tubo", Alvo = tuboB.Id.ValorId(), TagId = b.Id.ValorId(), Alt = alt });
            // The snapshot is put in with Trocar first and then registered together with what
            // Conferir reports for its tags.
            RetratoDaVista.Trocar(r);
            RetratoDaVista.Registrar(r, RetratoDaVista.Conferir(r, r.Tags, null), true);

            ResultadoRecalculoVista res = RecalculoDaVista.Reposicionar(doc, view, () => false);

            // Motivo is passed as the failure message, so a failed run shows why.
            Assert.True(res.Ok, res.Motivo);
            Assert.Equal(1, res.ConflitosAntes);
            Assert.Equal(0, res.ConflitosDepois);
            // b goes to its rank-1 shape at Y 3 and a stays at 0, leaving no conflict.
            Assert.Equal(3, b.TagHeadPosition.Y, 6);
            Assert.Equal(0, a.TagHeadPosition.Y, 6);
            RetratoDaVista.Limpar();
        }

        [Fact]
        public void Recalculo_passa_pela_tag_do_retrato_sem_forma()
        {
            var doc = new Document();
            var view = doc.Adicionar(new ViewPlan { Name = "Planta", Scale = 50 });
            var tuboA = doc.Adicionar(new Element());
            var tuboB = doc.Adicionar(new Element());
            IndependentTag a, b;
            using (var t = new Transaction(doc, "tags"))
            {
                t.Start();
                a = IndependentTag.Create(doc, ElementId.InvalidElementId, view.Id, new Reference(tuboA), false, TagOrientation.Horizontal, new XYZ(0, 0, 0));
                // With the heads 5 apart the shapes never touch, so the only thing under test is
                // the tag with no shape.
                b = IndependentTag.Create(doc, ElementId.InvalidElementId, view.Id, new Reference(tuboB), false, TagOrientation.Horizontal, new XYZ(5, 0, 0));
                t.Commit();
            }
            var r = new RetratoDaVista.Retrato
            {
                Doc = RevisaoDoLote.ChaveDoDocumento(doc), Vista = view.Id.ValorId(), Escala = 50, Nome = "Planta", Fonte = "teste",
                R = new[] { 1.0, 0, 0 }, U = new[] { 0, 1.0, 0 }
            };
            // Tag A fixada sem forma fixa: casa pelo Id, mas nao tem forma atual.
            r.Tags.Add(new RetratoDaVista.TagRet { Motor = "tubo", Alvo = tuboA.Id.ValorId(), TagId = a.Id.ValorId() });
            // b also has only one shape, so nothing has to move.
            var alt = new NegociacaoNoPlano.Alternativas { Alvo = tuboB.Id.ValorId(), Atual = 0 };
            alt.Formas.Add(Forma(5, 0));
            r.Tags.Add(new RetratoDaVista.TagRet { Motor = "tubo", Alvo = tuboB.Id.ValorId(), TagId = b.Id.ValorId(), Alt = alt });
            RetratoDaVista.Trocar(r);
            RetratoDaVista.Registrar(r, RetratoDaVista.Conferir(r, r.Tags, null), true);

            ResultadoRecalculoVista res = RecalculoDaVista.Reposicionar(doc, view, () => false);

            Assert.True(res.Ok, res.Motivo);
            // A tag entry with no Alt does not make the run fail or report a conflict.
            Assert.Equal(0, res.ConflitosDepois);
            RetratoDaVista.Limpar();
        }
    }
}
