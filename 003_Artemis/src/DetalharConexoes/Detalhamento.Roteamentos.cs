using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Artemis.Acesso;
using Artemis.BackEnd;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Document = Autodesk.Revit.DB.Document;

namespace DetalharConexoes
{
    public partial class Detalhamento : Autodesk.Revit.UI.IExternalCommand
    {
		/// <summary>
		/// Candidatos a uma tag na âncora da conexão, nas quatro faces do corpo:
		/// a tag fica empurrada offset + meia tag para fora do corpo.
		/// </summary>
		private List<(double u, double v, string alvo)> CandidatosDiretos(ElementEntry e)
        {
            (double minU, double minV, double maxU, double maxV) c = CorpoUv(e);
            return new List<(double, double, string)>
            {
                (c.maxU + _offset + _meiaU, e.VEl, "DIR"),
                (c.minU - _offset - _meiaU, e.VEl, "ESQ"),
                (e.UEl, c.maxV + _offset + _meiaV, "CIMA"),
                (e.UEl, c.minV - _offset - _meiaV, "BAIXO"),
            };
        }

		private (double u, double v) ClampUvMotor(double u, double v)
        {
            // Vista em planta: o ponto não é limitado.
            if (_vistaEhPlanta) return (u, v);
            return ClampUv(u, v);
        }

		/// <summary>
		/// Todos os roteamentos válidos de um candidato UV, somando os de cada
		/// ponto de toque oferecido pelo corpo do alvo, sem repetidos.
		/// </summary>
		private List<RoteamentoLeader> RoteamentosValidos(double uTag, double vTag, ElementEntry e)
        {
            var reams = new List<RoteamentoLeader>(4);
            // In parallel phase B each thread reuses its own dedup set; otherwise the shared set
            // is used. Either way it is cleared per call, so duplicates are only removed within
            // one candidate position.
            var deds = _faseBParalela ? (_tsDedupRot ??= new HashSet<(long, long, long, long, bool)>()) : _dedupRot;
            deds.Clear();
            // Dedup key quantizes elbow and touch point to a 0.05 mm sheet grid; e.g. with toler
            // 0.01 ft, cotU 1.234 and 1.236 both round to key 123 and count as the same routing. A
            // non-positive tolerance would divide by zero, hence the fallback.
            double toler = MmP(0.05);
            if (toler <= 0) toler = LEADER_SEG_MIN_FT;
            // Um roteamento por ponto de toque; o primeiro ponto marca os seus
            // roteamentos como vindos do centro.
            var pontos = PontosDeToque(e, uTag, vTag);
            System.Threading.Interlocked.Add(ref _toquePontosOferecidos, pontos.Count);
            // Cap grows with the number of touch points: 3 points give at least 8 routings. The
            // check runs only after a whole touch point is consumed, so the list can exceed the
            // cap by that point's routings.
            int teto = Math.Max(RAMS_POR_POSICAO_MAX, 2 * pontos.Count + 2);
            bool primeiro = true;
            int considerados = 0;
            foreach (var pt in pontos)
            {
                considerados++;
                foreach (var cand in RoteamentosValidosDeUmToque(uTag, vTag, e, pt.u, pt.v))
                {
                    var r = cand;
                    // doCentro is set only for routings first produced by the first touch point; a
                    // duplicate later from another point is dropped and keeps the first flag.
                    r.doCentro = primeiro;
                    var chave = ((long)Math.Round(r.cotU / toler), (long)Math.Round(r.cotV / toler),
                        (long)Math.Round(r.uToque / toler), (long)Math.Round(r.vToque / toler), r.leaderVertical);
                    if (!deds.Add(chave)) continue;
                    reams.Add(r);
                }
                primeiro = false;
                if (reams.Count >= teto)
                {
                    System.Threading.Interlocked.Increment(ref _rotsTruncadas);
                    // toques oferecidos e não consumidos
                    System.Threading.Interlocked.Add(ref _toquePontosNaoConsumidos, pontos.Count - considerados);
                    break;
                }
            }
            return reams;
        }

