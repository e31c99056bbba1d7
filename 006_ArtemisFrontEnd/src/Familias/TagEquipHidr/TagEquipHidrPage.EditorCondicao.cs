/*
 * Supports the dialog that edits one tag condition on the hydraulic equipment page, where the user
 * picks a tag family and type and builds a list of parameter rules. EditorCondicao keeps the
 * dialog's window, brushes, combo boxes and rule widgets as shared public fields, so its methods
 * act on state that must be assigned before they run. Choosing a family in cmbTag goes through the
 * popularTipos delegate to refill the type list from the Revit document. AtualizarResumo turns the
 * current rule widgets into a coloured, readable summary. The remaining members build caption
 * buttons for a custom window chrome and swap hover backgrounds on the add, cancel and save
 * buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Artemis.FrontEnd.Familias.TagPeca;

namespace Artemis.FrontEnd.Familias.TagEquipHidr
{
    /// <summary>
    /// Relator genérico para equipamentos/aparelhos hidráulicos: define a tag e
    /// preenche os parâmetros da instância por regras.
    /// </summary>
    public partial class TagEquipHidrPage : ITagPage
    {
        [System.Serializable]
        private sealed class mx
        {
            public static System.Func<Autodesk.Revit.DB.Plumbing.PipingSystemType, string> bvr;

            public static System.Func<string, string> bvs;

            public static System.Func<Autodesk.Revit.DB.Plumbing.PipeType, string> bvt;

            public static System.Func<string, string> bvu;

            public static System.Func<string, string> bvv;

            public static System.Func<Artemis.FrontEnd.Familias.TagPeca.RegraPeca, Artemis.FrontEnd.Familias.TagPeca.RegraPeca> bvw;

            public static System.Func<Artemis.FrontEnd.Shared.FamiliaInfo, bool> bvx;

            public static System.Func<Artemis.FrontEnd.Shared.FamiliaInfo, string> bvy;

            public static System.Func<string, string> bvz;

            public static System.Func<string, string> bwa;

            public static System.Func<System.ValueTuple<System.Windows.Controls.ComboBox, System.Windows.Controls.ComboBox, System.Windows.Controls.TextBox, System.Windows.Controls.ComboBox, System.Windows.Controls.ComboBox, string[], System.Windows.Controls.Grid>, Artemis.FrontEnd.Familias.TagPeca.RegraPeca> bwb;

            /// <summary>
            /// Single shared instance, created once when the type is initialised.
            /// </summary>
            public static readonly TagEquipHidrPage.mx bvq = new TagEquipHidrPage.mx();

            public mx()
            {
            }

            internal string bwg(string v)
            {
                return v;
            }
        }

        private sealed partial class EditorCondicao
        {
            /// <summary>
            /// Owning page; its _doc supplies the Revit document for every lookup in this class, so
            /// it must be set before EhCategoriaTag or PopularTipos runs.
            /// </summary>
            public TagEquipHidrPage pagina;

            public System.Windows.Media.SolidColorBrush brDim;

            public System.Windows.Window win;

            public System.Windows.Controls.ComboBox cmbTagTipo;

            /// <summary>
            /// Called with a family name to refill cmbTagTipo; CmbTag_SelectionChanged goes through
            /// this delegate rather than calling PopularTipos directly, so whatever is assigned
            /// here decides what a family change does.
            /// </summary>
            public System.Action<string> popularTipos;

            public System.Windows.Controls.ComboBox cmbTag;

            public System.Windows.Controls.Border btnAddInner;

            public System.Windows.Media.SolidColorBrush brInput;

            public System.Windows.Controls.Border btnCancelInner;

            public System.Windows.Media.SolidColorBrush brCancelHover;

            public System.Windows.Controls.Border btnSaveInner;

            public System.Windows.Media.SolidColorBrush brBlueHover;

            public System.Windows.Media.SolidColorBrush brBlue;

            public System.Windows.Controls.TextBlock lblLogica;

            /// <summary>
            /// One entry per rule row: parameter, operator, free-text value, list value, unit, a
            /// conjunction array and the row's grid. AtualizarResumo reads the conjunction at index
            /// 0 for every row but the first, so each of those arrays needs at least one element.
            /// </summary>
            public System.Collections.Generic.List<System.ValueTuple<System.Windows.Controls.ComboBox, System.Windows.Controls.ComboBox, System.Windows.Controls.TextBox, System.Windows.Controls.ComboBox, System.Windows.Controls.ComboBox, string[], System.Windows.Controls.Grid>> regraWidgets;

            public System.Windows.Media.SolidColorBrush brGreen;

            public System.Windows.Media.SolidColorBrush brTexto;

            public System.Windows.Media.SolidColorBrush brAccent;

            public System.Windows.Media.SolidColorBrush brDica;

            public System.Windows.Media.SolidColorBrush brConnLine;

            public System.Action atualizar;

            public System.Windows.Style styleCB;

            public string[] parametros;

            public System.Windows.Media.SolidColorBrush brBorder;

            public System.Windows.Style styleTB;

            public System.Windows.Media.SolidColorBrush brCard;

            public System.Windows.Controls.StackPanel stackRegras;

            public System.Collections.Generic.Dictionary<string, Autodesk.Revit.DB.StorageType> paramMap;

            public System.Action<Artemis.FrontEnd.Familias.TagPeca.RegraPeca> adicionarRegra;

            public Artemis.FrontEnd.Familias.TagPeca.CondicaoPeca cond;

            public System.Windows.Controls.TextBox txtNome;

            public System.Windows.Controls.TextChangedEventHandler textoAlteradoHandler;

            public System.Windows.Controls.SelectionChangedEventHandler selecaoAlteradaHandlerA;

            public System.Windows.Controls.SelectionChangedEventHandler selecaoAlteradaHandlerB;

            public EditorCondicao()
            {
            }

            /// <summary>
            /// Reports whether a family's first symbol belongs to one fixed category; any failure
            /// in the lookup counts as false instead of propagating.
            /// </summary>
            internal bool EhCategoriaTag(Artemis.FrontEnd.Shared.FamiliaInfo f)
            {
                try
                {
                    // A missing element or one that is not a FamilySymbol leaves fs null, which
                    // makes the result false.
                    FamilySymbol fs = this.pagina._doc.GetElement(f.PrimeiroSimboloId) as FamilySymbol;
                    // The category id is read as a long through ElementIdCompat.ValorId and
                    // compared with a single fixed value.
                    return fs != null && fs.Category?.Id != null && ElementIdCompat.ValorId(fs.Category.Id) == -2005009L;
                }
                catch { return false; }
            }

        /// <summary>
        /// Builds a 44 by 36 borderless caption button whose template is a rounded border around a
        /// centred content presenter, with the glyph drawn in brDim until hovered.
        /// </summary>
        internal System.Windows.Controls.Button CriarBotaoJanela(string glyph, System.Windows.Media.SolidColorBrush hoverBg, System.Windows.Media.SolidColorBrush hoverFg, System.Windows.CornerRadius cr)
            {
                var b = new Button
                {
                    Width = 44, Height = 36, Padding = new Thickness(0),
                    BorderThickness = new Thickness(0),
                    Background = System.Windows.Media.Brushes.Transparent,
                    Cursor = Cursors.Hand,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    VerticalContentAlignment = VerticalAlignment.Stretch
                };
                // Without this the window chrome treats clicks over the button as caption clicks,
                // and the button would not receive them.
                WindowChrome.SetIsHitTestVisibleInChrome(b, true);
                var tpl = new ControlTemplate(typeof(Button));
                // The name Bd must match the target name of the hover setter below, or the trigger
                // cannot find the border it recolours.
                var bd = new FrameworkElementFactory(typeof(Border), "Bd");
                bd.SetValue(Border.CornerRadiusProperty, cr);
                bd.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
                var cp = new FrameworkElementFactory(typeof(ContentPresenter));
                cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                bd.AppendChild(cp);
                tpl.VisualTree = bd;
                var tg = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
                tg.Setters.Add(new Setter(Border.BackgroundProperty, hoverBg, "Bd"));
                tpl.Triggers.Add(tg);
                b.Template = tpl;
                var tb = new TextBlock
                {
                    Text = glyph, FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                    FontSize = 10, Foreground = brDim, VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                b.Content = tb;
                // The glyph colour is swapped through mouse events because the template trigger
                // only changes the Bd background, not the text.
                b.MouseEnter += (s, e) => tb.Foreground = hoverFg;
                b.MouseLeave += (s, e) => tb.Foreground = brDim;
                return b;
            }

            internal void Minimizar_Click(object s, System.Windows.RoutedEventArgs e)
            {
                this.win.WindowState = WindowState.Minimized;
            }

        internal void Fechar_Click(object s, System.Windows.RoutedEventArgs e)
            {
                // Setting DialogResult to false lets the code that opened the dialog treat this
                // close as a cancel.
                this.win.DialogResult = false;
                this.win.Close();
            }

        /// <summary>
        /// Delegates to the page, passing this dialog's window along with the call.
        /// </summary>
        internal string ImportarFamilia()
            {
                return this.pagina._ImportarFamiliaDaCondicao(this.win);
            }

        /// <summary>
        /// Rebuilds the type list for a family. For a family with types A and B the items become
        /// the placeholder, A, B, with the placeholder selected; an empty or unknown name leaves
        /// only the placeholder.
        /// </summary>
        internal void PopularTipos(string nomeFam)
            {
                this.cmbTagTipo.Items.Clear();
                // The placeholder always sits at index 0, which is what the final selection picks.
                this.cmbTagTipo.Items.Add("-- Qualquer --");
                if (!string.IsNullOrEmpty(nomeFam))
                {
                    // Any exception is swallowed, leaving the placeholder and whatever types were
                    // added before the failure.
                    try
                    {
                        // Matches the family by exact name and takes the first match found.
                        var fam = new FilteredElementCollector(this.pagina._doc).OfClass(typeof(Family))
                            .Cast<Family>().FirstOrDefault(f => f.Name == nomeFam);
                        if (fam != null)
                            foreach (var sid in fam.GetFamilySymbolIds())
                                if (this.pagina._doc.GetElement(sid) is FamilySymbol fs)
                                    this.cmbTagTipo.Items.Add(fs.Name);
                    }
                    catch { }
                }
                this.cmbTagTipo.SelectedIndex = 0;
            }

        internal void CmbTag_SelectionChanged(object s, System.Windows.Controls.SelectionChangedEventArgs e)
            {
                // A null selection passes an empty string, so the type list drops to the
                // placeholder alone.
                this.popularTipos(this.cmbTag.SelectedItem?.ToString() ?? "");
            }

        /// <summary>
        /// These handlers give hover feedback by swapping the inner border's background; save
        /// restores brBlue on leave, while add and cancel go back to transparent.
        /// </summary>
        internal void BtnAdd_MouseEnter(object s, System.Windows.Input.MouseEventArgs e)
            {
                this.btnAddInner.Background = this.brInput;
            }

        internal void BtnAdd_MouseLeave(object s, System.Windows.Input.MouseEventArgs e)
            {
                this.btnAddInner.Background = System.Windows.Media.Brushes.Transparent;
            }

        internal void BtnCancel_MouseEnter(object s, System.Windows.Input.MouseEventArgs e)
            {
                this.btnCancelInner.Background = this.brCancelHover;
            }

        internal void BtnCancel_MouseLeave(object s, System.Windows.Input.MouseEventArgs e)
            {
                this.btnCancelInner.Background = System.Windows.Media.Brushes.Transparent;
            }

        internal void BtnSave_MouseEnter(object s, System.Windows.Input.MouseEventArgs e)
            {
                this.btnSaveInner.Background = this.brBlueHover;
            }

        internal void BtnSave_MouseLeave(object s, System.Windows.Input.MouseEventArgs e)
            {
                this.btnSaveInner.Background = this.brBlue;
            }

        /// <summary>
        /// Clears and rebuilds the summary label from the rule widgets in list order, joining rows
        /// with their conjunction. Two rows with parameter P, operator O and value 5, the second
        /// set to OU, give P O "5" OU followed by the second row.
        /// </summary>
        internal void AtualizarResumo()
            {
                this.lblLogica.Inlines.Clear();
                bool primeiro = true;
                // The seventh element, the row grid, plays no part in the summary.
                foreach (var (cmbParam, cmbOp, txtVal, cmbVal, cmbUnidade, conjuncao, _) in this.regraWidgets)
                {
                    if (!primeiro)
                    {
                        // The conjunction belongs to the row it precedes; OU is drawn green and
                        // any other value blue.
                        string conj = conjuncao[0];
                        bool isOU = conj == "OU";
                        this.lblLogica.Inlines.Add(new System.Windows.Documents.Run($" {conj} ")
                        {
                            FontWeight = System.Windows.FontWeights.Bold,
                            Foreground = isOU ? this.brGreen : this.brBlue
                        });
                    }
                    string param = cmbParam.SelectedItem?.ToString() ?? "";
                    string op = cmbOp.SelectedItem?.ToString() ?? "";
                    // The list value is used only while its combo box is visible; otherwise the
                    // free-text box supplies the value.
                    string val = cmbVal.Visibility != Visibility.Visible ? txtVal.Text : (cmbVal.SelectedItem?.ToString() ?? "");
                    // A visible unit combo with nothing selected still yields a lone leading
                    // space.
                    string unit = cmbUnidade.Visibility == Visibility.Visible ? " " + cmbUnidade.SelectedItem?.ToString() : "";
                    this.lblLogica.Inlines.Add(new System.Windows.Documents.Run(param + " ") { Foreground = this.brTexto });
                    this.lblLogica.Inlines.Add(new System.Windows.Documents.Run(op + " ")
                    {
                        FontWeight = System.Windows.FontWeights.SemiBold, Foreground = this.brBlue
                    });
                    // Operators for which OperadoresCondicao.SemValor is true show only parameter
                    // and operator, with no quoted value.
                    if (!OperadoresCondicao.SemValor(OperadoresCondicao.Valor(cmbOp.SelectedItem)))
                        this.lblLogica.Inlines.Add(new System.Windows.Documents.Run($"\"{val}{unit}\"")
                        {
                            FontWeight = System.Windows.FontWeights.Bold, Foreground = this.brAccent
                        });
                    primeiro = false;
                }
                // Runs after the loop, so an empty rule list leaves the label showing only this
                // hint.
                if (!this.regraWidgets.Any())
                    this.lblLogica.Inlines.Add(new System.Windows.Documents.Run("(sem regras)") { Foreground = this.brDica });
            }
        }
    }
}
