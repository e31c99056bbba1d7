/*
 * Builds a borderless, rounded, themed export window in code, as a header, a tab bar, a body and a
 * footer stacked in a four-row grid. Subclasses supply the titles, the file extension, the
 * save-dialog filter, the export button colour and three export routines: by MEP system, by pipe
 * type and by pipe segment. The constructor builds the whole visual tree synchronously and then,
 * once the window has loaded, loads the data, fills the colour sources, renders the list and
 * updates the count, hiding the splash whether that work succeeds or fails. `_abaAtiva` holds the
 * selected tab and `_exportando` blocks tab switching and the help button while an export runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.Loader;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Artemis.Exportar.IFCColorido;
using Microsoft.Win32;
using WRCheckBox = System.Windows.Controls.CheckBox;
using WRPanel = System.Windows.Controls.Panel;
using Grid = System.Windows.Controls.Grid;
using View3D = Autodesk.Revit.DB.View3D;

namespace Artemis.FrontEnd.Exportar;

public abstract partial class ExportColoridoWindowBase : Window
{
    protected readonly Document _doc;
    protected readonly View3D? _view3D;
    private int _tubosSemSegmento = 0;
    private bool _erroDeColeta = false;
    private bool _suprimirReaplicacaoInicial = false;

    /// <summary>
    /// Selected tab index: 0 is by system, 1 by family and 2 by segment. The default of 0 matches
    /// tab 0, which is always created in the active style.
    /// </summary>
    private int _abaAtiva;
    /// <summary>
    /// The family and segment tab buttons, and their underlines, stay null when the matching
    /// `MostrarAba...` flag is false.
    /// </summary>
    private Button? _tabSistema, _tabFamilia, _tabSegmento;
    private Border? _tabSistemaUnderline, _tabFamiliaUnderline, _tabSegmentoUnderline;
    private StackPanel? _listaHost;

    protected abstract string TituloJanela { get; }
    protected abstract string SubtituloJanela { get; }
    protected abstract string ExtensaoArquivo { get; }
    protected abstract string FiltroSaveDialog { get; }
    protected abstract string HexCorBotaoExportar { get; }
    /// <summary>
    /// Export routines chosen by the active tab. Each receives the document, a view that may be
    /// null, the list for that tab, the target path and an optional log callback, and returns a
    /// bool.
    /// </summary>
    protected abstract bool ExecutarPorSistema(Document doc, View3D? view, List<SistemaInfo> sistemas,  string caminho, Action<string>? onLog);
    protected abstract bool ExecutarPorFamilia(Document doc, View3D? view, List<TipoTuboInfo>  tipos, string caminho, Action<string>? onLog);
    protected abstract bool ExecutarPorSegmento(Document doc, View3D? view, List<SegmentoTuboInfo> segmentos,
                                                string caminho, Action<string>? onLog);

    protected List<SistemaInfo>        _sistemas    = new();
    protected List<TipoTuboInfo>       _tipos       = new();
    protected List<SegmentoTuboInfo>   _segmentos   = new();
    /// <summary>
    /// Maps a long key to a checkbox. `IncluirVinculos` is false for an empty dictionary and true
    /// only when at least one of these boxes is checked.
    /// </summary>
    private readonly Dictionary<long, WRCheckBox>  _chkPorLink  = new();
    protected bool IncluirVinculos =>
        _chkPorLink is { Count: > 0 } && _chkPorLink.Values.Any(c => c?.IsChecked == true);

    /// <summary>
    /// Optional hooks with defaults: no IFC config button, QR code button shown, both extra tabs
    /// shown, no tutorial, and no summary or warning after export.
    /// </summary>
    protected virtual bool MostrarBotaoConfigIFC => false;
    protected virtual void OnAbrirConfigIFC() { }

    protected virtual bool MostrarBotaoQrCode => true;
    protected virtual bool MostrarAbaPorFamilia  => true;
    protected virtual bool MostrarAbaPorSegmento => true;

    protected virtual string? TutorialId => null;

    protected virtual string? ResumoPosExport() => null;
    protected virtual AvisoExportacao? AvisoPosExport() => null;

    private TextBox? _txtCaminho;
    private WRCheckBox? _chkAbrirPasta;
    private StackPanel? _stkVinculos;
    private TextBlock? _lblContagem;
    private TextBlock? _lblStatus;
    private Border? _chipFonteAtual;
    private TextBlock? _lblFonteAtual;
    private ProgressBar? _progressBar;
    private TextBlock? _txtEmDesenvolvimento;
    private ComboBox? _cboFonteCores;
    private Button? _btnImportarPerfil;
    private Button? _btnSalvarPreset;
    private Button? _btnExportarPreset;
    private StackPanel? _linhaGerirPreset;
    private Button? _btnRenomearPreset;
    private Button? _btnAtualizarPreset;
    private Button? _btnExcluirPreset;
    private Button? _btnExportar;
    private Button? _btnCancelar;
    private Button? _btnBrowse;

    private List<FonteCoresItem> _fontesCores = new();

    /// <summary>
    /// True while an export is in progress. `_TrocarAba` and the help button ignore clicks while it
    /// is set, and the close button clears it before closing.
    /// </summary>
    private bool _exportando = false;

    /// <summary>
    /// Static style caches, shared by every instance of any subclass.
    /// </summary>
    private static Style? _menuStyleCache;
    private static Style? _menuItemStyleCache;
    private static Style? _menuItemDestrutivoStyleCache;
    private static Style? _styleCheckboxModerno;
    private Border? _splashOverlay;

    protected ExportColoridoWindowBase(Document doc, View3D? view3D)
    {
        // A null document throws here, before any UI is built.
        _doc      = doc ?? throw new ArgumentNullException(nameof(doc));
        _view3D   = view3D;
        // The window is built inside the base constructor, so the abstract and virtual members it
        // reads, such as `TituloJanela` and `MostrarAbaPorFamilia`, run before the derived
        // constructor body. Their overrides must not rely on state that body sets.
        _MontarJanela();

        // Loading is queued at Background priority, which runs after WPF layout and render work.
        // This lets the built window and its splash appear before the heavier data collection
        // starts.
        Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                _CarregarDados();
                _PopularFontesCores(null, PresetsCores.LerUltimaFonte(), true);
                _RenderizarLista();
                _AtualizarContagem();
            }
            catch (Exception ex)
            {
                // The status label may not exist if building failed part way, so writing the error
                // message is guarded and any exception from it is swallowed.
                try
                {
                    if (_lblStatus is not null)
                        _lblStatus.Text = "Erro ao carregar: " + ex.Message;
                }
                catch { }
            }
            finally
            {
                // Runs on success and on failure, so the splash never stays over the window after
                // loading ends.
                _EsconderSplash();
            }
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void _MontarJanela()
    {
        Title               = this.TituloJanela;
        // The default size is 1320x800. Resizing cannot go below 1100x640.
        Width               = 1320;
        Height              = 800;
        MinWidth            = 1100;
        MinHeight           = 640;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // WPF allows a transparent window only with `WindowStyle.None`. Together with the
        // transparent background, this lets the outer border's 12-pixel rounded corners show
        // through.
        WindowStyle = WindowStyle.None;
        ResizeMode          = ResizeMode.CanResizeWithGrip;
        AllowsTransparency  = true;
        Background          = Brushes.Transparent;

        // Display text formatting, ClearType rendering and layout rounding keep small text and
        // one-pixel borders sharp.
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        FontFamily = new FontFamily("Inter, Segoe UI Variable Display, Segoe UI Variable, Segoe UI, Arial, sans-serif");
        
        // Resources are applied before any child element is created.
        _AplicarResources();

        Border outer = new()
        {
            CornerRadius = new(12)
,            Background = Artemis.FrontEnd.Shared.ArtemisTheme.FundoJanelaBrush
        ,            BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush
        ,            BorderThickness = new(1),
            ClipToBounds = true,
        };
        // Row 0 is the header (Auto), row 1 the tab bar (Auto), row 2 the body (Star, taking the
        // remaining height) and row 3 the footer (Auto).
        Grid root = new();
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });

        root.Children.Add(_BuildHeader());

        Border tabBar = _BuildTabBar();
        Grid.SetRow(tabBar, 1);
        root.Children.Add(tabBar);

        Grid body = _BuildBody();
        Grid.SetRow(body, 2);
        root.Children.Add(body);

        Border footer = _BuildFooter();
        Grid.SetRow(footer, 3);
        root.Children.Add(footer);

        outer.Child = root;
        Content = outer;
        // A `RectangleGeometry` has a fixed size, so the rounded clip is rebuilt on every size
        // change. A 1320x800 root gets a 1320x800 rectangle with radius 12, matching the outer
        // border.
        root.SizeChanged += (_, _) =>
        {
            root.Clip = new RectangleGeometry(new Rect(0, 0, root.ActualWidth, root.ActualHeight), 12, 12);
        };

        _MontarSplash();
    }

    private Border _BuildHeader()
    {
        // The header is fixed at 72 pixels, rounded only at the top corners and separated from the
        // tab bar by a one-pixel bottom line.
        Border header = new()
        {
            Background = Artemis.FrontEnd.Shared.ArtemisTheme.CabecalhoBrush,
            Padding = new Thickness(20, 0, 0, 0),
            CornerRadius = new(12, 12, 0, 0),
            ClipToBounds = true,
            Height = 72,
            BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.BordaSutilBrush,
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        // Three columns: the icon (Auto), the title text (Star) and the window buttons (Auto,
        // right-aligned).
        Grid g = new();
        g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        Border icon = new()
        {
            Width = 38, Height = 38,
            CornerRadius = new(9),
            Background = new SolidColorBrush(_Hex("#7355C8")),
            BorderThickness = new(0),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new(0, 0, 14, 0)
        };
        icon.Child = _BuildCuboStackIcon(Brushes.White, 22);
        Grid.SetColumn(icon, 0);
        g.Children.Add(icon);

        // Título + subtítulo empilhados.
        StackPanel txt = new() { VerticalAlignment = VerticalAlignment.Center };
        txt.Children.Add(new TextBlock
        {
            Text       = this.TituloJanela,
            Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush,
            FontSize   = 16,
            FontWeight = FontWeights.SemiBold
        });
        txt.Children.Add(new TextBlock
        {
            Text       = this.SubtituloJanela,
            Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush,
            FontSize   = 11,
            Margin     = new(0, 3, 0, 0)
        });
        Grid.SetColumn(txt, 1);
        g.Children.Add(txt);

        // Painel de botões de window: QR code + ajuda + minimizar + max + fechar.
        // QR Code é opcional.
        StackPanel controls = new() { Orientation = Orientation.Horizontal };
        controls.VerticalAlignment = VerticalAlignment.Top;

        // The QR code button is centred inside a 56-pixel-high cell, so it lines up with the
        // title-bar buttons, which are also 56 pixels high.
        if (MostrarBotaoQrCode)
        {
            Button btnQrCode = _BuildBotaoQrCode();
            btnQrCode.Margin = new Thickness(0, 12, 12, 12);
            btnQrCode.VerticalAlignment = VerticalAlignment.Center;
            btnQrCode.Click += (_, _) => _AbrirGerarQrCode();

            Grid qrCell = new() { Height = 56, VerticalAlignment = VerticalAlignment.Top };
            qrCell.Children.Add(btnQrCode);
            controls.Children.Add(qrCell);
        }

        // The help button appears only when a subclass returns a non-empty `TutorialId`, since the
        // default of null hides it.
        if (!string.IsNullOrEmpty(TutorialId))
        {
            Button btnAjuda = _CriarBotaoTitleBarVetor(Artemis.FrontEnd.Shared.TitleBarButtons.GeometriaAjuda());
            btnAjuda.Height    = 56;
            btnAjuda.Name      = "btnAjuda";
            btnAjuda.ToolTip   = "Tutoriais";
            btnAjuda.Focusable = false;
            btnAjuda.Click += (_, _) => { if (!_exportando) Artemis.FrontEnd.Shared.TutoriaisGancho.Ajuda(this, TutorialId); };
            controls.Children.Add(btnAjuda);
        }

        Button btnMinimize = _CriarBotaoTitleBarVetor(_GeomMinimizar());
        btnMinimize.Height = 56;
        btnMinimize.Click += (_, _) => WindowState = WindowState.Minimized;
        controls.Children.Add(btnMinimize);

        Button btnMax = _CriarBotaoTitleBarVetor(_GeomMaximizar());
        btnMax.Height = 56;
        // Toggles between maximized and normal. A minimized window is never in the maximized
        // state, so this branch sends it to maximized.
        btnMax.Click += (_, _) => WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
        controls.Children.Add(btnMax);

        Button btnClose = _CriarBotaoTitleBarVetor(_GeomFechar(), hoverVermelho: true);
        btnClose.Height = 56;
        btnClose.Click += (_, _) => { _exportando = false; Close(); };
        controls.Children.Add(btnClose);

        Grid.SetColumn(controls, 2);
        g.Children.Add(controls);

        header.Child = g;

        // Clicking on empty header space drags the borderless window. `DragMove` throws if the
        // left button is not actually held down, so that exception is swallowed.
        header.MouseLeftButtonDown += (_, e) =>
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                try { DragMove(); } catch { }
            }
        };

        Grid.SetRow(header, 0);
        return header;
    }

    private Border _BuildTabBar()
    {
        Border bar = new()
        {
            Background    = Artemis.FrontEnd.Shared.ArtemisTheme.FundoConteudoBrush,
            BorderBrush   = Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush,
            BorderThickness = new(0, 0, 0, 1),
            Padding       = new(18, 0, 18, 0)
        };

        // Tab indices are fixed: segment is always index 2 even when the family tab is hidden, so
        // `_abaAtiva` never skips or shifts.
        StackPanel tabs = new() { Orientation = Orientation.Horizontal };

        // Tab 0 - Por sistema MEP
        _tabSistema = _CriarTabModerna("Por sistema MEP",
            out _tabSistemaUnderline, ativo: true);
        _tabSistema.Click += (_, _) => _TrocarAba(0);
        tabs.Children.Add(_WrapTab(_tabSistema, _tabSistemaUnderline));

        // Tabs 1 e 2 condicionais.
        if (MostrarAbaPorFamilia)
        {
            _tabFamilia = _CriarTabModerna("Por família de tubo",
                out _tabFamiliaUnderline, ativo: false);
            _tabFamilia.Click += (_, _) => _TrocarAba(1);
            tabs.Children.Add(_WrapTab(_tabFamilia, _tabFamiliaUnderline));
        }

        if (MostrarAbaPorSegmento)
        {
            _tabSegmento = _CriarTabModerna("Por segmento de tubulação",
                out _tabSegmentoUnderline, ativo: false);
            _tabSegmento.Click += (_, _) => _TrocarAba(2);
            tabs.Children.Add(_WrapTab(_tabSegmento, _tabSegmentoUnderline));
        }

        bar.Child = tabs;
        return bar;
    }

    /// <summary>Empacota botão + underline como coluna vertical.</summary>
    private FrameworkElement _WrapTab(Button btn, Border underline)
    {
        // The 4-pixel right margin spaces adjacent tabs. The underline sits directly below the
        // button inside the same column.
        StackPanel col = new()
        {
            Margin = new Thickness(0, 0, 4, 0)
        };
        col.Children.Add(btn);
        col.Children.Add(underline);
        return col;
    }

    /// <summary>
    /// Returns the tab button and, through `out`, its 3-pixel underline. The active and inactive
    /// styles set here must stay the same as those in `_AtualizarEstiloAba`, otherwise the first
    /// render and later switches would differ.
    /// </summary>
    private Button _CriarTabModerna(string texto, out Border underline, bool ativo)
    {
        Button b = new()
        {
            Content      = texto,
            Padding      = new Thickness(14, 11, 14, 9),
            Background   = Brushes.Transparent,
            Foreground   = ativo ? Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush : Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush,
            BorderThickness = new Thickness(0),
            FontSize     = 12,
            FontWeight   = ativo ? FontWeights.SemiBold : FontWeights.Normal,
            Cursor       = Cursors.Hand,
            Template     = _TemplateBotaoFlat()
        };

        // The glow is added only for the active tab and only when the dark theme is on. In every
        // other case `Effect` is null.
        Border ul = new()
        {
            Height = 3,
            Background = ativo ? Artemis.FrontEnd.Shared.ArtemisTheme.AccentSecundarioBrush : Brushes.Transparent,
            CornerRadius = new(2, 2, 0, 0),
            Margin = new Thickness(6, 0, 6, 0),
            // Glow na aba ativa - só tem efeito visual no modo escuro. Em modo claro,
            // deixa sem (border fino accent já marca o estado).
            Effect = ativo && Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro
                ? new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Artemis.FrontEnd.Shared.ArtemisTheme.AccentGlowColor,
                    BlurRadius = 8, ShadowDepth = 0, Opacity = 0.7
                }
                : null
        };
        underline = ul;

        return b;
    }

    /// <summary>
    /// Ignored during an export. Otherwise it restyles all three tabs, so exactly one looks active,
    /// and rebuilds the list and count for the new index.
    /// </summary>
    private void _TrocarAba(int idx)
    {
        if (_exportando) return;
        _abaAtiva = idx;

        _AtualizarEstiloAba(_tabSistema,   _tabSistemaUnderline,   ativo: idx == 0);
        _AtualizarEstiloAba(_tabFamilia,   _tabFamiliaUnderline,   ativo: idx == 1);
        _AtualizarEstiloAba(_tabSegmento,  _tabSegmentoUnderline,  ativo: idx == 2);

        _RenderizarLista();
        _AtualizarContagem();
    }

    private void _AtualizarEstiloAba(Button? btn, Border? underline, bool ativo)
    {
        // Returns early when the tab was never created because its `MostrarAba...` flag was false,
        // so switching works with any combination of hidden tabs.
        if (btn is null || underline is null) return;
        btn.Foreground  = ativo ? Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush : Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush;
        btn.FontWeight  = ativo ? FontWeights.SemiBold : FontWeights.Normal;
        underline.Background = ativo ? Artemis.FrontEnd.Shared.ArtemisTheme.AccentSecundarioBrush : Brushes.Transparent;
        // A new shadow effect is created on each activation. An inactive tab, or any tab in the
        // light theme, has its effect cleared.
        underline.Effect = ativo && Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro
            ? new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Artemis.FrontEnd.Shared.ArtemisTheme.AccentGlowColor,
                BlurRadius = 8, ShadowDepth = 0, Opacity = 0.7
            }
            : null;
    }
}
