/*
 * Assigns each pipe a water class (cold, hot or recirculation) by adding up weighted clue points
 * and accepting the top class only if it reaches a minimum score and beats the runner-up by a
 * margin. Each clue is read through accent-free substring and first-token rules. Classificar sums
 * the clue points into one tally and builds a readable trace. ClassesDaRede runs Classificar twice
 * over a node graph: first on each pipe element's own clues, then again with the classes of
 * neighboring pipes from the first pass added as a weak extra clue.
 */
using System;
using System.Collections.Generic;
using System.Text;
using static Artemis.BackEnd.Detalhamento.RedeFluxoVista;

namespace Artemis.BackEnd.Detalhamento
{
    // Classe da AGUA por NOTA. A classificacao e decidida por uma NOTA objetiva com limiar
    // minimo e MARGEM: a classe so e fixada se a melhor nota supera a segunda por uma folga.
    public static class ClasseDaAguaPorNota
    {
        /// <summary>
        /// The winning class needs at least this many points. Two strong clues (2+2) pass, but a
        /// single strong clue (2) does not.
        /// </summary>
        public const int NOTA_MINIMA = 3;
        /// <summary>
        /// The required lead over the second class. For example, Fria 4 against Quente 3 gives a
        /// lead of 1, so the result is Indefinida.
        /// </summary>
        public const int MARGEM = 2;

        /// <summary>
        /// Removes diacritics and lowercases, so "Água Fria" becomes "agua fria". FormD splits Á
        /// into A plus a combining mark, and NonSpacingMark characters are dropped. Null or empty
        /// input gives "".
        /// </summary>
        public static string SemAcento(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string n = s.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(n.Length);
            foreach (char ch in n)
            {
                var cat = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch);
                if (cat != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToLowerInvariant(ch));
            }
            return sb.ToString();
        }

        // Classe implicita no TEXTO (nome de rede, nome de sistema, familia, marca). Baixo peso.
        private static int ClasseDoTexto(string s0)
        {
            // Normalizing first lets the matches below use plain lowercase ASCII fragments.
            string s = SemAcento(s0);
            if (s.Length == 0) return (int)ClasseAgua.Indefinida;
            string[] partes = s.Split(new[] { ' ', '-', '_', '.', '(', ')', '/', ',', ';', ':' },
                StringSplitOptions.RemoveEmptyEntries);
            // The first token catches short prefixes such as "af-01" (prim "af" gives Fria)
            // without matching "af" inside other words.
            string prim = partes.Length != 0 ? partes[0] : "";
            // Recirculation is tested before hot, so a name containing both "quente" and
            // "recircul" is classed as Recirculacao.
            if (s.Contains("recircul") || prim == "rc") return (int)ClasseAgua.Recirculacao;
            if (s.Contains("quente") || s.Contains("hot") || prim == "aq" || prim == "agq")
                return (int)ClasseAgua.Quente;
            if (s.Contains("fria") || s.Contains("cold") || prim == "af" || prim == "agf")
                return (int)ClasseAgua.Fria;
            return (int)ClasseAgua.Indefinida;
        }

        // Classe pelo tipo do sistema do conector (DomesticColdWater / DomesticHotWater).
        private static int ClasseDoTipo(string tipo)
        {
            // This is an exact, case-sensitive match on the two type strings. Any other value
            // gives no clue.
            if (string.IsNullOrEmpty(tipo)) return (int)ClasseAgua.Indefinida;
            if (tipo == "DomesticHotWater") return (int)ClasseAgua.Quente;
            if (tipo == "DomesticColdWater") return (int)ClasseAgua.Fria;
            return (int)ClasseAgua.Indefinida;
        }

        // Classe pelo material. PVC sem rotulo NAO inclina.
        private static int ClasseDoMaterial(string mat)
        {
            string s = SemAcento(mat);
            if (s.Length == 0) return (int)ClasseAgua.Indefinida;
            // This must run before the "pvc" test because "cpvc" also contains "pvc". For example,
            // "CPVC" gives Quente, "PVC soldavel" gives Fria, and bare "PVC" gives Indefinida.
            if (s.Contains("cpvc") || s.Contains("cobre") || s.Contains("ppr") || s.Contains("aquatherm"))
                return (int)ClasseAgua.Quente;
            if (s.Contains("pvc") && (s.Contains("sold") || s.Contains("marrom") || s.Contains("fria")))
                return (int)ClasseAgua.Fria;
            return (int)ClasseAgua.Indefinida;
        }

