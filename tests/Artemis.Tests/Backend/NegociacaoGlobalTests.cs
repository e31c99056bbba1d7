/*
 * Runs the global negotiation step end to end on real tags. NegociacaoGlobal keeps static state
 * for one view, so the test follows the call order it needs: IniciarVista, InformarEixos, one
 * Registrar per tag node, AntesDaEtapa to plan, Aplicar to write the moves, and FimDaVista to
 * close. The node with a free alternative moves to it, and the node with one candidate stays where
 * it is.
 */
using System.Collections.Generic;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace Artemis.Tests.Backend
{
    public class NegociacaoGlobalTests
    {
        /// <summary>
        /// Every candidate gets the same shape size and the same class, so only its position (u, v)
        /// and its distance in mm tell candidates apart.
        /// </summary>
        private static CandBruta Cand(double u, double v, double dist)
        {
            return new CandBruta { Forma = NegociacaoGlobal.FormaAabbComL(u, v, 1, 0.5, false, double.NaN, double.NaN, double.NaN, double.NaN), DistMm = dist, MesmaClasse = true };
        }

        [Fact]
        public void Etapa_global_move_a_tag_que_choca_para_a_alternativa_livre()
        {
            var doc = new Document();
            var view = doc.Adicionar(new ViewPlan { Name = "Planta", Scale = 50 });
            doc.ActiveView = view;
            var uidoc = new UIDocument(doc);
            var tubo = doc.Adicionar(new Element());
            IndependentTag a, b;
            using (var t = new Transaction(doc, "tags"))
            {
                t.Start();
                // The heads start at x 0 and x 0.5, the same places as each node's first
                // candidate, so the starting layout already has the clash.
                a = IndependentTag.Create(doc, ElementId.InvalidElementId, view.Id, new Reference(tubo), false, TagOrientation.Horizontal, new XYZ(0, 0, 0));
                b = IndependentTag.Create(doc, ElementId.InvalidElementId, view.Id, new Reference(tubo), false, TagOrientation.Horizontal, new XYZ(0.5, 0, 0));
                t.Commit();
            }
            NegociacaoGlobal.IniciarVista(uidoc);
            // With right (1,0,0) and up (0,1,0), u maps to X and v to Y, which is why candidate
            // (0, 5) is later read back as Y = 5.
            NegociacaoGlobal.InformarEixos("tubo", new[] { 1.0, 0, 0 }, new[] { 0, 1.0, 0 }, 0);
            CfgNegGlobal cfg = NegociacaoGlobal.Cfg;
            // A tag de tubo a pode subir; a de coluna b, de um candidato so, nao se move.
            NegociacaoGlobal.Registrar(NegociacaoGlobal.MontarNo("tubo", "tubo", 1, 0, ElementIdCompat.ValorId(a.Id), 0,
                new List<CandBruta> { Cand(0, 0, 0), Cand(0, 5, 30) }, 0, cfg, false, true, false));
            NegociacaoGlobal.Registrar(NegociacaoGlobal.MontarNo("coluna", "coluna", 2, 0, ElementIdCompat.ValorId(b.Id), 0,
                new List<CandBruta> { Cand(0.5, 0, 0) }, 0, cfg, false, false, false));
            // TemTrabalhoParaAplicar is true only because planning found a move, here tag a going
            // to its second candidate.
            NegociacaoGlobal.AntesDaEtapa(uidoc, view);
            Assert.True(NegociacaoGlobal.TemTrabalhoParaAplicar);

            Assert.Equal(Result.Succeeded, NegociacaoGlobal.Aplicar(uidoc));
            // Tag a now sits on candidate (0, 5), and tag b keeps its X of 0.5.
            Assert.Equal(5.0, a.TagHeadPosition.Y, 6);
            Assert.Equal(0.5, b.TagHeadPosition.X, 6);
            // Closes the view so the static state does not carry into other tests.
            NegociacaoGlobal.FimDaVista();
        }
    }
}
