/*
 * Provides a rounded search box that filters an in-memory content index of tutorials and FAQ
 * entries as the user types, and lists the ranked matches in a floating popup below the box. Every
 * text change rebuilds the popup's result list from scratch through _AtualizarResultados, which
 * scores the entries, adds clickable rows and always ends the list with a contact row. Clicking a
 * row closes the popup and raises AbrirTutorial, AbrirFAQ or PedirContato for the host to handle.
 * The Enter key reuses the same click path by raising a synthetic mouse-up on the first row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Suporte.Conteudo;

namespace Artemis.FrontEnd.Suporte.Componentes;

/// <summary>
/// Campo de busca global do Painel Central — embutido no header. Filtra o índice de
/// conteúdo (tutoriais, FAQ) e exibe resultados em popup flutuante com score, com atalho para contato.
/// </summary>
public class BuscaGlobalControl : Border
{
    /// <summary>
    /// Created once in the constructor and reused; _popup and _resultados are cleared and refilled
    /// rather than rebuilt on each search.
    /// </summary>
    private readonly TextBox _input;
    private readonly Popup _popup;
    private readonly StackPanel _resultados;
    private readonly IndiceConteudo _indice;

    public event Action<TutorialInfo>? AbrirTutorial;
    public event Action<FAQInfo>? AbrirFAQ;
    public event Action? PedirContato;

    /// <summary>
    /// A null index is replaced by an empty one, so searches then only ever show the no-result
    /// message and the contact row.
    /// </summary>
    public BuscaGlobalControl(IndiceConteudo indice)
    {
        _indice = indice ?? new IndiceConteudo();
        Background = ArtemisTheme.InputFundoBrush;
        BorderBrush = ArtemisTheme.InputBordaBrush;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(20);
        Padding = new Thickness(14, 6, 14, 6);
        Height = 40;

        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        TextBlock icone = new()
        {
            Text = "🔍", FontSize = 14,
            Foreground = ArtemisTheme.TextoDicaBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        Grid.SetColumn(icone, 0);
        grid.Children.Add(icone);

        _input = new TextBox
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 13,
            Foreground = ArtemisTheme.InputTextoBrush,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        // Fires on every keystroke, so the whole result list is rebuilt per character typed.
        _input.TextChanged += (_, _) => _AtualizarResultados();
        // Reopens the previous results when focus returns with text still present; the lambda only
        // reads _popup when it runs, after the constructor has assigned it.
        _input.GotFocus += (_, _) =>
        {
            if (!string.IsNullOrEmpty(_input.Text)) _popup.IsOpen = true;
        };
        _input.KeyDown += _OnKeyDown;
        Grid.SetColumn(_input, 1);
        grid.Children.Add(_input);

        TextBlock placeholder = new()
        {
            Text = "Buscar tutoriais, duvidas, atalhos...",
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 13,
            Foreground = ArtemisTheme.TextoDicaBrush,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(placeholder, 1);
        grid.Children.Add(placeholder);
        // Second TextChanged handler: the placeholder sits in the same grid cell as the
        // transparent TextBox and is hidden as soon as any text exists, whitespace included.
        _input.TextChanged += (_, _) =>
        {
            placeholder.Visibility = string.IsNullOrEmpty(_input.Text) ? Visibility.Visible : Visibility.Collapsed;
        };

        // The Ctrl+K pill is only a visual hint; this class handles no such shortcut and exposes
        // FocarInput for whatever binds it.
        Border ajudaPill = new()
        {
            Background = ArtemisTheme.BordaSutilBrush,
            CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 2, 6, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "Ctrl+K", FontFamily = new FontFamily("Consolas"),
                FontSize = 10, FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoDicaBrush,
            },
        };
        Grid.SetColumn(ajudaPill, 2);
        grid.Children.Add(ajudaPill);

        Child = grid;

        _resultados = new StackPanel();
        Border popupBg = new()
        {
            Background = ArtemisTheme.FundoCardBrush,
            BorderBrush = ArtemisTheme.BordaBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8),
            MinWidth = 480,
            MaxHeight = 420,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Color.FromArgb(40, 0, 0, 0), BlurRadius = 20, ShadowDepth = 4,
            },
        };
        ScrollViewer scroll = new()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _resultados,
        };
        popupBg.Child = scroll;

        // StaysOpen = false makes the popup close on any click outside it, and PlacementTarget =
        // this anchors it 6 pixels below the search border.
        _popup = new Popup
        {
            Child = popupBg, Placement = PlacementMode.Bottom,
            PlacementTarget = this, AllowsTransparency = true,
            StaysOpen = false, PopupAnimation = PopupAnimation.Fade,
            HorizontalOffset = 0, VerticalOffset = 6,
        };
    }

    /// <summary>
    /// Moves keyboard focus into the text box, which also triggers the GotFocus reopen logic.
    /// </summary>
    public void FocarInput() => _input.Focus();

    private void _AtualizarResultados()
    {
        _resultados.Children.Clear();
        // The term is trimmed and lowercased so matching ignores case; the scoring methods
        // lowercase the content the same way before comparing.
        string termo = (_input.Text ?? "").Trim().ToLowerInvariant();
        // An empty or whitespace-only term closes the popup and leaves no rows, so Enter then
        // finds nothing to trigger.
        if (termo.Length == 0) { _popup.IsOpen = false; return; }

        // Score
        List<TutorialInfo> tutoriais = _indice.Tutoriais
            .Select(t => new { t, score = _Score(termo, t) })
            .Where(x => x.score > 0)
            .OrderByDescending(x => x.score)
            .Take(6)
            .Select(x => x.t)
            .ToList();

        // FAQ entries are capped at four and tutorials at six; OrderByDescending is stable, so
        // equal scores keep their order in the index.
        List<FAQInfo> faqs = _indice.FAQ
            .Select(f => new { f, score = _ScoreFAQ(termo, f) })
            .Where(x => x.score > 0)
            .OrderByDescending(x => x.score)
            .Take(4)
            .Select(x => x.f)
            .ToList();

        // Categories match by plain substring of their name and only take part in deciding whether
        // the no-result message appears.
        List<CategoriaInfo> categorias = _indice.Categorias
            .Where(c => c.Nome.ToLowerInvariant().Contains(termo))
            .ToList();

        if (tutoriais.Count == 0 && faqs.Count == 0 && categorias.Count == 0)
        {
            _resultados.Children.Add(new TextBlock
            {
                Text = $"Nenhum resultado para \"{_input.Text}\".",
                FontSize = 12, Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(8, 8, 8, 8),
            });
        }
        else
        {
            if (tutoriais.Count > 0)
            {
                _resultados.Children.Add(_GrupoLabel("TUTORIAIS"));
                foreach (TutorialInfo t in tutoriais)
                    _resultados.Children.Add(_ItemTutorial(t));
            }
            if (faqs.Count > 0)
            {
                _resultados.Children.Add(_GrupoLabel("DUVIDAS FREQUENTES"));
                foreach (FAQInfo f in faqs)
                    _resultados.Children.Add(_ItemFAQ(f));
            }
        }

        // Sugerir contato no fim
        _resultados.Children.Add(new Border
        {
            Height = 1, Background = ArtemisTheme.BordaSutilBrush,
            Margin = new Thickness(8, 8, 8, 4),
        });
        // The contact row is added on every non-empty search, including when nothing matched, and
        // closes the popup before raising PedirContato.
        Border contatoBtn = _ItemAcao(
            "💬", "Nao achou? Falar com a equipe →",
            () => { _popup.IsOpen = false; PedirContato?.Invoke(); });
        _resultados.Children.Add(contatoBtn);

        // Opening here also reopens the popup after a StaysOpen close, as soon as the user types
        // again.
        _popup.IsOpen = true;
    }

    /// <summary>
    /// Points add up, so a title match collects several bonuses: for term "backup", title "Backup"
    /// scores 100+50+30 = 180, title "Backup diario" scores 50+30 = 80, a description hit adds 10
    /// and each matching tag adds 15.
    /// </summary>
    private static int _Score(string termo, TutorialInfo t)
    {
        int score = 0;
        string titulo = t.Titulo.ToLowerInvariant();
        if (titulo == termo) score += 100;
        if (titulo.StartsWith(termo)) score += 50;
        // Zero means no match, and the caller drops zero-scored tutorials.
        if (titulo.Contains(termo)) score += 30;
        if (t.Descricao.ToLowerInvariant().Contains(termo)) score += 10;
        foreach (string tag in t.Tags)
            if (tag.ToLowerInvariant().Contains(termo)) score += 15;
        return score;
    }

    /// <summary>
    /// Unlike _Score, only the question is checked and the first rule that matches returns alone:
    /// exact 100, prefix 50, substring 25, otherwise 0.
    /// </summary>
    private static int _ScoreFAQ(string termo, FAQInfo f)
    {
        string perg = f.Pergunta.ToLowerInvariant();
        if (perg == termo) return 100;
        if (perg.StartsWith(termo)) return 50;
        if (perg.Contains(termo)) return 25;
        return 0;
    }

    /// <summary>
    /// Group labels are TextBlocks rather than Borders, which keeps them out of the Enter key's
    /// first-Border lookup.
    /// </summary>
    private TextBlock _GrupoLabel(string nome) => new()
    {
        Text = nome, FontSize = 10, FontWeight = FontWeights.Bold,
        Foreground = ArtemisTheme.TextoDicaBrush,
        Margin = new Thickness(10, 10, 10, 4),
    };

    /// <summary>
    /// Builds one clickable tutorial row: title and trimmed description on the left, duration in
    /// minutes on the right.
    /// </summary>
    private Border _ItemTutorial(TutorialInfo t)
    {
        Border bd = new()
        {
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8, 10, 8),
            Cursor = Cursors.Hand,
        };

        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        StackPanel sp = new();
        sp.Children.Add(new TextBlock
        {
            Text = $"▢  {t.Titulo}", FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = ArtemisTheme.TextoTituloBrush,
        });
        sp.Children.Add(new TextBlock
        {
            Text = t.Descricao, FontSize = 11,
            Foreground = ArtemisTheme.TextoDicaBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 2, 0, 0),
        });
        Grid.SetColumn(sp, 0);
        grid.Children.Add(sp);

        TextBlock dur = new()
        {
            Text = $"{t.DuracaoMin} min", FontSize = 11,
            Foreground = ArtemisTheme.TextoDicaBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(dur, 1);
        grid.Children.Add(dur);

        bd.Child = grid;
        bd.MouseEnter += (_, _) => bd.Background = ArtemisTheme.NavAtivoFundoBrush;
        bd.MouseLeave += (_, _) => bd.Background = Brushes.Transparent;
        // Closing before invoking means the handler of AbrirTutorial runs with the popup already
        // hidden.
        bd.MouseLeftButtonUp += (_, _) =>
        {
            _popup.IsOpen = false;
            AbrirTutorial?.Invoke(t);
        };
        return bd;
    }

    /// <summary>
    /// Same row behaviour as tutorial rows, but a single line with the question text.
    /// </summary>
    private Border _ItemFAQ(FAQInfo f)
    {
        Border bd = new()
        {
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8, 10, 8),
            Cursor = Cursors.Hand,
        };
        bd.Child = new TextBlock
        {
            Text = $"?  {f.Pergunta}", FontSize = 12,
            Foreground = ArtemisTheme.TextoCorpoBrush,
        };
        bd.MouseEnter += (_, _) => bd.Background = ArtemisTheme.NavAtivoFundoBrush;
        bd.MouseLeave += (_, _) => bd.Background = Brushes.Transparent;
        bd.MouseLeftButtonUp += (_, _) =>
        {
            _popup.IsOpen = false;
            AbrirFAQ?.Invoke(f);
        };
        return bd;
    }

    /// <summary>
    /// Generic clickable row; unlike the tutorial and FAQ rows it leaves closing the popup to the
    /// supplied action.
    /// </summary>
    private Border _ItemAcao(string icone, string texto, Action acao)
    {
        Border bd = new()
        {
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8, 10, 8),
            Cursor = Cursors.Hand,
        };
        StackPanel sp = new() { Orientation = Orientation.Horizontal };
        sp.Children.Add(new TextBlock
        {
            Text = icone, FontSize = 14,
            Margin = new Thickness(0, 0, 8, 0),
        });
        sp.Children.Add(new TextBlock
        {
            Text = texto, FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ArtemisTheme.AccentSecundarioHex)),
        });
        bd.Child = sp;
        bd.MouseEnter += (_, _) => bd.Background = ArtemisTheme.NavAtivoFundoBrush;
        bd.MouseLeave += (_, _) => bd.Background = Brushes.Transparent;
        bd.MouseLeftButtonUp += (_, _) => acao();
        return bd;
    }

    /// <summary>
    /// Escape closes the popup and clears the text; the cleared text fires TextChanged, which
    /// empties the list and shows the placeholder again.
    /// </summary>
    private void _OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            _popup.IsOpen = false;
            _input.Text = "";
        }
        else if (e.Key == Key.Enter)
        {
            // dispara o primeiro resultado se houver
            Border? primeiro = _resultados.Children.OfType<Border>().FirstOrDefault();
            // The synthetic MouseButtonEventArgs needs RoutedEvent set before RaiseEvent; it
            // reaches the same MouseLeftButtonUp handler a real click would, so the row closes the
            // popup and raises its event.
            if (primeiro is not null)
                primeiro.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
                {
                    RoutedEvent = MouseLeftButtonUpEvent,
                });
        }
    }
}
