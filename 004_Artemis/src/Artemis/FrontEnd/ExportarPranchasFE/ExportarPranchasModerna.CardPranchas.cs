/*
 * Builds the "Pranchas" card of the export window: a title with a selection chip, a search box
 * with a placeholder, a funnel button that opens a selection filter popup, "Todas"/"Nenhuma"
 * pills, a scrolling list of sheet rows and a footer counter. Typing stores the text in _filtro,
 * and choosing in the popup stores the mode in _filtroSel. Both then call _PopularPranchas, which
 * clears _stkPranchas and refills it from _listaGrupos when that is set, or else from _items
 * passed through _Visivel. The pills and each row's check change IsSelected on the items, then
 * refresh the counters through _AtualizarContadores and the preview through _AtualizarPreview.
 * _BuildCardPranchas must run before any list rebuild, because it creates _stkPranchas, _txtBusca
 * and both counter labels, which the other methods use.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Artemis.Acesso;
using Artemis.FrontEnd.Shared;
using ExportarPranchas;

namespace Artemis.FrontEnd.ExportarPranchasFE
{
    /// <summary>
    /// Janela Exportar Pranchas no visual moderno Artemis.
    /// </summary>
    public partial class ExportarPranchasModerna : System.Windows.Window
    {
        /// <summary>
        /// Returns the finished card but also assigns the fields _lblContadorChip, _txtBusca,
        /// _stkPranchas and _lblContadorBaixo as a side effect. It leaves the list and the footer
        /// text empty until _PopularPranchas runs.
        /// </summary>
        private Border _BuildCardPranchas()
        {
            var card = new Border
            {
                Background = _BgCard(),
                CornerRadius = new CornerRadius(12),
                BorderBrush = _Borda(),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(18, 16, 18, 16)
            };
            // Five rows: title, search, pills, list and footer. Only the list row is star-sized,
            // so it takes whatever height the four auto rows leave and scrolls inside that space.
            var g = new Grid();
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // titulo
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // busca+filtro
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // pills todas/nenhuma
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // lista
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // contador

            // Titulo + contador
            var dh = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            // The star column pushes the chip in the Auto column to the right edge, and the title
            // fills the rest.
            dh.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            dh.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            dh.Children.Add(_TituloCardComIcone("Pranchas", _IcSheets(), null));
            var chipBorda = new Border
            {
                Background = _RoxoSubtle(),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 3, 10, 3),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The first text comes from the count of _items at build time. The label is kept in a
            // field so that later code can rewrite it without searching the visual tree.
            _lblContadorChip = new TextBlock
            {
                Text = _items.Count + " selecionadas",
                Foreground = _Roxo(),
                FontSize = 11,
                FontWeight = System.Windows.FontWeights.SemiBold
            };
            chipBorda.Child = _lblContadorChip;
            Grid.SetColumn(chipBorda, 1);
            dh.Children.Add(chipBorda);
            Grid.SetRow(dh, 0);
            g.Children.Add(dh);

            // Caixa de busca com lupa e funil
            var srch = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            srch.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            srch.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var searchBox = new Border
            {
                Background = _BgCard(),
                BorderBrush = _BordaForte(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 6, 10, 6)
            };
            // A horizontal panel first receives the magnifier. Its children are moved into the
            // grid beforeRebuilt further down, so this panel itself is never shown.
            var searchInner = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

            // Lupa
            searchInner.Children.Add(new Path
            {
                Data = System.Windows.Media.Geometry.Parse("M 6,1 A 5,5 0 1 1 6,11 A 5,5 0 1 1 6,1 Z M 9.5,9.5 L 13,13"),
                Stroke = _TextoDica(),
                StrokeThickness = 1.4,
                Fill = System.Windows.Media.Brushes.Transparent,
                Width = 13,
                Height = 13,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            });

            // Textbox com placeholder
            _txtBusca = new System.Windows.Controls.TextBox
            {
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = _Texto(),
                FontSize = 12,
                MinWidth = 220,
                CaretBrush = _Texto(),
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // Wrapper para placeholder
            var txtWrap = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
            txtWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The placeholder sits in the same grid cell as the textbox and is added after it, so
            // it draws on top. IsHitTestVisible false lets clicks pass through to the textbox
            // underneath.
            var ph = new TextBlock
            {
                Text = "Buscar pranchas...",
                Foreground = _TextoDica(),
                FontSize = 12,
                IsHitTestVisible = false,
                VerticalAlignment = VerticalAlignment.Center
            };
            txtWrap.Children.Add(_txtBusca);
            txtWrap.Children.Add(ph);
            // Runs on every text change: it stores the filter, shows the placeholder only while
            // the text is empty, and rebuilds the whole list. The ?? "" keeps _filtro non-null for
            // _Visivel.
            _txtBusca.TextChanged += (s, e) =>
            {
                _filtro = _txtBusca.Text ?? "";
                ph.Visibility = string.IsNullOrEmpty(_filtro) ? Visibility.Visible : Visibility.Collapsed;
                _PopularPranchas();
            };

            // Reconstruir o searchBox com lupa + wrap de texto
            // Precisa de uma Grid dentro da searchBox
            var beforeRebuilt = new Grid();
            beforeRebuilt.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            beforeRebuilt.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Reposicionar a lupa para a Grid
            while (searchInner.Children.Count > 0)
            {
                var child = searchInner.Children[0];
                searchInner.Children.RemoveAt(0);
                Grid.SetColumn(child, 0);
                beforeRebuilt.Children.Add(child);
            }
            // The text wrapper goes in the star column, so it stretches while the magnifier keeps
            // its natural width in column 0.
            Grid.SetColumn(txtWrap, 1);
            beforeRebuilt.Children.Add(txtWrap);

            searchBox.Child = beforeRebuilt;
            // Clicks on the border's padding or on the magnifier move focus to the textbox and are
            // marked handled. Clicks whose source is the TextBox are left alone so the caret lands
            // where the user clicked.
            searchBox.MouseLeftButtonDown += (s, e) =>
            {
                if (!(e.OriginalSource is System.Windows.Controls.TextBox))
                {
                    _txtBusca.Focus();
                    e.Handled = true;
                }
            };
            searchBox.Cursor = System.Windows.Input.Cursors.IBeam;

            Grid.SetColumn(searchBox, 0);
            srch.Children.Add(searchBox);

            // Botao de filtro (funil) com popup custom
            var iconFunil = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M 1,2 L 13,2 L 9,8 L 9,12 L 5,11 L 5,8 Z"),
                Stroke = _TextoDica(),
                StrokeThickness = 1.4,
                Fill = System.Windows.Media.Brushes.Transparent,
                Width = 14,
                Height = 14,
                Stretch = Stretch.Uniform
            };
            // The template is parsed from a XAML string each time the card is built.
            // TemplateBinding carries the button's Background, BorderBrush and BorderThickness
            // into the rounded border, and the trigger only recolors that border while the mouse
            // is over it.
            var btnFiltro = new Button
            {
                Content = iconFunil,
                Background = _BgCard(),
                BorderBrush = _BordaForte(),
                BorderThickness = new Thickness(1),
                Width = 36,
                Height = 36,
                Margin = new Thickness(8, 0, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Template = (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                    @"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>
                        <Border x:Name='bd' Background='{TemplateBinding Background}' 
                        BorderBrush='{TemplateBinding BorderBrush}' 
                        BorderThickness='{TemplateBinding BorderThickness}' 
                        CornerRadius='8'>
                            <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='bd' Property='BorderBrush' Value='#7355C8'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>")
            };
            // The funnel icon is passed along so that a choice in the popup can recolor it to show
            // whether a selection filter is active.
            btnFiltro.Click += (s, e) => _AbrirPopupFiltro(btnFiltro, iconFunil);
            Grid.SetColumn(btnFiltro, 1);
            srch.Children.Add(btnFiltro);

            Grid.SetRow(srch, 1);
            g.Children.Add(srch);

            // Pills Todas/Nenhuma
            var pills = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            // Both pills call the same method with opposite values. See _MarcarTodas for what they
            // change.
            var pillTodas = _BuildPill("Todas", () => _MarcarTodas(true));
            var pillNenhuma = _BuildPill("Nenhuma", () => _MarcarTodas(false));
            pills.Children.Add(pillTodas);
            pills.Children.Add(pillNenhuma);
            Grid.SetRow(pills, 2);
            g.Children.Add(pills);

            // Lista
            var lista = _CriarScrollModerno();
            lista.Padding = new Thickness(0, 0, 4, 0);
            // This panel is the only container _PopularPranchas clears and refills. Replacing it
            // with something else would leave the rebuild drawing into a detached element.
            _stkPranchas = new StackPanel();
            lista.Content = _stkPranchas;
            Grid.SetRow(lista, 3);
            g.Children.Add(lista);

            // Rodapé contador
            _lblContadorBaixo = new TextBlock
            {
                Foreground = _TextoDica(),
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 12, 0, 0)
            };
            Grid.SetRow(_lblContadorBaixo, 4);
            g.Children.Add(_lblContadorBaixo);

            // The grid becomes the card's single child, and the caller receives only the outer
            // Border.
            card.Child = g;
            return card;
        }

        /// <summary>Icone (i) com tooltip de info.</summary>
        private FrameworkElement _BuildInfoIcon(string tooltip)
        {
            // A 14×14 border with corner radius 7 renders as a circle. The tooltip and Help cursor
            // sit on the border, so hovering anywhere in the circle shows the text.
            var border = new Border
            {
                Width = 14,
                Height = 14,
                CornerRadius = new CornerRadius(7),
                Background = System.Windows.Media.Brushes.Transparent,
                BorderBrush = _TextoDica(),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = tooltip,
                Cursor = System.Windows.Input.Cursors.Help
            };
            border.Child = new TextBlock
            {
                Text = "i",
                Foreground = _TextoDica(),
                FontSize = 9,
                FontWeight = System.Windows.FontWeights.SemiBold,
                FontFamily = new System.Windows.Media.FontFamily("Georgia, Times New Roman, serif"),
                FontStyle = System.Windows.FontStyles.Italic,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            return border;
        }

        /// <summary>Cria um pill button (Todas / Nenhuma).</summary>
        private Button _BuildPill(string texto, Action onClick)
        {
            // Padding and Foreground only reach the content because the parsed template binds them
            // explicitly onto the inner Border and the ContentPresenter.
            var btn = new Button
            {
                Content = texto,
                Padding = new Thickness(14, 6, 14, 6),
                Margin = new Thickness(0, 0, 8, 0),
                Background = _BgCard(),
                BorderBrush = _BordaForte(),
                BorderThickness = new Thickness(1),
                Foreground = _Texto(),
                FontSize = 11,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                Template = (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                    @"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>
                        <Border x:Name='b' Background='{TemplateBinding Background}' 
                        BorderBrush='{TemplateBinding BorderBrush}' 
                        BorderThickness='{TemplateBinding BorderThickness}' 
                        CornerRadius='8' Padding='{TemplateBinding Padding}'>
                            <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center' 
                                            TextBlock.Foreground='{TemplateBinding Foreground}'/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='b' Property='BorderBrush' Value='#7355C8'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>")
            };
            // A null onClick turns the button into one that does nothing instead of throwing.
            btn.Click += (s, e) => onClick?.Invoke();
            return btn;
        }

        /// <summary>Marca/desmarca todas as pranchas.</summary>
        private void _MarcarTodas(bool valor)
        {
            // Sets IsSelected on every item, including those hidden by the current search or
            // selection filter. The list is then rebuilt, because the rows show the check state
            // and the selection filter may now hide or reveal them, and finally the preview is
            // refreshed.
            foreach (var item in _items)
                item.IsSelected = valor;
            _PopularPranchas();
            _AtualizarPreview();
        }

        /// <summary>Decide se uma prancha atende os filtros ativos.</summary>
        private bool _Visivel(SheetItem item)
        {
            // Matches against the same "number — name" string that the rows display. For example,
            // sheet number A101 named Planta gives "A101 — Planta", and the filter "planta"
            // matches because the comparison ignores case.
            var text = item.Sheet.SheetNumber + " — " + item.Sheet.Name;
            if (!string.IsNullOrEmpty(_filtro) &&
                text.IndexOf(_filtro, StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            // Todas passes every item here. The other two modes drop items whose IsSelected does
            // not fit, after the text filter has already been applied.
            if (_filtroSel == FiltroSelecao.Selecionadas && !item.IsSelected) return false;
            if (_filtroSel == FiltroSelecao.NaoSelecionadas && item.IsSelected) return false;
            return true;
        }

        /// <summary>Re-aplica filtros e repovoa a lista de pranchas.</summary>
        private void _PopularPranchas()
        {
            // Clears first, so every call rebuilds from scratch and rows never pile up.
            _stkPranchas.Children.Clear();
            var visiveis = 0;
            // When _listaGrupos is set, drawing is handed to it, and the number it returns is used
            // as the visible count. The per-item loop and _Visivel are skipped on this path.
            if (_listaGrupos != null)
            {
                visiveis = _listaGrupos.Desenhar(_stkPranchas);
            }
            else
            {
                foreach (var item in _items)
                {
                    if (!_Visivel(item)) continue;
                    _stkPranchas.Children.Add(_BuildLinhaPrancha(item));
                    visiveis++;
                }
            }
            // With zero visible rows, including an empty _items, a centered italic message is
            // added instead. It is not counted as a row.
            if (visiveis == 0)
            {
                _stkPranchas.Children.Add(new TextBlock
                {
                    Text = "Nenhuma prancha encontrada com os filtros atuais.",
                    Foreground = _TextoDica(),
                    FontSize = 12,
                    FontStyle = System.Windows.FontStyles.Italic,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new Thickness(0, 24, 0, 0)
                });
            }
            // Counters are refreshed after every rebuild, whichever path filled the list.
            _AtualizarContadores();
        }

        /// <summary>Popup custom em vez do ContextMenu \u2014 respeita o tema escuro.</summary>
        private void _AbrirPopupFiltro(Button anchor, System.Windows.Shapes.Path iconFunil)
        {
            // A new popup is created on every click. StaysOpen false closes it on an outside
            // click, AllowsTransparency lets the rounded corners and shadow show without a square
            // backdrop, and HorizontalOffset -180 moves it left so the 220-wide panel extends
            // leftward from under the 36-wide button.
            var popup = new System.Windows.Controls.Primitives.Popup
            {
                PlacementTarget = anchor,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true,
                PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade,
                HorizontalOffset = -180,
                VerticalOffset = 6
            };

            var panel = new Border
            {
                Background = _BgCard(),
                BorderBrush = _BordaForte(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6, 6, 6, 6),
                MinWidth = 220,
                Effect = new DropShadowEffect
                {
                    Color = System.Windows.Media.Color.FromRgb(0, 0, 0),
                    BlurRadius = 16,
                    ShadowDepth = 3,
                    Opacity = 0.3
                }
            };
            var stk = new StackPanel();
            stk.Children.Add(new TextBlock
            {
                Text = "FILTRAR POR SELECAO",
                Foreground = _TextoDica(),
                FontSize = 10,
                FontWeight = System.Windows.FontWeights.Bold,
                Margin = new Thickness(10, 6, 0, 8)
            });
            // Each row receives the popup, so it can close it, and the funnel icon, so it can
            // recolor it once chosen.
            stk.Children.Add(_LinhaFiltro("Todas", FiltroSelecao.Todas, popup, iconFunil));
            stk.Children.Add(_LinhaFiltro("Selecionadas", FiltroSelecao.Selecionadas, popup, iconFunil));
            stk.Children.Add(_LinhaFiltro("Nao selecionadas", FiltroSelecao.NaoSelecionadas, popup, iconFunil));
            panel.Child = stk;
            popup.Child = panel;
            popup.IsOpen = true;
        }

        /// <summary>Cria uma linha do popup de filtro com hover/check.</summary>
        private Border _LinhaFiltro(string texto, FiltroSelecao valor, System.Windows.Controls.Primitives.Popup popup, System.Windows.Shapes.Path iconFunil)
        {
            // Active state is read once, when the row is built. This is enough because the popup
            // closes on any choice and is rebuilt on the next open.
            var ativo = _filtroSel == valor;
            var bd = new Border
            {
                Padding = new Thickness(10, 8, 10, 8),
                Cursor = System.Windows.Input.Cursors.Hand,
                CornerRadius = new CornerRadius(6),
                Background = ativo ? _RoxoSubtle() : System.Windows.Media.Brushes.Transparent
            };
            var g = new Grid();
            // The fixed 22-wide first column holds the check mark. It keeps every label aligned
            // even when the mark is collapsed on inactive rows.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.Children.Add(new Path
            {
                Data = System.Windows.Media.Geometry.Parse("M 1,5 L 5,9 L 11,1"),
                Stroke = _Roxo(),
                StrokeThickness = 2,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                Width = 12,
                Height = 10,
                Stretch = Stretch.Uniform,
                Visibility = ativo ? Visibility.Visible : Visibility.Collapsed,
                VerticalAlignment = VerticalAlignment.Center
            });
            var tb = new TextBlock
            {
                Text = texto,
                Foreground = _Texto(),
                FontSize = 12,
                FontWeight = ativo ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(tb, 1);
            g.Children.Add(tb);
            bd.Child = g;

            // Hover only recolors rows that are not the active filter, so the active row keeps its
            // purple highlight. The hover color depends on ArtemisTheme.IsEscuro.
            bd.MouseEnter += (s, e) =>
            {
                if (_filtroSel != valor)
                    bd.Background = Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro
                        ? _Br("#1F2235") : _Br("#F5F3FA");
            };
            // Leaving restores transparency only for inactive rows, which matches the rule in
            // MouseEnter.
            bd.MouseLeave += (s, e) =>
            {
                if (_filtroSel != valor) bd.Background = System.Windows.Media.Brushes.Transparent;
            };
            // Choosing a row sets the filter mode and recolors the funnel: transparent with a hint
            // stroke for Todas, filled purple for any other mode. It then closes the popup and
            // rebuilds the list with the new mode.
            bd.MouseLeftButtonUp += (s, e) =>
            {
                _filtroSel = valor;
                iconFunil.Stroke = valor == FiltroSelecao.Todas ? _TextoDica() : _Roxo();
                iconFunil.Fill = valor == FiltroSelecao.Todas ? System.Windows.Media.Brushes.Transparent : _Roxo();
                popup.IsOpen = false;
                _PopularPranchas();
            };
            return bd;
        }

        /// <summary>Linha de prancha reutiliza o helper LinhaPrancha do componente.</summary>
        private FrameworkElement _BuildLinhaPrancha(SheetItem item)
        {
            // The label uses the same "number — name" format that _Visivel searches. The callback
            // updates the item, the counters and the preview but does not call _PopularPranchas,
            // so a toggled row stays listed until the next rebuild even when the selection filter
            // would now hide it.
            return LinhaPrancha(
                item.Sheet.SheetNumber + " — " + item.Sheet.Name,
                item.IsSelected, 0,
                v => { item.IsSelected = v; _AtualizarContadores(); _AtualizarPreview(); });
        }
    }
}
