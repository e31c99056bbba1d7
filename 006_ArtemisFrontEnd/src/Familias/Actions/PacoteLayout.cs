/*
 * Carries the preview images of family types inside an already-open package zip, and later
 * installs them from the extracted package into the local preview disk cache without rendering. On
 * export, ExportarPrevias builds two cache keys (without and with planes) for each type of each
 * document family whose .rfa is in the zip. EscreverNoZip writes those PNGs plus
 * previas/indice.json, and ExportarPreviasNoTubo copies the newest matching tube previews from the
 * disk cache plus previas/indice_tubo.json. On import, InstalarPrevias maps each loaded .rfa's
 * package path to its family name, and _InstalarIndice reads each index with the small JSON reader
 * TentarLerJson, checks every item and writes accepted PNGs into the cache. Failures are tallied
 * per reason into a summary string and written to the diagnostic log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using Autodesk.Revit.DB;
using Artemis.Shared;

namespace Artemis.FrontEnd.Familias.Actions
{
    // O INDICE DA PREVIA DO LAYOUT no pacote: a miniatura viaja junto com as familias e,
    // na outra ponta, e instalada no cache de previas sem renderizar.
    internal static class PacoteLayout
    {
        /// <summary>
        /// Written as "formato" in both indices; the import rejects a whole index whose number
        /// differs, so raising it makes packages that carry the old number install nothing.
        /// </summary>
        internal const int FORMATO_INDICE = 1;
        internal const string PASTA_PREVIAS = "previas";
        internal const string NOME_INDICE = "indice.json";
        /// <summary>
        /// 16 × 1024 × 1024 = 16,777,216 bytes; the tube export skips larger PNGs and the import
        /// rejects them with the same cap.
        /// </summary>
        const long PNG_MAX = 16L * 1024L * 1024L;
        /// <summary>
        /// An index file above 8 MiB (8,388,608 bytes) is rejected whole, before it is read.
        /// </summary>
        const long INDICE_MAX = 8L * 1024L * 1024L;
        /// <summary>
        /// Second index, used only for tube previews; its items also carry the "extra" field that
        /// the tube key needs.
        /// </summary>
        internal const string NOME_INDICE_TUBO = "indice_tubo.json";

        // Diz se a chave e de uma familia (fica num .rfa a parte no pacote).
        internal static bool EhChaveDeFamilia(string chave)
        {
            // Null or empty is never a family key.
            if (string.IsNullOrEmpty(chave)) return false;
            // This exact key is excluded first, because it would otherwise match the "_familia"
            // suffix rule below; only this comparison trims the key.
            if (string.Equals(chave.Trim(), "conexao_cabeca_exist_3d_familia", StringComparison.OrdinalIgnoreCase))
                return false;
            // Each rule below is checked in order and the first match returns true; only the
            // exclusion above depends on that order.
            if (chave.StartsWith("selfam_", StringComparison.OrdinalIgnoreCase))
                return true;
            if (chave.EndsWith("|__familia__", StringComparison.OrdinalIgnoreCase))
                return true;
            if (chave.EndsWith("_familia", StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(chave, "fam_coluna", StringComparison.OrdinalIgnoreCase))
                return true;
            // Tags do tubo: "tag_tubo_" ... "_familia_" ...
            if (chave.StartsWith("tag_tubo_", StringComparison.OrdinalIgnoreCase)
                && chave.IndexOf("_familia_", StringComparison.OrdinalIgnoreCase) > 0)
                return true;
            // Chave do conector, que tem .rfa proprio.
            if (chave.StartsWith("seldisc_conexao_famov_", StringComparison.OrdinalIgnoreCase))
                return true;
            // Any key matching none of the rules is not a family key.
            return false;
        }

        // Inclui, no zip ja ABERTO, as previas do layout e o indice delas.
        // NAO FECHA o zip. Devolve quantas previas entraram.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ExportarPrevias(ZipArchive zip, Document doc,
            IDictionary<string, string> rfaPorFamilia, IDictionary<string, string> rfaNoZip)
        {
            // Times the whole export, including the tube step; msColeta keeps just the time spent
            // collecting keys.
            Stopwatch sw = Stopwatch.StartNew();
            List<ChavePreviaDisco> chaves = new List<ChavePreviaDisco>();
            // chaves and rfas are parallel: entry i of one belongs to entry i of the other, and
            // EscreverNoZip walks them by index.
            List<string> rfas = new List<string>(); // um POR chave: a MESMA familia sai numa chave por tipo/planos

            // Stays null if FamiliasNoPacote throws; ExportarPreviasNoTubo then returns 0 because
            // of its null check.
            Dictionary<string, string> rfaDe = null;
            int tipos = 0, familias = 0;
            long msColeta = 0;
            string erroColeta = null;
            // O ano do Revit de origem (doc) vai no indice do tubo.
            string anoOrigem = "";
            // A failure while collecting is caught and recorded, so the keys gathered up to that
            // point are still written below.
            try
            {
                // Familias do leque que entraram no zip, por NOME (case-insensitive), com o caminho no zip.
                rfaDe = PacoteLayout.FamiliasNoPacote(rfaPorFamilia, rfaNoZip);
                try
                {
                    // A failed or null version read leaves an empty year, which makes the tube
                    // export return 0.
                    if (doc != null) anoOrigem = doc.Application.VersionNumber ?? "";
                }
                catch { anoOrigem = ""; }
                // Nothing is collected when the zip or document is null or no family of the set
                // reached the zip.
                if (zip != null && doc != null && rfaDe.Count > 0)
                {
                    // Cada familia do documento que esta no pacote, e seus tipos.
                    foreach (Family familia in new FilteredElementCollector(doc).OfClass(typeof(Family)))
                    {
                        if (familia == null) continue;
                        string rfa;
                        // Lookup is case-insensitive by family name; families whose .rfa is not in
                        // the zip are skipped and not counted.
                        if (!rfaDe.TryGetValue(familia.Name, out rfa)) continue;
                        familias++;
                        foreach (ElementId sid in familia.GetFamilySymbolIds())
                        {
                            FamilySymbol s = doc.GetElement(sid) as FamilySymbol;
                            if (s == null) continue;
                            tipos++;
                            ChavePreviaDisco seca = null;
                            // A throwing or null key skips the type; the type still counts in
                            // tipos.
                            try { seca = CachePreviaDisco.DoRevit(doc, s, false); }
                            catch { /* tipo sem chave */ }
                            if (seca == null) continue;

                            // Sem planos e com planos: duas chaves pra mesma familia.
                            foreach (ChavePreviaDisco c in new ChavePreviaDisco[] { seca, CachePreviaDisco.ComPlanos(seca, true) })
                            {
                                if (c == null) continue;
                                // Each non-null key is added with the same .rfa path, so a family
                                // with 3 types can yield up to 6 entries.
                                chaves.Add(c);
                                rfas.Add(rfa);
                            }
                        }
                    }
                }
                msColeta = sw.ElapsedMilliseconds;
            }
            catch (Exception ex)
            {
                erroColeta = ex.GetType().Name + ": " + ex.Message;
            }
            string resumo;
            // Runs even when collection failed, using whatever was gathered; an empty list returns
            // 0 with "nada a levar".
            int n = PacoteLayout.EscreverNoZip(zip, chaves, rfas, out resumo);
            // As previas do TUBO viajam no mesmo pacote.
            string resumoTubo;
            // Needs no Revit document: it reads only the disk cache, the families in the zip and
            // the origin year.
            int nTubo = ExportarPreviasNoTubo(zip, rfaDe, anoOrigem, out resumoTubo);
            _Diario("exportar: " + n + " previa(s) no pacote em " + sw.ElapsedMilliseconds + " ms (" +
                familias + " familia(s) com o .rfa no pacote, " + tipos + " tipo(s), chaves em " + msColeta +
                " ms; " + resumo + ") + " + nTubo + " previa(s) no tubo (" + resumoTubo + ")" +
                (erroColeta != null ? " - a coleta FALHOU: " + erroColeta : ""));
            // The total counts previews from both indices.
            return n + nTubo;
        }

        // As previas do TUBO das familias do pacote, tiradas do cache local em disco
        // (nada chama o Revit). Grava os PNG e o indice_tubo.json no zip.
        internal static int ExportarPreviasNoTubo(ZipArchive zip, IDictionary<string, string> familiasNoZip,
            string revit, out string resumo)
        {
            resumo = "nada a levar";
            // An empty year yields nothing, since every cached item must match the year exactly.
            if (zip == null || familiasNoZip == null || familiasNoZip.Count == 0 || string.IsNullOrEmpty(revit)) return 0;
            int n = 0; long bytes = 0;
            List<string> itens = new List<string>();
            try
            {
                // Candidates come only from the preview cache folder on disk.
                string cache = CachePreviaDisco.Pasta();
                if (!Directory.Exists(cache)) { resumo = "sem a pasta das previas"; return 0; }
                // Only cached entries whose "extra" begins with this prefix are exported.
                const string PREFIXO = "tubo|t6|";
                foreach (KeyValuePair<string, string> fr in familiasNoZip)
                {
                    string nome = fr.Key;
                    if (string.IsNullOrEmpty(nome) || string.IsNullOrEmpty(fr.Value)) continue;
                    // The cached "rfa" field must equal the current seal or, when it is non-empty,
                    // the legacy seal.
                    string sig = CachePreviaDisco.SeloRfa(nome);
                    string sigLegado = CachePreviaDisco.SeloRfaLegado(nome);
                    // Agrupa por tipo, inicio do extra e camadas/pronta: pra cada grupo fica a mais nova.
                    Dictionary<string, string> achados = new Dictionary<string, string>(StringComparer.Ordinal);
                    // Holds the metadata of the file currently kept per group; it is always
                    // updated together with achados.
                    Dictionary<string, Dictionary<string, string>> metaPorGrupo =
                        new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
                    string prefFam = CachePreviaDisco.PrefixoDaFamilia(CachePreviaDisco.NormalizarFamilia(nome));
                    // The file-name prefix only narrows the search; the JSON content is checked
                    // field by field below.
                    foreach (FileInfo f in new DirectoryInfo(cache).GetFiles(prefFam + "*.json"))
                    {
                        Dictionary<string, string> d = null;
                        // Unreadable or unparsable metadata files are skipped.
                        try { d = CachePreviaDisco.LerJsonPlano(File.ReadAllText(f.FullName, new UTF8Encoding(false))); }
                        catch { continue; }
                        string v0;
                        // familia, receita and revit must match exactly (ordinal): the family
                        // name, recipe "r2" and the origin year.
                        if (d == null || !d.TryGetValue("familia", out v0) || !string.Equals(v0, nome, StringComparison.Ordinal)) continue;
                        if (!d.TryGetValue("receita", out v0) || !string.Equals(v0, "r2", StringComparison.Ordinal)) continue;
                        if (!d.TryGetValue("revit", out v0) || !string.Equals(v0, revit, StringComparison.Ordinal)) continue;
                        string xs;
                        if (!d.TryGetValue("extra", out xs) || xs == null || !xs.StartsWith(PREFIXO, StringComparison.Ordinal)) continue;
                        string rx;
                        if (!d.TryGetValue("rfa", out rx)) continue;
                        if (!string.Equals(rx, sig, StringComparison.Ordinal)
                            && !(sigLegado.Length > 0 && string.Equals(rx, sigLegado, StringComparison.Ordinal))) continue;
                        string tipo;
                        if (!d.TryGetValue("tipo", out tipo) || tipo == null) continue;
                        // Previa de camadas so entra se for do formato atual.
                        bool camadas = PreviaTagNoTuboAction.EhExtraCamadas(xs);
                        // Layer previews are exported only in the current layer format; ready
                        // previews are not filtered here.
                        if (camadas && !PreviaTagNoTuboAction.EhExtraCamadasAtual(xs)) continue;
                        // The image is the PNG with the same base name beside the JSON; without it
                        // the entry is skipped.
                        string jx = Path.ChangeExtension(f.FullName, ".png");
                        if (!File.Exists(jx)) continue;
                        // Chave do grupo: os campos do extra ate o segundo '|' depois do prefixo.
                        int iOffX = xs.IndexOf('|', PREFIXO.Length);
                        // Example: extra "tubo|t6|a|b|c" finds '|' at 9 and then at 11, so the
                        // prefix is "tubo|t6|a|b|"; with fewer separators the whole extra is used.
                        int jOffX = iOffX < 0 ? -1 : xs.IndexOf('|', iOffX + 1);
                        string pfxX = jOffX < 0 ? xs : xs.Substring(0, jOffX + 1);
                        // Parts are joined with the U+001F unit separator; layer previews share
                        // one group, while ready previews are also split by their offset.
                        string chaveX = tipo + "\u001F" + pfxX + "\u001F" + (camadas ? "camadas" : "pronta" + PreviaTagNoTuboAction.OffsetDoExtraTubo(xs));
                        string jaeMeta;
                        d.TryGetValue("criado", out jaeMeta);
                        Dictionary<string, string> velhoMeta;
                        string jaeNoDisco = null;
                        if (metaPorGrupo.TryGetValue(chaveX, out velhoMeta)) velhoMeta.TryGetValue("criado", out jaeNoDisco);
                        // Desempate DETERMINISTICO: fica a mais nova em ORDEM ORDINAL do "criado"
                        // (sem isto o PNG dependeria da ordem de GetFiles).
                        if (velhoMeta != null && String.CompareOrdinal(jaeMeta ?? "", jaeNoDisco ?? "") <= 0) continue;
                        achados[chaveX] = jx;
                        metaPorGrupo[chaveX] = d;
                    }
                    // Second pass: one PNG per group, written only after all cache files have been
                    // compared.
                    foreach (KeyValuePair<string, string> ch in achados)
                    {
                        // PNG so o que a leitura aceita (mesmo teto da instalacao).
                        byte[] t;
                        try { t = File.ReadAllBytes(ch.Value); }
                        catch { continue; }
                        // Unreadable files, non-PNG data or files over PNG_MAX are dropped before
                        // anything enters the zip.
                        if (!CachePreviaDisco.EhPng(t) || t.Length > PNG_MAX) continue;
                        // The entry name reuses the cache file name under previas/.
                        string pasta = "previas/" + Path.GetFileName(ch.Value);
                        try
                        {
                            // PNG data is already compressed, so it is stored without deflate.
                            using (Stream png = zip.CreateEntry(pasta, CompressionLevel.NoCompression).Open()) png.Write(t, 0, t.Length);
                        }
                        catch { continue; }
                        // Item fields are copied from the kept cache metadata, with missing ones
                        // written as "", then the .rfa path in the zip and the PNG entry; "png"
                        // goes last so no trailing comma is written.
                        Dictionary<string, string> m = metaPorGrupo[ch.Key];
                        StringBuilder sb = new StringBuilder();
                        sb.Append('{');
                        foreach (string campo in new string[] { "familia", "tipo", "planos", "fpTipo", "receita", "revit", "extra" })
                        {
                            string vx;
                            m.TryGetValue(campo, out vx);
                            _Par(sb, campo, vx ?? "", false);
                        }
                        _Par(sb, "rfa", fr.Value, false);
                        _Par(sb, "png", pasta, true);
                        sb.Append('}');
                        itens.Add(sb.ToString());
                        n++; bytes += t.Length;
                    }
                }
                // The tube index is written only when at least one PNG went in.
                if (n > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    // Same layout as indice.json: a "formato" number and an "itens" array, one
                    // item per line.
                    sb.Append("{\r\n  \"formato\": ").Append(PacoteLayout.FORMATO_INDICE.ToString(CultureInfo.InvariantCulture)).Append(",\r\n  \"itens\": [\r\n");
                    for (int i = 0; i < itens.Count; i++)
                        sb.Append("    ").Append(itens[i]).Append(i < itens.Count - 1 ? ",\r\n" : "\r\n");
                    sb.Append("  ]\r\n}\r\n");
                    using (Stream ix = zip.CreateEntry("previas/" + PacoteLayout.NOME_INDICE_TUBO, CompressionLevel.Optimal).Open())
                    {
                        byte[] b = new UTF8Encoding(false).GetBytes(sb.ToString());
                        ix.Write(b, 0, b.Length);
                    }
                }
                // Kilobytes are rounded to nearest: 1,536 bytes gives 2 KB, 1,535 gives 1 KB.
                resumo = n + " previa(s) no tubo, " + ((bytes + 512) / 1024) + " KB";
            }
            catch (Exception ex)
            {
                // Entries written before the failure stay in the zip; the count returned includes
                // them.
                resumo = n + " previa(s) no tubo e depois FALHOU (" + ex.GetType().Name + ": " + ex.Message + ")";
            }
            return n;
        }


        // As familias do leque que ENTRARAM no zip, por NOME (case-insensitive), com o
        // caminho do .rfa dentro do zip.
        internal static Dictionary<string, string> FamiliasNoPacote(IDictionary<string, string> rfaPorFamilia, IDictionary<string, string> rfaNoZip)
        {
            // Keys are case-insensitive, so two names differing only in case collapse, and the
            // last one wins.
            Dictionary<string, string> rfaDe = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Null inputs yield an empty map, which turns off both the layout and the tube export.
            if (rfaPorFamilia == null || rfaNoZip == null) return rfaDe;
            foreach (KeyValuePair<string, string> par in rfaPorFamilia)
            {
                if (par.Key == null || par.Value == null) continue;
                string noZip;
                // The family's source .rfa path must have a non-empty path inside the zip, or the
                // family is left out.
                if (!rfaNoZip.TryGetValue(par.Value, out noZip) || string.IsNullOrEmpty(noZip)) continue;
                rfaDe[par.Key] = noZip;
            }
            return rfaDe;
        }

        // Escreve as previas e o indice no zip ja ABERTO. Devolve quantas entraram; resumo diz
        // quantas ficaram de fora e por que.
        internal static int EscreverNoZip(ZipArchive zip, IList<ChavePreviaDisco> chaves, IList<string> rfasNoZip, out string resumo)
        {
            resumo = "nada a levar";
            // Null arguments or no keys give 0 with the default summary.
            if (zip == null || chaves == null || rfasNoZip == null || chaves.Count == 0) return 0;
            int n = 0; long bytes = 0;
            // Deduplicates keys by image file name, case-insensitive; its final count is the "de
            // N" in the summary.
            HashSet<string> jas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Sorted by reason so the summary lists reasons in a stable order.
            SortedDictionary<string, int> pulos = new SortedDictionary<string, int>(StringComparer.Ordinal);
            List<string> itens = new List<string>();
            try
            {
                // Walks only up to the shorter of the two parallel lists.
                for (int i = 0; i < chaves.Count && i < rfasNoZip.Count; i++)
                {
                    ChavePreviaDisco c = chaves[i];
                    if (c == null || string.IsNullOrEmpty(c.Arquivo) || string.IsNullOrEmpty(rfasNoZip[i])) continue;
                    // The duplicate check runs before the PNG is read, so a shared image is read
                    // and written once.
                    if (!jas.Add(c.Arquivo)) continue; // a mesma imagem pode estar em duas chaves
                    string motivo;
                    // Returns the bytes, or null with a reason that is tallied under that reason.
                    byte[] png = CachePreviaDisco.PngDaChave(c, out motivo);
                    if (png == null) { _Conta(pulos, motivo); continue; }
                    string pasta = "previas/" + c.Arquivo + ".png";
                    try
                    {
                        using (Stream s = zip.CreateEntry(pasta, CompressionLevel.NoCompression).Open()) s.Write(png, 0, png.Length);
                    }
                    catch (Exception ex) { _Conta(pulos, "zip " + ex.GetType().Name); continue; }
                    // The index item is added only after its PNG entry was written.
                    itens.Add(_ItemJson(c, rfasNoZip[i], pasta));
                    n++; bytes += png.Length;
                }
                // Sem previa nenhuma nao ha indice.
                if (n > 0)
                {
                    // Without any PNG no indice.json is written, and the import then reports that
                    // the package has no previews.
                    StringBuilder sb = new StringBuilder();
                    sb.Append("{\r\n  \"formato\": ").Append(PacoteLayout.FORMATO_INDICE.ToString(CultureInfo.InvariantCulture)).Append(",\r\n  \"itens\": [\r\n");
                    for (int i = 0; i < itens.Count; i++)
                        sb.Append("    ").Append(itens[i]).Append(i < itens.Count - 1 ? ",\r\n" : "\r\n");
                    sb.Append("  ]\r\n}\r\n");
                    using (Stream s = zip.CreateEntry("previas/" + PacoteLayout.NOME_INDICE, CompressionLevel.Optimal).Open())
                    {
                        byte[] b = new UTF8Encoding(false).GetBytes(sb.ToString());
                        s.Write(b, 0, b.Length);
                    }
                }
                // Example: 3 written of 4 distinct keys, 2,048 bytes, one missing gives "3 de 4
                // chave(s) com previa no disco, 2 KB; 1 sem previa: <motivo>".
                resumo = n + " de " + jas.Count + " chave(s) com previa no disco, " + ((bytes + 512) / 1024) + " KB" + _Faltas(pulos, " sem previa");
            }
            catch (Exception ex)
            {
                resumo = n + " previa(s); o indice FALHOU (" + ex.GetType().Name + ": " + ex.Message + ") - sem indice o Importar nao instala nenhuma";
            }
            return n;
        }

        /// <summary>
        /// Field names and order match what _InstalarIndice reads; planos is "1" or "0", and "png"
        /// is last so no trailing comma is written.
        /// </summary>
        static string _ItemJson(ChavePreviaDisco c, string rfa, string png)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('{');
            _Par(sb, "familia", c.Familia, false);
            _Par(sb, "tipo", c.Tipo, false);
            _Par(sb, "planos", c.Planos ? "1" : "0", false);
            _Par(sb, "fpTipo", c.FpTipo, false);
            _Par(sb, "receita", c.Receita, false);
            _Par(sb, "revit", c.Revit, false);
            _Par(sb, "rfa", rfa, false);
            _Par(sb, "png", png, true);
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Writes "k": "v" through the cache's string writer, with null written as ""; ultimo drops
        /// the trailing ", ".
        /// </summary>
        static void _Par(StringBuilder sb, string k, string v, bool ultimo)
        {
            CachePreviaDisco._Str(sb, k); sb.Append(": "); CachePreviaDisco._Str(sb, v ?? "");
            if (!ultimo) sb.Append(", ");
        }

        // Instala as previas do pacote nas familias CARREGADAS AGORA (sem abrir nenhum .rfa).
        // pastaPacote: a pasta ja extraida. resumo diz quantas entraram e por que as outras nao.
        internal static int InstalarPrevias(string pastaPacote, IList<PacoteLayout.RfaCarregado> carregados, string anoDestino, out string resumo)
        {
            // The finally block logs the elapsed time and summary on every path, including early
            // returns and failures.
            Stopwatch sw = Stopwatch.StartNew();
            resumo = null;
            int n = 0, total = 0; long bytes = 0;
            SortedDictionary<string, int> pulos = new SortedDictionary<string, int>(StringComparer.Ordinal);
            try
            {
                // An empty package folder leaves both index paths null, which leads to the early
                // return below.
                string raiz = string.IsNullOrEmpty(pastaPacote) ? null : Path.Combine(pastaPacote, PASTA_PREVIAS);
                string indice = raiz == null ? null : Path.Combine(raiz, PacoteLayout.NOME_INDICE);
                string indiceTubo = raiz == null ? null : Path.Combine(raiz, NOME_INDICE_TUBO);
                bool temLayout = indice != null && File.Exists(indice);
                bool temTubo = indiceTubo != null && File.Exists(indiceTubo);
                if (!temLayout && !temTubo) { resumo = "o pacote nao tem previas/indice.json (de antes da etapa 5, ou exportado sem previa)"; return 0; }
                // Familia por caminho relativo do .rfa no pacote.
                Dictionary<string, string> familiaPorRfa = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Maps the normalised package-relative .rfa path to the loaded family name; skips
                // incomplete entries, and a repeated path keeps the last name.
                if (carregados != null)
                    foreach (PacoteLayout.RfaCarregado c in carregados)
                        if (c != null && !string.IsNullOrEmpty(c.NoPacote) && !string.IsNullOrEmpty(c.Familia))
                            familiaPorRfa[_Rel(c.NoPacote)] = c.Familia;
                // The root always ends with exactly one separator, so the prefix test in
                // _InstalarIndice cannot accept a sibling such as "previasX".
                string raizPrevias = Path.GetFullPath(raiz).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;

                string fLayout = null;
                // Both indices add to the same counters and reason tallies; a non-null result
                // means that whole index was rejected.
                if (temLayout) fLayout = _InstalarIndice(indice, false, pastaPacote, raizPrevias, familiaPorRfa, anoDestino, pulos, ref n, ref total, ref bytes);
                string fTubo = null;
                if (temTubo) fTubo = _InstalarIndice(indiceTubo, true, pastaPacote, raizPrevias, familiaPorRfa, anoDestino, pulos, ref n, ref total, ref bytes);
                // With only a layout index and that index rejected, the summary is just its
                // reason.
                if (!temTubo && fLayout != null) { resumo = fLayout; return n; }

                // Otherwise the summary combines counts, tallied reasons and, when a tube index
                // exists, the status of each index.
                resumo = n + " de " + total + " item(ns) do indice, " + ((bytes + 512) / 1024) + " KB"
                    + _Faltas(pulos, " nao instalado(s)")
                    + (temTubo ? " [no tubo: " + (fTubo ?? "ok") + (temLayout && fLayout != null ? "; indice.json: " + fLayout : "") + "]" : "");
                return n;
            }
            catch (Exception ex) { resumo = n + " instalada(s) e depois FALHOU: " + ex.GetType().Name + ": " + ex.Message; return n; }
            finally
            {
                _Diario("importar: previas do pacote - " + n + " instalada(s) em " + sw.ElapsedMilliseconds + " ms (" + resumo + ")");
            }
        }

        // Instala um indice (o do layout ou o do tubo). Devolve o motivo quando o indice
        // inteiro nao serve; null quando foi lido, com a conta somada nos parametros.
        static string _InstalarIndice(string indice, bool comExtra, string pastaPacote, string raizPrevias,
            Dictionary<string, string> familiaPorRfa, string anoDestino, SortedDictionary<string, int> pulos,
            ref int n, ref int total, ref long bytes)
        {
            // Checks the size before reading, so an oversized file is never loaded.
            if (new FileInfo(indice).Length > INDICE_MAX) return "indice grande demais - nenhuma instalada";
            object lido;
            string json;
            // The decoder is set to throw on invalid UTF-8, which turns bad bytes into "indice
            // ilegivel".
            try { json = File.ReadAllText(indice, new UTF8Encoding(false, true)); }
            catch (Exception einv) { return "indice ilegivel (" + einv.GetType().Name + ") - nenhuma instalada"; }
            // The root must be a JSON object; any other value is rejected.
            Dictionary<string, object> raiz = PacoteLayout.TentarLerJson(json, out lido) ? lido as Dictionary<string, object> : null;
            if (raiz == null) return "indice ilegivel - nenhuma instalada";
            object f; raiz.TryGetValue("formato", out f);
            // A JSON 1 arrives as 1.0 and _Numero turns it into 1; a missing, fractional or
            // non-numeric value becomes int.MinValue and never matches.
            if (_Numero(f) != PacoteLayout.FORMATO_INDICE) return "indice de formato " + (f ?? "(nenhum)") + ", este plugin le o " + PacoteLayout.FORMATO_INDICE.ToString(CultureInfo.InvariantCulture) + " - nenhuma instalada";
            object lista; raiz.TryGetValue("itens", out lista);
            List<object> itens = lista as List<object>;
            if (itens == null) return "indice sem a lista de itens - nenhuma instalada";
            // Only items with recipe "r2" are installed.
            string receita = "r2";
            foreach (object o in itens)
            {
                // Every item counts in total, including skipped ones, so the summary reads "n de
                // total".
                total++;
                Dictionary<string, object> item = o as Dictionary<string, object>;
                if (item == null) { _Conta(pulos, "item ilegivel"); continue; }
                string fam = _Texto(item, "familia");
                string tipo = _Texto(item, "tipo");
                string planos = _Texto(item, "planos");
                string fpTipo = _Texto(item, "fpTipo");
                string rec = _Texto(item, "receita");
                string rev = _Texto(item, "revit");
                string rfa = _Texto(item, "rfa");
                string png = _Texto(item, "png");
                // The extra is read only for the tube index; layout items build a key without it.
                string extra = comExtra ? _Texto(item, "extra") : null;
                // O item do tubo precisa do extra: sem ele a chave nao se monta.
                if (comExtra && (string.IsNullOrEmpty(extra) || !extra.StartsWith("tubo|", StringComparison.Ordinal)))
                { _Conta(pulos, "item no tubo sem o extra"); continue; }
                string fam2;
                // The item's .rfa path, normalised the same way, must belong to a family loaded
                // now.
                if (string.IsNullOrEmpty(rfa) || !familiaPorRfa.TryGetValue(_Rel(rfa), out fam2)) { _Conta(pulos, "o .rfa nao carregou"); continue; }
                // Accepted when the loaded name equals the item's family or its file-name form
                // from NomeDeArquivo.
                if (!string.Equals(fam2, fam, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(fam2, PacoteLayout.NomeDeArquivo(fam), StringComparison.OrdinalIgnoreCase))
                { _Conta(pulos, "o .rfa e de outra familia"); continue; }
                // planos must be exactly "0" or "1".
                if (tipo == null || fpTipo == null || (planos != "0" && planos != "1")) { _Conta(pulos, "item incompleto"); continue; }
                if (!string.Equals(rec, receita, StringComparison.Ordinal)) { _Conta(pulos, "receita " + (rec ?? "?") + " (a daqui e " + receita + ")"); continue; }
                // The item's year must equal the destination year; a null destination year
                // compares as "".
                if (!string.Equals(rev, anoDestino ?? "", StringComparison.Ordinal)) { _Conta(pulos, "de outro ano do Revit (" + (rev ?? "?") + ")"); continue; }
                // O PNG so de dentro da pasta de previas do proprio pacote.
                string origem = null;
                // Resolves the path against the package and keeps it only if the full path stays
                // under the previews folder; "previas/../x.png" resolves outside and is rejected.
                if (!string.IsNullOrEmpty(png) && png.StartsWith("previas/", StringComparison.OrdinalIgnoreCase))
                {
                    string png2 = Path.GetFullPath(Path.Combine(pastaPacote, png.Replace('/', Path.DirectorySeparatorChar)));
                    if (png2.StartsWith(raizPrevias, StringComparison.OrdinalIgnoreCase)) origem = png2;
                }
                if (origem == null) { _Conta(pulos, "PNG fora de previas/"); continue; }
                FileInfo fp = new FileInfo(origem);
                if (!fp.Exists) { _Conta(pulos, "PNG ausente no pacote"); continue; }
                if (fp.Length > PNG_MAX) { _Conta(pulos, "PNG grande demais"); continue; }
                // Read only after the existence and size checks.
                byte[] bytesPng = File.ReadAllBytes(origem);
                if (!CachePreviaDisco.EhPng(bytesPng)) { _Conta(pulos, "PNG invalido"); continue; }
                // The key uses the loaded family name fam2, not the name written in the item.
                ChavePreviaDisco c = comExtra ? CachePreviaDisco.MontarComExtra(fam2, tipo, planos == "1", fpTipo, rev, extra) : CachePreviaDisco.Montar(fam2, tipo, planos == "1", fpTipo, rev);
                string motivo;
                // Only a successful write counts and adds bytes; a null key or a failed write is
                // tallied as "gravacao nao feita".
                if (c != null && CachePreviaDisco.Gravar(c, bytesPng, out motivo)) { n++; bytes += bytesPng.Length; }
                else _Conta(pulos, "gravacao nao feita");
            }
            // Null tells the caller the index was read; per-item results are already in the ref
            // counters and tallies.
            return null;
        }

        internal static string NomeDeArquivo(string familia)
        {
            // Same file-name form used when copying stored .rfa files and when matching names on
            // import.
            return PreparoFamiliasRegra.NomeDeArquivo(familia);
        }

        // Familias do leque que NAO entraram no pacote mas estao guardadas: copia o .rfa
        // guardado pra pasta do pacote e conta. Devolve as que nao tem .rfa em lugar nenhum.
        internal static List<string> CompletarComGuardadas(IEnumerable<string> nomes, IDictionary<string, string> rfaPorFamilia,
            List<string> gerados, string pastaPacoteFamilias, Func<string, string> acharGuardada, out int completadas)
        {
            // Returns the names that still have no .rfa; skipped names are not returned.
            completadas = 0;
            List<string> ainda = new List<string>();
            if (nomes == null) return ainda;
            foreach (string nDeNome in nomes)
            {
                // Names are trimmed; blank or null names are ignored.
                string n = (nDeNome ?? "").Trim();
                if (n.Length == 0) continue;
                // Familia de FABRICA do Revit nao e guardada.
                if (PreparoFamiliasRegra.EhFamiliaDeFabrica(n)) continue;
                // Names already mapped in rfaPorFamilia are skipped, not returned.
                if (rfaPorFamilia != null && rfaPorFamilia.ContainsKey(n)) continue; // ja levou
                string guardada;
                // A throwing or missing lookup counts as not found.
                try { guardada = acharGuardada != null ? acharGuardada(n) : null; } catch { guardada = null; }
                // A lookup result that is null or points to a missing file puts the name in the
                // returned list.
                if (guardada == null || !File.Exists(guardada)) { ainda.Add(n); continue; }
                try
                {
                    // The copy is named from NomeDeArquivo and overwrites any file of that name; a
                    // failed copy returns the name in the list.
                    Directory.CreateDirectory(pastaPacoteFamilias);
                    string dest = Path.Combine(pastaPacoteFamilias, NomeDeArquivo(n) + ".rfa");
                    File.Copy(guardada, dest, true);
                    // gerados gains the path without duplicates, and rfaPorFamilia now maps the
                    // name to the copied file.
                    if (gerados != null && !gerados.Contains(dest)) gerados.Add(dest);
                    if (rfaPorFamilia != null) rfaPorFamilia[n] = dest;
                    completadas++;
                }
                catch { ainda.Add(n); }
            }
            return ainda;
        }

        /// <summary>
        /// NoPacote is the .rfa path inside the package and Familia the name it loaded as;
        /// InstalarPrevias keys on the normalised path.
        /// </summary>
        internal sealed class RfaCarregado { internal string NoPacote; internal string Familia; }

        // Caminho de pacote sem a barra inicial e com barras "/".
        static string _Rel(string s)
        {
            // Example: " .\\familias\\a.rfa" becomes "./familias/a.rfa" and then "familias/a.rfa";
            // both sides of the import map use this form.
            s = (s ?? "").Trim().Replace('\\', '/');
            while (s.StartsWith("./", StringComparison.Ordinal)) s = s.Substring(2);
            return s.TrimStart('/');
        }

        static string _Texto(Dictionary<string, object> d, string k)
        {
            object v;
            // A missing key or a non-string value such as a number or bool reads as null.
            return d.TryGetValue(k, out v) ? v as string : null;
        }

        static int _Numero(object v)
        {
            // JSON numbers arrive as double; 1.5 or a value outside int range gives int.MinValue.
            if (v is double)
            {
                double x = (double)v;
                return (x != Math.Floor(x) || x < int.MinValue || x > int.MaxValue) ? int.MinValue : (int)x;
            }
            // Strings are parsed as integers too, so "1" gives 1; anything else gives
            // int.MinValue.
            string s = v as string;
            int i;
            return s != null && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? i : int.MinValue;
        }

        static void _Conta(SortedDictionary<string, int> d, string motivo)
        {
            // A null reason is tallied under "?".
            motivo = motivo ?? "?";
            int q; d.TryGetValue(motivo, out q);
            d[motivo] = q + 1;
        }

        static string _Faltas(SortedDictionary<string, int> d, string rotulo)
        {
            // Example: {"a": 2, "b": 1} with " sem previa" gives "; 3 sem previa: 2 a, 1 b"; no
            // reasons gives "".
            if (d.Count == 0) return "";
            StringBuilder sb = new StringBuilder();
            int t = 0;
            foreach (KeyValuePair<string, int> par in d) { t += par.Value; sb.Append(sb.Length == 0 ? "" : ", ").Append(par.Value).Append(' ').Append(par.Key); }
            return "; " + t + rotulo + ": " + sb;
        }

        // LEITOR DE JSON simples. PROFUNDIDADE maxima 32. Invalido = false.
        internal static bool TentarLerJson(string s, out object valor)
        {
            // Objects become ordinal Dictionary<string, object>, arrays List<object>, strings
            // string, numbers double, true and false bool, and null null.
            valor = null;
            try
            {
                if (s == null) return false;
                int i = 0;
                if (!_Valor(s, ref i, 0, out valor)) { valor = null; return false; }
                _Esp(s, ref i);
                // After the value and trailing whitespace the whole string must be consumed, so
                // "{} x" is invalid.
                if (i != s.Length) { valor = null; return false; }
                return true;
            }
            catch { valor = null; return false; }
        }

        static bool _Valor(string s, ref int i, int prof, out object v)
        {
            v = null;
            // The root is depth 0; a value nested deeper than 32 makes the whole parse fail.
            if (prof > 32) return false;
            _Esp(s, ref i);
            if (i >= s.Length) return false;
            char c = s[i];
            if (c == '{')
            {
                Dictionary<string, object> dict = new Dictionary<string, object>(StringComparer.Ordinal);
                i++;
                _Esp(s, ref i);
                // An empty object returns at once.
                if (i < s.Length && s[i] == '}') { i++; v = dict; return true; }
                while (true)
                {
                    _Esp(s, ref i);
                    // Keys are read by the cache's string reader; null means a malformed key and
                    // fails the parse.
                    string k = CachePreviaDisco._LerString(s, ref i);
                    if (k == null) return false;
                    _Esp(s, ref i);
                    if (i >= s.Length || s[i] != ':') return false;
                    i++;
                    object val;
                    if (!_Valor(s, ref i, prof + 1, out val)) return false;
                    // A repeated key keeps its last value.
                    dict[k] = val;
                    _Esp(s, ref i);
                    if (i >= s.Length) return false;
                    if (s[i] == ',') { i++; continue; }
                    if (s[i] == '}') { i++; v = dict; return true; }
                    return false;
                }
            }
            if (c == '[')
            {
                List<object> lista = new List<object>();
                i++;
                _Esp(s, ref i);
                // An empty array returns at once.
                if (i < s.Length && s[i] == ']') { i++; v = lista; return true; }
                while (true)
                {
                    object val;
                    if (!_Valor(s, ref i, prof + 1, out val)) return false;
                    lista.Add(val);
                    _Esp(s, ref i);
                    if (i >= s.Length) return false;
                    if (s[i] == ',') { i++; continue; }
                    if (s[i] == ']') { i++; v = lista; return true; }
                    return false;
                }
            }
            if (c == '"')
            {
                string str = CachePreviaDisco._LerString(s, ref i);
                if (str == null) return false;
                v = str;
                return true;
            }
            // The words are matched as plain prefixes; a following character such as in "trueX" is
            // left for the caller to reject.
            if (_Palavra(s, ref i, "true")) { v = true; return true; }
            if (_Palavra(s, ref i, "false")) { v = false; return true; }
            if (_Palavra(s, ref i, "null")) { v = null; return true; }
            // numero
            int st = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            // The scan above takes any run of sign, digit, dot and exponent characters, and the
            // parse below decides: "1e3" gives 1000.0, "--1" fails.
            if (i == st) return false;
            double d;
            if (!double.TryParse(s.Substring(st, i - st), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return false;
            v = d;
            return true;
        }

        static bool _Palavra(string s, ref int i, string p)
        {
            // Fails when fewer characters remain than the word's length or they differ ordinally;
            // on a match the position moves past the word.
            if (s.Length - i < p.Length || string.CompareOrdinal(s, i, p, 0, p.Length) != 0) return false;
            i += p.Length;
            return true;
        }

        /// <summary>
        /// Skips spaces, tabs, CR, LF and also U+FEFF, so a byte-order mark is accepted between any
        /// tokens.
        /// </summary>
        static void _Esp(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n' || s[i] == '\uFEFF')) i++;
        }

        /// <summary>
        /// Logging failures are swallowed so they never affect the export or import.
        /// </summary>
        static void _Diario(string msg) { try { DiagAba.Linha("   pacote: " + msg); } catch { } }
    }
}
