/*
 * For each chosen floor plan, gives a dashed projection line to every pipe lying wholly between
 * the plan's level and the next level down, tallying views, overrides and warnings in a
 * ResultadoTracejar. The caller owns the transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace ProdutividadeArtemis.TracejarTubos
{
    public class ResultadoTracejar
    {
        /// <summary>
        /// Counts plan views that passed the filters, even when none of their pipes was dashed.
        /// </summary>
        public int VistasProcessadas;
        /// <summary>
        /// Counts overrides applied per view, so a pipe dashed in two plans counts twice.
        /// </summary>
        public int TubosTracejados;
        public List<string> Avisos = new List<string>();
    }

    /// <summary>Nas plantas, os tubos que correm abaixo do nível da planta e acima do nível de baixo (sob a
    /// laje, escondidos) ficam com linha tracejada. A transação fica a cargo de quem chama.</summary>
    public static class TracejarTubosAction
    {
        public static ResultadoTracejar Aplicar(Document doc, bool somenteVistaAtiva)
        {
            var r = new ResultadoTracejar();
            // The first line pattern whose name contains "dash" or "tracej" is used
            var padrao = new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement))
                .FirstOrDefault(p => p.Name.IndexOf("dash", StringComparison.OrdinalIgnoreCase) >= 0
                    || p.Name.IndexOf("tracej", StringComparison.OrdinalIgnoreCase) >= 0);
            // Without a dashed pattern nothing is overridden and the result carries zero counts
            // and this warning.
            if (padrao == null) { r.Avisos.Add("Nenhum padrao de linha tracejado no projeto."); return r; }

            // With somenteVistaAtiva, an active view that is not a plan is dropped by the filter
            // below, leaving VistasProcessadas at 0.
            var vistas = somenteVistaAtiva ? new List<Element> { doc.ActiveView } : new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).ToList();
            var niveis = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().Select(n => n.Elevation).ToList();
            var tubos = new FilteredElementCollector(doc).OfClass(typeof(Pipe)).ToList();
            var ogs = new OverrideGraphicSettings().SetProjectionLinePatternId(padrao.Id);
            foreach (ViewPlan v in vistas.OfType<ViewPlan>().Where(v => !v.IsTemplate && v.GenLevel != null))
            {
                double topo = v.GenLevel.Elevation;
                // The level below is the highest elevation under topo; with none, double.MinValue
                // leaves only the upper limit.
                double baixo = niveis.Where(z => z < topo - 1e-6).DefaultIfEmpty(double.MinValue).Max();
                r.VistasProcessadas++;
                foreach (Element t in tubos)
                {
                    var c = (t.Location as LocationCurve)?.Curve;
                    if (c == null) continue;
                    double zMax = Math.Max(c.GetEndPoint(0).Z, c.GetEndPoint(1).Z), zMin = Math.Min(c.GetEndPoint(0).Z, c.GetEndPoint(1).Z);
                    // Both ends must lie strictly between the two levels. With levels at 0, 10 and
                    // 20 ft and a plan at 20, a pipe from z 12 to 15 is dashed, while one from 8
                    // to 15 or from 15 to 20 is not.
                    if (zMax >= topo || zMin <= baixo) continue;
                    v.SetElementOverrides(t.Id, ogs);
                    r.TubosTracejados++;
                }
            }
            return r;
        }
    }
}
