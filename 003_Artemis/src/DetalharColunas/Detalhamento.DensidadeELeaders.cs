/*
 * Builds an obstacle density field and leader-crossing penalties, all in the view's UV plane, to
 * guide tag placement, plus a debug drawing of group bounding boxes. ConstruirMapaDensidade must
 * run before the density queries: it rebuilds _pontosDensidade and _obstaculosLeaderRelevantes
 * from _obstaculos, and DensidadeEm and its wrappers read only those points. A leader is modelled
 * as two axis-aligned legs meeting at the elbow from CotoveloLeaderUv, so every crossing test
 * reduces to segment/segment or segment/box checks. MmP(1.0) serves as the per-mm scale: UV
 * differences are divided by it to get mm, and it is also used directly as a 1 mm tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharColunas {
    public partial class Detalhamento : IExternalCommand {
        // --- DEBUG (apenas programador): desenha o grupo do algoritmo de afastamento como quads verdes ---

        private void DesenharGruposDebug(List<List<TuboEntry>> grupos) {
            // Runs only when DEBUG_OBSTACULOS is set, so normal runs create no debug curves.
            if (!DEBUG_OBSTACULOS) return;
            if (grupos == null || grupos.Count == 0) return;
            if (_view == null || _doc == null) return;

            // PtDeUv uses this point to map UV back to model points: the crop box origin, or
            // XYZ.Zero when there is none.
            var refPt = _ObterRefPtDebug();
            var createdIds = new List<ElementId>();

            // Desenha dentro de uma transação para persistir; depois aplica cor.
            using (Transaction t = new Transaction(_doc, "RaltaTix - Debug Grupos")) {
                // All curves and their colour overrides are made inside one transaction, and the
                // commit below keeps them in the document.
                t.Start();

                foreach (var grupo in grupos) {
                    // The empty catch skips only the failing group, so the other groups are still
                    // drawn and the transaction still commits.
                    try {
                        if (grupo == null || grupo.Count == 0) continue;

                        // Caixa envolvente do grupo
                        double uMin = grupo.Min(e => e.uPipe - e.raioFt);
                        double uMax = grupo.Max(e => e.uPipe + e.raioFt);
                        double vMin = grupo.Min(e => e.vPipe - e.raioFt);
                        double vMax = grupo.Max(e => e.vPipe + e.raioFt);

                        // Corners go A(min,min), B(max,min), C(max,max), D(min,max), so each
                        // consecutive pair, and D back to A, is one rectangle edge.
                        var pA = PtDeUv(uMin, vMin, refPt);
                        var pB = PtDeUv(uMax, vMin, refPt);
                        var pC = PtDeUv(uMax, vMax, refPt);
                        var pD = PtDeUv(uMin, vMax, refPt);

                        // createdIds collects only the ids made in this call, so the green
                        // override touches nothing drawn earlier.
                        DrawQuadDbg(pA, pB, pC, pD, createdIds);
                    } catch {
                    }
                }

                // Aplica verde apenas nos elementos criados nesta chamada
                AplicarCorDebug(createdIds, new Autodesk.Revit.DB.Color(0, 160, 0));
                t.Commit();
            }
        }

        /// <summary>
        /// Each edge has its own try, so if one edge cannot be created (for example a zero-width
        /// group) the other edges are still drawn and recorded.
        /// </summary>
        private void DrawQuadDbg(XYZ p1, XYZ p2, XYZ p3, XYZ p4, List<ElementId> acc) {
            try {
                var dc1 = _doc.Create.NewDetailCurve(_view, Line.CreateBound(p1, p2));
                if (dc1 != null) acc.Add(dc1.Id);
            } catch {
            }

            try {
                var dc2 = _doc.Create.NewDetailCurve(_view, Line.CreateBound(p2, p3));
                if (dc2 != null) acc.Add(dc2.Id);
            } catch {
            }

            try {
                var dc3 = _doc.Create.NewDetailCurve(_view, Line.CreateBound(p3, p4));
                if (dc3 != null) acc.Add(dc3.Id);
            } catch {
            }

            try {
                var dc4 = _doc.Create.NewDetailCurve(_view, Line.CreateBound(p4, p1));
                if (dc4 != null) acc.Add(dc4.Id);
            } catch {
            }
        }

        /// <summary>
        /// Builds one override and applies it to each id; a failing id is skipped and the loop goes
        /// on.
        /// </summary>
        private void AplicarCorDebug(List<ElementId> ids, Autodesk.Revit.DB.Color cor) {
            if (ids == null || ids.Count == 0) return;
            if (cor == null) return;

            try {
                var ogs = new OverrideGraphicSettings();
                ogs.SetProjectionLineColor(cor);
                // espessura maior para facilitar ver quais elementos estão em grupos
                ogs.SetProjectionLineWeight(5);

                foreach (var id in ids) {
                    try {
                        _view.SetElementOverrides(id, ogs);
                    } catch {
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// Transforms the crop box's local origin into model coordinates; with no view, no crop box
        /// or an exception it returns XYZ.Zero.
        /// </summary>
        private XYZ _ObterRefPtDebug() {
            try {
                var cb = _view?.CropBox;
                if (cb != null) return cb.Transform.OfPoint(new XYZ(0, 0, 0));
            } catch {
            }

            return XYZ.Zero;
        }

        // ---- heat map / mapa de densidade de obstáculos ----

        private void ConstruirMapaDensidade() {
            // Both lists are replaced on each call, so no stale points remain; with no obstacles
            // they are left empty, not null.
            _pontosDensidade = new List<PontoDensidade>();
            _obstaculosLeaderRelevantes = new List<ObstaculoRect>();
            if (_obstaculos == null || _obstaculos.Count == 0) return;

            // Keeps only leader lines, head tags and annotation text, the types
            // PenalidadeLeaderContraExternos scores in its second pass.
            foreach (var ob in _obstaculos) {
                if (ob.tipo == TipoObstaculo.LinhaChamada ||
                    ob.tipo == TipoObstaculo.HeadTag ||
                    ob.tipo == TipoObstaculo.TextoAnotacao) {
                    _obstaculosLeaderRelevantes.Add(ob);
                }
            }

            // A zero scale would make every division below infinite, so the map is left empty.
            double mmPerU = MmP(1.0);
            if (mmPerU < 1e-12) return;

            foreach (var ob in _obstaculos) {
                try {
                    // Weight is the obstacle area in mm², from half-extents hU and hV;
                    // half-extents of 5 mm each give 10 × 10 = 100 mm².
                    double wMm2Ob = (2.0 * ob.hU / mmPerU) * (2.0 * ob.hV / mmPerU);
                    // Zero-size, NaN or infinite areas are dropped, so each point that is kept has
                    // a finite positive weight.
                    if (wMm2Ob <= 0 || double.IsNaN(wMm2Ob) || double.IsInfinity(wMm2Ob)) continue;
                    // Clamps large obstacles to DENS_PESO_MAX_MM2 so a single big element cannot
                    // dominate the whole field.
                    if (wMm2Ob > DENS_PESO_MAX_MM2) wMm2Ob = DENS_PESO_MAX_MM2;

                    _pontosDensidade.Add(new PontoDensidade {
                        u = ob.cU,
                        v = ob.cV,
                        w = wMm2Ob,
                        id = ob.id
                    });
                } catch {
                }
            }
        }

        // Densidade nos UV dados (mm² de obstáculo ponderado pelo inverso do quadrado da distância)
        private double DensidadeEm(double u, double v, HashSet<long> ignorarIds = null) {
            // With no density points every location has density 0.
            if (_pontosDensidade == null || _pontosDensidade.Count == 0) return 0;

            double mmPerU = MmP(1.0);
            if (mmPerU < 1e-12) return 0;

            double dens = 0;
            foreach (var p in _pontosDensidade) {
                // ignorarIds lets the caller leave out chosen elements, such as the one being
                // placed, so they do not count as crowding.
                if (ignorarIds != null && ignorarIds.Contains(p.id)) continue;

                double dUmm = (u - p.u) / mmPerU;
                double dVmm = (v - p.v) / mmPerU;
                double dist2 = dUmm * dUmm + dVmm * dVmm;

                // Each obstacle adds its area divided by squared distance plus 25 mm². The 25
                // keeps the value finite when the point sits on the obstacle centre. For example,
                // w = 100 gives 4 at distance 0, 2 at 5 mm and 0.8 at 10 mm.
                dens += p.w / (dist2 + DENS_EPS_MM2);
            }

            return dens;
        }

        // Densidade normalizada em [0,1)
        private double DensidadeNormalizada(double u, double v, HashSet<long> ignorarIds = null) {
            // d / (d + DENS_K) maps any positive density into [0,1): d equal to DENS_K gives 0.5,
            // and three times DENS_K gives 0.75.
            double d = DensidadeEm(u, v, ignorarIds);
            if (d <= 0) return 0;
            return d / (d + DENS_K);
        }

        /// <summary>
        /// Scales the normalized density to integer score points: a normalized value of 0.5 yields
        /// half of DENS_PONTOS_SCORE, rounded.
        /// </summary>
        private int PontosDensidadeScore(double u, double v, HashSet<long> ignorarIds = null) {
            double dn = DensidadeNormalizada(u, v, ignorarIds);
            return (int)Math.Round(DENS_PONTOS_SCORE * dn);
        }

        /// <summary>
        /// Compares the two candidate sides at the same V.
        /// </summary>
        private bool LadoDireitoMenosDenso(double uEsq, double uDir, double v, HashSet<long> ignorarIds = null) {
            double dEsq = DensidadeNormalizada(uEsq, v, ignorarIds);
            double dDir = DensidadeNormalizada(uDir, v, ignorarIds);
            // The right side wins only when it is less dense by more than the LEADER_SEG_MIN_FT
            // margin; ties and near-ties return false, which favours the left.
            return dDir < dEsq - LEADER_SEG_MIN_FT;
        }

        /// <summary>
        /// Maps each obstacle type to its placement weight; emGrupo matters only for types that
        /// reach the default branch.
        /// </summary>
        private int PesoDoObstaculo(TipoObstaculo tipo, bool emGrupo) {
            switch (tipo) {
                case TipoObstaculo.HeadTag: return PESO_OBST_HEADTAG;
                case TipoObstaculo.TextoAnotacao: return PESO_OBST_TEXTO;
                case TipoObstaculo.LinhaChamada: return PESO_OBST_INDIC;
                case TipoObstaculo.Acessorio: return PESO_OBST_ACESSORIO;
                case TipoObstaculo.PecaHidro: return PESO_OBST_PECA_HIDRO;
                case TipoObstaculo.OutroFisico: return PESO_OBST_OUTRO;
                // The two detail-marker types use the literal weights 2 and 1 rather than named
                // constants.
                case TipoObstaculo.MarcadorDetalheCabeca: return 2;
                case TipoObstaculo.MarcadorDetalheLinha: return 1;
                // ElementoFisico and any type not listed above land here.
                default: return emGrupo ? PESO_OBST_FISICO_GRUPO : PESO_OBST_FISICO;
            }
        }

        private int PesoDoObstaculoLeader(TipoObstaculo tipo) {
            // Integer division halves and truncates: a weight of 5 becomes 2, and the
            // MarcadorDetalheLinha weight of 1 becomes 0.
            return PesoDoObstaculo(tipo, false) / 2;
        }

        // comprimento físico da leader em mm (2 segmentos, 1 cotovelo)
        private double ComprimentoLeaderMm(
            double uTag, double vTag,
            double uPipe, double vPipe,
            bool leaderVertical) {

            // Adds the lengths of both legs through the elbow: tag (0,0) and pipe (3,4) with
            // leaderVertical give elbow (0,4) and legs 4 and 3, so 7 units rather than the
            // straight 5.
            var (cU, cV) = CotoveloLeaderUv(uTag, vTag, uPipe, vPipe, leaderVertical);
            double d1Ft = Math.Sqrt((cU - uTag) * (cU - uTag) + (cV - vTag) * (cV - vTag));
            double d2Ft = Math.Sqrt((uPipe - cU) * (uPipe - cU) + (vPipe - cV) * (vPipe - cV));
            double mmPerU = MmP(1.0);
            // Returns 0 when the scale is unusable instead of dividing by it.
            return mmPerU > 1e-12 ? (d1Ft + d2Ft) / mmPerU : 0;
        }

        // ---- helpers compartilhados para cruzamento de leaders ----

        // retorna true se o obstáculo é um "elemento físico" cujo cruzamento com leaders
        // é uma razão válida para penalidade/reposicionamento.
        private static bool EhFisico(TipoObstaculo t) {
            // Leader lines, head tags and annotation text are excluded here because the penalty
            // code scores them in its own pass with their own weights.
            return t == TipoObstaculo.ElementoFisico ||
                   t == TipoObstaculo.Acessorio ||
                   t == TipoObstaculo.PecaHidro ||
                   t == TipoObstaculo.OutroFisico ||
                   t == TipoObstaculo.MarcadorDetalheCabeca ||
                   t == TipoObstaculo.MarcadorDetalheLinha;
        }

        // calcula o ponto do cotovelo da leader (Γ):
        //   leaderVertical=true:  desce/sobe vertical a partir da tag, depois horizontal até o pipe
        //   leaderVertical=false: anda horizontal a partir da tag, depois vertical até o pipe
        private static (double cU, double cV) CotoveloLeaderUv(double uTag, double vTag,
                                                                double uPipe, double vPipe,
                                                                bool leaderVertical) {
            // Vertical keeps the tag's U and takes the pipe's V; tag (1,5) and pipe (4,2) give
            // elbow (1,2) when vertical and (4,5) when horizontal.
            return leaderVertical ? (uTag, vPipe) : (uPipe, vTag);
        }

        // detecta cruzamento entre dois segmentos (P1→P2 e P3→P4) em UV
        private static bool SegmentosSeCruzamUv(double aU, double aV, double bU, double bV,
                                                  double cU, double cV, double dU, double dV) {
            // A segment shorter than LEADER_SEG_MIN_FT on both axes, such as a leg whose elbow
            // coincides with the tag, never counts as crossing.
            if (Math.Abs(bU - aU) < LEADER_SEG_MIN_FT && Math.Abs(bV - aV) < LEADER_SEG_MIN_FT)
                return false;
            if (Math.Abs(dU - cU) < LEADER_SEG_MIN_FT && Math.Abs(dV - cV) < LEADER_SEG_MIN_FT)
                return false;

            // d1 and d2 give the side of A and B relative to line CD; d3 and d4 give the side of C
            // and D relative to line AB.
            double d1 = Cruz(cU, cV, dU, dV, aU, aV);
            double d2 = Cruz(cU, cV, dU, dV, bU, bV);
            double d3 = Cruz(aU, aV, bU, bV, cU, cV);
            double d4 = Cruz(aU, aV, bU, bV, dU, dV);

            // A proper crossing needs strictly opposite signs for both pairs, meaning each segment
            // straddles the other's line.
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) &&
                ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
                return true;

            // Touching and collinear cases: a zero cross product means the point lies on the other
            // line, and NoSegmento then checks that it falls within that segment's extent.
            if (Math.Abs(d1) < 1e-12 && NoSegmento(cU, cV, dU, dV, aU, aV)) return true;
            if (Math.Abs(d2) < 1e-12 && NoSegmento(cU, cV, dU, dV, bU, bV)) return true;
            if (Math.Abs(d3) < 1e-12 && NoSegmento(aU, aV, bU, bV, cU, cV)) return true;
            if (Math.Abs(d4) < 1e-12 && NoSegmento(aU, aV, bU, bV, dU, dV)) return true;

            return false;
        }

        /// <summary>
        /// 2D cross product of (p2−p1) and (p3−p1): positive when p3 is left of p1→p2, negative
        /// when right, zero when collinear; (0,0),(1,0),(0,1) gives 1.
        /// </summary>
        private static double Cruz(double p1U, double p1V, double p2U, double p2V,
                                      double p3U, double p3V) {
            return (p2U - p1U) * (p3V - p1V) - (p2V - p1V) * (p3U - p1U);
        }

        /// <summary>
        /// Bounding-box containment padded by LEADER_SEG_MIN_FT; it means "on the segment" only
        /// because callers first require collinearity.
        /// </summary>
        private static bool NoSegmento(double p1U, double p1V, double p2U, double p2V,
                                          double p3U, double p3V) {
            return p3U >= Math.Min(p1U, p2U) - LEADER_SEG_MIN_FT && p3U <= Math.Max(p1U, p2U) + LEADER_SEG_MIN_FT &&
                   p3V >= Math.Min(p1V, p2V) - LEADER_SEG_MIN_FT && p3V <= Math.Max(p1V, p2V) + LEADER_SEG_MIN_FT;
        }

        private static bool SegmentoCruzaAabbUv(double aU, double aV, double bU, double bV,
                                                 double uMin, double vMin, double uMax, double vMax) {
            // An endpoint strictly inside the box counts as a crossing, which also catches a
            // segment lying fully inside; otherwise the four edges are tested.
            if (aU > uMin && aU < uMax && aV > vMin && aV < vMax) return true;
            if (bU > uMin && bU < uMax && bV > vMin && bV < vMax) return true;
            if (SegmentosSeCruzamUv(aU, aV, bU, bV, uMin, vMin, uMax, vMin)) return true;
            if (SegmentosSeCruzamUv(aU, aV, bU, bV, uMax, vMin, uMax, vMax)) return true;
            if (SegmentosSeCruzamUv(aU, aV, bU, bV, uMax, vMax, uMin, vMax)) return true;
            if (SegmentosSeCruzamUv(aU, aV, bU, bV, uMin, vMax, uMin, vMin)) return true;
            return false;
        }

        private static bool SegmentoCruzaObstaculoUv(double aU, double aV, double bU, double bV,
                                                       ObstaculoRect ob) {
            // sinA exactly 0 means an unrotated obstacle, so the plain box test is used.
            if (ob.sinA == 0) {
                return SegmentoCruzaAabbUv(aU, aV, bU, bV,
                    ob.cU - ob.hU, ob.cV - ob.hV, ob.cU + ob.hU, ob.cV + ob.hV);
            }

            // Endpoints are moved into the obstacle's local frame (shifted to its centre, then
            // rotated by −A), where it becomes an origin-centred box; with A = 90°, rel (0,2) maps
            // to l = 2, t = 0.
            double relAU = aU - ob.cU, relAV = aV - ob.cV;
            double relBU = bU - ob.cU, relBV = bV - ob.cV;

            double lA = relAU * ob.cosA + relAV * ob.sinA;
            double tA = -relAU * ob.sinA + relAV * ob.cosA;
            double lB = relBU * ob.cosA + relBV * ob.sinA;
            double tB = -relBU * ob.sinA + relBV * ob.cosA;

            return SegmentoCruzaAabbUv(lA, tA, lB, tB,
                -ob.hU, -ob.hV, ob.hU, ob.hV);
        }

        /// <summary>
        /// The two leaders cross if any leg of one meets any leg of the other (four pairs) or runs
        /// parallel and flush against it.
        /// </summary>
        private bool LeadersSeCruzamUv(double tag1U, double tag1V, double pipe1U, double pipe1V, bool lv1,
                                         double tag2U, double tag2V, double pipe2U, double pipe2V, bool lv2) {
            var (c1U, c1V) = CotoveloLeaderUv(tag1U, tag1V, pipe1U, pipe1V, lv1);
            var (c2U, c2V) = CotoveloLeaderUv(tag2U, tag2V, pipe2U, pipe2V, lv2);

            if (SegmentosSeCruzamUv(tag1U, tag1V, c1U, c1V, tag2U, tag2V, c2U, c2V)) return true;
            if (SegmentosSeCruzamUv(tag1U, tag1V, c1U, c1V, c2U, c2V, pipe2U, pipe2V)) return true;
            if (SegmentosSeCruzamUv(c1U, c1V, pipe1U, pipe1V, tag2U, tag2V, c2U, c2V)) return true;
            if (SegmentosSeCruzamUv(c1U, c1V, pipe1U, pipe1V, c2U, c2V, pipe2U, pipe2V)) return true;

            // sobreposição colinear/paralela (linhas quase encostadas e paralelas)
            if (SegmentosParalelosColados(tag1U, tag1V, c1U, c1V, tag2U, tag2V, c2U, c2V)) return true;
            if (SegmentosParalelosColados(tag1U, tag1V, c1U, c1V, c2U, c2V, pipe2U, pipe2V)) return true;
            if (SegmentosParalelosColados(c1U, c1V, pipe1U, pipe1V, tag2U, tag2V, c2U, c2V)) return true;
            if (SegmentosParalelosColados(c1U, c1V, pipe1U, pipe1V, c2U, c2V, pipe2U, pipe2V)) return true;

            return false;
        }

        // trata sobreposição colinear/paralela: linhas quase encostadas e paralelas
        // são consideradas cruzando mesmo sem interseção geométrica pura
        private bool SegmentosParalelosColados(double a0U, double a0V, double a1U, double a1V,
                                                 double b0U, double b0V, double b1U, double b1V) {
            // Tolerances are 1 mm for alignment and 2 mm for minimum length and overlap; only
            // near-horizontal or near-vertical segments qualify, so diagonals return false.
            double tol = MmP(1.0);
            double larguraMin = MmP(2.0);

            bool aHoriz = Math.Abs(a1V - a0V) <= tol && Math.Abs(a1U - a0U) > larguraMin;
            bool aVert = Math.Abs(a1U - a0U) <= tol && Math.Abs(a1V - a0V) > larguraMin;
            bool bHoriz = Math.Abs(b1V - b0V) <= tol && Math.Abs(b1U - b0U) > larguraMin;
            bool bVert = Math.Abs(b1U - b0U) <= tol && Math.Abs(b1V - b0V) > larguraMin;

            if (aHoriz && bHoriz) {
                // ambos horizontais: checar alinhamento em V e sobreposição em U
                if (Math.Abs(a0V - b0V) > tol) return false;
                // Overlap is the shared span; a from 0 to 10 mm and b from 7 to 20 mm overlap by 3
                // mm, which exceeds 2 mm, so they count as crossing.
                double overlapMin = Math.Max(Math.Min(a0U, a1U), Math.Min(b0U, b1U));
                double overlapMax = Math.Min(Math.Max(a0U, a1U), Math.Max(b0U, b1U));
                return overlapMax - overlapMin > larguraMin;
            }

            if (aVert && bVert) {
                // ambos verticais: checar alinhamento em U e sobreposição em V
                if (Math.Abs(a0U - b0U) > tol) return false;
                double overlapMin = Math.Max(Math.Min(a0V, a1V), Math.Min(b0V, b1V));
                double overlapMax = Math.Min(Math.Max(a0V, a1V), Math.Max(b0V, b1V));
                return overlapMax - overlapMin > larguraMin;
            }

            return false;
        }

        /// <summary>
        /// Sums penalties for one candidate leader against other tags' leaders, heads and pipes,
        /// then leader-type obstacles, then physical obstacles.
        /// </summary>
        private int PenalidadeLeaderContraExternos(
            TuboEntry e,
            double uTag, double vTag, bool leaderVertical,
            List<(double tagU, double tagV, TuboEntry ref2)> outrasTags,
            HashSet<long> ignorarIds) {

            int pen = 0;
            long elId = 0;
            // If reading ElId throws, elId stays 0.
            try {
                elId = e.ElId;
            } catch {
            }

            // The elbow of the leader under test is computed once and reused for every obstacle
            // test below.
            var (gammaU, gammaV) = CotoveloLeaderUv(uTag, vTag, e.uPipe, e.vPipe, leaderVertical);

            // outras leaders (outras tags)
            if (outrasTags != null) {
                foreach (var (otU, otV, otRef) in outrasTags) {
                    if (otRef == null) continue;

                    long otId = 0;
                    try {
                        otId = otRef.ElId;
                    } catch {
                    }

                    // Skips tags of the same element; when both ids fell back to 0, that tag is
                    // skipped too.
                    if (otId == elId) continue;
                    if (ignorarIds != null && ignorarIds.Contains(otId)) continue;

                    // par inteiro (tag1→cot1→p1) vs (tag2→cot2→p2)
                    if (LeadersSeCruzamUv(uTag, vTag, e.uPipe, e.vPipe, leaderVertical,
                                           otU, otV, otRef.uPipe, otRef.vPipe, otRef.leaderVertical)) {
                        pen += PESO_CRUZA_LEADER;
                    }

                    // cabeça da outra tag: dois trechos separadamente
                    // (tag→cotovelo) e (cotovelo→pipe)
                    var rh = ObstaculoRect.FromAABB(otU - _meiaU, otV - _meiaV,
                                                 otU + _meiaU, otV + _meiaV,
                                                 otId, TipoObstaculo.HeadTag);
                    if (SegmentoCruzaObstaculoUv(uTag, vTag, gammaU, gammaV, rh) ||
                        SegmentoCruzaObstaculoUv(gammaU, gammaV, e.uPipe, e.vPipe, rh)) {
                        pen += PESO_LEADER_HEAD;
                    }

                    // raio do tubo da outra tag: dois trechos separadamente
                    // (tag→cotovelo) e (cotovelo→pipe)
                    double otTagRadFt = Math.Max(otRef.raioFt, MmP(1.0));
                    rh = ObstaculoRect.FromAABB(otRef.uPipe - otTagRadFt, otRef.vPipe - otTagRadFt,
                                                 otRef.uPipe + otTagRadFt, otRef.vPipe + otTagRadFt,
                                                 otId, TipoObstaculo.HeadTag);
                    if (SegmentoCruzaObstaculoUv(uTag, vTag, gammaU, gammaV, rh) ||
                        SegmentoCruzaObstaculoUv(gammaU, gammaV, e.uPipe, e.vPipe, rh)) {
                        pen += PESO_LEADER_TEXTO;
                    }
                }
            }

            // obstáculos de linha de chamada / Head Tag / texto de anotação extraídos no pré-passe
            var obsLeaderRel = _obstaculosLeaderRelevantes ?? _obstaculos;
            if (obsLeaderRel != null) {
                foreach (var ob in obsLeaderRel) {
                    if (ob.id == elId) continue;
                    if (ignorarIds != null && ignorarIds.Contains(ob.id)) continue;

                    int pesoOb;
                    switch (ob.tipo) {
                        case TipoObstaculo.LinhaChamada:
                            pesoOb = PESO_CRUZA_LEADER;
                            break;
                        case TipoObstaculo.HeadTag:
                            pesoOb = PESO_LEADER_HEAD;
                            break;
                        case TipoObstaculo.TextoAnotacao:
                            pesoOb = PESO_LEADER_TEXTO;
                            break;
                        // Other types are skipped here because the physical pass below scores
                        // them.
                        default:
                            continue;
                    }

                    // Either leg hitting the obstacle adds its weight once, even when both legs
                    // cross it.
                    if (SegmentoCruzaObstaculoUv(uTag, vTag, gammaU, gammaV, ob)
                        || SegmentoCruzaObstaculoUv(gammaU, gammaV, e.uPipe, e.vPipe, ob)) {
                        pen += pesoOb;
                    }
                }
            }

            // elementos físicos
            if (_obstaculos != null) {
                foreach (var ob in _obstaculos) {
                    if (ob.id == elId) continue;
                    if (ignorarIds != null && ignorarIds.Contains(ob.id)) continue;

                    // Physical obstacles use the halved leader weight from PesoDoObstaculoLeader.
                    if (EhFisico(ob.tipo)) {
                        if (SegmentoCruzaObstaculoUv(uTag, vTag, gammaU, gammaV, ob)
                            || SegmentoCruzaObstaculoUv(gammaU, gammaV, e.uPipe, e.vPipe, ob)) {
                            pen += PesoDoObstaculoLeader(ob.tipo);
                        }
                    }
                }
            }

            // Zero means no crossings were found against any other leader, annotation or physical
            // obstacle.
            return pen;
        }
    }
}
