/*
 * Revit external command that opens the colorization window for the active document, gives it an
 * owner window, shows it modally and returns Succeeded once it closes. Any exception from building
 * or showing the window is shown in a TaskDialog with its message, and Failed is returned.
 */
using System;
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalhamentoArtemis
{
    /// <summary>
    /// Comando Revit do modulo "Colorizar": abre a janela moderna de colorizacao.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ColorizarCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet els)
        {
            try
            {
                var wnd = new Artemis.FrontEnd.Colorizar.ColorizarModerna(
                    data.Application.ActiveUIDocument.Document);
                Artemis.FrontEnd.Shared.DonoRevit.Garantir(wnd, null);
                // Dono = janela principal do Revit, se ainda nao houver dono
                try
                {
                    var helper = new System.Windows.Interop.WindowInteropHelper(wnd);
                    // The owner handle is set only when neither the WPF Owner nor the native owner
                    // is set, so any owner already present is kept; failures here are swallowed so
                    // the dialog still opens.
                    if (wnd.Owner == null && helper.Owner == IntPtr.Zero)
                    {
                        helper.Owner = Process.GetCurrentProcess().MainWindowHandle;
                    }
                }
                catch { /* best-effort */ }
                // ShowDialog blocks until the window closes, and Succeeded is returned whatever
                // the user did inside it.
                wnd.ShowDialog();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("RaltaTix — Colorizar", "Erro:\n" + ex.Message);
                return Result.Failed;
            }
        }
    }
}
