/*
 * Reads how the Revit project browser groups and sorts a given list of sheets. Ler fetches the
 * sheet browser organization once and records each sheet's folder names in input order. It then
 * asks _Ordem for a reordering of input indices. _Ordem resolves the sorting parameter path and
 * builds a text key per sheet through _Valor. A failing Revit call leaves an empty folder list, an
 * empty key or the unchanged input order instead of throwing.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Artemis.FrontEnd.ExportarPranchasFE {
    internal static class PranchasNavegadorRevit {
        public static Leitura Ler(Document doc, IList<ViewSheet> pranchas) {
            Leitura l = new Leitura();
            int n = pranchas != null ? pranchas.Count : 0;
            // Identity order is the fallback, kept whenever no organization is read or sorting
            // fails.
            l.Ordem = Enumerable.ToList(Enumerable.Range(0, n));
            BrowserOrganization org = null;
            try { org = BrowserOrganization.GetCurrentBrowserOrganizationForSheets(doc); } catch { org = null; }
            l.OrganizacaoLida = org != null;

            for (int i = 0; i < n; i++) {
                List<string> caminho = new List<string>();
                ViewSheet s = pranchas[i];
                if (org != null && s != null) {
                    try {
                        bool atende = true;
                        // If the filter check itself throws, the sheet is still treated as
                        // matching and its folders are read.
                        try { atende = org.AreFiltersSatisfied(s.Id); } catch { }
                        if (atende) {
                            IList<FolderItemInfo> itens = org.GetFolderItems(s.Id);
                            if (itens != null) {
                                foreach (FolderItemInfo fi in itens) { if (fi != null) caminho.Add(fi.Name ?? ""); }
                            }
                        }
                    } catch { caminho.Clear(); }
                }
                // A list is added for every index, even when empty, so Pastas stays index-aligned
                // with pranchas.
                l.Pastas.Add(caminho);
            }

            try { if (org != null) l.Ordem = _Ordem(org, pranchas); } catch { }
            return l;
        }

        private static List<int> _Ordem(BrowserOrganization org, IList<ViewSheet> pranchas) {
            List<int> ix = Enumerable.ToList(Enumerable.Range(0, pranchas.Count));
            List<ElementId> caminho = _CaminhoDaOrdem(org);

            bool desc = false;
            try { desc = org.SortingOrder == SortingOrder.Descending; } catch { }

            // An empty path, or a single invalid or sheet-number id, skips key building and keeps
            // input order, reversed only when descending.
            if (caminho.Count == 0 || (caminho.Count == 1 && (caminho[0] == ElementId.InvalidElementId || caminho[0] == new ElementId(BuiltInParameter.SHEET_NUMBER)))) {
                if (desc) ix.Reverse();
                return ix;
            }

            List<string> chave = Enumerable.ToList(Enumerable.Select(ix, i => _Valor(pranchas[i], caminho)));
            var cmp = System.Collections.Generic.Comparer<string>.Create(GruposPranchasRegra.CompararNatural);
            // OrderBy and OrderByDescending are stable, so sheets with equal keys keep their input
            // order.
            return Enumerable.ToList(desc
                ? Enumerable.OrderByDescending(ix, i => chave[i], cmp)
                : Enumerable.OrderBy(ix, i => chave[i], cmp));
        }

        private static List<ElementId> _CaminhoDaOrdem(BrowserOrganization org) {
            List<ElementId> caminho = new List<ElementId>();
            try {
                IList<ElementId> path = org.GetSortingParameterIdPath();
                if (path != null) foreach (ElementId pid in path) { if (pid != null) caminho.Add(pid); }
            } catch { caminho.Clear(); }
            return caminho;
        }

        private static Parameter _Param(Element el, ElementId pid) {
            // Linear search returning the first parameter whose id matches, or null when none
            // does.
            foreach (Parameter p in el.Parameters) { if (p != null && p.Id == pid) return p; }
            return null;
        }

        private static string _Valor(ViewSheet s, IList<ElementId> caminho) {
            try {
                Element atual = s;
                // Every id except the last names an element-id parameter to follow. For example,
                // path [A, B] reads A on the sheet, loads the element it points to, then reads B
                // from that element.
                for (int i = 0; i < caminho.Count - 1 && atual != null; i++) {
                    Parameter ref_ = _Param(atual, caminho[i]);
                    if (ref_ == null || ref_.StorageType != StorageType.ElementId) return "";
                    atual = s.Document.GetElement(ref_.AsElementId());
                }
                if (atual == null) return "";
                Parameter folha = _Param(atual, caminho[caminho.Count - 1]);
                if (folha == null) return "";
                // Text parameters give their raw string; other storage types give the formatted
                // display value.
                if (folha.StorageType == StorageType.String) return folha.AsString() ?? "";
                return folha.AsValueString() ?? "";
            } catch { }
            return "";
        }

        internal sealed class Leitura {
            public bool OrganizacaoLida;
            public readonly List<List<string>> Pastas = new List<List<string>>();
            /// <summary>
            /// Indices into the input list, listed in browser order.
            /// </summary>
            public List<int> Ordem = new List<int>();
        }
    }
}