        public sealed class Indicios
        {
            public int ClasseConector;    // 0 indef, 1 fria, 2 quente/recirc
            public int VizinhoAf;         // trechos AF adjacentes
            public int VizinhoAq;         // idem AQ
            public int VizinhoRc;         // idem RC
            public string Sistema = "";
            public string TipoSistema = "";
            public string Familia = "";
            public string Material = "";
            public string Coluna = "";
        }

        // Retorna a classe decidida e preenche o detalhe da leitura.
        public static int Classificar(Indicios i, out string detalhe)
        {
            // Keys are iterated in ascending order, which fixes how ties are resolved further
            // down.
            var pontos = new SortedDictionary<int, int>();   // classe -> nota total
            var sb = new StringBuilder();

            Action<string, int, int> soma = delegate(string nome, int cl, int pts)
            {
                // Indefinida clues add no points and leave no trace entry.
                if (cl == (int)ClasseAgua.Indefinida) return;
                int ja; pontos.TryGetValue(cl, out ja);
                pontos[cl] = ja + pts;
                sb.Append(nome).Append('=').Append(NomeClasse(cl)).Append('+').Append(pts).Append(' ');
            };

            // I1 nome de sistema
            soma("I1", ClasseDoTexto(i.Sistema), 2);
            // I2 tipo de sistema do conector
            soma("I2", ClasseDoTipo(i.TipoSistema), 2);
            // I3 classe do conector aproveitado (recirculacao no secundario conta como RC)
            int cc = ClasseDoTexto(i.Sistema);
            // Only connector values 1 and 2 count here. Value 2 becomes Recirculacao when the
            // system name reads as recirculation, otherwise Quente. Any other value scores
            // nothing.
            int i3 = i.ClasseConector == 1 ? (int)ClasseAgua.Fria
                   : i.ClasseConector == 2 ? (cc == (int)ClasseAgua.Recirculacao
                       ? (int)ClasseAgua.Recirculacao : (int)ClasseAgua.Quente)
                   : (int)ClasseAgua.Indefinida;
            soma("I3", i3, 2);
            // I4 familia do elemento (aquecedor => quente)
            string fam = SemAcento(i.Familia);
            // A boiler or heater family forces Quente. Otherwise the family name is read by the
            // same text rules as the system name.
            int i4 = (fam.Contains("boiler") || fam.Contains("aquecedor"))
                ? (int)ClasseAgua.Quente : ClasseDoTexto(i.Familia);
            soma("I4", i4, 1);
            // I5 material
            soma("I5", ClasseDoMaterial(i.Material), 1);
            // I6 coluna
            soma("I6", ClasseDoTexto(i.Coluna), 1);
            // I7 vizinhos (pista, nunca exigida)
            if (pontos.Count > 0)
            {
                // Neighbors are only added when some own clue already scored, so neighbors alone
                // never produce a class. Each class gains at most 1 point no matter how many
                // neighbors share it. A zero-point call still creates a key with 0, but a second
                // score of 0 can never block a winner that has at least NOTA_MINIMA points.
                soma("I7", (int)ClasseAgua.Fria, i.VizinhoAf > 0 ? 1 : 0);
                soma("I7", (int)ClasseAgua.Quente, i.VizinhoAq > 0 ? 1 : 0);
                soma("I7", (int)ClasseAgua.Recirculacao, i.VizinhoRc > 0 ? 1 : 0);
            }

            // The trace lists each clue as name=class+points, for example "I1=AF+2 I2=AF+2".
            detalhe = sb.ToString().TrimEnd();

            int melhor = 0, nMelhor = int.MinValue, nSegunda = int.MinValue;
            foreach (var kv in pontos)
            {
                // A tie with the current best goes to nSegunda because the comparison is strict,
                // so equal top scores fail MARGEM and give Indefinida.
                if (kv.Value > nMelhor) { nSegunda = nMelhor; nMelhor = kv.Value; melhor = kv.Key; }
                else if (kv.Value > nSegunda) nSegunda = kv.Value;
            }
            // melhor stays 0 when no clue scored. nSegunda stays int.MinValue when only one class
            // scored, and then the margin check is skipped.
            if (melhor == 0 || nMelhor < NOTA_MINIMA
                || (nSegunda != int.MinValue && (nMelhor - nSegunda) < MARGEM))
            {
                // The int.MinValue sentinels are reported as 0 in the trace.
                detalhe += $" => indefinida (nota {(nMelhor == int.MinValue ? 0 : nMelhor)}, segunda {(nSegunda == int.MinValue ? 0 : nSegunda)})";
                return (int)ClasseAgua.Indefinida;
            }
            detalhe += " => " + NomeClasse(melhor);
            return melhor;
        }

