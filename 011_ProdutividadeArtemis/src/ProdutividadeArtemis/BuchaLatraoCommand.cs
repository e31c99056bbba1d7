/*
 * Finds a bushing type by name, asks the user to confirm, then runs BuchaLatraoAction.Executar
 * inside a transaction this command owns and reports the counts and warnings it returns. Any
 * exception is shown in a dialog and becomes Result.Failed; if the action throws, the transaction
 * is disposed without Commit, so Revit rolls its changes back.
 */
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Acesso;
using ProdutividadeArtemis.BuchaLatao;

namespace ProdutividadeArtemis
{
    /// <summary>
    /// Manual transaction mode is needed because Execute opens its own Transaction around the
    /// action.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class BuchaLatraoCommand : IExternalCommand
    {
        const string TITULO = "RaltaTix — Bucha de Latão";

        /// <summary>
        /// Uses the first bushing family loaded in the project; asks before placing and reports what
        /// changed.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet els)
        {
            using (Telemetria.Uso("botao_bucha_latao"))
            {
                try
                {
                    Document doc = data.Application.ActiveUIDocument.Document;
                    // Matches "bucha" anywhere in family name plus type name, ignoring case; the
                    // first symbol the collector yields wins, so with several bushing types the
                    // choice follows collector order.
                    var tipo = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                        .FirstOrDefault(s => (s.FamilyName + " " + s.Name).IndexOf("bucha", StringComparison.OrdinalIgnoreCase) >= 0);
                    if (tipo == null) { TaskDialog.Show(TITULO, "Nenhuma familia de bucha carregada no projeto."); return Result.Cancelled; }
                    // Any answer other than Ok, including closing the dialog, cancels before the
                    // model is touched.
                    if (TaskDialog.Show(TITULO, "Inserir a bucha \"" + tipo.Name + "\" nas pontas livres da tubulacao e ajustar o sentido das existentes?",
                        TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel) != TaskDialogResult.Ok) return Result.Cancelled;

                    ResultadoBucha r;
                    // The action leaves the transaction to its caller, so it must be started here
                    // before Executar and committed after.
                    using (var tx = new Transaction(doc, "Artemis - Bucha de Latao"))
                    {
                        tx.Start();
                        r = BuchaLatraoAction.Executar(doc, new BuchaConfig { TipoBuchaId = tipo.Id });
                        tx.Commit();
                    }
                    // Warnings, such as the missing-type message, follow the counts one per line
                    // after "!".
                    TaskDialog.Show(TITULO, r.BuchasInseridas + " bucha(s) inserida(s) / " + r.BuchasReorientadas + " reorientada(s)."
                        + string.Concat(r.Avisos.Select(a => "\n! " + a)));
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
