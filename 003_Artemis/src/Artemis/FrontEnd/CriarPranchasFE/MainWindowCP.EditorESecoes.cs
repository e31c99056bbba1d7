/*
 * Draws a scaled preview of a sheet layout template on a canvas and switches which section fills
 * the main content panel. _AbrirEditorLayout picks or copies a template into _editingTemplate and
 * opens the "Editor" section. _AddEditorRegion and _RefreshEditorCanvas then change and redraw
 * that template. _SaveEditedLayout copies the edits into the layout manager, links the template to
 * the edited group, persists it, clears the editing state and returns to "Agrupar". _TrocarSecao
 * swaps pages and restyles the sidebar tabs through _ResetNavItem, _SetNavItemAtivo and the
 * recursive _FindTextBlocks, while _ExpandToFull grows a compact window before showing "Vistas".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using CriarPranchasEngine;
using Artemis.FrontEnd.CriarPranchas.Splash;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.CriarPranchasFE
{
  public partial class MainWindowCP
  {
    #region EDITOR LAYOUT

    /// <summary>
    /// Rebuilds the whole preview from scratch on every call by clearing the canvas first. It does
    /// nothing when either the canvas or the template being edited is null.
    /// </summary>
    private void _RefreshEditorCanvas()
    {
      if (_editorCanvas == null || _editingTemplate == null) return;
      _editorCanvas.Children.Clear();

      // sheetMm holds the template width and titleBlockMm its height, both in millimetres.
      double sheetMm = _editingTemplate.LarguraMm;
      double titleBlockMm = _editingTemplate.AlturaMm;

      // When either dimension is not positive, the size is resolved from the standard size list:
      // first by the template's size name, then "A1", then the first entry. "Retrato" puts the
      // shorter side horizontal, so sides of 841 and 594 give a width of 594 and a height of 841.
      // The result is written back into the template, so later redraws and saves use it.
      if (sheetMm <= 0 || titleBlockMm <= 0)
      {
        var sizes = SheetSize.GetStandardSizes();
        var found = sizes.FirstOrDefault(s => s.Name == _editingTemplate.SheetSizeName)
                 ?? sizes.FirstOrDefault(s => s.Name == "A1") ?? sizes[0];
        if (_editingTemplate.Orientacao == "Retrato") { sheetMm = Math.Min(found.WidthMm, found.HeightMm); titleBlockMm = Math.Max(found.WidthMm, found.HeightMm); }
        else { sheetMm = Math.Max(found.WidthMm, found.HeightMm); titleBlockMm = Math.Min(found.WidthMm, found.HeightMm); }
        _editingTemplate.LarguraMm = sheetMm; _editingTemplate.AlturaMm = titleBlockMm;
      }

      // Negative margins are treated as zero.
      double mLeft = Math.Max(0, _editingTemplate.MargemEsq);
      double mRight = Math.Max(0, _editingTemplate.MargemDir);
      double mTop = Math.Max(0, _editingTemplate.MargemSup);
      double mBottom = Math.Max(0, _editingTemplate.MargemInf);

      // The usable area is kept at least 1 mm per side, so very large margins cannot make region
      // sizes zero or negative. For example, 841 - 25 - 7 gives 809 mm.
      double usableWidthMm = Math.Max(1, sheetMm - mLeft - mRight);
      double usableHeightMm = Math.Max(1, titleBlockMm - mTop - mBottom);

      double canvasW = _editorCanvas.Width;
      double canvasH = _editorCanvas.Height;
      double padPx = 15.0;

      // Uses the smaller of the two pixels-per-mm ratios so the whole sheet fits, with 15 px of
      // padding on each side. On a 600×400 canvas with an 841×594 sheet, scaleW ≈ 0.678 and scaleH
      // ≈ 0.623, so scale = 0.623.
      double scaleW = (canvasW - padPx * 2) / sheetMm;
      double scaleH = (canvasH - padPx * 2) / titleBlockMm;
      double scale = Math.Min(scaleW, scaleH);

      double titleBlockW = sheetMm * scale;
      double titleBlockH = titleBlockMm * scale;
      // Centres the sheet on the canvas. With the example above, the sheet is about 524 px wide,
      // which gives offX ≈ 38 and offY = 15.
      double offX = (canvasW - titleBlockW) / 2;
      double offY = (canvasH - titleBlockH) / 2;

      var titleBlock = new Rectangle { Width = titleBlockW, Height = titleBlockH, Fill = Brushes.White, Stroke = _Brush("#333333"), StrokeThickness = 1.5 };
      Canvas.SetLeft(titleBlock, offX); Canvas.SetTop(titleBlock, offY);
      _editorCanvas.Children.Add(titleBlock);

      double mLeftPx = mLeft * scale;
      double mTopPx = mTop * scale;
      double usableWidthPx = usableWidthMm * scale;
      double usableHeightPx = usableHeightMm * scale;
      // A dashed, unfilled rectangle marks the usable area inside the margins.
      var marginRect = new Rectangle { Width = usableWidthPx, Height = usableHeightPx, Fill = Brushes.Transparent, Stroke = _Brush("#9CA3AF"), StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 2 } };
      Canvas.SetLeft(marginRect, offX + mLeftPx); Canvas.SetTop(marginRect, offY + mTopPx);
      _editorCanvas.Children.Add(marginRect);

      // Keeps the geometry just drawn in fields. Nothing in this method reads them back.
      _sheetOffsetX = offX; _sheetOffsetY = offY;
      _sheetMarginLeftPx = mLeftPx; _sheetMarginTopPx = mTopPx;
      _usableWidthPx = usableWidthPx; _usableHeightPx = usableHeightPx;

      foreach (var reg in _editingTemplate.Regions)
      {
        // Zonas em percentuais sobre a area util; Y do template cresce para cima
        // (vitrine clássica), daí a inversão vertical do retângulo no canvas.
        double regX = offX + mLeftPx + usableWidthMm * reg.XPercent / 100 * scale;
        // YPercent counts from the bottom of the usable area, so the top edge on the canvas is
        // (100 - Y - H)%. A region with Y = 0 and H = 25 therefore starts 75% of the way down and
        // sits at the bottom.
        double regY = offY + mTopPx + usableHeightMm * (100 - reg.YPercent - reg.HeightPercent) / 100 * scale;
        double regW = usableWidthMm * reg.WidthPercent / 100 * scale;
        double regH = usableHeightMm * reg.HeightPercent / 100 * scale;
        var colorStr = LayoutManager.GetRegionTypeColor(reg.RegionType);
        // ConvertFromString throws on a string it cannot parse. The fill reuses the same colour at
        // alpha 50 of 255, so overlapping zones stay visible.
        var c = (Color)ColorConverter.ConvertFromString(colorStr);

        var rect = new Rectangle { Width = Math.Max(regW, 1), Height = Math.Max(regH, 1),
          Fill = new SolidColorBrush(Color.FromArgb(50, c.R, c.G, c.B)),
          Stroke = new SolidColorBrush(c), StrokeThickness = 1.5 };
        Canvas.SetLeft(rect, regX); Canvas.SetTop(rect, regY);
        _editorCanvas.Children.Add(rect);

        // Regions 60 px wide or narrower get a smaller font. The label width is clamped to at
        // least 1 px so narrow regions still wrap text.
        var lbl = new TextBlock { Text = reg.Name, FontSize = regW > 60 ? 8 : 6.5, Foreground = new SolidColorBrush(c), FontWeight = FontWeights.SemiBold, FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), TextWrapping = TextWrapping.Wrap, Width = Math.Max(regW - 4, 1) };
        Canvas.SetLeft(lbl, regX + 2); Canvas.SetTop(lbl, regY + 2);
        _editorCanvas.Children.Add(lbl);
      }

      if (_editingTemplate.TemCarimbo)
      {
        // Clamps the stamp to the usable area: X and Y to 0–100, width and height to at least 1
        // and at most the space left. For example, X = 90 with W = 25 becomes W = 10.
        double bX = Math.Max(0, Math.Min(100, _editingTemplate.CarimboX));
        double bY = Math.Max(0, Math.Min(100, _editingTemplate.CarimboY));
        double bW = Math.Max(1, Math.Min(100 - bX, _editingTemplate.CarimboW));
        double bH = Math.Max(1, Math.Min(100 - bY, _editingTemplate.CarimboH));

        double cx = offX + mLeftPx + usableWidthMm * bX / 100 * scale;
        // Uses the same bottom-up Y inversion as the regions.
        double cy = offY + mTopPx + usableHeightMm * (100 - bY - bH) / 100 * scale;
        double cw = usableWidthMm * bW / 100 * scale;
        double ch = usableHeightMm * bH / 100 * scale;

        var carimbo = new Rectangle { Width = Math.Max(cw, 1), Height = Math.Max(ch, 1),
          Fill = _Brush("#FFF8E0"),
          Stroke = _Brush("#C87820"), StrokeThickness = 1.5 };
        Canvas.SetLeft(carimbo, cx); Canvas.SetTop(carimbo, cy);
        _editorCanvas.Children.Add(carimbo);

        // Miolo reservado para o bloco do modelo (contorno fino, sem preenchimento).
        if (cw > 6 && ch > 6)
        {
          // Draws an inner outline inset by 2 px. The guard above keeps its width and height
          // positive.
          var miolo = new Rectangle { Width = cw - 4, Height = ch - 4,
            Fill = Brushes.Transparent,
            Stroke = _Brush("#C87820"), StrokeThickness = PROPRIEDADES_TETO };
          Canvas.SetLeft(miolo, cx + 2); Canvas.SetTop(miolo, cy + 2);
          _editorCanvas.Children.Add(miolo);
        }

        // The caption is only drawn when the stamp is wide and tall enough. It is centred
        // vertically, with a minimum top offset of 4 px.
        if (cw > 50 && ch > TITULO_RESERVADO_MM)
        {
          var titulo = new TextBlock { Text = "Carimbo / Bloco de Identificacao", FontSize = 9, FontWeight = FontWeights.SemiBold,
            Foreground = _Brush("#8C5810"), FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center, Width = Math.Max(cw - 8, 1) };
          Canvas.SetLeft(titulo, cx + 4); Canvas.SetTop(titulo, cy + Math.Max((ch - M_S6) / 2, 4));
          _editorCanvas.Children.Add(titulo);
        }
      }
    }

    /// <summary>
    /// Appends a region named after the current count plus one, so names can repeat once regions
    /// are removed. It is placed at the bottom-left corner (Y = 0 is the bottom) at 25% of each
    /// side. The region list is refreshed before the canvas.
    /// </summary>
    private void _AddEditorRegion()
    {
      if (_editingTemplate == null) return;
      _editingTemplate.Regions.Add(new LayoutRegion
      {
        Name = "Regiao " + (_editingTemplate.Regions.Count + 1),
        RegionType = "livre", XPercent = 0, YPercent = 0, WidthPercent = 25, HeightPercent = 25,
      });
      _RefreshEditorRegions();
      _RefreshEditorCanvas();
    }

    /// <summary>Abre o editor para um template existente ou um novo.
    /// Em tela nova, prioriza o layout escolhido no Elemento de Pranchas.</summary>
    private void _AbrirEditorLayout(bool novo)
    {
      LayoutTemplate? tpl = null;
      // On the new screen, the template comes from that screen's selection. The group index is set
      // to -1, so saving never relinks a group.
      if (_telaNova)
      {
        tpl = _LayoutSelecionadoTelaNova();
        _editingGroupIndex = -1; // na tela nova, Salvar = salvar o layout (o Montar recarrega)
      }
      else
      {
        // In the classic flow, the selected group's template is edited and that group is
        // remembered for relinking on save. Without a valid selection, no group is linked.
        if (_selectedGroupForPreview >= 0 && _selectedGroupForPreview < _groups.Count)
        {
          // O GRUPO SELECIONADO é o dono do layout.
          var grupoDono = _groups[_selectedGroupForPreview];
          if (!string.IsNullOrEmpty(grupoDono.LayoutTemplateId))
            tpl = _layoutManager.GetTemplate(grupoDono.LayoutTemplateId);
          _editingGroupIndex = _selectedGroupForPreview;
        }
        else
        {
          _editingGroupIndex = -1;
        }
      }
      // Works on a copy when a new layout is requested, when no template was found, or when the
      // template is built in, so built-in templates are never edited in place. The copy gets a
      // "user_" id from 8 hex characters of a GUID and clones the source's regions. Without a
      // source, it defaults to A1 landscape, 841×594, with margins 7/7/25/7. In every other case,
      // edits go straight onto the manager's own instance.
      if (novo || tpl == null || tpl.IsBuiltIn)
      {
        _editingTemplate = new LayoutTemplate
        {
          Id = "user_" + Guid.NewGuid().ToString("N").Substring(0, 8),
          Name = tpl != null ? tpl.Name + " (copia)" : "Novo Layout",
          SheetSizeName = tpl?.SheetSizeName ?? "A1", IsBuiltIn = false,
          Orientacao = tpl?.Orientacao ?? "Paisagem",
          LarguraMm = tpl?.LarguraMm ?? 841, AlturaMm = tpl?.AlturaMm ?? 594,
          MargemSup = tpl?.MargemSup ?? 7.0, MargemInf = tpl?.MargemInf ?? 7.0,
          MargemEsq = tpl?.MargemEsq ?? 25.0, MargemDir = tpl?.MargemDir ?? 7.0,
          TemCarimbo = tpl?.TemCarimbo ?? false,
          CarimboX = tpl?.CarimboX ?? 75, CarimboY = tpl?.CarimboY ?? 0,
          CarimboW = tpl?.CarimboW ?? 25, CarimboH = tpl?.CarimboH ?? 15,
          Regions = tpl != null ? new List<LayoutRegion>(tpl.Regions.Select(r => r.Clone())) : new List<LayoutRegion>()
        };
      }
      else _editingTemplate = tpl;
      // Switching to "Editor" refreshes the editor page before showing it.
      _TrocarSecao("Editor");
    }

    private void _SaveEditedLayout()
    {
      if (_editingTemplate == null) return;
      // The name is always taken from the text box, overwriting whatever the template held.
      _editingTemplate.Name = _txtTemplateName.Text;

      // A stored template with the same id is updated field by field, and its regions are replaced
      // with clones. Id and IsBuiltIn are not copied. When the editor was working on the stored
      // instance itself, these assignments only replace its region list. Otherwise, the edited
      // instance is added as is.
      var existing = _layoutManager.GetTemplate(_editingTemplate.Id);
      if (existing != null)
      {
        existing.Name = _editingTemplate.Name;
        existing.SheetSizeName = _editingTemplate.SheetSizeName;
        existing.Regions = new List<LayoutRegion>(_editingTemplate.Regions.Select(r => r.Clone()));
        existing.Orientacao = _editingTemplate.Orientacao;
        existing.LarguraMm = _editingTemplate.LarguraMm; existing.AlturaMm = _editingTemplate.AlturaMm;
        existing.MargemSup = _editingTemplate.MargemSup; existing.MargemInf = _editingTemplate.MargemInf;
        existing.MargemEsq = _editingTemplate.MargemEsq; existing.MargemDir = _editingTemplate.MargemDir;
        existing.TemCarimbo = _editingTemplate.TemCarimbo;
        existing.CarimboX = _editingTemplate.CarimboX; existing.CarimboY = _editingTemplate.CarimboY;
        existing.CarimboW = _editingTemplate.CarimboW; existing.CarimboH = _editingTemplate.CarimboH;
      }
      else _layoutManager.AddTemplate(_editingTemplate);

      // Links the group that owned the layout when the editor was opened to the saved template id.
      if (_editingGroupIndex >= 0 && _editingGroupIndex < _groups.Count)
        _groups[_editingGroupIndex].LayoutTemplateId = _editingTemplate.Id;

      // Tela nova: persiste nos Settings + recarrega o Elemento de Pranchas.
      if (_telaNova) _LayoutSalvoNaTelaNova(existing ?? _editingTemplate);

      // Grava sempre; se não gravar, avisa (ver _AvisarSeNaoGravou).
      if (_layoutManager.Salvar(existing ?? _editingTemplate) == null
        && !string.IsNullOrEmpty(_layoutManager.UltimoErro))
        _AvisarSeNaoGravou();
      // Editing state is cleared before leaving, so the next opening starts fresh.
      _editingTemplate = null; _editingGroupIndex = -1;
      _TrocarSecao("Agrupar");
    }

    #endregion

    #region MULTI-SECTION CONTROL

    /// <summary>
    /// Does nothing when the content panel is null. _secaoAtual is set before the new-screen
    /// handler runs, and that handler can take over the switch entirely.
    /// </summary>
    private void _TrocarSecao(string secao)
    {
      if (_conteudoPrincipal == null) return;

      // Modo plano: Vistas/Layout/Gerar não existem.
      if (_modoPlano && (secao == "Vistas" || secao == "Layout" || secao == "Gerar"))
        secao = "Agrupar";

      _conteudoPrincipal.Children.Clear();
      _secaoAtual = secao;

      // Tela nova: a seção é representada pelas view-builds do novo design
      // (Elemento → Pranchas → Montar). O editor de layout segue clássico.
      if (_telaNova && _TrocarSecaoTelaNova(secao)) return;

      // Atualiza visibilidade do rodapé ANTES de montar a página.
      _AtualizarVisibilidadeRodape(secao);

      // Reset das 4 abas (visual de desativado)
      var allNavs = new[] { _navVistas, _navAgrupar, _navLayout, _navGerar };

      // Every tab is reset before one is highlighted, so only one tab appears active.
      foreach (var nav in allNavs) _ResetNavItem(nav);

      switch (secao)
      {
        case "Vistas":
          _conteudoPrincipal.Children.Add(_pageVistas);
          _SetNavItemAtivo(_navVistas);
          _SetSubtitulo("Marque as vistas e tabelas que vão para as pranchas.");
          break;

        // "Layout" is folded into "Agrupar". The page shown depends on the mode: plan mode uses
        // the montar page in plan form. Otherwise the montar page is used unless the
        // UI_MONTAR_CLASSICO preference, which defaults to false, asks for the classic grouping
        // page.
        case "Agrupar":
        case "Layout":
          // Plano → Montar Pranchas único (Painel de Controle + Editar +
          // Agrupar num wizard). Classico/flag → mantem o fluxo atual.
          _secaoAtual = "Agrupar";
          if (_modoPlano && _pageMontar != null)
          {
            _RefreshPaginaPlano();
            _conteudoPrincipal.Children.Add(_pageMontar);
            _SetSubtitulo(_TextoSubtituloPlano());
          }
          else if (_pageMontar != null && !PreferenciasUI.Ler(UI_MONTAR_CLASSICO, false))
          {
            _RefreshPaginaMontar();
            _conteudoPrincipal.Children.Add(_pageMontar);
            _SetSubtitulo("Escolha o layout, arraste as vistas para a prancha e ajuste onde quiser.");
          }
          else
          {
            _RefreshPaginaAgrupar();
            _conteudoPrincipal.Children.Add(_pageAgrupar);
            _SetSubtitulo("Agrupe as vistas por prancha e escolha o layout (modo clássico).");
          }
          _SetNavItemAtivo(_navAgrupar);
          break;

        // The editor has no tab of its own, so the "Agrupar" tab stays highlighted.
        case "Editor":
          _RefreshPaginaEditor();
          _conteudoPrincipal.Children.Add(_pageEditor);
          _SetNavItemAtivo(_navAgrupar);
          _SetSubtitulo("Desenhe as zonas do layout e salve para reutilizar nas pranchas.");
          break;

        case "Gerar":
          _RefreshPaginaGerar();
          _conteudoPrincipal.Children.Add(_pageGerar);
          _SetNavItemAtivo(_navGerar);
          _SetSubtitulo("Confira as pranchas montadas antes de criá-las no modelo.");
          break;

        case "Splash":
          // The splash page is created once and reused. Its callback expands the window to full
          // size.
          if (_splashPage == null)
          {
            _splashPage = new SplashPageCP(() => _ExpandToFull());
          }
          _conteudoPrincipal.Children.Add(_splashPage.GetContent());
          break;
      }
    }

    /// <summary>
    /// Keeps the 4 px left border even when transparent, so tabs do not shift when they switch
    /// between active and inactive.
    /// </summary>
    private void _ResetNavItem(Border? b)
    {
      if (b == null) return;
      b.Background = Brushes.Transparent;
      b.BorderBrush = Brushes.Transparent;
      b.BorderThickness = new Thickness(4, 0, 0, 0);

      // Garante que TODO o conteúdo da aba volta ao tom apagado (sidebar
      // usa cinza-claro sobre o navy) — incluindo ícones de texto.
      foreach (var txt in _FindTextBlocks(b))
        txt.Foreground = ArtemisTheme.TextoSidebarBrush;
    }

    private void _SetNavItemAtivo(Border? b)
    {
      if (b == null) return;
      // Ativo: o mesmo degradê azul do botão principal, opaco à esquerda e
      // desfazendo pra direita, atravessando o espaçamento até a sidebar.
      var azulAtivo = (Color)ColorConverter.ConvertFromString(ArtemisTheme.BotaoPrimarioHex);
      // The horizontal gradient goes from opaque (alpha 255) to alpha 128 at 60% and fully
      // transparent at the right. Freeze makes the brush immutable and shareable.
      var degrade = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
      degrade.GradientStops.Add(new GradientStop(Color.FromArgb(255, azulAtivo.R, azulAtivo.G, azulAtivo.B), 0));
      degrade.GradientStops.Add(new GradientStop(Color.FromArgb(128, azulAtivo.R, azulAtivo.G, azulAtivo.B), 0.6));
      degrade.GradientStops.Add(new GradientStop(Color.FromArgb(0, azulAtivo.R, azulAtivo.G, azulAtivo.B), 1));
      degrade.Freeze();
      b.Background = degrade;
      b.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(111, 179, 255));
      b.BorderThickness = new System.Windows.Thickness(4, 0, 0, 0);

      // Todos os TextBlocks internos da aba viram branco — alinha ícone
      // de texto e label sem mais sub-rótulo separado.
      foreach (var txt in _FindTextBlocks(b))
        txt.Foreground = System.Windows.Media.Brushes.White;
    }

    /// <summary>
    /// Walks the visual tree depth first and returns every TextBlock at any depth. Content whose
    /// visual tree has not yet been built yields nothing. A null parent returns an empty sequence.
    /// </summary>
    private IEnumerable<TextBlock> _FindTextBlocks(DependencyObject parent)
    {
      if (parent == null) yield break;
      int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
      for (int i = 0; i < count; i++)
      {
        var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
        if (child is TextBlock tb) yield return tb;
        foreach (var sub in _FindTextBlocks(child)) yield return sub;
      }
    }

    private void _ExpandToFull()
    {
      // When the window is already full size, it only switches to "Vistas".
      if (!_isCompact) { _TrocarSecao("Vistas"); return; }
      
      _isCompact = false;
      // Sets a fixed 1440×840 size and centres it on the work area.
      _window.Width = 1440;
      _window.Height = 840;

      _window.Left = (SystemParameters.WorkArea.Width - 1440) / 2;
      _window.Top = (SystemParameters.WorkArea.Height - 840) / 2;

      // RESTAURA PROPORÇÕES
      _mainGrid.ColumnDefinitions[0].Width = new GridLength(_modoPlano ? 0 : 80); // Sidebar collapses in plano mode (no Vistas/Layout/Gerar)
      _rightGrid.RowDefinitions[0].Height = new GridLength(74);   // Header
      _rightGrid.RowDefinitions[2].Height = new GridLength(56);   // Footer

      // Ajusta picture/botoes
      _compactButtons.Visibility = Visibility.Collapsed;
      if (_ledCanvas != null)
      {
        _ledCanvas.Visibility = Visibility.Collapsed;
        // The LED canvas is hidden and emptied.
        _ledCanvas.Children.Clear(); // Cleanup
      }
      _rootBorder.Background = ArtemisTheme.FundoJanelaBrush;
      
      // In plan mode, _TrocarSecao redirects "Vistas" to "Agrupar". The sidebar logo animation
      // only runs outside plan mode.
      _TrocarSecao("Vistas");
      if (!_modoPlano) _StartSidebarLogoAnimation();
    }
    #endregion
  }
}
