/*
 * Builds the assembly page of the sheet-creation window. It keeps the current group index
 * `_grupoMontar` valid over `_groups`, resolves that group's layout template, and refreshes each
 * panel of the page in a fixed order. It also holds small WPF factories that the panels use:
 * cards, titled headers, icon paths, pill and ghost buttons, chips and empty states, all coloured
 * from `ArtemisTheme`. `_RefreshPaginaMontar` is the entry point. In plan mode with no groups,
 * that method returns at once and `_GrupoMontarAtual` hands back a cached placeholder group
 * instead of creating one. The layout card's header bar toggles the gallery through
 * `_AlternarGaleria`.
 */
using System;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

using CriarPranchasEngine;

using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.CriarPranchasFE;
public partial class MainWindowCP {

    private void _RefreshPaginaMontar() {
        // Nothing can be refreshed until the page has been built.
        if (_pageMontar == null) return;
        if (_groups.Count == 0 && _modoPlano)
            return;   // planejamento sem prancha
        // Outside plan mode an empty list gets a first group, so the indexing below always finds
        // an element.
        if (_groups.Count == 0)
            _CriarGrupoMontar();
        // Clamps a stale index to the first group; for example, index 3 with a Count of 3 becomes
        // 0.
        if (_grupoMontar < 0 || _grupoMontar >= _groups.Count)
            _grupoMontar = 0;
        // Both indexes are set to the same group before any panel redraws, so every later step
        // reads one consistent selection.
        _activeGroupIndex       = _grupoMontar;   // compat: handlers que ainda leem o "ativo"
        _selectedGroupForPreview = _grupoMontar;
        var g      = _GrupoMontarAtual();
        var layout = _TemplateDoGrupo(g);
        // `_TemplateDoGrupo` falls back to the first template when the id is empty or unknown.
        // Writing the resolved id back makes the group store the template actually shown. With no
        // templates, `layout` is null and the id is left untouched.
        if (layout != null && g.LayoutTemplateId != layout.Id)
            g.LayoutTemplateId = layout.Id;

        // Reconciliation runs before any of the panel refreshes below.
        _ReconciliarAtribuicoes(g, layout);

        _PopularCarimbosMontar();
        _SincronizarCarimboCombo(g);
        _RefreshGaleriaLayouts();
        _RefreshChipsPranchas();
        _RefreshListaVistasMontar();
        _RenderPranchaMontar();
        _RefreshInspetor();
        _AtualizarCTA();
        // Previews are requested last, for the assignment values resolved against the current
        // group and layout.
        _PedirPrevias(_AtribuicoesResolvidas(g, layout).Values);
    }

    /// <summary>
    /// Applies the same guard and clamp as `_RefreshPaginaMontar`. In plan mode with no groups it
    /// returns a placeholder (Id -1, empty name) created once in `_grupoPlanoVazio`. That same
    /// instance is reused on later calls and is never added to `_groups`.
    /// </summary>
    private SheetGroup _GrupoMontarAtual() {
        if (_groups.Count == 0) {
            if (_modoPlano)
                return _grupoPlanoVazio ??= new SheetGroup { Id = -1, Name = "" };
            _CriarGrupoMontar();
        }
        if (_grupoMontar < 0 || _grupoMontar >= _groups.Count)
            _grupoMontar = 0;
        return _groups[_grupoMontar];
    }

    /// <summary>
    /// Looks the template up by the group's id. If g is null it returns null. If the id is empty or
    /// not found, it uses the first template. It returns null only when that lookup fails and no
    /// templates exist.
    /// </summary>
    private LayoutTemplate? _TemplateDoGrupo(SheetGroup g) {
        if (g == null) return null;
        var t = string.IsNullOrEmpty(g.LayoutTemplateId) ? null : _layoutManager.GetTemplate(g.LayoutTemplateId);
        if (t == null && _layoutManager.Templates.Count > 0) t = _layoutManager.Templates[0];
        return t;
    }

    private SheetGroup _CriarGrupoMontar() {
        // The id comes from the post-incremented counter, so each new group gets the next number.
        // Every new group starts at sheet size A1.
        var g = new SheetGroup { Id = _nextGroupId++, SheetSizeName = "A1" };
        // Pads the id to two digits: Id 7 gives "Prancha 07", while Id 123 stays "Prancha 123".
        g.Name = "Prancha " + g.Id.ToString("D2");
        if (_layoutManager.Templates.Count > 0) {
            // When the index points at an existing group, the new group inherits that group's
            // layout and title block. Otherwise it takes the first template and a null title
            // block. With no templates, neither is set.
            var atual = _grupoMontar >= 0 && _grupoMontar < _groups.Count ? _groups[_grupoMontar] : null;
            g.LayoutTemplateId = atual?.LayoutTemplateId ?? _layoutManager.Templates[0].Id;
            g.TitleBlockId     = atual?.TitleBlockId;
        }
        _groups.Add(g);
        // The new group becomes the current one, so a following `_GrupoMontarAtual` returns it.
        _grupoMontar = _groups.Count - 1;
        return g;
    }

