/*
 * Produces a PNG of a title block, either the one already placed on a sheet or the drawing of a
 * title block type on a throwaway sheet whose transaction group is rolled back. Both public
 * methods lead into _RecorteDoCarimbo, which exports the whole sheet through
 * ExportadorDeFolhaTemporaria and then crops the title block's box out of that image with
 * RecorteDeImagem. Errors do not escape: the path comes back null and the reason goes in motivo.
 * UltimasFases is static and rewritten by each call that reaches the export, so it only reflects
 * the latest one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    /// <summary>
    /// A imagem do carimbo: o da prancha (recortado da imagem da folha) ou o desenho de um tipo de carimbo
    /// (numa folha temporária, desfeita no fim).
    /// </summary>
    public static class PreviaDeCarimbo
    {
        /// <summary>Os tempos da última exportação, para o diário.</summary>
        public static string UltimasFases = "";

        /// <summary>
        /// Only reads the model, so no transaction is opened here. The sheet id in the file name
        /// keeps images of different sheets apart.
        /// </summary>
        public static string ExportarDaFolha(Document doc, ElementId folhaId, string pasta, out string motivo)
        {
            motivo = null;
            var sw = Stopwatch.StartNew();
            try
            {
                var fl = doc?.GetElement(folhaId) as ViewSheet;
                if (fl == null) { motivo = "prancha não encontrada"; return null; }
                return _RecorteDoCarimbo(doc, fl, pasta, "carimbo_folha" + ElementIdCompat.ValorId(folhaId), sw, out motivo);
            }
            catch (Exception e) { motivo = e.Message; return null; }
        }

        /// <summary>
        /// The sheet is created and regenerated in an inner committed transaction so that it exists
        /// when it is exported. The group around it is rolled back in the finally, so the sheet
        /// goes away whether the export succeeds, fails or throws.
        /// </summary>
        public static string Exportar(Document doc, ElementId tipoId, string pasta, out string motivo)
        {
            motivo = null;
            var sw = Stopwatch.StartNew();
            try
            {
                if (!(doc?.GetElement(tipoId) is FamilySymbol)) { motivo = "tipo de carimbo não encontrado"; return null; }
                using (var grupo = new TransactionGroup(doc, "RaltaTix - prévia do carimbo"))
                {
                    grupo.Start();
                    try
                    {
                        ViewSheet fl;
                        using (var t = new Transaction(doc, "RaltaTix - prévia do carimbo"))
                        {
                            t.Start();
                            fl = ViewSheet.Create(doc, tipoId);
                            doc.Regenerate();
                            t.Commit();
                        }
                        return _RecorteDoCarimbo(doc, fl, pasta, "carimbo_tipo" + ElementIdCompat.ValorId(tipoId), sw, out motivo);
                    }
                    finally { if (grupo.HasStarted()) grupo.RollBack(); }   // a folha temporária não fica no modelo
                }
            }
            catch (Exception e) { motivo = e.Message; return null; }
        }

        // exporta a folha e recorta a caixa do carimbo dela
        static string _RecorteDoCarimbo(Document doc, ViewSheet fl, string pasta, string nome, Stopwatch sw, out string motivo)
        {
            motivo = null;
            // Only the first title block owned by this sheet is used. A sheet with more than one
            // gives whichever the collector yields first.
            var car = new FilteredElementCollector(doc, fl.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType()
                .FirstOrDefault(e => e.OwnerViewId == fl.Id);
            if (car == null) { motivo = "a prancha não tem carimbo"; return null; }
            BoundingBoxXYZ cx = car.get_BoundingBox(fl);
            BoundingBoxUV folha = fl.Outline;
            long tLer = sw.ElapsedMilliseconds;
            string arquivo = ExportadorDeFolhaTemporaria.Exportar(doc, fl.Id, pasta, nome, 2400);
            // tLer is the time spent finding and measuring the title block; the export time is the
            // rest.
            UltimasFases = "ler=" + tLer + " exportar=" + (sw.ElapsedMilliseconds - tLer);
            if (arquivo == null) { motivo = "o Revit não gerou a imagem"; return null; }
            // Without a box or an outline, the uncropped image of the whole sheet is returned
            // instead of failing.
            if (cx == null || folha == null) return arquivo;
            double lar = folha.Max.U - folha.Min.U, alt = folha.Max.V - folha.Min.V;
            if (lar <= 0 || alt <= 0) return arquivo;
            string saida = Path.Combine(pasta, nome + "_recorte_" + DateTime.UtcNow.Ticks + ".png");
            // Turns the title block box from sheet coordinates into fractions of the sheet
            // outline, flipping Y because image rows grow downward while sheet V grows upward.
            // Example: outline U 0..2.76 and V 0..1.95 with box X 2.0..2.76 and Y 0..0.5 gives
            // left 0.725, top (1.95-0.5)/1.95 ≈ 0.744, right 1.0 and bottom 1.0.
            return RecorteDeImagem.Pedaco(arquivo, (cx.Min.X - folha.Min.U) / lar, (folha.Max.V - cx.Max.Y) / alt,
                (cx.Max.X - folha.Min.U) / lar, (folha.Max.V - cx.Min.Y) / alt, saida);
        }
    }
}