        public static string NomeClasse(int c)
        {
            switch (c)
            {
                case 1: return "AF";
                case 2: return "AQ";
                case 3: return "RC";
                case 4: return "INC";
                default: return "indef";
            }
        }

        // Visao da rede: decide a classe de cada ELEMENTO tubo, usando como pista a classe
        // dos tubos vizinhos ja classificados pelos proprios indicios.
        public static System.Collections.Generic.Dictionary<long, int> ClassesDaRede(Modelo m, Resultado R)
        {
            var decididos = new Dictionary<long, int>();
            // Returns an empty map when there is no graph to read.
            if (R == null || R.Tipo == null) return decididos;

            int nn = R.Tipo.Length;
            var adjN = new List<int>[nn];
            for (int k = 0; k < nn; k++) adjN[k] = new List<int>();
            // Builds an undirected adjacency list from the edge arrays A and B. A self-loop is
            // added only once.
            for (int k = 0; k < R.A.Length; k++) { adjN[R.A[k]].Add(R.B[k]); if (R.B[k] != R.A[k]) adjN[R.B[k]].Add(R.A[k]); }

            // Maps a node to its element, or null when the node's element id is not in the model.
            Func<int, Elem> E = delegate(int v)
            {
                Elem e; return m.Elems.TryGetValue(R.ElemDoNo[v], out e) ? e : null;
            };
            Func<Elem, Indicios> indOf = delegate(Elem e)
            {
                var i = new Indicios
                {
                    Sistema = e.NotaSistema ?? "",
                    Familia = e.NotaFamilia ?? "",
                    Material = e.NotaMaterial ?? "",
                    Coluna = e.NotaColuna ?? ""
                };
                // Takes the first connector that has a defined class and the first connector that
                // has a read system type. Later connectors do not override them.
                foreach (var c in e.Cons)
                {
                    if (i.ClasseConector == 0 && c.Classe != (int)ClasseAgua.Indefinida)
                        i.ClasseConector = c.Classe;
                    if (i.TipoSistema.Length == 0 && !string.IsNullOrEmpty(c.TipoLido))
                        i.TipoSistema = c.TipoLido;
                }
                return i;
            };

            // Primeira leitura: classe de cada tubo so pelos proprios indicios.
            var aprovados = new Dictionary<long, int>();
            for (int v = 0; v < nn; v++)
            {
                if (R.Tipo[v] != (int)NoTipo.Tubo) continue;
                Elem e = E(v);
                // An element can own several nodes, and only its first node is classified.
                if (e == null || aprovados.ContainsKey(e.Id)) continue;
                string det; aprovados[e.Id] = Classificar(indOf(e), out det);
            }
            // Segunda leitura: soma os vizinhos tubo ja classificados como pista.
            for (int ja = 0; ja < nn; ja++)
            {
                if (R.Tipo[ja] != (int)NoTipo.Tubo) continue;
                Elem e = E(ja);
                if (e == null || decididos.ContainsKey(e.Id)) continue;
                // Elements whose notes are all null are skipped, so they never appear in the
                // returned map.
                if (e.NotaSistema == null && e.NotaFamilia == null && e.NotaMaterial == null && e.NotaColuna == null) continue;

                var i = indOf(e);
                foreach (int outro in adjN[ja])
                {
                    // A neighbor counts only if it is a pipe node with exactly two adjacencies and
                    // its element has a first-pass class.
                    if (adjN[outro].Count != 2 || R.Tipo[outro] != (int)NoTipo.Tubo) continue;
                    int c;
                    if (!(E(outro) is Elem ve) || !aprovados.TryGetValue(ve.Id, out c)) continue;
                    if (c == (int)ClasseAgua.Fria) i.VizinhoAf++;
                    else if (c == (int)ClasseAgua.Quente) i.VizinhoAq++;
                    else if (c == (int)ClasseAgua.Recirculacao) i.VizinhoRc++;
                }
                // The final class comes from the element's own clues plus its neighbor counts. The
                // first-pass results in aprovados are used only as those neighbor clues.
                string det; decididos[e.Id] = Classificar(i, out det);
            }
            return decididos;
        }
    }
}
