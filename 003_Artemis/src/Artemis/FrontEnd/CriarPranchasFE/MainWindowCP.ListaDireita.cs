/*
 * Builds and refreshes the right-hand column of the window, which is a virtualized list of
 * filtered item cards grouped into collapsible sections. It also handles dragging cards onto the
 * sheet canvas and the resizable column dividers. The filter fields (category, type, system, the
 * soltas flag and the search text) feed _RefreshFiltrosDireita, which refills the type and system
 * combo boxes, and _RefreshListaDireita, which rebuilds _linhasDireita as a list of row factories
 * that the virtual ItemsControl invokes only for realized rows. Open or collapsed sections live in
 * _secaoDireitaAberta, keyed by a slash-joined path, so clicking a header flips one entry and
 * rebuilds the whole list. A drag runs _IniciarArrasteVista on mouse down, _MoverArrasteVista on
 * each move, and _SoltarArrasteVista or _CancelarArrasteVista at the end, with the shared
 * _arrVista fields holding the in-flight state.
 */
using CriarPranchasEngine;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Artemis.FrontEnd.Shared;
using Media = System.Windows.Media;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        private static ItemsControl _MontarListaVirtual()
        {
            ItemsControl il = new ItemsControl();
            il.Focusable = false;
            // CanContentScroll must be True because a VirtualizingStackPanel only virtualizes
            // under item-based logical scrolling. Horizontal scrolling is disabled so rows take
            // the column width and their text trims instead of scrolling sideways.
            il.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' "
                + "TargetType='ItemsControl'><ScrollViewer CanContentScroll='True' "
                + "VerticalScrollBarVisibility='Auto' HorizontalScrollBarVisibility='Disabled' Focusable='False'>"
                + "<ItemsPresenter/></ScrollViewer></ControlTemplate>");
            il.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel)));
            VirtualizingPanel.SetIsVirtualizing(il, true);
            // Recycling reuses row containers as the user scrolls, so a card's visual tree can be
            // unloaded and rebuilt many times. The thumbnail registry in _CartaoItemTela depends
            // on this.
            VirtualizingPanel.SetVirtualizationMode(il, VirtualizationMode.Recycling);
            VirtualizingPanel.SetScrollUnit(il, ScrollUnit.Item);
            // Each entry in ItemsSource is presented through a LinhaVirtualDaLista element.
            il.ItemTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(LinhaVirtualDaLista)) };
            return il;
        }

        // Categoria vira a origem dos cards (navegação lateral plana: clicar categoria = filtro, não aba)
        private void _DefinirCategoria(string c)
        {
            // A null category becomes "*", meaning all categories. Type and the soltas flag reset
            // on every category change, but the system filter is kept and revalidated later by
            // _RefreshFiltrosDireita.
            _filtroCategoria = c ?? "*"; _filtroTipo = "*"; _filtroSoltas = false;
            // When the parameters tab is active, control goes to _DefinirAbaParametros(false)
            // instead of refreshing the filters and list here.
            if (_abaParametros) { _DefinirAbaParametros(false); } else { _RefreshFiltrosDireita(); _RefreshListaDireita(); }
        }

        // Organização da coluna direita: por pastas das pranchas (padrão) ou "pavimento"
        private void _DefinirOrganizacao(string org)
        {
            _organizacaoVistas = org;
            // eco na legenda do ComboBox (re-entrada do SelectionChanged bloqueada pelo guard de sincronização)
            if (_cmbOrganizar != null && !_sincronizandoFiltros) { _sincronizandoFiltros = true; try { _Selecionar(_cmbOrganizar, org); } finally { _sincronizandoFiltros = false; } }
            // The draft is saved before the rebuild, so the chosen organization is stored even if
            // the refresh fails.
            _SalvarRascunhoAgora();
            _RefreshListaDireita();
        }

        // Filtros laterais novos: busca textual + tipo + sistema, encadeados sobre a categoria
        private string _BuscaDireita { get { return _txtBuscaTela?.Text ?? ""; } }

        // Atualiza abas de categoria e REFAZ AS LISTAS do tipo e do sistema. Sistemas cruzam com o
        // tipo escolhido; a escolha é mantida se ainda existir na lista nova.
        private void _RefreshFiltrosDireita()
        {
            // Returns early if the filter UI has not been built yet. After this check the code
            // also assumes _cmbSistema exists.
            if (_cmbTipo == null) return;
            foreach (KeyValuePair<string, Border> kv in _abasCategoria)
            {
                // A category tab is highlighted only when it matches the filter and the parameters
                // tab is not active, so at most one of the two tab groups looks selected.
                bool sel = kv.Key == _filtroCategoria && !_abaParametros;
                kv.Value.BorderBrush = sel ? ArtemisTheme.BotaoPrimarioBrush : Media.Brushes.Transparent;
                // Assumes every category tab Border holds a TextBlock directly; any other child
                // would throw on this cast.
                TextBlock tb = (TextBlock)kv.Value.Child;
                tb.FontWeight = sel ? FontWeights.SemiBold : FontWeights.Normal;
                tb.Foreground = sel ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.TextoDicaBrush;
            }
            if (_abaParam != null)
            {
                _abaParam.BorderBrush = _abaParametros ? ArtemisTheme.BotaoPrimarioBrush : Media.Brushes.Transparent;
                TextBlock tp = (TextBlock)_abaParam.Child;
                tp.FontWeight = _abaParametros ? FontWeights.SemiBold : FontWeights.Normal;
                tp.Foreground = _abaParametros ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.TextoDicaBrush;
            }
            // The flag stays set while the combos are cleared and refilled, so the selection
            // changes this causes are not taken as user choices. The finally block clears it even
            // if filling throws.
            _sincronizandoFiltros = true;
            try
            {
            // A null item list is treated as empty, which leaves only the "all" entries in both
            // combos.
            List<PlaceableItem> visiveis = _allItems ?? new List<PlaceableItem>();
            string busca = _BuscaDireita;

            // TIPO: lista os tipos presentes na categoria, preservando a escolha se ela sobrevive
            _cmbTipo.Items.Clear();
            // Tag "*" is the all-types entry, and _Selecionar falls back to index 0 when nothing
            // matches.
            _cmbTipo.Items.Add(new ComboBoxItem { Content = "Tipo", Tag = "*", ToolTip = "Todos os tipos" });
            foreach (string tipo in FiltroDeVistas.TiposPresentes(visiveis, _filtroCategoria))
            {
                _cmbTipo.Items.Add(new ComboBoxItem { Content = tipo, Tag = tipo });
            }
            // Keeps the earlier type if the new category still offers it. For example, a chosen
            // type missing from the newly picked category resets _filtroTipo to "*".
            if (!_Selecionar(_cmbTipo, _filtroTipo)) _filtroTipo = "*";
            // A count of 1 means only the "all" entry is present, so there is nothing to choose.
            _cmbTipo.IsEnabled = _cmbTipo.Items.Count > 1; // sem tipos a escolher = desabilitado

            // SISTEMA: lista sistemas presentes DENTRO do tipo já escolhido; reseta se a escolha sumir
            _cmbSistema.Items.Clear();
            _cmbSistema.Items.Add(new ComboBoxItem { Content = "Sistema", Tag = "*" });
            // Systems are listed after the type has been revalidated, and they are also narrowed
            // by the current search text. Each entry's tooltip shows its item count.
            foreach (KeyValuePair<string, int> s in FiltroDeVistas.Sistemas(visiveis, busca, _filtroCategoria, _filtroTipo))
            {
                _cmbSistema.Items.Add(new ComboBoxItem { Content = s.Key, Tag = s.Key, ToolTip = s.Value + " itens" });
            }
            if (!_Selecionar(_cmbSistema, _filtroSistema)) { _filtroSistema = "*"; _cmbSistema.SelectedIndex = 0; }
            }
            finally { _sincronizandoFiltros = false; }
        }

        /// <summary>
        /// Linear scan for the first ComboBoxItem whose string Tag equals the given tag. A miss
        /// selects index 0 and returns false, and callers use that false to reset their stored
        /// filter to "*".
        /// </summary>
        private static bool _Selecionar(ComboBox c, string tag)
        {
            for (int i = 0; i < c.Items.Count; i++)
                if (((c.Items[i] as ComboBoxItem)?.Tag as string) == tag) { c.SelectedIndex = i; return true; }
            c.SelectedIndex = 0;
            return false;
        }

        /// <summary>
        /// Thumbnail-size variant of _Imagem, using the IMG_MINI size.
        /// </summary>
        private BitmapSource _BitmapMini(string caminho) { return _Imagem(caminho, IMG_MINI); }

        /// <summary>
        /// Fills the thumbnail box with three fallbacks in order: the item's preview bitmap, then a
        /// scaled mini grid for a table with a cached preview in _tabelasTela, then a 16 px icon
        /// for the item type.
        /// </summary>
        private void _PreencherMiniatura(Border b, PlaceableItem it)
        {
            BitmapSource bmp = _BitmapMini(it.PreviaCaminho);
            if (bmp != null)
            {
                b.Child = new Image { Source = bmp, Stretch = Media.Stretch.Uniform };
            }
            else if (_EhTabela(it) && _tabelasTela != null && _tabelasTela.TryGetValue(_IdDe(it), out TabelaPrevia pt2) && pt2 != null)
            {
                // The Viewbox scales the generated grid down uniformly to fit the small thumbnail
                // box.
                b.Child = new Viewbox { Stretch = Media.Stretch.Uniform, Child = _GradeSimplesDaTabela(pt2, 6) };
            }
            else
            {
                Path icone = _IconePath(MiniaturaDeLayout.IconePara(it.Type), ArtemisTheme.TextoDicaBrush, 16, 1.2);
                icone.HorizontalAlignment = HorizontalAlignment.Center;
                icone.VerticalAlignment = VerticalAlignment.Center;
                b.Child = icone;
            }
        }

        // repinta a miniatura da linha ainda carregada do item
        private void _AtualizarMiniaturaDaLista(PlaceableItem it)
        {
            // Only rows that are currently realized are in _miniaturasLista. If the item's row is
            // not loaded, nothing happens, and the row shows the current image when it is next
            // built.
            if (it != null && _miniaturasLista != null && _miniaturasLista.TryGetValue(_IdDe(it), out Border b))
            {
                _PreencherMiniatura(b, it);
            }
        }

        private void _RefreshListaDireita()
        {
            if (_listaDireita == null) return;
            // Fresh collections on every call. Rows are stored as factories, so cards are built
            // only when the virtualized panel realizes them, not for every filtered item.
            _linhasDireita = new List<Func<FrameworkElement>>();
            _idsVisiveisDireita = new List<long>();
            _miniaturasLista = new Dictionary<long, Border>();
            // Search text, category, type and system are applied together in one pass.
            List<PlaceableItem> itensFiltrados = FiltroDeVistas.Aplicar(_allItems, _BuscaDireita, _filtroCategoria, _filtroTipo, _filtroSistema);
            // filtro de soltas: só em Vistas
            if (_filtroSoltas && _filtroCategoria == "Vistas")
            {
                // The soltas filter applies only in the "Vistas" category. In any other category
                // the flag is ignored without being cleared.
                itensFiltrados = itensFiltrados.Where(_EhSolta).ToList();
            }
            _RefreshChipSoltas();
            // contagem do chip: só na lista. O título dos cards dentro da aba de Parâmetros fica como está
            if (_lblQtdVistas != null && !_abaParametros) _lblQtdVistas.Text = itensFiltrados.Count.ToString();
            _AdicionarGruposNaLista();
            // dois jeitos de organizar a coluna direita: pelas pastas das pranchas (padrão) ou por pavimento
            List<NoDeVistas> nosTela = _organizacaoVistas == "pavimento"
                ? ArvoreDeVistas.PorPavimento(itensFiltrados)
                : ArvoreDeVistas.ComoNoNavegador(itensFiltrados);
            // só a pasta "Sem pasta": lista plana, sem seção
            if (nosTela.Count == 1 && _organizacaoVistas != "pavimento" && nosTela[0].Titulo == "Sem pasta")
            {
                // A single "Sem pasta" node in folder mode is listed flat with no header, at depth
                // 0. Pavement mode always keeps its headers.
                foreach (PlaceableItem i in nosTela[0].Itens)
                {
                    // Each lambda captures its own copy of the item, so deferred row creation
                    // builds the right card.
                    PlaceableItem ic = i;
                    _idsVisiveisDireita.Add(_IdDe(ic));
                    _linhasDireita.Add(() => _CartaoItemTela(ic, 0));
                }
            }
            else
            {
                foreach (NoDeVistas no in nosTela)
                {
                    _AdicionarNoDeVistas(no, 0, no.Titulo);
                }
            }
            // The empty-state message is appended after any headers, so it appears at the end of
            // the list.
            if (itensFiltrados.Count == 0)
                _linhasDireita.Add(() => new TextBlock { Text = "Nada com estes filtros.", FontSize = 11, FontFamily = M_FONTE, Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(4, 8, 0, 0) });
            // Assigning a new list instance makes the ItemsControl regenerate all of its rows.
            _listaDireita.ItemsSource = _linhasDireita;
        }

        // Seção da lista: cabeçalho clicável (recolher/expandir; padrão aberto) + itens + subseções (recursivo).
        // 'caminho' é a chave do estado recolhido (path completo separado por '/').
        private void _AdicionarNoDeVistas(NoDeVistas n, int prof, string caminho)
        {
            bool aberta;
            // A section with no stored state is open by default.
            if (!_secaoDireitaAberta.TryGetValue(caminho, out aberta)) aberta = true;
            _linhasDireita.Add(() => _CabecalhoNoVistas(n.Titulo, n.Total, aberta, prof, caminho));
            // A collapsed section adds only its header. Its items and all its subsections are
            // skipped, so their ids are left out of _idsVisiveisDireita.
            if (!aberta) return;
            foreach (PlaceableItem it in n.Itens)
            {
                PlaceableItem i0 = it;
                _idsVisiveisDireita.Add(_IdDe(i0));
                _linhasDireita.Add(() => _CartaoItemTela(i0, prof));
            }
            foreach (NoDeVistas f in n.Filhos)
            {
                // Child paths extend the parent path. For example, parent "A/B" with child "C" is
                // stored under "A/B/C", so collapse state is tracked per full path.
                _AdicionarNoDeVistas(f, prof + 1, caminho + "/" + f.Titulo);
            }
        }

        private Border _CabecalhoNoVistas(string titulo, int qtd, bool aberta, int prof, string caminho)
        {
            Border b = new Border
            {
                Background = Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                Padding = new Thickness(prof * 10, 4, 2, 4)
            };
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Path chevron = _IconePath(ICONE_CHEVRON, ArtemisTheme.TextoDicaBrush, 16, 1.6);
            // a seta gira conforme a seção está aberta ou recolhida
            chevron.RenderTransformOrigin = new Point(0.5, 0.5);
            // The chevron points down at 0° when the section is open and is rotated -90° when it
            // is collapsed.
            chevron.RenderTransform = new RotateTransform(aberta ? 0 : -90);
            chevron.Margin = new Thickness(0, 0, 4, 0);
            chevron.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(chevron, 0); g.Children.Add(chevron);
            TextBlock tb = new TextBlock { Text = titulo, FontSize = 11, FontWeight = FontWeights.SemiBold, FontFamily = M_FONTE, Foreground = ArtemisTheme.TextoTituloBrush, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(tb, 1); g.Children.Add(tb);
            TextBlock ct = new TextBlock { Text = qtd.ToString(), FontSize = 10.5, FontFamily = M_FONTE, Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(ct, 2); g.Children.Add(ct);
            b.Child = g;
            // The handler uses the open state captured when the header was built. Since the list
            // is fully rebuilt after each toggle, that captured value is always current. Handled
            // stops the click from bubbling further.
            b.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                _secaoDireitaAberta[caminho] = !aberta;
                _RefreshListaDireita();
            };
            return b;
        }

        // Cartão estilo lista (miniatura | nome | nº da prancha): clica abre a prévia, arraste leva pra folha
        private Border _CartaoItemTela(PlaceableItem it, int prof)
        {
            long id = _IdDe(it);
            // Items that allow multiple placements never show a sheet number. For the others, the
            // edit session reports which sheet holds the item, and with no session onde stays
            // null.
            PranchaTela onde = it.CanBePlacedMultiple ? null : _edicao?.OndeEsta(id, null);
            // The fill is highlighted when the item's preview is open or the item is in the group
            // selection. Only group selection also changes the border color.
            Border card = new Border
            {
                Background = (id == _previaAbertaId || (_gruposSel != null && _gruposSel.Contains(id))) ? ArtemisTheme.NavAtivoFundoBrush : ArtemisTheme.FundoCardBrush,
                BorderBrush = (_gruposSel != null && _gruposSel.Contains(id)) ? ArtemisTheme.MarcaAssociadaBrush : ArtemisTheme.BordaSutilBrush,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(9, 6, 8, 6),
                Margin = new Thickness(prof * 10, 0, 4, 4),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = it.Name + (onde != null ? "\nNa prancha " + onde.Numero : "") + "\nClique para ver · arraste para a folha · Ctrl ou Shift para selecionar várias",
                Tag = id
            };
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // miniatura/ícone à esquerda
            Border mini = new Border { Width = CARIMBO_MIN_PX, Height = 22, Background = Media.Brushes.White, Margin = new Thickness(0, 0, 6, 0) }; mini.ClipToBounds = true; mini.VerticalAlignment = VerticalAlignment.Center;
            _PreencherMiniatura(mini, it);
            // Registers this row's thumbnail so _AtualizarMiniaturaDaLista can repaint it in
            // place.
            _miniaturasLista[id] = mini; // a linha pode ser reciclada pela virtualização
            // A rebuild or recycling may already have registered a newer Border for the same id.
            // The identity check stops an old card's unload from removing that newer entry.
            card.Unloaded += (s, e) => { if (_miniaturasLista != null && _miniaturasLista.TryGetValue(id, out Border cur) && ReferenceEquals(cur, mini)) _miniaturasLista.Remove(id); }; // só remove se a entrada ainda for esta miniatura
            grid.Children.Add(mini);

            // nome da vista no meio
            TextBlock nome = new TextBlock
            {
                Text = it.Name,
                FontSize = 11.5,
                FontFamily = M_FONTE,
                Foreground = onde != null ? ArtemisTheme.TextoDicaBrush : ArtemisTheme.TextoTituloBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(nome, 1); grid.Children.Add(nome);


            // nº da prancha à direita quando já está na folha
            if (onde != null)
            {
                TextBlock extra = new TextBlock
                {
                    Text = onde.Numero,
                    FontSize = ESCALA_MAX,
                    FontFamily = M_FONTE,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(extra, 2); grid.Children.Add(extra);
            }

            card.Child = grid;

            card.MouseLeftButtonDown += (s, e) => {
                        // Handled keeps the mouse-down from reaching parent elements.
                        e.Handled = true;
                        // Ctrl/Shift MONTA a seleção — sem abrir prévia (padrão Excel/Explorer)
                        if (_CtrlNoCartao(id, card))
                        {
                            return;
                        }
                        // A batch drag happens only when the clicked card is part of a selection
                        // of two or more. Otherwise the old selection is cleared before the
                        // single-card drag starts.
                        bool arrastaLote = _gruposSel != null && _gruposSel.Contains(id) && _gruposSel.Count > 1;
                        if (!arrastaLote) _LimparSelecaoDeGrupo(); // clique simples limpa a seleção anterior
                        // Capturing the mouse lets move and up events reach this card even after
                        // the pointer leaves it.
                        card.CaptureMouse();
                        _IniciarArrasteVista(it, _PosMouse(e, _pageTelaNova));
                        // This must come after _IniciarArrasteVista, because that call resets
                        // _arrVistaLote and _arrVistaClique to null.
                        if (arrastaLote)
                        {
                            // Selected ids are mapped back to items, and ids with no matching item
                            // are dropped.
                            _arrVistaLote = _gruposSel.Select(_ItemDaVista).Where(x => x != null).ToList();
                            // Used if the button is released without moving, so the click clears
                            // the selection and opens this card's preview.
                            _arrVistaClique = () => { _LimparSelecaoDeGrupo(); _AbrirPreviaItem(it); };
                        }
                    };
            card.MouseMove += (s, e) =>
            {
                // Only the card whose item started the current drag, and which still holds the
                // capture, moves the ghost.
                if (ReferenceEquals(_arrVistaItem, it) && card.IsMouseCaptured) _MoverArrasteVista(_PosMouse(e, _pageTelaNova));
            };
            card.MouseLeftButtonUp += (s, e) =>
            {
                if (!ReferenceEquals(_arrVistaItem, it)) return;
                e.Handled = true;
                // The drop runs before the capture is released, so the release-time state is read
                // first.
                _SoltarArrasteVista(_PosMouse(e, _pageTelaNova));
                card.ReleaseMouseCapture();
            };
            card.LostMouseCapture += (s, e) =>
            {
                // Cancels only if this card's item is still the active drag, so a lost capture on
                // another card has no effect.
                if (!ReferenceEquals(_arrVistaItem, it)) return;
                _CancelarArrasteVista();
            };

            return card;
        }
        /// <summary>
        /// Records the press point and clears the batch and click state. The drag stays inactive
        /// until the pointer moves far enough.
        /// </summary>
        private void _IniciarArrasteVista(PlaceableItem it, Point p) { _arrVistaItem = it; _arrVistaInicio = p; _arrVistaAtivo = false; _arrVistaLote = null; _arrVistaClique = null; }

        private void _MoverArrasteVista(Point p)
        {
            if (_arrVistaItem == null) return;
            if (!_arrVistaAtivo)
            {
                // A 5 px threshold separates a click from a drag. A move of (3,4) has length 5 and
                // starts the drag, while (3,3) is about 4.24 and stays a click.
                if ((p - _arrVistaInicio).Length < 5) return;
                _arrVistaAtivo = true;
                _arrVistaGhost = new Border
                {
                    Background = ArtemisTheme.FundoCardBrush,
                    BorderBrush = ArtemisTheme.BotaoPrimarioBrush,
                    BorderThickness = new Thickness(1.5),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(8, 4, 8, 4),
                    Opacity = 0.92,
                    Tag = "arraste-vista",
                    Child = new TextBlock { Text = _arrVistaLote != null && _arrVistaLote.Count > 1 ? _arrVistaLote.Count + " vistas" : _arrVistaItem.Name, FontSize = 11, FontFamily = M_FONTE, Foreground = ArtemisTheme.TextoTituloBrush, MaxWidth = 240, TextTrimming = TextTrimming.CharacterEllipsis }
                };
                _overlayTela.Children.Add(_arrVistaGhost);
            }
            // The ghost follows the pointer, offset 8 px right and down so it does not sit under
            // the cursor.
            Canvas.SetLeft(_arrVistaGhost, p.X + 8); Canvas.SetTop(_arrVistaGhost, p.Y + 8);
        }

        private void _SoltarArrasteVista(Point p)
        {
            // The drag state is copied into locals before _CancelarArrasteVista runs, so the drop
            // below uses the values read at release time.
            PlaceableItem it = _arrVistaItem;
            bool ativo = _arrVistaAtivo;
            List<PlaceableItem> lote = _arrVistaLote;
            Action clique = _arrVistaClique;
            _CancelarArrasteVista();
            if (it == null) return;
            // An inactive drag means the pointer never passed the threshold, so the release is
            // handled as a click.
            if (!ativo)
            {
                // clique puro (sem arrastar) num card do lote: limpa a seleção e abre a prévia
                if (clique != null) { clique(); return; }
                _AbrirPreviaItem(it); // clique puro: abre a prévia
                return;
            }
            try
            {
                // The drop point is converted from page coordinates to the sheet canvas before
                // anything is placed.
                Point soltura = _pageTelaNova.TranslatePoint(p, _canvasFolha);
                if (lote != null) _LancarVarias(lote, soltura);
                else _SoltarVistaNaFolha(it, soltura);
            }
            catch { }
            _ProximaPrevia();
        }

        // Duas colunas com divisa redimensionável (padrão painel esq/centro/dir do painel de detalhamento)
        private void _MontarDivisas(Grid page, Border esq, Border dir)
        {
            // Stores the page and both cards for _AplicarLarguras, then reads the saved widths
            // before the dividers are created.
            _paginaDasColunas = page; _cardEsq = esq; _cardDir = dir;
            _largEsq = _LerLargura(CHAVE_COL_ESQ);
            _largDir = _LerLargura(CHAVE_COL_DIR);
            _divEsq = _Divisa(false);
            _divDir = _Divisa(true);
            page.Children.Add(_divEsq); page.Children.Add(_divDir);
            // Widths are applied again on every resize and on load, because the page size is
            // unknown until layout.
            page.SizeChanged += (s, e) => _AplicarLarguras();
            page.Loaded += (s, e) => _AplicarLarguras();
        }

        private static double _LerLargura(string chave)
        {
            double v;
            // The stored text is parsed with the invariant culture and must be above 50 to count.
            // For example, "280" gives 280, while "40", an empty value or text that does not parse
            // gives the default 300.
            return double.TryParse(ArtemisConfig.GetRaw(chave, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 50 ? v : 300;
        }

        private void _SalvarLarguras()
        {
            try
            {
                // Both widths are written together, rounded to whole pixels in invariant form;
                // 312.6 is stored as "313". Write failures are ignored.
                ArtemisConfig.GravarChaves(new System.Collections.Generic.Dictionary<string, string>
                {
                    { CHAVE_COL_ESQ, _largEsq.ToString("0", CultureInfo.InvariantCulture) },
                    { CHAVE_COL_DIR, _largDir.ToString("0", CultureInfo.InvariantCulture) }
                });
            }
            catch { }
        }
    }
}
