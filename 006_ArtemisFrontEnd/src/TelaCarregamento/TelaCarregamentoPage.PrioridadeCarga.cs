/*
 * Manages the loading screen's pause-close prompt, a pending-question banner, and a "priority"
 * mode that keeps the screen's native window just above the host's progress notice in the Z order.
 * Priority mode runs from IniciarPrioridadeCarga until EncerrarPrioridadeCarga. A thread-pool
 * timer and an event watcher both call _TickPrioridade, and the _emTick flag stops two ticks from
 * running at once. Each tick compares the visible top-level windows of this process with a
 * snapshot taken at start. A new progress notice makes the screen climb above it. Any other new
 * dialog drops the screen under that dialog and disarms the mode. Counters collected along the way
 * are summarised into UltimoMotivoPrioridade on shutdown.
 */
namespace Artemis.FrontEnd.TelaCarregamento;

public partial class TelaCarregamentoPage
{
    /// <summary>
    /// Asks how to close a paused batch and acts on the choice: Yes keeps the detailed work, No
    /// undoes it, and any other result returns without doing anything.
    /// </summary>
    void _PerguntarAoFecharPausada()
    {
        // Guard against re-entry: while the dialog is open, a second close request returns at once
        // instead of stacking a second prompt.
        if (_perguntandoPausa)
        {
            return;
        }
        _perguntandoPausa = true;
        try
        {
            // Clamped at zero so the "others" clause drops out when done exceeds total. Example:
            // total 10, done 7 gives 3, and the text reads "7 de 10 ... as outras 3 ficam sem
            // detalhar."; done 12 gives 0 and the sentence ends with ".".
            int _semDetalhar = System.Math.Max(0, _totalPausa - _feitasPausa);
            System.Windows.Window? _donoAviso = null;
            try
            {
                // Parents the dialog to the compact window while it is on screen, otherwise to the
                // main window. Reading IsVisible can throw, so the catch falls back to the main
                // window.
                System.Windows.Window? _rodando = _compacta;
                _donoAviso = _rodando != null && _rodando.IsVisible ? _rodando : _janela;
            }
            catch
            {
                _donoAviso = _janela;
            }
            string _detalhe =
                _feitasPausa.ToString(System.Globalization.CultureInfo.InvariantCulture) + " de "
                + _totalPausa.ToString(System.Globalization.CultureInfo.InvariantCulture) + " vistas foram detalhadas antes da pausa"
                + (_semDetalhar > 0
                    ? "; as outras " + _semDetalhar.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ficam sem detalhar."
                    : ".")
                + "\n\nO que fazer com o que já foi detalhado?";
            var _opcoes = new Artemis.FrontEnd.Shared.OpcoesAviso
            {
                RotuloSim = "Manter o que já foi detalhado",
                RotuloNao = "Apagar tudo o que o lote fez",
                RotuloCancelar = "Voltar",
                Nota = "Apagar remove as tags, cotas e textos que este lote criou. Os nomes gravados nas colunas continuam."
            };
            System.Windows.MessageBoxResult _escolha = Artemis.FrontEnd.Shared.DialogoAviso.SimNaoCancelar(
                _donoAviso,
                _detalhe,
                "Fechar o detalhamento pausado",
                Artemis.FrontEnd.Shared.TipoAviso.Pergunta,
                _opcoes);
            // Cancel, or closing the dialog with its close box, ends here with nothing undone and
            // the batch still paused.
            if (_escolha != System.Windows.MessageBoxResult.Yes
                && _escolha != System.Windows.MessageBoxResult.No)
            {
                return;
            }
            // The callback is copied to a local before use, so a concurrent reassignment cannot
            // null it between the check and the call.
            System.Action<bool>? _retorno = _aoFecharPausada;
            bool _desfazer = _escolha == System.Windows.MessageBoxResult.No;
            if (_desfazer)
            {
                // The "deleting" state is shown before the callback runs, so the screen reflects
                // the undo while the caller does the work.
                MostrarApagandoPausa();
            }
            // When a callback exists it owns the rest of the shutdown, and Encerrar is skipped. An
            // exception from the callback is swallowed, and Encerrar still does not run.
            if (_retorno != null)
            {
                try
                {
                    _retorno(_desfazer);
                }
                catch
                {
                    return;
                }
                return;
            }
            // Reached only when no callback is registered; the screen closes itself and the kept
            // or undone choice has no effect.
            Encerrar();
        }
        finally
        {
            // Reset in finally so that early returns and exceptions all allow the prompt to be
            // asked again.
            _perguntandoPausa = false;
        }
    }
    public bool PendenciaAtiva
    {
        get
        {
            return _pendenciaAtiva;
        }
    }
    /// <summary>
    /// Counts how many times the banner's button (or any caller of _DesviarParaPendencia) asked to
    /// see the pending question while one was active.
    /// </summary>
    public int PedidosVerPendencia
    {
        get
        {
            return _pedidosVerPendencia;
        }
    }
    /// <summary>
    /// The state fields are set on the calling thread straight away, while the banner text and
    /// visibility are changed later through _DispatchUI.
    /// </summary>
    public void MostrarPendencia(string texto, System.Action aoVer)
    {
        _aoVerPendencia = aoVer;
        _pendenciaAtiva = true;
        string _texto = texto;
        _DispatchUI(() =>
        {
            // Rechecks _pendenciaAtiva inside the dispatched action, so a LimparPendencia that
            // runs before this action keeps the banner hidden. It also bails out when the screen
            // has stopped or the banner was never built.
            if (_parado || _faixaPendencia == null || !_pendenciaAtiva)
            {
                return;
            }
            // An empty or null text falls back to the default label, and the tooltip repeats the
            // text because TextTrimming may cut it with an ellipsis.
            _faixaPendenciaTexto.Text = string.IsNullOrEmpty(_texto) ? "Pendência identificada" : _texto;
            _faixaPendenciaTexto.ToolTip = _faixaPendenciaTexto.Text;
            _faixaPendencia.Visibility = System.Windows.Visibility.Visible;
        }, false);
    }
    public void LimparPendencia()
    {
        // Flag and callback are cleared synchronously, so a click that arrives before the collapse
        // is dispatched already finds nothing to do.
        _pendenciaAtiva = false;
        _aoVerPendencia = null;
        _DispatchUI(() =>
        {
            if (_faixaPendencia != null)
            {
                _faixaPendencia.Visibility = System.Windows.Visibility.Collapsed;
            }
        }, false);
    }
    /// <summary>
    /// Returns true whenever a pending question is active, even when no callback is set or the
    /// callback throws; false means there was nothing to divert to.
    /// </summary>
    bool _DesviarParaPendencia()
    {
        if (!_pendenciaAtiva)
        {
            return false;
        }
        _pedidosVerPendencia++;
        // The callback is copied first so a concurrent LimparPendencia cannot null it between the
        // check and the call.
        System.Action? _retorno = _aoVerPendencia;
        try
        {
            if (_retorno != null)
            {
                _retorno();
            }
        }
        catch
        {
        }
        return true;
    }
    /// <summary>
    /// Builds the hidden banner once: a three-column grid holding the icon (auto width), the text
    /// (star width, trimmed) and the "Ver pendência" button (auto width). It also stores the text
    /// block, button and banner in fields that MostrarPendencia and LimparPendencia use later.
    /// </summary>
    System.Windows.Controls.Border _BuildFaixaPendencia()
    {
        // Both brushes are frozen before use, which lets WPF share them and draw them without
        // further change tracking.
        System.Windows.Media.Brush _fundoAviso = _CongelarPendencia(Artemis.FrontEnd.Shared.ArtemisTheme.AvisoFundoBrush);
        System.Windows.Media.Brush _textoAviso = _CongelarPendencia(Artemis.FrontEnd.Shared.ArtemisTheme.AvisoTextoBrush);
        System.Windows.Controls.Grid _grade = new System.Windows.Controls.Grid();
        _grade.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        _grade.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        _grade.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        System.Windows.Shapes.Path _icone = new System.Windows.Shapes.Path
        {
            Data = System.Windows.Media.Geometry.Parse(TelaCarregamentoPage.ICONE_ALERTA_PENDENCIA),
            Stroke = _textoAviso,
            StrokeThickness = 1.7,
            StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
            StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
            Width = 24,
            Height = 24,
            Stretch = System.Windows.Media.Stretch.None,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 10, 0)
        };
        _grade.Children.Add(_icone);
        _faixaPendenciaTexto = new System.Windows.Controls.TextBlock
        {
            Text = "Pendência identificada",
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = 14,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = _textoAviso,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        System.Windows.Controls.Grid.SetColumn(_faixaPendenciaTexto, 1);
        _grade.Children.Add(_faixaPendenciaTexto);
        // The button uses the banner's colours swapped: background from the text brush and label
        // from the background brush, so it stands out inside the banner.
        System.Windows.Controls.TextBlock _rotuloBotao = new System.Windows.Controls.TextBlock
        {
            Text = "Ver pendência",
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = 13,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = _fundoAviso
        };
        _btnVerPendencia = new System.Windows.Controls.Border
        {
            Background = _textoAviso,
            CornerRadius = new System.Windows.CornerRadius(8.0),
            Padding = new System.Windows.Thickness(TelaCarregamentoPage.COMPACTA_RAIO, 6.0, TelaCarregamentoPage.COMPACTA_RAIO, 6.0),
            Margin = new System.Windows.Thickness(12, 0, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = _rotuloBotao,
            ToolTip = "Traz a pergunta de volta para a frente"
        };
        _btnVerPendencia.MouseEnter += (s, e) => _btnVerPendencia.Opacity = 0.86;
        _btnVerPendencia.MouseLeave += (s, e) => _btnVerPendencia.Opacity = 1.0;
        _btnVerPendencia.MouseLeftButtonDown += (s, e) =>
        {
            // Marks the click handled so it does not bubble further up to parent elements.
            e.Handled = true;
            _DesviarParaPendencia();
        };
        System.Windows.Controls.Grid.SetColumn(_btnVerPendencia, 2);
        _grade.Children.Add(_btnVerPendencia);
        System.Windows.Controls.Border _faixa = new System.Windows.Controls.Border
        {
            Background = _fundoAviso,
            BorderBrush = _textoAviso,
            BorderThickness = new System.Windows.Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(10.0),
            Margin = new System.Windows.Thickness(TelaCarregamentoPage.HEX_ESPESSURA, 2, TelaCarregamentoPage.HEX_ESPESSURA, 6),
            Padding = new System.Windows.Thickness(12, 8, 8, 8),
            Child = _grade
        };
        // Starts collapsed; only MostrarPendencia makes it visible.
        _faixa.Visibility = System.Windows.Visibility.Collapsed;
        _faixaPendencia = _faixa;
        return _faixaPendencia;
    }
    /// <summary>
    /// Freezes the brush when WPF allows it and returns the same instance. Brushes that cannot be
    /// frozen, and failures while freezing, come back unchanged.
    /// </summary>
    static System.Windows.Media.Brush _CongelarPendencia(System.Windows.Media.Brush b)
    {
        try
        {
            if (b != null && b.CanFreeze && !b.IsFrozen)
            {
                b.Freeze();
            }
        }
        catch
        {
        }
        return b;
    }
    /// <summary>
    /// Holds the reason the mode stopped (a cap, a foreign dialog, or the normal end) and, after
    /// EncerrarPrioridadeCarga, that reason followed by the counter summary. It is null while the
    /// mode runs normally.
    /// </summary>
    public string? UltimoMotivoPrioridade { get; private set; }
    /// <summary>
    /// Without a native handle the mode is not armed, and the reason says so, so callers can tell
    /// this apart from a normal end.
    /// </summary>
    public void IniciarPrioridadeCarga()
    {
        if (_hwndJanela == System.IntPtr.Zero)
        {
            UltimoMotivoPrioridade = "sem janela (_hwndJanela=0) — nao armada";
            return;
        }
        try
        {
            // Stops any earlier run first, so its timer and watcher cannot tick against the
            // counters reset below.
            EncerrarPrioridadeCarga();
            // Baseline snapshots: the visible windows of this process now, and every top-level
            // window now. Windows absent from the first set count as "new" during the load; the
            // second set lets _DonoDeAvisoOcultoNovo skip hidden windows that already existed.
            _janelasAntesDaCarga = _JanelasVisiveisDoProcesso();
            _todasAntesDaCarga = new System.Collections.Generic.HashSet<System.IntPtr>(_FotoZ());
            _paradasNaoTolerada = 0;
            _ultimaNaoTolerada = System.IntPtr.Zero;
            _tiradasDeTopmost = 0;
            _descidasSobDialogo = 0;
            // Set before the watcher and timer start, because _TickPrioridade and
            // _AvaliarPorEvento return immediately while it is false.
            _prioridadeAtiva = true;
            UltimoMotivoPrioridade = null;
            _ticksDaVigia = 0;
            _progressoDetectado = 0;
            _vezesQueSubiu = 0;
            _pendentes = 0;
            _filhasDoAviso = null;
            _hwndDonoDoAviso = System.IntPtr.Zero;
            _devolvidas = 0;
            _devolvidaNoEncerrar = false;
            _ticksPulados = 0;
            _telaOcupada = 0;
            _desdeInicioPrioridade.Restart();
            _IniciarVigiaEventos();
            // Due time 0 means the first tick runs at once on a thread-pool thread, then every
            // INTERVALO_VIGIA_MS. Any exception during setup is swallowed, so the mode may be
            // partly armed.
            _timerPrioridade = new System.Threading.Timer(_ => _TickPrioridade(), null, 0, TelaCarregamentoPage.INTERVALO_VIGIA_MS);
        }
        catch
        {
        }
    }
    /// <summary>
    /// One-off repositioning that uses the given window as the reference when no notice owner is
    /// known yet. Returns true for any outcome other than 0, including stopping below a
    /// non-tolerated window (code 3).
    /// </summary>
    public bool TrazerAcimaDoRevit(System.IntPtr hwndRevit)
    {
        if (_hwndJanela == System.IntPtr.Zero || hwndRevit == System.IntPtr.Zero)
        {
            return false;
        }
        System.IntPtr _donoAntigo = _hwndDonoDoAviso;
        try
        {
            if (_hwndDonoDoAviso == System.IntPtr.Zero)
            {
                _hwndDonoDoAviso = hwndRevit;
            }
            int _despacho = _PosicionarAcimaDoGrupo(false, System.IntPtr.Zero);
            return _despacho != 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Outside priority mode the borrowed owner is restored, so this call leaves no state
            // behind. During the mode the value it set stays and later ticks use it.
            if (!_prioridadeAtiva)
            {
                _hwndDonoDoAviso = _donoAntigo;
            }
        }
    }
    /// <summary>
    /// Safe to call repeatedly: only the call that sees the mode active logs and writes the
    /// summary, and later calls just find the timer and watcher already cleared.
    /// </summary>
    public void EncerrarPrioridadeCarga()
    {
        bool _estavaAtiva = _prioridadeAtiva;
        _prioridadeAtiva = false;
        // The field is swapped to null before Dispose, so another caller cannot dispose the same
        // timer twice. A tick already running may still finish afterwards.
        System.Threading.Timer? _tm = _timerPrioridade;
        _timerPrioridade = null;
        try
        {
            _tm?.Dispose();
        }
        catch
        {
        }
        _PararVigiaEventos();
        if (_estavaAtiva)
        {
            // A final placement is tried only on a normal end. When a cap or a foreign dialog set
            // the reason, the screen is left where the tick put it.
            if (string.IsNullOrEmpty(UltimoMotivoPrioridade))
            {
                try
                {
                    _devolvidaNoEncerrar = _PosicionarAcimaDoGrupo(false, System.IntPtr.Zero) != 0;
                }
                catch
                {
                }
            }
            // The reason is decided before the summary overwrites UltimoMotivoPrioridade, so an
            // empty reason becomes the normal-end text.
            string _motivo = string.IsNullOrEmpty(UltimoMotivoPrioridade) ? "encerrada normalmente (finally do chamador)" : UltimoMotivoPrioridade!;
            _Diario("-- grupo: parou_em_nao_tolerada=" + _paradasNaoTolerada.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + (_ultimaNaoTolerada != System.IntPtr.Zero ? " (ultima " + _DescreverJanela(_ultimaNaoTolerada) + ")" : "")
                + " tirada_de_topmost=" + _tiradasDeTopmost.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " desceu_sob_dialogo=" + _descidasSobDialogo.ToString(System.Globalization.CultureInfo.InvariantCulture));
            UltimoMotivoPrioridade = _motivo
                + " | ticks=" + _ticksDaVigia.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " progresso_detectado=" + _progressoDetectado.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " subiu=" + _vezesQueSubiu.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " pulados=" + _ticksPulados.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " tela_ocupada=" + _telaOcupada.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " decorrido=" + _desdeInicioPrioridade.ElapsedMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + "ms"
                + " pendentes=" + _pendentes.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " aviso_filhas=" + (_filhasDoAviso ?? "-")
                + " devolvida=" + _devolvidas.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + (_devolvidaNoEncerrar ? "+encerrar" : "")
                + _ResumoPorEvento()
                + " | grupo: parou_em_nao_tolerada=" + _paradasNaoTolerada.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " tirada_de_topmost=" + _tiradasDeTopmost.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " desceu_sob_dialogo=" + _descidasSobDialogo.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        return;
    }
    /// <summary>
    /// One pass of the watch. The pass disarms when the time cap is exceeded or when a new
    /// non-notice window appears. Otherwise it records the progress notice and the window it hangs
    /// from, then places the screen relative to them.
    /// </summary>
    void _TickPrioridade()
    {
        if (!_prioridadeAtiva)
        {
            return;
        }
        // Only one tick runs at a time: a tick that finds another in progress counts itself as
        // skipped and leaves, since timer and event callbacks can overlap.
        if (System.Threading.Interlocked.CompareExchange(ref _emTick, 1, 0) != 0)
        {
            System.Threading.Interlocked.Increment(ref _ticksPulados);
            return;
        }
        try
        {
            _ticksDaVigia++;
            // Time cap measured from IniciarPrioridadeCarga. Exceeding it writes the reason first,
            // so EncerrarPrioridadeCarga skips its final placement.
            if (_desdeInicioPrioridade.Elapsed.TotalSeconds > TelaCarregamentoPage.TETO_PRIORIDADE_SEGUNDOS)
            {
                UltimoMotivoPrioridade = "teto de " + TelaCarregamentoPage.TETO_PRIORIDADE_SEGUNDOS.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "s estourado — carga nao terminou a tempo";
                EncerrarPrioridadeCarga();
                return;
            }
            if (_janelasAntesDaCarga == null || _hwndJanela == System.IntPtr.Zero)
            {
                return;
            }
            // Runs every tick, before any dialog check, so the screen never stays topmost even on
            // ticks that otherwise return early.
            _TirarDeTopmost();
            // When this returns true the tick stops before enumerating windows, and the mode stays
            // armed for later ticks.
            if (_DialogoQueNuncaSeCobre())
            {
                return;
            }
            System.IntPtr _hAvisoNovo = System.IntPtr.Zero;
            System.IntPtr _hDialogoNovo = System.IntPtr.Zero;
            string? _filhasDoAvisoNovo = null;
            string? _filhasDoDialogoNovo = null;
            // Checks only visible windows of this process that are neither the screen nor in the
            // start snapshot. Role 1 is a progress notice, and when several exist the last one
            // seen wins. Role 2 is an empty dialog that is only counted. Any other role ends the
            // loop as a real dialog.
            foreach (System.IntPtr h in _JanelasVisiveisDoProcesso())
            {
                if (h == _hwndJanela || _janelasAntesDaCarga.Contains(h))
                {
                    continue;
                }
                System.Collections.Generic.List<string> _filhas = _ClassesDasFilhas(h);
                int _papel = ClassificarJanelaNova(_ClasseDe(h), _filhas);
                if (_papel == 1)
                {
                    _hAvisoNovo = h;
                    _filhasDoAvisoNovo = string.Join("+", _filhas.ToArray());
                }
                else if (_papel == 2)
                {
                    _pendentes++;
                }
                else
                {
                    _hDialogoNovo = h;
                    _filhasDoDialogoNovo = string.Join("+", _filhas.ToArray());
                    break;
                }
            }
            // A new real dialog has priority over any notice found in the same pass: the screen
            // moves below it and the mode disarms for good.
            if (_hDialogoNovo != System.IntPtr.Zero)
            {
                _DescerAbaixoDe(_hDialogoNovo);
                UltimoMotivoPrioridade = "desarmada: nasceu janela que nao e o aviso de progresso (classe \"" + _ClasseDe(_hDialogoNovo) + "\", filhas \"" + (string.IsNullOrEmpty(_filhasDoDialogoNovo) ? "-" : _filhasDoDialogoNovo) + "\") — pode ser dialogo real, nunca cobrimos";
                EncerrarPrioridadeCarga();
                return;
            }
            if (_hAvisoNovo != System.IntPtr.Zero)
            {
                _progressoDetectado++;
                // Only the first notice's child classes are kept for the summary, and the owner is
                // resolved once and then reused.
                if (_filhasDoAviso == null)
                {
                    _filhasDoAviso = _filhasDoAvisoNovo;
                }
                if (_hwndDonoDoAviso == System.IntPtr.Zero)
                {
                    _hwndDonoDoAviso = _DonoNoProcesso(_hAvisoNovo);
                }
            }
            else if (_hwndDonoDoAviso == System.IntPtr.Zero)
            {
                // With no visible new notice, a hidden one that has a visible window linked
                // through GetWindow(h, 4) can still supply the reference window.
                _hwndDonoDoAviso = _DonoDeAvisoOcultoNovo();
            }
            _PosicionarAcimaDoGrupo(true, _hAvisoNovo);
        }
        catch
        {
        }
        finally
        {
            System.Threading.Interlocked.Exchange(ref _emTick, 0);
        }
    }
    /// <summary>
    /// Result codes: 0 means nothing was moved. 1 means the screen rose above a visible reference,
    /// 2 means it was placed back against a reference that is hidden or is the owner, and 3 means
    /// it stopped under a blocking window. noTick makes the move depend on the mode still being
    /// active.
    /// </summary>
    int _PosicionarAcimaDoGrupo(bool noTick, System.IntPtr hAvisoNovo)
    {
        System.IntPtr _eu = _hwndJanela;
        System.IntPtr _dono = _hwndDonoDoAviso;
        if (_eu == System.IntPtr.Zero)
        {
            return 0;
        }
        if (_dono == System.IntPtr.Zero && hAvisoNovo == System.IntPtr.Zero)
        {
            return 0;
        }
        // EnumWindows lists top-level windows from the top of the Z order down, so a smaller index
        // means higher on screen.
        System.Collections.Generic.List<System.IntPtr> _z = _FotoZ();
        int _idxEu = _z.IndexOf(_eu);
        if (_idxEu < 0)
        {
            return 0;
        }
        bool _donoVisivel = _dono != System.IntPtr.Zero && IsWindowVisible(_dono);
        int _idxRef = -1;
        // The reference is the highest window that is the new notice, the visible owner, or a
        // tolerated notice linked to the owner through GetWindow(h, 4).
        for (int i = 0; i < _z.Count; i++)
        {
            System.IntPtr h = _z[i];
            if (h == _eu)
            {
                continue;
            }
            if (h == hAvisoNovo || (_donoVisivel && h == _dono) || (_dono != System.IntPtr.Zero && GetWindow(h, 4) == _dono && _EhAvisoTolerado(h)))
            {
                _idxRef = i;
                break;
            }
        }
        // Nothing to do when no reference exists or the screen is already above it (smaller
        // index).
        if (_idxRef < 0 || _idxEu < _idxRef)
        {
            return 0;
        }
        bool _referenciaVisivel = _z[_idxRef] != _dono && IsWindowVisible(_z[_idxRef]);
        TelaCarregamentoPage.RECT _rTela;
        if (!GetWindowRect(_eu, out _rTela))
        {
            return 0;
        }
        int _idxBloqueio = -1;
        // Walks upward from the window just above the screen toward the reference. The first
        // window that _PodePassar rejects is where the climb has to stop.
        for (int i = _idxEu - 1; i > _idxRef; i--)
        {
            if (!_PodePassar(_z[i], _dono, _eu, hAvisoNovo, _rTela))
            {
                _idxBloqueio = i;
                break;
            }
        }
        bool _ficarAcimaDoNaoTopmost = false;
        System.IntPtr _acima;
        if (_idxBloqueio >= 0)
        {
            // If nothing visible lies between the blocker and the screen, the screen already sits
            // just under it visually, so no move is made. The blocker is still recorded for the
            // log.
            bool _algoVisivel = false;
            for (int i = _idxBloqueio + 1; i < _idxEu; i++)
            {
                if (IsWindowVisible(_z[i]))
                {
                    _algoVisivel = true;
                    break;
                }
            }
            _ultimaNaoTolerada = _z[_idxBloqueio];
            if (!_algoVisivel)
            {
                return 0;
            }
            _acima = _z[_idxBloqueio];
        }
        else
        {
            // Without a blocker, picks the nearest window above the reference that is visible or
            // topmost, so invisible windows in between are skipped. If there is none, it uses the
            // top of the list, or HWND_TOP when the reference is itself first.
            int i = _idxRef - 1;
            for (; i >= 0; i--)
            {
                if (IsWindowVisible(_z[i]) || _EhTopmost(_z[i]))
                {
                    break;
                }
            }
            _acima = i >= 0 ? _z[i] : (_idxRef > 0 ? _z[0] : HWND_TOP);
            // When the window chosen as the one above is topmost and another topmost window
            // appears later in the snapshot, a second call with HWND_NOTOPMOST follows the move,
            // in line with _TirarDeTopmost keeping the screen out of the topmost band.
            if (i >= 0 && _EhTopmost(_z[i]))
            {
                for (int k = i + 1; k < _z.Count; k++)
                {
                    if (_EhTopmost(_z[k]))
                    {
                        _ficarAcimaDoNaoTopmost = true;
                        break;
                    }
                }
            }
        }
        // A screen that is not responding is left alone and counted as busy, rather than
        // repositioned.
        if (!_TelaResponde())
        {
            _telaOcupada++;
            return 0;
        }
        // Last check before moving: a timer tick can race with EncerrarPrioridadeCarga on another
        // thread, and a move made after disarming would undo the final state.
        if (noTick && !_prioridadeAtiva)
        {
            return 0;
        }
        // SetWindowPos puts the screen directly behind _acima in the Z order. The flag value is
        // passed as given, and the zero position and size arguments are not applied.
        SetWindowPos(_eu, _acima, 0, 0, 0, 0, 0x4013u);
        if (_ficarAcimaDoNaoTopmost)
        {
            SetWindowPos(_eu, HWND_NOTOPMOST, 0, 0, 0, 0, 0x4013u);
        }
        if (_idxBloqueio >= 0)
        {
            _paradasNaoTolerada++;
            return 3;
        }
        if (_referenciaVisivel)
        {
            _vezesQueSubiu++;
            return 1;
        }
        _devolvidas++;
        return 2;
    }
    /// <summary>
    /// Decides whether the screen may rise past window h. It may pass windows that are invisible,
    /// the owner, the new notice, linked to the screen through GetWindow(h, 4), or not overlapping
    /// the screen. Tolerated notices and pre-existing windows linked to the owner also pass. A
    /// failed rectangle read blocks.
    /// </summary>
    bool _PodePassar(System.IntPtr h, System.IntPtr dono, System.IntPtr tela, System.IntPtr hAvisoNovo, RECT rTela)
    {
        if (!IsWindowVisible(h))
        {
            return true;
        }
        if (h == dono || h == hAvisoNovo)
        {
            return true;
        }
        System.IntPtr _dn = GetWindow(h, 4);
        if (_dn == tela)
        {
            return true;
        }
        RECT r;
        if (!GetWindowRect(h, out r))
        {
            return false;
        }
        // Standard rectangle intersection with exclusive right and bottom edges. Example: r.Left
        // 100 against rTela.Right 100 counts as not touching, so windows that only share an edge
        // never block.
        bool _seTocam = !(r.Left >= rTela.Right || rTela.Left >= r.Right || r.Top >= rTela.Bottom || rTela.Top >= r.Bottom);
        if (!_seTocam)
        {
            return true;
        }
        if (dono != System.IntPtr.Zero && _dn == dono)
        {
            if (_EhAvisoTolerado(h))
            {
                return true;
            }
            if (_janelasAntesDaCarga != null && _janelasAntesDaCarga.Contains(h))
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// A tolerated notice is a "#32770" dialog whose child classes ClassificarJanelaNova rates as
    /// role 1.
    /// </summary>
    static bool _EhAvisoTolerado(System.IntPtr h)
    {
        if (!string.Equals(_ClasseDe(h), "#32770", System.StringComparison.Ordinal))
        {
            return false;
        }
        return ClassificarJanelaNova("#32770", _ClassesDasFilhas(h)) == 1;
    }
    /// <summary>
    /// Searches hidden windows of this process that were not in the start snapshot. It returns the
    /// window that GetWindow(h, 4) gives for the first one that is a tolerated notice and whose
    /// linked window is visible. Otherwise, or with no snapshot, it returns zero.
    /// </summary>
    System.IntPtr _DonoDeAvisoOcultoNovo()
    {
        System.Collections.Generic.HashSet<System.IntPtr>? _antes = _todasAntesDaCarga;
        if (_antes == null)
        {
            return System.IntPtr.Zero;
        }
        uint _meu = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
        foreach (System.IntPtr h in _FotoZ())
        {
            if (_antes.Contains(h) || IsWindowVisible(h))
            {
                continue;
            }
            uint _pid;
            GetWindowThreadProcessId(h, out _pid);
            if (_pid != _meu)
            {
                continue;
            }
            System.IntPtr _dono = GetWindow(h, 4);
            if (_dono != System.IntPtr.Zero && IsWindowVisible(_dono) && _EhAvisoTolerado(h))
            {
                return _dono;
            }
        }
        return System.IntPtr.Zero;
    }
    /// <summary>
    /// Puts the screen directly under a newly appeared real dialog, but only when that dialog is
    /// below the screen, overlaps it, is not linked to the screen through GetWindow(h, 4) and is
    /// not topmost. Otherwise the Z order is left unchanged.
    /// </summary>
    void _DescerAbaixoDe(System.IntPtr dialogo)
    {
        try
        {
            System.IntPtr _eu = _hwndJanela;
            if (_eu == System.IntPtr.Zero || dialogo == System.IntPtr.Zero || dialogo == _eu)
            {
                return;
            }
            if (GetWindow(dialogo, 4) == _eu || _EhTopmost(dialogo))
            {
                return;
            }
            System.Collections.Generic.List<System.IntPtr> _z = _FotoZ();
            int _idxEu = _z.IndexOf(_eu);
            int _idxDialogo = _z.IndexOf(dialogo);
            // A smaller dialog index means the dialog is already above the screen, so nothing
            // needs to move.
            if (_idxEu < 0 || _idxDialogo < 0 || _idxDialogo < _idxEu)
            {
                return;
            }
            if (!_SeTocam(dialogo, _eu))
            {
                return;
            }
            SetWindowPos(_eu, dialogo, 0, 0, 0, 0, 0x4013u);
            _descidasSobDialogo++;
            _Diario("-- desceu: tela logo abaixo de " + _DescreverJanela(dialogo) + " (dialogo de verdade abaixo dela)");
        }
        catch
        {
        }
    }
    void _TirarDeTopmost()
    {
        System.IntPtr _eu = _hwndJanela;
        if (_eu == System.IntPtr.Zero || !_EhTopmost(_eu))
        {
            return;
        }
        SetWindowPos(_eu, HWND_NOTOPMOST, 0, 0, 0, 0, 0x4013u);
        _tiradasDeTopmost++;
        _Diario("-- tela estava TOPMOST: tirada (HWND_NOTOPMOST)");
    }
    /// <summary>
    /// Sends a message with a time limit of TETO_RESPOSTA_TELA_MS. A zero return, from a timeout or
    /// a failure, is treated as "not responding".
    /// </summary>
    bool _TelaResponde()
    {
        System.UIntPtr _r;
        return SendMessageTimeout(_hwndJanela, 0x0000u, System.UIntPtr.Zero, System.IntPtr.Zero, 0x0002u, TelaCarregamentoPage.TETO_RESPOSTA_TELA_MS, out _r) != System.IntPtr.Zero;
    }
    /// <summary>
    /// Snapshot of all top-level windows in Z order from the top down. An exception part-way
    /// through returns whatever was collected.
    /// </summary>
    static System.Collections.Generic.List<System.IntPtr> _FotoZ()
    {
        System.Collections.Generic.List<System.IntPtr> _lista = new System.Collections.Generic.List<System.IntPtr>(512);
        try
        {
            _ = EnumWindows((h, p) =>
            {
                _lista.Add(h);
                return true;
            }, System.IntPtr.Zero);
        }
        catch
        {
        }
        return _lista;
    }
    /// <summary>
    /// Checks one bit of the extended window style, the bit that this code treats as the topmost
    /// marker.
    /// </summary>
    static bool _EhTopmost(System.IntPtr h)
    {
        return (GetWindowLong(h, TelaCarregamentoPage.GWL_EXSTYLE) & 0x00000008) != 0;
    }
    /// <summary>
    /// Returns the window linked to the notice through GetWindow(hAviso, 4), but only if it is
    /// visible and belongs to this process. In every other case, errors included, it returns zero.
    /// </summary>
    static System.IntPtr _DonoNoProcesso(System.IntPtr hAviso)
    {
        try
        {
            System.IntPtr _dono = GetWindow(hAviso, 4);
            if (_dono == System.IntPtr.Zero || !IsWindowVisible(_dono))
            {
                return System.IntPtr.Zero;
            }
            uint _pid;
            GetWindowThreadProcessId(_dono, out _pid);
            return _pid == (uint)System.Diagnostics.Process.GetCurrentProcess().Id ? _dono : System.IntPtr.Zero;
        }
        catch
        {
            return System.IntPtr.Zero;
        }
    }
    /// <summary>
    /// Visible top-level windows of this process, leaving out tooltips, shadows, the "#32768"
    /// class, IME windows and tiny windows. Example: a 39×200 window is dropped because its width
    /// is under 40. A failure on one window skips only that window.
    /// </summary>
    static System.Collections.Generic.HashSet<System.IntPtr> _JanelasVisiveisDoProcesso()
    {
        System.Collections.Generic.HashSet<System.IntPtr> _resultado = new System.Collections.Generic.HashSet<System.IntPtr>();
        try
        {
            uint _meu = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
            _ = EnumWindows((h, _) =>
            {
                try
                {
                    if (!IsWindowVisible(h))
                    {
                        return true;
                    }
                    uint _pid;
                    GetWindowThreadProcessId(h, out _pid);
                    if (_pid != _meu)
                    {
                        return true;
                    }
                    string _classe = _ClasseDe(h);
                    if (_classe == "tooltips_class32" || _classe == "SysShadow" || _classe == "#32768" || _classe.IndexOf("IME", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                    RECT _r;
                    if (!GetWindowRect(h, out _r))
                    {
                        return true;
                    }
                    if (_r.Right - _r.Left < 40 || _r.Bottom - _r.Top < 30)
                    {
                        return true;
                    }
                    _resultado.Add(h);
                }
                catch
                {
                }
                return true;
            }, System.IntPtr.Zero);
        }
        catch
        {
        }
        return _resultado;
    }
    /// <summary>
    /// Role of a new window. Non-"#32770" classes get 0. A dialog with no children gets 2. It gets
    /// 1 only when every child is Static or Button and at least one is a progress bar or SysLink.
    /// Example: Static+msctls_progress32+Button gives 1, Static+Button gives 0, and an Edit child
    /// gives 0 straight away.
    /// </summary>
    internal static int ClassificarJanelaNova(string classe, System.Collections.Generic.IList<string> filhas)
    {
        if (!string.Equals(classe, "#32770", System.StringComparison.Ordinal))
        {
            return 0;
        }
        if (filhas == null || filhas.Count == 0)
        {
            return 2;
        }
        bool _temBarra = false;
        foreach (string c in filhas)
        {
            if (_EhBarraDeProgresso(c) || _Igual(c, "SysLink"))
            {
                _temBarra = true;
            }
            else if (!_Igual(c, "Static") && !_Igual(c, "Button"))
            {
                return 0;
            }
        }
        return _temBarra ? 1 : 0;
    }
    static bool _EhBarraDeProgresso(string classe)
    {
        return classe != null && classe.IndexOf("msctls_progress32", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }
    static bool _Igual(string a, string b)
    {
        return string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);
    }
    static System.Collections.Generic.List<string> _ClassesDasFilhas(System.IntPtr hJanela)
    {
        // Stops at ARQ_MAX_CHAVES classes and appends a marker. The marker is neither Static nor
        // Button, so an over-long list can never be rated as a notice.
        return _ColetarFilhas(l => EnumChildWindows(hJanela, (h, _) =>
        {
            if (l.Count >= TelaCarregamentoPage.ARQ_MAX_CHAVES)
            {
                l.Add("(mais de 64 filhas)");
                return false;
            }
            l.Add(_ClasseDe(h));
            return true;
        }, System.IntPtr.Zero));
    }
    /// <summary>
    /// Runs the given enumeration into a new list. If it throws, the classes gathered so far are
    /// kept and MARCA_ERRO_FILHAS is appended.
    /// </summary>
    internal static System.Collections.Generic.List<string> _ColetarFilhas(System.Action<System.Collections.Generic.List<string>> enumerar)
    {
        System.Collections.Generic.List<string> _filhas = new System.Collections.Generic.List<string>();
        try
        {
            enumerar(_filhas);
        }
        catch
        {
            _filhas.Add(TelaCarregamentoPage.MARCA_ERRO_FILHAS);
        }
        return _filhas;
    }
    /// <summary>
    /// Reads the class name into a buffer of HIST_MAX_CHAVES characters. A failure returns an empty
    /// string, which no filter or class comparison here matches.
    /// </summary>
    static string _ClasseDe(System.IntPtr h)
    {
        try
        {
            var _sb = new System.Text.StringBuilder(TelaCarregamentoPage.HIST_MAX_CHAVES);
            GetClassName(h, _sb, _sb.Capacity);
            return _sb.ToString();
        }
        catch
        {
            return "";
        }
    }
    /// <summary>
    /// Resets the per-event counters and starts the watcher that calls _AvaliarPorEvento. When it
    /// cannot start, the timer ticks alone and the log records why.
    /// </summary>
    void _IniciarVigiaEventos()
    {
        _subiuPorEvento = 0;
        _devolvidaPorEvento = 0;
        _pulosOutroProcesso = 0;
        _geometriaDoAviso = null;
        _vigiaEventosUltima = null;
        _DiarioAbrir();
        try
        {
            _vigiaEventos = Artemis.FrontEnd.Shared.VigiaEventosJanela.Iniciar(0u, _AvaliarPorEvento, 250, 15);
            _vigiaEventosUltima = _vigiaEventos;
        }
        catch
        {
            _vigiaEventos = null;
        }
        _Diario("   vigia de eventos: " + (_vigiaEventos == null ? "nao iniciada" : (_vigiaEventos!.Armada ? "armada (FOREGROUND, SHOW/HIDE, MINIMIZE; rechecagem " + _vigiaEventos!.PassoRechecagemMs.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ms por " + _vigiaEventos!.JanelaRechecagemMs.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ms)" : "NAO ARMADA: " + _vigiaEventos!.Falha + " (fica so o tick de 150 ms)")));
    }
    void _PararVigiaEventos()
    {
        Artemis.FrontEnd.Shared.VigiaEventosJanela? _vigia = _vigiaEventos;
        // The field is cleared before Parar, so a second call, or one from another thread, returns
        // early.
        _vigiaEventos = null;
        if (_vigia == null)
        {
            return;
        }
        try
        {
            _vigia.Parar();
        }
        catch
        {
        }
    }
    /// <summary>
    /// Event-driven tick. It logs what the timer changed since the last event, waits up to 20 ms
    /// for a running tick to finish, and then runs _TickPrioridade on this thread. It logs what
    /// that pass changed. Event value 0 marks a recheck, which is logged only when something
    /// changed.
    /// </summary>
    void _AvaliarPorEvento(uint evento, System.IntPtr hwnd)
    {
        if (!_prioridadeAtiva)
        {
            return;
        }
        bool _rechecagem = evento == 0;
        int _subiuAntes = _vezesQueSubiu;
        int _devolvidaAntes = _devolvidas;
        if (_subiuAntes != _diarioSubiuVisto || _devolvidaAntes != _diarioDevolvidaVisto)
        {
            _Diario("-- tick de 150 ms entre eventos: subiu +" + (_subiuAntes - _diarioSubiuVisto).ToString(System.Globalization.CultureInfo.InvariantCulture) + " devolvida +" + (_devolvidaAntes - _diarioDevolvidaVisto).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        _DiarioEstadoDaTela();
        if (!_rechecagem)
        {
            _Diario("-> " + _NomeEvento(evento) + " " + _DescreverJanela(hwnd));
        }
        var _espera = System.Diagnostics.Stopwatch.StartNew();
        // Short bounded spin: if the timer tick is still running after 20 ms, the call below is
        // simply counted as skipped.
        while (System.Threading.Volatile.Read(ref _emTick) != 0 && _espera.ElapsedMilliseconds < 20)
        {
            System.Threading.Thread.Yield();
        }
        int _subiuSnapshot = _vezesQueSubiu;
        int _devolvidaSnapshot = _devolvidas;
        int _pulosSnapshot = _pulosOutroProcesso;
        int _paradasSnapshot = _paradasNaoTolerada;
        string _avisoAntesDoTick = _rechecagem ? "" : _AvisoDescobertoTexto();
        long _inicioRel = System.Diagnostics.Stopwatch.GetTimestamp();
        _TickPrioridade();
        // Elapsed ticks converted to milliseconds through Stopwatch.Frequency; the value is only
        // used for the log line.
        double _msRelacionar = ((System.Diagnostics.Stopwatch.GetTimestamp() - _inicioRel) * 1000.0) / System.Diagnostics.Stopwatch.Frequency;
        int _subiuAgora = System.Math.Max(0, _vezesQueSubiu - _subiuSnapshot);
        int _devolvidaAgora = System.Math.Max(0, _devolvidas - _devolvidaSnapshot);
        int _paradaAgora = System.Math.Max(0, _paradasNaoTolerada - _paradasSnapshot);
        _subiuPorEvento += _subiuAgora;
        _devolvidaPorEvento += _devolvidaAgora;
        _diarioSubiuVisto = _vezesQueSubiu;
        _diarioDevolvidaVisto = _devolvidas;
        // The mode disarmed in this pass only if it is now off with a reason set. A normal end
        // also leaves a reason, so this covers that case as well.
        bool _desarmouAgora = !_prioridadeAtiva && !string.IsNullOrEmpty(UltimoMotivoPrioridade);
        if (!_rechecagem || _subiuAgora > 0 || _devolvidaAgora > 0 || _paradaAgora > 0 || _desarmouAgora || _pulosOutroProcesso != _pulosSnapshot)
        {
            string _relato = "<- " + _msRelacionar.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " ms " + (_rechecagem ? "(rechecagem) " : "");
            if (_desarmouAgora)
            {
                _relato += "DESARMOU: " + UltimoMotivoPrioridade;
            }
            else if (_pulosOutroProcesso != _pulosSnapshot)
            {
                _relato += "nao mexeu: outro programa com dialogo em primeiro plano " + _DescreverJanela(_primeiroPlanoTeste != System.IntPtr.Zero ? _primeiroPlanoTeste : GetForegroundWindow());
            }
            else if (_paradaAgora > 0)
            {
                _relato += "parou +" + _paradaAgora.ToString(System.Globalization.CultureInfo.InvariantCulture) + ": tela logo abaixo de " + _DescreverJanela(_ultimaNaoTolerada) + " (nao passa dela)";
            }
            else if (_subiuAgora > 0 || _devolvidaAgora > 0)
            {
                _relato += (_subiuAgora > 0 ? "subiu +" + _subiuAgora.ToString(System.Globalization.CultureInfo.InvariantCulture) : "devolvida +" + _devolvidaAgora.ToString(System.Globalization.CultureInfo.InvariantCulture)) + ": tela logo acima de " + _DescreverJanela(_VisivelLogoAbaixo(_hwndJanela));
            }
            else
            {
                _relato += "nada (tela acima da principal=" + _TelaAcimaDoDonoTexto() + ")";
            }
            _relato += _avisoAntesDoTick;
            _Diario(_relato);
        }
        _DiarioEstadoDaTela();
        // The notice geometry is read once, on the first event after the owner becomes known, and
        // failures are ignored.
        if (_geometriaDoAviso == null && _hwndDonoDoAviso != System.IntPtr.Zero)
        {
            try
            {
                _geometriaDoAviso = _LerGeometriaDoAviso(evento, hwnd);
                if (_geometriaDoAviso != null)
                {
                    _Diario("-- geometria no 1o aviso: " + _geometriaDoAviso);
                }
            }
            catch
            {
            }
        }
    }
}