		// Quebra das rams mortas por causa, em números e percentuais.
		private static string DiagLeader(int rotsVazio, int foraVista, int sobreConexao, int conflito, int pontaLonge)
        {
            // Percentages use the sum of the four causes as base; rotsVazio is reported apart and
            // not included. With zero dead routings every percentage prints 0 instead of dividing
            // by zero.
            int c = foraVista + sobreConexao + conflito + pontaLonge;
            return string.Format(
                "rams mortas {0} (ponta-longe {1} = {2:F0}%, fora-vista {3} = {4:F0}%, " +
                "sobre-conexao {5} = {6:F0}%, conflito {7} = {8:F0}%) | " +
                "posicoes sem roteamento nenhum: {9}",
                c, pontaLonge, c > 0 ? 100.0 * pontaLonge / c : 0.0,
                foraVista, c > 0 ? 100.0 * foraVista / c : 0.0,
                sobreConexao, c > 0 ? 100.0 * sobreConexao / c : 0.0,
                conflito, c > 0 ? 100.0 * conflito / c : 0.0,
                rotsVazio);
        }

        /// <summary>
        /// Diagnóstico do corpo do alvo: dimensões em mm de folha, origem da medição
        /// e a menor distância entre as posições candidatas.
        /// </summary>
        private string DiagCorpo(ElementEntry e, List<PosicaoCandidata> pos, List<ElementEntry> alvosPerto, bool morreu)
        {
            // Any exception while building the text yields a fixed message instead of propagating,
            // so diagnostics never stop placement.
            try
            {
                // Counting happens on every call, so calling this more than once per connection
                // inflates the view counters.
                if (VizinhoQueCobreOCorpo(e, alvosPerto) != 0)
                {
                    _vistaComVizinhoCobridor++;
                    if (morreu) _vistaMortasComVizinhoCobridor++;
                }
                (double minU, double minV, double maxU, double maxV) c = CorpoUv(e);
                // mm de folha de ambas as arestas
                double du = DistMmFolha(0, 0, c.maxU - c.minU, 0);
                double dv = DistMmFolha(0, 0, 0, c.maxV - c.minV);
                double distMin = double.MaxValue;
                if (pos != null)
                    for (int k = 0; k < pos.Count; k++) if (pos[k].distMm < distMin) distMin = pos[k].distMm;
                const double petalaPiso = 1.0;
                return string.Format(
                    "corpo {0:F1}x{1:F1}mm de folha (piso {2:F1}) | origem: {3} | dist min das posicoes: {4}",
                    du, dv, petalaPiso, e.CorpoMedido ? "MEDIDO" : "FALLBACK-PONTO (clipe zerou ou BB nulo)",
                    distMin == double.MaxValue ? "-" : string.Format("{0:F1}mm", distMin));
            }
            catch { return "corpo: (falhou)"; }
        }

		/// <summary>
		/// Ponto onde o cotovelo de um toque tangencial entra no corpo do alvo:
		/// parte da borda mais próxima e entra até a metade do corpo, limitado a
		/// TOQUE_MEIO_TETO_MM. Sem corpo, devolve a própria borda.
		/// </summary>
		private double EntrarNoCorpo(double borda, double lo, double hi)
        {
            double half = (hi - lo) * 0.5;
            // The negated comparison also catches NaN, not only zero or negative widths.
            if (!(half > 0)) { System.Threading.Interlocked.Increment(ref _toqueMeioSemCorpo); return borda; }
            double p = Math.Min(half, MmP(TOQUE_MEIO_TETO_MM));
            // Enters from whichever edge is nearer; e.g. body 0..10 with cap 2 and border at 9.8
            // gives 8, at 0.3 gives 2. A tie goes to the lower edge.
            return Math.Abs(borda - hi) < Math.Abs(borda - lo) ? hi - p : lo + p;
        }

