/*
 * Holds small helper classes for the pipe tagging pass of Detalhamento, each bundling the values a
 * lambda, callback or task needs and exposing them as methods. PassadaLequeTubo plans one tag per
 * prepared pipe into a queue (MontarFila), then closes that queue by registering anchors and
 * negotiating between tags (FecharFila). FecharAposFase1 and VooTubos run those steps after
 * waiting on a task. GravacaoTubos then inserts the planned tags and runs arrows, clash correction
 * and logging in a fixed order. All state is shared through fields of the owning Detalhamento
 * (dono), such as _lequeNaVagaAgora, _escolhasNegoTubo and _lequeFalhas, so these helpers only
 * make sense while that instance is in the middle of a pass.
 */
namespace DetalharTubos
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.Threading.Tasks;
    using Artemis.BackEnd.Detalhamento;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;

    public partial class Detalhamento
    {
        /// <summary>
        /// Stateless selectors and predicates handed out as delegates; since none hold state, the
        /// single shared Instancia serves every caller.
        /// </summary>
        private sealed class FuncoesSoltas
        {
            public static readonly FuncoesSoltas Instancia = new FuncoesSoltas();

            internal Plano PlanoDoPar(ValueTuple<Plano, ElementId> x)
            {
                return x.Item1;
            }

            /// <summary>
            /// Null-safe: false when sc is null or its Sym is null. SymValido gives the same
            /// result, while SymDe does no null check and throws on a null sc.
            /// </summary>
            internal bool TemSym(SymClass sc)
            {
                return ((sc != null) ? sc.Sym : null) != null;
            }

            internal FamilySymbol SymDe(SymClass sc)
            {
                return sc.Sym;
            }

            internal bool SymValido(SymClass s)
            {
                return s != null && s.Sym != null;
            }

            internal bool NaoNulo(Plano x)
            {
                return x != null;
            }

            /// <summary>
            /// Returns the fan size as a double so it can serve as a numeric key; throws if leque
            /// is null.
            /// </summary>
            internal double TamanhoLeque(EscolhaTuboNego c)
            {
                return c.leque.Count;
            }

            internal int Identidade(int m)
            {
                return m;
            }

            /// <summary>
            /// Orders pairs by key ascending only; two pairs with equal keys compare as 0 whatever
            /// their arrays hold.
            /// </summary>
            internal int CompararPorChave(KeyValuePair<long, double[]> a, KeyValuePair<long, double[]> b)
            {
                return a.Key.CompareTo(b.Key);
            }

            internal int IndiceIgual(int i)
            {
                return i;
            }

            internal int IndiceMesmo(int i)
            {
                return i;
            }

            internal bool Eh3D(ViewFamilyType t)
            {
                return t.ViewFamily == ViewFamily.ThreeDimensional;
            }

            /// <summary>
            /// A junction passes when Pontas has at least two entries; TemPontasSuficientes applies
            /// the identical test.
            /// </summary>
            internal bool TemDuasPontas(ConferenciaSetas.Juncao j)
            {
                return j.Pontas.Count >= 2;
            }

            internal bool TemPontasSuficientes(ConferenciaSetas.Juncao j)
            {
                return j.Pontas.Count >= 2;
            }

            /// <summary>
            /// Invariant culture keeps the id digits free of locale-specific formatting.
            /// </summary>
            internal string IdDoPar(KeyValuePair<long, int> pa)
            {
                return pa.Key.ToString(CultureInfo.InvariantCulture);
            }

            internal string IdDaJuncao(ConferenciaSetas.Juncao j)
            {
                return j.Id.ToString(CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// The pipe ids are the keys of Pontas, deduplicated so a pipe listed under several
            /// ends appears only once in Tubos.
            /// </summary>
            internal JuncaoFluxo FluxoDaJuncao(ConferenciaSetas.Juncao j)
            {
                return new JuncaoFluxo
                {
                    Juncao = j.Id,
                    Tubos = j.Pontas.Select((KeyValuePair<long, int> p) => p.Key).Distinct().ToArray()
                };
            }
        }

        /// <summary>
        /// Per-pipe values shared by every model sweep on that pipe: midpoint in u/v and as XYZ,
        /// pipe direction components and the step size.
        /// </summary>
        private sealed class VarreduraTubo
        {
            public Detalhamento dono;

            public Element pipe;

            public double uMid;

            public double vMid;

            public XYZ mid;

            public double duPipe;

            public double dvPipe;

            public double passoF1;

            /// <summary>
            /// Asks the owner to measure this symbol on this pipe. The result is null when no
            /// measurement is available, otherwise the first tuple component. s must be non-null.
            /// </summary>
            internal double? LarguraMedida(SymClass s)
            {
                (double, double, double, double)? dim = dono.ObterDimensoesMedidas(s.Sym, pipe);
                if (!dim.HasValue)
                {
                    return null;
                }
                return dim.Value.Item1;
            }
        }

        /// <summary>
        /// Binds one candidate model's size, measured dimensions and base offsets to a
        /// VarreduraTubo, so the same sweep can be repeated with different ignore sets.
        /// </summary>
        private sealed class VarreduraModelo
        {
            public SymClass symSel;

            public double w;

            public double h;

            public (double, double, double, double)? dim;

            public double uBase;

            public double vBase;

            public double aabbHU;

            public double aabbHV;

            public double maxAlong;

            public VarreduraTubo varredura;

            /// <summary>
            /// Forwards every bound value to VarrerAoLongo and adds only the ignore set. dim must
            /// hold a value, since reading dim.Value on an empty nullable throws
            /// InvalidOperationException.
            /// </summary>
            internal Plano VarrerIgnorando(HashSet<long> ign)
            {
                return varredura.dono.VarrerAoLongo(varredura.pipe, symSel.Sym, w, h, dim.Value.Item3, dim.Value.Item4, uBase, vBase, varredura.uMid, varredura.vMid, varredura.mid, varredura.duPipe, varredura.dvPipe, aabbHU, aabbHV, varredura.passoF1, maxAlong, ign);
            }
        }

        /// <summary>
        /// Angle helpers over candidate indices, used to rank or filter them.
        /// </summary>
        private sealed class RepresentanteTubo
        {
            public IList<double> angulos;

            public Func<int, double> ang;

            /// <summary>
            /// Reads angulos directly with a bounds check, unlike the other members, which go
            /// through the ang delegate. Example: with a 3-element list, i = 3 or i = -1 gives NaN,
            /// as does a null list.
            /// </summary>
            internal double Angulo(int i)
            {
                return (angulos != null && i >= 0 && i < angulos.Count) ? angulos[i] : double.NaN;
            }

            internal double Prioridade(int i)
            {
                return Detalhamento.PrioridadeDaEscolhaDoRepresentanteTubo(ang(i));
            }

            internal double Desvio(int i)
            {
                return Detalhamento.DesvioDoRepresentanteTubo(ang(i));
            }

            /// <summary>
            /// Gives 0 for a finite angle and 1 for NaN or infinity, so an ascending sort on this
            /// key puts finite angles first.
            /// </summary>
            internal int NaoFinito(int i)
            {
                if (!double.IsNaN(ang(i)) && !double.IsInfinity(ang(i)))
                {
                    return 0;
                }
                return 1;
            }

            internal bool NaoEhPontaSobrePonta(int i)
            {
                return !Detalhamento.EhPontaSobrePontaTubo(ang(i));
            }

            internal bool NaoEhPontaSobrePontaOutra(int i)
            {
                return !Detalhamento.EhPontaSobrePontaTubo(ang(i));
            }
        }

        /// <summary>
        /// Captures index r0 so a filter keeps every index except that one.
        /// </summary>
        private sealed class ExcluiIndice
        {
            public int r0;

            internal bool Diferente(int i)
            {
                return i != r0;
            }
        }

        /// <summary>
        /// State for one fan pass over one view: the prepared pipes, the queue being built, the
        /// session context and a completion source that tells waiters when the starts are ready.
        /// </summary>
        private sealed class PassadaLequeTubo
        {
            public bool ehSessao;

            public bool d466Sessao;

            public Detalhamento dono;

            public long vid;

            public List<PreparoTagTubo> pres;

            public List<ItemFilaTubo> fila;

            public ContextoPassadasTubo ctx;

            public TaskCompletionSource<bool> startsProntos;

            public List<Plano> entries;

            /// <summary>
            /// Order matters here: starts from earlier passes are injected before the engine is
            /// started, and only for a session pass outside d466 mode. The engine, fan and timing
            /// counters are reset before any pipe is planned.
            /// </summary>
            internal void MontarFila()
            {
                if (ehSessao && !d466Sessao)
                {
                    dono.InjetarStartsAnterioresTubo(vid);
                }
                dono.IniciarMotorTubos();
                dono._d466SessaoTubo = d466Sessao;
                dono._d466LequeTubo.Clear();
                // Baseline count of tags already placed, taken before this pass adds any.
                dono._d466N0TagsColocadas = dono._tagsColocadas.Count;
                long _t = Stopwatch.GetTimestamp();
                dono._perfTotalTubo = dono._perfSentidoTubo = dono._perfInclTubo = dono._perfModelosTubo = dono._perfDiagTubo = 0L;
                dono._perfNTubo = 0;
                dono._perfFluxo0Tubo = dono._fluxoTicks;
                foreach (PreparoTagTubo pre in pres)
                {
                    // Checked once per pipe, so a cancellation stops the loop between pipes and
                    // not in the middle of planning one.
                    CancelamentoRapido.AbortarSeCancelado();
                    // Snapshots taken before planning, so afterwards the code can tell whether
                    // this pipe added a negotiation choice without adding a fan failure.
                    int escolhasAntes = dono._escolhasNegoTubo.Count;
                    int lequeFalhas = dono._lequeFalhas;
                    // Cleared per pipe so arrow geometry from the previous pipe never carries over
                    // into this item.
                    dono._textoNaoCoubeTubo = false;
                    dono._geoFlechaTubo = null;
                    long _tp = Stopwatch.GetTimestamp();
                    Plano plano = dono.PlanejarTagDoPreparo(pre);
                    dono._perfTotalTubo += Stopwatch.GetTimestamp() - _tp;
                    dono._perfNTubo++;
                    // Takes the newest choice only if the list grew and no fan failure occurred.
                    // Example: 4 choices before and 5 after with failures unchanged picks index 4.
                    // If failures rose from 1 to 2, escolha is null.
                    EscolhaTuboNego escolha = (dono._escolhasNegoTubo.Count > escolhasAntes && dono._lequeFalhas == lequeFalhas) ? dono._escolhasNegoTubo[dono._escolhasNegoTubo.Count - 1] : null;
                    long _td = Stopwatch.GetTimestamp();
                    if (plano == null)
                    {
                        dono.DiagnosticarTuboSemPosicao(pre.Pipe);
                    }
                    dono._perfDiagTubo += Stopwatch.GetTimestamp() - _td;
                    // Every pipe gets a queue item, even when plano is null; Flecha is kept only
                    // when the text did not fit.
                    fila.Add(new ItemFilaTubo
                    {
                        Pipe = pre.Pipe,
                        Start = plano,
                        Esc = escolha,
                        Flecha = (dono._textoNaoCoubeTubo ? dono._geoFlechaTubo : null)
                    });
                }
                dono.LogPerfTubo(_t);
            }

            internal void FecharFila()
            {
                // Adaptation runs in try/finally so the session flag and the fan are cleared even
                // if it throws. Previous starts and planned obstacles are then reloaded on top of
                // the adapted queue.
                if (d466Sessao)
                {
                    try
                    {
                        dono.AdaptarSessaoD466Tubo(fila, vid);
                    }
                    finally
                    {
                        dono._d466SessaoTubo = false;
                        dono._d466LequeTubo.Clear();
                    }
                    dono.InjetarStartsAnterioresTubo(vid);
                    dono.ObstaculosPlanejadosTubo(vid);
                }
                // Non-null starts are registered as anchors when there are sessions and this is
                // either not a session pass or not the last session. If _sessaoTubo is not in the
                // list, IndexOf returns -1, which also qualifies. Errors here are swallowed so
                // negotiation still runs.
                if (ctx != null && ctx.Sessoes.Count > 0 && (!ehSessao || ctx.Sessoes.IndexOf(dono._sessaoTubo) < ctx.Sessoes.Count - 1))
                {
                    try
                    {
                        List<Plano> ancoras = new List<Plano>();
                        foreach (ItemFilaTubo item in fila)
                        {
                            if (item.Start != null)
                            {
                                ancoras.Add(item.Start);
                            }
                        }
                        dono.RegistrarStartTubo(ancoras);
                    }
                    catch
                    {
                    }
                }
                // Signals that the starts are ready before negotiation begins. TrySetResult makes
                // the later calls with false harmless once this has succeeded.
                startsProntos.TrySetResult(true);
                // Set only for the duration of NegociarEFecharTubos; the finally clears it even
                // when negotiation throws.
                dono._soNucleoNaVagaTubo = true;
                try
                {
                    dono.NegociarEFecharTubos(fila, entries);
                }
                finally
                {
                    dono._soNucleoNaVagaTubo = false;
                }
                // What follows only logs conflict statistics for d466 sessions.
                if (!d466Sessao)
                {
                    return;
                }
                try
                {
                    int invertidas = 0;
                    int comNotaNoStart = 0;
                    int fechadas = 0;
                    int somaNotaFinal = 0;
                    // For each closed item (with a fan and idx >= 0), counts whether its final
                    // option has a positive nota and sums those notas. It also counts items whose
                    // starting option had one. Example: final notas 0, 2, 3 give invertidas 2 and
                    // soma 5.
                    foreach (ItemFilaTubo item in fila)
                    {
                        if (item != null && item.Esc != null && item.Esc.leque != null && item.Esc.idx >= 0)
                        {
                            fechadas++;
                            PossibilidadeTagTubo final = item.Esc.leque[item.Esc.idx];
                            if (final.nota > 0)
                            {
                                invertidas++;
                                somaNotaFinal += final.nota;
                            }
                            // idxPartida is bounds-checked here before indexing, while idx is read
                            // without that check.
                            if (item.Esc.idxPartida >= 0 && item.Esc.idxPartida < item.Esc.leque.Count && item.Esc.leque[item.Esc.idxPartida].nota > 0)
                            {
                                comNotaNoStart++;
                            }
                        }
                    }
                    Detalhamento.LogTubo("  [D-466] (tubo, " + dono.MotorPlanejadasTubo() + ") DEPOIS da negociacao: " + invertidas + " de " + fechadas + " tag(s) com nota de conflito (soma " + somaNotaFinal + "); no START eram " + comNotaNoStart);
                }
                catch
                {
                }
            }

            /// <summary>
            /// If planning throws, startsProntos is completed with false so waiters are released,
            /// and the exception is rethrown. On success, startsProntos is left open for FecharFila
            /// to complete.
            /// </summary>
            internal void MontarFilaNaVaga()
            {
                dono._lequeNaVagaAgora = true;
                try
                {
                    MontarFila();
                }
                catch
                {
                    startsProntos.TrySetResult(false);
                    throw;
                }
                finally
                {
                    dono._lequeNaVagaAgora = false;
                }
            }

            /// <summary>
            /// Runs both phases under the flag. The finally's TrySetResult(false) has no effect
            /// once FecharFila has set true, but it releases waiters if a failure happened earlier.
            /// </summary>
            internal void MontarEFecharNaVaga()
            {
                dono._lequeNaVagaAgora = true;
                try
                {
                    MontarFila();
                    FecharFila();
                }
                finally
                {
                    startsProntos.TrySetResult(false);
                    dono._lequeNaVagaAgora = false;
                    if (dono._apiNaVagaTubo > 0)
                    {
                        Detalhamento.LogTubo("  [TUBO-LEQUE-VAGA] ATENCAO: " + dono._apiNaVagaTubo + " leitura(s) da API dentro da vaga (id/tipo nao guardado)");
                    }
                }
            }

            /// <summary>
            /// The pending action is taken and cleared before it is invoked, so it runs at most
            /// once per assignment. Arrow candidates are then gathered from the queue.
            /// </summary>
            internal void ColherResto()
            {
                Action restoDaVagaTubo = dono._restoDaVagaTubo;
                dono._restoDaVagaTubo = null;
                restoDaVagaTubo?.Invoke();
                dono.ColherCandidatosFlechaTubo(fila);
            }
        }

        /// <summary>
        /// Runs FecharFila once phase one's task has finished.
        /// </summary>
        private sealed class FecharAposFase1
        {
            public Task fase1T;

            public PassadaLequeTubo passada;

            internal void Executar()
            {
                // Blocks until phase one ends; GetResult rethrows that task's exception, in which
                // case the queue is never closed here.
                fase1T.GetAwaiter().GetResult();
                passada.dono._lequeNaVagaAgora = true;
                try
                {
                    passada.FecharFila();
                }
                finally
                {
                    passada.startsProntos.TrySetResult(false);
                    passada.dono._lequeNaVagaAgora = false;
                    if (passada.dono._apiNaVagaTubo > 0)
                    {
                        Detalhamento.LogTubo("  [TUBO-LEQUE-VAGA] ATENCAO: " + passada.dono._apiNaVagaTubo + " leitura(s) da API dentro da vaga (id/tipo nao guardado)");
                    }
                }
            }
        }

        private sealed class ConferenciaInclinacao
        {
            public Dictionary<long, XYZ[]> p0s;

            public Dictionary<long, int> lado;

            /// <summary>
            /// Ends are in feet, and 304.8 converts them to millimetres. A pipe counts as sloped
            /// only with a horizontal run of at least 50 mm, a rise of at least 2 mm and a ratio of
            /// at least 0.002. Example: 1000 mm run and 2 mm rise gives exactly 0.002, so true; a
            /// 40 mm run gives false whatever the rise. Unknown pipes give false.
            /// </summary>
            internal bool Inclinado(KeyValuePair<long, int> pa)
            {
                if (!p0s.TryGetValue(pa.Key, out XYZ[] p))
                {
                    return false;
                }
                double dz = Math.Abs(p[0].Z - p[1].Z) * 304.8;
                double dxy = Math.Sqrt(Math.Pow(p[0].X - p[1].X, 2.0) + Math.Pow(p[0].Y - p[1].Y, 2.0)) * 304.8;
                if (dxy >= 50.0 && dz >= 2.0)
                {
                    return dz / dxy >= 0.002;
                }
                return false;
            }

            /// <summary>
            /// "sai" when lado maps the key to the pair's own value; otherwise "chega", including
            /// when the key is missing.
            /// </summary>
            internal string Descrever(KeyValuePair<long, int> pa)
            {
                int l;
                return pa.Key.ToString(CultureInfo.InvariantCulture) + "(" + ((lado.TryGetValue(pa.Key, out l) && l == pa.Value) ? "sai" : "chega") + ")";
            }
        }

        /// <summary>
        /// Writes one view's planned tags into the model and then runs the follow-up corrections
        /// and summaries.
        /// </summary>
        private sealed class GravacaoTubos
        {
            public TempoPorEtapa.Voltas vF3;

            public Detalhamento dono;

            public List<Plano> entries;

            public List<Element> paraTagear;

            public int nHorizontais;

            /// <summary>
            /// GravarDireto, GravarSemVoo and GravarAposVoo all reduce to Gravar; only
            /// GravarReiniciando resets the timer first.
            /// </summary>
            internal Autodesk.Revit.UI.Result GravarDireto()
            {
                return Gravar();
            }

            internal Autodesk.Revit.UI.Result GravarSemVoo()
            {
                return Gravar();
            }

            internal Autodesk.Revit.UI.Result GravarReiniciando()
            {
                vF3.Reiniciar();
                return Gravar();
            }

            internal void RegistrarPlanejadas()
            {
                dono.RegistrarPlanejadasTubo(entries);
            }

            internal Autodesk.Revit.UI.Result GravarAposVoo()
            {
                return Gravar();
            }

            /// <summary>
            /// The order is fixed: the engine is finalized before arrows and moves are applied,
            /// tags are inserted before clash correction, and head snapshots are taken at five
            /// points (before and after the D386 moves, after insertion, after clash correction, at
            /// the end) and compared in LogMovidasMv.
            /// </summary>
            internal Autodesk.Revit.UI.Result Gravar()
            {
                dono.FinalizarMotorTubos();
                vF3.Marca("C_motor");
                dono.SomarGulosoNoCardTubo();
                dono.GarantirPontaDeSetaDaTagTubo(entries);
                dono.MostrarEfeitoTentativasTubo(entries);
                Dictionary<long, Tuple<XYZ, bool>> snaAntes = dono.SnapCabecasMv();
                dono.AplicarMovidasD386();
                Dictionary<long, Tuple<XYZ, bool>> snaDepois = dono.SnapCabecasMv();
                // Failures in this log are swallowed so the write continues.
                try
                {
                    if (dono._d386Tentados > 0 || dono._movidasD386.Count > 0)
                    {
                        dono.LogRenegociarD386();
                    }
                }
                catch
                {
                }
                vF3.Marca("C_seta_efeito_d386");
                // The inserted (plan, id) pairs drive everything after this: saving, registration,
                // clash correction and flow arrows.
                List<(Plano, ElementId)> ok = dono.InserirTags(entries);
                Dictionary<long, Tuple<XYZ, bool>> snaInserida = dono.SnapCabecasMv();
                vF3.Marca("G_inserir");
                Detalhamento.LogTubo("  [REAPLICA] (tubo) gravar: " + dono.GuardarTubo(ok.Select(((Plano, ElementId) x) => x.Item1), paraTagear));
                vF3.Marca("M_guardar_reaplica");
                dono.RegistrarTagsDaPassadaTubo(entries.Count, ok);
                // Heads are registered only when a crop polygon set exists.
                if (dono._recorteTuboPolis != null)
                {
                    dono.RegistrarCabecasD296(ok);
                }
                EfeitoTentativas.Pulso();
                // Configuration is reloaded right before correction so the correction reads the
                // current settings.
                dono.CarregarCfgCorrigirChoqueTubo();
                dono.CorrigirChoquePosInsercaoTubo(ok);
                Dictionary<long, Tuple<XYZ, bool>> snaDepoisChoque = dono.SnapCabecasMv();
                vF3.Marca("G_corrigir_choque");
                dono.LogResumoMotorTubos(entries.Count, nHorizontais);
                Detalhamento.LogTubo(dono.ResumoFluxoInvertidoD313());
                dono.LogResumoLequeTubo();
                Detalhamento.LogTubo(dono.ResumoGeomVisivelTubo());
                Detalhamento.LogTubo(dono.ResumoConexaoTrechosTubo());
                Detalhamento.LogTubo(dono.ResumoZonaConectorTubo());
                Detalhamento.LogTubo(dono.ResumoNotaTubo());
                Detalhamento.LogTubo(dono.ResumoApertoPontaTubo());
                Detalhamento.LogTubo(dono.ResumoModelosTubo());
                string resumoVertical = dono.ResumoVerticalSemInclinacaoD282(entries);
                if (resumoVertical != null)
                {
                    Detalhamento.LogTubo(resumoVertical);
                }
                Detalhamento.LogTubo(dono.ResumoGiroTubo());
                Detalhamento.LogTubo(dono.ResumoChoqueTubo(entries, ok));
                dono.LancarFlechasDeFluxoTubo(ok);
                dono.CorrigirBordaDoRecorteFinalD296(dono._idsDaPassadaTubo);
                dono.LogMovidasMv(new Dictionary<long, Tuple<XYZ, bool>>[] { snaAntes, snaDepois, snaInserida, snaDepoisChoque, dono.SnapCabecasMv() });
                Detalhamento.LogTubo(dono.ResumoBordaFinalD296());
                Detalhamento.LogTubo(dono.MedirTagsFinaisNoRecorteTubo(dono._idsDaPassadaTubo));
                if (dono._tuboCurtoAoLeque > 0)
                {
                    Detalhamento.LogTubo(dono.ResumoCurtoFlechaTubo());
                }
                // Returns Succeeded whenever the steps above complete; exceptions are not caught
                // here and propagate to the caller.
                return Autodesk.Revit.UI.Result.Succeeded;
            }
        }

        /// <summary>
        /// Holds a background planning task with the actions that finish and write it.
        /// </summary>
        private sealed class VooTubos
        {
            public Task tarefa;

            public Action resto;

            public Action planejarT;

            public Func<Autodesk.Revit.UI.Result> gravarT;

            public GravacaoTubos gravacao;

            /// <summary>
            /// Resets the timer, blocks on the task (rethrowing its exception), then runs resto and
            /// registers the planned entries; resto must be non-null.
            /// </summary>
            internal void Esperar()
            {
                gravacao.vF3.Reiniciar();
                tarefa.GetAwaiter().GetResult();
                gravacao.vF3.Marca("voo_espera");
                resto();
                gravacao.dono.RegistrarPlanejadasTubo(gravacao.entries);
            }

            /// <summary>
            /// Planning and writing run one after the other on the calling thread.
            /// </summary>
            internal Autodesk.Revit.UI.Result PlanejarEGravar()
            {
                planejarT();
                return gravarT();
            }
        }

        /// <summary>
        /// Union-find over n negotiation choices; congelado marks choices whose option is fixed at
        /// idx.
        /// </summary>
        private sealed class UniaoComponentes
        {
            public int[] pai;

            public Func<int, int> raiz;

            public bool[] congelado;

            public List<EscolhaTuboNego> cols;

            public int[] idx;

            public int n;

            public Func<HashSet<int>, List<PossibilidadeTagTubo>> fixosFora;

            /// <summary>
            /// Path compression: each visited node is repointed straight to its root. Recursion
            /// goes through the raiz delegate. With raiz bound to Raiz and pai = [0,0,1], Raiz(2)
            /// sets pai[1] = 0 and pai[2] = 0 and returns 0.
            /// </summary>
            internal int Raiz(int x)
            {
                if (pai[x] != x)
                {
                    return pai[x] = raiz(pai[x]);
                }
                return x;
            }

            /// <summary>
            /// Collects the current option of every frozen choice not in excl; a null excl counts
            /// every frozen choice.
            /// </summary>
            internal List<PossibilidadeTagTubo> FixosFora(HashSet<int> excl)
            {
                List<PossibilidadeTagTubo> ocupa = new List<PossibilidadeTagTubo>();
                for (int m = 0; m < n; m++)
                {
                    if (congelado[m] && (excl == null || !excl.Contains(m)))
                    {
                        ocupa.Add(cols[m].leque[idx[m]]);
                    }
                }
                return ocupa;
            }
        }

        /// <summary>
        /// Binds the current component's members so fixosFora leaves out the component's own frozen
        /// choices.
        /// </summary>
        private sealed class ComponenteAtual
        {
            public HashSet<int> compAqui;

            public UniaoComponentes uniao;

            internal List<PossibilidadeTagTubo> FixosFora()
            {
                return uniao.fixosFora(compAqui);
            }
        }

        private sealed partial class NegociacaoTubo
        {
            public Detalhamento dono;

            public List<EscolhaTuboNego> cols;

            public bool negociou;

            public List<Plano> entries;

            public List<ItemFilaTubo> fila;

            public int semTag;

            /// <summary>
            /// Skipped entirely when any fan failed in this view. Cancellation is rethrown; any
            /// other exception returns every choice to idxPartida, so tags stay at their start and
            /// negociou stays false.
            /// </summary>
            internal void Negociar()
            {
                if (dono._lequeFalhas > 0)
                {
                    Detalhamento.LogTubo(string.Format("  [NEGOCIA-TUBO] PULADA: {0} tubo(s) cairam no guloso nesta vista (o leque FALHOU - ver [LEQUE-TUBO]); as tags ficam no START (= o guloso de hoje).", dono._lequeFalhas));
                    return;
                }
                try
                {
                    dono.NegociarEntreTagsTubo(cols);
                    negociou = true;
                }
                catch (CancelamentoDoLote)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    foreach (EscolhaTuboNego c2 in cols)
                    {
                        c2.idx = c2.idxPartida;
                    }
                    Detalhamento.LogTubo(string.Format("  [NEGOCIA-TUBO] FALHOU ({0}: {1}) - as tags ficaram no START (o guloso), que e valido. O desenho sai; o arranjo e que nao foi negociado.", ex.GetType().Name, ex.Message));
                }
            }
        }
    }
}
