using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CriarPranchasEngine
{
    // O número que cada vista nova ganha na prancha.
    //
    // Modos:
    //  - Revit e regras: nenhum número é calculado aqui.
    //  - Colocação: numera na ordem das vistas da prancha.
    //  - Esquerda: numera da esquerda pra direita e, na mesma coluna, de
    //    cima pra baixo.
    //
    // Tabela fica fora da numeração.
    public static class NumeracaoDeDetalhe
    {
        // chave = VistaId do viewport na folha. Quem já está na folha fica
        // FORA do conjunto: não recebe número novo e os números novos não
        // usam o dele.
        public static Dictionary<long, string> Calcular(
            PranchaTela p, FolhaDoProjeto f, string modo, int inicio)
        {
            var novos = new Dictionary<long, string>();
            // Revit and regras modes, or a missing mode, return an empty map and no numbers are
            // assigned.
            if (p == null || string.IsNullOrEmpty(modo)
                || modo == PadroesDePrancha.MODO_REVIT
                || modo == PadroesDePrancha.MODO_REGRAS) return novos;

            var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var soltos = new List<VistaNaFolha>();
            foreach (var v in p.Vistas)
            {
                if (v.EhTabela) continue; // tabela não é numerada
                VistaNaFolha f0 = f != null
                    ? f.Vistas.FirstOrDefault(x => x.VistaId == v.VistaId)
                    : null;
                if (f0 != null)
                {
                    // Numbers already used on the sheet are trimmed and compared
                    // case-insensitively, so " 3" blocks "3".
                    if (!string.IsNullOrEmpty(f0.NumeroDetalhe))
                        usados.Add(f0.NumeroDetalhe.Trim());
                }
                else soltos.Add(v);
            }

            if (modo == PadroesDePrancha.MODO_ESQUERDA)
                soltos = soltos.OrderBy(v => v.XMm).ThenByDescending(
                    v => v.YMm).ToList();

            // A negative start is clamped to 0. For example, with inicio 1 and "2" already used,
            // the new views get 1, 3, 4.
            int proximo = Math.Max(0, inicio);
            foreach (var v in soltos)
            {
                string n;
                do { n = proximo.ToString(CultureInfo.InvariantCulture); proximo++; }
                while (usados.Contains(n));
                usados.Add(n);
                novos[v.VistaId] = n;
            }
            return novos;
        }
    }

    public sealed class LinhaDeNumeracao
    {
        public string Chave = "";      // chave da prancha
        public string Antes = "";      // como está hoje
        public string Depois = "";     // como vai ficar
        public string Nome = "";       // da prancha
        public string Conflito;        // aviso: repete número já em uso
        public bool Muda
        {
            get
            {
                // Null and empty count as the same value, and the comparison is otherwise exact.
                return !string.Equals(Antes ?? "", Depois ?? "", StringComparison.Ordinal);
            }
        }
    }
}
