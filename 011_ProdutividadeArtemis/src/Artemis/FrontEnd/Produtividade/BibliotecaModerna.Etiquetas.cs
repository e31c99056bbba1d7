/*
 * Builds the filter strip of the library window and the category rows of its sidebar, and handles
 * renaming a category. The strip holds up to three action buttons, a favourites chip, a
 * version-compatibility chip and one chip per tag found in the current view. All of these read and
 * change shared window state: the active category and source, the set of active tags, the
 * favourites-only flag and the compatibility mode. Each click handler changes that state and then
 * rebuilds through _MontarSidebarCategorias, _MontarChipsEtiquetas and _AplicarFiltro. Chip
 * visibility for the tag search box is applied last, in _AplicarFiltroDeChips.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;
using ProdutividadeArtemis.Biblioteca;

namespace Artemis.FrontEnd.Produtividade
{
    public partial class BibliotecaModerna : Window
    {
        /// <summary>
        /// Rebuilds every chip and button from scratch, so each click only has to change state and
        /// call this again. The view is _itens narrowed to the active category (case-insensitive)
        /// and, when a source is set, to items whose source matches it.
        /// </summary>
        private void _MontarChipsEtiquetas()
        {
            if (_barraAcoes != null) _barraAcoes.Children.Clear();
            if (_chipsFixosFiltros != null) _chipsFixosFiltros.Children.Clear();
            var daVista = _categoriaAtiva == null
                ? _itens
                : _itens.Where(i => i.Categoria != null && i.Categoria.Equals(_categoriaAtiva, StringComparison.OrdinalIgnoreCase)
                                    && (_fonteCategoriaAtiva == null || _FonteDoItem(i) == _fonteCategoriaAtiva)).ToList();
            // Tags come from the narrowed view, so chips are offered only for tags present in the
            // current category.
            var todas = BibliotecaAction.ListarEtiquetas(daVista);
            // Drops active tags that no longer appear in the view (case-insensitive), so no tag
            // filter can stay applied without a chip to turn it off. Example: active {"Porta"},
            // then a switch to a category whose only tag is "Janela" leaves the set empty.
            _etiquetasAtivas.RemoveWhere(t => !todas.Any(x => x.Equals(t, StringComparison.OrdinalIgnoreCase)));
            _wrapEtiquetas.Children.Clear();

            // The action bar starts hidden, and each button added below makes it visible, so it
            // shows only when at least one button exists.
            if (_barraAcoes != null) { _barraAcoes.Children.Clear(); _barraAcoes.Visibility = Visibility.Collapsed; }

            // Counts over _itensCrus rather than the category view, so the number covers the whole
            // loaded list. Only local family items with a known version below VERSAO_HOST count;
            // items without a version are left out.
            int precisamAtualizar = _itensCrus == null ? 0
                : _itensCrus.Count(i => !i.EhRemoto && i.Tipo == TipoItem.Familia
                                        && i.VersaoRevit.HasValue && i.VersaoRevit.Value < VERSAO_HOST);
            if (precisamAtualizar > 0)
            {
                var btnAtualizar = new Border
                {
                    Background = BibUI.Br("#1464BE"), CornerRadius = new CornerRadius(9),
                    Padding = new Thickness(9, 3, 9, 3), Margin = new Thickness(0, 0, 6, 4),
                    Cursor = Cursors.Hand,
                    ToolTip = "Abre cada família de versão anterior e salva a variante do Revit " + VERSAO_HOST + " na biblioteca (as antigas ficam)."
                };
                btnAtualizar.Child = new TextBlock
                {
                    Text = "⬆ Atualizar " + precisamAtualizar + " família(s) → Revit " + VERSAO_HOST,
                    FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White
                };
                // Marking the event handled keeps the click from reaching handlers further up the
                // visual tree.
                btnAtualizar.MouseLeftButtonUp += (s, e) => { e.Handled = true; _PedirAtualizarTodasVersao(); };
                _barraAcoes.Children.Add(btnAtualizar);
                _barraAcoes.Visibility = Visibility.Visible;
            }

            // Na vista RaltaTix, oferece comparar as famílias carregadas
            // neste projeto com a versão que está na nuvem e atualizar as que estão desatualizadas.
            if (_escopoBiblioteca == "ax" && _itensCrus != null
                && _itensCrus.Any(i => i.EhRemoto))
            {
                // A null pending list counts as zero, which gives the neutral "check updates" look
                // instead of the orange "N updates" look.
                int pendentes = _atualizacoesProjetoPendentes == null ? 0 : _atualizacoesProjetoPendentes.Count;
                var btn = new Border
                {
                    Background = pendentes > 0 ? BibUI.Br("#D97706") : ArtemisTheme.FundoSecaoSutilBrush,
                    BorderBrush = BibUI.Br(pendentes > 0 ? "#D97706" : "#1464BE"), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(9), Padding = new Thickness(9, 3, 9, 3),
                    Margin = new Thickness(0, 0, 6, 4), Cursor = Cursors.Hand,
                    ToolTip = pendentes > 0
                        ? pendentes + " família(s) carregadas neste projeto têm versão nova no catálogo — clique para ver e atualizar."
                        : "Compara as famílias RaltaTix carregadas neste projeto com o catálogo e oferece recarregar as desatualizadas."
                };
                btn.Child = new TextBlock
                {
                    Text = pendentes > 0 ? "⬆ " + pendentes + " atualização(ões) do projeto…" : "⟳ Atualizações do projeto…",
                    FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                    Foreground = pendentes > 0 ? Brushes.White : BibUI.Br("#1464BE")
                };
                btn.MouseLeftButtonUp += (s, e) => { e.Handled = true; _PedirVerificarAtualizacoes(false); };
                _barraAcoes.Children.Add(btn);
                _barraAcoes.Visibility = Visibility.Visible;
            }

            // The total adds personal items from the raw list to the entries returned by both
            // BibliotecaAxOcultas lists. If either list throws, the exception is swallowed and
            // only the personal items are counted.
            int personalizadas = _itensCrus == null ? 0 : _itensCrus.Count(i => i.PessoalAx);
            try { personalizadas += BibliotecaAxOcultas.Listar().Count + BibliotecaAxOcultas.ListarItens().Count; } catch { }
            // The count is computed in every scope, but the reset button appears only in the "ax"
            // scope.
            if (_escopoBiblioteca == "ax" && personalizadas > 0)
            {
                var btn = new Border
                {
                    Background = ArtemisTheme.FundoSecaoSutilBrush, BorderBrush = BibUI.Br("#FFB800"), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(9), Padding = new Thickness(9, 3, 9, 3),
                    Margin = new Thickness(0, 0, 6, 4), Cursor = Cursors.Hand,
                    ToolTip = "Escolha quais personalizações remover: edição removida = o item oficial volta; item pessoal removido = apagado de vez."
                };
                btn.Child = new TextBlock
                {
                    Text = "↺ Resetar personalizações (" + personalizadas + ")…",
                    FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                    Foreground = BibUI.Br("#FFB800")
                };
                btn.MouseLeftButtonUp += (s, e) => { e.Handled = true; _AbrirResetAx(); };
                _barraAcoes.Children.Add(btn);
                _barraAcoes.Visibility = Visibility.Visible;
            }

            // Favourites are counted within the current view, so the number follows the selected
            // category.
            int qtdFav = daVista == null ? 0 : daVista.Count(i => BibliotecaFavoritos.EhFavorito(i));
            // The chip is clickable when favourites exist or when favourites-only is already on,
            // so the filter can be switched off even if the count has dropped to zero.
            var temFav = qtdFav > 0 || _soFavoritos;
            var chipFavoritos = new Border
            {
                Background = _soFavoritos ? BibUI.Br("#FFB800") : ArtemisTheme.FundoSecaoSutilBrush,
                BorderBrush = temFav ? BibUI.Br("#FFB800") : ArtemisTheme.BordaBrush, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9), Padding = new Thickness(9, 0, 9, 0),
                Margin = new Thickness(0, 0, 6, 0), Height = 26, VerticalAlignment = VerticalAlignment.Center,
                Cursor = temFav ? Cursors.Hand : Cursors.Arrow,
                Opacity = temFav ? 1 : 0.45,
                ToolTip = temFav ? "Mostrar apenas os itens favoritados (★)" : "Nenhum item favoritado nesta categoria"
            };
            chipFavoritos.Child = new TextBlock
            {
                Text = "★ Só favoritos" + (_soFavoritos ? "" : " (" + qtdFav + ")"),
                FontSize = 10.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
                Foreground = _soFavoritos ? BibUI.Br("#0D1B3E") : (temFav ? BibUI.Br("#FFB800") : ArtemisTheme.TextoDicaBrush)
            };
            if (temFav)
            {
                // Toggles the flag, then rebuilds the sidebar and the chips before reapplying the
                // item filter.
                chipFavoritos.MouseLeftButtonUp += (s, e) =>
                {
                    e.Handled = true;
                    _soFavoritos = !_soFavoritos;
                    _MontarSidebarCategorias();
                    _MontarChipsEtiquetas();
                    _AplicarFiltro();
                };
            }
            _chipsFixosFiltros.Children.Add(chipFavoritos);

            // Modos: 0 = mostrar (esmaecidas), 1 = ocultar, 2 = só posteriores.
            int futuras = _itensCrus == null ? 0
                : _itensCrus.Count(i => i.VersaoRevit.GetValueOrDefault() > VERSAO_HOST);
            // In hide mode (1) the chip appears only when newer items exist. In the other modes it
            // always appears, so the user can get back to hiding even after the newer items are
            // gone.
            if (futuras > 0 || _modoCompat != 1)
            {
                string rotulo =
                    _modoCompat == 0 ? "⚠ mostrando " + futuras + " posterior(es)" :
                    _modoCompat == 1 ? "☒ " + futuras + " de versão posterior — mostrar" :
                    "⚠ SÓ posteriores";
                var chipFuturas = new Border
                {
                    Background = _modoCompat == 1 ? ArtemisTheme.FundoSecaoSutilBrush : BibUI.Br("#D97706"),
                    BorderBrush = BibUI.Br("#D97706"), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(9), Padding = new Thickness(9, 0, 9, 0),
                    Margin = new Thickness(0, 0, 6, 0), Height = 26, VerticalAlignment = VerticalAlignment.Center,
                    Cursor = Cursors.Hand,
                    ToolTip = "Famílias salvas em Revit mais novo que o " + VERSAO_HOST + " não abrem aqui. Clique para alternar: mostrar (esmaecidas) / só elas / ocultar de novo."
                };
                chipFuturas.Child = new TextBlock
                {
                    Text = rotulo, FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = _modoCompat == 1 ? BibUI.Br("#D97706") : Brushes.White
                };
                chipFuturas.MouseLeftButtonUp += (s, e) =>
                {
                    e.Handled = true;
                    // Cycles through the modes 1 → 0 → 2 → 1: hidden, shown dimmed, only newer,
                    // hidden again.
                    _modoCompat = _modoCompat == 1 ? 0
                        : _modoCompat == 0 ? 2 : 1;
                    // Here the change goes through _AplicarModoCompat instead of the rebuild calls
                    // the other chips use.
                    _AplicarModoCompat();
                };
                _chipsFixosFiltros.Children.Add(chipFuturas);
            }

            // The strip collapses only when there are no tags, no tag chips and no fixed chips.
            // _wrapEtiquetas was emptied above, so at this point only the tag list and the fixed
            // chips decide it.
            _faixaEtiquetas.Visibility = todas.Count == 0 && _wrapEtiquetas.Children.Count == 0
                                         && (_chipsFixosFiltros == null || _chipsFixosFiltros.Children.Count == 0)
                ? Visibility.Collapsed : Visibility.Visible;
            foreach (var tag in todas)
            {
                // The closure below captures this copy of the tag.
                var local = tag;
                bool ativa = _etiquetasAtivas.Contains(tag);
                var chip = new Border
                {
                    Background = ativa ? BibUI.Br("#1464BE") : ArtemisTheme.FundoSecaoSutilBrush,
                    BorderBrush = ativa ? BibUI.Br("#1464BE") : ArtemisTheme.BordaBrush, BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 0, 8, 0),
                    Margin = new Thickness(0, 0, 5, 0), Height = 26, VerticalAlignment = VerticalAlignment.Center,
                    Cursor = Cursors.Hand
                };
                chip.Child = new TextBlock
                {
                    Text = tag, FontSize = 10, FontWeight = ativa ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = ativa ? Brushes.White : ArtemisTheme.TextoCorpoBrush,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Toggles the tag in the active set, then rebuilds the strip so this chip's style
                // reflects the new state, and reapplies the filter.
                chip.MouseLeftButtonUp += (s, e) =>
                {
                    if (_etiquetasAtivas.Contains(local)) _etiquetasAtivas.Remove(local); else _etiquetasAtivas.Add(local);
                    _MontarChipsEtiquetas(); _AplicarFiltro();
                };
                // The tag text is stored on the chip so _AplicarFiltroDeChips can read it back
                // when matching the search box.
                chip.Tag = local;
                _wrapEtiquetas.Children.Add(chip);
            }
            // Reapplies the search-box text to the freshly built chips, so a typed query survives
            // each rebuild.
            _AplicarFiltroDeChips();
        }

        /// <summary>
        /// Lists every tag in the active category in a popup, reading item tags directly. Unlike
        /// the strip, this ignores _fonteCategoriaAtiva.
        /// </summary>
        private void _AbrirListaTodasEtiquetas(FrameworkElement alvo)
        {
            try
            {
                var origem = (_itens ?? new List<ItemBiblioteca>())
                    .Where(i => _categoriaAtiva == null || (i.Categoria ?? "").Equals(_categoriaAtiva, StringComparison.OrdinalIgnoreCase));
                // The SortedSet trims, deduplicates case-insensitively and sorts. For two
                // spellings that differ only in case, the first one seen is kept. Example: "Porta"
                // then " porta " gives one entry, "Porta".
                var tudo = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var it in origem)
                    foreach (var e in it.Etiquetas ?? new List<string>()) if (!string.IsNullOrWhiteSpace(e)) tudo.Add(e.Trim());

                // With no tags a message is shown instead of the popup; it names the category when
                // one is active.
                if (tudo.Count == 0)
                { BibMsg.Show(_categoriaAtiva == null ? "Esta biblioteca ainda não tem etiquetas." : "A categoria “" + _categoriaAtiva + "” não tem etiquetas.", "RaltaTix — Biblioteca"); return; }

                var itens = new List<KeyValuePair<string, Action>>();
                foreach (var tag in tudo)
                {
                    var local = tag; bool ativa = _etiquetasAtivas.Contains(local);
                    // Active tags get a check mark; the others get spaces of similar width so the
                    // names line up. Each action toggles its tag and rebuilds the same way the
                    // strip chips do.
                    itens.Add(new KeyValuePair<string, Action>(
                        (ativa ? "✓  " : "    ") + local,
                        () => { if (_etiquetasAtivas.Contains(local)) _etiquetasAtivas.Remove(local); else _etiquetasAtivas.Add(local);
                                _MontarChipsEtiquetas(); _AplicarFiltro(); }));
                }
                if (_etiquetasAtivas.Count > 0)
                {
                    // A "---" entry with no action goes before the clear option, which appears
                    // only while some tag is active.
                    itens.Add(new KeyValuePair<string, Action>("---", null));
                    itens.Add(new KeyValuePair<string, Action>("✕  Limpar filtros de etiqueta",
                        () => { _etiquetasAtivas.Clear(); _MontarChipsEtiquetas(); _AplicarFiltro(); }));
                }
                // Any exception while gathering tags or opening the popup is reported in a message
                // box.
                _AbrirPopupNavy(itens, alvo);
            }
            catch (Exception ex) { BibMsg.Show("Erro: " + ex.Message, "RaltaTix — Biblioteca"); }
        }

        /// <summary>
        /// Hides tag chips that don't match the search box. Both the query and the tag go through
        /// BuscaBib.Normalizar and are compared ordinally by substring. An empty query shows every
        /// chip, and active tags always stay visible. Example: the query "por" keeps "Porta", and
        /// also "Janela" if it is active.
        /// </summary>
        private void _AplicarFiltroDeChips()
        {
            try
            {
                string q = BuscaBib.Normalizar(_txtBuscaEtiqueta?.Text ?? "");
                foreach (var ch in _wrapEtiquetas.Children)
                {
                    var chip = ch as Border; if (chip == null) continue;
                    string tag = chip.Tag as string; if (tag == null) continue;
                    bool mostrar = q.Length == 0 || BuscaBib.Normalizar(tag).IndexOf(q, StringComparison.Ordinal) >= 0 || _etiquetasAtivas.Contains(tag);
                    chip.Visibility = mostrar ? Visibility.Visible : Visibility.Collapsed;
                }
                // Scrolls back to the start so matching chips aren't left out of view after others
                // collapse.
                _scrollEtiquetas.ScrollToHorizontalOffset(0);
            }
            catch { }
        }

        /// <summary>
        /// Builds one sidebar row: an optional star, a label and a count badge. A null catValor is
        /// the "all" row, active when no category is selected. A named row is active only when its
        /// name matches case-insensitively and its source matches exactly, with null equal to null.
        /// Example: "Portas"/"ax" against an active "portas"/"ax" is active, but against
        /// "portas"/null it is not.
        /// </summary>
        private Border _ItemCategoria(string catValor, string rotulo, int n, string fonte = null)
        {
            bool ativa = (catValor == null && _categoriaAtiva == null)
                         || (catValor != null && catValor.Equals(_categoriaAtiva, StringComparison.OrdinalIgnoreCase)
                             && string.Equals(fonte, _fonteCategoriaAtiva, StringComparison.Ordinal));
            var bd = new Border
            {
                CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 7, 8, 7), Margin = new Thickness(8, 0, 8, 3),
                Cursor = Cursors.Hand, Background = ativa ? BibUI.BrancoAlpha(34) : Brushes.Transparent
            };
            // A null source is looked up as the empty string in the category favourites.
            bool ehFav = catValor != null && BibliotecaFavoritos.EhFavoritaCategoria(catValor, fonte ?? "");
            var linha = new Grid();
            // Three columns: column 0 (sized to its content) for the star, column 1 (filling the
            // rest) for the label, column 2 (sized to its content) for the badge. The star keeps
            // the default column 0.
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bd.Child = linha;
            if (ehFav)
            {
                var estrela = new TextBlock
                {
                    Text = "★", FontSize = 10.5, Foreground = BibUI.Br("#FFB800"),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0)
                };
                linha.Children.Add(estrela);
            }
            var texto = _TextoDeslizante(new TextBlock
            {
                Text = rotulo, FontSize = 11.5, FontWeight = ativa ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = ativa ? BibUI.Br("#00D9FF") : BibUI.BrancoAlpha(215), VerticalAlignment = VerticalAlignment.Center,
                ToolTip = rotulo
            }, bd, BibUI.Hex("#0D1B3E"));
            // The value returned by _TextoDeslizante, not the bare TextBlock, is what goes into
            // the label column.
            Grid.SetColumn(texto, 1);
            linha.Children.Add(texto);
            var badge = new Border
            {
                Background = ativa ? BibUI.Br("#00D9FF") : BibUI.BrancoAlpha(40), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = n.ToString(), FontSize = 9, FontWeight = FontWeights.SemiBold,
                                        Foreground = ativa ? BibUI.Br("#0D1B3E") : Brushes.White }
            };
            Grid.SetColumn(badge, 2);
            linha.Children.Add(badge);
            // The badge hides while the pointer is over the row and returns when it leaves.
            bd.MouseEnter += (s, e) => { badge.Visibility = Visibility.Collapsed; };
            bd.MouseLeave += (s, e) => { badge.Visibility = Visibility.Visible; };
            // The hover tint is attached only to inactive rows, so it never replaces the highlight
            // of the active row.
            if (!ativa) { bd.MouseEnter += (s, e) => bd.Background = BibUI.BrancoAlpha(16); bd.MouseLeave += (s, e) => bd.Background = Brushes.Transparent; }
            // Marking the press handled stops it from reaching parent elements.
            bd.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
            };
            // Selecting a row clears the active tags, since they belonged to the previous view. It
            // then rebuilds the sidebar, the chips and the filter, in that order.
            bd.MouseLeftButtonUp += (s, e) =>
            {
                e.Handled = true;
                _categoriaAtiva = catValor;
                _fonteCategoriaAtiva = fonte;
                _etiquetasAtivas.Clear();
                _MontarSidebarCategorias();
                _MontarChipsEtiquetas();
                _AplicarFiltro();
            };
            // Right-click choice: rows from the "ax" source open the category menu. Other named
            // rows, except "Sem categoria", get rename, remove and favourite options. Favouriting
            // from this menu always passes the "local" source.
            if (catValor != null && fonte == "ax")
            {
                var fonteCat = fonte!;
                bd.MouseRightButtonUp += (s, e) =>
                {
                    _AbrirMenuCategoria(bd, catValor, fonteCat);
                    e.Handled = true;
                };
            }
            else if (catValor != null && fonte != "ax" && !catValor.Equals("Sem categoria", StringComparison.OrdinalIgnoreCase))
            {
                bd.MouseRightButtonUp += (s, e) =>
                {
                    _AbrirPopupNavy(new List<KeyValuePair<string, Action>>
                    {
                        new KeyValuePair<string, Action>("Renomear \"" + catValor + "\"", () => _RenomearCategoriaUi(catValor)),
                        new KeyValuePair<string, Action>("Remover categoria \"" + catValor + "\"", () => _ExcluirCategoriaUi(catValor)),
                        new KeyValuePair<string, Action>(
                            FavoritosPorDispositivo
                                ? "Favoritar categoria ★"
                                : "Favoritar categoria (criar lista + pastas)",
                            () => _PedirFavoritarCategoria(catValor, "local")),
                    }, bd);
                    e.Handled = true;
                };
            }
            return bd;
        }

        /// <summary>
        /// Does nothing while OcupadoComApi is set. Any exception during the rename is shown in a
        /// message box.
        /// </summary>
        private void _RenomearCategoriaUi(string cat)
        {
            if (this.OcupadoComApi) return;
            try
            {
                var dlg = new EscolherCategoriaDialog("Novo nome para a categoria \"" + cat + "\":",
                                                      new List<string>(), cat, false, null);
                dlg.Owner = this;
                // The native owner falls back to the process main window handle only when neither
                // a WPF owner nor a native owner is set. Failures in this step are ignored.
                try
                {
                    var interop = new WindowInteropHelper(dlg);
                    if (dlg.Owner == null && interop.Owner == IntPtr.Zero)
                        interop.Owner = Process.GetCurrentProcess().MainWindowHandle;
                }
                catch { }
                // Cancelling the dialog or entering a blank name stops here.
                if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.Categoria)) return;
                // A name equal to the old one after trimming stops here. The check is ordinal, so
                // a case-only change such as "portas" to "Portas" still goes through.
                if (dlg.Categoria.Trim().Equals(cat, StringComparison.Ordinal)) return;
                BibliotecaAction.RenomearCategoria(cat, dlg.Categoria);
                // Moves the favourite entry from the old key to the new one under the "local"
                // source, so the star follows the renamed category.
                BibliotecaFavoritos.MoverChave(
                    BibliotecaFavoritos.ChaveCategoria(cat, "local"),
                    BibliotecaFavoritos.ChaveCategoria(dlg.Categoria.Trim(), "local"));
                // If the renamed category was selected, the selection moves to the new trimmed
                // name so the view stays on it after the reload.
                if (cat.Equals(_categoriaAtiva, StringComparison.OrdinalIgnoreCase)) _categoriaAtiva = dlg.Categoria.Trim();
                // Reloads everything before updating the footer with the confirmation.
                _RecarregarTudo();
                _lblResumoRodape.Text = "Categoria renomeada para \"" + dlg.Categoria + "\"  ✓";
            }
            catch (Exception ex) { BibMsg.Show("Erro: " + ex.Message, "RaltaTix — Biblioteca"); }
        }
    }
}
