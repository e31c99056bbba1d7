/*
 * Revit external command that opens the sheet export window. It gathers the non-placeholder
 * ViewSheets of the active document, sorted by sheet number. When there are none, it shows an
 * information dialog and returns Cancelled. Otherwise it offers the tutorial, creates
 * ExportarPranchasModerna with that list, makes sure the window has an owner, and shows it
 * modally, all inside a Telemetria.Uso scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Acesso;
using Artemis.FrontEnd.ExportarPranchasFE;
using Artemis.FrontEnd.Shared;

namespace ExportarPranchas
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Exportar : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (Telemetria.Uso("botao_pranchas"))
            {
                // Verifica se o projeto tem pelo menos uma prancha.
                var doc = commandData.Application.ActiveUIDocument.Document;

                // SheetNumber sorts as text with the default culture comparison, so A10 comes
                // before A2.
                List<ViewSheet> pranchas = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .Where(s => !s.IsPlaceholder)
                    .OrderBy(s => s.SheetNumber)
                    .ToList();

                if (pranchas.Count == 0)
                {
                    DialogoAviso.Info(null,
                        "Crie pelo menos uma prancha no projeto e tente exportar de novo.",
                        "Nenhuma prancha no projeto");
                    // Cancelled tells Revit that the command did nothing.
                    return Result.Cancelled;
                }

                // Oferece o tutorial ao abrir o exportar.
                TutoriaisGancho.OfertarAoAbrir("pdf", null);

                var janela = new ExportarPranchasModerna(doc, pranchas, commandData.Application);
                DonoRevit.Garantir(janela);

                // Se a janela ainda nao tem dono, usa a janela principal do Revit.
                try
                {
                    var helper = new System.Windows.Interop.WindowInteropHelper(janela);
                    // The Revit process main window handle becomes the native owner only when
                    // neither a WPF Owner nor a native owner was set. Any failure here is ignored,
                    // so the dialog still opens.
                    if (janela.Owner == null && helper.Owner == IntPtr.Zero)
                    {
                        helper.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                    }
                }
                catch { }

                janela.ShowDialog();

                // ShowDialog blocks until the window closes, and Succeeded is returned whatever
                // happened inside it.
                return Result.Succeeded;
            }
        }
    }
}