    // ── Fábrica de cards ──────────────────────────────────────
    private Border _CardMontar(Thickness padding) {
        var card = new Border
        {
            Background      = ArtemisTheme.FundoCardBrush,
            BorderBrush     = ArtemisTheme.BordaSutilBrush,
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(12),
            Padding         = padding,
            UseLayoutRounding    = true,
            SnapsToDevicePixels  = true,
        };
        // The clip is rebuilt on every size change to match the 12-pixel corners. A Border's
        // CornerRadius alone does not clip its child content.
        card.SizeChanged += (s, e) => card.Clip = new RectangleGeometry(
            new Rect(0, 0, card.ActualWidth, card.ActualHeight), 12, 12);
        // The drop shadow is added only in the light theme. Its colour is parsed from the
        // title-text hex string.
        if (!ArtemisTheme.IsEscuro)
            card.Effect = new DropShadowEffect
            {
                Color       = (Color)ColorConverter.ConvertFromString(ArtemisTheme.TextoTituloHex),
                Direction   = 270, ShadowDepth = 3, BlurRadius = 16, Opacity = 0.13,
            };
        return card;
    }

    /// <summary>
    /// Lays out three columns: accent bar, star-width label, and a count TextBlock. The count block
    /// starts empty and is handed back through `out` so the caller can fill or hide it.
    /// </summary>
    private Grid _TituloCard(string texto, out TextBlock contagem) {
        var g = new Grid { ColumnDefinitions = {
            new ColumnDefinition { Width = GridLength.Auto },
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
            new ColumnDefinition { Width = GridLength.Auto },
        }};
        var barra = new Border
        {
            Width = 3, Height = 14, CornerRadius = new CornerRadius(1.5),
            Background = ArtemisTheme.BotaoPrimarioBrush, Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(barra, 0);
        g.Children.Add(barra);
        var label = new TextBlock
        {
            Text = texto, FontSize = 12.5, FontWeight = FontWeights.SemiBold, FontFamily = M_FONTE,
            Foreground = ArtemisTheme.TextoTituloBrush, VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(label, 1);
        g.Children.Add(label);
        contagem = new TextBlock
        {
            FontSize = 11, FontFamily = M_FONTE, Foreground = ArtemisTheme.TextoDicaBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(contagem, 2);
        g.Children.Add(contagem);
        return g;
    }

    // Monta um <Path> a partir de um "Data" (mini-linguagem SVG).
    private static Path _IconePath(string data, Brush stroke, double tamanho = 16, double espessura = 1.4) =>
        new Path
        {
            Data = Geometry.Parse(data), Stroke = stroke, StrokeThickness = espessura,
            Fill = Brushes.Transparent,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round, Stretch = Stretch.None,
            Width = tamanho, Height = tamanho, IsHitTestVisible = false,
        };

    private Button _BotaoPill(string texto, bool primario, string? icone = null, double fonte = 12) {
        var btn = new Button { FontSize = fonte, Padding = new Thickness(M_RAIO_CHIP, 6, M_RAIO_CHIP, 6), Cursor = Cursors.Hand };
        // The style is looked up through `_window`. If the window is null or the resource is
        // missing, the button keeps its default style.
        if (_window?.TryFindResource(primario ? "BtnPillPrimary" : "BtnPillOutline") is Style st) btn.Style = st;
        // Without an icon the content is a plain string. With one, the content is a StackPanel
        // whose TextBlock holds the text. `_SetTextoBotaoPill` depends on these two shapes.
        if (string.IsNullOrEmpty(icone)) { btn.Content = texto; return btn; }
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        // Icon colour: on-accent for primary buttons, the accent brush in the dark theme, and the
        // primary-button brush otherwise.
        var corIcone = primario ? ArtemisTheme.TextoSobreAcentoBrush
                    : ArtemisTheme.IsEscuro ? ArtemisTheme.AccentBrush : ArtemisTheme.BotaoPrimarioBrush;
        var ic = _IconePath(icone, corIcone, 15, 1.6);
        ic.Margin = new Thickness(0, 0, 7, 0);
        ic.VerticalAlignment = VerticalAlignment.Center;
        sp.Children.Add(ic);
        sp.Children.Add(new TextBlock { Text = texto, VerticalAlignment = VerticalAlignment.Center });
        btn.Content = sp;
        return btn;
    }

    private Border _BotaoGhost(string texto, string? icone, Action acao, bool perigo = false) {
        var repouso = ArtemisTheme.TextoDicaBrush;
        var hover   = perigo ? ArtemisTheme.StatusErroTextoBrush : ArtemisTheme.BotaoPrimarioBrush;
        var host = new Border
        {
            Background = Brushes.Transparent, Padding = new Thickness(8, 4, 8, 4),
            CornerRadius = new CornerRadius(6), Cursor = Cursors.Hand, Margin = new Thickness(2, 0, 2, 0),
        };
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        // `ic` stays null when no icon is given, so the hover handlers must check it before
        // recolouring.
        Path? ic = null;
        if (!string.IsNullOrEmpty(icone)) {
            ic = _IconePath(icone, repouso, 14);
            ic.Margin = new Thickness(0, 0, 5, 0);
            ic.VerticalAlignment = VerticalAlignment.Center;
            sp.Children.Add(ic);
        }
        var tb = new TextBlock
        {
            Text = texto, FontSize = 11, FontFamily = M_FONTE, FontWeight = FontWeights.SemiBold,
            Foreground = repouso, VerticalAlignment = VerticalAlignment.Center,
        };
        sp.Children.Add(tb);
        host.Child = sp;
        // Hover swaps the text, icon and background to the hover look; leaving restores the
        // resting brushes.
        host.MouseEnter += (s, e) => {
            tb.Foreground = hover;
            if (ic != null) ic.Stroke = hover;
            host.Background = ArtemisTheme.FundoSecaoSutilBrush;
        };
        host.MouseLeave += (s, e) => {
            tb.Foreground = repouso;
            if (ic != null) ic.Stroke = repouso;
            host.Background = Brushes.Transparent;
        };
        // Marking the press handled keeps it from bubbling up to `MouseLeftButtonDown` handlers on
        // ancestor elements.
        host.MouseLeftButtonDown += (s, e) => { e.Handled = true; acao?.Invoke(); };
        return host;
    }

    private Border _Chip(string texto, bool ativo, Action aoClicar, Action? aoDuploClique = null) {
        var chip = new Border {
            Background      = ativo ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.FundoSecaoSutilBrush,
            BorderBrush     = ativo ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.BordaBrush,
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(M_RAIO_CHIP),
            Padding         = new Thickness(12, 4, 12, 4),
            Margin          = new Thickness(0, 0, 8, 0),
            Cursor          = Cursors.Hand,
        };
        chip.Child = new TextBlock {
            Text = texto, FontSize = 11.5, FontFamily = M_FONTE, FontWeight = FontWeights.SemiBold,
            Foreground = ativo ? ArtemisTheme.TextoSobreAcentoBrush : ArtemisTheme.TextoCorpoBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Only inactive chips react to hover, by switching their border to the accent colour.
        if (!ativo) {
            chip.MouseEnter += (s, e) => chip.BorderBrush = ArtemisTheme.BotaoPrimarioBrush;
            chip.MouseLeave += (s, e) => chip.BorderBrush = ArtemisTheme.BordaBrush;
        }
        chip.MouseLeftButtonDown += (s, e) => {
            e.Handled = true;
            // WPF raises the first press of a double-click with ClickCount 1, so `aoClicar` runs
            // on that press and `aoDuploClique` on the second. Without a double-click action,
            // every press runs `aoClicar`.
            if (e.ClickCount >= 2 && aoDuploClique != null) aoDuploClique();
            else aoClicar?.Invoke();
        };
        return chip;
    }

    // Cabeçalho destacado de cada card: ícone + título (+ subtítulo opcional).
    private Grid _CabecalhoCard(string titulo, string subtitulo, string icone, out TextBlock direita) {
        var cab = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        cab.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        cab.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cab.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // A 32-pixel rounded badge centres the 16-pixel icon in the first column.
        var badge = new Border {
            Width = 32, Height = 32, CornerRadius = new CornerRadius(8),
            Background = ArtemisTheme.NavAtivoFundoBrush, Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            UseLayoutRounding = true, SnapsToDevicePixels = true,
        };
        var ic = _IconePath(icone, ArtemisTheme.BotaoPrimarioBrush, 16, 1.6);
        ic.HorizontalAlignment = HorizontalAlignment.Center;
        ic.VerticalAlignment   = VerticalAlignment.Center;
        badge.Child = ic;
        Grid.SetColumn(badge, 0);
        cab.Children.Add(badge);

        var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        textos.Children.Add(new TextBlock {
            Text = titulo, FontSize = 15, FontWeight = FontWeights.SemiBold, FontFamily = M_FONTE,
            Foreground = ArtemisTheme.TextoTituloBrush, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // The subtitle line is added only when text is given, so headers without one stay a single
        // line.
        if (!string.IsNullOrEmpty(subtitulo))
            textos.Children.Add(new TextBlock {
                Text = subtitulo, FontSize = 11.5, FontFamily = M_FONTE,
                Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(0, 1, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        Grid.SetColumn(textos, 1);
        cab.Children.Add(textos);

        // The right-hand TextBlock starts empty and is returned through `out` for the caller to
        // fill.
        direita = new TextBlock {
            FontSize = 11, FontFamily = M_FONTE, Foreground = ArtemisTheme.TextoDicaBrush,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0),
        };
        Grid.SetColumn(direita, 2);
        cab.Children.Add(direita);
        return cab;
    }

    private StackPanel _EstadoVazio(string icone, string frase) {
        var sp = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment   = VerticalAlignment.Center,
            Margin              = new Thickness(0, M_S6, 0, M_S6),
        };
        var ic = _IconePath(icone, ArtemisTheme.TextoDicaBrush, 44, 1.6);
        // Uniform stretch scales the geometry to the 44-pixel box, overriding the `Stretch.None`
        // set by `_IconePath`.
        ic.Stretch = Stretch.Uniform;
        ic.Opacity = 0.7;
        ic.HorizontalAlignment = HorizontalAlignment.Center;
        sp.Children.Add(ic);
        sp.Children.Add(new TextBlock {
            Text = frase, FontSize = 11.5, FontFamily = M_FONTE,
            Foreground = ArtemisTheme.TextoDicaBrush,
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
            MaxWidth = 300, Margin = new Thickness(0, 8, 0, 0),
        });
        return sp;
    }

    // Troca o texto de um botão pill, com ou sem ícone.
    private static void _SetTextoBotaoPill(Button btn, string texto) {
        if (btn == null) return;
        // Content that is not a StackPanel, such as a plain string, is simply replaced by the new
        // text.
        if (!(btn.Content is StackPanel sp)) { btn.Content = texto; return; }
        // Updates only the first TextBlock found, which is the label added by `_BotaoPill`; the
        // icon Path is skipped.
        foreach (var child in sp.Children)
            if (child is TextBlock tb) { tb.Text = texto; return; }
    }

    // ── Faixa compacta de layout + galeria expansível ──────────
    // Uma linha com o título, o resumo do layout, as ações e o chevron que
    // abre/fecha a galeria; a galeria fica colapsada por padrão.
    private Border _MontarCardLayouts() {
        // The card body is two auto-height rows: the clickable bar on top and the gallery host
        // below.
        var card = _CardMontar(new Thickness(16, 12, 16, 12));
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // A transparent background makes the whole bar hit-testable, not just the spots covered by
        // its children.
        var barra = new Grid { Cursor = Cursors.Hand, Background = Brushes.Transparent };
        barra.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        barra.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        barra.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        barra.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titulo = _TituloCard("Layout", out var tituloEscondido);
        tituloEscondido.Visibility = Visibility.Collapsed;   // nunca os "(N)" no cabeçalho
        Grid.SetColumn(titulo, 0);
        barra.Children.Add(titulo);

        // The summary column takes the star width and trims with an ellipsis, so long layout names
        // never push the actions or chevron out of view.
        _lblLayoutResumo = new TextBlock {
            FontSize = 12, FontFamily = M_FONTE, Foreground = ArtemisTheme.TextoCorpoBrush,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(_lblLayoutResumo, 1);
        barra.Children.Add(_lblLayoutResumo);

        // The actions panel is created empty here and sits between the summary and the chevron.
        _acoesLayout = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(_acoesLayout, 2);
        barra.Children.Add(_acoesLayout);

        _chevronGaleria = _IconePath(ICONE_CHEVRON, ArtemisTheme.TextoDicaBrush, 16, 1.6);
        _chevronGaleria.Margin = new Thickness(8, 0, 0, 0);
        _chevronGaleria.VerticalAlignment = VerticalAlignment.Center;
        // A centred origin makes any render transform applied to the chevron pivot around its
        // middle.
        _chevronGaleria.RenderTransformOrigin = new Point(0.5, 0.5);
        Grid.SetColumn(_chevronGaleria, 3);
        barra.Children.Add(_chevronGaleria);

        // A click anywhere on the bar flips the gallery state. The press is marked handled so it
        // does not reach parent handlers.
        barra.MouseLeftButtonDown += (s, e) => { e.Handled = true; _AlternarGaleria(!_galeriaAberta); };
        Grid.SetRow(barra, 0);
        root.Children.Add(barra);

        // The gallery host is created empty in the second row, with a 12-pixel gap below the bar.
        _faixaLayoutsHost = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        Grid.SetRow(_faixaLayoutsHost, 1);
        root.Children.Add(_faixaLayoutsHost);

        card.Child = root;
        return card;
    }

    private void _AlternarGaleria(bool aberta) {
        _galeriaAberta = aberta;
        // Closing the gallery also clears `_novoLayoutAberto`; opening it leaves that flag as it
        // was. The gallery is redrawn either way.
        if (!aberta) _novoLayoutAberto = false;
        _RefreshGaleriaLayouts();
    }
}
