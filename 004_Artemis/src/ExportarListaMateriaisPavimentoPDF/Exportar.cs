/*
 * Builds an HTML report of the same plumbing elements, with one heading and one table per level,
 * and opens it through the shell so it can be printed to PDF. Collection follows the same steps as
 * the CSV export: a level-name lookup, one collector per category, and one _Item per element
 * filled by helpers that return placeholders. Items are grouped first by level, then within each
 * level by category, system, family, type and diameter. Each table ends with a subtotal row, and
 * the footer gives the table-row and element counts. The file is written to the temp folder under
 * a timestamped name, with no save dialog, and the model is only read.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ExportarListaMateriaisPavimentoPDF
{
    [Transaction(TransactionMode.Manual)]
    public class Exportar : IExternalCommand
    {
        private static readonly BuiltInCategory[] CATS = _MontarCats();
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
            var doc  = data.Application.ActiveUIDocument.Document;
            // The document title appears, escaped, in both the page title and the header line.
            var nome = doc.Title ?? "Modelo";

            var niveis = new Dictionary<long, string>();
            foreach (Level l in new FilteredElementCollector(doc).OfClass(typeof(Level)).ToElements().Cast<Level>())
                niveis[l.Id.ValorId()] = l.Name;

            var itens = new List<_Item>();
            foreach (var cat in CATS)
            {
                foreach (Element el in new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType().ToElements())
                {
                    // A failure on one element skips only that element, so the report may list
                    // fewer elements than the model holds.
                    try
                    {
                        var tipo = doc.GetElement(el.GetTypeId());
                        itens.Add(new _Item
                        {
                            Pavimento    = _GetPavimento(el, niveis),
                            Categoria    = CAT_LABEL.ContainsKey(cat) ? CAT_LABEL[cat] : "Outro",
                            Sistema      = _GetSistema(el),
                            Familia      = _P(el, "Family") ?? _P(tipo, "Family Name") ?? tipo?.Name ?? "?",
                            Tipo         = tipo?.Name ?? "?",
                            Diametro     = _GetDiametro(el),
                            Comprimento  = _GetComprimento(el),
                        });
                    }
                    catch { }
                }
            }

            if (!itens.Any())
            {
                TaskDialog.Show("RaltaTix", "Nenhum elemento MEP encontrado.");
                return Result.Cancelled;
            }

            // Sections are ordered by the level name as text, not by elevation, and "(Sem nível)"
            // is sorted like any other name.
            var pavimentos = itens.GroupBy(i => i.Pavimento).OrderBy(g => g.Key);

            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html><html><head><meta charset='utf-8'>");
            sb.AppendLine("<title>Lista por Pavimento — " + _Esc(nome) + "</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("body{font-family:'Segoe UI',sans-serif;margin:32px;color:#1E3A6A}");
            sb.AppendLine("h1{font-size:22px;border-bottom:3px solid #1E50A0;padding-bottom:8px}");
            sb.AppendLine("h2{font-size:16px;color:#4A3880;margin-top:28px;border-bottom:2px solid #4A3880;padding-bottom:4px}");
            sb.AppendLine("h3{font-size:13px;color:#6B7888;margin-top:4px}");
            sb.AppendLine("table{border-collapse:collapse;width:100%;margin:8px 0 16px}");
            sb.AppendLine("th{background:#1E50A0;color:white;padding:6px 10px;text-align:left;font-size:11px}");
            sb.AppendLine("td{padding:5px 10px;border-bottom:1px solid #E0E4EC;font-size:11px}");
            sb.AppendLine("tr:nth-child(even){background:#F5F7FA}");
            sb.AppendLine(".num{text-align:right}");
            sb.AppendLine(".sub{background:#E8ECF8;font-weight:bold}");
            sb.AppendLine(".footer{margin-top:24px;font-size:10px;color:#9BA8C0}");
            sb.AppendLine("@page{size:landscape}");
            sb.AppendLine("</style></head><body>");
            sb.AppendLine("<h1>Lista de Materiais por Pavimento</h1>");
            sb.AppendLine("<h3>" + _Esc(nome) + " — " + System.DateTime.Now.ToString("dd/MM/yyyy HH:mm") + "</h3>");

            int total = 0;
            foreach (var gp in pavimentos)
            {
                sb.AppendLine("<h2>" + _Esc(gp.Key) + "</h2>");
                // Lengths are converted to metres per group, before the subtotal: two pipes of 10
                // and 5 ft in one group give CompM 4.572, shown as "4.57". Ordering uses only
                // category and system, so rows within a system keep their grouping order.
                var linhas = gp
                    .GroupBy(i => new { i.Categoria, i.Sistema, i.Familia, i.Tipo, i.Diametro })
                    .Select(g => new { g.Key.Categoria, g.Key.Sistema, g.Key.Familia, g.Key.Tipo,
                        g.Key.Diametro, Qtd = g.Count(), CompM = g.Sum(i => i.Comprimento) * 0.3048 })
                    .OrderBy(g => g.Categoria).ThenBy(g => g.Sistema)
                    .ToList();

                sb.AppendLine("<table><tr><th>Categoria</th><th>Sistema</th><th>Família</th>");
                sb.AppendLine("<th>Tipo</th><th>Diâmetro</th><th>Qtd</th><th>Comp. (m)</th></tr>");
                // sq and sc start again at zero for each level, so the subtotal covers only that
                // section.
                int sq = 0; double sc = 0;
                foreach (var g in linhas)
                {
                    sb.Append("<tr><td>" + _Esc(g.Categoria) + "</td><td>" + _Esc(g.Sistema) + "</td>");
                    sb.Append("<td>" + _Esc(g.Familia) + "</td><td>" + _Esc(g.Tipo) + "</td>");
                    sb.Append("<td>" + _Esc(g.Diametro) + "</td><td class='num'>" + g.Qtd + "</td>");
                    // A group with zero length shows an empty cell, but it still adds its count to
                    // sq.
                    sb.AppendLine("<td class='num'>" + (g.CompM > 0 ? g.CompM.ToString("F2") : "") + "</td></tr>");
                    sq += g.Qtd; sc += g.CompM;
                }
                // colspan 5 spans the five text columns, so the subtotal quantity and length line
                // up under Qtd and Comp. (m).
                sb.AppendLine("<tr class='sub'><td colspan='5'>Subtotal — " + _Esc(gp.Key) + "</td><td class='num'>" + sq + "</td><td class='num'>" + (sc > 0 ? sc.ToString("F2") : "") + "</td></tr>");
                sb.AppendLine("</table>");
                // total counts table rows (groups), while itens.Count in the footer counts
                // elements. For example, 40 pipes in 3 groups add 3 here.
                total += linhas.Count;
            }

            sb.AppendLine("<p class='footer'>Gerado por RaltaTix — " + total + " linhas, " + itens.Count + " elementos. Ctrl+P para salvar como PDF.</p>");
            sb.AppendLine("</body></html>");

            var path = Path.Combine(Path.GetTempPath(), "RaltaTix_Materiais_Pavimento_" +
                System.DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".html");
            // Encoding.UTF8 writes a BOM, which agrees with the meta charset tag at the top of the
            // page.
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            // UseShellExecute is required to open a non-executable path with its default handler,
            // which is usually the browser; on .NET Core it defaults to false.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });

            return Result.Succeeded;
        }

        /// <summary>
        /// Uses the same fallback order as the CSV export: the first of the three level parameters
        /// the element has, then el.LevelId, then "(Sem nível)".
        /// </summary>
        private static string _GetPavimento(Element el, Dictionary<long, string> niveis)
        {
            var p = el.get_Parameter(BuiltInParameter.RBS_START_LEVEL_PARAM)
                  ?? el.get_Parameter(BuiltInParameter.INSTANCE_FREE_HOST_PARAM)
                  ?? el.get_Parameter(BuiltInParameter.FAMILY_HOST_LEVEL_PARAM);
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
        /// Matches parameters by definition name and returns the first one with a value, formatted
        /// if possible. It returns null for a null element or no match, so callers can chain ??.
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
        /// Tries connector systems on family instances, then the system parameters (where empty
        /// means missing), then a pipe's MEPSystem; otherwise it returns "".
        /// </summary>
        private static string _GetSistema(Element el)
        {
            try { if (el is FamilyInstance fi && fi.MEPModel?.ConnectorManager != null) foreach (Connector c in fi.MEPModel.ConnectorManager.Connectors) if (c.MEPSystem != null) return c.MEPSystem.Name ?? ""; }
            catch { }
            var s = _P(el, "System Type") ?? _P(el, "System Name");
            if (!string.IsNullOrEmpty(s)) return s;
            try { if (el is Autodesk.Revit.DB.Plumbing.Pipe p && p.MEPSystem != null) return p.MEPSystem.Name ?? ""; }
            catch { }
            return "";
        }

        /// <summary>
        /// Returns formatted text, so the project's display units decide which diameters group
        /// together.
        /// </summary>
        private static string _GetDiametro(Element el)
        {
            var p = el.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
            if (p != null && p.HasValue) return p.AsValueString() ?? "";
            return _P(el, "Diameter") ?? "";
        }

        /// <summary>
        /// Only curve elements have this parameter; fittings and fixtures yield 0 ft.
        /// </summary>
        private static double _GetComprimento(Element el)
        {
            var p = el.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
            return p != null && p.HasValue ? p.AsDouble() : 0.0;
        }

        /// <summary>
        /// '&amp;' is replaced first so the entities added afterwards are not escaped twice:
        /// a&lt;b&amp;c becomes a&amp;lt;b&amp;amp;c. Quotes are left as they are, because every
        /// call site places the result in element text, not in an attribute.
        /// </summary>
        private static string _Esc(string s)
            => string.IsNullOrEmpty(s) ? "" : s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

        /// <summary>
        /// One entry per element before grouping; Comprimento is in feet.
        /// </summary>
        private class _Item
        {
            public string Pavimento, Categoria, Sistema, Familia, Tipo, Diametro;
            public double Comprimento;
        }
    }
}
