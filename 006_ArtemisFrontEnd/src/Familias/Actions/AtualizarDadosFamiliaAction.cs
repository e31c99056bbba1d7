/*
 * Rebuilds a family's list of type names from the Revit document and shows the result in a type
 * combobox and a count label. The family is found by exact name. Its types are read into Tipos and
 * sorted. The combo is then refilled with a placeholder first, and the earlier choice is kept if
 * it still exists. Any exception is swallowed, so the UI can be left partly updated.
 */
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;
using System;
using System.Linq;
using System.Windows.Controls;

namespace Artemis.FrontEnd.Familias.Actions
{
    public static class AtualizarDadosFamiliaAction
    {
        public static void Execute(Document doc, FamiliaInfo famSelecionada, ComboBox cmbPreviewTipo, TextBlock lblTagTipo)
        {
            if (famSelecionada == null) return;
            try
            {
                // The name comparison is ordinal and case-sensitive, and the first family with a
                // matching name wins.
                Family fam = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => f.Name == famSelecionada.Nome);
                if (fam == null) return;
                famSelecionada.Tipos.Clear();
                foreach (var typeId in fam.GetFamilySymbolIds())
                {
                    FamilySymbol sym = doc.GetElement(typeId) as FamilySymbol;
                    string tName = sym?.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() ?? "";
                    // Types whose name parameter is missing or empty are left out of the list and
                    // the count.
                    if (!string.IsNullOrEmpty(tName)) famSelecionada.Tipos.Add(tName);
                }
                famSelecionada.Tipos.Sort();
                // -- Atualiza o combobox de tipos --
                if (cmbPreviewTipo != null)
                {
                    // The selection is captured before Items.Clear, because clearing the items
                    // discards it.
                    string tipoAnterior = cmbPreviewTipo.SelectedItem?.ToString();
                    cmbPreviewTipo.Items.Clear();
                    cmbPreviewTipo.Items.Add("-- Nenhum --");
                    foreach (var t in famSelecionada.Tipos) cmbPreviewTipo.Items.Add(t);
                    if (!string.IsNullOrEmpty(tipoAnterior) && famSelecionada.Tipos.Contains(tipoAnterior))
                    {
                        // The placeholder takes index 0, so each type sits one slot later in the
                        // combo. For example, "B" at index 1 of Tipos is index 2 in the combo.
                        int idx = famSelecionada.Tipos.IndexOf(tipoAnterior) + 1;
                        cmbPreviewTipo.SelectedIndex = idx;
                    }
                    else cmbPreviewTipo.SelectedIndex = 0;
                }
                if (lblTagTipo != null) lblTagTipo.Text = $"Tipos disponíveis: {famSelecionada.Tipos.Count}";
            }
            catch { }
        } // fim do método Execute
    } // fim da classe AtualizarDadosFamiliaAction
}
