/*
 * Builds the visual side of the configuration page: the details column card, the area cards with
 * per-discipline checkboxes and a scale combo, and the shared card and scrollbar styles.
 * `_RefreshTudo` recalculates implicit boxes and then rebuilds the areas, sub-areas, details and
 * preview in that order. `_RefreshAreas` turns each entry of `_areas` into a `ListBoxItem` through
 * `CartaoArea`, which only formats the info text and hands layout to `CartaoItem`. Checkbox
 * handlers write into per-sigla dictionaries and then trigger the discipline cascade. The lists
 * get `EstiloCartaoLista` as `ItemContainerStyle` and `EstiloBarraRolagem` as the implicit
 * `ScrollBar` style in their resources.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CriarVistas;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.CriarVistas.Configuracao;

// Aparência da Configuração: construção dos cartões de Áreas, Subi-áreas e
// Detalhes, componentes de escala, scroll e renderização de listas.
public partial class ConfiguracaoPage {
    // Coluna de detalhes: lista de detalhes do ambiente selecionado, aviso de
    // lista vazia e rodapé com os botões de criação, remoção e renomeação.
    private UIElement _BuildColDetalhes() {
        // The card holds a three-row grid: the header and footer are Auto, and the Star middle row
        // takes all remaining height for the list.
        var cartao = _MakeCard();
        var grade = new Grid();
        grade.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grade.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        grade.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var cabecalho = _MakeHeader("Criar Detalhes", "✎", 123, 63, 196);
        Grid.SetRow(cabecalho, 0);
        grade.Children.Add(cabecalho);

        // The body grid stacks the empty-state panel and the list in the same cell, and the
        // `IsVisibleChanged` handler below keeps only one of them showing.
        var corpo = new Grid();
        var pilhaVazia = new StackPanel {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        pilhaVazia.Children.Add(new TextBlock {
            Text = "⧉", FontSize = 44, Foreground = ArtemisTheme.BordaBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8),
        });
        // Only the message label is kept in a field; the icon above is not reachable after this
        // method returns.
        _lblDetVazio = new TextBlock {
            Text = "Selecione um ambiente\npara criar detalhes.", FontSize = VAO_ETAPA,
            TextAlignment = TextAlignment.Center,
            Foreground = ArtemisTheme.TextoDicaBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        pilhaVazia.Children.Add(_lblDetVazio);
        corpo.Children.Add(pilhaVazia);
        // The list starts Collapsed, so the empty-state panel is what shows first.
        _lstDets = new ListBox {
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Visibility = Visibility.Collapsed,
        };
        _lstDets.ItemContainerStyle = EstiloCartaoLista();
        // Keying the style by the `ScrollBar` type in the list's own resources makes it the
        // implicit style for scrollbars inside this list only.
        _lstDets.Resources.Add(typeof(System.Windows.Controls.Primitives.ScrollBar), EstiloBarraRolagem());
        _lstDets.SelectionChanged += _OnDetSelected;
        corpo.Children.Add(_lstDets);
        // O aviso de lista vazia aparece sempre que a lista está oculta.
        _lstDets.IsVisibleChanged += (s, e) =>
            pilhaVazia.Visibility = _lstDets.Visibility == Visibility.Visible
                ? Visibility.Collapsed : Visibility.Visible;
        // The handler reads the list's own `Visibility`, not `IsVisible`, so collapsing an
        // ancestor fires the event without bringing the empty notice back over a visible list.
        Grid.SetRow(corpo, 1);
        grade.Children.Add(corpo);

        // A top-only border separates the footer from the body, and only the bottom corners are
        // rounded.
        var rodape = new Border {
            Background = _FooterBg(false, false, true),
            BorderBrush = ArtemisTheme.BordaBrush,
            BorderThickness = new Thickness(0, 1, 0, 0),
            CornerRadius = new CornerRadius(0, 0, 10, 10),
            Padding = new Thickness(VAO_ETAPA),
        };
        var pilhaBotoes = new StackPanel();
        // Five columns: three Star columns for the buttons at 0, 2 and 4, with fixed 6px gaps at 1
        // and 3, so the three buttons share the width equally.
        var linhaCriar = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        linhaCriar.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        linhaCriar.ColumnDefinitions.Add(new() { Width = new(6) });
        linhaCriar.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        linhaCriar.ColumnDefinitions.Add(new() { Width = new(6) });
        linhaCriar.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        // All creation buttons start disabled; nothing in this method enables them.
        _btnAddCorte = _MakeButtonOutline("Corte", 212, 112, 10, IconeCorte);
        _btnAddCorte.IsEnabled = false;
        _btnAddCorte.Click += _OnAddCorte;
        Grid.SetColumn(_btnAddCorte, 0);
        linhaCriar.Children.Add(_btnAddCorte);
        // Elevation uses the `_MakeButtonOutline` overload that takes a theme brush instead of RGB
        // bytes.
        _btnAddElevacao = _MakeButtonOutline("Elevação", ArtemisTheme.AcaoLinkBrush, IconeElevacao);
        _btnAddElevacao.IsEnabled = false;
        _btnAddElevacao.Click += _OnAddElevacao;
        Grid.SetColumn(_btnAddElevacao, 2);
        linhaCriar.Children.Add(_btnAddElevacao);
        _btnAdd3D = _MakeButtonOutline("Vista 3D", 123, 63, 196, IconeCubo);
        _btnAdd3D.IsEnabled = false;
        _btnAdd3D.Click += _OnAdd3D;
        Grid.SetColumn(_btnAdd3D, 4);
        linhaCriar.Children.Add(_btnAdd3D);
        // Três botões lado a lado: padding lateral reduzido para caber o texto.
        foreach (var btn in new[] { _btnAddCorte, _btnAddElevacao, _btnAdd3D })
            btn.Padding = new Thickness(6, btn.Padding.Top, 6, btn.Padding.Bottom);
        pilhaBotoes.Children.Add(linhaCriar);

        // The second row uses two Star columns with an 8px gap, so Remove and Rename each get half
        // the width.
        var linhaEditar = new Grid();
        linhaEditar.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        linhaEditar.ColumnDefinitions.Add(new() { Width = new(8) });
        linhaEditar.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        // Remove and Rename also start disabled, like the creation buttons.
        _btnDelDet = _MakeButtonOutline("Remover", 200, 60, 60, IconeLixeira);
        _btnDelDet.IsEnabled = false;
        _btnDelDet.Click += _OnDelDet;
        Grid.SetColumn(_btnDelDet, 0);
        linhaEditar.Children.Add(_btnDelDet);
        _btnRenDet = _MakeButtonOutline("Renomear", 107, 79, 160, IconeLapis);
        _btnRenDet.IsEnabled = false;
        _btnRenDet.Click += _OnRenDet;
        Grid.SetColumn(_btnRenDet, 2);
        linhaEditar.Children.Add(_btnRenDet);
        pilhaBotoes.Children.Add(linhaEditar);
        rodape.Child = pilhaBotoes;
        Grid.SetRow(rodape, 2);
        grade.Children.Add(rodape);
        // The grid becomes the card's only child, and the caller places the returned card.
        cartao.Child = grade;
        return cartao;
    }

    // Escala escolhida no combo; 1:100 quando não há seleção válida.
    private int _GetEscala(ComboBox cmb) {
        // This guards both -1 (no selection) and an index past the end of `Escalas`, for example
        // when the combo holds more items than the array.
        if (cmb.SelectedIndex < 0 || cmb.SelectedIndex >= Escalas.Length)
            return 100;
        return Escalas[cmb.SelectedIndex];
    }

    // Seleciona a escala no combo; valores fora da lista caem em 1:100.
    private void _SetEscala(ComboBox cmb, int val) {
        // Example: a value of 75 that is not in `Escalas` gives -1, so the index of 100 is used.
        // If 100 were also absent, the index would be -1 and the selection would clear, and
        // `_GetEscala` would still report 100.
        int idx = Array.IndexOf(Escalas, val);
        cmb.SelectedIndex = idx >= 0 ? idx : Array.IndexOf(Escalas, 100);
    }

    /// <summary>
    /// The implicit bounding boxes are recalculated before any list is rebuilt, and the preview is
    /// redrawn last.
    /// </summary>
    private void _RefreshTudo() {
        _AtualizarBBImplicitas();
        _RefreshAreas();
        _RefreshSubs();
        _RefreshDets();
        _RefreshPrevia();
    }

    // Recria os cartões de áreas preservando a seleção atual.
    private void _RefreshAreas() {
        // The index is read before `Clear`, because clearing the items drops the selection.
        int selecionada = _lstAreas.SelectedIndex;
        _lstAreas.Items.Clear();
        foreach (var area in _areas) {
            // `_Siglas` is called again for every area, so each card gets its own array and its
            // own checkbox set.
            var siglas = _Siglas();
            var checks = new CheckBox[siglas.Length];
            for (int k = 0; k < siglas.Length; k++) {
                string sg = siglas[k];
                // `sg`, `dicA` and `chaveA` are declared inside the loop, so each pair of handlers
                // captures the values of its own sigla rather than the last iteration's.
                var dicA = _Dic(_checksArea, sg);
                string chaveA = RegraCheckVista.ChaveArea(area);
                // The initial state comes from `_Chk` before any handler is attached, so building
                // the card does not start a cascade.
                var chk = _MakeCheckBox(_Chk(dicA, chaveA, sg));
                chk.Checked += (s, e) => {
                    dicA[chaveA] = true;
                    // `Checked` and `Unchecked` run the same three steps with opposite flags:
                    // store the value, cascade it, then apply the discipline change.
                    _CascataDisciplina("area", chaveA, sg, true);
                    _AposMudarDisciplina("area", true);
                };
                chk.Unchecked += (s, e) => {
                    dicA[chaveA] = false;
                    _CascataDisciplina("area", chaveA, sg, false);
                    _AposMudarDisciplina("area", true);
                };
                checks[k] = chk;
            }
            // The `(object)` cast makes the null test a reference check. The area counts as on the
            // active level when its `LevelId` equals the numeric id obtained from `_nivel.Id`.
            bool ehNivelAtivo = (object)_nivel != null
                && area.LevelId == Autodesk.Revit.DB.ElementIdCompat.ValorId(_nivel.Id);
            // Changing the combo writes the new scale directly into the area and then redraws the
            // areas.
            var cmbEscala = _ComboEscalaCartao(area.Escala, nova => {
                area.Escala = nova;
                _RedesenharAposEscala("area");
            });
            // The pill text is null for an area on the active level, so no pill is drawn;
            // otherwise the level name appears, or "?" when it is missing.
            var item = new ListBoxItem {
                Content = CartaoArea(_NomeTela(area), area.Escala, area.Subs.Count,
                    ehNivelAtivo ? null : (area.LevelName ?? "?"), ehNivelAtivo,
                    siglas, checks, cmbEscala, _AcoesDisciplina()),
            };
            _lstAreas.Items.Add(item);
        }
        // The selection is restored only if the old index still fits; if the list shrank below it,
        // the list stays unselected.
        if (selecionada >= 0 && selecionada < _areas.Count)
            _lstAreas.SelectedIndex = selecionada;
    }

    internal static UIElement CartaoArea(string nome, int escala, int qtdSubs,
                                          string? nivelNome, bool ehNivelAtivo,
                                          string[] siglas, CheckBox[] checks,
                                          FrameworkElement? editorEscala = null,
                                          DisciplinaAcoes? acoes = null) {
        // With an editor, the scale lives in the combo, so the info shows only the count, e.g. "3
        // ambiente(s)"; without one it reads "[1:50 | 3 ambiente(s)]" for scale 50.
        var info = editorEscala != null ? qtdSubs + " ambiente(s)"
            : "[1:" + escala + " | " + qtdSubs + " ambiente(s)]";
        return CartaoItem(nome, info, siglas, checks,
            nivelNome, ehNivelAtivo, editorEscala, acoes);
    }

    // Cartão do mesmo tipo do Anexos/Quadrantes: nome à esquerda, disciplinas
    // + pastilha de nível à direita, rodapé com metadados. O nome do ambiente
    // nunca quebra a linha; o cartão trunca para não empurrar os controles.
    internal static UIElement CartaoItem(string nome, string info, string[] disciplinas, CheckBox[] checks,
                                          string? pastilha, bool pastilhaAtiva,
                                          FrameworkElement? editorEscala = null,
                                          DisciplinaAcoes? acoes = null,
                                          AjusteNomeCV? alerta = null) {
        // An alert replaces the info text entirely, so the scale and count text is not shown.
        if (alerta != null)
            info = NomeAjustadoCV.Resumo(alerta);
        // The left column is Star and the right is Auto, so the right-hand controls keep their
        // natural size and the name absorbs any shortage by truncating.
        var grid = new Grid {
            ColumnDefinitions = {
                new(){ Width = new(1, GridUnitType.Star) },
                new(){ Width = GridLength.Auto },
            },
        };
        var lhs = new StackPanel();
        var titulo = new TextBlock {
            Text = nome, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
            Foreground = ArtemisTheme.TextoTituloBrush, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        if (alerta != null) {
            // Nome fora do padrão: selo antes do título; o rodapé mostra o
            // resumo do ajuste.
            var filaTitulo = new Grid();
            // The badge sits in an Auto column and the title in a Star column, so the title still
            // truncates after the badge.
            filaTitulo.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            filaTitulo.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            var selo = NomeAjustadoCV.Selo(alerta);
            Grid.SetColumn(selo, 0);
            filaTitulo.Children.Add(selo);
            Grid.SetColumn(titulo, 1);
            filaTitulo.Children.Add(titulo);
            lhs.Children.Add(filaTitulo);
        } else {
            lhs.Children.Add(titulo);
        }
        // With an editor, the footer puts the combo first and then the info text, trimmed with an
        // ellipsis and vertically centred against the combo.
        if (editorEscala != null) {
            var rodape = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            rodape.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            rodape.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            Grid.SetColumn(editorEscala, 0);
            rodape.Children.Add(editorEscala);
            if (!string.IsNullOrEmpty(info)) {
                var tb = new TextBlock {
                    Text = info, FontSize = 10.5, Foreground = ArtemisTheme.TextoDicaBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                Grid.SetColumn(tb, 1);
                rodape.Children.Add(tb);
            }
            lhs.Children.Add(rodape);
        } else if (!string.IsNullOrEmpty(info)) {
            // Without an editor, the info is a plain line under the title, with no trimming
            // applied.
            lhs.Children.Add(new TextBlock {
                Text = info, FontSize = 10.5,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(0, 2, 0, 0),
            });
        }
        Grid.SetColumn(lhs, 0);
        grid.Children.Add(lhs);
        var rhs = new StackPanel {
            Margin = new Thickness(12, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // The discipline button is added only for a non-empty array, and `checks` is passed
        // through unchanged.
        if (disciplinas != null && disciplinas.Length > 0)
            rhs.Children.Add(BotaoDisciplinas(disciplinas, checks, acoes));
        // The pill is blue when active and grey otherwise. Its text is capped at 140px with an
        // ellipsis, and the tooltip carries the full name.
        if (!string.IsNullOrEmpty(pastilha)) {
            var pastilhaBorda = new Border {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(7, 2, 7, 3),
                Margin = new Thickness(0, 6, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                ToolTip = pastilha,
                Background = pastilhaAtiva
                    ? new SolidColorBrush(Color.FromRgb(30, 80, 160))
                    : new SolidColorBrush(Color.FromRgb(154, 163, 178)),
            };
            pastilhaBorda.Child = new TextBlock {
                Text = pastilha, FontSize = 8.5, FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                MaxWidth = 140,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            rhs.Children.Add(pastilhaBorda);
        }
        Grid.SetColumn(rhs, 1);
        grid.Children.Add(rhs);
        return grid;
    }

    // Selo de cor das siglas no texto puro (rodapés dos cartões).
    private static Border _SeloDisciplina(string sigla) {
        // The colour comes from the raw sigla, while the displayed text is the normalized form; no
        // margin is applied.
        var c = DisciplinasVista.CorDe(sigla);
        return _SeloTexto(DisciplinasVista.Normalizar(sigla), c.R, c.G, c.B,
            new Thickness(0));
    }

    // Selo genérico de cor + texto (siglas de disciplina, abreviatura 3D).
    private static Border _SeloTexto(string texto, byte r, byte gg, byte b,
                                      Thickness margem) {
        // The rounded coloured background is vertically centred so the badge lines up with
        // adjacent text.
        var borda = new Border {
            Background = new SolidColorBrush(Color.FromRgb(r, gg, b)),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(4, 1, 4, 2),
            Margin = margem,
            VerticalAlignment = VerticalAlignment.Center,
        };
        borda.Child = new TextBlock {
            Text = texto, FontSize = 8, FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
        };
        return borda;
    }

    // Scroll fino (9px): thumb arredondado claro que realça no hover; faixa
    // invisível. Aplique em ListBox.Resources com chave typeof(ScrollBar).
    internal static Style EstiloBarraRolagem() {
        // The thumb is grey-blue and turns lighter blue on hover. The `Track` defines no repeat
        // buttons, so only the thumb takes input, and `IsDirectionReversed` puts the minimum at
        // the top for a vertical bar.
        var xaml =
            "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'" +
            "        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'" +
            "        TargetType='ScrollBar'>" +
            "  <Setter Property='Width' Value='9'/>" +
            "  <Setter Property='Background' Value='Transparent'/>" +
            "  <Setter Property='BorderThickness' Value='0'/>" +
            "  <Setter Property='Template'>" +
            "    <Setter.Value>" +
            "      <ControlTemplate TargetType='ScrollBar'>" +
            "        <Track Name='PART_Track' IsDirectionReversed='True'>" +
            "          <Track.Thumb>" +
            "            <Thumb>" +
            "              <Thumb.Template>" +
            "                <ControlTemplate TargetType='Thumb'>" +
            "                  <Border Name='pol' CornerRadius='4' Margin='2,0,2,0' Background='#C7D2E4'/>" +
            "                  <ControlTemplate.Triggers>" +
            "                    <Trigger Property='IsMouseOver' Value='True'>" +
            "                      <Setter TargetName='pol' Property='Background' Value='#9CC2E8'/>" +
            "                    </Trigger>" +
            "                  </ControlTemplate.Triggers>" +
            "                </ControlTemplate>" +
            "              </Thumb.Template>" +
            "            </Thumb>" +
            "          </Track.Thumb>" +
            "        </Track>" +
            "      </ControlTemplate>" +
            "    </Setter.Value>" +
            "  </Setter>" +
            "</Style>";
        // The XAML is parsed on every call, so each list gets a new `Style` instance.
        return (Style)System.Windows.Markup.XamlReader.Parse(xaml);
    }

    // Cartões em template com VisualTree explícita; Background fica exposto
    // como TemplateBinding — os triggers setam só a propriedade na borda e o
    // valor original volta sozinho ao sair do hover.
    internal static Style EstiloCartaoLista() {
        // The border factory is named "bg" so the trigger setters can target it by name.
        var tpl = new ControlTemplate(typeof(ListBoxItem));
        var borda = new FrameworkElementFactory(typeof(Border), "bg");
        borda.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
        borda.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        borda.SetValue(Border.PaddingProperty, new Thickness(11, 10, 11, 11));
        borda.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 8));
        // A `TemplateBinding` to `Background` lets the style's White default reach the border,
        // while the selection trigger can still override it locally.
        borda.SetValue(Border.BackgroundProperty,
            new System.Windows.TemplateBindingExtension(Control.BackgroundProperty));
        // Borda neutra cinza.
        var borderBrushNeutro = new SolidColorBrush(Color.FromRgb(228, 233, 242));
        borda.SetValue(Border.BorderBrushProperty, borderBrushNeutro);
        borda.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        tpl.VisualTree = borda;
        // Hover changes only the border brush. Because the selection trigger is added later, it
        // wins over hover for the border brush when an item is both hovered and selected.
        var trgHover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        trgHover.Setters.Add(new Setter(Border.BorderBrushProperty,
            new SolidColorBrush(Color.FromRgb(156, 194, 232)), "bg"));
        tpl.Triggers.Add(trgHover);
        var trgSel = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
        trgSel.Setters.Add(new Setter(Border.BackgroundProperty,
            new SolidColorBrush(Color.FromRgb(244, 248, 255)), "bg"));
        trgSel.Setters.Add(new Setter(Border.BorderBrushProperty,
            new SolidColorBrush(Color.FromRgb(20, 100, 190)), "bg"));
        // A selected card gets a 1.6px border against the normal 1px.
        trgSel.Setters.Add(new Setter(Border.BorderThicknessProperty,
            new Thickness(1.6), "bg"));
        tpl.Triggers.Add(trgSel);
        var s = new Style(typeof(ListBoxItem));
        s.Setters.Add(new Setter(Control.TemplateProperty, tpl));
        // The control padding is zero because the template's border already supplies the inner
        // padding.
        s.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        s.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.White));
        s.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
        // Stretch makes the content fill the card's width, which the Star column and the name
        // truncation in `CartaoItem` rely on.
        s.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        return s;
    }
}
