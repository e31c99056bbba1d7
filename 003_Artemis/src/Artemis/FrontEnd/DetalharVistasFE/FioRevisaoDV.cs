/*
 * Runs a dedicated background STA thread with its own WPF Dispatcher so review windows live off
 * the caller's UI thread, and keeps those windows stacked just above the main window. Garantir
 * starts that thread once under a lock and waits for its Dispatcher. _Corpo runs the message loop,
 * and _Aquecer then creates a hidden owner window, starts the probe and, from a pool thread, arms
 * an event watcher plus a 150 ms timer that both call _Avaliar. _Avaliar hides the thread's
 * windows while the main window is minimized, shows them again afterwards, and otherwise raises
 * them just under whatever sits above the main window. Encerrar tears these pieces down and stops
 * the Dispatcher, and SondaDoFioDV logs stalls of that Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    /// <summary>
    /// All state for the current thread hangs off one Estado: _atual is the live one seen from any
    /// thread, while _meu is set only on the review thread itself.
    /// </summary>
    internal static class FioRevisaoDV
    {
        public const string CHAVE = "dv_revisao_fio_proprio";
        public const bool PADRAO = true;
        public const int TETO_SUBIDA_MS = 3000;
        public const int REDE_Z_MS = 150;
        public const int TETO_RESPOSTA_MS = 50;
        public const DispatcherPriority PRIORIDADE = DispatcherPriority.Loaded;
        private static readonly object _lk = new object();
        /// <summary>
        /// Published only after the thread has produced its Dispatcher, and cleared by Encerrar or
        /// when the thread body exits.
        /// </summary>
        private static volatile Estado _atual;
        /// <summary>
        /// Process id cached on first use by _Avaliar; zero means not yet read.
        /// </summary>
        private static uint _pidMeu;
        /// <summary>
        /// Thread-static, so it is non-null only on the review thread; NaThreadDoFio, LogDoFio,
        /// PorDonoOculto and Marcar all test it.
        /// </summary>
        [ThreadStatic]
        private static Estado _meu;
        /// <summary>
        /// Handle of the main window that the review windows are kept above; while zero, _Avaliar
        /// does nothing.
        /// </summary>
        public static volatile IntPtr HwndPrincipal;
        internal static Action<string> Saida = null;
        /// <summary>
        /// Log lines produced on the review thread wait here until a pool thread writes them out
        /// through _Escoar.
        /// </summary>
        private static readonly ConcurrentQueue<string> _linhasDoFio = new ConcurrentQueue<string>();
        /// <summary>
        /// 1 while a drain worker is scheduled or running, 0 otherwise; only changed with
        /// Interlocked operations.
        /// </summary>
        private static int _escoando;
        private const uint GW_OWNER = 4;
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOPMOST = 0x00000008;
        private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_ASYNCWINDOWPOS = 0x4000;
        private const uint WM_NULL = 0x0000;
        private const uint SMTO_ABORTIFHUNG = 0x0002;

        private delegate bool EnumProc(IntPtr h, IntPtr p);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumProc f, IntPtr p);
        [DllImport("user32.dll")]
        private static extern bool EnumThreadWindows(uint idThread, EnumProc f, IntPtr p);
        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr h, uint cmd);
        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr h);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")]
        private static extern bool IsWindowEnabled(IntPtr h);
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr h, int i);
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr h, IntPtr depois, int x, int y, int cx, int cy, uint f);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SendMessageTimeout(IntPtr h, uint msg, UIntPtr w, IntPtr l, uint flags, uint teto, out UIntPtr r);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        /// <summary>
        /// Picks the first sink that applies: the Saida override, then the queued path when on the
        /// review thread, then BatchLog directly. Every failure is swallowed, so logging can never
        /// throw into the window code.
        /// </summary>
        internal static void Log(string s)
        {
            try
            {
                Action<string> reead = Saida;
                if (reead != null) { reead("  [REVISAO-UI] " + s); return; }
                if (LogDoFio("  [REVISAO-UI] " + s)) return;
                Artemis.BackEnd.Detalhamento.BatchLog.Log("  [REVISAO-UI] " + s);
            }
            catch { }
        }

        /// <summary>
        /// Returns false off the review thread so the caller logs directly. On that thread the line
        /// is queued, and the 0-to-1 exchange on _escoando makes only one caller schedule a drain
        /// worker. If scheduling fails the flag is reset so a later line retries; the line stays
        /// queued and true is still returned.
        /// </summary>
        internal static bool LogDoFio(string linha)
        {
            if (_meu == null) return false;
            _linhasDoFio.Enqueue(linha);
            if (Interlocked.CompareExchange(ref _escoando, 1, 0) == 0)
            {
                try { ThreadPool.QueueUserWorkItem(delegate { _Escoar(); }); }
                catch { Interlocked.Exchange(ref _escoando, 0); }
            }
            return true;
        }

        /// <summary>
        /// Writes every queued line, then clears the flag and checks again. A line enqueued after
        /// the last dequeue but before the flag was cleared saw the flag at 1 and scheduled
        /// nothing, so the worker reclaims the flag and loops; if another caller already reclaimed
        /// it, that caller's worker takes over.
        /// </summary>
        private static void _Escoar()
        {
            while (true)
            {
                string s;
                while (_linhasDoFio.TryDequeue(out s))
                {
                    try { BackEnd.Detalhamento.BatchLog.Log(s); } catch { }
                }

                Interlocked.Exchange(ref _escoando, 0);

                if (_linhasDoFio.IsEmpty
                    || Interlocked.CompareExchange(ref _escoando, 1, 0) != 0)
                    break;
            }
        }

        /// <summary>
        /// Returns null unless a live, non-closed state exists whose Dispatcher has not begun
        /// shutting down, so callers can fall back when the thread is absent.
        /// </summary>
        public static Dispatcher Dispatcher
        {
            get
            {
                Estado e = _atual;
                if (e == null || e.Encerrado) return null;
                Dispatcher d = e.Disp;
                if (d == null || d.HasShutdownStarted) return null;
                return d;
            }
        }

        public static bool NaThreadDoFio { get { return _meu != null; } }

        /// <summary>
        /// Reuses the running thread when its state is open, its Dispatcher is not shutting down
        /// and the thread is alive; otherwise starts a new one. On failure it returns null with the
        /// reason in motivo; novo is true only when this call created the thread. The lock is held
        /// through the wait of up to 3000 ms, so concurrent callers block and then see the result.
        /// </summary>
        public static Dispatcher Garantir(out string motivo, out bool novo)
        {
            motivo = null;
            novo = false;
            lock (_lk)
            {
                Estado atual = _atual;
                if (atual != null && !atual.Encerrado && atual.Disp != null
                    && !atual.Disp.HasShutdownStarted
                    && atual.Thread != null && atual.Thread.IsAlive)
                    return atual.Disp;

                Stopwatch cr = Stopwatch.StartNew();
                Estado e = new Estado();
                // The caller's cultures are copied onto the new thread so that formatting there
                // matches the caller's.
                CultureInfo cult = null; CultureInfo cultUi = null;
                try
                {
                    cult = Thread.CurrentThread.CurrentCulture;
                    cultUi = Thread.CurrentThread.CurrentUICulture;
                }
                catch { }

                ManualResetEventSlim pronto = new ManualResetEventSlim(false);
                Exception falha = null;
                try
                {
                    // falha is written by the new thread before it signals pronto, so it is
                    // readable here once the wait returns.
                    Thread th = new Thread(delegate()
                    {
                        _Corpo(e, cult, cultUi, pronto, delegate(Exception ex) { falha = ex; });
                    });
                    // WPF windows need an STA thread; being a background thread, it does not keep
                    // the process alive.
                    th.SetApartmentState(ApartmentState.STA);
                    th.IsBackground = true;
                    th.Name = "RaltaTix - revisao";
                    e.Thread = th;
                    th.Start();
                }
                catch (Exception ex)
                {
                    motivo = "a thread nao nasceu: " + ex.Message;
                    Log("fio: nao subiu (" + motivo + ") - modo antigo");
                    return null;
                }

                // A timeout and a failed start both end here: a timeout yields the wait message,
                // while a signalled start without a Dispatcher reports the captured exception.
                bool nasceu = false;
                try { nasceu = pronto.Wait(TETO_SUBIDA_MS); } catch { }

                Dispatcher disp = e.Disp;
                if (!nasceu || disp == null)
                {
                    motivo = !nasceu
                        ? "o Dispatcher nao apareceu em " + TETO_SUBIDA_MS + " ms"
                        : (falha != null ? falha.GetType().Name + ": " + falha.Message : "sem Dispatcher");
                    // The state is never published; marking it closed makes a late-starting thread
                    // skip _Aquecer's setup, and a shutdown is posted only if a Dispatcher already
                    // exists.
                    e.Encerrado = true;
                    try { if (disp != null) disp.BeginInvokeShutdown(DispatcherPriority.Background); }
                    catch { }
                    Log("fio: nao subiu (" + motivo + ") - modo antigo");
                    return null;
                }

                _atual = e;
                novo = true;
                Log("fio: pronto em " + cr.ElapsedMilliseconds + " ms");
                return disp;
            }
        }

        /// <summary>
        /// Body of the review thread. It creates the Dispatcher, fills the state, signals Garantir,
        /// queues the warm-up and runs the message loop until shutdown, then logs its exit counters
        /// and unpublishes itself.
        /// </summary>
        private static void _Corpo(Estado e, CultureInfo cult, CultureInfo cultUi,
            ManualResetEventSlim pronto, Action<Exception> falhou)
        {
            Dispatcher d = null;
            try
            {
                try
                {
                    d = Dispatcher.CurrentDispatcher;
                    // Marking unhandled exceptions as handled keeps one failing review window from
                    // ending the whole loop.
                    d.UnhandledException += delegate (object s, DispatcherUnhandledExceptionEventArgs a)
                    {
                        if (a.Handled) return;
                        a.Handled = true;
                        Log("fio: excecao numa janela da revisao (o fio seguiu): " + a.Exception);
                    };
                    try
                    {
                        if (cult != null) Thread.CurrentThread.CurrentCulture = cult;
                        if (cultUi != null) Thread.CurrentThread.CurrentUICulture = cultUi;
                    }
                    catch { }
                    SynchronizationContext.SetSynchronizationContext(
                        new DispatcherSynchronizationContext(d));
                    // The native thread id is needed by EnumThreadWindows; _Avaliar does nothing
                    // while it is still zero.
                    e.IdNativo = unchecked((int)GetCurrentThreadId());
                    _meu = e;
                    // Disp is set last because a non-null Disp is what Garantir and the code below
                    // treat as a successful start.
                    e.Disp = d;
                }
                catch (Exception ex)
                {
                    try { falhou(ex); }
                    catch { }
                }
                finally
                {
                    // Signalling in finally means Garantir stops waiting even when setup throws,
                    // instead of running out its full timeout.
                    try { pronto.Set(); } catch { }
                }

                if (e.Disp == null) return;

                try
                {
                    // Queued at Background priority so the warm-up runs only once the loop is
                    // running and higher-priority work has gone through.
                    d.BeginInvoke(DispatcherPriority.Background,
                        (Action)delegate { _Aquecer(e); });
                }
                catch { }

                // Run is restarted after an exception unless the Dispatcher is already shutting
                // down, in which case the loop ends.
                while (true)
                {
                    try
                    {
                        Dispatcher.Run();
                        break;
                    }
                    catch (Exception ex)
                    {
                        Log("fio: o laco das janelas lancou (recomeca): " + ex.Message);
                        if (d.HasShutdownStarted) break;
                    }
                }

                // TEncerrar is the timestamp stored by Encerrar, so the logged figure is the time
                // from the close request to loop exit; with no request it prints a question mark.
                long tEnc = Interlocked.Read(ref e.TEncerrar);
                Log("fio: encerrado em " + (tEnc > 0
                    ? ((long)((Stopwatch.GetTimestamp() - tEnc) * 1000.0
                        / Stopwatch.Frequency)).ToString()
                    : "?") + " ms (subiu a frente " + e.Subidas
                    + " vez(es), " + e.SemResposta + " sem resposta)");
            }
            catch (Exception ex)
            {
                Log("fio: o corpo da thread lancou: " + ex);
            }
            finally
            {
                _meu = null;
                // Encerrar may already have cleared _atual and a later Garantir may have published
                // a newer state, so only this state is removed.
                lock (_lk) { if (_atual == e) _atual = null; }
            }
        }

        /// <summary>
        /// Runs on the review thread right after start-up. It creates the hidden owner, parses the
        /// shared styles into a resource dictionary whose result is discarded, and turns on the
        /// probe. It then hands the z-order machinery to a pool thread.
        /// </summary>
        private static void _Aquecer(Estado e)
        {
            if (e.Encerrado) return;
            try { _GarantirDono(e); }
            catch (Exception ex) { Log("fio: dono oculto nao criado: " + ex.Message); }

            try {
                System.Windows.Markup.XamlReader.Parse(
                    "<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                    "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>" +
                    ArtemisStyles.AplicarTema(ArtemisStyles.ResourcesXaml) + "</ResourceDictionary>");
            } catch { }

            // Created here because its DispatcherTimer binds to the Dispatcher of the thread that
            // creates it.
            try { e.Sonda = new SondaDoFioDV(); e.Sonda.Ligar(); }
            catch { }

            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    if (e.Encerrado) return;
                    // Each window event the watcher reports triggers an evaluation; when it fails
                    // to arm, the 150 ms timer alone keeps the order.
                    VigiaEventosJanela vig = VigiaEventosJanela.Iniciar(0, delegate (uint ev, IntPtr h)
                    {
                        _Avaliar(e, ev, h);
                    }, 250, 15);
                    e.Vigia = vig;
                    if (!vig.Armada)
                        Log("fio: gancho de ordem Z nao armou (" + vig.Falha
                            + ") - so a rede de " + REDE_Z_MS + " ms");
                    // Encerrar disposes only the watcher and timer it finds in the state, so
                    // anything created after it ran is stopped here by these late checks.
                    if (e.Encerrado)
                    {
                        try { vig.Parar(); } catch { }
                        return;
                    }
                    Timer rede = new Timer(delegate
                    {
                        _Avaliar(e, 0, IntPtr.Zero);
                    }, null, REDE_Z_MS, REDE_Z_MS);
                    e.Rede = rede;
                    if (e.Encerrado)
                    {
                        try { rede.Dispose(); } catch { }
                        e.Rede = null;
                        try { vig.Parar(); } catch { }
                    }
                }
                catch (Exception ex) { Log("fio: gerente de ordem Z: " + ex.Message); }
            });
        }

        /// <summary>
        /// Creates a zero-size, borderless, unactivated window that stays out of the taskbar, and
        /// gets its handle without showing it. Repeated calls do nothing once it exists.
        /// </summary>
        private static void _GarantirDono(Estado e)
        {
            if (e.DonoOculto != null) return;
            Window dono = new Window();
            dono.Width = 0; dono.Height = 0;
            dono.WindowStyle = WindowStyle.None;
            dono.ShowInTaskbar = false;
            dono.ShowActivated = false;
            dono.ResizeMode = ResizeMode.NoResize;
            dono.Title = "RaltaTix — revisão";
            e.HDono = new WindowInteropHelper(dono).EnsureHandle();
            e.DonoOculto = dono;
        }

        /// <summary>
        /// Returns false off the review thread or for a null window. Otherwise the window is owned
        /// by the hidden owner, which lets _JanelasDoFio count it, and true is returned even when
        /// setting the owner failed and was only logged.
        /// </summary>
        public static bool PorDonoOculto(Window w)
        {
            Estado e = _meu;
            if (e == null || w == null) return false;
            try
            {
                _GarantirDono(e);
                if (e.HDono != IntPtr.Zero)
                    new WindowInteropHelper(w).Owner = e.HDono;
            }
            catch (Exception ex) { Log("fio: dono oculto: " + ex.Message); }
            return true;
        }

        /// <summary>
        /// Forwards a labelled interval to the probe, and only on the review thread while the probe
        /// exists.
        /// </summary>
        public static void Marcar(string rotulo, long t0)
        {
            Estado e = _meu;
            if (e == null || e.Sonda == null) return;
            e.Sonda.Marcar(rotulo, t0);
        }

        /// <summary>
        /// Marks the state closed and unpublishes it under the lock, so a second call returns early
        /// and the next Garantir starts a fresh thread. The timer is disposed at once and the
        /// watcher is stopped on a pool thread. The probe, the owner window and the Dispatcher
        /// itself are shut down by work queued on the review thread.
        /// </summary>
        public static void Encerrar()
        {
            Estado e;
            lock (_lk)
            {
                e = _atual;
                if (e == null || e.Encerrado) return;
                e.Encerrado = true;
                _atual = null;
            }
            Interlocked.Exchange(ref e.TEncerrar, Stopwatch.GetTimestamp());

            try
            {
                Timer rd = e.Rede; e.Rede = null;
                if (rd != null) rd.Dispose();
            }
            catch { }
            VigiaEventosJanela vig = e.Vigia;
            if (vig != null)
                ThreadPool.QueueUserWorkItem(delegate { try { vig.Parar(); } catch { } });

            Dispatcher d = e.Disp;
            if (d == null) return;
            try
            {
                d.BeginInvoke(DispatcherPriority.Loaded, (Action)delegate
                {
                    try { if (e.Sonda != null) e.Sonda.Desligar(); } catch { }
                    try { if (e.DonoOculto != null) e.DonoOculto.Close(); } catch { }
                    e.DonoOculto = null;
                    try { d.BeginInvokeShutdown(DispatcherPriority.Background); } catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// Requests one evaluation on a pool thread; skipped when no open state exists.
        /// </summary>
        public static void ReavaliarZ()
        {
            Estado e = _atual;
            if (e == null || e.Encerrado) return;
            try { ThreadPool.QueueUserWorkItem(delegate{ _Avaliar(e, 0, IntPtr.Zero); }); }
            catch { }
        }

        /// <summary>
        /// Queues work on the review thread at Loaded priority; when the Dispatcher is missing or
        /// shutting down the work is dropped.
        /// </summary>
        private static void _Postar(Estado e, Action a)
        {
            try
            {
                Dispatcher d = e.Disp;
                if (d != null && !d.HasShutdownStarted)
                    d.BeginInvoke(DispatcherPriority.Loaded, a);
            }
            catch { }
        }

        /// <summary>
        /// Runs on pool, timer or watcher threads, never on the review thread. The Avaliando
        /// exchange drops overlapping calls, which also keeps the plain increments of Subidas and
        /// SemResposta from racing.
        /// </summary>
        private static void _Avaliar(Estado e, uint evento, IntPtr hEvento)
        {
            if (e == null || e.Encerrado || e.IdNativo == 0) return;
            if (Interlocked.CompareExchange(ref e.Avaliando, 1, 0) != 0) return;
            try
            {
                IntPtr hArtemis = HwndPrincipal;
                if (hArtemis == IntPtr.Zero || !IsWindow(hArtemis)) return;

                // Escondidas flips 0 to 1 on minimize and 1 to 0 on restore, so each transition
                // queues one hide or one restore however often this runs.
                if (IsIconic(hArtemis))
                {
                    if (Interlocked.CompareExchange(ref e.Escondidas, 1, 0) == 0)
                        _Postar(e, delegate { _EsconderTodas(e); });
                    return;
                }
                if (Interlocked.CompareExchange(ref e.Escondidas, 0, 1) == 1)
                {
                    _Postar(e, delegate { _DevolverEscondidas(e); });
                    return;
                }
                if (!IsWindowEnabled(hArtemis)) return;

                uint pidMeu = _pidMeu;
                if (pidMeu == 0)
                {
                    try { pidMeu = unchecked((uint)Process.GetCurrentProcess().Id); _pidMeu = pidMeu; }
                    catch { }
                }

                // A foreground window owned by another process stops the evaluation, so review
                // windows are not lifted while another application is in front; a zero process id
                // is not treated that way.
                IntPtr fg = GetForegroundWindow();
                if (fg != IntPtr.Zero)
                {
                    uint pidFg;
                    GetWindowThreadProcessId(fg, out pidFg);
                    if (pidFg != 0 && pidFg != pidMeu) return;
                }

                List<IntPtr> preciso = _JanelasDoFio(e);
                if (preciso.Count == 0) return;

                // The code treats list position as z-order with the topmost window first, so a
                // lower index means higher on screen.
                List<IntPtr> ordem = _FotoZ();

                // The anchor is whichever comes first: the main window or a visible window it
                // owns, so owned popups count as part of the main window.
                int iArtemis = -1;
                for (int i = 0; i < ordem.Count; i++)
                {
                    IntPtr h = ordem[i];
                    if (h == hArtemis) { iArtemis = i; break; }
                    if (GetWindow(h, GW_OWNER) == hArtemis && IsWindowVisible(h)) { iArtemis = i; break; }
                }
                if (iArtemis < 0) return;

                // Walks upward from the anchor past windows that are neither visible nor topmost;
                // the first remaining one is the window the review windows are placed under. If
                // none is left, the main window is already at the top and nothing moves.
                int iAbaixo = iArtemis - 1;
                while (iAbaixo >= 0 && !IsWindowVisible(ordem[iAbaixo]) && !_EhTopmost(ordem[iAbaixo])) iAbaixo--;
                if (iAbaixo < 0) return;

                IntPtr hAbaixo = ordem[iAbaixo];

                // When that window is topmost and another topmost window lies further down the
                // list, each moved window is also given HWND_NOTOPMOST so it ends up outside the
                // topmost band.
                bool usaNotTopmost = false;
                if (_EhTopmost(hAbaixo))
                {
                    for (int i = iAbaixo + 1; i < ordem.Count; i++)
                    {
                        if (_EhTopmost(ordem[i])) { usaNotTopmost = true; break; }
                    }
                }

                // Only review windows below the anchor move; a handle missing from the snapshot
                // has index -1 and is skipped.
                List<KeyValuePair<int, IntPtr>> subir = new List<KeyValuePair<int, IntPtr>>();
                foreach (IntPtr h in preciso)
                {
                    int i = ordem.IndexOf(h);
                    if (i > iArtemis) subir.Add(new KeyValuePair<int, IntPtr>(i, h));
                }
                if (subir.Count == 0) return;
                // Sorted lowest on screen first. Each move goes directly under the same window, so
                // later moves land above earlier ones: for indices 9 and 6, 9 is placed first and
                // 6 then sits above it, as before.
                subir.Sort(delegate (KeyValuePair<int, IntPtr> a, KeyValuePair<int, IntPtr> b)
                {
                    return b.Key.CompareTo(a.Key);
                });

                foreach (KeyValuePair<int, IntPtr> p in subir)
                {
                    if (e.Encerrado) return;
                    // A window that does not answer within 50 ms is counted in SemResposta and
                    // left where it is, so this thread does not stall on a busy review thread.
                    if (!_Responde(p.Value)) { e.SemResposta++; continue; }

                    SetWindowPos(p.Value, hAbaixo, 0, 0, 0, 0,
                        SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_ASYNCWINDOWPOS);
                    if (usaNotTopmost)
                        SetWindowPos(p.Value, HWND_NOTOPMOST, 0, 0, 0, 0,
                            SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_ASYNCWINDOWPOS);
                    e.Subidas++;
                }
            }
            catch { }
            finally { Interlocked.Exchange(ref e.Avaliando, 0); }
        }

        /// <summary>
        /// Returns the review thread's visible, non-topmost windows that have no owner or are owned
        /// by the hidden owner; the owner itself is excluded.
        /// </summary>
        private static List<IntPtr> _JanelasDoFio(Estado e)
        {
            List<IntPtr> r = new List<IntPtr>();
            IntPtr dono = e.HDono;
            try
            {
                EnumThreadWindows(unchecked((uint)e.IdNativo), delegate (IntPtr h, IntPtr p)
                {
                    if (h == dono || !IsWindowVisible(h)) return true;
                    if (_EhTopmost(h)) return true;
                    IntPtr own = GetWindow(h, GW_OWNER);
                    if (own == IntPtr.Zero || own == dono)
                        r.Add(h);
                    return true;
                }, IntPtr.Zero);
            }
            catch { }
            return r;
        }

        private static void _EsconderTodas(Estado e)
        {
            try
            {
                // While a modal dialog is running on this thread nothing is hidden. The list then
                // stays empty, so the later restore has nothing to show.
                if (ComponentDispatcher.IsThreadModal)
                {
                    Log("fio: Revit minimizado com um dialogo da revisao aberto"
                        + " - as janelas ficam");
                    return;
                }

                List<Window> esc = new List<Window>();
                foreach (Window w in _JanelasWpfDoFio(e))
                {
                    try
                    {
                        if (!w.IsVisible) continue;
                        w.Hide();
                        esc.Add(w);
                    }
                    catch { }
                }
                // The list is stored even when empty, so _DevolverEscondidas always gets the
                // result of the latest hide.
                e.EscondidasLista = esc;
                if (esc.Count > 0)
                    Log("fio: Revit minimizado - " + esc.Count + " janela(s) da revisao escondida(s)");
            }
            catch { }
        }

        /// <summary>
        /// Takes the saved list and clears it first so no window is shown twice. Windows already
        /// visible or already closed, with no presentation source, are skipped; each of the others
        /// is shown without taking focus, and its ShowActivated setting is restored afterwards. A
        /// new evaluation then puts the order right.
        /// </summary>
        private static void _DevolverEscondidas(Estado e)
        {
            List<Window> r = e.EscondidasLista;
            e.EscondidasLista = null;
            if (r == null || r.Count == 0) return;
            int n = 0;
            foreach (Window w in r)
            {
                try
                {
                    if (w.IsVisible) continue;
                    if (PresentationSource.FromVisual(w) == null) continue;
                    bool foco = w.ShowActivated;
                    w.ShowActivated = false;
                    w.Show();
                    w.ShowActivated = foco;
                    n++;
                }
                catch { }
            }
            Log("fio: Revit restaurado - " + n + " janela(s) da revisao de volta");
            ThreadPool.QueueUserWorkItem(delegate { _Avaliar(e, 0, IntPtr.Zero); });
        }

        /// <summary>
        /// Maps every window of the thread, hidden ones included, to its WPF Window through
        /// HwndSource, and leaves out the hidden owner; handles without a WPF root are dropped.
        /// </summary>
        private static List<Window> _JanelasWpfDoFio(Estado e)
        {
            List<IntPtr> hs = new List<IntPtr>();
            try
            {
                EnumThreadWindows(unchecked((uint)e.IdNativo),
                    delegate (IntPtr h, IntPtr p) { hs.Add(h); return true; }, IntPtr.Zero);
            }
            catch { }
            List<Window> r = new List<Window>();
            foreach (IntPtr h in hs)
            {
                try
                {
                    HwndSource src = HwndSource.FromHwnd(h);
                    Window w = (src != null) ? (src.RootVisual as Window) : null;
                    if (w != null && w != e.DonoOculto) r.Add(w);
                }
                catch { }
            }
            return r;
        }

        /// <summary>
        /// Sends WM_NULL with a 50 ms limit and abort-if-hung, so a non-zero result means the
        /// window's thread is processing messages.
        /// </summary>
        private static bool _Responde(IntPtr h)
        {
            try
            {
                UIntPtr r;
                IntPtr ok = SendMessageTimeout(h, WM_NULL, UIntPtr.Zero, IntPtr.Zero,
                    SMTO_ABORTIFHUNG, (uint)TETO_RESPOSTA_MS, out r);
                return ok != IntPtr.Zero;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads the extended style and tests the topmost bit; a failed call is treated as not
        /// topmost.
        /// </summary>
        private static bool _EhTopmost(IntPtr h)
        {
            try { return (GetWindowLong(h, GWL_EXSTYLE) & WS_EX_TOPMOST) != 0; }
            catch { return false; }
        }

        /// <summary>
        /// Captures every top-level window on the desktop; 512 is only the starting capacity.
        /// </summary>
        private static List<IntPtr> _FotoZ()
        {
            List<IntPtr> r = new List<IntPtr>(512);
            try
            {
                EnumWindows(delegate (IntPtr h, IntPtr p) { r.Add(h); return true; }, IntPtr.Zero);
            }
            catch { }
            return r;
        }

        /// <summary>
        /// Everything owned by one run of the review thread. Disp and Encerrado are volatile and
        /// the int flags are used with Interlocked because pool threads read them while the review
        /// thread writes.
        /// </summary>
        private sealed class Estado
        {
            public volatile Dispatcher Disp;
            public Thread Thread;
            public int IdNativo;
            public volatile bool Encerrado;
            /// <summary>
            /// Stopwatch timestamp of the close request; zero until Encerrar runs.
            /// </summary>
            public long TEncerrar;
            public IntPtr HDono;
            public Window DonoOculto;
            public SondaDoFioDV Sonda;
            public VigiaEventosJanela Vigia;
            public Timer Rede;
            /// <summary>
            /// Set to 1 while an evaluation is running.
            /// </summary>
            public int Avaliando;
            /// <summary>
            /// 1 while the main window is minimized and the review windows are treated as hidden.
            /// </summary>
            public int Escondidas;
            public List<Window> EscondidasLista;
            /// <summary>
            /// Subidas counts windows moved and SemResposta counts moves skipped for no answer;
            /// both appear in the exit log.
            /// </summary>
            public int Subidas;
            public int SemResposta;
        }
    }

    /// <summary>
    /// Measures stalls of the review thread's Dispatcher with a 30 ms timer and logs each one along
    /// with the marks that overlap it, plus periodic summaries. It is created and used on that
    /// thread.
    /// </summary>
    internal sealed class SondaDoFioDV
    {
        private DispatcherTimer _timer;
        private long _antes;
        private long _resumo;
        private int _travadas;
        private double _somaMs;
        private double _maiorMs;
        private readonly List<Marca> _marcas = new List<Marca>();

        internal static Action<string> Saida;

        /// <summary>
        /// Same routing as FioRevisaoDV.Log, but with its own tag and override.
        /// </summary>
        private static void _Linha(string s)
        {
            try
            {
                Action<string> reead = Saida;
                if (reead != null) { reead(s); return; }
                if (FioRevisaoDV.LogDoFio("  [REVISAO-FIO] " + s)) return;
                Artemis.BackEnd.Detalhamento.BatchLog.Log("  [REVISAO-FIO] " + s);
            }
            catch { }
        }

        /// <summary>
        /// Starts only once and only while SaidaDeDados.Ligada is true; otherwise the probe stays
        /// off and Marcar ignores input.
        /// </summary>
        public void Ligar()
        {
            try
            {
                if (_timer != null || !SaidaDeDados.Ligada) return;
                _antes = _resumo = SondaFluidezDV.Agora();
                DispatcherTimer t = new DispatcherTimer(DispatcherPriority.Normal);
                t.Interval = TimeSpan.FromMilliseconds(30);
                t.Tick += _Tique;
                _timer = t;
                t.Start();
                _Linha("sonda do fio: ligada (passo " + 30
                    + " ms, travada >= " + 150 + " ms)");
            }
            catch { _timer = null; }
        }

        /// <summary>
        /// Stops the timer, writes a final summary labelled fim, and drops the marks; calling it
        /// again does nothing.
        /// </summary>
        public void Desligar()
        {
            DispatcherTimer t = _timer;
            _timer = null;
            if (t == null) return;
            try { t.Stop(); t.Tick -= _Tique; } catch { }
            _Resumir(SondaFluidezDV.Agora(), "fim");
            lock (_marcas) { _marcas.Clear(); }
        }

        /// <summary>
        /// Records the interval from t0 to now. Once there are more than 64 marks, those that ended
        /// over 30000 ms before this one are removed, so the list can stay above 64 when all of
        /// them are recent.
        /// </summary>
        public void Marcar(string rotulo, long t0)
        {
            if (_timer == null) return;
            try
            {
                long t1 = SondaFluidezDV.Agora();
                lock (_marcas)
                {
                    _marcas.Add(new Marca { Rotulo = rotulo, T0 = t0, T1 = t1 });
                    if (_marcas.Count > 64)
                        _marcas.RemoveAll(m => SondaFluidezDV.MsDe(t1 - m.T1) > 30000.0);
                }
            }
            catch { }
        }

        /// <summary>
        /// A gap more than 150 ms beyond the 30 ms interval counts as a stall. For example, a gap
        /// of 200 ms gives 170, which is logged as TRAVADA 200 ms, while a 170 ms gap gives 140 and
        /// is not.
        /// </summary>
        private void _Tique(object s, EventArgs e)
        {
            try
            {
                long agora = SondaFluidezDV.Agora();
                long antes = _antes;
                double ms = SondaFluidezDV.MsDe(agora - antes);
                if (ms - 30.0 >= 150.0)
                {
                    _travadas++; _somaMs += ms; if (ms > _maiorMs) _maiorMs = ms;
                    _Linha("TRAVADA " + ((long)ms) + " ms | durante: " + _Durante(antes, agora));
                }
                _antes = agora;
                if (SondaFluidezDV.MsDe(agora - _resumo) >= SondaFluidezDV.ResumoMs)
                    _Resumir(agora, (SondaFluidezDV.ResumoMs / 1000).ToString() + "s");
            }
            catch { }
        }

        /// <summary>
        /// Keeps marks that overlap the stall, ending after its start and beginning before its end,
        /// and lists each one with its own duration; with none it returns a question mark.
        /// </summary>
        private string _Durante(long ini, long fim)
        {
            List<Marca> h;
            lock (_marcas) { h = _marcas.Where(m => m.T1 > ini && m.T0 < fim).ToList(); }
            if (h.Count == 0) return "?";
            return string.Join("; ", h.Select(m => m.Rotulo + " "
                + ((long)SondaFluidezDV.MsDe(m.T1 - m.T0)) + " ms").ToArray());
        }

        /// <summary>
        /// Logs the counters for the period since the last summary, then resets them and moves the
        /// period start to agora.
        /// </summary>
        private void _Resumir(long agora, string rotulo)
        {
            _Linha("RESUMO " + rotulo + " | travadas>=" + 150
                + "ms=" + _travadas + " soma=" + ((long)_somaMs) + " ms"
                + " maior=" + ((long)_maiorMs) + " ms");
            _resumo = agora; _travadas = 0; _somaMs = 0; _maiorMs = 0;
        }

        private sealed class Marca
        {
            public string Rotulo;
            public long T0, T1;
        }
    }
}
