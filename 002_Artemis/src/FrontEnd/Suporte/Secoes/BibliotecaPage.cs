/*
 * Builds a panel that filters a tutorial index by category and level and shows the matching
 * tutorials as clickable cards. The constructor builds the whole tree once through _Build, and
 * afterwards only the cards panel is rebuilt. Category chips add or remove ids in a shared set,
 * where an empty set means no category filter. Level chips are single-select. Every chip click
 * first updates which chips are highlighted and then calls _Renderizar, which clears and refills
 * the cards. Clicking a card passes its tutorial to the owning window's AbrirTutorial.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Suporte.Componentes;
using Artemis.FrontEnd.Suporte.Conteudo;

namespace Artemis.FrontEnd.Suporte.Secoes;

/// <summary>
/// Aba "Biblioteca": replica a tela principal da Ajuda (categorias + lista
/// de tutoriais). Ao clicar em um tutorial, abre um sub-view dentro da
/// propria central (sem janela separada).
/// </summary>
public class BibliotecaPage
{
    private readonly IndiceConteudo _indice;
    private readonly CentralSuporteWindow _janela;
    private readonly StackPanel _root;

    /// <summary>
    /// An empty set means every category passes; the "Todas" chip is highlighted exactly when this
    /// set is empty.
    /// </summary>
    private readonly HashSet<string> _categoriasAtivas = new();
    private string _nivelAtivo = "Todos";
    /// <summary>
    /// Assigned in _Build just before the first _Renderizar call, which reads it without a null
    /// check.
    /// </summary>
    private WrapPanel _wrapCards;

    public BibliotecaPage(IndiceConteudo indice, CentralSuporteWindow janela)
    {
        _indice = indice;
        _janela = janela;
        _root = new StackPanel();
        _Build();
    }

    public UIElement GetContent() => _root;

    private void _Build()
    {
        // --- Filtros de categoria ------------------------------------
        _root.Children.Add(_RotuloFiltro("FILTRAR POR CATEGORIA"));
        var wrapCats = new WrapPanel { Margin = new Thickness(0, 0, 0, 16) };
        // "_todos" is a marker id that _AtualizarChipsCategoria tests for, so a real category with
        // that id would be highlighted by the empty-set rule instead.
        var chipTodos = new ChipCategoriaControl(
            new CategoriaInfo
            {
                Id = "_todos", Nome = "Todas",
                CorClaro = "#7355C8", CorEscuro = "#7355C8"
            }, true);
        chipTodos.Clicado += _ =>
        {
            _categoriasAtivas.Clear();
            _AtualizarChipsCategoria(wrapCats);
            _Renderizar();
        };
        wrapCats.Children.Add(chipTodos);

        foreach (var cat in _indice.Categorias)
        {
            var chip = new ChipCategoriaControl(cat, false);
            chip.Clicado += id =>
            {
                // Clicking toggles membership. For example, with the set {A}, a click on A leaves
                // {}, which shows every tutorial and highlights "Todas" again.
                if (_categoriasAtivas.Contains(id))
                    _categoriasAtivas.Remove(id);
                else
                    _categoriasAtivas.Add(id);
                _AtualizarChipsCategoria(wrapCats);
                _Renderizar();
            };
            wrapCats.Children.Add(chip);
        }
        _root.Children.Add(wrapCats);

        // --- Filtro de nivel -----------------------------------------
        _root.Children.Add(_RotuloFiltro("NIVEL"));
        var wrapNivel = new WrapPanel { Margin = new Thickness(0, 0, 0, 20) };
        foreach (var n in new[] { "Todos", "Iniciante", "Intermediario", "Avancado" })
        {
            var nivelArg = n;
            var chipNivel = new ChipCategoriaControl(
                new CategoriaInfo
                {
                    Id = nivelArg, Nome = nivelArg,
                    CorClaro = ArtemisTheme.BotaoPrimarioHex,
                    CorEscuro = ArtemisTheme.AccentHex
                }, nivelArg == "Todos");
            chipNivel.Clicado += id =>
            {
                // The chip id is the level label itself, and every level chip is re-evaluated so
                // only the clicked one stays active.
                _nivelAtivo = id;
                foreach (var c in wrapNivel.Children.OfType<ChipCategoriaControl>())
                    c.Ativo = c.CategoriaId == id;
                _Renderizar();
            };
            wrapNivel.Children.Add(chipNivel);
        }
        _root.Children.Add(wrapNivel);

        // --- Cards de tutoriais (re-renderiza conforme filtros) --------
        _wrapCards = new WrapPanel { Margin = new Thickness(0, 4, 0, 20) };
        _root.Children.Add(_wrapCards);

        _Renderizar();
    }

    private void _AtualizarChipsCategoria(WrapPanel wrap)
    {
        foreach (var c in wrap.Children.OfType<ChipCategoriaControl>())
        {
            if (c.CategoriaId == "_todos")
                c.Ativo = _categoriasAtivas.Count == 0;
            else
                c.Ativo = _categoriasAtivas.Contains(c.CategoriaId);
        }
    }

    /// <summary>
    /// Runs on every filter change. A tutorial is kept only if it passes both filters.
    /// </summary>
    private void _Renderizar()
    {
        _wrapCards.Children.Clear();

        var filtrados = _indice.Tutoriais.Where(t =>
        {
            var catOk = _categoriasAtivas.Count == 0
                        || _categoriasAtivas.Contains(t.Categoria);
            var nivelOk = _nivelAtivo == "Todos"
                          || t.Nivel == _nivelAtivo;
            return catOk && nivelOk;
        }).ToList();

        // An empty result shows a single message instead of leaving the panel blank.
        if (filtrados.Count == 0)
        {
            _wrapCards.Children.Add(new TextBlock
            {
                Text = "Nenhum tutorial encontrado com esses filtros.",
                FontSize = 13,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(4, 20, 0, 20)
            });
            return;
        }

        // Descending on a bool puts featured tutorials (true) first; each group is then sorted
        // alphabetically by title.
        var ordenados = filtrados
            .OrderByDescending(x => x.Destaque)
            .ThenBy(x => x.Titulo);

        foreach (var t in ordenados)
        {
            // Yields null when no category has the tutorial's Categoria id, and that null is
            // passed to the card unchanged.
            var cat = _indice.Categorias
                .FirstOrDefault(c => c.Id == t.Categoria);
            var card = new CartaoTutorialControl(t, cat);
            card.Clicado += tutorial => _janela.AbrirTutorial(tutorial);
            _wrapCards.Children.Add(card);
        }
    }

    private TextBlock _RotuloFiltro(string nome) => new()
    {
        Text = nome,
        FontSize = 10,
        FontWeight = FontWeights.Bold,
        Foreground = ArtemisTheme.TextoDicaBrush,
        Margin = new Thickness(2, 0, 0, 8)
    };
}
