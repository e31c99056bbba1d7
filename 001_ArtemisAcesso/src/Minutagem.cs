using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Artemis.Acesso
{
    /// <summary>
    /// Controle de minutagem do plano "na hora". Mede quanto tempo cada botão
    /// Pro fica em uso dentro do Revit (ou numa janela aberta por ele mesmo).
    ///
    /// Regras:
    ///  - só conta com o Revit (ou a janela do botão) em primeiro plano e o usuário mexendo
    ///    (inatividade ≤ <see cref="SegundosOcioso"/>);
    ///  - o consumo vai primeiro do saldo comprado e depois do grátis do dia;
    ///  - os trechos medidos vão para uma fila em disco e são enviados ao servidor em lotes.
    /// </summary>
    public static class Minutagem
    {
        /// <summary>
        /// Segundos de inatividade até o tempo deixar de contar.
        /// </summary>
        internal static int SegundosOcioso = 300;

        /// <summary>
        /// Segundos entre envios do tempo ao servidor.
        /// </summary>
        internal static int SegundosLote = 60;

        /// <summary>
        /// Segundos grátis de um dia novo, usados até o servidor informar o grátis do dia.
        /// </summary>
        public const int GRATIS_POR_DIA = 60;

        /// <summary>
        /// Segundos entre checagens rápidas do saldo enquanto se aguarda a volta do portal.
        /// </summary>
        internal static int SegundosChecagemRapida = 20;

        /// <summary>
        /// Minutos aguardando a volta do portal.
        /// </summary>
        internal static int MinutosAguardarPortal = 15;

        /// <summary>
        /// Segundos mínimos desde a última checagem para reconferir o saldo quando o Revit volta ao foco.
        /// </summary>
        internal static int SegundosMinFoco = 5;

        private const int MAX_LOTE = 500;
        private const string URL_MISSOES = "https://app.portal-assinante.example/dashboard/assinante/missoes";
        private const string URL_ASSINAR = "https://app.portal-assinante.example/dashboard/assinante/assinatura";

        // Slugs das cotas — batem com o que o servidor conta.
        public const string COTA_DETALHAR = "detalhar_vistas";
        public const string COTA_CRIAR = "criar_vistas";
        public const string SLUG_DETALHAR = "botao_detalhar_vistas";
        public const string SLUG_CRIAR = "botao_criar_vistas";

        /// <summary>Resultado de uma autorização de cota.</summary>
        public enum ResultadoCota
        {
            /// <summary>O servidor autorizou — pode abrir a ferramenta.</summary>
            Autorizada,
            /// <summary>Cota não consumida: o servidor indica que há saldo.</summary>
            ComSaldo,
            /// <summary>Cota insuficiente.</summary>
            Insuficiente,
            /// <summary>O servidor não respondeu — a ferramenta deve bloquear o uso.</summary>
            SemConexao,
            /// <summary>O servidor recusou — a ferramenta deve bloquear o uso.</summary>
            Negada,
        }

        /// <summary>Diz à minutagem se a interface do Revit está ocupada (o uso dentro do Revit conta como ativo).</summary>
        public static Func<bool> UiOcupada;

        /// <summary>Executa uma ação na thread da interface.</summary>
        public static Action<Action> ExecutarNaUI;

        // Slugs liberados sem medir tempo.
        private static readonly HashSet<string> _liberadosSemTempo = new HashSet<string>
        {
            SLUG_CRIAR,
            SLUG_DETALHAR,
        };

        private class UsoAberto
        {
            public Guid Id;
            public string Slug;
            public Func<IntPtr> Janela;          // null = está dentro do Revit
            public bool Pro;
            public DateTime UltimaAtividade;
            public bool AtivoAgora;              // calculado a cada tick
            // Trecho aberto para o lote de registros.
            public DateTime TrechoInicio;
            public int TrechoSegundos;
            public int TrechoCobrado;
            public int TrechoGratis;
        }

        private static readonly object _lock = new object();
        private static readonly List<UsoAberto> _usos = new List<UsoAberto>();
        private static List<RegistroUso> _fila;          // carregada do disco preguiçosamente
        private static Timer _timer;
        private static DateTime _ultimoTick;
        private static DateTime _ultimoLote;
        private static double _fracao;                   // fração de segundo acumulada no tick
        private static uint _ultimoInput;
        private static bool _enviando;
        private static int _processando;

        // Saldo da última resposta do servidor menos o consumo local ainda não confirmado.
        private static long _saldoLocal;
        private static int _gratisLocal;
        private static string _diaLocal;                 // dia Brasília dos contadores acima
        private static bool _temTempoNotificado = true;

        // Volta do portal: até quando aguardar e o estado de referência.
        private static DateTime _aguardarPortalAte;
        private static long _saldoRefPortal;
        private static string _planoRefPortal;
        private static DateTime _ultimaChecagemRapida;
        private static int _checando;
        private static bool _revitEmFocoAntes = true;

        private static int _pid = Process.GetCurrentProcess().Id;

        private const uint GW_OWNER = 4;
        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);
        [DllImport("user32.dll")]
        private static extern IntPtr GetParent(IntPtr hWnd);

        /// <summary>
        /// Marca que o Revit está processando um comando: enquanto houver marcação,
        /// os usos dentro do Revit contam como ativos.
        /// </summary>
        public static void EntrarProcessamento() => Interlocked.Increment(ref _processando);

        /// <summary>
        /// Desfaz uma chamada a <see cref="EntrarProcessamento"/>; o contador nunca fica negativo.
        /// </summary>
        public static void SairProcessamento()
        {
            // Extra exits are absorbed by resetting to zero, so an unbalanced exit never prevents
            // later entries from counting.
            if (Interlocked.Decrement(ref _processando) < 0)
                Interlocked.Exchange(ref _processando, 0);
        }

        /// <summary>Muda o estado (aberto/fechado/saldo).</summary>
        public static event Action EstadoMudou;

        /// <summary>A disponibilidade de tempo (<see cref="TemTempo"/>) mudou.</summary>
        public static event Action DisponibilidadeMudou;

        private static string _Caminho
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "Artemis", "uso_fila.json");

        /// <summary>Minutagem só vale para o plano "na hora"; os demais são medidos no servidor.</summary>
        public static bool Ativa
        {
            get
            {
                var dados = Sessao.Dados;
                return dados != null && dados.PlanoPorMinutos && Sessao.EstaLogado;
            }
        }

        /// <summary>Tempo comprado restante (segundos). Só significa algo quando <see cref="Ativa"/>.</summary>
        public static long SaldoSegundos { get { lock (_lock) return _saldoLocal; } }

        /// <summary>Grátis de hoje restante.</summary>
        public static int GratisRestanteHoje { get { lock (_lock) return _gratisLocal; } }

        /// <summary>Tem tempo para usar agora (ou o plano não é por minutagem, ou há saldo ou grátis).</summary>
        public static bool TemTempo
        {
            get
            {
                if (!Ativa) return true;
                lock (_lock) return _saldoLocal > 0 || _gratisLocal > 0;
            }
        }

        /// <summary>Sem tempo para uso novo.</summary>
        public static bool SemTempo => !TemTempo;

        /// <summary>Quantos botões Pro estão abertos neste instante.</summary>
        public static int UsosAbertos { get { lock (_lock) return _usos.Count(u => u.Pro); } }

        /// <summary>True quando há botão Pro aberto mas nenhum está em uso ativo.</summary>
        public static bool Pausado { get; private set; }

        // Aberturas de botões Pro nesta sessão do Revit.
        private static int _aberturasPro;
        public static int AberturasPro { get { lock (_lock) return _aberturasPro; } }

        /// <summary>True se o pacote está liberado sem medir tempo.</summary>
        public static bool LiberadoSemTempo(string pacote)
            => !string.IsNullOrEmpty(pacote) && _liberadosSemTempo.Contains(pacote);

        /// <summary>
        /// Plano por minutos sem tempo restante: os botões que contam tempo passam a exigir cota.
        /// </summary>
        public static bool ModoCota => Ativa && SemTempo;

        /// <summary>
        /// O plano da sessão exige cota sempre, com ou sem tempo.
        /// </summary>
        public static bool CotasSempre => Ativa && (Sessao.Dados?.CotasSempre ?? false);

        /// <summary>
        /// True quando este botão precisa de cota para abrir.
        /// </summary>
        public static bool ExigeCota(string slug)
            => (ModoCota || CotasSempre) && ContaTempo(slug);

        /// <summary>
        /// True se este slug conta tempo (não está entre os pacotes Lite da sessão).
        /// </summary>
        public static bool ContaTempo(string slug)
        {
            var dados = Sessao.Dados;
            return dados?.PacotesLite == null
                || string.IsNullOrEmpty(slug)
                || !dados.PacotesLite.Contains(slug);
        }

        /// <summary>Dia corrente (fuso de Brasília), igual ao do servidor.</summary>
        public static string Hoje()
            => DateTime.UtcNow.AddHours(-3).ToString("yyyy-MM-dd");

        // ------------------------------------------------------------------
        //  Ciclo de vida
        // ------------------------------------------------------------------

        /// <summary>Arma o contador. Chame uma vez na subida do Artemis.</summary>
        public static void Iniciar()
        {
            lock (_lock)
            {
                _CarregarFila_NoLock();
                // The queue is loaded even on repeat calls; the timer is only created once.
                if (_timer != null) return;
                _ultimoTick = _ultimoLote = DateTime.UtcNow;
                _ultimoInput = _LastInput();
                _timer = new Timer(_ => _Tick(), null, 1000, Timeout.Infinite);
            }
            AoAtualizarSessao();
            _ = EnviarFilaAsync();
        }

        /// <summary>Desarma o contador e tenta esvaziar a fila antes do Revit fechar.</summary>
        public static void Encerrar()
        {
            try
            {
                lock (_lock)
                {
                    _timer?.Dispose();
                    _timer = null;
                    var agora = DateTime.UtcNow;
                    foreach (var u in _usos) _FecharTrecho_NoLock(u, agora);
                    _SalvarFila_NoLock();
                }
                // Melhor-esforço: o Revit pode fechar antes de o POST acabar.
                EnviarFilaAsync().Wait(TimeSpan.FromSeconds(6));
            }
            catch { }
        }

        // ------------------------------------------------------------------
        //  Gancho de botão
        // ------------------------------------------------------------------

        /// <summary>
        /// Registra que um botão abriu (com a própria janela, se houver).
        /// Guarde o retorno: é o token passado a <see cref="FecharUso"/>.
        /// </summary>
        public static object AbrirUso(string slug, Func<IntPtr> janela = null)
        {
            var agora = DateTime.UtcNow;
            var pro = ContaTempo(slug);
            var uso = new UsoAberto
            {
                Id = Guid.NewGuid(),
                Slug = string.IsNullOrEmpty(slug) ? "desconhecido" : slug,
                Janela = janela,
                Pro = pro,
                UltimaAtividade = agora,
                TrechoInicio = agora,
            };
            lock (_lock)
            {
                _usos.Add(uso);
                if (pro) _aberturasPro++;
            }
            _Notificar();
            return uso;
        }

        /// <summary>Registra que o botão fechou.</summary>
        public static void FecharUso(object token)
        {
            // Foreign or repeated tokens are ignored, so closing twice never writes a trecho
            // twice.
            if (!(token is UsoAberto uso)) return;
            bool removido;
            lock (_lock)
            {
                removido = _usos.Remove(uso);
                if (removido)
                {
                    _FecharTrecho_NoLock(uso, DateTime.UtcNow);
                    _SalvarFila_NoLock();
                }
            }
            if (!removido) return;
            if (UsosAbertos == 0) Pausado = false;
            _Notificar();
            _ = EnviarFilaAsync();
        }

        // ------------------------------------------------------------------
        //  Sessão (validar / login / logout)
        // ------------------------------------------------------------------

        /// <summary>
        /// A sessão respondeu: recalcula o saldo local a partir do servidor, descontando o que
        /// ainda está na fila. Com envio em voo a fila ainda não foi podada, e descontar de novo
        /// contaria os mesmos registros duas vezes — nesse intervalo, mantém o otimista.
        /// </summary>
        public static void AoAtualizarSessao()
        {
            lock (_lock)
            {
                // While a send is in flight the queue still holds the records the server may
                // already have counted, so recalculating now would subtract them twice.
                if (_enviando) return;
                _RecalcularDoServidor_NoLock();
            }
            _VerificarDisponibilidade();
            _Notificar();
        }

        private static void _ConferirVoltaDoPortal_NoLock(SessaoDados d)
        {
            if (_aguardarPortalAte == DateTime.MinValue) return;
            // The user is treated as back from the portal when the balance rose or the plan
            // changed; otherwise the reference follows the new balance, so a later
            // drop-then-purchase still counts as a rise.
            bool voltou = d == null
                || d.SaldoSegundos > _saldoRefPortal || (d.Plano ?? "") != _planoRefPortal;
            if (voltou) _aguardarPortalAte = DateTime.MinValue;
            else _saldoRefPortal = d.SaldoSegundos;
        }

        private static void _RecalcularDoServidor_NoLock()
        {
            var dados = Sessao.Dados;
            var hoje = Hoje();
            _ConferirVoltaDoPortal_NoLock(dados);
            if (dados == null || !dados.PlanoPorMinutos)
            {
                _saldoLocal = 0;
                _gratisLocal = 0;
                _diaLocal = hoje;
                return;
            }
            if (_fila == null) _CarregarFila_NoLock();
            // Dia novo que o servidor ainda não contou: vale o grátis cheio.
            int gratisServidor = string.CompareOrdinal(dados.MinutagemDia ?? "", hoje) < 0
                ? GRATIS_POR_DIA : dados.GratisRestanteHoje;
            var usuario = _UsuarioAtual();
            var usos = _fila.Where(r => r.usuario_local == usuario).ToList();
            // Local balance = server balance minus everything queued or still open for this user.
            // Example: server 600, queue charged 90, open trecho 10 gives 500.
            long cobrado = usos.Sum(r => (long)r.cobrado_local) + _usos.Sum(u => (long)u.TrechoCobrado);
            // Only today's free seconds are subtracted, because earlier days' free time has
            // already rolled over on the server.
            int gratis = usos.Where(r => r.dia_local == hoje).Sum(r => r.gratis_local)
                + _usos.Sum(u => u.TrechoGratis);
            // Clamped at zero so unconfirmed local usage larger than the server balance never
            // shows a negative balance.
            _saldoLocal = Math.Max(0, dados.SaldoSegundos - cobrado);
            _gratisLocal = Math.Max(0, gratisServidor - gratis);
            _diaLocal = hoje;
        }

        // ------------------------------------------------------------------
        //  Envio do lote
        // ------------------------------------------------------------------

        /// <summary>
        /// Envia os registros pendentes do usuário atual em lotes de até 500. Com resposta
        /// 200, 400 ou 422 o lote sai da fila (repetir criaria registro duplicado); as
        /// demais falhas e os cortes de rede deixam o lote na fila para a próxima.
        /// </summary>
        public static async Task EnviarFilaAsync()
        {
            string token, sessionId;
            List<RegistroUso> lote;
            lock (_lock)
            {
                if (_enviando) return;
                if (_fila == null) _CarregarFila_NoLock();
                if (_fila.Count == 0) return;
                token = Sessao.Dados?.Token;
                sessionId = Sessao.Dados?.SessionId;
                if (string.IsNullOrEmpty(token)) return;
                var usuario = _UsuarioAtual();
                lote = _fila.Where(r => r.usuario_local == usuario)
                    .Take(MAX_LOTE).ToList();
                // Records from other users stay on disk until that user logs in again.
                if (lote.Count == 0) return;   // conta deslogada: os registros ficam
                _enviando = true;
            }

            bool revalidar = false;
            try
            {
                var corpo = JsonSerializer.Serialize(new
                {
                    registros = lote.Select(r => new { r.id, r.slug, r.inicio, r.fim, r.duracao_segundos, r.device_id }),
                });
                var resposta = await ApiClient.EnviarUsoAsync(token, sessionId, corpo).ConfigureAwait(false);

                lock (_lock)
                {
                    // 400 and 422 also drop the batch: resending the same ids would create
                    // duplicate records on the server. Other statuses and exceptions keep it for
                    // the next attempt.
                    if (resposta.Status == 200 || resposta.Status == 400 || resposta.Status == 422)
                    {
                        var enviados = new HashSet<string>(lote.Select(r => r.id));
                        _fila.RemoveAll(r => enviados.Contains(r.id));
                        _SalvarFila_NoLock();
                    }

                    var dados = Sessao.Dados;
                    if (dados != null && dados.PlanoPorMinutos)
                    {
                        if (resposta.Status == 200 && resposta.SaldoSegundos.HasValue)
                        {
                            dados.SaldoSegundos = Math.Max(0, resposta.SaldoSegundos.Value);
                            if (resposta.GratisRestanteHoje.HasValue)
                            {
                                dados.GratisRestanteHoje = Math.Max(0, resposta.GratisRestanteHoje.Value);
                                dados.MinutagemDia = Hoje();
                            }
                            dados.SaldoSyncEm = DateTime.UtcNow;
                            SessaoLocal.Salvar(dados);
                        }
                        else if (resposta.Status == 400 && resposta.Erro == "SALDO_ESGOTADO")
                        {
                            // On SALDO_ESGOTADO a missing balance in the response counts as zero.
                            dados.SaldoSegundos = Math.Max(0, resposta.SaldoSegundos.GetValueOrDefault());
                            var hoje = Hoje();
                            // O grátis de hoje também se foi se o lote usava o dia de hoje.
                            if (lote.Any(r => r.dia_local == hoje))
                            {
                                dados.GratisRestanteHoje = 0;
                                dados.MinutagemDia = hoje;
                            }
                            dados.SaldoSyncEm = DateTime.UtcNow;
                            SessaoLocal.Salvar(dados);
                        }
                        else if (resposta.Status == 400 && resposta.Erro == "ASSINATURA_CANCELADA")
                        {
                            revalidar = true;
                        }
                    }

                    // Cleared before recalculating so the recalculation is not skipped by the
                    // in-flight guard; the finally block clears it again for the exception path.
                    _enviando = false;
                    _RecalcularDoServidor_NoLock();
                }
            }
            catch
            {
                // Rede fora: a fila fica guardada e vai na próxima.
            }
            finally
            {
                lock (_lock) _enviando = false;
            }

            _VerificarDisponibilidade();
            _Notificar();
            if (revalidar)
                try { Sessao.ValidarAsync(); } catch { }
        }

        // ------------------------------------------------------------------
        //  Cotas
        // ------------------------------------------------------------------

        /// <summary>Cota restante do tipo (<see cref="COTA_CRIAR"/> ou <see cref="COTA_DETALHAR"/>).</summary>
        public static int CotaRestante(string tipo)
        {
            var dados = Sessao.Dados;
            if (dados == null) return 0;
            return tipo == COTA_CRIAR ? dados.CotaCriarRestantes : dados.CotaDetalharRestantes;
        }

        /// <summary>Limite da cota do tipo (<see cref="COTA_CRIAR"/> ou <see cref="COTA_DETALHAR"/>).</summary>
        public static int CotaLimite(string tipo)
        {
            var dados = Sessao.Dados;
            if (dados == null) return 0;
            return tipo == COTA_CRIAR ? dados.CotaCriarLimite : dados.CotaDetalharLimite;
        }

        /// <summary>Revalida a sessão agora, esperando a resposta. True se continua autenticada.</summary>
        public static bool SincronizarAgora()
        {
            try
            {
                Task.Run(async () => await Sessao.ValidarAsync().ConfigureAwait(false)).GetAwaiter().GetResult();
            }
            catch { }
            return Sessao.Status == StatusSessao.Autenticado;
        }

        /// <summary>
        /// Fecha os trechos em andamento, envia a fila e pede ao servidor o consumo da cota.
        /// <paramref name="restantes"/> recebe a cota restante conhecida depois do pedido.
        /// </summary>
        public static ResultadoCota ConsumirCota(string tipo, int quantidade, out int restantes)
        {
            int rest = CotaRestante(tipo);
            lock (_lock)
            {
                var agora = DateTime.UtcNow;
                // Open trechos are closed and sent first so the server sees all usage before
                // deciding whether a quota is needed.
                foreach (var u in _usos) _FecharTrecho_NoLock(u, agora);
                _SalvarFila_NoLock();
            }

            var resultado = Task.Run(async () =>
            {
                try { await EnviarFilaAsync().ConfigureAwait(false); } catch { }

                var dados = Sessao.Dados;
                if (dados == null || string.IsNullOrEmpty(dados.Token)) return ResultadoCota.Negada;

                // O mesmo id nas duas tentativas: o servidor não consome duas vezes.
                var id = Guid.NewGuid().ToString();
                CotaResposta resposta = null;
                for (int tentativa = 0; tentativa < 2; tentativa++)
                {
                    resposta = await ApiClient.ConsumirCotaAsync(dados.Token, dados.SessionId, id, tipo, quantidade).ConfigureAwait(false);
                    // Status 0 (no response) or 5xx gets one retry; any 4xx or success stops.
                    if (resposta.Status != 0 && resposta.Status < 500) break;
                }

                if (resposta.Restantes.HasValue)
                {
                    rest = resposta.Restantes.Value;
                    if (tipo == COTA_CRIAR) dados.CotaCriarRestantes = rest;
                    else dados.CotaDetalharRestantes = rest;
                    SessaoLocal.Salvar(dados);
                }

                if (resposta.Status == 200 && resposta.Aceito) return ResultadoCota.Autorizada;
                if (resposta.Erro == "COTA_INSUFICIENTE") return ResultadoCota.Insuficiente;
                if (resposta.Erro == "COM_SALDO")
                {
                    try { Sessao.ValidarAsync(); } catch { }
                    return ResultadoCota.ComSaldo;
                }
                // 429 is grouped with network failure, so the tool blocks use without reporting a
                // denial.
                if (resposta.Status == 0 || resposta.Status >= 500 || resposta.Status == 429)
                    return ResultadoCota.SemConexao;
                return ResultadoCota.Negada;
            }).GetAwaiter().GetResult();

            restantes = rest;
            return resultado;
        }

        // ------------------------------------------------------------------
        //  Portal
        // ------------------------------------------------------------------

        /// <summary>Abre no navegador a página de missões do portal, já logada quando possível.</summary>
        public static Task AbrirGanharHorasAsync()
            => _AbrirPortalLogadoAsync(r => r.MissionsUrl, URL_MISSOES);

        /// <summary>Abre no navegador a página de assinatura do portal, já logada quando possível.</summary>
        public static Task AbrirAssinarAsync()
            => _AbrirPortalLogadoAsync(r => r.SubscribeUrl, URL_ASSINAR);

        private static async Task _AbrirPortalLogadoAsync(Func<ValidarResposta, string> link, string reserva)
        {
            _AguardarVoltaDoPortal();
            string url = null;
            try
            {
                var dados = Sessao.Dados;
                if (dados != null && !string.IsNullOrEmpty(dados.Token))
                {
                    var resposta = await ApiClient.ValidarSessaoAsync(dados.Token, dados.SessionId).ConfigureAwait(false);
                    if (resposta.Ok && resposta.Dados != null) url = link(resposta.Dados);
                }
            }
            catch { }
            try
            {
                Process.Start(new ProcessStartInfo(string.IsNullOrEmpty(url) ? reserva : url) { UseShellExecute = true });
            }
            catch { }
        }

        private static void _AguardarVoltaDoPortal()
        {
            var dados = Sessao.Dados;
            lock (_lock)
            {
                _aguardarPortalAte = DateTime.UtcNow.AddMinutes(MinutosAguardarPortal);
                _saldoRefPortal = dados?.SaldoSegundos ?? 0;
                _planoRefPortal = dados?.Plano ?? "";
            }
        }

        /// <summary>
        /// Revalida a sessão em segundo plano: a cada <see cref="SegundosChecagemRapida"/> enquanto
        /// se aguarda a volta do portal, ou quando o Revit volta ao foco (aguardando o portal ou sem tempo).
        /// </summary>
        private static void _ChecagemRapida(DateTime agora, bool revitEmFoco)
        {
            // Updated on every tick, even when no check is made, so that only the focus transition
            // is detected.
            bool voltouAoFoco = revitEmFoco && !_revitEmFocoAntes;
            _revitEmFocoAntes = revitEmFoco;
            bool aguardando;
            lock (_lock) aguardando = agora < _aguardarPortalAte;
            var desde = (agora - _ultimaChecagemRapida).TotalSeconds;
            // Fast checks run every SegundosChecagemRapida while waiting for the portal; a return
            // to focus triggers one only after SegundosMinFoco since the last check, and only
            // while waiting or out of time.
            bool checar = (aguardando && desde >= SegundosChecagemRapida)
                || (voltouAoFoco && desde >= SegundosMinFoco && (aguardando || (Ativa && SemTempo)));
            if (!checar || string.IsNullOrEmpty(Sessao.Dados?.Token)) return;
            // At most one validation in flight; overlapping ticks return immediately.
            if (Interlocked.Exchange(ref _checando, 1) == 1) return;
            _ultimaChecagemRapida = agora;
            Task.Run(async () =>
            {
                try { await Sessao.ValidarAsync().ConfigureAwait(false); }
                catch { }
                finally { Interlocked.Exchange(ref _checando, 0); }
            });
        }

        // ------------------------------------------------------------------
        //  Tick de 1 Hz
        // ------------------------------------------------------------------

        private static void _Tick()
        {
            bool precisaEnviar = false;
            try
            {
                var agora = DateTime.UtcNow;
                var ativa = Ativa;

                bool revitOcupado = false;
                try { revitOcupado = UiOcupada?.Invoke() ?? false; } catch { }
                if (Volatile.Read(ref _processando) > 0) revitOcupado = true;

                var input = _LastInput();
                bool mexeu = input != _ultimoInput;
                _ultimoInput = input;

                var foco = GetForegroundWindow();
                var nossoProcesso = _DoNossoProcesso(foco);

                lock (_lock)
                {
                    // Gap limitado: um tick atrasado não cobra o intervalo inteiro.
                    var transcorrido = Math.Max(0d, Math.Min(5d, (agora - _ultimoTick).TotalSeconds));
                    _ultimoTick = agora;

                    var hoje = Hoje();
                    // Day rollover in Brasília time (UTC-3) resets local free time to the default
                    // before the server reports the real value.
                    if (_diaLocal != hoje)
                    {
                        // Virou o dia com a aba aberta: o grátis renova em Brasília.
                        _diaLocal = hoje;
                        if (ativa) _gratisLocal = GRATIS_POR_DIA;
                    }

                    UsoAberto guiando = null;
                    int abertoPro = 0;
                    foreach (var u in _usos)
                    {
                        if (!u.Pro) continue;      // Lite não conta e não pausa o contador.
                        abertoPro++;

                        // Dentro do Revit: vale o foco no nosso processo; janela própria:
                        // vale o foco nela ou numa filha/modal dela.
                        bool emFoco = u.Janela == null ? nossoProcesso : _PertenceA(foco, u.Janela);
                        if (emFoco && mexeu) u.UltimaAtividade = agora;
                        // Command processing in Revit keeps in-Revit uses active even without
                        // input or focus.
                        if (u.Janela == null && revitOcupado) u.UltimaAtividade = agora;

                        var tempoOcioso = (agora - u.UltimaAtividade).TotalSeconds;
                        // Active means focused with input within SegundosOcioso seconds, or Revit
                        // busy for an in-Revit use.
                        u.AtivoAgora = (emFoco && tempoOcioso <= SegundosOcioso)
                            || (u.Janela == null && revitOcupado);
                        // When several Pro uses are active, the last one in the list receives the
                        // whole second; time is never billed twice for parallel buttons.
                        if (u.AtivoAgora) guiando = u;
                    }

                    bool temTempo = _saldoLocal > 0 || _gratisLocal > 0;
                    bool cobravel = ativa && guiando != null && temTempo;
                    // Paused only when Pro uses are open and none is active; Lite uses never
                    // affect it.
                    Pausado = abertoPro > 0 && guiando == null;

                    if (cobravel)
                    {
                        // Elapsed time accumulates as a fraction so 1 Hz ticks that fire at 0.98 s
                        // or 1.03 s still add up to whole seconds; only whole seconds are
                        // deducted, and the remainder carries over.
                        _fracao += transcorrido;
                        var inteiros = (int)_fracao;
                        _fracao -= inteiros;
                        for (int i = 0; i < inteiros; i++)
                        {
                            // Bought balance is spent before free time; each second is also
                            // credited to the guiding use so the queued record can later be
                            // subtracted from the server balance.
                            if (_saldoLocal > 0) { _saldoLocal--; guiando.TrechoCobrado++; }
                            else if (_gratisLocal > 0) { _gratisLocal--; guiando.TrechoGratis++; }
                            else break;
                            guiando.TrechoSegundos++;
                        }
                    }
                    else
                    {
                        // Resetting the fraction means a pause never leaves a partial second that
                        // would be billed on the next active tick.
                        _fracao = 0;
                    }

                    // Every SegundosLote seconds all open trechos are closed into the queue and
                    // saved, so a crash loses at most about one batch period.
                    if ((agora - _ultimoLote).TotalSeconds >= SegundosLote)
                    {
                        _ultimoLote = agora;
                        foreach (var u in _usos) _FecharTrecho_NoLock(u, agora);
                        _SalvarFila_NoLock();
                        precisaEnviar = true;
                    }
                }

                _ChecagemRapida(agora, nossoProcesso);
                _VerificarDisponibilidade();
                if (UsosAbertos > 0) _Notificar();
            }
            catch
            {
                // contador nunca derruba o Artemis
            }
            finally
            {
                // One-shot timer rearmed in finally, so ticks never overlap and an exception never
                // stops the counter.
                try { _timer?.Change(1000, Timeout.Infinite); } catch { }
            }

            // Sending happens outside the lock and try, after the timer has been rearmed.
            if (precisaEnviar) _ = EnviarFilaAsync();
        }

        /// <summary>
        /// Fecha o trecho em andamento e o põe na fila.
        /// </summary>
        private static void _FecharTrecho_NoLock(UsoAberto u, DateTime agora)
        {
            // Trechos under one second or outside per-minute mode are discarded, but the counters
            // are still reset below.
            if (u.TrechoSegundos >= 1 && Ativa)
            {
                // End is set 5 s earlier but never before the start; the duration is sent
                // separately as duracao_segundos.
                var fim = agora.AddSeconds(-5);
                if (fim < u.TrechoInicio) fim = u.TrechoInicio;
                if (_fila == null) _CarregarFila_NoLock();
                _fila.Add(new RegistroUso
                {
                    id = Guid.NewGuid().ToString(),
                    slug = u.Slug,
                    inicio = u.TrechoInicio.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    fim = fim.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    duracao_segundos = u.TrechoSegundos,
                    device_id = DeviceInfo.Id,
                    cobrado_local = u.TrechoCobrado,
                    gratis_local = u.TrechoGratis,
                    dia_local = u.TrechoInicio.AddHours(-3).ToString("yyyy-MM-dd"),
                    usuario_local = _UsuarioAtual(),
                });
            }
            u.TrechoInicio = agora;
            u.TrechoSegundos = 0;
            u.TrechoCobrado = 0;
            u.TrechoGratis = 0;
        }

        private static string _UsuarioAtual()
            => (Sessao.Dados?.Email ?? "").Trim().ToLowerInvariant();

        private static void _VerificarDisponibilidade()
        {
            var agora = TemTempo;
            bool mudou;
            lock (_lock)
            {
                mudou = agora != _temTempoNotificado;
                _temTempoNotificado = agora;
            }
            if (!mudou) return;
            try { DisponibilidadeMudou?.Invoke(); } catch { }
        }

        private static void _Notificar()
        {
            try { EstadoMudou?.Invoke(); } catch { }
        }

        // ------------------------------------------------------------------
        //  Fila (disco)
        // ------------------------------------------------------------------

        private static void _CarregarFila_NoLock()
        {
            if (_fila != null) return;
            _fila = new List<RegistroUso>();
            try
            {
                if (File.Exists(_Caminho))
                {
                    // A corrupt or unreadable file is replaced by an empty queue, and that empty
                    // queue overwrites the file at the next save.
                    var lidos = JsonSerializer.Deserialize<List<RegistroUso>>(File.ReadAllText(_Caminho));
                    if (lidos != null) _fila = lidos;
                }
            }
            catch { _fila = new List<RegistroUso>(); }
        }

        private static void _SalvarFila_NoLock()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_Caminho));
                File.WriteAllText(_Caminho, JsonSerializer.Serialize(_fila ?? new List<RegistroUso>()));
            }
            catch
            {
                // fila na memória ainda assim; tenta de novo no próximo fechamento
            }
        }

        // ------------------------------------------------------------------
        //  Win32
        // ------------------------------------------------------------------

        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        private static uint _LastInput()
        {
            try
            {
                var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
                // The last-input time is compared only for change, so GetTickCount wraparound does
                // not matter; failure returns 0 and reads as no input.
                return GetLastInputInfo(ref info) ? info.dwTime : 0;
            }
            catch { return 0; }
        }

        private static bool _DoNossoProcesso(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) return false;
            GetWindowThreadProcessId(hwnd, out uint pid);
            // The foreground window counts as in Revit when it belongs to this process, including
            // dialogs opened from other add-ins.
            return (int)pid == _pid;
        }

        /// <summary>True se a janela em foco é a do botão ou uma filha/modal da própria janela.</summary>
        private static bool _PertenceA(IntPtr fg, Func<IntPtr> janela)
        {
            IntPtr hwnd;
            try { hwnd = janela(); }
            catch { return false; }          // janela já destruída
            if (hwnd == IntPtr.Zero || fg == IntPtr.Zero) return false;

            IntPtr atual = fg;
            // Follows owner, then parent, up to 12 levels, so modal dialogs of the button's window
            // count as its focus without an endless loop on cyclic chains.
            for (int i = 0; i < 12 && atual != IntPtr.Zero; i++)
            {
                if (atual == hwnd) return true;
                var dono = GetWindow(atual, GW_OWNER);
                atual = dono != IntPtr.Zero ? dono : GetParent(atual);
            }
            return false;
        }
    }
}
