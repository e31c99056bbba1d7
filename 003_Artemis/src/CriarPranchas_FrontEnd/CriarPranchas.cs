using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.CriarPranchasFE;
using Artemis.FrontEnd.Shared;
using Artemis.Acesso;

namespace CriarPranchas_FrontEnd
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class CriarPranchas : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiapp = commandData.Application;
            var uidoc = uiapp.ActiveUIDocument;
            // When a detached window for this document is already open, it is brought to the
            // front, and no second window or usage meter is created.
            if (uidoc != null && MainWindowCP.TrazerSoltaAberta(uidoc.Document))
                return Result.Succeeded; // a janela solta ja aberta para este documento foi trazida para frente
            // Marco de tempo do clique na ribbon.
            MainWindowCP.RelogioDoComando = System.Diagnostics.Stopwatch.StartNew();
            // Primeiro uso do botao: oferece o tutorial do CP.
            TutoriaisGancho.OfertarAoAbrir("cp");
            // Telemetria: registra que o usuario usou o recurso. O medidor so encerra quando a janela principal do CP fecha.
            nint hwnd = System.IntPtr.Zero;
            // The meter stays open after Execute returns and is disposed only when the window
            // closes. The lambda reads hwnd later, so the assignments below still reach it.
            var tel = Telemetria.Uso("botao_criar_pranchas", () => hwnd);  // medidor do uso, com a janela aberta como referencia
            try
            {
                var doc = uiapp.ActiveUIDocument.Document;
                var uiDoc = uiapp.ActiveUIDocument;
                MainWindowCP mainWindow = null;
                          bool soltaCaiu = false;
                if (MainWindowCP.SoltaLigada())
                {
                    string motivo;
                    mainWindow = MainWindowCP.AbrirSolta(doc, uiDoc, out motivo);
                    // A null window falls back to the earlier modal-less window, and that fallback
                    // is recorded after it opens.
                    if (mainWindow == null)
                    {
                        // Nao foi possivel abrir a janela solta: cai para a janela de antes.
                        soltaCaiu = true;
                        try { CriarVistas.DiagVistas.Log("Criar Pranchas: a janela solta nao abriu (" + motivo + "); abre no modo de antes"); } catch { }
                    }
                }
                if (mainWindow != null)
                {
                    hwnd = mainWindow.HwndSolta;
                    // Each opening path attaches exactly one Dispose call to its own close event.
                    // This way the meter is closed once per window.
                    mainWindow.AoFecharSolta(() => tel.Dispose());
                }
                else
                {
                    mainWindow = new MainWindowCP(doc, uiDoc);
                    mainWindow.Janela.Closed += (s, e) => tel.Dispose();
                    mainWindow.Show();
                    // The handle exists only after Show, so it is read after the window is shown.
                    hwnd = new System.Windows.Interop.WindowInteropHelper(mainWindow.Janela).Handle;
                    if (soltaCaiu) MainWindowCP.RegistrarCaidaParaAntes(mainWindow);
                }
            }
            catch
            {
                // Disposed here because no close event will fire when opening failed. The
                // exception is still passed on to Revit.
                tel.Dispose();   // falha ao abrir: o medidor nao fica pendente esperando a janela
                throw;
            }
            return Result.Succeeded;
        }
    }
}
