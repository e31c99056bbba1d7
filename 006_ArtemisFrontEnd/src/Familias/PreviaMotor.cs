using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Artemis.FrontEnd.Familias.Actions;
using Autodesk.Revit.DB;

namespace Artemis.FrontEnd.Familias
{
    /// <summary>
    /// O MOTOR da previa. Cada janela tem o SEU (uma por thread de interface); o Iniciar abaixo guarda um
    /// por dona e a aba le o motor da sua thread (_DaThread). Toda a fiacao mora AQUI: slot com Geracao + Pendente +
    /// Ultimo, o pedido que morre com Unloaded e volta ao slot com Loaded, o aviso so quando a aba aparece
    /// (IsVisibleChanged), o circulo de carregando, o erro 'Previa indisponivel' e o encerramento da janela.
    ///
    ///   E1 - o documento da FAMILIA: se ja esta aberto e for da mesma familia, nada reabre (E1 = 0);
    ///        quando muda de familia fecha este e abre o novo.
    ///   E2 - vista provisoria + transacao + ExportImage.
    ///   E3 - o PNG no Bitmap, fora da thread da janela.
    ///   E4 - de volta na thread da janela: aplica nos slots vivos.
    ///
    /// ANTI-REENTRADA: o motor NUNCA chama a API dentro de outra chamada da API. Cada etapa ativa marca o motor
    /// (_naApi) e todo tick que chegar durante uma chamada so agenda novo ensaio.
    /// </summary>
    sealed class PreviaMotor
    {
        #region Motores vivos - UM POR DONA
        private static readonly object _travaVivos = new object();
        private static readonly List<PreviaMotor> _vivos = new List<PreviaMotor>();
        /// <summary>O motor da JANELA atual - o da dona mais nova. Nulo se nenhum motor ainda foi iniciado.</summary>
        internal static PreviaMotor Atual
        {
            get
            {
                lock (_travaVivos)
                {
                    // The list keeps creation order, so the last entry is the newest motor. When a
                    // motor is closed it is removed, and Atual falls back to the next newest one
                    // still alive.
                    return _vivos.Count > 0 ? _vivos[_vivos.Count - 1] : null;
                }
            }
        }

        /// <summary>Camada do disco: le o PNG ja gerado do disco e devolve a imagem. Nulo = sem camada.</summary>
        internal static Func<PedidoPrevia, ImageSource> CamadaDisco = _DoDisco;

        /// <summary>Ponto de teste: quando setado, fabrica o pedido no lugar do Revit. Em producao nasce null.</summary>
        private static Func<string, object> _pedidoTeste;

        #endregion
        #region Campos
        // Testes da parte viva: abrir/exportar/fechar falsos; atraso do E3.
        private Func<string, object> _abrirTeste;
        private Func<string, object, string[]> _exportarTeste;
        private Action<object> _fecharTeste;
        private int _atrasoE3Teste;
        private bool _semHostVisualTeste;        // teste: sem o circulo por HostVisual
        private bool _quebrarNoTickTeste;        // teste: o proximo _Tick lanca

        private readonly Dispatcher _disp;                  // a thread da janela - todo callback volta por aqui
        private readonly object _dona;                      // quem criou o motor - observabilidade
        private readonly Func<string> _esperarPor;          // olho da dona: "o que estou a fazer agora" ou nulo = livre
        private bool _encerrado;
        private Trabalho _naMao;                            // a etapa ativa (instalada entre o E1 e o E2)
        private bool _naApi;                                // ha uma CHAMADA da API em curso - nao reentra nunca
        private bool _tickAgendado;
        private DispatcherTimer _retentar;
        private string _ultimaEspera;
        private int _seq;                                   // fabrica dos numeros #N do diario (so observabilidade)
        // O estado vivo (E1/E2): o documento da familia que esta aberto.
        private Document _docFam;
        private View _vistaFam;
        private bool _temDocRevit;
        private object _docTeste;                           // o "documento" do teste
        private string _familiaAberta;                      // Familia do trabalho que abriu o documento
        private string _rotuloAberto;
        // Fechar fora da hora: alguem (SoltarDocumentos) quer fechar o documento enquanto o motor chama o Revit.
        private bool _fecharAoVoltar;

        // O circulo em thread propria.
        private FioDoCirculo _fio;
        private bool _fioFalhou;

        // TETOS (ms).
        private const int TETO_FIO_MS = 1000;               // se o fio nao fica pronto em ~1 s: circulo por arvore
        private const int TETO_CIRCULO_PRONTO_MS = 600;     // se o circulo nao apareceu, seguir assim mesmo
        private const int RETENTAR_MS = 150;
        #endregion
        #region Por slot e por pedido
        private const int QUADROS_ANTES_DE_BLOQUEAR = 1;

        private sealed class Slot
        {
            internal Image Img;
            internal int Geracao;                           // sobe a cada pedido ou cancelamento do slot
            internal Pedido Ultimo;                         // o ultimo pedido (o Loaded reenvia)
            internal Pedido Pendente;                       // o ultimo pedido, se ainda nao foi aplicado
            internal IndicadorPrevia Indicador;
            internal bool SemLugar;
            internal bool CanceladoPorUnloaded;
            internal RoutedEventHandler AoDescarregar;
            internal RoutedEventHandler AoCarregar;
            internal DependencyPropertyChangedEventHandler AoMudarVisivel;
        }

        private sealed class Pedido
        {
            internal int Numero;
            internal Slot Slot;
            internal int Geracao;                           // a geracao do slot na hora do pedido
            internal PedidoPrevia Dados;
            internal Action<ImageSource> Aplicar;
            internal Stopwatch Rel;
        }
        #endregion
        #region O trabalho (a chave de dedup) e a fila
        /// <summary>Um trabalho = um produto + parametros. O dedup e por CHAVE: varios slots com
        /// pedidos IDENTICOS entram no MESMO trabalho - geram UMA vez e a imagem vai para todos os slots.</summary>
        private sealed class Trabalho
        {
            internal string ChaveFila;
            internal PedidoPrevia Dados;
            internal readonly List<Pedido> Assinantes = new List<Pedido>();
            internal bool DocReaproveitado;             // o E1 viu o documento da familia ja aberto: 0 EditFamily
            internal int Fase = 1;                      // 1 = fila (E1), 2 = instalado (E2), 3 = E3, 4 = terminado
            internal long MsE1 = -1, MsE2 = -1, MsE3 = -1;
            internal bool AvisouEspera;
        }

        private readonly Dictionary<Image, Slot> _slots = new Dictionary<Image, Slot>();
        private readonly List<Trabalho> _fila = new List<Trabalho>();
        private readonly Dictionary<string, Trabalho> _porChave = new Dictionary<string, Trabalho>(StringComparer.Ordinal);
        #endregion
        #region Construtor
        private PreviaMotor(Dispatcher disp, object dona, Func<string> esperarPor)
        {
            _disp = disp;
            _dona = dona;
            _esperarPor = esperarPor;
        }

        /// <summary>O pedido ainda e o valido do slot e o motor esta de pe.</summary>
        private bool _Vivo(Pedido p)
        {
            return !_encerrado && p.Slot.Geracao == p.Geracao;
        }

        internal bool Encerrado { get { return _encerrado; } }

