/*
 * Builds the hydraulic-loads page and keeps its two lists, its editable flow cells and its detail
 * preview in step with the `CargaUI` entries in `_cargasLista`. `_BuildPaginaCargas` creates the
 * controls and stores them in `_lstCargas`, `_lstCargasNaoIdentificadas` and `_previewCargas`.
 * `_AtualizarListaCargas` then fills both lists, building each table row with `_LinhaCarga`.
 * Editing Q in a row writes the value back to the load and its node and marks the source as
 * Manual. Selecting an item in either list fills the preview and passes the element id to
 * `_SectionBoxPreview` through `_ExecutarNoRevit`, and the reassign button reruns
 * `_AtribuirCargasAosNos` the same way before refreshing the lists.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DimensionamentoHidraulico;

namespace Artemis.FrontEnd.DimensionamentoFE
{
    public partial class MainWindowDH
    {
        /// <summary>
        /// The page has three rows: a star-sized top row for the table, a fixed 220-unit row for
        /// the two lower panels, and an auto-sized row for the preview card. Each call replaces the
        /// list and preview fields, and the other methods return early while those fields are still
        /// null.
        /// </summary>
        private UIElement _BuildPaginaCargas()
        {
            var page = new Grid { Margin = new Thickness(16) };
            page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(220) });
            page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var topPanel = new StackPanel();
            topPanel.Children.Add(_Titulo("Tabela de Cargas Hidraulicas"));
            topPanel.Children.Add(_Subtitulo("Cada ponto final do grafo recebe vazao e peso do Atribuidor de Vazao. A coluna Fonte diz de onde veio o numero — edite Q para corrigir (vira Manual)."));

            // These six column widths (190, 140, 120, 80, 60, 130) must match the ones in
            // `_LinhaCarga`; otherwise the header labels drift away from the row cells beneath
            // them.
            var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
            var headers = new[] { "Ponto", "Aparelho", "Categoria", "Q (L/s)", "Peso", "Fonte" };
            for (int i = 0; i < headers.Length; i++)
            {
                var hdr = new TextBlock
                {
                    Text = headers[i],
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2A6090")),
                    Padding = new Thickness(4, 2, 4, 2)
                };
                Grid.SetColumn(hdr, i);
                headerGrid.Children.Add(hdr);
            }
            topPanel.Children.Add(headerGrid);

            // Items in this list are the Grids built by `_LinhaCarga`, whose `Tag` holds the
            // `CargaUI` that `_OnCargaSelected` reads back.
            _lstCargas = new ListBox { MaxHeight = 280, Margin = new Thickness(0, 0, 0, 8) };
            ScrollViewer.SetVerticalScrollBarVisibility(_lstCargas, ScrollBarVisibility.Auto);
            _lstCargas.SelectionChanged += _OnCargaSelected;
            topPanel.Children.Add(_lstCargas);

            Grid.SetRow(topPanel, 0);
            page.Children.Add(topPanel);

            var bottomGrid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var leftPanel = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
            leftPanel.Children.Add(_Titulo("Elementos Nao Identificados"));
            leftPanel.Children.Add(_Subtitulo("Pecas com vazao estimada por altura ou nao identificada — revise e edite Q na tabela."));
            _lstCargasNaoIdentificadas = new ListBox { MaxHeight = 150 };
            ScrollViewer.SetVerticalScrollBarVisibility(_lstCargasNaoIdentificadas, ScrollBarVisibility.Auto);
            // Both lists share one selection handler, which works because both kinds of item are
            // FrameworkElements whose `Tag` is the same `CargaUI`.
            _lstCargasNaoIdentificadas.SelectionChanged += _OnCargaSelected;
            leftPanel.Children.Add(_lstCargasNaoIdentificadas);
            Grid.SetColumn(leftPanel, 0);
            bottomGrid.Children.Add(leftPanel);

            var rightPanel = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
            rightPanel.Children.Add(_Titulo("Atribuicao Automatica"));
            rightPanel.Children.Add(_Subtitulo("Parametro do elemento > vazao do conector > nome do aparelho > estimativa por altura. Reexecute apos ajustar o modelo."));

            var actionRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 8) };
            var btnReatribuir = _BotaoVerde("Reatribuir Vazoes", 160);
            btnReatribuir.Click += (s, e) =>
            {
                // Reassignment needs an analyzed network with at least one node; without one it
                // shows a message and nothing is queued.
                if (_networkAnalyzer == null || _networkAnalyzer.AllNodes == null || _networkAnalyzer.AllNodes.Count == 0)
                {
                    MessageBox.Show(_window, "Analise a rede primeiro (seção Análise).", "RaltaTix - Dimensionamento", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // The list refresh is queued on `_window.Dispatcher` because the ListBoxes belong
                // to the window's thread, so the rebuild runs there whichever thread executes this
                // callback.
                _ExecutarNoRevit(app =>
                {
                    _AtribuirCargasAosNos();
                    _window.Dispatcher.BeginInvoke(new Action(() => _AtualizarListaCargas()));
                });
            };
            actionRow.Children.Add(btnReatribuir);
            rightPanel.Children.Add(actionRow);

            // These reference rows are display text only; nothing in this file reads them back
            // into a calculation.
            rightPanel.Children.Add(_Label("Valores de Referencia (NBR 5626):"));
            var refPanel = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
            refPanel.Children.Add(_RefRow("Bacia sanitaria c/ cx", "0.15 L/s", "0.3"));
            refPanel.Children.Add(_RefRow("Chuveiro", "0.20 L/s", "0.4"));
            refPanel.Children.Add(_RefRow("Lavatorio", "0.15 L/s", "0.3"));
            refPanel.Children.Add(_RefRow("Pia de cozinha", "0.25 L/s", "0.7"));
            refPanel.Children.Add(_RefRow("Tanque", "0.25 L/s", "0.7"));
            refPanel.Children.Add(_RefRow("Maquina de lavar", "0.30 L/s", "1.0"));
            var refScroll = new ScrollViewer { MaxHeight = 120, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            refScroll.Content = refPanel;
            rightPanel.Children.Add(_Card(refScroll));

            Grid.SetColumn(rightPanel, 1);
            bottomGrid.Children.Add(rightPanel);

            Grid.SetRow(bottomGrid, 1);
            page.Children.Add(bottomGrid);

            // The preview starts collapsed, and `_OnCargaSelected` makes it visible the first time
            // a valid entry is selected.
            _previewCargas = new StackPanel { Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
            var previewCard = _Card(_previewCargas);
            Grid.SetRow(previewCard, 2);
            page.Children.Add(previewCard);

            // When the page is rebuilt after loads already exist, the lists are filled at once;
            // otherwise they stay empty until a refresh.
            if (_cargasLista != null)
            {
                _AtualizarListaCargas();
            }

            return page;
        }

        /// <summary>
        /// Each reference line is three TextBlocks laid side by side. The fixed widths 150 and 70
        /// keep the name, flow and weight columns aligned from row to row, while the last column is
        /// left unconstrained.
        /// </summary>
        private StackPanel _RefRow(string peca, string vazao, string peso)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 1) };
            panel.Children.Add(new TextBlock
            {
                Text = peca,
                FontSize = 10,
                Width = 150,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3A6A"))
            });
            panel.Children.Add(new TextBlock
            {
                Text = vazao,
                FontSize = 10,
                Width = 70,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7888"))
            });
            panel.Children.Add(new TextBlock
            {
                Text = peso,
                FontSize = 10,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7888"))
            });
            return panel;
        }

        /// <summary>
        /// Both lists are cleared before anything else, so repeated calls never duplicate items. If
        /// `_cargasLista` is null, both lists end up empty.
        /// </summary>
        private void _AtualizarListaCargas()
        {
            if (_lstCargas == null || _lstCargasNaoIdentificadas == null) return;
            _lstCargas.Items.Clear();
            _lstCargasNaoIdentificadas.Items.Clear();

            if (_cargasLista == null) return;

            foreach (var carga in _cargasLista)
            {
                // An entry lacking its node or flow data is left out of both lists, since every
                // row and preview dereferences both.
                if (carga == null || carga.No == null || carga.Vazao == null) continue;

                _lstCargas.Items.Add(_LinhaCarga(carga));

                // An entry whose source is flagged gets a full row in the table plus a warning
                // line here. The warning line is tagged with the same `CargaUI`, so selecting it
                // shows the same preview as selecting the row.
                if (_FonteEhAlerta(carga.Vazao.Fonte))
                {
                    var item = new TextBlock
                    {
                        Text = "⚠ " + (carga.No.ElementName ?? "?") + " — " + _FonteRotulo(carga.Vazao.Fonte),
                        FontSize = 11,
                        Foreground = _FonteBrush(carga.Vazao.Fonte),
                        Tag = carga
                    };
                    _lstCargasNaoIdentificadas.Items.Add(item);
                }
            }
        }

        /// <summary>
        /// Rows use invariant-culture formatting, so the decimal separator is always '.', e.g. flow
        /// 0.15 shows as "0.15" and weight 0.3 as "0.3". The Q TextBox is added last but placed in
        /// column 3, between category and weight.
        /// </summary>
        private Grid _LinhaCarga(CargaUI carga)
        {
            var ci = CultureInfo.InvariantCulture;
            var row = new Grid { Tag = carga };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });

            var colName = new TextBlock { Text = carga.No.ElementName ?? "-", FontSize = 11, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(colName, 0);
            row.Children.Add(colName);

            var aparelhoTxt = string.IsNullOrEmpty(carga.Vazao.Aparelho) ? "-" : carga.Vazao.Aparelho;
            var colAparelho = new TextBlock { Text = aparelhoTxt, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(colAparelho, 1);
            row.Children.Add(colAparelho);

            var colCat = new TextBlock { Text = carga.No.Category ?? "-", FontSize = 11, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(colCat, 2);
            row.Children.Add(colCat);

            var colPeso = new TextBlock { Text = carga.Vazao.Peso.ToString("F1", ci), FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(colPeso, 4);
            row.Children.Add(colPeso);

            var lblFonte = new TextBlock
            {
                Text = _FonteRotulo(carga.Vazao.Fonte),
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = _FonteEhAlerta(carga.Vazao.Fonte) ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = _FonteBrush(carga.Vazao.Fonte)
            };
            Grid.SetColumn(lblFonte, 5);
            row.Children.Add(lblFonte);

            var txtQ = new TextBox
            {
                Text = carga.Vazao.VazaoLs.ToString("F2", ci),
                Width = 60, Height = 22, FontSize = 11,
                Padding = new Thickness(4, 1, 4, 1),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Both LostFocus and Enter call this, so one edit can trigger it twice. For example,
            // with a stored 0.15 and "0.2" typed: the value parses, differs, is written to
            // `VazaoLs` and `FlowRate`, the source becomes Manual, and the text becomes "0.20". A
            // later LostFocus then sees "0.20" equal to the formatted stored value and returns.
            Action confirmarQ = () =>
            {
                if (txtQ.Text == carga.Vazao.VazaoLs.ToString("F2", ci)) return;
                // Unparsable text yields NaN, which is rejected along with negative values, and
                // the box reverts to the stored value; zero is accepted.
                double valor = _ParseDouble(txtQ.Text, double.NaN);
                if (!double.IsNaN(valor) && valor >= 0)
                {
                    // The tolerance keeps a reformatted but equal entry, such as "0.150" for 0.15,
                    // from changing the source to Manual; the text is just normalized to "0.15".
                    if (Math.Abs(valor - carga.Vazao.VazaoLs) > 1.0E-9)
                    {
                        carga.Vazao.VazaoLs = valor;
                        carga.Vazao.Fonte = FonteVazao.Manual;
                        carga.No.FlowRate = valor;
                        // Only this row's source label is updated. A warning line for the same
                        // entry in the lower list stays until `_AtualizarListaCargas` runs again.
                        lblFonte.Text = _FonteRotulo(FonteVazao.Manual);
                        lblFonte.FontWeight = FontWeights.Normal;
                        lblFonte.Foreground = _FonteBrush(FonteVazao.Manual);
                    }
                    txtQ.Text = valor.ToString("F2", ci);
                }
                else
                {
                    txtQ.Text = carga.Vazao.VazaoLs.ToString("F2", ci);
                }
            };

            txtQ.LostFocus += (s, e) => confirmarQ();
            txtQ.KeyDown += (s, e) => { if (e.Key == Key.Enter) confirmarQ(); };
            Grid.SetColumn(txtQ, 3);
            row.Children.Add(txtQ);

            return row;
        }

        /// <summary>
        /// The handler reads the `CargaUI` from the selected element's `Tag` and ignores selections
        /// without one. It clears the previous detail rows before adding the new ones.
        /// </summary>
        private void _OnCargaSelected(object sender, SelectionChangedEventArgs e)
        {
            var lb = sender as ListBox;
            if (lb == null || lb.SelectedItem == null || _previewCargas == null) return;

            CargaUI carga = null;
            var sel = lb.SelectedItem as FrameworkElement;
            if (sel != null) carga = sel.Tag as CargaUI;
            if (carga == null || carga.No == null || carga.Vazao == null) return;

            _previewCargas.Children.Clear();
            _previewCargas.Visibility = Visibility.Visible;

            var primaryBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3A6A"));
            var labelBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3A5A8A"));

            _previewCargas.Children.Add(new TextBlock
            {
                Text = "Detalhes do Elemento",
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = primaryBrush,
                Margin = new Thickness(0, 0, 0, 6)
            });

            var ci = CultureInfo.InvariantCulture;
            _AddPreviewRow(_previewCargas, "Nome:", carga.No.ElementName ?? "-", primaryBrush, labelBrush);
            _AddPreviewRow(_previewCargas, "Categoria:", carga.No.Category ?? "-", primaryBrush, labelBrush);
            _AddPreviewRow(_previewCargas, "Element ID:", carga.No.ElementId != null ? carga.No.ElementId.ToString() : "-", primaryBrush, labelBrush);
            _AddPreviewRow(_previewCargas, "Aparelho:", string.IsNullOrEmpty(carga.Vazao.Aparelho) ? "nao identificado" : carga.Vazao.Aparelho, primaryBrush, labelBrush);
            _AddPreviewRow(_previewCargas, "Vazao:", carga.Vazao.VazaoLs.ToString("F2", ci) + " L/s", primaryBrush, labelBrush);
            _AddPreviewRow(_previewCargas, "Peso:", carga.Vazao.Peso.ToString("F1", ci), primaryBrush, labelBrush);
            _AddPreviewRow(_previewCargas, "Fonte:", _FonteRotulo(carga.Vazao.Fonte), primaryBrush, _FonteBrush(carga.Vazao.Fonte));
            // The height row is added only for a positive height; zero or negative heights are
            // omitted.
            if (carga.Vazao.AlturaSobreNivelM > 0)
            {
                _AddPreviewRow(_previewCargas, "Altura s/ nivel:", carga.Vazao.AlturaSobreNivelM.ToString("F2", ci) + " m", primaryBrush, labelBrush);
            }

            // The element id is copied to a local before being handed to the callback. Any
            // exception from `_SectionBoxPreview` is swallowed there, so a failed preview leaves
            // the detail text already shown in place.
            var elemId = carga.No.ElementId;
            _ExecutarNoRevit(app =>
            {
                try
                {
                    _SectionBoxPreview(elemId);
                }
                catch
                {
                }
            });
        }
    }
}
