using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Acesso;
using Artemis.FrontEnd.Produtividade;
using Artemis.FrontEnd.Shared;

namespace ProdutividadeArtemis
{
    /// <summary>
    /// Opens the library palette (modeless: its Revit work goes through an ExternalEvent). A second
    /// press brings the open palette to the front instead of opening another.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class BibliotecaCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet els)
        {
            using (Telemetria.Uso("botao_biblioteca"))
            {
                try
                {
                    var aberta = BibliotecaModerna.InstanciaAberta;
                    if (aberta != null) { aberta.Activate(); return Result.Succeeded; }
                    var janela = new BibliotecaModerna();
                    DonoRevit.Garantir(janela, null);
                    janela.Show();
                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    TaskDialog.Show("RaltaTix — Biblioteca", "Erro:\n" + ex.Message);
                    return Result.Failed;
                }
            }
        }
    }
}
