/*
 * Reads the part-silhouette options from the config, then measures each part's real drawn
 * silhouette in the view's UV plane. Points come from the element's own geometry and, if enabled,
 * its family subcomponents. Each point must pass the 3D section box and the view's UV window; the
 * kept set is subsampled, and a seed point nearest the centroid is chosen. Per-bin u and v extents
 * are then built. Results are cached per element id in _silhCachePeca, and the section box is read
 * lazily on the first measurement. The touch-point, visible-fraction, tip-inside and tip-distance
 * methods all read this silhouette.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ArtemisConfig = Artemis.FrontEnd.Shared.ArtemisConfig;
using BatchLog = Artemis.BackEnd.Detalhamento.BatchLog;
using EtapasEmVoo = Artemis.BackEnd.Detalhamento.EtapasEmVoo;
using RelogioMotor = Artemis.BackEnd.Detalhamento.RelogioMotor;

namespace DetalharPecasHidrossanitarias;

public partial class Detalhamento : IExternalCommand
{
    // Lê do cfg as opções da silhueta real por peça.
    private void CarregarFlagsDaSilhuetaPeca()
    {
        // Each LerBoolCfg/LerDoubleCfg/LerIntCfg call passes the field's current value as the
        // fallback, so a missing key keeps the initializer.
        LEADER_LIVRE_PECA = LerBoolCfg("peca_leader_livre", LEADER_LIVRE_PECA);
        LEADER_SAIDA_REAL_PECA = LerBoolCfg("peca_leader_saida_real", LEADER_SAIDA_REAL_PECA);
        // This one falls back to the literal true, not to the field's current value.
        TOQUE_GEOM_REAL_PECA = LerBoolCfg("peca_toque_geometria_real", true);
        VETO_PONTA_FORA_PECA = LerBoolCfg("peca_veto_ponta_fora", VETO_PONTA_FORA_PECA);

        DESEMPATE_LEADER_REAL_PECA = LerBoolCfg("peca_desempate_leader_real", DESEMPATE_LEADER_REAL_PECA);

        PREFERIR_CONECTOR_POBRE_PECA = LerBoolCfg("peca_preferir_conector_silhueta_pobre", PREFERIR_CONECTOR_POBRE_PECA);
        SILHUETA_POBRE_PCT_PECA = ClampDouble(
            LerDoubleCfg("peca_silhueta_pobre_pct", SILHUETA_POBRE_PCT_PECA), 0.0, 100.0);
        // The connector-preference radius is bounded by DIST_RUIM_MM, so it never exceeds the
        // distance treated as bad elsewhere.
        CONECTOR_PREF_RAIO_MM_PECA = ClampDouble(
            LerDoubleCfg("peca_conector_pref_raio_mm", CONECTOR_PREF_RAIO_MM_PECA), 0.0, DIST_RUIM_MM);

        SILHUETA_SUBCOMP_PECA = LerBoolCfg("peca_silhueta_subcomponentes", SILHUETA_SUBCOMP_PECA);
        // Depth 0 still collects direct subcomponents: ColetarSubComponentesPeca only stops when
        // prof exceeds this value, so a limit of N walks N+1 levels.
        SILHUETA_SUBCOMP_PROF_PECA = ClampInt(
            LerIntCfg("peca_silhueta_subcomp_prof", SILHUETA_SUBCOMP_PROF_PECA), 0, 8);

        // Telemetria do carregamento: registra o valor inicial, o cru lido do cfg e o efetivo.
        double densificarInit = SILHUETA_DENSIFICAR_MM_PECA;
        // Capped to 5 mm; 0 turns densification off, because AcrescentarPontosPeca then gets
        // segMax 0 and inserts no points.
        SILHUETA_DENSIFICAR_MM_PECA = ClampDouble(
            LerDoubleCfg("peca_silhueta_densificar_mm", SILHUETA_DENSIFICAR_MM_PECA), 0.0, 5.0);
        // The diagnostic is wrapped so that a failure while reading the file or logging never
        // interrupts loading; even the failure log is guarded.
        try
        {
            // The "<AUSENTE>" fallback makes a missing key visible in the log, distinct from an
            // empty value.
            string densRaw = ArtemisConfig.GetRaw("peca_silhueta_densificar_mm", "<AUSENTE>");
            string auditRaw = ArtemisConfig.GetRaw("peca_auditoria_id", "<AUSENTE>");
            string negMsRaw = ArtemisConfig.GetRaw("peca_negociacao_ms_vista", "<AUSENTE>");
            string cfgPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "preferencias.cfg");
            bool cfgExiste = System.IO.File.Exists(cfgPath);
            BatchLog.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "  [CFG-DIAG] cfg={0} (existe={1}, {2} bytes, escrito {3}) | densificar_mm: inicializador {4:F2} -> cru '{5}' -> EFETIVO {6:F2} | auditoria_id cru '{7}' | negociacao_ms_vista cru '{8}'",
                cfgPath, cfgExiste, cfgExiste ? new System.IO.FileInfo(cfgPath).Length : -1L,
                cfgExiste ? new System.IO.FileInfo(cfgPath).LastWriteTime.ToString("dd/MM HH:mm:ss") : "-",
                densificarInit, densRaw, SILHUETA_DENSIFICAR_MM_PECA, auditRaw, negMsRaw));
        }
        catch (Exception dx) { try { BatchLog.Log("  [CFG-DIAG] FALHOU: " + dx.Message); } catch { } }

        // The tip tolerance is bounded by DENS_K_PECA.
        VETO_PONTA_TOL_MM_PECA = ClampDouble(
            LerDoubleCfg("peca_veto_ponta_tol_mm", VETO_PONTA_TOL_MM_PECA), 0.0, DENS_K_PECA);

        TOQUE_MEIO_NA_RETA_PECA = LerBoolCfg("peca_toque_meio_na_reta", TOQUE_MEIO_NA_RETA_PECA);
        TOQUE_MEIO_TETO_MM_PECA = ClampDouble(
            LerDoubleCfg("peca_toque_meio_teto_mm", TOQUE_MEIO_TETO_MM_PECA), 0.0, DIST_RUIM_MM);
        // TOQUE_MAX_PONTOS_PECA is the point budget MedirSilhuetaPeca subsamples down to.
        TOQUE_MAX_PONTOS_PECA = ClampInt(
            LerIntCfg("peca_toque_grade_max", TOQUE_MAX_PONTOS_PECA), 8, 20000);
        // This is K, the number of farthest-point picks in MontarToquesDaSilhuetaPeca; it is
        // bounded by GRADE_MAX_CELULAS_PECA.
        TOQUES_POR_POSICAO_PECA = ClampInt(
            LerIntCfg("peca_toques_por_posicao", TOQUES_POR_POSICAO_PECA), 1, GRADE_MAX_CELULAS_PECA);

        CARDAPIO_POR_PECA_HIDRO = LerBoolCfg("peca_cardapio_por_peca", CARDAPIO_POR_PECA_HIDRO);
        CARDAPIO_BORDA_PECA = LerBoolCfg("peca_cardapio_borda", CARDAPIO_BORDA_PECA);
        CARDAPIO_PASSO_MM_PECA = ClampDouble(
            LerDoubleCfg("peca_cardapio_passo_mm", CARDAPIO_PASSO_MM_PECA), 0.0, DIST_RUIM_MM);
        CARDAPIO_MAX_PONTOS_PECA = ClampInt(
            LerIntCfg("peca_cardapio_max_pontos", CARDAPIO_MAX_PONTOS_PECA), 4, 20000);
        CARDAPIO_PISO_PECA = ClampInt(
            LerIntCfg("peca_cardapio_piso", CARDAPIO_PISO_PECA), 1, 2000);
        CARDAPIO_REFINO_MAX_PECA = ClampInt(
            LerIntCfg("peca_cardapio_refino_max", CARDAPIO_REFINO_MAX_PECA), 0, 12);
    }

    // ------------------------------------------------------------------
    // Caixa de corte da vista 3D: se a vista tem section box, guarda a caixa e a
    // transformação inversa dela, para comparar os pontos do modelo no sistema local.
    // ------------------------------------------------------------------
    private void GarantirCaixaDeCortePeca()
    {
        // Runs once per cache lifetime: the flag is set before the try, so a failed read is not
        // retried.
        if (_sbPecaCalculado) return;
        _sbPecaCalculado = true;
        _sbAtivaSemInversaPeca = false;
        bool boxAtiva = false;
        try
        {
            // Only a View3D with an active section box sets _sbPeca/_sbInvPeca; any other view
            // leaves them as they are, and temCaixa is then false when both are null.
            if (_view is View3D v3 && v3.IsSectionBoxActive)
            {
                boxAtiva = true;
                BoundingBoxXYZ box = v3.GetSectionBox();
                // An active box that cannot be read sets _sbAtivaSemInversaPeca, so measurement
                // returns an empty silhouette instead of keeping points the box should have cut.
                if (box == null) { _sbAtivaSemInversaPeca = true; return; }
                Transform t = box.Transform;
                if (t == null) { _sbAtivaSemInversaPeca = true; return; }
                _sbPeca = box;
                // The inverse maps model points into the box's local frame, where Min/Max are
                // axis-aligned and a simple per-axis comparison works.
                _sbInvPeca = t.Inverse;
            }
        }
        catch
        {
            // On exception both are cleared; if the box was already known to be active, the same
            // empty-silhouette flag is raised.
            _sbPeca = null;
            _sbInvPeca = null;
            if (boxAtiva) _sbAtivaSemInversaPeca = true;
        }
    }

    // Id do elemento da peça; 0 se não der para ler.
    private static long IdDaPecaSilh(AlvoEntry e)
    {
        // A return of 0 means "no cache key": SilhuetaDaPeca then measures without storing the
        // result.
        try { return e.ElId; } catch { return 0L; }
    }

    // ---------------------------------- silhuetas reais ----------------------------------

    // Mede (ou recupera do cache) a silhueta real de uma peça.
    private SilhuetaPeca SilhuetaDaPeca(AlvoEntry e)
    {
        // Sem elemento no modelo: usa a silhueta que veio junto com o alvo, se houver.
        if (e != null && e.el == null && e.SilhuetaDoRig != null) return e.SilhuetaDoRig;
        // A null entry, or no element and no rig silhouette, gets an empty SilhuetaPeca (Ok not
        // set) that is not cached.
        if (e == null || e.el == null) { _silhFbSemGeomPeca++; return new SilhuetaPeca(); }
        long key = IdDaPecaSilh(e);
        if (key != 0L && _silhCachePeca.TryGetValue(key, out SilhuetaPeca s)) return s;

        // Off the Revit thread, the measurement is delegated to LerNoRevit with null as its
        // fallback result.
        if (EtapasEmVoo.ForaDoRevit)
        {
            // Fora da thread do Revit: mede lá e guarda no cache sob lock.
            SilhuetaPeca nova = EtapasEmVoo.LerNoRevit(() => MedirSilhuetaPeca(e), null);
            // A null result from LerNoRevit is counted as missing geometry and returns an empty
            // silhouette.
            if (nova == null) { _silhFbSemGeomPeca++; return new SilhuetaPeca(); }
            // The cache write is done under a lock on the dictionary itself.
            if (key != 0L) { lock (_silhCachePeca) { _silhCachePeca[key] = nova; } }
            return nova;
        }

        // Mede uma vez e reaproveita.
        s = MedirSilhuetaPeca(e);
        // Failed measurements (Ok false) are cached as well, so a part is measured at most once
        // while its key is readable.
        if (key != 0L) _silhCachePeca[key] = s;
        return s;
    }

    private SilhuetaPeca MedirSilhuetaPeca(AlvoEntry e)
    {
        var saida = new SilhuetaPeca();
        try
        {
            GarantirCaixaDeCortePeca();
            // An active section box with no usable inverse yields an empty silhouette, counted
            // separately.
            if (_sbAtivaSemInversaPeca) { _silhFbSemInversaPeca++; return saida; }

            // Fine is used when the view is null, its level is Undefined, or reading it throws.
            ViewDetailLevel nivel = ViewDetailLevel.Fine;
            try { if (_view != null && _view.DetailLevel != ViewDetailLevel.Undefined) nivel = _view.DetailLevel; }
            catch { }
            var opt = new Options { DetailLevel = nivel, IncludeNonVisibleObjects = false, ComputeReferences = false };

            // The tessellation timer covers host geometry and subcomponents together; it is added
            // on the null-geometry exit too.
            long tTess = RelogioMotor.Agora();
            GeometryElement ge = e.el.get_Geometry(opt);
            if (ge == null) { _silhTessTicksPeca += RelogioMotor.Agora() - tTess; _silhFbSemGeomPeca++; return saida; }

            // Box filtering applies only when both the box and its inverse were captured.
            bool temCaixa = _sbPeca != null && _sbInvPeca != null;
            var pontos = new List<(double u, double v, XYZ p)>(SILH_DENS_MAX_POR_ARESTA_PECA);
            ColetarPontosDeGeometriaPeca(ge, temCaixa, pontos, 0);
            int totalNatural = pontos.Count;

            // Subcomponentes da família não vêm na geometria do host; coleta-os à parte.
            if (SILHUETA_SUBCOMP_PECA)
            {
                // nSub counts subcomponents that produced geometry; pontos.Count - totalNatural is
                // how many points they added.
                int nSub = ColetarSubComponentesPeca(e.el, opt, temCaixa, pontos, 0);
                if (nSub > 0) { _silhSubPecas++; _silhSubComponentes += nSub; _silhSubPontos += pontos.Count - totalNatural; }
            }
            _silhTessTicksPeca += RelogioMotor.Agora() - tTess;

            // With fewer than 3 points no silhouette is formed and Ok stays false.
            if (pontos.Count < 3) { _silhFbPoucosPontosPeca++; return saida; }

            // Acima do teto, subamostra com o menor passo que cabe no orçamento.
            int limMarching = System.Math.Max(3, TOQUE_MAX_PONTOS_PECA);
            List<(double u, double v, XYZ p)> pontosSil = pontos;
            if (pontos.Count > limMarching)
            {
                // step is the ceiling of count/limit, so the kept count never exceeds the limit;
                // e.g. 40001 points with limit 20000 gives step 3 and keeps indices 0,3,…,39999 =
                // 13334 points.
                int step = (pontos.Count + limMarching - 1) / limMarching;
                var amostrados = new List<(double u, double v, XYZ p)>(limMarching + 1);
                for (int i = 0; i < pontos.Count; i += step) amostrados.Add(pontos[i]);
                pontosSil = amostrados;
            }

            double sumU = 0, sumV = 0;
            double uMinAll = double.MaxValue, uMaxAll = double.MinValue;
            double vMinAll = double.MaxValue, vMaxAll = double.MinValue;
            for (int i = 0; i < pontosSil.Count; i++)
            {
                sumU += pontosSil[i].u; sumV += pontosSil[i].v;
                if (pontosSil[i].u < uMinAll) uMinAll = pontosSil[i].u;
                if (pontosSil[i].u > uMaxAll) uMaxAll = pontosSil[i].u;
                if (pontosSil[i].v < vMinAll) vMinAll = pontosSil[i].v;
                if (pontosSil[i].v > vMaxAll) vMaxAll = pontosSil[i].v;
            }
            // The centroid is the plain mean of kept points, so densely tessellated edges pull it
            // toward themselves.
            double cu = sumU / pontosSil.Count, cv = sumV / pontosSil.Count;

            // Ponto de toque-semente: o ponto medido mais perto do centro do desenho,
            // já pronto no sistema do modelo.
            int iMaisPerto = 0; double dMaisPerto = double.MaxValue;
            for (int i = 0; i < pontosSil.Count; i++)
            {
                double du = pontosSil[i].u - cu, dv = pontosSil[i].v - cv;
                double d = du * du + dv * dv;
                if (d < dMaisPerto) { dMaisPerto = d; iMaisPerto = i; }
            }

            // Bins de 0,5 mm; o tamanho dobra até o número de bins caber no teto.
            // FxU* é indexado por faixa de v; FxV* por faixa de u.
            double binTam = MmP(0.5);
            // The !(x > 0) form also rejects NaN.
            if (!(binTam > 0)) { _silhFbErroPeca++; return saida; }
            // The +1 keeps the maximum inside a bin; e.g. a v span of 10.2 with binTam 0.5 gives
            // 20+1 = 21 bins.
            int nU = (int)((vMaxAll - vMinAll) / binTam) + 1;
            int nV = (int)((uMaxAll - uMinAll) / binTam) + 1;
            // At most 24 doublings; if the span is still too large after that, the arrays keep the
            // resulting counts.
            for (int guarda = 0; (nU > SILH_MAX_BINS_PECA || nV > SILH_MAX_BINS_PECA) && guarda < 24; guarda++)
            {
                binTam *= 2.0;
                nU = (int)((vMaxAll - vMinAll) / binTam) + 1;
                nV = (int)((uMaxAll - uMinAll) / binTam) + 1;
            }
            var fxUMin = new double[nU]; var fxUMax = new double[nU];
            var fxVMin = new double[nV]; var fxVMax = new double[nV];
            // Sentinels leave empty bins with min > max, which PontaDentroDaSilhuetaPeca treats as
            // outside.
            for (int i = 0; i < nU; i++) { fxUMin[i] = double.MaxValue; fxUMax[i] = double.MinValue; }
            for (int i = 0; i < nV; i++) { fxVMin[i] = double.MaxValue; fxVMax[i] = double.MinValue; }
            for (int i = 0; i < pontosSil.Count; i++)
            {
                // Indices are clamped so that floating-point rounding at the extremes cannot
                // overrun the arrays.
                int bv = (int)((pontosSil[i].v - vMinAll) / binTam);
                if (bv < 0) bv = 0; if (bv >= nU) bv = nU - 1;
                if (pontosSil[i].u < fxUMin[bv]) fxUMin[bv] = pontosSil[i].u;
                if (pontosSil[i].u > fxUMax[bv]) fxUMax[bv] = pontosSil[i].u;
                int bu = (int)((pontosSil[i].u - uMinAll) / binTam);
                if (bu < 0) bu = 0; if (bu >= nV) bu = nV - 1;
                if (pontosSil[i].v < fxVMin[bu]) fxVMin[bu] = pontosSil[i].v;
                if (pontosSil[i].v > fxVMax[bu]) fxVMax[bu] = pontosSil[i].v;
            }

            // The published bins, UMin/VMin and BinTam must stay consistent with the lookup in
            // PontaDentroDaSilhuetaPeca.
            saida.Ok = true;
            saida.Pontos = pontosSil;
            saida.USemente = pontosSil[iMaisPerto].u; saida.VSemente = pontosSil[iMaisPerto].v;
            saida.PSemente = pontosSil[iMaisPerto].p;
            saida.BinTam = binTam; saida.UMin = uMinAll; saida.VMin = vMinAll;
            saida.FxUMin = fxUMin; saida.FxUMax = fxUMax; saida.FxVMin = fxVMin; saida.FxVMax = fxVMax;
            _silhMedidasPeca++;
            _silhPontosRetidosPeca += pontosSil.Count;
            // Fewer than 12 points is counted as poor, but the silhouette is still Ok and usable.
            if (pontosSil.Count < 12) _silhMedidasPobresPeca++;
            return saida;
        }
        catch
        {
            // Any exception during measurement leaves an empty, not-Ok silhouette and is counted.
            _silhFbErroPeca++;
            saida.Ok = false;
            return saida;
        }
    }

    // Desce nos subcomponentes da família (GetSubComponentIds), que não vêm na geometria
    // do host. Subcomponentes sem bounding box na vista contam como invisíveis.
    // Recursivo até SILHUETA_SUBCOMP_PROF_PECA.
    private int ColetarSubComponentesPeca(
        Element host, Options opt, bool temCaixa,
        List<(double u, double v, XYZ p)> saida, int prof)
    {
        // prof starts at 0 for direct subcomponents.
        if (host == null || prof > SILHUETA_SUBCOMP_PROF_PECA) return 0;
        // Only FamilyInstance hosts have subcomponents here; anything else contributes nothing.
        if (host is not FamilyInstance fi) return 0;
        System.Collections.Generic.ICollection<ElementId> ids = null;
        try { ids = fi.GetSubComponentIds(); } catch { return 0; }
        if (ids == null || ids.Count == 0) return 0;
        int n = 0;
        foreach (ElementId id in ids)
        {
            try
            {
                Element el = _doc.GetElement(id);
                if (el == null) continue;
                // A subcomponent without a bounding box in the view is skipped together with its
                // own nested subcomponents.
                if (el.get_BoundingBox(_view) == null) { _silhSubInvisiveis++; continue; }
                GeometryElement ge = el.get_Geometry(opt);
                if (ge != null)
                {
                    // Each subcomponent's geometry walk restarts at depth 0, independent of the
                    // subcomponent nesting depth.
                    ColetarPontosDeGeometriaPeca(ge, temCaixa, saida, 0);
                    n++;
                }
                // The return value sums subcomponents with geometry at every nested level.
                n += ColetarSubComponentesPeca(el, opt, temCaixa, saida, prof + 1);
            }
            catch { }
        }
        return n;
    }

    // Achata a geometria recursivamente coletando pontos (arestas de Solid, vértices de Mesh,
    // discretização de Curve).
    private void ColetarPontosDeGeometriaPeca(GeometryElement ge, bool temCaixa, List<(double u, double v, XYZ p)> saida, int prof)
    {
        // Nested GeometryInstances are followed at most 3 levels below the top.
        if (ge == null || prof > 3) return;
        foreach (GeometryObject geoObj in ge)
        {
            try
            {
                if (geoObj is GeometryInstance gi)
                {
                    // The instance geometry is taken in model coordinates, so its points pass the
                    // same box and UV filters as direct geometry.
                    ColetarPontosDeGeometriaPeca(gi.GetInstanceGeometry(), temCaixa, saida, prof + 1);
                    continue;
                }
                if (geoObj is Solid solid)
                {
                    foreach (Edge ed in solid.Edges)
                    {
                        // Edges are tessellated one by one, so a failing edge drops only itself.
                        try { AcrescentarPontosPeca(ed.Tessellate(), temCaixa, saida, polilinha: true); }
                        catch { }
                    }
                    continue;
                }
                if (geoObj is Mesh m)
                {
                    // Mesh vertices are not consecutive segments, so they are never densified.
                    AcrescentarPontosPeca(m.Vertices, temCaixa, saida, polilinha: false);
                    continue;
                }
                if (geoObj is Curve crv)
                {
                    AcrescentarPontosPeca(crv.Tessellate(), temCaixa, saida, polilinha: true);
                }
            }
            catch { }
        }
    }

    // Passa cada ponto pelas peneiras da silhueta; em polilinhas, densifica os trechos
    // mais longos que SILHUETA_DENSIFICAR_MM_PECA.
    private void AcrescentarPontosPeca(IList<XYZ> pts, bool temCaixa, List<(double u, double v, XYZ p)> saida, bool polilinha)
    {
        if (pts == null) return;
        const double EPS = 1e-6;

        // Densification is only meaningful between consecutive polyline points.
        double densMm = polilinha ? SILHUETA_DENSIFICAR_MM_PECA : 0.0;
        double segMax = densMm > 0 ? MmP(densMm) : 0.0;

        for (int i = 0; i < pts.Count; i++)
        {
            XYZ atual = pts[i];
            if (atual == null) continue;
            FiltrarEAcrescentarPontoPeca(atual, temCaixa, EPS, saida);
            // The last point has no following segment to densify.
            if (segMax <= 0 || i + 1 >= pts.Count) continue;
            XYZ prox = pts[i + 1];
            if (prox == null) continue;
            double len = atual.DistanceTo(prox);
            if (len <= segMax) continue;
            // passos = floor(len/segMax) and the loop inserts passos-1 interior points; e.g. len
            // 3.7 with segMax 1.0 gives passos 3 and points at 1/3 and 2/3.
            int passos = (int)(len / segMax);
            // The per-segment cap bounds point growth on very long edges; hits are counted.
            if (passos > SILH_DENS_MAX_POR_ARESTA_PECA) { passos = SILH_DENS_MAX_POR_ARESTA_PECA; _silhDensTetoPeca++; }
            _silhDensArestasPeca++;
            for (int k = 1; k < passos; k++)
            {
                double f = (double)k / passos;
                XYZ ponto = new XYZ(
                    atual.X + (prox.X - atual.X) * f,
                    atual.Y + (prox.Y - atual.Y) * f,
                    atual.Z + (prox.Z - atual.Z) * f);
                // Only inserted points that survive the filters are counted as densified.
                if (FiltrarEAcrescentarPontoPeca(ponto, temCaixa, EPS, saida)) _silhDensPontosPeca++;
            }
        }
    }

    // Passa um ponto pelas peneiras. true = entrou em saida; false = cortado.
    private bool FiltrarEAcrescentarPontoPeca(XYZ p, bool temCaixa, double EPS, List<(double u, double v, XYZ p)> saida)
    {
        int motivo = MotivoForaDasPeneirasPeca(p, temCaixa, EPS, out double uOut, out double vOut);
        // For an accepted point, uOut/vOut are the UV coordinates stored alongside the model
        // point.
        if (motivo == 1) { _silhPontosCortadosPeca++; return false; } // furou a caixa
        if (motivo == 2) { _silhPontosForaCropPeca++; return false; } // fora da janela da vista
        saida.Add((uOut, vOut, p));
        return true;
    }

    // Decide se um ponto de modelo passa pela caixa de corte e pela janela UV da vista.
    // 0 = passa; 1 = fura a caixa; 2 = fora da janela UV (uOut/vOut já preenchidos).
    private int MotivoForaDasPeneirasPeca(XYZ p, bool temCaixa, double EPS, out double uOut, out double vOut)
    {
        uOut = vOut = 0;
        if (temCaixa)
        {
            // The test is made in the box's local frame, with EPS slack on each face so that
            // points lying on a face are kept.
            XYZ loc = _sbInvPeca.OfPoint(p);
            if (loc.X < _sbPeca.Min.X - EPS || loc.X > _sbPeca.Max.X + EPS ||
                loc.Y < _sbPeca.Min.Y - EPS || loc.Y > _sbPeca.Max.Y + EPS ||
                loc.Z < _sbPeca.Min.Z - EPS || loc.Z > _sbPeca.Max.Z + EPS)
                return 1;
        }
        (double u, double v) = UvDePt(p);
        uOut = u;
        vOut = v;

        // The window tuple is compared as u-min, v-min, u-max, v-max; without a window, only the
        // box filters.
        if (_viewUvModelo.HasValue)
        {
            var (x, yBase, X, Yt) = _viewUvModelo.Value;
            if (u < x || u > X || v < yBase || v > Yt) return 2;
        }
        return 0;
    }

    // Ponto da silhueta mais perto do ponto dado (no sistema UV da vista).
    private static (double u, double v, XYZ p) ProjecaoNaSilhuetaPeca(SilhuetaPeca s, double uTag, double vTag)
    {
        // Requires a non-empty Pontos list; on ties, the first point found is kept.
        var lista = s.Pontos;
        int melhor = 0; double melhorD = double.MaxValue;
        for (int i = 0; i < lista.Count; i++)
        {
            double du = lista[i].u - uTag, dv = lista[i].v - vTag, d = du * du + dv * dv;
            if (d < melhorD) { melhorD = d; melhor = i; }
        }
        return lista[melhor];
    }

    // Monta a lista de pontos por onde a ligação pode tocar a peça: a semente, o ponto da
    // silhueta mais perto da etiqueta e até TOQUES_POR_POSICAO_PECA pontos do contorno,
    // cada um o mais distante do conjunto já escolhido.
    private void MontarToquesDaSilhuetaPeca(
        SilhuetaPeca sil, double uTag, double vTag, List<(double u, double v, XYZ p)> pts)
    {
        MedirCardapioDaPecaHidro(sil);
        pts.Clear();
        // The seed and the projection toward the tag are always the first two touches and seed the
        // coverage distances.
        pts.Add((sil.USemente, sil.VSemente, sil.PSemente));
        pts.Add(ProjecaoNaSilhuetaPeca(sil, uTag, vTag));

        var lista = sil.Pontos;

        int K = System.Math.Max(1, TOQUES_POR_POSICAO_PECA);
        // K cannot exceed the number of silhouette points.
        if (K > lista.Count) K = lista.Count;
        // The scratch buffer is shared across calls and only grown; only its first lista.Count
        // entries are valid.
        double[] cobert = _tsCobertDistPeca ?? (_tsCobertDistPeca = new double[lista.Count]);
        if (cobert.Length < lista.Count) cobert = _tsCobertDistPeca = new double[lista.Count];
        // cobert[i] holds the squared distance from point i to its nearest already-chosen touch.
        for (int i = 0; i < lista.Count; i++)
        {
            double dmin = double.MaxValue;
            for (int j = 0; j < pts.Count; j++)
            {
                double du = lista[i].u - pts[j].u, dv = lista[i].v - pts[j].v;
                double d = du * du + dv * dv;
                if (d < dmin) dmin = d;
            }
            cobert[i] = dmin;
        }
        // Squared threshold: a point closer than MmP(0.05) to every chosen touch is never picked.
        double limMinSq = MmP(0.05); limMinSq *= limMinSq;
        for (int k = 0; k < K; k++)
        {
            // Farthest-point selection; the strict comparison keeps the lowest index on ties.
            int melhor = -1; double melhorD = limMinSq;
            for (int i = 0; i < lista.Count; i++)
            {
                if (cobert[i] > melhorD) { melhorD = cobert[i]; melhor = i; }
            }
            // Once nothing lies beyond the threshold, the remaining picks are counted as discarded
            // and selection stops.
            if (melhor < 0) { _silhCoberturaDescartadosPeca += (K - k); return; }
            pts.Add(lista[melhor]);
            // Coverage is updated against the new pick so the next iteration finds the next
            // farthest point.
            for (int i = 0; i < lista.Count; i++)
            {
                double du = lista[i].u - lista[melhor].u, dv = lista[i].v - lista[melhor].v;
                double d = du * du + dv * dv;
                if (d < cobert[i]) cobert[i] = d;
            }
        }
    }

    // Fração visível de uma peça: área do retângulo dos extremos da silhueta medida
    // dividida pela área do retângulo do alvo, saturada em 1. -1 = sem leitura.
    private double FracaoDaSilhuetaPeca(AlvoEntry e)
    {
        SilhuetaPeca s = SilhuetaDaPeca(e);
        if (s == null || !s.Ok || s.Pontos == null || s.Pontos.Count == 0) return -1;

        // The target rectangle is 2·raioU by 2·raioV around the target.
        double larg = 2.0 * e.raioU, alt = 2.0 * e.raioV;
        double areaEtiq = larg * alt;
        if (areaEtiq <= 1e-12) return -1;

        double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
        foreach (var pt in s.Pontos)
        {
            if (pt.u < minU) minU = pt.u;
            if (pt.u > maxU) maxU = pt.u;
            if (pt.v < minV) minV = pt.v;
            if (pt.v > maxV) maxV = pt.v;
        }
        // The measured area is the bounding rectangle of the points, not the covered area.
        double areaMed = (maxU - minU) * (maxV - minV);
        // Points all on one horizontal or vertical line return 0, not -1.
        if (areaMed <= 0) return 0.0;
        // E.g. extents 4×2 against raio 3×2 (area 24) give 8/24 ≈ 0.33.
        double fracao = areaMed / areaEtiq;
        return fracao > 1.0 ? 1.0 : fracao;
    }

    // A ponta está na área visível da peça? Sem silhueta medida, vale o retângulo do
    // alvo com a folga VETO_PONTA_TOL_MM_PECA (peloBb = true).
    private bool PontaNaAreaVisivelPeca(SilhuetaPeca s, AlvoEntry e, double u, double v, out bool peloBb)
    {
        peloBb = false;
        // Without a measured silhouette, the test falls back to the target rectangle.
        if ((s == null || !s.Ok || s.BinTam <= 0) && e != null)
        {
            peloBb = true;
            double tol = MmP(VETO_PONTA_TOL_MM_PECA);
            if (tol < 0) tol = 0;
            // E.g. uEl 10, raioU 3, tol 0.5: u from 6.5 to 13.5 passes.
            return System.Math.Abs(u - e.uEl) <= e.raioU + tol && System.Math.Abs(v - e.vEl) <= e.raioV + tol;
        }
        return PontaNaAreaVisivelPeca(s, u, v);
    }

    // Sem silhueta medida não veta; com ela, aceita a ponta dentro ou a até a folga
    // VETO_PONTA_TOL_MM_PECA em u ou v.
    private bool PontaNaAreaVisivelPeca(SilhuetaPeca s, double u, double v)
    {
        // With no usable silhouette and no target, nothing is vetoed.
        if (s == null || !s.Ok || s.BinTam <= 0) return true;
        if (PontaDentroDaSilhuetaPeca(s, u, v)) return true;
        double tol = MmP(VETO_PONTA_TOL_MM_PECA);
        if (tol <= 0) return false;
        // Only four axis-shifted probes are tried, so the tolerance acts along u and v, not as a
        // full circle.
        return PontaDentroDaSilhuetaPeca(s, u - tol, v) || PontaDentroDaSilhuetaPeca(s, u + tol, v)
            || PontaDentroDaSilhuetaPeca(s, u, v - tol) || PontaDentroDaSilhuetaPeca(s, u, v + tol);
    }

    // Ponto dentro da silhueta: precisa caber na faixa de u do seu bin de v e na faixa
    // de v do seu bin de u.
    private static bool PontaDentroDaSilhuetaPeca(SilhuetaPeca s, double u, double v)
    {
        if (s == null || s.FxUMin == null || s.FxVMin == null) return false;
        if (s.BinTam <= 0) return false;
        int nFaixasV = s.FxUMin.Length;
        if (nFaixasV == 0) return false;
        // The bin is found with the same VMin and BinTam used when the silhouette was measured.
        int bv = (int)((v - s.VMin) / s.BinTam);
        if (bv < 0 || bv >= nFaixasV) return false;
        // An empty bin (sentinel min > max) means nothing was drawn in that band.
        if (s.FxUMin[bv] > s.FxUMax[bv]) return false;
        if (u < s.FxUMin[bv] || u > s.FxUMax[bv]) return false;
        int nFaixasU = s.FxVMin.Length;
        if (nFaixasU == 0) return false;
        // Both cross-sections must contain the point, which rejects points inside the bounding
        // rectangle but outside a concave outline in either direction.
        int bu = (int)((u - s.UMin) / s.BinTam);
        if (bu < 0 || bu >= nFaixasU) return false;
        if (s.FxVMin[bu] > s.FxVMax[bu]) return false;
        if (v < s.FxVMin[bu] || v > s.FxVMax[bu]) return false;
        return true;
    }

    // Distância (mm de papel) da ponta ao desenho da peça: 0 dentro da silhueta, senão ao
    // ponto medido mais perto. Sem silhueta, mede até o retângulo do alvo (peloBb = true).
    private double DistPontaAoDesenhoMmPeca(AlvoEntry e, double u, double v, out bool peloBb)
    {
        peloBb = false;
        SilhuetaPeca s = SilhuetaDaPeca(e);
        // A non-positive scale is treated as 1.
        double escala = _escala > 0 ? _escala : 1;
        if (s == null || !s.Ok || s.Pontos == null || s.Pontos.Count == 0)
        {
            peloBb = true;
            // Distance to the rectangle: each axis excess is clamped at 0; e.g. 5 from the center
            // with raioU 3 gives fu 2, and an inside v gives fv 0, so the result is
            // Ft2Mm(2)/escala.
            double fu = System.Math.Abs(u - e.uEl) - e.raioU;
            double fv = System.Math.Abs(v - e.vEl) - e.raioV;
            if (fu < 0) fu = 0;
            if (fv < 0) fv = 0;
            return Ft2Mm(System.Math.Sqrt(fu * fu + fv * fv)) / escala;
        }
        // Inside the binned silhouette, the distance is zero.
        if (PontaDentroDaSilhuetaPeca(s, u, v)) return 0.0;
        double melhorD = double.MaxValue;
        var lista = s.Pontos;
        for (int i = 0; i < lista.Count; i++)
        {
            double du = lista[i].u - u, dv = lista[i].v - v;
            double d = du * du + dv * dv;
            if (d < melhorD) melhorD = d;
        }
        // This is the distance to the nearest measured point, not to the nearest outline segment,
        // so it depends on point density.
        return Ft2Mm(System.Math.Sqrt(melhorD)) / escala;
    }
}