        /// <summary>
        /// Separa o cotovelo da ponta quando COTOVELO_MEIO_DA_RETA os deixou a menos
        /// de COTOVELO_SEP_MIN_MM. Só mexe quando o trecho está no eixo do marcador
        /// (horizontal ou vertical): o cotovelo passa ao meio entre marcador e ponta.
        /// Fora do eixo o roteamento é preservado e contado em _cotoveloEmLPreservado.
        /// </summary>
        private RoteamentoLeader SepararCotovelo(RoteamentoLeader r, double uTag, double vTag)
        {
            if (!COTOVELO_MEIO_DA_RETA) return r;
            double du = r.cotU - r.uToque, dv = r.cotV - r.vToque;
            // Compares the elbow-to-tip length in sheet mm; dividing by _escala turns model mm
            // into paper mm.
            if (Ft2Mm(Math.Sqrt(du * du + dv * dv)) / _escala >= COTOVELO_SEP_MIN_MM) return r;
            bool noEixoV = Math.Abs(r.cotV - vTag) < LEADER_SEG_MIN_FT   // perna horizontal
                        && Math.Abs(r.vToque - vTag) < LEADER_SEG_MIN_FT; // cotovelo no mesmo eixo
            bool noEixoU = Math.Abs(r.cotU - uTag) < LEADER_SEG_MIN_FT   // perna vertical
                        && Math.Abs(r.uToque - uTag) < LEADER_SEG_MIN_FT;
            // Horizontal case is tested first, so a routing lying on both axes is treated as
            // horizontal.
            if (noEixoV) { r.cotU = (uTag + r.uToque) * 0.5; r.cotV = vTag; }
            else if (noEixoU) { r.cotU = uTag; r.cotV = (vTag + r.vToque) * 0.5; }
            else { System.Threading.Interlocked.Increment(ref _cotoveloEmLPreservado); return r; }
            System.Threading.Interlocked.Increment(ref _cotoveloSeparados);
            return r;
        }

		private static bool MoveuAPonta(double ponta, double borda)
        {
            // Differences below LEADER_SEG_MIN_FT count as not moved.
            return Math.Abs(ponta - borda) > LEADER_SEG_MIN_FT;
        }

		/// <summary>
		/// Acumula os contadores de mortalidade da vista; `e` pode ser null.
		/// </summary>
		private void AcumularMortalidade(ElementEntry e, int rotsVazio, int foraVista, int sobreConexao, int conflito, int sobreProprio, bool morreu)
        {
            _vistaTotalConexoes++;
            _vistaRamForaVista += foraVista;
            _vistaRamSobreConexao += sobreConexao;
            _vistaRamConflito += conflito;
            _vistaRotsVazio += rotsVazio;
            // A failure reading CorpoMedido is ignored so counting the other fields still
            // completes.
            try { if (e != null && !e.CorpoMedido) _vistaCorpoFallback++; } catch { }
            if (morreu)
            {
                _vistaMortasTotal++;
                // sobreProprio is only tallied as zero or not, separately for dead and live
                // connections.
                if (sobreProprio == 0) _vistaMortasSobreSiZero++;
            }
            else
            {
                _vistaVivasTotal++;
                if (sobreProprio == 0) _vistaVivasSobreSiZero++;
            }
        }

