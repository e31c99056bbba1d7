using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Acesso;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.CriarVistas.Configuracao;
using Artemis.FrontEnd.CriarVistas.Pranchas;
using Artemis.FrontEnd.CriarVistas.Splash;
using Artemis.FrontEnd.DetalharVistasFE;
using CriarVistas;
using Grid = System.Windows.Controls.Grid;
using Color = System.Windows.Media.Color;

namespace Artemis.FrontEnd.CriarVistas
{
    public partial class MainWindowCV
    {
        // estado da paleta flutuante (fica sobre a vista, com a vista editável)
        private object _conteudoAntesPalete;
        private Rect _boundsAntesPalete;
        private ResizeMode _resizeAntesPalete;
        private ContentControl _paleteHost; // embrulha a página para o alto do conteúdo ser medido

        private bool _checksMudaramNaRevisar;

        private Window _window;
        private readonly Document _doc;
        private readonly UIDocument _uidoc;

        /// <summary>Entra no modo paleta: substitui o conteúdo da janela pelo card flutuante
        /// (cabeçalho com título + área rolável). A vista aberta fica atrás, editável.</summary>
        public bool EntrarPalete(UIElement conteudo)
        {
            // A non-null saved content means the palette is already active. A second call is
            // refused so it cannot overwrite the content and bounds that SairPalete needs to
            // restore.
            if (_window == null || conteudo == null || _conteudoAntesPalete != null) return false;
            try
            {
                // The content, bounds and resize mode are saved before anything is replaced.
                // SairPalete restores exactly these three.
                _conteudoAntesPalete = _window.Content;
                _boundsAntesPalete = new Rect(_window.Left, _window.Top, _window.Width, _window.Height);
                _resizeAntesPalete = _window.ResizeMode;

                // monta o card (cabeçalho azul + arrastar + borda arredondada + sombra)
                var card = MontarCardPalete(conteudo, () => { try { _window.DragMove(); } catch { /* */ } }, out var host);
                _paleteHost = host;

                _window.Content = card;
                _window.ResizeMode = ResizeMode.NoResize;
                // a janela acompanha o alto do card; a ScrollViewer interna tem MaxHeight e limita o card
                _window.SizeToContent = SizeToContent.Height;
                var area = SystemParameters.WorkArea;
                _window.Width = 320;
                // The palette sits 20 px inside the right edge of the work area. For example, with
                // WorkArea.Right = 1920, Left becomes 1920 - 320 - 20 = 1580.
                _window.Left = area.Right - 320 - 20;
                _window.Top = area.Top + 110;
                DiagVistas.Log("paleta: janela encolhida para " + _window.Width + " px na lateral");
                return true;
            }
            catch (Exception ex) { DiagVistas.Erro("EntrarPalete", ex); _conteudoAntesPalete = null; return false; }
        }

