using System.Collections.Generic;

using Autodesk.Revit.DB;

namespace ExportarPranchas
{
  public static partial class DwgExporter
  {
    // ---------------------------------------------------------------
    // Exporta UMA prancha para <pastaDwg ou folder>\<nome>.dwg pelo
    // exportador DWG do Revit; devolve o caminho do arquivo ou null.
    // ---------------------------------------------------------------
    private static string? _ExportarSheet(Document doc, ViewSheet sheet, string folder, string nome,
      DWGExportOptions options, ExportSettings cfg, string? pastaDwg, List<string>? naoTocadosMaiusculas)
    {
      string destino = pastaDwg ?? folder;
      _GarantirPastas(destino);
      bool ok = false;
      System.Action exportar = () => ok = doc.Export(destino, nome, new List<ElementId> { sheet.Id }, options);
      if (cfg.DwgMaiusculasAcentuadas)
        MaiusculasNoExport.ExportarComMaiusculas(doc, new List<ViewSheet> { sheet }, "DWG", naoTocadosMaiusculas, exportar);
      else
        exportar();
      return ok ? System.IO.Path.Combine(destino, nome + ".dwg") : null;
    }
  }
}
