/*
 * Asks which text to rename and a template, then renames every matching view or sheet of the
 * active document in a single transaction and reports how many changed out of how many were
 * considered. RenomearAction receives the list already filtered and sorted.
 */
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Acesso;
using Artemis.FrontEnd.Shared;
using ProdutividadeArtemis.Renomear;

namespace ProdutividadeArtemis
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class RenomearCommand : IExternalCommand
    {
        const string TITULO = "RaltaTix — Renomear";

        /// <summary>
        /// Asks what to rename and the template, then renames every view (or sheet) of the project,
        /// sorted by the current value.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet els)
        {
            using (Telemetria.Uso("botao_renomear"))
            {
                try
                {
                    Document doc = data.Application.ActiveUIDocument.Document;
                    var td = new TaskDialog(TITULO) { MainInstruction = "O que renomear?", CommonButtons = TaskDialogCommonButtons.Cancel };
                    td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Nomes das vistas");
                    td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Titulos no carimbo");
                    td.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Nomes das pranchas");
                    td.AddCommandLink(TaskDialogCommandLinkId.CommandLink4, "Numeros das pranchas");
                    var res = td.Show();
                    AlvoRenomeacao alvo;
                    // Only the four links pick a target; Cancel, closing the dialog or any other
                    // result ends the command with no change.
                    switch (res)
                    {
                        case TaskDialogResult.CommandLink1: alvo = AlvoRenomeacao.NomeVista; break;
                        case TaskDialogResult.CommandLink2: alvo = AlvoRenomeacao.TituloNoCarimbo; break;
                        case TaskDialogResult.CommandLink3: alvo = AlvoRenomeacao.NomePrancha; break;
                        case TaskDialogResult.CommandLink4: alvo = AlvoRenomeacao.NumeroPrancha; break;
                        default: return Result.Cancelled;
                    }
                    // The suggested template "{nome}" reproduces each current value, so accepting
                    // it as it is renames nothing.
                    string template = DialogHelper.PedirTexto(TITULO, "Template ({nome}, {n}, {nivel}, {escala}, {numero}):", "{nome}", (System.Windows.Window)null);
                    if (string.IsNullOrEmpty(template)) return Result.Cancelled;

                    // Templates are left out, and sheets are taken only for sheet targets and
                    // excluded otherwise. Sorting by the current value fixes the {n} sequence:
                    // views "B", "A", "C" with "P{n}" become A to P1, B to P2, C to P3.
                    var vistas = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                        .Where(v => !v.IsTemplate && (v is ViewSheet) == RenomearAction.EhDePrancha(alvo))
                        .OrderBy(v => RenomearAction.Ler(v, alvo)).ToList();
                    int mudados;
                    // An exception before Commit leaves the using block with the transaction still
                    // started, and disposing it rolls back every rename made so far.
                    using (var tx = new Transaction(doc, "Artemis - Renomear"))
                    {
                        tx.Start();
                        mudados = RenomearAction.Renomear(vistas, alvo, template);
                        tx.Commit();
                    }
                    // The total also counts views whose value already matched or could not be
                    // written.
                    TaskDialog.Show(TITULO, mudados + " de " + vistas.Count + " renomeado(s).");
                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    TaskDialog.Show(TITULO, "Erro:\n" + ex.Message);
                    return Result.Failed;
                }
            }
        }
    }
}