        /// <summary>Card de paleta: borda arredondada com sombra, cabeçalho azul
        /// (arrastar + subtítulo) e área rolável com altura máxima.</summary>
        internal static Border MontarCardPalete(UIElement conteudo, Action arrastar,
            out ContentControl host, string subtitulo = null)
        {
            // cabeçalho azul (arrasta a janela)
            var cabPainel = new StackPanel();
            var cab = new Border
            {
                Background = new LinearGradientBrush(
                    new GradientStopCollection {
                        new GradientStop(Color.FromRgb(0x19, 0x31, 0x6B), 0), // #19316B
                        new GradientStop(Color.FromRgb(0x1E, 0x50, 0xA0), 1)  // #1E50A0
                    }, new System.Windows.Point(0, 0), new System.Windows.Point(1, 1)),
                Padding = new Thickness(16, 14, 16, 15),
                Cursor = Cursors.SizeAll
            };
            var cabGrid = new Grid();
            cabGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cabGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // quadrado branco-translúcido com o ícone de regulagens
            var iconBorda = new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Color.FromArgb((byte)0x2E, (byte)0xFF, (byte)0xFF, (byte)0xFF)),
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // ícone de regulagens: três trilhos, cada um com um botão circular
            var iconPath = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(
                    "M 5,7.5 L 21,7.5 M 5,13 L 21,13 M 5,18.5 L 21,18.5 " +
                    "M 10,7.5 m -2,0 a 2,2 0 1,0 4,0 a 2,2 0 1,0 -4,0 " +
                    "M 16,13 m -2,0 a 2,2 0 1,0 4,0 a 2,2 0 1,0 -4,0 " +
                    "M 11,18.5 m -2,0 a 2,2 0 1,0 4,0 a 2,2 0 1,0 -4,0"
                ),
                Stroke = Brushes.White,
                StrokeThickness = 1.8,
                Fill = new SolidColorBrush(Color.FromRgb((byte)0x1E, (byte)0x50, (byte)0xA0)),
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Stretch = Stretch.None, // coordenadas absolutas
                Width = 26,
                Height = 26,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            iconBorda.Child = iconPath;
            Grid.SetColumn(iconBorda, 0);
            cabGrid.Children.Add(iconBorda);

            var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            textos.Children.Add(new TextBlock
            {
                Text = "Ajuste ao vivo",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White
            });
            textos.Children.Add(new TextBlock
            {
                Text = subtitulo ?? "A vista está aberta no Revit, atrás desta paleta.",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            });
            Grid.SetColumn(textos, 1);
            cabGrid.Children.Add(textos);

            cab.Child = cabGrid;
            // Dragging exceptions are swallowed. DragMove throws when the mouse button is no
            // longer pressed.
            cab.MouseLeftButtonDown += (s, e) => { try { arrastar?.Invoke(); } catch { /* */ } };
            cabPainel.Children.Add(cab);

            // conteúdo rolável: ScrollViewer com MaxHeight — o card cresce/encolhe junto
            // com a ScrollViewer e a página aparece inteira quando a tela comporta.
            host = new ContentControl { Content = conteudo, Margin = new Thickness(12) };
            cabPainel.Children.Add(new ScrollViewer
            {
                Content = host,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = Math.Max(200, SystemParameters.WorkArea.Height - 220)
            });

