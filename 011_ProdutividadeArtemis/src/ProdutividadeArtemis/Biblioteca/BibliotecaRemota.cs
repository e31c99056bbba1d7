/*
 * Keeps a local copy of a remote item catalog and downloads each item's preview image and file on
 * request, caching them under the local application data folder. Catalog JSON is parsed into
 * ItemBiblioteca objects whose cache paths are computed at parse time. The parsed list is held in
 * memory behind a lock, loaded lazily from the cached JSON, and replaced only by a successful,
 * non-empty refresh. Preview downloads share 12 concurrent slots, while file downloads are keyed
 * by item so overlapping callers await one task, which leaves the map when it ends. A cached file
 * counts as present only while its .sha sidecar matches the catalog hash, so a hash change in the
 * catalog makes the next request download again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ProdutividadeArtemis.Biblioteca
{
    /// <summary>Biblioteca remota RaltaTix: catálogo baixado do endpoint, thumbnails e arquivos
    ///  sob demanda, cache no %LOCALAPPDATA%. Um arquivo por item.</summary>
    public static class BibliotecaRemota
    {
        public const string NOME_FONTE = "Biblioteca RaltaTix";
        private const string CATALOGO_URL = "https://bibliotecas.exemplo.example/api/biblioteca/catalogo";

        /// <summary>
        /// One client shared by every request in the process; its handler allows up to 16 parallel
        /// connections per server, more than the 12 preview slots.
        /// </summary>
        private static readonly HttpClient _http = _CriarHttp();
        private static HttpClient _CriarHttp()
        {
            // mais conexões paralelas ao mesmo servidor
            var h = new HttpClientHandler { MaxConnectionsPerServer = 16 };
            // Ten-minute timeout per request; when it elapses the call throws, and the callers
            // below catch that and return false or null.
            var c = new HttpClient(h); c.Timeout = TimeSpan.FromMinutes(10);
            c.DefaultRequestHeaders.UserAgent.ParseAdd("Artemis-Plugin/1.0");
            return c;
        }
        // downloads de preview limitados em paralelo; arquivos em singleflight.
        private static readonly SemaphoreSlim _gatePreviews = new SemaphoreSlim(12);
        /// <summary>
        /// Guards only the in-memory catalog list _itens; downloads are coordinated by the
        /// semaphore and the dictionary instead.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// In-flight file downloads keyed by IdRemoto (or the file URL), compared
        /// case-insensitively; an entry exists only while its download runs.
        /// </summary>
        private static readonly
        ConcurrentDictionary<string, Task<string>> _downloadsArquivo =
            new ConcurrentDictionary<string, Task<string>>(StringComparer.OrdinalIgnoreCase);

        public static string PastaCache => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RaltaTix", "BibliotecaCache");
        /// <summary>Pasta de overlay de categorias na AppData.</summary>
        public static string PastaOverlay => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RaltaTix", "BibliotecaAxPessoal");
        /// <summary>
        /// Cache layout: catalogo.json and catalogo.etag at the root, previews/&lt;sanitized
        /// id&gt;.png and arquivos/&lt;sanitized id&gt;/&lt;name&gt;&lt;ext&gt;.
        /// </summary>
        private static string _CaminhoCatalogo => Path.Combine(PastaCache, "catalogo.json");
        private static string _CaminhoEtag => Path.Combine(PastaCache, "catalogo.etag");
        private static string _PastaPreviews => Path.Combine(PastaCache, "previews");
        private static string _PastaArquivos => Path.Combine(PastaCache, "arquivos");

        private static List<ItemBiblioteca> _itens;
        /// <summary>
        /// Lazily loads the cached catalog on first read; if the file is missing or fails to parse,
        /// an empty list is cached and returned until a refresh succeeds. Callers get the shared
        /// list itself, and a refresh swaps the reference instead of changing the old list.
        /// </summary>
        public static List<ItemBiblioteca> Itens
        {
            get
            {
                lock (_lock)
                {
                    if (_itens != null) return _itens;
                    try { if (File.Exists(_CaminhoCatalogo)) _itens = _Parse(File.ReadAllText(_CaminhoCatalogo)); }
                    catch { }
                    return _itens ?? (_itens = new List<ItemBiblioteca>());
                }
            }
        }

        /// <summary>Baixa o catálogo e grava em cache. true se mudou. 304 = igual (sem tráfego).</summary>
        public static async Task<bool> AtualizarCatalogoAsync()
        {
            // Malformed JSON thrown by _Parse, a network error or a write failure all end in
            // false.
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Get, CATALOGO_URL))
                {
                    try
                    {
                        // The ETag is sent only when the catalog file also exists, so a deleted
                        // catalog forces a full download even if an ETag file is left behind.
                        if (File.Exists(_CaminhoEtag) && File.Exists(_CaminhoCatalogo))
                            req.Headers.TryAddWithoutValidation("If-None-Match", File.ReadAllText(_CaminhoEtag).Trim());
                    }
                    catch { }
                    using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                    {
                        // 304 means the server copy matches the cached one; any other non-success
                        // status is also reported as no change.
                        if (resp.StatusCode == HttpStatusCode.NotModified) return false;
                        if (!resp.IsSuccessStatusCode) return false;
                        string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var novos = _Parse(json);
                        // nunca substitui o catálogo (nem o ETag) por lista vazia/inválida
                        if (novos == null || novos.Count == 0) return false;
                        // The JSON is written before the ETag; if the ETag write fails the old
                        // ETag stays, and the next refresh just gets a full response instead of
                        // 304.
                        Directory.CreateDirectory(PastaCache);
                        File.WriteAllText(_CaminhoCatalogo, json);
                        try
                        {
                            string etag = resp.Headers.ETag != null ? resp.Headers.ETag.ToString() : null;
                            if (!string.IsNullOrEmpty(etag)) File.WriteAllText(_CaminhoEtag, etag);
                        }
                        catch { }
                        // Swapped under the same lock the Itens getter uses, so readers see either
                        // the old list or the new one whole.
                        lock (_lock) _itens = novos;
                        return true;
                    }
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns an empty list when the root has no itens array, while a malformed document
        /// throws from JsonDocument.Parse. Each element is parsed in its own try, so one bad entry
        /// is dropped without losing the rest.
        /// </summary>
        private static List<ItemBiblioteca> _Parse(string json)
        {
            var lista = new List<ItemBiblioteca>();
            using (var doc = JsonDocument.Parse(json))
            {
                JsonElement arr;
                if (!doc.RootElement.TryGetProperty("itens", out arr) || arr.ValueKind != JsonValueKind.Array) return lista;
                foreach (var el in arr.EnumerateArray())
                {
                    try
                    {
                        string id = _JStr(el, "id"), arquivo = _JStr(el, "arquivo_url");
                        // Entries without a string id or arquivo_url are skipped, because the
                        // cache path and the download both depend on them.
                        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(arquivo)) continue;
                        string tipoStr = _JStr(el, "tipo") ?? "familia";
                        // Case-sensitive match: only exactly modelo or imagem change the type; a
                        // missing or unknown tipo becomes Familia.
                        TipoItem tipo = tipoStr == "modelo" ? TipoItem.Modelo
                                      : tipoStr == "imagem" ? TipoItem.Imagem : TipoItem.Familia;
                        var it = new ItemBiblioteca
                        {
                            EhRemoto = true,
                            IdRemoto = id,
                            Nome = _JStr(el, "nome") ?? id,
                            Categoria = _JStr(el, "categoria") ?? "Sem categoria",
                            Tipo = tipo,
                            UrlArquivo = arquivo,
                            UrlPreview = _JStr(el, "preview_url"),
                            UrlThumb = _JStr(el, "thumb_url"),
                            HashRemoto = _JStr(el, "hash"),
                            Conteudo = _JStr(el, "conteudo") ?? "",
                            Descricao = _JStr(el, "descricao"),
                            Comentarios = _JStr(el, "comentarios"),
                        };
                        JsonElement tamEl;
                        // Numeric fields are read only when the JSON value is a number; otherwise
                        // they keep their defaults.
                        if (el.TryGetProperty("tamanho_bytes", out tamEl) && tamEl.ValueKind == JsonValueKind.Number)
                            it.TamanhoBytes = tamEl.GetInt64();
                        JsonElement verEl;
                        if (el.TryGetProperty("versao_revit", out verEl) && verEl.ValueKind == JsonValueKind.Number)
                            it.VersaoRevit = verEl.GetInt32();
                        JsonElement atuEl;
                        DateTime atu;
                        // A timestamp without an offset is taken as UTC and one with an offset is
                        // converted to UTC, so DataAdicionada is UTC whenever it is set.
                        if (el.TryGetProperty("atualizado_em", out atuEl) && atuEl.ValueKind == JsonValueKind.String &&
                            DateTime.TryParse(atuEl.GetString(), null,
                                System.Globalization.DateTimeStyles.AdjustToUniversal |
                                System.Globalization.DateTimeStyles.AssumeUniversal, out atu))
                            it.DataAdicionada = atu;
                        it.Etiquetas = _JLista(el, "etiquetas");
                        it.Tipos = _JLista(el, "tipos");
                        // Cache paths are fixed here; ArquivoBaixado, the downloads and
                        // PreviewBaixado read them from the item.
                        it.CaminhoArquivo = CaminhoArquivoCache(it);
                        it.CaminhoPreview = CaminhoPreviewCache(it);
                        lista.Add(it);
                    }
                    catch { }
                }
            }
            return lista.OrderBy(i => i.Categoria, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(i => i.Nome, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // ---------------- Cache local (extensão preservada, pasta pelo id, arquivo pelo nome) ----------------

        public static string CaminhoArquivoCache(ItemBiblioteca it)
        {
            // Keeps the extension of the URL path (LocalPath drops the query), e.g.
            // .../porta.rvt?v=2 gives .rvt; an unparsable URL or one without an extension falls
            // back to .rfa.
            string ext = ".rfa";
            try { ext = Path.GetExtension(new Uri(it.UrlArquivo).LocalPath); } catch { }
            if (string.IsNullOrEmpty(ext)) ext = ".rfa";
            string pasta = _Sanitizar(it.IdRemoto);
            // Long ids are cut to 48 characters: a 60-character id keeps its first 40, a tilde and
            // its last 7.
            if (pasta.Length > 48) // limita o componente para não estourar o tamanho máximo do caminho
                pasta = pasta.Substring(0, 40) + "~" + pasta.Substring(pasta.Length - 7);
            // The name, trimmed and cut to 90 characters, becomes the file name; if nothing is
            // left it becomes familia.
            string baseNome = _Sanitizar(it.Nome ?? it.IdRemoto).Trim();
            if (baseNome.Length > 90) baseNome = baseNome.Substring(0, 90);
            if (baseNome.Length == 0) baseNome = "familia";
            return Path.Combine(_PastaArquivos, pasta, baseNome + ext);
        }

        public static string CaminhoPreviewCache(ItemBiblioteca it)
            => Path.Combine(_PastaPreviews, _Sanitizar(it.IdRemoto) + ".png");

        /// <summary>
        /// Swaps each slash, backslash and invalid file-name character for an underscore, keeping
        /// the length, e.g. a/b becomes a_b; the input must not be null.
        /// </summary>
        private static string _Sanitizar(string id)
        {
            var inv = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(id.Length);
            foreach (char c in id) sb.Append(c == '/' || c == '\\' || Array.IndexOf(inv, c) >= 0 ? '_' : c);
            return sb.ToString();
        }

        /// <summary>
        /// Downloaded means the file exists and, when the catalog gives a hash, the .sha sidecar
        /// written after a verified download holds that same hash; a new hash in the catalog
        /// therefore makes the cached copy stale.
        /// </summary>
        public static bool ArquivoBaixado(ItemBiblioteca it)
        {
            try
            {
                if (it == null || !it.EhRemoto) return false;
                string c = it.CaminhoArquivo;
                if (!File.Exists(c)) return false;
                if (string.IsNullOrEmpty(it.HashRemoto)) return true;
                string sha = c + ".sha";
                return File.Exists(sha) && string.Equals(File.ReadAllText(sha).Trim(), it.HashRemoto, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Existence only: previews carry no hash, and BaixarPreviewAsync writes the file only
        /// after validating it.
        /// </summary>
        public static bool PreviewBaixado(ItemBiblioteca it)
        {
            try { return it != null && File.Exists(it.CaminhoPreview); }
            catch { return false; }
        }

        /// <summary>Baixa preview (thumbnail) com download VALIDADO: HTTP ok + PNG (assinatura).</summary>
        public static async Task<bool> BaixarPreviewAsync(ItemBiblioteca it, Func<bool> aindaVale = null)
        {
            // Checked before queueing and again after taking a slot, since another caller may have
            // saved the same preview while this one waited.
            if (it == null || !it.EhRemoto || string.IsNullOrEmpty(it.UrlPreview)) return false;
            if (PreviewBaixado(it)) return true;
            await _gatePreviews.WaitAsync().ConfigureAwait(false);
            try
            {
                if (PreviewBaixado(it)) return true;
                // aindaVale lets the caller drop a request that stopped mattering while it waited,
                // without spending a download on it.
                if (aindaVale != null && !aindaVale()) return false; // deixou de valer durante a fila
                // usa a miniatura quando houver; senão o preview
                string url = !string.IsNullOrEmpty(it.UrlThumb) ? it.UrlThumb : it.UrlPreview;
                var bytes = await _http.GetByteArrayAsync(url).ConfigureAwait(false);
                // Requires at least 8 bytes with the PNG signature in the first four; anything
                // else is discarded without touching the cache.
                if (bytes == null || bytes.Length < 8 ||
                    bytes[0] != 0x89 || bytes[1] != 0x50 || bytes[2] != 0x4E || bytes[3] != 0x47) return false;
                Directory.CreateDirectory(_PastaPreviews);
                // Saved under the .png preview path even when the bytes came from UrlThumb.
                File.WriteAllBytes(it.CaminhoPreview, bytes);
                return true;
            }
            catch { return false; }
            finally { _gatePreviews.Release(); }
        }

        /// <summary>Baixa o arquivo do item. Arquivo temporário + verificação de assinatura e hash (se houver)
        ///  antes de ir pro cache.</summary>
        public static Task<string> BaixarArquivoAsync(ItemBiblioteca it, Action<long, long> progresso = null)
        {
            if (it == null || !it.EhRemoto || string.IsNullOrEmpty(it.UrlArquivo)) return Task.FromResult<string>(null);
            // An already verified cached file returns at once, without touching the in-flight map.
            if (ArquivoBaixado(it)) return Task.FromResult(it.CaminhoArquivo);
            string chave = it.IdRemoto ?? it.UrlArquivo;
            // Singleflight: chamadas repetidas/paralelas no mesmo item compartilham UM download.
            return _downloadsArquivo.GetOrAdd(chave, _ => _BaixarComLimpeza(chave, it, progresso));
        }

        /// <summary>
        /// Removing the entry in finally, on success or failure, lets a later call start a fresh
        /// attempt instead of reusing a finished task. Progress goes only to the callback of the
        /// caller whose call created the task.
        /// </summary>
        private static async Task<string> _BaixarComLimpeza(string chave, ItemBiblioteca it, Action<long, long> progresso)
        {
            try { return await _BaixarArquivoCore(it, progresso).ConfigureAwait(false); }
            finally { Task<string> _; _downloadsArquivo.TryRemove(chave, out _); }
        }

        /// <summary>Versão bloqueante. Timeout ou erro => null (o chamador trata como "sem arquivo").</summary>
        public static string EsperarArquivo(ItemBiblioteca it, int timeoutMs = 90000)
        {
            // Waits up to timeoutMs (90 s by default); on timeout it returns null while the
            // download keeps running and may fill the cache for a later call.
            try { var t = BaixarArquivoAsync(it); return t.Wait(timeoutMs) ? t.Result : null; }
            catch { return null; }
        }

        private static async Task<string> _BaixarArquivoCore(ItemBiblioteca it, Action<long, long> progresso)
        {
            // Checks again because a download of the same item may have finished between
            // BaixarArquivoAsync and this call.
            string destino = it.CaminhoArquivo;
            if (ArquivoBaixado(it)) return destino;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destino));
                // The body goes to a .baixando file beside the destination, so a partial or
                // rejected download never sits at the cached path.
                string tmp = destino + ".baixando";
                using (var resp = await _http.GetAsync(it.UrlArquivo, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode) return null;
                    // The progress total falls back to the catalog size when the server sends no
                    // Content-Length, and is 0 when neither is known.
                    long total = resp.Content.Headers.ContentLength ?? it.TamanhoBytes;
                    using (var origem = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var saida = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                    {
                        byte[] buf = new byte[81920];
                        long lidos = 0; int n;
                        while ((n = await origem.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false)) > 0)
                        {
                            saida.Write(buf, 0, n);
                            lidos += n;
                            // Reports cumulative bytes and the total after each chunk of up to 80
                            // KB, on whichever thread the read continues on, not necessarily the
                            // caller's.
                            progresso?.Invoke(lidos, total);
                        }
                    }
                }
                // assinatura OLE de .rfa/.rvt (D0 CF 11 E0): corpo válido tem o magic; página de erro não.
                byte[] hdr = new byte[4];
                // A file shorter than four bytes leaves zeros in hdr and fails the signature check
                // below.
                using (var fs = File.OpenRead(tmp)) fs.Read(hdr, 0, 4);
                if (hdr[0] != 0xD0 || hdr[1] != 0xCF || hdr[2] != 0x11 || hdr[3] != 0xE0)
                { try { File.Delete(tmp); } catch { } return null; }
                if (!string.IsNullOrEmpty(it.HashRemoto))
                {
                    // The hash is formatted as sha256: plus lowercase hex, so HashRemoto must
                    // carry the same prefix to match.
                    string sha;
                    using (var sha256 = SHA256.Create())
                    using (var f = File.OpenRead(tmp))
                        sha = "sha256:" + BitConverter.ToString(sha256.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
                    if (!string.Equals(sha, it.HashRemoto, StringComparison.OrdinalIgnoreCase))
                    { try { File.Delete(tmp); } catch { } return null; } // corrompido: nunca entra no cache
                }
                // Any older copy is deleted first because File.Move fails when the target exists.
                try { if (File.Exists(destino)) File.Delete(destino); } catch { }
                File.Move(tmp, destino);
                // The sidecar records the verified hash, empty when the catalog has none, for
                // ArquivoBaixado to compare.
                try { File.WriteAllText(destino + ".sha", it.HashRemoto ?? ""); } catch { }
                return destino;
            }
            catch { try { File.Delete(destino + ".baixando"); } catch { } return null; }
        }

        /// <summary>
        /// Null for a missing key or a non-string value, so a numeric id counts as absent.
        /// </summary>
        private static string _JStr(JsonElement el, string chave)
        {
            JsonElement v;
            if (!el.TryGetProperty(chave, out v)) return null;
            return v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }

        /// <summary>
        /// Never null: a missing or non-array value gives an empty list, and empty or non-string
        /// entries are skipped.
        /// </summary>
        private static List<string> _JLista(JsonElement el, string chave)
        {
            var lista = new List<string>();
            JsonElement v;
            if (el.TryGetProperty(chave, out v) && v.ValueKind == JsonValueKind.Array)
                foreach (var e in v.EnumerateArray())
                    if (e.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(e.GetString())) lista.Add(e.GetString());
            return lista;
        }
    }
}
