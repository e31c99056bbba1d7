using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;

namespace Artemis.FrontEnd.Familias.Actions
{
    /// <summary>
    /// Lê as RFAs de um pacote e carrega no doc.
    /// </summary>
    public static class ImportarFamiliasPacoteAction
    {
        /// <summary>
        /// Nomes das famílias carregadas na última importação.
        /// </summary>
        public static string[] UltimasCarregadas { get; private set; } = new string[0];

        public static int Execute(Document docDestino, string pastaPacote)
        {
            return Execute(docDestino, pastaPacote, true);
        }

        /// <summary>
        /// persistir=false carrega as RFAs do pacote sem gravar cópias na pasta do usuário nem instalar as prévias.
        /// </summary>
        public static int Execute(Document docDestino, string pastaPacote, bool persistir)
        {
            // The static results are reset at the start, so an early return does not leave data
            // from a previous import.
            UltimasCarregadas = new string[0];
            UltimasPreviasInstaladas = 0;
            UltimoResumoPrevias = null;
            UltimoMotivoIncompativel = null;
            CachePreviaTag.Limpar(docDestino);
            PreviaMotor.SoltarDocumentos("Importar pacote");
            // Previews are cleared before the null and folder checks, even when the import then
            // stops early.
            if (docDestino == null) { return 0; }
            if (string.IsNullOrEmpty(pastaPacote) || !Directory.Exists(pastaPacote)) { return 0; }
            // RFAs da subpasta "familias" e da raiz do pacote
            List<string> caminhos = new List<string>();
            {
                string destinoFam = Path.Combine(pastaPacote, "familias");
                if (Directory.Exists(destinoFam))
                {
                    try { caminhos.AddRange(Directory.GetFiles(destinoFam, "*.rfa", SearchOption.TopDirectoryOnly)); } catch { }
                }
                // The "familias" subfolder and the package root are scanned separately, so the
                // same file name can show up twice and be loaded twice.
                try { caminhos.AddRange(Directory.GetFiles(pastaPacote, "*.rfa", SearchOption.TopDirectoryOnly)); } catch { }
            }
            // An empty package returns zero and leaves UltimoMotivoIncompativel null.
            if (caminhos.Count == 0) { return 0; }
            // RFAs de versão mais nova são recusadas pelo Revit: guarda os nomes para o aviso.
            List<string> falhasVersao = new List<string>();
            string raizUsuario = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "Familias");
            try { if (persistir) Directory.CreateDirectory(raizUsuario); } catch (Exception) { }
            List<string> carregadas = new List<string>();
            int instaladas = 0;
            // RFAs carregadas, para virar prévia: [caminho no pacote, nome da família no doc]
            List<PacoteLayout.RfaCarregado> recuperadas = new List<PacoteLayout.RfaCarregado>();
            foreach (string arquivo in caminhos)
            {
                if (!File.Exists(arquivo)) { continue; }
                int vArq = 0;
                int vHost = 0;
                try
                {
                    int vA; int vH;
                    if (VersaoArquivoRevit.EhDeVersaoPosterior(arquivo, docDestino, out vA, out vH))
                    {
                        falhasVersao.Add(Path.GetFileName(arquivo) + " (Revit " + vA + ")");
                        continue; // o Revit rejeita o carregamento: nada a gravar nem a carregar
                    }
                    vArq = vA;
                    vHost = vH;
                }
                catch { }
                string nomeArq = Path.GetFileName(arquivo);
                string pastaPersistente = PastaPersistenteDoArquivo(raizUsuario, nomeArq, vArq, vHost);
                // When persisting, the file is loaded from the user's copy, if it exists, and not
                // from the package.
                string paraCarregar = CaminhoDeCarga(arquivo, pastaPersistente, persistir && pastaPersistente != null);
                // The later copies are set aside only when the load really comes from the saved
                // copy.
                if (persistir && pastaPersistente != null && !string.Equals(paraCarregar, arquivo, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        int numUsuario;
                        // The name of the persistent folder is the year; a folder with a
                        // non-numeric name skips setting copies aside.
                        if (int.TryParse(Path.GetFileName(pastaPersistente), out numUsuario))
                            PreparoFamiliasRegra.AfastarCopiasPosteriores(raizUsuario, nomeArq, numUsuario, DateTime.Now);
                    }
                    catch (Exception) { }
                    PreparoFamilias.CopiasGuardadasMudaram();
                }
                try
                {
                    using (Transaction trans = new Transaction(docDestino, "RaltaTix — Importar Família '" + Path.GetFileNameWithoutExtension(nomeArq) + "'"))
                    {
                        trans.Start();
                        Family lf;
                        bool sucesso = docDestino.LoadFamily(paraCarregar, new FamilyLoadOptions(), out lf);
                        // instaladas counts only committed loads; a refusal rolls back, and each
                        // family has its own transaction.
                        if (sucesso) { trans.Commit(); instaladas++; }
                        else { trans.RollBack(); }
                        if (sucesso)
                        {
                            // carregada da cópia persistente: registra a cópia no projeto
                            if (lf != null && !string.Equals(paraCarregar, arquivo, StringComparison.OrdinalIgnoreCase))
                            {
                                PreparoFamilias.RegistrarCopiaNoProjeto(docDestino, lf.Name, paraCarregar);
                            }
                            if (lf != null) CachePreviaDisco.EsquecerFamilia(lf.Name, "Importar pacote");
                            CachePreviaDisco.EsquecerFamilia(Path.GetFileNameWithoutExtension(nomeArq), "Importar pacote (nome do arquivo)");
                            recuperadas.Add(new PacoteLayout.RfaCarregado
                            {
                                NoPacote = _CaminhoNoPacote(pastaPacote, arquivo),
                                Familia = lf != null ? lf.Name : Path.GetFileNameWithoutExtension(nomeArq)
                            });
                        }
                    }
                }
                catch (Exception) { }
            }
            try
            {
                List<string> nomes = new List<string>();
                foreach (PacoteLayout.RfaCarregado rc in recuperadas) nomes.Add(rc.Familia);
                UltimasCarregadas = nomes.ToArray();
                if (persistir)
                {
                    string anoRevit = "";
                    try { anoRevit = docDestino.Application.VersionNumber ?? ""; } catch { }
                    string resInstal;
                    // Previews are installed under the host's Revit year; an empty string is
                    // passed when it cannot be read.
                    UltimasPreviasInstaladas = PacoteLayout.InstalarPrevias(pastaPacote, recuperadas, anoRevit, out resInstal);
                    UltimoResumoPrevias = resInstal;
                }
                else
                {
                    UltimoResumoPrevias = "persistir=false: previas do pacote nao instaladas";
                }
            }
            catch (Exception) { }
            // Files from a newer version are listed one per line, as file name plus the Revit
            // year.
            UltimoMotivoIncompativel = falhasVersao.Count == 0
                ? null
                : falhasVersao.Count + " família(s) do pacote não foram carregadas por terem sido salvas num Revit mais novo que este:"
                  + Environment.NewLine + "  - " + string.Join(Environment.NewLine + "  - ", falhasVersao.ToArray());
            return instaladas;
        }

