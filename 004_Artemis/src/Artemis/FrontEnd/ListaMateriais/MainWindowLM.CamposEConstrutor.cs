// MainWindow de Lista de Materiais - peça principal: campos, construção da janela, seção Níveis e seletor de formato

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.Shared;
using ComprasDoMeuJeito;
using Grid = System.Windows.Controls.Grid;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Artemis.FrontEnd.ListaMateriais
{
    public partial class MainWindowLM
    {
        // ── Revit ──
        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        private readonly DimensionamentoHidraulico.ArtemisRequestHandler _handler = new DimensionamentoHidraulico.ArtemisRequestHandler();
        private readonly ExternalEvent _exEvent;

        // ── Janela ──
        private readonly Window _window;
        private Window _win { get { return _window; } }
        private Border _rootBorder;
        private Grid _mainGrid, _rightGrid, _conteudoPrincipal;
        private FrameworkElement _compactButtons;
        private Canvas _ledCanvas, _canvasDiagrama;
        private bool _isCompact;
        private string _secaoAtual = "Niveis";
        private Border _navNiveis, _navConfig;
        private TextBlock _icoNiveis, _lblNiveis, _icoConfig, _lblConfig, _lblStatus;
        private Rectangle _accNiveis, _accConfig;
        private Button btnSalvar;

        // ── Seção Níveis ──
        private UIElement _secaoNiveis;
        private ListBox _lstNiveis;
        private List<NivelNode> _listaNodes = new List<NivelNode>();
        private System.Windows.Threading.DispatcherTimer _toggleTimer;
        private ControlTemplate _tplNivel, _tplPill;
        private static BitmapSource _predioFull, _corteFull;
        private ScrollViewer _previaScroll, _lblScroll;
        private Grid _previaHost, _lblHost, _bldHost;
        private ScrollBar _hbar;
        private FrameworkElement _toggleEscalaHost;
        private bool _previaGlobal = true;
        private Border _segGlobal, _segLocal;

        // ── Seção Config ──
        private ListaMateriaisCore.ListaMateriaisConfig _cfgLM;
        private List<CheckBox> _checksVinc;
        private ListaMateriaisCore.NomesDicionario nd = new ListaMateriaisCore.NomesDicionario();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetDoubleClickTime();

        public MainWindowLM(UIApplication app)
        {
            _uidoc = app.ActiveUIDocument;
            _doc = _uidoc.Document;
            // ExternalEvent.Create is valid only inside a Revit API context, so this constructor
            // must run in one.
            _exEvent = ExternalEvent.Create(_handler);
            // The levels are read before any UI is built, because _BuildNiveis fills the list from
            // _listaNodes.
            _listaNodes = _LerPavimentos(_doc);

            _window = new Window
            {
                Title = "RaltaTix - Lista de Materiais",
                Width = 1100, Height = 700,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Background = ArtemisTheme.FundoJanelaBrush
            };
            // A Window built in code has no name scope. Without this, the RegisterName calls below
            // have nowhere to register.
            NameScope.SetNameScope(_window, new NameScope());
            _mainGrid = new Grid();
            // The sidebar column is fixed at 96 and the content takes the rest.
            _mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            _mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Barra lateral: logo + blocos de navegação (procurados por nome).
            var logoGrid = new Grid { Width = 54, Height = 54, Margin = new Thickness(0, 18, 0, 18) };
            var navHost = new StackPanel();
            _window.RegisterName("sidebarLogoGrid", logoGrid);
            _window.RegisterName("navHost", navHost);
            var sidebar = new StackPanel();
            sidebar.Children.Add(logoGrid);
            sidebar.Children.Add(navHost);
            _mainGrid.Children.Add(new Border { Background = ArtemisTheme.SidebarBrush, Child = sidebar });

            // Lado direito: cabeçalho, conteúdo da seção, rodapé.
            _rightGrid = new Grid();
            // The header is fixed at 54 and the footer at 50, and the section content fills the
            // middle row.
            _rightGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(54) });
            _rightGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            _rightGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });
            var cabecalho = new DockPanel { Margin = new Thickness(22, 0, 14, 0), LastChildFill = false };
            var ajuda = _BotaoAjudaLM(() => TutoriaisGancho.Ajuda(_window, "lm"));
            DockPanel.SetDock(ajuda, Dock.Right);
            cabecalho.Children.Add(ajuda);
            cabecalho.Children.Add(new TextBlock { Text = "Lista de Materiais", FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush, VerticalAlignment = VerticalAlignment.Center });
            _rightGrid.Children.Add(new Border { Background = ArtemisTheme.CabecalhoBrush, Child = cabecalho });
            _conteudoPrincipal = new Grid { Background = ArtemisTheme.FundoConteudoBrush };
            Grid.SetRow(_conteudoPrincipal, 1);
            _rightGrid.Children.Add(_conteudoPrincipal);
            var rodape = new Border();
            Grid.SetRow(rodape, 2);
            _rightGrid.Children.Add(rodape);
            _BuildFooterLM(rodape);
            Grid.SetColumn(_rightGrid, 1);
            _mainGrid.Children.Add(_rightGrid);

            _rootBorder = new Border { Child = _mainGrid };
            _window.Content = _rootBorder;
            // The tiles and logo are found by the registered names, so this has to run after
            // RegisterName and after Content is set.
            _BuildSidebarTiles();
            _CarregarLogoSidebar();
            // The window opens on Niveis, which matches the _secaoAtual default.
            _TrocarSecao("Niveis");
            // Configurações mexidas sem gravar (modos, layout) ficam gravadas ao fechar.
            _window.Closing += (s, e) => SalvarConfigLm();
        }

        /// <summary>Mostra a janela (não modal: a geração roda pelo ExternalEvent) com o Revit como dono.</summary>
        public void Mostrar()
        {
            DonoRevit.Garantir(_window);
            _window.Show();
        }

        /// <summary>Um pavimento por nível, do mais alto ao mais baixo; o de cima fecha com 3 m.</summary>
        private static List<NivelNode> _LerPavimentos(Document doc)
        {
            // Sorted ascending and then walked from the end, so the list runs top to bottom and
            // each level's top is the next level's elevation. A model without levels gives an
            // empty list.
            var niveis = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
            var nodes = new List<NivelNode>();
            for (int i = niveis.Count - 1; i >= 0; i--)
            {
                double zMin = niveis[i].Elevation;
                // Elevations are in feet, so 3 m is 3/0.3048 ≈ 9.84 ft. A top level at 30 ft
                // closes at 39.84 ft.
                double zMax = i + 1 < niveis.Count ? niveis[i + 1].Elevation : zMin + 3.0 / 0.3048;
                nodes.Add(new NivelNode
                {
                    Name = niveis[i].Name, Elevation = zMin, Id = niveis[i].Id,
                    Bounds = new List<NativeBound> { new NativeBound { Level = niveis[i], ZMin = zMin, ZMax = zMax } }
                });
            }
            return nodes;
        }

        private static string _NomeNivelSeguro(NativeBound b)
        {
            // Reading the name can throw, so any failure falls back to a name built from the
            // elevation.
            try { if (b?.Level != null && !string.IsNullOrWhiteSpace(b.Level.Name)) return b.Level.Name; } catch { }
            // ZMin in feet is converted to metres with a pt-BR decimal comma. 10 ft gives "Nivel
            // 3,05 m", and a null bound gives "Nivel 0,00 m".
            return "Nivel " + ((b != null ? b.ZMin : 0) * 0.3048).ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + " m";
        }

        private static Autodesk.Revit.DB.BuiltInCategory[] _MontarCats()
        {
            // A new array is built on every call, so callers may change their copy.
            return new[]
            {
                BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory,
                BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_MechanicalEquipment
            };
        }

        private static void _LogErroLM(Exception ex)
        {
            // Appends to a file in the temp folder using the sortable "s" timestamp. Any failure
            // is swallowed, so logging never throws.
            try { File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Artemis_LM_erro.txt"), DateTime.Now.ToString("s") + "  " + ex + Environment.NewLine); } catch { }
        }

        private void SalvarConfigLm()
        {
            // Before the config is loaded there is nothing to save.
            if (_cfgLM == null) return;
            // Each check's Tag must be a string. When _checksVinc is null, the saved selection is
            // left untouched.
            if (_checksVinc != null) _cfgLM.VinculosSelecionados = _checksVinc.Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToList();
            // Save errors are logged, not thrown, so closing the window or opening the format
            // picker is never blocked.
            try { ListaMateriaisCore.ListaMateriaisConfigManager.Salvar(_cfgLM); } catch (Exception ex) { _LogErroLM(ex); }
        }

        // Seção "Niveis": lista de pavimentos (marcar, agrupar, desagrupar) e o diagrama ao lado.
        // Montada uma vez: trocar de seção e voltar mantém marcações e grupos.
        private UIElement _BuildNiveis()
        {
            // Built once and cached, so leaving and returning to the section keeps its marks and
            // groups.
            if (_secaoNiveis != null) return _secaoNiveis;
            var grid = new Grid { Margin = new Thickness(22, 14, 22, 14) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });

            // Esquerda: pavimentos
            var esq = new DockPanel { Margin = new Thickness(0, 0, 14, 0) };
            var topo = new StackPanel();
            topo.Children.Add(_HeaderSecao(0xE81E, "Pavimentos"));
            var ferramentas = new WrapPanel { Margin = new Thickness(0, 10, 0, 10) };
            var btnAgrupar = _PillTool(0xE8C1, "Agrupar");
            var btnDesagrupar = _PillTool(0xE8C6, "Desagrupar");
            btnAgrupar.Click += BtnAgrupar_Click;
            btnDesagrupar.Click += BtnDesagrupar_Click;
            btnDesagrupar.Margin = new Thickness(8, 0, 0, 0);
            ferramentas.Children.Add(btnAgrupar);
            ferramentas.Children.Add(btnDesagrupar);
            topo.Children.Add(ferramentas);
            DockPanel.SetDock(topo, Dock.Top);
            esq.Children.Add(topo);
            // Extended selection lets several levels be picked at once for Agrupar.
            _lstNiveis = new ListBox { SelectionMode = SelectionMode.Extended, BorderThickness = new Thickness(0), Background = Brushes.Transparent, HorizontalContentAlignment = HorizontalAlignment.Stretch };
            ScrollViewer.SetHorizontalScrollBarVisibility(_lstNiveis, ScrollBarVisibility.Disabled);
            esq.Children.Add(_lstNiveis);
            grid.Children.Add(esq);
            // The loop runs over a copy, so it is unaffected if _AddNodeToList changes
            // _listaNodes.
            foreach (NivelNode n in _listaNodes.ToList()) _AddNodeToList(n);

            // Direita: diagrama (rótulos | fatias do prédio), barra horizontal dos rótulos e escala Global/Local
            var dir = new DockPanel();
            var cab = _HeaderSecao(0xE9D2, "Diagrama dos pavimentos");
            DockPanel.SetDock(cab, Dock.Top);
            dir.Children.Add(cab);
            _toggleEscalaHost = _BuildToggleEscala();
            DockPanel.SetDock(_toggleEscalaHost, Dock.Bottom);
            dir.Children.Add(_toggleEscalaHost);
            _hbar = new ScrollBar { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed };
            // The label scroller's own bar is hidden, so this bar is the only way to scroll the
            // labels sideways.
            _hbar.Scroll += (s, e) => _lblScroll?.ScrollToHorizontalOffset(_hbar.Value);
            DockPanel.SetDock(_hbar, Dock.Bottom);
            dir.Children.Add(_hbar);
            _previaHost = new Grid();
            _previaHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _previaHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _lblHost = new Grid();
            _lblScroll = new ScrollViewer { Content = _lblHost, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
            // Keeps the bar in step when the label offset or extent changes by other means.
            _lblScroll.ScrollChanged += (s, e) => _SyncHBar();
            _bldHost = new Grid { ClipToBounds = true };
            Grid.SetColumn(_bldHost, 1);
            _previaHost.Children.Add(_lblScroll);
            _previaHost.Children.Add(_bldHost);
            _previaScroll = new ScrollViewer { Content = _previaHost, Margin = new Thickness(0, 10, 0, 0) };
            // The diagram is redrawn on every size change of the preview area.
            _previaScroll.SizeChanged += (s, e) => _AtualizarDiagrama();
            dir.Children.Add(_previaScroll);
            Grid.SetColumn(dir, 1);
            grid.Children.Add(dir);

            // Draws the diagram once up front, before any SizeChanged event fires.
            _AtualizarDiagrama();
            _secaoNiveis = grid;
            return grid;
        }

        // "Gerar Lista": escolher PDF, Excel ou os dois, e gerar.
        private void _AbrirSeletorFormato()
        {
            // Current selections are saved before the dialog, so they persist even if it is
            // cancelled.
            SalvarConfigLm();
            var dlg = new Window
            {
                Title = "Gerar Lista de Materiais", Width = 720, Height = 380, Owner = _window, ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = ArtemisTheme.FundoConteudoBrush
            };
            // Item1 is the badge, Item2 the title, Item3 the subtitle, Item4 the colour, Item5 the
            // PDF flag and Item6 the Excel flag.
            var opcoes = new[] { Tuple.Create("PDF", "PDF", "Relatorio pronto para imprimir", "#DC2626", true, false),
                                 Tuple.Create("XLS", "Excel", "Planilha para editar e orcar", "#16A34A", false, true),
                                 Tuple.Create("+", "PDF + Excel", "Os dois arquivos de uma vez", "#3B82F6", true, true) };
            var cards = new Border[3];
            var radios = new Border[3];
            // Starts on PDF, which matches the card painted as selected below.
            int escolhido = 0;
            var linha = new UniformGrid { Columns = 3, Margin = new Thickness(18) };
            for (int i = 0; i < 3; i++)
            {
                int k = i;
                cards[i] = _CardFormato(opcoes[i].Item1, opcoes[i].Item2, opcoes[i].Item3, opcoes[i].Item4, out radios[i]);
                cards[i].Margin = new Thickness(6);
                cards[i].MouseLeftButtonDown += (s, e) =>
                {
                    escolhido = k;
                    for (int j = 0; j < 3; j++) _PintarCardSel(cards[j], radios[j], opcoes[j].Item4, j == k);
                    // A double-click both selects the card and confirms.
                    if (e.ClickCount >= 2) dlg.DialogResult = true;
                };
                linha.Children.Add(cards[i]);
            }
            _PintarCardSel(cards[0], radios[0], opcoes[0].Item4, true);
            var gerar = _BotaoBorda("Gerar", true, null);
            gerar.HorizontalAlignment = HorizontalAlignment.Right;
            gerar.Margin = new Thickness(0, 0, 24, 18);
            // Click is hooked only when _BotaoBorda wraps a Button. Otherwise only a card
            // double-click can confirm.
            if (gerar.Child is Button gb) gb.Click += (s, e) => dlg.DialogResult = true;
            var corpo = new DockPanel();
            DockPanel.SetDock(gerar, Dock.Bottom);
            corpo.Children.Add(gerar);
            corpo.Children.Add(linha);
            dlg.Content = corpo;
            // Closing without confirming generates nothing.
            if (dlg.ShowDialog() == true) _Gerar(opcoes[escolhido].Item5, opcoes[escolhido].Item6);
        }
    }
}
