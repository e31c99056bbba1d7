/*
 * Builds, entirely in code, a frameless dialog for editing an IFC export configuration: a sidebar
 * of saved presets, six tabs of fields and a footer of actions. The constructor installs shared
 * styles, loads presets from IFCConfigRepository, picks a working copy held in _atual, builds the
 * controls and then pushes _atual into them. Controls are filled from a config by
 * _CarregarConfigNoFormulario and read back by _ColetarFormularioNaConfig. Preset actions go
 * through the repository and then rebuild the list, and _suprimirSelectionChanged mutes the
 * handler during the rebuild's re-selection. Aplicar copies the form into _atual, exposes it as
 * ConfigSelecionada and closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Win32; // SaveFileDialog / OpenFileDialog
using Artemis.Exportar.IFCColorido; // IFCExportConfig, IFCConfigRepository
using Artemis.FrontEnd.Shared;      // TitleBarButtons, RevitWindowCentering

namespace Artemis.FrontEnd.Exportar
{
    /// <summary>
    /// Janela de Configuração IFC do RaltaTix. Paleta roxa,
    /// janela frameless, título/navegação no topo e conteúdo com cards.
    /// </summary>
    public class IFCConfigWindow : Window
    {
        // ---------------------------------------------------------------
        //  PALETA
        // ---------------------------------------------------------------
        // Fundos/texto variam com o tema claro/escuro. Os roxos são fixos.
        private static Color ClrViolet => _Hex("#7355C8");
        // Texto roxo (ênfase) — mais claro no escuro para manter o contraste
        private static Color ClrVioletSoft => _Hex(Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? "#A78BFA" : "#9B7BD8");
        private static Color ClrVioletDeep => _Hex("#5F46AB");
        /// <summary>
        /// Each color property is recomputed on every read: it checks ArtemisTheme.IsEscuro and
        /// parses the hex again. A brush built from it keeps the color of the theme active at that
        /// moment and does not follow a later theme switch while the window is open.
        /// </summary>
        private static Color ClrBg => _Hex(Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? "#0F0F17" : "#FFFFFF");
        private static Color ClrHeaderBg => _Hex(Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? "#13131F" : "#F8F9FB");
        private static Color ClrSidebarBg => _Hex(Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? "#151521" : "#F3F4F6");
        private static Color ClrCard => _Hex(Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? "#1A1A28" : "#FFFFFF");
        private static Color ClrField => _Hex(Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? "#1F1F30" : "#FFFFFF");
        private static Color ClrFieldBorder => _Hex(Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? "#2E2E44" : "#D1D5DB");
        private static Color ClrDivider => _Hex(Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? "#232334" : "#E5E7EB");
        private static Color ClrText => _Hex(Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? "#E6E6F0" : "#1F2937");
        private static Color ClrTextDim => _Hex(Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? "#A0A0B5" : "#6B7280");
        private static Color ClrTextFaint => _Hex(Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? "#6B6B80" : "#9CA3AF");
        private static Color ClrHover => _Hex(Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? "#24243A" : "#F5F3FA");

        // ---------------------------------------------------------------

        // PROPRIEDADES PÚBLICAS
        public IFCExportConfig ConfigSelecionada { get; private set; }

        /// <summary>
        /// Snapshot of the saved presets. IFCConfigRepository.Listar replaces it in the constructor
        /// and on every list rebuild. The constructor uses its first entry as the fallback starting
        /// config when no initial config is passed.
        /// </summary>
        private List<IFCExportConfig> _presets;
        /// <summary>
        /// Working copy edited by the form. Every assignment in this class gives it a clone or a
        /// fresh instance, so editing never touches the objects held by the list. It is what
        /// Aplicar returns, what Salvar preset and Exportar write, and the name that list
        /// pre-selection looks for.
        /// </summary>
        private IFCExportConfig _atual;

        // Sidebar
        private ListBox _lstPresets;

        // Conteúdo
        private TabControl _tabs;

        /// <summary>
        /// Quando _suprimirSelectionChanged estiver setado, o handler de
        /// SelectionChanged retorna cedo. Usado em _PreSelecionarPresetAtual para
        /// evitar que a pré-seleção durante o setup re-dispare o handler.
        /// </summary>
        private bool _suprimirSelectionChanged;

        // ---------------------------------------------------------------
        //  ÍCONES — Segoe MDL2 Assets
        // ---------------------------------------------------------------
        private const string GL_SETTINGS = "\uE713"; // gear
        private const string GL_CLOSE    = "\uE8BB"; // close
        private const string GL_PIN      = "\uE707"; // pin
        private const string GL_CUBE     = "\uF158"; // 3D object
        private const string GL_SWITCH   = "\uE895"; // sync
        private const string GL_PALETTE  = "\uE790"; // color palette
        private const string GL_DOC      = "\uE8A5"; // document
        private const string GL_LIST     = "\uE8FD"; // bullet list
        private const string GL_LAYERS   = "\uE81E"; // layers
        private const string GL_WORLD    = "\uE81D"; // globe
        private const string GL_PLUS     = "\uE710"; // add
        private const string GL_EDIT     = "\uE70F"; // edit
        private const string GL_COPY     = "\uE8C8"; // copy
        private const string GL_TRASH    = "\uE74D"; // delete
        private const string GL_DOWNLOAD = "\uE896"; // download
        private const string GL_UPLOAD   = "\uE898"; // upload
        private const string GL_INFO     = "\uE946"; // info
        private const string GL_REFRESH  = "\uE72C"; // reseta
        private const string GL_BOOKMARK = "\uE8A7"; // bookmark
        private const string GL_CHECK    = "\uE73E"; // check
        private const string GL_BUILDING = "\uE80F"; // building
        private const string GL_CLASSIFY = "\uE8EC"; // classification
        private const string GL_FILTER   = "\uE71C"; // filter
        private const string GL_FOLDER   = "\uE8B7"; // folder
        private const string GL_SAVE     = "\uE74E"; // save

        // =================== CONTROLES — GERAL ===================
        private ComboBox _cbVersaoIFC, _cbExchReq, _cbTipoArquivo, _cbLimitesEspaco;
        private CheckBox _chkDividirPCD;
        private TextBox _tbFileHeaderAut, _tbFileHeaderOrg, _tbFileHeaderAdr;
        private TextBox _tbFileHeaderApp, _tbFileHeaderAuth;
        private TextBox _tbEndLinha1, _tbEndLinha2, _tbEndCidade, _tbEndEstado;
        private TextBox _tbEndCEP, _tbEndPais, _tbEndProp;
        private CheckBox _chkEndSite, _chkEndBuilding;
        private TextBox _tbMapeamentoCat;

        // =================== CONTROLES — CONTEÚDO ADICIONAL ===================
        private ComboBox _cbArqVinculados;
        private CheckBox _chkSoVisiveis, _chkRoomsIn3D, _chkAco, _chkPlanta2D, _chkEixosForro;

        // =================== CONTROLES — PSETS ===================
        private CheckBox _chkPsetRevit, _chkPsetComunsIFC, _chkQuantBase, _chkPsetMaterial;
        private CheckBox _chkTabelasPset, _chkTabelasPsetSoIFC;
        private CheckBox _chkPsetUsuario, _chkPermitirTipo;
        private CheckBox _chkMapeamentoParam;
        private TextBox _tbCaminhoPsetUsu, _tbCaminhoMapParam;
        private TextBox _tbClassNome, _tbClassFonte, _tbClassEdicao, _tbClassData, _tbClassLocal, _tbClassCampo;

        // =================== CONTROLES — LOD ===================
        private ComboBox _cbLod;

        // =================== CONTROLES — AVANÇADO ===================
        private CheckBox _chkAvPecasComo, _chkAvSolidoMisto, _chkAvVistaAtiva,
                         _chkAvNomeTipo, _chkAv2DVolume, _chkAvSiteElev,
                         _chkAvGuid, _chkAvBBox, _chkAvTriang,
                         _chkAvIfcTypeSoNome, _chkAvVisivelEntity, _chkAvHostUnico,
                         _chkAvAutorModif, _chkAvBarrasUnif;
        /// <summary>
        /// Free-text list of IFC entity names; its content is split into EntidadesIFCExcluidas when
        /// the form is collected, and rebuilt joined with ; when a config is loaded.
        /// </summary>
        private TextBox _tbExcludeFilter;

        // =================== CONTROLES — GEOREFERÊNCIA ===================
        private ComboBox _cbLocalProj;
        private TextBox _tbEPSG, _tbCrsNome, _tbCrsDesc, _tbDatum;
        /// <summary>
        /// The four offsets are shown with the invariant round-trip format and read back through
        /// _ParseDouble, so what the user types must use a dot or comma as the decimal mark.
        /// </summary>
        private TextBox _tbEastings, _tbNorthings, _tbElev, _tbAnguloN;

        // ---------------------------------------------------------------
        public IFCConfigWindow(IFCExportConfig configInicial = null)
        {
            // ---- Janela ----
            Title = "RALTATIX — Configuração IFC";
            Width  = 1080;
            Height = 720;
            MinWidth  = 940;
            MinHeight = 600;
            // Manual startup location because the position is computed later by
            // RevitWindowCentering in OnSourceInitialized, once a native handle exists.
            WindowStartupLocation = WindowStartupLocation.Manual;
            // WindowStyle None together with AllowsTransparency and a transparent Background
            // removes the system frame. The rounded Border built in _MontarUI becomes the visible
            // edge, and the header with TitleBarButtons supplies dragging, minimize and close. WPF
            // accepts AllowsTransparency only with WindowStyle None and only before the window is
            // shown, which setting it here satisfies.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResize;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            // Window-level Foreground so any text that inherits instead of setting its own brush
            // uses the theme text color.
            Foreground = new SolidColorBrush(ClrText);
            FontFamily = new FontFamily("Inter, Segoe UI Variable Display, Segoe UI Variable, Segoe UI, Arial, sans-serif");
            FontSize = 13;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
            // Layout rounding and pixel snapping keep the many 1-unit borders and dividers sharp
            // instead of blurred across two pixels.
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;

            // Must run before _MontarUI. The sidebar fetches the keyed PresetItemStyle from
            // Resources while it is built, and the implicit TextBox, ComboBox, CheckBox, TabItem
            // and Expander styles must be present when those controls are created.
            _InstalarEstilos();

            // First read of the presets, used only to choose the starting config. _MontarSidebar
            // reads them again through _RepovoarListaPresets.
            _presets = IFCConfigRepository.Listar();

            // Preset inicial:
            //  - Se passaram uma config via construtor, abre nela
            //  - Senao, abre no primeiro preset da lista
            //  - Fallback final: `new IFCExportConfig()` (defaults da classe)
            _atual = configInicial?.Clone()
                  ?? _presets.FirstOrDefault()?.Clone()
                  ?? new IFCExportConfig();

            // Even when the start is a built-in preset, the working copy is marked as not
            // built-in, so it never carries that flag into a save.
            _atual.IsBuiltIn = false; // sempre começa como "novo" (não built-in)

            // _atual must be set before this call: building the sidebar repopulates the list and
            // pre-selects the entry whose Nome matches _atual.Nome. The form controls exist only
            // after this call, which is why loading the config into them comes next and not
            // earlier.
            _MontarUI();
            _CarregarConfigNoFormulario(_atual);
        }

        // ---------------------------------------------------------------
        //  CENTRALIZAÇÃO
        // ---------------------------------------------------------------
        protected override void OnSourceInitialized(EventArgs e)
        {
            // The native window handle exists from this point, and centering over the host window
            // needs it. Calling base first keeps the standard initialization order.
            base.OnSourceInitialized(e);
            // Centraliza a janela sobre a janela principal do Revit.
            RevitWindowCentering.CentralizarNoRevit(this);
        }

        /// <summary>
        /// Injeta os estilos compartilhados: ScrollBar fino,
        /// TextBox, ComboBox, CheckBox, ListBoxItem da sidebar, TabItem e Expander. Os recursos
        /// ficam acessíveis pelo nome (FindResource) e os locais os encontram pela árvore.
        /// </summary>
        private void _InstalarEstilos()
        {
            // The hex strings are taken once here, so the installed styles carry the theme colors
            // of the moment the window is created. _ToHex drops alpha, so each is a plain #RRGGBB.
            string aH = _ToHex(ClrViolet), aS = _ToHex(ClrVioletSoft), aD = _ToHex(ClrVioletDeep);
            string bgF = _ToHex(ClrField), bd = _ToHex(ClrFieldBorder), txt = _ToHex(ClrText),
                   dim = _ToHex(ClrTextDim), faint = _ToHex(ClrTextFaint), hover = _ToHex(ClrHover),
                   surf = _ToHex(ClrCard);

            // The dictionary is an interpolated verbatim string. {bd}, {txt} and the like insert
            // the hex colors, while doubled braces produce the literal braces of markup extensions
            // such as {x:Type ScrollBar} and {TemplateBinding Padding}. Styles with only a
            // TargetType are keyed by that type, so once merged they apply implicitly to every
            // control of that type in this window. ComboToggleStyle is used by the ComboBox
            // template through StaticResource; PresetItemStyle is fetched by name in
            // _MontarSidebar.
            var dict = (ResourceDictionary)XamlReader.Parse($@"<ResourceDictionary xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                    xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">

    <!-- ScrollBar fino -->
    <Style TargetType=""{{x:Type ScrollBar}}"">
        <Setter Property=""Background"" Value=""Transparent""/>
        <Setter Property=""BorderThickness"" Value=""0""/>
        <Setter Property=""Width"" Value=""8""/>
        <Setter Property=""MinWidth"" Value=""8""/>
        <Setter Property=""Template"">
            <Setter.Value>
                <ControlTemplate TargetType=""{{x:Type ScrollBar}}"">
                    <Grid Background=""Transparent"">
                        <Track x:Name=""PART_Track"" IsDirectionReversed=""true"">
                            <Track.Thumb>
                                <Thumb>
                                    <Thumb.Template>
                                        <ControlTemplate TargetType=""Thumb"">
                                            <Border CornerRadius=""4"" Background=""{bd}"" Margin=""2""/>
                                        </ControlTemplate>
                                    </Thumb.Template>
                                </Thumb>
                            </Track.Thumb>
                        </Track>
                    </Grid>
                </ControlTemplate>
            </Setter.Value>
        </Setter>
        <Style.Triggers>
            <Trigger Property=""Orientation"" Value=""Horizontal"">
                <Setter Property=""Height"" Value=""8""/>
                <Setter Property=""MinHeight"" Value=""8""/>
                <Setter Property=""Width"" Value=""Auto""/>
            </Trigger>
        </Style.Triggers>
    </Style>

    <!-- TextBox -->
    <Style TargetType=""{{x:Type TextBox}}"">
        <Setter Property=""Background"" Value=""{bgF}""/>
        <Setter Property=""Foreground"" Value=""{txt}""/>
        <Setter Property=""CaretBrush"" Value=""{aH}""/>
        <Setter Property=""SelectionBrush"" Value=""{aH}""/>
        <Setter Property=""BorderBrush"" Value=""{bd}""/>
        <Setter Property=""BorderThickness"" Value=""1""/>
        <Setter Property=""Padding"" Value=""10,7,10,7""/>
        <Setter Property=""FontSize"" Value=""13""/>
        <Setter Property=""VerticalContentAlignment"" Value=""Center""/>
        <Setter Property=""Template"">
            <Setter.Value>
                <ControlTemplate TargetType=""{{x:Type TextBox}}"">
                    <Border x:Name=""b""
                            Background=""{{TemplateBinding Background}}""
                            BorderBrush=""{{TemplateBinding BorderBrush}}""
                            BorderThickness=""{{TemplateBinding BorderThickness}}""
                            CornerRadius=""6"">
                        <ScrollViewer x:Name=""PART_ContentHost""
                                      Margin=""{{TemplateBinding Padding}}""
                                      VerticalAlignment=""Center""/>
                    </Border>
                    <ControlTemplate.Triggers>
                        <Trigger Property=""IsMouseOver"" Value=""True"">
                            <Setter TargetName=""b"" Property=""BorderBrush"" Value=""#4A4A66""/>
                        </Trigger>
                        <Trigger Property=""IsKeyboardFocused"" Value=""True"">
                            <Setter TargetName=""b"" Property=""BorderBrush"" Value=""{aH}""/>
                        </Trigger>
                    </ControlTemplate.Triggers>
                </ControlTemplate>
            </Setter.Value>
        </Setter>
    </Style>

    <!-- ComboBox -->
    <Style x:Key=""ComboToggleStyle"" TargetType=""ToggleButton"">
        <Setter Property=""Background"" Value=""Transparent""/>
        <Setter Property=""Foreground"" Value=""{txt}""/>
        <Setter Property=""Focusable"" Value=""False""/>
        <Setter Property=""Template"">
            <Setter.Value>
                <ControlTemplate TargetType=""ToggleButton"">
                    <Grid>
                        <Border x:Name=""bd""
                                Background=""{bgF}""
                                BorderBrush=""{bd}""
                                BorderThickness=""1""
                                CornerRadius=""6""/>
                        <TextBlock x:Name=""ch""
                                   Text=""&#xE70D;""
                                   FontFamily=""Segoe MDL2 Assets""
                                   FontSize=""10""
                                   Foreground=""{dim}""
                                   HorizontalAlignment=""Right""
                                   VerticalAlignment=""Center""
                                   Margin=""0,0,12,0""/>
                    </Grid>
                    <ControlTemplate.Triggers>
                        <Trigger Property=""IsMouseOver"" Value=""True"">
                            <Setter TargetName=""bd"" Property=""BorderBrush"" Value=""#4A4A66""/>
                        </Trigger>
                        <Trigger Property=""IsChecked"" Value=""True"">
                            <Setter TargetName=""bd"" Property=""BorderBrush"" Value=""{aH}""/>
                        </Trigger>
                    </ControlTemplate.Triggers>
                </ControlTemplate>
            </Setter.Value>
        </Setter>
    </Style>

    <Style TargetType=""{{x:Type ComboBox}}"">
        <Setter Property=""Foreground"" Value=""{txt}""/>
        <Setter Property=""Background"" Value=""{bgF}""/>
        <Setter Property=""BorderBrush"" Value=""{bd}""/>
        <Setter Property=""FontSize"" Value=""13""/>
        <Setter Property=""Padding"" Value=""10,6,28,6""/>
        <Setter Property=""MinHeight"" Value=""34""/>
        <Setter Property=""VerticalContentAlignment"" Value=""Center""/>
        <Setter Property=""Template"">
            <Setter.Value>
                <ControlTemplate TargetType=""{{x:Type ComboBox}}"">
                    <Grid>
                        <ToggleButton x:Name=""tbtn""
                                      Style=""{{StaticResource ComboToggleStyle}}""
                                      IsChecked=""{{Binding IsDropDownOpen, RelativeSource={{RelativeSource TemplatedParent}}, Mode=TwoWay}}""/>
                        <ContentPresenter x:Name=""cp""
                                          Margin=""{{TemplateBinding Padding}}""
                                          VerticalAlignment=""Center""
                                          HorizontalAlignment=""Left""
                                          Content=""{{TemplateBinding SelectionBoxItem}}""
                                          ContentTemplate=""{{TemplateBinding SelectionBoxItemTemplate}}""
                                          ContentTemplateSelector=""{{TemplateBinding ItemTemplateSelector}}""
                                          IsHitTestVisible=""False""/>
                        <Popup x:Name=""PART_Popup""
                               AllowsTransparency=""True""
                               Placement=""Bottom""
                               IsOpen=""{{TemplateBinding IsDropDownOpen}}""
                               PopupAnimation=""Fade"">
                            <Border Background=""{surf}"" BorderBrush=""{bd}"" BorderThickness=""1"" CornerRadius=""6"" Margin=""0,4,0,0"">
                                <ScrollViewer MaxHeight=""280"">
                                    <StackPanel IsItemsHost=""True""/>
                                </ScrollViewer>
                            </Border>
                        </Popup>
                    </Grid>
                </ControlTemplate>
            </Setter.Value>
        </Setter>
    </Style>

    <Style TargetType=""{{x:Type ComboBoxItem}}"">
        <Setter Property=""Foreground"" Value=""{txt}""/>
        <Setter Property=""Padding"" Value=""12,8,12,8""/>
        <Setter Property=""FontSize"" Value=""13""/>
        <Setter Property=""Template"">
            <Setter.Value>
                <ControlTemplate TargetType=""{{x:Type ComboBoxItem}}"">
                    <Border x:Name=""b"" Background=""Transparent"" CornerRadius=""4"" Margin=""4,2,4,2"" Padding=""{{TemplateBinding Padding}}"">
                        <ContentPresenter/>
                    </Border>
                    <ControlTemplate.Triggers>
                        <Trigger Property=""IsMouseOver"" Value=""True"">
                            <Setter TargetName=""b"" Property=""Background"" Value=""{hover}""/>
                        </Trigger>
                        <Trigger Property=""IsHighlighted"" Value=""True"">
                            <Setter TargetName=""b"" Property=""Background"" Value=""{hover}""/>
                        </Trigger>
                        <Trigger Property=""IsSelected"" Value=""True"">
                            <Setter TargetName=""b"" Property=""Background"" Value=""#2A1F4C""/>
                        </Trigger>
                    </ControlTemplate.Triggers>
                </ControlTemplate>
            </Setter.Value>
        </Setter>
    </Style>

    <!-- CheckBox -->
    <Style TargetType=""{{x:Type CheckBox}}"">
        <Setter Property=""Foreground"" Value=""{txt}""/>
        <Setter Property=""FontSize"" Value=""13""/>
        <Setter Property=""VerticalContentAlignment"" Value=""Center""/>
        <Setter Property=""Template"">
            <Setter.Value>
                <ControlTemplate TargetType=""{{x:Type CheckBox}}"">
                    <StackPanel Orientation=""Horizontal"" Background=""Transparent"">
                        <Border x:Name=""box"" Width=""18"" Height=""18"" CornerRadius=""4""
                                Background=""{bgF}"" BorderBrush=""{bd}"" BorderThickness=""1.5""
                                VerticalAlignment=""Center"">
                            <TextBlock x:Name=""chk"" Text=""&#xE73E;"" FontFamily=""Segoe MDL2 Assets""
                                       FontSize=""11"" FontWeight=""Bold""
                                       Foreground=""White"" Opacity=""0""
                                       HorizontalAlignment=""Center"" VerticalAlignment=""Center""/>
                        </Border>
                        <ContentPresenter VerticalAlignment=""Center"" Margin=""10,0,0,0""
                                          RecognizesAccessKey=""True""/>
                    </StackPanel>
                    <ControlTemplate.Triggers>
                        <Trigger Property=""IsMouseOver"" Value=""True"">
                            <Setter TargetName=""box"" Property=""BorderBrush"" Value=""{aS}""/>
                        </Trigger>
                        <Trigger Property=""IsChecked"" Value=""True"">
                            <Setter TargetName=""box"" Property=""Background"" Value=""{aH}""/>
                            <Setter TargetName=""box"" Property=""BorderBrush"" Value=""{aH}""/>
                            <Setter TargetName=""chk"" Property=""Opacity"" Value=""1""/>
                        </Trigger>
                    </ControlTemplate.Triggers>
                </ControlTemplate>
            </Setter.Value>
        </Setter>
    </Style>

    <!-- ListBoxItem (sidebar presets) -->
    <Style x:Key=""PresetItemStyle"" TargetType=""{{x:Type ListBoxItem}}"">
        <Setter Property=""Foreground"" Value=""{txt}""/>
        <Setter Property=""Padding"" Value=""0""/>
        <Setter Property=""Margin"" Value=""6,2,6,2""/>
        <Setter Property=""Cursor"" Value=""Hand""/>
        <Setter Property=""HorizontalContentAlignment"" Value=""Stretch""/>
        <Setter Property=""Template"">
            <Setter.Value>
                <ControlTemplate TargetType=""{{x:Type ListBoxItem}}"">
                    <Border x:Name=""b"" CornerRadius=""8"" Padding=""10,10,10,10""
                            Background=""Transparent""
                            BorderThickness=""0"">
                        <ContentPresenter VerticalAlignment=""Center""/>
                    </Border>
                    <ControlTemplate.Triggers>
                        <Trigger Property=""IsMouseOver"" Value=""True"">
                            <Setter TargetName=""b"" Property=""Background"" Value=""{hover}""/>
                        </Trigger>
                        <Trigger Property=""IsSelected"" Value=""True"">
                            <!-- Roxo Artemis solido para selecionado;
                                 texto/icones brancos via TextElement.Foreground -->
                            <Setter TargetName=""b"" Property=""Background"" Value=""{aH}""/>
                            <Setter Property=""Foreground"" Value=""#FFFFFF""/>
                            <Setter Property=""TextElement.Foreground"" Value=""#FFFFFF""/>
                        </Trigger>
                    </ControlTemplate.Triggers>
                </ControlTemplate>
            </Setter.Value>
        </Setter>
    </Style>

    <!-- TabItem (topo com ícone + texto e underline violeta) -->
    <Style TargetType=""{{x:Type TabItem}}"">
        <Setter Property=""Foreground"" Value=""{dim}""/>
        <Setter Property=""Padding"" Value=""0""/>
        <Setter Property=""Margin"" Value=""0,0,4,0""/>
        <Setter Property=""Background"" Value=""Transparent""/>
        <Setter Property=""FontSize"" Value=""13""/>
        <Setter Property=""Cursor"" Value=""Hand""/>
        <Setter Property=""Template"">
            <Setter.Value>
                <ControlTemplate TargetType=""{{x:Type TabItem}}"">
                    <Grid>
                        <Grid.RowDefinitions>
                            <RowDefinition Height=""*""/>
                            <RowDefinition Height=""Auto""/>
                        </Grid.RowDefinitions>
                        <Border x:Name=""b"" Background=""Transparent"" Padding=""14,10,14,10"" CornerRadius=""6,6,0,0"">
                            <ContentPresenter ContentSource=""Header"" VerticalAlignment=""Center"" HorizontalAlignment=""Center"" RecognizesAccessKey=""True""/>
                        </Border>
                        <Border x:Name=""under"" Grid.Row=""1"" Height=""2"" Background=""Transparent"" CornerRadius=""2""/>
                    </Grid>
                    <ControlTemplate.Triggers>
                        <Trigger Property=""IsMouseOver"" Value=""True"">
                            <Setter Property=""Foreground"" Value=""{txt}""/>
                            <Setter TargetName=""b"" Property=""Background"" Value=""{hover}""/>
                        </Trigger>
                        <Trigger Property=""IsSelected"" Value=""True"">
                            <Setter Property=""Foreground"" Value=""{aH}""/>
                            <Setter TargetName=""under"" Property=""Background"" Value=""{aH}""/>
                        </Trigger>
                    </ControlTemplate.Triggers>
                </ControlTemplate>
            </Setter.Value>
        </Setter>
    </Style>

    <!-- Expander (seções colapsáveis) -->
    <Style TargetType=""{{x:Type Expander}}"">
        <Setter Property=""Foreground"" Value=""{txt}""/>
        <Setter Property=""Background"" Value=""{surf}""/>
        <Setter Property=""IsExpanded"" Value=""True""/>
        <Setter Property=""Template"">
            <Setter.Value>
                <ControlTemplate TargetType=""{{x:Type Expander}}"">
                    <Border Background=""{surf}"" CornerRadius=""8"" BorderBrush=""{bd}"" BorderThickness=""1"" Margin=""0,10,0,0"">
                        <Grid>
                            <Grid.RowDefinitions>
                                <RowDefinition Height=""Auto""/>
                                <RowDefinition Height=""Auto""/>
                            </Grid.RowDefinitions>
                            <ToggleButton x:Name=""tg"" IsChecked=""{{Binding IsExpanded, RelativeSource={{RelativeSource TemplatedParent}}, Mode=TwoWay}}""
                                          Background=""Transparent"" BorderThickness=""0"" Cursor=""Hand"" Focusable=""False"" HorizontalContentAlignment=""Stretch"">
                                <ToggleButton.Template>
                                    <ControlTemplate TargetType=""ToggleButton"">
                                        <Border Background=""Transparent"" Padding=""14,12,14,12"">
                                            <ContentPresenter/>
                                        </Border>
                                    </ControlTemplate>
                                </ToggleButton.Template>
                                <Grid>
                                    <ContentPresenter ContentSource=""Header"" HorizontalAlignment=""Left"" VerticalAlignment=""Center""/>
                                    <TextBlock x:Name=""chev"" Text=""&#xE70D;"" FontFamily=""Segoe MDL2 Assets"" FontSize=""11""
                                               Foreground=""{dim}"" HorizontalAlignment=""Right"" VerticalAlignment=""Center""/>
                                </Grid>
                            </ToggleButton>
                            <ContentPresenter x:Name=""cp"" Grid.Row=""1"" Margin=""14,0,14,14"" Visibility=""Collapsed""/>
                        </Grid>
                    </Border>
                    <ControlTemplate.Triggers>
                        <Trigger Property=""IsExpanded"" Value=""True"">
                            <Setter TargetName=""cp"" Property=""Visibility"" Value=""Visible""/>
                            <Setter TargetName=""chev"" Property=""Text"" Value=""&#xE70D;""/>
                        </Trigger>
                        <Trigger Property=""IsExpanded"" Value=""False"">
                            <Setter TargetName=""chev"" Property=""Text"" Value=""&#xE76C;""/>
                        </Trigger>
                    </ControlTemplate.Triggers>
                </ControlTemplate>
            </Setter.Value>
        </Setter>
    </Style>

</ResourceDictionary>");

            // Mescla os estilos no dicionário de recursos da janela
            foreach (var key in dict.Keys)
                Resources[key] = dict[key];
        }

        /// <summary>
        /// Assembles the root layout: a Border with 12-unit corners holding a three-row Grid, with
        /// the header in row 0, the sidebar and tabs in row 1, and the footer in row 2. The header
        /// and footer builders set their own Grid.Row, while the body's row is set here. Building
        /// the sidebar and tabs here is what creates every form control field.
        /// </summary>
        private void _MontarUI()
        {
            // Theme brushes from ArtemisTheme paint the window background and outline, because the
            // Window's own Background is transparent.
            var border = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = ArtemisTheme.FundoJanelaBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1)
            };

            var root = new Grid();

            // ajusta recorte (clipping) para que os cantos fiquem arredondados
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });       // header
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // body
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });       // footer
            // The clip is rebuilt on every resize with the same 12-unit radius as the border. This
            // keeps the square-cornered header and footer backgrounds from painting over the
            // rounded corners; a clip computed once would go stale as soon as the window size
            // changed.
            root.SizeChanged += (s, e) =>
            {
                root.Clip = new RectangleGeometry(new Rect(0, 0, root.ActualWidth, root.ActualHeight), 12, 12);
            };

            // ---------------- HEADER ----------------
            root.Children.Add(_MontarHeader());

            // ---------------- BODY: SIDEBAR + PAINEL ----------------
            var body = new Grid();
            // Fixed 260-unit sidebar column, with the tab panel taking the remaining width.
            // _MontarSidebar and _MontarPainelAbas assign their own columns 0 and 1.
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            body.Children.Add(_MontarSidebar());
            body.Children.Add(_MontarPainelAbas());
            Grid.SetRow(body, 1);
            root.Children.Add(body);

            // ---------------- FOOTER ----------------
            root.Children.Add(_MontarFooter());

            border.Child = root;
            Content = border;
        }
        // ---------------------------------------------------------------
        //  HEADER (ícone + título + subtítulo + botões de janela)
        // ---------------------------------------------------------------
        private Border _MontarHeader()
        {
            // Bottom border only, acting as the divider between header and body. The right padding
            // is smaller than the left so the window buttons sit close to the edge.
            var header = new Border
            {
                Background = new SolidColorBrush(ClrHeaderBg),
                BorderBrush = new SolidColorBrush(ClrDivider),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(24, 18, 8, 18),
                Cursor = Cursors.Arrow
            };

            // Three columns: icon at its own size, title stretching, and the window buttons at
            // their own size on the right.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // ícone
            var bignIcon = new Border
            {
                Width = 48, Height = 48,
                CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(ClrViolet),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 16, 0)
            };
            bignIcon.Child = new TextBlock
            {
                Text = GL_SETTINGS,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 22,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(bignIcon, 0);
            grid.Children.Add(bignIcon);

            // título + subtítulo
            var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titleStack.Children.Add(new TextBlock
            {
                Text = "CONFIGURAÇÃO DE EXPORTAÇÃO IFC",
                FontSize = 19,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(ClrText)
            });
            titleStack.Children.Add(new TextBlock
            {
                Text = "Defina as configurações para exportar o modelo no formato IFC.",
                FontSize = 12.5,
                Foreground = new SolidColorBrush(ClrTextDim),
                Margin = new Thickness(0, 3, 0, 0)
            });
            Grid.SetColumn(titleStack, 1);
            grid.Children.Add(titleStack);

            // botões de janela
            var btns = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Right };
            // Minimizing goes through WindowState because the system frame and its buttons are
            // removed.
            btns.Children.Add(TitleBarButtons.CriarMinimizar(() => WindowState = WindowState.Minimized));
            // Closing from the title bar counts as a cancel. Assigning DialogResult throws when
            // the window was not opened with ShowDialog, hence the empty catch. Close runs whether
            // or not the assignment succeeded.
            btns.Children.Add(TitleBarButtons.CriarFechar(() =>
            {
                // fecha como CANCEL
                try { DialogResult = false; } catch { }
                Close();
            }));
            Grid.SetColumn(btns, 2);
            grid.Children.Add(btns);

            header.Child = grid;

            // arrastar pelo header
            header.MouseLeftButtonDown += (s, e) =>
            {
                // Only single clicks start a drag, so a double click does nothing. DragMove throws
                // when the left button is no longer pressed, and the empty catch absorbs that.
                if (e.ClickCount == 1) try { DragMove(); } catch { }
            };

            // Row 0 of the root grid built in _MontarUI.
            Grid.SetRow(header, 0);
            return header;
        }

        // ---------------------------------------------------------------
        //  SIDEBAR (título + lista de presets + novo + 5 botões pequenos)
        // ---------------------------------------------------------------
        private Border _MontarSidebar()
        {
            // Right border only, dividing the sidebar from the tab panel.
            var sidebar = new Border
            {
                Background = new SolidColorBrush(ClrSidebarBg),
                BorderBrush = new SolidColorBrush(ClrDivider),
                BorderThickness = new Thickness(0, 0, 1, 0)
            };

            // Four rows, and only the list row stretches. The Nova button and the small action row
            // stay pinned at the bottom while the list scrolls.
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });            // titulo SIDEBAR
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // lista presets
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });            // botão "+ Nova"
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });            // 5 botões pequenos

            // --- título da sidebar (sec-label) ---
            var sideLabel = new TextBlock
            {
                Text = "CONFIGURAÇÕES",
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(ClrTextDim),
                Margin = new Thickness(22, 20, 22, 10)
            };
            Grid.SetRow(sideLabel, 0);
            grid.Children.Add(sideLabel);

            // --- lista de presets ---
            _lstPresets = new ListBox
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(6, 0, 6, 0),
                ItemContainerStyle = (Style)Resources["PresetItemStyle"],
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            // Horizontal scrolling is disabled, so long names are trimmed with an ellipsis by the
            // item template instead of widening the list.
            ScrollViewer.SetHorizontalScrollBarVisibility(_lstPresets, ScrollBarVisibility.Disabled);

            // Nome do preset + icone por palavra-chave.
            _lstPresets.ItemTemplate = _CriarTemplatePresetItem();

            // Choosing a preset replaces the working copy with a clone of it and reloads every
            // control, so unsaved edits in the form are discarded. The clone is marked not
            // built-in, like the constructor's starting copy. The handler returns early while
            // _PreSelecionarPresetAtual is selecting programmatically.
            _lstPresets.SelectionChanged += (s, e) =>
            {
                // Suprime o handler durante a pre-selecao feita ao repovoar a lista.
                if (_suprimirSelectionChanged) return;
                IFCExportConfig sel = null;
                // Items are normally _PresetView wrappers; a raw IFCExportConfig is also accepted,
                // and any other item or a cleared selection leaves sel null, so nothing is
                // reloaded.
                if (_lstPresets.SelectedItem is _PresetView pv) sel = pv.Config;
                else if (_lstPresets.SelectedItem is IFCExportConfig raw) sel = raw;
                if (sel != null)
                {
                    _atual = sel.Clone();
                    _atual.IsBuiltIn = false;
                    _CarregarConfigNoFormulario(_atual);
                }
            };

            // Fills the list and pre-selects the entry matching _atual, which is why _atual must
            // already be set when _MontarUI runs.
            _RepovoarListaPresets();
            Grid.SetRow(_lstPresets, 1);
            grid.Children.Add(_lstPresets);

            // --- botão "+ Nova" ---
            var btnNova = _BtnPrimario(GL_PLUS, "Nova");
            // Left-aligned so the primary button keeps its natural width instead of stretching
            // across the sidebar.
            btnNova.Margin = new Thickness(16, 12, 16, 8);
            btnNova.HorizontalAlignment = HorizontalAlignment.Left;
            btnNova.Click += (s, e) => _NovoPreset();
            Grid.SetRow(btnNova, 2);
            grid.Children.Add(btnNova);

            // --- 5 botões pequenos (Renomear / Duplicar / Excluir / Importar / Exportar) ---
            var smallPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(16, 0, 16, 18)
            };
            // Rename, duplicate, delete, import and export, each a 34-unit square showing only a
            // glyph, with the action name as its tooltip.
            smallPanel.Children.Add(_BtnIconeQuadrado(GL_EDIT,     "Renomear",  (s, e) => _RenomearPreset()));
            smallPanel.Children.Add(_BtnIconeQuadrado(GL_COPY,     "Duplicar",  (s, e) => _DuplicarPreset()));
            smallPanel.Children.Add(_BtnIconeQuadrado(GL_TRASH,    "Excluir",   (s, e) => _ExcluirPreset()));
            smallPanel.Children.Add(_BtnIconeQuadrado(GL_UPLOAD,   "Importar",  (s, e) => _ImportarPreset()));
            smallPanel.Children.Add(_BtnIconeQuadrado(GL_DOWNLOAD, "Exportar",  (s, e) => _ExportarPreset()));
            Grid.SetRow(smallPanel, 3);
            grid.Children.Add(smallPanel);

            sidebar.Child = grid;
            Grid.SetColumn(sidebar, 0);
            return sidebar;
        }

        // ---------------------------------------------------------------
        //  TEMPLATE DO ListBoxItem na sidebar (nome + icone)
        // ---------------------------------------------------------------
        private DataTemplate _CriarTemplatePresetItem()
        {
            // The template is parsed from XAML. The glyph and the name bind to
            // _PresetView.IconeGlyph and Nome. Both TextBlocks bind Foreground to the containing
            // ListBoxItem, so the white foreground that PresetItemStyle sets on selection reaches
            // the text and the icon.
            var xaml =
@"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
               xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
    <Grid>
        <Grid.ColumnDefinitions>
            <ColumnDefinition Width=""Auto""/>
            <ColumnDefinition Width=""*""/>
        </Grid.ColumnDefinitions>
        <TextBlock Grid.Column=""0""
                   Text=""{Binding IconeGlyph}""
                   FontFamily=""Segoe MDL2 Assets""
                   FontSize=""15""
                   Foreground=""{Binding Foreground, RelativeSource={RelativeSource AncestorType=ListBoxItem}}""
                   VerticalAlignment=""Center""
                   Margin=""2,0,12,0""/>
        <TextBlock Grid.Column=""1""
                   Text=""{Binding Nome}""
                   Foreground=""{Binding Foreground, RelativeSource={RelativeSource AncestorType=ListBoxItem}}""
                   FontSize=""13""
                   TextTrimming=""CharacterEllipsis""
                   VerticalAlignment=""Center""/>
    </Grid>
</DataTemplate>";
            // A fresh template is parsed on every call.
            return (DataTemplate)XamlReader.Parse(xaml);
        }

        // ---------------------------------------------------------------
        //  Recarrega a lista de presets + pre-seleciona o atual (_atual.Nome).
        // ---------------------------------------------------------------
        private void _RepovoarListaPresets()
        {
            // Reloads from the repository so that saves, renames, deletions and imports show up.
            // ItemsSource is cleared before Items.Clear because WPF does not allow changing Items
            // directly while an ItemsSource is set. DisplayMemberPath is cleared because WPF
            // rejects it together with an ItemTemplate.
            _presets = IFCConfigRepository.Listar();
            _lstPresets.ItemsSource = null;
            _lstPresets.Items.Clear();
            _lstPresets.DisplayMemberPath = null;
            _lstPresets.ItemTemplate = _CriarTemplatePresetItem();
            // Each config is wrapped so the template gets Nome and a keyword-based glyph, while
            // the selection handler still reaches the full config.
            foreach (var v in _presets.Select(p => new _PresetView(p)).ToList())
                _lstPresets.Items.Add(v);

            // Pre-selection runs with the change handler muted, so rebuilding the list never
            // reloads the form; the form keeps showing _atual.
            _PreSelecionarPresetAtual();
        }

        // ---------------------------------------------------------------
        //  _PreSelecionarPresetAtual — seleciona na lista o item que
        //  corresponde ao preset atual.
        // ---------------------------------------------------------------
        private void _PreSelecionarPresetAtual()
        {
            // An absent or empty list leaves nothing to select, and the flag is not touched in
            // that case.
            if (_lstPresets == null || _lstPresets.Items.Count == 0) return;

            // Set before any selection change and reset in finally, so an exception during
            // selection cannot leave the handler permanently muted.
            _suprimirSelectionChanged = true;
            try
            {
                // 1) Match exato (case-insensitive) pelo Nome do preset atual.
                var nomeEsperado = _atual?.Nome;
                // A null or empty Nome skips straight to the fallbacks. Example: _atual.Nome "meu
                // preset" selects an entry named "Meu Preset", because the comparison is ordinal
                // and ignores case. The first match in list order wins.
                if (!string.IsNullOrEmpty(nomeEsperado))
                {
                    for (int i = 0; i < _lstPresets.Items.Count; i++)
                    {
                        if (_lstPresets.Items[i] is _PresetView pv
                            && pv.Config != null
                            && string.Equals(pv.Config.Nome, nomeEsperado, StringComparison.OrdinalIgnoreCase))
                        {
                            _lstPresets.SelectedItem = _lstPresets.Items[i];
                            // Scrolling is best effort; a failure there does not undo the
                            // selection already made.
                            try { _lstPresets.ScrollIntoView(_lstPresets.Items[i]); } catch { }
                            return;
                        }
                    }
                }

                // 2) Fallback: primeiro preset da lista cujo nome comeca com "Artemis".
                for (int i = 0; i < _lstPresets.Items.Count; i++)
                {
                    // Second tier: the first entry whose name starts with "Artemis", ignoring
                    // case. A null config or name fails the test through the == true comparison
                    // rather than throwing.
                    if (_lstPresets.Items[i] is _PresetView pv
                        && pv.Config?.Nome?.StartsWith("Artemis", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        _lstPresets.SelectedItem = _lstPresets.Items[i];
                        try { _lstPresets.ScrollIntoView(_lstPresets.Items[i]); } catch { }
                        return;
                    }
                }

                // 3) Last-resort: primeiro da lista.
                _lstPresets.SelectedIndex = 0;
            }
            finally
            {
                _suprimirSelectionChanged = false;
            }
        }

        // Icone por palavra-chave no nome do preset (via Segoe MDL2 Assets).
        private static string _EscolherGlyphParaPreset(IFCExportConfig c)
        {
            // A null config or name becomes an empty string, which falls through to the document
            // glyph. The checks run in order and the first hit wins. "Artemis Coordenação" gets
            // the palette because "artemis" is tested before "coorden". "IFC 2x3 Referência" gets
            // the pin because "2x3" comes before "refer".
            string lower = (c?.Nome ?? "").ToLowerInvariant();
            if (lower.Contains("colorid") || lower.Contains("artemis")) return GL_PALETTE;  // \uE790
            if (lower.Contains("coorden") || lower.Contains("2x3"))      return GL_PIN;       // \uE707
            if (lower.Contains("refer"))                                 return GL_CUBE;      // \uF158
            if (lower.Contains("transf") || lower.Contains("design"))    return GL_SWITCH;    // \uE895
            return GL_DOC;                                                                       // \uE8A5
        }

        // ---------------------------------------------------------------
        //  PAINEL (6 abas) — cada aba com ícone + texto no topo
        // ---------------------------------------------------------------
        private Border _MontarPainelAbas()
        {
            var painel = new Border { Padding = new Thickness(24, 16, 24, 8) };

            // A transparent, borderless TabControl, so the implicit TabItem style, with its violet
            // underline on the selected tab, defines the look.
            _tabs = new TabControl
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = new SolidColorBrush(ClrText),
                Padding = new Thickness(0)
            };

            // Each Aba builder runs here and assigns the control fields of its tab.
            // _CarregarConfigNoFormulario and _ColetarFormularioNaConfig rely on all six having
            // run. Geral and Avançado share the gear glyph.
            _tabs.Items.Add(_CriarAba(GL_SETTINGS, "Geral",                _AbaGeral()));
            _tabs.Items.Add(_CriarAba(GL_DOC,      "Conteúdo adicional",   _AbaConteudoAdicional()));
            _tabs.Items.Add(_CriarAba(GL_LIST,     "Conjuntos de propriedades", _AbaPsets()));
            _tabs.Items.Add(_CriarAba(GL_LAYERS,   "Nível de detalhe",     _AbaLod()));
            _tabs.Items.Add(_CriarAba(GL_SETTINGS, "Avançado",             _AbaAvancado()));
            _tabs.Items.Add(_CriarAba(GL_WORLD,    "Referência geográfica",_AbaGeoRef()));

            painel.Child = _tabs;
            Grid.SetColumn(painel, 1);
            return painel;
        }

        /// <summary>
        /// Cria uma aba com ícone + texto no topo.
        /// </summary>
        private TabItem _CriarAba(string glyph, string titulo, UIElement conteudo)
        {
            // The header holds the glyph and the title. Their Foreground is inherited from the
            // TabItem, which the TabItem style turns violet when the tab is selected.
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });
            header.Children.Add(new TextBlock
            {
                Text = titulo,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });

            // Each tab scrolls vertically on its own. Horizontal scrolling is disabled, so rows
            // take the panel width and their stretch columns shrink instead of overflowing.
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = conteudo,
                Padding = new Thickness(4, 14, 10, 14)
            };

            return new TabItem
            {
                Header = header,
                Content = scroll
            };
        }
        // ---------------------------------------------------------------
        //  ABA GERAL
        // ---------------------------------------------------------------
        private UIElement _AbaGeral()
        {
            // Controls are created and stored in fields while the layout is built, and the fields
            // stay valid for the life of the window.
            var p = new StackPanel();

            // Versão do IFC
            _cbVersaoIFC = _Combo(new Dictionary<object, string>
            {
                { 10, "IFC 2x2" },
                { 11, "IFC 2x3" },
                { 21, "IFC 2x3 Coordination View 2.0" },
                { 25, "IFC4 Reference View" },
                { 26, "IFC4 Design Transfer View" }
            });
            // Each combo item carries the stored value in its Tag and the label as Content. Here
            // the Tags are boxed ints, so _GetCombo reads them back only when VersaoIFC is an int.
            // With another type, the pattern match fails and the previous value is kept.
            p.Children.Add(_Linha("Versão do IFC", _cbVersaoIFC));

            // Requisito de Intercâmbio
            _cbExchReq = _Combo(new Dictionary<object, string>
            {
                { "NotDefined", "(não definido)" },
                { "Architecture", "Architecture" },
                { "Structural", "Structural" },
                { "BuildingService", "BuildingService" }
            });
            // Tags are strings here, so _SetCombo matches RequisitoIntercambio with case-sensitive
            // string equality. An unknown or null value selects the first item, (não definido).
            p.Children.Add(_Linha("Requisito de intercâmbio", _cbExchReq));

            // Mapeamento de categoria
            _tbMapeamentoCat = _Text();
            // The ... button opens a file picker filtered to .txt and writes the chosen path back
            // into the text box.
            p.Children.Add(_LinhaComBotao("Mapeamento de categoria", _tbMapeamentoCat, "...",
                (s, e) => _EscolherArquivo(_tbMapeamentoCat, "Arquivos de mapeamento (*.txt)|*.txt")));

            // Tipo de arquivo
            _cbTipoArquivo = _Combo(new Dictionary<object, string>
            {
                { IFCFileFormat.IFC, "IFC (.ifc)" },
                { IFCFileFormat.IFCXML, "IFC XML (.ifcxml)" },
                { IFCFileFormat.IFCZIP, "IFC ZIP (.ifczip)" }
            });
            // Tags are IFCFileFormat values. Loading compares them with Equals, so a match needs
            // the config to hold that same type.
            p.Children.Add(_Linha("Tipo de arquivo", _cbTipoArquivo));

            // Limites de espaço
            _cbLimitesEspaco = _Combo(new Dictionary<object, string>
            {
                { 0, "Nenhum" }, { 1, "1º nível" }, { 2, "2º nível" }
            });
            // Space-boundary levels 0, 1 and 2 stored as int Tags.
            p.Children.Add(_Linha("Limites de espaço", _cbLimitesEspaco));

            // Dividir paredes/colunas/dutos por nível (com info)
            _chkDividirPCD = _Check("Dividir paredes, colunas e dutos por nível");
            // A hand-built row instead of _LinhaCheck, so an info icon can sit in a third column.
            // The first column is left empty to push the checkbox past the label area.
            var rowDiv = new Grid { Margin = new Thickness(0, 10, 0, 4) };
            rowDiv.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
            rowDiv.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowDiv.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(_chkDividirPCD, 1);
            rowDiv.Children.Add(_chkDividirPCD);
            // _Info already sets Grid.Column 2 on the icon it returns, matching the third column
            // of this row.
            rowDiv.Children.Add(_Info("Agrupa paredes, colunas e dutos que atravessam níveis em segmentos separados por andar."));
            p.Children.Add(rowDiv);

            // INFORMAÇÕES DO CABEÇALHO DO ARQUIVO (Expander com ícone)
            p.Children.Add(_Secao(GL_DOC, "Informações do cabeçalho do arquivo", sec =>
            {
                // The section builder runs synchronously inside _Secao, so these fields are
                // assigned before _Secao returns and before the tab is added.
                _tbFileHeaderOrg = _Text();
                sec.Children.Add(_Linha("Organização", _tbFileHeaderOrg));
                _tbFileHeaderAdr = _Text();
                sec.Children.Add(_Linha("Endereço", _tbFileHeaderAdr));
                _tbFileHeaderAut = _Text();
                sec.Children.Add(_Linha("Autor", _tbFileHeaderAut));
                _tbFileHeaderAuth = _Text();
                sec.Children.Add(_Linha("Autorização", _tbFileHeaderAuth));
                _tbFileHeaderApp = _Text();
                sec.Children.Add(_Linha("Aplicação", _tbFileHeaderApp));
            }));

            // ENDEREÇO DO PROJETO (Expander com ícone)
            p.Children.Add(_Secao(GL_BUILDING, "Endereço do projeto", sec =>
            {
                _tbEndLinha1 = _Text();
                sec.Children.Add(_Linha("Linha 1", _tbEndLinha1));
                _tbEndLinha2 = _Text();
                sec.Children.Add(_Linha("Linha 2", _tbEndLinha2));
                _tbEndCidade = _Text();
                sec.Children.Add(_Linha("Cidade", _tbEndCidade));
                _tbEndEstado = _Text();
                sec.Children.Add(_Linha("Estado", _tbEndEstado));
                _tbEndCEP = _Text();
                sec.Children.Add(_Linha("CEP", _tbEndCEP));
                _tbEndPais = _Text();
                sec.Children.Add(_Linha("País", _tbEndPais));
                _tbEndProp = _Text();
                sec.Children.Add(_Linha("Propósito", _tbEndProp));
                // Two independent checkboxes decide whether the address above is attached to the
                // site, the building, both or neither.
                _chkEndSite = _Check("Atribuir endereço ao Site");
                _chkEndBuilding = _Check("Atribuir endereço ao Building");
                sec.Children.Add(_LinhaCheck(_chkEndSite));
                sec.Children.Add(_LinhaCheck(_chkEndBuilding));
            }));

            return p;
        }

        // ---------------------------------------------------------------
        //  ABA CONTEÚDO ADICIONAL
        // ---------------------------------------------------------------
        private UIElement _AbaConteudoAdicional()
        {
            var p = new StackPanel();

            // Linked-file handling, with IFCLinkedFileExport values as Tags compared with Equals
            // on load.
            _cbArqVinculados = _Combo(new Dictionary<object, string>
            {
                { IFCLinkedFileExport.NaoExportar,    "Não exportar" },
                { IFCLinkedFileExport.ComoSeparados,  "Exportar como IFCs separados" },
                { IFCLinkedFileExport.ComoMesclados,  "Exportar como IFC mesclado" }
            });
            p.Children.Add(_Linha("Arquivos vinculados", _cbArqVinculados));

            p.Children.Add(_Secao(GL_FILTER, "Elementos a exportar", sec =>
            {
                // The checkboxes are created first and added afterwards; the order of the adds
                // below is the on-screen order.
                _chkSoVisiveis   = _Check("Exportar somente os elementos visíveis na vista");
                _chkRoomsIn3D    = _Check("Exportar ambientes, áreas e espaços em vistas 3D");
                _chkAco          = _Check("Incluir elementos de aço");
                _chkPlanta2D     = _Check("Exportar elementos da vista de planta 2D");
                _chkEixosForro   = _Check("Exportar eixos do forro");
                sec.Children.Add(_LinhaCheck(_chkSoVisiveis));
                sec.Children.Add(_LinhaCheck(_chkRoomsIn3D));
                sec.Children.Add(_LinhaCheck(_chkAco));
                sec.Children.Add(_LinhaCheck(_chkPlanta2D));
                sec.Children.Add(_LinhaCheck(_chkEixosForro));
            }));

            return p;
        }

        // ---------------------------------------------------------------
        //  ABA CONJUNTOS DE PROPRIEDADES
        // ---------------------------------------------------------------
        private UIElement _AbaPsets()
        {
            var p = new StackPanel();

            p.Children.Add(_Secao(GL_LIST, "Conjuntos de propriedades", sec =>
            {
                _chkPsetRevit       = _Check("Exportar conjuntos de propriedades do Revit");
                _chkPsetComunsIFC   = _Check("Exportar conjuntos de propriedades comuns IFC");
                _chkQuantBase       = _Check("Exportar quantidades base");
                _chkPsetMaterial    = _Check("Exportar conjuntos de propriedades do material");
                _chkTabelasPset     = _Check("Exportar tabelas como conjuntos de propriedades");
                _chkTabelasPsetSoIFC= _Check("Exportar somente tabelas com IFC, Pset ou Comum no título");
                // The extra left margin indents this option under "Exportar tabelas como conjuntos
                // de propriedades". The two stay independent, since nothing in this class links
                // their checked states.
                _chkTabelasPsetSoIFC.Margin = new Thickness(28, 3, 0, 3);

                _chkPsetUsuario     = _Check("Exportar conjuntos de propriedades definidos pelo usuário");
                _chkPermitirTipo    = _Check("Permitir uso de propriedades de tipo em conjuntos de instância");
                // Indented under the user-defined property sets option in the same way, and
                // likewise not tied to its state.
                _chkPermitirTipo.Margin = new Thickness(28, 3, 0, 3);

                sec.Children.Add(_LinhaCheck(_chkPsetRevit));
                sec.Children.Add(_LinhaCheck(_chkPsetComunsIFC));
                sec.Children.Add(_LinhaCheck(_chkQuantBase));
                sec.Children.Add(_LinhaCheck(_chkPsetMaterial));
                sec.Children.Add(_LinhaCheck(_chkTabelasPset));
                sec.Children.Add(_LinhaCheck(_chkTabelasPsetSoIFC));
                sec.Children.Add(_LinhaCheck(_chkPsetUsuario));
                sec.Children.Add(_LinhaCheck(_chkPermitirTipo));

                _tbCaminhoPsetUsu = _Text();
                // Browse button filtered to .txt; an existing path already in the box sets the
                // dialog's starting folder.
                sec.Children.Add(_LinhaComBotao("Arquivo de psets do usuário", _tbCaminhoPsetUsu, "Procurar...",
                    (s, e) => _EscolherArquivo(_tbCaminhoPsetUsu, "Arquivos de psets (*.txt)|*.txt")));

                _chkMapeamentoParam = _Check("Exportar tabela de mapeamento de parâmetro");
                sec.Children.Add(_LinhaCheck(_chkMapeamentoParam));

                _tbCaminhoMapParam = _Text();
                sec.Children.Add(_LinhaComBotao("Arquivo de mapeamento", _tbCaminhoMapParam, "Procurar...",
                    (s, e) => _EscolherArquivo(_tbCaminhoMapParam, "Arquivos de mapeamento (*.txt)|*.txt")));
            }));

            p.Children.Add(_Secao(GL_CLASSIFY, "Configurações de classificação", sec =>
            {
                _tbClassNome  = _Text();
                sec.Children.Add(_Linha("Nome", _tbClassNome));
                _tbClassFonte = _Text();
                sec.Children.Add(_Linha("Fonte", _tbClassFonte));
                _tbClassEdicao= _Text();
                sec.Children.Add(_Linha("Edição", _tbClassEdicao));
                _tbClassData  = _Text();
                sec.Children.Add(_Linha("Data", _tbClassData));
                _tbClassLocal = _Text();
                sec.Children.Add(_Linha("Localização", _tbClassLocal));
                _tbClassCampo = _Text();
                sec.Children.Add(_Linha("Campo", _tbClassCampo));
            }));

            return p;
        }

        // ---------------------------------------------------------------
        //  ABA NÍVEL DE DETALHE
        // ---------------------------------------------------------------
        private UIElement _AbaLod()
        {
            var p = new StackPanel();

            // LOD levels with IFCTessellationLOD Tags, ordered from extra low to high.
            _cbLod = _Combo(new Dictionary<object, string>
            {
                { IFCTessellationLOD.ExtraBaixo, "Extra baixo" },
                { IFCTessellationLOD.Baixo,      "Baixo" },
                { IFCTessellationLOD.Medio,      "Médio" },
                { IFCTessellationLOD.Alto,       "Alto" }
            });
            p.Children.Add(_Linha("Nível de detalhe da geometria", _cbLod));

            // A static explanation card; it has no binding and nothing reads it back.
            var card = new Border
            {
                Background = new SolidColorBrush(ClrCard),
                BorderBrush = new SolidColorBrush(ClrFieldBorder),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 14, 0, 0)
            };
            var cardInner = new Grid();
            cardInner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cardInner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The icon is aligned to the top with a 1-unit nudge, so it stays beside the first
            // line when the text wraps.
            var cardIcon = new TextBlock
            {
                Text = GL_INFO,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 16,
                Foreground = new SolidColorBrush(ClrViolet),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 1, 12, 0)
            };
            Grid.SetColumn(cardIcon, 0);
            cardInner.Children.Add(cardIcon);
            var cardTxt = new TextBlock
            {
                Text = "Afeta o quão densa será a triangulação de geometrias com curvas. Valores mais altos geram arquivos maiores, porém mais fiéis à forma original.",
                Foreground = new SolidColorBrush(ClrTextDim),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                LineHeight = 18
            };
            Grid.SetColumn(cardTxt, 1);
            cardInner.Children.Add(cardTxt);
            card.Child = cardInner;

            p.Children.Add(card);
            return p;
        }

        // ---------------------------------------------------------------
        //  ABA AVANÇADO
        // ---------------------------------------------------------------
        private UIElement _AbaAvancado()
        {
            var p = new StackPanel();

            p.Children.Add(_Secao(GL_SETTINGS, "Opções avançadas de exportação", sec =>
            {
                _chkAvPecasComo             = _Check("Exportar peças como elementos de construção");
                _chkAvSolidoMisto           = _Check("Permitir uso da representação mista \"Modelo sólido\"");
                _chkAvVistaAtiva            = _Check("Usar a vista ativa ao criar a geometria");
                _chkAvNomeTipo              = _Check("Usar o nome e tipo de família para referência");
                _chkAv2DVolume              = _Check("Usar limites de ambiente 2D para o volume do ambiente");
                _chkAvSiteElev              = _Check("Incluir a elevação IFCSite na origem da inserção do local do terreno");
                _chkAvGuid                  = _Check("Armazenar o IFC GUID em um parâmetro de elemento após a exportação");
                _chkAvBBox                  = _Check("Exportar a caixa delimitadora");
                _chkAvTriang                = _Check("Manter a geometria com suavização de serrilhado como triangulação");
                _chkAvIfcTypeSoNome         = _Check("Usar somente o nome do tipo para o nome IFCType");
                _chkAvVisivelEntity         = _Check("Usar nome visível do Revit como nome IFCEntity");
                _chkAvHostUnico             = _Check("Sempre exportar pisos facetados e telhados como uma única entidade IFC");
                _chkAvAutorModif            = _Check("Definir usuário da \"Última modificação\" como autor nas informações do projeto");
                _chkAvBarrasUnif            = _Check("Exportar barras em conjuntos de vergalhões uniformes como entidades IFC separadas");
                // The array order is the display order. _LinhaCheck wraps each box so it lines up
                // with the field column.
                foreach (var chk in new[]{_chkAvPecasComo,_chkAvSolidoMisto,_chkAvVistaAtiva,_chkAvNomeTipo,_chkAv2DVolume,_chkAvSiteElev,
                                          _chkAvGuid,_chkAvBBox,_chkAvTriang,_chkAvIfcTypeSoNome,_chkAvVisivelEntity,_chkAvHostUnico,
                                          _chkAvAutorModif,_chkAvBarrasUnif})
                    sec.Children.Add(_LinhaCheck(chk));
            }));

            p.Children.Add(_Secao(GL_FILTER, "Entidades IFC a excluir", sec =>
            {
                sec.Children.Add(new TextBlock
                {
                    Text = "Lista separada por “;” — por exemplo: IfcFurnishingElement;IfcRailing",
                    Foreground = new SolidColorBrush(ClrTextDim),
                    FontSize = 12,
                    Margin = new Thickness(0, 0, 0, 8)
                });
                // Height 72 with wrapping and AcceptsReturn makes a small multi-line box. Entries
                // may be separated by ;, a comma or a line break, and collection accepts all
                // three.
                _tbExcludeFilter = _Text();
                _tbExcludeFilter.Height = 72;
                _tbExcludeFilter.TextWrapping = TextWrapping.Wrap;
                _tbExcludeFilter.AcceptsReturn = true;
                // Top alignment keeps the first line at the top of the taller box, instead of
                // centered as the TextBox style does.
                _tbExcludeFilter.VerticalContentAlignment = VerticalAlignment.Top;
                sec.Children.Add(_tbExcludeFilter);
            }));

            return p;
        }

        // ---------------------------------------------------------------
        //  ABA REFERÊNCIA GEOGRÁFICA
        // ---------------------------------------------------------------
        private UIElement _AbaGeoRef()
        {
            var p = new StackPanel();

            // local do projeto
            _cbLocalProj = _Combo(new Dictionary<object, string>
            {
                { IFCSitePlacement.Shared,    "Coordenadas compartilhadas" },
                { IFCSitePlacement.Site,      "Site" },
                { IFCSitePlacement.Project,   "Ponto base do projeto" },
                { IFCSitePlacement.Internal,  "Origem interna" },
                { IFCSitePlacement.ProjectInTN, "Projeto (TN)" },
                { IFCSitePlacement.InternalInTN, "Interno (TN)" }
            });
            // Six placement options with IFCSitePlacement Tags; an unmatched value selects the
            // first, the shared coordinates.
            p.Children.Add(_Linha("Local do projeto", _cbLocalProj));

            // CRS
            p.Children.Add(_Secao(GL_WORLD, "Referência do sistema de coordenadas projetadas", sec =>
            {
                _tbEPSG = _Text();
                sec.Children.Add(_Linha("Código EPSG", _tbEPSG));
                _tbCrsNome = _Text();
                sec.Children.Add(_Linha("Nome", _tbCrsNome));
                _tbCrsDesc = _Text();
                sec.Children.Add(_Linha("Descrição", _tbCrsDesc));
                _tbDatum = _Text();
                sec.Children.Add(_Linha("Referência geodésica", _tbDatum));
            }));

            // Offsets
            p.Children.Add(_Secao(GL_PIN, "Offsets (metros / graus)", sec =>
            {
                // Plain text boxes; values pass through _ParseDouble on collection, so blank or
                // unparsable input is stored as 0.
                _tbEastings = _Text();
                sec.Children.Add(_Linha("Para leste (Eastings)", _tbEastings));
                _tbNorthings = _Text();
                sec.Children.Add(_Linha("Para norte (Northings)", _tbNorthings));
                _tbElev = _Text();
                sec.Children.Add(_Linha("Elevação", _tbElev));
                _tbAnguloN = _Text();
                sec.Children.Add(_Linha("Ângulo do Norte verdadeiro (°)", _tbAnguloN));
            }));

            return p;
        }

        // ---------------------------------------------------------------
        //  FOOTER (botões primários)
        // ---------------------------------------------------------------
        private Border _MontarFooter()
        {
            // Top border only, mirroring the header's bottom divider.
            var footer = new Border
            {
                Background = new SolidColorBrush(ClrHeaderBg),
                BorderBrush = new SolidColorBrush(ClrDivider),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(22, 14, 22, 14)
            };

            // Reset button on the left, a stretching spacer in the middle and the action group on
            // the right.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Esquerda: Redefinir para padrão
            var btnRedefinir = _BtnGhost(GL_REFRESH, "Redefinir para padrão");
            btnRedefinir.Click += (s, e) => _RedefinirParaPadrao();
            Grid.SetColumn(btnRedefinir, 0);
            grid.Children.Add(btnRedefinir);

            // Direita: grupo de ações
            var acoes = new StackPanel { Orientation = Orientation.Horizontal };
            var btnCancelar = _BtnSecundario(null, "Cancelar");
            btnCancelar.Margin = new Thickness(0, 0, 10, 0);
            // Cancel closes with DialogResult false and leaves ConfigSelecionada null, since only
            // _Confirmar assigns it.
            btnCancelar.Click += (s, e) => { DialogResult = false; Close(); };
            acoes.Children.Add(btnCancelar);

            var btnSalvarPreset = _BtnSecundario(GL_BOOKMARK, "Salvar preset");
            btnSalvarPreset.Margin = new Thickness(0, 0, 10, 0);
            // Saves a preset without closing the window.
            btnSalvarPreset.Click += (s, e) => _SalvarComoPreset();
            acoes.Children.Add(btnSalvarPreset);

            var btnAplicar = _BtnPrimario(GL_CHECK, "Aplicar");
            // Collects the form, publishes the result and closes; see _Confirmar.
            btnAplicar.Click += (s, e) => _Confirmar();
            acoes.Children.Add(btnAplicar);

            Grid.SetColumn(acoes, 2);
            grid.Children.Add(acoes);

            footer.Child = grid;
            // Row 2 of the root grid built in _MontarUI.
            Grid.SetRow(footer, 2);
            return footer;
        }

        // =========================================================
        //  AÇÕES
        // =========================================================

        // ---------------------------------------------------------
        //  Restaura todos os campos do preset atual aos valores padrão da
        //  classe IFCExportConfig. Preserva o nome do preset. Pede confirmação
        //  porque descarta todos os ajustes atuais deste preset.
        // ---------------------------------------------------------
        private void _RedefinirParaPadrao()
        {
            // Asks first; answering No leaves both the form and _atual untouched.
            bool ok = DialogoAviso.SimNao(this,
                "Todos os campos deste preset voltam aos valores padrão do RaltaTix.",
                "Redefinir este preset?",
                TipoAviso.Pergunta);
            if (!ok) return;

            // Preserva o nome
            string nomeOriginal = _atual?.Nome;

            // Nova config com os valores default da classe.
            _atual = new IFCExportConfig { Nome = nomeOriginal ?? "Nova configuração" };

            // Only the name survives. Every other field takes the defaults of a new
            // IFCExportConfig, and a missing name becomes "Nova configuração". Nothing is written
            // to disk and the list selection does not change.
            _CarregarConfigNoFormulario(_atual);
            // (Não salva no disco automaticamente — fica só em memória.)
        }

        /// <summary>
        /// Pushes every config value into its control. Null strings become empty text. Combos go
        /// through _SetCombo, which picks the first item when no Tag matches. The exclusion list is
        /// joined with ;, and the four doubles are written with the round-trip format. Must run
        /// only after _MontarUI has created all controls; a null config is ignored.
        /// </summary>
        private void _CarregarConfigNoFormulario(IFCExportConfig c)
        {
            if (c == null) return;

            // Geral
            _SetCombo(_cbVersaoIFC, c.VersaoIFC);
            _SetCombo(_cbExchReq, c.RequisitoIntercambio);
            _SetCombo(_cbTipoArquivo, c.TipoArquivo);
            _SetCombo(_cbLimitesEspaco, c.LimitesEspaco);
            _chkDividirPCD.IsChecked = c.DividirParedesColunasDutosPorNivel;
            _tbMapeamentoCat.Text = c.CaminhoMapeamentoCategoria ?? "";

            _tbFileHeaderOrg.Text = c.HeaderOrganizacao ?? "";
            _tbFileHeaderAdr.Text = c.HeaderEnderecoOrganizacao ?? "";
            _tbFileHeaderAut.Text = c.HeaderAutor ?? "";
            _tbFileHeaderAuth.Text = c.HeaderAutorizacao ?? "";
            _tbFileHeaderApp.Text = c.HeaderAplicacao ?? "";

            _tbEndLinha1.Text = c.EndLinha1 ?? "";
            _tbEndLinha2.Text = c.EndLinha2 ?? "";
            _tbEndCidade.Text = c.EndCidade ?? "";
            _tbEndEstado.Text = c.EndEstado ?? "";
            _tbEndCEP.Text = c.EndCEP ?? "";
            _tbEndPais.Text = c.EndPais ?? "";
            _tbEndProp.Text = c.EndProposito ?? "";
            _chkEndSite.IsChecked = c.EndAtribuirAoSite;
            _chkEndBuilding.IsChecked = c.EndAtribuirAoBuilding;

            // Conteúdo adicional
            _SetCombo(_cbArqVinculados, c.ArquivosVinculados);
            _chkSoVisiveis.IsChecked = c.SomenteElementosVisiveisNaVista;
            _chkRoomsIn3D.IsChecked = c.ExportarAmbientesAreasEmVistas3D;
            _chkAco.IsChecked = c.IncluirElementosDeAco;
            _chkPlanta2D.IsChecked = c.ExportarElementosDaPlanta2D;
            _chkEixosForro.IsChecked = c.ExportarEixosDoForro;

            // Psets
            _chkPsetRevit.IsChecked = c.ExportarPsetsDoRevit;
            _chkPsetComunsIFC.IsChecked = c.ExportarPsetsComunsIFC;
            _chkQuantBase.IsChecked = c.ExportarQuantidadesBase;
            _chkPsetMaterial.IsChecked = c.ExportarPsetsDoMaterial;
            _chkTabelasPset.IsChecked = c.ExportarTabelasComoPsets;
            _chkTabelasPsetSoIFC.IsChecked = c.ExportarSomenteTabelasTituloIFC;
            _chkPsetUsuario.IsChecked = c.ExportarPsetsDoUsuario;
            _chkPermitirTipo.IsChecked = c.PermitirPropriedadesTipoEmPsetsInstancia;
            _tbCaminhoPsetUsu.Text = c.CaminhoPsetsDoUsuario ?? "";
            _chkMapeamentoParam.IsChecked = c.ExportarTabelaMapeamentoParametro;
            _tbCaminhoMapParam.Text = c.CaminhoTabelaMapeamentoParametro ?? "";
            _tbClassNome.Text = c.ClassificacaoNome ?? "";
            _tbClassFonte.Text = c.ClassificacaoFonte ?? "";
            _tbClassEdicao.Text = c.ClassificacaoEdicao ?? "";
            _tbClassData.Text = c.ClassificacaoDataEdicao ?? "";
            _tbClassLocal.Text = c.ClassificacaoLocal ?? "";
            _tbClassCampo.Text = c.ClassificacaoCampo ?? "";

            // LOD
            _SetCombo(_cbLod, c.NivelDetalhe);

            // Avançado
            _chkAvPecasComo.IsChecked = c.ExportarPecasComoElementosConstrucao;
            _chkAvSolidoMisto.IsChecked = c.PermitirModeloSolidoMisto;
            _chkAvVistaAtiva.IsChecked = c.UsarVistaAtivaAoCriarGeometria;
            _chkAvNomeTipo.IsChecked = c.UsarNomeTipoFamiliaParaReferencia;
            _chkAv2DVolume.IsChecked = c.UsarLimites2DParaVolumeAmbiente;
            _chkAvSiteElev.IsChecked = c.IncluirElevacaoIFCSite;
            _chkAvGuid.IsChecked = c.ArmazenarIFCGUIDNoElemento;
            _chkAvBBox.IsChecked = c.ExportarCaixaDelimitadora;
            _chkAvTriang.IsChecked = c.ManterSuavizacaoComoTriangulacao;
            _chkAvIfcTypeSoNome.IsChecked = c.UsarSomenteNomeDoTipoParaIFCType;
            _chkAvVisivelEntity.IsChecked = c.UsarNomeVisivelDoRevitComoIFCEntity;
            _chkAvHostUnico.IsChecked = c.SempreExportarPisosTelhadosUnicaEntidade;
            _chkAvAutorModif.IsChecked = c.DefinirUltimaModificacaoComoAutor;
            _chkAvBarrasUnif.IsChecked = c.ExportarBarrasVergalhoesUniformesSeparadas;

            // Joined with ; whatever separators were typed before collection, so a save and reload
            // turns the list into ;-separated text.
            _tbExcludeFilter.Text = c.EntidadesIFCExcluidas != null ? string.Join(";", c.EntidadesIFCExcluidas) : "";

            // Geo
            _SetCombo(_cbLocalProj, c.LocalDoProjeto);
            _tbEPSG.Text = c.GeoRefCodigoEPSG ?? "";
            _tbCrsNome.Text = c.GeoRefCRSNome ?? "";
            _tbCrsDesc.Text = c.GeoRefCRSDescricao ?? "";
            _tbDatum.Text = c.GeoRefDatumGeodesico ?? "";
            // R with the invariant culture shows a value such as 1234.5 with a dot on any system
            // locale and keeps enough digits for an exact round trip; _ParseDouble accepts that
            // form back.
            _tbEastings.Text = c.GeoRefEastings.ToString("R", CultureInfo.InvariantCulture);
            _tbNorthings.Text = c.GeoRefNorthings.ToString("R", CultureInfo.InvariantCulture);
            _tbElev.Text = c.GeoRefElevacao.ToString("R", CultureInfo.InvariantCulture);
            _tbAnguloN.Text = c.GeoRefAnguloNorte.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reverse of _CarregarConfigNoFormulario, writing into the given config in place. A
        /// checkbox maps to true only when IsChecked is true, so an indeterminate state counts as
        /// false. Each combo read keeps the property's current value when nothing is selected or
        /// the Tag has another type.
        /// </summary>
        private void _ColetarFormularioNaConfig(IFCExportConfig c)
        {
            // Geral
            c.VersaoIFC = _GetCombo(_cbVersaoIFC, c.VersaoIFC);
            c.RequisitoIntercambio = _GetCombo(_cbExchReq, c.RequisitoIntercambio);
            c.TipoArquivo = _GetCombo(_cbTipoArquivo, c.TipoArquivo);
            c.LimitesEspaco = _GetCombo(_cbLimitesEspaco, c.LimitesEspaco);
            c.DividirParedesColunasDutosPorNivel = _chkDividirPCD.IsChecked == true;
            // Text boxes are copied as they are, so an empty box stores an empty string rather
            // than null.
            c.CaminhoMapeamentoCategoria = _tbMapeamentoCat.Text;

            c.HeaderOrganizacao = _tbFileHeaderOrg.Text;
            c.HeaderEnderecoOrganizacao = _tbFileHeaderAdr.Text;
            c.HeaderAutor = _tbFileHeaderAut.Text;
            c.HeaderAutorizacao = _tbFileHeaderAuth.Text;
            c.HeaderAplicacao = _tbFileHeaderApp.Text;

            c.EndLinha1 = _tbEndLinha1.Text;
            c.EndLinha2 = _tbEndLinha2.Text;
            c.EndCidade = _tbEndCidade.Text;
            c.EndEstado = _tbEndEstado.Text;
            c.EndCEP = _tbEndCEP.Text;
            c.EndPais = _tbEndPais.Text;
            c.EndProposito = _tbEndProp.Text;
            c.EndAtribuirAoSite = _chkEndSite.IsChecked == true;
            c.EndAtribuirAoBuilding = _chkEndBuilding.IsChecked == true;

            c.ArquivosVinculados = _GetCombo(_cbArqVinculados, c.ArquivosVinculados);
            c.SomenteElementosVisiveisNaVista = _chkSoVisiveis.IsChecked == true;
            c.ExportarAmbientesAreasEmVistas3D = _chkRoomsIn3D.IsChecked == true;
            c.IncluirElementosDeAco = _chkAco.IsChecked == true;
            c.ExportarElementosDaPlanta2D = _chkPlanta2D.IsChecked == true;
            c.ExportarEixosDoForro = _chkEixosForro.IsChecked == true;

            c.ExportarPsetsDoRevit = _chkPsetRevit.IsChecked == true;
            c.ExportarPsetsComunsIFC = _chkPsetComunsIFC.IsChecked == true;
            c.ExportarQuantidadesBase = _chkQuantBase.IsChecked == true;
            c.ExportarPsetsDoMaterial = _chkPsetMaterial.IsChecked == true;
            c.ExportarTabelasComoPsets = _chkTabelasPset.IsChecked == true;
            c.ExportarSomenteTabelasTituloIFC = _chkTabelasPsetSoIFC.IsChecked == true;
            c.ExportarPsetsDoUsuario = _chkPsetUsuario.IsChecked == true;
            c.PermitirPropriedadesTipoEmPsetsInstancia = _chkPermitirTipo.IsChecked == true;
            c.CaminhoPsetsDoUsuario = _tbCaminhoPsetUsu.Text;
            c.ExportarTabelaMapeamentoParametro = _chkMapeamentoParam.IsChecked == true;
            c.CaminhoTabelaMapeamentoParametro = _tbCaminhoMapParam.Text;
            c.ClassificacaoNome = _tbClassNome.Text;
            c.ClassificacaoFonte = _tbClassFonte.Text;
            c.ClassificacaoEdicao = _tbClassEdicao.Text;
            c.ClassificacaoDataEdicao = _tbClassData.Text;
            c.ClassificacaoLocal = _tbClassLocal.Text;
            c.ClassificacaoCampo = _tbClassCampo.Text;

            c.NivelDetalhe = _GetCombo(_cbLod, c.NivelDetalhe);

            c.ExportarPecasComoElementosConstrucao = _chkAvPecasComo.IsChecked == true;
            c.PermitirModeloSolidoMisto = _chkAvSolidoMisto.IsChecked == true;
            c.UsarVistaAtivaAoCriarGeometria = _chkAvVistaAtiva.IsChecked == true;
            c.UsarNomeTipoFamiliaParaReferencia = _chkAvNomeTipo.IsChecked == true;
            c.UsarLimites2DParaVolumeAmbiente = _chkAv2DVolume.IsChecked == true;
            c.IncluirElevacaoIFCSite = _chkAvSiteElev.IsChecked == true;
            c.ArmazenarIFCGUIDNoElemento = _chkAvGuid.IsChecked == true;
            c.ExportarCaixaDelimitadora = _chkAvBBox.IsChecked == true;
            c.ManterSuavizacaoComoTriangulacao = _chkAvTriang.IsChecked == true;
            c.UsarSomenteNomeDoTipoParaIFCType = _chkAvIfcTypeSoNome.IsChecked == true;
            c.UsarNomeVisivelDoRevitComoIFCEntity = _chkAvVisivelEntity.IsChecked == true;
            c.SempreExportarPisosTelhadosUnicaEntidade = _chkAvHostUnico.IsChecked == true;
            c.DefinirUltimaModificacaoComoAutor = _chkAvAutorModif.IsChecked == true;
            c.ExportarBarrasVergalhoesUniformesSeparadas = _chkAvBarrasUnif.IsChecked == true;

            // Splitting on ;, comma and newline and then trimming copes with Windows line endings.
            // "IfcRailing;\r\nIfcWall" splits into "IfcRailing", "\r" and "IfcWall". The trim
            // turns "\r" into an empty string and the filter drops it, leaving two names.
            c.EntidadesIFCExcluidas = (_tbExcludeFilter.Text ?? "")
                .Split(new[] { ';', ',', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

            c.LocalDoProjeto = _GetCombo(_cbLocalProj, c.LocalDoProjeto);
            c.GeoRefCodigoEPSG = _tbEPSG.Text;
            c.GeoRefCRSNome = _tbCrsNome.Text;
            c.GeoRefCRSDescricao = _tbCrsDesc.Text;
            c.GeoRefDatumGeodesico = _tbDatum.Text;
            // Blank or unparsable offsets become 0 through _ParseDouble.
            c.GeoRefEastings = _ParseDouble(_tbEastings.Text);
            c.GeoRefNorthings = _ParseDouble(_tbNorthings.Text);
            c.GeoRefElevacao = _ParseDouble(_tbElev.Text);
            c.GeoRefAnguloNorte = _ParseDouble(_tbAnguloN.Text);
        }

        /// <summary>
        /// Collecting into _atual before publishing it makes ConfigSelecionada reflect the form at
        /// the moment of the click. This is the only place ConfigSelecionada is assigned.
        /// </summary>
        private void _Confirmar()
        {
            _ColetarFormularioNaConfig(_atual);
            ConfigSelecionada = _atual;
            DialogResult = true;
            Close();
        }

        private void _SalvarComoPreset()
        {
            _ColetarFormularioNaConfig(_atual);
            // The form is collected before asking, so the saved preset matches the screen. A
            // cancelled or blank prompt returns without saving, but _atual still holds the
            // collected values.
            var nome = _PromptTexto("Salvar preset", "Nome do preset:", _atual.Nome);
            if (string.IsNullOrWhiteSpace(nome)) return;
            _atual.Nome = nome;
            _atual.IsBuiltIn = false;
            try
            {
                // After saving, the list is rebuilt and pre-selection looks for _atual's name,
                // which is the one just saved. A repository exception is reported with its message
                // as the details.
                IFCConfigRepository.Salvar(_atual);
                _RepovoarListaPresets();
                DialogoAviso.Info(this,
                    $"Ele já aparece na lista de presets.",
                    $"Preset “{nome}” salvo");
            }
            catch (Exception ex)
            {
                DialogoAviso.Erro(this,
                    "Tente salvar de novo. Se o erro continuar, copie os detalhes e envie ao suporte do RaltaTix.",
                    "Não foi possível salvar o preset",
                    new OpcoesAviso { Detalhes = ex.Message });
            }
        }

        /// <summary>
        /// Starts a blank config from the class defaults, in memory only. The list selection stays
        /// as it was until the user saves.
        /// </summary>
        private void _NovoPreset()
        {
            _atual = new IFCExportConfig { Nome = "Nova configuração" };
            _CarregarConfigNoFormulario(_atual);
        }

        /// <summary>
        /// Copies the preset selected in the list, not the form, so unsaved edits to _atual are
        /// replaced. Example: selecting "Base" gives a working copy named "Base (cópia)" that
        /// exists only in memory until it is saved.
        /// </summary>
        private void _DuplicarPreset()
        {
            var sel = _SelecionadoConfig();
            if (sel == null) return;
            _atual = sel.Clone();
            _atual.Nome = sel.Nome + " (cópia)";
            _atual.IsBuiltIn = false;
            _CarregarConfigNoFormulario(_atual);
        }

        private void _RenomearPreset()
        {
            var sel = _SelecionadoConfig();
            // An empty selection and built-in presets are refused with an info message whose title
            // says which case applied.
            if (sel == null || sel.IsBuiltIn)
            {
                DialogoAviso.Info(this,
                    "Selecione na lista um preset criado por você. Os presets que vêm com o RaltaTix não podem ser renomeados.",
                    sel == null ? "Nenhum preset selecionado" : "Este preset não pode ser renomeado");
                return;
            }
            var novo = _PromptTexto("Renomear", "Novo nome:", sel.Nome);
            // Cancel, blank input or an unchanged name ends here without touching the repository.
            // A name that differs only in case still goes through, because the comparison is
            // exact.
            if (string.IsNullOrWhiteSpace(novo) || novo == sel.Nome) return;
            // On success, _atual takes the new name, so the rebuilt list's pre-selection looks for
            // that name. A false return changes nothing on screen.
            if (IFCConfigRepository.Renomear(sel.Nome, novo))
            {
                _atual.Nome = novo;
                _RepovoarListaPresets();
            }
        }

        private void _ExcluirPreset()
        {
            var sel = _SelecionadoConfig();
            if (sel == null || sel.IsBuiltIn)
            {
                DialogoAviso.Info(this,
                    "Selecione na lista um preset criado por você. Os presets que vêm com o RaltaTix não podem ser excluídos.",
                    sel == null ? "Nenhum preset selecionado" : "Este preset não pode ser excluído");
                return;
            }
            // A confirmation marked as dangerous comes before the preset file is deleted.
            bool ok = DialogoAviso.SimNao(this,
                "O arquivo do preset é apagado e esta ação não pode ser desfeita.",
                $"Excluir o preset “{sel.Nome}”?",
                TipoAviso.Atencao,
                new OpcoesAviso { Perigo = true });
            if (!ok) return;
            IFCConfigRepository.Excluir(sel.Nome);
            // The deleted name is gone from the list, so if _atual carried that name,
            // pre-selection falls back to the first "Artemis" entry or the first item. The form
            // still shows _atual because the selection handler is muted during the rebuild.
            _RepovoarListaPresets();
        }

        private void _ImportarPreset()
        {
            // Only .json files are offered, and the dialog is owned by this window; a cancelled
            // dialog returns before anything else happens.
            var dlg = new OpenFileDialog { Filter = "Config IFC Artemis (*.json)|*.json" };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                var c = IFCConfigRepository.ImportarDeArquivo(dlg.FileName);
                // A null result is turned into an exception so that it reaches the same error
                // dialog as a read or save failure.
                if (c == null) throw new Exception("Arquivo inválido.");
                // The built-in flag is cleared before saving, so an imported file is stored as a
                // user preset.
                c.IsBuiltIn = false;
                IFCConfigRepository.Salvar(c);
                // The list is rebuilt, but pre-selection still follows _atual's name rather than
                // the imported one, and the form is not reloaded with the imported config.
                _RepovoarListaPresets();
                DialogoAviso.Info(this,
                    "Ele já aparece na lista de presets.",
                    $"Preset “{c.Nome}” importado");
            }
            catch (Exception ex)
            {
                DialogoAviso.Erro(this,
                    "Confira se o arquivo escolhido é uma configuração IFC exportada pelo RaltaTix (.json) e tente de novo.",
                    "Não foi possível importar o preset",
                    new OpcoesAviso { Detalhes = ex.Message });
            }
        }

        private void _ExportarPreset()
        {
            // Exports the form's current state, not the list selection; collecting first makes the
            // file match the screen. The suggested file name is the preset name plus .json.
            _ColetarFormularioNaConfig(_atual);
            var dlg = new SaveFileDialog
            {
                Filter = "Config IFC Artemis (*.json)|*.json",
                FileName = _atual.Nome + ".json"
            };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                // On success, the full path is listed in the message so the user can find the file
                // to import elsewhere.
                IFCConfigRepository.ExportarParaArquivo(_atual, dlg.FileName);
                DialogoAviso.Info(this,
                    $"Para usar em outro computador, abra lá esta mesma janela e use o botão Importar com este arquivo:",
                    "Preset exportado",
                    new OpcoesAviso { Itens = new List<string> { dlg.FileName } });
            }
            catch (Exception ex)
            {
                DialogoAviso.Erro(this,
                    "Confira se o arquivo não está aberto em outro programa, ou escolha outra pasta, e tente de novo.",
                    "Não foi possível exportar o preset",
                    new OpcoesAviso { Detalhes = ex.Message });
            }
        }

        /// <summary>
        /// Returns the list's own config object, not a copy, or null when nothing is selected.
        /// Callers that edit it clone it first, as _DuplicarPreset does.
        /// </summary>
        private IFCExportConfig _SelecionadoConfig()
        {
            if (_lstPresets.SelectedItem is _PresetView pv) return pv.Config;
            return _lstPresets.SelectedItem as IFCExportConfig;
        }

        private void _EscolherArquivo(TextBox tb, string filtro)
        {
            var dlg = new OpenFileDialog { Filter = filtro };
            // The current path seeds the starting folder only when it names an existing file;
            // otherwise the dialog opens in its default location. A cancelled dialog leaves the
            // text unchanged.
            if (!string.IsNullOrEmpty(tb.Text) && File.Exists(tb.Text))
                dlg.InitialDirectory = Path.GetDirectoryName(tb.Text);
            if (dlg.ShowDialog(this) == true) tb.Text = dlg.FileName;
        }

        // ---------------------------------------------------------------
        //  HELPERS DE LAYOUT / CONTROLE
        // ---------------------------------------------------------------

        /// <summary>
        /// "Label + control lado a lado" — linha típica das abas Geral/Psets/etc.
        /// Label fixo de 200px com ClrTextDim, control preenche o resto.
        /// </summary>
        private FrameworkElement _Linha(string label, FrameworkElement campo)
        {
            // Rows share a fixed 200-unit label column, so labels and fields line up across _Linha
            // rows in every tab and section.
            var grid = new Grid { Margin = new Thickness(0, 5, 0, 5) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var lbl = new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(ClrTextDim),
                FontSize = 13
            };
            Grid.SetColumn(lbl, 0);
            grid.Children.Add(lbl);

            Grid.SetColumn(campo, 1);
            grid.Children.Add(campo);
            return grid;
        }

        private FrameworkElement _LinhaCheck(CheckBox chk)
        {
            // Checkbox rows leave the 200-unit label column empty, so the boxes line up with the
            // fields of _Linha rows.
            var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(chk, 1);
            grid.Children.Add(chk);
            return grid;
        }

        /// <summary>
        /// Linha: [label] [texto] [botão secundário compacto, ex.: Procurar...].
        /// </summary>
        private FrameworkElement _LinhaComBotao(string label, TextBox tb, string textoBtn, RoutedEventHandler onClick)
        {
            var grid = new Grid { Margin = new Thickness(0, 5, 0, 5) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var lbl = new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(ClrTextDim),
                FontSize = 13
            };
            Grid.SetColumn(lbl, 0);
            grid.Children.Add(lbl);

            Grid.SetColumn(tb, 1);
            grid.Children.Add(tb);

            // A compact secondary button: the smaller MinWidth and padding keep a short caption
            // such as ... narrow, instead of the 140-unit minimum that _BtnSecundario sets.
            var btn = _BtnSecundario(null, textoBtn);
            btn.MinWidth = 42;
            btn.Padding = new Thickness(12, 8, 12, 8);
            btn.Margin = new Thickness(8, 0, 0, 0);
            // The caller's handler is attached directly; for the file rows in this class it calls
            // _EscolherArquivo with the row's text box.
            btn.Click += onClick;
            Grid.SetColumn(btn, 2);
            grid.Children.Add(btn);

            return grid;
        }

        /// <summary>
        /// Seção colapsável estilo Expander (rounded, header com ícone + CAIXA ALTA + chevron).
        /// Body usa os controles padrão da janela (TextBox/ComboBox/CheckBox com paleta violeta).
        /// </summary>
        private FrameworkElement _Secao(string glyph, string titulo, Action<StackPanel> build)
        {
            // ícone + texto em CAIXA ALTA no header
            var headerContent = new StackPanel { Orientation = Orientation.Horizontal };
            // A fixed 26-unit box centers the glyph, so section titles start at the same offset
            // whatever the glyph's width.
            var icone = new Border
            {
                Width = 26, Height = 26,
                Background = Brushes.Transparent,
                Margin = new Thickness(0, 0, 10, 0)
            };
            icone.Child = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
                Foreground = new SolidColorBrush(ClrViolet),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            headerContent.Children.Add(icone);
            headerContent.Children.Add(new TextBlock
            {
                Text = (titulo ?? "").ToUpperInvariant(),
                FontSize = 11.5,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(ClrViolet),
                VerticalAlignment = VerticalAlignment.Center
            });

            // o resto da aparência vem do estilo Expander definido em _InstalarEstilos()
            var expander = new Expander
            {
                IsExpanded = true
            };
            // IsExpanded is also set locally, and a local value takes precedence over the style
            // setter. The style's template shows the content only while expanded and swaps the
            // chevron glyph when collapsed.
            expander.Header = headerContent;

            var body = new StackPanel();
            // The builder fills the body synchronously, which is how the callers' control fields
            // get assigned. A null builder leaves an empty section.
            build?.Invoke(body);
            expander.Content = body;

            return expander;
        }

        private FrameworkElement _Info(string tip)
        {
            var icon = new TextBlock
            {
                Text = GL_INFO,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
                Foreground = new SolidColorBrush(ClrTextFaint),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                ToolTip = tip,
                Cursor = Cursors.Help
            };
            // Column 2 is preset on the icon, so it lands correctly only in a grid with at least
            // three columns, such as the Dividir row.
            Grid.SetColumn(icon, 2);
            return icon;
        }

        private CheckBox _Check(string texto)
        {
            // Only the margin is set here; the box, the check glyph and the violet fill come from
            // the implicit CheckBox style.
            var chk = new CheckBox { Content = texto, Margin = new Thickness(0, 2, 0, 2) };
            // estilo geral cuida da paleta violeta + tamanho
            return chk;
        }

        private TextBox _Text() => new TextBox();

        private ComboBox _Combo(Dictionary<object, string> items)
        {
            // Each entry becomes a ComboBoxItem, with the label as Content and the stored value as
            // Tag. The items follow the dictionary's enumeration order, and nothing is selected
            // until _SetCombo runs.
            var cb = new ComboBox();
            foreach (var kv in items)
                cb.Items.Add(new ComboBoxItem { Content = kv.Value, Tag = kv.Key });
            return cb;
        }

        private void _SetCombo(ComboBox cb, object valor)
        {
            if (cb == null) return;
            // Matching uses object.Equals on boxed values, so the Tag and the value must have the
            // same type. A boxed int 2 matches 2, but an enum whose underlying value is 2 does
            // not.
            foreach (var obj in cb.Items)
            {
                if (obj is ComboBoxItem item && Equals(item.Tag, valor))
                {
                    cb.SelectedItem = item;
                    return;
                }
            }
            // With no match, including a null value, the first item is selected, so loading a
            // config never leaves a combo empty.
            if (cb.Items.Count > 0) cb.SelectedIndex = 0;
        }

        private T _GetCombo<T>(ComboBox cb, T fallback)
        {
            // A null combo, no selection or a Tag of another type all return the fallback. Callers
            // pass the property's current value as the fallback, so that value survives unchanged.
            var item = cb?.SelectedItem as ComboBoxItem;
            if (item?.Tag is T v) return v;
            return fallback;
        }
        // ---------------------------------------------------------------
        //  Botões:
        //  primary  = rounded-lg (8px), background roxo
        //  secondary = rounded-lg, surface + borda
        //  ghost    = sem borda, ícone + texto discreto
        //  icon     = square pequeno com hover
        // ---------------------------------------------------------------
        private Button _BtnPrimario(string glyph, string texto)
        {
            var b = new Button();
            b.Background = new SolidColorBrush(ClrViolet);
            b.Foreground = Brushes.White;
            b.BorderThickness = new Thickness(0);
            b.Cursor = Cursors.Hand;
            b.FontSize = 14;
            b.FontWeight = FontWeights.SemiBold;
            b.Padding = new Thickness(20, 10, 20, 10);
            b.MinWidth = 120;
            b.MinHeight = 40;
            b.Content = _ConteudoBotaoComIcone(glyph, texto, Brushes.White);

            // The primary template turns the background to the deeper violet on hover. The white
            // text brush lives in the content, so hover changes only the background.
            b.Template = _TemplateBotaoRounded(8, _ToHex(ClrVioletDeep));
            return b;
        }

        private Button _BtnSecundario(string glyph, string texto)
        {
            var b = new Button();
            b.Background = new SolidColorBrush(ClrField);
            b.Foreground = new SolidColorBrush(ClrText);
            b.BorderThickness = new Thickness(1);
            b.BorderBrush = new SolidColorBrush(ClrFieldBorder);
            b.Cursor = Cursors.Hand;
            b.FontSize = 14;
            b.FontWeight = FontWeights.SemiBold;
            b.Padding = new Thickness(20, 10, 20, 10);
            b.MinWidth = 140;
            b.MinHeight = 40;
            b.Content = _ConteudoBotaoComIcone(glyph, texto, new SolidColorBrush(ClrText));

            // Bordered template with the hover surface color. The border comes from the button's
            // own BorderBrush and BorderThickness through TemplateBinding.
            b.Template = _TemplateBotaoBordaRounded(8, _ToHex(ClrHover));
            return b;
        }

        private Button _BtnGhost(string glyph, string texto)
        {
            var b = new Button();
            b.Background = Brushes.Transparent;
            b.Foreground = new SolidColorBrush(ClrTextDim);
            b.BorderThickness = new Thickness(0);
            b.Cursor = Cursors.Hand;
            b.FontSize = 14;
            b.Padding = new Thickness(16, 10, 16, 10);
            b.MinWidth = 120;
            b.MinHeight = 40;
            b.Content = _ConteudoBotaoComIcone(glyph, texto, new SolidColorBrush(ClrTextDim));

            // The ghost button's transparent background turns to the hover color under the mouse;
            // it has no border.
            b.Template = _TemplateBotaoRounded(8, _ToHex(ClrHover));
            return b;
        }

        /// <summary>Ícone puro (sem texto), com hover opcionalmente vermelho.</summary>
        private Button _BtnIcone(string glyph, double w, double h, double fontSize, Color corGlyph, bool hoverVermelho)
        {
            var b = new Button();
            b.Content = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = fontSize,
                Foreground = new SolidColorBrush(corGlyph),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            b.Width = w;
            b.Height = h;
            b.Background = Brushes.Transparent;
            b.BorderThickness = new Thickness(0);
            b.Cursor = Cursors.Hand;
            // The flag picks a red hover; otherwise the theme hover color is used. The corners
            // have a 6-unit radius.
            b.Template = _TemplateBotaoRounded(6, hoverVermelho ? "#C0392B" : _ToHex(ClrHover));
            return b;
        }

        /// <summary>Square 34x34 com ícone — usado na sidebar (5 ações pequenas).</summary>
        private Button _BtnIconeQuadrado(string glyph, string tip, RoutedEventHandler onClick)
        {
            var b = new Button();
            b.Content = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 13,
                Foreground = new SolidColorBrush(ClrTextDim),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            b.Width = 34;
            b.Height = 34;
            b.Margin = new Thickness(0, 0, 6, 0);
            b.Background = new SolidColorBrush(ClrField);
            b.BorderBrush = new SolidColorBrush(ClrFieldBorder);
            b.BorderThickness = new Thickness(1);
            b.Cursor = Cursors.Hand;
            b.ToolTip = tip;
            // The bordered template with a radius of 7 gives the square, field-colored look. The
            // tooltip carries the action name because the button shows only a glyph.
            b.Template = _TemplateBotaoBordaRounded(7, _ToHex(ClrHover));
            b.Click += onClick;
            return b;
        }

        // Botões rounded — templates montados via XamlReader

        private StackPanel _ConteudoBotaoComIcone(string glyph, string texto, Brush cor)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // A null or empty glyph yields a text-only button, as for Cancelar and Procurar....
            if (!string.IsNullOrEmpty(glyph))
            {
                sp.Children.Add(new TextBlock
                {
                    Text = glyph,
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 14,
                    Foreground = cor,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                });
            }
            sp.Children.Add(new TextBlock
            {
                Text = texto,
                Foreground = cor,
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center
            });
            return sp;
        }

        private ControlTemplate _TemplateBotaoRounded(double raio, string hexHover)
        {
            // The radius is formatted with the invariant culture, so a value like 6.5 is written
            // with a dot. Under a comma-decimal culture it would become 6,5, which the XAML parser
            // does not read as one radius. Braces are doubled for TemplateBinding inside the
            // interpolated string, and each call parses a new template.
            var xaml = $@"<ControlTemplate TargetType=""Button"" xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
  <Border x:Name=""b"" CornerRadius=""{raio.ToString(CultureInfo.InvariantCulture)}"" Background=""{{TemplateBinding Background}}"">
    <ContentPresenter HorizontalAlignment=""Center"" VerticalAlignment=""Center""/>
  </Border>
  <ControlTemplate.Triggers>
    <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""b"" Property=""Background"" Value=""{hexHover}""/></Trigger>
  </ControlTemplate.Triggers>
</ControlTemplate>";
            return (ControlTemplate)XamlReader.Parse(xaml);
        }

        private ControlTemplate _TemplateBotaoBordaRounded(double raio, string hexHover)
        {
            // Same as _TemplateBotaoRounded, but it also binds BorderBrush and BorderThickness,
            // for buttons drawn with an outline.
            var xaml = $@"<ControlTemplate TargetType=""Button"" xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
  <Border x:Name=""b"" CornerRadius=""{raio.ToString(CultureInfo.InvariantCulture)}"" Background=""{{TemplateBinding Background}}"" BorderBrush=""{{TemplateBinding BorderBrush}}"" BorderThickness=""{{TemplateBinding BorderThickness}}"">
    <ContentPresenter HorizontalAlignment=""Center"" VerticalAlignment=""Center""/>
  </Border>
  <ControlTemplate.Triggers>
    <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""b"" Property=""Background"" Value=""{hexHover}""/></Trigger>
  </ControlTemplate.Triggers>
</ControlTemplate>";
            return (ControlTemplate)XamlReader.Parse(xaml);
        }

        /// <summary>
        /// Shows a small frameless modal prompt, owned by this window and centered on it. It
        /// returns the text typed when OK is pressed, or null when cancelled. The text may be empty
        /// or whitespace, which every caller treats the same as a cancel.
        /// </summary>
        private string _PromptTexto(string titulo, string label, string padrao)
        {
            var dlg = new Window
            {
                Title = titulo,
                Width = 440, Height = 190,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None,
                Background = new SolidColorBrush(ClrBg),
                Foreground = new SolidColorBrush(ClrText),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13
            };
            // The new window does not inherit this window's Resources, so the implicit and keyed
            // styles are copied across to give the prompt the same TextBox, button and scrollbar
            // look.
            foreach (var key in Resources.Keys)
                dlg.Resources[key] = Resources[key];

            var rootBd = new Border
            {
                BorderBrush = new SolidColorBrush(_Hex("#2A2A3E")),
                BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(ClrBg)
            };

            var panel = new StackPanel { Margin = new Thickness(22, 20, 22, 18) };
            panel.Children.Add(new TextBlock
            {
                Text = titulo,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(ClrText),
                Margin = new Thickness(0, 0, 0, 14)
            });
            panel.Children.Add(new TextBlock
            {
                Text = label,
                Foreground = new SolidColorBrush(ClrTextDim),
                Margin = new Thickness(0, 0, 0, 6)
            });

            var tb = _Text();
            tb.Text = padrao ?? "";
            panel.Children.Add(tb);

            var btnsRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            var ok = _BtnPrimario(GL_CHECK, "OK");
            var cancel = _BtnSecundario(null, "Cancelar");
            cancel.Margin = new Thickness(0, 0, 8, 0);

            // resultado is set only by OK. Setting DialogResult on the modal dialog closes it, and
            // ShowDialog then returns true only for OK, so Cancel and closing without a button
            // both yield null.
            string resultado = null;
            ok.Click += (s, e) => { resultado = tb.Text; dlg.DialogResult = true; };
            cancel.Click += (s, e) => { dlg.DialogResult = false; };
            btnsRow.Children.Add(cancel);
            btnsRow.Children.Add(ok);
            panel.Children.Add(btnsRow);

            rootBd.Child = panel;
            dlg.Content = rootBd;

            // The prompt can be dragged from anywhere on its surface, since it has no frame;
            // failures from DragMove are ignored.
            dlg.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ClickCount == 1) try { dlg.DragMove(); } catch { }
            };

            tb.Focus(); tb.SelectAll();
            try
            {
                // Sem owner WPF, usa a janela principal do processo (Revit) como owner
                var helper = new System.Windows.Interop.WindowInteropHelper(dlg);
                if (dlg.Owner == null && helper.Owner == IntPtr.Zero)
                {
                    helper.Owner = Process.GetCurrentProcess().MainWindowHandle;
                }
            }
            catch { }
            return dlg.ShowDialog() == true ? resultado : null;
        }

        // ---------------------------------------------------------------
        //  HELPERS — cores & conversões
        // ---------------------------------------------------------------
        private static double _ParseDouble(string s)
        {
            // Blank input, including null, yields 0.
            if (string.IsNullOrWhiteSpace(s)) return 0;
            // Commas become dots, so both 12,5 and 12.5 parse as 12.5 under the invariant culture.
            // NumberStyles.Float allows a sign, a decimal point and an exponent but no group
            // separators. So 1.234,5 becomes 1.234.5 and falls back to 0, as does any other text
            // that fails to parse.
            s = s.Replace(",", ".");
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
        }

        /// <summary>
        /// Parses a color string through WPF's ColorConverter and throws on a malformed one. The
        /// palette properties call it on every read.
        /// </summary>
        private static Color _Hex(string hex) => (Color)ColorConverter.ConvertFromString(hex);

        /// <summary>
        /// Emits #RRGGBB without alpha; for example, a color of 115, 85, 200 becomes #7355C8. It is
        /// used to inline colors into XAML strings.
        /// </summary>
        private static string _ToHex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

        // Wrapper que preserva o IFCExportConfig no ListBoxItem para o handler de SelectionChanged
        // pegar o objeto completo; expõe Nome e o glyph do ícone para o template.
        private class _PresetView
        {
            /// <summary>
            /// Holds the repository's config object itself. Nome reads through it on every access,
            /// while IconeGlyph is computed once in the constructor.
            /// </summary>
            public IFCExportConfig Config { get; }
            public string Nome { get { return Config.Nome; } }  // alias de leitura
            public string IconeGlyph { get; }
            public _PresetView(IFCExportConfig c)
            {
                Config = c;
                IconeGlyph = _EscolherGlyphParaPreset(c);
            }
            /// <summary>
            /// Returns the name, giving readable text wherever the item is shown as a string rather
            /// than through the template.
            /// </summary>
            public override string ToString() => Nome;
        }
    }
}
