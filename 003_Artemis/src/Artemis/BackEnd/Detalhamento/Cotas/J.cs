using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento.Cotas
{
    /// <summary>
    /// Leitura da arvore do JSON (Dictionary&lt;string, object&gt;, List&lt;object&gt;, double, string, bool, null)
    /// com as regras do Python: dict.get, verdade de um valor, listas de numeros.
    /// </summary>
    public static class J
    {
        /// <summary>d.get(chave, padrao).</summary>
        public static object Get(object d, string chave, object padrao = null)
        {
            return d is IDictionary<string, object> o && o.TryGetValue(chave, out var v) ? v : padrao;
        }

        /// <summary>O valor como dicionario (null quando nao e).</summary>
        public static Dictionary<string, object> Obj(object o)
        {
            if (o is Dictionary<string, object> d) return d;
            if (o is IDictionary<string, object> id) return new Dictionary<string, object>(id, StringComparer.Ordinal);
            return null;
        }

        /// <summary>O valor como lista: vazia quando ausente.</summary>
        public static List<object> Lista(object o)
        {
            if (o is List<object> l) return l;
            if (o is string || o == null) return new List<object>();
            if (o is IEnumerable e) return e.Cast<object>().ToList();
            return new List<object>();
        }

        public static List<object> Lista(object d, string chave) => Lista(Get(d, chave));

        /// <summary>bool(x) do Python.</summary>
        public static bool Verdade(object o)
        {
            switch (o)
            {
                case null: return false;
                case bool b: return b;
                case string s: return s.Length > 0;
                case double x: return x != 0;
                case int i: return i != 0;
                case long l: return l != 0;
                case ICollection c: return c.Count > 0;
            }
            return true;
        }

        public static double Num(object o)
        {
            switch (o)
            {
                case double d: return d;
                case bool b: return b ? 1 : 0;
                case string s: return double.Parse(s, CultureInfo.InvariantCulture);
                case null: throw new InvalidCastException("numero ausente");
            }
            return Convert.ToDouble(o, CultureInfo.InvariantCulture);
        }

        public static double Num(object d, string chave, double padrao) { var v = Get(d, chave); return v == null ? padrao : Num(v); }

        public static string Str(object d, string chave, string padrao) { var v = Get(d, chave); return v == null ? padrao : Py.Str(v); }

        /// <summary>Lista de numeros como vetor.</summary>
        public static double[] Vet(object o)
        {
            if (o is double[] a) return a;
            return Lista(o).Select(Num).ToArray();
        }

        /// <summary>Segmento [[x0, y0], [x1, y1]] (ou ja plano) como [x0, y0, x1, y1].</summary>
        public static double[] Seg(object o)
        {
            var l = Lista(o);
            if (l.Count == 2 && !(l[0] is double)) return Vet(l[0]).Concat(Vet(l[1])).ToArray();
            return Vet(o);
        }

        public static List<object> Par(double x, double y) => new List<object> { x, y };

        /// <summary>Copia rasa de um dicionario (null fica null).</summary>
        public static Dictionary<string, object> Copia(Dictionary<string, object> d)
            => d == null ? null : new Dictionary<string, object>(d, d.Comparer);

        /// <summary>Copia profunda da arvore.</summary>
        public static object Profunda(object o) => o == null ? null : ArvoreJson.Copiar(o);
    }
}
