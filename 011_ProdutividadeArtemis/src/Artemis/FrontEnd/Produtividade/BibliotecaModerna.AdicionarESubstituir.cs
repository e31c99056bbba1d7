/*
 * Handles the library window's actions that touch Revit families: loading, adding from the
 * project, replacing, renaming, updating to the host version, opening for edit and importing
 * images. Requests that need the Revit API come in two halves. A _Pedir method on the window
 * checks _PodePedir, writes the operation and its target into _handler and calls _RaiseChecado.
 * The handler side then calls back into a Fluxo method with the Revit document, or into an Ao or
 * Avisar method with the result. Result callbacks reload the list with _RecarregarTudo before the
 * details panel is refreshed from the new _itens. Revit dialogs raised during saves and
 * replacements are answered by a suppressor hooked only for that call, and the count it keeps is
 * added to the status text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using ProdutividadeArtemis.Biblioteca;

namespace Artemis.FrontEnd.Produtividade
{
    public partial class BibliotecaModerna : Window
    {
        // Candidata a atualizar pra esta versão → pede o alvo na MESMA thread do Revit (o handler).
        // Não atualiza sozinha — confirma antes.
        internal void _PedirAtualizarUma(ProdutividadeArtemis.Biblioteca.ItemBiblioteca? it)
        {
            // A null item is ignored silently, with no footer text.
            if (it == null) return;
            // An item with no recorded version, or one at or above VERSAO_HOST, is not sent and
            // only the footer explains why. If VERSAO_HOST were 2024, an item from 2022 passes on,
            // while one from 2024 or 2025 stops here.
            if (it.VersaoRevit == null || it.VersaoRevit.Value >= VERSAO_HOST) {
                _lblResumoRodape!.Text = "“" + it.Nome + "” já está na versão do Revit aberto.";
                return;
            }
            // Cancelling returns before any handler state is written, so nothing is requested.
            if (!Artemis.FrontEnd.Shared.DialogHelper.Confirmar(
                    "Atualizar para o Revit " + VERSAO_HOST,
                    "“" + it.Nome + "” está no Revit " + it.VersaoRevit.Value + ".\n\nEla será aberta e salva como variante do Revit " + VERSAO_HOST
                    + ". A versão antiga FICA na biblioteca (cada Revit continua vendo a sua).",
                    "Atualizar agora", "Cancelar", false, this))
                return;
            // _PodePedir is checked after the confirmation, so if another request started while
            // the dialog was open this one still ends without being sent.
            if (!_PodePedir()) return;
            // A single-item update reuses the batch operation by wrapping the item in a
            // one-element list.
            _handler.Op = BibliotecaApiHandler.TipoOp.AtualizarTodasVersao;
            _handler.ItensParaCarregar = new List<ProdutividadeArtemis.Biblioteca.ItemBiblioteca> { it };
            _lblResumoRodape!.Text = "Atualizando “" + it.Nome + "”…";
            // Raised last, after Op and the item list are set, so the request carries both.
            _RaiseChecado();
        }

        // --- Volta da thread do Revit (handler de atualização) ---
        // Progresso item a item — sem isto o botão parece travado.
        internal void ProgressoAtualizacao(string nome)
        {
            // BeginInvoke queues the label change onto the window's dispatcher instead of touching
            // the control from the calling thread. A failure to queue is swallowed, so progress
            // reporting never throws back into the caller.
            try {
                Dispatcher.BeginInvoke((Action)(() => { _lblResumoRodape!.Text = "Atualizando \"" + nome + "\"…"; }));
            } catch { }
        }
        /// <summary>
        /// The failure part appears only when falhas is above zero. With ok 5 and falhas 2 the
        /// footer reads "5 família(s) atualizada(s) … · 2 falha(s)  ✓". With falhas 0 that part is
        /// an empty string.
        /// </summary>
        internal void AoTerminarAtualizarTodas(int ok, int falhas)
        {
            try {
                Dispatcher.BeginInvoke((Action)(() => {
                    _lblResumoRodape!.Text = ok + " família(s) atualizada(s) para o Revit " + VERSAO_HOST + (falhas > 0 ? " · " + falhas + " falha(s)" : "") + "  ✓";
                    _RecarregarTudo(); // a biblioteca mostra a mudança
                }));
            } catch { }
        }
        /// <summary>
        /// Follows the same dispatch pattern as the batch summary, for families saved back into the
        /// library. The text counts quantas and has no failure part.
        /// </summary>
        internal void AoAtualizarVersaoBiblioteca(int quantas)
        {
            try {
                Dispatcher.BeginInvoke((Action)(() => {
                    _lblResumoRodape!.Text = quantas + " família(s) atualizada(s) para o Revit " + VERSAO_HOST + " e salva(s) na biblioteca  ✓";
                    _RecarregarTudo();
                }));
            } catch { }
        }
        /// <summary>
        /// ok only chooses which footer message is shown; in either case the list is reloaded and
        /// the details panel is closed.
        /// </summary>
        internal void AoTerminarAtualizarPreview(ProdutividadeArtemis.Biblioteca.ItemBiblioteca it, bool ok)
        {
            try {
                Dispatcher.BeginInvoke((Action)(() => {
                    _lblResumoRodape!.Text = ok
                        ? "Preview de \"" + it.Nome + "\" atualizado  ✓"
                        : "Não deu para re-renderizar \"" + it.Nome + "\" (família 2D usa a miniatura embutida).";
                    _RecarregarTudo();
                    try { _janDetalhes?.FecharSeMostrando(it.CaminhoArquivo); } catch { } // o painel mostraria o preview antigo
                }));
            } catch { }
        }

        /// <summary>
        /// Opening for edit has three exits before any request: images return, remote items go to a
        /// personal copy instead, and items blocked by version stop at _BloqueadoPorVersao.
        /// </summary>
        private void _PedirAbrirParaEditar(ProdutividadeArtemis.Biblioteca.ItemBiblioteca? it)
        {
            // Imagem não abre no Revit.
            if (it == null || it.Tipo == ProdutividadeArtemis.Biblioteca.TipoItem.Imagem) return;
            if (it.EhRemoto) { _EditarCopiaPessoal(it); return; }
            if (_BloqueadoPorVersao(it)) return;
            if (!_PodePedir()) return;
            // ItemAlvo is set before the event is raised so the request carries its target.
            _handler.Op = BibliotecaApiHandler.TipoOp.AbrirParaEditar;
            _handler.ItemAlvo = it;
            _lblResumoRodape!.Text = "Abrindo \"" + it.Nome + "\" para edição…";
            _RaiseChecado();
        }

        // Renomear o nome de exibição do item.
        // FAVORITOS são chaveados pelo CAMINHO DO ARQUIVO: a chave acompanha o item renomeado.
        private void _RenomearItemUi(ProdutividadeArtemis.Biblioteca.ItemBiblioteca it)
        {
            // While an API request is in flight, rename is refused without a message.
            if (OcupadoComApi) return;
            try
            {
                // The category dialog doubles as a text prompt: it gets an empty category list and
                // the current name as the preset value. The typed text comes back in Categoria.
                var dlg = new EscolherCategoriaDialog("Novo nome para \"" + it.Nome + "\":", new List<string>(),
                                                     it.Nome, false);
                dlg.Owner = this;
                try
                {
                    // If neither the WPF owner nor the native owner is set, the dialog is parented
                    // to the process main window handle. Any failure here is ignored and the
                    // dialog still shows.
                    var osdh = new System.Windows.Interop.WindowInteropHelper(dlg);
                    if (dlg.Owner == null && osdh.Owner == IntPtr.Zero)
                        osdh.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                }
                catch { }
                // Cancel, or a blank or whitespace-only name, ends the rename with nothing
                // changed.
                if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.Categoria))
                    return; // só segue se foi confirmado
                var novo = dlg.Categoria.Trim();

                // Remote items are renamed through their own path with the trimmed name, and skip
                // the favorites and details handling below.
                if (it.EhRemoto)
                {
                    _RenomearCopiaRemota(it, novo);
                    return;
                }

                // The old path is the favorites key and the value the open details panel is
                // matched against. Both checks below need it after CaminhoArquivo may have
                // changed.
                var pathAntigo = it.CaminhoArquivo; // capturar ANTES do rename
                string gravado;
                // gravado is the path the rename wrote. A null result skips both the favorites
                // move and the details refresh, though the list is still reloaded.
                gravado = ProdutividadeArtemis.Biblioteca.BibliotecaAction.RenomearItem(it, dlg.Categoria);
                // FAVORITOS seguem o ITEM: a chave do arquivo é o caminho, que acaba de trocar.
                if (gravado != null)
                    ProdutividadeArtemis.Biblioteca.BibliotecaFavoritos.MoverChave(
                        ProdutividadeArtemis.Biblioteca.BibliotecaFavoritos.ChaveLocal(pathAntigo),
                        ProdutividadeArtemis.Biblioteca.BibliotecaFavoritos.ChaveLocal(gravado));
                // The reload must come before the details refresh, because
                // _AtualizarDetalhesSeAberto looks up the new path in _itens.
                _RecarregarTudo();
                // Painel de detalhes aberto no caminho antigo passa a mostrar o item renomeado.
                if (gravado != null && _janDetalhes != null && _janDetalhes.IsLoaded
                    && string.Equals(_janDetalhes.CaminhoExibido, pathAntigo, StringComparison.OrdinalIgnoreCase))
                    _AtualizarDetalhesSeAberto(gravado);
            }
            catch (Exception ex) { BibMsg.Show("Erro: " + ex.Message, "RaltaTix — Biblioteca"); }
        }

        // ===== Carregar selecionados =====
        private void _CarregarSelecionadas()
        {
            // The result follows the order of _itens, not the order of selection. Selected paths
            // with no matching item are dropped.
            var sel = _itens.Where(i => _selecao.Contains(i.CaminhoArquivo)).ToList();
            _PedirCarregar(sel, true);
        }

        // ===== Volta da thread do Revit =====
        public void AoCarregarConcluido(int ok, int falhas)
        {
            // Items of the request that just finished leave the selection, so loading again does
            // not repeat them. Nulling the field marks no load request as pending.
            if (_ultimoPedidoCarregar != null)
            {
                foreach (var it in _ultimoPedidoCarregar) _selecao.Remove(it.CaminhoArquivo);
                _ultimoPedidoCarregar = null;
            }
            // Continua a fila de modelos
            if (_filaModelos.Count > 0)
                Dispatcher.BeginInvoke((Action)(() => _ProximoDaFila()));
            // The next queued model, if any, was posted to the dispatcher just above, so it starts
            // after this method returns. Filter and footer are refreshed now.
            _AplicarFiltro();
            _AtualizarRodape();
            // Uses the same format as the update summary: failures are listed only when falhas is
            // above zero.
            _lblResumoRodape!.Text = ok + " carregada(s) no projeto" + (falhas > 0 ? " · " + falhas + " falha(s)" : "") + "  ✓";
        }

        public void AvisarRodape(string texto)
        {
            // A discarded request closes the loading veil with its reason and forgets the last
            // load request, so its items stay selected.
            FecharVeuCarga("pedido descartado: " + texto);
            _ultimoPedidoCarregar = null;
            _AtualizarRodape();
            _lblResumoRodape!.Text = texto;
        }

        public void AvisarSemProjeto()
        {
            // With no active project the veil closes and a message box, not the footer, tells the
            // user.
            FecharVeuCarga("sem projeto ativo");
            _AtualizarRodape();
            BibMsg.Show("Abra um projeto no Revit para usar esta ação.", "RaltaTix — Biblioteca");
        }

        private void _PedirAdicionarDoProjeto()
        {
            // Adding needs a library folder. If none is set the folder picker opens, and the
            // request is dropped if the folder is still unset afterwards.
            if (!_PodePedir()) return;
            if (!BibliotecaAction.TemPastaConfigurada) { _EscolherPasta(); if (!BibliotecaAction.TemPastaConfigurada) return; }
            // No item is stored with this operation, since FluxoAdicionarDoProjeto lists the
            // project's families itself.
            _handler.Op = BibliotecaApiHandler.TipoOp.FluxoAdicionar;
            _RaiseChecado();
        }

        private void _PedirPickAdicionar()
        {
            if (!_PodePedir()) return;
            if (!BibliotecaAction.TemPastaConfigurada) { _EscolherPasta(); if (!BibliotecaAction.TemPastaConfigurada) return; }
            _handler.Op = BibliotecaApiHandler.TipoOp.PickAdicionar;
            // The prompt is shown before raising because the pick happens later in
            // FluxoPickAdicionar, where ESC ends with "Captura cancelada."
            _lblResumoRodape!.Text = "Clique no elemento no modelo (ESC cancela)…";
            _RaiseChecado();
        }

        // Popup navy com borda cyan de 1px.
        private void _AbrirPopupNavy(List<KeyValuePair<string, Action>> itens,
                                     System.Windows.FrameworkElement? alvo = null)
        {
            // Toggle guard. Because StaysOpen is false, the popup closes and Closed records the
            // target and the time. A call for that same target within 300 ms is taken as a second
            // click and only closes the menu. Clearing the last target lets the following click
            // open it normally.
            if (alvo != null && ReferenceEquals(alvo, _popupNavyUltimoAlvo)
                && (DateTime.Now - _popupNavyFechadoEm).TotalMilliseconds < 300)
            { _popupNavyUltimoAlvo = null; return; } // 2o clique no mesmo botão: fecha, não reabre

            var sp = new StackPanel();
            // Without a target the popup opens at the mouse pointer; with one it opens below that
            // element.
            var pop = new Popup
            {
                StaysOpen = false,
                AllowsTransparency = true,
                Placement = alvo != null ? PlacementMode.Bottom : PlacementMode.MousePoint,
                PlacementTarget = alvo
            };
            var borda2 = new Border
            {
                // Gradiente navy→navy escuro
                Background = new LinearGradientBrush(BibUI.Hex("#0D1B3E"), BibUI.Hex("#091327"), 90),
                BorderBrush = BibUI.Br("#00D9FF"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9), Padding = new Thickness(5),
                MinWidth = 220,
                Margin = new Thickness(0, 4, 8, 8), // Margin.Left 0 = alinhado ao botão
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = RAIO_JANELA, ShadowDepth = 2, Opacity = 0.45 }
            };
            // Menus taller than 420 pixels scroll vertically, and horizontal scrolling is turned
            // off.
            var scroll = new ScrollViewer
            {
                MaxHeight = 420,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = sp
            };
            borda2.Child = scroll;
            pop.Child = borda2;
            foreach (var entrada in itens)
            {
                // An entry whose key is exactly "---" becomes a thin divider line, and its action
                // is never used.
                if (entrada.Key == "---")
                {
                    sp.Children.Add(new Border { Height = 1, Background = BibUI.BrancoAlpha(40), Margin = new Thickness(8, 4, 8, 4) });
                    continue;
                }
                var item = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(11, 7, 11, 7), Cursor = Cursors.Hand, Background = Brushes.Transparent };
                item.Child = new TextBlock { Text = entrada.Key, FontSize = 11.5, Foreground = Brushes.White };
                // Copied into a local so each click handler runs its own entry's action.
                var acao = entrada.Value;
                item.MouseEnter += (s, ev) => item.Background = BibUI.BrancoAlpha(28);
                item.MouseLeave += (s, ev) => item.Background = Brushes.Transparent;
                item.MouseLeftButtonUp += (s, ev) =>
                {
                    // The popup closes before the action runs. Handled stops the mouse-up from
                    // bubbling to parent elements. Any exception from the action is swallowed.
                    pop.IsOpen = false;
                    ev.Handled = true;
                    try { acao(); } catch { }
                };
                sp.Children.Add(item);
            }
            // Recorded on every close, whether from an item click or a click outside, to feed the
            // 300 ms guard above.
            pop.Closed += (s, e) => { _popupNavyFechadoEm = DateTime.Now; _popupNavyUltimoAlvo = alvo; };
            pop.IsOpen = true;
        }

        /// <summary>
        /// Called without a target, so the menu opens at the mouse pointer and the toggle guard
        /// never applies.
        /// </summary>
        private void _MenuSalvarConjunto()
        {
            // O que salvar: pré-modelagem, sistema de tubulação ou modelos de vista
            _AbrirPopupNavy(new List<KeyValuePair<string, Action>>
            {
                new KeyValuePair<string, Action>("Pré-modelagem  —  seleção do projeto", () => _PedirSalvarModelo()),
                new KeyValuePair<string, Action>("Sistema de tubulação  —  tipos de tubo", () => _PedirSalvarSistema()),
                new KeyValuePair<string, Action>("Modelos de vista  —  view templates", () => _PedirSalvarVistas()),
            });
        }

        private void _PedirSalvarModelo()
        {
            // Has the same folder precondition as adding. Only Op is set; no item travels with
            // this request.
            if (!_PodePedir()) return;
            if (!BibliotecaAction.TemPastaConfigurada) { _EscolherPasta(); if (!BibliotecaAction.TemPastaConfigurada) return; }
            _handler.Op = BibliotecaApiHandler.TipoOp.SalvarModelo;
            _lblResumoRodape!.Text = "Salvando a seleção como pré-modelagem…";
            _RaiseChecado();
        }

        private void _ImportarImagens()
        {
            // Image import does not use the API handler but is still refused while a request is in
            // flight.
            if (OcupadoComApi) return;
            try
            {
                if (!BibliotecaAction.TemPastaConfigurada) { _EscolherPasta(); if (!BibliotecaAction.TemPastaConfigurada) return; }
                var ofd = new Microsoft.Win32.OpenFileDialog { Filter = "Imagens (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp", Multiselect = true, Title = "Selecione as imagens para a biblioteca" };
                if (ofd.ShowDialog() != true) return;
                // Categoria: combo com as existentes (escolher ou digitar nova).
                var catDlg = new EscolherCategoriaDialog("Importar " + ofd.FileNames.Length + " imagem(ns) para a categoria:",
                                                         BibliotecaAction.ListarCategorias(), "Imagens", false);
                catDlg.Owner = this;
                try
                {
                    var osdh = new System.Windows.Interop.WindowInteropHelper(catDlg);
                    if (catDlg.Owner == null && osdh.Owner == IntPtr.Zero)
                        osdh.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                }
                catch { }
                // Cancelling the category dialog after choosing files imports nothing.
                if (catDlg.ShowDialog() != true) return;
                var cat = catDlg.Categoria;
                // Each file is imported on its own. A file that throws is skipped silently and
                // only successes are counted, so five chosen files with one failure show "4
                // imagem(ns) importada(s)".
                int ok = 0;
                foreach (var arq in ofd.FileNames)
                {
                    try { BibliotecaAction.ImportarImagem(arq, cat); ok++; } catch { }
                }
                _RecarregarTudo();
                _lblResumoRodape!.Text = ok + " imagem(ns) importada(s)  ✓";
            }
            catch (Exception ex) { BibMsg.Show("Erro: " + ex.Message, "RaltaTix — Biblioteca"); }
        }

        // ===== Supressor de diálogos do Revit e fluxos da biblioteca com projeto =====
        private void _LigarSupressor(Autodesk.Revit.UI.UIApplication app)
        {
            // Every dialog Revit shows while this is hooked gets its result overridden with 1 and
            // is counted in _avisosSuprimidos. Exceptions inside the handler are swallowed so the
            // event never throws back into Revit.
            _supressor = (s, e) => { try { e.OverrideResult(1); _avisosSuprimidos++; } catch { } };
            try { app.DialogBoxShowing += _supressor; } catch { }
        }

        private void _DesligarSupressor(Autodesk.Revit.UI.UIApplication app)
        {
            // Removal needs the same delegate instance that was added, which is why it is kept in
            // _supressor. It is nulled afterwards, so a second call does nothing.
            try { if (_supressor != null) app.DialogBoxShowing -= _supressor; } catch { }
            _supressor = null;
        }

        /// <summary>
        /// Returns an empty string when nothing was suppressed, so callers can append it
        /// unconditionally.
        /// </summary>
        private string _NotaSuprimidos()
            => _avisosSuprimidos > 0 ? "\n(" + _avisosSuprimidos + " aviso(s) do Revit respondidos automaticamente)" : "";

        // 'Adicionar à biblioteca' sobre o projeto ATIVO — seleção múltipla + uma categoria.
        public void FluxoAdicionarDoProjeto(Autodesk.Revit.DB.Document doc, Autodesk.Revit.UI.UIApplication app)
        {
            // Any exception outside the batch lands in the outer catch, which also restores the
            // arrow cursor.
            try
            {
                var fams = BibliotecaAction.ListarFamiliasDoProjeto(doc);
                // With no editable families in the project, the flow ends before any dialog or
                // suppressor.
                if (fams.Count == 0)
                {
                    BibMsg.Show("O projeto não tem famílias editáveis para enviar à biblioteca.", "RaltaTix — Biblioteca");
                    return;
                }
                var dlg = new SelecionarFamiliasDialog(fams, BibliotecaAction.ListarCategorias());
                dlg.Owner = this;
                Artemis.FrontEnd.Shared.RevitWindowCentering.CentralizarNoRevit(dlg); // centralizada DEPOIS do Owner
                try
                {
                    var osdh = new System.Windows.Interop.WindowInteropHelper(dlg);
                    if (dlg.Owner == null && osdh.Owner == IntPtr.Zero)
                        osdh.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                }
                catch { }
                // Cancel or an empty selection ends the flow before the suppressor is hooked.
                if (dlg.ShowDialog() != true || dlg.Selecionadas.Count == 0) return;

                Cursor = System.Windows.Input.Cursors.Wait;
                // The counter is reset for each run, so the note counts only this batch's dialogs.
                _avisosSuprimidos = 0;
                _LigarSupressor(app);
                List<string> falhas;
                int ok;
                try
                {
                    falhas = new List<string>();
                    // AdicionarVarias fills falhas and returns the success count. The callback
                    // writes progress such as "Salvando 3/12: Porta", and _Refresh lets it paint
                    // while the batch runs synchronously.
                    ok = BibliotecaAction.AdicionarVarias(doc, dlg.Selecionadas, dlg.CategoriaOverride,
                        (i, total, nome) =>
                        {
                            _lblResumoRodape!.Text = string.Format("Salvando {0}/{1}: {2}", i, total, nome);
                            _Refresh();
                        }, falhas);
                }
                finally
                {
                    // In finally so an exception from AdicionarVarias still unhooks the
                    // suppressor; otherwise later Revit dialogs would keep being auto-answered.
                    _DesligarSupressor(app);
                    // Cursor restaurado SEMPRE
                    Cursor = System.Windows.Input.Cursors.Arrow;
                }
                var msg = ok + " família(s) adicionada(s) à biblioteca." + _NotaSuprimidos();
                // At most eight failures are listed. With 11 failures the message shows the first
                // eight and then a line with "…".
                if (falhas.Count > 0)
                    msg += "\n\nFalhas (" + falhas.Count + "):\n" + string.Join("\n", falhas.Take(8)) + (falhas.Count > 8 ? "\n…" : "");
                BibMsg.Show(msg, "RaltaTix — Biblioteca");
                _RecarregarTudo();
            }
            catch (Exception ex) { Cursor = System.Windows.Input.Cursors.Arrow; BibMsg.Show("Erro: " + ex.Message, "RaltaTix — Biblioteca"); }
        }

        // Pick de elemento → usa a FAMÍLIA dele pra criar entrada única na biblioteca
        public void FluxoPickAdicionar(Autodesk.Revit.UI.UIDocument uidoc, Autodesk.Revit.UI.UIApplication app)
        {
            int ok = 0, falhas = 0;
            // Reset before the pick, so the footer count covers only this save.
            _avisosSuprimidos = 0;
            try
            {
                Autodesk.Revit.DB.Reference r;
                try
                {
                    r = uidoc.Selection.PickObject(Autodesk.Revit.UI.Selection.ObjectType.Element,
                        "Biblioteca RaltaTix: clique no elemento cuja família vai para a biblioteca (ESC cancela)");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // ESC during the pick raises OperationCanceledException, which ends quietly
                    // with a footer note instead of reaching the error box.
                    _lblResumoRodape!.Text = "Captura cancelada.";
                    return;
                }
                // The cast yields null for any element that is not a FamilyInstance. The check
                // below catches that together with in-place and non-editable families.
                var elem = uidoc.Document.GetElement(r) as Autodesk.Revit.DB.FamilyInstance;
                var fam = elem?.Symbol.Family;
                if (fam == null || fam.IsInPlace || !fam.IsEditable)
                {
                    BibMsg.Show("O elemento clicado não tem família carregável (família de sistema). Nada foi adicionado.",
                                "RaltaTix — Biblioteca");
                    return;
                }
                // The prompt is prefilled with the family name, and the text entered becomes the
                // name passed to AdicionarDoProjeto.
                var dlg = new EscolherCategoriaDialog(
                    "Adicionar à biblioteca com o nome:", new List<string>(), fam.Name, false);
                dlg.Owner = this;
                try
                {
                    var osdh = new System.Windows.Interop.WindowInteropHelper(dlg);
                    if (dlg.Owner == null && osdh.Owner == IntPtr.Zero)
                        osdh.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                }
                catch { }
                if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.Categoria)) return;
                _lblResumoRodape!.Text = "Salvando \"" + dlg.Categoria + "\"…";
                _Refresh();
                // Hooked only around the save and removed in finally, even if the save throws.
                _LigarSupressor(app);
                try
                {
                    BibliotecaAction.AdicionarDoProjeto(uidoc.Document, fam, null, dlg.Categoria);
                }
                finally { _DesligarSupressor(app); }
                // Reached only when the save did not throw. An exception is shown in a message
                // box, and the list reloads and the footer confirms only on success.
                ok++;
            }
            catch (Exception ex)
            {
                falhas++;
                BibMsg.Show("Erro: " + ex.Message, "RaltaTix — Biblioteca");
            }
            if (ok > 0)
            {
                _RecarregarTudo();
                _lblResumoRodape!.Text = "Família adicionada à biblioteca  ✓" + (_avisosSuprimidos > 0 ? " · " + _avisosSuprimidos + " aviso(s) suprimido(s)" : "");
            }
        }

        // ===== Substituir (de um item da biblioteca) — escolhendo UM elemento do projeto =====
        // Substitui a família do item selecionado pela família do elemento escolhido.
        private void _PedirPickSubstituir(ProdutividadeArtemis.Biblioteca.ItemBiblioteca alvo)
        {
            if (alvo == null) return;
            // The target is stored in ItemAlvoSubstituir before raising; the element to replace it
            // with is picked later in FluxoPickSubstituir.
            if (!_PodePedir()) return;
            _handler.Op = BibliotecaApiHandler.TipoOp.PickSubstituir;
            _handler.ItemAlvoSubstituir = alvo;
            _lblResumoRodape!.Text = "Clique no elemento cuja família SUBSTITUIRÁ \"" + alvo.Nome + "\"…";
            _RaiseChecado();
        }

        public void FluxoPickSubstituir(Autodesk.Revit.UI.UIDocument uidoc, Autodesk.Revit.UI.UIApplication app,
                                        ProdutividadeArtemis.Biblioteca.ItemBiblioteca alvo)
        {
            if (alvo == null) return;
            // The counter is reset per replacement so the footer reports only this call's
            // suppressed dialogs.
            _avisosSuprimidos = 0;
            try
            {
                Autodesk.Revit.DB.Reference r;
                try
                {
                    r = uidoc.Selection.PickObject(Autodesk.Revit.UI.Selection.ObjectType.Element,
                        "Biblioteca RaltaTix: clique no elemento cuja família substituirá \"" + alvo.Nome + "\" (ESC cancela)");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    _lblResumoRodape!.Text = "Substituição cancelada.";
                    return;
                }
                // Same family checks as adding by pick: system elements, in-place and non-editable
                // families are refused with nothing replaced.
                var inst = uidoc.Document.GetElement(r) as Autodesk.Revit.DB.FamilyInstance;
                var fam = inst?.Symbol.Family;
                if (fam == null || fam.IsInPlace || !fam.IsEditable)
                {
                    BibMsg.Show("O elemento clicado não tem família carregável (família de sistema). Nada foi substituído.",
                                "RaltaTix — Biblioteca");
                    return;
                }
                _LigarSupressor(app);
                try
                {
                    // The picked family replaces the library item in place. The suppressor covers
                    // only this call.
                    BibliotecaAction.SubstituirPorFamilia(uidoc.Document, alvo, fam);
                }
                finally { _DesligarSupressor(app); }
                _RecarregarTudo();
                // Runs after the reload so the details panel, if open on this item's path, picks
                // up the replaced entry from the fresh _itens.
                _AtualizarDetalhesSeAberto(alvo.CaminhoArquivo);
                _lblResumoRodape!.Text = "\"" + alvo.Nome + "\" substituída por \"" + fam.Name + "\"  ✓"
                    + (_avisosSuprimidos > 0 ? " · " + _avisosSuprimidos + " aviso(s) suprimido(s)" : "");
            }
            catch (Exception ex) { BibMsg.Show("Erro: " + ex.Message, "RaltaTix — Biblioteca"); }
        }

        // Substituir por um .rfa escolhido no disco
        private void _SubstituirPorArquivoDisco(ProdutividadeArtemis.Biblioteca.ItemBiblioteca alvo)
        {
            if (OcupadoComApi) return;
            try
            {
                var ofd = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "Famílias Revit (*.rfa)|*.rfa",
                    Multiselect = false,
                    Title = "Escolha o .rfa que substituirá \"" + alvo.Nome + "\""
                };
                // Cancelling the file dialog leaves the item untouched; only a single .rfa can be
                // chosen.
                if (ofd.ShowDialog() != true) return;
                BibliotecaAction.SubstituirPorArquivo(alvo, ofd.FileName);
                _RecarregarTudo();
                // Follows the same order as the pick replacement: reload first, then refresh the
                // details panel by the item's path.
                _AtualizarDetalhesSeAberto(alvo.CaminhoArquivo);
                _lblResumoRodape!.Text = "\"" + alvo.Nome + "\" substituída pelo arquivo  ✓";
            }
            catch (Exception ex) { BibMsg.Show("Erro: " + ex.Message, "RaltaTix — Biblioteca"); }
        }

        /// <summary>Atualiza o painel de detalhes se estiver aberto sobre este caminho de rfa.</summary>
        private void _AtualizarDetalhesSeAberto(string caminhoRfa)
        {
            try
            {
                // Only a panel that exists and is loaded is refreshed. If no item in _itens has
                // this path, compared ignoring case, the panel keeps what it was showing.
                // Exceptions are swallowed.
                if (_janDetalhes == null || !_janDetalhes.IsLoaded) return;
                var atualizado = _itens.FirstOrDefault(i =>
                    string.Equals(i.CaminhoArquivo, caminhoRfa, StringComparison.OrdinalIgnoreCase));
                if (atualizado != null)
                    _janDetalhes.MostrarItem(atualizado);
            }
            catch { }
        }
    }
}
