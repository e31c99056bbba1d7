/*
 * Writes diagnostic dumps of view elements to the debug log and turns annotation markers in the
 * current view into 2D obstacle rectangles in _obstaculos. The debug part scans chosen categories,
 * each viewer with its dependents, per-category counts, families per category and a name search,
 * and each block has its own try so one failure doesn't stop the rest. The obstacle part
 * dispatches on the element's category id: the category checked first gets one box, marker
 * categories get a cached crop-region measurement and then subdivision, viewers get four edges and
 * four corner boxes, and anything else walks its view geometry. Viewer lookups share
 * _mapaViewerParaView, which is built lazily once, and marker results persist per id in
 * _cacheRenderedMarkers.
 */
#pragma warning disable IL2026, IL3050
using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        // Log cirúrgico: dump detalhado do elemento (Category, Family.Name,
        // TypeName, Name) e BBox na vista atual.
        private void DebugLogElemento(Element el, string contexto)
        {
            // The per-field tries leave a field at its default ("" or 0, or "BB=err" for the box)
            // when its property throws, so a line is still logged; only a failure in the final
            // formatting drops it silently.
            try
            {
                // A null element or a null id logs as -1.
                long id = el?.Id?.ValorId() ?? -1;
                string category = "";
                long catId = 0;
                try { category = el?.Category?.Name ?? ""; } catch { }
                try { catId = el?.Category?.Id?.ValorId() ?? 0; } catch { }

                string family = "", typeName = "";
                try
                {
                    // Family and symbol names are only filled for FamilyInstance; other element
                    // kinds log empty fam and sym.
                    FamilyInstance fi = el as FamilyInstance;
                    family = (el as FamilyInstance)?.Symbol?.Family?.Name ?? "";
                    typeName = fi?.Symbol?.Name ?? "";
                }
                catch { }

                string elemName = "";
                try { elemName = el?.Name ?? ""; } catch { }

                string bb = "";
                try
                {
                    // The box is asked for in _view; a null box is logged as BB=null instead of
                    // skipping the element.
                    BoundingBoxXYZ bbox = el?.get_BoundingBox(_view);
                    if (bbox != null)
                    {
                        // Each coordinate is printed rounded to two decimals, e.g. Min (1, 2, 0)
                        // and Max (3.456, 4, 1) print BB[1.00,2.00,0.00]→[3.46,4.00,1.00].
                        bb = $"BB[{bbox.Min.X:F2},{bbox.Min.Y:F2},{bbox.Min.Z:F2}]→" +
                             $"[{bbox.Max.X:F2},{bbox.Max.Y:F2},{bbox.Max.Z:F2}]";
                    }
                    else
                    {
                        bb = "BB=null";
                    }
                }
                catch { bb = "BB=err"; }

                string elemType = el?.GetType().Name ?? "";
                DebugLog($"[{contexto}] Id={id} type={elemType} cat='{category}' (catId={catId}) " +
                         $"name='{elemName}' fam='{family}' sym='{typeName}' {bb}");
            }
            catch { }
        }

        // Varre toda a view e loga TODOS os elementos da categoria desejada
        private void DebugLogVarrer(BuiltInCategory bic, string label)
        {
            try
            {
                // The count line is always written, even for zero elements, and then each element
                // gets one DebugLogElemento line tagged with the same label.
                List<Element> elems = FotoDaVista.DaCategoria(_doc, _view, bic);
                DebugLog($"--- VARRER {label} ({bic}) — {elems.Count} elementos ---");
                foreach (Element e in elems)
                {
                    DebugLogElemento(e, label);
                }
            }
            catch { }
        }

        // Varre categorias suspeitas, os viewers da vista com suas dependências,
        // a contagem por categoria, as famílias por categoria e uma busca por nome,
        // pra ter o contexto completo no debug.log.
        private void DebugLogVarrerCategoriasRelevantes()
        {
            // Categorias já conhecidas
            DebugLogVarrer(BuiltInCategory.OST_Sections, "Sections");
            // Categories without a named enum member here are passed as raw numeric casts; the
            // label is only the tag used in the log.
            DebugLogVarrer((BuiltInCategory)(-2000537), "Callouts");
            DebugLogVarrer((BuiltInCategory)(-2000535), "Elev");
            DebugLogVarrer(BuiltInCategory.OST_Viewports, "Viewports");

            // Categorias que podíamos estar ignorando
            DebugLogVarrer(BuiltInCategory.OST_GenericAnnotation, "GenericAnnotation");
            DebugLogVarrer(BuiltInCategory.OST_GenericModel, "GenericModel");
            DebugLogVarrer((BuiltInCategory)(-2005023), "StairsTags");

            // OST_ReferenceViewer (renomeado em versões novas)
            try
            {
                // Parsing the name at run time keeps this working whether or not the enum member
                // exists; if TryParse fails the block is simply skipped.
                if (Enum.TryParse<BuiltInCategory>("OST_ReferenceViewer", out var bic))
                {
                    DebugLogVarrer(bic, "ReferenceViewer");
                }
            }
            catch { }

            // Viewers da vista (categoria -2000278): loga cada elemento e as
            // views/elementos que dependem dele.
            try
            {
                // The collector is scoped to _view.Id, so only elements in the view are listed,
                // and element types are excluded.
                IList<Element> todosNaView = new FilteredElementCollector(_doc, _view.Id)
                    .OfCategory((BuiltInCategory)(-2000278))
                    .WhereElementIsNotElementType()
                    .ToElements();
                DebugLog($"--- VARRER VIEWERS DETALHADO ({todosNaView.Count} elementos) ---");
                foreach (Element e in todosNaView)
                {
                    DebugLogElemento(e, "Viewer");

                    // Tenta puxar dependências diretas do elemento (view linkada, etc.)
                    try
                    {
                        // A null filter asks for every dependent element; views print their view
                        // type and flags, other elements print category and name, and ids that
                        // resolve to null are skipped.
                        ICollection<ElementId> deps = e.GetDependentElements(null);
                        foreach (ElementId depId in deps)
                        {
                            Element dep = _doc.GetElement(depId);
                            if (dep is View depView)
                            {
                                // IsSection is derived from the runtime type name being
                                // "ViewSection", not from ViewType.
                                DebugLog($"    └ DependentView Id={depView.Id?.ValorId()} type={depView.GetType().Name} " +
                                         $"name='{depView.Name}' viewType={depView.ViewType} " +
                                         $"IsCallout={depView.IsCallout} IsSection={depView.GetType().Name == "ViewSection"}");
                            }
                            else if (dep != null)
                            {
                                DebugLog($"    └ DependentElement Id={dep.Id?.ValorId()} type={dep.GetType().Name} " +
                                         $"cat='{dep.Category?.Name}' name='{dep.Name}'");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure for one viewer is logged with its message and the loop goes on
                        // to the next viewer.
                        DebugLog($"    └ ERRO ao listar deps: {ex.Message}");
                    }
                }
            }
            catch { }

            // Resumo por categoria — quantos elementos de cada category.Name aparecem
            try
            {
                DebugLog($"--- TODAS AS CATEGORIAS NA VISTA (com count > 0) ---");
                // Counts every non-type element in the view, not just the categories scanned
                // above.
                IList<Element> todosElementos = new FilteredElementCollector(_doc, _view.Id)
                    .WhereElementIsNotElementType()
                    .ToElements();
                Dictionary<string, int> contagemPorCat = new Dictionary<string, int>();
                foreach (Element e in todosElementos)
                {
                    string catName = "";
                    // An element with no category counts under "(sem categoria)"; if reading the
                    // name throws, it is counted under the empty-string key.
                    try { catName = e?.Category?.Name ?? "(sem categoria)"; } catch { }
                    if (!contagemPorCat.ContainsKey(catName)) contagemPorCat[catName] = 0;
                    contagemPorCat[catName]++;
                }
                // Printed from most to least frequent.
                foreach (KeyValuePair<string, int> kv in contagemPorCat.OrderByDescending(x => x.Value))
                {
                    DebugLog($"    {kv.Key} — {kv.Value} elementos");
                }
            }
            catch { }

            // Investigação de FAMILIES por categoria suspeita: lista as families
            // presentes em GenericModel, GenericAnnotation, DetailComponents, Lines.
            try
            {
                (BuiltInCategory bic, string label)[] suspeitas = new[]
                {
                    (BuiltInCategory.OST_GenericModel, "GenericModel"),
                    (BuiltInCategory.OST_GenericAnnotation, "GenericAnnotation"),
                    (BuiltInCategory.OST_DetailComponents, "DetailComponents"),
                    (BuiltInCategory.OST_Lines, "Lines"),
                };
                foreach ((BuiltInCategory bic, string label) in suspeitas)
                {
                    try
                    {
                        List<Element> elems = FotoDaVista.DaCategoria(_doc, _view, bic);
                        // Empty categories print no header at all, unlike DebugLogVarrer, which
                        // always prints its count.
                        if (elems.Count == 0) continue;
                        Dictionary<string, int> familias = new Dictionary<string, int>();
                        foreach (Element e in elems)
                        {
                            try
                            {
                                // Non-FamilyInstance elements are grouped under "(no family)"; an
                                // element whose lookup throws is left out of the family counts but
                                // is still in the header's instance total.
                                string fam = (e as FamilyInstance)?.Symbol?.Family?.Name ?? "(no family)";
                                if (!familias.ContainsKey(fam)) familias[fam] = 0;
                                familias[fam]++;
                            }
                            catch { }
                        }
                        DebugLog($"--- FAMILIAS em {label} ({elems.Count} instancias) ---");
                        foreach (KeyValuePair<string, int> kv in familias.OrderByDescending(x => x.Value))
                        {
                            DebugLog($"    '{kv.Key}' — {kv.Value} instancias");
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // Busca cross-category por nome — caça elementos com "PRANCHA", "FOLHA"
            // ou "SHEET" no nome, na família ou no tipo, em qualquer categoria.
            try
            {
                // Each target is matched as a case-insensitive substring anywhere in element name,
                // family name or symbol name.
                string[] alvos = new[] { "PRANCHA", "FOLHA", "SHEET" };
                DebugLog("--- BUSCA POR NOME (PRANCHA/FOLHA/SHEET) ---");
                int n = 0;
                IList<Element> tudo = new FilteredElementCollector(_doc, _view.Id)
                    .WhereElementIsNotElementType()
                    .ToElements();
                foreach (Element e in tudo)
                {
                    try
                    {
                        string elemName = "";
                        try { elemName = e?.Name ?? ""; } catch { }
                        string fam = (e as FamilyInstance)?.Symbol?.Family?.Name ?? "";
                        string symbolName = (e as FamilyInstance)?.Symbol?.Name ?? "";
                        // Example: name "Vista 1", family "Detalhe folha", no symbol gives "Vista
                        // 1 | Detalhe folha | ", which matches FOLHA ignoring case.
                        string combo = $"{elemName} | {fam} | {symbolName}";
                        bool match = false;
                        foreach (string alvo in alvos)
                        {
                            if (combo.IndexOf(alvo, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                match = true;
                                break;
                            }
                        }
                        if (!match) continue;
                        DebugLogElemento(e, "BUSCA_NOME");
                        n++;
                    }
                    catch { }
                }
                // n counts only matched elements; an element that throws is skipped and not
                // counted.
                DebugLog($"--- BUSCA POR NOME — {n} elementos encontrados ---");
            }
            catch { }
        }

        // Calcula bbox 2D (UV dentro da view) a partir da geometria real do elemento.
        // Diferente do BB3D inflado do Revit — dá o contorno que o elemento
        // desenha em 2D.
        private (double u0, double v0, double u1, double v1)? CalcularBbDeGeometria(Element el)
        {
            try
            {
                // Geometry is requested for _view, so it is what that view draws, with non-visible
                // objects left out.
                Options opt = new Options
                {
                    View = _view,
                    ComputeReferences = false,
                    IncludeNonVisibleObjects = false
                };
                GeometryElement geom = el.get_Geometry(opt);
                if (geom == null) return null;

                // Minimums start at MaxValue and maximums at MinValue so the first point sets
                // both; achouAlgum keeps these starting values from being returned when nothing
                // was found.
                double umin = double.MaxValue, vmin = double.MaxValue;
                double umax = double.MinValue, vmax = double.MinValue;
                bool achouAlgum = false;

                AcumularBoundsDeGeometryElement(geom, Transform.Identity, ref umin, ref vmin, ref umax, ref vmax, ref achouAlgum);

                // An element whose geometry holds no curves at any nesting depth yields null.
                if (!achouAlgum) return null;
                return (umin, vmin, umax, vmax);
            }
            catch { return null; }
        }

        // Acumula min/max UV a partir de geometria crua (Curves + GeometryInstances),
        // descendo recursivamente nas instâncias com a transformação acumulada.
        private void AcumularBoundsDeGeometryElement(GeometryElement geom, Transform tr,
            ref double uMin, ref double vMin, ref double uMax, ref double vMax, ref bool achouAlgum)
        {
            foreach (GeometryObject obj in geom)
            {
                try
                {
                    if (obj is GeometryInstance gi)
                    {
                        // The outer transform is composed with the instance's own, so nested
                        // symbol points are mapped through every level above them.
                        Transform nextTr = tr.Multiply(gi.Transform);
                        GeometryElement symbolGeom = null;
                        // Symbol geometry is tried first; instance geometry is used only when that
                        // is null or throws, and either one is walked under nextTr.
                        try { symbolGeom = gi.GetSymbolGeometry(); } catch { }
                        if (symbolGeom == null)
                        {
                            try { symbolGeom = gi.GetInstanceGeometry(); } catch { }
                        }
                        if (symbolGeom != null)
                        {
                            AcumularBoundsDeGeometryElement(symbolGeom, nextTr, ref uMin, ref vMin, ref uMax, ref vMax, ref achouAlgum);
                        }
                        // Instances never reach the curve test below.
                        continue;
                    }
                    // Only curves contribute, and only through their two end points: an arc's
                    // bulge between them isn't measured, and solids or meshes add nothing.
                    if (obj is Curve cv)
                    {
                        XYZ p0 = tr.OfPoint(cv.GetEndPoint(0));
                        XYZ p1 = tr.OfPoint(cv.GetEndPoint(1));
                        (double u, double v) a = UvDePt(p0);
                        (double u, double v) b = UvDePt(p1);
                        // Example: end points mapping to (2, 5) and (4, 1) on empty bounds give u
                        // from 2 to 4 and v from 1 to 5.
                        uMin = Math.Min(uMin, Math.Min(a.u, b.u));
                        vMin = Math.Min(vMin, Math.Min(a.v, b.v));
                        uMax = Math.Max(uMax, Math.Max(a.u, b.u));
                        vMax = Math.Max(vMax, Math.Max(a.v, b.v));
                        achouAlgum = true;
                    }
                }
                catch { }
            }
        }

        // Mapeia um marcador em obstáculos conforme a categoria (callout head,
        // section/elevation marker, viewer); nos demais casos percorre a geometria
        // do elemento. Retorna count de obstáculos adicionados.
        private int MapearGeometriaInternaPorPartes(Element el,
            (double uMin, double vMin, double uMax, double vMax)? cropFiltro)
        {
            // adicionados stays 0 through the special cases, whose returns add their own counts to
            // it; only the generic geometry walk accumulates into it.
            int adicionados = 0;
            try
            {
                // Category.Id literal pq OST_SectionMarker e OST_CalloutHeads
                // não existem no BuiltInCategory bindado em Revit 2026.
                long catIdAtual = el.Category?.Id?.ValorId() ?? 0;

                // Caso especial: CalloutHeads — um único obstáculo com o BB do
                // elemento, tipo MarcadorDetalheCabeca.
                if (catIdAtual == -2000537L) // OST_CalloutHeads
                {
                    // The cached view box is preferred; the model-wide box from
                    // get_BoundingBox(null) is used when the cache gives none.
                    BoundingBoxXYZ bbCab = Artemis.BackEnd.Detalhamento.CacheDaVista.Bb(el, _view) ?? el.get_BoundingBox(null);
                    (double uMin, double vMin, double uMax, double vMax)? cab = BbParaUv(bbCab);
                    if (cab.HasValue)
                    {
                        // Returns 1 once the call is made, whatever AdicionarAabbSeVisivel kept;
                        // if BbParaUv gives no value, the element falls through to the later
                        // checks and the geometry walk.
                        AdicionarAabbSeVisivel(el, cab.Value, cropFiltro, TipoObstaculo.MarcadorDetalheCabeca);
                        return adicionados + 1;
                    }
                }

                // MARCADORES PROBLEMÁTICOS (SectionMarker + ElevationMarker):
                // o BB do Revit é inflado; tenta medir pela Crop Region do callout
                // dependente (com cache por marker).
                if (EhMarkerProblematico(catIdAtual))
                {
                    // For the categories EhMarkerProblematico accepts, the cached measurement runs
                    // first; a result of 0 falls through to subdivision.
                    int adcRender = TentarRenderAndMeasure(el, cropFiltro);
                    if (adcRender > 0)
                    {
                        return adicionados + adcRender;
                    }
                    // Cai no caminho original se render falhou
                }

                // Caso especial: SectionMarker — subdivisão do marcador.
                if (catIdAtual == -2000200L) // OST_SectionMarker
                {
                    // A subdivision that adds nothing falls through to the next cases and then to
                    // the geometry walk.
                    int adcSub = MapearSectionMarkerSubdividido(el, cropFiltro);
                    if (adcSub > 0)
                    {
                        return adicionados + adcSub;
                    }
                }

                // Caso especial: ElevationMarker — mesma lógica de subdivisão.
                if (catIdAtual == -2000535L) // OST_ElevationMarker
                {
                    int adcSub = MapearElevationMarkerSubdividido(el, cropFiltro);
                    if (adcSub > 0)
                    {
                        return adicionados + adcSub;
                    }
                    // Se subdivisão falhar, cai pro fluxo padrão.
                }

                // Viewer (-2000278): usa o CropBox da view associada; senão o BB
                // do elemento. Modela os 4 lados como linhas finas e os 4 cantos
                // como cabeças.
                if (catIdAtual == -2000278L)
                {
                    // Box sources in order: the associated view's active crop box, then the cached
                    // view box, then the model-wide box.
                    BoundingBoxXYZ bbAnnot = ObterCropBoxDaViewAssociada(el) ?? Artemis.BackEnd.Detalhamento.CacheDaVista.Bb(el, _view) ?? el.get_BoundingBox(null);
                    (double uMin, double vMin, double uMax, double vMax)? anotUv = BbParaUv(bbAnnot);
                    if (anotUv.HasValue)
                    {
                        (double uMin, double vMin, double uMax, double vMax) = anotUv.Value;
                        double anotSpanU = uMax - uMin;
                        double anotSpanV = vMax - vMin;
                        double anotLongo = Math.Max(anotSpanU, anotSpanV);
                        // The short side is floored at MmP(0.5) so a zero-width box can't divide
                        // by zero; e.g. spans 30 by 6 give a ratio of 5, above 3, so subdivision
                        // is tried.
                        double anotCurto = Math.Max(MmP(0.5), Math.Min(anotSpanU, anotSpanV));

                        // Muito alongado: tenta a subdivisão de marcador de corte.
                        if (anotLongo / anotCurto > 3.0)
                        {
                            int adcAlongado = MapearSectionMarkerSubdividido(el, cropFiltro);
                            if (adcAlongado > 0)
                            {
                                return adicionados + adcAlongado;
                            }
                        }

                        // One thickness is shared by all four edges.
                        double espessuraLink = MmP(0.05);

                        // 4 MarcadorDetalheLinha ao redor do BB.
                        AddSegmentoLeaderObstaculo(uMin, vMin, uMax, vMin, espessuraLink,
                            el.Id.ValorId(), cropFiltro, TipoObstaculo.MarcadorDetalheLinha);
                        // The four calls run bottom, right, top, left, so the edges close a loop
                        // around the box.
                        AddSegmentoLeaderObstaculo(uMax, vMin, uMax, vMax, espessuraLink,
                            el.Id.ValorId(), cropFiltro, TipoObstaculo.MarcadorDetalheLinha);
                        AddSegmentoLeaderObstaculo(uMax, vMax, uMin, vMax, espessuraLink,
                            el.Id.ValorId(), cropFiltro, TipoObstaculo.MarcadorDetalheLinha);
                        AddSegmentoLeaderObstaculo(uMin, vMax, uMin, vMin, espessuraLink,
                            el.Id.ValorId(), cropFiltro, TipoObstaculo.MarcadorDetalheLinha);

                        // 4 MarcadorDetalheCabeca nos 4 cantos (fallback ~13×9mm)
                        (double, double)[] cantos = new[]
                        {
                            (uMin, vMin), (uMax, vMin),
                            (uMin, vMax), (uMax, vMax),
                        };
                        (double tagW, double tagH)? tagDims = ObterDimsCalloutHeadDoView();
                        // The dimensions are used directly as half sizes around each corner; e.g.
                        // corner (10, 4) with half sizes 1 and 0.5 gives a box from 9 to 11 in u
                        // and 3.5 to 4.5 in v.
                        double tagHalfW = tagDims.HasValue ? tagDims.Value.Item1 : MmP(13.0);
                        double tagHalfH = tagDims.HasValue ? tagDims.Value.Item2 : MmP(9.0);
                        foreach ((double cu, double cv) in cantos)
                        {
                            ObstaculoRect oRect = ObstaculoRect.FromAABB(
                                cu - tagHalfW, cv - tagHalfH,
                                cu + tagHalfW, cv + tagHalfH,
                                el.Id.ValorId(), TipoObstaculo.MarcadorDetalheCabeca);
                            // Each corner box is added only if ObbDentroDoCrop accepts it against
                            // cropFiltro.
                            if (ObbDentroDoCrop(oRect, cropFiltro))
                            {
                                _obstaculos.Add(oRect);
                            }
                        }
                        // The returned 8 is fixed even when corners were dropped by the crop test.
                        return adicionados + 8; // 4 cabeça + 4 link
                    }
                }
            }
            catch { }

            // Reached when no special case returned, including when an earlier step threw and the
            // catch above swallowed it.
            try
            {
                Options opt = new Options
                {
                    View = _view,
                    ComputeReferences = false,
                    IncludeNonVisibleObjects = false
                };
                GeometryElement geom = el.get_Geometry(opt);
                if (geom == null) return adicionados;

                foreach (GeometryObject obj in geom)
                {
                    // Each top-level object starts from the identity transform, and each call
                    // returns the number of obstacles it added.
                    adicionados += ProcessarGeometryObject(obj, Transform.Identity, el.Id.ValorId(), cropFiltro);
                }
            }
            catch { }
            return adicionados;
        }

        /// <summary>
        /// Maps view ids to the views tied to _view: its dependent views plus every callout or
        /// section view whose primary view is _view.
        /// </summary>
        private void GarantirMapaViewerParaView()
        {
            // Built only once; an empty map, or one left partial by an exception, is kept and
            // never rebuilt.
            if (_mapaViewerParaView != null) return;
            _mapaViewerParaView = new Dictionary<long, View>();
            try
            {
                ICollection<ElementId> deps = null;
                try { deps = _view.GetDependentViewIds(); } catch { }
                if (deps != null)
                {
                    foreach (ElementId depId in deps)
                    {
                        if (_doc.GetElement(depId) is View dv)
                            _mapaViewerParaView[dv.Id.ValorId()] = dv;
                    }
                }
                // Scans every View in the document, not only those in the current view.
                foreach (View v in new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>())
                {
                    try
                    {
                        if (v.IsCallout || v.ViewType == ViewType.Section)
                        {
                            ElementId primaryId = v.GetPrimaryViewId();
                            // Ids are compared through ValorId, not by ElementId reference.
                            if (primaryId != null && primaryId.ValorId() == _view.Id.ValorId())
                                _mapaViewerParaView[v.Id.ValorId()] = v;
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        // Obtém o CropBox da view associada a um elemento viewer (section/callout),
        // via mapa de views dependentes da vista atual. Null se não houver view
        // associada ou se o crop não estiver ativo.
        private BoundingBoxXYZ ObterCropBoxDaViewAssociada(Element viewerEl)
        {
            try
            {
                // The map is filled on first use, so callers need no set-up call.
                GarantirMapaViewerParaView();
                if (_mapaViewerParaView == null) return null;
                long viewerId = viewerEl.Id.ValorId();
                if (!_mapaViewerParaView.TryGetValue(viewerId, out View foundView))
                {
                    // The viewer element id differs from the view id, so the associated view is
                    // looked up among the viewer's dependent elements.
                    foundView = null;
                    // The viewer element's id often isn't a view id, so its dependents are checked
                    // against the map and the first one found wins.
                    foreach (ElementId depId in viewerEl.GetDependentElements(null))
                    {
                        if (_mapaViewerParaView.TryGetValue(depId.ValorId(), out View depView))
                        {
                            foundView = depView;
                            break;
                        }
                    }
                    if (foundView == null) return null;
                }
                // An inactive crop returns null, which sends the caller on to the element's own
                // box.
                if (!foundView.CropBoxActive) return null;
                return foundView.CropBox;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Both ids are also handled by their own subdivision branches after the cached
        /// measurement.
        /// </summary>
        private static bool EhMarkerProblematico(long catId)
        {
            // SectionMarker ou ElevationMarker.
            return catId == -2000200 || catId == -2000535;
        }

        // Mede o marcador e adiciona os obstáculos, com cache por markerId.
        // Fallback chain: 1) Crop Region do callout dependente, 2) phantom twin.
        private int TentarRenderAndMeasure(Element el,
            (double uMin, double vMin, double uMax, double vMax)? cropFiltro)
        {
            long markerId = el.Id.ValorId();
            // On a cache hit the stored rectangles are added to _obstaculos again and their count
            // returned without querying the document.
            if (_cacheRenderedMarkers.TryGetValue(markerId, out List<ObstaculoRect> cachedRects))
            {
                foreach (ObstaculoRect r in cachedRects)
                {
                    _obstaculos.Add(r);
                }
                return cachedRects.Count;
            }

            List<ObstaculoRect> rectsGerados = new List<ObstaculoRect>();

            // Fallback 1: segmentos da Crop Region do callout dependente.
            try
            {
                if (TentarRenderCallout(el, rectsGerados, cropFiltro))
                {
                    // The list TentarRenderCallout filled is the one cached, so later hits replay
                    // exactly those rectangles.
                    _cacheRenderedMarkers[markerId] = rectsGerados;
                    return rectsGerados.Count;
                }
            }
            catch
            {
                // The local list is emptied so the next attempt starts without partial results.
                rectsGerados.Clear();
            }

            // Fallback 2: phantom twin.
            try
            {
                if (TentarRenderPhantomTwin(el, rectsGerados, cropFiltro))
                {
                    _cacheRenderedMarkers[markerId] = rectsGerados;
                    return rectsGerados.Count;
                }
            }
            catch
            {
                rectsGerados.Clear();
            }

            // An empty list is cached on failure, so later calls for this marker return 0 at once
            // without trying again.
            _cacheRenderedMarkers[markerId] = rectsGerados;
            return 0; // nenhum caminho funcionou
        }

        // Fallback 1: acha a view callout que depende do elemento e transforma
        // cada segmento da sua Crop Region num obstáculo fino (OBB), adicionado
        // em _obstaculos e em rects. Sucesso: true. Falha: false.
        private bool TentarRenderCallout(Element el,
            List<ObstaculoRect> rects,
            (double uMin, double vMin, double uMax, double vMax)? cropFiltro)
        {
            try
            {
                ElementId calloutViewId = null;
                // Primeira view callout entre os elementos dependentes do marcador.
                try
                {
                    // Only the first dependent view with IsCallout set is used.
                    foreach (ElementId depId in el.GetDependentElements(null))
                    {
                        if (_doc.GetElement(depId) is View v && v.IsCallout)
                        {
                            calloutViewId = v.Id;
                            break;
                        }
                    }
                }
                catch { }
                if (calloutViewId == null) return false;

                ViewCropRegionShapeManager crmgr = null;
                try
                {
                    // The crop shape manager for the reference callout is fetched by the callout
                    // view's id; a throw leaves it null and the method reports failure.
                    crmgr = View.GetCropRegionShapeManagerForReferenceCallout(_doc, calloutViewId);
                }
                catch { }
                if (crmgr == null) return false;

                IList<CurveLoop> curveLoops = crmgr.GetCropShape();
                if (curveLoops == null || curveLoops.Count == 0) return false;

                double thickMm = MmP(0.05); // 0.05mm padrão consistente com phantom twin

                int added = 0;
                foreach (CurveLoop loop in curveLoops)
                {
                    foreach (Curve edge in loop)
                    {
                        try
                        {
                            XYZ p0 = edge.GetEndPoint(0);
                            XYZ p1 = edge.GetEndPoint(1);
                            (double u0, double v0) a = UvDePt(p0);
                            (double u0, double v0) b = UvDePt(p1);
                            // Edge end points are mapped to UV, and edges shorter than
                            // LEADER_SEG_MIN_FT after mapping are skipped.
                            double bx = b.u0 - a.u0, by = b.v0 - a.v0;
                            double len = Math.Sqrt(bx * bx + by * by);
                            if (len < LEADER_SEG_MIN_FT) continue;
                            // The rectangle is centred on the midpoint with half the length and
                            // angled along the edge; e.g. a=(0,0), b=(4,3) gives len 5, halfLen
                            // 2.5, midpoint (2,1.5) and angle atan2(0.6,0.8) ≈ 0.6435 rad.
                            double hx = bx / len, hy = by / len;
                            double halfLen = len / 2.0;
                            double midU = (a.u0 + b.u0) / 2.0, midV = (a.v0 + b.v0) / 2.0;
                            double angleRad = Math.Atan2(hy, hx);

                            ObstaculoRect rect = ObstaculoRect.FromOBB(midU, midV, halfLen, thickMm, angleRad,
                                el.Id.ValorId(), TipoObstaculo.MarcadorDetalheLinha);
                            // Rectangles outside the crop filter go into neither list.
                            if (ObbDentroDoCrop(rect, cropFiltro))
                            {
                                _obstaculos.Add(rect);
                                rects.Add(rect);
                                added++;
                            }
                        }
                        catch { }
                    }
                }
                // Success needs at least one rectangle kept; a crop shape whose edges are all too
                // short or all filtered out counts as failure.
                return added > 0;
            }
            catch { return false; }
        }
    }
}
