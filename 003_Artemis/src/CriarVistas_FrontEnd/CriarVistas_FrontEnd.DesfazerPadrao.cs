/*
 * Undoes, on Cancel, the session's name-pattern changes to Revit views, and maps bounding boxes
 * and Z values from world coordinates into a rotated box's frame. The undo walks the entries from
 * the DesfazerPadraoNomeCV record inside one transaction. For each entry it restores the view
 * name, the title parameter and the marker's Extra field, each under its own try so that one
 * failed field only raises a counter. The counters are summarised in a log line after Commit. Only
 * an exception outside the per-field guards rolls the transaction back and shows an error dialog.
 * Both geometry helpers fall back to plain world results when the target box has no rotation.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Artemis.Acesso;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CriarVistas;
using Color = System.Windows.Media.Color;
using DrawingPoint = System.Drawing.Point;
using UserControl = System.Windows.Controls.UserControl;

namespace CriarVistas_FrontEnd
{
    public partial class CriarVistas_FrontEnd : Autodesk.Revit.UI.IExternalCommand
    {
        // Cancelar/desfazer o "padrão de nome" da sessão. Dentro de UMA transação, cada vista
        // mexida pelo padrão volta ao nome (e ao título dos sheets / ao marcador da marca) que
        // tinha antes — cada campo só se ainda estiver como o padrão o deixou; se o usuário
        // mexeu depois, o campo fica.
        // Não lança (uma falha loga e segue): desfazer nomes não pode emperrar o Cancelar.
        private static void _DesfazerPadraoNoCancelar(Document doc, DesfazerPadraoNomeCV d)
        {
            // With no document, no record or an empty record there is nothing to undo, and
            // returning here avoids opening an empty transaction.
            if (doc == null || d == null || d.Count == 0) return;
            // These counters only feed the summary log: nJaMudou counts name or title fields the
            // user changed after the pattern, and nApagada counts entries whose view no longer
            // exists.
            int nNome = 0, nTit = 0, nMarca = 0, nJaMudou = 0, nApagada = 0, nFalha = 0;
            // A single transaction covers all views, so the undo commits as one step; anything
            // escaping the per-field catches reaches the outer handler, which rolls it back.
            using (var tx = new Autodesk.Revit.DB.Transaction(doc, "RaltaTix - Cancelar: desfazer o padrao de nome"))
            {
                try
                {
                    tx.Start();
                    foreach (var a in d.ParaDesfazer())
                    {
                        // The stored id is turned back into an ElementId through ElementIdCompat;
                        // a deleted element, or one that is not a View, gives null and is counted
                        // as deleted.
                        View v = doc.GetElement(ElementIdCompat.DeId(a.Id)) as View;
                        if (v == null) { nApagada++; continue; }
                        // O nome do padrão.
                        if (a.NomeDepois != null)
                        {
                            try
                            {
                                // DesfazerCampo gets the before, after and current values; a
                                // non-null result is the value to write, and null means the field
                                // is left alone. The name and the title pass false as the last
                                // argument, while the marker passes true.
                                string em = DesfazerPadraoNomeCV.DesfazerCampo(a.NomeAntes, a.NomeDepois, v.Name, false);
                                // When the result is null and the current name already equals
                                // NomeAntes, nothing is counted, because the field is simply
                                // already back.
                                if (em != null) { v.Name = em; nNome++; }
                                else if (!string.Equals(v.Name, a.NomeAntes, StringComparison.Ordinal)) nJaMudou++;
                            }
                            catch (Exception enEx)
                            {
                                nFalha++;
                                DiagVistas.Log("Cancelar: nome de \"" + v.Name + "\" NAO voltou para \"" + a.NomeAntes + "\": " + enEx.GetType().Name + ": " + enEx.Message);
                            }
                        }
                        // O título do padrão (as folhas).
                        if (a.TituloDepois != null && !string.IsNullOrEmpty(a.ParamTitulo))
                        {
                            try
                            {
                                Parameter p = v.LookupParameter(a.ParamTitulo);
                                // Only a writable string parameter is touched; a missing,
                                // read-only or non-string title is skipped with no counter.
                                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String)
                                {
                                    // A null AsString is treated as an empty string, so
                                    // DesfazerCampo always compares strings.
                                    string em = p.AsString() ?? "";
                                    string vol = DesfazerPadraoNomeCV.DesfazerCampo(a.TituloAntes, a.TituloDepois, em, false);
                                    if (vol != null)
                                    {
                                        // A Set that returns false counts as a failure without
                                        // throwing.
                                        if (p.Set(vol)) nTit++;
                                        else nFalha++;
                                    }
                                    else if (!string.Equals(em, a.TituloAntes, StringComparison.Ordinal)) nJaMudou++;
                                }
                            }
                            catch (Exception etEx)
                            {
                                nFalha++;
                                DiagVistas.Log("Cancelar: titulo de \"" + v.Name + "\" NAO voltou: " + etEx.GetType().Name + ": " + etEx.Message);
                            }
                        }
                        // O marcador da marca.
                        if (a.ExtraDepois != null)
                        {
                            try
                            {
                                // A view without a marker is skipped, and marker changes never add
                                // to nJaMudou.
                                var mk = MarcadorVistaRaltaTix.Ler(v);
                                if (mk != null)
                                {
                                    string vol = DesfazerPadraoNomeCV.DesfazerCampo(a.ExtraAntes, a.ExtraDepois, mk.Extra ?? "", true);
                                    if (vol != null)
                                    {
                                        // The new Extra goes on a copy, which is written back with
                                        // Marcar instead of changing the object that was read.
                                        var m = mk.Copia();
                                        m.Extra = vol;
                                        MarcadorVistaRaltaTix.Marcar(v, m);
                                        nMarca++;
                                    }
                                }
                            }
                            catch (Exception exEx)
                            {
                                nFalha++;
                                DiagVistas.Log("Cancelar: marcador de \"" + v.Name + "\" NAO voltou: " + exEx.GetType().Name + ": " + exEx.Message);
                            }
                        }
                    }
                    // The Commit status goes into the summary as is, so a status other than
                    // committed shows up in the log but is not treated as an error.
                    TransactionStatus commit = tx.Commit();
                    string res = "Cancelar: padrao de nome desfeito (Commit " + commit +
                                 ", " + d.Count + " vista(s) mexida(s) na sessao): " +
                                 nNome + " nome(s), " + nTit + " titulo(s), " + nMarca + " marcador(es) de volta; " +
                                 nJaMudou + " campo(s) mexido(s) depois pelo usuario (ficam); " +
                                 nApagada + " vista(s) ja apagada(s); " + nFalha + " falha(s)";
                    DiagVistas.Log(res);
                    // A failure in BatchLog is swallowed so that it cannot reach the outer catch
                    // after the commit has already happened.
                    try { BatchLog.Log("  [criar-vistas] " + res); } catch { }
                }
                catch (Exception exOuter)
                {
                    // RollBack runs only while the transaction is still Started, and its own
                    // errors are swallowed so the error log and the dialog still run.
                    try { if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack(); } catch { }
                    try { DiagVistas.Erro("Cancelar/desfazer o padrao de nome", exOuter); } catch { }
                    // The dialog tells the user the views keep the new names, with the exception
                    // message as details.
                    DialogoAviso.Erro(null,
                        "As vistas que o padrão de nome novo renomeou nesta sessão continuam com o nome novo. Se quiser, renomeie-as pelo Navegador de Projeto.",
                        "Não foi possível desfazer os nomes",
                        new OpcoesAviso { Detalhes = exOuter.Message });
                }
            }
        }
        // Refere o bounding "outra" à caixa "alvo": os cantos de "outra" vão para o mundo e de
        // lá para o frame de "alvo", e o resultado é o retângulo que os contém. Sem rotação em
        // "alvo" (ou sem "alvo"), devolve "outra" no mundo. Devolve NULL se "outra" for nula.
        private static BoundingBoxXYZ _RebasearPara(BoundingBoxXYZ alvo, BoundingBoxXYZ outra)
        {
            if (outra == null) return null;
            // An exact zero angle in alvo, or no alvo at all, returns outra converted to world
            // with no re-fit.
            if (alvo == null || CriarVistas.RotacaoVista.AnguloDaCaixa(alvo) == 0.0)
                return CriarVistas.RotacaoVista.ParaMundo(outra);
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            // The four XY corners of outra are taken at its Min.Z, sent to world and then into
            // alvo's frame. The result is the rectangle around them in that frame, so it can be
            // larger than outra when the two boxes are rotated differently.
            foreach (double ax in new[] { outra.Min.X, outra.Max.X })
                foreach (double ay in new[] { outra.Min.Y, outra.Max.Y })
                {
                    XYZ m = CriarVistas.RotacaoVista.PontoParaMundo(outra, new XYZ(ax, ay, outra.Min.Z));
                    XYZ c = CriarVistas.RotacaoVista.PontoParaCaixa(alvo, m);
                    if (c.X < minX) minX = c.X;
                    if (c.X > maxX) maxX = c.X;
                    if (c.Y < minY) minY = c.Y;
                    if (c.Y > maxY) maxY = c.Y;
                }
            // Z is mapped from the Min and Max corners separately and then ordered; if they come
            // back as 10 and 2, Min.Z becomes 2 and Max.Z becomes 10.
            double zA = CriarVistas.RotacaoVista.PontoParaCaixa(alvo, CriarVistas.RotacaoVista.PontoParaMundo(outra, outra.Min)).Z;
            double zB = CriarVistas.RotacaoVista.PontoParaCaixa(alvo, CriarVistas.RotacaoVista.PontoParaMundo(outra, outra.Max)).Z;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(minX, minY, Math.Min(zA, zB)),
                Max = new XYZ(maxX, maxY, Math.Max(zA, zB))
            };
        }

        /// <summary>
        /// Converts a world Z into bb's frame; with no box or a zero angle the value passes through
        /// unchanged. Otherwise only the Z of the mapped point (0, 0, zMundo) is kept.
        /// </summary>
        private static double _ZParaCaixa(BoundingBoxXYZ bb, double zMundo)
        {
            if (bb == null || CriarVistas.RotacaoVista.AnguloDaCaixa(bb) == 0.0) return zMundo;
            return CriarVistas.RotacaoVista.PontoParaCaixa(bb, new XYZ(0, 0, zMundo)).Z;
        }
    }
}
