/*
 * Builds and runs a support-center window entirely from a XAML string, then fills in its dynamic
 * parts in code: a sidebar menu, a global search box and the title-bar buttons. The constructor
 * loads the content index first, then builds the UI, then wires events, and finally opens the home
 * section, and each step depends on the one before it. Navigation goes through _AbrirSecao, which
 * highlights the sidebar item, sets the section heading and swaps in a page that is created lazily
 * and then reused. Tutorials, toasts, hide/show and theme switching all act on the same window
 * fields. Switching the theme closes this window and reopens a new instance with the same
 * geometry.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Suporte.Componentes;
using Artemis.FrontEnd.Suporte.Conteudo;
using Artemis.FrontEnd.Suporte.Persistencia;
using Artemis.FrontEnd.Suporte.Secoes;

namespace Artemis.FrontEnd.Suporte;

/// <summary>
/// Janela principal da Central de Suporte.
/// ────────────────────────────────────────────────────────────
/// Toda a UI é construída em _Build() a partir de uma string XAML.
/// ────────────────────────────────────────────────────────────
/// Estrutura visual (1180x760):
///   HEADER  (altura 64) — logo + nome + busca centralizada + tema/minimizar/maximizar/fechar
///   BODY    (2 colunas) — sidebar (220px) │ conteúdo (flex)
///   FOOTER  (altura 40) — indicador online + versão + botão Falar Agora
/// </summary>
public class CentralSuporteWindow
{
    /// <summary>
    /// The root window returned by XamlReader in _Build. It and the other null!-initialised fields
    /// below are assigned during construction, so every later method assumes they are set.
    /// </summary>
    private Window _window = null!;
    private Grid _contentHost = null!;
    private Grid _navMenu = null!;
    private TextBlock _txtTitulo = null!;
    private TextBlock _txtSubtitulo = null!;
    private Border _toastHost = null!;
    private BuscaGlobalControl _busca = null!;

    /// <summary>
    /// Content index loaded once in the constructor and shared with the search control and every
    /// page. Its VersaoAtual drives the footer version text and the "new" badge.
    /// </summary>
    private readonly IndiceConteudo _indice;
    /// <summary>
    /// Sidebar item borders keyed by section id ("inicio", "faq", ...). _AbrirSecao, AbrirTutorial
    /// and _RemoverBadgeNovidades look items up here.
    /// </summary>
    private readonly Dictionary<string, Border> _navItems = new();
    private readonly Dictionary<string, UIElement> _paginasCache = new();

    /// <summary>
    /// Section pages are created on first visit through ??= in _AbrirSecao and then reused, so each
    /// keeps its own state across section switches.
    /// </summary>
    private HomePage _home = null!;
    private BibliotecaPage _biblioteca = null!;
    private TourPage _tour = null!;
    private FAQPage _faq = null!;
    private NovidadesPage _novidades = null!;
    private ProgressoPage _progresso = null!;
    private ContatoPage _contato = null!;
    /// <summary>
    /// Unlike the other pages, this one is replaced by a new instance on every AbrirTutorial call.
    /// </summary>
    private ArtigoPage _artigo = null!;

    /// <summary>
    /// Id of the section shown now. The sidebar hover handlers read it so the active item keeps its
    /// highlight when the mouse leaves it. AbrirTutorial sets it to "_artigo", which matches no
    /// menu key.
    /// </summary>
    private string _secaoAtiva = "inicio";

    /// <summary>Cabeçalho (título + subtítulo) exibido no topo da área de conteúdo por seção.</summary>
    private static readonly Dictionary<string, string[]> CABECALHOS = new()
    {
        ["inicio"]     = new[] { "Suporte RaltaTix", "Sua central de engenharia BIM em um so lugar." },
        ["biblioteca"] = new[] { "Biblioteca", "Tutoriais por categoria, nivel e tempo de leitura." },
        ["tour"]       = new[] { "Tour Guiado", "Aprenda no contexto real do plugin, dentro do Revit." },
        ["faq"]        = new[] { "Duvidas Frequentes", "Respostas rapidas para as perguntas mais comuns." },
        ["novidades"]  = new[] { "Novidades", "O que mudou em cada versao do plugin." },
        ["progresso"]  = new[] { "Seu Progresso", "Acompanhe trilhas, tutoriais concluidos e conquistas." },
        ["contato"]    = new[] { "Falar com a Equipe", "Email, WhatsApp ou formulario — escolha o que preferir." },
    };

    /// <summary>
    /// The order matters. _Build reads _indice for the version text, the badge and the search
    /// control. _WireUp subscribes to _busca, which _Build creates. _AbrirSecao needs _navItems and
    /// _contentHost to be filled.
    /// </summary>
    public CentralSuporteWindow()
    {
        _indice = IndiceLoader.Carregar();
        _Build();
        _WireUp();
        _AbrirSecao("inicio");
    }

    /// <summary>Exibe a janela (centralizada no Revit se possível).</summary>
    public void ShowDialog()
    {
        try
        {
            // The current process's main window handle is used as the native owner. With
            // WindowStartupLocation='CenterOwner' this lets the window center over it.
            var hwndRevit = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            if (hwndRevit != IntPtr.Zero)
            {
                // Exceptions are swallowed, so a failure here only means the window opens without
                // an owner.
                new System.Windows.Interop.WindowInteropHelper(_window).Owner = hwndRevit;
            }
        }
        catch { }

        // Garante que a janela tenha um Owner, evitando que ela apareça por baixo do Revit.
        try
        {
            var wih = new System.Windows.Interop.WindowInteropHelper(_window);
            // This is a second attempt that runs only when neither a WPF Owner nor a native owner
            // was set by the block above.
            if (_window.Owner == null && wih.Owner == IntPtr.Zero)
            {
                wih.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            }
        }
        catch { }

        // This blocks until the window closes. Esc, the close button and a theme switch all end it
        // through _window.Close().
        _window.ShowDialog();
    }

    // ────────────────────────────────────────────────────────
    // Construção da UI
    // ────────────────────────────────────────────────────────

    private void _Build()
    {
        // The theme colours are interpolated into the markup as hex strings when it is built, so
        // they are fixed for the life of this window. That is why _AlternarTema rebuilds the whole
        // window instead of restyling it. The doubled braces around StaticResource are escapes in
        // the interpolated string and become the single braces XAML expects.
        var xaml = ArtemisStyles.AplicarTema($@"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        Title='Suporte RaltaTix'
        Width='1180' Height='760'
        MinWidth='980' MinHeight='640'
        WindowStartupLocation='CenterOwner'
        WindowStyle='None'
        AllowsTransparency='True'
        Background='Transparent'>
    <Window.Resources>
{ArtemisStyles.ResourcesXaml}
    </Window.Resources>

    <Border x:Name='rootBorder' CornerRadius='12'
            Background='{ArtemisTheme.FundoJanelaHex}'
            BorderBrush='{ArtemisTheme.BordaHex}'
            BorderThickness='1'
            ClipToBounds='True'>
        <Grid>
            <Grid.RowDefinitions>
                <RowDefinition Height='64'/>
                <RowDefinition Height='*'/>
                <RowDefinition Height='40'/>
            </Grid.RowDefinitions>

            <!-- ═══════════════ HEADER ═══════════════ -->
            <Border Grid.Row='0' x:Name='headerBd'
                    Background='{ArtemisTheme.CabecalhoHex}'
                    BorderBrush='{ArtemisTheme.BordaSutilHex}'
                    BorderThickness='0,0,0,1'>
                <Grid>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='Auto'/>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='Auto'/>
                    </Grid.ColumnDefinitions>

                    <!-- Logo + nome -->
                    <StackPanel Grid.Column='0' Orientation='Horizontal' VerticalAlignment='Center' Margin='22,0,0,0'>
                        <Border Width='34' Height='34' CornerRadius='17'
                                Background='#7355C8'>
                            <TextBlock Text='A' FontSize='18' FontWeight='Bold' Foreground='White'
                                       HorizontalAlignment='Center' VerticalAlignment='Center'/>
                        </Border>
                        <StackPanel Margin='12,0,0,0' VerticalAlignment='Center'>
                            <TextBlock Text='Suporte RaltaTix'
                                       FontFamily='Segoe UI' FontSize='14' FontWeight='SemiBold'
                                       Foreground='{ArtemisTheme.TextoCabecalhoHex}'/>
                            <TextBlock Text='Aprenda. Domine. Detalhe.'
                                       FontFamily='Segoe UI' FontSize='10' FontStyle='Italic'
                                       Foreground='{ArtemisTheme.TextoCabecalhoSubHex}'/>
                        </StackPanel>
                    </StackPanel>

                    <!-- Caixa de busca -->
                    <Grid Grid.Column='1' MaxWidth='560' HorizontalAlignment='Center' VerticalAlignment='Center' Margin='32,0,32,0'>
                        <Grid x:Name='buscaHost'/>
                    </Grid>

                    <!-- Acoes -->
                    <StackPanel Grid.Column='2' Orientation='Horizontal' VerticalAlignment='Center' Margin='0,0,12,0'>
                        <Button x:Name='btnTema' Width='36' Height='36' Background='Transparent'
                                BorderThickness='0' Cursor='Hand' Margin='0,0,6,0'>
                            <TextBlock x:Name='txtTema' Text='☼' FontSize='17'
                                       Foreground='{ArtemisTheme.TextoCabecalhoHex}'
                                       HorizontalAlignment='Center' VerticalAlignment='Center'/>
                        </Button>
                        <Grid x:Name='botoesJanelaHost'/>
                    </StackPanel>
                </Grid>
            </Border>

            <!-- ═══════════════ BODY ═══════════════ -->
            <Grid Grid.Row='1'>
                <Grid.ColumnDefinitions>
                    <ColumnDefinition Width='220'/>
                    <ColumnDefinition Width='*'/>
                </Grid.ColumnDefinitions>

                <!-- Sidebar -->
                <Border Grid.Column='0' Background='{ArtemisTheme.NavFundoHex}'
                        BorderBrush='{ArtemisTheme.BordaSutilHex}'
                        BorderThickness='0,0,1,0'>
                    <Grid>
                        <Grid.RowDefinitions>
                            <RowDefinition Height='Auto'/>
                            <RowDefinition Height='*'/>
                            <RowDefinition Height='Auto'/>
                        </Grid.RowDefinitions>

                        <!-- Menu -->
                        <StackPanel Grid.Row='0' Margin='0,18,0,0'>
                            <TextBlock Text='NAVEGACAO'
                                       FontFamily='Segoe UI' FontSize='9' FontWeight='Bold'
                                       Foreground='{ArtemisTheme.TextoDicaHex}'
                                       Margin='20,0,0,10'/>
                            <Grid x:Name='navMenuHost'/>
                        </StackPanel>

                        <!-- Espaco -->
                        <Border Grid.Row='1'/>

                        <!-- Bloco inferior: continue de onde parou -->
                        <Border Grid.Row='2' Margin='14,0,14,16' Padding='14'
                                CornerRadius='10'
                                Background='{ArtemisTheme.AccentSecundarioHex}'>
                            <StackPanel>
                                <TextBlock Text='💡 Dica do dia'
                                           FontFamily='Segoe UI' FontSize='10' FontWeight='Bold'
                                           Foreground='White' Opacity='0.85'/>
                                <TextBlock x:Name='txtDicaDia'
                                           Text='Use Ctrl+K para abrir a busca em qualquer tela.'
                                           FontFamily='Segoe UI' FontSize='11'
                                           Foreground='White' TextWrapping='Wrap'
                                           Margin='0,6,0,0'/>
                            </StackPanel>
                        </Border>
                    </Grid>
                </Border>

                <!-- Content -->
                <Grid Grid.Column='1'>
                    <Grid.RowDefinitions>
                        <RowDefinition Height='Auto'/>
                        <RowDefinition Height='*'/>
                    </Grid.RowDefinitions>

                    <!-- Faixa de titulo da secao -->
                    <Border Grid.Row='0' Margin='28,22,28,10'>
                        <StackPanel>
                            <TextBlock x:Name='txtTituloSecao' Text='Suporte RaltaTix'
                                       FontFamily='Segoe UI' FontSize='24' FontWeight='SemiBold'
                                       Foreground='{ArtemisTheme.TextoTituloHex}'/>
                            <TextBlock x:Name='txtSubtituloSecao' Text=''
                                       FontFamily='Segoe UI' FontSize='12'
                                       Foreground='{ArtemisTheme.TextoDicaHex}'
                                       Margin='0,4,0,0'/>
                        </StackPanel>
                    </Border>

                    <ScrollViewer Grid.Row='1'
                                  VerticalScrollBarVisibility='Auto'
                                  HorizontalScrollBarVisibility='Disabled'
                                  Padding='28,0,28,28'>
                        <Grid x:Name='contentHost'/>
                    </ScrollViewer>
                </Grid>
            </Grid>

            <!-- ═══════════════ FOOTER ═══════════════ -->
            <Border Grid.Row='2' Background='{ArtemisTheme.FundoRodapeHex}'
                    BorderBrush='{ArtemisTheme.BordaRodapeHex}'
                    BorderThickness='0,1,0,0'>
                <Grid>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='Auto'/>
                    </Grid.ColumnDefinitions>

                    <StackPanel Grid.Column='0' Orientation='Horizontal' VerticalAlignment='Center' Margin='22,0,0,0'>
                        <Border Width='10' Height='10' CornerRadius='5'
                                Background='{ArtemisTheme.StatusOkTextoHex}' Margin='0,0,8,0'/>
                        <TextBlock Text='Online — tempo medio de resposta: 12 min'
                                   FontFamily='Segoe UI' FontSize='11'
                                   Foreground='{ArtemisTheme.TextoDicaHex}'
                                   VerticalAlignment='Center'/>
                    </StackPanel>

                    <StackPanel Grid.Column='1' Orientation='Horizontal' VerticalAlignment='Center' Margin='0,0,16,0'>
                        <TextBlock x:Name='txtVersao' Text='v1.4.0'
                                   FontFamily='Segoe UI' FontSize='11'
                                   Foreground='{ArtemisTheme.TextoDicaHex}'
                                   Margin='0,0,16,0' VerticalAlignment='Center'/>
                        <Button x:Name='btnFalarAgora' Style='{{StaticResource BtnPillPrimary}}'
                                FontSize='11' Padding='14,6'>
                            <StackPanel Orientation='Horizontal'>
                                <TextBlock Text='💬' FontSize='12' Margin='0,0,6,0' VerticalAlignment='Center'/>
                                <TextBlock Text='Falar agora' VerticalAlignment='Center'/>
                            </StackPanel>
                        </Button>
                    </StackPanel>
                </Grid>
            </Border>

            <!-- ═══════════════ TOAST ═══════════════ -->
            <Border x:Name='toastHost' Grid.RowSpan='3'
                    HorizontalAlignment='Right' VerticalAlignment='Bottom'
                    Margin='0,0,28,60'
                    Visibility='Collapsed'/>
        </Grid>
    </Border>
</Window>");

        // The markup is read through an XmlReader over a StringReader so that XamlReader.Load can
        // parse it. The root element is a Window, hence the cast.
        using (var sr = new System.IO.StringReader(xaml))
        using (var xr = System.Xml.XmlReader.Create(sr))
        {
            _window = (Window)System.Windows.Markup.XamlReader.Load(xr);
        }

        // FindName resolves the x:Name values declared in the markup. The ! only silences nullable
        // warnings, so a renamed element would show up later as a NullReferenceException.
        _contentHost = (_window.FindName("contentHost") as Grid)!;
        _navMenu     = (_window.FindName("navMenuHost") as Grid)!;
        _txtTitulo   = (_window.FindName("txtTituloSecao") as TextBlock)!;
        _txtSubtitulo= (_window.FindName("txtSubtituloSecao") as TextBlock)!;
        _toastHost   = (_window.FindName("toastHost") as Border)!;

        // Versao no rodape
        var txtVersao = _window.FindName("txtVersao") as TextBlock;
        // A null or empty version falls back to "v1.0". Otherwise it is prefixed with "v", so
        // "2.3" is shown as "v2.3".
        txtVersao!.Text = string.IsNullOrEmpty(_indice.VersaoAtual) ? "v1.0" : $"v{_indice.VersaoAtual}";

        // ── Monta os blocos dinâmicos ──
        _MontarSidebar();
        // The search control needs _indice, and _WireUp later subscribes to its events.
        _MontarBusca();
        _MontarBotoesJanela();

        // Arrastar pelo header
        var headerBd = _window.FindName("headerBd") as Border;
        // The window has WindowStyle='None' and no system title bar, so dragging is done manually
        // from the header. The button check matches DragMove's requirement that the left button be
        // pressed.
        headerBd!.MouseLeftButtonDown += (s, e) =>
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                _window.DragMove();
            }
        };
    }

    // ────────────────────────────────────────────────────────
    // Eventos
    // ────────────────────────────────────────────────────────

    private void _WireUp()
    {
        var btnTema = _window.FindName("btnTema") as Button;
        // Sincroniza o icone do botao de tema com o tema em que a janela foi aberta
        var txtTemaInicial = _window.FindName("txtTema") as TextBlock;
        // The icon shows the theme a click would switch to: ☼ while dark, ☾ while light.
        txtTemaInicial!.Text = ArtemisTheme.IsEscuro ? "☼" : "☾";
        btnTema!.Click += (s, e) => _AlternarTema();

        var btnFalarAgora = _window.FindName("btnFalarAgora") as Button;
        btnFalarAgora!.Click += (s, e) => _AbrirSecao("contato");

        // Ctrl+K abre a busca; Esc fecha a janela
        _window.PreviewKeyDown += (s, e) =>
        {
            // The test masks the Control bit, so Ctrl+K still matches when other modifiers are
            // held. Marking the event handled stops the K from reaching the focused control.
            if (e.Key == Key.K && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // The ?. only guards against a null _busca, which _Build always assigns before
                // this runs.
                _busca?.FocarInput();
                e.Handled = true;
                return;
            }

            // Esc closes the whole window from any focused element, because PreviewKeyDown tunnels
            // from the window down.
            if (e.Key == Key.Escape)
            {
                // The Escape case does not set Handled, so the key event still continues its
                // tunneling route.
                _window.Close();
                return;
            }
        };

        // Search results are routed into this window: tutorials open in the content area and
        // contact requests switch section.
        _busca.AbrirTutorial += t => AbrirTutorial(t);
        _busca.AbrirFAQ += f =>
        {
            // The FAQ section is opened first so that _faq exists (it is created lazily) before
            // FocarFAQ is asked to show the chosen entry.
            _AbrirSecao("faq");
            _faq?.FocarFAQ(f.Id);
        };
        _busca.PedirContato += () => _AbrirSecao("contato");
    }

    private void _MontarSidebar()
    {
        // Each tuple holds a section id, an icon and a label. The ids must match the keys of
        // CABECALHOS and the switch in _AbrirSecao for the heading and the page to appear.
        var items = new[]
        {
            ("inicio",      "🏠", "Inicio"),
            ("biblioteca",  "📚", "Biblioteca"),
            ("tour",        "🎯", "Tour Guiado"),
            ("faq",         "?",  "Duvidas (FAQ)"),
            ("novidades",   "✦", "Novidades"),
            ("progresso",   "◐", "Progresso"),
            ("contato",     "✉", "Contato"),
        };

        var stack = new StackPanel();
        // Each iteration has its own captId, so every click and hover handler below opens or tests
        // its own section.
        foreach (var (captId, icone, label) in items)
        {
            // The 3-pixel left border is transparent by default. _AbrirSecao colours it to mark
            // the active item.
            var bd = new Border
            {
                Padding = new Thickness(20, 11, 18, 11),
                Margin = new Thickness(0, 1, 0, 1),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(3, 0, 0, 0),
                BorderBrush = Brushes.Transparent,
                Cursor = Cursors.Hand,
            };

            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new TextBlock
            {
                Text = icone,
                FontSize = 14,
                Width = 22,
                Foreground = ArtemisTheme.NavTextoBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
            });
            sp.Children.Add(new TextBlock
            {
                Text = label,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.NavTextoBrush,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });

            // The red dot appears only on the "novidades" item, and only when the index version
            // differs from the last version recorded as seen. Opening that section records the
            // version and removes the dot.
            if (captId == "novidades" && _indice.VersaoAtual != ProgressoUsuario.UltimaVersaoVista)
            {
                // The 8-pixel width is how _RemoverBadgeNovidades finds this badge again among the
                // item's children.
                var badge = new Border
                {
                    Width = 8, Height = 8, CornerRadius = new CornerRadius(4),
                    Background = new SolidColorBrush(Color.FromRgb(229, 62, 62)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0),
                };
                sp.Children.Add(badge);
            }

            bd.Child = sp;

            bd.MouseLeftButtonDown += (s, e) => _AbrirSecao(captId);
            // The hover highlight uses the same brush as the active item but skips the active item
            // itself. That way MouseLeave never clears the highlight of the section being shown.
            bd.MouseEnter += (s, e) =>
            {
                if (_secaoAtiva != captId)
                {
                    bd.Background = ArtemisTheme.NavAtivoFundoBrush;
                }
            };
            bd.MouseLeave += (s, e) =>
            {
                if (_secaoAtiva != captId)
                {
                    bd.Background = Brushes.Transparent;
                }
            };

            stack.Children.Add(bd);
            _navItems[captId] = bd;
        }

        _navMenu.Children.Add(stack);
    }

    private void _MontarBusca()
    {
        // The search control is handed the whole index and placed in the header slot named
        // buscaHost.
        _busca = new BuscaGlobalControl(_indice);
        var host = _window.FindName("buscaHost") as Grid;
        host!.Children.Add(_busca);
    }

    private void _MontarBotoesJanela()
    {
        var host = _window.FindName("botoesJanelaHost") as Grid;
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        sp.Children.Add(TitleBarButtons.CriarMinimizar(() => _window.WindowState = WindowState.Minimized));
        // Maximize toggles: from Maximized it returns to Normal, and from any other state it
        // maximizes.
        sp.Children.Add(TitleBarButtons.CriarMaximizar(() => _window.WindowState = _window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized));
        sp.Children.Add(TitleBarButtons.CriarFechar(() => _window.Close()));
        host!.Children.Add(sp);
    }

    // ────────────────────────────────────────────────────────
    // Navegação
    // ────────────────────────────────────────────────────────

    public void _AbrirSecao(string secao)
    {
        // This method is public, so anything holding the window reference can switch sections
        // through it.
        _secaoAtiva = secao;

        // Atualiza visual da sidebar
        foreach (var kv in _navItems)
        {
            // Every menu item is restyled on each call. The matching item gets the active
            // background, the coloured left bar and title-coloured text. All other items are reset
            // to transparent and normal text.
            var ativo = kv.Key == secao;
            kv.Value.Background = ativo ? ArtemisTheme.NavAtivoFundoBrush : (Brush)Brushes.Transparent;
            kv.Value.BorderBrush = ativo ? ArtemisTheme.RoxoMarcaBrush : (Brush)Brushes.Transparent;

            // Cor dos filhos (texto)
            var sp = kv.Value.Child as StackPanel;
            if (sp != null)
            {
                foreach (var child in sp.Children)
                {
                    if (child is TextBlock tb)
                    {
                        tb.Foreground = ativo ? ArtemisTheme.TextoTituloBrush : ArtemisTheme.NavTextoBrush;
                    }
                }
            }
        }

        // Cabeçalho
        if (CABECALHOS.TryGetValue(secao, out var cabecalho))
        {
            // An id missing from CABECALHOS leaves the previous heading in place.
            _txtTitulo.Text = cabecalho[0];
            _txtSubtitulo.Text = cabecalho[1];
        }

        UIElement? conteudo = null;
        // An id with no case leaves conteudo null, so the content area is simply cleared below.
        switch (secao)
        {
            case "inicio":
                // ??= builds the page only on the first visit, and later visits call GetContent on
                // the same instance.
                _home ??= new HomePage(_indice, this);
                conteudo = _home.GetContent();
                break;
            case "biblioteca":
                _biblioteca ??= new BibliotecaPage(_indice, this);
                conteudo = _biblioteca.GetContent();
                break;
            case "tour":
                _tour ??= new TourPage(_indice, this);
                conteudo = _tour.GetContent();
                break;
            case "faq":
                _faq ??= new FAQPage(_indice, this);
                conteudo = _faq.GetContent();
                break;
            case "novidades":
                _novidades ??= new NovidadesPage(_indice);
                conteudo = _novidades.GetContent();
                // Opening this section records the current version as seen and removes the badge
                // right away, so the dot is gone without rebuilding the sidebar.
                ProgressoUsuario.UltimaVersaoVista = _indice.VersaoAtual;
                _RemoverBadgeNovidades();
                break;
            case "progresso":
                _progresso ??= new ProgressoPage(_indice, this);
                conteudo = _progresso.GetContent();
                break;
            case "contato":
                _contato ??= new ContatoPage();
                conteudo = _contato.GetContent();
                break;
        }

        // The host shows one page at a time, so the old page's element is removed before the new
        // one is added.
        _contentHost.Children.Clear();
        if (conteudo != null)
        {
            _contentHost.Children.Add(conteudo);
        }

        // Pequena animacao de entrada (opacidade)
        if (conteudo is FrameworkElement fe)
        {
            // Opacity starts at 0 and is animated to 1 over 180 ms. The animation holds its final
            // value of 1 once it ends.
            fe.Opacity = 0;
            var anim = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180));
            fe.BeginAnimation(UIElement.OpacityProperty, anim);
        }
    }

    /// <summary>Abre um tutorial dentro da área de conteúdo da janela.</summary>
    public void AbrirTutorial(TutorialInfo t)
    {
        // A null tutorial is ignored and leaves the current section on screen.
        if (t == null)
        {
            return;
        }

        // "_artigo" matches no sidebar key. That clears the active state, and the hover effect
        // then works on every menu item again.
        _secaoAtiva = "_artigo";
        // Limpa selecao do menu lateral
        foreach (var kv in _navItems)
        {
            kv.Value.Background = Brushes.Transparent;
            kv.Value.BorderBrush = Brushes.Transparent;
        }

        // The heading shows a fixed "Tutorial" title with the tutorial's own title as the
        // subtitle.
        _txtTitulo.Text = "Tutorial";
        _txtSubtitulo.Text = t.Titulo;

        // A new article page is built on each call and is not cached. Unlike section pages, it is
        // added without the fade-in animation.
        _artigo = new ArtigoPage(t, _indice, this);
        _contentHost.Children.Clear();
        _contentHost.Children.Add(_artigo.GetContent());

        // Marca como "ultimo aberto" para o "continue de onde parou"
        ProgressoUsuario.UltimoTutorialAberto = t.Id;
    }

    private void _AlternarTema()
    {
        // The target theme is the opposite of the current one. It is set globally before the new
        // window is built, so the new markup picks up the new colours.
        var novo = ArtemisTheme.IsEscuro ? "Claro" : "Escuro";
        ArtemisTheme.SetTema(novo);

        // Reconstroi a janela com o novo tema
        var estado = new
        {
            _window.Left, _window.Top, _window.Width, _window.Height, _window.WindowState,
        };
        // The position, size and state are captured before closing, because this window's values
        // are needed for the new one.
        _window.Close();

        // The nested initializer runs after the new instance's constructor has built its own
        // _window. It therefore sets Left, Top, Width, Height and WindowState on that window,
        // which is allowed because the field belongs to the same class. The new window opens on
        // the home section.
        var nova = new CentralSuporteWindow
        {
            _window = { Left = estado.Left, Top = estado.Top, Width = estado.Width, Height = estado.Height, WindowState = estado.WindowState },
        };
        nova.ShowDialog();
    }

    private void _RemoverBadgeNovidades()
    {
        // If there is no "novidades" item, or no badge is present, nothing happens.
        if (_navItems.TryGetValue("novidades", out var bd))
        {
            var sp = bd.Child as StackPanel;
            if (sp != null)
            {
                Border? badge = null;
                foreach (var child in sp.Children)
                {
                    // The badge is found by its width of 8, the value set when it was created in
                    // _MontarSidebar. Text blocks are skipped by the type check.
                    if (child is Border b && b.Width == 8)
                    {
                        badge = b;
                    }
                }
                if (badge != null)
                {
                    // The badge is removed after the loop, so the child collection is not changed
                    // while it is being enumerated.
                    sp.Children.Remove(badge);
                }
            }
        }
    }

    /// <summary>Esconde a janela sem destruir estado.</summary>
    public void EsconderTemporariamente()
    {
        try
        {
            // Hide keeps the window object, its pages and the current section. MostrarNovamente
            // can bring it back as it was, and any exception is ignored.
            _window.Hide();
        }
        catch { }
    }

    public void MostrarNovamente()
    {
        try
        {
            // Show alone may leave the window behind others, so Activate and Focus follow to bring
            // it to the front and give it keyboard input.
            _window.Show();
            _window.Activate();
            _window.Focus();
        }
        catch { }
    }

    /// <summary>Toast temporário no canto inferior direito.</summary>
    public void MostrarToast(string texto, string icone = "✓")
    {
        // The toast card is built in code with theme brushes and a soft drop shadow. Each call
        // replaces whatever toast the host was showing.
        var bd = new Border
        {
            Background = ArtemisTheme.FundoCardBrush,
            BorderBrush = ArtemisTheme.AccentSecundarioBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 10, 16, 10),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Color.FromArgb(50, 0, 0, 0),
                BlurRadius = 16, ShadowDepth = 4,
            },
        };
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        sp.Children.Add(new TextBlock
        {
            Text = icone, FontSize = 16,
            Foreground = ArtemisTheme.AccentSecundarioBrush,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        sp.Children.Add(new TextBlock
        {
            Text = texto, FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = ArtemisTheme.TextoTituloBrush,
            VerticalAlignment = VerticalAlignment.Center,
        });
        bd.Child = sp;

        // The host spans all three rows and is aligned to the bottom-right, 60 pixels up, so it
        // floats above the footer.
        _toastHost.Child = bd;
        _toastHost.Visibility = Visibility.Visible;
        // The toast fades in over 160 ms, stays for the 3-second timer interval, then fades out
        // over 220 ms.
        _toastHost.Opacity = 0;
        var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160));
        _toastHost.BeginAnimation(UIElement.OpacityProperty, fadeIn);

        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        timer.Tick += (s, e) =>
        {
            // The timer is stopped on its first tick, so each toast fades out only once.
            timer.Stop();
            var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(220));
            fadeOut.Completed += (a, b) =>
            {
                // The host is collapsed only after the fade finishes, so it disappears after the
                // animation rather than cutting it off.
                _toastHost.Visibility = Visibility.Collapsed;
            };
            _toastHost.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        };
        timer.Start();
    }
}
