/*
 * Opens the Criar Pranchas editor as a standalone window, one per Revit project. Each window runs
 * on its own STA thread with its own dispatcher. AbrirSolta builds the window on that thread and
 * waits for it under a time ceiling; TrazerSoltaAberta reuses an existing window for the same
 * document. While the window is open, Revit close events, a timer watching whether Revit is
 * blocked, and overlays ("véus") keep the window in step with Revit. The Closed handler removes
 * the window from the shared _soltasAbertas list, runs the registered callbacks and unsubscribes
 * Revit events. The file also holds the corner handles that resize an image proportionally on the
 * sheet canvas.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    /// <summary>
    /// Criar Pranchas, no molde da solta: cada projeto do Revit abre a sua janela,
    /// e uma segunda abertura num projeto que já está aberto só traz a que já existe para a frente.
    /// </summary>
    public partial class MainWindowCP
    {
        /// <summary>
        /// Returns true when a window for doc already exists and is brought forward, and false when
        /// the caller should open a new one. Windows that are still open are searched first, then
        /// those in _caidasParaAntes.
        /// </summary>
        public static bool TrazerSoltaAberta(Autodesk.Revit.DB.Document doc)
        {
            MainWindowCP achada = null;
            // _soltasAbertas is shared by the threads of every window and by the Revit thread, so
            // it is only read or changed under its own lock.
            lock (_soltasAbertas)
            {
                foreach (var s in _soltasAbertas)
                {
                    // A window that is already marked closed is skipped even though Closed has not
                    // yet removed it from the list, so a reopen does not land on a dying window.
                    if (s == null || s._soltaFechada) continue;
                    bool igual = false;
                    try
                    {
                        // The document is checked with IsValidObject before Equals, and any
                        // exception counts as "not equal", because a closed Revit document can
                        // throw when touched.
                        igual = doc != null && s._docRevit != null && s._docRevit.IsValidObject && s._docRevit.Equals(doc);
                    }
                    catch { }
                    if (igual) { achada = s; break; }
                }
            }
            // No live window matched, so the same comparison runs over _caidasParaAntes, which is
            // also guarded by the _soltasAbertas lock.
            if (achada == null)
            {
                // Senão, procura a janela deste projeto entre as que caíram para antes.
                MainWindowCP caindo = null;
                lock (_soltasAbertas)
                {
                    foreach (var antes in _caidasParaAntes)
                    {
                        bool igual = false;
                        try
                        {
                            igual = doc != null && antes._docRevit != null && antes._docRevit.IsValidObject && antes._docRevit.Equals(doc);
                        }
                        catch { }
                        if (igual) { caindo = antes; break; }
                    }
                }
                if (caindo == null) return false;
                try
                {
                    // A minimized window is restored to Normal before Activate, so it actually
                    // reappears instead of only flashing in the taskbar.
                    if (caindo._window.WindowState == System.Windows.WindowState.Minimized)
                        caindo._window.WindowState = System.Windows.WindowState.Normal;
                    caindo._window.Activate();
                }
                catch { }
                return true;
            }
            try
            {
                // The matched window belongs to another thread, so the restore is queued on that
                // window's dispatcher. The result is true as soon as the posting succeeds, and
                // false only if BeginInvoke itself throws.
                achada._Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (achada._window.WindowState == System.Windows.WindowState.Minimized)
                            achada._window.WindowState = System.Windows.WindowState.Normal;
                        achada._window.Activate();
                    }
                    catch { }
                }));
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Subscribes to Revit's document-closing, document-closed and application-closing events
        /// for this window's document. The matching unsubscribe is stored in _soltarEventosDoRevit,
        /// and the Closed handler runs it.
        /// </summary>
        void _LigarFechamentoDoRevit(Autodesk.Revit.DB.Document doc, Autodesk.Revit.UI.UIDocument uidoc)
        {
            try
            {
                var uiapp = uidoc.Application;
                var app = uiapp.Application;
                // Shared by both document handlers. It holds the DocumentId announced by
                // DocumentClosing for this document, and -1 when no close is pending.
                var fechando = -1;
                EventHandler<Autodesk.Revit.DB.Events.DocumentClosingEventArgs> aoFecharDoc = (s, e) =>
                {
                    try
                    {
                        // DocumentClosing fires for every document in Revit, so only this window's
                        // document records its id.
                        if (e.Document != null && e.Document.Equals(doc))
                        {
                            fechando = e.DocumentId;
                            _SoltaDiario("evento do Revit: o projeto vai fechar (DocumentClosing)");
                        }
                    }
                    catch { }
                };
                EventHandler<Autodesk.Revit.DB.Events.DocumentClosedEventArgs> fechouDoc = (s, e) =>
                {
                    try
                    {
                        // DocumentClosed carries only the id, so it is matched against the id
                        // recorded in DocumentClosing. The id is reset so a second Closed with the
                        // same id does nothing.
                        if (fechando == -1 || e.DocumentId != fechando) return;
                        fechando = -1;
                        _SoltaDiario("evento do Revit: DocumentClosed, " + e.Status);
                        // The window closes only when the close succeeded; a cancelled or failed
                        // close leaves it open on the still-open project.
                        if (e.Status == Autodesk.Revit.DB.Events.RevitAPIEventStatus.Succeeded)
                            _FecharPeloRevit("o projeto foi fechado", false);
                    }
                    catch { }
                };
                EventHandler<Autodesk.Revit.UI.Events.ApplicationClosingEventArgs> aoFecharRevit = (s, e) =>
                {
                    _SoltaDiario("evento do Revit: o Revit vai fechar (ApplicationClosing)");
                    // With esperar true, the Revit event thread blocks until the window has shut
                    // down, for up to 5 s, before Revit continues closing.
                    _FecharPeloRevit("o Revit foi fechado", true);
                };
                app.DocumentClosing += aoFecharDoc;
                app.DocumentClosed += fechouDoc;
                uiapp.ApplicationClosing += aoFecharRevit;
                // The captured app, uiapp and handlers are kept so the exact same delegates can be
                // removed later. Each removal is tried on its own, so one failure does not skip
                // the others.
                _soltarEventosDoRevit = () =>
                {
                    try { app.DocumentClosing -= aoFecharDoc; } catch { }
                    try { app.DocumentClosed -= fechouDoc; } catch { }
                    try { uiapp.ApplicationClosing -= aoFecharRevit; } catch { }
                };
            }
            catch (Exception ex)
            {
                _SoltaDiario("nao assinou o fechamento do Revit: " + ex.Message);
            }
        }
        /// <summary>
        /// Closes the window on Revit's request. _soltaFechada makes repeated calls harmless: only
        /// the first one posts Close. The wait part still runs on every call with esperar.
        /// </summary>
        void _FecharPeloRevit(string porque, bool esperar)
        {
            if (!_soltaFechada)
            {
                // The flag is set before Close is posted, so the Closing handler does not refuse
                // this close even while requests are still pending in Revit's queue.
                _soltaFechada = true;
                _SoltaDiario("fechando a janela: " + porque);
                try
                {
                    _Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try { _window.Close(); }
                        catch { }
                    }));
                }
                catch { }
            }
            // _fechouEv is set by the Closed handler, so this wait ends as soon as the window
            // finishes closing, or after 5 s at most.
            if (esperar)
            {
                // O Revit vai fechar; a janela precisa soltar a referência dele antes
                try { _fechouEv?.Wait(TimeSpan.FromSeconds(5)); }
                catch { }
            }
        }
        /// <summary>
        /// Abre a janela do Criar Pranchas em outra thread, da solta.
        /// Esta tela tem muita coisa na hora de montar: classes, desenhos, carimbos de todo
        /// o projeto, e por isso passava dos 15 segundos e o Revit avisava que travou.
        /// </summary>
        public static MainWindowCP AbrirSolta(DadosDeAbertura d, PonteRevit ponte, out string motivo)
        {
            motivo = null;
            MainWindowCP janela = null;
            Exception falha = null;
            // Decides the race between the window thread and the caller: 0 undecided, 1 the thread
            // finished building in time, 2 the caller gave up on the ceiling. Only the first
            // CompareExchange from 0 wins.
            var decisao = 0;
            // Set in the thread's finally, so it is signalled whether construction succeeded or
            // threw.
            var pronto = new System.Threading.ManualResetEventSlim(false);
            var tela = new System.Threading.Thread(() =>
            {
                MainWindowCP minha = null;
                try
                {
                    try
                    {
                        // The new thread does not inherit the caller's culture, so number and text
                        // formatting would differ from Revit's without these two assignments.
                        if (d.Cultura != null) System.Threading.Thread.CurrentThread.CurrentCulture = d.Cultura;
                        if (d.CulturaUI != null) System.Threading.Thread.CurrentThread.CurrentUICulture = d.CulturaUI;
                    }
                    catch { }
                    // Gives async continuations on this thread a DispatcherSynchronizationContext
                    // bound to this thread's dispatcher, so they resume on the window's thread.
                    System.Threading.SynchronizationContext.SetSynchronizationContext(
                        new System.Windows.Threading.DispatcherSynchronizationContext(
                            System.Windows.Threading.Dispatcher.CurrentDispatcher));
                    minha = new MainWindowCP(d, ponte);
                    // If the caller already timed out and wrote 2, this build is abandoned through
                    // the catch. The window is closed there and never shown, so no window appears
                    // after the caller has returned null.
                    if (System.Threading.Interlocked.CompareExchange(ref decisao, 1, 0) != 0)
                        throw new TimeoutException("a montagem passou do teto");
                    minha._MostrarSolta();
                    janela = minha;
                }
                catch (Exception ex)
                {
                    falha = ex;
                    try
                    {
                        // A window that was built but not shown is marked closed before Close, so
                        // its Closing guard does not cancel the close.
                        if (minha != null) { minha._soltaFechada = true; minha._window?.Close(); }
                    }
                    catch { }
                }
                finally
                {
                    pronto.Set();
                }
                // Only a successful build keeps the thread alive to run the message loop; on
                // failure the thread ends here.
                if (janela == null) return;
                // A fila da janela roda aqui até ela fechar
                while (!minha._soltaFechada)
                {
                    // Dispatcher.Run returns normally only after BeginInvokeShutdown from the
                    // Closed handler, and then the loop breaks. An exception escaping the loop is
                    // logged, and Run restarts as long as the window is not closed.
                    try { System.Windows.Threading.Dispatcher.Run(); break; }
                    catch (Exception ex)
                    {
                        // Uma exceção que escapa pela fila acabava com a tela e com as janelas
                        // trancadas: esta segura a tela enquanto sobe
                        try { global::CriarVistas.DiagVistas.Erro("Criar Pranchas: a thread da janela solta lancou", ex); } catch { }
                    }
                }
            });
            // WPF windows require an STA thread.
            tela.SetApartmentState(System.Threading.ApartmentState.STA);
            // As a background thread, it does not keep the Revit process alive if Revit exits
            // while the window is open.
            tela.IsBackground = true;
            tela.Name = "RaltaTix - Criar Pranchas";
            tela.Start();
            // The caller blocks at most TETO_ABRIR_MS. On timeout it tries to claim the decision
            // with 2. If it wins, the thread abandons its build at the check above and this call
            // returns null.
            if (!pronto.Wait(TETO_ABRIR_MS))
            {
                if (System.Threading.Interlocked.CompareExchange(ref decisao, 2, 0) == 0)
                {
                    motivo = "a janela nao montou em " + 60 + " s";
                    return null;
                }
                // The thread has already claimed 1 and is in the middle of showing the window, so
                // the caller waits again instead of abandoning a window that will appear.
                pronto.Wait(TETO_ABRIR_MS);
            }
            if (janela == null)
            {
                // A failed open reports the exception type and message, for example
                // "TimeoutException: a montagem passou do teto". A failure with no exception gets
                // the fixed text.
                motivo = falha != null ? falha.GetType().Name + ": " + falha.Message : "falhou sem excecao";
                if (falha != null) { try { global::CriarVistas.DiagVistas.Erro("Criar Pranchas: a janela solta nao abriu", falha); } catch { } }
            }
            return janela;
        }
        /* Abertura: construída na thread da janela, a cultura e o contexto vêm do pedido */
        private MainWindowCP(DadosDeAbertura d, PonteRevit ponte)
        {
            // Runs on the window thread. It copies everything the Revit thread collected in
            // DadosDeAbertura, so building the window reads no Revit data itself.
            _abertura = d; _ponte = ponte;
            _docRevit = d.Doc; _uidocRevit = d.UiDoc; _embedded = false;
            _fechouEv = new System.Threading.ManualResetEventSlim(false);
            // The stored preference is inverted: "cp_parada_desenhando" true, the default, leaves
            // _paradaDura false. A read failure leaves the field's initial value.
            try { _paradaDura = !Artemis.FrontEnd.Shared.PreferenciasUI.Ler("cp_parada_desenhando", true); } catch { }
            _handler = d.Handler; _externalEvent = d.Evento;
            _aberturaRelogio = System.Diagnostics.Stopwatch.StartNew();
            _aberturaTempos = new System.Collections.Generic.List<string>();
            _aberturaTotal = System.Diagnostics.Stopwatch.StartNew();
            // RelogioDoComando is static. It is logged once and then cleared, so a later window
            // does not report the same command's time.
            if (RelogioDoComando != null)
            {
                _aberturaTempos.Add("antes da janela " + RelogioDoComando.ElapsedMilliseconds + " ms");
                RelogioDoComando = null;
            }
            _aberturaTempos.Add("leitura do projeto na thread do Revit " + d.ColetaMs + " ms (" + d.TemposDaColeta + "; pranchas: " + d.TemposDoRetrato + ")");
            _viewCollector = d.Coletor; _layoutManager = new CriarPranchasEngine.LayoutManager();
            _sheetGenerator = d.Gerador;
            // Null collections from the collection step become empty ones, so the rest of the
            // window never has to test for null.
            _allItems = d.Itens ?? new System.Collections.Generic.List<CriarPranchasEngine.PlaceableItem>();
            _niveisDoc = d.Niveis ?? new System.Collections.Generic.List<CriarPranchasEngine.NivelDoPlano>();
            _pranchasDoc = d.PranchasMarcadas ?? new System.Collections.Generic.List<CriarPranchasEngine.PranchaExistente>();
            _orgPranchas = d.Organizacao;
            _caminhoChaveRascunho = d.CaminhoChave;
            _retrato = d.Retrato ?? new CriarPranchasEngine.RetratoDoProjeto();
            _carimbosMontar = d.Carimbos ?? new System.Collections.Generic.List<(Autodesk.Revit.DB.ElementId viewId, string carimbo, string nomeVisivel)>();
            _assinaturaDoProjeto = d.Assinatura;
            // AntesDeMontar sees the window with its fields filled but before _Initialize builds
            // the UI.
            if (d.AntesDeMontar != null) d.AntesDeMontar(this);
            _Initialize();
            // Build time is measured from the start of the constructor to the end of _Initialize.
            // _aberturaRelogio is cleared afterwards, while _aberturaTotal keeps running until the
            // first render.
            _aberturaMontagemMs = _aberturaTotal.ElapsedMilliseconds;
            try { global::CriarVistas.DiagVistas.Log("Criar Pranchas: abertura (janela solta): montou em " + _aberturaMontagemMs + " ms: " + string.Join("; ", _aberturaTempos)); } catch { }
            _aberturaRelogio = null;
        }
        /* Mostrar a solta: mudanças de estado e fechamento, ligações do Revit */
        private void _MostrarSolta()
        {
            // Runs on the window thread, so CurrentDispatcher is this window's dispatcher, the
            // same one the Closed handler shuts down.
            var disp = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            // Exceptions raised in handlers on this thread are marked handled and logged, so the
            // window keeps running instead of ending Dispatcher.Run.
            disp.UnhandledException += (s, e) =>
            {
                if (e.Handled) return;
                e.Handled = true;
                try { global::CriarVistas.DiagVistas.Erro("Criar Pranchas: excecao na thread da janela solta, a tela seguiu", e.Exception); } catch { }
            };
            // Dono oculto da janela
            try
            {
                // A zero-size, never-shown window whose handle is created with EnsureHandle
                // becomes the Win32 owner of the real window. Failure here is only logged and the
                // window opens without an owner.
                var dono = new System.Windows.Window
                {
                    Width = 0,
                    Height = 0,
                    WindowStyle = System.Windows.WindowStyle.None,
                    ShowInTaskbar = false,
                    ShowActivated = false,
                    Title = "RaltaTix"
                };
                _donoOculto = dono;
                new System.Windows.Interop.WindowInteropHelper(_window).Owner
                    = new System.Windows.Interop.WindowInteropHelper(dono).EnsureHandle();
            }
            catch (Exception ex) { _SoltaDiario("dono oculto nao criado: " + ex.Message); }
            // A janela aparece na barra de tarefas
            _window.ShowInTaskbar = true;
            // Quanto tempo a pessoa espera, do pedido até a tela aparecer
            EventHandler naTela = null;
            // A one-shot handler that removes itself, recording the time from the request to the
            // first render (-1 if the clock is gone).
            naTela = (s, e) =>
            {
                _window.ContentRendered -= naTela;
                _janelaNaTelaMs = _aberturaTotal?.ElapsedMilliseconds ?? -1;
                try { global::CriarVistas.DiagVistas.Log("Criar Pranchas: abertura (janela solta): janela desenhada na tela em " + _janelaNaTelaMs + " ms"); } catch { }
            };
            _window.ContentRendered += naTela;
            // Pediram para fechar, mas o Revit ainda tem pedidos desta tela na fila dele:
            // o fechamento espera que ele termine.
            _window.Closing += (s, e) =>
            {
                // A user close is refused only while requests that lock the window are counted in
                // _exclusivosPendentes. A close already cancelled elsewhere, or one started by
                // Revit (_soltaFechada set), passes through.
                if (e.Cancel || _soltaFechada || System.Threading.Volatile.Read(ref _exclusivosPendentes) <= 0) return;
                e.Cancel = true;
                try
                {
                    _avisoTela = "O Revit ainda não terminou o que você pediu: feche a janela depois que ele terminar";
                    _AtualizarRodapeTelaNova();
                }
                catch { }
                _SoltaDiario("fechar recusado: " + System.Threading.Volatile.Read(ref _exclusivosPendentes) + " pedido(s) que param a janela ainda na fila do Revit");
            };
            _window.Closed += (s, e) =>
            {
                // Marked closed first, so TrazerSoltaAberta and AoFecharSolta stop treating this
                // window as open from here on.
                _soltaFechada = true;
                // The callbacks are taken and cleared before running, so they run once;
                // AoFecharSolta calls made afterwards see _soltaFechada and run immediately.
                var aoFechar = _aoFecharSolta;
                _aoFecharSolta = null;
                try { if (aoFechar != null) aoFechar(); }
                catch { }
                lock (_soltasAbertas) { _soltasAbertas.Remove(this); }
                System.Action desligar;
                try
                {
                    // Números da fila do Revit nesta janela
                    int pedido = System.Threading.Volatile.Read(ref _estPedidos);
                    int depressa = System.Threading.Volatile.Read(ref _estAcordou);
                    // Averages are totals divided by counts. For example, 3 requests with 900 ms
                    // of total wait give "espera media 300 ms". The line is written only when
                    // pedido is above zero, which also avoids dividing by zero.
                    if (pedido > 0) _SoltaDiario("fila do Revit: " + pedido + " pedidos atendidos, espera media " + (System.Threading.Interlocked.Read(ref _estEsperaMs) / pedido) + " ms; feitos com a fila vazia: " + depressa + (depressa > 0 ? " (o Revit levou em media " + (System.Threading.Interlocked.Read(ref _estAcordouMs) / depressa) + " ms para comecar, maior " + System.Threading.Interlocked.Read(ref _estAcordouMaiorMs) + " ms)" : "") + "; leituras sem resposta: " + System.Threading.Interlocked.Read(ref _estLeiturasSemResposta) + "; toques fora da thread: " + System.Threading.Volatile.Read(ref _toquesForaDaThread));
                }
                catch { }
                try { _vigiaDoRevit?.Stop(); } catch { }
                // Solta o que mantém o projeto vivo no Revit, senão o processo não morre
                try { _fechouEv?.Set(); } catch { }
                // The unsubscribe runs at most once, and it is handed to _ponte.Pedir instead of
                // being run on this thread.
                desligar = _soltarEventosDoRevit;
                _soltarEventosDoRevit = null;
                try { if (desligar != null) _ponte.Pedir(desligar, false); } catch { }
                try { _donoOculto?.Close(); } catch { }
                // Shuts the dispatcher down at Background priority, so work already queued runs
                // first. Run then returns, and the loop in AbrirSolta ends because _soltaFechada
                // is set.
                try { disp.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Background); } catch { }
            };
            // AntesDeMostrar runs after every handler is attached and before Show.
            if (_abertura != null && _abertura.AntesDeMostrar != null) _abertura.AntesDeMostrar(this);
            _window.Show();
            try { _hwndSolta = new System.Windows.Interop.WindowInteropHelper(_window).Handle; } catch { }
            // The handle is captured after Show, once it exists. Activation happens only when the
            // window is set to take focus when shown.
            try { if (_window.ShowActivated) _window.Activate(); }
            catch { }
            _LigarVigiaDoRevit();
        }
        /// <summary>A tela coberta quando o Revit tem uma janela aberta ou está ocupado.</summary>
        private bool _TelaCoberta { get { return _revitComJanelaAberta || _esperandoORevit; } }
        /// <summary>
        /// Blocks keyboard input while the window is covered and starts a timer that detects when
        /// Revit's main window is disabled.
        /// </summary>
        private void _LigarVigiaDoRevit()
        {
            // Com a tela coberta, só o Alt+F4 passa
            _window.PreviewKeyDown += (s, e) =>
            {
                // Alt+F4 arrives as Key.System with SystemKey F4. It is the only key let through,
                // so the window can still be closed while covered.
                if (_TelaCoberta && !(e.Key == System.Windows.Input.Key.System && e.SystemKey == System.Windows.Input.Key.F4))
                    e.Handled = true;
            };
            var hRevit = _abertura != null ? _abertura.HwndDoRevit : IntPtr.Zero;
            // Without Revit's window handle no timer is created, and the Revit veil never appears.
            if (hRevit == IntPtr.Zero) return;
            // A Background-priority timer on this thread, so its ticks run on the window thread
            // without a dispatcher hop and after normal UI work.
            _vigiaDoRevit = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background);
            _vigiaDoRevit.Interval = TimeSpan.FromMilliseconds(350);
            _vigiaDoRevit.Tick += (s, e) =>
            {
                bool modalNoRevit;
                // Revit's main window counts as blocked when it still exists but is disabled,
                // which is how Windows marks the owner of an open modal dialog. A failed call
                // skips the tick.
                try { modalNoRevit = IsWindow(hRevit) && !IsWindowEnabled(hRevit); } catch { return; }
                // Only a change in state touches the veil. When Revit is free again,
                // _ProximaPrevia is called.
                if (modalNoRevit == _revitComJanelaAberta) return;
                _revitComJanelaAberta = modalNoRevit;
                try { _MostrarVeuDoRevit(modalNoRevit); } catch { }
                if (!modalNoRevit) _ProximaPrevia();
            };
            _vigiaDoRevit.Start();
        }
        /// <summary>
        /// A tela tampada enquanto o Revit tem uma janela aberta que o bloqueia.
        /// </summary>
        private void _MostrarVeuDoRevit(bool mostrar)
        {
            // The veil is created lazily on the first show. A hide request before any veil exists
            // does nothing.
            if (_mainGrid == null) return;
            if (_veuDoRevit == null)
            {
                if (!mostrar) return;
                _veuDoRevit = _CriarVeu(
                    "O Revit está com outra janela aberta",
                    "Feche-a no Revit para continuar aqui. Nada foi perdido: o que você alterou está no rascunho.",
                    "veu-revit");
            }
            _PorVeu(_veuDoRevit, mostrar);
        }
        /// <summary>
        /// A tela tampada enquanto os pedidos desta tela esperam o Revit.
        /// </summary>
        private void _MostrarVeuEsperando(bool mostrar)
        {
            // The flag is set before the grid check, so key blocking in _TelaCoberta takes effect
            // even when the grid is not built yet.
            _esperandoORevit = mostrar;
            if (_mainGrid == null) return;
            if (_veuEsperando == null)
            {
                if (!mostrar) return;
                _veuEsperando = _CriarVeu(
                    "O Revit está ocupado",
                    "O que você pediu começa quando ele ficar livre. Se houver um comando ou uma edição aberta no Revit, termine. A janela só fecha depois disso.",
                    "veu-esperando");
            }
            _PorVeu(_veuEsperando, mostrar);
        }
        /// <summary>Véu apagado por cima de toda a tela, com a frase por cima.</summary>
        private System.Windows.Controls.Border _CriarVeu(string titulo, string corpo, string marca)
        {
            // Builds the overlay once and adds it to _mainGrid; _PorVeu only toggles it
            // afterwards. The marca text goes into Tag to identify the overlay.
            var caixa = new System.Windows.Controls.StackPanel();
            caixa.Children.Add(_TituloDialogo(titulo));
            caixa.Children.Add(_CorpoDialogo(corpo));
            var cartao = _CardMontar(new System.Windows.Thickness(M_S6, 20, M_S6, 20));
            cartao.MaxWidth = 420;
            cartao.Margin = new System.Windows.Thickness(16, 0, 16, 0);
            cartao.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            cartao.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            cartao.Child = caixa;
            // Alpha 70 of 255 dims the screen while leaving it visible under the card.
            var veu = new System.Windows.Controls.Border
            {
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(70, 20, 20, 50)),
                Child = cartao,
                Tag = marca
            };
            // A span of 99 rows and columns covers the whole grid whatever its layout, and ZIndex
            // 900 keeps it above the content.
            System.Windows.Controls.Grid.SetColumnSpan(veu, 99);
            System.Windows.Controls.Grid.SetRowSpan(veu, 99);
            System.Windows.Controls.Panel.SetZIndex(veu, 900);
            _mainGrid.Children.Add(veu);
            return veu;
        }
        // O véu deixa livre a primeira linha da direita, e os botões compactos ficam por cima dele.
        private void _PorVeu(System.Windows.Controls.Border veu, bool mostrar)
        {
            if (veu == null) return;
            if (mostrar)
            {
                double alturaDaBarra = 0;
                try
                {
                    if (_rightGrid != null && _rightGrid.RowDefinitions.Count > 0)
                        alturaDaBarra = _rightGrid.RowDefinitions[0].ActualHeight;
                } catch { }
                // The top margin equals the current height of _rightGrid's first row, so that row
                // stays uncovered; without it the margin is 0.
                veu.Margin = new System.Windows.Thickness(0, alturaDaBarra, 0, 0);
                // ZIndex 950 puts the compact buttons above the veil at 900, so they stay
                // clickable.
                try { if (_compactButtons != null) System.Windows.Controls.Panel.SetZIndex(_compactButtons, 950); } catch { }
            }
            veu.Visibility = mostrar ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
        /// <summary>
        /// Registers an action for when the window closes. The check runs on the window's
        /// dispatcher so it cannot race with the Closed handler. If the window is already closed,
        /// the action runs at once.
        /// </summary>
        public void AoFecharSolta(Action acao)
        {
            var disp = _Dispatcher;
            Action guardar = () =>
            {
                if (_soltaFechada)
                {
                    try { if (acao != null) acao(); } catch { }
                }
                else _aoFecharSolta += acao;
            };
            try
            {
                if (disp.CheckAccess()) guardar();
                else disp.BeginInvoke(guardar);
            }
            catch { }
        }
        // Identidade do projeto: o caminho do central, ou o do arquivo.
        static string _CaminhoChaveDe(Autodesk.Revit.DB.Document doc)
        {
            // The worksharing central path takes priority, so the user's local copies of one
            // central share a key. Otherwise PathName is used.
            string caminho = null;
            try
            {
                if (doc != null)
                {
                    if (doc.IsWorkshared)
                    {
                        try
                        {
                            var mp = doc.GetWorksharingCentralModelPath();
                            if (mp != null) caminho = Autodesk.Revit.DB.ModelPathUtils.ConvertModelPathToUserVisiblePath(mp);
                        }
                        catch { }
                    }
                    if (string.IsNullOrEmpty(caminho)) caminho = doc.PathName;
                }
            }
            catch { }
            // An empty path becomes null, so "no identity" is always null.
            return string.IsNullOrEmpty(caminho) ? null : caminho;
        }
        /// <summary>
        /// Assinatura do projeto na abertura: a versão gravada no arquivo; se ela falta ou o
        /// projeto tem alterações ainda não gravadas, leva também a hora, e não se repete.
        /// </summary>
        static string _AssinaturaDe(Autodesk.Revit.DB.Document doc)
        {
            string versao = "";
            // Takes the first 8 hex characters of the saved version's GUID in "N" format. If the
            // read fails, versao stays empty.
            try { versao = Autodesk.Revit.DB.Document.GetDocumentVersion(doc).VersionGUID.ToString("N").Substring(0, 8); }
            catch { }
            bool alterado = true;
            try { alterado = doc.IsModified; } catch { }
            // If the version is missing, or the document has unsaved changes (assumed when
            // IsModified cannot be read), "*" plus the current UTC ticks in hex is appended. Two
            // such signatures therefore never match, even for the same saved version.
            if (versao.Length == 0 || alterado)
                versao = versao + "*" + DateTime.UtcNow.Ticks.ToString("x", System.Globalization.CultureInfo.InvariantCulture);
            return versao;
        }
        // Alças nos cantos da imagem selecionada (3 por imagem): arrastar amplia ou reduz, proporcional.
        void _DesenharAlcasDaImagem(CriarPranchasEngine.ImagemNaFolha i, System.Windows.Controls.Border el, System.Windows.Rect rc)
        {
            // Only the LT, LB and RB corners get handles, so there are 3 per image.
            foreach (var c in new[] { "LT", "LB", "RB" })
            {
                // fx and fy are -1 for left and top and +1 for right and bottom. fx*fy > 0 (LT and
                // RB) picks the NWSE cursor; LB gets NESW.
                int fx = c[0] == 'L' ? -1 : 1, fy = c[1] == 'T' ? -1 : 1;
                var x = c[0] == 'L' ? rc.Left : rc.Right;
                var y = c[1] == 'T' ? rc.Top : rc.Bottom;
                var h = new System.Windows.Controls.Border
                {
                    Width = 10, Height = 10,
                    Background = Artemis.FrontEnd.Shared.ArtemisTheme.BotaoPrimarioBrush,
                    BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.FundoCardBrush,
                    BorderThickness = new System.Windows.Thickness(1),
                    Cursor = fx * fy > 0 ? System.Windows.Input.Cursors.SizeNWSE : System.Windows.Input.Cursors.SizeNESW,
                    ToolTip = "Ampliar ou reduzir, proporcional",
                    Tag = "alca-imagem:" + c
                };
                // The 10x10 handle is offset by half its size so it is centred on the corner.
                System.Windows.Controls.Canvas.SetLeft(h, x - 5);
                System.Windows.Controls.Canvas.SetTop(h, y - 5);
                System.Windows.Controls.Panel.SetZIndex(h, 34);
                h.MouseLeftButtonDown += (s, e) =>
                {
                    // Capturing the mouse keeps MouseMove and MouseLeftButtonUp on this handle
                    // even when the pointer leaves it during the drag.
                    e.Handled = true; h.CaptureMouse();
                    _IniciarAlcaImagem(i, c, el, rc, _PosMouse(e, _canvasFolha));
                };
                h.MouseMove += (s, e) =>
                {
                    if (_imgEscAtiva && h.IsMouseCaptured)
                        _MoverAlcaImagem(_PosMouse(e, _canvasFolha));
                };
                h.MouseLeftButtonUp += (s, e) =>
                {
                    if (!_imgEscAtiva) return;
                    // _SoltarAlcaImagem runs before ReleaseMouseCapture. The LostMouseCapture
                    // handler cancels only if _imgEscAtiva is still set.
                    e.Handled = true; _SoltarAlcaImagem();
                    h.ReleaseMouseCapture();
                };
                h.LostMouseCapture += (s, e) => { if (_imgEscAtiva) _CancelarAlcaImagem(); };
                _canvasFolha.Children.Add(h);
            }
        }
        /// <summary>
        /// Records the image's start state for the drag: corner, screen rectangle, grab point and
        /// size in mm.
        /// </summary>
        void _IniciarAlcaImagem(CriarPranchasEngine.ImagemNaFolha i, string canto,
            System.Windows.Controls.Border el, System.Windows.Rect rc, System.Windows.Point pega)
        {
            _alcaAtiva = true;
            _imgEscAtiva = true; _imgEscAndou = false;
            _imgEscId = i.ElementoId; _imgEscCanto = canto;
            _imgEscEl = el; _imgEscRc0 = rc; _imgEscPega = pega; _imgEscRotulo = null;
            _imgEscX0 = i.XMm; _imgEscY0 = i.YMm; _imgEscW0 = i.WMm; _imgEscH0 = i.HMm;
            var orig = _edicao.Retrato?.Folha(_chaveSel)?
                .Imagens.FirstOrDefault(x => x.ElementoId == i.ElementoId);
            // The reference width comes from the project portrait's copy of the image when it is
            // positive, otherwise from the current width. Scale is W0 divided by this width.
            _imgEscWOrig = orig != null && orig.WMm > 0 ? orig.WMm : i.WMm;
        }
        void _MoverAlcaImagem(System.Windows.Point pos)
        {
            if (!_imgEscAtiva || _imgEscEl == null) return;
            // A dead zone of 3 px before the first movement, so a click on the handle does not
            // resize.
            if (!_imgEscAndou && (pos - _imgEscPega).Length < 3) return;
            _imgEscAndou = true;
            var rc0 = _imgEscRc0;
            // (ox, oy) is the corner opposite the grabbed one, which stays fixed on screen.
            double ox = _imgEscCanto[0] == 'L' ? rc0.Right : rc0.Left,
                   oy = _imgEscCanto[1] == 'T' ? rc0.Bottom : rc0.Top;
            // (ux, uy) is the diagonal from the fixed corner to the grabbed one; uu is its squared
            // length. Below 1 the rectangle is too small to project onto.
            double ux = (_imgEscCanto[0] == 'L' ? rc0.Left : rc0.Right) - ox,
                   uy = (_imgEscCanto[1] == 'T' ? rc0.Top : rc0.Bottom) - oy;
            double uu = ux * ux + uy * uy;
            if (uu < 1) return;
            // Projeção do ponteiro ao longo da diagonal → escala proporcional na tela
            double t = ((pos.X - _imgEscPega.X + ux) * ux + (pos.Y - _imgEscPega.Y + uy) * uy) / uu;
            // Projection trace: a 100x50 rectangle grabbed at RB gives u=(100,50) and uu=12500.
            // Dragging (20,10) gives t=(120*100+60*50)/12500=1.2. With W0=200 mm and WOrig=400 mm,
            // r0=0.5 and ar=0.6.
            double r0 = _imgEscW0 / _imgEscWOrig;   // escala da imagem no início do arraste
            // The clamp applies to the absolute scale. Converting back with t=ar/r0 keeps the
            // screen and the model at the same clamped factor.
            double ar = System.Math.Max(ESCALA_MIN, System.Math.Min(ESCALA_MAX, r0 * t));
            t = ar / r0;                              // respeita limites, sem perder o apoio
            double w = rc0.Width * t, h = rc0.Height * t;
            // Left and top edges move by the full growth, so the opposite corner stays where it
            // was.
            double left = _imgEscCanto[0] == 'L' ? ox - w : ox;
            double top = _imgEscCanto[1] == 'T' ? oy - h : oy;
            _imgEscEl.Width = w; _imgEscEl.Height = h;
            System.Windows.Controls.Canvas.SetLeft(_imgEscEl, left);
            System.Windows.Controls.Canvas.SetTop(_imgEscEl, top);
            // Medidas no modelo (mm), com o canto oposto fixo
            double wm = _imgEscW0 * t, hm = _imgEscH0 * t;
            // XMm and YMm are treated as the image centre, which shifts by half the growth toward
            // the grabbed corner. For example, W0=200 and wm=240 on a right corner gives cx=X0+20.
            // Y uses the opposite sign to the canvas, so a top corner raises cy.
            double cx = _imgEscX0 + (_imgEscCanto[0] == 'L' ? -1 : 1) * (wm - _imgEscW0) / 2;
            double cy = _imgEscY0 + (_imgEscCanto[1] == 'T' ? +1 : -1) * (hm - _imgEscH0) / 2;
            // The model is updated on every move, not only on release.
            _edicao.RedimensionarImagem(_chaveSel, _imgEscId, cx, cy, wm, hm);
            // Os elos acompanham o redimensionamento na prévia
            _PreverElosNaTela();
            // Rótulo com as medidas, no canvas
            if (_imgEscRotulo == null)
            {
                _imgEscRotulo = new System.Windows.Controls.TextBlock
                {
                    FontSize = 10,
                    FontFamily = M_FONTE,
                    Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.BotaoPrimarioBrush,
                    Background = Artemis.FrontEnd.Shared.ArtemisTheme.FundoCardBrush,
                    Padding = new System.Windows.Thickness(3, 0, 3, 0),
                    IsHitTestVisible = false,
                    Tag = "rotulo-imagem"
                };
                System.Windows.Controls.Panel.SetZIndex(_imgEscRotulo, 36);
                _canvasFolha.Children.Add(_imgEscRotulo);
            }
            // Measurements are formatted in pt-BR, giving for example "240 x 120 mm · 60%".
            var cI = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
            _imgEscRotulo.Text = wm.ToString("0", cI) + " x " + hm.ToString("0", cI) + " mm · " +
                (ar * 100).ToString("0", cI) + "%";
            // The label follows the pointer but stays 140 px from the canvas's right edge and
            // never goes above its top.
            System.Windows.Controls.Canvas.SetLeft(_imgEscRotulo, System.Math.Min(pos.X + 10, _canvasFolha.ActualWidth - 140));
            System.Windows.Controls.Canvas.SetTop(_imgEscRotulo, System.Math.Max(0, pos.Y - 20));
        }
    }
}
