/*
 * Revit command that offers support through a chain of fallbacks: the tutorial center window
 * first, then the contact-support window if the center never appeared, and finally a TaskDialog
 * whose command links open external pages. The latest caught exception travels in errInline, so
 * the TaskDialog can show its message in the expanded section. The center's FoiMostrada flag
 * decides whether the contact window is tried.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Diagnostics;
using Artemis.FrontEnd.Suporte;
using Artemis.FrontEnd.Suporte.Tutoriais;

namespace Suporte
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Comando : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Exception errInline = null;
            CentralTutoriaisWindow central = null;
            try
            {
                central = new CentralTutoriaisWindow();
                Artemis.FrontEnd.Shared.DonoRevit.Garantir(central, null);
                // Dono = janela principal do Revit, se ainda nao houver dono
                try
                {
                    var helper = new System.Windows.Interop.WindowInteropHelper(central);
                    if (central.Owner == null && helper.Owner == IntPtr.Zero)
                    {
                        helper.Owner = Process.GetCurrentProcess().MainWindowHandle;
                    }
                }
                catch { /* best-effort */ }
                central.ShowDialog();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                errInline = ex;
                // central is still null when the constructor threw, so the log reads "antes" in
                // that case as well as when ShowDialog failed before the window appeared.
                CentralTutoriaisWindow.Log("Central falhou (" +
                    (central != null && central.FoiMostrada ? "depois" : "antes") +
                    " de aparecer): " + ex.GetType().Name + ": " + ex.Message);
            }

            // Se a Central NAO foi mostrada (falhou em construir ou exceção no ShowDialog),
            // tenta o ContatoSuporteWindow como segunda opção.
            if (central == null || !central.FoiMostrada)
            {
                // This step runs only if the center never appeared; if it was shown and then
                // threw, control goes straight to the TaskDialog, carrying the center's exception.
                try
                {
                    var win = new ContatoSuporteWindow();
                    try
                    {
                        var helper = new System.Windows.Interop.WindowInteropHelper(win);
                        if (win.Owner == null && helper.Owner == IntPtr.Zero)
                        {
                            helper.Owner = Process.GetCurrentProcess().MainWindowHandle;
                        }
                    }
                    catch { /* best-effort */ }
                    win.ShowDialog();
                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    // This overwrites the center's exception, so the TaskDialog reports the
                    // contact window's failure.
                    errInline = ex;
                }
            }

            try
            {
                // This point is reached only after the first try threw, so errInline is never null
                // here.
                return _FallbackTaskDialog(errInline);
            }
            catch (Exception ex2)
            {
                // If even the TaskDialog fails, its message goes back to Revit through the message
                // out-parameter.
                message = ex2.Message;
                return Result.Failed;
            }
        }

        // Fallback TaskDialog padrao Revit
        private Result _FallbackTaskDialog(Exception erroOriginal)
        {
            // The TaskDialog shows four command links and a Close button. The chosen link maps to
            // one URI opened through the shell, and Succeeded is returned for every choice,
            // including Close.
            var td = new TaskDialog("RaltaTix - Suporte");
            td.MainInstruction = "Como podemos te ajudar?";
            td.MainContent =
                "Escolha uma das opções abaixo para continuar:\n\n" +
                "• Site oficial: plugin-revit.example\n" +
                "• WhatsApp: grupo da comunidade\n" +
                "• Email: suporte@plugin-revit.example";
            td.CommonButtons = TaskDialogCommonButtons.Close;
            td.DefaultButton = TaskDialogResult.Close;

            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Abrir site RaltaTix", "Abre plugin-revit.example no navegador padrao");
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "WhatsApp (grupo)", "Entra no grupo de suporte do WhatsApp");
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Enviar e-mail", "Abre seu cliente de e-mail com o destinatario preenchido");
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink4, "Instagram", "Abre o perfil do Artemis no Instagram");

            // This reads erroOriginal.Message without a null check, so callers must pass a
            // non-null exception.
            td.ExpandedContent = "Erro ao abrir a Central de Suporte:\n\n" + erroOriginal.Message;

            TaskDialogResult res = td.Show();
            switch (res)
            {
                case TaskDialogResult.CommandLink1:
                    _AbrirUrl("https://plugin-revit.example/");
                    break;
                case TaskDialogResult.CommandLink2:
                    _AbrirUrl("https://chat.whatsapp.com/GROUP_INVITE_CODE");
                    break;
                case TaskDialogResult.CommandLink3:
                    _AbrirUrl("mailto:suporte@plugin-revit.example?subject=Suporte%20RaltaTix");
                    break;
                case TaskDialogResult.CommandLink4:
                    _AbrirUrl("https://www.instagram.com/perfil_plugin_exemplo");
                    break;
            }

            return Result.Succeeded;
        }

        private static void _AbrirUrl(string url)
        {
            // UseShellExecute lets the system open http and mailto URIs with their default
            // handlers instead of running the string as a program; any failure is ignored, so the
            // dialog still returns normally.
            try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); } catch { }
        }
    }
}
