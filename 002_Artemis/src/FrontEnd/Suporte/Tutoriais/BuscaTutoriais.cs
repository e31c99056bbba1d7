/*
 * Searches the tutorial data for a free-text question and returns ranked tutorials, recipes
 * (receitas) and steps (passos). Pesquisar keeps one Motor per TutoriaisDados instance. The Motor
 * builds an index of normalized entries and a vocabulary once, in its constructor. Each query then
 * becomes a list of terms: abbreviations are expanded, glued words split, loose numbers dropped,
 * typos corrected against the vocabulary and synonyms added, plus any intentions found. Entries
 * are scored by term hits and title matches, boosted for concept and "where is" questions,
 * filtered to those with all terms (or, when few, half or an intention), and the top 16 copied
 * out. UltimoErro is overwritten on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Artemis.FrontEnd.Suporte.Tutoriais
{
    /// <summary>
    /// Busca dos tutoriais: normaliza a pergunta, corrige erros de digitação, expande sinônimos e
    /// intenções e ordena tutoriais, receitas e passos por relevância.
    /// O TutId/CapId (e PassoIndice) são os que ControleNavegacao já entende.
    /// </summary>
    public static class BuscaTutoriais
    {
        // Último erro de uma busca ("Tipo: mensagem"): diagnóstico para a faixa de status. Null
        // quando a última busca correu bem.
        public static string UltimoErro;

        /// <summary>
        /// Retorna o que achou, ou um ResultadoBusca VAZIO se nada casou ou se a busca falhou.
        /// </summary>
        public static ResultadoBusca Pesquisar(TutoriaisDados dados, string pergunta)
        {
            // Cleared first so an error from an earlier call is not reported after this one.
            UltimoErro = null;
            // Null data gives an empty result without setting UltimoErro.
            if (dados == null) return new ResultadoBusca();
            try
            {
                // The Motor is built only on the first search for this data instance and reused
                // afterwards. If building it throws, the catch below turns that into an empty
                // result.
                var motor = _motores.GetValue(dados, d => new Motor(d));
                return motor.Pesquisar(pergunta);
            }
            catch (Exception exc)
            {
                // Nenhuma exceção escapa pro chamador.
                UltimoErro = exc.GetType().Name + ": " + exc.Message;
                return new ResultadoBusca();
            }
        }

        /// <summary>Minúsculas, sem marcas HTML, sem acentos e sem hífens.</summary>
        internal static string Norm(string s)
        {
            // Null or empty input gives "", so callers never get null.
            if (string.IsNullOrEmpty(s)) return "";
            // Tags become a space rather than nothing, so words on either side of a tag stay
            // apart. Example: "Ação" is lowercased to "ação", NFD splits it into base letters plus
            // combining marks, and the loop below leaves "acao".
            var baixo = Nfd(_tags.Replace(s, " ").ToLowerInvariant()).ToLowerInvariant();
            var sb = new StringBuilder(baixo.Length);
            foreach (var c in baixo)
            {
                // U+0300–U+036F is the combining diacritical marks block; after NFD, dropping
                // these removes the accents.
                if (c >= '\u0300' && c <= '\u036F') continue;
                // Hyphens are removed rather than replaced, so a hyphenated compound becomes one
                // word.
                if (c == '-') continue;
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Decomposição NFD; se o texto tiver surrogates soltos, normaliza só os trechos válidos e
        /// mantém os inválidos como estão.
        /// </summary>
        private static string Nfd(string s)
        {
            try
            {
                // Fast path: the whole string is valid and is normalized in one call.
                return s.Normalize(NormalizationForm.FormD);
            }
            catch (ArgumentException)
            {
            }
            // Normalize throws ArgumentException on invalid text such as a lone surrogate. The
            // string is then walked one code point at a time.
            var saida = new StringBuilder(s.Length);
            var trecho = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                // A high surrogate followed by a low one is a pair and is taken as one two-char
                // piece. Any other char, including a lone surrogate, is a one-char piece.
                int tam = char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]) ? 2 : 1;
                var pedaco = s.Substring(i, tam);
                bool valido;
                try
                {
                    pedaco.Normalize(NormalizationForm.FormD);
                    valido = true;
                }
                catch (ArgumentException)
                {
                    valido = false;
                }
                if (valido)
                {
                    trecho.Append(pedaco);
                }
                else
                {
                    // On an invalid piece, the run of valid text before it is flushed normalized,
                    // then the piece is appended raw, so the original order is kept.
                    saida.Append(trecho.ToString().Normalize(NormalizationForm.FormD)).Append(pedaco);
                    trecho.Clear();
                }
                // Skips the second half of a surrogate pair that was already consumed.
                i += tam - 1;
            }
            // Flushes the last valid run.
            return saida.Append(trecho.ToString().Normalize(NormalizationForm.FormD)).ToString();
        }

        /// <summary>
        /// Alguma alternativa começa uma palavra do texto; palavras longas casam também sem a última
        /// (mais de 4 letras) ou as duas últimas letras (mais de 6).
        /// </summary>
        private static bool Casa(string palavras, List<string> alt)
        {
            foreach (var a in alt)
            {
                // Palavras is padded and single-spaced, so " " + a only matches at the start of a
                // word. This is a prefix test: "parede" also matches "paredes".
                if (palavras.Contains(" " + a)) return true;
                // Example: "tubos" (5 letters) also matches " tubo". An alternative of 8 letters
                // is also tried without its last two letters by the next line.
                if (a.Length > 4 && palavras.Contains(" " + a.Substring(0, a.Length - 1))) return true;
                if (a.Length > 6 && palavras.Contains(" " + a.Substring(0, a.Length - 2))) return true;
            }
            return false;
        }

        /// <summary>
        /// Distância de edição com transposição de vizinhos; para cedo e devolve max + 1 quando
        /// passa de max.
        /// </summary>
        internal static int Dist(string a, string b, int max)
        {
            // The length difference is a lower bound on the distance, so pairs that are too far
            // apart in length are rejected without building any rows.
            if (Math.Abs(a.Length - b.Length) > max) return max + 1;
            // anterior2 is the row two back; it is needed for the transposition case. Example:
            // Dist("abc", "acb", 1) is 1, not 2.
            int[] anterior2 = null;
            var anterior = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) anterior[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                var atual = new int[b.Length + 1];
                atual[0] = i;
                // menor tracks the row minimum. Once every cell of a row exceeds max, no later row
                // can come back under it, so the loop stops.
                int menor = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int custo = a[i - 1] == b[j - 1] ? 0 : 1;
                    int v = Math.Min(Math.Min(anterior[j] + 1, atual[j - 1] + 1), anterior[j - 1] + custo);
                    if (anterior2 != null && i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                        v = Math.Min(v, anterior2[j - 2] + 1);
                    atual[j] = v;
                    if (v < menor) menor = v;
                }
                if (menor > max) return max + 1;
                anterior2 = anterior;
                anterior = atual;
            }
            // When the loop was not cut early the exact distance is returned, and it can still be
            // above max; callers compare it rather than testing for max + 1.
            return anterior[b.Length];
        }

        /// <summary>Trim com o conjunto de espaços do JavaScript.</summary>
        internal static string JsTrim(string s)
        {
            // Removes leading and trailing chars that JavaScript treats as white space. This set
            // includes U+FEFF, which .NET's own Trim does not.
            int ini = 0;
            int fim = s.Length;
            while (ini < fim && EspacoJs(s[ini])) ini++;
            while (fim > ini && EspacoJs(s[fim - 1])) fim--;
            return s.Substring(ini, fim - ini);
        }

        private static bool EspacoJs(char c)
        {
            switch (c)
            {
                case '\t':
                case '\n':
                case '\v':
                case '\f':
                case '\r':
                case ' ':
                case '\u00A0':
                case '\u1680':
                case '\u2028':
                case '\u2029':
                case '\u202F':
                case '\u205F':
                case '\u3000':
                case '\uFEFF':
                    return true;
                default:
                    // U+2000–U+200A is the range of typographic space characters.
                    return c >= '\u2000' && c <= '\u200A';
            }
        }

        /// <summary>Texto sem marcas HTML e com as entidades decodificadas.</summary>
        private static string Plano(string s)
        {
            // Null or empty gives "". Unlike Norm, tags are removed with nothing in between, so
            // display text keeps its letters exactly where the tags were.
            if (string.IsNullOrEmpty(s)) return "";
            // Tags are removed before the entities are decoded, so an encoded "&lt;b&gt;" ends up
            // as visible text and is not stripped.
            return WebUtility.HtmlDecode(_tags.Replace(s, ""));
        }

        /// <summary>
        /// Os índices/vocabulário da busca, montados UMA vez por <c>TutoriaisDados</c>.
        /// ConditionalWeakTable: outra instância de dados monta o seu índice, e o antigo é coletado
        /// junto com os dados.
        /// </summary>
        private static readonly ConditionalWeakTable<TutoriaisDados, Motor> _motores =
            new ConditionalWeakTable<TutoriaisDados, Motor>();

        /// <summary>
        /// Matches any "&lt;...&gt;" span; a "&lt;" with no later "&gt;" is left in place.
        /// </summary>
        private static readonly Regex _tags = new Regex("<[^>]+>", RegexOptions.CultureInvariant);

        /// <summary>
        /// One indexed item. Item is what a search returns. Texto is the normalized search text,
        /// and Palavras is the same text with runs of non-alphanumerics as single spaces, padded
        /// for Casa. Tit is the normalized raw title. NomeTut, the normalized name, is set only for
        /// tutorials. Peso is the score multiplier: 2 for a tutorial, 3 for a recipe, 1 for a step.
        /// </summary>
        private sealed class Entrada
        {
            public ItemBusca Item;
            public string Texto;
            public string Palavras;
            public string Tit;
            public string NomeTut;
            public int Peso;
        }

        private sealed class Termo
        {
            public string T;
            public List<string> Alt;
            public bool Intencao;
        }

        /// <summary>
        /// Índice e vocabulário montados uma vez por <c>TutoriaisDados</c>; depois disso a busca
        /// só lê.
        /// </summary>
        private sealed class Motor
        {
            private readonly TutoriaisDados _d;
            /// <summary>
            /// Length of the longest vocabulary word; it bounds the piece length that Separa tries.
            /// </summary>
            private int _vocabMaior;

            private readonly List<Entrada> _idx = new List<Entrada>();
            private readonly HashSet<string>
                    _vocab = new HashSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// Insertion-ordered copy of _vocab, so the candidate order in Corrige does not depend
            /// on hash order.
            /// </summary>
            private readonly List<string>   _vocabOrdem = new List<string>();

            public Motor(TutoriaisDados d)
            {
                _d = d;
                Montar();
            }

            /// <summary>
            /// The index must be filled before the vocabulary, because the vocabulary is taken from
            /// the indexed texts.
            /// </summary>
            private void Montar()
            {
                // Índice: tutoriais, receitas e passos.
                foreach (var id in _d.Ordem)
                {
                    Tutorial t;
                    if (id == null || !_d.Tutoriais.TryGetValue(id, out t)) continue;
                    // A tutorial with no chapter in CapitulosEmOrdem is labelled as in
                    // preparation.
                    var emprep = !_d.CapitulosEmOrdem.Any(c => c.TutId == id);
                    var tit = "Tutorial: " + t.Nome + (emprep ? " (em preparação)" : "");
                    // The text gets a trailing " tutorial" so that the word finds tutorial
                    // entries. The normalized name is stored for the +1000 exact-name boost in
                    // Pesquisar.
                    Add(new ItemBusca { Tipo = "tutorial", Titulo = Plano(tit),
                                        Sub = Plano(t.Desc), TutId = id },
                        tit, Norm(t.Nome + " " + t.Desc + " " + t.Chaves + " tutorial"), 2, Norm(t.Nome));
                }
                foreach (var c in _d.Receitas)
                {
                    // The tutorial name goes both into the subtitle and into the searchable text,
                    // so recipes can be found by their tutorial's name.
                    var tname = NomeTut(c.TutId);
                    Add(new ItemBusca { Tipo = "receita", Titulo = Plano(c.Titulo),
                                        Sub = Plano(tname + " · " + c.Desc), TutId = c.TutId, CapId = c.Id },
                        c.Titulo, Norm(c.Titulo + " " + c.Desc + " " + c.Chaves + " "
                            + tname + MarcasIntencao(c.Id)), 3, null);
                }
                foreach (var s in _d.Passos)
                {
                    Capitulo c;
                    // Steps whose chapter is unknown, or belongs to a recipe, are not indexed one
                    // by one; recipes are indexed as a whole above.
                    if (s.CapId == null || !_d.Capitulos.TryGetValue(s.CapId, out c) || c.Receita) continue;
                    var tn = NomeTut(s.TutId);
                    // Steps on the "revit" screen get ribbon-related words added, so questions
                    // about buttons and tabs find them.
                    Add(new ItemBusca { Tipo = "passo", Titulo = Plano(s.Tit), Sub = Plano(tn + " › " + c.Titulo),
                                        TutId = s.TutId, CapId = s.CapId, PassoIndice = s.Indice },
                        s.Tit, Norm(s.Tit + " " + s.Txt + " " + s.Nota + " " + c.Titulo + " " + tn
                            + (s.TelaId == "revit" ? " faixa revit botao aba ribbon" : "")), 1, null);
                }

                // Vocabulário.
                foreach (var e in _idx)
                    foreach (var w in Regex.Split(e.Texto, "[^a-z0-9]+"))
                        if (w.Length >= 2) Vocab(w);
                // Besides the index words of two or more letters, synonym keys and stopwords are
                // added, so they count as known and are not "corrected" or split.
                foreach (var k in _d.Sinonimos.Keys) Vocab(k);
                foreach (var w in _d.Vazias) Vocab(w);
            }

            private void Add(ItemBusca item, string tituloBruto, string texto, int peso, string nomeTut)
            {
                // Example: Texto "tubo pvc/esgoto" gives Palavras " tubo pvc esgoto ".
                _idx.Add(new Entrada { Item = item, Texto = texto, Peso = peso,
                                       Tit = Norm(tituloBruto), NomeTut = nomeTut,
                                       Palavras = " " + Regex.Replace(texto, "[^a-z0-9]+", " ") + " " });
            }

            private void Vocab(string w)
            {
                // Null and repeated words are ignored; the first insertion fixes the order.
                if (w == null || !_vocab.Add(w)) return;
                _vocabOrdem.Add(w);
                if (w.Length > _vocabMaior) _vocabMaior = w.Length;
            }

            private string NomeTut(string id)
            {
                Tutorial t;
                return id != null && _d.Tutoriais.TryGetValue(id, out t) ? t.Nome : "";
            }

            private string MarcasIntencao(string id)
            {
                var sb = new StringBuilder();
                foreach (var i in _d.Intencoes)
                    if (i.Receitas.Contains(id)) sb.Append(" qq").Append(i.N);
                return sb.ToString();
            }

            private IEnumerable<string> Sin(string w)
            {
                string r;
                // Synonyms are stored as one space-separated string; a missing or empty entry
                // gives none.
                if (w == null || !_d.Sinonimos.TryGetValue(w, out r) || string.IsNullOrEmpty(r))
                    return Enumerable.Empty<string>();
                return r.Split(' ').Where(x => x.Length > 0);
            }

            // O termo seguido dos seus sinônimos.
            private List<string> ComSin(string t)
            {
                var l = new List<string> { t };
                l.AddRange(Sin(t));
                return l;
            }

            public ResultadoBusca Pesquisar(string q)
            {
                var r = new ResultadoBusca();
                var ts = Termos(q);
                if (ts.Count == 0) return r;
                // Only terms found in at least one entry count. A word that matches nothing does
                // not empty the result; it is reported in Ausentes instead.
                var pres = ts.Where(x => _idx.Any(e => Casa(e.Palavras, x.Alt))).ToList();
                // Intention terms are never reported as absent.
                r.Ausentes = ts.Where(x => !pres.Contains(x) && !x.Intencao).Select(x => x.T).ToList();

                // The whole query, normalized and trimmed. It is used for the ^-anchored question
                // regexes and the exact tutorial-name comparison.
                var qn = JsTrim(Norm(q));
                var conceito = _conceito.IsMatch(qn);
                var ondeFica = _ondeFica.IsMatch(qn);

                int n = pres.Count;
                // For each present term, an entry gets +2 for a word match (+5 for an intention)
                // and +7 when an alternative longer than two letters appears in its title.
                // Example: "parede" matching a recipe whose title has "parede" scores 2 + 7 = 9,
                // times weight 3 = 27.
                var nota = n > 0
                    ? _idx.Select(e =>
                    {
                        int hit = 0, s = 0;
                        foreach (var tm in pres)
                        {
                            if (Casa(e.Palavras, tm.Alt)) { hit++; s += tm.Intencao ? 5 : 2; }
                            if (tm.Alt.Any(a => a.Length > 2 && e.Tit.Contains(a))) s += 7;
                        }
                        // The +1000 is added before the multiplier, so a tutorial named exactly as
                        // the query gets at least 2000.
                        if (e.Item.Tipo == "tutorial" && e.NomeTut == qn) s += 1000;
                        // On concept questions, steps are multiplied by 3 instead of their usual
                        // 1.
                        s *= conceito && e.Item.Tipo == "passo" ? 3 : e.Peso;
                        if (conceito && e.Item.Tipo == "receita"
                            && _receitaConceito.Any(c => e.Tit.StartsWith(c, StringComparison.Ordinal))) s += 500;
                        // "Onde fica": o passo que casa todos os termos e cujo título começa por
                        // "Abra…" sobe ao topo.
                        if (ondeFica && e.Item.Tipo == "passo" && hit == n
                            && e.Tit.StartsWith("abra ", StringComparison.Ordinal)) s += 500;
                        return new Nota { E = e, Hit = hit, S = s };
                    }).ToList()
                    : new List<Nota>();

                // Entries that matched every present term.
                var comTudo = nota.Where(x => x.Hit == n).ToList();
                bool parcial = r.Ausentes.Count > 0;
                // With fewer than 5 full matches and two or more terms, entries that match at
                // least half the terms are added. Example: n = 3 gives (3 + 1) / 2 = 2.
                if (comTudo.Count < 5 && n > 1)
                {
                    // minHit = ceil(termos/2)
                    var meio = nota.Where(x => x.Hit >= (n + 1) / 2 && x.Hit < n).ToList();
                    // The result is marked partial only when nothing matched every term.
                    parcial = parcial || (comTudo.Count == 0 && meio.Count > 0);
                    comTudo.AddRange(meio);
                }
                // Poucos resultados: completa com o que casa alguma intenção reconhecida.
                var ti = pres.Where(x => x.Intencao).ToList();
                // Nota compares by reference, so ja keeps entries that are already in the list
                // from being added twice.
                if (comTudo.Count < 5 && ti.Count > 0)
                {
                    var ja = new HashSet<Nota>(comTudo);
                    var extra = nota.Where(x => !ja.Contains(x)
                        && ti.Any(y => Casa(x.E.Palavras, y.Alt))).ToList();
                    parcial = parcial || (comTudo.Count == 0 && extra.Count > 0);
                    comTudo.AddRange(extra);
                }
                // Ordered by hit count first and score second, so more matched terms always rank
                // above a higher score. At most 16 copies are returned.
                r.Achados = comTudo.OrderByDescending(x => x.Hit).ThenByDescending(x => x.S)
                                   .Take(16).Select(x => Copia(x.E.Item)).ToList();
                r.Parcial = parcial;
                // Os termos a destacar na resposta, sem repetição.
                var raiz = new HashSet<string>(StringComparer.Ordinal);
                // Every alternative of two or more characters from all terms is included, absent
                // terms and intention markers too.
                foreach (var a in ts.SelectMany(x => x.Alt))
                    if (a.Length > 1 && raiz.Add(a)) r.Termos.Add(a);
                return r;
            }
            private List<Termo> Termos(string q)
            {
                var brutos = new List<string>();
                // Dots are kept inside tokens so "1.5" stays one token; the dots at the ends are
                // trimmed below.
                foreach (var b in Regex.Split(Norm(q), "[^a-z0-9.]+"))
                {
                    // recorte nas pontas
                    var s = b.Trim('.');
                    // Tokens with no letter or digit (such as only dots) are skipped.
                    if (!TemAlfanum(s)) continue;
                    string ab;
                    // The abbreviation is expanded before intentions and splitting see the token.
                    if (_d.Abreviacoes.TryGetValue(s, out ab) && ab != null) s = ab;
                    if (s.Length > 0) brutos.Add(s);
                }
                // Intentions are matched on the token sequence before splitting and stopword
                // removal, so multi-word expressions keep their order.
                var intencs = Intencoes(brutos);
                // Palavras longas fora do vocabulário podem ser várias palavras coladas.
                var ts = new List<string>();
                foreach (var t in brutos)
                {
                    List<string> seg = null;
                    // Only words of 7 or more letters that are not in the vocabulary are tried as
                    // glued words.
                    if (t.Length >= 7 && !_vocab.Contains(t)) seg = Separa(t);
                    if (seg != null) ts.AddRange(seg); else ts.Add(t);
                }
                var visto = new HashSet<string>(StringComparer.Ordinal);
                var lst = new List<Termo>();
                // Número solto sai; número com unidade técnica (m, mm, …) ou sinal (<, >, dn, …)
                // fica.
                var numGuardados = NumerosQueFicam(Norm(q));
                foreach (var t in ts)
                {
                    // Stopwords are dropped, and any repeat of a word after its first use is
                    // skipped.
                    if (_d.Vazias.Contains(t)) continue;
                    if (SoDigitos(t) && !numGuardados.Contains(t)) continue;
                    if (!visto.Add(t)) continue;
                    var corr = Corrige(t);
                    // Corrige returns null when the word, or every candidate for it, is a
                    // stopword.
                    if (corr != null) lst.Add(corr);
                }
                // Intention terms go last, after the word terms.
                lst.AddRange(intencs);
                return lst;
            }

            /// <summary>As intenções cujas expressões aparecem na sequência de palavras da consulta.</summary>
            private List<Termo> Intencoes(List<string> ts)
            {
                var achados = new List<Termo>();
                foreach (var i in _d.Intencoes)
                {
                    bool casou = false;
                    foreach (var expr in i.Expressoes)
                    {
                        var parts = expr.Split(' ').Where(x => x.Length > 0).ToArray();
                        // Slides the expression over consecutive tokens and stops at the first
                        // position that fits.
                        for (int p = 0; !casou && p + parts.Length <= ts.Count; p++)
                        {
                            bool ok = true;
                            for (int i2 = 0; ok && i2 < parts.Length; i2++)
                            {
                                var e = parts[i2]; var w = ts[p + i2];
                                // A part ending in "*" is a prefix wildcard: "instal*" matches
                                // "instalar" and "instalacao".
                                ok = e.EndsWith("*", StringComparison.Ordinal)
                                    ? w.StartsWith(e.Substring(0, e.Length - 1), StringComparison.Ordinal)
                                    : string.Equals(w, e, StringComparison.Ordinal);
                            }
                            if (ok) casou = true;
                        }
                        if (casou) break;
                    }
                    if (casou) achados.Add(new Termo
                    {
                        T = "@" + i.N,
                        Alt = new List<string> { "qq" + i.N },
                        Intencao = true,
                    });
                }
                return achados;
            }

            /// <summary>
            /// Os números que entram na consulta junto de uma unidade técnica ou de um sinal de
            /// cota. Sai de um padrão, não de _vocab.
            /// </summary>
            private static readonly Regex _numUnidade = new Regex(
                @"([0-9]+)(?:[.,]([0-9]+))? *(?:%|""|(?:m|metros?|mm|cm|pol|polegadas?|graus?)(?![a-z0-9]))",
                RegexOptions.CultureInvariant);
            /// <summary>
            /// Captures a number after &lt;, &gt;, =, a word starting with "diam", or "dn" or "i"
            /// at the start of a word.
            /// </summary>
            private static readonly Regex _numSinal = new Regex(
                @"(?:[<>=]|(?<![A-Za-z0-9_])diam[a-z]*|(?<![A-Za-z0-9_])dn|(?<![A-Za-z0-9_])i) *([0-9]+)",
                RegexOptions.CultureInvariant);
            private static HashSet<string> NumerosQueFicam(string qn)
            {
                var sb = new StringBuilder(qn.Length);
                // JavaScript white space becomes a plain space, so the " *" in the patterns also
                // crosses non-breaking and similar spaces.
                foreach (var c in qn) sb.Append(EspacoJs(c) ? ' ' : c);
                var spaced = sb.ToString();

                var n = new HashSet<string>(StringComparer.Ordinal);
                foreach (Match m in _numUnidade.Matches(spaced))
                {
                    // Both parts of a decimal are kept, because the tokenizer splits "2,5" into
                    // "2" and "5".
                    n.Add(m.Groups[1].Value);
                    if (m.Groups[2].Success) n.Add(m.Groups[2].Value);
                }
                foreach (Match m in _numSinal.Matches(spaced))
                    n.Add(m.Groups[1].Value);
                return n;
            }

            /// <summary>[0-9]+ inteiro</summary>
            private static bool SoDigitos(string t)
            {
                if (t.Length == 0) return false;
                foreach (var c in t) if (c < '0' || c > '9') return false;
                return true;
            }

            /// <summary>Cópia do que o índice guarda, para o chamador não alterar o índice.</summary>
            private static ItemBusca Copia(ItemBusca i)
            {
                return new ItemBusca
                {
                    Tipo = i.Tipo, Titulo = i.Titulo, Sub = i.Sub,
                    TutId = i.TutId, CapId = i.CapId, PassoIndice = i.PassoIndice,
                };
            }

            private static bool TemAlfanum(string t)
            {
                foreach (var c in t)
                    if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) return true;
                return false;
            }

            /// <summary>
            /// Separa uma palavra colada em palavras do vocabulário, com o menor número de pedaços
            /// (cada um com duas letras ou mais). Null se não houver separação em dois ou mais.
            /// </summary>
            private List<string> Separa(string t)
            {
                // best[i] is the split of the first i characters into the fewest vocabulary
                // pieces, or null if there is none. Example with vocabulary {tubo, pvc}: "tubopvc"
                // gives best[4] = [tubo] and best[7] = [tubo, pvc].
                int L = t.Length;
                var best = new List<string>[L + 1];
                best[0] = new List<string>();
                for (int i = 0; i < L; i++)
                {
                    if (best[i] == null) continue;
                    int max = Math.Min(L, i + _vocabMaior);
                    for (int j = i + 2; j <= max; j++)
                    {
                        var seg = t.Substring(i, j - i);
                        if (!_vocab.Contains(seg)) continue;
                        // A strictly smaller count is needed to replace a split, so among equal
                        // counts the first one found is kept.
                        if (best[j] == null || best[j].Count > best[i].Count + 1)
                            best[j] = new List<string>(best[i]) { seg };
                    }
                }
                // A one-piece result would be the word itself, so it is treated as no split.
                return (best[L] != null && best[L].Count <= 1) ? null : best[L];
            }

            /// <summary>
            /// Corrige o termo pelo vocabulário: até 1 edição com 4 letras ou mais, até 2 com 8 ou
            /// mais; com três letras, aceita também um anagrama.
            /// </summary>
            private Termo Corrige(string t)
            {
                // Known words and words shorter than 3 letters are used as typed, with their
                // synonyms.
                if (_vocab.Contains(t) || t.Length < 3)
                {
                    if (_d.Vazias.Contains(t)) return null;
                    return new Termo { T = t, Alt = ComSin(t) };
                }
                // Allowed edits: 0 for 3 letters, 1 for 4–7 letters, 2 for 8 or more. maxCus is at
                // least 1, so a 3-letter anagram (counted as 1) can still qualify.
                int maxEd = t.Length >= 8 ? 2 : t.Length >= 4 ? 1 : 0;
                int maxCus = Math.Max(maxEd, 1);
                int bestCus = maxCus + 1;
                var cands = new List<string>();
                string tOrd = null;
                foreach (var D in _vocabOrdem)
                {
                    if (D.Length < 3) continue;
                    // With no edits allowed, Dist is skipped and 9 keeps the word out unless the
                    // anagram rule applies.
                    int ed = (maxEd > 0) ? Dist(t, D, maxEd) : 9;
                    // Example: "pcv" and "pvc" both sort to "cpv", so they count as one edit
                    // apart.
                    if (ed > maxEd && t.Length == 3 && D.Length == 3)
                    {
                        if (tOrd == null) tOrd = Ordena(t);
                        if (tOrd == Ordena(D)) ed = 1;
                    }
                    // All vocabulary words tied at the lowest cost are kept as candidates, in
                    // vocabulary order.
                    if (ed < bestCus) { bestCus = ed; cands = new List<string> { D }; }
                    else if (ed == bestCus && ed <= maxCus) cands.Add(D);
                }
                if (cands.Count > 0 && bestCus <= maxCus)
                {
                    var non_vazio = cands.Where(w => !_d.Vazias.Contains(w)).ToList();
                    if (non_vazio.Count == 0) return null; // every candidate is a stopword → treat as stopword
                    var alt = new List<string> { t };
                    // The alternatives are the typed word first, then each candidate followed by
                    // its synonyms.
                    foreach (var argo in non_vazio) alt.AddRange(ComSin(argo));
                    return new Termo { T = t, Alt = alt };
                }
                // With no candidate close enough, the word stays as typed and may end up in
                // Ausentes.
                return new Termo { T = t, Alt = ComSin(t) };
            }
            private static string Ordena(string s)
            {
                var ch = s.ToCharArray();
                Array.Sort(ch);
                return new string(ch);
            }

            // Perguntas de conceito ("o que e…") e de localização ("onde fica…").
            private static readonly Regex _conceito = new Regex(
                "^(o que (e|sao|significa|quer dizer)|pra que serve|para que serve|qual a funcao)(?![A-Za-z0-9_])",
                RegexOptions.CultureInvariant);
            /// <summary>
            /// Also accepts misspellings such as "ondi fika" or "onte fica" and the short forms
            /// "cade" and "kd".
            /// </summary>
            private static readonly Regex _ondeFica = new Regex(
                "^(on[dt][eiy] f[iy]?[ck]a(m)?|onde (esta|estao|acho|encontro|vejo|tem)|cade|kd|qual (e )?o botao|em que (aba|painel))(?![A-Za-z0-9_])",
                RegexOptions.CultureInvariant);
            /// <summary>
            /// On concept questions, recipes whose normalized title starts with one of these
            /// phrases get +500.
            /// </summary>
            private static readonly string[] _receitaConceito =
                { "o que e", "para que serve", "pra que serve" };

            /// <summary>
            /// The score of one entry for the current query: the number of present terms matched
            /// and the total points.
            /// </summary>
            private sealed class Nota
            {
                public Entrada E;
                public int Hit;
                public int S;
            }
        }
    }
}
