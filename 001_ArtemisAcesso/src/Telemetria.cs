using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using V = Artemis.Acesso.AtualizadorApp;

namespace Artemis.Acesso
{
    /// <summary>
    /// Telemetria de uso.
    /// Origem ÚNICA de eventos de uso: este helper, no assembly compartilhado.
    /// </summary>
    public static class Telemetria
    {
        /// <summary>
        /// Batch size per send; a longer queue drains over several flushes.
        /// </summary>
        private const int MAX_LOTE = 500;

        // ─── Fila em disco %AppData%\Artemis\telemetria_fila.json ───────────
        // Telemetria é best-effort e nunca pode derrubar o plugin.
        // Envia lotes de até 500 a cada 5 min + na subida.
        private static List<EventoUso> _fila;
        private static System.Timers.Timer _timer;
        private static bool _flushing;
        private static bool _sessaoEnviada;

        private static readonly TimeSpan INTERVALO = TimeSpan.FromMinutes(5);
        private static readonly object _lock = new object();

        /// <summary>
        /// Roaming AppData, unlike the session file, which lives in LocalAppData.
        /// </summary>
        private static string _Caminho =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "Artemis", "telemetria_fila.json");

        /// <summary>Chamar no Startup do plugin. Idempotente.</summary>
        public static void Iniciar()
        {
            // Runs before the timer check, so a repeated call only reloads, and the load itself
            // stops early once the queue exists.
            _CarregarFila();
            if (_timer != null) return;
            _timer = new System.Timers.Timer(INTERVALO.TotalMilliseconds) { AutoReset = true };
            // Timer ticks can overlap a running flush; the _flushing flag turns the extra ones
            // away.
            _timer.Elapsed += (s, e) => _ = FlushAsync(); // fire-and-forget no timer, fora da thread da UI
            _timer.Start();
            _ = FlushAsync(); // envia na subida (eventos pendentes de execução anterior)
        }

        /// <summary>
        /// Uma vez por execução: informa ao servidor a sessão e a versão instalada. Fire-and-forget.
        /// </summary>
        public static void RegistrarSessao()
        {
            if (_sessaoEnviada) return;
            var token = Sessao.Dados?.Token;
            if (string.IsNullOrEmpty(token)) return;
            var serial = Sessao.Dados?.SessionId;
            _ = _EnviarSessaoAsync(token, serial);
        }

        private static async Task _EnviarSessaoAsync(string token, string serial)
        {
            try
            {
                var status = await ApiClient.TelemetriaSessaoAsync(token, serial, V.VersaoAtual, "stable").ConfigureAwait(false);
                // Only a 200 marks the session as sent; any other result lets a later call try
                // again.
                if (status == 200) _sessaoEnviada = true;
            }
            catch { /* best-effort */ }
        }

        /// <summary>
        /// Abre o registro de um uso de ferramenta. using-pattern:
        ///
        ///     using (Telemetria.Uso("SLUG")) { /* executa */ }
        ///
        /// Dispose SEMPRE roda, inclusive quando a execução sai por exceção;
        /// fim - inicio vira a duracao_segundos.
        /// </summary>
        public static EscopoUso Uso(string slug)
            => new EscopoUso(slug, null);

        /// <summary>
        /// Mesma coisa, mas aceita um delegate que retorna a HWND de uma janela
        /// usada durante a execução; repassado à minutagem.
        /// </summary>
        public static EscopoUso Uso(string slug, Func<System.IntPtr> janelaSolta)
            => new EscopoUso(slug, janelaSolta);

        public sealed class EscopoUso : IDisposable
        {
            private readonly string _slug;
            private readonly DateTimeOffset _inicio;
            private readonly string _id;
            private readonly object _usoMinutagem; // uso aberto na Minutagem
            private bool _fechado;

            internal EscopoUso(string slug, Func<System.IntPtr> janelaSolta)
            {
                _slug = slug;
                _id = Guid.NewGuid().ToString();
                // Local time with offset, so the queued ISO text keeps the user's time zone.
                _inicio = DateTimeOffset.Now;
                // Minutagem: falha não abre uso nem altera a execução principal.
                try { _usoMinutagem = Minutagem.AbrirUso(slug, janelaSolta); } catch { /* best-effort */ }
            }

