/*
 * Builds a tree of board groups from each entry's list of folder names, then sorts the tree and
 * fills in totals. Montar walks each entry's folders through _Filho, which finds or creates one
 * child per folder. A single appearance counter is shared across the whole build. Sorting and
 * totalling run only after every entry is placed, so Total reflects the finished tree. Pranchas,
 * Contar and Descrever then read the tree depth-first, with an optional filter on entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Artemis.FrontEnd.ExportarPranchasFE
{
    /// <summary>Constrói a árvore de «grupos» das pranchas a partir das pastas de cada prancha.</summary>
    public static class GruposPranchasRegra
    {
        public const string NOME_SEM_GRUPO = "Sem grupo";
        /// <summary>
        /// Joins path segments in Chave, so a node's key holds its whole path from the root.
        /// </summary>
        private const char SEP = '\x1F';
        public static NoGrupoPranchas Montar(IEnumerable<PranchaEntrada> entradas)
        {
            NoGrupoPranchas raiz = new NoGrupoPranchas();
            List<PranchaEntrada> lista = (entradas ?? Enumerable.Empty<PranchaEntrada>()).Where(e => e != null).ToList();

            // When no entry has any non-blank folder, the entries stay flat on the root and no
            // child nodes are created.
            if (!lista.Any(e => e.Pastas != null && e.Pastas.Any(p => !string.IsNullOrWhiteSpace(p))))
            {
                raiz.Pranchas.AddRange(lista);
                raiz.Total = lista.Count;
                return raiz;
            }

            int ordem = 0;
            foreach (PranchaEntrada e in lista)
            {
                NoGrupoPranchas atual = raiz;
                // An entry with no usable folder goes under a single top-level «Sem grupo» node. A
                // blank segment inside a path makes a «Sem grupo» node at that depth.
                if (e.Pastas == null || !e.Pastas.Any(p => !string.IsNullOrWhiteSpace(p)))
                {
                    // ordem is passed by ref so every new node in the build gets the next number.
                    // _Ordenar later uses that number as the final tie-break.
                    atual = _Filho(raiz, null, ref ordem);
                }
                else
                {
                    foreach (string p in e.Pastas)
                        atual = _Filho(atual, string.IsNullOrWhiteSpace(p) ? null : p, ref ordem);
                }
                atual.Pranchas.Add(e);
            }

            _Ordenar(raiz);
            _Totalizar(raiz);
            return raiz;
        }
        public static bool TemGrupos(NoGrupoPranchas raiz) => raiz != null && raiz.Filhos.Count > 0;
        public static IEnumerable<PranchaEntrada> Pranchas(NoGrupoPranchas no,
                                                           Func<PranchaEntrada, bool> filtro = null)
        {
            // Children are yielded before the node's own entries. The filter only skips entries
            // and never prunes a subtree.
            if (no == null) yield break;
            foreach (NoGrupoPranchas f in no.Filhos)
                foreach (var p in Pranchas(f, filtro)) yield return p;
            foreach (PranchaEntrada e in no.Pranchas)
                if (filtro == null || filtro(e)) yield return e;
        }
        public static int Contar(NoGrupoPranchas no, Func<PranchaEntrada, bool> filtro = null)
            => Pranchas(no, filtro).Count();
        private static NoGrupoPranchas _Filho(NoGrupoPranchas pai, string nome, ref int ordem)
        {
            // A no-group node matches any existing no-group sibling, whatever its name. Named
            // nodes match only by exact ordinal name.
            bool semGrupo = nome == null;
            foreach (NoGrupoPranchas f in pai.Filhos)
                if (f.SemGrupo == semGrupo && (semGrupo || string.Equals(f.Nome, nome, StringComparison.Ordinal)))
                    return f;
            NoGrupoPranchas novo = new NoGrupoPranchas
            {
                Nome = semGrupo ? NOME_SEM_GRUPO : nome,
                SemGrupo = semGrupo,
                Nivel = pai.Nivel + 1,
                Chave = pai.Chave + SEP + (semGrupo ? "\0" : nome),
                OrdemAparicao = ordem++
            };
            pai.Filhos.Add(novo);
            return novo;
        }
        private static void _Ordenar(NoGrupoPranchas no)
        {
            // No-group nodes go last. The others sort by natural name order, and equal names keep
            // their first-appearance order.
            List<NoGrupoPranchas> ordenados = no.Filhos
                .OrderBy(f => f.SemGrupo ? 1 : 0)
                .ThenBy(f => f.Nome, System.Collections.Generic.Comparer<string>.Create(CompararNatural))
                .ThenBy(f => f.OrdemAparicao)
                .ToList();
            no.Filhos.Clear();
            no.Filhos.AddRange(ordenados);
            foreach (NoGrupoPranchas f in no.Filhos) _Ordenar(f);
        }
        private static int _Totalizar(NoGrupoPranchas no)
        {
            int t = no.Pranchas.Count;
            foreach (NoGrupoPranchas f in no.Filhos) t += _Totalizar(f);
            no.Total = t;
            return t;
        }
        private static readonly System.Globalization.CompareInfo _CI = _Cultura();
        static System.Globalization.CompareInfo _Cultura()
        {
            // If the culture is not available, the current culture's comparison is used instead.
            try { return System.Globalization.CultureInfo.GetCultureInfo("pt-BR").CompareInfo; }
            catch { return System.Globalization.CultureInfo.CurrentCulture.CompareInfo; }
        }
        public static int CompararNatural(string a, string b)
        {
            a = a ?? ""; b = b ?? "";
            int i = 0, j = 0;
            // Each pass reads one run of digits or non-digits from each string. A run always holds
            // at least one character, so the loop always advances.
            while (i < a.Length && j < b.Length)
            {
                bool numA = char.IsDigit(a[i]), numB = char.IsDigit(b[j]);
                int ini = i, jni = j;
                while (i < a.Length && char.IsDigit(a[i]) == numA) i++;
                while (j < b.Length && char.IsDigit(b[j]) == numB) j++;

                string sa = a.Substring(ini, i - ini), sb = b.Substring(jni, j - jni);
                int cmp;
                if (numA && numB)
                {
                    // Numbers are compared by value without parsing, so they cannot overflow.
                    // Leading zeros are dropped and the shorter number is the smaller. For
                    // example, "a2" against "a10" gives lengths 1 and 2, so "a2" sorts first.
                    string na = sa.TrimStart('0'), nb = sb.TrimStart('0');
                    cmp = na.Length != nb.Length ? na.Length.CompareTo(nb.Length)
                                                 : string.CompareOrdinal(na, nb);
                }
                else
                    cmp = _CI.Compare(sa, sb, System.Globalization.CompareOptions.IgnoreCase);

                if (cmp != 0) return cmp;
            }
            // If one string runs out, the one with more text left sorts after. Strings that still
            // tie, such as "007" and "7", fall back to ordinal order so the result is
            // deterministic.
            int rest = (a.Length - i).CompareTo(b.Length - j);
            return rest != 0 ? rest : string.CompareOrdinal(a, b);
        }
        public static string Descrever(NoGrupoPranchas raiz, Func<PranchaEntrada, bool> filtro = null)
        {
            var sb = new System.Text.StringBuilder();
            _Descrever(raiz, filtro, sb);
            return sb.ToString().TrimEnd();
        }
        private static void _Descrever(NoGrupoPranchas no, Func<PranchaEntrada, bool> filtro, System.Text.StringBuilder sb)
        {
            // Only nodes with Nivel of zero or more print a line. A node with negative Nivel and
            // no children lists its entries flat.
            if (no.Nivel >= 0)
            {
                int n = Contar(no, filtro);
                // A node with no matching entries anywhere below it is skipped together with its
                // whole subtree.
                if (n == 0) return;
                sb.Append(new string(' ', 2 * no.Nivel)).Append(no.Nome)
                  .Append(" (").Append(n == no.Total ? n.ToString() : (n + "/" + no.Total)).Append(")");
                List<string> nums = no.Pranchas.Where(e => filtro == null || filtro(e))
                                          .Select(e => e.Numero).ToList();
                if (nums.Count > 0) sb.Append(": ").Append(string.Join(",", nums));
                sb.Append('\n');
            }
            else if (no.Filhos.Count == 0)
            {
                sb.Append("(sem grupos): ")
                  .Append(string.Join(",", no.Pranchas.Where(e => filtro == null || filtro(e))
                                                       .Select(e => e.Numero)))
                  .Append('\n');
                return;
            }
            foreach (NoGrupoPranchas f in no.Filhos) _Descrever(f, filtro, sb);
        }
    }
}
