/*
 * Builds and runs a borderless WPF dialog inside the Revit process. It opens as a small splash
 * card and expands into a sidebar plus a content area that shows one settings page at a time. The
 * window is parsed from a XAML string, its named elements are looked up once, and its buttons, nav
 * tiles and theme changes are wired to private handlers. Pages are created lazily and cached in
 * fields until a theme change or an import drops them. Saving walks the created pages in a fixed
 * order and reloads the shared config. A routed-event watcher sets one dirty flag that decides
 * whether closing asks to save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Markup;
using System.Xml;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Dialogs;
using Artemis.FrontEnd.Splash;
using Artemis.FrontEnd.Familias;
using Artemis.FrontEnd.Detalhamento;
using Artemis.FrontEnd.Preferencias;
using Artemis.FrontEnd.Ajuda;

namespace Artemis.FrontEnd
{
    /// <summary>
    /// MainWindow — janela de Configuracoes do Artemis.
    /// Mantém sidebar sempre visivel + pagina alvo do botao inicial
    /// (Splash / Familias / Detalhamento / Preferencias / Ajuda).
    /// </summary>
    public class MainWindow
    {
        /// <summary>
        /// True once a call to _SalvarTudo has finished without throwing. Nothing here sets it back
        /// to false, so a caller can read it after ShowDialog returns to learn whether anything was
        /// saved during the session.
        /// </summary>
        public bool Confirmar { get; private set; }

        /// <summary>
        /// Records who started the close. Janela covers the title-bar and compact close buttons and
        /// any close not routed through the footer; Concluir is the focused-mode confirm button and
        /// Cancelar is the footer cancel. _AoFechar only asks about unsaved changes for Janela.
        /// </summary>
        private enum OrigemFechamento { Janela, Concluir, Cancelar }
        /// <summary>
        /// Starts true because the window opens as the 430x660 splash card, with the sidebar column
        /// and the header and footer rows at zero size. _ExpandToFull clears it, and nothing sets
        /// it back.
        /// </summary>
        private bool _isCompact = true;
        private OrigemFechamento _origemFechamento = OrigemFechamento.Janela;
        /// <summary>
        /// Dirty flag for this window. _MarcarAlterado sets it on the first user gesture that could
        /// change a value, and only a fully successful save clears it. It decides whether closing
        /// prompts and whether a theme change may rebuild the pages.
        /// </summary>
        private bool _alterouNestaJanela;
        /// <summary>
        /// Display names of the pages whose Salvar already returned during the current _SalvarTudo
        /// call. A failure part-way through can then tell the user which pages were written.
        /// </summary>
        private readonly List<string> _paginasGravadas = new List<string>();
        private Window _window;
        private readonly Autodesk.Revit.DB.Document _doc;
        private Grid _mainGrid;
        private Grid _rightGrid;
        private Border _rootBorder;
        private Grid _conteudoPrincipal;
        private StackPanel _compactButtons;
        private SplashPage _splashPage;
        private FamiliasPage _familiasPage;
        private DetalhamentoPage _detalhamentoPage;
        private PreferenciasPage _preferenciasPage;
        private AjudaPage _ajudaPage;
        /// <summary>
        /// Focused-mode settings, fixed in the constructor. With _focado set, the window opens on
        /// the Preferencias page at _focoSecao, with _focoSigla selected and the other nav tiles
        /// disabled.
        /// </summary>
        private readonly bool _focado;
        private readonly string _focoSecao;
        private readonly string _focoSigla;
        /// <summary>
        /// Overrides the diagnostics log path when it is not null. Nothing here assigns it, so _Log
        /// normally writes under the roaming application data folder.
        /// </summary>
        private static string _logTeste;
        /// <summary>O que esta aberto agora. Atualizado em _TrocarSecao.</summary>
        private string _secaoAtual;
        private Button _btnRestaurarCabecalho;
        /// <summary>
        /// Re-entrancy guard for the header restore flow. While it is set, page callbacks that fire
        /// during the restore do not refresh the restore button midway.
        /// </summary>
        private bool _restaurandoCabecalho;

        /// <summary>
        /// Plain mode: the window opens on the splash card in the compact layout, with full
        /// navigation.
        /// </summary>
        public MainWindow(Autodesk.Revit.DB.Document doc)
        {
            _doc = doc;
            _Initialize();
        }

        /// <summary>
        /// Focused mode. A null or empty section falls back to "Vistas", and the sigla may stay
        /// null. _AtivarModoFocado runs after _Initialize because it needs the loaded window and
        /// its named elements.
        /// </summary>
        public MainWindow(Autodesk.Revit.DB.Document doc, string secaoFocada, string siglaFocada = null)
        {
            _doc = doc;
            _focado = true;
            _focoSecao = string.IsNullOrEmpty(secaoFocada) ? "Vistas" : secaoFocada;
            _focoSigla = siglaFocada;
            _Initialize();
            _AtivarModoFocado();
        }

        /// <summary>
        /// Lets the caller place the window above a given native window. A zero handle, or a window
        /// not yet built, is ignored. Interop failures are swallowed, so the dialog can still open
        /// without an owner.
        /// </summary>
        public void DefinirDono(IntPtr hwndDono)
        {
            if (hwndDono == IntPtr.Zero || _window == null) { return; }
            try { new WindowInteropHelper(_window).Owner = hwndDono; } catch { }
        }

        /// <summary>Modo Focado: a janela abre direto na página de Preferências da seção e
        /// sigla escolhidas, expandida, com a navegação lateral desativada.</summary>
        private void _AtivarModoFocado()
        {
            // Expanding first builds the full layout. It also creates the families page through
            // _TrocarSecao("Familias") inside _ExpandToFull, before the code switches to
            // Preferencias.
            if (_isCompact) { _ExpandToFull(); }
            _EnsurePreferenciasPage();
            // The page is configured before _TrocarSecao, so its first render already has locked
            // navigation and the chosen discipline. IrParaSecao runs after the page is in the
            // content grid.
            _preferenciasPage.NavBloqueada = true;
            _preferenciasPage.DisciplinaSelecionada = _focoSigla;
            _TrocarSecao("Preferencias");
            _preferenciasPage.IrParaSecao(_focoSecao);
            // Dims and disables the sidebar tiles other than Preferencias. The logo tile is
            // included, so clicking it cannot leave the focused page for the splash.
            foreach (string sec in new[] { "navLogo", "navFamilias", "navDetalhamento", "navAjuda" })
            {
                if (_window.FindName(sec) is Border navBorder)
                {
                    navBorder.IsHitTestVisible = false;
                    navBorder.Opacity = 0.35;
                }
            }
            // Collapsing the layout import and export buttons removes them from the header row in
            // focused mode; the other header buttons stay.
            foreach (string sec in new[] { "btnImportarLayout", "btnExportarLayout" })
            {
                if (_window.FindName(sec) is Button b) { b.Visibility = Visibility.Collapsed; }
            }
            // Botão de confirmar do modo Focado vira "Concluir".
            if (_window.FindName("btnConfirmar") is Button btnFocado
                && btnFocado.Content is StackPanel sp)
            {
                // In the XAML the confirm button's content is a StackPanel holding an icon
                // TextBlock and then a label. With two or more TextBlocks, the first becomes a
                // check mark and the second the new label. With one, only its text is replaced,
                // and any other content is left unchanged.
                var textos = new List<TextBlock>();
                foreach (var child in sp.Children) { if (child is TextBlock t) textos.Add(t); }
                if (textos.Count >= 2) { textos[0].Text = "✓"; textos[1].Text = "Concluir"; }
                else if (textos.Count == 1) { textos[0].Text = "Concluir"; }
            }
        }

        /// <summary>
        /// Modal entry point. Ownership is attempted twice: _GarantirDonoRevit logs its choice, and
        /// the block below repeats the check so a window with neither a WPF nor a native owner
        /// still gets the process main window before ShowDialog.
        /// </summary>
        public void ShowDialog()
        {
            _GarantirDonoRevit();
            Artemis.FrontEnd.Shared.DonoRevit.DevolverAtivacaoAoFechar(_window);
            try
            {
                var helper = new WindowInteropHelper(_window);
                if (_window.Owner == null && helper.Owner == IntPtr.Zero)
                {
                    helper.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                }
            }
            catch { }
            _window.ShowDialog();
        }

        /// <summary>
        /// Keeps an owner that is already set, for example by DefinirDono. Otherwise it uses the
        /// host process main window handle. When that handle is zero, the window stays unowned and
        /// only the log records it.
        /// </summary>
        private void _GarantirDonoRevit()
        {
            try
            {
                var helper = new WindowInteropHelper(_window);
                if (helper.Owner != IntPtr.Zero) { return; }
                IntPtr principal = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                if (principal == IntPtr.Zero)
                {
                    _Log("dono: principal do Revit nao encontrada (MainWindowHandle=0) - sem dono");
                    return;
                }
                helper.Owner = principal;
                _Log("dono: principal do Revit (hwnd " + principal.ToInt64().ToString("X") + ")");
            }
            catch (Exception ex)
            {
                _Log("dono: nao definido: " + ex.Message);
            }
        }

        /// <summary>
        /// Appends one line (HH:mm:ss.fff, two spaces, then the message) to the diagnostics file,
        /// and only while SaidaDeDados.Ligada is on. It creates the folder first, and any I/O
        /// failure is swallowed so a logging problem never reaches the caller. It is also called
        /// from a thread-pool task in _GuardarPreviasDoPadrao.
        /// </summary>
        private static void _Log(string msg)
        {
            try
            {
                if (!SaidaDeDados.Ligada) { return; }
                string file = _logTeste ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Artemis", "preferencias_diag.log");
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.AppendAllText(file,
                    DateTime.Now.ToString("HH:mm:ss.fff") + "  " + msg + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Builds the window. The shared config is reloaded first so the theme and preferences read
        /// below match the current files. A failure there is ignored, and the window opens with
        /// whatever was loaded before.
        /// </summary>
        private void _Initialize()
        {
            try { Artemis.FrontEnd.Shared.ArtemisConfig.Recarregar(); } catch { }
            // The XAML text goes through AplicarTema before parsing, with the shared resource
            // dictionary and the restore button markup spliced in. The zero-width sidebar column
            // and the zero-height header and footer rows form the compact layout that
            // _ExpandToFull later widens. The Name attributes are what every FindName call below
            // depends on.
            var xaml = Artemis.FrontEnd.Shared.ArtemisStyles.AplicarTema(@"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        Title='RaltaTix'
        Width='430' Height='660'
        UseLayoutRounding='True'
        TextOptions.TextFormattingMode='Display'
        TextOptions.TextRenderingMode='ClearType'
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
                <ColumnDefinition Width='0'/>  <!-- SIDEBAR — escondida no compacto -->
                <ColumnDefinition Width='*'/>
            </Grid.ColumnDefinitions>

            <!-- ═══ SIDEBAR ═══ -->
            <Border Grid.Column='0' Background='#494949' Name='sidebarBorder'>
                <StackPanel>
                    <Border Name='navLogo' Padding='0,12,0,20' Cursor='Hand'>
                        <Grid Name='logoGrid' HorizontalAlignment='Center'>
                            <Image Source='pack://application:,,,/Artemis.Core;component/Imagens/Logotipo/IconLightBlue.png'
                                   Width='60' Height='60' Opacity='1.0'/>
                            <Image Source='pack://application:,,,/Artemis.Core;component/Imagens/Logotipo/IconLightBlue.png'
                                   Width='60' Height='60' Name='logoGlow'>
                                <Image.Effect>
                                    <DropShadowEffect Color='#00D9FF' ShadowDepth='0' BlurRadius='15' Opacity='1'/>
                                </Image.Effect>
                            </Image>
                        </Grid>
                    </Border>
                    <Border Height='2' Background='#00D9FF' Margin='10,0,10,24' Opacity='0.9' CornerRadius='0.5'/>
                    <StackPanel VerticalAlignment='Center'>
                        <Border Name='navFamilias' Cursor='Hand' Background='#6B4FA0' Padding='0,12' Margin='0,30,0,2'>
                            <StackPanel HorizontalAlignment='Center'>
                                <TextBlock Text='&#x1F4E6;' FontSize='28' Foreground='#00D9FF' HorizontalAlignment='Center' Margin='0,0,0,6'/>
                                <TextBlock Text='Famílias' FontSize='11' FontWeight='SemiBold' Foreground='White' HorizontalAlignment='Center' TextAlignment='Center'/>
                            </StackPanel>
                        </Border>
                        <Border Name='navDetalhamento' Cursor='Hand' Background='Transparent' Padding='0,12' Margin='0,0,0,2'>
                            <StackPanel HorizontalAlignment='Center'>
                                <TextBlock Text='&#x1F3AF;' FontSize='28' Foreground='#00D9FF' HorizontalAlignment='Center' Margin='0,0,0,6'/>
                                <TextBlock Text='Detalhamento' FontSize='11' FontWeight='SemiBold' Foreground='#C8BADC' HorizontalAlignment='Center' TextAlignment='Center'/>
                            </StackPanel>
                        </Border>
                        <Border Name='navPreferencias' Cursor='Hand' Background='Transparent' Padding='0,12' Margin='0,0,0,2'>
                            <StackPanel HorizontalAlignment='Center'>
                                <TextBlock Text='&#x2699;' FontSize='28' Foreground='#00D9FF' HorizontalAlignment='Center' Margin='0,0,0,6'/>
                                <TextBlock Text='Preferências' FontSize='11' FontWeight='SemiBold' Foreground='#C8BADC' HorizontalAlignment='Center' TextAlignment='Center'/>
                            </StackPanel>
                        </Border>
                        <Border Name='navAjuda' Cursor='Hand' Background='Transparent' Padding='0,12' Margin='0,2,0,16'>
                            <StackPanel HorizontalAlignment='Center'>
                                <TextBlock Text='&#x2753;' FontSize='28' Foreground='#00D9FF' HorizontalAlignment='Center' Margin='0,0,0,6'/>
                                <TextBlock Text='Ajuda' FontSize='11' FontWeight='SemiBold' Foreground='#C8BADC' HorizontalAlignment='Center' TextAlignment='Center'/>
                            </StackPanel>
                        </Border>
                    </StackPanel>
                </StackPanel>
            </Border>

            <!-- ═══ CONTEUDO ═══ -->
            <Grid Grid.Column='1' Name='rightGrid'>
                <Grid.RowDefinitions>
                    <RowDefinition Height='0'/>   <!-- CABECALHO — escondido no compacto -->
                    <RowDefinition Height='*'/>
                    <RowDefinition Height='0'/>   <!-- RODAPE — escondido no compacto -->
                </Grid.RowDefinitions>

                <Border Grid.Row='0' Background='#FFFFFF' Name='headerBorder'
                        BorderBrush='#E5E8F0' BorderThickness='0,0,0,1'>
                    <Grid>
                        <Grid.ColumnDefinitions>
                            <ColumnDefinition Width='*'/>
                            <ColumnDefinition Width='Auto'/>
                        </Grid.ColumnDefinitions>
                        <StackPanel Grid.Column='0' Margin='28,18,16,18' VerticalAlignment='Center'>
                            <TextBlock Text='Configuração de Detalhamento'
                                       FontFamily='Segoe UI' FontSize='26' FontWeight='Bold'
                                       Foreground='#0F1B3D'/>
                            <TextBlock Text='Escolha a família, configure o mapeamento e valide o método de detalhamento.'
                                       FontFamily='Segoe UI' FontSize='12'
                                       Foreground='#6B7280' Margin='0,4,0,0'/>
                        </StackPanel>
                        <StackPanel Grid.Column='1' Orientation='Horizontal' VerticalAlignment='Center' Margin='0,0,14,0'>
                            <!-- (17/10, D-367/D-368) o Restaurar padroes UNICO, a esquerda do Importar: o MESMO XAML do
                                 PreferenciasViewer (RestaurarCabecalho.XamlBotao). Content COMPOSTO: nada atribui string. -->
                            " + Artemis.FrontEnd.Preferencias.RestaurarCabecalho.XamlBotao() + @"
                            <!-- (17/10, D-367) Importar/Exportar com o icone Path do PreferenciasViewer (D-165): com o glifo
                                 (7,4 DIP) o Restaurar ficava 17 DIP mais a direita nesta janela que no viewer.
                                 [SUPERSEDED 17/10] TextBlock com o glifo 2B06/2B07, FontSize 13 SemiBold, margem 0,0,6,0 -->
                            <Button Name='btnImportarLayout'
                                    Style='{StaticResource BtnPillOutline}'
                                    FontSize='12' Padding='14,8' Margin='0,0,8,0'>
                                <StackPanel Orientation='Horizontal'>
                                    <Path Data='M 8,2.5 L 8,10.5 M 4.8,7.5 L 8,10.5 L 11.2,7.5 M 2.5,9.5 L 2.5,13.5 L 13.5,13.5 L 13.5,9.5'
                                          Width='16' Height='16' Stretch='None'
                                          StrokeThickness='1.5' StrokeLineJoin='Round'
                                          StrokeStartLineCap='Round' StrokeEndLineCap='Round'
                                          Stroke='{Binding Foreground, RelativeSource={RelativeSource AncestorType=Button}}'
                                          Margin='0,0,6,0' VerticalAlignment='Center'/>
                                    <TextBlock Text='Importar Layout' VerticalAlignment='Center'/>
                                </StackPanel>
                            </Button>
                            <Button Name='btnExportarLayout'
                                    Style='{StaticResource BtnPillPrimary}'
                                    FontSize='12' Padding='14,8' Margin='0,0,20,0'>
                                <StackPanel Orientation='Horizontal'>
                                    <Path Data='M 8,10.5 L 8,2.5 M 4.8,5.5 L 8,2.5 L 11.2,5.5 M 2.5,9.5 L 2.5,13.5 L 13.5,13.5 L 13.5,9.5'
                                          Width='16' Height='16' Stretch='None'
                                          StrokeThickness='1.5' StrokeLineJoin='Round'
                                          StrokeStartLineCap='Round' StrokeEndLineCap='Round'
                                          Stroke='{Binding Foreground, RelativeSource={RelativeSource AncestorType=Button}}'
                                          Margin='0,0,6,0' VerticalAlignment='Center'/>
                                    <TextBlock Text='Exportar Layout' VerticalAlignment='Center'/>
                                </StackPanel>
                            </Button>
                            <Button Name='btnMinimizar' Content='&#x2500;'
                                    Style='{StaticResource BtnJanela}'
                                    Width='32' Height='32' FontSize='16' FontWeight='Bold'
                                    Foreground='#6B7280' Margin='0,0,4,0'/>
                            <Button Name='btnFecharJanela' Content='&#x2715;'
                                    Style='{StaticResource BtnFechar}'
                                    Width='32' Height='32' FontSize='14' FontWeight='Bold'
                                    Foreground='#6B7280'/>
                        </StackPanel>
                    </Grid>
                </Border>

                <Grid Grid.Row='1' Name='conteudoPrincipal'/>

                <Border Grid.Row='2' Background='#FFFFFF' BorderBrush='#E5E8F0' BorderThickness='0,1,0,0' Name='footerBorder'>
                    <StackPanel Orientation='Horizontal' HorizontalAlignment='Right' VerticalAlignment='Center' Margin='0,0,28,0'>
                        <Button Name='btnConfirmar'
                                Style='{StaticResource BtnPillPrimary}'
                                IsEnabled='True' FontSize='13' Padding='18,10' Margin='0,0,10,0'>
                            <StackPanel Orientation='Horizontal'>
                                <TextBlock Text='&#x1F4BE;' FontSize='13' Margin='0,0,8,0' VerticalAlignment='Center'/>
                                <TextBlock Text='Salvar como Modelo' VerticalAlignment='Center'/>
                            </StackPanel>
                        </Button>
                        <Button Name='btnCancelar' Content='Cancelar'
                                Style='{StaticResource BtnPillOutline}' FontSize='13' Padding='18,10'/>
                    </StackPanel>
                </Border>
            </Grid>

            <!-- ═══ BOTOES COMPACTOS (X e minimizar no canto) ═══ -->
            <StackPanel Grid.Column='1' Name='compactButtons'
                        Orientation='Horizontal' HorizontalAlignment='Right' VerticalAlignment='Top'
                        Margin='0,8,8,0'>
                <!--  cabecalho compacto e NAVY: minimizar usa a variante escura
                      (hover branco translucido). O fechar era Content='X' — a
                      LETRA X em Segoe UI Bold; as demais janelas usam o glifo
                      &#x2715;, mais fino e centrado.  -->
                <Button Name='btnMinCompact' Content='&#x2500;'
                        Style='{StaticResource BtnJanelaEscura}'
                        Width='28' Height='28' FontSize='14' FontWeight='Bold'
                        Foreground='#6080B0' Margin='0,0,2,0'/>
                <Button Name='btnCloseCompact' Content='&#x2715;'
                        Style='{StaticResource BtnFechar}'
                        Width='28' Height='28' FontSize='14' FontWeight='Bold'
                        Foreground='#6080B0'/>
            </StackPanel>

            <!-- ═══ LED CANVAS ═══ -->
        </Grid>
    </Border>
</Window>");

            // Parses the themed XAML into a Window. A malformed string throws here, and
            // construction fails.
            _window = (Window)XamlReader.Load(XmlReader.Create(new System.IO.StringReader(xaml)));
            Artemis.FrontEnd.Shared.RenderJanela.PorSoftware(_window);
            _rootBorder = _window.FindName("rootBorder") as Border;
            _mainGrid = _window.FindName("mainGrid") as Grid;
            _rightGrid = _window.FindName("rightGrid") as Grid;
            _conteudoPrincipal = _window.FindName("conteudoPrincipal") as Grid;
            _compactButtons = _window.FindName("compactButtons") as StackPanel;
            // The window has no chrome and a transparent background, so the rounded clip on
            // rootBorder has to follow every resize.
            _window.SizeChanged += (s, e) => _UpdateClip();

            _ConectarEventosSidebar();
            _ConectarBotoesJanela();
            _ConectarBotoesCompactos();

            // With no title bar, a left press anywhere not handled by a child control drags the
            // window. DragMove throws when the left button is no longer down, which the empty
            // catch absorbs.
            _window.MouseLeftButtonDown += (s, e) =>
            {
                try { _window.DragMove(); } catch { }
            };

            // This splash expands the window when its action fires. Once _splashPage has been
            // cleared, _CarregarConteudo builds a replacement with a different callback.
            _splashPage = new SplashPage(() => _ExpandToFull(), true);

            // Preferência de pular a splash: com ela marcada, a janela expande logo no Loaded.
            try
            {
                // Reads the skip-splash preference. The rest of this block only gathers
                // diagnostics about the settings file and never changes the decision: whether it
                // exists, its line count, whether the key text appears, sibling ui.cfg* files, and
                // the first eight lines.
                bool pularSplash = PreferenciasUI.Ler("splash_preferencias_oculto", false);
                string cfgUi = PreferenciasUI.Caminho;
                bool existe = false;
                bool temNoTextoBruto = false;
                int linhas = 0;
                try
                {
                    existe = File.Exists(cfgUi);
                    if (existe)
                    {
                        linhas = File.ReadAllLines(cfgUi).Length;
                        temNoTextoBruto = File.ReadAllText(cfgUi)
                            .IndexOf("splash_preferencias_oculto", StringComparison.OrdinalIgnoreCase) >= 0;
                    }
                }
                catch { }
                _Log("abertura: SPLASH_PREFERENCIAS=" + pularSplash + "  _isCompact="
                    + _isCompact + "  -> " + (pularSplash ? "PULA o splash" : "MOSTRA o splash"));
                _Log("   arquivo: " + cfgUi);
                try
                {
                    var fi_ = new FileInfo(cfgUi);
                    if (fi_.Exists)
                    {
                        _Log("   visto pelo plugin: " + fi_.Length + " bytes, mtime "
                            + fi_.LastWriteTime.ToString("HH:mm:ss.fff"));
                    }
                    foreach (string fc in Directory.GetFiles(Path.GetDirectoryName(cfgUi), "ui.cfg*"))
                    {
                        var fin_ = new FileInfo(fc);
                        _Log("   pasta: " + fin_.Name + "  " + fin_.Length + " bytes  "
                            + fin_.LastWriteTime.ToString("HH:mm:ss.fff"));
                    }
                    string[] linhasAgora = File.ReadAllLines(cfgUi);
                    for (int li = 0; li < linhasAgora.Length && li < 8; li++)
                    {
                        _Log("   [" + li + "] " + linhasAgora[li]);
                    }
                }
                catch { }
                // Compares the raw-text search with the parsed value. A present key read as true,
                // or an absent key read as false, is logged as matching. Any other pair is logged
                // as a cache read; for example, a key present with a false value also logs a
                // mismatch.
                _Log("   existe=" + existe + "  linhas=" + linhas + "  a chave esta NO TEXTO? "
                    + temNoTextoBruto + (temNoTextoBruto == pularSplash
                        ? "  (bate com a leitura)" : "  <<< NAO BATE: a leitura veio do CACHE"));
                // With the preference on, expansion waits for Loaded so the window is already laid
                // out. The _isCompact check avoids expanding twice if something expanded the
                // window earlier.
                if (pularSplash)
                {
                    _window.Loaded += (s, e) =>
                    {
                        _Log("Loaded: pulando o splash (preferencia marcada)");
                        if (_isCompact) { _ExpandToFull(); }
                    };
                }
            }
            catch (Exception exSplash)
            {
                _Log("abertura: falhou ao ler a preferencia — " + exSplash.Message);
            }
            // The splash is added even when it will be skipped; _ExpandToFull then replaces it
            // through _TrocarSecao.
            _conteudoPrincipal.Children.Add(_splashPage.GetContent());

            // Clipping now relies on the Width and Height fallback in _UpdateClip. The Loaded
            // handler clips again once ActualWidth and ActualHeight are real.
            _UpdateClip();

            _window.Loaded += (s, e) =>
            {
                _UpdateClip();
            };
        }

        // Geometria arredondada no conteudo, acompanhando o tamanho da janela
        private void _UpdateClip()
        {
            if (_rootBorder == null) return;
            double w = _rootBorder.ActualWidth;
            double h = _rootBorder.ActualHeight;
            // Before the first layout, ActualWidth and ActualHeight are 0, so the declared window
            // size is used: at startup the clip is Rect(0,0,430,660) with the same radius of 16 as
            // the XAML CornerRadius. When neither size is available, nothing is clipped yet.
            if (w <= 0 || h <= 0)
            {
                w = _window != null && !double.IsNaN(_window.Width) ? _window.Width : w;
                h = _window != null && !double.IsNaN(_window.Height) ? _window.Height : h;
            }
            if (w <= 0 || h <= 0) return;
            _rootBorder.Clip = new RectangleGeometry(new Rect(0, 0, w, h), 16, 16);
        }

        // Passa do modo compacto para a janela cheia, registrando no log o tempo de cada passo.
        private void _ExpandToFull()
        {
            _Log("_ExpandToFull chamado (era compacto? " + _isCompact + ")");
            var tInicio = DateTime.Now;
            var tPassoAnterior = tInicio;
            // Logs the milliseconds since the previous step and then moves the marker, so each
            // "[name]" line is the cost of that step alone. The TOTAL line measures from tInicio.
            Action<string> passo = nome =>
            {
                var outra = DateTime.Now;
                _Log("   [" + nome + "] " + (outra - tPassoAnterior).TotalMilliseconds.ToString("F1") + " ms");
                tPassoAnterior = outra;
            };

            // Cleared before anything else, so callbacks reached during expansion, such as the
            // splash action or the Loaded handler, see the full layout and do not expand again.
            // Dropping _splashPage makes a later Splash section build a new, non-compact splash.
            _isCompact = false;
            _splashPage = null;
            if (_compactButtons != null) _compactButtons.Visibility = Visibility.Collapsed;
            passo("preparo");
            // Gives the sidebar 96 DIPs, the header 100 and the footer 64, opening up the parts
            // the compact layout kept at zero.
            _mainGrid.ColumnDefinitions[0].Width = new GridLength(96); // sidebar
            _rightGrid.RowDefinitions[0].Height = new GridLength(100);  // header
            _rightGrid.RowDefinitions[2].Height = new GridLength(64);   // footer
            passo("sidebar+header+footer");

            // The theme is applied before the first section loads. The subscription that follows
            // makes later theme changes repaint too; the Closed handler removes it.
            _AplicarTema();
            passo("tema");
            ArtemisTheme.TemaChanged += _AplicarTema;
            _TrocarSecao("Familias");
            passo("trocar secao (Familias)");

            _StartSidebarLogoAnimation();
            passo("animacao do logo");

            // Tries to resize to 1320x820 centred through RevitWindowCentering. When that returns
            // false, the window is sized directly and centred on the primary screen. On a
            // 1920x1080 screen, for example, Left=(1920-1320)/2=300 and Top=(1080-820)/2=130.
            if (!Artemis.FrontEnd.Shared.RevitWindowCentering.RedimensionarECentralizar(_window, 1320, 820))
            {
                _window.Width = 1320;
                _window.Height = 820;
                _window.Left = (System.Windows.SystemParameters.PrimaryScreenWidth - 1320) / 2;
                _window.Top = (System.Windows.SystemParameters.PrimaryScreenHeight - 820) / 2;
                _Log("   (fallback: RedimensionarECentralizar nao pode ser usado)");
            }
            passo("resize+recentrar");

            _UpdateClip();
            passo("clip");
            _Log("   TOTAL " + (DateTime.Now - tInicio).TotalMilliseconds.ToString("F1") + " ms");

            var tFim = DateTime.Now;
            // Queued at Loaded priority, so it runs only after the dispatcher has processed the
            // layout changes above. It logs how long that took.
            _window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                new Action(() => { _Log("   ate o 1o quadro apos expandir: "
                    + (DateTime.Now - tFim).TotalMilliseconds.ToString("F1") + " ms"); }));
        }

        private void _AplicarTema()
        {
            // Repaints the chrome from ArtemisTheme. It runs at expansion and on every TemaChanged
            // while the window is open, and it returns at once if rootBorder was never found.
            if (_rootBorder == null) return;
            _rootBorder.Background = ArtemisTheme.FundoJanelaBrush;

            if (_window.FindName("sidebarBorder") is Border sb) sb.Background = ArtemisTheme.SidebarBrush;

            if (_window.FindName("headerBorder") is Border hb)
            {
                hb.Background = ArtemisTheme.CabecalhoBrush;
                hb.BorderBrush = ArtemisTheme.BordaBrush;
                if (hb.Child is Grid g)
                {
                    foreach (UIElement el in g.Children)
                    {
                        if (el is StackPanel sp)
                        {
                            foreach (UIElement child in sp.Children)
                            {
                                if (child is TextBlock tb)
                                {
                                    // Header text colour depends on font size. The 26pt title gets
                                    // the heading brush and the 12pt subtitle gets the secondary
                                    // brush; bold text between 11 and 20 keeps its colour.
                                    if (tb.FontSize >= 20) tb.Foreground = ArtemisTheme.TextoCabecalhoBrush;
                                    else if (tb.FontSize >= 11 && tb.FontSize < 20 && tb.FontWeight != FontWeights.Bold)
                                        tb.Foreground = ArtemisTheme.TextoCabecalhoSubBrush;
                                }
                            }
                        }
                    }
                }
            }

            if (_window.FindName("footerBorder") is Border fb)
            {
                fb.Background = ArtemisTheme.FundoRodapeBrush;
                fb.BorderBrush = ArtemisTheme.BordaRodapeBrush;
            }

            if (_conteudoPrincipal != null) _conteudoPrincipal.Background = ArtemisTheme.FundoJanelaBrush;

            if (_window.FindName("btnConfirmar") is Button btnConf)
            {
                if (ArtemisTheme.IsEscuro)
                {
                    btnConf.Background = ArtemisTheme.BotaoPrimarioBrush;
                    btnConf.Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = ArtemisTheme.AccentGlowColor,
                        BlurRadius = 18,
                        ShadowDepth = 0,
                        Opacity = 0.65
                    };
                }
            }
            if (_window.FindName("btnCancelar") is Button btnCanc)
            {
                if (ArtemisTheme.IsEscuro)
                {
                    btnCanc.Background = ArtemisTheme.FundoCardBrush;
                    btnCanc.Foreground = ArtemisTheme.TextoCorpoBrush;
                }
            }

            if (_window.FindName("btnImportarLayout") is Button btnImp)
            {
                btnImp.Background = ArtemisTheme.FundoCardBrush;
                btnImp.Foreground = ArtemisTheme.IsEscuro ? ArtemisTheme.AccentBrush : ArtemisTheme.BotaoPrimarioBrush;
                btnImp.BorderBrush = ArtemisTheme.IsEscuro ? ArtemisTheme.AccentBrush : ArtemisTheme.BordaBrush;
            }
            if (_window.FindName("btnExportarLayout") is Button btnExp)
            {
                btnExp.Background = ArtemisTheme.BotaoPrimarioBrush;
                btnExp.Foreground = Brushes.White;
            }
            Artemis.FrontEnd.Preferencias.RestaurarCabecalho.Repintar(
                _window.FindName("btnRestaurarPadroes") as Button);

            // As páginas já montadas guardam as brushes antigas: descarta e remonta a seção atual.
            // Com alterações não salvas na janela, as páginas são mantidas como estão.
            if (_alterouNestaJanela) return;
            // Calls FamiliasPage.EsquecerPaginas with null and then clears every page field.
            // _CarregarConteudo rebuilds only the section on screen with the new brushes; other
            // pages are rebuilt when next visited.
            try { Artemis.FrontEnd.Familias.FamiliasPage.EsquecerPaginas(null); } catch { }
            _familiasPage = null;
            _detalhamentoPage = null;
            _preferenciasPage = null;
            _ajudaPage = null;
            _splashPage = null;
            if (!string.IsNullOrEmpty(_secaoAtual)) _CarregarConteudo(_secaoAtual);
            // A rebuilt page starts afresh, so focused mode navigates to the focused section
            // again.
            if (_focado && _preferenciasPage != null && _secaoAtual == "Preferencias") _preferenciasPage.IrParaSecao(_focoSecao);
        }

        private void _StartSidebarLogoAnimation()
        {
            // Makes the logo float. Five keyframe tracks drive a scale, skew, translate and rotate
            // group whose centre (30,30) is the middle of the 60x60 logo images. It returns
            // silently if logoGrid is missing.
            var logoGrid = _window.FindName("logoGrid") as Grid;
            if (logoGrid == null) return;
            var scaleT = new ScaleTransform(1.0, 1.0, 30, 30);
            var skewT = new SkewTransform(0, 0, 30, 30);
            var translateT = new TranslateTransform(0, 0);
            var rotateT = new RotateTransform(0, 30, 30);
            var tg = new TransformGroup();
            // The order of the group matters. The PropertyPaths below address children by index (0
            // scale, 1 skew, 2 translate, 3 rotate), so reordering these Add calls retargets the
            // animations.
            tg.Children.Add(scaleT); tg.Children.Add(skewT); tg.Children.Add(translateT); tg.Children.Add(rotateT);
            logoGrid.RenderTransform = tg;
            // ScaleX pulses 1 → 0.78 → 1 → 0.78 → 1 over 5.7 s with ease-in-out splines, and the
            // skew track runs over the same period.
            var sbx = new DoubleAnimationUsingKeyFrames();
            sbx.Duration = TimeSpan.FromSeconds(5.7);
            sbx.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(0.0)));
            sbx.KeyFrames.Add(new SplineDoubleKeyFrame(0.78, KeyTime.FromPercent(0.25), new KeySpline(0.4, 0, 0.6, 1)));
            sbx.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(0.5), new KeySpline(0.4, 0, 0.6, 1)));
            sbx.KeyFrames.Add(new SplineDoubleKeyFrame(0.78, KeyTime.FromPercent(0.75), new KeySpline(0.4, 0, 0.6, 1)));
            sbx.KeyFrames.Add(new SplineDoubleKeyFrame(1.0, KeyTime.FromPercent(1.0), new KeySpline(0.4, 0, 0.6, 1)));
            var sby = new DoubleAnimationUsingKeyFrames();
            sby.Duration = TimeSpan.FromSeconds(5.7);
            sby.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(0.0)));
            sby.KeyFrames.Add(new SplineDoubleKeyFrame(-4, KeyTime.FromPercent(0.25), new KeySpline(0.4, 0, 0.6, 1)));
            sby.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(0.5), new KeySpline(0.4, 0, 0.6, 1)));
            sby.KeyFrames.Add(new SplineDoubleKeyFrame(4, KeyTime.FromPercent(0.75), new KeySpline(0.4, 0, 0.6, 1)));
            sby.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(1.0), new KeySpline(0.4, 0, 0.6, 1)));
            // Translate X drifts 3 DIPs each way over 7.3 s, translate Y rises 4 DIPs over 4.1 s,
            // and the rotation swings ±3 degrees over 6.5 s.
            var spx = new DoubleAnimationUsingKeyFrames();
            spx.Duration = TimeSpan.FromSeconds(7.3);
            spx.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(0.0)));
            spx.KeyFrames.Add(new SplineDoubleKeyFrame(3, KeyTime.FromPercent(0.25), new KeySpline(0.3, 0, 0.7, 1)));
            spx.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(0.5), new KeySpline(0.3, 0, 0.7, 1)));
            spx.KeyFrames.Add(new SplineDoubleKeyFrame(-3, KeyTime.FromPercent(0.75), new KeySpline(0.3, 0, 0.7, 1)));
            spx.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(1.0), new KeySpline(0.3, 0, 0.7, 1)));
            var spy = new DoubleAnimationUsingKeyFrames();
            spy.Duration = TimeSpan.FromSeconds(4.1);
            spy.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(0.0)));
            spy.KeyFrames.Add(new SplineDoubleKeyFrame(-4, KeyTime.FromPercent(0.5), new KeySpline(0.4, 0, 0.6, 1)));
            spy.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(1.0), new KeySpline(0.4, 0, 0.6, 1)));
            var rot = new DoubleAnimationUsingKeyFrames();
            rot.Duration = TimeSpan.FromSeconds(6.5);
            rot.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(0.0)));
            rot.KeyFrames.Add(new SplineDoubleKeyFrame(-3, KeyTime.FromPercent(0.25), new KeySpline(0.4, 0, 0.6, 1)));
            rot.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(0.5), new KeySpline(0.4, 0, 0.6, 1)));
            rot.KeyFrames.Add(new SplineDoubleKeyFrame(3, KeyTime.FromPercent(0.75), new KeySpline(0.4, 0, 0.6, 1)));
            rot.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(1.0), new KeySpline(0.4, 0, 0.6, 1)));
            // The storyboard lasts as long as its longest child, 7.3 s. Shorter tracks finish and
            // hold their end value, which equals their start value, until the whole storyboard
            // repeats forever.
            var sb = new System.Windows.Media.Animation.Storyboard();
            sb.RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever;
            System.Windows.Media.Animation.Storyboard.SetTarget(sbx, logoGrid);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(sbx, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            sb.Children.Add(sbx);
            System.Windows.Media.Animation.Storyboard.SetTarget(sby, logoGrid);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(sby, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(SkewTransform.AngleY)"));
            sb.Children.Add(sby);
            System.Windows.Media.Animation.Storyboard.SetTarget(spx, logoGrid);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(spx, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.X)"));
            sb.Children.Add(spx);
            System.Windows.Media.Animation.Storyboard.SetTarget(spy, logoGrid);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(spy, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.Y)"));
            sb.Children.Add(spy);
            System.Windows.Media.Animation.Storyboard.SetTarget(rot, logoGrid);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(rot, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(RotateTransform.Angle)"));
            sb.Children.Add(rot);
            sb.Begin(logoGrid, true);

            // The glow blur radius moves from 12 to 30 over 3.2 s and reverses, a 6.4 s cycle
            // repeated forever. It is skipped if the glow image or its drop shadow is missing.
            var glowEffect = (_window.FindName("logoGlow") as Image)?.Effect as System.Windows.Media.Effects.DropShadowEffect;
            if (glowEffect != null)
            {
                glowEffect.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.BlurRadiusProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(12, 30, TimeSpan.FromSeconds(3.2))
                    {
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
                    });
            }
        }

        /// <summary>
        /// Wires the compact-card buttons: minimise, a help button inserted before minimise that
        /// asks for the tutorial of the current section, and close. Close goes through _AoFechar
        /// with origin Janela.
        /// </summary>
        private void _ConectarBotoesCompactos()
        {
            if (_window.FindName("btnMinCompact") is Button btnMin) btnMin.Click += (s, e) => _window.WindowState = WindowState.Minimized;
            Artemis.FrontEnd.Ajuda.BotaoAjudaJanela.InserirAntes(
                _window.FindName("btnMinCompact") as Button, () => _window, () => _TutorialDaSecao());
            if (_window.FindName("btnCloseCompact") is Button btnClose) btnClose.Click += (s, e) => _window.Close();
        }

        /// <summary>
        /// Maps the current section to a tutorial id: Familias gives "fam", Detalhamento gives
        /// "pref", and any other value, including Preferencias, Splash, Ajuda or null, gives
        /// "prefjan". The help lambdas call it at click time, so it follows section changes.
        /// </summary>
        private string _TutorialDaSecao() { return _secaoAtual == "Familias" ? "fam" : _secaoAtual == "Detalhamento" ? "pref" : "prefjan"; }

        private void _ConectarBotoesJanela()
        {
            if (_window.FindName("btnMinimizar") is Button btnMin)
            {
                btnMin.Click += (s, e) => _window.WindowState = WindowState.Minimized;
            }

            Artemis.FrontEnd.Ajuda.BotaoAjudaJanela.InserirAntes(
                _window.FindName("btnMinimizar") as Button, () => _window, () => _TutorialDaSecao());
            if (_window.FindName("btnFecharJanela") is Button btnClose)
            {
                btnClose.Click += (s, e) => _window.Close();
            }

            Button btnConfirm = _window.FindName("btnConfirmar") as Button;
            Button btnCancel = _window.FindName("btnCancelar") as Button;
            Button btnImportar = _window.FindName("btnImportarLayout") as Button;
            Button btnExportar = _window.FindName("btnExportarLayout") as Button;

            // Save button. A failure shows the message and keeps the window open with the dirty
            // flag unchanged. In focused mode, success closes with origin Concluir so _AoFechar
            // does not prompt again; otherwise a toast confirms the save.
            if (btnConfirm != null)
                btnConfirm.Click += (s, e) =>
                {
                    try
                    {
                        _SalvarTudo("Salvar como Modelo");
                    }
                    catch (Exception ex)
                    {
                        DialogHelper.Aviso("Não foi possível salvar", ex.Message, true, _window);
                        return;
                    }
                    // Na Focada o botão conclui e fecha a janela, sem toast.
                    if (_focado) { _origemFechamento = OrigemFechamento.Concluir; _window.Close(); return; }
                    _MostrarToastSalvo();
                };

            // Cancel button. The origin is set before Close so _AoFechar lets the close through
            // without asking, and unsaved family pages are discarded first.
            if (btnCancel != null)
                btnCancel.Click += (s, e) =>
                {
                    _origemFechamento = OrigemFechamento.Cancelar;
                    _DescartarPaginasNaoSalvas("Cancelar");
                    _window.Close();
                };

            _window.Closing += _AoFechar;
            // On Closed, the theme subscription is removed so the static event no longer refers to
            // this window. Both preview caches are released, each in its own try so one failure
            // does not skip the other.
            _window.Closed += (s, e) =>
            {
                ArtemisTheme.TemaChanged -= _AplicarTema;
                try
                {
                    Artemis.FrontEnd.Detalhamento.PreviasDetalhamento.Liberar();
                }
                catch { }
                try
                {
                    Artemis.FrontEnd.Familias.TagAcessorio.PreviewDensidadeAcessorio.Liberar();
                }
                catch { }
            };

            // Change watching is attached once, to the content grid. Pages swapped in later are
            // still covered because their events route up through it.
            _VigiarAlteracoes();

            if (btnImportar != null)
                btnImportar.Click += (s, e) => _OnImportarLayout();

            _btnRestaurarCabecalho = _window.FindName("btnRestaurarPadroes") as Button;
            if (_btnRestaurarCabecalho != null)
                _btnRestaurarCabecalho.Click += (s, e) => _OnRestaurarCabecalho();

            // Export gathers values from the pages and from the preferencias.cfg on disk, then
            // hands them to ExportarLayout. Any exception shows an error whose details hold the
            // type, the message and the stack trace for reporting.
            if (btnExportar != null)
                btnExportar.Click += (s, e) =>
                {
                    try
                    {
                        Dictionary<string, string> valores = _ColetarParaExportar(Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "Artemis", "preferencias.cfg"));
                        Artemis.FrontEnd.Dialogs.ExportarLayout.Executar(_window, _doc, valores, _Log, null);
                    }
                    catch (Exception ex)
                    {
                        var opcoes = new OpcoesAviso();
                        opcoes.Detalhes = ex.GetType().Name + ": " + ex.Message + "\n\n" + ex.StackTrace;
                        DialogoAviso.Erro(_window,
                            "O pacote pode não ter sido gerado, ou ter ficado incompleto. Tente exportar de novo. Se o erro se repetir, copie os detalhes abaixo para relatar o problema.",
                            "Não foi possível exportar o layout", opcoes);
                    }
                };
        }

        /// <summary>
        /// Builds the export map in three layers. Preferencias page values come first, Detalhamento
        /// page values overwrite them, and keys from the cfg on disk fill in only where neither
        /// page owns the key. A key shown on both pages takes the Detalhamento value, and a key
        /// known to no page takes the disk value. If the Detalhamento page failed to read its cfg,
        /// its keys are not claimed, so their disk values are exported.
        /// </summary>
        internal Dictionary<string, string> _ColetarParaExportar(string cfgDisk)
        {
            _EnsurePreferenciasPage();
            Dictionary<string, string> valores = _preferenciasPage.ColetarValores();
            if (_detalhamentoPage == null)
            {
                // Creating the page here lets export include Detalhamento values even when that
                // section was never opened. The page needs the Revit document.
                _detalhamentoPage = new DetalhamentoPage(_doc);
            }
            _LigarDetalhamentoTubo();
            var chavesDetalhamento = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (_detalhamentoPage.CargaDoCfgFalhou)
            {
                _Log("exportar: o Detalhamento abriu sem ler o cfg - as chaves dele vao do disco, nao da tela (fabrica)");
            }
            else
            {
                foreach (KeyValuePair<string, string> kv in _detalhamentoPage.ColetarValores())
                {
                    valores[kv.Key] = kv.Value;
                    chavesDetalhamento.Add(kv.Key);
                }
            }
            // Errors reading the disk cfg are swallowed, and export continues with the page values
            // alone.
            try
            {
                if (File.Exists(cfgDisk))
                {
                    var chavesPreferencias = new HashSet<string>(
                        _preferenciasPage.GetTodasPreferencias().Keys, StringComparer.OrdinalIgnoreCase);
                    foreach (KeyValuePair<string, string> kv in _LerCfg(cfgDisk))
                    {
                        if (!chavesPreferencias.Contains(kv.Key) && !chavesDetalhamento.Contains(kv.Key))
                        {
                            valores[kv.Key] = kv.Value;
                        }
                    }
                }
            }
            catch { }
            return valores;
        }

        /// <summary>
        /// Wraps the import so any failure is logged and shown with details instead of escaping
        /// from the click handler.
        /// </summary>
        private void _OnImportarLayout()
        {
            try
            {
                _OnImportarLayoutCore();
            }
            catch (Exception ex)
            {
                _Log("importar: FALHOU: " + ex.GetType().Name + ": " + ex.Message);
                var opcoes = new OpcoesAviso();
                opcoes.Detalhes = ex.GetType().Name + ": " + ex.Message + "\n\n" + ex.StackTrace;
                DialogoAviso.Erro(_window,
                    "Tente importar de novo. Se o erro se repetir, copie os detalhes abaixo para relatar o problema.",
                    "Não foi possível importar o layout", opcoes);
            }
        }

        /// <summary>
        /// Opens the library dialog owned by this window, with the same native owner fallback as
        /// ShowDialog. It returns quietly when the dialog is cancelled or no layout is chosen. The
        /// dialog's LembrarUso is passed on as the merge callback.
        /// </summary>
        private void _OnImportarLayoutCore()
        {
            var dlg = Artemis.FrontEnd.Dialogs.ExportImportDialog.ParaImportarDaBiblioteca();
            dlg.Owner = _window;
            try
            {
                var helper = new WindowInteropHelper(dlg);
                if (dlg.Owner == null && helper.Owner == IntPtr.Zero)
                {
                    helper.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                }
            }
            catch { }
            if (dlg.ShowDialog() != true || dlg.LayoutEscolhido == null) return;
            _Log("importar: layout '" + dlg.LayoutEscolhido.Nome + "' (" + dlg.SelectedKeys.Count + " chave(s) marcada(s))");
            _AplicarImportacao(dlg.LayoutEscolhido.CaminhoArquivo, dlg.SelectedKeys, dlg.LembrarUso);
        }

        /// <summary>
        /// Hands the whole import to ImportarLayout.Aplicar with three hooks: a provider that
        /// creates the Preferencias page on demand, the caller's merge callback, and a completion
        /// step. The completion step drops the families and detailing pages, which still hold
        /// pre-import values, reloads the config and shows Preferencias.
        /// </summary>
        private void _AplicarImportacao(string arquivo, ICollection<string> marcadas, Action aoMesclar = null)
        {
            Artemis.FrontEnd.Dialogs.ImportarLayout.Aplicar(_window, _doc, arquivo, marcadas,
                () =>
                {
                    _EnsurePreferenciasPage();
                    return _preferenciasPage;
                },
                aoMesclar,
                () =>
                {
                    try { Artemis.FrontEnd.Familias.FamiliasPage.EsquecerPaginas(null); } catch { }
                    _familiasPage = null;
                    _detalhamentoPage = null;
                    Artemis.FrontEnd.Shared.ArtemisConfig.Recarregar();
                    _TrocarSecao("Preferencias");
                },
                _Log);
        }

        /// <summary>
        /// Keeps only the ticked keys that exist in the file map, compared case-insensitively. Keys
        /// that occur more than once in the cfg file are also collected as raw lines: a ticked key
        /// written three times adds three "key=value" entries to linhasMulti, while a key written
        /// once stays only in selecionadas. The selection then goes through session
        /// re-identification, the elevation migration and factory-group marking before it is merged
        /// into the page that pagina returns.
        /// </summary>
        internal static Dictionary<string, string> _MesclarChavesMarcadas(string cfgPath,
            Dictionary<string, string> chavesArquivo, IEnumerable<string> marcadas, Func<PreferenciasPage> pagina)
        {
            var selecionadas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string chave in marcadas)
            {
                if (chavesArquivo.ContainsKey(chave)) selecionadas[chave] = chavesArquivo[chave];
            }
            var linhasMulti = new List<string>();
            try
            {
                foreach (string chave in marcadas)
                {
                    List<string> valores = _LerLinhasMultiValorDe(cfgPath, chave);
                    if (valores != null && valores.Count > 1)
                    {
                        foreach (string v in valores) linhasMulti.Add(chave + "=" + v);
                    }
                }
            }
            catch (Exception) { }
            selecionadas = _ReidentificarSessoesAoImportar(chavesArquivo, selecionadas, linhasMulti);
            Artemis.FrontEnd.Shared.ArtemisConfig.MigrarElevacaoD312DoLayout(chavesArquivo, selecionadas);
            PadraoFabrica.MarcarGruposImportados(selecionadas);
            pagina().MergeFromDictionary(selecionadas, linhasMulti);
            return selecionadas;
        }

        private static void _PersistirSidecarTemplates(string rvtOrigem)
        {
            Artemis.FrontEnd.Familias.Actions.PersistirSidecarTemplates.Copiar(rvtOrigem);
        }

        /// <summary>
        /// Extracts the package into a new temp folder named with a GUID and returns its path; the
        /// caller owns the folder and must delete it. The first .cfg and the first .rvt found
        /// anywhere inside are reported, in enumeration order. A package with no .cfg, a bad zip or
        /// any extraction error deletes the folder and rethrows.
        /// </summary>
        internal static string _DesempacotarImport(string pacotePath, out string cfgPath, out string rvtSidecar)
        {
            cfgPath = null;
            rvtSidecar = null;
            string pasta = Path.Combine(Path.GetTempPath(), "Artemis_import_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            try
            {
                ZipFile.ExtractToDirectory(pacotePath, pasta);
                foreach (string arq in Directory.GetFiles(pasta, "*.*", SearchOption.AllDirectories))
                {
                    string ext = Path.GetExtension(arq).ToLowerInvariant();
                    if (ext == ".cfg" && cfgPath == null) cfgPath = arq;
                    else if (ext == ".rvt" && rvtSidecar == null) rvtSidecar = arq;
                }
                if (cfgPath == null)
                    throw new FileNotFoundException("Pacote nao contem preferencias.cfg.");
            }
            catch
            {
                try { Directory.Delete(pasta, true); } catch { }
                throw;
            }
            return pasta;
        }

        /// <summary>
        /// Re-identifies Tag de Tubo sessions in the selection against the current cfg on disk and
        /// logs each report line. If that throws, the selection is returned unchanged so the import
        /// continues.
        /// </summary>
        internal static Dictionary<string, string> _ReidentificarSessoesAoImportar(
            Dictionary<string, string> chavesArquivo, Dictionary<string, string> selecionadas, List<string> linhasMulti)
        {
            try
            {
                var relatorio = new List<string>();
                Dictionary<string, string> resultado = SessoesTagTubo.ReidentificarAoImportar(
                    chavesArquivo, selecionadas, _LerCfg(Artemis.FrontEnd.Shared.ArtemisConfig.CaminhoArquivo),
                    linhasMulti, relatorio);
                foreach (string linha in relatorio) _Log("importar: sessao da Tag de Tubo " + linha);
                return resultado;
            }
            catch (Exception ex)
            {
                _Log("importar: reidentificar sessoes da Tag de Tubo FALHOU: " + ex.GetType().Name + ": " + ex.Message);
                return selecionadas;
            }
        }

        /// <summary>
        /// Parses a key=value cfg into a case-insensitive map. Blank lines and lines whose first
        /// character is '#' are skipped, a line needs at least one character before its first '=',
        /// and the key and value are trimmed. " a = b=c " gives a → "b=c", "=x" is skipped, and a
        /// repeated key keeps its last value. A missing file gives an empty map, and a read error
        /// returns whatever was added before it.
        /// </summary>
        internal static Dictionary<string, string> _LerCfg(string caminho)
        {
            var valores = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(caminho)) return valores;
            try
            {
                foreach (string linha in CfgTexto.LerLinhas(caminho))
                {
                    if (string.IsNullOrWhiteSpace(linha) || linha.StartsWith("#")) continue;
                    int igual = linha.IndexOf('=');
                    if (igual >= 1)
                        valores[linha.Substring(0, igual).Trim()] = linha.Substring(igual + 1).Trim();
                }
            }
            catch { }
            return valores;
        }

        /// <summary>
        /// Returns every value written for one key in the user's preferencias.cfg, in file order,
        /// so a key that repeats keeps all its lines. Matching ignores leading whitespace and case,
        /// and the value is not trimmed: for key "k", "  K=a b " yields "a b ". "kx=1" does not
        /// match because the prefix includes '='.
        /// </summary>
        internal static List<string> _LerLinhasMultiValor(string chave)
        {
            var valores = new List<string>();
            string cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Artemis", "preferencias.cfg");
            if (!File.Exists(cfg)) return valores;
            try
            {
                string prefixo = chave + "=";
                foreach (string linha in CfgTexto.LerLinhas(cfg))
                {
                    if (linha == null) continue;
                    string limpa = linha.TrimStart();
                    if (limpa.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase))
                        valores.Add(limpa.Substring(prefixo.Length));
                }
            }
            catch { }
            return valores;
        }

        /// <summary>
        /// Reads the same way as _LerLinhasMultiValor, but from any cfg path. A missing file or a
        /// read error leaves the list empty or partial.
        /// </summary>
        private static List<string> _LerLinhasMultiValorDe(string caminho, string chave)
        {
            var valores = new List<string>();
            if (!File.Exists(caminho)) return valores;
            try
            {
                string prefixo = chave + "=";
                foreach (string linha in CfgTexto.LerLinhas(caminho))
                {
                    if (linha == null) continue;
                    string limpa = linha.TrimStart();
                    if (limpa.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase))
                        valores.Add(limpa.Substring(prefixo.Length));
                }
            }
            catch { }
            return valores;
        }

        /// <summary>
        /// Replaces every line of one key in the user's preferencias.cfg with the lines that key
        /// has in arquivoOrigem. Other lines keep their order, the new lines go at the end, and the
        /// folder is created if it is missing. A source without the key removes the key from the
        /// target.
        /// </summary>
        private static void _ImportarLinhasMultiValor(string arquivoOrigem, string chave)
        {
            List<string> novos = _LerLinhasMultiValorDe(arquivoOrigem, chave);
            string cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Artemis", "preferencias.cfg");
            string pasta = Path.GetDirectoryName(cfg);
            if (!Directory.Exists(pasta)) Directory.CreateDirectory(pasta);
            var linhas = new List<string>();
            string prefixo = chave + "=";
            if (File.Exists(cfg))
            {
                foreach (string linha in CfgTexto.LerLinhas(cfg))
                {
                    if (!(linha == null ? "" : linha.TrimStart()).StartsWith(prefixo, StringComparison.OrdinalIgnoreCase))
                        linhas.Add(linha);
                }
            }
            foreach (string v in novos) linhas.Add(chave + "=" + v);
            CfgTexto.GravarLinhas(cfg, linhas);
        }

        /// <summary>
        /// Saves each page created in this window, in a fixed order: Preferencias, then
        /// Detalhamento, then Famílias. It then reloads the shared config and starts the family and
        /// preview follow-ups. An exception from a page reaches the caller after the overlay is
        /// closed and the timing logged. Pages never opened are skipped, so their stored values are
        /// not rewritten.
        /// </summary>
        private void _SalvarTudo(string origem = "Salvar como Modelo")
        {
            _paginasGravadas.Clear();
            global::CriarVistas.OverlayCarregando overlay = null;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try { overlay = global::CriarVistas.OverlayCarregando.Abrir(_window); }
            catch { overlay = null; }
            long msAbrir = sw.ElapsedMilliseconds;
            bool ok = false;
            try
            {
                if (_preferenciasPage != null)
                {
                    _preferenciasPage.Salvar();
                    _paginasGravadas.Add("Preferências");
                }
                if (_detalhamentoPage != null)
                {
                    _detalhamentoPage.Salvar();
                    _paginasGravadas.Add("Detalhamento");
                }
                if (_familiasPage != null)
                {
                    _familiasPage.Salvar();
                    _paginasGravadas.Add("Famílias");
                }
                Artemis.FrontEnd.Shared.ArtemisConfig.Recarregar();
                _GuardarFamiliasDoPadrao(origem);
                _GuardarPreviasDoPadrao(origem);
                // Reached only when every step above returned, so Confirmar and the clean state
                // never reflect a partial save.
                Confirmar = true;
                ok = true;
                _alterouNestaJanela = false;
            }
            finally
            {
                if (overlay != null)
                {
                    try { overlay.Dispose(); } catch { }
                }
                _Log("salvar (" + origem + "): " + sw.ElapsedMilliseconds + " ms (Abrir do veu " + msAbrir
                    + " ms + 3 paginas + Recarregar)" + (ok ? "" : " - FALHOU (excecao)"));
            }
        }

        /// <summary>
        /// Reads the Revit version number on the UI thread; it is empty without a document or on
        /// error. The preview step then runs on the thread pool, so saving does not wait for it,
        /// and its output lines and failures go only to the log.
        /// </summary>
        private void _GuardarPreviasDoPadrao(string origem)
        {
            string ano = "";
            try
            {
                if (_doc != null) ano = _doc.Application.VersionNumber ?? "";
            }
            catch { ano = ""; }
            Task.Run(() =>
            {
                try
                {
                    foreach (string linha in Artemis.FrontEnd.Familias.Actions.PreviasNoSalvarAction.Executar(ano, "salvar (" + origem + ")"))
                    {
                        _Log("salvar (" + origem + "): " + linha);
                    }
                }
                catch (Exception ex)
                {
                    _Log("salvar (" + origem + "): [PREVIAS] FALHOU: " + ex.GetType().Name + ": " + ex.Message);
                }
            });
        }

        /// <summary>
        /// When the family step can be scheduled for idle time, it returns at once and logs later.
        /// Otherwise it runs now and asks the families page to recalculate. Errors are logged and
        /// not rethrown, so a family failure does not fail the save.
        /// </summary>
        private void _GuardarFamiliasDoPadrao(string origem)
        {
            try
            {
                if (Artemis.FrontEnd.Familias.Actions.GuardarFamiliasDoPadraoAction.AgendarNoOcioso(_doc,
                    l => _Log("salvar (" + origem + ", no ocioso): " + l)))
                {
                    return;
                }
                Artemis.FrontEnd.Familias.Actions.ResultadoGuarda resultado =
                    Artemis.FrontEnd.Familias.Actions.GuardarFamiliasDoPadraoAction.Execute(_doc, null, null);
                _Log("salvar (" + origem + "): " + resultado.Linha);
                if (_familiasPage != null) _familiasPage.RecalcularAtualizarPadrao("salvar");
            }
            catch (Exception ex)
            {
                _Log("salvar (" + origem + "): [FAMILIAS] guardar FALHOU: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Closes started from the footer pass straight through, as do windows where no editing
        /// page was created or no change was recorded. Otherwise the user chooses Save, Don't save
        /// or Back. Back cancels the close, and Don't save discards unsaved family pages. Save runs
        /// _SalvarTudo; if it fails, the close is cancelled and the message lists the pages already
        /// written.
        /// </summary>
        private void _AoFechar(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_origemFechamento != OrigemFechamento.Janela) return;
            if (_preferenciasPage == null && _detalhamentoPage == null && _familiasPage == null) return;
            if (!_alterouNestaJanela)
            {
                _Log("fechar: nada alterado nesta janela - fecha sem perguntar");
                return;
            }
            DialogHelper.EscolhaSalvar escolha = DialogHelper.PerguntarSalvar("Salvar as alterações?",
                "Você está fechando sem salvar o preset. O que deseja fazer com as alterações feitas nesta janela?",
                "Salvar", "Não salvar", "Voltar", _window);
            if (escolha == DialogHelper.EscolhaSalvar.Voltar)
            {
                e.Cancel = true;
                return;
            }
            if (escolha == DialogHelper.EscolhaSalvar.NaoSalvar)
            {
                _DescartarPaginasNaoSalvas("fechar -> Nao salvar");
                return;
            }
            try
            {
                _SalvarTudo("fechar -> Salvar");
            }
            catch (Exception ex)
            {
                e.Cancel = true;
                // If Preferências saved and Detalhamento then threw, _paginasGravadas holds only
                // "Preferências", and the message says the save stopped after it.
                string texto = _paginasGravadas.Count == 0
                    ? "As alterações NÃO foram salvas e a janela continua aberta, com tudo o que você digitou."
                    : "A gravação parou no meio: passaram por " + string.Join(", ", _paginasGravadas)
                        + " (confira-as), e o restante NÃO foi salvo. A janela continua aberta, com tudo o que você digitou.";
                DialogHelper.Aviso("Não foi possível salvar", texto + "\n\n" + ex.Message, true, _window);
            }
        }

        // Marca a janela como alterada no primeiro gesto do usuário que pode mudar algum valor.
        private void _VigiarAlteracoes()
        {
            // Handlers are registered with handledEventsToo set to true, so clicks and keys
            // already handled by controls inside the pages still count. A click on any button in
            // the content marks the window, even a button that changes nothing.
            if (_conteudoPrincipal == null) return;
            _conteudoPrincipal.AddHandler(ButtonBase.ClickEvent,
                new RoutedEventHandler((s, e) => _MarcarAlterado("clique", e.OriginalSource)), true);
            _conteudoPrincipal.AddHandler(UIElement.PreviewTextInputEvent,
                new TextCompositionEventHandler((s, e) =>
                {
                    if (e.OriginalSource is TextBoxBase) _MarcarAlterado("digitacao", e.OriginalSource);
                }), true);
            _conteudoPrincipal.AddHandler(Keyboard.PreviewKeyDownEvent,
                new KeyEventHandler((s, e) =>
                {
                    // Only editing keys count: Backspace, Delete, Ctrl+V and Ctrl+X, with Ctrl as
                    // the only modifier. Ordinary characters arrive through PreviewTextInput
                    // instead.
                    bool edita = e.Key == Key.Back || e.Key == Key.Delete
                        || (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control)
                        || (e.Key == Key.X && Keyboard.Modifiers == ModifierKeys.Control);
                    if (edita && e.OriginalSource is TextBoxBase)
                        _MarcarAlterado("tecla " + e.Key, e.OriginalSource);
                }), true);
            // A selection change counts only when it looks user-made: a ComboBox with its dropdown
            // open, keyboard focus inside the selector, or the mouse pressed over it. Tab switches
            // are ignored, and so is a selection set by code while none of these conditions hold.
            _conteudoPrincipal.AddHandler(Selector.SelectionChangedEvent,
                new SelectionChangedEventHandler((s, e) =>
                {
                    var seletor = e.OriginalSource as Selector;
                    if (seletor == null || seletor is TabControl) return;
                    var combo = seletor as ComboBox;
                    bool peloUsuario = (combo != null && combo.IsDropDownOpen)
                        || seletor.IsKeyboardFocusWithin
                        || (seletor.IsMouseOver && Mouse.LeftButton == MouseButtonState.Pressed);
                    if (peloUsuario) _MarcarAlterado("escolha em " + seletor.GetType().Name, seletor);
                }), true);
            _conteudoPrincipal.AddHandler(DragDrop.DropEvent,
                new DragEventHandler((s, e) => _MarcarAlterado("arrastar", e.OriginalSource)), true);
        }

        /// <summary>
        /// Only the first gesture sets the flag and is logged; later ones return at once.
        /// </summary>
        private void _MarcarAlterado(string gesto, object origem)
        {
            if (_alterouNestaJanela) return;
            _alterouNestaJanela = true;
            try
            {
                _Log("alteracao possivel nesta janela: " + gesto + " (" + (origem != null ? origem.GetType().Name : "?") + ")");
            }
            catch { }
        }

        /// <summary>
        /// Only the families page has unsaved pages to discard. A failure is just logged, so the
        /// close or cancel still goes ahead.
        /// </summary>
        private void _DescartarPaginasNaoSalvas(string origem)
        {
            if (_familiasPage == null) return;
            try
            {
                _familiasPage.DescartarPaginasNaoSalvas(origem);
            }
            catch (Exception ex)
            {
                _Log("fechar sem salvar (" + origem + "): descarte das paginas FALHOU: " + ex.Message);
            }
        }

        /// <summary>
        /// Shows a green banner at the top of the content for 2.5 s, using a DispatcherTimer that
        /// stops itself on its first tick. A section switch clears the grid and removes the banner
        /// sooner.
        /// </summary>
        private void _MostrarToastSalvo()
        {
            var toast = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E7A3A")),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(20, 10, 20, 10),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 8, 0, 0),
                Child = new TextBlock
                {
                    Text = "✔  Modelo salvo com sucesso!",
                    Foreground = Brushes.White,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold
                }
            };
            if (_conteudoPrincipal == null) return;
            _conteudoPrincipal.Children.Add(toast);
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            timer.Tick += (ts, te) =>
            {
                _conteudoPrincipal.Children.Remove(toast);
                timer.Stop();
            };
            timer.Start();
        }

        /// <summary>
        /// The logo tile opens Splash, and each other tile opens the section of the same name.
        /// These names have to match the cases in _CarregarConteudo and the "nav"+section lookup in
        /// _AtualizarVisualSidebar.
        /// </summary>
        private void _ConectarEventosSidebar()
        {
            if (_window.FindName("navLogo") is Border navLogo)
                navLogo.MouseLeftButtonDown += (s, e) => _TrocarSecao("Splash");
            if (_window.FindName("navFamilias") is Border navFamilias)
                navFamilias.MouseLeftButtonDown += (s, e) => _TrocarSecao("Familias");
            if (_window.FindName("navDetalhamento") is Border navDetalhamento)
                navDetalhamento.MouseLeftButtonDown += (s, e) => _TrocarSecao("Detalhamento");
            if (_window.FindName("navPreferencias") is Border navPreferencias)
                navPreferencias.MouseLeftButtonDown += (s, e) => _TrocarSecao("Preferencias");
            if (_window.FindName("navAjuda") is Border navAjuda)
                navAjuda.MouseLeftButtonDown += (s, e) => _TrocarSecao("Ajuda");
        }

        /// <summary>
        /// _secaoAtual is set first because _CarregarConteudo, the restore button refresh and the
        /// tutorial mapping all read it.
        /// </summary>
        private void _TrocarSecao(string secao)
        {
            _secaoAtual = secao;
            _AtualizarVisualSidebar(secao);
            _CarregarConteudo(secao);
            _AtualizarBotaoRestaurar();
        }

        /// <summary>
        /// Resets the four section tiles to inactive, then highlights "nav"+secao. Splash has no
        /// such tile, so nothing is highlighted. Every tile keeps a 4-DIP left border whether
        /// active or not, so only colours change and the content does not shift. The active fill
        /// fades from full alpha at 0 to 128 at 0.6 and to transparent at 1, in (20,100,190) for
        /// the dark theme or (30,80,160) for the light one.
        /// </summary>
        private void _AtualizarVisualSidebar(string secao)
        {
            bool escuro = ArtemisTheme.IsEscuro;
            Brush textoInativo = escuro ? ArtemisTheme.NavTextoBrush : new SolidColorBrush(Color.FromRgb(176, 196, 232));
            Brush iconeInativo = escuro ? ArtemisTheme.AccentBrush : new SolidColorBrush(Color.FromRgb(176, 196, 232));
            byte r = escuro ? (byte)20 : (byte)30;
            byte g = escuro ? (byte)100 : (byte)80;
            byte b = escuro ? (byte)190 : (byte)160;
            var fundoAtivo = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
            fundoAtivo.GradientStops.Add(new GradientStop(Color.FromArgb(255, r, g, b), 0));
            fundoAtivo.GradientStops.Add(new GradientStop(Color.FromArgb(128, r, g, b), 0.6));
            fundoAtivo.GradientStops.Add(new GradientStop(Color.FromArgb(0, r, g, b), 1));
            fundoAtivo.Freeze();
            Brush textoAtivo = Brushes.White;
            Brush iconeAtivo = Brushes.White;
            var bordaAtiva = new SolidColorBrush(Color.FromRgb(111, 179, 255));

            foreach (string nome in new[] { "navFamilias", "navDetalhamento", "navPreferencias", "navAjuda" })
            {
                if (!(_window.FindName(nome) is Border nav)) continue;
                nav.Background = Brushes.Transparent;
                nav.BorderBrush = Brushes.Transparent;
                nav.BorderThickness = new Thickness(4, 0, 0, 0);
                // Expects the icon at child 0 and the label at child 1, as in the XAML. A tile
                // with fewer children only gets its background and border changed.
                if (nav.Child is StackPanel sp && sp.Children.Count > 1)
                {
                    if (sp.Children[0] is TextBlock icone) icone.Foreground = iconeInativo;
                    if (sp.Children[1] is TextBlock texto) texto.Foreground = textoInativo;
                }
            }

            if (_window.FindName("nav" + secao) is Border ativo)
            {
                ativo.Background = fundoAtivo;
                ativo.BorderBrush = bordaAtiva;
                ativo.BorderThickness = new Thickness(4, 0, 0, 0);
                if (ativo.Child is StackPanel sp && sp.Children.Count > 1)
                {
                    if (sp.Children[0] is TextBlock icone) icone.Foreground = iconeAtivo;
                    if (sp.Children[1] is TextBlock texto) texto.Foreground = textoAtivo;
                }
            }
        }

        /// <summary>
        /// Shows one section in the content grid, reusing cached pages; an unknown section leaves
        /// the grid empty. The families page callbacks are reassigned on every visit, so they
        /// always point at this window.
        /// </summary>
        private void _CarregarConteudo(string secao)
        {
            if (_conteudoPrincipal == null) return;
            _conteudoPrincipal.Children.Clear();
            // For any section other than Familias and Splash, calls
            // FamiliasPage.DescartarCarimboExecute with a message naming the section shown.
            if (secao != "Familias" && secao != "Splash")
            {
                Artemis.FrontEnd.Familias.FamiliasPage.DescartarCarimboExecute(
                    "a janela mostrou '" + secao + "' antes da pagina de Familias");
            }
            switch (secao)
            {
                case "Splash":
                    // A splash rebuilt after expansion gets a callback that switches to Familias,
                    // while one built in compact mode still expands the window.
                    if (_splashPage == null)
                    {
                        _splashPage = new SplashPage(() =>
                        {
                            if (_isCompact) { _ExpandToFull(); return; }
                            _TrocarSecao("Familias");
                        }, _isCompact);
                    }
                    _conteudoPrincipal.Children.Add(_splashPage.GetContent());
                    break;
                case "Familias":
                    if (_familiasPage == null) _familiasPage = new FamiliasPage(_doc, _window);
                    _familiasPage.AoRestaurarTudo = _RestaurarTudo;
                    _familiasPage.AoMudarParte = _AtualizarBotaoRestaurar;
                    _conteudoPrincipal.Children.Add(_familiasPage.GetContent());
                    break;
                case "Detalhamento":
                    if (_detalhamentoPage == null) _detalhamentoPage = new DetalhamentoPage(_doc);
                    _LigarDetalhamentoTubo();
                    _conteudoPrincipal.Children.Add(_detalhamentoPage.GetContent());
                    break;
                case "Preferencias":
                    _EnsurePreferenciasPage();
                    _conteudoPrincipal.Children.Add(_preferenciasPage.GetContent());
                    break;
                case "Ajuda":
                    if (_ajudaPage == null) _ajudaPage = new AjudaPage();
                    _conteudoPrincipal.Children.Add(_ajudaPage.GetContent());
                    break;
            }
        }

        /// <summary>
        /// The provider returns null until the families page exists. In focused mode there is no
        /// jump to the Tag de Tubo tab, because navigation is locked.
        /// </summary>
        private void _LigarDetalhamentoTubo()
        {
            if (_detalhamentoPage == null) return;
            _detalhamentoPage.ProvedorSessoesTubo = () =>
                _familiasPage == null ? null : _familiasPage.SessoesTagTuboNaTela();
            _detalhamentoPage.AoAbrirTagTubo = _focado ? null : new Action(() =>
            {
                _TrocarSecao("Familias");
                if (_familiasPage != null) _familiasPage.AbrirAba("TagTubo");
            });
        }

        /// <summary>
        /// Creates the Preferencias page once and applies the focused lock only at creation. Its
        /// callbacks are rewired on every call, and focused mode gets no restore-all action.
        /// </summary>
        private void _EnsurePreferenciasPage()
        {
            if (_preferenciasPage == null)
            {
                _preferenciasPage = new PreferenciasPage(_doc);
                if (_focado)
                {
                    _preferenciasPage.NavBloqueada = true;
                    _preferenciasPage.DisciplinaSelecionada = _focoSigla;
                }
            }
            _preferenciasPage.AoRestaurarPadroes = () =>
                Artemis.FrontEnd.Familias.Actions.CarregarFamiliasPadraoAction.Execute(_doc);
            _preferenciasPage.AoRestaurarTudo = _focado ? null : new Action(_RestaurarTudo);
            _preferenciasPage.AoMudarSecao = _AtualizarBotaoRestaurar;
        }

        /// <summary>Parte em foco que o botão "Restaurar padrões" do cabeçalho restaura;
        /// as demais seções não têm o que restaurar.</summary>
        private IParteRestauravel _ParteRestauravelAtual()
        {
            // Splash, Ajuda and null give null. A page field can also still be null for a section
            // whose page was dropped and not yet rebuilt.
            switch (_secaoAtual)
            {
                case "Familias": return _familiasPage;
                case "Detalhamento": return _detalhamentoPage;
                case "Preferencias": return _preferenciasPage;
                default: return null;
            }
        }

        /// <summary>
        /// Skipped while a restore is running. The button is looked up lazily because it comes from
        /// the spliced markup and may not be cached yet. The last argument allows restore-all, and
        /// it is false in focused mode.
        /// </summary>
        private void _AtualizarBotaoRestaurar()
        {
            if (_restaurandoCabecalho) return;
            if (_btnRestaurarCabecalho == null && _window != null)
            {
                _btnRestaurarCabecalho = _window.FindName("btnRestaurarPadroes") as Button;
            }
            Artemis.FrontEnd.Preferencias.RestaurarCabecalho.Atualizar(
                _btnRestaurarCabecalho, _ParteRestauravelAtual(), !_focado);
        }

        /// <summary>
        /// Does nothing without a restorable part, or while a restore is running. When AbrePopup
        /// declines, the button is only refreshed. Otherwise the warning text comes from the
        /// Preferencias page if it exists, or else from the cfg; a failure there drops the warning.
        /// Any result other than Cancelar marks the window changed, and the button is refreshed in
        /// every case.
        /// </summary>
        private void _OnRestaurarCabecalho()
        {
            IParteRestauravel parte = _ParteRestauravelAtual();
            if (parte == null || _restaurandoCabecalho) return;
            if (!Artemis.FrontEnd.Preferencias.RestaurarCabecalho.AbrePopup(parte, !_focado))
            { _AtualizarBotaoRestaurar(); return; }

            _restaurandoCabecalho = true;
            var resultado = EscolhaRestaurar.Cancelar;
            try
            {
                string aviso = null;
                try
                {
                    if (_preferenciasPage != null) aviso = _preferenciasPage.AvisoDoTudo();
                    else aviso = Artemis.FrontEnd.Preferencias.PreferenciasPage.AvisoDisciplinasDoCfg();
                }
                catch { aviso = null; }
                resultado = RestaurarCabecalho.PerguntarEAplicar(parte, _focado ? (Action)null : _RestaurarTudo,
                    aviso, _window);
                _Log("[RESTAURAR] cabecalho: parte " + RestaurarCabecalho.Descrever(parte) + " -> " + resultado);
            }
            catch (Exception ex)
            {
                _Log("[RESTAURAR] cabecalho FALHOU: " + ex.GetType().Name + ": " + ex.Message);
                DialogHelper.Aviso("Restaurar padrões", "Não foi possível restaurar:\n" + ex.Message, true, _window);
            }
            finally
            {
                _restaurandoCabecalho = false;
            }
            if (resultado != EscolhaRestaurar.Cancelar) _MarcarAlterado("restaurar padroes (" + resultado + ")", _btnRestaurarCabecalho);
            _AtualizarBotaoRestaurar();
        }

        // Restaura todas as preferências ao padrão de fábrica e atualiza as páginas abertas.
        private void _RestaurarTudo()
        {
            // Collects the keys of every Preferencias section and removes them from the cfg. If
            // that throws, a warning is shown and nothing else changes. Otherwise the config is
            // reloaded, the page forgets the restored keys, the default families reload, and any
            // existing families and detailing pages adjust in memory, each step guarded
            // separately.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            _EnsurePreferenciasPage();
            System.Collections.Generic.HashSet<string> chaves;
            int removidas;
            try
            {
                chaves = _preferenciasPage.ChavesDeTodasAsSecoes();
                removidas = RestaurarPadroesCfg.Aplicar(
                    RestaurarPadroesCfg.CaminhoCfg, EscolhaRestaurar.Tudo, null, chaves);
            }
            catch (Exception ex)
            {
                _Log("[RESTAURAR] TUDO falhou antes de gravar: " + ex.GetType().Name + ": " + ex.Message);
                DialogHelper.Aviso("Restaurar padrões", "Não foi possível restaurar as preferências:\n" + ex.Message, true, _window);
                return;
            }
            Artemis.FrontEnd.Shared.ArtemisConfig.Recarregar();
            try { _preferenciasPage.EsquecerChavesRestauradas(chaves); } catch { }
            try { Artemis.FrontEnd.Familias.Actions.CarregarFamiliasPadraoAction.Execute(_doc); } catch { }
            bool familiasMantida = _familiasPage != null;
            if (familiasMantida)
            {
                try
                {
                    _familiasPage.AposRestaurarTudo();
                }
                catch (Exception ex)
                {
                    _Log("[RESTAURAR] TUDO: regras das Tags na tela: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            if (_detalhamentoPage != null)
            {
                try
                {
                    _detalhamentoPage.AposRestaurarTudo();
                }
                catch (Exception ex)
                {
                    _Log("[RESTAURAR] TUDO: interruptores das sessoes no Detalhamento: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            // Summarises the removed-line count, the key count and the last lines reported by
            // RestaurarPadroesCfg. {5} appears before {4} in the text, but string.Format resolves
            // placeholders by index, so the elapsed milliseconds still go at the end.
            _Log(string.Format(
                "[RESTAURAR] TUDO: {0} linha(s) removida(s) do cfg; chaves das Preferencias={1}; FamiliasPage mantida={2} (regras e familia das 3 tags na memoria -> fabrica/RaltaTix); {3}; {5}; Tag de Tubo -> padrao D-284 (copia antes: {6}); {4} ms",
                removidas,
                chaves.Count,
                familiasMantida,
                RestaurarPadroesCfg.UltimaLinhaUi ?? "ui.cfg: ?",
                sw.ElapsedMilliseconds,
                RestaurarPadroesCfg.UltimaLinhaExportar ?? "exportar_pranchas.cfg: ?",
                RestaurarPadroesCfg.UltimaCopiaTagTubo ?? "nenhuma"));
        }
    }
}
