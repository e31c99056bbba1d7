using System;
using System.Collections.Generic;
using System.Linq;

namespace CriarPranchasEngine
{
    /// <summary>A fórmula de numeração de pranchas (modelo e faixas do usuário) e a previa dos números</summary>
    public static class NumeradorDePranchas
    {
        /// <summary>O "prefixo da disciplina" de um número</summary>
        public static string PrefixoDe(string numero)
        {
            // Trailing digits are cut first and then the separators before them, so "A-101" gives
            // "A" and "101" gives "".
            string n = (numero ?? "").Trim();
            int i = n.Length;
            while (i > 0 && char.IsDigit(n[i - 1])) i--;
            return n.Substring(0, i).TrimEnd('-', '_', '.', ' ', '–');
        }
        public static List<LinhaDeNumeracao> Previa(EdicaoPranchas ed, IList<PranchaTela> lista,
            string modelo, int inicio, string discFixo)
        {
            List<LinhaDeNumeracao> previa = new List<LinhaDeNumeracao>();
            if (ed == null || lista == null) return previa;
            // An empty template falls back to "{disc}-{n}".
            string mod = string.IsNullOrWhiteSpace(modelo) ? "{disc}-{n}" : modelo.Trim();
            // Each discipline gets its own counter only when the template uses {disc} and no fixed
            // discipline is given. Otherwise all sheets share the counter under the key "".
            bool pelaDisc = string.IsNullOrWhiteSpace(discFixo)
                            && mod.IndexOf("{disc}", StringComparison.OrdinalIgnoreCase) >= 0;
            Dictionary<string, int> prox = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> dentro = new HashSet<string>(lista.Select(p => p.Chave));
            Dictionary<string, string> finais = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (PranchaTela p in lista)
            {
                string disc = string.IsNullOrWhiteSpace(discFixo) ? PrefixoDe(p.Numero) : discFixo.Trim();
                string chDisc = pelaDisc ? disc : "";
                int n;
                // Each counter starts at inicio. With inicio 1, sheets A, A, E give, E-1.
                if (!prox.TryGetValue(chDisc, out n)) n = inicio;
                prox[chDisc] = n + 1;
                string depois = MotorPlano.Expandir(mod, disc, n, "")
                    .TrimStart('-', '_', '.', ' ');
                LinhaDeNumeracao l = new LinhaDeNumeracao
                { Chave = p.Chave, Antes = p.Numero ?? "", Depois = depois, Nome = p.Nome ?? "" };
                string ch = EdicaoPranchas.ChaveNum(depois);
                if (ch.Length == 0) l.Conflito = "número vazio";
                else if (finais.TryGetValue(ch, out string repete)) l.Conflito = "repete " + repete;
                else
                {
                    // Only the first sheet to reach a number claims it. Later ones are marked
                    // "repete" with that sheet's old number.
                    finais[ch] = p.Numero ?? "";
                    // Sheets in the selection are ignored here because they are being renumbered
                    // too. Their current numbers will be freed.
                    PranchaTela outra = ed.Visiveis().FirstOrDefault(x => !dentro.Contains(x.Chave)
                                            && EdicaoPranchas.ChaveNum(x.Numero) == ch);
                    if (outra != null) l.Conflito = "já é da prancha " + outra.Numero + " (fora da seleção)";
                }
                previa.Add(l);
            }
            return previa;
        }
    }
}
