/*
 * Negotiates pipe tag positions: a cluster resolved speculatively by a parallel task is either
 * adopted or redone serially, and adopted results are merged into the view's shared negotiation
 * state. ResolverOuUsarEspeculadoTubo asks ConferirEspeculadoTubo for a reason to reject the
 * result; when there is none, JuntarEspeculadoTubo replays the task's log, counters, memo cells
 * and dead entries into _herancaNegoTubo. For continuous mode, each session of the pass is planned
 * by its own Detalhamento instance, and its pending computation is finished later through
 * EtapasEmVoo callbacks. Once the sessions are planned, a joint negotiation over the choices of
 * every pass is prepared, computed and applied. That joint result is kept only when it lowers the
 * clash count, and then every pass's plans are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.BackEnd;
using Artemis.BackEnd.Detalhamento;

namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Returns the move count for the cluster. With no speculative result for raizComp it
        /// resolves serially. With one, it logs the deferred release line and records the ruler
        /// telemetry, then checks the result. If the check gives a reason, the cluster is redone
        /// serially; otherwise the result is merged and its member indices, pair count and flags
        /// become this call's outputs.
        /// </summary>
        private int ResolverOuUsarEspeculadoTubo(List<EscolhaTuboNego> cols, List<int> comp,
            int[] idx, ref long paresTestados, long restaVista, out bool terminal, out bool esgotado,
            int raizComp, Dictionary<int, EspeculadoNegoTubo> espec, FotoRodadaTubo foto,
            bool[] congelado)
        {
            // Any missing piece (no speculation map, no snapshot, no entry for this root, or a
            // null entry) falls back to the plain serial resolver, with the same in/out
            // parameters.
            if (espec == null || foto == null || !espec.TryGetValue(raizComp, out EspeculadoNegoTubo r) || r == null)
                return ResolverClusterIncrementalTubo(cols, comp, idx, ref paresTestados, restaVista, out terminal, out esgotado);
            // T5 (D-263): a negociação que rodou em paralelo rodou em SILÊNCIO. A
            // linha de solturas entra no LOG LEGADO antes do bloco dela.
            if (r.LinhaSolturaT5 != null)
            {
                LogTubo(r.LinhaSolturaT5);
                // Cleared after logging so the same result never writes its release line twice if
                // it is looked up again.
                r.LinhaSolturaT5 = null;
            }
            // T2 (D-317): a tarefa grava os resultados da régua e são eles que
            // contam pra telemetria da rodada do serial.
            ReguaGuardadaTubo rg = r.Regua;
            // Telemetry is recorded before the check, so a cluster that ends up redone serially
            // still contributes its ruler values.
            if (rg != null && rg.Valida)
                _telReguaTubo.Grupo(rg.K, rg.Limite, rg.Degrau, rg.PorTukey, rg.Pagaram,
                    rg.NotaMax, rg.Dim);
            string motivo = ConferirEspeculadoTubo(cols, comp, idx, r, foto, congelado);
            if (motivo != null)
            {
                // The reason string from the check goes into the log, and the cluster size k is
                // comp.Count.
                LogTubo($"  [NEGOCIA-TUBO] paralelo (D-143): cluster k={comp.Count} REFEITO em serie - {motivo}");
                // On this path r is never merged: its log, counters and memo cells are discarded,
                // and only the serial run's moves and pairs count.
                return ResolverClusterIncrementalTuboNucleo(cols, comp, idx,
                    ref paresTestados, restaVista, out terminal, out esgotado, true);
            }
            _parUsadosTubo++;
            // Merging happens before the indices are copied; JuntarEspeculadoTubo sets Juntado, so
            // calling it again for the same r does nothing.
            JuntarEspeculadoTubo(r);
            for (int i = 0; i < comp.Count; i++)
                idx[comp[i]] = r.IdxMembros[i];
            // Pairs are added on top of what the caller has already counted, not assigned.
            paresTestados += r.Pares;
            terminal = r.Terminal;
            esgotado = r.Esgotado;
            return r.Movimentos;
        }

        // ---------------------------------------------------------------
        // CONFERIR (D-143): a tarefa resolveu o cluster INTEIRO sem ver as
        // outras tags. Três famílias de divergência fazem o serial testar o
        // mundo que a tarefa não testou, e o cluster é refeito em serie:
        //   1. uma tag congelada depois da foto fica PERTO (na tolerância do
        //      juiz) de uma posição que a tarefa testou;
        //   2. o cluster teve reparo e o paralelo PULOU o reparo;
        //   3. o estado do memo na vez do serial (Solturas do layout vivo,
        //      e Celulas + CelulasNovas contra CelulasMax/2 e CelulasMax) não
        //      prova que o paralelo guardaria e nem buscaria daqui pra frente.
        //
        // SEÇÃO LOCAL: só conta o que a tarefa GUARDOU E O SERIAL CONSULTA
        // depois da foto. Uma congelada nova LONGE de tudo que foi testado
        // não refaz o cluster.
        // ---------------------------------------------------------------
        private string ConferirEspeculadoTubo(List<EscolhaTuboNego> cols, List<int> comp,
            int[] idx, EspeculadoNegoTubo r, FotoRodadaTubo foto, bool[] congelado)
        {
            // With the rig flag set no check runs and every speculative result is adopted.
            if (_rigSemConferenciaTubo)
                return null; // rig de paridade (D-309): instrumento, não o motor
            // A task that threw, or left no context or member indices, cannot be adopted.
            if (r.Erro != null || r.Ctx == null || r.IdxMembros == null)
                return "a tarefa nao terminou";
            // Both the length and the order must match. For example, r.Comp {3,7} against comp
            // {3,8} returns "o conjunto mudou" at the second element.
            if (r.Comp.Length != comp.Count)
                return "o conjunto mudou";
            for (int i = 0; i < comp.Count; i++)
                if (r.Comp[i] != comp[i])
                    return "o conjunto mudou";
            // Conferência LOCAL: a congelada nova só é proibida perto de uma
            // posição que o serial TESTA na vez dessa tag (até a exposta).
            List<PossibilidadeTagTubo> congNovas = null;
            // Newly frozen tags are those frozen now but not in the snapshot. Each is represented
            // by its currently chosen position cols[i].leque[idx[i]].
            if (congelado != null && foto.Congelado != null)
                for (int i = 0; i < congelado.Length; i++)
                    if (congelado[i] && !foto.Congelado[i])
                    {
                        if (congNovas == null) congNovas = new List<PossibilidadeTagTubo>();
                        congNovas.Add(cols[i].leque[idx[i]]);
                    }
            bool consultou = false;
            if (congNovas != null)
            {
                bool perto = false;
                // Exposto[i] bounds how far into member i's fan the task tested. For example,
                // exposto[i] = 2 on a fan of 5 checks positions 0..2; the universe rig flag, a
                // missing array or a short array widen it to the whole fan.
                int[] exposto = r.Ctx.Exposto;
                for (int i = 0; i < comp.Count && !perto; i++)
                {
                    List<PossibilidadeTagTubo> leque = cols[comp[i]].leque;
                    int ate = _rigConferenciaUniversoTubo || exposto == null || i >= exposto.Length
                        ? leque.Count - 1
                        : Math.Min(exposto[i], leque.Count - 1);
                    // Both loops stop as soon as one near pair is found, because one is enough to
                    // refuse the result.
                    for (int p = 0; p <= ate && !perto; p++)
                    {
                        for (int q = 0; q < congNovas.Count; q++)
                        {
                            // The reference test skips a position compared with itself, so a newly
                            // frozen tag never counts as near its own chosen position.
                            if (!ReferenceEquals(leque[p], congNovas[q]) && PertoNoJuizTubo(leque[p], congNovas[q]))
                            {
                                perto = true;
                                break;
                            }
                        }
                    }
                }
                if (perto)
                {
                    _parRefeitoCongeladaTubo++;
                    return "uma tag congelada na rodada depois da foto esta PERTO de uma posicao que ele testou (o serial a testaria)";
                }
                // The repair check runs only when new frozen tags exist, since those are what
                // would make the serial run repair.
                if (r.Ctx.PulouReparoSemFixos && !_rigSemReparoSoSerialTubo)
                {
                    _parRefeitoReparoTubo++;
                    return "o reparo que o serial faria com a congelada nova (a foto nao tinha congelada)";
                }
                // Marks that new frozen tags were seen and all were far; it is counted only if the
                // memo checks below also pass.
                consultou = true;
            }
            // The memo checks run in order and the first failing one is the reason. For example,
            // with CelulasMax 1000, Celulas 600 passes half the ceiling (500); Celulas 400 plus
            // 700 new cells gives 1100, over the ceiling.
            HerancaNegociacaoTubo heranca = _herancaNegoTubo;
            string memo = null;
            if (heranca == null)
                memo = "sem o estado da vista";
            else if (r.Ctx.Recusadas > 0 && (r.Ctx.Secao == null || !r.Ctx.Secao.Unico))
                memo = "a camada da tarefa bateu o teto do memo da vista";
            else if (heranca.Solturas != foto.Solturas)
                memo = "o memo da vista foi solto depois da foto";
            else if (heranca.Celulas > heranca.CelulasMax / 2)
                memo = "o serial soltaria o memo na vez dele (passou da metade do teto)";
            else if (heranca.Celulas + r.Ctx.CelulasNovas > heranca.CelulasMax)
                memo = "o serial bateria o teto do memo na vez dele";
            if (memo != null)
            {
                _parRefeitoMemoTubo++;
                return "memo: " + memo;
            }
            // Counted here, after every check passed, so this counter holds only adopted clusters
            // that had far new frozen tags.
            if (consultou)
                _parCongeladaLongeTubo++;
            return null;
        }

        /// <summary>
        /// Two positions are near when their u/v envelopes, inflated by _jzInflTubo, overlap on
        /// both axes. For example, a.envUMax 10 with infl 0.5 against b.envUMin 10.4 gives 10.5,
        /// not below 10.4, so the u axis is not separated on that side.
        /// </summary>
        private bool PertoNoJuizTubo(PossibilidadeTagTubo a, PossibilidadeTagTubo b)
        {
            // With a rig clash set, every pair counts as near, so any new frozen tag forces a
            // serial redo.
            if (_choqueDoRigTubo != null)
                return true;
            // The warm-up call comes before the inflation field is read.
            AquecerJuizTubo();
            double infl = _jzInflTubo;
            return !(a.envUMax + infl < b.envUMin) && !(a.envUMin - infl > b.envUMax)
                && !(a.envVMax + infl < b.envVMin) && !(a.envVMin - infl > b.envVMax);
        }

        /// <summary>
        /// Folds a speculative result into this instance's state exactly once. Null results,
        /// results already merged and results without a context are ignored.
        /// </summary>
        private void JuntarEspeculadoTubo(EspeculadoNegoTubo r)
        {
            if (r == null || r.Juntado || r.Ctx == null)
                return;
            r.Juntado = true;
            CtxTarefaNegoTubo ctx = r.Ctx;
            // Task log lines are written only now, in merge order, after
            // ResolverMarcasCongeladasTubo has processed each one.
            foreach (string linha in ctx.Log)
                LogTubo(ResolverMarcasCongeladasTubo(linha));
            _chqTestesTubo += ctx.ChqTestes;
            _chqConflitosTubo += ctx.ChqConflitos;
            _chqSoCabecaTubo += ctx.ChqSoCabeca;
            _chqComLeaderTubo += ctx.ChqComLeader;
            _negoAnuladasCruzTubo += ctx.AnuladasCruz;
            _nReparosTubo += ctx.Reparos;
            _nReparoMovsTubo += ctx.ReparoMovs;
            if (ctx.Combinacoes > 0)
                SomarCombinacoesNegoTubo(ctx.Combinacoes);
            // Without inheritance state, only the counters above are merged; sets, memo cells and
            // dead entries from the task are dropped.
            HerancaNegociacaoTubo heranca = _herancaNegoTubo;
            if (heranca == null)
                return;
            heranca.Clusters += ctx.HClusters;
            heranca.SementesTentadas += ctx.HSementesTentadas;
            heranca.SementesAdotadas += ctx.HSementesAdotadas;
            heranca.FusoesSemeadas += ctx.HFusoesSemeadas;
            heranca.Consultas += ctx.HConsultas;
            heranca.Novas += ctx.HNovas;
            heranca.MortosHerdados += ctx.HMortosHerdados;
            heranca.MortosFiltro += ctx.HMortosFiltro;
            if (ctx.Conj != null)
            {
                // The Id is the list's current count, so each id is the set's index in Conjuntos.
                // ConjuntoDe then points every tag of Comp at it, replacing any earlier mapping.
                ConjuntoNegociadoTubo conj = new ConjuntoNegociadoTubo
                {
                    Id = heranca.Conjuntos.Count,
                    Tags = ctx.Conj.Tags,
                    Fronteira = ctx.Conj.Fronteira,
                    Livre = ctx.Conj.Livre
                };
                heranca.Conjuntos.Add(conj);
                foreach (int t in ctx.Conj.Comp)
                    heranca.ConjuntoDe[t] = conj.Id;
            }
            // A key new to the memo stores the task's inner dictionary itself; for an existing
            // key, each task cell overwrites the cell with the same key.
            foreach (KeyValuePair<long, Dictionary<long, byte>> par in ctx.Camada)
            {
                if (!heranca.Memo.TryGetValue(par.Key, out Dictionary<long, byte> existente))
                {
                    heranca.Memo[par.Key] = par.Value;
                }
                else
                {
                    foreach (KeyValuePair<long, byte> cel in par.Value)
                        existente[cel.Key] = cel.Value;
                }
            }
            // Celulas grows by the task's reported new-cell count, which is the figure the
            // memo-ceiling checks compare against.
            heranca.Celulas += ctx.CelulasNovas;
            // Refusals are tallied only for single-section tasks; a result with refusals and no
            // single section is normally rejected by the check before it gets here.
            if (ctx.Secao != null && ctx.Secao.Unico)
                heranca.NaoGuardadas += ctx.Recusadas;
            // Removal runs before the addition, so an entry the task both removed and re-added
            // survives.
            if (ctx.MortosTirados.Count > 0)
                heranca.Mortos.RemoveAll(m => ctx.MortosTirados.Contains(m));
            heranca.Mortos.AddRange(ctx.MortosNovos);
        }

        /// <summary>
        /// Writes one summary line for parallel negotiation, only when incremental negotiation is
        /// on.
        /// </summary>
        private void LogParaleloTubo()
        {
            if (!NEGO_INCREMENTAL_TUBO)
                return;
            // The first matching condition names the state, so, for example, a per-view time
            // ceiling is reported even when the thread count is also below 2.
            string estado = !NEGO_PARALELO_TUBO ? "desligado (cfg tubo_negociacao_paralela=false)"
                : NEGO_MS_VISTA_TUBO > 0 ? "DESLIGADO (teto por vista do Nivel)"
                : NEGO_THREADS_TUBO < 2 ? "DESLIGADO (threads < 2)"
                : !NEGO_HERANCA_TUBO ? "DESLIGADO (heranca desligada)"
                : "LIGADO";
            // The redone total is the sum of the three refusal families counted in the check.
            int refeitos = _parRefeitoCongeladaTubo + _parRefeitoReparoTubo + _parRefeitoMemoTubo;
            // Placeholder {12} sits out of order in the text, and it takes the last argument,
            // _parPuladasMemoTubo.
            string formato = "  [NEGOCIA-TUBO] paralelo (D-143): {0} | {1} rodada(s) com clusters em paralelo, {2} cluster(s) especulado(s), {3} usado(s) ({4} com congelada nova LONGE do que ele testou), {5} refeito(s) em serie (congelada nova PERTO {6}, reparo so do serial {7}, memo {8}); {12} rodada(s) sem secao (memo da vista na metade do teto) | ate {9} thread(s) | {10} ms nas secoes paralelas | memo L1 (D-105): {11} - cfg tubo_negociacao_paralela / _threads / _l1_mb";
            string l1 = NEGO_L1_MB_TUBO > 0
                ? string.Format("{0} MB por cluster, {1} posicao(oes) por tubo", NEGO_L1_MB_TUBO, NEGO_L1_CAP_TUBO)
                : "DESLIGADO (cfg tubo_negociacao_l1_mb=0)";
            LogTubo(string.Format(formato, estado, _parRodadasTubo, _parClustersTubo, _parUsadosTubo,
                    _parCongeladaLongeTubo, refeitos, _parRefeitoCongeladaTubo, _parRefeitoReparoTubo,
                    _parRefeitoMemoTubo, _parThreadsTubo, _parMsTubo, l1, _parPuladasMemoTubo)
                + NegoT5.SufixoParalelo(NEGO_K_UNICO_TUBO, _t5RodadasTubo, _t5SolturasTubo,
                    _t5SerialMemoTubo, _t5SerialSozinhaTubo, _t5SerialSemEfeitoTubo));
        }

        /// <summary>
        /// Takes and clears the three pending fields before waiting, so a repeated call finds no
        /// task and returns at once. GetResult rethrows the task's exception unwrapped; in that
        /// case the rest action and registration are skipped, and the fields stay cleared.
        /// </summary>
        private bool ConcluirSessaoPendenteTubo()
        {
            Task tarefa = _tarefaSessaoPendente;
            Action resto = _restoSessaoPendente;
            List<Plano> entries = _entriesSessaoPendente;
            _tarefaSessaoPendente = null;
            _restoSessaoPendente = null;
            _entriesSessaoPendente = null;
            if (tarefa == null)
                return true;
            tarefa.GetAwaiter().GetResult();
            resto?.Invoke();
            RegistrarPlanejadasTubo(entries);
            return true;
        }

        /// <summary>
        /// Runs only in continuous mode with sessions. It resets the planned-session map, then
        /// starts the chained session walk at index 0.
        /// </summary>
        private void PlanejarSessoesTubo(ExternalCommandData commandData, ElementSet elements)
        {
            ContextoPassadasTubo ctx = _ctxPassadasTubo;
            if (ctx == null || ctx.Sessoes.Count == 0 || !EtapasEmVoo.Continuo)
                return;
            _sessoesPlanejadasTubo = new Dictionary<SessaoDaPassadaTubo, Detalhamento>();
            PassoSessoesTubo(commandData, elements, 0);
        }

        /// <summary>
        /// Plans every session inside one visit: each session's computation is deferred under vid.
        /// A chained step then runs the joint negotiation and clears the planned-tag lists under
        /// every collected start key.
        /// </summary>
        private void LerSessoesNaMesmaVisitaTubo(ExternalCommandData commandData, ElementSet elements, long vid)
        {
            ContextoPassadasTubo ctx = _ctxPassadasTubo;
            // Collects the start keys whose planned lists are cleared at the end, beginning with
            // this motor's own key.
            List<string> starts = new List<string> { "tubo~start" };
            try
            {
                if (ctx == null || ctx.Sessoes.Count == 0)
                    return;
                _sessoesPlanejadasTubo = new Dictionary<SessaoDaPassadaTubo, Detalhamento>();
                string podeAdiarAntes = EtapasEmVoo.PodeAdiar;
                // Deferral is allowed under "tubo" only while the sessions run; the prior value is
                // restored in the finally even on cancellation.
                EtapasEmVoo.PodeAdiar = "tubo";
                try
                {
                    for (int s = 0; s < ctx.Sessoes.Count; s++)
                    {
                        SessaoDaPassadaTubo sessao = ctx.Sessoes[s];
                        CancelamentoRapido.AbortarSeCancelado();
                        // Each session gets a fresh planning-only instance; here the slot flag is
                        // always true, unlike the chained walk, which reads it from config.
                        Detalhamento motor = new Detalhamento
                        {
                            _sessaoTubo = sessao,
                            _ctxPassadasTubo = ctx,
                            _orquestrandoTubo = true,
                            _soPlanejarSessaoTubo = true,
                            _sessaoNaVagaTubo = true
                        };
                        RelogioMotor relogio = RelogioMotor.StartNew();
                        try
                        {
                            string mensagem = null;
                            motor.Execute(commandData, ref mensagem, elements);
                            // The key is added right after Execute returns, whether or not the
                            // session has anything to save.
                            starts.Add(motor.MotorPlanejadasTubo() + "~start");
                            // Only sessions with something to save enter the map, which is what
                            // joint preparation iterates over.
                            if (motor._gravarSessaoTubo != null)
                                _sessoesPlanejadasTubo[sessao] = motor;
                            if (motor._tarefaSessaoPendente != null)
                            {
                                // The pending task is marked as the last launched before its
                                // completion is deferred; the finally below forgets it for every
                                // session.
                                EtapasEmVoo.UsarComoUltimaLancada(motor._tarefaSessaoPendente);
                                EtapasEmVoo.AdiarDividido(vid, "tubo", () =>
                                {
                                    try
                                    {
                                        motor.ConcluirSessaoPendenteTubo();
                                    }
                                    catch (CancelamentoDoLote)
                                    {
                                        throw;
                                    }
                                    catch (Exception ex)
                                    {
                                        // Removal is locked on the shared map. A session whose
                                        // completion failed is dropped, so it takes no part in the
                                        // joint negotiation.
                                        lock (_sessoesPlanejadasTubo)
                                        {
                                            _sessoesPlanejadasTubo.Remove(sessao);
                                        }
                                        LogTubo("  [CONTINUO] sessao '" + (sessao.Sessao is null ? "?" : sessao.Sessao.Nome) + "' NAO planejou na vaga (" + ex.GetType().Name + ": " + ex.Message + ") - calcula e grava quando a vista abrir, como antes");
                                    }
                                }, null);
                            }
                            LogTubo("  [CONTINUO] sessao '" + (sessao.Sessao is null ? "?" : sessao.Sessao.Nome) + "' lida na MESMA visita em " + relogio.ElapsedMilliseconds.ToString() + " ms; calcula numa vaga e planeja na cadeia (leitura unica do tubo)");
                        }
                        catch (CancelamentoDoLote)
                        {
                            // Batch cancellation always propagates; other errors only log, and the
                            // loop moves on to the next session.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            LogTubo("  [CONTINUO] sessao '" + (sessao.Sessao is null ? "?" : sessao.Sessao.Nome) + "' NAO planejou (" + ex.GetType().Name + ": " + ex.Message + ") - calcula e grava quando a vista abrir, como antes");
                        }
                        finally
                        {
                            EtapasEmVoo.EsquecerUltimaLancada();
                        }
                    }
                }
                finally
                {
                    EtapasEmVoo.PodeAdiar = podeAdiarAntes;
                }
                // Both values are captured now, so the chained step uses this moment's slot flag
                // and its own copy of the keys.
                bool limparNaCadeia = _lequeNaVagaLancado;
                List<string> startsC = new List<string>(starts);
                // The chained step prepares, computes and applies the joint negotiation in
                // sequence. A failed or empty preparation skips straight to clearing.
                EtapasEmVoo.EncadearNaCadeia(vid, "tubo", () =>
                {
                    try
                    {
                        ContextoConjuntaTubo conjunta = null;
                        try
                        {
                            conjunta = PrepararConjuntaTubo();
                        }
                        catch (Exception ex)
                        {
                            LogTubo("  [NEGOCIA-CONJUNTA] FALHOU ao preparar (" + ex.GetType().Name + ": " + ex.Message + ") - ficam as negociacoes separadas");
                        }
                        if (conjunta == null)
                            return;
                        CalcularConjuntaTubo(conjunta);
                        AplicarConjuntaTubo(conjunta);
                    }
                    finally
                    {
                        if (limparNaCadeia)
                        {
                            foreach (string start in startsC)
                            {
                                try
                                {
                                    // Each key is cleared on its own, and errors are swallowed so
                                    // one failing key does not stop the rest.
                                    TagsPlanejadas.TrocarDoMotor(vid, start, new List<TagsPlanejadas.Planejada>());
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                });
            }
            finally
            {
                // When the fan was not launched in a slot, the keys are cleared here at once; this
                // also runs after the early return for no sessions.
                if (!_lequeNaVagaLancado)
                {
                    foreach (string start in starts)
                    {
                        try
                        {
                            TagsPlanejadas.TrocarDoMotor(vid, start, new List<TagsPlanejadas.Planejada>());
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks sessions from i0 on. When a session leaves a pending task and a view exists, its
        /// completion and the walk from s + 1 are deferred together and this call returns. So
        /// sessions run one after another, and the joint step runs only at the end of the last
        /// call.
        /// </summary>
        private void PassoSessoesTubo(ExternalCommandData commandData, ElementSet elements, int i0)
        {
            ContextoPassadasTubo ctx = _ctxPassadasTubo;
            // The slot flag comes from config and defaults to true.
            bool naVaga = CfgLeitura.LerBoolCfg("dv_tubo_sessao_na_vaga", true);
            string podeAdiarAntes = EtapasEmVoo.PodeAdiar;
            EtapasEmVoo.PodeAdiar = "tubo";
            try
            {
                for (int s = i0; s < ctx.Sessoes.Count; s++)
                {
                    SessaoDaPassadaTubo sessao = ctx.Sessoes[s];
                    CancelamentoRapido.AbortarSeCancelado();
                    Detalhamento motor = new Detalhamento
                    {
                        _sessaoTubo = sessao,
                        _ctxPassadasTubo = ctx,
                        _orquestrandoTubo = true,
                        _soPlanejarSessaoTubo = true,
                        _sessaoNaVagaTubo = naVaga
                    };
                    RelogioMotor relogio = RelogioMotor.StartNew();
                    try
                    {
                        string mensagem = null;
                        motor.Execute(commandData, ref mensagem, elements);
                        if (motor._gravarSessaoTubo != null)
                            _sessoesPlanejadasTubo[sessao] = motor;
                        // Without a view, a pending task is not deferred here, and the walk simply
                        // continues.
                        if (motor._tarefaSessaoPendente != null && _view != null)
                        {
                            long vistaId = ElementIdCompat.ValorId(_view.Id);
                            int prox = s + 1;
                            LogTubo("  [CONTINUO] sessao '" + (sessao.Sessao is null ? "?" : sessao.Sessao.Nome) + "' lida em " + relogio.ElapsedMilliseconds.ToString() + " ms; o calculo segue numa vaga sem o Revit esperar (rev22)");
                            EtapasEmVoo.UsarComoUltimaLancada(motor._tarefaSessaoPendente);
                            EtapasEmVoo.AdiarDividido(vistaId, "tubo", () =>
                            {
                                try
                                {
                                    motor.ConcluirSessaoPendenteTubo();
                                }
                                catch (CancelamentoDoLote)
                                {
                                    throw;
                                }
                                catch (Exception ex)
                                {
                                    _sessoesPlanejadasTubo.Remove(sessao);
                                    LogTubo("  [CONTINUO] sessao '" + (sessao.Sessao is null ? "?" : sessao.Sessao.Nome) + "' NAO planejou na vaga (" + ex.GetType().Name + ": " + ex.Message + ") - calcula e grava quando a vista abrir, como antes");
                                }
                                // The walk resumes even when completion failed; that session has
                                // already been dropped from the map.
                                PassoSessoesTubo(commandData, elements, prox);
                            }, null);
                            // Returning inside the try still runs the finally blocks, which forget
                            // the last launched task and restore PodeAdiar.
                            return;
                        }
                        LogTubo("  [CONTINUO] sessao '" + (sessao.Sessao is null ? "?" : sessao.Sessao.Nome) + "' PLANEJADA com a vista fechada em " + relogio.ElapsedMilliseconds.ToString() + " ms (grava quando a vista abrir; D-449 rev6)");
                    }
                    catch (CancelamentoDoLote)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        LogTubo("  [CONTINUO] sessao '" + (sessao.Sessao is null ? "?" : sessao.Sessao.Nome) + "' NAO planejou (" + ex.GetType().Name + ": " + ex.Message + ") - calcula e grava quando a vista abrir, como antes");
                    }
                    finally
                    {
                        EtapasEmVoo.EsquecerUltimaLancada();
                    }
                }
            }
            finally
            {
                EtapasEmVoo.PodeAdiar = podeAdiarAntes;
            }
            ContextoConjuntaTubo ctxC = null;
            try
            {
                ctxC = PrepararConjuntaTubo();
            }
            catch (CancelamentoDoLote)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogTubo("  [NEGOCIA-CONJUNTA] FALHOU ao preparar (" + ex.GetType().Name + ": " + ex.Message + ") - ficam as negociacoes separadas");
            }
            // A prepared joint context is discarded when there is no view to defer under.
            if (ctxC != null && _view != null)
            {
                long vistaId = ElementIdCompat.ValorId(_view.Id);
                // The computation is launched at once; the deferred step waits for it and only
                // then applies the result.
                Task tarefaC = EtapasEmVoo.Lancar(() => CalcularConjuntaTubo(ctxC));
                EtapasEmVoo.AdiarDividido(vistaId, "tubo", () =>
                {
                    try
                    {
                        tarefaC.GetAwaiter().GetResult();
                        AplicarConjuntaTubo(ctxC);
                    }
                    catch (CancelamentoDoLote)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        LogTubo("  [NEGOCIA-CONJUNTA] FALHOU (" + ex.GetType().Name + ": " + ex.Message + ") - ficam as negociacoes separadas");
                    }
                }, null);
            }
        }

        /// <summary>
        /// Returns null when there is nothing to negotiate jointly: not continuous, disabled by
        /// config, no planned sessions, fewer than two passes that negotiated, fewer than two
        /// choices, or no clash. This instance is listed first when it negotiated.
        /// </summary>
        private ContextoConjuntaTubo PrepararConjuntaTubo()
        {
            if (!EtapasEmVoo.Continuo || !CfgLeitura.LerBoolCfg("dv_tubo_nego_conjunta", true))
                return null;
            if (_sessoesPlanejadasTubo == null || _sessoesPlanejadasTubo.Count == 0)
                return null;
            List<Detalhamento> passadas = new List<Detalhamento>();
            if (_negociouTubo && _colsNegoTubo != null)
                passadas.Add(this);
            foreach (Detalhamento motor in _sessoesPlanejadasTubo.Values)
            {
                if (motor != null && motor._negociouTubo && motor._colsNegoTubo != null)
                    passadas.Add(motor);
            }
            if (passadas.Count < 2)
                return null;
            // Choices from all passes share one list, and the same objects are edited in place, so
            // changes reach each pass's own list.
            List<EscolhaTuboNego> todas = new List<EscolhaTuboNego>();
            foreach (Detalhamento motor in passadas)
                todas.AddRange(motor._colsNegoTubo);
            if (todas.Count < 2)
                return null;
            ContextoConjuntaTubo ctx = new ContextoConjuntaTubo
            {
                Passadas = passadas,
                Todas = todas,
                AntesIdx = new int[todas.Count],
                AntesPart = new int[todas.Count]
            };
            // Snapshots both indices so the computation can restore every choice exactly.
            for (int i = 0; i < todas.Count; i++)
            {
                ctx.AntesIdx[i] = todas[i].idx;
                ctx.AntesPart[i] = todas[i].idxPartida;
            }
            ctx.Antes = ChoquesEntreEscolhasTubo(todas);
            if (ctx.Antes == 0)
            {
                LogTubo($"  [NEGOCIA-CONJUNTA] {todas.Count} tag(s) de {passadas.Count} passada(s): nenhum choque entre elas - nada a fazer");
                return null;
            }
            return ctx;
        }

        /// <summary>
        /// Negotiates all choices together, starting from the current positions. The new positions
        /// are kept only when the clash count strictly drops; for example, 5 to 3 is kept, while 5
        /// to 5 or a thrown negotiation restores the snapshot.
        /// </summary>
        private void CalcularConjuntaTubo(ContextoConjuntaTubo c)
        {
            Stopwatch relogio = Stopwatch.StartNew();
            List<EscolhaTuboNego> todas = c.Todas;
            for (int i = 0; i < todas.Count; i++)
            {
                // A negative index marks no choice, so it is left out of the starting point.
                if (todas[i].idx >= 0)
                    todas[i].idxPartida = todas[i].idx;
            }
            // Defaults set first, so a thrown negotiation reports Depois equal to Antes.
            c.Depois = c.Antes;
            c.Ficou = false;
            try
            {
                NegociarEntreTagsTubo(todas);
                c.Depois = ChoquesEntreEscolhasTubo(todas);
                c.Ficou = c.Depois < c.Antes;
            }
            catch (CancelamentoDoLote)
            {
                throw;
            }
            catch
            {
                c.Ficou = false;
            }
            if (!c.Ficou)
            {
                for (int i = 0; i < todas.Count; i++)
                {
                    todas[i].idx = c.AntesIdx[i];
                    todas[i].idxPartida = c.AntesPart[i];
                }
            }
            else
            {
                // When kept, only idx changes; idxPartida goes back to its snapshot value.
                for (int i = 0; i < todas.Count; i++)
                    todas[i].idxPartida = c.AntesPart[i];
            }
            c.Ms = relogio.ElapsedMilliseconds;
        }

        /// <summary>
        /// When the joint result was kept, rebuilds every pass's plans; in both cases it logs the
        /// clash counts and the time taken.
        /// </summary>
        private void AplicarConjuntaTubo(ContextoConjuntaTubo c)
        {
            if (c.Ficou)
            {
                foreach (Detalhamento passada in c.Passadas)
                    passada.RefazerPlanosDaNegociacaoTubo();
            }
            LogTubo($"  [NEGOCIA-CONJUNTA] {c.Todas.Count} tag(s) de {c.Passadas.Count} passada(s): choques {c.Antes} -> {c.Depois}"
                + (c.Ficou ? " (FICOU o novo; planos e planejadas refeitos)" : " (fica o de antes)")
                + $" em {c.Ms} ms numa vaga (rev16)");
        }

        /// <summary>
        /// Counts each unordered pair once (i &lt; j) whose chosen positions clash. For example, 4
        /// valid choices give 6 tested pairs; choices that are null, have no fan or have an index
        /// out of range are skipped on both sides.
        /// </summary>
        private int ChoquesEntreEscolhasTubo(List<EscolhaTuboNego> l)
        {
            int choques = 0;
            for (int i = 0; i < l.Count; i++)
            {
                EscolhaTuboNego a = l[i];
                if (a == null || a.idx < 0 || a.leque == null || a.idx >= a.leque.Count)
                    continue;
                for (int j = i + 1; j < l.Count; j++)
                {
                    EscolhaTuboNego b = l[j];
                    if (b != null && b.idx >= 0 && b.leque != null && b.idx < b.leque.Count
                        && NegoChoqueTubo(a.leque[a.idx], b.leque[b.idx]))
                        choques++;
                }
            }
            return choques;
        }

        /// <summary>
        /// Rebuilds this pass's plan list from its queue. Choices with a position are built from
        /// that position, and the rest copy their start plan. The result is registered as planned,
        /// replacing the earlier plans and maps.
        /// </summary>
        private void RefazerPlanosDaNegociacaoTubo()
        {
            List<ItemFilaTubo> fila = _filaNegoTubo;
            List<Plano> entries = _entriesNegoTubo;
            if (fila == null || entries == null)
                return;
            // The list is cleared in place, together with both maps, so every holder of the list
            // sees the rebuilt plans.
            entries.Clear();
            _possDoPlanoTubo.Clear();
            _tagsColocadas.Clear();
            foreach (ItemFilaTubo item in fila)
            {
                // Queue items without a start plan produce no plan.
                if (item.Start == null)
                    continue;
                Plano start = item.Start;
                Plano plano;
                if (item.Esc != null && item.Esc.idx >= 0)
                {
                    PossibilidadeTagTubo poss = item.Esc.leque[item.Esc.idx];
                    plano = MontarPlano(start.Pipe, poss.sym != null ? poss.sym.Sym : null, poss.u, poss.v,
                        start.UPipe, start.VPipe, start.RefPt, poss.w, poss.h, start.DuDir, start.DvDir,
                        poss.offU, poss.offV, poss.aabbHU, poss.aabbHV);
                    plano.ForcarLeader = poss.comLeader;
                    // Offset and middle marks apply only to phase-1 positions; the middle mark
                    // also needs the height "meio".
                    if (poss.fase == 1)
                        MarcarOffsetNoPlanoTubo(plano, poss.sym);
                    if (poss.altura == "meio" && poss.fase == 1)
                        RegistrarMeioDoPlanoD343(plano, IgnorarDoMeioJaCalculadoD343(item.Esc.ignorar, poss.w));
                    _possDoPlanoTubo[plano] = poss;
                }
                else
                {
                    // Without a negotiated index, the plan is rebuilt from the start plan's own
                    // fields, including its leader, offset, model and group.
                    plano = MontarPlano(start.Pipe, start.Sym, start.UTag, start.VTag, start.UPipe, start.VPipe,
                        start.RefPt, start.TagW, start.TagH, start.DuDir, start.DvDir, start.HeadOffU,
                        start.HeadOffV, start.AabbHalfU, start.AabbHalfV);
                    plano.ForcarLeader = start.ForcarLeader;
                    plano.OffsetMm = start.OffsetMm;
                    plano.Modelo = start.Modelo;
                    plano.OffsetSentido = start.OffsetSentido;
                    CopiarGrupoDoPlanoTubo(start, plano);
                }
                entries.Add(plano);
            }
            // Registration replaces what was planned earlier with the rebuilt list.
            RegistrarPlanejadasTubo(entries);
        }
    }
}
