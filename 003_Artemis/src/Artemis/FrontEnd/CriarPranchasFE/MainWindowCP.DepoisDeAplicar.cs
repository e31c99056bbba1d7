/*
 * Handles what happens around writing board edits to Revit, and builds and refreshes the sheet
 * column of the window. While changes are being written, _AbrirEsperaAplicar shows a wait dialog.
 * Afterwards _DepoisDeAplicar closes it, swaps in the new project snapshot, restores the edits
 * that were not written, and drops cached images of sheets whose version mark changed. It then
 * queues previews again and reports errors in a dialog. The warnings row sits over the sheet
 * information label, and _lblInfoFolha must exist before _MontarLinhaDeInformacao places it. All
 * of these share _edicao, _retrato, _chaveSel and the preview caches.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Artemis.FrontEnd.Shared;
using CriarPranchasEngine;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    /// <summary>
    /// Janela principal do Criar Pranchas novo.
    /// </summary>
    public partial class MainWindowCP
    {
        /// <summary>
        /// Qual folha a tela deve mostrar. Quando há uma chave de folha aberta,
        /// mostra a folha pedida; senão, a primeira folha do primeiro grupo que
        /// tiver alguma, pela ordem dos números.
        /// </summary>
        private static FolhaDoProjeto _FolhaQueATelaVaiMostrar(RetratoDoProjeto r, string chaveAberta)
        {
            // A missing snapshot yields no sheet, so callers must handle null.
            if (r == null)
            {
                return null;
            }
            // A null or empty key skips the lookup. A key that r.Folha cannot resolve also falls
            // through to the fallback below.
            FolhaDoProjeto pedida = string.IsNullOrEmpty(chaveAberta) ? null : r.Folha(chaveAberta);
            if (pedida != null)
            {
                return pedida;
            }
            // Appending "" puts sheets with no group last, after every named group. For example,
            // groups A and B are tried in the order A, B, then "".
            foreach (string grupo in r.Grupos().Concat(new[] { "" }))
            {
                // Groups match after trimming and ignoring case, so " a " matches "A" and a null
                // group counts as "". Numbers are ordered with ComparadorDeNumero rather than by
                // plain string order.
                FolhaDoProjeto primeira = r.Folhas.Where(x => string.Equals((x.Grupo ?? "").Trim(), (grupo ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    .OrderBy(x => x.Numero, ComparadorDeNumero.Instancia).FirstOrDefault();
                if (primeira != null)
                {
                    return primeira;
                }
            }
            // Reached only when no group, including the empty one, has any sheet.
            return null;
        }

        /// <summary>
        /// Pede de novo a prévia de uma vista, passando à frente da fila. Vista com
        /// recorte, colunas, escala, movimentos internos ou escala editada na tela
        /// fica como está.
        /// </summary>
        private void _ReexportarVista(long id)
        {
            // An unknown view id, or previews turned off, ends the request before any cache is
            // touched.
            PlaceableItem item = _ItemDaVista(id);
            if (item == null || !_RenderPrevias)
            {
                return;
            }
            // Any crop, columns or scale edit on the view, or any internal movement that belongs
            // to it, stops the request here.
            if (_edicao.Recorte(id) != null || _edicao.Colunas(id) != null || _edicao.Escala(id) != null
                || _edicao.MovimentosInternos.Any(m => m.VistaId == id))
            {
                return;
            }
            // A view field edit named "escala" also blocks the re-export, in addition to the scale
            // edit checked above.
            if (_edicao.CamposDeVista.Any(c => c.VistaId == id && c.Campo == "escala"))
            {
                return;
            }
            // Makes sure the preview state exists before the caches below are cleared.
            _GarantirEstadoPrevias();
            // Forgets the cached preview so that a stale image is not shown while the new one is
            // produced.
            PreviaDeVista.EsquecerVista(id);
            bool tabela = item.Type == PlaceableType.Tabela || item.Type == PlaceableType.ListaMateriais;
            // Tables and bills of materials use the table key and other views use the view key.
            // This same key names both the stored preview and its retry count.
            string chave = tabela ? ArmazemDePrevias.ChaveTabela(id) : ArmazemDePrevias.ChaveVista(id);
            // Resets the retry count for this key so that earlier failed attempts do not count
            // against the new request.
            _tentativasPrevia.Remove(chave);
            _Enfileirar(new PedidoPrevia { Chave = chave, Item = item, Tabela = tabela, Forcado = true }, true, true);
        }

        /// <summary>Diálogo de quando não há Revit: mostra o resumo do que não foi gravado.</summary>
        private void _MostrarSemRevit()
        {
            // Every pending change is summarised by EdicaoPranchas.Resumo, one body line per
            // summary line, and the footer only offers Fechar.
            List<Alteracao> alteracoes = _edicao.Alteracoes();
            var painel = new StackPanel();
            painel.Children.Add(_TituloDialogo("Sem Revit: nada foi gravado"));
            foreach (string linha in EdicaoPranchas.Resumo(alteracoes))
            {
                painel.Children.Add(_CorpoDialogo(linha));
            }
            painel.Children.Add(_RodapeDialogo(null, null, "Fechar", null));
            _AbrirDialogo(painel, 460d);
        }

        /// <summary>Diálogo de espera enquanto as alterações vão para o Revit.</summary>
        private void _AbrirEsperaAplicar(int n)
        {
            var painel = new StackPanel();
            painel.Children.Add(_TituloDialogo("Gravando no Revit"));
            // The bar is indeterminate because only the number of changes is known, not the
            // progress of each one.
            var barra = new ProgressBar
            {
                Height = 6d,
                IsIndeterminate = true,
                Foreground = ArtemisTheme.BotaoPrimarioBrush,
                Margin = new Thickness(0d, 0d, 0d, 8d)
            };
            painel.Children.Add(barra);
            // Singular or plural wording: n = 1 gives "1 alteração" and n = 3 gives "3
            // alterações".
            painel.Children.Add(_CorpoDialogo(n.ToString() + (n == 1 ? " alteração" : " alterações")));
            _AbrirDialogo(painel, 340d);
        }

        /// <summary>
        /// Volta da gravação: troca o retrato pelo novo, restaura o que ainda não
        /// foi gravado, esquece as imagens das folhas que mudaram e mostra os
        /// erros e avisos que vieram.
        /// </summary>
        private void _DepoisDeAplicar(ResultadoAplicar res, RetratoDoProjeto novo, string erroGeral, int pedidas)
        {
            // The wait dialog opened by _AbrirEsperaAplicar is closed before anything else
            // happens.
            _FecharDialogo();
            // The intent is taken from the result before Recomecar resets the edit state further
            // down. If the order were reversed, the unwritten changes could not be restored.
            List<string> intencao = _IntencaoDepoisDeGravar(res);
            // Cleared even when no new snapshot came back, so the screen leaves the applying state
            // whether or not the write worked.
            _edicao.Aplicando = false;
            string avisoGestos = null;
            // Without a new snapshot, the old snapshot and the edits are kept. Only the pending
            // count, the selection, the undo stack and the messages are updated.
            if (novo != null)
            {
                _GarantirEstadoPrevias();
                // Releases gestures that were waiting for a sheet. The text it returns is appended
                // to the footer notice further down.
                avisoGestos = _SoltarGestosQueEsperavamFolha("gravar");
                // Drops the retry counts of sheet-reading keys so the new snapshot's sheets can be
                // read again. ToList copies the keys first, because removing entries while
                // enumerating a dictionary's keys throws.
                foreach (string chave in _tentativasPrevia.Keys.Where(x => x.StartsWith("ler-folha:", StringComparison.Ordinal)).ToList())
                {
                    _tentativasPrevia.Remove(chave);
                }
                // Each new sheet is matched to the old one by Id. Only sheets whose MarcaVersao
                // differs under ordinal comparison lose their stamp, their image, their cached
                // title images and their tried keys. Sheets that are new, or any sheet when there
                // was no previous snapshot, are left alone.
                foreach (FolhaDoProjeto nf in novo.Folhas)
                {
                    FolhaDoProjeto antiga = _retrato?.Folhas.FirstOrDefault(x => x.Id == nf.Id);
                    if (antiga != null && !string.Equals(antiga.MarcaVersao, nf.MarcaVersao, StringComparison.Ordinal))
                    {
                        _carimbosFolha.Remove(nf.Id);
                        _imagensFolha.Remove(nf.Id);
                        // Title images are cached under keys that start with "titulo|" plus the
                        // sheet id plus "|", so the whole prefix is removed.
                        _cacheImagens?.TirarPrefixo("titulo|" + nf.Id.ToString() + "|");
                        _chavesTentadas?.Remove(ArmazemDePrevias.ChaveCarimboDaFolha(nf.Id));
                        _chavesTentadas?.Remove(ArmazemDePrevias.ChaveImagemDaFolha(nf.Id));
                    }
                }
                _retrato = novo;
                // The edit state is restarted from the snapshot that was just stored, so _retrato
                // must be assigned first.
                _edicao.Recomecar(novo);
                // Ids of every known placeable item. A null item list gives an empty set, so no id
                // counts as existing.
                var existentes = new HashSet<long>((_allItems ?? new List<PlaceableItem>()).Select<PlaceableItem, long>(_IdDe));
                // Restaurar receives the intent, a test for ids that still exist and a lookup of
                // each view's value in the project. Its result is kept in _restauro.
                _restauro = _edicao.Restaurar(intencao, id => existentes.Contains(id), _ValorDaVistaNoProjeto);
                _edicao.Aplicando = false;
            }
            // The count taken after the restore is used in the log and in the title of the error
            // dialog.
            int continuam = _edicao.Alteracoes().Count;
            // If the selected board is gone or was deleted, the first board is selected, or
            // nothing when there is none.
            if (_chaveSel == null || _edicao.Prancha(_chaveSel) == null || _edicao.Prancha(_chaveSel).Apagada)
            {
                _chaveSel = _PrimeiraPrancha()?.Chave;
            }
            // ExecutouGeracao is set only when at least one change was actually written.
            if (res != null && res.Feitas > 0)
            {
                ExecutouGeracao = true;
            }
            // Logging is wrapped so that a failure there never interrupts the return from the
            // write.
            try
            {
                global::CriarVistas.DiagVistas.Log("Criar Pranchas (tela nova): pedidas " + pedidas.ToString()
                    + ", feitas " + (res?.Feitas ?? 0).ToString()
                    + ", continuam " + continuam.ToString()
                    + ", um desfazer = " + (res != null && res.UmDesfazer).ToString()
                    + ", erros " + (res != null ? res.Erros.Count : 0).ToString());
            }
            catch { }
            // Counts as written when a snapshot and a result both came back, and either something
            // was done or there is no Revit. For example, Feitas = 0 with Revit present gives
            // false, so the undo stack is not treated as written.
            bool gravou = novo != null && res != null && (res.Feitas > 0 || !_TemRevit);
            // The flag is set only around _DepoisDeEditar, and finally clears it even if that call
            // throws.
            _pilhaMovendo = true;
            try
            {
                _DepoisDeEditar(true, true);
            }
            finally
            {
                _pilhaMovendo = false;
            }
            // After a write, detail images, internal reads, internal editing and column images are
            // all dropped, since they describe the previous state.
            if (gravou)
            {
                _EsquecerImagensDosDetalhes();
                _internosLidos?.Clear();
                _SairEdicaoInterna();
                _EsquecerImagensDasColunas();
            }
            // _PilhaZerar always runs and is told whether the write succeeded.
            _PilhaZerar(gravou);
            if (gravou)
            {
                _avisoTela = "Gravado: para desfazer, use o desfazer do Revit";
                _AtualizarRodapeTelaNova();
            }
            if (!string.IsNullOrEmpty(avisoGestos))
            {
                // A gesture warning is joined to an existing notice with ". ". For example,
                // "Gravado: ..." becomes "Gravado: ... . <gesture warning>".
                _avisoTela = string.IsNullOrEmpty(_avisoTela) ? avisoGestos : _avisoTela + ". " + avisoGestos;
                _AtualizarRodapeTelaNova();
            }
            // The background queue is refilled first, and the forced re-exports below are then
            // pushed ahead of it.
            _EncherFilaDeFundo();
            if (novo != null && res != null)
            {
                // Re-exports run only when both a snapshot and a result exist.
                // _reexportarNoAplicar may be null, which is treated as an empty list.
                _ReexportarAfetadas(_afetadasNoAplicar);
                foreach (long vistaId in _reexportarNoAplicar ?? new List<long>())
                {
                    _ReexportarVista(vistaId);
                }
            }
            // Messages are ordered with the general error first, then the result's errors, then
            // its warnings.
            var mensagens = new List<string>();
            if (!string.IsNullOrEmpty(erroGeral))
            {
                mensagens.Add(erroGeral);
            }
            if (res != null)
            {
                mensagens.AddRange(res.Erros);
                mensagens.AddRange(res.Avisos);
            }
            if (mensagens.Count > 0)
            {
                // The dialog opens only when there is at least one message, and its title uses the
                // pending count.
                _MostrarErrosDeAplicar(mensagens, continuam);
            }
        }

        /// <summary>Diálogo com os erros e avisos da gravação, até 60 linhas.</summary>
        private void _MostrarErrosDeAplicar(List<string> erros, int faltam)
        {
            var painel = new StackPanel();
            // faltam = 1 gives "1 alteração não foi gravada", faltam = 4 gives "4 alterações não
            // foram gravadas", and 0 gives "Gravado, com avisos".
            painel.Children.Add(_TituloDialogo(faltam > 0
                ? faltam.ToString() + (faltam == 1 ? " alteração não foi gravada" : " alterações não foram gravadas")
                : "Gravado, com avisos"));
            // Long lists scroll inside a box no taller than 260.
            var rolagem = new ScrollViewer
            {
                MaxHeight = 260d,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            var lista = new StackPanel();
            // Only the first 60 messages are shown and any beyond that are left out.
            foreach (string erro in erros.Take(60))
            {
                lista.Children.Add(_CorpoDialogo(erro));
            }
            rolagem.Content = lista;
            painel.Children.Add(rolagem);
            painel.Children.Add(_RodapeDialogo(null, null, "Fechar", null));
            _AbrirDialogo(painel, 520d);
        }

        /// <summary>Linha de baixo da folha: a informação da folha, ou os avisos no lugar dela.</summary>
        private FrameworkElement _MontarLinhaDeInformacao()
        {
            // The label and the warnings grid share the single cell of this 22-high row. Their
            // visibility decides which one shows, and _lblInfoFolha must already be created.
            var linha = new Grid { Height = 22d };
            _lblInfoFolha.VerticalAlignment = VerticalAlignment.Center;
            linha.Children.Add(_lblInfoFolha);
            _linhaAvisos = new Grid
            {
                Visibility = Visibility.Collapsed,
                Tag = "linha-avisos"
            };
            linha.Children.Add(_linhaAvisos);
            return linha;
        }

        /// <summary>
        /// Removes all warnings and their columns, collapses the row and shows the information
        /// label again. It does nothing if the row has not been built yet.
        /// </summary>
        private void _LimparLinhaDeAvisos()
        {
            if (_linhaAvisos == null)
            {
                return;
            }
            _linhaAvisos.Children.Clear();
            _linhaAvisos.ColumnDefinitions.Clear();
            _linhaAvisos.Visibility = Visibility.Collapsed;
            if (_lblInfoFolha != null)
            {
                _lblInfoFolha.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Long warnings are trimmed with an ellipsis, so the tooltip carries the full text.
        /// </summary>
        private TextBlock _TextoDeAviso(string texto, string tag)
        {
            return new TextBlock
            {
                Text = texto,
                Tag = tag,
                ToolTip = texto,
                FontSize = 11d,
                FontFamily = M_FONTE,
                Foreground = ArtemisTheme.AvisoTextoBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0d, 0d, ESCALA_MAX, 0d)
            };
        }

        /// <summary>
        /// Wraps plain text in a styled warning block and adds it to the row as a new column.
        /// </summary>
        private void _AvisoNaLinha(string texto, string tag)
        {
            _AvisoNaLinha(_TextoDeAviso(texto, tag));
        }

        /// <summary>Põe um aviso numa coluna nova da linha de avisos e esconde a informação da folha.</summary>
        private void _AvisoNaLinha(FrameworkElement el)
        {
            if (_linhaAvisos == null)
            {
                return;
            }
            // Each warning gets an equal star column, so three warnings take one third of the
            // width each.
            _linhaAvisos.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
            Grid.SetColumn(el, _linhaAvisos.ColumnDefinitions.Count - 1);
            _linhaAvisos.Children.Add(el);
            _linhaAvisos.Visibility = Visibility.Visible;
            if (_lblInfoFolha != null)
            {
                // Hidden rather than Collapsed, so the label keeps its layout size while the
                // warnings cover it.
                _lblInfoFolha.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Coluna da folha: cabeça com título, layout, botões de layout, contornos
        /// e carimbo; a folha desenhada com o zoom por cima; e a linha de informação.
        /// </summary>
        private Border _MontarColunaFolha()
        {
            // The card holds three rows: a header sized to its content, the sheet filling the
            // rest, and an information footer sized to its content.
            Border cartao = _CardMontar(new Thickness(12d));
            var grade = new Grid();
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grade.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1d, GridUnitType.Star) });
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var topo = new Grid { Margin = new Thickness(0d, 0d, 0d, 8d) };
            _topoFolha = topo;
            // Header columns are: title (star), layout combo (190), Editar, the action buttons,
            // contours, and stamp (star, capped at 170). Controls are placed by column index, not
            // by the order they are added.
            topo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
            topo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190d) });
            topo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            topo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            topo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            topo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star), MaxWidth = 170d });

            _lblTituloFolha = new TextBlock
            {
                FontSize = M_RAIO_CHIP,
                FontWeight = FontWeights.SemiBold,
                FontFamily = M_FONTE,
                Foreground = ArtemisTheme.TextoTituloBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0d, 0d, 8d, 0d)
            };
            var titulo = new DockPanel();
            Border trava = _MontarTravaPrancha();
            DockPanel.SetDock(trava, Dock.Left);
            titulo.Children.Add(trava);
            titulo.Children.Add(_lblTituloFolha);
            Grid.SetColumn(titulo, 0);
            topo.Children.Add(titulo);

            _cmbLayoutTela = new ComboBox
            {
                Height = 28d,
                FontSize = 11d,
                FontFamily = M_FONTE
            };
            _AplicarEstiloCombo(_cmbLayoutTela);
            // While _sincronizandoLayoutTela is set, selection changes are ignored. Otherwise the
            // Tag of the selected item is passed on, or null when no ComboBoxItem is selected.
            _cmbLayoutTela.SelectionChanged += (s, e) =>
            {
                if (_sincronizandoLayoutTela)
                {
                    return;
                }
                _EscolherLayoutTela((_cmbLayoutTela.SelectedItem as ComboBoxItem)?.Tag as string);
            };
            Grid.SetColumn(_cmbLayoutTela, 1);
            topo.Children.Add(_cmbLayoutTela);

            Button btnEditar = _BotaoPill("Editar", false, null, 11.5);
            btnEditar.Margin = new Thickness(6d, 0d, 0d, 0d);
            btnEditar.Padding = new Thickness(12d, 4d, 12d, 4d);
            // Editar opens the editor only when a layout is selected, whereas Novo always opens it
            // with true.
            btnEditar.Click += (s, e) =>
            {
                if (_LayoutSelecionadoTelaNova() != null)
                {
                    _AbrirEditorLayout(false);
                }
            };
            Grid.SetColumn(btnEditar, 2);
            topo.Children.Add(btnEditar);

            Button btnNovo = _BotaoPill("Novo", false, ICONE_MAIS, 11.5);
            btnNovo.Margin = new Thickness(6d, 0d, 0d, 0d);
            btnNovo.Padding = new Thickness(ESCALA_MAX, 4d, 12d, 4d);
            btnNovo.Click += (s, e) => _AbrirEditorLayout(true);

            Button btnSalvar = _BotaoPill("Salvar", false, ICONE_CHECK, 11.5);
            btnSalvar.Margin = new Thickness(6d, 0d, 0d, 0d);
            btnSalvar.Padding = new Thickness(ESCALA_MAX, 4d, 12d, 4d);
            btnSalvar.ToolTip = "Salvar esta prancha como layout";
            btnSalvar.Tag = "salvar-layout";
            btnSalvar.Click += (s, e) => _AbrirSalvarLayout();

            var acoes = new StackPanel { Orientation = Orientation.Horizontal };
            acoes.Children.Add(btnNovo);
            acoes.Children.Add(btnSalvar);

            Button btnArquivo = _BotaoPill("", false, ICONE_CHEVRON, 11.5);
            btnArquivo.Margin = new Thickness(6d, 0d, 0d, 0d);
            btnArquivo.Padding = new Thickness(6d, 4d, 6d, 4d);
            btnArquivo.ToolTip = "Exportar ou importar layout";
            btnArquivo.Tag = "arquivo-layout";
            // The menu opens 2 below the button's bottom edge, converted into _pageTelaNova
            // coordinates.
            btnArquivo.Click += (s, e) =>
            {
                _AbrirMenu(btnArquivo.TranslatePoint(new Point(0d, btnArquivo.ActualHeight + 2d), _pageTelaNova),
                    new List<KeyValuePair<string, Action>>
                    {
                        new KeyValuePair<string, Action>("Exportar este layout", _ExportarLayoutEscolhido),
                        new KeyValuePair<string, Action>("Importar layout", _ImportarLayoutEscolhido)
                    });
            };
            acoes.Children.Add(btnArquivo);
            Grid.SetColumn(acoes, 3);
            topo.Children.Add(acoes);

            _lblCarimboFolha = new TextBlock
            {
                FontSize = 11d,
                FontFamily = M_FONTE,
                Foreground = ArtemisTheme.TextoDicaBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8d, 0d, 0d, 0d),
                MaxWidth = 170d,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Cursor = Cursors.Hand
            };
            // The click is marked handled and switches to the "Familias" section.
            _lblCarimboFolha.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                _TrocarSecao("Familias");
            };
            Grid.SetColumn(_lblCarimboFolha, 5);
            topo.Children.Add(_lblCarimboFolha);

            _hostContornos = new Border
            {
                Margin = new Thickness(6d, 0d, 0d, 0d),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Mostrar ou esconder os contornos coloridos das vistas"
            };
            // Called right after _hostContornos is assigned, so that field is set when the
            // contours are painted.
            _PintarContornos();
            Grid.SetColumn(_hostContornos, 4);
            topo.Children.Add(_hostContornos);

            _cabecaFolha = new StackPanel();
            _cabecaFolha.Children.Add(topo);
            _cabecaFolha.Children.Add(_MontarHostEstilo());
            Grid.SetRow(_cabecaFolha, 0);
            grade.Children.Add(_cabecaFolha);

            _canvasFolha = new Canvas
            {
                Background = Brushes.Transparent,
                ClipToBounds = true
            };
            // The sheet is redrawn on every size change of the canvas.
            _canvasFolha.SizeChanged += (s, e) => _RenderFolha();
            // Click order on the sheet: with no tool active, a hit on a shape wins; otherwise a
            // hit on the stamp; otherwise the selection is cleared. The event is marked handled so
            // it does not bubble.
            _canvasFolha.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                if (_ferramenta == null && _ClicarEmForma(_PosMouse(e, _canvasFolha)))
                {
                    return;
                }
                if (_CliqueNoCarimbo(_edicao?.Prancha(_chaveSel), _PosMouse(e, _canvasFolha)))
                {
                    return;
                }
                _LimparSelecaoDaFolha();
            };
            Grid.SetRow(_canvasFolha, 1);
            grade.Children.Add(_canvasFolha);

            FrameworkElement zoom = _MontarControlesDeZoom();
            Grid.SetRow(zoom, 1);
            grade.Children.Add(zoom);
            // The zoom controls share the canvas row, and a z-index of 5 keeps them drawn above
            // it.
            Panel.SetZIndex(zoom, 5);

            var rodape = new StackPanel { Margin = new Thickness(0d, 4d, 0d, 0d) };
            // The label is created before _MontarLinhaDeInformacao, which places it in the
            // information row.
            _lblInfoFolha = new TextBlock
            {
                FontSize = 11d,
                FontFamily = M_FONTE,
                Foreground = ArtemisTheme.TextoDicaBrush,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            rodape.Children.Add(_MontarLinhaDeInformacao());
            _lblVistasFolha = new TextBlock
            {
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                FontFamily = M_FONTE,
                Foreground = ArtemisTheme.TextoTituloBrush,
                Margin = new Thickness(0d, 2d, 0d, 0d)
            };
            rodape.Children.Add(_lblVistasFolha);
            Grid.SetRow(rodape, 2);
            grade.Children.Add(rodape);

            cartao.Child = grade;
            return cartao;
        }

        /// <summary>
        /// Redesenha a coluna da folha para a prancha selecionada: título, carimbo,
        /// layout, prévias das vistas, imagem da folha e elementos.
        /// </summary>
        private void _RefreshFolha()
        {
            // Runs before the null checks, so it is also called with a null board.
            _AoMostrarPranchaElos(_edicao?.Prancha(_chaveSel));
            if (_canvasFolha == null || _edicao == null)
            {
                return;
            }
            PranchaTela prancha = _edicao.Prancha(_chaveSel);
            // A deleted board is shown as if none were selected.
            if (prancha != null && prancha.Apagada)
            {
                prancha = null;
            }
            _lblTituloFolha.Text = prancha == null ? "Selecione uma prancha" : prancha.Numero + "  " + prancha.Nome;
            _RefreshTravaPrancha();
            // An empty stamp name is shown as "(padrão)", and with no board the stamp label is
            // blank.
            _lblCarimboFolha.Text = prancha == null ? "" : "Carimbo: " + (string.IsNullOrEmpty(prancha.CarimboNome) ? "(padrão)" : prancha.CarimboNome);
            _SincronizarComboLayoutTela(prancha);
            // A preview is requested for each placed view whose item is known. The same loop runs
            // again at the end, after elements are ensured.
            if (prancha != null)
            {
                foreach (VistaNaFolha vista in prancha.Vistas)
                {
                    PlaceableItem item = _ItemDaVista(vista.VistaId);
                    if (item != null)
                    {
                        _GarantirPrevia(item, true, false);
                    }
                }
            }
            // The sheet read is requested even when the board is null. The resulting sheet value
            // is passed through as is.
            _GarantirFolhaLida(_FolhaDaPrancha(prancha), true);
            _RenderFolha();
            if (_abaParametros)
            {
                _RefreshPainelParametros();
            }
            if (prancha != null)
            {
                _GarantirCarimboNaFolha(prancha);
                if (!prancha.Nova)
                {
                    // A sheet image is fetched only for boards already in the project, and only
                    // when some view title is wider than ESCALA_MIN or the board has images.
                    if (prancha.Vistas.Any(x => x.TituloWMm > ESCALA_MIN) || prancha.Imagens.Count > 0)
                    {
                        _GarantirImagemDaFolha(_retrato?.Folha(prancha.Chave), true);
                    }
                }
                _GarantirElementos(prancha, true);
                foreach (VistaNaFolha vista in prancha.Vistas)
                {
                    PlaceableItem item = _ItemDaVista(vista.VistaId);
                    if (item != null)
                    {
                        _GarantirPrevia(item, true, false);
                    }
                }
            }
        }
    }
}
