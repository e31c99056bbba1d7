/*
 * Packs the Artemis and RaltaTix configuration folders under ApplicationData into a single zip,
 * together with every library root listed by BibliotecaConfig, and unpacks such a zip back. Criar
 * stores each folder under a fixed entry prefix ("config/Artemis", "config/RaltaTix",
 * "bibliotecas/<index>"). It writes manifest.json last, holding the root list in the same order,
 * so the index in an entry path points into that list. Restaurar requires the manifest, maps each
 * entry back by its prefix and checks that every target stays inside its base folder. Library
 * roots that cannot be recreated go to a fallback under My Documents and then become the active
 * library. Both public methods report failure by returning the exception message instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;

namespace ProdutividadeArtemis.Biblioteca
{
    /// <summary>
    /// Backup/restore das configs e bibliotecas do Artemis.
    /// O .zip leva config/Artemis, config/RaltaTix e as bibliotecas locais.
    /// Na restauração, raízes de biblioteca que não podem ser criadas no
    /// PC novo são recriadas em "Meus Documentos\RaltaTix Bibliotecas Restauradas".
    /// </summary>
    public static class BackupArtemis
    {
        /// <summary>
        /// Resolved on every access rather than cached; both config folders below are built from
        /// it.
        /// </summary>
        static string _AppData =>
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        static string _DirArtemis  => Path.Combine(_AppData, "Artemis");
        static string _DirRaltaTix => Path.Combine(_AppData, "RaltaTix");

        /// <summary>Gera o .zip com as configs e pastas das bibliotecas locais.
        /// progresso(nomeArquivo) é chamado por arquivo processado.
        /// Retorna null em sucesso ou a mensagem de erro.</summary>
        public static string Criar(string zipDestino, Action<string> progresso = null)
        {
            try
            {
                // ZipFile.Open in Create mode throws if the file already exists, so an old backup
                // at the same path is removed first.
                if (File.Exists(zipDestino)) File.Delete(zipDestino);
                // A null root list counts as no libraries, and the manifest then records an empty
                // list.
                var raizes = BibliotecaConfig.LerRaizes() ?? new List<string>();
                using (var zip = ZipFile.Open(zipDestino, ZipArchiveMode.Create))
                {
                    _AddPasta(zip, _DirArtemis,  "config/Artemis",  progresso, zipDestino);
                    _AddPasta(zip, _DirRaltaTix, "config/RaltaTix", progresso, zipDestino);
                    // The loop index becomes the entry folder name, e.g. the third root goes to
                    // "bibliotecas/2/...". Restaurar later uses that number to look the root up in
                    // the manifest.
                    for (int i = 0; i < raizes.Count; i++)
                        _AddPasta(zip, raizes[i], "bibliotecas/" + i, progresso, zipDestino);

                    // Written after all folders and inside the same using block, so it is part of
                    // the archive when disposal finalizes it. CriadoEm uses the round-trip "o"
                    // format of local time.
                    var manifesto = new ManifestoBackup
                    {
                        Versao   = "1",
                        CriadoEm = DateTime.Now.ToString("o"),
                        Raizes   = raizes
                    };
                    using (var sw = new StreamWriter(zip.CreateEntry("manifest.json").Open()))
                        sw.Write(JsonSerializer.Serialize(manifesto));
                }
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// Adds every file below origem, recursively, as an entry named prefixo plus its path
        /// relative to origem with forward slashes. A null, empty or missing folder adds nothing,
        /// so absent configs or roots are simply not in the backup.
        /// </summary>
        static void _AddPasta(ZipArchive zip, string origem, string prefixo, Action<string> progresso, string zipDestino)
        {
            try
            {
                if (string.IsNullOrEmpty(origem) || !Directory.Exists(origem)) return;
                // Trailing separators are trimmed so the Substring below cuts exactly after the
                // root, e.g. root "C:\Lib\" and file "C:\Lib\a\b.rfa" give "a\b.rfa".
                string origemL = origem.TrimEnd('\\', '/');
                foreach (var arq in Directory.GetFiles(origemL, "*", SearchOption.AllDirectories))
                {
                    // O próprio .zip em gravação pode estar dentro de uma pasta copiada: fica de fora.
                    if (Path.GetFullPath(arq).Equals(Path.GetFullPath(zipDestino), StringComparison.OrdinalIgnoreCase)) continue;
                    try
                    {
                        string rel = arq.Substring(origemL.Length).TrimStart('\\', '/');
                        // Reported once per file, before its entry is written.
                        progresso?.Invoke(Path.GetFileName(arq));
                        // Biblioteca = quase tudo .rfa/.rvt (binário ~comprimido): Fastest
                        // evita passar minutos tentando comprimir o incomprimível.
                        zip.CreateEntryFromFile(arq, prefixo + "/" + rel.Replace('\\', '/'),
                                                 CompressionLevel.Fastest);
                    }
                    catch { throw; }
                }
            }
            catch { throw; }
        }

        /// <summary>Restaura o .zip de backup. progresso(nomeArquivo) é chamado por
        /// arquivo extraído. Retorna null em sucesso ou a mensagem de erro.</summary>
        public static string Restaurar(string zipOrigem, Action<string> progresso = null)
        {
            try
            {
                // Maps each original root path, case-insensitively, to where it was actually
                // restored. _RaizRestauracao uses it as a cache, and it is read afterwards to pick
                // the new active library.
                var raizExtras = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                using (var zip = ZipFile.OpenRead(zipOrigem))
                {
                    ManifestoBackup manifesto = null;
                    var mEntry = zip.GetEntry("manifest.json");
                    if (mEntry != null)
                    {
                        using (var sr = new StreamReader(mEntry.Open()))
                            manifesto = JsonSerializer.Deserialize<ManifestoBackup>(sr.ReadToEnd());
                    }
                    // A missing manifest, or one that deserializes to null, stops the restore
                    // before anything is extracted.
                    if (manifesto == null)
                        return "O arquivo não é um backup RaltaTix válido (sem manifest.json).";

                    var raizes = manifesto.Raizes ?? new List<string>();

                    foreach (var entrada in zip.Entries)
                    {
                        // Directory entries have an empty Name and are skipped; their folders are
                        // created as needed from the file paths.
                        if (string.IsNullOrEmpty(entrada.Name)) continue;
                        string rel = entrada.FullName.Replace('\\', '/');
                        if (rel.Equals("manifest.json", StringComparison.OrdinalIgnoreCase)) continue;

                        string destino = null;
                        // The Substring counts match the prefix lengths: 15 for "config/Artemis/",
                        // 16 for "config/RaltaTix/" and 12 for "bibliotecas/". Matching is
                        // case-insensitive.
                        if (rel.StartsWith("config/Artemis/", StringComparison.OrdinalIgnoreCase))
                            destino = _CaminhoDentro(_DirArtemis, rel.Substring(15).Replace('/', '\\'));
                        else if (rel.StartsWith("config/RaltaTix/", StringComparison.OrdinalIgnoreCase))
                            destino = _CaminhoDentro(_DirRaltaTix, rel.Substring(16).Replace('/', '\\'));
                        else if (rel.StartsWith("bibliotecas/", StringComparison.OrdinalIgnoreCase))
                        {
                            string dentro = rel.Substring(12);
                            int barra = dentro.IndexOf('/');
                            // The first segment after "bibliotecas/" must be a non-empty integer
                            // within the manifest's root list. With two roots,
                            // "bibliotecas/1/x.rfa" maps to Raizes[1], while "bibliotecas/5/..."
                            // or "bibliotecas//..." is skipped.
                            if (barra <= 0 || !int.TryParse(dentro.Substring(0, barra), out int raizIdx)
                                || raizIdx < 0 || raizIdx >= raizes.Count)
                            {
                                continue; // entrada desconhecida → ignora
                            }
                            destino = _CaminhoDentro(
                                _RaizRestauracao(raizes[raizIdx], raizExtras),
                                dentro.Substring(barra + 1).Replace('/', '\\'));
                        }
                        // Null means either an unknown prefix or a path that _CaminhoDentro
                        // rejected for leaving its base folder.
                        if (destino == null) continue;
                        progresso?.Invoke(entrada.Name);
                        Directory.CreateDirectory(Path.GetDirectoryName(destino));
                        // Existing files at the destination are overwritten.
                        entrada.ExtractToFile(destino, true);
                    }

                    // raízes restauradas em outro lugar: vira a biblioteca ativa do PC novo
                    foreach (var kv in raizExtras)
                        if (!kv.Key.Equals(kv.Value, StringComparison.OrdinalIgnoreCase) && Directory.Exists(kv.Value))
                        {
                            // Failures while setting the active library are ignored, so the
                            // restore still returns success.
                            try { BibliotecaConfig.DefinirAtiva(kv.Value); }
                            catch { }
                        }
                }
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// Resolves relativo against pastaBase and returns the full path only if it lies below
        /// pastaBase, otherwise null. The separator is appended before comparing so that a sibling
        /// such as "C:\Lib2\x" does not pass as inside "C:\Lib". A relative path whose "..\" climbs
        /// out of the base also yields null.
        /// </summary>
        static string _CaminhoDentro(string pastaBase, string relativo)
        {
            string raiz = Path.GetFullPath(pastaBase);
            string alvo = Path.GetFullPath(Path.Combine(raiz, relativo));
            string prefixo = raiz.EndsWith(Path.DirectorySeparatorChar.ToString())
                ? raiz : raiz + Path.DirectorySeparatorChar;
            return alvo.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase) ? alvo : null;
        }

        /// <summary>
        /// Decides once per original root where its files go. It uses the original path if
        /// Directory.CreateDirectory succeeds there, otherwise a folder named after the root's last
        /// segment under My Documents\RaltaTix Bibliotecas Restauradas. The choice is stored in
        /// cache, so later entries of the same root reuse it.
        /// </summary>
        static string _RaizRestauracao(string original, Dictionary<string, string> cache)
        {
            // Null roots share the "" key.
            if (cache.TryGetValue(original ?? "", out var pronto)) return pronto;
            string destino;
            try
            {
                Directory.CreateDirectory(original);
                destino = original;
            }
            catch
            {
                string nome = "Biblioteca";
                try
                {
                    // A null or root-only path gives an empty name, which falls back to
                    // "Biblioteca".
                    nome = Path.GetFileName((original ?? "").TrimEnd('\\', '/'));
                    if (string.IsNullOrEmpty(nome)) nome = "Biblioteca";
                }
                catch { }
                destino = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "RaltaTix Bibliotecas Restauradas", nome);
                string destinoBase = destino;
                int n = 2;
                // Keeps two fallback roots from landing in the same folder: if "...\Hidro" is
                // already taken by another root, the next one gets "...\Hidro (2)", then
                // "...\Hidro (3)".
                while (cache.Values.Any(v => v.Equals(destino, StringComparison.OrdinalIgnoreCase)))
                    destino = destinoBase + " (" + n++ + ")";
                Directory.CreateDirectory(destino);
            }
            cache[original ?? ""] = destino;
            return destino;
        }

        /// <summary>
        /// Shape of manifest.json. Property names are serialized as written, so Criar and Restaurar
        /// depend on the same names.
        /// </summary>
        class ManifestoBackup
        {
            public string Versao   { get; set; }
            public string CriadoEm { get; set; }
            public List<string> Raizes { get; set; }
        }
    }
}
