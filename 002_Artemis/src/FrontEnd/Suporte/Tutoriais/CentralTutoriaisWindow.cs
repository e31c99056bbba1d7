/*
 * Builds and runs a borderless, fixed-size support window entirely in code. A left rail switches
 * among three pages (tutorials, how-to recipes, contact); each page is built lazily and cached,
 * while a header search box replaces the scrolled content with a freshly built results page as
 * long as it holds text. Tutorial names, panels and counts come from TutoriaisDados when it loaded
 * without error and with at least one tutorial, otherwise from CentralCatalogo. Clicks on cards,
 * trail steps, recipes and results reach AbrirTutorial, which opens the viewer and, on return,
 * repaints completion marks, closes the window or navigates through IrPara. Elements are
 * registered under sanitized names so FindName can locate them, and static fields, when set,
 * replace URL launching, search results, viewer returns and the log path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Suporte;

namespace Artemis.FrontEnd.Suporte.Tutoriais
{
    // A central de tutoriais em janela própria: três telas (Tutoriais, Como fazer, Contato), uma
    // pesquisa no cabeçalho e os canais de contato. Janela sem borda, de tamanho fixo.
    public class CentralTutoriaisWindow : Window
    {
        /// <summary>
        /// Targets of the four contact cards on the Contato page; each one is handed to AbrirUrl
        /// when its card is clicked.
        /// </summary>
        public const string URL_WHATSAPP = "https://chat.whatsapp.com/CONVITE_DO_GRUPO";
        public const string URL_EMAIL = "mailto:suporte@suporte-plugin.example?subject=Suporte%20Artemis";
        public const string URL_INSTAGRAM = "https://www.instagram.com/perfil_do_plugin";
        public const string URL_SITE = "https://suporte-plugin.example/";

        // Para o teste: guarda os endereços pedidos em vez de abrir o navegador. Em produção fica
        // nulo e o URL_* acima é aberto.
        private static List<string> _urlsTeste = null;

        // Trilha de comece por aqui: recomenda a ordem, nunca obriga.
        public static readonly string[] TRILHA = new[] { "cv", "dv", "pref" };

        /// <summary>
        /// Completion seal and name text of each tutorial card, keyed by tutorial id; _Cartao fills
        /// it while the Tutoriais page is built, and AtualizarMarcas walks it to repaint seals
        /// without rebuilding the cards.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, MarcaCartao> _marcas =
            new System.Collections.Generic.Dictionary<string, MarcaCartao>();
        /// <summary>
        /// Card that hosts the start-here trail; AtualizarMarcas replaces its Child wholesale, and
        /// it stays null until the Tutoriais page has been built.
        /// </summary>
        private Border _trilhaCaixa;

        /// <summary>
        /// Kept per card so that toggling the seal can also shift the name's right margin.
        /// </summary>
        private sealed class MarcaCartao
        {
            public FrameworkElement Marca;
            public TextBlock Nome;
        }

        /// <summary>
        /// Fixed window size in device-independent units; _UpdateClip also uses it as the fallback
        /// size before layout has produced ActualWidth and ActualHeight.
        /// </summary>
        public const double LARGURA = 1180;
        public const double ALTURA = 760;

        /// <summary>
        /// Page keys: cache keys in _paginas and _nav, the suffix of the supNav_ element names, and
        /// the values IrPara accepts as pages; MostrarPagina turns any other value into tutorials.
        /// </summary>
        public const string PAG_TUTORIAIS = "tutoriais";
        public const string PAG_COMO = "como";
        public const string PAG_CONTATO = "contato";

        // A receita do mapa: qual botão faz cada entrega do projeto.
        public const string RECEITA_MAPA = "sup-r-entregas";

        /// <summary>
        /// _dados may carry an Erro instead of content; _temDados is the single switch the data
        /// helpers check before reading it.
        /// </summary>
        private readonly TutoriaisDados _dados;
        private readonly bool _temDados;
        /// <summary>
        /// Each built page is cached by key, so switching pages reuses the same element tree and
        /// the names registered inside it.
        /// </summary>
        private readonly Dictionary<string, FrameworkElement> _paginas =
            new Dictionary<string, FrameworkElement>();
        /// <summary>
        /// Visual parts of each rail item, so _AtualizarNav can repaint all three from the current
        /// state.
        /// </summary>
        private readonly Dictionary<string, ItemNav> _nav = new Dictionary<string, ItemNav>();
        /// <summary>
        /// Current page key; it is kept while searching, so clearing the search returns to it.
        /// </summary>
        private string _pagina = PAG_TUTORIAIS;
        private Border _raiz;
        private Grid _interno;
        private ScrollViewer _rolagem;
        private Border _buscaCaixa;
        private TextBox _busca;
        private TextBlock _buscaDica;
        /// <summary>
        /// Last engine result, set back to null when the box becomes blank.
        /// </summary>
        private ResultadoBusca _ultimoResultado;
        /// <summary>
        /// Action of the first result row; it is null whenever no result row is on screen, which
        /// makes Enter do nothing.
        /// </summary>
        private Action _abrirPrimeiro;
        /// <summary>
        /// True while AbrirTutorial runs; calls made during that span return Fechou without opening
        /// anything.
        /// </summary>
        private bool _abrindo;

        /// <summary>
        /// The parameterless form loads the data itself through _CarregarSemLancar.
        /// </summary>
        public CentralTutoriaisWindow() : this(null) { }

        public CentralTutoriaisWindow(TutoriaisDados dados)
        {
            // When no data is supplied, a loading error becomes a TutoriaisDados with Erro set
            // instead of an exception, so the window is always built.
            _dados = dados ?? _CarregarSemLancar();
            // Data counts only when there is no error and at least one tutorial; otherwise every
            // page reads names, panels and icons from CentralCatalogo, and step and recipe counts
            // are zero.
            _temDados = _dados != null && _dados.Erro == null && _dados.Tutoriais.Count > 0;
            Title = "RaltaTix - Suporte";
            Width = LARGURA;
            Height = ALTURA;
            // No system chrome: transparency lets the rounded root border show its corners, and
            // moving the window is wired to the rail and header through _Arrastar.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new FontFamily("Segoe UI");
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            // A name scope on the window gives RegisterName and FindName in _Nomear a place to
            // store names, so it must exist before the shell is built.
            NameScope.SetNameScope(this, new NameScope());
            // Styles are merged before the shell is built because _BotaoJanela looks up its button
            // styles with TryFindResource at creation time.
            _MesclarEstilos();
            Content = _MontarCasca();
            // Tutoriais is the start page; building it here also fills _marcas and _trilhaCaixa.
            _MostrarConteudo(_Pagina(PAG_TUTORIAIS));
            _AtualizarNav();
            // The clip is first applied from Width and Height, then reapplied on Loaded and
            // SizeChanged once real sizes exist.
            _UpdateClip();
            Loaded += (s, e) =>
            {
                // FoiMostrada is set only when Loaded fires, not at construction.
                FoiMostrada = true;
                _UpdateClip();
                FocarPesquisa();
                Log("aberta: " + ActualWidth + "x" + ActualHeight);
            };
            // Uma janela ainda não ativada não recebe o foco do teclado; o Activated entrega o
            // foco que ficou pendente.
            Activated += (s, e) =>
            {
                // Completes a focus request that FocarPesquisa deferred because the window was not
                // yet active.
                if (_focoPendente) FocarPesquisa();
            };
            SizeChanged += (s, e) => _UpdateClip();
            // PreviewKeyDown on the window sees keys before the focused control does, so Esc and
            // Ctrl+K work even while typing in the search box.
            PreviewKeyDown += _AoTeclar;
            Closed += (s, e) => Log("fechada; DonoRevit.UltimaDecisaoAoFechar="
                + (DonoRevit.UltimaDecisaoAoFechar ?? "(nenhuma)"));
            // Startup diagnostic line: data folder, error and counts, plus a marker when the
            // catalogue fallback is in use.
            Log("criada: pasta=" + (_dados?.Pasta ?? "(nenhuma)") + " erro=" + (_dados?.Erro ?? "-")
                + " tutoriais=" + (_dados?.Tutoriais.Count ?? 0) + " passos=" + (_dados?.Passos.Count ?? 0)
                + " receitas=" + (_dados?.Receitas.Count ?? 0) + (_temDados ? "" : " (catalogo de reserva)"));
        }

        /// <summary>
        /// Loads without letting an exception escape; the exception type and message are kept in
        /// Erro, which makes _temDados false.
        /// </summary>
        private static TutoriaisDados _CarregarSemLancar()
        {
            try { return TutoriaisDados.Carregar(false); }
            catch (Exception e) { return new TutoriaisDados { Erro = e.GetType().Name + ": " + e.Message }; }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Centring runs once the native window exists; _semCentralizar skips it, and any
            // failure of the helper is ignored, leaving the CenterOwner placement set in the
            // constructor.
            if (_semCentralizar) return;
            try { RevitWindowCentering.CentralizarNoRevit(this); } catch { }
        }

        private void _MesclarEstilos()
        {
            try
            {
                // Wraps the shared style markup, after theme substitution by AplicarTema, in a
                // ResourceDictionary root with the standard WPF XAML namespaces so that
                // XamlReader.Parse accepts it; a parse failure is logged and the window keeps
                // default styles.
                string resources = "<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' "
                    + "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>"
                    + ArtemisStyles.AplicarTema(ArtemisStyles.ResourcesXaml) + "</ResourceDictionary>";
                Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Parse(resources));
            }
            catch (Exception ex) { Log("estilos: " + ex.Message); }
            // Runs after the merge so that the TextBlock style it extends can be found.
            _TextoNitido();
        }

        // Letra de tela.
        private void _TextoNitido()
        {
            try
            {
                // Builds a TextBlock style BasedOn whatever implicit TextBlock style is visible
                // (null if none) and stores it under the same type key in the window's own
                // Resources, which take precedence over merged dictionaries; every TextBlock then
                // keeps the shared look and gains display formatting and ClearType.
                Style textoNitido = new Style(typeof(TextBlock), TryFindResource(typeof(TextBlock)) as Style);
                textoNitido.Setters.Add(new Setter(TextOptions.TextFormattingModeProperty, TextFormattingMode.Display));
                textoNitido.Setters.Add(new Setter(TextOptions.TextRenderingModeProperty, TextRenderingMode.ClearType));
                Resources[typeof(TextBlock)] = textoNitido;
            }
            catch (Exception ex) { Log("texto nitido: " + ex.Message); }
        }

        private UIElement _MontarCasca()
        {
            // Root is a rounded 16px card with a 1px border; _UpdateClip clips it to the same
            // radius so children do not paint past the corners.
            _raiz = new Border
            {
                CornerRadius = new CornerRadius(16),
                Background = ArtemisTheme.FundoConteudoBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
            };
            _interno = new Grid();
            // Two columns: a 96px navigation rail, and the remaining width for the header and
            // content.
            _interno.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            _interno.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _raiz.Child = _interno;
            FrameworkElement trilho = _MontarTrilho();
            Grid.SetColumn(trilho, 0);
            _interno.Children.Add(trilho);
            Grid areaPrincipal = new Grid();
            // The main area has a 96px header row, then the scrolled page area.
            areaPrincipal.RowDefinitions.Add(new RowDefinition { Height = new GridLength(96) });
            areaPrincipal.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(areaPrincipal, 1);
            _interno.Children.Add(areaPrincipal);
            FrameworkElement cabecalho = _MontarCabecalho();
            Grid.SetRow(cabecalho, 0);
            areaPrincipal.Children.Add(cabecalho);
            // A single ScrollViewer is shared by every page and by the results view, and
            // _MostrarConteudo swaps its Content. It is not focusable, so keyboard focus stays in
            // the search box, and horizontal scrolling is disabled so pages wrap to the available
            // width.
            _rolagem = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(28, 22, 28, 22),
                Background = ArtemisTheme.FundoConteudoBrush,
                Focusable = false,
            };
            Grid.SetRow(_rolagem, 1);
            areaPrincipal.Children.Add(_rolagem);
            return _raiz;
        }

        private FrameworkElement _MontarTrilho()
        {
            var trilho = new Border { Background = ArtemisTheme.SidebarBrush };
            var coluna = new StackPanel();
            trilho.Child = coluna;
            // Rail content, top to bottom: logo, a 2px accent divider, then the three navigation
            // items in fixed order.
            var img = new Image
            {
                Source = LogoArtemis.Icone,
                Width = 60,
                Height = 60,
                Margin = new Thickness(0, 14, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            coluna.Children.Add(img);
            coluna.Children.Add(new Border
            {
                Height = 2,
                Width = 76,
                Background = ArtemisTheme.AccentBrush,
                Opacity = 0.9,
                CornerRadius = new CornerRadius(1),
                Margin = new Thickness(0, 18, 0, 18),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            coluna.Children.Add(_ItemNav(PAG_TUTORIAIS, "Tutoriais", CentralIcones.Tutoriais));
            coluna.Children.Add(_ItemNav(PAG_COMO, "Como fazer", CentralIcones.Como));
            coluna.Children.Add(_ItemNav(PAG_CONTATO, "Contato", CentralIcones.Contato));
            // Arrastar a janela pelo trilho e pelo cabeçalho: janela sem borda, sem isso não
            // dá para reposicionar.
            trilho.MouseLeftButtonDown += _Arrastar;
            return trilho;
        }

        /// <summary>
        /// Builds one rail item (icon over label) and records its parts in _nav under the page key;
        /// the element is registered as supNav_ followed by the key.
        /// </summary>
        private FrameworkElement _ItemNav(string pagina, string rotulo, Geometry icone)
        {
            System.Windows.FrameworkElement icone2 = CentralVisual.Icone(icone, _NavTintaInativa, 24);
            TextBlock txt = CentralVisual.Texto(rotulo, 12, _NavTintaInativa, FontWeights.Normal, false);
            txt.HorizontalAlignment = HorizontalAlignment.Center;
            txt.Margin = new Thickness(0, 7, 0, 0);
            StackPanel linha = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            icone2.HorizontalAlignment = HorizontalAlignment.Center;
            linha.Children.Add(icone2);
            linha.Children.Add(txt);
            // Fundo transparente pega clique.
            Border item = new Border { Height = 84, Background = Brushes.Transparent, Cursor = Cursors.Hand, Child = linha };
            _Nomear(item, "supNav_" + pagina);
            // Traco is the icon's path as returned by CentralVisual.TracoDe; _PintarNav tolerates
            // it being null.
            ItemNav ref_ = new ItemNav { Fundo = item, Traco = CentralVisual.TracoDe(icone2), Texto = txt };
            _nav[pagina] = ref_;
            item.MouseLeftButtonDown += (s, e) =>
            {
                // Handled stops the click from reaching the rail's drag handler, which returns
                // early on handled events; navigation errors are logged, not thrown.
                e.Handled = true;
                try { MostrarPagina(pagina); } catch (Exception ex) { Log("nav: " + ex.Message); }
            };
            // Hover tint applies only to items that are not lit, so the active item keeps its
            // primary background.
            item.MouseEnter += (s, e) => { if (!_NavAceso(pagina)) _PintarNav(ref_, false, true); };
            item.MouseLeave += (s, e) => { if (!_NavAceso(pagina)) _PintarNav(ref_, false, false); };
            return item;
        }

        /// <summary>
        /// Dimmed tint for labels and icons: the on-accent text brush at 72%; each read returns a
        /// fresh brush from CentralVisual.Tom.
        /// </summary>
        private static System.Windows.Media.Brush _NavTintaInativa
        {
            get { return CentralVisual.Tom(ArtemisTheme.TextoSobreAcentoBrush, 0.72); }
        }

        /// <summary>
        /// An item is lit only when it is the current page and the search box is empty or
        /// whitespace, so no item is lit during a search.
        /// </summary>
        private bool _NavAceso(string pagina)
        {
            return pagina == _pagina && !EmPesquisa;
        }

        /// <summary>
        /// Three states: lit uses the primary button brush; hover uses the on-accent brush at 6%;
        /// otherwise the background is transparent, which still receives clicks.
        /// </summary>
        private void _PintarNav(ItemNav it, bool aceso, bool sobre)
        {
            it.Fundo.Background = aceso ? ArtemisTheme.BotaoPrimarioBrush : sobre
                ? CentralVisual.Tom(ArtemisTheme.TextoSobreAcentoBrush, 0.06)
                : System.Windows.Media.Brushes.Transparent;
            // Traço e letra andam juntos.
            Brush tinta = (aceso || sobre) ? ArtemisTheme.TextoSobreAcentoBrush : _NavTintaInativa;
            it.Texto.Foreground = tinta;
            if (it.Traco != null) it.Traco.Stroke = tinta;
        }

        /// <summary>
        /// Repaints every item from the current state and clears any hover tint; it runs after each
        /// page or search change.
        /// </summary>
        private void _AtualizarNav()
        {
            foreach (KeyValuePair<string, ItemNav> kv in _nav)
                _PintarNav(kv.Value, _NavAceso(kv.Key), false);
        }

        /// <summary>
        /// Header has three columns: title, search box, then minimize and close buttons; only the
        /// title column stretches.
        /// </summary>
        private FrameworkElement _MontarCabecalho()
        {
            var barra = new Border
            {
                Background = ArtemisTheme.CabecalhoBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(30, 0, 22, 0),
            };
            var grade = new Grid();
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            barra.Child = grade;
            TextBlock titulo = CentralVisual.Texto("Suporte", 26, ArtemisTheme.TextoCabecalhoBrush, FontWeights.Bold, false);
            titulo.VerticalAlignment = VerticalAlignment.Center;
            grade.Children.Add(titulo);
            FrameworkElement busca = _MontarBusca();
            Grid.SetColumn(busca, 1);
            grade.Children.Add(busca);
            StackPanel acoes = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18, 0, 0, 0) };
            Grid.SetColumn(acoes, 2);
            grade.Children.Add(acoes);
            Button btnMin = _BotaoJanela("BtnJanela", CentralIcones.Minimizar, "Minimizar", ArtemisTheme.TextoCabecalhoBrush);
            btnMin.Margin = new Thickness(0, 0, 4, 0);
            // Minimize failures are swallowed.
            btnMin.Click += (s, e) => { try { WindowState = WindowState.Minimized; } catch { } };
            acoes.Children.Add(btnMin);
            Button fechar = _BotaoJanela("BtnFechar", CentralIcones.Fechar, "Fechar (Esc)", ArtemisTheme.TextoSobreAcentoBrush);
            _Nomear(fechar, "supFechar");
            fechar.Click += (s, e) => { Log("X: fecha"); Close(); };
            acoes.Children.Add(fechar);
            // Arrastar pelo cabeçalho: janela sem borda não se move sem isso.
            barra.MouseLeftButtonDown += _Arrastar;
            return barra;
        }

        /// <summary>
        /// Builds a non-focusable 32px chrome button; its named style is applied only if
        /// TryFindResource finds it, which depends on _MesclarEstilos having run first.
        /// </summary>
        private Button _BotaoJanela(string estilo, Geometry icone, string dica, Brush tintaSobre)
        {
            var botao = new Button
            {
                Width = 32,
                Height = 32,
                Foreground = ArtemisTheme.TextoCabecalhoSubBrush,
                ToolTip = dica,
                Content = CentralVisual.IconeDeBotao(icone, 16, ArtemisTheme.TextoCabecalhoSubBrush, tintaSobre),
                Focusable = false,
            };
            if (TryFindResource(estilo) is Style estilo2) botao.Style = estilo2;
            return botao;
        }

        /// <summary>
        /// Search field: a rounded Border holding a magnifier, a hint text, and a borderless
        /// TextBox that lies over the hint in the same column.
        /// </summary>
        private FrameworkElement _MontarBusca()
        {
            _buscaCaixa = new Border
            {
                Width = 360,
                Height = 40,
                CornerRadius = new CornerRadius(10),
                Background = ArtemisTheme.InputFundoBrush,
                BorderBrush = ArtemisTheme.InputBordaBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 0, 12, 0),
                Cursor = Cursors.IBeam,
                VerticalAlignment = VerticalAlignment.Center,
            };
            _Nomear(_buscaCaixa, "supBusca");
            var grade = new Grid();
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _buscaCaixa.Child = grade;
            FrameworkElement lupa = CentralVisual.Icone(CentralIcones.Busca, ArtemisTheme.TextoCabecalhoSubBrush, 18);
            lupa.VerticalAlignment = VerticalAlignment.Center;
            lupa.Margin = new Thickness(0, 0, 9, 0);
            grade.Children.Add(lupa);
            _buscaDica = CentralVisual.Texto("Pesquisar: tag de tubo, PDF, IFC…", 13.5, ArtemisTheme.TextoDicaBrush, FontWeights.Normal, false);
            _buscaDica.VerticalAlignment = VerticalAlignment.Center;
            // The hint ignores hit-testing, so clicks fall through to the TextBox beneath it.
            _buscaDica.IsHitTestVisible = false;
            _buscaDica.Margin = new Thickness(2, 0, 0, 0);
            Grid.SetColumn(_buscaDica, 1);
            grade.Children.Add(_buscaDica);
            _busca = new TextBox
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13.5,
                Foreground = ArtemisTheme.InputTextoBrush,
                CaretBrush = ArtemisTheme.InputTextoBrush,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            _Nomear(_busca, "supBuscaTexto");
            Grid.SetColumn(_busca, 1);
            grade.Children.Add(_busca);
            // A dica aparece só com o campo vazio.
            _busca.TextChanged += (s, e) =>
            {
                // Any character, spaces included, hides the hint, while the search itself treats
                // whitespace-only text as blank. Every keystroke reruns the search, and search
                // failures are logged so typing never throws.
                _buscaDica.Visibility = string.IsNullOrEmpty(_busca.Text) ? Visibility.Visible : Visibility.Collapsed;
                try { _AtualizarPesquisa(); }
                catch (Exception ex) { Log("pesquisa: " + ex.GetType().Name + ": " + ex.Message); }
            };
            _busca.KeyDown += (s, e) =>
            {
                // Enter abre o primeiro resultado, o item de cima da tela.
                if (e.Key != Key.Enter) return;
                // Handled keeps Enter from going any further; when there is no first result,
                // AbrirPrimeiroResultado does nothing.
                e.Handled = true;
                AbrirPrimeiroResultado();
            };
            // Focus is shown by swapping the brush of the outer border.
            _busca.GotKeyboardFocus += (s, e) => _buscaCaixa.BorderBrush = ArtemisTheme.BotaoPrimarioBrush;
            _busca.LostKeyboardFocus += (s, e) => _buscaCaixa.BorderBrush = ArtemisTheme.InputBordaBrush;
            // Clicking the padding around the TextBox focuses it and selects all its text; Handled
            // keeps the header from starting a drag.
            _buscaCaixa.MouseLeftButtonDown += (s, e) => { e.Handled = true; FocarPesquisa(); };
            return _buscaCaixa;
        }

        /// <summary>
        /// Shared drag handler for the rail and the header. It skips clicks a child already handled
        /// and clicks whose button is no longer pressed (DragMove throws in that case); any
        /// exception from DragMove is swallowed.
        /// </summary>
        private void _Arrastar(object s, MouseButtonEventArgs e)
        {
            if (e.Handled || e.ButtonState != MouseButtonState.Pressed) return;
            try { DragMove(); } catch { }
        }

        /// <summary>
        /// Clips the root and the inner grid to rounded rectangles. Before layout, ActualWidth and
        /// ActualHeight are 0, so Width and Height are used instead: 1180x760 gives a root clip of
        /// 1180x760 with radius 16 and an inner clip of 1178x758 with radius 15, inset for the 1px
        /// border. With no usable size the clips are left unchanged.
        /// </summary>
        private void _UpdateClip()
        {
            if (_raiz == null) return;
            double w = _raiz.ActualWidth, h = _raiz.ActualHeight;
            if (w <= 0 || h <= 0)
            {
                w = double.IsNaN(Width) ? 0 : Width;
                h = double.IsNaN(Height) ? 0 : Height;
            }
            if (w <= 0 || h <= 0) return;
            _raiz.Clip = new RectangleGeometry(new Rect(0, 0, w, h), 16, 16);
            if (_interno != null && w > 2 && h > 2)
                _interno.Clip = new RectangleGeometry(new Rect(0, 0, w - 2, h - 2), 15, 15);
        }

        /// <summary>
        /// Unknown keys fall back to tutorials. _pagina is set before the text is cleared because
        /// clearing fires TextChanged, and _AtualizarPesquisa then shows _Pagina(_pagina), which is
        /// already the new page. With an empty box no event fires, so the page is shown directly.
        /// Example: typing pdf and then clicking Contato sets _pagina to contato, clears the text,
        /// and the contact page appears.
        /// </summary>
        public void MostrarPagina(string pagina)
        {
            if (pagina != PAG_TUTORIAIS && pagina != PAG_COMO && pagina != PAG_CONTATO) pagina = PAG_TUTORIAIS;
            _pagina = pagina;
            if (!string.IsNullOrEmpty(_busca.Text)) {
                _busca.Text = "";
            }
            else _MostrarConteudo(_Pagina(pagina));
            _AtualizarNav();
        }

        /// <summary>
        /// Fills the box from code (null becomes empty), which runs the search through TextChanged,
        /// then places the caret at the end.
        /// </summary>
        public void Pesquisar(string texto)
        {
            _busca.Text = texto ?? "";
            _busca.CaretIndex = _busca.Text.Length;
        }

        /// <summary>
        /// Focuses the box and selects its text only when the window is active; otherwise it
        /// records a pending request, which the Activated handler completes. Errors are swallowed.
        /// </summary>
        public void FocarPesquisa()
        {
            try
            {
                if (!IsActive) { _focoPendente = true; return; }
                _focoPendente = false;
                Keyboard.Focus(_busca);
                _busca.SelectAll();
            }
            catch { }
        }

        private bool _focoPendente;
        /// <summary>
        /// True while a focus request is waiting for the window to be activated.
        /// </summary>
        public bool FocoPendente { get { return _focoPendente; } }

        /// <summary>
        /// Builds a page on first request and caches it; later calls return the same element, so
        /// state inside it, such as card seals, has to be updated in place.
        /// </summary>
        private FrameworkElement _Pagina(string pagina)
        {
            if (_paginas.TryGetValue(pagina, out FrameworkElement raiz)) return raiz;
            raiz = pagina == PAG_COMO ? _PaginaComo() : pagina == PAG_CONTATO ? _PaginaContato() : _PaginaTutoriais();
            _paginas[pagina] = raiz;
            return raiz;
        }

        /// <summary>
        /// Returns a page only if it has already been built, without building it; otherwise returns
        /// null.
        /// </summary>
        public FrameworkElement PaginaEmCache(string pagina)
        {
            return _paginas.TryGetValue(pagina, out FrameworkElement el) ? el : null;
        }

        /// <summary>
        /// Reassigns Content only when it changes, but always scrolls back to the top.
        /// </summary>
        private void _MostrarConteudo(FrameworkElement el)
        {
            if (_rolagem.Content != el) _rolagem.Content = el;
            _rolagem.ScrollToTop();
        }

        /// <summary>
        /// Blank or whitespace text drops the last result and shows the current page. Otherwise the
        /// engine runs: an empty result shows the tutorials page, and any other result a freshly
        /// built results page. _abrirPrimeiro is reset before building, so it only ever points at a
        /// row now on screen.
        /// </summary>
        private void _AtualizarPesquisa()
        {
            string q = _busca.Text ?? "";
            if (string.IsNullOrWhiteSpace(q))
            {
                _ultimoResultado = null;
                _abrirPrimeiro = null;
                _MostrarConteudo(_Pagina(_pagina));
                _AtualizarNav();
                return;
            }
            ResultadoBusca r = _PesquisarNoMotor(q);
            _ultimoResultado = r;
            _abrirPrimeiro = null;
            if (r.Vazia) _MostrarConteudo(_Pagina(PAG_TUTORIAIS));
            else _MostrarConteudo(_PaginaResultados(q, r));
            _AtualizarNav();
        }

        /// <summary>
        /// A preset result, keyed by the trimmed query, wins when present and non-null. A null
        /// engine result and an exception both become a new empty ResultadoBusca, so callers always
        /// receive a value.
        /// </summary>
        private ResultadoBusca _PesquisarNoMotor(string q)
        {
            try
            {
                if (_resultadosTeste != null && _resultadosTeste.TryGetValue(q.Trim(), out ResultadoBusca teste) && teste != null)
                    return teste;
                return BuscaTutoriais.Pesquisar(_dados, q) ?? new ResultadoBusca();
            }
            catch (Exception ex)
            {
                Log("motor de busca falhou: " + ex.GetType().Name + ": " + ex.Message);
                return new ResultadoBusca();
            }
        }

        // ------------------------------------------------------------- dados dos tutoriais

        private IEnumerable<string> _Ordem()
        {
            // With data, uses the data's order, skipping null ids and ids without a tutorial
            // entry; without data, uses the catalogue order.
            if (_temDados) return _dados.Ordem.Where(id => id != null && _dados.Tutoriais.ContainsKey(id));
            return CentralCatalogo.Itens.Select(i => i.Id);
        }

        /// <summary>
        /// Name, panel and icon lookups share one rule: a non-empty value from the data when
        /// _temDados is true, else the catalogue entry. When the id is in neither, the fallbacks
        /// are the id itself, the panel Outros, or a null icon.
        /// </summary>
        private string _NomeDe(string id)
        {
            if (_temDados && _dados.Tutoriais.TryGetValue(id, out Tutorial t) && !string.IsNullOrEmpty(t.Nome)) return t.Nome;
            return CentralCatalogo.Achar(id)?.Nome ?? id;
        }

        private string _PainelDe(string id)
        {
            if (_temDados && _dados.Tutoriais.TryGetValue(id, out Tutorial t) && !string.IsNullOrEmpty(t.Painel)) return t.Painel;
            return CentralCatalogo.Achar(id)?.Painel ?? "Outros";
        }

        private string _IconeDe(string id)
        {
            if (_temDados && _dados.Tutoriais.TryGetValue(id, out Tutorial t) && !string.IsNullOrEmpty(t.IconeBotao)) return t.IconeBotao;
            return CentralCatalogo.Achar(id)?.Icone;
        }

        /// <summary>
        /// Counts are 0 without data; steps come from PassosDoFluxo with a null second argument,
        /// and recipes are those whose TutId matches the id.
        /// </summary>
        private int _NPassos(string id)
        {
            if (!_temDados) return 0;
            return _dados.PassosDoFluxo(id, null).Count;
        }

        private int _NReceitas(string id)
        {
            if (!_temDados) return 0;
            return _dados.Receitas.Count(r => r.TutId == id);
        }

        /// <summary>
        /// Completion is read from TutoriaisProgresso on every call, so repaints reflect changes
        /// made while a tutorial was open.
        /// </summary>
        private static bool _Feito(string id)
        {
            return TutoriaisProgresso.Feito(id);
        }

        // ------------------------------------------------------------- pagina Tutoriais

        private FrameworkElement _PaginaTutoriais()
        {
            StackPanel raiz = new StackPanel();
            // A trilha de comece por aqui: a ordem recomendada, nunca bloqueio.
            _trilhaCaixa = new Border
            {
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(18, 14, 18, 14),
                Margin = new Thickness(0, 0, 0, 20),
            };
            _Nomear(_trilhaCaixa, "supTrilha");
            _trilhaCaixa.Child = _MontarTrilha();
            raiz.Children.Add(_trilhaCaixa);
            var grade = new StackPanel();
            _Nomear(grade, "supGrade");
            // Groups ids by panel, keeping groups in order of first appearance and ids in data
            // order within each group. Example: a in panel P, b in Q, c in P gives P with a and c,
            // then Q with b. FindIndex scans the group list linearly for each id.
            var grupos = new List<KeyValuePair<string, List<string>>>();
            foreach (string id in _Ordem())
            {
                string painel = _PainelDe(id);
                int i = grupos.FindIndex(g => g.Key == painel);
                if (i < 0) { grupos.Add(new KeyValuePair<string, List<string>>(painel, new List<string>())); i = grupos.Count - 1; }
                grupos[i].Value.Add(id);
            }
            // Card entries are registered anew for this build; this method is reached only through
            // the _Pagina cache, so it runs once per window.
            _marcas.Clear();
            for (int i = 0; i < grupos.Count; i++)
            {
                var grupo = grupos[i];
                // The last group gets a -12 bottom margin to cancel the 12px bottom margin of its
                // cards; the other groups get 4.
                var bloco = new StackPanel { Margin = new Thickness(0, 0, 0, i == grupos.Count - 1 ? -12 : 4) };
                // Group element names have spaces removed, and NomeValido then drops any other
                // characters that are not letters, digits or underscores.
                _Nomear(bloco, "supGrupo_" + grupo.Key.Replace(" ", ""));
                bloco.Children.Add(CentralVisual.Rotulo(grupo.Key, new Thickness(0, 0, 0, 8)));
                // The negative right margin cancels each card's 12px right margin, so the last
                // card in a row lines up with the edge.
                var linha = new WrapPanel { Margin = new Thickness(0, 0, -12, 0) };
                foreach (string id in grupo.Value) linha.Children.Add(_Cartao(id));
                bloco.Children.Add(linha);
                grade.Children.Add(bloco);
            }
            raiz.Children.Add(grade);
            return raiz;
        }

        // Monta ou remonta a trilha: chamado pelo _PaginaTutoriais e por AtualizarMarcas.
        private FrameworkElement _MontarTrilha()
        {
            // feitos counts the completed steps; proxima is the first step in TRILHA order that is
            // not done, or null when all are done. Example: cv done, dv not done, pref done gives
            // 2 de 3 feitos, and dv is the open step even though the later pref is already done.
            int feitos = TRILHA.Count(_Feito);
            string proxima = TRILHA.FirstOrDefault(id => !_Feito(id));
            Grid trilha = new Grid();
            trilha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            trilha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            StackPanel apresentacao = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            apresentacao.Children.Add(CentralVisual.Rotulo("Comece por aqui", new Thickness(0)));
            TextBlock titulo = CentralVisual.Texto("Primeiro detalhamento", 16, ArtemisTheme.TextoTituloBrush, FontWeights.SemiBold, false);
            titulo.Margin = new Thickness(0, 2, 0, 0);
            apresentacao.Children.Add(titulo);
            apresentacao.Children.Add(CentralVisual.Texto(feitos + " de " + TRILHA.Length + " feitos", 12.5, ArtemisTheme.TextoDicaBrush, FontWeights.Normal, false));
            trilha.Children.Add(apresentacao);
            Grid etapas = new Grid { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(etapas, 1);
            trilha.Children.Add(etapas);
            // Columns alternate: a star column for each step and an auto column for each arrow
            // before steps 2 and 3, giving five columns for three steps; each child goes into the
            // column just added.
            for (int i = 0; i < TRILHA.Length; i++)
            {
                if (i > 0)
                {
                    etapas.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    FrameworkElement seta = CentralVisual.Icone(CentralIcones.Seta, ArtemisTheme.InputBordaBrush, 16);
                    seta.Margin = new Thickness(10, 0, 10, 0);
                    seta.VerticalAlignment = VerticalAlignment.Center;
                    Grid.SetColumn(seta, etapas.ColumnDefinitions.Count - 1);
                    etapas.Children.Add(seta);
                }
                etapas.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Border etapa = _Etapa(TRILHA[i], i + 1, _Feito(TRILHA[i]), TRILHA[i] == proxima);
                Grid.SetColumn(etapa, etapas.ColumnDefinitions.Count - 1);
                etapas.Children.Add(etapa);
            }
            return trilha;
        }

        /// <summary>
        /// Builds one trail step. An open step (next and not done) uses the primary fill with
        /// on-accent text; the others use the content background. The badge shows a check when the
        /// step is done and its number otherwise.
        /// </summary>
        private Border _Etapa(string id, int numero, bool feito, bool proxima)
        {
            bool aberta = proxima && !feito;
            System.Windows.Media.Brush tinta = aberta ? ArtemisTheme.TextoSobreAcentoBrush : ArtemisTheme.TextoTituloBrush;
            Border caixa = new Border
            {
                Height = 52,
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 0, 12, 0),
                Background = aberta ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.FundoConteudoBrush,
                BorderBrush = aberta ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.BordaBrush,
            };
            _Nomear(caixa, "supEtapa_" + id);
            Grid linha = new Grid();
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            caixa.Child = linha;
            Border marca = new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(13),
                VerticalAlignment = VerticalAlignment.Center,
                Background = feito ? ArtemisTheme.StatusOkFundoBrush
                    : aberta ? CentralVisual.Tom(ArtemisTheme.TextoSobreAcentoBrush, 0.18) : ArtemisTheme.NavAtivoFundoBrush,
            };
            if (feito)
            {
                marca.Child = _Centro(CentralVisual.Icone(CentralIcones.Check, ArtemisTheme.StatusOkTextoBrush, 14));
            }
            else
            {
                // O número já diz que não é feito: nada herda o verde de aprovado.
                TextBlock num = CentralVisual.Texto(numero.ToString(), 12.5, aberta ? ArtemisTheme.TextoSobreAcentoBrush : CentralVisual.TintaTonal, FontWeights.SemiBold, false);
                marca.Child = _Centro(num);
            }
            linha.Children.Add(marca);
            StackPanel textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            Grid.SetColumn(textos, 1);
            textos.Children.Add(CentralVisual.Texto(_NomeDe(id), 13.5, tinta, FontWeights.SemiBold, false));
            int passos = _NPassos(id);
            // Subtitle precedence: done gives Feito, open gives Começar, otherwise the step count
            // when it is above 0; if none apply, no subtitle line is added.
            string sub = feito ? "Feito" : aberta ? "Começar" : (passos > 0 ? passos + " passos" : "");
            if (sub.Length > 0)
            {
                TextBlock legenda = CentralVisual.Texto(sub, 11.5, tinta, FontWeights.Normal, false);
                legenda.Opacity = 0.8;
                textos.Children.Add(legenda);
            }
            linha.Children.Add(textos);
            // Every step opens its tutorial. The third argument to CentralVisual.Clique is false
            // only for the open step, which gets its own hover fade to 90% opacity instead.
            CentralVisual.Clique(caixa, () => AbrirTutorial(id), !aberta);
            if (aberta)
            {
                caixa.MouseEnter += (s, e2) => caixa.Opacity = 0.9;
                caixa.MouseLeave += (s, e2) => caixa.Opacity = 1.0;
            }
            return caixa;
        }

        /// <summary>
        /// Builds a 192x78 tutorial card; its tooltip shows the description only when there is data
        /// and Desc is non-empty.
        /// </summary>
        private Border _Cartao(string id)
        {
            Tutorial t = null;
            if (_temDados) _dados.Tutoriais.TryGetValue(id, out t);
            Border caixa = new Border
            {
                Width = 192,
                Height = 78,
                CornerRadius = new CornerRadius(12),
                Margin = new Thickness(0, 0, 12, 12),
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
            };
            if (!string.IsNullOrEmpty(t?.Desc)) caixa.ToolTip = t.Desc;
            _Nomear(caixa, "supCartao_" + id);
            Grid raizCartao = new Grid();
            caixa.Child = raizCartao;
            Grid layout = new Grid { Margin = new Thickness(12, 10, 12, 10) };
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            raizCartao.Children.Add(layout);
            // The icon source comes from the data's button icon when available, otherwise from the
            // catalogue.
            Image img = new Image { Width = 32, Height = 32, VerticalAlignment = VerticalAlignment.Top, Source = CentralVisual.IconeTutorial(_IconeDe(id)) };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            layout.Children.Add(img);
            StackPanel textos = new StackPanel { Margin = new Thickness(11, 0, 0, 0) };
            Grid.SetColumn(textos, 1);
            TextBlock nome = CentralVisual.Texto(_NomeDe(id), 13.5, ArtemisTheme.TextoTituloBrush, FontWeights.SemiBold, true);
            // Fixed 17px lines with a 34px cap keep the name to at most two lines.
            nome.LineHeight = 17;
            nome.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            nome.MaxHeight = 34;
            textos.Children.Add(nome);
            int passos = _NPassos(id);
            int receitas = _NReceitas(id);
            // A subtitle appears only when there is at least one step or recipe. Example: 5 steps
            // and 1 recipe reads 5 passos · 1 receita; 0 steps and 2 recipes reads 0 passos · 2
            // receitas.
            if (passos > 0 || receitas > 0)
            {
                TextBlock sub = CentralVisual.Texto(passos + " passos" + (receitas > 0 ? " · " + receitas + (receitas == 1 ? " receita" : " receitas") : ""), 12, ArtemisTheme.TextoDicaBrush, FontWeights.Normal, false);
                sub.Margin = new Thickness(0, 4, 0, 0);
                textos.Children.Add(sub);
            }
            layout.Children.Add(textos);
            // Selo de concluído, no canto de cima do cartão.
            Border selo = new Border
            {
                Width = 18,
                Height = 18,
                CornerRadius = new CornerRadius(9),
                Background = ArtemisTheme.StatusOkFundoBrush,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 9, 9, 0),
                ToolTip = "Feito",
                Child = _Centro(CentralVisual.Icone(CentralIcones.Check, ArtemisTheme.StatusOkTextoBrush, 12)),
            };
            // The seal is always built and registered; _PintarMarca only toggles its visibility.
            _Nomear(selo, "supFeito_" + id);
            raizCartao.Children.Add(selo);
            MarcaCartao mc = new MarcaCartao { Marca = selo, Nome = nome };
            // Recorded so that AtualizarMarcas can repaint the card without rebuilding it.
            _marcas[id] = mc;
            _PintarMarca(id, mc);
            CentralVisual.Clique(caixa, () => AbrirTutorial(id), true);
            return caixa;
        }

        /// <summary>
        /// Done: the seal is visible and the name gets a 16px right margin so it does not run under
        /// the seal. Not done: the seal is collapsed and the margin is removed.
        /// </summary>
        private static void _PintarMarca(string id, MarcaCartao mc)
        {
            bool feito = _Feito(id);
            mc.Marca.Visibility = feito ? Visibility.Visible : Visibility.Collapsed;
            mc.Nome.Margin = new Thickness(0, 0, feito ? 16 : 0, 0);
        }

        // Chamado na volta de um tutorial: remonta a trilha e repinta os selos dos cartões.
        public void AtualizarMarcas()
        {
            // The trail is rebuilt because its count, open step and badges all change, and the
            // rebuilt steps re-register their supEtapa_ names over the old ones; cards are only
            // repainted. Before the Tutoriais page exists, both parts do nothing.
            if (_trilhaCaixa != null) _trilhaCaixa.Child = _MontarTrilha();
            foreach (KeyValuePair<string, MarcaCartao> kv in _marcas) _PintarMarca(kv.Key, kv.Value);
        }

        // ------------------------------------------------------------- pagina Como fazer

        private FrameworkElement _PaginaComo()
        {
            // Recipes are grouped under each tutorial that has any, in tutorial order, each group
            // laid out in a two-column grid.
            StackPanel raiz = new StackPanel();
            _Nomear(raiz, "supComo");
            int total = 0;
            if (_temDados)
            {
                foreach (string id in _Ordem())
                {
                    var cs = _dados.Receitas.Where(r => r.TutId == id).ToList();
                    if (cs.Count == 0) continue;
                    // The first label gets no top margin and later ones get 16px, depending on
                    // whether any recipe was already placed.
                    TextBlock rotulo = CentralVisual.Rotulo(_NomeDe(id), new Thickness(0, total == 0 ? 0 : 16, 0, 8));
                    // IrPara scrolls to this label by the name supComo_ followed by the tutorial
                    // id.
                    _Nomear(rotulo, "supComo_" + id);
                    raiz.Children.Add(rotulo);
                    var grade = new Grid();
                    grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                    grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    for (int i = 0; i < cs.Count; i++)
                    {
                        // A new row is added at each even index, and items go into columns 0 and 2
                        // with an 8px gutter in column 1. Example with three recipes: index 0 goes
                        // to row 0 column 0, index 1 to row 0 column 2, index 2 to row 1 column 0.
                        if (i % 2 == 0) grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                        Border caixa = _LinhaReceita(cs[i]);
                        caixa.Margin = new Thickness(0, 0, 0, 8);
                        Grid.SetRow(caixa, i / 2);
                        Grid.SetColumn(caixa, (i % 2) * 2);
                        grade.Children.Add(caixa);
                    }
                    raiz.Children.Add(grade);
                    total += cs.Count;
                }
            }
            // With no data or no recipes, shows a centred message and a button that leads to the
            // contact page.
            if (total == 0)
            {
                TextBlock vazio = CentralVisual.Texto("Nenhuma receita encontrada.", 13.5, ArtemisTheme.TextoCabecalhoSubBrush, FontWeights.Normal, false);
                vazio.Margin = new Thickness(0, 30, 0, 10);
                vazio.HorizontalAlignment = HorizontalAlignment.Center;
                raiz.Children.Add(vazio);
                Border contato = _BotaoContato();
                contato.HorizontalAlignment = HorizontalAlignment.Center;
                raiz.Children.Add(contato);
            }
            // Tag holds the number of recipes placed, which is 0 when the empty message is shown.
            raiz.Tag = total;
            return raiz;
        }

        /// <summary>
        /// Builds one recipe row; clicking it opens the owning tutorial at this chapter.
        /// </summary>
        private Border _LinhaReceita(Capitulo r)
        {
            Border caixa = _Linha();
            _Nomear(caixa, "supRec_" + r.Id);
            Grid layout = (Grid)caixa.Child;
            layout.Children.Add(_Pastilha(CentralIcones.Seta, 16));
            layout.Children.Add(_TextoDaLinha(r.Titulo, r.Desc, null, null));
            CentralVisual.Clique(caixa, () => AbrirTutorial(r.TutId, r.Id), true);
            return caixa;
        }

        // ------------------------------------------------------------- linhas e blocos

        private static Border _Linha()
        {
            // Shared row shell: a card border around an auto/star grid. Callers cast Child back to
            // Grid and add an icon into column 0 and text into column 1.
            var layout = new Grid();
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var caixa = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 10, 12, 10),
            };
            caixa.Child = layout;
            return caixa;
        }

        /// <summary>
        /// Icon chip: a 30px rounded tile with a tonal icon centred in it.
        /// </summary>
        private static FrameworkElement _Pastilha(Geometry icone, double tamanho)
        {
            var caixa = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(8),
                // Pastilha de tom; o ícone fica na tinta tonal.
                Background = ArtemisTheme.NavAtivoFundoBrush,
                VerticalAlignment = VerticalAlignment.Center,
            };
            caixa.Child = _Centro(CentralVisual.Icone(icone, CentralVisual.TintaTonal, tamanho));
            return caixa;
        }

        /// <summary>
        /// Builds a title plus an optional subtitle, placed in column 1. When search terms are
        /// given, CentralVisual.Realcar marks them in the title with the given brush; an empty
        /// subtitle adds no line.
        /// </summary>
        private static FrameworkElement _TextoDaLinha(string titulo, string sub, IList<string> termos, Brush realce)
        {
            var coluna = new StackPanel { Margin = new Thickness(11, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(coluna, 1);
            TextBlock txt = CentralVisual.Texto(titulo, 13.5, ArtemisTheme.TextoTituloBrush, FontWeights.SemiBold, true);
            if (termos != null) CentralVisual.Realcar(txt, titulo, termos, realce);
            coluna.Children.Add(txt);
            if (!string.IsNullOrEmpty(sub))
            {
                TextBlock desc = CentralVisual.Texto(sub, 12, ArtemisTheme.TextoDicaBrush, FontWeights.Normal, true);
                desc.Margin = new Thickness(0, 1, 0, 0);
                coluna.Children.Add(desc);
            }
            return coluna;
        }

        /// <summary>
        /// Centres an element on both axes and returns it, so the call can be used inside
        /// expressions.
        /// </summary>
        private static FrameworkElement _Centro(FrameworkElement el)
        {
            el.HorizontalAlignment = HorizontalAlignment.Center;
            el.VerticalAlignment = VerticalAlignment.Center;
            return el;
        }

        // ------------------------------------------------------------- pagina Contato

        private FrameworkElement _PaginaContato()
        {
            // Contact page: four channel cards in a row, then an opening-hours card.
            StackPanel raiz = new StackPanel();
            Grid canais = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            _Nomear(canais, "supCanais");
            // Seven columns: star-width cards at 0, 2, 4 and 6 with 12px gaps at 1, 3 and 5; the
            // calls below use the even indices.
            for (int i = 0; i < 4; i++)
            {
                if (i > 0) canais.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
                canais.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
            _AddCanal(canais, 0, "whatsapp", CentralIcones.Contato, "WhatsApp", "Grupo com a equipe e outros usuários.", "Entrar no grupo", URL_WHATSAPP);
            _AddCanal(canais, 2, "email", CentralIcones.Email, "E-mail", "suporte@suporte-plugin.example", "Enviar e-mail", URL_EMAIL);
            _AddCanal(canais, 4, "instagram", CentralIcones.Insta, "Instagram", "Dicas e lançamentos.", "Abrir perfil", URL_INSTAGRAM);
            _AddCanal(canais, 6, "site", CentralIcones.Site, "Site oficial", "suporte-plugin.example", "Abrir site", URL_SITE);
            raiz.Children.Add(canais);
            Border horario = new Border
            {
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(18, 14, 18, 14),
            };
            _Nomear(horario, "supHorario");
            Grid linha = new Grid();
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            FrameworkElement relogio = CentralVisual.Icone(CentralIcones.Relogio, CentralVisual.TintaTonal, 20);
            relogio.VerticalAlignment = VerticalAlignment.Center;
            linha.Children.Add(relogio);
            // Built directly so that two runs can use different weights: the hours in semibold
            // title colour, the rest in body colour.
            TextBlock horarioTexto = new TextBlock
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0),
            };
            horarioTexto.Inlines.Add(new Run("Segunda a sexta, das 8h às 18h.") { FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush });
            horarioTexto.Inlines.Add(new Run(" WhatsApp direto: +55 00 5555-0100."));
            Grid.SetColumn(horarioTexto, 1);
            linha.Children.Add(horarioTexto);
            horario.Child = linha;
            raiz.Children.Add(horario);
            return raiz;
        }

        /// <summary>
        /// Builds one channel card: round icon, title, a wrapped subtitle with a minimum height so
        /// the action chips line up across cards, and the action chip. Clicking anywhere on the
        /// card opens the URL.
        /// </summary>
        private void _AddCanal(Grid canais, int coluna, string id, Geometry icone, string titulo, string sub, string acao, string url)
        {
            Border caixa = new Border
            {
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(18, 18, 18, 18),
            };
            _Nomear(caixa, "supCanal_" + id);
            StackPanel coluna2 = new StackPanel();
            caixa.Child = coluna2;
            coluna2.Children.Add(new Border
            {
                Width = 42, Height = 42, CornerRadius = new CornerRadius(21),
                Background = ArtemisTheme.NavAtivoFundoBrush,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 12),
                Child = _Centro(CentralVisual.Icone(icone, CentralVisual.TintaTonal, 22)),
            });
            coluna2.Children.Add(CentralVisual.Texto(titulo, 16, ArtemisTheme.TextoTituloBrush, FontWeights.SemiBold, false));
            TextBlock subtitulo = CentralVisual.Texto(sub, 12.5, ArtemisTheme.TextoDicaBrush, FontWeights.Normal, true);
            subtitulo.MinHeight = 34;
            subtitulo.Margin = new Thickness(0, 6, 0, 0);
            coluna2.Children.Add(subtitulo);
            coluna2.Children.Add(new Border
            {
                Background = ArtemisTheme.NavAtivoFundoBrush,
                BorderBrush = CentralVisual.Tom(CentralVisual.TintaTonal, 0.30),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 12, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = CentralVisual.Texto(acao, 12.5, CentralVisual.TintaTonal, FontWeights.SemiBold, false),
            });
            CentralVisual.Clique(caixa, () => AbrirUrl(url), true);
            Grid.SetColumn(caixa, coluna);
            canais.Children.Add(caixa);
        }

        // No teste guarda o endereço em vez de abrir o navegador.
        public static void AbrirUrl(string url)
        {
            // When the recording list is set, the URL is only appended and nothing is launched.
            if (_urlsTeste != null) { _urlsTeste.Add(url); return; }
            try
            {
                // UseShellExecute hands the URL to the shell, so the default browser or mail
                // client handles it; failures are logged, not thrown.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
                Log("canal: " + url);
            }
            catch (Exception e) { Log("canal falhou: " + url + " - " + e.Message); }
        }

        // ------------------------------------------------------------- pagina Resultados

        private FrameworkElement _PaginaResultados(string q, ResultadoBusca r)
        {
            // The results view is built anew for every query and shown in place of the page.
            StackPanel raiz = new StackPanel();
            _Nomear(raiz, "supResultados");
            // A null Achados counts as no matches.
            List<ItemBusca> lista = r.Achados ?? new List<ItemBusca>();
            bool ausentes = r.Ausentes != null && r.Ausentes.Count > 0;
            // No matches: a message quoting the trimmed query with four suggested words, a contact
            // button and the map row. It returns early, so _abrirPrimeiro stays null.
            if (lista.Count == 0)
            {
                StackPanel vazio = new StackPanel { Margin = new Thickness(0, 30, 0, 30), HorizontalAlignment = HorizontalAlignment.Center };
                TextBlock frase = new TextBlock
                {
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 13.5,
                    Foreground = ArtemisTheme.TextoCabecalhoSubBrush,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                };
                frase.Inlines.Add(new Run("Não achei “" + q.Trim() + "”. Tente uma palavra só: "));
                string[] sugestoes = { "tubo", "acessório", "PDF", "IFC" };
                for (int i = 0; i < sugestoes.Length; i++)
                {
                    if (i > 0) frase.Inlines.Add(new Run(", "));
                    frase.Inlines.Add(new Run(sugestoes[i]) { FontWeight = FontWeights.SemiBold });
                }
                frase.Inlines.Add(new Run("."));
                vazio.Children.Add(frase);
                Border botao = _BotaoContato();
                botao.HorizontalAlignment = HorizontalAlignment.Center;
                botao.Margin = new Thickness(0, 10, 0, 0);
                vazio.Children.Add(botao);
                raiz.Children.Add(vazio);
                raiz.Children.Add(_LinhaMapa());
                return raiz;
            }
            // Missing words or partial matching both put the map row first. Missing words then add
            // a warning that names them; partial matching alone adds a label instead. Full matches
            // show only the rows.
            if (ausentes || r.Parcial) raiz.Children.Add(_LinhaMapa());
            if (ausentes) raiz.Children.Add(_Aviso(r.Ausentes));
            else if (r.Parcial) raiz.Children.Add(CentralVisual.Rotulo("O que chega mais perto", new Thickness(0, 0, 0, 8)));
            for (int i = 0; i < lista.Count; i++)
            {
                ItemBusca it = lista[i];
                Action acao = _AcaoDo(it);
                Border caixa = _Linha();
                caixa.Margin = new Thickness(0, 0, 0, 8);
                _Nomear(caixa, "supRes_" + i);
                Grid layout = (Grid)caixa.Child;
                layout.Children.Add(_SeloDo(it.Tipo));
                // The result's terms are highlighted in each title with the warning background
                // brush.
                layout.Children.Add(_TextoDaLinha(it.Titulo, it.Sub, r.Termos, ArtemisTheme.AvisoFundoBrush));
                CentralVisual.Clique(caixa, acao, true);
                raiz.Children.Add(caixa);
                // The first row's action is the one Enter runs.
                if (i == 0) _abrirPrimeiro = acao;
            }
            return raiz;
        }

        /// <summary>
        /// Chooses an action per result type: receita opens the owning tutorial at the chapter, or
        /// goes through AbrirReceita when no tutorial id is set; passo also passes the step index;
        /// any other type opens the tutorial alone.
        /// </summary>
        private Action _AcaoDo(ItemBusca it)
        {
            if (it.Tipo == "receita") return () =>
            {
                if (!string.IsNullOrEmpty(it.TutId)) AbrirTutorial(it.TutId, it.CapId);
                else AbrirReceita(it.CapId);
            };
            if (it.Tipo == "passo") return () => AbrirTutorial(it.TutId, it.CapId, it.PassoIndice);
            return () => AbrirTutorial(it.TutId);
        }

        private static Border _SeloDo(string tipo)
        {
            // Selo de categoria do resultado.
            if (tipo == "receita") return CentralVisual.Selo("COMO FAZER", ArtemisTheme.NavAtivoFundoBrush, CentralVisual.TintaTonal);
            if (tipo == "passo") return CentralVisual.Selo("PASSO", ArtemisTheme.FundoJanelaBrush, ArtemisTheme.TextoCabecalhoSubBrush);
            // Any other type, null included, gets the TUTORIAL badge.
            return CentralVisual.Selo("TUTORIAL", ArtemisTheme.BotaoPrimarioBrush, ArtemisTheme.TextoSobreAcentoBrush);
        }

        /// <summary>
        /// Map row: opens the RECEITA_MAPA recipe through AbrirReceita, which resolves the tutorial
        /// that owns it.
        /// </summary>
        private Border _LinhaMapa()
        {
            Border caixa = _Linha();
            caixa.Margin = new Thickness(0, 0, 0, 8);
            _Nomear(caixa, "supMapa");
            Grid layout = (Grid)caixa.Child;
            layout.Children.Add(CentralVisual.Selo("MAPA", ArtemisTheme.NavAtivoFundoBrush, CentralVisual.TintaTonal));
            layout.Children.Add(_TextoDaLinha("Não sabe qual botão faz isso?", "Veja qual botão faz cada entrega do projeto", null, null));
            CentralVisual.Clique(caixa, () => AbrirReceita(RECEITA_MAPA), true);
            return caixa;
        }

        /// <summary>
        /// Warning that lists each missing word in semibold, separated by commas, followed by a
        /// contact button.
        /// </summary>
        private Border _Aviso(IList<string> ausentes)
        {
            var caixa = new Border
            {
                Background = ArtemisTheme.AvisoFundoBrush,
                BorderBrush = CentralVisual.Tom(ArtemisTheme.AvisoTextoBrush, 0.25),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 10),
            };
            _Nomear(caixa, "supAviso");
            var coluna = new StackPanel();
            var frase = new TextBlock
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                TextWrapping = TextWrapping.Wrap,
            };
            frase.Inlines.Add(new Run("Não há tutorial sobre "));
            for (int i = 0; i < ausentes.Count; i++)
            {
                if (i > 0) frase.Inlines.Add(new Run(", "));
                frase.Inlines.Add(new Run(ausentes[i]) { FontWeight = FontWeights.SemiBold });
            }
            frase.Inlines.Add(new Run(". O que chega mais perto está abaixo."));
            coluna.Children.Add(frase);
            Border botao = _BotaoContato();
            botao.HorizontalAlignment = HorizontalAlignment.Left;
            botao.Margin = new Thickness(0, 10, 0, 0);
            coluna.Children.Add(botao);
            caixa.Child = coluna;
            return caixa;
        }

        /// <summary>
        /// Row that switches to the contact page; MostrarPagina also clears any search, so it works
        /// from the results view. Each call registers supIrContato again, so FindName returns the
        /// most recent one.
        /// </summary>
        private Border _BotaoContato()
        {
            Border caixa = _Linha();
            _Nomear(caixa, "supIrContato");
            Grid linha = (Grid)caixa.Child;
            linha.Children.Add(_Pastilha(CentralIcones.Contato, 16));
            linha.Children.Add(_TextoDaLinha("Falar com a equipe", "WhatsApp, e-mail, Instagram ou site", null, null));
            CentralVisual.Clique(caixa, () => MostrarPagina(PAG_CONTATO), true);
            return caixa;
        }

        public bool FoiMostrada { get; private set; }
        public string PaginaAtual { get { return _pagina; } }
        /// <summary>
        /// Whitespace-only text does not count as a search.
        /// </summary>
        public bool EmPesquisa { get { return _busca != null && !string.IsNullOrWhiteSpace(_busca.Text); } }
        public TextBox CaixaPesquisa { get { return _busca; } }
        public ScrollViewer Rolagem { get { return _rolagem; } }
        public TutoriaisDados Dados { get { return _dados; } }
        public bool TemDados { get { return _temDados; } }

        /// <summary>
        /// UltimaAbertura records tutorial|chapter|step of the last attempt, for example cv||-1 for
        /// a bare tutorial. Aberturas counts attempts, including ones where the viewer failed.
        /// </summary>
        public string UltimaAbertura { get; private set; }
        public FimDoTutorial? UltimoRetorno { get; private set; }
        public int Aberturas { get; private set; }

        public ResultadoBusca UltimoResultado { get { return _ultimoResultado; } }

        /// <summary>
        /// Skips the centring in OnSourceInitialized.
        /// </summary>
        private static bool _semCentralizar;
        // Ganchos de teste: resultados de busca e retorno do visualizador forçados.
        private static Dictionary<string, ResultadoBusca> _resultadosTeste;
        /// <summary>
        /// When _retornoTeste holds a FimDoTutorial, AbrirTutorial returns it without opening the
        /// viewer, and _pedidaTeste replaces the destination the viewer would request.
        /// </summary>
        private static object _retornoTeste;
        private static string _pedidaTeste;

        // Enter na caixa abre o primeiro resultado.
        public void AbrirPrimeiroResultado()
        {
            // Copied to a local before the null check; errors thrown by the action are logged.
            Action acao = _abrirPrimeiro;
            if (acao == null) return;
            try { acao(); } catch (Exception ex) { Log("Enter: " + ex.Message); }
        }

        /// <summary>
        /// Window-level PreviewKeyDown handler, so the shortcuts work wherever focus is.
        /// </summary>
        private void _AoTeclar(object s, KeyEventArgs e)
        {
            if (TratarTecla(e.Key, Keyboard.Modifiers)) e.Handled = true;
        }

        // Atalhos da janela. Ctrl+K leva ao campo de busca; Esc limpa a busca, ou fecha quando
        // já está vazia.
        public bool TratarTecla(Key tecla, ModifierKeys mod)
        {
            // The Control test uses a mask, so Ctrl+Shift+K also matches.
            if (tecla == Key.K && (mod & ModifierKeys.Control) == ModifierKeys.Control) { FocarPesquisa(); return true; }
            if (tecla == Key.Escape)
            {
                // Esc with any text, even spaces, only clears the box and refocuses it; a second
                // Esc closes the window. Both cases report the key as handled.
                if (!string.IsNullOrEmpty(_busca.Text)) { _busca.Text = ""; FocarPesquisa(); return true; }
                Log("Esc: fecha");
                Close();
                return true;
            }
            // Other keys continue through normal handling.
            return false;
        }

        // Abre um tutorial no TutorialViewer, sobre a central. Devolve como a pessoa fechou o
        // visualizador ("Fechou", "VoltarAoSuporte", "UsarAgora").
        public FimDoTutorial AbrirTutorial(string tutId, string capId = null, int passoIndice = -1)
        {
            // An empty id, or a call made while another is still in progress, returns Fechou with
            // nothing opened and no counters changed.
            if (_abrindo || string.IsNullOrEmpty(tutId)) return FimDoTutorial.Fechou;
            _abrindo = true;
            FimDoTutorial retorno = FimDoTutorial.Fechou;
            UltimaAbertura = tutId + "|" + capId + "|" + passoIndice;
            Aberturas++;
            try
            {
                object r = _retornoTeste;
                // A forced return skips the viewer; otherwise the viewer opens over this window
                // with the shared data. Any exception becomes Fechou.
                if (r is FimDoTutorial f) { retorno = f; }
                else retorno = TutorialViewer.Abrir(this, _dados, tutId, capId, passoIndice);
            }
            catch (Exception ex)
            {
                Log("visualizador falhou (" + UltimaAbertura + "): " + ex.GetType().Name + ": " + ex.Message);
                retorno = FimDoTutorial.Fechou;
            }
            // The guard is cleared before the return value is acted on.
            _abrindo = false;
            UltimoRetorno = retorno;
            Log("tutorial " + UltimaAbertura + " -> " + retorno);
            // UsarAgora closes the window at once, without repainting marks or navigating.
            if (retorno == FimDoTutorial.UsarAgora) { Close(); return retorno; }
            // Otherwise completion may have changed while the viewer was open, so the trail and
            // seals are refreshed.
            try { AtualizarMarcas(); }
            catch (Exception ex) { Log("marcas: " + ex.Message); }
            // Retorno pedido ao suporte: a central vai ao lugar que o visualizador pediu.
            if (retorno == FimDoTutorial.VoltarAoSuporte)
            {
                // With a forced return, the forced destination is used instead of
                // TutorialViewer.CentralPedida.
                string pedida = _retornoTeste is FimDoTutorial ? _pedidaTeste : TutorialViewer.CentralPedida;
                try { IrPara(pedida); } catch (Exception ex) { Log("voltar ao suporte (" + pedida + "): " + ex.Message); }
            }
            return retorno;
        }

        // Leva a central ao que o tutorial aberto pediu ao fechar: uma página, a receita na
        // página Como fazer ou o cartão do tutorial.
        public void IrPara(string pedida)
        {
            // An empty value does nothing, and a page key just switches page. Any other value is
            // treated as a tutorial id: the Como page when the data has recipes for it, Tutoriais
            // otherwise. The matching label or card is then looked up by its registered name.
            if (string.IsNullOrEmpty(pedida)) return;
            if (pedida == PAG_TUTORIAIS || pedida == PAG_COMO || pedida == PAG_CONTATO) { MostrarPagina(pedida); return; }
            bool ehReceita = _temDados && _dados.Receitas.Any(r => r.TutId == pedida);
            MostrarPagina(ehReceita ? PAG_COMO : PAG_TUTORIAIS);
            // Mesmo nome que _Nomear registrou.
            FrameworkElement alvo = FindName(NomeValido((ehReceita ? "supComo_" : "supCartao_") + pedida)) as FrameworkElement;
            // An unknown id leaves the page switched but does not scroll.
            if (alvo == null) return;
            // O layout da página nova só se acerta depois da passada de layout.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                try
                {
                    // Scrolls to the target's top relative to the viewer, added to the current
                    // offset, minus 4px of spacing, clamped at 0. Example: offset 0 with the
                    // target at 320 scrolls to 316.
                    System.Windows.Point p = alvo.TransformToAncestor(_rolagem).Transform(new System.Windows.Point(0, 0));
                    _rolagem.ScrollToVerticalOffset(Math.Max(0, _rolagem.VerticalOffset + p.Y - 4));
                }
                catch (Exception ex) { Log("rolar até " + pedida + ": " + ex.Message); }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
            Log("voltou ao suporte: " + pedida);
        }

        // Abre a receita pelo tutorial dono dela; receitas "sup-" sem dono caem no tutorial "sup".
        public FimDoTutorial AbrirReceita(string capId)
        {
            // The owner comes from the chapter table when the data has the chapter. Otherwise ids
            // starting with sup- map to tutorial sup, and any other id leaves tid null, so
            // AbrirTutorial returns Fechou without opening. Example: RECEITA_MAPA with no chapter
            // entry opens sup at that chapter.
            Capitulo c = null;
            if (_dados != null && capId != null) _dados.Capitulos.TryGetValue(capId, out c);
            string tid = c != null ? c.TutId : null;
            if (tid == null) tid = capId != null && capId.StartsWith("sup-", StringComparison.Ordinal) ? "sup" : null;
            return AbrirTutorial(tid, capId);
        }

        // Registra o nome no escopo da janela para o FindName achar.
        private void _Nomear(FrameworkElement el, string nome)
        {
            // The name is sanitized first, so the stored key matches the lookups IrPara builds
            // through NomeValido. Any existing registration under the same name is removed first,
            // because RegisterName rejects duplicates, so the latest element wins; failures are
            // swallowed.
            nome = NomeValido(nome);
            try { if (FindName(nome) != null) UnregisterName(nome); } catch { }
            el.Name = nome;
            try { RegisterName(nome, el); } catch { }
        }

        // Chave válida de FindName: só letras, dígitos e '_'; '-' vira '_'.
        public static string NomeValido(string s)
        {
            // Keeps letters and digits (per char.IsLetterOrDigit, so accented letters too) and
            // underscores, maps '-' to '_', and drops everything else. Examples:
            // supCartao_sup-r-entregas becomes supCartao_sup_r_entregas, a b.c becomes abc, and
            // null or fully dropped input becomes _.
            var sb = new System.Text.StringBuilder();
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (char.IsLetterOrDigit(c) || c == '_') sb.Append(c);
                else if (c == '-') sb.Append('_');
            }
            return sb.Length > 0 ? sb.ToString() : "_";
        }

        // Diagnóstico em arquivo, só quando a saída de dados está ligada.
        private static string _logTeste;
        internal static void Log(string msg)
        {
            try
            {
                // Nothing is written unless SaidaDeDados.Ligada is true. The default file is
                // Artemis\suporte_diag.log under the roaming application data folder, or _logTeste
                // when set. Each line is a millisecond timestamp, two spaces and the message, and
                // any I/O error is swallowed.
                if (!SaidaDeDados.Ligada) return;
                string lp = _logTeste ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "suporte_diag.log");
                Directory.CreateDirectory(Path.GetDirectoryName(lp));
                File.AppendAllText(lp, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + msg + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Parts of one rail item that _PintarNav repaints.
        /// </summary>
        private sealed class ItemNav
        {
            public Border Fundo;
            public System.Windows.Shapes.Path Traco;
            public TextBlock Texto;
        }
    }
}
