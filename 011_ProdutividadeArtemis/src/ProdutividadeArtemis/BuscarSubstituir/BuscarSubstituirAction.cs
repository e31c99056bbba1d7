/*
 * Collects the plumbing elements of one category across the whole Revit document, lists their
 * instance and type parameter names, filters the elements with chained text or numeric conditions,
 * and writes one new value into a parameter on a set of elements. Parameter names carry an
 * optional "[tipo]" suffix, and every reading, testing and writing method uses it to redirect the
 * lookup to the element's type. ColetarParametros produces names in that form, Filtrar uses
 * ElementoCasa and AvaliarCondicao to pick elements, and Substituir writes into that selection.
 * All values are compared as strings, and numeric operators parse those strings first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace ProdutividadeArtemis.BuscarSubstituir
{
    /// <summary>
    /// Lógica pesada do Buscar e Substituir — enumerar parâmetros, filtrar por valor
    /// (com operadores e conectores) e fazer a substituição em lote.
    /// </summary>
    public static class BuscarSubstituirAction
    {
        public static BuiltInCategory ToBic(CategoriaAlvo cat)
        {
            // Any CategoriaAlvo value not listed here falls back to pipe curves.
            return cat switch
            {
                CategoriaAlvo.Tubos => BuiltInCategory.OST_PipeCurves,
                CategoriaAlvo.Conexoes => BuiltInCategory.OST_PipeFitting,
                CategoriaAlvo.Acessorios => BuiltInCategory.OST_PipeAccessory,
                CategoriaAlvo.Pecas => BuiltInCategory.OST_PlumbingFixtures,
                _ => BuiltInCategory.OST_PipeCurves,
            };
        }

        /// <summary>Todos os elementos da categoria (não-tipo), do documento inteiro.</summary>
        public static List<Element> ColetarElementos(Document doc, CategoriaAlvo cat)
        {
            return new FilteredElementCollector(doc)
                .OfCategory(ToBic(cat))
                .WhereElementIsNotElementType()
                .ToList();
        }

        // ═════════════ Enumeração de parâmetros (pra popular o ComboBox) ═════════════

        public static List<string> ColetarParametros(Document doc, CategoriaAlvo cat)
        {
            List<Element> amostra = ColetarElementos(doc, cat);
            HashSet<string> nomes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only the first 30 elements are sampled, so a parameter that exists only on later
            // elements is not offered in the list.
            foreach (Element e in amostra.Take(30))
            {
                // The set ignores case, so two names differing only in case collapse into the
                // first one seen.
                foreach (Parameter p in e.Parameters)
                {
                    if (p?.Definition?.Name != null && !string.IsNullOrWhiteSpace(p.Definition.Name))
                        nomes.Add(p.Definition.Name);
                }
                ElementId typeId = e.GetTypeId();
                if (typeId != null && typeId != ElementId.InvalidElementId)
                {
                    Element t = doc.GetElement(typeId);
                    if (t != null)
                        foreach (Parameter p in t.Parameters)
                        {
                            // The two spaces before "[tipo]" are removed later by Trim when the
                            // name is resolved, so the suffix alone marks a type parameter.
                            if (p?.Definition?.Name != null && !string.IsNullOrWhiteSpace(p.Definition.Name))
                                nomes.Add(p.Definition.Name + "  [tipo]");
                        }
                }
            }
            return nomes.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Reads every element of the category, not a sample, so the list holds each distinct
        /// non-empty value once, with case ignored.
        /// </summary>
        public static List<string> ColetarValoresParametro(Document doc, CategoriaAlvo cat, string nomeParam)
        {
            HashSet<string> valores = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Element e in ColetarElementos(doc, cat))
            {
                string v = LerParametroComoString(doc, e, nomeParam);
                if (!string.IsNullOrEmpty(v)) valores.Add(v);
            }
            return valores.OrderBy(v => v, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // ═════════════ Interpretação do parâmetro e do valor ═════════════

        public static bool TemParametro(Document doc, Element e, string nomeParam)
        {
            if (e == null || string.IsNullOrWhiteSpace(nomeParam)) return false;
            try
            {
                bool tipo = nomeParam.EndsWith("[tipo]");
                // Replace strips the marker and Trim removes the padding spaces, which gives the
                // plain parameter name used with LookupParameter.
                string nome = nomeParam.Replace("[tipo]", "").Trim();

                Element alvo = e;
                if (tipo)
                {
                    ElementId typeId = e.GetTypeId();
                    if (typeId == null || typeId == ElementId.InvalidElementId) return false;
                    alvo = doc.GetElement(typeId);
                    // Any failure to reach the type reports the parameter as missing, which the
                    // Existe and NaoExiste operators rely on.
                    if (alvo == null) return false;
                }
                return alvo.LookupParameter(nome) != null;
            }
            catch { return false; }
        }

        public static string LerParametroComoString(Document doc, Element e, string nomeParam)
        {
            // An empty string stands for "no value" throughout, so a missing parameter, a missing
            // type and an unset value all read the same.
            if (e == null || string.IsNullOrWhiteSpace(nomeParam)) return "";

            bool tipo = nomeParam.EndsWith("[tipo]");
            string nome = nomeParam.Replace("[tipo]", "").Trim();

            Element alvo = e;
            if (tipo)
            {
                ElementId typeId = e.GetTypeId();
                if (typeId == null || typeId == ElementId.InvalidElementId) return "";
                alvo = doc.GetElement(typeId);
                if (alvo == null) return "";
            }

            Parameter p = alvo.LookupParameter(nome);
            if (p == null || !p.HasValue) return "";

            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String:
                        return p.AsString() ?? "";
                    case StorageType.Integer:
                        return p.AsInteger().ToString();
                    case StorageType.Double:
                        // The display string includes the document's units and formatting, which
                        // matches what the user sees. The raw internal number is the fallback only
                        // when no display string is available.
                        string f = p.AsValueString();
                        if (f == null) f = p.AsDouble().ToString("0.######");
                        return f;
                    case StorageType.ElementId:
                        ElementId id = p.AsElementId();
                        if (id == null || id == ElementId.InvalidElementId) return "";
                        Element refEl = doc.GetElement(id);
                        // A reference shows the referenced element's name, or its id when that
                        // element has no name or cannot be found.
                        return refEl?.Name ?? id.ValorId().ToString();
                }
            }
            catch { }
            return "";
        }

        // ═════════════ Filtro (condições com conector) ═════════════

        public static bool ElementoCasa(Document doc, Element e, List<CondicaoFiltro> condicoes)
        {
            if (condicoes == null || condicoes.Count == 0) return true;   // sem condição = pega tudo

            // Conditions are folded left to right with no precedence. The connector stored on the
            // previous condition joins it to the next one. For example, A E B OU C gives (A && B)
            // || C, and A OU B E C gives (A || B) && C. The connector on the last condition is
            // never read.
            bool resultado = AvaliarCondicao(doc, e, condicoes[0]);
            for (int i = 1; i < condicoes.Count; i++)
            {
                bool prox = AvaliarCondicao(doc, e, condicoes[i]);
                // Any connector other than E is treated as OU.
                if (condicoes[i - 1].Conector == ConectorLogico.E)
                    resultado = resultado && prox;
                else
                    resultado = resultado || prox;
            }
            return resultado;
        }

        public static bool AvaliarCondicao(Document doc, Element e, CondicaoFiltro c)
        {
            if (c.Operador == OperadorCondicao.Existe || c.Operador == OperadorCondicao.NaoExiste)
            {
                bool existe = TemParametro(doc, e, c.Parametro);
                return c.Operador == OperadorCondicao.Existe ? existe : !existe;
            }

            // A missing parameter reads as "". Igual with an empty value therefore matches
            // elements without the parameter, and Diferente with any non-empty value matches them.
            string valorAtual = LerParametroComoString(doc, e, c.Parametro) ?? "";
            string desejado = c.Valor ?? "";

            switch (c.Operador)
            {
                case OperadorCondicao.Igual:
                    return string.Equals(valorAtual, desejado, StringComparison.OrdinalIgnoreCase);
                case OperadorCondicao.Diferente:
                    return !string.Equals(valorAtual, desejado, StringComparison.OrdinalIgnoreCase);
                case OperadorCondicao.Contem:
                    // An empty search value is found at index 0, so Contem with "" matches every
                    // element and NaoContem with "" matches none.
                    return valorAtual.IndexOf(desejado, StringComparison.OrdinalIgnoreCase) >= 0;
                case OperadorCondicao.NaoContem:
                    return valorAtual.IndexOf(desejado, StringComparison.OrdinalIgnoreCase) < 0;
                case OperadorCondicao.Maior:
                case OperadorCondicao.Menor:
                case OperadorCondicao.MaiorIgual:
                case OperadorCondicao.MenorIgual:
                    return CompararNumerico(valorAtual, desejado, c.Operador);
            }
            // Unknown operators never match.
            return false;
        }

        private static bool CompararNumerico(string a, string b, OperadorCondicao op)
        {
            // If either side does not parse as a number, the comparison is false for every
            // operator, so non-numeric elements simply drop out.
            if (!TentarNumero(a, out double da) || !TentarNumero(b, out double db)) return false;
            return op switch
            {
                OperadorCondicao.Maior => da > db,
                OperadorCondicao.Menor => da < db,
                OperadorCondicao.MaiorIgual => da >= db,
                OperadorCondicao.MenorIgual => da <= db,
                _ => false,
            };
        }

        private static bool TentarNumero(string s, out double valor)
        {
            valor = 0;
            if (string.IsNullOrEmpty(s)) return false;
            // Tolera formatos comuns (vírgula decimal, sufixos como "mm", "°", etc.)
            string limpo = new string(s.Replace(",", ".").Where(ch => char.IsDigit(ch) || ch == '.' || ch == '-').ToArray());
            return double.TryParse(limpo, NumberStyles.Float, CultureInfo.InvariantCulture, out valor);
        }

        public static List<Element> Filtrar(Document doc, CategoriaAlvo cat, List<CondicaoFiltro> condicoes)
        {
            return ColetarElementos(doc, cat)
                .Where(e => ElementoCasa(doc, e, condicoes))
                .ToList();
        }

        // ═════════════ Substituição (lote) ═════════════

        /// <summary>Escreve o valor nos parâmetros de texto, inteiro e número; a transação fica com quem chama.</summary>
        public static int Substituir(Document doc, List<Element> elementos, string nomeParam, string novoValor)
        {
            // The return value counts successful writes. It is not the number of elements passed
            // in.
            if (elementos == null || elementos.Count == 0) return 0;
            if (string.IsNullOrWhiteSpace(nomeParam)) return 0;

            bool tipo = nomeParam.EndsWith("[tipo]");
            string nome = nomeParam.Replace("[tipo]", "").Trim();

            int mudados = 0;
            // For a type parameter each type is written once, even when many selected elements
            // share it. Ten pipes of one type therefore count as one change.
            HashSet<ElementId> jaFeitos = new HashSet<ElementId>();

            foreach (Element e in elementos)
            {
                Element alvo = e;
                if (tipo)
                {
                    ElementId typeId = e.GetTypeId();
                    if (typeId == null || typeId == ElementId.InvalidElementId || jaFeitos.Contains(typeId)) continue;
                    jaFeitos.Add(typeId);
                    alvo = doc.GetElement(typeId);
                    if (alvo == null) continue;
                }

                Parameter p = alvo.LookupParameter(nome);
                // Read-only parameters are skipped silently and are not counted.
                if (p == null || p.IsReadOnly) continue;

                try
                {
                    switch (p.StorageType)
                    {
                        case StorageType.String:
                            p.Set(novoValor ?? "");
                            mudados++;
                            break;
                        case StorageType.Integer:
                            // Integer parameters change only when the text parses as an integer.
                            // Otherwise the element is left as it was and is not counted.
                            if (int.TryParse(novoValor, out int iv)) { p.Set(iv); mudados++; }
                            break;
                        case StorageType.Double:
                            // The text is read in the unit shown in the display string (as in the
                            // value list) and Revit converts it to internal units.
                            if (novoValor != null && p.SetValueString(novoValor))
                            { mudados++; }
                            // ElementId and other storage types are not written and are not
                            // counted.
                            break;
                    }
                }
                catch { }
            }
            return mudados;
        }
    }
}
