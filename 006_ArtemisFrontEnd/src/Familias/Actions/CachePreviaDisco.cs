/*
 * Caches tag preview images on disk. Each key is built from family, type, a parameter fingerprint,
 * the Revit version and the stored .rfa seal, and hashes to a file name. Gravar writes a PNG and a
 * flat JSON of those fields under that name. PngDaChave and Ler return the image only when both
 * files exist and the JSON names the same family and type. A failed write waits in _pendentes
 * until GarantirNoDisco retries it and deletes unpaired files. EsquecerFamilia removes one
 * family's pairs found by its file-name prefix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Artemis.Shared;

namespace Artemis.FrontEnd.Familias.Actions
{
    /// <summary>
    /// Cache em disco das prévias de tag: um PNG por chave (família, tipo, planos, impressão
    /// digital do tipo, receita, ano do Revit, selo do .rfa, extra) e, ao lado, um JSON plano
    /// com esses campos. O nome do arquivo começa pela família normalizada.
    /// </summary>
    public static class CachePreviaDisco
    {
        /// <summary>
        /// This value goes into every key and its file-name hash, so changing it stops old files
        /// from matching new keys. GarantirNoDisco keeps those old files because each PNG still has
        /// its JSON.
        /// </summary>
        internal const string RECEITA = "r2";
        /// <summary>
        /// When not null, Pasta returns this folder instead of the AppData one.
        /// </summary>
        internal static string _pastaTeste;

        // Gravações que falharam, para o GarantirNoDisco do salvar tentar de novo.
        private static readonly List<KeyValuePair<ChavePreviaDisco, byte[]>> _pendentes = new List<KeyValuePair<ChavePreviaDisco, byte[]>>();

        /// <summary>
        /// Totals from one GarantirNoDisco pass, plus the log line built from them.
        /// </summary>
        public sealed class ResultadoDisco
        {
            public int Gravadas, Falhas, Orfas;
            public string Linha;
        }

        /// <summary>
        /// The path is recomputed on every call, and only Gravar creates the folder.
        /// </summary>
        public static string Pasta()
        {
            return _pastaTeste ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "Previas");
        }

        /// <summary>Minúsculas, sem acento, e só letras e dígitos (o resto vira '_').</summary>
        public static string NormalizarFamilia(string nome)
        {
            var sb = new StringBuilder();
            // FormD splits an accented letter into its base letter plus a combining mark, and the
            // mark is skipped, so "Tubulação" becomes "tubulacao". "Tag DN-50" becomes
            // "tag_dn_50". Different names can normalize alike, which is why EsquecerFamilia
            // checks the JSON as well.
            foreach (char ch in (nome ?? "").Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
                // The ch < 128 test also turns non-ASCII letters that have no decomposition into
                // '_'.
                sb.Append(char.IsLetterOrDigit(ch) && ch < 128 ? char.ToLowerInvariant(ch) : '_');
            }
            return sb.ToString();
        }

        /// <summary>
        /// _Arquivo and the search pattern in EsquecerFamilia both use this, so file names and
        /// lookups stay in the same form.
        /// </summary>
        public static string PrefixoDaFamilia(string familiaNormal) { return familiaNormal + "__"; }

        // A cópia guardada do usuário da família, a do ano mais novo.
        private static FileInfo _RfaGuardado(string nome)
        {
            try
            {
                string usuario = Path.Combine(PreparoFamilias.PastaFamilias, "Usuario");
                if (!Directory.Exists(usuario)) return null;
                // Searches every subfolder of Usuario and takes the file whose parent folder name
                // sorts last ordinally, so folders 2023 and 2025 yield the 2025 copy. Any IO error
                // gives null, which makes both seals empty.
                return new DirectoryInfo(usuario).GetFiles(PreparoFamiliasRegra.NomeDeArquivo(nome) + ".rfa", SearchOption.AllDirectories)
                    .OrderByDescending(f => f.Directory.Name, StringComparer.Ordinal).FirstOrDefault();
            }
            catch { return null; }
        }

        /// <summary>Selo do .rfa guardado (tamanho e data); "" sem cópia guardada.</summary>
        public static string SeloRfa(string nome)
        {
            FileInfo f = _RfaGuardado(nome);
            // Joins the size and the UTC ticks with '-', as in "40960-<ticks>". Re-saving the .rfa
            // changes the ticks and so changes the key's file name.
            return f == null ? "" : f.Length.ToString(CultureInfo.InvariantCulture) + "-" + f.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>O selo antigo: só o tamanho do .rfa guardado.</summary>
        public static string SeloRfaLegado(string nome)
        {
            // Stored on the key as SeloLegado, but it takes no part in the file-name hash or in
            // the JSON that Gravar writes.
            FileInfo f = _RfaGuardado(nome);
            return f == null ? "" : f.Length.ToString(CultureInfo.InvariantCulture);
        }

        internal static ChavePreviaDisco Montar(string familia, string tipo, bool planos, string fpTipo, string revit)
        {
            return MontarComExtra(familia, tipo, planos, fpTipo, revit, "");
        }

        internal static ChavePreviaDisco MontarComExtra(string familia, string tipo, bool planos, string fpTipo, string revit, string extra)
        {
            // A null or empty family, or a null type, gives no key. An empty type string is
            // allowed.
            if (string.IsNullOrEmpty(familia) || tipo == null) return null;
            // Building a key reads the stored .rfa from disk twice, once for each seal.
            var c = new ChavePreviaDisco
            {
                Familia = familia, Tipo = tipo, Planos = planos, FpTipo = fpTipo ?? "", Receita = RECEITA,
                Revit = revit ?? "", SeloRfa = SeloRfa(familia), SeloLegado = SeloRfaLegado(familia),
                Extra = extra ?? "", FamiliaNormal = NormalizarFamilia(familia)
            };
            // Computed last, because it hashes the fields set above.
            c.Arquivo = _Arquivo(c);
            return c;
        }

        internal static ChavePreviaDisco ComPlanos(ChavePreviaDisco c, bool planos)
        {
            if (c == null) return null;
            // The key is rebuilt rather than copied because Planos is hashed into the file name.
            // The seals are read again from disk now.
            ChavePreviaDisco n = MontarComExtra(c.Familia, c.Tipo, planos, c.FpTipo, c.Revit, c.Extra);
            // MontarComExtra does not set these diagnostic fields, so they are carried over by
            // hand.
            n.Doc = c.Doc; n.MsFp = c.MsFp; n.NParametros = c.NParametros;
            return n;
        }

        /// <summary>A chave do tipo no documento: a impressão digital são os valores dos parâmetros do tipo.</summary>
        internal static ChavePreviaDisco DoRevit(Document doc, FamilySymbol s, bool planos)
        {
            if (doc == null || s == null || s.Family == null) return null;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var linhas = new List<string>();
            foreach (Parameter p in s.Parameters)
            {
                if (p == null || p.Definition == null) continue;
                // A string parameter gives its raw text and any other its display text. A null
                // value leaves just "Name=".
                linhas.Add(p.Definition.Name + "=" + (p.StorageType == StorageType.String ? p.AsString() : p.AsValueString()));
            }
            // Ordinal sorting makes the fingerprint independent of the order in which parameters
            // come out.
            linhas.Sort(StringComparer.Ordinal);
            // The lowercase hex SHA-1 of the joined lines is 40 characters, and its first 12 form
            // the fingerprint.
            ChavePreviaDisco c = Montar(s.Family.Name, s.Name, planos, _Hash(string.Join("\n", linhas)).Substring(0, 12), doc.Application != null ? doc.Application.VersionNumber : "");
            if (c == null) return null;
            c.Doc = doc.Title ?? "";
            c.NParametros = linhas.Count;
            // Timed after Montar, so the figure includes the two .rfa seal lookups.
            c.MsFp = sw.ElapsedMilliseconds;
            return c;
        }

        private static string _Hash(string s)
        {
            using (SHA1 h = SHA1.Create())
                return string.Concat(h.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));
        }

        private static string _Arquivo(ChavePreviaDisco c)
        {
            string tudo = string.Join("\u001F", c.Familia, c.Tipo, c.Planos ? "1" : "0", c.FpTipo, c.Receita, c.Revit, c.SeloRfa, c.Extra);
            // The name is the family prefix plus 16 hex characters, as in "tag_tubo__" followed by
            // those 16.
            return PrefixoDaFamilia(c.FamiliaNormal) + _Hash(tudo).Substring(0, 16);
        }

        public static bool EhPng(byte[] b)
        {
            byte[] assinatura = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // Null input, or input shorter than the signature array, is rejected before the byte
            // comparison.
            if (b == null || b.Length < assinatura.Length) return false;
            for (int i = 0; i < assinatura.Length; i++) if (b[i] != assinatura[i]) return false;
            return true;
        }

        /// <summary>Grava o PNG e o JSON da chave. false (com o motivo) quando não grava.</summary>
        internal static bool Gravar(ChavePreviaDisco c, byte[] png, out string motivo)
        {
            motivo = null;
            if (c == null || string.IsNullOrEmpty(c.Arquivo)) { motivo = "sem chave"; return false; }
            // Both checks run before any disk access, so a bad key or non-PNG data writes nothing.
            if (!EhPng(png)) { motivo = "nao e PNG"; return false; }
            try
            {
                Directory.CreateDirectory(Pasta());
                string baseArq = Path.Combine(Pasta(), c.Arquivo);
                // The PNG is written before the JSON. If the JSON write then fails, the PNG is
                // left alone and GarantirNoDisco later deletes it as an orphan.
                File.WriteAllBytes(baseArq + ".png", png);
                var sb = new StringBuilder("{");
                // Fields are written in this order. "criado" is a UTC timestamp to the
                // millisecond, and the readers in this class look only at familia and tipo.
                string[][] campos =
                {
                    new[] { "familia", c.Familia }, new[] { "tipo", c.Tipo }, new[] { "planos", c.Planos ? "1" : "0" },
                    new[] { "fpTipo", c.FpTipo }, new[] { "receita", c.Receita }, new[] { "revit", c.Revit },
                    new[] { "rfa", c.SeloRfa }, new[] { "extra", c.Extra },
                    new[] { "criado", DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) },
                };
                for (int i = 0; i < campos.Length; i++)
                {
                    if (i > 0) sb.Append(", ");
                    // A null value is written as an empty string.
                    _Str(sb, campos[i][0]); sb.Append(": "); _Str(sb, campos[i][1] ?? "");
                }
                sb.Append('}');
                // UTF8Encoding(false) writes no byte-order mark, matching the encoding PngDaChave
                // reads with.
                File.WriteAllText(baseArq + ".json", sb.ToString(), new UTF8Encoding(false));
                return true;
            }
            catch (Exception ex)
            {
                motivo = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>Grava a prévia que acabou de sair; se falhar, fica pendente para o salvar.</summary>
        internal static void GravarAqui(ChavePreviaDisco c, byte[] png, string quem)
        {
            string motivo;
            if (Gravar(c, png, out motivo)) return;
            // Locked because GarantirNoDisco takes and clears this list under the same lock.
            lock (_pendentes) _pendentes.Add(new KeyValuePair<ChavePreviaDisco, byte[]>(c, png));
            FamiliasPage.EscreverDiario("previa no disco (" + quem + "): " + (c != null ? c.Rotulo : "?") + " pendente - " + motivo);
        }

        /// <summary>O PNG da chave, se o disco o tem e o JSON confere; senão null e o motivo.</summary>
        internal static byte[] PngDaChave(ChavePreviaDisco c, out string motivo)
        {
            motivo = null;
            if (c == null || string.IsNullOrEmpty(c.Arquivo)) { motivo = "sem chave"; return null; }
            string baseArq = Path.Combine(Pasta(), c.Arquivo);
            if (!File.Exists(baseArq + ".png") || !File.Exists(baseArq + ".json")) { motivo = "sem previa no disco"; return null; }
            // IO errors here propagate to the caller, while malformed JSON makes LerJsonPlano
            // return null, which is reported below as another key's JSON.
            Dictionary<string, string> d = LerJsonPlano(File.ReadAllText(baseArq + ".json", new UTF8Encoding(false)));
            string v;
            // Only familia and tipo are compared. The other fields are matched only through the
            // hashed file name.
            if (d == null || !d.TryGetValue("familia", out v) || v != c.Familia || !d.TryGetValue("tipo", out v) || v != c.Tipo)
            { motivo = "JSON de outra chave"; return null; }
            byte[] png = File.ReadAllBytes(baseArq + ".png");
            if (!EhPng(png)) { motivo = "PNG invalido"; return null; }
            return png;
        }

        /// <summary>A prévia da chave lida do disco, pronta para a tela; null sem ela.</summary>
        internal static BitmapImage Ler(ChavePreviaDisco c, string quem)
        {
            string motivo;
            byte[] png;
            // Any exception while reading yields null, so the caller just sees no preview.
            try { png = PngDaChave(c, out motivo); }
            catch (Exception ex) { motivo = ex.Message; png = null; }
            return png == null ? null : Decodificar(png);
        }

        /// <summary>O PNG como imagem congelada, pronta para qualquer thread.</summary>
        internal static BitmapImage Decodificar(byte[] png)
        {
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the frozen image no longer depends
            // on it.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = new MemoryStream(png);
            img.EndInit();
            img.Freeze();
            return img;
        }

        /// <summary>Apaga do disco as prévias da família (o .rfa mudou ou saiu do projeto).</summary>
        public static int EsquecerFamilia(string nome, string quem)
        {
            if (string.IsNullOrEmpty(nome) || !Directory.Exists(Pasta())) return 0;
            int n = 0;
            // The file-name prefix narrows the search. The case-insensitive familia check below
            // then excludes other families that normalize to the same prefix.
            foreach (FileInfo f in new DirectoryInfo(Pasta()).GetFiles(PrefixoDaFamilia(NormalizarFamilia(nome)) + "*.json"))
            {
                Dictionary<string, string> d;
                // An unreadable JSON is skipped and stays on disk.
                try { d = LerJsonPlano(File.ReadAllText(f.FullName, new UTF8Encoding(false))); } catch { continue; }
                string v;
                if (d == null || !d.TryGetValue("familia", out v) || !string.Equals(v, nome, StringComparison.OrdinalIgnoreCase)) continue;
                // The PNG is deleted before the JSON, and n counts only pairs where both deletes
                // succeed. A missing PNG does not throw.
                try { File.Delete(Path.ChangeExtension(f.FullName, ".png")); f.Delete(); n++; } catch { }
            }
            FamiliasPage.EscreverDiario("previas no disco: " + n + " de '" + nome + "' esquecida(s) (" + quem + ")");
            return n;
        }

        /// <summary>No salvar: grava as pendentes e tira do disco os PNG sem JSON e os JSON sem PNG.</summary>
        public static ResultadoDisco GarantirNoDisco(string quem)
        {
            var r = new ResultadoDisco();
            List<KeyValuePair<ChavePreviaDisco, byte[]>> fila;
            // The queue is copied and cleared under the lock, so writes happen outside it. An item
            // that fails again is counted in Falhas and not queued again.
            lock (_pendentes) { fila = _pendentes.ToList(); _pendentes.Clear(); }
            foreach (KeyValuePair<ChavePreviaDisco, byte[]> p in fila)
            {
                string motivo;
                if (Gravar(p.Key, p.Value, out motivo)) r.Gravadas++; else r.Falhas++;
            }
            if (Directory.Exists(Pasta()))
            {
                // This runs after the retries, so pairs written just above are not treated as
                // orphans.
                foreach (FileInfo f in new DirectoryInfo(Pasta()).GetFiles())
                {
                    string ext = f.Extension.ToLowerInvariant();
                    string par = ext == ".png" ? ".json" : ext == ".json" ? ".png" : null;
                    // Files that are neither .png nor .json are skipped, and a PNG or JSON with a
                    // partner of the same base name is kept.
                    if (par == null || File.Exists(Path.ChangeExtension(f.FullName, par))) continue;
                    try { f.Delete(); r.Orfas++; } catch { }
                }
            }
            r.Linha = "[PREVIAS] D-307 " + quem + ": " + r.Gravadas + " pendente(s) gravada(s), " + r.Falhas + " falha(s), " + r.Orfas + " arquivo(s) orfao(s) removido(s)";
            return r;
        }

        /// <summary>Um objeto JSON de valores texto (os demais viram texto); null se não for um objeto.</summary>
        public static Dictionary<string, string> LerJsonPlano(string s)
        {
            if (s == null) return null;
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            int i = 0;
            _Esp(s, ref i);
            if (i >= s.Length || s[i] != '{') return null;
            i++;
            _Esp(s, ref i);
            // "{}" gives an empty dictionary, not null.
            if (i < s.Length && s[i] == '}') return d;
            while (true)
            {
                _Esp(s, ref i);
                // A trailing comma fails here, because '}' is not a quoted key.
                string k = _LerString(s, ref i);
                if (k == null) return null;
                _Esp(s, ref i);
                if (i >= s.Length || s[i] != ':') return null;
                i++;
                _Esp(s, ref i);
                string v;
                if (i < s.Length && s[i] == '"') { v = _LerString(s, ref i); if (v == null) return null; }
                else
                {
                    // An unquoted value is taken raw up to the next ',' or '}' and trimmed, so
                    // "planos": 1 gives "1" and true stays "true".
                    int st = i;
                    while (i < s.Length && s[i] != ',' && s[i] != '}') i++;
                    v = s.Substring(st, i - st).Trim();
                }
                // For a duplicate key, the last value wins.
                d[k] = v;
                _Esp(s, ref i);
                // Input that ends before ',' or '}' returns null, so a truncated file reads as
                // invalid.
                if (i >= s.Length) return null;
                if (s[i] == ',') { i++; continue; }
                // Anything after the closing brace is ignored.
                if (s[i] == '}') return d;
                return null;
            }
        }

        private static void _Esp(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        /// <summary>Escreve o texto como string JSON, entre aspas e com os escapes.</summary>
        internal static void _Str(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char ch in s ?? "")
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4")); else sb.Append(ch);
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>Lê a string JSON que começa em s[i] (as aspas) e deixa i depois dela; null se inválida.</summary>
        internal static string _LerString(string s, ref int i)
        {
            if (s == null || i >= s.Length || s[i] != '"') return null;
            var sb = new StringBuilder();
            int j = i + 1;
            while (j < s.Length)
            {
                char ch = s[j++];
                // i moves past the closing quote only on success. On null it stays at the opening
                // quote.
                if (ch == '"') { i = j; return sb.ToString(); }
                if (ch != '\\') { sb.Append(ch); continue; }
                if (j >= s.Length) return null;
                char e = s[j++];
                switch (e)
                {
                    // This also accepts \/, \b and \f, although _Str never writes them.
                    case '"': case '\\': case '/': sb.Append(e); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        int cod;
                        if (j + 4 > s.Length || !int.TryParse(s.Substring(j, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out cod)) return null;
                        sb.Append((char)cod);
                        j += 4;
                        break;
                    default: return null;
                }
            }
            // Reached when the text ends before a closing quote.
            return null;
        }
    }
}
