using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Acesso;
using Artemis.FrontEnd.Exportar;
using Artemis.FrontEnd.Shared;

namespace ExportarIFCColorido
{
    /// <summary>Botão do ribbon: abre a IFCColoridoWindow sobre o documento ativo.</summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Exportar : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (Telemetria.Uso("botao_ifc_colorido"))
            {
                var doc = commandData.Application.ActiveUIDocument.Document;
                SketchfabSession.UiApp = commandData.Application;
                TutoriaisGancho.OfertarAoAbrir("ifc", null);

                var janela = new IFCColoridoWindow(doc);
                DonoRevit.Garantir(janela);
                janela.ShowDialog();

                // "Incluir vínculo" de .ifc/.dwg/.dxf/.skp fecha a janela e pede o comando de vínculo do Revit.
                if (SketchfabSession.AbrirComandoAposClose is PostableCommand cmd)
                {
                    SketchfabSession.AbrirComandoAposClose = null;
                    commandData.Application.PostCommand(RevitCommandId.LookupPostableCommandId(cmd));
                }
                return Result.Succeeded;
            }
        }
    }
}
