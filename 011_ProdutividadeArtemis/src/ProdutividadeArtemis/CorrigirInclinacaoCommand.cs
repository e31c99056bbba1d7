/*
 * Finds groups of sloped pipes that disagree on slope and moves every pipe in each such group to
 * one target slope, after confirmation and in one transaction. Groups come from
 * CorrigirInclinacaoAction.ColetarGrupos, and only those with two or more distinct slopes are
 * kept.
 */
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Acesso;
using ProdutividadeArtemis.CorrigirInclinacao;

namespace ProdutividadeArtemis
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class CorrigirInclinacaoCommand : IExternalCommand
    {
        const string TITULO = "RaltaTix — Inclinações";

        /// <summary>
        /// Each group (System, Type, DN) with more than one slope gets its predominant slope, the one
        /// most of its pipes have.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet els)
        {
            using (Telemetria.Uso("botao_inclinacoes"))
            {
                try
                {
                    Document doc = data.Application.ActiveUIDocument.Document;
                    var grupos = CorrigirInclinacaoAction.ColetarGrupos(doc).Where(g => g.InclinacoesPercentual.Count > 1).ToList();
                    if (grupos.Count == 0) { TaskDialog.Show(TITULO, "Todos os grupos ja tem uma inclinacao so."); return Result.Succeeded; }
                    // The target is the slope shared by most pipes; a tie goes to the steeper
                    // slope. Example: 1% with 4 pipes, 2% with 4 and 0.5% with 3 gives 2%.
                    var alvo = grupos.ToDictionary(g => g, g => g.InclinacoesPercentual.OrderByDescending(kv => kv.Value.Count).ThenByDescending(kv => kv.Key).First().Key);
                    // The dialog lists each group's name with its target percentage before
                    // anything changes.
                    if (TaskDialog.Show(TITULO, "Padronizar " + grupos.Count + " grupo(s):" + string.Concat(alvo.Select(kv => "\n• " + kv.Key.Nome + " → " + kv.Value + "%")),
                        TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel) != TaskDialogResult.Ok) return Result.Cancelled;

                    int aplicados = 0;
                    using (var tx = new Transaction(doc, "Artemis - Inclinacoes"))
                    {
                        tx.Start();
                        // Every slope list is passed, including the one already at the target;
                        // AplicarInclinacao skips pipes within 0.005 of it, so aplicados counts
                        // only pipes actually moved.
                        foreach (var kv in alvo)
                            foreach (var lista in kv.Key.InclinacoesPercentual.Values)
                                aplicados += CorrigirInclinacaoAction.AplicarInclinacao(doc, lista, kv.Value);
                        tx.Commit();
                    }
                    TaskDialog.Show(TITULO, aplicados + " tubo(s) com inclinacao padronizada.");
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
