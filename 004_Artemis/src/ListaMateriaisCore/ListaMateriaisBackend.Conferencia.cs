/*
 * Runs the name-check stage of the materials list without blocking Revit. _EntregarConferencia
 * starts a background thread that waits for the check window's answer, writes the chosen names
 * into the nomenclature dictionary, rebuilds the affected items from cached reads or through an
 * ExternalEvent back into Revit, and then finishes the list. A DocumentChanged watch sets the
 * static _modeloMudou flag so that the Revit re-read refuses a model edited meanwhile. A file
 * stamp of the dictionary decides whether answers go over a freshly loaded file. WPF helpers
 * center the window over Revit and, when data output is on, drive a scripted test through the
 * visual tree.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ListaMateriaisCore
{
    public static partial class ListaMateriaisBackend
    {
        // Janelas WPF sem Owner aparecem no canto do monitor PRINCIPAL inteiro,
        // e o Revit pode estar em outro monitor. Centraliza a janela sobre o Revit.
        private static void _CentralizarNoRevit(System.Windows.Window w, nint hRevit)
        {
            // The try swallows every failure, so a window that cannot be positioned keeps its
            // default placement.
            try {
                // PresentationSource exists only once the window has a handle; before that there
                // is no source and the method returns without moving the window.
                System.Windows.PresentationSource src =
                    System.Windows.PresentationSource.FromVisual(w);
                if (src == null || src.CompositionTarget == null) return;
                // GetWindowRect reports device pixels, while Left, Top, Width and Height are
                // device-independent units; at 150% scaling a 1500-pixel-wide Revit becomes 1000
                // units after this transform.
                System.Windows.Media.Matrix dev =
                    src.CompositionTarget.TransformFromDevice;
                _RECT r;
                // The 200-pixel width floor rejects a collapsed or minimized Revit rectangle and
                // falls back to the primary work area.
                if (hRevit != IntPtr.Zero && GetWindowRect(hRevit, out r) && r.Right - r.Left >= 200)
                {
                    System.Windows.Point tl = dev.Transform(new System.Windows.Point(r.Left, r.Top));
                    System.Windows.Point br = dev.Transform(new System.Windows.Point(r.Right, r.Bottom));
                    // With Revit spanning 100..1100 units and a 600-wide window, Left = 100 +
                    // (1000 - 600) / 2 = 300; a window wider than Revit gets a Left to the left of
                    // Revit's edge.
                    w.Left = tl.X + (br.X - tl.X - w.Width) / 2;
                    w.Top = tl.Y + (br.Y - tl.Y - w.Height) / 2;
                }
                else
                {
                    // Sem janela conhecida, centraliza no monitor principal.
                    w.Left = (System.Windows.SystemParameters.WorkArea.Width - w.Width) / 2
                             + System.Windows.SystemParameters.WorkArea.Left;
                    // WorkArea excludes the taskbar, and its Left and Top offsets are added so the
                    // result stays in that area's coordinates.
                    w.Top = (System.Windows.SystemParameters.WorkArea.Height - w.Height) / 2
                             + System.Windows.SystemParameters.WorkArea.Top;
                }
            } catch { }
        }

        // Roteiro de teste da conferência, ligado por
        // RALTATIX_LM_ROTEIRO=acao[:espera_ms] quando a saída de dados está
        // ligada: roda no dispatcher da janela, pela árvore visual, sem
        // mexer no mouse. Desligado, nada muda.
        private static void _RoteiroDeTeste(
            System.Windows.Window w)
        {
            string acao = null;
            try {
                // The script runs only when data output is on; an exception while reading the flag
                // or the variable silently disables it.
                if (!Artemis.SaidaDeDados.Ligada) return;
                acao = Environment.GetEnvironmentVariable("RALTATIX_LM_ROTEIRO");
            } catch {
                return;
            }
            if (string.IsNullOrEmpty(acao)) return;
            int espera = 0;
            // The format is action[:wait_ms], so "salvar:2000" gives acao "salvar" and espera
            // 2000. A colon at index 0 is not taken as a separator, so ":2000" stays the whole
            // action and later reaches the unknown-action branch. A non-numeric wait leaves espera
            // at 0.
            int dois = acao.IndexOf(':');
            if (dois > 0) {
                int.TryParse(acao.Substring(dois + 1),
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out espera);
                acao = acao.Substring(0, dois);
            }
            // ContentRendered can fire more than once; feito makes only the first one start the
            // timer.
            bool feito = false;
            w.ContentRendered += (s, e) => {
                if (feito) return;
                feito = true;
                var tim = new System.Windows.Threading.DispatcherTimer(
                    System.Windows.Threading.DispatcherPriority.Background, w.Dispatcher);
                // The wait is clamped to at least 500 ms, so 0 or a small value still gives the
                // rendered window half a second before the action.
                tim.Interval = System.TimeSpan.FromMilliseconds(Math.Max(500, espera));
                tim.Tick += (s2, e2) => {
                    // Stopping before the work makes the timer one-shot.
                    tim.Stop();
                    try {
                        // Failures such as an unknown action or a missing button are logged here
                        // rather than escaping into the dispatcher.
                        _ExecutarRoteiro(w, acao);
                    } catch (Exception ex) {
                        _Tempo("ROTEIRO erro: " + ex.Message);
                    }
                };
                tim.Start();
                _Tempo("ROTEIRO " + acao + ": janela pronta, responde em " +
                    Math.Max(500, espera) + " ms");
            };
        }
        /// <summary>
        /// Depth-first walk that collects ComboBoxes and CheckBoxes in visual order and indexes
        /// Buttons by their text. It does not descend into a matched control, so a CheckBox inside
        /// a Button or ComboBox is not collected.
        /// </summary>
        private static void _Varre(System.Windows.DependencyObject d,
            List<System.Windows.Controls.ComboBox> combos,
            List<System.Windows.Controls.CheckBox> checks,
            Dictionary<string, System.Windows.Controls.Button> botoes)
        {
            if (d == null) return;
            switch (d) {
                case System.Windows.Controls.ComboBox cb: combos.Add(cb); return;
                case System.Windows.Controls.CheckBox ck: checks.Add(ck); return;
                case System.Windows.Controls.Button bt: {
                    // Nome do botao = texto dos TextBlock filhos (cabecalho
                    // "Cancelar" e rodape "Salvar e Continuar").
                    var txts = new List<string>();
                    _Textos(bt, txts);
                    string nome = string.Join(" ", txts).Trim();
                    // When two buttons yield the same text, the first one met in the walk is kept.
                    if (nome.Length > 0 && !botoes.ContainsKey(nome)) botoes[nome] = bt;
                    return;
                }
            }
            int filhos = System.Windows.Media.VisualTreeHelper.GetChildrenCount(d);
            for (int i = 0; i < filhos; i++)
                _Varre(System.Windows.Media.VisualTreeHelper.GetChild(d, i), combos, checks, botoes);
        }
        /// <summary>
        /// Collects the trimmed text of every TextBlock under d in depth-first order, skipping
        /// blank and single-character texts.
        /// </summary>
        private static void _Textos(System.Windows.DependencyObject d, List<string> textos)
        {
            if (d is System.Windows.Controls.TextBlock tb && !string.IsNullOrWhiteSpace(tb.Text)
                && tb.Text.Length > 1)
                textos.Add(tb.Text.Trim());
            int filhos = System.Windows.Media.VisualTreeHelper.GetChildrenCount(d);
            for (int i = 0; i < filhos; i++)
                _Textos(System.Windows.Media.VisualTreeHelper.GetChild(d, i), textos);
        }
        private static void _ExecutarRoteiro(System.Windows.Window w, string acao)
        {
            // Rows and checks are indexed by visual order, so "first row" in the actions below
            // means the first ComboBox found in the tree.
            var combos = new List<System.Windows.Controls.ComboBox>();
            var checks = new List<System.Windows.Controls.CheckBox>();
            var botoes = new Dictionary<string, System.Windows.Controls.Button>(StringComparer.Ordinal);
            _Varre(w, combos, checks, botoes);
            _Tempo("ROTEIRO " + acao + ": " + combos.Count + " linhas, " + checks.Count
                + " checks, botoes [" + string.Join("|", botoes.Keys) + "]");
            // Roda no dispatcher da janela (que é desta thread).
            Action<string> clicar = nome => {
                System.Windows.Controls.Button bt = null;
                // Matching uses EndsWith, so a button whose joined text is "X Cancelar" still
                // matches "Cancelar"; the first dictionary entry that ends with the name is used.
                foreach (var par in botoes)
                    if (par.Key.EndsWith(nome, StringComparison.Ordinal)) { bt = par.Value; break; }
                if (bt == null) throw new InvalidOperationException("botao nao achado: " + nome);
                // Raising ClickEvent on the button runs its Click handlers without any mouse or
                // keyboard input.
                bt.RaiseEvent(new System.Windows.RoutedEventArgs(
                    System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            };
            switch (acao) {
                case "salvar":
                    clicar("Salvar e Continuar");
                    break;
                case "renomear3": {
                    // At most the first three rows are renamed; i = 0, 1, 2 give the suffixes A, B
                    // and C through 'A' + i.
                    for (int i = 0; i < 3 && i < combos.Count; i++)
                        combos[i].Text = "Roteiro Renomeado " + (char)('A' + i);
                    clicar("Salvar e Continuar");
                    break;
                }
                case "fundir":
                    // Copying row 1's text into row 0 makes two rows share a name.
                    if (combos.Count >= 2) combos[0].Text = combos[1].Text;
                    clicar("Salvar e Continuar");
                    break;
                case "naolistar":
                    if (checks.Count >= 1) checks[0].IsChecked = true;
                    clicar("Salvar e Continuar");
                    break;
                case "cancelar":
                    clicar("Cancelar");
                    break;
                case "semsalvar":
                    clicar("Gerar sem salvar");
                    break;
                case "calha":
                    if (combos.Count >= 1) combos[0].Text = "Calha Roteiro de Teste";
                    if (combos.Count >= 2) combos[1].Text = "Caixa Roteiro de Teste";
                    clicar("Salvar e Continuar");
                    break;
                default:
                    // Unknown actions throw; the timer handler catches and logs the message.
                    throw new InvalidOperationException("acao desconhecida: " + acao);
            }
            _Tempo("ROTEIRO " + acao + ": respondido");
        }

        // DocumentChanged com a vigilância ligada: o modelo foi alterado
        // enquanto o operário conferia os nomes.
        private static void _AoMudarModelo(object s, Autodesk.Revit.DB.Events.DocumentChangedEventArgs e)
        {
            // A change in a different document is ignored; if reading the document throws,
            // execution falls through and the change counts.
            try {
                var doc = e.GetDocument();
                if (doc != null && _vigiaDoc != null && !doc.Equals(_vigiaDoc)) return;
            } catch { }
            // The first relevant change sets the flag and unsubscribes, so later changes cost
            // nothing; the Revit re-entry job in _EntregarConferencia reads the flag.
            _modeloMudou = true;
            _SoltarVigiaModelo();
        }
        private static void _LigarVigiaModelo(Autodesk.Revit.DB.Document doc)
        {
            // Releasing first prevents a second subscription when a watch is still active, and the
            // flag is reset for this round.
            _SoltarVigiaModelo();
            _modeloMudou = false;
            _vigiaDoc = doc;
            try {
                // If subscribing throws, _vigiaApp is cleared so _SoltarVigiaModelo has nothing to
                // detach, and no change will set the flag for this round.
                _vigiaApp = doc.Application;
                _vigiaApp.DocumentChanged += _AoMudarModelo;
            } catch { _vigiaApp = null; }
        }
        private static void _SoltarVigiaModelo()
        {
            // The fields are cleared before detaching, so a second call finds app null and returns
            // at once.
            var app = _vigiaApp;
            _vigiaApp = null;
            _vigiaDoc = null;
            if (app == null) return;
            try { app.DocumentChanged -= _AoMudarModelo; } catch { }
        }

        // Tamanho|ticks do arquivo do dicionário, para saber se ele mudou com
        // a janela aberta. "-" quando não existe, "?" quando não conseguiu olhar.
        private static string _CarimboDicionario()
        {
            // A 2048-byte file gives "2048|" followed by its UTC write ticks; any change in size
            // or write time produces a different string.
            try {
                var fi = new System.IO.FileInfo(ComprasDoMeuJeito.NomenclaturaManager.GetConfigPath());
                return fi.Exists
                    ? fi.Length.ToString() + "|" + fi.LastWriteTimeUtc.Ticks.ToString()
                    : "-";
            } catch { return "?"; }
        }

        // Espera a resposta da conferência numa thread de trabalho, sem travar
        // o Revit, grava os nomes escolhidos e termina a lista.
        private static
        void _EntregarConferencia(_Conferencia conf, _EstadoFinal st,
            List<Tuple<Element, ComprasDoMeuJeito.NivelNode, string, string>> elementosValidos,
            _LeitorItem[] leitores, _ResultadoItem[] resultados,
            List<KeyValuePair<string, double>> volumesAntesDosItens,
            Dictionary<string, ComprasDoMeuJeito.EntradaNomenclatura> dicionarioApp,
            Dictionary<string, string> chavesDeRegra,
            Dictionary<long, Dictionary<string, int>> kitPorPai,
            Dictionary<long, Dictionary<string, double>> kitVolPorPai,
            ContextoProjeto ctxProjeto,
            Autodesk.Revit.DB.Document doc,
            Action<string, string> abrirCarregamento)
        {
            // Keys, engine names and level names are copied on the calling thread into arrays
            // indexed like elementosValidos, leitores and resultados, for use by the worker below.
            int n = elementosValidos.Count;
            string[] chaves = new string[n], motores = new string[n], pavs = new string[n];
            for (int i = 0; i < n; i++) {
                chaves[i] = elementosValidos[i].Item3;
                motores[i] = elementosValidos[i].Item4;
                pavs[i] = elementosValidos[i].Item2.Name;
            }
            var reent = new _ReentradaHandler();
            ExternalEvent evReent = null;
            // The ExternalEvent is created here, on the calling thread; if creation fails it stays
            // null, which only matters when some piece later needs a fresh read.
            try { evReent = ExternalEvent.Create(reent); } catch { evReent = null; }
            // The watch starts before the worker, so any edit made while the window is open sets
            // _modeloMudou.
            _LigarVigiaModelo(doc);
            // A thread de trabalho usa a mesma cultura da thread do Revit.
            var cult = System.Threading.Thread.CurrentThread.CurrentCulture;
            var cultUi = System.Threading.Thread.CurrentThread.CurrentUICulture;
            string pastaDump = _PastaDump();
            // Comparado antes de gravar: se o arquivo mudou com a janela aberta,
            // as respostas vão por cima do arquivo atual.
            string carimboDic = _CarimboDicionario();
            // Set to 1 here and back to 0 in the worker's finally block, on every exit path.
            System.Threading.Interlocked.Exchange(ref _ConferenciaPendente, 1);
            _Tempo("CONFERENCIA SEM TRAVAR: pecas lidas; Revit liberado, operario espera a resposta");
            // The rest runs on this thread; the method returns right after Start, leaving Revit
            // free.
            var got = new System.Threading.Thread(() => {
            string cod = "?";
            try {
                try {
                    System.Threading.Thread.CurrentThread.CurrentCulture = cult;
                    System.Threading.Thread.CurrentThread.CurrentUICulture = cultUi;
                } catch { }
                // Blocks until the window signals Respondeu; a null Resposta is treated as a
                // cancel.
                conf.Respondeu.Wait();
                var resp = conf.Resposta ?? new _RespostaConferencia { Cancelou = true };
                if (resp.Cancelou) {
                    // A cancel that carries Erro means the window itself failed, so a warning is
                    // shown; a plain cancel only updates the status text.
                    if (resp.Erro != null) {
                        _Tempo("CONFERENCIA SEM TRAVAR: a janela falhou: " + resp.Erro.Message);
                        System.Windows.MessageBox.Show(
                            "Nao foi possivel abrir a conferencia dos nomes:\n\n"
                            + resp.Erro.Message,
                            "RaltaTix - Lista de Materiais",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Warning);
                    }
                    _SetStatus(st.Owner, st.Lbl, "Cancelado.");
                    cod = "cancelado";
                    // Returning inside the try still runs finally, which logs "cancelado" and
                    // clears the pending flag.
                    return;
                }
                // Respostas por CHAVE completa, e nao por nome.
                var respondidas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int gravadas = 0, puladas = 0;
                var gravadasNomes = new List<string>();
                foreach (var res in resp.Resultados ?? new List<ComprasDoMeuJeito.SugestaoNome>()) {
                    // Gerar sem salvar: nenhuma resposta é gravada.
                    if (resp.SemSalvar) {
                        puladas++;
                        continue;
                    }
                    // Nome com bitola nominal numa peça sem Diâmetro não é
                    // gravado só por vir da fonte rica.
                    bool semDiametro = string.IsNullOrEmpty(res.Diametro)
                        && NomenclaturaInteligente.NomeTemBitolaNominal(
                            res.NomeEscolhido ?? "");
                    // A result is written if it was touched, marked not to list, or came from the
                    // rich source without putting a nominal gauge on a piece with no Diametro. An
                    // untouched rich-source result with empty Diametro and a gauge in its name is
                    // skipped; with Diametro filled it is written.
                    if (!res.Tocada && !res.NaoListar && (!res.FonteRica || semDiametro)) {
                        // Resultado não tocado: pula
                        puladas++;
                        continue;
                    }
                    // The entry is keyed by ChaveOriginal and replaces any earlier one; Incluir is
                    // false when the piece was marked not to list.
                    dicionarioApp[res.ChaveOriginal] = new ComprasDoMeuJeito.EntradaNomenclatura {
                        Nome = MarcadorNome.Tirar(res.NomeEscolhido),
                        Incluir = !res.NaoListar
                    };
                    respondidas.Add(res.ChaveOriginal);
                    gravadasNomes.Add(res.ChaveOriginal);
                    gravadas++;
                }
                // Grava as respostas no dicionário.
                if (gravadas > 0) {
                    // Gravar o dicionário antigo por inteiro sobreporia o que
                    // mudou com a janela aberta: o arquivo é relido e só as
                    // respostas vão por cima.
                    if (_CarimboDicionario() != carimboDic) {
                        // The file is reloaded and only the keys answered in this round are
                        // overlaid, so entries written elsewhere while the window was open are
                        // kept.
                        var recente = ComprasDoMeuJeito.NomenclaturaManager.CarregarComStatus();
                        foreach (string k in gravadasNomes)
                            recente[k] = dicionarioApp[k];
                        ComprasDoMeuJeito.NomenclaturaManager.SalvarComStatus(recente);
                        _Tempo("CONFERENCIA SEM TRAVAR: o dicionario mudou "
                            + "com a janela aberta; respostas gravadas sobre "
                            + "o arquivo atual");
                    } else {
                        // The stamp is unchanged, so the in-memory dictionary, now holding the
                        // answers, is written whole.
                        ComprasDoMeuJeito.NomenclaturaManager.SalvarComStatus(dicionarioApp);
                    }
                }
                // Counts kept for the dialog; puladas also counts every result when SemSalvar was
                // chosen.
                _DialogoGravadas = gravadas;
                _DialogoPuladas = puladas;
                // Reabre o carregamento enquanto a lista é montada.
                try {
                    abrirCarregamento?.Invoke(
                        "Montando a Lista de Materiais",
                        "Agrupando os materiais e escrevendo o arquivo...");
                } catch { }
                // With no key answered, the results from the first reading stay as they are and st
                // is finished unchanged.
                if (respondidas.Count > 0) {
                    // Refaz fora do Revit as peças de chave respondida, pelo
                    // que já foi lido; as que precisam de leitura nova vão ao
                    // Revit.
                    long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                    var tPes = new _TempoItens();
                    var noRevit = new List<int>();
                    int refeitas = 0;
                    for (int i = 0; i < n; i++)
                        if (respondidas.Contains(chaves[i])) {
                            // The replay reader works from values already read; when _MontarItem
                            // needs one that was not read it throws FaltaLeitura or leaves Faltou
                            // set, and the piece goes to noRevit.
                            var lr = leitores[i].ParaReplay();
                            _ResultadoItem ri;
                            try {
                                ri = _MontarItem(lr, pavs[i], chaves[i], motores[i],
                                    dicionarioApp, chavesDeRegra, kitPorPai, kitVolPorPai, ctxProjeto, tPes);
                            } catch (_LeitorItem.FaltaLeitura) {
                                noRevit.Add(i);
                                continue;
                            }
                            if (lr.Faltou) {
                                noRevit.Add(i);
                            } else {
                                resultados[i] = ri;
                                refeitas++;
                            }
                        }
                    // Elapsed seconds are the Stopwatch tick difference divided by Frequency.
                    _Tempo(string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "CONFERENCIA SEM TRAVAR: {0} chave(s) gravada(s) | {1} peca(s) refeita(s) fora do Revit em {2:0.000}s | {3} precisam do Revit",
                        respondidas.Count, refeitas,
                        (System.Diagnostics.Stopwatch.GetTimestamp() - t0)
                            / (double)System.Diagnostics.Stopwatch.Frequency,
                        noRevit.Count));
                    // As que faltaram são relidas na thread do Revit, por
                    // ExternalEvent.
                    if (noRevit.Count > 0) {
                        // Without an ExternalEvent there is no route back to the Revit thread, so
                        // the whole list fails with this error.
                        if (evReent == null)
                            throw new InvalidOperationException(
                                "sem como voltar ao Revit para reler as pecas renomeadas");
                        long t1 = System.Diagnostics.Stopwatch.GetTimestamp();
                        // Runs when Revit handles the event. It checks and releases the model
                        // watch first, and refuses to read from a changed model; the names already
                        // written stay in the dictionary.
                        reent.Trabalho = () => {
                            bool udocMudou = _modeloMudou;
                            _SoltarVigiaModelo();
                            if (udocMudou)
                                throw new InvalidOperationException(
                                    "O modelo foi alterado enquanto a conferencia dos nomes estava aberta. Os nomes escolhidos foram gravados no dicionario; gere a lista de novo.");
                            var tLoc = new _TempoItens();
                            foreach (int i in noRevit) {
                                var L2 = new _LeitorItem(
                                    elementosValidos[i].Item1, false);
                                resultados[i] = _MontarItem(
                                    L2, pavs[i], chaves[i], motores[i], dicionarioApp, chavesDeRegra, kitPorPai, kitVolPorPai, ctxProjeto, tLoc);
                            }
                        };
                        _SetStatus(st.Owner, st.Lbl,
                            "Aguardando o Revit para reler as pecas renomeadas...");
                        // Raise only queues the request; anything other than Accepted means the
                        // handler will not run, so an error is thrown instead of waiting on Fim.
                        var raised = evReent.Raise();
                        if (raised != ExternalEventRequest.Accepted)
                            throw new InvalidOperationException(
                                "o Revit nao aceitou reler as pecas renomeadas ("
                                + raised + "); gere a lista de novo");
                        // Waits for the handler to signal Fim; an error it captured is rethrown
                        // here, on this thread.
                        reent.Fim.Wait();
                        if (reent.Erro != null) throw reent.Erro;
                        _Tempo(string.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                            "CONFERENCIA SEM TRAVAR: reentrada no Revit para {0} peca(s) em {1:0.000}s",
                            noRevit.Count,
                            (System.Diagnostics.Stopwatch.GetTimestamp() - t1)
                                / (double)System.Diagnostics.Stopwatch.Frequency));
                    }
                    // Refaz os volumes e as listas da rodada com os resultados
                    // atualizados.
                    _VolumesTotais.Clear();
                    // Totals are restored to their values before the items and each result's
                    // concrete volume is added again; a base concreto of 5.0 plus results of 1.2
                    // and 0.8 gives 7.0.
                    foreach (var par in volumesAntesDosItens)
                        _VolumesTotais[par.Key] = par.Value;
                    // The item and pending lists are rebuilt in element order from resultados,
                    // skipping null results.
                    st.Itens = new List<ComprasDoMeuJeito._Item>();
                    st.Pendentes = new List<_Pendente>();
                    for (int i = 0; i < n; i++) {
                        var r = resultados[i];
                        if (r != null) {
                            if (r.TemVolConcreto)
                                _VolumesTotais["concreto"] =
                                    (_VolumesTotais.ContainsKey("concreto")
                                        ? _VolumesTotais["concreto"] : 0.0)
                                    + r.VolConcreto;
                            st.Itens.Add(r.Item);
                            st.Pendentes.Add(r.Pend);
                        }
                    }
                } else {
                    _Tempo("CONFERENCIA SEM TRAVAR: nada gravado; usa as pecas ja lidas");
                }
                // _Finalizar runs on this worker thread in both the rebuilt and the unchanged
                // case.
                _Finalizar(st);
                cod = "ok " + gravadas + " gravadas";
            } catch (Exception ex) {
                // Every failure, including a changed model, a rejected event or a re-read error,
                // lands here: the loading window is closed, a warning is shown and the status is
                // set.
                cod = "erro " + ex.Message;
                _Tempo("CONFERENCIA SEM TRAVAR: ERRO " + ex);
                try { st.FecharCarregamento?.Invoke(); } catch { }
                try {
                    System.Windows.MessageBox.Show(
                        "A Lista de Materiais nao foi gerada:\n\n" + ex.Message,
                        "RaltaTix - Lista de Materiais",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                } catch { }
                _SetStatus(st.Owner, st.Lbl, "Erro: " + ex.Message);
            } finally {
                _Tempo("CONFERENCIA SEM TRAVAR fim: " + cod);
                System.Threading.Interlocked.Exchange(ref _ConferenciaPendente, 0);
                // With a dump folder, the final code such as "ok 3 gravadas", "cancelado" or "erro
                // ..." is written as UTF-8 without a byte order mark.
                if (pastaDump != null) {
                    try {
                        System.IO.File.WriteAllText(
                            System.IO.Path.Combine(pastaDump, "fim_conferencia.txt"),
                            cod, new System.Text.UTF8Encoding(false));
                    } catch { }
                }
            }
            }) { IsBackground = true, Name = "RaltaTix LM operario da conferencia" };
            // IsBackground means this thread does not keep the process alive on exit.
            got.Start();
        }

        // Compara dois resultados de item campo a campo.
        private static bool _MesmoResultado(_ResultadoItem a, _ResultadoItem b)
        {
            // Two nulls are equal; exactly one null is not.
            if (a == null || b == null) return a == null && b == null;
            if (a.TemVolConcreto != b.TemVolConcreto) return false;
            // Doubles are compared by bit pattern, so a NaN equals the same NaN bits, and 0.0
            // differs from -0.0, unlike with ==.
            if (BitConverter.DoubleToInt64Bits(a.VolConcreto)
                != BitConverter.DoubleToInt64Bits(b.VolConcreto)) return false;
            var ia = a.Item;
            var ib = b.Item;
            if (ia.Pavimento != ib.Pavimento ||
                ia.Descricao != ib.Descricao ||
                ia.Unidade != ib.Unidade ||
                ia.Categoria != ib.Categoria ||
                ia.Angulo != ib.Angulo ||
                BitConverter.DoubleToInt64Bits(ia.Quantidade)
                    != BitConverter.DoubleToInt64Bits(ib.Quantidade)) return false;
            // The pending records are compared field by field with ==.
            var pa = a.Pend;
            var pb = b.Pend;
            return pa.Pre == pb.Pre && pa.ChaveNP == pb.ChaveNP
                && pa.Marcado == pb.Marcado && pa.ElId == pb.ElId
                && pa.DocTitulo == pb.DocTitulo && pa.NomeMotor == pb.NomeMotor;
        }
}
}
