/*
 * Runs the scan, lists up to 20 problem descriptions with an ellipsis when there are more, and on
 * Ok applies the fixes in one transaction, reporting how many were fixed out of how many were
 * found. An empty scan ends with Succeeded without asking anything.
 */
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Acesso;
using ProdutividadeArtemis.CorrigirInexistentes;

namespace ProdutividadeArtemis
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class CorrigirInexistentesCommand : IExternalCommand
    {
        const string TITULO = "RaltaTix — Erros";

        /// <summary>Scans the project, lists what it found and offers the fix.</summary>
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet els)
        {
            using (Telemetria.Uso("botao_erros"))
            {
                try
                {
                    Document doc = data.Application.ActiveUIDocument.Document;
                    // The scan only reads the model, so it runs before any transaction is opened.
                    var problemas = CorrigirInexistentesAction.Varrer(doc);
                    if (problemas.Count == 0) { TaskDialog.Show(TITULO, "Nenhum elemento com sistema, tipo ou familia inexistente."); return Result.Succeeded; }
                    // Listing at most 20 keeps the dialog bounded, while the count in its first
                    // line still covers every problem.
                    if (TaskDialog.Show(TITULO, problemas.Count + " problema(s):" + string.Concat(problemas.Take(20).Select(p => "\n• " + p.Descricao))
                        + (problemas.Count > 20 ? "\n…" : "") + "\n\nCorrigir com o primeiro sistema/tipo existente?",
                        TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel) != TaskDialogResult.Ok) return Result.Cancelled;

                    int corrigidos;
                    using (var tx = new Transaction(doc, "Artemis - Corrigir Inexistentes"))
                    {
                        tx.Start();
                        // The scan's list is passed as is; entries without a replacement are not
                        // counted, so the reported number can be lower than the list size.
                        corrigidos = CorrigirInexistentesAction.Corrigir(doc, problemas);
                        tx.Commit();
                    }
                    TaskDialog.Show(TITULO, corrigidos + " de " + problemas.Count + " problema(s) corrigido(s).");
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
