/*
 * Holds the shared static state of the materials-list backend: two cultures, caches keyed by type,
 * element and document, word sets and regexes for names, and run counters. It also defines the
 * nested helpers used with that state. _FichaTipo caches what is read from one element type. _Diag
 * takes and compares process snapshots. The small carrier classes move pending items, final state
 * and a window's answer between steps, and _ReentradaHandler runs work inside a Revit external
 * event. _LeitorItem wraps each Revit read of one element. Built with grava true and given Iniciar
 * first, it records every result by key, and ParaReplay later answers the same reads from that
 * record with no element.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.Attributes;
using System.Windows.Forms;
using System.Windows.Controls;
using System.Windows;
using WinForms = System.Windows.Forms;
using Subtotal = System.Collections.Generic.Dictionary<string, object>;

namespace ListaMateriaisCore
{
    public static partial class ListaMateriaisBackend
    {
        /// <summary>
        /// Invariant culture keeps numbers written into diagnostic strings parseable back by Desde,
        /// whatever the user's locale.
        /// </summary>
        static readonly System.Globalization.CultureInfo INV = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Evaluated once, at type initialisation: true only when data output is on and the marker
        /// file exists at that moment, so creating the file later has no effect in the same
        /// session.
        /// </summary>
        static readonly bool _DiagParams =
            Artemis.SaidaDeDados.Ligada && File.Exists(@"C:\Temp\artx3\DIAG_PARAMS.on");
        static readonly HashSet<string> _DiagVistos =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Brand names, compared without regard to case.
        /// </summary>
        static readonly HashSet<string> _MARCAS = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "TIGRE","AMANCO","FORTLEV","DOCOL","DECA","CELITE","TUPY","ROMA","ASTRA","NIBCO",
            "SODRAMAR","KRONA","PLASTILIT","POLAR","SYLLENT","TRAMONTINA","EMMETI","HERC",
            "JACUZZI","SCHNEIDER","BLUKIT","MEXICHEM","TECNOTRI","ACQUALIMP","BRASILIT"
        };

        /// <summary>
        /// Compared ordinally, so only upper-case words without accents match; "Reducao" or
        /// "REDUÇÃO" would not be found unless the caller normalises first.
        /// </summary>
        static readonly HashSet<string> _QUALIF_MUDA_PRODUTO = new HashSet<string>(StringComparer.Ordinal)
        {
            "REDUCAO","REDUTOR","REGISTRO","INSPECAO","CEGO","CEGA","EXCENTRICA","SIFONADO",
            "SIFONADA","ROSCA","ROSCAVEL","BUCHA","LATAO","LONGA","LONGO","CURTA","CURTO",
            "TRANSICAO","ADAPTADOR","SANITARIO","SANITARIA","INVERTIDA","COMPACTO"
        };

        static int _ForaDeFaixa = 0;

        static readonly HashSet<string> _MarcadosQueEntraram =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        static int _DicionarioMigradas = 0;
        static readonly HashSet<string> _ExcluidosPorMarcador =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        static int _DialogoGravadas = 0, _DialogoPuladas = 0;

        static readonly Dictionary<string, HashSet<string>> _NomesPorChave =
            new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, int> _OcorrenciasPorChave =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        static readonly HashSet<string> _ChavesGanharamBitola =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        static readonly Dictionary<string, double> _VolumesTotais =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        static bool _TemTotalGeral = false;

        static readonly Dictionary<string, double> _BarraPorNome =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, string> _IdFabPorNome =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        static readonly Dictionary<string, double> _CompPaiMemo =
            new Dictionary<string, double>(StringComparer.Ordinal);

        /// <summary>
        /// pt-BR formats decimals with a comma, unlike INV above.
        /// </summary>
        static readonly System.Globalization.CultureInfo BR = new System.Globalization.CultureInfo("pt-BR");
        static readonly Dictionary<string, string> _RegraValorTipo =
            new Dictionary<string, string>(StringComparer.Ordinal);
        static readonly Dictionary<string, bool> _RegraExisteTipo =
            new Dictionary<string, bool>(StringComparer.Ordinal);

        static readonly Dictionary<string, _FichaTipo> _Fichas =
            new Dictionary<string, _FichaTipo>(StringComparer.Ordinal);

        static readonly Dictionary<string, string> _MemoTxt =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Matches a 45 then a 90 with optional degree signs and one optional separator between
        /// them, e.g. "45°/90°", "45-90" or "45 90"; the \b keeps "145" from starting a match.
        /// </summary>
        static readonly Regex RX_PAR_45_90 =
            new Regex(@"\b45\s*[°º]?\s*[/\\\-–_]?\s*90\s*[°º]?");
        /// <summary>
        /// A dash, a number with optional decimal part using dot or comma, then "mm", e.g. "- 32,5
        /// mm"; no IgnoreCase option, so "MM" does not match.
        /// </summary>
        static readonly Regex RX_SUFIXO_MM =
            new Regex(@"-\s*\d+([.,]\d+)?\s*mm\b");

        static readonly Dictionary<string, bool> _PaiSomeMemo =
            new Dictionary<string, bool>(StringComparer.Ordinal);
        static readonly Dictionary<long, string> _CatNomeMemo =
            new Dictionary<long, string>();
        static readonly Dictionary<Element, double?> _AnguloPorPeca =
            new Dictionary<Element, double?>();
        static readonly Dictionary<Element, string> _TextoInstPorPeca =
            new Dictionary<Element, string>();
        static readonly Dictionary<Element, List<KeyValuePair<Parameter, string>>> _DescriPorPeca =
            new Dictionary<Element, List<KeyValuePair<Parameter, string>>>();

        static readonly object _TempoTrava = new object();
        static readonly Dictionary<Element, _FichaTipo> _FichaPorPeca =
            new Dictionary<Element, _FichaTipo>();
        static readonly Dictionary<Document, Dictionary<long, ElementType>> _TipoPorDoc =
            new Dictionary<Document, Dictionary<long, ElementType>>();
        static readonly Dictionary<Document, string> _DocChaveMemo =
            new Dictionary<Document, string>();
        /// <summary>
        /// List&lt;string&gt; does not override equality, so lookups here hit only when the very
        /// same list instance is passed again, not an equal copy.
        /// </summary>
        static readonly Dictionary<List<string>, List<KeyValuePair<Definition, string>>> _DefsPorLista =
            new Dictionary<List<string>, List<KeyValuePair<Definition, string>>>();
        /// <summary>
        /// The only concurrent collection in this set; the other caches here are plain
        /// dictionaries.
        /// </summary>
        static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string>
            _NormDescMemo = new System.Collections.Concurrent.ConcurrentDictionary<string, string>(
                StringComparer.Ordinal);

        /// <summary>
        /// Per-type cache. Each "Lido" flag and each nullable bool separates "not read yet" from a
        /// read whose answer was empty, null or false, so a missing value is not looked up again.
        /// </summary>
        sealed class _FichaTipo
        {
            public string FamilyName = "";
            public string TypeName = "";
            public ElementType Tipo;
            public bool ModeloLido;
            public string ModeloDoTipo;
            public bool FabLido;
            public string FabDoTipo;
            public bool DescrLida;
            public string DescricaoDoTipo;
            public List<string> NomesModeloInst;
            public List<string> NomesFabInst;
            public List<string> NomesDescrInst;
            public List<string> NomesDescriAmploInst;
            public bool CompTipoLido;
            public double CompTipo;
            public bool NaoListarTipoLido;
            public bool NaoListarTipo;
            public bool? PedeAngulo;
            public bool? Marcado;
            public bool? DescrIgualDescri;
        }

        static class _Diag
        {
            /// <summary>
            /// Background watchdog thread, started lazily by _GarantirVigia.
            /// </summary>
            static System.Threading.Thread _vigia;
            /// <summary>
            /// Milliseconds of detected stall beyond the expected sleep, summed across stalls.
            /// </summary>
            static long _suspTicks;
            static long _suspN;
            /// <summary>
            /// TickCount of the last Marco call; the watchdog exits once this is 900000 ms (15
            /// minutes) old.
            /// </summary>
            static long _ultimoUso;
            static System.Runtime.GCLatencyMode? _modoAntes;

            /// <summary>
            /// Looked up by reflection so the code still runs where GC.GetTotalPauseDuration does
            /// not exist; null then, and the pause figure is reported as unavailable.
            /// </summary>
            static readonly System.Reflection.MethodInfo _pausaGc =
                typeof(GC).GetMethod("GetTotalPauseDuration", Type.EmptyTypes);

            [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetCurrentThread")]
            static extern nint GetCurrentThread();

            [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetThreadTimes")]
            static extern bool GetThreadTimes(nint h, out long criacao, out long saida, out long kernel, out long usuario);

            [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess")]
            static extern nint GetCurrentProcess();

            /// <summary>
            /// Fills a PROCESS_MEMORY_COUNTERS layout; the field order of PMC must match that
            /// Windows structure exactly.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "K32GetProcessMemoryInfo")]
            static extern bool GetPMI(nint p, out PMC c, uint cb);

            struct PMC
            {
                public uint cb;
                public uint PageFaultCount;
                public nuint PeakWS;
                public nuint WS;
                public nuint QPPP;
                public nuint QPP;
                public nuint QPNPP;
                public nuint QNPP;
                public nuint Pagefile;
                public nuint PeakPagefile;
            }

            /// <summary>
            /// Refreshes the last-use time on every call and starts a new watchdog only when none
            /// is alive. The watchdog sleeps 5 ms in a loop; when a sleep takes over 40 ms the
            /// process is treated as stalled and ms-16 is added, e.g. a 100 ms sleep adds 84 ms and
            /// one stall.
            /// </summary>
            static void _GarantirVigia()
            {
                System.Threading.Interlocked.Exchange(ref _ultimoUso, Environment.TickCount);
                if (_vigia != null && _vigia.IsAlive) return;
                _vigia = new System.Threading.Thread(() =>
                {
                    var relogio = new System.Diagnostics.Stopwatch();
                    while (Environment.TickCount - (int)System.Threading.Interlocked.Read(ref _ultimoUso) < 900000)
                    {
                        relogio.Restart();
                        System.Threading.Thread.Sleep(5);
                        long ms = relogio.ElapsedMilliseconds;
                        if (ms > 40)
                        {
                            System.Threading.Interlocked.Add(ref _suspTicks, ms - 16);
                            System.Threading.Interlocked.Increment(ref _suspN);
                        }
                    }
                })
                {
                    IsBackground = true,
                    Name = "RaltaTix LM diag",
                    Priority = System.Threading.ThreadPriority.AboveNormal
                };
                _vigia.Start();
            }

            /// <summary>
            /// Returns ten semicolon-separated fields, whose positions Desde depends on: 0-2 GC
            /// counts per generation, 3 thread kernel+user time in 100 ns units, 4 page faults, 5
            /// stalled ms, 6 stall count, 7 GC pause seconds or -1, 8 Stopwatch timestamp, 9
            /// managed heap in MB. Returns null when data output is off or any native call throws.
            /// </summary>
            public static string Marco()
            {
                try
                {
                    if (!Artemis.SaidaDeDados.Ligada) return null;
                    _GarantirVigia();
                    long criacao, saida, kernel, usuario;
                    GetThreadTimes(GetCurrentThread(), out criacao, out saida, out kernel, out usuario);
                    PMC mem;
                    GetPMI(GetCurrentProcess(), out mem,
                        (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(PMC)));
                    double pausa = -1.0;
                    try
                    {
                        if (_pausaGc != null)
                            pausa = ((TimeSpan)_pausaGc.Invoke(null, null)).TotalSeconds;
                    }
                    catch { }
                    return string.Join(";", new[]
                    {
                        GC.CollectionCount(0).ToString(INV),
                        GC.CollectionCount(1).ToString(INV),
                        GC.CollectionCount(2).ToString(INV),
                        (kernel + usuario).ToString(INV),
                        mem.PageFaultCount.ToString(INV),
                        System.Threading.Interlocked.Read(ref _suspTicks).ToString(INV),
                        System.Threading.Interlocked.Read(ref _suspN).ToString(INV),
                        pausa.ToString("0.000", INV),
                        System.Diagnostics.Stopwatch.GetTimestamp().ToString(INV),
                        (GC.GetTotalMemory(false) / 1048576L).ToString(INV)
                    });
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// Subtracts an earlier Marco snapshot field by field. Wall time is timestamp delta
            /// over Stopwatch.Frequency, and thread CPU is field 3's delta divided by 1e7 to turn
            /// 100 ns units into seconds. Either snapshot null gives "diag -", and a parse failure
            /// gives the exception type name.
            /// </summary>
            public static string Desde(string marco)
            {
                try
                {
                    string agora = Marco();
                    if (marco == null || agora == null) return "diag -";
                    string[] antes = marco.Split(';');
                    string[] depois = agora.Split(';');
                    Func<int, long> delta = i => long.Parse(depois[i], INV) - long.Parse(antes[i], INV);
                    double parede = (double)delta(8) / System.Diagnostics.Stopwatch.Frequency;
                    // -1 in the earlier snapshot means pause duration was unavailable, shown as
                    // "n/d".
                    double pausaAntes = double.Parse(antes[7], INV);
                    double pausaDepois = double.Parse(depois[7], INV);
                    return string.Format(INV,
                        "diag parede {0:0.0}s cpuThread {1:0.0}s | gc0 +{2} gc1 +{3} gc2 +{4} (gc2 total {5}) pausaGC {6} | faltasPag +{7} | parado {8:0.0}s em {9} | heap {10}->{11} MB",
                        parede,
                        delta(3) / 1e7,
                        delta(0),
                        delta(1),
                        delta(2),
                        depois[2],
                        pausaAntes >= 0 ? (pausaDepois - pausaAntes).ToString("0.0", INV) + "s" : "n/d",
                        delta(4),
                        delta(5) / 1000.0,
                        delta(6),
                        antes[9],
                        depois[9]);
                }
                catch (Exception ex)
                {
                    return "diag erro " + ex.GetType().Name;
                }
            }

            /// <summary>
            /// Always restores any earlier change first, so repeated calls never store an
            /// already-altered mode as the one to return to. Switches to SustainedLowLatency only
            /// when the environment variable is exactly "1".
            /// </summary>
            public static void LatenciaSePedida()
            {
                try
                {
                    Restaurar();
                    if (Environment.GetEnvironmentVariable("RALTATIX_LM_GCLAT") != "1") return;
                    _modoAntes = System.Runtime.GCSettings.LatencyMode;
                    System.Runtime.GCSettings.LatencyMode = System.Runtime.GCLatencyMode.SustainedLowLatency;
                    _Tempo("DIAG GC LatencyMode " + _modoAntes.ToString() + " -> " +
                           System.Runtime.GCSettings.LatencyMode.ToString());
                }
                catch { }
            }

            /// <summary>
            /// Clearing _modoAntes makes a second call do nothing.
            /// </summary>
            public static void Restaurar()
            {
                try
                {
                    if (_modoAntes.HasValue)
                        System.Runtime.GCSettings.LatencyMode = _modoAntes.Value;
                    _modoAntes = null;
                }
                catch { }
            }
        }

        /// <summary>
        /// One item held back for a later decision, with the key, flag, element id, document title
        /// and name that go with it.
        /// </summary>
        sealed class _Pendente
        {
            public ComprasDoMeuJeito._Item Item;
            public string Pre;
            public string ChaveNP;
            public bool Marcado;
            public long ElId;
            public string DocTitulo;
            public string NomeMotor;
        }

        /// <summary>
        /// Everything the closing stage needs in one object: items, pending entries, new name
        /// mappings, kit counts per parent id, the UI handles and callbacks, and output choices for
        /// PDF and Excel.
        /// </summary>
        sealed class _EstadoFinal
        {
            public List<ComprasDoMeuJeito._Item> Itens;
            public List<_Pendente> Pendentes;
            public ContextoProjeto Ctx;
            public Dictionary<string, ComprasDoMeuJeito.SugestaoNome> NovosMapeamentos;
            public Dictionary<string, string> ChavesDeRegra;
            public Dictionary<long, Dictionary<string, int>> KitPorPai;
            public List<ComprasDoMeuJeito.NivelNode> NodesAtivos;
            public bool TotalGeral;
            public Action<Dictionary<string, List<ResumoLM>>> AoApurar;
            public System.Windows.Window Owner;
            public System.Windows.Controls.TextBlock Lbl;
            public bool TemDono;
            public string Titulo;
            public string NomeBase;
            public string PastaBase;
            public string DgG;
            public bool GerarPdf;
            public bool GerarExcel;
            public bool Interativo;
            public Action FecharCarregamento;
            public Action<string> EtapaCarregamento;
            public ListaMateriaisConfig CfgLM;
        }

        /// <summary>
        /// A conference window's outcome: cancelled, closed without saving, the chosen suggestions,
        /// or an exception.
        /// </summary>
        sealed class _RespostaConferencia
        {
            public bool Cancelou;
            public bool SemSalvar;
            public List<ComprasDoMeuJeito.SugestaoNome> Resultados;
            public Exception Erro;
        }

        /// <summary>
        /// Handshake with a window on another thread: Respondeu is a reset event that starts
        /// unsignalled, and both window fields are volatile for cross-thread reads.
        /// </summary>
        sealed class _Conferencia
        {
            public _RespostaConferencia Resposta;
            public volatile System.Windows.Window Janela;
            public volatile bool FecharJa;
            public readonly System.Threading.ManualResetEventSlim Respondeu =
                new System.Threading.ManualResetEventSlim(false);

            /// <summary>
            /// The flag is set before Janela is read, so a close request is recorded even when no
            /// window is assigned yet. The close goes through the window's Dispatcher because a WPF
            /// window may only be touched on its own thread.
            /// </summary>
            public void Fechar()
            {
                FecharJa = true;
                System.Windows.Window w = Janela;
                if (w == null) return;
                try
                {
                    w.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try { w.Close(); } catch { }
                    }));
                }
                catch { }
            }
        }

        /// <summary>
        /// Runs a queued Action when Revit raises the external event, i.e. inside a valid API
        /// context.
        /// </summary>
        sealed class _ReentradaHandler : IExternalEventHandler
        {
            public Action Trabalho;
            public Exception Erro;
            public readonly System.Threading.ManualResetEventSlim Fim =
                new System.Threading.ManualResetEventSlim(false);

            public void Execute(UIApplication app)
            {
                try
                {
                    // An exception is stored in Erro rather than thrown into Revit, so the waiting
                    // side can inspect it.
                    Trabalho?.Invoke();
                }
                catch (Exception ex)
                {
                    Erro = ex;
                }
                finally
                {
                    // In finally so a thread waiting on Fim is released even when Trabalho throws
                    // or is null.
                    Fim.Set();
                }
            }

            public string GetName()
            {
                return "RaltaTix LM reentrada";
            }
        }

        sealed partial class _LeitorItem
        {
            /// <summary>
            /// Null in replay readers; every read then has to come from _v.
            /// </summary>
            readonly Element _el;
            _FichaTipo _ficha;
            /// <summary>
            /// Recorded reads by key. Null means pass-through with no recording.
            /// </summary>
            readonly Dictionary<string, object> _v;

            /// <summary>
            /// Set on the first replay read whose key was never recorded; FaltouChave keeps only
            /// that first key.
            /// </summary>
            public bool Faltou;
            public string FaltouChave;

            /// <summary>
            /// grava false gives a reader that calls Revit on every read and stores nothing.
            /// </summary>
            public _LeitorItem(Element el, bool grava)
            {
                _el = el;
                _v = grava ? new Dictionary<string, object>(StringComparer.Ordinal) : null;
            }

            _LeitorItem(Dictionary<string, object> v)
            {
                _el = null;
                _v = new Dictionary<string, object>(v, StringComparer.Ordinal);
            }

            /// <summary>
            /// The copy of the recording is taken now, so reads added to this reader later do not
            /// reach the replay reader. A reader built without recording replays from an empty map,
            /// where every read is missing.
            /// </summary>
            public _LeitorItem ParaReplay()
            {
                return new _LeitorItem(_v ?? new Dictionary<string, object>(StringComparer.Ordinal));
            }

            public bool NoRevit { get { return _el != null; } }
            public int Gravadas { get { return _v == null ? 0 : _v.Count; } }

            /// <summary>
            /// Central read path. Without a map it calls f directly. A recorded value is returned,
            /// and a recorded failure is thrown again wrapped in InvalidOperationException. A
            /// missing key with no element throws FaltaLeitura. Otherwise f runs and its value or
            /// its exception is stored under k.
            /// </summary>
            T _Ler<T>(string k, System.Func<T> f)
            {
                if (_v == null) return f();
                object cached;
                if (_v.TryGetValue(k, out cached))
                {
                    var erro = cached as _Erro;
                    if (erro != null)
                        throw new InvalidOperationException("leitura gravada com erro: " + k, erro.Ex);
                    // A stored null comes back as default(T), e.g. a null bounding box stays null.
                    return cached == null ? default(T) : (T)cached;
                }
                if (_el == null)
                {
                    if (!Faltou) FaltouChave = k;
                    Faltou = true;
                    throw new FaltaLeitura(k);
                }
                T v;
                try { v = f(); }
                catch (Exception ex) { _v[k] = new _Erro { Ex = ex }; throw; }
                _v[k] = v;
                return v;
            }

            /// <summary>
            /// Must run before the first live read, since the lambdas dereference _ficha; replay
            /// readers skip it because their reads never call f.
            /// </summary>
            public void Iniciar()
            {
                if (_el != null)
                    _ficha = _Ficha(_el);
            }

            public string TipoNome()
            {
                return _Ler("tipoNome", () => _ficha.Tipo != null ? _ficha.Tipo.Name : "");
            }
            public string TipoFamilia()
            {
                return _Ler("tipoFam", () => _ficha.Tipo != null ? _ficha.Tipo.FamilyName : "");
            }
            public string TextoDescricao()
            {
                return _Ler("texto", () => _TextoDeDescricaoRapido(_el, _ficha));
            }
            public string Dimensoes()
            {
                return _Ler("dims", () => _DimensoesDeParametros(_el, _ficha.Tipo));
            }
            /// <summary>
            /// The key includes every name in order, so reads with different name lists are cached
            /// separately: ("A","B") is stored as "mm|A|B".
            /// </summary>
            public double MedidaMmT(params string[] nomes)
            {
                return _Ler("mm|" + string.Join("|", nomes),
                    () => _MedidaMmT(_el, _ficha.Tipo, nomes));
            }
            public string Modelo()
            {
                return _Ler("modelo", () => _ModeloDaPeca(_el, _ficha));
            }
            public string Fab()
            {
                return _Ler("fab", () => _FabDaPeca(_el, _ficha));
            }
            public long CatId()
            {
                return _Ler("cat", () => _el.Category.Id.ValorId());
            }
            public long Id()
            {
                return _Ler("id", () => _el.Id.ValorId());
            }
            public string CatNome()
            {
                return _Ler("catNome", () => _CatNome(_el));
            }
            public string DocTitulo()
            {
                return _Ler("docTit", () => _el.Document != null ? _el.Document.Title : "");
            }
            /// <summary>
            /// Tries the names in order on the instance, then on the type. Values between 0 and 200
            /// are taken as cubic feet and multiplied by 28.3168 to give litres. The first result
            /// of at least 100 wins, and 0 means none matched. Example: 10 becomes 283.2 and is
            /// accepted; 3 becomes 84.9 and is skipped; 500 is left as is and accepted.
            /// </summary>
            public double Capacidade()
            {
                return _Ler("cap", () =>
                {
                    string[] nomes = {
                        "Capacidade", "Volume Nominal", "Capacidade (L)", "Litragem", "Volume (L)", "Capacity" };
                    double cap = 0;
                    foreach (var cn in nomes)
                    {
                        try
                        {
                            var p = _el.LookupParameter(cn) ?? _ficha.Tipo?.LookupParameter(cn);
                            if (p == null || !p.HasValue) continue;
                            double v = p.StorageType == StorageType.Double ? p.AsDouble()
                                      : p.StorageType == StorageType.Integer ? p.AsInteger() : 0;
                            if (v > 0 && v < 200) v *= 28.3168;
                            if (v >= 100) { cap = v; break; }
                        }
                        catch { }
                    }
                    return cap;
                });
            }
            /// <summary>
            /// Curve length is stored in feet; 0.3048 converts it to metres, and 0 is returned when
            /// the parameter is absent or empty.
            /// </summary>
            public double CompCurva()
            {
                return _Ler("compCurva", () =>
                {
                    var pCl = _el.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                    if (pCl == null || !pCl.HasValue) return 0.0;
                    return pCl.AsDouble() * 0.3048;
                });
            }
            /// <summary>
            /// The first Double parameter longer than 5 cm wins. For example 0.1 ft is 0.03 m and
            /// is skipped for the next name, and 0 is returned when none qualifies.
            /// </summary>
            public double CompParam()
            {
                return _Ler("compParam", () =>
                {
                    string[] nomes = { "Length", "Comprimento", "Comprimento do Tubo",
                                       "DarivaBIM: Comprimento", "Extensao" };
                    foreach (var nm in nomes)
                    {
                        try
                        {
                            var p = _el.LookupParameter(nm);
                            if (p == null || !p.HasValue || p.StorageType != StorageType.Double) continue;
                            double fm = p.AsDouble() * 0.3048;
                            if (fm > 0.05) return fm;
                        }
                        catch { }
                    }
                    return 0.0;
                });
            }
            /// <summary>
            /// A null view gives the model bounding box. The array holds min X, Y, Z then max X, Y,
            /// Z in internal feet, or null when the element has none.
            /// </summary>
            public double[] Bbox()
            {
                return _Ler("bbox", () =>
                {
                    var bb = _el.get_BoundingBox(null);
                    return bb == null ? null
                        : new[] { bb.Min.X, bb.Min.Y, bb.Min.Z, bb.Max.X, bb.Max.Y, bb.Max.Z };
                });
            }
            public double Volume()
            {
                return _Ler("vol", _VolumeConcretoM3);
            }
            /// <summary>
            /// Worked out once per _FichaTipo from the lower-cased "family type" text and kept on
            /// the ficha, so later readers using the same ficha skip the check.
            /// </summary>
            public bool PedeAngulo()
            {
                return _Ler("pedeAng", () =>
                {
                    if (!_ficha.PedeAngulo.HasValue)
                        _ficha.PedeAngulo = ComprasDoMeuJeito.CarrinhoBackend._NomePedeAngulo(
                            (_ficha.FamilyName + " " + _ficha.TypeName).ToLower());
                    return _ficha.PedeAngulo.Value;
                });
            }
            /// <summary>
            /// A precomputed angle in _AnguloPorPeca takes precedence; otherwise one is computed
            /// here, but it is not written back to that cache.
            /// </summary>
            public double? Angulo()
            {
                return _Ler("ang", () =>
                {
                    double? a;
                    if (!_AnguloPorPeca.TryGetValue(_el, out a))
                        a = ComprasDoMeuJeito.CarrinhoBackend._GetNumericAngle(_el, _ficha.Tipo);
                    return a;
                });
            }
            /// <summary>
            /// False when there is no type or when the marker check throws; the result is kept on
            /// the ficha like PedeAngulo.
            /// </summary>
            public bool Marcado()
            {
                return _Ler("marcado", () =>
                {
                    if (!_ficha.Marcado.HasValue)
                    {
                        try
                        {
                            _ficha.Marcado = _ficha.Tipo != null
                                && MarcadorNome.Tem(_ficha.FamilyName, _ficha.TypeName);
                        }
                        catch { _ficha.Marcado = false; }
                    }
                    return _ficha.Marcado.Value;
                });
            }
        }
    }
}
