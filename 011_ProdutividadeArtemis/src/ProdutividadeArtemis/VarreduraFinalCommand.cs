/*
 * Runs the final check on the active document with a newly built ConfigVarredura and shows the
 * report in one dialog: a line per step, its warnings indented below, then the total duration.
 */
using System;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Acesso;
using ProdutividadeArtemis.VarreduraFinal;

namespace ProdutividadeArtemis
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class VarreduraFinalCommand : IExternalCommand
    {
        const string TITULO = "RaltaTix — Conferência";

        /// <summary>Runs the final check with its default configuration and shows the consolidated report.</summary>
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet els)
        {
            using (Telemetria.Uso("botao_conferencia"))
            {
                try
                {
                    var rel = VarreduraFinalAction.Executar(data.Application.ActiveUIDocument.Document, new ConfigVarredura());
                    var sb = new StringBuilder();
                    foreach (var etapa in rel.Etapas)
                    {
                        // ✓ marks a step that ran and ✗ one that did not; the summary follows the
                        // step name either way.
                        sb.AppendLine((etapa.Executou ? "✓ " : "✗ ") + etapa.Nome + ": " + etapa.Resumo);
                        foreach (var aviso in etapa.Avisos) sb.AppendLine("   ! " + aviso);
                    }
                    // Seconds with one decimal in the current culture, so 12.34 s shows as 12.3 or
                    // 12,3.
                    sb.Append("Duracao: " + rel.Duracao.TotalSeconds.ToString("0.0") + " s");
                    TaskDialog.Show(TITULO, sb.ToString());
                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    // Errors are shown to the user and returned as Failed instead of propagating
                    // to Revit.
                    TaskDialog.Show(TITULO, "Erro:\n" + ex.Message);
                    return Result.Failed;
                }
            }
        }
    }
}
