/*
 * Measures accessory tags and builds the obstacle map used to place them in the active view.
 * MedirTagSizes groups targets by a (type id, symbol id) pair and measures inside a transaction
 * that is always rolled back. It keeps the largest width and height per pair in _tagSizes, and
 * ChaveMedida reads the pair back through _chaveMedidaPorEl. MapearObstaculosCorpo fills _obstPhys
 * with physical elements and _obstAnnot with annotations, levels, existing tags and text notes,
 * all as rectangles in the view's u/v plane. ConstruirCacheConectores separately records connector
 * origins per element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharAcessorios;

public partial class Detalhamento : IExternalCommand
{
    /// <summary>
    /// Builds five lists that share one index per target, picks which indices to measure, then
    /// measures each one. It tries, in order, the stored value from Tentar, the batch result,
    /// MedirNaAberta and finally MedirUmaTagNaVistaAcessorio. A target whose measurement fails on
    /// every path is skipped and not counted in medidos.
    /// </summary>
    private void MedirTagSizes(List<Element> alvos)
    {
        // The cache is rebuilt for every call, so ChaveMedida only hits entries from the latest
        // target list.
        _chaveMedidaPorEl.Clear();
        var chaves = new List<string>(alvos.Count);
        var textos = new List<string[]>(alvos.Count);
        var chavesPorIndice = new List<(long, long)>(alvos.Count);
        var simbolosPorIndice = new List<FamilySymbol?>(alvos.Count);
        foreach (var el in alvos)
        {
            // -1 marks a type or symbol id that could not be resolved, so the key still exists but
            // stays incomplete; for example "-1|-1" when both fail.
            long tipoId = -1L;
            long symId = -1L;
            FamilySymbol? sym = null;
            try { tipoId = ElementIdCompat.ValorId(el.GetTypeId()); }
            catch { /* tipo inválido - chave sem medida */ }
            try
            {
                sym = GetSymForEl(el);
                if (sym != null) symId = ElementIdCompat.ValorId(sym.Id);
            }
            catch
            {
                // GetSymForEl pode falhar; segue sem sym
                sym = null;
            }
            chavesPorIndice.Add((tipoId, symId));
            simbolosPorIndice.Add(sym);
            // The string form of the pair is what IndicesParaMedir and the final "universo" count
            // work with; the tuple form is what indexes _tagSizes.
            chaves.Add(tipoId + "|" + symId);
            textos.Add(Artemis.BackEnd.Detalhamento.GravacaoTagPecaAcessorio.TextosDaTag(el, Artemis.Shared.CategoriaTagRaltaTix.Acessorio));
            // Failures here only lose the cache entry; ChaveMedida then recomputes the pair
            // directly.
            try { _chaveMedidaPorEl[Autodesk.Revit.DB.ElementIdCompat.ValorId(el.Id)] = (tipoId, symId); } catch { }
        }

        var indices = Artemis.BackEnd.Detalhamento.GravacaoTagPecaAcessorio.IndicesParaMedir(chaves, textos);

        // Medição em transação temporária na vista ativa; ao final (sucesso ou exceção),
        // o rollback cancela tudo.
        int medidos = 0;
        _telMedirAcessorio.Zerar();
        // Nothing created while measuring is meant to persist: the finally block rolls back and
        // only the numbers kept in memory survive.
        using (var tx = new Transaction(_doc, "RaltaTix - Medir tags"))
        {
            tx.Start();
            try
            {
                // Medidas feitas em lote, por índice do alvo.
                var medidasEmLote = new Dictionary<int, (double W, double H)>();
                // The batch phase only runs when MedidasDoLote is switched on; otherwise
                // medidasEmLote stays empty and every index goes through the per-target fallbacks
                // below.
                if (Artemis.BackEnd.Detalhamento.MedidasDoLote.Ligado)
                {
                    var cronometrar = System.Diagnostics.Stopwatch.StartNew();
                    var pedidos = new List<(int, ElementId, Element, XYZ)>();
                    // solicitados removes duplicates, so only the first index with a given key is
                    // requested. Later indices sharing that key get no batch entry and fall
                    // through to Tentar and the other per-target paths.
                    var solicitados = new HashSet<string>();
                    foreach (var i in indices)
                    {
                        // Targets with no symbol cannot be batched, since each request carries the
                        // symbol id.
                        if (simbolosPorIndice[i] == null) continue;
                        var chave = Artemis.BackEnd.Detalhamento.MedidasDoLote.Chave("acessorio", chavesPorIndice[i].Item2, chavesPorIndice[i].Item1, textos[i], _view);
                        if (chave == null || !solicitados.Add(chave)) continue;
                        if (Artemis.BackEnd.Detalhamento.MedidasDoLote.Existe(chave)) continue;
                        // Only the first measurement point is sent; targets with no point are left
                        // to the per-target loop.
                        var pontos = PontosDeMedicaoAcessorio(alvos[i]);
                        if (pontos.Count == 0) continue;
                        pedidos.Add((i, simbolosPorIndice[i]!.Id, alvos[i], pontos[0]));
                    }
                    if (pedidos.Count > 0)
                    {
                        // The light session is tried first; whatever it measures is removed from
                        // pedidos, so MedicaoTagNaVista only receives the leftovers. If Abrir
                        // returns null, every request goes to MedicaoTagNaVista.
                        var sessaoLeve = Artemis.BackEnd.Detalhamento.VistaLeveDeMedida.Abrir(_doc, _view, alvos.Count, "acessorio");
                        if (sessaoLeve != null)
                        {
                            foreach (var par in Artemis.BackEnd.Detalhamento.VistaLeveDeMedida.MedirVarias(sessaoLeve, pedidos, BbParaUv))
                            {
                                medidasEmLote[par.Key] = par.Value;
                            }
                            // Keeps only requests whose target index got no result from the light
                            // session.
                            pedidos = pedidos.FindAll(p => !medidasEmLote.ContainsKey(p.Item1));
                        }
                        var medirOriginal = System.Diagnostics.Stopwatch.StartNew();
                        if (pedidos.Count > 0)
                        {
                            foreach (var par in Artemis.BackEnd.Detalhamento.MedicaoTagNaVista.MedirVarias(_doc, _view, pedidos, BbParaUv, "acessorio"))
                            {
                                medidasEmLote[par.Key] = par.Value;
                            }
                        }
                        // Elapsed time is reported as 0 when nothing was left for the second
                        // measurer.
                        if (sessaoLeve != null) { sessaoLeve.ContarOriginal(pedidos.Count, pedidos.Count > 0 ? medirOriginal.ElapsedMilliseconds : 0); sessaoLeve.Logar(); }
                        Artemis.BackEnd.Detalhamento.MedidasDoLote.ContarLote(medidasEmLote.Count, cronometrar.ElapsedMilliseconds);
                    }
                }
                foreach (var i in indices)
                {
                    var el = alvos[i];
                    var sym = simbolosPorIndice[i];
                    // The key is recomputed here because batch keys were only built for requested
                    // indices; null disables every cache step for this target.
                    var chaveLote = Artemis.BackEnd.Detalhamento.MedidasDoLote.Ligado
                        ? Artemis.BackEnd.Detalhamento.MedidasDoLote.Chave("acessorio", chavesPorIndice[i].Item2, chavesPorIndice[i].Item1, textos[i], _view)
                        : null;
                    if (!Artemis.BackEnd.Detalhamento.MedidasDoLote.Tentar(chaveLote, _view, out var w, out var h))
                    {
                        var cronEuAcessorio = System.Diagnostics.Stopwatch.StartNew();
                        // Batch results are keyed by target index, not by cache key, so only the
                        // index that was requested finds one.
                        if (medidasEmLote.TryGetValue(i, out var medidaDoLote))
                        {
                            w = medidaDoLote.W;
                            h = medidaDoLote.H;
                            _telMedirAcessorio.Registrar(true, 0, -1);
                        }
                        else if (chaveLote == null
                            || !Artemis.BackEnd.Detalhamento.MedidasDoLote.MedirNaAberta(_doc, _view, sym, el, out w, out h))
                        {
                            if (!MedirUmaTagNaVistaAcessorio(el, sym, out w, out h)) continue;
                            // The time of the single-tag fallback is only counted when a key
                            // exists, i.e. when the open path was tried and failed.
                            if (chaveLote != null) Artemis.BackEnd.Detalhamento.MedidasDoLote.ContarFechada(cronEuAcessorio.ElapsedMilliseconds);
                        }
                        // Stores the size under the key so later targets with the same key can
                        // find it through Tentar.
                        Artemis.BackEnd.Detalhamento.MedidasDoLote.Guardar(chaveLote, _view, w, h);
                    }
                    var k = chavesPorIndice[i];
                    // Sizes are merged per (type, symbol) pair by taking the larger of each
                    // dimension, and _tagSizes is not cleared first. For example (1.0, 2.0) then
                    // (3.0, 1.0) gives (3.0, 2.0).
                    if (_tagSizes.TryGetValue(k, out var atual))
                    {
                        _tagSizes[k] = (Math.Max(atual.W, w), Math.Max(atual.H, h));
                    }
                    else
                    {
                        _tagSizes[k] = (w, h);
                    }
                    medidos++;
                }
            }
            finally
            {
                // The rollback runs on success and on exception alike, and its own failure is
                // swallowed so the original exception, if any, still propagates.
                try { tx.RollBack(); } catch { /* tx já pode estar inválida se algo Transaction-fatal */ }
            }
        }

        // Counts distinct element types for the log line only; -1 counts as one type.
        var tiposDistintos = new HashSet<long>();
        foreach (var k in chavesPorIndice) tiposDistintos.Add(k.Item1);
        LogarSaidaSilenciosa($"[MEDIR] ET.05.1: {medidos} de {indices.Count} exemplar(es) medido(s); " +
            $"{_tagSizes.Count} chave(s) tipo x simbolo com medida, " +
            $"{new HashSet<string>(chaves).Count} no universo, " +
            $"{tiposDistintos.Count} tipo(s) de elemento, " +
            $"{alvos.Count} alvo(s)" +
            ComplementoMedirAcessorio(chavesPorIndice));
    }

    /// <summary>
    /// Returns the (type id, symbol id) pair used as the key of _tagSizes for an element, with -1
    /// in either slot when it cannot be resolved.
    /// </summary>
    private (long tipoEl, long simboloEl) ChaveMedida(Element f)
    {
        // Primeiro tenta o cache (registrado em MedirTagSizes).
        try
        {
            // Cache hit returns the pair recorded during the last MedirTagSizes call for this
            // element.
            if (_chaveMedidaPorEl.TryGetValue(ElementIdCompat.ValorId(f.Id), out var cached))
                return cached;
        }
        catch { /* ElementId inválido - segue path fallback */ }

        // Fallback: resolve direto quando o elemento não passou pelo MedirTagSizes.
        long tipoId = -1L;
        long symId = -1L;
        // Same resolution steps as MedirTagSizes, so an element gets the same pair whether or not
        // it went through the cache.
        try { tipoId = ElementIdCompat.ValorId(f.GetTypeId()); }
        catch { /* ValorId pode falhar se GetTypeId retorna InvalidElementId */ }
        try
        {
            var sym = GetSymForEl(f);
            if (sym != null) symId = ElementIdCompat.ValorId(sym.Id);
        }
        catch { /* alvo pode não resolver typeId/symbol — chave fica incompleta */ }
        return (tipoId, symId);
    }

    /// <summary>
    /// Returns the visual u/v box of an element, memoized per document, view and element id under
    /// the "bbvis|" key.
    /// </summary>
    private (double uMin, double vMin, double uMax, double vMax)? BbVisualParaUv(Element? el)
    {
        // Medição pelas facetes reais (Solid.Faces), e o bbox em última instância.
        if (el == null) return BbVisualParaUvDoRevit(el);
        // Resultado guardado por vista e elemento.
        var memo = Artemis.BackEnd.Detalhamento.FotoDaVista.Memo(_doc, _view, "bbvis|" + ElementIdCompat.ValorId(el.Id),
            () => new[] { Empacotar(BbVisualParaUvDoRevit(el)) });
        // The memo stores a one-element array of flag tuples; a false flag stands for a null
        // result, which is returned as null again.
        var b = memo[0];
        if (!b.Item1) return null;
        return (b.Item2, b.Item3, b.Item4, b.Item5);
    }

    /// <summary>
    /// Turns the nullable box into a tuple with a presence flag so the memo can store null results
    /// as well; null becomes (false, 0, 0, 0, 0).
    /// </summary>
    private static Tuple<bool, double, double, double, double> Empacotar(
        (double uMin, double vMin, double uMax, double vMax)? x)
    {
        if (x == null) return Tuple.Create(false, 0.0, 0.0, 0.0, 0.0);
        return Tuple.Create(true, x.Value.uMin, x.Value.vMin, x.Value.uMax, x.Value.vMax);
    }

    /// <summary>
    /// Projects the element's solid geometry as seen in the view and returns the union of all
    /// projected vertices. It falls back to the view bounding box when there is no geometry, no
    /// solid with positive volume, or any exception.
    /// </summary>
    private (double uMin, double vMin, double uMax, double vMax)? BbVisualParaUvDoRevit(Element? el)
    {
        try
        {
            var opt = new Options { View = _view };
            var geom = el.get_Geometry(opt);
            if (geom == null) return BbParaUv(el.get_BoundingBox(_view));

            // Extremes start inverted so the first projected vertex sets all four; found tells
            // whether any vertex was seen.
            double uMin = double.MaxValue, vMin = double.MaxValue;
            double uMax = double.MinValue, vMax = double.MinValue;
            bool found = false;

            foreach (GeometryObject obj in geom)
            {
                // Zero-volume solids are skipped, and only one level of nested instance geometry
                // is visited.
                if (obj is Solid solid && solid.Volume > 0)
                {
                    ProjetarSolidUv(solid, ref uMin, ref vMin, ref uMax, ref vMax, ref found);
                    continue;
                }
                if (obj is GeometryInstance gi)
                {
                    var inst = gi.GetInstanceGeometry();
                    if (inst == null) continue;
                    foreach (GeometryObject iobj in inst)
                    {
                        if (iobj is Solid s2 && s2.Volume > 0)
                            ProjetarSolidUv(s2, ref uMin, ref vMin, ref uMax, ref vMax, ref found);
                    }
                }
            }
            // Without any projected vertex the extremes are still inverted, so the bounding box
            // fallback is used instead.
            if (found) return (uMin, vMin, uMax, vMax);
        }
        catch { }
        return BbParaUv(el.get_BoundingBox(_view));
    }

    /// <summary>Projeta vértices das faces trianguladas no plano da vista.
    /// Vértices reais validam o extremo em cada direção — o que <see cref="Face.GetBoundingBox"/>
    /// não entrega para faces curvas (cilindros, fitting elbow).</summary>
    private void ProjetarSolidUv(
        Solid solid,
        ref double uMin, ref double vMin, ref double uMax, ref double vMax,
        ref bool found)
    {
        // Every vertex of every triangle widens the box; a face that fails to triangulate is
        // skipped and the remaining faces still count.
        foreach (Face face in solid.Faces)
        {
            try
            {
                var triMesh = face.Triangulate();
                if (triMesh == null) continue;
                for (int i = 0; i < triMesh.NumTriangles; i++)
                {
                    var tri = triMesh.get_Triangle(i);
                    for (int v = 0; v < 3; v++)
                    {
                        XYZ pt = tri.get_Vertex(v);
                        // UvDePt maps the 3D point into the view's u/v plane, so the box is in the
                        // same coordinates as the other obstacle rectangles.
                        var p = UvDePt(pt);
                        double u = p.u, vv = p.v;
                        if (u < uMin) uMin = u;
                        if (u > uMax) uMax = u;
                        if (vv < vMin) vMin = vv;
                        if (vv > vMax) vMax = vv;
                        // Set on any vertex, so a single triangulated face is enough to use this
                        // box instead of the bounding box.
                        found = true;
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>Preenche _connCache com a posição de cada connector dos elementos
    /// físicos que têm caixa na vista, junto com o id do elemento.</summary>
    private void ConstruirCacheConectores()
    {
        // Entries are (connector origin, element id) pairs; connectors with no origin are not
        // stored.
        _connCache.Clear();
        foreach (var bic in CATS_FISICO)
        {
            // Elements with no box in the current view are skipped, so only connectors of visible
            // elements are recorded.
            foreach (var el in Artemis.BackEnd.Detalhamento.FotoDaVista.DaCategoria(_doc, _view, bic))
            {
                try
                {
                    if (Artemis.BackEnd.Detalhamento.CacheDaVista.Bb(el, _view) == null) continue; // fora deste recorte de zoom
                    // Toca o ConnectorManager antes de ler os conectores.
                    if (el is MEPCurve mc) { _ = mc.ConnectorManager; }
                    else if (el is FamilyInstance fi) { _ = fi.MEPModel?.ConnectorManager; }

                    foreach (var con in Artemis.BackEnd.Detalhamento.FotoDaVista.Conectores(_doc, _view, el))
                    {
                        // Any failure on one element skips the rest of its connectors but not the
                        // other elements.
                        if (con.O != null) _connCache.Add((con.O, ElementIdCompat.ValorId(el.Id)));
                    }
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Rebuilds both obstacle lists in stages: physical elements, then generic annotations, levels,
    /// existing tags and text notes. The annotation count after each stage is handed to
    /// RetratarAnotacoesExistentesAcessorio.
    /// </summary>
    private void MapearObstaculosCorpo(List<IndependentTag> tagsExistentes)
    {
        _obstPhys.Clear();
        _obstAnnot.Clear();
        // Connector zones are prepared before the loop because plumbing fixtures and accessories
        // add zones while being mapped.
        PrepararZonasConectorPeca();

        foreach (var bic in CATS_FISICO)
        {
            try
            {
                // Pipe and duct curves get an oriented box, since a sloped or diagonal run would
                // otherwise fill a large axis-aligned rectangle.
                bool isPipeCat = (ElementIdCompat.ValorId(new ElementId(bic)) == (long)BuiltInCategory.OST_PipeCurves)
                    || (ElementIdCompat.ValorId(new ElementId(bic)) == (long)BuiltInCategory.OST_DuctCurves);
                bool isPlumbing = (ElementIdCompat.ValorId(new ElementId(bic)) == (long)BuiltInCategory.OST_PlumbingFixtures);
                var tipo = TipoFisicoDaCategoria(bic);

                foreach (var el in Artemis.BackEnd.Detalhamento.FotoDaVista.DaCategoria(_doc, _view, bic))
                {
                    try
                    {
                        // Só o que o ProfundidadeDaVista marca como obstáculo.
                        if (!ProfMotor.Obstaculo(el)) continue;
                        if (isPipeCat)
                        {
                            var obb = ExtrairObbTubo(el);
                            if (obb != null)
                            {
                                _obstPhys.Add(obb.Value);
                                continue;
                            }
                            // OBB falhou -> AABB segue abaixo.
                        }
                        // Plumbing fixtures use the projected-solid box and never the bounding box
                        // path below, even when the visual box is null; their connector zones are
                        // still added.
                        if (isPlumbing)
                        {
                            var bbVis = BbVisualParaUv(el);
                            if (bbVis != null)
                            {
                                _obstPhys.Add(ObstaculoRect.FromAABB(
                                    bbVis.Value.uMin, bbVis.Value.vMin, bbVis.Value.uMax, bbVis.Value.vMax,
                                    ElementIdCompat.ValorId(el.Id), tipo));
                            }
                            AdicionarZonasConectorPeca(el);
                            continue;
                        }
                        var bb = Artemis.BackEnd.Detalhamento.CacheDaVista.Bb(el, _view);
                        var rect = BbParaUv(bb);
                        // Retângulo das conexões, quando houver, substitui o da caixa.
                        var rectConec = Artemis.BackEnd.Detalhamento.ObstaculoConexaoUv.Rect(
                            el, p => UvDePt(p), rect);
                        if (rectConec != null) rect = rectConec;
                        if (rect != null)
                        {
                            _obstPhys.Add(ObstaculoRect.FromAABB(
                                rect.Value.uMin, rect.Value.vMin, rect.Value.uMax, rect.Value.vMax,
                                ElementIdCompat.ValorId(el.Id), tipo));
                        }
                        // Only accessories add connector zones on this path.
                        if (tipo == TipoObstaculo.Acessorio)
                            AdicionarZonasConectorPeca(el);
                    }
                    catch { }
                }
            }
            catch { }
        }

        LogZonasConectorPeca();
        ProfMotor.LogObstaculos();

        // Annotation categories are mapped with their plain view boxes and no obstacle type.
        foreach (var bic in CATS_ANOTACAO)
        {
            try
            {
                foreach (var el in Artemis.BackEnd.Detalhamento.FotoDaVista.DaCategoria(_doc, _view, bic))
                {
                    try
                    {
                        var bb = Artemis.BackEnd.Detalhamento.CacheDaVista.Bb(el, _view);
                        var rect = BbParaUv(bb);
                        if (rect == null) continue;
                        _obstAnnot.Add(ObstaculoRect.FromAABB(
                            rect.Value.uMin, rect.Value.vMin, rect.Value.uMax, rect.Value.vMax,
                            ElementIdCompat.ValorId(el.Id)));
                    }
                    catch { }
                }
            }
            catch { }
        }

        // Snapshot of the list size marking the end of the generic annotation stage.
        var anotGen = _obstAnnot.Count;

        try
        {
            foreach (var el in Artemis.BackEnd.Detalhamento.FotoDaVista.DaCategoria(_doc, _view, BuiltInCategory.OST_Levels))
            {
                try
                {
                    if (el is not Level lvl) continue;
                    var bb = Artemis.BackEnd.Detalhamento.CacheDaVista.Bb(el, _view);
                    if (bb == null) continue;
                    // Curvas específicas da vista; sem elas, as do modelo.
                    var curves = lvl.GetCurvesInView(DatumExtentType.ViewSpecific, _view);
                    if (curves.Count == 0) curves = lvl.GetCurvesInView(DatumExtentType.Model, _view);
                    if (curves.Count == 0) continue;

                    // Usa só a primeira curva do nível.
                    var c = curves[0];
                    var p1 = c.GetEndPoint(0);
                    var p2 = c.GetEndPoint(1);
                    bool v0 = lvl.IsBubbleVisibleInView(DatumEnds.End0, _view);
                    bool v1 = lvl.IsBubbleVisibleInView(DatumEnds.End1, _view);

                    var rect = BbParaUv(bb);
                    if (rect == null) continue;

                    // Only the part of the level box beyond the end with a visible bubble is kept.
                    // For example, with End1 visible, uP1 = 0, uP2 = 10 and a box from 0 to 12,
                    // the obstacle spans u 10 to 12. When both bubbles are visible only End1 is
                    // used.
                    double uMin, uMax;
                    double uP1 = UvDePt(p1).u, uP2 = UvDePt(p2).u;
                    if (v1)
                    {
                        // When End1 lies left of End0, the kept span runs from the box's left edge
                        // to uP2 instead.
                        uMin = uP2 >= uP1 ? uP2 : rect.Value.uMin;
                        uMax = uP2 >= uP1 ? rect.Value.uMax : uP2;
                    }
                    else if (v0)
                    {
                        uMin = uP1 <= uP2 ? rect.Value.uMin : uP1;
                        uMax = uP1 <= uP2 ? uP1 : rect.Value.uMax;
                    }
                    else
                    {
                        // Sem bolha visível em nenhuma ponta: o nível fica fora do mapa.
                        continue;
                    }

                    // The vertical extent is the full box height; only u is trimmed.
                    _obstAnnot.Add(ObstaculoRect.FromAABB(
                        uMin, rect.Value.vMin, uMax, rect.Value.vMax,
                        ElementIdCompat.ValorId(el.Id)));
                }
                catch { }
            }
        }
        catch { }

        // Snapshot after levels; the tag stage below may leave this equal to the next count when
        // the existing map is used.
        var anotLevel = _obstAnnot.Count;

        // T.06: com o mapa da vista existente ligado, as tags existentes entram pelo
        // MapearAnotacoesExistentesAcessorio; senão, pelas caixas abaixo.
        CarregarFlagsDoMapaExistenteAcessorio();
        bool mapaExistente = MapaExistenteT06LigadoAcessorio;
        // The box path below runs when the existing map is off or when
        // MapearAnotacoesExistentesAcessorio returns false.
        if (mapaExistente) mapaExistente = MapearAnotacoesExistentesAcessorio(tagsExistentes);

        if (!mapaExistente)
        {
            foreach (var tag in tagsExistentes)
            {
                try
                {
                    var bbTag = Artemis.BackEnd.Detalhamento.OcultacaoAteOFim.CaixaNaVista(tag, _view);
                    if (bbTag == null) continue;
                    var rect = BbParaUv(bbTag);
                    if (rect == null) continue;
                    double uMin = rect.Value.uMin, vMin = rect.Value.vMin, uMax = rect.Value.uMax, vMax = rect.Value.vMax;

                    // Com leader, a caixa se estende até o elemento marcado: corta o lado
                    // do leader, simétrico em torno da cabeça da tag.
                    bool tagComLeader = tag.HasLeader;
                    // The box is trimmed on the leader side to the mirror of the far side around
                    // the head. For example, a box from u 0 to 10 with head at 8 and target at 2
                    // becomes 6 to 10.
                    if (tagComLeader)
                    {
                        var cabeca = tag.TagHeadPosition;
                        if (cabeca != null)
                        {
                            var (headU, headV) = UvDePt(cabeca);
                            XYZ? centroAlvo = null;
                            // Only the first tagged element with a box in the view is used as the
                            // target.
                            foreach (var idAlvo in tag.GetTaggedLocalElementIds())
                            {
                                var bbAlvo = _doc.GetElement(idAlvo)?.get_BoundingBox(_view);
                                if (bbAlvo != null)
                                {
                                    centroAlvo = (bbAlvo.Min + bbAlvo.Max) * 0.5;
                                    break;
                                }
                            }
                            if (centroAlvo != null)
                            {
                                var (alvoU, alvoV) = UvDePt(centroAlvo);
                                // Differences under 0.001 are treated as no offset, so that axis
                                // is left untouched.
                                if (Math.Abs(alvoU - headU) > 0.001)
                                {
                                    if (alvoU < headU) uMin = Math.Max(uMin, headU - (uMax - headU));
                                    else uMax = Math.Min(uMax, headU + (headU - uMin));
                                }
                                if (Math.Abs(alvoV - headV) > 0.001)
                                {
                                    if (alvoV < headV) vMin = Math.Max(vMin, headV - (vMax - headV));
                                    else vMax = Math.Min(vMax, headV + (headV - vMin));
                                }
                            }
                            // Caixa degenerada: volta à original.
                            if (uMax - uMin < 0.001 || vMax - vMin < 0.001)
                            {
                                uMin = rect.Value.uMin;
                                vMin = rect.Value.vMin;
                                uMax = rect.Value.uMax;
                                vMax = rect.Value.vMax;
                            }
                        }
                    }

                    _obstAnnot.Add(ObstaculoRect.FromAABB(uMin, vMin, uMax, vMax, ElementIdCompat.ValorId(tag.Id)));
                }
                catch { }
            }
        }

        // Snapshot after existing tags, the last boundary passed to
        // RetratarAnotacoesExistentesAcessorio.
        var anotTag = _obstAnnot.Count;

        // Text notes are collected by class rather than by category and always come after the tag
        // stage.
        foreach (var tn in Artemis.BackEnd.Detalhamento.FotoDaVista.DaClasse(_doc, _view, typeof(TextNote)).Cast<TextNote>())
        {
            try
            {
                var bb = Artemis.BackEnd.Detalhamento.CacheDaVista.Bb(tn, _view);
                var rect = BbParaUv(bb);
                if (rect == null) continue;
                _obstAnnot.Add(ObstaculoRect.FromAABB(
                    rect.Value.uMin, rect.Value.vMin, rect.Value.uMax, rect.Value.vMax,
                    ElementIdCompat.ValorId(tn.Id)));
            }
            catch { }
        }

        // Receives the counts after generic annotations, levels and tags, so it can tell which
        // stage each _obstAnnot entry came from.
        RetratarAnotacoesExistentesAcessorio(anotGen, anotLevel, anotTag, mapaExistente);

        PrepararVetoAnotacaoAcessorio();
    }

    private void DesenharDebugObstaculos()
    {
        return;
    }

    /// <summary>
    /// Maps an element's built-in category to a debug line colour and weight. A missing element, a
    /// null category, any other category or any exception gives the grey default with weight 1.
    /// </summary>
    private (Color cor, int peso) CorDebugPorCategoria(long id)
    {
        try
        {
            var el = _doc.GetElement(Autodesk.Revit.DB.ElementIdCompat.DeId(id));
            if (el?.Category != null)
            {
                var bic = (BuiltInCategory)ElementIdCompat.ValorId(el.Category.Id);
                switch (bic)
                {
                    case BuiltInCategory.OST_PipeCurves:
                        return (new Color(111, 168, 220), 1);
                    case BuiltInCategory.OST_PipeFitting:
                        return (new Color(147, 196, 125), 1);
                    case BuiltInCategory.OST_PipeAccessory:
                        return (new Color(246, 178, 107), 2);
                    case BuiltInCategory.OST_PlumbingFixtures:
                        return (new Color(255, 50, 50), 5);
                    case BuiltInCategory.OST_MechanicalEquipment:
                        return (new Color(180, 130, 255), 2);
                    case BuiltInCategory.OST_DuctCurves:
                    case BuiltInCategory.OST_DuctFitting:
                        return (new Color(255, 215, 0), 1);
                }
            }
        }
        catch { }
        return (new Color(200, 200, 200), 1);
    }

    /// <summary>
    /// Draws a u/v rectangle as four detail curves in the view, each with the given colour and
    /// weight override. Corners are turned back into 3D through PtDeUv with refPt. It creates
    /// elements, so it needs an open transaction. Any exception returns false, possibly after some
    /// sides were already drawn.
    /// </summary>
    private bool DesenharRetanguloUv(
        double uMin, double vMin, double uMax, double vMax,
        XYZ refPt, Color cor, int peso)
    {
        try
        {
            var p0 = PtDeUv(uMin, vMin, refPt);
            var p1 = PtDeUv(uMax, vMin, refPt);
            var p2 = PtDeUv(uMax, vMax, refPt);
            var p3 = PtDeUv(uMin, vMax, refPt);
            var lines = new[]
            {
                Line.CreateBound(p0, p1),
                Line.CreateBound(p1, p2),
                Line.CreateBound(p2, p3),
                Line.CreateBound(p3, p0),
            };
            var ogs = new OverrideGraphicSettings();
            ogs.SetProjectionLineColor(cor);
            ogs.SetProjectionLineWeight(peso);
            foreach (var ln in lines)
            {
                // Sides shorter than 1e-6 are skipped rather than drawn.
                if (ln.Length < 1e-6) continue;
                var dc = _doc.Create.NewDetailCurve(_view, ln);
                _view.SetElementOverrides(dc.Id, ogs);
            }
            return true;
        }
        catch { return false; }
    }

}
