/*
 * Exports a semicolon-separated CSV that summarises pipes, fittings, accessories and plumbing
 * fixtures per level. Execute asks for the target file first, builds a level-name lookup, and then
 * reads every placed element of the four categories into an _Item. The helper methods fill each
 * _Item by trying several parameters in turn and return placeholders instead of failing. Items
 * that share level, category, system, family, type and diameter collapse into one counted row with
 * summed length, and the rows are written with a UTF-8 BOM. No transaction is opened, so the model
 * is only read.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;

namespace ExportarListaMateriaisPavimentoExcel
{
    [Transaction(TransactionMode.Manual)]
    public class Exportar : IExternalCommand
    {
        private static readonly BuiltInCategory[] CATS = _MontarCats();
        /// <summary>
        /// Supplies the Categoria column text; a category without an entry here would be written as
        /// "Outro", though every entry in CATS currently has one.
        /// </summary>
        private static readonly Dictionary<BuiltInCategory, string> CAT_LABEL = new()
        {
            { BuiltInCategory.OST_PipeCurves,       "Tubo" },
            { BuiltInCategory.OST_PipeFitting,      "Conexão" },
            { BuiltInCategory.OST_PipeAccessory,    "Acessório" },
            { BuiltInCategory.OST_PlumbingFixtures, "Peça Hidr." },
        };

        private static BuiltInCategory[] _MontarCats()
        {
            return new List<BuiltInCategory>
            {
                BuiltInCategory.OST_PipeCurves,
                BuiltInCategory.OST_PipeFitting,
                BuiltInCategory.OST_PipeAccessory,
                BuiltInCategory.OST_PlumbingFixtures,
            }.ToArray();
        }

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var doc    = data.Application.ActiveUIDocument.Document;
            var salvar = new SaveFileDialog
            {
                Title      = "Exportar Lista de Materiais por Pavimento",
                Filter     = "CSV (Excel) (*.csv)|*.csv",
                DefaultExt = ".csv",
                FileName   = "Lista_Materiais_Pavimento_" + System.DateTime.Now.ToString("yyyyMMdd") + ".csv",
            };
            // Cancelling the dialog returns before any model query, so nothing is collected or
            // written.
            if (salvar.ShowDialog() != true) return Result.Cancelled;

            // Keys are the ValorId of each level's Id; _GetPavimento converts element level ids
            // the same way, so lookups match.
            var niveis = new Dictionary<long, string>();
            foreach (Level l in new FilteredElementCollector(doc).OfClass(typeof(Level)).ToElements().Cast<Level>())
                niveis[l.Id.ValorId()] = l.Name;

            var itens = new List<_Item>();
            foreach (var cat in CATS)
            {
                // WhereElementIsNotElementType keeps only placed instances, so family types are
                // never counted as materials.
                foreach (Element el in new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType().ToElements())
                {
                    // An exception while reading one element drops only that element; the export
                    // continues with the rest.
                    try
                    {
                        var tipo = doc.GetElement(el.GetTypeId());
                        var pav  = _GetPavimento(el, niveis);
                        // Familia falls back from the instance "Family" parameter to the type's
                        // "Family Name", then to the type name, then to "?"; _P returns null for a
                        // null type, so an element with no type ends on "?".
                        itens.Add(new _Item
                        {
                            Pavimento   = pav,
                            Categoria   = CAT_LABEL.ContainsKey(cat) ? CAT_LABEL[cat] : "Outro",
                            Sistema     = _GetSistema(el),
                            Familia     = _P(el, "Family") ?? _P(tipo, "Family Name") ?? tipo?.Name ?? "?",
                            Tipo        = tipo?.Name ?? "?",
                            Diametro    = _GetDiametro(el),
                            Comprimento = _GetComprimento(el),
                        });
                    }
                    catch { }
                }
            }

            // With nothing collected, the user gets a message and no file is created.
            if (!itens.Any())
            {
                TaskDialog.Show("RaltaTix", "Nenhum elemento MEP encontrado.");
                return Result.Cancelled;
            }

            // Length is summed, not part of the key. For example, three pipes with identical key
            // fields and lengths of 10, 5 and 0 ft become one row with Qtd 3 and Comp 15. Sorting
            // stops at Familia, so rows that differ only in Tipo or Diametro keep their grouping
            // order.
            var linhas = itens.GroupBy(i => new { i.Pavimento, i.Categoria, i.Sistema, i.Familia, i.Tipo, i.Diametro })
                .Select(g => new { g.Key.Pavimento, g.Key.Categoria, g.Key.Sistema, g.Key.Familia,
                    g.Key.Tipo, g.Key.Diametro, Qtd = g.Count(), Comp = g.Sum(i => i.Comprimento) })
                .OrderBy(g => g.Pavimento).ThenBy(g => g.Categoria).ThenBy(g => g.Sistema).ThenBy(g => g.Familia)
                .ToList();

            var sb = new StringBuilder();
            sb.AppendLine("Pavimento;Categoria;Sistema;Família;Tipo;Diâmetro;Qtd;Comprimento (m)");
            foreach (var l in linhas)
            {
                // Revit lengths are in feet, and multiplying by 0.3048 gives metres: 15 ft becomes
                // 4.572, written as "4.57" with the current culture's decimal separator. Groups
                // totalling 0, such as fittings with no length parameter, get an empty cell.
                var comp = l.Comp > 0 ? (l.Comp * 0.3048).ToString("F2") : "";
                sb.AppendLine(string.Join(";", _Esc(l.Pavimento), _Esc(l.Categoria), _Esc(l.Sistema), _Esc(l.Familia), _Esc(l.Tipo), _Esc(l.Diametro), l.Qtd.ToString(), comp));
            }

            // The BOM lets spreadsheet programs such as Excel detect UTF-8 and show accented
            // headers like "Família" correctly.
            File.WriteAllText(salvar.FileName, sb.ToString(), new UTF8Encoding(true));
            TaskDialog.Show("RaltaTix", linhas.Count + " linha(s) exportadas para:\n" + salvar.FileName);
            return Result.Succeeded;
        }

        /// <summary>
        /// Uses the first of the three level parameters the element has, even if it is empty. If
        /// that parameter yields no known level, the code falls back to el.LevelId, and then to
        /// "(Sem nível)".
        /// </summary>
        private static string _GetPavimento(Element el, Dictionary<long, string> niveis)
        {
            var p = el.get_Parameter(BuiltInParameter.RBS_START_LEVEL_PARAM);
            if (p == null) p = el.get_Parameter(BuiltInParameter.INSTANCE_FREE_HOST_PARAM);
            if (p == null) p = el.get_Parameter(BuiltInParameter.FAMILY_HOST_LEVEL_PARAM);
            if (p != null && p.HasValue)
            {
                var lid = p.AsElementId();
                if (lid != null && niveis.TryGetValue(lid.ValorId(), out var n)) return n;
            }
            if (el.LevelId != null && el.LevelId != ElementId.InvalidElementId && niveis.TryGetValue(el.LevelId.ValorId(), out var ln))
                return ln;
            return "(Sem nível)";
        }

        /// <summary>
        /// Scans every parameter by definition name, and the first match that has a value wins. The
        /// formatted value is preferred, with the raw string as a fallback. Returns null for a null
        /// element or no match, which lets callers chain ?? fallbacks; parameters that throw are
        /// skipped.
        /// </summary>
        private static string _P(Element el, string nome)
        {
            if (el == null) return null;
            foreach (Parameter p in el.Parameters)
            {
                try { if (p.Definition.Name == nome && p.HasValue) return p.AsValueString() ?? p.AsString(); }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// The system comes from the first connector of a family instance that belongs to a system,
        /// then from the "System Type" or "System Name" parameters, where an empty string counts as
        /// missing. After that it tries a pipe's own MEPSystem, and otherwise returns "".
        /// </summary>
        private static string _GetSistema(Element el)
        {
            try
            {
                if (el is FamilyInstance fi && fi.MEPModel?.ConnectorManager != null)
                    foreach (Connector c in fi.MEPModel.ConnectorManager.Connectors)
                        if (c.MEPSystem != null) return c.MEPSystem.Name ?? "";
            }
            catch { }
            var s = _P(el, "System Type") ?? _P(el, "System Name");
            if (!string.IsNullOrEmpty(s)) return s;
            try
            {
                if (el is Autodesk.Revit.DB.Plumbing.Pipe pipe && pipe.MEPSystem != null) return pipe.MEPSystem.Name ?? "";
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Returns the diameter as formatted text, so the project's unit display decides how rows
        /// group. It falls back to a "Diameter" parameter, then to "".
        /// </summary>
        private static string _GetDiametro(Element el)
        {
            var p = el.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
            if (p != null && p.HasValue) return p.AsValueString() ?? "";
            return _P(el, "Diameter") ?? "";
        }

        /// <summary>
        /// Only curve elements carry CURVE_ELEM_LENGTH; every other element contributes 0 ft.
        /// </summary>
        private static double _GetComprimento(Element el)
        {
            var p = el.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
            return p != null && p.HasValue ? p.AsDouble() : 0.0;
        }

        /// <summary>
        /// Quotes a field holding ';', '"' or a newline and doubles its inner quotes, so a"b;c
        /// becomes "a""b;c". Null or empty becomes an empty field.
        /// </summary>
        private static string _Esc(string val)
        {
            if (string.IsNullOrEmpty(val)) return "";
            if (val.Contains(";") || val.Contains("\"") || val.Contains("\n"))
                return "\"" + val.Replace("\"", "\"\"") + "\"";
            return val;
        }

        /// <summary>
        /// One instance per model element before grouping; Comprimento stays in feet until output.
        /// </summary>
        private class _Item
        {
            public string Pavimento, Categoria, Sistema, Familia, Tipo, Diametro;
            public double Comprimento;
        }
    }
}
