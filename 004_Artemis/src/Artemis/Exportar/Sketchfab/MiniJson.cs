/*
 * Turns a tree of dictionaries, arrays and primitive values into a compact JSON string with no
 * whitespace. _Write checks the value's type in a fixed order and recurses into dictionaries and
 * enumerables, appending everything to one StringBuilder. Strings, numbers and booleans get JSON
 * literals, and all numbers are formatted with the invariant culture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Artemis.Exportar.Sketchfab
{
    // MiniJson — serializador mínimo, zero dependências externas.
    internal static class MiniJson
    {
        /// <summary>
        /// Returns the whole document as one string; the caller encodes it to bytes.
        /// </summary>
        public static string Serialize(object value)
        {
            var sb = new StringBuilder();
            _Write(sb, value);
            return sb.ToString();
        }

        // ── interno ────────────────────────────────────────────────────────────

        static void _Write(StringBuilder sb, object v)
        {
            // Null values anywhere in the tree become the JSON literal null.
            if (v == null) { sb.Append("null"); return; }

            // 1. string antes de IEnumerable — string é enumerável de char
            if (v is string s) { _WriteString(sb, s); return; }

            // 2. bool como literal JSON minúsculo
            if (v is bool b) { sb.Append(b ? "true" : "false"); return; }

            // 3. numéricos primitivos (decimal omitido de propósito, float/double separados)
            if (v is int i2)     { sb.Append(i2.ToString(CultureInfo.InvariantCulture)); return; }
            // Integers are written without quotes or a decimal point.
            if (v is long i3)    { sb.Append(i3.ToString(CultureInfo.InvariantCulture)); return; }
            if (v is uint i4)    { sb.Append(i4.ToString(CultureInfo.InvariantCulture)); return; }
            // float and double are checked separately so each keeps its own precision.
            if (v is float f)    { _WriteFloat(sb, f); return; }
            if (v is double d)   { _WriteDouble(sb, d); return; }

            // 4. IDictionary antes de IEnumerable — vira objeto JSON
            if (v is IDictionary dict)
            {
                // Any IDictionary becomes a JSON object; keys are written through ToString and the
                // entry order is the dictionary's enumeration order.
                sb.Append('{');
                var first = true;
                foreach (DictionaryEntry kv in dict)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    _WriteString(sb, kv.Key.ToString());
                    sb.Append(':');
                    _Write(sb, kv.Value);
                }
                sb.Append('}');
                return;
            }

            // 5. Array, List<object>, IEnumerable genérico (object[])
            if (v is IEnumerable en)
            {
                // Arrays, lists and any other enumerable become JSON arrays, with each item
                // written through the same checks.
                sb.Append('[');
                var first = true;
                foreach (var item in en)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    _Write(sb, item);
                }
                sb.Append(']');
                return;
            }

            // Fallback: toString (decimal, Guid, enums, etc.)
            if (v is decimal || v is short || v is ushort || v is byte || v is sbyte || v is ulong)
            { sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            // Any other type is written as a quoted string of its invariant text.
            _WriteString(sb, Convert.ToString(v, CultureInfo.InvariantCulture));
        }

        // Escapa aspas, barra invertida e caracteres de controle.
        static void _WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b");  break;
                    case '\f': sb.Append("\\f");  break;
                    case '\n': sb.Append("\\n");  break;
                    case '\r': sb.Append("\\r");  break;
                    case '\t': sb.Append("\\t");  break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("X4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // float/double em formato round-trip ("R"); NaN e infinito viram 0.
        static void _WriteFloat(StringBuilder sb, float f)
        {
            // JSON has no NaN or Infinity, so such values are written as 0.
            if (float.IsNaN(f) || float.IsInfinity(f)) { sb.Append('0'); return; }
            sb.Append(f.ToString("R", CultureInfo.InvariantCulture));
        }

        static void _WriteDouble(StringBuilder sb, double d)
        {
            if (double.IsNaN(d) || double.IsInfinity(d)) { sb.Append('0'); return; }
            // "R" keeps enough digits to read the same value back, e.g. 0.1 stays "0.1".
            sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
        }
    }
}
