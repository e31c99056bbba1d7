/*
 * Checks whether the view chosen for the batch can be detailed and, if it can, stores its context
 * in instance fields: the view, its scale, its right and up directions, and its section box when
 * one is active. Null views, template views and unlocked 3D views are rejected with an optional
 * alert, and those rejections return false before any field is written. For a plan view it also
 * reads the vertical range and clears and rebuilds _planRegions. Each region's boundary and range
 * are tried through several runtime fallbacks, and the view's global range is used when the
 * region's own range cannot be read. A trace of every step is appended to a file under the user's
 * application data folder, and a failure in one region is logged and skipped without stopping the
 * others.
 */
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Interop;

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Verifica se a vista passada realmente pode ser detalhada.
        /// </summary>
        private bool VerificarVista()
        {
            // Resolve a vista a detalhar.
            var v = VistaDoLote.Resolver(_uidoc);
            // Null and template views are rejected before any field is assigned, so after a false
            // return every field still holds its value from the previous call.
            if (v == null || v.IsTemplate)
            {
                // The alert is shown only when _Mostrar(true) returns true. The false return
                // happens either way.
                if (_Mostrar(true))
                {
                    _Alerta(ERRO_VISTA_INVALIDA_MSG, ERRO_VISTA_INVALIDA_TITULO);
                }

                return false;
            }

            // Vista 3D sem orientação bloqueada: erro.
            if (v is View3D vistaExterna && !vistaExterna.IsLocked)
            {
                // An unlocked 3D view stops here. Because of this, every 3D view that reaches the
                // section box check below is locked.
                if (_Mostrar(true))
                {
                    _Alerta(ERRO_VISTA_3D_BLOQUEADA_MSG, ERRO_VISTA_3D_BLOQUEADA_TITULO);
                }

                return false;
            }

            // From this point the view is accepted. The remaining steps only fill fields, and the
            // method ends by returning true.
            _view = v;

            // Clamps the scale so _escala is at least 1. A Scale of 0 or a negative value becomes
            // 1, and a Scale of 50 stays 50.
            _escala = Math.Max(1, v.Scale);
            // Runs after _view and _escala are set but before _right, _up and the section box
            // fields are refreshed for this view.
            IAPosIniciarVistaColuna();
            // The view's right and up directions are kept as the in-plane axes for the current
            // view.
            _right = v.RightDirection;
            _up = v.UpDirection;

            // Both section box fields are reset on every call, so a box from a previously checked
            // view never carries over. Only a 3D view with an active section box sets them again.
            _sectionBox = null;
            _sbTransform = null;
            if (v is View3D view3d && view3d.IsSectionBoxActive)
            {
                _sectionBox     = view3d.GetSectionBox();
                // The box's transform is kept in its own field next to the box.
                _sbTransform = _sectionBox.Transform;
            }

            // _ehPlanta is true only for ViewPlan. All the range and plan region work below
            // applies to plan views alone.
            _ehPlanta = v is ViewPlan;
            if (v is ViewPlan vp)
            {
                // _planZMax and _planZMin are not reset before this block. If GetViewRange or a
                // resolution step throws, they keep the values they held before this call.
                try
                {
                    var pvr = vp.GetViewRange();
                    // The upper limit of the global range comes from the top clip plane.
                    _planZMax = ResolverZPlano(pvr, PlanViewPlane.TopClipPlane,          vp);
                    var zCut  = ResolverZPlano(pvr, PlanViewPlane.CutPlane,              vp);
                    var zBot  = ResolverZPlano(pvr, PlanViewPlane.BottomClipPlane,       vp);
                    // The lower limit merges the cut plane and the bottom clip plane through
                    // LimiteInferiorEfetivo. Each region's range is merged the same way further
                    // down.
                    _planZMin = LimiteInferiorEfetivo(zCut, zBot);
                }
                catch
                {
                    // Faixa de vista indisponível: segue sem ela.
                }

                // Both collections are emptied before the rebuild. This method clears
                // _colunasPorOrigem but never fills it.
                _planRegions.Clear();
                _colunasPorOrigem.Clear();

                // Coleta as Plan Regions da vista (dependentes da vista ou, na falta,
                // pelo OwnerViewId), registrando o diagnóstico em arquivo.
                var _dbgPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Artemis", "debug_detalhar.txt");
                // The logger swallows every exception, so a file that cannot be written never
                // interrupts the validation.
                Action<string> _dbg = s => { try { DiarioDepuracao.Anexar(_dbgPath, s); } catch { } };

                // When the view has no GenLevel, its name is logged as "(null)" and its elevation
                // as 0.
                _dbg($"=== VerificarVista: vp.Id={vp.Id.ValorId()} Name='{vp.Name}' GenLevel={vp.GenLevel?.Name ?? "(null)"} (Elev={(vp.GenLevel != null ? Ft2Mm(vp.GenLevel.Elevation) : 0):F1}mm)\n");
                // A missing bound is logged as positive or negative infinity instead of null.
                _dbg($"  Faixa global: zTop={Ft2Mm(_planZMax ?? double.PositiveInfinity):F1}mm zBot={Ft2Mm(_planZMin ?? double.NegativeInfinity):F1}mm\n");

                // Listar TODOS os PRs no doc — sem filtro OwnerViewId
                var todosPR = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_PlanRegion)
                    .WhereElementIsNotElementType()
                    .ToList();
                // Every plan region in the document is listed, whatever view owns it, to show how
                // many would pass the owner filter.
                _dbg($"  PRs no documento (total): {todosPR.Count}\n");
                // match_vp records whether each region's OwnerViewId equals this view's Id.
                foreach (var e in todosPR)
                {
                    _dbg($"    Id={e.Id.ValorId()} OwnerViewId={e.OwnerViewId.ValorId()} match_vp={e.OwnerViewId == vp.Id}\n");
                }

                // Tentar GetDependentElements primeiro.
                var prs = new List<Element>();
                // The first attempt asks the view for its dependent elements, filtered to the plan
                // region category.
                try
                {
                    var filtroCat = new ElementCategoryFilter(BuiltInCategory.OST_PlanRegion);
                    var depIds = vp.GetDependentElements(filtroCat);
                    // A null result is logged as a count of 0.
                    _dbg($"  GetDependentElements retornou {depIds?.Count ?? 0} PR(s)\n");
                    if (depIds != null)
                    {
                        foreach (var pid in depIds)
                        {
                            var el = _doc.GetElement(pid);
                            // Ids that no longer resolve to an element are skipped.
                            if (el != null) prs.Add(el);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // If the dependent lookup throws, prs stays empty and the owner-view fallback
                    // runs.
                    _dbg($"  GetDependentElements falhou: {ex.Message}\n");
                }

                // Fallback manual se o método principal retornou vazio
                if (prs.Count == 0)
                {
                    _dbg($"  Fallback: usando filtro OwnerViewId\n");
                    prs.AddRange(todosPR.Where(e => e.OwnerViewId == vp.Id));
                }

                _dbg($"  PRs a processar: {prs.Count}\n");
                // Each region is processed inside its own try. An exception logs the Id, and that
                // region is simply not added.
                foreach (var prEl in prs)
                {
                    try
                    {
                        // Registra os membros da API do PR ligados a contorno e faixa de vista.
                        var t = prEl.GetType();
                        // The names collected here are used only in the trace line below and do
                        // not affect which path is taken next.
                        var sb = new System.Text.StringBuilder();
                        // Listar métodos
                        foreach (var m in t.GetMethods())
                        {
                            var nome = m.Name;
                            if (nome.Contains("Boundary") || nome.Contains("Sketch") ||
                                nome.Contains("ViewRange") || nome.Contains("Profile"))
                            {
                                sb.Append(nome).Append("() ");
                            }
                        }
                        // Listar propriedades
                        foreach (var p in t.GetProperties())
                        {
                            var nome = p.Name;
                            if (nome.Contains("Boundary") || nome.Contains("Sketch") ||
                                nome.Contains("ViewRange") || nome.Contains("Profile"))
                            {
                                sb.Append(nome).Append("[prop] ");
                            }
                        }
                        _dbg($"    Id={prEl.Id.ValorId()} type={t.FullName}\n      api=({sb.ToString()})\n");

                        // Caminho 1 — GetBoundary e GetViewRange via dynamic, resolvidos em runtime.
                        IList<CurveLoop>? boundary = null;
                        PlanViewRange? prRange = null;
                        // Both calls go through dynamic dispatch and share one try. If GetBoundary
                        // is missing or throws, GetViewRange is not attempted here, and boundary
                        // and prRange stay null for the later paths.
                        try
                        {
                            dynamic dyn = prEl;
                            var boundaryRaw = dyn.GetBoundary() as System.Collections.IList;
                            if (boundaryRaw != null)
                            {
                                var bl = new List<CurveLoop>();
                                foreach (var item in boundaryRaw)
                                {
                                    // Items that are not CurveLoop are ignored. An empty result
                                    // leaves boundary null, so the sketch path still runs.
                                    if (item is CurveLoop loop) bl.Add(loop);
                                }
                                if (bl.Count > 0)
                                    boundary = bl;
                            }

                            var prRangeRaw = dyn.GetViewRange();
                            // The result is kept only when it really is a PlanViewRange.
                            if (prRangeRaw is PlanViewRange pvr)
                                prRange = pvr;
                            _dbg($"      via dynamic: loops={(boundary?.Count ?? -1)} range={(prRange != null)}\n");
                        }
                        catch (Exception dEx)
                        {
                            _dbg($"      via dynamic falhou: {dEx.Message}\n");
                        }

                        // Caminho 2 — fallback via Sketch dependente (Profile convertido em CurveLoops).
                        if (boundary == null || boundary.Count == 0)
                        {
                            // The sketch path runs only when the dynamic call produced no loops.
                            // It reads the boundary from a Sketch that depends on the region.
                            try
                            {
                                var skFilter = new ElementClassFilter(typeof(Sketch));
                                var skDeps = prEl.GetDependentElements(skFilter);
                                int skCount = skDeps?.Count ?? 0;
                                _dbg($"      Sketches dependentes: {skCount}\n");
                                if (skCount > 0)
                                {
                                    Sketch? sk = null;
                                    // Only the first dependent id that resolves to a Sketch is
                                    // used, and the rest are ignored.
                                    foreach (var di in skDeps!)
                                    {
                                        sk = _doc.GetElement(di) as Sketch;
                                        if (sk != null) break;
                                    }
                                    if (sk != null && sk.Profile != null)
                                    {
                                        var loops = new List<CurveLoop>();
                                        // Each CurveArray in the profile becomes one CurveLoop. An
                                        // array whose curves CurveLoop.Append rejects is dropped
                                        // without a log entry.
                                        foreach (CurveArray ca in sk.Profile)
                                        {
                                            try
                                            {
                                                var cl = new CurveLoop();
                                                foreach (Curve cv in ca) cl.Append(cv);
                                                loops.Add(cl);
                                            }
                                            catch { }
                                        }
                                        if (loops.Count > 0)
                                        {
                                            boundary = loops;
                                            _dbg($"      via sketch: loops={boundary.Count}\n");
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _dbg($"      via sketch falhou: {ex.Message}\n");
                            }
                        }

                        // Caminho 3 — reflection GetViewRange (fallback se dynamic falhou).
                        if (prRange == null)
                        {
                            // Reflection is tried only when dynamic gave no range.
                            // Type.GetMethod(string) sees public methods only, and an ambiguous
                            // match throws and is logged.
                            try
                            {
                                var mi = t.GetMethod("GetViewRange");
                                if (mi != null)
                                {
                                    prRange = mi.Invoke(prEl, null) as PlanViewRange;
                                    _dbg($"      via reflection.GetViewRange: range={(prRange != null)}\n");
                                }
                                else
                                {
                                    _dbg($"      GetViewRange nao existe em t.GetMethods()\n");
                                }
                            }
                            catch (Exception ex)
                            {
                                _dbg($"      reflection.GetViewRange falhou: {ex.Message}\n");
                            }
                        }

                        // A region without any boundary is discarded here, even if its range was
                        // read.
                        if (boundary == null || boundary.Count == 0)
                        {
                            _dbg($"    Id={prEl.Id.ValorId()} — nenhum boundary obtido por nenhum caminho\n");
                            continue;
                        }

                        // All three values are assigned on every branch below, so they are
                        // definitely set when the merge after this block reads them.
                        double? zTopo, zInf, zPrf;
                        if (prRange != null)
                        {
                            // The region's range is resolved with the same three planes as the
                            // view's global range.
                            zTopo = ResolverZPlano(prRange, PlanViewPlane.TopClipPlane,    vp);
                            zInf  = ResolverZPlano(prRange, PlanViewPlane.CutPlane,        vp);
                            zPrf  = ResolverZPlano(prRange, PlanViewPlane.BottomClipPlane, vp);
                            _dbg($"      via PlanViewRange (ResolverZPlano)\n");
                        }
                        else
                        {
                            // Tentativa final: dump dos parâmetros da instância e do tipo associado.
                            try
                            {
                                // The parameter dumps only write to the trace. Nothing they find
                                // is fed back into prRange.
                                DumparTodosParams(prEl, "instancia", _dbg);

                                var tipoId = prEl.GetTypeId();
                                // The type is dumped only for a valid id that resolves to an
                                // element. The other two outcomes are logged separately.
                                if (tipoId != null && tipoId != ElementId.InvalidElementId)
                                {
                                    var tipoEl = _doc.GetElement(tipoId);
                                    if (tipoEl != null)
                                    {
                                        _dbg($"      --- TIPO ASSOCIADO id={tipoId.ValorId()} class={tipoEl.GetType().FullName} ---\n");
                                        DumparTodosParams(tipoEl, "tipo", _dbg);
                                    }
                                    else
                                    {
                                        _dbg($"      --- TIPO ASSOCIADO id={tipoId.ValorId()} (GetElement retornou null) ---\n");
                                    }
                                }
                                else
                                {
                                    _dbg($"      --- (sem tipo associado: GetTypeId == InvalidElementId) ---\n");
                                }
                            }
                            catch (Exception ex) { _dbg($"      DumparTodosParams falhou: {ex.Message}\n"); }

                            // Reflexão no tipo localizado por varredura — procura GetViewRange().
                            if (prRange == null)
                            {
                                try
                                {
                                    // The type returned by the scan is searched for an instance
                                    // GetViewRange, public or not, which is then invoked on prEl.
                                    // Invocation errors are logged with the inner exception's
                                    // message when there is one.
                                    Type? codCand = TipoPlanRegionPorVarredura(_dbg);
                                    if (codCand != null)
                                    {
                                        var mi = codCand.GetMethod("GetViewRange",
                                            System.Reflection.BindingFlags.Public
                                            | System.Reflection.BindingFlags.NonPublic
                                            | System.Reflection.BindingFlags.Instance);
                                        _dbg($"      GetViewRange method: {(mi != null ? "found" : "nao encontrado")}\n");
                                        if (mi != null)
                                        {
                                            try
                                            {
                                                prRange = mi.Invoke(prEl, null) as PlanViewRange;
                                                _dbg($"      gvr.Invoke: prRange={(prRange != null)}\n");
                                            }
                                            catch (Exception ex)
                                            {
                                                _dbg($"      gvr.Invoke falhou: {(ex.InnerException?.Message ?? ex.Message)}\n");
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _dbg($"      reflection PlanRegion falhou: {ex.Message}\n");
                                }
                            }

                            // [T5] Inspecao do parametro PLAN_REGION_VIEW_RANGE: metadados,
                            // metodos As*/Get* sem parametros e propriedades nao indexadas,
                            // capturando qualquer PlanViewRange retornado.
                            if (prRange == null)
                            {
                                // The parameter inspection runs only when every earlier attempt
                                // left prRange null. If several members return a PlanViewRange,
                                // the last one read wins, because prRange is overwritten each
                                // time.
                                _dbg($"      [T5] inicio inspecao profunda PLAN_REGION_VIEW_RANGE\n");
                                Parameter? prPid = null;
                                try
                                {
                                    prPid = prEl.get_Parameter(BuiltInParameter.PLAN_REGION_VIEW_RANGE);
                                    _dbg($"      [T5] get_Parameter retornou: {(prPid == null ? "null" : "Parameter")}\n");
                                }
                                catch (Exception ex)
                                {
                                    _dbg($"      [T5] get_Parameter falhou: {ex.Message}\n");
                                }

                                if (prPid != null)
                                {
                                    // Metadados do parametro.
                                    try
                                    {
                                        _dbg($"      [T5] HasValue={prPid.HasValue} ReadOnly={prPid.IsReadOnly} StorageType={prPid.StorageType} type={prPid.GetType().FullName}\n");
                                    }
                                    catch (Exception ex)
                                    {
                                        _dbg($"      [T5] metadata falhou: {ex.Message}\n");
                                    }

                                    // Invoca os metodos As*/Get* sem parametros.
                                    int prPidMethodCount = 0;
                                    try
                                    {
                                        foreach (var mi in prPid.GetType().GetMethods(
                                            System.Reflection.BindingFlags.Public
                                            | System.Reflection.BindingFlags.NonPublic
                                            | System.Reflection.BindingFlags.Instance))
                                        {
                                            // Only parameterless methods whose names start with As
                                            // or Get are invoked. Each result and its runtime type
                                            // is logged, and a throwing method is logged and
                                            // skipped.
                                            if (mi.GetParameters().Length == 0)
                                            {
                                                if (mi.Name.StartsWith("As") || mi.Name.StartsWith("Get"))
                                                {
                                                    try
                                                    {
                                                        object? r = mi.Invoke(prPid, null);
                                                        prPidMethodCount++;
                                                        _dbg($"        method {mi.Name}() = {(r == null ? "null" : r.ToString())} [{(r == null ? "null" : r.GetType().Name)}]\n");
                                                        if (r is PlanViewRange pr1)
                                                        {
                                                            prRange = pr1;
                                                            _dbg($"        ↑ ESTE eh um PlanViewRange! capturado.\n");
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        _dbg($"        method {mi.Name}() throw: {(ex.InnerException?.Message ?? ex.Message)}\n");
                                                    }
                                                }
                                            }
                                        }
                                        _dbg($"      [T5] {prPidMethodCount} metodos logados\n");
                                    }
                                    catch (Exception ex)
                                    {
                                        _dbg($"      [T5] enum methods falhou: {ex.Message}\n");
                                    }

                                    // Le as properties nao indexadas.
                                    {
                                        int propCount = 0;
                                        try
                                        {
                                            foreach (var pi in prPid.GetType().GetProperties(
                                                System.Reflection.BindingFlags.Public
                                                | System.Reflection.BindingFlags.NonPublic
                                                | System.Reflection.BindingFlags.Instance))
                                            {
                                                // Indexed properties are skipped, because GetValue
                                                // is called without index arguments.
                                                if (pi.GetIndexParameters().Length == 0)
                                                {
                                                    try
                                                    {
                                                        object? r = pi.GetValue(prPid);
                                                        propCount++;
                                                        _dbg($"        prop {pi.Name} = {(r == null ? "null" : r.ToString())} [{(r == null ? "null" : r.GetType().Name)}]\n");
                                                        if (r is PlanViewRange pr2)
                                                        {
                                                            prRange = pr2;
                                                            _dbg($"        ↑ ESTA prop eh um PlanViewRange! capturado.\n");
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        _dbg($"        prop {pi.Name} throw: {(ex.InnerException?.Message ?? ex.Message)}\n");
                                                    }
                                                }
                                            }
                                            _dbg($"      [T5] {propCount} props logadas\n");
                                        }
                                        catch (Exception ex)
                                        {
                                            _dbg($"      [T5] enum props falhou: {ex.Message}\n");
                                        }
                                    }
                                }
                            }

                            // If any final attempt found a range, it is resolved exactly as in the
                            // direct branch. Otherwise all three values stay null and the global
                            // fallback below applies.
                            if (prRange != null)
                            {
                                zTopo = ResolverZPlano(prRange, PlanViewPlane.TopClipPlane,    vp);
                                zInf  = ResolverZPlano(prRange, PlanViewPlane.CutPlane,        vp);
                                zPrf  = ResolverZPlano(prRange, PlanViewPlane.BottomClipPlane, vp);
                                _dbg($"      prRange OBTIDO via tentativa final: zTop={(zTopo is double ttv ? $"{Ft2Mm(ttv):F1}mm" : "null")} zInf={(zInf is double tiv ? $"{Ft2Mm(tiv):F1}mm" : "null")} zPrf={(zPrf is double tpv ? $"{Ft2Mm(tpv):F1}mm" : "null")}\n");
                            }
                            else
                            {
                                zTopo = null;
                                zInf  = null;
                                zPrf  = null;
                                _dbg($"      sem prRange — view range indeterminado\n");
                            }
                        }

                        // Merges the cut plane and the bottom clip plane into one lower limit, the
                        // same way the view's global lower limit is formed.
                        var faixaInf = LimiteInferiorEfetivo(zInf, zPrf);

                        // Fallback: sem faixa lida, usa a faixa global da vista (FaixaLida=false).
                        bool faixaLida = true;
                        // The global range replaces the region's only when both the top and the
                        // lower limit are missing. If just one is missing, the region keeps its
                        // own value and the missing side becomes infinite below. For example,
                        // zTopo = 3.0 with faixaInf null gives ZTop 3.0, ZBot negative infinity
                        // and FaixaLida true.
                        if (!zTopo.HasValue && !faixaInf.HasValue)
                        {
                            if (boundary != null && boundary.Count > 0)
                            {
                                // The global limits can themselves be null, for example when the
                                // view range could not be read. They then turn into infinities two
                                // steps below.
                                zTopo  = _planZMax;
                                faixaInf = _planZMin;
                                faixaLida = false;
                                _dbg($"    Id={prEl.Id.ValorId()} — view range null mas boundary OK; usando Z global (zTop={Ft2Mm(zTopo ?? double.PositiveInfinity):F1}mm zBot={Ft2Mm(faixaInf ?? double.NegativeInfinity):F1}mm)\n");
                            }
                            else
                            {
                                _dbg($"    Id={prEl.Id.ValorId()} — view range nao pode ser determinado E boundary vazia — descartando\n");
                                continue;
                            }
                        }

                        // A missing limit becomes infinite, so a region with no known top or
                        // bottom is unbounded on that side when the stored values are used.
                        var zTopoFt = zTopo.GetValueOrDefault(double.PositiveInfinity);
                        var zInfFt  = faixaInf.GetValueOrDefault(double.NegativeInfinity);

                        // Dump boundary 2d para depuração
                        var bndSb = new System.Text.StringBuilder();
                        bndSb.Append("[");
                        int cvCount = 0;
                        // Only the first loop is sampled. Its first four curve start points are
                        // logged, and a fifth curve adds "..." and ends the sample.
                        foreach (var crv in boundary[0])
                        {
                            if (cvCount >= 4) { bndSb.Append("...,"); break; }
                            var sp = crv.GetEndPoint(0);
                            // Millimetres are divided by 1000, so the logged coordinates match the
                            // bnd_m (metres) label.
                            bndSb.AppendFormat("({0:F2},{1:F2})", Ft2Mm(sp.X) / 1000.0, Ft2Mm(sp.Y) / 1000.0);
                            bndSb.Append(",");
                            cvCount++;
                        }
                        bndSb.Append("]");
                        _dbg($"    Id={prEl.Id.ValorId()} ADICIONADO: loops={boundary.Count} zTop={Ft2Mm(zTopoFt):F1}mm zBot={Ft2Mm(zInfFt):F1}mm bnd_m={bndSb.ToString()}\n");

                        // Each stored entry holds plain doubles, with infinities for missing
                        // limits. FaixaLida is false only when the limits came from the view's
                        // global range.
                        _planRegions.Add(new PlanRegionInfo
                        {
                            Id = prEl.Id.ValorId(),
                            Boundary = boundary,
                            ZTop = zTopoFt,
                            ZBot = zInfFt,
                            FaixaLida = faixaLida
                        });
                    }
                    catch (Exception ex)
                    {
                        // A region that throws anywhere in its processing is logged here and is
                        // not added to _planRegions.
                        _dbg($"    Id={prEl.Id.ValorId()} — exception: {ex.Message}\n");
                    }
                }
                // The count logged here is the number of regions that passed every step above.
                _dbg($"  _planRegions populado: {_planRegions.Count} entrada(s)\n");

                // Resumo das faixas: global da vista e de cada Plan Region coletada.
                _dbg("\n  ╔═══════════════════════════════════════════════════════╗\n");
                _dbg("  ║  FAIXAS DE VISTA — cotas absolutas (mm)              ║\n");
                _dbg("  ╚═══════════════════════════════════════════════════════╝\n");
                // The global range is logged with the same infinity substitution used for each
                // region.
                _dbg($"    GLOBAL                : zTopo={Ft2Mm(_planZMax ?? double.PositiveInfinity),10:F1}mm   zBase={Ft2Mm(_planZMin ?? double.NegativeInfinity),10:F1}mm\n");
                // The summary is written even when no region was collected, so an empty result is
                // visible in the trace.
                if (_planRegions.Count == 0)
                {
                    _dbg("    (nenhuma Plan Region coletada)\n\n");
                }
                else
                {
                    foreach (var pr in _planRegions)
                    {
                        // Ids are left-aligned in 10 characters and limits right-aligned in 10, so
                        // the summary rows line up in columns.
                        _dbg($"    PR Id={pr.Id,-10}        : zTopo={Ft2Mm(pr.ZTop),10:F1}mm   zBase={Ft2Mm(pr.ZBot),10:F1}mm\n");
                    }
                    _dbg("\n");
                }
            }
            // Every view that passed the first checks returns true, including plan views whose
            // range could not be read or whose regions all failed.
            return true;
        }
    }
}