		/// <summary>
		/// Todos os roteamentos válidos partindo de UM ponto de toque (uT, vT):
		/// primeiro o horizontal, depois o vertical.
		/// </summary>
		private List<RoteamentoLeader> RoteamentosValidosDeUmToque(double uTag, double vTag, ElementEntry e, double uT, double vT)
        {
            var reams = new List<RoteamentoLeader>(2);
            (double minU, double minV, double maxU, double maxV) tan = CorpoUv(e);
            // O marcador está dentro da faixa do corpo na horizontal / vertical?
            bool temClearH = vTag > tan.minV && vTag < tan.maxV;
            bool temClearV = uTag > tan.minU && uTag < tan.maxU;
            // The horizontal leg is tried only when the touch point lies farther than half a tag
            // plus margin from the marker along U; otherwise the leader would start inside the
            // tag.
            if (Math.Abs(uT - uTag) >= _meiaU + _margem)
            {
                if (temClearH)
                {
                    double uLoH = tan.minU, uHiH = tan.maxU;
                    // Scans along V = vTag toward the touch point; a positive result gives the
                    // masked span, zero falls back to FaixaRetaU, and negative means no straight
                    // hit, leaving only the elbowed path.
                    int ssH = RetaNaMascara(e, 0, vTag, uTag, uTag > uT ? -1 : +1,
                        Math.Abs(vT - vTag), out double aH, out double bH);
                    if (ssH > 0) { uLoH = aH; uHiH = bH; }
                    else if (ssH == 0) FaixaRetaU(e, vTag, ref uLoH, ref uHiH);
                    // Straight touch lands on the body edge facing the marker: the max edge when
                    // the marker is to the right.
                    double hx = uTag > uT ? uHiH : uLoH;
                    double limpo = hx;
                    if (TOQUE_MEIO_NA_RETA && LEADER_LIVRE) limpo = EntrarNoCorpo(hx, uLoH, uHiH);
                    // The straight routing ends on the marker's own line (vToque = vTag), so the
                    // whole leader stays horizontal.
                    if (ssH >= 0) reams.Add(new RoteamentoLeader
                    {
                        leaderVertical = false,
                        uToque = limpo, vToque = vTag,
                        cotU = COTOVELO_MEIO_DA_RETA ? (uTag + limpo) * 0.5 : hx, cotV = vTag
                    });
                    // Caminho marcador→toque
                    if (L_SEMPRE_CONEXAO || ssH < 0)
                        reams.Add(new RoteamentoLeader
                        {
                            leaderVertical = false,
                            uToque = uT, vToque = vT,
                            cotU = uT, cotV = vTag
                        });
                }
                else
                    reams.Add(new RoteamentoLeader
                    {
                        leaderVertical = false,
                        uToque = uT, vToque = vT,
                        cotU = uT, cotV = vTag
                    });
            }
            // Both directions are tested independently, so one touch point can yield up to four
            // routings.
            if (Math.Abs(vT - vTag) >= _meiaV + _margem)
            {
                if (temClearV)
                {
                    double vLoV = tan.minV, vHiV = tan.maxV;
                    int ssV = RetaNaMascara(e, 1, uTag, vTag, vTag > vT ? -1 : +1,
                        Math.Abs(uT - uTag), out double aV, out double bV);
                    if (ssV > 0) { vLoV = aV; vHiV = bV; }
                    else if (ssV == 0) FaixaRetaV(e, uTag, ref vLoV, ref vHiV);
                    double vx = vTag > vT ? vHiV : vLoV;
                    double limpoV = vx;
                    if (TOQUE_MEIO_NA_RETA && LEADER_LIVRE) limpoV = EntrarNoCorpo(vx, vLoV, vHiV);
                    if (ssV >= 0) reams.Add(new RoteamentoLeader
                    {
                        leaderVertical = true,
                        uToque = uTag, vToque = limpoV,
                        cotU = uTag, cotV = COTOVELO_MEIO_DA_RETA ? (vTag + limpoV) * 0.5 : vx
                    });
                    // Mesmo contrato do caminho horizontal
                    if (L_SEMPRE_CONEXAO || ssV < 0)
                        reams.Add(new RoteamentoLeader
                        {
                            leaderVertical = true,
                            uToque = uT, vToque = vT,
                            cotU = uTag, cotV = vT
                        });
                }
                else
                    reams.Add(new RoteamentoLeader
                    {
                        leaderVertical = true,
                        uToque = uT, vToque = vT,
                        cotU = uTag, cotV = vT
                    });
            }
            return reams;
        }


