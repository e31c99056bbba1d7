/*
 * Finds which elevation markers host given elevation views, and deletes markers that no longer
 * hold any elevation. MarcadorDaElevacao handles one view by calling MarcadoresDe, which scans
 * every ElevationMarker in the document once and maps each requested view's long id to the first
 * marker found holding it. ApagarMarcadoresVazios works on marker ids and deletes only markers
 * whose HasElevations reports false. Revit calls are wrapped, so a failure gives false, null, a
 * partial map or a skipped marker instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Artemis.BackEnd.Detalhamento;

namespace CriarVistas
{
    public static class ElevacaoRevitCV
    {
        /// <summary>
        /// True only for a ViewSection whose ViewType is Elevation, so sections and other views are
        /// rejected; any exception while reading the view gives false.
        /// </summary>
        public static bool EhElevacao(View v)
        {
            try
            {
                return v is ViewSection && v.ViewType == ViewType.Elevation;
            }
            catch { return false; }
        }

        public static ElevationMarker MarcadorDaElevacao(Document doc, ElementId vistaId)
        {
            if (doc == null || vistaId == null || vistaId == ElementId.InvalidElementId) return null;

            ElevationMarker m;
            // Runs the bulk scan with a one-element set; the map is keyed by ValorId, so the
            // lookup uses that same conversion.
            if (MarcadoresDe(doc, new[] { vistaId }).TryGetValue(vistaId.ValorId(), out m))
                return m;
            return null;
        }

        public static Dictionary<long, ElevationMarker> MarcadoresDe(Document doc, IEnumerable<ElementId> vistas)
        {
            var resultado = new Dictionary<long, ElevationMarker>();
            if (doc == null || vistas == null) return resultado;

            // Null ids are dropped and duplicates collapse in the set; when nothing is left, the
            // method returns before the document-wide collector runs.
            var alvos = new HashSet<long>(vistas.Where(i => i != null).Select(i => i.ValorId()));
            if (alvos.Count == 0) return resultado;

            try
            {
                foreach (var el in new FilteredElementCollector(doc).OfClass(typeof(ElevationMarker)))
                {
                    ElevationMarker m = el as ElevationMarker;
                    if (m == null) continue;

                    // Falls back to four slots if MaximumViewCount throws; a slot that throws or
                    // holds no view is skipped below.
                    int nMax = 4;
                    try { nMax = m.MaximumViewCount; } catch { }

                    for (int k = 0; k < nMax; k++)
                    {
                        ElementId vid = null;
                        try { vid = m.GetViewId(k); } catch { }
                        if (vid == null || vid == ElementId.InvalidElementId) continue;

                        long key = vid.ValorId();

                        // A view already mapped keeps its first marker, and ids that were not
                        // requested are ignored.
                        if (alvos.Contains(key) && !resultado.ContainsKey(key))
                            resultado[key] = m;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure mid-scan still returns the entries already found; the log call is
                // guarded too, so logging cannot throw out of here.
                try { DiagVistas.Log("[CV] elevacao: varredura dos marcadores falhou: " + ex.Message); } catch { }
            }
            return resultado;
        }

        public static int ApagarMarcadoresVazios(Document doc, IEnumerable<ElementId> marcadores, Action<string> diario = null)
        {
            int apagados = 0;
            if (doc == null || marcadores == null) return 0;

            // Distinct keeps a repeated id from being deleted twice.
            foreach (var id in marcadores.Distinct())
            {
                try
                {
                    ElevationMarker m = doc.GetElement(id) as ElevationMarker;
                    if (m == null) continue;

                    // Starts as true, so a marker whose state cannot be read is kept, not deleted.
                    bool temElev = true;
                    try { temElev = m.HasElevations(); } catch { }
                    if (temElev) continue;

                    doc.Delete(id);
                    apagados++;
                }
                catch (Exception ex)
                {
                    // The diario callback is optional; when it is null the failure message is
                    // dropped and the loop moves to the next id.
                    try { if (diario != null) diario("[CV] elevacao: marcador " + id.ValorId() + " vazio nao apagado: " + ex.Message); } catch { }
                }
            }
            return apagados;
        }
    }
}
