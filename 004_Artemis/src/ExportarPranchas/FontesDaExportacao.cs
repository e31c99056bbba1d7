/*
 * Finds the fonts used by the text note, dimension and tag types that appear on the given sheets
 * and their placed views, then checks those fonts against the families installed on this machine.
 * LevantarEAvaliar first collects one FonteUsada per element type through _LevantarFontesUsadas.
 * It then builds a name predicate from InstalledFontCollection and hands both to
 * FontesPreflightCore.Avaliar, which produces the warnings. A single set of type ids is shared
 * across every sheet, view and collector, so a type used many times gives at most one entry.
 * Failures are swallowed per view and per type, so a partial list is still evaluated.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.Linq;
using Autodesk.Revit.DB;

namespace ExportarPranchas
{
    public static class FontesDaExportacao
    {
        public static List<AvisoFonte> LevantarEAvaliar(Document doc, IEnumerable<ViewSheet> sheets, bool incluiPdf = true)
        {
            List<FonteUsada> usadas = _LevantarFontesUsadas(doc, sheets);
            // VerificadorDeInstaladas returns null when the listing throws or yields no names.
            // Avaliar then counts every font as installed, so a failed font listing produces no
            // missing-font warnings rather than a warning for every font.
            Func<string, bool> instalada = FontesPreflightCore.VerificadorDeInstaladas(_FontesInstaladasNestaMaquina);
            return FontesPreflightCore.Avaliar(usadas, instalada, incluiPdf);
        }

        private static IEnumerable<string> _FontesInstaladasNestaMaquina()
        {
            List<string> nomes = new List<string>();
            // The collection is disposable, so the family names are copied into a plain list
            // before the using block disposes it.
            using (InstalledFontCollection coll = new InstalledFontCollection())
            {
                foreach (System.Drawing.FontFamily f in coll.Families) nomes.Add(f.Name);
            }
            return nomes;
        }

        private static List<FonteUsada> _LevantarFontesUsadas(Document doc, IEnumerable<ViewSheet> sheets)
        {
            List<FonteUsada> usadas = new List<FonteUsada>();
            // A null document or sheet list gives an empty list, which Avaliar turns into no
            // warnings.
            if (doc == null || sheets == null) return usadas;

            // Type ids are unique across categories, so one set can serve text, dimension and tag
            // types alike.
            HashSet<ElementId> tiposVistos = new HashSet<ElementId>();
            foreach (ViewSheet sh in sheets)
            {
                if (sh == null || !sh.IsValidObject) continue;
                List<ElementId> vistasDaPrancha = new List<ElementId>();
                // If the placed views can't be read, only the sheet itself is scanned.
                try { vistasDaPrancha.AddRange(sh.GetAllPlacedViews()); } catch { }
                // The sheet's own id is added so annotations drawn directly on the sheet are
                // scanned too. Distinct below drops the sheet if it is already in the list.
                vistasDaPrancha.Add(sh.Id);

                foreach (ElementId vid in vistasDaPrancha.Distinct())
                {
                    _ColetarTextNoteTypes(doc, vid, tiposVistos, usadas);
                    _ColetarDimensionTypes(doc, vid, tiposVistos, usadas);
                    _ColetarTagTypes(doc, vid, tiposVistos, usadas);
                }
            }
            return usadas;
        }

        private static void _ColetarTextNoteTypes(Document doc, ElementId vid, HashSet<ElementId> tiposVistos, List<FonteUsada> usadas)
        {
            try
            {
                // A collector given a view id returns only elements visible in that view.
                // Filtering by the TextNote class yields instances, whose type is then looked up.
                foreach (Element e in new FilteredElementCollector(doc, vid).OfClass(typeof(TextNote)))
                {
                    TextNote tn = e as TextNote;
                    if (tn == null) continue;
                    ElementId tid = tn.GetTypeId();
                    // Set.Add returns false for an id that was already seen, so each type is read
                    // once. The id is recorded before the font is read, so a type whose font read
                    // fails is not retried from another view.
                    if (tid == ElementId.InvalidElementId || !tiposVistos.Add(tid)) continue;
                    Element tipo = doc.GetElement(tid);
                    if (tipo != null) _AdicionarDoTipo(usadas, tipo, "Texto");
                }
            }
            catch { }
        }

        private static void _ColetarDimensionTypes(Document doc, ElementId vid, HashSet<ElementId> tiposVistos, List<FonteUsada> usadas)
        {
            try
            {
                foreach (Element e in new FilteredElementCollector(doc, vid).OfClass(typeof(Dimension)))
                {
                    Dimension d = e as Dimension;
                    if (d == null) continue;
                    ElementId tid = d.GetTypeId();
                    if (tid == ElementId.InvalidElementId || !tiposVistos.Add(tid)) continue;
                    Element tipo = doc.GetElement(tid);
                    if (tipo != null) _AdicionarDoTipo(usadas, tipo, "Cota");
                }
            }
            catch { }
        }

        private static void _ColetarTagTypes(Document doc, ElementId vid, HashSet<ElementId> tiposVistos, List<FonteUsada> usadas)
        {
            try
            {
                foreach (Element e in new FilteredElementCollector(doc, vid).OfClass(typeof(IndependentTag)))
                {
                    IndependentTag it = e as IndependentTag;
                    if (it == null) continue;
                    ElementId tid = it.GetTypeId();
                    if (tid == ElementId.InvalidElementId || !tiposVistos.Add(tid)) continue;
                    Element tipo = doc.GetElement(tid);
                    if (tipo != null) _AdicionarDoTipo(usadas, tipo, "Tag");
                }
            }
            catch { }
        }

        /// <summary>
        /// Turns an element type into a FonteUsada. The font name is required: a missing, empty or
        /// blank TEXT_FONT adds nothing. The category label supplied by the caller later appears in
        /// the warning text.
        /// </summary>
        private static void _AdicionarDoTipo(List<FonteUsada> usadas, Element tipo, string categoria)
        {
            try
            {
                Parameter pFonte = tipo.get_Parameter(BuiltInParameter.TEXT_FONT);
                if (pFonte == null || !pFonte.HasValue) return;
                string nome = pFonte.AsString();
                if (string.IsNullOrWhiteSpace(nome)) return;

                bool negrito = false;
                // Bold is read in its own try so that a failure leaves negrito false instead of
                // dropping the whole entry.
                try
                {
                    Parameter pB = tipo.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD);
                    // The bold parameter is an integer flag; any nonzero value counts as bold.
                    negrito = pB != null && pB.HasValue && pB.AsInteger() != 0;
                }
                catch { }

                usadas.Add(new FonteUsada
                {
                    Nome = nome,
                    Negrito = negrito,
                    OrigemTipo = tipo.Name,
                    Categoria = categoria
                });
            }
            catch { }
        }
    }
}
