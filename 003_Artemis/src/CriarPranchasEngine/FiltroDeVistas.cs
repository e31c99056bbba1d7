using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CriarPranchasEngine {

    /// <summary>
    /// Filtro da lista de prancham: categoria, tipo e SISTEMA —
    /// "Plantas de Hidráulico", "Hidráulico x Esgoto". Os itens são
    /// existentes no projeto (filtro simples, combinável com a busca)
    /// ou DWG (_Sistema/_Tipo no nome, forçados na importação).
    /// O Tipo NÃO é a categoria do Revit: o que se quer é "Planta de
    /// forro", "Elevação" e "Legenda" no que o PO já escolhe — e o
    /// nome natural de cada um (ex.: "Planta Área de Lazer na Cobertura
    /// + pav. mezanino" é planta, não legenda). Por isso o valor
    /// canônico do tipo é a própria escolha do tipo de prancha, que
    /// coincide com os nomes de administração.
    /// </summary>
    public static class FiltroDeVistas {

        /// <summary>Filtro de cada coluna: "*" = todos.</summary>
        public const string TODOS = "*";

        /// <summary>Vista sem sistema detectado (e tabela/legenda solta).</summary>
        public const string SEM_SISTEMA = "Sem sistema";

        /// <summary>Categorias canônicas — o admin já classifica.</summary>
        public const string VISTAS = "Vistas";
        public const string LEGENDAS = "Legendas";
        public const string TABELAS = "Tabelas/Quantidades";
        public static readonly string[] Categorias = new string[] {
            VISTAS, LEGENDAS, TABELAS
        };

        /// <summary>A que categoria o item pertence (pelo tipo de
        /// prancham).</summary>
        public static string Categoria(PlaceableItem it) {
            // A null item or any non-legend, non-table type counts as Vistas.
            switch (it?.Type) {
                case PlaceableType.Legenda:
                    return LEGENDAS;
                case PlaceableType.Tabela:
                case PlaceableType.ListaMateriais:
                    return TABELAS;
                default:
                    return VISTAS;
            }
        }

        /// <summary>O tipo EXATO da vista, como é nomeado no Revit
        /// ("Plantas de forro", "Levantamento de material"). Os itens
        /// de administração já carregam ele (TipoRevit); a inferência
        /// por tipo de prancham cobre o resto.</summary>
        public static string Tipo(PlaceableItem it) {
            // A TipoRevit set by the admin overrides any inference from the item type.
            if (!string.IsNullOrEmpty(it?.TipoRevit)) return it.TipoRevit;
            switch (it?.Type) {
                case PlaceableType.PlantaBaixa: return "Plantas de piso";
                case PlaceableType.PlantaForro: return "Plantas de forro";
                case PlaceableType.PlantaEngenharia: return "Plantas estruturais";
                case PlaceableType.PlantaArea: return "Plantas de área";
                case PlaceableType.Elevacao: return "Elevações";
                case PlaceableType.Corte: return "Cortes";
                case PlaceableType.Vista3D: return "Vistas 3D";
                case PlaceableType.Detalhe: return "Vistas de detalhe";
                case PlaceableType.Desenho: return "Vistas de desenho";
                case PlaceableType.Imagem: return "Renderizações";
                case PlaceableType.Tabela: return "Tabela";
                case PlaceableType.ListaMateriais: return "Levantamento de material";
                case PlaceableType.Legenda: return "Legenda";
            }
            // Every type not listed above falls into "Outros".
            return "Outros";
        }

        /// <summary>Tipos presentes na categoria — só eles aparecem na
        /// troca do combo (nada de tipo se no menu).</summary>
        public static List<string> TiposPresentes(
            IEnumerable<PlaceableItem> itens, string categoria) {
            // Legends have no type combo, so an empty list is returned for that category.
            if (categoria == LEGENDAS) return new List<string>();
            var ordem = _OrdemDosTipos;
            return (itens ?? new List<PlaceableItem>())
                .Where(i => Categoria(i) == categoria)
                .Select(Tipo).Distinct().ToList()
                .OrderBy(t => {
                    // Types outside the fixed order get 999 and then sort alphabetically after the
                    // known ones.
                    int k = Array.IndexOf(ordem, t);
                    return k < 0 ? 999 : k;
                })
                .ThenBy(t => t, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>Ordem fixa: os 12 tipos do admin na prioridade dele.
        /// O que sobra entra no fim (999).</summary>
        private static readonly string[] _OrdemDosTipos = new string[] {
            "Plantas de piso", "Plantas de forro", "Plantas estruturais",
            "Plantas de área", "Elevações", "Cortes", "Vistas 3D",
            "Vistas de detalhe", "Vistas de desenho", "Renderizações",
            "Tabela", "Levantamento de material"
        };

        /// <summary>Siglas de disciplina → sistema.</summary>
        private static readonly Dictionary<string, string> _Siglas =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
                { "HID", "Hidráulico" }, { "ESG", "Esgoto" },
                { "SAN", "Esgoto" }, { "AF", "Água Fria" },
                { "AQ", "Água Quente" }, { "EG", "Esgoto" },
                { "PL", "Pluvial" }, { "CV", "Ventilação" },
                { "DR", "Drenagem" }, { "ES", "Esgoto Sabão" },
                { "RC", "Recirculação" }
            };

        /// <summary>Palavras procuradas no nome normalizado, na ordem:
        /// mais específico antes. String[]{chave normalizada, sistema}.</summary>
        private static readonly string[][] _Palavras = new string[][] {
            new[] { "AGUA FRIA", "Água Fria" },
            new[] { "AGUA QUENTE", "Água Quente" },
            new[] { "RECIRCULACAO", "Recirculação" },
            new[] { "VENTILACAO", "Ventilação" },
            new[] { "PLUVIAL", "Pluvial" }, new[] { "DRENAGEM", "Drenagem" },
            new[] { "ESGOTO", "Esgoto" }, new[] { "SANITARIO", "Esgoto" },
            new[] { "HIDRAULICO", "Hidráulico" }, new[] { "HIDRAULICA", "Hidráulico" }
        };

        /// <summary>Sistema da prancham: a sigla do item (_Sistema,
        /// forçado na importação do DWG) ou uma sigla conhecida em
        /// maiúsculas no nome ("Legendas [HID] - ..."), senão as palavras
        /// do nome normalizado. Sem nada → SEM_SISTEMA.</summary>
        public static string Sistema(PlaceableItem it) {
            if (it == null) return SEM_SISTEMA;
            // _Sistema: a importação do DWG já resolveu (diálogo, sigla)
            if (!string.IsNullOrEmpty(it.Sigla)) {
                string n;
                // An unknown sigla is returned as it stands, so it still forms its own system
                // group in the filter.
                return _Siglas.TryGetValue(it.Sigla, out n) ? n : it.Sigla;
            }
            // sigla em maiúsculas em qualquer posição do nome —
            // só conta se a sigla é conhecida
            var sb = new StringBuilder();
            // The trailing space flushes the last token, so a sigla at the very end of the name is
            // still checked.
            foreach (char ch in (it.Name ?? "") + " ") {
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);
                else if (sb.Length > 0) {
                    string tok = sb.ToString();
                    sb.Clear();
                    string n;
                    // Only all-uppercase tokens count, so ordinary words like "es" or "pl" inside
                    // a name are not read as siglas.
                    if (tok == tok.ToUpperInvariant() &&
                        _Siglas.TryGetValue(tok, out n)) return n;
                }
            }
            // palavras do nome, a primeira da lista que aparece vence
            // ("Água Quente - Bloco B" → Água Quente, "Pavimento baixo -
            // Esgoto Pluvial & Ventilação" → Ventilação)
            string norm = MotorPlano.NormNome(it.Name);
            // The first entry of _Palavras found in the name wins, so the list order decides ties;
            // "AGUA FRIA" must stay above the plainer words.
            foreach (var p in _Palavras)
                if (norm.Contains(p[0])) return p[1];
            return SEM_SISTEMA;
        }

        /// <summary>Passa pelo filtro? (categoria "*"/vazio = todas; AND
        /// com a busca por nome.)</summary>
        public static bool Passa(PlaceableItem it, string busca,
            string categoria, string tipo, string sistema) {
            if (it == null) return false;
            // An empty value or "*" switches a column's filter off; the active filters are
            // combined with AND.
            if (!string.IsNullOrEmpty(categoria) && categoria != TODOS
                && Categoria(it) != categoria) return false;
            if (!string.IsNullOrEmpty(tipo) && tipo != TODOS
                && Tipo(it) != tipo) return false;
            if (!string.IsNullOrEmpty(sistema) && sistema != TODOS
                && Sistema(it) != sistema) return false;
            busca = (busca ?? "").Trim();
            // Both the name and the search text are normalized before Contains, so the search
            // matches regardless of how the name was typed.
            if (busca.Length > 0 && !MotorPlano.NormNome(it.Name)
                .Contains(MotorPlano.NormNome(busca))) return false;
            return true;
        }

        /// <summary>A lista após os filtros.</summary>
        public static List<PlaceableItem> Aplicar(
            IEnumerable<PlaceableItem> itens, string busca,
            string categoria, string tipo, string sistema) {
            return (itens ?? new List<PlaceableItem>())
                .Where(i => Passa(i, busca, categoria, tipo, sistema))
                .ToList();
        }

        /// <summary>Sistemas presentes no conjunto atual (já filtrado
        /// pela categoria, pelo tipo e pela busca, SEM o próprio filtro de
        /// sistema) com a contagem; "Sem sistema" fica no fim.</summary>
        public static List<KeyValuePair<string, int>> Sistemas(
            IEnumerable<PlaceableItem> itens,
            string busca, string categoria, string tipo) {
            var lista = Aplicar(itens, busca, categoria, tipo, TODOS);
            return lista.GroupBy(Sistema)
                .OrderBy(g => g.Key == SEM_SISTEMA ? 1 : 0)
                .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => new KeyValuePair<string, int>(g.Key, g.Count()))
                .ToList();
        }
    }
}
