/*
 * Builds the sheet-export window entirely in code, without a XAML file. The constructor wraps
 * every sheet in a SheetItem, all selected at first. It then tries to build a grouped list from
 * the Revit project browser's folders and falls back to a flat list when no groups come out. After
 * that it builds the window chrome (_Montar), fills the sheet list and draws the preview. The
 * grouped list reads and writes selection through callbacks into _items, keyed by the sheet's
 * position in the original list, and the search text in _filtro. Colours and control styles are
 * chosen from ArtemisTheme.IsEscuro each time they are built; the styles are parsed from XAML
 * strings at runtime.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Document      = Autodesk.Revit.DB.Document;
using ViewSheet     = Autodesk.Revit.DB.ViewSheet;
using UIApplication = Autodesk.Revit.UI.UIApplication;
using Artemis.FrontEnd.Shared;
using ExportarPranchas;      // auxiliares
using System.Windows;
using System.Windows.Input;
using WpfBrush   = System.Windows.Media.Brush;
using WpfColor   = System.Windows.Media.Color;
using System.Windows.Media;
using Media      = System.Windows.Media;
using System.Windows.Controls;
using Brushes    = System.Windows.Media.Brushes;
using ColorConv  = System.Windows.Media.ColorConverter;
using FontFamily = System.Windows.Media.FontFamily;

namespace Artemis.FrontEnd.ExportarPranchasFE
{
    public partial class ExportarPranchasModerna : Window
    {
        // true enquanto exporta; desabilita o botão de ajuda do PDF.
        private bool _exportandoPdf;
        /// <summary>
        /// Can stay null until the button is built; _Exportando checks for null, so it is safe to
        /// call before then.
        /// </summary>
        private Button _btnAjudaPdf;

        /// <summary>
        /// Only this class can set it; code that holds the window reads it, for example after the
        /// window closes, to know whether an export ran.
        /// </summary>
        public bool ExecutouExportacao { get; private set; }

        /// <summary>
        /// Keeps the flag and the help button in step: while sim is true the button is disabled,
        /// and passing false turns it back on.
        /// </summary>
        private void _Exportando(bool sim)
        {
            _exportandoPdf = sim;
            if (_btnAjudaPdf != null) _btnAjudaPdf.IsEnabled = !sim;
        }

        // ===================== Cores / tema =====================
        // Cores dependentes do tema (ArtemisTheme.IsEscuro).
        static WpfColor _Hex(string h)              { return (WpfColor)ColorConv.ConvertFromString(h); }
        /// <summary>
        /// Returns a new brush on every call and caches nothing, so each element gets its own
        /// instance; _Hex throws if the string is not a colour that ColorConverter accepts.
        /// </summary>
        static SolidColorBrush _Br(string h)        { return new SolidColorBrush(_Hex(h)); }

        /// <summary>
        /// Each getter reads IsEscuro when it is called, so an element takes the theme in force
        /// when it was built; elements that already exist keep their brush if the theme changes
        /// later.
        /// </summary>
        static SolidColorBrush _BgJanela()   => ArtemisTheme.IsEscuro ? _Br("#0F0F12") : _Br("#FFFFFF");
        static SolidColorBrush _BgCard()     => ArtemisTheme.IsEscuro ? _Br("#16161A") : _Br("#FFFFFF");
        static SolidColorBrush _BgSidebar()  => ArtemisTheme.IsEscuro ? _Br("#16161A") : _Br("#F8F9FB");
        static SolidColorBrush _Borda()      => ArtemisTheme.IsEscuro ? _Br("#26262C") : _Br("#E5E7EB");
        static SolidColorBrush _BordaForte() => ArtemisTheme.IsEscuro ? _Br("#2E2E36") : _Br("#D1D5DB");
        static SolidColorBrush _Texto()      => ArtemisTheme.IsEscuro ? _Br("#E8EAF2") : _Br("#1F2937");
        static SolidColorBrush _TextoDica()  => ArtemisTheme.IsEscuro ? _Br("#9AA0B0") : _Br("#6B7280");
        /// <summary>
        /// These three do not depend on the theme and return the same colour in light and dark
        /// mode.
        /// </summary>
        static SolidColorBrush _AzulPrim()   => _Br("#3B82F6");
        static SolidColorBrush _AzulHover()  => _Br("#2563EB");
        static SolidColorBrush _Roxo()       => _Br("#7355C8");
        static SolidColorBrush _RoxoSubtle() => ArtemisTheme.IsEscuro ? _Br("#241B33") : _Br("#F5F3FA");

        // ===================== Estado =====================
        readonly Document _doc;
        readonly UIApplication _uiApp;
        readonly ExportSettings _settings = new ExportSettings();
        /// <summary>
        /// Holds one entry per sheet, in the order the constructor received them; that position is
        /// the Id that the grouped list passes back through its callbacks.
        /// </summary>
        readonly List<SheetItem> _items;
        /// <summary>
        /// Null means the sheets are shown as a flat list, either because no groups were found or
        /// because building them failed.
        /// </summary>
        ListaPranchasAgrupada _listaGrupos;
        FiltroSelecao _filtroSel;
        /// <summary>
        /// The empty string means no search is active, and PesquisaAtiva in the grouped list
        /// reports false.
        /// </summary>
        string _filtro = "";

        TextBox _txtBusca;
        StackPanel _stkPranchas;
        TextBlock _lblContadorChip;
        TextBlock _lblContadorBaixo;
        CheckBox _chkPdf;
        CheckBox _chkDwg;
        CheckBox _chkSeparados;
        CheckBox _chkDwgUnico;
        StackPanel _rowDwgUnico;
        bool _avisoBahnschriftMostrado;
        TextBox _txtPasta;
        TextBox _txtPattern;
        StackPanel _stkPreview;
        Button _btnExportar;

        DwgPastaModo _dwgModo;
        Border _bdOpcoesPastas;
        TextBox _txtPastaDwg;
        Border _bdLinhaDwg;
        TextBlock _lblPastaPrincipal;

        ComboBox _cmbPdfProcessamento;
        ComboBox _cmbPdfQualidade;
        ComboBox _cmbPdfCor;
        ComboBox _cmbPdfZoom;
        ComboBox _cmbDwgVersao;
        ComboBox _cmbDwgUnidade;
        ComboBox _cmbDwgCor;
        ComboBox _cmbDwgSolido;
        CheckBox _chkHideScope;
        CheckBox _chkHideRef;
        CheckBox _chkHideCrop;
        CheckBox _chkHideTags;
        CheckBox _chkReplaceHalf;
        CheckBox _chkMaskLines;

        static DrawingBrush _HatchSutilCache;
        static bool _HatchSutilTema;

        // Toggle Pranchas/Config.
        bool _abaExportar = true;
        readonly ExportarPranchasConfig _cfgEP = new ExportarPranchasConfig();
        List<Border> _cardsModo = new List<Border>();

        Button _navExportarBtn, _navConfigurarBtn;
        FrameworkElement _cardPranchasRef, _cardConfigRef, _cardConfigAvancadoRef, _cardPreviewRef;

        // expandidos do preview
        readonly Dictionary<string, bool> _expandidoPreview = new Dictionary<string, bool>();

        // ===================== Construtor =====================
        public ExportarPranchasModerna(
            Document doc,
            List<Autodesk.Revit.DB.ViewSheet> pranchas,
            UIApplication uiApp = null)
        {
            // uiApp is optional and may be null when the caller does not pass it.
            _doc = doc; _uiApp = uiApp;

            // Every sheet starts selected, so an export run without touching the list includes
            // every sheet passed in.
            _items = pranchas.Select(p => new SheetItem
            { Sheet = p, IsSelected = true }).ToList();

            // This must come after _items is filled, because the grouped list's callbacks index
            // into _items by sheet position.
            _listaGrupos = _MontarGrupos(doc, pranchas);

            // The order matters: _Montar creates the controls that populating the list and drawing
            // the preview then write into.
            _Montar();
            _PopularPranchas();
            _AtualizarPreview();
        }

        ListaPranchasAgrupada _MontarGrupos(Document doc, List<ViewSheet> pranchas)
        {
            try
            {
                // Ler returns Ordem, the browser display order as indices into pranchas, and
                // Pastas, the folder path of each sheet by the same index.
                var lido = PranchasNavegadorRevit.Ler(doc, pranchas);
                // Id is the index into pranchas, so it also indexes _items. For example, with
                // pranchas [A, B, C] and Ordem [2, 0, 1], the first entry gets Id 2 and stands for
                // C and _items[2].
                var entradas = lido.Ordem.Select(i => new PranchaEntrada
                {
                    Id = i, Numero = pranchas[i].SheetNumber ?? "",
                    Nome = pranchas[i].Name ?? "", Pastas = lido.Pastas[i]
                }).ToList();
                var raiz = GruposPranchasRegra.Montar(entradas);
                // When the sheets fall into no folder groups, the null result makes the window
                // keep its flat list.
                if (!GruposPranchasRegra.TemGrupos(raiz)) return null; // sem grupos → segue a lista FLAT
                // The three delegates let the grouped list read selection, write selection and ask
                // whether a sheet is visible through _Visivel, all by casting the entry Id back to
                // an index into _items.
                return new ListaPranchasAgrupada(raiz,
                    id => _items[(int)id].IsSelected,
                    (id, v) => { _items[(int)id].IsSelected = v; },
                    e => _Visivel(_items[(int)e.Id]))
                {
                    // Toggling one sheet only refreshes the counters and the preview. Toggling a
                    // group rebuilds the whole list, because it changes many rows at once.
                    PesquisaAtiva = () => !string.IsNullOrEmpty(_filtro),
                    AoMarcarPrancha = () => { _AtualizarContadores(); _AtualizarPreview(); },
                    AoMarcarGrupo = () => { _PopularPranchas(); _AtualizarPreview(); }
                };
            }
            catch { return null; }
        }

        internal const string SUFIXO_COMBINADO = " (Combinado)";
        internal const int LIMITE_PREVIA = 200;

        void _Montar()
        {
            // WindowStyle None is needed so the window draws its own rounded card and shadow; WPF
            // throws if AllowsTransparency is true with any other window style.
            Title = "RaltaTix - Exportar Pranchas";
            Width  = 1480;
            Height = 900;
            MinWidth  = 1180;
            MinHeight = 760;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            WindowStyle    = WindowStyle.None;
            AllowsTransparency = true;
            Background     = Brushes.Transparent;
            ResizeMode     = ResizeMode.CanResize;
            // Display formatting with ClearType keeps small UI text sharp instead of using the
            // default ideal layout.
            System.Windows.Media.TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            System.Windows.Media.TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
            UseLayoutRounding = true;
            // The family string is a comma-separated fallback list: WPF uses the first family
            // installed on the machine.
            FontFamily = new FontFamily("Inter, Segoe UI Variable Display, Segoe UI Variable, Segoe UI, Arial, sans-serif");

            // === MERGE RESOURCES ARTEMIS ===
            try
            {
                // ArtemisStyles.AplicarTema's output is wrapped in a ResourceDictionary root with
                // the WPF namespaces so XamlReader can parse it. If parsing fails, the empty catch
                // leaves the window built without the shared styles.
                var _resDict = (System.Windows.ResourceDictionary)System.Windows.Markup.XamlReader.Parse(
                    "<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                    "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>" +
                    ArtemisStyles.AplicarTema(ArtemisStyles.ResourcesXaml) +
                    "</ResourceDictionary>");
                this.Resources.MergedDictionaries.Add(_resDict);
            }
            catch { }

            // === WRAP CARD + SOMBRA ===
            var wrap = new Grid { Margin = new Thickness(15) };
            // The 15 margin leaves transparent room around the card, so its blur-24 drop shadow is
            // not cut off at the window edge.
            Content = wrap;

            var card = new Border
            {
                Background      = _BgJanela(),
                CornerRadius    = new CornerRadius(14),
                BorderBrush     = _Borda(),
                BorderThickness = new Thickness(1),
                Effect          = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color       = Media.Color.FromRgb(0, 0, 0),
                    BlurRadius  = 24,
                    ShadowDepth = 0,
                    Opacity     = 0.32
                }
            };
            wrap.Children.Add(card);

            var grid = new Grid();
            // A single star row gives the body all of the card's height.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var body = _BuildCorpo();
            Grid.SetRow(body, 0);
            grid.Children.Add(body);

            // ClipToBounds alone would clip to a sharp rectangle. On each resize, the handler
            // replaces the clip with a rectangle rounded to 14, the card's corner radius, so
            // content does not spill past the rounded corners; the geometry has a fixed size, so
            // it must be rebuilt every time.
            grid.ClipToBounds = true;
            grid.SizeChanged += (s, e) =>
            {
                grid.Clip = new RectangleGeometry(new Rect(0, 0, grid.ActualWidth, grid.ActualHeight), 14, 14);
            };

            card.Child = grid;

            // With no title bar, a left press anywhere drags the window. Presses that start in a
            // TextBox are skipped so text can still be selected, and presses that child controls
            // such as buttons have already handled do not reach this handler.
            MouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    var d = e.OriginalSource as FrameworkElement;
                    if (d != null && !(d is TextBox))
                    {
                        // DragMove throws InvalidOperationException if the button is no longer
                        // down, and the empty catch swallows that.
                        try { DragMove(); } catch { }
                    }
                }
            };

            KeyDown += (s, e) =>
            {
                // Escape closes the window without exporting.
                if (e.Key == Key.Escape) Close();
            };
        }

        /// <summary>
        /// With horizontal scrolling disabled, content is sized to the viewport width instead of
        /// growing sideways. The right padding of 4 keeps content away from the vertical scrollbar.
        /// </summary>
        private static ScrollViewer _CriarScrollModerno()
        {
            return new ScrollViewer
            {
                VerticalScrollBarVisibility   = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0, 0, 4, 0)
            };
        }

        // CheckBox com caixa arredondada, preenchimento azul e check branco.
        static Style _estiloCaixaCache;
        /// <summary>
        /// Records which theme the cached style was built for, so a later call can tell when the
        /// cache is stale.
        /// </summary>
        static bool  _estiloCaixaEscuro;
        /// <summary>
        /// The template has three states. IsChecked true fills the box and shows the check path,
        /// and null (indeterminate) fills it and shows the dash path instead. Hover changes only
        /// the border, and disabled halves the opacity of box and label. The hover trigger comes
        /// after the checked triggers, so on a checked box under the mouse the hover border wins.
        /// </summary>
        internal static Style _StyleCheckBoxModerno()
        {
            // cache por tema: troca de tema constrói de novo.
            if (_estiloCaixaCache != null && _estiloCaixaEscuro == ArtemisTheme.IsEscuro)
                return _estiloCaixaCache;
            // These strings are inserted straight into the XAML text; each must be a valid brush
            // value, or XamlReader.Parse throws and no style is returned.
            string _csBg     = ArtemisTheme.IsEscuro ? "#1B1F2A" : "#FFFFFF";
            string _csBorda  = ArtemisTheme.IsEscuro ? "#3A3F52" : "#C5CCD8";
            string _csBordaH = "#7355C8";
            string _csFill   = "#3B82F6";
            string _csFillBr = "#3B82F6";
            string _csFg     = ArtemisTheme.IsEscuro ? "#E8EAF2" : "#1F2937";
            var s = (Style)System.Windows.Markup.XamlReader.Parse(
                "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='CheckBox'>" +
                "<Setter Property='Foreground' Value='" + _csFg + "'/>" +
                "<Setter Property='Cursor' Value='Hand'/>" +
                "<Setter Property='SnapsToDevicePixels' Value='True'/>" +
                "<Setter Property='UseLayoutRounding' Value='True'/>" +
                "<Setter Property='VerticalContentAlignment' Value='Center'/>" +
                "<Setter Property='Template'>" +
                "<Setter.Value>" +
                "<ControlTemplate TargetType='CheckBox'>" +
                "<StackPanel Orientation='Horizontal' Background='Transparent'>" +
                "<Border x:Name='box' Width='18' Height='18' CornerRadius='4' " +
                "        Background='" + _csBg + "' BorderBrush='" + _csBorda + "' " +
                "        BorderThickness='1.5' VerticalAlignment='Center'>" +
                "<Grid>" +
                "<Path x:Name='check' " +
                "      Data='M 3.5,9 L 7.5,13 L 14,5' " +
                "      Stroke='White' StrokeThickness='2' " +
                "      StrokeStartLineCap='Round' StrokeEndLineCap='Round' " +
                "      StrokeLineJoin='Round' " +
                "      Width='14' Height='14' Stretch='None' " +
                "      Visibility='Collapsed' " +
                "      HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
                "<Path x:Name='traco' Data='M 4,7 L 11,7' " +
                "      Stroke='White' StrokeThickness='2' " +
                "      StrokeStartLineCap='Round' StrokeEndLineCap='Round' " +
                "      Width='15' Height='14' Stretch='None' Visibility='Collapsed' " +
                "      HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
                "</Grid>" +
                "</Border>" +
                "<ContentPresenter x:Name='cp' Margin='8,0,0,0' " +
                "                  VerticalAlignment='Center' " +
                "                  RecognizesAccessKey='True' " +
                "                  TextBlock.Foreground='{TemplateBinding Foreground}'/>" +
                "</StackPanel>" +
                "<ControlTemplate.Triggers>" +
                "<Trigger Property='IsChecked' Value='True'>" +
                "<Setter TargetName='box' Property='Background' Value='" + _csFill + "'/>" +
                "<Setter TargetName='box' Property='BorderBrush' Value='" + _csFillBr + "'/>" +
                "<Setter TargetName='check' Property='Visibility' Value='Visible'/>" +
                "</Trigger>" +
                "<Trigger Property='IsChecked' Value='{x:Null}'>" +
                "<Setter TargetName='box' Property='Background' Value='" + _csFill + "'/>" +
                "<Setter TargetName='box' Property='BorderBrush' Value='" + _csFillBr + "'/>" +
                "<Setter TargetName='traco' Property='Visibility' Value='Visible'/>" +
                "</Trigger>" +
                "<Trigger Property='IsMouseOver' Value='True'>" +
                "<Setter TargetName='box' Property='BorderBrush' Value='" + _csBordaH + "'/>" +
                "</Trigger>" +
                "<Trigger Property='IsEnabled' Value='False'>" +
                "<Setter TargetName='box' Property='Opacity' Value='0.5'/>" +
                "<Setter TargetName='cp' Property='Opacity' Value='0.5'/>" +
                "</Trigger>" +
                "</ControlTemplate.Triggers>" +
                "</ControlTemplate>" +
                "</Setter.Value>" +
                "</Setter>" +
                "</Style>");
            // The cache and its theme flag are set together, so the next call with the same theme
            // returns this same Style instance.
            _estiloCaixaCache = s;
            _estiloCaixaEscuro = ArtemisTheme.IsEscuro;
            return s;
        }

        /// <summary>
        /// Every checkbox made here shares the one cached style for the current theme and uses font
        /// size 12.
        /// </summary>
        private static CheckBox _NovoCheckBox(string texto, bool marcado = false)
        {
            return new CheckBox
            {
                Content             = texto,
                IsChecked           = marcado,
                Style               = _StyleCheckBoxModerno(),
                FontSize            = 12,
                VerticalAlignment   = VerticalAlignment.Center
            };
        }

        // ===================== Logo animado =====================
        // Breathing + flip sutil.
        private FrameworkElement _BuildLogoAnimada(double tamanho)
        {
            // The transforms centre on tamanho / 2, so scaling, skewing and rotating happen around
            // the middle of the logo and not its top-left corner.
            var host = new Grid
            {
                Width = tamanho, Height = tamanho,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            var sb = new Media.Animation.Storyboard { RepeatBehavior = Media.Animation.RepeatBehavior.Forever };

            var scaleT = new Media.ScaleTransform(1, 1, tamanho / 2, tamanho / 2);
            var skewT  = new Media.SkewTransform(0, 0, tamanho / 2, tamanho / 2);
            var transY = new Media.TranslateTransform(0, 0);
            var rotate = new Media.RotateTransform(0, tamanho / 2, tamanho / 2);
            var group  = new Media.TransformGroup();
            // The animation paths below name these transforms by position: 0 scale, 1 skew, 2
            // translate, 3 rotate. Changing this order would send each animation to the wrong
            // transform.
            group.Children.Add(scaleT); group.Children.Add(skewT); group.Children.Add(transY); group.Children.Add(rotate);
            host.RenderTransform = group;

            var bmp = _CarregarLogo();
            // If no logo image loads, a round badge with a letter takes its place, and the same
            // animations run on it.
            if (bmp == null)
            {
                var fallback = new Border
                {
                    Width = tamanho, Height = tamanho, CornerRadius = new CornerRadius(tamanho / 2),
                    Background = _Roxo()
                };
                fallback.Child = new TextBlock
                {
                    Text = "A", FontSize = tamanho * 0.5, FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                host.Children.Add(fallback);
            }
            else
            {
                var img = new Image { Source = bmp, Width = tamanho, Height = tamanho, Opacity = 0.94 };
                host.Children.Add(img);
                // Glow azulado difuso sobre a logo, via Effect.
                var imgGlow = new Image { Source = bmp, Width = tamanho, Height = tamanho, Opacity = 0.5,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect {
                        Color = Media.Color.FromRgb(109, 211, 255),   // sky
                        ShadowDepth = 0, BlurRadius = 22, Opacity = 1.0 } };
                host.Children.Add(imgGlow);
            }

            // Key-frame com spline (sem spline no primeiro).
            static void _Chave(Media.Animation.DoubleAnimationUsingKeyFrames anim, double valor, double pct, Media.Animation.KeySpline spline)
            {
                // KeyTime.FromPercent places the frame as a fraction of the animation's Duration,
                // so 0.25 on a 6-second animation lands at 1.5 s. Passing a null spline leaves the
                // frame's default KeySpline.
                var k = new Media.Animation.SplineDoubleKeyFrame(valor, Media.Animation.KeyTime.FromPercent(pct));
                if (spline != null) k.KeySpline = spline;
                anim.KeyFrames.Add(k);
            }

            // Adds the animation to the shared storyboard and aims it at the host grid's transform
            // through the given property path.
            void _Animar(Media.Animation.DoubleAnimationUsingKeyFrames anim, string caminho)
            {
                sb.Children.Add(anim);
                Media.Animation.Storyboard.SetTarget(anim, host);
                Media.Animation.Storyboard.SetTargetProperty(anim, new PropertyPath(caminho));
            }

            // Breathing (escala)
            var aScale = new Media.Animation.DoubleAnimationUsingKeyFrames
            { Duration = TimeSpan.FromSeconds(6) };
            // This single spline eases in and out on every segment after the first frame.
            var ease = new Media.Animation.KeySpline(0.4, 0.0, 0.6, 1.0);
            _Chave(aScale, 1.00, 0.00, null);
            _Chave(aScale, 0.86, 0.25, ease);
            _Chave(aScale, 1.00, 0.50, ease);
            _Chave(aScale, 0.86, 0.75, ease);
            _Chave(aScale, 1.00, 1.00, ease);
            // Only ScaleX is animated, so the logo narrows to 86% and widens back to full twice
            // per 6-second cycle while its height stays the same.
            _Animar(aScale, "(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)");

            var aFlip = new Media.Animation.DoubleAnimationUsingKeyFrames
            { Duration = TimeSpan.FromSeconds(6) };
            _Chave(aFlip, 0.0, 0.00, null);
            _Chave(aFlip, -3.0, 0.25, ease);
            _Chave(aFlip, 0.0, 0.50, ease);
            _Chave(aFlip, 3.0, 0.75, ease);
            _Chave(aFlip, 0.0, 1.00, ease);
            // The vertical skew swings from 0 to -3 degrees, back to 0, to +3 and back to 0 on the
            // same 6-second cycle as the scale.
            _Animar(aFlip, "(UIElement.RenderTransform).(TransformGroup.Children)[1].(SkewTransform.AngleY)");

            var aBounce = new Media.Animation.DoubleAnimationUsingKeyFrames
            { Duration = TimeSpan.FromSeconds(4) };
            _Chave(aBounce, 0.0, 0.00, null);
            _Chave(aBounce, -4.0, 0.50, ease);
            _Chave(aBounce, 0.0, 1.00, ease);
            // This runs for 4 s, but the storyboard repeats only after its longest child ends, at
            // 6 s. So each cycle the logo rises 4 px and settles in the first 4 s, then holds at 0
            // for the last 2 s.
            _Animar(aBounce, "(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.Y)");

            // Rotation sutil ±2° (quarto transform)
            var aRot = new Media.Animation.DoubleAnimationUsingKeyFrames
            { Duration = TimeSpan.FromSeconds(6) };
            _Chave(aRot, 0.0, 0.00, null);
            _Chave(aRot, -2.0, 0.25, ease);
            _Chave(aRot, 0.0, 0.50, ease);
            _Chave(aRot, 2.0, 0.75, ease);
            _Chave(aRot, 0.0, 1.00, ease);
            _Animar(aRot, "(UIElement.RenderTransform).(TransformGroup.Children)[3].(RotateTransform.Angle)");

            // The storyboard starts only once the host is in the visual tree, so building the logo
            // alone does not animate it.
            host.Loaded += (s, e) => sb.Begin();
            return host;
        }

        // ComboBox com template Artemis — borda arredondada, chevron e popup com sombra.
        private static Style _StyleComboBoxModerno()
        {
            // Unlike the checkbox style, this one is parsed again on every call and is not cached.
            // A transparent ToggleButton covers the whole control and is bound two-way to
            // IsDropDownOpen, so a click anywhere opens the list. The content presenter has hit
            // testing off, so clicks pass through it to the toggle. The popup is named PART_Popup
            // because ComboBox looks for that part by name. The right padding of 28 keeps the text
            // clear of the chevron, which sits 12 in from the right. The focus trigger comes after
            // hover, so a focused box keeps the focus border even under the mouse.
            string _cbBg      = ArtemisTheme.IsEscuro ? "#1B1F2A" : "#FFFFFF";
            string _cbBorda   = ArtemisTheme.IsEscuro ? "#3A3F52" : "#D1D5DB";
            string _cbBordaH  = "#7355C8";
            string _cbBordaF  = "#3B82F6";
            string _cbFg      = ArtemisTheme.IsEscuro ? "#E8EAF2" : "#1F2937";
            string _cbPopBg   = ArtemisTheme.IsEscuro ? "#16161A" : "#FFFFFF";
            string _cbDica    = ArtemisTheme.IsEscuro ? "#9AA0B0" : "#6B7280";
            return (Style)System.Windows.Markup.XamlReader.Parse(
                "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ComboBox'>" +
                "<Setter Property='Background' Value='" + _cbBg + "'/>" +
                "<Setter Property='Foreground' Value='" + _cbFg + "'/>" +
                "<Setter Property='BorderBrush' Value='" + _cbBorda + "'/>" +
                "<Setter Property='BorderThickness' Value='1'/>" +
                "<Setter Property='Padding' Value='12,7,28,7'/>" +
                "<Setter Property='FontFamily' Value='Segoe UI'/>" +
                "<Setter Property='FontSize' Value='12'/>" +
                "<Setter Property='Cursor' Value='Hand'/>" +
                "<Setter Property='SnapsToDevicePixels' Value='True'/>" +
                "<Setter Property='Template'>" +
                "<Setter.Value>" +
                "<ControlTemplate TargetType='ComboBox'>" +
                "<Grid>" +
                "<Border x:Name='bd' " +
                "        Background='{TemplateBinding Background}' " +
                "        BorderBrush='{TemplateBinding BorderBrush}' " +
                "        BorderThickness='{TemplateBinding BorderThickness}' " +
                "        CornerRadius='6' SnapsToDevicePixels='True'/>" +
                "<ContentPresenter x:Name='contentSite' " +
                "        Margin='{TemplateBinding Padding}' " +
                "        HorizontalAlignment='Left' VerticalAlignment='Center' " +
                "        Content='{TemplateBinding SelectionBoxItem}' " +
                "        ContentTemplate='{TemplateBinding SelectionBoxItemTemplate}' " +
                "        ContentStringFormat='{TemplateBinding SelectionBoxItemStringFormat}' " +
                "        TextElement.Foreground='{TemplateBinding Foreground}' " +
                "        TextBlock.Foreground='{TemplateBinding Foreground}' " +
                "        IsHitTestVisible='False'/>" +
                "<ToggleButton " +
                "        IsChecked='{Binding Path=IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}' " +
                "        ClickMode='Press' Focusable='False' " +
                "        Background='Transparent' BorderThickness='0' Cursor='Hand'>" +
                "<ToggleButton.Template>" +
                "<ControlTemplate TargetType='ToggleButton'>" +
                "<Border Background='Transparent'>" +
                "<Path x:Name='chev' Data='M 0,0 L 8,0 L 4,5 Z' " +
                "      Fill='" + _cbDica + "' " +
                "      HorizontalAlignment='Right' VerticalAlignment='Center' " +
                "      Margin='0,0,12,0' Width='9' Height='6' Stretch='Uniform'/>" +
                "</Border>" +
                "</ControlTemplate>" +
                "</ToggleButton.Template>" +
                "</ToggleButton>" +
                "<Popup x:Name='PART_Popup' " +
                "       AllowsTransparency='True' " +
                "       IsOpen='{TemplateBinding IsDropDownOpen}' " +
                "       Placement='Bottom' PopupAnimation='Fade' Focusable='False'>" +
                "<Border Background='" + _cbPopBg + "' " +
                "        BorderBrush='" + _cbBordaH + "' " +
                "        BorderThickness='1' CornerRadius='6' " +
                "        MinWidth='{TemplateBinding ActualWidth}' " +
                "        MaxHeight='{TemplateBinding MaxDropDownHeight}' " +
                "        Margin='0,6,0,0' SnapsToDevicePixels='True'>" +
                "<Border.Effect>" +
                "<DropShadowEffect Color='Black' BlurRadius='14' ShadowDepth='3' Opacity='0.30'/>" +
                "</Border.Effect>" +
                "<ScrollViewer Margin='4' SnapsToDevicePixels='True'>" +
                "<ItemsPresenter/>" +
                "</ScrollViewer>" +
                "</Border>" +
                "</Popup>" +
                "</Grid>" +
                "<ControlTemplate.Triggers>" +
                "<Trigger Property='IsMouseOver' Value='True'>" +
                "<Setter TargetName='bd' Property='BorderBrush' Value='" + _cbBordaH + "'/>" +
                "</Trigger>" +
                "<Trigger Property='IsKeyboardFocusWithin' Value='True'>" +
                "<Setter TargetName='bd' Property='BorderBrush' Value='" + _cbBordaF + "'/>" +
                "</Trigger>" +
                "</ControlTemplate.Triggers>" +
                "</ControlTemplate>" +
                "</Setter.Value>" +
                "</Setter>" +
                "</Style>");
        }

        /// <summary>
        /// Also rebuilt on every call. The selected trigger follows hover, so a selected item keeps
        /// the selected background when hovered. Its Foreground setter has no TargetName, so it
        /// sets the item itself, and the presenter's TemplateBinding then shows the text in white.
        /// </summary>
        private static Style _StyleComboBoxItemModerno()
        {
            string _cbiHov  = ArtemisTheme.IsEscuro ? "#241B33" : "#F5F3FA";
            string _cbiSel  = "#7355C8";
            string _cbiFg   = ArtemisTheme.IsEscuro ? "#E8EAF2" : "#1F2937";
            return (Style)System.Windows.Markup.XamlReader.Parse(
                "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ComboBoxItem'>" +
                "<Setter Property='Padding' Value='12,7'/>" +
                "<Setter Property='Foreground' Value='" + _cbiFg + "'/>" +
                "<Setter Property='FontFamily' Value='Segoe UI'/>" +
                "<Setter Property='FontSize' Value='12'/>" +
                "<Setter Property='Cursor' Value='Hand'/>" +
                "<Setter Property='SnapsToDevicePixels' Value='True'/>" +
                "<Setter Property='Template'>" +
                "<Setter.Value>" +
                "<ControlTemplate TargetType='ComboBoxItem'>" +
                "<Border x:Name='bd' " +
                "        Padding='{TemplateBinding Padding}' " +
                "        Background='Transparent' " +
                "        CornerRadius='4' Margin='1,1'>" +
                "<ContentPresenter VerticalAlignment='Center' " +
                "                  TextBlock.Foreground='{TemplateBinding Foreground}'/>" +
                "</Border>" +
                "<ControlTemplate.Triggers>" +
                "<Trigger Property='IsMouseOver' Value='True'>" +
                "<Setter TargetName='bd' Property='Background' Value='" + _cbiHov + "'/>" +
                "</Trigger>" +
                "<Trigger Property='IsSelected' Value='True'>" +
                "<Setter TargetName='bd' Property='Background' Value='" + _cbiSel + "'/>" +
                "<Setter Property='Foreground' Value='White'/>" +
                "</Trigger>" +
                "</ControlTemplate.Triggers>" +
                "</ControlTemplate>" +
                "</Setter.Value>" +
                "</Setter>" +
                "</Style>");
        }
    }
}
