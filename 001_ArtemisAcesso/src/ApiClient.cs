/*
 * Wraps every backend call the plugin makes: login, periodic session validation, version lookup,
 * telemetry, usage and quota posting, and the password reset flow. Each public method builds an
 * HttpRequestMessage for a full URL that starts with BASE_URL. It sends the request through one of
 * two shared HttpClient instances, whose _Endereco handler can redirect the host from the
 * ARTEMIS_API_URL environment variable. It then turns the JSON reply into a typed result with the
 * private _J* readers. Network failures never propagate: login, validation and password calls map
 * them to the Falha codes TIMEOUT, OFFLINE or ERRO, telemetry, usage and quota calls return status
 * 0, and the version lookup returns null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Artemis.Acesso
{
    /// <summary>
    /// Cliente HTTP do backend. Timeout 8s (30s para o envio de e-mail de senha).
    /// </summary>
    public static class ApiClient
    {
        /// <summary>
        /// Every request URL below is spelled out in full and must begin with exactly this string,
        /// because _Endereco detects redirectable requests by this prefix; a URL written any other
        /// way would bypass the override.
        /// </summary>
        private const string BASE_URL = "https://app.plugin-backend.example/api";
        /// <summary>
        /// Default limit for every call except the reset-code request; when it expires HttpClient
        /// cancels the send and the methods see a TaskCanceledException.
        /// </summary>
        private static readonly TimeSpan TIMEOUT = TimeSpan.FromSeconds(8);
        /// <summary>
        /// Used only by SolicitarCodigoSenhaAsync; every other call goes through _http with the
        /// 8-second limit.
        /// </summary>
        private static readonly TimeSpan TIMEOUT_ENVIO_EMAIL = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Both clients are created once during type initialization and reused by every call. A
        /// shared HttpClient cannot change its Timeout per request, so each timeout value needs its
        /// own instance.
        /// </summary>
        private static readonly HttpClient _http = _CriarHttp(TIMEOUT);
        private static readonly HttpClient _httpEnvioEmail = _CriarHttp(TIMEOUT_ENVIO_EMAIL);

        /// <summary>
        /// Puts _Endereco at the front of the pipeline, so the address override applies to both
        /// shared clients, and sets Accept: application/json and a fixed User-Agent as default
        /// headers for every request they send.
        /// </summary>
        private static HttpClient _CriarHttp(TimeSpan timeout)
        {
            var http = new HttpClient(new _Endereco()) { Timeout = timeout, DefaultRequestHeaders = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } } };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Artemis-Plugin/1.0");
            return http;
        }

        /// <summary>
        /// A configuração ARTEMIS_API_URL (ex.: http://127.0.0.1:5080/api), quando existe, aponta
        /// todas as chamadas do backend para ela; sem ela vale o endereço escrito em cada chamada.
        /// </summary>
        private sealed class _Endereco : DelegatingHandler
        {
            /// <summary>
            /// Each handler instance wraps its own new HttpClientHandler, so the two shared clients
            /// do not share a connection pool.
            /// </summary>
            public _Endereco() : base(new HttpClientHandler()) { }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, System.Threading.CancellationToken ct)
            {
                string alvo = Environment.GetEnvironmentVariable("ARTEMIS_API_URL");
                string url = req.RequestUri?.ToString() ?? "";
                // Only URLs that start with BASE_URL are rewritten; Substring keeps the path and
                // query that follow the prefix, so the override must carry its own /api segment.
                if (!string.IsNullOrEmpty(alvo) && url.StartsWith(BASE_URL))
                    req.RequestUri = new Uri(alvo.TrimEnd('/') + url.Substring(BASE_URL.Length));
                return base.SendAsync(req, ct);
            }
        }

        /// <summary>POST /api/authenticate { email, password, serial_id }</summary>
        public static async Task<Resposta<LoginResposta>> LoginAsync(string email, string senha)
        {
            // The device id is sent as serial_id, together with the current app version and a
            // fixed channel. The same DeviceInfo.Id is later stored as SessionId, so for the
            // caller the session id and the serial are the same value.
            var corpo = _Json(new Dictionary<string, string>
            {
                ["email"] = email,
                ["password"] = senha,
                ["serial_id"] = DeviceInfo.Id,
                ["app_version"] = AtualizadorApp.VersaoAtual,
                ["channel"] = "stable",
            });

            // The body is built before the try, so only the HTTP exchange and the parsing are
            // mapped to error codes.
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Post, "https://app.plugin-backend.example/api/authenticate"))
                {
                    req.Content = new StringContent(corpo, Encoding.UTF8, "application/json");
                    using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                    {
                        string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // On a non-2xx reply the server's message field is preferred. If the body
                        // is empty, is not JSON, or lacks message, the error falls back to HTTP_
                        // plus the numeric status, for example HTTP_403.
                        if (!resp.IsSuccessStatusCode)
                        {
                            return Resposta<LoginResposta>.Falha(_MsgErro(json) ?? "HTTP_" + (int)resp.StatusCode);
                        }

                        // A 2xx body that is not valid JSON throws JsonException here, and the
                        // method returns through the generic ERRO branch.
                        using (var doc = JsonDocument.Parse(json))
                        {
                            var root = doc.RootElement;
                            string uid = null, uname = null, uemail = null;
                            if (root.TryGetProperty("user", out var u))
                            {
                                // The user id comes from uuid first and from id only when uuid is
                                // absent or is neither a string nor a number. A numeric id comes
                                // back as its raw text, so 42 becomes "42".
                                uid = _JStr(u, "uuid") ?? _JStr(u, "id");
                                uname = _JStr(u, "name");
                                uemail = _JStr(u, "email");
                            }
                            string plano = null, preco = null;
                            if (root.TryGetProperty("plan", out var p))
                            {
                                plano = _JStr(p, "name");
                                // Price goes through _JStr, so a numeric price keeps its exact
                                // source text, for example 19.90 stays "19.90".
                                preco = _JStr(p, "price");
                            }
                            // Pacotes reads only the packages array, while PacotesLite below scans
                            // both packages and individual_packages and keeps only the lite
                            // entries.
                            var pacotes = _ParsePacotes(root);
                            // A missing is_active counts as active, and only an explicit JSON
                            // false turns it off. Values such as null, 0 or the string "false" all
                            // leave it true.
                            bool ativo = true;
                            if (root.TryGetProperty("is_active", out var ia))
                            {
                                ativo = ia.ValueKind != JsonValueKind.False;
                            }

                            // Email falls back to the address typed at login when the reply has no
                            // user email. ValidoAte follows _JData: a missing field gives MinValue
                            // and null gives MaxValue. BancoHorasSegundos reads
                            // banco_horas.segundos and is 0 when the key or object is missing.
                            // BancoHorasEmUso is true only when em_uso is a literal true inside a
                            // banco_horas object.
                            return Resposta<LoginResposta>.Sucesso(new LoginResposta
                            {
                                Token = _JStr(root, "token"),
                                SessionId = DeviceInfo.Id,
                                UserId = uid,
                                Nome = uname,
                                Email = uemail ?? email,
                                Plano = plano,
                                Preco = preco,
                                ValidoAte = _JData(root, "valid_until"),
                                Pacotes = pacotes,
                                PacotesLite = _ParsePacotesLite(root),
                                IsAtivo = ativo,
                                AppUpdate = root.TryGetProperty("app_update", out var au) ? _ParseAppUpdate(au) : null,
                                Minutagem = _ParseMinutagem(root),
                                MissionsUrl = _JStr(root, "missions_url"),
                                SubscribeUrl = _JStr(root, "subscribe_url"),
                                BancoHorasSegundos = root.TryGetProperty("banco_horas", out var bl) ? _JLong(bl, "segundos") : 0,
                                BancoHorasEmUso = root.TryGetProperty("banco_horas", out var bh) && bh.ValueKind == JsonValueKind.Object && bh.TryGetProperty("em_uso", out var beu) && beu.ValueKind == JsonValueKind.True,
                            });
                        }
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // A timeout from the 8-second limit surfaces as TaskCanceledException and is
                // reported as TIMEOUT.
                return Resposta<LoginResposta>.Falha("TIMEOUT");
            }
            catch (HttpRequestException)
            {
                // Transport-level failures, such as an unreachable host or a refused connection,
                // are reported as OFFLINE.
                return Resposta<LoginResposta>.Falha("OFFLINE");
            }
            catch (Exception ex)
            {
                // Any other exception, including JsonException from a malformed success body,
                // becomes ERRO: followed by the exception message.
                return Resposta<LoginResposta>.Falha("ERRO: " + ex.Message);
            }
        }

        /// <summary>GET /api/plan-info (Bearer + X-Serial-Id). Usado na validação periódica.</summary>
        public static async Task<Resposta<ValidarResposta>> ValidarSessaoAsync(string token, string serialId)
        {
            // The reply is parsed like the one in LoginAsync, except that no user block or token
            // is read, so this call only refreshes plan, expiry, packages, update info and
            // balances.
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Get, "https://app.plugin-backend.example/api/plan-info"))
                {
                    // Authenticates with the bearer token plus the X-Serial-Id header; both must
                    // be present for the server to match the session to this device.
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    req.Headers.Add("X-Serial-Id", serialId);
                    using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                    {
                        string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // 401 is handled before the generic status check and returns
                        // TOKEN_INVALIDO, so callers can tell a rejected token from server or
                        // network failures. The body's message is not used here, unlike in
                        // LoginAsync.
                        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            return Resposta<ValidarResposta>.Falha("TOKEN_INVALIDO");
                        }
                        if (!resp.IsSuccessStatusCode)
                        {
                            return Resposta<ValidarResposta>.Falha("HTTP_" + (int)resp.StatusCode);
                        }
                        using (var doc = JsonDocument.Parse(json))
                        {
                            var root = doc.RootElement;
                            string plano = null, preco = null;
                            if (root.TryGetProperty("plan", out var p))
                            {
                                plano = _JStr(p, "name");
                                preco = _JStr(p, "price");
                            }
                            var pacotes = _ParsePacotes(root);
                            bool ativo = true;
                            if (root.TryGetProperty("is_active", out var ia))
                            {
                                ativo = ia.ValueKind != JsonValueKind.False;
                            }

                            // Ok is set to true on the payload itself, in addition to the success
                            // flag of the Resposta wrapper.
                            return Resposta<ValidarResposta>.Sucesso(new ValidarResposta
                            {
                                Ok = true,
                                ValidoAte = _JData(root, "valid_until"),
                                Plano = plano,
                                Preco = preco,
                                Pacotes = pacotes,
                                PacotesLite = _ParsePacotesLite(root),
                                IsAtivo = ativo,
                                AppUpdate = root.TryGetProperty("app_update", out var au) ? _ParseAppUpdate(au) : null,
                                Minutagem = _ParseMinutagem(root),
                                MissionsUrl = _JStr(root, "missions_url"),
                                SubscribeUrl = _JStr(root, "subscribe_url"),
                                BancoHorasSegundos = root.TryGetProperty("banco_horas", out var bl) ? _JLong(bl, "segundos") : 0,
                                BancoHorasEmUso = root.TryGetProperty("banco_horas", out var bh) && bh.ValueKind == JsonValueKind.Object && bh.TryGetProperty("em_uso", out var beu) && beu.ValueKind == JsonValueKind.True,
                            });
                        }
                    }
                }
            }
            catch (TaskCanceledException)
            {
                return Resposta<ValidarResposta>.Falha("TIMEOUT");
            }
            catch (HttpRequestException)
            {
                return Resposta<ValidarResposta>.Falha("OFFLINE");
            }
            catch (Exception ex)
            {
                return Resposta<ValidarResposta>.Falha("ERRO: " + ex.Message);
            }
        }

        /// <summary>
        /// GET /api/app/version — informativo. Null em qualquer falha.
        /// </summary>
        public static async Task<VersaoResposta> VerificarVersaoAsync(string token = null, string serialId = null)
        {
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Get, "https://app.plugin-backend.example/api/app/version"))
                {
                    // Auth headers are optional here, and the serial header is added only together
                    // with a token, so a serialId passed without a token is ignored.
                    if (!string.IsNullOrEmpty(token))
                    {
                        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                        if (!string.IsNullOrEmpty(serialId))
                        {
                            req.Headers.Add("X-Serial-Id", serialId);
                        }
                    }
                    using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                    {
                        // A non-2xx reply returns null before the body is read.
                        if (!resp.IsSuccessStatusCode)
                        {
                            return null;
                        }

                        string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        using (var doc = JsonDocument.Parse(json))
                        {
                            // Here the version document is the root element itself, whereas login
                            // and validation pass their nested app_update object to the same
                            // parser.
                            return _ParseAppUpdate(doc.RootElement);
                        }
                    }
                }
            }
            catch
            {
                // Every failure, including timeouts, transport errors and bad JSON, yields null,
                // so callers cannot tell an offline server from a reply without version data.
                return null;
            }
        }

        /// <summary>
        /// Returns null for anything that is not an object, which is how an app_update of null, a
        /// string or an array is treated as absent. The three flags are true only for a literal
        /// JSON true, and a missing version becomes "0.0.0".
        /// </summary>
        private static VersaoResposta _ParseAppUpdate(JsonElement root)
        {
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            bool dl = root.TryGetProperty("download_enabled", out var dle) && dle.ValueKind == JsonValueKind.True;
            bool ob = root.TryGetProperty("obrigatorio", out var ob1) && ob1.ValueKind == JsonValueKind.True;
            // notas_boolean only decides whether the notes are shown; NotasAtualizacao is read
            // independently and may be present while NotasExibir is false.
            bool notas = root.TryGetProperty("notas_boolean", out var n1) && n1.ValueKind == JsonValueKind.True;
            return new VersaoResposta
            {
                Versao = _JStr(root, "version") ?? "0.0.0",
                DownloadUrl = _JStr(root, "download_url"),
                DownloadEnabled = dl,
                Obrigatorio = ob,
                NotasAtualizacao = _JStr(root, "notas_atualizacao"),
                NotasExibir = notas,
                Channel = _JStr(root, "channel"),
                PlanChannel = _JStr(root, "plan_channel"),
            };
        }

        /// <summary>POST /api/telemetria/sessao — abertura de sessão (best-effort).</summary>
        public static async Task<int> TelemetriaSessaoAsync(string token, string serialId, string appVersion, string channel)
        {
            // Returns the raw HTTP status and leaves it to the caller to decide what counts as
            // delivered. A return of 0 means that any exception occurred, including a timeout, a
            // transport failure or a rejected header value, and no status is available.
            try
            {
                var corpo = _Json(new Dictionary<string, string>
                {
                    ["app_version"] = appVersion ?? "",
                    ["channel"] = channel ?? "",
                });
                using (var req = new HttpRequestMessage(HttpMethod.Post, "https://app.plugin-backend.example/api/telemetria/sessao"))
                {
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    // A null serial is sent as an empty header value instead of being omitted.
                    req.Headers.Add("X-Serial-Id", serialId ?? "");
                    req.Content = new StringContent(corpo, Encoding.UTF8, "application/json");
                    using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                    {
                        // The response body is neither read nor parsed; only the status is
                        // reported.
                        return (int)resp.StatusCode;
                    }
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>POST /api/telemetria/uso — lote de uso (best-effort).</summary>
        public static async Task<int> TelemetriaUsoAsync(string token, string serialId, string jsonLote)
        {
            // jsonLote is sent unchanged and is not validated here. A null jsonLote makes
            // StringContent throw, and the method returns 0.
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Post, "https://app.plugin-backend.example/api/telemetria/uso"))
                {
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    req.Headers.Add("X-Serial-Id", serialId ?? "");
                    req.Content = new StringContent(jsonLote, Encoding.UTF8, "application/json");
                    using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                    {
                        return (int)resp.StatusCode;
                    }
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// POST /api/uso — uso com controle de Minutagem. Retorna status HTTP + aceito/erro/saldos da resposta.
        /// </summary>
        public static async Task<UsoResposta> EnviarUsoAsync(string token, string serialId, string jsonLote)
        {
            // Two try layers are used. The outer one turns any send failure into Status 0, and the
            // inner one lets a non-JSON or empty body still return the real status, with the other
            // fields left at their defaults.
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Post, "https://app.plugin-backend.example/api/uso"))
                {
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    req.Headers.Add("X-Serial-Id", serialId ?? "");
                    req.Content = new StringContent(jsonLote, Encoding.UTF8, "application/json");
                    using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                    {
                        string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // The status is recorded before parsing so that it survives a parse
                        // failure in the inner try.
                        var r = new UsoResposta { Status = (int)resp.StatusCode };
                        try
                        {
                            using (var doc = JsonDocument.Parse(json))
                            {
                                var root = doc.RootElement;
                                if (root.ValueKind == JsonValueKind.Object)
                                {
                                    // Aceito is true only for a literal true; a 200 reply that
                                    // lacks the field still reports Aceito false.
                                    r.Aceito = root.TryGetProperty("aceito", out var a) && a.ValueKind == JsonValueKind.True;
                                    r.Erro = _JStr(root, "erro");
                                    // saldo_segundos must be a JSON number. If it has a fractional
                                    // part, for example 12.5, GetInt64 throws, and the inner catch
                                    // returns r with Aceito and Erro already set but the balances
                                    // unset.
                                    if (root.TryGetProperty("saldo_segundos", out var s) && s.ValueKind == JsonValueKind.Number)
                                    {
                                        r.SaldoSegundos = s.GetInt64();
                                    }
                                    if (root.TryGetProperty("gratis_restante_hoje_segundos", out var gr) && gr.ValueKind == JsonValueKind.Number)
                                    {
                                        // GetInt32 throws for values outside the Int32 range or
                                        // with decimals, and the inner catch then keeps the fields
                                        // filled so far.
                                        r.GratisRestanteHoje = gr.GetInt32();
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // resposta não-JSON — só o status importa
                        }
                        return r;
                    }
                }
            }
            catch
            {
                // Status 0 signals that no HTTP reply was obtained; Aceito, Erro and the balances
                // keep their default values.
                return new UsoResposta { Status = 0 };
            }
        }

        /// <summary>
        /// POST /api/cotas/consumir { id, tipo, quantidade }.
        /// Retorna status HTTP + aceito/erro/restantes da resposta.
        /// </summary>
        public static async Task<CotaResposta> ConsumirCotaAsync(string token, string serialId, string id, string tipo, int quantidade)
        {
            try
            {
                // Serializing an anonymous type makes the JSON property names match the variable
                // names exactly (id, tipo, quantidade), and quantidade is sent as a JSON number
                // rather than a string.
                string corpo = JsonSerializer.Serialize(new { id, tipo, quantidade });
                using (var req = new HttpRequestMessage(HttpMethod.Post, "https://app.plugin-backend.example/api/cotas/consumir"))
                {
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    req.Headers.Add("X-Serial-Id", serialId ?? "");
                    req.Content = new StringContent(corpo, Encoding.UTF8, "application/json");
                    using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                    {
                        string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var r = new CotaResposta { Status = (int)resp.StatusCode };
                        try
                        {
                            using (var doc = JsonDocument.Parse(json))
                            {
                                var root = doc.RootElement;
                                if (root.ValueKind == JsonValueKind.Object)
                                {
                                    r.Aceito = root.TryGetProperty("aceito", out var a) && a.ValueKind == JsonValueKind.True;
                                    r.Erro = _JStr(root, "erro");
                                    // Restantes keeps its default when the field is absent or is
                                    // not a number; as in EnviarUsoAsync, a non-integer value
                                    // throws and the inner catch returns what was parsed.
                                    if (root.TryGetProperty("restantes", out var rs) && rs.ValueKind == JsonValueKind.Number)
                                    {
                                        r.Restantes = rs.GetInt32();
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // resposta não-JSON — só o status importa
                        }
                        return r;
                    }
                }
            }
            catch
            {
                // Status 0 means the request failed before any status was available.
                return new CotaResposta { Status = 0 };
            }
        }

        /// <summary>
        /// Logout sem chamada ao servidor: sempre sucesso.
        /// </summary>
        public static Task<Resposta<bool>> LogoutAsync(string token) => Task.FromResult(Resposta<bool>.Sucesso(true));

        /// <summary>Cadastro não disponível.</summary>
        public static Task<Resposta<LoginResposta>> RegistrarAsync(string nome, string email, string senha)
            => Task.FromResult(Resposta<LoginResposta>.Falha("NAO_IMPLEMENTADO"));

        /// <summary>
        /// POST /api/senha/esqueci { email } — solicita o código de redefinição por e-mail.
        /// </summary>
        public static async Task<Resposta<SenhaResposta>> SolicitarCodigoSenhaAsync(string email)
        {
            // Uses _httpEnvioEmail, the 30-second client, and hands the raw status and body to
            // _RespostaSenha, which RedefinirSenhaAsync shares, so both methods interpret status
            // codes the same way.
            string corpo = _Json(new Dictionary<string, string> { ["email"] = email });
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Post, "https://app.plugin-backend.example/api/senha/esqueci"))
                {
                    req.Content = new StringContent(corpo, Encoding.UTF8, "application/json");
                    using (var resp = await _httpEnvioEmail.SendAsync(req).ConfigureAwait(false))
                    {
                        string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        return _RespostaSenha((int)resp.StatusCode, json);
                    }
                }
            }
            catch (TaskCanceledException) { return Resposta<SenhaResposta>.Falha("TIMEOUT"); }
            catch (HttpRequestException) { return Resposta<SenhaResposta>.Falha("OFFLINE"); }
            catch (Exception ex) { return Resposta<SenhaResposta>.Falha("ERRO: " + ex.Message); }
        }

        /// <summary>POST /api/senha/redefinir { email, code, password, password_confirmation }.</summary>
        public static async Task<Resposta<SenhaResposta>> RedefinirSenhaAsync(string email, string codigo, string novaSenha, string confirmacao)
        {
            // The confirmation is sent exactly as given; it is not compared with novaSenha here,
            // and the result is whatever _RespostaSenha derives from the server reply.
            string corpo = _Json(new Dictionary<string, string>
            {
                ["email"] = email,
                ["code"] = codigo,
                ["password"] = novaSenha,
                ["password_confirmation"] = confirmacao,
            });
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Post, "https://app.plugin-backend.example/api/senha/redefinir"))
                {
                    req.Content = new StringContent(corpo, Encoding.UTF8, "application/json");
                    // Unlike the code request, this call uses the 8-second client.
                    using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                    {
                        string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        return _RespostaSenha((int)resp.StatusCode, json);
                    }
                }
            }
            catch (TaskCanceledException) { return Resposta<SenhaResposta>.Falha("TIMEOUT"); }
            catch (HttpRequestException) { return Resposta<SenhaResposta>.Falha("OFFLINE"); }
            catch (Exception ex) { return Resposta<SenhaResposta>.Falha("ERRO: " + ex.Message); }
        }

        /// <summary>
        /// Converts a password-flow reply into a Resposta. 404 and 429 return before the body is
        /// read. Every other status parses the body, and only 200 counts as success; even failures
        /// carry the parsed SenhaResposta, so the message, resend wait and attempts left reach the
        /// caller.
        /// </summary>
        private static Resposta<SenhaResposta> _RespostaSenha(int status, string json)
        {
            if (status == 404)
            {
                return Resposta<SenhaResposta>.Falha("NAO_DISPONIVEL");
            }
            if (status == 429)
            {
                // The 429 result still carries a SenhaResposta with a ready message for display;
                // its expiry and resend fields are left at the type's own defaults, not at the 15
                // and 60 used below.
                var dados429 = new SenhaResposta { Mensagem = "Muitas tentativas. Aguarde um minuto e tente novamente." };
                return new Resposta<SenhaResposta> { Ok = false, Erro = "MUITAS_TENTATIVAS", Dados = dados429 };
            }

            string errCode = null, msg = null, primeiroErro = null;
            // Defaults of 15 minutes expiry and 60 seconds before a resend apply whenever the body
            // omits these fields, gives them as non-numbers, or cannot be parsed.
            int expira = 15, reenviar = 60;
            int? aleft = null;
            // The empty catch means that a non-JSON body on any status still produces a result,
            // with the defaults above and a null message.
            try
            {
                if (!string.IsNullOrEmpty(json))
                {
                    using (var doc = JsonDocument.Parse(json))
                    {
                        var root = doc.RootElement;
                        if (root.ValueKind == JsonValueKind.Object)
                        {
                            errCode = _JStr(root, "error");
                            msg = _JStr(root, "message");
                            if (root.TryGetProperty("expires_in_minutes", out var e) && e.ValueKind == JsonValueKind.Number)
                            {
                                expira = e.GetInt32();
                            }
                            if (root.TryGetProperty("resend_after_seconds", out var rs) && rs.ValueKind == JsonValueKind.Number)
                            {
                                reenviar = rs.GetInt32();
                            }
                            if (root.TryGetProperty("attempts_left", out var al) && al.ValueKind == JsonValueKind.Number)
                            {
                                aleft = al.GetInt32();
                            }
                            // The first validation error is read on every status but is used only
                            // by the 422 branch below.
                            primeiroErro = _PrimeiroErroValidacao(root);
                        }
                    }
                }
            }
            catch { }

            var dados = new SenhaResposta
            {
                Mensagem = msg,
                ExpiraEmMinutos = expira,
                ReenviarAposSegundos = reenviar,
                TentativasRestantes = aleft,
            };

            // Only exactly 200 is success, so another 2xx status such as 201 falls through to the
            // HTTP_ branch and is reported as HTTP_201.
            if (status == 200)
            {
                return Resposta<SenhaResposta>.Sucesso(dados);
            }
            // For 422 the server's own error code is kept when present. Without one, the code
            // becomes VALIDACAO and the message is replaced by the first validation error, or the
            // plain message if there is none. For example, {"errors":{"email":["Invalid"]}} gives
            // Erro VALIDACAO and Mensagem "Invalid".
            if (status == 422)
            {
                if (string.IsNullOrEmpty(errCode))
                {
                    errCode = "VALIDACAO";
                    dados.Mensagem = primeiroErro ?? msg;
                }
            }
            else if (status != 503 || string.IsNullOrEmpty(errCode))
            {
                // Reached for every status other than 200 and 422, except a 503 that carries its
                // own error code. For example, 500 gives HTTP_500, a 503 with error "X" keeps "X",
                // and a 503 without error gives HTTP_503.
                errCode = "HTTP_" + status;
            }

            // Failures still return Dados, so the caller can show the message, attempts left and
            // resend wait next to the error code.
            return new Resposta<SenhaResposta> { Ok = false, Erro = errCode, Dados = dados };
        }

        /// <summary>
        /// Walks the errors object in document order and returns the first string found, either the
        /// first non-empty string inside an array value or a plain string value. Arrays with no
        /// usable string are skipped and the next property is tried; a plain string value is
        /// returned even when it is empty.
        /// </summary>
        private static string _PrimeiroErroValidacao(JsonElement root)
        {
            if (!root.TryGetProperty("errors", out var errors) || errors.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            foreach (var prop in errors.EnumerateObject())
            {
                if (prop.Value.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in prop.Value.EnumerateArray())
                    {
                        if (item.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(item.GetString()))
                        {
                            return item.GetString();
                        }
                    }
                }
                else if (prop.Value.ValueKind == JsonValueKind.String)
                {
                    return prop.Value.GetString();
                }
            }

            return null;
        }

        // ───────────────────────── minutagem / cotas ─────────────────────────

        private static MinutagemInfo _ParseMinutagem(JsonElement root)
        {
            // Returns null when minutagem is absent or is not an object, so callers see null
            // rather than a zeroed record. The balances go through _JLong, which also accepts
            // numeric strings, so "3600" and 3600 both yield 3600.
            if (!root.TryGetProperty("minutagem", out var m) || m.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // AssinaturaValida and CotasSempre are true only for a literal JSON true;
            // GratisRestanteHoje is read as a long and narrowed to int.
            var info = new MinutagemInfo
            {
                AssinaturaValida = m.TryGetProperty("assinatura_valida", out var av) && av.ValueKind == JsonValueKind.True,
                SaldoSegundos = _JLong(m, "saldo_segundos"),
                SaldoPlanoSegundos = _JLong(m, "saldo_plano_segundos"),
                BancoHorasSegundos = _JLong(m, "banco_horas_segundos"),
                GratisRestanteHoje = (int)_JLong(m, "gratis_restante_hoje_segundos"),
                Dia = _JStr(m, "dia"),
                CotasSempre = m.TryGetProperty("cotas_sempre", out var cs) && cs.ValueKind == JsonValueKind.True,
            };

            // Quotas are read only when cotas is an object, and each quota is null when its key is
            // missing, so a reply with only criar_vistas leaves CotaDetalhar null.
            if (m.TryGetProperty("cotas", out var cotas) && cotas.ValueKind == JsonValueKind.Object)
            {
                info.CotaDetalhar = _ParseCota(cotas, "detalhar_vistas");
                info.CotaCriar = _ParseCota(cotas, "criar_vistas");
            }

            return info;
        }

        private static CotaInfo _ParseCota(JsonElement cotas, string tipo)
        {
            // A missing or non-object quota entry gives null instead of a CotaInfo full of zeros,
            // so callers can tell "no quota" from "zero remaining".
            if (!cotas.TryGetProperty(tipo, out var c) || c.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            return new CotaInfo
            {
                Limite = (int)_JLong(c, "limite"),
                Usadas = (int)_JLong(c, "usadas"),
                Restantes = (int)_JLong(c, "restantes"),
            };
        }

        /// <summary>
        /// Returns 0 for a non-object element, a missing key, null, booleans, decimals such as 1.5
        /// (TryGetInt64 fails) and strings that long.TryParse rejects. A 0 result therefore does
        /// not distinguish an absent value from a real zero.
        /// </summary>
        private static long _JLong(JsonElement el, string key)
        {
            if (el.ValueKind != JsonValueKind.Object)
            {
                return 0;
            }
            if (!el.TryGetProperty(key, out var v))
            {
                return 0;
            }
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n))
            {
                return n;
            }
            if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var s))
            {
                return s;
            }
            return 0;
        }

        /// <summary>
        /// Collects slugs whose nivel equals lite, ignoring case, from packages and then
        /// individual_packages, in first-seen order and without duplicates. For example, packages
        /// [{slug a, nivel LITE}] plus individual_packages [{slug a, nivel lite}, {slug b, nivel
        /// full}] yields just ["a"].
        /// </summary>
        private static List<string> _ParsePacotesLite(JsonElement root)
        {
            var lista = new List<string>();
            foreach (string key in new[] { "packages", "individual_packages" })
            {
                if (!root.TryGetProperty(key, out var pk) || pk.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }
                foreach (var x in pk.EnumerateArray())
                {
                    string slug = _JStr(x, "slug");
                    if (string.IsNullOrEmpty(slug))
                    {
                        continue;
                    }
                    string nivel = _JStr(x, "nivel");
                    if (!string.Equals(nivel, "lite", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (!lista.Contains(slug))
                    {
                        lista.Add(slug);
                    }
                }
            }
            return lista;
        }

        /// <summary>
        /// Unlike the lite list, this reads only packages, ignores nivel and keeps duplicates. It
        /// never returns null: an absent or non-array packages gives an empty list, and entries
        /// without a slug are skipped.
        /// </summary>
        private static List<string> _ParsePacotes(JsonElement root)
        {
            var lista = new List<string>();
            if (!root.TryGetProperty("packages", out var pk) || pk.ValueKind != JsonValueKind.Array)
            {
                return lista;
            }
            foreach (var x in pk.EnumerateArray())
            {
                string slug = _JStr(x, "slug");
                if (!string.IsNullOrEmpty(slug))
                {
                    lista.Add(slug);
                }
            }
            return lista;
        }

        /// <summary>Lê uma propriedade como string (tanto string quanto número via GetRawText). Null nos demais casos.</summary>
        private static string _JStr(JsonElement el, string key)
        {
            // A non-object element returns null, so callers can pass array items or nested values
            // without checking their kind first.
            if (el.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            if (!el.TryGetProperty(key, out var v))
            {
                return null;
            }
            switch (v.ValueKind)
            {
                case JsonValueKind.String: return v.GetString();
                // A number is returned as its exact source text rather than being reformatted, so
                // 19.90 stays "19.90" and 1e3 stays "1e3".
                case JsonValueKind.Number: return v.GetRawText();
                default: return null;
            }
        }

        /// <summary>DateTime.MinValue = ausente/inválido. Valor null → MaxValue (sem expiração).</summary>
        private static DateTime _JData(JsonElement el, string key)
        {
            // Three outcomes are kept apart: a missing key gives MinValue, an explicit null gives
            // MaxValue, and anything else goes to _Data, where text that does not parse also gives
            // MinValue.
            if (el.ValueKind != JsonValueKind.Object)
            {
                return DateTime.MinValue;
            }
            if (!el.TryGetProperty(key, out var v))
            {
                return DateTime.MinValue;
            }
            if (v.ValueKind == JsonValueKind.Null)
            {
                return DateTime.MaxValue;
            }
            string iso = v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
            return _Data(iso ?? "");
        }

        /// <summary>Extrai "message" de um corpo JSON de erro.</summary>
        private static string _MsgErro(string json)
        {
            // Returns null for an empty or non-JSON body, a non-object root, or a missing message,
            // which lets LoginAsync fall back to HTTP_ plus the status.
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            try
            {
                using (var doc = JsonDocument.Parse(json))
                {
                    return _JStr(doc.RootElement, "message");
                }
            }
            catch
            {
                return null;
            }
        }

        private static DateTime _Data(string iso)
        {
            if (string.IsNullOrEmpty(iso))
            {
                return DateTime.MinValue;
            }
            // Parses with the current culture, because the provider is null. AssumeUniversal
            // treats text without an offset as UTC, and AdjustToUniversal converts offsets to UTC,
            // so a 10:00 value marked -03:00 becomes 13:00 with Kind Utc.
            if (!DateTime.TryParse(iso, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
            {
                return DateTime.MinValue;
            }
            return dt;
        }

        /// <summary>Serializa um dicionário string→string em JSON manualmente (sem dependência Newtonsoft).</summary>
        private static string _Json(Dictionary<string, string> d)
        {
            // Writes pairs in dictionary enumeration order, with keys written as-is and values
            // passed through _Escapar. A null value becomes an empty string, so a null email is
            // sent as "email":"". A password a"b is written as "password":"a\"b".
            var sb = new StringBuilder("{");
            bool primeiro = true;
            foreach (var kv in d)
            {
                // Commas go before every pair except the first, so an empty dictionary yields {}.
                if (!primeiro) sb.Append(",");
                primeiro = false;
                sb.Append("\"").Append(kv.Key).Append("\":\"").Append(_Escapar(kv.Value ?? "")).Append("\"");
            }
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>Escape de aspas/barra/quebra de linha/tab em strings JSON.</summary>
        private static string _Escapar(string s) =>
            s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
    }
}
