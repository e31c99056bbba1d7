/*
 * Collects the distinct values of one named field from the plumbing fixture instances of the Revit
 * document, to be offered as choices. Three names get special handling: the family name, the type
 * name, and a text parameter called "Sistema". Any other name reads every parameter with that
 * exact name, whatever its storage type. Values are gathered case-insensitively and returned
 * sorted.
 */
using System;
using System.Media;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Familias.Siglas;
using Artemis.FrontEnd.Preferencias;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.TagPeca
{
    public partial class TagPecaPage
    {

        /// <summary>
        /// Valores distintos (ordenados) de um parâmetro nas primeiras 500 peças
        /// hidrossanitárias do modelo.
        /// </summary>
        private List<string> _ObterValoresParametro(string nomeParametro)
        {
            // Case-insensitive set: "WC" and "Wc" count as one value, and the spelling met first
            // is the one kept, because a later Add of an equal key does nothing.
            var valores = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // If the collector or a parameter read throws, the values gathered before the failure
            // are still returned.
            try
            {
                // Only instances are scanned, not types, and Take(500) caps the scan at the first
                // 500 the collector yields.
                var elementos = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_PlumbingFixtures)
                    .WhereElementIsNotElementType()
                    .Take(500)
                    .ToList();
                foreach (Element el in elementos)
                {
                    if (nomeParametro == "Nome da familia")
                    {
                        string nome = (el as FamilyInstance)?.Symbol?.Family?.Name ?? "";
                        if (!string.IsNullOrEmpty(nome)) valores.Add(nome);
                    }
                    else if (nomeParametro == "Tipo da familia")
                    {
                        string tipo = (el as FamilyInstance)?.Symbol?.Name ?? "";
                        if (!string.IsNullOrEmpty(tipo)) valores.Add(tipo);
                    }
                    else if (nomeParametro == "Sistema")
                    {
                        foreach (Parameter p in el.Parameters)
                        {
                            // Only string-stored "Sistema" parameters count; a "Sistema" parameter
                            // stored as a number is skipped.
                            if (p?.Definition?.Name == "Sistema" && p.StorageType == StorageType.String)
                            {
                                string s = p.AsString();
                                if (!string.IsNullOrEmpty(s)) valores.Add(s);
                            }
                        }
                    }
                    else
                    {
                        foreach (Parameter p in el.Parameters)
                        {
                            if (p?.Definition?.Name != nomeParametro) continue;
                            // Integers become decimal text and doubles use AsValueString, the
                            // display text with units. Other storage kinds, such as ElementId,
                            // give null and are skipped by the check below.
                            string v = p.StorageType == StorageType.String ? p.AsString()
                                : p.StorageType == StorageType.Integer ? p.AsInteger().ToString()
                                : p.StorageType == StorageType.Double ? p.AsValueString()
                                : null;
                            if (!string.IsNullOrEmpty(v)) valores.Add(v);
                        }
                    }
                }
            }
            catch { }
            // Duplicates are already gone, so this only sorts with the default culture-aware
            // string order.
            return valores.OrderBy(v => v).ToList();
        }
    }
}
