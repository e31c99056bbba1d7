/*
 * Computes where annotation tags go in the view's 2D U/V plane for a list of target elements, and
 * can draw plain or rotated rectangles as detail curves. PrepararConfigsPosicionamento must run
 * first, because it fills _offset and _margem, which every search and score below reads.
 * PrepararEntries turns elements into AlvoEntry records: centre, half-extents, connector anchor
 * and tag half-size. PosicionarIndividual then places tags one at a time and appends each result
 * to the shared tagsPos list, so later entries are scored against earlier ones. EmpilharConflitos
 * takes the entries still in conflict, clusters them and builds alternative layouts for them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento
    {
        /// <summary>
        /// Maps the four U/V corners back to model points relative to refPt and draws one detail
        /// curve per edge with a colour and weight override. Edges shorter than 1e-6 are skipped.
        /// Any exception makes the method return false, and curves already created are not removed
        /// here.
        /// </summary>
        private bool DesenharRetanguloUv(double uMin, double vMin, double uMax, double vMax, XYZ refPt, Color cor, int peso)
        {
            try
            {
                XYZ a = PtDeUv(uMin, vMin, refPt), b = PtDeUv(uMax, vMin, refPt), c = PtDeUv(uMax, vMax, refPt), d = PtDeUv(uMin, vMax, refPt);
                Line[] edges = new Line[] { Line.CreateBound(a,b), Line.CreateBound(b,c), Line.CreateBound(c,d), Line.CreateBound(d,a) };
                var gs = new OverrideGraphicSettings().SetProjectionLineColor(cor).SetProjectionLineWeight(peso);
                foreach (Line e in edges) { if (e.Length < 1e-6) continue; var dc = _doc.Create.NewDetailCurve(_view, e); _view.SetElementOverrides(dc.Id, gs); }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds an oriented rectangle from its centre (cU, cV), half-sizes hU/hV and angle. The U
        /// half-axis is (hU·cos, hU·sin) and the V half-axis is the perpendicular (−hV·sin,
        /// hV·cos). For example, at 90° with hU=2 and hV=1, p1 = (cU+1, cV−2).
        /// </summary>
        private bool DesenharRetanguloObbUv(ObstaculoRect ob, XYZ refPt, Color cor, int peso)
        {
            try
            {
                double eixoUu = ob.hU * ob.cosA, eixoUv = ob.hU * ob.sinA;
                double eixoVu = -ob.hV * ob.sinA, eixoVv = ob.hV * ob.cosA;
                XYZ p1 = PtDeUv(ob.cU - eixoUu - eixoVu, ob.cV - eixoUv - eixoVv, refPt);
                XYZ p2 = PtDeUv(ob.cU + eixoUu - eixoVu, ob.cV + eixoUv - eixoVv, refPt);
                XYZ p3 = PtDeUv(ob.cU + eixoUu + eixoVu, ob.cV + eixoUv + eixoVv, refPt);
                XYZ p4 = PtDeUv(ob.cU - eixoUu + eixoVu, ob.cV - eixoUv + eixoVv, refPt);
                Line[] edges = new Line[] { Line.CreateBound(p1,p2), Line.CreateBound(p2,p3), Line.CreateBound(p3,p4), Line.CreateBound(p4,p1) };
                var gs = new OverrideGraphicSettings().SetProjectionLineColor(cor).SetProjectionLineWeight(peso);
                foreach (Line e in edges) { if (e.Length < 1e-6) continue; var dc = _doc.Create.NewDetailCurve(_view, e); _view.SetElementOverrides(dc.Id, gs); }
                return true;
            }
            catch { return false; }
        }

        private void DesenharDebugTagsPosicionadas(List<AlvoEntry> entries)
        {
        }

        /// <summary>
        /// Converts millimetre settings to internal length units through MmP and clears the leader
        /// telemetry counters before a new positioning pass.
        /// </summary>
        private void PrepararConfigsPosicionamento()
        {
            _offset = MmP(6.0);
            _margem = MmP(MARGEM_CONFLITO_MM);
            _tolGradPeca = MmP(0.05);
            _largLinhaGradPeca = MmP(0.5);
            ZerarTelemetriaLeader();
        }

        private List<AlvoEntry> PrepararEntries(List<Element> alvos)
        {
            // Clears the per-run caches used by the connector chooser and classifier, so choices
            // from an earlier run do not leak into this one.
            ResetAlvoConectorPorVistaPeca();
            ResetClassificadorConectorPeca();
            var entries = new List<AlvoEntry>();
            foreach (Element el in alvos)
            {
                try
                {
                    // The bounding box is taken in the current view. Elements without one are
                    // skipped and produce no entry.
                    BoundingBoxXYZ bb = el.get_BoundingBox(_view);
                    if (bb == null) continue;
                    double cx = (bb.Min.X + bb.Max.X) / 2.0, cy = (bb.Min.Y + bb.Max.Y) / 2.0, cz = (bb.Min.Z + bb.Max.Z) / 2.0;
                    XYZ center = new XYZ(cx, cy, cz);
                    var cel = UvDePt(center);
                    double uEl = cel.U, vEl = cel.V;
                    double raioU = 0, raioV = 0;
                    // The half-extent in U/V comes from the projected box. If the projection
                    // returns null, a fallback radius of M2Ft(100.0) is used on both axes.
                    var bbUv = BbParaUv(bb);
                    if (bbUv != null) { raioU = (bbUv.Value.UMax - bbUv.Value.UMin) / 2.0; raioV = (bbUv.Value.VMax - bbUv.Value.VMin) / 2.0; }
                    else { raioU = raioV = M2Ft(100.0); }
                    double meiaU = _fbW, meiaV = _fbH;
                    // Tag size is looked up by ChaveMedida and defaults to (_fbW, _fbH). These are
                    // full sizes that get halved when the entry is built.
                    var tPos = _tagSizes.TryGetValue(ChaveMedida(el), out var med) ? med : (_fbW, _fbH);
                    meiaU = tPos.Item1; meiaV = tPos.Item2;
                    double uConn = uEl, vConn = vEl;
                    XYZ connPt = center;
                    XYZ ptConn = null;
                    // With ALVO_CONECTOR_PECA on, the anchor is whatever EscolherConectorDaPeca
                    // returns. If it returns false, the anchor stays at the box centre, because
                    // the else-if branch below runs only when the flag is off.
                    if (ALVO_CONECTOR_PECA && EscolherConectorDaPeca(el as FamilyInstance, ElementIdCompat.ValorId(el.Id), uEl, vEl, out XYZ pConn, out double uC, out double vC))
                    {
                        ptConn = pConn; connPt = pConn; uConn = uC; vConn = vC;
                    }
                    else if (!ALVO_CONECTOR_PECA)
                    {
                        try
                        {
                            FamilyInstance fi = el as FamilyInstance;
                            MEPModel mep = fi?.MEPModel;
                            if (mep != null && mep.ConnectorManager != null)
                            {
                                // A connector counts as "near" when some cached connector of a
                                // different element lies within DIST_RUIM_MM. Squared distances
                                // are compared, so no square root is needed.
                                double raioConn = M2Ft(DIST_RUIM_MM);
                                double raio2 = raioConn * raioConn;
                                long elIdV = ElementIdCompat.ValorId(el.Id);
                                var conectoresProximos = new List<(XYZ pt, double u, double v)>();
                                foreach (Connector conn in mep.ConnectorManager.Connectors)
                                {
                                    try
                                    {
                                        XYZ cp = conn.Origin;
                                        bool temVizinho = false;
                                        foreach (var outro in _connCache)
                                        {
                                            XYZ op = outro.Pt;
                                            if (outro.ElId == elIdV) continue;
                                            double dx = cp.X - op.X, dy = cp.Y - op.Y, dz = cp.Z - op.Z;
                                            if (dx * dx + dy * dy + dz * dz <= raio2) { temVizinho = true; break; }
                                        }
                                        if (temVizinho)
                                        {
                                            var cc = UvDePt(cp);
                                            conectoresProximos.Add((cp, cc.U, cc.V));
                                        }
                                    }
                                    catch { }
                                }
                                // With one near connector its point is the anchor. With two or
                                // more, the anchor is the mean of their U/V, turned back into a
                                // model point using the centre as reference. With none, the anchor
                                // stays at the centre.
                                if (conectoresProximos.Count == 1) { uConn = conectoresProximos[0].u; vConn = conectoresProximos[0].v; connPt = conectoresProximos[0].pt; }
                                else if (conectoresProximos.Count >= 2) { uConn = conectoresProximos.Average(q => q.u); vConn = conectoresProximos.Average(q => q.v); connPt = PtDeUv(uConn, vConn, center); }
                            }
                        }
                        catch { }
                    }
                    // PtConn is set only by the connector chooser and stays null otherwise. meiaU
                    // and meiaV hold half the tag width and height.
                    entries.Add(new AlvoEntry { el = el, centro = center, uEl = uEl, vEl = vEl, uConn = uConn, vConn = vConn, connPt = connPt, PtConn = ptConn, raioU = raioU, raioV = raioV, cx = cx, cy = cy, meiaU = meiaU / 2.0, meiaV = meiaV / 2.0 });
                }
                catch { }
            }
            return entries;
        }

        /// <summary>
        /// Order matters here: each entry's chosen spot is appended to tagsPos before the next
        /// entry is searched, so earlier entries take the best free space. The entry's own element
        /// id is ignored when scoring.
        /// </summary>
        private void PosicionarIndividual(List<AlvoEntry> entries, List<(double, double, AlvoEntry)> tagsPos)
        {
            foreach (AlvoEntry entry in entries)
            {
                double mu = entry.meiaU, mv = entry.meiaV;
                var ignorarIds = new HashSet<long> { entry.ElId };
                var (bestU, bestV, conf) = BuscarMelhorDirecao(entry, mu, mv, tagsPos, ignorarIds);
                entry.uTag = bestU; entry.vTag = bestV; entry.conflitos = conf;
                tagsPos.Add((bestU, bestV, entry));
            }
        }

        /// <summary>
        /// Tries the four sides first: right, up, left, down. Each candidate sits just past the
        /// element's half-extent, plus _offset, plus the tag half-size, with the other coordinate
        /// aligned to the connector. For example, with raioU=10, _offset=2 and mu=3, the right
        /// candidate is at uEl+15.
        /// </summary>
        private (double u, double v, int notaConflito) BuscarMelhorDirecao(AlvoEntry entry, double mu, double mv, List<(double, double, AlvoEntry)> tagsSess, HashSet<long> ignorarIds)
        {
            double melhorU = 0.0, melhorV = 0.0;
            int melhorScore = int.MaxValue;
            double melhorUok = 0.0, melhorVok = 0.0; int melhorScoreOk = int.MaxValue;
            GulosoAlvoPeca();
            (double, double)[] direcoes = new[] { (entry.uEl + entry.raioU + _offset + mu, entry.vConn), (entry.uConn, entry.vEl + entry.raioV + _offset + mv), (entry.uEl - entry.raioU - _offset - mu, entry.vConn), (entry.uConn, entry.vEl - entry.raioV - _offset - mv) };
            foreach (var (uC, vC) in direcoes)
            {
                // Every candidate is clamped first, then scored. A true third value means the head
                // is vetoed by CabecaVetadaNoGulosoPeca, so that spot is kept only as the
                // unrestricted best.
                var (cu, cv) = ClampUv(uC, vC, mu, mv); int s = ScorePos(entry, cu, cv, mu, mv, tagsSess, ignorarIds); bool vok = CabecaVetadaNoGulosoPeca(cu, cv, mu, mv, ignorarIds);
                if (s < melhorScore) { melhorScore = s; melhorU = cu; melhorV = cv; }
                if (!vok && s < melhorScoreOk) { melhorScoreOk = s; melhorUok = cu; melhorVok = cv; }
                // A zero score on a non-vetoed spot ends the search at once, keeping the first
                // such candidate in search order.
                if (s == 0 && !vok) return (cu, cv, 0);
            }
            // The ring search then tries 6 rings of 8 points at 45° steps around the connector
            // anchor. The radius grows by PASSO_ANEL_MM from the larger of the two side distances,
            // so at most 52 candidates are scored.
            double rBase = Math.Max(entry.raioU + _offset + mu, entry.raioV + _offset + mv), passo = MmP(PASSO_ANEL_MM);
            for (int k = 1; k <= 6; k++)
            {
                double raio = rBase + k * passo;
                for (int i = 0; i < 8; i++)
                {
                    double ang = i * Math.PI / 4.0, uC = entry.uConn + raio * Math.Cos(ang), vC = entry.vConn + raio * Math.Sin(ang);
                    var (cu, cv) = ClampUv(uC, vC, mu, mv); int s = ScorePos(entry, cu, cv, mu, mv, tagsSess, ignorarIds); bool vok = CabecaVetadaNoGulosoPeca(cu, cv, mu, mv, ignorarIds);
                    if (s < melhorScore) { melhorScore = s; melhorU = cu; melhorV = cv; }
                    if (!vok && s < melhorScoreOk) { melhorScoreOk = s; melhorUok = cu; melhorVok = cv; }
                    if (s == 0 && !vok) return (cu, cv, 0);
                }
            }
            // The best non-vetoed spot wins even when a vetoed spot scored lower. Only when every
            // candidate was vetoed is VetoGulosoSemAlternativaPeca notified and the overall best
            // returned.
            if (melhorScoreOk < int.MaxValue) return (melhorUok, melhorVok, melhorScoreOk);
            VetoGulosoSemAlternativaPeca(entry);
            return (melhorU, melhorV, melhorScore);
        }

        /// <summary>
        /// Tests the tag's axis-aligned box against an obstacle rectangle. Strict inequalities mean
        /// that boxes which only touch do not collide. When sinA is exactly 0 a plain interval
        /// overlap is used.
        /// </summary>
        private static bool TestaColisao(double tCU, double tCV, double tHU, double tHV, ObstaculoRect ob)
        {
            if (ob.sinA == 0.0) return (tCU - tHU) < (ob.cU + ob.hU) && (tCU + tHU) > (ob.cU - ob.hU) && (tCV - tHV) < (ob.cV + ob.hV) && (tCV + tHV) > (ob.cV - ob.hV);
            // For rotated obstacles this is a separating-axis test on four axes: the tag's U and
            // V, then the obstacle's own two axes. proj is the obstacle's half-extent projected on
            // U; for example, at 45° with hU=hV=1 it is about 1.414.
            double dU = tCU - ob.cU, dV = tCV - ob.cV;
            double proj = ob.hU * Math.Abs(ob.cosA) + ob.hV * Math.Abs(ob.sinA);
            if (Math.Abs(dU) > tHU + proj) return false;
            double proj2 = ob.hU * Math.Abs(ob.sinA) + ob.hV * Math.Abs(ob.cosA);
            if (Math.Abs(dV) > tHV + proj2) return false;
            double ptri = tHU * Math.Abs(ob.cosA) + tHV * Math.Abs(ob.sinA);
            double plat = tHU * Math.Abs(ob.sinA) + tHV * Math.Abs(ob.cosA);
            double t1 = dU * ob.cosA + dV * ob.sinA; if (Math.Abs(t1) > ptri + ob.hU) return false;
            double t2 = -dU * ob.sinA + dV * ob.cosA; if (Math.Abs(t2) > plat + ob.hV) return false;
            return true;
        }

        /// <summary>
        /// Counts the obstacles hit by the tag box after inflating it by _margem on every side.
        /// Obstacles whose id is in ids are skipped, and a null set skips nothing.
        /// </summary>
        private int CheckLista(double uC, double vC, double mu, double mv, List<ObstaculoRect> lista, HashSet<long> ids)
        {
            double hU = mu + _margem, hV = mv + _margem;
            int c = 0;
            foreach (var ob in lista)
            {
                if (ids != null && ids.Contains(ob.id)) continue;
                if (TestaColisao(uC, vC, hU, hV, ob)) c++;
            }
            return c;
        }

        private int ScorePosCabeca(double uC, double vC, double mu, double mv, List<(double U, double V, AlvoEntry Entry)> tagsSess, HashSet<long> ignorarIds)
        {
            return ScorePosCabecaComHoje(uC, vC, mu, mv, tagsSess, ignorarIds, out _);
        }

        /// <summary>
        /// The head score adds the annotation weight under the head, overlaps with tags already
        /// placed this session, physical points and a penalty for lying outside the view. The
        /// session overlap test inflates only this tag by _margem, not the other tags.
        /// </summary>
        private int ScorePosCabecaComHoje(double uC, double vC, double mu, double mv, List<(double U, double V, AlvoEntry Entry)> tagsSess, HashSet<long> ignorarIds, out int notaHoje)
        {
            int cabeca = PesoAnotacaoNaCabecaPecaComHoje(uC, vC, mu, mv, ignorarIds, out _, out int cabecaHoje);
            int hits = 0, ann = 0;
            double esq = uC - mu - _margem, dir = uC + mu + _margem, inf = vC - mv - _margem, sup = vC + mv + _margem;
            foreach (var (tU, tV, other) in tagsSess)
            {
                double outroMu = other.meiaU, outroMv = other.meiaV;
                if (esq < tU + outroMu && dir > tU - outroMu && inf < tV + outroMv && sup > tV - outroMv)
                {
                    hits++;
                    // In graduated mode each overlap contributes PontosCabecaDoLotePeca, and the
                    // sum passes through PisoDoLoteNoTetoPeca. Otherwise each overlap costs a flat
                    // PENALIDADE_ANNOT.
                    if (GRADUADO_PECA) ann += PontosCabecaDoLotePeca(uC, vC, mu, mv, tU, tV, outroMu, outroMv);
                }
            }
            int fisicos = PontosFisicosDaCabeca(uC, vC, mu, mv, ignorarIds, 1);
            int total = cabeca + (GRADUADO_PECA ? PisoDoLoteNoTetoPeca(ann) : hits * PENALIDADE_ANNOT) + fisicos;
            // notaHoje always uses the flat per-hit penalty and cabecaHoje, whatever GRADUADO_PECA
            // is set to, so it gives a score comparable across both modes.
            notaHoje = cabecaHoje + hits * PENALIDADE_ANNOT + fisicos;
            if (ForaDaVista(uC, vC, mu, mv))
            {
                total += PESO_FORA_VISTA;
                notaHoje += PESO_FORA_VISTA;
            }
            return total;
        }

        /// <summary>
        /// Adds the leader cost to the head score. Every call is recorded through ContarCandidato,
        /// so extra scoring calls change the telemetry counts.
        /// </summary>
        private int ScorePos(AlvoEntry entry, double uC, double vC, double mu, double mv, List<(double U, double V, AlvoEntry Entry)> tagsSess, HashSet<long> ignorarIds)
        {
            int score = ScorePosCabeca(uC, vC, mu, mv, tagsSess, ignorarIds);
            score += PontosDoLeader(uC, vC, entry, ignorarIds, tagsSess, PENALIDADE_ANNOT, 1, true);
            ContarCandidato(score);
            return score;
        }

        /// <summary>
        /// Merges the physical and annotation obstacle lists into one list for a single count. A
        /// null ignore set is treated as empty.
        /// </summary>
        private int ContarConflitos(double uC, double vC, double mu, double mv, HashSet<long> ignorarIds = null)
        {
            ignorarIds = ignorarIds ?? new HashSet<long>();
            var todos = new List<ObstaculoRect>(_obstPhys.Count + _obstAnnot.Count);
            todos.AddRange(_obstPhys); todos.AddRange(_obstAnnot);
            return CheckLista(uC, vC, mu, mv, todos, ignorarIds);
        }

        private void EmpilharConflitos(List<AlvoEntry> entries, List<(double U, double V, AlvoEntry Entry)> tagsPos)
        {
            // Only entries whose individual placement still reported conflicts are regrouped. When
            // there are none, nothing else runs.
            var pendentes = entries.Where(e => e.conflitos > 0).ToList();
            
            if (pendentes.Count == 0) return;

            var grupos = OrganizarGrupos(pendentes, tagsPos);

            SelecionarLayout(grupos, tagsPos);

            LogarResumoLayouts(grupos, pendentes.Count);
        }

        /// <summary>
        /// Clusters the pending entries in a single greedy pass. Each entry joins the first group
        /// with any member within TOL_GRUPO_MM_FOLHA on both U and V, otherwise it starts a new
        /// group. Groups formed earlier are not merged later.
        /// </summary>
        private List<GrupoLayout> OrganizarGrupos(List<AlvoEntry> pendentes, List<(double U, double V, AlvoEntry Entry)> tagsPos)
        {
            var grupos = new List<GrupoLayout>();
            double tol = MmP(TOL_GRUPO_MM_FOLHA);

            var temp = new List<List<AlvoEntry>>();
            foreach (var p in pendentes)
            {
                bool add = false;
                foreach (var g in temp)
                {
                    foreach (var gm in g)
                    {
                        if (Math.Abs(p.uEl - gm.uEl) < tol && Math.Abs(p.vEl - gm.vEl) < tol)
                        {
                            g.Add(p); add = true; break;
                        }
                    }
                    if (add) break;
                }
                if (!add) temp.Add(new List<AlvoEntry> { p });
            }

            foreach (var grupo in temp)
            {
                // Groups are ordered top-down by V, so positional layouts give the highest element
                // the first slot.
                grupo.Sort((a, b) => b.vEl.CompareTo(a.vEl));
                var idsGrupo = new HashSet<long>(grupo.Select(e => e.ElId));
                
                // The layout envelope puts the top row above the tallest element, and the two
                // columns beside the group's outermost extents, each padded by _offset and the
                // group tag half-size.
                double vMax = grupo.Max(e => e.vEl + e.raioV) + _offset + _meiaVG;
                double uMin = grupo.Min(e => e.uEl - e.raioU) - _offset - _meiaUG;
                double uMax = grupo.Max(e => e.uEl + e.raioU) + _offset + _meiaUG;

                var opcoes = new List<OpcaoLayout>();

                // Stacking layouts are only built for groups of two or more. A single entry can
                // only be pushed or left where the individual pass put it.
                if (grupo.Count >= 2)
                {
                    opcoes.Add(new OpcaoLayout { nome = "Split Posicional", prioridade = 0, posicoes = TentarSplitPosicional(grupo, uMin, uMax, vMax) });
                    opcoes.Add(new OpcaoLayout { nome = "Cascata ESQ", prioridade = 1, posicoes = TentarCascata(grupo, "esq", uMin, uMax, vMax) });
                    opcoes.Add(new OpcaoLayout { nome = "Cascata DIR", prioridade = 1, posicoes = TentarCascata(grupo, "dir", uMin, uMax, vMax) });
                    opcoes.Add(new OpcaoLayout { nome = "Coluna ESQ", prioridade = 2, posicoes = TentarColuna(grupo, "esq", uMin, uMax, vMax) });
                    opcoes.Add(new OpcaoLayout { nome = "Coluna DIR", prioridade = 2, posicoes = TentarColuna(grupo, "dir", uMin, uMax, vMax) });
                    opcoes.Add(new OpcaoLayout { nome = "Linha", prioridade = 3, posicoes = TentarLinha(grupo, vMax) });
                    opcoes.Add(new OpcaoLayout { nome = "Escalonado ESQ", prioridade = 4, posicoes = TentarEscalonado(grupo, "esq", uMin, uMax, vMax) });
                    opcoes.Add(new OpcaoLayout { nome = "Escalonado DIR", prioridade = 4, posicoes = TentarEscalonado(grupo, "dir", uMin, uMax, vMax) });
                }
                
                opcoes.Add(new OpcaoLayout { nome = "Push DIR", prioridade = 5, posicoes = TentarPush(grupo, "dir", tagsPos, idsGrupo) });
                opcoes.Add(new OpcaoLayout { nome = "Push ESQ", prioridade = 5, posicoes = TentarPush(grupo, "esq", tagsPos, idsGrupo) });
                // "Individual" keeps the positions from PosicionarIndividual with priority 99 as
                // the fallback, and it is scored alongside the others.
                opcoes.Add(new OpcaoLayout { nome = "Individual", prioridade = 99, posicoes = grupo.Select(e => (e.uTag, e.vTag)).ToList() });

                foreach (var op in opcoes)
                {
                    op.score = ScorePosicoes(op.posicoes, grupo, idsGrupo, tagsPos);
                }

                grupos.Add(new GrupoLayout { grupo = grupo, opcoes = opcoes, idsGrupo = idsGrupo });
            }

            return grupos;
        }

        /// <summary>
        /// Stacks every tag in one column, stepping down by _vStepG in group order. Since the group
        /// is sorted by V, the highest element gets the top slot.
        /// </summary>
        private List<(double U, double V)> TentarColuna(List<AlvoEntry> grupo, string lado, double uEsq, double uDir, double vTopo)
        {
            double uAlvo = (lado == "esq") ? uEsq : uDir;
            return grupo.Select((e, i) => (uAlvo, vTopo - i * _vStepG)).ToList();
        }

        /// <summary>
        /// Lays tags in one row ordered by element U, pushing each at least 2·_meiaUG + _espacoG
        /// past the previous one. For example, with uEl 0, 1 and 10, _meiaUG=2 and _espacoG=1, the
        /// positions are 0, 5 and 10.
        /// </summary>
        private List<(double U, double V)> TentarLinha(List<AlvoEntry> grupo, double vTopo)
        {
            var porU = grupo.OrderBy(e => e.uEl).ToList();
            var pos = new List<(double U, double V)>();
            double prevU = double.MinValue;
            foreach (var e in porU)
            {
                double uC = e.uEl;
                if (prevU != double.MinValue) uC = Math.Max(uC, prevU + 2.0 * _meiaUG + _espacoG);
                prevU = uC;
                pos.Add((uC, vTopo));
            }
            var porId = new Dictionary<long, (double, double)>();
            // Results are mapped back through ElId so the returned list lines up with the group
            // order, not the U order.
            for(int i=0; i<porU.Count; i++) porId[porU[i].ElId] = pos[i];
            return grupo.Select(e => porId[e.ElId]).ToList();
        }

        /// <summary>
        /// Splits the group into a left and a right column around the mean U. Elements exactly at
        /// the mean go to whichever side is currently smaller, the left one on a tie.
        /// </summary>
        private List<(double U, double V)> TentarSplitPosicional(List<AlvoEntry> grupo, double uEsq, double uDir, double vTopo)
        {
            int n = grupo.Count;
            double uMed = grupo.Average(e => e.uEl);
            var indicesEsq = new List<int>();
            var indicesDir = new List<int>();

            for (int i = 0; i < n; i++)
            {
                if (grupo[i].uEl < uMed) indicesEsq.Add(i);
                else if (grupo[i].uEl > uMed) indicesDir.Add(i);
                else (indicesEsq.Count <= indicesDir.Count ? indicesEsq : indicesDir).Add(i);
            }

            // If either side ends up empty, the split falls back to the U-sorted order, and the
            // left side takes the ceiling half. For example, n=3 puts 2 on the left and 1 on the
            // right.
            if (indicesEsq.Count == 0 || indicesDir.Count == 0)
            {
                var sorted = Enumerable.Range(0, n).OrderBy(i => grupo[i].uEl).ToList();
                int meio = (n + 1) / 2;
                indicesEsq = sorted.Take(meio).ToList();
                indicesDir = sorted.Skip(meio).ToList();
            }

            // Each column is stacked top-down by descending element V, and positions are stored by
            // group index so the output aligns with grupo.
            indicesEsq.Sort((a, b) => grupo[b].vEl.CompareTo(grupo[a].vEl));
            indicesDir.Sort((a, b) => grupo[b].vEl.CompareTo(grupo[a].vEl));

            var pos = new (double, double)[n];
            for (int i = 0; i < indicesEsq.Count; i++) pos[indicesEsq[i]] = (uEsq, vTopo - i * _vStepG);
            for (int i = 0; i < indicesDir.Count; i++) pos[indicesDir[i]] = (uDir, vTopo - i * _vStepG);

            return pos.ToList();
        }
    }
}
