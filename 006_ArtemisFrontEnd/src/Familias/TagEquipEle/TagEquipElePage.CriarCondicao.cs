/*
 * Opens a modal dialog for creating or editing one tag condition: a name, the tag to apply, an
 * optional tag type and a list of rules on element parameters. The window is built from inline
 * XAML, and its named controls are fetched with FindName. The nested functions addRegra and
 * atualizar share the regraWidgets list. addRegra builds a rule row and registers its controls
 * there, and atualizar rebuilds the readable summary from that list whenever any rule control
 * changes. On Salvar the rows are read back into cond's fields and the dialog closes with
 * DialogResult true, but only once a name and a tag are set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Artemis.Core;
using Artemis.FrontEnd.Familias.TagPeca;

namespace Artemis.FrontEnd.Familias.TagEquipEle
{
    public partial class TagEquipElePage : ITagPage
    {
        public void CriarCondicao(Autodesk.Revit.DB.Document doc,
            IReadOnlyList<string> tags, IReadOnlyList<string> tagTipos,
            ICollection<CondicaoPeca> lista,
            CondicaoPeca cond,
            Autodesk.Revit.UI.UIDocument? uidoc)
        {
            System.Windows.Media.SolidColorBrush brTexto, brAccent, brBlue, brBlueHover, brGreen, brDim, brCard, brBorder, brConnLine;
            System.Windows.Style? styleCB, styleTB;

            // The first element of the returned tuple is the window whose XAML holds every control
            // named below. The last lambda runs on that window to fix its size and placement.
            var (win, _, _) = FrontEnd.Shared.PoisonRuntime.AbrirJanelaPoison("Nova condição de tags",
                null,
                $@"<StackPanel>
            <TextBlock Text='Dê um nome e escolha a tag que a peça vai receber' Foreground='#3C5070' FontSize='12' Margin='0,0,0,12'/>

            <TextBlock Text='Nome da condição' FontSize='11' FontWeight='SemiBold' Foreground='#3C5070' Margin='0,0,0,4'/>
            <TextBox x:Name='txtNome' FontSize='12' Height='34' Padding='12,0' VerticalContentAlignment='Center'
                     Background='White' BorderThickness='1' BorderBrush='#DEE2E6' Margin='0,0,0,12'/>

            <TextBlock Text='Tag' FontSize='11' FontWeight='SemiBold' Foreground='#3C5070' Margin='0,0,0,4'/>
            <ComboBox x:Name='cmbTag' FontSize='12' Height='34' Margin='0,0,0,12'/>

            <Grid Margin='0,0,0,12'>
                <Grid.ColumnDefinitions>
                    <ColumnDefinition Width='126'/>
                    <ColumnDefinition Width='10'/>
                    <ColumnDefinition Width='1*'/>
                </Grid.ColumnDefinitions>
                <StackPanel Grid.Column='0'>
                    <TextBlock Text='Tipo / Família' FontSize='11' FontWeight='SemiBold' Foreground='#3C5070' Margin='0,0,0,4'/>
                    <ComboBox x:Name='cmbTagTipo' FontSize='12' Height='34'/>
                </StackPanel>
            </Grid>

            <TextBlock Text='Condições' FontSize='11' FontWeight='SemiBold' Foreground='#3C5070' Margin='0,0,0,6'/>
            <Border Background='#F1F3F5' BorderBrush='#DEE2E6' BorderThickness='1' CornerRadius='8'
                    Padding='16,10' Margin='0,0,0,6'>
                <TextBlock x:Name='lblLogica' TextWrapping='Wrap' FontSize='12' Foreground='#495057' LineHeight='20'/>
            </Border>

            <ScrollViewer MaxHeight='280' VerticalScrollBarVisibility='Auto'>
                <StackPanel x:Name='stackRegras'/>
            </ScrollViewer>

            <Border x:Name='btnAdd' Background='Transparent' BorderBrush='#3B6BFF' BorderThickness='1.5'
                    CornerRadius='8' Padding='16,10' Margin='0,6,0,0' Cursor='Hand'>
                <TextBlock Text='+  Adicionar condição' FontSize='12' FontWeight='SemiBold' Foreground='#3B6BFF'
                           HorizontalAlignment='Center'/>
            </Border>

            <StackPanel Margin='0,14,0,0'>
                <StackPanel Orientation='Horizontal' HorizontalAlignment='Right'>
                    <Border Background='Transparent' CornerRadius='8' Padding='20,10'
                            Cursor='Hand' Margin='0,0,8,0' x:Name='btnCancelInner'>
                        <TextBlock Text='Cancelar' FontSize='12' Foreground='#495057' FontWeight='SemiBold'/>
                    </Border>
                    <Border Background='#3B6BFF' CornerRadius='8' Padding='24,10' Cursor='Hand' x:Name='btnSaveInner'>
                        <TextBlock Text='Salvar' FontSize='12' Foreground='White' FontWeight='SemiBold'/>
                    </Border>
                </StackPanel>
            </StackPanel>
        </StackPanel>",
                w2 => { w2.Width = 720; w2.Height = 820; w2.ResizeMode = System.Windows.ResizeMode.CanResize;
                        // Manual sizing keeps the 720x820 size instead of shrinking to the
                        // content. The cap below keeps the window on screen: a 1040-pixel work
                        // area gives a maximum height of 1000.
                        w2.SizeToContent = System.Windows.SizeToContent.Manual;
                        w2.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                        w2.VerticalAlignment   = System.Windows.VerticalAlignment.Center;
                        w2.MaxHeight = System.Windows.SystemParameters.WorkArea.Height - 40; });

            // These names must match the x:Name values in the XAML above. A missing name makes
            // FindName return null, and using that result later throws.
            var txtNome      = (TextBox)win.FindName("txtNome");
            var cmbTag       = (ComboBox)win.FindName("cmbTag");
            var cmbTagTipo   = (ComboBox)win.FindName("cmbTagTipo");
            var stackRegras  = (StackPanel)win.FindName("stackRegras");

            // ComboBoxes de tags
            foreach (var tag in tags) cmbTag.Items.Add(tag);
            // The first tag is preselected, so a new condition starts with a tag chosen. When tags
            // is empty, nothing is selected, and Salvar then stops at the "no tag" check.
            if (cmbTag.Items.Count > 0) cmbTag.SelectedIndex = 0;
            // When MostrarTodasTags is on, every recognized tag type is listed. When it is off,
            // only codes with fewer than two families in the model are listed. With no open
            // document, uidoc is null and null is passed on.
            foreach (var tr in TagNomes.Reconhecidas(tags))
                if (TagNomes.MostrarTodasTags
                    || TagNomes.QuantidadeFamilias(uidoc?.Document, tr.Codigo) < 2)
                    cmbTagTipo.Items.Add($"[{tr.Codigo}] — {TagNomes.Explicacao(tr.Codigo)}");
            // The type starts with no selection, so an untouched type box is saved as an empty
            // TagTipoNome.
            cmbTagTipo.SelectedIndex = -1;

            // Cores e estilos — definidos antes da Action atualizar() que os usa
            brTexto = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x3c,0x50,0x74));
            brAccent = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00,0x9a,0x66));
            brBlue = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x3b,0x6b,0xff));
            brBlueHover = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x71,0x93,0xff));
            brGreen = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00,0x9a,0x66));
            brDim = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x9a,0xa4,0xbf));
            brCard = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
            brBorder = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xde,0xe2,0xe6));
            brConnLine = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xdb,0xe3,0xff));
            // These styles are applied to the dynamically built rule controls so they match the
            // XAML ones.
            styleCB = (System.Windows.Style?)win.FindResource("PoisonComboBoxStyle");
            styleTB = (System.Windows.Style?)win.FindResource("PoisonTextBoxStyle");

            // Parâmetros por categoria
            var catSel = cmbTag.SelectedItem?.ToString() ?? "";
            // The parameter set is chosen once, from the tag selected when the dialog opens. For
            // example, a tag containing "Pipe Fittings" gives ParametrosTubulacao. Any other tag,
            // including "Pipe Segments", gives ParametrosTubo. Changing cmbTag later does not
            // rebuild existing or new rule rows.
            var parametros = catSel.Contains("Pipe Segments") ? Coletor.ParametrosTubo
                : (catSel.Contains("Pipe Fittings") || catSel.Contains("Pipe Accessories")) ? Coletor.ParametrosTubulacao
                : Coletor.ParametrosTubo;

            // Variáveis para comunicação entre funções
            Border btnCancelInner = null!;
            Border btnSaveInner = null!;
            TextBlock lblLogica = (TextBlock)win.FindName("lblLogica");

            // Atualiza lógica — definida antes de cada addRegra() que a chama
            var regraWidgets = new List<(ComboBox cP, ComboBox cO, TextBox tV, ComboBox cV, ComboBox cU, string[] conector, Grid itemWrap)>();
            // Rebuilds the whole summary text from scratch on every call, so it must run after any
            // change to a rule's controls or to the list.
            void atualizar()
            {
                lblLogica.Inlines.Clear();
                bool primeira = true;
                foreach (var (cP, cO, tV, cV, cU, conectorArr, itemWrap) in regraWidgets)
                {
                    // The connector is written only between rules. The first rule's stored
                    // connector is never shown, which matches its badge being collapsed in
                    // addRegra.
                    if (!primeira)
                    {
                        var conector = conectorArr[0];
                        bool isOu = conector == "OU";
                        lblLogica.Inlines.Add(new System.Windows.Documents.Run($" {conector} ") { FontWeight = System.Windows.FontWeights.Bold, Foreground = isOu ? brGreen : brBlue });
                    }
                    var p = cP.SelectedItem?.ToString() ?? "";
                    var o = cO.SelectedItem?.ToString() ?? "";
                    // The value comes from whichever value control is visible. With connector
                    // "OU", parameter P, operator O, value 50 and unit mm, the summary gets ' OU P
                    // O "50 mm"'.
                    var v = cV.Visibility == System.Windows.Visibility.Visible ? cV.SelectedItem?.ToString() ?? "" : tV.Text;
                    var u = cU.Visibility == System.Windows.Visibility.Visible ? " " + cU.SelectedItem?.ToString() : "";
                    lblLogica.Inlines.Add(new System.Windows.Documents.Run(p + " ") { Foreground = brTexto });
                    lblLogica.Inlines.Add(new System.Windows.Documents.Run(o + " ") { FontWeight = System.Windows.FontWeights.SemiBold, Foreground = brBlue });
                    // Operators that take no value show no quoted value.
                    if (!OperadoresCondicao.SemValor(OperadoresCondicao.Valor(cO.SelectedItem)))
                        lblLogica.Inlines.Add(new System.Windows.Documents.Run("\"" + v + u + "\"") { FontWeight = System.Windows.FontWeights.Bold, Foreground = brAccent });
                    primeira = false;
                }
                // With no rules at all, a dimmed placeholder is shown instead of an empty box.
                if (!regraWidgets.Any()) lblLogica.Inlines.Add(new System.Windows.Documents.Run("(sem regras)") { Foreground = brDim });
            }

            // Função para criar uma regra — referencia atualizar() e regraWidgets que já existem
            void addRegra(RegraPeca? regra)
            {
                // addRegra builds one rule row. It is called with null for a blank row, or with a
                // saved RegraPeca to restore its parameter, operator, value, unit and connector.
                // Whether this row is first is decided at creation time and is not recomputed when
                // rows are deleted.
                bool primeiraRegra = regraWidgets.Count == 0;
                // A missing connector defaults to "E".
                var conector = new[] { regra?.Conector ?? "E" };

                // Full row: [connector column 48px] [card column *]
                var itemWrap = new Grid { Margin = new Thickness(0, 0, 0, 2) };
                itemWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
                itemWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Connector cell: full height, centered vertical line + badge
                var connCell = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
                connCell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                connCell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                connCell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                var topLine = new Border { Width = 2, Background = brConnLine, HorizontalAlignment = HorizontalAlignment.Center };
                Grid.SetRow(topLine, 0);
                connCell.Children.Add(topLine);

                // OU and E badges get different backgrounds. The click handler below keeps the
                // same colour rule when it toggles.
                bool isOu = conector[0] == "OU";
                var badgeBorder = new Border { CornerRadius = new CornerRadius(11), Background = isOu ? brGreen : brAccent, Padding = new Thickness(12, 4, 12, 4), Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Center };
                var badgeTxt = new TextBlock { Text = conector[0], FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center };
                badgeBorder.Child = badgeTxt;
                Grid.SetRow(badgeBorder, 1);
                connCell.Children.Add(badgeBorder);

                var botLine = new Border { Width = 2, Background = brConnLine, HorizontalAlignment = HorizontalAlignment.Center };
                Grid.SetRow(botLine, 2);
                connCell.Children.Add(botLine);

                badgeBorder.MouseLeftButtonUp += (s, e) =>
                {
                    // Clicking toggles the connector. Any value other than "OU" becomes "OU", and
                    // "OU" becomes "E"; for example, a saved "E" turns into "OU". The summary is
                    // then redrawn.
                    conector[0] = conector[0] == "OU" ? "E" : "OU";
                    bool newOu = conector[0] == "OU";
                    badgeBorder.Background = newOu ? brGreen : brAccent;
                    badgeTxt.Text = conector[0];
                    atualizar();
                };

                // The first row has no rule before it, so its connector column is hidden. The
                // column itself still takes 48 pixels, which keeps the cards aligned.
                if (primeiraRegra) connCell.Visibility = System.Windows.Visibility.Collapsed;
                Grid.SetColumn(connCell, 0);
                itemWrap.Children.Add(connCell);

                // This is the card layout: parameter (star), operator (130), value (star), unit
                // (60) and delete (30), with 10-pixel gaps between them.
                var grid = new Grid { VerticalAlignment = VerticalAlignment.Center };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });

                var cP = new ComboBox { FontSize = 12, Height = 34 };
                if (styleCB != null) { cP.Style = styleCB; cP.Height = 34; }
                foreach (var p in parametros) cP.Items.Add(p);
                cP.SelectedIndex = 0;
                // A saved parameter is matched by exact string. If no match is found, the first
                // parameter stays selected.
                if (regra?.Parametro != null)
                    for (int i2 = 0; i2 < parametros.Length; i2++)
                        if (parametros[i2] == regra.Parametro) { cP.SelectedIndex = i2; break; }
                Grid.SetColumn(cP, 0);
                grid.Children.Add(cP);

                var cO = new ComboBox { FontSize = 12, Height = 34 };
                if (styleCB != null) { cO.Style = styleCB; cO.Height = 34; }
                Grid.SetColumn(cO, 2);
                grid.Children.Add(cO);

                // The text value is prefilled with the saved value, so a typed measurement
                // survives reopening.
                var tV = new TextBox { FontSize = 12, Height = 34, Padding = new Thickness(12, 0, 12, 0), Text = regra?.Valor ?? "", VerticalContentAlignment = VerticalAlignment.Center, BorderBrush = brBorder, BorderThickness = new Thickness(1) };
                if (styleTB != null) { tV.Style = styleTB; tV.Height = 34; }
                Grid.SetColumn(tV, 4);
                grid.Children.Add(tV);

                // The value list shares column 4 with the text box. atuValores makes only one of
                // them visible, and both atualizar and Salvar read whichever is visible.
                var cV = new ComboBox { FontSize = 12, Height = 34, Visibility = System.Windows.Visibility.Collapsed };
                if (styleCB != null) { cV.Style = styleCB; cV.Height = 34; }
                Grid.SetColumn(cV, 4);
                grid.Children.Add(cV);

                var cU = new ComboBox { FontSize = 12, Height = 34, Visibility = System.Windows.Visibility.Collapsed };
                if (styleCB != null) { cU.Style = styleCB; cU.Height = 34; }
                foreach (var u in new[] { "mm", "cm", "m" }) cU.Items.Add(u);
                cU.SelectedIndex = 0;
                // A saved unit is restored when it is one of mm, cm or m. Otherwise the default
                // stays mm.
                if (!string.IsNullOrEmpty(regra?.Unidade))
                    for (int i2 = 0; i2 < cU.Items.Count; i2++)
                        if (cU.Items[i2].ToString() == regra.Unidade) { cU.SelectedIndex = i2; break; }
                Grid.SetColumn(cU, 6);
                grid.Children.Add(cU);

                var btnDel = new Button
                {
                    Width = 32, Height = 32, Padding = new Thickness(0), BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent, Cursor = Cursors.Hand
                };

                var btnDelBg = new Border { CornerRadius = new CornerRadius(6), Background = Brushes.Transparent };
                // This is an icon glyph from the Segoe MDL2 Assets font, drawn in red. Only the
                // background changes on hover.
                btnDelBg.Child = new TextBlock
                {
                    Text = "\uE74D", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                    FontSize = 14, Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xef, 0x44, 0x44)),
                    VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center
                };
                btnDel.Content = btnDelBg;
                btnDel.MouseEnter += (s, e) => btnDelBg.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xfe, 0xe2, 0xe2));
                btnDel.MouseLeave += (s, e) => btnDelBg.Background = Brushes.Transparent;

                Grid.SetColumn(btnDel, 8);
                grid.Children.Add(btnDel);

                var cardBorder = new Border
                {
                    Background = brCard,
                    BorderBrush = brBorder,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(14, 10, 14, 10),
                    Margin = new Thickness(0, 0, 0, 0),
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        BlurRadius = 8, ShadowDepth = 1, Opacity = 0.06, Color = System.Windows.Media.Colors.Black
                    },
                    Child = grid
                };
                Grid.SetColumn(cardBorder, 1);
                itemWrap.Children.Add(cardBorder);

                // The row is added to the panel before its value and operator lists are filled, so
                // it is already visible while the functions below run.
                stackRegras.Children.Add(itemWrap);

                // atuValores refills the value list for the current parameter and decides which
                // value and unit controls are shown and enabled. It reads the current operator, so
                // it must run again whenever the operator or the parameter changes.
                void atuValores()
                {
                    cV.Items.Clear();
                    var escolhida = Coletor.ParametrosEscolhidos(cP.SelectedItem?.ToString() ?? "");
                    foreach (var v in Coletor.OpcoesDoParametro(cP.SelectedItem?.ToString() ?? "", escolhida))
                        cV.Items.Add(v);
                    if (cV.Items.Count > 0) cV.SelectedIndex = 0;
                    // A list whose first item is the placeholder "(digite a medida)" counts as
                    // having no real choices, so the text box stays in use.
                    bool temValores = cV.Items.Count > 0 && cV.Items[0]?.ToString() != "(digite a medida)";
                    bool escolhePeloCampo = OperadoresCondicao.SimboloParaOp.TryGetValue(
                        cO.SelectedItem?.ToString() ?? "", out var oper)
                        && Coletor.EscolheMedidaPeloCampo(oper);
                    // The list is offered only when it has real choices and the operator does not
                    // pick the measurement from the field.
                    bool cvDisponivel = temValores && !escolhePeloCampo;
                    bool babyVisivel  = cO.SelectedIndex == 0;
                    // The text box is read-only when the list replaces it, or when the first
                    // operator is selected.
                    tV.IsReadOnly = cvDisponivel || babyVisivel;
                    // The text box is shaded when the list is available, or when the first
                    // operator is selected together with a field-chosen measurement. Otherwise it
                    // is white.
                    tV.Background = cvDisponivel             ? brFundo
                                  : babyVisivel && !escolhePeloCampo ? Brushes.White
                                  : babyVisivel              ? brFundo
                                  : Brushes.White;
                    // The unit box is hidden when a list value is used or the measurement comes
                    // from the field. When shown, it is enabled only for the first operator.
                    cU.Visibility = cvDisponivel || escolhePeloCampo ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                    cU.IsEnabled  = !cvDisponivel && babyVisivel;
                    cU.Background = cU.IsEnabled ? Brushes.White : brFundo;
                    cU.Foreground = cU.IsEnabled ? brTexto       : brDim;
                    cV.IsEnabled     = cvDisponivel;
                    cV.IsHitTestVisible = cvDisponivel;
                    cV.Background    = cvDisponivel ? Brushes.White : brFundo;
                    cV.Foreground    = cvDisponivel ? brTexto : brDim;
                    cV.Visibility    = cvDisponivel ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                }
                // atuOps rebuilds the operator list from every key of SimboloParaOp and keeps the
                // previous position, clamped to the new count. On the first call the index is -1,
                // so no operator is selected unless a saved one is restored next.
                void atuOps()
                {
                    int idxAtual = cO.SelectedIndex;
                    var escolhida = Coletor.ParametrosEscolhidos(cP.SelectedItem?.ToString() ?? "");
                    cO.Items.Clear();
                    foreach (string op in OperadoresCondicao.SimboloParaOp.Keys)
                        cO.Items.Add(op);
                    cO.SelectedIndex = Math.Min(idxAtual, cO.Items.Count - 1);
                }
                // The order matters. Operators are listed first, then the saved operator is
                // restored, and only then does atuValores run, because its visibility choices
                // depend on the selected operator.
                atuOps();
                if (regra?.Operador != null)
                {
                    // The saved operator is matched by its value, not by the displayed symbol.
                    for (int oi = 0; oi < cO.Items.Count; oi++)
                        if (OperadoresCondicao.Valor(cO.Items[oi]) == regra.Operador)
                        { cO.SelectedIndex = oi; break; }
                }
                atuValores();
                // Ao abrir uma condição já salva (editar), mostra o valor salvo para não
                // parecer regra nova e assusta não. Mantém a escolha do usuário em regras novas.
                if (regra?.Valor != null && cV.Visibility == System.Windows.Visibility.Visible)
                    for (int vi = 0; vi < cV.Items.Count; vi++)
                        if (cV.Items[vi].ToString() == regra.Valor) { cV.SelectedIndex = vi; break; }

                // Handlers are attached after the initial restoring, so the selections set above
                // do not trigger them. A parameter change refreshes values before the operator
                // list, then redraws.
                cP.SelectionChanged += (s, e) => { atuValores(); atuOps(); atualizar(); };
                cO.SelectionChanged += (s, e) => { atuValores(); atualizar(); };
                tV.TextChanged += (s, e) => atualizar();
                cV.SelectionChanged += (s, e) => atualizar();
                cU.SelectionChanged += (s, e) => atualizar();

                // The tuple keeps the row's controls and the shared connector array. The delete
                // handler uses this same tuple to find its entry in regraWidgets.
                var tuple = (cP, cO, tV, cV, cU, conector, connCell);
                regraWidgets.Add(tuple);

                btnDel.Click += (s, e) =>
                {
                    // Deleting removes the row's list entry and its visual row, then redraws the
                    // summary. The connector cells of the remaining rows are left as they are.
                    regraWidgets.Remove(tuple);
                    stackRegras.Children.Remove(itemWrap);
                    atualizar();
                };

                // The summary is redrawn so that a newly added or restored row appears
                // immediately.
                atualizar();
            }

            var btnAdd = (Border)win.FindName("btnAdd");

            // Botões do footer interno: Cancelar e Salvar
            btnCancelInner = (Border)win.FindName("btnCancelInner");
            btnSaveInner = (Border)win.FindName("btnSaveInner");
            // Each click adds a blank rule row at the end.
            btnAdd.MouseLeftButtonUp += delegate { addRegra(null); };
            btnAdd.MouseEnter += delegate { btnAdd.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xf0,0xf4,0xff)); };
            btnAdd.MouseLeave += delegate { btnAdd.Background = System.Windows.Media.Brushes.Transparent; };

            // botões do painel interno
            btnCancelInner.MouseEnter += (s, e) => btnCancelInner.Background = System.Windows.Media.Brushes.Transparent;
            btnCancelInner.MouseLeave += (s, e) => btnCancelInner.Background = System.Windows.Media.Brushes.Transparent;
            // Cancel closes with DialogResult false and leaves cond untouched.
            btnCancelInner.MouseLeftButtonUp += delegate { win.DialogResult = false; win.Close(); };

            btnSaveInner.MouseEnter += (s, e) => btnSaveInner.Background = brBlueHover;
            btnSaveInner.MouseLeave += (s, e) => btnSaveInner.Background = brBlue;
            btnSaveInner.MouseLeftButtonUp += delegate
            {
                // cond is filled before the checks below. A save stopped by a check therefore
                // still leaves the typed values in cond, while the window stays open.
                cond.Nome = txtNome.Text.Trim();
                cond.TagFamiliaNome = cmbTag.SelectedItem?.ToString() ?? "";
                // The "-- Qualquer --" entry is stored as an empty type name, and no selection is
                // stored as an empty string too.
                cond.TagTipoNome = cmbTagTipo.SelectedItem?.ToString() == "-- Qualquer --" ? "" : cmbTagTipo.SelectedItem?.ToString() ?? "";
                // The condition-level operator is always "E". How rules combine is carried by each
                // rule's own Conector.
                cond.OperadorLogico = "E";
                // Rules are saved in display order. Operators that take no value store an empty
                // Valor. Otherwise the value comes from the visible list or the text box, and
                // Unidade is empty whenever the unit box is hidden.
                cond.Regras = regraWidgets.Select(w => new RegraPeca
                {
                    Parametro = w.cP.SelectedItem?.ToString() ?? "",
                    Operador = OperadoresCondicao.Valor(w.cO.SelectedItem),
                    Valor = OperadoresCondicao.SemValor(OperadoresCondicao.Valor(w.cO.SelectedItem))
                        ? ""
                        : w.cV.Visibility == System.Windows.Visibility.Visible
                            ? w.cV.SelectedItem?.ToString() ?? ""
                            : w.tV.Text,
                    Unidade = w.cU.Visibility == System.Windows.Visibility.Visible ? w.cU.SelectedItem?.ToString() ?? "" : "",
                    Conector = w.conector[0] // string[] so para referencia mutavel no closure
                }).ToList();
                // The checks run in order: the name first, then the tag. Each shows an alert and
                // returns without closing the window.
                if (string.IsNullOrWhiteSpace(cond.Nome))
                {
                    FrontEnd.Shared.DialogoAviso.Alerta(win, "Digite um nome para a condição antes de salvar.", "Condição sem nome");
                    return;
                }
                if (string.IsNullOrEmpty(cond.TagFamiliaNome))
                {
                    FrontEnd.Shared.DialogoAviso.Alerta(win, "Escolha a tag que será aplicada antes de salvar.", "Nenhuma tag escolhida");
                    return;
                }
                // The dialog closes with DialogResult true only when both checks pass.
                win.DialogResult = true;
                win.Close();
            };

            // When lista already holds a condition with the same IdLocal, its name and tag prefill
            // the form. Otherwise the name starts empty.
            if (lista.FirstOrDefault(c => c.IdLocal == cond.IdLocal) is CondicaoPeca exist)
            {
                txtNome.Text = exist.Nome;
                cmbTag.SelectedItem = exist.TagFamiliaNome;
            }
            // Saved rules are rebuilt in order through addRegra. Each one restores its own
            // selections, and the first one gets no connector badge.
            if (cond.Regras.Count > 0)
            {
                foreach (var r in cond.Regras) addRegra(r);
            }

            // ShowDialog blocks until Salvar or Cancelar closes the window.
            win.ShowDialog();
            atualizar();
        }
    }
}
