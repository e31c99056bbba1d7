/*
 * Runs a step-by-step guided tour on a transparent, topmost window that spans the whole virtual
 * screen. Each step shows a dark mask with a rounded cut-out over a target control, a pulsing ring
 * around that cut-out, and a card with a counter, title, body and navigation buttons. Iniciar
 * stores the step list and callbacks, shows the window and calls _AtualizarPasso. That method
 * fills the card, looks up the target's screen rectangle by reflection over the ribbon exposed by
 * Autodesk.Windows.ComponentManager, then redraws the mask and places the card. Buttons, keys and
 * mask clicks move _indice and redraw; finishing the last step or cancelling closes the window and
 * then runs the matching callback. If the lookup fails at any stage, no rectangle comes back and
 * the step is shown centred with no cut-out.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Diagnostics;
using System.Collections.Generic;
using Artemis.FrontEnd.Shared;
namespace Artemis.FrontEnd.Suporte.Tour;
/// <summary>
/// Every visual element is created once in the constructor and reused for all steps; per step, only
/// the texts, the mask geometry, and the ring and card positions change.
/// </summary>
public class TourOverlay
{
    // ---- FORMATAÇÃO: Janela transparente fullscreen (cobre a janela do Revit)
    private readonly Window _window;
    // ---- FORMATAÇÃO: Canvas sobreposto
    private readonly Canvas _canvas;
    // ---- FORMATAÇÃO: Padrão geométrico que cobre a janela EXCETO o recorte (alvo)
    private readonly Path _mascaraEscura;
    // ---- FORMATAÇÃO: Anel brilhante ao redor do alvo
    private readonly Ellipse _aroAlvo;
    // ---- FORMATAÇÃO: Card do tour
    private readonly Border _balao;
    /// <summary>
    /// The counter, title and body blocks are refilled by _AtualizarPasso on every step change.
    /// </summary>
    private readonly TextBlock _txtTitulo;
    private readonly TextBlock _txtCorpo;
    private readonly TextBlock _txtContador;
    private readonly Button _btnPular;
    private readonly Button _btnAnterior;
    private readonly Button _btnProximo;
    // ---- FORMATAÇÃO: Estado
    private List<TourPasso> _passos;
    /// <summary>
    /// Zero-based position in _passos; _Anterior and _Proximo keep it between 0 and Count - 1.
    /// </summary>
    private int _indice;
    /// <summary>
    /// Both callbacks are set by Iniciar and are invoked only after the window has been closed.
    /// </summary>
    private System.Action _onConcluido;
    private System.Action _onCancelado;
    /// <summary>
    /// Builds the window, canvas, mask, ring, card and buttons, and wires the mouse and keyboard
    /// navigation; nothing is shown until Iniciar.
    /// </summary>
    public TourOverlay()
    {
        // ---- FORMATAÇÃO: cobre toda a área virtual (multi-monitor)
        _window = new Window
        {
            Width                 = SystemParameters.VirtualScreenWidth,
            Height                = SystemParameters.VirtualScreenHeight,
            Left                  = SystemParameters.VirtualScreenLeft,
            Top                   = SystemParameters.VirtualScreenTop,
            WindowStyle           = WindowStyle.None,
            AllowsTransparency    = true,
            Background            = Brushes.Transparent,
            Topmost               = true,
            ShowInTaskbar         = false,
            ResizeMode            = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.Manual,
        };

        // The canvas is the window's only content, so every overlay element is positioned with
        // Canvas.SetLeft/SetTop in window coordinates.
        _canvas = new Canvas { Background = Brushes.Transparent };
        _window.Content = _canvas;

        // ---- FORMATAÇÃO: máscara escura — inicialmente cobre tudo
        _mascaraEscura = new Path
        {
            Fill = new SolidColorBrush(Color.FromArgb(180, 0, 0, 0)),
            IsHitTestVisible = true
        };
        // The mask is added first, so the ring and card added later are drawn above it.
        _canvas.Children.Add(_mascaraEscura);

        // ---- FORMATAÇÃO: aro ao redor do alvo (oculto até termos um alvo)
        _aroAlvo = new Ellipse
        {
            Stroke = ArtemisTheme.RoxoMarcaBrush,
            StrokeThickness = 3,
            Fill = Brushes.Transparent,
            IsHitTestVisible = false,
            Effect = new DropShadowEffect
            {
                Color = (Color)ColorConverter.ConvertFromString("#7355C8"),
                BlurRadius = 24,
                ShadowDepth = 0,
                Opacity = 0.9,
            },
        };
        // The ring does not take hit tests, so clicks on it are not captured by the ring itself.
        _canvas.Children.Add(_aroAlvo);

        // ---- FORMATAÇÃO: card do tour
        _balao = new Border
        {
            Background = ArtemisTheme.FundoCardBrush,
            BorderBrush = ArtemisTheme.AccentSecundarioBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(22, 18, 22, 18),
            MinWidth = 380,
            MaxWidth = 460,
            Effect = new DropShadowEffect
            {
                Color = Color.FromArgb(110, 0, 0, 0),
                BlurRadius = 28,
                ShadowDepth = 8,
            },
        };
        // The card is added last, so it sits on top and its buttons get clicks instead of the
        // mask's advance handler.
        _canvas.Children.Add(_balao);

        // Stacks counter, title, body and the button row top to bottom.
        var painel = new StackPanel();
        _balao.Child = painel;

        _txtContador = new TextBlock
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = ArtemisTheme.AccentSecundarioBrush,
        };
        painel.Children.Add(_txtContador);

        _txtTitulo = new TextBlock
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Foreground = ArtemisTheme.TextoTituloBrush,
            Margin = new Thickness(0, 6, 0, 6),
            TextWrapping = TextWrapping.Wrap,
        };
        painel.Children.Add(_txtTitulo);

        _txtCorpo = new TextBlock
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 13,
            Foreground = ArtemisTheme.TextoCorpoBrush,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 20,
            Margin = new Thickness(0, 0, 0, 18),
        };
        painel.Children.Add(_txtCorpo);

        // ---- FORMATAÇÃO: linha de botões
        var linhaBtns = new Grid();
        // Column 0 holds Pular; the empty star column 1 stretches and pushes Anterior (column 2)
        // and Proximo (column 3) to the right edge.
        linhaBtns.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        linhaBtns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        linhaBtns.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        linhaBtns.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _btnPular = _CriarBotao("Pular tour", primary: false);
        Grid.SetColumn(_btnPular, 0);
        linhaBtns.Children.Add(_btnPular);

        // The right margin leaves an 8-unit gap before the primary button.
        _btnAnterior = _CriarBotao("‹ Anterior", primary: false);
        _btnAnterior.Margin = new Thickness(0, 0, 8, 0);
        Grid.SetColumn(_btnAnterior, 2);
        linhaBtns.Children.Add(_btnAnterior);

        _btnProximo = _CriarBotao("Proximo →", primary: true);
        Grid.SetColumn(_btnProximo, 3);
        linhaBtns.Children.Add(_btnProximo);

        painel.Children.Add(linhaBtns);

        // ---- FORMATAÇÃO: handlers
        _btnPular    .Click += (s, e) => _Cancelar();
        // Mouse navigation and keyboard navigation both go through the same three handlers.
        _btnAnterior .Click += (s, e) => _Anterior();
        _btnProximo  .Click += (s, e) => _Proximo();

        // ---- FORMATAÇÃO: teclas
        _window.PreviewKeyDown += (s, e) =>
        {
            // Keys are caught in the preview phase and marked Handled, so the focused control
            // never sees them; Right and Enter both advance, and on the last step they finish the
            // tour.
            if (e.Key == Key.Escape)                  { _Cancelar(); e.Handled = true; }
            else if (e.Key == Key.Right || e.Key == Key.Enter)  { _Proximo(); e.Handled = true; }
            else if (e.Key == Key.Left)                 { _Anterior(); e.Handled = true; }
        };

        // ---- FORMATAÇÃO: click na máscara avança (UX padrão de tutorial)
        _mascaraEscura.MouseLeftButtonDown += (s, e) => _Proximo();
    }

    /// <summary>
    /// Starts a tour at its first step; the callbacks are optional.
    /// </summary>
    public void Iniciar(List<TourPasso> passos, System.Action onConcluido = null, System.Action onCancelado = null)
    {
        // A null list is treated like an empty one.
        _passos = passos ?? new List<TourPasso>();
        _onConcluido = onConcluido;
        _onCancelado = onCancelado;
        _indice = 0;

        // With no steps, the window is never shown and onConcluido runs right away.
        if (_passos.Count == 0)
        {
            onConcluido?.Invoke();
            return;
        }

        // The window is shown before the first step is drawn, so ActualWidth/Height and its
        // PresentationSource exist for the mask and for DPI conversion.
        _window.Show();

        // ---- FORMATAÇÃO: vincula a janela Transparente do tour para a janela principal do Revit
        try
        {
            // Sets the current process's main window as the overlay's owner; any failure is
            // ignored and the overlay still runs as a topmost window.
            var helper = new WindowInteropHelper(_window);
            helper.Owner = Process.GetCurrentProcess().MainWindowHandle;
        }
        catch { /* best-effort */ }

        _AtualizarPasso();
    }

    // ============================================================
    // ---- FORMATAÇÃO: Handlers Navegação
    // ============================================================
    private void _Cancelar()
    {
        // Closing comes before the callback, so the overlay is already gone when the caller
        // reacts.
        _window.Close();
        _onCancelado?.Invoke();
    }
    private void _Anterior()
    {
        // On the first step this does nothing; the button is hidden there anyway.
        if (_indice > 0) { _indice--; _AtualizarPasso(); }
    }
    private void _Proximo()
    {
        // Below the last index it moves forward; on the last step the same action ends the tour
        // and runs _onConcluido.
        if (_indice < _passos.Count - 1)
        {
            _indice++;
            _AtualizarPasso();
        }
        else
        {
            _window.Close();
            _onConcluido?.Invoke();
        }
    }

    // ============================================================
    // ---- FORMATAÇÃO: Atualiza passo
    // ============================================================
    private void _AtualizarPasso()
    {
        // Relies on _indice being in range, which Iniciar and the navigation handlers guarantee.
        var p = _passos[_indice];

        // For example, _indice 2 with five steps shows "PASSO 3 DE 5".
        _txtContador.Text = $"PASSO {_indice + 1} DE {_passos.Count}";
        _txtTitulo.Text = p.Titulo;
        _txtCorpo.Text = p.Texto;

        // Hidden rather than Collapsed keeps the button's column width, so the primary button does
        // not jump on the first step.
        _btnAnterior.Visibility = (_indice == 0) ? Visibility.Hidden : Visibility.Visible;
        // A step's own button text wins; otherwise the last step reads Concluir and the others
        // Proximo.
        _btnProximo.Content     = string.IsNullOrEmpty(p.TextoBotaoPrimario)
            ? (_indice == _passos.Count - 1 ? "Concluir  ✓" : "Proximo  →")
            : p.TextoBotaoPrimario;

        Rect? alvoRect = null;
        // A blank or whitespace command id means the step has no target, and the lookup is
        // skipped.
        if (!string.IsNullOrWhiteSpace(p.AlvoCommandId))
            alvoRect = _LocalizarBotaoTela(p.AlvoCommandId);

        _DesenharMascara(alvoRect);
        _PosicionarBalao(alvoRect, p.Posicao);
    }

    // ============================================================
    // ---- FORMATAÇÃO: Máscara / Geometria com Recorte Area campo
    // ============================================================
    private void _DesenharMascara(Rect? alvoRect)
    {
        // Falls back to the requested size when layout has not yet produced actual sizes.
        double w = _window.ActualWidth  > 0 ? _window.ActualWidth  : _window.Width;
        double h = _window.ActualHeight > 0 ? _window.ActualHeight : _window.Height;

        var caixaCheia = new RectangleGeometry(new Rect(0, 0, w, h));

        if (alvoRect.HasValue)
        {
            var r = alvoRect.Value;
            // Grows the target by 8 on each side; a 40x30 button at (100,50) becomes 56x46 at
            // (92,42), with corners rounded by 8.
            r.Inflate(8, 8);
            var caixaAlvo = new RectangleGeometry(r, 8, 8);

            // Exclude subtracts the rounded box from the full-window rectangle, leaving a hole
            // where the target shows through undimmed.
            var combined = new CombinedGeometry(GeometryCombineMode.Exclude, caixaCheia, caixaAlvo);
            _mascaraEscura.Data = combined;
            _aroAlvo.Visibility = Visibility.Visible;
            // The ring extends 6 more on each side; for the example above it is 68x58 at (86,36).
            _aroAlvo.Width  = r.Width  + 12;
            _aroAlvo.Height = r.Height + 12;
            Canvas.SetLeft(_aroAlvo, r.X - 6);
            Canvas.SetTop (_aroAlvo, r.Y - 6);

            // ---- FORMATAÇÃO: pulso no anel
            _AnimarPulso(_aroAlvo);
        }
        else
        {
            // With no target, the mask covers everything and the ring is collapsed.
            _mascaraEscura.Data = caixaCheia;
            _aroAlvo.Visibility = Visibility.Collapsed;
        }
    }

    // ============================================================
    // ---- FORMATAÇÃO: Posiciona balão em relação ao alvo
    // ============================================================
    private void _PosicionarBalao(Rect? alvoRect, PosicaoBalao posPreferida)
    {
        // Measuring with unbounded space gives the card its natural size within MinWidth 380 and
        // MaxWidth 460; Arrange is called so DesiredSize is settled before it is used for
        // placement.
        _balao.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        _balao.Arrange(new Rect(0, 0, _balao.DesiredSize.Width, _balao.DesiredSize.Height));
        double bw = _balao.DesiredSize.Width;
        double bh = _balao.DesiredSize.Height;

        // Uses the window's set size, which equals the virtual screen size given in the
        // constructor.
        double janelaW = _window.Width;
        double janelaH = _window.Height;

        double L, T;

        // With no target, or when Centro is requested, the card is centred and no clamping is
        // applied.
        if (!alvoRect.HasValue || posPreferida == PosicaoBalao.Centro)
        {
            // ---- FORMATAÇÃO: centraliza balão sem alvo
            L = (janelaW - bw) / 2;
            T = (janelaH - bh) / 2;
        }
        else
        {
            var alvo = alvoRect.Value;
            var pos = posPreferida;

            // ---- FORMATAÇÃO: Decide Auto se não cabe
            if (pos == PosicaoBalao.Auto)
            {
                // Auto tries below, then right, then left, each needing the card size plus 30 of
                // free space, and otherwise centres; Acima is used only when a step asks for it.
                // Example: window height 1080, target bottom 900, card height 200 gives 180 below,
                // which is less than 230, so the right side is tried next.
                double espDireita = janelaW - alvo.Right;
                double espEsquerda = alvo.Left;
                double espAbaixo = janelaH - alvo.Bottom;

                if (espAbaixo >= bh + 30)      pos = PosicaoBalao.Abaixo;
                else if (espDireita >= bw + 30) pos = PosicaoBalao.Direita;
                else if (espEsquerda >= bw + 30) pos = PosicaoBalao.Esquerda;
                else                            pos = PosicaoBalao.Centro;
            }

            // Each side leaves a 20 gap from the target and centres the card along the target's
            // other axis.
            switch (pos)
            {
                case PosicaoBalao.Direita:
                    L = alvo.Right + 20;
                    T = alvo.Top + (alvo.Height - bh) / 2;
                    break;
                case PosicaoBalao.Esquerda:
                    L = alvo.Left - bw - 20;
                    T = alvo.Top + (alvo.Height - bh) / 2;
                    break;
                case PosicaoBalao.Acima:
                    L = alvo.Left + (alvo.Width - bw) / 2;
                    T = alvo.Top - bh - 20;
                    break;
                case PosicaoBalao.Abaixo:
                    L = alvo.Left + (alvo.Width - bw) / 2;
                    T = alvo.Bottom + 20;
                    break;
                // Reached by Centro when Auto falls back to it; it matches the no-target centring.
                default:
                    L = (janelaW - bw) / 2;
                    T = (janelaH - bh) / 2;
                    break;
            }

            // ---- FORMATAÇÃO: Clamp na tela
            if (L < 16) L = 16;
            // Keeps a 16 margin from every window edge; the right and bottom checks run after the
            // left and top ones, so they decide when the card cannot fit.
            if (T < 16) T = 16;
            if (L + bw > janelaW - 16) L = janelaW - bw - 16;
            if (T + bh > janelaH - 16) T = janelaH - bh - 16;
        }

        // The coordinates are in window units, which match the canvas origin.
        Canvas.SetLeft(_balao, L);
        Canvas.SetTop(_balao, T);

        // ---- FORMATAÇÃO: fade-in
        _balao.Opacity = 0;
        // Opacity is reset to 0 and animated to 1 over 220 ms, so the card fades in again on every
        // step.
        _balao.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, System.TimeSpan.FromMilliseconds(220)));
    }

    // ============================================================
    // ---- FORMATAÇÃO: Localiza retângulo do botão na tela via Reflexão de Navegantes Autodesk
    // ============================================================
    private Rect? _LocalizarBotaoTela(string commandId)
    {
        // Any exception during the lookup is swallowed, and the step then appears without a
        // target.
        try
        {
            var ribbon = _ObterRibbon();
            if (ribbon == null) return null;

            var item = _ProcurarItemPorId(ribbon, commandId);
            if (item == null) return null;

            // Tries the item's Element property, then its FrameworkElement property, then a
            // visual-tree search for an element bound to the item.
            var fe = _GetProp(item, "Element") as FrameworkElement
                  ?? _GetProp(item, "FrameworkElement") as FrameworkElement
                  ?? _AcharFeAssociado(item);

            // Invisible or zero-sized elements yield no rectangle, because they cannot be framed
            // on screen.
            if (fe != null && fe.IsVisible && fe.ActualWidth > 0 && fe.ActualHeight > 0)
            {
                // PointToScreen returns device pixels, which are converted below.
                var topLeftScreen    = fe.PointToScreen(new Point(0, 0));
                var bottomRightScreen = fe.PointToScreen(new Point(fe.ActualWidth, fe.ActualHeight));

                // ---- FORMATAÇÃO: DPI scaling
                var src = PresentationSource.FromVisual(_window);
                double scaleX = 1, scaleY = 1;
                if (src != null && src.CompositionTarget != null)
                {
                    // TransformFromDevice scales device pixels to WPF units; at 125% scaling M11
                    // is 0.8, so screen X 1000 becomes 800.
                    var m = src.CompositionTarget.TransformFromDevice;
                    scaleX = m.M11; scaleY = m.M22;
                }

                // Subtracting the window's Left/Top moves the point from virtual-screen
                // coordinates into canvas coordinates.
                var topLeft = new Point(topLeftScreen.X * scaleX - _window.Left,
                                        topLeftScreen.Y * scaleY - _window.Top);
                var br      = new Point(bottomRightScreen.X * scaleX - _window.Left,
                                        bottomRightScreen.Y * scaleY - _window.Top);

                return new Rect(topLeft, br);
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Finds the ComponentManager type among the loaded assemblies and reads its public static
    /// Ribbon property; a missing type or property gives null.
    /// </summary>
    private object _ObterRibbon()
    {
        try
        {
            var tRibbon = _GetTypeAdWindows("Autodesk.Windows.ComponentManager");
            return tRibbon?.GetProperty("Ribbon",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null, null);
        }
        catch { return null; }
    }

    /// <summary>
    /// Walks Tabs, then each tab's Panels, then each panel's Source.Items, and returns the first
    /// matching item in that order.
    /// </summary>
    private object _ProcurarItemPorId(object ribbon, string id)
    {
        try
        {
            var tabs = _GetProp(ribbon, "Tabs") as System.Collections.IEnumerable;
            if (tabs == null) return null;

            foreach (var tab in tabs)
            {
                var panels = _GetProp(tab, "Panels") as System.Collections.IEnumerable;
                if (panels == null) continue;
                foreach (var panel in panels)
                {
                    // _GetProp returns null for a null source, so a panel without Source is
                    // skipped by the items check.
                    var source = _GetProp(panel, "Source");
                    var items  = _GetProp(source, "Items") as System.Collections.IEnumerable;
                    if (items == null) continue;

                    var achado = _Recursivo(items, id);
                    if (achado != null) return achado;
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Depth-first search that matches the Id property case-insensitively and descends into any
    /// item that exposes an enumerable Items.
    /// </summary>
    private object _Recursivo(System.Collections.IEnumerable items, string id)
    {
        foreach (var it in items)
        {
            var sid = _GetProp(it, "Id") as string;
            if (string.Equals(sid, id, System.StringComparison.OrdinalIgnoreCase))
                return it;

            var sub = _GetProp(it, "Items") as System.Collections.IEnumerable;
            if (sub != null)
            {
                var rec = _Recursivo(sub, id);
                if (rec != null) return rec;
            }
        }
        return null;
    }

    /// <summary>
    /// Searches the main window's visual tree for an element whose DataContext or Tag is this exact
    /// item instance.
    /// </summary>
    private FrameworkElement _AcharFeAssociado(object item)
    {
        try
        {
            var hwnd = Process.GetCurrentProcess().MainWindowHandle;
            var hwndSource = HwndSource.FromHwnd(hwnd);
            var root = hwndSource?.RootVisual;
            if (root == null) return null;
            return _ProcurarFePor(root, item);
        }
        catch { return null; }
    }

    /// <summary>
    /// Pre-order depth-first traversal that returns the first FrameworkElement matching by
    /// reference; a child is checked before its own descendants.
    /// </summary>
    private FrameworkElement _ProcurarFePor(System.Windows.DependencyObject root, object alvo)
    {
        int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is FrameworkElement fe)
            {
                if (ReferenceEquals(fe.DataContext, alvo) ||
                    ReferenceEquals(fe.Tag, alvo))
                    return fe;
            }
            var deep = _ProcurarFePor(child, alvo);
            if (deep != null) return deep;
        }
        return null;
    }

    /// <summary>
    /// Reads a public instance property by name; a null object, a missing property or a throwing
    /// getter all give null.
    /// </summary>
    private object _GetProp(object obj, string prop)
    {
        if (obj == null) return null;
        try { return obj.GetType().GetProperty(prop, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetValue(obj, null); }
        catch { return null; }
    }

    /// <summary>
    /// Returns the first loaded assembly's type with that full name; assemblies that throw during
    /// the lookup are skipped.
    /// </summary>
    private System.Type _GetTypeAdWindows(string fullName)
    {
        foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                var t = asm.GetType(fullName, false);
                if (t != null) return t;
            }
            catch { }
        }
        return null;
    }

    // ============================================================
    // ---- FORMATAÇÃO: Pulso no anel
    // ============================================================
    private void _AnimarPulso(UIElement el)
    {
        // Opacity swings between 0.6 and 1.0 over 900 ms each way, forever; calling this again on
        // each step replaces the previous animation on the same property.
        var anim = new DoubleAnimation
        {
            From = 0.6,
            To   = 1.0,
            Duration = System.TimeSpan.FromMilliseconds(900),
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
            EasingFunction = new SineEase(),
        };
        el.BeginAnimation(UIElement.OpacityProperty, anim);
    }

    /// <summary>
    /// Primary buttons are white on the brand colour with no border; secondary buttons use subtle
    /// theme colours with a 1-unit border.
    /// </summary>
    private Button _CriarBotao(string texto, bool primary)
    {
        var b = new Button
        {
            Content = texto,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            Padding = new Thickness(16, 7, 16, 7),
            Foreground = primary ? Brushes.White : ArtemisTheme.TextoCorpoBrush,
            Background = primary ? ArtemisTheme.RoxoMarcaBrush : ArtemisTheme.FundoSecaoSutilBrush,
            BorderThickness = new Thickness(primary ? 0 : 1),
            BorderBrush = ArtemisTheme.BordaSutilBrush,
        };

        // The parsed template replaces the default button chrome with a Border of radius 18 whose
        // colours, border and padding come from the button through TemplateBindings.
        var tmpl = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(@"
<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                 TargetType='Button'>
    <Border Background='{TemplateBinding Background}'
            BorderBrush='{TemplateBinding BorderBrush}'
            BorderThickness='{TemplateBinding BorderThickness}'
            CornerRadius='18'
            Padding='{TemplateBinding Padding}'>
        <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
    </Border>
</ControlTemplate>");
        b.Template = tmpl;

        return b;
    }
}

// ============================================================
// ---- FORMATAÇÃO: Modelos de Tour
// ============================================================
public class TourPasso
{
    /// <summary>
    /// One tour step; the fields are read by _AtualizarPasso when the step is displayed.
    /// </summary>
    public string Titulo;
    public string Texto;
    public string AlvoCommandId;
    public PosicaoBalao Posicao;
    public string TextoBotaoPrimario;

    /// <summary>
    /// Defaults give a step with no target (an empty id is skipped), Auto placement and the
    /// standard primary-button text.
    /// </summary>
    public TourPasso(string titulo, string texto, string alvoCommandId = "", PosicaoBalao pos = PosicaoBalao.Auto, string textoBtn = null)
    {
        Titulo = titulo;
        Texto = texto;
        AlvoCommandId = alvoCommandId;
        Posicao = pos;
        TextoBotaoPrimario = textoBtn;
    }
}
