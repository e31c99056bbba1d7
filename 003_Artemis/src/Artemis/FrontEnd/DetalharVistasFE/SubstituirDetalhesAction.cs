/*
 * Deletes, in one Revit transaction, the independent tags of the given views whose tagged element
 * falls into a detailing stage switched on in the configuration for that view's type, and keeps
 * tags of unmarked stages. Execute walks the views and asks _EtapasDaVista for the stage flags. It
 * collects each view's tags, keeps those that _DaEtapaMarcada accepts, and deletes them in a
 * batch, falling back to one-by-one deletes. _DaEtapaMarcada sorts tags by host category and, for
 * pipes, by tag family name (sets built once by _Nomes) or by slope through _TuboEhVertical. A
 * per-view summary is gathered during the loop and written to BatchLog after the commit, together
 * with the total that Execute returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    // ============================================================================
    // APAGAR ANOTACOES das etapas marcadas - 1 clique, feito para RETOMAR uma detalhacao.
    //
    // Para cada vista: pega as tags dos tipos que caem numa etapa MARCADA para o
    // tipo da vista e APAGA so elas.
    //
    //   - tipos desmarcados sao PRESERVADOS;
    //   - tudo numa transacao so, desfazivel no Ctrl+Z.
    // ============================================================================
    public static class SubstituirDetalhesAction
    {
        /// <summary>
        /// Stage switches for one view type, copied from ArtemisConfig by _EtapasDaVista; a true
        /// field means tags of that stage are deleted.
        /// </summary>
        private class Etapas
        {
            public bool Tubos, Colunas, Pecas, Conexoes, Acessorios, Fluxo, Comprimento;
        }

        /// <summary>
        /// Returns how many tags were deleted, or 0 when nothing was given or the transaction did
        /// not commit. Before each view, progresso (when set) receives the 1-based view index and
        /// the view count, and any exception it throws is ignored.
        /// </summary>
        public static int Execute(Document doc, IList<ElementId> vistasIds, Action<int, int> progresso)
        {
            if (doc == null || vistasIds == null || vistasIds.Count == 0) return 0;

            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The name sets are built once per run and shared by every tag check.
            var famFluxo = _Nomes(ArtemisConfig.TagFluxoFamilia, ArtemisConfig.TagTuboFluxoFamilia);
            var famComp  = _Nomes(ArtemisConfig.TagComprimentoFamilia);

            int apagadas = 0;
            var detalhes = new List<string>();

            using (var tx = new Transaction(doc, "RaltaTix - Substituir detalhes"))
            {
                tx.Start();
                try
                {
                    int n = 0;
                    foreach (var vistaId in vistasIds)
                    {
                        n++;
                        try { if (progresso != null) progresso(n, vistasIds.Count); } catch { }

                        View v = doc.GetElement(vistaId) as View;
                        // Unresolvable ids, invalid views and view templates are skipped without a
                        // log line, so they add nothing to the summary or the total.
                        if (v == null || !v.IsValidObject || v.IsTemplate) continue;

                        Etapas et = _EtapasDaVista(v);
                        // Only plan, ceiling, engineering, area, elevation, 3D, section and detail
                        // views have stages; any other view type is logged and left untouched.
                        if (et == null)
                        {
                            detalhes.Add("  [SUBSTITUIR] vista '" + v.Name + "': tipo de vista sem etapas, nada apagado");
                            continue;
                        }

                        // so tags DESTA vista - as de modelo de outras vistas ficam
                        var tags = new List<ElementId>();
                        // The owned-by-view list and the visible-in-view list can hold the same
                        // tag, so jaVisto keeps each id once, both in the count and in the delete
                        // list.
                        var jaVisto = new HashSet<ElementId>();
                        int total = 0;
                        IEnumerable<Element> colecao;
                        try
                        {
                            // If collecting fails, the view gets an empty list, so it is logged
                            // with zero tags instead of aborting the whole run.
                            colecao = new FilteredElementCollector(doc)
                                          .OfClass(typeof(IndependentTag))
                                          .WherePasses(new ElementOwnerViewFilter(v.Id))
                                          .ToElements();
                            // vista principal ou dependente: tambem pega as tags visiveis nela
                            if (_DivideAnotacoes(v))
                            {
                                colecao = colecao.Concat(new FilteredElementCollector(doc, v.Id)
                                          .OfClass(typeof(IndependentTag))
                                          .ToElements());
                            }
                        }
                        catch { colecao = Enumerable.Empty<Element>(); }

                        foreach (var el in colecao)
                        {
                            IndependentTag tg = el as IndependentTag;
                            if (tg == null || !jaVisto.Add(tg.Id)) continue; // deduplica
                            total++;
                            if (_DaEtapaMarcada(doc, tg, et, famFluxo, famComp)) tags.Add(tg.Id);
                        }

                        int apagadasNaVista = 0;
                        if (tags.Count > 0)
                        {
                            try
                            {
                                // A single batch delete is tried first; apagadasNaVista then
                                // counts the ids handed over, not any other elements removed along
                                // with them.
                                doc.Delete(tags);
                                apagadasNaVista = tags.Count;
                            }
                            catch
                            {
                                // em lote falhou: apaga uma a uma para nao perder o resto
                                foreach (var tagId in tags)
                                {
                                    try
                                    {
                                        // In the fallback, an id that no longer resolves to an
                                        // element is skipped, and a tag whose own delete fails
                                        // stays in place while the loop goes on.
                                        if (doc.GetElement(tagId) != null)
                                        {
                                            doc.Delete(tagId);
                                            apagadasNaVista++;
                                        }
                                    }
                                    catch { }
                                }
                            }
                        }

                        // Running total across views; it is replaced by 0 below if the commit does
                        // not succeed.
                        apagadas += apagadasNaVista;
                        detalhes.Add("  [SUBSTITUIR] vista '" + v.Name + "': " + total
                                     + " tag(s) na vista, " + tags.Count + " das etapas marcadas ("
                                     + _Texto(et) + "), " + apagadasNaVista + " apagada(s)");
                    }

                    // The log is written only after the commit, so it reports the final status and
                    // the corrected count.
                    TransactionStatus st = tx.Commit();
                    if (st != TransactionStatus.Committed)
                    {
                        // nao gravou nada
                        apagadas = 0;
                    }

                    // Logging errors are swallowed, so a log failure cannot turn an already
                    // committed run into an exception.
                    try
                    {
                        BatchLog.Log("");
                        BatchLog.Log("========== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                                     + " -- SUBSTITUIR DETALHES (so tags das etapas marcadas) -- " + vistasIds.Count
                                     + " vista(s) | transacao: " + st.ToString() + " | " + apagadas + " tag(s) apagada(s) em "
                                     + sw.ElapsedMilliseconds + " ms ==========");
                        foreach (var d in detalhes) BatchLog.Log(d);
                    }
                    catch { }
                }
                catch
                {
                    // An exception before the commit rolls back the pending deletions and is
                    // rethrown; collection and delete errors inside a view are caught earlier and
                    // do not reach here.
                    if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                    throw;
                }
            }

            return apagadas;
        }

        // tipo de vista -> o que cada etapa mexe
        private static Etapas _EtapasDaVista(View v)
        {
            // Each case reads the current ArtemisConfig flags into a new Etapas, so configuration
            // changes take effect on the next run.
            switch (v.ViewType)
            {
                case ViewType.FloorPlan:
                case ViewType.CeilingPlan:
                case ViewType.EngineeringPlan:
                case ViewType.AreaPlan:
                    return new Etapas
                    {
                        Tubos = ArtemisConfig.DetPB_Tubos, Colunas = ArtemisConfig.DetPB_Colunas,
                        Pecas = ArtemisConfig.DetPB_Pecas, Conexoes = ArtemisConfig.DetPB_Conexoes,
                        Acessorios = ArtemisConfig.DetPB_Acessorios, Fluxo = ArtemisConfig.DetPB_Fluxo,
                        Comprimento = ArtemisConfig.DetPB_Comprimento
                    };
                case ViewType.Elevation:
                    return new Etapas
                    {
                        Tubos = ArtemisConfig.DetElev_Tubos, Colunas = ArtemisConfig.DetElev_Colunas,
                        Pecas = ArtemisConfig.DetElev_Pecas, Conexoes = ArtemisConfig.DetElev_Conexoes,
                        Acessorios = ArtemisConfig.DetElev_Acessorios, Fluxo = ArtemisConfig.DetElev_Fluxo,
                        Comprimento = ArtemisConfig.DetElev_Comprimento
                    };
                case ViewType.ThreeD:
                    return new Etapas
                    {
                        Tubos = ArtemisConfig.Det3D_Tubos, Colunas = ArtemisConfig.Det3D_Colunas,
                        Pecas = ArtemisConfig.Det3D_Pecas, Conexoes = ArtemisConfig.Det3D_Conexoes,
                        Acessorios = ArtemisConfig.Det3D_Acessorios, Fluxo = ArtemisConfig.Det3D_Fluxo,
                        Comprimento = ArtemisConfig.Det3D_Comprimento
                    };
                case ViewType.Section:
                case ViewType.Detail:
                    return new Etapas
                    {
                        Tubos = ArtemisConfig.DetCorte_Tubos, Colunas = ArtemisConfig.DetCorte_Colunas,
                        Pecas = ArtemisConfig.DetCorte_Pecas, Conexoes = ArtemisConfig.DetCorte_Conexoes,
                        Acessorios = ArtemisConfig.DetCorte_Acessorios, Fluxo = ArtemisConfig.DetCorte_Fluxo,
                        Comprimento = ArtemisConfig.DetCorte_Comprimento
                    };
                default:
                    return null;
            }
        }

        // o tipo de tag desta anotacao caiu numa etapa MARCADA?
        private static bool _DaEtapaMarcada(Document doc, IndependentTag tag, Etapas et,
                                            HashSet<string> famFluxo, HashSet<string> famComp)
        {
            Element host = null;
            try
            {
                // Only the first locally tagged element decides the stage; a tag with no local
                // host, or one whose lookup throws, is not deleted.
                var hostIds = tag.GetTaggedLocalElementIds();
                if (hostIds != null && hostIds.Count > 0)
                    host = doc.GetElement(hostIds.First());
            }
            catch { }
            if (host == null || host.Category == null) return false;

            // The category id is compared as a long. Fixtures, fittings and accessories map
            // straight to their stage, and any category other than pipes returns false.
            long catV = host.Category.Id.ValorId();
            if (catV == (long)BuiltInCategory.OST_PlumbingFixtures) return et.Pecas;
            if (catV == (long)BuiltInCategory.OST_PipeFitting) return et.Conexoes;
            if (catV == (long)BuiltInCategory.OST_PipeAccessory) return et.Acessorios;
            if (catV != (long)BuiltInCategory.OST_PipeCurves) return false;

            // familia da tag de tubo: fluxo ou comprimento
            string fam = "";
            // For pipe tags the tag type's family name is checked first, so flow and length tags
            // follow their own stages whatever the pipe's slope. A type that is not a FamilySymbol
            // leaves the name empty, which matches neither set because blank names are never
            // added.
            try { FamilySymbol fs = doc.GetElement(tag.GetTypeId()) as FamilySymbol; if (fs != null) fam = fs.FamilyName ?? ""; }
            catch { }
            if (famFluxo.Contains(fam)) return et.Fluxo;
            if (famComp.Contains(fam)) return et.Comprimento;

            // demais tags de tubo: horizontal -> etapa Tubos
            if (!_TuboEhVertical(host)) return et.Tubos;
            return et.Colunas; // "Tubo ver." -> etapa Colunas
        }

        /// <summary>
        /// A pipe counts as vertical when its rise is more than twice its larger horizontal extent.
        /// E.g. ends (0,0,0) and (1,0.5,3) give dz 3 against dh 1, and 3 &gt; 2 makes it a column;
        /// (0,0,0) to (2,1,3) gives 3 &gt; 4, false. Flat pipes, pipes without a location curve,
        /// and errors count as horizontal.
        /// </summary>
        private static bool _TuboEhVertical(Element el)
        {
            try
            {
                Curve c = (el.Location as LocationCurve)?.Curve;
                if (c == null) return false;
                var p0 = c.GetEndPoint(0); var p1 = c.GetEndPoint(1);
                double dz = Math.Abs(p1.Z - p0.Z);
                if (dz <= 1e-6) return false;
                double dh = Math.Max(Math.Abs(p1.X - p0.X), Math.Abs(p1.Y - p0.Y));
                return dz > dh * 2.0;
            }
            catch { return false; }
        }

        /// <summary>
        /// True for a view that has a primary view or has dependents; Execute then also collects
        /// the tags visible in the view.
        /// </summary>
        private static bool _DivideAnotacoes(View v)
        {
            try
            {
                ElementId pr = v.GetPrimaryViewId();
                if (pr != null && pr != ElementId.InvalidElementId) return true;
                var deps = v.GetDependentViewIds();
                return deps != null && deps.Count > 0;
            }
            catch { return true; } // na duvida, cobre as duas vertentes
        }

        /// <summary>
        /// Builds a case-insensitive, trimmed set; null or blank entries are dropped, so an unset
        /// configuration value adds nothing.
        /// </summary>
        private static HashSet<string> _Nomes(params string[] fams)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in fams)
                if (!string.IsNullOrWhiteSpace(f)) set.Add(f.Trim());
            return set;
        }

        /// <summary>
        /// Lists the active stage names for the log line, or "nenhuma" when none is on.
        /// </summary>
        private static string _Texto(Etapas e)
        {
            var l = new List<string>();
            if (e.Tubos) l.Add("tubos"); if (e.Colunas) l.Add("colunas"); if (e.Pecas) l.Add("pecas");
            if (e.Conexoes) l.Add("conexoes"); if (e.Acessorios) l.Add("acessorios");
            if (e.Fluxo) l.Add("fluxo"); if (e.Comprimento) l.Add("comprimento");
            return l.Count == 0 ? "nenhuma" : string.Join(", ", l);
        }
    }
}
