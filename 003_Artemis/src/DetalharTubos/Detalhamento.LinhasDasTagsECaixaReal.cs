/*
 * Computes the screen (UV) rectangles that existing tags and their leaders occupy in non-plan
 * views, so they can be used as obstacles, and limits geometry to a 3D view's active section box.
 * PrepararCaixaRealTubo must run first: it resets the counters and section-box fields, reads the
 * configuration flags and calls MedirTagsComLinhaSemLinhaTubo, which fills _medidaSemLinhaD388
 * with each leader tag's box measured without its leader plus the leader's point chains, inside a
 * transaction that is rolled back. CaixaRealDaTagExistenteTubo then picks, per tag, the measured
 * box, the head of a rectangle this tool planned, a box shrunk from the view bounding box by least
 * squares, or null to keep the view box. LinhasDaTagExistenteTubo turns the planned line or the
 * measured chains into thin oriented rectangles, one per leader segment, and the section-box
 * helpers test or clip points in the box's own frame.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        // Cabeca e linha de uma tag planejada por esta ferramenta, a partir do retangulo planejado.
        bool CabecaELinhaDaTagAnteriorTubo(IndependentTag tg, out ObstaculoRect cabeca, out ObstaculoRect linha)
        {
            // Both outputs get a value first because every early return below leaves them unset
            // otherwise.
            cabeca = default(ObstaculoRect);
            linha = default(ObstaculoRect);
            double[] rp;
            // The planned entry needs at least 7 values: the first six go straight to
            // CabecaELinhaPelaCabecaTubo and rp[6] holds the id of the pipe element.
            if (tg == null || _ctxPassadasTubo == null || _ctxPassadasTubo.RetangulosPlanejados == null
                || !_ctxPassadasTubo.RetangulosPlanejados.TryGetValue(tg.Id.ValorId(), out rp) || rp == null || rp.Length < 7) return false;
            double cU, cV; UvDePt(tg.TagHeadPosition, out cU, out cV);
            // The pipe end points start on the head, so if the pipe cannot be read they collapse
            // onto the head position.
            double eU = cU, eV = cV, iU = cU, iV = cV;
            try
            {
                // Only a Pipe with a LocationCurve replaces the defaults; any exception while
                // reading it keeps them.
                if (_doc.GetElement(ElementIdCompat.DeId((long)rp[6])) is Pipe p && p.Location is LocationCurve lc && lc.Curve != null)
                {
                    UvDePt(lc.Curve.GetEndPoint(0), out eU, out eV);
                    UvDePt(lc.Curve.GetEndPoint(1), out iU, out iV);
                }
            }
            catch { }
            double[] cab, lin;
            // Arrays use the layout also produced by TrechosDaLinhaTubo: centre U, centre V, half
            // size U, half size V, angle. The head array is used even when ok is false.
            bool ok = CabecaELinhaPelaCabecaTubo(cU, cV, rp[0], rp[1], rp[2], rp[3], rp[4], rp[5],
                eU, eV, iU, iV, MmP(0.15), out cab, out lin);
            cabeca = ObstaculoRect.FromOBB(cab[0], cab[1], cab[2], cab[3], cab[4], tg.Id.ValorId());
            // When the line cannot be built it becomes a zero-size rectangle at the head centre,
            // which LinhaDaTagExistenteTubo rejects through its hU > 0 check.
            linha = ok
                ? ObstaculoRect.FromOBB(lin[0], lin[1], lin[2], lin[3], lin[4], tg.Id.ValorId())
                : ObstaculoRect.FromOBB(cab[0], cab[1], 0, 0, 0, tg.Id.ValorId());
            // True means a planned entry exists; the line may still be the collapsed one.
            return true;
        }

        // Mede, numa transacao revertida, a caixa das tags com linha sem a linha e guarda as
        // cadeias de pontos da linha (cabeca, cotovelo, fim) por referencia.
        void MedirTagsComLinhaSemLinhaTubo()
        {
            // Every earlier measurement and counter is discarded first, so a skipped or failed run
            // leaves nothing stale for CaixaRealDaTagExistenteTubo or LinhasDaTagExistenteTubo.
            _medidaSemLinhaD388.Clear();
            _semLinhaTentadasD388 = _semLinhaFalhasD388 = _caixaRealCabecaMedidaD388 = _caixaRealLinhasMedidasD388 = 0;
            _semLinhaIncompletaD388 = _semLinhaMultiRefD388 = 0;
            _semLinhaTransacaoFalhouD388 = false;
            _caixaRealAreaBbD388 = 0.0;
            // Depends on _desinflarTagTubo, which PrepararCaixaRealTubo sets just before calling
            // this method; plan views are never measured.
            if (!_desinflarTagTubo || _doc == null || _view == null || _view is ViewPlan) return;
            if (!LerBoolCfgTubo("tubo_tag_com_linha_medida", true)) return;
            System.Collections.Generic.List<IndependentTag> alvos = new System.Collections.Generic.List<IndependentTag>();
            // Hidden tags are included; a tag whose properties throw is just left out.
            foreach (IndependentTag tg in Artemis.BackEnd.Detalhamento.OcultacaoAteOFim.TagsDaVistaComEscondidas(_doc, _view))
            {
                try
                {
                    // Tags in RetangulosPlanejados are skipped because their head and line come
                    // from the planned rectangle instead.
                    if (!tg.HasLeader) continue;
                    // tags planejadas por esta ferramenta ficam de fora
                    if (_ctxPassadasTubo != null && _ctxPassadasTubo.RetangulosPlanejados != null
                        && _ctxPassadasTubo.RetangulosPlanejados.ContainsKey(tg.Id.ValorId())) continue;
                    alvos.Add(tg);
                }
                catch { }
            }
            _semLinhaTentadasD388 = alvos.Count;
            if (alvos.Count == 0) return;
            // An already open transaction means this method cannot start its own, so it flags the
            // failure and measures nothing.
            if (_doc.IsModifiable) { _semLinhaTransacaoFalhouD388 = true; return; }
            Transaction tx = null;
            try
            {
                tx = new Transaction(_doc, "RaltaTix - Medir tags com linha sem a linha (revertida)");
                if (tx.Start() != TransactionStatus.Started) { _semLinhaTransacaoFalhouD388 = true; tx.Dispose(); return; }
            }
            catch { _semLinhaTransacaoFalhouD388 = true; try { if (tx != null) tx.Dispose(); } catch { } return; }
            // The using block disposes the transaction after the finally rolls it back, so the
            // reveal, the end-condition change and the leader removal never stay in the model.
            using (tx)
            {
                try
                {
                    // Called inside the transaction before any tag is touched, so whatever it
                    // changes is undone by the same rollback.
                    Artemis.BackEnd.Detalhamento.OcultacaoAteOFim.RevelarNaTransacaoDesfeita(_doc, _view);
                    // Index i in falhouAperto, cadeiasPorTg and apertouOk always refers to
                    // alvos[i].
                    bool[] falhouAperto = new bool[alvos.Count];
                    for (int i = 0; i < alvos.Count; i++)
                    {
                        // Each leader end is switched to Free before the ends are read below; a
                        // tag that refuses the change is marked and gets a null chain.
                        try { if (alvos[i].LeaderEndCondition != LeaderEndCondition.Free) alvos[i].LeaderEndCondition = LeaderEndCondition.Free; }
                        catch { falhouAperto[i] = true; }
                    }
                    // Regenerate so the new end conditions are applied before positions are read.
                    _doc.Regenerate();
                    System.Collections.Generic.List<System.Collections.Generic.List<System.Collections.Generic.List<XYZ>>> cadeiasPorTg
                        = new System.Collections.Generic.List<System.Collections.Generic.List<System.Collections.Generic.List<XYZ>>>();
                    for (int i = 0; i < alvos.Count; i++)
                    {
                        IndependentTag tg = alvos[i];
                        System.Collections.Generic.List<System.Collections.Generic.List<XYZ>> cad = null;
                        if (!falhouAperto[i])
                        {
                            try
                            {
                                System.Collections.Generic.List<XYZ> cots = new System.Collections.Generic.List<XYZ>();
                                System.Collections.Generic.List<XYZ> fins = new System.Collections.Generic.List<XYZ>();
                                // One elbow and one end are collected per tagged reference, in
                                // matching order, so cots[k] and fins[k] belong to the same
                                // reference.
                                foreach (Reference rref in tg.GetTaggedReferences())
                                {
                                    XYZ cot = null, fin = null;
                                    try { cot = tg.GetLeaderElbow(rref); } catch { }     // cotovelo pode nao existir: null VALIDO
                                    try { fin = tg.GetLeaderEnd(rref); } catch { }       // fim: obrigatorio
                                    cots.Add(cot);
                                    fins.Add(fin);
                                }
                                cad = CadeiasDaLinhaD388(tg.TagHeadPosition, cots, fins);   // null => incompleta
                            }
                            catch { cad = null; }
                        }
                        cadeiasPorTg.Add(cad);
                    }
                    bool[] apertouOk = new bool[alvos.Count];
                    for (int i = 0; i < alvos.Count; i++)
                    {
                        // An incomplete tag counts both as incomplete and as a failure and keeps
                        // its leader, so it gets no measurement.
                        if (cadeiasPorTg[i] == null) { _semLinhaIncompletaD388++; _semLinhaFalhasD388++; }
                        else { try { alvos[i].HasLeader = false; apertouOk[i] = true; } catch { _semLinhaFalhasD388++; } }
                    }
                    // Regenerate so the bounding boxes below reflect the tags without leaders.
                    _doc.Regenerate();
                    for (int i = 0; i < alvos.Count; i++)
                    {
                        if (!apertouOk[i]) continue;
                        try
                        {
                            BoundingBoxXYZ bb = alvos[i].get_BoundingBox(_view);
                            if (bb == null) { _semLinhaFalhasD388++; continue; }
                            // A new box with the same Min, Max and Transform is stored with the
                            // chains under the tag id; it is read after the rollback.
                            BoundingBoxXYZ copia = new BoundingBoxXYZ { Min = bb.Min, Max = bb.Max, Transform = bb.Transform };
                            _medidaSemLinhaD388[alvos[i].Id.ValorId()] = System.Tuple.Create(copia, cadeiasPorTg[i]);
                            // A tag with several chains has more than one tagged reference.
                            if (cadeiasPorTg[i].Count > 1) _semLinhaMultiRefD388++;
                        }
                        catch { _semLinhaFalhasD388++; }
                    }
                }
                catch { _semLinhaTransacaoFalhouD388 = true; _medidaSemLinhaD388.Clear(); }
                finally { try { if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack(); } catch { } }
            }
        }

        // Uma cadeia por referencia: cabeca, cotovelo (se houver) e fim.
        internal static System.Collections.Generic.List<System.Collections.Generic.List<T>> CadeiasDaLinhaD388<T>(T cabeca, System.Collections.Generic.IList<T> cotovelos, System.Collections.Generic.IList<T> fins) where T : class
        {
            // Null means incomplete. Example: head H, elbows [E1, null], ends [F1, F2] gives [[H,
            // E1, F1], [H, F2]].
            if (cabeca == null || fins == null || fins.Count == 0) return null;
            System.Collections.Generic.List<System.Collections.Generic.List<T>> cadeias = new System.Collections.Generic.List<System.Collections.Generic.List<T>>(fins.Count);
            for (int i = 0; i < fins.Count; i++)
            {
                // One missing end discards the whole result, not only that reference.
                if (fins[i] == null) return null;                        // fim obrigatorio ausente: incompleta
                System.Collections.Generic.List<T> cad = new System.Collections.Generic.List<T> { cabeca };
                // A missing or shorter elbow list is treated as no elbow for that index.
                T cot = (cotovelos != null && i < cotovelos.Count) ? cotovelos[i] : default(T);
                if (cot != null) cad.Add(cot);                           // cotovelo NULL => 2 pontos (cabeca e fim)
                cad.Add(fins[i]);
                cadeias.Add(cad);
            }
            return cadeias;
        }

        /// <summary>
        /// Flattens the segments of every chain into one list; a null list of chains gives an empty
        /// list.
        /// </summary>
        internal static System.Collections.Generic.List<double[]> TrechosDasCadeiasTubo(System.Collections.Generic.IList<System.Collections.Generic.List<double[]>> cadeias, double meia)
        {
            System.Collections.Generic.List<double[]> todos = new System.Collections.Generic.List<double[]>();
            if (cadeias == null) return todos;
            foreach (System.Collections.Generic.List<double[]> cad in cadeias) todos.AddRange(TrechosDaLinhaTubo(cad, meia));
            return todos;
        }

        /// <summary>
        /// Each pair of consecutive points gives [mid U, mid V, half length, meia, angle]; fewer
        /// than two points give none.
        /// </summary>
        internal static System.Collections.Generic.List<double[]> TrechosDaLinhaTubo(System.Collections.Generic.IList<double[]> pts, double meia)
        {
            System.Collections.Generic.List<double[]> trechos = new System.Collections.Generic.List<double[]>();
            if (pts == null) return trechos;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                // Example: (0,0) to (4,3) gives mid (2, 1.5), length 5, half length 2.5 and angle
                // Atan2(3,4) of about 0.6435 rad.
                double dx = pts[i + 1][0] - pts[i][0], dy = pts[i + 1][1] - pts[i][1];
                double cmp = Math.Sqrt(dx * dx + dy * dy);
                // Coincident points are skipped, since they would give a zero-length rectangle
                // with no defined angle.
                if (cmp < 1e-9) continue;
                trechos.Add(new double[] { (pts[i][0] + pts[i + 1][0]) / 2.0, (pts[i][1] + pts[i + 1][1]) / 2.0, cmp / 2.0, meia, Math.Atan2(dy, dx) });
            }
            return trechos;
        }

        System.Collections.Generic.List<ObstaculoRect> LinhasDaTagExistenteTubo(IndependentTag tg)
        {
            System.Collections.Generic.List<ObstaculoRect> linhas = new System.Collections.Generic.List<ObstaculoRect>();
            try
            {
                // A planned line takes precedence and is returned alone, without the measured
                // chains.
                ObstaculoRect? medida = LinhaDaTagExistenteTubo(tg);
                if (medida.HasValue) { linhas.Add(medida.Value); return linhas; }
                Tuple<BoundingBoxXYZ, System.Collections.Generic.List<System.Collections.Generic.List<XYZ>>> sl;
                // Without a planned line, only a tag measured by MedirTagsComLinhaSemLinhaTubo
                // with at least one chain yields segments.
                if (tg == null || !_medidaSemLinhaD388.TryGetValue(tg.Id.ValorId(), out sl) || sl.Item2 == null || sl.Item2.Count == 0) return linhas;
                System.Collections.Generic.List<System.Collections.Generic.List<double[]>> cadeiasUv
                    = new System.Collections.Generic.List<System.Collections.Generic.List<double[]>>();
                foreach (System.Collections.Generic.List<XYZ> cad in sl.Item2)   // todas as referencias
                {
                    System.Collections.Generic.List<double[]> uvc = new System.Collections.Generic.List<double[]>();
                    // Chain points are projected to screen UV before being cut into segments.
                    foreach (XYZ pp in cad) { double pu, pv; UvDePt(pp, out pu, out pv); uvc.Add(new double[] { pu, pv }); }
                    cadeiasUv.Add(uvc);
                }
                // Uses the same half width MmP(0.15) as the planned line in
                // CabecaELinhaDaTagAnteriorTubo.
                foreach (double[] t in TrechosDasCadeiasTubo(cadeiasUv, MmP(0.15)))
                {
                    linhas.Add(ObstaculoRect.FromOBB(t[0], t[1], t[2], t[3], t[4], tg.Id.ValorId()));
                    _caixaRealLinhasMedidasD388++;
                }
            }
            catch { }
            return linhas;
        }

        // Linha de uma tag planejada por esta ferramenta; null se nao houver.
        ObstaculoRect? LinhaDaTagExistenteTubo(IndependentTag tg)
        {
            try
            {
                // Only tags with a leader in non-plan views, with deflation on, are considered.
                if (tg == null || _view is ViewPlan || !_desinflarTagTubo || !tg.HasLeader) return null;
                ObstaculoRect cabeca, linha;
                if (!CabecaELinhaDaTagAnteriorTubo(tg, out cabeca, out linha)) return null;
                // A line that is not positive along hU is the zero-size fallback from
                // CabecaELinhaDaTagAnteriorTubo.
                if (!(linha.hU > 0)) return null;   // linha colapsada
                _caixaRealLinhas++;
                return linha;
            }
            catch { return null; }
        }

        // Zera os relatorios, le as chaves e prepara a caixa de corte do tubo.
        void PrepararCaixaRealTubo()
        {
            // Section-box fields are cleared first, so a failure below leaves them null, which
            // every helper treats as no box.
            _sbInvTubo = null; _sbTubo = null;
            _caixaRealCorposMedidos = _caixaRealPontosFora = _caixaRealTagsDesinfladas = _caixaRealTagsGiradas = _caixaRealTagsSemConta = 0;
            _caixaRealTagsPlanejadas = _caixaRealTagsComLinhaBb = _caixaRealLinhas = 0;
            _caixaRealAreaAntes = _caixaRealAreaDepois = 0.0;
            _sbFiltroTubo = LerBoolCfgTubo("tubo_geom_visivel_caixa_corte", true);
            // Must be read before the measuring call, which returns at once when this flag is off.
            _desinflarTagTubo = LerBoolCfgTubo("tubo_tag_existente_desinflar", true);
            // A measuring failure is recorded but does not stop the preparation.
            try { MedirTagsComLinhaSemLinhaTubo(); }
            catch { _semLinhaTransacaoFalhouD388 = true; }
            try
            {
                View3D vd = _view as View3D;
                // The section box is used only when the filter key is on, the view is 3D and its
                // box is active.
                if (_sbFiltroTubo && vd != null && vd.IsSectionBoxActive)
                {
                    _sbTubo = vd.GetSectionBox();
                    // The inverse maps world points into the box's own frame, where Min and Max
                    // bound an axis-aligned box; a null Transform counts as identity.
                    if (_sbTubo != null) _sbInvTubo = (_sbTubo.Transform ?? Transform.Identity).Inverse;
                }
            }
            catch { _sbInvTubo = null; _sbTubo = null; }
        }

        // Caixa de corte impede medir e nao ha filtro de caixa de corte ativo.
        bool CaixaDeCorteSemFiltroTubo()
        {
            // True only when CaixaDeCorteImpedeMedir reports a blocking box and no inverse was
            // prepared (filter off, box inactive or preparation failed).
            return CaixaDeCorteImpedeMedir() && _sbInvTubo == null;
        }

        // Teste de ponto dentro de caixa alinhada aos eixos, com folga.
        internal static bool DentroDaCaixaTubo(double x, double y, double z, double x0, double y0, double z0, double x1, double y1, double z1, double folga)
        {
            // Bounds are inclusive and widened by folga on every side: x = 1.05 with x0 = 0, x1 =
            // 1 and folga 0.1 is inside.
            return x >= x0 - folga && x <= x1 + folga && y >= y0 - folga && y <= y1 + folga && z >= z0 - folga && z <= z1 + folga;
        }

        // Recorta a polilinha na caixa (frame local do secbox): devolve as pontas de cada trecho
        // dentro da caixa. Caixa = [x0,y0,z0,x1,y1,z1].
        internal static System.Collections.Generic.List<double[]> RecortarPolilinhaNaCaixaTubo(System.Collections.Generic.IList<double[]> pts, double[] caixa)
        {
            System.Collections.Generic.List<double[]> r = new System.Collections.Generic.List<double[]>();
            // Null points, a null box or fewer than six box values give an empty result.
            if (pts == null || caixa == null || caixa.Length < 6) return r;
            // A lone point has no segment to clip, so it is kept only if it lies inside.
            if (pts.Count == 1)
            {
                double[] u = pts[0];
                if (DentroDaCaixaTubo(u[0], u[1], u[2], caixa[0], caixa[1], caixa[2], caixa[3], caixa[4], caixa[5], 1e-9)) r.Add(u);
                return r;
            }
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                double[] a = pts[i], b = pts[i + 1];
                double t0, t1;
                // Segments entirely outside are dropped; ClipSegmentoNaCaixaTubo returns the
                // parameters of the part inside.
                if (!ClipSegmentoNaCaixaTubo(a[0], a[1], a[2], b[0], b[1], b[2], caixa, out t0, out t1)) continue;
                // Output holds two points per kept segment, not merged, so shared vertices repeat.
                // If t0 = 0 and t1 = 0.5 for (0,0,0) to (2,0,0), it adds (0,0,0) and (1,0,0).
                r.Add(new double[] { a[0] + (b[0] - a[0]) * t0, a[1] + (b[1] - a[1]) * t0, a[2] + (b[2] - a[2]) * t0 });
                r.Add(new double[] { a[0] + (b[0] - a[0]) * t1, a[1] + (b[1] - a[1]) * t1, a[2] + (b[2] - a[2]) * t1 });
            }
            return r;
        }

        // Recorta os pontos WORLD na caixa do secbox e acrescenta o UV de tela
        // transformado de volta pela transform do secbox. false se sem caixa.
        bool AcrescentarRecortadoNaCaixaTubo(System.Collections.Generic.IList<XYZ> pts, System.Collections.Generic.List<System.ValueTuple<double, double>> saida)
        {
            // Without a box, saida is left untouched and false tells the caller to use the points
            // as they are.
            if (_sbInvTubo == null || _sbTubo == null || pts == null) return false;
            System.Collections.Generic.List<double[]> local = new System.Collections.Generic.List<double[]>(pts.Count);
            foreach (XYZ w in pts) { XYZ lp = _sbInvTubo.OfPoint(w); local.Add(new double[] { lp.X, lp.Y, lp.Z }); }
            // Min and Max are already in the box's frame, which is why the points were mapped into
            // it first.
            double[] caixa = new double[] { _sbTubo.Min.X, _sbTubo.Min.Y, _sbTubo.Min.Z, _sbTubo.Max.X, _sbTubo.Max.Y, _sbTubo.Max.Z };
            System.Collections.Generic.List<double[]> recortado = RecortarPolilinhaNaCaixaTubo(local, caixa);
            // conta os pontos que caem fora da caixa
            int dentroN = 0;
            foreach (double[] p in local) if (DentroDaCaixaTubo(p[0], p[1], p[2], caixa[0], caixa[1], caixa[2], caixa[3], caixa[4], caixa[5], 1e-9)) dentroN++;
            // Every input point outside the box adds one to the counter, whether or not its
            // segment is kept.
            _caixaRealPontosFora += (local.Count - dentroN);
            Transform tf = _sbTubo.Transform ?? Transform.Identity;
            foreach (double[] a in recortado)
            {
                // Clipped points are mapped back to world through the forward transform before
                // being projected to screen UV.
                XYZ wp = tf.OfPoint(new XYZ(a[0], a[1], a[2]));
                double u, v; UvDePt(wp, out u, out v);
                saida.Add((u, v));
            }
            return true;
        }

        // Se o ponto cai fora da caixa de corte do secbox, o elemento nao esta visivel ali.
        // Sem caixa, tudo conta.
        bool PontoVisivelNaCaixaTubo(XYZ p)
        {
            // Without a box, or for a null point, the point counts as visible and the counter is
            // not touched.
            if (_sbInvTubo == null || _sbTubo == null || p == null) return true;
            XYZ lp = _sbInvTubo.OfPoint(p);
            // Uses the tolerance EPS_CONSULTA_FT; each point found outside adds one to
            // _caixaRealPontosFora.
            bool dentro = DentroDaCaixaTubo(lp.X, lp.Y, lp.Z, _sbTubo.Min.X, _sbTubo.Min.Y, _sbTubo.Min.Z, _sbTubo.Max.X, _sbTubo.Max.Y, _sbTubo.Max.Z, EPS_CONSULTA_FT);
            if (!dentro) _caixaRealPontosFora++;
            return dentro;
        }

        // Metades (hU,hV) da caixa de tela cuja envoltoria nos eixos do modelo e (ex,ey,ez),
        // por minimos quadrados 2x2 sobre as direcoes (right,up). false se degenerado.
        internal static bool DesinflarCaixaD096Tubo(double ex, double ey, double ez, double rx, double ry, double rz, double ux, double uy, double uz, out double hU, out double hV)
        {
            // A screen rectangle with half sizes hU along right and hV along up has model half
            // extent hU*|r_k| + hV*|u_k| on axis k; this solves that for hU and hV.
            hU = hV = 0.0;
            double[] ext = new double[] { ex, ey, ez };
            double[] r = new double[] { Math.Abs(rx), Math.Abs(ry), Math.Abs(rz) };
            double[] u = new double[] { Math.Abs(ux), Math.Abs(uy), Math.Abs(uz) };
            double rr = 0.0, uu = 0.0, ru = 0.0, re = 0.0, ue = 0.0;
            for (int k = 0; k < 3; k++)
            {
                rr += r[k] * r[k];
                uu += u[k] * u[k];
                ru += r[k] * u[k];
                re += r[k] * ext[k];
                ue += u[k] * ext[k];
            }
            // Normal equations [rr ru; ru uu][hU hV] = [re ue], solved by Cramer's rule. A
            // near-zero determinant means right and up give parallel absolute directions.
            double det = rr * uu - ru * ru;
            if (Math.Abs(det) < 1e-9) return false;
            // Example: right (1,0,0), up (0,0,1), extents (2, 0.5, 1) give rr = uu = 1, ru = 0, so
            // hU = 2 and hV = 1; the 0.5 depth is ignored. Negative results are clamped to zero.
            hU = Math.Max(0.0, (re * uu - ue * ru) / det);
            hV = Math.Max(0.0, (ue * rr - re * ru) / det);
            return true;
        }

        ObstaculoRect? CaixaRealDaTagExistenteTubo(IndependentTag tg)
        {
            if (tg == null || _view is ViewPlan) return null;
            // Any exception, including one from reading the view box, gives null so the caller
            // keeps its own box.
            try { return CaixaRealDaTagExistenteTubo(tg, Artemis.BackEnd.Detalhamento.OcultacaoAteOFim.CaixaNaVista(tg, _view)); }
            catch { return null; }
        }

        // Caixa real em tela de uma tag existente a partir da caixa dela na vista.
        ObstaculoRect? CaixaRealDaTagExistenteTubo(IndependentTag tg, BoundingBoxXYZ bb)
        {
            if (!_desinflarTagTubo || tg == null || bb == null || _view is ViewPlan) return null;
            try
            {
                XYZ mn = bb.Min, mx = bb.Max;
                // A transformed box is replaced by the axis-aligned world bounds of its eight
                // transformed corners.
                if (bb.Transform != null && !bb.Transform.IsIdentity)
                {
                    double x0 = double.MaxValue, y0 = double.MaxValue, z0 = double.MaxValue;
                    double x1 = double.MinValue, y1 = double.MinValue, z1 = double.MinValue;
                    foreach (double x in new double[] { bb.Min.X, bb.Max.X })
                        foreach (double y in new double[] { bb.Min.Y, bb.Max.Y })
                            foreach (double z in new double[] { bb.Min.Z, bb.Max.Z })
                            {
                                XYZ w = bb.Transform.OfPoint(new XYZ(x, y, z));
                                x0 = Math.Min(x0, w.X); y0 = Math.Min(y0, w.Y); z0 = Math.Min(z0, w.Z);
                                x1 = Math.Max(x1, w.X); y1 = Math.Max(y1, w.Y); z1 = Math.Max(z1, w.Z);
                            }
                    mn = new XYZ(x0, y0, z0);
                    mx = new XYZ(x1, y1, z1);
                }
                double ex = (mx.X - mn.X) / 2.0, ey = (mx.Y - mn.Y) / 2.0, ez = (mx.Z - mn.Z) / 2.0;
                double hU, hV;
                // A degenerate solve is counted and gives null, leaving the tag with its view box.
                if (!DesinflarCaixaD096Tubo(ex, ey, ez, _right.X, _right.Y, _right.Z, _up.X, _up.Y, _up.Z, out hU, out hV))
                {
                    _caixaRealTagsSemConta++;
                    return null;
                }
                double cU, cV; UvDePt((mn + mx) * 0.5, out cU, out cV);
                System.ValueTuple<double, double, double, double>? uvBb = BbParaUv(bb);
                // The area before deflation is always added, whichever case is chosen below.
                if (uvBb.HasValue) _caixaRealAreaAntes += (uvBb.Value.Item3 - uvBb.Value.Item1) * (uvBb.Value.Item4 - uvBb.Value.Item2);
                bool semLinha = false;
                // If HasLeader cannot be read the tag is treated as having a leader.
                try { semLinha = !tg.HasLeader; } catch { }
                Tuple<BoundingBoxXYZ, System.Collections.Generic.List<System.Collections.Generic.List<XYZ>>> sl;
                // First choice for a leader tag: the box measured without the leader, using its
                // stored Min and Max, centred on that box.
                if (!semLinha && _medidaSemLinhaD388.TryGetValue(tg.Id.ValorId(), out sl))
                {
                    XYZ smn = sl.Item1.Min, smx = sl.Item1.Max;
                    double mU, mV;
                    if (DesinflarCaixaD096Tubo((smx.X - smn.X) / 2.0, (smx.Y - smn.Y) / 2.0, (smx.Z - smn.Z) / 2.0, _right.X, _right.Y, _right.Z, _up.X, _up.Y, _up.Z, out mU, out mV)
                        && mU > 1e-9 && mV > 1e-9)
                    {
                        double sU, sV; UvDePt((smn + smx) * 0.5, out sU, out sV);
                        _caixaRealCabecaMedidaD388++;
                        // Half sizes give the full area: mU = 0.5 and mV = 0.25 add 0.5.
                        _caixaRealAreaDepois += 4.0 * mU * mV;
                        return ObstaculoRect.FromAABB(sU - mU, sV - mV, sU + mU, sV + mV, tg.Id.ValorId());
                    }
                }
                ObstaculoRect cabeca, linha;
                // Second choice: the head of a rectangle this tool planned.
                if (!semLinha && CabecaELinhaDaTagAnteriorTubo(tg, out cabeca, out linha))
                {
                    _caixaRealTagsPlanejadas++;
                    _caixaRealAreaDepois += 4.0 * cabeca.hU * cabeca.hV;
                    return cabeca;
                }
                // A leader tag with neither measurement nor plan returns null and its view-box
                // area is counted separately.
                if (!semLinha)
                {
                    // tag com linha sem medida: fica com a caixa da vista
                    _caixaRealTagsComLinhaBb++;
                    if (uvBb.HasValue) _caixaRealAreaBbD388 += (uvBb.Value.Item3 - uvBb.Value.Item1) * (uvBb.Value.Item4 - uvBb.Value.Item2);
                    return null;
                }
                bool naDirecaoDoModelo = false;
                try { naDirecaoDoModelo = tg.TagOrientation == TagOrientation.AnyModelDirection; } catch { }
                // Only a tag without a leader that follows the model direction is rotated, along
                // the first pipe it tags.
                if (naDirecaoDoModelo)
                {
                    Pipe tubo = null;
                    try
                    {
                        foreach (ElementId eid in tg.GetTaggedLocalElementIds())
                        {
                            tubo = _doc.GetElement(eid) as Pipe;
                            if (tubo != null) break;
                        }
                    }
                    catch { }
                    LocationCurve lc = tubo == null ? null : tubo.Location as LocationCurve;
                    if (lc != null && lc.Curve != null)
                    {
                        double aU, aV; UvDePt(lc.Curve.GetEndPoint(0), out aU, out aV);
                        double bU, bV; UvDePt(lc.Curve.GetEndPoint(1), out bU, out bV);
                        double dx = bU - aU, dy = bV - aV;
                        double cmp = Math.Sqrt(dx * dx + dy * dy);
                        if (cmp > 1e-9)
                        {
                            double cosA, sinA;
                            // DirLegivelTubo turns the pipe's screen direction into the cos and
                            // sin of the angle used for the rotated axes.
                            DirLegivelTubo(dx / cmp, dy / cmp, out cosA, out sinA);
                            double gU, gV;
                            // Right and up are rotated by that angle inside the view plane; at 90
                            // degrees the new right is up and the new up is minus right.
                            if (DesinflarCaixaD096Tubo(ex, ey, ez,
                                    cosA * _right.X + sinA * _up.X, cosA * _right.Y + sinA * _up.Y, cosA * _right.Z + sinA * _up.Z,
                                    -sinA * _right.X + cosA * _up.X, -sinA * _right.Y + cosA * _up.Y, -sinA * _right.Z + cosA * _up.Z,
                                    out gU, out gV)
                                && gU > 1e-9 && gV > 1e-9)
                            {
                                _caixaRealTagsGiradas++;
                                _caixaRealAreaDepois += 4.0 * gU * gV;
                                // The rotated rectangle keeps the centre of the whole view box.
                                return ObstaculoRect.FromOBB(cU, cV, gU, gV, Math.Atan2(sinA, cosA), tg.Id.ValorId());
                            }
                        }
                    }
                }
                // Fallback for a tag without a leader: the axis-aligned deflated box around the
                // view-box centre.
                _caixaRealTagsDesinfladas++;
                _caixaRealAreaDepois += 4.0 * hU * hV;
                return ObstaculoRect.FromAABB(cU - hU, cV - hV, cU + hU, cV + hV, tg.Id.ValorId());
            }
            catch
            {
                _caixaRealTagsSemConta++;
                return null;
            }
        }

        // Retangulo alinhado em tela da tag fixa; cai no retangulo real generico se nao medir.
        bool RetanguloDaTagFixaTubo(ElementId id, out double u0, out double v0, out double u1, out double v1)
        {
            u0 = v0 = u1 = v1 = 0.0;
            try
            {
                if (!(_view is ViewPlan) && _doc != null)
                {
                    IndependentTag tg = _doc.GetElement(id) as IndependentTag;
                    BoundingBoxXYZ bb = tg == null ? null : Artemis.BackEnd.Detalhamento.OcultacaoAteOFim.CaixaNaVista(tg, _view);
                    // Leader tags without a measurement or plan, degenerate solves and errors all
                    // come back null here.
                    ObstaculoRect? caixa = CaixaRealDaTagExistenteTubo(tg, bb);
                    if (caixa.HasValue)
                    {
                        ObstaculoRect r = caixa.Value;
                        // Axis-aligned envelope of the possibly rotated rectangle: hU = 2, hV = 1
                        // at 90 degrees give half sizes 1 along U and 2 along V.
                        double meiaU = r.hU * Math.Abs(r.cosA) + r.hV * Math.Abs(r.sinA);
                        double meiaV = r.hU * Math.Abs(r.sinA) + r.hV * Math.Abs(r.cosA);
                        u0 = r.cU - meiaU;
                        v0 = r.cV - meiaV;
                        u1 = r.cU + meiaU;
                        v1 = r.cV + meiaV;
                        return true;
                    }
                }
            }
            catch { }
            // Reached for plan views, a missing document or tag, a null result or any exception;
            // RetanguloRealDaTag then fills all four outputs.
            return RetanguloRealDaTag(id, out u0, out v0, out u1, out v1);
        }
    }
}
