/*
 * Places accessory tags by generating, filtering and ranking candidate positions around each
 * target element. Obstacle lists are indexed into two spatial grids whose queries fill reused
 * index lists. A weighted point map of those obstacles gives a normalized density used as a
 * tie-breaker. Candidates come from square rings whose width and grid step double outward, are
 * filtered against the element's own body and nearby targets, then scored. Counters gathered along
 * the way feed the BatchLog summaries. ConstruirIndiceObstaculosAcessorio must run before the
 * rectangle queries, and AbrirCronometroMotorAcessorio before the time-budget check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;

namespace DetalharAcessorios
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Resets every counter that LogarResumoCustoLeader reports, so counts from an earlier view
        /// are not added to the next one.
        /// </summary>
        private void ZerarTelemetriaLeader()
        {
            _telCabecaFisico = 0; _telLeaderFisico = 0; _telLeaderAnot = 0;
            _telCruzaLeader = 0; _telLeaderSobreCabeca = 0; _telSegTestes = 0;
            _telPontaIgnorada = 0;
            _telCandAval = 0; _telCandZero = 0;
        }

        /// <summary>
        /// Counts one scored candidate position, and separately those scoring zero, so the summary
        /// can report the share of zero scores.
        /// </summary>
        private void ContarCandidato(int nota)
        {
            _telCandAval++;
            if (nota == 0) _telCandZero++;
        }

        /// <summary>
        /// Writes the leader-cost summary to BatchLog; any exception is swallowed, so logging can
        /// never interrupt the caller.
        /// </summary>
        private void LogarResumoCustoLeader()
        {
            try
            {
                // With the flag off only one fixed line is logged, and the counters are not
                // reported.
                if (!CUSTO_LEADER_ACESSORIO)
                {
                    BatchLog.Log("  [CUSTO-LEADER] acessorio_custo_leader=false — cabeca e leader NAO separados " +
                        "nesta vista (caminho anterior a 14/08).");
                    return;
                }
                BatchLog.Log(string.Format(
                    "  [CUSTO-LEADER] cabeca x fisico {0} | leader x fisico {1} (peso metade) | leader x anotacao {2} (elimina) | leader x leader {3}{4} | leader x cabeca do lote {5} | so-na-ponta ignorados {6} | testes de segmento {7}",
                    _telCabecaFisico, _telLeaderFisico, _telLeaderAnot, _telCruzaLeader,
                    CRUZA_LEADER_ACESSORIO ? "" : " (acessorio_cruza_leader=false)", _telLeaderSobreCabeca,
                    _telPontaIgnorada, _telSegTestes));
                // With no candidates scored the percentage is 0.0 rather than a division by zero;
                // for example 200 scored and 50 at zero prints 25.0%. The warning suffix is added
                // only when candidates were scored and none scored zero.
                BatchLog.Log(string.Format(
                    "  [CUSTO-LEADER] posicoes candidatas pontuadas {0} | nota zero {1} ({2:F1}%){3}",
                    _telCandAval, _telCandZero,
                    _telCandAval > 0 ? 100.0 * _telCandZero / _telCandAval : 0.0,
                    (_telCandAval > 0 && _telCandZero == 0) ? "  <- ATENCAO: nenhum early-exit disparou nesta vista" : ""));
            }
            catch { }
        }

        // =====================================================================
        // MOTOR DE DENSIDADE PREDITIVO DE ACESSORIOS
        // =====================================================================

        private void AbrirFaseParalelaAcessorio()
        {
            // Both grids are switched to per-thread mode first, and only then is the flag set that
            // makes the rectangle queries use their per-thread lists.
            if (_idxPhys != null)  _idxPhys.PrepararPorThread();
            if (_idxAnnot != null) _idxAnnot.PrepararPorThread();
            _faseParalelaAcessorio = true;
        }

        private void FecharFaseParalelaAcessorio()
        {
            // Closing runs in reverse order: the flag is cleared before the grids leave per-thread
            // mode.
            _faseParalelaAcessorio = false;
            if (_idxPhys != null) _idxPhys.PorThread = false;
            if (_idxAnnot != null) _idxAnnot.PorThread = false;
        }

        /// <summary>
        /// Builds one grid per obstacle list, with cells sized MmP(25.0). Each obstacle is inserted
        /// under its list index with its bounding box, so query results are indices into _obstPhys
        /// or _obstAnnot.
        /// </summary>
        private void ConstruirIndiceObstaculosAcessorio()
        {
            // Both indexes are cleared first, so a null or empty list leaves its index null and
            // the matching query returns null instead of stale results.
            _idxPhys = null; _idxAnnot = null;
            if (_obstPhys != null && _obstPhys.Count > 0)
            {
                var g = new GradeEspacialAcessorio(MmP(25.0), _obstPhys.Count);
                for (int i = 0; i < _obstPhys.Count; i++)
                {
                    var o = _obstPhys[i];
                    g.Lancar(i, o.UMin, o.VMin, o.UMax, o.VMax);
                }
                _idxPhys = g;
            }
            if (_obstAnnot != null && _obstAnnot.Count > 0)
            {
                var g = new GradeEspacialAcessorio(MmP(25.0), _obstAnnot.Count);
                for (int i = 0; i < _obstAnnot.Count; i++)
                {
                    var o = _obstAnnot[i];
                    g.Lancar(i, o.UMin, o.VMin, o.UMax, o.VMax);
                }
                _idxAnnot = g;
            }
        }

        /// <summary>
        /// Returns the physical-obstacle indices the grid reports for the rectangle, or null when
        /// no index exists. The list returned is shared storage that the next call overwrites, so
        /// callers must consume it first.
        /// </summary>
        private List<int> PhysNoRetangulo(double uMin, double vMin, double uMax, double vMax)
        {
            if (_idxPhys == null) return null;
            // During the parallel phase, _tsVizPhys is created with capacity 128 on first use;
            // otherwise the shared _vizPhys is filled.
            var aloc = _faseParalelaAcessorio ? (_tsVizPhys ?? (_tsVizPhys = new List<int>(128))) : _vizPhys;
            _idxPhys.Consultar(uMin, vMin, uMax, vMax, aloc);
            return aloc;
        }

        private List<int> AnnotNoRetangulo(double uMin, double vMin, double uMax, double vMax)
        {
            if (_idxAnnot == null) return null;
            // Same scheme as the physical query, with the per-thread list sized
            // GRADE_MAX_CELULAS_ACESSORIO.
            var aloc = _faseParalelaAcessorio ? (_tsVizAnnot ?? (_tsVizAnnot = new List<int>(GRADE_MAX_CELULAS_ACESSORIO))) : _vizAnnot;
            _idxAnnot.Consultar(uMin, vMin, uMax, vMax, aloc);
            return aloc;
        }

        /// <summary>
        /// Sums the Grandes entries of both grids; it is zero when neither grid was built.
        /// </summary>
        private int ObstaculosGrandesAcessorio
        {
            get
            {
                int n = 0;
                if (_idxPhys != null) n += _idxPhys.Grandes.Count;
                if (_idxAnnot != null) n += _idxAnnot.Grandes.Count;
                return n;
            }
        }

        private void CarregarFlagsDaDensidadeAcessorio()
        {
            // The current value serves as the default, so a missing key leaves the flag unchanged.
            DESEMPATE_DENSIDADE_ACESSORIO = LerBoolCfg("acessorio_desempate_densidade", DESEMPATE_DENSIDADE_ACESSORIO);
        }

        private void ConstruirMapaDensidadeAcessorio()
        {
            // The map and its counters are reset even when the flag is off, so the summary never
            // shows values from a previous view.
            _pontosDensidadeAcessorio = new List<PontoDensidadeAcessorio>();
            _densAcessTrocou = _densAcessAvaliados = 0;
            _densAcessDistExtraMm = _densAcessDistExtraMaxMm = 0.0;
            if (!DESEMPATE_DENSIDADE_ACESSORIO) return;
            double mmPorPe = MmP(1.0);
            // Returns early if MmP(1.0) is effectively zero, since it is used below as a divisor.
            if (mmPorPe < 1e-12) return;
            List<ObstaculoRect>[] fontes = { _obstPhys, _obstAnnot };
            for (int s = 0; s < fontes.Length; s++)
            {
                var lista = fontes[s];
                if (lista == null) continue;
                foreach (var o in lista)
                {
                    try
                    {
                        // Weight is the obstacle's full area in mm, with full extents 2·hU and
                        // 2·hV; for example half sizes worth 5 mm each give Lu = Lv = 10 and a
                        // weight of 100.
                        double Lu = 2.0 * o.hU / mmPorPe;
                        double Lv = 2.0 * o.hV / mmPorPe;
                        double area = Lu * Lv;
                        // Zero, negative, NaN and infinite areas are skipped, and large ones are
                        // capped at DENS_PESO_MAX_MM2_ACESSORIO.
                        if (area <= 0.0 || double.IsNaN(area) || double.IsInfinity(area)) continue;
                        if (area > DENS_PESO_MAX_MM2_ACESSORIO) area = DENS_PESO_MAX_MM2_ACESSORIO;
                        _pontosDensidadeAcessorio.Add(new PontoDensidadeAcessorio { u = o.cU, v = o.cV, w = area, id = o.id });
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Sums w/(d²+25) over all map points, with d in mm, then maps the sum into [0,1) as
        /// soma/(soma+K). The +25 keeps a point at the query location finite. Example: one 100 mm²
        /// point 5 mm away gives 100/(25+25)=2, and with K=2 the result is 0.5. Points whose id is
        /// in ignorarIds are left out.
        /// </summary>
        private double DensidadeNormalizadaAcessorio(double u, double v, HashSet<long> ignorarIds)
        {
            if (!DESEMPATE_DENSIDADE_ACESSORIO || _pontosDensidadeAcessorio == null || _pontosDensidadeAcessorio.Count == 0) return 0.0;
            double mmPorPe = MmP(1.0);
            if (mmPorPe < 1e-12) return 0.0;
            double soma = 0.0;
            for (int i = 0; i < _pontosDensidadeAcessorio.Count; i++)
            {
                var p = _pontosDensidadeAcessorio[i];
                if (ignorarIds != null && ignorarIds.Contains(p.id)) continue;
                double du = (u - p.u) / mmPorPe;
                double dv = (v - p.v) / mmPorPe;
                soma += p.w / (du * du + dv * dv + 25.0);
            }
            if (soma <= 0.0) return 0.0;
            return soma / (soma + DENS_K_ACESSORIO);
        }

        /// <summary>
        /// Only measures, and never reorders. It takes leque[0] as the chosen position and scans
        /// the leading entries that share its NotaComReguaAcessorio score and leader band. It
        /// tracks any entry closer by more than LEADER_SEG_MIN_FT, to count how often density
        /// picked a farther position.
        /// </summary>
        private void MedirTrocaPorDensidadeAcessorio(List<PossibilidadeTagAcessorio> leque)
        {
            if (!DESEMPATE_DENSIDADE_ACESSORIO || leque == null || leque.Count == 0) return;
            _densAcessAvaliados++;
            var escolhida = leque[0];
            int faixa = FaixaLeaderAcessorio(escolhida.leaderMm);
            var melhorEmpate = escolhida;
            for (int i = 1; i < leque.Count; i++)
            {
                var p = leque[i];
                // The scan stops at the first entry outside the group, so only the contiguous
                // prefix is considered.
                if (NotaComReguaAcessorio(p) != NotaComReguaAcessorio(escolhida) ||
                    FaixaLeaderAcessorio(p.leaderMm) != faixa)
                    break;
                if (p.distMm < melhorEmpate.distMm - LEADER_SEG_MIN_FT) melhorEmpate = p;
            }
            if (!ReferenceEquals(melhorEmpate, escolhida))
            {
                // A swap counts only if the positions actually differ. The distance the chosen
                // position gives up is added to the total, and the largest such distance is kept.
                if (Math.Abs(melhorEmpate.u - escolhida.u) > 1e-12 || Math.Abs(melhorEmpate.v - escolhida.v) > 1e-12)
                {
                    _densAcessTrocou++;
                    double delta = escolhida.distMm - melhorEmpate.distMm;
                    _densAcessDistExtraMm += delta;
                    if (delta > _densAcessDistExtraMaxMm) _densAcessDistExtraMaxMm = delta;
                }
            }
        }

        /// <summary>
        /// Formats the counts produced by ConstruirMapaDensidadeAcessorio and
        /// MedirTrocaPorDensidadeAcessorio into one log line.
        /// </summary>
        private string ResumoDensidadeAcessorio()
        {
            if (!DESEMPATE_DENSIDADE_ACESSORIO)
                return "  [DESEMPATE-DENSIDADE-ACESSORIO] DESLIGADO (cfg acessorio_desempate_densidade=false) - a ordem do leque e a de antes (nota -> faixa -> distancia).";
            return string.Format(
                "  [DESEMPATE-DENSIDADE-ACESSORIO] LIGADO (05.4.16: nota -> faixa -> DENSIDADE -> distancia) | mapa {0} ponto(s) | {1} de {2} acessorio(s) com a escolhida do motor TROCADA pela densidade (a de menor distancia do mesmo grupo nota+faixa perdeu) | distancia a mais: {3:F1} mm no total, pior {4:F1} mm - cfg acessorio_desempate_densidade",
                _pontosDensidadeAcessorio != null ? _pontosDensidadeAcessorio.Count : 0,
                _densAcessTrocou, _densAcessAvaliados, _densAcessDistExtraMm, _densAcessDistExtraMaxMm);
        }

        /// <summary>
        /// Each value is clamped: the budget to 1000–600000 ms, the step to between
        /// LEADER_BIN_MM_ACESSORIO and DIST_RUIM_MM, the radius to 5–2000 mm, the position cap to
        /// 100–500000, and the fine-band factor to 0.5–8.
        /// </summary>
        private void CarregarFlagsDoMotorVarreduraAcessorio()
        {
            MOTOR_VARREDURA_ACESSORIO = LerBoolCfg("acessorio_motor_varredura", MOTOR_VARREDURA_ACESSORIO);
            MOTOR_MS_VISTA_ACESSORIO = ClampInt(LerIntCfg("acessorio_motor_ms_vista", MOTOR_MS_VISTA_ACESSORIO), 1000, 600000);
            VARREDURA_PASSO_MM_ACESSORIO = ClampDouble(LerDoubleCfg("acessorio_varredura_passo_mm", VARREDURA_PASSO_MM_ACESSORIO), LEADER_BIN_MM_ACESSORIO, DIST_RUIM_MM);
            VARREDURA_RAIO_MM_ACESSORIO = ClampDouble(LerDoubleCfg("acessorio_varredura_raio_mm", VARREDURA_RAIO_MM_ACESSORIO), 5.0, 2000.0);
            VARREDURA_MAX_POS_ACESSORIO = ClampInt(LerIntCfg("acessorio_varredura_max_pos", VARREDURA_MAX_POS_ACESSORIO), 100, 500000);
            VARREDURA_FAIXA_FINA_ACESSORIO = ClampDouble(LerDoubleCfg("acessorio_varredura_faixa_fina", VARREDURA_FAIXA_FINA_ACESSORIO), 0.5, 8.0);
        }

        private static int ClampInt(int v, int lo, int hi) { if (v < lo) return lo; if (v > hi) return hi; return v; }
        /// <summary>
        /// NaN returns the lower bound, so a malformed value falls to the minimum instead of
        /// passing through every comparison.
        /// </summary>
        private static double ClampDouble(double v, double lo, double hi) { if (double.IsNaN(v)) return lo; if (v < lo) return lo; if (v > hi) return hi; return v; }

        private static double LerDoubleCfg(string chave, double padrao)
        {
            return CfgLeitura.LerDoubleCfg(chave, padrao);
        }

        /// <summary>
        /// Starts the per-view clock and clears the degraded flag; without this call
        /// OrcamentoDeTempoEstourado never reports an overrun.
        /// </summary>
        private void AbrirCronometroMotorAcessorio()
        {
            _swMotorAcessorio = RelogioMotor.StartNew();
            _motorDegradado = false;
        }

        /// <summary>
        /// Once the budget is exceeded the flag latches, and later calls return true without
        /// reading the clock until the next AbrirCronometroMotorAcessorio.
        /// </summary>
        private bool OrcamentoDeTempoEstourado()
        {
            if (_motorDegradado) return true;
            if (_swMotorAcessorio == null) return false;
            if (_swMotorAcessorio.ElapsedMilliseconds <= MOTOR_MS_VISTA_ACESSORIO) return false;
            _motorDegradado = true;
            return true;
        }

        private double DistAoCorpoMmAcessorio(double u, double v, AlvoEntry e)
        {
            // Measures the gap from the point to the body's box, whose half sizes are raioU and
            // raioV; it is zero inside the box. Example: 3 ft right of the box and within its
            // height gives dx=3, dy=0, then Ft2Mm(3)/_escala.
            double dx = Math.Abs(u - e.uEl) - e.raioU;
            double dy = Math.Abs(v - e.vEl) - e.raioV;
            if (dx < 0.0) dx = 0.0;
            if (dy < 0.0) dy = 0.0;
            double dFt = Math.Sqrt(dx * dx + dy * dy);
            return Ft2Mm(dFt) / _escala;
        }

        private List<(double u, double v, string rot)> GerarCandidatosVarreduraAcessorio(AlvoEntry e, out double dMmOut, out int nBandasOut, out bool bateuTeto)
        {
            // Uses the configured scan step as the base step.
            return GerarCandidatosVarreduraAcessorio(e, VARREDURA_PASSO_MM_ACESSORIO, out dMmOut, out nBandasOut, out bateuTeto);
        }

        /// <summary>
        /// Ring k covers body distances from 2^(k-1)·D up to, but not including, 2^k·D, with ring 0
        /// starting at 0. Each ring is sampled on a grid whose step is 2^k times the base, so
        /// farther rings are sparser. D is the tag's larger full size scaled by 304.8/_escala, at
        /// least 1, times the fine-band factor.
        /// </summary>
        private List<(double u, double v, string rot)> GerarCandidatosVarreduraAcessorio(AlvoEntry e, double passoBaseMm, out double dMmOut, out int nBandasOut, out bool bateuTeto)
        {
            var resultado = new List<(double u, double v, string rot)>();
            bateuTeto = false;
            double Dft = 2.0 * Math.Max(e.meiaU, e.meiaV);
            double Dmm = Dft * 304.8 / _escala;
            if (Dmm < 1.0) Dmm = 1.0;
            Dmm *= VARREDURA_FAIXA_FINA_ACESSORIO;
            dMmOut = Dmm;
            // K becomes the smallest count with 2^(K-1)·D at or above the radius, capped at 20.
            // Example: D=4 and radius 30 give 4, 8, 16, then 32, so K=4.
            int K = 1;
            while (Math.Pow(2.0, K - 1) * Dmm < VARREDURA_RAIO_MM_ACESSORIO && K < 20) K++;
            nBandasOut = K;
            for (int k = 0; k < K; k++)
            {
                double passoMm = Math.Pow(2.0, k) * passoBaseMm;
                double passoFt = MmP(passoMm);
                // A non-positive step stops generation, since it would make the grid counts below
                // meaningless.
                if (passoFt <= 0.0) break;
                double anelInferior = (k == 0) ? 0.0 : Math.Pow(2.0, k - 1) * Dmm;
                double anelSuperior = Math.Pow(2.0, k) * Dmm;
                double anelSuperiorFt = MmP(anelSuperior);
                // Each ring's grid spans the body plus its outer radius on every side; points
                // outside the band are then dropped by distance.
                double minU = e.uEl - e.raioU - anelSuperiorFt;
                double maxU = e.uEl + e.raioU + anelSuperiorFt;
                double minV = e.vEl - e.raioV - anelSuperiorFt;
                double maxV = e.vEl + e.raioV + anelSuperiorFt;
                int nu = (int)Math.Ceiling((maxU - minU) / passoFt);
                int nv = (int)Math.Ceiling((maxV - minV) / passoFt);
                for (int iu = 0; iu <= nu; iu++)
                    for (int iv = 0; iv <= nv; iv++)
                    {
                        double cu = minU + iu * passoFt;
                        double cv = minV + iv * passoFt;
                        double distMm = DistAoCorpoMmAcessorio(cu, cv, e);
                        // The bands are half-open, so a given point belongs to exactly one ring
                        // and grids of different rings cannot yield the same position twice.
                        if (distMm < anelInferior) continue;
                        if (distMm >= anelSuperior) continue;
                        // The label is the offset from the element centre, scaled by 304.8/_escala
                        // and printed as signed whole numbers, such as +12,-3.
                        resultado.Add((cu, cv, $"{(cu - e.uEl) * 304.8 / _escala:+0;-0},{(cv - e.vEl) * 304.8 / _escala:+0;-0}"));
                        // Generation stops at VARREDURA_MAX_POS_ACESSORIO and sets bateuTeto, so
                        // the outer rings may be partly or wholly missing.
                        if (resultado.Count >= VARREDURA_MAX_POS_ACESSORIO)
                        {
                            bateuTeto = true;
                            return resultado;
                        }
                    }
            }
            return resultado;
        }

        private List<(double u, double v, string rot)> CandidatosDiretosAcessorio(AlvoEntry e)
        {
            // Gives four fixed positions, right, above, left and below, each pushed past the body
            // by _offset plus the tag's half size and aligned on the connection coordinate.
            double meiaAU = e.meiaU;
            double meiaAV = e.meiaV;
            return new List<(double, double, string)> {
                (e.uEl + e.raioU + _offset + meiaAU, e.vConn, "DIRETA-DIR"),
                (e.uConn, e.vEl + e.raioV + _offset + meiaAV, "DIRETA-CIMA"),
                (e.uEl - e.raioU - _offset - meiaAU, e.vConn, "DIRETA-ESQ"),
                (e.uConn, e.vEl - e.raioV - _offset - meiaAV, "DIRETA-BAIXO")
            };
        }

        private void ZerarTelemetriaVarredura()
        {
            // Clears every scan counter before a new view.
            _telVarreGeradas = 0; _telVarreForaVista = 0; _telVarreSobreCorpo = 0;
            _telVarreSobreAlvo = 0; _telVarreSobreAnot = 0; _telVarreAprovadas = 0;
            _telVarreCortadas = 0; _telVarreRamGeradas = 0; _telVarreRamTruncadas = 0;
            _telVarreLeque = 0; _telVarreTetoAcessorios = 0; _telVarreAcessorios = 0;
            _telVarreAcessoriosGulosas = 0; _telVarreAnuladasCruz = 0; _telVarreSemPosicao = 0;
            _telVarrePosStride = 0;
        }

        private bool TagSobreProprioCorpoAcessorio(double u, double v, AlvoEntry e)
        {
            double meiaMAU = e.meiaU + _margem;
            double meiaMAV = e.meiaV + _margem;
            // The tag box, grown by _margem, is tested against the body box; the inequalities are
            // strict, so touching edges do not count as overlap.
            return (u - meiaMAU < e.uEl + e.raioU && u + meiaMAU > e.uEl - e.raioU &&
                    v - meiaMAV < e.vEl + e.raioV && v + meiaMAV > e.vEl - e.raioV);
        }

        /// <summary>
        /// Applies the same grown-box test to each neighbour's body, skipping the current target by
        /// reference.
        /// </summary>
        private bool TagCobreOutraAcessorioAlvo(double u, double v, AlvoEntry atual, List<AlvoEntry> vizinhas)
        {
            if (vizinhas == null) return false;
            double meiaMAU = atual.meiaU + _margem;
            double meiaMAV = atual.meiaV + _margem;
            for (int i = 0; i < vizinhas.Count; i++)
            {
                var outra = vizinhas[i];
                if (ReferenceEquals(outra, atual)) continue;
                if (u - meiaMAU < outra.uEl + outra.raioU && u + meiaMAU > outra.uEl - outra.raioU &&
                    v - meiaMAV < outra.vEl + outra.raioV && v + meiaMAV > outra.vEl - outra.raioV)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps only targets whose body boxes reach the search window. The window uses the same D
        /// and K as the candidate generator: the body, plus its outermost ring 2^(K-1)·D, plus
        /// meiaU+meiaV.
        /// </summary>
        private List<AlvoEntry> AcessoriosAlvoVizinhas(AlvoEntry atual, List<AlvoEntry> todas)
        {
            var resultado = new List<AlvoEntry>();
            if (todas == null) return resultado;
            double Dft = 2.0 * Math.Max(atual.meiaU, atual.meiaV);
            double Dmm = Dft * 304.8 / _escala;
            if (Dmm < 1.0) Dmm = 1.0;
            Dmm *= VARREDURA_FAIXA_FINA_ACESSORIO;
            int K = 1;
            while (Math.Pow(2.0, K - 1) * Dmm < VARREDURA_RAIO_MM_ACESSORIO && K < 20) K++;
            double anelSuperior = Math.Pow(2.0, K - 1) * Dmm;
            double margemFt = MmP(anelSuperior) + atual.meiaU + atual.meiaV;
            double minU = atual.uEl - atual.raioU - margemFt;
            double maxU = atual.uEl + atual.raioU + margemFt;
            double minV = atual.vEl - atual.raioV - margemFt;
            double maxV = atual.vEl + atual.raioV + margemFt;
            for (int i = 0; i < todas.Count; i++)
            {
                var o = todas[i];
                if (ReferenceEquals(o, atual)) continue;
                if (o.uEl + o.raioU < minU || o.uEl - o.raioU > maxU ||
                    o.vEl + o.raioV < minV || o.vEl - o.raioV > maxV) continue;
                resultado.Add(o);
            }
            return resultado;
        }

        /// <summary>
        /// Drops candidates over the element's own body or a neighbour's body, counting each kind,
        /// and scores the rest with ScorePosCabeca. Positions outside the view or over annotations
        /// are only counted, not rejected.
        /// </summary>
        private List<PosicaoCandidataAcessorio> FaseAAcessorio(AlvoEntry entry, List<(double u, double v, string rot)> cands,
                                                               int nVarredura,
                                                               List<AlvoEntry> vizinhas,
                                                               List<(double u, double v, AlvoEntry alvo)> tagsPos,
                                                               HashSet<long> ign)
        {
            var saida = new List<PosicaoCandidataAcessorio>(Math.Min(cands.Count, SILH_MAX_BINS_ACESSORIO));
            for (int i = 0; i < cands.Count; i++)
            {
                double cu = cands[i].u;
                double cv = cands[i].v;
                if (TagSobreProprioCorpoAcessorio(cu, cv, entry)) { _telVarreSobreCorpo++; continue; }
                if (TagCobreOutraAcessorioAlvo(cu, cv, entry, vizinhas)) { _telVarreSobreAlvo++; continue; }
                int nota = ScorePosCabeca(cu, cv, entry.meiaU, entry.meiaV, tagsPos, ign);
                if (ForaDaVista(cu, cv, entry.meiaU, entry.meiaV)) _telVarreForaVista++;
                if (CheckLista(cu, cv, entry.meiaU, entry.meiaV, _obstAnnot, ign) > 0) _telVarreSobreAnot++;
                // The candidate list holds the scan positions first and then the direct ones, so
                // an index of at least nVarredura marks a direct position. ilha starts at -1.
                saida.Add(new PosicaoCandidataAcessorio
                {
                    u = cu,
                    v = cv,
                    rot = cands[i].rot,
                    direta = (i >= nVarredura),
                    nota = nota,
                    distMm = DistAoCorpoMmAcessorio(cu, cv, entry),
                    ilha = -1
                });
                _telVarreAprovadas++;
            }
            return saida;
        }

        /// <summary>
        /// Gives the percentile of a sorted list by linear interpolation; an empty list returns 0.
        /// Example: [10,20,30,40] with p=0.25 gives x=0.75 and 10+0.75·10=17.5.
        /// </summary>
        private double PercentilOrdenadoAcessorio(List<double> ord, double p)
        {
            if (ord == null || ord.Count == 0) return 0.0;
            if (ord.Count == 1) return ord[0];
            double x = (ord.Count - 1) * p;
            int lo = (int)Math.Floor(x);
            int hi = (int)Math.Ceiling(x);
            if (lo == hi) return ord[lo];
            return ord[lo] + (x - lo) * (ord[hi] - ord[lo]);
        }

        private double QuartilDeCorteAcessorio(List<double> ordDistintos)
        {
            // Expects its input already sorted, since no sorting happens here.
            return PercentilOrdenadoAcessorio(ordDistintos, CORTE_PERCENTIL_ACESSORIO);
        }

        private double UltimoQuartilAcessorio(List<double> ord)
        {
            return PercentilOrdenadoAcessorio(ord, 0.75);
        }

        /// <summary>
        /// Returns Q3 plus 1.5 times the IQR. With fewer than 4 values, or an IQR of zero,
        /// it returns MaxValue, so nothing counts as an outlier.
        /// </summary>
        private double LimiteOutlierTukeyAcessorio(List<double> valoresBrutos)
        {
            if (valoresBrutos == null || valoresBrutos.Count < 4) return double.MaxValue;
            // Sorts a copy, so the caller's list keeps its order. Example: [1,2,3,4,100] gives
            // q1=2 and q3=4, so the limit is 4+1.5·2=7 and 100 counts as an outlier.
            var ord = new List<double>(valoresBrutos);
            ord.Sort();
            double q1 = PercentilOrdenadoAcessorio(ord, 0.25);
            double q3 = PercentilOrdenadoAcessorio(ord, 0.75);
            double iqr = q3 - q1;
            if (iqr <= 0.0) return double.MaxValue;
            return q3 + 1.5 * iqr;
        }

        /// <summary>
        /// Floors into 1 mm bands, so 12.7 becomes 12.
        /// </summary>
        private static double FaixaQuartilAcessorio(double mm)
        {
            double faixaMm = 1.0;
            return Math.Floor(mm / faixaMm);
        }

        /// <summary>
        /// Each pair of positions adds 1/(d⁵+1e-6) to both, with d in plan units, and coincident
        /// positions add 1e6. For example d=2 gives about 1/32. The loop is quadratic, and saida
        /// must hold at least pos.Count entries.
        /// </summary>
        private static void DensidadeEntrePosicoesAcessorio(List<PosicaoCandidataAcessorio> pos, double[] saida)
        {
            for (int i = 0; i < pos.Count; i++) saida[i] = 0.0;
            for (int i = 0; i < pos.Count; i++)
            {
                for (int j = i + 1; j < pos.Count; j++)
                {
                    double dx = pos[i].u - pos[j].u;
                    double dy = pos[i].v - pos[j].v;
                    double d2 = dx * dx + dy * dy;
                    double contrib;
                    if (d2 <= 0.0)
                    {
                        contrib = 1e6;
                    }
                    else
                    {
                        double d5 = d2 * d2 * Math.Sqrt(d2);
                        contrib = 1.0 / (d5 + 1e-6);
                    }
                    saida[i] += contrib;
                    saida[j] += contrib;
                }
            }
        }
    }
}
