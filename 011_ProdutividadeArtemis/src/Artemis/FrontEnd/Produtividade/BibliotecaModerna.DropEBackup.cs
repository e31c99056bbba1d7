/*
 * Runs the library window's insert, drag-and-drop, backup/restore and library-management actions
 * against the Revit project and the library folders. A drop enters through ExecutarDrop, which
 * wraps _ExecutarDropNucleo with the loading veil and a timed log. The core sends the item to the
 * system, view-template, model or image flow, or loads a family in a transaction and enters
 * placement. Each Revit operation resets _avisosSuprimidos, calls _LigarSupressor before the call
 * and _DesligarSupressor in a finally. Backup and restore work on a pool thread and post progress
 * and results back through Dispatcher.BeginInvoke. The management actions return early while
 * OcupadoComApi is set, and after changing folders or categories they clear _categoriaAtiva and
 * call _RecarregarTudo so the grid rebuilds.
 */
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Artemis.FrontEnd.Produtividade;
using ProdutividadeArtemis.Biblioteca;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfGrid = System.Windows.Controls.Grid;
using WpfImage = System.Windows.Controls.Image;
using WpfMessageBox = System.Windows.MessageBox;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfPanel = System.Windows.Controls.Panel;
using WpfWindow = System.Windows.Window;

namespace Artemis.FrontEnd.Produtividade
{
    /// <summary>
    /// Biblioteca — janela WPF da biblioteca de famílias, modelos de
    /// vista e sistemas. Inserir (botão ou arrastar para a vista) é o
    /// que carrega o item no projeto.
    /// </summary>
    public partial class BibliotecaModerna : WpfWindow
    {
        /// <summary>
        /// Saves view templates from the open project as a library set through three dialogs in a
        /// row: pick templates, name the set, pick a category. Cancelling any of them returns
        /// before anything is written. Only after all three does it call
        /// BibliotecaAction.SalvarModelosDeVista, then reset the filters so the new set shows.
        /// </summary>
        public void FluxoSalvarVistas(UIDocument uidoc, UIApplication app)
        {
            try
            {
                // A project with no view templates gets a message and ends here, before any dialog
                // is built.
                List<View> vistas = BibliotecaAction.ListarModelosDeVista(uidoc.Document);
                if (vistas.Count == 0)
                {
                    BibMsg.Show("O projeto não tem modelos de vista.", "RaltaTix — Biblioteca");
                    return;
                }
                // The dialog gets name/Id pairs, so the selection comes back in dlg.Selecionados
                // as ElementIds rather than names.
                var dlg = new SelecionarTiposDialog("Modelos de vista — escolha os templates",
                    vistas.Select(v => new KeyValuePair<string, ElementId>(v.Name, v.Id)).ToList(),
                    "Salvar modelos");
                // The interop block below assigns the main process window as native owner only
                // when neither the WPF owner nor a native owner is set; any exception there is
                // swallowed so the flow continues.
                dlg.Owner = this;
                try
                {
                    var wih = new System.Windows.Interop.WindowInteropHelper(dlg);
                    if (dlg.Owner == null && wih.Owner == IntPtr.Zero)
                        wih.Owner = Process.GetCurrentProcess().MainWindowHandle;
                }
                catch { }
                // Cancelling, or confirming with nothing ticked, ends the flow with no change.
                if (!dlg.ShowDialog().GetValueOrDefault() || dlg.Selecionados.Count == 0) return;

                // The suggested set name is the first chosen template's name plus a count of the
                // others; e.g. three selected with the first named "Piso" gives "Piso +2". If the
                // Id isn't found the name part stays empty.
                string sugestao = "";
                try
                {
                    View primeira = vistas.FirstOrDefault(v => v.Id == dlg.Selecionados[0]);
                    sugestao = primeira != null ? primeira.Name : "";
                    if (dlg.Selecionados.Count > 1) sugestao += " +" + (dlg.Selecionados.Count - 1);
                }
                catch { }
                // The category dialog is reused as a free-text prompt: an empty list and the
                // suggestion as the preset value, and the typed text comes back in Categoria.
                var dlgNome = new EscolherCategoriaDialog("Nome do conjunto (ex.: Templates NORVALE HID):",
                    new System.Collections.Generic.List<string>(), sugestao, false, null);
                dlgNome.Owner = this;
                try
                {
                    var wih = new System.Windows.Interop.WindowInteropHelper(dlgNome);
                    if (dlgNome.Owner == null && wih.Owner == IntPtr.Zero)
                        wih.Owner = Process.GetCurrentProcess().MainWindowHandle;
                }
                catch { }
                // A blank or whitespace-only name aborts the save.
                if (!dlgNome.ShowDialog().GetValueOrDefault() || string.IsNullOrWhiteSpace(dlgNome.Categoria)) return;

                var dlgCat = new EscolherCategoriaDialog("Salvar na categoria:",
                    BibliotecaAction.ListarCategorias(), "Modelos de Vista", false, null);
                dlgCat.Owner = this;
                try
                {
                    var wih = new System.Windows.Interop.WindowInteropHelper(dlgCat);
                    if (dlgCat.Owner == null && wih.Owner == IntPtr.Zero)
                        wih.Owner = Process.GetCurrentProcess().MainWindowHandle;
                }
                catch { }
                if (!dlgCat.ShowDialog().GetValueOrDefault()) return;

                // The wait cursor and the suppressor are switched back in the finally, so a failed
                // save never leaves either active.
                Cursor = Cursors.Wait;
                // The suppressed-warning count is zeroed before each operation so it reflects only
                // this run.
                _avisosSuprimidos = 0; _LigarSupressor(app);
                try
                {
                    BibliotecaAction.SalvarModelosDeVista(uidoc.Document, dlg.Selecionados,
                        dlgNome.Categoria, dlgCat.Categoria);
                }
                finally { _DesligarSupressor(app); Cursor = Cursors.Arrow; }

                // The saved category becomes active and the tag filters and search text are
                // cleared, so the rebuilt grid shows the new set.
                _categoriaAtiva = dlgCat.Categoria;
                _etiquetasAtivas.Clear();
                if (_txtBusca != null) _txtBusca.Text = "";
                _RecarregarTudo();
                // The count in the footer is the number of templates chosen in the dialog, not a
                // count returned by the save.
                _lblResumoRodape.Text = "\"" + dlgNome.Categoria + "\" salvo ("
                                        + dlg.Selecionados.Count + " modelo(s) de vista)  ✓";
            }
            catch (Exception ex)
            {
                // The cursor is reset here too so every exit through the catch ends with the
                // arrow, even when it is already set.
                Cursor = Cursors.Arrow;
                BibMsg.Show("Erro: " + ex.Message, "RaltaTix — Biblioteca");
            }
        }