            public void Dispose()
            {
                // Guards against double Dispose, which would close the minute use twice and queue
                // a duplicate event.
                if (_fechado) return;
                _fechado = true;
                // Minutagem: fecha o uso aberto no construtor.
                try { Minutagem.FecharUso(_usoMinutagem); } catch { /* nunca propaga */ }
                try
                {
                    if (string.IsNullOrEmpty(_slug)) return; // slug inválido: nada enfileira
                    var fim = DateTimeOffset.Now;
                    Telemetria.Enfileirar(new EventoUso
                    {
                        id   = _id,
                        slug = _slug,
                        // ISO-8601 com offset local.
                        inicio   = _inicio.ToString("o"),
                        fim      = fim.ToString("o"),
                        duracao_segundos = (int)Math.Max(0, Math.Round((fim - _inicio).TotalSeconds)),
                    });
                }
                catch { /* nunca propaga */ }
            }
        }

        /// <summary>Enfileira um evento (persiste imediatamente). Thread-safe.</summary>
        public static void Enfileirar(EventoUso ev)
        {
            if (ev == null) return;
            lock (_lock)
            {
                if (_fila == null) _CarregarFila_NoLock();
                _fila.Add(ev);
                // The whole queue is rewritten on every event, so the write cost grows with the
                // queue length.
                _SalvarFila_NoLock();
            }
        }

        /// <summary>
        /// Envia um lote de até 500 eventos e remove os confirmados por 200 OU 422
        /// (rejeição é definitiva — reenviar não adianta). Sem token, nada é enviado.
        /// Outros códigos / erro de rede: eventos permanecem. Nunca lança na UI. Re-entrância bloqueada.
        /// </summary>
        public static async Task FlushAsync()
        {
            string token, serial;
            List<EventoUso> lote;
            lock (_lock)
            {
                // Only one flush at a time; an overlapping call returns at once and does not wait.
                if (_flushing) return;
                if (_fila == null) _CarregarFila_NoLock();
                if (_fila.Count == 0) return;
                token = Sessao.Dados?.Token;
                serial = Sessao.Dados?.SessionId;
                if (string.IsNullOrEmpty(token)) return;
                _flushing = true;
                // O lote = os N mais ANTIGOS (fila em ordem de chegada).
                lote = _fila.Take(MAX_LOTE).ToList();
            }
            try
            {
                var payload = new { plugin_version = V.VersaoAtual, channel = "stable", eventos = lote };
                var json = JsonSerializer.Serialize(payload);
                var status = await ApiClient.TelemetriaUsoAsync(token, serial, json).ConfigureAwait(false);
                if (status == 200 || status == 422)
                {
                    // Removes by id, not by position, so events added during the send survive.
                    var ids = new HashSet<string>(lote.Select(e => e.id));
                    lock (_lock) { _fila.RemoveAll(e => ids.Contains(e.id)); _SalvarFila_NoLock(); }
                }
            }
            catch { /* nunca propaga para a UI */ }
            finally { lock (_lock) { _flushing = false; } }
        }

        /// <summary>
        /// Flush curto para fechamento do processo: espera no máximo 6 s.
        /// O que não for enviado fica persistido e sai na próxima inicialização.
        /// </summary>
        public static void FlushSincrono()
        {
            // Wait times out after 6 s but does not cancel the send, which may still finish in the
            // background.
            try { FlushAsync().Wait(TimeSpan.FromSeconds(6)); }
            catch { /* best-effort */ }
        }

        // ─── Persistência da fila ───────────────────────────────────────────
        private static void _CarregarFila()
        {
            lock (_lock) { _CarregarFila_NoLock(); }
        }
        private static void _CarregarFila_NoLock()
        {
            if (_fila != null) return;
            _fila = new List<EventoUso>();
            try
            {
                if (File.Exists(_Caminho))
                {
                    var lista = JsonSerializer.Deserialize<List<EventoUso>>(File.ReadAllText(_Caminho));
                    // An unreadable file leaves the queue empty, and the next save overwrites it,
                    // losing those events.
                    if (lista != null) _fila = lista;
                }
            }
            catch { }
        }
        private static void _SalvarFila_NoLock()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_Caminho));
                File.WriteAllText(_Caminho, JsonSerializer.Serialize(_fila));
            }
            catch { /* best-effort: se o disco falha, o uso se perde — nunca propaga */ }
        }

    }
}
