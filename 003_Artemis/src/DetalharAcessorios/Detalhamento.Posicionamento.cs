/*
 * Places tag heads for accessory elements in a Revit view, working in the view's U,V plane.
 * PrepararConfigsPosicionamento sets the shared offset and margin, and PrepararEntries builds one
 * AlvoEntry per element with its centre, half extents, connector anchor and tag half size.
 * PosicionarIndividual then places entries one at a time through BuscarMelhorDirecao, appending
 * each result to the shared tagsPos list so later entries are scored against earlier ones.
 * EmpilharConflitos takes the entries whose best score stayed above zero, clusters nearby ones,
 * builds alternative group layouts, scores them and hands them to SelecionarLayout. Candidate
 * scores add annotation weights, overlaps with session tags, physical points, leader points and an
 * off-view penalty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using RevitWinColors = Autodesk.Revit.DB.Color;

namespace DetalharAcessorios
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Draws an oriented rectangle as four detail curves in _view, each with a colour and
        /// weight override, and returns false if any step throws. The Revit creation calls need an
        /// open transaction on _doc.
        /// </summary>
        private bool DesenharRetanguloObbUv(ObstaculoRect ob,
                                            XYZ refPt, RevitWinColors cor, int peso)
        {
            try
            {
                // (dx1,dy1) is the half-width vector along the rectangle's rotated U axis and
                // (dx2,dy2) the half-height vector along the perpendicular axis. With cosA=1 and
                // sinA=0 they reduce to (hU,0) and (0,hV), giving the corners cU±hU, cV±hV.
                double dx1 = ob.hU * ob.cosA;
                double dy1 = ob.hU * ob.sinA;
                double dx2 = -ob.hV * ob.sinA;
                double dy2 =  ob.hV * ob.cosA;

                // Corners go around the rectangle in order, so each consecutive pair, plus c3 back
                // to c0, forms one edge. PtDeUv turns each U,V pair back into a model point using
                // refPt.
                var c0 = PtDeUv(ob.cU - dx1 - dx2, ob.cV - dy1 - dy2, refPt);
                var c1 = PtDeUv(ob.cU + dx1 - dx2, ob.cV + dy1 - dy2, refPt);
                var c2 = PtDeUv(ob.cU + dx1 + dx2, ob.cV + dy1 + dy2, refPt);
                var c3 = PtDeUv(ob.cU - dx1 + dx2, ob.cV - dy1 + dy2, refPt);

                var bordas = new[]
                {
                    Line.CreateBound(c0, c1),
                    Line.CreateBound(c1, c2),
                    Line.CreateBound(c2, c3),
                    Line.CreateBound(c3, c0),
                };

                var ovr = new OverrideGraphicSettings();
                ovr.SetProjectionLineColor(cor);
                ovr.SetProjectionLineWeight(peso);

                foreach (var ln in bordas)
                {
                    if (ln.Length < 1e-6) continue;
                    var dc = _doc.Create.NewDetailCurve(_view, ln);
                    _view.SetElementOverrides(dc.Id, ovr);
                }
                return true;
            }
            catch { return false; }
        }

        private void DesenharDebugTagsPosicionadas(List<AlvoEntry> entries)
        {
            // Debug ruidoso foi removido: nunca desenha.
            return;
        }
        /// <summary>
        /// Must run before positioning, because BuscarMelhorDirecao, CheckLista and the layout
        /// builders read _offset and _margem. Both are fixed sheet-millimetre values passed through
        /// MmP.
        /// </summary>
        private void PrepararConfigsPosicionamento()
        {
            // Offset e margem continuam em mm fixo — padronização de tolerância.
            _offset = MmP(6.0);
            _margem = MmP(MARGEM_CONFLITO_MM);

            // Limpa telemetria de debug de sessões anteriores.
            ZerarTelemetriaLeader();
        }

        /// <summary>
        /// Builds one entry per element in input order. Elements with no bounding box in _view, or
        /// whose processing throws, are left out, so the result can be shorter than alvos.
        /// </summary>
        private List<AlvoEntry> PrepararEntries(List<Element> alvos)
        {
            var entries = new List<AlvoEntry>();

            foreach (var el in alvos)
            {
                try
                {
                    BoundingBoxXYZ bb = el.get_BoundingBox(_view);
                    if (bb == null) continue;

                    double cx = (bb.Min.X + bb.Max.X) / 2.0;
                    double cy = (bb.Min.Y + bb.Max.Y) / 2.0;
                    double cz = (bb.Min.Z + bb.Max.Z) / 2.0;
                    XYZ center = new XYZ(cx, cy, cz);

                    var (uEl, vEl) = UvDePt(center);

                    double raioU, raioV;
                    // Half extents come from the U,V box (Item3-Item1 and Item4-Item2, halved).
                    // When BbParaUv has no value, both fall back to M2Ft(100).
                    var bbUv = BbParaUv(bb);
                    if (bbUv.HasValue) { raioU = (bbUv.Value.Item3 - bbUv.Value.Item1) / 2.0; raioV = (bbUv.Value.Item4 - bbUv.Value.Item2) / 2.0; }
                    else { raioU = raioV = M2Ft(100); }

                    // Tag size defaults to _fbW by _fbH and is replaced by a measured size when
                    // _tagSizes has the element's ChaveMedida key. It is stored halved as
                    // meiaU/meiaV.
                    double largTag = _fbW, altTag = _fbH;
                    if (_tagSizes.TryGetValue(ChaveMedida(el), out var wh))
                    { largTag = wh.Item1; altTag = wh.Item2; }

                    // Conectores encostados em outro elemento (até DIST_RUIM_MM) — em U,V
                    double uConn = uEl;
                    double vConn = vEl;
                    // The leader anchor starts at the element centre and only moves if connectors
                    // touching other elements are found. Any exception in the connector block
                    // leaves it at the centre.
                    XYZ connectorPt = center;

                    try
                    {
                        MEPModel mep = (el as FamilyInstance)?.MEPModel;
                        if (mep?.ConnectorManager != null)
                        {
                            // Squared distances are compared so no square root is needed.
                            // distRuim2 is the squared DIST_RUIM_MM threshold.
                            double distRuim2 = M2Ft(DIST_RUIM_MM) * M2Ft(DIST_RUIM_MM);
                            long elId = ElementIdCompat.ValorId(el.Id);
                            var ligados = new List<(XYZ pt, double u, double v)>();

                            foreach (Connector conn in mep.ConnectorManager.Connectors)
                            {
                                try
                                {
                                    XYZ origem = conn.Origin;
                                    bool perto = false;
                                    // _connCache holds (point, owner id) pairs. Points owned by
                                    // this element are skipped by id, so a connector counts only
                                    // when another element's cached point lies within the
                                    // threshold.
                                    foreach (var (ponto, outroId) in _connCache)
                                    {
                                        if (outroId == elId) continue;
                                        double dx = origem.X - ponto.X;
                                        double dy = origem.Y - ponto.Y;
                                        double dz = origem.Z - ponto.Z;
                                        if (dx * dx + dy * dy + dz * dz <= distRuim2) { perto = true; break; }
                                    }
                                    if (perto)
                                    {
                                        var (uO, vO) = UvDePt(origem);
                                        ligados.Add((origem, uO, vO));
                                    }
                                }
                                catch { }
                            }

                            // One touching connector becomes the anchor. With two or more, the
                            // anchor is their mean U,V, for example connectors at U=0 and U=4 give
                            // uConn=2, and the model point is rebuilt from the centre as
                            // reference. With none, the anchor stays at the centre.
                            if (ligados.Count == 1)
                            {
                                uConn = ligados[0].u;
                                vConn = ligados[0].v;
                                connectorPt = ligados[0].pt;
                            }
                            else if (ligados.Count >= 2)
                            {
                                uConn = ligados.Average(q => q.u);
                                vConn = ligados.Average(q => q.v);
                                connectorPt = PtDeUv(uConn, vConn, center);
                            }
                        }
                    }
                    catch { }

                    entries.Add(new AlvoEntry
                    {
                        el = el,
                        centro     = center,
                        uEl        = uEl,
                        vEl        = vEl,
                        uConn      = uConn,
                        vConn      = vConn,
                        connPt     = connectorPt,
                        raioU      = raioU,
                        raioV      = raioV,
                        cx         = cx,
                        cy         = cy,
                        meiaU      = largTag / 2.0,
                        meiaV      = altTag / 2.0,
                    });
                }
                catch { /* pula elemento sem BB ou corrompido */ }
            }

            return entries;
        }

        /// <summary>
        /// Greedy placement in list order, so the order of entries changes the outcome. Each entry
        /// ignores only its own id. The chosen score, not a count, is stored in conflitos and later
        /// decides whether the entry goes to EmpilharConflitos.
        /// </summary>
        private void PosicionarIndividual(List<AlvoEntry> entries, List<(double uC, double vC, AlvoEntry entry)> tagsPos)
        {
            foreach (var entry in entries)
            {
                double mu, mv;
                mu = entry.meiaU;
                mv = entry.meiaV;

                var ignorar = new HashSet<long> { entry.ElId };
                var (bestU, bestV, bestConf) = BuscarMelhorDirecao(entry, mu, mv, tagsPos, ignorar);

                entry.uTag      = bestU;
                entry.vTag      = bestV;
                entry.conflitos = bestConf;
                tagsPos.Add((bestU, bestV, entry));
            }
        }
        /// <summary>
        /// Tracks two winners: the lowest score overall, and the lowest score among candidates not
        /// vetoed by CabecaVetadaNoGulosoAcessorio. The first candidate that scores zero and is not
        /// vetoed is returned at once, so candidate order matters. The right-side position is tried
        /// first.
        /// </summary>
        private (double u, double v, int score) BuscarMelhorDirecao(
            AlvoEntry entry, double mu, double mv,
            List<(double uC, double vC, AlvoEntry entry)> tagsSess,
            HashSet<long> ignorarIds)
        {
            double bestU    = 0, bestV    = 0;
            int    bestConf = int.MaxValue;
            double safeU    = 0, safeV    = 0;
            int    safeConf = int.MaxValue;

            // 1 passo: 4 direções cardeais ao redor do elemento
            GulosoAlvoAcessorio();
            // Each cardinal candidate sits so its near edge is _offset beyond the element's
            // extent, aligned on the connector in the other axis. For example uEl=0, raioU=10,
            // _offset=2 and mu=5 give cu=17, so the tag spans U 12 to 22.
            var candidatos1 = new[]
            {
                (entry.uEl + entry.raioU + _offset + mu, entry.vConn),   // direita (padrão)
                (entry.uConn,                        entry.vEl + entry.raioV + _offset + mv), // cima
                (entry.uEl - entry.raioU - _offset - mu, entry.vConn),  // esquerda
                (entry.uConn,                        entry.vEl - entry.raioV - _offset - mv), // baixo
            };

            foreach (var (cu, cv) in candidatos1)
            {
                // Each candidate is passed through ClampUv first, and the clamped point is what
                // gets scored, compared and returned.
                var (uC, vC) = ClampUv(cu, cv, mu, mv);
                int score = ScorePos(entry, uC, vC, mu, mv, tagsSess, ignorarIds);
                bool veto = CabecaVetadaNoGulosoAcessorio(uC, vC, mu, mv, ignorarIds);

                if (score < bestConf) { bestConf = score; bestU = uC; bestV = vC; }
                if (!veto && score < safeConf) { safeConf = score; safeU = uC; safeV = vC; }
                if (score == 0 && !veto) return (uC, vC, 0);
            }

            // 2 passo: varre 8 ângulos em anéis concêntricos ao redor do conector
            double raioMin = Math.Max(entry.raioU + _offset + mu, entry.raioV + _offset + mv);
            double passo   = MmP(PASSO_ANEL_MM);

            for (int ring = 1; ring <= 6; ring++)
            {
                double r = raioMin + ring * passo;
                for (int i = 0; i < 8; i++)
                {
                    double angle = i * Math.PI / 4.0;
                    double cu    = entry.uConn + r * Math.Cos(angle);
                    double cv    = entry.vConn + r * Math.Sin(angle);
                    var (uC, vC) = ClampUv(cu, cv, mu, mv);
                    int score    = ScorePos(entry, uC, vC, mu, mv, tagsSess, ignorarIds);
                    bool veto = CabecaVetadaNoGulosoAcessorio(uC, vC, mu, mv, ignorarIds);

                    if (score < bestConf) { bestConf = score; bestU = uC; bestV = vC; }
                    if (!veto && score < safeConf) { safeConf = score; safeU = uC; safeV = vC; }
                    if (score == 0 && !veto) return (uC, vC, 0);
                }
            }

            // Any non-vetoed candidate wins over a lower-scoring vetoed one. Ties keep the
            // earliest candidate, because the comparisons are strict.
            if (safeConf < int.MaxValue)
                return (safeU, safeV, safeConf);

            // Sem candidato fora do veto: registra e devolve o de menor score.
            VetoGulosoSemAlternativaAcessorio(entry);
            return (bestU, bestV, bestConf);
        }

        /// <summary>
        /// The tag is an axis-aligned box and the obstacle may be rotated. Both tests use strict
        /// inequalities, so boxes that only touch do not collide.
        /// </summary>
        private static bool TestaColisao(
            double tCU, double tCV, double tHU, double tHV,
            ObstaculoRect ob)
        {
            if (ob.sinA == 0)
                return tCU - tHU < ob.cU + ob.hU && tCU + tHU > ob.cU - ob.hU &&
                       tCV - tHV < ob.cV + ob.hV && tCV + tHV > ob.cV - ob.hV;

            // This is a separating-axis test on four axes: the view's U and V axes, then the
            // obstacle's two local axes. It returns true only when none of them separates the
            // boxes.
            double dU = tCU - ob.cU;
            double dV = tCV - ob.cV;

            // These are the rotated obstacle's half extents projected onto U and V. For example,
            // at 45° with hU=hV=1 both are about 1.414.
            double projU_AABB = ob.hU * Math.Abs(ob.cosA) + ob.hV * Math.Abs(ob.sinA);
            double projV_AABB = ob.hU * Math.Abs(ob.sinA) + ob.hV * Math.Abs(ob.cosA);

            if (Math.Abs(dU) > tHU + projU_AABB) return false;
            if (Math.Abs(dV) > tHV + projV_AABB) return false;

            // dLocalU is the centre offset measured along the obstacle's own U axis, and tgtProjU
            // is the tag box's radius on that axis. The V test below uses the obstacle's
            // perpendicular axis in the same way.
            double dLocalU = dU * ob.cosA + dV * ob.sinA;
            double tgtProjU = tHU * Math.Abs(ob.cosA) + tHV * Math.Abs(ob.sinA);
            if (Math.Abs(dLocalU) > tgtProjU + ob.hU) return false;

            double dLocalV = -dU * ob.sinA + dV * ob.cosA;
            double tgtProjV = tHU * Math.Abs(ob.sinA) + tHV * Math.Abs(ob.cosA);
            if (Math.Abs(dLocalV) > tgtProjV + ob.hV) return false;

            return true;
        }

        // A margem se soma por eixo antes do teste.
        private int CheckLista(
            double uC, double vC, double mu, double mv,
            List<ObstaculoRect> lista, HashSet<long> ids)
        {
            // Enlarging the tag's half extents by _margem demands a gap of _margem on every side.
            // Each overlapping obstacle adds one, and a null ids set skips nothing.
            double tMU = mu + _margem;
            double tMV = mv + _margem;
            int conflitos = 0;

            foreach (var ob in lista)
            {
                if (ids != null && ids.Contains(ob.id)) continue;
                if (TestaColisao(uC, vC, tMU, tMV, ob)) conflitos++;
            }
            return conflitos;
        }

        /// <summary>
        /// Scores a tag head alone, without its leader. Session tags are tested by box overlap,
        /// with the candidate inflated by _margem and the placed tags at their raw half sizes.
        /// ignorarIds is not applied to that loop.
        /// </summary>
        private int ScorePosCabeca(
            double uC, double vC, double mu, double mv,
            List<(double uC, double vC, AlvoEntry entry)> tagsSess,
            HashSet<long> ignorarIds)
        {
            int conflitosPeso;
            int annotConflitos = PesoAnotacaoNaCabecaAcessorio(uC, vC, mu, mv, ignorarIds, out conflitosPeso);

            int sessConflitos = 0;
            double tMU = mu + _margem, tMV = mv + _margem;
            double tL = uC - tMU, tR = uC + tMU;
            double tB = vC - tMV, tT = vC + tMV;
            foreach (var (sU, sV, sEntry) in tagsSess)
            {
                double sMU = sEntry.meiaU;
                double sMV = sEntry.meiaV;
                if (tL < sU + sMU && tR > sU - sMU &&
                    tB < sV + sMV && tT > sV - sMV) sessConflitos++;
            }

            // Colisão com tags já posicionadas nesta sessão pesa PENALIDADE_ANNOT cada.
            int pontosPolilinha = PontosFisicosDaCabeca(uC, vC, mu, mv, ignorarIds, 1);

            // A zero score requires every term to be zero and the head to lie inside the view.
            int score = annotConflitos + sessConflitos * PENALIDADE_ANNOT + pontosPolilinha;
            if (ForaDaVista(uC, vC, mu, mv)) score += PESO_FORA_VISTA;
            return score;
        }

        /// <summary>
        /// Adds the leader cost from the entry's anchor to the head score. Every candidate scored
        /// here is also counted by ContarCandidato.
        /// </summary>
        private int ScorePos(
            AlvoEntry entry,
            double uC, double vC, double mu, double mv,
            List<(double uC, double vC, AlvoEntry entry)> tagsSess,
            HashSet<long> ignorarIds)
        {
            int score = ScorePosCabeca(uC, vC, mu, mv, tagsSess, ignorarIds);

            score += PontosDoLeader(uC, vC, entry, ignorarIds, tagsSess, PENALIDADE_ANNOT, 1, true);

            // telemetria do laço
            ContarCandidato(score);

            return score;
        }

        /// <summary>
        /// Conta conflitos concatenando obstáculos físicos e anotações numa lista temporária.
        /// </summary>
        private int ContarConflitos(double uC, double vC, double mu, double mv,
                                    HashSet<long> ignorarIds = null)
        {
            // Builds a new combined list on every call, with physical obstacles first. A null id
            // set is replaced by an empty one, so nothing is skipped.
            var todos = new List<ObstaculoRect>(_obstPhys.Count + _obstAnnot.Count);
            todos.AddRange(_obstPhys);
            todos.AddRange(_obstAnnot);
            return CheckLista(uC, vC, mu, mv, todos, ignorarIds ?? new HashSet<long>());
        }

        private void EmpilharConflitos(List<AlvoEntry> entries,
                                       List<(double uC, double vC, AlvoEntry entry)> tagsPos)
        {
            // Only entries whose individual search ended with a non-zero score are regrouped. If
            // there are none, no layout work is done.
            var pendentes = entries.Where(e => e.conflitos > 0).ToList();
            if (pendentes.Count == 0) return;

            var grupos = OrganizarGrupos(pendentes, tagsPos);
            SelecionarLayout(grupos, tagsPos);
            LogarResumoLayouts(grupos, pendentes.Count);
        }

        private List<GrupoLayout> OrganizarGrupos(
            List<AlvoEntry> pendentes,
            List<(double uC, double vC, AlvoEntry entry)> tagsPos)
        {
            var gruposPendentes = new List<GrupoLayout>();

            double tolGrupo = MmP(TOL_GRUPO_MM_FOLHA);

            // Single-link clustering: an entry joins the first group that has any member within
            // tolGrupo in both U and V, otherwise it starts a new group. With tol=10, A(0,0) and
            // B(8,0) group together, and C(16,0) joins them through B. Groups are never merged
            // afterwards.
            var grupos = new List<List<AlvoEntry>>();
            foreach (var entry in pendentes)
            {
                bool achou = false;
                foreach (var g in grupos)
                {
                    foreach (var outro in g)
                    {
                        if (Math.Abs(entry.uEl - outro.uEl) < tolGrupo &&
                            Math.Abs(entry.vEl - outro.vEl) < tolGrupo)
                        { g.Add(entry); achou = true; break; }
                    }
                    if (achou) break;
                }
                if (!achou) grupos.Add(new List<AlvoEntry> { entry });
            }

            foreach (var grupo in grupos)
            {
                // Sorting by vEl, highest first, lets every layout that steps downward from vTopo
                // give the topmost element the topmost slot. Every position list built below is
                // index-aligned with this sorted grupo.
                grupo.Sort((a, b) => b.vEl.CompareTo(a.vEl));
                var idsGrupo = new HashSet<long>(grupo.Select(e => e.ElId));

                // The group frame uses the shared _meiaUG/_meiaVG tag half sizes rather than
                // per-entry sizes. vTopo clears the highest extent, and uEsq and uDir clear the
                // group's left and right extents, each by _offset plus a half tag.
                double vTopo = grupo.Max(e => e.vEl + e.raioV) + _offset + _meiaVG;
                double uEsq  = grupo.Min(e => e.uEl - e.raioU) - _offset - _meiaUG;
                double uDir  = grupo.Max(e => e.uEl + e.raioU) + _offset + _meiaUG;

                var opcoes = new List<OpcaoLayout>();

                // Multi-tag layouts are built only for groups of two or more. Push and Individual
                // are always offered, and Individual keeps the positions found by
                // PosicionarIndividual.
                if (grupo.Count >= 2)
                {
                    opcoes.Add(new OpcaoLayout { nome = "Split Posicional",  prioridade = 0,
                        posicoes = TentarSplitPosicional(grupo, uEsq, uDir, vTopo) });
                    opcoes.Add(new OpcaoLayout { nome = "Cascata ESQ",       prioridade = 1,
                        posicoes = TentarCascata(grupo, "esq", uEsq, uDir, vTopo) });
                    opcoes.Add(new OpcaoLayout { nome = "Cascata DIR",       prioridade = 1,
                        posicoes = TentarCascata(grupo, "dir", uEsq, uDir, vTopo) });
                    opcoes.Add(new OpcaoLayout { nome = "Coluna ESQ",        prioridade = 2,
                        posicoes = TentarColuna(grupo, "esq", uEsq, uDir, vTopo) });
                    opcoes.Add(new OpcaoLayout { nome = "Coluna DIR",        prioridade = 2,
                        posicoes = TentarColuna(grupo, "dir", uEsq, uDir, vTopo) });
                    opcoes.Add(new OpcaoLayout { nome = "Linha",             prioridade = 3,
                        posicoes = TentarLinha(grupo, vTopo) });
                    opcoes.Add(new OpcaoLayout { nome = "Escalonado ESQ",    prioridade = 4,
                        posicoes = TentarEscalonado(grupo, "esq", uEsq, uDir, vTopo) });
                    opcoes.Add(new OpcaoLayout { nome = "Escalonado DIR",    prioridade = 4,
                        posicoes = TentarEscalonado(grupo, "dir", uEsq, uDir, vTopo) });
                }

                opcoes.Add(new OpcaoLayout { nome = "Push DIR",      prioridade = 5,
                    posicoes = TentarPush(grupo, "dir", tagsPos, idsGrupo) });
                opcoes.Add(new OpcaoLayout { nome = "Push ESQ",      prioridade = 5,
                    posicoes = TentarPush(grupo, "esq", tagsPos, idsGrupo) });

                opcoes.Add(new OpcaoLayout { nome = "Individual",    prioridade = 99,
                    posicoes = grupo.Select(e => (e.uTag, e.vTag)).ToList() });

                // Every option is scored with ScorePosicoes before SelecionarLayout sees it.
                foreach (var opt in opcoes)
                    opt.score = ScorePosicoes(opt.posicoes, grupo, idsGrupo, tagsPos);

                gruposPendentes.Add(new GrupoLayout { grupo = grupo, opcoes = opcoes, idsGrupo = idsGrupo });
            }
            return gruposPendentes;
        }

        private List<(double uC, double vC)> TentarColuna(
            List<AlvoEntry> grupo, string lado,
            double uEsq, double uDir, double vTopo)
        {
            // Stacks the tags in one column on the chosen side, _vStepG apart. With vTopo=100 and
            // a step of 8, they sit at 100, 92 and 84.
            double uAlvo = lado == "esq" ? uEsq : uDir;
            return grupo.Select((e, i) => (uAlvo, vTopo - i * _vStepG)).ToList();
        }

        private List<(double uC, double vC)> TentarLinha(
            List<AlvoEntry> grupo, double vTopo)
        {
            // Lays the tags out in a row at vTopo, ordered by element U. Each tag stays at its
            // element's U unless that is closer than 2*_meiaUG+_espacoG to the previous tag. With
            // _meiaUG=5 and _espacoG=2, elements at 0, 4 and 30 give 0, 12 and 30. double.MinValue
            // marks that no tag has been placed yet.
            var ordenado = grupo.OrderBy(e => e.uEl).ToList();
            var posicoes = new List<(double uC, double vC)>();
            double xCursor = double.MinValue;

            foreach (var e in ordenado)
            {
                double uAlvo = e.uEl;
                if (xCursor != double.MinValue)
                    uAlvo = Math.Max(uAlvo, xCursor + 2 * _meiaUG + _espacoG);
                xCursor = uAlvo;
                posicoes.Add((uAlvo, vTopo));
            }

            // The row positions are mapped back through ElId, so the list returned is in grupo
            // order like the other layouts.
            var porId = new Dictionary<long, (double, double)>();
            for (int i = 0; i < ordenado.Count; i++)
                porId[ordenado[i].ElId] = posicoes[i];
            return grupo.Select(e => porId[e.ElId]).ToList();
        }

        private List<(double uC, double vC)> TentarSplitPosicional(
            List<AlvoEntry> grupo, double uEsq, double uDir, double vTopo)
        {
            int n = grupo.Count;
            double uMedia = grupo.Average(e => e.uEl);

            var esq = new List<int>();
            var dir = new List<int>();

            for (int i = 0; i < n; i++)
            {
                // Entries are split by the mean U. One exactly at the mean goes to the side that
                // is currently not larger, with left winning ties.
                if (grupo[i].uEl < uMedia)       esq.Add(i);
                else if (grupo[i].uEl > uMedia)  dir.Add(i);
                else { if (esq.Count <= dir.Count) esq.Add(i); else dir.Add(i); }
            }

            // If one side is still empty, the entries sorted by U are split in half, with the
            // extra one going left. For n=5, mid=3.
            if (esq.Count == 0 || dir.Count == 0)
            {
                var ordenado = Enumerable.Range(0, n).OrderBy(i => grupo[i].uEl).ToList();
                int mid = (n + 1) / 2;
                esq = ordenado.Take(mid).ToList();
                dir = ordenado.Skip(mid).ToList();
            }

            // Each side becomes a column ordered top-down by element V, so vertical order is kept
            // within each side.
            esq.Sort((a, b) => grupo[b].vEl.CompareTo(grupo[a].vEl));
            dir.Sort((a, b) => grupo[b].vEl.CompareTo(grupo[a].vEl));

            var posicoes = new (double uC, double vC)[n];
            for (int k = 0; k < esq.Count; k++)
                posicoes[esq[k]] = (uEsq, vTopo - k * _vStepG);
            for (int k = 0; k < dir.Count; k++)
                posicoes[dir[k]] = (uDir, vTopo - k * _vStepG);

            return posicoes.ToList();
        }

        private List<(double uC, double vC)> TentarCascata(
            List<AlvoEntry> grupo, string lado,
            double uEsq, double uDir, double vTopo)
        {
            double uBase = lado == "esq" ? uEsq : uDir;
            // Inset de 0.5 mm evita encaixe visualmente "colado" na borda do alvo.
            double inset = MmP(0.5);
            // Odd-indexed tags are shifted outward by a full tag width plus four insets and
            // dropped half a step. Index 0 sits at (uBase, vTopo), index 1 at (uBase+uDesl,
            // vTopo-_vStepG/2), and index 2 at (uBase, vTopo-_vStepG).
            double uDesl = lado == "esq" ? -(_meiaUG * 2 + inset * 4) : (_meiaUG * 2 + inset * 4);

            return grupo.Select((e, i) =>
            {
                int nível   = i / 2;
                bool offset = i % 2 == 1;
                double u = offset ? uBase + uDesl : uBase;
                double v = vTopo - nível * _vStepG - (offset ? _vStepG / 2 : 0);
                return (u, v);
            }).ToList();
        }

        private List<(double uC, double vC)> TentarEscalonado(
            List<AlvoEntry> grupo, string lado,
            double uEsq, double uDir, double vTopo)
        {
            double uBase   = lado == "esq" ? uEsq : uDir;
            double inset   = MmP(0.5);
            // A diagonal staircase: each next tag moves outward by one tag width plus an inset and
            // down by half a tag height plus an inset.
            double uStep   = lado == "esq" ? -(_tagLargG + inset) : (_tagLargG + inset);
            double vStep   = _meiaVG + inset;

            return grupo.Select((e, i) => (uBase + i * uStep, vTopo - i * vStep)).ToList();
        }

        private List<(double uC, double vC)> TentarPush(
            List<AlvoEntry> grupo, string lado,
            List<(double uC, double vC, AlvoEntry entry)> tagsSess,
            HashSet<long> idsGrupo)
        {
            double passo = MmP(2.0);
            var posicoes = new List<(double uC, double vC)>();

            foreach (var e in grupo)
            {
                double mu = e.meiaU;
                double mv = e.meiaV;

                // Each tag gets its own copy of the group ids, so all group members are ignored as
                // obstacles while that tag is pushed.
                var ignorarIds = new HashSet<long>(idsGrupo);

                // Empurra a cabeça em passos de 2 mm até ficar livre (no máximo MAX_PUSH_ITER passos).
                double uC = lado == "dir" ? e.uEl + e.raioU + _offset + mu : e.uEl - e.raioU - _offset - mu;
                double vC = e.vConn;

                // When every iteration fails, the loop still moves the head one step after the
                // last check, so it ends MAX_PUSH_ITER steps out. Heads pushed in this loop are
                // not added to tagsSess, so they are not scored against one another.
                for (int i = 0; i < MAX_PUSH_ITER; i++)
                {
                    if (ScorePosCabeca(uC, vC, mu, mv, tagsSess, ignorarIds) == 0) break;
                    uC += (lado == "dir" ? passo : -passo);
                }

                posicoes.Add((uC, vC));
            }

            return posicoes;
        }
    }
}
