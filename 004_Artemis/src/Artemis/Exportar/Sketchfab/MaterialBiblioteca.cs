using System.Collections.Generic;
using System.Linq;

namespace Artemis.Exportar.Sketchfab
{
    /// <summary>
    /// Biblioteca de 28 materiais padrão em 6 categorias. Cada um tem cor + brilho +
    /// metalicidade + tipo de textura (nome descritivo, ex: "Galvanizado medio 02").
    /// </summary>
    public static class MaterialBiblioteca
    {
        /// <summary>
        /// Returns the backing list itself typed as read-only; the items are mutable objects, so a
        /// caller editing an item's fields changes the shared preset for everyone.
        /// </summary>
        public static IReadOnlyList<MaterialBibliotecaItem> Itens => _itens;

        public static IEnumerable<MaterialBibliotecaItem> ItensPorCategoria(string categoria)
        {
            if (string.IsNullOrEmpty(categoria) || categoria == "Todos") return _itens;
            // "Texturas" is not a category of any item; it selects by label instead, e.g. "Aco
            // Inox" (Escovado) and "ABS" (Foca) are included while "PVC Branco" (Liso) and "Vidro
            // Comum" (Transparente) are not, giving 15 of the 28 items.
            if (string.Equals(categoria, "Texturas", System.StringComparison.OrdinalIgnoreCase))
                return _itens.Where(i => !string.IsNullOrEmpty(i.Textura)
                      && !string.Equals(i.Textura, "Liso", System.StringComparison.OrdinalIgnoreCase)
                      && !string.Equals(i.Textura, "Transparente", System.StringComparison.OrdinalIgnoreCase));
            // Case-insensitive, so "metais" returns the 6 metal items; an unknown name yields an
            // empty, lazily evaluated sequence rather than null.
            return _itens.Where(i => string.Equals(i.Categoria, categoria, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The first and last entries are pseudo-categories handled specially by ItensPorCategoria;
        /// the six between them match item Categoria values exactly.
        /// </summary>
        public static readonly string[] Categorias = { "Todos", "Metais", "Plasticos", "Concreto", "Vidro", "Madeira", "Outros", "Texturas" };

        /// <summary>
        /// List order is the order callers see, both from Itens and from every ItensPorCategoria
        /// filter.
        /// </summary>
        private static readonly List<MaterialBibliotecaItem> _itens = new List<MaterialBibliotecaItem>
        {
            // ── Metais ──
            new MaterialBibliotecaItem { Categoria = "Metais",    Nome = "Metal - Galvanizado",     R = 176, G = 176, B = 176, Brilho = 0.35, Metalicidade = 0.8,  Textura = "Galvanizado medio 02" },
            new MaterialBibliotecaItem { Categoria = "Metais",    Nome = "Metal - Pintado",         R = 107, G = 114, B = 128, Brilho = 0.5,  Metalicidade = 0.2,  Textura = "Liso" },
            new MaterialBibliotecaItem { Categoria = "Metais",    Nome = "Aco Inox",                R = 192, G = 200, B = 208, Brilho = 0.7,  Metalicidade = 0.95, Textura = "Escovado" },
            new MaterialBibliotecaItem { Categoria = "Metais",    Nome = "Aluminio",                R = 216, G = 216, B = 216, Brilho = 0.55, Metalicidade = 0.9,  Textura = "Anodizado" },
            new MaterialBibliotecaItem { Categoria = "Metais",    Nome = "Cobre",                   R = 184, G = 115, B = 51,  Brilho = 0.6,  Metalicidade = 0.95, Textura = "Polido" },
            new MaterialBibliotecaItem { Categoria = "Metais",    Nome = "Latao",                   R = 200, G = 169, B = 104, Brilho = 0.65, Metalicidade = 0.9,  Textura = "Polido" },
            // ── Plásticos ──
            new MaterialBibliotecaItem { Categoria = "Plasticos", Nome = "PVC Branco",              R = 248, G = 248, B = 248, Brilho = 0.3,  Metalicidade = 0,    Textura = "Liso" },
            new MaterialBibliotecaItem { Categoria = "Plasticos", Nome = "PVC Marrom (Esgoto)",     R = 139, G = 92,  B = 63,  Brilho = 0.3,  Metalicidade = 0,    Textura = "Liso" },
            new MaterialBibliotecaItem { Categoria = "Plasticos", Nome = "PVC Soldavel",            R = 208, G = 216, B = 224, Brilho = 0.4,  Metalicidade = 0,    Textura = "Liso" },
            new MaterialBibliotecaItem { Categoria = "Plasticos", Nome = "ABS",                     R = 48,  G = 48,  B = 48,  Brilho = 0.5,  Metalicidade = 0,    Textura = "Foca" },
            new MaterialBibliotecaItem { Categoria = "Plasticos", Nome = "PPR Verde",               R = 91,  G = 168, B = 91,  Brilho = 0.4,  Metalicidade = 0,    Textura = "Liso" },
            new MaterialBibliotecaItem { Categoria = "Plasticos", Nome = "CPVC",                    R = 229, G = 199, B = 127, Brilho = 0.35, Metalicidade = 0,    Textura = "Liso" },
            new MaterialBibliotecaItem { Categoria = "Plasticos", Nome = "Polietileno (PE)",        R = 24,  G = 24,  B = 24,  Brilho = 0.25, Metalicidade = 0,    Textura = "Liso" },
            // ── Concreto ──
            new MaterialBibliotecaItem { Categoria = "Concreto",  Nome = "Concreto Aparente",       R = 176, G = 175, B = 168, Brilho = 0.1,  Metalicidade = 0,    Textura = "Rugoso" },
            new MaterialBibliotecaItem { Categoria = "Concreto",  Nome = "Concreto Pintado",        R = 224, G = 224, B = 224, Brilho = 0.2,  Metalicidade = 0,    Textura = "Liso" },
            new MaterialBibliotecaItem { Categoria = "Concreto",  Nome = "Argamassa",               R = 200, G = 192, B = 176, Brilho = 0.1,  Metalicidade = 0,    Textura = "Rustico" },
            // ── Vidro ──
            new MaterialBibliotecaItem { Categoria = "Vidro",     Nome = "Vidro Comum",             R = 192, G = 224, B = 232, Brilho = 0.95, Metalicidade = 0,    Textura = "Transparente" },
            new MaterialBibliotecaItem { Categoria = "Vidro",     Nome = "Vidro Fosco",             R = 224, G = 229, B = 232, Brilho = 0.4,  Metalicidade = 0,    Textura = "Foca" },
            new MaterialBibliotecaItem { Categoria = "Vidro",     Nome = "Acrilico",                R = 208, G = 216, B = 224, Brilho = 0.85, Metalicidade = 0,    Textura = "Polido" },
            // ── Madeira ──
            new MaterialBibliotecaItem { Categoria = "Madeira",   Nome = "Madeira Clara",           R = 217, G = 179, B = 131, Brilho = 0.3,  Metalicidade = 0,    Textura = "Veios" },
            new MaterialBibliotecaItem { Categoria = "Madeira",   Nome = "Madeira Escura",          R = 107, G = 68,  B = 35,  Brilho = 0.35, Metalicidade = 0,    Textura = "Veios" },
            new MaterialBibliotecaItem { Categoria = "Madeira",   Nome = "MDF",                     R = 192, G = 144, B = 96,  Brilho = 0.2,  Metalicidade = 0,    Textura = "Liso" },
            new MaterialBibliotecaItem { Categoria = "Madeira",   Nome = "Compensado",              R = 200, G = 156, B = 110, Brilho = 0.2,  Metalicidade = 0,    Textura = "Veios" },
            // ── Outros ──
            new MaterialBibliotecaItem { Categoria = "Outros",    Nome = "Borracha",                R = 31,  G = 31,  B = 31,  Brilho = 0.15, Metalicidade = 0,    Textura = "Liso" },
            new MaterialBibliotecaItem { Categoria = "Outros",    Nome = "Pintura Branca",          R = 250, G = 250, B = 250, Brilho = 0.4,  Metalicidade = 0,    Textura = "Liso" },
            new MaterialBibliotecaItem { Categoria = "Outros",    Nome = "Pintura Cinza",           R = 128, G = 128, B = 128, Brilho = 0.4,  Metalicidade = 0,    Textura = "Liso" },
            new MaterialBibliotecaItem { Categoria = "Outros",    Nome = "Tijolo",                  R = 168, G = 85,  B = 64,  Brilho = 0.1,  Metalicidade = 0,    Textura = "Rugoso" },
            new MaterialBibliotecaItem { Categoria = "Outros",    Nome = "Ceramica",                R = 232, G = 216, B = 192, Brilho = 0.5,  Metalicidade = 0,    Textura = "Polido" },
        };
    }

    /// <summary>
    /// Mutable data holder for one catalogue entry; fields are public and unchecked.
    /// </summary>
    public class MaterialBibliotecaItem
    {
        public string Categoria;
        public string Nome;
        public byte R, G, B;
        /// <summary>
        /// Catalogue values lie between 0.1 and 0.95.
        /// </summary>
        public double Brilho;
        /// <summary>
        /// 0 for every non-metal entry; metals range from 0.2 to 0.95.
        /// </summary>
        public double Metalicidade;
        /// <summary>
        /// "Liso" and "Transparente" count as no texture for the "Texturas" filter; any other
        /// non-empty label counts as textured.
        /// </summary>
        public string Textura;

        /// <summary>
        /// Two uppercase hex digits per channel, e.g. Cobre (184, 115, 51) gives "#B87333".
        /// </summary>
        public string Hex => $"#{R:X2}{G:X2}{B:X2}";
    }
}
