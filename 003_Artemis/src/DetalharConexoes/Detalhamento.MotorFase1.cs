/*
 * Places one tag per connection in the list to be tagged and collects a ranked set ("leque") of
 * tag placements for each. For each connection, PosicionarFase1 builds candidate points, filters
 * them, and narrows the survivors by note, distance and density cut-offs. It then evaluates each
 * remaining position for leader branches, serially or in parallel, picks the first entry of the
 * final set and records it in resultado and tagsPosicionadas. A shared EscopoFase3 instance
 * gathers the tick timings. Its ConcluirFase3 runs at the end, or is stored on dono to be run
 * later.
 */
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using static Artemis.BackEnd.Detalhamento.CfgLeitura;

namespace DetalharConexoes
{
    public partial class Detalhamento : IExternalCommand
    {
        private sealed partial class EscopoFase1
        {
            internal void PosicionarFase1()
            {
                // The same EscopoFase3 instance is handed to every connection's EscopoCandidatos
                // through conexao.fase3, so timings and phase-3 state build up across the whole
                // loop.
                var parte2 = new EscopoFase3();
                parte2.externo = this;
                bool vagarParalelo = LerBoolCfg("conexao_paralelo", true);
                swFase1 = RelogioMotor.StartNew();
                dono._cotoveloSeparados = 0L; dono._cotoveloEmLPreservado = 0;
                parte2.tickA = 0L; parte2.tickB = 0L;
                // Converts raw Stopwatch ticks to milliseconds; tickA and tickB below are summed
                // in ticks and can be scaled with this factor.
                parte2.msPorTick = 1000.0 / Stopwatch.Frequency;
                LogMotor($"  [MOTOR] inicio: {paraTagear.Count} conexao(oes), {(dono._obstaculos != null ? dono._obstaculos.Count : 0)} obstaculo(s) ({dono.ObstaculosGrandes} fora do tabuleiro do indice), tag {dono._tagLargMm:F1}x{dono._tagAlturaMm:F1}mm{(dono._tagMedidaDaFamilia ? " (medida)" : " (CRAVADA)")}, D={dono.MaiorDimensaoTagMm():F1}mm, faixa fina ate {2 * dono.MaiorDimensaoTagMm():F0}mm, alcance ate {dono.AlcanceMaximoVarreduraMm():F0}mm, passo base {dono.VARREDURA_PASSO_MM:F1}mm (nivel {NivelProcessamento.Atual} %)");
                foreach (var item in paraTagear)
                {
                    var atual = new ConexaoDaVez { entry = item };
                    var conexao = new EscopoCandidatos();
                    conexao.fase3 = parte2;
                    dono._prog.ProximoElemento(paraTagear.Count);
                    CancelamentoRapido.AbortarSeCancelado();
                    EfeitoTentativas.Pulso();
                    // The time ceiling is checked once per connection. After the first connection
                    // that starts past MOTOR_MS_VISTA, degradado stays true for every later
                    // connection in this call.
                    if (!degradado && swFase1.ElapsedMilliseconds > dono.MOTOR_MS_VISTA)
                    {
                        degradado = true;
                        LogMotor($"  [MOTOR] TETO DE TEMPO ({dono.MOTOR_MS_VISTA} ms) atingido apos {resultado.posicionadas.Count} de {paraTagear.Count} conexao(oes) — as restantes usam so os candidatos DIRETOS (cfg conexao_motor_ms_vista)");
                    }
                    if (degradado) nDegradadas++;
                    // With the global negotiation on, degraded connections are either queued in
                    // degradadasJ0 while emVoo is set, or marked on dono at once.
                    if (degradado && negGlobalLigada)
                    {
                        if (emVoo) degradadasJ0.Add(atual.entry);
                        else dono.MarcarDegradadaJ0Conexao(atual.entry);
                    }
                    conexao.idEl = IdDoEntry(atual.entry);
                    // The ignore set starts with the element's own id; IgnorarZonasLigadas then
                    // adds ids tied to it, so later filters do not count those as obstacles.
                    conexao.ign = new HashSet<long> { conexao.idEl };
                    dono.IgnorarZonasLigadas(conexao.ign, conexao.idEl);
                    conexao.alvosPerto = dono.ConexoesAlvoVizinhas(atual.entry, paraTagear);
                    // A degraded connection skips the sweep entirely. Its pool then holds only the
                    // direct candidates appended next, and nVarredura is 0.
                    List<(double x, double y, string dirOrig)> pool = degradado
                        ? new List<(double x, double y, string dirOrig)>()
                        : dono.GerarCandidatosVarredura(atual.entry);
                    // Sweep candidates come first in the pool and direct ones after, so nVarredura
                    // marks where the direct candidates start.
                    int nVarredura = pool.Count;
                    pool.AddRange(dono.CandidatosDiretos(atual.entry));
                    conexao.posOk = new List<PosicaoCandidata>();
                    conexao.fPosForaVista = 0; conexao.fPosVeto = 0; conexao.fPosSobreProprio = 0; conexao.fPosSobreAnotacao = 0;
                    int semPont = 0;
                    dono.SondaIniciar(conexao.idEl);
                    int sForaVista = 0, sSobreConexao = 0, sConflito = 0, sSemRotas = 0, sPontaLonge = 0;
                    long t0 = RelogioMotor.Agora();
                    conexao.FiltrarPosicoes(pool, nVarredura, ref atual);
                    // Fine rescue: when nothing survives at the configured grid step, candidates
                    // are regenerated at a 1.0 mm step. This happens only when not degraded and
                    // the step is coarser than 1 mm.
                    if (conexao.posOk.Count == 0 && !degradado && dono.VARREDURA_PASSO_MM > 1.0)
                    {
                        int foraVistaAntes = conexao.fPosForaVista;
                        int vetoAntes = conexao.fPosVeto;
                        int sobreProprioAntes = conexao.fPosSobreProprio;
                        int sobreAnotacaoAntes = conexao.fPosSobreAnotacao;
                        int nGrade = pool.Count;
                        // Rejection counters are zeroed for the fine pass and the earlier values
                        // are added back afterwards. The totals then cover both passes: 3
                        // out-of-view rejections on the grid plus 5 on the fine pass report 8.
                        conexao.fPosForaVista = conexao.fPosVeto = conexao.fPosSobreProprio = conexao.fPosSobreAnotacao = 0;
                        var poolFino = dono.GerarCandidatosVarredura(atual.entry, 1.0);
                        conexao.FiltrarPosicoes(poolFino, poolFino.Count, ref atual);
                        if (conexao.posOk.Count > 0) dono._nivelResgatesFino++;
                        else dono._nivelResgatesFalhos++;
                        LogMotor(string.Format(CultureInfo.InvariantCulture,
                            "  [MOTOR] conexao {0} sem posicao na grade de {1:0.0}mm do nivel ({5} candidatas) — resgate a {2:0.0}mm: {3} posicao(oes) de {4} candidata(s){6}",
                            conexao.idEl, dono.VARREDURA_PASSO_MM, 1.0, conexao.posOk.Count, poolFino.Count, nGrade,
                            conexao.posOk.Count > 0 ? "" : " — NAO salvou"));
                        conexao.fPosForaVista += foraVistaAntes;
                        conexao.fPosVeto += vetoAntes;
                        conexao.fPosSobreProprio += sobreProprioAntes;
                        conexao.fPosSobreAnotacao += sobreAnotacaoAntes;
                    }
                    // A connection with no surviving position is listed in semPosicao and skipped;
                    // it gets no fan and no placement.
                    if (conexao.posOk.Count == 0)
                    {
                        semPosicao.Add(atual.entry);
                        LogMotor($"  [MOTOR] conexao {conexao.idEl} NENHUMA posicao sobreviveu aos filtros de cabeca");
                        dono._vistaSemTag++;
                        dono.AcumularMortalidade(atual.entry, 0, 0, 0, 0, conexao.fPosSobreProprio, true);
                        dono._vistaMortasNaFaseA++;
                        continue;
                    }
                    // Extreme positions are set aside here and only appended again at the end, so
                    // the note, distance and density cuts below never remove them.
                    var extremos = conexao.posOk.FindAll(pc => pc.extremo);
                    conexao.posOk = conexao.posOk.FindAll(pc => !pc.extremo);
                    // Tukey outlier limit on notes, then a ceiling taken from the distinct sorted
                    // notes. Repeated notes count once, so a crowd of equal values does not shift
                    // the cut.
                    conexao.limOutNota = LimiteOutlierTukey(conexao.posOk.ConvertAll(pc => (double)pc.nota));
                    conexao.posOk = conexao.posOk.FindAll(conexao.DentroLimiteNota);
                    var notaQCotL = new List<double>();
                    for (int i = 0; i < conexao.posOk.Count; i++) if (!notaQCotL.Contains(conexao.posOk[i].nota)) notaQCotL.Add(conexao.posOk[i].nota);
                    notaQCotL.Sort();
                    // Percentile sampling is logged only for the first FRONT_MAX_AMOSTRAS
                    // connections. Each line counts positions at or under the ceiling of p0.25,
                    // p0.5, p0.75 and p1.0 of the distinct notes.
                    if (dono._amostrasPercentil < FRONT_MAX_AMOSTRAS) { dono._amostrasPercentil++;
                        var pcs = new StringBuilder(); double[] pcNs = { 0.25, 0.5, 0.75, 1.0 };
                        for (int p = 0; p < pcNs.Length; p++) { double tp = Math.Ceiling(PercentilOrdenado(notaQCotL, pcNs[p])); int np = conexao.posOk.Count(pq => pq.nota <= tp + LEADER_SEG_MIN_FT); if (p > 0) pcs.Append("  "); pcs.AppendFormat("p{0:F2}: teto {1:F0} -> {2} ({3:F0}%)", pcNs[p], tp, np, conexao.posOk.Count > 0 ? 100.0 * np / conexao.posOk.Count : 0.0); }
                        LogMotor($"  [PERCENTIL] conexao {conexao.idEl} | {conexao.posOk.Count} posicao(oes), {notaQCotL.Count} nota(s) distinta(s) | {pcs} | EM USO: p{CORTE_PERCENTIL:F2}"); }
                    conexao.tetoNota = Math.Ceiling(QuartilDeCorte(notaQCotL));
                    conexao.posOk = conexao.posOk.FindAll(conexao.DentroTetoNota);
                    int nAntesEnv = conexao.posOk.Count;
                    var proximas = new List<PosicaoCandidata>(conexao.posOk);
                    // The distance cut mirrors the note cut: a Tukey limit on distMm, then a
                    // ceiling over the distinct FaixaQuartil bands. The result is the "proximas"
                    // set.
                    conexao.limOutDist = LimiteOutlierTukey(proximas.ConvertAll(pc => pc.distMm));
                    proximas = proximas.FindAll(conexao.DentroLimiteDist);
                    var faixasQ = new List<double>();
                    for (int i = 0; i < proximas.Count; i++) { double f = FaixaQuartil(proximas[i].distMm); if (!faixasQ.Contains(f)) faixasQ.Add(f); }
                    faixasQ.Sort();
                    conexao.tetoDist = Math.Ceiling(QuartilDeCorte(faixasQ));
                    proximas = proximas.FindAll(conexao.DentroTetoDist);
                    var resgatadasD1 = new List<PosicaoCandidata>();
                    // jaProximas lets AindaNaoProxima keep only note-passing positions that the
                    // distance cut dropped. These are the candidates for the density rescue.
                    conexao.jaProximas = new HashSet<PosicaoCandidata>(proximas);
                    var primeiras = conexao.posOk.FindAll(conexao.AindaNaoProxima);
                    // The density rescue needs at least 4 positions for quartiles to mean
                    // anything. The upper fence is q75 + 1.5·IQR: with q25 = 0.2 and q75 = 0.6 the
                    // fence is 1.2, so a density of 1.5 is excluded. When the IQR is 0, no fence
                    // applies.
                    if (primeiras.Count >= 4)
                    {
                        var dens = new double[primeiras.Count];
                        DensidadeEntrePosicoes(primeiras, dens);
                        var dOrd = new List<double>(dens);
                        dOrd.Sort();
                        double q25 = PercentilOrdenado(dOrd, 0.25);
                        double qHi = PercentilOrdenado(dOrd, 0.75);
                        double iqr = qHi - q25;
                        double cutD1 = iqr > 0 ? qHi + 1.5 * iqr : double.MaxValue;
                        var densOk = new List<double>();
                        for (int i = 0; i < dens.Length; i++)
                            if (dens[i] <= cutD1) { double v = Math.Round(dens[i], 3); if (!densOk.Contains(v)) densOk.Add(v); }
                        densOk.Sort();
                        double ultimoQuartil = UltimoQuartil(densOk);
                        // Rescued positions are those under the fence whose rounded density
                        // reaches the last quartile, less LEADER_SEG_MIN_FT of tolerance.
                        for (int i = 0; i < primeiras.Count; i++)
                            if (dens[i] <= cutD1 && Math.Round(dens[i], 3) >= ultimoQuartil - LEADER_SEG_MIN_FT)
                                resgatadasD1.Add(primeiras[i]);
                    }
                    var finalPos = new List<PosicaoCandidata>(proximas);
                    // The union keeps proximas first, then rescued positions not already present,
                    // then the extremes, in that order.
                    foreach (var pp in resgatadasD1) if (!finalPos.Contains(pp)) finalPos.Add(pp);
                    int nResgD1 = finalPos.Count - proximas.Count;
                    finalPos.AddRange(extremos);
                    conexao.posOk = finalPos;
                    LogMotor($"  [VARRE] conexao {conexao.idEl} | {nVarredura} candidata(s) -> {nAntesEnv} de nota boa (teto {conexao.tetoNota:F0}) | UNIAO: {proximas.Count} proximas + {nResgD1} de zona + {extremos.Count} diretas = {conexao.posOk.Count}");
                    // tickA sums the ticks spent in candidate filtering and tickB the ticks spent
                    // evaluating positions for leaders, over all connections.
                    parte2.tickA += RelogioMotor.Agora() - t0;
                    long t1escrita = RelogioMotor.Agora();
                    var possibilidades = new List<PossibilidadeTag>();
                    int nRams = 0; var pSonda = new PontaDoElemento();
                    int nPos = conexao.posOk.Count;
                    // Each position k has its own slot in ramsParB, cntParB row k and accParB.
                    // AvaliarPosicao(k) writes only there, which is why the same delegate can run
                    // under Parallel.For.
                    conexao.ramsParB = new List<PossibilidadeTag>[nPos];
                    conexao.cntParB = new int[nPos, 8];
                    conexao.accParB = new PontaDoElemento[nPos];
                    conexao.entryB = atual.entry; conexao.ignB = conexao.ign; conexao.alvosPertoB = conexao.alvosPerto;
                    Action<int> fasePosicao = conexao.AvaliarPosicao;
                    // Parallel evaluation needs the conexao_paralelo setting and at least 32
                    // positions; smaller sets run in a plain loop.
                    if (vagarParalelo && nPos >= 32)
                    {
                        // These three calls run once on this thread before the parallel loop, and
                        // any exception they throw is ignored.
                        try { dono.SilhuetaDoAlvo(atual.entry); } catch { }
                        try { dono.PontosDeToque(atual.entry, conexao.posOk[0].u, conexao.posOk[0].v); } catch { }
                        try { dono.TagForaDoCropDaVista(0, 0); } catch { }
                        dono._faseBParalela = true;
                        // The worker cap is the processor count less one, but never below 2: 8
                        // cores give 7 workers, 1 or 2 cores give 2. The finally clears
                        // _faseBParalela even if a worker throws.
                        try { Parallel.For(0, nPos, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount - 1) }, fasePosicao); }
                        finally { dono._faseBParalela = false; }
                        dono._faseBParalelasConexao++;
                    }
                    else for (int k = 0; k < nPos; k++) fasePosicao(k);
                    // Per-position results are merged serially in index order, so the order of
                    // possibilidades does not depend on how the parallel loop was scheduled.
                    // Columns 0–4 hold routes, far tips, out-of-view, over-connection and conflict
                    // counts, matching the probe text below.
                    for (int k = 0; k < nPos; k++)
                    {
                        dono._rotsGeradas += conexao.cntParB[k, 0]; dono._posAvaliadasB++;
                        if (conexao.cntParB[k, 0] == 0) sSemRotas++;
                        sPontaLonge += conexao.cntParB[k, 1];
                        sForaVista += conexao.cntParB[k, 2];
                        sSobreConexao += conexao.cntParB[k, 3];
                        sConflito += conexao.cntParB[k, 4];
                        PontaDoElemento pp = conexao.accParB[k];
                        pSonda.Rotas += pp.Rotas; pSonda.ComPontaOk += pp.ComPontaOk; pSonda.Vetadas += pp.Vetadas; pSonda.Posicoes += pp.Posicoes; pSonda.PosTodasFora += pp.PosTodasFora;
                        if (conexao.cntParB[k, 7] > 0 && conexao.cntParB[k, 6] == 0) dono._pontaPosSemRamSeVetasse++;
                        // A zero in column 7 means the position produced no usable leader. It is
                        // counted in semPont, probed and contributes nothing to the fan.
                        if (conexao.cntParB[k, 7] == 0)
                        {
                            semPont++;
                            dono.SondaSemRamificacao(conexao.idEl, conexao.posOk[k].u, conexao.posOk[k].v, atual.entry, conexao.posOk[k].nota, conexao.posOk[k].distMm,
                                $"rotas={conexao.cntParB[k, 0]} ponta_longe={conexao.cntParB[k, 1]} fora_vista={conexao.cntParB[k, 2]} sobre_conexao={conexao.cntParB[k, 3]} conflito={conexao.cntParB[k, 4]}");
                            continue;
                        }
                        dono._posComLeader++;
                        if (conexao.cntParB[k, 5] == 0) dono._posResgatadas++;
                        possibilidades.AddRange(conexao.ramsParB[k]);
                        nRams += conexao.cntParB[k, 6];
                    }
                    parte2.tickB += RelogioMotor.Agora() - t1escrita;
                    if (possibilidades.Count > 0 && nRams == 0) dono._pontaElemSemLequeSeVetasse++;
                    // When no position produced any branch, RepescarLeque is tried as a fallback
                    // over the same positions before the connection is given up.
                    if (possibilidades.Count == 0) possibilidades = dono.RepescarLeque(atual.entry, conexao.posOk, conexao.alvosPerto, conexao.ign, conexao.idEl);
                    dono.RegistrarPontaDoElemento(pSonda, possibilidades.Count);
                    if (possibilidades.Count == 0)
                    {
                        semPosicao.Add(atual.entry);
                        LogMotor($"  [MOTOR] conexao {conexao.idEl} SEM ramificacao valida — nao tagueada (fora da vista:{conexao.fPosForaVista} veto:{conexao.fPosVeto} sobre-si:{conexao.fPosSobreProprio} sobre-anotacao:{conexao.fPosSobreAnotacao} sem-leader:{semPont})");
                        dono._vistaSemTag++;
                        dono.AcumularMortalidade(atual.entry, sSemRotas, sForaVista, sSobreConexao, sConflito, conexao.fPosSobreProprio, true);
                        // Death samples are logged only up to MAX_AMOSTRAS_MORTE per view, and the
                        // last one is flagged as such.
                        if (dono._amostrasMorte < MAX_AMOSTRAS_MORTE) { dono._amostrasMorte++; LogMotor($"  [MORTE] conexao {conexao.idEl} | {DiagLeader(sSemRotas, sForaVista, sSobreConexao, sConflito, sPontaLonge)} | {dono.DiagCorpo(atual.entry, conexao.posOk, conexao.alvosPerto, true)}{(dono._amostrasMorte == MAX_AMOSTRAS_MORTE ? "  [ultima amostra [MORTE] desta vista]" : "")}"); }
                    }
                    else
                    {
                        dono.AplicarReguaNoLequeConexao(possibilidades);
                        // With _d466Conexao set, the fan is stored before the note ceiling and
                        // size cap are applied.
                        if (dono._d466Conexao) dono._lequePreCorteD466[conexao.idEl] = possibilidades;
                        var notasLeque = new List<double>();
                        // The ceiling tetoNotaB comes from the distinct ruler-adjusted notes, as
                        // in the position cuts above.
                        for (int i = 0; i < possibilidades.Count; i++) { double nr = NotaComRegua(possibilidades[i]); if (!notasLeque.Contains(nr)) notasLeque.Add(nr); }
                        notasLeque.Sort();
                        conexao.tetoNotaB = Math.Ceiling(QuartilDeCorte(notasLeque));
                        var comLead = OrdenarUniversoConexao(possibilidades);
                        // conjuntoFinal is a filter of the already ordered comLead, so it keeps
                        // that order and its first entry is the best-ranked survivor.
                        var conjuntoFinal = comLead.FindAll(conexao.DentroTetoNotaRegua);
                        // The cap applies only when LEQUE_AMPLO_MAX is positive. With a cap of 50
                        // and 80 entries, 30 are added to _lequeCortadoTotal. Both lists keep
                        // their first 50, their top-ranked part.
                        if (dono.LEQUE_AMPLO_MAX > 0 && comLead.Count > dono.LEQUE_AMPLO_MAX)
                        {
                            dono._lequesCortados++;
                            dono._lequeCortadoTotal += comLead.Count - dono.LEQUE_AMPLO_MAX;
                            comLead = comLead.GetRange(0, dono.LEQUE_AMPLO_MAX);
                            if (conjuntoFinal.Count > dono.LEQUE_AMPLO_MAX) conjuntoFinal = conjuntoFinal.GetRange(0, dono.LEQUE_AMPLO_MAX);
                        }
                        dono._lequeMotor[conexao.idEl] = conjuntoFinal;
                        dono.SondaLeque(conexao.idEl, conjuntoFinal, atual.entry, conexao.ign);
                        dono.SondaGravar();
                        LogMotor($"  [FUNIL] conexao {conexao.idEl} | geradas {pool.Count} -> fora-vista {conexao.fPosForaVista}, veto {conexao.fPosVeto}, sobre-si {conexao.fPosSobreProprio}, sobre-anotacao {conexao.fPosSobreAnotacao} | pos avaliadas {conexao.posOk.Count} | sem-ramificacao {semPont} | leque {possibilidades.Count} -> corte nota<={conexao.tetoNotaB:F0} -> {conjuntoFinal.Count}");
                        dono.AcumularMortalidade(atual.entry, sSemRotas, sForaVista, sSobreConexao, sConflito, conexao.fPosSobreProprio, false);
                        if (dono._amostrasVive < MAX_AMOSTRAS_VIVE) { dono._amostrasVive++; LogMotor($"  [VIVE] conexao {conexao.idEl} | {DiagLeader(sSemRotas, sForaVista, sSobreConexao, sConflito, sPontaLonge)} | {dono.DiagCorpo(atual.entry, conexao.posOk, conexao.alvosPerto, false)}"); }
                        // Logs at most LEQUE_TOP_LOG entries of the final fan, plus a note
                        // breakdown of the first one when its note is above zero.
                        if (conjuntoFinal.Count > 0 && dono.LEQUE_TOP_LOG > 0)
                        {
                            var tops = new StringBuilder();
                            int n = Math.Min(dono.LEQUE_TOP_LOG, conjuntoFinal.Count);
                            for (int i = 0; i < n; i++) { var r = conjuntoFinal[i]; if (i > 0) tops.Append("  "); tops.AppendFormat("#{0}({1}) nota={2} fx={3} leader={4:F1}mm dist={5:F1}mm dens={6:F3}{7}", i + 1, r.dir ?? "?", r.nota, FaixaLeader(r.leaderMm), r.leaderMm, r.distMm, r.densidade, r.foraCrop == 1 ? " FORA-CROP" : ""); }
                            LogMotor($"  [LEQUE] conexao {conexao.idEl} | {n} de {conjuntoFinal.Count} | {tops}");
                            if (conjuntoFinal[0].nota > 0) LogMotor($"  [NOTA] conexao {conexao.idEl} | {dono.TextoDaNota(conjuntoFinal[0], atual.entry, conexao.ign)}");
                        }
                        // The first entry of the final set becomes the placement, and its
                        // position, note, side, leader direction, touch point and cota point are
                        // written onto the entry.
                        var pickEspac = conjuntoFinal[0];
                        atual.entry.UTag = pickEspac.u; atual.entry.VTag = pickEspac.v; atual.entry.Conflitos = pickEspac.nota;
                        // The side is "ESQ" only when the tag lies strictly left of the element;
                        // equal u gives "DIR".
                        atual.entry.Lado = pickEspac.u < atual.entry.UEl ? "ESQ" : "DIR";
                        atual.entry.LeaderVertical = pickEspac.rot.leaderVertical;
                        atual.entry.UToque = pickEspac.rot.uToque; atual.entry.VToque = pickEspac.rot.vToque;
                        atual.entry.UCot = pickEspac.rot.cotU; atual.entry.VCot = pickEspac.rot.cotV;
                        // IndexOf gives -1 when the pick is not in comLead, for example after the
                        // cap truncates it; idxInicial is then clamped to 0.
                        int idxIni = comLead.IndexOf(pickEspac);
                        resultado.posicionadas.Add(new ConexaoPosicionada { entry = atual.entry, uTag = pickEspac.u, vTag = pickEspac.v, rot = pickEspac.rot, nota = pickEspac.nota, leaderMm = pickEspac.leaderMm, distMm = pickEspac.distMm, densidade = pickEspac.densidade, leque = conjuntoFinal, lequeAmplo = comLead, idxInicial = idxIni < 0 ? 0 : idxIni });
                        tagsPosicionadas.Add((pickEspac.u, pickEspac.v, atual.entry));
                    }
                }
                // With _d466Conexao set and no completion already pending, phase 3 is stored on
                // dono as a delegate and this method returns without running it. Otherwise,
                // ConcluirFase3 runs here at once.
                if (dono._d466Conexao && dono._parte2Conexao == null)
                {
                    dono._parte2Conexao = parte2.ConcluirFase3;
                    return;
                }
                parte2.ConcluirFase3();
            }
        }
    }
}
