/*
 * Builds the sheet-creation window for a Revit document, either as a standalone floating window or
 * as content embedded in a host. The constructor creates an external event around a request
 * handler, collects the document's views and then calls _Initialize. _Initialize loads the root
 * XAML, looks up its named elements, builds each page and wires navigation, then adapts the layout
 * to embedded or standalone mode. A pair of stopwatches time each opening stage for a diagnostic
 * log, and Show logs when the standalone window is first drawn.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Xml;
using CriarPranchasEngine;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Colors = System.Windows.Media.Colors;
using FontFamily = System.Windows.Media.FontFamily;
using Brushes = System.Windows.Media.Brushes;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using TextBox = System.Windows.Controls.TextBox;
using ListBox = System.Windows.Controls.ListBox;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using Orientation = System.Windows.Controls.Orientation;
using Button = System.Windows.Controls.Button;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Path = System.IO.Path;
using File = System.IO.File;
using Grid = System.Windows.Controls.Grid;
using Visibility = System.Windows.Visibility;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        public bool ExecutouGeracao { get; private set; }

        /// <summary>
        /// Null-guarded because the label comes from FindName with "as", which leaves it null when
        /// the XAML has no element named hdrSubtitulo.
        /// </summary>
        void _SetSubtitulo(string texto) { if (_lblSubtituloHeader != null) _lblSubtituloHeader.Text = texto; }
        /// <summary>
        /// The conditional binds looser than ??, so in embedded mode it takes the embedded
        /// content's dispatcher, falling back to the application's. In standalone mode it always
        /// takes the window's dispatcher.
        /// </summary>
        Dispatcher _Dispatcher => _embedded ? _embeddedContent?.Dispatcher ?? Application.Current?.Dispatcher : _window.Dispatcher;

        /// <summary>
        /// Gives the owner window for warning dialogs. In embedded mode this is whatever window
        /// hosts the content, or null if the content is absent. Any exception also yields null, so
        /// the caller gets an unowned dialog rather than a failure.
        /// </summary>
        Window _DonoAviso()
        {
            // janela que o aviso usa de dono
            try
            {
                if (_embedded) return _embeddedContent != null ? Window.GetWindow(_embeddedContent) : null;
                return _window;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Always builds the standalone variant, because embedded is passed as false.
        /// </summary>
        public MainWindowCP(
            Autodesk.Revit.DB.Document doc,
            Autodesk.Revit.UI.UIDocument uidoc)
            : this(doc, uidoc, false) { }

        /// <summary>
        /// Starts true but is forced to false in embedded mode by _Initialize.
        /// </summary>
        bool _isCompact = true;
        /// <summary>
        /// Reported by GetSecaoAtiva. It starts at Splash, before _Initialize switches to the real
        /// first section.
        /// </summary>
        string _secaoAtual = "Splash";
        List<SheetGroup> _groups = new List<SheetGroup>();
        int _nextGroupId = 1;
        HashSet<long> _selectedItemIds = new HashSet<long>();
        /// <summary>
        /// -1 in this and the following index fields means nothing is selected, previewed, dragged
        /// or edited.
        /// </summary>
        long _previewingItemId = -1;
        int _activeGroupIndex = -1;
        int _selectedGroupForPreview = -1;
        double _editorZoom = 1.0;
        int _editingGroupIndex = -1;
        int _selectedRegionIndex = -1;
        int _draggingRegionIndex = -1;
        int _resizingRegionIndex = -1;
        string _resizeHandle = "";
        /// <summary>
        /// Stays -1 until the first ContentRendered, and is also -1 if the total stopwatch was
        /// already null.
        /// </summary>
        long _janelaNaTelaMs = -1;
        bool _galeriaAberta = true;
        readonly Dictionary<string, Rectangle> _zonasPx = new Dictionary<string, Rectangle>();
        int _grupoMontar = -1;
        string _novoFormato = "A1";
        string _novaOrientacao = "Paisagem";
        int _novoEsqueleto = 2;
        string _novoNome = "";
        string _filtroDiscVistas = "*";
        string _filtroRelatorio = "";
        int _alvoArrasteIndice = -1;
        long _ultimaPranchaPedida = -1;
        string _filtroTipoVistas = "Todos";

        public MainWindowCP(
            Autodesk.Revit.DB.Document doc,
            Autodesk.Revit.UI.UIDocument uidoc,
            bool embedded)
        {
            _docRevit  = doc;
            _uidocRevit = uidoc;
            _embedded  = embedded;
            _handler   = new CPRequestHandler();
            // ExternalEvent.Create needs a Revit API context, so this constructor must run inside
            // a command; the handler is created first because the event wraps it.
            _externalEvent = ExternalEvent.Create(_handler);
            // relogio da abertura: mede quanto cada parte gasta, pro diagnostico
            _aberturaRelogio = Stopwatch.StartNew();
            _aberturaTempos  = new List<string>();

            // Unlike _aberturaRelogio, this stopwatch is never restarted or cleared, so Show can
            // read the total time from construction to first render.
            _aberturaTotal = System.Diagnostics.Stopwatch.StartNew();   // cronometro de quanto demora a abrir a janela

            // quanto o Revit gastou antes de chamar o comando (quando nao foi marcado, nao mede)
            if (RelogioDoComando != null)
            {
                _aberturaTempos.Add("antes da janela " + RelogioDoComando.ElapsedMilliseconds + " ms");
                // Cleared after reading so the pre-window time is reported at most once.
                RelogioDoComando = null;
            }

            _viewCollector    = new ViewCollector(doc);
            _layoutManager    = new LayoutManager();
            _sheetGenerator   = new SheetGenerator(doc);
            // Passes the negation of _DesligadaNoCfg() to CollectAll.
            _allItems         = _viewCollector.CollectAll(!_DesligadaNoCfg());
            // The stage label embeds the collector's own timings joined by commas, e.g. "coleta de
            // vistas (a, b) 120 ms".
            _MarcaAbertura("coleta de vistas (" + string.Join(", ", _viewCollector.TemposDaColeta) + ")");

            _Initialize();
            
            // Taken before the window is shown, so it excludes rendering, which Show measures
            // separately.
            _aberturaMontagemMs        = _aberturaTotal.ElapsedMilliseconds;
            // The catch-all keeps a logging failure from aborting construction.
            try { global::CriarVistas.DiagVistas.Log("Criar Pranchas: abertura: montou em "
                    + _aberturaMontagemMs + " ms: " + string.Join("; ", _aberturaTempos)); }
            catch { }
            _aberturaRelogio = null;   // daqui pra frente ninguem mede mais
        }

        // pro relogio da abertura: marca quantos ms passaram desde a ultima marca, numa etapa
        void _MarcaAbertura(string etapa)
        {
            if (_aberturaRelogio == null) return;                  // virou nulo no fim da montagem: nao mede mais nada
            // Each entry is the time since the previous mark because of the Restart below. For
            // example, if the XAML mark is taken at 40 ms and the Vistas page finishes 55 ms
            // later, the log shows "janela (XAML) 40 ms" then "pagina Vistas 55 ms".
            _aberturaTempos.Add(etapa + " " + _aberturaRelogio.ElapsedMilliseconds + " ms");
            _aberturaRelogio.Restart();
        }

        public System.Windows.Window Janela
        {
            get { return _window; }
        }
        public void Show()
        {
            // embutida ou sem janela: nada a mostrar
            if (_embedded) return;
            if (_window == null) return;

            // Owning the window by Revit's main window handle keeps it above Revit and minimizes
            // it together with Revit.
            var helper = new System.Windows.Interop.WindowInteropHelper(_window);
            helper.Owner = Process.GetCurrentProcess().MainWindowHandle;
            // Declared as null first so the lambda can refer to itself and unsubscribe.
            System.EventHandler naTela = null;
            // ContentRendered dispara depois do layout e do desenho, entao e a fotografia do "janela na tela"
            naTela = (s, e) =>
            {
                // Unsubscribing makes the measurement happen only on the first render, not on
                // later redraws.
                _window.ContentRendered -= naTela;
                _janelaNaTelaMs = _aberturaTotal?.ElapsedMilliseconds ?? -1;   // soma ate esse instante: abertura total do Criar Pranchas
                try { global::CriarVistas.DiagVistas.Log("Criar Pranchas: abertura: janela desenhada na tela em " + _janelaNaTelaMs + " ms"); }
                catch { }
            };

            _window.ContentRendered += naTela;
            // Non-modal: returns at once, and the timing is logged later from ContentRendered.
            _window.Show();
        }

        public UIElement GetEmbeddedContent()
        {
            return _embeddedContent;
        }

        /// <summary>Troca a secao quando a janela esta embutida. Aceita Vistas, Agrupar e Gerar; Layout cai em Agrupar; qualquer outra coisa e ignorada.</summary>
        public void IrParaSecaoEmbedded(string secao)
        {
            // For example, "Layout" becomes "Agrupar", while "Splash" returns without switching.
            if (secao == "Layout") secao = "Agrupar";
            else if (secao != "Vistas" && secao != "Agrupar" && secao != "Gerar") return;
            _TrocarSecao(secao);
        }

        /// <summary>Secao que esta na tela agora.</summary>
        public string GetSecaoAtiva()
        {
            return _secaoAtual;
        }

        void _Initialize()
        {
            var settings = new XmlReaderSettings();
            // The cast throws if the XAML root is not a Window.
            using (var reader = XmlReader.Create(new System.IO.StringReader(_BuildRootXaml()), settings))
                _window = (Window)XamlReader.Load(reader);
            _MarcaAbertura("janela (XAML)");

            // Every lookup uses "as", so a missing or mistyped name leaves the field null instead
            // of throwing.
            _rootBorder      = _window.FindName("rootBorder")        as Border;
            _mainGrid        = _window.FindName("mainGrid")          as Grid;
            _rightGrid       = _window.FindName("rightGrid")         as Grid;
            _conteudoPrincipal = _window.FindName("conteudoPrincipal") as Grid;
            _compactButtons  = _window.FindName("compactButtons")    as StackPanel;
            _ledCanvas       = _window.FindName("ledCanvas")         as Canvas;
            _navVistas       = _window.FindName("navVistas")         as Border;
            _navAgrupar      = _window.FindName("navAgrupar")        as Border;
            _navLayout       = _window.FindName("navLayout")         as Border;
            _navGerar        = _window.FindName("navGerar")          as Border;
            _navLogo         = _window.FindName("navLogo")           as Border;
            _lblTituloHeader = _window.FindName("lblTituloHeader")   as TextBlock;
            _sidebarLogoGrid = _window.FindName("sidebarLogoGrid") as Grid;
            _sidebarLogoGlow = _window.FindName("sidebarLogoGlow") as Image;
            _btnProximoFooter = _window.FindName("btnProximo") as Button;
            _btnGerarFooter = _window.FindName("btnGerarPranchas") as Button;
            _lblResumoRodape = _window.FindName("lblResumoRodape") as TextBlock;
            _lblSubtituloHeader = _window.FindName("hdrSubtitulo") as TextBlock;

            // Each _MarcaAbertura times only the build just before it.
            _pageVistas = _BuildPaginaVistas();      _MarcaAbertura("pagina Vistas");
            _pageAgrupar = _BuildPaginaAgrupar();    _MarcaAbertura("pagina Agrupar");
            _BuildPaginaPlano();                     _MarcaAbertura("pagina Plano");
            _BuildTelaNova();                        _MarcaAbertura("resto da tela nova");
            // Has no mark of its own, so its time is folded into the "paginas Editor e Gerar"
            // entry.
            _pageEditor   = _BuildPaginaEditor();
            _pageGerar    = _BuildPaginaGerar();     _MarcaAbertura("paginas Editor e Gerar");

            _ConectarSidebar();

            _ConectarBotoesJanela();
            _ConectarBotoesCompacto();

            if (_embedded)
            {
                // Aninhado: proprio header removido, rootBorder inteiro vira conteudo.
                _window.Content = null;
                // Clearing the window content first detaches _rootBorder, since a WPF element can
                // have only one parent; it can then be placed in the host.
                _embeddedContent = _rootBorder;
                _isCompact = false;   // O modo compacto so existe na janela solta

                // Esconde estruturas internas de janela standalone
                if (_mainGrid != null && _mainGrid.ColumnDefinitions.Count > 0)
                    _mainGrid.ColumnDefinitions[0].Width = new GridLength(0); // Oculta sidebar
                // Changes are made only when the column and the three rows exist, so an unexpected
                // XAML shape is left as is.
                if (_rightGrid != null && _rightGrid.RowDefinitions.Count >= 3)
                {
                    _rightGrid.RowDefinitions[0].Height = new GridLength(0); // Oculta header/strip
                    // The third row is resized to CABE_MEIO_PX.
                    _rightGrid.RowDefinitions[2].Height = new GridLength(CABE_MEIO_PX); 
                }
                if (_compactButtons != null) _compactButtons.Visibility = Visibility.Collapsed;
                // The canvas is emptied as well as hidden; the LED start handler is only attached
                // in standalone mode.
                if (_ledCanvas != null) { _ledCanvas.Visibility = Visibility.Collapsed; _ledCanvas.Children.Clear(); }
                
                // Tira o arredondamento da janela raiz quando o conteudo e embutido.
                if (_rootBorder != null)
                {
                    _rootBorder.CornerRadius = new CornerRadius(0);
                    _rootBorder.ClipToBounds = false;
                }

                // Embedded mode skips Splash and opens directly on Vistas.
                _TrocarSecao("Vistas");  // ordem natural: 1 vistas → 2 agrupar → plano → gerar
            }
            else
            {
                // Janela solta.
                _window.MouseLeftButtonDown += (s, e) => { try { _window.DragMove(); } catch { } };
                // The clip is recomputed on every resize of the root border.
                _rootBorder.SizeChanged += (s, e) => _UpdateClip();

                _TrocarSecao("Splash");

                // The LED is started on Loaded, once the window has its layout, rather than during
                // construction.
                _window.Loaded += (s, e) => _StartBorderLED();
            }
        }
    }
}
