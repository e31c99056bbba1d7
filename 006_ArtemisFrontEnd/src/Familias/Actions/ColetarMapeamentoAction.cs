/*
 * Turns the discipline ComboBoxes into a map from discipline name to the chosen type name. A
 * "Sobe" or "Desce" ending is replaced by a "{sentido}" placeholder so that one saved value covers
 * both directions.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.Actions
{
    /// <summary>Coleta o mapeamento de disciplinas dos ComboBoxes.</summary>
    public static class ColetarMapeamentoAction
    {
        public static Dictionary<string, string> Execute(
            string[] disciplinas, Dictionary<string, ComboBox> cmbDisc)
        {
            var mapping = new Dictionary<string, string>();
            foreach (var disc in disciplinas)
            {
                // A missing combo or SelectedIndex 0 counts as no choice, so that discipline gets
                // no key in the result.
                if (cmbDisc.TryGetValue(disc, out var combo) && combo.SelectedIndex > 0)
                {
                    string valTipo = combo.SelectedItem?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(valTipo))
                    {
                        string tipoSalvar = valTipo;
                        // For example, "Seta - Sobe" drops its last 4 characters to give "Seta -
                        // ", TrimEnd strips the spaces and dashes to give "Seta", and the saved
                        // value is "Seta - {sentido}". The suffix test ignores case.
                        if (valTipo.EndsWith("Sobe", StringComparison.OrdinalIgnoreCase))
                        {
                            string bas = valTipo.Substring(0, valTipo.Length - 4).TrimEnd(' ', '-');
                            tipoSalvar = bas + " - {sentido}";
                        }
                        else if (valTipo.EndsWith("Desce", StringComparison.OrdinalIgnoreCase))
                        {
                            // "Desce" has 5 letters, so 5 characters are cut instead of 4.
                            string bas = valTipo.Substring(0, valTipo.Length - 5).TrimEnd(' ', '-');
                            tipoSalvar = bas + " - {sentido}";
                        }
                        mapping[disc] = tipoSalvar;
                    }
                }
            }
            return mapping;
        }
    }
}
