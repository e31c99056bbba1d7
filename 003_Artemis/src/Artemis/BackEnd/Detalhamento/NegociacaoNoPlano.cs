/*
 * Chooses, for each view, which registered alternative placement every movable tag takes, so that
 * weighted clashes against already planned fixed tags and among the batch's own tags go down.
 * Engines register a Provedor per view, and piece bodies are added per view. Negociar, or the
 * background thread fed by Aprofundar, snapshots the providers and runs NegociarNucleo. The core
 * precomputes clashes with the fixed tags through a uniform grid, runs a randomized local search
 * with restarts and family locks, optionally improves preferences, then records the chosen indices
 * as pending. AplicarPendentes later hands those indices to each provider's Aplicar. Static state
 * is shared under _lk, with _pressa under its own lock, and IniciarLote must run first in each
 * batch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Negociação das tags entre os motores, NO PLANO da vista. Cada motor registra, por vista, as
    /// alternativas de posição de cada tag (com o ranking de preferência dele). A negociação busca a
    /// combinação com menos choque entre as tags do lote e as fixas que já estão planejadas na vista
    /// (o mesmo juiz de choque do motor), e só fica com a nova se ela não sobe o total de choque.
    ///
    /// COMO: cada tag que choca busca, entre as alternativas dela, a que dá menos choque com tudo em
    /// volta (fixas e lote); no empate vale a melhor preferência. Sem melhora por muito tempo, volta ao
    /// melhor conjunto e perturba parte das candidatas. Com tempo sobrando, repete travando uma família
    /// de motores por vez (dv_nego_plano_variacoes). No fim, cada tag trocada volta pra original (ou pra
    /// uma de preferência melhor) quando isso não sobe o choque dela.
    ///
    /// dv_nego_plano_qualidade: depois do choque, tenta aproximar cada tag da preferida do motor sem
    /// subir o choque (com folga extra dv_nego_plano_q_folga_mm, teto dv_nego_plano_q_ms); com
    /// dv_nego_plano_lns, mexe em grupos de vizinhas ao mesmo tempo.
    /// dv_nego_plano_desempate_corpo e dv_nego_plano_acessorio_ao_lado tiram tags de cima do corpo das
    /// peças (ou aproximam o acessório da âncora) sem choque novo; se o total subir, é desfeito.
    /// dv_nego_plano_ms é o teto de tempo da negociação de cada vista; dv_aprofundar continua a busca
    /// em segundo plano e só troca o resultado se ele melhorar.
    /// </summary>
    public static class NegociacaoNoPlano
    {
        /// <summary>
        /// One tag's choices as an engine hands them in. Alvo together with the engine name forms
        /// the key that keeps this tag out of the fixed set. It also names the piece whose own body
        /// the tag may cover.
        /// </summary>
        public sealed class Alternativas
        {
            public long Alvo;
            /// <summary>
            /// Index into Formas of the form in use. The core clamps it into range, so -1 reads as
            /// 0. AplicarPendentes rewrites it only after the provider's Aplicar returns.
            /// </summary>
            public int Atual;
            public List<FormaTag> Formas = new List<FormaTag>();
            /// <summary>
            /// Preference per form, where lower is better. It is read only when its count equals
            /// Formas.Count; otherwise each form's index is its rank. Ranks of 100000 or more are
            /// never taken on a random tie and are skipped by the body and accessory moves.
            /// </summary>
            public List<int> Rank = new List<int>();
        }

        /// <summary>
        /// One engine's contribution to one view. Registrar keeps at most one entry per Motor name
        /// in each view and replaces the older one.
        /// </summary>
        public sealed class Provedor
        {
            public string Motor;
            /// <summary>
            /// Receives one index per entry of Tags, including the unchanged ones, which carry
            /// their Atual. It is called only from AplicarPendentes.
            /// </summary>
            public Action<IList<int>> Aplicar;
            public List<Alternativas> Tags = new List<Alternativas>();
            /// <summary>Motor que só negocia choque: as tags dele ficam fora da busca de qualidade.</summary>
            public bool SoConflito;
        }

        /// <summary>
        /// Guards every dictionary and counter of the class except _pressa. _pressa has its own
        /// lock, so Apressar never waits on negotiation bookkeeping.
        /// </summary>
        private static readonly object _lk = new object();
        /// <summary>
        /// View id to registered providers. Every reader copies the list under the lock, so the
        /// search works on a snapshot even if an engine registers again meanwhile.
        /// </summary>
        private static readonly Dictionary<long, List<Provedor>> _porVista = new Dictionary<long, List<Provedor>>();
        /// <summary>
        /// Accepted result per view, waiting for AplicarPendentes. It holds only providers whose
        /// chosen indices differ from their Atual. A better background result overwrites it.
        /// </summary>
        private static readonly Dictionary<long, List<KeyValuePair<Provedor, int[]>>> _pendentes
            = new Dictionary<long, List<KeyValuePair<Provedor, int[]>>>();
        // Vistas apressadas: o Revit está esperando por elas.
        private static readonly HashSet<long> _pressa = new HashSet<long>();
        // Corpo de peça da vista (id da peça -> u0,v0,u1,v1 no plano da elevação, a bbox 2D). Serve pro
        // desempate por corpo de peça: a tag que cai em cima de outra peça vai pra uma alternativa livre.
        private static readonly Dictionary<long, Dictionary<long, double[]>> _corposPeca
            = new Dictionary<long, Dictionary<long, double[]>>();
        /// <summary>
        /// Read from configuration in IniciarLote. While it is false, Registrar, AdicionarCorpoPeca
        /// and Negociar return without doing anything.
        /// </summary>
        public static bool Ligado { get; private set; }
        public static int NotaExtra { get; private set; }
        public static int MaxFormas { get; private set; }
        public static int MaxFormas2 { get; private set; }

        /// <summary>
        /// Marca a vista como apressada: o Revit está esperando. A negociação dela é cortada (fica a de
        /// antes). Idempotente.
        /// </summary>
        public static void Apressar(long vista)
        {
            lock (_pressa)
            {
                // HashSet.Add returns false for a view already marked, so _apressadas counts each
                // view once per batch.
                if (_pressa.Add(vista))
                    _apressadas++;
            }
        }

        private static bool TemPressa(long vista)
        {
            if (EtapasEmVoo.LequeParalelo) return false; // paralelo: cada motor é dono do próprio miolo
            lock (_pressa) return _pressa.Contains(vista);
        }

        /// <summary>Começa a contar um lote do drenar e limpa o que sobrou do lote anterior (se houve).</summary>
        public static void IniciarLote()
        {
            // Settings are read again at every batch start, so a configuration change takes effect
            // at the next IniciarLote.
            Ligado = CfgLeitura.LerBoolCfg("dv_nego_plano", true);
            NotaExtra = Math.Max(0, CfgLeitura.LerIntCfg("dv_nego_plano_nota_extra", 1));
            int mx = CfgLeitura.LerIntCfg("dv_nego_plano_max_formas", 0);
            int m2 = CfgLeitura.LerIntCfg("dv_nego_plano_max_formas_2a", 0);
            // For example, a configured 0 or -3 becomes int.MaxValue, while 25 stays 25.
            MaxFormas = mx <= 0 ? int.MaxValue : mx; // zero ou negativo: sem limite
            MaxFormas2 = m2 <= 0 ? int.MaxValue : m2; // idem
            lock (_pressa)
            {
                _pressa.Clear();
                _apressadas = 0;
            }
            // Stops the previous background thread first (waiting up to 2 s) and resets its state
            // before the foreground dictionaries are cleared.
            IniciarAprofundar();
            lock (_lk)
            {
                _corposPeca.Clear();
                _desempates = 0;
            }
            lock (_lk)
            {
                _porVista.Clear();
                _pendentes.Clear();
                _trocadas = _depois = _antes = _aceitas = _vistas = 0;
                _ms = 0;
                _qTrocadas = _qAceitas = _qVistas = 0;
                _qRankAntes = _qRankDepois = 0;
            }
        }

        /// <summary>Motor entrega o estado da frota de uma vista antes do colar nas tags.</summary>
        public static void Registrar(long vista, Provedor p)
        {
            // A provider with no tags or no Aplicar is dropped silently. A view that only ever
            // gets such providers has no entry, and Negociar returns null for it.
            if (!Ligado || p == null || p.Tags == null || p.Tags.Count == 0 || p.Aplicar == null)
                return;
            lock (_lk)
            {
                List<Provedor> l;
                if (!_porVista.TryGetValue(vista, out l))
                { l = new List<Provedor>(); _porVista[vista] = l; }
                // Matching is by Motor string equality, so a second registration from the same
                // engine replaces the first. Two providers with a null Motor also replace each
                // other.
                l.RemoveAll(x => x.Motor == p.Motor);
                l.Add(p);
            }
        }

        /// <summary>
        /// Returns a copy, or null when nothing is registered, so callers can iterate without
        /// holding _lk.
        /// </summary>
        internal static List<Provedor> ProvedoresDa(long vista)
        {
            lock (_lk)
                return _porVista.TryGetValue(vista, out var l) ? new List<Provedor>(l) : null;
        }

        /// <summary>
        /// Guarda a bbox 2D da peça no plano da elevação (mesma escala e base dos formatos).
        /// </summary>
        public static void AdicionarCorpoPeca(long vista, long peca, double u0, double v0, double u1, double v1)
        {
            if (!Ligado)
                return;
            lock (_lk)
            {
                if (!_corposPeca.TryGetValue(vista, out var d))
                    _corposPeca[vista] = d = new Dictionary<long, double[]>();
                // Stored as [u0, v0, u1, v1]. The overlap tests read indices 0 and 2 as the U
                // range and 1 and 3 as the V range, so they assume u0 <= u1 and v0 <= v1. Adding
                // the same piece again overwrites it.
                d[peca] = new[] { u0, v0, u1, v1 };
            }
        }

        private static List<KeyValuePair<long, double[]>> CorposPecaDa(long vista)
        {
            lock (_lk)
                return _corposPeca.TryGetValue(vista, out var d) ? new List<KeyValuePair<long, double[]>>(d) : null;
        }

        /// <summary>Fachada terminou a vista: o que guardava (motor e resultado) pode ir embora.</summary>
        public static void LimparVista(long vista)
        {
            // Drops the registered providers, the pending result, the piece bodies and the
            // pressure mark. _primeiro and _fechadas are left as they are.
            lock (_lk) { _porVista.Remove(vista); _pendentes.Remove(vista); _corposPeca.Remove(vista); }
            lock (_pressa) _pressa.Remove(vista);
        }

        /// <summary>Aplica nos motores o resultado negociado que ficou pendente para a vista.</summary>
        public static void AplicarPendentes(long vista)
        {
            List<KeyValuePair<Provedor, int[]>> pend;
            lock (_lk)
            {
                // The pending list is taken out under the lock and applied outside it, so Aplicar
                // callbacks never run while _lk is held. A second call for the same view finds
                // nothing.
                if (!_pendentes.TryGetValue(vista, out pend)) return;
                _pendentes.Remove(vista);
            }
            foreach (var kv in pend)
            {
                try
                {
                    // Atual is updated only after Aplicar returns. If Aplicar throws, that
                    // provider keeps its old Atual values, the error is logged, and the other
                    // providers are still applied.
                    kv.Key.Aplicar(kv.Value);
                    for (int i = 0; i < kv.Value.Length; i++)
                        if (kv.Key.Tags[i] != null) kv.Key.Tags[i].Atual = kv.Value[i];
                }
                catch (Exception ex)
                {
                    EtapasEmVoo.Log("NEGO-PLANO vista " + vista + ": ERRO aplicando em " + kv.Key.Motor + " (" + ex.Message + ")");
                }
            }
        }

        /// <summary>
        /// Builds the batch report from the foreground counters. Background results are reported
        /// separately by ResumoAprofundar.
        /// </summary>
        public static string ResumoLote()
        {
            lock (_lk)
                return "NEGO-PLANO lote: (desempate corpo de peca: " + _desempates + " tag(s) foram para o lado) " + _vistas + " vista(s) com choque negociada(s), "
                    + _aceitas + " ficaram com a nova | choques " + _antes + " -> " + _depois
                    + " | " + _trocadas + " tag(s) trocada(s) | " + (_ms / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " s nas vagas | "
                    + _apressadas + " busca(s) cortada(s) porque o Revit ia esperar | "
                    + "QUALIDADE: " + _qVistas + " vista(s) buscadas, " + _qAceitas + " melhoraram, "
                    + _qTrocadas + " tag(s) mais perto da preferida do motor (soma das posicoes no leque " + _qRankAntes + " -> " + _qRankDepois + ")";
        }

        /// <summary>
        /// Batch counters. They are reset in IniciarLote and only increased by NegociarNucleo when
        /// it is not running as the background refinement.
        /// </summary>
        private static int _vistas, _aceitas, _antes, _depois, _trocadas;
        private static long _ms;
        private static int _qVistas, _qAceitas, _qTrocadas;
        private static long _qRankAntes, _qRankDepois;
        /// <summary>Vistas marcadas como apressadas (Revit aguardando) — diagnóstico do lote.</summary>
        private static int _apressadas;
        /// <summary>Tags que trocaram de lado por desempate de corpo de peça (bbox; _corposPeca).</summary>
        private static int _desempates;

        /// <summary>
        /// Groups engine names into lockable families. Any name starting with "tubo" maps to
        /// "tubos", "peca" and "acessorio" share one family, and any other name is its own family.
        /// </summary>
        private static string Familia(string motor)
        {
            if (motor == null) return "?";
            if (motor.StartsWith("tubo")) return "tubos";
            if (motor == "peca" || motor == "acessorio") return "pecas+acessorios";
            if (motor == "coluna") return "colunas";
            if (motor == "conexao") return "conexoes";
            return motor;
        }

        /// <summary>
        /// Total number of alternatives across the items, used only in the grid comparison log.
        /// </summary>
        private static int SomaFormas(List<Item> itens)
        {
            int s = 0;
            foreach (Item it in itens) s += it.F.Length;
            return s;
        }

        /// <summary>
        /// Faz a negociação no plano se a vista tem escolha de tag. Devolve o resumo do que foi negociado,
        /// ou null se a vista não tem o que negociar ou o preparo foi cortado.
        /// </summary>
        public static string Negociar(long vista, int escala)
        {
            // A scale of zero or less is refused, because umMm = escala / 304.8 would make every
            // margin zero or negative.
            if (!Ligado || escala <= 0)
                return null;
            List<Provedor> provs;
            lock (_lk)
            {
                if (!_porVista.TryGetValue(vista, out var l) || l.Count == 0)
                    return null;
                provs = new List<Provedor>(l);
            }
            // Teto de tempo da negociação da vista.
            long teto = Math.Max(100, CfgLeitura.LerIntCfg("dv_nego_plano_ms", 3000));
            // The pressure flag is polled during preparation and during each search loop. In
            // parallel mode TemPressa always answers false, so it never cuts.
            Func<bool> aguardando = () => TemPressa(vista);
            var res = NegociarNucleo(vista, escala, provs, null, teto, aguardando, false, out var pend,
                out int antes, out int depois, out long rAntes, out long rDepois);
            lock (_lk)
            {
                // pend is non-null only when the new result was accepted.
                if (pend != null) _pendentes[vista] = pend;
                // _primeiro stores [clashes, rank sum] whenever a summary came back. After a
                // rejection these are the starting values, so the background run compares against
                // what is actually in effect.
                if (res != null) _primeiro[vista] = new[] { (long)depois, rDepois };
            }
            return res;
        }

        // ===================================================================
        // APROFUNDAR EM SEGUNDO PLANO
        //
        // A negociação do caminho crítico tem teto curto. O segundo plano renegocia a vista numa thread
        // de prioridade baixa, com teto maior (dv_aprofundar_ms), e só deixa pendente o resultado se ele
        // melhorar o da 1a negociação (menos choque, ou o mesmo choque com preferência melhor). Vista que
        // a fachada já fechou não recebe o resultado.
        // ===================================================================
        public static bool AprofundarLigado { get; private set; }

        /// <summary>
        /// Starts the background refinement thread for a new batch. It is turned off when the
        /// negotiation is off, in deterministic mode, or when dv_aprofundar is false.
        /// </summary>
        private static void IniciarAprofundar()
        {
            PararAprofundar();
            AprofundarLigado = Ligado && !RelogioMotor.Deterministico
                                      && CfgLeitura.LerBoolCfg("dv_aprofundar", true);
            lock (_lk)
            {
                _primeiro.Clear();
                _fechadas.Clear();
                _aVistas = _aMelhoraram = _aChoqueA = _aChoqueD = _aCortadas = 0;
                _aMs = _aRankA = _aRankD = 0;
            }
            if (!AprofundarLigado)
                return;
            _pararAprof = false;
            // Each batch gets a fresh queue. The old one was completed by PararAprofundar and is
            // never reused by the new thread.
            _filaAprof = new BlockingCollection<long[]>(new ConcurrentQueue<long[]>());
            // Lowest priority keeps it from competing with the foreground work, and IsBackground
            // lets the process end without joining it.
            _thAprof = new Thread(LacoAprofundar) { IsBackground = true, Priority = ThreadPriority.Lowest, Name = "Artemis aprofundar" };
            _thAprof.Start();
        }

        /// <summary>
        /// Encerra o segundo plano. Pode ser chamado sem ninguém ter chamado Iniciar.
        /// </summary>
        public static void PararAprofundar()
        {
            // Sets the stop flag, then completes the queue so that GetConsumingEnumerable ends,
            // then waits up to 2 s. Errors are swallowed, and the queue field keeps the completed
            // queue.
            _pararAprof = true;
            try { if (_filaAprof != null && !_filaAprof.IsAddingCompleted) _filaAprof.CompleteAdding(); } catch { }
            try { if (_thAprof != null && _thAprof.IsAlive) _thAprof.Join(2000); } catch { }
            _thAprof = null;
        }

        /// <summary>Põe a vista na fila do segundo plano.</summary>
        public static void Aprofundar(long vista, int escala)
        {
            if (!AprofundarLigado || _filaAprof == null || escala <= 0)
                return;
            // The item packs the view and the scale into one long[2]. Add on a completed queue
            // throws InvalidOperationException, which is swallowed here, so a call after stopping
            // does nothing.
            try { _filaAprof.Add(new[] { vista, (long)escala }); } catch { }
        }

        /// <summary>
        /// A fachada fechou a vista: o segundo plano não a negocia mais e descarta o que ainda achar nela.
        /// </summary>
        public static void Fechar(long vista)
        {
            // _fechadas is cleared only in IniciarAprofundar, so a view closed here stays closed
            // to the background thread for the rest of the batch.
            lock (_lk) _fechadas.Add(vista);
        }

        private static bool Fechada(long vista) { lock (_lk) return _fechadas.Contains(vista); }

        private static void LacoAprofundar()
        {
            var fila = _filaAprof; // fixa: Parar troca o campo quando chama de novo
            try
            {
                // Blocks until an item arrives or CompleteAdding is called. Views are handled one
                // at a time, in queue order.
                foreach (long[] trab in fila.GetConsumingEnumerable())
                {
                    // The stop flag wins over items still queued: the remaining items are skipped.
                    if (_pararAprof) break;
                    long vista = trab[0];
                    int escala = (int)trab[1];
                    if (Fechada(vista)) continue;
                    List<Provedor> provs;
                    lock (_lk)
                    {
                        // A view with no providers, for example after LimparVista, is skipped. The
                        // continue leaves the lock and moves to the next queued item.
                        if (!_porVista.TryGetValue(vista, out var l) || l.Count == 0) continue;
                        provs = new List<Provedor>(l);
                    }
                    var cro = Stopwatch.StartNew();
                    try
                    {
                        // Background budget: 20000 ms by default, never below 500 ms.
                        long teto = Math.Max(500, CfgLeitura.LerIntCfg("dv_aprofundar_ms", 20000));
                        // It stops when the thread is asked to stop or the view is closed.
                        // retoque=true forces the quality pass and leaves the batch counters
                        // alone. The fixed nonzero seed gives a random sequence different from the
                        // foreground run, which uses 0.
                        var res = NegociarNucleo(vista, escala, provs, null, teto,
                            () => _pararAprof || Fechada(vista), true, out var pend, out int antes, out int depois,
                            out long rAntes, out long rDepois, 1540483477);
                        lock (_lk)
                        {
                            _aVistas++;
                            _aMs += cro.ElapsedMilliseconds;
                            // The closed check is repeated after the search, because the view may
                            // have closed while it ran.
                            if (_fechadas.Contains(vista))
                            {
                                // A fachada já fechou a vista: o resultado não vale mais.
                                _aCortadas++;
                                continue;
                            }
                            if (pend == null || res == null) continue;
                            long rAntes0 = antes; long rDepois0 = rAntes;
                            // Without a first result recorded, the baseline is this run's own
                            // starting clashes and rank sum.
                            if (_primeiro.TryGetValue(vista, out var p)) { rAntes0 = p[0]; rDepois0 = p[1]; }
                            // Fewer clashes wins, or equal clashes with a lower rank sum. Example:
                            // a baseline of 3 clashes and rank 10 is beaten by 3 and 8, or by 2
                            // and 15, but not by 3 and 10.
                            bool melhor = depois < rAntes0 || (depois == rAntes0 && rDepois < rDepois0);
                            if (!melhor)
                                continue;
                            _pendentes[vista] = pend;       // a fachada aplica esta
                            // A later background run of the same view must beat this result, not
                            // the first one.
                            _primeiro[vista] = new[] { (long)depois, rDepois }; // a próxima melhoria compara com esta
                            _aMelhoraram++;
                            // Batch totals of the improvement, reported by ResumoAprofundar.
                            _aChoqueA += (int)rAntes0; _aChoqueD += depois;
                            _aRankA += rDepois0; _aRankD += rDepois;
                        }
                        // The summary is logged outside the lock.
                        EtapasEmVoo.Log("APROFUNDAR " + res);
                    }
                    catch (Exception ex)
                    {
                        EtapasEmVoo.Log("APROFUNDAR vista " + vista + ": ERRO " + ex.GetType().Name + ": " + ex.Message);
                    }
                }
            }
            catch { /* CompleteAdding | fila já descartada: GetConsumingEnumerable acabou */ }
        }

        /// <summary>
        /// Reports what the background thread did in this batch, reading its counters under _lk.
        /// </summary>
        public static string ResumoAprofundar()
        {
            lock (_lk)
                return "APROFUNDAR lote: " + _aVistas + " vista(s) aprofundada(s), " + _aMelhoraram + " melhoraram a 1a negociacao (choques " + _aChoqueA + " -> " + _aChoqueD + ", preferencia " + _aRankA + " -> " + _aRankD + "), " + _aCortadas + " cortada(s) pela gravacao | " + (_aMs / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " s na thread";
        }

        private static readonly Dictionary<long, long[]> _primeiro = new Dictionary<long, long[]>(); // vista: [choque,rank] da negociação que vale
        private static readonly HashSet<long> _fechadas = new HashSet<long>();                       // vistas que a fachada fechou
        /// <summary>
        /// Volatile because the caller's thread writes it while the background thread reads it.
        /// </summary>
        private static volatile bool _pararAprof;
        private static BlockingCollection<long[]> _filaAprof;
        private static Thread _thAprof;
        private static int _aVistas, _aMelhoraram, _aChoqueA, _aChoqueD, _aCortadas;
        private static long _aRankA, _aRankD, _aMs;

        /// <summary>
        /// Índice espacial em grade uniforme dos envelopes: a consulta devolve, ordenados, os índices
        /// que podem tocar o retângulo pedido. Envelope grande demais fica numa lista à parte e sai
        /// em toda consulta.
        /// </summary>
        private sealed class GradeEnv
        {
            /// <summary>
            /// The grid origin is the lowest envelope corner, without the margin, so cell indices
            /// can be negative by about one cell.
            /// </summary>
            private double _u0, _v0;
            private double _cel = 1;
            private readonly Dictionary<long, List<int>> _cels = new Dictionary<long, List<int>>();
            private readonly List<int> _grandes = new List<int>();
            /// <summary>
            /// Stamp-based dedup. Each query gets a new _carimbo, and an index already stamped with
            /// it is not added again, even if its envelope spans many cells. The array is cleared
            /// only when the stamp reaches int.MaxValue.
            /// </summary>
            private int[] _marca;
            private int _carimbo;
            private int _n;

            /// <summary>
            /// Packs two cell coordinates into one key: iu goes into the high 32 bits and iv is
            /// masked to the low 32 bits. A negative iv therefore cannot spill into iu's half.
            /// </summary>
            private static long K(long iu, long iv)
            {
                return (iu << 32) ^ (iv & 0xFFFFFFFFL);
            }

            public static GradeEnv Montar(int n, Func<int, double> u0, Func<int, double> u1, Func<int, double> v0, Func<int, double> v1, double folga)
            {
                // _marca has at least one slot, so an empty grid can still be queried. Such a
                // query returns an empty list.
                var g = new GradeEnv { _marca = new int[Math.Max(1, n)], _n = Math.Max(0, n) };
                if (n == 0)
                    return g;
                var tamanhos = new List<double>(n);
                double minU = double.MaxValue, minV = double.MaxValue;
                for (int i = 0; i < n; i++)
                {
                    // Each envelope's size is its larger side plus the margin on both sides.
                    tamanhos.Add(Math.Max(u1(i) - u0(i), v1(i) - v0(i)) + 2 * folga);
                    if (u0(i) < minU) minU = u0(i);
                    if (v0(i) < minV) minV = v0(i);
                }
                tamanhos.Sort();
                // The cell is twice the median size. Example: sizes 2, 3 and 10 sort to a median
                // of 3, giving a cell of 6. The 1e-6 floor keeps zero-size envelopes from giving a
                // zero divisor.
                g._cel = Math.Max(tamanhos[tamanhos.Count / 2] * 2, 1e-6);
                g._u0 = minU;
                g._v0 = minV;
                for (int i = 0; i < n; i++)
                {
                    // The cell range is padded by the margin, so an index stored here is found by
                    // any query rectangle that comes within the margin of its envelope.
                    long iu0 = (long)Math.Floor((u0(i) - folga - g._u0) / g._cel);
                    long iu1 = (long)Math.Floor((u1(i) + folga - g._u0) / g._cel);
                    long iv0 = (long)Math.Floor((v0(i) - folga - g._v0) / g._cel);
                    long iv1 = (long)Math.Floor((v1(i) + folga - g._v0) / g._cel);
                    // An envelope spanning more than 64 cells on either axis is kept in _grandes
                    // instead of filling thousands of cells. Every query returns it.
                    if (iu1 - iu0 > 64 || iv1 - iv0 > 64)
                    {
                        g._grandes.Add(i);
                        continue;
                    }
                    for (long iu = iu0; iu <= iu1; iu++)
                        for (long iv = iv0; iv <= iv1; iv++)
                        {
                            long chave = K(iu, iv);
                            if (!g._cels.TryGetValue(chave, out var l))
                                g._cels[chave] = l = new List<int>();
                            l.Add(i);
                        }
                }
                return g;
            }

            public void Consultar(double u0, double u1, double v0, double v1, List<int> saida)
            {
                saida.Clear();
                if (++_carimbo == int.MaxValue)
                {
                    Array.Clear(_marca, 0, _marca.Length);
                    _carimbo = 1;
                }
                foreach (int i in _grandes)
                {
                    if (_marca[i] == _carimbo) continue;
                    _marca[i] = _carimbo;
                    saida.Add(i);
                }
                // The query rectangle is used as given. The callers pad it by the margin
                // themselves.
                long iu0 = (long)Math.Floor((u0 - _u0) / _cel);
                long iu1 = (long)Math.Floor((u1 - _u0) / _cel);
                long iv0 = (long)Math.Floor((v0 - _v0) / _cel);
                long iv1 = (long)Math.Floor((v1 - _v0) / _cel);
                // A query over more than 16384 cells returns every index from 0 to n-1, which is
                // already in order.
                if ((iu1 - iu0 + 1) * (iv1 - iv0 + 1) > 16384)
                {
                    // consulta que cobre células demais: devolve tudo
                    saida.Clear();
                    for (int i = 0; i < _n; i++) saida.Add(i);
                    return;
                }
                for (long iu = iu0; iu <= iu1; iu++)
                    for (long iv = iv0; iv <= iv1; iv++)
                    {
                        if (!_cels.TryGetValue(K(iu, iv), out var l)) continue;
                        foreach (int i in l)
                        {
                            if (_marca[i] == _carimbo) continue;
                            _marca[i] = _carimbo;
                            saida.Add(i);
                        }
                    }
                // Sorted, so grid results come in the same ascending order as a linear scan. This
                // keeps the iteration order repeatable and lets neighbor lists be compared element
                // by element.
                saida.Sort();
            }
        }

        /// <summary>
        /// Working copy of one movable tag. Orig is the clamped Atual, Cur is the form being tried,
        /// R holds the ranks, and the envelope is the union over all alternatives.
        /// </summary>
        private sealed class Item
        {
            public Provedor P;
            public int IdxNoProv;
            public FormaTag[] F;
            public int Orig;
            public int Cur;
            public int[] R;
            public bool Q; // entra na busca de qualidade (e no LNS)
            // Envelope de todas as alternativas da tag.
            public double EU0, EU1, EV0, EV1;
            /// <summary>
            /// A null form gets 1000, so the search and the restores practically never pick it.
            /// </summary>
            public int[] Fix;          // Fix[k]: choques da alternativa k com as fixas
            /// <summary>
            /// Neighbor lists are in ascending index order. Only items listed here are ever checked
            /// for clashes with this one.
            /// </summary>
            public List<int> Viz = new List<int>(); // itens com envelope encostando no deste
        }

        /// <summary>
        /// Núcleo da negociação: negocia SOMENTE com as `provs` dadas; as tags já planejadas na vista que
        /// o lote não cobre (ou as `fixasDadas`, quando vierem) valem como fixas. Devolve o resumo da
        /// vista, ou null quando não havia o que negociar ou o preparo foi cortado. Com `retoque` (o
        /// segundo plano) a busca de qualidade é sempre feita e os contadores do lote não mudam.
        /// </summary>
        internal static string NegociarNucleo(long vista, int escala, List<Provedor> provs, List<FormaTag> fixasDadas,
            long teto, Func<bool> parar, bool retoque, out List<KeyValuePair<Provedor, int[]>> pendOut,
            out int antesOut, out int depoisOut, out long rankAntesOut, out long rankDepoisOut, int semente = 0)
        {
            // The outs start at zero, so every early null return reports nothing.
            pendOut = null; antesOut = depoisOut = 0; rankAntesOut = rankDepoisOut = 0;
            var sw = Stopwatch.StartNew();
            // No modo determinístico o relógio é o trabalho contado (consultas do juiz), não o de parede.
            long trab = 0;
            bool deterministico = RelogioMotor.Deterministico;
            long trabPorMs = Math.Max(1, CfgLeitura.LerIntCfg("dv_nego_plano_trab_por_ms", 2000));
            // In deterministic mode, time is counted work. Example: trab 6000 with the default
            // 2000 per ms reads as 3 ms, the same on any machine.
            Func<long> ms = deterministico ? (() => trab / trabPorMs) : (Func<long>)(() => sw.ElapsedMilliseconds);
            if (deterministico)
            {
                parar = () => false; // interrupção externa tiraria a repetibilidade
                // Ordem estável dos motores.
                provs = provs.OrderBy(pv => pv.Motor ?? "", StringComparer.Ordinal).ToList();
            }
            double umMm = escala / 304.8; // 1 mm no papel em unidades do modelo

            // Itens móveis.
            var itens = new List<Item>();
            var lote = new HashSet<string>(StringComparer.Ordinal);
            foreach (Provedor p in provs)
            {
                for (int k = 0; k < p.Tags.Count; k++)
                {
                    Alternativas a = p.Tags[k];
                    if (a == null || a.Formas == null || a.Formas.Count == 0) continue;
                    // A stale Atual is clamped: -1 becomes 0, and 9 with four forms becomes 3.
                    var it = new Item { P = p, IdxNoProv = k, F = a.Formas.ToArray(), Orig = Math.Max(0, Math.Min(a.Atual, a.Formas.Count - 1)) };
                    it.Cur = it.Orig;
                    it.R = new int[it.F.Length];
                    for (int i = 0; i < it.R.Length; i++)
                        it.R[i] = (a.Rank != null && a.Rank.Count == it.F.Length) ? a.Rank[i] : i;
                    it.Q = !p.SoConflito;
                    // The envelope starts inverted. If every form is null it stays inverted and
                    // never overlaps anything.
                    it.EU0 = it.EV0 = double.MaxValue; it.EU1 = it.EV1 = double.MinValue;
                    foreach (FormaTag f in it.F)
                    {
                        if (f == null) continue;
                        if (f.EnvUMin < it.EU0) it.EU0 = f.EnvUMin;
                        if (f.EnvUMax > it.EU1) it.EU1 = f.EnvUMax;
                        if (f.EnvVMin < it.EV0) it.EV0 = f.EnvVMin;
                        if (f.EnvVMax > it.EV1) it.EV1 = f.EnvVMax;
                    }
                    itens.Add(it);
                    // The Motor|Alvo key keeps this tag out of the planned tags that become fixed.
                    lote.Add(p.Motor + "|" + a.Alvo);
                }
            }
            if (itens.Count < 2)
                return null; // uma tag sozinha não tem com quem negociar

            // Fixas.
            var fixas = new List<FormaTag>();
            // Given fixed tags replace the planned ones. Otherwise every planned tag in the view
            // that is not part of this batch is fixed.
            if (fixasDadas != null) fixas.AddRange(fixasDadas);
            else
                foreach (TagsPlanejadas.Planejada z in TagsPlanejadas.Todas(vista))
                    if (z != null && z.Forma != null && !lote.Contains(z.Motor + "|" + z.Alvo))
                        fixas.Add(z.Forma);

            // A margin of 1 mm on paper, used by every envelope prefilter and by the grid.
            double folga = umMm;
            bool graduada = CfgLeitura.LerBoolCfg("dv_nego_plano_graduada", true);
            // Tolerância da gravidade graduada.
            double tolG = 0.05 * umMm;
            // Índice espacial (grade) pra consultar as fixas; com conferir, faz os dois e compara.
            bool usarGrade = CfgLeitura.LerBoolCfg("dv_nego_plano_grade", true);
            bool conferir = CfgLeitura.LerBoolCfg("dv_nego_plano_grade_conferir", false);
            GradeEnv grade = null;
            long msGrade = 0, msLista = 0;
            // Both flags are plain bools, so | means the same as ||. The grid is built when it is
            // used or when the two methods are being compared.
            if (usarGrade | conferir)
            {
                var ogrd = Stopwatch.StartNew();
                grade = GradeEnv.Montar(fixas.Count,
                    i => fixas[i].EnvUMin, i => fixas[i].EnvUMax, i => fixas[i].EnvVMin, i => fixas[i].EnvVMax, folga);
                msGrade += ogrd.ElapsedMilliseconds;
            }
            var saida = new List<int>();
            bool divergiuCusto = false;
            foreach (Item it in itens)
            {
                it.Fix = new int[it.F.Length];
                for (int k = 0; k < it.F.Length; k++)
                {
                    FormaTag A = it.F[k];
                    if (A == null) { it.Fix[k] = 1000; continue; } // cortada: nunca vira a escolhida
                    int n = 0, nalt = -1;
                    // The linear scan runs when the grid is off or when comparing. Otherwise nalt
                    // stays -1 and no comparison is made.
                    if (!usarGrade | conferir)
                    {
                        var o = Stopwatch.StartNew();
                        n = 0;
                        foreach (FormaTag B in fixas)
                        {
                            // A cheap envelope test skips pairs further apart than the margin
                            // before the clash judge is called.
                            if (B.EnvUMax + folga < A.EnvUMin || B.EnvUMin - folga > A.EnvUMax ||
                                B.EnvVMax + folga < A.EnvVMin || B.EnvVMin - folga > A.EnvVMax) continue;
                            trab++;
                            // With graduada, each clash adds its Gravidade weight; otherwise it
                            // adds 1.
                            if (JuizGlobal.Choca(A, B, 0, umMm))
                                n += graduada ? PlanejadasAnteriores.Gravidade(A, B, tolG, tolG) : 1;
                        }
                        nalt = n;
                        msLista += o.ElapsedMilliseconds;
                    }
                    if (grade != null)
                    {
                        var o = Stopwatch.StartNew();
                        int na = 0;
                        grade.Consultar(A.EnvUMin - folga, A.EnvUMax + folga, A.EnvVMin - folga, A.EnvVMax + folga, saida);
                        foreach (int i in saida)
                        {
                            FormaTag B = fixas[i];
                            if (B.EnvUMax + folga < A.EnvUMin || B.EnvUMin - folga > A.EnvUMax ||
                                B.EnvVMax + folga < A.EnvVMin || B.EnvVMin - folga > A.EnvVMax) continue;
                            trab++;
                            if (JuizGlobal.Choca(A, B, 0, umMm))
                                na += graduada ? PlanejadasAnteriores.Gravidade(A, B, tolG, tolG) : 1;
                        }
                        msGrade += o.ElapsedMilliseconds;
                        if (nalt >= 0 && nalt != na) divergiuCusto = true;
                        // When comparing, any difference sets the flag for the log, and the
                        // counted value comes from whichever method is in use.
                        n = usarGrade ? na : nalt;
                    }
                    it.Fix[k] = n;
                }
                // Checked once per item. Aborting here returns null, stores nothing pending, and
                // leaves the previous placement in effect.
                if (ms() > teto || parar())
                {
                    EtapasEmVoo.Log("NEGO-PLANO vista " + vista + ": preparo "
                        + (ms() > teto ? "passou do teto" : "cortado pela pressa (o Revit ia esperar)") + " (" + sw.ElapsedMilliseconds + " ms, " + itens.Count + " tags) - fica a de antes");
                    return null; // passou o teto no preparo
                }
            }

            // Vizinhança: quais pares de itens se tocam, por envelope (lista ou grade).
            long msVizLista = 0, msVizGrade = 0;
            bool divergiuVizinhanca = false;
            List<int>[] viz = null;
            // O(n²) pairwise envelope test. Each list comes out ascending, because i is visited in
            // increasing order and j runs upward.
            if (!usarGrade | conferir)
            {
                var sq = Stopwatch.StartNew();
                viz = new List<int>[itens.Count];
                for (int i = 0; i < itens.Count; i++) viz[i] = new List<int>();
                for (int i = 0; i < itens.Count; i++)
                    for (int j = i + 1; j < itens.Count; j++)
                    {
                        Item A = itens[i], B = itens[j];
                        if (A.EU1 + folga < B.EU0 || A.EU0 - folga > B.EU1 ||
                            A.EV1 + folga < B.EV0 || A.EV0 - folga > B.EV1) continue;
                        viz[i].Add(j);
                        viz[j].Add(i);
                    }
                msVizLista = sq.ElapsedMilliseconds;
            }
            if (usarGrade | conferir)
            {
                var sq = Stopwatch.StartNew();
                var grd = GradeEnv.Montar(itens.Count,
                    i => itens[i].EU0, i => itens[i].EU1, i => itens[i].EV0, i => itens[i].EV1, folga);
                var candG = new List<int>();
                for (int i = 0; i < itens.Count; i++)
                {
                    Item A = itens[i];
                    var li = new List<int>();
                    grd.Consultar(A.EU0 - folga, A.EU1 + folga, A.EV0 - folga, A.EV1 + folga, candG);
                    foreach (int j in candG)
                    {
                        if (j == i) continue;
                        Item B = itens[j];
                        if (A.EU1 + folga < B.EU0 || A.EU0 - folga > B.EU1 ||
                            A.EV1 + folga < B.EV0 || A.EV0 - folga > B.EV1) continue;
                        li.Add(j);
                    }
                    // Sorted, so it can be compared element by element with the list built above.
                    li.Sort();
                    if (viz != null && !divergiuVizinhanca)
                    {
                        if (li.Count != viz[i].Count) divergiuVizinhanca = true;
                        else for (int k = 0; k < li.Count; k++)
                            if (li[k] != viz[i][k]) { divergiuVizinhanca = true; break; }
                    }
                    // The grid neighbor lists are kept only when the grid is in use. When only
                    // comparing, the list results are used below.
                    if (usarGrade) A.Viz = li;
                }
                msVizGrade = sq.ElapsedMilliseconds;
            }
            if (!usarGrade)
                for (int i = 0; i < itens.Count; i++) itens[i].Viz = viz[i];
            if (conferir)
                EtapasEmVoo.Log("NEGO-GRADE vista " + vista + ": " + itens.Count + " tags moveis (" + SomaFormas(itens)
                    + " formas), " + fixas.Count + " fixas | choques com as fixas: lista " + msLista + " ms x grade " + msGrade + " ms, " + (divergiuCusto ? "DIFERENTE" : "igual")
                    + " | vizinhanca: lista " + msVizLista + " ms x grade " + msVizGrade + " ms, " + (divergiuVizinhanca ? "DIFERENTE" : "igual") + " | usando a " + (usarGrade ? "grade" : "lista"));

            // O juiz do xadrez, memorizado (cada par de formas tem um resultado só pela vista).
            var memo = new Dictionary<long, int>();
            // Pair clash weight between item i in form k and item j in form l. The pair is first
            // ordered so that i <= j, so (i,k,j,l) and (j,l,i,k) share one memo entry. Each index
            // sits in a 16-bit field of the key. trab counts every call, cached or not.
            Func<int, int, int, int, int> grav = (i, k, j, l) =>
            {
                trab++;
                if (i > j) { int t = i; i = j; j = t; t = k; k = l; l = t; }
                long chave = ((((long)i << 16 | (uint)k) << 16 | (uint)j) << 16 | (uint)l);
                if (memo.TryGetValue(chave, out var g)) return g;
                FormaTag A = itens[i].F[k], B = itens[j].F[l];
                g = (A != null && B != null
                     && !(A.EnvUMax + folga < B.EnvUMin || A.EnvUMin - folga > B.EnvUMax || A.EnvVMax + folga < B.EnvVMin || A.EnvVMin - folga > B.EnvVMax)
                     && JuizGlobal.Choca(A, B, 0, umMm))
                    ? (graduada ? PlanejadasAnteriores.Gravidade(A, B, tolG, tolG) : 1) : 0;
                memo[chave] = g;
                return g;
            };
            Func<int, int, int, int, bool> choca = (i, k, j, l) => grav(i, k, j, l) > 0;
            // Cost of item i in form k against the current forms of its neighbors: Fix[k] plus
            // each neighbor's weight.
            Func<int, int, int> custo = (i, k) =>
            {
                Item it = itens[i];
                int c = it.Fix[k];
                foreach (int jj in it.Viz) c += grav(i, k, jj, itens[jj].Cur);
                return c;
            };
            // Total clash weight: every item's fixed clashes plus each neighbor pair counted once
            // (jj > i). Because grav is symmetric, changing one item's form changes this total by
            // exactly the change in that item's custo.
            Func<int> global = () =>
            {
                int t = 0;
                for (int i = 0; i < itens.Count; i++)
                {
                    t += itens[i].Fix[itens[i].Cur];
                    foreach (int jj in itens[i].Viz)
                        if (jj > i) t += grav(i, itens[i].Cur, jj, itens[jj].Cur);
                }
                return t;
            };

            int tot0 = global();
            // The quality pass is forced in background refinement and otherwise depends on
            // configuration.
            bool extra = retoque || CfgLeitura.LerBoolCfg("dv_nego_plano_qualidade", false);
            // The body tie-break needs piece bodies for the view, even when there is no clash.
            bool desempate = CfgLeitura.LerBoolCfg("dv_nego_plano_desempate_corpo", true) && CorposPecaDa(vista) != null;
            if (tot0 == 0 && !extra && !desempate) return null; // sem choque e sem mais nada a fazer: sai em silêncio

            // Soma das posições no leque (preferência) da formação original.
            long rank0 = 0;
            // Rank sum of the original forms, the baseline for the preference comparison.
            foreach (Item rank1 in itens) rank0 += rank1.R[rank1.Orig];

            // The low 31 bits of the view id XOR the seed, so the same view and seed replay the
            // same random choices.
            var rndS = new Random(unchecked((int)(vista & 0x7fffffff) ^ semente));
            var melhor = new int[itens.Count];
            // melhor and mel hold the best assignment and total seen across all variations. A
            // later variation only replaces them by strictly beating mel.
            for (int i = 0; i < itens.Count; i++) melhor[i] = itens[i].Cur;
            int mel = tot0;
            int atual = tot0, semMelh = 0, nrod = 0, semTroca = 0;
            var cand = new List<int>();
            var familiasLote = new List<string>();
            foreach (Item fi0 in itens) { var fam0 = Familia(fi0.P.Motor); if (!familiasLote.Contains(fam0)) familiasLote.Add(fam0); }
            // Variações: a primeira com todos móveis; as outras travam uma família de motores por vez.
            var variacoes = new List<string> { null };
            // Families are added in the order their first item appears, which is stable in
            // deterministic mode because providers were sorted.
            if (CfgLeitura.LerBoolCfg("dv_nego_plano_variacoes", true))
                variacoes.AddRange(familiasLote);
            int iVar = 0;
            string travada = null;
            // The budget is split evenly. Example: teto 3000 with the all-movable variation plus
            // two families gives 1000 ms per variation.
            long msPorVar = teto / Math.Max(1, variacoes.Count);
            long inicioVar = ms();
            string descMelhor = "todos moveis";
            int nVar = 1;

            // ===================================================================
            // O xadrez: uma tag que choca, sorteada, busca a posição dela que dá o menor choque
            // (contra as fixas e contra as outras do lote), e vai pra lá.
            // ===================================================================
            while (mel > 0 && ms() < teto && !parar())
            {
                // A new variation starts again from the original forms, but mel and melhor are
                // kept, so the best of all variations survives.
                if (ms() - inicioVar > msPorVar && iVar + 1 < variacoes.Count)
                {
                    // próxima variação: recomeça da formação original com outra família travada
                    iVar++;
                    nVar++;
                    travada = variacoes[iVar];
                    inicioVar = ms();
                    for (int i = 0; i < itens.Count; i++) itens[i].Cur = itens[i].Orig;
                    atual = global();
                    semMelh = 0;
                    semTroca = 0;
                }
                nrod++;
                cand.Clear();
                // Candidates are items that have a choice, are not in the locked family, and still
                // have a nonzero cost.
                for (int i = 0; i < itens.Count; i++)
                    if (itens[i].F.Length > 1 && (travada == null || Familia(itens[i].P.Motor) != travada)
                        && custo(i, itens[i].Cur) > 0)
                        cand.Add(i);
                if (cand.Count == 0)
                {
                    // With no clashing candidate left, setting inicioVar far back forces the
                    // switch to the next variation on the next loop. On the last variation the
                    // search ends.
                    if (iVar + 1 >= variacoes.Count) break;
                    inicioVar = -msPorVar - 1; // força a próxima variação
                    continue;
                }
                int ic = cand[rndS.Next(cand.Count)];
                Item it = itens[ic];
                int c0 = custo(ic, it.Cur);
                int bk = it.Cur, bc = c0;
                for (int k = 0; k < it.F.Length; k++)
                {
                    if (k == it.Cur || it.F[k] == null) continue;
                    int c = custo(ic, k);
                    // A move is taken on strictly lower cost. On equal cost with a move already
                    // picked, the better rank wins. On a tie with the current form, with no move
                    // picked yet, there is a 15% chance of a sideways move, and only to ranks
                    // below 100000.
                    if (c < bc
                        || (c == bc && bk != it.Cur && it.R[k] < it.R[bk])
                        || (c == bc && bk == it.Cur && it.R[k] < 100000 && rndS.NextDouble() < 0.15))
                    { bc = c; bk = k; }
                }
                if (bk != it.Cur)
                {
                    it.Cur = bk;
                    // The total is updated by the item's own change in cost, which equals the
                    // change in global.
                    atual += bc - c0;
                    semTroca = 0;
                }
                else if (++semTroca > 200 + 20 * itens.Count)
                {
                    if (iVar + 1 >= variacoes.Count) break;
                    inicioVar = -msPorVar - 1;
                    semTroca = 0;
                    continue;
                }
                if (atual < mel)
                {
                    mel = atual;
                    for (int i = 0; i < itens.Count; i++) melhor[i] = itens[i].Cur;
                    semMelh = 0;
                    descMelhor = travada == null ? "todos moveis" : travada + " travada";
                }
                else if (++semMelh > 40 + 4 * itens.Count)
                {
                    // sem melhora: volta ao melhor e perturba parte das candidatas
                    for (int i = 0; i < itens.Count; i++) itens[i].Cur = melhor[i];
                    for (int n = 0; n < Math.Max(1, cand.Count / 3); n++)
                    {
                        int ip = cand[rndS.Next(cand.Count)];
                        if (itens[ip].F.Length > 1 && (travada == null || Familia(itens[ip].P.Motor) != travada))
                            itens[ip].Cur = rndS.Next(itens[ip].F.Length);
                    }
                    atual = global();
                    semMelh = 0;
                }
            }
            // Later steps start from the best assignment found, not from wherever the search
            // stopped.
            for (int i = 0; i < itens.Count; i++) itens[i].Cur = melhor[i];

            // Tag trocada volta pra original, ou pra uma de preferência melhor, se o choque dela não sobe.
            if (mel < tot0)
            {
                // Two passes, because returning one tag changes its neighbors' costs and can make
                // another return possible. Each step is taken only if it does not raise the item's
                // cost, so the total never rises.
                for (int passe = 0; passe < 2; passe++)
                    for (int i = 0; i < itens.Count; i++)
                    {
                        Item it = itens[i];
                        if (it.Cur == it.Orig) continue;
                        int cAtual = custo(i, it.Cur);
                        if (custo(i, it.Orig) <= cAtual)
                        {
                            it.Cur = it.Orig;
                            continue;
                        }
                        // Otherwise the best-ranked form that is preferred over the current one
                        // and costs no more is used.
                        int bk = -1;
                        for (int k = 0; k < it.F.Length; k++)
                            if (k != it.Cur && it.F[k] != null && it.R[k] < it.R[it.Cur]
                                && (bk < 0 || it.R[k] < it.R[bk]) && custo(i, k) <= cAtual)
                                bk = k;
                        if (bk >= 0) it.Cur = bk;
                    }
            }

            // ===================================================================
            // QUALIDADE: aproxima cada tag da preferida do motor sem subir o choque.
            // ===================================================================
            int passosQ = 0;
            string descLns = "";
            if (extra)
            {
                // Extra margin for the quality judge, in mm on paper: 1 by default, never
                // negative.
                double folgaQ = Math.Max(0, CfgLeitura.LerDoubleCfg("dv_nego_plano_q_folga_mm", 1)) * umMm;
                var memoQ = new Dictionary<long, bool>();
                // Clash test with the extra margin. It is boolean and has its own memo, because
                // the same pair can differ from grav with the wider margin.
                Func<int, int, int, int, bool> chocaQ = (i2, k2, j2, l2) =>
                {
                    trab++;
                    if (i2 > j2) { int t = i2; i2 = j2; j2 = t; t = k2; k2 = l2; l2 = t; }
                    long chave = ((((long)i2 << 16 | (uint)k2) << 16 | (uint)j2) << 16 | (uint)l2);
                    if (memoQ.TryGetValue(chave, out var res)) return res;
                    FormaTag A = itens[i2].F[k2], B = itens[j2].F[l2];
                    double fq = folgaQ + folga;
                    res = A != null && B != null
                          && !(A.EnvUMax + fq < B.EnvUMin || A.EnvUMin - fq > B.EnvUMax || A.EnvVMax + fq < B.EnvVMin || A.EnvVMin - fq > B.EnvVMax)
                          && JuizGlobal.Choca(A, B, folgaQ, umMm);
                    memoQ[chave] = res;
                    return res;
                };
                // Fixed clashes (the weighted value, without the extra margin) plus one per
                // neighbor that clashes with the extra margin.
                Func<int, int, int> custoQ = (i2, k2) =>
                {
                    Item iq = itens[i2];
                    int c = iq.Fix[k2];
                    foreach (int jj in iq.Viz)
                        if (chocaQ(i2, k2, jj, itens[jj].Cur)) c++;
                    return c;
                };
                // The quality pass has its own deadline counted from now, at least 100 ms.
                long fimQ = ms() + Math.Max(100, CfgLeitura.LerIntCfg("dv_nego_plano_q_ms", 2000));
                var ordem = new List<int>();
                for (int i = 0; i < itens.Count; i++) ordem.Add(i);
                bool mudou = true;
                while (mudou && ms() < fimQ && !parar())
                {
                    mudou = false;
                    // Fisher–Yates shuffle, so every pass visits the items in a new random order.
                    for (int a = ordem.Count - 1; a > 0; a--)
                    {
                        int b = rndS.Next(a + 1);
                        int t = ordem[a]; ordem[a] = ordem[b]; ordem[b] = t;
                    }
                    foreach (int idx in ordem)
                    {
                        if (ms() >= fimQ || parar()) break;
                        Item it = itens[idx];
                        if (!it.Q || it.F.Length < 2) continue;
                        int cq = custoQ(idx, it.Cur);
                        int rk = it.R[it.Cur];
                        int cc = custo(idx, it.Cur);
                        int bk = -1, bR = rk;
                        // Takes the best-ranked form preferred over the current one that raises
                        // neither the margin cost nor the plain cost. The total therefore never
                        // rises.
                        for (int k = 0; k < it.F.Length; k++)
                            if (it.F[k] != null && it.R[k] < bR && custoQ(idx, k) <= cq && custo(idx, k) <= cc)
                            { bk = k; bR = it.R[k]; }
                        if (bk >= 0)
                        {
                            it.Cur = bk;
                            mudou = true;
                            passosQ++;
                            continue;
                        }
                        // Troca em dupla: a tag vai pra uma preferida que choca com uma vizinha, e a
                        // vizinha sai do caminho se a soma das preferências melhora e o total não sobe.
                        var alts = new List<int>();
                        for (int k = 0; k < it.F.Length; k++)
                            if (it.F[k] != null && it.R[k] < rk && it.Fix[k] <= it.Fix[it.Cur]) alts.Add(k);
                        alts.Sort((p1, p2) => it.R[p1].CompareTo(it.R[p2]));
                        foreach (int ka in alts)
                        {
                            // Only a form that adds exactly one margin clash, which must be with a
                            // neighbor the current form did not touch.
                            if (custoQ(idx, ka) != cq + 1) continue;
                            int jv = -1;
                            foreach (int jj in it.Viz)
                                if (chocaQ(idx, ka, jj, itens[jj].Cur) && !chocaQ(idx, it.Cur, jj, itens[jj].Cur)) { jv = jj; break; }
                            if (jv < 0 || !itens[jv].Q || itens[jv].F.Length < 2) continue;
                            Item outro = itens[jv];
                            int antigo = it.Cur;
                            int totAntes = global();
                            it.Cur = ka;
                            int cqOutro = custoQ(jv, outro.Cur);
                            int bo = -1, bDelta = 0;
                            for (int ko = 0; ko < outro.F.Length; ko++)
                            {
                                // The neighbor's new form must lower its own margin cost by at
                                // least one while this tag sits in form ka.
                                if (ko == outro.Cur || outro.F[ko] == null || custoQ(jv, ko) > cqOutro - 1) continue;
                                // Change in the pair's rank sum. Example: the tag goes from rank 3
                                // to 1 (-2) and the neighbor from 0 to 1 (+1), giving -1. bDelta
                                // starts at 0, so only a net gain counts.
                                int delta = it.R[ka] - rk + (outro.R[ko] - outro.R[outro.Cur]);
                                if (delta < bDelta) { bDelta = delta; bo = ko; }
                            }
                            if (bo >= 0)
                            {
                                int antigoOutro = outro.Cur;
                                outro.Cur = bo;
                                // The pair is kept only if the plain total did not rise. Otherwise
                                // the neighbor is restored here and the tag below.
                                if (global() <= totAntes)
                                {
                                    mudou = true;
                                    passosQ += 2;
                                    break;
                                }
                                outro.Cur = antigoOutro;
                            }
                            it.Cur = antigo;
                        }
                    }
                }

                // LNS: grupos de vizinhas escolhem juntas a combinação de melhor preferência sem choque entre elas.
                if (CfgLeitura.LerBoolCfg("dv_nego_plano_lns", false))
                {
                    // The background refinement may run LNS until the overall budget if that is
                    // later than the quality deadline.
                    long fimLns = retoque ? Math.Max(fimQ, teto) : fimQ;
                    // The group size is clamped to 2 to 6 (default 4). Each member keeps at most
                    // maxFormasLns candidate forms (at least 4, default 30).
                    int tamGrupo = Math.Max(2, Math.Min(6, CfgLeitura.LerIntCfg("dv_nego_plano_lns_grupo", 4)));
                    int maxFormasLns = Math.Max(4, CfgLeitura.LerIntCfg("dv_nego_plano_lns_formas", 30));
                    var moveis = new List<int>();
                    for (int i = 0; i < itens.Count; i++)
                        if (itens[i].Q && itens[i].F.Length > 1) moveis.Add(i);
                    int semGanho = 0, grupos = 0, melhoraram = 0;
                    var noGrupo = new HashSet<int>();
                    // Stops after 30 × movable + 50 consecutive groups without a gain.
                    while (moveis.Count > 0 && ms() < fimLns && !parar() && semGanho < 30 * moveis.Count + 50)
                    {
                        grupos++;
                        // A random seed item plus up to tamGrupo - 1 of its eligible neighbors,
                        // drawn in shuffled order.
                        int i0 = moveis[rndS.Next(moveis.Count)];
                        var grupo = new List<int> { i0 };
                        var vizQ = new List<int>();
                        foreach (int jj in itens[i0].Viz)
                            if (itens[jj].Q && itens[jj].F.Length > 1) vizQ.Add(jj);
                        for (int a = vizQ.Count - 1; a > 0; a--)
                        {
                            int b = rndS.Next(a + 1);
                            int t = vizQ[a]; vizQ[a] = vizQ[b]; vizQ[b] = t;
                        }
                        foreach (int jj in vizQ)
                        {
                            if (grupo.Count >= tamGrupo) break;
                            grupo.Add(jj);
                        }
                        if (grupo.Count < 2)
                        {
                            semGanho++;
                            continue;
                        }
                        noGrupo.Clear();
                        foreach (int gi in grupo) noGrupo.Add(gi);
                        int G = grupo.Count;
                        // Costs counted only against the fixed tags and against neighbors outside
                        // the group. Clashes inside the group are checked by the search below.
                        Func<int, int, int> custoForaQ = (i2, k2) =>
                        {
                            Item iq = itens[i2];
                            int c = iq.Fix[k2];
                            foreach (int jj in iq.Viz)
                                if (!noGrupo.Contains(jj) && chocaQ(i2, k2, jj, itens[jj].Cur)) c++;
                            return c;
                        };
                        Func<int, int, int> custoFora = (i2, k2) =>
                        {
                            Item iq = itens[i2];
                            int c = iq.Fix[k2];
                            foreach (int jj in iq.Viz)
                                if (!noGrupo.Contains(jj) && choca(i2, k2, jj, itens[jj].Cur)) c++;
                            return c;
                        };
                        var cands = new List<int>[G];
                        var limQ = new int[G];
                        var lim = new int[G];
                        int somaAtual = 0;
                        for (int g = 0; g < G; g++)
                        {
                            Item it = itens[grupo[g]];
                            // The current outside costs are the limits. A candidate form must not
                            // exceed either one, so leaving the group unchanged is always allowed.
                            limQ[g] = custoForaQ(grupo[g], it.Cur);
                            lim[g] = custoFora(grupo[g], it.Cur);
                            somaAtual += it.R[it.Cur];
                            var ordemK = new List<int>();
                            for (int k = 0; k < it.F.Length; k++)
                                if (it.F[k] != null) ordemK.Add(k);
                            ordemK.Sort((p1, p2) => it.R[p1].CompareTo(it.R[p2]));
                            var lista = new List<int>();
                            foreach (int k in ordemK)
                            {
                                if (lista.Count >= maxFormasLns) break;
                                if (custoForaQ(grupo[g], k) <= limQ[g] && custoFora(grupo[g], k) <= lim[g])
                                    lista.Add(k);
                            }
                            // If the cap cut off the current form, it is appended. Its rank is
                            // then at least that of every kept form, so the list stays in rank
                            // order.
                            if (!lista.Contains(it.Cur)) lista.Add(it.Cur);
                            cands[g] = lista;
                        }
                        // minR[g] is the sum of the lowest reachable ranks of members g to G-1,
                        // with minR[G] = 0. It is a lower bound used for pruning.
                        var minR = new int[G + 1];
                        for (int g = G - 1; g >= 0; g--)
                        {
                            int mr = int.MaxValue;
                            foreach (int k in cands[g]) mr = Math.Min(mr, itens[grupo[g]].R[k]);
                            minR[g] = minR[g + 1] + mr;
                        }
                        var esc = new int[G];
                        var melhorG = new int[G];
                        // Starts at the current rank sum, so only a strictly better combination is
                        // recorded.
                        int melhorSoma = somaAtual;
                        long nos = 0;
                        Action<int, int> dfs = null;
                        // Depth-first over the members in group order. It stops after 20000 nodes
                        // and prunes whenever the partial sum plus the bound cannot beat the best.
                        // Because candidates are in rank order, the first candidate that fails the
                        // bound ends its loop.
                        dfs = (g, soma) =>
                        {
                            if (++nos > 20000) return;
                            if (soma + minR[g] >= melhorSoma) return;
                            if (g == G)
                            {
                                melhorSoma = soma;
                                Array.Copy(esc, melhorG, G);
                                return;
                            }
                            Item ig = itens[grupo[g]];
                            foreach (int tc in cands[g])
                            {
                                if (soma + ig.R[tc] + minR[g + 1] >= melhorSoma) return;
                                bool livre = true;
                                // A form is allowed only if it clashes with no earlier chosen
                                // member under either judge, plain or with the extra margin.
                                for (int f = 0; f < g && livre; f++)
                                    if (chocaQ(grupo[g], tc, grupo[f], esc[f]) || choca(grupo[g], tc, grupo[f], esc[f]))
                                        livre = false;
                                if (!livre) continue;
                                esc[g] = tc;
                                dfs(g + 1, soma + ig.R[tc]);
                            }
                        };
                        dfs(0, 0);
                        if (melhorSoma < somaAtual)
                        {
                            int totAntes = global();
                            var antigos = new int[G];
                            for (int g = 0; g < G; g++)
                            {
                                antigos[g] = itens[grupo[g]].Cur;
                                itens[grupo[g]].Cur = melhorG[g];
                            }
                            // The group's new forms are kept only if the plain total did not rise.
                            // Otherwise all members are restored.
                            if (global() <= totAntes)
                            {
                                for (int g = 0; g < G; g++)
                                    if (antigos[g] != melhorG[g]) passosQ++;
                                melhoraram++;
                                semGanho = 0;
                                continue;
                            }
                            for (int g = 0; g < G; g++) itens[grupo[g]].Cur = antigos[g];
                        }
                        semGanho++;
                    }
                    descLns = " | LNS " + grupos + " grupo(s), " + melhoraram + " melhoraram";
                }
            }

            // ===================================================================
            // Desempate por corpo de peça e acessório ao lado: trocas sem choque novo; desfeitas se o
            // total subir.
            // ===================================================================
            int trocasDesempate = 0;
            // Snapshot of the forms, used to undo every body and accessory move together.
            var antesDesempate = new int[itens.Count];
            for (int i = 0; i < itens.Count; i++) antesDesempate[i] = itens[i].Cur;
            int totAntesDesempate = global();
            var corposV = CorposPecaDa(vista);
            if (corposV != null && corposV.Count > 0 && CfgLeitura.LerBoolCfg("dv_nego_plano_desempate_corpo", true))
            {
                // A tag cobre o corpo de outra peça (não a do próprio alvo)?
                Func<FormaTag, long, bool> sobreCorpo = (f, alvo) =>
                {
                    double mu = GeometriaTagGirada.MeiaEnvolventeU(f.Cos, f.Sin, f.MeiaLen, f.MeiaAlt);
                    double mv = GeometriaTagGirada.MeiaEnvolventeV(f.Cos, f.Sin, f.MeiaLen, f.MeiaAlt);
                    foreach (var kv in corposV)
                    {
                        if (kv.Key == alvo) continue;
                        double[] bb = kv.Value;
                        if (f.U + mu > bb[0] && f.U - mu < bb[2] && f.V + mv > bb[1] && f.V - mv < bb[3])
                            return true;
                    }
                    return false;
                };
                for (int i = 0; i < itens.Count; i++)
                {
                    Item it = itens[i];
                    if (it.F.Length < 2) continue;
                    FormaTag fa = it.F[it.Cur];
                    if (fa == null) continue;
                    // A null tag entry gives target 0, so no piece is skipped for it.
                    long alvoIt = it.P.Tags[it.IdxNoProv] != null ? it.P.Tags[it.IdxNoProv].Alvo : 0;
                    if (!sobreCorpo(fa, alvoIt)) continue;
                    // Search radius of three times the larger half-dimension. Example: MeiaLen 2
                    // and MeiaAlt 0.5 give a radius of 6.
                    double raio = 3 * Math.Max(fa.MeiaLen, fa.MeiaAlt);
                    double bd = double.MaxValue;
                    int bk = -1;
                    for (int k = 0; k < it.F.Length; k++)
                    {
                        FormaTag fk = it.F[k];
                        if (fk == null || k == it.Cur || it.R[k] >= 100000) continue;
                        double d = Math.Sqrt((fk.U - fa.U) * (fk.U - fa.U) + (fk.V - fa.V) * (fk.V - fa.V));
                        // The new spot must be within the radius, closer than the best so far,
                        // free of fixed and neighbor clashes, and off every other body. The
                        // nearest one wins.
                        if (d > raio || d >= bd || it.Fix[k] > 0 || custo(i, k) > 0 || sobreCorpo(fk, alvoIt)) continue;
                        bk = k;
                        bd = d;
                    }
                    if (bk >= 0)
                    {
                        it.Cur = bk;
                        trocasDesempate++;
                    }
                }
            }
            if (CfgLeitura.LerBoolCfg("dv_nego_plano_acessorio_ao_lado", false))
            {
                // Distância da tag à ponta da linha de chamada.
                Func<FormaTag, double> distAncora = f =>
                    f == null ? double.MaxValue
                    : f.NSeg == 2 ? Math.Sqrt((f.B1U - f.U) * (f.B1U - f.U) + (f.B1V - f.V) * (f.B1V - f.V))
                    : f.NSeg == 1 ? Math.Sqrt((f.A1U - f.U) * (f.A1U - f.U) + (f.A1V - f.V) * (f.A1V - f.V))
                    : 0;
                var corposA = CorposPecaDa(vista);
                Func<FormaTag, bool> sobreAlgumCorpo = f =>
                {
                    if (corposA == null) return false;
                    double mu = GeometriaTagGirada.MeiaEnvolventeU(f.Cos, f.Sin, f.MeiaLen, f.MeiaAlt);
                    double mv = GeometriaTagGirada.MeiaEnvolventeV(f.Cos, f.Sin, f.MeiaLen, f.MeiaAlt);
                    foreach (var kv in corposA)
                    {
                        double[] bb = kv.Value;
                        if (f.U + mu > bb[0] && f.U - mu < bb[2] && f.V + mv > bb[1] && f.V - mv < bb[3])
                            return true;
                    }
                    return false;
                };
                for (int i = 0; i < itens.Count; i++)
                {
                    Item it = itens[i];
                    if (it.P.Motor != "acessorio" || it.F.Length < 2) continue;
                    double d0 = distAncora(it.F[it.Cur]);
                    if (d0 <= 0) continue;
                    int bk = -1;
                    // The new spot must be under 60% of the current distance. Example: d0 = 10
                    // needs under 6. lim then shrinks to each accepted distance, so the closest
                    // spot wins.
                    double lim = 0.6 * d0;
                    for (int k = 0; k < it.F.Length; k++)
                    {
                        if (k == it.Cur || it.F[k] == null || it.R[k] >= 100000) continue;
                        double d = distAncora(it.F[k]);
                        // Unlike the body tie-break, this also refuses spots over the accessory's
                        // own target body.
                        if (d >= lim || it.Fix[k] > 0 || custo(i, k) > 0 || sobreAlgumCorpo(it.F[k])) continue;
                        bk = k;
                        lim = d;
                    }
                    if (bk >= 0)
                    {
                        it.Cur = bk;
                        trocasDesempate++;
                    }
                }
            }
            // If the moves together raised the total, all of them are undone, including the ones
            // that were harmless.
            if (trocasDesempate > 0 && global() > totAntesDesempate)
            {
                for (int i = 0; i < itens.Count; i++) itens[i].Cur = antesDesempate[i];
                EtapasEmVoo.Log("NEGO-PLANO vista " + vista + ": desempate/acessorio ao lado DESFEITO (" + trocasDesempate + " troca(s) subiam o choque)");
                trocasDesempate = 0;
            }

            long rankDepois = 0;
            foreach (Item it in itens) rankDepois += it.R[it.Cur];
            int depois = global();
            // Fica com a nova se baixou o choque, se (na qualidade) empatou com preferência melhor, ou se
            // o desempate trocou tags sem subir o choque.
            bool aceita = depois < tot0
                          || (extra && depois == tot0 && rankDepois < rank0)
                          || (trocasDesempate > 0 && depois <= tot0);
            if (aceita && trocasDesempate > 0 && !retoque)
                lock (_lk) _desempates += trocasDesempate;

            int trocadas = 0;
            if (aceita)
            {
                // Full index arrays per provider start from Atual, and each movable item's choice
                // is written over its slot.
                var porProv = new Dictionary<Provedor, int[]>();
                foreach (Item it in itens)
                {
                    if (!porProv.TryGetValue(it.P, out var v))
                    {
                        v = new int[it.P.Tags.Count];
                        for (int k = 0; k < v.Length; k++)
                            v[k] = it.P.Tags[k] != null ? it.P.Tags[k].Atual : 0;
                        porProv[it.P] = v;
                    }
                    v[it.IdxNoProv] = it.Cur;
                    if (it.Cur != it.Orig) trocadas++;
                }
                var pend = new List<KeyValuePair<Provedor, int[]>>();
                foreach (var kv in porProv)
                {
                    bool mexeu = false;
                    // Only providers with at least one index different from Atual go into pending.
                    // The list can be empty, and AplicarPendentes then does nothing.
                    for (int k = 0; k < kv.Value.Length; k++)
                        if (kv.Key.Tags[k] != null && kv.Value[k] != kv.Key.Tags[k].Atual) { mexeu = true; break; }
                    if (mexeu) pend.Add(kv);
                }
                pendOut = pend;
            }
            antesOut = tot0;
            // A rejected result reports the starting values, so callers compare against what stays
            // in effect.
            depoisOut = aceita ? depois : tot0;
            rankAntesOut = rank0;
            rankDepoisOut = aceita ? rankDepois : rank0;
            long msGasto = sw.ElapsedMilliseconds;
            if (!retoque)
            {
                lock (_lk)
                {
                    // Only views that had clashes count toward the clash totals.
                    if (tot0 > 0)
                    {
                        _vistas++;
                        if (aceita && depois < tot0) _aceitas++;
                        _antes += tot0;
                        _depois += aceita ? depois : tot0;
                    }
                    if (aceita) _trocadas += trocadas;
                    if (extra)
                    {
                        _qVistas++;
                        _qRankAntes += rank0;
                        _qRankDepois += aceita ? rankDepois : rank0;
                        if (aceita && rankDepois < rank0)
                        {
                            _qAceitas++;
                            _qTrocadas += trocadas;
                        }
                    }
                    _ms += msGasto;
                }
            }
            // nrod counts search rounds and passosQ counts quality moves. Work is always shown,
            // even outside deterministic mode.
            return "NEGO-PLANO vista " + vista + ": " + itens.Count + " tag(s) moveis (" + provs.Count + " motor(es)), "
                + fixas.Count + " fixa(s) | choques " + tot0 + " -> " + depois
                + (extra ? " | preferencia (soma das posicoes no leque) " + rank0 + " -> " + rankDepois : "")
                + (aceita ? " (FICOU: " + trocadas + " tag(s) trocada(s))" : " (fica a de antes)")
                + " | " + nrod + "+" + passosQ + " passo(s) em " + msGasto + " ms (trabalho " + trab
                + (deterministico ? ", deterministico" : "") + ")"
                + (tot0 <= 0 ? "" : " | variacoes " + nVar + " de " + variacoes.Count + ", melhor: " + descMelhor)
                + descLns;
        }
    }
}