        /// <summary>
        /// Roteamento do marcador direto ao ponto de toque da conexão: o cotovelo
        /// fica no eixo de maior afastamento.
        /// </summary>
        private RoteamentoLeader RoteamentoRetoDireto(double uTag, double vTag, ElementEntry e)
        {
            var (u, v) = PontoDeToque(e);
            // The elbow is placed on the axis with greater offset; on a tie the leader goes
            // horizontal first.
            bool vertical = Math.Abs(u - uTag) < Math.Abs(v - vTag);
            double cu = vertical ? uTag : u;
            double cv = vertical ? v : vTag;
            return new RoteamentoLeader
            {
                leaderVertical = vertical,
                uToque = u, vToque = v, cotU = cu, cotV = cv,
                doCentro = true
            };
        }

        private bool LeaderForaDaVista(RoteamentoLeader r, double uTag, double vTag)
        {
            // Confere o cotovelo e, fora do roteamento reto, também a ponta.
            if (PontoForaDaVista(r.cotU, r.cotV)) return true;
            // Only the elbow and, for non-straight routings, the tip are checked; the segment
            // between points is not.
            if (!r.reto && PontoForaDaVista(r.uToque, r.vToque)) return true;
            return false;
        }

        /// <summary>
        /// O leader cruza o corpo de outra conexão?
        /// </summary>
        private bool LeaderSobreOutraConexao(RoteamentoLeader r, double uTag, double vTag, ElementEntry e, List<ElementEntry> todas)
            => ConexoesCruzadasPeloLeader(r, uTag, vTag, e, todas, pararNoPrimeiro: true) > 0;

        /// <summary>
        /// Retângulo envolvente do leader: marcador, cotovelo e ponto de toque.
        /// </summary>
        private static void CaixaDoLeader(RoteamentoLeader r, double uTag, double vTag, out double uMin,
            out double vMin, out double uMax, out double vMax)
        {
            uMin = Math.Min(uTag, Math.Min(r.cotU, r.uToque));
            uMax = Math.Max(uTag, Math.Max(r.cotU, r.uToque));
            vMin = Math.Min(vTag, Math.Min(r.cotV, r.vToque));
            vMax = Math.Max(vTag, Math.Max(r.cotV, r.vToque));
        }

        /// <summary>Quantos obstáculos não físicos o leader atravessa, sem contar o
        /// próprio elemento nem os ignorados.
        /// </summary>
        private int ConflitoDoRoteamento(RoteamentoLeader r, double uTag, double vTag, ElementEntry e, HashSet<long> ign)
        {
            if (_obstaculos == null) return 0;
            long proprio = IdDoEntry(e);
            CaixaDoLeader(r, uTag, vTag, out double uMin, out double vMin, out double uMax, out double vMax);
            var sub = ObstaculosNoRetangulo(uMin, vMin, uMax, vMax);
            // Sem subconjunto, percorre os obstáculos relevantes (ou todos).
            var toquem = sub == null ? (_obstaculosLeaderRelevantes ?? _obstaculos) : null;
            int cnt = sub != null ? sub.Count : toquem.Count;
            int bater = 0;
            for (int q = 0; q < cnt; q++)
            {
                var o = sub != null ? _obstaculos[sub[q]] : toquem[q];
                if (o.id == proprio) continue;
                if (ign != null && ign.Contains(o.id)) continue;
                // Physical obstacles are skipped here because NotaLeaderContraFisicos scores them
                // separately by weight.
                if (EhFisico(o.tipo)) continue;
                if (SegmentoCruzaObstaculoUv(uTag, vTag, r.cotU, r.cotV, o) ||
                    (!r.reto && SegmentoCruzaObstaculoUv(r.cotU, r.cotV, r.uToque, r.vToque, o)))
                    bater++;
            }
            return bater;
        }

