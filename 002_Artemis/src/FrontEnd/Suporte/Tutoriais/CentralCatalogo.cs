/*
 * Holds a fixed table of home-screen cards, each tying a tutorial id to a display name, the ribbon
 * panel it belongs to and an icon resource name. Callers read Itens directly or look a card up by
 * id with Achar.
 */
using System.IO.Packaging;
using System.Windows;
using System.Windows.Controls;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Suporte.Tutoriais
{
    // Catalogo dos cards da tela inicial: cada item pertence a um painel da faixa e
    // guarda o id do tutorial e o nome do icone.
    internal static class CentralCatalogo
    {
        public sealed class Item
        {
            /// <summary>
            /// Icon names ending in 16 are tried first as their 32 variant by
            /// CentralVisual.IconeTutorial.
            /// </summary>
            public string Id, Nome, Painel, Icone;
        }

        /// <summary>
        /// readonly fixes only the array reference; the entries and their fields stay writable.
        /// </summary>
        public static readonly Item[] Itens = new[]
        {
            // Detalhamento
            new Item { Id = "cv", Nome = "Criar Vistas", Painel = "Detalhamento", Icone = "CriarVistasIcon32" },
            new Item { Id = "cp", Nome = "Criar Pranchas", Painel = "Detalhamento", Icone = "CriarPranchasIcon32" },
            new Item { Id = "dv", Nome = "Detalhar Vistas", Painel = "Detalhamento", Icone = "DetalharVistasIcon32" },
            new Item { Id = "prefjan", Nome = "Preferências: janela", Painel = "Detalhamento", Icone = "Preferencias_Detalhamento16" },
            new Item { Id = "pref", Nome = "Preferências: vistas", Painel = "Detalhamento", Icone = "Preferencias_Detalhamento16" },
            new Item { Id = "fam", Nome = "Preferências: famílias", Painel = "Detalhamento", Icone = "BibliotecaIcon16" },

            // Produtividade e Segurança
            new Item { Id = "bib", Nome = "Biblioteca", Painel = "Produtividade e Segurança", Icone = "BibliotecaIcon32" },

            // Exportar
            new Item { Id = "pdf", Nome = "Exportar Pranchas (PDF)", Painel = "Exportar", Icone = "PranchasIcon32" },
            new Item { Id = "lm", Nome = "Lista de Materiais", Painel = "Exportar", Icone = "ListaMateriaisIcon32" },
            new Item { Id = "ifc", Nome = "IFC Colorido", Painel = "Exportar", Icone = "IFCColoridoIcon32" },
            new Item { Id = "skf", Nome = "Sketchfab", Painel = "Exportar", Icone = "SketchfabIcon32" },

            // Suporte
            new Item { Id = "sup", Nome = "Suporte", Painel = "Suporte", Icone = "SuporteIcon32" },
        };

        public static Item Achar(string id)
        {
            // Linear scan with ordinal, case-sensitive equality; the first matching Id wins, so a
            // repeated Id would hide later entries.
            foreach (var it in Itens) if (it.Id == id) return it;
            // A null or unknown id returns null, so callers must check the result.
            return null;
        }
    }
}