            var card = new Border
            {
                Background = ArtemisTheme.FundoJanelaBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Margin = new Thickness(10), // afastado da borda para a sombra não ser cortada
                Child = cabPainel,
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 18, ShadowDepth = 2, Opacity = 0.30 }
            };
            // Clip arredondado no card todo para acompanhar os cantos do CornerRadius(14).
            card.SizeChanged += (s, e) => card.Clip = new RectangleGeometry(
                new Rect(0, 0, card.ActualWidth, card.ActualHeight), 14, 14);
            return card;
        }

        /// <summary>Sai do modo paleta e volta a janela ao tamanho/conteúdo de antes.</summary>
        public void SairPalete()
        {
            if (_window == null || _conteudoAntesPalete == null) return;
            try
            {
                // A WPF element can have only one parent. The page is detached from the palette
                // host so it can appear again inside the previous content.
                if (_paleteHost != null) _paleteHost.Content = null; // solta a página do host da paleta
                // The window was left sizing to content in palette mode. It goes back to Manual
                // before the saved Height is applied, so the window keeps the restored fixed
                // height instead of following its content.
                _window.SizeToContent = SizeToContent.Manual;
                _window.Content = _conteudoAntesPalete;
                _window.ResizeMode = _resizeAntesPalete;
                _window.Left = _boundsAntesPalete.Left;
                _window.Top = _boundsAntesPalete.Top;
                _window.Width = _boundsAntesPalete.Width;
                _window.Height = _boundsAntesPalete.Height;
                DiagVistas.Log("paleta: janela restaurada");
            }
            catch (Exception ex) { DiagVistas.Erro("SairPalete", ex); }
            finally { _conteudoAntesPalete = null; _paleteHost = null; }
        }

        private bool _isCompact = true;

        public bool RetomarPick(global::CriarVistas.PedidoRetomada pedido)
        {
            // The section is forced to Splash so the expansion starts from the compact state. A
            // failed expansion marks the opening as aborted and returns false.
            _secaoAtual = "Splash"; // prepara a expansão
            if (!_ExpandToFull()) { _abortarAbertura = true; return false; }
            _TrocarSecao("Configuracao");
            try
            {
                var helper = new WindowInteropHelper(_window);
                helper.Owner = Process.GetCurrentProcess().MainWindowHandle;
            }
            catch (Exception ex) { DiagVistas.Erro("RetomarPick/Owner", ex); }

            try
            {
                var helper = new WindowInteropHelper(_window);
                // This second attempt assigns the Revit main window as owner only when neither a
                // WPF owner nor a native owner is set yet.
                if (_window.Owner == null && helper.Owner == IntPtr.Zero) helper.Owner = Process.GetCurrentProcess().MainWindowHandle;
            }
            catch { }

            // sem página de configuração a janela é mostrada; com ela, a criação é retomada
            if (_configuracaoPage == null) { _window.ShowDialog(); return true; }
            _configuracaoPage.RetomarCriacao(pedido);
            return true;
        }

        public global::CriarVistas.PedidoRetomada PedidoRetomada =>
            _configuracaoPage?.RetomadaPendente;
        /// <summary>
        /// The window counts as suspended while the configuration page holds a pending resume
        /// request.
        /// </summary>
        public bool SuspensaParaEdicao => _configuracaoPage != null && _configuracaoPage.RetomadaPendente != null;
        public Artemis.FrontEnd.Shared.BalaoDica BalaoSuspenso => _configuracaoPage?.BalaoSuspenso;

        public bool PedirCriacaoVistas { get; set; }

        public bool SuspensaParaAjuste => _detalhamentoConfigPage != null && _detalhamentoConfigPage.AjustePendente != null;
        public global::CriarVistas.PedidoAjusteAoVivo PedidoAjuste => _detalhamentoConfigPage?.AjustePendente;
        public DetalhamentoConfig.DetalhamentoConfigPage PaginaRevisar => _detalhamentoConfigPage;
        public global::CriarVistas.EstadoRevisar RevisarRestaurar { get; set; }

        public List<AreaPrincipal> Areas =>
            _configuracaoPage?.Areas ?? new List<AreaPrincipal>();

        /// <summary>
        /// When there is no configuration page, each read returns a new empty dictionary. Anything
        /// written into it is not kept.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, bool>> ChecksArea =>
            _configuracaoPage?.ChecksArea ?? new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, bool>>();

        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, bool>> ChecksSub =>
            _configuracaoPage?.ChecksSub ?? new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, bool>>();

        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, bool>> ChecksDet =>
            _configuracaoPage?.ChecksDet ?? new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, bool>>();

        /// <summary>
        /// Mapa das vistas existentes da vista de origem, extraído da árvore de detalhamento.
        /// </summary>
        public Dictionary<long, HierarquiaVista> HierarquiaVistas { get; set; }

        /// <summary>
        /// Overlay "Carregando ..." exibido durante operações longas.
        /// </summary>
        public OverlayCarregando VeuCarregando { get; set; }
        public string SecaoInicial { get; set; }
        public bool PedirDetalhamento { get; set; }
        public bool CancelarVistas { get; set; }
        public List<ElementId> VistasSelecionadasParaDetalhar =>
            _detalhamentoConfigPage?.ObterVistasSelecionadas() ?? new List<ElementId>();

        public ConfigTemporaria ConfigTemporaria { get; private set; }

        /// <summary>
        /// .rvt do sidecar importado p/ destino, ou null se era local.
        /// Existe até LimparTmpImportado.
        /// </summary>
        public string RvtSidecarImportado { get; private set; }
        private string _tmpDirImportado;

        /// <summary>Apaga a pasta temporária do sidecar importado (se houver).</summary>
        public void LimparTmpImportado()
        {
            // A null or empty path means nothing was imported, so nothing happens.
            if (string.IsNullOrEmpty(_tmpDirImportado)) return;
            // Deletion errors are ignored, and the fields below are cleared anyway.
            try { Directory.Delete(_tmpDirImportado, true); } catch { /* */ }
            _tmpDirImportado = null;
            RvtSidecarImportado = null;
        }

        // estado ao entrar na página Configuração
        private bool _configExecutada;
        private string _assinaturaAoEntrar;
        private Dictionary<string, int> _fotoEscalasAoEntrar;

        public Dictionary<string, int> FotoEscalasAtual => _fotoEscalasAoEntrar;
        public Dictionary<string, int> FotoEscalasRestaurar { get; set; }

        /// <summary>
        /// Ação disparada assim que a janela pintar pela primeira vez.
        /// Consumida uma vez (null após disparar).
        /// </summary>
        public Action AoRenderizarJanela { get; set; }

        /// <summary>Mostra a janela como modal, com o Revit como dono.</summary>
        public void ShowDialog()
        {
            // ao abrir, expande a janela e vai à seção pedida; sem expansão volta ao splash
            if (_secaoAtual != null && _secaoAtual != "Splash")
            {
                // The target section is kept aside and the state reset to Splash, because the
                // expansion works from the splash state. If expansion fails, the window either
                // aborts, when the splash was skipped by preference, or stays on the splash.
                var alvo = _secaoAtual; _secaoAtual = "Splash";
                if (_ExpandToFull()) _TrocarSecao(alvo);
                else if (_puloSplashPorPreferencia) _abortarAbertura = true;
                else _TrocarSecao("Splash");
            }
            // An aborted opening returns without showing the window.
            if (_abortarAbertura) return;
            try
            {
                var helper = new WindowInteropHelper(_window);
                helper.Owner = Process.GetCurrentProcess().MainWindowHandle;
            }
            catch (Exception ex) { DiagVistas.Erro("ShowDialog/Owner", ex); }
            DonoRevit.DevolverAtivacaoAoFechar(_window);

            // ação pendente: dispara UMA vez ao primeiro rendering da janela
            if (AoRenderizarJanela != null)
            {
                // The property is cleared before subscribing, so the action can run only once even
                // if ShowDialog is called again.
                var cb = AoRenderizarJanela;
                AoRenderizarJanela = null;
                EventHandler h = null;
                // The handler removes itself on the first ContentRendered event. Errors from the
                // action are swallowed so they cannot break the modal window.
                h = (s, e) => { try { _window.ContentRendered -= h; } catch { /* */ } try { cb(); } catch { /* */ } };
                try { _window.ContentRendered += h; } catch { /* */ }
            }

            try
            {
                var helper = new WindowInteropHelper(_window);
                if (_window.Owner == null && helper.Owner == IntPtr.Zero) helper.Owner = Process.GetCurrentProcess().MainWindowHandle;
            }
            catch { }
            _window.ShowDialog();
        }

        private List<ElementId> _vistasCriadas = new List<ElementId>();

        // --- minutagem: o botão de criar respeita o tempo livre (Minutos) ou a cota diária (Free) ---
        private bool _minComTempoNoInicio = true;
        public void ConfigurarMinutagem(bool comTempoNoInicio)
        {
            _minComTempoNoInicio = comTempoNoInicio;
            // _minInscrito makes the subscription happen once per window, even when this method is
            // called repeatedly.
            if (!_minInscrito && _window != null)
            {
                _minInscrito = true;
                // The update is queued on the window's dispatcher, so _AplicarMinutagem runs on
                // the UI thread whichever thread raises the event.
                Action aoMudar = () => { try { _window.Dispatcher.BeginInvoke((Action)_AplicarMinutagem); } catch { /* */ } };
                Minutagem.DisponibilidadeMudou += aoMudar;
                // The static event would otherwise keep a reference to this window after it
                // closes.
                _window.Closed += (s, e) => { Minutagem.DisponibilidadeMudou -= aoMudar; };
            }
            _AplicarMinutagem();
        }
        /// <summary>Libera "Criar Vistas" a ser executado de novo.</summary>
        public void PermitirNovaCriacao()
        {
            _configExecutada = false;
        }

        private void _AplicarMinutagem()
        {
            if (_configuracaoPage == null) return;
            bool ativa = Minutagem.Ativa;
            bool contada = Minutagem.ContaTempo("botao_criar_vistas");
            // Blocking happens only when the timer is active, the button is counted, time existed
            // at start, and no time is left.
            bool semTempo = ativa && contada && _minComTempoNoInicio && Minutagem.SemTempo;
            string aviso = null;
            // When no block applies, a daily-quota message is shown instead, but only if there was
            // no time at start and the button requires a quota.
            if (semTempo) aviso = "Tempo esgotado: novas áreas, plantas, cortes, elevações e vistas 3D bloqueados.";
            else if (!_minComTempoNoInicio && Minutagem.ExigeCota("botao_criar_vistas"))
            {
                int n = Minutagem.CotaRestante("criar_vistas");
                // The message uses the singular for one. For example, n = 1 gives "1 vista." and n
                // = 3 gives "3 vistas."
                aviso = (Minutagem.CotasSempre ? "Plano Free" : "Sem tempo de uso") + ": hoje você ainda pode criar " + n + (n == 1 ? " vista." : " vistas.");
            }
            // The third argument is true exactly when there is a message to show.
            _configuracaoPage.DefinirMinutagem(semTempo, aviso, aviso != null);
        }
        private bool _minInscrito;

        private Grid _conteudoPrincipal;
        private Grid _mainGrid;
        private Grid _rightGrid;
        private StackPanel _compactButtons;
        private Border _rootBorder;
        private Canvas _ledCanvas;

        private string _secaoAtual = "Splash";

