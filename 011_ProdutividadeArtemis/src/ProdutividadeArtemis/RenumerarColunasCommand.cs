/*
 * Asks the sort order and renumbers the columns of the active document through
 * RenumerarColunasAction inside one transaction, then reports how many elements received a new
 * value.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ProdutividadeArtemis.RenumerarColunas;

namespace ProdutividadeArtemis
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class RenumerarColunasCommand : IExternalCommand
    {
        const string TITULO = "RaltaTix — Renumerar Colunas";

        /// <summary>Asks the order and renumbers the colunas of the project.</summary>
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet els)
        {
            try
            {
                Document doc = data.Application.ActiveUIDocument.Document;
                var td = new TaskDialog(TITULO) { MainInstruction = "Em que ordem renumerar as colunas?", CommonButtons = TaskDialogCommonButtons.Cancel };
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "X, depois Y");
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Y, depois X");
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Por nivel");
                var res = td.Show();
                // Only Cancel and Close stop here; any other result falls through to the order
                // choice below.
                if (res == TaskDialogResult.Cancel || res == TaskDialogResult.Close) return Result.Cancelled;
                // CommandLink2 gives YX, CommandLink3 gives PorNivel, and every other result,
                // CommandLink1 included, gives XY.
                var ordem = res == TaskDialogResult.CommandLink2 ? OrdemRenumeracao.YX
                    : res == TaskDialogResult.CommandLink3 ? OrdemRenumeracao.PorNivel : OrdemRenumeracao.XY;

                int mudados;
                // If renumbering throws, the transaction is disposed without Commit and every
                // value already changed is rolled back.
                using (var tx = new Transaction(doc, "Artemis - Renumerar Colunas"))
                {
                    tx.Start();
                    mudados = RenumerarColunasAction.Renumerar(doc, ordem);
                    tx.Commit();
                }
                // The count is per element, not per column: one column made of three pipe pieces
                // that all change adds 3.
                TaskDialog.Show(TITULO, mudados + " elemento(s) renumerado(s).");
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
