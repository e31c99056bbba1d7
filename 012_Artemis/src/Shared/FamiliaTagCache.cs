/*
 * Caches, for each Revit version number, what is read from a tag family (its shared parameter
 * elements and its shared family parameters) together with a 2D box in millimetres. Records are
 * keyed by family name plus version GUID and kept in an append-only TSV file.
 * FamiliaTagCacheArquivo loads the whole file into two dictionaries when it is constructed,
 * answers lookups under a lock, and appends new records, passing each line through an optional
 * cipher callback. On load, a family record becomes visible only once its "F" line has been read.
 * FamiliaTagCache checks the config flag and keeps one file object per version; on a miss it opens
 * the family with EditFamily, reads and measures it, closes it without saving and stores both
 * results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace Artemis.Shared
{
    /// <summary>Leitura cacheável — POCOs para a serialização TSV do cache.</summary>
    public sealed class SharedLidoDaFamilia
    {
        public System.Guid Guid;
        /// <summary>
        /// True only when the element's definition could be read; Nome and SpecTypeId are filled
        /// only in that case.
        /// </summary>
        public bool TemDef;
        public string Nome;
        /// <summary>
        /// TypeId of the definition's data type, or null when there is none or when reading it
        /// threw.
        /// </summary>
        public string SpecTypeId;
    }

    /// <summary>
    /// One shared family parameter; LerDoDocumento skips non-shared parameters, so it always sets
    /// Shared to true.
    /// </summary>
    public sealed class ParametroLidoDaFamilia
    {
        public System.Guid Guid;
        public string Nome;
        public bool Shared;
        public bool Texto;
        public bool SomenteLeitura;
    }

    /// <summary>
    /// A reading with both lists empty is still a cache hit (Tentar returns it, not null), which is
    /// how a family with nothing to read is told apart from a miss.
    /// </summary>
    public sealed class LeituraDeFamiliaTag
    {
        public readonly System.Collections.Generic.List<SharedLidoDaFamilia> Shared = new System.Collections.Generic.List<SharedLidoDaFamilia>();
        public readonly System.Collections.Generic.List<ParametroLidoDaFamilia> Parametros = new System.Collections.Generic.List<ParametroLidoDaFamilia>();
    }

    /// <summary>Cache das leituras no disco, em TSV.
    /// Chave = nome + versão; invalida-se sozinho quando a família muda.</summary>
    public sealed class FamiliaTagCacheArquivo
    {
        /// <summary>
        /// Line cipher for writes; when null, lines are written as plain TSV.
        /// </summary>
        private readonly string _arquivo;
        private readonly Func<string, string> _cifrarLinha;
        /// <summary>
        /// Returns null for a line it cannot decipher, and that line is then parsed as it stands,
        /// so plain and ciphered lines can share one file.
        /// </summary>
        private readonly Func<string, string> _decifrarLinhaOuNulo;

        /// <summary>
        /// No cipher callbacks, so every line is read and written plain; SemearDeFabrica opens
        /// fabrica.tsv through this.
        /// </summary>
        public FamiliaTagCacheArquivo(string arquivo) : this(arquivo, null, null) { }

        public FamiliaTagCacheArquivo(string arquivo, Func<string, string> cifrarLinha, Func<string, string> decifrarLinhaOuNulo)
        {
            _arquivo = arquivo;
            _cifrarLinha = cifrarLinha;
            _decifrarLinhaOuNulo = decifrarLinhaOuNulo;
            // The file is read only here, so lines appended later by another instance on the same
            // path are not seen by this one.
            _Carregar();
        }

        /// <summary>
        /// Guards both dictionaries and serialises the appends to the file.
        /// </summary>
        private readonly object _lk = new object();
        private readonly System.Collections.Generic.Dictionary<string, LeituraDeFamiliaTag> _leituras =
            new System.Collections.Generic.Dictionary<string, LeituraDeFamiliaTag>(System.StringComparer.Ordinal);
        /// <summary>
        /// Key is chave + "|" + motor; the value holds minX, minY, maxX, maxY.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, double[]> _caixas =
            new System.Collections.Generic.Dictionary<string, double[]>(System.StringComparer.Ordinal);

        /// <summary>
        /// Example: name "TagX" and version "abc" give "TagX@abc"; the key is compared ordinally,
        /// so case matters.
        /// </summary>
        public static string Chave(string nomeFamilia, string versao) { return nomeFamilia + "@" + versao; }

        /// <summary>Leitura gravada para esta versão da família, ou null.</summary>
        public LeituraDeFamiliaTag Tentar(string chave)
        {
            lock (_lk)
            {
                LeituraDeFamiliaTag l;
                // Hands back the stored instance itself, so a caller that changes its lists
                // changes what later lookups see.
                return _leituras.TryGetValue(chave, out l) ? l : null;
            }
        }

        /// <summary>Grava o registro desta versão — linhas em lote, fim "F".</summary>
        public void Guardar(string chave, LeituraDeFamiliaTag l)
        {
            if (l == null) return;
            lock (_lk)
            {
                // The first write wins: a key already present is neither replaced nor appended
                // again by this instance.
                if (_leituras.ContainsKey(chave)) return;
                _leituras[chave] = l;
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // Escaped once and written as the first field of every line in the block.
                string e = _Esc(chave);
                foreach (SharedLidoDaFamilia s in l.Shared)
                {
                    // S line has six fields: key, "S", GUID as 32 hex digits, TemDef flag, name,
                    // spec id — matching the Length == 6 check in _Carregar.
                    sb.Append(e).Append("\tS\t").Append(s.Guid.ToString("N")).Append('\t')
                      .Append(s.TemDef ? "1" : "0").Append('\t').Append(_Esc(s.Nome)).Append('\t')
                      .Append(_Esc(s.SpecTypeId)).Append('\n');
                }
                foreach (ParametroLidoDaFamilia p in l.Parametros)
                {
                    // P line has seven fields: key, "P", GUID, name, then the Shared, Texto and
                    // SomenteLeitura flags as "1"/"0".
                    sb.Append(e).Append("\tP\t").Append(p.Guid.ToString("N")).Append('\t')
                      .Append(_Esc(p.Nome)).Append('\t').Append(p.Shared ? "1" : "0").Append('\t')
                      .Append(p.Texto ? "1" : "0").Append('\t').Append(p.SomenteLeitura ? "1" : "0").Append('\n');
                }
                // Terminator with exactly two fields; a block whose F line never reaches the file
                // stays partial on load and is not served.
                sb.Append(e).Append("\tF\n");
                // Memory is updated before the write, so if the append fails the entry is still
                // served this session but is gone on the next load.
                _Acrescentar(sb.ToString());
            }
        }

        /// <summary>Caixa 2D (mm do host) deste rFA, por motor de medição.
        /// False se nunca medida.</summary>
        public bool TentarCaixa(string chave, string motor, out double[] caixa)
        {
            lock (_lk) { return _caixas.TryGetValue(chave + "|" + motor, out caixa); }
        }

        public void GuardarCaixa(string chave, string motor, double[] caixa)
        {
            // Only four-value boxes are accepted; null or any other length is dropped silently.
            if (caixa == null || caixa.Length != 4) return;
            lock (_lk)
            {
                string k = chave + "|" + motor;
                if (_caixas.ContainsKey(k)) return;
                _caixas[k] = caixa;
                // "R" with the invariant culture gives a '.' decimal separator and a value that
                // double.Parse(…, ci) reads back exactly.
                System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;
                // B line has seven fields: key, "B", motor, then the four coordinates.
                _Acrescentar(_Esc(chave) + "\tB\t" + _Esc(motor) + "\t"
                    + caixa[0].ToString("R", ci) + "\t" + caixa[1].ToString("R", ci) + "\t"
                    + caixa[2].ToString("R", ci) + "\t" + caixa[3].ToString("R", ci) + "\n");
            }
        }

        /// <summary>Acrescenta o bloco ao arquivo, cifrando linha a linha se houver cifra.
        /// Falhas de gravação (disco cheio etc.) são ignoradas.</summary>
        private void _Acrescentar(string texto)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_arquivo));
                if (_cifrarLinha != null) texto = _CifrarBloco(texto);
                // UTF-8 without BOM, so later appends never put a BOM in the middle of the file;
                // the reader uses the same encoding.
                System.IO.File.AppendAllText(_arquivo, texto, new System.Text.UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>Cifra cada linha TSV do bloco para gravação no disco.</summary>
        private string _CifrarBloco(string texto)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(texto.Length);
            // A block ending in '\n' splits into a trailing empty string, which the Length check
            // drops; each output line must itself contain no line break for ReadLine to return it
            // whole.
            string[] linhas = texto.Split('\n');
            for (int k = 0; k < linhas.Length; k++)
            {
                string ln = linhas[k];
                if (ln.Length == 0) continue;
                sb.Append(_cifrarLinha(ln)).Append('\n');
            }
            return sb.ToString();
        }

        private void _Carregar()
        {
            try
            {
                // No file yet means an empty cache; any I/O error during the load is swallowed the
                // same way, keeping whatever was parsed so far.
                if (!System.IO.File.Exists(_arquivo)) return;
                System.Collections.Generic.Dictionary<string, LeituraDeFamiliaTag> parciais =
                    new System.Collections.Generic.Dictionary<string, LeituraDeFamiliaTag>(System.StringComparer.Ordinal);
                System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;
                // The share flags let other handles append to or delete the file while it is being
                // read.
                using (System.IO.FileStream fs = new System.IO.FileStream(_arquivo, System.IO.FileMode.Open, System.IO.FileAccess.Read,
                    System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete))
                using (System.IO.StreamReader sr = new System.IO.StreamReader(fs, new System.Text.UTF8Encoding(false)))
                {
                    string linha;
                    while ((linha = sr.ReadLine()) != null)
                    {
                        if (_decifrarLinhaOuNulo != null)
                        {
                            // Linha que não decifra é lida como está.
                            string plain = _decifrarLinhaOuNulo(linha);
                            if (plain != null) linha = plain;
                        }
                        try
                        {
                            string[] p = linha.Split('\t');
                            // A line with fewer than two fields is skipped; a bad GUID or number
                            // throws and the inner catch drops only that line.
                            if (p.Length < 2) continue;
                            string id = _Des(p[0]);
                            // Moves the accumulated S/P lines into _leituras. Example: "k\tS\t…",
                            // "k\tP\t…", "k\tF" gives one shared record and one parameter under k;
                            // an F line with nothing before it stores an empty reading. A key with
                            // two complete blocks keeps the later one.
                            if (p[1] == "F" && p.Length == 2)
                            {
                                LeituraDeFamiliaTag ok;
                                _leituras[id] = parciais.TryGetValue(id, out ok) ? ok : new LeituraDeFamiliaTag();
                                parciais.Remove(id);
                            }
                            else if (p[1] == "S" && p.Length == 6)
                                _Parcial(parciais, id).Shared.Add(new SharedLidoDaFamilia
                                {
                                    Guid = System.Guid.ParseExact(p[2], "N"),
                                    TemDef = p[3] == "1", Nome = _Des(p[4]), SpecTypeId = _Des(p[5])
                                });
                            else if (p[1] == "P" && p.Length == 7)
                                _Parcial(parciais, id).Parametros.Add(new ParametroLidoDaFamilia
                                {
                                    Guid = System.Guid.ParseExact(p[2], "N"), Nome = _Des(p[3]),
                                    Shared = p[4] == "1", Texto = p[5] == "1", SomenteLeitura = p[6] == "1"
                                });
                            else if (p[1] == "B" && p.Length == 7)
                                _caixas[id + "|" + _Des(p[2])] = new double[]
                                {
                                    double.Parse(p[3], ci), double.Parse(p[4], ci),
                                    double.Parse(p[5], ci), double.Parse(p[6], ci)
                                };
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Get-or-create for the reading being assembled under key k before its F line arrives.
        /// </summary>
        private static LeituraDeFamiliaTag _Parcial(
            System.Collections.Generic.Dictionary<string, LeituraDeFamiliaTag> d, string k)
        {
            LeituraDeFamiliaTag l;
            if (!d.TryGetValue(k, out l)) d[k] = l = new LeituraDeFamiliaTag();
            return l;
        }

        /// <summary>
        /// Null becomes backslash-zero. Backslashes are doubled first so the later replacements are
        /// not escaped twice. Example: a real backslash followed by "0" becomes two backslashes
        /// then "0", which never collides with null.
        /// </summary>
        private static string _Esc(string s)
        {
            if (s == null) return "\\0";
            return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        private static string _Des(string s)
        {
            // Only a whole field equal to backslash-zero means null; the same pair inside a longer
            // field decodes to "0".
            if (s == "\\0") return null;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Any other escaped character is kept as is, so a doubled backslash decodes to
                // one; a lone trailing backslash is copied unchanged.
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n == 'r' ? '\r' : n);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Public entry points do nothing, or report a miss, when ArtemisConfig.FamiliaTagCacheDisco is
    /// off; every one except Obter swallows exceptions.
    /// </summary>
    public static class FamiliaTagCache
    {
        // Mesma fronteira dos medidores: só peças ≤ 1 metro informam a caixa da família — uma peça
        // de alvenaria pesa dezenas de metros e desloca os pontinhos/rótulos para bem longe do tag.
        private const double LIMITE_FAM_MM = 1000.0;
        /// <summary>
        /// Revit internal lengths are in feet, and one foot is 304.8 mm.
        /// </summary>
        private const double MM_POR_PE = 304.8;

        // Um arquivo por versão do Revit, em AppData do usuário, com cada linha protegida por DPAPI.
        private static FamiliaTagCacheArquivo _Arquivo(Document doc)
        {
            // The version number string picks the file name, so each host version keeps a separate
            // cache.
            string a = doc.Application.VersionNumber;
            // One instance per version number, since two instances over one file would each miss
            // the other's appends in memory.
            lock (_lk)
            {
                FamiliaTagCacheArquivo arq;
                if (_porAno.TryGetValue(a, out arq)) return arq;
                arq = new FamiliaTagCacheArquivo(System.IO.Path.Combine(
                        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                        "Artemis", "familias_tag_cache_" + a + ".tsv"),
                    Core.Seguranca.CofreDpapi.ProtegerLinha, Core.Seguranca.CofreDpapi.DesprotegerLinhaOuNulo);
                _porAno[a] = arq;
                return arq;
            }
        }

        // Chave p/ o DISCO — nome + versão, independente do caminho.
        private static string _Chave(Family fam) { return FamiliaTagCacheArquivo.Chave(fam.Name, fam.VersionGuid.ToString("N")); }

        /// <summary>
        /// Cache hit: returns the stored reading with doDisco true. Otherwise the family is opened
        /// and read; if the cache is off, or looking it up threw, arq is null and the fresh reading
        /// is returned without being stored. If EditFamily fails, the method returns null and sets
        /// erro.
        /// </summary>
        public static LeituraDeFamiliaTag Obter(Document doc, Family fam, out bool doDisco, out string erro)
        {
            // doDisco = a resposta veio do cache (memória ou disco), sem abrir a família.
            doDisco = false;
            erro = null;
            string chave = null;
            FamiliaTagCacheArquivo arq = null;
            if (Artemis.FrontEnd.Shared.ArtemisConfig.FamiliaTagCacheDisco)
            {
                try
                {
                    chave = _Chave(fam);
                    arq = _Arquivo(doc);
                    LeituraDeFamiliaTag hit = arq.Tentar(chave);
                    if (hit != null)
                    {
                        doDisco = true;
                        return hit;
                    }
                }
                catch { arq = null; }
            }
            Document famDoc = null;
            try { famDoc = doc.EditFamily(fam); }
            catch (Exception x) { erro = "EditFamily falhou (" + x.GetType().Name + ": " + x.Message + ")"; return null; }
            if (famDoc == null) { erro = "EditFamily devolveu nulo"; return null; }
            double[] caixa = null;
            LeituraDeFamiliaTag l;
            // The family document is closed without saving in the finally block, so it is released
            // even if reading throws.
            try
            {
                l = LerDoDocumento(famDoc);
                caixa = MedirCaixa(famDoc);
            }
            finally { try { famDoc.Close(false); } catch { } }
            // arq is non-null only when the lookup ran without error, and chave was set in that
            // same path.
            if (arq != null)
            {
                arq.Guardar(chave, l);
                // A null box (no element of at most 1 m) stores nothing, and TentarCaixa keeps
                // reporting a miss.
                _GuardarCaixaDosMotores(arq, chave, caixa);
            }
            return l;
        }

        /// <summary>Deixa o disco pronto quando a família já está aberta: o documento
        /// aberto é lido direto, sem fechá-lo. Pula a leitura se o disco já a tem.</summary>
        public static void GuardarDaFamiliaAberta(Document doc, Family fam, Document famDoc)
        {
            // The caller owns famDoc and it is left open.
            try
            {
                if (!Artemis.FrontEnd.Shared.ArtemisConfig.FamiliaTagCacheDisco) return;
                FamiliaTagCacheArquivo arq = _Arquivo(doc);
                string chave = _Chave(fam);
                // The reading is skipped when already cached, but the box is still measured;
                // GuardarCaixa then ignores keys that already exist.
                if (arq.Tentar(chave) == null) arq.Guardar(chave, LerDoDocumento(famDoc));
                _GuardarCaixaDosMotores(arq, chave, MedirCaixa(famDoc));
            }
            catch { }
        }

        /// <summary>Semeia o disco a partir do fabrica.tsv ao lado do rfa: leituras e caixas
        /// indexadas pelo SHA-256 do arquivo. False se não há fábrica ou nada a semear.</summary>
        public static bool SemearDeFabrica(Document doc, Family fam, string caminhoRfa)
        {
            try
            {
                if (!Artemis.FrontEnd.Shared.ArtemisConfig.FamiliaTagCacheDisco) return false;
                string fab = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(caminhoRfa), "fabrica.tsv");
                if (!System.IO.File.Exists(fab)) return false;
                string hash;
                // Key is "sha:" followed by the uppercase hex of the rfa's SHA-256; fabrica.tsv
                // must use exactly this text, since lookups are ordinal.
                using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                using (System.IO.FileStream f = System.IO.File.OpenRead(caminhoRfa))
                    hash = "sha:" + System.BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "");
                // Opened with no cipher and reloaded in full on every call.
                FamiliaTagCacheArquivo origem = new FamiliaTagCacheArquivo(fab);
                LeituraDeFamiliaTag l = origem.Tentar(hash);
                if (l == null) return false;
                FamiliaTagCacheArquivo arq = _Arquivo(doc);
                string chave = _Chave(fam);
                // Ignored if this family version is already cached, yet the method still returns
                // true.
                arq.Guardar(chave, l);
                // Only these two motor keys are copied from the fabrica file.
                foreach (string motor in new[] { "05.1", "05.4" })
                {
                    double[] caixa;
                    if (origem.TentarCaixa(hash, motor, out caixa)) arq.GuardarCaixa(chave, motor, caixa);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>Caixa da família em mm de host (minX, minY, maxX, maxY) — trazida do disco.
        /// False se nunca medida.</summary>
        public static bool TentarCaixa(Document doc, Family fam, string motor, out double[] caixa)
        {
            caixa = null;
            try
            {
                if (!Artemis.FrontEnd.Shared.ArtemisConfig.FamiliaTagCacheDisco) return false;
                return _Arquivo(doc).TentarCaixa(_Chave(fam), motor, out caixa);
            }
            catch { return false; }
        }

        /// <summary>
        /// The first box stored per family version and motor wins; later calls do not update it.
        /// </summary>
        public static void GuardarCaixa(Document doc, Family fam, string motor, double[] caixa)
        {
            try
            {
                if (Artemis.FrontEnd.Shared.ArtemisConfig.FamiliaTagCacheDisco)
                    _Arquivo(doc).GuardarCaixa(_Chave(fam), motor, caixa);
            }
            catch { }
        }

        /// <summary>Caixa 2D (mm, X/Y) da família: só elementos de até 1 m em X e em Y entram;
        /// os maiores não informam tamanho. Null se nada foi medido.</summary>
        private static double[] MedirCaixa(Document famDoc)
        {
            try
            {
                // Sentinels; if no element qualifies, minX stays MaxValue and the method returns
                // null.
                double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                // Every non-type element is tried; those with no bounding box are skipped.
                foreach (Element el in new FilteredElementCollector(famDoc)
                    .WhereElementIsNotElementType().ToElements())
                {
                    try
                    {
                        BoundingBoxXYZ bb = el.get_BoundingBox(null);
                        if (bb == null) continue;
                        // Example: an element 2 ft wide is 609.6 mm and counts; one 4 ft wide is
                        // 1219.2 mm and is left out. The X and Y checks are separate, so an
                        // element is dropped if either side exceeds the limit.
                        if ((bb.Max.X - bb.Min.X) * MM_POR_PE > LIMITE_FAM_MM) continue;
                        if ((bb.Max.Y - bb.Min.Y) * MM_POR_PE > LIMITE_FAM_MM) continue;
                        // The result is the union of the qualifying boxes, converted to
                        // millimetres.
                        minX = Math.Min(minX, bb.Min.X * MM_POR_PE); minY = Math.Min(minY, bb.Min.Y * MM_POR_PE);
                        maxX = Math.Max(maxX, bb.Max.X * MM_POR_PE); maxY = Math.Max(maxY, bb.Max.Y * MM_POR_PE);
                    }
                    catch { }
                }
                return minX == double.MaxValue ? null : new[] { minX, minY, maxX, maxY };
            }
            catch { return null; }
        }

        /// <summary>Grava a mesma caixa nas duas chaves de motor.</summary>
        private static void _GuardarCaixaDosMotores(FamiliaTagCacheArquivo arq, string chave, double[] caixa)
        {
            // The same measured box is stored under both motor keys.
            if (caixa == null) return;
            arq.GuardarCaixa(chave, "05.1", caixa);
            arq.GuardarCaixa(chave, "05.4", caixa);
        }

        private static readonly object _lk = new object();
        private static readonly Dictionary<string, FamiliaTagCacheArquivo> _porAno =
            new Dictionary<string, FamiliaTagCacheArquivo>();

        private static LeituraDeFamiliaTag LerDoDocumento(Document famDoc)
        {
            LeituraDeFamiliaTag l = new LeituraDeFamiliaTag();
            // A record is added even when the definition is null, with TemDef left false.
            foreach (SharedParameterElement sp in new FilteredElementCollector(famDoc).OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>())
            {
                try
                {
                    Guid g = sp.GuidValue;
                    SharedLidoDaFamilia rec = new SharedLidoDaFamilia { Guid = g };
                    InternalDefinition def = sp.GetDefinition();
                    if (def != null)
                    {
                        rec.TemDef = true;
                        rec.Nome = def.Name;
                        // A failure reading the data type leaves SpecTypeId null but keeps the
                        // record.
                        try { ForgeTypeId sid = def.GetDataType(); rec.SpecTypeId = sid != null ? sid.TypeId : null; } catch { }
                    }
                    l.Shared.Add(rec);
                }
                catch { }
            }
            try
            {
                // Only shared parameters are kept; a parameter without a definition gets an empty
                // name rather than null.
                foreach (FamilyParameter fp in famDoc.FamilyManager.Parameters)
                {
                    try
                    {
                        if (!fp.IsShared) continue;
                        l.Parametros.Add(new ParametroLidoDaFamilia
                        {
                            Guid = fp.GUID,
                            Nome = fp.Definition != null ? fp.Definition.Name : "",
                            Shared = true,
                            Texto = fp.StorageType == StorageType.String,
                            SomenteLeitura = fp.IsReadOnly
                        });
                    }
                    catch { }
                }
            }
            catch { }
            return l;
        }
    }
}