        // Inserir os modelos de vista: copia os templates para o projeto.
        public void FluxoInserirVistas(UIDocument uidoc, UIApplication app, ItemBiblioteca item)
        {
            // A null item returns silently, with no message.
            if (item == null) return;
            try
            {
                Cursor = Cursors.Wait;
                _avisosSuprimidos = 0; _LigarSupressor(app);
                int copiadas;
                // copiadas is assigned only when the call returns; if it throws, the finally still
                // runs and control jumps to the catch, skipping the footer update.
                try { copiadas = BibliotecaAction.CarregarModelosDeVistaNoProjeto(uidoc.Document, item.CaminhoArquivo); }
                finally { _DesligarSupressor(app); Cursor = Cursors.Arrow; }
                _lblResumoRodape.Text = "\"" + item.Nome + "\": " + copiadas + " modelo(s) de vista copiados  ✓";
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Arrow;
                BibMsg.Show("Erro ao carregar os modelos de vista: " + ex.Message, "RaltaTix — Biblioteca");
            }
        }

        // Inserir o sistema: cria os tipos no projeto e, se criou algum,
        // abre o comando de desenho de tubulação.
        public void FluxoInserirSistema(UIDocument uidoc, UIApplication app, ItemBiblioteca item)
        {
            // A null item returns silently, with no message.
            if (item == null) return;
            try
            {
                Cursor = Cursors.Wait;
                _avisosSuprimidos = 0; _LigarSupressor(app);
                int tipos;
                // CarregarSistemaNoProjeto returns how many types ended up in the project; the
                // finally switches the suppressor and cursor back before that number is used.
                try { tipos = BibliotecaAction.CarregarSistemaNoProjeto(uidoc.Document, item.CaminhoArquivo); }
                finally { _DesligarSupressor(app); Cursor = Cursors.Arrow; }
                // The pipe command is posted only when at least one type exists. Revit runs a
                // posted command after the current API call returns, and a failure to post is
                // ignored so the footer still updates.
                if (tipos > 0)
                {
                    try { app.PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.Pipe)); }
                    catch { }
                }
                _lblResumoRodape.Text = "Sistema \"" + item.Nome + "\": " + tipos + " tipo(s) no projeto — desenhe a tubulação  ✓";
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Arrow;
                BibMsg.Show("Erro ao carregar o sistema: " + ex.Message, "RaltaTix — Biblioteca");
            }
        }

        /// <summary>
        /// Entry point for a drop on a view. Only family items open the loading veil, and veuAberto
        /// records whether it actually came up so the finally closes it only in that case. The
        /// stopwatch times the whole drop for the log.
        /// </summary>
        public void ExecutarDrop(ItemBiblioteca it, UIDocument uidoc)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            BibliotecaModerna.VeuCargaBiblioteca.Diario("-> drop: \"" + (it != null ? it.Nome : "?") + "\"");

            // Drop de família abre o véu de carga; Abrir informa se ele subiu.
            bool veuAberto = false;
            try
            {
                // With no veil instance, or for non-family items, veuAberto stays false and
                // nothing is shown.
                if (it != null && it.Tipo == TipoItem.Familia && _veuCarga != null)
                    veuAberto = _veuCarga.Abrir("arrastar \"" + it.Nome + "\"");
            }
            catch (Exception exVeu)
            {
                veuAberto = false;   // veu é cosmético — falha não pode abortar o drop
                BibliotecaModerna.VeuCargaBiblioteca.Diario(
                    "   veu nao subiu no drop (o drop segue): " + exVeu.GetType().Name + ": " + exVeu.Message);
            }

            // The try/finally closes the veil and writes the exit log on every exit; an exception
            // from the core still propagates to the caller after that.
            try { _ExecutarDropNucleo(it, uidoc); }
            finally
            {
                // The family path already calls FecharVeuCarga before placement; this call still
                // runs whenever veuAberto is true.
                if (veuAberto) FecharVeuCarga("fim do drop");
                BibliotecaModerna.VeuCargaBiblioteca.Diario(
                    "<- drop em " + sw.ElapsedMilliseconds + " ms");
            }
        }

        /// <summary>
        /// Sends the item on by state and type, first match wins: a remote item not yet downloaded,
        /// then Modelo with Conteudo "sistema", then "vistas", any other Modelo, Imagem, and
        /// otherwise a family load.
        /// </summary>
        private void _ExecutarDropNucleo(ItemBiblioteca it, UIDocument uidoc)
        {
            UIApplication app = uidoc.Application;

            // Item remoto ainda não baixado: baixa em segundo plano e, ao
            // terminar, pede a carga do item.
            if (it.EhRemoto && !BibliotecaRemota.ArquivoBaixado(it))
            {
                // The download branch returns at once; the drop finishes and ExecutarDrop closes
                // the veil while the download keeps running in the background.
                _lblResumoRodape.Text = "☁ Baixando \"" + it.Nome + "\" — entra no modo de inserção assim que terminar…";
                BibliotecaModerna.VeuCargaBiblioteca.Diario("   drop de item nao baixado: segue pelo download async");
                var alvo = it;
                // The document and a stopwatch are captured at drop time, because the continuation
                // runs later on another thread.
                var docDrop = uidoc.Document;   // só usado para re-chaveamento
                var swDrop = Stopwatch.StartNew();
                BibliotecaRemota.BaixarArquivoAsync(alvo, null)
                    .ContinueWith(t =>
                    {
                        // t.Result is read only when the task ran to completion, so a faulted or
                        // cancelled download becomes cam == null instead of throwing here; a null
                        // result is treated the same way.
                        string cam = t.Status == TaskStatus.RanToCompletion ? t.Result : null;
                        // UI fields are touched only inside BeginInvoke, since the continuation
                        // runs on a pool thread.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (cam == null)
                            {
                                _lblResumoRodape.Text =
                                    "⚠ Não foi possível baixar \"" + alvo.Nome + "\" — verifique a conexão e tente de novo.";
                                return;
                            }
                            // Download demorou mais de 60s: não insere sozinho —
                            // o usuário arrasta de novo quando quiser inserir.
                            if (swDrop.Elapsed.TotalSeconds > 60)
                            {
                                _lblResumoRodape.Text =
                                    "☁ \"" + alvo.Nome + "\" baixado — arraste de novo para inserir.";
                                return;
                            }
                            // _docEsperadoDoDrop is set before _PedirCarregar so the suppressor is
                            // keyed to the document captured at drop time.
                            _docEsperadoDoDrop = docDrop;   // re-chaveia o supressor pelo
                                                            // documento que VAI carregar
                            _PedirCarregar(new List<ItemBiblioteca> { alvo }, true);
                        }));
                    });
                return;
            }

            // Conteudo is compared with exact, case-sensitive strings; any other value on a Modelo
            // falls to FluxoInserirModelo.
            if (it.Tipo == TipoItem.Modelo && it.Conteudo == "sistema")
            {
                FluxoInserirSistema(uidoc, app, it);
                return;
            }
            if (it.Tipo == TipoItem.Modelo && it.Conteudo == "vistas")
            {
                FluxoInserirVistas(uidoc, app, it);
                return;
            }
            if (it.Tipo == TipoItem.Modelo)
            {
                FluxoInserirModelo(uidoc, app, it);
                return;
            }
            if (it.Tipo == TipoItem.Imagem)
            {
                FluxoInserirImagem(uidoc, app, it);
                return;
            }

            // Família: carrega no projeto e entra no modo de colocar.
            _avisosSuprimidos = 0;
            _LigarSupressor(app);
            Family fam;
            try
            {
                // If CarregarNoProjeto throws, the using disposes the started transaction without
                // Commit, which rolls it back in the Revit API.
                using (var t = new Transaction(uidoc.Document, "Artemis — Carregar Família (drag)"))
                {
                    t.Start();
                    BibliotecaAction.CarregarNoProjeto(uidoc.Document, it.CaminhoArquivo, out fam);
                    t.Commit();
                }
                // Carimbo de notificação no drag & drop.
                // Com try/catch isolado: falha de carimbo não derruba o insert principal.
                if (fam != null && it.EhRemoto && it.Tipo == TipoItem.Familia)
                {
                    try
                    {
                        using (var t2 = new Transaction(uidoc.Document, "Artemis — Carimbo Biblioteca"))
                        {
                            t2.Start();
                            CarimbosAx.Registrar(uidoc.Document, new System.Collections.Generic.List<ItemBiblioteca> { it });
                            t2.Commit();
                        }
                    }
                    catch { /* carimbo é notificação, não bloqueia o load */ }
                }
            }
            finally { _DesligarSupressor(app); }
            // When no family comes back, nothing is placed and the footer is left as it was; the
            // veil is still closed by ExecutarDrop's finally.
            if (fam != null)
            {
                // The veil is closed before placement because ColocarFamilia waits for the user's
                // clicks in the view.
                FecharVeuCarga("drop: familia carregada, entrando no modo de insercao");
                _lblResumoRodape.Text = "\"" + it.Nome + "\" — clique para inserir (ESC encerra)";
                // The "inserida" label below is written only when ColocarFamilia returns, after
                // the user ends placement.
                ColocarFamilia(uidoc, fam);
                _lblResumoRodape.Text = "\"" + it.Nome + "\" inserida  ✓";
            }
        }

        // Drag & drop: o usuário arrasta o item da grade para a vista do
        // Revit e solta — DoDragDrop dispara o handler, que roda o mesmo
        // fluxo do Inserir (carrega a família e entra no modo colocar).
        private void _IniciarDrag(ItemBiblioteca it)
        {
            // Starts a Revit drag of a grid item. The drop itself is handled later through
            // ExecutarDrop, which checks again whether the file has been downloaded.
            try
            {
                // Item remoto ainda não baixado: o download começa já,
                // antes do drag.
                if (it.EhRemoto && !BibliotecaRemota.ArquivoBaixado(it))
                {
                    // The download task is not awaited and its result is dropped; starting it here
                    // gives it the drag time to finish before the drop.
                    BibliotecaRemota.BaixarArquivoAsync(it, null);   // inicia já, antes do drag
                    _lblResumoRodape.Text = "☁ Baixando \"" + it.Nome + "\" (" + it.TamanhoFormatado()
                                            + ") — solte na vista para inserir…";
                }
                else
                {
                    _lblResumoRodape.Text = "Solte na vista do Revit para inserir \"" + it.Nome + "\"…";
                }
                // The item is the drag payload and BibliotecaDropHandler receives the drop; if the
                // drag can't start, the exception text goes to the footer.
                UIApplication.DoDragDrop(it, new BibliotecaDropHandler());
            }
            catch (Exception ex)
            {
                _lblResumoRodape.Text = "Arrastar indisponível: " + ex.Message;
            }
        }

        // ------------------------------------------------------------
        // Backup / Restauração das personalizações do plugin
        // ------------------------------------------------------------
        private void _CriarBackup()
        {
            try
            {
                // The default file name carries today's date as yyyy-MM-dd.
                var dlg = new SaveFileDialog
                {
                    Title = "Criar backup RaltaTix",
                    Filter = "Backup RaltaTix (*.zip)|*.zip",
                    FileName = "RaltaTix-Backup-" + DateTime.Now.ToString("yyyy-MM-dd") + ".zip"
                };
                if (!dlg.ShowDialog(this).GetValueOrDefault()) return;

                string destino = dlg.FileName;
                _lblResumoRodape.Text = "Gerando backup…";

                // The one-element array is shared by the progress callback and the final message;
                // Interlocked keeps the increments atomic when the callback runs off the UI
                // thread.
                int[] contador = new int[1];
                Task.Run(() =>
                {
                    // BackupArtemis.Criar returns null on success or an error text, which picks
                    // the branch below.
                    string erro = BackupArtemis.Criar(destino, arq =>
                    {
                        int n = System.Threading.Interlocked.Increment(ref contador[0]);
                        // Only every 25th file posts a progress update: with 60 files the footer
                        // shows 25 and 50, then the final message shows 60.
                        if (n % 25 == 0)
                            Dispatcher.BeginInvoke(new Action(() =>
                                _lblResumoRodape.Text = "Backup: " + n + " arquivo(s)… (" + arq + ")"));
                    });
                    // The result is posted to the Dispatcher because this lambda runs on a pool
                    // thread.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (erro != null)
                        {
                            _lblResumoRodape.Text = "⚠ Backup falhou.";
                            Artemis.FrontEnd.Shared.DialogHelper.Aviso("Backup",
                                "Erro ao gerar o backup:\n" + erro, true, this);
                        }
                        else
                        {
                            string tam = "";
                            // Size in MB is bytes / 1048576 with one decimal; e.g. 3,670,016 bytes
                            // gives "3.5 MB". If reading the file fails, the size is left out.
                            try { tam = " · " + (new FileInfo(destino).Length / 1048576.0).ToString("0.0") + " MB"; }
                            catch { }
                            _lblResumoRodape.Text = "✔ Backup criado (" + contador[0] + " arquivo(s)" + tam + ").";
                            Artemis.FrontEnd.Shared.DialogHelper.Aviso("Backup concluído",
                                contador[0] + " arquivo(s)" + tam + " em:\n\n" + destino
                                + "\n\nInclui: preferências do plugin, personalizações da Biblioteca"
                                + " RaltaTix (itens pessoais/editados, favoritos, categorias) e as"
                                + " suas bibliotecas locais.\n\nA sessão de login NÃO entra no backup"
                                + " — na máquina nova, basta fazer login de novo.", false, this);
                        }
                    }));
                });
            }
            catch (Exception ex)
            {
                // This catch covers the dialog and starting the task; code inside Task.Run runs
                // outside this handler.
                BibMsg.Show("Erro: " + ex.Message, "RaltaTix — Biblioteca");
            }
        }

        /// <summary>
        /// Restores a backup zip after the user confirms overwriting the current settings, on a
        /// pool thread with the same every-25-files progress pattern as _CriarBackup.
        /// </summary>
        private void _RestaurarBackup()
        {
            try
            {
                var dlg = new OpenFileDialog
                {
                    Title = "Restaurar backup RaltaTix",
                    Filter = "Backup RaltaTix (*.zip)|*.zip"
                };
                if (!dlg.ShowDialog(this).GetValueOrDefault()) return;
                string origem = dlg.FileName;

                // Declining the confirmation ends the restore before any file is read.
                if (!Artemis.FrontEnd.Shared.DialogHelper.Confirmar("Restaurar backup",
                    "As preferências e personalizações ATUAIS serão sobrescritas pelas do backup.\n\n"
                    + "As bibliotecas voltam para os caminhos originais; se um caminho não existir mais"
                    + " (ex.: outro drive), elas vão para Documentos\\RaltaTix Bibliotecas Restauradas.",
                    "Restaurar", "Cancelar", true, this))
                    return;

                _lblResumoRodape.Text = "Restaurando backup…";
                int[] contador = new int[1];
                Task.Run(() =>
                {
                    // BackupArtemis.Restaurar returns null on success or an error text.
                    string erro = BackupArtemis.Restaurar(origem, arq =>
                    {
                        int n = System.Threading.Interlocked.Increment(ref contador[0]);
                        if (n % 25 == 0)
                            Dispatcher.BeginInvoke(new Action(() =>
                                _lblResumoRodape.Text = "Restaurando: " + n + " arquivo(s)…"));
                    });
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (erro != null)
                        {
                            _lblResumoRodape.Text = "⚠ Restauração falhou.";
                            Artemis.FrontEnd.Shared.DialogHelper.Aviso("Restaurar backup",
                                "Erro ao restaurar:\n" + erro, true, this);
                        }
                        else
                        {
                            // The active category and its source are cleared because the restored
                            // data may not contain them, then the whole grid is rebuilt.
                            _categoriaAtiva = null;
                            _fonteCategoriaAtiva = null;
                            _RecarregarTudo();
                            _lblResumoRodape.Text = "✔ Backup restaurado (" + contador[0] + " arquivo(s)).";
                            Artemis.FrontEnd.Shared.DialogHelper.Aviso("Backup restaurado",
                                contador[0] + " arquivo(s) restaurado(s) — preferências, personalizações"
                                + " e bibliotecas recuperadas.\n\nJanelas do plugin já abertas podem"
                                + " precisar ser reabertas para refletir as preferências.", false, this);
                        }
                    }));
                });
            }
            catch (Exception ex)
            {
                BibMsg.Show("Erro: " + ex.Message, "RaltaTix — Biblioteca");
            }
        }

        // ------------------------------------------------------------
        // Gestão de bibliotecas pelo usuário
        // ------------------------------------------------------------

        // Cria a pasta real em disco onde o usuário escolher e deixa ela
        // como a pasta da biblioteca.
        private void _CriarBibliotecaNova()
        {
            // Every management action returns at once while OcupadoComApi is set.
            if (OcupadoComApi) return;
            try
            {
                var dlgNome = new EscolherCategoriaDialog("Nome da nova biblioteca:",
                    new System.Collections.Generic.List<string>(), "Biblioteca nova", false, null);
                dlgNome.Owner = this;
                try
                {
                    var wih = new System.Windows.Interop.WindowInteropHelper(dlgNome);
                    if (dlgNome.Owner == null && wih.Owner == IntPtr.Zero)
                        wih.Owner = Process.GetCurrentProcess().MainWindowHandle;
                }
                catch { }
                if (!dlgNome.ShowDialog().GetValueOrDefault()
                    || string.IsNullOrWhiteSpace(dlgNome.Categoria)) return;

                // The name is trimmed and each character invalid in file names becomes '-'; e.g.
                // "Hidro/Esgoto" becomes "Hidro-Esgoto".
                string nome = dlgNome.Categoria.Trim();
                foreach (char c in Path.GetInvalidFileNameChars()) nome = nome.Replace(c, '-');

                using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
                {
                    fbd.Description = "Onde criar a pasta \"" + nome + "\"?";
                    fbd.ShowNewFolderButton = true;
                    _UsarDescricaoComoTitulo(fbd);
                    try
                    {
                        // The browser starts at the parent of the current base folder when one is
                        // configured and exists; any error there just leaves the default start.
                        string baseAtual = BibliotecaAction.TemPastaConfigurada
                            ? Path.GetDirectoryName(BibliotecaAction.PastaBase) : "";
                        if (!string.IsNullOrEmpty(baseAtual) && Directory.Exists(baseAtual))
                            fbd.SelectedPath = baseAtual;
                    }
                    catch { }
                    if (fbd.ShowDialog() != System.Windows.Forms.DialogResult.OK
                        || string.IsNullOrEmpty(fbd.SelectedPath)) return;

                    string destino = Path.Combine(fbd.SelectedPath, nome);
                    // Confirmation is asked only when the folder exists and already has entries; a
                    // missing or empty folder goes ahead directly.
                    if (Directory.Exists(destino)
                        && Directory.EnumerateFileSystemEntries(destino).Any()
                        && !Artemis.FrontEnd.Shared.DialogHelper.Confirmar("Pasta já existe",
                            "A pasta \"" + nome + "\" já existe e tem conteúdo.\n\n"
                            + "Usar assim mesmo como biblioteca?",
                            "Usar assim mesmo", "Cancelar", false, this)) return;

                    // CreateDirectory does nothing when the folder already exists, so the "use
                    // anyway" path reaches DefinirPasta too.
                    Directory.CreateDirectory(destino);
                    BibliotecaAction.DefinirPasta(destino);
                    // The old active category is cleared because it need not exist under the new
                    // base folder.
                    _categoriaAtiva = null;     // categoria antiga não existe lá
                    _RecarregarTudo();
                    _lblResumoRodape.Text = "Biblioteca \"" + nome + "\" criada  ✓";
                }
            }
            catch (Exception ex)
            {
                BibMsg.Show("Erro: " + ex.Message, "RaltaTix — Biblioteca");
            }
        }

        // Remove uma biblioteca da LISTA (raiz extra) — os arquivos no
        // disco nunca são tocados.
        private void _RemoverBibliotecaDaLista()
        {
            // Removes an extra library root from the saved list through a popup menu with one
            // entry per root; files on disk are left in place.
            if (OcupadoComApi) return;
            try
            {
                var raizes = BibliotecaConfig.LerRaizes();
                // With no extra roots there is nothing to offer, so the method only shows a
                // message.
                if (raizes.Count == 0)
                {
                    BibMsg.Show("Não há bibliotecas suas na lista para remover. A Biblioteca "
                        + "RaltaTix oficial é fixa — não pode ser removida.", "RaltaTix — Biblioteca");
                    return;
                }
                var menu = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, Action>>();
                foreach (var r in raizes)
                {
                    // Each menu action captures its own root path for the confirmation and
                    // EsquecerRaiz.
                    string alvo = r;
                    // The menu label is the last folder name after trimming trailing separators;
                    // e.g. "D:\Libs\Hidro\" shows as "Hidro".
                    menu.Add(new System.Collections.Generic.KeyValuePair<string, Action>(
                        "✕  " + Path.GetFileName(alvo.TrimEnd(Path.DirectorySeparatorChar,
                                                              Path.AltDirectorySeparatorChar)), () =>
                    {
                        if (!Artemis.FrontEnd.Shared.DialogHelper.Confirmar("Remover biblioteca da lista",
                            "Remover da lista:\n\n" + alvo + "\n\n"
                            + "Os ARQUIVOS continuam no disco — some só o atalho aqui.",
                            "Remover", "Cancelar", false, this)) return;
                        BibliotecaConfig.EsquecerRaiz(alvo);
                        _categoriaAtiva = null;
                        // Saiu a última raiz extra: não deixa o escopo "Local" apontar pra
                        // biblioteca nenhuma — cai de volta no escopo real (RaltaTix).
                        if (_escopoBiblioteca == "local"
                            && BibliotecaConfig.LerRaizes().Count == 0)
                            _escopoBiblioteca = "ax";
                        _RecarregarTudo();
                        _lblResumoRodape.Text = "Biblioteca removida da lista  ✓";
                    }));
                }
                // The popup anchors to _chipPasta, or to the window when that is null.
                _AbrirPopupNavy(menu, (System.Windows.FrameworkElement)_chipPasta ?? this);
            }
            catch (Exception ex)
            {
                BibMsg.Show("Erro: " + ex.Message, "RaltaTix — Biblioteca");
            }
        }

        /// <summary>
        /// Lets the user pick the base library folder; a cancelled or empty choice leaves the
        /// configuration and grid unchanged.
        /// </summary>
        private void _EscolherPasta()
        {
            if (OcupadoComApi) return;
            try
            {
                using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
                {
                    fbd.Description = "Escolha a pasta onde a sua biblioteca de famílias será guardada";
                    fbd.ShowNewFolderButton = true;
                    _UsarDescricaoComoTitulo(fbd);
                    // The current base folder is preselected only when configured and still
                    // present on disk.
                    string atual = BibliotecaAction.TemPastaConfigurada ? BibliotecaAction.PastaBase : "";
                    if (!string.IsNullOrEmpty(atual) && Directory.Exists(atual))
                        fbd.SelectedPath = atual;
                    if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK
                        && !string.IsNullOrEmpty(fbd.SelectedPath))
                    {
                        BibliotecaAction.DefinirPasta(fbd.SelectedPath);
                        _categoriaAtiva = null;
                        _RecarregarTudo();
                    }
                }
            }
            catch (Exception ex)
            {
                BibMsg.Show("Erro: " + ex.Message, "RaltaTix — Biblioteca");
            }
        }

        // Importa arquivos .rfa do disco para uma categoria da biblioteca.
        private void _ImportarDoDisco()
        {
            if (OcupadoComApi) return;
            try
            {
                // With no base folder configured, the folder picker opens first; if none is set
                // afterwards, the import ends.
                if (!BibliotecaAction.TemPastaConfigurada)
                {
                    _EscolherPasta();
                    if (!BibliotecaAction.TemPastaConfigurada) return;
                }

                // Seleção em lote: várias famílias de uma vez, mesma
                // categoria para todas (para misturar, é só repetir).
                var dlg = new OpenFileDialog
                {
                    Filter = "Famílias Revit (*.rfa)|*.rfa",
                    Multiselect = true,
                    Title = "Selecione um ou mais arquivos .rfa"
                };
                if (!dlg.ShowDialog().GetValueOrDefault()) return;

                // The prompt shows how many files were picked, and all of them go to the one
                // chosen category.
                var dlgCat = new EscolherCategoriaDialog(
                    "Importar " + dlg.FileNames.Length + " arquivo(s) para a categoria:",
                    BibliotecaAction.ListarCategorias(), "Importadas", false, null);
                dlgCat.Owner = this;
                try
                {
                    var wih = new System.Windows.Interop.WindowInteropHelper(dlgCat);
                    if (dlgCat.Owner == null && wih.Owner == IntPtr.Zero)
                        wih.Owner = Process.GetCurrentProcess().MainWindowHandle;
                }
                catch { }
                if (!dlgCat.ShowDialog().GetValueOrDefault()) return;

                // ok counts only files that imported; a file that throws is skipped, so 5 picked
                // with 1 failing shows "4 arquivo(s)".
                int ok = 0;
                foreach (string caminho in dlg.FileNames)
                {
                    try
                    {
                        BibliotecaAction.ImportarDoDisco(caminho, dlgCat.Categoria);
                        ok++;
                    }
                    catch { /* um arquivo ruim não trava o lote */ }
                }
                // The grid is rebuilt once after the whole batch rather than per file.
                _RecarregarTudo();
                _lblResumoRodape.Text = ok + " arquivo(s) importado(s)  ✓";
            }
            catch (Exception ex)
            {
                BibMsg.Show("Erro: " + ex.Message, "RaltaTix — Biblioteca");
            }
        }

        /// <summary>
        /// Moves or copies an item to another category, offering either the personal-view
        /// categories or the local library's, with the current category as the preset.
        /// </summary>
        private void _MoverCategoria(ItemBiblioteca it)
        {
            if (OcupadoComApi) return;
            try
            {
                // Personal items from the RaltaTix view are offered the categories of that view,
                // while other items get the local library's categories.
                var lista = it.PessoalAx
                    ? _CategoriasDaVisaoAx()
                    : BibliotecaAction.ListarCategorias();
                var dlg = new EscolherCategoriaDialog(
                    "Mover \"" + it.Nome + "\" para a categoria:", lista, it.Categoria, true,
                    "＋ Criar categoria e mover");
                dlg.Owner = this;
                try
                {
                    var wih = new System.Windows.Interop.WindowInteropHelper(dlg);
                    if (dlg.Owner == null && wih.Owner == IntPtr.Zero)
                        wih.Owner = Process.GetCurrentProcess().MainWindowHandle;
                }
                catch { }
                if (!dlg.ShowDialog().GetValueOrDefault()
                    || string.IsNullOrWhiteSpace(dlg.Categoria)) return;

                // Escopo Local: o caminho do item muda (pasta movida) →
                // re-chaveia os favoritos desse escopo.
                string antigo = it.CaminhoArquivo;
                // Copying keeps the original where it is, so the favourites keyed to its path stay
                // valid and are not touched.
                if (dlg.ManterCopia)
                {
                    string novoCaminho = BibliotecaAction.CopiarParaCategoria(it, dlg.Categoria);
                    _RecarregarTudo();
                    _lblResumoRodape.Text = "\"" + it.Nome + "\" copiada para \"" + dlg.Categoria
                        + "\" (mantida na atual)  ✓";
                }
                else
                {
                    // A null return means no new path, so the favourites are not moved and the
                    // details window is left alone.
                    string novoCaminho = BibliotecaAction.MoverCategoria(it, dlg.Categoria);
                    if (novoCaminho != null)
                        BibliotecaFavoritos.MoverChave(
                            BibliotecaFavoritos.ChaveLocal(antigo),
                            BibliotecaFavoritos.ChaveLocal(novoCaminho));
                    _RecarregarTudo();
                    // Detalhes aberto do item que moveu: sai do contexto antigo
                    // (botões mutariam o item antigo).
                    if (novoCaminho != null && _janDetalhes != null && _janDetalhes.IsLoaded
                        && string.Equals(_janDetalhes.CaminhoExibido, antigo, StringComparison.OrdinalIgnoreCase))
                        _AtualizarDetalhesSeAberto(novoCaminho);
                }
            }
            catch (Exception ex)
            {
                BibMsg.Show("Erro: " + ex.Message, "RaltaTix — Biblioteca");
            }
        }
    }
}
