/*
 * Builds the user's progress view as one WPF StackPanel, composed once in the constructor from
 * three blocks in order: a level card, per-track progress rows and an achievement gallery.
 * Completion counts come from ProgressoUsuario, while the overall total comes from the tutorial
 * list of the IndiceConteudo passed in. Building the gallery also writes back to ProgressoUsuario,
 * unlocking two count-based achievements before the cards read their state. Every progress bar is
 * sized after layout by a SizeChanged handler that multiplies the background width by a fraction
 * captured when the block was built.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Suporte.Conteudo;
using Artemis.FrontEnd.Suporte.Persistencia;

namespace Artemis.FrontEnd.Suporte.Secoes;

/// <summary>
/// Pagina de Progresso — gamificacao leve. Mostra:
///   1. Nivel do usuario baseado em tutoriais concluidos (Iniciante/Detalhador Aprendiz/Engenheiro BIM/Mestre RaltaTix)
///   2. Barra de progresso por trilha
///   3. Galeria de conquistas (locked/unlocked)
///
/// Conquistas desbloqueadas ao montar a galeria:
///   - primeiro-tutorial: ao concluir o 1o tutorial
///   - dez-tutoriais: 10 concluidos
/// </summary>
public class ProgressoPage
{
    private readonly IndiceConteudo _indice;
    private readonly CentralSuporteWindow _janela;
    private readonly StackPanel _root;

    public ProgressoPage(IndiceConteudo indice, CentralSuporteWindow janela)
    {
        _indice = indice;
        _janela = janela;
        _root = new StackPanel();
        // The content is a snapshot taken at construction. Progress made later shows only in a new
        // instance.
        _Build();
    }

    public UIElement GetContent() => _root;

    private void _Build()
    {
        _root.Children.Add(_BlocoNivel());
        _root.Children.Add(_BlocoTrilhas());
        _root.Children.Add(_BlocoConquistas());
    }

    private UIElement _BlocoNivel()
    {
        var total = _indice.Tutoriais.Count;
        var concluidos = ProgressoUsuario.TotalConcluidos();
        // The zero-total guard keeps pct at 0 instead of dividing by zero. For example, 5 of 20
        // gives 0.25.
        var pct = total == 0 ? 0 : (double)concluidos / total;

        // Determina nivel
        string nivel, mensagem;
        // The checks run in order. The first two use absolute counts and the third uses 70% of the
        // total, truncated. With 20 tutorials the cut is 14, giving Iniciante for 0–2, Aprendiz
        // for 3–7, Engenheiro for 8–13 and Mestre for 14 or more. With 10 tutorials the cut is 7,
        // so 8 completions go straight to Mestre; Engenheiro appears only when the cut exceeds 8,
        // which needs a total of at least 13.
        if (concluidos < 3) { nivel = "Iniciante"; mensagem = "Voce esta comecando — continue!"; }
        else if (concluidos < 8) { nivel = "Detalhador Aprendiz"; mensagem = "Voce esta pegando o jeito do plugin."; }
        else if (concluidos < (int)(total * 0.7)) { nivel = "Engenheiro BIM"; mensagem = "Voce domina a maior parte do plugin."; }
        else { nivel = "Mestre RaltaTix"; mensagem = "Voce e referencia em produtividade BIM."; }

        var card = new Border
        {
            Background = ArtemisTheme.FundoCardBrush,
            BorderBrush = ArtemisTheme.BordaSutilBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(22, 18, 22, 22),
            Margin = new Thickness(0, 0, 0, 22),
        };

        var stack = new StackPanel();

        // The star column holds the level text, and the auto column sizes to the raw count on the
        // right.
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var textoNivel = new StackPanel();
        textoNivel.Children.Add(new TextBlock
        {
            Text = "SEU NIVEL",
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = ArtemisTheme.TextoDicaBrush,
        });
        textoNivel.Children.Add(new TextBlock
        {
            Text = nivel,
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Foreground = ArtemisTheme.AccentSecundarioBrush,
            Margin = new Thickness(0, 4, 0, 2),
        });
        textoNivel.Children.Add(new TextBlock
        {
            Text = mensagem,
            FontSize = 12,
            Foreground = ArtemisTheme.TextoDicaBrush,
        });
        Grid.SetColumn(textoNivel, 0);
        header.Children.Add(textoNivel);

        var statsBlock = new TextBlock
        {
            Text = concluidos + " / " + total,
            FontSize = 28,
            FontWeight = FontWeights.SemiBold,
            Foreground = ArtemisTheme.TextoTituloBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(statsBlock, 1);
        header.Children.Add(statsBlock);
        stack.Children.Add(header);

        // Barra de progresso geral
        var barFundo = new Border
        {
            Height = 8,
            CornerRadius = new CornerRadius(4),
            Background = ArtemisTheme.BordaSutilBrush,
            Margin = new Thickness(0, 14, 0, 0),
        };
        var barFill = new Border
        {
            Height = 8,
            CornerRadius = new CornerRadius(4),
            Background = ArtemisTheme.AccentSecundarioBrush,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // A single-cell grid stacks the left-aligned fill over the full-width background, so the
        // fill's width alone shows the fraction.
        var barHost = new Grid();
        barHost.Children.Add(barFundo);
        barHost.Children.Add(barFill);
        // Calcular width depois do layout — SizeChanged
        barFundo.SizeChanged += (_, _) => { barFill.Width = barFundo.ActualWidth * pct; };
        stack.Children.Add(barHost);

        stack.Children.Add(new TextBlock
        {
            Text = ((int)(pct * 100)) + "% completo",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = ArtemisTheme.TextoDicaBrush,
            Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
        });

        card.Child = stack;
        return card;
    }

    private UIElement _BlocoTrilhas()
    {
        var host = new StackPanel { Margin = new Thickness(0, 0, 0, 22) };
        host.Children.Add(new TextBlock
        {
            Text = "TRILHAS",
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = ArtemisTheme.TextoDicaBrush,
            Margin = new Thickness(2, 0, 0, 10),
        });

        // Tracks are fixed lists of tutorial ids. An id listed in more than one track, such as
        // detalhar-vistas or ifc-colorido, counts in each of them.
        var trilhas = new (string id, string nome, string[] tutoriais)[]
        {
            ("iniciacao", "Do zero ao primeiro projeto",
                new[] { "criar-vistas", "detalhar-vistas", "criar-pranchas", "ifc-colorido", "compras-do-meu-jeito" }),
            ("avancado", "Detalhamento avancado",
                new[] { "preferencias", "detalhar-vistas", "exportar-pranchas" }),
            ("automacao", "Automacoes BIM",
                new[] { "furos", "exportar-sketchfab", "ifc-colorido" }),
        };

        foreach (var t in trilhas)
        {
            var total = t.tutoriais.Length;
            // This counts the ids of this track that ProgressoUsuario reports as completed. For
            // example, 2 of 3 gives a pct of about 0.667 and the status "2/3".
            var concluidos = t.tutoriais.Count(id => ProgressoUsuario.TutorialConcluido(id));
            var pct = total == 0 ? 0 : (double)concluidos / total;

            var row = new Border
            {
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaSutilBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(18, 14, 18, 14),
                Margin = new Thickness(0, 0, 0, 10),
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var info = new StackPanel();
            info.Children.Add(new TextBlock
            {
                Text = t.nome,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush,
            });

            var barWrap = new Border
            {
                Height = 6,
                CornerRadius = new CornerRadius(3),
                Background = ArtemisTheme.BordaSutilBrush,
                Margin = new Thickness(0, 8, 0, 0),
            };
            var barFill = new Border
            {
                Height = 6,
                CornerRadius = new CornerRadius(3),
                Background = pct >= 1 ? ArtemisTheme.StatusOkTextoBrush : ArtemisTheme.AccentSecundarioBrush,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            var barStack = new Grid();
            barStack.Children.Add(barWrap);
            barStack.Children.Add(barFill);
            // Width calculado apos width do barWrap estar pronto — usamos SizeChanged
            barWrap.SizeChanged += (_, _) => { barFill.Width = barWrap.ActualWidth * pct; };
            info.Children.Add(barStack);

            Grid.SetColumn(info, 0);
            grid.Children.Add(info);

            var status = new TextBlock
            {
                Text = pct >= 1 ? "✓ Concluida" : concluidos + "/" + total,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = pct >= 1 ? ArtemisTheme.StatusOkTextoBrush : ArtemisTheme.AccentSecundarioBrush,
                Margin = new Thickness(14, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(status, 1);
            grid.Children.Add(status);

            row.Child = grid;
            host.Children.Add(row);
        }
        return host;
    }

    private UIElement _BlocoConquistas()
    {
        var host = new StackPanel { Margin = new Thickness(0, 0, 0, 28) };
        host.Children.Add(new TextBlock
        {
            Text = "CONQUISTAS",
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = ArtemisTheme.TextoDicaBrush,
            Margin = new Thickness(2, 0, 0, 12),
        });

        // Only id is used to look up state. The other fields are for display, and cards render in
        // array order.
        var conquistas = new (string id, string emoji, string nome, string dica)[]
        {
            ("primeiro-tutorial", "🎓", "Primeiro tutorial", "Conclua qualquer tutorial"),
            ("primeiro-tour", "🧭", "Tour completo", "Conclua o tour Primeiro Contato"),
            ("trilha-iniciacao", "🚀", "Iniciacao", "Conclua a trilha Do zero ao primeiro projeto"),
            ("dez-tutoriais", "📚", "Dez no placar", "Conclua 10 tutoriais"),
            ("mestre-ifc", "🎨", "Mestre do IFC", "Conclua o tutorial IFC Colorido"),
            ("dimensionador", "🧮", "Dimensionador", "Conclua o tutorial de Dimensionamento"),
            ("veterano-30d", "⏳", "Veterano (30 dias)", "30 dias usando o plugin"),
            ("explorador", "🗺", "Explorador", "Visite todas as secoes da Central"),
            ("supremo", "👑", "Supremo RaltaTix", "Conclua todos os tutoriais"),
            ("contribuidor", "💬", "Voz da comunidade", "Vote em 5 conteudos"),
            ("madrugador", "🌙", "Madrugador", "Use o plugin antes das 6h"),
            ("zen", "✨", "Zen detalhista", "Termine um projeto sem TaskDialog de erro"),
        };

        // Unlocking is a side effect of building this page and must come before the loop below, so
        // that the cards read the new state in the same render. The other ids appear unlocked only
        // when ProgressoUsuario already reports them.
        if (ProgressoUsuario.TotalConcluidos() > 0)
            ProgressoUsuario.DesbloquearConquista("primeiro-tutorial");
        if (ProgressoUsuario.TotalConcluidos() >= 10)
            ProgressoUsuario.DesbloquearConquista("dez-tutoriais");

        // The WrapPanel flows the fixed-size cards into as many rows as the available width
        // requires.
        var grid = new WrapPanel();
        foreach (var c in conquistas)
        {
            var desbloqueada = ProgressoUsuario.ConquistaDesbloqueada(c.id);
            grid.Children.Add(_CardConquista(c.emoji, c.nome, c.dica, desbloqueada));
        }
        host.Children.Add(grid);
        return host;
    }

    private Border _CardConquista(string emoji, string nome, string dica, bool desbloqueada)
    {
        // The size is fixed at 140×140, and the right and bottom margins form the gaps between
        // wrapped cards.
        var card = new Border
        {
            Width = 140,
            Height = 140,
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 0, 12, 12),
        };
        // Unlocked cards get the card background, an accent border and a 2-pixel border thickness.
        // Locked cards get the subtle background and a 1-pixel neutral border.
        card.Background = desbloqueada
            ? ArtemisTheme.FundoCardBrush
            : ArtemisTheme.FundoSecaoSutilBrush;
        card.BorderBrush = desbloqueada
            ? ArtemisTheme.AccentSecundarioBrush
            : ArtemisTheme.BordaSutilBrush;
        card.BorderThickness = new Thickness(desbloqueada ? 2 : 1);
        // The hint tooltip is set in both states, so a locked card still tells the user how to
        // earn it.
        ToolTipService.SetToolTip(card, dica);

        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8),
        };

        // A locked card hides its emoji behind a lock at 0.45 opacity, while its name stays
        // visible in the hint colour.
        stack.Children.Add(new TextBlock
        {
            Text = desbloqueada ? emoji : "🔒",
            FontSize = 36,
            HorizontalAlignment = HorizontalAlignment.Center,
            Opacity = desbloqueada ? 1 : 0.45,
        });
        stack.Children.Add(new TextBlock
        {
            Text = nome,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = desbloqueada ? ArtemisTheme.TextoTituloBrush : ArtemisTheme.TextoDicaBrush,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        });

        card.Child = stack;
        return card;
    }
}