private SplashPageCV _splashPage;
private ConfiguracaoPage _configuracaoPage;
private DetalhamentoConfig.DetalhamentoConfigPage _detalhamentoConfigPage;
private PranchasPage _pranchasPage;
// Configurações de cada nível, por id do nível.
private Dictionary<long, EstadoPorNivel> _estadosPorNivel = new Dictionary<long, EstadoPorNivel>();
public Dictionary<long, EstadoPorNivel> EstadosPorNivel => _estadosPorNivel;
// Áreas e checkboxes a restaurar ao abrir.
private List<AreaPrincipal> _areasRestaurar;
private Mapa _checksAreaRest, _checksSubRest, _checksDetRest;
private List<DivergenciaEscala> _escalasParaAtualizar;

public HashSet<long> RiscadasSemOrigem { get; set; } = new HashSet<long>();

/// <summary>Estado da sessão de divergências de escala; vive até a janela fechar.</summary>
public global::CriarVistas.SessaoDivergencia DivergenciaSessao { get; set; } = new global::CriarVistas.SessaoDivergencia();
/// <summary>Avisos coalescidos de divergência de escala.</summary>
public List<string> AvisosEscala { get; } = new List<string>();
/// <summary>Escalas atualizadas, uma entrada por nível.</summary>
public Dictionary<long, int> EscalasAtualizadasPorNivel { get; } = new Dictionary<long, int>();

