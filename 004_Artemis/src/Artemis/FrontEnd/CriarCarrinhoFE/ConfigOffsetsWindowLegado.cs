/*
 * Shows a modal dialog where the top and base offset of each floor level in `nodes` can be edited,
 * and writes the parsed values back to those nodes only when Save is clicked. The constructor
 * builds the whole layout and fills `_rows` in the same order as `nodes`, so a row's index also
 * identifies its neighbours. Committing a top or base value rewrites the opposite offset of the
 * adjacent row so that both rows land on the same absolute height. The discipline toggle resets
 * every row to a preset value, and the "Generalizar" box copies one top/base pair to every row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.CriarCarrinhoFE
{
    /// <summary>
    /// Results are reported through `DialogResult`: false from Cancel, true from Save after the
    /// nodes' `OffsetTopo`/`OffsetBase` have been updated.
    /// </summary>
    public class ConfigOffsetsWindowLegado : System.Windows.Window
    {
        /// <summary>
        /// Set while one sync method is rewriting a neighbour's text, so that a second sync cannot
        /// start in the middle of that update.
        /// </summary>
        private bool _isSyncing = false;
        /// <summary>
        /// One entry per node, in the order of the list passed in; the sync methods rely on `i - 1`
        /// and `i + 1` being the floors adjacent to row `i`.
        /// </summary>
        private readonly List<RowData> _rows = new List<RowData>();

        public ConfigOffsetsWindowLegado(List<ComprasDoMeuJeito.NivelNode> nodes)
        {
            // The outer grid has three rows: header (auto height), body (fills the remaining
            // space) and footer (auto height).
            System.Windows.Controls.Grid contentMain = DlgUI.MontarChrome(this, 540, 660);
            contentMain.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });            // header
            contentMain.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) }); // body
            contentMain.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });            // footer

            System.Windows.Controls.Border header = DlgUI.MontarHeader(this, 0xE81E, "Configurar Offsets por Pavimento",
                "Snap Inteligente: limites se auto-ajustam para nao invadir outros niveis", false);
            System.Windows.Controls.Grid.SetRow(header, 0);
            contentMain.Children.Add(header);

            System.Windows.Controls.Grid body = new System.Windows.Controls.Grid();
            body.Margin = new System.Windows.Thickness(20, 16, 20, 12);
            body.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });            // toolbar
            body.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });            // header colunas
            body.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) }); // lista
            body.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });            // caixa info

            // Lenient parser for the toolbar fields: a null string becomes empty and a comma is
            // treated as the decimal point, so "1,5" and "1.5" both give 1.5; unparseable text
            // yields 0 instead of failing.
            Func<string, double> ParseM = t =>
                double.TryParse((t ?? "").Replace(',', '.'), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : 0;

            // ---------- TOOLBAR ----------
            bool sanAtual = false;
            System.Windows.Controls.StackPanel toolbar = new System.Windows.Controls.StackPanel();
            toolbar.Margin = new System.Windows.Thickness(2, 0, 12, 12);

            // Declared before the lambdas below so that `trocarDisc` can capture them; they are
            // assigned at the MkSeg calls further down.
            System.Windows.Controls.Border segHid = null, segSan = null;
            // Highlights one segment of the two-button toggle: the selected one gets a blue fill
            // and white text, the other gets a transparent fill and the hint colour.
            Action<System.Windows.Controls.Border, bool> paintSeg = (b, on) =>
            {
                b.Background = on ? new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#1464BE"))
                    : System.Windows.Media.Brushes.Transparent;
                if (b.Child is System.Windows.Controls.TextBlock tb)
                    tb.Foreground = on ? System.Windows.Media.Brushes.White
                        : ArtemisTheme.TextoDicaBrush;
            };
            // Builds an unstyled clickable segment; its colours come only from `paintSeg`.
            Func<string, System.Windows.Controls.Border> MkSeg = (txt) =>
            {
                System.Windows.Controls.Border b = new System.Windows.Controls.Border { CornerRadius = new System.Windows.CornerRadius(6), Padding = new System.Windows.Thickness(18, 6, 18, 6), Cursor = System.Windows.Input.Cursors.Hand };
                b.Child = new System.Windows.Controls.TextBlock { Text = txt, FontSize = 12, FontWeight = System.Windows.FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                return b;
            };
            // troca as linhas de nivel quando a disciplina muda (atualiza os valores exibidos)
            Action<bool> trocarDisc = (san) =>
            {
                // The reset only runs when the discipline actually changes, so clicking the
                // already-active segment keeps any values already typed. Sanitario sets every row
                // to -1.00 and Hidraulico sets every row to 0.00, overwriting both the top and
                // base boxes.
                if (san != sanAtual)
                {
                    sanAtual = san;
                    // Formatted with the current culture, so the text may contain a comma; every
                    // parser in this class turns ',' into '.' before reading it.
                    string v = (san ? -1.0 : 0.0).ToString("F2");
                    // Setting Text directly raises no LostFocus or Enter key event, so this bulk
                    // reset does not trigger any neighbour sync.
                    foreach (RowData r in _rows) { r.TxtTopo.Text = v; r.TxtBase.Text = v; }
                }
                // Repainted on every click, so the highlight always matches `sanAtual` even when
                // nothing else changed.
                paintSeg(segHid, !san); paintSeg(segSan, san);
            };

            System.Windows.Controls.StackPanel discBox = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 0, 10) };
            discBox.Children.Add(new System.Windows.Controls.TextBlock { Text = "Disciplina:", FontSize = 12, Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 10, 0) });
            System.Windows.Controls.Border segWrap = new System.Windows.Controls.Border { CornerRadius = new System.Windows.CornerRadius(8), BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new System.Windows.Thickness(1), Padding = new System.Windows.Thickness(2), Background = System.Windows.Media.Brushes.Transparent };
            System.Windows.Controls.StackPanel segRow = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            segHid = MkSeg("Hidraulico"); segSan = MkSeg("Sanitario");
            segHid.MouseLeftButtonDown += (s, e) => trocarDisc(false);
            segSan.MouseLeftButtonDown += (s, e) => trocarDisc(true);
            segRow.Children.Add(segHid); segRow.Children.Add(segSan);
            segWrap.Child = segRow;
            discBox.Children.Add(segWrap);
            toolbar.Children.Add(discBox);
            // Initial highlight matches the starting state `sanAtual == false`, which is
            // Hidraulico.
            paintSeg(segHid, true); paintSeg(segSan, false);

            // ---------- GENERALIZAR ----------
            string fmt = 0d.ToString("F2");
            System.Windows.Controls.StackPanel genRow = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            genRow.Children.Add(new System.Windows.Controls.TextBlock { Text = "Generalizar todos:", FontSize = 12, Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 10, 0) });
            genRow.Children.Add(new System.Windows.Controls.TextBlock { Text = "Topo", FontSize = 11, Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 5, 0) });
            System.Windows.Controls.TextBox txtGenTopo = new System.Windows.Controls.TextBox { Width = 58, Height = 28, TextAlignment = System.Windows.TextAlignment.Center, VerticalContentAlignment = System.Windows.VerticalAlignment.Center, Text = fmt };
            genRow.Children.Add(txtGenTopo);
            genRow.Children.Add(new System.Windows.Controls.TextBlock { Text = "Base", FontSize = 11, Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(10, 0, 5, 0) });
            System.Windows.Controls.TextBox txtGenBase = new System.Windows.Controls.TextBox { Width = 58, Height = 28, TextAlignment = System.Windows.TextAlignment.Center, VerticalContentAlignment = System.Windows.VerticalAlignment.Center, Text = fmt };
            genRow.Children.Add(txtGenBase);
            System.Windows.Controls.Border btnApplyAll = DlgUI.BotaoAcao("Aplicar", DlgUI.TipoBotao.AzulInfo, out System.Windows.Controls.Button btnApplyAllEl);
            btnApplyAll.Margin = new System.Windows.Thickness(12, 0, 0, 0);
            genRow.Children.Add(btnApplyAll);
            toolbar.Children.Add(genRow);
            // Copies one top/base pair to every row without running the neighbour sync, so all
            // floors get identical offsets. Empty or invalid input becomes "0.00" through ParseM.
            btnApplyAllEl.Click += (s, e) =>
            {
                string vTopo = ParseM(txtGenTopo.Text).ToString("F2"), vBase = ParseM(txtGenBase.Text).ToString("F2");
                foreach (RowData r in _rows) { r.TxtTopo.Text = vTopo; r.TxtBase.Text = vBase; }
            };

            System.Windows.Controls.Grid.SetRow(toolbar, 0);
            body.Children.Add(toolbar);

            // ---------- HEADER DAS COLUNAS ----------
            System.Windows.Controls.Grid colHdr = new System.Windows.Controls.Grid();
            colHdr.Margin = new System.Windows.Thickness(12, 0, 12, 8);
            // One flexible name column and two fixed 86-pixel columns, intended to sit above the
            // row grids built in the loop below.
            colHdr.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            colHdr.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(86) });
            colHdr.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(86) });

            System.Windows.Controls.TextBlock c0 = DlgUI.LabelColuna("Pavimento"); System.Windows.Controls.Grid.SetColumn(c0, 0); colHdr.Children.Add(c0);
            System.Windows.Controls.TextBlock c1 = DlgUI.LabelColuna("Topo (m)"); c1.HorizontalAlignment = System.Windows.HorizontalAlignment.Center; System.Windows.Controls.Grid.SetColumn(c1, 1); colHdr.Children.Add(c1);
            System.Windows.Controls.TextBlock c2 = DlgUI.LabelColuna("Base (m)"); c2.HorizontalAlignment = System.Windows.HorizontalAlignment.Center; System.Windows.Controls.Grid.SetColumn(c2, 2); colHdr.Children.Add(c2);
            System.Windows.Controls.Grid.SetRow(colHdr, 1);
            body.Children.Add(colHdr);

            // ---------- LISTA DE PAVIMENTOS ----------
            System.Windows.Controls.ScrollViewer scroll = new System.Windows.Controls.ScrollViewer { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled };
            System.Windows.Controls.StackPanel list = new System.Windows.Controls.StackPanel();
            list.Margin = new System.Windows.Thickness(0, 0, 10, 0);
            scroll.Content = list;
            System.Windows.Controls.Grid.SetRow(scroll, 2);
            body.Children.Add(scroll);

            // The rows are added in the same order as `nodes`, and that order defines which floors
            // count as neighbours when offsets are synced.
            for (int i = 0; i < nodes.Count; i++)
            {
                ComprasDoMeuJeito.NivelNode n = nodes[i];
                System.Windows.Controls.Border row = new System.Windows.Controls.Border { Background = ArtemisTheme.FundoCardBrush, BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new System.Windows.Thickness(1), CornerRadius = new System.Windows.CornerRadius(8), Padding = new System.Windows.Thickness(10, 8, 10, 8), Margin = new System.Windows.Thickness(0, 0, 0, 8) };
                System.Windows.Controls.Grid rowGrid = new System.Windows.Controls.Grid();
                rowGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
                rowGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
                rowGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(78) });
                rowGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(78) });

                System.Windows.Controls.Border badge = DlgUI.BadgeIcone(0xE81E, "#7355C8", 24);
                System.Windows.Controls.Grid.SetColumn(badge, 0); rowGrid.Children.Add(badge);
                System.Windows.Controls.TextBlock nameBlock = new System.Windows.Controls.TextBlock { Text = n.Name, VerticalAlignment = System.Windows.VerticalAlignment.Center, FontSize = 12, Foreground = ArtemisTheme.TextoCorpoBrush, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis };
                System.Windows.Controls.Grid.SetColumn(nameBlock, 1); rowGrid.Children.Add(nameBlock);

                // Each box starts with the node's current offset, not the discipline preset; the
                // preset only appears after the discipline is switched.
                System.Windows.Controls.TextBox txtTopo = new System.Windows.Controls.TextBox { Text = n.OffsetTopo.ToString("F2"), VerticalContentAlignment = System.Windows.VerticalAlignment.Center, TextAlignment = System.Windows.TextAlignment.Center, Height = 30, Margin = new System.Windows.Thickness(5, 0, 5, 0) };
                System.Windows.Controls.Grid.SetColumn(txtTopo, 2); rowGrid.Children.Add(txtTopo);

                System.Windows.Controls.TextBox txtBase = new System.Windows.Controls.TextBox { Text = n.OffsetBase.ToString("F2"), VerticalContentAlignment = System.Windows.VerticalAlignment.Center, TextAlignment = System.Windows.TextAlignment.Center, Height = 30, Margin = new System.Windows.Thickness(0, 0, 0, 0) };
                System.Windows.Controls.Grid.SetColumn(txtBase, 3); rowGrid.Children.Add(txtBase);

                row.Child = rowGrid;
                list.Children.Add(row);

                // A per-iteration copy is needed because a C# `for` loop shares one `i` across all
                // iterations; handlers that captured `i` directly would all see `nodes.Count` when
                // they fire.
                int currentIndex = i;
                // The native extent is taken from the lowest bound's ZMin and the highest bound's
                // ZMax, which assumes `Bounds` is ordered. First and Last throw on an empty
                // sequence, so every node needs at least one bound.
                RowData rowData = new RowData { Node = n, TxtTopo = txtTopo, TxtBase = txtBase, NativeZMin = n.Bounds.First().ZMin, NativeZMax = n.Bounds.Last().ZMax };
                _rows.Add(rowData);

                // --- FLUXO BIDIRECIONAL: OURO (TOPO) EDITADO ---
                txtTopo.LostFocus += (s, e) => SincronizarPeloTopo(currentIndex);
                // The sync runs on both Enter and focus loss, so a value committed with Enter and
                // then tabbed away from is applied twice with the same result.
                txtTopo.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Enter) SincronizarPeloTopo(currentIndex); };

                // --- FLUXO BIDIRECIONAL: OURO (BASE) EDITADO ---
                txtBase.LostFocus += (s, e) => SincronizarPelaBase(currentIndex);
                txtBase.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Enter) SincronizarPelaBase(currentIndex); };
            }

            // ---------- CAIXA INFO ----------
            System.Windows.Controls.Border infoBox = DlgUI.CaixaInfo("Sobre os offsets",
                "Topo e Base deslocam os limites de captura de cada pavimento (em metros). Ao editar um valor, o nivel vizinho se ajusta automaticamente para os intervalos nao se sobreporem.", 0xE946);
            infoBox.Margin = new System.Windows.Thickness(0, 10, 0, 0);
            System.Windows.Controls.Grid.SetRow(infoBox, 3);
            body.Children.Add(infoBox);

            System.Windows.Controls.Grid.SetRow(body, 1);
            contentMain.Children.Add(body);

            // ---------- FOOTER ----------
            System.Windows.Controls.Border footer = DlgUI.Rodape();
            footer.MinHeight = 60;
            System.Windows.Controls.StackPanel actions = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            System.Windows.Controls.Border btnCancel = DlgUI.BotaoAcao("Cancelar", DlgUI.TipoBotao.Outline, out System.Windows.Controls.Button btnCancelEl, 0, 84); btnCancel.Margin = new System.Windows.Thickness(0, 0, 8, 0); actions.Children.Add(btnCancel);
            System.Windows.Controls.Border btnSave = DlgUI.BotaoAcao("Salvar Limites", DlgUI.TipoBotao.Verde, out System.Windows.Controls.Button btnSaveEl, 0xE8FB); actions.Children.Add(btnSave);
            footer.Child = actions;
            System.Windows.Controls.Grid.SetRow(footer, 2);
            contentMain.Children.Add(footer);

            // Setting DialogResult closes a window that was opened with ShowDialog; no node is
            // modified on this path.
            btnCancelEl.Click += (s, e) => { this.DialogResult = false; };
            btnSaveEl.Click += (s, e) =>
            {
                // Each box is parsed on its own: text that fails to parse leaves that node's
                // existing offset unchanged instead of writing 0, unlike the toolbar's ParseM.
                foreach (RowData r in _rows)
                {
                    if (double.TryParse(r.TxtTopo.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double v)) r.Node.OffsetTopo = v;
                    if (double.TryParse(r.TxtBase.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double bVal)) r.Node.OffsetBase = bVal;
                }
                // This is set only after every row has been written back, so the caller sees
                // updated nodes whenever the result is true.
                this.DialogResult = true;
            };
        }

        /// <summary>
        /// Takes row `i`'s new top offset and rewrites the base offset of row `i - 1` so that both
        /// rows meet at the same absolute height.
        /// </summary>
        private void SincronizarPeloTopo(int i)
        {
            // Row 0 has no previous row, so editing its top changes nothing else.
            if (_isSyncing || i <= 0) return;
            _isSyncing = true;
            try
            {
                if (double.TryParse(_rows[i].TxtTopo.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double inputTopo))
                {
                    // The raw extents are scaled by 0.3048 (metres per foot) to match the metre
                    // offsets typed in the boxes.
                    double yTetoNativo = _rows[i].NativeZMax * 0.3048;
                    double nivelGlobalAtual = yTetoNativo + inputTopo;
                    // Worked example: NativeZMax 10 gives 3.048 m; a top of 0.50 gives an absolute
                    // level of 3.548; if the previous row's NativeZMin is 0, its base becomes
                    // 3.548 - 0 = "3.55".
                    double novoOffsetBaseAnterior = nivelGlobalAtual - (_rows[i - 1].NativeZMin * 0.3048);
                    // Only the previous row's base is rewritten; this row's own box is left as
                    // typed, and the change does not cascade further down the list.
                    _rows[i - 1].TxtBase.Text = novoOffsetBaseAnterior.ToString("F2");
                }
            }
            finally { _isSyncing = false; }
        }

        /// <summary>
        /// Mirror of SincronizarPeloTopo: takes row `i`'s new base offset and rewrites the top
        /// offset of row `i + 1`.
        /// </summary>
        private void SincronizarPelaBase(int i)
        {
            // The last row has no following row. An empty `_rows` also returns here, because Count
            // - 1 is -1.
            if (_isSyncing || i >= _rows.Count - 1) return;
            _isSyncing = true;
            try
            {
                if (double.TryParse(_rows[i].TxtBase.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double inputBase))
                {
                    double yBaseNativo = _rows[i].NativeZMin * 0.3048;
                    double nivelGlobalAtual = yBaseNativo + inputBase;
                    // Worked example: NativeZMin 10 gives 3.048 m; a base of -0.20 gives 2.848;
                    // with the next row's NativeZMax at 9 (2.7432 m), its top becomes 0.1048,
                    // shown as "0.10".
                    double novoOffsetTopoSeguinte = nivelGlobalAtual - (_rows[i + 1].NativeZMax * 0.3048);
                    _rows[i + 1].TxtTopo.Text = novoOffsetTopoSeguinte.ToString("F2");
                }
            }
            finally { _isSyncing = false; }
        }

        /// <summary>
        /// Ties one node to its two editing boxes and caches its native extent, so the sync methods
        /// need not walk `Bounds` again.
        /// </summary>
        private class RowData
        {
            public ComprasDoMeuJeito.NivelNode Node;
            public System.Windows.Controls.TextBox TxtTopo;
            public System.Windows.Controls.TextBox TxtBase;
            /// <summary>
            /// Stored in the nodes' raw units; the 0.3048 scaling happens only inside the sync
            /// methods.
            /// </summary>
            public double NativeZMin;
            public double NativeZMax;
        }
    }
}
