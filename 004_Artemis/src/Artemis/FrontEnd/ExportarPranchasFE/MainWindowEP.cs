/*
 * Builds and runs a borderless WPF dialog for exporting Revit sheets to PDF and DWG. Its layout is
 * loaded from XAML strings at runtime, and the named elements are then wired to handlers in code.
 * The window opens in a compact 380×540 splash state with an animated trail of LED dots circling
 * its edge. Expanding it widens the window, reveals the sidebar, header and footer, and shows the
 * export page; the sidebar then swaps that page with the configuration page inside one content
 * grid. The export page keeps a list of SheetItem entries in step with checkboxes, a selection
 * counter and a live filename preview. On export, the chosen options are copied into one
 * ExportSettings instance, PdfExporter and DwgExporter run in turn behind an optional progress
 * window, and a summary dialog reports each format's outcome.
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
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Xml;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.ExportarPranchas.Splash;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.TelaCarregamento;
using ExportarPranchas;
using WpfColor     = System.Windows.Media.Color;
using WpfColors    = System.Windows.Media.Colors;
using WpfColorConv = System.Windows.Media.ColorConverter;
using Grid         = System.Windows.Controls.Grid;
using Ellipse      = System.Windows.Shapes.Ellipse;

namespace Artemis.FrontEnd.ExportarPranchasFE
{
    /// <summary>
    /// Janela do Exportar Pranchas — UI completa em C#/WPF.
    /// </summary>
    public class MainWindowEP
    {
        /// <summary>
        /// Created in _Initialize from XAML; every other member reaches named elements through it,
        /// so _Initialize must run before anything else touches the UI.
        /// </summary>
        private Window _window;
        private readonly Document _doc;
        /// <summary>
        /// One entry per sheet passed to the constructor, in the same order. The checkboxes,
        /// counter, preview and export all read IsSelected from here, so this list is the single
        /// record of the selection.
        /// </summary>
        private readonly List<SheetItem> _items;
        /// <summary>
        /// A single instance reused by every export from this window. Each export overwrites its
        /// fields from the configuration controls, and switch arms that meet an unknown index keep
        /// whatever value it already held.
        /// </summary>
        private readonly ExportSettings _settings = new ExportSettings();

        // Referências de UI
        private Grid _mainGrid;
        /// <summary>
        /// Its row 0 (header) and row 2 (footer) start at height 0 and are opened by _ExpandToFull.
        /// </summary>
        private Grid _rightGrid;
        /// <summary>
        /// Outer rounded frame; its Clip is rebuilt by _UpdateClip on every size change.
        /// </summary>
        private Border _rootBorder;
        /// <summary>
        /// Minimize/close overlay used in compact mode, where the header row that holds the regular
        /// buttons has zero height.
        /// </summary>
        private StackPanel _compactButtons;
        /// <summary>
        /// Holds the LED dots drawn by _StartBorderLED; it is emptied and hidden when the window
        /// expands.
        /// </summary>
        private Canvas _ledCanvas;
        /// <summary>
        /// Created on the first switch to the splash section and kept for later switches.
        /// </summary>
        private SplashPageEP _splashPage;

        // Conteúdo principal (injetado dinamicamente)
        private Grid _conteudoPrincipal;
        /// <summary>
        /// Built once and re-added on each navigation, so control state such as checkbox values and
        /// folder text survives switching sections.
        /// </summary>
        private Grid _exportPage;
        private Grid _configPage;

        // Controles da página Exportar
        private StackPanel _sheetListPanel;
        /// <summary>
        /// Rebuilt from scratch by _UpdatePreview whenever the pattern or the selection changes.
        /// </summary>
        private StackPanel _previewPanel;
        /// <summary>
        /// Its Checked/Unchecked handlers show or hide the matching options panel, and
        /// _ExecutarExportacao reads it to decide which exporters run.
        /// </summary>
        private CheckBox _chkPdf;
        private CheckBox _chkDwg;
        /// <summary>
        /// Passed to PdfExporter as the separate-files flag; the DWG export has no counterpart.
        /// </summary>
        private CheckBox _chkPdfSeparados;
        /// <summary>
        /// Free text that _BrowseFolder can fill from a folder picker; the export only checks that
        /// it is not blank when its format is selected.
        /// </summary>
        private TextBox _txtPdfFolder;
        private TextBox _txtDwgFolder;
        /// <summary>
        /// Read-only in the UI, so it changes only from code: the initial pattern, or the result of
        /// the naming dialog.
        /// </summary>
        private TextBox _txtPattern;
        /// <summary>
        /// Visibility is toggled by _chkPdf, and the DWG panel likewise by _chkDwg.
        /// </summary>
        private Border _pdfOptionsPanel;
        private Border _dwgOptionsPanel;
        /// <summary>
        /// Shows the selected count against the total; see _UpdateContador.
        /// </summary>
        private TextBlock _txtContador;

        // Controles da página Configurações
        private ComboBox _cmbPdfProcessamento;
        private ComboBox _cmbPdfQualidade;
        private ComboBox _cmbPdfCor;
        private ComboBox _cmbPdfZoom;
        private ComboBox _cmbDwgVersao;
        private ComboBox _cmbDwgUnidade;
        private ComboBox _cmbDwgCor;
        private ComboBox _cmbDwgSolido;
        /// <summary>
        /// The cleanup checkboxes are copied into the shared ExportSettings flags on each export
        /// and apply to both formats.
        /// </summary>
        private CheckBox _chkHideScope;
        private CheckBox _chkHideRef;
        private CheckBox _chkHideCrop;
        private CheckBox _chkHideTags;
        private CheckBox _chkReplaceHalf;
        private CheckBox _chkMaskLines;

        /// <summary>
        /// True while the window is in its 380×540 splash layout; _ExpandToFull clears it once and
        /// nothing sets it back.
        /// </summary>
        private bool _isCompact = true;

        /// <summary>
        /// Set to true once an export run finishes, even when a format failed; callers can read it
        /// after ShowDialog returns.
        /// </summary>
        public bool ExecutouExportacao { get; private set; }

        /// <summary>
        /// Every sheet starts selected, and the whole UI is built here, so the window is ready
        /// before ShowDialog. A null list throws from Select.
        /// </summary>
        public MainWindowEP(Document doc, List<ViewSheet> pranchas)
        {
            _doc = doc;
            _items = pranchas.Select(p => new SheetItem { Sheet = p, IsSelected = true }).ToList();
            _Initialize();
        }

        // ══════════════════════════════════════════════════════════════════
        // API PÚBLICA
        // ══════════════════════════════════════════════════════════════════

        public void ShowDialog()
        {
            // Blocks until the window closes through either close button or Cancel; exporting does
            // not close it.
            _window.ShowDialog();
        }

        // ══════════════════════════════════════════════════════════════════
        // INICIALIZAÇÃO
        // ══════════════════════════════════════════════════════════════════

        private void _Initialize()
        {
            // The root XAML is parsed first so that the FindName calls below can resolve the
            // window's named elements.
            var xamlReader = XmlReader.Create(new StringReader(_BuildRootXaml()));
            _window = (Window)XamlReader.Load(xamlReader);

            // ── Encontrar elementos nomeados ─────────────────────────────
            _rootBorder        = _window.FindName("rootBorder") as Border;
            // Names are looked up in the window's own name scope, which covers only elements of
            // the root XAML; the pages built below have separate scopes.
            _mainGrid          = _window.FindName("mainGrid") as Grid;
            _rightGrid         = _window.FindName("rightGrid") as Grid;
            _conteudoPrincipal = _window.FindName("conteudoPrincipal") as Grid;
            _compactButtons    = _window.FindName("compactButtons") as StackPanel;
            // The LED canvas spans both columns, so it covers the whole compact window while the
            // sidebar column is zero-width.
            _ledCanvas         = _window.FindName("ledCanvas") as Canvas;

            // ── Construir páginas ────────────────────────────────────────
            _exportPage = _BuildExportPage();
            // Both pages must exist before _TrocarSecao runs, since it adds them to the content
            // grid. Building the export page also fills the sheet list, counter and preview.
            _configPage = _BuildConfigPage();

            // ── Conectar navegação da sidebar ────────────────────────────
            _ConectarSidebar();

            // ── Conectar botões do cabeçalho ─────────────────────────────
            _ConectarBotoesJanela();

            // ── Conectar botões do modo compacto ─────────────────────────
            _ConectarBotoesCompacto();

            // ── Arrastar janela ──────────────────────────────────────────
            _window.MouseLeftButtonDown += (s, e) => { try { _window.DragMove(); } catch { } };
            // Keeps the rounded clip matching the border as the window grows from compact to full
            // size.
            _rootBorder.SizeChanged += (s, e) => _UpdateClip();

            // ── Inicia em modo Splash (modo compacto + LED drift) ────────
            _TrocarSecao("Splash");

            // LED border animation starts after window is loaded
            _window.Loaded += (s, e) => _StartBorderLED();
        }

        // ══════════════════════════════════════════════════════════════════
        // XAML BUILDERS
        // ══════════════════════════════════════════════════════════════════

        /// <summary>
        /// Janela raiz 380×540 em modo compacto (usado pelo splash).
        /// </summary>
        private string _BuildRootXaml()
        {
            // The window starts in the compact layout: the sidebar column has width 0 and the
            // header and footer rows height 0, so only the content grid and the overlays show. WPF
            // requires WindowStyle None when AllowsTransparency is true, and the transparent
            // background lets only the rounded border paint. The shared style resources are
            // spliced into Window.Resources, which must define the BtnVerde and BtnCinza keys or
            // loading fails.
            return @"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        Title='Artemis — Exportar Pranchas'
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

            <!-- ══════════════════════════════════════════════════════
                 SIDEBAR — visivel apenas no modo completo
            ══════════════════════════════════════════════════════ -->
            <Border Grid.Column='0' Background='#494949' SnapsToDevicePixels='True'>
                <StackPanel>
                    <!-- Logo com animacao Euler Disk -->
                    <Border Name='navLogo' Padding='0,14,0,16' Cursor='Hand' ClipToBounds='False'>
                        <Grid Name='sidebarLogoGrid' HorizontalAlignment='Center'>
                            <Image Source='pack://application:,,,/Artemis.Core;component/Imagens/Logotipo/IconLightBlue.png'
                                   Width='56' Height='56' Opacity='1.0'/>
                            <Image Name='sidebarLogoGlow'
                                   Source='pack://application:,,,/Artemis.Core;component/Imagens/Logotipo/IconLightBlue.png'
                                   Width='56' Height='56'>
                                <Image.Effect>
                                    <DropShadowEffect Color='#00D9FF' ShadowDepth='0' BlurRadius='15' Opacity='1'/>
                                </Image.Effect>
                            </Image>
                        </Grid>
                    </Border>

                    <Border Height='2' Background='#00D9FF' Margin='10,0,10,24' Opacity='0.9' CornerRadius='0.5'/>

                    <StackPanel VerticalAlignment='Center'>

                        <!-- Botao: Exportar -->
                        <Border Name='navExportar' Cursor='Hand' Background='#00839E' Padding='0,12' Margin='0,30,0,2'>
                            <StackPanel HorizontalAlignment='Center'>
                                <TextBlock Text='&#x1F4E4;' FontSize='28' Foreground='#00D9FF' HorizontalAlignment='Center' Margin='0,0,0,6'/>
                                <TextBlock Text='Exportar' FontSize='11' FontWeight='SemiBold' Foreground='White' HorizontalAlignment='Center' TextAlignment='Center'/>
                            </StackPanel>
                        </Border>

                        <!-- Botao: Configuracao -->
                        <Border Name='navConfiguracao' Cursor='Hand' Background='Transparent' Padding='0,12' Margin='0,0,0,2'>
                            <StackPanel HorizontalAlignment='Center'>
                                <TextBlock Text='&#x2699;' FontSize='28' Foreground='#00D9FF' HorizontalAlignment='Center' Margin='0,0,0,6'/>
                                <TextBlock Text='Configurar' FontSize='11' FontWeight='SemiBold' Foreground='#C8BADC' HorizontalAlignment='Center' TextAlignment='Center'/>
                            </StackPanel>
                        </Border>
                    </StackPanel>
                </StackPanel>
            </Border>

            <!-- ══════════════════════════════════════════════════════
                 CONTEUDO PRINCIPAL
            ══════════════════════════════════════════════════════ -->
            <Grid Grid.Column='1' Name='rightGrid'>
                <Grid.RowDefinitions>
                    <RowDefinition Height='0'/>
                    <RowDefinition Height='*'/>
                    <RowDefinition Height='0'/>
                </Grid.RowDefinitions>

                <!-- Cabecalho azul -->
                <Border Grid.Row='0' Background='#1E50A0'>
                    <Grid>
                        <Grid.ColumnDefinitions>
                            <ColumnDefinition Width='*'/>
                            <ColumnDefinition Width='Auto'/>
                        </Grid.ColumnDefinitions>
                        <StackPanel Grid.Column='0' Margin='16,6' HorizontalAlignment='Center'>
                            <TextBlock Name='lblTituloHeader'
                                       Text='Exportar Pranchas'
                                       FontSize='15' FontWeight='Bold' Foreground='White'
                                       FontFamily='Segoe UI' HorizontalAlignment='Center'/>
                            <TextBlock Text='Selecione as pranchas e configure a exportacao'
                                       FontSize='10' Foreground='#B0CCFF' Margin='2,1,0,0'
                                       HorizontalAlignment='Center' FontFamily='Segoe UI'/>
                        </StackPanel>
                        <StackPanel Grid.Column='1' Orientation='Horizontal'
                                    VerticalAlignment='Center' Margin='0,0,12,0'>
                            <Button Name='btnMinimizar' Content='&#x2500;'
                                    Width='30' Height='30' FontSize='14' FontWeight='Bold'
                                    Background='Transparent' Foreground='White'
                                    BorderThickness='0' Cursor='Hand' Margin='0,0,4,0'/>
                            <Button Name='btnFecharJanela' Content='X'
                                    Width='30' Height='30' FontSize='14' FontWeight='Bold'
                                    Background='Transparent' Foreground='White'
                                    BorderThickness='0' Cursor='Hand'/>
                        </StackPanel>
                    </Grid>
                </Border>

                <!-- Area de conteudo (paginas injetadas via codigo) -->
                <Grid Grid.Row='1' Name='conteudoPrincipal' Background='#F0F2F8'/>

                <!-- Rodape -->
                <Border Grid.Row='2' Background='#E8EAF0' BorderBrush='#C8D0E0' BorderThickness='0,1,0,0'>
                    <StackPanel Orientation='Horizontal' HorizontalAlignment='Right'
                                VerticalAlignment='Center' Margin='0,0,14,0'>
                        <Button Name='btnExportar' Content='EXPORTAR'
                                Style='{StaticResource BtnVerde}'
                                FontSize='13' Padding='22,8' Margin='0,0,10,0'/>
                        <Button Name='btnCancelar' Content='Cancelar'
                                Style='{StaticResource BtnCinza}'
                                FontSize='13' Padding='14,8'/>
                    </StackPanel>
                </Border>
            </Grid>

            <!-- Botoes modo compacto (overlay canto superior direito) -->
            <StackPanel Grid.Column='0' Grid.ColumnSpan='2' Name='compactButtons'
                        Orientation='Horizontal'
                        HorizontalAlignment='Right' VerticalAlignment='Top'
                        Margin='0,10,12,0'>
                <Button Name='btnMinCompact' Content='&#x2500;'
                        Width='28' Height='28' FontSize='13' FontWeight='Bold'
                        Background='Transparent' Foreground='#99FFFFFF'
                        BorderThickness='0' Cursor='Hand' Margin='0,0,2,0'/>
                <Button Name='btnCloseCompact' Content='X'
                        Width='28' Height='28' FontSize='13' FontWeight='Bold'
                        Background='Transparent' Foreground='#99FFFFFF'
                        BorderThickness='0' Cursor='Hand'/>
            </StackPanel>

            <!-- LED border (modo compacto) -->
            <Canvas Grid.Column='0' Grid.ColumnSpan='2' Name='ledCanvas' IsHitTestVisible='False'/>
        </Grid>
    </Border>
</Window>";
        }

        /// <summary>
        /// Loads the export page from its own XAML, binds its controls to fields and handlers, then
        /// fills the sheet list, counter and preview. The loaded grid is its own name scope, so its
        /// elements are found with grid.FindName rather than on the window.
        /// </summary>
        private Grid _BuildExportPage()
        {
            // The namespace declarations are needed on the root because XamlReader parses this
            // string standalone. The PDF panel starts visible and the DWG panel collapsed, which
            // matches the checkboxes' initial states because the visibility handlers react only to
            // later changes.
            string xaml = @"
<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
      xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
      Margin='18,16,18,0'>
    <Grid.ColumnDefinitions>
        <ColumnDefinition Width='290'/>
        <ColumnDefinition Width='*'/>
    </Grid.ColumnDefinitions>

    <!-- ── COLUNA ESQUERDA: Lista de Pranchas ── -->
    <StackPanel Grid.Column='0' Margin='0,0,14,0'>
        <TextBlock Text='Pranchas' FontSize='13' FontWeight='SemiBold'
                   Foreground='#1E3A6A' FontFamily='Segoe UI' Margin='0,0,0,6'/>
        <StackPanel Orientation='Horizontal' Margin='0,0,0,6'>
            <Button Name='btnSelectAll' Content='Todas'
                    Background='#D0D8EC' Foreground='#1E3A6A'
                    BorderThickness='0' Padding='10,3' FontSize='10'
                    FontWeight='SemiBold' Cursor='Hand' Margin='0,0,6,0'/>
            <Button Name='btnDeselectAll' Content='Nenhuma'
                    Background='#D0D8EC' Foreground='#1E3A6A'
                    BorderThickness='0' Padding='10,3' FontSize='10'
                    FontWeight='SemiBold' Cursor='Hand'/>
        </StackPanel>
        <Border BorderBrush='#C0C8DC' BorderThickness='1' CornerRadius='5'
                Background='White' Height='460'>
            <ScrollViewer VerticalScrollBarVisibility='Auto'>
                <StackPanel Name='sheetListPanel' Margin='4'/>
            </ScrollViewer>
        </Border>
        <TextBlock Name='txtContador' Text='0 selecionadas'
                   FontSize='10' Foreground='#6680AA' Margin='0,5,0,0'
                   HorizontalAlignment='Right' FontFamily='Segoe UI'/>
    </StackPanel>

    <!-- ── COLUNA DIREITA: Opcoes + Nomenclatura + Preview ── -->
    <StackPanel Grid.Column='1' Margin='4,0,0,0'>
        <TextBlock Text='Formato de Exportação' FontSize='13' FontWeight='SemiBold'
                   Foreground='#1E3A6A' FontFamily='Segoe UI' Margin='0,0,0,8'/>

        <StackPanel Orientation='Horizontal' Margin='0,0,0,10'>
            <CheckBox Name='chkPdf' Content='Exportar PDF' IsChecked='True'
                      Margin='0,0,16,0' FontFamily='Segoe UI' FontWeight='SemiBold'
                      Foreground='#222' FontSize='12'/>
            <CheckBox Name='chkDwg' Content='Exportar DWG'
                      FontFamily='Segoe UI' FontWeight='SemiBold'
                      Foreground='#222' FontSize='12'/>
        </StackPanel>

        <!-- Painel PDF -->
        <Border Name='pdfOptionsPanel' Background='White' BorderBrush='#C0C8DC'
                BorderThickness='1' CornerRadius='6' Padding='12,10' Margin='0,0,0,8'>
            <StackPanel>
                <TextBlock Text='Pasta de Destino (PDF):' FontSize='11'
                           Foreground='#666' FontFamily='Segoe UI' Margin='0,0,0,4'/>
                <Grid Margin='0,0,0,6'>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='38'/>
                    </Grid.ColumnDefinitions>
                    <TextBox Name='txtPdfFolder' Grid.Column='0' Height='27'
                             Padding='6,0' VerticalContentAlignment='Center'
                             BorderBrush='#C0C8DC' FontFamily='Segoe UI' FontSize='11'/>
                    <Button Name='btnBrowsePdf' Grid.Column='1' Content='...' Margin='5,0,0,0'
                            Background='#1E50A0' Foreground='White' BorderThickness='0'
                            Cursor='Hand' FontWeight='SemiBold'/>
                </Grid>
                <CheckBox Name='chkPdfSeparados'
                          Content='Gerar PDFs separados (um arquivo por prancha)'
                          FontFamily='Segoe UI' FontSize='11' Foreground='#333'/>
            </StackPanel>
        </Border>

        <!-- Painel DWG -->
        <Border Name='dwgOptionsPanel' Background='White' BorderBrush='#C0C8DC'
                BorderThickness='1' CornerRadius='6' Padding='12,10' Margin='0,0,0,8'
                Visibility='Collapsed'>
            <StackPanel>
                <TextBlock Text='Pasta de Destino (DWG):' FontSize='11'
                           Foreground='#666' FontFamily='Segoe UI' Margin='0,0,0,4'/>
                <Grid>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='38'/>
                    </Grid.ColumnDefinitions>
                    <TextBox Name='txtDwgFolder' Grid.Column='0' Height='27'
                             Padding='6,0' VerticalContentAlignment='Center'
                             BorderBrush='#C0C8DC' FontFamily='Segoe UI' FontSize='11'/>
                    <Button Name='btnBrowseDwg' Grid.Column='1' Content='...' Margin='5,0,0,0'
                            Background='#1E50A0' Foreground='White' BorderThickness='0'
                            Cursor='Hand' FontWeight='SemiBold'/>
                </Grid>
            </StackPanel>
        </Border>

        <TextBlock Text='Nomenclatura dos Arquivos' FontSize='13' FontWeight='SemiBold'
                   Foreground='#1E3A6A' FontFamily='Segoe UI' Margin='0,4,0,6'/>
        <Grid Margin='0,0,0,10'>
            <Grid.ColumnDefinitions>
                <ColumnDefinition Width='*'/>
                <ColumnDefinition Width='Auto'/>
            </Grid.ColumnDefinitions>
            <TextBox Name='txtPattern' Grid.Column='0' Height='28' Padding='6,0'
                     VerticalContentAlignment='Center' BorderBrush='#C0C8DC'
                     IsReadOnly='True' Background='#F9FAFC'
                     FontFamily='Segoe UI' FontSize='11'/>
            <Button Name='btnBuildPattern' Grid.Column='1' Content='Construir Padrão'
                    Margin='6,0,0,0' Padding='10,0'
                    Background='#2A4A7A' Foreground='White' FontWeight='SemiBold'
                    BorderThickness='0' Cursor='Hand' FontSize='11' FontFamily='Segoe UI'/>
        </Grid>

        <TextBlock Text='Preview dos nomes gerados:' FontSize='11' FontWeight='SemiBold'
                   Foreground='#1E3A6A' FontFamily='Segoe UI' Margin='0,0,0,4'/>
        <Border Background='#F4F6FC' BorderBrush='#D8DFF0' BorderThickness='1'
                CornerRadius='5' Padding='8' Height='152'>
            <ScrollViewer VerticalScrollBarVisibility='Auto'>
                <StackPanel Name='previewPanel'/>
            </ScrollViewer>
        </Border>
    </StackPanel>
</Grid>";

            var grid = (Grid)XamlReader.Load(XmlReader.Create(new StringReader(xaml)));

            // ── Encontrar controles ──────────────────────────────────────
            _sheetListPanel = grid.FindName("sheetListPanel") as StackPanel;
            // All of these are looked up before any handler or populate call below uses them.
            _previewPanel   = grid.FindName("previewPanel") as StackPanel;
            _chkPdf         = grid.FindName("chkPdf") as CheckBox;
            _chkDwg         = grid.FindName("chkDwg") as CheckBox;
            _chkPdfSeparados= grid.FindName("chkPdfSeparados") as CheckBox;
            _txtPdfFolder   = grid.FindName("txtPdfFolder") as TextBox;
            _txtDwgFolder   = grid.FindName("txtDwgFolder") as TextBox;
            _txtPattern     = grid.FindName("txtPattern") as TextBox;
            _pdfOptionsPanel= grid.FindName("pdfOptionsPanel") as Border;
            _dwgOptionsPanel= grid.FindName("dwgOptionsPanel") as Border;
            _txtContador    = grid.FindName("txtContador") as TextBlock;

            // The buttons need only handlers, so they stay locals.
            var btnSelectAll   = grid.FindName("btnSelectAll") as Button;
            var btnDeselectAll = grid.FindName("btnDeselectAll") as Button;
            var btnBrowsePdf   = grid.FindName("btnBrowsePdf") as Button;
            var btnBrowseDwg   = grid.FindName("btnBrowseDwg") as Button;
            var btnBuildPattern= grid.FindName("btnBuildPattern") as Button;

            // ── Padrão inicial ───────────────────────────────────────────
            _txtPattern.Text = "{numero} - {nome_folha}";

            // ── Selecionar / Desmarcar todas ─────────────────────────────
            btnSelectAll.Click   += (s, e) => _ToggleAll(true);
            btnDeselectAll.Click += (s, e) => _ToggleAll(false);

            // ── Pastas ───────────────────────────────────────────────────
            btnBrowsePdf.Click += (s, e) =>
                _BrowseFolder(_txtPdfFolder, "Escolha a pasta para PDF");
            btnBrowseDwg.Click += (s, e) =>
                _BrowseFolder(_txtDwgFolder, "Escolha a pasta para DWG");

            // ── Toggle formatos ──────────────────────────────────────────
            _chkPdf.Checked   += (s, e) => _pdfOptionsPanel.Visibility = Visibility.Visible;
            _chkPdf.Unchecked += (s, e) => _pdfOptionsPanel.Visibility = Visibility.Collapsed;
            _chkDwg.Checked   += (s, e) => _dwgOptionsPanel.Visibility = Visibility.Visible;
            _chkDwg.Unchecked += (s, e) => _dwgOptionsPanel.Visibility = Visibility.Collapsed;

            // ── Preview ao mudar padrão ─────────────────────────────────
            _txtPattern.TextChanged += (s, e) => _UpdatePreview();

            // ── Construir Padrão (dialog de nomenclatura) ────────────────
            btnBuildPattern.Click += (s, e) =>
            {
                // The naming dialog receives the current pattern as its starting point.
                var dlg = new NamingPatternWindow(_doc, _txtPattern.Text);
                dlg.Owner = _window;
                try
                {
                    // Acts only if Owner ended up null: the native owner is then set to the host
                    // process's main window handle. Any failure is ignored so the dialog still
                    // opens.
                    var hwnd = new WindowInteropHelper(dlg);
                    if (dlg.Owner == null && hwnd.Owner == IntPtr.Zero)
                        hwnd.Owner = Process.GetCurrentProcess().MainWindowHandle;
                }
                catch { }
                // Only a true result replaces the pattern; writing Text raises TextChanged, which
                // refreshes the preview.
                if (dlg.ShowDialog() == true)
                    _txtPattern.Text = dlg.FinalPattern;
            };

            // The initial pattern was set before the TextChanged handler was attached, so the
            // preview is built explicitly here, after the sheet checkboxes exist.
            _PopulateSheets();
            _UpdateContador();
            _UpdatePreview();

            return grid;
        }

        /// <summary>
        /// Loads the configuration page and keeps references to its controls. It wires no handlers,
        /// since _ExecutarExportacao reads these controls directly when exporting.
        /// </summary>
        private Grid _BuildConfigPage()
        {
            // Each combo's default comes from IsSelected in the markup. Item positions are what
            // _ExecutarExportacao maps to enum values, so reordering or inserting items requires
            // changing those switches too.
            string xaml = @"
<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
      xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
      Margin='18,16,18,0'>
    <Grid.ColumnDefinitions>
        <ColumnDefinition Width='*'/>
        <ColumnDefinition Width='*'/>
    </Grid.ColumnDefinitions>

    <!-- ── COLUNA ESQUERDA ── -->
    <StackPanel Grid.Column='0' Margin='0,0,12,0'>
        <!-- Visibilidade (compartilhado PDF+DWG) -->
        <Border Background='White' BorderBrush='#C0C8DC' BorderThickness='1'
                CornerRadius='6' Padding='14,12' Margin='0,0,0,14'>
            <StackPanel>
                <TextBlock Text='Limpeza de Vistas (PDF e DWG)'
                           FontSize='12' FontWeight='SemiBold' FontFamily='Segoe UI'
                           Foreground='#1E50A0' Margin='0,0,0,12'/>
                <CheckBox Name='chkHideScope'
                          Content='Ocultar caixas de escopo (Scope Boxes)'
                          IsChecked='True' FontFamily='Segoe UI' FontSize='11'
                          Foreground='#333' Margin='0,0,0,6'/>
                <CheckBox Name='chkHideRef'
                          Content='Ocultar planos de referencia/trabalho'
                          IsChecked='True' FontFamily='Segoe UI' FontSize='11'
                          Foreground='#333' Margin='0,0,0,6'/>
                <CheckBox Name='chkHideCrop'
                          Content='Ocultar limites de recorte (Crop Boundaries)'
                          IsChecked='True' FontFamily='Segoe UI' FontSize='11'
                          Foreground='#333' Margin='0,0,0,6'/>
                <CheckBox Name='chkHideTags'
                          Content='Ocultar identificadores de vista nao referenciados'
                          FontFamily='Segoe UI' FontSize='11'
                          Foreground='#333' Margin='0,0,0,6'/>
                <CheckBox Name='chkReplaceHalf'
                          Content='Substituir meio-tom por linhas finas'
                          FontFamily='Segoe UI' FontSize='11'
                          Foreground='#333' Margin='0,0,0,6'/>
                <CheckBox Name='chkMaskLines'
                          Content='Arestas da regiao mascaram linhas coincidentes'
                          FontFamily='Segoe UI' FontSize='11'
                          Foreground='#333'/>
            </StackPanel>
        </Border>

        <!-- Opcoes DWG -->
        <Border Background='White' BorderBrush='#C0C8DC' BorderThickness='1'
                CornerRadius='6' Padding='14,12'>
            <StackPanel>
                <TextBlock Text='Opções DWG'
                           FontSize='12' FontWeight='SemiBold' FontFamily='Segoe UI'
                           Foreground='#1E50A0' Margin='0,0,0,10'/>
                <TextBlock Text='Versao do AutoCAD:' FontSize='11' Foreground='#555'
                           FontFamily='Segoe UI' Margin='0,0,0,3'/>
                <ComboBox Name='cmbDwgVersao' Height='26' FontSize='11' Margin='0,0,0,8'>
                    <ComboBoxItem Content='AutoCAD 2018' IsSelected='True'/>
                    <ComboBoxItem Content='AutoCAD 2013'/>
                    <ComboBoxItem Content='AutoCAD 2010'/>
                </ComboBox>
                <TextBlock Text='Unidade de Exportação:' FontSize='11' Foreground='#555'
                           FontFamily='Segoe UI' Margin='0,0,0,3'/>
                <ComboBox Name='cmbDwgUnidade' Height='26' FontSize='11' Margin='0,0,0,8'>
                    <ComboBoxItem Content='Milimetros'/>
                    <ComboBoxItem Content='Centimetros'/>
                    <ComboBoxItem Content='Metros' IsSelected='True'/>
                </ComboBox>
                <TextBlock Text='Sistema de Cores:' FontSize='11' Foreground='#555'
                           FontFamily='Segoe UI' Margin='0,0,0,3'/>
                <ComboBox Name='cmbDwgCor' Height='26' FontSize='11' Margin='0,0,0,8'>
                    <ComboBoxItem Content='Cores de Indice (255 Cores)'/>
                    <ComboBoxItem Content='True Color (RGB)' IsSelected='True'/>
                </ComboBox>
                <TextBlock Text='Exportação de Solidos (3D):' FontSize='11' Foreground='#555'
                           FontFamily='Segoe UI' Margin='0,0,0,3'/>
                <ComboBox Name='cmbDwgSolido' Height='26' FontSize='11'>
                    <ComboBoxItem Content='Solidos ACIS' IsSelected='True'/>
                    <ComboBoxItem Content='Malha Poligonal (Polymesh)'/>
                </ComboBox>
            </StackPanel>
        </Border>
    </StackPanel>

    <!-- ── COLUNA DIREITA: Opcoes PDF ── -->
    <StackPanel Grid.Column='1'>
        <Border Background='White' BorderBrush='#C0C8DC' BorderThickness='1'
                CornerRadius='6' Padding='14,12' Margin='0,0,0,14'>
            <StackPanel>
                <TextBlock Text='Opções PDF'
                           FontSize='12' FontWeight='SemiBold' FontFamily='Segoe UI'
                           Foreground='#1E50A0' Margin='0,0,0,10'/>

                <Border Background='#FFF8E1' BorderBrush='#F39C12' BorderThickness='1'
                        CornerRadius='4' Padding='8' Margin='0,0,0,12'>
                    <TextBlock Text='Dica: Para evitar linhas brancas no PDF, mantenha modo Raster com Zoom 100% e desative Suavizar Imagens no leitor PDF.'
                               FontSize='10' Foreground='#D35400' TextWrapping='Wrap'
                               FontFamily='Segoe UI'/>
                </Border>

                <TextBlock Text='Processamento Grafico:' FontSize='11' Foreground='#555'
                           FontFamily='Segoe UI' Margin='0,0,0,3'/>
                <ComboBox Name='cmbPdfProcessamento' Height='26' FontSize='11' Margin='0,0,0,8'>
                    <ComboBoxItem Content='Vetor (Pode perder texturas/transparencias)'/>
                    <ComboBoxItem Content='Raster (Forcado como Imagem - Recomendado)' IsSelected='True'/>
                </ComboBox>

                <TextBlock Text='Qualidade Raster:' FontSize='11' Foreground='#555'
                           FontFamily='Segoe UI' Margin='0,0,0,3'/>
                <ComboBox Name='cmbPdfQualidade' Height='26' FontSize='11' Margin='0,0,0,8'>
                    <ComboBoxItem Content='Baixa (Rascunho)'/>
                    <ComboBoxItem Content='Media'/>
                    <ComboBoxItem Content='Alta'/>
                    <ComboBoxItem Content='Apresentacao (Maxima)' IsSelected='True'/>
                </ComboBox>

                <TextBlock Text='Configuração de Cores:' FontSize='11' Foreground='#555'
                           FontFamily='Segoe UI' Margin='0,0,0,3'/>
                <ComboBox Name='cmbPdfCor' Height='26' FontSize='11' Margin='0,0,0,8'>
                    <ComboBoxItem Content='Preto e Branco'/>
                    <ComboBoxItem Content='Escala de Cinza'/>
                    <ComboBoxItem Content='Colorido' IsSelected='True'/>
                </ComboBox>

                <TextBlock Text='Nivel de Zoom:' FontSize='11' Foreground='#555'
                           FontFamily='Segoe UI' Margin='0,0,0,3'/>
                <ComboBox Name='cmbPdfZoom' Height='26' FontSize='11'>
                    <ComboBoxItem Content='Ajustar a Pagina (Fit to Page)'/>
                    <ComboBoxItem Content='Zoom 100% (Evita distorcao)' IsSelected='True'/>
                </ComboBox>
            </StackPanel>
        </Border>
    </StackPanel>
</Grid>";

            // Parsed as a separate name scope, like the export page.
            var grid = (Grid)XamlReader.Load(XmlReader.Create(new StringReader(xaml)));

            _cmbPdfProcessamento = grid.FindName("cmbPdfProcessamento") as ComboBox;
            _cmbPdfQualidade     = grid.FindName("cmbPdfQualidade") as ComboBox;
            _cmbPdfCor           = grid.FindName("cmbPdfCor") as ComboBox;
            _cmbPdfZoom          = grid.FindName("cmbPdfZoom") as ComboBox;
            _cmbDwgVersao        = grid.FindName("cmbDwgVersao") as ComboBox;
            _cmbDwgUnidade       = grid.FindName("cmbDwgUnidade") as ComboBox;
            _cmbDwgCor           = grid.FindName("cmbDwgCor") as ComboBox;
            _cmbDwgSolido        = grid.FindName("cmbDwgSolido") as ComboBox;
            _chkHideScope        = grid.FindName("chkHideScope") as CheckBox;
            _chkHideRef          = grid.FindName("chkHideRef") as CheckBox;
            _chkHideCrop         = grid.FindName("chkHideCrop") as CheckBox;
            _chkHideTags         = grid.FindName("chkHideTags") as CheckBox;
            _chkReplaceHalf      = grid.FindName("chkReplaceHalf") as CheckBox;
            _chkMaskLines        = grid.FindName("chkMaskLines") as CheckBox;

            return grid;
        }

        // ══════════════════════════════════════════════════════════════════
        // NAVEGAÇÃO
        // ══════════════════════════════════════════════════════════════════

        private void _TrocarSecao(string secao)
        {
            // Returns when the content grid was not found in the root XAML.
            if (_conteudoPrincipal == null) return;

            // Remover página atual
            _conteudoPrincipal.Children.Clear();

            // Resetar cores do sidebar
            var navExportar = _window.FindName("navExportar") as Border;
            // Both nav items are reset first so that at most one is highlighted afterwards; the
            // Splash case highlights neither.
            var navConfig   = _window.FindName("navConfiguracao") as Border;

            _ResetNavItem(navExportar, "#1F2D4E");
            _ResetNavItem(navConfig, "#1F2D4E");

            // Clearing before the switch matters. Each page is a single reused element, and adding
            // it while it is still a child of the content grid would throw.
            switch (secao)
            {
                case "Exportar":
                    _conteudoPrincipal.Children.Add(_exportPage);
                    _SetNavItemAtivo(navExportar);
                    // The header title is changed only by the Exportar and Configuracao cases.
                    var titExp = _window.FindName("lblTituloHeader") as TextBlock;
                    if (titExp != null) titExp.Text = "Exportar Pranchas";
                    break;

                case "Configuracao":
                    _conteudoPrincipal.Children.Add(_configPage);
                    _SetNavItemAtivo(navConfig);
                    var titCfg = _window.FindName("lblTituloHeader") as TextBlock;
                    if (titCfg != null) titCfg.Text = "Configurações de Exportação";
                    break;

                case "Splash":
                    // Passes _ExpandToFull to the splash page so it can switch to the full layout;
                    // the page is created once and reused.
                    if (_splashPage == null)
                        _splashPage = new SplashPageEP(_ExpandToFull);
                    _conteudoPrincipal.Children.Add(_splashPage.GetContent());
                    break;
            }
        }

        // ── Navegação visual do sidebar ──────────────────────────────────

        private void _ResetNavItem(Border b, string bg)
        {
            // Restores the idle look: transparent background, the first TextBlock (the icon glyph)
            // cyan, the remaining text lavender. The icon comes first because the depth-first
            // search meets it before the label in both nav items.
            if (b == null) return;
            b.Background = Brushes.Transparent;
            var texts = _FindTextBlocks(b).ToList();
            if (texts.Count >= 1)
                texts[0].Foreground = new SolidColorBrush((WpfColor)WpfColorConv.ConvertFromString("#00D9FF"));
            for (int i = 1; i < texts.Count; i++)
                texts[i].Foreground = new SolidColorBrush((WpfColor)WpfColorConv.ConvertFromString("#C8BADC"));
        }

        private void _SetNavItemAtivo(Border b)
        {
            // Active look: teal background, cyan icon, white label. This is the same styling the
            // Exportar item has in the root XAML, where it starts active.
            if (b == null) return;
            b.Background = new SolidColorBrush(WpfColor.FromRgb(0x00, 0x83, 0x9E));
            var texts = _FindTextBlocks(b).ToList();
            if (texts.Count >= 1)
                texts[0].Foreground = new SolidColorBrush((WpfColor)WpfColorConv.ConvertFromString("#00D9FF"));
            for (int i = 1; i < texts.Count; i++)
                texts[i].Foreground = Brushes.White;
        }

        /// <summary>
        /// Depth-first walk of the visual tree that yields TextBlocks in document order, which is
        /// what lets callers treat index 0 as the icon; a null parent yields nothing.
        /// </summary>
        private IEnumerable<TextBlock> _FindTextBlocks(DependencyObject parent)
        {
            if (parent == null) yield break;
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is TextBlock tb) yield return tb;
                foreach (var deep in _FindTextBlocks(child))
                    yield return deep;
            }
        }

        // ══════════════════════════════════════════════════════════════════
        // SPLASH ↔ EXPORTAR
        // ══════════════════════════════════════════════════════════════════

        private void _ExpandToFull()
        {
            // A second call after expansion only switches to the export page, so the resize and
            // animation setup below run once.
            if (!_isCompact) {
                _TrocarSecao("Exportar");
                return;
            }

            _isCompact = false;

            // Example: with a 1920×1040 work area, the window lands at Left (1920−1050)/2 = 435
            // and Top (1040−720)/2 = 160.
            _window.Width = 1050;
            _window.Height = 720;
            _window.Left = (SystemParameters.WorkArea.Width - 1050) / 2;
            _window.Top = (SystemParameters.WorkArea.Height - 720) / 2;

            // Opening the 80-pixel sidebar column and the 54- and 52-pixel header and footer rows
            // reveals the parts that were zero-sized in compact mode.
            _mainGrid.ColumnDefinitions[0].Width = new GridLength(80);
            _rightGrid.RowDefinitions[0].Height = new GridLength(54);
            // The row indexes refer to rightGrid's three rows: header, content, footer.
            _rightGrid.RowDefinitions[2].Height = new GridLength(52);

            // The compact overlay buttons are hidden now that the header's own buttons are
            // visible.
            _compactButtons.Visibility = Visibility.Collapsed;
            if (_ledCanvas != null) {
                _ledCanvas.Visibility = Visibility.Collapsed;
                // Removing the dots drops the LED trail, whose coordinates are fixed to the
                // 380×540 compact size.
                _ledCanvas.Children.Clear();
            }

            // Re-applies the same dark background colour as the markup.
            _rootBorder.Background = new SolidColorBrush((WpfColor)WpfColorConv.ConvertFromString("#0D1B3E"));

            _TrocarSecao("Exportar");
            // The logo animation targets the sidebar, so it starts only once the sidebar is
            // visible.
            _StartSidebarLogoAnimation();
        }

        // ══════════════════════════════════════════════════════════════════
        // EXPORTAÇÃO
        // ══════════════════════════════════════════════════════════════════

        private void _ExecutarExportacao()
        {
            // Validar seleção
            var selecionadas = _items.Where(i => i.IsSelected).Select(i => i.Sheet).ToList();
            // The checks run in a fixed order: selection, then format, then folders. Each shows
            // one alert and returns, so nothing is exported until all of them pass.
            if (!selecionadas.Any()) {
                // Alerts are owned by this window so they appear over it.
                DialogoAviso.Alerta(_window, "Marque na lista as pranchas que quer exportar.", "Nenhuma prancha selecionada");
                return;
            }

            // A null or indeterminate checkbox counts as unchecked.
            bool exportarPdf = _chkPdf?.IsChecked == true;
            bool exportarDwg = _chkDwg?.IsChecked == true;

            if (!exportarPdf && !exportarDwg) {
                DialogoAviso.Alerta(_window, "Marque PDF, DWG ou os dois.", "Nenhum formato escolhido");
                return;
            }

            // Folder strings are trimmed before the blank check and before being handed to the
            // exporters.
            string pdfFolder   = _txtPdfFolder?.Text?.Trim()   ?? "";
            string dwgFolder   = _txtDwgFolder?.Text?.Trim()   ?? "";
            // The fallback pattern applies only when the control or its Text is null; an empty box
            // yields an empty pattern, which is passed on as is.
            string pattern     = _txtPattern?.Text?.Trim()     ?? "{numero} - {nome_folha}";
            bool   separate    = _chkPdfSeparados?.IsChecked == true;

            // Whitespace-only folders are rejected, but only for the formats that are selected.
            if (exportarPdf && string.IsNullOrWhiteSpace(pdfFolder)) {
                DialogoAviso.Alerta(_window, "Escolha a pasta onde os PDFs serão salvos.", "Falta a pasta dos PDFs");
                return;
            }
            if (exportarDwg && string.IsNullOrWhiteSpace(dwgFolder)) {
                DialogoAviso.Alerta(_window, "Escolha a pasta onde os DWGs serão salvos.", "Falta a pasta dos DWGs");
                return;
            }

            // Construir settings a partir da UI
            if (_cmbPdfProcessamento != null)
                _settings.PdfAlwaysRaster = _cmbPdfProcessamento.SelectedIndex == 1;
            // Indexes follow the item order in the configuration XAML: 0 Low, 1 Medium, 2 High, 3
            // Presentation. Any other index, such as −1 when nothing is selected, keeps the
            // previous setting. In the check just above, raster is chosen only at index 1.
            if (_cmbPdfQualidade != null)
                _settings.PdfRasterQuality = _cmbPdfQualidade.SelectedIndex switch {
                    0 => RasterQualityType.Low,
                    1 => RasterQualityType.Medium,
                    2 => RasterQualityType.High,
                    3 => RasterQualityType.Presentation,
                    _ => _settings.PdfRasterQuality,
                };
            // Index 0 gives black lines, 1 grayscale and 2 colour, following the combo order.
            if (_cmbPdfCor != null)
                _settings.PdfColorDepth = _cmbPdfCor.SelectedIndex switch {
                    0 => ColorDepthType.BlackLine,
                    1 => ColorDepthType.GrayScale,
                    2 => ColorDepthType.Color,
                    _ => _settings.PdfColorDepth,
                };
            // Only index 0 gives FitToPage; every other index, including −1, gives Zoom.
            if (_cmbPdfZoom != null)
                _settings.PdfZoom = _cmbPdfZoom.SelectedIndex == 0 ? ZoomType.FitToPage : ZoomType.Zoom;

            // The combo lists 2018, 2013, 2010 in that order, so index 0 maps to the newest
            // version.
            if (_cmbDwgVersao != null)
                _settings.DwgVersion = _cmbDwgVersao.SelectedIndex switch {
                    0 => ACADVersion.R2018,
                    1 => ACADVersion.R2013,
                    2 => ACADVersion.R2010,
                    _ => _settings.DwgVersion,
                };
            // Index 2 (Metros) is the markup default.
            if (_cmbDwgUnidade != null)
                _settings.DwgUnit = _cmbDwgUnidade.SelectedIndex switch {
                    0 => ExportUnit.Millimeter,
                    1 => ExportUnit.Centimeter,
                    2 => ExportUnit.Meter,
                    _ => _settings.DwgUnit,
                };
            // As with zoom, these two-way choices send any index other than 0 to the second
            // option.
            if (_cmbDwgCor != null)
                _settings.DwgColorMode = _cmbDwgCor.SelectedIndex == 0
                    ? ExportColorMode.IndexColors
                    : ExportColorMode.TrueColorPerView;
            if (_cmbDwgSolido != null)
                _settings.DwgSolids = _cmbDwgSolido.SelectedIndex == 0
                    ? SolidGeometry.ACIS
                    : SolidGeometry.Polymesh;

            // The cleanup flags are taken from the checkboxes on every run; a missing or unchecked
            // box gives false.
            _settings.HideScopeBoxes   = _chkHideScope?.IsChecked   == true;
            _settings.HideRefPlanes    = _chkHideRef?.IsChecked     == true;
            _settings.HideCropBoundaries = _chkHideCrop?.IsChecked  == true;
            _settings.HideUnrefTags     = _chkHideTags?.IsChecked    == true;
            _settings.ReplaceHalftone  = _chkReplaceHalf?.IsChecked == true;
            _settings.MaskCoincidentLines = _chkMaskLines?.IsChecked == true;

            // ── Tela de carregamento ──────────────────────────────────────
            int totalPassos  = (exportarPdf ? 1 : 0) + (exportarDwg ? 1 : 0) + 1; // +1 finalizar
            // There is one progress step per chosen format plus a final step: with both formats
            // totalPassos is 3, with one it is 2. The step names are the same strings used later
            // as keys, so they must stay identical.
            var vistas = new List<string>();
            // Labels include the sheet count, e.g. "Exportar 5 PDF(s)" for five sheets.
            if (exportarPdf) vistas.Add($"Exportar {selecionadas.Count} PDF(s)");
            if (exportarDwg) vistas.Add($"Exportar {selecionadas.Count} DWG(s)");
            vistas.Add("Finalizar");

            // The estimate is 2 s per sheet, or 4 s with both formats, and never below 10 s. For
            // example, 3 sheets with PDF only gives 6, raised to 10s; 20 sheets with both gives
            // 80, shown as "1 min 20s". The & on two bools gives the same result as &&.
            int segundos = Math.Max(10, selecionadas.Count * (exportarPdf & exportarDwg ? 4 : 2));
            string tempoEstimado = segundos >= 60
                ? $"{segundos / 60} min {segundos % 60}s"
                : $"{segundos}s";

            TelaCarregamentoPage tela = null;
            Window janelaCarregamento = null;
            // If the progress window cannot be created or set up, both references become null and
            // the export runs without progress; the ?. calls below then do nothing.
            try {
                // The title and subtitle show the sheet count and the estimate computed above.
                tela = new TelaCarregamentoPage(
                    $"Exportando {selecionadas.Count} prancha(s)", $"Tempo estimado: {tempoEstimado}");
                janelaCarregamento = tela.AbrirComoJanela();
                tela.DefinirTotal(totalPassos);
                tela.RegistrarVistas(vistas);
            } catch { tela = null; janelaCarregamento = null; }

            // Rodar exports sequencialmente por formato pra o medidor avancar
            // por etapa.
            var resultados = new List<string>();
            var erros = new List<string>();

            // Each format's export is isolated: an exception is recorded with its message, and the
            // next format still runs.
            if (exportarPdf) {
                // Rebuilt with the same text as the entry registered in vistas, since the progress
                // page matches steps by this string.
                string chaveVista = $"Exportar {selecionadas.Count} PDF(s)";
                try { tela?.IniciarVista(chaveVista); } catch { }
                try {
                    // Both exporters receive the same selected sheet list and the same _settings
                    // instance.
                    PdfExporter.Export(_doc, selecionadas, pdfFolder, pattern, separate, _settings);
                    resultados.Add($"PDF: {selecionadas.Count} prancha(s) exportada(s).");
                } catch (Exception ex) {
                    resultados.Add($"PDF: não foi exportado.");
                    erros.Add($"PDF: {ex.Message}");
                }
                // Progress updates run whether the export succeeded or failed, and their own
                // errors are swallowed so they cannot interrupt the export.
                try { tela?.ConcluirVista(chaveVista, 0, false); tela?.Avancar(chaveVista); } catch { }
            }

            if (exportarDwg) {
                string chaveVista = $"Exportar {selecionadas.Count} DWG(s)";
                try { tela?.IniciarVista(chaveVista); } catch { }
                try {
                    // The DWG export takes no separate-file flag; only the PDF call receives it.
                    DwgExporter.Export(_doc, selecionadas, dwgFolder, pattern, _settings);
                    // A success line is added only if the exporter returned without throwing. The
                    // count is the number of selected sheets, not a count reported by the
                    // exporter.
                    resultados.Add($"DWG: {selecionadas.Count} prancha(s) exportada(s).");
                } catch (Exception ex) {
                    resultados.Add($"DWG: não foi exportado.");
                    erros.Add($"DWG: {ex.Message}");
                }
                try { tela?.ConcluirVista(chaveVista, 0, false); tela?.Avancar(chaveVista); } catch { }
            }

            // Finalizar e fechar tela
            try { tela?.IniciarVista("Finalizar"); tela?.ConcluirVista("Finalizar", 0.1, false); tela?.Avancar("Finalizar"); } catch { }
            try { tela?.Encerrar(); } catch { }
            // The progress window is closed before the summary dialog so the two do not overlap.
            try { janelaCarregamento?.Close(); } catch { }

            // Set whenever this point is reached, regardless of errors; only the early validation
            // returns leave it unchanged.
            ExecutouExportacao = true;
            // Resumo em linhas (uma por formato). Se houve erro, inclui os
            // detalhes completos.
            bool houveErro = erros.Count > 0;
            // One result line per format goes into the dialog items. Error messages, joined with
            // newlines, go into the details only when some format failed.
            DialogoAviso.Mostrar(_window,
                houveErro ? "Veja abaixo o que saiu e o que falhou. Exporte de novo o que falhou; se o erro continuar, copie os detalhes e envie ao suporte do RaltaTix." : "Os arquivos estão nas pastas escolhidas.",
                houveErro ? "Exportação terminou com erro" : "Exportação concluída",
                MessageBoxButton.OK,
                houveErro ? TipoAviso.Erro : TipoAviso.Informacao,
                new OpcoesAviso { Itens = resultados, Detalhes = houveErro ? string.Join("\n", erros) : null });
        }

        // ══════════════════════════════════════════════════════════════════
        // CONTROLS & EVENT WIRING
        // ══════════════════════════════════════════════════════════════════

        private void _ConectarSidebar()
        {
            // Handlers are attached only to nav elements that exist; missing ones are skipped
            // silently.
            var navExportar = _window.FindName("navExportar") as Border;
            var navConfig   = _window.FindName("navConfiguracao") as Border;
            var navLogo     = _window.FindName("navLogo") as Border;

            if (navExportar != null)
                navExportar.MouseLeftButtonDown += (s, e) => _TrocarSecao("Exportar");
            if (navConfig != null)
                navConfig.MouseLeftButtonDown += (s, e) => _TrocarSecao("Configuracao");
            // The logo is a shortcut back to the export page, but only after the window has
            // expanded.
            if (navLogo != null)
                navLogo.MouseLeftButtonDown += (s, e) => { if (!_isCompact) _TrocarSecao("Exportar"); };
        }

        private void _ConectarBotoesJanela()
        {
            // These header and footer buttons sit in rows that have zero height until
            // _ExpandToFull, so they are reachable only in the full layout.
            var btnMinimizar = _window.FindName("btnMinimizar") as Button;
            var btnFechar    = _window.FindName("btnFecharJanela") as Button;
            var btnExportar  = _window.FindName("btnExportar") as Button;
            var btnCancelar  = _window.FindName("btnCancelar") as Button;

            if (btnMinimizar != null)
                btnMinimizar.Click += (s, e) => _window.WindowState = WindowState.Minimized;
            // Close and Cancel both just close the window; ExecutouExportacao keeps whatever value
            // the last export left.
            if (btnFechar != null)
                btnFechar.Click += (s, e) => _window.Close();
            if (btnExportar != null)
                btnExportar.Click += (s, e) => _ExecutarExportacao();
            if (btnCancelar != null)
                btnCancelar.Click += (s, e) => _window.Close();
        }

        private void _ConectarBotoesCompacto()
        {
            // Same actions as the header buttons, for the compact layout.
            var btnMinCompact   = _window.FindName("btnMinCompact") as Button;
            var btnCloseCompact = _window.FindName("btnCloseCompact") as Button;

            if (btnMinCompact != null)
                btnMinCompact.Click += (s, e) => _window.WindowState = WindowState.Minimized;
            if (btnCloseCompact != null)
                btnCloseCompact.Click += (s, e) => _window.Close();
        }

        // ══════════════════════════════════════════════════════════════════
        // SHEETS
        // ══════════════════════════════════════════════════════════════════

        private void _PopulateSheets()
        {
            if (_sheetListPanel == null) return;

            // Builds one CheckBox per sheet in _items order. The Tag carries the SheetItem so the
            // shared handlers can update the right entry.
            foreach (var item in _items)
            {
                // IsChecked is set in the initializer before the handlers are attached, so
                // building the list raises no Checked events; the caller refreshes the counter and
                // preview afterwards.
                var chk = new CheckBox
                {
                    Content     = item.Display,
                    IsChecked   = item.IsSelected,
                    Foreground  = new SolidColorBrush((WpfColor)WpfColorConv.ConvertFromString("#1E3A6A")),
                    FontWeight  = FontWeights.SemiBold,
                    FontFamily  = new FontFamily("Segoe UI"),
                    FontSize    = 11.5,
                    Margin      = new Thickness(6, 3, 6, 3),
                    Padding     = new Thickness(4, 0, 0, 0),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Tag         = item,
                };
                // Checked and Unchecked fire only on an actual change. Each writes the flag back
                // to the SheetItem and then refreshes the counter and preview, which both read
                // _items.
                chk.Checked   += (s, e) => {
                    ((SheetItem)((CheckBox)s).Tag).IsSelected = true;
                    _UpdateContador();
                    _UpdatePreview();
                };
                chk.Unchecked += (s, e) => {
                    ((SheetItem)((CheckBox)s).Tag).IsSelected = false;
                    _UpdateContador();
                    _UpdatePreview();
                };
                _sheetListPanel.Children.Add(chk);
            }
        }

        private void _ToggleAll(bool select)
        {
            // Works by setting each box's IsChecked, so the per-box handlers update _items. Only
            // boxes whose state changes fire: with 10 sheets of which 4 are checked, selecting all
            // rebuilds the preview 6 times.
            if (_sheetListPanel == null) return;
            foreach (var child in _sheetListPanel.Children)
            {
                if (child is CheckBox chk)
                    chk.IsChecked = select;
            }
        }

        private void _UpdateContador()
        {
            // Skipped if the counter was not found in the page XAML.
            if (_txtContador == null) return;
            // Example: 4 checked out of 10 shows "4 de 10 selecionada(s)".
            int n = _items.Count(i => i.IsSelected);
            _txtContador.Text = $"{n} de {_items.Count} selecionada(s)";
        }

        // ══════════════════════════════════════════════════════════════════
        // FOLDER BROWSER
        // ══════════════════════════════════════════════════════════════════

        private void _BrowseFolder(TextBox target, string descricao)
        {
            // A WinForms dialog, disposed by the using declaration when the method returns.
            using var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = descricao,
                ShowNewFolderButton = true,
            };
            // The current text is used as the starting folder only when it names an existing
            // directory.
            if (!string.IsNullOrWhiteSpace(target?.Text) && Directory.Exists(target.Text))
                dlg.SelectedPath = target.Text;
            // Cancelling leaves the text box as it was.
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK && target != null)
                target.Text = dlg.SelectedPath;
        }

        // ══════════════════════════════════════════════════════════════════
        // PREVIEW
        // ══════════════════════════════════════════════════════════════════

        private void _UpdatePreview()
        {
            // Rebuilds the whole preview on each call rather than patching rows.
            if (_previewPanel == null) return;
            _previewPanel.Children.Clear();

            string pattern = _txtPattern?.Text ?? "";
            var sel = _items.Where(i => i.IsSelected).ToList();
            // With no sheets selected, only a placeholder line is shown and no names are resolved.
            if (!sel.Any())
            {
                _previewPanel.Children.Add(new TextBlock
                {
                    Text       = "Nenhuma prancha selecionada.",
                    FontSize   = 10,
                    FontStyle  = FontStyles.Italic,
                    Foreground = new SolidColorBrush((WpfColor)WpfColorConv.ConvertFromString("#888888")),
                    FontFamily = new FontFamily("Segoe UI"),
                });
                return;
            }

            // Names are resolved for each selected sheet in list order, then passed through
            // SanitizeFilename with 144 as its second argument.
            var nomesUnicos = sel.Select(it => {
                string n = ExportUtils.ResolvePattern(_doc, pattern, it.Sheet);
                return ExportUtils.SanitizeFilename(n, 144);
            }).ToList();

            // Aplica o mesmo tratamento de nomes repetidos usado na exportação.
            var nomesExibidos = ExportUtils.NomesSemRepetir(nomesUnicos);

            // Row i pairs sel[i] with nomesExibidos[i], so NomesSemRepetir must return one name
            // per input, in the same order.
            for (int i = 0; i < sel.Count; i++)
            {
                var tb = new TextBlock
                {
                    FontSize = 10.5,
                    Margin = new Thickness(0, 1, 0, 1),
                    FontFamily = new FontFamily("Segoe UI"),
                };
                // Each row is three runs: the sheet's display text in gray, an orange arrow, and
                // the resulting file name in bold.
                tb.Inlines.Add(new System.Windows.Documents.Run($"{sel[i].Display}  ") { Foreground = new SolidColorBrush((WpfColor)WpfColorConv.ConvertFromString("#888888")) });
                tb.Inlines.Add(new System.Windows.Documents.Run("-> ") { Foreground = new SolidColorBrush((WpfColor)WpfColorConv.ConvertFromString("#E67E22")) });
                tb.Inlines.Add(new System.Windows.Documents.Run(nomesExibidos[i]) { Foreground = new SolidColorBrush((WpfColor)WpfColorConv.ConvertFromString("#1E3A6A")), FontWeight = FontWeights.Bold });
                _previewPanel.Children.Add(tb);
            }
        }

        // ══════════════════════════════════════════════════════════════════
        // HELPERS
        // ══════════════════════════════════════════════════════════════════

        private void _UpdateClip()
        {
            if (_rootBorder == null) return;
            // The clip is rounded at radius 16 to match the border's CornerRadius; Border rounds
            // only its own background, so without this, child content could paint over the
            // corners. The geometry has a fixed size, hence it is rebuilt on every size change.
            _rootBorder.Clip = new System.Windows.Media.RectangleGeometry(
                new System.Windows.Rect(0, 0, _rootBorder.ActualWidth, _rootBorder.ActualHeight), 16, 16);
        }

        // ══════════════════════════════════════════════════════════════════
        // ANIMAÇÕES
        // ══════════════════════════════════════════════════════════════════

        private void _StartSidebarLogoAnimation()
        {
            // Called from _ExpandToFull; returns early if the logo grid is missing.
            var logoGrid = _window.FindName("sidebarLogoGrid") as Grid;
            if (logoGrid == null) return;

            // The centres at 28,28 are the middle of the 56×56 logo images.
            var scale = new ScaleTransform(1.0, 1.0, 28, 28);
            var skew = new SkewTransform(0, 0, 28, 28);
            var translate = new TranslateTransform(0, 0);
            var rotate = new RotateTransform(0, 28, 28);

            // The order scale, skew, translate, rotate is fixed because the property paths below
            // address the transforms by index 0 to 3.
            var tg = new TransformGroup();
            tg.Children.Add(scale);
            tg.Children.Add(skew);
            tg.Children.Add(translate);
            tg.Children.Add(rotate);
            logoGrid.RenderTransform = tg;
            logoGrid.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);

            // The storyboard's length is that of its longest child, the 11 s rotation. Shorter
            // channels finish and hold their last key value (the rest pose), and all of them
            // restart together every 11 s.
            var sb = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };

            // Ease-in-out curve applied to the interior key frames.
            var spring = new KeySpline(0.4, 0, 0.6, 1);

            // Example for ScaleX over 7 s: 1.0 at 0 s, 0.88 at 1.75 s, 1.0 at 3.5 s, 0.88 at 5.25
            // s, and 1.0 at 7 s. Durations of 5, 7 and 11 s put the channels out of step, so the
            // motion varies across the cycle.
            _AddLogoKeyFrameAnim(sb, logoGrid, spring,
                "(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)", 7,
                (0, 1.0), (0.25, 0.88), (0.5, 1.0), (0.75, 0.88), (1.0, 1.0));

            _AddLogoKeyFrameAnim(sb, logoGrid, spring,
                "(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)", 5,
                (0, 1.0), (0.5, 0.92), (1.0, 1.0));

            _AddLogoKeyFrameAnim(sb, logoGrid, spring,
                "(UIElement.RenderTransform).(TransformGroup.Children)[1].(SkewTransform.AngleY)", 7,
                (0, 0), (0.25, -3), (0.5, 0), (0.75, 3), (1.0, 0));

            _AddLogoKeyFrameAnim(sb, logoGrid, spring,
                "(UIElement.RenderTransform).(TransformGroup.Children)[1].(SkewTransform.AngleX)", 5,
                (0, 0), (0.5, 2), (1.0, 0));

            _AddLogoKeyFrameAnim(sb, logoGrid, spring,
                "(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.X)", 7,
                (0, 0), (0.25, -2), (0.5, 0), (0.75, 2), (1.0, 0));

            _AddLogoKeyFrameAnim(sb, logoGrid, spring,
                "(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.Y)", 5,
                (0, 0), (0.5, -3), (1.0, 0));

            _AddLogoKeyFrameAnim(sb, logoGrid, spring,
                "(UIElement.RenderTransform).(TransformGroup.Children)[3].(RotateTransform.Angle)", 11,
                (0, 0), (0.25, -1.5), (0.5, 0), (0.75, 1.5), (1.0, 0));

            // The true argument makes the storyboard controllable through the logo grid.
            sb.Begin(logoGrid, true);

            var glowLogo = _window.FindName("sidebarLogoGlow") as Image;
            // Only an Image whose Effect is a DropShadowEffect is animated; otherwise the glow
            // stays static.
            var naturalEffect = glowLogo?.Effect as System.Windows.Media.Effects.DropShadowEffect;
            if (naturalEffect != null)
            {
                // The glow's blur cycles 12 → 28 → 12 over 8 s with AutoReverse, replacing the 15
                // set in the markup while it runs.
                var dissolveAnim = new DoubleAnimation
                {
                    From = 12,
                    To = 28,
                    Duration = TimeSpan.FromSeconds(4),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                };
                naturalEffect.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.BlurRadiusProperty, dissolveAnim);
            }
        }

        /// <summary>
        /// Adds one key-frame animation of the given duration to the storyboard; each frame is a
        /// fraction of that duration paired with a value. Frames at 0 and 1 get no spline, so the
        /// segment arriving at the final frame is linear, while segments arriving at interior
        /// frames use the ease curve.
        /// </summary>
        private void _AddLogoKeyFrameAnim(Storyboard sb, Grid target, KeySpline ease,
            string propertyPath, double seconds, params (double pct, double val)[] frames)
        {
            // The duration is set on the animation itself, so the percentage key times scale with
            // it.
            var anim = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(seconds) };
            foreach (var frame in frames)
            {
                if (frame.pct == 0 || frame.pct == 1)
                    anim.KeyFrames.Add(new SplineDoubleKeyFrame(frame.val, KeyTime.FromPercent(frame.pct)));
                else
                    anim.KeyFrames.Add(new SplineDoubleKeyFrame(frame.val, KeyTime.FromPercent(frame.pct), ease));
            }
            Storyboard.SetTarget(anim, target);
            // The path is resolved against the target grid, so its indexes must match the
            // TransformGroup built by the caller.
            Storyboard.SetTargetProperty(anim, new PropertyPath(propertyPath));
            sb.Children.Add(anim);
        }

        // ══════════════════════════════════════════════════════════════════
        // ANIMAÇÕES
        // ══════════════════════════════════════════════════════════════════

        private void _StartBorderLED()
        {
            // Started from the window's Loaded event; clearing first means a repeat call replaces
            // the dots rather than adding more.
            if (_ledCanvas == null) return;
            _ledCanvas.Children.Clear();

            // W holds 1840, the perimeter 2×(380+540) of the compact window, and H holds 380, its
            // width. The fractions are cumulative distances along that perimeter.
            double W = 1840, H = 380;
            // Worked values: t1 = 920/1840 = 0.5, t2 = 1300/1840 ≈ 0.7065, t3 = 380/380 = 1.
            double t1 = 920.0 / W, t2 = 1300.0 / W, t3 = 380.0 / H;

            // Six dots of decreasing size, opacity and glow, each starting 0.35 s after the
            // previous one, form a fading trail behind the lead dot.
            var dotConfigs = new[] {
                (size: 5.5, opacity: 1.0,  beginSecs: 0.0,  blur: 16.0),
                (size: 4.5, opacity: 0.8,  beginSecs: 0.35, blur: 12.0),
                (size: 3.5, opacity: 0.55, beginSecs: 0.7,  blur: 9.0),
                (size: 2.8, opacity: 0.35, beginSecs: 1.05, blur: 7.0),
                (size: 2.2, opacity: 0.2,  beginSecs: 1.4,  blur: 5.0),
                (size: 1.8, opacity: 0.1,  beginSecs: 1.75, blur: 4.0),
            };

            foreach (var cfg in dotConfigs)
            {
                var dot = _CreateLedDot(cfg.size, cfg.blur);
                _ledCanvas.Children.Add(dot);
                // The arguments shift position. _AnimateLedDot's t1 receives t3·H/W = 380/1840 ≈
                // 0.2065 (end of the top edge), its t2 receives 0.5 (end of the right edge), and
                // its t3 receives ≈ 0.7065 (end of the bottom edge). Over 8 s the dot therefore
                // moves at a steady 1840/8 = 230 pixels per second.
                _AnimateLedDot(dot, 380, 540, t3 * H / W, t1, t2, 8.0, cfg.size / 2.0, cfg.beginSecs, cfg.opacity);
            }
        }

        private Ellipse _CreateLedDot(double size, double blur)
        {
            // Opacity starts at 0 so each dot stays invisible until its delayed animation begins.
            var dot = new Ellipse { Width = size, Height = size, Opacity = 0 };
            // Radial fill: white centre, cyan at half radius and a transparent edge, giving a soft
            // point of light.
            dot.Fill = new RadialGradientBrush(new GradientStopCollection
            {
                new GradientStop(WpfColors.White, 0.0),
                new GradientStop((WpfColor)WpfColorConv.ConvertFromString("#00D9FF"), 0.5),
                new GradientStop(WpfColors.Transparent, 1.0),
            });
            // Zero shadow depth turns the drop shadow into an even cyan glow around the dot, with
            // its radius set per dot.
            dot.Effect = new DropShadowEffect
            {
                Color = (WpfColor)WpfColorConv.ConvertFromString("#00D9FF"),
                ShadowDepth = 0,
                BlurRadius = blur,
                Opacity = 1
            };
            return dot;
        }

        /// <summary>
        /// Moves one dot clockwise around a W×H rectangle with three looping key-frame animations.
        /// They share a duration and start delay, so X, Y and opacity stay in step. Offsetting by
        /// halfSize centres the dot on the edge line.
        /// </summary>
        private void _AnimateLedDot(Ellipse dot, double W, double H,
            double t1, double t2, double t3, double duration, double halfSize, double beginSec, double fullOpacity)
        {
            var begin = TimeSpan.FromSeconds(beginSec);
            var repeatForever = RepeatBehavior.Forever;

            // Horizontal (X)
            var animX = new DoubleAnimationUsingKeyFrames
            {
                RepeatBehavior = repeatForever,
                BeginTime = begin,
                Duration = new Duration(TimeSpan.FromSeconds(duration))
            };
            // X path: from 0 to W by t1 (top edge), held at W until t2 while Y descends (right
            // edge), back to 0 by t3 (bottom edge), then held at 0 to the end (left edge). Linear
            // frames keep the speed constant along each edge.
            animX.KeyFrames.Add(new LinearDoubleKeyFrame(-halfSize, KeyTime.FromPercent(0)));
            animX.KeyFrames.Add(new LinearDoubleKeyFrame(W - halfSize, KeyTime.FromPercent(t1)));
            animX.KeyFrames.Add(new LinearDoubleKeyFrame(W - halfSize, KeyTime.FromPercent(t2)));
            // Key time t3 is where the bottom edge ends; from there the dot stays on the left edge
            // line while Y changes.
            animX.KeyFrames.Add(new LinearDoubleKeyFrame(-halfSize, KeyTime.FromPercent(t3)));
            animX.KeyFrames.Add(new LinearDoubleKeyFrame(-halfSize, KeyTime.FromPercent(1)));
            dot.BeginAnimation(Canvas.LeftProperty, animX);

            // Vertical (Y)
            var animY = new DoubleAnimationUsingKeyFrames
            {
                RepeatBehavior = repeatForever,
                BeginTime = begin,
                Duration = new Duration(TimeSpan.FromSeconds(duration))
            };
            // Y stays at the top until t1, drops to H by t2, stays at the bottom until t3, then
            // climbs back by the end of the loop.
            animY.KeyFrames.Add(new LinearDoubleKeyFrame(-halfSize, KeyTime.FromPercent(0)));
            animY.KeyFrames.Add(new LinearDoubleKeyFrame(-halfSize, KeyTime.FromPercent(t1)));
            animY.KeyFrames.Add(new LinearDoubleKeyFrame(H - halfSize, KeyTime.FromPercent(t2)));
            animY.KeyFrames.Add(new LinearDoubleKeyFrame(H - halfSize, KeyTime.FromPercent(t3)));
            animY.KeyFrames.Add(new LinearDoubleKeyFrame(-halfSize, KeyTime.FromPercent(1)));
            dot.BeginAnimation(Canvas.TopProperty, animY);

            // Opacity
            var animO = new DoubleAnimationUsingKeyFrames
            {
                RepeatBehavior = repeatForever,
                BeginTime = begin,
                Duration = new Duration(TimeSpan.FromSeconds(duration))
            };
            // Fades in over the first 3% (0.24 s of 8 s), holds, and fades out over the last 5%
            // (0.4 s), so each lap shows a brief dip near the top-left corner where the loop
            // restarts.
            animO.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
            animO.KeyFrames.Add(new LinearDoubleKeyFrame(fullOpacity, KeyTime.FromPercent(0.03)));
            animO.KeyFrames.Add(new LinearDoubleKeyFrame(fullOpacity, KeyTime.FromPercent(0.95)));
            animO.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));
            dot.BeginAnimation(UIElement.OpacityProperty, animO);
        }
    }
}
