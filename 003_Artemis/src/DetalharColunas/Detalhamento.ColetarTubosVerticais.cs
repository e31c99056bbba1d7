/*
 * Collects the vertical pipes (columns) of the current view that should get a tag, and decides for
 * each one whether it rises or descends. Pipes of the view are narrowed to vertical candidates.
 * Those whose XY lies inside a Plan Region are then probed: short temporary pipes are created at
 * their ends inside a transaction that is rolled back, and the code reads which of them the view
 * shows. Probe results are cached per batch, document, view and candidate set, so a later pass can
 * reuse them. A main loop applies visibility, crop, probe, rescue and cut rules, and picks a
 * direction from the network walk. The resulting entries are deduplicated, logged and published to
 * shared fields.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using WF = System.Windows.Forms;
using WMD = System.Windows.Media;
using System.Windows.Threading;
using Artemis.BackEnd.Detalhamento;
using WindowsPoint = System.Windows.Point;

namespace DetalharColunas;

public partial class Detalhamento : IExternalCommand
{
    /// <summary>
    /// Returns the tag entries for the columns of _view in _doc. It also rewrites several fields
    /// that later steps read: the candidate list, the probe results, the visible-column set, the
    /// measured ranges per Plan Region, _colunasDaVista and the stage counters. It resets the D-468
    /// and by-axis counters first. This method itself does not clear _colunasPorOrigem,
    /// _condicionaisD369 or the other sets filled by the rules it calls.
    /// </summary>
    private List<TuboEntry> ColetarTubosVerticais()
    {
        _colunasPecaEmCimaD468 = 0;
        _verticaisPeloEixo = 0; _verticaisPeloEixoCurtos = 0;
        // Timing diagnostico: descobrir o trecho lento de ColetarTubosVerticais().
        string dbgPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Artemis", "debug_detalhar.txt");
        // Log lines go to a file under the user's application data folder. Any failure while
        // writing is swallowed, so a logging problem cannot stop the collection.
        void Dbg(string s) { try { Artemis.BackEnd.Detalhamento.DiarioDepuracao.Anexar(dbgPath, s); } catch { } }
        // swGlobal times three consecutive slices: prefilter, probe and main loop. Each slice is
        // added to TempoPorEtapa and the watch is then restarted, so the slices do not overlap.
        var swGlobal = Stopwatch.StartNew();
        // _tempoEt04 is a section timer. Each Entra(n) call below marks entry into section n, from
        // 1 after the pipes are gathered to 13 at the end.
        _tempoEt04 = new CronoTrechos(14, 0);
        _et04Colunas = _et04Sondados = _et04Verticais = _et04Tubos = 0;

        // 1) Universo: Pipe Segments da vista
        var pipesAll = new FilteredElementCollector(_doc, _view.Id)
            .OfCategory(BuiltInCategory.OST_PipeCurves)
            .WhereElementIsNotElementType()
            .Cast<Element>()
            .ToList();
        // ProfMotor.Candidatos may replace or narrow the list. Everything below, including the
        // logged total, uses its result rather than the raw collector output.
        pipesAll = ProfMotor.Candidatos(pipesAll);
        _tempoEt04.Entra(1);
        _et04Tubos = pipesAll.Count;
        Dbg($"=== ColetarTubosVerticais: {pipesAll.Count} tubos totais na vista\n");

        // 1b) Pre-filtro: so tubos verticais.
        var candidatosDaVista = new List<Element>();
        int preSkip = 0;
        // Only TuboEhVertical decides which pipes pass. The rest of the loop body runs only for
        // rejected pipes and produces nothing but a diagnostic line.
        foreach (var pipe in pipesAll)
        {
            if (TuboEhVertical(pipe)) { candidatosDaVista.Add(pipe); continue; }
            preSkip++;
            // The try block below is the body of this if, so the endpoint geometry is read only
            // when the debug log is on.
            if (DiarioDepuracao.Ligado)
            try
            {
                var curvaP = (pipe.Location as LocationCurve)?.Curve;
                if (curvaP != null)
                {
                    var pA = curvaP.GetEndPoint(0); var pB = curvaP.GetEndPoint(1);
                    double dzP = Math.Abs(pB.Z - pA.Z), dxP = Math.Abs(pB.X - pA.X), dyP = Math.Abs(pB.Y - pA.Y);
                    double compIntP = UnitUtils.ConvertFromInternalUnits(dzP, UnitTypeId.Meters);
                    // The logged reason is a guess made here, not the test TuboEhVertical applied.
                    // A rise no greater than twice the larger horizontal offset is reported as too
                    // inclined; for example dz 1.0 and dx 0.6 gives 1.0 <= 1.2. Otherwise a rise
                    // under 1 m is reported as short, and anything else as other.
                    string motivoP = dzP <= Math.Max(dxP, dyP) * 2.0 ? "inclinado demais" : compIntP < 1.0 ? "curto" : "outro";
                    Dbg($"  SKIP pre-filtro tubo {pipe.Id.ValorId()}  dz={compIntP:F2}m dx={UnitUtils.ConvertFromInternalUnits(dxP, UnitTypeId.Meters):F2}m dy={UnitUtils.ConvertFromInternalUnits(dyP, UnitTypeId.Meters):F2}m razao={motivoP}\n");
                }
            } catch { }
        }
        Dbg($"  {candidatosDaVista.Count} passaram pre-filtro, {preSkip} descartados\n");

        // _candidatosDaVista keeps the prefiltered list for other steps. The main loop below also
        // iterates this same list, not pipesAll.
        _candidatosDaVista = candidatosDaVista;
        try
        {
            TempoPorEtapa.Somar("dentro:col:L_c_prefiltro", swGlobal.ElapsedMilliseconds);
            swGlobal.Restart();
        }
        catch { }
        _tempoEt04.Entra(2);
        _et04Verticais = candidatosDaVista.Count;

        // 2) SONDA INVISIVEL: garantir a vista ativa (quando o lote a abre)
        bool semAbrir = VistaDoLote.SemAbrir;
        // When the batch runs without opening views, the view is neither activated nor zoomed.
        // Only a one-time note is logged, and the probe relies on the view-filtered collector plus
        // the Regenerate inside the probe transaction.
        if (semAbrir && _planRegions != null && _planRegions.Count > 0)
        {
            VistaDoLote.LogUmaVez("sonda051", "05.1 SondaInvisivel sem ativar a vista e sem o ZoomToFit (FEC da vista + Regenerate da transacao da sonda)");
        }
        try
        {
            // When the batch does open views, _view must be the active view before any probe pipe
            // is created, so it is switched and the document regenerated. A failure is only
            // logged, and collection carries on with whatever view is active.
            if (!semAbrir && _uidoc != null && _view != null)
            {
                if (!object.Equals(_uidoc.ActiveView?.Id, _view.Id))
                {
                    BatchLog.Log("  SondaInvisivel: ActiveView != _view — forcando ativacao");
                    _uidoc.ActiveView = _view;
                    _doc.Regenerate();
                }
            }
        }
        catch (Exception ex)
        {
            BatchLog.Log("  SondaInvisivel: falha ao garantir ActiveView: " + ex.Message);
        }

        // ZoomToFit temporario para as Plan Regions fora do viewport renderizarem.
        UIView uiViewZoom = null;
        IList<XYZ> cantosZoom = null;
        // The temporary zoom runs only with ZOOM_FIT_COLETA set, an opened view, a UI document and
        // at least one Plan Region. The current zoom corners are saved first so the view can be
        // put back after the probe.
        if (ZOOM_FIT_COLETA && !semAbrir && _uidoc != null && _view != null && _planRegions != null && _planRegions.Count > 0)
        {
            try
            {
                // The UIView is matched by element id value. If no open UIView shows _view,
                // uiViewZoom stays null, and neither the zoom nor the later restore happens.
                foreach (UIView uv in _uidoc.GetOpenUIViews())
                {
                    if (uv.ViewId != null && uv.ViewId.ValorId() == _view.Id.ValorId())
                    {
                        uiViewZoom = uv;
                        break;
                    }
                }
                if (uiViewZoom != null)
                {
                    cantosZoom = uiViewZoom.GetZoomCorners();
                    uiViewZoom.ZoomToFit();
                    BatchLog.Log("  SondaInvisivel: ZoomToFit temporario (render das PRs fora do viewport)");
                }
            }
            catch (Exception ex)
            {
                BatchLog.Log("  SondaInvisivel: ZoomToFit falhou: " + ex.Message);
                // Clearing both on failure makes the restore step at the end skip, because that
                // step needs a UIView and at least two corners.
                uiViewZoom = null;
                cantosZoom = null;
            }
        }

        // Per-column probe state, keyed by the column's id value. _sondaResultado holds (end-0
        // probe visible, end-1 probe visible, error text). _sondaColInfo holds (lower Z, upper Z,
        // Plan Region of the lower end, negative for the global range). _sondaEl holds the column
        // element, _sondaZ the Z of ends 0 and 1, and _sondaTolZ the Z of the inset probes.
        // _faixaMedidaPorPR is keyed by Plan Region id instead.
        var _sondaResultado = new Dictionary<long, Tuple<bool?, bool?, string>>();
        var _colunaVisivelNaVista = new HashSet<long>();
        var _sondaColInfo = new Dictionary<long, Tuple<double, double, long>>();
        var _sondaEl = new Dictionary<long, Element>();
        var _sondaZ = new Dictionary<long, Tuple<double, double>>();
        var _sondaTolZ = new Dictionary<long, Tuple<double, double>>();
        var _faixaMedidaPorPR = new Dictionary<long, SentidoColunaPorLimite.FaixaMedidaPR>();

        // Veredito da sonda para uma coluna ("TAG", "SKIP" ou "?").
        string VereditoDaColuna(long idCol)
        {
            Tuple<bool?, bool?, string> res = null;
            bool temSonda = _sondaResultado != null && _sondaResultado.TryGetValue(idCol, out res) && res != null;
            if (!_sondaColInfo.TryGetValue(idCol, out var info))
            {
                if (!temSonda) return "?";
                return SentidoColunaPorLimite.VereditoDaSonda(res.Item1, res.Item2, res.Item3 != null, _colunaVisivelNaVista.Contains(idCol));
            }
            _faixaMedidaPorPR.TryGetValue(info.Item3, out var faixaMedida);
            bool temZ = _sondaZ.TryGetValue(idCol, out var zSonda);
            _sondaTolDaVista.TryGetValue(idCol, out var tol);
            var seg = new SentidoColunaPorLimite.SegmentoSondado
            {
                Id = idCol,
                Z0 = temZ ? zSonda.Item1 : info.Item1,
                Z1 = temZ ? zSonda.Item2 : info.Item2,
                Sonda0 = temSonda ? res.Item1 : null,
                Sonda1 = temSonda ? res.Item2 : null,
                Tol0 = tol?.Item1,
                Tol1 = tol?.Item2,
                Visivel = _colunaVisivelNaVista.Contains(idCol)
            };
            _sondaEl.TryGetValue(idCol, out var elV);
            // pontaAlta is the index of the higher end. With Z0 = 3.0 and Z1 = 6.0, the test !(3.0
            // >= 6.0) gives 1, so "up" checks the continuation at end 1 and "down" at end 0. Equal
            // Z gives 0.
            int pontaAlta = !(seg.Z0 >= seg.Z1) ? 1 : 0;
            // The second argument is true when there is no probe result or when creating the probe
            // failed for this column. The callback asks whether the network continues vertically
            // from the chosen end. It returns false when the element is not in _sondaEl.
            return SentidoColunaPorLimite.VereditoDaSondaNaPR(seg, !temSonda || res.Item3 != null,
                FaixaDaPlanRegionLida(info.Item3), faixaMedida, M2Ft(PLANTA_TOL_CRUZA_MM),
                cima => elV != null && _ContinuaNaVertical(elV, cima ? pontaAlta : 1 - pontaAlta, cima));
        }

        var swSonda = Stopwatch.StartNew();

        // So sondamos colunas com XY dentro de alguma Plan Region.
        var candidatosPR = new List<Element>();
        // Only the first endpoint's XY is tested against each Plan Region boundary, and the first
        // matching region is enough. Pipes with no location curve, or whose test throws, are left
        // out of the probe but remain candidates for the main loop.
        if (_planRegions != null && _planRegions.Count > 0)
        {
            foreach (var el in candidatosDaVista)
            {
                try
                {
                    var curva = (el.Location as LocationCurve)?.Curve;
                    if (curva == null) continue;
                    var p0 = curva.GetEndPoint(0);
                    bool dentro = false;
                    foreach (var pr in _planRegions)
                    {
                        if (pr.Boundary != null && PontoDentroDePlanRegion(pr.Boundary, p0))
                        {
                            dentro = true;
                            break;
                        }
                    }
                    if (dentro) candidatosPR.Add(el);
                }
                catch { }
            }
        }

        // Reaproveita a sonda da pre-passada (mesmo lote, documento, vista e candidatos).
        string chaveSonda = null;
        bool reaproveitou = false;
        // Reuse is on unless the "coluna_sonda_reaproveita" setting turns it off. When it is off,
        // chaveSonda stays null, and the fresh results are not stored either.
        if (candidatosPR.Count > 0 && CfgLeitura.LerBoolCfg("coluna_sonda_reaproveita", true))
        {
            try
            {
                var idsCandidatos = new List<long>();
                foreach (var el in candidatosPR) idsCandidatos.Add(el.Id.ValorId());
                // Sorting the ids makes the key independent of collector order, so the same
                // candidate set always yields the same key. The key joins the batch id, the
                // document path (or the title when the path is null), the view id and the id list,
                // separated by "|".
                idsCandidatos.Sort();
                chaveSonda = EtapasEmVoo.LoteId.ToString() + "|" + (_doc.PathName ?? _doc.Title) + "|"
                             + _view.Id.ValorId().ToString() + "|" + string.Join(",", idsCandidatos);
                // The cache is shared and locked here, so this read and the later write cannot
                // interleave with another pass using the same dictionary.
                lock (_sondasDoLoteColuna)
                {
                    // On a hit, every stored map is copied into the local maps, and the rest of
                    // the method runs as if it had probed itself. Elements are stored as ids and
                    // looked up again in _doc; ids that no longer resolve, or whose lookup throws,
                    // are dropped.
                    if (_sondasDoLoteColuna.TryGetValue(chaveSonda, out var guardada))
                    {
                        foreach (var kv in guardada.Resultado) _sondaResultado[kv.Key] = kv.Value;
                        foreach (long idVis in guardada.Visivel) _colunaVisivelNaVista.Add(idVis);
                        foreach (var kv in guardada.Faixa) _faixaMedidaPorPR[kv.Key] = kv.Value;
                        if (guardada.ColInfo != null)
                        {
                            foreach (var kv in guardada.ColInfo) _sondaColInfo[kv.Key] = kv.Value;
                        }
                        if (guardada.ElIds != null)
                        {
                            foreach (long idEl in guardada.ElIds)
                            {
                                Element elGuardado = null;
                                try { elGuardado = _doc.GetElement(ElementIdCompat.DeId(idEl)); } catch { }
                                if (elGuardado != null) _sondaEl[idEl] = elGuardado;
                            }
                        }
                        if (guardada.Z != null)
                        {
                            foreach (var kv in guardada.Z) _sondaZ[kv.Key] = kv.Value;
                        }
                        if (guardada.TolZ != null)
                        {
                            foreach (var kv in guardada.TolZ) _sondaTolZ[kv.Key] = kv.Value;
                        }
                        if (guardada.TolDaVista != null)
                        {
                            // _sondaTolDaVista is a field, not a local. It is replaced wholesale
                            // by a copy of the stored map rather than merged.
                            _sondaTolDaVista = new Dictionary<long, Tuple<bool?, bool?>>(guardada.TolDaVista);
                        }
                        reaproveitou = true;
                    }
                }
                if (reaproveitou)
                {
                    BatchLog.Log("  SondaInvisivel: REAPROVEITADA da pre-passada (" + candidatosPR.Count.ToString() + " candidatos, mesma vista e lote; D-464)");
                }
            }
            catch { reaproveitou = false; }
        }

        if (!reaproveitou)
        {
            // No probe candidates means either the view has no Plan Regions or no column lies
            // inside one. Both cases are logged, and no transaction is opened.
            if (candidatosPR.Count == 0)
            {
                string motivoSkip = _planRegions == null || _planRegions.Count == 0
                    ? "vista sem Plan Regions (regra global eh suficiente)"
                    : "nenhum candidato com XY dentro de PR";
                Dbg("  SondaInvisivel: SKIP — " + motivoSkip + "\n");
                try { BatchLog.Log("  SondaInvisivel: SKIP — " + motivoSkip); } catch { }
            }
            else
            {
                try { BatchLog.Log(string.Format("  SondaInvisivel: rodando em {0} de {1} candidatos (so XY-em-PR)", candidatosPR.Count, candidatosDaVista.Count)); } catch { }
                try
                {
                    // Cria tubos curtos nas pontas de cada coluna, ve quais a vista mostra e desfaz tudo.
                    using (var t = new Transaction(_doc, "RaltaTix — Sonda Invisivel (Debug)"))
                    {
                        // Failure handling is set so that warnings raised by the probe pipes do
                        // not open a modal dialog and are cleared when the transaction rolls back.
                        var fho = t.GetFailureHandlingOptions();
                        fho.SetForcedModalHandling(false);
                        fho.SetClearAfterRollback(true);
                        t.SetFailureHandlingOptions(fho);
                        t.Start();

                        var sondasPonta = new Dictionary<long, Tuple<ElementId, ElementId>>();
                        var sondasTol = new Dictionary<long, Tuple<ElementId, ElementId>>();
                        int errosCriacao = 0;
                        // The column's Z span and the Plan Region of its lower end are recorded
                        // before the probe is attempted. This way VereditoDaColuna still has them
                        // when pipe creation fails for that column.
                        foreach (var col in candidatosPR)
                        {
                            try
                            {
                                var curva = (col.Location as LocationCurve)?.Curve;
                                if (curva == null) continue;
                                var pA = curva.GetEndPoint(0);
                                var pB = curva.GetEndPoint(1);
                                try
                                {
                                    var pBaixo = pA.Z <= pB.Z ? pA : pB;
                                    long prOrigem = FaixaZEfetivaEmComOrigem(pBaixo).Item3;
                                    _sondaColInfo[col.Id.ValorId()] = Tuple.Create(Math.Min(pA.Z, pB.Z), Math.Max(pA.Z, pB.Z), prOrigem);
                                    _sondaEl[col.Id.ValorId()] = col;
                                }
                                catch { }

                                // Probes copy the column's pipe type, system type and level. A
                                // non-Pipe element gets no probe. A missing system type, pipe type
                                // or level counts as a creation error but leaves no result entry.
                                var tuboCol = col as Pipe;
                                if (tuboCol == null) continue;
                                var tipoId = tuboCol.GetTypeId();
                                var sistemaTipoId = ElementId.InvalidElementId;
                                try { sistemaTipoId = tuboCol.MEPSystem?.GetTypeId() ?? ElementId.InvalidElementId; } catch { }
                                var nivelId = ElementId.InvalidElementId;
                                // The level falls back from the pipe's reference level to the
                                // view's generating level. For a plan view it is tried again
                                // directly on the ViewPlan.
                                try { nivelId = tuboCol.ReferenceLevel?.Id ?? _view.GenLevel?.Id ?? ElementId.InvalidElementId; } catch { }
                                if (nivelId == ElementId.InvalidElementId && _view is ViewPlan vistaPlanta)
                                {
                                    nivelId = vistaPlanta.GenLevel?.Id ?? ElementId.InvalidElementId;
                                }
                                if (sistemaTipoId == ElementId.InvalidElementId || tipoId == ElementId.InvalidElementId || nivelId == ElementId.InvalidElementId)
                                {
                                    errosCriacao++;
                                    continue;
                                }

                                // Each probe is a short pipe of length M2Ft(10.0): sonda0 starts
                                // at end 0 and rises, and sonda1 rises up to end 1. Whether the
                                // view shows each probe is what this pass measures.
                                double compSonda = M2Ft(10.0);
                                var sonda0 = Pipe.Create(_doc, sistemaTipoId, tipoId, nivelId, pA, new XYZ(pA.X, pA.Y, pA.Z + compSonda));
                                var sonda1 = Pipe.Create(_doc, sistemaTipoId, tipoId, nivelId, new XYZ(pB.X, pB.Y, pB.Z - compSonda), pB);
                                sondasPonta[col.Id.ValorId()] = Tuple.Create(sonda0.Id, sonda1.Id);
                                _sondaZ[col.Id.ValorId()] = Tuple.Create(pA.Z, pB.Z);

                                // Sondas recuadas pela tolerancia de cruzamento.
                                try
                                {
                                    double tolFt = M2Ft(PLANTA_TOL_CRUZA_MM);
                                    // Inset probes are made only when the column is longer than
                                    // twice the crossing tolerance plus M2Ft(20.0). Each inset
                                    // point sits tolFt along the axis inside its end, and its
                                    // probe runs compSonda along the axis from there. Any failure
                                    // here just leaves the column without inset probes.
                                    if (pA.DistanceTo(pB) > 2.0 * tolFt + M2Ft(20.0))
                                    {
                                        var dir = (pB - pA).Normalize();
                                        var pRecA = pA + dir * tolFt;
                                        var pRecB = pB - dir * tolFt;
                                        var tol0 = Pipe.Create(_doc, sistemaTipoId, tipoId, nivelId, pRecA, pRecA + dir * compSonda);
                                        var tol1 = Pipe.Create(_doc, sistemaTipoId, tipoId, nivelId, pRecB - dir * compSonda, pRecB);
                                        sondasTol[col.Id.ValorId()] = Tuple.Create(tol0.Id, tol1.Id);
                                        _sondaTolZ[col.Id.ValorId()] = Tuple.Create(pRecA.Z, pRecB.Z);
                                    }
                                }
                                catch { }
                            }
                            catch (Exception ex)
                            {
                                // A creation exception stores a result with both visibilities null
                                // plus the message. VereditoDaColuna and the main loop read that
                                // as a probe error for this column.
                                _sondaResultado[col.Id.ValorId()] = Tuple.Create<bool?, bool?, string>(null, null, "create: " + ex.Message);
                                errosCriacao++;
                            }
                        }

                        // Regenerate is needed so the new pipes are known to the view-filtered
                        // collector that is read next.
                        _doc.Regenerate();
                        var idsSonda = new HashSet<long>();
                        foreach (var par in sondasPonta.Values)
                        {
                            idsSonda.Add(par.Item1.ValorId());
                            idsSonda.Add(par.Item2.ValorId());
                        }
                        foreach (var par in sondasTol.Values)
                        {
                            idsSonda.Add(par.Item1.ValorId());
                            idsSonda.Add(par.Item2.ValorId());
                        }

                        var visiveis = new HashSet<long>();
                        if (idsSonda.Count > 0)
                        {
                            // A collector bound to the view returns the elements the view shows,
                            // so membership here is the visibility test. The same pass marks a
                            // column as visible when its own id is returned.
                            foreach (Element enc in new FilteredElementCollector(_doc, _view.Id).OfCategory(BuiltInCategory.OST_PipeCurves))
                            {
                                long idEnc = enc.Id.ValorId();
                                if (idsSonda.Contains(idEnc)) visiveis.Add(idEnc);
                                if (sondasPonta.ContainsKey(idEnc)) _colunaVisivelNaVista.Add(idEnc);
                            }
                        }
                        // Only successfully created pairs are written here, so columns whose probe
                        // failed keep their error tuple.
                        foreach (var kv in sondasPonta)
                        {
                            bool vis0 = visiveis.Contains(kv.Value.Item1.ValorId());
                            bool vis1 = visiveis.Contains(kv.Value.Item2.ValorId());
                            _sondaResultado[kv.Key] = Tuple.Create<bool?, bool?, string>(vis0, vis1, null);
                        }
                        foreach (var kv in sondasTol)
                        {
                            _sondaTolDaVista[kv.Key] = Tuple.Create<bool?, bool?>(
                                visiveis.Contains(kv.Value.Item1.ValorId()),
                                visiveis.Contains(kv.Value.Item2.ValorId()));
                        }
                        Dbg(string.Format("  SondaInvisivel: {0} pares criados, {1} erros na criacao, {2} visiveis (via FEC)\n", sondasPonta.Count, errosCriacao, visiveis.Count));

                        // Medir adds one probe sample to the measured range of a Plan Region: its
                        // Z, whether it was visible, and the column that owns it. The range is
                        // created on first use.
                        void Medir(long prM, double zM, long idSonda, long donoM)
                        {
                            if (!_faixaMedidaPorPR.TryGetValue(prM, out var faixa))
                            {
                                _faixaMedidaPorPR[prM] = faixa = new SentidoColunaPorLimite.FaixaMedidaPR();
                            }
                            faixa.Medida(zM, visiveis.Contains(idSonda), donoM);
                        }

                        // Faixa MEDIDA das Plan Regions cuja faixa nao foi lida.
                        foreach (var kv in sondasPonta)
                        {
                            try
                            {
                                // Only visible columns feed the measured range, and only when
                                // their Plan Region is known (not negative) and its range was not
                                // read. Each such column contributes its two end probes and, when
                                // present, its two inset probes.
                                if (!_colunaVisivelNaVista.Contains(kv.Key)
                                    || !_sondaColInfo.TryGetValue(kv.Key, out var infoCol)
                                    || infoCol.Item3 < 0L
                                    || FaixaDaPlanRegionLida(infoCol.Item3)
                                    || !_sondaZ.TryGetValue(kv.Key, out var zPontas))
                                    continue;
                                Medir(infoCol.Item3, zPontas.Item1, kv.Value.Item1.ValorId(), kv.Key);
                                Medir(infoCol.Item3, zPontas.Item2, kv.Value.Item2.ValorId(), kv.Key);
                                if (sondasTol.TryGetValue(kv.Key, out var parTol) && _sondaTolZ.TryGetValue(kv.Key, out var zTol))
                                {
                                    Medir(infoCol.Item3, zTol.Item1, parTol.Item1.ValorId(), kv.Key);
                                    Medir(infoCol.Item3, zTol.Item2, parTol.Item2.ValorId(), kv.Key);
                                }
                            }
                            catch { }
                        }
                        // Logs each measured range: the visible count and span, the invisible
                        // count, the lowest invisible Z above and the highest invisible Z below,
                        // all converted by Ft2Mm.
                        foreach (var kv in _faixaMedidaPorPR)
                        {
                            var fm = kv.Value;
                            string linha = string.Format(
                                "  SondaInvisivel: faixa MEDIDA da PR {0} (faixa nao lida): {1} sonda(s) visivel(is){2}, {3} invisivel(is) | menor invisivel acima = {4} | maior invisivel abaixo = {5}{6}",
                                kv.Key,
                                fm.Visiveis,
                                fm.Visiveis > 0 ? string.Format(" em [{0:F1}; {1:F1}] mm", Ft2Mm(fm.VisMin), Ft2Mm(fm.VisMax)) : "",
                                fm.Invisiveis,
                                fm.InvisivelAcima.HasValue ? Ft2Mm(fm.InvisivelAcima.Value).ToString("F1") + " mm" : "-",
                                fm.InvisivelAbaixo.HasValue ? Ft2Mm(fm.InvisivelAbaixo.Value).ToString("F1") + " mm" : "-",
                                fm.Visiveis == 0 ? " (nenhuma visivel: as inconclusivas dela vao para a faixa que se tem - rev16 item 3)" : "");
                            Dbg(linha + "\n");
                            try { BatchLog.Log(linha); } catch { }
                        }
                        // Rolling back removes every probe pipe from the model. Only the ids and
                        // visibilities collected in the local maps survive.
                        t.RollBack();
                    }
                }
                catch (Exception ex)
                {
                    Dbg(string.Format("  SondaInvisivel falhou geral: {0}\n", ex.Message));
                    try { BatchLog.Log("  SondaInvisivel: EXCECAO — " + ex.Message); } catch { }
                }
            }
        }

        // Guarda a sonda para a proxima passada do mesmo lote (descarta as de outros lotes).
        if (!reaproveitou && chaveSonda != null)
        {
            try
            {
                lock (_sondasDoLoteColuna)
                {
                    string prefixoLote = EtapasEmVoo.LoteId.ToString() + "|";
                    var chavesVelhas = new List<string>();
                    foreach (string chave in _sondasDoLoteColuna.Keys)
                    {
                        if (!chave.StartsWith(prefixoLote, StringComparison.Ordinal)) chavesVelhas.Add(chave);
                    }
                    foreach (string chave in chavesVelhas) _sondasDoLoteColuna.Remove(chave);
                    _sondasDoLoteColuna[chaveSonda] = new SondaGuardadaColuna
                    {
                        Resultado = new Dictionary<long, Tuple<bool?, bool?, string>>(_sondaResultado),
                        Visivel = new HashSet<long>(_colunaVisivelNaVista),
                        Faixa = new Dictionary<long, SentidoColunaPorLimite.FaixaMedidaPR>(_faixaMedidaPorPR),
                        ColInfo = new Dictionary<long, Tuple<double, double, long>>(_sondaColInfo),
                        ElIds = new List<long>(_sondaEl.Keys),
                        Z = new Dictionary<long, Tuple<double, double>>(_sondaZ),
                        TolZ = new Dictionary<long, Tuple<double, double>>(_sondaTolZ),
                        TolDaVista = _sondaTolDaVista == null ? null : new Dictionary<long, Tuple<bool?, bool?>>(_sondaTolDaVista)
                    };
                }
            }
            catch { }
        }

        swSonda.Stop();
        _et04Sondados = candidatosPR.Count;
        // These fields receive the same map objects used by the local function and the main loop,
        // not copies.
        _sondaDaVista = _sondaResultado;
        _colunaVisivelDaVista = _colunaVisivelNaVista;
        _faixaMedidaDaVista = _faixaMedidaPorPR;
        try { BatchLog.Log(string.Format("  SondaInvisivel: terminou em {0}ms ({1} candidatos sondados)", swSonda.ElapsedMilliseconds, candidatosPR.Count)); } catch { }
        // The saved zoom corners are restored only when the temporary zoom actually happened; a
        // failure is logged.
        if (uiViewZoom != null && cantosZoom != null && cantosZoom.Count >= 2)
        {
            try
            {
                uiViewZoom.ZoomAndCenterRectangle(cantosZoom[0], cantosZoom[1]);
            }
            catch (Exception ex)
            {
                BatchLog.Log("  SondaInvisivel: restaurar zoom falhou: " + ex.Message);
            }
        }
        try
        {
            TempoPorEtapa.Somar("dentro:col:L_c_sonda", swGlobal.ElapsedMilliseconds);
            swGlobal.Restart();
        }
        catch { }

        // 3) Laco principal: decide quais colunas viram tag e o sentido de cada uma.
        var jaVistos = new HashSet<long>();
        var entries = new List<TuboEntry>();
        foreach (var tubo in candidatosDaVista)
        {
            _tempoEt04.Entra(3);
            long idTubo = tubo.Id.ValorId();
            if (jaVistos.Contains(idTubo)) continue;
            try
            {
                // Hidden elements and pipes of a hidden category are skipped. Exceptions from
                // these checks are ignored, and the pipe carries on.
                if (tubo.IsHidden(_view))
                {
                    Dbg(string.Format("  SKIP tubo {0} — IsHidden(view)\n", idTubo));
                    continue;
                }
            }
            catch { }
            try
            {
                if (tubo.Category != null && _view.GetCategoryHidden(tubo.Category.Id))
                {
                    Dbg(string.Format("  SKIP tubo {0} — categoria oculta na vista\n", idTubo));
                    continue;
                }
            }
            catch { }

            _tempoEt04.Entra(4);
            // In plan views, a pipe with no visible bounding box can still enter by its axis
            // within the view range when "coluna_vertical_pelo_eixo" is on. Those pipes are
            // counted in _verticaisPeloEixo.
            var bbUv = BbVisivelEmUv(tubo);
            if (!bbUv.HasValue && _ehPlanta && CfgLeitura.LerBoolCfg("coluna_vertical_pelo_eixo", true))
            {
                bbUv = BbPeloEixoNaFaixa(tubo);
                if (bbUv.HasValue)
                {
                    _verticaisPeloEixo++;
                    Dbg(string.Format("  tubo {0} sem geometria na vista: entra pelo eixo\n", idTubo));
                }
            }
            if (!bbUv.HasValue)
            {
                Dbg(string.Format("  SKIP tubo {0} — sem geometria visivel na vista\n", idTubo));
                continue;
            }
            if (_viewUv.HasValue)
            {
                var uvVista = _viewUv.Value;
                var uvTubo = bbUv.Value;
                // The tuples compare as (min U, min V, max U, max V). A pipe is outside when its
                // box lies wholly left, right, below or above the view's box. Touching counts as
                // outside: a pipe max U of 2.0 against a view min U of 2.0 is skipped.
                if (uvTubo.Item3 <= uvVista.Item1 || uvTubo.Item1 >= uvVista.Item3 || uvTubo.Item4 <= uvVista.Item2 || uvTubo.Item2 >= uvVista.Item4)
                {
                    Dbg(string.Format("  SKIP tubo {0} — BB fora do crop da vista\n", idTubo));
                    continue;
                }
            }

            _tempoEt04.Entra(5);
            // The network is walked in both directions. The upward walk also returns the piece
            // found above, which the D-468 check uses.
            var (resCima, pecaCima) = PercorrerDirecao(tubo, "cima");
            var resBaixo = PercorrerDirecao(tubo, "baixo").Item1;
            _tempoEt04.Entra(6);
            var (classif, sistema) = ExtrairParams(tubo);
            string disciplina = IdentificarDisciplina(classif, sistema);
            _tempoEt04.Entra(7);
            bool tagear = true;

            // In plan views the column must pass the tag decision below. In other views this block
            // is skipped, and every pipe that got this far goes on to the direction step.
            if (_ehPlanta)
            {
                var curvaL = (tubo.Location as LocationCurve)?.Curve;
                if (curvaL != null)
                {
                    var e0 = curvaL.GetEndPoint(0);
                    var e1 = curvaL.GetEndPoint(1);
                    var epTopo = e0.Z >= e1.Z ? e0 : e1;
                    var epBase = e0.Z < e1.Z ? e0 : e1;
                    // The range is taken at the lower end. Its origin is the Plan Region id, or a
                    // negative value for the global range. The upper end's origin is computed only
                    // to flag a mismatch in the log.
                    var (zTopFaixa, zBotFaixa, origemBase) = FaixaZEfetivaEmComOrigem(epBase);
                    long origemTopo = FaixaZEfetivaEmComOrigem(epTopo).Item3;
                    // _colunasPorOrigem counts every plan column evaluated here, tagged or not,
                    // per origin, for the summary at the end.
                    if (!_colunasPorOrigem.ContainsKey(origemBase)) _colunasPorOrigem[origemBase] = 0;
                    _colunasPorOrigem[origemBase]++;
                    // A column touches a limit when its Z span covers that limit within 0.0001.
                    // For example, base 2.0, top 5.0 and zTopFaixa 4.0 give 2.0 <= 4.0001 and 5.0
                    // >= 3.9999, so tocaTopo is true.
                    bool tocaTopo = epBase.Z <= zTopFaixa + 0.0001 && epTopo.Z >= zTopFaixa - 0.0001;
                    bool tocaFundo = epBase.Z <= zBotFaixa + 0.0001 && epTopo.Z >= zBotFaixa - 0.0001;

                    string bboxInfo = "(bb_n/a)";
                    bool clipTopo = false;
                    bool clipFundo = false;
                    try
                    {
                        // Comparing the model box with the view box shows whether the view clips
                        // the column at top or bottom. These flags only feed the log and the
                        // DIVERGE-BBOX marker.
                        var bbReal = tubo.get_BoundingBox(null);
                        var bbView = tubo.get_BoundingBox(_view);
                        if (bbReal != null && bbView != null)
                        {
                            clipTopo = bbView.Max.Z < bbReal.Max.Z - 0.0001;
                            clipFundo = bbView.Min.Z > bbReal.Min.Z + 0.0001;
                            bboxInfo = string.Format("bbReal=[{0:F1},{1:F1}] bbView=[{2:F1},{3:F1}] clipTopo={4} clipFundo={5}",
                                Ft2Mm(bbReal.Min.Z), Ft2Mm(bbReal.Max.Z), Ft2Mm(bbView.Min.Z), Ft2Mm(bbView.Max.Z), clipTopo, clipFundo);
                        }
                        else
                        {
                            bboxInfo = "(bbReal=" + (bbReal == null ? "null" : "ok") + " bbView=" + (bbView == null ? "null" : "ok") + ")";
                        }
                    }
                    catch (Exception ex)
                    {
                        bboxInfo = "(bbox erro: " + ex.Message + ")";
                    }

                    string posBase = epBase.Z > zTopFaixa + 0.0001 ? "ACIMA" : epBase.Z < zBotFaixa - 0.0001 ? "ABAIXO" : "DENTRO";
                    string posTopo = epTopo.Z > zTopFaixa + 0.0001 ? "ACIMA" : epTopo.Z < zBotFaixa - 0.0001 ? "ABAIXO" : "DENTRO";
                    string origemBaseTxt = origemBase >= 0L ? "PR=" + origemBase.ToString() : "GLOBAL";
                    string origemTopoTxt = origemTopo >= 0L ? "PR=" + origemTopo.ToString() : "GLOBAL";
                    string divergenciaPR = origemBase != origemTopo ? "  [DIVERGENCIA-PR]" : "";
                    string divergeBbox = tocaTopo == clipTopo && tocaFundo == clipFundo ? "" : "  [DIVERGE-BBOX]";

                    string sondaInfo = "(sonda_n/a)";
                    bool? sondaA = null;
                    bool? sondaB = null;
                    if (_sondaResultado != null && _sondaResultado.TryGetValue(idTubo, out var resSonda))
                    {
                        if (resSonda.Item3 != null)
                        {
                            sondaInfo = "sonda_erro=" + resSonda.Item3;
                        }
                        else
                        {
                            sondaA = resSonda.Item1;
                            sondaB = resSonda.Item2;
                            sondaInfo = string.Format("sondaA(base)={0} sondaB(topo)={1}", sondaA?.ToString() ?? "?", sondaB?.ToString() ?? "?");
                        }
                    }
                    bool colunaVisivel = _colunaVisivelNaVista.Contains(idTubo);
                    // decisaoSonda is "TAG", "SKIP" or "?". A known verdict that disagrees with
                    // the touch rule is marked DIVERGE-SONDA in the log.
                    string decisaoSonda = VereditoDaColuna(idTubo);
                    if (sondaA.HasValue && sondaB.HasValue)
                    {
                        sondaInfo += string.Format(" colunaVisivel={0}", colunaVisivel);
                    }
                    bool tocaRegra = tocaTopo | tocaFundo;
                    string divergeSonda = "";
                    if (decisaoSonda != "?" && (decisaoSonda == "TAG") != tocaRegra)
                    {
                        divergeSonda = "  [DIVERGE-SONDA]";
                    }
                    // TagNaPlanta combines the probe verdict with the touch flags into the first
                    // decision. The blocks after it can only turn false into true.
                    bool tagNaPlanta = SentidoColunaPorLimite.TagNaPlanta(decisaoSonda, tocaTopo, tocaFundo);
                    // pelaFaixaMedida is true when the plain two-end verdict is undecided but the
                    // full verdict is known, meaning the Plan Region's measured range settled it.
                    // pelaTolerancia narrows this to both end probes invisible, the column
                    // visible, and at least one inset probe visible.
                    bool pelaFaixaMedida = (sondaA.HasValue && sondaB.HasValue
                        ? SentidoColunaPorLimite.VereditoDaSonda(sondaA, sondaB, false, colunaVisivel)
                        : "?") == "?" && decisaoSonda != "?";
                    bool pontasInvisiveis = pelaFaixaMedida && sondaA == false && sondaB == false;
                    bool pelaTolerancia = pontasInvisiveis && colunaVisivel
                        && (SondaTolDaPonta(tubo, 0).GetValueOrDefault() || SondaTolDaPonta(tubo, 1).GetValueOrDefault());
                    if (pelaTolerancia)
                    {
                        sondaInfo += string.Format(" | recuadas (tolerancia): ponta0={0} ponta1={1}",
                            SondaTolDaPonta(tubo, 0)?.ToString() ?? "?", SondaTolDaPonta(tubo, 1)?.ToString() ?? "?");
                    }
                    else if (pelaFaixaMedida)
                    {
                        // The measured range is shown without this column's own samples, through
                        // Sem.
                        var faixaSem = FaixaMedidaDaPR(origemBase)?.Sem(new long[] { idTubo });
                        if (faixaSem != null)
                        {
                            sondaInfo += string.Format(" | faixa MEDIDA da PR: {0} visivel(is){1}, menor invisivel acima {2}",
                                faixaSem.Visiveis,
                                faixaSem.Visiveis > 0 ? string.Format(" [{0:F1}; {1:F1}] mm", Ft2Mm(faixaSem.VisMin), Ft2Mm(faixaSem.VisMax)) : "",
                                faixaSem.InvisivelAcima.HasValue ? Ft2Mm(faixaSem.InvisivelAcima.Value).ToString("F1") + " mm" : "-");
                        }
                    }

                    // decisao only labels the path taken, for the log. It does not change
                    // tagNaPlanta.
                    string decisao;
                    if (pelaTolerancia)
                        decisao = "sonda com a recuada a tolerancia (PR sem faixa lida; a ponta alem do limite por menos que a tolerancia so corta com a continuacao)";
                    else if (pelaFaixaMedida)
                        decisao = "sonda (faixa MEDIDA das outras colunas da Plan Region sem faixa lida)";
                    else if (decisaoSonda != "?")
                        decisao = "sonda";
                    else
                        decisao = sondaA == false && sondaB == false && colunaVisivel
                            ? "regra-fallback (sonda CONTRADITORIA: as duas pontas invisiveis com a coluna visivel)"
                            : "regra-fallback";

                    // Three rescues are tried in order while the column is still rejected. The
                    // first is a continuation leaving the view, used only with
                    // COLUNA_POR_CONTINUACAO and not after a SKIP verdict. The second is the D-369
                    // conditional for columns already tagged in another view. The third is the
                    // 3-of-7 test. The first one that fires sets the label.
                    if (!tagNaPlanta && COLUNA_POR_CONTINUACAO && decisaoSonda != "SKIP" && ContinuacaoSaiDaVista(tubo, zTopFaixa, zBotFaixa, out string saidaPlanta))
                    {
                        tagNaPlanta = true;
                        decisao = "continuacao";
                        Dbg(string.Format("  RESGATE coluna {0} — a regra geometrica descartou, mas a continuacao SAI da vista ({1})\n", idTubo, saidaPlanta));
                    }
                    if (!tagNaPlanta && CondicionalD369NaPlanta(tubo, epBase.Z, epTopo.Z, zTopFaixa, zBotFaixa, origemBase, sondaA, sondaB, colunaVisivel, "planta inteira na faixa"))
                    {
                        tagNaPlanta = true;
                        decisao = "D-369 (tagueada em outra vista + o campo com valor)";
                    }
                    if (!tagNaPlanta && Coluna3De7(tubo))
                    {
                        tagNaPlanta = true;
                        decisao = "D-525 (3 de 7 criterios)";
                    }
                    if (!tagNaPlanta)
                    {
                        Dbg(string.Format(
                            "  SKIP coluna {0} [DECISAO={16}]{12}{14}\n      epBase: Z={1:F1}mm  {2}  origem={3}\n      epTopo: Z={4:F1}mm  {5}  origem={6}{7}\n      Faixa aplicada: zTop={8:F1}mm zBot={9:F1}mm\n      bbox: {10}\n      sonda: {13}  →  decisao_sonda={15}\n      regra-atual: tocaTopo={11} tocaFundo={11}\n",
                            idTubo, Ft2Mm(epBase.Z), posBase, origemBaseTxt,
                            Ft2Mm(epTopo.Z), posTopo, origemTopoTxt, divergenciaPR,
                            Ft2Mm(zTopFaixa), Ft2Mm(zBotFaixa), bboxInfo,
                            tocaTopo.ToString() + "/" + tocaFundo.ToString(),
                            divergeBbox, sondaInfo, divergeSonda, decisaoSonda, decisao));
                        // A column that is still rejected is logged with its full context and
                        // skipped. It never reaches the direction step or the entry list.
                        continue;
                    }
                    Dbg(string.Format(
                        "  TAG coluna {0} [DECISAO={17}] — tocaTopo={1} tocaFundo={2}{12}{14}\n      epBase: Z={3:F1}mm  {4}  origem={5}\n      epTopo: Z={6:F1}mm  {7}  origem={8}{9}\n      Faixa aplicada: zTop={10:F1}mm zBot={11:F1}mm\n      bbox: {13}\n      sonda: {15}  →  decisao_sonda={16}\n",
                        idTubo, tocaTopo, tocaFundo,
                        Ft2Mm(epBase.Z), posBase, origemBaseTxt,
                        Ft2Mm(epTopo.Z), posTopo, origemTopoTxt, divergenciaPR,
                        Ft2Mm(zTopFaixa), Ft2Mm(zBotFaixa),
                        divergeBbox, bboxInfo, divergeSonda, sondaInfo, decisaoSonda, decisao));
                }
            }

            _tempoEt04.Entra(8);
            // desceDefault makes DESCE the fallback for the default discipline and for Pluvial and
            // Ventilacao. Every other discipline falls back to SOBE.
            bool desceDefault = disciplina == DISCIPLINA_PADRAO || disciplina == "Pluvial" || disciplina == "Ventilacao";
            bool continuaCima = resCima == ResultadoPercurso.Continua;
            bool continuaBaixo = resBaixo == ResultadoPercurso.Continua;
            bool talvezCima = continuaCima || resCima == ResultadoPercurso.Indefinido;
            bool talvezBaixo = continuaBaixo || resBaixo == ResultadoPercurso.Indefinido;
            string sentidoLimite = null;
            string motivoLimite = null;
            try
            {
                // A direction read from the view limit takes precedence over the network walk. An
                // exception leaves it null.
                sentidoLimite = SentidoPeloLimiteDaVista(tubo, out motivoLimite);
            }
            catch
            {
                sentidoLimite = null;
            }

            // After the limit, the cascade runs in order. If both ways continue, the discipline
            // default applies; if one way continues, that way wins. Next comes a gaveta on either
            // side. Then a fixture on one side counts only when the other side is neither
            // continuing, undefined nor a fixture, and a dead end on one side under the same kind
            // of condition. Otherwise the discipline default applies. For example, up Fixture with
            // down Termina gives DESCE.
            string sentido, motivo;
            if (sentidoLimite != null)
            {
                sentido = sentidoLimite;
                motivo = motivoLimite;
            }
            else if (continuaCima && continuaBaixo)
            {
                sentido = desceDefault ? "DESCE" : "SOBE";
                motivo = "atravessa a vista (PASSA)";
            }
            else if (continuaCima)
            {
                sentido = "SOBE";
                motivo = "sobe e sai da vista";
            }
            else if (continuaBaixo)
            {
                sentido = "DESCE";
                motivo = "desce e sai da vista";
            }
            else if (resCima == ResultadoPercurso.Gaveta)
            {
                sentido = "SOBE";
                motivo = "sobe p/ gaveta";
            }
            else if (resBaixo == ResultadoPercurso.Gaveta)
            {
                sentido = "DESCE";
                motivo = "desce p/ gaveta";
            }
            else if (resCima == ResultadoPercurso.Fixture && !talvezBaixo && resBaixo != ResultadoPercurso.Fixture)
            {
                sentido = "DESCE";
                motivo = "vem de fixture acima";
            }
            else if (resBaixo == ResultadoPercurso.Fixture && !talvezCima && resCima != ResultadoPercurso.Fixture)
            {
                sentido = "SOBE";
                motivo = "vai p/ fixture abaixo";
            }
            else if (resCima == ResultadoPercurso.Termina && !talvezBaixo && resBaixo != ResultadoPercurso.Fixture)
            {
                sentido = "SOBE";
                motivo = "sobe e termina";
            }
            else if (resBaixo == ResultadoPercurso.Termina && !talvezCima && resCima != ResultadoPercurso.Fixture)
            {
                sentido = "DESCE";
                motivo = "desce e termina";
            }
            else
            {
                sentido = desceDefault ? "DESCE" : "SOBE";
                motivo = "default por disciplina";
            }

            Dbg(string.Format("  tubo {0}  sist='{1}'  disc='{2}'  cima={3}  baixo={4}  tagear={5}  sentido={6}  motivo='{7}'\n",
                idTubo, sistema, disciplina, resCima, resBaixo, tagear, sentido, motivo));

            // D-468: peca (aparelho) apoiada em cima do tubo nao vira coluna.
            if (tagear && _ehPlanta && resCima == ResultadoPercurso.Fixture && !continuaCima
                && CfgLeitura.LerBoolCfg("coluna_excecao_peca_em_cima", true)
                && PecaEstaEmCimaDoTubo(tubo, pecaCima) && !Coluna3De7(tubo))
            {
                tagear = false;
                _colunasPecaEmCimaD468++;
            }
            if (!tagear) continue;

            _tempoEt04.Entra(9);
            var curva = (tubo.Location as LocationCurve)?.Curve;
            if (curva == null) continue;
            var p0 = curva.GetEndPoint(0);
            var p1 = curva.GetEndPoint(1);
            // cx and cy are the XY midpoint of the axis. ptTopo and ptBase are the ends sorted by
            // Z; when both Z are equal, end 0 is the top and end 1 the base.
            double cx = (p0.X + p1.X) / 2.0;
            double cy = (p0.Y + p1.Y) / 2.0;
            var ptTopo = p0.Z >= p1.Z ? p0 : p1;
            var ptBase = p0.Z < p1.Z ? p0 : p1;

            // With COLETA_POR_RECORTE, a column rejected by the arithmetic cut test can still be
            // kept. It stays if it is a D-369 conditional, passes 3-of-7, gets a TAG probe
            // verdict, or has a continuation leaving the view. In plan views it also stays if it
            // qualifies as a D-369 conditional within tolerance. Otherwise it is skipped.
            if (COLETA_POR_RECORTE && !_condicionaisD369.ContainsKey(idTubo) && !ColunaPassaNoRecorte(tubo, ptBase, ptTopo) && !Coluna3De7(tubo))
            {
                if (VereditoDaColuna(idTubo) == "TAG")
                {
                    Dbg(string.Format("  tubo {0} MANTIDO pela SONDA — o recorte aritmetico o pularia\n", idTubo));
                }
                else
                {
                    // If the range lookup throws, the global plan range is used, with 0 taken for
                    // a missing bound.
                    double zTopRecorte, zBotRecorte;
                    try
                    {
                        var faixaRecorte = FaixaZEfetivaEmComOrigem(ptBase);
                        zTopRecorte = faixaRecorte.Item1;
                        zBotRecorte = faixaRecorte.Item2;
                    }
                    catch
                    {
                        zTopRecorte = _planZMax.GetValueOrDefault();
                        zBotRecorte = _planZMin.GetValueOrDefault();
                    }
                    if (COLUNA_POR_CONTINUACAO && VereditoDaColuna(idTubo) != "SKIP" && ContinuacaoSaiDaVista(tubo, zTopRecorte, zBotRecorte, out string saidaRecorte))
                    {
                        Dbg(string.Format("  tubo {0} RESGATADO — o recorte aritmetico o pularia, mas a continuacao SAI da vista ({1})\n", idTubo, saidaRecorte));
                    }
                    else
                    {
                        bool condicional = false;
                        if (_ehPlanta)
                        {
                            bool? sondaBase = null;
                            bool? sondaTopo = null;
                            if (_sondaResultado != null && _sondaResultado.TryGetValue(idTubo, out var resRecorte) && resRecorte != null && resRecorte.Item3 == null)
                            {
                                sondaBase = resRecorte.Item1;
                                sondaTopo = resRecorte.Item2;
                            }
                            long origemRecorte = -1L;
                            try { origemRecorte = FaixaZEfetivaEmComOrigem(ptBase).Item3; } catch { }
                            condicional = CondicionalD369NaPlanta(tubo, ptBase.Z, ptTopo.Z, zTopRecorte, zBotRecorte, origemRecorte, sondaBase, sondaTopo,
                                _colunaVisivelNaVista.Contains(idTubo), "planta inteira na faixa (dentro da tolerancia)");
                        }
                        if (condicional)
                        {
                            Dbg(string.Format("  tubo {0} MANTIDO como CONDICIONAL D-369 - o recorte o pularia (passa do limite menos que a tolerancia), mas ja tem tag em outra vista e o campo com valor\n", idTubo));
                        }
                        else
                        {
                            Dbg(string.Format("  tubo {0} PULADO pela coleta por recorte\n", idTubo));
                            continue;
                        }
                    }
                }
            }

            // The tag anchor is a visible point between base and top. zTag is its Z, and its view
            // UV and the visible V extremes are stored in the entry.
            var ptAncora = PontoAncoraVisivel(ptBase, ptTopo);
            double zTag = ptAncora.Z;
            var (uPipe, vPipe) = UvDePt(ptAncora);
            ExtremosVisiveisV(ptBase, ptTopo, out double vBot, out double vTop);

            // For D-369 conditionals, SentidoDaCondicional chooses the direction source. The other
            // view's tag is only consulted when the view limit gave no direction. Each column is
            // added to the limit set or the tag set so the summary can count the sources.
            if (_condicionaisD369.ContainsKey(idTubo))
            {
                string origemTag = null;
                string sentidoTag = null;
                if (sentidoLimite == null)
                {
                    try
                    {
                        sentidoTag = SentidoDaTagEmOutraVista(tubo, out origemTag);
                    }
                    catch
                    {
                        sentidoTag = null;
                    }
                }
                string sentidoCondicional = ColunaJaNomeada.SentidoDaCondicional(sentidoLimite, sentidoTag, sentido);
                if (sentidoLimite != null)
                {
                    Dbg(string.Format("  tubo {0} CONDICIONAL D-369: o limite da vista decidiu ({1}) - fica\n", idTubo, sentidoLimite));
                    _sentidoD369PeloLimite.Add(idTubo);
                }
                else if (sentidoTag != null && sentidoCondicional == sentidoTag)
                {
                    Dbg(string.Format("  tubo {0} CONDICIONAL D-369: sentido {1} pela tag em outra vista ({2}); a rede dava {3} ('{4}')\n",
                        idTubo, sentidoTag, origemTag, sentido, motivo));
                    _sentidoD369PelaTag.Add(idTubo);
                    sentido = sentidoTag;
                    motivo = "D-369: o sentido da tag dela em outra vista (" + origemTag + ")";
                }
                else
                {
                    Dbg(string.Format("  tubo {0} CONDICIONAL D-369: sem tag de sentido conhecido em outra vista - fica o da rede ({1})\n", idTubo, sentido));
                }
            }

            _tempoEt04.Entra(10);
            // jaVistos is updated only for columns that become entries, just before the entry is
            // added.
            jaVistos.Add(idTubo);
            // faseStatus is filled only when DIFERENCIAR_FASE is set, otherwise it is empty.
            // raioFt passes the GetRaioMm value through M2Ft.
            entries.Add(new TuboEntry
            {
                el = tubo,
                cx = cx,
                cy = cy,
                ptTopo = ptTopo,
                ptBase = ptBase,
                zTag = zTag,
                sentido = sentido,
                classif = classif,
                sistema = sistema,
                familiaTubo = PipeTypeName(tubo),
                disciplina = disciplina,
                uPipe = uPipe,
                vPipe = vPipe,
                vTop = vTop,
                vBot = vBot,
                raioFt = M2Ft(GetRaioMm(tubo)),
                motivo = motivo,
                faseStatus = DIFERENCIAR_FASE ? FaseStatusDe(tubo) : ""
            });
        }

        _tempoEt04.Entra(11);
        var swDedup = Stopwatch.StartNew();
        // With DEDUP_PRUMADA, entries are merged per riser, using the bridges PontesDaVista finds
        // from the candidates and the ids already turned into entries. Without it, the
        // representative-to-members map is cleared, so it holds no grouping.
        if (DEDUP_PRUMADA)
        {
            DedupPorPrumada(entries, PontesDaVista(candidatosDaVista, jaVistos));
        }
        else
        {
            _membrosPorRepr.Clear();
        }
        // _msEt04Dedup accumulates across calls, and this method does not reset it.
        _msEt04Dedup += swDedup.ElapsedMilliseconds;
        _tempoEt04.Entra(12);
        LogColunas3De7(entries);
        RegistrarVotoDaPlantaD369(entries);
        LogMemoriaD369();
        LogColunaIA();

        // _reprovadasD477 values are counted by their "aparelho" and "toco" prefixes. The log
        // lists up to 15 entries in id order and adds "..." beyond that.
        if (_reprovadasD477.Count > 0)
        {
            try
            {
                BatchLog.Log(string.Format(
                    "  [D-477] {0} coluna(s) com nome ja gravado SEM tag: reprovaram no teste da geometria ({1} aparelho em cima, {2} toco): {3}",
                    _reprovadasD477.Count,
                    _reprovadasD477.Values.Count(m => m.StartsWith("aparelho")),
                    _reprovadasD477.Values.Count(m => m.StartsWith("toco")),
                    string.Join(", ", _reprovadasD477.OrderBy(kv => kv.Key).Take(15).Select(kv => kv.Key.ToString() + " (" + kv.Value + ")").ToArray())
                        + (_reprovadasD477.Count > 15 ? ", ..." : "")));
            }
            catch { }
        }

        // This log runs when there are conditional columns or absorbed ones. contagemSentido is
        // read as index 0 for the limit, 1 for the other view's tag and 2 for the network,
        // matching the placeholders.
        if (_condicionaisD369.Count + _condicionaisAbsorvidas > 0)
        {
            // A value ending in "| a" counts as named by RaltaTix. Every other value counts as the
            // user's tag field.
            int pelaArtemis = _condicionaisD369.Count(kv => kv.Value.EndsWith("| a"));
            int pelaTagUsuario = _condicionaisD369.Count - pelaArtemis;
            int[] contagemSentido = ColunaJaNomeada.ContagemDoSentidoD369(_condicionaisD369.Keys, _sentidoD369PelaTag, _sentidoD369PeloLimite);
            try
            {
                BatchLog.Log(string.Format(
                    "  [D-369] {0} coluna(s) que nao cortam o limite da vista entraram por ja terem TAG EM OUTRA VISTA e o campo com valor ({1} pelo nome da RaltaTix, {2} pelo campo da tag do usuario; sem numero novo, o nome que ja tem; o sentido: {6} pelo limite da vista, {5} pela tag dela em outra vista, {7} pela rede): {3} | {4} estavam numa prumada que CORTA (viraram membros dela)",
                    _condicionaisD369.Count,
                    pelaArtemis,
                    pelaTagUsuario,
                    string.Join(", ", _condicionaisD369.OrderBy(kv => kv.Key).Take(15).Select(kv => kv.Key.ToString() + " (" + kv.Value + ")").ToArray())
                        + (_condicionaisD369.Count > 15 ? ", ..." : ""),
                    _condicionaisAbsorvidas,
                    contagemSentido[1],
                    contagemSentido[0],
                    contagemSentido[2]));
            }
            catch { }
        }

        // The final list is stored in _colunasDaVista and registered for the batch under the
        // document path (or title), the view id and the stage label "05.1".
        _colunasDaVista = entries;
        Artemis.BackEnd.Detalhamento.Cotas.ColunasDoLote.Registrar(_doc.PathName ?? _doc.Title, _view.Id.ValorId(), entries.Select(e => e.ElId), "05.1");
        // The origin summary lists every Plan Region, including those with zero columns, then the
        // global bucket stored under -1. For the global bucket, missing plan limits are shown as
        // unbounded.
        if (_ehPlanta && _colunasPorOrigem.Count > 0)
        {
            Dbg("\n=== Sumario filtro de coluna — distribuicao por origem ===\n");
            int totalAvaliadas = 0;
            foreach (var kv in _colunasPorOrigem) totalAvaliadas += kv.Value;
            Dbg(string.Format("  Total colunas avaliadas no filtro: {0}\n", totalAvaliadas));
            foreach (var pr in _planRegions)
            {
                _colunasPorOrigem.TryGetValue(pr.Id, out int nPr);
                Dbg(string.Format("  PR Id={0}: {1} coluna(s)  | faixa=[{2:F1}, {3:F1}]mm\n", pr.Id, nPr, Ft2Mm(pr.ZBot), Ft2Mm(pr.ZTop)));
            }
            _colunasPorOrigem.TryGetValue(-1L, out int nGlobal);
            Dbg(string.Format("  GLOBAL: {0} coluna(s)       | faixa=[{1:F1}, {2:F1}]mm\n", nGlobal,
                Ft2Mm(_planZMin.GetValueOrDefault(double.NegativeInfinity)), Ft2Mm(_planZMax.GetValueOrDefault(double.PositiveInfinity))));
            Dbg(string.Format("  Tubos que passaram p/ tagueamento: {0}\n\n", entries.Count));
        }

        try
        {
            TempoPorEtapa.Somar("dentro:col:L_c_laco", swGlobal.ElapsedMilliseconds);
        }
        catch { }
        _tempoEt04.Entra(13);
        // _et04Colunas holds the entry count taken after the dedup step.
        _et04Colunas = entries.Count;
        // _verticaisPeloEixoCurtos is reset at the start but not incremented in this method. It is
        // reported here together with the by-axis count.
        if (_verticaisPeloEixo > 0 || _verticaisPeloEixoCurtos > 0)
        {
            try
            {
                BatchLog.Log("  [COLUNA-PELO-EIXO] " + _verticaisPeloEixo.ToString()
                    + " tubo(s) vertical(is) sem geometria na planta entraram pelo eixo; " + _verticaisPeloEixoCurtos.ToString()
                    + " ficaram fora por ter menos que o minimo (coluna_pelo_eixo_comp_min_m) - as regras de coluna decidem os que entraram");
            }
            catch { }
        }
        return entries;
    }
}
