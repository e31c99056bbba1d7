/*
 * Drives the batch loading screen: it formats times, runs a 500 ms dispatcher timer that refreshes
 * per-view time, percentage and the estimated remaining time, and keeps every view in one of three
 * sections by moving its three UI parts between stacks. The shared state is _listaVistas, which
 * the public calls change on the UI thread through _DispatchUI. RegistrarVistas fills the list,
 * then IniciarVista, MarcarCalculando and ConcluirVista move items and refresh the headers. A
 * per-view context menu raises AcaoNaVista. Pausing takes two steps: a click only sets
 * _pausaPedida, the caller later calls EntrarEmPausa with callbacks, and a click while paused runs
 * the resume callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Artemis.Core;

namespace Artemis.FrontEnd.TelaCarregamento;

// Parte da classe TelaCarregamentoPage: cronômetros e tempo estimado, lista de
// vistas por seção (concluídas / em processamento / pendentes), menu de ações
// por vista e pausa/retomada do lote.
//
// PARTIAL, MESMA classe. Os campos seguem declarados no arquivo principal.
public partial class TelaCarregamentoPage
{
    // === Formatação de tempo ================================================
    // "mm:ss" até uma hora; depois "Hh MMm".
    private static string _FormatTempo(double seg)
    {
        // Negatives become zero and the value is rounded before splitting. For example, 59.6 s
        // becomes 60, which gives "01:00", and 3725.4 s becomes 62 min 5 s, which gives "1h 02m";
        // the hour form drops the seconds.
        if (seg < 0) seg = 0;
        int total = (int)Math.Round(seg);
        int min = total / 60;
        int s = total % 60;
        if (min < 60) return min.ToString("00") + ":" + s.ToString("00");
        int h = min / 60;
        min %= 60;
        return h + "h " + min.ToString("00") + "m";
    }

    // Texto corrido: "42s", "3 min 5s", "1 h 20 min".
    private static string _FormatTempoPt(double seg)
    {
        // Worked values: 42 gives "42s", 185 gives "3 min 5s", 180 gives "3 min", 4800 is 80 min
        // and gives "1 h 20 min", and 3600 gives "1 h".
        if (seg < 0) seg = 0;
        int total = (int)Math.Round(seg);
        if (total < 60) return total + "s";
        int min = total / 60;
        int s = total % 60;
        if (min < 60)
            return s <= 0 ? min + " min" : min + " min " + s + "s";
        int h = min / 60;
        min %= 60;
        return min <= 0 ? h + " h" : h + " h " + min + " min";
    }

    // Tempo de trabalho informado de fora para a vista; -1 = sem provedor ou falhou.
    private double _TempoDoProvedor(string nome)
    {
        // The delegate is copied to a local so the null check and the call use the same reference.
        // A missing provider, an empty name or an exception from the provider all return -1, and
        // callers treat any negative value as "no value" and fall back.
        Func<string, double> provedor = ProvedorTempoTrabalho;
        if (provedor == null || string.IsNullOrEmpty(nome)) return -1;
        try { return provedor(nome); }
        catch { return -1; }
    }

    // === Cronômetros e tempo estimado restante ===============================
    public void IniciarCronometroVivo()
    {
        // The body runs on the UI thread. An existing timer makes the call a no-op, so repeated
        // calls never stack timers. _inicioBatch is set only when it is still unset, so the
        // elapsed time counts from the first start.
        _DispatchUI(() =>
        {
            if (_timerCronometro != null) return;
            if (_inicioBatch == DateTime.MinValue) _inicioBatch = DateTime.UtcNow;
            _AplicarDecorridoAntes();
            if (_decorridoLabel != null)
                _decorridoLabel.Visibility = Visibility.Visible;
            // 500 ms: sensação de tempo real (segundo "pisca"), não pula só a
            // cada 1 s parecendo travado.
            _timerCronometro = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background,
                (s, e) => _TickCronometro(), _root?.Dispatcher ?? Dispatcher.CurrentDispatcher);
            // The timer uses the root element's dispatcher when there is one; otherwise it uses
            // the dispatcher of the calling thread.
            _timerCronometro.Start();
        });
    }

    // Para o CRONÔMETRO VIVO e grava o histórico da execução.
    // IDEMPOTENTE: pode ser chamado mais de uma vez.
    public void PararCronometroVivo()
    {
        // Nulling the timer lets IniciarCronometroVivo create a fresh one later. Each step has its
        // own try, so the history write still runs if stopping the timer throws.
        try { _timerCronometro?.Stop(); _timerCronometro = null; } catch { }
        try { _GravarHistoricoSeVenceu(true); } catch { }
    }

    private void _TickCronometro()
    {
        // No updates happen while _parado is set. The catch at the end swallows any error in a
        // tick, so one failing tick does not stop later ones.
        if (_parado) return;
        try
        {
            // Vistas ainda calculando: o tempo vem só do provedor, quando houver.
            if (ProvedorTempoTrabalho != null)
            {
                foreach (VistaItem item in _listaVistas)
                {
                    // Views that are still calculating get a time only from the provider. When the
                    // provider returns -1, their text stays unchanged.
                    if (item.Estado == VistaEstado.Processando && item.Calculando)
                    {
                        double t = _TempoDoProvedor(item.Nome);
                        if (t >= 0)
                        {
                            item.TempoSeg = t;
                            _AtualizarTextoTempoItem(item, _FormatTempo(t));
                        }
                    }
                }
            }

            double decorridoAtual = 0;
            // The "current" view is the first processing view that is not calculating. Its time
            // uses the provider's value first and falls back to wall time since InicioProc.
            VistaItem atual = _listaVistas.FirstOrDefault(v => v.Estado == VistaEstado.Processando && !v.Calculando);
            if (atual != null && atual.InicioProc != default)
            {
                decorridoAtual = (DateTime.UtcNow - atual.InicioProc).TotalSeconds;
                double doProvedor = _TempoDoProvedor(atual.Nome);
                atual.TempoSeg = doProvedor >= 0 ? doProvedor : decorridoAtual;
                _AtualizarTextoTempoItem(atual, _FormatTempo(atual.TempoSeg));
                _TickPctItem(atual, DateTime.UtcNow);
                _TickCentralPorItem(atual);
            }

            // Estimativa: média das concluídas vezes as pendentes, mais o que falta da atual.
            List<double> temposConcluidas = _listaVistas
                .Where(v => v.Estado == VistaEstado.Concluida && v.TempoSeg > 0)
                .Select(v => v.TempoSeg)
                .ToList();
            int pendentes = _listaVistas.Count(v => v.Estado == VistaEstado.Pendente);
            bool temAtual = atual != null;
            // Example: concluded times 30 and 50 give an average of 40. With 3 pending views and
            // the current one 15 s in, the rest is 25, so the estimate is 3*40+25 = 145, shown as
            // "2 min 25s". With no concluded times, the average is max(current elapsed, 10), so
            // the current view adds 0 and each pending view counts at least 10 s. Views with zero
            // time are left out of the average.
            double media = temposConcluidas.Count >= 1 ? temposConcluidas.Average() : Math.Max(decorridoAtual, 10);
            double restoAtual = temAtual ? Math.Max(0, media - decorridoAtual) : 0;
            double estimado = pendentes * media + restoAtual;
            // Time mode, cancellation or the Detalhamento context each suppress this text, so the
            // subtitle is left to the other code in those cases.
            if (!_modoTempo && !_cancelado && ContextoEfetivo != ContextoTela.Detalhamento)
                AtualizarSubtitulo("Tempo estimado: " + _FormatTempoPt(estimado));

            if (_decorridoLabel != null && _inicioBatch != DateTime.MinValue)
            {
                TimeSpan decorrido = DateTime.UtcNow - _inicioBatch;
                // Hours come from the truncated TotalHours, so runs longer than a day keep adding
                // hours. Minutes and seconds are the TimeSpan components: 1:05:09 shows
                // "Decorrido: 01:05:09", and 5:09 shows "Decorrido: 05:09".
                int horas = (int)decorrido.TotalHours;
                int minutos = decorrido.Minutes;
                int segundos = decorrido.Seconds;
                _decorridoLabel.Text = horas > 0
                    ? string.Format("Decorrido: {0:D2}:{1:D2}:{2:D2}", horas, minutos, segundos)
                    : string.Format("Decorrido: {0:D2}:{1:D2}", minutos, segundos);
            }
        }
        catch { }
    }

    private void _AtualizarTextoTempoItem(VistaItem v, string texto)
    {
        // Only direct children of Grids found in the visual subtree are checked. The first
        // TextBlock tagged "tempo" is updated and the method returns; if none is found, nothing
        // changes.
        if (v?.TempoDotUI == null) return;
        try
        {
            foreach (Grid g in _Descendants(v.TempoDotUI).OfType<Grid>())
            {
                foreach (object filho in g.Children)
                {
                    if (filho is TextBlock tb && tb.Tag as string == "tempo")
                    {
                        tb.Text = texto;
                        return;
                    }
                }
            }
        }
        catch { }
    }

    // === Menu de ações por vista ============================================
    // (índice da vista, "pular" | "fim" | "cancelar")
    public event Action<int, string> AcaoNaVista;

    private void _AnexarMenuAcoesVista(VistaItem v, FrameworkElement el)
    {
        // The enabled state of each item is worked out when the menu opens, not when it is
        // attached, because the view's state and mark change after the menu is built.
        if (v == null || el == null) return;

        var menu = new ContextMenu();
        var miPular = new MenuItem { Header = "Pular esta vista (grava o que já calculou)" };
        var miFim = new MenuItem { Header = "Mandar para o fim (as outras vão antes)" };
        miPular.Click += (s, e) => _PedirAcaoVista(v, "pular");
        miFim.Click += (s, e) => _PedirAcaoVista(v, "fim");
        var miCancelar = new MenuItem { Header = "Cancelar esta vista (não grava nada)" };
        miCancelar.Click += (s, e) => _PedirAcaoVista(v, "cancelar");

        menu.Items.Add(miPular);
        menu.Items.Add(miFim);
        menu.Items.Add(miCancelar);

        menu.Opened += (s, e) =>
        {
            // Skip needs an active view that is not already skipped. Move-to-end needs an active
            // view with no mark at all. Cancel is allowed for pending views and for processing
            // views still calculating, never for the view being recorded.
            bool ativa = v.Estado == VistaEstado.Pendente || v.Estado == VistaEstado.Processando;
            miPular.IsEnabled = ativa && v.Marca != FASE_PULADA;
            miFim.IsEnabled = ativa && v.Marca == null;
            miCancelar.IsEnabled = v.Estado == VistaEstado.Pendente
                || (v.Estado == VistaEstado.Processando && v.Calculando);
        };
        el.ContextMenu = menu;
    }

    private void _PedirAcaoVista(VistaItem v, string acao)
    {
        // Any action other than "pular" or "cancelar" gets the "no fim" mark. Exceptions from
        // subscribers are swallowed so the screen update below still runs.
        v.Marca = acao == "pular" ? FASE_PULADA : acao == "cancelar" ? "cancelada" : "no fim";
        try { AcaoNaVista?.Invoke(v.Indice, acao); } catch { }

        // A cancel turns the view into Falhou and moves it to the concluded section. Other actions
        // keep the view's state and only replace its time text with the mark.
        if (acao == "cancelar")
        {
            v.Estado = VistaEstado.Falhou;
            v.Calculando = false;
            _MoverItemEntreSecoes(v);
            _AtualizarHeadersECouter();
            return;
        }

        try
        {
            // _AcharTextoTempo is used here because it can also walk the logical tree when the
            // visual tree holds no children yet.
            TextBlock tempo = _AcharTextoTempo(v.TempoDotUI);
            if (tempo != null) tempo.Text = v.Marca;
        }
        catch { }
        _AplicarRecolhimento();
    }

    private static TextBlock _AcharTextoTempo(DependencyObject raiz)
    {
        if (raiz == null) return null;
        // Depth-first search over visual children that returns the first match. Equals compares
        // the object Tag with the string by value.
        if (raiz is TextBlock tb && Equals(tb.Tag, "tempo")) return tb;

        int n = VisualTreeHelper.GetChildrenCount(raiz);
        for (int i = 0; i < n; i++)
        {
            TextBlock achado = _AcharTextoTempo(VisualTreeHelper.GetChild(raiz, i));
            if (achado != null) return achado;
        }

        // Sem árvore visual ainda: desce pela árvore lógica.
        if (raiz is Border borda && borda.Child != null && n == 0)
            return _AcharTextoTempo(borda.Child);
        if (raiz is Panel painel && n == 0)
        {
            foreach (object filho in painel.Children)
            {
                TextBlock achado = _AcharTextoTempo((UIElement)filho);
                if (achado != null) return achado;
            }
        }
        return null;
    }

    // === Lista de vistas por seção ==========================================
    public void RegistrarVistas(IEnumerable<string> nomes)
    {
        // A null sequence is ignored. The index counts every input position, including skipped
        // empty names, so ["A","","C"] gives C an Indice of 2; AcaoNaVista reports this index.
        if (nomes == null) return;
        _DispatchUI(() =>
        {
            _listaVistas.Clear();
            _ReporAnterioresNaLista();
            int indice = -1;
            foreach (string nome in nomes)
            {
                indice++;
                if (string.IsNullOrEmpty(nome)) continue;
                _listaVistas.Add(new VistaItem
                {
                    Indice = indice,
                    Nome = nome,
                    Estado = VistaEstado.Pendente,
                    TempoSeg = 0,
                    ProgressoPct = 0
                });
            }
            // The section stacks are rebuilt from the new list, including anything
            // _ReporAnterioresNaLista put back before the new names.
            _ReconstruirSecoes();
        });
    }

    public void IniciarVista(string nome)
    {
        if (string.IsNullOrEmpty(nome)) return;
        _DispatchUI(() =>
        {
            // A vista que estava gravando terminou: vai para as concluídas.
            foreach (VistaItem item in _listaVistas)
            {
                if (item.Estado == VistaEstado.Processando && !item.Calculando)
                {
                    item.Estado = VistaEstado.Concluida;
                    _MoverItemEntreSecoes(item);
                }
            }

            // Lookup is by name and only the first match is used. An unknown name is appended with
            // a default Indice.
            VistaItem v = _listaVistas.FirstOrDefault(x => x.Nome == nome);
            if (v == null)
            {
                v = new VistaItem { Nome = nome };
                _listaVistas.Add(v);
            }
            v.Estado = VistaEstado.Processando;
            v.Calculando = false;
            // A cancel mark is cleared when the view starts again; "pulada" or "no fim" marks are
            // kept.
            if (v.Marca == "cancelada") v.Marca = null;
            v.ProgressoPct = 0;
            v.TempoSeg = 0;
            v.InicioProc = DateTime.UtcNow;
            // Percentages come from real stage progress when that mode is on. Otherwise the source
            // is ComBase when _TemBaseDeTempo finds a time base, else SemBase.
            v.TemPctReal = _progressoPorEtapas;
            v.Fonte = _progressoPorEtapas
                ? PctFonte.Real
                : _TemBaseDeTempo(v, v.InicioProc) ? PctFonte.ComBase : PctFonte.SemBase;
            _MoverItemEntreSecoes(v);
            _AtualizarHeadersECouter();
        });
    }

    public void MarcarCalculando(string nome)
    {
        if (string.IsNullOrEmpty(nome)) return;
        _DispatchUI(() =>
        {
            VistaItem v = _listaVistas.FirstOrDefault(x => x.Nome == nome);
            if (v == null)
            {
                v = new VistaItem { Nome = nome };
                _listaVistas.Add(v);
            }
            // Views that are processing, concluded or failed are left alone, so a late call never
            // demotes the recording view or reopens a finished one.
            if (v.Estado == VistaEstado.Processando || v.Estado == VistaEstado.Concluida || v.Estado == VistaEstado.Falhou)
                return;
            v.Estado = VistaEstado.Processando;
            v.Calculando = true;
            v.ProgressoPct = 0;
            v.Fonte = PctFonte.SemBase;
            _MoverItemEntreSecoes(v);
            _AtualizarHeadersECouter();
        });
    }

    public void ConcluirVista(string nome, double tempoSeg, bool falhou = false)
    {
        if (string.IsNullOrEmpty(nome)) return;
        _DispatchUI(() =>
        {
            VistaItem v = _listaVistas.FirstOrDefault(x => x.Nome == nome);
            if (v == null)
            {
                v = new VistaItem { Nome = nome };
                _listaVistas.Add(v);
            }
            // This is captured before the state changes, because the duration recording below
            // depends on it.
            bool estavaProcessando = v.Estado == VistaEstado.Processando;
            v.Calculando = false;
            v.Estado = falhou ? VistaEstado.Falhou : VistaEstado.Concluida;

            // Time priority is the provider value first, then the larger of the wall time since
            // start and the reported tempoSeg, then tempoSeg alone. For example, a view started 40
            // s ago and reported at 35 s gets 40.
            double doProvedor = _TempoDoProvedor(v.Nome);
            if (doProvedor >= 0)
                v.TempoSeg = doProvedor;
            else if (v.InicioProc != default)
                v.TempoSeg = Math.Max((DateTime.UtcNow - v.InicioProc).TotalSeconds, tempoSeg);
            else
                v.TempoSeg = tempoSeg;

            // Only successful views that were processing with a start time, outside time mode, add
            // a measured duration. Failures and views concluded without starting are not recorded.
            if (!falhou && estavaProcessando && !_modoTempo && v.InicioProc != default)
                _RegistrarDuracaoMedida(v.Nome, v.TempoSeg);

            // Progress is a fraction, so 1 means full and a failure resets it to 0.
            v.ProgressoPct = falhou ? 0 : 1;
            _MoverItemEntreSecoes(v);
            _AtualizarHeadersECouter();
        });
    }

    // Concluídas entram no topo (a mais recente primeiro); as demais no fim.
    private void _MoverItemEntreSecoes(VistaItem v)
    {
        // The three parts are removed from their panels and rebuilt from the current state, so
        // each view appears in only one section. The three stacks get their parts at the same
        // position so the rows line up; concluded views go in at index 0, so if A and then B
        // finish, B is shown above A.
        _RemoverDoParent(v.IconeUI);
        _RemoverDoParent(v.NomeUI);
        _RemoverDoParent(v.TempoDotUI);
        var (icone, nomeUi, tempoDot) = _BuildItemVistaTresPartes(v);

        StackPanel stIcones, stNomes, stTempos;
        bool noTopo = false;
        switch (v.Estado)
        {
            case VistaEstado.Processando:
                stIcones = _stackProcessandoIcones;
                stNomes = _stackProcessandoNomes;
                stTempos = _stackProcessandoTemposDots;
                break;
            case VistaEstado.Concluida:
            case VistaEstado.Falhou:
                stIcones = _stackConcluidasIcones;
                stNomes = _stackConcluidasNomes;
                stTempos = _stackConcluidasTemposDots;
                noTopo = true;
                break;
            default:
                stIcones = _stackPendentesIcones;
                stNomes = _stackPendentesNomes;
                stTempos = _stackPendentesTemposDots;
                break;
        }

        if (noTopo)
        {
            stIcones.Children.Insert(0, icone);
            stNomes.Children.Insert(0, nomeUi);
            stTempos.Children.Insert(0, tempoDot);
        }
        else
        {
            stIcones.Children.Add(icone);
            stNomes.Children.Add(nomeUi);
            stTempos.Children.Add(tempoDot);
        }
        // Collapsing is reapplied because the section sizes have just changed.
        _AplicarRecolhimento();
    }

    private static void _RemoverDoParent(FrameworkElement el)
    {
        // Only a Panel parent is handled; an element with any other kind of parent stays where it
        // is.
        if (el?.Parent is Panel painel)
        {
            try { painel.Children.Remove(el); } catch { }
        }
    }

    private void _AtualizarHeadersECouter()
    {
        // Failed views count as concluded, matching the section they are placed in. The top
        // counter gets the concluded count against the whole list size.
        int concluidas = 0, processando = 0, pendentes = 0;
        foreach (VistaItem v in _listaVistas)
        {
            switch (v.Estado)
            {
                case VistaEstado.Processando: processando++; break;
                case VistaEstado.Concluida:
                case VistaEstado.Falhou: concluidas++; break;
                default: pendentes++; break;
            }
        }
        if (_hdrConcluidas != null) _hdrConcluidas.Text = "CONCLUÍDAS (" + concluidas + ")";
        if (_hdrProcessando != null) _hdrProcessando.Text = "EM PROCESSAMENTO (" + processando + ")";
        if (_hdrPendentes != null) _hdrPendentes.Text = "PENDENTES (" + pendentes + ")";
        _AtualizarContadorTopoTextos(concluidas, _listaVistas.Count);
        _GuardarSnapConcluidas();
    }

    public void AtualizarProgressoVistaAtual(double pct)
    {
        // NaN and negative values become 0 and the value is capped at TETO_PCT_REAL before
        // dispatch. Only the view being recorded receives it, and with no such view the value is
        // dropped.
        if (double.IsNaN(pct) || pct < 0) pct = 0;
        if (pct > TETO_PCT_REAL) pct = TETO_PCT_REAL;
        _DispatchUI(() =>
        {
            VistaItem atual = _listaVistas.FirstOrDefault(v => v.Estado == VistaEstado.Processando && !v.Calculando);
            if (atual == null) return;
            _ReceberPctReal(atual, pct);
        });
    }

    private static IEnumerable<DependencyObject> _Descendants(DependencyObject root)
    {
        // A lazy pre-order walk over the visual tree that yields each child and then all of its
        // descendants.
        if (root == null) yield break;
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            DependencyObject filho = VisualTreeHelper.GetChild(root, i);
            yield return filho;
            foreach (DependencyObject neto in _Descendants(filho))
                yield return neto;
        }
    }

    // === Pausa do lote ======================================================
    public bool PausaPedida => _pausaPedida;

    public bool Pausada => _pausada;

    public bool EstavaNaCompacta => _compacta != null;

    public void HabilitarPausa()
    {
        // The flag is set at once so a pause button built later starts visible. The button that
        // already exists is shown on the UI thread.
        _pausaHabilitada = true;
        _DispatchUI(() =>
        {
            try { if (_btnPausa != null) _btnPausa.Visibility = Visibility.Visible; } catch { }
            _RefazerCompactaSeAberta();
        });
    }

    public void EntrarEmPausa(int feitas, int total, Action aoRetomar, Action<bool> aoFechar)
    {
        // The callbacks, counts and _pausada are set before dispatch, so a click that arrives
        // right away already sees the paused state. Example: feitas 7 and total 10 give "7 de 10
        // vistas prontas" and "Retomar continua das 3 vistas que faltam".
        _aoRetomarPausa = aoRetomar;
        _aoFecharPausada = aoFechar;
        _feitasPausa = feitas;
        _totalPausa = total;
        _MarcarDecorridoDaPausa();
        _resumoPausa = feitas + " de " + total + " vistas prontas";
        _pausada = true;
        _DispatchUI(() =>
        {
            // Stopping the live stopwatch also writes the run history. Processing views are then
            // marked "pausada" and the sections are rebuilt to show it.
            try { PararCronometroVivo(); } catch { }
            try { _PararTimerTempo(); } catch { }
            try { _CongelarAnimacoes(); } catch { }
            try
            {
                foreach (VistaItem v in _listaVistas)
                {
                    if (v.Estado == VistaEstado.Processando)
                        v.Marca = "pausada";
                }
                _ReconstruirSecoes();
            }
            catch { }
            try { _timerFrase?.Stop(); } catch { }
            try { if (_tituloLabel != null) _tituloLabel.Text = "Detalhamento pausado"; } catch { }
            _TextoSubtituloDireto(_resumoPausa);
            try
            {
                if (_fraseLabel != null)
                    _fraseLabel.Text = "O Revit está livre: mexa no modelo e retome quando quiser.";
            }
            catch { }
            try
            {
                if (_etapaAtualLabel != null)
                    _etapaAtualLabel.Text = "Retomar continua das " + (total - feitas) + " vistas que faltam";
            }
            catch { }
            // The button switches to the resume glyph and becomes clickable again.
            _EstadoBotaoPausa("\uE768", "Retomar", true);
            _RefazerCompactaSeAberta();
        });
    }

    public void VoltarAPausa(string motivo)
    {
        // Both flags are set. An empty motivo falls back to the summary saved by the last
        // EntrarEmPausa, which stays null if EntrarEmPausa never ran.
        _pausada = true;
        _pausaPedida = true;
        _DispatchUI(() =>
        {
            try { _CongelarAnimacoes(); } catch { }
            try { if (_tituloLabel != null) _tituloLabel.Text = "Detalhamento pausado"; } catch { }
            _TextoSubtituloDireto(string.IsNullOrEmpty(motivo) ? _resumoPausa : motivo);
            _EstadoBotaoPausa("\uE768", "Retomar", true);
            _RefazerCompactaSeAberta();
        });
    }

    public void MostrarApagandoPausa()
    {
        _DispatchUI(() =>
        {
            try { if (_tituloLabel != null) _tituloLabel.Text = "Apagando o que este lote fez"; } catch { }
            _TextoSubtituloDireto("Aguarde um instante.");
            // The button stays disabled while the batch's work is being deleted.
            _EstadoBotaoPausa("\uE74D", "Apagando...", false);
        });
    }

    public void IrParaCompacta()
    {
        _DispatchUI(() =>
        {
            try
            {
                // The window is read once; without a window the call does nothing.
                Window janela = _janela;
                if (janela != null) _IrParaCompacta(janela);
            }
            catch { }
        });
    }

    private UIElement _BuildBotaoPausa()
    {
        // The footer button is kept in _btnPausa only when it is a Border, and it stays collapsed
        // until pausing is enabled.
        UIElement botao = _BuildBotaoRodape("\uE769", "Pausar", false, _CliqueBotaoPausa);
        _btnPausa = botao as Border;
        if (_btnPausa != null && !_pausaHabilitada)
            _btnPausa.Visibility = Visibility.Collapsed;
        return botao;
    }

    private FrameworkElement _BotaoPausaCompacta()
    {
        FrameworkElement botao = _BotaoCompacta("M5.5,3.5 L5.5,12.5 M10.5,3.5 L10.5,12.5", "Pausar (o Revit fica livre)", _CliqueBotaoPausa);
        _btnPausaCompacta = botao as Border;
        _AtualizarBotaoPausaCompacta();
        return botao;
    }

    private void _AtualizarBotaoPausaCompacta()
    {
        Border botao = _btnPausaCompacta;
        if (botao == null) return;
        try
        {
            botao.Visibility = _pausaHabilitada ? Visibility.Visible : Visibility.Collapsed;
            bool pausada = _pausada;
            // "Pausando" means a pause was requested but has not happened yet. In that state the
            // compact button is half transparent and not clickable. When paused, it shows the play
            // triangle.
            bool pausando = !_pausada && _pausaPedida;
            if (botao.Child is System.Windows.Shapes.Path icone)
                icone.Data = Geometry.Parse(pausada ? "M5,3 L13,8 L5,13 Z" : "M5.5,3.5 L5.5,12.5 M10.5,3.5 L10.5,12.5");
            botao.ToolTip = pausada
                ? "Retomar o detalhamento"
                : pausando ? "Pausando: a vista em andamento termina e grava" : "Pausar (o Revit fica livre)";
            botao.Opacity = pausando ? 0.5 : 1;
            botao.IsHitTestVisible = !pausando;
        }
        catch { }
    }

    private void _CliqueBotaoPausa()
    {
        // Clicks do nothing once the run is cancelled. While paused, a click resumes only if a
        // callback exists. _pausada is cleared before the callback runs, and if the callback
        // throws, VoltarAPausa restores the paused state.
        if (_cancelado) return;

        if (_pausada)
        {
            Action retomar = _aoRetomarPausa;
            if (retomar == null) return;
            _pausada = false;
            try { _DescongelarAnimacoes(); } catch { }
            try { if (_tituloLabel != null) _tituloLabel.Text = "Retomando o detalhamento"; } catch { }
            _TextoSubtituloDireto("Preparando as vistas que faltam...");
            _EstadoBotaoPausa("\uE768", "Retomando...", false);
            _RefazerCompactaSeAberta();
            try { retomar(); }
            catch { VoltarAPausa("Não foi possível retomar. Tente de novo."); }
            return;
        }

        // A repeated click while pausing is ignored. The click only requests the pause; the paused
        // state arrives later through EntrarEmPausa.
        if (_pausaPedida) return;
        // A vista em andamento termina e grava; o lote para depois dela.
        _pausaPedida = true;
        _EstadoBotaoPausa("\uE769", "Pausando...", false);
        _TextoSubtituloDireto("Pausando: a vista em andamento termina e grava, depois o Revit fica livre.");
        _RefazerCompactaSeAberta();
    }

    private void _EstadoBotaoPausa(string glyph, string texto, bool ativo)
    {
        Border botao = _btnPausa;
        if (botao == null) return;
        try
        {
            botao.Opacity = ativo ? 1 : 0.6;
            botao.IsHitTestVisible = ativo;
            botao.Cursor = ativo ? Cursors.Hand : Cursors.Wait;
            // The glyph is expected at child 0 and the label at child 1 of a StackPanel. With any
            // other content the texts stay as they are, but opacity, hit testing and cursor still
            // change.
            if (botao.Child is StackPanel conteudo && conteudo.Children.Count >= 2)
            {
                if (conteudo.Children[0] is TextBlock glyphTb) glyphTb.Text = glyph;
                if (conteudo.Children[1] is TextBlock textoTb) textoTb.Text = texto;
            }
        }
        catch { }
    }

    private void _TextoSubtituloDireto(string texto)
    {
        try
        {
            if (_subtituloLabel == null) return;
            _subtituloLabel.Text = texto ?? "";
            // Null or empty text hides the subtitle.
            _subtituloLabel.Visibility = string.IsNullOrEmpty(texto) ? Visibility.Collapsed : Visibility.Visible;
        }
        catch { }
    }

    private void _RefazerCompactaSeAberta()
    {
        // This only refreshes the compact pause button from the current pause flags.
        _AtualizarBotaoPausaCompacta();
    }
}
