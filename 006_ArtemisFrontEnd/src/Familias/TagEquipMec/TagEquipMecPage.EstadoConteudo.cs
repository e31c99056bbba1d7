/*
 * Holds the widgets, brushes, delegates and document reference of the mechanical-equipment TAG
 * condition editor window as public fields, and supplies the helpers and event handlers that act
 * on them. The fields have no setup here, so they must be assigned before any handler runs, since
 * every method reads them directly. The tag combo's selection change refills the type combo from
 * the Revit document, while the hover handlers only swap border backgrounds. AtualizarResumo turns
 * the current rule rows into a coloured one-line text of the condition, and MkCapBtn builds the
 * custom caption buttons for the borderless window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Familias.TagPeca;

namespace Artemis.FrontEnd.Familias.TagEquipMec
{
    /// <summary>
    /// Aba TAG Equipamentos Mec.
    /// </summary>
    public partial class TagEquipMecPage : ITagPage
    {
        /// <summary>
        /// The fixed discipline names offered by the page, kept as plain strings, with accents left
        /// out as written.
        /// </summary>
        static readonly string[] DISCIPLINAS = { "Ar Condicionado", "Ventilacao Mecanica", "Exaustao" };
        static readonly string[] SENTIDOS = { "Sobe", "Passa", "Desce" };

        sealed partial class EstadoConteudo
        {
            public TagEquipMecPage page;
            public SolidColorBrush brDim;
            public Window win;
            public ComboBox cmbTagTipo;
            public ComboBox cmbTag;
            public Action<string> popularTipos;
            public Border btnAddInner;
            public SolidColorBrush brInput;
            public Border btnCancelInner;
            public SolidColorBrush brCancelHover;
            public Border btnSaveInner;
            public SolidColorBrush brBlueHover;
            public SolidColorBrush brBlue;
            public TextBlock lblLogica;
            /// <summary>
            /// Each rule row's controls are kept together so AtualizarResumo can read the
            /// parameter, operator, value (from the text box or the combo) and connector of every
            /// row in order.
            /// </summary>
            public List<(ComboBox param, ComboBox op, TextBox valor, ComboBox valorCombo, ComboBox conector, string[] conectores, System.Windows.Controls.Grid row)> regraWidgets;
            public SolidColorBrush brGreen;
            public SolidColorBrush brTexto;
            public SolidColorBrush brDica;
            public SolidColorBrush brConnLine;
            public SolidColorBrush brAccent;
            public Action atualizar;
            public Style styleCB;
            public string[] parametros;
            public SolidColorBrush brBorder;
            public Style styleTB;
            public SolidColorBrush brCard;
            public StackPanel stackRegras;
            public Dictionary<string, StorageType> paramMap;
            public Action<RegraPeca> adicionarRegra;
            public CondicaoPeca cond;
            public TextBox txtNome;

            /// <summary>
            /// Checks the family's first symbol against one fixed category id value. Any failure,
            /// such as a missing element or a lookup error, is treated as "not a match" rather than
            /// thrown.
            /// </summary>
            internal bool EhFamiliaTagEquipMec(FamiliaInfo f)
            {
                try
                {
                    var simbolo = page._doc.GetElement(f.PrimeiroSimboloId) as FamilySymbol;
                    if (simbolo == null) return false;
                    ElementId catId = simbolo.Category?.Id;
                    // A symbol with no category yields null, which GetValueOrDefault turns into 0,
                    // so it can never equal the expected negative id.
                    long? valorCat = catId == null ? (long?)null : ElementIdCompat.ValorId(catId);
                    return valorCat.GetValueOrDefault() == -2005009L;
                }
                catch { return false; }
            }

            /// <summary>
            /// Builds a caption-bar button whose template is a single rounded Border named "Bd".
            /// The hover trigger targets that name to paint hoverBg, while the glyph colour is
            /// swapped by mouse events because it lives in Content, outside the template.
            /// </summary>
            internal Button MkCapBtn(string glyph, SolidColorBrush hoverBg, SolidColorBrush hoverFg, CornerRadius cr)
            {
                var sw = new Button
                {
                    Width = 44, Height = 36, Padding = new Thickness(0),
                    BorderThickness = new Thickness(0), Background = Brushes.Transparent, Cursor = Cursors.Hand,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    VerticalContentAlignment = VerticalAlignment.Stretch
                };
                // Without this, a button placed inside the WindowChrome caption area would not get
                // clicks, because the chrome would take them for dragging the window.
                System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(sw, true);
                var tpl = new ControlTemplate(typeof(Button));
                var bdF = new FrameworkElementFactory(typeof(Border), "Bd");
                bdF.SetValue(Border.CornerRadiusProperty, cr);
                bdF.SetValue(Border.BackgroundProperty, Brushes.Transparent);
                var cpF = new FrameworkElementFactory(typeof(ContentPresenter));
                cpF.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                cpF.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                bdF.AppendChild(cpF);
                tpl.VisualTree = bdF;
                var trigOver = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
                trigOver.Setters.Add(new Setter(Border.BackgroundProperty, hoverBg, "Bd"));
                tpl.Triggers.Add(trigOver);
                sw.Template = tpl;
                var lbl = new TextBlock
                {
                    Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 10,
                    Foreground = brDim, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center
                };
                sw.Content = lbl;
                sw.MouseEnter += (s, e) => lbl.Foreground = hoverFg;
                sw.MouseLeave += (s, e) => lbl.Foreground = brDim;
                return sw;
            }

            internal void Minimizar(object s, RoutedEventArgs e)
            {
                win.WindowState = WindowState.Minimized;
            }

            internal void Fechar(object s, RoutedEventArgs e)
            {
                // Setting DialogResult before closing makes a ShowDialog caller receive false; WPF
                // only allows this on a window opened with ShowDialog.
                win.DialogResult = false;
                win.Close();
            }

            internal string ImportarFamilia()
            {
                return page._ImportarFamiliaDaCondicao(win);
            }

            /// <summary>
            /// Rebuilds the type list for the selected tag family. Index 0 is always the "--
            /// Qualquer --" placeholder, and the symbols of the first family whose name matches
            /// exactly follow in GetFamilySymbolIds order. Lookup errors are swallowed, which
            /// leaves only the placeholder.
            /// </summary>
            internal void PreencherTipos(string tipoInicial)
            {
                cmbTagTipo.Items.Clear();
                cmbTagTipo.Items.Add("-- Qualquer --");
                string famNome = cmbTag.SelectedItem?.ToString() ?? "";
                if (!string.IsNullOrEmpty(famNome))
                {
                    try
                    {
                        var fam = new FilteredElementCollector(page._doc).OfClass(typeof(Family)).Cast<Family>()
                            .FirstOrDefault(f => f.Name == famNome);
                        if (fam != null)
                            foreach (ElementId sid in fam.GetFamilySymbolIds())
                            {
                                var sym = page._doc.GetElement(sid) as FamilySymbol;
                                if (sym != null) cmbTagTipo.Items.Add(sym.Name);
                            }
                    }
                    catch { }
                }
                // Selects the item equal to tipoInicial (ordinal, case-sensitive) or falls back to
                // the placeholder. For example, with items ["-- Qualquer --", "T1", "T2"] and
                // tipoInicial "T2", i becomes 2, while "t2" or "" gives 0.
                int i = -1;
                if (!string.IsNullOrEmpty(tipoInicial))
                    for (int k = 0; k < cmbTagTipo.Items.Count; k++)
                        if (string.Equals(cmbTagTipo.Items[k]?.ToString(), tipoInicial, StringComparison.Ordinal)) { i = k; break; }
                cmbTagTipo.SelectedIndex = i >= 0 ? i : 0;
            }

            internal void CmbTag_SelectionChanged(object s, SelectionChangedEventArgs e)
            {
                // Passes an empty initial type, so changing the family never tries to keep the
                // previous type selection.
                popularTipos("");
            }

            internal void BtnAdd_MouseEnter(object s, MouseEventArgs e)
            {
                btnAddInner.Background = brInput;
            }

            internal void BtnAdd_MouseLeave(object s, MouseEventArgs e)
            {
                btnAddInner.Background = Brushes.Transparent;
            }

            internal void BtnCancel_MouseEnter(object s, MouseEventArgs e)
            {
                btnCancelInner.Background = brCancelHover;
            }

            internal void BtnCancel_MouseLeave(object s, MouseEventArgs e)
            {
                btnCancelInner.Background = Brushes.Transparent;
            }

            internal void BtnSave_MouseEnter(object s, MouseEventArgs e)
            {
                btnSaveInner.Background = brBlueHover;
            }

            internal void BtnSave_MouseLeave(object s, MouseEventArgs e)
            {
                // On leave, the save button goes back to its solid blue fill rather than to
                // transparent like the other two buttons.
                btnSaveInner.Background = brBlue;
            }

            /// <summary>
            /// Clears and regenerates the summary from every row on each call, so it must be called
            /// again after any row edit, addition or removal. With two rows it reads like: Param1
            /// op1 "v1" OU Param2 op2 "v2".
            /// </summary>
            internal void AtualizarResumo()
            {
                lblLogica.Inlines.Clear();
                bool primeira = true;
                foreach (var r in regraWidgets)
                {
                    if (!primeira)
                    {
                        // The joining word comes from the current row's conectores[0] and is
                        // written before every row except the first. It is green when it is "OU"
                        // and blue otherwise.
                        string con = r.conectores[0];
                        bool ehOu = con == "OU";
                        lblLogica.Inlines.Add(new Run(" " + con + " ") { FontWeight = FontWeights.Bold, Foreground = ehOu ? brGreen : brBlue });
                    }
                    string param = r.param.SelectedItem?.ToString() ?? "";
                    string op = r.op.SelectedItem?.ToString() ?? "";
                    // When the value combo is not visible, the free-text box supplies the value.
                    // When it is visible, its selected item is used, or "" if nothing is selected.
                    string valor = r.valorCombo.Visibility != Visibility.Visible
                        ? r.valor.Text
                        : (r.valorCombo.SelectedItem?.ToString() ?? "");
                    // A visible per-row connector is appended inside the quoted value, so a value
                    // "A" with connector "B" is shown as "A B".
                    string extra = r.conector.Visibility == Visibility.Visible ? " " + r.conector.SelectedItem?.ToString() : "";
                    lblLogica.Inlines.Add(new Run(param + " ") { Foreground = brTexto });
                    lblLogica.Inlines.Add(new Run(op + " ") { FontWeight = FontWeights.SemiBold, Foreground = brBlue });
                    // The quoted value is left out for operators that OperadoresCondicao.SemValor
                    // reports as taking no value, so only the parameter and operator appear for
                    // them.
                    if (!OperadoresCondicao.SemValor(OperadoresCondicao.Valor(r.op.SelectedItem)))
                        lblLogica.Inlines.Add(new Run("\"" + valor + extra + "\"") { FontWeight = FontWeights.Bold, Foreground = brBlue });
                    primeira = false;
                }
                // An empty row list produces only the "(sem regras)" hint in place of a blank
                // label.
                if (!regraWidgets.Any())
                    lblLogica.Inlines.Add(new Run("(sem regras)") { Foreground = brDica });
            }
        }
    }
}
