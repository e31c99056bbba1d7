using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DetalharTubos
{
    public partial class Detalhamento
    {
        private int[] BuscarMelhorCombinacaoTubo(List<int> comp,
            List<EscolhaTuboNego> cols, bool[][] viva, int[] win,
            Func<int, int, int, int, bool> aresta,
            bool exigirLivre, int orcamento,
            int[] seed, RelogioMotor swCluster, int msTeto,
            out bool livre, out int violacoes, out bool estourou,
            /* LEQUE-Q81 */ int rankMax = int.MaxValue,
            /* LEQUE-Q82 */ int novo = -1,
            int membroNovo = -1, // D-050: o membro novo, posto 1o na ordem
            bool logar = true, // D-126: false = nao loga o estouro da busca
            EstatisticaBuscaNegoTubo estat = null, // D-122: onde cravar as contas desta chamada (o total e a SOMA, nao a ultima rodada)
            SondaClusterNego sonda = null) // D-231: telemetria de ACHADO por cluster (so mede, nao muda o algoritmo)
        {
            int k = comp.Count;
            // D-274: o aborto da SECAO da tarefa cruza a busca
            var abortoBusca = _tsCtxNegoTubo?.Secao;

            // Ordem: escassos primeiro (fail-first). Desempate pelo id.
            int[] order;
            List<int>[] porMembroCand = null; // D-050
            // Incremental mode: the new member is pinned to rank novo. Members indexed below it
            // may only use ranks below novo, and members above it may use ranks up to and
            // including novo. With novo = 2, a lower member tries 0,1 and a higher one tries
            // 0,1,2. Candidates that conflict with the pinned choice are dropped up front.
            if (membroNovo >= 0 && novo >= 0)
            {
                porMembroCand = new List<int>[k];
                for (int i = 0; i < k; i++)
                {
                    var L = new List<int>();
                    if (i == membroNovo)
                    {
                        if (novo < win[i] && viva[i][novo]) L.Add(novo);
                    }
                    else
                        for (int j = 0, lim = i < membroNovo ? novo : novo + 1;
                             j < win[i] && j < lim && j < rankMax; j++)
                            if (viva[i][j] && !aresta(membroNovo, novo, i, j)) L.Add(j);
                    // If any member has no compatible candidate, the call gives up before
                    // searching. It returns null with violacoes = int.MaxValue and estourou =
                    // false, and still counts the call as empty.
                    if (L.Count == 0) { estourou = false; livre = false; violacoes = int.MaxValue; if (estat != null) { estat.Chamadas++; estat.Vazias++; estat.UltimaPorTempo = false; estat.UltimaPorT4 = false; } return null; }
                    porMembroCand[i] = L;
                }
                var resto = Enumerable.Range(0, k).Where(m => m != membroNovo)
                             .OrderBy(m => porMembroCand[m].Count).ThenBy(m => cols[comp[m]].id);
                // The pinned member always goes first, so every other member is already filtered
                // against it. The rest are ordered fail-first by candidate count, with ties broken
                // by id.
                order = new[] { membroNovo }.Concat(resto).ToArray();
            }
            else
            {
                order = Enumerable.Range(0, k)
                             .OrderBy(m => viva[m].Count(x => x))
                             .ThenBy(m => cols[comp[m]].id).ToArray();
            }

            // Pré-computa os candidatos de cada membro na ordem de busca
            // (rank da janela -> rank vivo). Por membro: min nota/dist/penal/faixa dos vivos.
            var cand = new int[k][];
            var bestN = new int[k];
            var bestD = new double[k];
            var minF = new int[k];
            var minP = new int[k];
            for (int t = 0; t < k; t++)
            {
                int m = order[t];
                var L = new List<int>();
                var bn = int.MaxValue;
                var bp = int.MaxValue;
                var bf = int.MaxValue;
                // D-010 v3: minimo LEXICOGRAFICO entre os vivos - nota, depois penalidade, depois faixa;
                // a distancia so desempata.
                double bd = double.MaxValue;
                int rank = Math.Min(win[m], rankMax);
                var leque = cols[comp[m]].leque;
                var candidatosDoMembro = porMembroCand == null ? Enumerable.Range(0, rank) : (IEnumerable<int>)porMembroCand[m];
                foreach (int r in candidatosDoMembro)
                {
                    if (!viva[m][r]) continue;
                    L.Add(r);
                    var po = leque[r];
                    int nn = NotaComReguaTubo(po), pp = PenalPrefNegoTubo(po), ff = FaixaLeaderTubo(po.leaderMm); double dd = po.distMm;
                    if (!NEGO_LIMITE_LEX_TUBO) // rollback D-010 v3: cada dimensao no seu MINIMO, independente
                    {
                        if (nn < bn) bn = nn;
                        if (pp < bp) bp = pp;
                        if (ff < bf) bf = ff;
                        if (dd < bd) bd = dd;
                        continue;
                    }
                    // In lexicographic mode bn, bp, bf and bd are replaced together, so all four
                    // come from the same candidate: the one with the lowest nota, then penalty,
                    // then faixa, then distance. They are not independent minimums. With the flag
                    // off (line 93), each dimension keeps its own minimum.
                    if (nn < bn || (nn == bn && (pp < bp || (pp == bp && (ff < bf || (ff == bf && dd < bd)))))) { bn = nn; bp = pp; bf = ff; bd = dd; }
                }
                cand[t] = L.ToArray();
                bestN[t] = L.Count > 0 ? bn : 0;
                bestD[t] = L.Count > 0 ? bd : 0;
                minF[m] = L.Count > 0 ? bf : 0;
                minP[m] = L.Count > 0 ? bp : 0;
            }
            // Suffix arrays give an optimistic cost for the members still unassigned after
            // position t. Example: bestN = [3,1,4] gives sufNota = [8,5,4,0]. Index k stays 0 so
            // the last member adds nothing. bestN/bestD are indexed by search position, while
            // minF/minP are indexed by member, which is why order[t] is used here.
            var sufNota = new int[k + 1];
            var sufDist = new double[k + 1];
            var sufMaxFaixa = new int[k + 1];
            var sufSomaFaixa = new int[k + 1];
            var sufPenal = new int[k + 1];
            for (int t = k - 1; t >= 0; t--)
            {
                sufNota[t] = sufNota[t + 1] + bestN[t];
                sufDist[t] = sufDist[t + 1] + bestD[t];
                sufMaxFaixa[t] = Math.Max(sufMaxFaixa[t + 1], minF[order[t]]);
                sufSomaFaixa[t] = sufSomaFaixa[t + 1] + minF[order[t]];
                sufPenal[t] = sufPenal[t + 1] + minP[order[t]];
            }

            var assign = new int[k];
            int[] melhor = null;
            int melhorViol = int.MaxValue, melhorNota = int.MaxValue, melhorPenal = int.MaxValue, melhorMaxFx = int.MaxValue, melhorSomaFx = int.MaxValue;
            double melhorDist = double.MaxValue;
            long nos = 0; bool blew = false, blewTempo = false;
            long chkRelogioNego = 0;
            long combCompletas = 0, podaConflito = 0, podaCusto = 0, podaBeco = 0;
            bool sementeValidaT4 = false; // D-123
            // Semente da rodada: a combinacao gulosa da rodada anterior, se ainda cabe
            // nas janelas atuais (rapida - confirma ou rejeita sem descer a arvore).
            if (seed != null)
            {
                int san = 0, maxFx = 0, somaFx = 0, penal = 0; double s = 0;
                bool ok = true;
                for (int t = 0; t < k && ok; t++)
                {
                    int r = seed[order[t]];
                    if (r < 0 || r >= win[order[t]] || !viva[order[t]][r]) { ok = false; break; }
                    var p = cols[comp[order[t]]].leque[r];
                    san += NotaComReguaTubo(p); s += p.distMm; penal += PenalPrefNegoTubo(p);
                    int ff = FaixaLeaderTubo(p.leaderMm);
                    if (ff > maxFx) maxFx = ff;
                    somaFx += ff;
                }
                if (ok)
                {
                    melhorViol = 0; melhorNota = san; melhorDist = s; melhorPenal = penal; melhorMaxFx = maxFx; melhorSomaFx = somaFx;
                    melhor = new int[k];
                    for (int t = 0; t < k; t++) melhor[t] = seed[order[t]];
                    sonda?.MelhoriaFallback("guloso", swCluster?.ElapsedMilliseconds ?? 0, nos, melhorViol, CustoT0Tubo(san, penal, maxFx, somaFx, s)); // D-231: o guloso é o candidato de fallback do casamento
                    sementeValidaT4 = true; // D-123
                }
            }
            // D-123: orcamento efetivo da sub-busca, descontados os nos ja usados na medida
            var paradaT4 = estat?.T4;
            long nosAntesT4 = estat?.Nos ?? 0L;
            // When a T4 stop exists, the node budget is reduced by the nodes already spent by
            // earlier calls on the same estat.
            long orcEf = paradaT4 != null ? paradaT4.OrcamentoDaSubBusca(orcamento, nosAntesT4, sementeValidaT4) : orcamento;
            bool blewT4 = false;
            int tickFino = Environment.TickCount;
            void dfs(int t, int viol, int nota, int penal, int maxFx, int somaFx, double dist)
            {
                if (blew) return;
                // Cancellation and the progress pulse run every 4096 nodes. The stopwatch and
                // section-abort check runs every 65536.
                if ((nos & 4095) == 0)
                {
                    CancelamentoRapido.AbortarSeCancelado();
                    EfeitoTentativas.Pulso(); // D-163: barra do efeito andando DURANTE a busca
                }
                if (RelogioMotor.EstourouFino(nos, ref tickFino, swCluster, msTeto)) // D-245: piso de tempo independente da cadencia do relogio
                {
                    blew = true; blewTempo = true; return;
                }
                if ((nos & 65535) == 0)
                    if ((swCluster != null && swCluster.ElapsedMilliseconds > msTeto) || (abortoBusca != null && abortoBusca.Aborto)) { blew = true; blewTempo = true; return; }
                swCluster?.Passo();
                // D-123 (a): so consulta a parada T4 ao cruzar o orcamento efetivo
                if (++nos > orcEf)
                {
                    // Hard ceiling: the search never visits more than orcamento nodes, whatever T4
                    // decides.
                    if (nos > orcamento) { blew = true; return; } // D-063 - teto total, nunca ultrapassa
                    orcEf = orcamento;
                    if (paradaT4.CruzarNaBusca(nosAntesT4 + nos, (swCluster?.ElapsedMilliseconds ?? 0L), ParadaRendimentoNego.PorMembro(melhor, order)))
                        { blew = true; blewT4 = true; return; }
                }
                if (t == k)
                {
                    combCompletas++;
                    if (CmpCustoNegoTubo(viol, nota, penal, maxFx, somaFx, dist, melhorViol, melhorNota, melhorPenal, melhorMaxFx, melhorSomaFx, melhorDist) < 0) // D-231: viol -> nota -> pref -> maxFx -> somaFx -> dist
                    {
                        melhorViol = viol; melhorNota = nota; melhorPenal = penal; melhorMaxFx = maxFx; melhorSomaFx = somaFx; melhorDist = dist;
                        // assign is reused across branches, so the best combination must be
                        // copied.
                        melhor = (int[])assign.Clone();
                        sonda?.MelhoriaFallback("busca", swCluster?.ElapsedMilliseconds ?? 0, nos, viol, CustoT0Tubo(nota, penal, maxFx, somaFx, dist)); // D-231: a busca melhorou o casamento
                        // A real improvement lets T4 move the effective budget. The result is
                        // never allowed to exceed orcamento, because of line 180.
                        orcEf = paradaT4?.MelhoriaNaBusca(nosAntesT4 + nos, orcamento, nosAntesT4, orcEf, sementeValidaT4) ?? orcEf; // D-123 (b): melhoria REAL da medida
                    }
                    return;
                }
                var leque = cols[comp[order[t]]].leque;
                foreach (int ri in cand[t])
                {
                    if ((++chkRelogioNego & 4095) == 0) // D-231: relogio conferido a cada 4096 candidatos
                        if ((swCluster != null && swCluster.ElapsedMilliseconds > msTeto) || (abortoBusca != null && abortoBusca.Aborto)) { blew = true; blewTempo = true; return; }
                    var cp = leque[ri];
                    int ff = FaixaLeaderTubo(cp.leaderMm);
                    // try-then-break (D-050): poda de CUSTO - nota/penalidade/faixa/dist so crescem ao fechar os tubos;
                    // na busca LIVRE, quando ja perde em nota, pref ou faixa maxima, QUEBRA; senao so pula o candidato
                    int cNota = nota + NotaComReguaTubo(cp) + sufNota[t + 1];
                    int cPenal = penal + PenalPrefNegoTubo(cp) + sufPenal[t + 1];
                    int cMaxFx = Math.Max(Math.Max(maxFx, ff), sufMaxFaixa[t + 1]);
                    int cSomaFx = somaFx + ff + sufSomaFaixa[t + 1];
                    double cDist = dist + cp.distMm + sufDist[t + 1];
                    // The bound adds this candidate to the suffix minimums of the remaining
                    // members. If even that cannot beat the best found so far, the candidate is
                    // skipped. In free search it breaks out of the loop entirely, but only when
                    // nota, penalty or max faixa is strictly worse. Members with iaOrdem == 2 only
                    // ever skip.
                    if (melhor != null && (exigirLivre || viol == melhorViol))
                        if (CmpCustoNegoTubo(viol, cNota, cPenal, cMaxFx, cSomaFx, cDist, melhorViol, melhorNota, melhorPenal, melhorMaxFx, melhorSomaFx, melhorDist) >= 0)
                            { podaCusto++; if (!(exigirLivre && (cNota > melhorNota || (cNota == melhorNota && (cPenal > melhorPenal || (cPenal == melhorPenal && cMaxFx > melhorMaxFx))))) || cols[comp[order[t]]].iaOrdem == 2) continue; break; } // WS2 (D-220): com iaOrdem == 2 nunca quebra, so pula
                    int nViol = viol;
                    bool newConf = false;
                    // In free search, any conflict with an earlier assignment rejects the
                    // candidate. Otherwise conflicts are counted, and the branch is cut once it
                    // exceeds the best violation count. Until a best exists, melhorViol is
                    // int.MaxValue, so nothing is cut here.
                    for (int j = 0; j < t && !newConf; j++)
                        if (aresta(order[j], assign[j], order[t], ri))
                        {
                            if (exigirLivre) { newConf = true; break; }
                            if (++nViol > melhorViol) { newConf = true; break; }
                        }
                    if (newConf) { podaConflito++; continue; }
                    assign[t] = ri;
                    // Poda de beco-sem-saida: algum membro restante ja nao tem candidato sem conflito.
                    if (exigirLivre)
                    {
                        bool deadEnd = false;
                        for (int u = t + 1; u < k && !deadEnd; u++)
                        {
                            bool ok = false;
                            foreach (int rc in cand[u])
                            {
                                if ((++chkRelogioNego & 4095) == 0)
                                    if ((swCluster != null && swCluster.ElapsedMilliseconds > msTeto) || (abortoBusca != null && abortoBusca.Aborto)) { blew = true; blewTempo = true; return; }
                                bool nf = true;
                                for (int j = 0; j <= t && nf; j++) if (aresta(order[j], assign[j], order[u], rc)) nf = false;
                                if (nf) { ok = true; break; }
                            }
                            if (!ok) deadEnd = true;
                        }
                        if (deadEnd) { podaBeco++; continue; }
                    }
                    dfs(t + 1, nViol, nota + NotaComReguaTubo(cp), penal + PenalPrefNegoTubo(cp), Math.Max(maxFx, ff), somaFx + ff, dist + cp.distMm);
                    if (blew) return;
                }
            }
            dfs(0, 0, 0, 0, 0, 0, 0.0);

            // Complete combinations go to the task context when there is one, and to the shared
            // counter otherwise.
            if (combCompletas > 0) { var ctxC = _tsCtxNegoTubo; if (ctxC != null) ctxC.Combinacoes += combCompletas; else SomarCombinacoesNegoTubo(combCompletas); }
            // Counters accumulate across calls on the same estat. Only the UltimaPor* flags
            // describe this call alone.
            if (estat != null) { estat.Chamadas++; estat.Nos += nos; estat.Completas += combCompletas; estat.PodaConflito += podaConflito; estat.PodaCusto += podaCusto; estat.PodaBeco += podaBeco; estat.UltimaPorTempo = blew && blewTempo; estat.UltimaPorT4 = blew && blewT4; if (blew) estat.Truncadas++; } // D-122
            if (blew && logar) LogNegoTubo(string.Format("  [NEGOCIA-TUBO] busca {0} encerrada: {1} apos {2:N0} no(s), {3:N0} combinacao(oes) completa(s) - {4}", exigirLivre ? "LIVRE" : "menos-violacoes", blewTempo ? ("TETO DE TEMPO (" + msTeto + " ms)") : (blewT4 ? "PARADA POR RENDIMENTO (T4, nego_parada_modo=ligado)" : ("ORCAMENTO DE NOS (" + orcamento.ToString("N0") + ")")), nos, combCompletas, melhor == null ? "NENHUMA combinacao completa (ausencia NAO provada)" : "segue a MELHOR achada ate aqui (pode nao ser a otima)"));

            estourou = blew;
            livre = melhor != null && melhorViol == 0;
            violacoes = melhor == null ? int.MaxValue : melhorViol;
            // A truncated search may still return its best combination. Null means no complete
            // combination was reached, not that none exists.
            if (melhor == null) return null;
            var resposta = new int[k];
            // Maps search positions back to member indexes, so the caller gets one rank per comp
            // entry.
            for (int t = 0; t < k; t++) resposta[order[t]] = melhor[t];
            return resposta;
        }
        private bool NegociacaoTuboLigadaNaVista()
        {
            // Plan views and the off-plan setting both feed the decision.
            return NegociaTuboNaVistaD382(NEGOCIACAO_TUBO, MOTOR_NOVO_TUBO, _view is ViewPlan, NegociaForaDePlantaD382());
        }

        /// <summary>
        /// Planeja a tag de cada tubo que entra na vista, negocia as posicoes e devolve
        /// quantos tubos eram passiveis de tag.
        /// </summary>
        private int PlanejarENegociarTubos(List<Element> paraTagear, List<Plano> entries)
        {
            // With the fan in the vaga, the whole planning goes through the other path and this
            // method's queue is not used.
            if (LequeNaVagaLigadoTubo()) { _lequeNaVagaLancado = true; return PlanejarENegociarTubosNaVaga(paraTagear, entries); } // A4-B (D-315): com o leque na vaga, o planejamento vai por outro trilho
            var fila = new List<ItemFilaTubo>();
            int passiveis = 0;
            AbrirPulsoTubo(); // D-163: efeito andando DURANTE o planejamento, nao so ao fim
            RegistrarRepresentantesDaMedidaTubo(paraTagear); // D-268
            long t0Perf = Stopwatch.GetTimestamp();
            _perfTotalTubo = _perfSentidoTubo = _perfInclTubo = _perfModelosTubo = _perfDiagTubo = 0; _perfNTubo = 0;
            long _fl0 = _fluxoTicks; _perfFluxo0Tubo = _fl0;
            for (int _i = 0; _i < paraTagear.Count; _i++)
            {
                var p = paraTagear[_i];
                _prog.Posicionar(_i, paraTagear.Count);
                // D-227: cancelamento rapido a cada tubo
                Artemis.BackEnd.Detalhamento.CancelamentoRapido.AbortarSeCancelado();
                // D-163: a barra do efeito ANDA a CADA tubo planejado - a revisao mostrou que as etapas
                // pesadas (colagem de tags, planejamento) rodavam com a barra parada no comeco
                Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso();
                // In plan views only horizontal pipes count. Other views use the D-245 entry test.
                if ((_view is ViewPlan) ? !TuboEhHorizontal(p) : !TuboEntraNaVistaD245(p)) continue; // D-245: na elevacao entram TODOS (top-down + vertical)
                passiveis++;
                var _escAntes = _escolhasNegoTubo.Count; var _escFail = _lequeFalhas;
                _textoNaoCoubeTubo = false; _geoFlechaTubo = null;
                long _t0 = Stopwatch.GetTimestamp();
                var st = PlanejarTag(p);
                _perfTotalTubo += Stopwatch.GetTimestamp() - _t0; _perfNTubo++;
                // A choice is attached only if PlanejarTag added one and recorded no new fan
                // failure. Otherwise Esc stays null and the pipe does not enter negotiation.
                var esc = (_escolhasNegoTubo.Count > _escAntes && _lequeFalhas == _escFail) ? _escolhasNegoTubo[_escolhasNegoTubo.Count - 1] : null;
                long _t1 = Stopwatch.GetTimestamp();
                if (st == null) DiagnosticarTuboSemPosicao(p);
                _perfDiagTubo += Stopwatch.GetTimestamp() - _t1;
                // Mantém o item mesmo sem posicao.
                // D-011: a flecha so vai junto quando o texto nao coube.
                fila.Add(new ItemFilaTubo { Pipe = p, Start = st, Esc = esc, Flecha = (_textoNaoCoubeTubo ? _geoFlechaTubo : null) });
            }
            LogPerfTubo(t0Perf);
            if (!_vooTuboAgora) { AbrirEfeitoConcorrenteTubo(fila); /* D-051 - efeito na ponta do planejamento */ }
            // negociar e fechar
            NegociarEFecharTubos(fila, entries);
            // With VOO the negotiation may still be running. Arrow-candidate harvesting is chained
            // after the deferred rest instead of running now.
            if (_vooTarefaTubo != null)
            {
                // Com VOO, o resto da tarefa colhe candidatos de flecha depois da negociação.
                var restoAntigo = _vooRestoTubo; _vooRestoTubo = () => { restoAntigo(); ColherCandidatosFlechaTubo(fila); };
                return passiveis;
            }
            // travessia síncrona segue inline.
            ColherCandidatosFlechaTubo(fila);
            return passiveis;
        }

        private void LogPerfTubo(long t0)
        {
            // Profiling failures are swallowed so logging can never interrupt planning.
            try
            {
                double tinv = PRIORIDADE_ESCOLHA_PONTO_TUBO / Stopwatch.Frequency; // ticks -> ms
                double loopMs = (Stopwatch.GetTimestamp() - t0) * tinv;
                double totMs = _perfTotalTubo * tinv, sentMs = _perfSentidoTubo * tinv, inclMs = _perfInclTubo * tinv,
                       modMs = _perfModelosTubo * tinv; double difMs = _perfDiagTubo * tinv; double fluxMs = (_fluxoTicks - _perfFluxo0Tubo) * tinv; // D-243: fatia da rede de fluxo dentro do sentido (detalhe - nao entra na conta de nenhum compartimento)
                LogTubo(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "  [TUBO-PERFIL] {0} tubo(s) | laco {1:F0} ms | PlanejarTag {2:F0} ms = sentido {3:F0} (dos quais rede de fluxo {9:F0}) + inclinacao {4:F0} + modelos/condicoes {5:F0} + leque/resto {6:F0} | diagnostico sem posicao {7:F0} | fora do PlanejarTag {8:F0} ms",
                    _perfNTubo, loopMs, totMs, sentMs, inclMs, modMs, totMs - sentMs - inclMs - modMs, difMs, loopMs - totMs - difMs, fluxMs));
                LogTubo(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "  [TUBO-PERFIL] rede de fluxo: leitura dos elementos {0:F0} ms ({1} lido(s) do Revit, {2} da receita guardada) | busca em volta das pontas livres {3:F0} ms ({4} busca(s); inclui a leitura dos achados) | resolver (puro) {5:F0} ms",
                    _perfRegTicksTubo * tinv, _perfRegLidosTubo, _perfRegReusoTubo, _perfBuscaTicksTubo * tinv, _perfBuscasTubo, _perfResolverTicksTubo * tinv)
                    + string.Format(System.Globalization.CultureInfo.InvariantCulture, " | grade do documento {0:F0} ms ({1} elemento(s))", _perfGradeTicksTubo * tinv, _perfGradeElemsTubo) // D-210: capas 1+3 da grade
                    + PerfilRedeInteiraD173());
            }
            catch { }
        }

        private void NegociarEFecharTubos(List<ItemFilaTubo> fila, List<Plano> entries)
        {
            _filaNegoTubo = fila;
            _entriesNegoTubo = entries;
            _negociouTubo = false;
            var cols = new List<EscolhaTuboNego>();
            _colsNegoTubo = cols;
            int semTag = 0;
            foreach (var it in fila)
            {
                // Pipes with no position are only counted. Pipes whose choice has idx below 0 stay
                // out of the negotiation columns.
                if (it.Start == null) { semTag++; continue; }
                if (it.Esc?.idx >= 0) cols.Add(it.Esc);
            }

            bool negociou = false;
            if (_soNucleoNaVagaTubo)
            {
                NegociarENormalizarTubos();
                // In the vaga core, consolidation is stored for later and not run here.
                _restoDaVagaTubo = () => ConsolidarENormalizarTubos(fila, entries, cols, semTag, negociou);
                return;
            }
            if (_vooTuboAgora)
            {
                // In flight, normalization runs as a launched stage and consolidation waits in
                // _vooRestoTubo.
                _vooTarefaTubo = Artemis.BackEnd.Detalhamento.EtapasEmVoo.Lancar(NegociarENormalizarTubos);
                _vooRestoTubo = () => ConsolidarENormalizarTubos(fila, entries, cols, semTag, negociou);
            }
            else
            {
                NegociarENormalizarTubos();
                ConsolidarENormalizarTubos(fila, entries, cols, semTag, negociou);
            }
        }
        private void LogPoliticaNegociacaoTubo(int n)
        {
            LogTubo(string.Format("  [NEGOCIA-TUBO] politica: {0} | tetos: {1} ms/cluster (+{2} por tag acima de 4, abs {3}), {4} | orcamento {5:N0} nos, {6:N0} pares testados, memo ate {7:N0} celulas | {8} rodada(s) no maximo | {9} tubo(s) | ancora do leader '{10}' (HIPOTESE ate o Revit)",
                !NEGO_INCREMENTAL_TUBO ? string.Format("ESCADA de janelas (cfg tubo_negociacao_incremental=false) - janela {0} (+{1} apos a 1a livre)", NEGO_JANELA_TUBO, NEGO_PASSO_POS_LIVRE_TUBO) :
                string.Format("INCREMENTAL passo 1 (D-080), alvo de {0} em {0}, +{1} uma unica vez apos a 1a livre (D-081), memo/mortos herdados {2} (D-087), semente herdada {3} (D-086)", NEGO_JANELA_TUBO, NEGO_EXTENSAO_POS_LIVRE_TUBO, NEGO_HERANCA_TUBO ? "LIGADOS" : "DESLIGADOS", NEGO_SEMENTE_HERDADA_TUBO ? "LIGADA" : "DESLIGADA"),
                NEGO_MS_CLUSTER_TUBO, NEGO_MS_POR_TAG_TUBO, NEGO_MS_TETO_ABS_TUBO, NEGO_MS_VISTA_TUBO > 0 ? (NEGO_MS_VISTA_TUBO + " ms/VISTA") : "SEM teto de vista", // D-194: teto de vista visivel no log
                NEGO_ORCAMENTO_TUBO, NEGO_ORC_PARES_TUBO, NEGO_MEMO_MAX_TUBO, NEGO_TETO_RODADAS_TUBO, n, TUBO_LEADER_ANCORA == "meio" ? "meio" : "pe_perpendicular"));
        }
    }
}
