/*
 * Screens candidate tag positions for one accessory target, caps how many survive, places a tag by
 * greedy search when needed, stores choices for later negotiation and writes diagnostic log lines.
 * FaseAAcessorioIndexada sorts each candidate (u, v, rotation) into one of four outcomes: rejected
 * over the target's own body, rejected over another target, vetoed for sitting on an existing
 * annotation, or approved with a score. AmostrarPorCoberturaAcessorio then trims the approved list
 * to a cap. PosicionarPelaBuscaGulosa appends its placement to the shared tagsPos list, so later
 * targets treat that tag as an obstacle. The _telVarre* counters are accumulated across calls and
 * read back by LogResumoVarreduraAcessorio, and every logging method swallows its own exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Artemis.Acesso;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharAcessorios;

public partial class Detalhamento : IExternalCommand
{
    /// <summary>
    /// Candidates at index nVarredura or later are flagged direta, so the list must hold the swept
    /// candidates first and the direct ones after them. Only approved positions are returned;
    /// annotation-vetoed ones go to _posVetadasAnotAcessorio instead.
    /// </summary>
    private List<PosicaoCandidataAcessorio> FaseAAcessorioIndexada(AlvoEntry entry, List<(double, double, string)> cands, int nVarredura,
        List<AlvoEntry> vizinhas, List<(double, double, AlvoEntry)> tagsPos, HashSet<long> ign)
    {
        // The capacity is only a preallocation hint. More than SILH_MAX_BINS_ACESSORIO positions
        // can still be approved.
        var aprovadas = new List<PosicaoCandidataAcessorio>(Math.Min(cands.Count, SILH_MAX_BINS_ACESSORIO));
        // A config value of 0 turns the probe off. Otherwise the double is truncated to a long and
        // compared with the element id.
        long sondaId = (long)LerDoubleCfg("acessorio_sonda_id", 0d);
        List<KeyValuePair<double, string>> sonda = null;
        // The probe list exists only for the one target whose id matches. If this check throws,
        // the probe stays null and all probe output is skipped.
        try
        {
            if (sondaId != 0L && entry.ElId == sondaId)
                sonda = new List<KeyValuePair<double, string>>();
        }
        catch
        {
        }
        // Both calls run once per target, before any candidate is tested.
        VetoAnotacaoNovoAlvoAcessorio();
        ZerarTetoFaixasAcessorio();
        for (int i = 0; i < cands.Count; i++)
        {
            double u = cands[i].Item1;
            double v = cands[i].Item2;
            // Own-body overlap is tested before overlap with neighbouring targets, so a candidate
            // matching both is counted only as own-body. Rejected candidates get no score and
            // enter neither list.
            if (TagSobreProprioCorpoAcessorio(u, v, entry))
            {
                _telVarreSobreCorpo++;
                sonda?.Add(new KeyValuePair<double, string>(DistAoCorpoMmAcessorio(u, v, entry), "SOBRE O PROPRIO CORPO"));
            }
            else if (TagCobreOutraAcessorioAlvo(u, v, entry, vizinhas))
            {
                _telVarreSobreAlvo++;
                sonda?.Add(new KeyValuePair<double, string>(DistAoCorpoMmAcessorio(u, v, entry), "COBRE OUTRO ACESSORIO ALVO"));
            }
            else
            {
                // The score is computed only for candidates that passed both body tests. It is
                // stored on both vetoed and approved positions.
                int nota = NotaDaCabecaAcessorio(u, v, entry.meiaU, entry.meiaV, tagsPos, ign);
                if (sonda != null)
                {
                    sonda.Add(new KeyValuePair<double, string>(DistAoCorpoMmAcessorio(u, v, entry),
                        "nota " + nota.ToString()
                        + (CabecaSobreAnotacaoExistenteAcessorio(u, v, entry.meiaU, entry.meiaV, ign) ? " VETO ANOTACAO" : "")
                        + " | " + CulpadosDaCabecaAcessorio(u, v, entry, tagsPos, ign)
                        + string.Format(CultureInfo.InvariantCulture, " | rot {0} uv ({1:0.00},{2:0.00})", cands[i].Item3, u, v)));
                }
                // This annotation test is the same one the probe text uses above. Its result
                // decides which list receives the position, not whether it gets a score.
                if (CabecaSobreAnotacaoExistenteAcessorio(u, v, entry.meiaU, entry.meiaV, ign))
                {
                    _posVetadasAnotAcessorio.Add(new PosicaoCandidataAcessorio
                    {
                        u = u, v = v, rot = cands[i].Item3, direta = i >= nVarredura, nota = nota,
                        distMm = DistAoCorpoMmAcessorio(u, v, entry), ilha = -1
                    });
                }
                else
                {
                    // Lying outside the view only increments a counter. The position is still
                    // approved.
                    if (ForaDaVista(u, v, entry.meiaU, entry.meiaV))
                        _telVarreForaVista++;
                    aprovadas.Add(new PosicaoCandidataAcessorio
                    {
                        u = u, v = v, rot = cands[i].Item3, direta = i >= nVarredura, nota = nota,
                        distMm = DistAoCorpoMmAcessorio(u, v, entry), ilha = -1
                    });
                    _telVarreAprovadas++;
                }
            }
        }
        if (sonda != null)
        {
            // Own-body entries are counted for the header and then dropped, so the 40-entry
            // listing holds only candidates that got past that test.
            int sobreCorpo = sonda.RemoveAll(x => x.Value == "SOBRE O PROPRIO CORPO");
            // Entries are sorted by ascending distance to the body, so the first 40 are the ones
            // nearest to it.
            sonda.Sort((x, y) => x.Key.CompareTo(y.Key));
            var sb = new StringBuilder("  [SONDA-ACESSORIO] acessorio " + sondaId.ToString() + ": " + cands.Count.ToString() + " candidata(s), " + sobreCorpo.ToString() + " sobre o proprio corpo (fora da lista); as 40 mais perto do corpo (dist mm de folha | veredito | quem esta debaixo da cabeca):");
            for (int m = 0; m < sonda.Count && m < 40; m++)
                sb.Append(" || ").Append(sonda[m].Key.ToString("0.0", CultureInfo.InvariantCulture)).Append(" | ").Append(sonda[m].Value);
            // A logging failure is ignored and the approved list is still returned.
            try
            {
                Artemis.BackEnd.Detalhamento.BatchLog.Log(sb.ToString());
            }
            catch
            {
            }
        }
        return aprovadas;
    }

    /// <summary>
    /// Builds a diagnostic list of what overlaps a head box centred at (uC, vC). The half sizes are
    /// meiaU and meiaV widened by _margem. Physical and annotation obstacles whose id is in ign are
    /// skipped, but session tags are not filtered by ign. If any step throws, whatever was gathered
    /// so far is still returned, and "nada" is returned when nothing overlaps.
    /// </summary>
    private string CulpadosDaCabecaAcessorio(double uC, double vC, AlvoEntry entry, List<(double, double, AlvoEntry)> tagsSess, HashSet<long> ign)
    {
        var culpados = new List<string>();
        double mu = entry.meiaU + _margem;
        double mv = entry.meiaV + _margem;
        try
        {
            if (_obstPhys != null)
            {
                foreach (ObstaculoRect obst in _obstPhys)
                {
                    if (ign == null || !ign.Contains(obst.id))
                    {
                        if (TestaColisao(uC, vC, mu, mv, obst))
                            culpados.Add(obst.tipo.ToString() + ":" + obst.id.ToString());
                    }
                }
            }
            if (_obstAnnot != null)
            {
                foreach (ObstaculoRect obst in _obstAnnot)
                {
                    if (ign == null || !ign.Contains(obst.id))
                    {
                        if (TestaColisao(uC, vC, mu, mv, obst))
                            culpados.Add((obst.id < 0L ? "TAG PLANEJADA:" : "anotacao:") + obst.id.ToString());
                    }
                }
            }
            for (int i = 0; i < tagsSess.Count; i++)
            {
                var (tu, tv, outra) = tagsSess[i];
                // Axis-aligned overlap with strict comparisons, and the other tag gets no margin.
                // Example: uC=0, mu=1, tu=1.5, meiaU=0.5 gives 1 > 1, which is false, so boxes
                // that only touch are not reported.
                if (uC - mu < tu + outra.meiaU && uC + mu > tu - outra.meiaU && vC - mv < tv + outra.meiaV && vC + mv > tv - outra.meiaV)
                    culpados.Add("tag do lote:" + outra.ElId.ToString());
            }
        }
        catch
        {
        }
        if (culpados.Count != 0)
            return string.Join(", ", culpados);
        return "nada";
    }

    /// <summary>
    /// When the list already fits within teto, the same list instance is returned unchanged.
    /// Otherwise every position with ilha == 2 is kept first, and the remaining slots are filled by
    /// band selection.
    /// </summary>
    private List<PosicaoCandidataAcessorio> AmostrarPorCoberturaAcessorio(List<PosicaoCandidataAcessorio> pos, int teto)
    {
        if (pos.Count <= teto)
        {
            TetoFaixasSemCorteAcessorio(pos.Count, teto);
            return pos;
        }
        List<PosicaoCandidataAcessorio> ilhas = pos.FindAll(p => p.ilha == 2);
        List<PosicaoCandidataAcessorio> resto = pos.FindAll(p => !(p.ilha == 2));
        // At least one slot is always given to the other positions. If there are more ilha == 2
        // entries than teto, all of them are still kept, so the result is not bounded by teto.
        int vagas = teto - ilhas.Count;
        if (vagas < 1)
            vagas = 1;
        var escolhidas = new List<PosicaoCandidataAcessorio>(teto + 4);
        escolhidas.AddRange(ilhas);
        SelecionarPorFaixasAcessorio(resto, vagas, escolhidas, null);
        // Counts how many positions were dropped by sampling.
        _telVarrePosStride += pos.Count - escolhidas.Count;
        return escolhidas;
    }

    /// <summary>
    /// Adds the leg from the tag to the elbow (cotU, cotV) and, unless the route is straight, the
    /// leg from the elbow to (uFim, vFim). Example: tag (0,0), elbow (3,4), end (3,10) gives 5 + 6
    /// = 11 units, which is then passed through Ft2Mm and divided by _escala.
    /// </summary>
    private double ComprimentoDoLeaderMm(double u, double v, RoteamentoTag r)
    {
        double trecho1 = Math.Sqrt((r.cotU - u) * (r.cotU - u) + (r.cotV - v) * (r.cotV - v));
        double trecho2 = r.reto ? 0d : Math.Sqrt((r.uFim - r.cotU) * (r.uFim - r.cotU) + (r.vFim - r.cotV) * (r.vFim - r.cotV));
        return Ft2Mm(trecho1 + trecho2) / _escala;
    }

    private void PosicionarPelaBuscaGulosa(AlvoEntry entry, List<(double, double, AlvoEntry)> tagsPos, HashSet<long> ignIds)
    {
        _telVarreAcessoriosGulosas++;
        // The direction search returns the position and its conflict count. The conflict count is
        // reused as the score below.
        var (u, v, conflitos) = BuscarMelhorDirecao(entry, entry.meiaU, entry.meiaV, tagsPos, ignIds);
        entry.uTag = u;
        entry.vTag = v;
        entry.conflitos = conflitos;
        // The contact point, elbow and reference point are cleared to NaN and null so that values
        // left over from an earlier placement are not used with this new position.
        entry.UToque = double.NaN;
        entry.VToque = double.NaN;
        entry.UCot = double.NaN;
        entry.VCot = double.NaN;
        entry.PtToqueRef = null;
        // Adding the tag here makes later targets in the same batch see it as an obstacle.
        tagsPos.Add((u, v, entry));
        if (NEGOCIACAO_ACESSORIO)
        {
            RoteamentoTag rot = RoteamentoDaTag(u, v, entry);
            var possibilidade = new PossibilidadeTagAcessorio
            {
                u = u, v = v, uFim = rot.uFim, vFim = rot.vFim, rot = rot, nota = conflitos,
                leaderMm = ComprimentoDoLeaderMm(u, v, rot), distMm = DistAoCorpoMmAcessorio(u, v, entry),
                rotulo = "GULOSA", ilha = -1
            };
            // The greedy result is recorded as a one-item fan with index 0, so negotiation treats
            // it like any other chosen option.
            GuardarUniversoNegociacaoAcessorio(entry, new List<PossibilidadeTagAcessorio>(1) { possibilidade }, 0);
        }
    }

    private void LogMotorAcessorioInicio(List<AlvoEntry> entries)
    {
        try
        {
            // The fourth value counts obstacles that fall outside the index board, as the text
            // itself says.
            string fmt = "  [VARRE-ACESSORIO] MOTOR LIGADO (cfg acessorio_motor_varredura) | {0} acessorio(s) | {1} obstaculo(s) fisico(s) + {2} anotacao(oes), {3} fora do tabuleiro do indice | passo {4:F1}mm, raio {5:F0}mm, faixa fina x{6:F1} | teto {7} pos/acessorio, leque {8}, tempo {9} ms/vista";
            Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(fmt,
                entries.Count,
                _obstPhys != null ? _obstPhys.Count : 0,
                _obstAnnot != null ? _obstAnnot.Count : 0,
                ObstaculosGrandesAcessorio,
                VARREDURA_PASSO_MM_ACESSORIO,
                VARREDURA_RAIO_MM_ACESSORIO,
                VARREDURA_FAIXA_FINA_ACESSORIO,
                VARREDURA_MAX_POS_ACESSORIO,
                LEQUE_MAX_ACESSORIO,
                MOTOR_MS_VISTA_ACESSORIO));
        }
        catch
        {
        }
    }

    /// <summary>
    /// The direct count is derived as nCands - nVarredura, matching the direta flag set in phase A.
    /// Example: 120 candidates with 100 swept gives 20 direct. The last placeholder joins the
    /// _tetoFaixasAcessorio text with a warning when every option crossed a leader.
    /// </summary>
    private void LogVarreAcessorio(long id, double dMm, int nBandas, int nVarredura, int nCands, int nAposCortes, int nProximas, int nZonas,
        double tetoNota, int nRamificaram, int nLeque, PossibilidadeTagAcessorio esc, bool cruzouAssimMesmo)
    {
        try
        {
            string fmt = "  [VARRE-ACESSORIO] acessorio {0} | D={1:F1}mm ({2} banda(s)) | {3} varridas + {4} diretas = {5} candidatas -> UNIAO {6} ({7} proximas + {8} de zona, teto de nota {9:F0}) -> {10} ramificaram -> leque {11} | ESCOLHIDA: nota {12}, leader {13:F1}mm, dist {14:F1}mm, rotulo {15}{16}";
            Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(fmt,
                id,
                dMm,
                nBandas,
                nVarredura,
                nCands - nVarredura,
                nCands,
                nAposCortes,
                nProximas,
                nZonas,
                tetoNota,
                nRamificaram,
                nLeque,
                esc.nota,
                esc.leaderMm,
                esc.distMm,
                esc.rotulo,
                _tetoFaixasAcessorio + (cruzouAssimMesmo ? "  <- TODAS as opcoes cruzavam leader; ficou a melhor mesmo assim" : "")));
        }
        catch
        {
        }
    }

    private void LogResumoVarreduraAcessorio(int nAcessorios)
    {
        try
        {
            // Without a stopwatch the elapsed time is logged as 0.
            double ms = _swMotorAcessorio != null ? _swMotorAcessorio.ElapsedMilliseconds : 0L;
            string fmt = "  [VARRE-ACESSORIO] RESUMO da vista: {0} acessorio(s) pelo MOTOR, {1} pela busca gulosa ({2} por orcamento de tempo, {3} por leque vazio) | posicoes: {4} geradas -> {5} aprovadas -> {6} cortadas pelos quartis -> {16} descartadas pelo teto de ramificacao | descartes de cabeca por CAUSA: sobre o proprio corpo {7}, sobre outra acessorio-alvo {8} | penalizadas: fora da vista {9} | ramificacoes {10} geradas, {11} truncadas | leque medio {12:F0} | {13} arranjo(s) anulado(s) por leader x leader | {14} acessorio(s) bateram o teto de posicoes | {15} ms";
            // Placeholder 16 sits between 6 and 7 in the text and is fed _telVarrePosStride. The
            // time-budget count is greedy placements minus empty-fan ones, and only when degraded;
            // for example 10 greedy and 3 empty gives 7. The average fan size is guarded against
            // division by zero.
            Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(fmt,
                _telVarreAcessorios,
                _telVarreAcessoriosGulosas,
                _motorDegradado ? _telVarreAcessoriosGulosas - _telVarreSemPosicao : 0L,
                _telVarreSemPosicao,
                _telVarreGeradas,
                _telVarreAprovadas,
                _telVarreCortadas,
                _telVarreSobreCorpo,
                _telVarreSobreAlvo,
                _telVarreForaVista,
                _telVarreRamGeradas,
                _telVarreRamTruncadas,
                _telVarreAcessorios > 0L ? (double)_telVarreLeque / (double)_telVarreAcessorios : 0d,
                _telVarreAnuladasCruz,
                _telVarreTetoAcessorios,
                ms,
                _telVarrePosStride));
            if (_motorDegradado)
                Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format("  [VARRE-ACESSORIO] DEGRADADO: o teto de {0} ms estourou nesta vista. Os acessorios restantes foram posicionadas pela busca gulosa de 52 posicoes — o desenho e MISTO. cfg acessorio_motor_ms_vista.", MOTOR_MS_VISTA_ACESSORIO));
            // All of these summaries share one try block, so an exception in any of them stops the
            // ones after it.
            Artemis.BackEnd.Detalhamento.BatchLog.Log(ResumoSilhuetaAcessorio());
            Artemis.BackEnd.Detalhamento.BatchLog.Log(ResumoCardapioAcessorio());
            Artemis.BackEnd.Detalhamento.BatchLog.Log(ResumoVetoPontaAcessorio());
            Artemis.BackEnd.Detalhamento.BatchLog.Log(ResumoVetoAnotacaoAcessorio());
            Artemis.BackEnd.Detalhamento.BatchLog.Log(ResumoReguaAcessorio());
            Artemis.BackEnd.Detalhamento.BatchLog.Log(ResumoNivelAcessorio());
            Artemis.BackEnd.Detalhamento.BatchLog.Log(ResumoRamificaAcessorio());
            Artemis.BackEnd.Detalhamento.BatchLog.Log(ResumoDensidadeAcessorio());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Has three outcomes: veto disabled, nothing tested, or the barred share. The zero-tested case
    /// also keeps the percentage from dividing by zero. Example: 25 barred of 200 tested gives
    /// 12.5%.
    /// </summary>
    private string ResumoVetoPontaAcessorio()
    {
        if (!VETO_PONTA_FORA_ACESSORIO)
            return "  [VETO-PONTA-ACESSORIO] DESLIGADO (cfg acessorio_veto_ponta_fora=false) — ponta fora da area visivel do acessorio NAO e barrada nesta rodada.";
        if (_vetoPontaTestadasAcessorio == 0L)
            return "  [VETO-PONTA-ACESSORIO] LIGADO, 0 roteamento(s) testado(s) — o motor nao gerou roteamento nenhum nesta vista (nao e o veto que zerou).";
        var sb = new StringBuilder();
        sb.AppendFormat("  [VETO-PONTA-ACESSORIO] {0:N0} de {1:N0} roteamento(s) BARRADO(S) ({2:F1}%) — a ponta caia FORA da area visivel do acessorio | folga {3:F1}mm de folha",
            _vetoPontaForaAcessorio,
            _vetoPontaTestadasAcessorio,
            100d * _vetoPontaForaAcessorio / _vetoPontaTestadasAcessorio,
            VETO_PONTA_TOL_MM_ACESSORIO);
        sb.Append(" | por ORIGEM:");
        // Reads four entries from both the origin-name array and the counter array, adding a comma
        // after the first three.
        for (int i = 0; i < 4; i++)
            sb.AppendFormat(" {0} {1:N0}{2}", _nomeOrigemAcessorio[i], _vetoPontaPorOrigemAcessorio[i], i < 3 ? "," : "");
        // Reports separately the tests made against the body rectangle when no silhouette was
        // available.
        sb.AppendFormat(" | sem silhueta (pelo RETANGULO do corpo): {0:N0} testado(s), {1:N0} barrado(s)", _vetoPontaPeloBbAcessorio, _vetoPontaForaPeloBbAcessorio);
        sb.Append(" — cfg acessorio_veto_ponta_fora / acessorio_veto_ponta_tol_mm");
        return sb.ToString();
    }

    private void LogMotorVarreduraDesligado()
    {
        try
        {
            Artemis.BackEnd.Detalhamento.BatchLog.Log("  [VARRE-ACESSORIO] DESLIGADO — busca gulosa de 52 posicoes (4 diretas + 6 aneis x 8 rumos), ponta do leader no conector. Ligar com acessorio_motor_varredura=true.");
            Artemis.BackEnd.Detalhamento.BatchLog.Log(_telObstTagAcessorio.ResumoSemMotor("acessorio_motor_varredura"));
        }
        catch
        {
        }
    }

    private void CarregarFlagsDaNegociacaoAcessorio()
    {
        // Each current field value serves as the default, so a missing key leaves the setting
        // unchanged.
        NEGOCIACAO_ACESSORIO = LerBoolCfg("acessorio_negociacao", NEGOCIACAO_ACESSORIO);
        // Each value read from config is clamped.
        NEGO_JANELA_ACESSORIO = ClampInt(LerIntCfg("acessorio_negociacao_janela", NEGO_JANELA_ACESSORIO), 2, 5000);
        NEGO_PASSO_POS_LIVRE_ACESSORIO = ClampInt(LerIntCfg("acessorio_negociacao_passo_pos_livre", NEGO_PASSO_POS_LIVRE_ACESSORIO), 1, 5000);
        NEGO_ORCAMENTO_ACESSORIO = ClampInt(LerIntCfg("acessorio_negociacao_orcamento", NEGO_ORCAMENTO_ACESSORIO), 1000, 200000000);
        NEGO_ORC_PARES_ACESSORIO = ClampInt(LerIntCfg("acessorio_negociacao_orcamento_pares", NEGO_ORC_PARES_ACESSORIO), 10000, 200000000);
        NEGO_MS_CLUSTER_ACESSORIO = ClampInt(LerIntCfg("acessorio_negociacao_ms_cluster", NEGO_MS_CLUSTER_ACESSORIO), 200, 300000);
        NEGO_MS_POR_TAG_ACESSORIO = ClampInt(LerIntCfg("acessorio_negociacao_ms_por_tag", NEGO_MS_POR_TAG_ACESSORIO), 0, 60000);
        NEGO_MS_TETO_ABS_ACESSORIO = ClampInt(LerIntCfg("acessorio_negociacao_ms_teto_abs", NEGO_MS_TETO_ABS_ACESSORIO), 200, 300000);
        NEGO_MS_VISTA_ACESSORIO = ClampInt(LerIntCfg("acessorio_negociacao_ms_vista", NEGO_MS_VISTA_ACESSORIO), 0, 600000);
        NEGO_UNIVERSO_MAX_ACESSORIO = ClampInt(LerIntCfg("acessorio_negociacao_universo_max", NEGO_UNIVERSO_MAX_ACESSORIO), 10, 200000);
        // The dependent reapproach and incremental-negotiation flags load only after the main
        // negotiation flags.
        CarregarFlagsDaReaproxAcessorio();
        CarregarFlagsDaNegociacaoIncrementalAcessorio();
    }

    private void ZerarUniversoNegociacaoAcessorio()
    {
        _escolhasNegoAcessorio.Clear();
    }

    /// <summary>
    /// Keeps the first n options of the fan. Here n = min(max(NEGO_UNIVERSO_MAX_ACESSORIO,
    /// idxEscolhido + 1), leque.Count), so the chosen option is kept even when it lies beyond the
    /// limit. Example: limit 10, index 14, 30 options gives n = 15; index 3 with 6 options gives n
    /// = 6.
    /// </summary>
    private void GuardarUniversoNegociacaoAcessorio(AlvoEntry entry, List<PossibilidadeTagAcessorio> leque, int idxEscolhido)
    {
        if (!NEGOCIACAO_ACESSORIO || leque == null || leque.Count == 0)
            return;
        int n = Math.Min(Math.Max(NEGO_UNIVERSO_MAX_ACESSORIO, idxEscolhido + 1), leque.Count);
        var universo = new List<PossibilidadeTagAcessorio>(n);
        long id;
        for (int i = 0; i < n; i++)
        {
            PossibilidadeTagAcessorio p = leque[i];
            // The envelope is computed for each kept option before it is stored.
            CalcularEnvolventeAcessorio(p, entry);
            universo.Add(p);
        }
        // If reading the element id throws, the choice is still stored, with id 0.
        try
        {
            id = entry.ElId;
        }
        catch
        {
            id = 0L;
        }
        _escolhasNegoAcessorio.Add(new EscolhaAcessorioNego
        {
            entry = entry,
            leque = universo,
            idx = Math.Min(idxEscolhido, n - 1),
            id = id
        });
    }
}
