/*
 * Copies and compares trees made of string-keyed dictionaries, object lists and plain values.
 * Copiar recurses through dictionaries and lists and clones double arrays. Canonico turns any tree
 * into one deterministic text. Diferencas relies on that text: it treats two values as equal when
 * their canonical forms match, so key order and culture settings do not count as differences.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Artemis.BackEnd.Detalhamento.Cotas;

/// <summary>
/// Cópia e comparação estrutural de árvores de dicionários, listas e valores.
/// Dicionários e listas de objetos são copiados em profundidade; arrays de
/// double são clonados.
/// </summary>
public static class ArvoreJson
{
    public static object Copiar(object o)
    {
        if (o is Dictionary<string, object> d)
        {
            // Reusing the source comparer keeps key lookup rules, such as case-insensitivity, the
            // same in the copy.
            Dictionary<string, object> saida = new(d.Count, d.Comparer);
            foreach (KeyValuePair<string, object> item in d)
            {
                saida[item.Key] = Copiar(item.Value);
            }
            return saida;
        }

        if (o is List<object> l)
        {
            List<object> saida = new(l.Count);
            foreach (object item in l)
            {
                saida.Add(Copiar(item));
            }

            return saida;
        }

        if (o is double[] v)
        {
            // Doubles are value types, so the shallow array clone already gives an independent
            // copy.
            return v.Clone();
        }

        // Anything else is returned as is and stays shared with the source. This includes strings,
        // numbers and collection types other than those tested above.
        return o;
    }

    /// <summary>
    /// Forma canônica do valor: chaves ordenadas em ordinal, cultura invariante
    /// e o ponto flutuante no formato roundtrip "R".
    /// </summary>
    public static string Canonico(object o)
    {
        StringBuilder sb = new();
        void Escreve(object x)
        {
            switch (x)
            {
                case null:
                    sb.Append("null");
                    break;
                case string t:
                    sb.Append('"').Append(t.Replace(@"\", @"\\").Replace("\"", "\\\"")).Append('"');
                    break;
                case bool bo:
                    sb.Append(bo ? "true" : "false");
                    break;
                case double dd:
                    // "R" keeps every digit needed to read the value back, so 0.1 is written as
                    // 0.1 and values that differ in the last bit still get different texts.
                    sb.Append(dd.ToString("R", CultureInfo.InvariantCulture));
                    break;
                case int ii:
                    sb.Append(ii.ToString(CultureInfo.InvariantCulture));
                    break;
                case long ll:
                    sb.Append(ll.ToString(CultureInfo.InvariantCulture));
                    break;
                // This case must come before the IEnumerable case. Otherwise a dictionary would be
                // written as a list of key/value pairs, and the result would depend on insertion
                // order.
                case Dictionary<string, object> dic:
                    sb.Append('{');
                    bool pri = true;
                    // Ordinal sorting makes the output the same whatever order the keys were added
                    // in.
                    foreach (string k in new SortedSet<string>(dic.Keys, StringComparer.Ordinal))
                    {
                        if (!pri)
                        {
                            sb.Append(',');
                        }

                        pri = false;
                        sb.Append('"').Append(k).Append("\":");
                        Escreve(dic[k]);
                    }

                    sb.Append('}');
                    break;
                // Covers lists, double arrays and any other enumerable. Strings are caught
                // earlier, so they never reach this case.
                case System.Collections.IEnumerable enu:
                    sb.Append('[');
                    bool pri2 = true;
                    foreach (object item in enu)
                    {
                        if (!pri2)
                        {
                            sb.Append(',');
                        }

                        pri2 = false;
                        Escreve(item);
                    }

                    sb.Append(']');
                    break;
                default:
                    sb.Append(Convert.ToString(x, CultureInfo.InvariantCulture));
                    break;
            }
        }

        Escreve(o);
        return sb.ToString();
    }

    /// <summary>
    /// Quais chaves divergem entre dois envelopes, em ordem ordinal. Quando um
    /// dos lados é uma coleção, os dois tamanhos vão junto no texto.
    /// </summary>
    public static List<string> Diferencas(
        Dictionary<string, object> a,
        Dictionary<string, object> b,
        ICollection<string>? ignorar = null)
    {
        List<string> result = new();
        foreach (string chave in a.Keys.Union(b.Keys).OrderBy(k => k, StringComparer.Ordinal))
        {
            if (ignorar is not null && ignorar.Contains(chave))
            {
                continue;
            }

            // A key missing on one side yields null, so a missing key and a key holding null both
            // give "null" and are not reported.
            a.TryGetValue(chave, out object? av);
            b.TryGetValue(chave, out object? bv);
            if (Canonico(av) == Canonico(bv))
            {
                continue;
            }

            // -1 marks a value that is not a collection. For example, a list of 3 against a
            // missing key is reported as "key (3 x -1)".
            int ta = av is System.Collections.ICollection da ? da.Count : -1;
            int tb = bv is System.Collections.ICollection db ? db.Count : -1;
            result.Add(
                chave + (ta >= 0 || tb >= 0 ? " (" + ta + " x " + tb + ")" : "")
            );
        }

        return result;
    }
}
