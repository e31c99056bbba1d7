/*
 * Lets the sheet-creation window run on its own thread while Revit stays the only owner of the
 * document. The document properties hand out the document only on the thread recorded as Revit's,
 * and log any other access. Reads go through _NoRevit and exclusive jobs through
 * _NoRevitPelaPonte; both queue work with _PedirAoRevit into the bridge that PonteDoExternalEvent
 * builds, which adds it to the handler's queue and raises the ExternalEvent. Counters shared
 * between the two threads decide when to wait, give up or defer, and results come back to the UI
 * through the dispatcher. AbrirSolta gathers the project data, then builds the bridge on the same
 * calling thread and registers the window.
 */
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using WIF = System.Windows.Input.Keyboard;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Artemis.FrontEnd.Shared;
using CriarPranchasEngine;
using CriarVistas;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        // Nomes que a tela mostra para vista, carimbo e layout, resolvidos por id.
        private string _NomeVista(long id)
        {
            // Looks the id up among the loaded items, treating a null list as empty; an unknown id
            // gives a label such as "vista 123".
            var f = (_allItems ?? new List<PlaceableItem>()).FirstOrDefault(x => _IdDe(x) == id);
            return f?.Name ?? "vista " + id;
        }
        private string _NomeCarimbo(string tb)
        {
            // An empty id means the sheet uses the project's default title block, so no lookup is
            // done.
            if (string.IsNullOrEmpty(tb)) return "(padrão do projeto)";
            try
            {
                // The match is on the title block's numeric id written as text. When nothing
                // matches, FirstOrDefault returns a default tuple whose id is null, and that is
                // what the next line tests.
                var f = (_carimbosMontar ?? new List<(ElementId Id, string Familia, string Tipo)>())
                    .FirstOrDefault(x => x.id != null && ElementIdCompat.ValorId(x.id).ToString() == tb);
                // Shows "family : type", or the type alone when the family name is empty.
                if (f.id != null) return string.IsNullOrEmpty(f.fam) ? f.tipo : f.fam + " : " + f.tipo;
            }
            catch { }
            // Reached when no title block matches or the lookup throws; for example, "77" gives
            // "carimbo 77".
            return "carimbo " + tb;
        }

        private string _NomeLayout(string id)
        {
            // Wraps the id in a throwaway SheetGroup so the group-based template lookup can be
            // reused.
            var t = _TemplateDoGrupo(new SheetGroup { LayoutTemplateId = id });
            // With no template found, the raw id is shown, or an empty string when the id is null.
            return t == null ? (id ?? "") : t.Name;
        }

        // null fora da thread do Revit
        private Document _doc
        {
            // The document comes back when there is no bridge, meaning the window runs on Revit's
            // thread, or when the caller is on the thread the bridge recorded as Revit's. Any
            // other caller gets null.
            get
            {
                var p = _ponte;
                if (p == null || System.Threading.Thread.CurrentThread.ManagedThreadId == p.ThreadDoRevit) return _docRevit;
                // Only logged when a document actually exists, so a window without a project does
                // not count as a stray access.
                if (_docRevit != null) _AnotarToqueForaDaThread("_doc");
                return null;
            }
        }

        private UIDocument _uidoc
        {
            get
            {
                var p = _ponte;
                // Same rule as _doc, applied to the UI document.
                if (p == null || System.Threading.Thread.CurrentThread.ManagedThreadId == p.ThreadDoRevit) return _uidocRevit;
                if (_uidocRevit != null) _AnotarToqueForaDaThread("_uidoc");
                return null;
            }
        }

        private bool _TemRevit { get { return _docRevit != null; } }

        private bool _SemRevitNemPonte { get { return _docRevit == null && _ponte == null; } }

        /// <summary>
        /// True both with no bridge and on the recorded Revit thread; _NoRevit uses this to run
        /// reads directly.
        /// </summary>
        private bool _NaThreadDoRevit { get { var p = _ponte; return p == null || System.Threading.Thread.CurrentThread.ManagedThreadId == p.ThreadDoRevit; } }

        /// <summary>Esta janela e a solta (ponte instalada).</summary>
        public bool EhSolta { get { return _ponte != null; } }

        public nint HwndSolta { get { return _hwndSolta; } }

        /// <summary>Quantas vezes Doc/UIDoc foram pedidos fora da thread do Revit.</summary>
        public int ToquesForaDaThread { get { return _toquesForaDaThread; } }

        public static bool SoltaLigada()
        {
            // The floating window is on unless the preference turns it off or the config disables
            // it. An error while reading either one leaves it on.
            try { return PreferenciasUI.Ler(UI_JANELA_SOLTA, true) && !_DesligadaNoCfg(); } catch { return true; }
        }

        /// <summary>
        /// Logging failures are swallowed so that diagnostics can never break the caller.
        /// </summary>
        private static void _SoltaDiario(string s)
        { try { DiagVistas.Log("[SOLTA] " + s); } catch { } }

        /// <summary>Anota o Doc/UIDoc pedido fora da thread do Revit (uma vez por chamador).</summary>
        private void _AnotarToqueForaDaThread(string oQue)
        {
            // The counter keeps rising on every call, but after 200 calls nothing more is logged,
            // which caps the cost of the stack walk.
            if (System.Threading.Interlocked.Increment(ref _toquesForaDaThread) > 200) return;
            try
            {
                string quem = "?";
                // Skipping two frames drops this method and the _doc or _uidoc getter, so frame 0
                // is the code that asked for the document.
                var sk = new StackTrace(2, false);
                if (sk.FrameCount > 0) { var m = sk.GetFrame(0).GetMethod(); if (m != null) quem = (m.DeclaringType != null ? m.DeclaringType.Name + "." : "") + m.Name; }
                bool novo;
                // The key is "what|caller", so each caller is logged once per property no matter
                // how often it asks.
                lock (_TravaSolta()) { if (_toquesVistos == null) _toquesVistos = new HashSet<string>(); novo = _toquesVistos.Add(oQue + "|" + quem); }
                if (novo) _SoltaDiario("pediu " + oQue + " fora da thread do Revit: " + quem + " (devolvi null)");
            }
            catch { }
        }

        public string[] ToquesVistos()
        {
            // Copies the set while holding the lock, so callers get a snapshot that later
            // additions will not change.
            lock (_TravaSolta()) return _toquesVistos == null ? new string[0] : new List<string>(_toquesVistos).ToArray();
        }
        private object _TravaSolta()
        {
            // CompareExchange makes sure two threads racing here end up locking the same object.
            if (_travaSolta == null) System.Threading.Interlocked.CompareExchange(ref _travaSolta, new object(), null);
            return _travaSolta;
        }

        /// <summary>Le algo do Revit: na thread dele roda direto; fora dela pede pela ponte e espera
        /// ate um teto. Passou do teto (ou ha parada pendente / a janela fecha), desiste e devolve <paramref name="seNaoDer"/>.</summary>
        private T _NoRevit<T>(System.Func<T> ler, T seNaoDer = default, string rotulo = "leitura", int tetoMs = 0)
        {
            // On Revit's thread there is nothing to forward, so the read runs inline.
            if (_NaThreadDoRevit) return ler();
            // With the window closing, or with no document (unless _rigPonteSemDoc allows it), the
            // fallback is returned without queuing anything.
            if (_soltaFechada || (_docRevit == null && !_rigPonteSemDoc)) return seNaoDer;
            long semAtender = System.Threading.Volatile.Read(ref _semAtenderDesde);
            // Once Revit has been marked as not serving, reads return the fallback at once for 5
            // s. A served request resets the mark in _PedirAoRevit.
            if (semAtender != 0L && _MsDe(Stopwatch.GetTimestamp() - semAtender) < 5000d) return seNaoDer;

            T r = seNaoDer;
            // 0 means pending, 1 means the read has started in Revit, and 2 means this thread gave
            // up. Both sides use CompareExchange, so exactly one of them wins.
            int estado = 0;
            var fim = new System.Threading.ManualResetEventSlim(false);
            long inicio = Stopwatch.GetTimestamp();
            long atendimentoAntes = System.Threading.Volatile.Read(ref _ultimoAtendimento);
            bool pediu = false;
            try
            {
                // naFrente true puts reads ahead of queued jobs, so a quick read is not stuck
                // behind long work.
                pediu = _PedirAoRevit(() =>
                {
                    if (System.Threading.Interlocked.CompareExchange(ref estado, 1, 0) != 0) return;
                    try { r = ler(); }
                    catch { }
                    finally { fim.Set(); }
                }, true);
            }
            catch { }
            // If the bridge refused the request, the lambda will never run and waiting would only
            // hit the ceiling.
            if (!pediu) return seNaoDer;

            // Polls every 15 ms so it can notice a stop request, the window closing, or the
            // ceiling.
            while (!fim.Wait(15))
            {
                bool parar = System.Threading.Volatile.Read(ref _paradaPendente) != 0 || _soltaFechada;
                long agora = Stopwatch.GetTimestamp();
                // Revit counts as idle when nothing of ours is running in it and no request was
                // served for 1.5 s. The ceiling is then 1500 ms, otherwise 3000 ms.
                bool parado = System.Threading.Volatile.Read(ref _noRevitAgora) == 0
                    && _MsDe(agora - System.Threading.Volatile.Read(ref _ultimoAtendimento)) >= 1500d;
                int teto = parado ? 1500 : 3000;
                // tetoMs can only lower the ceiling. For example, 800 while Revit is busy gives
                // 800, while 5000 leaves 3000.
                if (tetoMs > 0 && tetoMs < teto) teto = tetoMs;
                if (parar || !(_MsDe(agora - inicio) < teto))
                {
                    // Winning 0→2 means the queued lambda will find the state non-zero and skip
                    // the read, so returning the fallback is consistent.
                    if (System.Threading.Interlocked.CompareExchange(ref estado, 2, 0) == 0)
                    {
                        if (!parar)
                        {
                            System.Threading.Interlocked.Increment(ref _estLeiturasSemResposta);
                            // Revit is marked as not serving only when no other request was served
                            // since this one was queued and at least 1.5 s have passed. A plain
                            // timeout while Revit is busy does not trip the 5 s short-circuit.
                            if (System.Threading.Volatile.Read(ref _ultimoAtendimento) == atendimentoAntes
                                && _MsDe(Stopwatch.GetTimestamp() - inicio) >= 1500d)
                                System.Threading.Volatile.Write(ref _semAtenderDesde, Stopwatch.GetTimestamp());
                        }
                        _SoltaDiario("leitura '" + rotulo + "' desistiu: " + (_soltaFechada ? "a janela esta fechando"
                            : parar ? "ha um trabalho esperando a janela parar"
                            : "o Revit nao atendeu em " + teto + " ms" + (parado ? " (nao esta atendendo a fila: comando ou edicao aberta nele?)" : "")));
                        return seNaoDer;
                    }
                    // a leitura ja comecou no Revit: espera terminar
                    fim.Wait();
                    break;
                }
            }
            _FluidezMarcar("espera:" + rotulo, inicio);
            return r;
        }

        /// <summary>Pede trabalho ao Revit pela ponte, medindo espera e ocupacao da fila. False: o pedido nao entrou.</summary>
        private bool _PedirAoRevit(System.Action acao, bool naFrente)
        {
            long t0 = Stopwatch.GetTimestamp();
            // True when no other request was in flight. The Revit-side wrapper then records this
            // wait as the time Revit took to wake up.
            bool comFilaVazia = System.Threading.Interlocked.Increment(ref _naFilaDoRevit) == 1;
            bool ok = false;
            try
            {
                ok = _ponte.Pedir(() =>
                {
                    // Runs on Revit's thread when the handler takes the request. It marks work in
                    // progress and refreshes the last-service time that _NoRevit's idle check
                    // reads.
                    long chegou = Stopwatch.GetTimestamp();
                    System.Threading.Interlocked.Increment(ref _noRevitAgora);
                    System.Threading.Volatile.Write(ref _ultimoAtendimento, chegou);
                    // Any served request clears the not-serving mark, so reads go back to waiting
                    // normally.
                    System.Threading.Volatile.Write(ref _semAtenderDesde, 0L);
                    long esperaMs = (long)_MsDe(chegou - t0);
                    System.Threading.Interlocked.Increment(ref _estPedidos);
                    System.Threading.Interlocked.Add(ref _estEsperaMs, esperaMs);
                    if (comFilaVazia)
                    {
                        System.Threading.Interlocked.Increment(ref _estAcordou);
                        System.Threading.Interlocked.Add(ref _estAcordouMs, esperaMs);
                        if (esperaMs > System.Threading.Volatile.Read(ref _estAcordouMaiorMs))
                            System.Threading.Volatile.Write(ref _estAcordouMaiorMs, esperaMs);
                    }
                    try { acao(); }
                    finally
                    {
                        // Runs in finally, so the counters go down and the service time moves even
                        // when the action throws.
                        System.Threading.Volatile.Write(ref _ultimoAtendimento, Stopwatch.GetTimestamp());
                        System.Threading.Interlocked.Decrement(ref _noRevitAgora);
                        System.Threading.Interlocked.Decrement(ref _naFilaDoRevit);
                    }
                }, naFrente);
            }
            catch { }
            // The wrapper will never run to decrement the in-flight count, so the count is undone
            // here.
            if (!ok) System.Threading.Interlocked.Decrement(ref _naFilaDoRevit);
            return ok;
        }

        /// <summary>Roda <paramref name="trabalho"/> na fila do Revit e <paramref name="depoisNaUI"/> na UI.
        /// Sem <paramref name="livre"/>, a janela para (entrada bloqueada, seguindo a desenhar) enquanto o trabalho roda.</summary>
        private void _NoRevitPelaPonte(System.Action trabalho, System.Action depoisNaUI, string rotulo, bool livre)
        {
            Dispatcher disp = _Dispatcher;
            // The continuation is wrapped so that an exception in it is logged instead of escaping
            // into the dispatcher.
            System.Action depoisSeguro = () =>
            {
                try { depoisNaUI?.Invoke(); }
                catch (System.Exception ex)
                {
                    try { DiagVistas.Erro("Criar Pranchas: depois de '" + rotulo + "'", ex); } catch { }
                }
            };
            // Before the first exclusive job, work deferred for gestures is flushed, directly if
            // already on the UI thread, otherwise by posting it, so it does not run after the job
            // it preceded.
            if (!livre && System.Threading.Volatile.Read(ref _exclusivosPendentes) == 0)
            {
                bool naUIAgora = false;
                try { naUIAgora = disp.CheckAccess(); } catch { }
                if (naUIAgora) _DespejarAdiados();
                else { try { disp.BeginInvoke(DispatcherPriority.Loaded, new System.Action(_DespejarAdiados)); } catch { } }
            }

            bool contou = false;
            // Brings completion back to the UI. Free work waits for gestures to end. Exclusive
            // work releases its count, flushes the deferred actions, runs the continuation, then
            // starts the next queued stop.
            System.Action voltar = () =>
            {
                try
                {
                    if (livre)
                    {
                        disp.BeginInvoke(DispatcherPriority.Loaded, new System.Action(() => _QuandoSemGesto(depoisSeguro)));
                    }
                    else
                    {
                        disp.BeginInvoke(DispatcherPriority.Loaded, new System.Action(() =>
                        {
                            // contou is set only when the job was requested from the UI thread,
                            // which is what took the count.
                            if (contou && _exclusivosSemResultado > 0) _exclusivosSemResultado--;
                            _DespejarAdiados();
                            depoisSeguro();
                            _ProximaParadaAdiada();
                        }));
                    }
                }
                catch { }
            };

            // Links the two threads: Parou means the window has stopped, Chegou means Revit
            // reached the job, Fim means the job is over, and Estado is the 0/1/2 handshake.
            Parada pedida = null;
            if (!livre)
            {
                System.Threading.Interlocked.Increment(ref _exclusivosPendentes);
                pedida = new Parada();
                Parada p0 = pedida;
                // Runs on the UI thread. It disables input, signals that the window has stopped,
                // and waits while painting for Revit to arrive, then for the job to end.
                System.Action parar = () =>
                {
                    EntradaPresa presa = _BloquearEntrada();
                    try
                    {
                        p0.Parou.Set();
                        long t0 = Stopwatch.GetTimestamp();
                        bool noTeto = false;
                        // Gives up waiting for Revit after 4 s, or when a stop is pending or the
                        // window is closing. It only leaves if it also wins 0→2; if Revit already
                        // took the job, it keeps waiting for Fim.
                        if (!_EsperarDesenhando(p0.Chegou, () =>
                            {
                                if (_MsDe(Stopwatch.GetTimestamp() - t0) >= 4000d) { noTeto = true; return true; }
                                return System.Threading.Volatile.Read(ref _paradaPendente) != 0 || _soltaFechada;
                            })
                            && System.Threading.Interlocked.CompareExchange(ref p0.Estado, 2, 0) == 0)
                        {
                            // The window is about to be released, so it must no longer signal that
                            // it has stopped.
                            p0.Parou.Reset();
                            if (noTeto)
                            {
                                _SoltaDiario("'" + rotulo + "': o Revit nao chegou ao pedido em " + TETO_O_REVIT_CHEGAR_MS + " ms; a pagina fica coberta ate ele chegar");
                                // The veil covers the page until Revit reaches the job; the Revit
                                // side hides it when it finally stops the window again.
                                try { _MostrarVeuEsperando(true); } catch { }
                            }
                            return;
                        }
                        _EsperarDesenhando(p0.Fim, null);
                    }
                    finally { _SoltarEntrada(presa); }
                };
                bool naUI = false;
                try { naUI = disp.CheckAccess(); } catch { }
                // A UI-thread request made while an earlier exclusive job still awaits its result
                // is queued. Only one stop runs at a time, and _ProximaParadaAdiada starts the
                // next.
                bool adiar = naUI && _exclusivosSemResultado > 0;
                if (naUI) { _exclusivosSemResultado++; contou = true; }
                if (adiar)
                {
                    if (_paradasAdiadas == null) _paradasAdiadas = new Queue<KeyValuePair<Parada, System.Action>>();
                    _paradasAdiadas.Enqueue(new KeyValuePair<Parada, System.Action>(p0, parar));
                }
                else
                {
                    // Loaded priority lets pending layout and rendering finish before input is
                    // frozen.
                    try { disp.BeginInvoke(DispatcherPriority.Loaded, parar); } catch { }
                }
            }

            System.Action noRevit = () =>
            {
                Parada a = pedida;
                try
                {
                    // With the window closing, both events are released so a waiting stop returns.
                    // No continuation runs.
                    if (_soltaFechada)
                    {
                        if (a != null) { a.Chegou.Set(); a.Fim.Set(); }
                        return;
                    }
                    bool valido = true;
                    // A document that is no longer valid, or whose check throws, counts as closed.
                    // The job is skipped but the continuation still runs.
                    try { if (_docRevit != null) valido = _docRevit.IsValidObject; } catch { valido = false; }
                    if (!valido)
                    {
                        if (a != null)
                        {
                            // Estado 1 keeps the UI stop from treating this as a timeout and
                            // showing the veil.
                            System.Threading.Interlocked.Exchange(ref a.Estado, 1);
                            a.Chegou.Set();
                            a.Fim.Set();
                        }
                        _SoltaDiario("'" + rotulo + "' nao rodou: o projeto nao esta mais aberto");
                        voltar();
                        return;
                    }
                    if (a != null)
                    {
                        // Estado already 2 means the UI stop timed out and released the window.
                        bool desistiu = System.Threading.Interlocked.CompareExchange(ref a.Estado, 1, 0) != 0;
                        // While Revit's thread waits here it serves nothing else. Pending _NoRevit
                        // reads and other stops see this counter and give up rather than wait on
                        // Revit.
                        System.Threading.Interlocked.Increment(ref _paradaPendente);
                        try
                        {
                            if (desistiu)
                            {
                                // a janela ja tinha desistido de esperar: pede uma parada nova
                                a = new Parada { Estado = 1 };
                                Parada p2 = a;
                                try
                                {
                                    disp.BeginInvoke(DispatcherPriority.Loaded, new System.Action(() =>
                                    {
                                        // Hides the veil left by the timed-out stop, then stops
                                        // the window again.
                                        try { _MostrarVeuEsperando(false); } catch { }
                                        EntradaPresa presa = _BloquearEntrada();
                                        try
                                        {
                                            p2.Parou.Set();
                                            _EsperarDesenhando(p2.Fim, null);
                                        }
                                        finally { _SoltarEntrada(presa); }
                                    }));
                                }
                                catch { }
                            }
                            // Tells the UI stop that Revit has arrived, so it moves on to waiting
                            // for Fim.
                            a.Chegou.Set();
                            bool parou;
                            long inicio = Stopwatch.GetTimestamp();
                            // Waits up to 8 s, in 50 ms steps, for the window to confirm it has
                            // stopped.
                            while (!(parou = a.Parou.Wait(50)))
                            {
                                if (_soltaFechada || _MsDe(Stopwatch.GetTimestamp() - inicio) >= 8000d) break;
                            }
                            // The window never stopped, so the job is dropped rather than run
                            // against a live window. Fim is set so any later stop does not hang.
                            if (!parou)
                            {
                                a.Fim.Set();
                                _SoltaDiario("'" + rotulo + "' nao rodou: " + (_soltaFechada ? "a janela fechou" : "a janela nao parou em " + TETO_A_JANELA_PARAR_MS + " ms"));
                                voltar();
                                return;
                            }
                        }
                        finally { System.Threading.Interlocked.Decrement(ref _paradaPendente); }
                    }
                    // An exception in the job is logged, and finally still ends the stop and sends
                    // the result back.
                    try { trabalho?.Invoke(); }
                    catch (System.Exception ex)
                    {
                        try { DiagVistas.Erro("Criar Pranchas: trabalho '" + rotulo + "' na fila do Revit", ex); } catch { }
                    }
                    finally
                    {
                        if (a != null) a.Fim.Set();
                        voltar();
                    }
                }
                finally
                {
                    // Runs whatever happened above. The last pending exclusive job hides the veil.
                    if (!livre && System.Threading.Interlocked.Decrement(ref _exclusivosPendentes) <= 0)
                    {
                        try
                        {
                            disp.BeginInvoke(DispatcherPriority.Loaded, new System.Action(() =>
                            {
                                try { _MostrarVeuEsperando(false); } catch { }
                            }));
                        }
                        catch { }
                    }
                }
            };

            bool pediu = false;
            // Exclusive jobs go to the back of the queue (naFrente false), behind reads.
            try { pediu = _PedirAoRevit(noRevit, false); } catch { }
            if (!pediu)
            {
                // The job will never run, so the stop is released as if Revit had come and gone.
                if (pedida != null)
                {
                    System.Threading.Interlocked.Exchange(ref pedida.Estado, 1);
                    pedida.Chegou.Set();
                    pedida.Fim.Set();
                }
                if (!livre && System.Threading.Interlocked.Decrement(ref _exclusivosPendentes) <= 0)
                {
                    try { _MostrarVeuEsperando(false); } catch { }
                }
                if (contou && _exclusivosSemResultado > 0) _exclusivosSemResultado--;
                // If other exclusive jobs still await results, the continuation is queued with a
                // null key so it keeps its place in order.
                if (contou && _exclusivosSemResultado > 0)
                {
                    if (_paradasAdiadas == null) _paradasAdiadas = new Queue<KeyValuePair<Parada, System.Action>>();
                    _paradasAdiadas.Enqueue(new KeyValuePair<Parada, System.Action>(null, depoisSeguro));
                    return;
                }
                depoisSeguro();
            }
        }

        private void _ProximaParadaAdiada()
        {
            // Null keys are continuations and run at once. A stop whose job already ended is
            // dropped. The first stop still open is started, and the loop ends there, so only one
            // runs.
            while (_paradasAdiadas != null && _paradasAdiadas.Count > 0)
            {
                var item = _paradasAdiadas.Dequeue();
                if (item.Key == null)
                {
                    try { item.Value(); } catch { }
                }
                else if (!item.Key.Fim.IsSet)
                {
                    try { item.Value(); } catch { }
                    return;
                }
            }
        }

        /// <summary>Desliga as janelas visiveis desta thread, guardando qual estava ativa.</summary>
        private EntradaPresa _BloquearEntrada()
        {
            // Remembers the active window, then disables every visible, enabled window of this
            // thread. Only those are enabled again later, so windows that were already disabled
            // stay that way.
            var presa = new EntradaPresa();
            try
            {
                presa.Ativa = GetActiveWindow();
                EnumThreadWindows(GetCurrentThreadId(), new JanelaDaThread((h, l) =>
                {
                    if (IsWindowVisible(h) && IsWindowEnabled(h)) presa.Janelas.Add(h);
                    return true;
                }), System.IntPtr.Zero);
                foreach (nint h in presa.Janelas) EnableWindow(h, false);
            }
            catch { }
            return presa;
        }

        private void _SoltarEntrada(EntradaPresa presa)
        {
            if (presa == null) return;
            // Windows destroyed in the meantime are skipped.
            foreach (nint h in presa.Janelas)
            {
                try { if (IsWindow(h)) EnableWindow(h, true); } catch { }
            }
            try
            {
                // Focus comes back only if the previously active window is still in front, so
                // focus is not taken from another app.
                if (presa.Ativa != System.IntPtr.Zero && IsWindow(presa.Ativa) && GetForegroundWindow() == presa.Ativa)
                    SetFocus(presa.Ativa);
            }
            catch { }
        }

        /// <summary>Espera o evento sem congelar a janela (desenha entre as esperas). <paramref name="sair"/> interrompe.</summary>
        private bool _EsperarDesenhando(System.Threading.ManualResetEventSlim ev, System.Func<bool> sair)
        {
            Dispatcher disp = _Dispatcher;
            // Waits in 15 ms slices instead of blocking, so the UI thread stays responsive.
            while (!ev.Wait(15))
            {
                // The return value tells whether the event got set, even when the exit condition
                // fired.
                if (sair != null && sair()) return ev.IsSet;
                if (!_paradaDura)
                {
                    // An empty synchronous Render-priority call through the dispatcher lets queued
                    // rendering run between slices. _paradaDura turns this off.
                    try { disp.Invoke(DispatcherPriority.Render, new System.Action(() => { })); } catch { }
                }
            }
            return true;
        }

        private void _LimparPreviasDaSessao()
        {
            try
            {
                // Without a document there is nothing to clear. Without a bridge the window is on
                // Revit's thread and clears directly.
                if (_docRevit == null) return;
                if (_ponte == null) { PreviaDeVista.Limpar(); return; }
                bool outraAberta;
                lock (_soltasAbertas)
                {
                    // The previews are shared, so they are kept while another open floating window
                    // may still use them.
                    outraAberta = _soltasAbertas.Exists(x => x != null && x != this && !x._soltaFechada);
                }
                if (outraAberta) return;
                // Queued at the back so the clearing runs on Revit's thread after earlier work.
                _ponte.Pedir(() =>
                {
                    try { PreviaDeVista.Limpar(); } catch { }
                }, false);
            }
            catch { }
        }

        /// <summary>Roda <paramref name="acao"/> agora, ou a adia ate nao haver gesto na folha nem parada pendente.</summary>
        private void _QuandoSemGesto(System.Action acao)
        {
            // Runs the action now only if nothing is already deferred (which keeps the order), no
            // exclusive job is pending, and there is no gesture on the sheet or the queue is
            // stopped.
            bool haAdiados = _adiadosPeloGesto != null && _adiadosPeloGesto.Count > 0;
            bool haExclusivos = System.Threading.Volatile.Read(ref _exclusivosPendentes) > 0;
            if (!haAdiados && !haExclusivos && (_filaParada || !_GestoNaFolhaEmCurso))
            {
                acao();
                return;
            }
            if (_adiadosPeloGesto == null) _adiadosPeloGesto = new List<System.Action>();
            _adiadosPeloGesto.Add(acao);
            if (_timerAdiados == null)
            {
                // One shared 80 ms timer checks the same conditions and flushes once they clear.
                _timerAdiados = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(80) };
                _timerAdiados.Tick += (s, e) =>
                {
                    if (System.Threading.Volatile.Read(ref _exclusivosPendentes) == 0 && (_filaParada || !_GestoNaFolhaEmCurso))
                        _DespejarAdiados();
                };
            }
            _timerAdiados.Start();
        }

        private void _DespejarAdiados()
        {
            // Runs the deferred actions oldest first; actions added during the flush run in the
            // same loop.
            try { _timerAdiados?.Stop(); } catch { }
            while (_adiadosPeloGesto != null && _adiadosPeloGesto.Count > 0)
            {
                var acao = _adiadosPeloGesto[0];
                _adiadosPeloGesto.RemoveAt(0);
                acao();
            }
        }

        /// <summary>O Revit (outra janela deste processo) esta na frente e recebeu entrada ha pouco.</summary>
        private bool _RevitNaFrente()
        {
            if (_ponte == null) return false;
            try
            {
                // Setting this variable to "1" always reports Revit as not in front.
                if (System.Environment.GetEnvironmentVariable("ARTEMIS_CP_FUNDO_SEMPRE") == "1") return false;
                nint frente = GetForegroundWindow();
                if (frente == System.IntPtr.Zero) return false;
                uint processo;
                uint thread = GetWindowThreadProcessId(frente, out processo);
                // Counts only a foreground window of this process on another thread, which is
                // Revit's own UI, not this window's thread.
                if (processo != GetCurrentProcessId() || thread == GetCurrentThreadId()) return false;
                // 8 bytes is the size of LASTINPUTINFO: two 32-bit fields.
                var info = new LASTINPUTINFO { cbSize = 8u };
                // If the last input time cannot be read, Revit is assumed to be in front.
                if (!GetLastInputInfo(ref info)) return true;
                // The subtraction is done as uint, so TickCount wrap-around still gives the
                // elapsed milliseconds. For example, input 1200 ms ago gives true, 4000 ms ago
                // gives false.
                return (uint)(System.Environment.TickCount - (int)info.dwTime) < 3000u;
            }
            catch { return false; }
        }

        public static DadosDeAbertura ColetarParaAbrir(Document doc, UIDocument uidoc)
        {
            var d = new DadosDeAbertura { Doc = doc, UiDoc = uidoc };
            // If collecting fails, the ExternalEvent already created is disposed before the
            // exception is passed on to the caller.
            try { _ColetarParaAbrir(d, doc, uidoc); }
            catch { try { d.Evento?.Dispose(); } catch { } throw; }
            return d;
        }

        /// <summary>
        /// Reads everything the window needs while the caller holds the document. The core
        /// collector, generator and item list let failures escape, while each optional part falls
        /// back to an empty value.
        /// </summary>
        private static void _ColetarParaAbrir(DadosDeAbertura d, Document doc, UIDocument uidoc)
        {
            var t = Stopwatch.StartNew();
            try { d.HwndDoRevit = uidoc.Application.MainWindowHandle; } catch { }
            // The caller's cultures are saved so the window's thread can format numbers and text
            // the same way.
            d.Cultura = System.Threading.Thread.CurrentThread.CurrentCulture;
            d.CulturaUI = System.Threading.Thread.CurrentThread.CurrentUICulture;
            d.Handler = new CPRequestHandler();
            d.Evento = ExternalEvent.Create(d.Handler);
            d.Coletor = new ViewCollector(doc);
            d.Gerador = new SheetGenerator(doc);
            d.Itens = d.Coletor.CollectAll(true);
            d.TemposDaColeta = string.Join(", ", d.Coletor.TemposDaColeta);
            try { d.Niveis = d.Coletor.ColetarNiveis(); } catch { d.Niveis = new List<NivelDoPlano>(); }
            try { d.PranchasMarcadas = MarcaPranchaRaltaTix.LerPranchas(doc); } catch { d.PranchasMarcadas = new List<PranchaExistente>(); }
            try { d.Organizacao = GrupoDoNavegador.Ler(doc); } catch { d.Organizacao = null; }
            d.CaminhoChave = _CaminhoChaveDe(doc);
            try { d.Retrato = LeitorDePranchas.LerRapido(doc); } catch { d.Retrato = new RetratoDoProjeto(); }
            d.TemposDoRetrato = LeitorDePranchas.TemposDaLeitura;
            try { d.Carimbos = SheetGenerator.GetTitleBlockSymbols(doc); } catch { d.Carimbos = new List<(ElementId, string, string)>(); }
            // Medidas da folha (mm) de cada carimbo.
            d.FolhaPorCarimbo = new Dictionary<long, double[]>();
            // Keyed by the title block's numeric id as {width, height} in mm. A title block that
            // fails to measure, or gives no measurement, is left out.
            foreach (var c in d.Carimbos)
            {
                try
                {
                    var medida = MedidorDeFolha.Medir(doc, c.Item1);
                    if (medida != null) d.FolhaPorCarimbo[ElementIdCompat.ValorId(c.Item1)] = new double[] { medida.LarguraMm, medida.AlturaMm };
                }
                catch { }
            }
            // Le por dentro as folhas citadas no rascunho salvo deste projeto.
            try
            {
                string planoId = RascunhoDoPlano.PlanoIdDe(d.CaminhoChave);
                if (!string.IsNullOrEmpty(planoId))
                {
                    string erro;
                    List<string> linhas = RascunhoDoPlano.Carregar(planoId, out erro)?.LinhasEdicao;
                    if (linhas != null && linhas.Count > 0)
                    {
                        // Each sheet is read into a copy and then merged back. Only sheets no
                        // longer pending count as read.
                        foreach (FolhaDoProjeto folha in FolhasCitadasNoRascunho(d.Retrato, linhas))
                        {
                            try
                            {
                                FolhaDoProjeto copia = folha.CopiaParaLer();
                                LeitorDePranchas.LerDentroDaFolha(doc, copia);
                                folha.ReceberLeitura(copia);
                                if (!folha.DentroPendente) d.FolhasLidasDoRascunho++;
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }
            d.Assinatura = _AssinaturaDe(doc);
            try { d.Titulo = doc.Title ?? ""; } catch { d.Titulo = ""; }
            // The Revit year is parsed with the invariant culture; 0 means it could not be read.
            try { d.AnoRevit = int.Parse(doc.Application.VersionNumber, System.Globalization.CultureInfo.InvariantCulture); } catch { d.AnoRevit = 0; }
            d.ColetaMs = t.ElapsedMilliseconds;
        }

        /// <summary>Ponte da janela solta com o Revit: cada pedido entra na fila do handler e levanta o ExternalEvent.</summary>
        public static PonteRevit PonteDoExternalEvent(DadosDeAbertura d)
        {
            CPRequestHandler handler = d.Handler;
            ExternalEvent evento = d.Evento;
            nint hRevit = d.HwndDoRevit;
            // Revit is nudged only when its main window handle is known, and the variable can turn
            // the nudge off.
            bool acordar = hRevit != System.IntPtr.Zero && System.Environment.GetEnvironmentVariable("ARTEMIS_CP_SEM_ACORDAR") != "1";
            return new PonteRevit
            {
                ThreadDoRevit = System.Threading.Thread.CurrentThread.ManagedThreadId,
                Pedir = (acao, naFrente) =>
                {
                    if (acao == null) return false;
                    // Guards the race between the handler running the item and the removal below:
                    // 1 means it ran, 2 means it was cancelled.
                    int estado = 0;
                    object item = handler.Enfileirar(app =>
                    {
                        // Runs the action only if the removal below has not already cancelled it.
                        if (System.Threading.Interlocked.CompareExchange(ref estado, 1, 0) == 0) acao();
                    }, naFrente);
                    ExternalEventRequest resposta;
                    try { resposta = evento.Raise(); }
                    catch { resposta = ExternalEventRequest.Denied; }
                    if (resposta == ExternalEventRequest.Accepted || resposta == ExternalEventRequest.Pending)
                    {
                        // WM_NULL para o Revit acordar e atender a fila
                        if (acordar)
                        {
                            try { PostMessage(hRevit, 0u, System.IntPtr.Zero, System.IntPtr.Zero); } catch { }
                        }
                        return true;
                    }
                    // If the handler already took the item despite the refusal, it counts as
                    // accepted. Otherwise it is marked cancelled and removed.
                    if (System.Threading.Interlocked.CompareExchange(ref estado, 2, 0) != 0) return true;
                    handler.Remover(item);
                    return false;
                }
            };
        }

        public static MainWindowCP AbrirSolta(Document doc, UIDocument uidoc, out string motivo)
        {
            motivo = null;
            // The config can switch back to the previous screen, and the reason is returned to the
            // caller.
            if (_DesligadaNoCfg())
            {
                motivo = "tela anterior ligada (cp_tela_nova=0): ela chama o Revit direto nos cliques";
                return null;
            }
            DadosDeAbertura dados;
            try { dados = ColetarParaAbrir(doc, uidoc); }
            catch (System.Exception ex)
            {
                // A collection failure becomes the reason text; nothing is opened.
                motivo = "leitura do projeto: " + ex.Message;
                return null;
            }
            MainWindowCP janela = AbrirSolta(dados, PonteDoExternalEvent(dados), out motivo);
            if (janela == null)
            {
                // No window took ownership of the ExternalEvent, so it is disposed here.
                try { dados.Evento?.Dispose(); } catch { }
                return null;
            }
            _RegistrarSolta(janela);
            // Registration comes first, so the window counts as open for the preview clearing
            // check.
            janela._LigarFechamentoDoRevit(doc, uidoc);
            return janela;
        }

        private static void _RegistrarSolta(MainWindowCP j)
        {
            if (j == null) return;
            lock (_soltasAbertas)
            {
                // Closed or null entries are pruned each time a window is added.
                _soltasAbertas.RemoveAll(x => x == null || x._soltaFechada);
                _soltasAbertas.Add(j);
            }
        }

        public static void RegistrarCaidaParaAntes(MainWindowCP j)
        {
            if (j == null || j._window == null) return;
            // Uses the same lock as the open-window list. The entry is removed again when the WPF
            // window closes.
            lock (_soltasAbertas) _caidasParaAntes.Add(j);
            j._window.Closed += (s, e) =>
            {
                lock (_soltasAbertas) _caidasParaAntes.Remove(j);
            };
        }
    }
}
