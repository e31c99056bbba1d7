/*
 * Shows a progress window on its own background STA thread and lets a processing thread drive it
 * through thread-safe calls. AbrirComoJanela notes the cursor position and any reference monitor,
 * then starts the thread. That thread builds and shows the window, marks processing as entered
 * with Minutagem, and runs a dispatcher loop. The caller waits up to two seconds for this and
 * rethrows any creation error. Later calls such as Avancar, AtualizarProgresso and Encerrar reach
 * the window through _DispatchUI, which queues work on the window's dispatcher, or runs it inline
 * when already on that thread or when no dispatcher exists. A user close sets a volatile cancel
 * flag that the worker polls through Cancelado, unless an active pendency or a pause intercepts it
 * first.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using System.Threading;
using Artemis.Acesso;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.UI;
using WinForms = System.Windows.Forms;
using WpfRectInterop = System.Windows.Rect;

namespace Artemis.FrontEnd.TelaCarregamento
{
    /// <summary>
    /// Janela de progresso rica: cards, hexágonos, relógio, frase rotativa e barra.
    /// Encerrar fecha a janela (após o quadro final, quando houver).
    /// API: AbrirComoJanela, Encerrar, DefinirTotal, DefinirInfoCard, Avancar, Cancelado.
    /// Requisitos: STA em background com Dispatcher.Run(); fecha com Dispatcher.ExitAllFrames().
    /// </summary>
    public partial class TelaCarregamentoPage
    {
        private const double WIN_LARGURA = 1280;
        private const double WIN_ALTURA = 800;
        /// <summary>
        /// Step counter pair; both are only written inside actions run through _DispatchUI, so they
        /// change on the window thread once it exists.
        /// </summary>
        private int _total;
        private int _atual;
        private Window _janela;
        // Escrito pela thread da UI (botão X > Closing); lido pela thread do Revit (processamento).
        private volatile bool _cancelado;
        private Thread _windowThread;
        private System.Windows.Threading.Dispatcher _windowThreadDispatcher;
        /// <summary>
        /// Set once by MarcarPedidoDeCancelamento; later cancel requests keep the first timestamp.
        /// </summary>
        private DateTime? _canceladoEmUtc;
        private System.Drawing.Point? _mouseNoClique;
        /// <summary>
        /// Static hand-off slot: AbrirComoJanela reads it and resets it to zero, so a reference
        /// handle applies only to the next window opened, in any instance.
        /// </summary>
        public static IntPtr JanelaDeReferenciaDaProximaTela = IntPtr.Zero;
        /// <summary>
        /// Working area of the monitor holding the reference window; when set, the Loaded handler
        /// centres on it in preference to the cursor's monitor.
        /// </summary>
        private System.Drawing.Rectangle? _areaDaReferencia;
        /// <summary>
        /// 1 while Minutagem counts this window as processing; swapped back to 0 with Interlocked
        /// so the exit call runs at most once, even though both the Closed handler and the end of
        /// the window thread call _SairProcessamento.
        /// </summary>
        private int _processandoMarcado;
        private const double LED_DURACAO_S = 7.0;
        private Canvas _ledCanvas;
        private const double COMPACTA_LARGURA = 300;
        private const double COMPACTA_ALTURA = 520;
        private const double COMPACTA_RAIO = 16;
        private const double COMPACTA_MARGEM = 12;
        private const int COMPACTA_MAX_CONCLUIDAS = 2;
        private const int COMPACTA_MAX_PROCESSANDO = 3;
        private const int COMPACTA_MAX_PENDENTES = 3;
        private Window _compacta;
        private DispatcherTimer _timerCompacta;
        private Polygon[] _compactaLados;
        private TextBlock _compactaPct;
        private TextBlock _compactaTempo;
        private TextBlock _compactaDecorrido;
        private StackPanel _compactaLista;
        private string _compactaAssinatura;
        private Action _acaoCancelarCompacta;
        private bool _compactaNaPosicaoSalva;
        private volatile bool _assistindo;
        private Window _dicaCompacta;
        private DispatcherTimer _timerDica;
        private const double DICA_LARG_BALAO = 250;
        private const double DICA_FOLGA = 10;
        private const double DICA_SETA = 12;
        private const int DICA_MS = 4600;
        private const int DICA_SAIU_MS = 1500;
        private const string CHAVE_DICA_OCULTA = "dica_compacta_oculto";
        /// <summary>
        /// Static, so the value is shared by every instance of the page.
        /// </summary>
        private static Point? _compactaPosicaoSalva;
        private Storyboard _sbLogo;
        private FrameworkElement _sbLogoAlvo;
        private DropShadowEffect _glowLogo;
        private bool _congelada;
        private volatile ParteAnterior _parteAnterior = ParteAnterior.Nenhuma;
        private bool _decorridoAntesAplicado;
        private const double HEX_RAIO = 85;
        private const double HEX_ESPESSURA = 20;
        private const double HEX_DUR_LADO_MS = 650;
        private const double FRASE_FADE_MS = 400;
        private const double FASE_DIALOGO_MS = 10000;
        private const double FASE_SILENCIO_MS = 20000;
        private bool _temaEscuro = true;
        private Grid _root;
        private TextBlock _tituloLabel;
        private TextBlock _subtituloLabel;
        private TextBlock _decorridoLabel;
        private TextBlock _fraseLabel;
        private TextBlock _etapaAtualLabel;
        private TextBlock _porcLabel;
        private DateTime _inicio;
        private DispatcherTimer _timerFrase;
        private bool _parado;
        private bool _faseSilencio;
        private readonly string _titulo;
        private readonly string _subtitulo;
        private ContextoTela _contexto;

        /// <summary>
        /// The limit is twice the interval, so at least one full interval always passes before the
        /// limit can be exceeded.
        /// </summary>
        private DispatcherTimer _timerWatchdog;
        private const double WATCHDOG_INTERVALO_MS = 1500;
        private const double WATCHDOG_LIMITE_MS = 3000;
        private List<string> _poolAnterior;

        private const double HEX_OPACIDADE_BASE = 0.22;
        private const double HEX_OPACIDADE_ATIVA = 1.0;
        private const double HEX_GLOW_BLUR_BASE = 8.0;
        private const double HEX_GLOW_BLUR_ATIVO = 18.0;

        private Canvas _hexCanvas;
        private Polygon[] _hexLados;
        private DispatcherTimer _hexTimer;
        private int _hexLadoAtual;
        private StackPanel _stackConcluidasIcones;
        private StackPanel _stackConcluidasNomes;
        private StackPanel _stackConcluidasTemposDots;
        private StackPanel _stackProcessandoIcones;
        private StackPanel _stackProcessandoNomes;
        private StackPanel _stackProcessandoTemposDots;
        private StackPanel _stackPendentesIcones;
        private StackPanel _stackPendentesNomes;
        private StackPanel _stackPendentesTemposDots;
        private TextBlock _hdrConcluidas;
        private TextBlock _hdrProcessando;
        private TextBlock _hdrPendentes;
        private TextBlock _lblContadorTopo;
        private TextBlock _lblMaisVistas;
        private const int MAX_PENDENTES_VISIVEIS = 6;
        private Style _estiloScrollBarThin;
        private DispatcherTimer _timerCronometro;
        public Func<string, double> ProvedorTempoTrabalho;
        private volatile bool _pausaHabilitada;
        private volatile bool _pausaPedida;
        private volatile bool _pausada;
        private Border _btnPausa;
        private Action _aoRetomarPausa;
        private Action<bool> _aoFecharPausada;
        private int _feitasPausa;
        private int _totalPausa;
        private Border _btnPausaCompacta;
        private bool _perguntandoPausa;

        private const string ICONE_ALERTA_PENDENCIA = "M 12,3 L 22,21 L 2,21 Z M 12,10 L 12,15 M 12,18 L 12,18.2";
        private Border _faixaPendencia;
        private TextBlock _faixaPendenciaTexto;
        private Border _btnVerPendencia;
        private volatile bool _pendenciaAtiva;
        private volatile Action _aoVerPendencia;
        private int _pedidosVerPendencia;
        private const double TETO_PRIORIDADE_SEGUNDOS = 45.0;

        private const int INTERVALO_VIGIA_MS = 150;
        private System.Threading.Timer _timerPrioridade;
        private HashSet<IntPtr> _janelasAntesDaCarga;
        private volatile bool _prioridadeAtiva;
        private int _ticksDaVigia;
        private int _progressoDetectado;
        private int _vezesQueSubiu;
        private int _pendentes;
        private string _filhasDoAviso;
        private IntPtr _hwndDonoDoAviso;
        private int _devolvidas;
        private bool _devolvidaNoEncerrar;
        private HashSet<IntPtr> _todasAntesDaCarga;
        private int _paradasNaoTolerada;
        private IntPtr _ultimaNaoTolerada;
        private int _tiradasDeTopmost;
        private int _descidasSobDialogo;
        private int _emTick;
        private int _ticksPulados;
        private int _telaOcupada;
        private const uint TETO_RESPOSTA_TELA_MS = 50;
        private const int POS_NADA = 0;
        private const int POS_SUBIU = 1;
        private const int POS_DEVOLVIDA = 2;
        private const int POS_PAROU = 3;
        internal const int JANELA_OUTRA = 0;
        internal const int JANELA_AVISO_PROGRESSO = 1;
        internal const int JANELA_PENDENTE = 2;
        internal const string MARCA_ERRO_FILHAS = "(erro ao ler filhas)";
        /// <summary>
        /// Win32 constants for the user32 imports below; the values are the standard Windows SDK
        /// definitions for these names.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOPMOST = 0x00000008;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_ASYNCWINDOWPOS = 0x4000;
        private const uint GW_HWNDPREV = 3;
        private const uint GW_HWNDNEXT = 2;
        private const uint GW_OWNER = 4;
        private const uint WM_NULL = 0x0000;
        private const uint SMTO_ABORTIFHUNG = 0x0002;
        private Artemis.FrontEnd.Shared.VigiaEventosJanela _vigiaEventos;
        private Artemis.FrontEnd.Shared.VigiaEventosJanela _vigiaEventosUltima;

        private int _subiuPorEvento;
        private int _devolvidaPorEvento;
        private int _pulosOutroProcesso;
        private string _geometriaDoAviso;

        private List<string> _diario;
        private int _diarioLinhas;
        private int _diarioSubiuVisto;
        private int _diarioDevolvidaVisto;
        private bool _diarioTelaAtiva;
        private string _diarioTelaEstado;
        private const int DIARIO_MAX_LINHAS = 3000;
        private const long DIARIO_MAX_BYTES = 4L * 1024 * 1024;
        private static string _diarioTeste;
        private static IntPtr _primeiroPlanoTeste;
        private const uint MONITOR_DEFAULTTONEAREST = 2;
        private const double PROG_LARGURA = 360;
        private const double PROG_ALTURA = 4;
        private const double PROG_FILL_FRAC = 0.30;
        private const double PROG_DUR_LOOP_MS = 1500;
        private const double PROG_DUR_AVANCO_MS = 350;
        private Border _progTrilho;
        private Border _progFill;
        private bool _progDeterm;
        public const double TETO_PCT_ESTIMADO = 0.95;
        public const double TETO_PCT_REAL = 0.99;
        private const int HIST_MAX_AMOSTRAS = 9;
        private const int HIST_MAX_CHAVES = 256;
        private const double TOLERANCIA_INICIO_SEG = 2.0;
        private const string TEXTO_SEM_BASE = "—";
        private const int ARQ_MAX_CHAVES = 64;
        private const double ARQ_INTERVALO_SEG = 10.0;
        private const double CENTRAL_PASSO_MIN = 0.004;
        private static bool _histCarregado;
        private static bool _histSujo;
        private static DateTime _histUltimaGravacaoUtc;
        private bool _centralExterno;
        public const string FASE_PREPARANDO_LOTE = "preparando o lote";
        public const string FASE_PREPARANDO = "preparando";
        public const string FASE_PROCESSANDO = "processando";
        public const string FASE_VALIDANDO = "validando";
        public const string FASE_FINALIZANDO = "finalizando";
        public const string FASE_PULADA = "pulada";
        private const double TEMPO_TICK_MS = 400;
        public const int QUADRO_FINAL_MS = 900;
        private EstimativaTempoLote _estTempo;
        private bool _modoTempo;
        private DispatcherTimer _timerTempo;
        private long _pctExibidoBits;
        private DispatcherTimer _timerQuadroFinal;
        private bool _progressoPorEtapas;
        private bool _modoContinuoTempo;
        private double _barraContinuoMax;
        private List<string> _idsEta;
        private List<string> _tiposEta;
        private Action<string> _logEta;

        /// <summary>
        /// Private aliases of user32 exports; EntryPoint binds each to the named export, so these
        /// call the same functions as the plain declarations further down.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr _CompactaGetForegroundWindow();

        [DllImport("user32.dll", EntryPoint = "EnumWindows")]
        private static extern bool _CEnumWindows(_EnumCompacta cb, IntPtr l);

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint _CGetWindowThreadProcessId(IntPtr h, out uint pid);

        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        private static extern bool _CIsWindowVisible(IntPtr h);

        [DllImport("user32.dll", EntryPoint = "GetWindow")]
        private static extern IntPtr _CGetWindow(IntPtr h, uint cmd);

        /// <summary>
        /// InternalGetWindowText reads the stored title without sending a message to the target
        /// window, so a hung window cannot block the caller.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "InternalGetWindowText", CharSet = CharSet.Unicode)]
        private static extern int _CGetWindowText(IntPtr h, StringBuilder s, int n);

        /// <summary>
        /// The 32-bit GetWindowLong/SetWindowLong pair, enough for reading and writing the extended
        /// style flags such as WS_EX_TOPMOST.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int _DGetWindowLong(IntPtr h, int i);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int _DSetWindowLong(IntPtr h, int i, int v);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc cb, IntPtr p);

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc cb, IntPtr p);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr h);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr h, StringBuilder s, int max);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

        /// <summary>
        /// SendMessageTimeout returns after at most timeoutMs, and with SMTO_ABORTIFHUNG it returns
        /// at once for a window that Windows already considers hung.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, UIntPtr wParam, IntPtr lParam, uint flags, uint timeoutMs, out UIntPtr result);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        [DllImport("user32.dll")]
        private static extern bool IsWindowEnabled(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Volatile read; becomes true only in the Closing handler, after neither the pendency nor
        /// the pause branch has intercepted the close.
        /// </summary>
        public bool Cancelado
        {
            get { return _cancelado; }
        }

        public DateTime? CanceladoEmUtc
        {
            get { return _canceladoEmUtc; }
        }

        internal void MarcarPedidoDeCancelamento()
        {
            // Keeps the earliest request: if the user closes at 10:00:05 and again at 10:00:09,
            // the value stays 10:00:05.
            if (!_canceladoEmUtc.HasValue)
                _canceladoEmUtc = DateTime.UtcNow;
        }

        public void DefinirTotal(int totalEtapas)
        {
            // Negative totals clamp to 0. The value is captured before dispatch, so the UI thread
            // sees the clamped number.
            if (totalEtapas < 0)
                totalEtapas = 0;
            _DispatchUI(() =>
            {
                _total = totalEtapas;
                _atual = 0;
                // Resetting the counter always happens; the bar only drops to zero when the screen
                // is not stopped and is not in time-driven mode.
                if (!_parado && !_modoTempo)
                    DefinirProgresso(0.0, null);
            });
        }

        public void DefinirInfoCard(string titulo, string descricao)
        {
            // Blank or whitespace arguments are ignored, so an earlier title or description
            // survives. Unlike the other setters, this writes the fields directly on the calling
            // thread without dispatching.
            if (!string.IsNullOrWhiteSpace(titulo))
                _infoTitulo = titulo;
            if (!string.IsNullOrWhiteSpace(descricao))
                _infoDescric = descricao;
        }

        public void Avancar(string textoEtapaAtual = null)
        {
            _DispatchUI(() =>
            {
                if (_parado)
                    return;
                // The counter and label move even when no total is set; with _total at 0 the
                // method returns before touching the bar.
                _atual++;
                if (!string.IsNullOrEmpty(textoEtapaAtual))
                    _AtualizarEtapaAtual(textoEtapaAtual);
                if (_total <= 0)
                    return;
                // Clamped so extra calls cannot overshoot: with _total 4, the third call gives 3/4
                // = 0.75, and the fifth call stays at 4/4 = 1.0.
                if (_atual > _total)
                    _atual = _total;
                // In time mode the step count still advances (and is clamped), but the bar is left
                // to the time-based logic.
                if (_modoTempo)
                    return;
                DefinirProgresso((double)_atual / _total, null);
            });
        }

        public void AtualizarProgresso(int porcentagem, string textoAtual = null)
        {
            // Out-of-range input is clamped before conversion: 150 becomes 1.0, and -5 becomes
            // 0.0.
            if (porcentagem < 0)
                porcentagem = 0;
            if (porcentagem > 100)
                porcentagem = 100;
            double frac = porcentagem / 100.0;
            _DispatchUI(() =>
            {
                if (_parado)
                    return;
                // Flags that the central percentage now comes from the caller, set on every
                // accepted call.
                _centralExterno = true;
                if (!string.IsNullOrEmpty(textoAtual))
                    _AtualizarEtapaAtual(textoAtual);
                DefinirProgresso(frac, null);
            });
        }

        public void AtualizarEtapaAtual(string texto)
        {
            _DispatchUI(() =>
            {
                if (_parado)
                    return;
                // Null becomes an empty string, which clears the label instead of leaving the
                // previous step text.
                _AtualizarEtapaAtual(texto ?? "");
            });
        }

        public void AtualizarSubtitulo(string texto)
        {
            _DispatchUI(() =>
            {
                if (_parado || _subtituloLabel == null)
                    return;
                // An empty or null text also collapses the label, so it takes no space in the
                // layout.
                _subtituloLabel.Text = texto ?? "";
                _subtituloLabel.Visibility = string.IsNullOrEmpty(texto) ? Visibility.Collapsed : Visibility.Visible;
            });
        }

        private void _AtualizarEtapaAtual(string texto)
        {
            // Safe to call before the layout is built; it does nothing until the label exists.
            if (_etapaAtualLabel == null)
                return;
            _etapaAtualLabel.Text = texto ?? "";
        }

        public void Encerrar()
        {
            // Cleared first so that, when the window is closed, the Closing handler takes neither
            // the pendency branch nor the pause branch.
            _pendenciaAtiva = false;
            _aoVerPendencia = null;
            _pausada = false;
            // Without a window thread, for example when the page was never opened as its own
            // window, only Parar runs, through the normal dispatch path.
            if (_windowThreadDispatcher == null)
            {
                _DispatchUI(() => Parar());
                return;
            }
            try
            {
                _windowThreadDispatcher.BeginInvoke(new Action(() =>
                {
                    // Runs on the window thread; the window closes immediately only when
                    // _AgendarFechamentoAposQuadroFinal returns false.
                    if (!_AgendarFechamentoAposQuadroFinal())
                        _FecharJanelaAgora();
                }));
            }
            catch
            {
            }
        }

        private void _FecharJanelaAgora()
        {
            // Each step is guarded on its own so a failure cannot skip the later ones. Shutting
            // down the dispatcher last makes Dispatcher.Run return, which ends the window thread.
            try { Parar(); } catch { }
            try { _FecharCompacta(); } catch { }
            try { _janela?.Close(); } catch { }
            try { System.Windows.Threading.Dispatcher.ExitAllFrames(); } catch { }
            try { _windowThreadDispatcher?.InvokeShutdown(); } catch { }
        }

        private void _SairProcessamento()
        {
            // Exchange returns the previous value, so only the first caller to see 1 reaches
            // Minutagem; any later caller sees 0 and returns.
            if (Interlocked.Exchange(ref _processandoMarcado, 0) != 1)
                return;
            try
            {
                Minutagem.SairProcessamento();
            }
            catch
            {
            }
        }

        public Window AbrirComoJanela()
        {
            try
            {
                // Captured before the window exists, so centring uses the monitor where the user
                // clicked, not wherever the cursor is once loading finishes.
                _mouseNoClique = WinForms.Cursor.Position;
            }
            catch
            {
            }
            try
            {
                // The static reference is consumed even when a window already exists and the
                // method returns early below.
                IntPtr referencia = JanelaDeReferenciaDaProximaTela;
                JanelaDeReferenciaDaProximaTela = IntPtr.Zero;
                if (referencia != IntPtr.Zero)
                    _areaDaReferencia = WinForms.Screen.FromHandle(referencia).WorkingArea;
            }
            catch
            {
                _areaDaReferencia = null;
            }
            // Repeated calls return the existing window without starting a second thread.
            if (_janela != null)
                return _janela;

            // Signalled by the window thread on both success and failure, so the caller's wait
            // ends as soon as either is known.
            var pronta = new ManualResetEventSlim(false);
            Exception erroInicio = null;
            var thread = new Thread(() =>
            {
                try
                {
                    _janela = _CriarWindow();
                    _windowThreadDispatcher = _janela.Dispatcher;
                    _janela.Show();
                    try
                    {
                        // The marker is set only after EntrarProcessamento succeeds, so a failure
                        // there leaves it at 0 and no matching exit call is made.
                        Minutagem.EntrarProcessamento();
                        Interlocked.Exchange(ref _processandoMarcado, 1);
                        _janela.Closed += (s, e) => _SairProcessamento();
                    }
                    catch
                    {
                    }
                    try
                    {
                        // Window handle taken after Show, once the native window exists; zero on
                        // failure.
                        _hwndJanela = new WindowInteropHelper(_janela).Handle;
                    }
                    catch
                    {
                        _hwndJanela = IntPtr.Zero;
                    }
                }
                catch (Exception ex)
                {
                    // Hands the exception to the opening thread and ends this thread before the
                    // dispatcher loop starts.
                    erroInicio = ex;
                    pronta.Set();
                    return;
                }
                pronta.Set();
                try
                {
                    // Blocks and pumps messages until the dispatcher is shut down by
                    // _FecharJanelaAgora or the Closed handler.
                    System.Windows.Threading.Dispatcher.Run();
                }
                catch
                {
                }
                _SairProcessamento();
            });
            // WPF windows need an STA thread. As a background thread it does not keep the host
            // process alive on exit.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Name = "ArtemisTelaCarregamento";
            thread.Start();
            _windowThread = thread;
            // The wait is bounded to two seconds; the method then returns whatever _janela holds
            // at that point.
            pronta.Wait(2000);
            if (erroInicio != null)
            {
                // State is reset so a later call can try again, and the window thread's exception
                // is rethrown on the caller's thread.
                _janela = null;
                _windowThreadDispatcher = null;
                _windowThread = null;
                throw erroInicio;
            }
            return _janela;
        }

        private Window _CriarWindow()
        {
            // ClipToBounds alone clips to a square rectangle, so recortar adds a rounded clip with
            // the same radius of 18. It is redone on Loaded and on SizeChanged, and skipped while
            // the size is still zero.
            Border conteudoArredondado = new Border
            {
                CornerRadius = new CornerRadius(18),
                Background = Brushes.Transparent,
                ClipToBounds = true,
                SnapsToDevicePixels = true,
                Child = GetContent()
            };
            Action recortar = () =>
            {
                double largura = conteudoArredondado.ActualWidth;
                double altura = conteudoArredondado.ActualHeight;
                if (largura > 0 && altura > 0)
                    conteudoArredondado.Clip = new RectangleGeometry(new Rect(0, 0, largura, altura), 18, 18);
            };
            conteudoArredondado.Loaded += (s, e) => recortar();
            conteudoArredondado.SizeChanged += (s, e) => recortar();

            // The outer frame draws the theme background and a 1-pixel border; the 2-pixel margin
            // keeps that border inside the transparent window edge.
            Border moldura = new Border
            {
                CornerRadius = new CornerRadius(18),
                Background = new SolidColorBrush(_temaEscuro ? _Hex("#0E1220") : _Hex("#FFFFFF")),
                BorderBrush = new SolidColorBrush(_temaEscuro ? _Hex("#28304E") : _Hex("#C0CADF")),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(2),
                ClipToBounds = true,
                SnapsToDevicePixels = true,
                Child = conteudoArredondado
            };

            // Borderless and transparent so the rounded frame shows through; WPF accepts
            // AllowsTransparency only with WindowStyle.None. The size is in device-independent
            // units.
            Window win = new Window
            {
                Width = WIN_LARGURA,
                Height = WIN_ALTURA,
                Title = string.IsNullOrEmpty(_titulo) ? "Artemis" : _titulo,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = true,
                Topmost = false,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = moldura
            };

            win.MouseLeftButtonDown += (s, e) =>
            {
                try
                {
                    // DragMove throws unless the left button is down, so the state is checked and
                    // any remaining exception is swallowed.
                    if (e.ButtonState == MouseButtonState.Pressed)
                        win.DragMove();
                }
                catch
                {
                }
            };

            win.Closing += (s, e) =>
            {
                // Order matters: an active pendency is checked first, then a pause; only when
                // neither applies does closing count as a user cancellation.
                if (_pendenciaAtiva)
                {
                    e.Cancel = true;
                    _DesviarParaPendencia();
                    return;
                }
                if (_pausada)
                {
                    e.Cancel = true;
                    _PerguntarAoFecharPausada();
                    return;
                }
                MarcarPedidoDeCancelamento();
                _cancelado = true;
                try { _FecharCompacta(); } catch { }
                try { Parar(); } catch { }
            };

            // Centraliza no monitor do clique (ou no da janela de referência); sem ele, no do Revit.
            win.Loaded += (s, e) =>
            {
                try
                {
                    // Screen areas are in device pixels and are turned into WPF units with
                    // TransformFromDevice. Example: a 2560x1400 area at 150% scale becomes about
                    // 1706.7x933.3, giving Left = (1706.7 - 1280) / 2 ≈ 213.3 and Top = (933.3 -
                    // 800) / 2 ≈ 66.7. If the screen lookup throws, the Revit main window's
                    // monitor is used, and when that handle is zero the position is left as is.
                    PresentationSource fonte = PresentationSource.FromVisual(win);
                    if (fonte?.CompositionTarget == null)
                        return;
                    System.Drawing.Rectangle area;
                    try
                    {
                        if (_areaDaReferencia.HasValue)
                            area = _areaDaReferencia.Value;
                        else
                            area = WinForms.Screen.FromPoint(_mouseNoClique ?? WinForms.Cursor.Position).WorkingArea;
                    }
                    catch
                    {
                        IntPtr janelaRevit = _JanelaPrincipalDoRevit();
                        if (janelaRevit == IntPtr.Zero)
                            return;
                        area = WinForms.Screen.FromHandle(janelaRevit).WorkingArea;
                    }
                    Matrix doDispositivo = fonte.CompositionTarget.TransformFromDevice;
                    Point cantoSuperior = doDispositivo.Transform(new Point(area.Left, area.Top));
                    Point cantoInferior = doDispositivo.Transform(new Point(area.Right, area.Bottom));
                    win.Left = cantoSuperior.X + (cantoInferior.X - cantoSuperior.X - WIN_LARGURA) / 2;
                    win.Top = cantoSuperior.Y + (cantoInferior.Y - cantoSuperior.Y - WIN_ALTURA) / 2;
                }
                catch
                {
                }
            };

            // Every state change, such as minimize or restore, is routed to _AoMudarEstadoDaJanela
            // with this window.
            win.StateChanged += (s, e) => _AoMudarEstadoDaJanela(win);

            win.Closed += (s, e) =>
            {
                // Runs on the window thread, so CurrentDispatcher is that thread's dispatcher.
                // Shutting it down ends Dispatcher.Run even when the close did not go through
                // _FecharJanelaAgora.
                try { System.Windows.Threading.Dispatcher.ExitAllFrames(); } catch { }
                try { System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeShutdown(); } catch { }
            };

            return win;
        }

        private void _DispatchUI(Action acao)
        {
            // The one-argument form always records a heartbeat.
            _DispatchUI(acao, true);
        }

        private void _DispatchUI(Action acao, bool heartbeat)
        {
            if (acao == null)
                return;
            // The timestamp is written on the calling thread before the work is queued; passing
            // false dispatches without touching it.
            if (heartbeat)
                _ultimoHeartbeat = DateTime.UtcNow;
            _DispatchSemHeartbeat(acao);
        }

        private void _DispatchSemHeartbeat(Action acao)
        {
            // Prefers the window thread's dispatcher and falls back to the root element's, which
            // covers a page hosted without its own window.
            System.Windows.Threading.Dispatcher dispatcher = _windowThreadDispatcher ?? _root?.Dispatcher;
            // With no dispatcher, or when already on it, the action runs inline on the current
            // thread and any exception is swallowed.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                try
                {
                    acao();
                }
                catch
                {
                }
                return;
            }
            try
            {
                // BeginInvoke only queues the action, so the caller never waits on the UI;
                // failures to queue, such as after shutdown, are ignored.
                dispatcher.BeginInvoke(acao);
            }
            catch
            {
            }
        }

        private Canvas _BuildLedCanvas()
        {
            // Not hit-testable, so the overlay never takes mouse input from the elements beneath
            // it, including the window drag handler. The instance is kept in _ledCanvas.
            _ledCanvas = new Canvas { IsHitTestVisible = false };
            return _ledCanvas;
        }
    }
}
