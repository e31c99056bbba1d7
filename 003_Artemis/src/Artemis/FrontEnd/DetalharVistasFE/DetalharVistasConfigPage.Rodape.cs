using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Detalhamento;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.DetalharVistasFE;

/// <summary>
/// O controle de qualidade do detalhamento do lote (velocidade x qualidade),
/// como slider no rodape do shell: Velocidade, o slider, Qualidade, com um balao
/// sobre o ponto. O nivel escolhido no rodape e o global e fica gravado nas
/// preferencias.
///
/// Existe tambem a escolha por vista: cada vista tem o seu layout e o seu nivel,
/// com a flag "usar o global" ligada por padrao (com a flag ligada o slider da
/// vista mostra o global e fica bloqueado).
/// </summary>
public partial class DetalharVistasConfigPage
{
    internal FrameworkElement CriarControleNivelRodape()
    {
        // Only one footer group exists per page; later calls return the same element, so handlers
        // are never attached twice.
        if (_grupoNivelRodape != null) return _grupoNivelRodape;
        _InicializarNivelProcessamento();
        int inicial = NivelProcessamento;
        // O grupo SEM borda/background próprios: a borda prateada é a do shell.
        var grupo = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        _lblVelocidadeNivel = new TextBlock
        {
            Text = "Velocidade",
            FontFamily = FONTE_UI,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        _sliderDesempenho = _CriarSliderNivel(inicial);
        _sliderDesempenho.Width = 160;
        _sliderDesempenho.Margin = new Thickness(8, 0, 8, 0);
        _lblQualidadeNivel = new TextBlock
        {
            Text = "Qualidade",
            FontFamily = FONTE_UI,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Built before the group goes into the shell, so the Loaded and Unloaded handlers it
        // attaches to the group are in place the first time they fire.
        _CriarBalaoNivel(grupo);
        // Um bloco so: Velocidade - o slider - Qualidade.
        grupo.Children.Add(_lblVelocidadeNivel);
        grupo.Children.Add(_sliderDesempenho);
        grupo.Children.Add(_lblQualidadeNivel);
        _grupoNivelRodape = grupo;
        // Paints labels and balloon for the starting value without saving it, since it was just
        // read from the preferences.
        _AtualizarDesempenho(inicial, false);
        // Attached after the first paint, so the starting value is never saved back during setup.
        _sliderDesempenho.ValueChanged += (s, e) =>
        {
            // While _relendoNivel is set, the value only updates the display and is not saved to
            // the preferences. Any exception is swallowed so a slider drag never breaks the UI.
            try { _AtualizarDesempenho((int)Math.Round(_sliderDesempenho.Value), !_relendoNivel); }
            catch { }
        };
        return grupo;
    }

    /// <summary>O slider do nivel de processamento (rapido .. qualidade).</summary>
    internal static Slider _CriarSliderNivel(int inicial) => SliderNivel.Criar(inicial);

    /// <summary>Balao do rodape: popup ligado ao ponto do slider.</summary>
    void _CriarBalaoNivel(FrameworkElement grupo)
    {
        // Runs only once; a second call would add the window and thumb handlers again.
        if (_balaoNivel != null || grupo == null) return;
        _txtBalaoNivel = new TextBlock
        {
            FontFamily = FONTE_UI,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 260,
            IsHitTestVisible = false
        };
        _bdBalaoNivel = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 6, 10, 7),
            Child = _txtBalaoNivel,
            IsHitTestVisible = false,
            Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 10,
                ShadowDepth = 2,
                Direction = 270,
                Opacity = 0.18
            }
        };
        _balaoNivel = new Popup
        {
            AllowsTransparency = true,
            StaysOpen = true,
            Focusable = false,
            IsHitTestVisible = false,
            PopupAnimation = PopupAnimation.None,
            Placement = PlacementMode.Custom,
            CustomPopupPlacementCallback = _PosicaoBalaoNivel,
            Child = new Border { Padding = new Thickness(8), IsHitTestVisible = false, Child = _bdBalaoNivel }
        };
        _PintarBalaoNivel();
        _LigarThumbNivel();
        if (_sliderDesempenho != null)
            _sliderDesempenho.Loaded += (s, e) => _LigarThumbNivel();
        grupo.Loaded += (s, e) => _LigarJanelaDoBalao(grupo);
        grupo.Unloaded += (s, e) => { FecharBalaoNivel(); _DesligarJanelaDoBalao(); };
    }

    /// <summary>Posicao do popup pedida pelo Popup: primeiro em cima do ponto, depois embaixo.</summary>
    static CustomPopupPlacement[] _PosicaoBalaoNivel(Size popup, Size alvo, Point offset)
    {
        // Centers the balloon over the thumb. Example: a thumb 12 wide and a balloon 120 wide give
        // (12 - 120) / 2 = -54.
        double meio = (alvo.Width - popup.Width) / 2.0;
        // The Popup tries the placements in order: above the thumb first, then below it when there
        // is no room above.
        return new[]
        {
            new CustomPopupPlacement(new Point(meio, -popup.Height), PopupPrimaryAxis.Horizontal),
            new CustomPopupPlacement(new Point(meio, alvo.Height), PopupPrimaryAxis.Horizontal)
        };
    }

    /// <summary>
    /// Liga o ponto do slider ao balao: pairar mostra (enquanto o ponteiro estiver
    /// em cima), arrastar mostra no comeco e esconde no fim do arraste.
    /// O template do slider nasce dentro da arvore; se o thumb ainda nao existir,
    /// liga no Loaded seguinte.
    /// </summary>
    void _LigarThumbNivel()
    {
        if (_sliderDesempenho == null || _balaoNivel == null) return;
        Thumb thumb = null;
        try
        {
            // The template parts exist only after ApplyTemplate, and they may still be missing if
            // the slider is not yet in the tree; the Loaded handler then tries again.
            _sliderDesempenho.ApplyTemplate();
            var track = _sliderDesempenho.Template?.FindName("PART_Track", _sliderDesempenho) as Track;
            thumb = track?.Thumb;
        }
        catch (Exception) { /* sem thumb acessivel: fica sem balao */ }
        // Skipping the thumb that is already wired stops a repeated Loaded from adding the
        // handlers a second time.
        if (thumb == null || ReferenceEquals(thumb, _thumbNivel)) return;
        _thumbNivel = thumb;
        _balaoNivel.PlacementTarget = thumb;
        thumb.MouseEnter += (s, e) => { _ponteiroNoPontoNivel = true; _AbrirBalaoNivel(); };
        thumb.MouseLeave += (s, e) =>
        {
            _ponteiroNoPontoNivel = false;
            // During a drag the pointer can leave the thumb, and the balloon has to stay open
            // until the drag ends.
            if (!_arrastandoNivel) FecharBalaoNivel();
        };
        thumb.DragStarted += (s, e) => { _arrastandoNivel = true; _AbrirBalaoNivel(); };
        thumb.DragCompleted += (s, e) =>
        {
            _arrastandoNivel = false;
            // After a drag the pointer may still be over the thumb, so the balloon stays open on
            // hover instead of closing.
            if (_PonteiroSobreOPonto()) _AbrirBalaoNivel();
            else FecharBalaoNivel();
        };
        thumb.IsVisibleChanged += (s, e) => { if (!(bool)e.NewValue) FecharBalaoNivel(); };
    }

    /// <summary>Se o mouse está sobre o ponto AGORA, com a flag de MouseEnter/Leave como reserva.</summary>
    bool _PonteiroSobreOPonto()
    {
        var thumb = _thumbNivel;
        if (thumb == null || !thumb.IsVisible) return false;
        // IsMouseOver is checked first. If it is false or throws, the MouseEnter/MouseLeave flag
        // decides.
        try { if (thumb.IsMouseOver) return true; } catch { }
        return _ponteiroNoPontoNivel;
    }

    /// <summary>Reabre o balao, na fila do dispatcher, se o ponteiro estiver sobre o ponto.</summary>
    void _ReabrirBalaoSeSobreOPonto()
    {
        // Does nothing when the balloon is already open, so activating the window again never
        // queues another reopen.
        if (_balaoNivel == null || _thumbNivel == null || _balaoNivel.IsOpen) return;
        try
        {
            // Queued at Input priority so the window has finished activating and the pointer state
            // is current before the check.
            _balaoNivel.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                if (_PonteiroSobreOPonto()) _AbrirBalaoNivel();
            }));
        }
        catch { }
    }

    void _AbrirBalaoNivel()
    {
        if (_balaoNivel == null || _thumbNivel == null || !_thumbNivel.IsVisible) return;
        try
        {
            _PintarBalaoNivel();
            // An open Popup does not move by itself when the value changes, so it is nudged to run
            // the placement again.
            if (_balaoNivel.IsOpen) _ReposicionarBalaoNivel();
            else _balaoNivel.IsOpen = true;
        }
        catch (Exception) { /* sem posicionamento: balao some silenciosamente, slider segue usavel */ }
    }

    /// <summary>Cores do balao de agora, a cada abertura (tema troca em runtime).</summary>
    void _PintarBalaoNivel()
    {
        if (_bdBalaoNivel == null || _txtBalaoNivel == null) return;
        _bdBalaoNivel.Background = ArtemisTheme.FundoCardBrush;
        _bdBalaoNivel.BorderBrush = ArtemisTheme.BordaBrush;
        _txtBalaoNivel.Foreground = ArtemisTheme.TextoCorpoBrush;
    }

    internal void FecharBalaoNivel()
    {
        try { if (_balaoNivel != null && _balaoNivel.IsOpen) _balaoNivel.IsOpen = false; }
        catch { }
    }

    /// <summary>
    /// Empurra o balao um pixel pra re-executar a posicao (o callback de Popup
    /// so roda quando alguma propriedade do popup muda).
    /// </summary>
    void _ReposicionarBalaoNivel()
    {
        if (_balaoNivel == null || !_balaoNivel.IsOpen) return;
        try
        {
            // Queued at Loaded priority so the move runs after layout has put the thumb at its new
            // spot; an immediate move would place the balloon over the old position.
            _balaoNivel.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                if (_balaoNivel == null || !_balaoNivel.IsOpen) return;
                double b = _balaoNivel.HorizontalOffset;
                _balaoNivel.HorizontalOffset = b + 1;
                // Setting the offset away and back forces the Popup to run its placement callback
                // again without leaving the balloon moved; a single write of the same value would
                // not count as a change.
                _balaoNivel.HorizontalOffset = b;
            }));
        }
        catch { }
    }

    void _LigarJanelaDoBalao(FrameworkElement grupo)
    {
        var window = Window.GetWindow(grupo);
        // The same window is not wired twice. Switching to another window first removes the
        // handlers from the old one.
        if (window == null || ReferenceEquals(window, _janelaDoBalao)) return;
        _DesligarJanelaDoBalao();
        _janelaDoBalao = window;
        // A popup is a window of its own and does not follow its owner, so moving, minimizing,
        // deactivating, resizing or closing the owner closes it.
        window.LocationChanged += _FecharBalaoPorJanela;
        window.Deactivated += _FecharBalaoPorJanela;
        window.StateChanged += _FecharBalaoPorJanela;
        window.Closed += _FecharBalaoPorJanela;
        window.SizeChanged += _FecharBalaoPorTamanho;
        window.Activated += _ReabrirBalaoPorJanela;
    }

    void _DesligarJanelaDoBalao()
    {
        var window = _janelaDoBalao;
        if (window == null) return;
        // Cleared before the handlers are removed, so a second call does nothing.
        _janelaDoBalao = null;
        window.LocationChanged -= _FecharBalaoPorJanela;
        window.Deactivated -= _FecharBalaoPorJanela;
        window.StateChanged -= _FecharBalaoPorJanela;
        window.Closed -= _FecharBalaoPorJanela;
        window.SizeChanged -= _FecharBalaoPorTamanho;
        window.Activated -= _ReabrirBalaoPorJanela;
    }

    void _FecharBalaoPorJanela(object sender, EventArgs e) => FecharBalaoNivel();

    void _FecharBalaoPorTamanho(object sender, SizeChangedEventArgs e) => FecharBalaoNivel();

    void _ReabrirBalaoPorJanela(object sender, EventArgs e) => _ReabrirBalaoSeSobreOPonto();

    /// <summary>Aplica o nivel global: rotulos, balao, automacao e (se pedido) a preferencia gravada.</summary>
    void _AtualizarDesempenho(int valor, bool gravar)
    {
        // Every value is clamped first, so the saved level, the labels and the balloon all use the
        // same value, even for out-of-range input.
        valor = Artemis.BackEnd.Detalhamento.NivelProcessamento.Clamp(valor);
        NivelProcessamento = valor;
        // Cada ponta acende quando SUA zona controla: 'Qualidade' no 50..100.
        bool rapidoAtivo = valor >= 50;
        if (_lblQualidadeNivel != null)
            _lblQualidadeNivel.Foreground = rapidoAtivo ? ArtemisTheme.AccentSecundarioBrush : ArtemisTheme.TextoDicaBrush;
        if (_lblVelocidadeNivel != null)
            _lblVelocidadeNivel.Foreground = rapidoAtivo ? ArtemisTheme.TextoDicaBrush : ArtemisTheme.AccentSecundarioBrush;
        string resumo = Artemis.BackEnd.Detalhamento.NivelProcessamento.Resumo(valor);
        // O resumo vai no balao e no texto de ajuda da automacao.
        if (_txtBalaoNivel != null) _txtBalaoNivel.Text = resumo;
        if (_sliderDesempenho != null)
        {
            AutomationProperties.SetName(_sliderDesempenho, Artemis.BackEnd.Detalhamento.NivelProcessamento.Pilula(valor));
            AutomationProperties.SetHelpText(_sliderDesempenho, resumo);
        }
        _ReposicionarBalaoNivel();
        if (gravar)
        {
            try { Artemis.FrontEnd.Shared.PreferenciasUI.Gravar(UI_NIVEL_PROCESSAMENTO, valor); }
            catch { /* UI sem acesso ao settings: nivel so dura a sessao */ }
        }
        // Espelho da vista selecionada: a vista em modo 'global' vai junto.
        _EspelharGlobalNoPainel();
    }

    // === Painel por-vista: escolha de layout + 'nivel de processamento' desta vista ===

    PlanoPorVista _Plano => _planoPorVista ?? (_planoPorVista = new PlanoPorVista());

    /// <summary>
    /// Created on first use; each lazy property keeps one instance for the life of the page.
    /// </summary>
    IFonteLayouts _Fonte => _fonteLayouts ?? (_fonteLayouts = new FonteLayoutsPasta());

    // Layouts importados nesta sessão.
    List<LayoutDaVista> _Importados => _importadosSessao ?? (_importadosSessao = new List<LayoutDaVista>());

    StackPanel _BuildPainelDaVista()
    {
        var painel = new StackPanel { Margin = new Thickness(8, 0, 8, 8), Visibility = Visibility.Collapsed };
        painel.Children.Add(new Border { Height = 1, Background = ArtemisTheme.BordaBrush, Margin = new Thickness(0, 0, 0, 6) });
        painel.Children.Add(new TextBlock
        {
            Text = "Configuração desta vista",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = ArtemisTheme.TextoTituloBrush,
            Margin = new Thickness(0, 0, 0, 4)
        });

        painel.Children.Add(new TextBlock
        {
            Text = "Preferências",
            FontSize = 12,
            FontWeight = FontWeights.Medium,
            Foreground = ArtemisTheme.TextoCorpoBrush,
            Margin = new Thickness(0, 2, 0, 1),
            Visibility = Visibility.Collapsed
        });

        // O seletor é um BOTÃO que abre a lista de layouts da vista (_OnAbrirListaLayoutVista).
        _btnLayoutVista = new Button
        {
            Style = null,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 3, 6, 3),
            Cursor = Cursors.Hand,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            ToolTip = "Escolher o layout de preferências desta vista."
        };
        // If the template cannot be parsed, the button keeps its default look and still works.
        try { _btnLayoutVista.Template = (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'><Border x:Name='bdL' Background='Transparent' CornerRadius='6' "
    + "Padding='{TemplateBinding Padding}' SnapsToDevicePixels='True'><ContentPresenter HorizontalAlignment='Stretch' VerticalAlignment='Center'/></Border>"
    + "<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bdL' Property='Background' Value='" + ArtemisTheme.NavAtivoFundoHex + "'/></Trigger></ControlTemplate.Triggers></ControlTemplate>"); }
        catch { }
        var btnLinha = new Grid();
        btnLinha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        btnLinha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _lblLayoutVista = new TextBlock { Text = PlanoPorVista.RotuloPadraoDoLote(false, null),
            FontSize = 12, Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = System.Windows.VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(_lblLayoutVista, 0);
        btnLinha.Children.Add(_lblLayoutVista);
        var chev = new TextBlock { Text = "  ▾", FontSize = 10, Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        Grid.SetColumn(chev, 1);
        btnLinha.Children.Add(chev);
        _btnLayoutVista.Content = btnLinha;
        _btnLayoutVista.Click += _OnAbrirListaLayoutVista;
        _btnLayoutVista.Visibility = Visibility.Collapsed;
        painel.Children.Add(_btnLayoutVista);

        // Usar o global = ligado por padrao (interruptor na largura inteira do titulo).
        var gradeUsarGlobal = new Grid { Margin = new Thickness(0, 8, 0, 4) };
        gradeUsarGlobal.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        gradeUsarGlobal.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var rotuloUsarGlobal = new TextBlock
        {
            Text = "Usar o global",
            FontSize = 12,
            Foreground = ArtemisTheme.TextoCorpoBrush,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        Grid.SetColumn(rotuloUsarGlobal, 0);
        gradeUsarGlobal.Children.Add(rotuloUsarGlobal);
        _chkUsarGlobal = new CheckBox { IsChecked = true };
        var switchUsarGlobal = ToggleSwitchHelper.BuildToggleSwitch(_chkUsarGlobal);
        AutomationProperties.SetName(switchUsarGlobal, "Usar o global");
        if (switchUsarGlobal is FrameworkElement switchComDica)
            switchComDica.ToolTip = "Ligado: esta vista usa a velocidade x qualidade do rodapé.";
        Grid.SetColumn(switchUsarGlobal, 1);
        gradeUsarGlobal.Children.Add(switchUsarGlobal);
        _chkUsarGlobal.Checked += (s, e) => _OnUsarGlobalMudou();
        _chkUsarGlobal.Unchecked += (s, e) => _OnUsarGlobalMudou();
        painel.Children.Add(gradeUsarGlobal);

        // Uma fileira só: Velocidade - slider - Qualidade.
        _gradeNivelVista = new Grid();
        _gradeNivelVista.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _gradeNivelVista.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _gradeNivelVista.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _lblVelocidadeVista = new TextBlock
        {
            Text = "Velocidade",
            FontFamily = FONTE_UI,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        _lblQualidadeVista = new TextBlock
        {
            Text = "Qualidade",
            FontFamily = FONTE_UI,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        _InicializarNivelProcessamento();
        _sliderVista = _CriarSliderNivel(NivelProcessamento);
        _sliderVista.MinWidth = 60;
        _sliderVista.Margin = new Thickness(8, 0, 8, 0);
        // O slider da vista fica DESABILITADO quando 'usar global' esta ligado; o tooltip
        // continua aparecendo mesmo desabilitado.
        _sliderVista.IsEnabled = false;
        System.Windows.Controls.ToolTipService.SetShowOnDisabled(_sliderVista, true);
        // The balloon text is built from the clamped, rounded slider value at the moment it is
        // shown, so it matches what would be saved.
        try { _balaoVista = new BalaoDoPontoDV(_sliderVista, () => Artemis.BackEnd.Detalhamento.NivelProcessamento.Resumo(Artemis.BackEnd.Detalhamento.NivelProcessamento.Clamp((int)System.Math.Round(_sliderVista.Value))), FONTE_UI, 8); }
        catch (Exception) { /* sem balão: o ponto segue usável */ }
        _sliderVista.ValueChanged += (s, e) =>
        {
            // Ignored during a repaint and when no view is selected (id below 0), so showing the
            // global level never saves it as the view's own level.
            if (_repintandoPainelVista || _vistaPainelId < 0) return;
            try { _DefinirNivelDaVista(_vistaPainelId, (int)System.Math.Round(_sliderVista.Value)); }
            catch { }
        };
        Grid.SetColumn(_lblVelocidadeVista, 0);
        Grid.SetColumn(_sliderVista, 1);
        Grid.SetColumn(_lblQualidadeVista, 2);
        _gradeNivelVista.Children.Add(_lblVelocidadeVista);
        _gradeNivelVista.Children.Add(_sliderVista);
        _gradeNivelVista.Children.Add(_lblQualidadeVista);
        painel.Children.Add(_gradeNivelVista);

        _painelVista = painel;
        _PintarNivelDaVista();
        return painel;
    }

    /// <summary>Mostra o painel quando DE FATO ha vista selecionada (id >= 0), com os dados dela.</summary>
    internal void _AtualizarPainelDaVista(long id)
    {
        if (_painelVista == null) return;
        _vistaPainelId = id;
        // Any negative id means no view is selected: the panel and the settings button are hidden
        // and the settings are closed.
        _painelVista.Visibility = (id >= 0) ? Visibility.Visible : Visibility.Collapsed;
        _PintarBotaoLayout();
        _PintarNivelDaVista();
        if (_btnAjustes != null) _btnAjustes.Visibility = (id >= 0) ? Visibility.Visible : Visibility.Collapsed;
        // An open settings section is reloaded for the new view, so it never shows the previous
        // view's data.
        if (_ajustesAbertos) _CarregarAjustesDaVista(id);
        if (id < 0) _AlternarAjustes(false);
    }

    void _PintarBotaoLayout()
    {
        if (_lblLayoutVista == null) return;
        // With no view selected, or with no layout set on the view, the label falls back to the
        // batch default.
        var layout = (_vistaPainelId >= 0) ? _Plano.De(_vistaPainelId).Layout : null;
        if (layout != null)
        {
            _lblLayoutVista.Text = layout.Nome;
            _lblLayoutVista.Foreground = ArtemisTheme.TextoTituloBrush;
            _btnLayoutVista.ToolTip = "Layout desta vista: " + layout.Nome + " (" + layout.DescricaoChaves() + ")";
        }
        else
        {
            _lblLayoutVista.Text = _RotuloPadraoDoLote();
            _lblLayoutVista.Foreground = ArtemisTheme.TextoDicaBrush;
            _btnLayoutVista.ToolTip = "Escolher o layout de preferências desta vista.";
        }
    }

    void _PintarNivelDaVista()
    {
        if (_sliderVista == null || _chkUsarGlobal == null) return;
        int global = Artemis.BackEnd.Detalhamento.NivelProcessamento.Clamp(NivelProcessamento);
        // With no view selected, a new default setting is used, and it has no level of its own, so
        // the global level is shown.
        var ajuste = (_vistaPainelId >= 0) ? _Plano.De(_vistaPainelId) : new AjusteDaVista();
        // A view follows the global level exactly when it has no level of its own; Nivel == null
        // is the 'usar o global' state.
        bool emGlobal = !ajuste.Nivel.HasValue;
        int mostrado = emGlobal ? global : ajuste.Nivel.Value;
        // Saves and restores the previous flag instead of clearing it, so a repaint nested inside
        // another repaint does not turn the guard off early.
        bool antesRepintando = _repintandoPainelVista;
        // While this flag is set, the view slider's ValueChanged handler returns at once, so
        // writing the shown value here never records a per-view level.
        _repintandoPainelVista = true;
        try
        {
            _chkUsarGlobal.IsChecked = emGlobal;
            _sliderVista.Value = mostrado;
            _sliderVista.IsEnabled = !emGlobal;
        }
        finally { _repintandoPainelVista = antesRepintando; }
        // The row is dimmed to show it is locked, because the disabled slider only copies the
        // footer.
        _gradeNivelVista.Opacity = emGlobal ? 0.55 : 1;
        // Mesma regra do espelho global: a ponta acende quando a SUA zona controla.
        bool rapidoAtivo = mostrado >= 50;
        _lblQualidadeVista.Foreground = rapidoAtivo ? ArtemisTheme.AccentSecundarioBrush : ArtemisTheme.TextoDicaBrush;
        _lblVelocidadeVista.Foreground = rapidoAtivo ? ArtemisTheme.TextoDicaBrush : ArtemisTheme.AccentSecundarioBrush;
        string resumoVista = Artemis.BackEnd.Detalhamento.NivelProcessamento.Resumo(mostrado) + (emGlobal ? " (global)" : "");
        // Em 'global' o slider desabilitado mostra o resumo no tooltip; fora dele, o balão do ponto.
        _sliderVista.ToolTip = emGlobal ? resumoVista : null;
        // In global mode the disabled slider shows its summary in the tooltip, so the balloon is
        // closed there.
        if (_balaoVista != null) { if (emGlobal) _balaoVista.Fechar(); else _balaoVista.Atualizar(); }
        AutomationProperties.SetName(_sliderVista, Artemis.BackEnd.Detalhamento.NivelProcessamento.Pilula(mostrado) + (emGlobal ? " (global)" : ""));
        AutomationProperties.SetHelpText(_sliderVista, resumoVista);
    }

    /// <summary>Rodapé SEMPRE muda junto: toda leitura de 'global' é o valor deste slider.</summary>
    void _EspelharGlobalNoPainel()
    {
        // Each step is wrapped on its own, so a failure while repainting the panel does not stop
        // the marks from updating.
        try { _PintarNivelDaVista(); } catch (System.Exception) { }
        try { _AtualizarTodasAsMarcas(); } catch (System.Exception) { }
    }
}
