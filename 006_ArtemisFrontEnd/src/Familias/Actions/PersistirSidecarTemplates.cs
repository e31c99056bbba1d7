using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;
namespace Artemis.FrontEnd.Familias.Actions
{
    // Um cofre por versão do Revit (modelos_de_vista_<AAAA>.rvt).
    public static class PersistirSidecarTemplates
    {
        /// <summary>
        /// All vaults live in one per-user folder, so versioned and legacy files are found by name
        /// alone.
        /// </summary>
        static string _PastaCofre
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis"); }
        }
        // Cofre original, sem versão no nome. Mantido como alvo de LEITURA e de cópia
        // quando o arquivo de origem não tem versão gravada.
        public static string CaminhoLegado
        {
            get { return Path.Combine(_PastaCofre, "modelos_de_vista.rvt"); }
        }

        public static string CaminhoDaVersao(int ano)
        {
            return Path.Combine(_PastaCofre, "modelos_de_vista_" + ano + ".rvt");
        }

        /// <summary>
        /// Kept as an alias of the legacy path, so callers using this name still read and write the
        /// unversioned vault.
        /// </summary>
        public static string CaminhoPersistido { get { return CaminhoLegado; } }

        // Cofre a CARREGAR quando o projeto abre, dado o host que está abrindo.
        //
        // Entre os cofres versionados, o maior que ainda abre aqui (não maior que o host).
        // Sem nenhum, o legado serve se não tiver versão gravada ou se ela não passar do host.
        // Caso contrário devolve null (= não carregar).
        public static string ResolverParaLeitura(Document doc)
        {
            try
            {
                int hostAno = VersaoArquivoRevit.VersaoHost(doc);

                // Candidatos versionados — escolhe o melhor.
                if (Directory.Exists(_PastaCofre))
                {
                    string melhorArq = null;
                    int melhorAno = int.MinValue;
                    // The glob also matches names whose suffix is not a number; TryParse below
                    // drops those instead of throwing.
                    foreach (string p in Directory.GetFiles(_PastaCofre, "modelos_de_vista_*.rvt"))
                    {
                        int a;
                        string miolo = Path.GetFileNameWithoutExtension(p).Substring("modelos_de_vista_".Length);
                        if (!int.TryParse(miolo, out a)) continue;
                        // Host conhecido e cofre maior que ele: não abre aqui.
                        if (hostAno > 0 && a > hostAno) continue;
                        // Example: vaults 2022, 2024 and 2026 with host 2025 pick 2024; with an
                        // unknown host, 2026.
                        if (a > melhorAno) { melhorAno = a; melhorArq = p; }
                    }
                    if (melhorArq != null) return melhorArq;
                }

                // Legado: só serve se for adequado para o host que está abrindo.
                if (File.Exists(CaminhoLegado))
                {
                    int? ano = VersaoArquivoRevit.LerVersaoArquivo(CaminhoLegado);
                    // A legacy vault with no recorded version, or any vault under an unknown host,
                    // is still loaded.
                    if (!ano.HasValue || hostAno <= 0 || ano.Value <= hostAno)
                        return CaminhoLegado;
                }

                return null;
            }
            catch { return null; }
        }

        // Copia o .rvt recém-exportado para o cofre da SUA versão, para que os templates
        // sobrevivam ao fechamento do projeto de origem.
        public static bool Copiar(string rvtOrigem)
        {
            if (string.IsNullOrEmpty(rvtOrigem) || !File.Exists(rvtOrigem)) return false;
            try
            {
                int? ano = VersaoArquivoRevit.LerVersaoArquivo(rvtOrigem);
                // The destination follows the source file's own recorded version, not the running
                // host, so one copy never overwrites another version's vault.
                string dest = ano.HasValue ? CaminhoDaVersao(ano.Value) : CaminhoLegado; // sem versão gravada: cofre legado
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(rvtOrigem, dest, true);
                // Deleting the signature makes the next automatic capture rewrite this vault even
                // if the names match.
                _GravarAssinatura(dest, null); // cofre manual: a próxima captura automática revalida
                return true;
            }
            catch (Exception) { return false; }
        }

