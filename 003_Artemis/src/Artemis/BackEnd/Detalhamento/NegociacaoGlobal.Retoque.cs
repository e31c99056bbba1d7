/*
 * Writes a view's retouch moves into Revit. AplicarRetoque matches each move to an unused tag
 * owned by the view that tags the move's target (checked by _Marca) and whose head lies nearest
 * the move's current position. It then rewrites the head, and for two-segment shapes the elbow, in
 * view coordinates.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    public static partial class NegociacaoGlobal
    {
        /// <summary>
        /// Escreve no Revit os movimentos do retoque de uma vista (RecalculoDaVista): cada tag e achada
        /// pelo alvo e pela cabeca mais perto da forma atual (ate 2 mm de papel); a cabeca vai para a
        /// forma nova e, com leader de dois trechos, o cotovelo tambem. Uma transacao so: se o Revit nao
        /// gravar, revertido = true. Devolve o resumo.
        /// </summary>
        public static string AplicarRetoque(Document doc, long viewId, int escala, IList<RetoqueNoPlano.Mov> movs,
                                            out int aplicados, out bool revertido)
        {
            aplicados = 0; revertido = false;
            // doc is dereferenced here, so it must not be null.
            View vista = doc.GetElement(ElementIdCompat.DeId(viewId)) as View;
            if (vista == null || movs == null || movs.Count == 0) return "nada a mover";
            XYZ R = vista.RightDirection, U = vista.UpDirection;
            // Two paper millimetres in feet: at scale 100 this is 200 / 304.8, about 0.656 ft.
            double tol = 2 * Math.Max(1, escala) / 304.8;
            var tags = new List<IndependentTag>();
            foreach (Element e in new FilteredElementCollector(doc, vista.Id).OfClass(typeof(IndependentTag)))
                if (e is IndependentTag t && t.OwnerViewId == vista.Id) tags.Add(t);
            int semTag = 0;
            using (var tr = new Transaction(doc, "RaltaTix - Retoque da vista"))
            {
                tr.Start();
                var usadas = new HashSet<IndependentTag>();
                foreach (var m in movs)
                {
                    // Starting at tol rejects any head farther than the tolerance; because the
                    // test uses <=, a later tag at an equal distance wins.
                    IndependentTag melhor = null; double dMelhor = tol;
                    foreach (var t in tags)
                    {
                        // A tag already matched cannot serve a second move.
                        if (usadas.Contains(t) || !_Marca(t, m.Alvo)) continue;
                        XYZ p = t.TagHeadPosition;
                        double du = p.DotProduct(R) - m.Cur.U, dv = p.DotProduct(U) - m.Cur.V;
                        double d = Math.Sqrt(du * du + dv * dv);
                        if (d <= dMelhor) { dMelhor = d; melhor = t; }
                    }
                    if (melhor == null) { semTag++; continue; }
                    usadas.Add(melhor);
                    XYZ cab = melhor.TagHeadPosition;
                    // Only the components along R and U are replaced; the component along the view
                    // normal is kept.
                    melhor.TagHeadPosition = cab + R * (m.Nova.U - cab.DotProduct(R)) + U * (m.Nova.V - cab.DotProduct(U));
                    IList<Reference> refs = melhor.GetTaggedReferences();
                    if (m.Nova.NSeg >= 2 && melhor.HasLeader && refs.Count > 0)
                    {
                        // Without an elbow, the head position before the move is used as the base
                        // point.
                        XYZ cot = melhor.HasLeaderElbow(refs[0]) ? melhor.GetLeaderElbow(refs[0]) : cab;
                        melhor.SetLeaderElbow(refs[0], cot + R * (m.Nova.A1U - cot.DotProduct(R)) + U * (m.Nova.A1V - cot.DotProduct(U)));
                    }
                    aplicados++;
                }
                // A commit that does not go through resets aplicados to zero.
                if (tr.Commit() != TransactionStatus.Committed) { revertido = true; aplicados = 0; return "transacao nao gravou"; }
            }
            return aplicados + " tag(s) movida(s)" + (semTag > 0 ? ", " + semTag + " sem tag no lugar" : "");
        }

        private static bool _Marca(IndependentTag t, long alvo)
        {
            // Any exception while reading the hosts counts as no match.
            try { foreach (ElementId h in t.GetTaggedLocalElementIds()) if (h.ValorId() == alvo) return true; }
            catch { }
            return false;
        }
    }
}
