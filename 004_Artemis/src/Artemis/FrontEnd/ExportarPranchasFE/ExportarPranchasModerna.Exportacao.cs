/*
 * Runs the sheet export for the modern export window, and also builds the modal dialog for
 * choosing the DWG folder and a small helper for animation key frames. _ExecutarExportacao first
 * checks the selection, formats and destination folders and can stop early with an alert. It then
 * shows font warnings, resolves a file name for each sheet and opens a progress screen whose steps
 * are listed in execution order. Next it exports PDFs per sheet or combined, and DWGs through an
 * EntregaDwgPranchas instance. It finishes with summary dialogs. While the export runs, Revit
 * dialogs are answered automatically and the window is locked through _Exportando.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.Revit.DB;
using ExportarPranchas;
using Artemis.FrontEnd.Shared;   // Windows de aviso modernos (substituem os TaskDialog do Revit).

namespace Artemis.FrontEnd.ExportarPranchasFE
{
    public partial class ExportarPranchasModerna : Window
    {
        /// <summary>
        /// Exporta as pranchas selecionadas em PDF e/ou DWG, com tela de progresso e avisos no fim.
        /// </summary>
        private void _ExecutarExportacao()
        {
            // 1) Sheets selecionadas
            var selecionadas = _items
                .Where(i => i.IsSelected)
                .Select(i => i.Sheet)
                .ToList();

            // An empty selection stops the export before any folder, setting or file is touched.
            if (!selecionadas.Any())
            {
                DialogoAviso.Alerta(this, "Marque na lista pelo menos uma prancha para exportar.",
                    "Nenhuma prancha selecionada");
                return;
            }

            // 2) Tipos escolhidos
            bool doPdf = _chkPdf.IsChecked == true;
            // A null IsChecked (indeterminate) counts as unchecked for both formats.
            bool doDwg = _chkDwg.IsChecked == true;

            // Both unchecked means nothing would be produced, so the user is alerted and the
            // method returns.
            if (!doPdf && !doDwg)
            {
                DialogoAviso.Alerta(this, "Marque PDF, DWG ou os dois para exportar.",
                    "Nenhum formato escolhido");
                return;
            }

            // 3) Pasta
            string basePasta = (_txtPasta.Text ?? "").Trim();
            // The base folder must already exist; this method never creates it. Only the PDF/ and
            // DWG/ subfolders under it may be created later.
            if (string.IsNullOrEmpty(basePasta) || !Directory.Exists(basePasta))
            {
                DialogoAviso.Alerta(this, "Escolha uma pasta que exista para salvar os arquivos exportados.",
                    "Pasta de destino inválida");
                return;
            }

            // The default pattern applies only when Text is null; an empty or whitespace pattern
            // passes through unchanged.
            string pattern = _txtPattern.Text ?? "{numero} - {nome_folha}";

            bool separados = _chkSeparados.IsChecked == true;
            // The single-DWG target needs DWG checked and the optional checkbox to exist and be
            // checked; a missing checkbox counts as false.
            bool dwgUnicoAlvo = doDwg && _chkDwgUnico != null && _chkDwgUnico.IsChecked == true;

            // Para onde vai o DWG: com o PDF junto, vale a escolha do usuário
            // (mesma pasta, outra pasta ou subpastas PDF/ e DWG/).
            string pastaPdf = basePasta;
            // With only one format chosen, both paths stay at the base folder and _dwgModo is not
            // consulted.
            string pastaDwg = basePasta;
            // This flag only drives the creation of the two subfolders in step 3d.
            bool deixarVaziasAoFim = false;

            if (doPdf && doDwg)
            {
                // The three DwgPastaModo values map to the same folder, a second folder that must
                // exist, or PDF/ and DWG/ subfolders under the base folder.
                if (_dwgModo == DwgPastaModo.Mesma) { pastaPdf = basePasta; pastaDwg = basePasta; }
                else if (_dwgModo == DwgPastaModo.Separadas)
                {
                    string outra = (_txtPastaDwg?.Text ?? "").Trim();
                    // The second folder gets the same check as the base folder: not blank and
                    // already existing. Otherwise the export stops here.
                    if (string.IsNullOrEmpty(outra) || !Directory.Exists(outra))
                    {
                        DialogoAviso.Alerta(this, "Escolha a pasta de destino do DWG, ou troque para "
                            + "\"Mesma pasta\" ou \"Criar subpastas\".", "Pasta do DWG não informada");
                        return;
                    }
                    pastaPdf = basePasta; pastaDwg = outra;
                }
                else // Subpastas: PDF/ e DWG/ dentro da pasta escolhida
                {
                    pastaPdf = Path.Combine(basePasta, "PDF");
                    pastaDwg = Path.Combine(basePasta, "DWG");
                    // In subfolder mode, a base folder "C:\Saida" yields "C:\Saida\PDF" and
                    // "C:\Saida\DWG". These are created only after the font warnings are accepted.
                    deixarVaziasAoFim = true;
                }
            }

            // 3b) Avisos de fonte: rodam sobre as pranchas selecionadas e aparecem em pop-up antes de
            // exportar, para o usuário aceitar ou cancelar. O aviso de Bahnschrift negrito aparece uma vez só.
            try
            {
                // The warnings come from the selected sheets and doPdf. A Bahnschrift bold warning
                // is dropped once _avisoBahnschriftMostrado is set, so it appears at most once per
                // window instance.
                List<AvisoFonte> avisos = FontesDaExportacao.LevantarEAvaliar(_doc, selecionadas, doPdf)
                    .Where(a => !(a.Tipo == TipoAvisoFonte.BahnschriftNegrito && _avisoBahnschriftMostrado))
                    .ToList();

                // With no warnings left after filtering, no dialog is shown and the export
                // continues.
                if (avisos.Count > 0)
                {
                    // The flag is set when the dialog is shown, before the user answers, so a
                    // later run skips that warning even if this one was cancelled.
                    if (avisos.Any(a => a.Tipo == TipoAvisoFonte.BahnschriftNegrito))
                        _avisoBahnschriftMostrado = true;

                    // The title is singular for one warning and uses the count otherwise. At most
                    // 12 messages are listed, and OK is the default button.
                    var continuar = DialogoAviso.Mostrar(this,
                        "Confira a lista abaixo antes de exportar. Você pode exportar mesmo assim ou cancelar para ajustar as fontes no projeto.",
                        avisos.Count == 1 ? "1 aviso de fonte nas pranchas selecionadas"
                            : avisos.Count + " avisos de fonte nas pranchas selecionadas",
                        MessageBoxButton.OKCancel,
                        TipoAviso.Aviso,
                        new OpcoesAviso
                        {
                            Itens = avisos.Select(a => a.Mensagem).ToList(),
                            MaxItens = 12,
                            Nota = "O RaltaTix não altera o seu projeto: o que ele ajusta para exportar é desfeito no final, e alguns ajustes são feitos só no arquivo exportado.",
                            RotuloOk = "Exportar mesmo assim",
                            RotuloCancelar = "Cancelar",
                            BotaoPadrao = MessageBoxResult.OK
                        });
                    // Any answer other than OK, including closing the dialog, cancels the export
                    // before settings or folders are touched.
                    if (continuar != MessageBoxResult.OK)
                        return;
                }
            }
            catch
            {
                // Aviso é informativo: se a leitura falhar, não travar a exportação.
            }

            // 3c) Lembra a escolha do DWG único para a próxima vez.
            if (doDwg)
            {
                // The single-DWG choice is saved only when DWG is exported. Save errors are
                // swallowed so they cannot stop the export.
                try { _cfgEP.GravarUltimaEscolhaDwgUnico(_chkDwgUnico != null && _chkDwgUnico.IsChecked == true); }
                catch { }
            }

            // 3d) Cria as subpastas PDF/ e DWG/.
            if (deixarVaziasAoFim)
            {
                // Creation errors are ignored here; if a folder is missing, the writes into it
                // fail and are reported as per-file errors.
                try { Directory.CreateDirectory(pastaPdf); } catch { }
                try { Directory.CreateDirectory(pastaDwg); } catch { }
            }

            // 4) Aplica as configurações avançadas de exportação (resolução + cor) ANTES das pranchas serem
            // processadas.
            _AplicarSettingsAvancados();

            // 5) Nomes resolvidos antes. Chave = Id da prancha, não o nome do arquivo: duas pranchas com o
            // mesmo nome de arquivo nunca se confundem.
            List<string> nomesArquivo = _ResolverNomes(pattern, int.MaxValue, out int nomesDuplicados);
            // Names are paired with sheets by position. If _ResolverNomes returns fewer names than
            // there are sheets, the remaining sheets use the fallback lambda below. Keying by
            // ElementId keeps two sheets with equal file names apart.
            var nomePorFolha = new Dictionary<ElementId, string>();
            for (int i = 0; i < selecionadas.Count && i < nomesArquivo.Count; i++)
                nomePorFolha[selecionadas[i].Id] = nomesArquivo[i];
            // Unresolved sheets take the pattern too, with no duplicate handling.
            Func<ViewSheet, string> nomeArquivo = sh =>
                nomePorFolha.TryGetValue(sh.Id, out string n) ? n : ExportUtils.ResolvePattern(_doc, pattern, sh);

            // 6) Lista de etapas da tela de progresso, na ordem em que são executadas.
            var updates = new List<string>();
            // Combined mode means PDF is on and "separate files" is off. Per-sheet steps exist
            // when PDFs are separate or DWG is on.
            bool combinado = doPdf && !separados;
            bool porPrancha = (doPdf && !combinado) || doDwg;
            if (porPrancha)
                foreach (var s in selecionadas)
                {
                    // Example with sheets A and B, separate PDFs, DWG and single DWG: the steps
                    // are "PDF: A", "DWG: A", "PDF: B", "DWG: B", "DWG único (2 pranchas)",
                    // "Finalizar". This matches the export order below.
                    string nome = nomeArquivo(s);
                    if (doPdf && !combinado) updates.Add("PDF: " + nome);
                    if (doDwg) updates.Add("DWG: " + nome);
                }
            // The combined PDF step is listed after all per-sheet DWG steps because it runs after
            // that loop.
            if (combinado)
                updates.Add("PDF combinado (" + selecionadas.Count + " pranchas)");
            // txtUnico doubles as the step key for the progress calls further down, so both must
            // stay the same string.
            string txtUnico = "DWG único (" + selecionadas.Count + " pranchas)";
            if (dwgUnicoAlvo) updates.Add(txtUnico);
            updates.Add("Finalizar");

            // Counts files: 1 for a combined PDF, one per sheet for separate PDFs, plus one per
            // sheet for DWG. With 4 sheets, separate PDF and DWG, the total is 8.
            int estimarTotal = (combinado ? 1 : doPdf ? selecionadas.Count : 0)
                               + (doDwg ? selecionadas.Count : 0);
            // Example: 4 sheets with PDF, DWG and single DWG give 8 × 2.5 = 20 plus 5 × 4 = 20, so
            // 40 s. The minimum is 8 s; 30 sheets with PDF and DWG give 150 s, shown as "2 min
            // 30s".
            int estimarSeg = Math.Max(8, (int)(estimarTotal * 2.5) + (dwgUnicoAlvo ? 5 * selecionadas.Count : 0));
            string tempoTxt = estimarSeg >= 60
                ? (estimarSeg / 60) + " min " + (estimarSeg % 60) + "s"
                : estimarSeg + "s";

            // Both stay null if the progress screen fails to open. Every later call uses ?. so the
            // export still runs without progress or cancellation.
            Artemis.FrontEnd.TelaCarregamento.TelaCarregamentoPage tela = null;
            Window telaWindow = null;
            // Locks the window's UI for the whole export; it is released in the finally block and
            // again after the screen closes.
            _Exportando(true);
            try
            {
                tela = new Artemis.FrontEnd.TelaCarregamento.TelaCarregamentoPage(
                    "Exportando " + selecionadas.Count + " prancha(s)", "Tempo estimado: " + tempoTxt);
                tela.DefinirInfoCard(
                    "Aguarde, pode levar um tempo",
                    dwgUnicoAlvo
                        ? "Estamos exportando suas pranchas e, no fim, juntando todos os DWGs num arquivo único (uma folha por prancha)."
                        : "Estamos exportando seus arquivos. Cada prancha vira um arquivo separado.");

                // The step list is registered right after opening, so every later
                // IniciarVista/ConcluirVista/Avancar call must use one of these exact strings.
                telaWindow = tela.AbrirComoJanela();
                tela.DefinirTotal(updates.Count);
                tela.RegistrarVistas(updates);
                tela.IniciarCronometroVivo();
            }
            catch { }

            // This list holds both "ERRO" lines and "OK:" summaries. Only the lines starting with
            // "ERRO" reach the final dialog.
            var erros                = new List<string>();
            int okPdf                = 0;

            // Textos em que a correção de "Todas maiúsculas" não pôde ser aplicada.
            var naoTocadosMaiusculas = new List<string>();

            // Durante a exportação, os diálogos do Revit são respondidos com OK automaticamente;
            // o handler é desinscrito no fim da exportação.
            EventHandler<Autodesk.Revit.UI.Events.DialogBoxShowingEventArgs> abrirCaixas = null;
            // Without a UI application no handler is attached, so Revit dialogs raised during the
            // export are left for the user to answer.
            if (_uiApp != null)
            {
                // Every Revit dialog shown during the export is answered with the numeric value of
                // MessageBoxResult.OK, so no prompt stops the batch.
                abrirCaixas = (s, e) =>
                {
                    try { e.OverrideResult((int)System.Windows.MessageBoxResult.OK); } catch { }
                };
                try { _uiApp.DialogBoxShowing += abrirCaixas; } catch { }
            }

            // Entrega do DWG: uma exportação por prancha e, se pedido, o DWG único no fim.
            EntregaDwgPranchas<ViewSheet> dwgUnicoEntrega = null;
            try
            {
                // The entry object is built only when DWG is on. It receives callbacks that
                // prepare and name each sheet's DWG, and it shares naoTocadosMaiusculas with the
                // PDF exporter.
                if (doDwg)
                    dwgUnicoEntrega = new EntregaDwgPranchas<ViewSheet>(
                        selecionadas, pastaDwg, _settings, dwgUnicoAlvo,
                        (sh, st) => Artemis.FrontEnd.ExportarPranchasFE.ExportarPranchasPre.PrepararDwgSheet(_doc, sh, st, pastaDwg, nomeArquivo, naoTocadosMaiusculas),
                        (sh, st, pasta) => Artemis.FrontEnd.ExportarPranchasFE.ExportarPranchasPre.NomeDwgSheet(_doc, sh, st, pasta, nomeArquivo, naoTocadosMaiusculas),
                        sh => sh.SheetNumber,
                        sh => sh.SheetNumber + " - " + sh.Name,
                        nomeArquivo,
                        DwgUnicoJuntador.CaminhoLog);

                // && binds tighter than ||, so this equals porPrancha: loop when PDFs are separate
                // or DWG is on.
                if (doPdf && !combinado || doDwg)
                {
                    foreach (var sheet in selecionadas)
                    {
                        // Cancellation is checked before each sheet and after each file, so the
                        // current file always finishes before the loop stops.
                        if (tela?.Cancelado == true) break;

                        string nome = nomeArquivo(sheet);

                        if (doPdf && !combinado)
                        {
                            string desc = "PDF: " + nome;
                            try { tela?.IniciarVista(desc); } catch { }
                            bool falhou = false;
                            try
                            {
                                // Each separate PDF is one call with a single-sheet list and true
                                // as the fifth argument; the combined call below passes all sheets
                                // and false.
                                PdfExporter.Export(_doc,
                                                   new List<ViewSheet> { sheet },
                                                   pastaPdf,
                                                   pattern,
                                                   true,
                                                   _settings,
                                                   naoTocadosMaiusculas,
                                                   nomeArquivo);
                                // okPdf counts only calls that returned without throwing; a
                                // failure adds an "ERRO PDF" line with the sheet number instead.
                                okPdf++;
                            }
                            catch (Exception ex)
                            {
                                falhou = true;
                                erros.Add("ERRO PDF " + sheet.SheetNumber + ": " + ex.Message);
                            }
                            // The step is closed and advanced whether the file succeeded or
                            // failed, so the progress total still adds up.
                            try { tela?.ConcluirVista(desc, 0, falhou); tela?.Avancar(desc); } catch { }
                            if (tela?.Cancelado == true) break;
                        }

                        if (dwgUnicoEntrega != null)
                        {
                            string desc = "DWG: " + nome;
                            try { tela?.IniciarVista(desc); } catch { }
                            // A null return means the sheet's DWG was delivered; any other value
                            // is the error text and goes into the list as returned.
                            string erroDwg = dwgUnicoEntrega.ExportarPrancha(sheet);
                            if (erroDwg != null) erros.Add(erroDwg);
                            try { tela?.ConcluirVista(desc, 0, erroDwg != null); tela?.Avancar(desc); } catch { }
                            if (tela?.Cancelado == true) break;
                        }

                    }
                }

                // PDF combinado: todas pranchas em um arquivo só
                if (combinado)
                {
                    // A combined PDF is skipped if the user cancelled during the DWG loop.
                    if (tela?.Cancelado != true)
                    {
                        string combDesc = "PDF combinado (" + selecionadas.Count + " pranchas)";
                        try { tela?.IniciarVista(combDesc); } catch { }
                        bool combFalhou = false;
                        try
                        {
                            PdfExporter.Export(_doc,
                                               selecionadas,
                                               pastaPdf,
                                               pattern,
                                               false,
                                               _settings,
                                               naoTocadosMaiusculas,
                                               nomeArquivo);
                            // The success message goes into the same list as errors, with an "OK:"
                            // prefix so the error filter skips it.
                            erros.Add("OK: 1 PDF combinado em\n   " + pastaPdf);
                        }
                        catch (Exception ex)
                        {
                            combFalhou = true;
                            erros.Add("ERRO PDF: " + ex.Message);
                        }
                        try { tela?.ConcluirVista(combDesc, 0, combFalhou); tela?.Avancar(combDesc); } catch { }
                    }
                }

                // Conclui o DWG único, com o progresso real por folha.
                if (dwgUnicoEntrega != null && dwgUnicoEntrega.UnicoPedido)
                {
                    // Cancellation is read before Concluir. If the user already cancelled, the
                    // step is not started or closed on screen, but Concluir still runs with the
                    // cancel predicate.
                    bool unicoCancelado = tela?.Cancelado == true;
                    if (!unicoCancelado)
                        try { tela?.IniciarVista(txtUnico); } catch { }
                    // Each progress callback is passed to the map. Only when TryRegistrar accepts
                    // it are all known per-index percentages pushed to the screen under the
                    // txtUnico step.
                    var mapaPct = new MapaPctDwgUnico(); // % real por folha
                    erros.AddRange(dwgUnicoEntrega.Concluir(
                        (atual, total, sh) =>
                        {
                            if (tela == null) return;
                            try
                            {
                                if (mapaPct.TryRegistrar(atual, total, sh))
                                    foreach (var kv in mapaPct.PctPorIndice())
                                        tela.DefinirPctReal(txtUnico, kv.Key, kv.Value);
                            }
                            catch { }
                        },
                        () => tela?.Cancelado == true));
                    if (!unicoCancelado)
                    {
                        try
                        {
                            // The step is marked failed when the single DWG was requested but
                            // UnicoGerado is false.
                            tela?.ConcluirVista(txtUnico, 0, !dwgUnicoEntrega.UnicoGerado);
                            tela?.Avancar(txtUnico);
                        }
                        catch { }
                    }
                }
            }
            finally
            {
                // Desinscreve o handler, libera a entrega do DWG e a UI.
                if (_uiApp != null && abrirCaixas != null) { try { _uiApp.DialogBoxShowing -= abrirCaixas; } catch { } }
                // Disposal happens in finally after the dialog handler is removed, so both occur
                // even when an export call throws. Entregues is read after this.
                try { dwgUnicoEntrega?.Dispose(); } catch { }
                _Exportando(false);
            }

            // Resumos
            if (okPdf > 0)
                erros.Add("OK: " + okPdf + " PDF(s) exportado(s) em\n   " + pastaPdf);
            // The DWG summary counts sheets delivered by the entry object, not loop iterations.
            int entregues = dwgUnicoEntrega != null ? dwgUnicoEntrega.Entregues : 0;
            if (entregues > 0)
                erros.Add("OK: " + entregues + " DWG(s) exportado(s) em\n   " + pastaDwg);

            // A cancelled export skips the "Finalizar" step, leaves ExecutouExportacao false and
            // shows no summary dialogs.
            bool cancelado = tela?.Cancelado == true;
            if (!cancelado)
            {
                // Finalizar: último item da lista.
                try
                {
                    tela?.IniciarVista("Finalizar");
                    // "Finalizar" is closed immediately with 0.1 as its second argument and no
                    // failure, as the last registered step.
                    tela?.ConcluirVista("Finalizar", 0.1, false);
                    tela?.Avancar("Finalizar");
                }
                catch { }
            }

            // The screen is ended before its window is closed; each call is guarded so a failure
            // in one does not block the other.
            try { tela?.Encerrar(); } catch { }
            try { telaWindow?.Close(); } catch { }

            // Libera a UI manualmente
            _Exportando(false);

            // Só marca como executada quando a exportação não foi cancelada.
            ExecutouExportacao = !cancelado;

            if (cancelado) return;

            // 8) Erros: lista dos arquivos que não foram exportados.
            var erros2 = erros.Where(r => r.StartsWith("ERRO", StringComparison.OrdinalIgnoreCase)).ToList();
            // The dialog appears only when at least one "ERRO" line exists. Above 12 lines, the
            // full list is also passed as joined text under Detalhes.
            if (erros2.Count > 0)
            {
                DialogoAviso.Alerta(this,
                    "Confira a lista abaixo e exporte essas pranchas de novo.",
                    erros2.Count == 1 ? "1 arquivo não foi exportado" : erros2.Count + " arquivos não foram exportados",
                    new OpcoesAviso
                    {
                        Itens = erros2,
                        MaxItens = 12,
                        Detalhes = erros2.Count > 12 ? string.Join("\n", erros2) : null,
                        RotuloDetalhes = "Mostrar a lista completa"
                    });
            }

            // Textos em que a correção de maiúsculas não pôde ser aplicada: o usuário confere no PDF/DWG
            // exportado (os textos no projeto ficam intactos).
            var naoTocados = MaiusculasCore.ResumirAvisos(naoTocadosMaiusculas);
            // Texts where the uppercase correction could not be applied are summarised by
            // MaiusculasCore. An informational dialog appears only when the summary is not empty,
            // after the error dialog.
            if (naoTocados.Count > 0)
                DialogoAviso.Info(this,
                    "Os arquivos foram exportados, mas a correção de \"Todas maiúsculas\" não pôde ser aplicada "
                    + (naoTocados.Count == 1 ? "no caso abaixo" : "nos " + naoTocados.Count + " casos abaixo")
                    + ". Se precisar, confira esses textos no PDF/DWG. O projeto não foi alterado.",
                    "Alguns textos podem sair com acento minúsculo",
                    new OpcoesAviso { Itens = naoTocados, MaxItens = 12 });
        }

        /// <summary>
        /// Janela moderna para decidir onde salvar o DWG quando PDF também está marcado.
        /// 3 opções: mesma pasta do PDF (default), outra pasta, ou subpasta PDF/+DWG/.
        /// </summary>
        private DwgPastaEscolha _PerguntarPastaDwg(string pastaPdf)
        {
            // Borderless transparent window so the rounded Border below forms the visible frame.
            // Dragging comes from MouseLeftButtonDown and cancelling from Escape.
            var dlg = new Window
            {
                Title = "RaltaTix - Pasta para DWG",
                Width = 540,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                Owner = this,
                ShowInTaskbar = false
            };

            // Theme colours come from the window's brush helpers, so the dialog follows the same
            // palette as the main window.
            Border root = new Border
            {
                Background      = _BgCard(),
                BorderBrush     = _BordaForte(),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(12),
                Padding         = new Thickness(24, 22, 24, 20),
                Effect          = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color       = System.Windows.Media.Color.FromRgb(0, 0, 0),
                    BlurRadius  = 24,
                    ShadowDepth = 0,
                    Opacity     = 0.35
                }
            };
            // Re-run on Loaded and on every size change, because SizeToContent.Height can change
            // the height after the first layout.
            root.Loaded      += delegate { Artemis.FrontEnd.Compartilhado.JanelaHelper.TravarDentroDaTela(dlg); };
            root.SizeChanged += delegate { Artemis.FrontEnd.Compartilhado.JanelaHelper.TravarDentroDaTela(dlg); };

            StackPanel panel = new StackPanel();

            panel.Children.Add(new TextBlock
            {
                Text = "Onde salvar o arquivo DWG?",
                Foreground = _Texto(),
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 6)
            });
            panel.Children.Add(new TextBlock
            {
                Text = "Voce esta exportando PDF e DWG ao mesmo tempo. Escolha o destino do DWG:",
                Foreground = _TextoDica(),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16)
            });

            // Estado interno do escolhido
            DwgPastaEscolha escolhaSelecionada = DwgPastaEscolha.MesmaPasta;

            List<Border> cards = new List<Border>();

            // All three cards share the cards list, and only this one starts selected.
            // _SelecionadoEm reads the choice from that list when Continuar is pressed.
            Border cardMesma = _CriarCardEscolha(
                titulo:    "Mesma pasta do PDF",
                detalhe:   "DWG e PDF saem juntos na pasta selecionada.",
                caminho:   pastaPdf,
                escolha:   DwgPastaEscolha.MesmaPasta,
                cards:     cards,
                selecionado: true);
            panel.Children.Add(cardMesma);

            Border cardOutra = _CriarCardEscolha(
                titulo:    "Outra pasta...",
                detalhe:   "Escolha uma pasta especifica para os DWGs.",
                caminho:   "",
                escolha:   DwgPastaEscolha.OutraPasta,
                cards:     cards);
            panel.Children.Add(cardOutra);

            // Example: with pastaPdf "C:\Saida" the card shows "C:\Saida\PDF  +  C:\Saida\DWG".
            Border cardSubpastas = _CriarCardEscolha(
                titulo:    "Criar subpastas separadas",
                detalhe:   "Cria duas pastas dentro da pasta selecionada: PDF/ e DWG/.",
                caminho:   Path.Combine(pastaPdf, "PDF") + "  +  " + Path.Combine(pastaPdf, "DWG"),
                escolha:   DwgPastaEscolha.SubpastasSeparadas,
                cards:     cards);
            panel.Children.Add(cardSubpastas);

            StackPanel botoes = new StackPanel
            {
                Orientation         = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin              = new Thickness(0, 8, 0, 0)
            };

            Button btnCancelar = new Button
            {
                Content      = "Cancelar",
                Padding      = new Thickness(16, 7, 16, 7),
                Margin       = new Thickness(0, 0, 8, 0),
                Background   = _BgCard(),
                BorderBrush  = _BordaForte(),
                BorderThickness = new Thickness(1),
                Foreground   = _Texto(),
                FontSize     = 12,
                Cursor       = System.Windows.Input.Cursors.Hand
            };
            // Parsed template with 8 px rounded corners and bound brushes; hovering changes the
            // border colour.
            btnCancelar.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
                    "<Border x:Name='b' Background='{TemplateBinding Background}' " +
                    "        BorderBrush='{TemplateBinding BorderBrush}' " +
                    "        BorderThickness='{TemplateBinding BorderThickness}' " +
                    "        CornerRadius='8' Padding='{TemplateBinding Padding}'>" +
                        "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
                    "</Border>" +
                    "<ControlTemplate.Triggers>" +
                        "<Trigger Property='IsMouseOver' Value='True'>" +
                            "<Setter TargetName='b' Property='BorderBrush' Value='#7355C8'/>" +
                        "</Trigger>" +
                    "</ControlTemplate.Triggers>" +
                "</ControlTemplate>");
            btnCancelar.Click += delegate { dlg.DialogResult = false; dlg.Close(); };
            botoes.Children.Add(btnCancelar);

            Button btnContinuar = new Button
            {
                Content         = "Continuar",
                Padding         = new Thickness(18, 7, 18, 7),
                Background      = _Roxo(),
                BorderThickness = new Thickness(0),
                Foreground      = Brushes.White,
                FontSize        = 12,
                FontWeight      = FontWeights.SemiBold,
                Cursor          = System.Windows.Input.Cursors.Hand
            };
            // The same template shape without a border. Hovering changes the background, and
            // foreground and weight are bound into the presenter.
            btnContinuar.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
                    "<Border x:Name='b' Background='{TemplateBinding Background}' " +
                    "        CornerRadius='8' Padding='{TemplateBinding Padding}'>" +
                        "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center' " +
                        "                  TextBlock.Foreground='{TemplateBinding Foreground}' " +
                        "                  TextBlock.FontWeight='{TemplateBinding FontWeight}'/>" +
                    "</Border>" +
                    "<ControlTemplate.Triggers>" +
                        "<Trigger Property='IsMouseOver' Value='True'>" +
                            "<Setter TargetName='b' Property='Background' Value='#5E4499'/>" +
                        "</Trigger>" +
                    "</ControlTemplate.Triggers>" +
                "</ControlTemplate>");
            // The choice is read only on Continuar, and a null selection falls back to MesmaPasta.
            btnContinuar.Click += delegate
            {
                dlg.DialogResult = true;
                escolhaSelecionada = _SelecionadoEm(cards) ?? DwgPastaEscolha.MesmaPasta;
                dlg.Close();
            };
            botoes.Children.Add(btnContinuar);

            panel.Children.Add(botoes);

            root.Child = panel;
            dlg.Content = root;

            dlg.MouseLeftButtonDown += delegate { try { dlg.DragMove(); } catch { } };
            dlg.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Escape closes with DialogResult false, the same as Cancelar.
                if (e.Key == Key.Escape) { dlg.DialogResult = false; dlg.Close(); }
            };

            try
            {
                // The process main window handle is used as owner only when neither a WPF owner
                // nor a native owner is already set.
                var helper = new WindowInteropHelper(dlg);
                if (dlg.Owner == null && helper.Owner == IntPtr.Zero)
                    helper.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            }
            catch { }

            // Cancel, Escape or closing leaves escolhaSelecionada at its initial MesmaPasta, so
            // the caller gets MesmaPasta in those cases too.
            dlg.ShowDialog();

            return escolhaSelecionada;
        }

        /// <summary>
        /// Adiciona um quadro-chave spline à animação, com curva opcional.
        /// </summary>
        internal static void AdicionarQuadroSpline(System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames anim, double v, double pct, System.Windows.Media.Animation.KeySpline e = null)
        {
            // pct is a fraction of the animation's duration for KeyTime.FromPercent, for example
            // 0.5 for halfway. Without a KeySpline the frame uses the default linear spline.
            if (e == null) anim.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(v, System.Windows.Media.Animation.KeyTime.FromPercent(pct)));
            else anim.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(v, System.Windows.Media.Animation.KeyTime.FromPercent(pct), e));
        }
    }
}
