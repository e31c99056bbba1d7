/*
 * Decision rules over plain strings, ids and parallel lists: whether a column already has a name,
 * and which vertical direction (SOBE, DESCE or PASSA) it carries. Each helper settles one
 * question. When it cannot decide, it returns null, an empty list or zero, so results chain with
 * ?? as SentidoDaCondicional does. Directions are resolved from words in the type name, by
 * majority across views, or by the highest plan level. Id sets record whether a conditional column
 * was decided by tag or by limit, and ReescritoPelaPrumada moves an id from the first set to the
 * second.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Artemis.BackEnd.Detalhamento
{
    // Regras puras sobre colunas já nomeadas e sobre o sentido
    // (SOBE / DESCE / PASSA) lido de tags, nomes de tipo e plantas.
    public static class ColunaJaNomeada
    {
        // Motivo de a coluna já ter nome, ou null se não tem.
        public static string PorQue(string valorDoNome, bool campoDeColuna, bool valorEhDoPluginPelaSigla,
            IEnumerable<string> valoresLidosPelaTagDoUsuario)
        {
            // Returns "a" when the name is non-blank and either flag marks it as a column field or
            // a plugin value; the non-short-circuit | gives the same result as ||.
            if (!string.IsNullOrWhiteSpace(valorDoNome) && (campoDeColuna | valorEhDoPluginPelaSigla))
                return "a";
            // Otherwise, any non-blank value read by the user's tag yields "b"; null or all-blank
            // values fall through to null.
            if (valoresLidosPelaTagDoUsuario != null)
            {
                foreach (var valor in valoresLidosPelaTagDoUsuario)
                {
                    if (!string.IsNullOrWhiteSpace(valor)) return "b";
                }
            }
            return null;
        }

        public static bool EntraCondicional(bool tagueadaEmOutraVista, string porQueTemNome)
        {
            // Requires both conditions: the column is tagged in another view, and PorQue gave a
            // non-empty reason.
            return tagueadaEmOutraVista && !string.IsNullOrEmpty(porQueTemNome);
        }

        // Valores do tubo nos campos provados da família; basta um campo provado
        // vazio no tubo para não valer nada.
        public static List<string> LidosPelasTags(IList<string> campoProvadoPorFamilia, IList<string> valorNoTubo)
        {
            var lidos = new List<string>();
            // The lists are parallel by index, so lengths that differ, or an empty field list,
            // give no values.
            if (campoProvadoPorFamilia == null || valorNoTubo == null
                || campoProvadoPorFamilia.Count == 0 || campoProvadoPorFamilia.Count != valorNoTubo.Count)
                return lidos;

            int provados = 0;
            for (int i = 0; i < campoProvadoPorFamilia.Count; i++)
            {
                // A blank entry means the family has no proven field at that index, so it is
                // skipped. For example, fields ["X","","Y"] with values ["1","9","2"] read
                // ["1","2"], and a blank third value returns an empty list.
                if (string.IsNullOrWhiteSpace(campoProvadoPorFamilia[i])) continue;
                provados++;
                if (string.IsNullOrWhiteSpace(valorNoTubo[i])) return new List<string>();
                lidos.Add(valorNoTubo[i]);
            }
            // Having no proven field at all also means nothing was read.
            if (provados <= 0) return new List<string>();
            return lidos;
        }

        // Sentido pelas palavras do nome do tipo, sem acento nem caixa; palavras
        // de sentidos diferentes se anulam.
        public static string SentidoPeloNomeDoTipo(string nomeTipo)
        {
            if (string.IsNullOrWhiteSpace(nomeTipo)) return null;

            var sb = new StringBuilder();
            // FormD splits accented letters into a base letter plus a combining mark, which the
            // next line drops, so an accented "SÓBE" matches "sobe". Every non-letter, digits
            // included, becomes a word break.
            string decomposto = nomeTipo.Normalize(NormalizationForm.FormD);
            foreach (char ch in decomposto)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
                sb.Append(char.IsLetter(ch) ? char.ToLowerInvariant(ch) : ' ');
            }

            string sentido = null;
            foreach (var palavra in sb.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only whole words match: "sobe" counts, but "sobem" or "subida" do not.
                string s = palavra == "sobe" ? "SOBE"
                    : palavra == "desce" ? "DESCE"
                    : palavra == "passa" ? "PASSA"
                    : null;
                if (s == null) continue;
                // Two different direction words cancel out to null, as in "Coluna Sobe/Desce";
                // repeats of the same word are fine.
                if (sentido != null && sentido != s) return null;
                sentido = s;
            }
            return sentido;
        }

        // Sentido da maioria nas plantas; sem maioria clara, o das outras vistas.
        public static string SentidoDasTagsDeFora(IList<string> sentidosEmPlanta, IList<string> sentidosEmOutras)
        {
            string Maioria(IList<string> lista)
            {
                // Counts the non-empty entries and returns the most frequent one, or null on a tie
                // at the top. For example, SOBE,DESCE is a tie, while SOBE,SOBE,DESCE gives SOBE.
                if (lista == null) return null;
                var contagem = new Dictionary<string, int>();
                foreach (var s in lista)
                {
                    if (string.IsNullOrEmpty(s)) continue;
                    int n;
                    contagem.TryGetValue(s, out n);
                    contagem[s] = n + 1;
                }
                string melhor = null;
                int max = 0;
                bool empate = false;
                foreach (var kv in contagem)
                {
                    // A later, larger count clears an earlier tie, so the flag reflects only ties
                    // at the final maximum.
                    if (kv.Value > max) { melhor = kv.Key; max = kv.Value; empate = false; }
                    else if (kv.Value == max) empate = true;
                }
                return empate ? null : melhor;
            }

            // Sentidos from the other views are consulted only when the plan views give no clear
            // majority.
            return Maioria(sentidosEmPlanta) ?? Maioria(sentidosEmOutras);
        }

        public static bool CondicionalValeNaVista(bool ehPlanta)
        {
            // Conditional entries count only in views that are not plans.
            return !ehPlanta;
        }

        public static void ReescritoPelaPrumada(ISet<long> pelaTag, ISet<long> peloLimite, long id)
        {
            // Moves an id from the tag-decided set to the limit-decided set; a null set is simply
            // left alone.
            if (pelaTag != null) pelaTag.Remove(id);
            if (peloLimite != null) peloLimite.Add(id);
        }

        // Condicionais distintas: [0] pelo limite, [1] pela tag, [2] restantes.
        public static int[] ContagemDoSentidoD369(IEnumerable<long> condicionais, IEnumerable<long> pelaTag,
            IEnumerable<long> peloLimite)
        {
            // Ids are deduplicated first. An id present in both sets counts under limit, because
            // that check comes first.
            var contagem = new int[3];
            if (condicionais == null) return contagem;

            var setTag = pelaTag != null ? new HashSet<long>(pelaTag) : new HashSet<long>();
            var setLimite = peloLimite != null ? new HashSet<long>(peloLimite) : new HashSet<long>();
            foreach (long id in new HashSet<long>(condicionais))
            {
                if (setLimite.Contains(id)) contagem[0]++;
                else if (setTag.Contains(id)) contagem[1]++;
                else contagem[2]++;
            }
            return contagem;
        }

        public static int QuantasAindaCondicionais(IEnumerable<long> pelaTag, IEnumerable<long> condicionais)
        {
            // Counts the distinct tag-decided ids that are still in the conditional set; null
            // inputs give 0.
            if (pelaTag == null || condicionais == null) return 0;
            var setCond = new HashSet<long>(condicionais);
            int n = 0;
            foreach (long id in new HashSet<long>(pelaTag))
            {
                if (setCond.Contains(id)) n++;
            }
            return n;
        }

        public static string SentidoDaCondicional(string sentidoDoLimite, string sentidoDaTagFora, string sentidoDaRede)
        {
            // The first non-null value wins, in the order limit, outside tag, network; an empty
            // string is non-null and still wins.
            return sentidoDoLimite ?? sentidoDaTagFora ?? sentidoDaRede;
        }

        // Plantas concordam: esse sentido. Discordam: vale o das plantas no nível
        // mais alto, se lá houver consenso.
        public static string SentidoPelasPlantas(IList<string> sentidoPorVista, IList<double> nivelPorVista)
        {
            if (sentidoPorVista == null || nivelPorVista == null) return null;

            string primeiro = null;
            bool divergem = false;
            double nivelMax = double.NegativeInfinity;
            int comSentido = 0;
            // Only indices present in both lists are read, and the top level is taken only over
            // views that have a direction.
            for (int i = 0; i < sentidoPorVista.Count && i < nivelPorVista.Count; i++)
            {
                if (string.IsNullOrEmpty(sentidoPorVista[i])) continue;
                comSentido++;
                if (primeiro == null) primeiro = sentidoPorVista[i];
                else if (primeiro != sentidoPorVista[i]) divergem = true;
                if (nivelPorVista[i] > nivelMax) nivelMax = nivelPorVista[i];
            }
            if (comSentido == 0) return null;
            if (!divergem) return primeiro;

            string doTopo = null;
            for (int i = 0; i < sentidoPorVista.Count && i < nivelPorVista.Count; i++)
            {
                if (string.IsNullOrEmpty(sentidoPorVista[i])) continue;
                // The 1e-6 tolerance treats nearly equal levels as the same top level. For
                // example, SOBE at 0, DESCE at 3 and SOBE at 5 give SOBE, but with levels 0, 3 and
                // 3 the top views disagree and the result is null.
                if (Math.Abs(nivelPorVista[i] - nivelMax) > 1e-6) continue;
                if (doTopo == null) doTopo = sentidoPorVista[i];
                else if (doTopo != sentidoPorVista[i]) return null;
            }
            return doTopo;
        }

        // Pares (chave, valor) editáveis e preenchidos, sem chave repetida.
        public static List<KeyValuePair<string, string>> CamposParaProva(IList<string> chaves, IList<string> valores,
            IList<bool> somenteLeitura)
        {
            var campos = new List<KeyValuePair<string, string>>();
            if (chaves == null || valores == null) return campos;

            // Keys compare case-insensitively, and the first usable occurrence wins.
            var vistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < chaves.Count && i < valores.Count; i++)
            {
                // A missing read-only flag, whether from a shorter or a null list, counts as
                // editable.
                if (somenteLeitura != null && i < somenteLeitura.Count && somenteLeitura[i]) continue;
                string chave = chaves[i] ?? "";
                string valor = valores[i];
                // The key is recorded only once its value is usable, so a blank first occurrence
                // does not block a later filled one with the same key.
                if (chave.Length != 0 && !string.IsNullOrWhiteSpace(valor) && vistas.Add(chave))
                    campos.Add(new KeyValuePair<string, string>(chave, valor));
            }
            return campos;
        }

        public static string CampoProvado(string tagText, IList<KeyValuePair<string, string>> lista)
        {
            return Artemis.Shared.NumeracaoPorPeca.CandidatoPorTexto(tagText, lista);
        }

        public static bool InteiroNoRecorte(double v0, double v1, double vMin, double vMax)
        {
            // The order of the endpoints does not matter and the bounds are inclusive; for
            // example, 5 and 2 within 1..6 is true, while 7 and 2 is false.
            double menor = Math.Min(v0, v1);
            double maior = Math.Max(v0, v1);
            return menor >= vMin && maior <= vMax;
        }
    }
}
