/*
 * Builds and drives a borderless WPF window for hydraulic sizing inside Revit, parsing the whole
 * layout from an inline XAML string and wiring its named elements to handlers. The window opens
 * small, showing only a splash page. When the splash page calls back, _Expandir enlarges the
 * window and reveals the sidebar, header and footer by giving their zero-sized grid tracks real
 * sizes. It then starts a looping logo animation and opens the Analise section. Every later
 * navigation goes through _TrocarSecao, which empties the single content grid, restyles all
 * sidebar items and adds a freshly requested page. _Initialize must run before any layout or
 * navigation field is used, because those fields are assigned only there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Dimensionamento.Splash;
using DimensionamentoHidraulico;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Color = System.Windows.Media.Color;

namespace Artemis.FrontEnd.DimensionamentoFE
{
    /// <summary>
    /// Janela principal do dimensionamento hidráulico.
    /// Sidebar com 7 seções: Logo, Análise, Rede, Cargas, Validação, Dimensionar, Configurações.
    /// Suporta modo compacto (splashscreen 380×540) e expandido (1200×750).
    /// </summary>
    public partial class MainWindowDH
    {
        // ========== WINDOW ==========
        private Window? _window;
        /// <summary>
        /// Revit document and its UI wrapper, supplied by the constructor; readonly, so they stay
        /// fixed for this window's lifetime.
        /// </summary>
        private readonly Document _doc;
        private readonly UIDocument _uidoc;

        // ========== LAYOUT ==========
        private Grid? _conteudoPrincipal;
        /// <summary>
        /// Column 0 of this grid is the sidebar: its width is 0 in compact mode and _Expandir sets
        /// it to 80.
        /// </summary>
        private Grid? _mainGrid;
        /// <summary>
        /// Rows 0 and 2 hold the header and footer; both start at height 0 and become 54 and 42 on
        /// expansion, leaving row 1 for content.
        /// </summary>
        private Grid? _rightGrid;
        /// <summary>
        /// Minimize/close pair used only in compact mode, where the header and footer buttons have
        /// zero height; _Expandir collapses it.
        /// </summary>
        private StackPanel? _compactButtons;
        private Border? _rootBorder;
        /// <summary>
        /// Starts true and is cleared only by _Expandir; the logo click handler checks it, so
        /// clicking the logo does nothing while the splash is showing.
        /// </summary>
        private bool _isCompact = true;
        /// <summary>
        /// Key of the section last passed to _TrocarSecao; holds "Splash" until the first
        /// navigation.
        /// </summary>
        private string _secaoAtual = "Splash";

        // ========== SPLASH ==========
        private SplashPageDH? _splashPage;

        // ========== SIDEBAR LOGO ==========
        private Image? _sidebarLogoGlow;
        /// <summary>
        /// Wraps both logo images, so the transform group set on it moves the plain logo and its
        /// glow together.
        /// </summary>
        private Grid? _sidebarLogoGrid;

        // ========== NAV BUTTONS ==========
        private Border? _navAnalise, _navRede, _navCargas, _navValidacao, _navDimensionar, _navConfig;

        // ========== HEADER ==========
        private TextBlock? _lblTituloHeader;
        private TextBlock? _lblSubtituloHeader;

        // ========== ANÁLISE DA REDE ==========
        private DimensionamentoHidraulico.NetworkAnalyzer? _networkAnalyzer;
        private ListBox? _lstEndpoints;
        private ProgressBar? _pbAnalise;
        private TextBlock? _lblStatusAnalise;
        private TextBlock? _lblResumoAnalise;
        private TextBox? _txtRaioBusca;
        private CheckBox? _chkConexoesVirtuais;
        private StackPanel? _previewAnalise;

        // Preview 3D
        private Border? _preview3DHost;
        private Image? _imgPreview3D;

        // ========== CAMINHAMENTO DA REDE ==========
        private TreeView? _tvRede;
        private TextBlock? _lblRedeInfo;
        private TextBlock? _lblRedeComprimento;
        private TextBlock? _lblRedeDiametro;
        private TextBlock? _lblRedeMaterial;

        // ========== CARGAS ==========
        private List<CargaUI>? _cargasLista;
        private ListBox? _lstCargas;
        private ListBox? _lstCargasNaoIdentificadas;
        private StackPanel? _previewCargas;

        // ========== VALIDAÇÃO ==========
        private ListBox? _lstValidacao;
        private TextBox? _txtPressaoInicial;
        private ComboBox? _cmbInicioRede;

        // ========== DIMENSIONAMENTO ==========
        private DimensionamentoHidraulico.HydraulicEngine? _hydraulicEngine;
        private DimensionamentoHidraulico.DimensionamentoResult? _lastResult;
        private DimensionamentoHidraulico.ArtemisRequestHandler? _handler;
        /// <summary>
        /// Created together with _handler in the constructor; raising this event asks Revit to run
        /// the handler in a valid API context.
        /// </summary>
        private ExternalEvent? _exEvent;

        // ========== DIMENSIONAR (UI) ==========
        private ComboBox? _cmbMetodo;
        private ListBox? _lstResultados;
        private TextBlock? _lblPontoCritico;
        private ProgressBar? _pbDimensionamento;
        private TextBlock? _lblStatusDimensionamento;
        private TextBlock? _lblResumoGravacao;

        // ========== CONFIGURAÇÕES ==========
        private DimensionamentoHidraulico.ConfigDH _cfg;

        // ========== GRAVAÇÃO ==========
        private DimensionamentoHidraulico.ResumoGravacao? _ultimoResumoGravacao;
        private string? _ultimoErroGravacao;
        private bool _usarConexoesVirtuais = true; // Default: ON

        // ========== 3D ANALYSIS ==========
        private bool _analise3DAtiva = false;
        private StackPanel? _painelLegenda3D;
        private StackPanel? _painelAvisos;
        private List<System.Windows.Controls.RadioButton>? _radiosGrandeza3D;

        // ========== STATE ==========
        private bool _acaoPendente = false;

        // ============================================================
        // CONSTRUTOR
        // ============================================================
        public MainWindowDH(Document doc, UIDocument uidoc)
        {
            _doc = doc;
            _uidoc = uidoc;

            // Carregar config salva
            try { _cfg = DimensionamentoHidraulico.ConfigDHManager.Carregar(); }
            catch { _cfg = new DimensionamentoHidraulico.ConfigDH(); }

            // Config is loaded before the window is built, and any load failure falls back to a
            // default ConfigDH, so _cfg is always set.
            _Initialize();

            // Created after the window is built; Revit requires ExternalEvent.Create to be called
            // within an API context, so this class is expected to be constructed inside one.
            _handler = new DimensionamentoHidraulico.ArtemisRequestHandler();
            _exEvent = ExternalEvent.Create(_handler);
        }

        // ============================================================
        // API PÚBLICA
        // ============================================================
        public Window Janela => _window!;

        /// <summary>
        /// Janela exposes the same window for callers that need the Window object directly.
        /// </summary>
        public void Show()
        {
            // Setting the owner to the current process's main window keeps this tool window above
            // that window and minimized with it.
            var helper = new WindowInteropHelper(_window);
            helper.Owner = Process.GetCurrentProcess().MainWindowHandle;
            // Show rather than ShowDialog, so the window is modeless and the host stays usable
            // while it is open.
            _window!.Show();
        }

        // ============================================================
        // INICIALIZAÇÃO — XAML para modo compacto
        // ============================================================
        private void _Initialize()
        {
            // The window starts at 380×540 with the sidebar column and the header/footer rows
            // sized to zero. WPF requires WindowStyle None when AllowsTransparency is true, and
            // with the transparent background this lets rootBorder's 16-pixel corner radius appear
            // as rounded window corners. Shared styles are spliced into Window.Resources so the
            // footer button's StaticResource BtnCinza resolves at load time.
            string xaml = @"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        Title='RaltaTix - Dimensionamento Hidráulico'
        Width='380' Height='540'
        WindowStartupLocation='CenterScreen'
        ResizeMode='NoResize'
        Background='Transparent'
        WindowStyle='None'
        AllowsTransparency='True'>
    <Window.Resources>
" + Artemis.FrontEnd.Shared.ArtemisStyles.ResourcesXaml + @"
    </Window.Resources>
    <Border Name='rootBorder' CornerRadius='16' Background='#0D1B3E' ClipToBounds='True'>
        <Grid Name='mainGrid'>
            <Grid.ColumnDefinitions>
                <ColumnDefinition Width='0'/>
                <ColumnDefinition Width='*'/>
            </Grid.ColumnDefinitions>

            <!-- SIDEBAR -->
            <Border Grid.Column='0' Background='#494949' SnapsToDevicePixels='True' CornerRadius='16,0,0,16'>
                <StackPanel>
                    <Border Name='navLogo' Padding='0,12,0,20' Cursor='Hand' ClipToBounds='False'>
                        <Grid Name='sidebarLogoGrid' HorizontalAlignment='Center'>
                            <Image Source='pack://application:,,,/Artemis.Core;component/Imagens/Logotipo/IconLightBlue.png' Width='60' Height='60' Opacity='1.0'/>
                            <Image Name='sidebarLogoGlow' Source='pack://application:,,,/Artemis.Core;component/Imagens/Logotipo/IconLightBlue.png' Width='60' Height='60'>
                                <Image.Effect><DropShadowEffect Color='#00D9FF' ShadowDepth='0' BlurRadius='15' Opacity='1'/></Image.Effect>
                            </Image>
                        </Grid>
                    </Border>
                    <Border Height='2' Background='#00D9FF' Margin='10,0,10,24' Opacity='0.9' CornerRadius='0.5'/>

                    <StackPanel VerticalAlignment='Center'>
                        <Border Name='navAnalise' Cursor='Hand' Background='#00D9FF' Padding='0,10' Margin='0,20,0,2'>
                            <StackPanel HorizontalAlignment='Center'>
                                <TextBlock Text='&#x1F50D;' FontSize='20' Foreground='White' HorizontalAlignment='Center' Margin='0,0,0,2'/>
                                <TextBlock Name='lblNavAnalise' Text='Análise' FontSize='9' FontWeight='SemiBold' Foreground='White' HorizontalAlignment='Center'/>
                            </StackPanel>
                        </Border>
                        <Border Name='navRede' Cursor='Hand' Background='Transparent' Padding='0,10' Margin='0,0,0,2'>
                            <StackPanel HorizontalAlignment='Center'>
                                <TextBlock Text='&#x1F310;' FontSize='20' Foreground='#00D9FF' HorizontalAlignment='Center' Margin='0,0,0,2'/>
                                <TextBlock Name='lblNavRede' Text='Rede' FontSize='9' FontWeight='SemiBold' Foreground='#C8BADC' HorizontalAlignment='Center'/>
                            </StackPanel>
                        </Border>
                        <Border Name='navCargas' Cursor='Hand' Background='Transparent' Padding='0,10' Margin='0,0,0,2'>
                            <StackPanel HorizontalAlignment='Center'>
                                <TextBlock Text='&#x2696;' FontSize='20' Foreground='#00D9FF' HorizontalAlignment='Center' Margin='0,0,0,2'/>
                                <TextBlock Name='lblNavCargas' Text='Cargas' FontSize='9' FontWeight='SemiBold' Foreground='#C8BADC' HorizontalAlignment='Center'/>
                            </StackPanel>
                        </Border>
                        <Border Name='navValidacao' Cursor='Hand' Background='Transparent' Padding='0,10' Margin='0,0,0,2'>
                            <StackPanel HorizontalAlignment='Center'>
                                <TextBlock Text='&#x2714;' FontSize='20' Foreground='#00D9FF' HorizontalAlignment='Center' Margin='0,0,0,2'/>
                                <TextBlock Name='lblNavValidacao' Text='Validar' FontSize='9' FontWeight='SemiBold' Foreground='#C8BADC' HorizontalAlignment='Center'/>
                            </StackPanel>
                        </Border>
                        <Border Name='navDimensionar' Cursor='Hand' Background='Transparent' Padding='0,10' Margin='0,0,0,2'>
                            <StackPanel HorizontalAlignment='Center'>
                                <TextBlock Text='&#x1F4D0;' FontSize='20' Foreground='#00D9FF' HorizontalAlignment='Center' Margin='0,0,0,2'/>
                                <TextBlock Name='lblNavDimensionar' Text='Calcular' FontSize='9' FontWeight='SemiBold' Foreground='#C8BADC' HorizontalAlignment='Center'/>
                            </StackPanel>
                        </Border>
                        <Border Name='navConfig' Cursor='Hand' Background='Transparent' Padding='0,10' Margin='0,0,0,2'>
                            <StackPanel HorizontalAlignment='Center'>
                                <TextBlock Text='&#xE713;' FontFamily='Segoe Fluent Icons, Segoe MDL2 Assets' FontSize='20' Foreground='#00D9FF' HorizontalAlignment='Center' Margin='0,0,0,2'/>
                                <TextBlock Name='lblNavConfig' Text='Config' FontSize='9' FontWeight='SemiBold' Foreground='#C8BADC' HorizontalAlignment='Center'/>
                            </StackPanel>
                        </Border>
                    </StackPanel>
                </StackPanel>
            </Border>

            <!-- RIGHT SIDE -->
            <Grid Name='rightGrid' Grid.Column='1'>
                <Grid.RowDefinitions>
                    <RowDefinition Height='0'/>
                    <RowDefinition Height='*'/>
                    <RowDefinition Height='0'/>
                </Grid.RowDefinitions>

                <!-- HEADER -->
                <Border Name='headerBorder' Grid.Row='0' Background='#1E50A0' CornerRadius='0,16,0,0'>
                    <Grid>
                        <Grid.ColumnDefinitions>
                            <ColumnDefinition Width='*'/><ColumnDefinition Width='Auto'/>
                        </Grid.ColumnDefinitions>
                        <StackPanel Grid.Column='0' Margin='16,6' VerticalAlignment='Center'>
                            <TextBlock Name='lblTituloHeader' Text='Análise da Rede Hidráulica' FontSize='15' FontWeight='Bold' Foreground='White' FontFamily='Segoe UI'/>
                            <TextBlock Name='lblSubtituloHeader' Text='Identifique pontos finais e conexões virtuais' FontSize='10' Foreground='#B0CCFF' Margin='0,1,0,0' FontFamily='Segoe UI'/>
                        </StackPanel>
                        <StackPanel Grid.Column='1' Orientation='Horizontal' VerticalAlignment='Center' Margin='0,0,12,0'>
                            <Button Name='btnMinimizar' Content='&#x2500;' Width='32' Height='32' FontSize='14' FontWeight='Bold' Background='Transparent' Foreground='White' BorderThickness='0' Cursor='Hand' Margin='0,0,4,0'/>
                            <Button Name='btnFechar' Content='X' Width='32' Height='32' FontSize='14' FontWeight='Bold' Background='Transparent' Foreground='White' BorderThickness='0' Cursor='Hand'/>
                        </StackPanel>
                    </Grid>
                </Border>

                <!-- CONTENT -->
                <Grid Name='conteudoPrincipal' Grid.Row='1' Background='#F0F2F8'/>

                <!-- FOOTER -->
                <Border Name='footerBorder' Grid.Row='2' Background='#E8EAF0' BorderBrush='#C8D0E0' BorderThickness='0,1,0,0' CornerRadius='0,0,16,0'>
                    <Grid Margin='16,0'>
                        <Grid.ColumnDefinitions>
                            <ColumnDefinition Width='*'/><ColumnDefinition Width='Auto'/>
                        </Grid.ColumnDefinitions>
                        <TextBlock Grid.Column='0' Text='RaltaTix - Dimensionamento Hidráulico' FontSize='10' Foreground='#9BA8C0' VerticalAlignment='Center' FontStyle='Italic'/>
                        <StackPanel Grid.Column='1' Orientation='Horizontal' VerticalAlignment='Center'>
                            <Button Name='btnFecharRodape' Content='Fechar' Style='{StaticResource BtnCinza}' Width='90' Height='30' Margin='0,0,8,0'/>
                        </StackPanel>
                    </Grid>
                </Border>
            </Grid>

            <!-- COMPACT MODE BUTTONS -->
            <StackPanel Name='compactButtons' Grid.ColumnSpan='2' Orientation='Horizontal' HorizontalAlignment='Right' VerticalAlignment='Top' Margin='0,10,10,0'>
                <Button Name='btnMinCompact' Content='&#x2500;' Width='28' Height='28' FontSize='12' Background='Transparent' Foreground='#6080B0' BorderThickness='0' Cursor='Hand' Margin='0,0,4,0'/>
                <Button Name='btnFecharCompact' Content='X' Width='28' Height='28' FontSize='12' Background='Transparent' Foreground='#6080B0' BorderThickness='0' Cursor='Hand'/>
            </StackPanel>
        </Grid>
    </Border>
</Window>";

            // XamlReader.Load turns the string into live objects; malformed markup or an
            // unresolved static resource throws here, and therefore from the constructor.
            using (var sr = new StringReader(xaml))
            using (var xr = XmlReader.Create(sr))
            {
                _window = (Window)XamlReader.Load(xr);
            }

            // ---- FindName (windows/panels) ----
            _rootBorder = (Border?)_window.FindName("rootBorder");
            // Direct casts throw if a named element has a different type. The two logo lookups use
            // as instead, so a mismatch there only yields null, which the animation code checks.
            _mainGrid = (Grid?)_window.FindName("mainGrid");
            _rightGrid = (Grid?)_window.FindName("rightGrid");
            _conteudoPrincipal = (Grid?)_window.FindName("conteudoPrincipal");
            _compactButtons = (StackPanel?)_window.FindName("compactButtons");
            _sidebarLogoGlow = _window.FindName("sidebarLogoGlow") as Image;
            _sidebarLogoGrid = _window.FindName("sidebarLogoGrid") as Grid;

            // ---- FindName (nav buttons) ----
            _navAnalise = (Border?)_window.FindName("navAnalise");
            // Nav borders are kept as fields because _TrocarSecao restyles all of them on every
            // switch.
            _navRede = (Border?)_window.FindName("navRede");
            _navCargas = (Border?)_window.FindName("navCargas");
            _navValidacao = (Border?)_window.FindName("navValidacao");
            _navDimensionar = (Border?)_window.FindName("navDimensionar");
            _navConfig = (Border?)_window.FindName("navConfig");
            // Header labels are kept because _TrocarSecao rewrites their text for each section.
            _lblTituloHeader = (TextBlock?)_window.FindName("lblTituloHeader");
            _lblSubtituloHeader = (TextBlock?)_window.FindName("lblSubtituloHeader");

            // ---- Buttons ----
            var btnNavLogo = (Border?)_window.FindName("navLogo");
            // These controls are needed only for event wiring, so they stay local.
            var btnMinimizar = (Button?)_window.FindName("btnMinimizar");
            var btnFechar = (Button?)_window.FindName("btnFechar");
            var btnMinCompact = (Button?)_window.FindName("btnMinCompact");
            var btnFecharCompact = (Button?)_window.FindName("btnFecharCompact");
            var btnFecharRodape = (Button?)_window.FindName("btnFecharRodape");

            // ---- Window events ----
            _window.MouseLeftButtonDown += (s, e) =>
            {
                // Lets the borderless window be dragged from any point. DragMove throws when the
                // left button is no longer pressed, and that exception is swallowed.
                try { _window.DragMove(); } catch { }
            };
            // Three close buttons (header, compact corner and footer) and two minimize buttons
            // cover both layouts, since the header and footer have zero height in compact mode.
            btnFechar!.Click += (s, e) => _window.Close();
            btnFecharCompact!.Click += (s, e) => _window.Close();
            btnFecharRodape!.Click += (s, e) => _window.Close();
            btnMinimizar!.Click += (s, e) => _window.WindowState = WindowState.Minimized;
            btnMinCompact!.Click += (s, e) => _window.WindowState = WindowState.Minimized;

            // ---- Navigation ----
            btnNavLogo!.MouseLeftButtonDown += (s, e) => { if (!_isCompact) _TrocarSecao("Analise"); };
            // Each nav item passes a fixed section key that must match a case label in
            // _TrocarSecao; an unmatched key clears the content and adds nothing. The logo handler
            // above acts only after expansion.
            _navAnalise!.MouseLeftButtonDown += (s, e) => _TrocarSecao("Analise");
            _navRede!.MouseLeftButtonDown += (s, e) => _TrocarSecao("Rede");
            _navCargas!.MouseLeftButtonDown += (s, e) => _TrocarSecao("Cargas");
            _navValidacao!.MouseLeftButtonDown += (s, e) => _TrocarSecao("Validacao");
            _navDimensionar!.MouseLeftButtonDown += (s, e) => _TrocarSecao("Dimensionar");
            _navConfig!.MouseLeftButtonDown += (s, e) => _TrocarSecao("Config");

            // ---- Iniciar com splash ----
            _splashPage = new SplashPageDH(() => _Expandir());
            // The initial content is the splash page, and _Expandir is the callback it receives;
            // this is the only path here that leaves compact mode.
            _conteudoPrincipal!.Children.Add(_splashPage.GetContent());
        }

        // ============================================================
        // EXPANDIR (de compacto para completo)
        // ============================================================
        private void _Expandir()
        {
            // Cleared first, so the logo click handler starts navigating from now on.
            _isCompact = false;

            // Redimensionar janela
            _window!.Width = 1200;
            // Expanded size of 1200×750 replaces the compact 380×540.
            _window.Height = 750;
            // Manual placement is needed for Left and Top to take effect. Centering uses the
            // primary screen: for example, a 1920×1080 screen gives Left = (1920−1200)/2 = 360 and
            // Top = (1080−750)/2 = 165.
            _window.WindowStartupLocation = WindowStartupLocation.Manual;
            _window.Left = (SystemParameters.PrimaryScreenWidth - 1200) / 2;
            _window.Top = (SystemParameters.PrimaryScreenHeight - 750) / 2;

            // Ajustar layout
            _mainGrid!.ColumnDefinitions[0].Width = new GridLength(80);
            // Together with the sidebar width of 80 above, header height 54 and footer height 42
            // reveal the full layout. The header's own buttons then take over from the compact
            // pair collapsed below.
            _rightGrid!.RowDefinitions[0].Height = new GridLength(54);
            _rightGrid.RowDefinitions[2].Height = new GridLength(42);
            _compactButtons!.Visibility = Visibility.Collapsed;

            // Iniciar animação do logo
            _StartSidebarLogoAnimation();

            // Ir para Análise
            _TrocarSecao("Analise");
        }

        // ============================================================
        // LOGO ANIMATION (sidebar)
        // ============================================================
        private void _StartSidebarLogoAnimation()
        {
            // Only the glow image's drop shadow is animated; the as cast means a missing or
            // different effect simply skips the glow pulse.
            var dps = _sidebarLogoGlow?.Effect as System.Windows.Media.Effects.DropShadowEffect;
            if (dps != null)
            {
                // Blur radius goes from 15 to 30 over 3 s and back, a 6 s pulse repeating forever;
                // SineEase smooths the turnarounds.
                var a = new DoubleAnimation(15, 30, new Duration(TimeSpan.FromSeconds(3)))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase()
                };
                dps!.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.BlurRadiusProperty, a);
            }
            if (_sidebarLogoGrid != null)
            {
                // Scale is added before rotation, and both are centred at (30,30), the middle of
                // the 60×60 logo images, so the logo breathes and sways in place.
                var group = new TransformGroup();
                group.Children.Add(new ScaleTransform(1.0, 1.0, 30, 30));
                group.Children.Add(new RotateTransform(0, 30, 30));
                _sidebarLogoGrid.RenderTransform = group;

                // X and Y scale use different periods (3.5 s and 2.5 s) and depths (down to 88%
                // and 92%). The two axes therefore drift out of phase instead of pulsing in step.
                var sclX = new DoubleAnimation(1.0, 0.88, new Duration(TimeSpan.FromSeconds(3.5))) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() };
                var sclY = new DoubleAnimation(1.0, 0.92, new Duration(TimeSpan.FromSeconds(2.5))) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() };
                ((ScaleTransform)group.Children[0]).BeginAnimation(ScaleTransform.ScaleXProperty, sclX);
                ((ScaleTransform)group.Children[0]).BeginAnimation(ScaleTransform.ScaleYProperty, sclY);

                // A slow sway between −1.5° and +1.5°, taking 5.5 s each way and reversing
                // forever.
                var rot = new DoubleAnimation(-1.5, 1.5, new Duration(TimeSpan.FromSeconds(5.5))) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() };
                ((RotateTransform)group.Children[1]).BeginAnimation(RotateTransform.AngleProperty, rot);
            }
        }

        // ============================================================
        // TROCAR SEÇÃO
        // ============================================================
        private void _TrocarSecao(string secao)
        {
            // Content is cleared even when the same section is chosen again, so the section's
            // _BuildPagina method is called anew on every visit.
            _secaoAtual = secao;
            _conteudoPrincipal!.Children.Clear();

            // Reset nav visuals
            _ResetNavItem(_navAnalise);
            // All six items are reset before one is activated, so exactly one item is highlighted
            // after a known key and none after an unknown one.
            _ResetNavItem(_navRede);
            _ResetNavItem(_navCargas);
            _ResetNavItem(_navValidacao);
            _ResetNavItem(_navDimensionar);
            _ResetNavItem(_navConfig);

            // Each case adds the page, highlights its nav item and sets the header title and
            // subtitle. An unmatched key leaves the header text from the previous section.
            switch (secao)
            {
                case "Analise":
                    _conteudoPrincipal.Children.Add(_BuildPaginaAnalise());
                    _SetNavItemAtivo(_navAnalise!);
                    _lblTituloHeader!.Text = "Analise da Rede Hidráulica";
                    _lblSubtituloHeader!.Text = "Identifique pontos finais e conexões virtuais";
                    break;
                case "Rede":
                    _conteudoPrincipal.Children.Add(_BuildPaginaRede());
                    _SetNavItemAtivo(_navRede!);
                    _lblTituloHeader!.Text = "Caminhamento da Rede";
                    _lblSubtituloHeader!.Text = "Visualize a estrutura em árvore da rede hidráulica";
                    break;
                case "Cargas":
                    _conteudoPrincipal.Children.Add(_BuildPaginaCargas());
                    _SetNavItemAtivo(_navCargas!);
                    _lblTituloHeader!.Text = "Atribuição de Cargas";
                    _lblSubtituloHeader!.Text = "Associe vazões e pesos hidráulicos aos pontos";
                    break;
                case "Validacao":
                    _conteudoPrincipal.Children.Add(_BuildPaginaValidacao());
                    _SetNavItemAtivo(_navValidacao!);
                    _lblTituloHeader!.Text = "Validação e Consolidação";
                    _lblSubtituloHeader!.Text = "Revise e confirme dados antes do dimensionamento";
                    break;
                case "Dimensionar":
                    _conteudoPrincipal.Children.Add(_BuildPaginaDimensionar());
                    _SetNavItemAtivo(_navDimensionar!);
                    _lblTituloHeader!.Text = "Dimensionamento Hidráulico";
                    _lblSubtituloHeader!.Text = "Calcule perdas de carga, pressões e diâmetros";
                    break;
                case "Config":
                    _conteudoPrincipal.Children.Add(_BuildPaginaConfig());
                    _SetNavItemAtivo(_navConfig!);
                    _lblTituloHeader!.Text = "Configurações";
                    _lblSubtituloHeader!.Text = "Preferências de cálculo, detecção e gravação (salvas automaticamente)";
                    break;
            }
        }

        // ============================================================
        // NAV VISUAL HELPERS
        // ============================================================
        private void _ResetNavItem(Border? b)
        {
            // Accepts null because the nav fields are nullable; a missing border is skipped.
            if (b == null) return;
            b.Background = Brushes.Transparent;
            var tbs = _FindTextBlocks(b).ToList();
            // The first text block returned by _FindTextBlocks gets the cyan icon colour, and
            // every later one gets the muted label colour, matching the idle look declared in the
            // XAML.
            if (tbs.Count >= 1) tbs[0].Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00D9FF"));
            for (int i = 1; i < tbs.Count; i++) tbs[i].Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C8BADC"));
        }

        private void _SetNavItemAtivo(Border b)
        {
            // The parameter is non-nullable, but callers pass nullable fields with !, so this
            // guard still stops a null from reaching the brush assignments.
            if (b == null) return;
            // RGB (0,217,255) is #00D9FF, the same cyan the XAML uses for the initially active
            // Analise item.
            b.Background = new SolidColorBrush(Color.FromRgb(0, 217, 255));
            var tbs = _FindTextBlocks(b).ToList();
            // In the active state the icon and label both turn white; the first-versus-rest split
            // only changes colours in _ResetNavItem.
            if (tbs.Count >= 1) tbs[0].Foreground = Brushes.White;
            for (int i = 1; i < tbs.Count; i++) tbs[i].Foreground = Brushes.White;
        }

    }
}
