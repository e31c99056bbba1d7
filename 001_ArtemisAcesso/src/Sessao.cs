using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Artemis.Acesso
{
    /// <summary>
    /// Estado de sessão em memória, com fallback em DPAPI
    /// em <c>%LocalAppData%\Artemis\sessao.dat</c>. Cada pacote do Artemis lê daqui
    /// (<see cref="Sessao.PodeUsar"/>) sem precisar bater em rede.
    /// </summary>
    public static class Sessao
    {
        /// <summary>
        /// Null until loaded from disk or set by login; a null here with _carregado true means
        /// there is no session.
        /// </summary>
        static SessaoDados _dados;
        /// <summary>
        /// Set once the disk has been read, so Dados does not reread the file after a logout nulls
        /// _dados.
        /// </summary>
        static bool        _carregado;

        /// <summary>Pacotes Artemis ativos da assinatura (slugs, ex.: "GEDIDOC").
        /// Plugins chamam Sessao.TemPacote ou PodeUsar(recurso).</summary>
        public static List<string> PacotesAtivos { get; private set; } = new List<string>();


        /// <summary>Status atual. Chame <see cref="ValidarAsync"/> para forçar checagem.</summary>
        public static StatusSessao Status { get; private set; } = StatusSessao.NaoAutenticado;

        /// <summary>Código de erro da última validação que falhou. String vazia se nada.</summary>
        public static string MensagemUltimoErro { get; private set; } = "";

        /// <summary>
        /// Action que leva uma chamada para a thread da UI antes de
        /// disparar <see cref="SessaoMudou"/>. Quem hospeda seta isto na inicialização.
        /// Se ficar nulo, o evento é disparado direto da thread que chamou.
        /// </summary>
        public static System.Action<System.Action> MarshalParaUI;

        /// <summary>Disparado sempre que o estado da sessão muda.</summary>
        public static event System.Action SessaoMudou;

        /// <summary>
        /// Dispara <see cref="SessaoMudou"/> na thread da UI (via
        /// <see cref="MarshalParaUI"/> se o hospedeiro setou; fallback direto).
        /// </summary>
        static void _DispararSessaoMudou()
        {
            // Copies the delegate first so a subscriber removed on another thread cannot turn it
            // null between the check and the call.
            var h = SessaoMudou;
            if (h == null) return;
            // Sempre via o marshal quando o hospedeiro registrou; sem ele cai no invoke direto.
            Action invocar = () => { try { h(); } catch { /* subscriber não derruba o caller */ } };
            // Read once into a local, so the host can swap or clear the marshal while this runs.
            var marshal = MarshalParaUI;
            if (marshal == null) { invocar(); return; }
            try { marshal(invocar); }
            catch { invocar(); } // marshal falhou → melhor invocar direto do que o evento sumir
        }

        /// <summary>True se há sessão local. Para validar contra o servidor, use ValidarAsync.</summary>
        public static bool EstaLogado => Status == StatusSessao.Autenticado || Status == StatusSessao.AutenticadoOffline;

        /// <summary>Dados da sessão (último login/validação bem-sucedidos).</summary>
        public static SessaoDados Dados
        {
            get
            {
                // Lazy load: the first access pulls the session from disk and sets Status to
                // offline or expired.
                if (!_carregado) _CarregarDoDisco();
                return _dados;
            }
        }

        /// <summary>Tem este pacote Artemis na assinatura? Slug vazio = true.</summary>
        public static bool TemPacote(string slug)
        {
            // A null or empty slug counts as no package needed, so a tool with no package is
            // always allowed.
            if (string.IsNullOrEmpty(slug)) return true;
            return PacotesAtivos.Contains(slug);
        }

        /// <summary>
        /// Decisão "posso rodar?":
        /// • Não logado ou sem cache → não.
        /// • Assinatura não utilizável → não (exceto em modo offline).
        /// • Com recurso informado → o pacote do recurso tem que constar na assinatura.
        /// </summary>
        public static bool PodeUsar(string recurso = null)
        {
            if (!EstaLogado) return false;
            // Uses the field and not Dados, so this never touches the disk; before any load it
            // returns false because Status is still NaoAutenticado.
            var d = _dados;
            if (d == null) return false;
            // Vencida e fora da carência no Autenticado normal: bloqueia.
            if (!d.AssinaturaUtilizavel() && Status != StatusSessao.AutenticadoOffline) return false;
            // The resource name is matched as a package slug; PacotesLite is not checked here.
            return string.IsNullOrEmpty(recurso) || TemPacote(recurso);
        }

        /// <summary>Chamado por LoginWindow após login bem-sucedido.</summary>
        public static void Logar(LoginResposta r)
        {
            // A null package list from the server becomes empty, so PacotesAtivos is never null.
            var pacotes = r.Pacotes ?? new List<string>();
            _dados = new SessaoDados
            {
                Token           = r.Token,
                SessionId       = r.SessionId,
                UserId          = r.UserId,
                Email           = r.Email,
                Nome            = r.Nome,
                Plano           = r.Plano,
                Preco           = r.Preco,
                ValidoAte       = r.ValidoAte,
                UltimaValidacaoOk = DateTime.UtcNow,
                Pacotes         = pacotes,
                PacotesLite     = r.PacotesLite ?? new List<string>(),
                IsAtivo         = r.IsAtivo,
            };
            // Must come before Status is computed, because AssinaturaUtilizavel reads
            // PlanoPorMinutos and MinAssinaturaValida, which this sets.
            _dados.AplicarMinutagem(r.Minutagem);
            _dados.BancoHorasSegundos = Math.Max(0, r.BancoHorasSegundos);
            _dados.BancoHorasEmUso = r.BancoHorasEmUso;
            // Marks the data as loaded so a later Dados access does not overwrite the fresh login
            // with the older disk copy.
            _carregado = true;
            PacotesAtivos = pacotes;

            // Saves before raising the event, so subscribers that reread from disk see the new
            // session.
            SessaoLocal.Salvar(_dados);
            Status = _dados.AssinaturaUtilizavel() ? StatusSessao.Autenticado : StatusSessao.AssinaturaVencida;
            // Runs after Status is final, so the minute clock sees the new state.
            Minutagem.AoAtualizarSessao();
            _DispararSessaoMudou();
        }

        /// <summary>Desloga LOCAL e REMOTAMENTE (chama /auth/logout para liberar a seat).</summary>
        public static async System.Threading.Tasks.Task DeslogarAsync()
        {
            try
            {
                // The server is called first while the token still exists; any failure is ignored
                // and the local logout always goes ahead.
                if (_dados != null && !string.IsNullOrEmpty(_dados.Token))
                    await ApiClient.LogoutAsync(_dados.Token).ConfigureAwait(false);
            }
            catch { /* best-effort */ }
            _dados = null;
            PacotesAtivos = new List<string>();
            SessaoLocal.Limpar();
            Status = StatusSessao.NaoAutenticado;
            Minutagem.AoAtualizarSessao();   // sem sessão — o relógio fica parado
            _DispararSessaoMudou();
        }

        /// <summary>Desloga somente LOCAL (sem chamar o servidor).</summary>
        public static void DeslogarLocal()
        {
            _dados = null;
            PacotesAtivos = new List<string>();
            SessaoLocal.Limpar();
            Status = StatusSessao.NaoAutenticado;
            Minutagem.AoAtualizarSessao();
            _DispararSessaoMudou();
        }

        /// <summary>
        /// Valida contra o servidor. Fluxo:
        /// 1. Sem cache → NaoAutenticado.
        /// 2. Valida token/sessão no servidor → atualiza cache OU apaga se inválido.
        /// 3. Erro de rede → AutenticadoOffline se cache ainda está dentro da janela de graça.
        /// </summary>
        public static async System.Threading.Tasks.Task<StatusSessao> ValidarAsync()
        {
            // Loads first so a call before any Dados access still finds the cached token.
            if (!_carregado) _CarregarDoDisco();
            if (_dados == null || string.IsNullOrEmpty(_dados.Token))
            {
                Status = StatusSessao.NaoAutenticado;
                _DispararSessaoMudou();
                return Status;
            }

            var r = await ApiClient.ValidarSessaoAsync(_dados.Token, _dados.SessionId).ConfigureAwait(false);
            if (r.Ok)
            {
                _dados.ValidoAte   = r.Dados.ValidoAte;
                // A null plan from the server keeps the old plan, and the price changes only when
                // a plan came with it, so the two stay paired.
                _dados.Plano       = r.Dados.Plano ?? _dados.Plano;
                if (r.Dados.Plano != null) _dados.Preco = r.Dados.Preco;
                _dados.UltimaValidacaoOk = DateTime.UtcNow;
                _dados.IsAtivo     = r.Dados.IsAtivo;
                // A null list keeps the previous packages; an empty list clears them.
                if (r.Dados.Pacotes != null)
                {
                    _dados.Pacotes  = r.Dados.Pacotes;
                    PacotesAtivos   = r.Dados.Pacotes;
                }
                if (r.Dados.PacotesLite != null)
                {
                    _dados.PacotesLite = r.Dados.PacotesLite;
                }
                // A null minute block switches the session back to a normal plan and zeroes the
                // balance and quotas.
                _dados.AplicarMinutagem(r.Dados.Minutagem);
                _dados.BancoHorasSegundos = Math.Max(0, r.Dados.BancoHorasSegundos);
                _dados.BancoHorasEmUso = r.Dados.BancoHorasEmUso;
                SessaoLocal.Salvar(_dados);
                Status = _dados.AssinaturaUtilizavel() ? StatusSessao.Autenticado : StatusSessao.AssinaturaVencida;
            }
            else
            {
                MensagemUltimoErro = r.Erro ?? "";
                // Only these server codes end or block the session; any other error, including
                // network failure, falls into the offline branch.
                if (r.Erro == "SESSAO_ENCERRADA_EM_OUTRO_PC")
                {
                    _dados = null;
                    SessaoLocal.Limpar();
                    Status = StatusSessao.EncerradaEmOutroPc;
                }
                else if (r.Erro == "ASSINATURA_VENCIDA")
                {
                    // The cache is kept, so PodeUsar still refuses but the user does not have to
                    // log in again.
                    Status = StatusSessao.AssinaturaVencida;
                }
                else if (r.Erro == "TOKEN_INVALIDO")
                {
                    _dados = null;
                    SessaoLocal.Limpar();
                    Status = StatusSessao.NaoAutenticado;
                }
                else
                {
                    // Rede/5xx/timeout: segue offline se dentro da janela de graça
                    // e a assinatura (ou a minutagem) ainda vale.
                    bool?porMinAssinaturaValida = _dados.PlanoPorMinutos ? _dados.MinAssinaturaValida : (bool?)null;
                    // For minute plans the validity flag from the last sync decides; for other
                    // plans the due date decides, and the 10-minute grace does not apply offline.
                    bool minutagemAindaValida = porMinAssinaturaValida ?? _dados.AssinaturaEstaEmDia();
                    // Offline is allowed for up to 2 days after the last good validation. For
                    // example, validated Monday at 10:00 UTC, network fails until Wednesday at
                    // 10:00 UTC.
                    if (_dados.EstaDentroDoGracePeriod(2) && minutagemAindaValida)
                        Status = StatusSessao.AutenticadoOffline;
                    else
                        Status = StatusSessao.NaoAutenticado;
                }
            }
            // Runs on every path, including errors, so the minute clock always tracks the final
            // Status.
            Minutagem.AoAtualizarSessao();
            _DispararSessaoMudou();
            return Status;
        }

        static void _CarregarDoDisco()
        {
            _dados = SessaoLocal.Ler();
            _carregado = true;
            // A missing, corrupt or other-user file all come back as null and count as logged out.
            if (_dados == null) { Status = StatusSessao.NaoAutenticado; return; }
            PacotesAtivos = _dados.Pacotes ?? new System.Collections.Generic.List<string>();
            // A session read from disk is never Autenticado; it stays offline until ValidarAsync
            // reaches the server.
            Status = _dados.AssinaturaUtilizavel() ? StatusSessao.AutenticadoOffline : StatusSessao.AssinaturaVencida;
        }
    }

    /// <summary>Dados persistidos da sessão. Serializado em DPAPI.</summary>
    public class SessaoDados
    {
        public string   Token             { get; set; }
        public string   SessionId         { get; set; }
        public string   UserId            { get; set; }
        public string   Email             { get; set; }
        public string   Nome              { get; set; }
        public string   Plano             { get; set; }
        public string   Preco             { get; set; }
        public DateTime ValidoAte         { get; set; }
        public DateTime UltimaValidacaoOk { get; set; }
        public List<string> Pacotes       { get; set; } = new List<string>();
        public List<string> PacotesLite   { get; set; } = new List<string>();
        /// <summary>
        /// Defaults to true so an older file without the isAtivo line does not block the account.
        /// </summary>
        public bool     IsAtivo           { get; set; } = true;

        // ── Assinatura por MINUTOS ───────────────────────────────────────
        /// <summary>true se o plano é por minutos. Default false (mensal/anual normais).</summary>
        public bool PlanoPorMinutos { get; set; }
        /// <summary>Assinatura por minutos ainda válida? Ignorado se PlanoPorMinutos for false.</summary>
        public bool MinAssinaturaValida { get; set; }
        /// <summary>Saldo ATIVO de minutos (segundos), calculado pelo servidor.</summary>
        public long SaldoSegundos { get; set; }
        /// <summary>Remanescente do plano sozinho (não inclui grátis).</summary>
        public long SaldoPlanoSegundos { get; set; }
        // ── Banco de Horas ───────────────────────────────────────────────
        /// <summary>Saldo DISPONÍVEL do banco de horas (segundos). 0 = vazio.</summary>
        public long BancoHorasSegundos { get; set; }
        /// <summary>Se true, o banco de horas está em uso.</summary>
        public bool BancoHorasEmUso { get; set; }
        /// <summary>Segundos grátis ainda restantes HOJE.</summary>
        public int  GratisRestanteHoje { get; set; }
        /// <summary>Dia a que o grátis restante se refere.</summary>
        public string MinutagemDia { get; set; }
        /// <summary>Quando este snapshot foi tirado (UTC).</summary>
        public DateTime SaldoSyncEm { get; set; }

        // ── Cotas ─────────────────────────────────────────────────────────
        /// <summary>Limite da cota "Detalhar" no período.</summary>
        public int  CotaDetalharLimite    { get; set; }
        /// <summary>Restantes da cota "Detalhar" agora.</summary>
        public int  CotaDetalharRestantes { get; set; }
        /// <summary>Limite da cota "Criar" no período.</summary>
        public int  CotaCriarLimite       { get; set; }
        /// <summary>Restantes da cota "Criar" agora.</summary>
        public int  CotaCriarRestantes    { get; set; }
        /// <summary>Flag de cotas repassada pelo servidor.</summary>
        public bool CotasSempre           { get; set; }

        public void AplicarMinutagem(MinutagemInfo m)
        {
            // The presence of the minute block is what marks a minute plan; the server sends no
            // separate flag.
            PlanoPorMinutos        = m != null;
            if (m == null)
            {
                // SaldoPlanoSegundos and SaldoSyncEm are not reset here and keep their last
                // values.
                MinAssinaturaValida = false;
                SaldoSegundos       = 0;
                GratisRestanteHoje  = 0;
                MinutagemDia        = null;
                CotaDetalharLimite = CotaDetalharRestantes = 0;
                CotaCriarLimite    = CotaCriarRestantes    = 0;
                CotasSempre        = false;
                return;
            }
            MinAssinaturaValida = m.AssinaturaValida;
            // Negative balances from the server are clamped to 0.
            SaldoSegundos       = Math.Max(0, m.SaldoSegundos);
            SaldoPlanoSegundos  = Math.Max(0, m.SaldoPlanoSegundos);
            GratisRestanteHoje  = Math.Max(0, m.GratisRestanteHoje);
            MinutagemDia        = m.Dia;
            SaldoSyncEm         = DateTime.UtcNow;
            CotaDetalharLimite  = m.CotaDetalhar?.Limite    ?? 0;
            CotaDetalharRestantes = m.CotaDetalhar?.Restantes ?? 0;
            CotaCriarLimite       = m.CotaCriar?.Limite     ?? 0;
            CotaCriarRestantes    = m.CotaCriar?.Restantes  ?? 0;
            CotasSempre         = m.CotasSempre;
        }

        /// <summary>Para plano por minutos, a vigência vem da minutagem; caso contrário,
        /// da assinatura (+10min de carência).</summary>
        public bool AssinaturaUtilizavel()
        {
            // A minute plan skips the IsAtivo check and the 10-minute grace; only the server's
            // flag counts.
            if (PlanoPorMinutos) return MinAssinaturaValida;
            if (!IsAtivo) return false; // conta revogada — bloqueia mesmo com assinatura em dia
            if (AssinaturaEstaEmDia()) return true;
            return EmCarencia();
        }

        /// <summary>Janela curta (10 min desde a última validação OK) durante a qual uma
        /// assinatura vencida ainda é aceita.</summary>
        public bool EmCarencia()
        {
            if (PlanoPorMinutos || !IsAtivo || AssinaturaEstaEmDia()) return false;
            // Never validated means no grace, even if the due date has just passed.
            if (UltimaValidacaoOk == DateTime.MinValue) return false;
            return (DateTime.UtcNow - UltimaValidacaoOk).TotalMinutes <= 10.0;
        }

        /// <summary>True se ainda dentro da janela offline (<paramref name="dias"/> dias
        /// desde a última validação OK). Sem validação registrada, retorna false.</summary>
        public bool EstaDentroDoGracePeriod(int dias = 2)
        {
            // A session never validated gets no offline window.
            if (UltimaValidacaoOk == DateTime.MinValue) return false;
            return (DateTime.UtcNow - UltimaValidacaoOk).TotalDays <= dias;
        }

        /// <summary>True se a data de validade ainda não passou (comparando com
        /// o tempo atual UTC do cliente).</summary>
        public bool AssinaturaEstaEmDia() => ValidoAte > DateTime.UtcNow;
    }

    /// <summary>
    /// Persistência local da sessão. Protegida
    /// por DPAPI (CurrentUser) e gravada em %LocalAppData%\Artemis\sessao.dat.
    /// CurrentUser: só o mesmo usuário Windows consegue decifrar.
    /// </summary>
    public static class SessaoLocal
    {
        static readonly string PASTA   = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "Artemis");
        static readonly string ARQUIVO = System.IO.Path.Combine(PASTA, "sessao.dat");
        /// <summary>
        /// Protect and Unprotect must use the same entropy; changing these bytes makes every saved
        /// session unreadable, and Ler then returns null.
        /// </summary>
        static readonly byte[] ENTROPIA = System.Text.Encoding.UTF8.GetBytes("Artemis-Plugin-DPAPI-v1");

        public static void Salvar(SessaoDados s)
        {
            try
            {
                System.IO.Directory.CreateDirectory(PASTA);
                var txt = new StringBuilder();
                // One key=value line per field; values with a line break would break the format,
                // because Ler splits on CR and LF.
                txt.AppendLine("token="           + s.Token);
                txt.AppendLine("sessionId="       + s.SessionId);
                txt.AppendLine("userId="          + s.UserId);
                txt.AppendLine("email="           + s.Email);
                txt.AppendLine("nome="            + s.Nome);
                txt.AppendLine("plano="           + s.Plano);
                txt.AppendLine("preco="           + s.Preco);
                txt.AppendLine("validoAte="       + s.ValidoAte.ToString("o"));
                txt.AppendLine("ultimaOk="        + s.UltimaValidacaoOk.ToString("o"));
                // Slugs are joined with commas, so a slug that contains a comma would be split
                // apart when read back.
                txt.AppendLine("pacotes="         + (s.Pacotes     != null ? string.Join(",", s.Pacotes)     : ""));
                txt.AppendLine("isAtivo="         + (s.IsAtivo ? "1" : "0"));
                txt.AppendLine("pacotesLite="     + (s.PacotesLite != null ? string.Join(",", s.PacotesLite) : ""));
                txt.AppendLine("porMinutos="      + (s.PlanoPorMinutos      ? "1" : "0"));
                txt.AppendLine("minValida="       + (s.MinAssinaturaValida  ? "1" : "0"));
                txt.AppendLine("saldo="           + s.SaldoSegundos.ToString());
                txt.AppendLine("saldoPlano="      + s.SaldoPlanoSegundos.ToString());
                // Format is seconds/in-use. For example, 3600 seconds in use is saved as "3600/1".
                txt.AppendLine("banco="           + s.BancoHorasSegundos.ToString() + "/" + (s.BancoHorasEmUso ? "1" : "0"));
                txt.AppendLine("gratis="          + s.GratisRestanteHoje.ToString());
                txt.AppendLine("minDia="          + s.MinutagemDia);
                txt.AppendLine("saldoSync="       + s.SaldoSyncEm.ToString("o"));
                // Cotas, formato "limite/restantes".
                txt.AppendLine("cotaDet="         + s.CotaDetalharLimite.ToString() + "/" + s.CotaDetalharRestantes.ToString());
                txt.AppendLine("cotaCri="         + s.CotaCriarLimite.ToString()    + "/" + s.CotaCriarRestantes.ToString());
                txt.AppendLine("cotaSempre="      + (s.CotasSempre ? "1" : "0"));
                var bytes = System.Text.Encoding.UTF8.GetBytes(txt.ToString());
                var cifrado = System.Security.Cryptography.ProtectedData.Protect(
                    bytes, ENTROPIA,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                // Overwrites the whole file; every error is swallowed, so the session then lives
                // only in memory.
                System.IO.File.WriteAllBytes(ARQUIVO, cifrado);
            }
            catch { /* falha ao salvar = cliente roda online mesmo, sem persistir */ }
        }

        public static SessaoDados Ler()
        {
            try
            {
                if (!System.IO.File.Exists(ARQUIVO)) return null;
                var bytes = System.IO.File.ReadAllBytes(ARQUIVO);
                var decifrado = System.Security.Cryptography.ProtectedData.Unprotect(
                    bytes, ENTROPIA,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                var txt = System.Text.Encoding.UTF8.GetString(decifrado);

                var d = new System.Collections.Generic.Dictionary<string, string>();
                foreach (var linha in txt.Split(new[] { '\r', '\n' },
                         System.StringSplitOptions.RemoveEmptyEntries))
                {
                    var ix = linha.IndexOf('=');
                    if (ix < 0) continue;
                    // Splits on the first '=' only, so values that contain '=' survive. A repeated
                    // key keeps its last value.
                    d[linha.Substring(0, ix).Trim()] = linha.Substring(ix + 1);
                }

                var pacotesStr = _Get(d, "pacotes");
                var pacotes    = string.IsNullOrEmpty(pacotesStr)
                    ? new List<string>()
                    : new List<string>(pacotesStr.Split(',').Where(x => !string.IsNullOrEmpty(x)));

                var s = new SessaoDados
                {
                    Token           = _Get(d, "token"),
                    SessionId       = _Get(d, "sessionId"),
                    UserId          = _Get(d, "userId"),
                    Email           = _Get(d, "email"),
                    Nome            = _Get(d, "nome"),
                    Plano           = _Get(d, "plano"),
                    Preco           = _Get(d, "preco"),
                    ValidoAte       = _Data(_Get(d, "validoAte")),
                    UltimaValidacaoOk = _Data(_Get(d, "ultimaOk")),
                    Pacotes         = pacotes,
                    PacotesLite     = new List<string>(_Get(d, "pacotesLite").Split(',').Where(x => !string.IsNullOrEmpty(x))),
                    IsAtivo         = _Get(d, "isAtivo") != "0",
                    PlanoPorMinutos = _Get(d, "porMinutos") == "1",
                    MinAssinaturaValida = _Get(d, "minValida") == "1",
                    SaldoSegundos   = long.TryParse(_Get(d, "saldo"),     out var sld) ? sld : 0,
                    SaldoPlanoSegundos = long.TryParse(_Get(d, "saldoPlano"), out var sp) ? sp : 0,
                    GratisRestanteHoje = int.TryParse(_Get(d, "gratis"),  out var gtr) ? gtr : 0,
                    MinutagemDia    = _Get(d, "minDia"),
                    SaldoSyncEm     = _Data(_Get(d, "saldoSync")),
                };
                // Cotas. Formato 'limite/restantes'.
                _LerCota(_Get(d, "cotaDet"), out var clD, out var crD);
                _LerCota(_Get(d, "cotaCri"), out var clC, out var crC);
                s.CotaDetalharLimite    = clD;
                s.CotaDetalharRestantes = crD;
                s.CotaCriarLimite       = clC;
                s.CotaCriarRestantes    = crC;
                s.CotasSempre           = _Get(d, "cotaSempre") == "1";
                // Banco: formato 'segundos/em-uso'
                var banco = _Get(d, "banco").Split('/');
                // A missing or malformed line leaves the bank at 0 and not in use.
                if (banco.Length == 2 && long.TryParse(banco[0], out var bh))
                {
                    s.BancoHorasSegundos = bh;
                    s.BancoHorasEmUso = banco[1] == "1";
                }
                return s;
            }
            catch { return null; } // arquivo corrompido / mudou de usuário → relogar
        }

        static string _Get(System.Collections.Generic.Dictionary<string, string> d, string k)
            => d.TryGetValue(k, out var v) ? v : "";

        static void _LerCota(string s, out int limite, out int restantes)
        {
            limite = 0; restantes = 0;
            if (string.IsNullOrEmpty(s)) return;
            var partes = s.Split('/');
            if (partes.Length != 2) return;
            // A part that fails to parse stays 0; TryParse writes 0 on failure.
            int.TryParse(partes[0], out limite);
            int.TryParse(partes[1], out restantes);
        }
        static DateTime _Data(string iso)
        {
            // Lê como UTC; datas sem fuso são assumidas UTC.
            const System.Globalization.DateTimeStyles estilo =
                System.Globalization.DateTimeStyles.AdjustToUniversal |
                System.Globalization.DateTimeStyles.AssumeUniversal;
            // An empty or unreadable date becomes MinValue, which the grace checks treat as never
            // validated.
            return DateTime.TryParse(iso, null, estilo, out var dt) ? dt : DateTime.MinValue;
        }

        public static void Limpar()
        {
            try { if (System.IO.File.Exists(ARQUIVO)) System.IO.File.Delete(ARQUIVO); }
            catch { /* ignora */ }
        }
    }
}