        internal Dispatcher Dispatcher { get { return _disp; } }
        #endregion
        #region Iniciar - guarda um motor por dona
        /// <summary>Cria o motor da dona. Se ja havia um motor para a mesma dona, ele e encerrado e o novo
        /// toma o lugar. O parametro <paramref name="esperarPor"/> e o "olho" da dona:
        /// devolve por que ela esta esperando agora ou nulo.</summary>
        internal static PreviaMotor Iniciar(Dispatcher disp, object dona, Func<string> esperarPor)
        {
            PreviaMotor antigo = null;
            lock (_travaVivos)
            {
                // A null owner never matches any motor, so motors created without an owner are
                // never replaced by this search.
                foreach (PreviaMotor m in _vivos) if (dona != null && m._dona == dona) { antigo = m; break; }
            }
            // The old motor is closed outside the lock because Encerrar takes _travaVivos itself
            // to remove the motor from the list.
            if (antigo != null) antigo.Encerrar("a pagina Familias foi recriada na mesma janela");
            PreviaMotor novo = new PreviaMotor(disp ?? Dispatcher.CurrentDispatcher, dona, esperarPor);
            lock (_travaVivos) { _vivos.Add(novo); }
            _Diario("previa: motor criado (" + (dona != null ? dona.GetType().Name : "sem dona") + ")");
            return novo;
        }
        #endregion
        #region SoltarDocumentos - as acoes de familia fecham o documento do motor
        /// <summary>As acoes de familia pedem que todo motor feche o documento da familia que mantem aberto.
        /// Se o motor estiver numa chamada da API, o fechamento fica agendado para a volta. A proxima previa
        /// reabre sozinha (E1).</summary>
        internal static void SoltarDocumentos(string quem)
        {
            PreviaMotor[] motores;
            // This copies the list under the lock so each motor can be closed without holding the
            // lock. Closing may defer the work or log, and _Encerrar also needs the lock.
            lock (_travaVivos) { motores = _vivos.ToArray(); }
            foreach (PreviaMotor m in motores)
            {
                // If this motor is inside an API call, _FecharDocumento only sets _fecharAoVoltar.
                // The real close then happens in E1 or E2 once the call returns.
                try
                {
                    PreviaMotor alvo = m;
                    if (alvo._disp.CheckAccess()) alvo._FecharDocumento("acao de familia: " + quem);
                    else alvo._disp.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
                    {
                        try { alvo._FecharDocumento("acao de familia: " + quem); }
                        catch { }
                    });
                }
                catch { }
            }
        }
        #endregion
        #region MotivoParaEsperarApi
        /// <summary>Por que um motor da previa, em QUALQUER janela, esta a esperar ou a chamar o Revit
        /// - ou nulo se livre.</summary>
        internal static string MotivoParaEsperarApi()
        {
            PreviaMotor[] motores;
            lock (_travaVivos) { motores = _vivos.ToArray(); }
            foreach (PreviaMotor m in motores)
            {
                if (m._encerrado) continue;
                // A motor inside an API call answers before the owner's own reason is asked for.
                // Closed motors are skipped, so a dead window never blocks the others.
                if (m._naApi) return "o motor da previa esta no Revit";
                string por = null;
                try { por = m._esperarPor != null ? m._esperarPor() : null; }
                catch { por = null; }
                if (por != null) return por;
            }
            return null;
        }
        #endregion

