/*
 * Measures tag sizes and builds the view's obstacle rectangles for the part-detailing command,
 * working in the view's UV plane. MedirTagSizes collects a (type id, symbol id) key per target,
 * measures only the indices the back end selects inside a transaction that is always rolled back,
 * and keeps the largest width and height per key in _tagSizes. ConstruirCacheConectores fills the
 * connector caches and the sets of visible physical ids from view snapshots. MapearObstaculosCorpo
 * fills _obstPhys with body rectangles and _obstAnnot with annotation, level, existing-tag and
 * text-note rectangles, in a fixed order whose counts later passes use. The bounding-box helpers
 * turn element geometry into UV extents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Shared;
using BackEnd = Artemis.BackEnd;

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento : IExternalCommand
    {
        // Mede o tamanho de CADA chave x simbolo um unico vez, com Transaction
        // temporaria rolada no final (mede as pegadas numa aberta temporaria do
        // doc pedida via MedidasDoLote).
        private void MedirTagSizes(List<Element> alvos)
        {
            // Cleared here because the loop below rewrites it for every target, and ChaveMedida
            // reads it afterwards.
            _chaveMedidaPorEl.Clear();
            // The four lists are parallel and indexed like alvos, so one index reaches the key,
            // symbol, text key and tag texts of the same target.
            List<string> universoTexto = new List<string>(alvos.Count);
            List<string[]> universoTextos = new List<string[]>(alvos.Count);
            List<(long a, long b)> chavesPorAlvo = new List<(long a, long b)>(alvos.Count);
            List<FamilySymbol> symPorAlvo = new List<FamilySymbol>(alvos.Count);
            // A lookup that throws leaves -1 in that half of the key, so such targets still get an
            // entry and share a key with other failed lookups.
            for (int i = 0; i < alvos.Count; i++)
            {
                Element el = alvos[i];
                long typeValor = -1, symValor = -1;
                FamilySymbol symEl = null;
                try { typeValor = ElementIdCompat.ValorId(el.GetTypeId()); } catch { }
                try
                {
                    symEl = GetSymForEl(el);
                    if (symEl != null) symValor = ElementIdCompat.ValorId(symEl.Id);
                }
                catch { symEl = null; }
                // The key is stored as a tuple in chavesPorAlvo and as the string "type|symbol" in
                // universoTexto, e.g. (123, 456) becomes "123|456".
                chavesPorAlvo.Add((typeValor, symValor));
                symPorAlvo.Add(symEl);
                universoTexto.Add(typeValor + "|" + symValor);
                // The tag texts go into choosing which targets need measuring and into the batch
                // cache key.
                universoTextos.Add(BackEnd.Detalhamento.GravacaoTagPecaAcessorio
                    .TextosDaTag(el, CategoriaTagRaltaTix.Acessorio));
                // TAG-PECA: a MRU da medicao numa vista de Peca lembra a chave
                // de PECA (uma vez medida, medidas so por id). O memo interno de
                // ChaveMedida(element) certo por elemento.
                try { _chaveMedidaPorEl[ElementIdCompat.ValorId(el.Id)] = (typeValor, symValor); } catch { }
            }
            // Only these indices are measured; every other target keeps its key entry but gets no
            // new measurement here.
            List<int> indicesParaMedir = BackEnd.Detalhamento.GravacaoTagPecaAcessorio
                .IndicesParaMedir(universoTexto, universoTextos);
            int medidosCount = 0;
            BackEnd.Detalhamento.MedicaoTagNaVista.TelemetriaMedicao telemetria = _telMedirPeca;
            // The shared telemetry object is reset, so it only reflects this call.
            telemetria.Zerar();
            // Pedidos vivos da vista, lidos antes de abrir a Transaction.
            List<BackEnd.Detalhamento.MedidaUnicaDaVista.Pedido> pedidos
                = BackEnd.Detalhamento.MedidaUnicaDaVista.PedidosDasSeguintes(_uidoc, _view, "peca");

            // Every change made while measuring happens inside this transaction and is undone by
            // the rollback in finally, so the document is left unchanged while _tagSizes keeps the
            // results in memory.
            using (Transaction t = new Transaction(_doc, "RaltaTix - Medir tags"))
            {
                t.Start();
                try
                {
                    // Maps a target index to a width and height found by the batch paths; the
                    // second loop reads it before trying slower per-element measurement.
                    Dictionary<int, (double W, double H)> medidasEmLote = new Dictionary<int, (double W, double H)>();
                    if (BackEnd.Detalhamento.MedidasDoLote.Ligado)
                    {
                        Stopwatch sw = Stopwatch.StartNew();
                        List<(int Indice, ElementId SymId, Element Tag, XYZ Alvo)> loteMedidas
                            = new List<(int Indice, ElementId SymId, Element Tag, XYZ Alvo)>();
                        HashSet<string> chavesNoLote = new HashSet<string>();
                        // Builds the batch queue, skipping targets with no symbol, a null batch
                        // key, a key already queued in this pass, a key already in the batch
                        // store, or no measurement point.
                        foreach (int indice in indicesParaMedir)
                        {
                            if (symPorAlvo[indice] == null) continue;
                            string chaveLote = BackEnd.Detalhamento.MedidasDoLote.Chave(
                                "peca", chavesPorAlvo[indice].b, chavesPorAlvo[indice].a, universoTextos[indice], _view);
                            // HashSet.Add returns false on a repeat, so only the first index for
                            // each batch key is queued and later ones are resolved in the second
                            // loop.
                            if (chaveLote == null || !chavesNoLote.Add(chaveLote)) continue;
                            if (BackEnd.Detalhamento.MedidasDoLote.Existe(chaveLote)) continue;
                            List<XYZ> pontosDoAcessorio = PontosDeMedicaoPeca(alvos[indice]);
                            if (pontosDoAcessorio.Count == 0) continue;
                            // Only the first point returned by PontosDeMedicaoPeca is used as the
                            // tag target.
                            loteMedidas.Add((indice, symPorAlvo[indice].Id, alvos[indice], pontosDoAcessorio[0]));
                        }
                        // Live view requests alone are enough to enter this block, even when
                        // nothing is queued.
                        if (loteMedidas.Count > 0 || pedidos.Count > 0)
                        {
                            // A light session is opened only when there is queued work; with
                            // requests alone it stays null and everything goes to MedirJunto.
                            BackEnd.Detalhamento.VistaLeveDeMedida.Sessao sessaoPeca = loteMedidas.Count > 0
                                ? BackEnd.Detalhamento.VistaLeveDeMedida.Abrir(_doc, _view, alvos.Count, "peca")
                                : null;
                            if (sessaoPeca != null)
                            {
                                foreach (KeyValuePair<int, (double W, double H)> destaMedidort
                                    in BackEnd.Detalhamento.VistaLeveDeMedida.MedirVarias(sessaoPeca, loteMedidas, BbParaUv))
                                {
                                    medidasEmLote[destaMedidort.Key] = destaMedidort.Value;
                                }
                                // Keeps only the queued items the light session did not measure,
                                // so MedirJunto and the counts below see just the remainder.
                                loteMedidas = loteMedidas.FindAll(p => !medidasEmLote.ContainsKey(p.Indice));
                            }
                            Stopwatch swOriginal = Stopwatch.StartNew();
                            int lentasPeca = 0;
                            // The remainder and the view requests are measured together, and
                            // lentasPeca receives the number of slow measurements it made.
                            if (loteMedidas.Count > 0 || pedidos.Count > 0)
                            {
                                // As slow-only das duas seguintes reusam UMA aberta da vista (V8.6).
                                foreach (KeyValuePair<int, (double W, double H)> destaMedida
                                    in BackEnd.Detalhamento.MedidaUnicaDaVista.MedirJunto(
                                        _doc, _view, "peca", loteMedidas, BbParaUv, pedidos, out lentasPeca))
                                {
                                    medidasEmLote[destaMedida.Key] = destaMedida.Value;
                                }
                            }
                            if (sessaoPeca != null)
                            {
                                // The elapsed time is reported only when a remainder existed; with
                                // none it reports zero.
                                sessaoPeca.ContarOriginal(loteMedidas.Count,
                                    loteMedidas.Count > 0 ? swOriginal.ElapsedMilliseconds : 0L);
                                sessaoPeca.Logar();
                            }
                            // The batch total counts the fast results plus the slow ones, timed
                            // from before the queue was built.
                            BackEnd.Detalhamento.MedidasDoLote.ContarLote(medidasEmLote.Count + lentasPeca, sw.ElapsedMilliseconds);
                        }
                    }
                    // Second pass: each selected index gets a size from the batch store, the batch
                    // results, an opened measurement, or a single-tag measurement, in that order.
                    foreach (int indice in indicesParaMedir)
                    {
                        Element el = alvos[indice];
                        FamilySymbol symEl = symPorAlvo[indice];

                        double larg, alt;
                        // The batch key is only built when batching is on; with it off the key
                        // stays null and the stored-size lookup and the open measurement are not
                        // relied on.
                        string chaveLote = BackEnd.Detalhamento.MedidasDoLote.Ligado
                            ? BackEnd.Detalhamento.MedidasDoLote.Chave(
                                "peca", chavesPorAlvo[indice].b, chavesPorAlvo[indice].a, universoTextos[indice], _view)
                            : null;
                        if (!BackEnd.Detalhamento.MedidasDoLote.Tentar(chaveLote, _view, out larg, out alt))
                        {
                            // Timed so that a fallback that opened a temporary view can be counted
                            // as real work.
                            Stopwatch sw = Stopwatch.StartNew();
                            // 1) na aberta temporaria do lote + fallback por peca (chave unica pelo id do elemento)
                            if (medidasEmLote.TryGetValue(indice, out (double W, double H) destaMedida))
                            {
                                larg = destaMedida.W;
                                alt = destaMedida.H;
                                // tamanho medido numa aberta temporaria (sessao do lote)
                                telemetria.Registrar(true, 0, -1);
                            }
                            else if (chaveLote == null || !BackEnd.Detalhamento.MedidasDoLote.MedirNaAberta(_doc, _view, symEl, el, out larg, out alt))
                            {
                                // When even the single-tag measurement fails the target is skipped
                                // entirely, leaving _tagSizes untouched and medidosCount
                                // unchanged.
                                if (!MedirUmaTagNaVistaPeca(el, symEl, out larg, out alt)) continue;

                                // Se o lote esta ligado, esse fallback tambem abriu aberta
                                // temporaria. Contabiliza como trabalho real, nao como "less".
                                if (chaveLote != null)
                                    BackEnd.Detalhamento.MedidasDoLote.ContarFechada(sw.ElapsedMilliseconds);
                            }
                            // Stores the size under the batch key so later runs with the same key
                            // can reuse it.
                            BackEnd.Detalhamento.MedidasDoLote.Guardar(chaveLote, _view, larg, alt);
                        }

                        // Several targets can share one key; the stored size grows to the maximum
                        // of each dimension, e.g. (0.5, 0.2) and then (0.4, 0.3) gives (0.5, 0.3).
                        var chave = chavesPorAlvo[indice];
                        if (_tagSizes.TryGetValue(chave, out var cur))
                            _tagSizes[chave] = (Math.Max(cur.Item1, larg), Math.Max(cur.Item2, alt));
                        else
                            _tagSizes[chave] = (larg, alt);
                        medidosCount++;
                    }
                }
                finally
                {
                    // TAG-PECA2.x (Codex): _tagSizes fica no motor — o pos1 o le
                    // depois (stacking). Garantido mesmo se a medicao jogar.
                    try { t.RollBack(); } catch { }
                }
            }
            // Counts distinct element type ids among all targets, measured or not, including -1
            // when the lookup failed.
            HashSet<long> tiposComMedida = new HashSet<long>();
            foreach (var ch in chavesPorAlvo) tiposComMedida.Add(ch.Item1);
            LogarSaidaSilenciosa(
                "[MEDIR] ET.05.1: " + medidosCount + " de " + indicesParaMedir.Count +
                " exemplar(es) medido(s); " + _tagSizes.Count + " chave(s) tipo x simbolo com medida, " +
                new HashSet<string>(universoTexto).Count + " no universo, " + tiposComMedida.Count +
                " tipo(s) de elemento, " + alvos.Count + " alvo(s)" +
                ComplementoMedirPeca(chavesPorAlvo));
        }

        // Mesma chave, da MRU de medidas (para a sessao do lote).
        private (long, long) ChaveMedida(Element f)
        {
            // Returns the key cached for this element by MedirTagSizes when present; otherwise
            // rebuilds it the same way, with -1 for any half whose lookup fails.
            try
            {
                var id = ElementIdCompat.ValorId(f.Id);
                if (_chaveMedidaPorEl.TryGetValue(id, out var chaveMedida))
                    return chaveMedida;
            }
            catch { }

            long typeValor = -1, symValor = -1;
            try { typeValor = ElementIdCompat.ValorId(f.GetTypeId()); } catch { }
            try { FamilySymbol sym = GetSymForEl(f); if (sym != null) symValor = ElementIdCompat.ValorId(sym.Id); } catch { }
            return (typeValor, symValor);
        }

        // Bbox visual na vista do doc principal (get_BoundingBox(view)).
        private (double uMin, double vMin, double uMax, double vMax)? BbVisualParaUv(Element el)
        {
            if (el == null) return BbVisualParaUvDoRevit(el);
            // The result is memoized per document and view under "bbvis|" plus the element id, so
            // the geometry is projected only once per element; the nullable box is packed into a
            // flagged tuple to fit the memo's array form.
            Tuple<bool, double, double, double, double> r = BackEnd.Detalhamento.FotoDaVista
                .Memo(_doc, _view, "bbvis|" + ElementIdCompat.ValorId(el.Id).ToString(),
                    () => new[] { Empacotar(BbVisualParaUvDoRevit(el)) })[0];
            // A false flag unpacks back to null, so "no box" is remembered as well as a real box.
            return r.Item1 ? ((double, double, double, double)?)(r.Item2, r.Item3, r.Item4, r.Item5) : null;
        }
        /// <summary>
        /// Encodes null as (false, 0, 0, 0, 0) and a box as (true, uMin, vMin, uMax, vMax).
        /// </summary>
        private static Tuple<bool, double, double, double, double> Empacotar((double uMin, double vMin, double uMax, double vMax)? x)
        {
            return !x.HasValue
                ? Tuple.Create(false, 0d, 0d, 0d, 0d)
                : Tuple.Create(true, x.Value.uMin, x.Value.vMin, x.Value.uMax, x.Value.vMax);
        }
        /// <summary>
        /// Gets the UV extent of the element's view-specific geometry by projecting triangulated
        /// solid faces, falling back to the view bounding box when there is no geometry, no usable
        /// solid, or an exception.
        /// </summary>
        private (double uMin, double vMin, double uMax, double vMax)? BbVisualParaUvDoRevit(Element el)
        {
            try
            {
                Options opt = new Options();
                opt.View = _view;
                GeometryElement geoRef = el.get_Geometry(opt);
                if (geoRef == null) return BbParaUv(el.get_BoundingBox(_view));

                // The extreme starting values make the first projected vertex set both the minimum
                // and the maximum.
                double uMin = double.MaxValue, vMin = double.MaxValue;
                double uMax = double.MinValue, vMax = double.MinValue;
                bool found = false;

                // Solids with zero volume are skipped, and instances are expanded one level deep
                // into their instance geometry; other geometry objects are ignored.
                foreach (GeometryObject geoObj in geoRef)
                {
                    Solid solid = geoObj as Solid;
                    if (solid != null && solid.Volume > 0)
                    {
                        ProjetarSolidUv(solid, ref uMin, ref vMin, ref uMax, ref vMax, ref found);
                    }
                    else
                    {
                        GeometryInstance gi = geoObj as GeometryInstance;
                        if (gi != null)
                        {
                            GeometryElement instGeom = gi.GetInstanceGeometry();
                            if (instGeom == null) continue;
                            foreach (GeometryObject instObj in instGeom)
                            {
                                Solid s2 = instObj as Solid;
                                if (s2 != null && s2.Volume > 0)
                                    ProjetarSolidUv(s2, ref uMin, ref vMin, ref uMax, ref vMax, ref found);
                            }
                        }
                    }
                }

                // found is only set when at least one vertex was projected, so an element without
                // solid faces falls through to the bounding box.
                if (found) return (uMin, vMin, uMax, vMax);
            }
            catch { }

            return BbParaUv(el.get_BoundingBox(_view));
        }

        /// <summary>
        /// Widens the running UV extent with every vertex of every triangulated face; a face that
        /// fails to triangulate is skipped on its own without stopping the rest.
        /// </summary>
        private void ProjetarSolidUv(Solid solid, ref double uMin, ref double vMin,
            ref double uMax, ref double vMax, ref bool found)
        {
            foreach (Face face in solid.Faces)
            {
                try
                {
                    Mesh mesh = face.Triangulate();
                    if (mesh == null) continue;
                    for (int i = 0; i < mesh.NumTriangles; i++)
                    {
                        MeshTriangle tri = mesh.get_Triangle(i);
                        for (int v = 0; v < 3; v++)
                        {
                            XYZ pt = tri.get_Vertex(v);
                            // Each 3D vertex is mapped to view UV, so the extent follows the
                            // visible outline and not the axis-aligned model box.
                            var (pu, pv) = UvDePt(pt);
                            if (pu < uMin) uMin = pu;
                            if (pu > uMax) uMax = pu;
                            if (pv < vMin) vMin = pv;
                            if (pv > vMax) vMax = pv;
                            found = true;
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Rebuilds the connector caches and the visible-element id sets from scratch, so repeated
        /// calls do not accumulate stale entries.
        /// </summary>
        private void ConstruirCacheConectores()
        {
            _connCache.Clear();
            _connCacheEx.Clear();
            _idsFisicosVisiveis.Clear();
            _idsFlexVisiveis.Clear();

            // Only physical elements with a bounding box in the view count as visible; others add
            // no id and no connectors.
            foreach (BuiltInCategory cat in CATS_FISICO)
            {
                foreach (Element elTub in BackEnd.Detalhamento.FotoDaVista.DaCategoria(_doc, _view, cat))
                {
                    try
                    {
                        if (BackEnd.Detalhamento.CacheDaVista.Bb(elTub, _view) == null) continue;
                        _idsFisicosVisiveis.Add(ElementIdCompat.ValorId(elTub.Id));

                        long elIdInt = ElementIdCompat.ValorId(elTub.Id);
                        foreach (BackEnd.Detalhamento.FotoDaVista.ConInfo cInfo
                            in BackEnd.Detalhamento.FotoDaVista.Conectores(_doc, _view, elTub))
                        {
                            XYZ origem = cInfo.O;
                            if (origem == null) continue;
                            // Each connector with an origin goes into both caches; the extended
                            // one also keeps the Z and Lig values of the connector info with the
                            // owner id.
                            _connCache.Add((origem, elIdInt));
                            _connCacheEx.Add((origem, cInfo.Z, cInfo.Lig, elIdInt));
                        }
                    }
                    catch { }
                }
            }

            // Flexible visible elements are collected after the physical ones.
            ColetarFlexVisiveisPeca();
        }

        /// <summary>
        /// Fills the physical and annotation obstacle lists for the view; the order of the
        /// annotation appends matters because the counts taken between them mark slices of
        /// _obstAnnot that are passed on later.
        /// </summary>
        private void MapearObstaculosCorpo(List<IndependentTag> tagsExistentes)
        {
            _obstPhys.Clear();
            _obstAnnot.Clear();
            // Connector zones are prepared before the loop, since plumbing fixtures and
            // accessories add zones while they are mapped.
            PrepararZonasConectorPeca();

            foreach (BuiltInCategory cat in CATS_FISICO)
            {
                try
                {
                    // Pipes and ducts try an oriented rectangle first; when none is produced they
                    // fall through to the box path below.
                    bool isTubo = cat == BuiltInCategory.OST_PipeCurves ||
                                         cat == BuiltInCategory.OST_DuctCurves;
                    // Plumbing fixtures use the projected visual box, are also registered with the
                    // plan negotiation by view and element id, and always add connector zones,
                    // even when no box is found.
                    bool isFlexTubo = cat == BuiltInCategory.OST_PlumbingFixtures;
                    TipoObstaculo tipoFisico = TipoFisicoDaCategoria(cat);

                    foreach (Element elTub in BackEnd.Detalhamento.FotoDaVista.DaCategoria(_doc, _view, cat))
                    {
                        try
                        {
                            // Elements that ProfMotor.Obstaculo rejects add neither a rectangle
                            // nor connector zones.
                            if (!ProfMotor.Obstaculo(elTub)) continue;
                            if (isTubo)
                            {
                                ObstaculoRect? obb = ExtrairObbTubo(elTub);
                                if (obb.HasValue)
                                {
                                    ObstaculoRect salvo = obb.Value;
                                    _obstPhys.Add(salvo);
                                    continue;
                                }
                            }

                            if (isFlexTubo)
                            {
                                (double uMin, double vMin, double uMax, double vMax)? flexBb = BbVisualParaUv(elTub);
                                if (flexBb.HasValue)
                                {
                                    ObstaculoRect salvo = ObstaculoRect.FromAABB(flexBb.Value.uMin, flexBb.Value.vMin, flexBb.Value.uMax,
                                        flexBb.Value.vMax, ElementIdCompat.ValorId(elTub.Id), tipoFisico);
                                    _obstPhys.Add(salvo);
                                    BackEnd.Detalhamento.NegociacaoNoPlano.AdicionarCorpoPeca(ElementIdCompat.ValorId(_view.Id), ElementIdCompat.ValorId(elTub.Id),
                                        flexBb.Value.uMin, flexBb.Value.vMin, flexBb.Value.uMax, flexBb.Value.vMax);
                                }
                                AdicionarZonasConectorPeca(elTub);
                                continue;
                            }

                            // TAG-PECA.1 (Codex): veto = bbox VISUAL na vista, pos1-only.
                            // OBB POR TIPO (TAG-PECA2.2), em UV, SO ponta/estojo/luvas com a
                            // geometria real (rotacao + retratacao inclusas). DN/folga vem do
                            // ObstaculoRect.FromObb (real). Qualquer miss cai no bbox visual.
                            (double uMin, double vMin, double uMax, double vMax)? bb = BbParaUv(BackEnd.Detalhamento.CacheDaVista.Bb(elTub, _view));
                            (double uMin, double vMin, double uMax, double vMax)?
                                obbTipo = BackEnd.Detalhamento.ObstaculoConexaoUv.Rect(
                                    elTub, p => UvDePt(p), bb);
                            // The type-based rectangle replaces the cached view box whenever it
                            // exists, and the cached box is also passed in as its fallback.
                            if (obbTipo.HasValue) bb = obbTipo;
                            if (bb.HasValue)
                            {
                                ObstaculoRect salvo = ObstaculoRect.FromAABB(bb.Value.uMin, bb.Value.vMin, bb.Value.uMax, bb.Value.vMax,
                                    ElementIdCompat.ValorId(elTub.Id), tipoFisico);
                                _obstPhys.Add(salvo);
                            }

                            // Only accessory obstacles add connector zones on this path.
                            if (tipoFisico == TipoObstaculo.Acessorio)
                                AdicionarZonasConectorPeca(elTub);
                        }
                        catch { }
                    }
                }
                catch { }
            }

            LogZonasConectorPeca();

            ProfMotor.LogObstaculos();
            // Annotation categories use their plain view box with no obstacle type argument.
            foreach (BuiltInCategory cat in CATS_ANOTACAO)
            {
                try
                {
                    foreach (Element elAnot in BackEnd.Detalhamento.FotoDaVista.DaCategoria(_doc, _view, cat))
                    {
                        try
                        {
                            (double uMin, double vMin, double uMax, double vMax)? bb = BbParaUv(BackEnd.Detalhamento.CacheDaVista.Bb(elAnot, _view));
                            if (bb.HasValue)
                            {
                                _obstAnnot.Add(ObstaculoRect.FromAABB(bb.Value.uMin, bb.Value.vMin, bb.Value.uMax, bb.Value.vMax,
                                    ElementIdCompat.ValorId(elAnot.Id)));
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            // Marks where level obstacles start in _obstAnnot.
            int obstLevelCount0 = _obstAnnot.Count;
            try
            {
                foreach (Element elLevel in BackEnd.Detalhamento.FotoDaVista.DaCategoria(_doc, _view, BuiltInCategory.OST_Levels))
                {
                    try
                    {
                        Level level = elLevel as Level;
                        if (level == null) continue;
                        BoundingBoxXYZ lvBb = BackEnd.Detalhamento.CacheDaVista.Bb(elLevel, _view);
                        if (lvBb == null) continue;

                        // View-specific extents are preferred and model extents used when the view
                        // has none; only the first curve is used.
                        var curves = level.GetCurvesInView(DatumExtentType.ViewSpecific, _view);
                        if (curves.Count == 0)
                            curves = level.GetCurvesInView(DatumExtentType.Model, _view);
                        if (curves.Count == 0) continue;

                        Curve crv = curves[0];
                        XYZ p0 = crv.GetEndPoint(0);
                        XYZ p1 = crv.GetEndPoint(1);

                        bool end0Vis = level.IsBubbleVisibleInView(DatumEnds.End0, _view);
                        bool end1Vis = level.IsBubbleVisibleInView(DatumEnds.End1, _view);

                        (double uMin, double vMin, double uMax, double vMax)? bubbleBb = BbParaUv(lvBb);
                        if (!bubbleBb.HasValue) continue;

                        double obUMin, obUMax;
                        double uA = UvDePt(p0).Item1, uB = UvDePt(p1).Item1;
                        // End1 is checked first, so when both bubbles show only the End1 side
                        // becomes an obstacle, and with none showing the level is skipped.
                        if (end1Vis)
                        {
                            // The rectangle runs from the visible end outward to the edge of the
                            // level's box; for example with uA = 0, uB = 10 and a box from -1 to
                            // 12, a visible End1 gives 10 to 12 and a visible End0 gives -1 to 0.
                            obUMin = uB >= uA ? uB : bubbleBb.Value.uMin;
                            obUMax = uB >= uA ? bubbleBb.Value.uMax : uB;
                        }
                        else if (end0Vis)
                        {
                            obUMin = uA <= uB ? bubbleBb.Value.uMin : uA;
                            obUMax = uA <= uB ? uA : bubbleBb.Value.uMax;
                        }
                        else continue;

                        // The level rectangle spans the full V range of the level's box.
                        _obstAnnot.Add(ObstaculoRect.FromAABB(obUMin, bubbleBb.Value.vMin, obUMax, bubbleBb.Value.vMax,
                            ElementIdCompat.ValorId(elLevel.Id)));
                    }
                    catch { }
                }
            }
            catch { }

            // Marks the end of the level slice and the start of the existing-tag slice.
            int obstLevelCount = _obstAnnot.Count;
            CarregarFlagsDoMapaExistentePeca();
            // Se o mapa estiver desligado ou falhar, cai no caminho antigo.
            bool mapeouLeaders = MapaExistenteT06LigadoPeca;
            // The existing-annotation map is only tried when its flag is on; when it is off or
            // returns false, each tag's box is added here instead.
            if (mapeouLeaders) mapeouLeaders = MapearAnotacoesExistentesPeca(tagsExistentes);
            if (!mapeouLeaders)
            {
                foreach (IndependentTag tag in tagsExistentes)
                {
                    try
                    {
                        // Tags without a box in the view are skipped.
                        BoundingBoxXYZ tbb = BackEnd.Detalhamento.OcultacaoAteOFim.CaixaNaVista(tag, _view);
                        if (tbb == null) continue;

                        (double uMin, double vMin, double uMax, double vMax)? bb = BbParaUv(tbb);
                        if (!bb.HasValue) continue;

                        double cuMin = bb.Value.uMin, cvMin = bb.Value.vMin;
                        double cuMax = bb.Value.uMax, cvMax = bb.Value.vMax;

                        // For tags with a leader the box is trimmed on the leader side using the
                        // center of the first tagged local element that has a view box.
                        if (tag.HasLeader)
                        {
                            XYZ tagHeadW = tag.TagHeadPosition;
                            if (tagHeadW != null)
                            {
                                ISet<ElementId> leaderEls = tag.GetTaggedLocalElementIds();
                                XYZ leaderW = null;
                                foreach (ElementId lid in leaderEls)
                                {
                                    Element le = _doc.GetElement(lid);
                                    BoundingBoxXYZ lbb = le?.get_BoundingBox(_view);
                                    if (lbb != null) { leaderW = (lbb.Min + lbb.Max) * 0.5; break; }
                                }

                                if (leaderW != null)
                                {
                                    var (headU, headV) = UvDePt(tagHeadW);
                                    var (leadU, leadV) = UvDePt(leaderW);

                                    // The side toward the leader is cut so the box mirrors the
                                    // opposite side around the head; for example u from 0 to 10,
                                    // head at 7 and leader at 2 gives 4 to 10. Offsets up to 0.001
                                    // leave that axis alone.
                                    if (Math.Abs(leadU - headU) > 0.001)
                                    {
                                        if (leadU < headU)
                                            cuMin = Math.Max(cuMin, headU - (cuMax - headU));
                                        else
                                            cuMax = Math.Min(cuMax, headU + (headU - cuMin));
                                    }
                                    if (Math.Abs(leadV - headV) > 0.001)
                                    {
                                        if (leadV < headV)
                                            cvMin = Math.Max(cvMin, headV - (cvMax - headV));
                                        else
                                            cvMax = Math.Min(cvMax, headV + (headV - cvMin));
                                    }
                                }

                                // If trimming collapses either dimension below 0.001 the untrimmed
                                // box is restored.
                                if (cuMax - cuMin < 0.001 || cvMax - cvMin < 0.001)
                                {
                                    cuMin = bb.Value.uMin;
                                    cvMin = bb.Value.vMin;
                                    cuMax = bb.Value.uMax;
                                    cvMax = bb.Value.vMax;
                                }
                            }
                        }
                        _obstAnnot.Add(ObstaculoRect.FromAABB(cuMin, cvMin, cuMax, cvMax, ElementIdCompat.ValorId(tag.Id)));
                    }
                    catch { }
                }
            }
            // Marks where text-note obstacles start in _obstAnnot.
            int obstPreTextoCount = _obstAnnot.Count;
            // The dv_folga_texto setting defaults to false; telemetry is only created when it is
            // on.
            bool folgaTextoPeca = LerBoolCfg("dv_folga_texto", false);
            BackEnd.Detalhamento.TintaDoTexto.Telemetria telTinta
                = folgaTextoPeca ? new BackEnd.Detalhamento.TintaDoTexto.Telemetria() : null;
            foreach (TextNote tn in BackEnd.Detalhamento.FotoDaVista.DaClasse(_doc, _view, typeof(TextNote)).Cast<TextNote>())
            {
                try
                {
                    (double uMin, double vMin, double uMax, double vMax)? bb = BbParaUv(BackEnd.Detalhamento.CacheDaVista.Bb(tn, _view));
                    // With the setting on, the text box is shrunk in place by TintaDoTexto along
                    // the view's right and up directions before it is stored.
                    if (bb.HasValue && folgaTextoPeca)
                    {
                        double e_u = bb.Value.uMin, e_v = bb.Value.vMin, e_U = bb.Value.uMax, e_V = bb.Value.vMax;
                        BackEnd.Detalhamento.TintaDoTexto.Encolher(tn, _view, _right, _up,
                            ref e_u, ref e_v, ref e_U, ref e_V, telTinta);
                        bb = (e_u, e_v, e_U, e_V);
                    }
                    if (bb.HasValue)
                    {
                        _obstAnnot.Add(ObstaculoRect.FromAABB(bb.Value.uMin, bb.Value.vMin, bb.Value.uMax, bb.Value.vMax,
                            ElementIdCompat.ValorId(tn.Id)));
                    }
                }
                catch { }
            }
            if (folgaTextoPeca)
                BackEnd.Detalhamento.BatchLog.Log(
                    "  [FOLGA-TEXTO] peca: " + BackEnd.Detalhamento.TintaDoTexto.Resumo(telTinta));

            // The three counts split _obstAnnot into the annotation-category, level, existing-tag
            // and text-note ranges, so any new append must keep this order or the ranges shift.
            RetratarAnotacoesExistentesPeca(obstLevelCount0, obstLevelCount, obstPreTextoCount, mapeouLeaders);
            PrepararVetoAnotacaoPeca();
        }

        // Debug visual desligado.
        private void DesenharDebugObstaculos() { }

        /// <summary>
        /// Maps an element's built-in category to a debug color and line weight; unknown
        /// categories, missing elements and failures get gray with weight 1.
        /// </summary>
        private (Color cor, int peso) CorDebugPorCategoria(long id)
        {
            try
            {
                Element el = _doc.GetElement(ElementIdCompat.DeId(id));
                if (el?.Category != null)
                {
                    // The category id is cast back to BuiltInCategory, so only built-in categories
                    // can match a case.
                    BuiltInCategory bic = (BuiltInCategory)ElementIdCompat.ValorId(el.Category.Id);
                    switch (bic)
                    {
                        case BuiltInCategory.OST_PipeCurves:
                            return (new Color(111, 168, 220), 1);
                        case BuiltInCategory.OST_PipeFitting:
                            return (new Color(147, 196, 125), 1);
                        case BuiltInCategory.OST_PlumbingFixtures:
                            return (new Color(255, 50, 50), 5);
                        case BuiltInCategory.OST_MechanicalEquipment:
                            return (new Color(180, 130, 255), 2);
                        case BuiltInCategory.OST_PipeAccessory:
                            return (new Color(246, 178, 107), 2);
                        case BuiltInCategory.OST_DuctCurves:
                        case BuiltInCategory.OST_DuctFitting:
                            return (new Color(255, 215, 0), 1);
                    }
                }
            }
            catch { }
            return (new Color(200, 200, 200), 1);
        }
    }
}
