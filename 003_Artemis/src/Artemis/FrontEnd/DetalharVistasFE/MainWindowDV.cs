/*
 * Builds a borderless WPF dialog from an inline XAML string, lets the user pick Revit views and
 * detailing settings, and leaves the choices in public properties for the detailing run that
 * starts after the window closes. The window opens compact on a splash page. Expanding it, from
 * the splash or straight away when the splash preference is set, resizes it, opens the header,
 * footer and sidebar, and loads the config page into the content grid. The Detalhar click passes
 * through a chain of gates: a non-empty selection, a beta cap check, layout files present, a links
 * and groups warning shown over a pre-opened loading screen, and the daily quota. Only when every
 * gate passes does it set ExecutarDetalhamento and close. Static helpers work out, without
 * redrawing, which pipe-related group types fall inside the views' 3D bounds by intersecting boxes
 * in model space.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Markup;
using System.Xml;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Grid = System.Windows.Controls.Grid;
using Panel = System.Windows.Controls.Panel;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Transform = Autodesk.Revit.DB.Transform;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    /// <summary>
    /// Wraps a Window built at runtime instead of deriving from one. Every named element is reached
    /// through _window.FindName, so a renamed XAML element turns the matching lookup into null
    /// rather than a compile error.
    /// </summary>
    public class MainWindowDV
    {
        /// <summary>
        /// Pasta TEMPORARIA com o conteudo extraido de um .artemis, criada por
        /// <see cref="DetalharVistasConfigPage.ResolverConfigImportada"/> e devolvida
        /// junto com a <see cref="ConfigTemporaria"/>.
        ///
        /// Ela existe porque o detalhamento roda DEPOIS desta janela fechar e
        /// precisa dos arquivos que vieram dentro do pacote.
        /// </summary>
        private string _tmpDirImportado;

        /// <summary>
        /// Read-only view of the extracted package folder. It stays null unless the last successful
        /// Detalhar resolved an imported config that returned a folder.
        /// </summary>
        public string TmpDirImportado
        {
            get { return _tmpDirImportado; }
        }

        /// <summary>
        /// Apaga a pasta temporaria de um .artemis importado, se houver.
        /// Chamar depois que o Detalhamento terminou de ler os arquivos.
        /// Idempotente.
        /// </summary>
        public void LimparTmpImportado()
        {
            // The early return makes repeated calls harmless. After the first call the field is
            // null, so later calls do nothing.
            if (string.IsNullOrEmpty(_tmpDirImportado)) return;
            // Deletes recursively and swallows any failure. The fields below are cleared even if
            // the folder could not be removed.
            try { System.IO.Directory.Delete(_tmpDirImportado, true); } catch { }
            // The folder path, the sidecar path and the template names all come from the same
            // resolved package, so they are cleared together and never point into a deleted
            // folder.
            _tmpDirImportado = null;
            RvtSidecarImportado = null;
            NomesTemplatesImportados = null;
        }
        /// <summary>
        /// Created once in _Initialize from the XAML string. Every later lookup and event hookup
        /// depends on it, so _Initialize must run before anything else touches the window.
        /// </summary>
        private Window _window;
        private readonly Document _doc;
        private readonly UIDocument _uidoc;
        /// <summary>
        /// Read from the user preference in the constructor. When true, ShowDialog expands to the
        /// full layout before the window first appears, so the compact splash is never shown.
        /// </summary>
        private readonly bool _pularSplash;

        /// <summary>
        /// Cached named elements. _ExpandToFull resizes _mainGrid column 0 and _rightGrid rows 0
        /// and 2, the content pages are swapped inside _conteudoPrincipal, and _rootBorder carries
        /// the rounded clip.
        /// </summary>
        private Grid _conteudoPrincipal;
        private Grid _mainGrid;
        private Grid _rightGrid;
        private StackPanel _compactButtons;
        private Border _rootBorder;

        /// <summary>
        /// Page objects. The config page is created lazily once and then reused, so the view
        /// selection survives switching to the splash and back. The expanded splash is rebuilt on
        /// each visit.
        /// </summary>
        private Artemis.FrontEnd.Splash.SplashPage _splashPage;
        private Artemis.FrontEnd.DetalharVistasFE.Splash.SplashPageDV _splashPageDV;
        private DetalharVistasConfigPage _configPage;
        private Artemis.FrontEnd.CriarVistas.Pranchas.PranchasPage _pranchasPage;

        /// <summary>
        /// Expanded layout sizes in device-independent pixels. The compact window is 430 by 660
        /// with NoResize, and only after expansion does it become resizable down to the 1000 by 640
        /// minimum.
        /// </summary>
        private const double LARG_EXPANDIDA = 1180;
        private const double ALT_EXPANDIDA = 740;
        /// <summary>
        /// Header and footer row heights. Both rows are declared with height 0 in the XAML and get
        /// these values only when the window expands.
        /// </summary>
        private const double ALT_HEADER = 56;
        private const double ALT_RODAPE = 58;
        private const double MIN_LARG = 1000;
        private const double MIN_ALT = 640;

        /// <summary>
        /// SEM_FIM, in feet, stands in for an unbounded coordinate in the box math, and FOLGA_CAIXA
        /// pads each face of a view box by one foot. A plan with no Z limit becomes the Z range
        /// -1e7 to 1e7 before padding.
        /// </summary>
        private const double SEM_FIM = 1e7;
        private const double FOLGA_CAIXA = 1;

        /// <summary>
        /// Win32 EnableWindow, used to disable the loading screen's own native window while a modal
        /// question is open and to enable it again afterwards.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "EnableWindow")]
        private static extern bool EnableWindow(IntPtr hWnd, bool bEnable);

        /// <summary>
        /// Set to true only as the last step of a Detalhar click that passed every gate. Closing
        /// through the X, Cancelar or the compact close leaves it false.
        /// </summary>
        public bool ExecutarDetalhamento { get; set; }
        /// <summary>
        /// Ids of the views marked in the config page, taken at the final step of the Detalhar
        /// click.
        /// </summary>
        public List<ElementId> VistasSelecionadas { get; private set; }

        /// <summary>
        /// Nivel de processamento escolhido no slider do rodape da janela de Detalhar.
        /// Capturado na hora do "Detalhar"; se a leitura falhar fica em 100.
        /// </summary>
        public int NivelProcessamento { get; private set; } = 100;
        /// <summary>
        /// Filled from the config page's in-memory values, or from an imported package when those
        /// values are null. If the import also resolves to null, it is not assigned on that click.
        /// </summary>
        public ConfigTemporaria ConfigTemporaria { get; private set; }

        /// <summary>
        /// As pranchas escolhidas e, dentro de cada uma, o plano de cada VISTA — apurado
        /// no clique em Detalhar. E' o que o detalhamento usa para escolher o layout
        /// de cada vista.
        /// </summary>
        public PlanoPorVista PlanoPorVista { get; private set; }

        /// <summary>
        /// The two flags are mutually exclusive. Apagar takes precedence, and Substituir is true
        /// only when Apagar is false and its own box is checked.
        /// </summary>
        public bool ApagarDetalhesAntes { get; private set; }
        public bool SubstituirDetalhesAntes { get; private set; }

        /// <summary>
        /// Tela de carregamento ja aberta ao clicar em Detalhar, para o operador
        /// ter confirmacao visivel enquanto o resto do fluxo prepara o lote.
        /// </summary>
        public Artemis.FrontEnd.TelaCarregamento.TelaCarregamentoPage TelaPreAberta { get; private set; }

        /// <summary>
        /// Diagnostico do clique ate a casca do loader aparecer e das etapas
        /// feitas antes de a janela fechar.
        /// </summary>
        public long MsDoCliqueAteFechar { get; private set; }
        /// <summary>
        /// Timings and diagnostic text of the Detalhar click. They are reset at the start of each
        /// click so a cancelled attempt does not leak numbers into the next one.
        /// </summary>
        public long MsDoCliqueAteATela { get; private set; }
        public long MsVinculosEGrupos { get; private set; }
        public string DiagGrupos { get; private set; }
        public long MsNoAviso { get; private set; }
        public string DiagAviso { get; private set; }

        /// <summary>
        /// O sidecar .rvt que veio dentro de um .artemis importado.
        /// </summary>
        public string RvtSidecarImportado { get; private set; }

        /// <summary>
        /// Os nomes dos templates que vieram dentro de um .artemis importado.
        /// </summary>
        public List<string> NomesTemplatesImportados { get; private set; }

        /// <summary>
        /// Starts true and is cleared only by _ExpandToFull. While it is true, the sidebar logo and
        /// Detalhar item ignore clicks.
        /// </summary>
        private bool _isCompact = true;

        public MainWindowDV(Document doc, UIDocument uidoc)
        {
            _doc = doc;
            _uidoc = uidoc;
            // The same preference key is passed to the splash page, so the splash writes and this
            // constructor reads one shared setting.
            _pularSplash = PreferenciasUI.Ler("splash_detalhar_vistas_oculto", false);
            // Builds the window right away, so the public properties and the window exist before
            // ShowDialog is called.
            _Initialize();
        }

        public void ShowDialog()
        {
            // When the splash is hidden by preference, expands before showing. A failure while
            // expanding is swallowed and the window still opens in compact form.
            if (_pularSplash && _isCompact)
            {
                try { _ExpandToFull(); } catch (Exception) { }
            }
            // Clips here as well because the window may have just changed size from 430x660 to
            // 1180x740 while it is not yet laid out.
            _UpdateClip();
            _GarantirDonoRevit();

            DonoRevit.DevolverAtivacaoAoFechar(_window);

            // Mesmo quando o helper nao informar uma janela, garantimos o dono
            // antes do ShowDialog para esta janela nao ficar sem dono.
            try
            {
                // Checks both the WPF Owner and the native owner, so an owner already set by
                // either path is not replaced by the process main window.
                WindowInteropHelper helper = new WindowInteropHelper(_window);
                if (_window.Owner == null && helper.Owner == IntPtr.Zero)
                {
                    helper.Owner = Process.GetCurrentProcess().MainWindowHandle;
                }
            }
            catch { }

            // Blocks until the window closes. The results are in the public properties by then.
            _window.ShowDialog();
        }

        /// <summary>
        /// Garante que esta janela tenha dono antes do ShowDialog.
        /// O dono e' a janela principal do processo do Revit.
        /// </summary>
        private void _GarantirDonoRevit()
        {
            // Ownership errors never stop the window from opening. Any exception leaves it without
            // an owner.
            try
            {
                var helper = new WindowInteropHelper(_window);
                // An owner already set natively is kept as is.
                if (helper.Owner != IntPtr.Zero)
                {
                    return;
                }

                // Process.MainWindowHandle is zero when the process has no visible main window. In
                // that case the window is shown without an owner.
                IntPtr hwndRevit = Process.GetCurrentProcess().MainWindowHandle;
                if (hwndRevit == IntPtr.Zero)
                {
                    return;
                }

                helper.Owner = hwndRevit;
            }
            catch (Exception) { }
        }

        private void _Initialize()
        {
            // The XAML is assembled once per window from the shared style resources and the theme
            // hex strings, so the colors are fixed at construction time. The compact start hides
            // the sidebar with column 0 at width 0 and the header and footer with rows 0 and 2 at
            // height 0. _ExpandToFull opens them in code, so those zero sizes and the element
            // names must stay in step with the C#.
            string xaml = @"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        Title='RaltaTix - Detalhar Vistas'
        Width='430' Height='660'
        WindowStartupLocation='CenterScreen'
        ResizeMode='NoResize'
        Background='Transparent'
        WindowStyle='None'
        AllowsTransparency='True'
        UseLayoutRounding='True'
        SnapsToDevicePixels='True'>
    <!--  🔴 RETRATADO POR MEDICAO (24/08). Eu tinha posto
          `TextFormattingMode='Display'` argumentando que 'Ideal' borra o texto
          pequeno. Renderizei os dois modos lado a lado em escala de cinza (a
          condicao real desta janela, que e AllowsTransparency e portanto sem
          ClearType) e e o CONTRARIO: `Display` engrossa e empasta o traco;
          `Ideal` sai mais limpo. O modo saiu daqui.
          `UseLayoutRounding` fica — ele alinha BORDA de 1px, nao glifo, e
          nesse ponto ajuda mesmo. -->

    <Window.Resources>
" + ArtemisStyles.ResourcesXaml + @"

        <!-- CheckBox moderno (keyed) — quadrado 16x16 + check em Path.
             Cores 100% tema-aware (antes eram hex fixos claros: no tema
             Escuro o rotulo do rodape ficava azul-marinho sobre fundo
             quase preto). -->
        <Style x:Key='ChkModerno' TargetType='{x:Type CheckBox}'>
            <Setter Property='Cursor' Value='Hand'/>
            <Setter Property='Foreground' Value='" + ArtemisTheme.TextoCorpoHex + @"'/>
            <Setter Property='FontFamily' Value='Segoe UI'/>
            <Setter Property='FontSize' Value='12'/>
            <Setter Property='VerticalContentAlignment' Value='Center'/>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='CheckBox'>
                        <StackPanel Orientation='Horizontal' Background='Transparent'>
                            <Border x:Name='cbBd'
                                    Width='16' Height='16'
                                    Background='" + ArtemisTheme.InputFundoHex + @"'
                                    BorderBrush='" + ArtemisTheme.InputBordaHex + @"'
                                    BorderThickness='1.5'
                                    CornerRadius='4'
                                    VerticalAlignment='Center'
                                    SnapsToDevicePixels='True'>
                                <Grid>
                                    <Path x:Name='cbCheck'
                                          Stretch='Uniform' Margin='2.5'
                                          Stroke='" + ArtemisTheme.TextoSobreAcentoHex + @"' StrokeThickness='2'
                                          StrokeStartLineCap='Round'
                                          StrokeEndLineCap='Round'
                                          StrokeLineJoin='Round'
                                          Data='M 0,4 L 3.5,7.5 L 9,0'
                                          Visibility='Collapsed'/>
                                </Grid>
                            </Border>
                            <ContentPresenter Margin='8,0,0,0'
                                              VerticalAlignment='Center'
                                              RecognizesAccessKey='True'/>
                        </StackPanel>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='cbBd' Property='BorderBrush' Value='" + ArtemisTheme.BotaoPrimarioHex + @"'/>
                            </Trigger>
                            <Trigger Property='IsChecked' Value='True'>
                                <Setter TargetName='cbBd' Property='Background' Value='" + ArtemisTheme.BotaoPrimarioHex + @"'/>
                                <Setter TargetName='cbBd' Property='BorderBrush' Value='" + ArtemisTheme.BotaoPrimarioHex + @"'/>
                                <Setter TargetName='cbCheck' Property='Visibility' Value='Visible'/>
                            </Trigger>
                            <Trigger Property='IsEnabled' Value='False'>
                                <Setter TargetName='cbBd' Property='Opacity' Value='0.45'/>
                                <Setter Property='Foreground' Value='" + ArtemisTheme.TextoDicaHex + @"'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>

        <!-- ═══════════════════════════════════════════════════════════
             SISTEMA DE BOTOES DA JANELA (3 niveis)

               BtnPrimarioDV   — acao principal, azul solido (BtnPillPrimary)
               BtnSecundarioDV — acao alternativa, outline sutil (BtnPillOutline)
               BtnTituloDV     — ghost da barra de titulo, so hover

             Raio 8px e escala de padding coerente com a pagina de
             conteudo. Os dois primeiros herdam de estilos que JA existem
             em ArtemisStyles.ResourcesXaml (BtnPillPrimary/BtnPillOutline),
             ambos ja tema-aware — aqui so acrescentamos tamanho e o
             estado 'disabled', que o estilo base nao cobria.
             ═══════════════════════════════════════════════════════════ -->
        <!-- (24/08 v2) Template PROPRIO em vez de BasedOn nos pill styles:
             o CornerRadius mora DENTRO do ControlTemplate de
             BtnPillPrimary/BtnPillOutline (8 fixo), entao um Setter nao
             consegue mudar. Como o pedido foi por botoes maiores e um
             pouco mais arredondados, o raio sobe para 10 e o padding
             cresce — so da para fazer isso reescrevendo o template. -->
        <Style x:Key='BtnPrimarioDV' TargetType='Button'>
            <Setter Property='FontFamily'      Value='Segoe UI'/>
            <Setter Property='FontWeight'      Value='SemiBold'/>
            <Setter Property='FontSize'        Value='13.5'/>
            <Setter Property='Cursor'          Value='Hand'/>
            <Setter Property='BorderThickness' Value='0'/>
            <Setter Property='Padding'         Value='26,10'/>
            <Setter Property='MinWidth'        Value='138'/>
            <Setter Property='Background'      Value='" + ArtemisTheme.BotaoPrimarioHex + @"'/>
            <Setter Property='Foreground'      Value='" + ArtemisTheme.TextoSobreAcentoHex + @"'/>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='Button'>
                        <Border x:Name='bdP'
                                Background='{TemplateBinding Background}'
                                CornerRadius='10'
                                Padding='{TemplateBinding Padding}'
                                TextElement.Foreground='{TemplateBinding Foreground}'
                                SnapsToDevicePixels='True'>
                            <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='bdP' Property='Opacity' Value='0.88'/>
                            </Trigger>
                            <Trigger Property='IsPressed' Value='True'>
                                <Setter TargetName='bdP' Property='Opacity' Value='0.76'/>
                            </Trigger>
                            <Trigger Property='IsEnabled' Value='False'>
                                <Setter TargetName='bdP' Property='Opacity' Value='0.42'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>

        <Style x:Key='BtnSecundarioDV' TargetType='Button'>
            <Setter Property='FontFamily'      Value='Segoe UI'/>
            <Setter Property='FontWeight'      Value='SemiBold'/>
            <Setter Property='FontSize'        Value='13'/>
            <Setter Property='Cursor'          Value='Hand'/>
            <Setter Property='BorderThickness' Value='1'/>
            <Setter Property='Padding'         Value='22,10'/>
            <Setter Property='MinWidth'        Value='104'/>
            <Setter Property='Background'      Value='" + ArtemisTheme.FundoCardHex + @"'/>
            <Setter Property='BorderBrush'     Value='" + ArtemisTheme.BordaHex + @"'/>
            <Setter Property='Foreground'      Value='" + ArtemisTheme.TextoCorpoHex + @"'/>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='Button'>
                        <Border x:Name='bdS'
                                Background='{TemplateBinding Background}'
                                BorderBrush='{TemplateBinding BorderBrush}'
                                BorderThickness='{TemplateBinding BorderThickness}'
                                CornerRadius='10'
                                Padding='{TemplateBinding Padding}'
                                TextElement.Foreground='{TemplateBinding Foreground}'
                                SnapsToDevicePixels='True'>
                            <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='bdS' Property='Background' Value='" + ArtemisTheme.NavAtivoFundoHex + @"'/>
                                <Setter TargetName='bdS' Property='BorderBrush' Value='" + ArtemisTheme.BotaoPrimarioHex + @"'/>
                            </Trigger>
                            <Trigger Property='IsPressed' Value='True'>
                                <Setter TargetName='bdS' Property='Opacity' Value='0.78'/>
                            </Trigger>
                            <Trigger Property='IsEnabled' Value='False'>
                                <Setter TargetName='bdS' Property='Opacity' Value='0.42'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>

        <!-- Ghost da barra de titulo. O header e escuro nos DOIS temas
             (gradiente navy em ambos, ver _AplicarTemaJanela), por isso o
             veu de hover e branco translucido — mesma premissa do
             Foreground='White' que ja existia nesses botoes. -->
        <Style x:Key='BtnTituloDV' TargetType='Button'>
            <Setter Property='FontFamily'      Value='Segoe UI'/>
            <Setter Property='Background'      Value='Transparent'/>
            <Setter Property='BorderThickness' Value='0'/>
            <Setter Property='Cursor'          Value='Hand'/>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='Button'>
                        <Border x:Name='bdT'
                                Background='{TemplateBinding Background}'
                                CornerRadius='8'
                                TextElement.Foreground='{TemplateBinding Foreground}'>
                            <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='bdT' Property='Background' Value='#26FFFFFF'/>
                            </Trigger>
                            <Trigger Property='IsPressed' Value='True'>
                                <Setter TargetName='bdT' Property='Background' Value='#40FFFFFF'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>

        <!-- Ghost da barra de titulo CLARA (24/08 v2).
             A barra azul do topo saiu: o header pinta FundoJanela, o mesmo
             fundo da pagina (ver _AplicarTemaJanela), entao o veu de hover
             branco do BtnTituloDV ficaria invisivel. Este irmao serve SO ao
             header expandido. O BtnTituloDV original continua atendendo os
             botoes do modo COMPACTO, que seguem sobre fundo escuro.
             (14/09) HOVER CONSERTADO, medido por pixel no rig
             render-janela-detalhar-vistas.ps1 -Medir: no tema claro o hover
             NavAtivoFundo #EDF1FE sobre #F0F2F8 dava diferenca de 6 por canal,
             e o pressed (Borda) tambem 6: invisivel. Agora e um veu de
             TextoTitulo a 10 % (hover) e 18 % (pressed), com o glifo em
             TextoTitulo; sem hex novo e sem token compartilhado. -->
        <!--  🔴 O X: hover VERMELHO (pedido do Bruno, 24/08). O irmao
              BtnTituloClaroDV pinta um veu de TextoTitulo no hover, que serve para
              minimizar mas nao para fechar — fechar e a unica acao destrutiva
              da barra e todo mundo espera o vermelho do Windows ali. Vermelho
              CRAVADO (#E81123) e nao token: e a cor do sistema para este gesto,
              nao a cor de erro da marca; StatusErroFundo (#FEF2F2) e uma
              lavagem para badge e sumiria como fundo de hover. -->
        <Style x:Key='BtnFecharClaroDV' TargetType='Button'>
            <Setter Property='FontFamily'      Value='Segoe UI'/>
            <Setter Property='Background'      Value='Transparent'/>
            <Setter Property='BorderThickness' Value='0'/>
            <Setter Property='Cursor'          Value='Hand'/>
            <Setter Property='Foreground'      Value='" + ArtemisTheme.TextoDicaHex + @"'/>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='Button'>
                        <Border x:Name='bdFC'
                                Background='{TemplateBinding Background}'
                                CornerRadius='8'
                                TextElement.Foreground='{TemplateBinding Foreground}'>
                            <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='bdFC' Property='Background' Value='#E81123'/>
                                <Setter TargetName='bdFC' Property='TextElement.Foreground' Value='White'/>
                            </Trigger>
                            <Trigger Property='IsPressed' Value='True'>
                                <Setter TargetName='bdFC' Property='Background' Value='#C50F1F'/>
                                <Setter TargetName='bdFC' Property='TextElement.Foreground' Value='White'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>

        <Style x:Key='BtnTituloClaroDV' TargetType='Button'>
            <Setter Property='FontFamily'      Value='Segoe UI'/>
            <Setter Property='Background'      Value='Transparent'/>
            <Setter Property='BorderThickness' Value='0'/>
            <Setter Property='Cursor'          Value='Hand'/>
            <Setter Property='Foreground'      Value='" + ArtemisTheme.TextoDicaHex + @"'/>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='Button'>
                        <Border x:Name='bdTC'
                                Background='{TemplateBinding Background}'
                                CornerRadius='8'
                                TextElement.Foreground='{TemplateBinding Foreground}'>
                            <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='bdTC' Property='Background'>
                                    <Setter.Value>
                                        <SolidColorBrush Color='" + ArtemisTheme.TextoTituloHex + @"' Opacity='0.10'/>
                                    </Setter.Value>
                                </Setter>
                                <Setter TargetName='bdTC' Property='TextElement.Foreground' Value='" + ArtemisTheme.TextoTituloHex + @"'/>
                            </Trigger>
                            <Trigger Property='IsPressed' Value='True'>
                                <Setter TargetName='bdTC' Property='Background'>
                                    <Setter.Value>
                                        <SolidColorBrush Color='" + ArtemisTheme.TextoTituloHex + @"' Opacity='0.18'/>
                                    </Setter.Value>
                                </Setter>
                                <Setter TargetName='bdTC' Property='TextElement.Foreground' Value='" + ArtemisTheme.TextoTituloHex + @"'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>
    </Window.Resources>

    <Border Name='rootBorder' CornerRadius='16' Background='#0D1B3E' ClipToBounds='True'>
        <Grid Name='mainGrid'>
            <Grid.ColumnDefinitions>
                <ColumnDefinition Width='0'/>
                <ColumnDefinition Width='*'/>
            </Grid.ColumnDefinitions>

            <!-- ═══ SIDEBAR ═══ (bg setado via codigo p/ respeitar tema) -->
            <Border Grid.Column='0' Name='navSidebar'>
                <StackPanel>
                    <!-- (18/09) Background Transparent: sem fundo, o Padding nao recebia
                         clique (so as imagens) - e este logo agora e o caminho de volta
                         do nao mostrar novamente. Igual ao navLogo do Criar Vistas. -->
                    <Border Name='navLogo' Padding='0,12,0,20' Cursor='Hand'
                            Background='Transparent' ToolTip='Tela inicial'>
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
                        <!-- Background setado via codigo (AccentSecundarioBrush).
                             O item 'Pranchas' saiu daqui (24/08) — Criar Pranchas
                             continua existindo como comando proprio. -->
                        <Border Name='navConfig' Cursor='Hand' Padding='0,12' Margin='0,24,0,4'>
                            <StackPanel HorizontalAlignment='Center'>
                                <TextBlock Text='&#x1F3AF;' FontSize='28' Foreground='#00D9FF' HorizontalAlignment='Center' Margin='0,0,0,6'/>
                                <TextBlock Text='Detalhar' FontSize='11' FontWeight='SemiBold' Foreground='White' HorizontalAlignment='Center' TextAlignment='Center'/>
                            </StackPanel>
                        </Border>
                    </StackPanel>
                </StackPanel>
            </Border>

            <!-- ═══ CONTEUDO ═══ -->
            <Grid Grid.Column='1' Name='rightGrid'>
                <Grid.RowDefinitions>
                    <RowDefinition Height='0'/>
                    <RowDefinition Height='*'/>
                    <RowDefinition Height='0'/>
                </Grid.RowDefinitions>

                <!-- ═══ HEADER (24/08 v2) ═══
                     A BARRA AZUL SAIU. Era um LinearGradientBrush navy que
                     ocupava 70px no topo e puxava o olho para longe do que
                     importa (a lista de vistas). Agora o titulo fica sobre
                     fundo claro (CabecalhoBrush), separado do conteudo por um
                     filete de 1px, e o azul-marinho sobrou apenas onde e
                     IDENTIDADE: o texto do titulo e a sidebar.
                     Cores aplicadas em _AplicarTemaJanela (tema-aware). -->
                <Border Grid.Row='0' Name='headerBar' BorderThickness='0,0,0,1'>
                    <Grid>
                        <Grid.ColumnDefinitions>
                            <ColumnDefinition Width='*'/>
                            <ColumnDefinition Width='Auto'/>
                        </Grid.ColumnDefinitions>
                        <StackPanel Grid.Column='0' Margin='24,0,16,0' VerticalAlignment='Center'>
                            <TextBlock Name='hdrTitulo' Text='Detalhar Vistas'
                                       FontSize='17' FontWeight='SemiBold'/>
                            <TextBlock Name='hdrSubtitulo'
                                       Text='Selecione as vistas, escolha a configuração e o detalhamento roda sozinho'
                                       FontSize='11' Margin='0,2,0,0'/>
                        </StackPanel>
                        <StackPanel Grid.Column='1' Orientation='Horizontal' VerticalAlignment='Center' Margin='0,0,12,0'>
                            <Button Name='btnMinimizar' Content='&#x2500;'
                                    Width='30' Height='30' FontSize='15' FontWeight='Bold'
                                    Style='{StaticResource BtnTituloClaroDV}'
                                    Margin='0,0,4,0' ToolTip='Minimizar'/>
                            <Button Name='btnFecharJanela' Content='&#x2715;'
                                    Width='30' Height='30' FontSize='13' FontWeight='Bold'
                                    Style='{StaticResource BtnFecharClaroDV}'
                                    ToolTip='Fechar'/>
                        </StackPanel>
                    </Grid>
                </Border>

                <Grid Grid.Row='1' Name='conteudoPrincipal'/>

                <!-- ═══ RODAPE (24/08 v2) ═══
                     Cancelar foi para a ESQUERDA; o checkbox de apagar
                     detalhes veio para a DIREITA, colado no botao primario —
                     porque e uma OPCAO DA ACAO de detalhar, nao um ajuste
                     solto da tela, e o olho le opcao+acao juntos.
                     O icone do botao primario deixou de ser o play
                     (&#x25B6;) e virou um icone de ENVIO desenhado em Path —
                     nao e emoji: escala sem serrilhar e herda a cor do
                     tema.
                     (14/09) o Nivel de Processamento entra a ESQUERDA do
                     checkbox, no mesmo StackPanel. Medido no minimo (1000 px):
                     o cluster da direita pedia 351 de 768 px. -->
                <Border Grid.Row='2' Name='footerBar' BorderThickness='0,1,0,0'>
                    <Grid Margin='24,0,24,0'>
                        <Grid.ColumnDefinitions>
                            <ColumnDefinition Width='Auto'/>
                            <ColumnDefinition Width='*'/>
                        </Grid.ColumnDefinitions>
                        <Button Grid.Column='0' Name='btnCancelar' Content='Cancelar'
                                Style='{StaticResource BtnSecundarioDV}'
                                HorizontalAlignment='Left' VerticalAlignment='Center'/>
                        <StackPanel Grid.Column='1' Orientation='Horizontal'
                                    HorizontalAlignment='Right' VerticalAlignment='Center'>
                            <!-- (14/09) Nivel de Processamento: preenchido em _CarregarConfig com o controle
                                 da pagina (Velocidade [slider] Qualidade). Collapsed ate montar. -->
                            <ContentControl Name='slotNivelProcessamento' Focusable='False' IsTabStop='False'
                                            VerticalAlignment='Center' Margin='0,0,24,0' Visibility='Collapsed'/>
                            <!-- (17/11, D-702) Substituir: so as TAGS das etapas marcadas nas Preferencias.
                                 Exclusivo com o Apagar (marcar um desmarca o outro, em _ConectarBotoesJanela). -->
                            <CheckBox Name='chkSubstituirDetalhes'
                                      Content='Substituir detalhes existentes'
                                      Style='{StaticResource ChkModerno}'
                                      VerticalAlignment='Center' Margin='0,0,6,0'/>
                            <Border Name='ajudaSubstituir' Width='16' Height='16' CornerRadius='8'
                                    BorderThickness='1' BorderBrush='" + ArtemisTheme.TextoDicaHex + @"'
                                    VerticalAlignment='Center' Margin='0,0,16,0' Cursor='Help' Background='Transparent'
                                    ToolTipService.InitialShowDelay='150' ToolTipService.ShowDuration='30000'
                                    ToolTip='Apaga só as tags das etapas marcadas nas Preferências para o tipo de cada vista (ex.: só Colunas marcado = saem só as tags de coluna; as de conexões ficam). Inclui tags feitas à mão e de outros plugins. Cotas e textos ficam. O Ctrl+Z do Revit desfaz.'>
                                <TextBlock Text='?' FontSize='11' FontWeight='SemiBold'
                                           Foreground='" + ArtemisTheme.TextoDicaHex + @"'
                                           HorizontalAlignment='Center' VerticalAlignment='Center'/>
                            </Border>
                            <CheckBox Name='chkApagarDetalhes'
                                      Content='Apagar detalhes existentes antes'
                                      Style='{StaticResource ChkModerno}'
                                      VerticalAlignment='Center' Margin='0,0,16,0'
                                      ToolTip='Se marcado, todos os detalhes (tags, anotacoes, dimensoes, callouts) das vistas selecionadas serao removidos antes do detalhamento.'/>
                            <Button Name='btnDetalhar'
                                    Style='{StaticResource BtnPrimarioDV}' IsEnabled='True'>
                                <StackPanel Orientation='Horizontal'>
                                    <!--  🔴 FOGUETE (modelo do Bruno). So M/L/C: geometria de
                                          ARCO (A) em XAML de janela nao tem rede — se
                                          Geometry.Parse falhar aqui a janela inteira morre no
                                          XamlReader, diferente dos icones de card, que sao
                                          montados em C# dentro de try/catch.
                                          ⚠️ E comentario XML: mora ENTRE elementos. Entre dois
                                           atributos do mesmo <Path> ele compila limpo e so
                                           explode quando o usuario abre a janela. -->
                                    <!--  🔴 Maior (14->17), INCLINADO e mais longe do texto
                                          (Bruno: *'o foguete fica mais para a esquerda, ele e um
                                          pouco maior e inclinado'*). A rotacao vai como MATRIZ
                                          porque `RenderTransform` tem conversor de tipo que aceita
                                          `M11,M12,M21,M22,dx,dy` — assim o Path continua sendo uma
                                          tag unica e o XML nao precisa de elemento aninhado.
                                          -45 graus = nariz para a ESQUERDA (no WPF o Y cresce para
                                          baixo, entao angulo negativo gira anti-horario). Se ficar
                                          para o lado errado, e trocar o sinal dos dois M12/M21. -->
                                    <Path Width='17' Height='17' Stretch='Uniform'
                                          Margin='0,0,11,0' VerticalAlignment='Center'
                                          RenderTransformOrigin='0.5,0.5'
                                          RenderTransform='0.7071,-0.7071,0.7071,0.7071,0,0'
                                          Fill='" + ArtemisTheme.TextoSobreAcentoHex + @"'
                                          Data='M12,2 C14.6,4.7 16,8.2 16,12 L16,15 L8,15 L8,12 C8,8.2 9.4,4.7 12,2 Z M7.2,15.6 L10,15.6 L10,19.4 C8.2,18.6 7.2,17.2 7.2,15.6 Z M16.8,15.6 L14,15.6 L14,19.4 C15.8,18.6 16.8,17.2 16.8,15.6 Z M10.6,16.4 L13.4,16.4 L12,21.6 Z'/>
                                    <TextBlock Text='Detalhar' VerticalAlignment='Center'/>
                                </StackPanel>
                            </Button>
                        </StackPanel>
                    </Grid>
                </Border>
            </Grid>

            <!-- ═══ BOTOES COMPACTOS ═══ -->
            <StackPanel Grid.Column='1' Name='compactButtons'
                        Orientation='Horizontal' HorizontalAlignment='Right' VerticalAlignment='Top'
                        Margin='0,8,8,0'>
                <Button Name='btnMinCompact' Content='&#x2500;'
                        Width='28' Height='28' FontSize='14' FontWeight='Bold'
                        Foreground='#6080B0' Style='{StaticResource BtnTituloDV}'
                        Margin='0,0,4,0'/>
                <Button Name='btnCloseCompact' Content='&#x2715;'
                        Width='28' Height='28' FontSize='13' FontWeight='Bold'
                        Foreground='#6080B0' Style='{StaticResource BtnTituloDV}'/>
            </StackPanel>
            <!-- (15/09) o Canvas do LED de perimetro saiu com o LED. -->
        </Grid>
    </Border>
</Window>";

            // XamlReader.Load parses and builds the whole tree at once. Malformed XAML, or a path
            // geometry that fails to parse, throws here and the constructor fails with it.
            XmlReader reader = XmlReader.Create(new StringReader(xaml));
            _window = (Window)XamlReader.Load(reader);

            // Each lookup uses an as cast, so an element missing from the XAML yields null instead
            // of throwing.
            _rootBorder = _window.FindName("rootBorder") as Border;
            _mainGrid = _window.FindName("mainGrid") as Grid;
            _rightGrid = _window.FindName("rightGrid") as Grid;
            _conteudoPrincipal = _window.FindName("conteudoPrincipal") as Grid;
            _compactButtons = _window.FindName("compactButtons") as StackPanel;

            // Theme brushes are applied before any event is wired, so the first render already has
            // the theme colors.
            _AplicarTemaJanela();

            // Rebuilding the clip on every size change keeps the 16-pixel rounded corners once the
            // expanded window becomes resizable.
            _window.SizeChanged += (s, e) => _UpdateClip();

            _ConectarBotoesJanela();
            _ConectarBotoesCompactos();

            // Lets the user drag the borderless window from any point that does not handle the
            // click. DragMove throws when the left button is not actually down, hence the empty
            // catch.
            _window.MouseLeftButtonDown += (s, e) => { try { _window.DragMove(); } catch { } };

            var navLogo = _window.FindName("navLogo") as Border;
            if (navLogo != null)
            {
                // Marking the event handled stops it from bubbling to the window handler, so
                // clicking the logo does not also start a drag.
                navLogo.MouseLeftButtonDown += (s, e) =>
                {
                    // In compact mode the sidebar is zero-width, and this guard also ignores any
                    // click that reaches it.
                    if (_isCompact) return;
                    e.Handled = true;
                    _MostrarSplashExpandido();
                };
            }

            var navConfig = _window.FindName("navConfig") as Border;
            if (navConfig != null)
            {
                // Loads the config page and repaints the sidebar highlight. _CarregarConfig
                // returns early when Config is already shown, but the highlight is still
                // refreshed.
                navConfig.MouseLeftButtonDown += (s, e) =>
                {
                    if (_isCompact) return;
                    e.Handled = true;
                    _CarregarConfig();
                    _AtualizarHighlightSidebar(ativoConfig: true);
                };
            }

            // The initial content is the shared splash page. Its callback expands the window, and
            // it receives the same preference key read in the constructor.
            _splashPage = new Artemis.FrontEnd.Splash.SplashPage(() => _ExpandToFull(), true, "splash_detalhar_vistas_oculto");
            _conteudoPrincipal.Children.Add(_splashPage.GetContent());

            // 🔴 O RECORTE TEM QUE ESPERAR O PRIMEIRO LAYOUT. O recorte e'
            // um RectangleGeometry com Rect calculado do tamanho da janela;
            // antes do layout o tamanho real ainda nao existe.
            _window.Loaded += (s, e) => _UpdateClip();
        }

        /// <summary>
        /// Aplica as cores do tema (ArtemisTheme) ao header, rodape e sidebar da janela.
        /// </summary>
        private void _AplicarTemaJanela()
        {
            // Header and footer take the page background with a thin border brush from
            // ArtemisTheme. Each lookup is null-checked, so a missing element simply keeps its
            // XAML look.
            Border headerBar = _window.FindName("headerBar") as Border;
            if (headerBar != null)
            {
                // 24/08 v2: o header era a barra azul-marinho de 70px; virou o mesmo
                // fundo da pagina + um filete. Cores via ArtemisTheme (nao hex fixo):
                // no tema Escuro o antigo #0D1B3E/#1A2A5E ficaria um bloco de cor
                // desconhecida do resto da janela.
                headerBar.Background = ArtemisTheme.FundoJanelaBrush;
                headerBar.BorderBrush = ArtemisTheme.BordaSutilBrush;
            }

            TextBlock hdrTitulo = _window.FindName("hdrTitulo") as TextBlock;
            if (hdrTitulo != null) hdrTitulo.Foreground = ArtemisTheme.TextoCabecalhoBrush;

            TextBlock hdrSubtitulo = _window.FindName("hdrSubtitulo") as TextBlock;
            if (hdrSubtitulo != null) hdrSubtitulo.Foreground = ArtemisTheme.TextoCabecalhoSubBrush;

            Border footerBar = _window.FindName("footerBar") as Border;
            if (footerBar != null)
            {
                footerBar.Background = ArtemisTheme.FundoJanelaBrush;
                footerBar.BorderBrush = ArtemisTheme.BordaSutilBrush;
            }

            // The sidebar background is set in code so it follows the theme. The XAML leaves it
            // unset.
            Border navSidebar = _window.FindName("navSidebar") as Border;
            if (navSidebar != null)
            {
                navSidebar.Background = ArtemisTheme.SidebarBrush;
            }

            Border navConfig = _window.FindName("navConfig") as Border;
            if (navConfig != null)
            {
                // This accent background is replaced as soon as _AtualizarVisualSidebar runs,
                // which first clears navConfig to transparent and then paints the gradient when
                // Config is active.
                navConfig.Background = ArtemisTheme.AccentSecundarioBrush;
            }
        }

        /// <summary>
        /// Builds a rounded clip that matches the border's CornerRadius of 16. Before the first
        /// layout ActualWidth and ActualHeight are 0, so it falls back to the Width and Height set
        /// on the window. For the compact window that gives Rect(0,0,430,660). If those are NaN or
        /// not positive, the old clip is left in place.
        /// </summary>
        private void _UpdateClip()
        {
            if (_rootBorder == null) return;
            double w = _rootBorder.ActualWidth;
            double h = _rootBorder.ActualHeight;
            if (w <= 0 || h <= 0) { w = _window.Width; h = _window.Height; }
            if (double.IsNaN(w) || double.IsNaN(h) || w <= 0 || h <= 0) return;
            _rootBorder.Clip = new RectangleGeometry(new Rect(0, 0, w, h), 16, 16);
        }

        /// <summary>
        /// Switches from compact to full layout in a fixed order: flag, hide the compact buttons,
        /// resize, open the grid tracks, allow resizing, repaint, clip, load content, start the
        /// animation. The content and animation steps come last so they run on the final layout.
        /// </summary>
        private void _ExpandToFull()
        {
            _isCompact = false;

            if (_compactButtons != null) _compactButtons.Visibility = Visibility.Collapsed;

            _window.Width = LARG_EXPANDIDA;
            _window.Height = ALT_EXPANDIDA;
            // Centers on the primary screen. On a 1920x1080 screen, Left = (1920-1180)/2 = 370 and
            // Top = (1080-740)/2 = 170.
            _window.Left = (SystemParameters.PrimaryScreenWidth - LARG_EXPANDIDA) / 2;
            _window.Top = (SystemParameters.PrimaryScreenHeight - ALT_EXPANDIDA) / 2;

            // Column 0 gets 80 pixels for the sidebar, and rows 0 and 2 get the header and footer
            // heights. The content row keeps its star height and takes the rest of the 740.
            _mainGrid.ColumnDefinitions[0].Width = new GridLength(80);
            _rightGrid.RowDefinitions[0].Height = new GridLength(ALT_HEADER);
            _rightGrid.RowDefinitions[2].Height = new GridLength(ALT_RODAPE);

            try
            {
                // Minimum sizes and resizing are enabled only now. A failure here is swallowed,
                // leaving the window at its new size but not resizable.
                _window.MinWidth = MIN_LARG;
                _window.MinHeight = MIN_ALT;
                _window.ResizeMode = ResizeMode.CanResize;
            }
            catch { }

            // The root border starts navy for the compact splash and switches to the theme page
            // background for the expanded layout.
            _rootBorder.Background = ArtemisTheme.FundoJanelaBrush;
            _UpdateClip();
            _CarregarConfig();
            _StartSidebarLogoAnimation();
        }

        /// <summary>
        /// Name of the section shown in the content grid: Compact, Config, Splash or Pranchas. The
        /// loaders compare against it to skip rebuilding the section already on screen.
        /// </summary>
        private string _secaoAtual = "Compact";

        private void _CarregarConfig()
        {
            if (_conteudoPrincipal == null) return;
            // The section name is set before the page loads. A load that throws still leaves
            // Config as the current section, so a second click on the sidebar item returns here
            // without retrying.
            if (_secaoAtual == "Config") return;
            _conteudoPrincipal.Children.Clear();
            _secaoAtual = "Config";
            // Config and Splash keep the footer visible, and only Pranchas hides it.
            _AtualizarRodape("Config");

            try
            {
                if (_configPage == null)
                {
                    // Created only once per window. Its hide and show callbacks and the footer
                    // level control are wired in the same block, so they are never attached twice.
                    _configPage = new DetalharVistasConfigPage(_doc, _uidoc);
                    // Closes the level balloon before hiding, so no popup is left floating over
                    // Revit while the window is out of sight.
                    _configPage.OnHideWindow = () =>
                    {
                        // Fecha o balao do nivel antes de esconder a janela.
                        try { _configPage?.FecharBalaoNivel(); } catch { }
                        _window.Hide();
                    };
                    // Rereads the level control, makes sure the window has an owner again, and
                    // then shows it modally once more.
                    _configPage.OnShowWindow = () =>
                    {
                        // Re-ler o controle de nivel e garantir o dono antes de reabrir.
                        try { _configPage?.RelerNivelProcessamento(); } catch { }

                        try
                        {
                            WindowInteropHelper helper = new WindowInteropHelper(_window);
                            if (_window.Owner == null && helper.Owner == IntPtr.Zero)
                                helper.Owner = Process.GetCurrentProcess().MainWindowHandle;
                        }
                        catch { }
                        _window.ShowDialog();
                    };

                    ContentControl slotNivel = _window.FindName("slotNivelProcessamento") as ContentControl;
                    // The footer slot is filled only while it is empty. It becomes visible only if
                    // creating the control succeeds, so a failure leaves the footer without the
                    // level slider and the rest still works.
                    if (slotNivel != null && slotNivel.Content == null)
                    {
                        try { slotNivel.Content = _configPage.CriarControleNivelRodape(); slotNivel.Visibility = Visibility.Visible; } catch (Exception) { }
                    }
                }
                // The same page content is added again on each visit, since the grid was cleared
                // just above.
                _conteudoPrincipal.Children.Add(_configPage.GetContent());
                _AtualizarHighlightSidebar(ativoConfig: true);
            }
            catch (Exception ex)
            {
                // Instead of letting the exception escape, shows its full text in the content area
                // so the window stays open and the error can be read.
                StackPanel errPanel = new StackPanel();
                errPanel.Margin = new Thickness(20);
                errPanel.VerticalAlignment = VerticalAlignment.Center;

                errPanel.Children.Add(new TextBlock
                {
                    Text = "Erro ao carregar pagina de configuracao:",
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.Red,
                    Margin = new Thickness(0, 0, 0, 10),
                    TextWrapping = TextWrapping.Wrap
                });
                errPanel.Children.Add(new TextBlock
                {
                    Text = ex.ToString(),
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(102, 0, 0)),
                    TextWrapping = TextWrapping.Wrap
                });

                _conteudoPrincipal.Children.Add(errPanel);
            }
        }

        /// <summary>
        /// Same guard and section flow as _CarregarConfig, but for the sheets page, which also
        /// hides the footer.
        /// </summary>
        private void _CarregarPranchas()
        {
            if (_conteudoPrincipal == null) return;
            if (_secaoAtual == "Pranchas") return;
            _conteudoPrincipal.Children.Clear();
            _secaoAtual = "Pranchas";
            _AtualizarRodape("Pranchas");

            try
            {
                if (_pranchasPage == null)
                {
                    _pranchasPage = new Artemis.FrontEnd.CriarVistas.Pranchas.PranchasPage(_doc, _uidoc);
                }

                var conteudo = _pranchasPage.GetContent();
                // A WPF element can have only one logical parent, so the reused content is
                // detached from any previous panel before it is added here.
                if (conteudo is FrameworkElement fe && fe.Parent is Panel parentPanel)
                {
                    parentPanel.Children.Remove(fe);
                }
                _conteudoPrincipal.Children.Add(conteudo);
                _AtualizarVisualSidebar("Pranchas");
            }
            catch (Exception ex)
            {
                // Drops the failed page so the next visit builds a fresh one.
                _pranchasPage = null;

                StackPanel errPanel = new StackPanel();
                errPanel.Margin = new Thickness(20);
                errPanel.VerticalAlignment = VerticalAlignment.Center;

                errPanel.Children.Add(new TextBlock
                {
                    Text = "Erro ao carregar pagina de Pranchas:",
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.Red,
                    Margin = new Thickness(0, 0, 0, 10),
                    TextWrapping = TextWrapping.Wrap
                });
                errPanel.Children.Add(new TextBlock
                {
                    Text = ex.ToString(),
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(102, 0, 0)),
                    TextWrapping = TextWrapping.Wrap
                });

                _conteudoPrincipal.Children.Add(errPanel);
            }
        }

        /// <summary>
        /// Footer visibility depends only on the section name. Every section except Pranchas keeps
        /// the Detalhar footer.
        /// </summary>
        private void _AtualizarRodape(string secao)
        {
            Border footerBar = _window.FindName("footerBar") as Border;
            if (footerBar == null) return;
            footerBar.Visibility = (secao == "Pranchas")
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        private void _MostrarSplashExpandido()
        {
            if (_conteudoPrincipal == null) return;
            if (_secaoAtual == "Splash") return;
            _conteudoPrincipal.Children.Clear();
            _secaoAtual = "Splash";
            _AtualizarRodape("Splash");

            // A new splash instance is built on each visit. Its callback returns to the config
            // page, which is reused with its state kept.
            _splashPageDV = new Artemis.FrontEnd.DetalharVistasFE.Splash.SplashPageDV(
                () => _CarregarConfig(),
                false);
            _conteudoPrincipal.Children.Add(_splashPageDV.GetContent());
            _AtualizarHighlightSidebar(ativoConfig: false);
        }

        /// <summary>
        /// Maps the flag to a section name. Passing false selects Splash, which leaves every
        /// sidebar item unhighlighted.
        /// </summary>
        private void _AtualizarHighlightSidebar(bool ativoConfig)
        {
            _AtualizarVisualSidebar(ativoConfig ? "Config" : "Splash");
        }

        /// <summary>
        /// Resets every listed sidebar item to the inactive look and then paints the active one.
        /// Only Config maps to an item, so Splash or Pranchas end with nothing highlighted. Each
        /// item is expected to contain a StackPanel with the icon TextBlock first and the label
        /// second, as navConfig does in the XAML.
        /// </summary>
        private void _AtualizarVisualSidebar(string secao)
        {
            bool escuro = ArtemisTheme.IsEscuro;

            var inativo = new SolidColorBrush(Color.FromRgb(200, 186, 220));
            var ativo = ArtemisTheme.AccentBrush;

            // The active color is RGB 20,100,190 in the dark theme and 30,80,160 in the light
            // theme.
            byte rAtv = escuro ? (byte)20 : (byte)30;
            byte gAtv = escuro ? (byte)100 : (byte)80;
            byte bAtv = escuro ? (byte)190 : (byte)160;

            // Horizontal fade of the active color, opaque at the left edge, alpha 128 at 60
            // percent and fully transparent at the right.
            var fundoAtivo = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0.5),
                EndPoint = new Point(1, 0.5)
            };
            fundoAtivo.GradientStops.Add(new GradientStop(Color.FromArgb(255, rAtv, gAtv, bAtv), 0));
            fundoAtivo.GradientStops.Add(new GradientStop(Color.FromArgb(128, rAtv, gAtv, bAtv), 0.6));
            fundoAtivo.GradientStops.Add(new GradientStop(Color.FromArgb(0, rAtv, gAtv, bAtv), 1));
            // Freezing makes the brush read-only, which WPF allows to be shared and rendered
            // without change tracking.
            fundoAtivo.Freeze();

            var bordaAtiva = new SolidColorBrush(Color.FromRgb(111, 179, 255));

            string[] itemsParaLimpar = { "navConfig" };

            foreach (var itemName in itemsParaLimpar)
            {
                Border item = _window.FindName(itemName) as Border;
                if (item != null)
                {
                    item.Background = Brushes.Transparent;
                    item.BorderBrush = Brushes.Transparent;
                    // Inactive items keep the 4-pixel left border with a transparent brush, so
                    // switching the highlight does not shift the content sideways.
                    item.BorderThickness = new Thickness(4, 0, 0, 0);

                    StackPanel stack = item.Child as StackPanel;
                    if (stack != null && stack.Children.Count > 1)
                    {
                        TextBlock icon = stack.Children[0] as TextBlock;
                        TextBlock label = stack.Children[1] as TextBlock;
                        // Inactive icons keep the accent color and labels turn a muted lavender.
                        // Only the active item gets white for both.
                        if (icon != null) icon.Foreground = ativo;
                        if (label != null) label.Foreground = inativo;
                    }
                }
            }

            string ativoName = null;
            if (secao == "Config") ativoName = "navConfig";
            // No active item for this section, so the reset above is the final state.
            if (ativoName == null) return;

            Border ativoItem = _window.FindName(ativoName) as Border;
            if (ativoItem != null)
            {
                ativoItem.Background = fundoAtivo;
                ativoItem.BorderBrush = bordaAtiva;
                ativoItem.BorderThickness = new Thickness(4, 0, 0, 0);

                StackPanel stack = ativoItem.Child as StackPanel;
                if (stack != null && stack.Children.Count > 1)
                {
                    TextBlock icon = stack.Children[0] as TextBlock;
                    TextBlock label = stack.Children[1] as TextBlock;
                    if (icon != null) icon.Foreground = Brushes.White;
                    if (label != null) label.Foreground = Brushes.White;
                }
            }
        }

        /// <summary>
        /// Uma copia de grupo com pecas de tubulacao e a sua caixa no modelo,
        /// usada so para cruzar com os limites das vistas do lote.
        /// </summary>
        private sealed class CaixaGrupo
        {
            /// <summary>
            /// One group instance with its model-space bounding box. Min and Max stay null when the
            /// box cannot be read, and such a copy then counts as intersecting every bounded view.
            /// </summary>
            public Group G;
            public long Id;
            public XYZ Min, Max;
        }

        /// <summary>
        /// Tipos de grupo com pecas de tubulacao que aparecem nas vistas do lote.
        ///
        /// Cruza a caixa de cada copia com os limites 3D de cada vista (espaco do
        /// modelo); vistas com grupos de modelo ocultos ficam de fora. <paramref name="diag"/>
        /// resume as contagens e o tempo gasto.
        /// </summary>
        private static List<EscolhasDoLote.ItemGrupo> _GruposNasVistasSemRedesenhar(
            Document doc, List<View> vistas, out string diag)
        {
            // Finds group types that have members in the listed categories and appear in at least
            // one view. It keeps the instances whose type has such members, stores their boxes,
            // tests them against each view's box while skipping hidden ones, and stops scanning
            // views once every instance has been seen. It then builds one item per type and counts
            // that type's copies across the whole project. The result is sorted by name. On an
            // exception it returns the items gathered so far, with the error in diag.
            Stopwatch cronO = Stopwatch.StartNew();
            diag = "";

            // uma entrada por TIPO de grupo que aparece nas vistas do lote
            var porTipo = new Dictionary<long, EscolhasDoLote.ItemGrupo>();
            try
            {
                List<Group> grupos = new FilteredElementCollector(doc)
                    .OfClass(typeof(Group)).Cast<Group>().ToList();

                // Category id values matched against each member's category. A member counts when
                // its category id is one of these four.
                var categoriasBlocoTubulacao = new HashSet<long> {
                    -2008044L, -2008049L, -2008055L, -2001160L
                };
                var pecasPorTipo = new Dictionary<long, int>();
                var caixas = new List<CaixaGrupo>();
                foreach (Group grp in grupos)
                {
                    long idtG;
                    try { idtG = ElementIdCompat.ValorId(grp.GroupType.Id); } catch { continue; }
                    int visto, qtd;
                    // Only a positive count is reused for later copies of the same type. A type
                    // with no matching members is counted again at each of its copies.
                    if (pecasPorTipo.TryGetValue(idtG, out visto) && visto > 0)
                    {
                        qtd = visto;   // o tipo ja foi contado: as pecas valem para todas as copias
                    }
                    else
                    {
                        qtd = 0;
                        try
                        {
                            foreach (ElementId idPeca in grp.GetMemberIds())
                            {
                                Element peca = doc.GetElement(idPeca);
                                if (peca != null && peca.Category != null
                                    && categoriasBlocoTubulacao.Contains(ElementIdCompat.ValorId(peca.Category.Id))) qtd++;
                            }
                        }
                        catch { }
                        pecasPorTipo[idtG] = Math.Max(visto, qtd);
                    }
                    // Instances whose type has no matching members get no box and never reach the
                    // view tests.
                    if (qtd == 0) continue;

                    // caixa do grupo uma vez so, para cruzar com os limites das vistas
                    var cx = new CaixaGrupo { G = grp, Id = ElementIdCompat.ValorId(grp.Id) };
                    try
                    {
                        // With a null view, get_BoundingBox returns the element's box in model
                        // coordinates, which is the space the view boxes use.
                        BoundingBoxXYZ bbG = grp.get_BoundingBox(null);
                        if (bbG != null) { cx.Min = bbG.Min; cx.Max = bbG.Max; }
                    }
                    catch { }
                    caixas.Add(cx);
                }

                // Number of group types with at least one matching member, reported in the
                // diagnostic line.
                int tiposGrupo = pecasPorTipo.Count(kv => kv.Value > 0);
                // With no candidate instances, the views are not examined at all, and the
                // diagnostic says so along with the project's group total.
                if (caixas.Count == 0)
                {
                    diag = "grupos: nenhum com peca de tubulacao no projeto ("
                        + grupos.Count + " grupo(s)), sem olhar vista, em "
                        + cronO.ElapsedMilliseconds + " ms";
                    return new List<EscolhasDoLote.ItemGrupo>();
                }

                // vistas do projeto que tem regiao de planta
                var comRegiao = new HashSet<long>();
                int regioes = 0;
                try
                {
                    foreach (Element reg in new FilteredElementCollector(doc)
                                 .OfCategory(BuiltInCategory.OST_PlanRegion).WhereElementIsNotElementType())
                    {
                        regioes++;
                        try
                        {
                            ElementId oV = reg.OwnerViewId;
                            if (oV != null && oV != ElementId.InvalidElementId)
                                comRegiao.Add(ElementIdCompat.ValorId(oV));
                        }
                        catch { }
                    }
                }
                catch { }

                // Niveis ordenados pela cota, para resolver os planos relativos do ViewRange.
                var niveis = new List<Level>();
                // Levels sorted by elevation so _CotaDoPlano can find the nearest level above or
                // below the view's own level.
                try
                {
                    niveis = new FilteredElementCollector(doc).OfClass(typeof(Level))
                        .Cast<Level>().OrderBy(l => l.ProjectElevation).ToList();
                }
                catch { }

                int planSemLimite = 0;                  // plantas sem limite em Z
                var vistosNoLote = new HashSet<long>(); // copias desenhadas em alguma vista do lote
                int comCaixa = 0, semLimite = 0, semModelo = 0, comGruposDesligados = 0;

                // The model group category, used to skip views where the whole category is hidden.
                ElementId catGruposModelo = null;
                try { catGruposModelo = new ElementId(BuiltInCategory.OST_IOSModelGroups); } catch { }

                foreach (View vL in vistas)
                {
                    if (vL == null) continue;
                    XYZ cMin, cMax;
                    bool planoAberto;
                    // The return code decides what follows: 0 means the view shows no model and is
                    // skipped, 1 means cMin and cMax hold a box to intersect, and 2 means the view
                    // is unbounded, so every copy not hidden in it counts.
                    int caixa = _CaixaDaVista(doc, vL, comRegiao, niveis, out cMin, out cMax, out planoAberto);
                    // Counts plan views that did get a box but with Z opened by plan regions,
                    // unlimited planes or missing levels.
                    if (caixa == 1 && planoAberto) planSemLimite++;
                    if (caixa == 0) { semModelo++; continue; }

                    bool desligados = false;
                    try { desligados = catGruposModelo != null && vL.GetCategoryHidden(catGruposModelo); }
                    catch { }
                    // If all model groups are hidden in this view, no copy can appear in it.
                    if (desligados) { comGruposDesligados++; continue; }

                    if (caixa == 1) comCaixa++; else semLimite++;
                    foreach (CaixaGrupo cx in caixas)
                    {
                        // A copy already found in an earlier view is not tested again. For a
                        // bounded view, a copy whose box misses the view box is skipped, while a
                        // copy without a box passes the test.
                        if (vistosNoLote.Contains(cx.Id)) continue;
                        if (caixa == 1 && cx.Min != null && cx.Max != null &&
                            !_Cruzam(cx.Min, cx.Max, cMin, cMax)) continue;
                        bool escondido = false;
                        // A copy hidden in this view is not recorded. It can still be found
                        // through another view of the batch.
                        try { escondido = cx.G.IsHidden(vL); } catch { }   // grupo oculto nesta vista
                        if (!escondido) vistosNoLote.Add(cx.Id);
                    }
                    // Once every candidate copy has been found, the remaining views cannot add
                    // anything.
                    if (vistosNoLote.Count == caixas.Count) break;   // ja sabemos de todos
                }

                // Builds one item per type from the first copy found. The part count comes from
                // the per-type tally taken earlier.
                foreach (CaixaGrupo cx in caixas)
                {
                    if (!vistosNoLote.Contains(cx.Id)) continue;
                    long idtG;
                    try { idtG = ElementIdCompat.ValorId(cx.G.GroupType.Id); } catch { continue; }
                    if (porTipo.ContainsKey(idtG)) continue;
                    string nome = "";
                    try { nome = cx.G.GroupType.Name ?? ""; } catch { }
                    int pecas;
                    pecasPorTipo.TryGetValue(idtG, out pecas);
                    porTipo[idtG] = new EscolhasDoLote.ItemGrupo { Id = idtG, Nome = nome, Pecas = pecas };
                }
                // Copies counts every instance of the type in the project, not only those found in
                // the batch views.
                foreach (Group g in grupos)
                {
                    try
                    {
                        EscolhasDoLote.ItemGrupo item;
                        if (porTipo.TryGetValue(ElementIdCompat.ValorId(g.GroupType.Id), out item))
                            item.Copias++;
                    }
                    catch { }
                }

                // One-line summary of counts and elapsed time, kept in DiagGrupos for diagnostics.
                diag = "grupos: " + porTipo.Count + " tipo(s) nas vistas do lote (de " + tiposGrupo
                    + " tipo(s) com peca, " + caixas.Count + " copia(s) no projeto) | vistas: "
                    + comCaixa + " pela caixa, "
                    + semLimite + " sem limite, "
                    + semModelo + " sem modelo, "
                    + comGruposDesligados + " com grupos desligados, "
                    + planSemLimite + " planta(s) sem limite em Z (regiao de planta/ilimitado/sem nivel) | "
                    + regioes + " regiao(oes) de planta em " + comRegiao.Count + " vista(s) do projeto | sem redesenhar, em "
                    + cronO.ElapsedMilliseconds + " ms";
            }
            catch (Exception ex)
            {
                diag = "grupos: erro (" + ex.Message + ") em " + cronO.ElapsedMilliseconds + " ms";
            }
            // Sorted by group type name. An empty name from a failed read sorts first.
            return porTipo.Values.OrderBy(g => g.Nome).ToList();
        }

        /// <summary>
        /// Closed-interval overlap on all three axes, so boxes that only touch still count. With a
        /// X range of 0 to 10 and b X range of 10 to 20, 0 &lt;= 20 and 10 &gt;= 10 both hold.
        /// </summary>
        private static bool _Cruzam(XYZ aMin, XYZ aMax, XYZ bMin, XYZ bMax)
        {
            return aMin.X <= bMax.X && aMax.X >= bMin.X
                && aMin.Y <= bMax.Y && aMax.Y >= bMin.Y
                && aMin.Z <= bMax.Z && aMax.Z >= bMin.Z;
        }

        /// <summary>
        /// Caixa (limites 3D, em pes, no ESPACO DO MODELO) do que a vista mostra.
        /// Retorna 0 quando a vista nao mostra modelo (template ou tipo nao tratado),
        /// 1 quando ha caixa e 2 quando a vista nao tem limite (vale a vista inteira).
        /// Planta: Z vem do View Range, XY do crop; com regiao de planta, plano sem nivel
        /// ou ilimitado, Z fica aberto e <paramref name="zAberto"/> sai true.
        /// Corte/elevacao: o CropBox transformado para o modelo.
        /// </summary>
        private static int _CaixaDaVista(Document doc, View v, HashSet<long> comRegiao,
            List<Level> niveis, out XYZ min, out XYZ max, out bool zAberto)
        {
            // Outputs are set first so every return path, including the early ones, leaves them
            // defined.
            min = null; max = null;
            zAberto = false;
            try
            {
                // A view template shows no model of its own.
                if (v.IsTemplate) return 0;

                View3D v3 = v as View3D;
                if (v3 != null)
                {
                    // A 3D view without an active section box shows the whole model, so it reports
                    // 2 and no box.
                    if (!v3.IsSectionBoxActive) return 2;   // 3D sem caixa de corte = vista inteira
                    BoundingBoxXYZ sb = v3.GetSectionBox();
                    if (sb == null) return 2;
                    // The section box is taken into model space with no Z extension and no
                    // padding.
                    _CaixaNoModelo(sb, 0, out min, out max);
                    return 1;
                }

                ViewPlan vp = v as ViewPlan;
                if (vp != null)
                {
                    // The Z bounds start inverted, low at 1e7 and high at -1e7, so the first
                    // resolved plane sets both. If no plane resolves they stay inverted, and the
                    // check further down opens Z completely.
                    double baixoPe = SEM_FIM, cimaPe = -SEM_FIM;
                    bool pAberto = false, cimaAberto = false, baixoAberto = false;
                    // For a ceiling plan, any plane that cannot be resolved opens Z entirely.
                    bool forro = vp.ViewType == ViewType.CeilingPlan;
                    try
                    {
                        PlanViewRange faixa = vp.GetViewRange();
                        // All four planes of the view range feed one overall low and high. The box
                        // spans from the lowest to the highest resolved elevation, whichever plane
                        // each came from.
                        foreach (PlanViewPlane pln in new[] {
                            PlanViewPlane.CutPlane, PlanViewPlane.TopClipPlane,
                            PlanViewPlane.BottomClipPlane, PlanViewPlane.ViewDepthPlane })
                        {
                            double z;
                            if (!_CotaDoPlano(doc, vp, faixa, pln, niveis, out z))
                            {
                                // An unresolved top clip plane, or any unresolved plane on a
                                // ceiling plan, opens Z entirely and stops the loop.
                                if (forro || pln == PlanViewPlane.TopClipPlane)
                                { pAberto = true; break; }
                                // An unresolved cut plane opens the top of the range, and an
                                // unresolved bottom or depth plane opens the bottom.
                                if (pln == PlanViewPlane.CutPlane) cimaAberto = true;
                                else baixoAberto = true;
                                continue;
                            }
                            baixoPe = Math.Min(baixoPe, z); cimaPe = Math.Max(cimaPe, z);
                        }
                    }
                    catch { pAberto = true; }
                    // Only one side is opened, and only when at least one plane resolved. With
                    // bottom at 0, depth at -1 and top clip at 10 resolved and the cut unresolved,
                    // Z becomes -1 to 1e7.
                    if (!pAberto && baixoPe <= cimaPe)
                    {
                        if (cimaAberto) cimaPe = SEM_FIM;
                        if (baixoAberto) baixoPe = -SEM_FIM;
                    }
                    if (cimaAberto || baixoAberto) zAberto = true;

                    // Planta com regiao de planta (propria ou da vista primaria): Z aberto.
                    try
                    {
                        // A plan region in this view, or in its primary view when this one is a
                        // dependent, opens Z completely, since the region can show a different
                        // range.
                        if (!pAberto && comRegiao != null && comRegiao.Count > 0)
                        {
                            if (comRegiao.Contains(ElementIdCompat.ValorId(vp.Id)))
                            {
                                pAberto = true;
                            }
                            else
                            {
                                ElementId primaria = vp.GetPrimaryViewId();
                                if (primaria != null && primaria != ElementId.InvalidElementId
                                    && comRegiao.Contains(ElementIdCompat.ValorId(primaria)))
                                    pAberto = true;
                            }
                        }
                    }
                    catch { pAberto = true; }

                    // Falls back to the full Z range when Z was opened or no plane resolved, and
                    // marks Z as open.
                    if (pAberto || baixoPe > cimaPe) { baixoPe = -SEM_FIM; cimaPe = SEM_FIM; zAberto = true; }

                    // XY defaults to effectively unbounded. An active crop box replaces it with
                    // the crop transformed into model space, and a failure there keeps the
                    // unbounded XY.
                    double xMin = -SEM_FIM, yMin = -SEM_FIM, xMax = SEM_FIM, yMax = SEM_FIM;
                    if (vp.CropBoxActive)
                    {
                        try
                        {
                            XYZ cMin, cMax;
                            _CaixaNoModelo(vp.CropBox, 0, out cMin, out cMax);
                            xMin = cMin.X; yMin = cMin.Y;
                            xMax = cMax.X; yMax = cMax.Y;
                        }
                        catch { }
                    }
                    // One foot of padding on every face. A crop from 0 to 50 in X with Z from 0 to
                    // 10 becomes -1 to 51 and -1 to 11.
                    min = new XYZ(xMin - FOLGA_CAIXA, yMin - FOLGA_CAIXA, baixoPe - FOLGA_CAIXA);
                    max = new XYZ(xMax + FOLGA_CAIXA, yMax + FOLGA_CAIXA, cimaPe + FOLGA_CAIXA);
                    return 1;
                }
                ViewSection vs = v as ViewSection;
                if (vs != null)
                {
                    // A section or elevation without an active crop covers the whole view, so it
                    // reports 2.
                    if (!vs.CropBoxActive) return 2;
                    BoundingBoxXYZ cb = vs.CropBox;
                    if (cb == null) return 2;
                    bool shAberto = false;
                    try
                    {
                        var pF = vs.get_Parameter(BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING);
                        // A far clipping value of 0 is treated as no far clip. The crop is then
                        // stretched by 1e7 along its own Z before it is transformed into the
                        // model.
                        shAberto = pF != null && pF.AsInteger() == 0;   // sem recorte distante
                    }
                    catch { }
                    _CaixaNoModelo(cb, shAberto ? SEM_FIM : 0, out min, out max);
                    min = new XYZ(min.X - FOLGA_CAIXA, min.Y - FOLGA_CAIXA, min.Z - FOLGA_CAIXA);
                    max = new XYZ(max.X + FOLGA_CAIXA, max.Y + FOLGA_CAIXA, max.Z + FOLGA_CAIXA); return 1;
                }
                // Any other view type reports 0, no model. An exception anywhere above reports 2
                // instead, so that view is treated as unbounded.
                return 0;
            }
            catch { min = null; max = null; return 2; }
        }

        /// <summary>Cota absoluta do PlanViewPlane (relativo ao Level da vista + offset do plano).</summary>
        private static bool _CotaDoPlano(Document doc, ViewPlan vp, PlanViewRange faixa, PlanViewPlane plano, List<Level> niveis, out double z)
        {
            // Resolves one view range plane to an absolute elevation, the base level's elevation
            // plus the plane's offset. It returns false for an unlimited plane, an invalid id or a
            // base level that cannot be found.
            z = 0;
            ElementId lev = faixa.GetLevelId(plano);
            if (lev == null || lev == ElementId.InvalidElementId || lev == PlanViewRange.Unlimited) return false;
            Level baseL = null;
            Level pai = vp.GenLevel;
            // Current means the view's own level. LevelAbove and LevelBelow pick the nearest level
            // strictly above or below it, with a 1e-6 foot tolerance. With levels at 0, 10 and 20,
            // a view on 10 and LevelAbove with offset -1 gives 20 - 1 = 19.
            if (lev == PlanViewRange.Current) baseL = pai;                    // plano respeita o proprio nivel da vista
            else if (lev == PlanViewRange.LevelAbove || lev == PlanViewRange.LevelBelow)   // relativo: acha o vizinho pela altura
            {
                if (pai == null || niveis == null) return false;
                double e0 = pai.ProjectElevation;
                baseL = lev == PlanViewRange.LevelAbove
                    ? niveis.Where(l => l.ProjectElevation > e0 + 1e-6).OrderBy(l => l.ProjectElevation).FirstOrDefault()
                    : niveis.Where(l => l.ProjectElevation < e0 - 1e-6).OrderByDescending(l => l.ProjectElevation).FirstOrDefault();
            }
            else baseL = doc.GetElement(lev) as Level;                        // level fixo
            // Covers a view with no level, or no level above the top one or below the bottom one.
            // The caller then treats that plane as open.
            if (baseL == null) return false;
            z = baseL.ProjectElevation + faixa.GetOffset(plano);
            return true;
        }

        /// <summary>HWND da tela de carregamento, lida por reflection.</summary>
        private static IntPtr _HwndDaTela(object tela)
        {
            // Reads a private IntPtr field by reflection. A missing field, a different type or any
            // exception yields zero, and callers skip the EnableWindow calls when the handle is
            // zero.
            if (tela == null) return IntPtr.Zero;
            try
            {
                var fh = tela.GetType().GetField("_hwndJanela",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (fh != null && fh.FieldType == typeof(IntPtr))
                    return (IntPtr)fh.GetValue(tela);
            }
            catch { }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Mostra o aviso de pendencia na propria tela de carregamento, se ela suportar.
        /// </summary>
        static bool _MostrarPendenciaNaTela(object tela, string texto)
        {
            // Calls MostrarPendencia(string, Action) by reflection when the loading screen has it.
            // The action lets the screen bring the warning window back to the front. It returns
            // true only if the call went through, and the caller uses that to decide whether to
            // disable the screen instead.
            if (tela == null) return false;
            try
            {
                var m = tela.GetType().GetMethod("MostrarPendencia",
                    new[] { typeof(string), typeof(Action) });
                if (m == null) return false;
                m.Invoke(tela, new object[] {
                    texto, (Action)AntesDeDetalharWindow.TrazerAbertaParaFrente });
                return true;
            }
            catch { return false; }
        }

        /// <summary>Esvazia o aviso de pendencia da tela de carregamento, na saida do aviso.</summary>
        static void _LimparPendenciaNaTela(object tela)
        {
            // Clears the warning shown on the loading screen. It does nothing when the screen
            // lacks a parameterless LimparPendencia or the call fails.
            if (tela == null) return;
            try
            {
                var m = tela.GetType().GetMethod("LimparPendencia",
                    Type.EmptyTypes);
                if (m != null) m.Invoke(tela, null);
            }
            catch { }
        }

        /// <summary>
        /// Chooses the warning text from the two counts. The last text is used when only groups are
        /// present, and also when both counts are zero, though the caller only asks when at least
        /// one is positive.
        /// </summary>
        internal static string _TextoDaPendencia(int vinculos, int grupos)
        {
            if (vinculos > 0 && grupos > 0) return "Pendência identificada: as vistas têm vínculos e grupos";
            if (vinculos > 0) return "Pendência identificada: as vistas têm vínculos com tubulação";
            return "Pendência identificada: as vistas têm grupos";
        }

        /// <summary>
        /// BoundingBoxXYZ em espaco de MODELO, com a extensao extraZ em Z para baixo e
        /// para cima. Os 8 cantos da caixa sao transformados; Transform.Identity quando
        /// a caixa nao tem transformacao.
        /// </summary>
        private static void _CaixaNoModelo(BoundingBoxXYZ b, double extraZ, out XYZ min, out XYZ max)
        {
            // A box without a transform is treated as already in model space. The Z extension is
            // applied in the box's local Z, before the transform, so for a section it stretches
            // along the view direction.
            Transform tr = b.Transform ?? Transform.Identity;
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            // Transforms all eight corners and keeps the extremes, which gives the axis-aligned
            // model box around a rotated box. A 10 by 10 square rotated 45 degrees gives about
            // 14.14 of width on each axis.
            foreach (double x in new[] { b.Min.X, b.Max.X })
            foreach (double y in new[] { b.Min.Y, b.Max.Y })
            foreach (double z in new[] { b.Min.Z - extraZ, b.Max.Z + extraZ })
            {
                XYZ p = tr.OfPoint(new XYZ(x, y, z));
                minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); minZ = Math.Min(minZ, p.Z);
                maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); maxZ = Math.Max(maxZ, p.Z);
            }
            min = new XYZ(minX, minY, minZ);
            max = new XYZ(maxX, maxY, maxZ);
        }

        /// <summary>
        /// Wires the expanded header and footer buttons and the two footer checkboxes. The Detalhar
        /// handler is the only path that sets ExecutarDetalhamento.
        /// </summary>
        private void _ConectarBotoesJanela()
        {
            Button btnMinimizar = _window.FindName("btnMinimizar") as Button;
            Button btnFechar = _window.FindName("btnFecharJanela") as Button;
            Button btnDetalhar = _window.FindName("btnDetalhar") as Button;
            Button btnCancelar = _window.FindName("btnCancelar") as Button;

            CheckBox chkApg = _window.FindName("chkApagarDetalhes") as CheckBox;
            CheckBox chkSub = _window.FindName("chkSubstituirDetalhes") as CheckBox;

            if (btnMinimizar != null) btnMinimizar.Click += (s, e) => _window.WindowState = WindowState.Minimized;

            // Adds the help button just before the minimize button with the help key dv. The
            // compact buttons get the same call.
            Artemis.FrontEnd.Ajuda.BotaoAjudaJanela.InserirAntes(btnMinimizar, () => _window, () => "dv");

            // Checking either box unchecks the other. Unchecking one leaves the other as it is, so
            // both can be off.
            if (chkApg != null && chkSub != null)
            {
                chkApg.Checked += (s, e) => chkSub.IsChecked = false;
                chkSub.Checked += (s, e) => chkApg.IsChecked = false;
            }

            // The X and Cancelar close without setting ExecutarDetalhamento, so no detailing
            // follows.
            if (btnFechar != null) btnFechar.Click += (s, e) => _window.Close();
            if (btnCancelar != null) btnCancelar.Click += (s, e) => _window.Close();

            if (btnDetalhar != null)
            {
                // Each gate that fails returns and leaves the window open, with the loading screen
                // closed when it had been opened. Only the full sequence sets the results and
                // closes the window.
                btnDetalhar.Click += (s, e) =>
                {
                    // Before the window has expanded there is no config page, and the click does
                    // nothing.
                    if (_configPage == null) return;
                    var cronB = Stopwatch.StartNew();
                    // Resets the per-click timings, because an earlier attempt may have been
                    // cancelled after they were filled.
                    MsVinculosEGrupos = 0; MsNoAviso = 0; DiagGrupos = null;
                    IntPtr hwndRevit = IntPtr.Zero;
                    // Holds this window's own handle and is used below as the reference window for
                    // the next loading screen.
                    try { hwndRevit = new WindowInteropHelper(_window).Handle; } catch { }

                    var vistasIds = _configPage.ObterVistasSelecionadas();

                    // With nothing selected, shows an alert and keeps the window open.
                    if (vistasIds == null || vistasIds.Count == 0)
                    {
                        Artemis.FrontEnd.Shared.DialogoAviso.Alerta(_window,
                            "Marque na lista pelo menos uma vista para detalhar.",
                            "Nenhuma vista selecionada");
                        return;
                    }

                    // The config page's cap check can stop the click here before anything is
                    // opened.
                    if (!_configPage.ConfirmarTetoBeta(vistasIds.Count)) return;

                    // As pranchas escolhidas e o plano de cada vista, ANTES da tela: uma vista
                    // cujo arquivo de layout nao existe mais para o clique aqui mesmo.
                    PlanoPorVista plano = null;
                    // A failure while building the plan leaves it null. The layout file check is
                    // then skipped, and PlanoPorVista ends up null.
                    try { plano = _configPage.PlanoParaOLote(vistasIds); }
                    catch { plano = null; }

                    if (plano != null)
                    {
                        // File.Exists is passed as the test for each view's layout file. The check
                        // runs before the loading screen so the user can fix the layouts in this
                        // window.
                        var ausentes = plano.VistasComArquivoAusente(File.Exists);
                        if (ausentes.Count > 0)
                        {
                            var linhasBalao = new List<string>();
                            foreach (long idVistaAus in ausentes)
                            {
                                string nV = null;
                                try { nV = _configPage._NomeDaVista(idVistaAus); } catch { }
                                // Shows a question mark when the view's plan has no layout. The
                                // view name falls back to its id when the name lookup fails.
                                string lay = plano.De(idVistaAus).Layout != null ? plano.De(idVistaAus).Layout.Nome : "?";
                                linhasBalao.Add("  - " + (nV ?? ("id " + idVistaAus)) + "  (layout: " + lay + ")");
                            }
                            // The title and first line switch between singular and plural on the
                            // number of views listed.
                            Artemis.FrontEnd.Shared.DialogoAviso.Alerta(_window,
                                "Escolha outro layout para " + (ausentes.Count == 1 ? "esta vista" : "estas vistas")
                                + " (ou volte ao padrão) e clique em Detalhar de novo:\n\n"
                                + string.Join("\n", linhasBalao),
                                "O arquivo do layout de " + (ausentes.Count == 1
                                    ? "1 vista não existe mais"
                                    : ausentes.Count + " vistas não existe mais"));
                            return;   // volta a janela: nada foi iniciado
                        }
                    }

                    // Informa a janela de referencia para a proxima tela de carregamento.
                    try
                    {
                        // Sets a public static field by reflection so the next loading screen can
                        // position itself against this window. If the field is missing, nothing
                        // happens.
                        Type tP = typeof(Artemis.FrontEnd.TelaCarregamento.TelaCarregamentoPage);
                        var fj = tP.GetField("JanelaDeReferenciaDaProximaTela");
                        if (fj != null) fj.SetValue(null, hwndRevit);
                    }
                    catch { }
                    // The loading screen opens here, before the slower checks, and
                    // MsDoCliqueAteATela records how long that took.
                    TelaPreAberta = DetalharVistas.Detalhamento.PreAbrirTela(vistasIds.Count);   // feedback ja' ao clicar
                    MsDoCliqueAteATela = cronB.ElapsedMilliseconds;

                    var cronO = Stopwatch.StartNew();
                    try
                    {
                        // Clears the batch choices before the check so leftovers from an earlier
                        // click cannot carry over.
                        EscolhasDoLote.Limpar();

                        DiagAviso = null;
                        try { TelaPreAberta?.AtualizarEtapaAtual("Conferindo vínculos e grupos das vistas"); } catch { }
                        // Ids that do not resolve to a View are dropped before the group scan.
                        List<View> vistasLote = vistasIds.Select(i => _doc.GetElement(i) as View)
                            .Where(vw => vw != null).ToList();
                        List<EscolhasDoLote.ItemVinculo> vincs = EscolhasDoLote.ListarVinculos(_doc);
                        string dGrupos;
                        List<EscolhasDoLote.ItemGrupo> grps = MainWindowDV._GruposNasVistasSemRedesenhar(_doc, vistasLote, out dGrupos);
                        DiagGrupos = dGrupos;
                        MsVinculosEGrupos = cronO.ElapsedMilliseconds;
                        // Links or groups found in the batch lead to a question. With neither, the
                        // batch choices are simply enabled.
                        if (vincs.Count > 0 || grps.Count > 0)
                        {
                            IntPtr hwndTelaAviso = _HwndDaTela(TelaPreAberta);
                            // A pendencia aparece na propria tela de carregamento quando ela suporta;
                            // senao a tela fica desabilitada durante a pergunta.
                            bool viaTela = _MostrarPendenciaNaTela(TelaPreAberta,
                                _TextoDaPendencia(vincs.Count, grps.Count));
                            bool confirmado;
                            try
                            {
                                // When the warning is not shown on the loading screen, that screen
                                // is disabled natively so it cannot be used while the question is
                                // open.
                                if (hwndTelaAviso != IntPtr.Zero && !viaTela) EnableWindow(hwndTelaAviso, false);
                            }
                            catch { }
                            try
                            {
                                // The finally block clears the warning and enables the screen
                                // again even if the question throws. Such an exception then
                                // reaches the outer catch, which enables the choices and lets
                                // detailing continue.
                                confirmado = AntesDeDetalharWindow.Perguntar(_window, vincs, grps, hwndTelaAviso);
                            }
                            finally
                            {
                                if (viaTela) _LimparPendenciaNaTela(TelaPreAberta);
                                try
                                {
                                    if (hwndTelaAviso != IntPtr.Zero && !viaTela) EnableWindow(hwndTelaAviso, true);
                                }
                                catch { }
                                try { DiagAviso = AntesDeDetalharWindow.UltimaTelemetria; } catch { }
                            }
                            // Time spent in the question alone, excluding the check that came
                            // before it, and never negative.
                            MsNoAviso = Math.Max(0, cronO.ElapsedMilliseconds - MsVinculosEGrupos);
                            // A declined question closes the loading screen and returns to this
                            // window with nothing started.
                            if (!confirmado)
                            {
                                try { if (TelaPreAberta != null) TelaPreAberta.Encerrar(); } catch { }
                                TelaPreAberta = null;
                                return;
                            }
                        }
                        else
                        {
                            EscolhasDoLote.Ativas = true;
                        }
                    }
                    catch (Exception) { try { EscolhasDoLote.Limpar(); EscolhasDoLote.Ativas = true; } catch { } }   // a conferencia so' avisa, nunca para o detalhar
                    // Covers an exception thrown before the check time was recorded, so the
                    // diagnostic still gets a figure.
                    if (MsVinculosEGrupos == 0) MsVinculosEGrupos = cronO.ElapsedMilliseconds;

                    // If the user cancelled on the loading screen while the checks ran, the screen
                    // is closed and the window stays open.
                    if (TelaPreAberta != null && TelaPreAberta.Cancelado) { try { TelaPreAberta.Encerrar(); } catch { } TelaPreAberta = null; return; }   // cancelou na espera

                    // Cota do dia: sem autorizacao nada e' lancado. A tela de carregamento
                    // fica desabilitada durante a pergunta e volta na saida.
                    {
                        // Same disable and enable pattern as for the warning, so the loading
                        // screen cannot be clicked during the quota question.
                        IntPtr hwndTelaCota = _HwndDaTela(TelaPreAberta);
                        try { if (hwndTelaCota != IntPtr.Zero) EnableWindow(hwndTelaCota, false); }
                        catch { }
                        bool autorizado;
                        try
                        {
                            // An exception from the quota check counts as not authorized and is
                            // logged, so a failed check does not start the batch.
                            autorizado = Artemis.FrontEnd.Cotas.CotaVistas.AutorizarDetalhar(vistasIds.Count, _window);
                        }
                        catch (Exception ex)
                        {
                            autorizado = false;
                            try { Artemis.BackEnd.Detalhamento.BatchLog.Log("  [DV] cota do dia: excecao - " + ex.Message); } catch { }
                        }
                        finally
                        {
                            try { if (hwndTelaCota != IntPtr.Zero) EnableWindow(hwndTelaCota, true); }
                            catch { }
                        }
                        if (!autorizado)
                        {
                            // When the quota refuses, the batch choices are cleared and the
                            // loading screen is closed before returning.
                            try { EscolhasDoLote.Limpar(); } catch { }
                            try { if (TelaPreAberta != null) TelaPreAberta.Encerrar(); } catch { }
                            TelaPreAberta = null;
                            return;
                        }
                    }

                    // Apagar takes precedence over Substituir, even though the checkbox wiring
                    // already keeps both from being checked together.
                    ApagarDetalhesAntes = chkApg != null && chkApg.IsChecked == true;
                    SubstituirDetalhesAntes = !ApagarDetalhesAntes && chkSub != null
                        && chkSub.IsChecked == true;

                    VistasSelecionadas = vistasIds;
                    // O nivel escolhido no slider, lido ANTES do Close: e' o valor da janela no clique.
                    try { NivelProcessamento = _configPage.NivelProcessamento; }
                    catch { NivelProcessamento = 100; }

                    PlanoPorVista = plano;

                    // Propaga os valores em memoria da janela para o detalhamento.
                    if (_configPage.ValoresTemporarios != null)
                        ConfigTemporaria = new ConfigTemporaria(_configPage.ValoresTemporarios,
                            _configPage.LinhasMultiTemporarias,
                                _configPage.ChavesRemovidasTemporarias);
                    else
                    {
                        // .artemis importado: valores, sidecar e templates vem do pacote.
                        var resolv = _configPage.ResolverConfigImportada();
                        // A null result from the package leaves ConfigTemporaria, the sidecar and
                        // the template names unassigned on this click.
                        if (resolv != null)
                        {
                            // An imported config carries values and multi-line values but no
                            // removed keys, so the two-argument constructor is used.
                            ConfigTemporaria = new ConfigTemporaria(resolv.Valores, resolv.LinhasMultiValor);
                            RvtSidecarImportado = resolv.RvtSidecar;
                            NomesTemplatesImportados = resolv.NomesTemplates;
                            // From here the temporary folder is this object's responsibility, and
                            // LimparTmpImportado deletes it once the detailing no longer needs the
                            // files.
                            _tmpDirImportado = resolv.TmpDirCleanup;
                        }
                    }

                    // Set just before Close, after every result property has been filled.
                    ExecutarDetalhamento = true;
                    MsDoCliqueAteFechar = cronB.ElapsedMilliseconds;
                    _window.Close();
                };
            }
        }
        /// <summary>
        /// Minimize and close for the compact window, plus the same help button placed before
        /// minimize. Close here also leaves ExecutarDetalhamento false.
        /// </summary>
        private void _ConectarBotoesCompactos()
        {
            Button btnMin = _window.FindName("btnMinCompact") as Button;
            Button btnClose = _window.FindName("btnCloseCompact") as Button;
            if (btnMin != null) btnMin.Click += (s, e) => _window.WindowState = WindowState.Minimized;
            Artemis.FrontEnd.Ajuda.BotaoAjudaJanela.InserirAntes(btnMin, () => _window, () => "dv");
            if (btnClose != null) btnClose.Click += (s, e) => _window.Close();
        }

        /// <summary>
        /// Sidebar: logo pulsa na largura e balanca levemente + glow pulsa.
        /// Roda em loop.
        /// </summary>
        private void _StartSidebarLogoAnimation()
        {
            // Does nothing when the logo grid is missing. All transforms pivot at 30,30, the
            // center of the 60 by 60 logo.
            var logoGrid = _window.FindName("logoGrid") as Grid;
            if (logoGrid == null) return;

            var scale = new ScaleTransform(1, 1, 30, 30);
            var skew = new SkewTransform(0, 0, 30, 30);
            var translate = new TranslateTransform(0, 0);
            var rotate = new RotateTransform(0, 30, 30);

            // The property paths below index the children of this group, scale at [0] and rotation
            // at [3], so the order they are added in must not change. The skew and translate stay
            // at identity.
            var group = new TransformGroup();
            group.Children.Add(scale);
            group.Children.Add(skew);
            group.Children.Add(translate);
            group.Children.Add(rotate);

            logoGrid.RenderTransform = group;

            var storyboard = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };

            var kSpline = new KeySpline(0.4, 0, 0.6, 1);

            // Scale X goes 1, 0.78, 1, 0.78, 1 over 5.7 s with eased keyframes, which gives a
            // horizontal squeeze.
            var barrelAnim = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromSeconds(5.7)
            };
            barrelAnim.KeyFrames.Add(new SplineDoubleKeyFrame(1, KeyTime.FromPercent(0)));
            barrelAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0.78, KeyTime.FromPercent(0.25), kSpline));
            barrelAnim.KeyFrames.Add(new SplineDoubleKeyFrame(1, KeyTime.FromPercent(0.5), kSpline));
            barrelAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0.78, KeyTime.FromPercent(0.75), kSpline));
            barrelAnim.KeyFrames.Add(new SplineDoubleKeyFrame(1, KeyTime.FromPercent(1.0), kSpline));
            Storyboard.SetTarget(barrelAnim, logoGrid);
            Storyboard.SetTargetProperty(barrelAnim,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            storyboard.Children.Add(barrelAnim);

            // The angle rocks 0, -3, 0, 3, 0 degrees over 6.5 s. The storyboard lasts as long as
            // its longest child, so each cycle is 6.5 s and the scale holds at 1 for the last 0.8
            // s before both restart.
            var rollAnim = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromSeconds(6.5)
            };
            rollAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(0)));
            rollAnim.KeyFrames.Add(new SplineDoubleKeyFrame(-3, KeyTime.FromPercent(0.25), kSpline));
            rollAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(0.5), kSpline));
            rollAnim.KeyFrames.Add(new SplineDoubleKeyFrame(3, KeyTime.FromPercent(0.75), kSpline));
            rollAnim.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(1.0), kSpline));
            Storyboard.SetTarget(rollAnim, logoGrid);
            Storyboard.SetTargetProperty(rollAnim,
                new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(RotateTransform.Angle)"));
            storyboard.Children.Add(rollAnim);

            // Starts the storyboard on the logo grid as controllable. It repeats forever, and
            // nothing in this class stops it.
            storyboard.Begin(logoGrid, true);

            var glowIcon = _window.FindName("logoGlow") as Image;
            var glowEffect = glowIcon?.Effect as DropShadowEffect;
            if (glowEffect != null)
            {
                // The glow blur animates separately from the storyboard, 12 to 30 over 3.2 s and
                // back, a 6.4 s cycle. It starts from 12, not from the 15 set in the XAML.
                var glowAnim = new DoubleAnimation(12, 30, TimeSpan.FromSeconds(3.2))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                };
                glowEffect.BeginAnimation(DropShadowEffect.BlurRadiusProperty, glowAnim);
            }
        }
    }
}
