/*
 * Opens the hole window for the active document as a modeless window owned by Revit's main window,
 * inside a telemetry usage scope. Execute returns Succeeded as soon as the window is shown. An
 * exception while the window is being created is reported in a dialog and returns Failed.
 */
using System;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Acesso;

namespace FuracaoPlugin
{
    /// <summary>
    /// Botão "Furos": abre a janela de furação sem bloquear o Revit; o trabalho no modelo volta
    /// pelo ExternalEvent da janela.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class FuracaoCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet els)
        {
            using (Telemetria.Uso("botao_furo"))
            {
                try
                {
                    var uidoc = data.Application.ActiveUIDocument;
                    var janela = new FuracaoWindow(uidoc.Document, uidoc);
                    // Setting the Revit main window handle as owner keeps the window above Revit
                    // and centred on it.
                    new WindowInteropHelper(janela).Owner = data.Application.MainWindowHandle;
                    // Show returns at once, so the command ends while the window stays open.
                    janela.Show();
                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    TaskDialog.Show("RaltaTix — Furos", "Erro:\n" + ex.Message);
                    return Result.Failed;
                }
            }
        }
    }
}
