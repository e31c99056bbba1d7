/*
 * Parses JSON text into plain .NET objects by recursive descent. Ler starts a shared cursor at
 * zero, and Valor looks at the next non-space character to hand off to Objeto, Lista, Texto or
 * Numero. Objeto and Lista call Valor back for each member. Every reader takes the cursor by ref
 * and leaves it just past what it consumed, so the next reader continues from there, and malformed
 * input ends in a FormatException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Artemis.FrontEnd.Suporte.Tutoriais {

    /// <summary>
    /// Leitor de JSON escrito na mão: objetos viram Dictionary&lt;string,object&gt;, listas viram List&lt;object&gt;,
    /// texto vira string, número vira double, e verdadeiro/falso/nulo vêm como bool/null.
    /// Escrito assim porque um assembly do Revit não pode conflitar com outro já carregado.
    /// </summary>
    public static class JsonMini {

        public static object Ler(string s) {
            int i = 0;
            object v = Valor(s, ref i);
            Espaco(s, ref i);
            return v;
        }

        private static void Espaco(string s, ref int i) {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        private static object Valor(string s, ref int i) {
            Espaco(s, ref i);
            if (i >= s.Length) throw new FormatException("JSON terminou cedo");
            char c = s[i];
            if (c == '{') return Objeto(s, ref i);
            if (c == '[') return Lista(s, ref i);
            if (c == '"') return Texto(s, ref i);
            // Literals are matched by an exact ordinal comparison of the whole word, so true
            // advances four characters. Anything that is not one of these falls to Numero, which
            // throws when not even one number character follows.
            if (c == 't' && string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (c == 'f' && string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (c == 'n' && string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
            return Numero(s, ref i);
        }

        /// <summary>
        /// Expects the cursor on '{'. Each key must be a quoted string followed by ':', and a
        /// repeated key keeps the last value because d[k] overwrites it.
        /// </summary>
        private static Dictionary<string, object> Objeto(string s, ref int i) {
            var d = new Dictionary<string, object>();
            i++; // {
            Espaco(s, ref i);
            if (i < s.Length && s[i] == '}') { i++; return d; }
            while (true) {
                Espaco(s, ref i);
                string k = Texto(s, ref i);
                Espaco(s, ref i);
                if (i >= s.Length || s[i] != ':') throw new FormatException("JSON: ':' esperado em " + i);
                i++;
                d[k] = Valor(s, ref i);
                Espaco(s, ref i);
                // A comma restarts the loop for the next member; any other character ends it and
                // must then be the closing brace.
                if (i < s.Length && s[i] == ',') { i++; continue; }
                break;
            }
            if (i < s.Length && s[i] == '}') { i++; return d; }
            throw new FormatException("JSON: ',' ou '}' esperado em " + i);
        }

        private static List<object> Lista(string s, ref int i) {
            var l = new List<object>();
            i++; // [
            Espaco(s, ref i);
            if (i < s.Length && s[i] == ']') { i++; return l; }
            while (true) {
                l.Add(Valor(s, ref i));
                Espaco(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                break;
            }
            if (i < s.Length && s[i] == ']') { i++; return l; }
            throw new FormatException("JSON: ',' ou ']' esperado em " + i);
        }

        /// <summary>
        /// Expects the cursor on the opening quote and returns at the next unescaped quote, leaving
        /// the cursor just after it; running out of input first throws.
        /// </summary>
        private static string Texto(string s, ref int i) {
            if (s[i] != '"') throw new FormatException("JSON: '\"' esperado em " + i);
            i++;
            StringBuilder b = new StringBuilder();
            while (i < s.Length) {
                char c = s[i++];
                if (c == '"') return b.ToString();
                if (c == '\\') {
                    char e = s[i++];
                    switch (e) {
                        case 'n': b.Append('\n'); break;
                        case 't': b.Append('\t'); break;
                        case 'r': b.Append('\r'); break;
                        case 'b': b.Append('\b'); break;
                        case 'f': b.Append('\f'); break;
                        case 'u':
                            b.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                            i += 4;
                            break;
                        default: b.Append(e); break; // \" \\ \/
                    }
                } else b.Append(c);
            }
            throw new FormatException("JSON: texto sem fim");
        }

        /// <summary>
        /// Takes the longest run of sign, digit, dot and exponent characters and lets double.Parse
        /// with the invariant culture decide whether it is a number, so -1.5e3 gives 1500 whatever
        /// the machine's decimal separator.
        /// </summary>
        private static double Numero(string s, ref int i) {
            int ini = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (i == ini) throw new FormatException("JSON: valor inválido em " + i);
            return double.Parse(s.Substring(ini, i - ini), NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