        // ─── Sidecar automático (ao abrir/salvar o projeto) ──────────────────
        // A assinatura (nomes capturados) fica ao lado do cofre: mesmo conjunto de nomes
        // no cofre do host ⇒ nada a refazer.
        static string _CaminhoAssinatura(string cofre) { return cofre + ".nomes"; }

        static void _GravarAssinatura(string cofre, string s)
        {
            try
            {
                string p = _CaminhoAssinatura(cofre);
                // A null signature means remove the file, not write an empty one.
                if (s == null) { if (File.Exists(p)) File.Delete(p); return; }
                File.WriteAllText(p, s, Encoding.UTF8);
            }
            catch { }
        }

        static string _LerAssinatura(string cofre)
        {
            try
            {
                string p = _CaminhoAssinatura(cofre);
                return File.Exists(p) ? File.ReadAllText(p, Encoding.UTF8) : null;
            }
            catch { return null; }
        }

        // Chamado ao abrir/salvar o projeto: exporta para o cofre do usuário os templates
        // pedidos que o documento tem. Só roda se o conjunto mudou, para não gastar disco
        // a cada save. Não-fatal. Devolve quantos templates capturou (0 também se já estava no cofre).
        public static int CapturarDoDocumento(Document doc, IEnumerable<string> nomes)
        {
            if (doc == null) return 0;
            try
            {
                // Names are trimmed and deduplicated case-insensitively; blank or null input
                // captures nothing.
                var qual = (nomes ?? Enumerable.Empty<string>())
                    .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (qual.Count == 0) return 0;

                var noDoc = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)))
                    if (v != null && v.IsTemplate && !string.IsNullOrEmpty(v.Name)) noDoc.Add(v.Name);
                // Only templates the document actually has are exported; the rest are handled from
                // the current vault below.
                var capturar = qual.Where(n => noDoc.Contains(n)).ToList();
                if (capturar.Count == 0) return 0;

                string cofre = BibliotecaModelosVista.ArquivoDoUsuario(doc);

                // Assinatura = os nomes capturados. Se o cofre já tem esse mesmo
                // conjunto, não há nada novo: sai sem tocar no Revit.
                string assinatura = string.Join("|",
                    capturar.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
                // Signatures are compared as strings, so the sorted order above keeps equal sets
                // equal regardless of input order.
                if (File.Exists(cofre) && assinatura == _LerAssinatura(cofre)) return 0;

                // Exporting to a unique temp file first leaves the existing vault untouched if the
                // export fails.
                string tmp = Path.Combine(Path.GetTempPath(), "artemis_sidecar_" + Guid.NewGuid().ToString("N") + ".rvt");
                List<string> ignorados;
                if (!ExportarTemplatesAction.Execute(doc, capturar, tmp, out ignorados) || !File.Exists(tmp))
                {
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    return 0;
                }

                // Templates pedidos que o documento não tem: traz do cofre atual para o
                // arquivo exportado, para que o novo cofre não os perca.
                var novos = qual.Where(n => !capturar.Contains(n, StringComparer.OrdinalIgnoreCase)).ToList();
                string cofreAtual = File.Exists(cofre) ? cofre : null;
                if (novos.Count > 0 && !string.IsNullOrEmpty(cofreAtual) && File.Exists(cofreAtual))
                {
                    Document tmpDoc = null;
                    try
                    {
                        tmpDoc = doc.Application.OpenDocumentFile(tmp);
                        // The temp file is saved only when something was imported; the merge
                        // failing is ignored and the export alone is kept.
                        if (ImportarTemplatesAction.Execute(tmpDoc, cofreAtual, novos) > 0) tmpDoc.Save();
                        tmpDoc.Close(false); tmpDoc = null;
                    }
                    catch (Exception)
                    { try { if (tmpDoc != null) tmpDoc.Close(false); } catch { } }
                }

                Directory.CreateDirectory(Path.GetDirectoryName(cofre));
                File.Copy(tmp, cofre, true);
                try { File.Delete(tmp); } catch { }
                // The signature lists only the names captured from the document, not the ones
                // merged from the old vault.
                _GravarAssinatura(cofre, assinatura);
                return capturar.Count;
            }
            catch (Exception) { return 0; }
        }
    }
}
