/*
 * Builds the layout strip of the sheet-assembly window. The strip has a header summary with
 * actions for the current group's template, a horizontal gallery of template cards ending in a
 * "Novo layout" card, and a creation panel that takes the gallery's place while _novoLayoutAberto
 * is true. Most clicks only change a state field (_galeriaAberta, _novoLayoutAberto, _novoFormato,
 * _novaOrientacao, _novoEsqueleto, _novoNome) and then call _RefreshGaleriaLayouts, which rebuilds
 * the controls from those fields. Creating, duplicating and deleting go through _layoutManager.
 * The group's LayoutTemplateId is then updated, its view assignments are reconciled and the other
 * panels are refreshed. Save and delete failures are reported from _layoutManager.UltimoErro.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;
using CriarPranchasEngine;

namespace Artemis.FrontEnd.CriarPranchasFE;

/// <summary>
/// Galeria de layouts/templates (miniaturas + SelecionarLayout), painel “Novo layout”, RefreshGaleriaLayouts.
/// Segmento de <c>MainWindowCP</c>.
/// </summary>
public partial class MainWindowCP
{
    /// <summary>
    /// Rebuilds the header summary, the action buttons and the gallery body from current state.
    /// Each container is cleared before it is refilled, so repeated calls never duplicate controls.
    /// Nothing happens until _faixaLayoutsHost exists.
    /// </summary>
    private void _RefreshGaleriaLayouts()
    {
        if (_faixaLayoutsHost == null) return;
        var g = _GrupoMontarAtual();
        var tpl = _TemplateDoGrupo(g);

        // Resumo do layout atual: visível quando a galeria está recolhida.
        if (tpl != null)
        {
            // Divider regions are not counted as zones. A template with three regions, one of them
            // "divisor", shows "2 zonas"; exactly one zone uses the singular "zona".
            int nZonas = tpl.Regions.Count(r => r.RegionType != "divisor");
            // A missing sheet size is shown as A1, and any orientation value other than "Retrato"
            // is labelled "paisagem".
            string formato = (tpl.SheetSizeName ?? "A1") + " " + (tpl.Orientacao == "Retrato" ? "retrato" : "paisagem");
            _lblLayoutResumo.Text = tpl.Name + "  ·  " + formato + "  ·  " + nZonas + (nZonas == 1 ? " zona" : " zonas");
        }
        else
        {
            _lblLayoutResumo.Text = "";
        }
        // The summary and the gallery are shown one at a time: the summary appears only while the
        // gallery is collapsed.
        _lblLayoutResumo.Visibility = _galeriaAberta ? Visibility.Collapsed : Visibility.Visible;

        // Ações do layout atual ficam no próprio cabeçalho (à direita, sempre visíveis).
        _acoesLayout.Children.Clear();
        // The actions are hidden while the creation panel is open. Excluir is offered only for
        // templates that are not built-in, which matches the guard in _ExcluirLayoutMontar.
        if (tpl != null && !_novoLayoutAberto)
        {
            _acoesLayout.Children.Add(_BotaoGhost("Editar zonas", ICONE_LAPIS, () => _EditarZonasDoLayout(), false));
            _acoesLayout.Children.Add(_BotaoGhost("Duplicar", ICONE_COPIAR, () => _DuplicarLayoutMontar(tpl.Id), false));
            if (!tpl.IsBuiltIn)
                _acoesLayout.Children.Add(_BotaoGhost("Excluir", ICONE_LIXEIRA, () => _ExcluirLayoutMontar(tpl.Id), true));
        }
        // The chevron turns 180 degrees when the gallery is open and returns to 0 when it is
        // closed.
        _chevronGaleria.RenderTransform = new System.Windows.Media.RotateTransform(_galeriaAberta ? 180 : 0);

        _faixaLayoutsHost.Children.Clear();
        _faixaLayoutsHost.Visibility = _galeriaAberta ? Visibility.Visible : Visibility.Collapsed;
        // A collapsed gallery leaves the host empty and hidden. An open creation panel replaces
        // the cards entirely.
        if (!_galeriaAberta) return;
        if (_novoLayoutAberto) { _faixaLayoutsHost.Children.Add(_PainelNovoLayout()); return; }

        var scroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Padding = new Thickness(0, 0, 0, 4) };
        _galeriaLayouts = new StackPanel { Orientation = Orientation.Horizontal };
        // The highlight is chosen by comparing ids, so no card is highlighted when the group has
        // no template.
        foreach (var tpl2 in _layoutManager.Templates)
            _galeriaLayouts.Children.Add(_CartaoLayout(tpl2, tpl != null && tpl2.Id == tpl.Id));
        // The "Novo layout" card always comes after every template card.
        _galeriaLayouts.Children.Add(_CartaoNovoLayout());
        scroll.Content = _galeriaLayouts;
        _faixaLayoutsHost.Children.Add(scroll);
    }

    /// <summary>
    /// Builds one 128-wide card: a 112x64 thumbnail with a round badge in the corner, the name, and
    /// a line with the sheet size and the non-divider zone count. A selected card gets the active
    /// background, a 2-pixel accent border and a filled badge.
    /// </summary>
    private Border _CartaoLayout(LayoutTemplate tpl, bool selecionado)
    {
        var cWrap = new Border { Width = 128, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(8, 6, 8, 5), Background = selecionado ? ArtemisTheme.NavAtivoFundoBrush : ArtemisTheme.FundoCardBrush, BorderBrush = selecionado ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.BordaBrush, BorderThickness = new Thickness(selecionado ? 2 : 1), CornerRadius = new CornerRadius(8), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = tpl.Name + (tpl.IsBuiltIn ? "  (padrao)" : "") };
        var p = new StackPanel();
        var mini = new Grid { Width = 112, Height = 64 };
        mini.Children.Add(MiniaturaDeLayout.Desenhar(tpl, 112, 64));
        // Seleção: check no canto.
        var badge = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(8), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 2, 0) };
        badge.Background = selecionado ? ArtemisTheme.BotaoPrimarioBrush : Brushes.White;
        badge.BorderBrush = selecionado ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.TextoDicaBrush;
        badge.BorderThickness = new Thickness(1.2);
        // The badge lets clicks pass through, so clicking it still reaches the card's handler.
        badge.IsHitTestVisible = false;
        if (selecionado)
        {
            // Visto um pouco maior pra preencher o badge; o Stretch=None do Path manteria fino.
            var az = _IconePath(ICONE_CHECK, ArtemisTheme.TextoSobreAcentoBrush, 16, 1.8);
            // The negative margin lets the check path overflow its 16-pixel box slightly, which
            // makes the mark larger inside the badge.
            az.Margin = new Thickness(-1.2);
            badge.Child = az;
        }
        mini.Children.Add(badge);
        p.Children.Add(mini);
        p.Children.Add(new TextBlock { Text = tpl.Name, FontSize = 11, FontWeight = FontWeights.SemiBold, FontFamily = M_FONTE, Foreground = ArtemisTheme.TextoTituloBrush, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 5, 0, 0) });
        int nZonas = tpl.Regions.Count(r => r.RegionType != "divisor");
        p.Children.Add(new TextBlock { Text = (tpl.SheetSizeName ?? "A1") + " · " + nZonas + (nZonas == 1 ? " zona" : " zonas"), FontSize = ESCALA_MAX, FontFamily = M_FONTE, Foreground = ArtemisTheme.TextoDicaBrush });
        cWrap.Child = p;
        // Hover handlers go only on unselected cards. On the selected card, MouseLeave would
        // otherwise reset the accent border to the plain one.
        if (!selecionado)
        {
            cWrap.MouseEnter += new System.Windows.Input.MouseEventHandler((s, e2) => cWrap.BorderBrush = ArtemisTheme.BotaoPrimarioBrush);
            cWrap.MouseLeave += new System.Windows.Input.MouseEventHandler((s, e2) => cWrap.BorderBrush = ArtemisTheme.BordaBrush);
        }
        // The id is copied into a local, so the handler captures the string rather than the
        // template object.
        string id = tpl.Id;
        // Marking the event handled stops the click from bubbling further up the visual tree.
        cWrap.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler((s, e2) => { e2.Handled = true; _SelecionarLayout(id); });
        return cWrap;
    }
    /// <summary>
    /// Builds the dashed-style "Novo layout" card. A click opens the creation panel with an empty
    /// name but keeps the format, orientation and skeleton chosen earlier.
    /// </summary>
    private Border _CartaoNovoLayout()
    {
        var cWrap = new Border { Width = 128, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(8), Background = Brushes.Transparent, BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new Thickness(1.2), CornerRadius = new CornerRadius(8), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Criar um layout novo a partir de um esqueleto" };
        var p = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var holder = new Border { Width = 112, Height = 64, CornerRadius = new CornerRadius(4), Background = ArtemisTheme.FundoSecaoSutilBrush };
        var iconeNova = _IconePath(ICONE_MAIS, ArtemisTheme.BotaoPrimarioBrush, 22, 2);
        iconeNova.Stretch = System.Windows.Media.Stretch.Uniform; iconeNova.HorizontalAlignment = HorizontalAlignment.Center; iconeNova.VerticalAlignment = VerticalAlignment.Center;
        holder.Child = iconeNova;
        p.Children.Add(holder);
        p.Children.Add(new TextBlock { Text = "Novo layout", FontSize = 11, FontWeight = FontWeights.SemiBold, FontFamily = M_FONTE, Foreground = ArtemisTheme.BotaoPrimarioBrush, Margin = new Thickness(0, 5, 0, 0), HorizontalAlignment = HorizontalAlignment.Center });
        cWrap.Child = p;
        cWrap.MouseEnter += new System.Windows.Input.MouseEventHandler((s, e2) => cWrap.BorderBrush = ArtemisTheme.BotaoPrimarioBrush);
        cWrap.MouseLeave += new System.Windows.Input.MouseEventHandler((s, e2) => cWrap.BorderBrush = ArtemisTheme.BordaBrush);
        cWrap.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler((s, e2) => { e2.Handled = true; _novoLayoutAberto = true; _novoNome = ""; _RefreshGaleriaLayouts(); });
        return cWrap;
    }

    /// <summary>
    /// Aplica um layout (ou template) ao grupo atual: troca o `LayoutTemplateId` e reconcilia as
    /// atribuições das vistas com as zonas do novo layout.
    /// </summary>
    private void _SelecionarLayout(string templateId, bool manterPosicoes = false)
    {
        var g = _GrupoMontarAtual();
        // Positions are cleared only when the template really changes and the caller did not ask
        // to keep them. Re-selecting the current layout keeps them, and duplication passes
        // manterPosicoes true so positions survive the switch to the copy.
        if (!manterPosicoes && g.LayoutTemplateId != templateId)
            g.Posicoes?.Clear();
        g.LayoutTemplateId = templateId;
        // The id is assigned before reconciling so that _TemplateDoGrupo resolves the new
        // template, not the old one.
        _ReconciliarAtribuicoes(g, _TemplateDoGrupo(g));
        // The selected zone belonged to the previous layout, so it is dropped. The gallery is
        // collapsed so the refresh below shows the summary.
        _zonaSelecionada = null;
        _galeriaAberta = false;
        _RefreshGaleriaLayouts();
        _RefreshListaVistasMontar();
        _RenderPranchaMontar();
        _RefreshInspetor();
        _AtualizarCTA();
    }

    /// <summary>
    /// Abre o editor genérico de layout focado no grupo atual.
    /// </summary>
    private void _EditarZonasDoLayout()
    {
        // The current group is set as the editor's preview group before the editor opens, so the
        // editor works on this group.
        _selectedGroupForPreview = _grupoMontar;
        _AbrirEditorLayout(false);
    }

    /// <summary>
    /// A null result from Duplicar means nothing was created, and nothing changes. Otherwise the
    /// copy is selected, which collapses the gallery, and the gallery is then reopened and
    /// refreshed again so the new card is visible.
    /// </summary>
    private void _DuplicarLayoutMontar(string templateId)
    {
        var novo = _layoutManager.Duplicar(templateId);
        if (novo == null) return;
        _AvisarSeNaoGravou();
        _SelecionarLayout(novo.Id, manterPosicoes: true);
        _galeriaAberta = true;
        _RefreshGaleriaLayouts();
    }

    /// <summary>
    /// Se a gravação do layout falhou (pasta sem acesso de escrita, disco cheio...) o novo layout
    /// só existe em memória: vale pra esta sessão e some ao fechar. Avisa com a pasta e o erro
    /// real, e registra o mesmo texto no log.
    /// </summary>
    private void _AvisarSeNaoGravou()
    {
        // A null or empty UltimoErro means the last write succeeded. The log call is wrapped so a
        // logging failure cannot prevent the alert.
        if (string.IsNullOrEmpty(_layoutManager.UltimoErro)) return;
        try { global::CriarVistas.DiagVistas.Log("Criar Pranchas: layout NAO gravado em " + ArmazemDeLayouts.Pasta + " - " + _layoutManager.UltimoErro); } catch { }
        DialogoAviso.Alerta(_DonoAviso(),
            "Você pode usá-lo agora, mas ele será perdido ao fechar a janela. Confira se é possível gravar na pasta abaixo e tente de novo.",
            "O layout não foi salvo",
            new OpcoesAviso { Nota = "Pasta: " + ArmazemDeLayouts.Pasta, Detalhes = _layoutManager.UltimoErro });
    }

    /// <summary>
    /// Exclui um layout da galeria. Os grupos que o usavam caem pro primeiro da lista e têm as
    /// atribuições reconciliadas.
    /// </summary>
    private void _ExcluirLayoutMontar(string templateId)
    {
        var tpl = _layoutManager.GetTemplate(templateId);
        // Unknown ids and built-in templates are ignored even when this is called directly, not
        // only through the hidden button.
        if (tpl == null || tpl.IsBuiltIn) return;

        // Deletion stops here unless the user confirms. The dialog is flagged as dangerous, and
        // its buttons are labelled "Excluir" and "Manter".
        if (!DialogoAviso.SimNao(_DonoAviso(),
            "As pranchas que usam este layout voltam para o layout padrão.",
            "Excluir o layout \"" + tpl.Name + "\"?",
            TipoAviso.Pergunta,
            new OpcoesAviso { RotuloSim = "Excluir", RotuloNao = "Manter", Perigo = true })) return;

        // When deletion fails, no group has been touched yet, so every group still refers to the
        // template that remains in the gallery.
        if (!_layoutManager.Excluir(templateId))
        {
            // Falha de I/O (arquivo em uso, sem permissão...): o layout continua e o usuário
            // precisa saber disso.
            try { global::CriarVistas.DiagVistas.Log("Criar Pranchas: layout NAO apagado " + ArmazemDeLayouts.CaminhoDe(templateId) + " - " + _layoutManager.UltimoErro); } catch { }
            DialogoAviso.Alerta(_DonoAviso(),
                "Ele continua na galeria. Confira se é possível alterar o arquivo abaixo e tente de novo.",
                "O layout não foi excluído",
                new OpcoesAviso { Nota = "Arquivo: " + ArmazemDeLayouts.CaminhoDe(templateId), Detalhes = _layoutManager.UltimoErro });
            return;
        }
        // The fallback is whatever template is now first in the list, or null if the list is
        // empty.
        string fallback = _layoutManager.Templates.Count > 0 ? _layoutManager.Templates[0].Id : null;

        // Only groups that used the deleted id are changed. Their positions are always cleared
        // because they are switching template.
        foreach (var grupo in _groups)
        {
            if (grupo.LayoutTemplateId != templateId) continue;
            grupo.LayoutTemplateId = fallback;
            grupo.Posicoes?.Clear();
            _ReconciliarAtribuicoes(grupo, _TemplateDoGrupo(grupo));
        }
        // The gallery stays open after a deletion, so the user sees the updated list.
        _galeriaAberta = true;
        _RefreshGaleriaLayouts();
        _RefreshListaVistasMontar();
        _RenderPranchaMontar();
        _RefreshInspetor();
        _AtualizarCTA();
    }

    /// <summary>
    /// Builds the creation panel: a fixed 260-wide left column with the name box, format chips,
    /// orientation chips and create/cancel buttons, and a star-sized right column with the skeleton
    /// cards. Chip and card clicks store the choice and rebuild the whole panel, so the skeleton
    /// previews are redrawn with the current format and orientation.
    /// </summary>
    private UIElement _PainelNovoLayout()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Esquerda: nome + formato + orientação + criar/cancelar.
        var left = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        left.Children.Add(_RotuloCampo("Nome"));
        _txtNovoNome = new TextBox { Text = _novoNome ?? "", FontSize = 12, FontFamily = M_FONTE, Height = 28, Padding = new Thickness(8, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center, Background = ArtemisTheme.InputFundoBrush, Foreground = ArtemisTheme.InputTextoBrush, BorderBrush = ArtemisTheme.InputBordaBrush, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 12) };
        // Every keystroke is copied to _novoNome. The panel recreates _txtNovoNome on each rebuild
        // from that field, so the typed name survives chip clicks.
        _txtNovoNome.TextChanged += new TextChangedEventHandler((s, e2) => _novoNome = _txtNovoNome.Text);
        left.Children.Add(_txtNovoNome);

        left.Children.Add(_RotuloCampo("Formato"));
        var fmts = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        // The format list is fixed to A0 through A4, and the chip whose value equals _novoFormato
        // is drawn as selected.
        foreach (string f in new[] { "A0", "A1", "A2", "A3", "A4" })
        {
            string cap = f;
            fmts.Children.Add(_Chip(f, _novoFormato == f, () => { _novoFormato = cap; _RefreshGaleriaLayouts(); }));
        }
        left.Children.Add(fmts);

        left.Children.Add(_RotuloCampo("Orientacao"));
        var ors = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        ors.Children.Add(_Chip("Paisagem", _novaOrientacao == "Paisagem", () => { _novaOrientacao = "Paisagem"; _RefreshGaleriaLayouts(); }));
        ors.Children.Add(_Chip("Retrato", _novaOrientacao == "Retrato", () => { _novaOrientacao = "Retrato"; _RefreshGaleriaLayouts(); }));
        left.Children.Add(ors);

        var barCriar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        var cCriarLay = _BotaoPill("Criar layout", true, ICONE_CHECK, 12); cCriarLay.Click += new RoutedEventHandler((s, e2) => _CriarLayoutDoPainel());
        barCriar.Children.Add(cCriarLay);
        // Cancel closes the panel and clears the name. Format, orientation and skeleton are kept
        // for the next time the panel opens.
        var cCancLay = _BotaoPill("Cancelar", false, null, 12); cCancLay.Margin = new Thickness(8, 0, 0, 0); cCancLay.Click += new RoutedEventHandler((s, e2) => { _novoLayoutAberto = false; _novoNome = ""; _RefreshGaleriaLayouts(); });
        barCriar.Children.Add(cCancLay);
        left.Children.Add(barCriar);

        Grid.SetColumn(left, 0);
        grid.Children.Add(left);

        // Direita: esqueletos prontos.
        var right = new StackPanel();
        right.Children.Add(_RotuloCampo("Esqueleto das zonas  (depois voce edita as zonas como quiser)"));
        var esq = new StackPanel { Orientation = Orientation.Horizontal };
        // The loop index i is both the skeleton argument given to NovoTemplate for the preview and
        // the value stored in _novoEsqueleto on click, so the preview matches what will be
        // created.
        for (int i = 0; i < MiniaturaDeLayout.NomesEsqueletos.Length; i++)
        {
            int idx = i;
            var tplEsq = MiniaturaDeLayout.NovoTemplate(MiniaturaDeLayout.NomesEsqueletos[i], _novoFormato, _novaOrientacao, i);
            bool escSel = _novoEsqueleto == i;
            var card = new Border { Width = 128, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(8), Background = escSel ? ArtemisTheme.NavAtivoFundoBrush : ArtemisTheme.FundoCardBrush, BorderBrush = escSel ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.BordaBrush, BorderThickness = new Thickness(escSel ? 2 : 1), CornerRadius = new CornerRadius(8), Cursor = System.Windows.Input.Cursors.Hand };
            var p = new StackPanel();
            p.Children.Add(MiniaturaDeLayout.Desenhar(tplEsq, 112, 64));
            p.Children.Add(new TextBlock { Text = MiniaturaDeLayout.NomesEsqueletos[i], FontSize = 10.5, FontFamily = M_FONTE, Foreground = ArtemisTheme.TextoCorpoBrush, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 4, 0, 0) });
            card.Child = p;
            card.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler((s, e2) => { e2.Handled = true; _novoEsqueleto = idx; _RefreshGaleriaLayouts(); });
            esq.Children.Add(card);
        }
        right.Children.Add(esq);
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        return grid;
    }

    private TextBlock _RotuloCampo(string texto)
    {
        return new TextBlock { Text = texto, FontSize = 10.5, FontWeight = FontWeights.SemiBold, FontFamily = M_FONTE, Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(0, 0, 0, 4) };
    }

    /// <summary>
    /// Cria um layout novo a partir do painel "Novo layout". Gera um nome automático
    /// (formato + esqueleto) quando o usuário não escreveu nada, e fecha o painel ao terminar.
    /// </summary>
    private void _CriarLayoutDoPainel()
    {
        string nomeNovo = _novoNome;
        // With a blank name, format A3 and skeleton 1, the name becomes "A3 " followed by
        // NomesEsqueletos[1]. The index is clamped to 0..3 only for building the name;
        // NovoTemplate receives the unclamped _novoEsqueleto.
        if (string.IsNullOrWhiteSpace(nomeNovo))
            nomeNovo = _novoFormato + " " + MiniaturaDeLayout.NomesEsqueletos[Math.Max(0, Math.Min(3, _novoEsqueleto))];
        var novo = MiniaturaDeLayout.NovoTemplate(nomeNovo, _novoFormato, _novaOrientacao, _novoEsqueleto);
        // The warning is checked right after saving, so UltimoErro reflects this save.
        _layoutManager.Salvar(novo);
        _AvisarSeNaoGravou();
        // The panel is closed before _SelecionarLayout runs, so its refresh shows the summary
        // instead of the panel.
        _novoLayoutAberto = false; _novoNome = "";
        _SelecionarLayout(novo.Id);
    }
}