        /// <summary>
        /// Nota do leader contra corpos físicos: cada corpo físico que um dos
        /// segmentos (marcador→cotovelo ou, fora do roteamento reto, cotovelo→ponta)
        /// atravessa soma o seu peso.
        /// </summary>
        private int NotaLeaderContraFisicos(RoteamentoLeader r, double uTag, double vTag, ElementEntry e, HashSet<long> ign)
        {
            if (_obstaculos == null) return 0;
            long proprio = IdDoEntry(e);
            CaixaDoLeader(r, uTag, vTag, out double uMin, out double vMin, out double uMax, out double vMax);
            var sub = ObstaculosNoRetangulo(uMin, vMin, uMax, vMax);
            // Without a spatial subset all obstacles are walked, not the leader-relevant list used
            // for non-physical conflicts.
            int cnt = sub != null ? sub.Count : _obstaculos.Count;
            int nota = 0;
            for (int q = 0; q < cnt; q++)
            {
                var o = sub != null ? _obstaculos[sub[q]] : _obstaculos[q];
                if (o.id == proprio) continue;
                if (ign != null && ign.Contains(o.id)) continue;
                if (!EhFisico(o.tipo)) continue;           // só corpo FÍSICO pesa
                if (SegmentoCruzaObstaculoUv(uTag, vTag, r.cotU, r.cotV, o) ||
                    (!r.reto && SegmentoCruzaObstaculoUv(r.cotU, r.cotV, r.uToque, r.vToque, o)))
                    nota += PesoDoObstaculoLeader(o.tipo);
            }
            return nota;
        }

        /// <summary>
        /// Comprimento 2D do leader (marcador, cotovelo, ponta) em milímetros de folha.
        /// </summary>
        private double ComprimentoLeaderMm(RoteamentoLeader r, double uTag, double vTag, ElementEntry e)
        {
            return DistMmFolha(uTag, vTag, r.cotU, r.cotV) + DistMmFolha(r.cotU, r.cotV, r.uToque, r.vToque);
        }

        /// <summary>
        /// Envolvente da possibilidade: retângulo da tag ampliado até o cotovelo e a ponta do leader.
        /// </summary>
        private void CalcularEnvolvente(PossibilidadeTag p)
        {
            double ax = p.u - _meiaU, bx = p.u + _meiaU;
            double ay = p.v - _meiaV, by = p.v + _meiaV;
            if (p.rot.cotU < ax) ax = p.rot.cotU;
            if (p.rot.cotU > bx) bx = p.rot.cotU;
            if (p.rot.uToque < ax) ax = p.rot.uToque;
            if (p.rot.uToque > bx) bx = p.rot.uToque;
            if (p.rot.cotV < ay) ay = p.rot.cotV;
            if (p.rot.cotV > by) by = p.rot.cotV;
            if (p.rot.vToque < ay) ay = p.rot.vToque;
            if (p.rot.vToque > by) by = p.rot.vToque;
            p.envUMin = ax; p.envUMax = bx; p.envVMin = ay; p.envVMax = by;
        }

        /// <summary>
        /// Os dois segmentos de UMA possibilidade (marcador→cotovelo, cotovelo→ponta).
        /// </summary>
        private static void SegmentosDaPossibilidade(PossibilidadeTag p,
            out double s1aU, out double s1aV, out double s1bU, out double s1bV,
            out double s2aU, out double s2aV, out double s2bU, out double s2bV)
        {
            s1aU = p.u; s1aV = p.v; s1bU = p.rot.cotU; s1bV = p.rot.cotV;
            s2aU = p.rot.cotU; s2aV = p.rot.cotV; s2bU = p.rot.uToque; s2bV = p.rot.vToque;
        }

