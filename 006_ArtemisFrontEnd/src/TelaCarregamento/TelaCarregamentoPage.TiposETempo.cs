/*
 * Drives the loading screen's time-based progress mode and the per-view percentage display, and
 * declares the enums, phrase pools and helper classes that the screen's views use. Public entry
 * points may be called from any thread. Each one captures the current UTC time, then marshals
 * through _DispatchUI onto the UI dispatcher, updates the batch estimate in _estTempo and, if
 * present, its continuous estimator, and finishes with _TickTempo. _TickTempo reads the estimate
 * and redraws the central bar, the stage line and the remaining-time subtitle. PlanejarPorTempo
 * must run first, because most later calls return early while _estTempo is null. ConcluirLoteTempo
 * saves the observed timings and stops the 400 ms refresh timer. The displayed fraction is kept as
 * raw 64-bit bits so other threads can read it through Interlocked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections.Concurrent;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using DrawingColor = System.Drawing.Color;
using Enc = System.Text.Encoding;
using WPoint = System.Windows.Point;

// NAMESPACE = caminho da pasta
namespace Artemis.FrontEnd.TelaCarregamento
{
    public partial class TelaCarregamentoPage
    {
        // ============================================================
        // CONTEXTO DA TELA (diferencia Publicação de Detalhamento — ambos no exportador)
        // ============================================================
        public enum ContextoTela
        {
            Padrao,       // legado (não usado pelo exportador)
            Exportacao,    // exportador de publicação
            Detalhamento   // exportador de peças de detalhamento
        }

        /// <summary>
        /// ComBase is an alias of Tempo with the same underlying value, so it compares equal to
        /// Tempo and gets the estimated "pct-tempo" style in _AplicarPctNaUI.
        /// </summary>
        public enum PctFonte { SemBase, Tempo, Real, ComBase = Tempo }

        /// <summary>
        /// _TickCentralPorItem counts Concluida and Falhou as closed views, and drives the bar only
        /// from a view in Processando.
        /// </summary>
        public enum VistaEstado { Pendente, Processando, Concluida, Falhou }

        private static readonly List<string> FRASES_INICIO = new List<string> {
            "Agora é comigo. Vai ali tomar um café que eu resolvo isso.",
            "Deixa comigo… isso aqui vai levar uns minutinhos.",
            "Hora de trabalhar de verdade. Pode relaxar aí.",
            "Processando… você não precisa fazer nada agora.",
            "Pode aproveitar esse tempinho — eu cuido do resto.",
            "Se quiser dar uma pausa, esse é o momento.",
            "Fica tranquilo, já estou cuidando disso.",
            "Vai lá respirar um pouco… eu seguro as pontas aqui.",
            "Sabe aquele café que você tá adiando? Boa hora.",
            "Se tiver um episódio pra terminar… eu espero 😄",
            "Relaxa… dessa vez quem trabalha sou eu.",
        };
        private static readonly List<string> FRASES_CURTAS = new List<string> {
            "Analisando conexões…",
            "Organizando a bagunça…",
            "Tentando entender o projeto… 😅",
            "Quase lá…",
            "Pensando…",
            "Calculando possibilidades…",
            "Otimizando o caos…",
            "Mapeando o modelo…",
            "Verificando sistemas…",
            "Conferindo cada detalhe…",
            "Processando geometria…",
            "Alinhando as ideias…",
        };
        private static readonly List<string> FRASES_LEVE_3MIN = new List<string> {
            "Ainda estou trabalhando…",
            "Isso aqui é maior do que parecia…",
            "Só mais um pouco…",
            "Processando mais do que o esperado…",
            "Tá indo… prometo.",
            "Isso aqui não veio fácil não…",
            "Confesso… isso aqui tá interessante 😅",
            "Tá mais complexo do que parecia, mas já já sai.",
            "Por isso que a memória RAM é tão cara 😅",
            "Você me botou pra trabalhar valendo mesmo 😅",
            "Nada que um pouco mais de processamento não resolva…",
        };
        private static readonly List<string> FRASES_FORTE_5MIN = new List<string> {
            "Ok… você realmente me deu trabalho dessa vez 😂",
            "Isso aqui não era simples mesmo, hein?",
            "Tô trabalhando sério aqui agora…",
            "Você caprichou nesse projeto 😅",
            "Desafio aceito… tô resolvendo.",
            "Quem fez esse projeto? Preciso conversar com essa pessoa 😄",
            "Isso aqui tá nível hard… mas eu dou conta.",
            "Agora ficou pessoal.",
            "Quase desistindo… mas não vou.",
            "Tá vendo? Por isso eu existo.",
        };
        /// <summary>
        /// Static fields are shared by every instance of the page, not owned by one screen.
        /// </summary>
        private static readonly Random _rand = new Random();
        /// <summary>
        /// These are the Win32 SetWindowPos insert-after handle values: 0 places the window at the
        /// top of the Z order and -2 removes the topmost flag.
        /// </summary>
        private static readonly IntPtr HWND_TOP = new IntPtr(0);
        private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
        private static readonly object _histLock = new object();
        /// <summary>
        /// Keys are compared ignoring case, so "Planta" and "planta" share one list of durations;
        /// access is meant to go through _histLock.
        /// </summary>
        private static readonly Dictionary<string, List<double>> _historicoDuracoes = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The path is under the user's roaming application data folder. It is internal and not
        /// readonly, so code in the same assembly can redirect it.
        /// </summary>
        internal static string CaminhoHistoricoTempos = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "tempos_progresso.cfg");

        /// <summary>
        /// Matches the Win32 EnumWindows callback signature, where returning true continues the
        /// enumeration.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
        private delegate bool _EnumCompacta(IntPtr h, IntPtr l);

        /// <summary>
        /// The four ints, in this order, match the layout of the Win32 RECT that native window
        /// calls fill in.
        /// </summary>
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        private sealed class AnelRipple
        {
            public Ellipse Anel;
            public ScaleTransform Escala;
            public double Atraso;
        }

        private sealed class ParteAnterior
        {
            /// <summary>
            /// Nenhuma is a named null, so comparing against it is the same as a null check.
            /// </summary>
            public static readonly ParteAnterior Nenhuma = null;
            public string[] Nomes;
            public double[] Tempos;
            public bool[] Falhou;
            public int Total;
            public double DecorridoSeg;
            public double BarraAntes;
            /// <summary>
            /// The count of finished views is the number of stored names, and is 0 when Nomes was
            /// never set.
            /// </summary>
            public int Feitas { get { return Nomes != null ? Nomes.Length : 0; } }
        }

        private class VistaItem
        {
            public string Marca;
            public FrameworkElement BtnPularUI;
            public FrameworkElement BtnFimUI;
            public FrameworkElement BtnCancelarUI;
            public string Nome;
            public VistaEstado Estado;
            public double TempoSeg;
            public double ProgressoPct;
            public Border ItemUI;
            public Border IconeUI;
            public Border NomeUI;
            public Border TempoDotUI;
            public DateTime InicioProc;
            public PctFonte Fonte;
            public bool TemPctReal;
            public string DicaTempo;
            public TextBlock TbPct;
            public Border BarFill;
            public bool Calculando;
            /// <summary>
            /// Stays -1 until the view is given a position in the list.
            /// </summary>
            public int Indice = -1;
        }

        private class SecaoLista
        {
            public int Indice;
            public StackPanel Icones;
            public StackPanel Nomes;
            public StackPanel TemposDots;
            public TextBlock LblMais;
            public RotateTransform Seta;
            public RowDefinition LinhaDasVistas;
            public string Um;
            public string Varios;
        }

        // Percentual da vista: texto, dica e estilo conforme a fonte (real, por tempo ou sem base) + largura da barra.
        private void _AplicarPctNaUI(VistaItem v)
        {
            // A null view is ignored, and any exception thrown while updating the UI is swallowed
            // below, so a bad item never breaks the refresh.
            if (v == null) return;
            try
            {
                var tb = v.TbPct;
                if (tb != null)
                {
                    string texto = _TextoPct(v);
                    // Each property is written only when it differs, which avoids redundant WPF
                    // invalidation on every tick.
                    if (!string.Equals(tb.Text, texto, StringComparison.Ordinal)) tb.Text = texto;
                    string dica = _DicaPct(v);
                    if (!string.Equals(tb.ToolTip as string, dica, StringComparison.Ordinal)) tb.ToolTip = dica;
                    // The tag records which style was applied last, so brushes and fonts are
                    // rebuilt only when the percentage source changes. Real is bold accent, Tempo
                    // is italic blended colour, and anything else uses the secondary text colour.
                    string tag = v.Fonte == PctFonte.Real ? "pct" : v.Fonte == PctFonte.Tempo ? "pct-tempo" : "pct-sembase";
                    if (!string.Equals(tb.Tag as string, tag, StringComparison.Ordinal))
                    {
                        switch (v.Fonte)
                        {
                            case PctFonte.Real:
                                tb.Foreground = new SolidColorBrush(_CorAccent);
                                tb.FontWeight = FontWeights.SemiBold;
                                tb.FontStyle = FontStyles.Normal;
                                break;
                            case PctFonte.Tempo:
                                tb.Foreground = new SolidColorBrush(_CorPctEstimado);
                                tb.FontWeight = FontWeights.Normal;
                                tb.FontStyle = FontStyles.Italic;
                                break;
                            default:
                                tb.Foreground = new SolidColorBrush(_CorTextoSec);
                                tb.FontWeight = FontWeights.Normal;
                                tb.FontStyle = FontStyles.Normal;
                                break;
                        }
                        tb.Tag = tag;
                    }
                }
                var fill = v.BarFill;
                if (fill != null)
                {
                    // The track width comes from the parent Border. It falls back to 220 when the
                    // parent is not a Border or its Width is unset (NaN in WPF).
                    double pista = (fill.Parent as Border)?.Width ?? 220;
                    if (double.IsNaN(pista)) pista = 220;
                    // ProgressoPct is a 0..1 fraction. For example, a 220 px track at 0.45 gives a
                    // 99 px fill.
                    double largura = pista * v.ProgressoPct;
                    // Changes of 0.25 px or less are skipped to avoid layout churn.
                    if (Math.Abs(fill.Width - largura) > 0.25) fill.Width = largura;
                }
            }
            catch {}
        }

        // Cor do percentual estimado: 60% destaque + 40% texto secundário.
        private Color _CorPctEstimado
        {
            get
            {
                Color a = _CorAccent;
                Color b = _CorTextoSec;
                // Blends each channel separately, with alpha fixed at 255. For example, accent
                // R=200 and secondary R=100 give 0.6*200+0.4*100 = 160.
                return Color.FromRgb((byte)(0.6 * a.R + 0.4 * b.R), (byte)(0.6 * a.G + 0.4 * b.G), (byte)(0.6 * a.B + 0.4 * b.B));
            }
        }

        // Barra central fora do modo TEMPO: vistas fechadas + fração da vista em curso, só avançando (piso CENTRAL_PASSO_MIN).
        private void _TickCentralPorItem(VistaItem emProc)
        {
            // This runs only outside time mode and only when no external driver owns the central
            // bar.
            if (_parado || _modoTempo || _centralExterno || _total <= 0 || _progFill == null) return;
            if (emProc == null || emProc.Estado != VistaEstado.Processando) return;
            // Views without a base, or with a non-positive or NaN percentage, leave the bar
            // untouched.
            if (emProc.Fonte == PctFonte.SemBase || !(emProc.ProgressoPct > 0)) return;
            int fechadas = 0;
            foreach (var v in _listaVistas)
                if (v.Estado == VistaEstado.Concluida || v.Estado == VistaEstado.Falhou) fechadas++;
            // Once every view is closed, the bar is left to whatever finishes the batch.
            if (fechadas >= _total) return;
            // Closed views count as whole units and the running view adds its capped fraction. For
            // example, 3 closed of 10 with the current view at 0.5 gives (3+0.5)/10 = 0.35.
            double alvo = (fechadas + Math.Min(emProc.ProgressoPct, TETO_PCT_REAL)) / _total;
            // The bar moves only when the target beats the shown value by at least
            // CENTRAL_PASSO_MIN, so it never goes backwards or jitters.
            if (alvo < ProgressoExibido + CENTRAL_PASSO_MIN) return;
            DefinirProgresso(alvo, null);
            // An estimated source is shown with a "~" prefix, so 0.35 reads "~35%".
            if (emProc.Fonte == PctFonte.Tempo && _porcLabel != null)
                _porcLabel.Text = "~" + ((int)Math.Round(alvo * 100)).ToString() + "%";
        }

        public double ProgressoExibido
        {
            // The double is stored as long bits so that a read from another thread is atomic. It
            // is written by _RegistrarPctExibido.
            get { return BitConverter.Int64BitsToDouble(System.Threading.Interlocked.Read(ref _pctExibidoBits)); }
        }

        /// <summary>
        /// Liga o modo TEMPO: estima pelo memorial de tempos (duração por tipo) o lote completo e a vista em curso.
        /// </summary>
        public void PlanejarPorTempo(IList<string> tiposPorVista, IDictionary<string, double> segundosHeuristicaPorTipo, double segundosHeuristicaPadrao)
            => PlanejarPorTempo(tiposPorVista, segundosHeuristicaPorTipo, null, segundosHeuristicaPadrao);

        /// <summary>
        /// Inputs are copied before dispatch so the caller can reuse its collections. tipico stays
        /// null when the two-map overload passes no typical values.
        /// </summary>
        public void PlanejarPorTempo(IList<string> tiposPorVista, IDictionary<string, double> mediaPorTipo, IDictionary<string, double> tipicoPorTipo, double segundosPadrao)
        {
            // The start time is taken on the calling thread, so the estimate does not include the
            // wait for the dispatcher.
            var agora = DateTime.UtcNow;
            var tipos = tiposPorVista != null ? new List<string>(tiposPorVista) : new List<string>();
            var media = mediaPorTipo != null ? new Dictionary<string, double>(mediaPorTipo) : new Dictionary<string, double>();
            var tipico = tipicoPorTipo != null ? new Dictionary<string, double>(tipicoPorTipo) : null;
            _DispatchUI(() =>
            {
                if (_parado) return;
                _estTempo = new EstimativaTempoLote(tipos, media, tipico, segundosPadrao, agora);
                // Modes switched on before planning (stage-based progress, continuous mode) are
                // carried into the new estimate.
                if (_progressoPorEtapas) _estTempo.AtivarModoReal();
                if (_modoContinuoTempo) _estTempo.Continuo = true;
                _modoTempo = true;
                _faseTempo = FASE_PREPARANDO_LOTE;
                // The timer keeps ticking every 400 ms, and the immediate tick draws the first
                // frame without waiting for it.
                _IniciarTimerTempo();
                _TickTempo();
            });
        }

        public void AtivarModoContinuo()
        {
            _DispatchUI(() =>
            {
                // The flag is set even without an estimate, so a later PlanejarPorTempo picks it
                // up.
                _modoContinuoTempo = true;
                if (_estTempo != null) _estTempo.Continuo = true;
                _TickTempo();
            });
        }

        /// <summary>Lote contínuo: ids e tipos em ordem de lote; carrega o memorial do projeto e recria a estimativa contínua.</summary>
        public void ConfigurarContinuo(IList<string> ids, IList<string> tipos, string chaveProjeto)
        {
            // ids must not be null, since the list constructor throws on null. Types are kept only
            // when their count matches the ids one to one.
            var idsC = new List<string>(ids);
            bool alinhado = tipos != null && tipos.Count == ids.Count;
            var tiposC = alinhado ? new List<string>(tipos) : null;
            _DispatchUI(() =>
            {
                if (_parado || _estTempo == null) return;
                var custos = (Dictionary<string, double>)null; var formas = (Dictionary<string, double>)null; double step = 1.0;
                // If loading throws, the continuous estimator is built with the initial null maps
                // and step 1.0, or with whatever the call had already written to them.
                try { EstimativaMemoria.Carregar(chaveProjeto, idsC, out custos, out formas, out step); } catch {}
                _idsEta = idsC; _tiposEta = tiposC; _chaveProjetoEta = chaveProjeto ?? "";
                // The continuous estimator shares the batch start time, so both report elapsed
                // time from the same moment.
                _estTempo.ContinuoNovo = new EstimativaContinuo(idsC, tiposC, custos, formas, _estTempo.InicioUtc, step);
                _estTempo.LogEta = _logEta;
                // With misaligned types, a warning is logged and the estimator runs without types.
                if (!alinhado && _logEta != null) { try { _logEta("  [ETA] AVISO: tipos desalinhados com as vistas; ignorados"); } catch {} }
                _TickTempo();
            });
        }

        public void VisitaContinuo(string idVista, bool grava, bool inicio)
        {
            var agora = DateTime.UtcNow;
            _DispatchUI(() =>
            {
                // Without a continuous estimator, view start and end events are dropped.
                var est = _estTempo?.ContinuoNovo;
                if (est == null) return;
                if (inicio) est.VisitaIniciou(idVista, grava, agora);
                else { est.VisitaTerminou(idVista, grava, agora); }
            });
        }

        public void CalculoContinuo(string idVista, string motor, bool inicio)
        {
            var agora = DateTime.UtcNow;
            _DispatchUI(() =>
            {
                // Calculation events are likewise ignored until ConfigurarContinuo has built the
                // continuous estimator.
                var est = _estTempo?.ContinuoNovo;
                if (est == null) return;
                if (inicio) est.CalculoIniciou(idVista, motor, agora);
                else est.CalculoTerminou(idVista, motor, agora);
            }, false);
        }

        // Saída de log do motor de ETA; sem handler, nada é registrado.
        public Action<string> LogEta
        {
            // The handler is stored for later estimates and also pushed into the current one.
            // ConfigurarContinuo copies it again when it rebuilds.
            set { _logEta = value; if (_estTempo != null) _estTempo.LogEta = value; }
        }

        // Modo TEMPO: a vista em curso entrou no ar.
        public void InicioVistaTempo(int indice)
        {
            var agora = DateTime.UtcNow;
            _DispatchUI(() =>
            {
                if (_parado || _estTempo == null) return;
                _estTempo.IniciarVista(indice, agora);
                _faseTempo = FASE_PREPARANDO;
                // Clears the previous view's stage text so it is not shown for the new view.
                _textoEtapaReal = "";
                _TickTempo();
            });
        }

        /// <summary>Passa a tela para o progresso honesto por etapas (unidades do exportador, como percentual real 0..1).</summary>
        public void AtivarProgressoPorEtapas()
        {
            _DispatchUI(() =>
            {
                if (_parado) return;
                // The flag persists, so a later PlanejarPorTempo also switches its estimate to
                // real mode.
                _progressoPorEtapas = true;
                _estTempo?.AtivarModoReal();
            });
        }

        public void ProgressoRealDaVista(double fracao, string textoEtapa, bool semPrevisao)
        {
            var agora = DateTime.UtcNow;
            // The fraction is clamped to 0..TETO_PCT_REAL before dispatch. NaN or negative values
            // become 0, and anything above the ceiling is cut to it.
            if (double.IsNaN(fracao) || fracao < 0) fracao = 0;
            if (fracao > TETO_PCT_REAL) fracao = TETO_PCT_REAL;
            string texto = textoEtapa ?? "";
            _DispatchUI(() =>
            {
                if (_parado) return;
                _progressoPorEtapas = true;
                if (_estTempo != null)
                {
                    _estTempo.AtivarModoReal();
                    _estTempo.RegistrarFracaoReal(fracao, semPrevisao, agora);
                }
                _textoEtapaReal = texto;
                // Barra da vista em processamento recebe o percentual real.
                foreach (var v in _listaVistas)
                    if (v.Estado == VistaEstado.Processando && !v.Calculando) { _ReceberPctReal(v, fracao); break; }
                _TickTempo();
            });
        }

        /// <summary>Fase canônica atual da vista (preparando, processando, finalizando, pulada; null = vazio).</summary>
        public void FaseVistaTempo(string fase)
        {
            _DispatchUI(() =>
            {
                if (_parado || _estTempo == null) return;
                // A null phase becomes empty, and empty makes the stage text fall back to its
                // default wording.
                _faseTempo = fase ?? "";
                _TickTempo();
            });
        }

        // Modo TEMPO: a vista em curso terminou (pulada = vista ignorada).
        public void FimVistaTempo(int indice, bool pulada)
        {
            var agora = DateTime.UtcNow;
            _DispatchUI(() =>
            {
                if (_parado || _estTempo == null) return;
                _estTempo.TerminarVista(indice, pulada, agora);
                var est = _estTempo.ContinuoNovo;
                // The view is marked as skipped in the continuous estimator when it was skipped,
                // or when its id starts with "x" (ordinal comparison). The index is bounds-checked
                // against the ids first.
                if (est != null && _idsEta != null && indice >= 0 && indice < _idsEta.Count && (pulada || _idsEta[indice].StartsWith("x", System.StringComparison.Ordinal)))
                    est.VistaPulada(_idsEta[indice]);
                _faseTempo = pulada ? FASE_PULADA : FASE_FINALIZANDO;
                _TickTempo();
            });
        }

        // Modo TEMPO: o lote acabou.
        public void ConcluirLoteTempo()
        {
            var agora = DateTime.UtcNow;
            _DispatchUI(() =>
            {
                if (_parado || _estTempo == null) return;
                var feitos = _estTempo.ContinuoNovo;
                if (feitos != null)
                    try { EstimativaMemoria.Salvar(_chaveProjetoEta, feitos.Ids, _tiposEta, feitos.CustosObservados(), feitos.FormasPrevistas()); } catch {}
                _estTempo.ConcluirLote(agora);
                _TickTempo();
                // The final tick runs before the timer stops, so the completed frame is drawn.
                _PararTimerTempo();
            });
        }

        /// <summary>
        /// Agenda o fechamento da janela ~900 ms após o quadro final do lote concluído.
        /// Devolve true se já estava agendado ou foi agendado agora; false se não foi possível.
        /// </summary>
        private bool _AgendarFechamentoAposQuadroFinal()
        {
            // Calling this again while a timer is pending changes nothing and reports success.
            if (_timerQuadroFinal != null) return true;
            // Closing is scheduled only for a completed time-mode batch that has not been stopped
            // or cancelled.
            if (_parado || _cancelado || !_modoTempo || _estTempo == null || !_estTempo.LoteConcluido) return false;
            try
            {
                _TickTempo();
                _PararTimerTempo();
                var disp = _windowThreadDispatcher ?? Dispatcher.CurrentDispatcher; // quando chamado da thread-ponte, o da janela é o dela
                _timerQuadroFinal = new DispatcherTimer(DispatcherPriority.Normal, disp) { Interval = TimeSpan.FromMilliseconds(900) };
                // The tick stops its own timer first, so the window is closed only once.
                _timerQuadroFinal.Tick += (s, e) => { try { _timerQuadroFinal?.Stop(); } catch { } _FecharJanelaAgora(); };
                _timerQuadroFinal.Start();
                return true;
            }
            catch { _timerQuadroFinal = null; return false; }
        }

        // ============================================================
        // HELPERS DE FRASES E PROGRESSO PENSATIVO
        // ============================================================
        private void _IniciarTimerTempo()
        {
            // The guard keeps a second timer from being created. The timer runs at Background
            // priority on the root element's dispatcher when one exists.
            if (_timerTempo != null) return;
            _timerTempo = new DispatcherTimer(TimeSpan.FromMilliseconds(400), DispatcherPriority.Background,
                (s, e) => _TickTempo(), _root?.Dispatcher ?? Dispatcher.CurrentDispatcher);
            _timerTempo.Start();
        }
        private void _PararTimerTempo()
        {
            // The field is cleared so that _IniciarTimerTempo can create a fresh timer afterwards.
            try { _timerTempo?.Stop(); _timerTempo = null; } catch {}
        }
        private void _RegistrarPctExibido(double pct)
        {
            System.Threading.Interlocked.Exchange(ref _pctExibidoBits, BitConverter.DoubleToInt64Bits(pct));
        }
        private void _TickTempo()
        {
            if (_parado || !_modoTempo || _estTempo == null) return;
            try
            {
                var agora = DateTime.UtcNow;
                var l = _estTempo.Ler(agora);
                if (_modoContinuoTempo)
                {
                    // Continuo: fator nunca recua (histórico preservado); texto age sempre.
                    if (l.Fracao < _barraContinuoMax) l.Fracao = _barraContinuoMax; else _barraContinuoMax = l.Fracao;
                }
                DefinirProgresso(l.Fracao, null);
                _AtualizarEtapaAtual(_TextoEtapaTempo(agora));
                // After cancellation the subtitle is no longer rewritten.
                if (_subtituloLabel != null && !_cancelado)
                {
                    _AplicarSubtituloDestacado(_TextoRestanteTempo(l));
                    _subtituloLabel.Visibility = Visibility.Visible;
                }
            }
            catch {}
        }
        // Fase + decorrido + item em curso.
        private string _TextoEtapaTempo(DateTime agora)
        {
            var e = _estTempo;
            if (e.LoteConcluido) return "Lote concluído";
            int rot = e.IndiceAtual;
            string nucleo;
            // Before any view starts, the line shows the phase with its first letter capitalised,
            // plus the time elapsed since the batch began.
            if (rot < 0)
            {
                string fase = string.IsNullOrEmpty(_faseTempo) ? FASE_PREPARANDO_LOTE : _faseTempo;
                return char.ToUpperInvariant(fase[0]) + fase.Substring(1) + " · " + _FormatTempo((agora - e.InicioUtc).TotalSeconds);
            }
            // Continuous mode counts resolved views plus those from earlier parts, and total
            // elapsed time including earlier parts. Otherwise the line shows the view's position
            // and the time spent on that view. For example, rot 2 with 5 earlier views reads
            // "Vista 8 de …".
            nucleo = e.ContinuoNovo != null
                ? (e.ContinuoNovo.Resolvidas + _ResolvidasAntes).ToString() + " de " + _TotalDoLote(e.Total) + " vistas concluídas · " + _FormatTempo((agora - e.InicioUtc).TotalSeconds + _DecorridoAntesSeg)
                : "Vista " + (rot + 1 + _ResolvidasAntes) + " de " + _TotalDoLote(e.Total) + " · " + _FormatTempo((agora - e.InicioVistaAtualUtc).TotalSeconds);
            string fFase = _faseTempo;
            // While processing in stage mode, the exporter's real stage text replaces the generic
            // phase name.
            if (_progressoPorEtapas && fFase == FASE_PROCESSANDO && !string.IsNullOrEmpty(_textoEtapaReal)) { fFase = _textoEtapaReal; }
            if (!string.IsNullOrEmpty(fFase)) nucleo += " · " + fFase;
            return nucleo;
        }
        private string _TextoRestanteTempo(EstimativaTempoLote.Leitura l)
        {
            var e = _estTempo;
            if (e.LoteConcluido) return "Tempo restante: concluído";
            // The screen reports "finalizando" when the continuous estimator has resolved every
            // view, or, without it, when all views have started and the current one has ended.
            bool lTodas = e.ContinuoNovo != null ? e.ContinuoNovo.Resolvidas >= e.Total : e.TodasIniciadas && e.VistaAtualTerminada;
            if (lTodas) return "Tempo restante: finalizando";
            switch (l.Confianca)
            {
                case EstimativaTempoLote.Confianca.Estimando: return "Tempo restante: estimando";
                case EstimativaTempoLote.Confianca.Incerta: return "Tempo restante: ~" + _FormatTempoPt(ArredondarRestante(l.RestanteSeg, false)) + " (incerto)";
                // An uncertain estimate is rounded and flagged. A normal estimate is rounded with
                // "~" in real mode and shown exactly otherwise.
                default: return e.ModoReal ? "Tempo restante: ~" + _FormatTempoPt(ArredondarRestante(l.RestanteSeg, false)) : "Tempo restante: " + _FormatTempoPt(l.RestanteSeg);
            }
        }
        /// <summary>
        /// Arredonda o restante em blocos (5 s abaixo de 1 min, 10 s abaixo de 10 min, depois 1 min); nunca abaixo de 5 s.
        /// </summary>
        internal static double ArredondarRestante(double seg, bool paraBaixo)
        {
            // Invalid or non-positive input returns the 5 s minimum.
            if (double.IsNaN(seg) || double.IsInfinity(seg) || seg <= 0) return 5;
            double bloco = seg < 60 ? 5 : (seg < 600 ? 10 : 60); // combinado: <1min 5s, <10min 10s, depois 1min
            double blocos = seg / bloco;
            // For example, 127 s uses 10 s blocks: 12.7 rounds to 130, or floors to 120. 630 s
            // uses 60 s blocks: 10.5 rounds away from zero to 660. 2 s rounds to 0 and is then
            // raised to 5.
            double r = (paraBaixo ? Math.Floor(blocos) : Math.Round(blocos, MidpointRounding.AwayFromZero)) * bloco;
            return r < 5 ? 5 : r;
        }
    }
}
