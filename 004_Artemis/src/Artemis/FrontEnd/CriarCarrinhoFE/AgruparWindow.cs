/*
 * Shows a modal dialog where the user groups levels (NivelNode) into blocks, either by ticking
 * levels in a manual checkbox list or by keeping automatically suggested blocks built from level
 * elevations. The constructor lays out the header, the manual list and the suggestion panel.
 * _BuildSugestao fills the suggestion panel from CalcularSugestao and records each block with its
 * checkbox in _sugBlocos. On the Agrupar click, the handler merges checked suggestion blocks and
 * leftover manual picks into GruposParaAgrupar, copies the first group into NodosSelecionados, and
 * closes with DialogResult true. Both lists are rebuilt on every Agrupar click and stay empty when
 * no group qualifies.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ComprasDoMeuJeito;

namespace Artemis.FrontEnd.CriarCarrinhoFE;

// Agrupar pavimentos em blocos.
// ESQUERDA: selecao manual (lista com checkbox).
// DIREITA: sugestao automatica (min 2 niveis por bloco).
// O usuario pode usar as duas juntas — a logica une ao clicar "Agrupar".
public class AgruparWindow : Window
{
    /// <summary>
    /// Holds a copy of the first entry of GruposParaAgrupar. It is cleared at the start of each
    /// Agrupar click, so it stays empty when the click ends with the warning.
    /// </summary>
    public List<NivelNode> NodosSelecionados { get; } = [];
    /// <summary>
    /// Each inner list is one group of at least two levels. Checked suggestion blocks come first,
    /// in top-to-bottom order, followed by at most one manual group.
    /// </summary>
    public List<List<NivelNode>> GruposParaAgrupar { get; } = [];

    /// <summary>
    /// Holds only CheckBox items whose Tag is a NivelNode. The OK handler and _AplicarSugestao cast
    /// every item on that assumption.
    /// </summary>
    private ListBox _lstOpcoes = null!;

    // (bloco, chk) para leitura no clique OK
    private readonly List<_Sug> _sugBlocos = [];

    /// <summary>
    /// niveisDisponiveis feeds both the manual list and the suggestion. The same NivelNode
    /// instances therefore appear in both places, and the OK handler can match them through the
    /// jaAgrupados set.
    /// </summary>
    public AgruparWindow(List<NivelNode> niveisDisponiveis)
    {
        var grid = DlgUI.MontarChrome(this, 900, 560);
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });              // header
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1,GridUnitType.Star) }); // body [Row 1]
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });              // footer

        var hdr = DlgUI.MontarHeader(this, 59650, "Agrupar Pavimentos",
            "Marque os pavimentos manualmente — ou use a sugestao automatica ao lado", comMaximizar: false);
        Grid.SetRow(hdr, 0);
        grid.Children.Add(hdr);

        var bodyGrid = new Grid();
        // The manual column keeps a fixed 360-unit width, column 1 is a 1-unit divisor line, and
        // the suggestion column takes the remaining space.
        bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });  // esquerda: fixa
        bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });    // divisor
        bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // direita
        Grid.SetRow(bodyGrid, 1);
        grid.Children.Add(bodyGrid);

        // TryFindResource yields null when the style is absent. In that case the checkboxes keep
        // their default look.
        var cbStyle = TryFindResource("ModernCheckBox") as System.Windows.Style;

        // ============================================================
        // COLUNA ESQUERDA — Selecao manual
        // ============================================================
        var colEsq = new Grid();
        colEsq.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        colEsq.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var tituloEsq = _TituloColuna(59575, "Selecao manual");
        Grid.SetRow(tituloEsq, 0);
        colEsq.Children.Add(tituloEsq);

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                        Padding = new Thickness(18, 2, 12, 8) };
        // The user's choice is read from each CheckBox's IsChecked, not from the ListBox
        // selection.
        _lstOpcoes = new ListBox
        {
            SelectionMode = SelectionMode.Multiple,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        scroll.Content = _lstOpcoes;
        // scroll roda-a-roda
        _lstOpcoes.PreviewMouseWheel += (_, e) =>
        {
            // The list sits inside the outer ScrollViewer. Handling the wheel here scrolls that
            // viewer by the raw delta, so one notch with Delta 120 moves 120 units up, and marks
            // the event handled so the ListBox does not consume it.
            scroll.ScrollToVerticalOffset(scroll.VerticalOffset - e.Delta);
            e.Handled = true;
        };

        foreach (var item in niveisDisponiveis)
        {
            // Tag keeps the level object itself, so the OK handler recovers it directly instead of
            // matching by name.
            var chk = new CheckBox { Content = item.Name, Tag = item, Margin = new Thickness(0,4,0,4) };
            if (cbStyle != null) chk.Style = cbStyle;
            _lstOpcoes.Items.Add(chk);
        }

        Grid.SetRow(scroll, 1);
        colEsq.Children.Add(scroll);
        Grid.SetColumn(colEsq, 0);
        bodyGrid.Children.Add(colEsq);

        // ============================================================
        // DIVISOR
        // ============================================================
        var divisor = new Border
        {
            Background = Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush
        };
        Grid.SetColumn(divisor, 1);
        bodyGrid.Children.Add(divisor);

        // ============================================================
        // COLUNA DIREITA — Sugestao automatica
        // ============================================================
        var colDir = new Grid();
        colDir.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        colDir.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var tituloDir = _TituloColuna(59188, "Sugestao automatica");
        Grid.SetRow(tituloDir, 0);
        colDir.Children.Add(tituloDir);

        var sugPanel = new StackPanel();
        var sugScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(16, 2, 14, 8),
            Content = sugPanel
        };
        Grid.SetRow(sugScroll, 1);
        colDir.Children.Add(sugScroll);

        Grid.SetColumn(colDir, 2);
        bodyGrid.Children.Add(colDir);

        // Clears and refills sugPanel and _sugBlocos from niveisDisponiveis, so the suggestion
        // checkboxes exist before any click can read them.
        _BuildSugestao(sugPanel, niveisDisponiveis, cbStyle);

        // ============================================================
        // FOOTER
        // ============================================================
        var rodape = DlgUI.Rodape();
        rodape.MinHeight = 60;
        var footerRow = new StackPanel { Orientation = Orientation.Horizontal,
                                         HorizontalAlignment = HorizontalAlignment.Right,
                                         VerticalAlignment = VerticalAlignment.Center };
        var btnCancel = DlgUI.BotaoAcao("Cancelar", DlgUI.TipoBotao.Outline, out var cancelInner, 0, 84);
        btnCancel.Margin = new Thickness(0, 0, 8, 0);
        footerRow.Children.Add(btnCancel);
        var btnOk = DlgUI.BotaoAcao("Agrupar", DlgUI.TipoBotao.Primario, out var okInner, 59650, 96);
        footerRow.Children.Add(btnOk);
        rodape.Child = footerRow;
        Grid.SetRow(rodape, 2);
        grid.Children.Add(rodape);

        // ============================================================
        // EVENTOS
        // ============================================================
        cancelInner.Click += (s, e) => { DialogResult = false; };

        // Suggestion groups are collected first, so a level ticked in both places counts only
        // inside its suggestion block and never lands in two groups.
        okInner.Click += (s, e) =>
        {
            GruposParaAgrupar.Clear();
            NodosSelecionados.Clear();

            var jaAgrupados = new HashSet<NivelNode>();

            // Blocos da sugestao (so os marcados)
            foreach (var sug in _sugBlocos)
            {
                var chk = sug.Chk;
                // The Count check repeats the builder's rule that single-level blocks get no card
                // or checkbox.
                if (chk.IsChecked == true && sug.Bloco.Count >= 2)
                {
                    // Copies the block, so the list handed out is separate from the one kept in
                    // _sugBlocos.
                    GruposParaAgrupar.Add(new List<NivelNode>(sug.Bloco));
                    foreach (var n in sug.Bloco) jaAgrupados.Add(n);
                }
            }

            // Niveis marcados manualmente que NAO ficaram em nenhum bloco da sugestao
            var manual = new List<NivelNode>();
            foreach (var obj in _lstOpcoes.Items)
            {
                var chk = (CheckBox)obj;
                if (chk.IsChecked == true)
                {
                    var nivel = (NivelNode)chk.Tag;
                    // Example: if suggestion block {A,B} is checked and the user also ticks A, C
                    // and D manually, A is skipped and the manual group becomes {C,D}. If only A
                    // and C were ticked, the lone C is dropped because a manual group needs two
                    // levels.
                    if (!jaAgrupados.Contains(nivel))
                        manual.Add(nivel);
                }
            }
            if (manual.Count >= 2)
                GruposParaAgrupar.Add(manual);

            // Nothing qualified, so the dialog stays open with both lists empty and the user can
            // change the selection.
            if (GruposParaAgrupar.Count == 0)
            {
                MessageBox.Show("Marque ao menos um bloco da sugestao, ou 2+ pavimentos na lista manual.",
                    "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only the first group is copied here. When any suggestion block is checked, this is
            // the topmost checked block; otherwise it is the manual group.
            NodosSelecionados.AddRange(GruposParaAgrupar[0]);

            DialogResult = true;
        };
    }

    // === Titulo de coluna (icone + texto) ===================================
    private static Border _TituloColuna(int glifo, string texto)
    {
        // Builds a column heading from an icon glyph at the given code point followed by the text,
        // padded to line up with the scroll content below.
        var b = new Border { Padding = new Thickness(18, 14, 12, 6) };
        var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(new TextBlock
        {
            Text = char.ConvertFromUtf32(glifo),
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 14,
            Foreground = DlgUI.Br("#7355C8"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        });
        sp.Children.Add(new TextBlock
        {
            Text = texto,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush,
            VerticalAlignment = VerticalAlignment.Center
        });
        b.Child = sp;
        return b;
    }

    // === Cota (menor ZMin * 0.3048 -> metros) ===============================
    private static double _Cota(NivelNode n) =>
        (n.Bounds != null && n.Bounds.Count > 0 ? n.Bounds.Min(b => b.ZMin) : 0) * 0.3048;

    /// <summary>
    /// Zero and positive values get an explicit plus sign, and negatives keep the minus from
    /// ToString. With pt-BR, 3.5 becomes "+3,50 m" and -1.2 becomes "-1,20 m".
    /// </summary>
    private static string _FmtCota(double m, System.Globalization.CultureInfo ci) =>
        (m >= 0 ? "+" : "") + m.ToString("0.00", ci) + " m";

    // Agrupamento por proximidade: comeca com cada nivel isolado (ordenado por cota) e funde com o
    // vizinho enquanto o gap for <= metade da media dos gaps adjacentes.
    public static List<List<NivelNode>> CalcularSugestao(List<NivelNode> niveis)
    {
        // Levels are sorted by _Cota, which takes the lowest ZMin of the Bounds times 0.3048, or 0
        // when Bounds is null or empty. Merges only join adjacent entries, so the block list stays
        // in ascending elevation.
        var blocos = niveis.OrderBy(_Cota).ToList()
                           .Select(n => new List<NivelNode> { n }).ToList();

        // A block's elevation is the mean cota of its levels, so it shifts after every merge.
        static double Cota(List<NivelNode> g) => g.Average(_Cota);

        var merged = true;
        var guarda = 0;
        // Each pass performs at most one merge and then restarts. Every merge shrinks the list, so
        // at most n-1 merges happen, and guarda also caps the loop at 4000 passes.
        while (merged && guarda++ < 4000)
        {
            merged = false;
            for (var i = 0; i < blocos.Count; i++)
            {
                var cur = Cota(blocos[i]);
                // At either end the missing neighbor is replaced by the block itself, which gives
                // a zero gap on that side.
                var prevC = i > 0 ? Cota(blocos[i - 1]) : cur;
                var nextC = i < blocos.Count - 1 ? Cota(blocos[i + 1]) : cur;
                var gapP = cur - prevC;  // gap ao bloco anterior
                var gapN = nextC - cur;  // gap ao bloco proximo

                // mediana is a quarter of the sum of both gaps, so a forward merge needs gapN <=
                // gapP/3 and a backward merge needs gapP <= gapN/3. Example with cotas 0, 3, 3.5
                // and 10 m: at i=1, gapP=3, gapN=0.5 and mediana=0.875, so 3 and 3.5 merge. The
                // next pass sees 3.25 with gaps 3.25 and 6.75 and stops.
                var mediana = (gapP + gapN) / 2.0 * 0.5;

                // Because an end block's own zero gap makes its test fail, first and last blocks
                // are joined only through their neighbor's test. Requiring gapN above 1e-6 means
                // neighbors at exactly the same cota never merge through this test, and the 1e-9
                // tolerance absorbs rounding at equality.
                if (i < blocos.Count - 1 && gapN > 1e-6 && gapN <= mediana + 1e-9)
                {
                    blocos[i].AddRange(blocos[i + 1]);
                    blocos.RemoveAt(i + 1);
                    merged = true;
                    // The scan restarts because indices and block averages have changed.
                    break;
                }
                // Merging into the previous block keeps it at index i-1, so the ascending order is
                // preserved.
                if (i > 0 && gapP > 1e-6 && gapP <= mediana + 1e-9)
                {
                    blocos[i - 1].AddRange(blocos[i]);
                    blocos.RemoveAt(i);
                    merged = true;
                    break;
                }
            }
        }

        // Single-level blocks are returned as well; _BuildSugestao counts them as isolated.
        return blocos;
    }

    /// <summary>
    /// Pairs a suggested block with the header checkbox that decides whether it is grouped. Bloco
    /// is the list returned by CalcularSugestao itself, not a copy.
    /// </summary>
    private class _Sug
    {
        public List<NivelNode> Bloco = null!;
        public CheckBox Chk = null!;
    }

    private void _BuildSugestao(StackPanel host, List<NivelNode> niveis, System.Windows.Style? estiloCheck)
    {
        // Clearing both keeps _sugBlocos in step with the cards on screen.
        host.Children.Clear();
        _sugBlocos.Clear();

        var blocos = CalcularSugestao(niveis);
        // pt-BR formatting gives the cotas a decimal comma.
        var ci = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        string[] cores = { "#3B82F6", "#7355C8", "#16A34A", "#C87820", "#0EA5E9", "#DB2777", "#65A30D", "#9333EA", "#0891B2", "#E11D48" };

        int numBlocos = 0, isolados = 0;
        // Blocks arrive in ascending cota, so walking backward numbers the highest block as Bloco
        // 1.
        for (var i = blocos.Count - 1; i >= 0; i--) // topo-base: B1, B2...
        {
            var bloco = blocos[i];
            if (bloco.Count <= 1) { isolados++; continue; }
            numBlocos++;

            // The color follows the block's index in the full list, including isolated entries, so
            // consecutive numbered blocks can skip palette entries. The modulo wraps after ten
            // colors.
            var cor = (Color)ColorConverter.ConvertFromString(cores[i % cores.Length])!;
            // These are the lowest and highest level cotas in the block, shown as the range in its
            // header.
            var cota0 = bloco.Min(_Cota);
            var cota1 = bloco.Max(_Cota);

            // ========== Card do bloco (1 card clicavel por bloco) ==========
            var card = new Border
            {
                Background = Artemis.FrontEnd.Shared.ArtemisTheme.FundoConteudoBrush,
                BorderBrush = new SolidColorBrush(Color.FromArgb(120, cor.R, cor.G, cor.B)),
                BorderThickness = new Thickness(1.4),
                CornerRadius = new CornerRadius(9),
                Margin = new Thickness(0, 0, 0, 8)
            };

            var cardInner = new StackPanel();

            // ===== Cabecalho do bloco (clicavel) =====
            var header = new Border
            {
                Padding = new Thickness(10, 8, 10, 8),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = Brushes.Transparent
            };

            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // chk
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // chevron
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // dot
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // texto + intervalo

            // Checkbox
            var chk = new CheckBox
            {
                IsChecked = true,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = "Agrupar este bloco"
            };
            if (estiloCheck != null) chk.Style = estiloCheck;
            // Blocks are registered in display order, so GruposParaAgrupar later lists checked
            // blocks top to bottom. The checkbox starts ticked, so a suggestion applies unless the
            // user unticks it.
            _sugBlocos.Add(new _Sug { Bloco = bloco, Chk = chk });
            Grid.SetColumn(chk, 0);
            headerGrid.Children.Add(chk);

            var chev = new TextBlock
            {
                Text = char.ConvertFromUtf32(59149),
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 11,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(chev, 1);
            headerGrid.Children.Add(chev);

            var dot = new Border
            {
                Width = 11, Height = 11,
                CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(cor),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 9, 0)
            };
            Grid.SetColumn(dot, 2);
            headerGrid.Children.Add(dot);

            var bwRight = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            bwRight.Children.Add(new TextBlock
            {
                Text = "Bloco " + numBlocos,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush
            });
            bwRight.Children.Add(new TextBlock
            {
                Text = bloco.Count + " niveis  ·  " + _FmtCota(cota0, ci) + " a " + _FmtCota(cota1, ci),
                FontSize = 10.5,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(0, 1, 0, 0)
            });
            Grid.SetColumn(bwRight, 3);
            headerGrid.Children.Add(bwRight);

            header.Child = headerGrid;

            // ===== Filhos (niveis do bloco) =====
            var filhos = new StackPanel { Margin = new Thickness(30, 0, 10, 8) };
            // Rows are listed highest cota first, matching the block order.
            foreach (var nivel in bloco.OrderByDescending(_Cota)) // topo-base por nivel
            {
                var rowFilho = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                rowFilho.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                rowFilho.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                rowFilho.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var pDot = new Border
                {
                    Width = 6, Height = 6,
                    CornerRadius = new CornerRadius(3),
                    Background = new SolidColorBrush(cor),
                    Opacity = 0.7,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                Grid.SetColumn(pDot, 0);
                rowFilho.Children.Add(pDot);

                var tn = new TextBlock
                {
                    Text = nivel.Name ?? "",
                    FontSize = 11.5,
                    Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(tn, 1);
                rowFilho.Children.Add(tn);

                var tc = new TextBlock
                {
                    Text = _FmtCota(_Cota(nivel), ci),
                    FontSize = 10.5,
                    Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0)
                };
                Grid.SetColumn(tc, 2);
                rowFilho.Children.Add(tc);

                filhos.Children.Add(rowFilho);
            }

            cardInner.Children.Add(header);
            cardInner.Children.Add(filhos);

            // Toggle do card (proprio do clique no header)
            header.MouseLeftButtonDown += (s, e) =>
            {
                // Each header click toggles the level rows, which start visible, and swaps the
                // chevron between two glyph code points.
                var aberto = filhos.Visibility == Visibility.Visible;
                filhos.Visibility = aberto ? Visibility.Collapsed : Visibility.Visible;
                chev.Text = char.ConvertFromUtf32(aberto ? 59244 : 59149);
            };

            card.Child = cardInner;
            host.Children.Add(card);
        }

        if (numBlocos == 0)
        {
            host.Children.Add(new TextBlock
            {
                Text = "Nenhum agrupamento sugerido — os niveis estao bem espacados entre si.",
                FontSize = 11.5,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 8, 2, 0)
            });
        }
        else
        {
            // Inserted at index 0 after the loop, because the block count is known only once every
            // card exists.
            host.Children.Insert(0, new TextBlock
            {
                Text = numBlocos + (numBlocos == 1 ? " bloco sugerido" : " blocos sugeridos")
                     + " por proximidade de cota — ja vem marcados. Desmarque os que NAO quer"
                     + " agrupar e clique Agrupar.",
                FontSize = 10.5,
                FontStyle = FontStyles.Italic,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 0, 2, 10)
            });
        }

        // Isolated levels have no card or checkbox, so they can be grouped only through the manual
        // list. This note just reports how many there are.
        if (isolados > 0)
        {
            host.Children.Add(new TextBlock
            {
                Text = "+ " + isolados + (isolados == 1 ? " nivel isolado" : " niveis isolados")
                     + " (sem agrupamento).",
                FontSize = 10.5,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(2, 6, 2, 0)
            });
        }
    }

    // Marca na lista manual os niveis de um grupo.
    private void _AplicarSugestao(List<NivelNode> grupo)
    {
        // _lstOpcoes is assigned in the constructor, so this guard matters only if the method runs
        // before that point.
        if (_lstOpcoes == null) return;
        foreach (var obj in _lstOpcoes.Items)
        {
            var chk = (CheckBox)obj;
            // Levels outside grupo are unticked, so the manual list ends up matching the group
            // exactly rather than adding to earlier ticks.
            chk.IsChecked = grupo.Contains((NivelNode)chk.Tag);
        }
    }
}
