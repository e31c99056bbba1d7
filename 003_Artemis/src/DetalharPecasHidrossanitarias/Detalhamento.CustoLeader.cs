/*
 * Scores candidate positions for a tag's head and its leader in the view's 2-D uv plane, and loads
 * the weights and switches for that score from configuration. Each leader is routed as an
 * orthogonal path with one elbow, from the tag to the delivery point. Its segments are tested
 * against obstacle rectangles, whether axis-aligned or rotated, and against the heads and leaders
 * of the other tags in the batch. Leaders are also tested against each other, with a crossing test
 * plus a test for parallel segments lying on each other. Cheap bounding-box rejections run before
 * each exact segment test, and spatial grids and a density map support the scoring. Shared
 * counters are reset by ZerarTelemetriaLeader and written out by LogarResumoCustoLeader.
 */
using Artemis.Acesso;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento : IExternalCommand
    {

        // Tipo físico do obstáculo pela categoria: acessório, peça hidrossanitária, outro
        // físico (equipamento mecânico, modelo genérico); o resto é elemento físico.
        private static TipoObstaculo TipoFisicoDaCategoria(BuiltInCategory cat)
        {
            switch (cat)
            {
                case BuiltInCategory.OST_PipeAccessory:
                    return TipoObstaculo.Acessorio;
                case BuiltInCategory.OST_PlumbingFixtures:
                    return TipoObstaculo.PecaHidro;
                case BuiltInCategory.OST_MechanicalEquipment:
                case BuiltInCategory.OST_GenericModel:
                    return TipoObstaculo.OutroFisico;
                default:
                    return TipoObstaculo.ElementoFisico;
            }
        }

        // Pesos por tipo de obstáculo, lidos da configuração e limitados ao teto do conflito de tag.
        private void CarregarPesosObstaculoPeca()
        {
            // Each weight passes its current value as the fallback to LerIntCfg, so a
            // configuration key overrides it. ClampPeso keeps these weights in
            // 1..PESO_CONFLITO_TAG, so a physical obstacle always costs at least one point.
            PESO_OBST_FISICO = ClampPeso(LerIntCfg("peca_peso_obst_fisico", PESO_OBST_FISICO));
            // The accessory weight is clamped to 0..PESO_CONFLITO_TAG instead, so configuration
            // can set it to zero and let accessories be overlapped for free. The plumbing-fixture
            // weight two lines down works the same way.
            PESO_OBST_ACESSORIO = Math.Max(0, Math.Min(PESO_CONFLITO_TAG, LerIntCfg("peca_peso_obst_acessorio", PESO_OBST_ACESSORIO)));
            PESO_OBST_OUTRO = ClampPeso(LerIntCfg("peca_peso_obst_outro", PESO_OBST_OUTRO));
            PESO_OBST_PECA_HIDRO = Math.Max(0, Math.Min(PESO_CONFLITO_TAG, LerIntCfg("peca_peso_obst_peca_hidro", PESO_OBST_PECA_HIDRO)));
            PESO_OBST_CONECTOR_PECA = ClampPeso(LerIntCfg("peca_peso_obst_conector_peca", PESO_OBST_CONECTOR_PECA));
            // The connector zone in millimetres is stored as read, with no clamping.
            CONECTOR_PECA_ZONA_MM = LerDoubleCfg("peca_conector_peca_zona_mm", CONECTOR_PECA_ZONA_MM);
            CONECTOR_PECA_LIGADO = LerBoolCfg("peca_conector_peca", CONECTOR_PECA_LIGADO);
            PESO_OBST_TEXTO = ClampPeso(LerIntCfg("peca_peso_obst_texto", PESO_OBST_TEXTO));
            PESO_OBST_HEADTAG = ClampPeso(LerIntCfg("peca_peso_obst_headtag", PESO_OBST_HEADTAG));
            PESO_OBST_INDIC = ClampPeso(LerIntCfg("peca_peso_obst_indicacao", PESO_OBST_INDIC));
            // Leader-over-text uses the wider 0..20000 range of ClampPesoAlto, so it may exceed
            // the tag-conflict ceiling that bounds the head weights.
            PESO_LEADER_TEXTO = ClampPesoAlto(LerIntCfg("peca_peso_leader_texto", PESO_LEADER_TEXTO));
            PESOS_UNIFICADOS = LerBoolCfg("peca_pesos_unificados", PESOS_UNIFICADOS);
        }
        /// <summary>
        /// Clamps a head weight to 1..PESO_CONFLITO_TAG: 0 or a negative value becomes 1, and
        /// anything above the ceiling becomes the ceiling itself.
        /// </summary>
        private static int ClampPeso(int v)
        {
            if (v < 1) return 1;
            if (v > PESO_CONFLITO_TAG) return PESO_CONFLITO_TAG;
            return v;
        }
        /// <summary>
        /// Forwards to the shared configuration reader so the calls above stay short.
        /// </summary>
        private static int LerIntCfg(string chave, int padrao) =>
            Artemis.BackEnd.Detalhamento.CfgLeitura.LerIntCfg(chave, padrao);

        #region Custo da haste e cruzamento de leaders

        /// <summary>Roteamento ortogonal de uma tag até o ponto de entrega, com um cotovelo.</summary>
        private static RoteamentoTag RoteamentoDaTag(double u, double v, double uConn, double vConn)
        {
            double dU = uConn - u;                         // braço HORIZONTAL entre tag e entrega
            double dV = vConn - v;                         // braço VERTICAL
            double cotU, cotV;
            // The longer arm is drawn first from the tag, and ties go horizontal-first. With tag
            // (0,0) and delivery (10,3), |dU|=10 ≥ 3, so the elbow is (10,0): a horizontal run
            // followed by a vertical drop of 3.
            if (Math.Abs(dU) >= Math.Abs(dV)) { cotU = uConn; cotV = v; }
            else                              { cotU = u;     cotV = vConn; }
            // reto marks a route whose second arm is shorter than LEADER_SEG_MIN_FT. Callers then
            // test only tag→elbow, which already reaches the delivery point within that tolerance.
            return new RoteamentoTag
            {
                cotU = cotU, cotV = cotV, uFim = uConn, vFim = vConn,
                reto = Math.Abs(cotU - uConn) < LEADER_SEG_MIN_FT &&
                       Math.Abs(cotV - vConn) < LEADER_SEG_MIN_FT
            };
        }

        /// <summary>Roteamento da tag até o ponto de entrega do alvo.</summary>
        private static RoteamentoTag RoteamentoDaTag(double u, double v, AlvoEntry e)
            => RoteamentoDaTag(u, v, e.uConn, e.vConn);

        /// <summary>Orientação de cruzamento em 2-D uv.</summary>
        private static double CruzUv(double p1U, double p1V, double p2U, double p2V, double p3U, double p3V)
            => (p2U - p1U) * (p3V - p1V) - (p2V - p1V) * (p3U - p1U);

        /// <summary>Ponto p3 está dentro da caixa min/max do segmento p1–p2 (com tolerância de desenho).</summary>
        private static bool NoSegmentoUv(double p1U, double p1V, double p2U, double p2V, double p3U, double p3V)
        {
            // The box is widened by LEADER_SEG_MIN_FT on every side, so a collinear point just
            // past an endpoint still counts as touching.
            double uMin = Math.Min(p1U, p2U) - LEADER_SEG_MIN_FT, uMax = Math.Max(p1U, p2U) + LEADER_SEG_MIN_FT;
            double vMin = Math.Min(p1V, p2V) - LEADER_SEG_MIN_FT, vMax = Math.Max(p1V, p2V) + LEADER_SEG_MIN_FT;
            return p3U >= uMin && p3U <= uMax && p3V >= vMin && p3V <= vMax;
        }

        /// <summary>
        /// Interseção dos segmentos a–b e c–d em uv: cobre o teste de
        /// orientação (<c>CruzUv</c>) e os casos colineares em que algum vértice cai dentro do outro
        /// segmento (<c>NoSegmentoUv</c>). Segmentos de comprimento ≈ 0 nunca cruzam nada.
        /// </summary>
        private static bool SegmentosSeCruzamUv(double aU, double aV, double bU, double bV,
            double cU, double cV, double dU, double dV)
        {
            // A segment shorter than the minimum in both axes is treated as a point and never
            // crosses anything, which keeps a collapsed second arm from scoring.
            if (Math.Abs(bU - aU) < LEADER_SEG_MIN_FT && Math.Abs(bV - aV) < LEADER_SEG_MIN_FT) return false;
            if (Math.Abs(dU - cU) < LEADER_SEG_MIN_FT && Math.Abs(dV - cV) < LEADER_SEG_MIN_FT) return false;
            // d1 and d2 give the side of a and b relative to line c–d: positive is left, negative
            // is right, zero is on the line. d3 and d4 do the same for c and d relative to a–b.
            double d1 = CruzUv(cU, cV, dU, dV, aU, aV);
            double d2 = CruzUv(cU, cV, dU, dV, bU, bV);
            double d3 = CruzUv(aU, aV, bU, bV, cU, cV);
            double d4 = CruzUv(aU, aV, bU, bV, dU, dV);
            // A proper crossing needs strictly opposite signs in both pairs. For example a=(0,0),
            // b=(2,2), c=(0,2), d=(2,0) gives d1=-4, d2=4, d3=4 and d4=-4, so the result is true.
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) &&
                ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return true;
            // Otherwise, an endpoint lying on the other line (cross product below 1e-12) and
            // inside that line's padded box counts as a touch. T-junctions and collinear overlaps
            // therefore also return true.
            if (Math.Abs(d1) < 1e-12 && NoSegmentoUv(cU, cV, dU, dV, aU, aV)) return true;
            if (Math.Abs(d2) < 1e-12 && NoSegmentoUv(cU, cV, dU, dV, bU, bV)) return true;
            if (Math.Abs(d3) < 1e-12 && NoSegmentoUv(aU, aV, bU, bV, cU, cV)) return true;
            if (Math.Abs(d4) < 1e-12 && NoSegmentoUv(aU, aV, bU, bV, dU, dV)) return true;
            return false;
        }

        /// <summary>Segmento em uv corta a caixa [uMin,uMax]×[vMin,vMax]?</summary>
        private static bool SegmentoCruzaAabbUv(double aU, double aV, double bU, double bV,
            double uMin, double vMin, double uMax, double vMax)
        {
            // Uma ponta dentro da caixa também conta.
            if (aU > uMin && aU < uMax && aV > vMin && aV < vMax) return true;
            if (bU > uMin && bU < uMax && bV > vMin && bV < vMax) return true;
            // Interseção com cada aresta da caixa.
            if (SegmentosSeCruzamUv(aU, aV, bU, bV, uMin, vMin, uMax, vMin)) return true;
            if (SegmentosSeCruzamUv(aU, aV, bU, bV, uMax, vMin, uMax, vMax)) return true;
            if (SegmentosSeCruzamUv(aU, aV, bU, bV, uMax, vMax, uMin, vMax)) return true;
            if (SegmentosSeCruzamUv(aU, aV, bU, bV, uMin, vMax, uMin, vMin)) return true;
            // Reached only when the segment lies wholly outside the box. An endpoint strictly
            // inside, or any touch of an edge (including an endpoint on the border, via the
            // collinear branch), has already returned true.
            return false;
        }

        /// <summary>
        /// Segmento em uv corta o obstáculo? Obstáculo rotacionado: o segmento é levado ao
        /// referencial local do retângulo antes do teste de caixa.
        /// </summary>
        private static bool SegmentoCruzaObstaculoUv(double aU, double aV, double bU, double bV, ObstaculoRect ob)
        {
            // An exact zero sine takes the axis-aligned fast path. Any rotation instead turns both
            // endpoints' offsets from the centre by minus the angle, so the obstacle becomes the
            // box [-hU,hU]×[-hV,hV].
            if (ob.sinA == 0.0)
                return SegmentoCruzaAabbUv(aU, aV, bU, bV, ob.cU - ob.hU, ob.cV - ob.hV, ob.cU + ob.hU, ob.cV + ob.hV);
            double daU = aU - ob.cU, daV = aV - ob.cV;
            double dbU = bU - ob.cU, dbV = bV - ob.cV;
            double locAU =  daU * ob.cosA + daV * ob.sinA;
            double locAV = -daU * ob.sinA + daV * ob.cosA;
            double locBU =  dbU * ob.cosA + dbV * ob.sinA;
            double locBV = -dbU * ob.sinA + dbV * ob.cosA;
            return SegmentoCruzaAabbUv(locAU, locAV, locBU, locBV, -ob.hU, -ob.hV, ob.hU, ob.hV);
        }

        /// <summary>
        /// Dois segmentos paralelos (ambos horizontais ou ambos verticais) na mesma linha,
        /// dentro da tolerância lateral, com sobreposição maior que o mínimo.
        /// </summary>
        private bool SegmentosParalelosColados(double a0U, double a0V, double a1U, double a1V,
            double b0U, double b0V, double b1U, double b1V)
        {
            // The lateral tolerance and minimum overlap depend on the drawing scale.
            // AquecerJuizPeca recomputes them whenever the scale cached with them differs from
            // _escala.
            if (_juizEscalaPeca != _escala) AquecerJuizPeca();
            double tol = _juizTolLatPeca;
            double minOvl = _juizMinOvlPeca;
            // A segment counts as horizontal only if its V drift is within tol and its length
            // exceeds minOvl, so short stubs never count as lying alongside another segment.
            bool aHoriz = Math.Abs(a1V - a0V) <= tol && Math.Abs(a1U - a0U) > minOvl;
            bool aVert = Math.Abs(a1U - a0U) <= tol && Math.Abs(a1V - a0V) > minOvl;
            bool bHoriz = Math.Abs(b1V - b0V) <= tol && Math.Abs(b1U - b0U) > minOvl;
            bool bVert = Math.Abs(b1U - b0U) <= tol && Math.Abs(b1V - b0V) > minOvl;
            if (aHoriz && bHoriz)
            {
                // Horizontal segments whose lines are more than tol apart are separate parallels,
                // not lying on each other.
                if (Math.Abs(a0V - b0V) > tol) return false;
                // The overlap is the shared interval. With a over u 0..10 and b over 8..20,
                // min(10,20) − max(0,8) = 2, and this must exceed minOvl.
                double ini = Math.Max(Math.Min(a0U, a1U), Math.Min(b0U, b1U));
                return Math.Min(Math.Max(a0U, a1U), Math.Max(b0U, b1U)) - ini > minOvl;
            }
            if (aVert && bVert)
            {
                if (Math.Abs(a0U - b0U) > tol) return false;
                double ini = Math.Max(Math.Min(a0V, a1V), Math.Min(b0V, b1V));
                return Math.Min(Math.Max(a0V, a1V), Math.Max(b0V, b1V)) - ini > minOvl;
            }
            // Mixed orientations and diagonal segments return false here; perpendicular crossings
            // are left to SegmentosSeCruzamUv.
            return false;
        }

        /// <summary>Caixa envolvente da haste roteada (tag → cotovelo → ponta).</summary>
        private static void CaixaDoLeader(RoteamentoTag r, double uTag, double vTag,
            out double uMin, out double vMin, out double uMax, out double vMax)
        {
            // The box around the three vertices encloses both straight segments, which makes it a
            // valid prefilter for every leader test.
            uMin = Math.Min(uTag, Math.Min(r.cotU, r.uFim));
            uMax = Math.Max(uTag, Math.Max(r.cotU, r.uFim));
            vMin = Math.Min(vTag, Math.Min(r.cotV, r.vFim));
            vMax = Math.Max(vTag, Math.Max(r.cotV, r.vFim));
        }

        /// <summary>
        /// The comparisons are strict, so boxes that merely touch are not disjoint and go on to the
        /// exact test.
        /// </summary>
        private static bool CaixasDisjuntas(double aU0, double aV0, double aU1, double aV1,
            double bU0, double bV0, double bU1, double bV1)
            => aU1 < bU0 || bU1 < aU0 || aV1 < bV0 || bV1 < aV0;

        /// <summary>Pontos da cabeça da tag contra obstáculos físicos.</summary>
        private int PontosFisicosDaCabeca(double uC, double vC, double mu, double mv, HashSet<long> ids, int fator)
        {
            // With no physical obstacles, the head cost is zero in both modes.
            if (_obstPhys == null || _obstPhys.Count == 0) return 0;
            // With the leader cost switched off, the older scoring applies: CheckLista's result
            // scaled by 1 or PESO_CONFLITO_FISICO, depending on fator.
            if (!CUSTO_LEADER_PECA)
                return CheckLista(uC, vC, mu, mv, _obstPhys, ids) * PesoFisicoDoCaminhoAntigo(fator);
            // The head's half sizes are grown by _margem, so near-misses also count as collisions.
            double meiaU = mu + _margem;
            double meiaV = mv + _margem;
            int soma = 0;
            for (int i = 0; i < _obstPhys.Count; i++)
            {
                ObstaculoRect ob = _obstPhys[i];
                // ids lists obstacles excluded from scoring; a null set excludes nothing.
                if (ids != null && ids.Contains(ob.id)) continue;
                if (TestaColisao(uC, vC, meiaU, meiaV, ob))
                {
                    // Each colliding obstacle adds its type's weight, and the total is multiplied
                    // by fator once at the end. For example, hits weighing 3 and 5 with fator 2
                    // score 16.
                    soma += PesoDoObstaculo(ob.tipo);
                    _telCabecaFisico++;
                }
            }
            return soma * fator;
        }

        /// <summary>
        /// Any fator above 1 maps to the full physical-conflict weight; 1 or less gives a single
        /// point.
        /// </summary>
        private static int PesoFisicoDoCaminhoAntigo(int fator)
        {
            if (fator > 1) return PESO_CONFLITO_FISICO;
            return 1;
        }

        /// <summary>A haste roteada da tag cruza alguma anotação?</summary>
        private bool LeaderBateEmAnotacao(double uC, double vC, AlvoEntry e, HashSet<long> ids)
        {
            // Unlike PontosDoLeader, this stops at the first annotation crossed and only answers
            // yes or no.
            if (!CUSTO_LEADER_PECA || e == null || _obstAnnot == null) return false;
            RoteamentoTag r = RoteamentoDaTag(uC, vC, e);
            CaixaDoLeader(r, uC, vC, out double uMin, out double vMin, out double uMax, out double vMax);
            for (int i = 0; i < _obstAnnot.Count; i++)
            {
                ObstaculoRect ob = _obstAnnot[i];
                if (ids != null && ids.Contains(ob.id)) continue;
                // Obstacle boxes outside the leader's box are skipped before the exact test.
                if (ob.UMax < uMin || ob.UMin > uMax || ob.VMax < vMin || ob.VMin > vMax) continue;
                if (LeaderCruzaObstaculo(r, uC, vC, ob))
                {
                    Interlocked.Increment(ref _telLeaderAnot);
                    return true;
                }
            }
            return false;
        }

        /// <summary>A haste roteada da tag cruza a haste de alguma outra tag do lote?</summary>
        private bool LeaderCruzaAlgumDoLote(double uC, double vC, AlvoEntry e, List<(double, double, AlvoEntry)> outras)
        {
            if (!CUSTO_LEADER_PECA || !CRUZA_LEADER_PECA) return false;
            if (e == null || outras == null) return false;
            RoteamentoTag r = RoteamentoDaTag(uC, vC, e);
            CaixaDoLeader(r, uC, vC, out double uMin, out double vMin, out double uMax, out double vMax);
            long idProprio;
            // If this entry's element id cannot be read, the check reports no crossing. Other
            // entries with unreadable ids are simply skipped.
            try { idProprio = e.ElId; }
            catch { return false; }
            for (int i = 0; i < outras.Count; i++)
            {
                var outra = outras[i];
                if (outra.Item3 == null) continue;
                long idOutra;
                try { idOutra = outra.Item3.ElId; }
                catch { continue; }
                // An entry for the same element id is not compared with this one.
                if (idOutra == idProprio) continue;
                RoteamentoTag rOutra = RoteamentoDaTag(outra.Item1, outra.Item2, outra.Item3);
                CaixaDoLeader(rOutra, outra.Item1, outra.Item2, out double oUMin, out double oVMin, out double oUMax, out double oVMax);
                if (!CaixasDisjuntas(uMin, vMin, uMax, vMax, oUMin, oVMin, oUMax, oVMax) &&
                    CruzamentoEntreLeaders(r, uC, vC, rOutra, outra.Item1, outra.Item2))
                {
                    Interlocked.Increment(ref _telCruzaLeader);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Pontos da haste roteada (a rota dada ou a de hoje até a ligação): anotações cruzadas,
        /// obstáculos físicos cruzados (peso de leader × fator) e, com o cruzamento ligado, as
        /// outras tags do lote.
        /// </summary>
        private int PontosDoLeader(double uC, double vC, AlvoEntry e, HashSet<long> ids,
            List<(double, double, AlvoEntry)> outras, int pesoAnot, int fator, bool tabelaPorClasse = false, RoteamentoTag? rota = null)
        {
            if (!CUSTO_LEADER_PECA) return 0;
            if (e == null) return 0;
            // A supplied route lets a caller score an alternative path; otherwise the default
            // one-elbow route to the delivery point is used.
            RoteamentoTag r = rota ?? RoteamentoDaTag(uC, vC, e);
            CaixaDoLeader(r, uC, vC, out double uMin, out double vMin, out double uMax, out double vMax);
            int soma = 0;
            if (_obstAnnot != null)
            {
                for (int i = 0; i < _obstAnnot.Count; i++)
                {
                    ObstaculoRect ob = _obstAnnot[i];
                    if (ids != null && ids.Contains(ob.id)) continue;
                    if (ob.UMax < uMin || ob.UMin > uMax || ob.VMax < vMin || ob.VMin > vMax) continue;
                    // Every crossed annotation is added, not just the first. An annotation holding
                    // the leader tip is skipped inside LeaderCruzaObstaculo.
                    if (!LeaderCruzaObstaculo(r, uC, vC, ob)) continue;
                    if (tabelaPorClasse)
                    {
                        // In per-class mode the weight is looked up by the annotation's list
                        // index, so it follows the order of _obstAnnot. The graded variant can
                        // then adjust that weight using the leader's geometry over the shape.
                        int peso = PesoDoLeaderSobreAnotacaoPeca(i);
                        soma += GRADUADO_PECA ? PontosLeaderSobreFormaPeca(r, uC, vC, ob, i, peso) : peso;
                    }
                    else
                    {
                        soma += pesoAnot;
                    }
                    Interlocked.Increment(ref _telLeaderAnot);
                }
            }
            if (_obstPhys != null)
            {
                for (int i = 0; i < _obstPhys.Count; i++)
                {
                    ObstaculoRect ob = _obstPhys[i];
                    if (ids != null && ids.Contains(ob.id)) continue;
                    if (ob.UMax < uMin || ob.UMin > uMax || ob.VMax < vMin || ob.VMin > vMax) continue;
                    if (!LeaderCruzaObstaculo(r, uC, vC, ob)) continue;
                    // Physical weights come from the leader table per obstacle type and are
                    // multiplied by fator on each hit. The head score, by contrast, multiplies
                    // only the total.
                    soma += PesoDoObstaculoLeader(ob.tipo) * fator;
                    Interlocked.Increment(ref _telLeaderFisico);
                }
            }
            // Batch crossings need both the list of other tags and the crossing switch. The
            // leader's box is passed on so PontosDeCruzamento can reuse it as a prefilter.
            if (outras != null && CRUZA_LEADER_PECA)
                soma += PontosDeCruzamento(r, uC, vC, e, outras, uMin, vMin, uMax, vMax);
            return soma;
        }

        /// <summary>A ponta do leader está dentro do retângulo (alinhado ou rotacionado) do obstáculo?</summary>
        private static bool ContemAPontaDoLeader(ObstaculoRect ob, double u, double v)
        {
            double dU = u - ob.cU, dV = v - ob.cV;
            // The boundary counts as inside here (<=), whereas the segment test counts only
            // endpoints strictly in the interior.
            if (ob.sinA == 0.0)
                return Math.Abs(dU) <= ob.hU && Math.Abs(dV) <= ob.hV; // fast-path alinhado
            double locU =  dU * ob.cosA + dV * ob.sinA;
            double locV = -dU * ob.sinA + dV * ob.cosA;
            return Math.Abs(locU) <= ob.hU && Math.Abs(locV) <= ob.hV;
        }

        /// <summary>
        /// A haste roteada (tag → cotovelo → ponta) cruza este obstáculo? Obstáculo que contém a
        /// ponta do leader é ignorado.
        /// </summary>
        private bool LeaderCruzaObstaculo(RoteamentoTag r, double uTag, double vTag, ObstaculoRect ob)
        {
            // A tip inside the obstacle means the leader ends on it, so the obstacle is not
            // counted, even if the shaft also passes through it.
            if (ContemAPontaDoLeader(ob, r.uFim, r.vFim)) { Interlocked.Increment(ref _telPontaIgnorada); return false; }
            Interlocked.Increment(ref _telSegTestes);
            if (SegmentoCruzaObstaculoUv(uTag, vTag, r.cotU, r.cotV, ob)) return true;
            if (r.reto) return false;                      // a régua é UM segmento só
            Interlocked.Increment(ref _telSegTestes);
            return SegmentoCruzaObstaculoUv(r.cotU, r.cotV, r.uFim, r.vFim, ob);
        }

        /// <summary>
        /// Pontos do leader contra as outras tags do lote: passar sobre a cabeça de outra tag e
        /// cruzar a haste de outra tag.
        /// </summary>
        private int PontosDeCruzamento(RoteamentoTag r, double uC, double vC, AlvoEntry e,
            List<(double, double, AlvoEntry)> outras, double bu0, double bv0, double bu1, double bv1)
        {
            long idProprio;
            // An unreadable own id yields zero points rather than an exception.
            try { idProprio = e.ElId; }
            catch { return 0; }
            int soma = 0;
            for (int i = 0; i < outras.Count; i++)
            {
                var outra = outras[i];
                if (outra.Item3 == null) continue;
                long idOutra;
                try { idOutra = outra.Item3.ElId; }
                catch { continue; }
                if (idOutra == idProprio) continue;
                RoteamentoTag rOutra = RoteamentoDaTag(outra.Item1, outra.Item2, outra.Item3);
                CaixaDoLeader(rOutra, outra.Item1, outra.Item2, out double oUMin, out double oVMin, out double oUMax, out double oVMax);
                // Other leaders whose box cannot touch this leader's box are skipped before the
                // head rectangle is built.
                if (CaixasDisjuntas(bu0, bv0, bu1, bv1, oUMin, oVMin, oUMax, oVMax)) continue;
                // The other tag's head is an axis-aligned rectangle centred on its position, sized
                // by that entry's half sizes and carrying its element id.
                ObstaculoRect cabeca = ObstaculoRect.FromAABB(
                    outra.Item1 - outra.Item3.meiaU, outra.Item2 - outra.Item3.meiaV,
                    outra.Item1 + outra.Item3.meiaU, outra.Item2 + outra.Item3.meiaV, idOutra);
                // Passing over another head and crossing another leader are scored independently,
                // so one neighbouring tag can add both penalties.
                if (LeaderCruzaObstaculo(r, uC, vC, cabeca))
                {
                    soma += GRADUADO_PECA ? PontosLeaderSobreCabecaDoLotePeca(r, uC, vC, cabeca) : PESO_LEADER_HEAD_PECA;
                    Interlocked.Increment(ref _telLeaderSobreCabeca);
                }
                if (CruzamentoEntreLeaders(r, uC, vC, rOutra, outra.Item1, outra.Item2))
                {
                    soma += PESO_CRUZA_LEADER_PECA;
                    Interlocked.Increment(ref _telCruzaLeader);
                }
            }
            return soma;
        }

        /// <summary>Algum segmento de uma haste cruza ou corre colado a algum segmento da outra?</summary>
        private bool CruzamentoEntreLeaders(RoteamentoTag a, double aU, double aV, RoteamentoTag b, double bU, double bV)
        {
            // Segment 0 runs tag→elbow and segment 1 runs elbow→end. A straight route keeps only
            // segment 0, so between one and four segment pairs are checked.
            for (int sa = 0; sa < 2; sa++)
            {
                if (sa == 1 && a.reto) break;
                double a0U = sa == 0 ? aU : a.cotU;
                double a0V = sa == 0 ? aV : a.cotV;
                double a1U = sa == 0 ? a.cotU : a.uFim;
                double a1V = sa == 0 ? a.cotV : a.vFim;
                for (int sb = 0; sb < 2; sb++)
                {
                    if (sb == 1 && b.reto) break;
                    double b0U = sb == 0 ? bU : b.cotU;
                    double b0V = sb == 0 ? bV : b.cotV;
                    double b1U = sb == 0 ? b.cotU : b.uFim;
                    double b1V = sb == 0 ? b.cotV : b.vFim;
                    Interlocked.Increment(ref _telSegTestes);
                    if (SegmentosSeCruzamUv(a0U, a0V, a1U, a1V, b0U, b0V, b1U, b1V)) return true;
                    // Parallel segments lying on each other within tolerance also count, since the
                    // intersection test does not catch an overlap that is close but not touching.
                    if (SegmentosParalelosColados(a0U, a0V, a1U, a1V, b0U, b0V, b1U, b1V)) return true;
                }
            }
            return false;
        }

        private void CarregarFlagsDoCustoLeaderPeca()
        {
            // Graded flags are loaded first, then the leader switches and the two batch weights,
            // each weight clamped to 0..20000.
            CarregarFlagsDoGraduadoPeca();
            CUSTO_LEADER_PECA = LerBoolCfg("peca_custo_leader", CUSTO_LEADER_PECA);
            CRUZA_LEADER_PECA = LerBoolCfg("peca_cruza_leader", CRUZA_LEADER_PECA);
            PESO_CRUZA_LEADER_PECA = ClampPesoAlto(LerIntCfg("peca_peso_cruza_leader", PESO_CRUZA_LEADER_PECA));
            PESO_LEADER_HEAD_PECA = ClampPesoAlto(LerIntCfg("peca_peso_leader_head", PESO_LEADER_HEAD_PECA));
        }

        /// <summary>
        /// Keeps high weights in 0..20000: -5 becomes 0 and 25000 becomes 20000.
        /// </summary>
        private static int ClampPesoAlto(int v)
        {
            if (v < 0) return 0;
            if (v > 20000) return 20000;
            return v;
        }

        /// <summary>
        /// Resets every counter reported by LogarResumoCustoLeader, including the graded ones, so
        /// each summary covers only what was scored since the reset.
        /// </summary>
        private void ZerarTelemetriaLeader()
        {
            _telCabecaFisico = 0;
            _telLeaderFisico = 0;
            _telLeaderAnot = 0;
            _telCruzaLeader = 0;
            _telLeaderSobreCabeca = 0;
            _telSegTestes = 0;
            _telPontaIgnorada = 0;
            _telCandAval = 0;
            _telCandZero = 0;
            ZerarTelemetriaGraduadoPeca();
        }

        /// <summary>
        /// Counts every scored candidate and, separately, those that scored zero; the summary
        /// reports the zero share as a percentage.
        /// </summary>
        private void ContarCandidato(int nota)
        {
            _telCandAval++;
            if (nota == 0) _telCandZero++;
        }

        private void LogarResumoCustoLeader()
        {
            // Any exception while formatting or writing is swallowed, so a logging failure does
            // not stop the command.
            try
            {
                // With the leader cost off, only a one-line notice is written and no counters are
                // reported.
                if (!CUSTO_LEADER_PECA)
                {
                    Artemis.BackEnd.Detalhamento.BatchLog.Log("  [CUSTO-LEADER] peca_custo_leader=false — cabeca e leader NAO separados nesta vista (caminho anterior a 14/08).");
                    return;
                }
                string formatoContagens = "  [CUSTO-LEADER] cabeca x fisico {0} | leader x fisico {1} (peso metade) | leader x anotacao {2} (elimina) | leader x leader {3}{4} | leader x cabeca do lote {5} | so-na-ponta ignorados {6} | testes de segmento {7}";
                // Argument {4} adds a note only when batch leader crossing is switched off, which
                // explains a zero leader x leader count.
                Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(formatoContagens,
                    _telCabecaFisico, _telLeaderFisico, _telLeaderAnot, _telCruzaLeader,
                    CRUZA_LEADER_PECA ? "" : " (peca_cruza_leader=false)",
                    _telLeaderSobreCabeca, _telPontaIgnorada, _telSegTestes));
                string formatoCandidatos = "  [CUSTO-LEADER] posicoes candidatas pontuadas {0} | nota zero {1} ({2:F1}%){3}";
                // The percentage avoids dividing by zero. The warning is appended only when
                // candidates were scored but none of them scored zero.
                Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(formatoCandidatos,
                    _telCandAval, _telCandZero,
                    _telCandAval > 0 ? 100.0 * _telCandZero / _telCandAval : 0.0,
                    _telCandAval > 0 && _telCandZero == 0 ? "  <- ATENCAO: nenhum early-exit disparou nesta vista" : ""));
                if (GRADUADO_PECA) LogarGraduadoPeca();
            }
            catch
            {
            }
        }

        #endregion

        /// <summary>
        /// Must run after ConstruirIndiceObstaculosPeca, because only grids that exist at that
        /// moment get their per-thread state prepared. The flag switches the neighbour queries
        /// below to _tsVizPhys and _tsVizAnnot.
        /// </summary>
        private void AbrirFaseParalelaPeca()
        {
            if (_idxPhys != null) _idxPhys.PrepararPorThread();
            if (_idxAnnot != null) _idxAnnot.PrepararPorThread();
            _faseParalelaPeca = true;
        }

        private void FecharFaseParalelaPeca()
        {
            // The flag is cleared first, so queries go back to the shared _vizPhys and _vizAnnot
            // buffers before the grids leave per-thread mode.
            _faseParalelaPeca = false;
            if (_idxPhys != null) _idxPhys.PorThread = false;
            if (_idxAnnot != null) _idxAnnot.PorThread = false;
        }

        /// <summary>Grades espaciais (células de 25 mm) dos obstáculos físicos e das anotações.</summary>
        private void ConstruirIndiceObstaculosPeca()
        {
            // Both grids are cleared first, so an empty obstacle list makes the matching query
            // return null rather than use a stale grid.
            _idxPhys = null;
            _idxAnnot = null;
            if (_obstPhys != null && _obstPhys.Count > 0)
            {
                // Cells are 25 mm, converted to model units by MmP. Each obstacle is entered under
                // its list index over its bounding box, so query results refer to positions in
                // _obstPhys and _obstAnnot.
                GradeEspacialPeca grade = new GradeEspacialPeca(MmP(25.0), _obstPhys.Count);
                for (int i = 0; i < _obstPhys.Count; i++)
                {
                    ObstaculoRect ob = _obstPhys[i];
                    grade.Lancar(i, ob.UMin, ob.VMin, ob.UMax, ob.VMax);
                }
                _idxPhys = grade;
            }
            if (_obstAnnot != null && _obstAnnot.Count > 0)
            {
                GradeEspacialPeca grade = new GradeEspacialPeca(MmP(25.0), _obstAnnot.Count);
                for (int i = 0; i < _obstAnnot.Count; i++)
                {
                    ObstaculoRect ob = _obstAnnot[i];
                    grade.Lancar(i, ob.UMin, ob.VMin, ob.UMax, ob.VMax);
                }
                _idxAnnot = grade;
            }
        }

        private List<int> PhysNoRetangulo(double uMin, double vMin, double uMax, double vMax)
        {
            if (_idxPhys == null) return null;
            // Outside the parallel phase the shared _vizPhys buffer is reused; inside it,
            // _tsVizPhys is created on first use with capacity 128. Either way the same list is
            // handed back on every call, so its contents hold only until the next query.
            List<int> resultado = !_faseParalelaPeca
                ? _vizPhys
                : (_tsVizPhys ?? (_tsVizPhys = new List<int>(128)));
            _idxPhys.Consultar(uMin, vMin, uMax, vMax, resultado);
            return resultado;
        }

        private List<int> AnnotNoRetangulo(double uMin, double vMin, double uMax, double vMax)
        {
            if (_idxAnnot == null) return null;
            // Same buffer scheme for annotations, with _tsVizAnnot created at capacity
            // GRADE_MAX_CELULAS_PECA.
            List<int> resultado = !_faseParalelaPeca
                ? _vizAnnot
                : (_tsVizAnnot ?? (_tsVizAnnot = new List<int>(GRADE_MAX_CELULAS_PECA)));
            _idxAnnot.Consultar(uMin, vMin, uMax, vMax, resultado);
            return resultado;
        }

        private int ObstaculosGrandesPeca
        {
            get
            {
                // Adds up the Grandes collections of both grids; a missing grid contributes
                // nothing.
                int total = 0;
                if (_idxPhys != null) total += _idxPhys.Grandes.Count;
                if (_idxAnnot != null) total += _idxAnnot.Grandes.Count;
                return total;
            }
        }

        private void CarregarFlagsDaDensidadePeca()
        {
            DESEMPATE_DENSIDADE_PECA = LerBoolCfg("peca_desempate_densidade", DESEMPATE_DENSIDADE_PECA);
        }

        /// <summary>Pontos de densidade: centro de cada obstáculo, pesado pela área em mm² (limitada).</summary>
        private void ConstruirMapaDensidadePeca()
        {
            // The point list and the density counters are reset even when the tie-break is off, so
            // later reads find an empty map instead of old data.
            _pontosDensidadePeca = new List<PontoDensidadePeca>();
            _densPecasAvaliadas = _densPecasTrocou = 0;
            _densDistExtraMm = _densDistExtraMaxMm = 0.0;
            if (!DESEMPATE_DENSIDADE_PECA) return;
            double mm = MmP(1.0);
            // With a near-zero millimetre unit the conversions below would blow up, so the map is
            // left empty.
            if (mm < 1e-12) return;
            List<ObstaculoRect>[] listas = new List<ObstaculoRect>[] { _obstPhys, _obstAnnot };
            for (int l = 0; l < listas.Length; l++)
            {
                List<ObstaculoRect> lista = listas[l];
                if (lista == null) continue;
                foreach (ObstaculoRect ob in lista)
                {
                    try
                    {
                        // Full width and height in mm come from the half sizes: half sizes equal
                        // to 5 mm and 2 mm give 10 × 4 = 40 mm².
                        double larguraMm = 2.0 * ob.hU / mm;
                        double alturaMm = 2.0 * ob.hV / mm;
                        double area = larguraMm * alturaMm;
                        if (area <= 0.0 || double.IsNaN(area) || double.IsInfinity(area)) continue;
                        // Area is capped at DENS_PESO_MAX_MM2_PECA, so one large element cannot
                        // dominate the density.
                        if (area > DENS_PESO_MAX_MM2_PECA) area = DENS_PESO_MAX_MM2_PECA;
                        _pontosDensidadePeca.Add(new PontoDensidadePeca { u = ob.cU, v = ob.cV, w = area, id = ob.id });
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>Densidade local em (u, v), normalizada em [0, 1).</summary>
        private double DensidadeNormalizadaPeca(double u, double v, HashSet<long> ignorarIds)
        {
            // Returns 0 when the tie-break is off or there are no points, which gives every
            // candidate the same density.
            if (!DESEMPATE_DENSIDADE_PECA || _pontosDensidadePeca == null || _pontosDensidadePeca.Count == 0) return 0.0;
            double mm = MmP(1.0);
            if (mm < 1e-12) return 0.0;
            double soma = 0.0;
            for (int i = 0; i < _pontosDensidadePeca.Count; i++)
            {
                PontoDensidadePeca p = _pontosDensidadePeca[i];
                // Points whose ids are in ignorarIds do not contribute, the same way the cost
                // functions skip ids.
                if (ignorarIds != null && ignorarIds.Contains(p.id)) continue;
                double du = (u - p.u) / mm;
                double dv = (v - p.v) / mm;
                // Each point adds w/(d²+25), with d in mm, and the 25 mm² term keeps a point at
                // distance zero finite. For w=40, a point at 0 mm adds 1.6 and a point at 5 mm
                // adds 0.8.
                soma += p.w / (du * du + dv * dv + 25.0);
            }
            if (soma <= 0.0) return 0.0;
            // s/(s+DENS_K_PECA) maps any positive sum into [0,1) and rises with the sum, reaching
            // 0.5 when the sum equals DENS_K_PECA.
            return soma / (soma + DENS_K_PECA);
        }
    }
}
