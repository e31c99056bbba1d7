/*
 * Decides which CondicaoPeca applies to a plumbing piece by checking each condition's rules
 * against values from one of three sources: a Revit Element, a family and type name plus a text
 * parameter map, or the family and type names alone. Each public entry point builds an Extrator
 * that answers value lookups and a predicate that answers existence checks, then passes both to
 * _PrimeiraQueCasa. That method walks the conditions in list order and returns the first one whose
 * chained rules come out true. Rules are folded left to right by their connectors. Each rule
 * compares NFC-normalized text, or numbers after the rule's value is converted from mm, cm or m to
 * feet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Familias.TagPeca;

namespace DetalharPecasHidrossanitarias
{
    /// <summary>
    /// Avalia <see cref="CondicaoPeca"/> sobre uma peca. Regras unidas por E/OU, condicoes por primeira-que-casa,
    /// com a ancora do nome da familia da Tag. Sistema: le o parametro do elemento; na falta, usa o resolvedor injetado.
    /// </summary>
    internal static class AvaliadorCondicoesPeca
    {
        /// <summary>
        /// Common shape of every value source: it returns false when the parameter can't be read,
        /// otherwise it sets strVal and, only for numeric storage, numVal. The name-based sources
        /// never set numVal, so ordered comparisons always fail there and equality falls back to
        /// text.
        /// </summary>
        private delegate bool Extrator(string nomeParametro, out string strVal, out double? numVal);

        /// <summary>1ª condicao completa (familia ancora + todas as regras) que casa a peca; null se nenhuma.</summary>
        public static CondicaoPeca PrimeiraQueCasa(Element elem, IList<CondicaoPeca> condicoes)
            => PrimeiraQueCasa(elem, condicoes, null);

        /// <summary>Variante com sistema injetado (fallback do resolvedor existente, p/ pecas sem parametro).</summary>
        public static CondicaoPeca PrimeiraQueCasa(
            Element elem,
            IList<CondicaoPeca> condicoes,
            Func<Element, string> sistema)
            => PrimeiraQueCasa(elem, condicoes, sistema, true);

        /// <summary>
        /// Variante que afrouxa/dispensa a exigencia da ancora (Nome da familia da Tag).
        /// </summary>
        public static CondicaoPeca PrimeiraQueCasa(
            Element elem,
            IList<CondicaoPeca> condicoes,
            Func<Element, string> sistema,
            bool exigirFamilia)
        {
            // A null element or null list gives no match instead of an exception.
            if (elem == null || condicoes == null) return null;
            // Captures elem and the injected sistema so the shared evaluator can ask for values by
            // parameter name alone.
            Extrator ex = (string nome, out string sv, out double? nv)
                => ExtrairValor(elem, nome, out sv, out nv, sistema);
            Func<string, bool> tem = (string nome) => ExisteNoElemento(elem, nome);
            return _PrimeiraQueCasa(condicoes, ex, tem, exigirFamilia);
        }

        /// <summary>Peca tem o parametro de instancia/tipo <paramref name="nomeParametro"/> (pros operadores existe/nao existe, sem casar a familia).</summary>
        private static bool ExisteNoElemento(Element elem, string nomeParametro)
        {
            // Names that OperadoresCondicao flags as pseudo-parameters count as present without
            // any lookup.
            if (elem == null || string.IsNullOrEmpty(nomeParametro)) return false;
            if (OperadoresCondicao.EhPseudoParametro(nomeParametro)) return true;
            try
            {
                // Looks up the instance parameter first, then the element's type; any Revit
                // exception counts as absent.
                if (elem.LookupParameter(nomeParametro) != null) return true;
                Document doc = elem.Document;
                Element tipo = (doc != null) ? doc.GetElement(elem.GetTypeId()) : null;
                return tipo != null && tipo.LookupParameter(nomeParametro) != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Avalia as condicoes sobre uma peca ainda sem Element, pelo nome da familia/tipo e pelo mapa
        /// <paramref name="parametros"/> (parametro -> valor); os valores sao comparados como texto.
        /// </summary>
        internal static CondicaoPeca PrimeiraQueCasaPorParametros(
            string nomeFamilia, string nomeTipo,
            IDictionary<string, string> parametros, IList<CondicaoPeca> condicoes)
        {
            if (condicoes == null) return null;
            // A null map is treated as empty, so lookups simply miss.
            IDictionary<string, string> pars = parametros ?? new Dictionary<string, string>();
            Extrator ex = (string nome, out string sv, out double? nv) =>
            {
                nv = null;
                // Pseudo-literals are answered from the arguments, and null names become "" so
                // text operators still run on them.
                if (string.Equals(nome, "Nome da familia", StringComparison.OrdinalIgnoreCase))
                { sv = nomeFamilia ?? ""; return true; }
                if (string.Equals(nome, "Tipo da familia", StringComparison.OrdinalIgnoreCase))
                { sv = nomeTipo ?? ""; return true; }
                if (string.Equals(nome, "Sistema", StringComparison.OrdinalIgnoreCase))
                {
                    // "" se ausente no mapa.
                    sv = pars.TryGetValue("Sistema", out string s) ? (s ?? "") : "";
                    return true;
                }
                // Any other name is looked up in the map using the dictionary's own key
                // comparison; values are text only, so nv stays null.
                if (pars.TryGetValue(nome, out string v)) { sv = v ?? ""; return true; }
                sv = null; return false;
            };
            Func<string, bool> tem = (string nome) =>
                OperadoresCondicao.EhPseudoParametro(nome) || (nome != null && pars.ContainsKey(nome));
            // The family anchor is always required on this path.
            return _PrimeiraQueCasa(condicoes, ex, tem, true);
        }

        /// <summary>Pseudo-literais de familia/tipo sozinhas (sem parametros lidos).</summary>
        internal static CondicaoPeca PrimeiraQueCasaPorNome(
            string nomeFamilia, string nomeTipo, IList<CondicaoPeca> condicoes)
        {
            if (condicoes == null) return null;
            Extrator ex = (string nome, out string sv, out double? nv) =>
            {
                nv = null;
                if (string.Equals(nome, "Nome da familia", StringComparison.OrdinalIgnoreCase))
                { sv = nomeFamilia ?? ""; return true; }
                if (string.Equals(nome, "Tipo da familia", StringComparison.OrdinalIgnoreCase))
                { sv = nomeTipo ?? ""; return true; }
                // Because Sistema reads as empty here, contem with a non-empty target fails and
                // nao contem succeeds.
                if (string.Equals(nome, "Sistema", StringComparison.OrdinalIgnoreCase))
                { sv = ""; return true; } // nao lida nesta etapa
                // Every other parameter is unreadable at this stage, so its value rules evaluate
                // false.
                sv = null; return false;
            };
            // EhPseudoParametro serves as the existence predicate, so existe holds only for
            // pseudo-parameters.
            return _PrimeiraQueCasa(condicoes, ex, OperadoresCondicao.EhPseudoParametro, true);
        }

        // exigirFamilia=false afrouxa a ancora.
        private static CondicaoPeca _PrimeiraQueCasa(
            IList<CondicaoPeca> condicoes, Extrator ex, Func<string, bool> tem, bool exigirFamilia)
        {
            // List order is priority: when several conditions would match, the earliest one wins.
            foreach (CondicaoPeca c in condicoes)
            {
                // Conditions with no rules are skipped, so an empty rule list never matches every
                // piece.
                if (c == null || c.Regras == null || c.Regras.Count == 0) continue;
                // When the anchor is required, a condition without TagFamiliaNome is skipped even
                // if its rules would pass.
                if (exigirFamilia && string.IsNullOrWhiteSpace(c.TagFamiliaNome)) continue;
                if (Avalia(c, ex, tem))
                {
                    return c;
                }
            }
            return null;
        }

        private static bool Avalia(CondicaoPeca c, Extrator ex, Func<string, bool> tem)
        {
            // The first rule seeds the result, so the connector on Regras[0] is ignored.
            bool resultado = AvaliaRegra(c.Regras[0], ex, tem);
            // Rules fold left to right with no precedence, and every rule is evaluated. For
            // example, rules A, B(OU), C(E) give ((A || B) && C): A=false, B=true, C=true yields
            // true.
            for (int i = 1; i < c.Regras.Count; i++)
            {
                RegraPeca r = c.Regras[i];
                bool b = AvaliaRegra(r, ex, tem);
                // Any connector other than OU, including null or empty, acts as E.
                resultado = string.Equals(r.Conector, "OU", StringComparison.OrdinalIgnoreCase)
                    ? (resultado || b)   // OU
                    : (resultado && b);  // E (default)
            }
            return resultado;
        }

        private static bool AvaliaRegra(RegraPeca r, Extrator ex, Func<string, bool> tem)
        {
            // A malformed rule evaluates false, which sinks the whole condition under E and adds
            // nothing under OU.
            if (r == null || string.IsNullOrEmpty(r.Parametro) || string.IsNullOrEmpty(r.Operador)) return false;
            // The operator is trimmed. The existence pair is matched case-insensitively, but the
            // switch below is case-sensitive.
            string op = r.Operador.Trim();
            // Existencia: nao extrai valor — checa se o PARAMETRO existe no elemento.
            if (string.Equals(op, "existe", StringComparison.OrdinalIgnoreCase)
                || string.Equals(op, "nao existe", StringComparison.OrdinalIgnoreCase))
            {
                if (tem == null) return false;
                bool existe;
                // A throwing predicate makes both existe and nao existe false.
                try { existe = tem(r.Parametro.Trim()); } catch { return false; }
                return string.Equals(op, "existe", StringComparison.OrdinalIgnoreCase) ? existe : !existe;
            }
            // An unreadable value fails the rule for every value operator, including nao contem
            // and diferente de.
            if (!ex(r.Parametro, out string sVal, out double? nVal)) return false;
            // A null Valor is treated as an empty target.
            string alvo = (r.Valor ?? "").Trim();
            switch (op)
            {
                case "contem":
                    return IndexOfCi(sVal, alvo) >= 0;
                case "nao contem":
                    return IndexOfCi(sVal, alvo) < 0;
                case "e igual a":
                    // Numbers are compared only when the parameter has numeric storage and the
                    // target parses. For example, a 50 mm target becomes 50/304.8 ≈ 0.164042 ft
                    // and matches within the relative tolerance. Otherwise it falls back to
                    // case-insensitive NFC text equality, which for Double parameters compares
                    // against the formatted display text.
                    if (nVal.HasValue && TryParseDouble(alvo, out double alvoNum))
                        return AproximadamenteIgual(nVal.Value, ParaFeet(alvoNum, r.Unidade));
                    return string.Equals(Nfc(sVal), Nfc(alvo), StringComparison.OrdinalIgnoreCase);
                case "diferente de":
                    if (nVal.HasValue && TryParseDouble(alvo, out double difNum))
                        return !AproximadamenteIgual(nVal.Value, ParaFeet(difNum, r.Unidade));
                    return !string.Equals(Nfc(sVal), Nfc(alvo), StringComparison.OrdinalIgnoreCase);
                case "maior que":
                    // Ordered comparisons need numeric storage and a parseable target, so text
                    // parameters never match them.
                    return nVal.HasValue && TryParseDouble(alvo, out double maiorNum) && nVal.Value > ParaFeet(maiorNum, r.Unidade);
                case "menor que":
                    return nVal.HasValue && TryParseDouble(alvo, out double menorNum) && nVal.Value < ParaFeet(menorNum, r.Unidade);
                case "maior ou igual":
                    // The 1e-9 ft slack lets values that are equal after unit conversion still
                    // pass the inclusive comparisons.
                    return nVal.HasValue && TryParseDouble(alvo, out double majNum) && nVal.Value >= ParaFeet(majNum, r.Unidade) - 1e-9;
                case "menor ou igual":
                    return nVal.HasValue && TryParseDouble(alvo, out double menNum) && nVal.Value <= ParaFeet(menNum, r.Unidade) + 1e-9;
                default:
                    return false;
            }
        }

        // Pseudo-parametros de familia/tipo/sistema + leitura generica de parametro, com fallback de sistema injetado.
        private static bool ExtrairValor(
            Element elem, string nomeParametro, out string strVal, out double? numVal,
            Func<Element, string> sistema)
        {
            // Outputs start out null, so the early false return leaves nothing set.
            strVal = null;
            numVal = null;

            if (string.Equals(nomeParametro, "Nome da familia", StringComparison.OrdinalIgnoreCase))
            {
                // Elements that aren't family instances report an empty family name and type.
                strVal = (elem as FamilyInstance)?.Symbol?.Family?.Name ?? "";
                return true;
            }
            if (string.Equals(nomeParametro, "Tipo da familia", StringComparison.OrdinalIgnoreCase))
            {
                strVal = (elem as FamilyInstance)?.Symbol?.Name ?? "";
                return true;
            }
            if (string.Equals(nomeParametro, "Sistema", StringComparison.OrdinalIgnoreCase))
            {
                // Only a text-storage Sistema parameter on the instance counts. If it is missing
                // or empty, the injected resolver supplies the value, a throwing resolver yields
                // "", and Sistema is reported readable in every case.
                Parameter ps = elem.LookupParameter("Sistema");
                if (ps != null && ps.StorageType == StorageType.String)
                    strVal = ps.AsString() ?? "";
                else
                    strVal = "";
                if (string.IsNullOrEmpty(strVal) && sistema != null)
                {
                    try { strVal = sistema(elem) ?? ""; } catch { strVal = ""; }
                }
                return true;
            }

            Parameter p = null;
            // Only instance parameters are read here, while ExisteNoElemento also checks the type.
            // So existe can pass while a value rule on the same name fails.
            try { p = elem.LookupParameter(nomeParametro); } catch { }
            if (p == null || p.Definition == null) return false;

            try
            {
                // Integers fill numVal and invariant text. Doubles keep the raw internal value in
                // numVal and the display string in strVal when one is available.
                switch (p.StorageType)
                {
                    case StorageType.String:
                        strVal = p.AsString() ?? "";
                        return true;
                    case StorageType.Integer:
                        int iVal = p.AsInteger();
                        numVal = iVal;
                        strVal = iVal.ToString(CultureInfo.InvariantCulture);
                        return true;
                    case StorageType.Double:
                        double dVal = p.AsDouble();
                        numVal = dVal;
                        strVal = p.AsValueString() ?? dVal.ToString(CultureInfo.InvariantCulture);
                        return true;
                    case StorageType.ElementId:
                        ElementId id = p.AsElementId();
                        // ElementId parameters compare by the referenced element's name, or by ""
                        // when the id is invalid or no element is found.
                        Element e = (id != null && id != ElementId.InvalidElementId) ? elem.Document.GetElement(id) : null;
                        strVal = e?.Name ?? "";
                        return true;
                }
            }
            catch { }
            // Storage types not listed above, or a Revit exception, count as unreadable.
            return false;
        }

        private static int IndexOfCi(string hay, string needle)
        {
            if (hay == null) return -1;
            // An empty needle matches at position 0, so contem is true and nao contem false for
            // any readable value.
            if (string.IsNullOrEmpty(needle)) return 0;
            return Nfc(hay).IndexOf(Nfc(needle), StringComparison.OrdinalIgnoreCase);
        }

        // Normaliza p/ forma composta canonica (NFC). Sem isto, Equals/IndexOfCi dao falso negativo
        // silencioso com acentos decompostos.
        private static string Nfc(string s)
        {
            // Null becomes "", so comparisons treat null and empty alike.
            if (string.IsNullOrEmpty(s)) return s ?? "";
            // If normalization throws, for example on invalid code points, the input is returned
            // unchanged.
            try { return s.IsNormalized(System.Text.NormalizationForm.FormC) ? s : s.Normalize(System.Text.NormalizationForm.FormC); }
            catch { return s; }
        }

        private static bool TryParseDouble(string s, out double v)
        {
            // Invariant culture first, so "1.5" works. If it fails, commas become dots, so "1,5"
            // also reads as 1.5. Thousands separators are not accepted on the first try, so a
            // comma is always read as the decimal separator.
            if (double.TryParse(s, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out v)) return true;
            // Second try with commas replaced by dots, e.g. "1,5" -> "1.5" -> 1.5.
            if (double.TryParse(s?.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out v)) return true;
            v = 0; return false;
        }

        // Tolerancia relativa de 1e-6 (no minimo 1e-6 absoluto) p/ absorver o arredondamento de ponto flutuante.
        private static bool AproximadamenteIgual(double a, double b)
        {
            // Example: b = 1000 gives a tolerance of 0.001, while b = 0.1 falls back to the 1e-6
            // floor.
            double rel = Math.Max(1e-6, Math.Abs(b) * 1e-6);
            return Math.Abs(a - b) <= rel;
        }

        /// <summary>Converte o valor da condicao, na unidade declarada (mm, cm, m), p/ feet (unidade interna do Revit).</summary>
        private static double ParaFeet(double v, string unidade)
        {
            // The unit is trimmed and lowercased, so " MM " counts as mm; unknown or empty units
            // leave the value unchanged.
            switch ((unidade ?? "").Trim().ToLowerInvariant())
            {
                // Example: 100 mm -> 100/304.8 ≈ 0.328084 ft; 1 m -> 3.28083989501312 ft.
                case "mm": return v / 304.8;
                case "cm": return v / 30.48;
                case "m": return v * 3.28083989501312;
                default: return v; // feet: ja na escala interna
            }
        }
    }
}