        #region Pedir - o ponto de entrada de um slot
        /// <summary>Pede a imagem de um slot. Se uma camada responde na hora, aplica e devolve o nome da camada;
        /// senao agenda a geracao, mostra o circulo e devolve null.</summary>
        internal string Pedir(Image img, PedidoPrevia dados, Action<ImageSource> aplicar)
        {
            // A request missing its image, data or callback is dropped without touching the slot.
            // The slot's generation and pending request stay as they were.
            if (img == null || dados == null || aplicar == null) return null;
            Stopwatch rel = Stopwatch.StartNew();
            try
            {
                if (_encerrado) { _Diario("previa " + dados.Aba + ": motor encerrado - pedido (" + dados.Rotulo + ") ignorado"); return null; }
                // Slots, queue and WPF elements are used only on the window's thread. A call from
                // any other thread is refused rather than marshalled.
                if (!_disp.CheckAccess())
                {
                    _Diario("previa " + dados.Aba + ": pedido fora da thread da janela - ignorado");
                    return null;
                }
                Slot s = _Slot(img);
                // Raising the generation makes every earlier request of this slot fail _Vivo. Work
                // already queued or running for them is pruned or discarded when its turn comes.
                s.Geracao++;                                    // o NOVO pedido do slot: tudo o que veio antes morreu
                s.CanceladoPorUnloaded = false;
                Pedido pedido = new Pedido { Numero = ++_seq, Slot = s, Geracao = s.Geracao, Dados = dados, Aplicar = aplicar, Rel = rel };
                s.Ultimo = pedido;
                // Pendente is cleared here and set again only when the request really goes to
                // generation. An answer from a layer leaves the slot with nothing pending.
                s.Pendente = null;
                if (s.Indicador != null) s.Indicador.EsconderErro();

                string camada;
                ImageSource prev = _Camadas(dados, out camada);
                if (prev != null)
                {
                    _Aplicar(pedido, prev, camada + " em " + rel.ElapsedMilliseconds + " ms");
                    return camada;
                }
                // The image is blanked only after every layer has missed, so a cached answer never
                // flashes an empty rectangle.
                img.Source = null;
                s.Pendente = pedido;
                string circulo = _MostrarCirculo(s);
                // Without a key, each request gets its own unique key. Such requests never merge
                // with others and never hit the memory cache.
                string chave = dados.Chave ?? ("sem-chave#" + pedido.Numero);
                Trabalho t;
                // A finished job (Fase 4) can still be under its key until E4 removes it. In that
                // case a new job is started instead of joining one that will never run again.
                bool novo = !_porChave.TryGetValue(chave, out t) || t.Fase >= 4;
                if (novo)
                {
                    t = new Trabalho { ChaveFila = chave, Dados = dados };
                    _porChave[chave] = t;
                    _fila.Add(t);
                }
                // The request joins the job's subscribers whether the job is new or already
                // running. If it joins a job in E3, it receives the same image in E4.
                t.Assinantes.Add(pedido);
                _Diario("previa " + dados.Aba + ": #" + pedido.Numero + " vai ao Revit (" + dados.Rotulo + ") - circulo " + circulo
                    + (novo ? " | trabalho novo, " + (_fila.Count + (_naMao != null ? 1 : 0)) + " na fila"
                            : " | JUNTADO ao trabalho em voo da mesma chave (fase E" + t.Fase + ", " + t.Assinantes.Count + " slot(s))")
                    + " | handler " + rel.ElapsedMilliseconds + " ms");
                // Every new request only schedules a tick. The choice of which job runs is always
                // made in _Escolher on the next tick.
                _Agendar();
                return null;
            }
            catch (Exception ex)
            {
                _Diario("previa " + dados.Aba + ": Pedir falhou: " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>O slot ficou SEM pedido valido. Cancela o pendente, esconde o circulo e o erro e deixa o
        /// retangulo como esta.</summary>
        internal void Cancelar(Image img, string motivo)
        {
            try
            {
                Slot s;
                if (img == null || !_slots.TryGetValue(img, out s)) return;
                // Raising the generation without creating a new request leaves the slot with no
                // valid request. Any job carrying its old request drops it when pruned.
                s.Geracao++;
                if (s.Pendente != null) _Diario("previa " + s.Pendente.Dados.Aba + ": #" + s.Pendente.Numero + " CANCELADA (" + motivo + ")");
                s.Pendente = null;
                if (s.Indicador != null) { s.Indicador.Esconder(); s.Indicador.EsconderErro(); }
            }
            catch { }
        }
        #endregion
        #region _Camadas - propria -> cache -> disco
        /// <summary>A ordem das camadas: a camada propria do pedido, depois o cache em memoria, depois o disco.
        /// Sem camada nenhuma: nulo, e o pedido vai a geracao.</summary>
        private ImageSource _Camadas(PedidoPrevia d, out string camada)
        {
            if (d.CamadaPropria != null)
                try
                {
                    ImageSource prop = d.CamadaPropria();
                    // An empty layer name is reported as "EMBUTIDA".
                    if (prop != null) { camada = string.IsNullOrEmpty(d.NomeCamadaPropria) ? "EMBUTIDA" : d.NomeCamadaPropria; return prop; }
                }
                catch (Exception ex) { _Diario("previa " + d.Aba + ": camada propria lancou: " + ex.GetType().Name + ": " + ex.Message); }
            // The memory cache is keyed by Chave. A request without a key depends on
            // CachePreviaTag.Buscar accepting null.
            BitmapImage cache = CachePreviaTag.Buscar(d.Chave);
            if (cache != null) { camada = "do CACHE"; return cache; }
            // The delegate is read once into a local, so a test that swaps CamadaDisco mid-call
            // cannot give a null between the check and the call.
            Func<PedidoPrevia, ImageSource> disco = CamadaDisco;
            if (disco != null)
                try
                {
                    ImageSource imgDisco = disco(d);
                    if (imgDisco != null) { camada = "do DISCO"; return imgDisco; }
                }
                catch (Exception ex) { _Diario("previa " + d.Aba + ": camada do disco lancou: " + ex.GetType().Name + ": " + ex.Message); }
            camada = null;
            return null;
        }

        private static ImageSource _DoDisco(PedidoPrevia d)
        {
            if (d == null) return null;
            if (d.Disco == null && d.MontarDisco != null)
            {
                Func<ChavePreviaDisco> fab = d.MontarDisco;
                // The factory is cleared before it runs, so it runs at most once per request. If
                // it throws or returns null, later reads find no disk key and skip the disk.
                d.MontarDisco = null;
                try { d.Disco = fab(); }
                catch { d.Disco = null; }
            }
            if (d.Disco == null) return null;
            BitmapImage img = CachePreviaDisco.Ler(d.Disco, "previa " + d.Aba);
            // o que veio do disco tambem entra no cache em memoria
            if (img != null && d.Chave != null) CachePreviaTag.Guardar(d.Chave, img);
            return img;
        }
        #endregion
        #region O slot e o circulo
        private Slot _Slot(Image img)
        {
            Slot s;
            if (_slots.TryGetValue(img, out s)) return s;
            s = new Slot { Img = img };
            Slot ss = s;
            // The handlers are kept in the slot so Encerrar can unsubscribe the exact same
            // delegates. The local ss gives each lambda its own slot.
            img.Unloaded += s.AoDescarregar = delegate { _AoDescarregar(ss); };
            img.Loaded += s.AoCarregar = delegate { _AoCarregar(ss); };
            img.IsVisibleChanged += s.AoMudarVisivel = delegate(object o, DependencyPropertyChangedEventArgs e)
            {
                // Only the change to visible matters. Becoming hidden does nothing, and _Escolher
                // skips jobs whose slots are not visible.
                if (e.NewValue is bool && (bool)e.NewValue) _AoAparecer(ss);   // a aba apareceu: agora o slot esta visivel
            };
            _slots[img] = s;
            return s;
        }

        /// <summary>A aba saiu da tela: o pedido pendente cai AGORA e o circulo some; uma etapa em voo segue
        /// ate o fim e nao aplica nada neste slot. O ultimo pedido volta ao slot com o Loaded.</summary>
        private void _AoDescarregar(Slot s)
        {
            try
            {
                if (_encerrado) return;
                // Unloaded can fire while the image is still attached to a presentation source. In
                // that case the event is ignored and the request is kept.
                if (PresentationSource.FromVisual(s.Img) != null) return;   // a imagem ainda esta montada
                Pedido p = s.Pendente;
                if (p == null || !_Vivo(p)) return;
                // The generation rises so the running job cannot apply to this slot. Ultimo is
                // kept, and _AoCarregar sends it again.
                s.Geracao++;                                // CANCELA o em voo
                s.Pendente = null;
                s.CanceladoPorUnloaded = true;              // o Loaded seguinte reenvia o ultimo pedido
                if (s.Indicador != null) s.Indicador.Esconder();
                _Diario("previa " + p.Dados.Aba + ": #" + p.Numero + " CANCELADA (o slot saiu da tela - Unloaded) (" + p.Dados.Rotulo + ")");
                // Cancelling can leave the job in hand without live subscribers, so a tick is
                // scheduled to let _Escolher discard it or pick another job.
                _Agendar();
            }
            catch { }
        }

        private void _AoCarregar(Slot s)
        {
            try
            {
                // Only a slot cancelled by Unloaded asks again. A normal Loaded, or a slot whose
                // last request was cancelled on purpose, does nothing.
                if (_encerrado || !s.CanceladoPorUnloaded || s.Ultimo == null) return;
                if (PresentationSource.FromVisual(s.Img) == null) return;
                s.CanceladoPorUnloaded = false;
                Pedido p = s.Ultimo;
                _Diario("previa " + p.Dados.Aba + ": o slot voltou a tela (Loaded) - #" + p.Numero + " pedido de novo");
                // This goes through Pedir, so the repeated request gets a new number and
                // generation and checks the layers again before going to the Revit.
                Pedir(s.Img, p.Dados, p.Aplicar);
            }
            catch { }
        }

        private void _AoAparecer(Slot s)
        {
            if (_encerrado) return;
            Pedido p = s.Pendente;
            // Only a pending request still valid for this slot schedules a tick.
            if (p != null && _Vivo(p)) _Agendar();          // um tick so: a decisao vive no _Escolher
        }

        /// <summary>O circulo de "carregando" do slot - mostrado DEPOIS da busca nas camadas para nao piscar
        /// quando a imagem responde na hora. Na primeira vez o motor envolve a imagem numa grade para o circulo;
        /// o circulo roda em thread propria se o fio estiver pronto, senao na arvore.</summary>
        private string _MostrarCirculo(Slot s)
        {
            // A slot that once failed to be wrapped (SemLugar) is never tried again. It keeps
            // getting previews without a spinner.
            if (s.Indicador == null && !s.SemLugar)
            {
                string porque;
                // Envolver places the image inside a grid. This happens only on the slot's first
                // spinner, and the result is kept in Indicador.
                System.Windows.Controls.Grid jovem = IndicadorPrevia.Envolver(s.Img, out porque);
                if (jovem == null) { s.SemLugar = true; _Diario("previa: sem lugar para o circulo (" + porque + ") - a previa vem assim mesmo"); }
                else s.Indicador = new IndicadorPrevia(jovem, _FioOuNulo());
            }
            if (s.Indicador == null) return "(sem lugar)";
            s.Indicador.Mostrar();
            return s.Indicador.Modo;
        }
        #endregion
        #region O fio do circulo
        private FioDoCirculo _FioOuNulo()
        {
            // Once creating the thread has failed, every later spinner uses the visual tree for
            // the rest of this motor's life. That spinner stops while the Revit blocks the window
            // thread.
            if (_fioFalhou) return null;
            if (_fio != null && _fio.Vivo) return _fio;
            Stopwatch r = Stopwatch.StartNew();
            string por = null;
            // Criar waits up to TETO_FIO_MS (1000 ms) for the spinner thread. After that it
            // reports the reason in por and returns null.
            _fio = _semHostVisualTeste ? null : FioDoCirculo.Criar(TETO_FIO_MS, _Diario, out por);
            if (_semHostVisualTeste) por = "ponto de teste _semHostVisualTeste";
            if (_fio == null)
            {
                _fioFalhou = true;
                _Diario("previa: circulo por HostVisual FALHOU (" + por + ") -> circulo comum na arvore (PARA durante o bloqueio)");
                return null;
            }
            _Diario("previa: circulo por HostVisual - thread propria do circulo pronta em " + r.ElapsedMilliseconds + " ms");
            return _fio;
        }

        /// <summary>Os circulos em fio visiveis ja estao prontos e ja passaram quadros suficientes desde entao.
        /// Um circulo em fio que falhou cai para o circulo comum na arvore.</summary>
        private bool _CirculosProntos()
        {
            bool ok = true;
            foreach (Slot s in _slots.Values)
            {
                IndicadorPrevia ind = s.Indicador;
                // Only visible spinners running on the thread can hold up the Revit call. Tree
                // spinners and hidden ones do not count.
                if (ind == null || !ind.Visivel || !ind.NoFio) continue;
                if (ind.FalhaNoFio != null)
                {
                    _Diario("previa: circulo por HostVisual FALHOU no slot (" + ind.FalhaNoFio + ") -> circulo comum na arvore (PARA durante o bloqueio)");
                    // A spinner that failed on the thread falls back to the tree and stops
                    // counting, so one failure cannot hold the wait until the time limit.
                    ind.CairParaArvore();
                }
                else if (!ind.Pronto || ind.QuadrosDesdePronto < 2) ok = false;
            }
            return ok;
        }

        /// <summary>Chamado a cada quadro renderizado: todo circulo em fio pronto conta mais um quadro.</summary>
        private void _ContarQuadro()
        {
            foreach (Slot s in _slots.Values)
            {
                IndicadorPrevia ind = s.Indicador;
                // Only thread spinners already ready count frames, so QuadrosDesdePronto measures
                // frames since becoming ready.
                if (ind != null && ind.NoFio && ind.Pronto) ind.QuadrosDesdePronto++;
            }
        }

        private void _Agendar()
        {
            // At most one tick is pending at a time. Extra calls while one is scheduled are
            // absorbed, and the flag is cleared when the tick runs or when scheduling fails.
            if (_encerrado || _tickAgendado) return;
            _tickAgendado = true;
            _CederQuadro(delegate
            {
                if (_encerrado) { _tickAgendado = false; return; }
                // Background priority lets input and rendering go first, so the blocking API work
                // starts only after the frame given up above.
                try { _disp.BeginInvoke(DispatcherPriority.Background, (Action)_TickSeguro); }
                catch { _tickAgendado = false; }
            });
        }

        /// <summary>CEDE QUADRO: deixa a janela renderizar (e os circulos prontos ganharem os seus quadros)
        /// ANTES do bloqueio comecar. O teto garante que a previa NUNCA trava: se o aguardo do circulo
        /// estourar, segue assim mesmo.</summary>
        private void _CederQuadro(Action depois)
        {
            Stopwatch rel = Stopwatch.StartNew();
            bool feito = false;
            int quadros = 0;
            // MinValue marks "no frame seen yet", so the first Rendering event always counts.
            TimeSpan ultimoQuadro = TimeSpan.MinValue;      // Rendering pode disparar mais de uma vez por quadro: so RenderingTime novo conta
            EventHandler aoQuadro = null;
            DispatcherTimer rede = null;
            Action tentar = delegate
            {
                if (feito) return;
                bool prontos = _CirculosProntos();
                bool teto = rel.ElapsedMilliseconds > TETO_CIRCULO_PRONTO_MS;
                // The step goes ahead after at least one frame with every spinner ready, or after
                // 600 ms whatever the state. For example, a spinner never ready still releases the
                // step at about 600 ms.
                if (!((quadros >= QUADROS_ANTES_DE_BLOQUEAR && prontos) || teto)) return;
                feito = true;
                try { System.Windows.Media.CompositionTarget.Rendering -= aoQuadro; } catch { }
                // rede can be null if creating the timer threw. The try keeps the cleanup going.
                try { rede.Stop(); } catch { }
                if (!prontos) _Diario("previa: o circulo nao ficou pronto em " + rel.ElapsedMilliseconds + " ms - a etapa segue assim mesmo");
                depois();
            };
            aoQuadro = delegate(object s, EventArgs e)
            {
                RenderingEventArgs re = e as RenderingEventArgs;
                if (re != null)
                {
                    if (re.RenderingTime == ultimoQuadro) return;               // MESMO quadro: nao conta em dobro
                    ultimoQuadro = re.RenderingTime;
                }
                quadros++;
                _ContarQuadro();
                tentar();
            };
            try
            {
                rede = new DispatcherTimer(DispatcherPriority.Background, _disp) { Interval = TimeSpan.FromMilliseconds(100) };
                // When Rendering has not fired for 300 ms, for example with the window minimized,
                // one frame is assumed, so spinner readiness alone can release the step.
                rede.Tick += delegate { if (rel.ElapsedMilliseconds > 300) quadros = Math.Max(quadros, 1); tentar(); };
                rede.Start();
                System.Windows.Media.CompositionTarget.Rendering += aoQuadro;
            }
            catch (Exception ex) { _Diario("previa: ceder quadro falhou (" + ex.Message + ") - segue"); if (!feito) { feito = true; depois(); } }
        }

        private void _Retentar(string motivo)
        {
            // Clearing the flag here lets the timer's _Agendar schedule again. A repeated reason
            // is logged only once, until the wait changes or ends.
            _tickAgendado = false;
            if (motivo != _ultimaEspera) { _ultimaEspera = motivo; _Diario("previa: esperando para chamar o Revit - " + motivo); }
            if (_retentar == null)
            {
                _retentar = new DispatcherTimer(DispatcherPriority.Background, _disp) { Interval = TimeSpan.FromMilliseconds(RETENTAR_MS) };
                _retentar.Tick += delegate { _retentar.Stop(); _Agendar(); };
            }
            // Stop before Start restarts the 150 ms interval, so several retries in a row give one
            // tick, not a burst.
            _retentar.Stop(); _retentar.Start();
        }
        #endregion
        #region Tick seguro - o motor e a unica coisa que chama o Revit aqui (a thread da janela)
        /// <summary>Protecao de tick: tick que lanca JAMAIS derruba a aplicacao.</summary>
        private void _TickSeguro()
        {
            try { _Tick(); }
            catch (Exception ex)
            {
                // Both flags are reset because an exception thrown inside an API step can skip the
                // code that would clear them. Left set, they would stall every later tick.
                _tickAgendado = false; _naApi = false;
                _Diario("previa: motor lancou: " + ex.GetType().Name + ": " + ex.Message + " -> os pendentes viram erro no retangulo");
                _FalharTudo("motor: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>Ultimo recurso de protecao de tick: o que estava na mao (ou na fila) vira erro visivel em
        /// vez de o retangulo ficar circulando em silencio.</summary>
        private void _FalharTudo(string erro)
        {
            try
            {
                // A copy is taken because _Falhou removes the job from _fila while this list is
                // walked.
                List<Trabalho> restos = new List<Trabalho>(_fila);
                if (_naMao != null) restos.Add(_naMao);
                foreach (Trabalho t in restos) _Falhou(t, "motor", erro);
                _fila.Clear(); _naMao = null;
            }
            catch { }
        }

        private void _Tick()
        {
            _tickAgendado = false;
            if (_encerrado) return;
            if (_quebrarNoTickTeste) throw new InvalidOperationException("ponto de teste _quebrarNoTickTeste");
            // The Revit can pump window messages during a call. A tick that arrives then must not
            // call the API again, so it only waits and tries later.
            if (_naApi) { _Retentar("outra chamada do motor ao Revit em curso (a API bombeou mensagens)"); return; }
            if (PreviaTagNoTuboAction.EmVoo > 0) { _Retentar("uma previa no tubo (Tag de Tubo) esta no Revit"); return; }
            string porque = null;
            try { porque = _esperarPor != null ? _esperarPor() : null; } catch { }
            if (porque != null) { _Retentar(porque); return; }      // a dona esta no Revit
            Trabalho t = _Escolher();
            if (t == null) { _ultimaEspera = null; return; }
            bool emTransacao = false;
            // The open-transaction check runs only for requests tied to a Revit document. If it
            // throws, the check is treated as "not in a transaction".
            try { emTransacao = t.Dados.TemRevit && _EmTransacaoRevit(t.Dados); } catch { }
            if (emTransacao) { _Retentar("o projeto esta com uma transacao aberta"); return; }
            _ultimaEspera = null;
            // Fase 1 goes to E1, which opens the document. Any other phase here is the job in
            // hand, which is ready for E2.
            if (t.Fase == 1) _E1(t);
            else _E2(t);
        }

        /// <summary>Quem vai a vez: o trabalho da mao (E2) se ainda tem pedido vivo e visivel - senao o mais antigo
        /// da fila com slot visivel. Trabalho cujos pedidos ficaram todos velhos e descartado.</summary>
        private Trabalho _Escolher()
        {
            if (_naMao != null)
            {
                // The job in hand is pruned first. With no live subscribers it is dropped, but the
                // family document stays open so the next job of the same family reuses it.
                if (_Podar(_naMao, "antes do E2") == 0)
                {
                    _porChave.Remove(_naMao.ChaveFila);
                    _Diario("previa: trabalho (" + _naMao.Dados.Rotulo + ") DESCARTADO antes do E2 - so pedido velho; o documento da familia fica aberto");
                    _naMao = null;
                }
                else if (_AlgumVisivel(_naMao)) return _naMao;
                else
                {
                    if (!_naMao.AvisouEspera) { _naMao.AvisouEspera = true; _Diario("previa: trabalho (" + _naMao.Dados.Rotulo + ") espera o slot aparecer (antes do E2) - volta a fila"); }
                    // A job in hand whose slots are all hidden returns to the front of the queue
                    // at Fase 1. Its E1 then finds the document still open and costs nothing.
                    _naMao.Fase = 1; _fila.Insert(0, _naMao); _naMao = null;
                }
            }
            for (int i = 0; i < _fila.Count; i++)
            {
                Trabalho t = _fila[i];
                if (_Podar(t, "antes do E1") == 0)
                {
                    // Dead jobs are removed while walking the list, and i-- keeps the index on the
                    // next entry.
                    _fila.RemoveAt(i--);
                    _porChave.Remove(t.ChaveFila);
                    continue;
                }
                // While a job is in hand, the queue is only pruned and none of it is chosen.
                if (_naMao == null)
                {
                    if (_AlgumVisivel(t)) return t;
                    // Jobs whose slots are all hidden stay queued with no Revit call. The warning
                    // is logged once per job.
                    if (!t.AvisouEspera) { t.AvisouEspera = true; _Diario("previa: trabalho (" + t.Dados.Rotulo + ") espera o slot aparecer - 0 chamadas ao Revit ate la"); }
                }
            }
            return null;
        }

        /// <summary>Tira os assinantes cujo slot ja recebeu um pedido mais novo: gerar PNG so para slot que vai
        /// DESCARTAR a imagem e trabalho morto.</summary>
        private int _Podar(Trabalho t, string onde)
        {
            for (int i = 0; i < t.Assinantes.Count; i++)
            {
                Pedido p = t.Assinantes[i];
                if (!_Vivo(p))
                {
                    t.Assinantes.RemoveAt(i--);
                    _Diario("previa " + p.Dados.Aba + ": #" + p.Numero + " DESCARTADA " + onde + " (pedido mais novo no slot) (" + p.Dados.Rotulo + ")");
                }
            }
            // The count left after pruning. Zero means no slot still wants this job.
            return t.Assinantes.Count;
        }

        private static bool _AlgumVisivel(Trabalho t)
        {
            foreach (Pedido p in t.Assinantes) if (p.Slot.Img.IsVisible) return true;
            return false;
        }
        #endregion
        #region As etapas E1 a E4

        /// <summary>E1: abre a familia - e DECIDE se o documento que ja esta aberto serve. Serve quando e da
        /// MESMA familia do pedido: segue direto ao E2 sem EditFamily. Muda de familia: fecha o anterior e abre
        /// o novo, cedendo um quadro antes do E2.</summary>
        private void _E1(Trabalho t)
        {
            // The job leaves the queue before anything else, so a failure or early return never
            // leaves it queued twice.
            _fila.Remove(t);
            if (_DocServe(t.Dados))
            {
                // Reuse skips the frame-giving step and goes straight to E2 inside the same tick.
                t.MsE1 = 0; t.DocReaproveitado = true; t.Fase = 2;
                _naMao = t;
                _Diario("previa: E1 (" + t.Dados.Rotulo + ") - documento da familia JA aberto no motor: 0 EditFamily");
                _E2(t);
                return;
            }
            // Closing first means at most one family document is open per motor.
            _FecharDocumento("outra familia: " + t.Dados.Rotulo);
            Stopwatch r = Stopwatch.StartNew();
            string erroAbrir = null;
            bool abriu = false;
            // _naApi covers only the open call itself, and finally clears it even if the call
            // throws.
            _naApi = true;
            try { abriu = _Abrir(t.Dados, out erroAbrir); }
            catch (Exception ex) { erroAbrir = ex.GetType().Name + ": " + ex.Message; }
            finally { _naApi = false; }
            t.MsE1 = r.ElapsedMilliseconds;
            // The opened family is recorded before the close-on-return check, so _FecharDocumento
            // below knows what to close and log.
            if (abriu) { _familiaAberta = t.Dados.Familia; _rotuloAberto = t.Dados.Rotulo; }
            if (_encerrado || _fecharAoVoltar)                  // a janela fechou ou pediram para fechar durante o EditFamily
            {
                _fecharAoVoltar = false;
                _FecharDocumento(_encerrado ? "a janela fechou durante o E1" : "SoltarDocumentos durante o E1");
                // If the motor was closed, the job is not reported as failed, because its slots
                // have been released.
                if (_encerrado) return;
                abriu = false; erroAbrir = erroAbrir ?? "o documento foi solto durante o E1";
            }
            // A failed E1 still schedules a tick, so the rest of the queue keeps moving.
            if (!abriu) { _Falhou(t, "E1", erroAbrir ?? "a familia nao abriu"); _Agendar(); return; }
            t.Fase = 2; _naMao = t;
            _Diario("previa: E1 (" + t.Dados.Rotulo + ") EditFamily " + t.MsE1 + " ms - cede um quadro antes do E2");
            // The job stays in hand at Fase 2. The next tick reaches E2 only after another frame
            // has been given up.
            _Agendar();                                         // o quadro entre o EditFamily e o E2
        }

        /// <summary>E2: vista provisoria + ExportImage. A foto antiga do slot fica na tela ate a chegada do PNG.
        /// Se o documento nao esta mais aberto, o trabalho volta ao E1.</summary>
        private void _E2(Trabalho t)
        {
            // Slots may have asked for something newer between E1 and E2. If no one is left, the
            // export is skipped and the document stays open.
            if (_Podar(t, "antes do E2") == 0)
            {
                _naMao = null;
                _porChave.Remove(t.ChaveFila);
                _Diario("previa: trabalho (" + t.Dados.Rotulo + ") DESCARTADO antes do E2 - so pedido velho; o documento da familia fica aberto");
                _Agendar();
                return;
            }
            // The document may have been closed by SoltarDocumentos or may no longer be valid. The
            // job goes back to the front at Fase 1 rather than failing.
            if (!_DocServe(t.Dados))
            {
                _naMao = null; t.Fase = 1; _fila.Insert(0, t);
                _Diario("previa: E2 (" + t.Dados.Rotulo + ") - o documento da familia nao esta mais aberto: volta ao E1");
                _Agendar();
                return;
            }
            Stopwatch r = Stopwatch.StartNew();
            string[] arquivos = null;
            string erro = null;
            _naApi = true;
            try { arquivos = _Exportar(t.Dados); }
            catch (Exception ex) { erro = ex.GetType().Name + ": " + ex.Message; }
            finally { _naApi = false; }
            t.MsE2 = r.ElapsedMilliseconds;
            _naMao = null;
            // A close asked for during the export is carried out now, after _naApi has been
            // cleared.
            if (_fecharAoVoltar) { _fecharAoVoltar = false; _FecharDocumento("pedido durante o E2"); }   // pediram o fechamento no meio do ato: faz agora
            // After the motor is closed, an export with files still goes on to E3 so the image
            // reaches memory and disk. Without files, it stops quietly.
            if (_encerrado) { _FecharDocumento("a janela fechou durante o E2"); if (arquivos == null || arquivos.Length == 0) return; }   // com o PNG na mao, segue ate o fim e guarda na memoria
            if (erro == null && (arquivos == null || arquivos.Length == 0)) erro = "o ExportImage nao gerou arquivo";
            if (erro != null) { _Falhou(t, "E2", erro); _Agendar(); return; }
            t.Fase = 3;
            _Diario("previa: E2 (" + t.Dados.Rotulo + ") transacao + ExportImage " + t.MsE2 + " ms -> E3 fora da thread da janela");
            // E3 only starts a task and returns at once. The following _Agendar lets the next job
            // start while the PNG is processed.
            _E3(t, arquivos);
            _Agendar();
        }

        /// <summary>E3: o PNG -&gt; Bitmap, fora da thread da janela. O resultado volta pela thread da janela
        /// (E4); se a janela ja encerrou, a imagem vai so para a memoria e para o disco.</summary>
        private void _E3(Trabalho t, string[] arquivos)
        {
            // The dispatcher and the test delay are copied to locals before the task starts, so
            // the background code does not read this motor's fields for them.
            Dispatcher disp = _disp;
            int atraso = _atrasoE3Teste;
            Task.Run(delegate
            {
                Stopwatch r = Stopwatch.StartNew();
                BitmapImage img = null;
                byte[] png = null;
                string resumo = null, erro = null;
                try
                {
                    if (atraso > 0) System.Threading.Thread.Sleep(atraso);      // teste: prova que o E3 nao prende a thread da interface
                    GerarPreviewAction.PreviaProcessada processado = GerarPreviewAction.ProcessarPng(arquivos);
                    if (processado != null) { img = processado.Imagem; png = processado.Png; resumo = processado.Resumo(); }
                }
                catch (Exception ex) { erro = ex.GetType().Name + ": " + ex.Message; }
                // These times are written on the worker thread and read again in E4 on the window
                // thread, after BeginInvoke.
                t.MsE3 = r.ElapsedMilliseconds;
                bool morto;
                // If reading the dispatcher throws, it is treated as closed, and the image still
                // goes to memory and disk.
                try { morto = disp.HasShutdownStarted; } catch { morto = true; }
                if (morto)
                {
                    // a janela encerrou: a imagem segue para a memoria e nada toca a thread da interface
                    try { if (img != null && t.Dados.Chave != null) CachePreviaTag.Guardar(t.Dados.Chave, img); }
                    catch { }
                    _Diario("previa: E3 (" + t.Dados.Rotulo + ") " + t.MsE3 + " ms - dispatcher da janela ENCERRADO: guardada na memoria, sem tela");
                    _GravarNoDisco(t, img, png);
                    return;
                }
                // On success, the memory cache is filled later in E4 on the window thread.
                try { disp.BeginInvoke(DispatcherPriority.Background, (Action)delegate { _E4Seguro(t, img, resumo, erro); }); }
                catch
                {
                    // o dispatcher recusou: a imagem segue para a memoria
                    try { if (img != null && t.Dados.Chave != null) CachePreviaTag.Guardar(t.Dados.Chave, img); }
                    catch { }
                }
                // The disk write happens on the worker thread on both paths, whether or not the
                // window thread accepted E4.
                _GravarNoDisco(t, img, png);
            });
        }

        /// <summary>Grava o PNG no disco, na chave de disco do pedido. Erro engolido: a previa ja foi para a tela.</summary>
        private static void _GravarNoDisco(Trabalho t, BitmapImage img, byte[] png)
        {
            try
            {
                // Only a successful image with its PNG bytes and a disk key is written. A failed
                // E3 leaves the disk as it was.
                if (img == null || png == null || t == null || t.Dados == null || t.Dados.Disco == null) return;
                CachePreviaDisco.GravarAqui(t.Dados.Disco, png, "previa " + t.Dados.Aba + " E3");
            }
            catch { }
        }

        /// <summary>Protecao do E4: se lancar, os pedidos vivos ainda pendentes viram erro no retangulo.</summary>
        private void _E4Seguro(Trabalho t, BitmapImage img, string resumo, string erro)
        {
            try { _E4(t, img, resumo, erro); }
            catch (Exception ex)
            {
                _Diario("previa: E4 lancou: " + ex.GetType().Name + ": " + ex.Message + " -> erro no retangulo");
                // Only requests still valid and still pending in their slot are shown as errors.
                // Slots already served or cancelled are left alone.
                try { if (!_encerrado) foreach (Pedido p in t.Assinantes) if (_Vivo(p) && p.Slot.Pendente == p) _ErroNoSlot(p, "E4", ex.Message); } catch { }
            }
        }

        private void _E4(Trabalho t, BitmapImage img, string resumo, string erro)
        {
            t.Fase = 4;
            Trabalho cabeca;
            // The key may already point to a newer job that replaced this one after it ended. Only
            // this job's own entry is removed.
            if (_porChave.TryGetValue(t.ChaveFila, out cabeca) && cabeca == t) _porChave.Remove(t.ChaveFila);
            // The image is cached even when no subscriber is left, so the work is not lost.
            if (img != null && t.Dados.Chave != null) CachePreviaTag.Guardar(t.Dados.Chave, img);   // memoria: a proxima igual nem pede
            string custo = "E1 " + (t.DocReaproveitado ? "0 (doc aberto)" : t.MsE1.ToString()) + " / E2 " + t.MsE2 + " / E3 " + t.MsE3 + " ms";
            _Diario("previa: E3 (" + t.Dados.Rotulo + ") " + t.MsE3 + " ms fora da thread da janela"
                + (img != null ? " | " + resumo + " | " + CachePreviaTag.Resumo() : " - FALHOU: " + (erro ?? "sem imagem")));
            // The close is checked after caching, so a closed window still keeps the generated
            // image.
            if (_encerrado || _disp.HasShutdownStarted)      // o E3 acabou depois de a janela ir embora
            {
                _Diario("previa: janela fechada antes do E4 (" + t.Dados.Rotulo + ") - " + (img != null ? "guardada na memoria" : "sem imagem") + ", nada vai para a tela");
                return;
            }
            foreach (Pedido p in t.Assinantes)
            {
                // A request made out of date after E2 is skipped here, but its image was still
                // cached above.
                if (!_Vivo(p)) { _Diario("previa " + p.Dados.Aba + ": #" + p.Numero + " DESCARTADA da tela (pedido mais novo no slot) - gerada e guardada (" + custo + ")"); continue; }
                if (img == null) _ErroNoSlot(p, "E3", erro ?? "sem imagem");
                else _Aplicar(p, img, "gerada (" + custo + ") | na tela em " + p.Rel.ElapsedMilliseconds + " ms desde o pedido");
            }
        }
        #endregion
        #region Aplicar - o fim de qualquer caminho (imagem ou erro)
        private void _Aplicar(Pedido p, ImageSource img, string comoVeio)
        {
            Slot s = p.Slot;
            // Pendente is cleared only when it is this same request, so a newer request of the
            // slot is never cleared by an older answer.
            if (s.Pendente == p) s.Pendente = null;
            if (s.Indicador != null) { s.Indicador.Esconder(); s.Indicador.EsconderErro(); }
            // An exception from the caller's callback is logged, so the spinner is still hidden
            // and the log still written.
            try { p.Aplicar(img); }
            catch (Exception ex) { _Diario("previa " + p.Dados.Aba + ": #" + p.Numero + " aplicar lancou: " + ex.GetType().Name + ": " + ex.Message); }
            _Diario("previa " + p.Dados.Aba + ": #" + p.Numero + " " + comoVeio + " (" + p.Dados.Rotulo + ")");
        }

        /// <summary>Erro VISIVEL no slot: o indicador mostra o aviso "Prévia indisponível".</summary>
        private void _ErroNoSlot(Pedido p, string etapa, string erro)
        {
            Slot s = p.Slot;
            if (s.Pendente == p) s.Pendente = null;
            if (s.Indicador != null) s.Indicador.MostrarErro();
            _Diario("previa " + p.Dados.Aba + ": #" + p.Numero + " ERRO no retangulo ('Prévia indisponível') - " + etapa + ": " + erro + " (" + p.Dados.Rotulo + ")");
        }

        private void _Falhou(Trabalho t, string etapa, string erro)
        {
            // The job is taken out of every place it could be (queue, hand, key) and marked Fase
            // 4, so no later tick sees it again.
            _fila.Remove(t);
            if (_naMao == t) _naMao = null;
            _porChave.Remove(t.ChaveFila);
            t.Fase = 4;
            int mostrados = 0;
            foreach (Pedido p in t.Assinantes) if (_Vivo(p)) { mostrados++; _ErroNoSlot(p, etapa, erro); }
            if (mostrados == 0) _Diario("previa: trabalho (" + t.Dados.Rotulo + ") falhou no " + etapa + " (" + erro + ") - nenhum pedido vivo para mostrar");
        }
        #endregion
        #region O documento da FAMILIA aberto pelo motor: ciclo de vida
        /// <summary>O documento aberto serve quando e da MESMA familia do pedido e ainda e valido.</summary>
        private bool _DocServe(PedidoPrevia d)
        {
            // Family names are compared with Ordinal, so names differing only in case count as
            // different families.
            if (_familiaAberta == null || !string.Equals(_familiaAberta, d.Familia, StringComparison.Ordinal)) return false;
            // In test mode, validity depends only on the test document existing.
            if (_abrirTeste != null) return _docTeste != null;
            return _temDocRevit && _DocRevitValido();
        }

        private bool _Abrir(PedidoPrevia d, out string erro)
        {
            erro = null;
            if (_abrirTeste != null)
            {
                _docTeste = _abrirTeste(d.Rotulo);
                if (_docTeste == null) { erro = "a familia nao abriu (ponto de teste)"; return false; }
                return true;
            }
            if (!d.TemRevit) { erro = "pedido sem documento"; return false; }
            return _AbrirRevit(d, out erro);
        }

        /// <summary>Gera os PNGs provisorios.</summary>
        private string[] _Exportar(PedidoPrevia d)
        {
            if (_exportarTeste != null) return _exportarTeste(d.Rotulo, _docTeste);
            return _ExportarRevit(d);
        }

        private void _FecharDocumento(string motivo)
        {
            // Closing during an API call would pull the document out from under the Revit. The
            // close is only recorded, and E1 or E2 carries it out after the call returns.
            if (_naApi) { _fecharAoVoltar = true; return; }             // pedido agendado: fecha assim que a API soltar a mao
            // The job in hand depended on the closed document, so it goes back to the front of the
            // queue to reopen it. After the motor is closed, it is simply dropped.
            if (_naMao != null) { _naMao.Fase = 1; if (!_encerrado) _fila.Insert(0, _naMao); _naMao = null; }   // a etapa em voo volta a fila e sera refeita desde o E1
            // With nothing open, only the recorded family is cleared, and nothing is logged.
            if (_docTeste == null && !_temDocRevit) { _familiaAberta = null; return; }
            try
            {
                if (_docTeste != null) { if (_fecharTeste != null) _fecharTeste(_docTeste); }
                else _FecharDocRevit();
            }
            catch (Exception ex) { _Diario("previa: fechar o documento da familia falhou: " + ex.GetType().Name + ": " + ex.Message); }
            _Diario("previa: documento da familia (" + (_rotuloAberto ?? "?") + ") FECHADO - " + motivo);
            _docTeste = null;
            // The Revit references are cleared even if Close threw, so _DocServe will not reuse a
            // document in an unknown state.
            if (_temDocRevit) { try { _SoltarDocRevit(); } catch { } }
            _familiaAberta = null; _rotuloAberto = null;
        }
        #endregion
        #region A ponte com o Revit (um MethodImpl(NoInlining) em cada metodo que encosta no Revit)

        /// <summary>O projeto do pedido esta em edicao (transacao aberta).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool _EmTransacaoRevit(PedidoPrevia d)
        {
            // An open transaction on the project is detected through IsModifiable. A request
            // without Doc never counts as in a transaction.
            return d.Doc != null && d.Doc.IsModifiable;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool _DocRevitValido()
        {
            try
            {
                // A document or view that has been closed or deleted reports IsValidObject false.
                // Both must still be valid for reuse.
                return _docFam != null && _docFam.IsValidObject && _vistaFam != null && _vistaFam.IsValidObject;
            }
            catch { return false; }
        }

        /// <summary>Abre a familia do tipo pedido via GerarPreviewAction.AbrirFamilia.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool _AbrirRevit(PedidoPrevia d, out string erro)
        {
            erro = null;
            if (d.Doc == null || d.SimboloId == null) { erro = "pedido sem documento"; return false; }
            FamilySymbol simbolo = d.Doc.GetElement(d.SimboloId) as FamilySymbol;
            if (simbolo == null || simbolo.Family == null) { erro = "o tipo nao existe mais no projeto"; return false; }
            Document docFam = null;
            View vista = null;
            // AbrirFamilia fills the document and view by ref. They are stored in the fields only
            // when it succeeds.
            if (!GerarPreviewAction.AbrirFamilia(d.Doc, simbolo, ref docFam, ref vista))
            {
                erro = "EditFamily sem documento ou sem vista imprimivel";
                return false;
            }
            _docFam = docFam;
            _vistaFam = vista;
            _temDocRevit = true;
            return true;
        }

        /// <summary>Exporta os PNGs do tipo pedido a partir do documento da familia aberto.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string[] _ExportarRevit(PedidoPrevia d)
        {
            // The type is looked up again at export time because it may have been deleted from the
            // project since E1.
            FamilySymbol simbolo = d.Doc.GetElement(d.SimboloId) as FamilySymbol;
            if (simbolo == null) throw new InvalidOperationException("o tipo nao existe mais no projeto");
            return GerarPreviewAction.ExportarPng(_docFam, _vistaFam, simbolo, d.OcultarPlanos, d.SoOQueOTipoMostra);
        }

        /// <summary>Fecha o documento da familia sem salvar.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void _FecharDocRevit()
        {
            // Close(false) discards every change made by the temporary views and transactions.
            if (_docFam != null && _docFam.IsValidObject) _docFam.Close(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void _SoltarDocRevit()
        {
            _docFam = null; _vistaFam = null; _temDocRevit = false;
        }
        #endregion
        #region Encerrar: a janela morreu

        /// <summary>A janela morreu: o motor morre junto. Os pedidos pendentes sao cancelados, os circulos
        /// removidos, a fila esvaziada e o documento da familia fechado.</summary>
        internal void Encerrar(string motivo)
        {
            if (_encerrado) return;
            int avulsos = 0;
            // Live pending requests are counted before _encerrado is set and the generations
            // raised, so the log reports how many were really cancelled.
            try { foreach (Slot s in _slots.Values) if (s.Pendente != null && s.Pendente.Geracao == s.Geracao) avulsos++; } catch { }
            // _encerrado is set before any cleanup, so handlers, ticks and E4 that run during or
            // after cleanup all stop at their first check.
            _encerrado = true;
            lock (_travaVivos) { _vivos.Remove(this); }
            try
            {
                _Diario("previa: motor ENCERRADO (" + motivo + ") - " + avulsos + " pedido(s) pendente(s) cancelado(s), "
                    + (_fila.Count + (_naMao != null ? 1 : 0)) + " trabalho(s) na fila");
                if (_retentar != null) _retentar.Stop();
                foreach (Slot s in _slots.Values)
                {
                    try
                    {
                        // The exact delegates kept in the slot are unsubscribed, so the Image no
                        // longer refers to this motor.
                        s.Img.Unloaded -= s.AoDescarregar; s.Img.Loaded -= s.AoCarregar;
                        s.Img.IsVisibleChanged -= s.AoMudarVisivel;
                        s.Geracao++; s.Pendente = null;
                        if (s.Indicador != null) s.Indicador.Remover();
                    }
                    catch { }
                }
                _slots.Clear(); _fila.Clear();
                // _FecharDocumento is called after _encerrado is set, so a job in hand is not put
                // back in the queue. If an API call is running, the close is deferred to its
                // return.
                _FecharDocumento("motor encerrado: " + motivo);
                _naMao = null;
                if (_fio != null) { _fio.Encerrar(); _fio = null; }
            }
            catch (Exception ex) { _Diario("previa: Encerrar lancou (engolida): " + ex.Message); }
        }
        #endregion
        #region Helpers estaticos (PedirDoRevit / CancelarNaJanela / RepedirAoVoltar)
        /// <summary>Monta o pedido a partir do tipo no projeto e pede ao motor da janela atual. Devolve nulo
        /// sem motor, sem tipo ou quando a imagem nao veio na hora.</summary>
        /// <param name="aba">Quem pergunta (diagnostico).</param>
        internal static string PedirDoRevit(string aba, Image img, Document doc, ElementId simboloId, bool ocultarPlanos, Action<ImageSource> aplicar)
        {
            return PedirDoRevit(aba, img, doc, simboloId, ocultarPlanos, false, aplicar);
        }

        /// <summary>A sobrecarga com a opcao de mostrar so o que o tipo mostra.</summary>
        internal static string PedirDoRevit(string aba, Image img, Document doc, ElementId simboloId, bool ocultarPlanos, bool soOQueOTipoMostra, Action<ImageSource> aplicar)
        {
            if (img == null || aplicar == null) return null;
            try
            {
                PreviaMotor motor = _DaThread();
                if (motor == null)
                {
                    _Diario("previa " + aba + ": SEM motor da previa (pagina fora de uma janela das Preferencias) - previa nao gerada");
                    return null;
                }
                Func<string, object> fab = _pedidoTeste;                         // se um teste pediu: o pedido de teste
                // The test factory, when set, replaces the lookup of the type in the project. A
                // result that is not a PedidoPrevia becomes null and is treated as a missing type.
                PedidoPrevia dados = fab != null ? fab(aba) as PedidoPrevia : PedidoPrevia.DoRevit(doc, simboloId, ocultarPlanos, soOQueOTipoMostra, aba);
                if (dados == null)
                {
                    // The slot's old request is cancelled, so a missing type never leaves a
                    // spinner or an old pending request behind.
                    motor.Cancelar(img, "o tipo nao existe no projeto");
                    _Diario("previa " + aba + ": o tipo pedido nao existe no projeto - nada a gerar");
                    return null;
                }
                return motor.Pedir(img, dados, aplicar);
            }
            catch (Exception ex)
            {
                _Diario("previa " + aba + ": PedirDoRevit falhou: " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>Cancela o pedido do slot no motor da janela atual.</summary>
        internal static void CancelarNaJanela(Image img, string motivo)
        {
            try
            {
                PreviaMotor motor = _DaThread();
                if (motor != null && img != null) motor.Cancelar(img, motivo);
            }
            catch { }
        }

        /// <summary>Pagina reaproveitada com o retangulo vazio: no proximo Loaded, se ainda precisa, pede de novo.</summary>
        internal static void RepedirAoVoltar(string aba, Image img, Func<bool> precisa, Action pedir)
        {
            try
            {
                if (img == null || precisa == null || pedir == null) return;
                // If the image already has a source, no handler is added at all.
                if (img.Source != null) return;                      // ja ha imagem
                RoutedEventHandler aoCarregar = null;
                aoCarregar = delegate(object s, RoutedEventArgs e)
                {
                    // The handler removes itself first, so it fires at most once, even if precisa
                    // or pedir throws.
                    img.Loaded -= aoCarregar;
                    try
                    {
                        // Both checks are repeated at Loaded time, because the image may have been
                        // filled or no longer needed since the handler was added.
                        if (img.Source != null || !precisa()) return;
                        _Diario("previa " + aba + ": pagina reaproveitada com o retangulo vazio (o pedido morreu com a janela anterior) - pedido de novo");
                        pedir();
                    }
                    catch (Exception ex) { _Diario("previa " + aba + ": pedir de novo na pagina reaproveitada falhou: " + ex.GetType().Name + ": " + ex.Message); }
                };
                img.Loaded += aoCarregar;
            }
            catch { }
        }
        #endregion
        #region Diario
        /// <summary>O motor mais novo cuja janela roda na thread de quem chama, ou nulo.</summary>
        private static PreviaMotor _DaThread()
        {
            lock (_travaVivos)
            {
                for (int i = _vivos.Count - 1; i >= 0; i--) if (_vivos[i]._disp.CheckAccess()) return _vivos[i];
                return null;
            }
        }

        private static void _Diario(string msg)
        {
            // Logging never throws into the motor, because every path, including catch blocks and
            // the worker thread, writes to the log.
            try { DiagAba.Linha("   " + msg); } catch { }
        }
        #endregion
    }
}