        /// <summary>
        /// Com persistir e pasta persistente, grava a cópia do arquivo nessa pasta e devolve o caminho dela;
        /// senão, ou se a cópia não existir, devolve a origem.
        /// </summary>
        internal static string CaminhoDeCarga(string origem, string pastaPersistente, bool persistir)
        {
            if (!persistir || string.IsNullOrEmpty(pastaPersistente)) return origem;
            string nome = Path.GetFileName(origem);
            string dest = Path.Combine(pastaPersistente, nome);
            try
            {
                Directory.CreateDirectory(pastaPersistente);
                PreparoFamiliasRegra.GravarCopiaGuardada(origem, dest, DateTime.Now);
            }
            catch (Exception) { } // pasta sem gravação: carrega do temporário
            // When copying fails, the file is loaded from the source, so the import still goes
            // ahead without a persistent copy.
            return File.Exists(dest) ? dest : origem;
        }

        /// <summary>
        /// Pasta do usuário no ano do arquivo; null para família de fábrica ou ano desconhecido.
        /// </summary>
        internal static string PastaPersistenteDoArquivo(string pastaFamilias, string nomeArquivo, int vArq, int vHost)
        {
            if (string.IsNullOrEmpty(pastaFamilias)) return null;
            // The factory check uses the file name without its extension.
            if (PreparoFamiliasRegra.EhFamiliaDeFabrica(System.IO.Path.GetFileNameWithoutExtension(nomeArquivo ?? "")))
                return null; // nunca para família de fábrica
            // A zero file version is passed on as unknown, leaving the year to be decided from the
            // host.
            int ano = PreparoFamiliasRegra.AnoDaPastaParaArquivo((vArq > 0 ? (int?)vArq : null), vHost);
            return ano > 0 ? PreparoFamiliasRegra.PastaDoUsuario(pastaFamilias, ano) : null;
        }

        /// <summary>Caminho com '/', relativo ao pacote quando o arquivo está dentro dele, só o nome caso contrário.</summary>
        private static string _CaminhoNoPacote(string pastaPacote, string arquivo)
        {
            try
            {
                // A separator is appended so that a sibling folder sharing the same prefix is not
                // treated as inside the package.
                string baseFull = System.IO.Path.GetFullPath(pastaPacote).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
                string fileFull = System.IO.Path.GetFullPath(arquivo);
                if (fileFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                    return fileFull.Substring(baseFull.Length).Replace('\\', '/');
            }
            catch { }
            return System.IO.Path.GetFileName(arquivo);
        }

        /// <summary>
        /// Lista das RFAs do pacote recusadas por serem de um Revit mais novo; null se nenhuma.
        /// </summary>
        public static string UltimoMotivoIncompativel { get; private set; }
        public static int UltimasPreviasInstaladas { get; private set; }
        public static string UltimoResumoPrevias { get; private set; }
    }
}
