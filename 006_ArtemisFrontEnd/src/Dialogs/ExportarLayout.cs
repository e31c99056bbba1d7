using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

using System.Text;

using Microsoft.Win32;
using System.Windows;
using System.Windows.Interop;

using Autodesk.Revit.DB;

using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Dialogs
{
    /// <summary>
    /// Exportar layout (Operações) — escolhe chaves, grava em .cfg ou .artemis
    /// </summary>
    public static class ExportarLayout
    {
        /// <param name="dono">Janela dona das caixas (pode ser nula; cai no MainWindow)</param>
        /// <param name="doc">Documento (templates + famílias; pode ser nulo)</param>
        /// <param name="todas">Chaves -> valor atual</param>
        /// <param name="log">Mensagem no log de Operações (pode ser nulo)</param>
        /// <param name="linhasDaTela">Chaves com mais de uma linha = as LINHAS DA TELA,
        /// na ordem dela. Sem isto o pacote guardava a ordem alfabética do arquivo</param>
        public static void Executar(
            Window dono,
            Document doc,
            Dictionary<string, string> todas,
            Action<string> log = null,
            IDictionary<string, List<string>> linhasDaTela = null)
        {
            // A no-op when no log was given, so the calls further down need no null checks.
            Action<string> trilha = log ?? delegate(string m) { };

            // JANELA DE SELEÇÃO - No modo export, Todas é a fonte da grade
            ExportImportDialog win = new ExportImportDialog(ExportImportMode.Export, todas);
            win.Owner = dono;
            try
            {
                WindowInteropHelper h = new WindowInteropHelper(win);
                // With no WPF owner, the dialog is attached to the process main window handle, so
                // it stays above the host window.
                if (win.Owner == null && h.Owner == IntPtr.Zero)
                    h.Owner = Process.GetCurrentProcess().MainWindowHandle;
            }
            catch { }
            // Cancelling either dialog ends the export without writing anything.
            if (win.ShowDialog() != true) return;

            // ONDE SALVAR
            SaveFileDialog sv = new SaveFileDialog();
            sv.Title = "Exportar configurações do RaltaTix";
            sv.Filter =
                "Pacote RaltaTix (*.artemis)|*.artemis|" +
                "Configurações Artemis (*.cfg)|*.cfg|" +
                "Todos os arquivos (*.*)|*.*";
            sv.DefaultExt = ".artemis";
            sv.FileName = "artemis_preferencias.artemis";
            if (sv.ShowDialog() != true) return;

            StringBuilder cfg = new StringBuilder();
            cfg.AppendLine("# RaltaTix — Preferencias exportadas");
            cfg.AppendLine("# Exportacao seletiva (" + win.SelectedKeys.Count + " chaves)");
            cfg.AppendLine();

            // CHAVES MULTI-LINHA (ex.: estilos_custom_linha) — precisam de
            // TODAS as linhas; win.All só guarda a primeira (dedup de chave).
            HashSet<string> multiLinhaOrdenadas = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            try
            {
                string cfgAtual = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Artemis", "preferencias.cfg");
                if (File.Exists(cfgAtual))
                {
                    Dictionary<string, int> ocorrencias =
                        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    foreach (string crua in Shared.CfgTexto.LerLinhas(cfgAtual))
                    {
                        string l = (crua ?? "").Trim();
                        if (l.Length == 0 || l.StartsWith("#")) continue;
                        int idx = l.IndexOf('=');
                        // idx < 1 skips lines with no '=' as well as lines that start with '=',
                        // which have no key.
                        if (idx < 1) continue;
                        string k = l.Substring(0, idx).Trim();
                        ocorrencias[k] = ocorrencias.ContainsKey(k) ? ocorrencias[k] + 1 : 1;
                    }
                    foreach (KeyValuePair<string, int> p in ocorrencias)
                        if (p.Value > 1) multiLinhaOrdenadas.Add(p.Key);
                }
            }
            catch { }

            foreach (string k in win.SelectedKeys)
            {
                // LINHAS DA TELA, na ordem dela
                List<string> linhasTela;
                // Priority per key: lines from the screen first, then every line from the current
                // cfg, then the single value in todas. A selected key found in none of them is
                // left out.
                if (linhasDaTela != null && linhasDaTela.TryGetValue(k, out linhasTela))
                {
                    foreach (string l in linhasTela) cfg.AppendLine(l);
                    continue;
                }
                if (multiLinhaOrdenadas.Contains(k))
                {
                    // Todas as linhas da chave no cfg atual
                    foreach (string l in MainWindow._LerLinhasMultiValor(k))
                        cfg.AppendLine(k + "=" + l);
                    continue;
                }
                if (todas.ContainsKey(k))
                    cfg.AppendLine(k + "=" + todas[k]);
            }

            string destino = sv.FileName;
            string ext = Path.GetExtension(destino).ToLowerInvariant();

            if (ext == ".artemis" || ext == ".zip")
            {
                // Coleta famílias de template marcadas
                HashSet<string> nomes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string k in win.SelectedKeys)
                {
                    // A selected key with the tmpl_ prefix names a view template by its value.
                    // Empty values are ignored.
                    if (!k.StartsWith("tmpl_", StringComparison.OrdinalIgnoreCase)) continue;
                    if (todas.ContainsKey(k) && !string.IsNullOrWhiteSpace(todas[k]))
                        nomes.Add(todas[k]);
                }

                // FAMÍLIAS PEDIDAS pelas linhas exportadas (chave sem leitor fica de fora)
                HashSet<string> nomesFamilias = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Family names are taken from the exact text being exported, so the package
                // matches the cfg it carries.
                foreach (string crua in cfg.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
                {
                    string l = (crua ?? "").TrimStart();
                    if (l.Length == 0 || l.StartsWith("#")) continue;
                    int idx = l.IndexOf('=');
                    if (idx < 1 || FamiliasProprias.EhChaveSemLeitor(l.Substring(0, idx))) continue;
                    foreach (string fam in MesclaLayout.FamiliasDoValor(
                        l.Substring(0, idx).Trim(), l.Substring(idx + 1)))
                        nomesFamilias.Add(fam);
                }

                Stopwatch sw = Stopwatch.StartNew();
                try
                {
                    _Empacotar(dono, doc, destino, cfg.ToString(), nomes, nomesFamilias);
                }
                catch (Exception ex)
                {
                    // Antes a exportação falhava em silêncio (só a barra de
                    // status) e dava a impressão de que gravava
                    trilha("exportar: empacotar FALHOU em " + sw.ElapsedMilliseconds + " ms: "
                        + ex.GetType().Name + ": " + ex.Message);
                    // Rethrown after logging so the caller sees the failure. The timing is logged
                    // either way.
                    throw;
                }
                // Reads the summary that _Empacotar left in the static field; it is null when no
                // families were asked for.
                trilha("exportar: empacotar " + sw.ElapsedMilliseconds + " ms ("
                    + nomesFamilias.Count + " familia(s) pedida(s)"
                    + (_UltimoResumoFamilias != null ? "; " + _UltimoResumoFamilias : "")
                    + ")");
            }
            else
            {
                CfgTexto.GravarTexto(destino, cfg.ToString());
            }
        }

        /// <summary>Resumo do que o pacote levou/deixou fora (de
        /// ExportarFamiliasAction + a completagem de famílias). Guardado
        /// em campo porque _Empacotar é síncrono e retorna void — a trilha
        /// pergunta depois</summary>
        internal static string _UltimoResumoFamilias = null;

        /// <summary>
        /// Monta o .artemis — agora também empacota:
        ///  - templates.rvt (se nomesTemplates tiver itens e doc não for nulo)
        ///  - familias\*.rfa (se nomesFamilias tiver itens e doc não for nulo)
        ///  - preferencias.cfg
        /// Falha parcial de um pedaço (famílias/templats) não impede o resto.
        /// </summary>
        internal static void _Empacotar(
            Window dono,
            Document doc,
            string destino,
            string cfgConteudo,
            HashSet<string> nomesTemplates,
            HashSet<string> nomesFamilias = null)
        {
            // Reset first, so a run without families doesn't report the previous run's summary.
            _UltimoResumoFamilias = null;
            // A unique temporary folder per export, so two exports never share files. The finally
            // block always deletes it.
            string tmp = Path.Combine(
                Path.GetTempPath(),
                "Artemis_export_" + Guid.NewGuid().ToString("N"));

            // (finally mais abaixo limpa tmp, mas explicitamente começa-se aqui)
            Directory.CreateDirectory(tmp);
            try
            {
                string cfgArq = Path.Combine(tmp, "preferencias.cfg");
                CfgTexto.GravarTexto(cfgArq, cfgConteudo);

                // ---- Templates
                string tplArq = Path.Combine(tmp, "templates.rvt");
                bool exportouTpl = false;
                List<string> tplAusentes = new List<string>();

                if (nomesTemplates != null && nomesTemplates.Count > 0 && doc != null)
                {
                    try
                    {
                        // A failure in the template export only means exportouTpl stays false. It
                        // is reported in the alert below and the package is still built.
                        exportouTpl = ExportarTemplatesAction.Execute(
                            doc, nomesTemplates, tplArq, out tplAusentes);
                    }
                    catch (Exception) { }
                }

                // Aviso quando só parte dos modelos pedidos foi exportada,
                // com a lista dos ausentes
                if (nomesTemplates != null && nomesTemplates.Count > 0
                    && exportouTpl && tplAusentes.Count > 0)
                {
                    DialogoAviso.Alerta(
                        dono,
                        "Estes modelos não existem neste projeto. Em outro projeto, "
                        + "as vistas desses tipos serão criadas sem modelo de vista. "
                        + "Para levar todos, exporte a partir de um projeto que tenha "
                        + "todos os modelos configurados.",
                        "O pacote foi gerado sem " + tplAusentes.Count
                            + " de " + nomesTemplates.Count
                            + (nomesTemplates.Count == 1 ? " modelo de vista" : " modelos de vista"),
                        new OpcoesAviso
                        {
                            Itens = tplAusentes
                        });
                }

                if (nomesTemplates != null && nomesTemplates.Count > 0 && !exportouTpl)
                {
                    DialogoAviso.Alerta(
                        dono,
                        (nomesTemplates.Count == 1
                            ? "O modelo de vista escolhido não pôde ser exportado. "
                            : "Nenhum dos " + nomesTemplates.Count + " modelos de vista escolhidos pôde ser exportado. ")
                        + (nomesTemplates.Count == 1 ? "Confira se ele existe" : "Confira se eles existem")
                        + " neste projeto e se o Revit tem um modelo de projeto padrão"
                        + " configurado, e exporte de novo.\n\n"
                        + "Se usar este pacote assim, as preferências no outro projeto "
                        + "vão apontar para modelos de vista que não foram junto.",
                        "O pacote foi gerado sem os modelos de vista");
                }

                // SIDECAR dos templates acompanha o .rvt exportado
                if (exportouTpl && File.Exists(tplArq))
                {
                    // Runs only when the .rvt really exists, so the sidecar never describes a
                    // template that isn't there.
                    PersistirSidecarTemplates.Copiar(tplArq);
                }

                // ---- Famílias
                List<string> rfas = null;
                string pastaFam = Path.Combine(tmp, "familias");
                Dictionary<string, string> caminhosPorFamilia =
                    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, string> previasPorArq =
                    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                if (nomesFamilias != null && nomesFamilias.Count > 0 && doc != null)
                {
                    try
                    {
                        rfas = ExportarFamiliasAction.Execute(
                            doc, nomesFamilias, pastaFam, caminhosPorFamilia);
                    }
                    catch (Exception) { }

                    // The family export can throw or return null; an empty list lets the
                    // completion step go on and use stored copies.
                    if (rfas == null) rfas = new List<string>();

                    // COMPLETAR COM A COPIA GUARDADA: a cópia
                    // guardada por família entra sozinha; as que faltam
                    // voltam na lista de fora
                    int anoHost = 0;
                    // anoHost stays 0 if the host version can't be read. The lookup for stored
                    // copies receives that value.
                    try { anoHost = VersaoArquivoRevit.VersaoHost(doc); } catch { }
                    int comGuardada;
                    List<string> foraDoPacote = PacoteLayout.CompletarComGuardadas(
                        nomesFamilias, caminhosPorFamilia, rfas, pastaFam,
                        nome => { int ano; string motivo;
                            return Artemis.Shared.PreparoFamilias.AcharRfaDoUsuario(nome, anoHost, out ano, out motivo); },
                        out comGuardada);

                    // For example "3 de 5 familia(s) no pacote (1 da copia guardada; 2 de fora: A;
                    // B)".
                    _UltimoResumoFamilias = caminhosPorFamilia.Count.ToString() + " de "
                        + nomesFamilias.Count.ToString()
                        + " familia(s) no pacote (" + comGuardada.ToString()
                        + " da copia guardada; " + foraDoPacote.Count.ToString()
                        + " de fora" + (foraDoPacote.Count > 0
                            ? ": " + string.Join("; ", foraDoPacote.ToArray()) : "") + ")";

                    // Falta de família avisa COM os nomes
                    if (foraDoPacote.Count > 0)
                    {
                        DialogoAviso.Alerta(
                            dono,
                            "Estas famílias do padrão não estão neste projeto e não "
                            + "têm cópia guardada neste computador. Em outro projeto, "
                            + "quem as usa vai avisar que a família falta. Para "
                            + "levá-las, exporte a partir de um projeto que as tenha.",
                            "O pacote foi gerado sem " + foraDoPacote.Count.ToString()
                                + (foraDoPacote.Count == 1 ? " família" : " famílias"),
                            new OpcoesAviso { Itens = foraDoPacote });
                    }
                }

                // ---- Zip
                if (File.Exists(destino)) File.Delete(destino);

                using (ZipArchive z = ZipFile.Open(destino, ZipArchiveMode.Create))
                {
                    z.CreateEntryFromFile(cfgArq, "preferencias.cfg", CompressionLevel.Optimal);

                    // The template is added only when it was reported exported and the file
                    // exists. A failed export adds no entry.
                    if (exportouTpl && File.Exists(tplArq))
                        z.CreateEntryFromFile(tplArq, "templates.rvt", CompressionLevel.Optimal);

                    if (rfas != null)
                    {
                        foreach (string rfa in rfas)
                        {
                            // Paths that are missing or empty are skipped, and an entry that fails
                            // doesn't stop the zip. Only families that went in are recorded for
                            // the previews.
                            if (string.IsNullOrEmpty(rfa) || !File.Exists(rfa)) continue;
                            string entName = "familias/" + Path.GetFileName(rfa);
                            try
                            {
                                z.CreateEntryFromFile(rfa, entName, CompressionLevel.Optimal);
                                previasPorArq[rfa] = entName;
                            }
                            catch (Exception) { }
                        }
                    }

                    // PRÉVIA de cada família: miniatura do Revit vira
                    // PNG guardado ao lado do arquivo certo, para quem abrir
                    // em outro projeto reconhecer a porta sem ela estar lá
                    PacoteLayout.ExportarPrevias(
                        z, doc, caminhosPorFamilia, previasPorArq);
                }
            }
            finally
            {
                try { Directory.Delete(tmp, recursive: true); } catch { }
            }
        }
    }
}
