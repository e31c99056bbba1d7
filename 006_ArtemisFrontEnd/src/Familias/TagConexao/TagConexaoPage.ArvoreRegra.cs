/*
 * Builds the editable row for one condition node of a rule tree, plus the helpers that row and the
 * rest of the page rely on. Each control writes its change straight into the node `No`, so the
 * tree stays current without a save step. Field and operator choices feed one shared `ajustar`
 * action, which sets which value boxes show and rebuilds the operator list for the chosen field.
 * The field column width is measured from the label texts and cached. Further helpers deep-copy a
 * node and count how many project system keys a rule matches, or how many match no rule.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Artemis.FrontEnd.Preferencias;
using Artemis.FrontEnd.Shared;
using ListaMateriaisCore.CondicoesAvancadas;

namespace Artemis.FrontEnd.Familias.TagConexao
{
    public partial class TagConexaoPage : ITagPage, IPaginaReaproveitavel, IParteRestauravel
    {
        /// <summary>
        /// The row has columns for field, an auto spacer, operator (144 wide), value (star), three
        /// auto columns and the remove button in column 6. Row 1 of column 0 holds the free
        /// parameter-name box under the field combo.
        /// </summary>
        private System.Windows.UIElement _DesenharRegra(No no, No pai, Action redesenhar)
        {
            var lin = new LinhaRegra { Margin = new Thickness(16, 3, 0, 3) };
            var campos = _CamposDisponiveis();
            double larguraCampo = _LarguraColunaCampo(campos);
            lin.LarguraNatural = larguraCampo;
            // In the widths, positive numbers are fixed pixels and -2 is star; -1 and -3 to -5 all
            // fall through to Auto and serve only as distinct markers.
            double?[] cols = { larguraCampo, -1, 144, -2, -3, -4, -5 };
            foreach (var c in cols) lin.ColumnDefinitions.Add(new ColumnDefinition { Width = c > 0 ? new GridLength(c.Value) : c == -2 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            lin.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            lin.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var cmbCampo = new ComboBox { FontSize = FONTE_COMBO_TAM, MaxDropDownHeight = 380 };
            cmbCampo.Resources[new DataTemplateKey(typeof(string))] = _ModeloReticencias();
            foreach (var c in campos) cmbCampo.Items.Add(c.Rotulo);
            int ic = 0;
            // A node with no field yet is shown as `NomeSistema`.
            var campoAtual = no.Campo ?? CampoRegra.NomeSistema;
            for (int i = 0; i < campos.Count; i++)
                if (campos[i].Campo == campoAtual)
                {
                    // For custom parameters, an entry named like the node's parameter
                    // (case-insensitive) wins at once. Otherwise the generic entry (`Parametro ==
                    // null`) is kept as fallback. If nothing matches, index 0 stays selected.
                    if (campoAtual == CampoRegra.ParametroCustom)
                    {
                        if (string.Equals(campos[i].Parametro, no.NomeParametroCustom, StringComparison.CurrentCultureIgnoreCase)) { ic = i; break; }
                        if (campos[i].Parametro == null) ic = i;
                    }
                    else { ic = i; break; }
                }
            cmbCampo.SelectedIndex = ic;
            Grid.SetColumn(cmbCampo, 0); lin.Children.Add(cmbCampo);
            var txtParam = new TextBox { FontSize = FONTE_COMBO_TAM, Margin = new Thickness(0, 4, 0, 0), Text = no.NomeParametroCustom ?? "", ToolTip = "Nome exato do parâmetro no Revit.",
                Visibility = (no.Campo ?? CampoRegra.NomeSistema) == CampoRegra.ParametroCustom ? Visibility.Visible : Visibility.Collapsed };
            var guiaParam = new TextBlock { Text = "Nome do parâmetro", FontSize = FONTE_COMBO_TAM, FontFamily = FONTE_COMBO, Foreground = BR_SUAVE,
                IsHitTestVisible = false, Margin = new Thickness(10, 4, 0, 0), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left, TextTrimming = TextTrimming.CharacterEllipsis };
            // The placeholder text shows only while the parameter box is visible and empty.
            Action guia = () => guiaParam.Visibility = txtParam.Visibility == Visibility.Visible && string.IsNullOrEmpty(txtParam.Text) ? Visibility.Visible : Visibility.Collapsed;
            txtParam.TextChanged += (s, e) => { no.NomeParametroCustom = txtParam.Text; guia(); };
            Grid.SetRow(txtParam, 1); Grid.SetColumn(txtParam, 0); lin.Children.Add(txtParam);
            Grid.SetRow(guiaParam, 1); Grid.SetColumn(guiaParam, 0); lin.Children.Add(guiaParam); guia();
            var cmbOp = new ComboBox { FontSize = FONTE_COMBO_TAM, Margin = new Thickness(6, 0, 0, 0) };
            var opsTexto = new OperadorRegra[] { OperadorRegra.Contem, OperadorRegra.NaoContem, OperadorRegra.Igual, OperadorRegra.Diferente, OperadorRegra.ComecaCom, OperadorRegra.TerminaCom };
            var opsNum = new OperadorRegra[] { OperadorRegra.IgualNum, OperadorRegra.Maior, OperadorRegra.Menor, OperadorRegra.Entre };
            Func<CampoOpcao, bool> campoNum = c => c.Campo == CampoRegra.Diametro || c.Campo == CampoRegra.Angulo || c.Campo == CampoRegra.Comprimento;
            var opsExiste = new OperadorRegra[] { OperadorRegra.Existe, OperadorRegra.NaoExiste };
            // Parâmetro EXISTENTE também aceita existência; no pseudo "Tipo (família)" o pai NÃO garante — esconde.
            Func<CampoOpcao, bool> campoParametro = c => c.Campo == CampoRegra.ParametroCustom && !RegrasEnumeracao.EhPseudoFamiliaNoLocal(c.Parametro);
            // Every field gets the text operators. Diameter, angle and length also get the numeric
            // ones, and real custom parameters also get Existe/NaoExiste.
            Func<CampoOpcao, OperadorRegra[]> opsDoCampo = c => campoNum(c) ? opsTexto.Concat(opsNum).ToArray() : campoParametro(c) ? opsTexto.Concat(opsExiste).ToArray() : opsTexto;
            var ops = opsDoCampo(campos[ic]);
            // The operator list is rebuilt only when the field's list differs. `atual` is read
            // before `ops` is swapped and the items are cleared, so the node's chosen operator is
            // kept if the new list has it; otherwise the first entry is selected.
            Action montarOps = () => {
                var opc = campos[cmbCampo.SelectedIndex < 0 ? 0 : cmbCampo.SelectedIndex]; var novo = opsDoCampo(opc);
                if (novo.SequenceEqual(ops)) return;
                var atual = no.Operador ?? OperadorRegra.Contem; ops = novo; cmbOp.Items.Clear();
                foreach (var o in ops) cmbOp.Items.Add(RegrasEnumeracao.RotuloOperador(o));
                int k = Array.IndexOf(ops, atual); cmbOp.SelectedIndex = k < 0 ? 0 : k;
            };
            foreach (var o in ops) cmbOp.Items.Add(RegrasEnumeracao.RotuloOperador(o));
            // An operator not offered for this field, or none at all, falls back to the first
            // entry.
            int i2 = Array.IndexOf(ops, no.Operador ?? OperadorRegra.Contem);
            cmbOp.SelectedIndex = i2 < 0 ? 0 : i2;
            Grid.SetColumn(cmbOp, 2); lin.Children.Add(cmbOp);
            var txtValor = new TextBox { MinWidth = 90, FontSize = FONTE_COMBO_TAM, Margin = new Thickness(6, 0, 0, 0), Text = no.ValorTexto ?? "" };
            txtValor.TextChanged += (s, e) => no.ValorTexto = txtValor.Text;
            Grid.SetColumn(txtValor, 3); lin.Children.Add(txtValor);
            var gNum = new Grid();
            gNum.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gNum.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
            // Numbers are written with the invariant culture so `_ParseNum` reads them back
            // unchanged.
            var txtN1 = new TextBox { MinWidth = 66, FontSize = FONTE_COMBO_TAM, Margin = new Thickness(6, 0, 0, 0), Text = no.ValorNum1.HasValue ? no.ValorNum1.Value.ToString(CultureInfo.InvariantCulture) : "" };
            var txtN2 = new TextBox { MinWidth = 66, FontSize = FONTE_COMBO_TAM, Margin = new Thickness(6, 0, 0, 0), Text = no.ValorNum2.HasValue ? no.ValorNum2.Value.ToString(CultureInfo.InvariantCulture) : "" };
            txtN1.TextChanged += (s, e) => no.ValorNum1 = _ParseNum(txtN1.Text);
            txtN2.TextChanged += (s, e) => no.ValorNum2 = _ParseNum(txtN2.Text);
            Grid.SetColumn(txtN1, 0); Grid.SetColumn(txtN2, 1); gNum.Children.Add(txtN1); gNum.Children.Add(txtN2);
            Grid.SetColumn(gNum, 3); lin.Children.Add(gNum);
            // Declared before `ajustar` because `ajustar` calls it; it is assigned before the
            // first `ajustar()` runs.
            Action dicaCampo = null;
            // Runs on every field or operator change and on first draw. It stores the operator,
            // shows the text box, one number box or two for Entre, or nothing for operators
            // without a value. It then rebuilds operators for the field and stores the field and
            // parameter name.
            Action ajustar = () =>
            {
                var op = ops[cmbOp.SelectedIndex < 0 ? 0 : cmbOp.SelectedIndex];
                no.Operador = op;
                bool num = RegrasEnumeracao.EhOperadorNumerico(op);
                bool semValor = RegrasEnumeracao.EhOperadorSemValor(op);
                txtValor.Visibility = (num || semValor) ? Visibility.Collapsed : Visibility.Visible;
                txtN1.Visibility = num ? Visibility.Visible : Visibility.Collapsed;
                txtN2.Visibility = op == OperadorRegra.Entre ? Visibility.Visible : Visibility.Collapsed;
                gNum.Visibility = num ? Visibility.Visible : Visibility.Collapsed;
                // The second number column has zero width unless the operator is Entre, so a
                // single number box takes the full value column.
                gNum.ColumnDefinitions[1].Width = op == OperadorRegra.Entre ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
                montarOps();
                var c = campos[cmbCampo.SelectedIndex < 0 ? 0 : cmbCampo.SelectedIndex];
                no.Campo = c.Campo;
                // A named parameter entry writes its name into the node. The generic entry takes
                // whatever the user typed in txtParam.
                if (c.Campo == CampoRegra.ParametroCustom && c.Parametro != null) no.NomeParametroCustom = c.Parametro;
                else if (c.Campo == CampoRegra.ParametroCustom && txtParam.Text != (no.NomeParametroCustom ?? "")) no.NomeParametroCustom = txtParam.Text;
                // The free-text box is only for the generic custom-parameter entry; named entries
                // already carry their name.
                txtParam.Visibility = (c.Campo == CampoRegra.ParametroCustom && c.Parametro == null) ? Visibility.Visible : Visibility.Collapsed;
                guia();
                dicaCampo();
            };
            dicaCampo = () =>
            {
                var c = campos[cmbCampo.SelectedIndex < 0 ? 0 : cmbCampo.SelectedIndex];
                // The tooltip is the field's hint if it has one. Otherwise it is the full label
                // when the label plus combo chrome is wider than column 0, i.e. when the closed
                // combo shows it cut with an ellipsis.
                cmbCampo.ToolTip = c.Dica ?? (_LarguraTexto(c.Rotulo) + CROMO_COMBO > lin.ColumnDefinitions[0].Width.Value ? c.Rotulo : null);
            };
            // Re-evaluated when the row's column width changes, since truncation depends on it.
            lin.AoMudarColuna = () => dicaCampo();
            cmbOp.SelectionChanged += (s, e) => ajustar();
            cmbCampo.SelectionChanged += (s, e) => ajustar();
            ajustar();
            // Only child nodes get a remove button; the root has no parent to remove it from.
            // Removing edits the parent's `Filhos` and then redraws the whole tree.
            if (pai != null)
            {
                var remover = _BotaoRemover(() => { pai.Filhos.Remove(no); redesenhar(); });
                Grid.SetColumn(remover, 6);
                lin.Children.Add(remover);
            }
            return lin;
        }

        /// <summary>Largura de texto pelo MESMO FormattedText da lista (FONTE_COMBO + 12) — o cromo contém a ▾.</summary>
        internal static double _LarguraTexto(string s)
        {
            // Any failure in measuring yields 0, which makes the label count as fitting.
            try { return new FormattedText(s ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(FONTE_COMBO, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), FONTE_COMBO_TAM, Brushes.Black, null, TextFormattingMode.Display, 1.0).WidthIncludingTrailingWhitespace; }
            catch { return 0; }
        }
        /// <summary>
        /// The result is cached per list instance and count; a null list gives the minimum width.
        /// </summary>
        private double _LarguraColunaCampo(List<CampoOpcao> campos)
        {
            if (campos == null) return LARGURA_CAMPO_MIN;
            if (campos == _larguraCampoDe && campos.Count == _larguraCampoN) return _larguraCampo;
            double max = 0;
            foreach (var c in campos) max = Math.Max(max, _LarguraTexto(c.Rotulo));
            // Widest label plus combo chrome, rounded up, never below the minimum. For example, a
            // widest label of 117.3 and chrome of 30 give 148.
            _larguraCampo = Math.Max(LARGURA_CAMPO_MIN, Math.Ceiling(max + CROMO_COMBO));
            _larguraCampoDe = campos; _larguraCampoN = campos.Count; return _larguraCampo;
        }

        /// <summary>Cola "…" no item FECHADO da lista (template do item), sem mascarar a fonte no ComboBox.</summary>
        private static DataTemplate _ModeloReticencias()
        {
            // One sealed template is built once and shared by every field combo.
            if (_modeloReticencias != null) return _modeloReticencias;
            var fab = new FrameworkElementFactory(typeof(TextBlock));
            // A path-less binding shows the item itself, here the label string, trimmed with an
            // ellipsis.
            fab.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding());
            fab.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            var t = new DataTemplate { VisualTree = fab }; t.Seal(); return _modeloReticencias = t;
        }

        /// <summary>
        /// Commas become dots before invariant parsing, so "2,5" gives 2.5 and "1,234" gives 1.234,
        /// not 1234. Empty or unparsable text gives null.
        /// </summary>
        private static double? _ParseNum(string t)
        { double v; return double.TryParse((t ?? "").Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out v) ? (double?)v : null; }

        private Border _BotaoMini2(string texto, Action acao)
        {
            var b = new Border { Cursor = Cursors.Hand, CornerRadius = new CornerRadius(6),
                                 Background = BR_CARD, BorderBrush = BR_BORDA, BorderThickness = new Thickness(1),
                                 Padding = new Thickness(12, 6, 13, 6), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            var cruz = new System.Windows.Shapes.Path { Data = Geometry.Parse("M 0,5 L 10,5 M 5,0 L 5,10"), Stroke = BR_ACC, StrokeThickness = 1.8,
                                  StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                                  VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            var txt = new TextBlock { Text = texto, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = BR_ACC, VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(cruz); sp.Children.Add(txt); b.Child = sp;
            b.MouseEnter += (s, e) => { b.Background = BR_GRUPO; b.BorderBrush = BR_ACC; };
            b.MouseLeave += (s, e) => { b.Background = BR_CARD; b.BorderBrush = BR_BORDA; };
            // Marking the click handled keeps it from bubbling to parent elements before the
            // action runs.
            b.MouseLeftButtonDown += (s, e) => { e.Handled = true; acao(); };
            return b;
        }

        private Border _BotaoRemover(Action acao)
        {
            var b = new Border { Cursor = Cursors.Hand, Background = Brushes.Transparent, Margin = new Thickness(6, 0, 0, 0), ToolTip = "Remover", VerticalAlignment = VerticalAlignment.Center,
                                 Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Padding = new Thickness(0) };
            var cruz = new System.Windows.Shapes.Path { Data = Geometry.Parse("M 0,0 L 8,8 M 8,0 L 0,8"), Stroke = BR_SUAVE, StrokeThickness = 1.7,
                                  StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                                  HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            b.Child = cruz;
            b.MouseEnter += (s, e) => { b.Background = _Br("#FDECEA"); cruz.Stroke = BR_VERM; };
            b.MouseLeave += (s, e) => { b.Background = Brushes.Transparent; cruz.Stroke = BR_SUAVE; };
            // Marking the click handled keeps it from bubbling to parent elements before the
            // action runs.
            b.MouseLeftButtonDown += (s, e) => { e.Handled = true; acao(); };
            return b;
        }

        /// <summary>
        /// Deep-copies a node by writing it to JSON and reading it back, so only
        /// data-contract-serialized members survive. Null input or any serializer error yields
        /// null.
        /// </summary>
        private static No _ClonarNo(No original)
        {
            if (original == null) return null;
            try
            {
                var ser = new DataContractJsonSerializer(typeof(No));
                using (var ms = new MemoryStream()) { ser.WriteObject(ms, original); ms.Position = 0; return (No)ser.ReadObject(ms); }
            }
            catch { return null; }
        }

        /// <summary>
        /// The project's system keys are the keys of `_cmbDisc`; without it the list is empty.
        /// </summary>
        private IEnumerable<string> _ChavesDoProjeto()
        { return _cmbDisc == null ? new List<string>() : _cmbDisc.Keys.ToList(); }

        /// <summary>
        /// Counts the project's system keys that satisfy the rule's root condition, each evaluated
        /// with a context holding only the system name, at depth 0. A result of -1 means no keys or
        /// an error, as distinct from a real zero.
        /// </summary>
        private int _ContarCasadas(RegraEnumeracao r)
        {
            try
            {
                var ks = _ChavesDoProjeto().ToList();
                if (ks.Count == 0) return -1;
                return ks.Count(k => RegrasEnumeracao.Avaliar(r.Raiz, new ContextoConexao { Sistema = k }, 0));
            }
            catch { return -1; }
        }

        /// <summary>
        /// Counts system keys for which no rule in `_regras` matches. As above, -1 means no keys or
        /// an error rather than zero.
        /// </summary>
        private int _ContarSemRegra()
        {
            try
            {
                var ks = _ChavesDoProjeto().ToList();
                if (ks.Count == 0) return -1;
                return ks.Count(k => RegrasEnumeracao.CasarPorSistema(_regras, k) == null);
            }
            catch { return -1; }
        }
    }
}