        /// <summary>
        /// Testa se duas possibilidades de tag colidem (tags sobrepostas, leaders cruzados
        /// ou o leader de uma sobre a tag da outra).
        /// </summary>
        private bool TestarParChoque(PossibilidadeTag a, PossibilidadeTag b, out bool cc, out bool ll, out bool lc)
        {
            // Margin is applied only on the b side, so the test demands the margin between the two
            // tags on each axis.
            cc = b.u - _meiaU - _margem < a.u + _meiaU && b.u + _meiaU + _margem > a.u - _meiaU
              && b.v - _meiaV - _margem < a.v + _meiaV && b.v + _meiaV + _margem > a.v - _meiaV;
            SegmentosDaPossibilidade(a, out var s1aU, out var s1aV, out var s1bU, out var s1bV,
                                        out var s2aU, out var s2aV, out var s2bU, out var s2bV);
            SegmentosDaPossibilidade(b, out var t1aU, out var t1aV, out var t1bU, out var t1bV,
                                        out var t2aU, out var t2aV, out var t2bU, out var t2bV);
            ll = SegmentosSeCruzamUv(s1aU, s1aV, s1bU, s1bV, t1aU, t1aV, t1bU, t1bV)
              || SegmentosSeCruzamUv(s1aU, s1aV, s1bU, s1bV, t2aU, t2aV, t2bU, t2bV)
              || SegmentosSeCruzamUv(s2aU, s2aV, s2bU, s2bV, t1aU, t1aV, t1bU, t1bV)
              || SegmentosSeCruzamUv(s2aU, s2aV, s2bU, s2bV, t2aU, t2aV, t2bU, t2bV)
              || SegmentosParalelosColados(s1aU, s1aV, s1bU, s1bV, t1aU, t1aV, t1bU, t1bV)
              || SegmentosParalelosColados(s1aU, s1aV, s1bU, s1bV, t2aU, t2aV, t2bU, t2bV)
              || SegmentosParalelosColados(s2aU, s2aV, s2bU, s2bV, t1aU, t1aV, t1bU, t1bV)
              || SegmentosParalelosColados(s2aU, s2aV, s2bU, s2bV, t2aU, t2aV, t2bU, t2bV);
            lc = false;
            // Leader-over-tag is checked only when leaders do not already cross; the out flags
            // report the first cause found, not all of them.
            if (!ll)
            {
                var caixaB = ObstaculoRect.FromAABB(b.u - _meiaU, b.v - _meiaV, b.u + _meiaU, b.v + _meiaV,
                    0L, TipoObstaculo.HeadTag);
                lc = SegmentoCruzaObstaculoUv(s1aU, s1aV, s1bU, s1bV, caixaB)
                  || SegmentoCruzaObstaculoUv(s2aU, s2aV, s2bU, s2bV, caixaB);
                if (!lc)
                {
                    var caixaA = ObstaculoRect.FromAABB(a.u - _meiaU, a.v - _meiaV, a.u + _meiaU, a.v + _meiaV,
                        0L, TipoObstaculo.HeadTag);
                    lc = SegmentoCruzaObstaculoUv(t1aU, t1aV, t1bU, t1bV, caixaA)
                      || SegmentoCruzaObstaculoUv(t2aU, t2aV, t2bU, t2bV, caixaA);
                }
            }
            return cc || ll || lc;
        }

        private static void LogMotor(string msg)
        {
            // Logging failures are swallowed so diagnostics never abort the command.
            try { Artemis.BackEnd.Detalhamento.BatchLog.Log(msg); } catch { }
        }

