using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using ExportarPranchas;

namespace Artemis.FrontEnd.ExportarPranchasFE
{
    /// <summary>
    /// Exportação DWG de uma prancha para a entrega (EntregaDwgPranchas): direto na pasta DWG com o
    /// nome resolvido da prancha, ou numa pasta temporária da junção do DWG único.
    /// </summary>
    public static class ExportarPranchasPre
    {
        /// <summary>Exporta a prancha para &lt;pastaDwg&gt;\&lt;nomeArquivo(prancha)&gt;.dwg.</summary>
        public static void PrepararDwgSheet(Document doc, ViewSheet sheet, ExportSettings cfg,
            string pastaDwg = null, Func<ViewSheet, string> nomeArquivo = null, List<string> naoTocados = null)
        {
            if (DwgExporter.ExportarParaPasta(doc, sheet, pastaDwg, null, cfg, pastaDwg, naoTocados, nomeArquivo) == null)
                throw new InvalidOperationException("o Revit não gerou o DWG da prancha " + sheet.SheetNumber);
        }

        /// <summary>Exporta a prancha para a pasta temporária dada e devolve o caminho do DWG gerado.</summary>
        public static string NomeDwgSheet(Document doc, ViewSheet sheet, ExportSettings cfg, string pasta,
            Func<ViewSheet, string> nomeArquivo = null, List<string> naoTocados = null)
        {
            return DwgExporter.ExportarParaPasta(doc, sheet, pasta, null, cfg, pasta, naoTocados, nomeArquivo)
                ?? throw new InvalidOperationException("o Revit não gerou o DWG da prancha " + sheet.SheetNumber);
        }
    }
}
