/*
 * Collapses vertical pipe segments that chain into one riser into a single representative entry,
 * and supplies the geometry helpers used to place their annotations. Those helpers clip a segment
 * against the view's section box, find its visible V extent and anchor point, and walk the
 * connector network from a pipe end. DedupPorPrumada edits the caller's list in place and refills
 * _membroParaRepr and _membrosPorRepr, which map each absorbed segment to its representative and
 * back. The clipping helpers share the section box and its transform, whose inverse SbInverse
 * caches. PercorrerDirecao stands apart and reads only the element's connectors and the
 * section-box test.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Artemis.BackEnd.Detalhamento;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DetalharColunas;

public partial class Detalhamento
{

    /// <summary>
    /// Merges each riser chain into one entry: chains come from PrumadaColuna.CorrentesComPontes,
    /// the lowest vBot and lowest base point go to the chosen representative, the direction is
    /// recomputed over the whole chain, and absorbed segments leave the list. Any exception is
    /// logged and swallowed, so the list may be left partly processed.
    /// </summary>
    private void DedupPorPrumada(List<TuboEntry> tubos, List<TuboEntry> pontes)
    {
        try
        {
            // Both maps are cleared before any early return, so mappings from a previous run never
            // survive a call that merges nothing.
            _membroParaRepr.Clear();
            _membrosPorRepr.Clear();
            if (tubos == null || tubos.Count == 0) return;
            // As colunas do levante sao tubos verticais que emendam em 1 peca: colapsar
            // em correntes. Sem pares nem pontes nao ha o que fundir.
            if (tubos.Count < 2 && (pontes == null || pontes.Count == 0)) return;

            // Correntes da prumada colapsam numa entrada representativa; o resto sai
            // da lista e fica registrado como membro do representante.
            double dist = M2Ft(DIST_RUIM_MM);
            // dist and limite are the two distance thresholds handed to the chain builder, both
            // passed through M2Ft.
            double limite = M2Ft(LIMITE_FAM_MM);
            // Em elevacao/corte, o gap de corte configurado substitui o limite de familia.
            if (!_ehPlanta && GAP_PRUMADA_CORTE_MM > 0)
                limite = M2Ft(GAP_PRUMADA_CORTE_MM);
            // OrderBy estavel: coordenadas iguais mantem a ordem de entrada.
            var ordenados = tubos.OrderBy(t => Math.Round(t.cx, 4)).ThenBy(t => Math.Round(t.cy, 4))
                                 .ThenBy(t => t.ptBase.Z).ToList();

            // Ids of absorbed segments are gathered here and removed only after every chain is
            // handled, so the chain lists built from the sorted copy stay intact while they are
            // walked.
            var removedIds = new HashSet<long>();
            var dissolvidos = new List<List<TuboEntry>>();
            var infoPorItem = new List<Artemis.BackEnd.Detalhamento.ItemColunaProjeto>();
            // Maps each project item back to its entry. Keys are the item instances themselves, so
            // the items returned inside chains resolve to the exact tube or bridge they came from.
            var tuboDoItem = new Dictionary<Artemis.BackEnd.Detalhamento.ItemColunaProjeto, TuboEntry>();
            foreach (var t in ordenados)
            {
                var it = ItemDePrumada(t);
                infoPorItem.Add(it);
                tuboDoItem[it] = t;
            }
            // As pontes entram na mesma cadeia XY dos tubos.
            var pontesItens = new List<Artemis.BackEnd.Detalhamento.ItemColunaProjeto>();
            if (pontes != null)
                foreach (var pT in pontes)
                {
                    // Null bridges, and bridges without an element, are skipped and never join a
                    // chain.
                    if (pT == null || pT.el == null) continue;
                    var it = ItemDePrumada(pT);
                    pontesItens.Add(it);
                    tuboDoItem[it] = pT;
                }

            // Keyed by the collected-list instance. List keys compare by reference, so only the
            // same list object added in this loop is found later.
            var correntesPorColetado = new Dictionary<List<TuboEntry>, List<TuboEntry>>();
            // Counts bridge segments pulled into chains; it is used only for the summary log.
            int absorvidoPorCorrenteXy = 0;
            foreach (var cor in Artemis.BackEnd.Detalhamento.PrumadaColuna.CorrentesComPontes(infoPorItem, pontesItens, DIFERENCIAR_FASE, dist, limite))
            {
                var corrente = cor.Coletados.Select(it => tuboDoItem[it]).ToList();
                dissolvidos.Add(corrente);
                var todosCorrente = cor.Todos.Select(it => tuboDoItem[it]).ToList();
                correntesPorColetado[corrente] = todosCorrente;
                absorvidoPorCorrenteXy += cor.Todos.Count - cor.Coletados.Count;
            }

            int fundidos = 0;
            foreach (var corrente in dissolvidos)
            {
                List<TuboEntry> todosCorrente;
                // Falls back to the collected tubes alone when no full chain is recorded.
                if (!correntesPorColetado.TryGetValue(corrente, out todosCorrente) || todosCorrente == null)
                    todosCorrente = corrente;

                // Chains with zero or one collected tube merge nothing.
                if (corrente.Count < 2)
                {
                    // A single tube joined by at least one bridge still gets its direction
                    // recomputed over the full chain, but no member is removed.
                    if (corrente.Count == 1 && todosCorrente.Count > 1)
                    {
                        try
                        {
                            var s = corrente[0];
                            string mCham;
                            var novo = SentidoDaPrumadaNaVista(todosCorrente, out mCham);
                            if (novo != null && novo != s.sentido)
                            {
                                Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(
                                    "  [DEDUP] sentido da prumada {0} (1 coletado + {1} ponte(s)): {2} -> {3} ({4})",
                                    ElementIdCompat.ValorId(s.el.Id), todosCorrente.Count - 1, s.sentido ?? "?", novo, mCham));
                                s.sentido = novo;
                                s.motivo = mCham;
                                Artemis.BackEnd.Detalhamento.ColunaJaNomeada.ReescritoPelaPrumada(
                                    _sentidoD369PelaTag, _sentidoD369PeloLimite, ElementIdCompat.ValorId(s.el.Id));
                            }
                        }
                        catch { }
                    }
                    continue;
                }
                // The representative index is picked from each member's top Z, element id and
                // whether it is a D-369 conditional, in that list order.
                int idxRep = Artemis.BackEnd.Detalhamento.PrumadaColuna.IndiceDoRepresentante(
                    corrente.Select(t => t.ptTopo.Z).ToList(),
                    corrente.Select(t => ElementIdCompat.ValorId(t.el.Id)).ToList(),
                    corrente.Select(t => _condicionaisD369.ContainsKey(ElementIdCompat.ValorId(t.el.Id))).ToList());
                var rep = corrente[idxRep];
                // Condicional (D-369) que entrou numa corrente com tubo comum e absorvida.
                if (corrente.Any(t => !_condicionaisD369.ContainsKey(ElementIdCompat.ValorId(t.el.Id))))
                {
                    // If at least one member is not conditional, every member is dropped from
                    // _condicionaisD369 and each removal is counted. A chain made only of
                    // conditionals keeps all of them.
                    foreach (var t in corrente)
                        if (_condicionaisD369.Remove(ElementIdCompat.ValorId(t.el.Id)))
                            _condicionaisAbsorvidas++;
                }
                // Segments with vBot 4.0, 1.5 and 7.0 give the representative vBot 1.5.
                double cortadeiroV = corrente.Min(t => t.vBot);
                // O sentido exibido representa o corpo inteiro da prumada.
                var repDesenho = corrente.OrderBy(t => t.ptBase.Z).First();
                // The representative takes the lowest vBot and the base point of the lowest-based
                // segment, so its drawn extent covers the whole riser even when another segment
                // was chosen.
                rep.vBot = cortadeiroV;
                rep.ptBase = repDesenho.ptBase;
                try
                {
                    string mCham;
                    var novo = SentidoDaPrumadaNaVista(todosCorrente, out mCham);
                    if (novo != null && novo != rep.sentido)
                    {
                        Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(
                            "  [DEDUP] sentido da prumada {0} ({1} segmentos, {2} ponte(s)): {3} -> {4} ({5})",
                            ElementIdCompat.ValorId(rep.el.Id), corrente.Count, todosCorrente.Count - corrente.Count,
                            rep.sentido ?? "?", novo, mCham));
                        rep.sentido = novo;
                        rep.motivo = mCham;
                        // The D-369 name tables are told that this id was rewritten by the riser
                        // only after its direction actually changed.
                        Artemis.BackEnd.Detalhamento.ColunaJaNomeada.ReescritoPelaPrumada(
                            _sentidoD369PelaTag, _sentidoD369PeloLimite, ElementIdCompat.ValorId(rep.el.Id));
                    }
                }
                catch { }
                // Each non-representative member is marked for removal and recorded both as
                // member-to-representative and under the representative's member list.
                foreach (var t in corrente)
                {
                    if (t == rep) continue;
                    long aId = ElementIdCompat.ValorId(t.el.Id);
                    removedIds.Add(aId);
                    fundidos++;
                    _membroParaRepr[aId] = ElementIdCompat.ValorId(rep.el.Id);
                    long repId = ElementIdCompat.ValorId(rep.el.Id);
                    if (!_membrosPorRepr.ContainsKey(repId)) _membrosPorRepr[repId] = new List<TuboEntry>();
                    _membrosPorRepr[repId].Add(t);
                }
            }

            if (removedIds.Count > 0)
            {
                // Removal by id from the caller's list happens once, after all chains are
                // processed.
                tubos.RemoveAll(t => removedIds.Contains(ElementIdCompat.ValorId(t.el.Id)));
                try
                {
                    Artemis.BackEnd.Detalhamento.BatchLog.Log("  [DEDUP] prumadas: " + fundidos +
                        " segmento(s) fundido(s) em correntes verticais (" + tubos.Count +
                        " colunas logicas restantes)" +
                        (absorvidoPorCorrenteXy > 0
                            ? "; " + absorvidoPorCorrenteXy + " trecho(s) dentro da faixa ligando (D-360)"
                            : ""));
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            try { Artemis.BackEnd.Detalhamento.BatchLog.LogErro("DedupPorPrumada", ex); } catch { }
        }
    }

    // Inversa do transform do section box, recalculada so quando o transform muda.
    private Autodesk.Revit.DB.Transform SbInverse()
    {
        // The check uses reference identity, so a new transform object triggers recomputation even
        // if its values are equal. A null transform caches null.
        if (!ReferenceEquals(_sbInvCacheFonte, _sbTransform))
        {
            _sbInvCacheFonte = _sbTransform;
            _sbInvCache = _sbTransform == null ? null : _sbTransform.Inverse;
        }
        return _sbInvCache;
    }

    // D-355: intervalo visivel [t0,t1] do segmento base->topo nas faces do section box,
    // medido no sistema local da caixa (inversa do transform).
    private bool ClipVisivelParam(Autodesk.Revit.DB.XYZ ptBase, Autodesk.Revit.DB.XYZ ptTopo,
        out double t0, out double t1)
    {
        // Defaults cover the whole segment, and callers read them only when the method returns
        // true.
        t0 = 0;
        t1 = 1;
        // Without a section box and transform there is nothing to clip against, and callers fall
        // back to other rules.
        if (_sectionBox == null || _sbTransform == null) return false;
        try
        {
            var inv = SbInverse();
            if (inv == null) return false;
            // Both endpoints move into the box's local frame, where the box is axis-aligned
            // between Min and Max.
            var a = inv.OfPoint(ptBase);
            var b = inv.OfPoint(ptTopo);
            double[] pt = { a.X, a.Y, a.Z };
            double[] d = { b.X - a.X, b.Y - a.Y, b.Z - a.Z };
            double[] minF = { _sectionBox.Min.X, _sectionBox.Min.Y, _sectionBox.Min.Z };
            double[] maxF = { _sectionBox.Max.X, _sectionBox.Max.Y, _sectionBox.Max.Z };
            for (int ax = 0; ax < 3; ax++)
            {
                // On an axis where the segment does not move, it is visible only if its fixed
                // coordinate already lies inside that slab.
                if (Math.Abs(d[ax]) < 1e-12)
                {
                    if (pt[ax] < minF[ax] || pt[ax] > maxF[ax]) return false;
                    continue;
                }
                // Slab clipping: for local Z going from -1 to 3 with the box between 0 and 2, d is
                // 4, giving entry 0.25 and exit 0.75.
                var t1e = (minF[ax] - pt[ax]) / d[ax];
                var t2e = (maxF[ax] - pt[ax]) / d[ax];
                if (t1e > t2e) { var tmp = t1e; t1e = t2e; t2e = tmp; }
                if (t1e > t0) t0 = t1e;
                if (t2e < t1) t1 = t2e;
                // Once the narrowed entry passes the exit, the segment misses the box.
                if (t0 > t1) return false;
            }
            return true;
        }
        catch { return false; }
    }

    // Extremos V [vBot,vTop] do segmento base->topo DENTRO da vista.
    private void ExtremosVisiveisV(Autodesk.Revit.DB.XYZ ptBase, Autodesk.Revit.DB.XYZ ptTopo,
        out double vBotOut, out double vTopOut)
    {
        var p0 = ptBase;
        var p1 = ptTopo;
        bool baseClip = false, topoClip = false;
        if (ClipVisivelParam(ptBase, ptTopo, out double t0, out double t1))
        {
            // The endpoints are replaced by the clipped points. Each end is flagged as cut only
            // when its parameter moved past a small tolerance.
            var d = ptTopo - ptBase;
            p0 = ptBase + d * t0;
            p1 = ptBase + d * t1;
            baseClip = t0 > 1e-6;
            topoClip = t1 < 0.999999;
        }
        var v0 = UvDePt(p0).Item2;
        var v1 = UvDePt(p1).Item2;
        vBotOut = Math.Min(v0, v1);
        vTopOut = Math.Max(v0, v1);
        // When V falls from base to top, the lower V belongs to the top end, so the cut flags swap
        // to follow vBot and vTop.
        var clipBase = v0 <= v1 ? baseClip : topoClip;
        var clipTopo = v0 <= v1 ? topoClip : baseClip;

        try
        {
            // Interruptor CROP_LIMITA_TOQUE_COLUNA: fora da planta, os extremos param no
            // crop da vista e contam como recortados.
            if (!_ehPlanta && CROP_LIMITA_TOQUE_COLUNA)
            {
                // Item2 and Item4 of the crop are used as the lower and upper V bounds, and an end
                // pulled onto either bound counts as cut.
                var crop = CalcularCropFiltroUv(false);
                if (crop.HasValue)
                {
                    if (vTopOut > crop.Value.Item4)
                    {
                        vTopOut = crop.Value.Item4;
                        clipTopo = true;
                    }
                    if (vBotOut < crop.Value.Item2)
                    {
                        vBotOut = crop.Value.Item2;
                        clipBase = true;
                    }
                }
            }
            // Extremos recortados recuam o afastamento de toque (em papel, pela escala).
            double afastamento = TOQUE_AFAST_RECORTE_MM_COLUNA * _escala / FT_MM;
            // Cut ends are pulled back only if the span exceeds 2.5 times the gap. With a gap of 2
            // and a span of 10, both ends cut leave 6. A span of 4 is left unchanged.
            if (afastamento > 0 && vTopOut - vBotOut > 2.5 * afastamento)
            {
                if (clipTopo) vTopOut = vTopOut - afastamento;
                if (clipBase) vBotOut = vBotOut + afastamento;
            }
        }
        catch { }
    }

    // Ponto-ancora do lider: meio do trecho visivel no section box; sem SB usa o
    // z visivel como antes.
    private Autodesk.Revit.DB.XYZ PontoAncoraVisivel(Autodesk.Revit.DB.XYZ ptBase, Autodesk.Revit.DB.XYZ ptTopo)
    {
        if (_sectionBox != null && _sbTransform != null)
        {
            try
            {
                // With a visible interval, the anchor is its midpoint, for example a parameter of
                // 0.5 for the interval 0.25 to 0.75.
                if (ClipVisivelParam(ptBase, ptTopo, out double t0, out double t1))
                    return ptBase + (ptTopo - ptBase) * ((t0 + t1) / 2);
            }
            catch { }
        }
        double zVis = ZVisivel(ptBase, ptTopo);
        double dz = ptTopo.Z - ptBase.Z;
        // The visible Z becomes a parameter along the segment. A nearly flat segment uses its
        // middle to avoid dividing by a tiny dz.
        double t = Math.Abs(dz) > LEADER_SEG_MIN_FT ? (zVis - ptBase.Z) / dz : 0.5;
        // The parameter is clamped so the anchor always lies on the segment.
        t = Math.Max(0, Math.Min(1, t));
        return ptBase + (ptTopo - ptBase) * t;
    }

    // Z do topo visivel do tubo: plano da planta, crop do corte ou faces do section box.
    private double ZVisivel(Autodesk.Revit.DB.XYZ ptBase, Autodesk.Revit.DB.XYZ ptTopo)
    {
        bool semSb = _sectionBox == null || _sbTransform == null;
        // In a plan without a section box, the top limit is the plan's maximum Z.
        if (semSb && _planZMax.HasValue)
        {
            double zMax = _planZMax.Value;
            // A pipe crossing that plane is topped just below it. Otherwise the fixed offset below
            // the pipe top is used.
            if (ptTopo.Z > zMax && ptBase.Z < zMax)
                return zMax - M2Ft(DIST_RUIM_MM);
            return ptTopo.Z - M2Ft(100);
        }
        if (semSb && !_ehPlanta && _view is ViewSection)
        {
            try
            {
                var crop = CalcularCropFiltroUv(true);
                if (crop.HasValue)
                {
                    double vBase = UvDePt(ptBase).Item2;
                    double vTopo = UvDePt(ptTopo).Item2;
                    double vCrop = crop.Value.Item4;
                    // Applies only when V rises from base to top and the crop line falls strictly
                    // between them.
                    if (vTopo > vBase && vTopo > vCrop && vBase < vCrop)
                    {
                        // Fraction along the pipe where it meets the crop. With base V 0, top V 10
                        // and crop 4, f is 0.4.
                        double f = (vCrop - vBase) / (vTopo - vBase);
                        return ptBase.Z + (ptTopo.Z - ptBase.Z) * f - M2Ft(DIST_RUIM_MM);
                    }
                }
            }
            catch { }
            return ptTopo.Z - M2Ft(100);
        }
        if (semSb)
            return ptTopo.Z - M2Ft(100);

        // Measured in the box's local frame, where only the Z faces are tested.
        var inv = _sbTransform.Inverse;
        var a = inv.OfPoint(ptBase);
        double dz = inv.OfPoint(ptTopo).Z - a.Z;
        if (Math.Abs(dz) > 0.001)
        {
            double? melhor = null;
            // Parameters at which the segment meets the top and bottom Z faces. Only those inside
            // the segment count.
            foreach (double t in new[] { (_sectionBox.Max.Z - a.Z) / dz, (_sectionBox.Min.Z - a.Z) / dz })
            {
                if (t >= 0 && t <= 1)
                {
                    // Of the valid crossings, the one closest to the pipe top wins.
                    if (!melhor.HasValue || Math.Abs(t - 1) < Math.Abs(melhor.Value - 1))
                        melhor = t;
                }
            }
            if (melhor.HasValue)
                return ptBase.Z + (ptTopo.Z - ptBase.Z) * melhor.Value - M2Ft(DIST_RUIM_MM);
        }
        return ptTopo.Z - M2Ft(100);
    }

    // Percorre a rede a partir da ponta do tubo (cima ou baixo) ate achar gaveta ou
    // peca sanitaria.
    private (ResultadoPercurso resultado, Autodesk.Revit.DB.Element blocker) PercorrerDirecao(Autodesk.Revit.DB.Element tubo, string direcao)
    {
        try
        {
            var locCurve = tubo.Location as Autodesk.Revit.DB.LocationCurve;
            var curve = locCurve?.Curve;
            if (curve == null) return (ResultadoPercurso.Termina, null);
            var ep0 = curve.GetEndPoint(0);
            var ep1 = curve.GetEndPoint(1);
            // "cima" picks the higher endpoint, and any other value picks the lower one.
            var target = direcao == "cima"
                ? (ep0.Z >= ep1.Z ? ep0 : ep1)
                : (ep0.Z <= ep1.Z ? ep0 : ep1);

            var connMgr = GetConnMgr(tubo);
            if (connMgr == null) return (ResultadoPercurso.Termina, null);

            Autodesk.Revit.DB.Connector closestConn = null;
            double bestDist = double.MaxValue;
            // The connector nearest the chosen endpoint is taken as that end's connector.
            foreach (Autodesk.Revit.DB.Connector c in connMgr.Connectors)
            {
                double d = c.Origin.DistanceTo(target);
                if (d < bestDist) { bestDist = d; closestConn = c; }
            }
            if (closestConn == null) return (ResultadoPercurso.Termina, null);

            var neighbors = new List<Autodesk.Revit.DB.Element>();
            try
            {
                // Neighbours are the owners of every connector joined to it, excluding the pipe
                // itself. Read errors leave the list as collected so far.
                foreach (Autodesk.Revit.DB.Connector r in closestConn.AllRefs)
                    if (r.Owner.Id != tubo.Id) neighbors.Add(r.Owner);
            }
            catch { }
            if (neighbors.Count == 0) return (ResultadoPercurso.Termina, null);

            long tuboId = ElementIdCompat.ValorId(tubo.Id);
            // The start pipe and its first neighbours are marked visited up front, so none is
            // queued twice.
            var visitados = new HashSet<long> { tuboId };
            var fila = new Queue<(Autodesk.Revit.DB.Element el, long origem)>();
            foreach (var n in neighbors)
            {
                visitados.Add(ElementIdCompat.ValorId(n.Id));
                fila.Enqueue((n, tuboId));
            }
            int passos = 0;
            // The walk stops after 100 dequeued elements even if the queue still has entries.
            while (fila.Count > 0 && passos < 100)
            {
                var (el, origem) = fila.Dequeue();
                passos++;
                // The valve-accessory test runs before the fixture test, so an element matching
                // both reports Gaveta.
                if (EhAcessorioGaveta(el))
                    return (ResultadoPercurso.Gaveta, el);
                if (EhPecaSanitaria(el))
                    return (ResultadoPercurso.Fixture, el);
                // Com faixa Z ativa, elemento fora do section box encerra o percurso.
                if (TemFaixaZ())
                {
                    try
                    {
                        var bb = el.get_BoundingBox(null);
                        if (bb != null)
                        {
                            var centro = new Autodesk.Revit.DB.XYZ(
                                (bb.Min.X + bb.Max.X) / 2,
                                (bb.Min.Y + bb.Max.Y) / 2,
                                (bb.Min.Z + bb.Max.Z) / 2);
                            // With a Z range active, reaching an element whose bounding-box centre
                            // lies outside the section box ends the walk as Continua.
                            if (!NaSb(centro))
                                return (ResultadoPercurso.Continua, null);
                        }
                    }
                    catch { }
                }
                int catId = CatId(el);
                // Only pipes and listed accessory categories are expanded. Any other element is a
                // dead end. The element it was reached from goes to GetConectados.
                if (catId == CAT_TUBO || _catAcessorio.Contains(catId))
                {
                    foreach (var n in GetConectados(el, origem))
                    {
                        long nId = ElementIdCompat.ValorId(n.Id);
                        if (!visitados.Contains(nId))
                        {
                            visitados.Add(nId);
                            fila.Enqueue((n, ElementIdCompat.ValorId(el.Id)));
                        }
                    }
                }
            }
            // An exhausted queue or the step cap yields Indefinido, as does any exception.
            return (ResultadoPercurso.Indefinido, null);
        }
        catch
        {
            return (ResultadoPercurso.Indefinido, null);
        }
    }

}
