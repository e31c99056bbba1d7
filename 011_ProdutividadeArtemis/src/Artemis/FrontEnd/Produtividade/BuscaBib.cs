/*
 * Turns library items and search queries into the same normalized text and scores items against
 * query tokens, without Revit or WPF. Normalizar lowercases, removes accents and collapses
 * whitespace; both Indexar and Tokenizar use it, so item text and query text compare ordinally.
 * AplicarTeto, TirarLigacao and TirarDesconhecidos thin the token list and record each dropped
 * token with its reason. Avaliar then gives one item a match count, a score and the type indexes
 * that matched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ProdutividadeArtemis.Biblioteca;

// Camada pura da busca da Biblioteca (sem Revit, sem WPF): normalização, teto
// de tokens, indexação e AVALIAÇÃO (peso nome/tipo/etiqueta).
namespace Artemis.FrontEnd.Produtividade
{
    internal static class BuscaBib
    {
        /// <summary>
        /// Tokens past this count are dropped by AplicarTeto.
        /// </summary>
        public const int MAX_TOKENS = 8;
        /// <summary>
        /// Normalized copy of one item; Blob joins name, types and tags, and only
        /// TirarDesconhecidos uses it.
        /// </summary>
        internal sealed class ItemBusca
        {
            public string NomeN = "";
            public string[] TiposN = new string[0];
            public string[] EtiqN = new string[0];
            public string Blob = "";
        }
        /// <summary>
        /// Casados counts tokens with positive weight; Score adds the weights; EvidenciaTipos holds
        /// TiposN indexes matched by tokens that aren't in the name, and stays null when there are
        /// none.
        /// </summary>
        internal struct Aval
        {
            public int Casados;
            public int Score;
            public List<int> EvidenciaTipos;
        }
        internal struct Ignorado
        {
            public string Token;
            public string Motivo;
        }
        public static string[] AplicarTeto(string[] toks, List<Ignorado> ignorados)
        {
            // With 10 tokens, the first 8 are returned and tokens 9 and 10 are recorded as too
            // long.
            if (toks.Length <= MAX_TOKENS) return toks;
            for (int k = MAX_TOKENS; k < toks.Length; k++)
                ignorados.Add(new Ignorado { Token = toks[k], Motivo = "consulta muito longa" });
            return toks.Take(MAX_TOKENS).ToArray();
        }
        public static string Normalizar(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string n = s.Trim().ToLowerInvariant();
            // These three characters are mapped to plain letters by hand before the decomposition
            // below.
            n = n.Replace('ø', 'o').Replace('µ', 'u').Replace('º', 'o');
            string de;
            try
            {
                // FormKD splits accented letters into a base letter and combining marks; the marks
                // are dropped and the text is recomposed, so "ação" becomes "acao".
                string fd = n.Normalize(NormalizationForm.FormKD);
                var sb = new StringBuilder(fd.Length);
                for (int i = 0; i < fd.Length; i++)
                    if (CharUnicodeInfo.GetUnicodeCategory(fd[i]) != UnicodeCategory.NonSpacingMark)
                        sb.Append(fd[i]);
                de = sb.ToString().Normalize(NormalizationForm.FormKC);
            }
            catch { de = n; }
            // Collapses each run of whitespace to one space and adds no leading or trailing space,
            // so "porta   de  correr" becomes "porta de correr".
            var sb2 = new StringBuilder(de.Length);
            bool espaco = false;
            for (int i = 0; i < de.Length; i++)
            {
                if (char.IsWhiteSpace(de[i])) { espaco = true; continue; }
                if (espaco && sb2.Length > 0) sb2.Append(' ');
                espaco = false;
                sb2.Append(de[i]);
            }
            return sb2.ToString();
        }
        public static ItemBusca Indexar(ItemBiblioteca it)
        {
            var ib = new ItemBusca();
            // A null item keeps empty fields and so can't match any token.
            if (it == null) return ib;
            ib.NomeN = Normalizar(it.Nome);
            ib.TiposN = (it.Tipos ?? new List<string>()).Select(Normalizar).Where(x => x.Length > 0).ToArray();
            ib.EtiqN = (it.Etiquetas ?? new List<string>()).Select(Normalizar).Where(x => x.Length > 0).ToArray();
            ib.Blob = ib.NomeN + " " + string.Join(" ", ib.TiposN) + " " + string.Join(" ", ib.EtiqN);
            return ib;
        }
        public static string[] Tokenizar(string q)
        {
            // Repeated tokens keep only their first position, so "Porta porta" gives ["porta"].
            string n = Normalizar(q);
            if (n.Length == 0) return new string[0];
            var lista = new List<string>();
            foreach (string tk in n.Split(' '))
                if (tk.Length > 0 && !lista.Contains(tk)) lista.Add(tk);
            return lista.ToArray();
        }
        /// <summary>
        /// Connecting words compared against normalized tokens, which is why they are written
        /// without accents.
        /// </summary>
        private static readonly HashSet<string> LIGACAO = new HashSet<string>(StringComparer.Ordinal) {
            "modelo","modelos","tipo","tipos","ref","refs","referencia","referencias",
            "linha","linhas","serie","series","marca","cod","codigo","versao","novo","nova",
            "para","com","de","da","do","das","dos","e","o","a","os","as","em","no","na" };
        /// <summary>
        /// A token's weight is the highest of three. The name scores 6 when the token starts at
        /// position 0 or after a space, '(', '-' or '/', and 4 elsewhere. A type scores 3 for an
        /// exact match, 2 for a prefix and 1 for a substring, and the first exact match stops the
        /// search. A tag scores 1 for a substring. For example, "port" scores 6 in "porta
        /// pivotante" and 4 in "suporte".
        /// </summary>
        private static int _Peso(ItemBusca ib, string tok, out bool noTipo, out bool noNome, out int idxTipo)
        {
            noNome = false; noTipo = false; idxTipo = -1;
            int wNome = 0;
            int ni = ib.NomeN.IndexOf(tok, StringComparison.Ordinal);
            if (ni >= 0)
            {
                char ant = ni == 0 ? ' ' : ib.NomeN[ni - 1];
                wNome = (ni == 0 || ant == ' ' || ant == '(' || ant == '-' || ant == '/') ? 6 : 4;
                noNome = true;
            }
            int wTipo = 0;
            for (int k = 0; k < ib.TiposN.Length; k++)
            {
                string tp = ib.TiposN[k];
                if (tp == tok) { wTipo = 3; idxTipo = k; break; }
                if (wTipo < 2 && tp.StartsWith(tok, StringComparison.Ordinal)) { wTipo = 2; idxTipo = k; }
                else if (wTipo < 1 && tp.IndexOf(tok, StringComparison.Ordinal) >= 0) { wTipo = 1; idxTipo = k; }
            }
            noTipo = wTipo > 0;
            int wEtiq = 0;
            foreach (string et in ib.EtiqN)
                if (et.IndexOf(tok, StringComparison.Ordinal) >= 0) { wEtiq = 1; break; }
            int peso = wNome;
            if (wTipo > peso) peso = wTipo;
            if (wEtiq > peso) peso = wEtiq;
            return peso;
        }
        public static Aval Avaliar(ItemBusca ib, string[] toks)
        {
            var av = new Aval { Casados = 0, Score = 0, EvidenciaTipos = null };
            if (ib == null) return av;
            // For the tokens ["porta","correr"] against the name "porta de correr", each scores 6,
            // giving Casados 2 and Score 12.
            for (int t = 0; t < toks.Length; t++)
            {
                bool noTipo, noNome;
                int idxTipo;
                int peso = _Peso(ib, toks[t], out noTipo, out noNome, out idxTipo);
                if (peso > 0) { av.Casados++; av.Score += peso; }
                if (!noNome && noTipo && idxTipo >= 0)
                {
                    if (av.EvidenciaTipos == null) av.EvidenciaTipos = new List<int>();
                    if (!av.EvidenciaTipos.Contains(idxTipo)) av.EvidenciaTipos.Add(idxTipo);
                }
            }
            return av;
        }
        public static string[] TirarDesconhecidos(string[] toks, ICollection<ItemBusca> universo, List<Ignorado> ignorados)
        {
            // Keeps a token only if it appears somewhere in any item's Blob; if none remain, the
            // original tokens are returned.
            if (toks.Length == 0) return toks;
            var vivos = new List<string>();
            foreach (string tk in toks)
            {
                bool existe = false;
                foreach (var ib in universo)
                    if (ib.Blob.IndexOf(tk, StringComparison.Ordinal) >= 0) { existe = true; break; }
                if (existe) vivos.Add(tk);
                else ignorados.Add(new Ignorado { Token = tk, Motivo = "não existe nesta biblioteca" });
            }
            return vivos.Count == 0 ? toks : vivos.ToArray();
        }
        public static string[] TirarLigacao(string[] toks, List<Ignorado> ignorados)
        {
            var limpos = toks.Where(t => !LIGACAO.Contains(t)).ToArray();
            // Returns null when no connecting word is present or when every token is one, so
            // ["de","a"] gives null. ["porta","de","correr"] gives ["porta","correr"] and records
            // "de".
            if (limpos.Length == 0 || limpos.Length == toks.Length) return null;
            foreach (string tk in toks)
                if (LIGACAO.Contains(tk))
                    ignorados.Add(new Ignorado { Token = tk, Motivo = "palavra de ligação" });
            return limpos;
        }
    }
}
