/*
 * Runs the on-screen session that follows a batch of view detailing in Revit. It shows a list
 * window or a one-view balloon for the views with errors or without them, and opens each view in
 * Revit as the user navigates. It also exports preview images in the background and handles
 * approval and per-view recalculation. _Preparar starts each session and bumps _geracao, and
 * callbacks compare the generation they captured so that work from a replaced session is dropped.
 * Revit work goes through the Fila ExternalEvent, and previews go through a second event that
 * AgendaPreviasDV feeds one at a time. In _modoFio the windows live on their own dispatcher
 * thread, and NaUI and _NoRevit carry actions between the threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.RelatorioDetalhamento;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    /// <summary>
    /// A conversa da revisão com o Revit — o balão, a lista de acertos/erros,
    /// a navegação e o fechamento.
    /// </summary>
    public static class SessaoRevisaoDV
    {
        /// <summary>
        /// Handler of the general ExternalEvent. Execute drains the whole queue, so when one
        /// Execute answers several Raise calls it still runs every action, including actions
        /// enqueued while the loop runs. Each action has its own try, so one action that throws
        /// does not stop the rest.
        /// </summary>
        private sealed class Fila : IExternalEventHandler
        {
            /// <summary>
            /// Both the window thread and Revit's thread write to this queue, and only Execute
            /// reads from it, hence a concurrent queue.
            /// </summary>
            public readonly ConcurrentQueue<Action<UIApplication>> Acoes
                = new ConcurrentQueue<Action<UIApplication>>();

            public void Execute(UIApplication app)
            {
                while (Acoes.TryDequeue(out var a))
                {
                    // Each action's cost is reported to the fluency probe under the same label, so
                    // slow queued work shows up there.
                    long m0 = SondaFluidezDV.Agora();
                    try { a(app); } catch (Exception ex) { Log("acao falhou: " + ex); }
                    SondaFluidezDV.Marcar("acao da fila", m0);
                }
                // In fio mode the document key is recomputed here, on Revit's thread, after every
                // drain. _TemRetrato reads this cached key from the window thread instead of
                // touching the document itself.
                if (_modoFio)
                {
                    try
                    {
                        var d = _doc;
                        if (d != null && d.IsValidObject)
                            _chaveDoc = RevisaoDoLote.ChaveDoDocumento(d);
                    }
                    catch { }
                }
            }

            public string GetName() => "RaltaTix Detalhar Vistas — revisão";
        }

        /// <summary>
        /// Handler of the preview ExternalEvent. Each Execute produces at most one preview through
        /// _UmaPrevia, which pumps the next one itself when it is done.
        /// </summary>
        private sealed class FilaPrevias : IExternalEventHandler
        {
            public void Execute(UIApplication app)
            {
                try { _UmaPrevia(app); }
                catch (Exception ex)
                {
                    // If _UmaPrevia throws, the in-flight mark is cleared and the pump is
                    // restarted on the window thread. If the mark stayed set, _BombearPreviasFio
                    // would keep returning early and no further preview would be requested. The
                    // generation check skips this when the session has already changed.
                    Log("previas: o handler lancou: " + ex.Message);
                    int ger = _geracao;
                    NaUI(() =>
                    {
                        if (ger != _geracao) return;
                        _previaEmVoo = false;
                        _BombearPrevias();
                    });
                }
            }

            public string GetName() => "RaltaTix Detalhar Vistas — prévias da revisão";
        }

        /// <summary>
        /// A window built ahead of time during the report's transition. Iniciar uses it instead of
        /// building again when the request names the same Grupo, and Ativar then starts its
        /// navigation or preview pumping.
        /// </summary>
        private sealed class PreAberta
        {
            public string Grupo;
            public Action Ativar;
        }

        /// <summary>
        /// Holds the window references of one session. This lets _Preparar clear the static fields
        /// at once and close the old windows later, on the dispatcher that owns them.
        /// </summary>
        private sealed class JanelasDaSessao
        {
            public GavetaAjustesRevisaoDV Gaveta;
            public BalaoRevisaoDV Balao;
            public ListaAcertosRevisaoDV Lista;
            public ListaAcertosRevisaoDV ListaErros;
            public RelatorioDetalhamentoWindow Rel;
        }

        /// <summary>
        /// Created by _Preparar on first use and kept for later sessions. _Enfileirar refuses work
        /// while either one is null.
        /// </summary>
        private static volatile Fila _fila;
        private static volatile ExternalEvent _evento;

        /// <summary>
        /// Set by the batch for the next session. When a new context arrives while the previous
        /// session is still open, the fluency probe is switched off, and _Preparar switches it on
        /// again when the new session opens.
        /// </summary>
        public static ContextoLoteRevisao ContextoDoLote
        {
            get => _contextoDoLote;
            set
            {
                _contextoDoLote = value;
                try
                {
                    if (value != null && _ativa && SondaFluidezDV.Ligada)
                    {
                        Log("lote novo com a revisao anterior aberta: sonda desligada " +
                            "(religa se a revisao do lote novo abrir)");
                        SondaFluidezDV.Desligar();
                    }
                }
                catch { }
            }
        }
        private static volatile ContextoLoteRevisao _contextoDoLote;
        /// <summary>
        /// The document captured when the session starts. _DocumentoValido compares the active
        /// document to it before any Revit work, and the session ends if the two differ.
        /// </summary>
        private static Document _doc;
        private static volatile bool _ativa;
        /// <summary>
        /// Key of _doc. It is written on Revit's thread (in _Preparar and after each Fila drain) so
        /// that other threads can read it.
        /// </summary>
        private static volatile string _chaveDoc;

        public static bool Ativa => _ativa;
        internal static Document Documento => _doc;
        internal static bool IndicacaoOculta => _ocultar;

        /// <summary>
        /// Which set the balloon walks: "erros" or "acertos". _ids is the ordered list and _i the
        /// current position, and both are replaced as a whole when a group is opened.
        /// </summary>
        private static string _grupo = "erros";
        private static List<long> _ids = new List<long>();
        private static int _i;
        /// <summary>
        /// The current view id, mirrored for threads other than the window thread. It is -1 when
        /// there is no current view and is written only through _MarcarAtual.
        /// </summary>
        private static long _idAtual = -1L;
        /// <summary>
        /// Hides the conflict indication for the current view only. MostrarAoChegar turns it back
        /// on whenever another view is reached.
        /// </summary>
        private static volatile bool _ocultar;
        /// <summary>
        /// Set while an approval check, a recalculation or the preferences dialog runs. Navigation,
        /// the toggles and the return actions do nothing while it is true.
        /// </summary>
        private static volatile bool _ocupado;
        private static bool _tourVisto;
        /// <summary>
        /// Per-view edits made in this session, keyed by view id. In _AjusteDe they take priority
        /// over the batch plan, and they are cleared at each start and end.
        /// </summary>
        private static readonly Dictionary<long, AjusteDaVista> _ajustes
            = new Dictionary<long, AjusteDaVista>();

        private static BalaoRevisaoDV _balao;
        private static GavetaAjustesRevisaoDV _gaveta;
        private static ListaAcertosRevisaoDV _lista;
        private static ListaAcertosRevisaoDV _listaErros;
        private static RelatorioDetalhamentoWindow _rel;

        /// <summary>
        /// The balloon handle and the visibility flags are cached as plain volatile values, so code
        /// on another thread can read them without touching the WPF objects.
        /// </summary>
        private static volatile nint _hwndBalao;
        private static volatile bool _gavetaAberta;
        private static volatile bool _listaAberta;
        /// <summary>
        /// Incremented for every request to open a view. In fio mode, a queued open whose number is
        /// no longer the latest is skipped, so fast clicking opens only the last view asked for.
        /// </summary>
        private static long _versaoAbrir;
        /// <summary>
        /// Starting at MinValue makes the first toggle's interval huge, so the first toggle is
        /// never logged as rapid.
        /// </summary>
        private static DateTime _ultimaTroca = DateTime.MinValue;

        /// <summary>
        /// Toggles of the indication that come less than this many milliseconds apart are logged as
        /// rapid, but they are still accepted.
        /// </summary>
        private const int TROCA_ANOTAR_MS = 1000;
        /// <summary>
        /// Window sizes in WPF device-independent units. RetanguloDoBalao and RetanguloDaLista
        /// place the windows from them.
        /// </summary>
        internal const double LARG_BALAO = 344d;
        internal const double ALT_BALAO = 338d;
        internal const double LARG_LISTA = 880d;
        internal const double ALT_LISTA = 560d;

        private static PreAberta _preAberta;
        /// <summary>
        /// The Revit application handed over by AntesDoRelatorio. Only the modal branch of
        /// PrepararDestino uses it, and Iniciar clears it.
        /// </summary>
        private static UIApplication _appDoLote;
        /// <summary>
        /// Cancel flag of the destination currently waiting in the queue. Each queued destination
        /// keeps its own one-element array, and setting element 0 to true makes that action return
        /// without doing anything. DesistirDoDestino does this for whichever array is stored here.
        /// </summary>
        private static bool[] _destinoPendente;
        /// <summary>
        /// Keeps at most one end-of-session collection scheduled at a time. The scheduled action
        /// clears the flag when it runs.
        /// </summary>
        private static bool _gcAgendado;
        /// <summary>
        /// Only the timer stored here may show the highlight. A tick from an older timer finds a
        /// different reference and stops.
        /// </summary>
        private static DispatcherTimer _tmDestaque;
        /// <summary>
        /// A return action postponed while the transition stage is on screen. At most one is kept,
        /// and the latest replaces any earlier one.
        /// </summary>
        private static Action _voltarPendente;

        // As vistas que estavam abertas na tela quando a revisão começou, e as que a
        // revisão abriu por sua conta. Ao trocar de vista a gente fecha a que ela
        // abriu (e mais nada).
        private static readonly HashSet<long> _abertasAntes = new HashSet<long>();
        private static readonly HashSet<long> _abertasPelaRevisao = new HashSet<long>();

        // --- prévias em segundo plano ---
        private static readonly object _lkPrevias = new object();
        /// <summary>
        /// The exported preview for each view id. It is written on Revit's thread and read from the
        /// window thread, so every access to it, to _previaCirculos and to _previasSemImagem goes
        /// through _lkPrevias.
        /// </summary>
        private static readonly Dictionary<long, BitmapSource> _previas
            = new Dictionary<long, BitmapSource>();
        private static volatile ExternalEvent _eventoPrevias;
        /// <summary>
        /// Session generation, incremented by _Preparar. Closures capture it and compare it before
        /// acting, so a callback from an earlier session finds a different number and returns.
        /// </summary>
        private static volatile int _geracao;
        /// <summary>
        /// Belongs to the dispatcher that created it. The helpers below start or stop it only from
        /// that dispatcher's thread and ignore calls from anywhere else.
        /// </summary>
        private static DispatcherTimer _tmPrevias;
        private static volatile int _previasGeradas;
        /// <summary>
        /// Times one background run of exports. It starts with the first export and is logged and
        /// cleared by _LogFimDasPrevias when the scheduler empties.
        /// </summary>
        private static volatile Stopwatch _swPrevias;

        private static readonly Stopwatch _relogioPrevias = Stopwatch.StartNew();
        /// <summary>
        /// Scheduler that decides which preview to export next and how long to wait. It reads time
        /// from one Stopwatch that runs for the life of the class.
        /// </summary>
        private static readonly AgendaPreviasDV _agenda = new AgendaPreviasDV(
            () => _relogioPrevias.ElapsedMilliseconds);
        /// <summary>
        /// Views whose export produced no image. PedirPrevia answers null at once for these views
        /// instead of exporting them again.
        /// </summary>
        private static readonly HashSet<long> _previasSemImagem = new HashSet<long>();
        /// <summary>
        /// Callbacks waiting for a preview, keyed by view id. When that view's export finishes, all
        /// of them are called and the entry is removed.
        /// </summary>
        private static readonly Dictionary<long, List<Action<BitmapSource>>> _previasEsperando
            = new Dictionary<long, List<Action<BitmapSource>>>();
        /// <summary>
        /// Points of the conflict circles drawn on each preview. They are kept only when the
        /// preview has an image.
        /// </summary>
        private static readonly Dictionary<long, List<System.Windows.Point>> _previaCirculos
            = new Dictionary<long, List<System.Windows.Point>>();

        /// <summary>
        /// One preview request handed from the window thread to the Revit handler in fio mode.
        /// Geracao lets the handler drop a request made by an earlier session.
        /// </summary>
        private sealed class PedidoPrevia
        {
            public long Id;
            public bool Urgente;
            public long QuietoMs;
            public int Geracao;
        }

        // Slot do modo do fio: um só pedido; o handler pega (e limpa) numa
        // operação atômica. null = nenhum pedido.
        private static PedidoPrevia _slotPrevia;
        // Há uma exportação NO VOO? A marca nasce no pedido ao Revit e morre
        // no desfecho devolvido ao fio das janelas.
        private static bool _previaEmVoo;
        /// <summary>
        /// Copies of the agenda counts made on the window thread by _PublicarFila. In fio mode, log
        /// text built on Revit's thread reads these copies rather than the scheduler.
        /// </summary>
        private static volatile int _filaUrg;
        private static volatile int _filaFundo;

        private static void _PublicarFila()
        {
            _filaUrg = _agenda.PendentesUrgentes;
            _filaFundo = _agenda.PendentesFundo;
        }

        private static string _TextoFila() =>
            _modoFio
                ? _filaUrg + " urgente(s), " + _filaFundo + " de fundo"
                : _agenda.PendentesUrgentes + " urgente(s), " + _agenda.PendentesFundo + " de fundo";

        // --- a marca "Ativar": do comando até a 1ª prévia pronta na tela ---
        private static volatile Stopwatch _swAtivar;
        /// <summary>
        /// Milliseconds on _swAtivar when the first preview was requested and when the handler
        /// first served an urgent one. A value of -1 means that point has not been reached yet.
        /// </summary>
        private static long _ativarPedidaMs = -1L;
        private static long _ativarEventoMs = -1L;
        private static bool _ativarPedidaLogada;
        /// <summary>
        /// Starts timing from the command to the first visible preview. If an urgent preview is
        /// already pending because a click requested it earlier, the request is counted as made at
        /// 0 ms.
        /// </summary>
        private static void _ComecarAtivar()
        {
            _swAtivar = Stopwatch.StartNew();
            _ativarPedidaLogada = false;
            _ativarPedidaMs = -1L;
            _ativarEventoMs = -1L;
            if (_agenda.PendentesUrgentes > 0) { _ativarPedidaLogada = true; _ativarPedidaMs = 0; Log("Ativar -> 1a previa pedida: ja estava pedida (no clique, antes do Ativar)"); }
        }
        /// <summary>
        /// Records only the first request after _ComecarAtivar. Later calls see _ativarPedidaLogada
        /// and return.
        /// </summary>
        private static void _AtivarPedida(long id)
        {
            if (_swAtivar == null || _ativarPedidaLogada) return;
            _ativarPedidaLogada = true;
            _ativarPedidaMs = _swAtivar.ElapsedMilliseconds;
            Log("Ativar -> 1a previa pedida em " + _ativarPedidaMs + " ms (vista " + id + ")");
        }
        private static void _AtivarEvento()
        {
            if (_swAtivar == null || _ativarEventoMs >= 0) return;
            _ativarEventoMs = _swAtivar.ElapsedMilliseconds;
        }
        /// <summary>
        /// Ends the timing and logs how it splits. Example: a request at 40 ms, handler service at
        /// 300 ms and a ready preview at 700 ms give a wait of 260 ms and an export plus decode of
        /// 400 ms. Clearing _swAtivar first makes this method and _AtivarSemPrevia one-shot, so
        /// whichever runs first does the logging.
        /// </summary>
        private static void _AtivarPronta(long id, string como)
        {
            var sw = _swAtivar;
            if (sw == null) return;
            _swAtivar = null;
            long pronta = sw.ElapsedMilliseconds;
            string extra = "";
            if (_ativarEventoMs >= 0)
                extra = "; pedida em " + Math.Max(0, _ativarPedidaMs) + " ms" +
                    ", handler atendeu em " + _ativarEventoMs + " ms (fim do comando + " +
                    "espera do evento: " + (_ativarEventoMs - Math.Max(0, _ativarPedidaMs)) + " ms)" +
                    ", export+decode " + (pronta - _ativarEventoMs) + " ms";
            Log("Ativar -> 1a previa pronta em " + pronta + " ms (vista " + id + "; " + como + extra + ")");
        }
        // Ativar que não levou a prévia nenhuma: registra o porquê, senão o log
        // acabava no Ativar.
        private static void _AtivarSemPrevia()
        {
            // Called when navigation reaches the balloon. The log text tells a preview that was
            // requested but not yet ready apart from a destination that never asks for one.
            var sw = _swAtivar;
            if (sw == null) return;
            _swAtivar = null;
            Log("Ativar -> 1a previa: nenhuma em " + sw.ElapsedMilliseconds + " ms (" +
                (_ativarPedidaLogada
                    ? "foi para o balao antes de a 1a previa ficar pronta"
                    : "o destino e o balao, que nao pede previa") + ")");
        }

        /// <summary>A lista de acertos está aberta agora? Fora do fio das janelas
        /// vale o valor guardado em <c>_listaAberta</c>.</summary>
        private static bool _ListaAberta()
        {
            // WPF visibility can only be read on the window's own thread. In fio mode, a caller on
            // another thread gets the flag that ListaVisivelMudou last stored.
            var djan = _dispJanelas;
            if (_modoFio && djan != null && !djan.CheckAccess()) return _listaAberta;
            try
            {
                return (_lista != null && _lista.IsVisible)
                    || (_listaErros != null && _listaErros.IsVisible);
            }
            catch { return false; }
        }
        /// <summary>
        /// Drops everything cached for one view, so the next request exports it again. It is used
        /// after approval checking or recalculation has changed the view's content.
        /// </summary>
        private static void _EsquecerPrevia(long id)
        {
            lock (_lkPrevias)
            {
                _previas.Remove(id);
                _previaCirculos.Remove(id);
                _previasSemImagem.Remove(id);
            }
        }

        /// <summary>Pergunta à agenda o que fazer: o que ela resolver vai para o
        /// Revit; a espera vira um timer.</summary>
        private static void _BombearPrevias()
        {
            // In old mode the agenda is consulted here only to choose between raising the event
            // now, arming a wait timer, or stopping. _UmaPrevia asks the agenda again itself when
            // the handler runs.
            if (_modoFio) { _BombearPreviasFio(); return; }
            if (_eventoPrevias == null || _agenda.Pendentes == 0) { _PararTimerPrevias(); return; }
            var dec = _agenda.Proxima(_ListaAberta(),
                EstiloRevisaoDV.EmTransicao, EstiloRevisaoDV.PalcoNaTela, false);
            if (dec.Id < 0) { if (dec.EsperarMs > 0) _ArmarTimerPrevias(dec.EsperarMs); else _PararTimerPrevias(); return; }
            _PararTimerPrevias();
            try { _eventoPrevias.Raise(); }
            catch (Exception ex) { Log("previas: Raise falhou: " + ex.Message); }
        }

        private static void _ArmarTimerPrevias(long ms)
        {
            var tm = _tmPrevias;
            // Only the dispatcher thread that owns the timer may touch it, so calls from any other
            // thread are ignored.
            if (tm == null || !tm.Dispatcher.CheckAccess()) return;
            try
            {
                tm.Stop();
                // The wait gets 5 ms of slack and is clamped to the range 1 to 60000 ms. A wait of
                // 120 ms arms 125 ms, and a wait of 100000 ms arms 60000 ms.
                tm.Interval = TimeSpan.FromMilliseconds(Math.Max(1, Math.Min(60000, ms + 5)));
                tm.Start();
            }
            catch { }
        }

        /// <summary>Cria o timer na thread de quem chama.
        /// Idempotente: se o da thread já existe, não faz nada.</summary>
        private static void _GarantirTimerPrevias()
        {
            // A timer created on another thread, for example by an earlier session in the other
            // mode, is replaced by one bound to this thread.
            var ref0 = _tmPrevias;
            if (ref0 != null && ref0.Dispatcher.CheckAccess()) return;
            _tmPrevias = null;
            try
            {
                var tm = new DispatcherTimer(DispatcherPriority.Normal);
                tm.Tick += (s, e) =>
                {
                    tm.Stop();
                    // An older timer can still tick after it has been replaced. The reference
                    // check makes it stop without pumping.
                    if (!ReferenceEquals(_tmPrevias, tm)) return;
                    try { if (_ativa) _BombearPrevias(); }
                    catch (Exception ex) { Log("previas: timer: " + ex.Message); }
                };
                _tmPrevias = tm;
            }
            catch (Exception ex) { Log("previas: timer nao nasceu: " + ex.Message); }
        }

        private static void _PararTimerPrevias()
        {
            try
            {
                var tm = _tmPrevias;
                if (tm != null && tm.Dispatcher.CheckAccess()) tm.Stop();
            }
            catch { }
        }

        /// <summary>O que o agendador acrescenta à sonda de fluidez.</summary>
        private static string _ExtraDaSonda() =>
            "previas na fila: " + _TextoFila() + ", geradas " + _previasGeradas;

        /// <summary>
        /// Chosen for each session in _Preparar. It is true when the configuration key asks for it
        /// and FioRevisaoDV.Garantir returned a dispatcher.
        /// </summary>
        private static volatile bool _modoFio;
        /// <summary>
        /// Dispatcher of the thread that owns the windows: the fio thread, or Revit's own thread in
        /// old mode.
        /// </summary>
        private static volatile Dispatcher _dispJanelas;

        /// <summary>Roda a ação na thread das janelas: direto no modo antigo;
        /// no modo do fio, agendada no Dispatcher dele.</summary>
        internal static void NaUI(Action a)
        {
            if (a == null) return;
            // In fio mode the action is queued unless the caller is already on the window thread.
            // Callers therefore cannot assume the action has run when NaUI returns.
            if (!_modoFio) { a(); return; }
            _NaThread(_dispJanelas, a);
        }

        /// <summary>NaUI com o guarda de geração: a ação é pulada quando a
        /// sessão em que nasceu já foi encerrada.</summary>
        private static void _NaUIDaSessao(int ger, Action a)
            => NaUI(() => { if (ger != _geracao || !_ativa) return; a(); });

        /// <summary>Entrega a ação na thread de um Dispatcher com o relógio,
        /// uma linha de custo por ação e um log de falha próprios.</summary>
        private static void _NaThread(Dispatcher d, Action a)
        {
            // Runs inline when there is no dispatcher or the caller is already on its thread.
            // Otherwise the action is queued at Loaded priority, each action is timed, and its
            // exception is logged instead of escaping into the dispatcher.
            if (d == null || d.CheckAccess()) { a(); return; }
            try
            {
                d.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    long t = SondaFluidezDV.Agora();
                    try { a(); } catch (Exception ex) { Log("janela: acao falhou: " + ex); }
                    FioRevisaoDV.Marcar("acao da janela", t);
                }));
            }
            catch (Exception ex) { Log("janela: nao entregou: " + ex.Message); }
        }

        // O Dispatcher da thread do Revit, lido na entrada da revisão.
        private static Dispatcher _dispRevit;

        /// <summary>Roda a ação na thread do Revit: direto no modo antigo ou
        /// quando já se está nela; senão agendada em <c>_dispRevit</c>.</summary>
        private static void _NoDispRevit(Action a)
        {
            var dr = _dispRevit;
            // Queuing is needed only in fio mode, from another thread. In every other case the
            // action runs inline.
            if (!_modoFio || dr == null || dr.CheckAccess()) { a(); return; }
            try
            {
                dr.BeginInvoke(new Action(() =>
                {
                    try { a(); } catch (Exception ex) { Log("revit: acao falhou: " + ex.Message); }
                }));
            }
            catch (Exception ex) { Log("revit: nao entregou: " + ex.Message); }
        }

        /// <summary>
        /// Runs Revit work inline when old mode already has an application at hand. Otherwise it
        /// queues the work on the Fila event, where it is skipped if the session has ended or the
        /// active document has changed.
        /// </summary>
        private static void _NoRevit(UIApplication appJa, Action<UIApplication> a)
        {
            if (!_modoFio && appJa != null) { a(appJa); return; }
            _Enfileirar(app =>
            {
                if (!_ativa || !_DocumentoValido(app)) return;
                a(app);
            });
        }

        private static void _FecharDestaque()
        {
            // The highlight and the circle layer are Revit-thread objects, so both are closed
            // through _NoDispRevit.
            _NoDispRevit(() => DestaqueConflitosDV.Fechar());
        }

        private static void _LimparCamada()
        {
            _NoDispRevit(() =>
            {
                try { CamadaCirculosDV.Limpar(); } catch { }
            });
        }

        private static void _MarcarAtual()
        {
            // Publishes the id at _i, or -1 when _i is outside the list. Interlocked keeps the
            // 64-bit value whole for readers on other threads.
            long id = _ids != null && _ids.Count > 0 && _i >= 0 && _i < _ids.Count ? _ids[_i] : -1L;
            Interlocked.Exchange(ref _idAtual, id);
        }

        private static long _IdAtualR() => Interlocked.Read(ref _idAtual);

        private static bool _LerChaveFio()
        {
            // Fio mode is on by default. If reading the key throws, the session falls back to old
            // mode.
            try { return CfgLeitura.LerBoolCfg("dv_revisao_fio_proprio", true); }
            catch { return false; }
        }

        internal static string Grupo => _grupo;

        private static volatile nint _janelaRevit;
        /// <summary>
        /// Setting the handle also passes it to FioRevisaoDV.
        /// </summary>
        internal static nint JanelaRevit
        {
            get => _janelaRevit;
            private set
            {
                _janelaRevit = value;
                FioRevisaoDV.HwndPrincipal = value;
            }
        }

        internal static nint HwndDaFrente() => _hwndBalao;

        internal static bool GavetaAbertaAgora => _gavetaAberta;

        /// <summary>Guarda o HWND do balão enquanto ele vive.</summary>
        internal static void HwndDoBalao(nint h, bool vivo)
        {
            // On close, the handle is cleared only if it still belongs to this window. A closing
            // old balloon therefore cannot wipe a newer balloon's handle.
            if (vivo) { _hwndBalao = h; return; }
            if (_hwndBalao == h) _hwndBalao = IntPtr.Zero;
        }

        internal static void GavetaAbertaMudou(bool aberta)
        {
            _gavetaAberta = aberta;
        }

        /// <summary>
        /// Called from the list windows' own thread when their visibility changes. It refreshes the
        /// cached flag that _ListaAberta reads.
        /// </summary>
        internal static void ListaVisivelMudou()
        {
            try
            {
                _listaAberta = (_lista != null && _lista.IsVisible)
                    || (_listaErros != null && _listaErros.IsVisible);
            }
            catch { }
        }

        public static void Log(string s)
        {
            try
            {
                // The fio log gets the line first. If the fio log reports the line as taken, the
                // batch log is skipped.
                if (FioRevisaoDV.LogDoFio("  [REVISAO-UI] " + s)) return;
            }
            catch { }
            try { BatchLog.Log("  [REVISAO-UI] " + s); } catch { }
        }

        /// <summary>
        /// Returns false when there is no event, or when Raise answers neither Accepted nor
        /// Pending. The action is enqueued before Raise, so a false return does not remove it.
        /// Callers that must not run late set their desistiu flag when this fails.
        /// </summary>
        private static bool _Enfileirar(Action<UIApplication> a)
        {
            if (_fila == null || _evento == null)
            {
                Log("sem ExternalEvent: acao descartada");
                return false;
            }
            _fila.Acoes.Enqueue(a);
            try
            {
                var r = _evento.Raise();
                if (r != ExternalEventRequest.Accepted && r != ExternalEventRequest.Pending)
                {
                    Log("Raise: " + r);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log("Raise falhou: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Toggles the indication from the list's preview without queuing any Revit work. It always
        /// reports success.
        /// </summary>
        internal static bool AlternarIndicacaoDaLista()
        {
            _AnotarTrocaRapida("lista");
            _ocultar = !_ocultar;
            Log("indicacao " + (_ocultar ? "OCULTA" : "mostrada") +
                " pela previa da lista (so nesta vista)");
            return true;
        }

        /// <summary>Chegou em outra vista: se a indicação estava escondida,
        /// ela volta.</summary>
        internal static void MostrarAoChegar(string onde)
        {
            if (!_ocultar) return;
            _ocultar = false;
            Log("indicacao: volta a aparecer ao chegar em outra vista (" + onde + ")");
        }

        private static void _AnotarTrocaRapida(string onde)
        {
            var agora = DateTime.UtcNow;
            double dt = (agora - _ultimaTroca).TotalMilliseconds;
            // The dt >= 0 test skips the case where the clock has moved backwards.
            if (dt >= 0 && dt < TROCA_ANOTAR_MS)
                Log("indicacao: troca " + (int)dt + " ms depois da anterior (" + onde + ") - aceita");
            _ultimaTroca = agora;
        }

        /// <summary>
        /// Centres the list on the monitor Revit is on, shrunk to fit. Example: a 1920×1040 area at
        /// 0,0 gives an 880×560 window at left 520, top 240. Returns null if the monitor lookup
        /// throws.
        /// </summary>
        public static Rect? RetanguloDaLista(Window referencia)
        {
            try
            {
                var area = EstiloRevisaoDV.AreaDoMonitorDoRevit(referencia);
                double w = Math.Min(LARG_LISTA, area.Width);
                double h = Math.Min(ALT_LISTA, area.Height);
                return new Rect(area.Left + (area.Width - w) / 2, area.Top + (area.Height - h) / 2, w, h);
            }
            catch { return null; }
        }

        private static void _PorBalaoNoLugar(Rect r)
        {
            if (_balao == null) return;
            // Fallback top used when the monitor lookup fails: 698 units above the target
            // rectangle.
            double topo = r.Top - 690 - 8;
            try { topo = EstiloRevisaoDV.AreaDoMonitorDoRevit(_balao).Top; } catch { }
            _balao.PorNoLugar(r, topo);
        }

        /// <summary>
        /// Places the balloon in the bottom-right corner with an 8-unit margin. Example: an area
        /// ending at 1920, 1040 gives left 1568, top 694.
        /// </summary>
        public static Rect? RetanguloDoBalao(Window referencia)
        {
            try
            {
                var area = EstiloRevisaoDV.AreaDoMonitorDoRevit(referencia);
                return new Rect(area.Right - LARG_BALAO - 8, area.Bottom - ALT_BALAO - 8, LARG_BALAO, ALT_BALAO);
            }
            catch { return null; }
        }

        /// <summary>
        /// Entry point from the detailing command for the group the user chose. It takes one of
        /// three paths: reuse a window already built during the report's transition, open on the
        /// fio thread with list data read here on Revit's thread, or open inline in old mode. The
        /// finally block runs whenever the session did not become active; it collects memory and
        /// releases an idle fio thread.
        /// </summary>
        public static void Iniciar(UIApplication app, string pedido)
        {
            try
            {
                var pre = _preAberta;
                _preAberta = null;
                _appDoLote = null;
                // The pre-built window counts only if it was built for this same group and its
                // session is still active. Otherwise it is discarded and a fresh session is
                // prepared.
                if (pre != null && pre.Grupo == pedido && _ativa && _doc != null)
                {
                    try { if (app != null) JanelaRevit = app.MainWindowHandle; } catch { }
                    Log("inicio (" + pedido + "): a janela ja veio na transicao do relatorio");
                    NaUI(() =>
                    {
                        _ComecarAtivar();
                        pre.Ativar?.Invoke();
                    });
                    return;
                }
                if (!_Preparar(app, pedido)) return;
                if (_modoFio)
                {
                    try { IndicacaoConflitosDV.Limpar(_doc); } catch { }
                    // List data is read here because this code runs on Revit's thread, so the
                    // window thread only builds windows. When the destination is the balloon, info
                    // stays null and agoraFio is false.
                    Dictionary<long, InfoVistaDV> info = _DestinoEhLista(pedido) ? _InfoDaLista(pedido != "acertos") : null;
                    bool agoraFio = info != null;
                    NaUI(() =>
                    {
                        _ComecarAtivar();
                        if (pedido == "acertos")
                        {
                            AbrirListaAcertos(null, agoraFio, info);
                            return;
                        }
                        AbrirErros(0, agoraFio, info);
                    });
                    return;
                }
                // Old mode already runs on Revit's thread, so the list reads its data inline
                // (agora = true).
                _ComecarAtivar();
                if (pedido == "acertos")
                    AbrirListaAcertos(null, true, null);
                else
                    AbrirErros(0, true, null);
            }
            catch (Exception ex)
            {
                Log("Iniciar falhou: " + ex);
            }
            finally
            {
                if (!_ativa)
                {
                    _GcNoFimDaRevisao("a revisao nao abriu");
                    try { _SoltarFioOcioso("a revisao nao abriu"); } catch { }
                }
            }
        }

        /// <summary>
        /// Starts a session on Revit's thread, in this order: the events and Revit's dispatcher,
        /// then the mode, then the generation bump. Bumping the generation before closing makes
        /// callbacks from the previous session stale before its windows close. How the old windows
        /// close depends on the previous mode: fio windows close on their own thread after the
        /// fields are cleared, and old-mode windows close here. Returns false when there is no
        /// active document.
        /// </summary>
        private static bool _Preparar(UIApplication app, string pedido)
        {
            if (_fila == null)
            {
                _fila = new Fila();
                _evento = ExternalEvent.Create(_fila);
            }
            if (_eventoPrevias == null)
                _eventoPrevias = ExternalEvent.Create(new FilaPrevias());
            try { _dispRevit = Dispatcher.CurrentDispatcher; } catch { }

            var dAntigo = _dispJanelas;
            bool fioVelho = _modoFio;
            bool estavaAtiva = _ativa;
            Dispatcher dFio = null;
            if (_LerChaveFio())
                dFio = FioRevisaoDV.Garantir(out _, out _);
            Interlocked.Increment(ref _geracao);

            // The previous session ran on the fio thread. Its fields are emptied now, and the old
            // windows are closed on that thread.
            if (estavaAtiva && fioVelho)
            {
                var velhas = _TirarJanelas();
                _NaThread(dAntigo, () => _FecharEstas(velhas));
            }
            else if (estavaAtiva && dFio != null)
            {
                // The previous session ran in old mode and the new one runs on the fio thread. The
                // old windows belong to this thread, so they close inline.
                _ZerarPrevias();
                _LimparVoltarPendente();
                _FecharJanelas();
            }
            if (dFio == null)
                _SoltarFioOcioso("sessao nova no modo antigo");

            EstiloRevisaoDV.EsquecerTransicoesDe(null);
            if (dAntigo != null && dAntigo != dFio && dAntigo != _dispRevit)
                EstiloRevisaoDV.EsquecerTransicoesDe(dAntigo);

            _modoFio = dFio != null;
            _dispJanelas = dFio ?? _dispRevit;
            // The remaining reset runs on the new window thread. In the case of old mode followed
            // by old mode, the old windows are closed here.
            NaUI(() =>
            {
                _ZerarPrevias();
                _LimparVoltarPendente();
                if (estavaAtiva && !fioVelho && dFio == null)
                    _FecharJanelas();
            });

            try { if (app != null) JanelaRevit = app.MainWindowHandle; } catch { }
            _doc = app != null && app.ActiveUIDocument != null ? app.ActiveUIDocument.Document : null;
            if (_doc == null)
            {
                Log("sem documento ativo");
                return false;
            }
            try { _chaveDoc = RevisaoDoLote.ChaveDoDocumento(_doc); }
            catch { _chaveDoc = null; }

            _ativa = true;
            SondaFluidezDV.Extra = _ExtraDaSonda;
            SondaFluidezDV.Ligar();
            NaUI(_GarantirTimerPrevias);
            _ocultar = false;
            _ocupado = false;
            NaUI(() => _ajustes.Clear());
            lock (_lkPrevias) { _previas.Clear(); }
            // Views that were open before the session starts are recorded, so navigation never
            // closes them.
            _abertasAntes.Clear();
            _abertasPelaRevisao.Clear();
            try
            {
                foreach (UIView uv in app.ActiveUIDocument.GetOpenUIViews())
                    _abertasAntes.Add(ElementIdCompat.ValorId(uv.ViewId));
            }
            catch { }
            Log("inicio (" + pedido + "): " + RevisaoDoLote.Resumo());
            return true;
        }

        /// <summary>
        /// Called before the batch report appears. It keeps the application for a modal destination
        /// and starts the fio thread early, so the first window on it appears sooner.
        /// </summary>
        public static void AntesDoRelatorio(UIApplication app)
        {
            _appDoLote = app;
            _preAberta = null;
            try
            {
                try { if (app != null) JanelaRevit = app.MainWindowHandle; } catch { }
                if (_LerChaveFio())
                    FioRevisaoDV.Garantir(out _, out _);
            }
            catch (Exception ex) { Log("fio: aquecer falhou: " + ex.Message); }
        }

        /// <summary>
        /// A non-empty request means a session is about to start and will use the thread. Otherwise
        /// the idle thread is released, unless a fio session is already open.
        /// </summary>
        public static void DepoisDoRelatorio(string pedido)
        {
            try
            {
                if (!string.IsNullOrEmpty(pedido)) return;
                if (_ativa && _modoFio) return;
                _SoltarFioOcioso("relatorio fechado sem revisao");
            }
            catch (Exception ex) { Log("fio: soltar falhou: " + ex.Message); }
        }

        private static void _SoltarFioOcioso(string porque)
        {
            if (FioRevisaoDV.Dispatcher == null) return;
            Log("fio: encerrado sem revisao nele (" + porque + ")");
            FioRevisaoDV.Encerrar();
        }

        /// <summary>
        /// Builds the window the report transition morphs into. Modal: called from the batch with
        /// _appDoLote, it starts a new session and hands the window to pronto at once (or via
        /// _PrepararDestinoNoFio), keeping its activation in _preAberta for Iniciar. Non-modal:
        /// called from a running session, it reads the list data through the Revit queue, builds on
        /// the window thread and passes both window and activation to pronto. A null window means
        /// there is nothing to show.
        /// </summary>
        public static bool PrepararDestino(string grupo, bool modal, Action<Window, Action> pronto)
        {
            if (pronto == null) return false;
            if (modal)
            {
                if (_appDoLote == null) return false;
                if (!_Preparar(_appDoLote, grupo)) return false;
                if (_modoFio) return _PrepararDestinoNoFio(grupo, pronto);
                var w = _MontarDestino(grupo, out var ativar);
                if (w == null) return false;
                _preAberta = new PreAberta { Grupo = grupo, Ativar = ativar };
                pronto(w, null);
                return true;
            }
            if (!_ativa || _fila == null || _evento == null) return false;
            // Only one non-modal destination may be pending, so the previous one is cancelled
            // before this one is queued.
            DesistirDoDestino();
            var desistiu = new bool[1];
            _destinoPendente = desistiu;
            int ger = _geracao;
            if (!_Enfileirar(app =>
            {
                // Checked before the Revit read and again before building, because a cancel or a
                // new session can arrive in between.
                if (desistiu[0] || !_ativa || ger != _geracao) return;
                Dictionary<long, InfoVistaDV> info = null;
                bool lido = false;
                try
                {
                    info = _LerDestino(grupo);
                    lido = true;
                }
                catch (Exception ex) { Log("destino: " + ex.Message); }
                NaUI(() =>
                {
                    if (desistiu[0] || !_ativa || ger != _geracao) return;
                    if (_destinoPendente == desistiu) _destinoPendente = null;
                    Window w = null;
                    Action ativar = null;
                    if (lido)
                    {
                        try { w = _MontarDestinoJ(grupo, info, out ativar); }
                        catch (Exception ex) { Log("destino: " + ex.Message); w = null; }
                    }
                    try { pronto(w, ativar); }
                    catch (Exception ex) { Log("destino (pronto): " + ex.Message); }
                });
            }))
            {
                desistiu[0] = true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the list data here, builds the window on the fio thread and posts it back to the
        /// report's dispatcher. A 3000 ms timer on the report's dispatcher is the fallback. estado
        /// is 0 while waiting, 1 once the window is delivered and 2 after giving up.
        /// CompareExchange lets only one of the two outcomes call pronto. A window that arrives
        /// after the timeout is hidden, since pronto has already received null.
        /// </summary>
        private static bool _PrepararDestinoNoFio(string grupo, Action<Window, Action> pronto)
        {
            var dispRel = Dispatcher.CurrentDispatcher;
            Dictionary<long, InfoVistaDV> info;
            try { info = _LerDestino(grupo); }
            catch (Exception ex)
            {
                Log("destino: " + ex.Message);
                return false;
            }
            var estado = new int[1];
            int ger = _geracao;
            var sw = Stopwatch.StartNew();
            var rede = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(3000) };
            rede.Tick += (s, e) =>
            {
                rede.Stop();
                if (Interlocked.CompareExchange(ref estado[0], 2, 0) != 0) return;
                Log("destino: a janela do fio nao veio em 3000 ms - transicao antiga");
                try { pronto(null, null); }
                catch (Exception ex) { Log("destino (pronto): " + ex.Message); }
            };
            rede.Start();
            NaUI(() =>
            {
                Window w = null;
                Action ativarPronto = null;
                if (ger == _geracao && _ativa)
                {
                    try { w = _MontarDestinoJ(grupo, info, out ativarPronto); }
                    catch (Exception ex) { Log("destino: " + ex.Message); w = null; }
                }
                var wPronta = w;
                try
                {
                    dispRel.BeginInvoke(new Action(() =>
                    {
                        try { rede.Stop(); } catch { }
                        if (Interlocked.CompareExchange(ref estado[0], 1, 0) != 0)
                        {
                            Log("destino: a janela do fio chegou depois da rede (" + sw.ElapsedMilliseconds + " ms) - fica fora");
                            if (wPronta != null)
                                NaUI(() => { try { wPronta.Hide(); } catch { } });
                            return;
                        }
                        if (wPronta != null)
                        {
                            // Stored only on the delivered path, so Iniciar finds the window the
                            // report actually shows.
                            _preAberta = new PreAberta { Grupo = grupo, Ativar = ativarPronto };
                            Log("destino: montado no fio em " + sw.ElapsedMilliseconds + " ms");
                        }
                        try { pronto(wPronta, null); }
                        catch (Exception ex) { Log("destino (pronto): " + ex.Message); }
                    }));
                }
                catch (Exception ex) { Log("destino: o relatorio nao recebeu a janela: " + ex.Message); }
            });
            return true;
        }

        /// <summary>
        /// Cancels whichever non-modal destination is pending. Calling it when none is pending has
        /// no effect.
        /// </summary>
        public static void DesistirDoDestino()
        {
            var d = _destinoPendente;
            _destinoPendente = null;
            if (d != null) d[0] = true;
        }

        private static Window _MontarDestino(string grupo, out Action ativar)
        {
            var info = _LerDestino(grupo);
            return _MontarDestinoJ(grupo, info, out ativar);
        }

        /// <summary>
        /// Clears the indication and closes the highlight before the destination shows. Returns
        /// null when the destination is the balloon, which needs no list data.
        /// </summary>
        private static Dictionary<long, InfoVistaDV> _LerDestino(string grupo)
        {
            try { IndicacaoConflitosDV.Limpar(_doc); } catch { }
            DestaqueConflitosDV.Fechar();
            if (!_DestinoEhLista(grupo)) return null;
            return _InfoDaLista(grupo != "acertos");
        }

        /// <summary>
        /// Successes go to a list unless there is exactly one; zero also counts as a list, and
        /// _MontarDestinoJ then returns null. Errors go to a list when more than one view is still
        /// pending.
        /// </summary>
        private static bool _DestinoEhLista(string grupo)
        {
            if (grupo == "acertos")
                return RevisaoDoLote.Vistas().Count(v => !v.ComErro) != 1;
            return _IdsComErro().Count > 0 && _IdsPendentes().Count > 1;
        }

        private static Dictionary<long, InfoVistaDV> _InfoDaLista(bool erros)
        {
            return ListaAcertosRevisaoDV.LerInfo(_doc, RevisaoDoLote.Vistas()
                .Where(v => erros ? v.ComErro : !v.ComErro)
                .Select(v => v.ViewId));
        }

        /// <summary>
        /// The window-thread half of the destination. It builds the list or balloon from data
        /// already read and returns the activation that starts its pumping or navigation.
        /// </summary>
        private static Window _MontarDestinoJ(string grupo, Dictionary<long, InfoVistaDV> info, out Action ativar)
        {
            ativar = null;
            if (grupo == "acertos")
            {
                var acertos = RevisaoDoLote.Vistas().Where(v => !v.ComErro).ToList();
                if (acertos.Count == 0) return null;
                if (acertos.Count == 1)
                    return _MontarBalao(new List<long> { acertos[0].ViewId }, 0, "acertos", out ativar);
                _grupo = "acertos";
                if (_lista == null) _lista = new ListaAcertosRevisaoDV();
                _lista.Carregar(acertos, info);
                _PosicionarLista(_lista);
                ativar = () => _BombearPrevias();
                return _lista;
            }
            var ids = _IdsComErro();
            if (ids.Count == 0) return null;
            var pendentes = _IdsPendentes();
            if (pendentes.Count <= 1)
                return _MontarBalao(ids, _InicioDoBalao(ids, pendentes), "erros", out ativar);
            _grupo = "erros";
            if (_listaErros == null) _listaErros = new ListaAcertosRevisaoDV(true);
            _listaErros.Carregar(RevisaoDoLote.Vistas().Where(v => v.ComErro).ToList(), info);
            _PosicionarLista(_listaErros);
            ativar = () => _BombearPrevias();
            return _listaErros;
        }

        private static void _PosicionarLista(Window w)
        {
            var r = RetanguloDaLista(w);
            if (r.HasValue)
            {
                w.Left = r.Value.Left;
                w.Top = r.Value.Top;
            }
        }

        /// <summary>
        /// Sets the group, order and position, then places and paints the balloon without showing
        /// it. Activation offers the tour and opens the view. _i is clamped: with 3 ids, k = 5
        /// gives 2 and k = -1 gives 0.
        /// </summary>
        private static Window _MontarBalao(List<long> ordem, int k, string grupo, out Action ativar)
        {
            _grupo = grupo;
            _ids = new List<long>(ordem);
            _i = Math.Max(0, Math.Min(_ids.Count - 1, k));
            _MarcarAtual();
            if (_balao == null) _balao = new BalaoRevisaoDV();
            var r = RetanguloDoBalao(_balao);
            if (r.HasValue) _PorBalaoNoLugar(r.Value);
            MostrarAoChegar("balao");
            _PintarBalao();
            ativar = () =>
            {
                _OfertarTour();
                _IrParaAtual();
            };
            return _balao;
        }

        /// <summary>
        /// Same as the balloon destination, for a caller that already has the order. A null or
        /// empty order yields no window.
        /// </summary>
        internal static Window PrepararIr(List<long> ordem, int k, bool erros, out Action ativar)
        {
            ativar = null;
            if (ordem == null || ordem.Count == 0) return null;
            _LimparVoltarPendente();
            return _MontarBalao(ordem, k, erros ? "erros" : "acertos", out ativar);
        }

        internal static void RetomarPrevias()
        {
            _BombearPrevias();
        }

        public static void TransicaoEntreJanelas(Window de, Window para, Action depois, Action<Window> fimDe)
        {
            // Windows on different dispatchers, such as the fio thread and Revit's, need the
            // cross-thread morph.
            if (de != null && para != null && de.Dispatcher != para.Dispatcher)
            {
                EstiloRevisaoDV.MorfarDeFora(de, para, depois, fimDe);
                return;
            }
            EstiloRevisaoDV.Morfar(de, para, depois, fimDe);
        }

        public static Rect AreaDoMonitorDoRevit(Visual referencia)
        {
            return EstiloRevisaoDV.AreaDoMonitorDoRevit(referencia);
        }

        public static void Encerrar()
        {
            _Encerrar(true);
        }

        /// <summary>
        /// Old-mode teardown runs inline. The windows close before _ativa goes false, and the
        /// indication is cleared through the Revit queue.
        /// </summary>
        private static void _Encerrar(bool coletar)
        {
            Log("fim");
            if (_modoFio)
            {
                _EncerrarNoFio(coletar);
                return;
            }
            try { SondaFluidezDV.Desligar(); } catch { }
            _LimparVoltarPendente();
            DesistirDoDestino();
            DestaqueConflitosDV.Fechar();
            _ZerarPrevias();
            _FecharJanelas();
            _ativa = false;
            try
            {
                if (_doc != null)
                    _Enfileirar(app => { try { IndicacaoConflitosDV.Limpar(_doc); } catch { } });
            }
            catch { }
            try { RetratoDaVista.Limpar(); } catch { }
            try { RevisaoDoLote.Limpar(); } catch { }
            lock (_lkPrevias) { _previas.Clear(); }
            _ajustes.Clear();
            _swAtivar = null;
            if (coletar) _GcNoFimDaRevisao("fim");
        }

        /// <summary>
        /// _ativa goes false first, so queued actions and window callbacks that check it stop. The
        /// probe's extra text is frozen because the scheduler is about to be reset. The window
        /// thread then closes its windows and calls FioRevisaoDV.Encerrar, handing memory cleanup
        /// back to Revit's thread with the generation captured here.
        /// </summary>
        private static void _EncerrarNoFio(bool coletar)
        {
            int ger = _geracao;
            _ativa = false;
            try
            {
                string extraFim = _ExtraDaSonda();
                SondaFluidezDV.Extra = () => extraFim;
            }
            catch { }
            _NoDispRevit(() => { try { SondaFluidezDV.Desligar(); } catch { } });
            var dJ = _dispJanelas;
            _NaThread(dJ, () =>
            {
                _LimparVoltarPendente();
                DesistirDoDestino();
                _ZerarPrevias();
                _FecharJanelas();
                _ajustes.Clear();
                _swAtivar = null;
                EstiloRevisaoDV.EsquecerTransicoesDe(dJ);
                FioRevisaoDV.Encerrar();
                _NoDispRevit(() => _EncerrarMemoria(ger, coletar));
            });
        }

        /// <summary>
        /// Skips the cleanup when another session has started in the meantime, because the caches
        /// now belong to that session.
        /// </summary>
        private static void _EncerrarMemoria(int ger, bool coletar)
        {
            if (ger != _geracao || _ativa)
            {
                Log("fim: a memoria fica - outra revisao ja comecou");
                return;
            }
            try { DestaqueConflitosDV.Fechar(); } catch { }
            try { CamadaCirculosDV.Limpar(); } catch { }
            try
            {
                if (_doc != null)
                    _Enfileirar(app => { try { IndicacaoConflitosDV.Limpar(_doc); } catch { } });
            }
            catch { }
            try { RetratoDaVista.Limpar(); } catch { }
            try { RevisaoDoLote.Limpar(); } catch { }
            lock (_lkPrevias)
            {
                _previas.Clear();
                _previaCirculos.Clear();
                _previasSemImagem.Clear();
            }
            if (coletar) _GcNoFimDaRevisao("fim");
        }

        /// <summary>
        /// Runs a forced full collection at Background priority on Revit's dispatcher, or on the
        /// current one if Revit's is shutting down. It is skipped if a session is open again by
        /// then. The log reports managed memory in MB before and after.
        /// </summary>
        private static void _GcNoFimDaRevisao(string porque)
        {
            if (_gcAgendado) return;
            try
            {
                var d = _dispRevit;
                if (d == null || d.HasShutdownStarted) d = Dispatcher.CurrentDispatcher;
                _gcAgendado = true;
                d.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    _gcAgendado = false;
                    try
                    {
                        if (_ativa)
                        {
                            BatchLog.Log("  [GC-FINAL] no fim da revisao (" + porque + "): nao coletou - outra revisao ja esta na tela");
                            return;
                        }
                        var sw = Stopwatch.StartNew();
                        long antes = GC.GetTotalMemory(false) / 1048576L;
                        GC.Collect(2, GCCollectionMode.Forced);
                        long depois = GC.GetTotalMemory(false) / 1048576L;
                        sw.Stop();
                        BatchLog.Log(string.Format(
                            "  [GC-FINAL] no fim da revisao: coleta em {0} ms, managed {1}MB -> {2}MB ({3})",
                            sw.ElapsedMilliseconds, antes, depois, porque));
                    }
                    catch { }
                }));
            }
            catch { _gcAgendado = false; }
        }

        /// <summary>
        /// Closes this session's windows on the current thread and forgets them, so the next
        /// session creates new ones.
        /// </summary>
        private static void _FecharJanelas()
        {
            try { if (_gaveta != null) _gaveta.FecharPeloCodigo(); } catch { }
            try { if (_balao != null) _balao.FecharPeloCodigo(); } catch { }
            try { if (_lista != null) _lista.FecharPeloCodigo(); } catch { }
            try { if (_listaErros != null) _listaErros.FecharPeloCodigo(); } catch { }
            try { if (_rel != null) _rel.FecharSemAnimacao(); } catch { }
            _gaveta = null;
            _balao = null;
            _lista = null;
            _listaErros = null;
            _rel = null;
            _listaAberta = false;
            _gavetaAberta = false;
        }

        private static JanelasDaSessao _TirarJanelas()
        {
            var j = new JanelasDaSessao
            {
                Gaveta = _gaveta,
                Balao = _balao,
                Lista = _lista,
                ListaErros = _listaErros,
                Rel = _rel
            };
            _gaveta = null;
            _balao = null;
            _lista = null;
            _listaErros = null;
            _rel = null;
            _listaAberta = false;
            _gavetaAberta = false;
            _hwndBalao = IntPtr.Zero;
            return j;
        }

        private static void _FecharEstas(JanelasDaSessao j)
        {
            if (j == null) return;
            try { if (j.Gaveta != null) j.Gaveta.FecharPeloCodigo(); } catch { }
            try { if (j.Balao != null) j.Balao.FecharPeloCodigo(); } catch { }
            try { if (j.Lista != null) j.Lista.FecharPeloCodigo(); } catch { }
            try { if (j.ListaErros != null) j.ListaErros.FecharPeloCodigo(); } catch { }
            try { if (j.Rel != null) j.Rel.FecharSemAnimacao(); } catch { }
        }

        /// <summary>
        /// Views whose status is not Ok, with the fewest conflicts first and batch order among
        /// equals. Example: A with 3 conflicts, B with none and C with 1 give B, C, A.
        /// </summary>
        private static List<long> _IdsComErro()
        {
            return RevisaoDoLote.Vistas()
                .Select((v, k) => new { v, k })
                .Where(x => x.v.Status != StatusRevisaoVista.Ok)
                .OrderBy(x => x.v.Conflitos == null ? 0 : x.v.Conflitos.Count)
                .ThenBy(x => x.k)
                .Select(x => x.v.ViewId)
                .ToList();
        }

        /// <summary>
        /// The subset of _IdsComErro still marked as having an error, in the same order.
        /// </summary>
        private static List<long> _IdsPendentes()
        {
            return _IdsComErro().Where(id =>
            {
                var r = RevisaoDoLote.Obter(id);
                return r != null && r.ComErro;
            }).ToList();
        }

        /// <summary>
        /// With exactly one pending view the balloon starts on that view; otherwise it starts at
        /// the first.
        /// </summary>
        private static int _InicioDoBalao(List<long> ids, List<long> pendentes)
        {
            if (pendentes != null && pendentes.Count == 1)
            {
                int k = ids.IndexOf(pendentes[0]);
                if (k >= 0) return k;
            }
            return 0;
        }

        /// <summary>
        /// With no views with errors, it returns to the report. With more than one pending view, it
        /// opens the error list. Otherwise the balloon opens at inicio when that is positive, or
        /// else at the single pending view.
        /// </summary>
        internal static void AbrirErros(int inicio, bool agora = false, Dictionary<long, InfoVistaDV> infoPronta = null)
        {
            _LimparVoltarPendente();
            _grupo = "erros";
            _ids = _IdsComErro();
            _MarcarAtual();
            if (_ids.Count == 0)
            {
                _VoltarAoRelatorioJa();
                return;
            }
            var pendentes = _IdsPendentes();
            if (pendentes.Count > 1)
            {
                _AbrirListaErros(agora, infoPronta);
                return;
            }
            _i = Math.Max(0, Math.Min(_ids.Count - 1, inicio > 0 ? inicio : _InicioDoBalao(_ids, pendentes)));
            _MostrarBalao();
            _IrParaAtual();
        }

        /// <summary>
        /// The list data comes from infoPronta when the caller has already read it, inline when
        /// agora says this thread may read the document, or through the queue otherwise. The list
        /// itself is shown on the window thread, for this session only.
        /// </summary>
        private static void _AbrirListaErros(bool agora = false, Dictionary<long, InfoVistaDV> infoPronta = null)
        {
            try { if (_balao != null) _balao.Hide(); } catch { }
            try { if (_gaveta != null) _gaveta.Hide(); } catch { }
            try { if (_lista != null) _lista.Hide(); } catch { }
            _FecharDestaque();
            Action<Dictionary<long, InfoVistaDV>> mostrar = info =>
            {
                if (_listaErros == null) _listaErros = new ListaAcertosRevisaoDV(true);
                _listaErros.Carregar(RevisaoDoLote.Vistas().Where(v => v.ComErro).ToList(), info);
                var r = RetanguloDaLista(_listaErros);
                if (r.HasValue)
                {
                    _listaErros.Left = r.Value.Left;
                    _listaErros.Top = r.Value.Top;
                }
                _listaErros.Show();
                _BombearPrevias();
            };
            if (infoPronta != null)
            {
                mostrar(infoPronta);
                return;
            }
            int ger = _geracao;
            Action<UIApplication> ler = app =>
            {
                if (!_ativa || ger != _geracao) return;
                IndicacaoConflitosDV.Limpar(_doc);
                var info = _InfoDaLista(true);
                _NaUIDaSessao(ger, () => mostrar(info));
            };
            if (agora)
            {
                // The reader ignores its application argument, so passing null is fine when it
                // runs inline.
                ler(null);
                return;
            }
            _Enfileirar(ler);
        }

        /// <summary>
        /// Switches from the error list to the balloon, on the view picked in the list.
        /// </summary>
        internal static void IrParaErros(List<long> ordem, int k)
        {
            if (ordem == null || ordem.Count == 0) return;
            _LimparVoltarPendente();
            _grupo = "erros";
            _ids = new List<long>(ordem);
            _i = Math.Max(0, Math.Min(_ids.Count - 1, k));
            _MarcarAtual();
            try { if (_listaErros != null) _listaErros.Hide(); } catch { }
            _MostrarBalao();
            _IrParaAtual();
        }

        /// <summary>
        /// Target rectangle for the report's morph. It uses the list size when the chosen group has
        /// more than one view, the balloon otherwise, and the balloon if counting fails.
        /// </summary>
        public static Rect? AlvoDaTransicao(Window referencia, string grupo)
        {
            try
            {
                var vistas = RevisaoDoLote.Vistas();
                int n = grupo == "acertos" ? vistas.Count(v => !v.ComErro) : vistas.Count(v => v.ComErro);
                return n > 1 ? RetanguloDaLista(referencia) : RetanguloDoBalao(referencia);
            }
            catch { return RetanguloDoBalao(referencia); }
        }

        /// <summary>
        /// Gets its data in the same three ways as _AbrirListaErros. Exactly one success skips the
        /// list and goes straight to the balloon.
        /// </summary>
        internal static void AbrirListaAcertos(Rect? origem, bool agora = false, Dictionary<long, InfoVistaDV> infoPronta = null)
        {
            _LimparVoltarPendente();
            _grupo = "acertos";
            var acertos = RevisaoDoLote.Vistas().Where(v => !v.ComErro).ToList();
            if (acertos.Count == 1)
            {
                IrParaAcertos(new List<long> { acertos[0].ViewId }, 0);
                return;
            }
            try { if (_listaErros != null) _listaErros.Hide(); } catch { }
            try { if (_balao != null) _balao.Hide(); } catch { }
            try { if (_gaveta != null) _gaveta.Hide(); } catch { }
            _FecharDestaque();
            Action<Dictionary<long, InfoVistaDV>> mostrar = info =>
            {
                if (_lista == null) _lista = new ListaAcertosRevisaoDV();
                _lista.Carregar(RevisaoDoLote.Vistas().Where(v => !v.ComErro).ToList(), info);
                var r = RetanguloDaLista(_lista);
                if (r.HasValue)
                {
                    _lista.Left = r.Value.Left;
                    _lista.Top = r.Value.Top;
                }
                _lista.Show();
                _BombearPrevias();
            };
            if (infoPronta != null)
            {
                mostrar(infoPronta);
                return;
            }
            int ger = _geracao;
            Action<UIApplication> ler = app =>
            {
                if (!_ativa || ger != _geracao) return;
                IndicacaoConflitosDV.Limpar(_doc);
                var info = _InfoDaLista(false);
                _NaUIDaSessao(ger, () => mostrar(info));
            };
            if (agora)
            {
                ler(null);
                return;
            }
            _Enfileirar(ler);
        }

        internal static void IrParaAcertos(List<long> ordem, int k)
        {
            if (ordem == null || ordem.Count == 0) return;
            _LimparVoltarPendente();
            _grupo = "acertos";
            _ids = new List<long>(ordem);
            _i = Math.Max(0, Math.Min(_ids.Count - 1, k));
            _MarcarAtual();
            try { if (_lista != null) _lista.Hide(); } catch { }
            _MostrarBalao();
            _IrParaAtual();
        }

        /// <summary>
        /// Returns the stored list itself, not a copy.
        /// </summary>
        internal static List<System.Windows.Point> CirculosDaPrevia(long id)
        {
            lock (_lkPrevias)
            {
                return _previaCirculos.TryGetValue(id, out var c) ? c : null;
            }
        }

        /// <summary>
        /// Answers at once from the cache or from the set of views known to have no image.
        /// Otherwise the callback waits in _previasEsperando and the view is requested as urgent.
        /// pronto may be null, in which case the call only requests the export.
        /// </summary>
        internal static void PedirPrevia(long id, Action<BitmapSource> pronto)
        {
            BitmapSource img;
            bool tem, semImagem;
            lock (_lkPrevias)
            {
                tem = _previas.TryGetValue(id, out img);
                semImagem = !tem && _previasSemImagem.Contains(id);
            }
            if (tem)
            {
                _AtivarPronta(id, "ja estava pronta");
                pronto(img);
                return;
            }
            if (semImagem)
            {
                _AtivarPronta(id, "sem imagem, ja sabida");
                pronto(null);
                return;
            }
            if (!_previasEsperando.TryGetValue(id, out var esperando))
                _previasEsperando[id] = esperando = new List<Action<BitmapSource>>();
            if (pronto != null) esperando.Add(pronto);
            _agenda.PedirUrgente(id);
            _AtivarPedida(id);
            _BombearPrevias();
        }

        /// <summary>
        /// Gives the scheduler the display order and the ids from it that still need an export.
        /// Views already cached and views known to have no image are both left out of the second
        /// list.
        /// </summary>
        internal static void AdiantarPrevias(IList<long> ordem)
        {
            var novas = new List<long>();
            if (ordem != null)
            {
                lock (_lkPrevias)
                {
                    foreach (long id in ordem)
                        if (!_previas.ContainsKey(id) && !_previasSemImagem.Contains(id))
                            novas.Add(id);
                }
            }
            _agenda.DefinirOrdem(ordem, novas);
            _BombearPrevias();
        }

        internal static void Gesto()
        {
            _agenda.Gesto();
        }

        /// <summary>
        /// Old-mode handler. Everything runs on Revit's thread, which also owns the windows, so
        /// waiting callbacks are called directly. If the active document is no longer the
        /// session's, pending work and waiters are dropped.
        /// </summary>
        private static void _UmaPrevia(UIApplication app)
        {
            if (_modoFio) { _UmaPreviaFio(app); return; }
            if (!_ativa || _agenda.Pendentes == 0) return;
            if (EstiloRevisaoDV.EmTransicao) return;
            if (!_DocumentoValido(app))
            {
                _agenda.Reiniciar();
                _previasEsperando.Clear();
                _PararTimerPrevias();
                return;
            }
            // The agenda is consulted again here, with the list and transition state as they are
            // when the handler runs.
            var dec = _agenda.Proxima(_ListaAberta(), EstiloRevisaoDV.EmTransicao, EstiloRevisaoDV.PalcoNaTela, true);
            if (dec.Id < 0)
            {
                if (dec.EsperarMs > 0) _ArmarTimerPrevias(dec.EsperarMs);
                return;
            }
            long id = dec.Id;
            if (dec.Urgente) _AtivarEvento();
            BitmapSource img;
            bool tem;
            lock (_lkPrevias) { tem = _previas.TryGetValue(id, out img); }
            if (!tem)
            {
                if (_swPrevias == null) _swPrevias = Stopwatch.StartNew();
                var r = RevisaoDoLote.Obter(id);
                bool comConflitos = r != null && r.Conflitos != null && r.Conflitos.Count > 0;
                List<System.Windows.Point> circulos = null;
                string infoCirculos = "";
                PreviaDaVista.ZerarMedida();
                long m0 = SondaFluidezDV.Agora();
                var sw = Stopwatch.StartNew();
                try
                {
                    img = PreviaDaVista.ExportarComCirculos(_doc, id, comConflitos ? r.Conflitos : null, out circulos, out infoCirculos);
                }
                catch (Exception ex)
                {
                    img = null;
                    circulos = null;
                    infoCirculos = "excecao: " + ex.Message;
                    Log("previa " + id + ": a exportacao lancou: " + ex.Message);
                }
                sw.Stop();
                SondaFluidezDV.Marcar("previa " + id + (dec.Urgente ? " urgente" : " fundo"), m0);
                // Tells the scheduler how long the export took, whether or not an image came out.
                _agenda.Terminou(dec.Urgente, sw.ElapsedMilliseconds);
                lock (_lkPrevias)
                {
                    if (img != null)
                    {
                        _previas[id] = img;
                        _previasGeradas++;
                    }
                    else _previasSemImagem.Add(id);
                    // Circles are kept only together with an image, so a failed export also
                    // forgets any old circles.
                    if (img != null && circulos != null && circulos.Count > 0)
                        _previaCirculos[id] = circulos;
                    else
                        _previaCirculos.Remove(id);
                }
                Log("previa " + id + " " + (dec.Urgente ? "urgente" : "fundo") +
                    ": export " + PreviaDaVista.MedidaExportMs + " ms, decode " + PreviaDaVista.MedidaDecodeMs +
                    " ms, recorte " + (PreviaDaVista.MedidaRecorte ? "s" : "n") +
                    ", quieto ha " + dec.QuietoMs + " ms | total " + sw.ElapsedMilliseconds + " ms" +
                    (img == null ? ", sem imagem" : "") +
                    " | fila: " + _agenda.PendentesUrgentes + " urgente(s), " + _agenda.PendentesFundo + " de fundo");
                if (comConflitos)
                    Log("previa " + id + ": circulos " + (string.IsNullOrEmpty(infoCirculos) ? "?" : infoCirculos) +
                        " em " + sw.ElapsedMilliseconds + " ms");
            }
            if (_previasEsperando.TryGetValue(id, out var esperando))
            {
                _previasEsperando.Remove(id);
                if (esperando.Count > 0) _AtivarPronta(id, "exportada");
                foreach (var p in esperando)
                {
                    try { p(img); } catch { }
                }
            }
            _LogFimDasPrevias();
            _BombearPrevias();
        }

        /// <summary>
        /// When the scheduler is empty, logs the count and duration of this background run once and
        /// clears its stopwatch.
        /// </summary>
        private static void _LogFimDasPrevias()
        {
            var sw = _swPrevias;
            if (_agenda.Pendentes == 0 && sw != null)
            {
                int semImagem;
                lock (_lkPrevias) { semImagem = _previasSemImagem.Count; }
                Log("previas: " + _previasGeradas + " gerada(s) em segundo plano em " +
                    sw.Elapsed.TotalSeconds.ToString("0.0") + " s" +
                    (semImagem > 0 ? " (" + semImagem + " sem imagem)" : ""));
                _swPrevias = null;
            }
        }

        /// <summary>
        /// Fio-mode pump, on the window thread. At most one request sits in _slotPrevia, and at
        /// most one export is in flight. If an unclaimed request is waiting and urgent work has
        /// arrived, CompareExchange takes it back, returns it to the scheduler and chooses again;
        /// this fails if the handler has already taken it. Otherwise the event is raised again to
        /// nudge the handler.
        /// </summary>
        private static void _BombearPreviasFio()
        {
            if (_eventoPrevias == null) { _PararTimerPrevias(); return; }
            var slot = Volatile.Read(ref _slotPrevia);
            if (slot != null)
            {
                if (_agenda.PendentesUrgentes > 0
                    && Interlocked.CompareExchange(ref _slotPrevia, null, slot) == slot)
                {
                    // The second argument tells the scheduler whether anyone is waiting for that
                    // view.
                    _agenda.Devolver(slot.Id, _previasEsperando.ContainsKey(slot.Id));
                    _previaEmVoo = false;
                }
                else
                {
                    _PararTimerPrevias();
                    try { _eventoPrevias.Raise(); }
                    catch (Exception ex) { Log("previas: Raise falhou: " + ex.Message); }
                    return;
                }
            }
            // An export is running. Its outcome will pump again from _UmaPreviaFio.
            if (_previaEmVoo) return;
            if (_agenda.Pendentes == 0)
            {
                _PararTimerPrevias();
                _PublicarFila();
                return;
            }
            var dec = _agenda.Proxima(_ListaAberta(), EstiloRevisaoDV.EmTransicao, EstiloRevisaoDV.PalcoNaTela, true);
            _PublicarFila();
            if (dec.Id < 0)
            {
                if (dec.EsperarMs > 0) _ArmarTimerPrevias(dec.EsperarMs);
                else _PararTimerPrevias();
                return;
            }
            _PararTimerPrevias();
            _previaEmVoo = true;
            // The request carries the current generation, so a handler that runs after a new
            // session has started ignores it.
            Volatile.Write(ref _slotPrevia, new PedidoPrevia
            {
                Id = dec.Id,
                Urgente = dec.Urgente,
                QuietoMs = dec.QuietoMs,
                Geracao = _geracao
            });
            try { _eventoPrevias.Raise(); }
            catch (Exception ex) { Log("previas: Raise falhou: " + ex.Message); }
        }

        /// <summary>
        /// Fio-mode handler on Revit's thread. Exchange claims the slot; null means there is no
        /// request, for example because the pump took it back. Returning before the Exchange leaves
        /// the slot filled, so the next pump raises again. The export runs here, and the result
        /// goes to the window thread, which clears the in-flight mark, updates the scheduler,
        /// delivers to waiters and pumps.
        /// </summary>
        private static void _UmaPreviaFio(UIApplication app)
        {
            if (!_ativa) return;
            if (EstiloRevisaoDV.EmTransicao) return;
            var pedido = Interlocked.Exchange(ref _slotPrevia, null);
            if (pedido == null) return;
            int ger = pedido.Geracao;
            if (ger != _geracao) return;
            if (!_DocumentoValido(app))
            {
                _NaUIDaSessao(ger, () =>
                {
                    _previaEmVoo = false;
                    _agenda.Reiniciar();
                    _previasEsperando.Clear();
                    _PararTimerPrevias();
                    _PublicarFila();
                });
                return;
            }
            long id = pedido.Id;
            if (pedido.Urgente) _AtivarEvento();
            BitmapSource img;
            bool tem;
            lock (_lkPrevias) { tem = _previas.TryGetValue(id, out img); }
            long msUma = 0;
            bool exportou = false;
            if (!tem)
            {
                if (_swPrevias == null) _swPrevias = Stopwatch.StartNew();
                var r = RevisaoDoLote.Obter(id);
                bool comConflitos = r != null && r.Conflitos != null && r.Conflitos.Count > 0;
                List<System.Windows.Point> circulos = null;
                string infoCirculos = "";
                PreviaDaVista.ZerarMedida();
                long m0 = SondaFluidezDV.Agora();
                var sw = Stopwatch.StartNew();
                try
                {
                    img = PreviaDaVista.ExportarComCirculos(_doc, id, comConflitos ? r.Conflitos : null, out circulos, out infoCirculos);
                }
                catch (Exception ex)
                {
                    img = null;
                    circulos = null;
                    infoCirculos = "excecao: " + ex.Message;
                    Log("previa " + id + ": a exportacao lancou: " + ex.Message);
                }
                sw.Stop();
                SondaFluidezDV.Marcar("previa " + id + (pedido.Urgente ? " urgente" : " fundo"), m0);
                msUma = sw.ElapsedMilliseconds;
                exportou = true;
                lock (_lkPrevias)
                {
                    if (img != null)
                    {
                        _previas[id] = img;
                        _previasGeradas++;
                    }
                    else _previasSemImagem.Add(id);
                    if (img != null && circulos != null && circulos.Count > 0)
                        _previaCirculos[id] = circulos;
                    else
                        _previaCirculos.Remove(id);
                }
                Log("previa " + id + " " + (pedido.Urgente ? "urgente" : "fundo") +
                    ": export " + PreviaDaVista.MedidaExportMs + " ms (Revit), decode " + PreviaDaVista.MedidaDecodeMs +
                    " ms (Revit), recorte " + (PreviaDaVista.MedidaRecorte ? "s" : "n") +
                    ", quieto ha " + pedido.QuietoMs + " ms | total " + msUma + " ms" +
                    (img == null ? ", sem imagem" : "") + " | fila: " + _TextoFila());
                if (comConflitos)
                    Log("previa " + id + ": circulos " + (string.IsNullOrEmpty(infoCirculos) ? "?" : infoCirculos) +
                        " em " + msUma + " ms");
            }
            var bPronta = img;
            bool urgente = pedido.Urgente;
            NaUI(() =>
            {
                if (ger != _geracao) return;
                _previaEmVoo = false;
                // In fio mode the scheduler is updated only from the window thread, and only when
                // an export actually ran.
                if (exportou) _agenda.Terminou(urgente, msUma);
                if (_previasEsperando.TryGetValue(id, out var esperando))
                {
                    _previasEsperando.Remove(id);
                    if (esperando.Count > 0) _AtivarPronta(id, "exportada");
                    foreach (var p in esperando)
                    {
                        try { p(bPronta); }
                        catch (Exception ex) { Log("previa " + id + ": entrega: " + ex.Message); }
                    }
                }
                _LogFimDasPrevias();
                _BombearPrevias();
            });
        }

        /// <summary>
        /// Resets the scheduling state for a new or ending session: waiters, slot, in-flight mark,
        /// failures and circles. Cached images in _previas stay; _Preparar and the end of the
        /// session clear them.
        /// </summary>
        private static void _ZerarPrevias()
        {
            lock (_lkPrevias) { _previaCirculos.Clear(); }
            _agenda.Reiniciar();
            _PararTimerPrevias();
            _swAtivar = null;
            _previasEsperando.Clear();
            lock (_lkPrevias) { _previasSemImagem.Clear(); }
            _previasGeradas = 0;
            _swPrevias = null;
            Volatile.Write(ref _slotPrevia, null);
            _previaEmVoo = false;
            _PublicarFila();
        }

        /// <summary>
        /// Creates the balloon on first use, places it, shows it if it is hidden and offers the
        /// tour.
        /// </summary>
        private static void _MostrarBalao()
        {
            if (_balao == null) _balao = new BalaoRevisaoDV();
            var r = RetanguloDoBalao(_balao);
            if (r.HasValue) _PorBalaoNoLugar(r.Value);
            if (!_balao.IsVisible) _balao.Show();
            _OfertarTour();
        }

        private static void _OfertarTour()
        {
            // Nothing resets _tourVisto, so the tour is offered at most once while the class is
            // loaded.
            if (_tourVisto || _balao == null) return;
            _tourVisto = true;
            try { TourRevisaoDV.OfertarSePrimeiraVez(_balao); }
            catch (Exception ex) { Log("tour: " + ex.Message); }
        }

        /// <summary>
        /// Moves to _ids[_i]. It ends the Ativar timing, clears any pending return, brings back a
        /// hidden indication, repaints the balloon and reloads an open drawer. It then queues the
        /// Revit open with a fresh version number. In fio mode the balloon shows its opening state,
        /// which is cleared again at once if the request could not be queued.
        /// </summary>
        private static void _IrParaAtual()
        {
            if (_ids.Count == 0) return;
            _AtivarSemPrevia();
            _LimparVoltarPendente();
            MostrarAoChegar("balao");
            _FecharDestaque();
            long id = _ids[_i];
            _MarcarAtual();
            _PintarBalao();
            if (_gaveta != null && _gaveta.IsVisible)
                _gaveta.Carregar(id, _AjusteDe(id));
            long versao = Interlocked.Increment(ref _versaoAbrir);
            if (_modoFio && _balao != null)
            {
                try { _balao.MostrarAbrindo(true); } catch { }
            }
            if (!_Enfileirar(app => _AbrirVistaNoRevit(app, id, versao)) && _modoFio && _balao != null)
            {
                try { _balao.MostrarAbrindo(false); } catch { }
            }
        }

        /// <summary>
        /// A view missing from the batch record is painted with a placeholder name, so the balloon
        /// never shows stale content.
        /// </summary>
        private static void _PintarBalao()
        {
            if (_balao == null || _ids.Count == 0) return;
            _MarcarAtual();
            long id = _ids[_i];
            var r = RevisaoDoLote.Obter(id) ?? new ResultadoRevisaoVista { ViewId = id, Nome = "(vista)" };
            _balao.Pintar(r, _i, _ids.Count, _ocultar);
            // The back button is offered only when there is a list to return to.
            _balao.DefinirVoltar(_ListaDoGrupo() != null);
        }

        /// <summary>
        /// Returns false when there is no active UI document, it is not the session's document, the
        /// document is no longer valid, or any of this throws.
        /// </summary>
        private static bool _DocumentoValido(UIApplication app)
        {
            try
            {
                var uidoc = app.ActiveUIDocument;
                if (uidoc == null || _doc == null || !uidoc.Document.Equals(_doc)) return false;
                return _doc.IsValidObject;
            }
            catch { return false; }
        }

        /// <summary>
        /// Queued wrapper. It skips work for a closed session and, in fio mode, for requests
        /// overtaken by a later one. In fio mode it always clears the balloon's opening state
        /// afterwards, if this is still the latest request of the same session.
        /// </summary>
        private static void _AbrirVistaNoRevit(UIApplication app, long id, long versao)
        {
            int ger = _geracao;
            try
            {
                if (!_ativa)
                {
                    Log("abrir vista " + id + ": a revisao ja foi fechada - nao abre");
                    return;
                }
                if (_modoFio && versao != Interlocked.Read(ref _versaoAbrir))
                {
                    Log("abrir vista " + id + ": pedido velho (outra vista foi pedida depois) - nao abre");
                    return;
                }
                _AbrirVistaNoRevit(app, id);
            }
            finally
            {
                if (_modoFio)
                {
                    NaUI(() =>
                    {
                        if (ger != _geracao || versao != Interlocked.Read(ref _versaoAbrir)) return;
                        try { if (_balao != null) _balao.MostrarAbrindo(false); } catch { }
                    });
                }
            }
        }

        /// <summary>
        /// Opens the view in Revit, on Revit's thread. If the active document has changed, it ends
        /// the session without collecting, tells the user and then schedules the collection
        /// separately. A deleted view only shows a notice on the balloon.
        /// </summary>
        private static void _AbrirVistaNoRevit(UIApplication app, long id)
        {
            if (!_DocumentoValido(app))
            {
                Log("documento ativo mudou: revisao encerrada");
                _Encerrar(false);
                try
                {
                    Artemis.FrontEnd.Shared.DialogoAviso.Info(null,
                        "Volte ao projeto que foi detalhado e abra o Detalhar Vistas para revisar de novo.",
                        "A revisão foi fechada");
                }
                catch { }
                _GcNoFimDaRevisao("documento mudou");
                return;
            }
            var vista = _doc.GetElement(ElementIdCompat.DeId(id)) as View;
            if (vista == null)
            {
                NaUI(() =>
                {
                    if (_balao != null) _balao.MostrarAviso("Esta vista não existe mais");
                });
                return;
            }
            IndicacaoConflitosDV.Limpar(_doc);
            bool trocou = false;
            try
            {
                var uidoc = app.ActiveUIDocument;
                // The active view is switched only when needed. If the switch opens a view that
                // was not open before the session, that view is recorded. The previously active
                // view is closed if the session had opened it.
                if (uidoc.ActiveView == null || uidoc.ActiveView.Id != vista.Id)
                {
                    long anterior = uidoc.ActiveView != null ? ElementIdCompat.ValorId(uidoc.ActiveView.Id) : -1L;
                    bool jaAberta = false;
                    try
                    {
                        foreach (UIView uv in uidoc.GetOpenUIViews())
                        {
                            if (uv.ViewId == vista.Id)
                            {
                                jaAberta = true;
                                break;
                            }
                        }
                    }
                    catch { }
                    Log("abrir vista " + id + ": -> ActiveView");
                    long m0 = SondaFluidezDV.Agora();
                    var sw = Stopwatch.StartNew();
                    uidoc.ActiveView = vista;
                    long msAtiva = sw.ElapsedMilliseconds;
                    SondaFluidezDV.Marcar("ActiveView " + id, m0);
                    trocou = true;
                    if (!jaAberta && !_abertasAntes.Contains(id))
                        _abertasPelaRevisao.Add(id);
                    long m1 = SondaFluidezDV.Agora();
                    sw.Restart();
                    _FecharSeAbertaPelaRevisao(uidoc, anterior);
                    SondaFluidezDV.Marcar("fechar vista anterior", m1);
                    Log("abrir vista " + id + ": <- ActiveView " + msAtiva + " ms, Close " + sw.ElapsedMilliseconds + " ms" +
                        (jaAberta ? " (ja estava aberta)" : ""));
                }
            }
            catch (Exception ex) { Log("abrir vista " + id + ": " + ex.Message); }

            var r = RevisaoDoLote.Obter(id);
            if (r != null && r.Conflitos != null && r.Conflitos.Count > 0 && !_ocultar)
            {
                // The UI document is passed only when the view was already active. A positive
                // return schedules the delayed highlight.
                if (IndicacaoConflitosDV.Mostrar(_doc, vista, r.Conflitos, trocou ? null : app.ActiveUIDocument, app) > 0)
                    _AgendarDestaque(id, r.Conflitos);
            }
            else if (r != null && r.Conflitos != null && r.Conflitos.Count > 0)
            {
                Log("vista " + id + " aberta com a indicacao oculta (" + r.Conflitos.Count + " conflito(s))");
            }
            // Re-places the balloon on the window thread after the switch.
            NaUI(() =>
            {
                try
                {
                    if (_balao != null)
                    {
                        var p = RetanguloDoBalao(_balao);
                        if (p.HasValue) _PorBalaoNoLugar(p.Value);
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Never closes a view that is still active or one that was open before the session. If the
        /// previous view is no longer among the open views, it is simply forgotten.
        /// </summary>
        private static void _FecharSeAbertaPelaRevisao(UIDocument uidoc, long anterior)
        {
            if (anterior < 0 || !_abertasPelaRevisao.Contains(anterior)) return;
            try
            {
                foreach (UIView uv in uidoc.GetOpenUIViews())
                {
                    if (ElementIdCompat.ValorId(uv.ViewId) == anterior)
                    {
                        if (uidoc.ActiveView != null && ElementIdCompat.ValorId(uidoc.ActiveView.Id) == anterior)
                            return;
                        uv.Close();
                        _abertasPelaRevisao.Remove(anterior);
                        Log("vista " + anterior + " fechada (a revisao tinha aberto)");
                        return;
                    }
                }
                _abertasPelaRevisao.Remove(anterior);
            }
            catch (Exception ex) { Log("fechar a vista " + anterior + ": " + ex.Message); }
        }

        /// <summary>
        /// Shows the conflict highlight 250 ms after the view opens, at idle priority. It shows
        /// only if the view is still current, the indication is not hidden and nothing is busy,
        /// checked both at the tick and inside the Revit action. With the circle layer on, a veil
        /// is requested instead. The conflicts are copied, so later changes to the record do not
        /// reach the highlight.
        /// </summary>
        private static void _AgendarDestaque(long id, List<ConflitoResidualVista> conflitos)
        {
            try { if (_tmDestaque != null) _tmDestaque.Stop(); } catch { }
            _tmDestaque = null;
            if (!DestaqueConflitosDV.Ligado()) return;
            if (CamadaCirculosDV.Ligada())
            {
                CamadaCirculosDV.PedirVeu();
                return;
            }
            var lista = conflitos == null
                ? new List<ConflitoResidualVista>()
                : conflitos.Select(c => c.Copia()).ToList();
            var tm = new DispatcherTimer(DispatcherPriority.ApplicationIdle) { Interval = TimeSpan.FromMilliseconds(250) };
            _tmDestaque = tm;
            tm.Tick += (s, e) =>
            {
                tm.Stop();
                if (!ReferenceEquals(_tmDestaque, tm)) return;
                _tmDestaque = null;
                if (!_ativa || _ocultar || _ocupado || _IdAtualR() != id) return;
                _Enfileirar(app =>
                {
                    if (!_ativa || !_DocumentoValido(app) || _ocultar || _ocupado || _IdAtualR() != id) return;
                    var v = _doc.GetElement(ElementIdCompat.DeId(id)) as View;
                    if (v != null)
                        DestaqueConflitosDV.Mostrar(app.ActiveUIDocument, v, lista, HwndDaFrente);
                });
            };
            tm.Start();
        }

        /// <summary>
        /// Wraps around: with 4 views, going back from 0 gives 3. Does nothing with one view or
        /// while busy.
        /// </summary>
        internal static void Anterior()
        {
            if (_ocupado || _ids.Count <= 1) return;
            _i = (_i - 1 + _ids.Count) % _ids.Count;
            _IrParaAtual();
        }

        /// <summary>
        /// Wraps the same way going forward: from position 3 of 4 it returns to 0.
        /// </summary>
        internal static void Proxima()
        {
            if (_ocupado || _ids.Count <= 1) return;
            _i = (_i + 1) % _ids.Count;
            _IrParaAtual();
        }

        /// <summary>
        /// Toggles the indication for the current view. Hiding it closes the highlight and the
        /// circles at once. The queued Revit action clears or redraws the indication, reading
        /// _ocultar when it runs.
        /// </summary>
        internal static void AlternarIndicacao()
        {
            if (_ocupado || _ids.Count == 0) return;
            _AnotarTrocaRapida("balao");
            _ocultar = !_ocultar;
            long id = _ids[_i];
            Log("indicacao " + (_ocultar ? "OCULTA" : "mostrada") + " na vista " + id + " (so nesta vista)");
            if (_ocultar) _FecharDestaque();
            if (_ocultar) _LimparCamada();
            _PintarBalao();
            _Enfileirar(app =>
            {
                if (!_ativa || !_DocumentoValido(app)) return;
                if (_ocultar)
                {
                    IndicacaoConflitosDV.Limpar(_doc);
                    return;
                }
                var v = _doc.GetElement(ElementIdCompat.DeId(id)) as View;
                var r = RevisaoDoLote.Obter(id);
                if (v != null && r != null)
                    IndicacaoConflitosDV.Mostrar(_doc, v, r.Conflitos, app.ActiveUIDocument, app);
            });
        }

        /// <summary>
        /// A conflicted view that is not yet approved is first checked again in Revit as it stands
        /// (Reposicionar with its last argument true), with the balloon locked; the outcome goes to
        /// _DepoisDeConferir. Other views that are not Ok are approved directly, and an Ok view
        /// just moves on.
        /// </summary>
        internal static void Aprovar()
        {
            if (_ocupado || _ids.Count == 0) return;
            _LimparVoltarPendente();
            long id = _ids[_i];
            var r = RevisaoDoLote.Obter(id);
            if (r != null && r.Status == StatusRevisaoVista.Conflito && !r.Aprovada)
            {
                _ocupado = true;
                _FecharDestaque();
                try
                {
                    if (_balao != null)
                    {
                        _balao.Travar(true);
                        _balao.MostrarAviso("Conferindo a vista como está…");
                    }
                }
                catch { }
                // Cancel flag for the case where the queue refuses. The action may still sit in
                // the queue, and this flag makes it return at once.
                var desistiu = new bool[1];
                if (!_Enfileirar(app =>
                {
                    if (desistiu[0]) return;
                    ResultadoRecalculoVista res = null;
                    try
                    {
                        if (_ativa && _DocumentoValido(app))
                        {
                            var v = _doc.GetElement(ElementIdCompat.DeId(id)) as View;
                            if (v != null)
                                res = RecalculoDaVista.Reposicionar(_doc, v, null, true);
                        }
                    }
                    catch (Exception ex) { Log("aprovar: conferencia falhou: " + ex.Message); }
                    finally
                    {
                        // Unlocks on the window thread in the finally block, before
                        // _DepoisDeConferir, so the balloon is free even when the check throws.
                        NaUI(() =>
                        {
                            _ocupado = false;
                            try { if (_balao != null) _balao.Travar(false); } catch { }
                        });
                    }
                    _DepoisDeConferir(app, id, res);
                }))
                {
                    desistiu[0] = true;
                    _Destravar("aprovar " + id);
                }
                return;
            }
            if (r != null && r.Status != StatusRevisaoVista.Ok)
                RevisaoDoLote.MarcarAprovada(id, true);
            Log("aprovada " + id);
            _PularDepoisDeAprovar(null);
        }

        /// <summary>
        /// Runs on Revit's thread. The check counts only when it succeeded with a measured,
        /// non-negative count. With zero conflicts left, the indication is cleared and the session
        /// moves on with a notice. Otherwise the user is asked, using the count from the check or,
        /// failing that, the count from the record. The application is passed to the question only
        /// in old mode.
        /// </summary>
        private static void _DepoisDeConferir(UIApplication app, long id, ResultadoRecalculoVista res)
        {
            if (!_ativa) return;
            int ger = _geracao;
            bool conferida = res != null && res.Ok && !(res.ConflitosDepois < 0);
            if (conferida) _EsquecerPrevia(id);
            Log("aprovar " + id + ": " + (conferida
                ? "conferida como esta, " + res.ConflitosDepois + " conflito(s)"
                : "sem conferir (" + (res == null ? "erro" : res.Motivo) + ")"));
            if (conferida && res.ConflitosDepois == 0)
            {
                try { IndicacaoConflitosDV.Limpar(_doc); } catch { }
                _NaUIDaSessao(ger, () => _PularDepoisDeAprovar("A vista anterior ficou sem conflito"));
                return;
            }
            var r = RevisaoDoLote.Obter(id);
            int n = conferida ? res.ConflitosDepois : r != null && r.Conflitos != null ? r.Conflitos.Count : 0;
            string msg = !conferida
                ? "Não deu para conferir a vista agora" +
                  (res != null && !string.IsNullOrEmpty(res.Motivo) ? " (" + res.Motivo + ")" : "") +
                  ". Deseja aprovar assim mesmo?"
                : (n == 1 ? "Ainda restou 1 conflito nesta vista." : "Ainda restaram " + n + " conflitos nesta vista.") +
                  " Deseja continuar?";
            _NaUIDaSessao(ger, () => _PerguntarAprovacao(_modoFio ? null : app, id, n, msg));
        }

        /// <summary>
        /// In fio mode the question needs a visible balloon as its owner. While the balloon is
        /// hidden, a one-shot visibility handler waits. When the balloon reappears, the handler
        /// checks that the session, balloon and current view are unchanged, then asks again on the
        /// balloon's dispatcher.
        /// </summary>
        private static void _PerguntarAprovacao(UIApplication appJa, long id, int n, string msg)
        {
            if (_modoFio)
            {
                var balao = _balao;
                if (balao == null)
                {
                    Log("aprovar " + id + ": o balao ja fechou - nao pergunta");
                    return;
                }
                if (!balao.IsVisible)
                {
                    Log("aprovar " + id + ": o balao esta escondido - a pergunta espera ele voltar");
                    DependencyPropertyChangedEventHandler h = null;
                    h = (s, e) =>
                    {
                        if (!balao.IsVisible) return;
                        balao.IsVisibleChanged -= h;
                        if (!_ativa || !ReferenceEquals(_balao, balao) || _IdAtualR() != id)
                        {
                            Log("aprovar " + id + ": a sessao mudou enquanto esperava - nao pergunta");
                            return;
                        }
                        balao.Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
                            new Action(() => _PerguntarAprovacao(appJa, id, n, msg)));
                    };
                    balao.IsVisibleChanged += h;
                    return;
                }
            }
            bool aprovar = false;
            try
            {
                aprovar = Artemis.FrontEnd.Shared.DialogoAviso.Confirmar(
                    _modoFio ? _balao : null, msg, "Aprovar como está",
                    Artemis.FrontEnd.Shared.TipoAviso.Alerta,
                    new Artemis.FrontEnd.Shared.OpcoesAviso
                    {
                        RotuloOk = "Aprovar com o conflito",
                        RotuloCancelar = "Voltar à vista"
                    });
            }
            catch (Exception ex) { Log("aprovar: dialogo falhou: " + ex.Message); }
            if (aprovar)
            {
                RevisaoDoLote.MarcarAprovada(id, true);
                Log("aprovada " + id + " com " + n + " conflito(s) residual(is)");
                _PularDepoisDeAprovar(null);
                return;
            }
            // Declining repaints the balloon and redraws the indication in Revit, unless the
            // indication is hidden.
            _PintarBalao();
            _NoRevit(appJa, app =>
            {
                try
                {
                    var r = RevisaoDoLote.Obter(id);
                    var v = _doc.GetElement(ElementIdCompat.DeId(id)) as View;
                    if (!_ocultar && v != null && r != null && r.Conflitos != null && r.Conflitos.Count > 0)
                        IndicacaoConflitosDV.Mostrar(_doc, v, r.Conflitos, app.ActiveUIDocument, app);
                }
                catch { }
            });
        }

        /// <summary>
        /// In the error group, an empty error set returns to the report. Otherwise the next view
        /// that still has an error is searched forward with wrap-around, the current view last.
        /// Example: 4 views, _i = 2 and only view 0 pending; step 2 gives k = 0. If nothing is
        /// found, or in the success group, it just advances one view.
        /// </summary>
        private static void _PularDepoisDeAprovar(string aviso)
        {
            if (_grupo == "erros" && RevisaoDoLote.ComErro == 0)
            {
                _VoltarAoRelatorioJa();
                return;
            }
            if (_grupo == "erros")
            {
                for (int passo = 1; passo <= _ids.Count; passo++)
                {
                    int k = (_i + passo) % _ids.Count;
                    var r = RevisaoDoLote.Obter(_ids[k]);
                    if (r != null && r.ComErro)
                    {
                        _i = k;
                        _IrParaAtual();
                        _AvisoPassageiro(aviso);
                        return;
                    }
                }
            }
            _i = (_i + 1) % _ids.Count;
            _IrParaAtual();
            _AvisoPassageiro(aviso);
        }

        /// <summary>
        /// Shows the notice as a result for 2500 ms, then repaints only if the position is the same
        /// and nothing is busy. A paint from a later navigation is therefore not overwritten.
        /// </summary>
        private static void _AvisoPassageiro(string aviso)
        {
            if (string.IsNullOrEmpty(aviso) || _balao == null || _ids.Count == 0) return;
            int i = _i;
            try { _balao.MostrarResultado(aviso, true); } catch { }
            var tm = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2500) };
            tm.Tick += (s, e) =>
            {
                tm.Stop();
                if (_ativa && _i == i && !_ocupado) _PintarBalao();
            };
            tm.Start();
        }

        /// <summary>
        /// Null means there is no list to return to: an error group with at most one pending view,
        /// or a success group with at most one view. Otherwise the list window is created on
        /// demand.
        /// </summary>
        private static ListaAcertosRevisaoDV _ListaDoGrupo()
        {
            try
            {
                if (_grupo == "erros")
                {
                    if (_IdsPendentes().Count <= 1) return null;
                    return _listaErros ?? (_listaErros = new ListaAcertosRevisaoDV(true));
                }
                if (_grupo == "acertos")
                {
                    if (RevisaoDoLote.Vistas().Count(v => !v.ComErro) <= 1) return null;
                    return _lista ?? (_lista = new ListaAcertosRevisaoDV());
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Goes from the balloon back to its group's list. The list data is read through the queue
        /// as a cancellable destination. On the window thread, after checking that the session,
        /// group and list are unchanged, the list is reloaded, selects the view just seen and
        /// morphs in. Without a list, or if the queue refuses, it returns to the report.
        /// </summary>
        internal static void VoltarDoBalao()
        {
            // During a transition the request is ignored. While the stage is on screen, the
            // request is kept for later.
            if (_ocupado || _TransicaoNaTela("voltar do balao", () => VoltarDoBalao())) return;
            _LimparVoltarPendente();
            MostrarAoChegar("volta para a lista");
            var lista = _ListaDoGrupo();
            if (lista == null || _balao == null || !_balao.IsVisible)
            {
                _VoltarAoRelatorioJa();
                return;
            }
            long atual = _ids.Count > 0 && _i >= 0 && _i < _ids.Count ? _ids[_i] : -1L;
            bool erros = ReferenceEquals(lista, _listaErros);
            string grupo = _grupo;
            _FecharDestaque();
            try
            {
                if (_gaveta != null) _gaveta.Hide();
                if (_balao != null) _balao.GavetaAberta(false);
            }
            catch { }
            try { _balao.Travar(true); } catch { }
            DesistirDoDestino();
            var desistiu = new bool[1];
            _destinoPendente = desistiu;
            int ger = _geracao;
            if (!_Enfileirar(app =>
            {
                Dictionary<long, InfoVistaDV> info = null;
                if (!desistiu[0] && _ativa && ger == _geracao)
                {
                    try { info = _InfoDaLista(erros); }
                    catch (Exception ex) { Log("voltar para a lista: " + ex.Message); }
                }
                NaUI(() =>
                {
                    try { if (_balao != null) _balao.Travar(false); } catch { }
                    if (desistiu[0] || !_ativa || ger != _geracao) return;
                    if (_destinoPendente == desistiu) _destinoPendente = null;
                    if (_balao == null || !_balao.IsVisible || _grupo != grupo || !ReferenceEquals(_ListaDoGrupo(), lista))
                        return;
                    _NoRevit(_modoFio ? null : app, a2 =>
                    {
                        try { IndicacaoConflitosDV.Limpar(_doc); } catch { }
                    });
                    try
                    {
                        lista.Carregar(erros
                            ? RevisaoDoLote.Vistas().Where(v => v.ComErro).ToList()
                            : RevisaoDoLote.Vistas().Where(v => !v.ComErro).ToList(), info);
                        _PosicionarLista(lista);
                        if (atual >= 0) lista.Selecionar(atual);
                        Log("balao: de volta para a lista " + (erros ? "dos erros" : "dos acertos"));
                        if (EstiloRevisaoDV.EmTransicao)
                        {
                            Log("voltar do balao: transicao em curso, a lista nao abre");
                            return;
                        }
                        EstiloRevisaoDV.Morfar(_balao, lista, () => _BombearPrevias(), null);
                    }
                    catch (Exception ex)
                    {
                        Log("voltar para a lista: " + ex.Message);
                        _VoltarAoRelatorioJa();
                    }
                });
            }))
            {
                desistiu[0] = true;
                try { _balao.Travar(false); } catch { }
                _VoltarAoRelatorioJa();
            }
        }

        /// <summary>
        /// Returns true when the caller must stop. A running transition drops the request. A stage
        /// on screen stores it in _voltarPendente for ExecutarVoltarPendente, replacing any earlier
        /// one.
        /// </summary>
        private static bool _TransicaoNaTela(string onde, Action acao)
        {
            if (EstiloRevisaoDV.EmTransicao)
            {
                Log(onde + ": ignorado (transicao na tela)");
                return true;
            }
            if (!EstiloRevisaoDV.PalcoNaTela) return false;
            bool regravada = _voltarPendente != null;
            _voltarPendente = acao;
            Log(onde + ": adiado (palco na tela)" + (regravada ? " - vaga regravada" : ""));
            return true;
        }

        private static void _LimparVoltarPendente()
        {
            _voltarPendente = null;
        }

        /// <summary>
        /// Runs the postponed return once the stage has closed. It checks that the session is free
        /// now, and again when the queued action runs at Background priority.
        /// </summary>
        internal static void ExecutarVoltarPendente()
        {
            var acao = _voltarPendente;
            _voltarPendente = null;
            if (acao == null) return;
            Func<bool> livre = () => _ativa && !_ocupado && !EstiloRevisaoDV.EmTransicao && !EstiloRevisaoDV.PalcoNaTela;
            if (!livre())
            {
                Log("voltar adiado: descartado (sessao encerrada ou outra coisa em curso)");
                return;
            }
            Log("voltar adiado: rodando agora que o palco fechou");
            (_dispJanelas ?? Dispatcher.CurrentDispatcher).BeginInvoke(new Action(() =>
            {
                if (!livre())
                {
                    Log("voltar adiado: descartado (mudou antes de rodar)");
                    return;
                }
                try { acao(); }
                catch (Exception ex) { Log("voltar adiado: " + ex.Message); }
            }), DispatcherPriority.Background);
        }

        internal static void VoltarAoRelatorio()
        {
            if (_ocupado || _TransicaoNaTela("voltar ao relatorio", _VoltarAoRelatorioJa)) return;
            _LimparVoltarPendente();
            _VoltarAoRelatorioJa();
        }

        /// <summary>
        /// Morphs into the report from the first visible window among the balloon, the success list
        /// and the error list, and hides the others. The report window is created once per session
        /// and reused afterwards. Its requests come back through _AoPedirDoRelatorio, and closing
        /// it ends the session. With nothing visible, the report simply appears.
        /// </summary>
        private static void _VoltarAoRelatorioJa()
        {
            if (_ocupado) return;
            _LimparVoltarPendente();
            Window de = null;
            if (_balao != null && _balao.IsVisible) de = _balao;
            else if (_lista != null && _lista.IsVisible) de = _lista;
            else if (_listaErros != null && _listaErros.IsVisible) de = _listaErros;
            _FecharDestaque();
            try
            {
                if (_gaveta != null) _gaveta.Hide();
                if (_balao != null) _balao.GavetaAberta(false);
            }
            catch { }
            foreach (var w in new Window[] { _balao, _lista, _listaErros })
            {
                if (w != null && !ReferenceEquals(w, de))
                {
                    try { w.Hide(); } catch { }
                }
            }
            _Enfileirar(app => IndicacaoConflitosDV.Limpar(_doc));
            if (_rel == null)
            {
                _rel = new RelatorioDetalhamentoWindow();
                if (_modoFio)
                {
                    try { FioRevisaoDV.PorDonoOculto(_rel.Janela); } catch { }
                }
                if (RelatorioDetalhamentoWindow.UltimoResumo != null)
                    _rel.PreencherDeResumo(RelatorioDetalhamentoWindow.UltimoResumo);
                else
                    _rel.AtualizarRevisao();
                _rel.PrepararSemModal(_AoPedirDoRelatorio, Encerrar);
            }
            else
            {
                _rel.PrepararReaparecer();
            }
            if (de != null)
            {
                EstiloRevisaoDV.Morfar(de, _rel.Janela, null, null);
                return;
            }
            _rel.MostrarJa();
        }

        private static void _AoPedirDoRelatorio(string grupo)
        {
            if (grupo == "acertos")
            {
                AbrirListaAcertos(null, false, null);
                return;
            }
            AbrirErros(0, false, null);
        }

        /// <summary>
        /// An edit made in this session wins, then the batch plan, then the default settings.
        /// </summary>
        private static AjusteDaVista _AjusteDe(long id)
        {
            if (_ajustes.TryGetValue(id, out var a)) return a;
            var ctx = ContextoDoLote;
            if (ctx != null && ctx.Plano != null) return ctx.Plano.De(id);
            return new AjusteDaVista();
        }

        /// <summary>
        /// Toggles the settings drawer hosted by the balloon, loading it with the current view's
        /// settings.
        /// </summary>
        internal static void AlternarGaveta()
        {
            if (_ocupado || _ids.Count == 0 || _balao == null) return;
            if (_gaveta != null && _gaveta.IsVisible)
            {
                _gaveta.Recolher();
                _balao.GavetaAberta(false);
                return;
            }
            if (_gaveta == null) _gaveta = new GavetaAjustesRevisaoDV();
            _balao.HospedarGaveta(_gaveta);
            long id = _ids[_i];
            _gaveta.Carregar(id, _AjusteDe(id));
            _gaveta.Subir();
            _balao.GavetaAberta(true);
        }

        internal static void GavetaFechada()
        {
            if (_balao != null) _balao.GavetaAberta(false);
        }

        internal static void GuardarAjuste(long id, AjusteDaVista a)
        {
            _ajustes[id] = a;
        }

        /// <summary>
        /// Opens the preferences dialog on Revit's thread through the queue. In fio mode the
        /// windows stay responsive on their own thread, so they are locked while the dialog is open
        /// and unlocked on the window thread afterwards. If the queue refuses, they are unlocked at
        /// once.
        /// </summary>
        internal static void AbrirPreferencias()
        {
            if (_ocupado) return;
            bool travou = false;
            if (_modoFio)
            {
                _ocupado = true;
                travou = true;
                try { if (_balao != null) _balao.Travar(true); } catch { }
                try { if (_gaveta != null) _gaveta.Travar(true); } catch { }
            }
            int ger = _geracao;
            Action destravar = () =>
            {
                if (!travou) return;
                _ocupado = false;
                try { if (_balao != null) _balao.Travar(false); } catch { }
                try { if (_gaveta != null) _gaveta.Travar(false); } catch { }
            };
            if (!_Enfileirar(app =>
            {
                try
                {
                    if (!_ativa || ger != _geracao || !_DocumentoValido(app)) return;
                    try
                    {
                        var prefs = new PreferenciasViewer(_doc, null, false);
                        prefs.ShowDialog();
                        // "Use once" stores a temporary configuration on the batch context for
                        // later recalculations, creating the context if needed.
                        if (prefs.UsarUmaVez && prefs.ValoresEditados != null)
                        {
                            var ctx = ContextoDoLote;
                            if (ctx == null)
                            {
                                ctx = new ContextoLoteRevisao();
                                ContextoDoLote = ctx;
                            }
                            ctx.Config = new ConfigTemporaria(prefs.ValoresEditados, prefs.LinhasMultiValorEditadas, prefs.ChavesRemovidas);
                            Log("preferencias: 'Utilizar uma vez' para os proximos recalculos");
                        }
                        NaUI(() =>
                        {
                            if (_gaveta != null && _gaveta.IsVisible && _ids.Count > 0)
                                _gaveta.Carregar(_ids[_i], _AjusteDe(_ids[_i]));
                        });
                    }
                    catch (Exception ex) { Log("preferencias: " + ex.Message); }
                }
                finally
                {
                    if (travou) NaUI(destravar);
                }
            }) && travou)
            {
                destravar();
            }
        }

        internal static ResultadoRevisaoVista VistaAtual()
        {
            if (_ids.Count == 0) return null;
            return RevisaoDoLote.Obter(_ids[_i]);
        }

        /// <summary>
        /// Recalculates the current view. mudou is true when the settings differ from the batch
        /// plan or from this session's last edit. The quick repositioning path is tried only when
        /// nothing is being erased, nothing changed and a snapshot of the view exists. The balloon
        /// and drawer are locked and a wait window opens. The queued action always closes the wait
        /// window and unlocks, then reports the result.
        /// </summary>
        internal static void Recalcular(AjusteDaVista ajuste, bool apagar)
        {
            if (_ocupado || _ids.Count == 0) return;
            _FecharDestaque();
            long id = _ids[_i];
            var r = RevisaoDoLote.Obter(id);
            var doPlano = ContextoDoLote != null && ContextoDoLote.Plano != null ? ContextoDoLote.Plano.De(id) : new AjusteDaVista();
            bool mudou = _AjustesDiferem(doPlano, ajuste) || (_ajustes.ContainsKey(id) && _AjustesDiferem(_ajustes[id], ajuste));
            _ajustes[id] = ajuste;
            // In fio mode the snapshot check uses the cached key, so it does not touch the
            // document from the window thread.
            bool rapido = !apagar && !mudou && (_modoFio ? _TemRetrato(id) : RecalculoDaVista.TemRetrato(_doc, id));
            double estimativa = _Estimativa(r, rapido);
            _ocupado = true;
            var area = EstiloRevisaoDV.AreaDoMonitorDoRevit(_balao);
            var espera = EsperaRecalculoDV.Abrir(area, r != null ? r.Nome : "", estimativa, _modoFio ? _dispJanelas : null);
            try { if (_balao != null) _balao.Travar(true); } catch { }
            try { if (_gaveta != null) _gaveta.Travar(true); } catch { }
            Log("recalcular " + id + ": " + (rapido ? "rapido" : "completo") + (apagar ? " + apagar" : "") +
                (mudou ? " (ajustes mudaram)" : "") + ", estimativa " + estimativa.ToString("0.0") + " s");
            var desistiu = new bool[1];
            if (!_Enfileirar(app =>
            {
                if (desistiu[0]) return;
                ResultadoRecalculoVista res = null;
                try
                {
                    if (!_ativa)
                        res = new ResultadoRecalculoVista { Ok = false, Motivo = "a revisão foi fechada" };
                    else
                        res = _ExecutarRecalculo(app, id, ajuste, apagar, mudou, espera);
                }
                catch (Exception ex)
                {
                    Log("recalculo: " + ex);
                    res = new ResultadoRecalculoVista { Ok = false, Motivo = ex.Message };
                }
                finally
                {
                    try { espera.Fechar(); } catch { }
                    NaUI(() =>
                    {
                        _ocupado = false;
                        try { if (_balao != null) _balao.Travar(false); } catch { }
                        try { if (_gaveta != null) _gaveta.Travar(false); } catch { }
                    });
                }
                _DepoisDoRecalculo(app, id, res);
            }))
            {
                // The queue refused, so the queued action returns at once if it ever runs, and the
                // user is told to try again.
                desistiu[0] = true;
                try { espera.Fechar(); } catch { }
                _Destravar("recalcular " + id);
            }
        }

        private static void _Destravar(string oque)
        {
            _ocupado = false;
            try { if (_balao != null) _balao.Travar(false); } catch { }
            try { if (_gaveta != null) _gaveta.Travar(false); } catch { }
            try { if (_balao != null) _balao.MostrarAviso("O Revit não aceitou o pedido agora. Tente de novo."); } catch { }
            Log(oque + ": o Revit recusou o pedido - balao destravado, nada foi feito");
        }

        /// <summary>
        /// Returns false when the key or the snapshot is absent, the record does not mark a
        /// snapshot, or anything throws.
        /// </summary>
        private static bool _TemRetrato(long id)
        {
            try
            {
                string chave = _chaveDoc;
                if (chave == null) return false;
                if (RetratoDaVista.Obter(chave, id) == null) return false;
                var r = RevisaoDoLote.Obter(id);
                return r != null && r.TemRetrato;
            }
            catch { return false; }
        }

        /// <summary>
        /// Null settings count as defaults. Compares the layout layer id and both type dictionaries
        /// by size and content. For example, Ligado {x: true} and {x: false} differ, and so do
        /// Densidade tables of different sizes.
        /// </summary>
        private static bool _AjustesDiferem(AjusteDaVista a, AjusteDaVista b)
        {
            a = a ?? new AjusteDaVista();
            b = b ?? new AjusteDaVista();
            string camadaA = a.Layout != null ? a.Layout.IdDaCamada : "";
            string camadaB = b.Layout != null ? b.Layout.IdDaCamada : "";
            if (camadaA != camadaB) return true;
            var ta = a.Tipos ?? new TiposDaVista();
            var tb = b.Tipos ?? new TiposDaVista();
            if (ta.Ligado.Count != tb.Ligado.Count || ta.Densidade.Count != tb.Densidade.Count) return true;
            foreach (var kv in ta.Ligado)
            {
                if (!tb.Ligado.TryGetValue(kv.Key, out bool v) || v != kv.Value) return true;
            }
            foreach (var kv in ta.Densidade)
            {
                if (!tb.Densidade.TryGetValue(kv.Key, out int v) || v != kv.Value) return true;
            }
            return false;
        }

        /// <summary>
        /// Seconds to show as the estimate. Example: no batch time and CalcMs 12000 give 15, then
        /// at least 12000/1000 × 1.5 = 18. The quick path returns 1 + 0.06 × 18 = 2.08, kept within
        /// 1.5 to 10. The full path returns 18, or the batch's average per view if that is larger,
        /// and never less than 4. With nothing known, 20 is assumed.
        /// </summary>
        private static double _Estimativa(ResultadoRevisaoVista r, bool rapido)
        {
            double s = 0;
            if (r != null)
            {
                if (r.SegundosNoLote > 0) s = r.SegundosNoLote;
                else if (r.CalcMs > 0) s = r.CalcMs / 1000 + 3;
            }
            try
            {
                var resumo = RelatorioDetalhamentoWindow.UltimoResumo;
                if (!rapido && resumo != null && resumo.Vistas > 0)
                    s = Math.Max(s, resumo.Duracao.TotalSeconds / resumo.Vistas);
            }
            catch { }
            if (r != null && r.CalcMs > 0)
                s = Math.Max(s, r.CalcMs / 1000 * 1.5);
            if (s <= 0) s = 20;
            if (rapido) return Math.Max(1.5, Math.Min(10, 1 + 0.06 * s));
            return Math.Max(4, s);
        }

        /// <summary>
        /// Tries repositioning first when nothing changed and nothing is erased. Success or a
        /// cancel ends the method there, and a cancel seen only by the wait window is marked on the
        /// result. Otherwise, or on failure, the full detailing runs.
        /// </summary>
        private static ResultadoRecalculoVista _ExecutarRecalculo(UIApplication app, long id, AjusteDaVista ajuste, bool apagar, bool mudou, EsperaRecalculoDV espera)
        {
            if (!_DocumentoValido(app))
                return new ResultadoRecalculoVista { Ok = false, Motivo = "o documento ativo mudou" };
            var v = _doc.GetElement(ElementIdCompat.DeId(id)) as View;
            if (v == null)
                return new ResultadoRecalculoVista { Ok = false, Motivo = "a vista não existe mais" };
            try
            {
                if (app.ActiveUIDocument.ActiveView.Id != v.Id)
                    app.ActiveUIDocument.ActiveView = v;
            }
            catch { }
            IndicacaoConflitosDV.Limpar(_doc);
            if (!apagar && !mudou)
            {
                var res = RecalculoDaVista.Reposicionar(_doc, v, () => espera.Cancelado, false);
                Log("reposicionar " + id + ": ok=" + res.Ok + " caminho=" + res.Caminho + " " +
                    res.ConflitosAntes + " -> " + res.ConflitosDepois + " em " + res.Ms.ToString("0") + " ms" +
                    (string.IsNullOrEmpty(res.Motivo) ? "" : " (" + res.Motivo + ")"));
                if (res.Ok || res.Cancelado) return res;
                if (espera.Cancelado)
                {
                    res.Cancelado = true;
                    return res;
                }
            }
            return _RecalculoCompleto(app, v, ajuste, apagar, espera);
        }

        /// <summary>
        /// Re-runs detailing for one view inside a TransactionGroup, which needs the batch's
        /// command data and the detailing guard. The record and snapshot are saved first, so a
        /// rollback can restore them. The cancel hooks, progress, temporary configuration and
        /// automatic mode are set for the run and all restored in finally. Conflicts count as
        /// measured only if the record's conflict version changed.
        /// </summary>
        private static ResultadoRecalculoVista _RecalculoCompleto(UIApplication app, View v, AjusteDaVista ajuste, bool apagar, EsperaRecalculoDV espera)
        {
            var res = new ResultadoRecalculoVista { Caminho = "completo" };
            var sw = Stopwatch.StartNew();
            long id = ElementIdCompat.ValorId(v.Id);
            var antes = RevisaoDoLote.Obter(id);
            res.ConflitosAntes = antes != null && antes.Conflitos != null ? antes.Conflitos.Count : -1;
            int versaoAntes = antes != null ? antes.VersaoConflitos : 0;
            string chave = RevisaoDoLote.ChaveDoDocumento(_doc);
            var retratoAntes = RetratoDaVista.Obter(chave, id);
            bool desfeita = false;
            var ctx = ContextoDoLote;
            if (ctx == null || ctx.CommandData == null)
            {
                res.Motivo = "Para refazer a vista inteira, abra o Detalhar Vistas de novo.";
                return res;
            }
            if (!GuardaDetalhamento.Entrar("Revisão — recalcular vista"))
            {
                res.Motivo = "Outro detalhamento está em andamento.";
                return res;
            }
            var cfg = ctx.Config;
            bool cfgAplicada = false;
            AjustesPorVistaDV ajustes = null;
            bool automaticoAntes = DetalharVistas.Detalhamento.ModoAutomaticoSemRelatorio;
            // Assimilate merges the run into one undo step. RollBack undoes it on cancel or error.
            var grupo = new TransactionGroup(_doc, "RaltaTix — Recalcular vista");
            try
            {
                grupo.Start();
                RevisaoDoLote.ModoRecalculo = true;
                RevisaoDoLote.CancelamentoExterno = () => espera.Cancelado;
                RevisaoDoLote.HoraDoCancelamentoExterno = () => espera.CanceladoEmUtc;
                RevisaoDoLote.ProgressoExterno = (f, t) => espera.Progresso(f, t);
                DetalharVistas.Detalhamento.ModoAutomaticoSemRelatorio = true;
                var plano = new PlanoPorVista();
                if (ajuste != null)
                {
                    if (ajuste.Layout != null) plano.DefinirLayout(id, ajuste.Layout);
                    if (ajuste.Nivel.HasValue) plano.DefinirNivel(id, ajuste.Nivel);
                    if (ajuste.Tipos != null) plano.DefinirTipos(id, ajuste.Tipos);
                }
                // Some per-view plans need a batch configuration, so an empty case-insensitive one
                // is made when none exists.
                if (cfg == null && AjustesPorVistaDV.PrecisaCfgDoLote(plano))
                    cfg = new ConfigTemporaria(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), (List<string>)null);
                if (cfg != null)
                {
                    cfg.AplicarTemporariamente();
                    cfgAplicada = true;
                }
                if (plano.Ids().Count > 0)
                    ajustes = AjustesPorVistaDV.Preparar(_doc, plano, cfg, null);
                if (apagar)
                {
                    try { ApagarDetalhesAction.Execute(_doc, new List<ElementId> { v.Id }); }
                    catch (Exception ex) { Log("apagar detalhes: " + ex.Message); }
                }
                try { NivelProcessamento.Aplicar(ctx.NivelGlobal); } catch { }
                var det = new DetalharVistas.Detalhamento();
                det.VistasParaDetalhar = new List<ElementId> { v.Id };
                if (ajustes != null) det.AjustesPorVista = ajustes;
                // This recalculation already holds the guard, so the detailing inside must be
                // allowed to enter it again.
                GuardaDetalhamento.PermitirAninhada();
                var resultado = det.ExecutarCom(app, new ElementSet(), ctx.CommandData);
                if (espera.Cancelado)
                {
                    if (grupo.HasStarted())
                    {
                        grupo.RollBack();
                        desfeita = true;
                    }
                    res.Cancelado = true;
                }
                else
                {
                    if (grupo.HasStarted()) grupo.Assimilate();
                    res.Ok = resultado == Result.Succeeded;
                    if (!res.Ok) res.Motivo = "o detalhamento da vista terminou com erro";
                }
            }
            catch (Exception ex)
            {
                try
                {
                    if (grupo.HasStarted())
                    {
                        grupo.RollBack();
                        desfeita = true;
                    }
                }
                catch { }
                res.Ok = false;
                res.Motivo = ex.Message;
                Log("recalculo completo: " + ex);
            }
            finally
            {
                try { if (ajustes != null) ajustes.SairCfg(); } catch { }
                try { if (cfgAplicada) cfg.Restaurar(); } catch { }
                try { NivelProcessamento.Limpar(); } catch { }
                try { Artemis.Shared.PoliticaEscrita.EmLote = false; } catch { }
                DetalharVistas.Detalhamento.ModoAutomaticoSemRelatorio = automaticoAntes;
                RevisaoDoLote.ModoRecalculo = false;
                RevisaoDoLote.CancelamentoExterno = null;
                RevisaoDoLote.HoraDoCancelamentoExterno = null;
                RevisaoDoLote.ProgressoExterno = null;
                try { grupo.Dispose(); } catch { }
                GuardaDetalhamento.Sair("Revisão — recalcular vista");
            }
            // After a rollback, the record and snapshot go back to their state before the run.
            if (desfeita)
            {
                try
                {
                    RevisaoDoLote.Repor(id, antes);
                    RetratoDaVista.Repor(chave, id, retratoAntes);
                    Log("rodada desfeita: registro e retrato da vista " + id + " voltaram ao de antes (" +
                        (antes != null && antes.Conflitos != null ? antes.Conflitos.Count : 0) + " conflito(s), retrato " +
                        (retratoAntes != null ? retratoAntes.Tags.Count + " tag(s)" : "nenhum") + ")");
                }
                catch (Exception ex) { Log("repor o registro da vista " + id + ": " + ex.Message); }
            }
            var depois = RevisaoDoLote.Obter(id);
            bool medido = depois != null && depois.VersaoConflitos != versaoAntes;
            // If the run succeeded without measuring, an empty conflict list is recorded and
            // ConflitosDepois stays -1, which the balloon reports as not measured.
            if (res.Ok && !medido)
            {
                RevisaoDoLote.RegistrarConflitos(id, new List<ConflitoResidualVista>(), -1, -1d, 0d, 0, 0d, false);
                res.Motivo = "conflitos não medidos neste modo";
                depois = RevisaoDoLote.Obter(id);
            }
            res.ConflitosDepois = medido && depois != null && depois.Conflitos != null ? depois.Conflitos.Count : -1;
            res.Ms = sw.Elapsed.TotalMilliseconds;
            Log("completo " + id + ": ok=" + res.Ok + " cancelado=" + res.Cancelado + " " +
                res.ConflitosAntes + " -> " + res.ConflitosDepois + " em " + res.Ms.ToString("0") + " ms" +
                (string.IsNullOrEmpty(res.Motivo) ? "" : " (" + res.Motivo + ")"));
            return res;
        }

        /// <summary>
        /// Runs on Revit's thread after a recalculation. On success it forgets the preview and
        /// marks the view as recalculated. The window thread then collapses the drawer and shows
        /// the cancel, error, not-measured or count message. Remaining conflicts are redrawn in
        /// Revit unless the indication is hidden.
        /// </summary>
        private static void _DepoisDoRecalculo(UIApplication app, long id, ResultadoRecalculoVista res)
        {
            if (res == null) return;
            if (!_ativa) return;
            bool ok = res.Ok && !res.Cancelado;
            if (ok)
            {
                _EsquecerPrevia(id);
                RevisaoDoLote.MarcarRecalculada(id);
            }
            var r = RevisaoDoLote.Obter(id);
            NaUI(() =>
            {
                if (ok && _gaveta != null && _gaveta.IsVisible)
                {
                    _gaveta.Recolher();
                    if (_balao != null) _balao.GavetaAberta(false);
                }
                _PintarBalao();
                if (_balao != null)
                {
                    if (res.Cancelado)
                    {
                        _balao.MostrarAviso("Recálculo cancelado — a vista ficou como estava");
                        return;
                    }
                    if (!res.Ok)
                    {
                        _balao.MostrarAviso(string.IsNullOrEmpty(res.Motivo) ? "Não foi possível recalcular" : res.Motivo);
                        return;
                    }
                    if (res.ConflitosDepois < 0)
                    {
                        _balao.MostrarResultado("Recalculado: confira a vista (conflitos não medidos neste modo)", true);
                        return;
                    }
                    int n = r != null && r.Conflitos != null ? r.Conflitos.Count : 0;
                    _balao.MostrarResultado(n == 0
                        ? "Recalculado: nenhum conflito restante"
                        : "Recalculado: " + (n == 1 ? "1 conflito restante" : n + " conflitos restantes"), n == 0);
                }
            });
            try
            {
                if (_DocumentoValido(app) && !_ocultar && r != null && r.Conflitos != null && r.Conflitos.Count > 0)
                {
                    var v = _doc.GetElement(ElementIdCompat.DeId(id)) as View;
                    if (v != null)
                        IndicacaoConflitosDV.Mostrar(_doc, v, r.Conflitos, app.ActiveUIDocument, app);
                }
            }
            catch { }
        }
    }
}