/// <summary>Recriações de vistas feitas na sessão (acumuladas).</summary>
public List<RecriacaoVista> Recriacoes { get; } = new List<RecriacaoVista>();

public List<ElementId> VistasJaCriadas { get; set; } = new List<ElementId>();

// Captura do nível e da vista no momento da abertura
private Level _nivelCapturado;
private View _viewCapturada;

public MainWindowCV(Document doc, UIDocument uidoc)
    : this(doc, uidoc, null, null)
{
}

// Abre na seção pedida; vistas já criadas marcam a configuração como executada.
public MainWindowCV(Document doc, UIDocument uidoc, List<ElementId> vistasJaCriadas, string secaoInicial)
{
    _doc = doc;
    _uidoc = uidoc;

    // The view and its level are captured once, at construction. A level exists only when the
    // active view is a ViewPlan with a generating level.
    _viewCapturada = doc.ActiveView;
    if (_viewCapturada is ViewPlan vp && vp.GenLevel != null)
    {
        _nivelCapturado = doc.GetElement(vp.GenLevel.Id) as Level;
    }

    if (vistasJaCriadas != null && vistasJaCriadas.Count > 0)
    {
        // The list is copied, so later changes to the caller's list do not affect this window.
        _vistasCriadas = new List<ElementId>(vistasJaCriadas);
        // Views already created mean the configuration has run. PermitirNovaCriacao resets this.
        _configExecutada = true;
    }

    if (!string.IsNullOrEmpty(secaoInicial))
    {
        _secaoAtual = secaoInicial;
    }
        else if (PreferenciasUI.Ler("splash_criar_vistas_oculto", false))
    {
        // usuario desmarcou "Tela inicial" nas preferencias — pula splash, abre na config de criacao
        _puloSplashPorPreferencia = true;
        // The splash is skipped by preference. If expansion then fails, ShowDialog aborts instead
        // of falling back to the splash.
        _secaoAtual = "Configuracao";
    }

    _Initialize();
}
private bool _puloSplashPorPreferencia;
private bool _abortarAbertura;

