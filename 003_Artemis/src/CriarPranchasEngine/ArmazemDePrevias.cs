using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CriarPranchasEngine
{
    // ARMAZEM DAS PRÉVIAS - onde os desenhos e os textos de preview ficam GUARDADOS.
    // A partição é o plano inteiro (uma pasta por plano) e cada prévia fica sob uma
    // chave estável, registrada num índice. Espaço cheio -> a prévia fica só na
    // sessão; nunca trava.
    public static class ArmazemDePrevias
    {
        // Limite padrão do armazém, em MB (MiB).
        public const long LIMITE_PADRAO_MB = 300;
        const string INDICE = "indice.txt";

        static string _memoPlano;
        static DateTime _memoData;
        static Dictionary<string, string[]> _memoIndice;
        static readonly object _trava = new object();

        // PASTA DO PLANO - `Pasta\<id do plano>`; sem id cai em `sem-id`.
        static string _PastaPlano(string planoId)
        {
            return Path.Combine(Pasta, string.IsNullOrEmpty(planoId) ? "sem-id" : planoId);
        }

        // PASTA - `%APPDATA%\Artemis\CriarPranchas\Previas`. A variável
        // `ARTEMIS_CP_PREVIAS` aponta o armazém para outra pasta (ensaio/depuração).
        public static string Pasta
        {
            get
            {
                string prote = null;
                try { prote = Environment.GetEnvironmentVariable("ARTEMIS_CP_PREVIAS"); } catch { }
                if (!string.IsNullOrWhiteSpace(prote)) return prote;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Artemis", "CriarPranchas", "Previas");
            }
        }

        // LIMITE EM BYTES: o LIMITE_PADRAO_MB convertido (MiB - a mesma contabilidade do `FileInfo.Length`
        // de `TamanhoTotal`), ou a variável `ARTEMIS_CP_PREVIAS_MB`. Inválida cai no default.
        public static long LimiteBytes
        {
            get
            {
                long mb = LIMITE_PADRAO_MB;
                try
                {
                    long p;
                    string s = Environment.GetEnvironmentVariable("ARTEMIS_CP_PREVIAS_MB");
                    if (!string.IsNullOrWhiteSpace(s)
                        && long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out p)
                        && p >= 0) mb = p;
                }
                catch { }
                // Worked number: the default 300 MB gives 300 * 1024 * 1024 = 314,572,800 bytes. A
                // negative or unparsable variable leaves the default, and a value of 0 makes every
                // Guardar call report the space as full.
                return mb * 1024L * 1024L;
            }
        }

        // Monitor do uso: bytes somados de TODA a pasta.
        public static long TamanhoTotal()
        {
            try
            {
                if (!Directory.Exists(Pasta)) return 0;
                // Counts every file under every plan folder, so one plan's previews eat into the
                // same cap as all the others. This includes ".anterior" backups and ".tmp"
                // leftovers. Any I/O failure reports 0, which lets writes go ahead.
                return new DirectoryInfo(Pasta).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            }
            catch { return 0; }
        }

        // Índice do plano, memorizado enquanto o arquivo não mudar.
        static Dictionary<string, string[]> _IndiceParaLer(string planoId)
        {
            DateTime data = DateTime.MinValue;
            // The file's write time is the cache key. When the index is missing, the call gives
            // the same fixed value every time, so an absent index caches its empty result until a
            // file appears.
            try { data = File.GetLastWriteTimeUtc(Path.Combine(_PastaPlano(planoId), INDICE)); } catch { }
            lock (_trava)
            {
                // The cached index is returned only for the same plan and the same write time.
                // Switching plans rereads the file from disk.
                if (_memoIndice != null && _memoPlano == planoId && _memoData == data) return _memoIndice;
                var d = _LerIndice(planoId);
                _memoIndice = d;
                _memoPlano = planoId;
                _memoData = data;
                return d;
            }
        }

        static Dictionary<string, string[]> _LerIndice(string planoId)
        {
            var d = new Dictionary<string, string[]>(StringComparer.Ordinal);
            try
            {
                string caminho = Path.Combine(_PastaPlano(planoId), INDICE);
                if (!File.Exists(caminho)) return d;
                foreach (string linha in File.ReadAllLines(caminho, Encoding.UTF8))
                {
                    string[] campos = linha.Split('|');
                    // An index line is pipe-separated: key, mark, file name, timestamp. Lines with
                    // fewer than three fields or an empty key are dropped. A repeated key keeps
                    // its last line.
                    if (campos.Length >= 3 && campos[0].Length > 0) d[campos[0]] = campos;
                }
            }
            catch { }
            return d;
        }

        static void _GravarIndice(string planoId, Dictionary<string, string[]> d)
        {
            string caminho = Path.Combine(_PastaPlano(planoId), INDICE);
            string tmp = caminho + ".tmp";
            // The index is written to ".tmp" first and then swapped in with Replace or Move, so a
            // reader never sees a half-written index.
            File.WriteAllLines(tmp, d.Values.Select(c => string.Join("|", c)), new UTF8Encoding(false));
            if (File.Exists(caminho)) { File.Replace(tmp, caminho, null); return; }
            File.Move(tmp, caminho);
        }

        // Obtém a prévia gravada para a chave (com a marca gravada) ou null se não houver
        // ou se o arquivo sumiu.
        public static string Obter(string planoId, string chave, out string marca)
        {
            marca = null;
            string[] reg;
            // A null key is looked up as the empty key, which the reader never stores, so it
            // always misses.
            if (!_IndiceParaLer(planoId).TryGetValue(chave ?? "", out reg)) return null;
            string caminho = Path.Combine(_PastaPlano(planoId), reg[2]);
            // An index entry whose file was deleted counts as not stored. The stale entry stays
            // until the next Guardar for that key.
            if (!File.Exists(caminho)) return null;
            marca = reg[1];
            return caminho;
        }

        // Grava a prévia e atualiza o índice. Devolve o caminho gravado, ou null se
        // o espaço encheu (aí fica só nesta sessão) ou deu qualquer erro. Nunca lança.
        public static string Guardar(string planoId, string chave, string marca, string origem, out string aviso,
            bool guardarAnterior = true)
        {
            aviso = null;
            try
            {
                if (string.IsNullOrEmpty(origem) || !File.Exists(origem))
                {
                    aviso = "arquivo de origem não existe";
                    return null;
                }
                long tamanho = new FileInfo(origem).Length;
                // The cap check runs before the copy and counts the whole new file. Replacing an
                // existing preview still counts the old bytes, so a near-full store can refuse an
                // overwrite that would shrink it.
                if (TamanhoTotal() + tamanho > LimiteBytes)
                {
                    aviso = "Espaço das prévias cheio (" + (LimiteBytes / 1048576L).ToString()
                        + " MB): esta prévia fica só nesta sessão.";
                    return null;
                }
                string pasta = _PastaPlano(planoId);
                Directory.CreateDirectory(pasta);
                string ext = Path.GetExtension(origem);
                // A source with no extension is stored as ".png". The file name is the key plus
                // the extension, so the key must already be file-name safe; unlike preset ids, it
                // is not passed through _Seguro.
                if (string.IsNullOrEmpty(ext)) ext = ".png";
                string nome = chave + ext;
                string destino = Path.Combine(pasta, nome);
                string tmp = destino + ".tmp";
                lock (_trava)
                {
                    File.Copy(origem, tmp, true);
                    if (File.Exists(destino))
                        File.Replace(tmp, destino, guardarAnterior ? Path.Combine(pasta, chave + ".anterior" + ext) : null);
                    else
                        File.Move(tmp, destino);
                    // The index is reread from disk inside the lock rather than taken from the
                    // cache, so the write merges with the latest file contents.
                    var d = _LerIndice(planoId);
                    d[chave] = new[] { chave, marca ?? "", nome,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) };
                    _GravarIndice(planoId, d);
                    // Clearing the cache forces the next lookup to reread the index, even when the
                    // file's write-time resolution would hide this change.
                    _memoIndice = null;
                }
                return destino;
            }
            catch (Exception ex) { aviso = ex.Message; return null; }
        }

        // Texto de preview (valores da tabela) - guardado como .txt no mesmo
        // armazém. Mesmo limite, mesma higiene.
        public static string GuardarTexto(string planoId, string chave, string marca, string texto, out string aviso,
            bool guardarAnterior = true)
        {
            aviso = null;
            string tmp = null;
            try
            {
                // The text gets a unique temp file so it can go through Guardar and reuse the same
                // cap, the ".txt" extension and the backup rules. The finally block always deletes
                // the temp file.
                tmp = Path.Combine(Path.GetTempPath(), "artemis_previa_" + Guid.NewGuid().ToString("N") + ".txt");
                File.WriteAllText(tmp, texto ?? "", new UTF8Encoding(false));
                return Guardar(planoId, chave, marca, tmp, out aviso, guardarAnterior);
            }
            catch (Exception ex) { aviso = ex.Message; return null; }
            finally { try { if (tmp != null && File.Exists(tmp)) File.Delete(tmp); } catch { } }
        }

        public static string LerTexto(string caminho)
        {
            try { return File.Exists(caminho) ? File.ReadAllText(caminho, Encoding.UTF8) : null; }
            catch { return null; }
        }

        // PRESET - as chaves do preset guardadas sob a MESMA partição por plano,
        // em `preset_<id>.txt` (uma chave por linha).
        public static bool RegistrarPreset(string planoId, string presetId, IEnumerable<string> chaves)
        {
            try
            {
                string pasta = _PastaPlano(planoId);
                Directory.CreateDirectory(pasta);
                // The preset id is sanitized because it becomes part of a file name. Different ids
                // that map to the same sanitized name share one file.
                string caminho = Path.Combine(pasta, "preset_" + _Seguro(presetId) + ".txt");
                string tmp = caminho + ".tmp";
                // Duplicate keys are removed and first-seen order is kept. A null list writes an
                // empty preset.
                File.WriteAllLines(tmp, (chaves ?? new string[0]).Distinct(), new UTF8Encoding(false));
                if (File.Exists(caminho)) File.Replace(tmp, caminho, null);
                else File.Move(tmp, caminho);
                return true;
            }
            catch { return false; }
        }

        public static List<string> ChavesDoPreset(string planoId, string presetId)
        {
            try
            {
                string caminho = Path.Combine(_PastaPlano(planoId), "preset_" + _Seguro(presetId) + ".txt");
                return File.Exists(caminho)
                    ? File.ReadAllLines(caminho, Encoding.UTF8).Where(l => l.Length > 0).ToList()
                    : new List<string>();
            }
            catch { return new List<string>(); }
        }

        static string _Seguro(string s)
        {
            var sb = new StringBuilder();
            string txt = s ?? "";
            char[] invalidos = Path.GetInvalidFileNameChars();
            for (int i = 0; i < txt.Length; i++)
            {
                char c = txt[i];
                sb.Append(Array.IndexOf(invalidos, c) >= 0 ? '_' : c);
            }
            return sb.ToString();
        }

        // Chave de uma Vista posicionada na prancha (id de elemento da Vista).
        public static string ChaveVista(long id)
        {
            // Each element kind gets its own one-letter prefix (v, t, c, f, s), so the same
            // numeric id never clashes across kinds in one plan's index.
            return "v" + id.ToString(CultureInfo.InvariantCulture);
        }

        public static string ChaveTabela(long id)
        {
            return "t" + id.ToString(CultureInfo.InvariantCulture);
        }

        public static string ChaveCarimbo(long id)
        {
            return "c" + id.ToString(CultureInfo.InvariantCulture);
        }

        public static string ChaveCarimboDaFolha(long folhaId)
        {
            return "f" + folhaId.ToString(CultureInfo.InvariantCulture);
        }

        public static string ChaveImagemDaFolha(long folhaId)
        {
            return "s" + folhaId.ToString(CultureInfo.InvariantCulture);
        }
    }
}
