/*
 * Finds the pipe-material transitions of the active document, shows their count per material pair
 * and, when a family type with "transi" in its family or type name is loaded, offers to switch the
 * transitions' fittings to it in one transaction. Without such a type the command only reports.
 */
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Acesso;
using ProdutividadeArtemis.Transicoes;

namespace ProdutividadeArtemis
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class TransicoesCommand : IExternalCommand
    {
        const string TITULO = "RaltaTix — Transições";

        /// <summary>
        /// Lists the transitions by material pair; with a transition family loaded, offers to switch
        /// their fittings to it.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet els)
        {
            using (Telemetria.Uso("botao_transicoes"))
            {
                try
                {
                    Document doc = data.Application.ActiveUIDocument.Document;
                    var transicoes = TransicoesAction.DetectarTransicoes(doc);
                    // With no transitions the command ends here as Succeeded; no type is searched
                    // and nothing changes.
                    if (transicoes.Count == 0) { TaskDialog.Show(TITULO, "Nenhuma transicao entre materiais diferentes."); return Result.Succeeded; }
                    // Each material pair becomes one line, such as "• Cobre / PVC: 3".
                    string lista = string.Concat(TransicoesAction.Agrupar(transicoes).Select(g => "\n• " + g.Key + ": " + g.Value.Count));
                    // The first FamilySymbol matching "transi" case-insensitively is taken,
                    // whatever its category.
                    var tipo = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                        .FirstOrDefault(s => (s.FamilyName + " " + s.Name).IndexOf("transi", StringComparison.OrdinalIgnoreCase) >= 0);
                    if (tipo == null)
                    {
                        TaskDialog.Show(TITULO, transicoes.Count + " transicao(oes):" + lista + "\n\nCarregue uma familia de transicao para corrigir.");
                        return Result.Succeeded;
                    }
                    // Any answer other than OK ends the command as Cancelled, with the document
                    // untouched.
                    if (TaskDialog.Show(TITULO, transicoes.Count + " transicao(oes):" + lista + "\n\nTrocar as conexoes pela \"" + tipo.Name + "\"?",
                        TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel) != TaskDialogResult.Ok) return Result.Cancelled;

                    int corrigidas;
                    using (var tx = new Transaction(doc, "Artemis - Transicoes"))
                    {
                        tx.Start();
                        // Direct pipe-to-pipe transitions have no fitting, and fittings already of
                        // this type are skipped; a fitting shared by two transitions changes once
                        // and counts once, so corrigidas can be below transicoes.Count.
                        corrigidas = TransicoesAction.Corrigir(doc, transicoes, tipo.Id);
                        tx.Commit();
                    }
                    TaskDialog.Show(TITULO, corrigidas + " conexao(oes) trocada(s) pela transicao.");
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
