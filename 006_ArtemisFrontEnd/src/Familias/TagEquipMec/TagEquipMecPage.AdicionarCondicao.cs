/*
 * Builds and shows a modal dialog in code for defining one tag condition on mechanical equipment.
 * The condition has a name, the tag family and type to apply, and a list of rules of the form
 * parameter, operator, value and unit, joined by E/OU connectors. Each rule row is built by a
 * shared lambda that keeps its controls in `regraWidgets`. The Save handler reads those controls
 * back into a `CondicaoPeca`. Parameter names and their storage types come from sampling elements
 * in `_doc`. The condition is appended to `_condicoes` only when the dialog closes with a true
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using StorageType = Autodesk.Revit.DB.StorageType;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.TagEquipMec
{
    public partial class TagEquipMecPage : ITagPage
    {
        /// <summary>
        /// Needs `_familias` to be loaded, because the tag combo is filled only from it. With no
        /// families the method shows a notice and returns before any window is built.
        /// </summary>
        public void AdicionarCondicao()
        {
            // Returns early so that the dialog never opens with an empty tag list.
            if (_familias.Count == 0) { DialogoAviso.Info(_window, "Carregue uma categoria primeiro.", "Sem categorias"); return; }

            // The window is borderless and transparent so that the rounded `borderWin` drawn later
            // is the visible frame. `Owner` plus `CenterOwner` keeps the dialog centred over the
            // page window.
            var win = new Window
            {
                Title            = "Parametrização de Equipamentos",
                Width            = 640,
                Height           = 600,
                MinWidth         = 600,
                MinHeight        = 450,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner            = _window,
                WindowStyle      = WindowStyle.None,
                AllowsTransparency = true,
                Background       = System.Windows.Media.Brushes.Transparent,
                ResizeMode       = ResizeMode.CanResize,
            };

            var brCard   = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255));
            var brBorder = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 232, 240));
            var brGreen  = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
            var brAccent = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(63, 124, 186));
            var brConnLine = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 213, 225));

            // Picks up the application-wide implicit ComboBox and TextBox styles, when any exist,
            // so the generated controls match the rest of the UI. A missing application or
            // resource leaves both styles null, and every later use checks for null first.
            System.Windows.Style styleCB = null;
            System.Windows.Style styleTB = null;
            try
            {
                var res = Application.Current?.Resources;
                styleCB = res?[typeof(ComboBox)] as Style;
                styleTB = res?[typeof(TextBox)] as Style;
            }
            catch { }

            // ═══════════════════════════════════════════════════════
            // MINIMAL HEADER — timeline app style
            // ═══════════════════════════════════════════════════════
            var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

            // These two combos sit in the header row. They hold the tag family and the tag type
            // that the saved condition will apply.
            var cmbTag     = new ComboBox { FontSize = 12, Height = 34, Width = 220, Margin = new Thickness(0, 0, 8, 0) };
            var cmbTagTipo = new ComboBox { FontSize = 12, Height = 34, Width = 160 };
            header.Children.Add(cmbTag); header.Children.Add(cmbTagTipo);

            // ═══════════════════════════════════════════════════════
            // CONTENT CARD
            // ═══════════════════════════════════════════════════════
            var card = new Border
            {
                Background   = brCard,
                BorderBrush  = brBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(8),
                Padding      = new Thickness(20),
                Margin       = new Thickness(0, 8, 0, 0),
            };
            // The drop shadow is a very faint effect at opacity 0.06 and makes the white card
            // stand out from the window background.
            card.Effect = new System.Windows.Media.Effects.DropShadowEffect
                { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.06, Color = System.Windows.Media.Colors.Black };

            var stack = new StackPanel();
            card.Child = stack;

            // ═══════════════════════════════════════════════════════
            // NOME + TAG LABEL
            // ═══════════════════════════════════════════════════════
            var nomePanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0,0,0,16) };
            nomePanel.Children.Add(new TextBlock { Text = "Nome:", FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(51,65,85)),
                Width = 50, VerticalAlignment = VerticalAlignment.Center });
            // The trimmed text becomes `cond.Nome` when the user saves. A blank name blocks
            // saving.
            var txtNome = new TextBox { FontSize = 13, Padding = new Thickness(8,6,8,6), BorderBrush = brBorder, BorderThickness = new Thickness(1), Width = 300 };
            nomePanel.Children.Add(txtNome);
            nomePanel.Children.Add(new TextBlock { Text = "Tag:", FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(51,65,85)),
                Width = 35, VerticalAlignment = VerticalAlignment.Center });
            stack.Children.Add(nomePanel);

            // ═══════════════════════════════════════════════════════
            // parameterss LIST
            // ═══════════════════════════════════════════════════════
            // Maps a parameter name to its Revit StorageType. Only Double and Integer count as
            // numeric below, and only numeric parameters get a unit combo and the numeric operator
            // set.
            var paramMap = new Dictionary<string, StorageType> { ["Nome da familia"] = StorageType.String, ["Tipo da familia"] = StorageType.String, ["Sistema"] = StorageType.String };
            // Samples at most 30 mechanical-equipment instances, skipping type elements, so the
            // scan stays cheap on large models. If several elements share a parameter name, only
            // the first storage type seen is kept, because the key is checked before it is
            // written. The three seeded names always stay String.
            foreach (var el in new Autodesk.Revit.DB.FilteredElementCollector(_doc).OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_MechanicalEquipment).WhereElementIsNotElementType().Take(30))
                foreach (Autodesk.Revit.DB.Parameter p in el.Parameters) if (p?.Definition != null && !paramMap.ContainsKey(p.Definition.Name)) paramMap[p.Definition.Name] = p.StorageType;
            // Snapshot of the parameter names, used as the item list of every rule row's parameter
            // combo.
            var parametros = paramMap.Keys.ToArray();
            // One entry per visible rule row, in display order. Save reads this list, and delete
            // removes from it. The `row` field holds the row's connector column rather than the
            // whole row, because deleting the first row must hide the connector of the new first
            // row.
            var regraWidgets = new List<(ComboBox cP, ComboBox cO, TextBox tV, ComboBox cV, ComboBox cU, string[] conector, Grid row)>();

            var stackRegras = new StackPanel();

            // Declared as null first so the row lambdas can capture the variables before they are
            // assigned. `atualizar` is assigned only further down, so calls to it use `?.Invoke`
            // to cope with the null.
            Action atualizar = null;
            Action<RegraPeca> adicionarRegra = null;

            // Adds one rule row, prefilled from `regra` when it is given and blank when it is
            // null. Add-button clicks call it with null, and the load path calls it once per saved
            // rule.
            adicionarRegra = regra =>
            {
                // The first row has no earlier row to connect to, so its connector column is
                // collapsed below.
                bool isFirst = regraWidgets.Count == 0;
                // A one-element array so that the badge click handler, the tuple in `regraWidgets`
                // and the Save handler all share one mutable connector value. When nothing is
                // saved it defaults to "E".
                var conector = new[] { regra?.Conector ?? "E" };

                // ── Per-item wrapper: [connector Column | row grid]
                var itemWrap = new Grid { Margin = new Thickness(0, 0, 0, 2) };
                // Column 0 is a fixed 48-pixel strip for the connector line and badge. Column 1
                // takes the rest of the width for the rule card.
                itemWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
                itemWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // ── Connector column: vertical line + per-item badge ──
                var connCol = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
                // The star, auto, star rows centre the badge vertically, with a line segment
                // filling the space above and below it.
                connCol.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                connCol.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                connCol.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                // Continuous vertical line (both halves)
                var lineTop = new Border { Width = 2, Background = brConnLine, HorizontalAlignment = HorizontalAlignment.Center };
                Grid.SetRow(lineTop, 0);
                connCol.Children.Add(lineTop);

                // Badge (per-item)
                var isOu = conector[0] == "OU";
                // Green marks "OU" and the accent blue marks "E". The click handler below keeps
                // the same colour mapping when it toggles.
                var badgeBorder = new Border
                {
                    CornerRadius = new System.Windows.CornerRadius(11),
                    Background = isOu ? brGreen : brAccent,
                    Padding = new Thickness(12, 4, 12, 4),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                var badgeTxt = new TextBlock
                {
                    Text = conector[0],
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = System.Windows.Media.Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                badgeBorder.Child = badgeTxt;
                Grid.SetRow(badgeBorder, 1);
                connCol.Children.Add(badgeBorder);

                var lineBot = new Border { Width = 2, Background = brConnLine, HorizontalAlignment = HorizontalAlignment.Center };
                Grid.SetRow(lineBot, 2);
                connCol.Children.Add(lineBot);

                // Flips the shared connector between "OU" and "E", for example "E" becomes "OU",
                // and repaints the badge. Any value other than "OU" becomes "OU" on the next
                // click.
                badgeBorder.MouseLeftButtonUp += (s, e) => {
                    conector[0] = conector[0] == "OU" ? "E" : "OU";
                    var isOu2 = conector[0] == "OU";
                    badgeBorder.Background = isOu2 ? brGreen : brAccent;
                    badgeTxt.Text = conector[0];
                    atualizar?.Invoke();
                };

                // Collapsed, not hidden, so the first row keeps no empty 48-pixel gap above or
                // beside it.
                if (isFirst)
                    connCol.Visibility = Visibility.Collapsed;

                Grid.SetColumn(connCol, 0);
                itemWrap.Children.Add(connCol);

                // ── Row grid ──
                var rowGrid = new Grid { VerticalAlignment = VerticalAlignment.Center };
                // Layout columns: 0 parameter, 2 operator (130 px), 4 value, 6 unit (60 px) and 8
                // delete (30 px). The odd columns are 10-pixel gaps.
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });

                // параметр
                var cP = new ComboBox { FontSize = 12, Height = 34 };
                if (styleCB != null) { cP.Style = styleCB; cP.Height = 34; }
                // Starts on the first parameter. A saved parameter name that is not in
                // `parametros` leaves the row on index 0 rather than empty.
                foreach (var p in parametros) cP.Items.Add(p);
                cP.SelectedIndex = 0;
                if (regra?.Parametro != null)
                    for (int i = 0; i < parametros.Length; i++) if (parametros[i] == regra.Parametro) { cP.SelectedIndex = i; break; }
                Grid.SetColumn(cP, 0);
                rowGrid.Children.Add(cP);

                // оператор
                var cO = new ComboBox { FontSize = 12, Height = 34 };
                if (styleCB != null) { cO.Style = styleCB; cO.Height = 34; }
                Grid.SetColumn(cO, 2);
                rowGrid.Children.Add(cO);

                // valor
                var tV = new TextBox { FontSize = 12, Height = 34, Padding = new Thickness(12, 0, 12, 0), Text = regra?.Valor ?? "", VerticalContentAlignment = VerticalAlignment.Center, BorderBrush = brBorder, BorderThickness = new Thickness(1) };
                if (styleTB != null) { tV.Style = styleTB; tV.Height = 34; }
                Grid.SetColumn(tV, 4);
                rowGrid.Children.Add(tV);
                // Shares column 4 with `tV`. `atuValores` keeps at most one of the two visible:
                // the combo for operators that pick from existing values, and the text box
                // otherwise.
                var cV = new ComboBox { FontSize = 12, Height = 34, Visibility = Visibility.Collapsed };
                if (styleCB != null) { cV.Style = styleCB; cV.Height = 34; }
                Grid.SetColumn(cV, 4);
                rowGrid.Children.Add(cV);

                // unidade (só para parameters numéricos)
                var cU = new ComboBox { FontSize = 12, Height = 34, Visibility = Visibility.Collapsed };
                if (styleCB != null) { cU.Style = styleCB; cU.Height = 34; }
                // Starts at "mm". A saved unit is restored only if it matches one of the three
                // entries exactly.
                foreach (var u in new[] { "mm", "cm", "m" }) cU.Items.Add(u);
                cU.SelectedIndex = 0;
                if (!string.IsNullOrEmpty(regra?.Unidade))
                    for (int i = 0; i < cU.Items.Count; i++) if (cU.Items[i].ToString() == regra.Unidade) { cU.SelectedIndex = i; break; }
                Grid.SetColumn(cU, 6);
                rowGrid.Children.Add(cU);

                // delete
                var btnDel = new Button { Width = 32, Height = 32, Padding = new Thickness(0), BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand };
                var btnDelBg = new Border { CornerRadius = new System.Windows.CornerRadius(6), Background = System.Windows.Media.Brushes.Transparent };
                // The icon is a glyph from the Segoe MDL2 Assets font, drawn in red. The hover
                // handlers below only tint the background border.
                btnDelBg.Child = new TextBlock { Text = "\uE74D", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), FontSize = 14, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68)), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
                btnDel.Content = btnDelBg;
                btnDel.MouseEnter += (s, e) => btnDelBg.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 226, 226));
                btnDel.MouseLeave += (s, e) => btnDelBg.Background = System.Windows.Media.Brushes.Transparent;
                Grid.SetColumn(btnDel, 8);
                rowGrid.Children.Add(btnDel);

                // Row card
                var card = new Border { Background = brCard, BorderBrush = brBorder, BorderThickness = new Thickness(1), CornerRadius = new System.Windows.CornerRadius(8), Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 0) };
                card.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 8, ShadowDepth = 1, Opacity = 0.06, Color = System.Windows.Media.Colors.Black };
                card.Child = rowGrid;
                Grid.SetColumn(card, 1);
                itemWrap.Children.Add(card);

                // Rows are appended in order, so `stackRegras.Children` and `regraWidgets` stay in
                // the same order until a delete removes from both.
                stackRegras.Children.Add(itemWrap);

                // Decides which value editor the current operator needs. When switching from the
                // combo to the text box or to no value, the combo's selection is copied into `tV`
                // first so the value survives the switch.
                Action atuValores = () =>
                {
                    var paramStr = cP.SelectedItem?.ToString() ?? "";
                    var op = OperadoresCondicao.Valor(cO.SelectedItem);
                    // Only these two operator values switch the value input to a list of existing
                    // parameter values.
                    bool multi = op == "e igual a" || op == "diferente de";
                    bool semValor = OperadoresCondicao.SemValor(op);
                    bool isParamVal = paramMap.TryGetValue(paramStr, out var stVal) &&
                                      (stVal == StorageType.Double || stVal == StorageType.Integer);
                    // The unit combo needs both a numeric parameter (Double or Integer) and an
                    // operator that takes a value.
                    cU.Visibility = isParamVal && !semValor ? Visibility.Visible : Visibility.Collapsed;

                    if (semValor)
                    {
                        if (cV.Visibility == Visibility.Visible) tV.Text = cV.SelectedItem?.ToString() ?? tV.Text;
                        tV.Visibility = Visibility.Collapsed;
                        cV.Visibility = Visibility.Collapsed;
                    }
                    else if (multi)
                    {
                        // Keeps the previous value across the refill. For example, if `tV` held
                        // "X" and "X" is among the fetched values, "X" stays selected. Otherwise
                        // the first value is selected, and the combo is left empty if no values
                        // come back.
                        var atual = cV.SelectedItem?.ToString() ?? tV.Text;
                        cV.Items.Clear();
                        foreach (var v in _ObterValoresParametro(paramStr)) cV.Items.Add(v);
                        if (!string.IsNullOrEmpty(atual))
                            for (int i = 0; i < cV.Items.Count; i++) if (cV.Items[i].ToString() == atual) { cV.SelectedIndex = i; break; }
                        if (cV.SelectedIndex < 0 && cV.Items.Count > 0) cV.SelectedIndex = 0;
                        tV.Visibility = Visibility.Collapsed;
                        cV.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        if (cV.Visibility == Visibility.Visible) tV.Text = cV.SelectedItem?.ToString() ?? tV.Text;
                        tV.Visibility = Visibility.Visible;
                        cV.Visibility = Visibility.Collapsed;
                    }
                };

                // Rebuilds the operator list for the selected parameter. The items are display
                // labels from `Rotulo`, so the old selection is matched by label text, and
                // `OperadoresCondicao.Valor` turns a label back into the stored operator.
                Action atuOps = () =>
                {
                    var paramStr = cP.SelectedItem?.ToString() ?? "";
                    bool isParam = paramMap.TryGetValue(paramStr, out var st) &&
                                   (st == StorageType.Double || st == StorageType.Integer);
                    var ops = OperadoresCondicao.Para(isParam, paramStr);
                    var atual = cO.SelectedItem?.ToString();
                    cO.Items.Clear();
                    foreach (var o in ops) cO.Items.Add(OperadoresCondicao.Rotulo(o));
                    if (atual != null) for (int i = 0; i < cO.Items.Count; i++) if (cO.Items[i].ToString() == atual) { cO.SelectedIndex = i; break; }
                    if (cO.SelectedIndex < 0 && cO.Items.Count > 0) cO.SelectedIndex = 0;
                    // Unidade só aparece pros parameters numéricos; Collapsed (não Hidden) pra não deslocar o Valor
                    cU.Visibility = isParam ? Visibility.Visible : Visibility.Collapsed;
                    // Runs last because it can override the unit visibility set just above, for
                    // operators that take no value.
                    atuValores();
                };

                // Restaura operador salvo
                atuOps();
                // Saved operators are compared through `OperadoresCondicao.Valor`, not by label. A
                // value not in the current list keeps the operator that `atuOps` chose.
                if (regra?.Operador != null)
                    for (int i = 0; i < cO.Items.Count; i++) if (OperadoresCondicao.Valor(cO.Items[i]) == regra.Operador) { cO.SelectedIndex = i; break; }

                // Carregar tela de valor correta (tV ou cV) para o operador restaurado — atuOps pode ter sobrescrito
                atuValores();
                // The saved value can only be selected after `atuValores` has refilled `cV`. Doing
                // it earlier would match against the wrong item list.
                if (regra?.Valor != null && cV.Visibility == Visibility.Visible)
                    for (int i = 0; i < cV.Items.Count; i++) if (cV.Items[i].ToString() == regra.Valor) { cV.SelectedIndex = i; break; }
                // Handlers are attached only after the row has been prefilled, so the programmatic
                // selections above do not rerun `atuOps` or `atualizar`.
                cP.SelectionChanged += (s, e) => { atuOps(); atualizar?.Invoke(); };
                cO.SelectionChanged += (s, e) => { atuValores(); atualizar?.Invoke(); };
                tV.TextChanged += (s, e) => atualizar?.Invoke();
                cV.SelectionChanged += (s, e) => atualizar?.Invoke();
                cU.SelectionChanged += (s, e) => atualizar?.Invoke();

                // The tuple holds the control references themselves, so `Remove` in the delete
                // handler matches exactly this row's entry.
                var tupla = (cP: cP, cO: cO, tV: tV, cV: cV, cU: cU, conector: conector, row: connCol);
                regraWidgets.Add(tupla);

                // Deleting removes the row from both the list and the panel. It then collapses the
                // connector of whichever row is now first, because that row no longer follows
                // another rule.
                btnDel.Click += (s, e) =>
                {
                    regraWidgets.Remove(tupla);
                    stackRegras.Children.Remove(itemWrap);
                    if (regraWidgets.Count > 0)
                        regraWidgets[0].row.Visibility = Visibility.Collapsed;
                    atualizar?.Invoke();
                };

                // Refreshes the preview after each added row. While `atualizar` is still null this
                // call does nothing.
                atualizar?.Invoke();
            };

            // ═══════════════════════════════════════════════════════
            // ADICIONAR REGRA BUTTON
            // ═══════════════════════════════════════════════════════
            var btnAdd = new Button
            {
                Content         = "＋ ADICIONAR REGRA",
                FontSize        = 11,
                FontWeight      = FontWeights.SemiBold,
                Width           = 170,
                Height          = 36,
                Background      = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 250, 252)),
                Foreground      = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(67, 97, 238)),
                BorderThickness = new Thickness(0),
                Cursor          = System.Windows.Input.Cursors.Hand,
            };
            // The hover handlers below look up a Border named "border" in the button's applied
            // template and cast it. They therefore rely on the template in use providing that
            // named part.
            btnAdd.SetValue(System.Windows.Controls.Control.BorderBrushProperty, brAccent);
            btnAdd.SetValue(System.Windows.Controls.Control.BorderThicknessProperty, new Thickness(1));
            btnAdd.MouseEnter += (s, e) => {
                ((Border)btnAdd.Template.FindName("border", btnAdd)).Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(79, 70, 229));
                btnAdd.Foreground = System.Windows.Media.Brushes.White;
            };
            btnAdd.MouseLeave += (s, e) => {
                ((Border)btnAdd.Template.FindName("border", btnAdd)).Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 250, 252));
                btnAdd.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(67, 97, 238));
            };
            // Each click appends a blank rule whose connector defaults to "E".
            btnAdd.Click += (s, e) => adicionarRegra(null);
            stack.Children.Add(btnAdd);

            // ═══════════════════════════════════════════════════════
            // RESULTADO
            // ═══════════════════════════════════════════════════════
            var txtRes = new TextBlock
            {
                FontSize   = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = brAccent,
                Margin     = new Thickness(0, 8, 0, 8),
                TextWrapping = System.Windows.TextWrapping.Wrap,
            };
            var btnRes = new Button
            {
                Content = "RESULTADO",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Width = 120,
                Height = 36,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 250, 252)),
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(67, 97, 238)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 99, 235)),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            btnRes.MouseEnter += (s, e) => {
                ((Border)btnRes.Template.FindName("border", btnRes)).Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(59, 130, 246));
                btnRes.Foreground = System.Windows.Media.Brushes.White;
            };
            btnRes.MouseLeave += (s, e) => {
                ((Border)btnRes.Template.FindName("border", btnRes)).Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 250, 252));
                btnRes.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(67, 97, 238));
            };
            // Shows the preview text in a dialog titled with the target category. An empty preview
            // gets a hint instead of an empty dialog.
            btnRes.Click += (s, e) => {
                var res = txtRes.Text;
                if (string.IsNullOrEmpty(res)) { DialogoAviso.Info(win, "Sem resultado. Salve uma condição primeiro.", "Aviso"); return; }
                DialogoAviso.Info(win, res, $"Regras — {CATEGORIA_ALVO}");
            };
            stack.Children.Add(btnRes);
            stack.Children.Add(txtRes);

            // The preview is built from the page's current conditions (their rule summaries), not
            // read from the row widgets.
            atualizar = () => { txtRes.Text = string.Join(Environment.NewLine, _condicoes.Select(TagPecaPage._ResumoRegras)); };

            // ═══════════════════════════════════════════════════════
            // BUTTONS BAR (SALVAR / CANCELAR)
            // ═══════════════════════════════════════════════════════
            var barGrid = new Grid { Margin = new Thickness(12, 10, 12, 12) };
            // Two equal columns: Cancel ends up in column 0, because it sets no column, and Save
            // is placed in column 1.
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            barGrid.Children.Add(new Border()); // spacer

            // Created once per dialog and filled only by the Save handler. It reaches `_condicoes`
            // only if the dialog returns true.
            var cond = new CondicaoPeca();

            var btnSalvar = new Button
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129)),
                Padding = new Thickness(16, 10, 16, 10),
                Cursor = System.Windows.Input.Cursors.Hand,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 6, ShadowDepth = 1, Opacity = 0.12, Color = System.Windows.Media.Colors.Black },
            };
            var saveStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            saveStack.Children.Add(new TextBlock { Text = "SALVAR", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White, VerticalAlignment = VerticalAlignment.Center });
            btnSalvar.Content = saveStack;
            btnSalvar.MouseEnter += (s, e) => btnSalvar.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(5, 150, 105));
            btnSalvar.MouseLeave += (s, e) => btnSalvar.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
            // Copies every row into a new rule list before validating. A failed check returns
            // without closing, so the user can correct the input and save again.
            btnSalvar.Click += (s, e) =>
            {
                cond.Nome           = txtNome.Text.Trim();
                cond.TagFamiliaNome = cmbTag.SelectedItem?.ToString() ?? "";
                // The "-- Qualquer --" placeholder is stored as an empty type name. Any other
                // selection is stored as its text, and no selection becomes an empty string.
                cond.TagTipoNome    = cmbTagTipo.SelectedItem?.ToString() == "-- Qualquer --" ? "" : (cmbTagTipo.SelectedItem?.ToString() ?? "");
                // Always "E" here; the join between rules is carried by each rule's own
                // `Conector`.
                cond.OperadorLogico = "E";
                // For each row: operators without a value store an empty `Valor`. Otherwise
                // `Valor` comes from whichever editor is visible, the combo's selection when `cV`
                // is shown and the text box otherwise. `Unidade` is stored only when the unit
                // combo is visible.
                cond.Regras         = regraWidgets.Select(w => new RegraPeca
                {
                    Parametro = w.cP.SelectedItem?.ToString()  ?? "",
                    Operador  = OperadoresCondicao.Valor(w.cO.SelectedItem),
                    Valor     = OperadoresCondicao.SemValor(OperadoresCondicao.Valor(w.cO.SelectedItem))
                                    ? ""
                                    : (w.cV.Visibility == Visibility.Visible
                                        ? (w.cV.SelectedItem?.ToString() ?? "")
                                        : w.tV.Text),
                    Unidade   = w.cU.Visibility == Visibility.Visible
                                    ? (w.cU.SelectedItem?.ToString() ?? "")
                                    : "",
                    Conector  = w.conector[0],
                }).ToList();
                if (string.IsNullOrWhiteSpace(cond.Nome)) { DialogoAviso.Alerta(win, "Digite um nome para o critério antes de salvar.", "Critério sem nome"); return; }
                if (string.IsNullOrEmpty(cond.TagFamiliaNome)) { DialogoAviso.Alerta(win, "Escolha a tag que será aplicada antes de salvar.", "Nenhuma tag escolhida"); return; }
                // Setting `DialogResult` to true makes `ShowDialog` return true, which is the only
                // path that stores `cond`.
                win.DialogResult = true; win.Close();
            };
            Grid.SetColumn(btnSalvar, 1);
            barGrid.Children.Add(btnSalvar);

            var btnCancelar = new Button
            {
                Background      = System.Windows.Media.Brushes.Transparent,
                BorderBrush     = brBorder,
                BorderThickness = new Thickness(1),
                Padding         = new Thickness(16, 10, 16, 10),
                Cursor          = System.Windows.Input.Cursors.Hand,
            };
            var cancStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            cancStack.Children.Add(new TextBlock { Text = "CANCELAR", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(113, 128, 150)), VerticalAlignment = VerticalAlignment.Center });
            btnCancelar.Content = cancStack;
            btnCancelar.MouseEnter += (s, e) => btnCancelar.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(243, 244, 246));
            btnCancelar.MouseLeave += (s, e) => btnCancelar.Background = System.Windows.Media.Brushes.Transparent;
            // A false result leaves `_condicoes` unchanged.
            btnCancelar.Click += (s, e) => { win.DialogResult = false; win.Close(); };
            barGrid.Children.Add(btnCancelar);

            // ═══════════════════════════════════════════════════════
            // SCROLL VIEWER
            // ═══════════════════════════════════════════════════════
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = card };

            // Row heights: a fixed 44-pixel header, the scrolling card filling the remaining
            // space, and the button bar sized to its content.
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.Children.Add(header);
            Grid.SetRow(scroll, 1);
            root.Children.Add(scroll);
            Grid.SetRow(barGrid, 2);
            root.Children.Add(barGrid);

            // The 8-pixel margin leaves room inside the transparent window for the drop shadow,
            // which would otherwise be cut off at the window edge.
            var borderWin = new Border
            {
                Background   = brCard,
                CornerRadius = new System.Windows.CornerRadius(20),
                Margin       = new Thickness(8),
                Child        = root,
            };
            borderWin.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black, Direction = 270,
                ShadowDepth = 3, Opacity = 0.25, BlurRadius = 20,
            };
            win.Content = borderWin;

            // ═══════════════════════════════════════════════════════
            // LIST TAGS + CARREGAR EXISTENTE
            // ═══════════════════════════════════════════════════════

            // Posiciona comboboxes ao lado do meio do header
            Grid.SetColumn(cmbTag, 1); Grid.SetRow(cmbTag, 0);
            Grid.SetColumn(cmbTagTipo, 1); Grid.SetRow(cmbTagTipo, 0);
            // Tag families are the page's own, collected from the document when the page was built.
            foreach (var k in _familias.Select(f => f.Nome).OrderBy(k => k))
                cmbTag.Items.Add(k);
            // Selects the alphabetically first family name by default; a saved condition's family
            // may replace this selection below.
            cmbTag.SelectedIndex = 0;

            // Resets the type combo to the "-- Qualquer --" placeholder followed by the selected
            // family's types in sorted order. It selects the placeholder at index 0 each time it
            // runs.
            void _AtualizarTipos() {
                cmbTagTipo.Items.Clear(); cmbTagTipo.Items.Add("-- Qualquer --");
                string fam = cmbTag.SelectedItem?.ToString() ?? "";
                if (_familias.FirstOrDefault(f => f.Nome == fam) is { } fi) {
                    foreach (var kv in fi.Tipos.OrderBy(kv => kv))
                        cmbTagTipo.Items.Add(kv);
                }
                cmbTagTipo.SelectedIndex = 0;
            }

            // Edits the current condition when one exists; otherwise the rows start with one blank
            // rule.
            if (_condicoes.Count > 0)
            {
                // The last entry in `_condicoes` is the one loaded into the form.
                var cat = _condicoes[_condicoes.Count - 1];
                txtNome.Text = cat.Nome;
                // The family is restored only when a non-empty saved name matches an item exactly.
                // If not, the default first family stays selected.
                if (cat.TagFamiliaNome is { Length: > 0 } cf)
                    for (int i = 0; i < cmbTag.Items.Count; i++) if (cmbTag.Items[i].ToString() == cf) { cmbTag.SelectedIndex = i; break; }
                if (!string.IsNullOrEmpty(cat.TagTipoNome))
                {
                    for (int i = 0; i < cmbTagTipo.Items.Count; i++) if (cmbTagTipo.Items[i].ToString() == cat.TagTipoNome) { cmbTagTipo.SelectedIndex = i; break; }
                }
                else if (cmbTagTipo.Items.Count > 0) cmbTagTipo.SelectedIndex = 0;

                // A saved condition with no rules opens with no rule rows; the blank starting row
                // is added only when `_condicoes` is empty.
                foreach (var r in cat.Regras) adicionarRegra(r);
            }
            else
                adicionarRegra(null);
            _AtualizarTipos();

            // The result is appended as a new entry and the page list is refreshed. The earlier
            // condition whose values were loaded into the form stays in `_condicoes`.
            if (win.ShowDialog() == true) { _condicoes.Add(cond); _RefreshCondicoes(); }
        }
    }
}
