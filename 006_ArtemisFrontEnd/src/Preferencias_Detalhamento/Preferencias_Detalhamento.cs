using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Acesso;
using Artemis.FrontEnd.Shared;

namespace Preferencias_Detalhamento
{
    /// <summary>Botão "Preferências" do ribbon: abre a janela de Configurações sobre o documento ativo.</summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Preferencias_Detalhamento : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (Telemetria.Uso("botao_preferencias"))
            {
                TutoriaisGancho.OfertarAoAbrir("pref", null);
                Document doc = commandData.Application.ActiveUIDocument.Document;
                new Artemis.FrontEnd.MainWindow(doc).ShowDialog();
                return Result.Succeeded;
            }
        }
    }
}
