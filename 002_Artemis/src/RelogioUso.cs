using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Artemis.Acesso;

namespace Artemis;

/// <summary>
/// Relógio de uso do plugin — flutua sobre a área do RaltaTix. Fica visível
/// enquanto há função aberta; some quando o usuário fecha tudo. Vive numa thread
/// STA própria (a API do Revit corre em outra); falhas são ignoradas em silêncio.
/// </summary>
internal static class RelogioUso
{
    private static Thread _thread;
    private static Dispatcher _disp;
    private static Window _win;
    private static TextBlock _lblTitulo, _lblTempo, _lblStatus, _lblAviso, _lnkAssinar;
    private static Border _btnGanhar, _pill;
    private static TextBlock _lblPill;
    private static bool _posicionadoPeloUsuario;

    // ---- Encaixa colado à janela da função aberta e acompanha a janela ----------
    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }

    [DllImport("user32.dll", EntryPoint = "GetWindowLong")] private static extern int GetWindowLong(IntPtr h, int i);
    [DllImport("user32.dll", EntryPoint = "SetWindowLong")] private static extern int SetWindowLong(IntPtr h, int i, int v);
    [DllImport("user32.dll", EntryPoint = "GetWindowRect")] private static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll", EntryPoint = "GetWindow")] private static extern IntPtr GetWindow(IntPtr h, uint cmd);
    [DllImport("user32.dll", EntryPoint = "IsWindow")] private static extern bool IsWindow(IntPtr h);
    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")] private static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll", EntryPoint = "IsIconic")] private static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")] private static extern uint GetDpiForWindow(IntPtr h);
    [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")] private static extern IntPtr MonitorFromWindow(IntPtr h, uint flags);
    [DllImport("user32.dll", EntryPoint = "GetMonitorInfo")] private static extern bool GetMonitorInfo(IntPtr mon, ref MONITORINFO mi);
    [DllImport("user32.dll", EntryPoint = "SetWindowPos")] private static extern bool SetWindowPos(IntPtr h, IntPtr depois, int x, int y, int cx, int cy, uint flags);
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")] private static extern int DwmGetWindowAttribute(IntPtr h, int attr, out RECT r, int tamanho);

    private const int GWL_EXSTYLE = -20, WS_EX_NOACTIVATE = 0x08000000, WS_EX_TOOLWINDOW = 0x00000080;
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    private const uint GW_OWNER = 4, MONITOR_DEFAULTTONEAREST = 2;
    private const uint SWP_NOSIZE = 0x0001, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;

    // Processo desta sessão e a função aberta (janela em que o relógio fica encaixado).
    private static readonly int _pid = Process.GetCurrentProcess().Id;
    private static IntPtr _alvo;
    private static System.Windows.Threading.DispatcherTimer _timerSeguir;
    private static IntPtr _revitPrincipal;
    private static bool _fechadoPeloUsuario, _semTempoVisto;
    private static int _aberturasAoFechar;
    private static Border _btnFechar;
    /// <summary>
    /// When this is set, it replaces foreground detection when choosing the dock target.
    /// </summary>
    internal static Func<IntPtr> AlvoForcado;
    /// <summary>
    /// This is replaceable. By default it is true only when the foreground window belongs to this
    /// process.
    /// </summary>
    internal static Func<bool> EmPrimeiroPlano = _RevitEmPrimeiroPlano;

    /// <summary>O usuário dispensou: some agora e não volta até cruzar o aviso de
    /// novo (ou iniciar nova função), quando ele retorna sozinho, reencaixado.</summary>
    private static void _FecharPeloUsuario()
    {
        _fechadoPeloUsuario = true;
        // This snapshots the open counter. _Atualizar clears the dismissal only once AberturasPro
        // differs from this value.
        _aberturasAoFechar = Minutagem.AberturasPro;
        _posicionadoPeloUsuario = false;
        // The target is forgotten so the next showing docks from scratch.
        _alvo = IntPtr.Zero;
        if (_win != null && _win.IsVisible) { _win.Hide(); }
    }

    private static int _agendado;

    public static void Iniciar()
    {
        Minutagem.EstadoMudou += _Agendar;
        Minutagem.DisponibilidadeMudou += _Agendar;
    }

    public static void Encerrar()
    {
        // The shutdown is queued on the clock's own dispatcher, which ends Dispatcher.Run and lets
        // the background thread exit.
        try { _disp?.BeginInvokeShutdown(DispatcherPriority.Normal); } catch { }
    }

    /// <summary>Agrupa as N chamadas de um mesmo instante em uma só atualização.</summary>
    private static void _Agendar()
    {
        try
        {
            _GarantirThread();
            // Only the first caller in a burst queues an update. Later callers see the flag
            // already at 1 and return, so N events in the same instant cost one _Atualizar.
            if (Interlocked.Exchange(ref _agendado, 1) == 1) { return; }
            // The flag is cleared before _Atualizar runs. A state change that arrives during the
            // update therefore queues a fresh pass instead of being lost.
            _disp?.BeginInvoke((Action)(() => { Interlocked.Exchange(ref _agendado, 0); _Atualizar(); }));
        }
        catch { }
    }

    private static void _GarantirThread()
    {
        // The UI thread and its dispatcher are created once and reused for the life of the
        // session.
        if (_thread != null) { return; }
        var pronto = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            // _disp must be assigned before pronto.Set(), because the caller reads it as soon as
            // the wait returns.
            _disp = Dispatcher.CurrentDispatcher;
            pronto.Set();
            Dispatcher.Run();
        })
        { IsBackground = true, Name = "RaltaTix.RelogioUso" };
        // WPF windows need an STA thread. This one is separate from the thread that runs the Revit
        // API.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // The wait gives up after 2 s. If the dispatcher is not up by then, _disp is still null
        // and the ?. in _Agendar skips that update.
        pronto.Wait(2000);
    }

    private static void _Atualizar()
    {
        try
        {
            // Dispensou: só volta após abrir uma função de verdade (contador cresce) ou ao
            // cruzar o aviso de novo.
            if (_fechadoPeloUsuario && Minutagem.AberturasPro != _aberturasAoFechar) { _fechadoPeloUsuario = false; }

            // Ao virar "sem tempo", o relógio é o aviso: volta a aparecer — mesmo
            // dispensado — até o usuário ganhar horas.
            bool agora = Minutagem.Ativa && Minutagem.SemTempo;
            // This is edge-triggered. Only the transition into "no time" overrides a dismissal, so
            // closing the clock while already out of time keeps it hidden.
            if (agora && !_semTempoVisto) { _fechadoPeloUsuario = false; }
            _semTempoVisto = agora;

            // Relógio só aparece com função aberta E RaltaTix na frente. Revit ao fundo:
            // esconde, volta na atualização seguinte.
            bool mostrar = Minutagem.Ativa
                && Minutagem.UsosAbertos > 0
                && !_fechadoPeloUsuario
                && EmPrimeiroPlano();
            if (!mostrar)
            {
                if (_win != null && _win.IsVisible) { _win.Hide(); }
                // With every function closed, a user-chosen position and the old target are
                // dropped, so the next function starts docked again.
                if (Minutagem.UsosAbertos == 0) { _posicionadoPeloUsuario = false; _alvo = IntPtr.Zero; }
                return;
            }
            // The window is built lazily, on the first time it has to appear.
            if (_win == null) { _Montar(); }

            bool semTempo = Minutagem.SemTempo;
            long s = Minutagem.SaldoSegundos;
            bool pausado = Minutagem.Pausado;

            if (semTempo)
            {
                _lblTitulo.Text = "Tempo de uso";
                _lblTempo.Text = "Tempo esgotado";
                _lblTempo.FontSize = 20;
                _lblTempo.Foreground = new SolidColorBrush(C("#FF5A6E"));
                _lblStatus.Visibility = Visibility.Collapsed;
                _lblAviso.Visibility = Visibility.Visible;
                _btnGanhar.Visibility = Visibility.Visible;
                _lnkAssinar.Visibility = Visibility.Visible;
                _pill.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Below 5 minutes the time turns amber. For example, 299 s shows "04:59" in amber
                // and 300 s shows "05:00" in the normal colour.
                bool aviso = s < 5 * 60;
                _lblTitulo.Text = "Tempo restante";
                _lblTempo.Text = _Formatar(s);
                _lblTempo.FontSize = 26;
                _lblTempo.Foreground = new SolidColorBrush(aviso ? C("#FFB800") : _CorTexto());
                _lblAviso.Visibility = Visibility.Collapsed;
                _btnGanhar.Visibility = Visibility.Visible;
                _lnkAssinar.Visibility = Visibility.Collapsed;
                _pill.Visibility = pausado ? Visibility.Visible : Visibility.Collapsed;
                _lblStatus.Visibility = pausado ? Visibility.Visible : Visibility.Collapsed;
                _lblStatus.Text = "Sem atividade — a contagem volta quando você usar o plugin.";
            }

            // Docking runs on the transition to visible. After that, the 100 ms timer keeps it
            // attached.
            if (!_win.IsVisible)
            {
                _win.Show();
                if (!_posicionadoPeloUsuario) { _Encaixar(); }
            }
        }
        catch { }
    }

    // Formata saldo em segundos: mm:ss, ou h:mm:ss quando passa de 1 hora.
    private static string _Formatar(long s)
    {
        // A negative balance is shown as zero.
        if (s < 0) { s = 0; }
        // For example, 3725 s gives h=1, m=2, seg=5, shown as "1:02:05". 59 s gives "00:59".
        long h = s / 3600, m = (s % 3600) / 60, seg = s % 60;
        return h > 0 ? $"{h}:{m:00}:{seg:00}" : $"{m:00}:{seg:00}";
    }

    #region interface

    private static void _Montar()
    {
        bool escuro = FrontEnd.Shared.ArtemisTheme.IsEscuro;
        var fundo = escuro ? C("#0E1220") : C("#FFFFFF");
        var borda = escuro ? C("#2A3550") : C("#D8DDE6");
        var mudo = escuro ? C("#9AA4BD") : C("#6B7280");
        var ciano = C("#00D9FF");

        _win = new Window
        {
            Title = "RaltaTix — Tempo de uso",
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            FontFamily = new FontFamily("Segoe UI"),
        };
        // The extended style can only be set once the HWND exists, which is why this runs in
        // SourceInitialized.
        _win.SourceInitialized += (_, _) =>
        {
            IntPtr h = new WindowInteropHelper(_win).Handle;
            int ex = GetWindowLong(h, GWL_EXSTYLE);
            // NOACTIVATE stops clicks on the clock from taking focus from Revit or the function
            // window. TOOLWINDOW keeps it out of Alt+Tab.
            SetWindowLong(h, GWL_EXSTYLE, ex | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
        };

        var pnl = new Border
        {
            Background = new SolidColorBrush(fundo),
            BorderBrush = new SolidColorBrush(borda),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 12, 16, 14),
            Margin = new Thickness(10),
            Width = 250,
            Cursor = Cursors.SizeAll,
            Effect = new DropShadowEffect { Color = Colors.Black, ShadowDepth = 0, BlurRadius = 16, Opacity = escuro ? 0.6 : 0.25 },
        };
        // Buttons are checked first so that their MouseLeftButtonUp still fires rather than being
        // swallowed by DragMove.
        pnl.MouseLeftButtonDown += (_, a) =>
        {
            // Clique em botão (Ganhar horas / Fechar / assinar) não pode virar "arrasto".
            if (a.OriginalSource is DependencyObject orig
                && (_DentroDe(orig, _btnGanhar) || _DentroDe(orig, _btnFechar) || _DentroDe(orig, _lnkAssinar)))
            { return; }
            // Arrastar solta o relógio: ele fica na nova posição e não é mais
            // reencaixado sozinho (o usuário escolheu onde ele fica).
            bool prev = _posicionadoPeloUsuario;
            // DragMove blocks until the mouse is released, so comparing against these values tells
            // a real drag from a plain click.
            double left0 = _win.Left, top0 = _win.Top;
            _posicionadoPeloUsuario = true;
            try { _win.DragMove(); } catch { }
            // Clique simples (sem arrasto): a janela não anda — isso não vira
            // "posição escolhida".
            if (Math.Abs(_win.Left - left0) < 1 && Math.Abs(_win.Top - top0) < 1)
            { _posicionadoPeloUsuario = prev; }
        };

        var stack = new StackPanel();

        // Faixa de cabeçalho: relógio + rótulo + X de fechar.
        var topo = new Grid();
        topo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        topo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        topo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        topo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        Path icone = new()
        {
            Data = Geometry.Parse("M 10,2 A 8,8 0 1 0 10.01,2 Z M 10,6 L 10,10 L 13,12"),
            Stroke = new SolidColorBrush(ciano), StrokeThickness = 1.6,
            Width = 14, Height = 14, Stretch = Stretch.Uniform,
            Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        topo.Children.Add(icone);

        _lblTitulo = new TextBlock
        {
            Text = "Tempo restante", FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(mudo), VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(_lblTitulo, 1);
        topo.Children.Add(_lblTitulo);

        // Marcador PAUSADO (mostra que a contagem só congela sem atividade — não zera).
        _lblPill = new TextBlock
        {
            Text = "PAUSADO", FontSize = 9, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(C("#1A1300")),
        };
        _pill = new Border
        {
            Background = new SolidColorBrush(C("#FFB800")),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 1, 6, 1),
            Child = _lblPill,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        Grid.SetColumn(_pill, 2);
        topo.Children.Add(_pill);

        // X — sem bordinha: ícone leve, círculo que só aparece no hover. Área de clique
        // amarrada no topo-direito (cola na pílula PAUSADO), não estica na largura toda.
        Path xCruz = new()
        {
            Data = Geometry.Parse("M 0,0 L 8,8 M 8,0 L 0,8"),
            Stroke = new SolidColorBrush(mudo), StrokeThickness = 1.5,
            Width = 8, Height = 8, Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        _btnFechar = new Border
        {
            Width = 20, Height = 20, CornerRadius = new CornerRadius(10),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand, Margin = new Thickness(6, -4, -8, 0), VerticalAlignment = VerticalAlignment.Top,
            ToolTip = "Fechar (volta ao abrir outra função)",
            Child = xCruz,
        };
        var fundoHover = new SolidColorBrush(escuro ? C("#1E2540") : C("#EEF1F6"));
        _btnFechar.MouseEnter += (_, _) => _btnFechar.Background = fundoHover;
        _btnFechar.MouseLeave += (_, _) => _btnFechar.Background = Brushes.Transparent;
        // Handled stops the release from bubbling to the panel.
        _btnFechar.MouseLeftButtonUp += (_, a) => { a.Handled = true; _FecharPeloUsuario(); };
        Grid.SetColumn(_btnFechar, 3);
        topo.Children.Add(_btnFechar);

        stack.Children.Add(topo);

        // Tempo restante — bem grande, o foco do relógio.
        _lblTempo = new TextBlock
        {
            FontSize = 26, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(_CorTexto()),
            Margin = new Thickness(0, 4, 0, 0),
        };
        stack.Children.Add(_lblTempo);

        _lblStatus = new TextBlock
        {
            FontSize = 11, Foreground = new SolidColorBrush(mudo),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        stack.Children.Add(_lblStatus);

        _lblAviso = new TextBlock
        {
            Text = "Termine o que está fazendo. Para continuar usando, ganhe mais horas.",
            FontSize = 11.5, Foreground = new SolidColorBrush(mudo),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        stack.Children.Add(_lblAviso);

        _btnGanhar = _BotaoGanhar();
        _btnGanhar.Margin = new Thickness(0, 10, 0, 0);
        _btnGanhar.Visibility = Visibility.Collapsed;
        stack.Children.Add(_btnGanhar);

        _lnkAssinar = new TextBlock
        {
            Text = "ou assine um plano", FontSize = 11.5, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(C("#1E78C8")),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 7, 0, 0),
            Cursor = Cursors.Hand, Visibility = Visibility.Collapsed,
        };
        _lnkAssinar.MouseEnter += (_, _) => _lnkAssinar.TextDecorations = TextDecorations.Underline;
        _lnkAssinar.MouseLeave += (_, _) => _lnkAssinar.TextDecorations = null;
        _lnkAssinar.MouseLeftButtonUp += (_, a) => { a.Handled = true; Minutagem.AbrirAssinarAsync(); };
        stack.Children.Add(_lnkAssinar);

        pnl.Child = stack;
        _win.Content = pnl;

        // Persegue a janela da função: revalida a posição a cada 100 ms enquanto o
        // relógio está visível e não foi posicionado pelo usuário.
        _timerSeguir = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal)
        { Interval = TimeSpan.FromMilliseconds(100) };
        // The timer runs for the rest of the session. Ticks do nothing while the clock is hidden
        // or was placed by the user.
        _timerSeguir.Tick += (_, _) =>
        {
            if (_win != null && _win.IsVisible && !_posicionadoPeloUsuario)
            { _Encaixar(); }
        };
        _timerSeguir.Start();
    }

    /// <summary>Botão "Ganhar horas".</summary>
    private static Border _BotaoGanhar()
    {
        var gradiente = new LinearGradientBrush(C("#3FB8FF"), C("#1464BE"), 0);
        // Freezing makes the brush read-only and shareable across threads.
        gradiente.Freeze();
        var btn = new Border
        {
            Background = gradiente,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(0, 8, 0, 8),
            Cursor = Cursors.Hand,
            Child = new TextBlock
            {
                Text = "Ganhar horas", FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
            },
        };
        btn.MouseEnter += (_, _) => btn.Opacity = 0.9;
        btn.MouseLeave += (_, _) => btn.Opacity = 1.0;
        btn.MouseLeftButtonUp += (_, a) => { a.Handled = true; Minutagem.AbrirGanharHorasAsync(); };
        return btn;
    }

    #endregion

    #region encaixe na janela da função

    /// <summary>Coloca o relógio colado, logo abaixo/acima da janela da função aberta
    /// por último. Sem janela visível, ancora no canto inferior-direito da janela
    /// do Revit.</summary>
    private static void _Encaixar()
    {
        try
        {
            IntPtr eu = new WindowInteropHelper(_win).Handle;
            RECT copia;
            if (eu == IntPtr.Zero || !GetWindowRect(eu, out copia)) { return; }
            // The size includes the panel's 10 DIP margin, which makes room for the shadow. The
            // visible card is smaller by that margin on every side.
            int larg = copia.Right - copia.Left, alt = copia.Bottom - copia.Top;
            if (_revitPrincipal == IntPtr.Zero || !IsWindow(_revitPrincipal))
            { _revitPrincipal = Process.GetCurrentProcess().MainWindowHandle; }

            // Janela em primeiro plano (recusados: o próprio relógio e a janela principal).
            IntPtr achado = AlvoForcado != null ? AlvoForcado() : _RaizPlugin(GetForegroundWindow(), eu);
            // When the foreground window is not a valid plugin window, the last target is kept.
            // The clock then stays docked while focus is elsewhere.
            if (achado != IntPtr.Zero) { _alvo = achado; }

            // Alvo morto, oculto ou minimizado? Volta ao canto do Revit.
            if (_alvo != IntPtr.Zero && (!IsWindow(_alvo) || !IsWindowVisible(_alvo) || IsIconic(_alvo)))
            { _alvo = IntPtr.Zero; }

            // The offsets below are in DIPs and are scaled to physical pixels, because
            // SetWindowPos works in pixels.
            double esc = _Escala(eu);
            // For example, at 144 DPI (esc 1.5) this is 15 px, so the visible card, not the
            // transparent margin, touches the target.
            int off = (int)Math.Round(10 * esc);   // margem da sombra do relógio
            int gap = (int)Math.Round(4 * esc);    // folga entre o relógio e o alvo
            int x, y;
            RECT alvo;
            if (_alvo != IntPtr.Zero && _Visivel(_alvo, out alvo))
            {
                RECT wa = _AreaDeTrabalho(_alvo);
                // For example, a 130 px window with off 10 gives bw=110, the height of the card
                // alone.
                int bw = alt - 2 * off;            // altura visível do relógio (sem a sombra)
                // This centres the clock horizontally on the target.
                x = alvo.Left + (alvo.Right - alvo.Left) / 2 - larg / 2;
                if (alvo.Bottom + gap + bw <= wa.Bottom) { y = alvo.Bottom + gap - off; }      // cabe embaixo
                else if (alvo.Top - gap - bw >= wa.Top) { y = alvo.Top - gap - bw - off; }     // cai em cima
                else { x = alvo.Right - larg + off - (int)Math.Round(12 * esc); y = alvo.Top + (int)Math.Round(44 * esc) - off; } // sem espaço: canto superior-direito, dentro do alvo
                // The result is clamped to the work area, while still letting the transparent
                // shadow margin hang past the edge.
                x = Math.Max(wa.Left - off, Math.Min(x, wa.Right - larg + off));
            }
            else
            {
                // Sem janela da função: canto do Revit.
                RECT r;
                // With no Revit window found, the clock is left where it is.
                if (_revitPrincipal == IntPtr.Zero || !_Visivel(_revitPrincipal, out r)) { return; }
                // These place the clock at the bottom-right of Revit, inset by 24 and 48 DIPs.
                x = r.Right - larg + off - (int)Math.Round(24 * esc);
                y = r.Bottom - alt + off - (int)Math.Round(48 * esc);
            }
            // Só move se a posição mudou — sem repaint gratuito.
            if (copia.Left != x || copia.Top != y)
            { SetWindowPos(eu, IntPtr.Zero, x, y, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE); }
        }
        catch { }
    }

    /// <summary>Caminha da janela do foco até a raiz dona dela. Recusa janelas de
    /// outro processo, a janela principal do Revit e a do próprio relógio.</summary>
    private static IntPtr _RaizPlugin(IntPtr fg, IntPtr eu)
    {
        if (fg == IntPtr.Zero || fg == eu) { return IntPtr.Zero; }
        // Windows from other processes are rejected. Only this Revit session's windows can be
        // targets.
        GetWindowThreadProcessId(fg, out uint pid);
        if ((int)pid != _pid) { return IntPtr.Zero; }
        IntPtr raiz = fg;
        // At most 12 owner hops are taken, so an unusual owner chain cannot loop forever.
        for (int i = 0; i < 12; i++)
        {
            IntPtr dono = GetWindow(raiz, GW_OWNER);
            // The walk stops below Revit's main window, so the result is the top-level plugin
            // window that Revit owns.
            if (dono == IntPtr.Zero || dono == _revitPrincipal) { break; }
            raiz = dono;
        }
        return (raiz != _revitPrincipal && raiz != eu) ? raiz : IntPtr.Zero;
    }

    /// <summary>Retângulo visível (sombra fora) ou, sem DWM, o retângulo inteiro.</summary>
    private static bool _Visivel(IntPtr h, out RECT r)
    {
        try
        {
            // DWM frame bounds leave out the invisible resize borders, so docking lines up with
            // what is drawn. An empty or failed result falls back to GetWindowRect.
            if (DwmGetWindowAttribute(h, DWMWA_EXTENDED_FRAME_BOUNDS, out r, Marshal.SizeOf(typeof(RECT))) == 0 && r.Right > r.Left)
            { return true; }
        }
        catch { }
        return GetWindowRect(h, out r);
    }

    /// <summary>Fator de escala (DPI) da janela.</summary>
    private static double _Escala(IntPtr h)
    {
        // 96 DPI is scale 1.0. For example, 120 gives 1.25 and 144 gives 1.5. A result of 0, or a
        // missing API, means 1.0.
        try { uint d = GetDpiForWindow(h); if (d > 0) { return d / 96.0; } } catch { }
        return 1.0;
    }

    /// <summary>Área útil do monitor da janela (sem taskbar).</summary>
    private static RECT _AreaDeTrabalho(IntPtr h)
    {
        // GetMonitorInfo requires cbSize to be set before the call.
        MONITORINFO mi = new() { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
        // NEAREST always returns a monitor, even when the window is off-screen.
        IntPtr mon = MonitorFromWindow(h, MONITOR_DEFAULTTONEAREST);
        if (mon != IntPtr.Zero && GetMonitorInfo(mon, ref mi)) { return mi.rcWork; }
        // The fallback is the primary screen's work area as reported by WPF.
        Rect tela = SystemParameters.WorkArea;
        return new RECT { Left = (int)tela.Left, Top = (int)tela.Top, Right = (int)tela.Right, Bottom = (int)tela.Bottom };
    }

    // Cor de texto adaptada ao tema (escuro/claro).
    private static Color _CorTexto() => FrontEnd.Shared.ArtemisTheme.IsEscuro ? C("#E6EAF5") : C("#1E2A44");

    /// <summary>Sobe os pais do visual tree buscando o elemento alvo.</summary>
    private static bool _DentroDe(DependencyObject d, DependencyObject alvo)
    {
        for (DependencyObject cur = d; cur != null; cur = VisualTreeHelper.GetParent(cur))
        { if (ReferenceEquals(cur, alvo)) { return true; } }
        return false;
    }

    /// <summary>
    /// This accepts "#RRGGBB". A string that cannot be parsed throws.
    /// </summary>
    private static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>True se uma janela deste processo do Revit está em primeiro plano.</summary>
    private static bool _RevitEmPrimeiroPlano()
    {
        IntPtr h = GetForegroundWindow();
        // When no window has the foreground, the result is treated as not in front.
        if (h == IntPtr.Zero) { return false; }
        GetWindowThreadProcessId(h, out uint pid);
        return (int)pid == _pid;
    }

    #endregion
}
