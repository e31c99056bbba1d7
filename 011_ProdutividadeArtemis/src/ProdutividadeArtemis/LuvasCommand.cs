/*
 * Picks the first symbol whose family or type name contains "luva", confirms the cut length and
 * type with the user, then runs LuvasAction.Executar in a transaction this command owns and
 * reports inserted and reoriented couplings plus warnings. An exception shows a dialog and returns
 * Failed, and the uncommitted transaction is rolled back when disposed.
 */
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Acesso;
using ProdutividadeArtemis.Luvas;

namespace ProdutividadeArtemis
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class LuvasCommand : IExternalCommand
    {
        const string TITULO = "RaltaTix — Luvas";

        /// <summary>
        /// Uses the first coupling family loaded in the project and the 6 m bar; asks before cutting and
        /// reports what changed.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet els)
        {
            using (Telemetria.Uso("botao_luvas"))
            {
                try
                {
                    Document doc = data.Application.ActiveUIDocument.Document;
                    // Case-insensitive substring match; with several coupling types the first the
                    // collector yields is used.
                    var tipo = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                        .FirstOrDefault(s => (s.FamilyName + " " + s.Name).IndexOf("luva", StringComparison.OrdinalIgnoreCase) >= 0);
                    if (tipo == null) { TaskDialog.Show(TITULO, "Nenhuma familia de luva carregada no projeto."); return Result.Cancelled; }
                    // Only the type is set: the length keeps LuvaConfig's 6000 mm default and
                    // direction adjustment stays on, and the confirmation text reads these same
                    // values.
                    var cfg = new LuvaConfig { TipoLuvaId = tipo.Id };
                    if (TaskDialog.Show(TITULO, "Cortar os tubos a cada " + cfg.ComprimentoMaxMm + " mm com a luva \"" + tipo.Name + "\" e ajustar o sentido das existentes?",
                        TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel) != TaskDialogResult.Ok) return Result.Cancelled;

                    ResultadoLuvas r;
                    // Every break and new fitting commits together, so one Undo in Revit reverts
                    // the whole run.
                    using (var tx = new Transaction(doc, "Artemis - Luvas"))
                    {
                        tx.Start();
                        r = LuvasAction.Executar(doc, cfg);
                        tx.Commit();
                    }
                    // Warnings come from cuts that threw, at most one per pipe since cutting stops
                    // there.
                    TaskDialog.Show(TITULO, r.LuvasInseridas + " luva(s) inserida(s) / " + r.LuvasReorientadas + " reorientada(s)."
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
