/*
 * Builds a screen preview of a schedule. ExportarImagem places the schedule on a temporary sheet
 * inside a transaction group, first applying any requested body column widths. It measures the
 * placed instance in millimetres, exports the sheet image, and then rolls the whole group back, so
 * neither the sheet nor the widths stay in the model. Ler is the text fallback: it reads the
 * header and at most 200 body rows through _Linhas. Errors come back as a null result with the
 * reason in motivo. UltimasFases and HospedeiraLeve are static and shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    /// <summary>
    /// A tabela para a tela: a imagem dela posta numa folha temporária (com as larguras de coluna pedidas)
    /// e o tamanho em papel; sem imagem, o conteúdo lido célula a célula.
    /// </summary>
    public static class PreviaDeTabela
    {
        /// <summary>
        /// Millimetres per foot, Revit's internal length unit. Divide millimetres by it to set
        /// widths; multiply feet by it to report sizes.
        /// </summary>
        const double MM = 304.8;

        /// <summary>Os tempos da última exportação, para o diário.</summary>
        public static string UltimasFases = "";

        /// <summary>A folha temporária nasce sem carimbo (mais leve de exportar).</summary>
        public static bool HospedeiraLeve = true;

        public static string ExportarImagem(Document doc, ElementId tabelaId, string pasta,
            out double larguraMm, out double alturaMm, out string motivo, double[] largurasMm = null)
        {
            larguraMm = 0; alturaMm = 0; motivo = null;
            var sw = Stopwatch.StartNew();
            try
            {
                var vs = doc?.GetElement(tabelaId) as ViewSchedule;
                if (vs == null) { motivo = "tabela não encontrada"; return null; }
                using (var grupo = new TransactionGroup(doc, "RaltaTix - prévia da tabela"))
                {
                    grupo.Start();
                    try
                    {
                        ViewSheet fl; ScheduleSheetInstance inst;
                        using (var t = new Transaction(doc, "RaltaTix - prévia da tabela"))
                        {
                            t.Start();
                            // With HospedeiraLeve off, the first title block type in the document
                            // is used. If there is none, the sheet falls back to no title block.
                            ElementId carimbo = HospedeiraLeve ? ElementId.InvalidElementId
                                : new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsElementType().FirstElementId() ?? ElementId.InvalidElementId;
                            fl = ViewSheet.Create(doc, carimbo);
                            if (largurasMm != null)
                            {
                                var corpo = vs.GetTableData().GetSectionData(SectionType.Body);
                                // Widths are applied by index only up to the shorter of the two
                                // lengths. Extra requested widths are ignored, and columns without
                                // one keep their own width. Example: 150 mm / 304.8 ≈ 0.492 ft.
                                // These changes live inside the group that is rolled back.
                                for (int i = 0; i < Math.Min(largurasMm.Length, corpo.NumberOfColumns); i++) corpo.SetColumnWidth(i, largurasMm[i] / MM);
                            }
                            // Placed at the origin; only its size is used afterwards, not its
                            // position.
                            inst = ScheduleSheetInstance.Create(doc, fl.Id, tabelaId, XYZ.Zero);
                            doc.Regenerate();
                            t.Commit();
                        }
                        // tPor marks the time taken to create the sheet and place the schedule;
                        // the rest is the export.
                        long tPor = sw.ElapsedMilliseconds;
                        BoundingBoxXYZ cx = inst.get_BoundingBox(fl);
                        // The size stays 0 x 0 when the instance has no box on the sheet.
                        if (cx != null) { larguraMm = (cx.Max.X - cx.Min.X) * MM; alturaMm = (cx.Max.Y - cx.Min.Y) * MM; }
                        string arquivo = ExportadorDeFolhaTemporaria.Exportar(doc, fl.Id, pasta, "tabela" + ElementIdCompat.ValorId(tabelaId), 2400);
                        UltimasFases = "pôr=" + tPor + " exportar=" + (sw.ElapsedMilliseconds - tPor);
                        // A null file still leaves the measured size in the out parameters.
                        if (arquivo == null) motivo = "o Revit não gerou a imagem";
                        return arquivo;
                    }
                    finally { if (grupo.HasStarted()) grupo.RollBack(); }   // a folha e as larguras não ficam no modelo
                }
            }
            catch (Exception e) { motivo = e.Message; return null; }
        }

        /// <summary>O título, o cabeçalho e as linhas da tabela (até 200), como texto.</summary>
        public static TabelaPrevia Ler(Document doc, ElementId tabelaId, out string motivo)
        {
            motivo = null;
            try
            {
                var vs = doc?.GetElement(tabelaId) as ViewSchedule;
                if (vs == null) { motivo = "tabela não encontrada"; return null; }
                var td = vs.GetTableData();
                var t = new TabelaPrevia { Titulo = vs.Name ?? "" };
                // The header has no row cap. The body is capped at 200 rows, while TotalLinhas
                // keeps the real count, so callers can tell when the list was cut short.
                t.Cabecalho.AddRange(_Linhas(td.GetSectionData(SectionType.Header), int.MaxValue));
                var corpo = td.GetSectionData(SectionType.Body);
                t.Linhas.AddRange(_Linhas(corpo, 200));
                t.TotalLinhas = corpo?.NumberOfRows ?? 0;
                t.TotalColunas = corpo?.NumberOfColumns ?? 0;
                return t;
            }
            catch (Exception e) { motivo = e.Message; return null; }
        }

        /// <summary>
        /// Runs lazily: each row is read only when the caller enumerates it. A null section yields
        /// nothing, and teto caps the number of rows.
        /// </summary>
        static IEnumerable<string[]> _Linhas(TableSectionData s, int teto)
        {
            if (s == null) yield break;
            for (int r = 0; r < Math.Min(s.NumberOfRows, teto); r++)
                yield return Enumerable.Range(0, s.NumberOfColumns).Select(c => s.GetCellText(r, c)).ToArray();
        }
    }
}
