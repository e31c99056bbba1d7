/*
 * Runs the column tag negotiation, either directly or through a concurrent effect runner, and can
 * speculate independent conflicting clusters in parallel. Each speculated task works on its own
 * context; when the sequential recursion later reaches that cluster, the task's state is merged
 * into the shared inheritance. If any task in a round fails, aborts or is invalidated, the whole
 * round is thrown away, and a memo-related discard switches speculation off for the view. Placed
 * column tags are also exported as immovable nodes to global negotiation. The J0 probes are
 * prepared first, then filled per tag, then attached to those nodes during export, which also
 * clears them.
 */
using System.Runtime.ExceptionServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// The effect comes from the rig hook when one is set. Otherwise it is opened here, but
        /// only outside the vacancy calculation, with a UI document and at least two placed
        /// columns. Any failure while obtaining it leaves the effect null, so the plain negotiation
        /// runs instead.
        /// </summary>
        private void NegociarEntreTagsComEfeito(ResultadoFase1 resultado,
            List<(double u, double v, TuboEntry ent)> tagsPosicionadas)
        {
            EfeitoConcorrente? efeito = null;
            IList<ItemTentativa>? itensEfeito = null;
            try
            {
                if (_rigConcorrenteColuna != null)
                {
                    efeito = _rigConcorrenteColuna();
                    itensEfeito = _rigItensConcorrenteColuna;
                }
                else if (!_calculandoNaVagaColuna && _uidoc != null && resultado != null
                    && resultado.posicionadas != null && resultado.posicionadas.Count >= 2)
                {
                    itensEfeito = EfeitoTentativas.LequeDo("coluna");
                    if (itensEfeito != null && itensEfeito.Count > 0)
                    {
                        efeito = EfeitoTentativas.AbrirConcorrente(_uidoc, _view, "coluna");
                    }
                }
            }
            catch
            {
                efeito = null;
            }
            // Ids and the millimetre-to-feet memo are prepared before either path runs, so the
            // negotiation never has to build them on a worker thread.
            CachearIdsNegoColuna(resultado);
            PrepararMmPNegoColuna();
            if (efeito == null || itensEfeito == null || itensEfeito.Count == 0)
            {
                NegociarEntreTags(resultado, tagsPosicionadas);
                return;
            }
            // The caller's culture is captured here because the effect may run the action on
            // another thread, and number formatting inside the negotiation must match the calling
            // thread.
            CultureInfo cultura = Thread.CurrentThread.CurrentCulture;
            CultureInfo culturaUi = Thread.CurrentThread.CurrentUICulture;
            Action negociar = () =>
            {
                // The worker thread's own cultures are restored in finally, so a pooled thread is
                // not left carrying this command's culture.
                Thread th = Thread.CurrentThread;
                CultureInfo cA = th.CurrentCulture, cAu = th.CurrentUICulture;
                try
                {
                    th.CurrentCulture = cultura;
                    th.CurrentUICulture = culturaUi;
                    NegociarEntreTags(resultado, tagsPosicionadas);
                }
                finally
                {
                    th.CurrentCulture = cA;
                    th.CurrentUICulture = cAu;
                }
            };
            // This counter is incremented with Interlocked because it may be read or bumped from
            // more than one thread.
            Interlocked.Increment(ref _negociacoesNaTaskColuna);
            EfeitoTentativas.EntrarSecaoParalela();
            try
            {
                efeito.Rodar(negociar, itensEfeito);
            }
            finally
            {
                // The parallel section is exited even if Rodar throws. The effect is closed only
                // when it was opened here, since an effect supplied by the rig hook belongs to the
                // rig.
                EfeitoTentativas.SairSecaoParalela();
                if (_rigConcorrenteColuna == null)
                {
                    try { EfeitoTentativas.FecharConcorrente(efeito, _view); } catch { }
                }
            }
        }
        /// <summary>
        /// Builds a map from millimetre value to model feet, scaled by the view scale. The
        /// duplicate 1.0 is skipped by ContainsKey, so the map ends up with the two keys 1 and 2.
        /// For example, with a scale of 50, key 2 maps to M2Ft(100). If building the map fails, the
        /// memo is set to null rather than left partly filled.
        /// </summary>
        private void PrepararMmPNegoColuna()
        {
            try
            {
                var d = new Dictionary<double, double>();
                foreach (double mm in new[] { 1.0, 1.0, 2.0 })
                {
                    if (!d.ContainsKey(mm)) d[mm] = M2Ft(mm * _escala);
                }
                _mmPMemoNego = d;
            }
            catch { _mmPMemoNego = null; }
        }
        /// <summary>
        /// D-393: pre-cacheia o Id em cada ColunaPosicionada.
        /// </summary>
        private static void CachearIdsNegoColuna(ResultadoFase1 resultado)
        {
            if (resultado == null || resultado.posicionadas == null) return;
            foreach (var p in resultado.posicionadas)
            {
                if (p == null) continue;
                // Before Id is read, the cache is reset to long.MinValue. EspecularRodadaColuna
                // treats that same value as "no cache yet".
                p._idCache = long.MinValue;
                p._idCache = p.Id;
            }
        }
        /// <summary>
        /// D-393: levanta <see cref="EspeculacaoAbortadaColuna"/> caso a
        /// rodada da tarefa atual tenha sido sinalizada de aborto.
        /// </summary>
        private static void ConferirAbortoColuna()
        {
            // The context is read into a local once, so that the null checks and the flag read all
            // see the same object.
            CtxTarefaNegoColuna cx = _tsCtxColuna;
            // Volatile.Read makes sure an abort flag set by another task is seen here. The
            // exception thrown is the one that EspecularRodadaColuna records as an abort rather
            // than as a failure.
            if (cx != null && cx.Rodada != null && Volatile.Read(ref cx.Rodada.Abortar) != 0)
            {
                throw new EspeculacaoAbortadaColuna();
            }
        }
        /// <summary>
        /// D-393: aborta a rodada da especulacao por memo divergente.
        /// </summary>
        private static void CondenarRodadaColuna(CtxTarefaNegoColuna cx, string motivo)
        {
            RodadaCompartilhadaColuna rr = cx.Rodada;
            // Only the first task to raise the flag writes the reason and the memo marker, so a
            // later condemnation cannot overwrite them. The task's own context is always marked
            // invalid, and the call always ends in a throw.
            if (Interlocked.Exchange(ref rr.Abortar, 1) == 0)
            {
                rr.Motivo = motivo;
                rr.PorMemo = true;
            }
            cx.Invalido = motivo;
            throw new EspeculacaoAbortadaColuna();
        }
        /// <summary>
        /// D-393 (coluna): resolve os clusters independentes em Parallel.For com
        /// MaxDegreeOfParallelism limitado a metade dos processadores (minimo 2).
        /// </summary>
        private RodadaEspeculadaColuna? EspecularRodadaColuna(
            List<ColunaPosicionada> cols,
            Dictionary<int, List<int>> porRaiz,
            HashSet<int> raizConflita,
            List<HashSet<int>> terminais,
            List<HashSet<int>> esgotadosTempo,
            int[] idx,
            long paresTestados)
        {
            HerancaNegociacao h = _herancaNego;
            // Speculation is refused (null is returned) when the parallel or incremental switches
            // are off, when fewer than two threads are configured, or when there is no persistent
            // inheritance.
            if (!NEGO_PARALELO || !NEGO_INCREMENTAL || NEGO_THREADS < 2 || h == null || !h.Persistente)
            {
                return null;
            }
            // Once a memo-related discard has set this flag, it stays set, and every later round
            // in the view falls back to sequential work.
            if (_parDesligadaNaVista) return null;
            // D-391: so especula quando ha espaco real de Celulas (metade do cap livre).
            if (h.Celulas > h.CelulasMax / 2L) return null;
            // A component qualifies only if it has at least two members and its root conflicts. It
            // is skipped when every member lies in one terminal set, or when it equals an
            // exhausted set exactly (same count and all members contained).
            var especular = new List<KeyValuePair<int, List<int>>>();
            foreach (KeyValuePair<int, List<int>> kv in porRaiz)
            {
                List<int> comp = kv.Value;
                if (comp.Count < 2 || !raizConflita.Contains(kv.Key)) continue;
                bool conhecido = false;
                foreach (HashSet<int> term in terminais)
                {
                    if (comp.All(term.Contains))
                    {
                        conhecido = true;
                        break;
                    }
                }
                if (conhecido) continue;
                bool esgotado = false;
                foreach (HashSet<int> esg in esgotadosTempo)
                {
                    if (esg.Count == comp.Count && comp.All(esg.Contains))
                    {
                        esgotado = true;
                        break;
                    }
                }
                if (esgotado) continue;
                // The stored copy is sorted, so UsarEspeculadoColuna can compare it element by
                // element with the component the recursion passes in.
                var c2 = new List<int>(comp);
                c2.Sort();
                especular.Add(new KeyValuePair<int, List<int>>(kv.Key, c2));
            }
            // With fewer than two qualifying components there is nothing to run side by side, so
            // no round is created.
            if (especular.Count < 2) return null;
            // D-393: pre-cacheia o Id de cada ColunaPosicionada ainda sem cache.
            foreach (ColunaPosicionada p in cols)
            {
                if (p == null) continue;
                if (p._idCache == long.MinValue) p._idCache = p.Id;
            }
            var relogio = RelogioMotor.StartNew();
            var resultados = new EspeculadoColuna[especular.Count];
            CultureInfo cultura = Thread.CurrentThread.CurrentCulture;
            CultureInfo culturaUi = Thread.CurrentThread.CurrentUICulture;
            // The thread count is at least 2, at most NEGO_THREADS, and at most half the
            // processors. For example, 16 processors with NEGO_THREADS 4 gives min(4, 8) = 4; 2
            // processors with NEGO_THREADS 8 gives max(2, min(8, 2)) = 2.
            int paralelismo = Math.Max(2, Math.Min(NEGO_THREADS, Math.Max(2, Environment.ProcessorCount / 2)));
            var rodada = new RodadaCompartilhadaColuna();
            EfeitoTentativas.EntrarSecaoParalela();
            try
            {
                System.Threading.Tasks.Parallel.For(0, especular.Count,
                    new System.Threading.Tasks.ParallelOptions
                    {
                        MaxDegreeOfParallelism = paralelismo,
                        TaskScheduler = System.Threading.Tasks.TaskScheduler.Default
                    },
                    i =>
                    {
                        // Each task gets its own clone of idx, so tasks can move tags
                        // independently. The result is stored in its slot before any early return,
                        // so every slot is non-null once the tasks finish.
                        var r = new EspeculadoColuna { Comp = especular[i].Value, Idx = (int[])idx.Clone() };
                        resultados[i] = r;
                        // If another task has already condemned the round, this one records an
                        // abort and returns without doing any work.
                        if (Volatile.Read(ref rodada.Abortar) != 0)
                        {
                            r.Erro = new EspeculacaoAbortadaColuna();
                            return;
                        }
                        var compSet = new HashSet<int>(r.Comp);
                        var cx = new CtxTarefaNegoColuna
                        {
                            Mortos = h.Mortos.Where(x => x.Conjunto.IsSubsetOf(compSet)).ToList(),
                            Rodada = rodada,
                        };
                        Thread th = Thread.CurrentThread;
                        // The previous context and clock state are saved before being replaced. A
                        // thread may run several iterations, and the finally block puts them back
                        // for the next one.
                        CtxTarefaNegoColuna ctxAntes = _tsCtxColuna;
                        double tempoAntes = Artemis.BackEnd.Detalhamento.RelogioMotor.LimparContextoNego();
                        CultureInfo cA = th.CurrentCulture, cAu = th.CurrentUICulture;
                        try
                        {
                            _tsCtxColuna = cx;
                            th.CurrentCulture = cultura;
                            th.CurrentUICulture = culturaUi;
                            // The task starts from a copy of the shared pair counter. Only the
                            // difference it adds is kept, to be applied when the result is
                            // consumed.
                            long pares = paresTestados;
                            bool t, e;
                            r.Movs = ResolverClusterIncremental(cols, r.Comp, r.Idx, ref pares, out t, out e);
                            r.Terminal = t;
                            r.Esgotado = e;
                            r.ParesDelta = pares - paresTestados;
                            r.Ctx = cx;
                        }
                        catch (Exception ex)
                        {
                            r.Erro = ex;
                            // An abort exception only records that this task stopped. Any other
                            // exception condemns the whole round, and the first such task names
                            // its exception type as the reason.
                            if (!(ex is EspeculacaoAbortadaColuna))
                            {
                                if (Interlocked.Exchange(ref rodada.Abortar, 1) == 0)
                                {
                                    rodada.Motivo = "erro numa tarefa (" + ex.GetType().Name + ")";
                                }
                            }
                        }
                        finally
                        {
                            _tsCtxColuna = ctxAntes;
                            Artemis.BackEnd.Detalhamento.RelogioMotor.RestaurarContextoNego(tempoAntes);
                            th.CurrentCulture = cA;
                            th.CurrentUICulture = cAu;
                        }
                    });
            }
            finally
            {
                // The parallel section is exited even when Parallel.For throws.
                EfeitoTentativas.SairSecaoParalela();
            }
            _parMsSecao += relogio.ElapsedMilliseconds;
            _parRodadas++;
            // D-375.2: o cancelamento nao pode virar especulacao descartada nem segurar o resto do lote.
            foreach (EspeculadoColuna item in resultados)
            {
                // A batch cancellation is rethrown with its original stack trace, so it propagates
                // instead of being counted as a discarded round.
                if (item != null && item.Erro is CancelamentoDoLote) ExceptionDispatchInfo.Capture(item.Erro).Throw();
            }
            // The round's cell total is read atomically, and the largest value seen across rounds
            // is kept as the peak.
            long celRodada = Interlocked.Read(ref rodada.Celulas);
            if (celRodada > _parPicoCelulasRodada) _parPicoCelulasRodada = celRodada;
            // Se a rodada foi condenada (aborto cooperativo), nenhuma especulacao desta rodada pode ser usada
            // como resposta validada. O interruptor e desligado imediatamente numa falha contra o memo.
            string? abortadoMotivo = Volatile.Read(ref rodada.Abortar) != 0 ? (rodada.Motivo ?? "rodada condenada") : null;
            string? motivoDescarte = abortadoMotivo;
            if (motivoDescarte == null)
            {
                // When there was no abort, the first null slot, failed task or invalidated context
                // decides the discard reason, and the scan stops there.
                for (int k = 0; k < resultados.Length; k++)
                {
                    if (resultados[k] == null || resultados[k].Erro != null)
                    {
                        motivoDescarte = "erro numa tarefa (" + (resultados[k] != null && resultados[k].Erro != null ? resultados[k].Erro.GetType().Name : "?") + ")";
                        break;
                    }
                    if (resultados[k].Ctx.Invalido != null)
                    {
                        motivoDescarte = resultados[k].Ctx.Invalido;
                        break;
                    }
                }
            }
            if (motivoDescarte != null)
            {
                _parDescartadas++;
                _parUltimoDescarte = motivoDescarte;
                // A discard that came from the memo, either flagged or with "memo" in its reason,
                // disables speculation for the rest of the view.
                if (rodada.PorMemo || motivoDescarte.Contains("memo")) _parDesligadaNaVista = true;
                return null;
            }
            var r2 = new RodadaEspeculadaColuna();
            // Results are keyed by root, and Ordem keeps the same order as the components were
            // selected.
            for (int k = 0; k < especular.Count; k++)
            {
                r2.PorRaiz[especular[k].Key] = resultados[k];
                r2.Ordem.Add(especular[k].Key);
            }
            _parClusters += especular.Count;
            // The rig flag reverses the order, so consumption happens out of sequence.
            if (_rigJuntarForaDeOrdemColuna) r2.Ordem.Reverse();
            return r2;
        }
        // D-392: consome a especulacao numa chamada recursiva real. Devolve -1 se a raiz nao tiver especulacao
        // ou se o componente divergir. D-393: junta o estado da tarefa (CtxTarefaNegoColuna) na heranca.
        private int UsarEspeculadoColuna(RodadaEspeculadaColuna? r, int raiz,
            List<int> comp, int[] idx, ref long paresTestados,
            out bool terminal, out bool esgotado)
        {
            terminal = false;
            esgotado = false;
            if (r == null) return -1;
            // With the rig out-of-order flag, the requested root is replaced by the next one in
            // Ordem, and the component comparison below is skipped.
            if (_rigJuntarForaDeOrdemColuna && r.Usados < r.Ordem.Count) raiz = r.Ordem[r.Usados];
            EspeculadoColuna re;
            if (!r.PorRaiz.TryGetValue(raiz, out re) || re == null || re.Ctx == null)
            {
                return -1;
            }
            // The component passed in must equal the sorted stored copy element by element. A
            // different membership or order returns -1, and the caller then solves the cluster
            // itself.
            if (!_rigJuntarForaDeOrdemColuna && !re.Comp.SequenceEqual(comp))
            {
                return -1;
            }
            // The entry is removed so that each speculation is consumed at most once.
            r.PorRaiz.Remove(raiz);
            r.Usados++;
            _parUsados++;
            HerancaNegociacao h = _herancaNego;
            CtxTarefaNegoColuna cx = re.Ctx;
            h.Clusters += cx.Clusters;
            h.SementesTentadas += cx.SementesTentadas;
            h.SementesAdotadas += cx.SementesAdotadas;
            h.FusoesSemeadas += cx.FusoesSemeadas;
            // Memo entries from the task are merged into the inheritance. Where both hold the same
            // inner key, the task's value overwrites the existing one.
            foreach (KeyValuePair<long, Dictionary<long, byte>> item in cx.Memo)
            {
                Dictionary<long, byte> destino;
                if (!h.Memo.TryGetValue(item.Key, out destino))
                {
                    destino = new Dictionary<long, byte>();
                    h.Memo[item.Key] = destino;
                }
                foreach (KeyValuePair<long, byte> f in item.Value) destino[f.Key] = f.Value;
            }
            h.Celulas += cx.CelulasNovas;
            h.NaoGuardadas += cx.NaoGuardadas;
            // Each operation first removes every dead entry listed in its key and then adds its
            // replacement. The operations are applied in the order the task recorded them.
            foreach (KeyValuePair<List<MortosDoFiltroNego>, MortosDoFiltroNego> op in cx.OpsMortos)
            {
                if (op.Key != null && op.Key.Count > 0)
                {
                    var set = new HashSet<MortosDoFiltroNego>(op.Key);
                    h.Mortos.RemoveAll(set.Contains);
                }
                if (op.Value != null) h.Mortos.Add(op.Value);
            }
            h.Consultas += cx.Consultas;
            h.Novas += cx.Novas;
            h.MortosHerdados += cx.MortosHerdados;
            h.MortosFiltro += cx.MortosFiltro;
            if (cx.TemConjunto)
            {
                // The new set's Id is the current count of sets, so Ids stay dense. Each member
                // index is then mapped to that Id.
                var c = new ConjuntoNegociado
                {
                    Id = h.Conjuntos.Count,
                    Tags = cx.ConjTags,
                    Fronteira = cx.ConjFronteira,
                    Livre = cx.ConjLivre,
                };
                h.Conjuntos.Add(c);
                foreach (int i in cx.ConjMembros) h.ConjuntoDe[i] = c.Id;
            }
            _chqTestes += cx.ChqTestes;
            _chqConflitos += cx.ChqConflitos;
            _chqSoCabeca += cx.ChqSoCabeca;
            _chqComLeader += cx.ChqComLeader;
            // The task's log lines are replayed here, at consumption time, so they appear in the
            // order the recursion consumes clusters.
            foreach (string ln in cx.Log) NegLog(ln);
            // combinacoes testadas nas tarefas.
            SomarCombinacoesNegoColuna(cx.Combinacoes);
            // Only the indices belonging to this component are copied back from the task's idx, so
            // positions outside the cluster keep the caller's values.
            foreach (int i in re.Comp) idx[i] = re.Idx[i];
            paresTestados = paresTestados + re.ParesDelta;
            terminal = re.Terminal;
            esgotado = re.Esgotado;
            return re.Movs;
        }
        // visibilidade das rodadas especuladas em paralelo.
        private void LogParaleloColuna()
        {
            if (!NEGO_PARALELO || !NEGO_INCREMENTAL) return;
            // The invariant culture keeps numbers in the log independent of the user's locale. The
            // thread count printed uses the same formula as the speculation round.
            string s = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "  [NEGOCIA] paralelo (D-383): {0} rodada(s) especulada(s), {1} cluster(s) em paralelo ({2} usado(s)), {3} rodada(s) descartada(s){4} | secoes {5} ms | {6} thread(s)",
                _parRodadas,
                _parClusters,
                _parUsados,
                _parDescartadas,
                _parDescartadas > 0 ? " (ultima: " + _parUltimoDescarte + ")" : "",
                _parMsSecao,
                Math.Max(2, Math.Min(NEGO_THREADS, Math.Max(2, Environment.ProcessorCount / 2))));
            NegLog(s);
        }
        // D-394 Passo 4.3: exporta as tags ja posicionadas desta rodada para a negociacao global,
        // como nos imoveis da coluna.
        private void ExportarParaNegGlobalColuna(List<TuboEntry>? paraTagear)
        {
            // Nothing is done, and the exporter is not entered, when global negotiation is off.
            if (!Artemis.BackEnd.Detalhamento.NegociacaoGlobal.Ligada) return;
            Artemis.BackEnd.Detalhamento.NegociacaoGlobal.ExportadorEntrou();
            try
            {
                // This return sits inside the try, so the finally block still clears the probes.
                if (paraTagear == null || _doc == null || _right == null || _up == null) return;
                Artemis.BackEnd.Detalhamento.CfgNegGlobal cfgG = Artemis.BackEnd.Detalhamento.NegociacaoGlobal.Cfg ?? new CfgNegGlobal();
                double ftMm = MmP(1.0);
                Artemis.BackEnd.Detalhamento.NegociacaoGlobal.InformarEixos("coluna",
                    new[] { _right.X, _right.Y, _right.Z }, new[] { _up.X, _up.Y, _up.Z }, ftMm);
                foreach (TuboEntry ent in paraTagear)
                {
                    // Entries without an element or a valid tag id are skipped, as are tag ids
                    // that do not resolve to an IndependentTag.
                    if (ent == null || ent.el == null || ent.tagId == null || ent.tagId == ElementId.InvalidElementId) continue;
                    var tgC = _doc.GetElement(ent.tagId) as IndependentTag;
                    if (tgC == null) continue;
                    bool LegC = false;
                    // NaN marks an elbow or leader end that was not read, and is passed to the
                    // shape builder as such.
                    double EuC = double.NaN, EvC = double.NaN, CuC = double.NaN, CvC = double.NaN;
                    try
                    {
                        if (tgC.HasLeader)
                        {
                            Reference ref0 = null;
                            // Only the first tagged reference is used to read the elbow and the
                            // leader end.
                            foreach (Reference rr in tgC.GetTaggedReferences()) { ref0 = rr; break; }
                            LegC = true;
                            if (ref0 != null)
                            {
                                // The elbow and the leader end are read in separate try blocks, so
                                // a failure in one does not lose the other.
                                try
                                {
                                    if (tgC.HasLeaderElbow(ref0))
                                    {
                                        var (ue, ve) = UvDePt(tgC.GetLeaderElbow(ref0)); EuC = ue; EvC = ve;
                                    }
                                }
                                catch { }
                                try
                                {
                                    if (tgC.LeaderEndCondition == LeaderEndCondition.Free)
                                    {
                                        var (uc, vc) = UvDePt(tgC.GetLeaderEnd(ref0)); CuC = uc; CvC = vc;
                                    }
                                }
                                catch { }
                            }
                            // When no free leader end was read, the end falls back to the pipe
                            // point: its u, and its touch v if that is a number, otherwise the
                            // pipe v.
                            if (double.IsNaN(CuC))
                            {
                                CuC = ent.uPipe;
                                CvC = double.IsNaN(ent.vToque) ? ent.vPipe : ent.vToque;
                            }
                        }
                    }
                    catch { }
                    var cbC = new Artemis.BackEnd.Detalhamento.CandBruta
                    {
                        Forma = Artemis.BackEnd.Detalhamento.NegociacaoGlobal.FormaAabbComL(ent.uTag, ent.vTag, _meiaU, _meiaV,
                            LegC, EuC, EvC, CuC, CvC),
                    };
                    long fidC = 0L;
                    // If the type id cannot be read, the node gets type id 0.
                    try { fidC = ElementIdCompat.ValorId(tgC.GetTypeId()); } catch { }
                    // The node is built with a single candidate shape, the tag's current box plus
                    // its leader, so it enters global negotiation at its present position.
                    Artemis.BackEnd.Detalhamento.NoGlobal noC = Artemis.BackEnd.Detalhamento.NegociacaoGlobal.MontarNo("coluna", "coluna",
                        ElementIdCompat.ValorId(ent.el.Id), fidC, ElementIdCompat.ValorId(ent.tagId),
                        _margem, new List<CandBruta> { cbC }, 0, cfgG, false, false, true);
                    if (noC != null)
                    {
                        noC.MotivoImovel = "coluna imovel na noite 1 (passo 7: negociacao_global_coluna_movel)";
                        noC.CabecaPlanU = ent.uTag;
                        noC.CabecaPlanV = ent.vTag;
                        Artemis.BackEnd.Detalhamento.NegociacaoGlobal.Registrar(noC);
                        // D-416: anexa ao no a sonda J0 da coluna.
                        // D-417: preenche DistFinal com a distancia da cabeca ao corpo.
                        SondaJ0 SondaC;
                        if (_j0SondaColuna != null && _j0SondaColuna.TryGetValue(ent, out SondaC) && SondaC != null)
                        {
                            // The distance from the head to the body is filled in before the probe
                            // is attached. If it fails, the probe is attached without it.
                            try { SondaC.DistFinal = DistAoCorpoMm(ent.uTag, ent.vTag, ent); }
                            catch { }
                            Artemis.BackEnd.Detalhamento.NegociacaoGlobal.AnexarSondaJ0(noC, SondaC);
                        }
                    }
                }
            }
            catch (Artemis.BackEnd.Detalhamento.CancelamentoDoLote) { throw; }
            catch (Exception exNg) { Artemis.BackEnd.Detalhamento.NegociacaoGlobal.FalhaExportador("coluna", exNg); }
            finally { _j0SondaColuna = null; }
        }
        // =====================================================================
        // D-416: J0 ida-e-volta da coluna. Prepara, antes da negociacao, as tags da rodada J0 e o cache
        // de vetores J0 das anotacoes nao fisicas.
        // =====================================================================
        private void PrepararJ0ForaColuna()
        {
            // The cached results are reset first, so a failed or skipped preparation never leaves
            // stale data for SondarJ0ColunasFase1.
            _rodadaJ0PreColuna = null;
            _cacheJ0PreColuna = null;
            _j0SemDocColuna = false;
            // The flag is set to true both when global negotiation is off and after a successful
            // preparation, and to false only when preparation fails.
            if (!Artemis.BackEnd.Detalhamento.NegociacaoGlobal.Ligada) { _j0SemDocColuna = true; return; }
            try
            {
                HashSet<long> tags = Artemis.BackEnd.Detalhamento.NegociacaoGlobal.TagsDaRodadaJ0(_doc, _view);
                var cache = new Dictionary<long, Artemis.BackEnd.Detalhamento.VetorJ0>();
                if (_obstaculos != null)
                {
                    foreach (ObstaculoRect o in _obstaculos)
                    {
                        // Physical obstacles are skipped, as are non-physical ones with a negative
                        // id. Each remaining id is resolved only once into the cache.
                        if (EhFisico(o.tipo) || o.id < 0L) continue;
                        if (cache.ContainsKey(o.id)) continue;
                        // Head tags are passed as kind 0, call-out lines as kind 1, and any other
                        // non-physical annotation as kind 2.
                        int grafO = o.tipo == TipoObstaculo.HeadTag ? 0 : (o.tipo == TipoObstaculo.LinhaChamada ? 1 : 2);
                        Artemis.BackEnd.Detalhamento.NegociacaoGlobal.VetorJ0De(_doc, o.id, grafO, tags, cache);
                    }
                }
                _rodadaJ0PreColuna = tags;
                _cacheJ0PreColuna = cache;
                _j0SemDocColuna = true;
            }
            catch (Artemis.BackEnd.Detalhamento.CancelamentoDoLote) { throw; }
            catch { _rodadaJ0PreColuna = null; _cacheJ0PreColuna = null; _j0SemDocColuna = false; }
        }
        /// <summary>
        /// Probes every column tag against the non-physical annotations and records the results.
        /// Placed tags go into _j0SondaColuna for the export; unplaced tags are registered
        /// directly.
        /// </summary>
        private void SondarJ0ColunasFase1(ResultadoFase1 resultado, List<TuboEntry>? paraTagear)
        {
            if (!Artemis.BackEnd.Detalhamento.NegociacaoGlobal.Ligada || resultado == null) return;
            try
            {
                _j0SondaColuna = new Dictionary<TuboEntry, Artemis.BackEnd.Detalhamento.SondaJ0>();
                // The annotation list exists only while this method runs and is cleared in
                // finally.
                _j0AnotColuna = new List<ObstaculoRect>();
                if (_obstaculos != null)
                {
                    foreach (ObstaculoRect o in _obstaculos)
                    {
                        if (EhFisico(o.tipo)) continue;
                        _j0AnotColuna.Add(o);
                    }
                }
                // D-417: cache UNICO das sondas, partilhado por todas as posicoes sondadas.
                HashSet<long> tagsJ0C = _rodadaJ0PreColuna ?? Artemis.BackEnd.Detalhamento.NegociacaoGlobal.TagsDaRodadaJ0(_doc, _view);
                // The prepared cache is copied, so probing never changes the prepared one. The
                // copy is shared by every probe in this call.
                Dictionary<long, Artemis.BackEnd.Detalhamento.VetorJ0> cacheJ0C = _cacheJ0PreColuna != null
                    ? new Dictionary<long, Artemis.BackEnd.Detalhamento.VetorJ0>(_cacheJ0PreColuna)
                    : new Dictionary<long, Artemis.BackEnd.Detalhamento.VetorJ0>();
                // D-417: tags sem posicao sao sondadas e registradas como sem posicao.
                if (resultado.semPosicao != null)
                {
                    foreach (TuboEntry e in resultado.semPosicao)
                    {
                        if (e == null) continue;
                        // Unplaced tags are probed with NaN coordinates and a radius of -1. The
                        // host id is 0 when the entry has no element.
                        Artemis.BackEnd.Detalhamento.SondaJ0 ssC = SondaJ0Coluna(e, double.NaN, double.NaN, -1.0, tagsJ0C, cacheJ0C, paraTagear, true);
                        long hospC = (e.el != null) ? e.ElId : 0L;
                        Artemis.BackEnd.Detalhamento.NegociacaoGlobal.RegistrarSemPosicaoJ0(new Artemis.BackEnd.Detalhamento.SemPosicaoJ0
                        {
                            Motor = "coluna", Hospedeiro = hospC, Testadas = ssC.Testadas, MortasForma = ssC.MortasForma, AceitasCabeca = ssC.AceitasCabeca, Vetadas = ssC.Vetadas,
                            Ms = ssC.Ms, Truncada = ssC.Truncada, RaioMm = ssC.RaioMm, Pulada = ssC.Pulada
                        });
                    }
                }
                foreach (ColunaPosicionada pC in resultado.posicionadas)
                {
                    if (pC == null || pC.entry == null || pC.leque == null || pC.leque.Count == 0) continue;
                    // The radius is the largest candidate distance, taken from the wide fan when
                    // it is non-empty and otherwise from the fan. For example, distances 3, 7.5
                    // and 5 give 7.5. Because the maximum starts at 0, negative distances never
                    // count.
                    double MaxDistC = 0.0;
                    foreach (PossibilidadeTag pcC in (pC.lequeAmplo != null && pC.lequeAmplo.Count > 0) ? pC.lequeAmplo : pC.leque)
                    {
                        if (pcC == null) continue;
                        if (pcC.distMm > MaxDistC) MaxDistC = pcC.distMm;
                    }
                    // The probe is centred on the fan's first candidate.
                    Artemis.BackEnd.Detalhamento.SondaJ0 sC = SondaJ0Coluna(pC.entry, pC.leque[0].u, pC.leque[0].v, MaxDistC, tagsJ0C, cacheJ0C, paraTagear, false);
                    _j0SondaColuna[pC.entry] = sC;
                }
            }
            catch (Artemis.BackEnd.Detalhamento.CancelamentoDoLote) { throw; }
            catch { }
            finally { _j0AnotColuna = null; }
        }
    }
}