// Herda áreas + checkboxes da última execução em vez de começar do zero.
public MainWindowCV(Document doc, UIDocument uidoc, List<ElementId> vistasJaCriadas, string secaoInicial,
    List<AreaPrincipal> areasPrevias, Dictionary<string, Dictionary<string, bool>> checksArea,
    Dictionary<string, Dictionary<string, bool>> checksSub, Dictionary<string, Dictionary<string, bool>> checksDet)
    : this(doc, uidoc, vistasJaCriadas, secaoInicial)
{
    _areasRestaurar = areasPrevias;
    _checksAreaRest = new Mapa(checksArea);
    _checksSubRest = new Mapa(checksSub);
    _checksDetRest = new Mapa(checksDet);
}

// Versão "por-nivel": com estados de níveis, áreas e checks são a união de todos eles.
public MainWindowCV(Document doc, UIDocument uidoc, List<ElementId> vistasJaCriadas, string secaoInicial,
    List<AreaPrincipal> areasPrevias, Dictionary<string, Dictionary<string, bool>> checksArea,
    Dictionary<string, Dictionary<string, bool>> checksSub, Dictionary<string, Dictionary<string, bool>> checksDet,
    Dictionary<long, EstadoPorNivel> estadosPorNivel)
    : this(doc, uidoc, vistasJaCriadas, secaoInicial, areasPrevias, checksArea, checksSub, checksDet)
{
    if (estadosPorNivel != null)
    {
        // A null argument keeps the empty dictionary, so _estadosPorNivel is never null.
        _estadosPorNivel = estadosPorNivel;
    }

    // With per-level states present, the areas and checks passed to the previous constructor are
    // replaced by the union of all levels.
    if (_estadosPorNivel.Count > 0)
    {
        _areasRestaurar = _UnirAreasDeTodosOsNiveis();
        _checksAreaRest = _UnirMapas(es => es.ChecksArea);
        _checksSubRest = _UnirMapas(es => es.ChecksSub);
        _checksDetRest = _UnirMapas(es => es.ChecksDet);
    }
}

private string _subSecaoPranchasAtiva = "Vistas";

// Cache de thumbnails por id da vista (reusado sem nova extração).
private readonly Dictionary<long, BitmapImage> _thumbnailCachePicker = new Dictionary<long, BitmapImage>();
    }
}
