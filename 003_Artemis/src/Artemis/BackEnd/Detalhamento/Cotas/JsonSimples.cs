/*
 * Converts JSON text into a tree of Dictionary<string, object>, List<object>, double, string, bool
 * and null, and writes such a tree back as UTF-8 JSON text. Parse walks the JsonDocument
 * recursively through _Valor, and Escrever drives a Utf8JsonWriter through _Escrever, which picks
 * the output form from each node's runtime type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Artemis.BackEnd.Detalhamento.Cotas
{
    /// <summary>JSON para a arvore de Dictionary&lt;string, object&gt; / List&lt;object&gt; / double / string / bool / null, e de volta.</summary>
    public static class JsonSimples
    {
        public static object Parse(string texto)
        {
            // _Valor copies every value into new objects before the document is disposed, so the
            // returned tree holds no JsonElement.
            using (var doc = JsonDocument.Parse(texto)) return _Valor(doc.RootElement);
        }

        private static object _Valor(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var d = new Dictionary<string, object>(StringComparer.Ordinal);
                    foreach (var p in e.EnumerateObject()) d[p.Name] = _Valor(p.Value);
                    return d;
                case JsonValueKind.Array:
                    var l = new List<object>();
                    foreach (var x in e.EnumerateArray()) l.Add(_Valor(x));
                    return l;
                case JsonValueKind.String: return e.GetString();
                // Every number, integers included, becomes a double.
                case JsonValueKind.Number: return e.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
            }
            // Null, and any other value kind, yields null.
            return null;
        }

        public static string Escrever(object o, bool indentar)
        {
            var ms = new MemoryStream();
            // The using block disposes the writer, which flushes it, before ms.ToArray reads the
            // bytes.
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = indentar })) _Escrever(w, o);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        private static void _Escrever(Utf8JsonWriter w, object o)
        {
            switch (o)
            {
                case null: w.WriteNullValue(); return;
                case string s: w.WriteStringValue(s); return;
                case bool b: w.WriteBooleanValue(b); return;
                // JSON has no NaN or infinity literals, so these are written as raw tokens with
                // validation turned off.
                case double x when double.IsNaN(x) || double.IsInfinity(x): w.WriteRawValue(Py.Repr(x) == "nan" ? "NaN" : (x > 0 ? "Infinity" : "-Infinity"), true); return;
                // Dictionaries are matched before IEnumerable, so they become JSON objects rather
                // than arrays of key/value pairs.
                case IDictionary<string, object> d:
                    w.WriteStartObject();
                    foreach (var kv in d) { w.WritePropertyName(kv.Key); _Escrever(w, kv.Value); }
                    w.WriteEndObject(); return;
                // Other numeric-like values, such as int or long, are converted to double and
                // formatted by Py.Str.
                case IConvertible c when !(o is string) && !(o is char):
                    w.WriteRawValue(Py.Str(Convert.ToDouble(c, CultureInfo.InvariantCulture)), true); return;
                case IEnumerable e:
                    w.WriteStartArray();
                    foreach (var x in e) _Escrever(w, x);
                    w.WriteEndArray(); return;
            }
            // Anything left, such as a char, is written as its ToString text.
            w.WriteStringValue(o.ToString());
        }
    }
}
