/*
 * A rule row in the condition editor keeps its parameter, operator, value and unit controls in
 * step with each other. A parameter change rebuilds the operator list, which then refreshes the
 * value controls. An operator change refreshes only the value controls. Both then fire the
 * editor's refresh callback. The atuOps and atuValores delegates are invoked without null checks,
 * so they must be assigned before these handlers run.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Familias.TagPeca;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace Artemis.FrontEnd.Familias.TagEquipEle
{
    public partial class TagEquipElePage : ITagPage
    {
        private sealed partial class LinhaRegra
        {
            public EditorCondicao editor;
            public ComboBox cP, cO, cV, cU;
            public TextBox tV;
            public System.Action atuValores, atuOps;
            /// <summary>
            /// Must equal the tuple stored in editor.regraWidgets, because Remover_Click removes it
            /// from that list.
            /// </summary>
            public (ComboBox, ComboBox, TextBox, ComboBox, ComboBox, string[], Grid) tuple;
            public Grid itemWrap;

            internal void AtualizarValores()
            {
                var p = (cP.SelectedItem?.ToString()) ?? "";
                var op = OperadoresCondicao.Valor(cO.SelectedItem);
                bool igualOuDif = op == "e igual a" || op == "diferente de";
                bool semValor = OperadoresCondicao.SemValor(op);
                // Numeric means a Double or Integer storage type. An unknown name, including the
                // empty string used when nothing is selected, counts as non-numeric and hides the
                // unit combo.
                bool temEsq = editor.paramMap.TryGetValue(p, out var s)
                              && (s == StorageType.Double || s == StorageType.Integer);
                cU.Visibility = temEsq && !semValor ? Visibility.Visible : Visibility.Collapsed;
                if (semValor)
                {
                    // Copies the combo's choice into the text box before hiding the combo, so the
                    // value survives a switch to a no-value operator.
                    if (cV.Visibility == Visibility.Visible)
                        tV.Text = cV.SelectedItem?.ToString() ?? tV.Text;
                    tV.Visibility = Visibility.Collapsed;
                    cV.Visibility = Visibility.Collapsed;
                }
                else if (igualOuDif)
                {
                    // Takes the combo selection, or else the typed text, so the value can be
                    // reselected after the list is repopulated.
                    string atual = cV.SelectedItem?.ToString() ?? tV.Text;
                    cV.Items.Clear();
                    foreach (var v in editor.pagina._ObterValoresParametro(p))
                        cV.Items.Add(v);
                    if (!string.IsNullOrEmpty(atual))
                        for (int k = 0; k < cV.Items.Count; k++)
                            if (cV.Items[k].ToString() == atual) { cV.SelectedIndex = k; break; }
                    // Falls back to the first item when the earlier value is absent from the new
                    // list.
                    if (cV.SelectedIndex < 0 && cV.Items.Count > 0) cV.SelectedIndex = 0;
                    tV.Visibility = Visibility.Collapsed;
                    cV.Visibility = Visibility.Visible;
                }
                else
                {
                    if (cV.Visibility == Visibility.Visible)
                        tV.Text = cV.SelectedItem?.ToString() ?? tV.Text;
                    tV.Visibility = Visibility.Visible;
                    cV.Visibility = Visibility.Collapsed;
                }
            }

            internal void AtualizarOperadores()
            {
                var p = (cP.SelectedItem?.ToString()) ?? "";
                bool temEsq = editor.paramMap.TryGetValue(p, out var s)
                              && (s == StorageType.Double || s == StorageType.Integer);
                var ops = OperadoresCondicao.Para(temEsq, p);
                // Keeps the previous operator label so it can be reselected if the new parameter
                // still offers it; otherwise the first operator is chosen.
                var atual2 = cO.SelectedItem?.ToString();
                cO.Items.Clear();
                foreach (var o in ops) cO.Items.Add(OperadoresCondicao.Rotulo(o));
                if (atual2 != null)
                    for (int k = 0; k < cO.Items.Count; k++)
                        if (cO.Items[k].ToString() == atual2) { cO.SelectedIndex = k; break; }
                if (cO.SelectedIndex < 0 && cO.Items.Count > 0) cO.SelectedIndex = 0;
                // This ignores no-value operators, but the atuValores call that follows recomputes
                // the unit visibility using the operator as well.
                cU.Visibility = temEsq ? Visibility.Visible : Visibility.Collapsed;
                atuValores.Invoke();
            }

            internal void CP_SelectionChanged(object s, System.Windows.Controls.SelectionChangedEventArgs e)
            {
                atuOps.Invoke();
                editor.atualizar?.Invoke();
            }

            internal void CO_SelectionChanged(object s, System.Windows.Controls.SelectionChangedEventArgs e)
            {
                atuValores.Invoke();
                editor.atualizar?.Invoke();
            }

            internal void Remover_Click(object s, System.Windows.RoutedEventArgs e)
            {
                editor.regraWidgets.Remove(tuple);
                editor.stackRegras.Children.Remove(itemWrap);
                // After a removal, the first remaining row always has its Item7 grid collapsed.
                if (editor.regraWidgets.Count > 0)
                    editor.regraWidgets[0].Item7.Visibility = System.Windows.Visibility.Collapsed;
                editor.atualizar?.Invoke();
            }
        }
    }
}
