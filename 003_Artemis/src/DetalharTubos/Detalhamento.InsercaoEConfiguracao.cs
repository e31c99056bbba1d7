/*
 * Places one Revit tag per pipe plan in the active view and configures the pipe tagging engine
 * that produces those plans. InserirTagsCorpo creates the tags in a single transaction, either
 * fixing each tag right after it is created or deferring the fine correction to a second phase
 * that runs after one shared regenerate. Geometry moves between model XYZ and a view-plane (u, v)
 * through _right and _up, using UvDePt, PtDeUv and BbParaUv. DesenharGruposParalelos outlines
 * groups of nearly parallel pipes with detail lines. CarregarFlagsDoMotorTubos sets the fields
 * that OrdemDeAlturas and PosDaVariante later read.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Returns a (plan, tag id) pair for each tag that was created. A plan whose tag Revit
        /// refuses is counted in _tuboInsercaoFalhou and left out of the result, so the result can
        /// be shorter than planos.
        /// </summary>
        private List<(Plano, ElementId)> InserirTagsCorpo(List<Plano> planos)
        {
            var criadas = new List<(Plano, ElementId)>();
            // The D191 and D217 tallies are reset before the empty check, so the early return also
            // logs summaries that start from a reset.
            ZerarD191Tubo();
            ZerarD217Tubo();
            if (planos.Count == 0) { LogResumoD191Tubo(); LogResumoD217Tubo(); return criadas; }
            // Creation, both correction phases and the head reassignment share one transaction,
            // and the commit comes only after ReatribuirCabecasAposCreateTubo.
            using (var t = new Transaction(_doc, "RaltaTix - Taguear Tubos"))
            {
                t.Start();

                var cabecasCT = new List<CabecaCreateTubo>();
                // Defaults to true. When true, the fine correction of tags without a leader waits
                // for phase 2. When false, the document is regenerated after every Create and the
                // correction runs inline, one regenerate per tag.
                bool faseLeaderBVerdade = Artemis.BackEnd.Detalhamento.CfgLeitura.LerBoolCfg("tubo_insercao_em_fases", true);
                var createComLeader = new List<(Plano, IndependentTag)>();

                foreach (var p in planos)
                {
                    try
                    {
                        var r = new Reference(p.Pipe);
                        // Compensa o offset da cabeça antes do Create: a âncora da
                        // inserção é o ponto do plano descontado desse offset.
                        OffsetCabecaGirado(p, out double ofsU, out double ofsV);
                        // The anchor is the plan point minus the rotated head offset. For example,
                        // UTag 10 and ofsU 0.5 give uIns 9.5.
                        double uIns = p.UTag - ofsU, vIns = p.VTag - ofsV;
                        XYZ pCab = PtDeUv(uIns, vIns, p.RefPt);
                        bool temL = TemLeader(p);
                        IndependentTag ut = IndependentTag.Create(_doc, p.Sym.Id, _view.Id, r, temL, TagOrientation.AnyModelDirection, pCab);
                        // IndependentTag.Create can return null. That is counted as a failure and
                        // the plan is skipped.
                        if (ut == null) { _tuboInsercaoFalhou++; continue; }
                        criadas.Add((p, ut.Id));
                        try { Artemis.BackEnd.Detalhamento.BatchMetrics.RegistrarTag("Tubos", ut); } catch { }
                        // In single-phase mode this regenerate makes the new tag's bounding box
                        // current before DeltaFinoTubo reads it.
                        if (!faseLeaderBVerdade) _doc.Regenerate();
                        // Only tags with a leader record their head for the later reassignment.
                        // They also skip the fine delta and the rigid-head correction in both
                        // modes.
                        if (temL) cabecasCT.Add(NovaCabecaCreateTubo(p, ut, pCab, uIns, vIns));

                        if (!temL) RegistrarTagSemLeaderD191Tubo(p, ut);

                        if (!temL) RegistrarOffsetD217Tubo(p);

                        if (!temL && faseLeaderBVerdade)
                        {
                            createComLeader.Add((p, ut));
                        }
                        else if (!temL)
                        {
                            // Sem leader e inserção em fase única: o delta fino bbox-TAG
                            // é aplicado logo após o Create.
                            try
                            {
                                var delta = DeltaFinoTubo(p, ut);
                                if (delta != null)
                                    ElementTransformUtils.MoveElement(_doc, ut.Id, delta);
                            }
                            catch { }
                        }
                        // In single-phase mode the rigid-head correction runs after the fine move
                        // has been applied.
                        if (!temL && !faseLeaderBVerdade)
                            CorrigirPelaCabecaRigidaTubo(p, ut);
                    }
                    catch { _tuboInsercaoFalhou++; /* Uma etiqueta que o Revit recusar não derruba o resto. */ }
                }

                if (faseLeaderBVerdade && createComLeader.Count > 0)
                {
                    // Fase 2: regen uma vez para atualizar geometria/numeração. Só aí
                    // calcula o delta fino de cada etiqueta e as move.
                    try { _doc.Regenerate(); } catch { }
                    // All deltas are computed before any tag is moved, so every bounding box is
                    // read from the same regenerated state.
                    var movimentos = new List<(ElementId Id, XYZ Delta)>();
                    foreach (var (plano, tag) in createComLeader)
                    {
                        try
                        {
                            var delta = DeltaFinoTubo(plano, tag);
                            if (delta != null)
                                movimentos.Add((tag.Id, delta));
                        }
                        catch { }
                    }
                    foreach (var (id, delta) in movimentos)
                    {
                        try { ElementTransformUtils.MoveElement(_doc, id, delta); }
                        catch { }
                    }
                    // The rigid-head correction runs after every move, without another regenerate.
                    foreach (var (plano, tag) in createComLeader)
                    {
                        try { CorrigirPelaCabecaRigidaTubo(plano, tag); }
                        catch { }
                    }
                }

                ReatribuirCabecasAposCreateTubo(cabecasCT);
                t.Commit();
            }
            // The summaries are logged after the transaction has committed.
            LogResumoCabecaCreateTubo();
            LogResumoD191Tubo();
            LogResumoD217Tubo();
            return criadas;
        }

        /// <summary>
        /// Delta fino cabecaTag bbox-TAG & casco shrunk (D106). Recoloca a bbox
        /// REAL da etiqueta dentro do shrunk do CabecaT, sem encolher os motores.
        /// </summary>
        private XYZ DeltaFinoTubo(Plano p, IndependentTag tag)
        {
            // Projects the tag's bounding box in the view to (u, v) and takes its center, which
            // CentroSemOEixoD191Tubo may adjust in place. The returned model vector moves that
            // center onto (UTag, VTag). No bounding box, or a delta within 1e-9, returns null and
            // nothing is moved.
            var cbb = tag.get_BoundingBox(_view);
            var trio = BbParaUv(cbb);
            if (trio == null) { return null; }
            double uc = (trio.Value.uMin + trio.Value.uMax) / 2.0;
            double vc = (trio.Value.vMin + trio.Value.vMax) / 2.0;
            // D108: centro da geometria LOCAL passa a ser o centro visual do casco,
            // sem desencaixar o solveLeader/refinarEntre — o delta fino recebe os
            // limites do casco injetado (CascoU/V) para recolocar, na tela, o
            // centro da geometria visível no mesmo ponto da baseline.
            CentroSemOEixoD191Tubo(p, trio.Value.uMin, trio.Value.vMin, trio.Value.uMax, trio.Value.vMax, ref uc, ref vc, out double folgaLado);
            // For example, UTag 5 with a center u of 4.2 gives deltaU 0.8.
            double deltaU = p.UTag - uc;
            double deltaV = p.VTag - vc;
            if (Math.Abs(deltaU) <= 1e-9 && Math.Abs(deltaV) <= 1e-9) return null; // nada a mover
            // Turns the (u, v) delta back into a model vector along the view's right and up axes.
            return new XYZ(_right.X * deltaU + _up.X * deltaV,
                           _right.Y * deltaU + _up.Y * deltaV,
                           _right.Z * deltaU + _up.Z * deltaV);
        }

        private void DesenharObstaculosDebug()
        {
        }
        /// <summary>
        /// Draws the closed outline p1→p2→p3→p4→p1 as four detail curves and needs an open
        /// transaction. Each edge has its own try, so an edge that Line.CreateBound rejects (for
        /// example, too short) drops only that edge.
        /// </summary>
        private void DrawQuad(XYZ p1, XYZ p2, XYZ p3, XYZ p4)
        {
            try { _doc.Create.NewDetailCurve(_view, Line.CreateBound(p1, p2)); } catch { }
            try { _doc.Create.NewDetailCurve(_view, Line.CreateBound(p2, p3)); } catch { }
            try { _doc.Create.NewDetailCurve(_view, Line.CreateBound(p3, p4)); } catch { }
            try { _doc.Create.NewDetailCurve(_view, Line.CreateBound(p4, p1)); } catch { }
        }

        private void DesenharRetanguloDebug(Plano p)
        {
            try
            {
                // The rectangle runs along the plan's (DuDir, DvDir), normalized. A zero direction
                // falls back to the u axis.
                double d1 = p.DuDir, d2 = p.DvDir;
                double nrm = Math.Sqrt(d1 * d1 + d2 * d2);
                if (nrm < 1e-9) { d1 = 1.0; d2 = 0.0; } else { d1 /= nrm; d2 /= nrm; }
                // (d3, d4) is the direction rotated 90°. For example, (0.6, 0.8) gives (-0.8,
                // 0.6).
                double d3 = -d2, d4 = d1;
                double hx = p.TagW / 2, hy = p.TagH / 2;
                // The corners are the tag center offset by ±half width along the direction and
                // ±half height across it, in the order (-,-), (+,-), (+,+), (-,+).
                double c1 = p.UTag - d1 * hx - d3 * hy, c2 = p.VTag - d2 * hx - d4 * hy;
                double c3 = p.UTag + d1 * hx - d3 * hy, c4 = p.VTag + d2 * hx - d4 * hy;
                double c5 = p.UTag + d1 * hx + d3 * hy, c6 = p.VTag + d2 * hx + d4 * hy;
                double c7 = p.UTag - d1 * hx + d3 * hy, c8 = p.VTag - d2 * hx + d4 * hy;
                var q1 = PtDeUv(c1, c2, p.RefPt);
                var q2 = PtDeUv(c3, c4, p.RefPt);
                var q3 = PtDeUv(c5, c6, p.RefPt);
                var q4 = PtDeUv(c7, c8, p.RefPt);
                DrawQuad(q1, q2, q3, q4);
            }
            catch { }
        }

        /// <summary>
        /// Projects every pipe to the view plane and groups pipes whose angles differ by less than
        /// 5°. Each group is then split by its perpendicular offset into subclusters. Runs of at
        /// least three close subclusters become one rectangle drawn around the pipes.
        /// </summary>
        private void DesenharGruposParalelos()
        {
            // Ids dos tipos de etiqueta, calculados UMA vez antes do loop dos pipes.
            var comprIds = new HashSet<long>(_symsMaiorComInc
                .Where(s => s?.Sym != null)
                .Select(s => ElementIdCompat.ValorId(s.Sym.Id)));
            var pipes = new List<PipeProj>();
            foreach (var pipe in ColetarTubos())
            {
                // Pipes without a location curve, and pipes whose projected length is shorter than
                // MIN_LEN_TELA_MM of paper, are left out.
                if (!(pipe.Location is LocationCurve lc)) continue;
                var s = lc.Curve.GetEndPoint(0);
                var e = lc.Curve.GetEndPoint(1);
                UvDePt(s, out double u0, out double v0);
                UvDePt(e, out double u1, out double v1);
                double du = u1 - u0, dv = v1 - v0;
                double len = Math.Sqrt(du * du + dv * dv);
                if (len < MmP(MIN_LEN_TELA_MM)) continue;
                double duN = du / len, dvN = dv / len;
                // Flips the direction so duN ≥ 0, or dvN ≥ 0 when duN is about zero.
                // Opposite-drawn pipes then share one angle in (-π/2, π/2]. For example, (-1, 0)
                // becomes (1, 0).
                if (duN < -1e-9 || (Math.Abs(duN) < 1e-9 && dvN < 0)) { duN = -duN; dvN = -dvN; }
                double ang = Math.Atan2(dvN, duN);
                // Thresh is the smallest measured tag dimension that applies to this pipe and sets
                // the spacing tolerances below.
                double minDim = ObterMinDimPorPipe(pipe, comprIds);
                pipes.Add(new PipeProj
                {
                    U0 = u0, V0 = v0, U1 = u1, V1 = v1, MidU = (u0 + u1) / 2, MidV = (v0 + v1) / 2,
                    DuN = duN, DvN = dvN, Ang = ang, Thresh = minDim
                });
            }
            if (pipes.Count < 3) return;
            int n = pipes.Count;
            var jaAgrupados = new bool[n];
            var grupos = new List<List<int>>();
            for (int i = 0; i < n; i++)
            {
                if (jaAgrupados[i]) continue;
                var cand = new List<int> { i };
                for (int j = i + 1; j < n; j++)
                {
                    if (jaAgrupados[j]) continue;
                    // The angle difference is folded across 180°, so -89° and 89° count as 2°
                    // apart.
                    double tdd = Math.Abs(pipes[i].Ang - pipes[j].Ang);
                    if (tdd > Math.PI / 2) tdd = Math.PI - tdd;
                    // Candidates are compared only with pipe i, not with one another. Every
                    // candidate is marked as grouped, even when the candidate set is dropped
                    // afterwards.
                    if (tdd < (5.0 * Math.PI / 180.0))
                        cand.Add(j);
                }
                foreach (int c in cand) jaAgrupados[c] = true;
                if (cand.Count < 3) continue;
                double refDuN = pipes[i].DuN, refDvN = pipes[i].DvN;
                // (storU, storV) is the reference direction turned 90°, so Perp is each midpoint's
                // offset across the pipes.
                double storU = -refDvN, storV = refDuN;
                var ordenados = cand
                    .Select(k => new { K = k, Perp = pipes[k].MidU * storU + pipes[k].MidV * storV })
                    .OrderBy(x => x.Perp).ToList();
                // With the pipes sorted by Perp, a pipe joins the current subcluster while its
                // offset from the subcluster's first pipe is under the smaller thickness divided
                // by FLUXO_VIRTUAL_MM. Otherwise it starts a new subcluster. MinSpacing stores the
                // smallest Thresh of the subcluster.
                var subs = new List<(List<int> Pipes, double Min, double MinSpacing)>();
                var subAtual = new List<int> { ordenados[0].K };
                double minAtual = ordenados[0].Perp;
                double threshAtual = pipes[ordenados[0].K].Thresh;
                for (int k = 1; k < ordenados.Count; k++)
                {
                    double threshK = pipes[ordenados[k].K].Thresh;
                    // Fluxo virtual: spacing mínimo entre pipes do grupo = a menor
                    // espessura entre eles dividida por FLUXO_VIRTUAL_MM.
                    double spacingMin = Math.Min(threshAtual, threshK) / FLUXO_VIRTUAL_MM;
                    if (Math.Abs(ordenados[k].Perp - minAtual) < spacingMin)
                    {
                        subAtual.Add(ordenados[k].K);
                        if (threshK < threshAtual) threshAtual = threshK;
                    }
                    else { subs.Add((subAtual, minAtual, threshAtual)); subAtual = new List<int> { ordenados[k].K }; minAtual = ordenados[k].Perp; threshAtual = threshK; }
                }
                subs.Add((subAtual, minAtual, threshAtual));
                // A group needs at least three subclusters before merging is tried.
                if (subs.Count < 3) continue;
                var merged = new List<int>(subs[0].Pipes);
                int mergedCount = 1;
                double mMin = subs[0].Min;
                double mThresh = subs[0].MinSpacing;
                for (int k = 1; k < subs.Count; k++)
                {
                    // The gap is measured between the starts of consecutive subclusters, and mMin
                    // advances on every step. For example, starts at 0, 0.01 and 0.02 with
                    // tolerance 0.015 all merge, mergedCount reaches 3, and the group is kept.
                    double gap = subs[k].Min - mMin;
                    // Fluxo virtual: tolerância entre subclusters = a menor espessura entre os
                    // dois subclusters.
                    double tolerancia = Math.Min(mThresh, subs[k].MinSpacing);
                    if (gap < tolerancia) { merged.AddRange(subs[k].Pipes); mergedCount++; }
                    else
                    {
                        if (mergedCount >= 3) grupos.Add(merged);
                        merged = new List<int>(subs[k].Pipes); mergedCount = 1;
                    }
                    mMin = subs[k].Min; mThresh = subs[k].MinSpacing;
                }
                if (mergedCount >= 3) grupos.Add(merged);
            }
            if (grupos.Count == 0) return;
            XYZ pivot;
            // PtDeUv keeps the pivot's depth along the view normal, so the crop box origin sets
            // the plane of the drawn rectangles. The model origin is used if the crop box cannot
            // be read.
            try { pivot = _view.CropBox.Transform.OfPoint(new XYZ(0, 0, 0)); } catch { pivot = new XYZ(0, 0, 0); }
            using (var td = new Transaction(_doc, "RaltaTix - Grupos Paralelos"))
            {
                td.Start();
                foreach (var grupo in grupos)
                {
                    try
                    {
                        // The rectangle is aligned with the group's first pipe.
                        double duN = pipes[grupo[0]].DuN, dvN = pipes[grupo[0]].DvN;
                        double storU = -dvN, storV = duN;
                        double el0 = 0, el1 = 0, minPh = double.MaxValue, maxPh = double.MinValue;
                        double minCompr = double.MaxValue;
                        double refDuN = duN, refDvN = dvN, refStorU = storU, refStorV = storV;
                        foreach (int idx in grupo)
                        {
                            var pp = pipes[idx];
                            double comp0 = pp.U0 * refDuN + pp.V0 * refDvN, comp1 = pp.U1 * refDuN + pp.V1 * refDvN;
                            double larg = Math.Abs(comp1 - comp0);
                            // The length along the pipes comes from the shortest pipe in the
                            // group. The width comes from the lowest and highest midpoint offsets.
                            if (larg < minCompr) { minCompr = larg; el0 = Math.Min(comp0, comp1); el1 = Math.Max(comp0, comp1); }
                            double perp = pp.MidU * refStorU + pp.MidV * refStorV;
                            if (perp < minPh) minPh = perp;
                            if (perp > maxPh) maxPh = perp;
                        }
                        // Folga do limite pela menor espessura do grupo inteiro
                        double menorThresh = double.MaxValue;
                        foreach (int idx in grupo) if (pipes[idx].Thresh < menorThresh) menorThresh = pipes[idx].Thresh;
                        // Each side of the width is padded by half the smallest Thresh in the
                        // group.
                        double pad = menorThresh / 2.0;
                        minPh -= pad; maxPh += pad;
                        // Converts (along, across) back to (u, v) through u = along·duN +
                        // across·storU, and the matching expression for v.
                        double c1u = el0 * duN + minPh * storU, c1v = el0 * dvN + minPh * storV;
                        double c2u = el1 * duN + minPh * storU, c2v = el1 * dvN + minPh * storV;
                        double c3u = el1 * duN + maxPh * storU, c3v = el1 * dvN + maxPh * storV;
                        double c4u = el0 * duN + maxPh * storU, c4v = el0 * dvN + maxPh * storV;
                        var p1 = PtDeUv(c1u, c1v, pivot); var p2 = PtDeUv(c2u, c2v, pivot);
                        var p3 = PtDeUv(c3u, c3v, pivot); var p4 = PtDeUv(c4u, c4v, pivot);
                        DrawQuad(p1, p2, p3, p4);
                    }
                    catch { }
                }
                td.Commit();
            }
        }

        /// <summary>
        /// Returns the smallest positive min(Item1, Item2) among the cached measurements of the
        /// comprIds types, looked up by the pipe's measurement kind. For example, (0.05, 0.02) and
        /// (0.03, 0.04) give 0.02. Non-positive values are ignored.
        /// </summary>
        private double ObterMinDimPorPipe(Element pipe, HashSet<long> comprIds)
        {
            double minDim = double.MaxValue;
            foreach (long tipoComprimento in comprIds)
            {
                if (_cacheDimMedido.TryGetValue(tipoComprimento, out var inner)
                    && inner.TryGetValue(TipoDaMedidaDoParTubo(tipoComprimento, pipe), out var dim))
                {
                    double v = Math.Min(dim.Item1, dim.Item2);
                    if (v > 0 && v < minDim) minDim = v;
                }
            }
            if (minDim < double.MaxValue)
                return minDim;
            // Defensivo: se nenhum tipo de comprIds bate, varre o cache inteiro e
            // pega a menor dim entre todos os tipos medidos.
            foreach (var par in _cacheDimMedido)
            {
                if (par.Value.TryGetValue(TipoDaMedidaDoParTubo(par.Key, pipe), out var dim))
                {
                    double v = Math.Min(dim.Item1, dim.Item2);
                    if (v > 0 && v < minDim) minDim = v;
                }
            }
            // If neither pass finds a value, the fallback is 8 mm of paper.
            return minDim < double.MaxValue ? minDim : MmP(8);
        }

        /// <summary>
        /// The coordinates are dot products with _right and _up, measured from the model origin, so
        /// they are absolute and do not depend on any reference point.
        /// </summary>
        private void UvDePt(XYZ pt, out double u, out double v)
        {
            u = pt.X * _right.X + pt.Y * _right.Y + pt.Z * _right.Z;
            v = pt.X * _up.X + pt.Y * _up.Y + pt.Z * _up.Z;
        }

        /// <summary>
        /// Shifts refPt within the view plane until its (u, v) matches the target, leaving its
        /// depth along the view normal unchanged. For example, refPt at (2, 3) with target (5, 3)
        /// returns refPt + 3·_right.
        /// </summary>
        private XYZ PtDeUv(double uAlvo, double vAlvo, XYZ refPt)
        {
            UvDePt(refPt, out double u0, out double v0);
            double du = uAlvo - u0, dv = vAlvo - v0;
            return new XYZ(
                refPt.X + _right.X * du + _up.X * dv,
                refPt.Y + _right.Y * du + _up.Y * dv,
                refPt.Z + _right.Z * du + _up.Z * dv);
        }

        /// <summary>
        /// Projects all eight corners of Min/Max, so the (u, v) box encloses the projected corners
        /// whatever the orientation of _right and _up. A null box returns null.
        /// </summary>
        private (double uMin, double vMin, double uMax, double vMax)? BbParaUv(BoundingBoxXYZ bb)
        {
            if (bb == null) return null;
            double uMin = double.MaxValue, vMin = double.MaxValue, uMax = double.MinValue, vMax = double.MinValue;
            for (int dx = 0; dx < 2; dx++)
                for (int dy = 0; dy < 2; dy++)
                    for (int dz = 0; dz < 2; dz++)
                    {
                        double x = dx == 0 ? bb.Min.X : bb.Max.X;
                        double y = dy == 0 ? bb.Min.Y : bb.Max.Y;
                        double z = dz == 0 ? bb.Min.Z : bb.Max.Z;
                        UvDePt(new XYZ(x, y, z), out double u, out double v);
                        if (u < uMin) uMin = u;
                        if (u > uMax) uMax = u;
                        if (v < vMin) vMin = v;
                        if (v > vMax) vMax = v;
                    }
            return (uMin, vMin, uMax, vMax);
        }

        /// <summary>
        /// Paper millimetres times _escala give model millimetres, which are converted to internal
        /// units. For example, 8 mm at scale 50 is 400 mm, about 1.312 ft.
        /// </summary>
        private double MmP(double mmPapel) { return UnitUtils.ConvertToInternalUnits(mmPapel * _escala, UnitTypeId.Millimeters); }

        private void IniciarMotorTubos()
        {
            _swMotorTubos = Artemis.BackEnd.Detalhamento.RelogioMotor.StartNew();
            ResetNotaTubo();
        }

        /// <summary>
        /// The elapsed time is stored only if IniciarMotorTubos has started the stopwatch.
        /// </summary>
        private void FinalizarMotorTubos()
        {
            if (_swMotorTubos != null)
            {
                _swMotorTubos.Stop();
                _msMotorTubos = _swMotorTubos.ElapsedMilliseconds;
            }
        }

        /// <summary>
        /// Loads the engine's flags and numbers from configuration, clamping each number to a fixed
        /// range and logging progress between groups of settings, then resets the per-run counters.
        /// </summary>
        private void CarregarFlagsDoMotorTubos()
        {
            MOTOR_NOVO_TUBO = LerBoolCfgTubo("tubo_motor_novo", true);
            TUBO_FALLBACK_ALTURAS = LerBoolCfgTubo("tubo_fallback_alturas", false);
            ZerarEstadoD117Tubo();
            CarregarPoluicaoTubo();
            InicioTuboPasso("flags: densidade e poluicao");
            CarregarFluxoRedeTubo();

            InicioTuboPasso("flags: fluxo pela rede e tabela do projeto");
            TUBO_POS_PREFERIDA = NormalizarPosTubo(LerStrCfgTubo("det_pb_tubo_posicao", "acima"));
            // For example, a configured along step of 0.1 mm becomes 0.25, and 80 mm becomes 50.
            TUBO_PASSO_ALONG_MM_F1 = ClampD(LerDoubleCfgTubo("tubo_passo_along_mm", 1.0), 0.25, 50.0);
            TUBO_PASSO_RADIAL_MM = ClampD(LerDoubleCfgTubo("tubo_passo_radial_mm", 1.0), 0.25, 50.0);
            TUBO_ALCANCE_RADIAL_MM = ClampD(LerDoubleCfgTubo("tubo_alcance_radial_mm", 60.0), 5.0, 500.0);
            TUBO_PASSO_ALONG_MM_F2 = ClampD(LerDoubleCfgTubo("tubo_passo_along_f2_mm", 4.0), 0.5, 50.0);
            // The time budget is clamped between PRIORIDADE_ESCOLHA_PONTO_TUBO and 600000 ms. The
            // cast to int then drops any fraction.
            TUBO_MOTOR_MS_VISTA = (int)ClampD(LerDoubleCfgTubo("tubo_motor_ms_vista", 60_000.0),
                PRIORIDADE_ESCOLHA_PONTO_TUBO, 600_000.0);

            CarregarFlagsDaGeomVisivelTubo();
            CarregarFlagsConexaoTrechosTubo();
            CarregarFlagsDoGiroTubo();
            CarregarFlagsDaNegociacaoTubo();
            InicioTuboPasso("flags: demais");

            // The counters are cleared last, so every run after this call starts from zero.
            _tuboDegradado = false;
            _msMotorTubos = 0L;
            _tuboF1Pref = 0; _tuboF1Fallback = 0; _tuboF2Leader = 0;
            _tuboSemPosicao = 0; _tuboPosTestadas = 0; _tuboNaoCoube = 0;
            _tuboSemDimensao = 0; _tuboSemSimbolo = 0; _tuboFiltradoTela = 0;
        }

        /// <summary>
        /// Trims, lowercases and maps Portuguese or English synonyms to "meio" or "abaixo".
        /// Anything else, including null and empty, becomes "acima". For example, " Below " gives
        /// "abaixo".
        /// </summary>
        private static string NormalizarPosTubo(string s)
        {
            s = (s ?? "").Trim().ToLowerInvariant();
            if (s == "meio" || s == "centro" || s == "middle") return "meio";
            if (s == "abaixo" || s == "baixo" || s == "below") return "abaixo";
            return "acima";
        }

        private static bool LerBoolCfgTubo(string chave, bool padrao)
        {
            return Artemis.BackEnd.Detalhamento.CfgLeitura.LerBoolCfg(chave, padrao);
        }

        private static string LerStrCfgTubo(string chave, string padrao)
        {
            return Artemis.BackEnd.Detalhamento.CfgLeitura.LerStrCfg(chave, padrao);
        }

        private static double LerDoubleCfgTubo(string chave, double padrao)
        {
            return Artemis.BackEnd.Detalhamento.CfgLeitura.LerDoubleCfg(chave, padrao);
        }

        private static double ClampD(double v, double lo, double hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        private List<string> OrdemDeAlturas()
        {
            return OrdemDeAlturas(TUBO_POS_PREFERIDA);
        }

        /// <summary>
        /// The preferred height always comes first. When fallback is on, the other two follow in
        /// the order acima, meio, abaixo. For example, "meio" gives [meio, acima, abaixo], or just
        /// [meio] when fallback is off.
        /// </summary>
        private List<string> OrdemDeAlturas(string preferida)
        {
            string pref = NormalizarPosTubo(preferida);
            var ordem = new List<string> { pref };
            if (TUBO_FALLBACK_ALTURAS)
            {
                foreach (string h in new[] { "acima", "meio", "abaixo" })
                    if (h != pref) ordem.Add(h);
            }
            return ordem;
        }

        /// <summary>
        /// A null array, an index out of range or an empty entry falls back to TUBO_POS_PREFERIDA,
        /// which is already normalized when the flags are loaded.
        /// </summary>
        private string PosDaVariante(string[] posicoes, int i)
        {
            if (posicoes == null || i < 0 || i >= posicoes.Length || string.IsNullOrEmpty(posicoes[i]))
                return TUBO_POS_PREFERIDA;
            return NormalizarPosTubo(posicoes[i]);
        }

        /// <summary>
        /// Expects a normalized name. Any string other than "abaixo" or "meio" gets the "acima"
        /// signs (1, 1).
        /// </summary>
        private static (int sUp, int sSide) SinalDaAltura(string altura)
        {
            if (altura == "abaixo") return (-1, -1);
            if (altura == "meio") return (0, 0);
            return (1, 1);
        }
    }
}
