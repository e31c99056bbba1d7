using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using WpfCursors = System.Windows.Input.Cursors;

namespace Artemis.FrontEnd.CriarPranchasFE;

/// <summary>Criar Pranchas por preview: lista à esquerda, previews à direita.</summary>
public partial class MainWindowCP
{
    // ── Linhas da árvore além das vistas das pranchas ────────────────────────

    /// <summary>Seção "Geral do projeto": legendas e tabelas com várias folhas, considerando o sistema selecionado.</summary>
    private void _SecaoGeralDaArvore(PreviaAberta p, HashSet<long> vistos)
    {
        // Items match when either side is "Sem sistema" or both name the same system, so an item
        // with no system shows under every sheet, and a sheet with no system shows every general
        // item.
        string sis = CriarPranchasEngine.FiltroDeVistas.Sistema(p.Item);
        // Ids already in vistos were drawn earlier in the tree, so this section lists only what
        // the sheet's own rows did not show.
        List<long> gerais = _grafoVistas!.Gerais
            .Where(id => !vistos.Contains(id))
            .Where(id =>
            {
                CriarPranchasEngine.PlaceableItem? g = _ItemDaVista(id);
                if (g is null) return false;
                string gs = CriarPranchasEngine.FiltroDeVistas.Sistema(g);
                return gs == "Sem sistema" || sis == "Sem sistema" || gs == sis;
            })
            .ToList();
        // With nothing left to list, the section header is not drawn at all.
        if (gerais.Count == 0) return;

        System.Windows.Controls.Border caixa = new()
        {
            Background = System.Windows.Media.Brushes.Transparent,
            Cursor = WpfCursors.Hand,
            Padding = new Thickness(0, 4, 2, 2),
            Tag = "geral",
            ToolTip = "Legendas e tabelas em muitas folhas ou sem ambiente",
        };
        Grid grade = new();
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(M_RAIO_CHIP) });
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        System.Windows.Shapes.Path chev = _IconePath(ICONE_CHEVRON, Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush, 16, 1.5);
        chev.RenderTransformOrigin = new Point(.5, .5);
        // The chevron points down when the section is open and is rotated -90° (pointing right)
        // when it is closed.
        chev.RenderTransform = new System.Windows.Media.TransformGroup
        {
            Children =
            {
                new System.Windows.Media.ScaleTransform(ESCALA_IMAGEM_TIPO, ESCALA_IMAGEM_TIPO),
                new System.Windows.Media.RotateTransform(p.GeralAberto ? 0 : -90),
            },
        };
        grade.Children.Add(chev);
        System.Windows.Controls.TextBlock rot = new()
        {
            Text = "Geral do projeto", FontSize = 10.5,
            FontWeight = System.Windows.FontWeights.SemiBold,
            FontFamily = M_FONTE, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush,
        };
        System.Windows.Controls.Grid.SetColumn(rot, 1);
        grade.Children.Add(rot);
        System.Windows.Controls.TextBlock qtd = new()
        {
            Text = gerais.Count.ToString(),
            FontSize = 10, FontFamily = M_FONTE, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush,
        };
        System.Windows.Controls.Grid.SetColumn(qtd, 2);
        grade.Children.Add(qtd);
        caixa.Child = grade;
        // Handled stops the click from also reaching a parent handler; the whole tree is redrawn
        // from p.GeralAberto rather than patched.
        caixa.MouseLeftButtonDown += (_, e) => { e.Handled = true; p.GeralAberto = !p.GeralAberto; _DesenharArvore(p); };
        p.Arvore.Children.Add(caixa);
        if (p.GeralAberto)
            foreach (long id in gerais)
                _LinhaDaArvore(p, id, 1, vistos, semFilhos: true);
    }

    /// <summary>Rótulo curto da origem da ligação, para exibir na árvore.</summary>
    private static string _RotuloDaOrigem(string? fonte)
    {
        if (fonte is null) return "";
        // The prefix match lets any variant of "mesma-folha…" or "nome-ambiente…" get the same
        // short label; "geometria-geral" must match exactly.
        if (fonte.StartsWith("mesma-folha", StringComparison.Ordinal)) return "mesma folha";
        if (fonte.StartsWith("nome-ambiente", StringComparison.Ordinal)) return "pelo nome";
        if (fonte == "geometria-geral") return "geral";
        return "";
    }

    /// <summary>Linha de um elemento (legenda ou tabela) na árvore, seguida das linhas dos filhos dele.</summary>
    private void _LinhaDaArvore(PreviaAberta p, long id, int prof, HashSet<long> vistos,
        bool semFilhos = false, string? fonteDada = null,
        CriarPranchasEngine.PlaceableItem? paiNaArvore = null)
    {
        // Add returns false for an id already drawn, so an item with several parents appears only
        // once, and a cycle in the graph cannot recurse forever.
        if (!vistos.Add(id)) return;
        CriarPranchasEngine.PlaceableItem? it = _ItemDaVista(id);
        if (it is null) return;
        // The caller passes semFilhos for rows that must not expand; otherwise the children come
        // from the view graph.
        List<long> filhos = semFilhos ? new List<long>() : _grafoVistas!.FilhosDe(id);
        bool recolhido = p.Recolhidos.Contains(id);
        bool selecionado = p.FilhaId == id;

        System.Windows.Controls.Border caixa = new()
        {
            Background = selecionado ? Artemis.FrontEnd.Shared.ArtemisTheme.MarcaAssociadaFundoBrush : System.Windows.Media.Brushes.Transparent,
            CornerRadius = new CornerRadius(4),
            Cursor = WpfCursors.Hand,
            Padding = new Thickness(prof * 9, 2, 2, 2),
            ToolTip = it.Name,
            Tag = id,
        };
        Grid grade = new();
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(M_RAIO_CHIP) });
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Chevron de recolher/expandir os filhos: clique numa área própria, maior do que o desenho.
        if (filhos.Count > 0)
        {
            System.Windows.Shapes.Path chev = _IconePath(ICONE_CHEVRON, Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush, 16, 1.5);
            chev.RenderTransformOrigin = new Point(.5, .5);
            chev.RenderTransform = new System.Windows.Media.TransformGroup
            {
                Children =
                {
                    new System.Windows.Media.ScaleTransform(ESCALA_IMAGEM_TIPO, ESCALA_IMAGEM_TIPO),
                    new System.Windows.Media.RotateTransform(recolhido ? -90 : 0),
                },
            };
            chev.HorizontalAlignment = HorizontalAlignment.Center;
            // The transparent background makes the whole chip-wide column clickable, not just the
            // chevron's stroked pixels.
            System.Windows.Controls.Border alvo = new() { Background = System.Windows.Media.Brushes.Transparent, Child = chev, Width = M_RAIO_CHIP };
            alvo.MouseLeftButtonDown += (_, e) =>
            {
                // Handled keeps the row's own click (selection) from firing when only the chevron
                // was toggled.
                e.Handled = true;
                // Remove returns false when the id was not collapsed, so the same line both
                // collapses and expands.
                if (!p.Recolhidos.Remove(id)) p.Recolhidos.Add(id);
                _DesenharArvore(p);
            };
            grade.Children.Add(alvo);
        }
        // Ligação: a dada pela origem, ou a do primeiro pai já mostrado.
        string? fonte = fonteDada;
        // Without a given source, the link label comes from the first parent already drawn, which
        // is the one the row sits under in the tree.
        if (fonte is null && _grafoVistas!.Pais.TryGetValue(id, out List<long>? pais))
            foreach (long pai in pais)
                if (vistos.Contains(pai)) { fonte = _grafoVistas.FonteDe(pai, id); break; }

        caixa.ToolTip = it.Name + (fonte is not null ? "\nLigação: " + fonte : "");
        string origem = _RotuloDaOrigem(fonte);
        string tipo = it.Type == CriarPranchasEngine.PlaceableType.Legenda ? "Legenda" : _EhTabela(it) ? "Tabela" : "";
        // The type and origin are joined with " · " only when both are present; for example
        // "Tabela · pelo nome", or just "geral".
        string rotuloOrigem = tipo.Length > 0 && origem.Length > 0 ? tipo + " · " + origem : tipo + origem;
        if (rotuloOrigem.Length > 0)
        {
            System.Windows.Controls.TextBlock to = new()
            {
                Text = rotuloOrigem, FontSize = 9.5,
                FontFamily = M_FONTE, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            System.Windows.Controls.Grid.SetColumn(to, 2);
            grade.Children.Add(to);
        }
        System.Windows.Controls.TextBlock nome = new()
        {
            Text = paiNaArvore is null ? it.Name ?? "" : _SemPrefixoDoPai(it.Name, paiNaArvore.Name),
            FontSize = 10.5, FontFamily = M_FONTE,
            FontWeight = selecionado ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
            Foreground = selecionado ? Artemis.FrontEnd.Shared.ArtemisTheme.MarcaAssociadaBrush : Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        System.Windows.Controls.Grid.SetColumn(nome, 1);
        grade.Children.Add(nome);
        caixa.Child = grade;
        // Seleção na árvore também destaca a caixa.
        if (_ArvoreSelecionada(id))
        {
            caixa.Background = Artemis.FrontEnd.Shared.ArtemisTheme.NavAtivoFundoBrush;
            caixa.BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.BotaoPrimarioBrush;
            caixa.BorderThickness = new Thickness(1);
        }

        _LigarLinhaDaArvore(p, id, it, caixa);
        // The row is added before its children, so the children follow it directly in the panel's
        // order.
        p.Arvore.Children.Add(caixa);
        // A collapsed row still counts its children as unseen, so they can appear elsewhere in the
        // tree.
        if (recolhido) return;
        foreach (long filho in filhos)
            _LinhaDaArvore(p, filho, prof + 1, vistos, paiNaArvore: it);
    }

    /// <summary>Painel da prévia ampliada: imagem e, por cima, a camada das marcas.</summary>
    private System.Windows.Controls.Border _MontarAmpliacao()
    {
        System.Windows.Controls.Border casca = new()
        {
            Background = Artemis.FrontEnd.Shared.ArtemisTheme.FundoCardBrush,
            BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.BotaoPrimarioBrush,
            BorderThickness = new Thickness(1.2),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(8),
            Margin = new Thickness(M_S6, 12, PREVIA_W, 12),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,     // não recebe o mouse
        };
        Grid grade = new();
        _imgAmpliada = new System.Windows.Controls.Image { Stretch = System.Windows.Media.Stretch.Uniform };
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(_imgAmpliada, System.Windows.Media.BitmapScalingMode.HighQuality);
        grade.Children.Add(_imgAmpliada);
        _camadaAmpliada = new System.Windows.Controls.Canvas();
        grade.Children.Add(_camadaAmpliada);
        casca.Child = grade;
        return casca;
    }

    /// <summary>Mostra a prévia de uma prancha ampliada ao lado das colunas. Retorna falso se ainda não houver imagem.</summary>
    private bool _MostrarAmpliacao(PreviaAberta p)
    {
        System.Windows.Media.Imaging.BitmapSource? bmp = p is null ? null : _Imagem(p.Item.PreviaCaminho, IMG_AMPLIAR);
        if (bmp is null || _ampliacao is null) return false;
        _ampliadaDe = p;
        _imgAmpliada.Source = bmp;
        // The 300 DIP width stands in until the column page exists.
        double direita = (_paginaDasColunas is not null ? _ColDir().ActualWidth : 300) + 12;   // coluna da direita + vão
        double esquerda = direita + (_filaDePrevias is not null ? _filaDePrevias.ActualWidth : 0) + 8; // além da fila de prévias
        double larguraPt = _pageTelaNova is not null ? _pageTelaNova.ActualWidth : 0;
        // Se a tela não deixa PREVIA_W livre além das colunas e da fila, a ampliação cobre a fila de prévias.
        _ampliacao.Margin = new Thickness(8, 8, larguraPt > 0 && larguraPt - esquerda < PREVIA_W ? direita : esquerda, 8);
        _ampliacao.Visibility = Visibility.Visible;
        // ActualWidth and ActualHeight of the image are zero until layout runs, and the mark is
        // placed from them.
        _ampliacao.UpdateLayout();                       // mede a imagem antes de desenhar a marca
        _DesenharMarcaAmpliada(p, bmp);
        return true;
    }

    /// <summary>Marca da prévia à vista usando o tamanho real da imagem ampliada.</summary>
    private void _DesenharMarcaAmpliada(PreviaAberta p, System.Windows.Media.Imaging.BitmapSource bmp)
    {
        _camadaAmpliada.Children.Clear();
        CriarPranchasEngine.MarcaNaImagem marca = p.MarcaCalc;
        if (marca.Tipo == CriarPranchasEngine.TipoMarca.Nenhuma) return;
        double w = _imgAmpliada.ActualWidth, h = _imgAmpliada.ActualHeight;
        FrameworkElement grade = (FrameworkElement)_imgAmpliada.Parent;
        // With Uniform stretch the image is centred in its grid, so the mark layer is shifted by
        // half the spare space. For example, a 600-wide grid with a 500-wide image gives offX 50.
        double offX = (grade.ActualWidth - w) / 2, offY = (grade.ActualHeight - h) / 2;
        _DesenharFormaDaMarca(_camadaAmpliada, marca, offX, offY, w, h, _ItemDaVista(p.FilhaId), 2.5);
    }

    /// <summary>Fecha a ampliação de qualquer jeito (saída do mouse, nova marca selecionada, perda da seleção).</summary>
    private void _FecharAmpliacao()
    {
        _ampliadaFixa = false;
        _ampliadaDe = null;
        _timerHover?.Stop(); _hoverDe = null;
        if (_ampliacao is not null) _ampliacao.Visibility = Visibility.Collapsed;
    }

    /// <summary>Clique na prévia: fixa a ampliação; um novo clique na mesma prévia desfixa (fecha).</summary>
    private void _AlternarAmpliacaoFixa(PreviaAberta p)
    {
        _timerHover?.Stop();
        // A second click on the preview that is already pinned unpins and closes it; a click on
        // another preview pins that one instead.
        if (_ampliadaFixa && ReferenceEquals(_ampliadaDe, p)) { _FecharAmpliacao(); return; }
        // The view is pinned only if an image could actually be shown.
        _ampliadaFixa = _MostrarAmpliacao(p);
    }

    /// <summary>Ampliação por hover da prévia: depois de 1 s com o mouse parado sobre ela.</summary>
    private void _ReiniciarTimerHover()
    {
        if (_timerHover is null)
        {
            // The timer is created once and reused; every restart is Stop followed by Start, which
            // resets the full 1 s wait.
            _timerHover = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
            _timerHover.Tick += (_, _) =>
            {
                _timerHover.Stop();
                // _hoverDe is cleared on leave, so a tick after the mouse left shows nothing.
                if (_hoverDe is not null && !_ampliadaFixa) _MostrarAmpliacao(_hoverDe);   // só se ainda estiver parado
            };
        }
        _timerHover.Stop();
        _timerHover.Start();
    }

    private void _HoverEntrou(PreviaAberta p, Point pt)
    {
        if (_ampliadaFixa) return;
        _hoverDe = p; _hoverPonto = pt; _ReiniciarTimerHover();
    }

    /// <summary>O mouse se moveu dentro da prévia: movimentos de mais de 3 DIPs reiniciam a espera.</summary>
    private void _HoverMoveu(PreviaAberta p, Point pt)
    {
        // Once the enlargement is shown, small moves no longer matter; only leaving the preview
        // closes it.
        if (_ampliadaFixa || !ReferenceEquals(_hoverDe, p) || _ampliadaDe is not null) return;
        // Jitter of up to 3 DIPs is ignored, so a resting hand does not keep postponing the
        // enlargement.
        if ((pt - _hoverPonto).Length <= 3) return;
        _hoverPonto = pt; _ReiniciarTimerHover();
    }

    private void _HoverSaiu(PreviaAberta p)
    {
        // A pinned enlargement survives the mouse leaving; only a click or _FecharAmpliacao
        // removes it.
        if (_ampliadaFixa) return;
        _timerHover?.Stop();
        _hoverDe = null;
        if (_ampliadaDe is not null) { _ampliadaDe = null; _ampliacao.Visibility = Visibility.Collapsed; }
    }

    /// <summary>Grade da prévia de uma tabela (colunas automáticas até 160); rodapé com a quantidade quando corta.</summary>
    private System.Windows.UIElement _GradeDaTabela(CriarPranchasEngine.TabelaPrevia t)
    {
        Grid area = new();
        area.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        area.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        System.Windows.Controls.ScrollViewer scroll = new()
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        Grid grade = new() { Background = System.Windows.Media.Brushes.White };   // fundo claro de papel
        // The column count is the widest header or data row, with at least 1 for an empty table;
        // shorter rows leave their trailing cells empty.
        int cols = Math.Max(1, t.Cabecalho.Concat(t.Linhas).Select(l => l.Length).DefaultIfEmpty(1).Max());
        for (int c = 0; c < cols; c++)
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MaxWidth = 160 });
        int linha = 0;
        Action<string[], bool> adicionar = (cels, cab) =>
        {
            // Each call appends one Auto row and advances linha, so header rows come first and
            // data rows follow in order.
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < cels.Length; c++)
            {
                System.Windows.Controls.Border cel = new()
                {
                    BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.BordaSutilBrush, BorderThickness = new Thickness(0, 0, 1, 1), Padding = new Thickness(5, 2, 5, 2),
                    Background = cab ? Artemis.FrontEnd.Shared.ArtemisTheme.FundoSecaoSutilBrush : System.Windows.Media.Brushes.White,
                };
                cel.Child = new System.Windows.Controls.TextBlock
                {
                    Text = cels[c], FontSize = 10.5, FontFamily = M_FONTE,
                    FontWeight = cab ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
                    Foreground = _TintaSobrePapel(), TextTrimming = TextTrimming.CharacterEllipsis,
                };
                System.Windows.Controls.Grid.SetRow(cel, linha);
                System.Windows.Controls.Grid.SetColumn(cel, c);
                grade.Children.Add(cel);
            }
            linha++;
        };
        foreach (string[] cels in t.Cabecalho) adicionar(cels, true);
        foreach (string[] cels in t.Linhas) adicionar(cels, false);
        scroll.Content = grade;
        System.Windows.Controls.Grid.SetRow(scroll, 0);
        area.Children.Add(scroll);
        // The footer appears when the preview carries fewer rows or columns than the full table.
        if (t.TotalLinhas > t.Linhas.Count || t.TotalColunas > cols)
        {
            System.Windows.Controls.TextBlock aviso = new()
            {
                Text = $"Mostrando {t.Linhas.Count} de {t.TotalLinhas} linhas",
                FontSize = 10.5, FontFamily = M_FONTE, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(0, 4, 0, 0),
            };
            System.Windows.Controls.Grid.SetRow(aviso, 1);
            area.Children.Add(aviso);
        }
        return area;
    }

    /// <summary>Versão compacta da grade sem ScrollViewer, linhas limitadas pelo parâmetro e fundo branco.</summary>
    private System.Windows.UIElement _GradeSimplesDaTabela(CriarPranchasEngine.TabelaPrevia t, int maxLinhas)
    {
        Grid grade = new() { Background = System.Windows.Media.Brushes.White };   // texto escuro sob o mesmo fundo claro das outras prévias
        int cols = Math.Max(1, t.Cabecalho.Concat(t.Linhas).Select(l => l.Length).DefaultIfEmpty(1).Max());
        for (int c = 0; c < cols; c++)
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MaxWidth = 160 });
        int linha = 0;
        Action<string[], bool> adicionar = (cels, cab) =>
        {
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < cels.Length; c++)
            {
                System.Windows.Controls.Border cel = new()
                {
                    BorderBrush = System.Windows.Media.Brushes.Gray,
                    BorderThickness = new Thickness(0, 0, .5, .5),
                    Padding = new Thickness(4, 1, 4, 1),
                };
                cel.Child = new System.Windows.Controls.TextBlock
                {
                    Text = cels[c], FontSize = 10.5, FontFamily = M_FONTE,
                    FontWeight = cab ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
                    Foreground = _TintaSobrePapel(), TextTrimming = TextTrimming.CharacterEllipsis,
                };
                System.Windows.Controls.Grid.SetRow(cel, linha);
                System.Windows.Controls.Grid.SetColumn(cel, c);
                grade.Children.Add(cel);
            }
            linha++;
        };
        foreach (string[] cels in t.Cabecalho) adicionar(cels, true);
        // Only the body is limited by maxLinhas; all header rows are always drawn.
        foreach (string[] cels in t.Linhas.Take(maxLinhas)) adicionar(cels, false);
        return grade;
    }

    /// <summary>Nome do filho sem o prefixo que ele tem em comum com o nome do pai: corta no último ' - '
    /// dentro do trecho comum; sem isso, fica o nome.</summary>
    private static string _SemPrefixoDoPai(string nome, string pai)
    {
        nome ??= ""; pai ??= "";
        int comum = 0;          // caracteres iguais no começo
        // The shared prefix is compared case-insensitively, character by character.
        while (comum < nome.Length && comum < pai.Length && char.ToUpperInvariant(nome[comum]) == char.ToUpperInvariant(pai[comum]))
            comum++;
        if (comum == 0) return nome;
        // último separador " - " dentro do trecho comum com o nome do pai
        int corte = -1;
        // Only separators starting inside the shared prefix count; the last such one wins. For
        // example, "Sala 1 - Porta" under "Sala 1 - Janela" shares 9 characters, cuts at 6 and
        // gives "Porta".
        for (int i = nome.IndexOf(" - ", StringComparison.Ordinal); i >= 0 && i < comum; i = nome.IndexOf(" - ", i + 1, StringComparison.Ordinal))
            corte = i;
        if (corte < 0) return nome;
        string sufixo = nome[(corte + 3)..].Trim();
        // If nothing is left after the separator, the full name is kept so the row is never blank.
        return sufixo.Length > 0 ? sufixo : nome;
    }

    /// <summary>Rotulo na árvore: quando o nome vem no padrão "<Origem> - <sufixo>", só o sufixo.</summary>
    private static string _RotuloNaArvore(CriarPranchasEngine.PlaceableItem it, CriarPranchasEngine.PlaceableItem? origem)
    {
        string nome = it.Name ?? "";
        string pref = origem?.Name ?? "";
        // A parent named "Sala 1 - Detalhes" is matched as "Sala 1", so a child "Sala 1 - Porta"
        // shows as "Porta".
        if (pref.EndsWith(" - Detalhes", StringComparison.OrdinalIgnoreCase))
            pref = pref[..^" - Detalhes".Length];
        return pref.Length > 0 && nome.StartsWith(pref + " - ", StringComparison.OrdinalIgnoreCase)
            ? nome[(pref.Length + 3)..]
            : nome;
    }

    /// <summary>Decisão da ida ao Revit para renovar: na frente, faz agora; em segundo plano, só se tudo
    /// for renovado no fundo — senão a chave fica adiada.</summary>
    private bool _RenovarAgora(string chave, bool naFrente)
    {
        // A foreground request clears any earlier deferral of the same key.
        if (naFrente) { _adiadas?.Remove(chave); return true; }
        if (_renovarTudoNoFundo) return true;
        (_adiadas ??= new HashSet<string>()).Add(chave);
        // The counter grows on every deferral, including repeats of a key already in the set.
        _vencidasAdiadas++;
        return false;
    }

    /// <summary>Pedido que pode esperar o usuário ficar quieto: os de fundo, as renovações e os de
    /// elementos/encaixes; os forçados não.</summary>
    private bool _PodeEsperar(PedidoPrevia q) => !q.Prioritario ? true
        : q.Forcado ? false
        : q.Renovacao || q.ElementosDaChave is not null || q.EncaixesDaFolhaId >= 0 || false;

    /// <summary>Qual pedido rodar a seguir: primeiro a leitura da folha atual ou de uma folha aguardada;
    /// depois, com o fundo livre, qualquer um, senão só os que não podem esperar.</summary>
    private int _IndiceDoProximo()
    {
        // With no sheet selected, idAtual is -1, which no read with LerFolhaId >= 0 can match.
        long idAtual = _FolhaDaPrancha(_edicao?.Prancha(_chaveSel))?.Id ?? -1;
        for (int i = 0; i < _filaPrevias.Count; i++)   // leituras da folha atual ou aguardada: primeiro
        {
            PedidoPrevia x = _filaPrevias[i];
            // Priority reads of the sheet on screen, or of a sheet someone waits on, jump the
            // queue before anything else.
            if (x.LerFolhaId >= 0 && x.Prioritario
                && (x.LerFolhaId == idAtual || (_esperandoFolha is not null && _esperandoFolha.ContainsKey(x.LerFolhaId))))
                return i;
        }
        // Fundo livre, usuário quieto há 1,5 s e Revit fora da frente: qualquer pedido roda.
        bool libera = Stopwatch.GetTimestamp() >= _fundoLivreEm && _QuietoHa(1500) && !_RevitNaFrente();
        for (int i = 0; i < _filaPrevias.Count; i++)
            if (libera || !_PodeEsperar(_filaPrevias[i]))
                return i;
        // -1 means nothing may run now, not that the queue is empty.
        return -1;
    }

    /// <summary>Registra o instante de início de um job e sua prioridade — para o descanso na saída.</summary>
    private void _IniciarJob(PedidoPrevia p)
    {
        _inicioJob = Stopwatch.GetTimestamp();
        // Renewals count as background work even when marked priority, so they also earn a rest
        // afterwards.
        _jobDeFundo = !p.Prioritario || p.Renovacao;
    }

    /// <summary>Job de fundo que levou 300 ms ou mais deixa o fundo parado por outro tanto, para os cliques passarem.</summary>
    private void _DescansarDepoisDeJob()
    {
        if (!_jobDeFundo) return;   // jobs do usuário seguem sem pausa
        double ms = _MsDe(Stopwatch.GetTimestamp() - _inicioJob);
        // The rest equals the job's own duration, converted to Stopwatch ticks: a 450 ms job keeps
        // the background closed for another 450 ms. Jobs under 300 ms leave _fundoLivreEm
        // unchanged.
        if (ms >= 300) _fundoLivreEm = Stopwatch.GetTimestamp() + (long)(ms * Stopwatch.Frequency / 1000.0);
    }

    /// <summary>Garante os estados da lista de prévias (tolerante ao construtor: a área da vista chama
    /// antes do resto da janela ter sido montado).</summary>
    private void _GarantirEstadoPrevias()
    {
        // Every line is ??=, so repeated calls keep existing state and only fill what is still
        // null.
        _filaPrevias ??= new List<PedidoPrevia>();
        _tabelasTela ??= new Dictionary<long, CriarPranchasEngine.TabelaPrevia>();
        _carimbosCaminho ??= new Dictionary<long, string>();
        _chavesTentadas ??= new HashSet<string>();
        _chavesDePreset ??= new HashSet<string>();
        _tentativasPrevia ??= new Dictionary<string, int>();
        _carimbosFolha ??= new Dictionary<long, string>();
        _imagensFolha ??= new Dictionary<long, string>();
    }

    /// <summary>O item já tem pedido na fila de prévias? (mesma referência)</summary>
    private bool _NaFilaDePrevias(CriarPranchasEngine.PlaceableItem? it) =>
        _filaPrevias is not null && it is not null && _filaPrevias.Any(p => ReferenceEquals(p.Item, it));

    /// <summary>Garante a imagem do item e a do papel dele.</summary>
    private void _GarantirPrevia(CriarPranchasEngine.PlaceableItem it,
        bool naFrente, bool clique = false)
    {
        // The item image is requested before its paper, in the same foreground mode.
        _GarantirImagemDoItem(it, naFrente, clique);
        _GarantirPapel(it, naFrente);
    }
}
