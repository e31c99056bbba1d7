/*
 * Generates, filters and ranks candidate tag positions around one plumbing part in view
 * coordinates, under a per-part time budget. A sweep lays grids in rings around the part's body,
 * where both the ring width and the grid step double from one ring to the next, and
 * CandidatosDiretosPeca supplies four direct positions beside it. FaseAPeca drops positions over
 * the part's own body or connector zone, or over neighbours found by PecasAlvoVizinhas, and scores
 * the rest. IlhasEOrdemPeca then cuts by nota and distance with Tukey fences and percentiles,
 * promotes the densest leftovers, and returns near, dense and direct positions in that order. A
 * stopwatch with a nestable pause keeps measurement time out of the budget, config readers reload
 * clamped settings, and shared counters feed the log summaries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Artemis.Acesso;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

using Artemis.BackEnd;
using Artemis.BackEnd.Detalhamento;

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento : IExternalCommand
    {
        // 05.4.16: desempate por densidade DENTRO do grupo nota + penal + faixa
        private void MedirTrocaPorDensidadePeca(List<PossibilidadeTagPeca> leque)
        {
            // Only measures: leque is never reordered here. It counts how often the density rule
            // would pick another entry than leque[0], and how much distance that costs. It returns
            // without counting when the rule is off or the list is null or empty.
            if (!DESEMPATE_DENSIDADE_PECA || leque == null || leque.Count == 0) return;
            _densPecasAvaliadas++;
            PossibilidadeTagPeca escolhida = leque[0];
            // The head's leader band fixes the group. The scan below stops at the first entry
            // whose nota-with-ruler, penalty or leader band differs, so only the leading run of
            // ties is compared; this relies on leque being grouped by those keys at the front.
            int faixaLeader = FaixaLeaderPeca(escolhida.leaderMm);
            PossibilidadeTagPeca melhor = escolhida;
            for (int k = 1; k < leque.Count; k++)
            {
                PossibilidadeTagPeca p = leque[k];
                if (NotaComReguaPeca(p) != NotaComReguaPeca(escolhida)) break;
                if (PenalNegoPeca(p) != PenalNegoPeca(escolhida)) break;
                if (FaixaLeaderPeca(p.leaderMm) != faixaLeader) break;
                // An entry wins only if it is nearer than the current best by more than
                // LEADER_SEG_MIN_FT. For example, distances 10 and 8 with a tolerance below 2 make
                // the 8 the new melhor, while near-equal distances keep the earlier one.
                if (p.distMm < melhor.distMm - LEADER_SEG_MIN_FT) melhor = p;
            }
            // A switch is counted only when the winner sits at a different (u, v), so an equal
            // position held by another entry is not treated as a change.
            if (melhor != escolhida
                && (Math.Abs(melhor.u - escolhida.u) > 1e-12
                 || Math.Abs(melhor.v - escolhida.v) > 1e-12))
            {
                _densPecasTrocou++;
                // extra is how much farther the engine's head is than the winner; the total and
                // the worst case feed ResumoDensidadePeca.
                double extra = escolhida.distMm - melhor.distMm;
                _densDistExtraMm += extra;
                if (extra > _densDistExtraMaxMm) _densDistExtraMaxMm = extra;
            }
        }

        /// <summary>
        /// Builds the one-line log summary of the density measurement. When the rule is disabled it
        /// returns a fixed text; otherwise it reports the map size (zero when _pontosDensidadePeca
        /// is null), the switched and evaluated part counts, and the extra-distance totals gathered
        /// by MedirTrocaPorDensidadePeca.
        /// </summary>
        private string ResumoDensidadePeca()
        {
            if (!DESEMPATE_DENSIDADE_PECA)
                return "  [DESEMPATE-DENSIDADE-PECA] DESLIGADO (cfg peca_desempate_densidade=false)"
                    + " - a ordem do leque e a de antes (nota -> penal -> faixa -> distancia).";
            return string.Format(
                "  [DESEMPATE-DENSIDADE-PECA] LIGADO (05.4.16: nota -> penal -> faixa ->"
                + " DENSIDADE -> distancia) | mapa {0} ponto(s) | {1} de {2} peca(s) com a"
                + " escolhida do motor TROCADA pela densidade (a de menor distancia do mesmo"
                + " grupo nota+penal+faixa perdeu) | distancia a mais: {3:F1} mm no total,"
                + " pior {4:F1} mm - cfg peca_desempate_densidade",
                _pontosDensidadePeca != null ? _pontosDensidadePeca.Count : 0,
                _densPecasTrocou, _densPecasAvaliadas,
                _densDistExtraMm, _densDistExtraMaxMm);
        }

        // ---------------------------------------------------------------
        // 05.4.15 — Motor por varredura com orçamento de tempo
        // ---------------------------------------------------------------

        /// <summary>Relê flags e hiperparâmetros do motor da peça na submissão.</summary>
        private void CarregarFlagsDoMotorVarreduraPeca()
        {
            // The current field value is passed to each reader as its default, and every numeric
            // result is clamped, so a config value cannot push the budget, step, radius, cap or
            // band factor outside the bounds written here.
            MOTOR_VARREDURA_PECA           = LerBoolCfg("peca_motor_varredura", MOTOR_VARREDURA_PECA);
            MOTOR_MS_VISTA_PECA            = ClampInt(LerIntCfg("peca_motor_ms_vista", MOTOR_MS_VISTA_PECA), PESO_CONFLITO_TAG, 600000);
            // The sweep step is bounded below by LEADER_BIN_MM_PECA and above by DIST_RUIM_MM
            // rather than by literals.
            VARREDURA_PASSO_MM_PECA        = ClampDouble(LerDoubleCfg("peca_varredura_passo_mm", VARREDURA_PASSO_MM_PECA), LEADER_BIN_MM_PECA, DIST_RUIM_MM);
            VARREDURA_RAIO_MM_PECA         = ClampDouble(LerDoubleCfg("peca_varredura_raio_mm", VARREDURA_RAIO_MM_PECA), 5.0, 2000.0);
            VARREDURA_MAX_POS_PECA         = ClampInt(LerIntCfg("peca_varredura_max_pos", VARREDURA_MAX_POS_PECA), DENSIDADE_PECA_PADRAO, 500000);
            VARREDURA_FAIXA_FINA_PECA      = ClampDouble(LerDoubleCfg("peca_varredura_faixa_fina", VARREDURA_FAIXA_FINA_PECA), 0.5, 8.0);
        }

        /// <summary>
        /// Bounds an int to [lo, hi], testing the lower bound first.
        /// </summary>
        private static int ClampInt(int v, int lo, int hi)
        { if (v < lo) return lo; if (v > hi) return hi; return v; }

        /// <summary>
        /// Same as ClampInt, except that NaN, which fails both comparisons, is sent to lo
        /// explicitly instead of passing through unchanged.
        /// </summary>
        private static double ClampDouble(double v, double lo, double hi)
        { if (double.IsNaN(v)) return lo; if (v < lo) return lo; if (v > hi) return hi; return v; }

        /// <summary>
        /// Forwards to CfgLeitura so doubles are read the same way as through the other Ler*Cfg
        /// helpers used here.
        /// </summary>
        private static double LerDoubleCfg(string chave, double padrao)
            => CfgLeitura.LerDoubleCfg(chave, padrao);

        /// <summary>Abre o cronômetro do orçamento de tempo do motor.</summary>
        private void AbrirCronometroMotorPeca()
        {
            // Starts a fresh budget for one part and clears the sticky degraded flag, so
            // OrcamentoDeTempoEstourado measures from this point.
            _swMotorPeca = RelogioMotor.StartNew();
            _motorDegradado = false;
        }

        /// <summary>True se a peça estourou o <c>MOTOR_MS_VISTA_PECA</c>.</summary>
        private bool OrcamentoDeTempoEstourado()
        {
            // Once the budget has been exceeded, the answer stays true until
            // AbrirCronometroMotorPeca runs again, even if a later pause stops the clock.
            if (_motorDegradado) return true;
            // Without an opened stopwatch the budget never expires.
            if (_swMotorPeca == null) return false;
            // Time spent paused by PausarOrcamentoParaMedirPeca is not counted in
            // ElapsedMilliseconds, so instrumentation does not consume the budget.
            if (_swMotorPeca.ElapsedMilliseconds <= MOTOR_MS_VISTA_PECA) return false;
            _motorDegradado = true;
            return true;
        }

        /// <summary>INSTRUMENTO (05.2.26): pausa o cronômetro do orçamento durante o
        /// tempo gasto medindo. Aninhável e tolerante.</summary>
        private void PausarOrcamentoParaMedirPeca()
        {
            // Post-increment means only the outermost call, where the level goes from 0 to 1,
            // stops the clock and stamps the start time; inner calls only deepen the level.
            if (_instrumentoNivelPeca++ > 0) return; // já em medição
            if (_swMotorPeca != null && _swMotorPeca.IsRunning)
                _swMotorPeca.Stop();
            _instrumentoT0Peca = RelogioMotor.Agora();
        }

        /// <summary>Fim da pausa: contabiliza os ticks medidos e retoma o cronômetro
        /// do orçamento.</summary>
        private void RetomarOrcamentoAposMedirPeca()
        {
            // An unmatched resume, with the level already at 0, is ignored so the level cannot go
            // negative.
            if (_instrumentoNivelPeca <= 0) return;
            // Only the call that brings the level back to 0 adds the elapsed ticks and restarts
            // the budget clock.
            if (--_instrumentoNivelPeca > 0) return;
            _instrumentoTicksPeca += RelogioMotor.Agora() - _instrumentoT0Peca;
            if (_swMotorPeca != null && !_swMotorPeca.IsRunning) _swMotorPeca.Start();
        }

        /// <summary>Saneamento entre pacotes: aborta pausa aninhada e garante o
        /// cronômetro do orçamento correndo.</summary>
        private void SanearOrcamentoDosInstrumentosPeca()
        {
            // Forces the level to zero without adding the ticks of any open pause. A pause left
            // open is therefore dropped from InstrumentoMsPeca, but the budget clock runs again.
            _instrumentoNivelPeca = 0;
            if (_swMotorPeca != null && !_swMotorPeca.IsRunning) _swMotorPeca.Start();
        }

        /// <summary>Total medido na instrumentação, em ms.</summary>
        private double InstrumentoMsPeca()
            => _instrumentoTicksPeca * 1000.0 / Stopwatch.Frequency;

        /// <summary>Distância (mm) do ponto ao retângulo do corpo da peça.
        /// Zero dentro/sobre o corpo.</summary>
        private double DistAoCorpoMmPeca(double u, double v, AlvoEntry e)
        {
            // Distance from the point to an axis-aligned rectangle centred at (uEl, vEl) with
            // half-sizes raioU and raioV: on each axis, the gap beyond the edge.
            double dx = Math.Abs(u - e.uEl) - e.raioU;
            double dy = Math.Abs(v - e.vEl) - e.raioV;
            if (dx < 0) dx = 0;
            if (dy < 0) dy = 0;
            // Negative gaps are zeroed, so a point inside gives 0 and a point beside one edge
            // gives only the perpendicular gap. Gaps of 0.3 and 0.4 ft give 0.5 ft, which Ft2Mm
            // and the division by _escala turn into the unit the sweep bands are compared in.
            return Ft2Mm(Math.Sqrt(dx * dx + dy * dy)) / _escala;
        }

        /// <summary>Gera os candidatos da varredura para a peça,
        /// como tuplas <c>(u, v, rot)</c> (mesmo molde de
        /// <see cref="CandidatosDiretosPeca"/>), com o passo padrão.</summary>
        private List<(double u, double v, string rot)> GerarCandidatosVarreduraPeca(
            AlvoEntry e, out double dMmOut, out int nBandasOut, out bool bateuTeto)
            => GerarCandidatosVarreduraPeca(e, VARREDURA_PASSO_MM_PECA, out dMmOut, out nBandasOut, out bateuTeto);

        /// <summary>Varredura com passo configurável.</summary>
        private List<(double u, double v, string rot)> GerarCandidatosVarreduraPeca(
            AlvoEntry e, double passoBaseMm, out double dMmOut, out int nBandasOut, out bool bateuTeto)
        {
            var r = new List<(double u, double v, string rot)>();
            bateuTeto = false;

            // The first band width d is twice the tag's larger half-size, converted with
            // 304.8/_escala, floored at 1 and multiplied by VARREDURA_FAIXA_FINA_PECA. For
            // example, meiaU 0.1 ft at _escala 50 gives 2×0.1×304.8/50 = 1.2192.
            double maior = Math.Max(e.meiaU, e.meiaV);
            double d     = 2.0 * maior * 304.8 / _escala;
            if (d < 1.0) d = 1.0;
            d *= VARREDURA_FAIXA_FINA_PECA;
            dMmOut = d;

            // nBandas is the smallest count whose outermost band, 2^(n−1)·d, reaches
            // VARREDURA_RAIO_MM_PECA, capped at 20. With d = 1.2192 and radius 50 the loop stops
            // at 7, because 2^5·1.2192 = 39.0 is still short and 2^6·1.2192 = 78.0 is not.
            int nBandas = 1;
            while (Math.Pow(2.0, nBandas - 1) * d < VARREDURA_RAIO_MM_PECA && nBandas < 20) nBandas++;
            nBandasOut = nBandas;

            // Band k covers distances in [2^(k−1)·d, 2^k·d) from the body, with band 0 starting at
            // 0. Its grid step also doubles per band, so candidates thin out farther from the
            // part.
            for (int k = 0; k < nBandas; k++)
            {
                double stepMmK     = Math.Pow(2.0, k) * passoBaseMm;
                double stepFt      = MmP(stepMmK);
                // A non-positive step cannot advance the grid, so the sweep stops here and keeps
                // what earlier bands produced.
                if (stepFt <= 0) break;

                double prevBandMm  = (k == 0) ? 0.0 : Math.Pow(2.0, k - 1) * d;
                double curBandMm   = Math.Pow(2.0, k) * d;
                double curBandFt   = MmP(curBandMm);

                // The grid spans the body rectangle grown by the current band on every side.
                // Points that belong to inner bands are revisited and rejected by the ring test
                // below.
                double xMinFt = e.uEl - e.raioU - curBandFt;
                double xMaxFt = e.uEl + e.raioU + curBandFt;
                double yMinFt = e.vEl - e.raioV - curBandFt;
                double yMaxFt = e.vEl + e.raioV + curBandFt;

                // Ceiling plus the inclusive loops make the last row and column reach or pass the
                // far edge; points beyond the band are dropped by the distance check.
                int nx = (int)Math.Ceiling((xMaxFt - xMinFt) / stepFt);
                int ny = (int)Math.Ceiling((yMaxFt - yMinFt) / stepFt);

                for (int ix = 0; ix <= nx; ix++)
                    for (int iy = 0; iy <= ny; iy++)
                    {
                        double u = xMinFt + ix * stepFt;
                        double v = yMinFt + iy * stepFt;

                        double dist = DistAoCorpoMmPeca(u, v, e);
                        if (dist < prevBandMm) continue;     // já coberto por banda anterior
                        if (dist >= curBandMm) continue;     // fora da caixa atual

                        // The label is the offset from the body centre in the same scaled unit,
                        // formatted with an explicit sign: offsets 12.4 and −3.2 become "+12,-3",
                        // and zero prints as "+0".
                        double offU = (u - e.uEl) * 304.8 / _escala;
                        double offV = (v - e.vEl) * 304.8 / _escala;
                        r.Add((u, v, $"{offU:+0;-0},{offV:+0;-0}"));

                        // Reaching VARREDURA_MAX_POS_PECA ends the whole sweep at once, so outer
                        // bands may be missing; bateuTeto tells the caller this happened.
                        if (r.Count >= VARREDURA_MAX_POS_PECA)
                        {
                            bateuTeto = true;
                            return r;
                        }
                    }
            }

            return r;
        }

        private List<(double u, double v, string rot)> CandidatosDiretosPeca(AlvoEntry e)
        {
            // Returns four fixed fallbacks in the order right, up, left, down. Each sits outside
            // the body by _offset plus the tag half-size along one axis and lines up with the
            // connector coordinate (uConn or vConn) on the other.
            double um = e.meiaU, vm = e.meiaV;
            return new List<(double, double, string)>
            {
                (e.uEl + e.raioU + _offset + um, e.vConn,                "DIRETA-DIR"),
                (e.uConn,                        e.vEl + e.raioV + _offset + vm, "DIRETA-CIMA"),
                (e.uEl - e.raioU - _offset - um, e.vConn,                "DIRETA-ESQ"),
                (e.uConn,                        e.vEl - e.raioV - _offset - vm, "DIRETA-BAIXO"),
            };
        }

        /// <summary>Zera os bancos por peça do motor (LEQUE e SELEÇÃO).</summary>
        private void ZerarTelemetriaVarredura()
        {
            // Resets every per-part sweep and menu counter, plus the instrumentation ticks and
            // pause level. The budget stopwatch and _motorDegradado are left untouched.
            _telVarreGeradas        = 0;
            _telVarreForaVista      = 0;
            _telVarreSobreCorpo     = 0;
            _telVarreSobreAlvo      = 0;
            _telVarreSobreAnot      = 0;
            _telVarreAprovadas      = 0;
            _telVarreCortadas       = 0;
            _telVarreRamGeradas     = 0;
            _telVarreRamTruncadas   = 0;
            _telVarreLeque          = 0;
            _telVarreTetoPecas      = 0;
            _telVarrePecas          = 0;
            _telVarrePecasGulosas   = 0;
            _telVarreAnuladasCruz   = 0;
            _telVarreSemPosicao     = 0;
            _telVarrePosStride      = 0;
            _menuPecaComMenu       = 0;
            _menuPecaDistintosTotal = 0;
            _menuPecaDistintosMax   = 0;
            _menuPecaCabecas        = 0;
            _menuPecaCabecasComUm   = 0;
            _menuPecaPontosTotal    = 0;
            _menuPecaFracaoSoma     = 0.0;
            _menuPecaSet.Clear();
            _menuPecaCabecasDaPeca        = 0;
            _menuPecaPontosDaPeca         = 0;
            _menuPecaAberta               = false;
            _instrumentoTicksPeca = 0;
            _instrumentoNivelPeca = 0;
        }

        /// <summary>PROBE (decisão 05.4.7): esta posição cai sobre o corpo da própria
        /// peça? Com VETO_PECA_SO_CONECTOR e zona de conector resolvida, vale a zona
        /// do conector; senão, o retângulo inteiro da peça.</summary>
        private bool TagSobreProprioCorpoPeca(double u, double v, AlvoEntry e)
        {
            // The tag is treated as a rectangle centred on (u, v) with half-sizes meiaU and meiaV
            // widened by _margem.
            double tHU = e.meiaU + _margem;
            double tHV = e.meiaV + _margem;
            // With the connector-only veto on and a zone known, only overlap with that zone
            // rejects the position; the rest of the body may lie under the tag.
            if (VETO_PECA_SO_CONECTOR && TemZonaConectorPeca(e))
                return TagSobreZonaConectorDe(u, v, tHU, tHV, e);

            double alvTopo = e.vEl + e.raioV;
            double alvBase = e.vEl - e.raioV;
            double alvDir  = e.uEl + e.raioU;
            double alvEsq  = e.uEl - e.raioU;

            // Strict inequalities mean a tag that only touches an edge of the body does not count
            // as over it.
            bool sobreCorpo = (u - tHU < alvDir) && (u + tHU > alvEsq)
                           && (v - tHV < alvTopo) && (v + tHV > alvBase);
            return sobreCorpo;
        }

        /// <summary>05.4.10: o elemento tem zona de conector resolvida?</summary>
        private bool TemZonaConectorPeca(AlvoEntry e)
        {
            // True only when a zone list exists for the element and is not empty; otherwise
            // callers fall back to the whole-body test.
            List<ObstaculoRect> lst;
            return e != null && e.el != null
                && _zonasConectorDaPeca.TryGetValue(e.ElId, out lst) && lst.Count > 0;
        }

        /// <summary>A posição interseta alguma zona de conector do elemento?</summary>
        private bool TagSobreZonaConectorDe(double u, double v, double tHU, double tHV, AlvoEntry e)
        {
            // A missing list gives false, and an empty list also gives false because the loop
            // finds nothing. Each zone is tested with the same strict rectangle overlap as the
            // body test.
            List<ObstaculoRect> lst;
            if (e == null || e.el == null
                || !_zonasConectorDaPeca.TryGetValue(e.ElId, out lst)) return false;
            for (int k = 0; k < lst.Count; k++)
            {
                ObstaculoRect z = lst[k];
                if (u - tHU < z.UMax && u + tHU > z.UMin
                    && v - tHV < z.VMax && v + tHV > z.VMin) return true;
            }
            return false;
        }

        /// <summary>PROBE simétrico: a posição sobrepõe o corpo/conector de OUTRA
        /// peça-alvo visível. <paramref name="vizinhas"/> vem do broadphase.</summary>
        private bool TagCobreOutraPecaAlvo(double u, double v, AlvoEntry atual, List<AlvoEntry> vizinhas)
        {
            // Tag half-sizes come from the current part. Each neighbour is tested against its
            // connector zone when the veto applies, and against its full body rectangle otherwise.
            if (vizinhas == null) return false;
            double tHU = atual.meiaU + _margem;
            double tHV = atual.meiaV + _margem;
            for (int k = 0; k < vizinhas.Count; k++)
            {
                AlvoEntry o = vizinhas[k];
                // The part itself is skipped by reference; its own body is handled by
                // TagSobreProprioCorpoPeca.
                if (ReferenceEquals(o, atual)) continue;
                if (VETO_PECA_SO_CONECTOR && TemZonaConectorPeca(o))
                {
                    // 05.4.10: posição sobre a ZONA DO CONECTOR de outra peça (o
                    // conector/carga em si) conta como em cima da peça.
                    if (TagSobreZonaConectorDe(u, v, tHU, tHV, o)) return true;
                    // A neighbour with a connector zone is judged by the zone alone; skipping the
                    // body test here is what lets tags sit over the rest of that part.
                    continue;
                }
                double oHU = o.raioU, oHV = o.raioV;
                bool sob = (u - tHU < o.uEl + oHU) && (u + tHU > o.uEl - oHU)
                        && (v - tHV < o.vEl + oHV) && (v + tHV > o.vEl - oHV);
                if (sob) return true;
            }
            return false;
        }

        /// <summary>Vizinhos-alvo no raio MÁXIMO de varredura da peça (broadphase:
        /// só esses distorcem a medição de "em cima da peça").</summary>
        private List<AlvoEntry> PecasAlvoVizinhas(AlvoEntry atual, List<AlvoEntry> todas)
        {
            // Null input gives an empty list, which TagCobreOutraPecaAlvo treats the same as
            // having no neighbours.
            var lst = new List<AlvoEntry>();
            if (todas == null) return lst;
            // Repeats the band-size computation of GerarCandidatosVarreduraPeca to find how far
            // the outermost band reaches. The two must stay in step, or the broadphase could miss
            // neighbours that a far candidate overlaps.
            double maior = Math.Max(atual.meiaU, atual.meiaV);
            double dFirst = 2.0 * maior * 304.8 / _escala;
            if (dFirst < 1.0) dFirst = 1.0;
            dFirst *= VARREDURA_FAIXA_FINA_PECA;
            int nBandas = 1;
            while (Math.Pow(2.0, nBandas - 1) * dFirst < VARREDURA_RAIO_MM_PECA && nBandas < 20) nBandas++;
            double maxMm = Math.Pow(2.0, nBandas - 1) * dFirst;
            // The slack is the outermost reach converted to feet, plus both tag half-sizes to
            // cover the tag's own extent around a candidate centre.
            double slackFt = MmP(maxMm) + atual.meiaU + atual.meiaV;
            double xMin = atual.uEl - atual.raioU - slackFt;
            double xMax = atual.uEl + atual.raioU + slackFt;
            double yMin = atual.vEl - atual.raioV - slackFt;
            double yMax = atual.vEl + atual.raioV + slackFt;
            for (int k = 0; k < todas.Count; k++)
            {
                AlvoEntry o = todas[k];
                if (ReferenceEquals(o, atual)) continue;
                // Plain axis-aligned box rejection against each other part's full body rectangle.
                if (o.uEl + o.raioU < xMin || o.uEl - o.raioU > xMax) continue;
                if (o.vEl + o.raioV < yMin || o.vEl - o.raioV > yMax) continue;
                lst.Add(o);
            }
            return lst;
        }

        /// <summary>Fase A: descarta as posições sobre o próprio corpo ou sobre outra
        /// peça-alvo e pontua as restantes.</summary>
        private List<PosicaoCandidataPeca> FaseAPeca(AlvoEntry entry,
                                                     List<(double u, double v, string rot)> cands,
                                                     int nVarredura,
                                                     List<AlvoEntry> vizinhas,
                                                     List<(double u, double v, AlvoEntry e)> tagsPos,
                                                     HashSet<long> ign)
        {
            // The capacity is only a preallocation hint; every surviving candidate is still added.
            var r = new List<PosicaoCandidataPeca>(
                Math.Min(cands.Count, SILH_MAX_BINS_PECA));

            for (int i = 0; i < cands.Count; i++)
            {
                double u = cands[i].u;
                double v = cands[i].v;

                // Probes: sobre o próprio corpo ou cobrindo outra peça-alvo visível.
                if (TagSobreProprioCorpoPeca(u, v, entry)) { _telVarreSobreCorpo++; continue; }
                // The own body is checked before neighbours, so a position over both is counted
                // only in _telVarreSobreCorpo.
                if (TagCobreOutraPecaAlvo(u, v, entry, vizinhas)) { _telVarreSobreAlvo++; continue; }

                // Only the two probes above discard positions. Being outside the view or
                // overlapping an annotation only increments telemetry, and the position is still
                // kept with its nota.
                int nota = ScorePosCabeca(u, v, entry.meiaU, entry.meiaV, tagsPos, ign);
                if (ForaDaVista(u, v, entry.meiaU, entry.meiaV))  _telVarreForaVista++;
                if (CheckLista(u, v, entry.meiaU, entry.meiaV, _obstAnnot, ign) > 0) _telVarreSobreAnot++;

                // Candidates from index nVarredura onward are flagged direta, so callers must
                // append the direct candidates after the sweep ones. An ilha of −1 means the
                // position is not yet placed in an island.
                r.Add(new PosicaoCandidataPeca
                {
                    u      = u,
                    v      = v,
                    rot    = cands[i].rot,
                    direta = i >= nVarredura,
                    nota   = nota,
                    distMm = DistAoCorpoMmPeca(u, v, entry),
                    ilha   = -1
                });
                _telVarreAprovadas++;
            }
            return r;
        }

        /// <summary>Percentil <paramref name="p"/> (0–1) de uma lista já ordenada
        /// crescente, com interpolação linear quando cair entre posições.</summary>
        private double PercentilOrdenadoPeca(List<double> ord, double p)
        {
            // An empty list gives 0 and a single value is returned as is; p must lie in [0, 1], or
            // pos falls outside the list.
            if (ord == null || ord.Count == 0) return 0.0;
            if (ord.Count == 1) return ord[0];
            // Interpolates linearly between neighbours: for [10, 20, 30, 40] and p = 0.5, pos is
            // 1.5, so the result is 20 + 0.5×10 = 25.
            double pos = (ord.Count - 1) * p;
            int lo = (int)Math.Floor(pos);
            int hi = (int)Math.Ceiling(pos);
            if (lo == hi) return ord[lo];
            double frac = pos - lo;
            return ord[lo] + frac * (ord[hi] - ord[lo]);
        }

        /// <summary>Corte pelo CORTE_PERCENTIL_PECA (cfg peca_corte_percentil).</summary>
        private double QuartilDeCortePeca(List<double> ordDistintos)
            => PercentilOrdenadoPeca(ordDistintos, CORTE_PERCENTIL_PECA);

        /// <summary>Último quartil (q3) sobre <paramref name="ord"/>, para marcar
        /// EXPLURBÂNCIA na densidade.</summary>
        private double UltimoQuartilPeca(List<double> ord)
            => PercentilOrdenadoPeca(ord, 0.75);

        /// <summary>Limite superior do outlier Tukey (q3 + MARGEM_CONFLITO_MM ×
        /// iqr(q1,q3)) sobre a lista bruta de valores.</summary>
        private double LimiteOutlierTukeyPeca(List<double> valoresBrutos)
        {
            // Fewer than four values, or a zero spread, give double.MaxValue, so nothing is cut.
            if (valoresBrutos == null || valoresBrutos.Count < 4) return double.MaxValue;
            // Sorts a copy so the caller's list keeps its order.
            var ord = new List<double>(valoresBrutos);
            ord.Sort();
            double q1 = PercentilOrdenadoPeca(ord, 0.25);
            double q3 = PercentilOrdenadoPeca(ord, 0.75);
            double iqr = q3 - q1;
            if (iqr <= 0) return double.MaxValue;
            // MARGEM_CONFLITO_MM acts as the fence multiplier here. For example, [1, 2, 3, 4, 100]
            // gives q1 = 2, q3 = 4, IQR = 2 and a limit of 4 + 2×MARGEM_CONFLITO_MM.
            return q3 + MARGEM_CONFLITO_MM * iqr;
        }

        /// <summary>Faixa quartilada de <c>mm</c>: piso em faixas de 1 mm.</summary>
        private static double FaixaQuartilPeca(double mm)
            => Math.Floor(mm / 1.0);

        /// <summary>Soma, para cada posição, 1/d⁵ contra as outras.
        /// Complexidade O(N²) sobre amostra fatiada ≤ DENSIDADE_MAX_AMOSTRA_PECA.</summary>
        private static void DensidadeEntrePosicoesPeca(List<PosicaoCandidataPeca> pos, double[] saida)
        {
            // Clears the output first, so saida must be at least pos.Count long. Each unordered
            // pair adds the same term to both members, giving N(N−1)/2 pair checks.
            for (int i = 0; i < pos.Count; i++) saida[i] = 0.0;
            for (int i = 0; i < pos.Count; i++)
                for (int j = i + 1; j < pos.Count; j++)
                {
                    double dx = pos[i].u - pos[j].u;
                    double dy = pos[i].v - pos[j].v;
                    double d2 = dx * dx + dy * dy;
                    // Coincident positions each add a fixed 1e6 instead of dividing by zero.
                    if (d2 <= 0.0) { saida[i] += 1e6; saida[j] += 1e6; continue; }
                    // d2²·√d2 equals d⁵, so each pair adds about 1/d⁵ measured in (u, v) feet;
                    // halving a gap multiplies its term by 32.
                    double d3 = d2 * d2 * Math.Sqrt(d2);
                    double inv = 1.0 / (d3 + 1e-6); // EPS de proteção contra divisão por zero
                    saida[i] += inv;
                    saida[j] += inv;
                }
        }

        /// <summary>Devolve as posições promovidas a ilhas na ordem Próximas →
        /// Explurbâncias e anexa as Diretas no fim. As demais são descartadas.</summary>
        private List<PosicaoCandidataPeca> IlhasEOrdemPeca(
            List<PosicaoCandidataPeca> posOk, long idEl,
            out int nNotaBoa, out double tetoNota,
            out int nProximas, out int nZonas)
        {
            // All out values are zero for null or empty input.
            nNotaBoa = 0; tetoNota = 0.0; nProximas = 0; nZonas = 0;
            if (posOk == null || posOk.Count == 0) return new List<PosicaoCandidataPeca>();

            int nIn = posOk.Count;
            // Diretas ficam FORA do funil de notas/distâncias/densidade e são
            // ANEXADAS no FIM (ilha 2).
            var diretas = posOk.FindAll(p => p.direta);
            // Direct candidates are split off with ilha 2 and bypass every cut below. If nothing
            // else survives, they are returned alone and nNotaBoa counts them.
            posOk = posOk.FindAll(p => !p.direta);
            for (int i = 0; i < diretas.Count; i++) diretas[i].ilha = 2;
            if (posOk.Count == 0)
            {
                nNotaBoa = diretas.Count;
                return diretas;
            }

            // A hard nota cut runs first, and the quartile steps below see only what it keeps.
            posOk = CorteDuroDeNotaPeca(posOk, idEl, out int nLinhaRuim, out bool tetoRuimBateu);

            // Notas distintas; outlier Tukeyano alto é cortado ANTES do percentil.
            var valoresNota = new List<double>(posOk.Count);
            for (int i = 0; i < posOk.Count; i++) valoresNota.Add((double)NotaFunilPeca(posOk[i]));
            // High Tukey outliers among the raw notas are removed and counted in
            // _corteTukeyNotaPeca before distinct values are taken.
            double limOutNota = LimiteOutlierTukeyPeca(valoresNota);
            int antesOut = posOk.Count;
            posOk = posOk.FindAll(p => NotaFunilPeca(p) <= limOutNota);
            _corteTukeyNotaPeca += antesOut - posOk.Count;
            // The percentile is taken over distinct notas rather than over positions, so many
            // positions sharing one nota weigh as a single value.
            var notaVals = new List<double>();
            for (int i = 0; i < posOk.Count; i++)
            {
                double nv = NotaFunilPeca(posOk[i]);
                if (!notaVals.Contains(nv)) notaVals.Add(nv);
            }
            notaVals.Sort();
            LogPercentilPeca(idEl, posOk, notaVals);
            // The ceiling of the percentile becomes the nota limit. For example, distinct notas
            // [0, 2, 5, 9] at p = 0.5 give pos 1.5, a value of 3.5 and a ceiling of 4, keeping
            // notas 0 and 2 plus anything within LEADER_SEG_MIN_FT above 4.
            double tetoLocal = Math.Ceiling(QuartilDeCortePeca(notaVals));
            tetoNota = tetoLocal;
            int antes = posOk.Count;
            posOk = posOk.FindAll(p => NotaFunilPeca(p) <= tetoLocal + LEADER_SEG_MIN_FT);
            _corteQuartilNotaPeca += antes - posOk.Count;
            // nNotaBoa counts the survivors of both nota cuts; only these reach the distance and
            // density steps.
            nNotaBoa = posOk.Count;

            // Distâncias distintas em faixas de 1 mm;
            // outlier Tukeyano alto cortado ANTES do percentil.
            var proximas = new List<PosicaoCandidataPeca>(posOk);
            // The same Tukey-then-percentile pattern is applied to distance, with distinct values
            // taken as whole-mm floors. The Tukey cut here drops positions from proximas only, not
            // from posOk.
            var valoresDist = new List<double>(proximas.Count);
            for (int i = 0; i < proximas.Count; i++) valoresDist.Add(proximas[i].distMm);
            double limOutDist = LimiteOutlierTukeyPeca(valoresDist);
            proximas = proximas.FindAll(p => p.distMm <= limOutDist);
            var distVals = new List<double>();
            for (int i = 0; i < proximas.Count; i++)
            {
                double bq = FaixaQuartilPeca(proximas[i].distMm);
                if (!distVals.Contains(bq)) distVals.Add(bq);
            }
            distVals.Sort();
            double tetoDist = Math.Ceiling(QuartilDeCortePeca(distVals));
            // Positions whose mm floor is at or below the distance ceiling become the near island
            // (ilha 0).
            proximas = proximas.FindAll(p => FaixaQuartilPeca(p.distMm) <= tetoDist + LEADER_SEG_MIN_FT);
            for (int i = 0; i < proximas.Count; i++) proximas[i].ilha = 0;

            // Densidade entre as restantes não promovidas; teto Q3 marca EXPLURBÂNCIA.
            // Amostragem fatiada se N > DENSIDADE_MAX_AMOSTRA_PECA (oculta = Plurbância).
            var explSet = new List<PosicaoCandidataPeca>();
            // Non-near positions are found by reference identity. They are the only ones density
            // can promote, and any left unpromoted are discarded.
            var jaProximas = new HashSet<PosicaoCandidataPeca>(proximas); // identidade de referência
            var naoProximas = posOk.FindAll(p => !jaProximas.Contains(p));
            var candidatosDensidade = naoProximas;
            if (naoProximas.Count > DENSIDADE_MAX_AMOSTRA_PECA)
            {
                // Ceiling division gives the stride: 2500 positions with a limit of 1000 give a
                // step of 3 and 834 samples. Unsampled positions cannot be promoted.
                int step = (naoProximas.Count + DENSIDADE_MAX_AMOSTRA_PECA - 1) / DENSIDADE_MAX_AMOSTRA_PECA;
                candidatosDensidade = new List<PosicaoCandidataPeca>(1201);
                for (int i = 0; i < naoProximas.Count; i += step) candidatosDensidade.Add(naoProximas[i]);
            }
            // With fewer than four samples no density island is made, matching the Tukey minimum.
            if (candidatosDensidade.Count >= 4)
            {
                var dens = new double[candidatosDensidade.Count];
                DensidadeEntrePosicoesPeca(candidatosDensidade, dens);
                var densOrd = new List<double>(dens);
                densOrd.Sort();
                double q1d = PercentilOrdenadoPeca(densOrd, 0.25);
                double q3d = PercentilOrdenadoPeca(densOrd, 0.75);
                double iqrd = q3d - q1d;
                // Uses the same Tukey fence as LimiteOutlierTukeyPeca, computed inline because the
                // per-position values are needed afterwards; a zero spread disables it.
                double limiteOutlier = iqrd > 0 ? q3d + MARGEM_CONFLITO_MM * iqrd : double.MaxValue;
                // Outliers de densidade ficam FORA do q3.
                var valoresDens = new List<double>();
                for (int i = 0; i < dens.Length; i++)
                {
                    if (dens[i] > limiteOutlier) continue;
                    // Densities are rounded to three decimals before distinct values are taken, so
                    // near-equal crowding counts as one level.
                    double db = Math.Round(dens[i], 3);
                    if (!valoresDens.Contains(db)) valoresDens.Add(db);
                }
                valoresDens.Sort();
                // tetoDens is the q3 of the distinct rounded densities. Positions at or above it,
                // less the tolerance, are the most crowded and become ilha 1.
                double tetoDens = UltimoQuartilPeca(valoresDens);
                for (int i = 0; i < candidatosDensidade.Count; i++)
                {
                    if (dens[i] > limiteOutlier) continue; // outlier: oculta (Plurbância)
                    double b3 = Math.Round(dens[i], 3);
                    if (b3 >= tetoDens - LEADER_SEG_MIN_FT)
                    {
                        candidatosDensidade[i].ilha = 1;
                        explSet.Add(candidatosDensidade[i]);
                    }
                }
            }

            // Output order is near positions, then dense ones not already near, then the direct
            // ones; nZonas counts only the added dense positions.
            var zonas = new List<PosicaoCandidataPeca>(proximas);
            for (int i = 0; i < explSet.Count; i++) if (!zonas.Contains(explSet[i])) zonas.Add(explSet[i]);
            nZonas = zonas.Count - proximas.Count;
            nProximas = proximas.Count;

            // Diretas por último.
            zonas.AddRange(diretas);

            // The cut count covers outliers, quartile drops and unpromoted or unsampled positions.
            // Direct positions appear in both nIn and the result, so they never count as cut.
            _telVarreCortadas += nIn - zonas.Count;
            return zonas;
        }

        /// <summary>Distribuição das notas por percentil, antes do corte do quartil —
        /// mede se o quartil tem distinção para cortar. No máximo 12 linhas.</summary>
        private void LogPercentilPeca(long idEl, List<PosicaoCandidataPeca> posOk,
                                      List<double> notaVals)
        {
            // Logs only while _amostrasPercentilPeca is below 12. The counter rises before the
            // try, so a failed attempt still uses a slot, and any exception is swallowed so
            // logging cannot stop the funnel.
            if (_amostrasPercentilPeca >= 12) return;
            _amostrasPercentilPeca++;
            try
            {
                var sb = new System.Text.StringBuilder();
                var percentisVistos = new double[] { 0.25, 0.50, 0.75, 1.00 };
                for (int k = 0; k < percentisVistos.Length; k++)
                {
                    double p = percentisVistos[k];
                    // For each reference percentile, shows the ceiling the nota cut would use and
                    // how many positions it would keep, with the same ceiling-plus-tolerance rule
                    // as IlhasEOrdemPeca.
                    double teto = Math.Ceiling(PercentilOrdenadoPeca(notaVals, p));
                    int sob = 0;
                    for (int i = 0; i < posOk.Count; i++)
                        if (NotaFunilPeca(posOk[i]) <= teto + LEADER_SEG_MIN_FT) sob++;
                    if (k > 0) sb.Append("  ");
                    sb.AppendFormat("p{0:F2}: teto {1:F0} -> {2} ({3:F0}%)",
                        p, teto, sob,
                        posOk.Count > 0 ? 100.0 * sob / posOk.Count : 0.0);
                }
                BatchLog.Log(string.Format(
                    "  [PERCENTIL-PECA] peca {0} | {1} posicao(oes), {2} nota(s) distinta(s)"
                    + " | {3} | EM USO: p{4:F2} (cfg peca_corte_percentil)",
                    idEl, posOk.Count, notaVals.Count, sb, CORTE_PERCENTIL_PECA));
            }
            catch { }
        }

        /// <summary>Relê leque/filtros da peça na submissão
        /// (port do <c>CarregarFlagsDoLeque</c> do Motor 05.2.32).</summary>
        private void CarregarFlagsDoLequePeca()
        {
            // The leque cap and branching cap are clamped like the motor flags. The percentile is
            // kept within [0.05, 1], which keeps PercentilOrdenadoPeca inside its list.
            LEQUE_MAX_PECA               = ClampInt(LerIntCfg("peca_leque_max", LEQUE_MAX_PECA), PESO_CONFLITO_FISICO, 200000);
            POS_RAMIFICAM_MAX_PECA       = ClampInt(LerIntCfg("peca_pos_ramificam_max", POS_RAMIFICAM_MAX_PECA), 4, 100000);
            CONFERIR_NOTA_PECA           = LerBoolCfg("peca_varredura_conferir_nota", CONFERIR_NOTA_PECA);
            CORTE_PERCENTIL_PECA         = ClampDouble(LerDoubleCfg("peca_corte_percentil", CORTE_PERCENTIL_PECA), 0.05, 1.0);
            // The ruler flags and processing level are loaded after these fields, so any of these
            // fields they assign ends up with their values.
            CarregarFlagsDaReguaPeca();
            AplicarNivelDeProcessamentoPeca();
        }
    }
}
