/*
 * Watches this process's top-level windows for foreground, show, hide and minimize changes through
 * out-of-context WinEvent hooks, and reports each one to a caller-supplied callback. Iniciar
 * starts a dedicated background thread that installs the hooks and runs a message loop, since the
 * hook callbacks and the thread timer arrive only through that thread's queue. After each event
 * the callback runs once, then a thread timer keeps calling it with RECHECAGEM until a sliding
 * deadline passes. Parar posts WM_QUIT, which ends the loop, and the same thread then removes the
 * timer and hooks. Counters and reentrancy state are touched on the hook thread; Resumo reports
 * those counters.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

namespace Artemis.FrontEnd.Shared
{
    // O gancho nativo de eventos de janela (SetWinEventHook + mensagens) do proprio processo:
    // uma thread propria arma os ganchos e roda a bomba de mensagens; a cada evento da janela raiz
    // o 'avaliar' e' chamado e uma rechecagem por timer e' armada para pegar o estado estabilizado.
    public sealed class VigiaEventosJanela : IDisposable
    {
        public const uint EVENTO_FOREGROUND     = 0x0003;  // EVENT_SYSTEM_FOREGROUND
        public const uint EVENTO_SHOW           = 0x8002;  // EVENT_OBJECT_SHOW
        public const uint EVENTO_HIDE           = 0x8003;  // EVENT_OBJECT_HIDE
        public const uint EVENTO_MINIMIZESTART  = 0x0016;  // EVENT_SYSTEM_MINIMIZESTART
        public const uint EVENTO_MINIMIZEEND    = 0x0017;  // EVENT_SYSTEM_MINIMIZEEND
        /// <summary>
        /// Passed to the callback together with a zero hwnd, so the callback can tell a timer
        /// recheck from a real window event.
        /// </summary>
        public const uint RECHECAGEM            = 0x0000;  // evento sintetico da fonte de rechecagem

        /// <summary>
        /// The callback runs in this process through the hook thread's message queue, so no module
        /// handle is needed; SetWinEventHook gets IntPtr.Zero for it.
        /// </summary>
        private const uint WINEVENT_OUTOFCONTEXT = 0x0000;
        private const int  OBJID_WINDOW          = 0;
        private const int  CHILDID_SELF          = 0;
        /// <summary>
        /// GetAncestor with this flag returns the top of the parent chain; an event is kept only
        /// when that root is the hwnd itself.
        /// </summary>
        private const uint GA_ROOT               = 2;  // GetAncestor: janela raiz
        private const uint WM_QUIT               = 0x0012;
        private const uint WM_TIMER              = 0x0113;
        private const uint PM_NOREMOVE           = 0x0000;

        /// <summary>
        /// Matches the native WINEVENTPROC signature; msEvento is the event time and is not used by
        /// _AoEvento.
        /// </summary>
        private delegate void WinEventDelegate(
            IntPtr gancho, uint evento, IntPtr hwnd, int idObjeto, int idFilha,
            uint idThreadDoEvento, uint msEvento);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr hmodWinEventProc,
            WinEventDelegate lpfnWinEventProc, uint idProcess, uint idThread, uint dwFlags);
        [DllImport("user32.dll")]
        private static extern bool UnhookWinEvent(IntPtr hWinEventHook);

        // uso exclusivo: instalar fila de mensagens + receber o WM_QUIT do Parar() e os timer-ticks
        [StructLayout(LayoutKind.Sequential)]
        private struct MSG
        {
            public IntPtr hwnd;
            public uint message;
            public UIntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public int ptX;
            public int ptY;
        }
        [DllImport("user32.dll")] private static extern int GetMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);
        [DllImport("user32.dll")] private static extern bool PeekMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);
        [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG lpMsg);
        [DllImport("user32.dll")] private static extern IntPtr DispatchMessage(ref MSG lpMsg);
        [DllImport("user32.dll", SetLastError = true)] private static extern bool PostThreadMessage(uint idThread, uint msg, UIntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] private static extern UIntPtr SetTimer(IntPtr hWnd, UIntPtr nIDEvent, uint uElapse, IntPtr lpTimerFunc);
        [DllImport("user32.dll")] private static extern bool KillTimer(IntPtr hWnd, UIntPtr uIDEvent);
        [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);
        [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();

        // janela de rechecagem apos cada evento (0 = desliga)
        public int JanelaRechecagemMs { get; private set; }
        // passo do timer de rechecagem (minimo 10 ms)
        public int PassoRechecagemMs { get; private set; }

        /// <summary>
        /// True only when the foreground and show/hide hooks both installed; the minimize hook is
        /// optional and does not affect this flag.
        /// </summary>
        public bool Armada { get; private set; }
        public string Falha { get; private set; }   // por que nao armou (GetLastError), se for o caso

        /// <summary>
        /// Set by _Laco in a finally block, so it signals that arming has finished, not that it
        /// succeeded; Iniciar must still check Armada.
        /// </summary>
        private readonly System.Threading.ManualResetEventSlim _pronta
            = new System.Threading.ManualResetEventSlim(false);
        private readonly Stopwatch _relogio = Stopwatch.StartNew();
        private UIntPtr _idTimer = UIntPtr.Zero;
        private readonly Action<uint, IntPtr> _avaliar;
        private readonly uint _pid;
        private Thread _thread;
        private uint _idThreadNativa;
        private volatile bool _ativa;
        /// <summary>
        /// Holding the delegate in a field keeps the garbage collector from reclaiming it while
        /// native code still calls through the function pointer built from it.
        /// </summary>
        private WinEventDelegate _cb;
        private IntPtr _ganchoForeground, _ganchoShowHide, _ganchoMinimizar;
        /// <summary>
        /// Deadline on _relogio in milliseconds; each new event pushes it forward, so rechecks
        /// continue until the window has been quiet for JanelaRechecagemMs.
        /// </summary>
        private long _rechecarAteMs;
        private bool _avaliando;
        private bool _pendente;
        private uint _pendenteEvento;
        private IntPtr _pendenteHwnd;
        private int _eventos, _foreground, _show, _hide, _minimizar;
        private int _avaliacoes, _rechecagens, _reentradas, _erros;
        private double _maiorAvaliacaoMs;

        private VigiaEventosJanela(uint pid, Action<uint, IntPtr> avaliar, int janelaRechecagemMs, int passoRechecagemMs)
        {
            _pid = pid; _avaliar = avaliar;
            JanelaRechecagemMs = Math.Max(0, janelaRechecagemMs);
            // Clamps the inputs: a negative window becomes 0, which turns rechecks off, and a step
            // below 10 ms is raised to 10, so (-5, 3) becomes (0, 10).
            PassoRechecagemMs = Math.Max(10, passoRechecagemMs);
        }

        public static VigiaEventosJanela Iniciar(uint pid, Action<uint, IntPtr> avaliar,
            int janelaRechecagemMs = 250, int passoRechecagemMs = 15)
        {
            // Zero means the current process; if that lookup fails, pid stays 0, which
            // SetWinEventHook treats as every process.
            if (pid == 0)
                try { pid = (uint)Process.GetCurrentProcess().Id; } catch { }
            var v = new VigiaEventosJanela(pid, avaliar, janelaRechecagemMs, passoRechecagemMs);
            // Without a callback no thread is started; the returned instance is unarmed and
            // explains why in Falha.
            if (avaliar == null) { v.Falha = "sem 'avaliar'"; return v; }
            try
            {
                v._ativa = true;
                v._thread = new Thread(v._Laco) { IsBackground = true, Name = "ArtemisVigiaEventosJanela" };
                v._thread.Start();
                // Waits up to 500 ms for the hook thread to finish arming; on timeout the watcher
                // is stopped, but the instance is still returned so the caller can read Falha.
                if (!v._pronta.Wait(500)) { v.Falha = "a thread do gancho nao armou em 500 ms"; v.Parar(); }
            }
            catch (Exception e) { v.Falha = "excecao ao subir a thread: " + e.Message; v._ativa = false; }
            return v;
        }

        public void Parar()
        {
            _ativa = false;
            var t = _thread;
            if (t == null) return;
            // WM_QUIT makes GetMessage return 0, which wakes the blocked loop; it then exits and
            // _Desarmar runs on the hook thread, the same thread that installed the hooks.
            try { if (_idThreadNativa != 0) PostThreadMessage(_idThreadNativa, WM_QUIT, UIntPtr.Zero, IntPtr.Zero); } catch { }
            // The join is skipped when Parar runs on the hook thread itself, for example from
            // inside the callback, since a thread cannot wait for itself; elsewhere the wait is
            // capped at 50 ms.
            if (!ReferenceEquals(Thread.CurrentThread, t))
                try { t.Join(50); } catch { }
        }
        public void Dispose() { Parar(); }

        public string Resumo()
        {
            if (!Armada) return "NAO ARMADA (" + (Falha ?? "?") + ")";
            // The largest evaluation time uses the invariant culture with one decimal, so 12.46 ms
            // prints as "12.5" whatever the machine locale.
            return "eventos=" + _eventos.ToString() + " (fg=" + _foreground.ToString()
                + " show=" + _show.ToString() + " hide=" + _hide.ToString()
                + " min=" + _minimizar.ToString() + ") avaliacoes=" + _avaliacoes.ToString()
                + " rechecagens=" + _rechecagens.ToString() + " reentradas=" + _reentradas.ToString()
                + " erros=" + _erros.ToString() + " maior_avaliacao_ms=" + _maiorAvaliacaoMs.ToString("0.0", CultureInfo.InvariantCulture);
        }

        private void _Laco()
        {
            try
            {
                _idThreadNativa = GetCurrentThreadId();
                // garante fila de mensagens
                MSG m0; PeekMessage(out m0, IntPtr.Zero, 0, 0, PM_NOREMOVE);
                _cb = _AoEvento;
                _ganchoForeground = SetWinEventHook(EVENTO_FOREGROUND, EVENTO_FOREGROUND, IntPtr.Zero,
                    _cb, _pid, 0, WINEVENT_OUTOFCONTEXT);
                _ganchoShowHide = SetWinEventHook(EVENTO_SHOW, EVENTO_HIDE, IntPtr.Zero,
                    _cb, _pid, 0, WINEVENT_OUTOFCONTEXT);
                _ganchoMinimizar = SetWinEventHook(EVENTO_MINIMIZESTART, EVENTO_MINIMIZEEND, IntPtr.Zero,
                    _cb, _pid, 0, WINEVENT_OUTOFCONTEXT);
                // GetLastWin32Error reports the error left by the last SetWinEventHook call made,
                // which is the minimize hook.
                Armada = _ganchoForeground != IntPtr.Zero && _ganchoShowHide != IntPtr.Zero;
                if (!Armada)
                    Falha = "SetWinEventHook devolveu 0 (foreground=" + (_ganchoForeground != IntPtr.Zero) +
                        ", show/hide=" + (_ganchoShowHide != IntPtr.Zero) + ", erro Win32 " +
                        Marshal.GetLastWin32Error() + ")";
            }
            catch (Exception e) { Armada = false; Falha = "excecao ao armar: " + e.Message; }
            finally { _pronta.Set(); }
            if (Armada)
            {
                // A BOMBA: sem GetMessage/DispatchMessage os eventos NAO CHEGAM
                try
                {
                    MSG m;
                    // GetMessage returns 0 for WM_QUIT and -1 on error, and both end the loop;
                    // clearing _ativa also ends it before the next wait.
                    while (_ativa && GetMessage(out m, IntPtr.Zero, 0, 0) > 0)
                    {
                        // A thread timer carries no window and no callback procedure, so its ticks
                        // are matched by id against _idTimer here and handled directly instead of
                        // being dispatched.
                        if (m.message == WM_TIMER && m.hwnd == IntPtr.Zero
                            && m.wParam == (UIntPtr)_idTimer)
                            _AoTimer();
                        else
                        {
                            TranslateMessage(ref m);
                            DispatchMessage(ref m);
                        }
                    }
                }
                catch { }
            }
            // Runs after the loop ends or when arming failed, so partially installed hooks are
            // also removed on this thread.
            _Desarmar();
        }
        private void _Desarmar()
        {
            try { if (_idTimer != UIntPtr.Zero) KillTimer(IntPtr.Zero, _idTimer); } catch { }
            _idTimer = UIntPtr.Zero;
            try { if (_ganchoForeground != IntPtr.Zero) UnhookWinEvent(_ganchoForeground); } catch { }
            try { if (_ganchoShowHide != IntPtr.Zero) UnhookWinEvent(_ganchoShowHide); } catch { }
            try { if (_ganchoMinimizar != IntPtr.Zero) UnhookWinEvent(_ganchoMinimizar); } catch { }
            _ganchoForeground = IntPtr.Zero; _ganchoShowHide = IntPtr.Zero; _ganchoMinimizar = IntPtr.Zero;
        }

        private void _AoEvento(IntPtr gancho, uint evento, IntPtr hwnd, int idObjeto, int idFilha,
            uint idThreadDoEvento, uint msEvento)
        {
            try
            {
                if (!_ativa) return;
                // so a propria janela (OBJID_WINDOW + CHILDID_SELF) com hwnd valido
                if (idObjeto != 0 || idFilha != 0 || hwnd == IntPtr.Zero) return;
                // so a janela raiz
                if (IsWindow(hwnd) && GetAncestor(hwnd, GA_ROOT) != hwnd) return;
                _eventos++;
                if (evento == EVENTO_FOREGROUND) _foreground++;
                else if (evento == EVENTO_SHOW) _show++;
                else if (evento == EVENTO_HIDE) _hide++;
                else if (evento == EVENTO_MINIMIZESTART || evento == EVENTO_MINIMIZEEND) _minimizar++;
                // Evaluation runs first, then the recheck deadline is extended, so each event gets
                // an immediate call and a burst of timer calls after it.
                _Avaliar(evento, hwnd);
                _ArmarRechecagem();
            }
            catch { _erros++; }
        }
        private void _AoTimer()
        {
            // Once the deadline passes, the timer is killed and its id cleared, so the next event
            // creates a new timer. With a 250 ms window and a 15 ms step, an event at 1000 ms
            // gives about 16 rechecks up to 1250 ms.
            if (!_ativa || _relogio.ElapsedMilliseconds > _rechecarAteMs)
            { 
                try { KillTimer(IntPtr.Zero, _idTimer); } catch { } 
                _idTimer = UIntPtr.Zero; 
                return; 
            }
            _rechecagens++;
            _Avaliar(RECHECAGEM, IntPtr.Zero);
        }
        private void _ArmarRechecagem()
        {
            if (JanelaRechecagemMs <= 0 || !_ativa) return;
            // A later event only moves the deadline; the running timer keeps its step. An event at
            // 1100 ms after one at 1000 ms stretches rechecks to 1350 ms.
            _rechecarAteMs = _relogio.ElapsedMilliseconds + JanelaRechecagemMs;
            // SetTimer with no window and id 0 returns a new timer id, which the loop compares
            // with wParam; a zero return leaves rechecks off until the next event.
            if (_idTimer == UIntPtr.Zero)
                try { _idTimer = SetTimer(IntPtr.Zero, UIntPtr.Zero, (uint)PassoRechecagemMs, IntPtr.Zero); }
                catch { _idTimer = UIntPtr.Zero; }
        }

        private void _Avaliar(uint evento, IntPtr hwnd)
        {
            // If the callback pumps messages, a hook or timer call can re-enter here on the same
            // thread. That call only records its event and handle, overwriting any earlier pending
            // one, and leaves the rerun to the outer loop.
            if (_avaliando) { _pendente = true; _pendenteEvento = evento; _pendenteHwnd = hwnd; _reentradas++; return; }
            _avaliando = true;
            try
            {
                // ate 4 passadas: evento que chega DURANTE a avaliacao MANDA repetir
                int n = 0;
                do
                {
                    _pendente = false;
                    long t0 = _relogio.ElapsedTicks;
                    try { _avaliar(evento, hwnd); } catch { _erros++; }
                    // Converts Stopwatch ticks to milliseconds: 25,000 ticks at a frequency of
                    // 10,000,000 is 2.5 ms.
                    double ms = (_relogio.ElapsedTicks - t0) * 1000.0 / Stopwatch.Frequency;
                    if (ms > _maiorAvaliacaoMs) _maiorAvaliacaoMs = ms;
                    _avaliacoes++; n++;
                    // These values matter only when _pendente was set during this pass, in which
                    // case the next pass evaluates the most recent re-entered event.
                    evento = _pendenteEvento; hwnd = _pendenteHwnd;  // a reentrada tambem avalia
                } while (_pendente && _ativa && n < 4);
            }
            finally { _avaliando = false; }
        }
    }
}
