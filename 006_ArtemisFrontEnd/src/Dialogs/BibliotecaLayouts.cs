/*
 * Keeps a per-user folder of layout files (.artemis, .zip, .cfg), each optionally paired with a
 * JSON metadata file whose name is the layout's name plus ".json". Adicionar copies a source file
 * in, unless a file with the same SHA-256 content is already listed. Listar rebuilds entries from
 * the folder and makes up entries for files that have no metadata. RegistrarUso records the last
 * use and the selection, and Remover moves the file and its metadata into a "_removidos"
 * subfolder. LerChaves reads a layout's keys through MainWindow helpers and caches them per full
 * path; a cached entry is dropped once the file's size or write time changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

using Artemis.FrontEnd.Familias.Actions;

namespace Artemis.FrontEnd.Dialogs
{
    /// <summary>
    /// BIBLIOTECA DE LAYOUTS no computador.
    /// </summary>
    public static class BibliotecaLayouts
    {
        /// <summary>
        /// Only these lowercase extensions count as layouts. Listar skips any other file, and
        /// Adicionar appends ".cfg" to a source with any other extension.
        /// </summary>
        private static readonly string[] EXTENSOES = new[] { ".artemis", ".zip", ".cfg" };
        internal const string PASTA_REMOVIDOS = "_removidos";
        /// <summary>
        /// The format is fixed-width with the year first, so ordinal string comparison of stored
        /// timestamps matches chronological order.
        /// </summary>
        private const string FORMATO_DATA = "yyyy-MM-ddTHH:mm:ss.fff";

        /// <summary>
        /// When non-null, this replaces the AppData location returned by Pasta.
        /// </summary>
        private static string _pastaTeste;

        public static string Pasta
        {
            get
            {
                return _pastaTeste ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Artemis", "Layouts");
            }
        }

        /// <summary>
        /// Only top-level files are scanned, so anything moved into _removidos no longer appears.
        /// An exception stops the scan, and the entries gathered so far are still sorted and
        /// returned.
        /// </summary>
        public static List<LayoutImportado> Listar()
        {
            var resultado = new List<LayoutImportado>();
            try
            {
                if (!Directory.Exists(Pasta)) return resultado;
                foreach (string arq in Directory.GetFiles(Pasta))
                {
                    string ext = (Path.GetExtension(arq) ?? "").ToLowerInvariant();
                    if (Array.IndexOf(EXTENSOES, ext) < 0) continue;

                    // The metadata path is the layout path plus ".json", e.g. "obra.cfg" pairs
                    // with "obra.cfg.json". A missing or unreadable JSON file gives null.
                    LayoutImportado l = _LerMetadados(arq + ".json");
                    if (l == null)
                    {
                        // ARQUIVO ÓRFÃO (chegou pelo Explorador, veio do
                        // SharePoint, não passou pelo importar)
                        l = new LayoutImportado
                        {
                            Nome = Path.GetFileNameWithoutExtension(arq),
                            ImportadoEm = _Iso(File.GetLastWriteTime(arq))
                        };
                    }
                    // The name is always taken from the real file, so a renamed layout still
                    // points to itself even if its JSON says otherwise.
                    l.Arquivo = Path.GetFileName(arq);
                    if (string.IsNullOrWhiteSpace(l.Nome))
                        l.Nome = Path.GetFileNameWithoutExtension(arq);
                    resultado.Add(l);
                }
            }
            catch { }

            // Newest import comes first. An entry with no timestamp maps to "", which sorts last
            // in descending order. Ties are ordered by name, ignoring case.
            return resultado
                .OrderByDescending(l => l.ImportadoEm ?? "", StringComparer.Ordinal)
                .ThenBy(l => l.Nome ?? "", StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Picks the entry with the latest UltimoUso. If none has ever been used, it falls back to
        /// the first element, which after Listar is the most recently imported entry.
        /// </summary>
        public static LayoutImportado UltimoUsado(List<LayoutImportado> lista)
        {
            if (lista == null || lista.Count == 0) return null;
            return lista
                .Where(l => !string.IsNullOrEmpty(l.UltimoUso))
                .OrderByDescending(l => l.UltimoUso, StringComparer.Ordinal)
                .FirstOrDefault() ?? lista[0];
        }

        public static LayoutImportado Adicionar(
            string origem,
            Dictionary<string, string> chavesValidadas = null)
        {
            if (string.IsNullOrEmpty(origem) || !File.Exists(origem))
                throw new FileNotFoundException("Arquivo de origem nao encontrado.", origem);
            // The folder is created before Listar runs.
            Directory.CreateDirectory(Pasta);

            // JÁ ESTÁ NA BIBLIOTECA?
            string sha = _Hash(origem);
            // Duplicates are found by hashing every listed file's contents. A file that cannot be
            // hashed is skipped and does not block the import.
            foreach (LayoutImportado existente in Listar())
            {
                try
                {
                    if (File.Exists(existente.CaminhoArquivo)
                        && _Hash(existente.CaminhoArquivo) == sha)
                    {
                        // chavesValidadas vale mesmo quando o arquivo já está
                        // na biblioteca — o chamador pode estar entregando as
                        // chaves mescladas. Sem isso, importar o mesmo
                        // layout duas vezes mandava o arquivo antigo (que não
                        // tinha mais a chave escondida pela mescla)
                        if (chavesValidadas != null)
                            _GuardarNoCache(existente.CaminhoArquivo, chavesValidadas);
                        // The existing entry is returned as is: nothing is copied and its metadata
                        // is not rewritten.
                        return existente;
                    }
                }
                catch { }
            }

            // NOME ÚNICO NA BIBLIOTECA
            string nome = Path.GetFileName(origem);
            string extOrigem = (Path.GetExtension(origem) ?? "").ToLowerInvariant();
            // For example, "layout.txt" becomes "layout.txt.cfg", so Listar recognizes it and
            // LerChaves reads it as a plain cfg.
            if (Array.IndexOf(EXTENSOES, extOrigem) < 0) nome += ".cfg";
            string destino = _NomeLivre(Pasta, nome);
            // _NomeLivre already chose a free name, so a file that appears at that path in between
            // makes Copy throw instead of overwriting it.
            File.Copy(origem, destino, overwrite: false);

            LayoutImportado l = new LayoutImportado
            {
                Nome = Path.GetFileNameWithoutExtension(destino),
                Arquivo = Path.GetFileName(destino),
                ImportadoEm = _Iso(DateTime.Now),
                Origem = Path.GetFullPath(origem)
            };
            _GravarMetadados(l);
            // Seeding the cache means the first LerChaves call for the new file returns these keys
            // without reading the disk, as long as the file's signature still matches.
            if (chavesValidadas != null) _GuardarNoCache(destino, chavesValidadas);
            return l;
        }

        /// <summary>
        /// Returns the path inside _removidos, or null when the entry names no file. A failure to
        /// move the layout propagates. A failure to move the JSON is swallowed, which can leave the
        /// metadata behind.
        /// </summary>
        public static string Remover(LayoutImportado l)
        {
            if (l == null || string.IsNullOrEmpty(l.Arquivo)) return null;
            string cestoDaPasta = Path.Combine(Pasta, PASTA_REMOVIDOS);
            Directory.CreateDirectory(cestoDaPasta);

            string destino = _NomeLivre(cestoDaPasta, l.Arquivo);
            File.Move(l.CaminhoArquivo, destino);
            try
            {
                if (File.Exists(l.CaminhoMetadados))
                    File.Move(l.CaminhoMetadados, destino + ".json");
            }
            catch { }
            return destino;
        }

        /// <summary>
        /// Changes the given entry in place and rewrites its JSON. Write errors from
        /// _GravarMetadados propagate to the caller.
        /// </summary>
        public static void RegistrarUso(LayoutImportado l, IEnumerable<string> selecao)
        {
            if (l == null || string.IsNullOrEmpty(l.Arquivo)) return;
            l.UltimoUso = _Iso(DateTime.Now);
            l.Selecao = selecao == null ? null : selecao.ToList();
            _GravarMetadados(l);
        }

        private static readonly object _travaCache = new object();
        /// <summary>
        /// The cache is keyed by full path, ignoring case. Each value pairs the file signature with
        /// a private copy of the keys.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<string, Dictionary<string, string>>>
            _cacheChaves = new Dictionary<string, KeyValuePair<string, Dictionary<string, string>>>(
                StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Once the cache is full and a new path arrives, the whole cache is cleared instead of
        /// evicting a single entry.
        /// </summary>
        private const int CACHE_MAX = 32;
        /// <summary>
        /// Counts parses that bypassed the cache.
        /// </summary>
        internal static int _leiturasDoDisco;

        /// <summary>
        /// Each call returns a fresh dictionary, whether it came from the cache or the disk, so
        /// callers can change it freely.
        /// </summary>
        public static Dictionary<string, string> LerChaves(string arquivo)
        {
            if (string.IsNullOrEmpty(arquivo) || !File.Exists(arquivo))
                throw new FileNotFoundException(
                    "O arquivo do layout nao existe mais na biblioteca.", arquivo);

            Dictionary<string, string> cached = _LerDoCache(arquivo);
            if (cached != null) return cached;

            Dictionary<string, string> achadas;
            string ext = (Path.GetExtension(arquivo) ?? "").ToLowerInvariant();
            if (ext == ".artemis" || ext == ".zip")
            {
                _leiturasDoDisco++;
                // Packages are unpacked to a temporary folder. The finally block deletes that
                // folder even when parsing the cfg fails.
                string tmp = MainWindow._DesempacotarImport(
                    arquivo, out string cfgTmp, out string _);
                try { achadas = MainWindow._LerCfg(cfgTmp); }
                finally { try { Directory.Delete(tmp, recursive: true); } catch { } }
            }
            else
            {
                _leiturasDoDisco++;
                achadas = MainWindow._LerCfg(arquivo);
            }
            _GuardarNoCache(arquivo, achadas);
            return achadas;
        }

        /// <summary>
        /// A 1200-byte file gives "1200|" followed by its UTC write-time ticks. Any rewrite that
        /// changes the size or the timestamp no longer matches the stored entry.
        /// </summary>
        private static string _Assinatura(string arquivo)
        {
            FileInfo info = new FileInfo(arquivo);
            return info.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "|" + info.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static Dictionary<string, string> _LerDoCache(string arquivo)
        {
            try
            {
                string caminho = Path.GetFullPath(arquivo);
                string assinatura = _Assinatura(caminho);
                lock (_travaCache)
                {
                    KeyValuePair<string, Dictionary<string, string>> par;
                    // A stale signature falls through to null, which forces a reread from disk.
                    // The copy keeps the original key comparer, so case rules survive.
                    if (_cacheChaves.TryGetValue(caminho, out par) && par.Key == assinatura)
                        return new Dictionary<string, string>(par.Value, par.Value.Comparer);
                }
            }
            catch { }
            return null;
        }

        private static void _GuardarNoCache(string arquivo, Dictionary<string, string> chaves)
        {
            if (chaves == null) return;
            try
            {
                string caminho = Path.GetFullPath(arquivo);
                string assinatura = _Assinatura(caminho);
                // The copy is taken outside the lock, so later changes by the caller cannot alter
                // the cached keys.
                Dictionary<string, string> copia = new Dictionary<string, string>(
                    chaves, chaves.Comparer);
                lock (_travaCache)
                {
                    if (_cacheChaves.Count >= CACHE_MAX && !_cacheChaves.ContainsKey(caminho))
                        _cacheChaves.Clear();
                    _cacheChaves[caminho] = new KeyValuePair<string, Dictionary<string, string>>(
                        assinatura, copia);
                }
            }
            catch { }
        }

        internal static string _Iso(DateTime d)
        {
            return d.ToString(FORMATO_DATA, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// This is the inverse of _Iso. It returns null for empty text or any text not in exactly
        /// that format.
        /// </summary>
        internal static DateTime? _Data(string iso)
        {
            DateTime d;
            return !string.IsNullOrEmpty(iso) && DateTime.TryParseExact(iso, FORMATO_DATA,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out d)
                ? (DateTime?)d : null;
        }

        /// <summary>
        /// Produces dash-separated hex. The result is only compared with other _Hash results.
        /// </summary>
        private static string _Hash(string caminho)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(caminho))
                return BitConverter.ToString(sha.ComputeHash(fs));
        }

        /// <summary>
        /// If "a.cfg" is taken, it tries "a (2).cfg", then "a (3).cfg". A name counts as taken when
        /// either the file or its ".json" exists, so a leftover metadata file is never picked up by
        /// a new layout.
        /// </summary>
        private static string _NomeLivre(string pasta, string nome)
        {
            string baseNome = Path.GetFileNameWithoutExtension(nome);
            string ext = Path.GetExtension(nome);
            string cand = Path.Combine(pasta, nome);
            int n = 2;
            while (File.Exists(cand) || File.Exists(cand + ".json"))
            {
                cand = Path.Combine(pasta, baseNome + " (" + n + ")" + ext);
                n++;
            }
            return cand;
        }

        private static LayoutImportado _LerMetadados(string caminhoJson)
        {
            try
            {
                if (!File.Exists(caminhoJson)) return null;
                using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(caminhoJson)))
                    return new DataContractJsonSerializer(typeof(LayoutImportado))
                        .ReadObject(ms) as LayoutImportado;
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes to a .tmp file first and then replaces or moves it into place, so a failed write
        /// leaves the previous JSON intact. On failure the .tmp file is deleted and the exception
        /// is rethrown.
        /// </summary>
        private static void _GravarMetadados(LayoutImportado l)
        {
            byte[] conteudo;
            using (MemoryStream ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(LayoutImportado)).WriteObject(ms, l);
                conteudo = ms.ToArray();
            }

            string alvo = l.CaminhoMetadados;
            string tmp = alvo + ".tmp";
            try
            {
                File.WriteAllBytes(tmp, conteudo);
                if (File.Exists(alvo)) File.Replace(tmp, alvo, null);
                else File.Move(tmp, alvo);
            }
            catch
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                throw;
            }
        }
    }
}
