/*
 * Deletes a whole category after confirmation, keeps a search index keyed by file path, and
 * filters and redraws the card list. _AplicarFiltro is the central path: it narrows _itens by
 * category, source, tags and favorites, then tokenizes the query and prunes it against the index
 * vocabulary. It scores the rest through _Pontuar, which reads _idxBusca via _Idx, and rebuilds
 * _stkLista. _ReconstruirIndiceBusca fills _idxBusca from _itensCrus; items missing from it are
 * indexed again on every _Idx call instead of being cached.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Artemis.FrontEnd.Shared;
using ProdutividadeArtemis.Biblioteca;

namespace Artemis.FrontEnd.Produtividade;

/// <summary>
/// Biblioteca de famílias — janela principal. Esta parte cuida da exclusão de
/// categoria, do índice de busca e da filtragem/montagem da lista de cards.
/// </summary>
public partial class BibliotecaModerna : Window
{
    #region Excluir categoria de uma vez

    /// <summary>
    /// Apaga a categoria inteira em um passo, após confirmação. Fecha o
    /// detalhe se estiver mostrando algum item da categoria e recarrega os
    /// cards.
    /// </summary>
    private void _ExcluirCategoriaUi(string cat)
    {
        // While OcupadoComApi is set the call returns at once, with no dialog and no change.
        if (OcupadoComApi)
            return;

        try
        {
            // Counted case-insensitively. The total picks the message text and is passed to
            // Confirmar as true only when items would be deleted.
            int total = _itens.Count(i =>
                i.Categoria.Equals(cat, StringComparison.OrdinalIgnoreCase));

            string corpo = total == 0
                ? $"Excluir a categoria vazia \"{cat}\"?"
                : $"Excluir a categoria \"{cat}\" e os {total} item(ns) dentro dela?\n\nOS ARQUIVOS SERÃO APAGADOS do disco.";

            // Cancelling returns before the detail window, the folder or the filter state is
            // touched.
            if (!DialogHelper.Confirmar("Confirmar exclusão", corpo, "Excluir",
                    "Cancelar", total > 0, this))
                return;

            // se o detalhe estiver mostrando uma família dessa categoria,
            // fecha ANTES de mexer na pasta
            if (_janDetalhes != null && _janDetalhes.IsLoaded && _janDetalhes.CaminhoExibido != null)
            {
                // The shown item is found by comparing paths case-insensitively; if that path is
                // not in _itens, the detail window stays open.
                var shown = _itens.FirstOrDefault(i =>
                    string.Equals(i.CaminhoArquivo, _janDetalhes.CaminhoExibido, StringComparison.OrdinalIgnoreCase));

                if (shown != null && shown.Categoria.Equals(cat, StringComparison.OrdinalIgnoreCase))
                    _janDetalhes.FecharSeMostrando(shown.CaminhoArquivo);
            }

            // Any exception from here on lands in the catch below, so the footer summary is only
            // written after the deletion and the reload both succeed.
            BibliotecaAction.ExcluirCategoria(cat);

            // Without this the list would stay filtered by a category that no longer exists and
            // show nothing.
            if (cat.Equals(_categoriaAtiva, StringComparison.OrdinalIgnoreCase))
                _categoriaAtiva = null;

            _RecarregarTudo();
            _lblResumoRodape!.Text =
                $"Categoria \"{cat}\" excluída" + (total > 0 ? $" ({total} item(ns))" : "") + "  ✓";
        }
        catch (Exception ex)
        {
            // Nothing is rolled back on error; whatever the deletion already did stays, and the
            // list is not reloaded.
            BibMsg.Show("Erro: " + ex.Message, "RaltaTix — Biblioteca");
        }
    }

    #endregion

    #region Selecionar pasta e Índice da busca

    /// <summary>
    /// Liga "usar descrição como título" do diálogo de pasta — por reflexão.
    /// Se a propriedade não existir ou não puder ser escrita, nada acontece.
    /// </summary>
    private static void _UsarDescricaoComoTitulo(object fbd)
    {
        // Exceptions from reflection or the setter are swallowed, so any object type may be passed
        // in.
        try
        {
            PropertyInfo? p = fbd.GetType().GetProperty("UseDescriptionForTitle");

            if (p != null && p.CanWrite)
                p.SetValue(fbd, true, null);
        }
        catch { }
    }

    /// <summary>
    /// Reconstrói o índice de busca — um <see cref="BuscaBib.Indexar"/> por item
    /// da biblioteca, chaveado pelo caminho do arquivo.
    /// </summary>
    private void _ReconstruirIndiceBusca()
    {
        // Clearing first keeps items that left _itensCrus from lingering in the index.
        _idxBusca.Clear();

        // A null _itensCrus leaves the index empty. Items without a path are skipped, and with
        // duplicate paths the last item wins.
        foreach (var it in _itensCrus ?? new List<ItemBiblioteca>())
        {
            if (it != null && !string.IsNullOrEmpty(it.CaminhoArquivo))
                _idxBusca[it.CaminhoArquivo!] = BuscaBib.Indexar(it);
        }
    }

    #endregion

    // ════════════════════ Render lista ════════════════════

    /// <summary>
    /// Índice do item já existente; se o item não estiver no índice, indexa
    /// na hora, sem guardá-lo.
    /// </summary>
    private BuscaBib.ItemBusca _Idx(ItemBiblioteca it)
    {
        // A null item or path goes straight to Indexar, so the result is never taken from the
        // cache for it.
        if (it != null && it.CaminhoArquivo != null && _idxBusca.TryGetValue(it.CaminhoArquivo, out var idx))
            return idx;

        return BuscaBib.Indexar(it);
    }

    /// <summary>
    /// Rebuilds the visible list from the current filters and query, then updates the footer with
    /// the full match count.
    /// </summary>
    private void _AplicarFiltro()
    {
        if (!BibliotecaAction.TemPastaConfigurada && _itens.Count == 0)
            return;   // tela do gate: ainda ninguém apontou a biblioteca

        string q = (_txtBusca?.Text ?? "").Trim();

        // Category, source and tags must all pass. For tags it is enough that any one of the
        // item's tags is active.
        var baseF = _itens.Where(i =>
        {
            if (_categoriaAtiva != null && !i.Categoria.Equals(_categoriaAtiva, StringComparison.OrdinalIgnoreCase))
                return false;

            if (_fonteCategoriaAtiva != null && _FonteDoItem(i) != _fonteCategoriaAtiva)
                return false;

            if (_etiquetasAtivas.Count > 0 &&
                (i.Etiquetas == null || !i.Etiquetas.Any(t => _etiquetasAtivas.Contains(t))))
                return false;

            return true;
        }).ToList();

        // Favorites are filtered after the others and are not listed among the active filters in
        // the empty-result message.
        if (_soFavoritos)
            baseF = baseF.Where(i => BibliotecaFavoritos.EhFavorito(i)).ToList();

        var matched  = new List<ItemBiblioteca>();
        var ignorado = new List<BuscaBib.Ignorado>();
        // Maps a file path, case-insensitively, to the type evidence returned by Avaliar; each row
        // reads it back in _BuildRow.
        var evidencia = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);

        // An empty query keeps every filtered item in its original order, with no scoring.
        if (q.Length == 0)
        {
            matched = baseF;
        }
        else
        {
            var toks = BuscaBib.Tokenizar(q);
            // desconhecidos pelo VOCABULÁRIO dos itens da biblioteca: viram
            // ignorados logo — sem isso, manter todos garantiria 0 resultados
            toks = BuscaBib.TirarDesconhecidos(toks, _idxBusca.Values, ignorado);
            // ignorado is passed along so tokens dropped here can also appear in the banner of
            // ignored terms.
            toks = BuscaBib.AplicarTeto(toks, ignorado);
            matched = _Pontuar(baseF, toks, evidencia);

            // Second pass without connecting words; a null result means nothing was removed, so
            // the empty result stands.
            if (matched.Count == 0)
            {
                var reduzido = BuscaBib.TirarLigacao(toks, ignorado);

                if (reduzido != null)
                {
                    evidencia.Clear();
                    matched = _Pontuar(baseF, reduzido, evidencia);
                }
            }
        }

        // Pending previews are dropped along with the rows they belonged to.
        _previewsPendentes.Clear();
        _stkLista!.Children.Clear();

        // An empty library takes priority over the no-match message.
        if (_itens.Count == 0)
        {
            _stkLista.Children.Add(_EstadoVazio(
                "Biblioteca vazia",
                "Use o botão + na faixa azul para enviar famílias do projeto aberto, ou ↑ para importar .rfa do disco."));
        }
        else if (matched.Count == 0)
        {
            var filtros = new List<string>();

            if (q.Length > 0) filtros.Add($"busca \"{q}\"");
            if (_etiquetasAtivas.Count > 0) filtros.Add("etiqueta " + string.Join("/", _etiquetasAtivas.ToArray()));
            if (_categoriaAtiva != null) filtros.Add($"categoria \"{_categoriaAtiva}\"");

            string msg = filtros.Count > 0
                ? "Filtros ativos: " + string.Join(" + ", filtros) + "."
                : "Ajuste a busca ou escolha outra categoria na faixa azul.";

            // Connecting words are left out of the "no family has" list, since they are not
            // missing content.
            var nada = ignorado.Where(g => g.Motivo != "palavra de ligação").Select(g => g.Token).ToArray();

            if (nada.Length > 0)
                msg += $"  Nenhuma família tem: {string.Join(", ", nada)}.";

            // The "Limpar filtros" button appears only when a query, tag or category filter is
            // listed.
            _stkLista.Children.Add(_EstadoVazio("Nada encontrado", msg, filtros.Count > 0));
        }
        else
        {
            // The banner lists every ignored token, connecting words included.
            if (ignorado.Count > 0)
                _stkLista.Children.Add(_FaixaTermosIgnorados(ignorado));

            // Rendering is capped. For example, 450 matches give 300 rows plus the line "mostrando
            // 300 de 450".
            const int limit = 300;

            int total = matched.Count;

            foreach (var item in matched.Take(limit))
            {
                // Items without evidence get a null emTipo.
                evidencia.TryGetValue(item.CaminhoArquivo ?? "", out var emTipo);
                _stkLista.Children.Add(_BuildRow(item, emTipo));
            }

            if (total > limit)
            {
                _stkLista.Children.Add(new TextBlock
                {
                    Text = $"mostrando {limit} de {total} — refine a busca para ver o resto",
                    FontSize = 10.5,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new Thickness(0, 8, 0, 10)
                });
            }
        }

        _AtualizarRodape(matched.Count);
    }

    /// <summary>
    /// Pontua os itens contra os tokens no índice. Só entram os que casam todos
    /// os tokens, ordenados por termos casados e depois pela pontuação.
    /// </summary>
    private List<ItemBiblioteca> _Pontuar(List<ItemBiblioteca> baseF, string[] toks, Dictionary<string, List<int>> evidencias)
    {
        // With no tokens left, nothing matches, so a query whose tokens were all removed shows
        // "Nada encontrado" rather than everything.
        if (toks.Length == 0)
            return new List<ItemBiblioteca>();

        var avaliados = new List<KeyValuePair<ItemBiblioteca, BuscaBib.Aval>>(baseF.Count);

        foreach (var it in baseF)
        {
            var av = BuscaBib.Avaliar(_Idx(it), toks);

            // Only items that match every token are kept. With 3 tokens, an item matching 2 is
            // left out.
            if (av.Casados >= toks.Length)
            {
                avaliados.Add(new KeyValuePair<ItemBiblioteca, BuscaBib.Aval>(it, av));

                if (av.EvidenciaTipos != null && it.CaminhoArquivo != null)
                    evidencias[it.CaminhoArquivo] = av.EvidenciaTipos;
            }
        }

        // Every kept item has Casados at least toks.Length, so Score mostly decides the order.
        // LINQ ordering is stable, so ties keep the order of baseF.
        return avaliados
            .OrderByDescending(p => p.Value.Casados)
            .ThenByDescending(p => p.Value.Score)
            .Select(p => p.Key)
            .ToList();
    }

    private Border _FaixaTermosIgnorados(List<BuscaBib.Ignorado> ignorados)
    {
        // Each entry reads as the token in curly quotes followed by its reason, and the lead-in
        // switches between singular and plural on the count.
        var termos = ignorados
            .Select(g => $"“{g.Token}” ({g.Motivo})")
            .ToArray();

        var txt = new TextBlock
        {
            Text = (termos.Length == 1 ? "Ignorei o termo " : "Ignorei os termos ") + string.Join(", ", termos) + ".",
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = BibUI.Br("#00D9FF")
        };

        var cor = BibUI.Hex("#00D9FF");

        // Alpha values of 26 and 70 out of 255 on the same cyan give a faint fill with a stronger
        // outline.
        var b = new Border
        {
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(26, cor.R, cor.G, cor.B)),
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(70, cor.R, cor.G, cor.B)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(11, 7, 11, 7),
            Margin = new Thickness(RAIO_JANELA, 2, RAIO_JANELA, 8),
            Child = txt
        };

        return b;
    }

    private Border _EstadoVazio(string titulo, string texto, bool mostrarLimparFiltros = false)
    {
        var b = new Border { Padding = new Thickness(6, 18, 10, 0) };
        var sp = new StackPanel();

        // The icon is dimmed to 0.55 so the empty state reads as a hint.
        var ico = BibUI.Icon(BibUI.GeoImagem(), ArtemisTheme.TextoDicaBrush, 30, 1.3);
        ico.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        ico.Opacity = 0.55;
        sp.Children.Add(ico);

        sp.Children.Add(new TextBlock
        {
            Text = titulo,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = ArtemisTheme.TextoTituloBrush,
            Margin = new Thickness(0, 10, 0, 4)
        });

        sp.Children.Add(new TextBlock
        {
            Text = texto,
            FontSize = 11.5,
            Foreground = ArtemisTheme.TextoDicaBrush,
            TextWrapping = TextWrapping.Wrap
        });

        if (mostrarLimparFiltros)
        {
            var btn = BibUI.Pill("Limpar filtros", BibUI.GeoClose(), false, "#1464BE", 11);
            btn.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            btn.Margin = new Thickness(0, 12, 0, 0);
            // Resets tags, category and query text, but not favorites or the source filter. The
            // sidebar and chips are rebuilt before refiltering so their highlighted state matches
            // the cleared filters.
            btn.Click += delegate
            {
                _etiquetasAtivas.Clear();
                _categoriaAtiva = null;

                if (_txtBusca != null)
                    _txtBusca.Text = "";

                _MontarSidebarCategorias();
                _MontarChipsEtiquetas();
                _AplicarFiltro();
            };
            sp.Children.Add(btn);
        }

        b.Child = sp;

        return b;
    }
}
