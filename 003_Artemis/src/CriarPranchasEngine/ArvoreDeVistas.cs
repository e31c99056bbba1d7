using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CriarPranchasEngine {

    /// <summary>Nó da árvore (pasta, pavimento ou coluna).</summary>
    public sealed class NoDeVistas {
        public string Titulo = "";
        public List<NoDeVistas> Filhos = new List<NoDeVistas>();
        public List<PlaceableItem> Itens = new List<PlaceableItem>();
        /// <summary>
        /// Total counts items recursively through every child node.
        /// </summary>
        public int Total { get { return Itens.Count + Filhos.Sum(f => f.Total); } }
    }

    /// <summary>
    /// A árvore das vistas: pelas pastas do navegador ou por pavimento.
    /// </summary>
    public static class ArvoreDeVistas {

        public const string SEM_PASTA = "Sem pasta";
        public const string SEM_PAVIMENTO = "Sem pavimento";
        public const string GLOBAIS = "Plantas globais";

        /// <summary>Monta a árvore pelas pastas do navegador: um nó por
        /// pasta, em ordem natural, "Sem pasta" no fim. O item aparece UMA
        /// vez, na pasta dele (a vista mora em uma pasta só).</summary>
        public static List<NoDeVistas> ComoNoNavegador(
            IEnumerable<PlaceableItem> itens) {
            var raiz = new NoDeVistas();
            foreach (var it in itens ?? new List<PlaceableItem>()) {
                var cam = it.PastasNavegador;
                // Items with no folder path go under a single "Sem pasta" node.
                if (cam == null || cam.Count == 0) cam = new List<string> { SEM_PASTA };
                var n = raiz;
                foreach (var p in cam) {
                    var tit = string.IsNullOrWhiteSpace(p) ? SEM_PASTA : p;
                    // Titles are compared exactly, so folders that differ only in case become
                    // separate nodes.
                    var f = n.Filhos.FirstOrDefault(x => x.Titulo == tit);
                    if (f == null) { f = new NoDeVistas { Titulo = tit }; n.Filhos.Add(f); }
                    n = f;
                }
                n.Itens.Add(it);
            }
            _Ordenar(raiz);
            return raiz.Filhos;
        }

        private static void _Ordenar(NoDeVistas n) {
            // "Sem pasta" is sorted last at every level, and the rest in natural order.
            n.Filhos = n.Filhos.OrderBy(f => f.Titulo == SEM_PASTA ? 1 : 0)
                .ThenBy(f => f.Titulo, ComparadorDeNumero.Instancia).ToList();
            n.Itens = n.Itens.OrderBy(i => i.Name, ComparadorDeNumero.Instancia).ToList();
            foreach (var f in n.Filhos) _Ordenar(f);
        }

        /// <summary>Monta a árvore por pavimento: pavimentos pela cota, do
        /// mais baixo para o mais alto; dentro do pavimento as plantas
        /// globais primeiro e depois os ambientes em ordem natural
        /// (derivados do padrão de nomes). Itens sem nível (NivelId
        /// negativo) vão para "Sem pavimento", no fim.</summary>
        public static List<NoDeVistas> PorPavimento(IEnumerable<PlaceableItem> itens) {
            var lista = (itens ?? new List<PlaceableItem>()).ToList();
            var raizes = new List<NoDeVistas>();
            // Only non-negative NivelId values form floors; floors are ordered by the elevation of
            // their first item.
            foreach (var pav in lista.Where(i => i.NivelId >= 0)
                .GroupBy(i => i.NivelId).OrderBy(g => g.First().NivelCota)) {
                var noPav = new NoDeVistas {
                    Titulo = string.IsNullOrEmpty(pav.First().NivelNome)
                        ? "Nível " + pav.Key.ToString() : pav.First().NivelNome
                };
                var itensDoPav = pav.ToList();
                var globais = new NoDeVistas { Titulo = GLOBAIS };
                var ambientes = new Dictionary<string, NoDeVistas>(
                    StringComparer.OrdinalIgnoreCase);
                // Items are sorted before grouping, so each environment node fills in natural
                // order.
                foreach (var it in itensDoPav.OrderBy(i => i.Name,
                    ComparadorDeNumero.Instancia)) {
                    // Every item is compared with the whole level, so this step is quadratic in
                    // the number of items on the level.
                    string amb = AmbienteDe(it, itensDoPav);
                    if (string.IsNullOrEmpty(amb)) globais.Itens.Add(it);
                    else {
                        NoDeVistas no;
                        if (!ambientes.TryGetValue(amb, out no))
                            ambientes[amb] = no = new NoDeVistas { Titulo = amb };
                        no.Itens.Add(it);
                    }
                }
                // The global-plans node is added only when it has items, and always comes before
                // the environments.
                if (globais.Itens.Count > 0) noPav.Filhos.Add(globais);
                noPav.Filhos.AddRange(ambientes.Values.OrderBy(a => a.Titulo,
                    ComparadorDeNumero.Instancia));
                raizes.Add(noPav);
            }
            var semNivel = lista.Where(i => i.NivelId < 0)
                .OrderBy(i => i.Name, ComparadorDeNumero.Instancia).ToList();
            if (semNivel.Count > 0)
                raizes.Add(new NoDeVistas { Titulo = SEM_PAVIMENTO, Itens = semNivel });
            return raizes;
        }

        /// <summary>Ambiente da vista: o do admin; senão, quando outra
        /// vista do mesmo sistema no nível se chama "NOME" ou
        /// "NOME - Detalhes" e esta se chama "NOME - ambiente", o ambiente
        /// é o que vem depois do prefixo em comum (o prefixo mais longo
        /// que bate).</summary>
        public static string AmbienteDe(PlaceableItem it,
            IList<PlaceableItem> doNivel) {
            if (it == null) return null;
            if (!string.IsNullOrEmpty(it.Ambiente)) return it.Ambiente;
            string nm = it.Name ?? "";
            // A "NOME - Detalhes" view is itself a parent, so it never gets an environment.
            if (nm.EndsWith(" - Detalhes", StringComparison.OrdinalIgnoreCase)) return null;
            string melhor = null;
            foreach (var outro in doNivel ?? new List<PlaceableItem>()) {
                if (ReferenceEquals(outro, it)) continue;
                string pai = outro.Name ?? "";
                if (pai.EndsWith(" - Detalhes", StringComparison.OrdinalIgnoreCase))
                    pai = pai.Substring(0, pai.Length - " - Detalhes".Length);
                // The parent must share the same system, so "X - Sala" under Hidráulico is not
                // attached to a Pluvial "X".
                if (pai.Length == 0
                    || FiltroDeVistas.Sistema(outro) != FiltroDeVistas.Sistema(it)
                    || !nm.StartsWith(pai + " - ", StringComparison.OrdinalIgnoreCase))
                    continue;
                // The 3 skipped characters are " - ". For "Planta - Sala 1" with parent "Planta",
                // the result is "Sala 1".
                string amb = nm.Substring(pai.Length + 3).Trim();
                // The shortest remainder wins, which means the longest matching parent prefix.
                if (amb.Length > 0 && (melhor == null || amb.Length < melhor.Length))
                    melhor = amb;
            }
            return melhor;
        }
    }

    /// <summary>Prévia de uma tabela: título, linhas de cabeçalho,
    /// linhas de dados e os totais de linhas e colunas.</summary>
    public sealed class TabelaPrevia {
        public string Titulo = "";
        public List<string[]> Cabecalho = new List<string[]>();
        public List<string[]> Linhas = new List<string[]>();
        public int TotalLinhas;
        public int TotalColunas;

        /// <summary>Serializa em texto: linha T com título, total de
        /// linhas e total de colunas; depois C (linha de cabeçalho) e
        /// L (linha de dados), com os campos separados por tab.
        /// '\t', '\n' e '\r' viram ' '.</summary>
        public string Serializar() {
            var sb = new StringBuilder();
            sb.Append("T\t").Append(_E(Titulo)).Append('\t')
              .Append(TotalLinhas).Append('\t').Append(TotalColunas).Append('\n');
            foreach (var linha in Cabecalho)
                sb.Append("C\t").Append(string.Join("\t",
                    linha.Select(_E))).Append('\n');
            foreach (var linha in Linhas)
                sb.Append("L\t").Append(string.Join("\t",
                    linha.Select(_E))).Append('\n');
            return sb.ToString();
        }

        /// <summary>Lê o texto gerado por Serializar.</summary>
        public static TabelaPrevia Ler(string texto) {
            // Empty input returns null, not an empty table.
            if (string.IsNullOrEmpty(texto)) return null;
            var t = new TabelaPrevia();
            foreach (var ln in texto.Split('\n')) {
                // Lines shorter than 2 characters, such as the empty string after the last '\n',
                // are skipped.
                if (ln.Length < 2) continue;
                var f = ln.Split('\t');
                // A T line with fewer than 4 fields is ignored; a total that fails to parse stays
                // 0.
                if (f[0] == "T" && f.Length >= 4) {
                    t.Titulo = f[1];
                    int.TryParse(f[2], out t.TotalLinhas);
                    int.TryParse(f[3], out t.TotalColunas);
                }
                else if (f[0] == "C") t.Cabecalho.Add(f.Skip(1).ToArray());
                else if (f[0] == "L") t.Linhas.Add(f.Skip(1).ToArray());
            }
            return t;
        }

        private static string _E(string s) {
            // Tabs and line breaks inside a value are turned into spaces, since they would
            // otherwise break fields and lines in Ler.
            return (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        }
    }
}
