/*
 * Takes the candidate label positions for one part, filters and scores them, and thins them to a
 * quota. It also places labels by a greedy search, stores each part's options for the later
 * negotiation, and tests whether two options clash. FaseAPecaIndexada sorts each candidate into
 * kept, vetoed-by-annotation (_posVetadasAnotPeca) or dropped, and AmostrarPorCoberturaPeca then
 * caps the kept list. GuardarUniversoNegociacaoPeca stores each part's options in
 * _escolhasNegoPeca and computes the bounding envelopes that NegoChoquePeca's pre-filter reads.
 * The _tel* counters are shared across calls and reported by the log methods. tagsPos grows as
 * labels are placed, so later parts see earlier ones.
 */
using Autodesk.Revit.Attributes;
using System;
using Autodesk.Revit.Creation;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Artemis.BackEnd.Detalhamento;
using Artemis.Acesso;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Walks the candidates in order and puts each one in one of three outcomes: dropped, added
        /// to _posVetadasAnotPeca, or returned. Candidates at index nVarredura or higher are marked
        /// direta; earlier ones came from the sweep. The returned list keeps the input order, and
        /// only returned positions increment _telVarreAprovadas.
        /// </summary>
        private List<PosicaoCandidataPeca> FaseAPecaIndexada(AlvoEntry entry,
            List<(double u, double v, string rot)> cands, int nVarredura,
            List<AlvoEntry> vizinhas,
            List<(double u, double v, AlvoEntry dono)> tagsPos,
            HashSet<long> ign)
        {
            // The capacity is only a pre-allocation. The list still grows past SILH_MAX_BINS_PECA
            // if more candidates pass.
            List<PosicaoCandidataPeca> posicoes = new List<PosicaoCandidataPeca>(
                Math.Min(cands.Count, SILH_MAX_BINS_PECA));
            // SONDA CULPA: quem vetou as posições boas.
            List<KeyValuePair<double, string>> culpa = null;
            // culpa is created only when an audit id is set and equals this entry's id. For every
            // other entry it stays null and the whole blame block below is skipped.
            try { if (AUDITORIA_ID_PECA != 0 && entry.ElId == AUDITORIA_ID_PECA) culpa = new List<KeyValuePair<double, string>>(); }
            catch { }
            // These three calls run once per entry, before the first candidate is tested.
            VetoAnotacaoNovoAlvoPeca();
            FiltroPontaTNovoAlvoPeca();
            ZerarTetoFaixasPeca();
            for (int i = 0; i < cands.Count; i++)
            {
                double u = cands[i].u, v = cands[i].v;


                // The own-body and other-target checks come before scoring. Candidates rejected
                // here are never scored, never blamed and never reach the veto list.
                if (TagSobreProprioCorpoPeca(u, v, entry))
                {
                    _telVarreSobreCorpo++;
                    SondaMorteFaseAPeca(u, v, entry, "SOBRE_PROPRIO_CORPO");
                    continue;
                }
                if (TagCobreOutraPecaAlvo(u, v, entry, vizinhas))
                {
                    _telVarreSobreAlvo++;
                    SondaMorteFaseAPeca(u, v, entry, "SOBRE_OUTRA_PECA_ALVO");
                    continue;
                }
                int notaFunilMorte;
                // The score uses the entry's half-sizes against the labels already placed in
                // tagsPos, skipping ids in ign. notaFunilMorte is read only when GRADUADO_PECA is
                // on.
                int nota = NotaDaCabecaPecaComHoje(u, v, entry.meiaU, entry.meiaV,
                    tagsPos, ign, out notaFunilMorte);
                // For the audited entry only, any candidate with a positive score records which
                // physical obstacles, annotations and batch labels overlap its head. The head here
                // is the entry's half-size grown by _margem.
                if (culpa != null && nota > 0)
                {
                    List<string> quem = new List<string>();
                    double mU = entry.meiaU + _margem, mV = entry.meiaV + _margem;
                    try
                    {
                        if (_obstPhys != null)
                            foreach (ObstaculoRect o in _obstPhys)
                            {
                                if (ign != null && ign.Contains(o.id)) continue;
                                if (TestaColisao(u, v, mU, mV, o)) quem.Add(o.tipo + ":" + o.id);
                            }
                        if (_obstAnnot != null)
                            foreach (ObstaculoRect a in _obstAnnot)
                            {
                                if (ign != null && ign.Contains(a.id)) continue;
                                if (TestaColisao(u, v, mU, mV, a))
                                    quem.Add((a.id < 0 ? "TAG PLANEJADA:" : "anotacao:") + a.id);
                            }
                        foreach (var at in tagsPos)
                        {
                            // The overlap test uses strict inequalities, so rectangles that only
                            // share an edge do not count. Example: u=10, mU=3, at.u=14,
                            // at.dono.meiaU=1 gives 7<15 but 13>13 is false, so there is no touch.
                            bool toca = u - mU < at.u + at.dono.meiaU && u + mU > at.u - at.dono.meiaU
                                     && v - mV < at.v + at.dono.meiaV && v + mV > at.v - at.dono.meiaV;
                            if (toca) quem.Add("tag do lote:" + at.dono.ElId);
                        }
                    }
                    catch { }
                    // The key is the distance to the part's body in mm. Sorting by it later lists
                    // the nearest blocked positions first.
                    culpa.Add(new KeyValuePair<double, string>(DistAoCorpoMmPeca(u, v, entry),
                        string.Format(CultureInfo.InvariantCulture,
                            "uv ({0:0.0},{1:0.0}) nota {2} | {3}",
                            u, v, nota, quem.Count == 0 ? "nada (zona/indice)" : string.Join(", ", quem))));
                }
                // This check runs after scoring, so a vetoed position still carries its score and
                // its distance. It goes to the veto list instead of the result.
                if (CabecaSobreAnotacaoExistentePeca(u, v, entry.meiaU, entry.meiaV, ign))
                {
                    // Anotação EXISTENTE cruzada: NÃO é candidata; vai para a
                    // lista de vetadas.
                    _posVetadasAnotPeca.Add(new PosicaoCandidataPeca
                    {
                        u = u,
                        v = v,
                        rot = cands[i].rot,
                        direta = (i >= nVarredura),
                        nota = nota,
                        notaFunil = (GRADUADO_PECA ? notaFunilMorte : int.MinValue),
                        distMm = DistAoCorpoMmPeca(u, v, entry),
                        ilha = -1
                    });
                    SondaMorteFaseAPeca(u, v, entry, "SOBRE_ANOTACAO_EXISTENTE");
                    continue;
                }
                // A position outside the view is only counted. It still falls through and is added
                // to the result.
                if (ForaDaVista(u, v, entry.meiaU, entry.meiaV))
                {
                    // Penalizada, não descartada.
                    _telVarreForaVista++;
                }
                posicoes.Add(new PosicaoCandidataPeca
                {
                    u = u,
                    v = v,
                    rot = cands[i].rot,
                    direta = (i >= nVarredura),
                    nota = nota,
                    notaFunil = (GRADUADO_PECA ? notaFunilMorte : int.MinValue),
                    distMm = DistAoCorpoMmPeca(u, v, entry),
                    ilha = -1
                });
                _telVarreAprovadas++;
            }
            if (culpa != null)
            {
                // Sorted by ascending distance to the body; at most the first 40 entries are
                // written to the log.
                culpa.Sort((a, b) => a.Key.CompareTo(b.Key));
                System.Text.StringBuilder sb = new System.Text.StringBuilder(
                    "  [SONDA-PECA-CULPA] peca " + AUDITORIA_ID_PECA +
                    ": as 40 posicoes com nota > 0 mais perto do corpo (dist mm de folha | uv | nota | quem esta debaixo da cabeca):");
                for (int k = 0; k < culpa.Count && k < 40; k++)
                    sb.Append(" || ").Append(culpa[k].Key.ToString("0.0", CultureInfo.InvariantCulture))
                      .Append(" | ").Append(culpa[k].Value);
                try { Artemis.BackEnd.Detalhamento.BatchLog.Log(sb.ToString()); } catch { }
            }
            return posicoes;
        }
        /// <summary>
        /// Caps the kept positions at teto. If they already fit, the same list instance is returned
        /// unchanged. Otherwise every position with ilha == 2 is kept outright, and the rest fill
        /// the remaining quota through the band selection.
        /// </summary>
        private List<PosicaoCandidataPeca> AmostrarPorCoberturaPeca(
            List<PosicaoCandidataPeca> pos, int teto)
        {
            if (pos.Count <= teto)
            {
                TetoFaixasSemCortePeca(pos.Count, teto);
                return pos; // nada a podar
            }
            List<PosicaoCandidataPeca> ilhasPos = pos.FindAll(p => p.ilha == 2);
            List<PosicaoCandidataPeca> restantes = pos.FindAll(p => p.ilha != 2);
            // Example: teto 30 with 8 island positions leaves a quota of 22. If the island
            // positions alone reach teto, the quota is forced to 1, and the result holds all of
            // them plus whatever the band selection adds.
            int cota = teto - ilhasPos.Count;
            if (cota < 1) cota = 1;
            List<PosicaoCandidataPeca> cortados = new List<PosicaoCandidataPeca>(teto + 4);
            cortados.AddRange(ilhasPos);
            SelecionarPorFaixasPeca(restantes, cota, cortados, "");
            // Adds the number of positions removed by this cut to the running counter.
            _telVarrePosStride += (pos.Count - cortados.Count);
            return cortados;
        }
        /// <summary>
        /// Leader length: the straight leg from the head to the elbow (cotU, cotV), plus the leg
        /// from the elbow to the end unless the route is reto. The sum is converted with Ft2Mm and
        /// divided by _escala. Example: an elbow offset of (0.3, 0.4) gives a first leg of 0.5
        /// before conversion.
        /// </summary>
        private double ComprimentoDoLeaderMm(double u, double v, RoteamentoTag r)
        {
            double pernaCota = Math.Sqrt((r.cotU - u) * (r.cotU - u) + (r.cotV - v) * (r.cotV - v));
            double pernaDestino = r.reto ? 0.0
                : Math.Sqrt((r.uFim - r.cotU) * (r.uFim - r.cotU) + (r.vFim - r.cotV) * (r.vFim - r.cotV));
            return Ft2Mm(pernaCota + pernaDestino) / _escala;
        }
        /// <summary>
        /// Fallback placement. The best direction from BuscarMelhorDirecao fixes the label, and its
        /// conflict score becomes entry.conflitos. The label is appended to tagsPos, so every entry
        /// processed afterwards treats it as occupied space. Processing order therefore changes the
        /// results.
        /// </summary>
        private void PosicionarPelaBuscaGulosa(
            AlvoEntry entry, List<(double u, double v, AlvoEntry dono)> tagsPos, HashSet<long> ignIds)
        {
            _telVarrePecasGulosas++;
            var melhor = BuscarMelhorDirecao(entry, entry.meiaU, entry.meiaV, tagsPos, ignIds);
            entry.uTag   = melhor.u;
            entry.vTag   = melhor.v;
            entry.conflitos = melhor.notaConflito;
            // NaN and null mark that this path recorded no touch point, elbow or reference point
            // for the entry.
            entry.UToque = double.NaN;
            entry.VToque = double.NaN;
            entry.UCot = double.NaN;
            entry.VCot = double.NaN;
            entry.PtToqueRef = null;
            // Esta tag fica "colocada" para a detecção das seguintes.
            tagsPos.Add((melhor.u, melhor.v, entry));
            // O desenho novo entra como UMA possibilidade no universo da
            // negociação.
            if (NEGOCIACAO_PECA)
            {
                // The route is computed from the chosen head position. It supplies the leader end,
                // the leader length and the connector penalty for the single option stored below.
                RoteamentoTag rot = RoteamentoDaTag(melhor.u, melhor.v, entry);
                var p = new PossibilidadeTagPeca
                {
                    u = melhor.u,
                    v = melhor.v,
                    uFim = rot.uFim,
                    vFim = rot.vFim,
                    rot = rot,
                    nota = melhor.notaConflito,
                    leaderMm = ComprimentoDoLeaderMm(melhor.u, melhor.v, rot),
                    distMm = DistAoCorpoMmPeca(melhor.u, melhor.v, entry),
                    rotulo = "GULOSA", ilha = -1, penalConn = PenalConectorPeca(entry, rot.uFim, rot.vFim)
                };
                // The universe holds just this one option, at index 0.
                // GuardarUniversoNegociacaoPeca computes its envelope, so NegoChoquePeca can
                // pre-filter it like the swept options.
                GuardarUniversoNegociacaoPeca(entry,
                    new List<PossibilidadeTagPeca> { p }, 0);
            }
        }
        private void LogMotorPecaInicio(List<AlvoEntry> entries)
        {
            try
            {
                // Logs the engine settings and the obstacle counts for the view. A null obstacle
                // list is reported as 0, and any exception is swallowed so logging never stops
                // placement.
                string l = string.Format(
                    "  [VARRE-PECA] MOTOR LIGADO (cfg peca_motor_varredura) | {0} peca(s) | " +
                    "{1} obstaculo(s) fisico(s) + {2} anotacao(oes), {3} fora do tabuleiro do indice | " +
                    "passo {4:F1}mm, raio {5:F0}mm, faixa fina x{6:F1} | teto {7} pos/peca, leque {8}, tempo {9} ms/vista",
                    entries.Count, (_obstPhys != null ? _obstPhys.Count : 0), (_obstAnnot != null ? _obstAnnot.Count : 0), ObstaculosGrandesPeca,
                    VARREDURA_PASSO_MM_PECA, VARREDURA_RAIO_MM_PECA, VARREDURA_FAIXA_FINA_PECA,
                    VARREDURA_MAX_POS_PECA, LEQUE_MAX_PECA, MOTOR_MS_VISTA_PECA);
                Artemis.BackEnd.Detalhamento.BatchLog.Log(l);
            }
            catch { }
        }
        private void LogVarrePeca(long id, double dMm, int nBandas, int nVarredura,
            int nCands, int nAposCortes, int nProximas, int nZonas,
            double tetoNota, int nRamificaram, int nLeque,
            PossibilidadeTagPeca esc, bool cruzouAssimMesmo)
        {
            try
            {
                // The direct count is derived as nCands - nVarredura, matching the direta rule in
                // FaseAPecaIndexada. The band ceiling text and a note for forced crossings are
                // appended at the end.
                string l = string.Format(
                    "  [VARRE-PECA] peca {0} | D={1:F1}mm ({2} banda(s)) | {3} varridas + {4} diretas = {5} candidatas -> " +
                    "UNIAO {6} ({7} proximas + {8} de zona, teto de nota {9:F0}) -> {10} ramificaram -> leque {11} | " +
                    "ESCOLHIDA: nota {12}, leader {13:F1}mm, dist {14:F1}mm, rotulo {15}{16}",
                    id, dMm, nBandas, nVarredura, nCands - nVarredura, nCands,
                    nAposCortes, nProximas, nZonas, tetoNota, nRamificaram, nLeque,
                    esc.nota, esc.leaderMm, esc.distMm, esc.rotulo,
                    _tetoFaixasPeca +
                    (cruzouAssimMesmo ? "  <- TODAS as opcoes cruzavam leader; ficou a melhor mesmo assim" : ""));
                Artemis.BackEnd.Detalhamento.BatchLog.Log(l);
            }
            catch { }
        }
        private void LogResumoVarreduraPeca(int nPecas)
        {
            try
            {
                // Elapsed time is reported as 0 when the engine stopwatch was never created.
                double ms = _swMotorPeca != null ? _swMotorPeca.ElapsedMilliseconds : 0;
                // The time-budget count is the greedy parts minus those sent greedy for an empty
                // fan, and only when _motorDegradado is set; otherwise it is 0. Argument {16} is
                // passed last but printed in the middle of the message.
                string r = string.Format(
                    "  [VARRE-PECA] RESUMO da vista: {0} peca(s) pelo MOTOR, {1} pela busca gulosa " +
                    "({2} por orcamento de tempo, {3} por leque vazio) | posicoes: {4} geradas -> {5} aprovadas -> " +
                    "{6} cortadas pelos quartis -> {16} descartadas pelo teto de ramificacao | " +
                    "descartes de cabeca por CAUSA: sobre o proprio corpo {7}, sobre outra peca-alvo {8} | " +
                    "penalizadas: fora da vista {9} | ramificacoes {10} geradas, {11} truncadas | " +
                    "leque medio {12:F0} | {13} arranjo(s) anulado(s) por leader x leader | " +
                    "{14} peca(s) bateram o teto de posicoes | {15} ms",
                    _telVarrePecas, _telVarrePecasGulosas,
                    (_motorDegradado ? _telVarrePecasGulosas - _telVarreSemPosicao : 0L), _telVarreSemPosicao,
                    _telVarreGeradas, _telVarreAprovadas, _telVarreCortadas,
                    _telVarreSobreCorpo, _telVarreSobreAlvo, _telVarreForaVista,
                    _telVarreRamGeradas, _telVarreRamTruncadas,
                    (_telVarrePecas > 0 ? (double)_telVarreLeque / _telVarrePecas : 0.0),
                    _telVarreAnuladasCruz, _telVarreTetoPecas, ms, _telVarrePosStride);
                Artemis.BackEnd.Detalhamento.BatchLog.Log(r);
                // The degraded warning is logged only when the time ceiling was hit in this view.
                if (_motorDegradado)
                {
                    Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(
                        "  [VARRE-PECA] DEGRADADO: o teto de {0} ms estourou nesta vista. " +
                        "As pecas restantes foram posicionadas pela busca gulosa de 52 posicoes — " +
                        "o desenho e MISTO. cfg peca_motor_ms_vista.", MOTOR_MS_VISTA_PECA));
                }
                // The remaining diagnostic summaries follow in a fixed order, all inside the same
                // try. An exception in any of them suppresses every later line.
                Artemis.BackEnd.Detalhamento.BatchLog.Log(ResumoSilhuetaPeca());
                Artemis.BackEnd.Detalhamento.BatchLog.Log(ResumoSilhuetaSubPeca());
                Artemis.BackEnd.Detalhamento.BatchLog.Log(ResumoConnDiagPeca());
                LogConnDiagPorPeca();
                Artemis.BackEnd.Detalhamento.BatchLog.Log(ResumoMenuPeca());
                Artemis.BackEnd.Detalhamento.BatchLog.Log(ResumoCardapioPeca());
                Artemis.BackEnd.Detalhamento.BatchLog.Log(ResumoVetoPontaPeca());
                Artemis.BackEnd.Detalhamento.BatchLog.Log(ResumoVetoAnotacaoPeca());
                Artemis.BackEnd.Detalhamento.BatchLog.Log(ResumoRamificaPeca());
                Artemis.BackEnd.Detalhamento.BatchLog.Log(ResumoFiltroTPeca());
                Artemis.BackEnd.Detalhamento.BatchLog.Log(ResumoReguaPeca());
                Artemis.BackEnd.Detalhamento.BatchLog.Log(ResumoNivelPeca());
                Artemis.BackEnd.Detalhamento.BatchLog.Log(ResumoDensidadePeca());
                Artemis.BackEnd.Detalhamento.BatchLog.Log(ResumoDesempatePeca());
                Artemis.BackEnd.Detalhamento.BatchLog.Log(ResumoConectorPrefPeca());
                Artemis.BackEnd.Detalhamento.BatchLog.Log(ResumoAlvoConectorPeca());
            }
            catch { }
        }
        private void LogMotorVarreduraDesligado()
        {
            try
            {
                // Logged instead of the summary when the sweep engine is off.
                Artemis.BackEnd.Detalhamento.BatchLog.Log(
                    "  [VARRE-PECA] DESLIGADO — busca gulosa de 52 posicoes (4 diretas + 6 aneis x 8 rumos), " +
                    "ponta do leader no conector. Ligar com peca_motor_varredura=true.");
                Artemis.BackEnd.Detalhamento.BatchLog.Log(_telObstTagPeca.ResumoSemMotor(
                    "peca_motor_varredura"));
            }
            catch { }
        }
        private void CarregarFlagsDaNegociacaoPeca()
        {
            // Each value is read from config with its current value as the default, then clamped.
            // Some bounds are other constants, for example the window is kept between 2 and
            // PESO_CONFLITO_ANOTACAO. The reapproach and incremental flags load after these.
            NEGOCIACAO_PECA             = LerBoolCfg("peca_negociacao", NEGOCIACAO_PECA);
            NEGO_JANELA_PECA            = ClampInt(LerIntCfg("peca_negociacao_janela", NEGO_JANELA_PECA), 2, PESO_CONFLITO_ANOTACAO);
            NEGO_PASSO_POS_LIVRE_PECA   = ClampInt(LerIntCfg("peca_negociacao_passo_pos_livre", NEGO_PASSO_POS_LIVRE_PECA), 1, PESO_CONFLITO_ANOTACAO);
            NEGO_ORCAMENTO_PECA         = ClampInt(LerIntCfg("peca_negociacao_orcamento", NEGO_ORCAMENTO_PECA), PESO_CONFLITO_TAG, 200000000);
            NEGO_ORC_PARES_PECA         = ClampInt(LerIntCfg("peca_negociacao_orcamento_pares", NEGO_ORC_PARES_PECA), PENALIDADE_ANNOT, 200000000);
            NEGO_MS_CLUSTER_PECA        = ClampInt(LerIntCfg("peca_negociacao_ms_cluster", NEGO_MS_CLUSTER_PECA), MAX_PUSH_ITER, 300000);
            NEGO_MS_POR_TAG_PECA        = ClampInt(LerIntCfg("peca_negociacao_ms_por_tag", NEGO_MS_POR_TAG_PECA), 0, 60000);
            NEGO_MS_TETO_ABS_PECA       = ClampInt(LerIntCfg("peca_negociacao_ms_teto_abs", NEGO_MS_TETO_ABS_PECA), MAX_PUSH_ITER, 300000);
            NEGO_MS_VISTA_PECA          = ClampInt(LerIntCfg("peca_negociacao_ms_vista", NEGO_MS_VISTA_PECA), 0, 600000);
            NEGO_UNIVERSO_MAX_PECA      = ClampInt(LerIntCfg("peca_negociacao_universo_max", NEGO_UNIVERSO_MAX_PECA), 10, 200000);
            CarregarFlagsDaReaproxPeca();
            CarregarFlagsDaNegociacaoIncrementalPeca();
        }
        private void ZerarUniversoNegociacaoPeca()
        {
            // Clears the stored per-part option sets, so a new negotiation starts with no parts.
            _escolhasNegoPeca.Clear();
        }
        /// <summary>
        /// Stores a prefix of the ranked options for one part. Nothing is stored when negotiation
        /// is off or the fan is null or empty.
        /// </summary>
        private void GuardarUniversoNegociacaoPeca(AlvoEntry entry,
            List<PossibilidadeTagPeca> leque, int idxEscolhido)
        {
            if (!NEGOCIACAO_PECA || leque == null || leque.Count == 0) return;
            // Cópia enxuta da ponta do leque, a escolhida inclusive.
            int n = Math.Min(Math.Max(NEGO_UNIVERSO_MAX_PECA, idxEscolhido + 1), leque.Count);
            List<PossibilidadeTagPeca> ponta = new List<PossibilidadeTagPeca>(n);
            for (int i = 0; i < n; i++)
            {
                PossibilidadeTagPeca p = leque[i];
                // The envelope is written onto the option objects themselves, not onto copies. The
                // same objects in the caller's fan therefore change too.
                CalcularEnvolventePeca(p, entry);
                ponta.Add(p);
            }
            // Reserva D-05.0: as repescadas entram também na ponta, com a
            // envolvente calculada.
            if (entry != null && entry.ToquesD050 != null && n < leque.Count)
            {
                // Reserve options are added only when the prefix dropped some options and the
                // entry has D-05.0 touches. They are appended after the prefix and get their
                // envelopes as well.
                List<PossibilidadeTagPeca> reserva = ReservaDeRepescagemD050(leque, n, PONTA_CONN_RESERVA_PECA);
                if (reserva != null)
                {
                    foreach (PossibilidadeTagPeca p in reserva)
                    {
                        CalcularEnvolventePeca(p, entry);
                        ponta.Add(p);
                    }
                    RegistrarReservaD050(reserva.Count, false);
                }
            }
            long id;
            // If reading ElId throws, the stored id falls back to 0.
            try { id = entry.ElId; }
            catch { id = 0; }
            _escolhasNegoPeca.Add(new EscolhaPecaNego
            {
                entry = entry,
                leque = ponta,
                idx = Math.Min(idxEscolhido, n - 1),
                id = id
            });
        }
        /// <summary>
        /// Axis-aligned bounds of the option: the head rectangle widened to include the elbow and
        /// the leader end. Example: a head at u=5 with half-width 1 spans 4..6; an elbow at u=8
        /// stretches the upper bound to 8.
        /// </summary>
        private static void CalcularEnvolventePeca(PossibilidadeTagPeca p, AlvoEntry e)
        {
            double minU = p.u - e.meiaU, maxU = p.u + e.meiaU;
            double minV = p.v - e.meiaV, maxV = p.v + e.meiaV;
            if (p.rot.cotU < minU) minU = p.rot.cotU;  if (p.rot.cotU > maxU) maxU = p.rot.cotU;
            if (p.rot.uFim < minU) minU = p.rot.uFim;  if (p.rot.uFim > maxU) maxU = p.rot.uFim;
            if (p.rot.cotV < minV) minV = p.rot.cotV;  if (p.rot.cotV > maxV) maxV = p.rot.cotV;
            if (p.rot.vFim < minV) minV = p.rot.vFim;  if (p.rot.vFim > maxV) maxV = p.rot.vFim;
            p.envUMin = minU; p.envUMax = maxU; p.envVMin = minV; p.envVMax = maxV;
        }
        /// <summary>
        /// Splits the leader into two segments: head centre to elbow, and elbow to leader end.
        /// </summary>
        private static void SegmentosDaPossibilidadePeca(PossibilidadeTagPeca p,
            out double s1aU, out double s1aV, out double s1bU, out double s1bV,
            out double s2aU, out double s2aV, out double s2bU, out double s2bV)
        {
            s1aU = p.u;        s1aV = p.v;        s1bU = p.rot.cotU; s1bV = p.rot.cotV;
            s2aU = p.rot.cotU; s2aV = p.rot.cotV; s2bU = p.rot.uFim; s2bV = p.rot.vFim;
        }
        /// <summary>
        /// Reports a clash between two options in three flags. cc means the heads overlap; ll means
        /// the leaders cross or run parallel and touching; lc means a leader passes through the
        /// other head. The result is true if any flag is set.
        /// </summary>
        private bool TestarParChoquePeca(PossibilidadeTagPeca a, AlvoEntry ea,
            PossibilidadeTagPeca b, AlvoEntry eb, out bool cc, out bool ll, out bool lc)
        {
            // The margin is added only on b's side, so the two heads must be apart by more than
            // _margem in U or V to avoid a clash.
            cc = (b.u - eb.meiaU - _margem < a.u + ea.meiaU && b.u + eb.meiaU + _margem > a.u - ea.meiaU &&
                  b.v - eb.meiaV - _margem < a.v + ea.meiaV && b.v + eb.meiaV + _margem > a.v - ea.meiaV);
            double s1aU, s1aV, s1bU, s1bV, s2aU, s2aV, s2bU, s2bV;
            SegmentosDaPossibilidadePeca(a, out s1aU, out s1aV, out s1bU, out s1bV,
                out s2aU, out s2aV, out s2bU, out s2bV);
            double t1aU, t1aV, t1bU, t1bV, t2aU, t2aV, t2bU, t2bV;
            SegmentosDaPossibilidadePeca(b, out t1aU, out t1aV, out t1bU, out t1bV,
                out t2aU, out t2aV, out t2bU, out t2bV);
            ll = SegmentosSeCruzamUv(s1aU, s1aV, s1bU, s1bV, t1aU, t1aV, t1bU, t1bV)
              || SegmentosSeCruzamUv(s1aU, s1aV, s1bU, s1bV, t2aU, t2aV, t2bU, t2bV)
              || SegmentosSeCruzamUv(s2aU, s2aV, s2bU, s2bV, t1aU, t1aV, t1bU, t1bV)
              || SegmentosSeCruzamUv(s2aU, s2aV, s2bU, s2bV, t2aU, t2aV, t2bU, t2bV)
              || SegmentosParalelosColados(s1aU, s1aV, s1bU, s1bV, t1aU, t1aV, t1bU, t1bV)
              || SegmentosParalelosColados(s1aU, s1aV, s1bU, s1bV, t2aU, t2aV, t2bU, t2bV)
              || SegmentosParalelosColados(s2aU, s2aV, s2bU, s2bV, t1aU, t1aV, t1bU, t1bV)
              || SegmentosParalelosColados(s2aU, s2aV, s2bU, s2bV, t2aU, t2aV, t2bU, t2bV);
            // lc is evaluated only when the leaders don't clash, and a's leader is checked against
            // b's head before b's leader against a's head. This order decides which flag the
            // counters in NegoChoquePeca see.
            lc = false;
            if (!ll)
            {
                // The head used for the leader test is built without any margin.
                ObstaculoRect sb = ObstaculoRect.FromAABB(
                    b.u - eb.meiaU, b.v - eb.meiaV, b.u + eb.meiaU, b.v + eb.meiaV, 0);
                lc = SegmentoCruzaObstaculoUv(s1aU, s1aV, s1bU, s1bV, sb)
                  || SegmentoCruzaObstaculoUv(s2aU, s2aV, s2bU, s2bV, sb);
                if (!lc)
                {
                    ObstaculoRect sa = ObstaculoRect.FromAABB(
                        a.u - ea.meiaU, a.v - ea.meiaV, a.u + ea.meiaU, a.v + ea.meiaV, 0);
                    lc = SegmentoCruzaObstaculoUv(t1aU, t1aV, t1bU, t1bV, sa)
                      || SegmentoCruzaObstaculoUv(t2aU, t2aV, t2bU, t2bV, sa);
                }
            }
            return cc || ll || lc;
        }
        /// <summary>
        /// Decides whether two stored options clash and updates the counters. With a _tsCtxNegoPeca
        /// context the counts go to that context; otherwise they go to the shared fields.
        /// </summary>
        private bool NegoChoquePeca(PossibilidadeTagPeca a, AlvoEntry ea,
            PossibilidadeTagPeca b, AlvoEntry eb)
        {
            CtxTarefaNegoPeca tc = _tsCtxNegoPeca;
            // When a rig delegate is set, it replaces the geometric test entirely, and only the
            // totals are counted.
            if (_choqueDoRigPeca != null)
            {
                bool resRig = _choqueDoRigPeca(a, b);
                if (tc == null) { _chqTestesPeca++; if (resRig) _chqConflitosPeca++; }
                else { tc.ChqTestes++; if (resRig) tc.ChqConflitos++; }
                return resRig;
            }
            // Pré-filtro pelas envolventes, com a maior folga entre a margem e
            // a do juiz.
            double marg = Math.Max(_margem, Mm1JuizPeca);
            if (a.envUMax + marg < b.envUMin || a.envUMin - marg > b.envUMax
             || a.envVMax + marg < b.envVMin || a.envVMin - marg > b.envVMax)
                return false;
            bool cc, ll, lc;
            bool res = TestarParChoquePeca(a, ea, b, eb, out cc, out ll, out lc);
            if (tc == null)
            {
                _chqTestesPeca++;
                if (res)
                {
                    _chqConflitosPeca++;
                    // A clash with only head overlap counts as head-only. Any leader involvement
                    // counts as a leader clash, and crossings are also counted as annulled.
                    if (cc && !ll && !lc) _chqSoCabecaPeca++;
                    if (ll || lc) _chqComLeaderPeca++;
                    if (ll) _negoAnuladasCruzPeca++;
                }
            }
            else
            {
                tc.ChqTestes++;
                if (res)
                {
                    tc.ChqConflitos++;
                    if (cc && !ll && !lc) tc.ChqSoCabeca++;
                    if (ll || lc) tc.ChqComLeader++;
                    if (ll) tc.ChqAnuladas++;
                }
            }
            return res;
        }
        private static void SomarCombinacoesNegoPeca(long n)
        {
            try
            {
                // Forwards the combination count to the batch metrics; any exception is swallowed.
                Artemis.BackEnd.Detalhamento.BatchMetrics.IncrementarCombinacoes(n,
                    @"C:\Users\usuario\source\repos\axw\integ-2411\BackEnd\02. Detalhamento\05.3 Detalhar Pecas\05.3.22 - Negociacao entre Tags de Peca.cs");
            }
            catch { }
        }
    }
}
