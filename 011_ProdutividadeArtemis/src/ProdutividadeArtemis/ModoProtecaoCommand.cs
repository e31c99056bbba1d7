/*
 * Toggles the auto-save: a run with it on switches it off, a run with it off hooks it to the
 * running application, and each run ends with a dialog naming the state it left. The on/off state
 * lives in static fields of ModoProtecaoAction, so it outlasts the command and is shared by every
 * open document.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Acesso;
using ProdutividadeArtemis.ModoProtecao;

namespace ProdutividadeArtemis
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ModoProtecaoCommand : IExternalCommand
    {
        const string TITULO = "RaltaTix — Modo Proteção";

        /// <summary>Turns the auto-save on, or off when it is already on.</summary>
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet els)
        {
            using (Telemetria.Uso("botao_modo_protecao"))
            {
                try
                {
                    // Ativo is true while ModoProtecaoAction holds an application, so the second
                    // click of the button lands here.
                    if (ModoProtecaoAction.Ativo)
                    {
                        ModoProtecaoAction.Desligar();
                        TaskDialog.Show(TITULO, "Modo Protecao desligado.");
                        return Result.Succeeded;
                    }
                    ModoProtecaoAction.Ligar(data.Application);
                    TaskDialog.Show(TITULO, "Modo Protecao ligado: os projetos alterados sao salvos, com copia datada em \""
                        + ModoProtecaoAction.NOME_PASTA + "\" ao lado do arquivo, a cada " + ModoProtecaoAction.INTERVALO.TotalMinutes + " minutos de trabalho.");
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
