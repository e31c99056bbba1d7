/*
 * Uppercases lowercase accented letters inside words written in capitals, in the MText, TextEntity
 * and block-attribute values of an ACadSharp CadDocument, while leaving MTEXT formatting codes and
 * %% codes untouched. Aplicar walks every block record and passes each value to Um along with a
 * setter delegate. Um calls Corrigir and writes the value back only when at least one letter
 * changed. Corrigir splits the string into alternating literal and code runs, groups MTEXT runs
 * into sections separated by \P, and rewrites only sections that hold a qualifying word. All
 * counters and the per-word tally accumulate in one shared ResultadoAcentos.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace Artemis.DwgUnico
{
    /// <summary>Retorno do passe de acentuação.</summary>
    public sealed class ResultadoAcentos
    {
        /// <summary>
        /// Counts only non-null, non-empty values, because Um returns before incrementing this for
        /// empty input.
        /// </summary>
        public int Textos;        // TextEntity + MText + AttributeEntity examinados
        public int TextosAlterados;
        /// <summary>
        /// Sum over all texts of the accented letters that Corrigir actually converted.
        /// </summary>
        public int Letras;        // letras acentuadas passadas a maiúsculas
        /// <summary>Mapa "palavra original -> palavra corrigida" = contagem.</summary>
        public readonly SortedDictionary<string, int> Palavras = new SortedDictionary<string, int>(StringComparer.Ordinal);

        /// <summary>Resumo de uma linha — as palavras mais frequentes primeiro, truncado.</summary>
        public string Resumo(int maxPalavras = 40)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("acentos: textos=").Append(Textos)
              .Append(" alterados=").Append(TextosAlterados)
              .Append(" letras=").Append(Letras)
              .Append(" palavras_distintas=").Append(Palavras.Count);
            if (Palavras.Count > 0)
            {
                // Entries are sorted by count, highest first, and ties keep the ordinal key order
                // because OrderByDescending is stable; ", ..." marks that more than maxPalavras
                // distinct entries exist.
                sb.Append(" [")
                  .Append(string.Join(", ",
                      Palavras.OrderByDescending(kv => kv.Value).Take(maxPalavras)
                              .Select(kv => kv.Key + " x" + kv.Value)))
                  .Append(Palavras.Count > maxPalavras ? ", ..." : "")
                  .Append(']');
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Em palavras toda-maiúsculas, passa a maiúscula a letra acentuada que
    /// ficou minúscula (ex.: "SUBNúCLEO" -> "SUBNÚCLEO"). Os códigos de
    /// formatação do MTEXT e os códigos %% do TEXT ficam intactos.
    /// </summary>
    public static class MaiusculasAcentuadas
    {
        /// <summary>
        /// Detection and conversion use only this lowercase set; the uppercase set below only lets
        /// the word tests skip letters that are already capital accented ones.
        /// </summary>
        private const string Acentuadas = "áàâãäéèêëíìîïóòôõöúùûüç";
        private const string AcentuadasMai = "ÁÀÂÃÄÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇ";
        private static bool EhAcentuada(char c) { return Acentuadas.IndexOf(c) >= 0; }

        /// <summary>
        /// Culture used by char.ToUpper when converting each accented letter.
        /// </summary>
        private static readonly CultureInfo PtBr = new CultureInfo("pt-BR");
        // MTEXT: toda sequência de código é preservada inteira (\fGDT|b0|i0|c0|p34;,
        // \U+2205, \M+2..., \P). TEXT: códigos %%nnn e %%%.
        private static readonly Regex CodMText = new Regex(
            @"(\\[fFHWQTACpS][^;]*;|\\U\+[0-9A-Fa-f]{4}|\\M\+\d[0-9A-Fa-f]{4}|\\[PpLlOoKkNX~]|\\\\|\\\{|\\\}|[{}]|%%\d{3}|%%[A-Za-z%])",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// For TEXT entities only %% codes are protected; backslashes are treated as ordinary text.
        /// </summary>
        private static readonly Regex CodText = new Regex(@"(%%\d{3}|%%[A-Za-z%])", RegexOptions.CultureInvariant);
        /// <summary>
        /// \w also matches digits and underscores, but the word tests count letters only, so those
        /// characters never affect the result.
        /// </summary>
        private static readonly Regex Palavra = new Regex(@"\w+", RegexOptions.CultureInvariant);

        /// <summary>
        /// Palavra toda-maiúscula com acento minúsculo: >=2 letras maiúsculas sem
        /// acento, 1+ minúscula acentuada e nenhuma outra minúscula.
        /// </summary>
        public static bool PalavraEmMaiusculas(string w)
        {
            // Trace of "SUBNúCLEO": eight plain capitals give mai=8, ú sets ac, and mi=0, so the
            // word qualifies; "Núcleo" has mi=4 and is rejected. A lowercase accented letter
            // outside the set, such as ñ, counts toward mi.
            int mai = 0, mi = 0; bool ac = false;
            foreach (char c in w)
            {
                if (!char.IsLetter(c)) continue;
                if (EhAcentuada(c)) ac = true;
                else if (AcentuadasMai.IndexOf(c) >= 0) { /* já maiúscula acentuada */ }
                else if (char.IsUpper(c)) mai++;
                else if (char.IsLower(c)) mi++;
            }
            return ac && mai >= 2 && mi == 0;
        }
        /// <summary>
        /// Como <see cref="PalavraEmMaiusculas"/>, mas com exatamente uma letra
        /// maiúscula sem acento.
        /// </summary>
        public static bool PalavraDeUmaMaiuscula(string w)
        {
            int mai = 0, mi = 0; bool ac = false;
            foreach (char c in w)
            {
                if (!char.IsLetter(c)) continue;
                if (EhAcentuada(c)) ac = true;
                else if (AcentuadasMai.IndexOf(c) >= 0) { }
                else if (char.IsUpper(c)) mai++;
                else if (char.IsLower(c)) mi++;
            }
            // Example: "Já" has one capital J plus á and passes, becoming "JÁ", but only when its
            // section already qualified through PalavraEmMaiusculas, since section detection never
            // calls this test.
            return ac && mai == 1 && mi == 0;
        }

        // minúscula acentuada -> maiúscula
        public static ResultadoAcentos Aplicar(CadDocument doc)
        {
            ResultadoAcentos r = new ResultadoAcentos();
            foreach (BlockRecord layout in doc.BlockRecords)
            {
                List<Entity> entidades;
                // The block's entities are copied to a list first; if enumeration throws, the
                // whole block record is skipped.
                try { entidades = layout.Entities.ToList(); } catch { continue; }
                foreach (Entity ent in entidades)
                {
                    // MText is the only entity parsed with the MTEXT code pattern; text and
                    // attribute values use the %% pattern.
                    if (ent is MText mt)
                    {
                        Um(mt.Value, true, v => mt.Value = v, r);
                    }
                    else
                    {
                        if (ent is TextEntity tx)
                        {
                            Um(tx.Value, false, v => tx.Value = v, r);
                            continue;
                        }

                        if (ent is Insert ins && ins.Attributes != null)
                        {
                            // Each attribute gets its own setter, which writes the corrected value
                            // back to that attribute.
                            foreach (AttributeEntity at in ins.Attributes.ToList())
                            {
                                AttributeEntity a = at;
                                Um(a.Value, false, v => a.Value = v, r);
                            }
                        }
                    }
                }
            }
            return r;
        }

        private static void Um(string s, bool mtext, Action<string> gravar, ResultadoAcentos r)
        {
            if (string.IsNullOrEmpty(s)) return;
            r.Textos++;
            // If Corrigir throws, the exception is swallowed and the value is not written back,
            // although Textos has already been counted.
            try
            {
                string n = Corrigir(s, mtext, out int trocadas, r.Palavras);
                // Unchanged values are never reassigned.
                if (trocadas == 0) return;
                gravar(n);
                r.TextosAlterados++;
                r.Letras += trocadas;
            }
            catch { }
        }

        public static string Corrigir(string s, bool mtext, out int letras, IDictionary<string, int> palavras = null)
        {
            letras = 0;
            // Fast path: return the input as is when it has no lowercase accented letter.
            if (string.IsNullOrEmpty(s) || s.IndexOfAny(Acentuadas.ToCharArray()) < 0) return s;

            // divide em [literal][código][literal]... alternando
            List<KeyValuePair<string, bool>> runs = new List<KeyValuePair<string, bool>>();
            Regex rex = mtext ? CodMText : CodText;
            int pos = 0;
            // Example: "{\fArial|b1;AÇãO}" yields the code runs "{" and "\fArial|b1;", then the
            // literal "AÇãO", then the code run "}"; in the literal, Ç is skipped, A and O give
            // mai=2, and ã makes it qualify.
            foreach (Match m in rex.Matches(s))
            {
                if (m.Index > pos) runs.Add(new KeyValuePair<string, bool>(s.Substring(pos, m.Index - pos), false));
                runs.Add(new KeyValuePair<string, bool>(m.Value, true));
                pos = m.Index + m.Length;
            }
            // Text after the last code becomes a final literal run.
            if (pos < s.Length) runs.Add(new KeyValuePair<string, bool>(s.Substring(pos), false));

            // No MTEXT cada \P abre uma nova seção; a seção só é corrigida se
            // algum literal dela tiver palavra toda-maiúscula com acento minúsculo.
            int[] secaoDoRun = new int[runs.Count];
            // Section 0 exists from the start, so TEXT input, which never splits, always has
            // exactly one section.
            List<bool> secaoMaiuscula = new List<bool> { false };
            for (int k = 0; k < runs.Count; k++)
            {
                KeyValuePair<string, bool> run = runs[k];
                if (run.Value)
                {
                    // Only the exact code "\P" opens a section, and that code run belongs to the
                    // new section.
                    if (mtext && run.Key == "\\P") secaoMaiuscula.Add(false);
                    secaoDoRun[k] = secaoMaiuscula.Count - 1;
                }
                else
                {
                    int sec = secaoMaiuscula.Count - 1;
                    secaoDoRun[k] = sec;
                    // Once a section qualifies, its later literals are not scanned again.
                    if (!secaoMaiuscula[sec])
                    {
                        foreach (Match m in Palavra.Matches(run.Key))
                        {
                            if (PalavraEmMaiusculas(m.Value)) { secaoMaiuscula[sec] = true; break; }
                        }
                    }
                }
            }
            // No qualifying section means nothing can change, so the original string is returned.
            if (!secaoMaiuscula.Contains(true)) return s;

            int trocadas = 0;
            StringBuilder saida = new StringBuilder(s.Length);
            for (int n = 0; n < runs.Count; n++)
            {
                KeyValuePair<string, bool> run = runs[n];
                // Código de formatação nunca é tocado; seção sem maiúsculas fica literal.
                if (run.Value || !secaoMaiuscula[secaoDoRun[n]]) { saida.Append(run.Key); continue; }
                saida.Append(Palavra.Replace(run.Key, m =>
                {
                    string w = m.Value;
                    // Within a qualifying section, mixed-case words such as "Núcleo" are left
                    // unchanged.
                    if (!PalavraEmMaiusculas(w) && !PalavraDeUmaMaiuscula(w)) return w;
                    char[] ch = w.ToCharArray();
                    int t = 0;
                    for (int i = 0; i < ch.Length; i++)
                    {
                        if (!EhAcentuada(ch[i])) continue;
                        ch[i] = char.ToUpper(ch[i], PtBr);
                        t++;
                    }
                    if (t == 0) return w;
                    trocadas += t;
                    string corr = new string(ch);
                    if (palavras != null)
                    {
                        // The tally key has the form "SUBNúCLEO -> SUBNÚCLEO", and each repeat of
                        // the same change adds one.
                        string chave = w + " -> " + corr;
                        int c; palavras.TryGetValue(chave, out c); palavras[chave] = c + 1;
                    }
                    return corr;
                }));
            }

            letras = trocadas;
            // When nothing was converted, the original instance is returned rather than the
            // rebuilt copy.
            if (trocadas <= 0) return s;
            return saida.ToString();
        }
    }
}
