/*
 * Corrects clashes between pipe tags already placed in the Revit view by sliding each clashing tag
 * along its pipe direction. CorrigirChoquePelaCabecaTubo builds a TagCorrNegoTubo list from the
 * inserted tags and their plans, with a parallel element-id list at the same indices, adds the
 * manual tags, and runs NucleoCorrecaoCabecaTubo inside one transaction. The core reaches Revit
 * only through two delegates: one moves a tag by a UV offset, the other re-measures it.
 * DeslizarCabecaTubo picks an offset and TentarMoverCabecaTubo applies it, re-measures, and undoes
 * it if clashes exceed the target. Pair counts and move counters live in shared fields that the
 * final log line reads.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.UI;

namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>Nucleo da 05.2.35, com o acesso ao Revit injetavel (mover + relocalizar).</summary>
        private void NucleoCorrecaoCabecaTubo(List<TagCorrNegoTubo> t, double passo, double alcance, int rodadas,
            Func<int, double, double, bool, bool> mover, Func<int, double[]> remedir)
        {
            // Works on index i throughout, so t must stay aligned with whatever list the mover and
            // remedir delegates index by. Telemetry is reset first so counters reflect only this
            // run.
            var tel = _corrCab;
            _corrMovidas = _corrSemVaga = _corrPrevisaoErrada = 0;
            tel.Livres = tel.Parciais = tel.ConfirmadasMovidas = 0;
            // The inflation margin is computed once and passed to every clash count, so all
            // comparisons in this run use the same margin.
            double infl = InflCabecaTubo();
            int ccA, llA, lcA, soA;
            _corrParesAntes = ContarParesCabecaTubo(t, out ccA, out llA, out lcA, out soA);
            // After-values start equal to before-values, so an early return or a run that moves
            // nothing still reports a consistent before/after pair.
            tel.CcAntes = tel.CcDepois = ccA; tel.LlAntes = tel.LlDepois = llA; tel.LcAntes = tel.LcDepois = lcA; tel.EnvSoAntes = tel.EnvSoDepois = soA;
            _corrParesDepois = _corrParesAntes;
            // With no clashing pairs there is nothing to slide, and the re-measure pass below is
            // skipped too.
            if (_corrParesAntes == 0)
                return;
            // Number of steps that fit in the reach. For example, alcance 3.0 and passo 0.5 give
            // maxK = 6. The 1e-9 floor keeps a zero step from dividing by zero.
            int maxK = (int)Math.Floor(alcance / Math.Max(passo, 1e-9));

            // Each round retries every still-clashing tag, because earlier moves can open or close
            // room for later ones. The loop stops early once a round moves nothing.
            for (int rodada = 1; rodada <= rodadas; rodada++)
            {
                // Phase 0 slides the tags not yet confirmed, so confirmed tags are only touched
                // after the others had their chance. The order list is rebuilt at the start of
                // each phase, so it reflects moves already made.
                bool algoMovido = false;
                // (D) 05.3.1 - DUAS fases: primeiro as NAO confirmadas, depois as confirmadas.
                for (int fase = 0; fase < 2; fase++)
                    foreach (int i in OrdemDoDeslizeCabecaTubo(t, fase))
                    {
                        TagCorrNegoTubo x = t[i];
                        // Counts clashes against the tag's current drawing; tags already free are
                        // skipped and keep their place.
                        int atual = ChoquesDaTagCabecaTubo(t, i, x.Des, infl);
                        if (atual == 0)
                            continue;
                        // A failed slide is counted as no room found; the tag keeps its drawing
                        // and is tried again next round.
                        if (DeslizarCabecaTubo(t, i, atual, passo, maxK, alcance, infl, mover, remedir))
                        { algoMovido = true; if (fase == 1) tel.ConfirmadasMovidas++; }
                        else
                            _corrSemVaga++;
                    }
                if (!algoMovido)
                    break;
            }

            // (A+B) 05.3.1 - por tag: confirmada movida OU nunca confirmada -> retangulo e cabeca REAIS do Revit.
            for (int i = 0; i < t.Count; i++)
            {
                TagCorrNegoTubo x = t[i];
                // Fixed tags and tags without a drawing are never re-measured. Confirmed tags that
                // did not move keep their planned drawing, so only moved or unconfirmed tags take
                // the real Revit geometry.
                if (x.Fixa || x.Des == null || (x.Confirmada && !x.Movida))
                    continue;
                // remedir returns null, 4 values (rectangle) or 6 values (rectangle plus head UV),
                // following MedirDesenhoDaTagTubo.
                double[] med = remedir(i);
                if (med != null && med.Length >= 4)
                {
                    x.UMin = med[0]; x.VMin = med[1]; x.UMax = med[2]; x.VMax = med[3];
                    if (med.Length >= 6) { x.HeadU = med[4]; x.HeadV = med[5]; x.TemCabeca = true; }
                    // If no drawing can be built from the measurement, the previous drawing stays.
                    var depois = DesenhoDoMedidoTubo(x, med);
                    if (depois != null)
                        x.Des = depois;
                }
            }
            // The after-count runs on the re-measured drawings, so it reflects what Revit actually
            // shows.
            _corrParesDepois = ContarParesCabecaTubo(t, out ccA, out llA, out lcA, out soA);
            tel.CcDepois = ccA; tel.LlDepois = llA; tel.LcDepois = lcA; tel.EnvSoDepois = soA;
        }

        // (D) 05.3.1 - ordem em que os deslizes sao tentados numa rodada: 0 = so NAO CONFIRMADAS, 1 = as CONFIRMADAS, consumidas por ultimo.
        // Na fase 1 a ordem e a de ENTRADA; na fase 0 a lista vai por DISTANCIA DE ORIGEM DECRESCENTE (far-first).
        private static List<int> OrdemDoDeslizeCabecaTubo(List<TagCorrNegoTubo> t, int fase)
        {
            // Fixed tags and tags without a drawing never enter either phase.
            var ordem = new List<int>();
            for (int i = 0; i < t.Count; i++)
            {
                TagCorrNegoTubo x = t[i];
                if (x.Des == null || x.Fixa)
                    continue;
                // A tag belongs to phase 1 only if it has a possibility, is confirmed and has not
                // moved yet; every other eligible tag goes to phase 0. After a confirmed tag
                // moves, it sits in phase 0 from then on.
                if ((x.Poss != null && x.Confirmada && !x.Movida) == (fase == 1))
                    ordem.Add(i);
            }
            // Only phase 0 is reordered; phase 1 keeps input order.
            if (fase == 0 && ordem.Count > 1)
            {
                double[] dist = new double[t.Count];
                foreach (int o in ordem)
                {
                    TagCorrNegoTubo x = t[o];
                    // Squared distance from the current drawing to its base position; the square
                    // root is not needed because only the order matters.
                    double du = x.Des.u - x.Base.u, dv = x.Des.v - x.Base.v;
                    dist[o] = du * du + dv * dv;
                }
                var far = new List<int>(ordem);
                // Farthest first, with ties by index. For example, distances {0: 4, 1: 9, 2: 4}
                // give order 1, 0, 2.
                far.Sort((a, b) => dist[a] != dist[b] ? dist[b].CompareTo(dist[a]) : a.CompareTo(b));
                return far;
            }
            return ordem;
        }

        // 05.2.35 - deslizamento de UMA tag em choque ao longo da direcao do tubo
        private bool DeslizarCabecaTubo(List<TagCorrNegoTubo> t, int i, int atual, double passo, int maxK, double alcance, double infl,
            Func<int, double, double, bool, bool> mover, Func<int, double[]> remedir)
        {
            // The slide direction comes from the pipe direction stored on the tag and is
            // normalised to unit length.
            TagCorrNegoTubo x = t[i];
            double du = x.DuDir, dv = x.DvDir;
            double len = Math.Sqrt(du * du + dv * dv);
            // A degenerate direction falls back to the U axis so the offsets below stay finite.
            if (len < 1e-9) { du = 1; dv = 0; len = 1; }
            du /= len; dv /= len;

            // Only a strictly smaller clash count than the current one can become a partial
            // candidate.
            int melhorChoques = atual;
            double melhorD = 0;
            // Offsets are tried nearest first, alternating sign: +passo, -passo, +2passo, -2passo,
            // and so on up to maxK steps.
            for (int k = 1; k <= maxK; k++)
                for (int sg = 0; sg < 2; sg++)
                {
                    double d = (sg == 0 ? 1 : -1) * k * passo;
                    // AoLongo is the offset accumulated since the entry position, so the reach
                    // limits the total slide, not each single step. With AoLongo = 2.5, alcance
                    // 3.0 and d = +1.0, the candidate is skipped.
                    if (Math.Abs(x.AoLongo + d) > alcance + 1e-9)
                        continue;
                    // For a tag drawn with a leader, the moved head must stay on the pipe segment
                    // (0.25 tolerance through MmP); otherwise the candidate is rejected without
                    // any clash count.
                    if (x.Des != null && x.Des.comLeader && x.TemCabeca && x.TemSegmento
                        && !CabecaDentroDoTrechoD376(x.HeadU + du * d, x.HeadV + dv * d, x.SegU0, x.SegV0, x.SegU1, x.SegV1, MmP(0.25)))
                    {
                        _d376DeslizeRecusado++;  // recusa o candidato ANTES de medir
                        continue;
                    }
                    // The candidate drawing is a shifted copy; nothing in Revit moves until
                    // TentarMoverCabecaTubo is called.
                    var cand = DeslocarDesenhoTubo(x.Des, du * d, dv * d, x, x.Des.comLeader);
                    if (cand != null && !CaixaNoRecorteTubo(cand.u, cand.v, cand.cosT, cand.sinT, cand.meiaLen, cand.meiaAlt))
                    { _recorteCorrecao++; continue; }  // candidato sai do recorte
                    // A candidate with no clashes is applied at once. A zero-clash candidate that
                    // Revit refuses or whose re-measurement disagrees does not become the partial
                    // fallback; the scan just goes on.
                    int ch = ChoquesDaTagCabecaTubo(t, i, cand, infl);
                    if (ch == 0)
                    {
                        // Target 0: the move is undone if the real measurement shows any clash.
                        if (TentarMoverCabecaTubo(t, i, d, du, dv, 0, infl, mover, remedir))
                        { _corrCab.Livres++; return true; }  // descartado -> proximo d
                    }
                    else if (ch < melhorChoques)
                    { melhorChoques = ch; melhorD = d; }
                }
            // (C) 05.3.1 - parcial so conta se de fato moveu (TentarMoverCabecaTubo pode desfazer)
            if (melhorChoques < atual
                && TentarMoverCabecaTubo(t, i, melhorD, du, dv, melhorChoques, infl, mover, remedir))
            { _corrCab.Parciais++; return true; }
            // No free offset and no offset that reduced clashes was applied.
            return false;
        }

        // 05.3.2 - uma unica medicao por tentativa; o movimento e desfeito se os choques passarem do alvo.
        private bool TentarMoverCabecaTubo(List<TagCorrNegoTubo> t, int i, double d, double du, double dv, int alvo, double infl,
            Func<int, double, double, bool, bool> mover, Func<int, double[]> remedir)
        {
            // Applies one offset to tag i, keeping the in-memory drawing in step with Revit; only
            // a kept move changes the tag's state.
            TagCorrNegoTubo x = t[i];
            // The true flag asks the mover to regenerate the document, so the re-measurement below
            // sees the new position.
            if (!mover(i, du * d, dv * d, true))
                return false;
            double[] med = remedir(i); // unica re-medicao: serve ao criterio e a relocalizacao
            // Prefers the drawing from the real measurement; if none can be built, it uses the
            // predicted shifted drawing.
            var depois = DesenhoDoMedidoTubo(x, med) ?? DeslocarDesenhoTubo(x.Des, du * d, dv * d, x, x.Des.comLeader);
            // If the real result has more clashes than the target, the tag is moved back by the
            // opposite offset, without regeneration, and its state is left as before.
            if (ChoquesDaTagCabecaTubo(t, i, depois, infl) > alvo)
            {
                mover(i, -du * d, -dv * d, false);
                _corrPrevisaoErrada++;
                return false;
            }
            // The rectangle and head are only overwritten when the measurement has them, so a
            // short or null measurement keeps the older values.
            if (med != null && med.Length >= 4)
            {
                x.UMin = med[0]; x.VMin = med[1]; x.UMax = med[2]; x.VMax = med[3];
            }
            if (med != null && med.Length >= 6)
            {
                x.HeadU = med[4]; x.HeadV = med[5]; x.TemCabeca = true;
            }
            x.Des = depois;
            x.Movida = true;
            // AoLongo grows by the applied offset so later slides respect the reach from the entry
            // position.
            x.AoLongo += d;
            _corrMovidas++;
            return true;
        }

        /// <summary>Fase 4 (05.2.35): corrige o choque pela cabeca. Monta o desenho das tags inseridas (mais as fixas) e desliza cada tag
        /// em choque ao longo da direcao do tubo, onde houver vaga.</summary>
        private void CorrigirChoquePelaCabecaTubo(List<(Plano p, ElementId id)> inseridas)
        {
            // Runs the whole phase and writes its summary log, even when no correction is
            // attempted.
            var crono = RelogioMotor.StartNew();
            var ids = new List<ElementId>();
            // ids is filled in step with t, so ids[i] is the Revit element of t[i], which the
            // delegates below rely on.
            List<TagCorrNegoTubo> t = MontarDesenhoCabecaTubo(inseridas, ids);
            // The total is taken before the manual tags are added, so it counts only inserted tags
            // that have a rectangle.
            _corrTotal = t.Count;
            LogNaoConfirmadasCabecaTubo(t);
            // 05.3.1 - as TAGS MANUAIS (Fixa) entram no desenho
            AcrescentarFixasCabecaTubo(t, ids);
            // Pairs counted with the fixed tags before any slide; the same value is stored as
            // after until the end of the phase.
            int linhaAntes = ParesComFixasCabecaTubo(t); // base para o delta final
            RegistrarParesComFixasTubo(linhaAntes, linhaAntes);

            int ccA, llA, lcA, soA;
            bool h0 = ContarParesCabecaTubo(t, out ccA, out llA, out lcA, out soA) > 0;
            // Correction runs only with at least two tags, the switch on, and at least one
            // clashing pair.
            if (t.Count >= 2 && CORRIGIR_CHOQUE_TUBO && h0)
            {
                double passo = MmP(CORRIGIR_PASSO_MM_TUBO);
                double alcance = MmP(CORRIGIR_ALCANCE_MM_TUBO);
                using (var tr = new Transaction(_doc, "RaltaTix - Corrigir choque de tags"))
                {
                    tr.Start();
                    try
                    {
                        // The mover moves the tag by its element id and regenerates when asked,
                        // ignoring regeneration errors. The remeasure delegate reads the real
                        // rectangle and head of the same element.
                        NucleoCorrecaoCabecaTubo(t, passo, alcance, CORRIGIR_RODADAS_TUBO,
                            (i, dU, dV, regen) => { if (!MoverCabecaTag(ids[i], dU, dV)) return false; if (regen) { try { _doc.Regenerate(); } catch { } } return true; },
                            i => MedirDesenhoDaTagTubo(ids[i]));
                        // The commit is reached only if the core finished without throwing, so all
                        // moves are kept or all are rolled back.
                        tr.Commit();
                    }
                    catch (Exception ex)
                    {
                        // (A) 05.3.1 - falhou: a transacao e desfeita e as tags voltam ao desenho de entrada.
                        if (tr.GetStatus() == TransactionStatus.Started) tr.RollBack();
                        // The failure text is shown in the summary log with a note that the tags
                        // stayed as inserted.
                        _corrNegFalha = ex.GetType().Name + ": " + ex.Message;
                        // Drawings go back to their entry state so the after-counts below describe
                        // what the document holds after rollback.
                        foreach (var x in t) { x.Des = x.DesEntrada; x.Movida = false; }
                        int zzCc, zzLl, zzLc, zzSo;
                        _corrParesDepois = ContarParesCabecaTubo(t, out zzCc, out zzLl, out zzLc, out zzSo);
                        _corrCab.CcDepois = zzCc; _corrCab.LlDepois = zzLl; _corrCab.LcDepois = zzLc; _corrCab.EnvSoDepois = zzSo;
                    }
                }
            }
            else
            {
                int zzCc, zzLl, zzLc, zzSo;
                // Without correction, before and after are the same count of the unchanged
                // drawings.
                _corrParesAntes = _corrParesDepois = ContarParesCabecaTubo(t, out zzCc, out zzLl, out zzLc, out zzSo);
                _corrCab.CcAntes = _corrCab.CcDepois = zzCc; _corrCab.LlAntes = _corrCab.LlDepois = zzLl; _corrCab.LcAntes = _corrCab.LcDepois = zzLc; _corrCab.EnvSoAntes = _corrCab.EnvSoDepois = zzSo;
            }

            // The second count uses the drawings as they stand now, after correction or rollback.
            RegistrarParesComFixasTubo(linhaAntes, ParesComFixasCabecaTubo(t)); // ja com os Des pos-correcao
            // The result kept for later use leaves out the fixed manual tags.
            var final = new List<TagCorrNegoTubo>(t.Count);
            foreach (var x in t)
                if (!x.Fixa)
                    final.Add(x);
            _corrCabFinal = final;
            _corrNegMs = crono.ElapsedMilliseconds;
            LogCorrecaoCabecaTubo();
        }

        /// <summary>
        /// Tags with no readable rectangle are dropped before being added to either list, so t and
        /// ids keep the same indices.
        /// </summary>
        private List<TagCorrNegoTubo> MontarDesenhoCabecaTubo(List<(Plano p, ElementId id)> inseridas, List<ElementId> ids)
        {
            var t = new List<TagCorrNegoTubo>();
            if (inseridas == null)
                return t;
            foreach (var ins in inseridas)
            {
                double uMin, vMin, uMax, vMax;
                if (!RetanguloRealDaTag(ins.id, out uMin, out vMin, out uMax, out vMax))
                {
                    _corrSemRet++;
                    continue;
                }
                PossibilidadeTagTubo poss = null;
                // Without a plan there is no possibility lookup, the direction falls back to the U
                // axis and the pipe id to -1.
                if (ins.p != null)
                    _possDoPlanoTubo.TryGetValue(ins.p, out poss);
                var x = new TagCorrNegoTubo
                {
                    UMin = uMin, VMin = vMin, UMax = uMax, VMax = vMax,
                    DuDir = ins.p != null ? ins.p.DuDir : 1, DvDir = ins.p != null ? ins.p.DvDir : 0,
                    Poss = poss, IdTubo = ins.p != null ? SafeId(ins.p.Pipe) : -1L
                };
                double hu, hv;
                bool lider;
                x.TemCabeca = LerCabecaDaTagTubo(ins.id, out hu, out hv, out lider);
                x.HeadU = hu; x.HeadV = hv;
                // The leader flag comes from the real tag when its head could be read, otherwise
                // from the possibility, otherwise from the plan.
                x.LeaderDesenho = x.TemCabeca ? lider : poss != null ? poss.comLeader : ins.p != null && TemLeader(ins.p);
                if (ins.p != null)
                {
                    double offU, offV;
                    OffsetCabecaGirado(ins.p, out offU, out offV);
                    // Head position expected by the plan: the plan's tag point minus the rotated
                    // head offset.
                    x.HeadPlanU = ins.p.UTag - offU;
                    x.HeadPlanV = ins.p.VTag - offV;
                }
                SegmentoDoTuboNoUv(ins.p, x);
                // With no possibility, a base drawing is built from the plan, or from the real
                // rectangle when there is no plan.
                x.Base = poss ?? BaseDoPlanoTubo(ins.p, x);
                t.Add(x);
                if (ids != null)
                    ids.Add(ins.id);
            }
            // Final preparation of the drawings runs once, after every tag is in the list.
            PrepararDesenhoCabecaTubo(t);
            return t;
        }

        /// <summary>
        /// Returns false if the element is not an IndependentTag or anything throws; u and v are
        /// then 0.
        /// </summary>
        private bool LerCabecaDaTagTubo(ElementId id, out double u, out double v, out bool temLeader)
        {
            u = v = 0;
            temLeader = false;
            try
            {
                var tag = _doc.GetElement(id) as IndependentTag;
                if (tag == null)
                    return false;
                // A failure reading HasLeader leaves it false but still returns the head position.
                try { temLeader = tag.HasLeader; } catch { }
                UvDePt(tag.TagHeadPosition, out u, out v);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The array length tells callers what was read: null with no rectangle, 4 values with
        /// rectangle only, 6 values with the head UV appended.
        /// </summary>
        private double[] MedirDesenhoDaTagTubo(ElementId id)
        {
            double uMin, vMin, uMax, vMax;
            if (!RetanguloRealDaTag(id, out uMin, out vMin, out uMax, out vMax))
                return null;
            double hu, hv;
            bool lider;
            if (!LerCabecaDaTagTubo(id, out hu, out hv, out lider))
                return new[] { uMin, vMin, uMax, vMax };
            return new[] { uMin, vMin, uMax, vMax, hu, hv };
        }

        private void SegmentoDoTuboNoUv(Plano p, TagCorrNegoTubo x)
        {
            try
            {
                double[] seg;
                // The visible segment cached for the pipe is preferred over its full location
                // curve.
                if (p != null && p.Pipe != null && _trechoVisivelTubo != null
                    && _trechoVisivelTubo.TryGetValue(ElementIdCompat.ValorId(p.Pipe.Id), out seg) && seg != null && seg.Length >= 4)
                { x.SegU0 = seg[0]; x.SegV0 = seg[1]; x.SegU1 = seg[2]; x.SegV1 = seg[3]; x.TemSegmento = true; return; }
                // Falls back to the pipe curve's two endpoints projected to UV; without a curve,
                // TemSegmento stays as it was.
                LocationCurve lc = p != null && p.Pipe != null ? p.Pipe.Location as LocationCurve : null;
                if (lc == null || lc.Curve == null)
                    return;
                UvDePt(lc.Curve.GetEndPoint(0), out x.SegU0, out x.SegV0);
                UvDePt(lc.Curve.GetEndPoint(1), out x.SegU1, out x.SegV1);
                x.TemSegmento = true;
            }
            catch { x.TemSegmento = false; }
        }

        /// <summary>
        /// Builds the base drawing a tag is compared and slid against.
        /// </summary>
        private PossibilidadeTagTubo BaseDoPlanoTubo(Plano p, TagCorrNegoTubo x)
        {
            // Without a plan the base is the real rectangle itself, axis-aligned (cosT 1, sinT 0)
            // and without a leader.
            if (p == null)
            {
                x.LeaderDesenho = false;
                var semPlano = new PossibilidadeTagTubo
                {
                    u = (x.UMin + x.UMax) * 0.5, v = (x.VMin + x.VMax) * 0.5, cosT = 1, sinT = 0,
                    meiaLen = (x.UMax - x.UMin) * 0.5, meiaAlt = (x.VMax - x.VMin) * 0.5,
                    w = x.UMax - x.UMin, h = x.VMax - x.VMin, altura = "?", fase = 1
                };
                EnvelopeDoDesenhoTubo(semPlano);
                return semPlano;
            }
            double cosT, sinT;
            // The rotation is taken from the pipe direction made readable, and the size from the
            // planned tag width and height.
            DirLegivelTubo(p.DuDir, p.DvDir, out cosT, out sinT);
            var b = new PossibilidadeTagTubo
            {
                u = p.UTag, v = p.VTag, cosT = cosT, sinT = sinT,
                meiaLen = p.TagW * 0.5, meiaAlt = p.TagH * 0.5,
                w = p.TagW, h = p.TagH, offU = p.HeadOffU, offV = p.HeadOffV,
                aabbHU = p.AabbHalfU, aabbHV = p.AabbHalfV, altura = "?",
                fase = x.LeaderDesenho ? 2 : 1
            };
            // Phase 2 and a leader line only when the tag is drawn with a leader.
            if (x.LeaderDesenho)
                b.comLeader = LinhaDoDesenhoTubo(b, x);
            EnvelopeDoDesenhoTubo(b);
            return b;
        }

        /// <summary>
        /// Logs why tags not confirmed against the plan are judged by their drawing; any exception
        /// is swallowed so logging never stops the correction.
        /// </summary>
        private void LogNaoConfirmadasCabecaTubo(List<TagCorrNegoTubo> t)
        {
            try
            {
                foreach (var x in t)
                {
                    if (x.Confirmada || x.Base == null)
                        continue;
                    // With the switch on, measured tags without a possibility whose divergence is
                    // within the confirmation tolerance are not logged.
                    if (_corrPelaCabecaSemNegoTubo && x.Poss == null && x.Medida && x.DivMm <= CORR_CONFIRMA_MM_TUBO)
                        continue;
                    // At most 15 such lines are printed, counted on the shared telemetry.
                    if (_corrCab.Impressas >= 15)
                        break;
                    _corrCab.Impressas++;
                    string como = x.LeaderDesenho ? "cabeca LIDA x a do ET.07" : "centro do retangulo real x o planejado";
                    // The reason is the first that holds: no possibility, head not read, leader
                    // drawn differently from plan, or out of tolerance.
                    string demais = x.Poss == null ? "SEM possibilidade (geometria do Plano)"
                        : !x.Medida ? "cabeca NAO lida"
                        : x.LeaderDesenho != x.Base.comLeader ? "leader desenhado " + (x.LeaderDesenho ? "SIM" : "NAO") + " x plano " + (x.Base.comLeader ? "SIM" : "NAO")
                        : "fora da tolerancia";
                    LogTubo(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "  [TUBO-CORRIGE] tubo {0}: desenho != plano ({1}) - {2}: {3:0.00} mm (ao longo {4:+0.00;-0.00;0.00} mm, perpendicular {5:+0.00;-0.00;0.00} mm; tolerancia {6:0.##} mm; {7}) -> julgada pelo DESENHO (texto x texto + linha separada)",
                        x.IdTubo, x.Poss != null ? x.Poss.Rotulo : "sem possibilidade",
                        como, x.DivMm, x.DivAoLongoMm, x.DivPerpMm, CORR_CONFIRMA_MM_TUBO, demais));
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes a single summary line for the phase; exceptions are swallowed.
        /// </summary>
        private void LogCorrecaoCabecaTubo()
        {
            try
            {
                var tel = _corrCab;
                // Placeholders 40 to 44 come after the others in the argument list, so new fields
                // must be appended at the end. The suffixes flag a run that did not reduce the
                // pair count and a rolled-back failure.
                LogTubo(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "  [TUBO-CORRIGE] PELA CABECA (05.2.35, D-127) ligado={0} passo={1:0.#}mm alcance={2:0.#}mm (da posicao de entrada) rodadas={3} | tags={4} (sem retangulo {5}) | " +
                    "negociadas {6}, CONFIRMADAS {7} ANTES do deslize (desenho = plano <= {8:0.##} mm): com leader {9} de {10} pela CABECA (TagHeadPosition lida x a do ET.07, o leader NAO e tocado), " +
                    "sem leader {11} de {12} pelo CENTRO do retangulo real; sem medida {13}; leader desenhado != plano {14} (linha nao modelada {40}); sem possibilidade {15} | {43} | com leader fora da tolerancia: {41} pela PERPENDICULAR, {42} ao LONGO do tubo (o deslize so anda ao longo) | " +
                    "maior divergencia: cabeca {16:0.00} mm (ao longo {17:0.00}, perpendicular {18:0.00}), centro {19:0.00} mm | o texto = w x h do PLANO girado " +
                    "(sem leader o retangulo real difere ate {20:0.00} mm na meia-medida; com leader so o Revit prova) | " +
                    "pares em choque no DESENHO (texto x texto + linha separada): {21} (texto x texto {22}, linha x linha {23}, linha x texto {24}) + {25} so da caixa real com a linha (NAO mexe) | movidas={26} " +
                    "(livres {27}, parciais {28}; confirmadas movidas {29}) sem-vaga={30} " +
                    "previsao-errada={31} | pares em choque: {21} -> {32} (texto x texto {33}, linha x linha {34}, linha x texto {35}; +{36} so da caixa) | {37} ms{38}{39}{44}",
                    CORRIGIR_CHOQUE_TUBO, CORRIGIR_PASSO_MM_TUBO, CORRIGIR_ALCANCE_MM_TUBO, CORRIGIR_RODADAS_TUBO,
                    _corrTotal, _corrSemRet, tel.Negociadas, tel.Confirmadas, CORR_CONFIRMA_MM_TUBO,
                    tel.LeaderConfirmadas, tel.ComLeader, tel.SemLeaderConfirmadas, tel.SemLeader, tel.SemMedida, tel.LeaderDiverge, tel.SemPlano,
                    tel.DivCabecaMax, tel.DivAoLongoMax, tel.DivPerpMax, tel.DivCentroMax, tel.MeiaMedidaMax,
                    _corrParesAntes, tel.CcAntes, tel.LlAntes, tel.LcAntes, tel.EnvSoAntes,
                    _corrMovidas, tel.Livres, tel.Parciais, tel.ConfirmadasMovidas, _corrSemVaga,
                    _corrPrevisaoErrada, _corrParesDepois, tel.CcDepois, tel.LlDepois, tel.LcDepois, tel.EnvSoDepois, _corrNegMs,
                    (_corrParesDepois >= _corrParesAntes && _corrParesAntes > 0) ? "   <- ATENCAO: rodou e NAO reduziu" : "",
                    _corrNegFalha != null ? "   <- FALHOU (" + _corrNegFalha + "): transacao desfeita, as tags ficaram como inseridas" : "",
                    tel.LinhaNaoModelada, tel.ForaPerp, tel.ForaAoLongo, TrechoCabecaCreateTubo(), TrechoCorrecaoSemNegociacaoTubo()));
            }
            catch { }
        }
    }
}
