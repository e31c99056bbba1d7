/*
 * Runs as a Revit external command that opens the VersoesModerna window for the active document as
 * a modal dialog, inside a telemetry usage scope. Any exception, including one caused by having no
 * open document, is shown in a TaskDialog and returns Failed.
 */
using System;
using System.Diagnostics;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Acesso;
using Artemis.FrontEnd.Produtividade;
using Artemis.FrontEnd.Shared;

namespace ProdutividadeArtemis
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class VersoesCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet els)
        {
            using (Telemetria.Uso("botao_versoes"))
            {
                try
                {
                    var janela = new VersoesModerna(data.Application.ActiveUIDocument.Document);
                    DonoRevit.Garantir(janela, null);
                    try
                    {
                        // When DonoRevit.Garantir leaves the window with no WPF or Win32 owner,
                        // the Revit process's main window becomes its owner. Errors here are
                        // ignored, so the window can still open without an owner.
                        var helper = new WindowInteropHelper(janela);
                        if (janela.Owner == null && helper.Owner == IntPtr.Zero)
                            helper.Owner = Process.GetCurrentProcess().MainWindowHandle;
                    }
                    catch { }
                    // Blocks until the window closes. The command returns Succeeded regardless of
                    // what was done inside it.
                    janela.ShowDialog();
                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    TaskDialog.Show("RaltaTix — Versões", "Erro:\n" + ex.Message);
                    return Result.Failed;
                }
            }
        }
    }
}