        private void CarregarFlagsDaRepescagem()
        {
            // Each setting keeps its current value as default when the key is absent; peso values
            // are clamped to 0..10000, annotation weight to 1..10000 and pos_max to 1..5000.
            RECORTE_NO_PROPRIO_CORPO = LerBoolCfg("conexao_recorte_no_proprio_corpo", RECORTE_NO_PROPRIO_CORPO);
            REPESCAGEM = LerBoolCfg("conexao_repescagem", REPESCAGEM);
            REPESCA_PESO_POR_CONEXAO = LerIntCfg("conexao_repesca_peso_por_conexao", REPESCA_PESO_POR_CONEXAO);
            if (REPESCA_PESO_POR_CONEXAO < 0) REPESCA_PESO_POR_CONEXAO = 0;
            if (REPESCA_PESO_POR_CONEXAO > 10000) REPESCA_PESO_POR_CONEXAO = 10000;
            REPESCA_PESO_PONTA = LerIntCfg("conexao_repesca_peso_ponta", REPESCA_PESO_PONTA);
            if (REPESCA_PESO_PONTA < 0) REPESCA_PESO_PONTA = 0;
            if (REPESCA_PESO_PONTA > 10000) REPESCA_PESO_PONTA = 10000;
            REPESCA_POS_MAX = LerIntCfg("conexao_repesca_pos_max", REPESCA_POS_MAX);
            REPESCA_ANOTACAO = LerBoolCfg("conexao_repesca_anotacao", REPESCA_ANOTACAO);
            REPESCA_PESO_ANOTACAO = Math.Max(1, Math.Min(10000, LerIntCfg("conexao_repesca_peso_anotacao", REPESCA_PESO_ANOTACAO)));
            if (REPESCA_POS_MAX < 1) REPESCA_POS_MAX = 1;
            if (REPESCA_POS_MAX > 5000) REPESCA_POS_MAX = 5000;
        }

        /// <summary>
        /// Quantas outras conexões têm o corpo atravessado pelo leader. Com
        /// RECORTE_NO_PROPRIO_CORPO o trecho cotovelo→ponta é recortado até entrar
        /// no corpo da própria conexão.
        /// </summary>
        private int ConexoesCruzadasPeloLeader(RoteamentoLeader r, double uTag, double vTag, ElementEntry e, List<ElementEntry> todas, bool pararNoPrimeiro)
        {
            if (todas == null) return 0;
            long proprio = IdDoEntry(e);
            // A connection without id yields zero crossings, so the leader is never vetoed by this
            // test.
            if (proprio == 0) return 0;
            double uPonta = r.uToque, vPonta = r.vToque;
            bool comSeg2 = !r.reto;
            if (RECORTE_NO_PROPRIO_CORPO && comSeg2)
            {
                (double minU, double minV, double maxU, double maxV) c = CorpoUv(e);
                // The returned flag drops segment two when the clip leaves nothing to test.
                comSeg2 = RecortarAteEntrarNoRetangulo(r.cotU, r.cotV, r.uToque, r.vToque,
                    c.minU, c.minV, c.maxU, c.maxV, out uPonta, out vPonta);
            }
            CaixaDoLeader(r, uTag, vTag, out double uMin, out double vMin, out double uMax, out double vMax);
            int cruzadas = 0;
            foreach (var outra in todas)
            {
                if (outra == null) continue;
                long id = IdDoEntry(outra);
                if (id == 0 || id == proprio) continue;
                (double minU, double minV, double maxU, double maxV) o = CorpoUv(outra);
                // Bounding-box reject before the exact segment test.
                if (o.maxU < uMin || o.minU > uMax || o.maxV < vMin || o.minV > vMax) continue;
                var corpo = ObstaculoRect.FromAABB(o.minU, o.minV, o.maxU, o.maxV, id, TipoObstaculo.HeadTag);
                bool s1 = SegmentoCruzaObstaculoUv(uTag, vTag, r.cotU, r.cotV, corpo);
                // Segment two is only tested if segment one missed, so each crossed body counts
                // once and is attributed to the first segment that hits it.
                bool s2 = !s1 && comSeg2 && SegmentoCruzaObstaculoUv(r.cotU, r.cotV, uPonta, vPonta, corpo);
                if (!s1 && !s2) continue;
                if (s1) System.Threading.Interlocked.Increment(ref _vetoSeg1);
                else System.Threading.Interlocked.Increment(ref _vetoSeg2);
                cruzadas++;
                if (pararNoPrimeiro) return cruzadas;
            }
            return cruzadas;
        }
    }
}
