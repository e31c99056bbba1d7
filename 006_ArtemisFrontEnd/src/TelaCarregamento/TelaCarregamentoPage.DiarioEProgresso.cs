using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Automation;
using Artemis.FrontEnd.Shared;
using WinForms = System.Windows.Forms;

namespace Artemis.FrontEnd.TelaCarregamento
{
    /// <summary>
    /// Tela de carregamento: barra de progresso do lote, percentual estimado por item
    /// e diario do vigia de janelas.
    /// </summary>
    public partial class TelaCarregamentoPage 
    {
        private bool _DialogoQueNuncaSeCobre()
        {
            nint hwndTela = _hwndJanela;
            if (hwndTela == IntPtr.Zero) return false;
            // Janela do proprio processo possuida pela tela, ou modal sobre um dono desabilitado:
            // a tela desce para baixo dela e a prioridade e encerrada.
            foreach (nint janela in _JanelasVisiveisDoProcesso())
            {
                if (janela == hwndTela) continue;
                nint dona = GetWindow(janela, GW_OWNER);
                if (dona == IntPtr.Zero) continue;
                string motivo = null;
                if (dona == hwndTela) motivo = "possuida pela tela";
                else if (IsWindowVisible(dona) && !IsWindowEnabled(dona)) motivo = "modal (dono visivel e desabilitado)";
                if (motivo == null) continue; // dona escondida ou sem dono: nao sabemos, deixa como esta
                int tipoJanela = ClassificarJanelaNova(_ClasseDe(janela), _ClassesDasFilhas(janela));
                // Windows classified as 1 are left as they are and the scan goes on. Any other
                // class makes the screen drop below that window and ends the priority on the first
                // match.
                if (tipoJanela != 1)
                {
                    _DescerAbaixoDe(janela);
                    UltimoMotivoPrioridade = "desarmada: janela que nunca se cobre - " + motivo
                        + " (classe \"" + _ClasseDe(janela) + "\", dono classe \"" + _ClasseDe(dona) + "\")";
                    // The reason text is set before EncerrarPrioridadeCarga runs, so it is already
                    // in place when _ResumoPorEvento later reports it.
                    EncerrarPrioridadeCarga();
                    return true;
                }
            }
            // Janela de frente de outro processo, modal ou dialogo, tocando a tela:
            // nao desarma, so conta o pulo.
            nint frente = _primeiroPlanoTeste != IntPtr.Zero ? _primeiroPlanoTeste : GetForegroundWindow();
            if (frente != IntPtr.Zero && frente != hwndTela && IsWindowVisible(frente))
            {
                uint pidFrente;
                GetWindowThreadProcessId(frente, out pidFrente);
                // Only windows of another process reach this branch. Windows of this process were
                // already handled by the loop above.
                if ((int)pidFrente != Process.GetCurrentProcess().Id)
                {
                    nint dona = GetWindow(frente, GW_OWNER);
                    bool modalOuDialogo = (dona != IntPtr.Zero && !IsWindowEnabled(dona))
                        || string.Equals(_ClasseDe(frente), "#32770", StringComparison.Ordinal);
                    if (modalOuDialogo && _SeTocam(frente, hwndTela))
                    {
                        // Nothing is disarmed here; the counter only feeds
                        // "outro_processo_em_1o_plano" in the summary.
                        Interlocked.Increment(ref _pulosOutroProcesso);
                        return true;
                    }
                }
            }
            return false;
        }

        // Resumo do que o vigia ja ouviu; se nenhuma vigia armou, diz "nao iniciada". Tambem despeja o diario.
        private string _ResumoPorEvento()
        {
            VigiaEventosJanela vigia = _vigiaEventosUltima;
            string resumo = vigia != null ? vigia.Resumo() : "nao iniciada";
            // This writes the final line before the dump, so it is part of the block that goes to
            // the file.
            _Diario("== encerrada: " + (UltimoMotivoPrioridade ?? "encerrada normalmente (finally do chamador)") + " | eventos: " + resumo);
            int despejadas = _DiarioDespejar();
            return " | eventos: " + resumo
                + " | por_evento: subiu=" + _subiuPorEvento + " devolvida=" + _devolvidaPorEvento + " outro_processo_em_1o_plano=" + _pulosOutroProcesso
                + " | geometria: " + (_geometriaDoAviso ?? "sem aviso reconhecido")
                + " | diario: " + despejadas + " linha(s) em prioridade_diag.log";
        }

        // ---------- Diario do vigia (so leitura; best-effort) ----------

        private void _DiarioAbrir()
        {
            lock (_travaDiario) { _diario = new List<string>(); _diarioLinhas = 0; }
            _relogioDiario.Restart();
            _diarioSubiuVisto = 0;
            _diarioDevolvidaVisto = 0;
            _diarioTelaAtiva = false;
            // A null state makes the next _DiarioEstadoDaTela record a base line rather than a
            // change.
            _diarioTelaEstado = null; // a 1a observacao do estado nao vira evento (e o estado real)
            string rect = "?";
            RECT rTela;
            if (_hwndJanela != IntPtr.Zero && GetWindowRect(_hwndJanela, out rTela)) rect = _Ret(rTela);
            int pidDaTela = 0;
            try { pidDaTela = Process.GetCurrentProcess().Id; } catch { }
            // The invariant culture keeps the timestamp format the same on every machine.
            _Diario("=== " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture)
                + " armada | tela " + _DescreverJanela(_hwndJanela) + " rect " + rect + " | pid " + pidDaTela);
        }

        // Registra uma linha com carimbo de hora + tempo decorrido (ms desde a abertura do diario).
        private void _Diario(string texto)
        {
            try
            {
                string linha = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)
                    + " +" + _relogioDiario.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + "ms  " + texto;
                lock (_travaDiario)
                {
                    if (_diario == null) return; // vigia parado, despejo ja feito
                    // Past DIARIO_MAX_LINHAS, exactly one "diario cheio" marker is added and later
                    // lines are dropped. _diarioLinhas still counts every call, so it can be
                    // larger than the number of stored lines.
                    if (_diario.Count < DIARIO_MAX_LINHAS) _diario.Add(linha);
                    else if (_diario.Count == DIARIO_MAX_LINHAS) _diario.Add("(diario cheio: " + DIARIO_MAX_LINHAS + " linhas)");
                    _diarioLinhas++;
                }
            }
            catch { }
        }

        // Registra no diario as mudancas de foco e de estado da tela; a 1a observacao vira a linha base.
        private void _DiarioEstadoDaTela()
        {
            nint hwnd = _hwndJanela;
            if (hwnd == IntPtr.Zero) return;
            bool ativa = GetForegroundWindow() == hwnd;
            string estado = IsIconic(hwnd) ? "Minimizada" : IsWindowVisible(hwnd) ? "Normal" : "Oculta";
            // The first observation only records the base line and does not report a change.
            if (_diarioTelaEstado == null)
            {
                _diarioTelaAtiva = ativa;
                _diarioTelaEstado = estado;
                _Diario("-- tela: ativa=" + (ativa ? "sim" : "nao") + " estado=" + estado);
                return;
            }
            if (ativa != _diarioTelaAtiva) _Diario("-- tela: ativa " + (_diarioTelaAtiva ? "sim" : "nao") + "->" + (ativa ? "sim" : "nao"));
            if (estado != _diarioTelaEstado) _Diario("-- tela: estado " + _diarioTelaEstado + "->" + estado);
            _diarioTelaAtiva = ativa;
            _diarioTelaEstado = estado;
        }

        // Despeja o diario em prioridade_diag.log (best-effort), em rotacao unica .log -> .log.1 acima do teto.
        private int _DiarioDespejar()
        {
            List<string> bloco;
            int total;
            // The list is taken and set to null under the lock. Any later _Diario call then
            // returns without adding lines, and a second dump returns 0, so the diary is written
            // at most once per arming.
            lock (_travaDiario) { bloco = _diario; total = _diarioLinhas; _diario = null; }
            if (bloco == null || bloco.Count == 0) return 0;
            // Without authorization nothing is written, yet the count of recorded lines is still
            // returned, so the summary reports lines that never reached the disk.
            if (!SaidaDeDados.Ligada) return total; // sem autorizacao: nao grava no disco
            string caminho = _diarioTeste ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "prioridade_diag.log");
            try
            {
                // The file is written on a pool thread so the caller does not wait on disk I/O.
                // Failures are swallowed both when queuing and when writing.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        string pasta = Path.GetDirectoryName(caminho);
                        if (!Directory.Exists(pasta)) Directory.CreateDirectory(pasta);
                        // The size is checked before appending, so the file can go past
                        // DIARIO_MAX_BYTES by one whole block. Only a single .1 backup is kept,
                        // and the old .1 is deleted first.
                        if (File.Exists(caminho) && new FileInfo(caminho).Length > DIARIO_MAX_BYTES)
                        {
                            string antigo = caminho + ".1";
                            try { if (File.Exists(antigo)) File.Delete(antigo); } catch { }
                            File.Move(caminho, antigo);
                        }
                        string conteudo = string.Join(Environment.NewLine, bloco) + Environment.NewLine;
                        File.AppendAllText(caminho, conteudo, new UTF8Encoding(false));
                    }
                    catch { }
                });
            }
            catch { }
            return total;
        }

        // Descreve uma janela pelo papel (tela/principal/aviso), classe e dono, para o diario.
        private string _DescreverJanela(nint h)
        {
            if (h == IntPtr.Zero) return "H=0";
            string papel = (h == _hwndJanela) ? "tela" : (h == _hwndDonoDoAviso) ? "principal" : null;
            // A destroyed handle is still reported with its role, but owner and class are not
            // read.
            if (!IsWindow(h)) return "H=0x" + h.ToInt64().ToString("X") + " (ja destruida)" + (papel != null ? " (" + papel + ")" : "");
            nint dono = GetWindow(h, GW_OWNER);
            string classe = _ClasseDe(h);
            if (papel == null && classe == "#32770" && ClassificarJanelaNova(classe, _ClassesDasFilhas(h)) == 1) papel = "aviso";
            string classeCurta = classe.Length > 60 ? classe.Substring(0, 60) + "..." : classe;
            return "H=0x" + h.ToInt64().ToString("X") + " " + classeCurta + (papel != null ? " (" + papel + ")" : "")
                + " dono=0x" + dono.ToInt64().ToString("X") + (dono != IntPtr.Zero && dono == _hwndDonoDoAviso ? "(principal)" : "")
                + " vis=" + (IsWindowVisible(h) ? "1" : "0");
        }

        // Retangulos das janelas se tocam. Falha de leitura conta como "toca".
        private static bool _SeTocam(nint a, nint b)
        {
            RECT ra, rb;
            // If either rectangle can't be read, the windows are treated as touching. A dialog of
            // another process is then counted as a jump rather than ignored.
            if (!GetWindowRect(a, out ra) || !GetWindowRect(b, out rb)) return true;
            // The comparisons are strict, so windows that only share an edge do not touch.
            // Example: one window with Right=100 and another with Left=100 do not touch.
            return ra.Left < rb.Right && rb.Left < ra.Right && ra.Top < rb.Bottom && rb.Top < ra.Bottom;
        }

        // Primeira janela visivel logo abaixo (GW_HWNDNEXT) com limite de seguranca.
        private static nint _VisivelLogoAbaixo(nint h)
        {
            const int LIMITE = 2000;
            int n = 0;
            // LIMITE caps the walk through the Z-order chain.
            for (nint x = GetWindow(h, GW_HWNDNEXT); x != IntPtr.Zero && n < LIMITE; x = GetWindow(x, GW_HWNDNEXT), n++)
            {
                if (IsWindowVisible(x)) return x;
            }
            return IntPtr.Zero;
        }

        // "sim" = tela acima da principal no Z-order; "nao" = principal acima; "?" = uma delas fora da foto.
        private string _TelaAcimaDoDonoTexto()
        {
            if (_hwndDonoDoAviso == IntPtr.Zero || _hwndJanela == IntPtr.Zero) return "principal ainda nao conhecida";
            List<nint> foto = _FotoZ();
            int iTela = foto.IndexOf(_hwndJanela);
            int iDono = foto.IndexOf(_hwndDonoDoAviso);
            // Either window missing from the snapshot gives "?" instead of a guess.
            if (iTela < 0 || iDono < 0) return "?";
            return iTela < iDono ? "sim" : "nao";
        }

        // Procura um aviso tolerado do mesmo processo que sobrepoe a tela: acima dela no
        // Z-order = "AVISO DESCOBERTO"; so abaixo = "aviso coberto".
        private string _AvisoDescobertoTexto()
        {
            try
            {
                nint hwndTela = _hwndJanela;
                if (hwndTela == IntPtr.Zero) return "";
                List<nint> foto = _FotoZ();
                int iTela = foto.IndexOf(hwndTela);
                if (iTela < 0) return "";
                RECT rTela;
                if (!GetWindowRect(hwndTela, out rTela)) return "";
                uint pidNosso = (uint)Process.GetCurrentProcess().Id;
                bool algumAberto = false;
                for (int i = 0; i < foto.Count; i++)
                {
                    nint cand = foto[i];
                    if (cand == hwndTela || !IsWindowVisible(cand)) continue;
                    if (!string.Equals(_ClasseDe(cand), "#32770", StringComparison.Ordinal)) continue;
                    uint pidCand;
                    GetWindowThreadProcessId(cand, out pidCand);
                    if (pidCand != pidNosso) continue;
                    if (!_EhAvisoTolerado(cand)) continue;
                    RECT rCand;
                    if (!GetWindowRect(cand, out rCand)) continue;
                    bool sobrepoe = rCand.Left < rTela.Right && rTela.Left < rCand.Right && rCand.Top < rTela.Bottom && rTela.Top < rCand.Bottom;
                    if (!sobrepoe) continue;
                    algumAberto = true;
                    // A lower index in the snapshot means higher in the Z-order, the same reading
                    // used by _TelaAcimaDoDonoTexto. The first tolerated notice above the screen
                    // ends the search.
                    if (i < iTela)
                        return " | na chegada: AVISO DESCOBERTO H=0x" + cand.ToInt64().ToString("X") + " acima da tela";
                }
                return algumAberto ? " | na chegada: aviso coberto" : "";
            }
            catch { return ""; }
        }

        private static string _NomeEvento(uint e)
        {
            switch (e)
            {
                case 0x0003u: return "FOREGROUND";
                case 0x8002u: return "SHOW";
                case 0x8003u: return "HIDE";
                case 0x0016u: return "MINIMIZESTART";
                case 0x0017u: return "MINIMIZEEND";
                default: return "0x" + e.ToString("X");
            }
        }

        // Geometria do aviso a partir da melhor evidencia disponivel (hwnd do evento ou janela possuida pela principal).
        // Nao desarma nada: so diz o que foi conhecido. Valores com cultura invariante.
        private string _LerGeometriaDoAviso(uint evento, nint hwnd)
        {
            nint hwndDono = _hwndDonoDoAviso, hwndTela = _hwndJanela;
            if (hwndDono == IntPtr.Zero || hwndTela == IntPtr.Zero) return null;
            nint hwndAviso = IntPtr.Zero;
            // The window from the event is used only if it is a SHOW event, the handle is still
            // alive, it is owned by the main window and its class is "#32770". Otherwise the first
            // such visible window of this process is used.
            if (evento == EVENT_OBJECT_SHOW && hwnd != IntPtr.Zero && IsWindow(hwnd)
                && GetWindow(hwnd, GW_OWNER) == hwndDono && _ClasseDe(hwnd) == "#32770") hwndAviso = hwnd;
            if (hwndAviso == IntPtr.Zero)
            {
                foreach (var h in _JanelasVisiveisDoProcesso())
                {
                    if (GetWindow(h, GW_OWNER) == hwndDono && _ClasseDe(h) == "#32770") { hwndAviso = h; break; }
                }
            }
            if (hwndAviso == IntPtr.Zero) return null;
            RECT rTela, rDono, rAviso;
            if (!GetWindowRect(hwndTela, out rTela) || !GetWindowRect(hwndDono, out rDono) || !GetWindowRect(hwndAviso, out rAviso)) return null;
            long areaAviso = (long)Math.Max(0, rAviso.Right - rAviso.Left) * Math.Max(0, rAviso.Bottom - rAviso.Top);
            long interAviso = Math.Max(0, Math.Min(rTela.Right, rAviso.Right) - Math.Max(rTela.Left, rAviso.Left))
                            * (long)Math.Max(0, Math.Min(rTela.Bottom, rAviso.Bottom) - Math.Max(rTela.Top, rAviso.Top));
            // Share of the notice covered by the screen. Example: a 400x200 notice (area 80000)
            // with a 200x100 overlap (20000) gives 25. A notice with no area gives 0.
            int coberto = areaAviso > 0 ? (int)Math.Round(100.0 * interAviso / areaAviso) : 0;
            // MonitorFromWindow: mesmo monitor quando os handles coincidem
            bool mesmoMonitor = MonitorFromWindow(hwndTela, MONITOR_DEFAULTTONEAREST) == MonitorFromWindow(hwndAviso, MONITOR_DEFAULTTONEAREST);
            return "tela=" + _Ret(rTela) + " principal=" + _Ret(rDono) + " aviso=" + _Ret(rAviso)
                + " aviso_coberto=" + coberto.ToString(CultureInfo.InvariantCulture) + "% mesmo_monitor=" + (mesmoMonitor ? "sim" : "nao");
        }

        // Rect formatado como "esq,topo,dir,base" com cultura invariante.
        private static string _Ret(RECT r)
        {
            return r.Left.ToString(CultureInfo.InvariantCulture) + ","
                 + r.Top.ToString(CultureInfo.InvariantCulture) + ","
                 + r.Right.ToString(CultureInfo.InvariantCulture) + ","
                 + r.Bottom.ToString(CultureInfo.InvariantCulture);
        }

        private UIElement _BuildProgresso()
        {
            // Trilho na cor _CorTrilho do tema.
            _progTrilho = new Border
            {
                Width = PROG_LARGURA, Height = 4,
                Background = new SolidColorBrush(_CorTrilho),
                CornerRadius = new CornerRadius(2),
                ClipToBounds = true,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 0),
            };

            Color cTrans = Color.FromArgb(0, COR_ACCENT.R, COR_ACCENT.G, COR_ACCENT.B);
            _progFill = new Border
            {
                Width = 108, Height = 4,
                Background = new LinearGradientBrush(new GradientStopCollection
                {
                    new GradientStop(cTrans, 0.0),
                    new GradientStop(_CorAccent, 0.5),
                    new GradientStop(cTrans, 1.0),
                }, new Point(0, 0), new Point(1, 0)),
                CornerRadius = new CornerRadius(2),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                // Aura do destaque so no tema escuro.
                Effect = _temaEscuro ? new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = _CorAccent, ShadowDepth = 0, BlurRadius = 14, Opacity = 0.85,
                } : null,
            };
            // The fill starts its own width to the left of the track, hidden by ClipToBounds until
            // an animation moves it.
            _progFill.RenderTransform = new TranslateTransform(-108, 0);

            ((System.Windows.Controls.Border)_progTrilho).Child = _progFill;
            return _progTrilho;
        }

        private void _IniciarProgresso()
        {
            _IniciarIndeterminado();
        }

        // Volta da barra determinada pro indeterminado: faixa varrendo o trilho.
        private void _IniciarIndeterminado()
        {
            if (_progFill == null) return;
            _progDeterm = false;
            // The width animation is removed first, so the fixed width of 108 set next is not
            // overridden by a running animation.
            _progFill.BeginAnimation(FrameworkElement.WidthProperty, null);
            _progFill.Width = 108;
            System.Windows.Media.TranslateTransform tr = _progFill.RenderTransform as System.Windows.Media.TranslateTransform;
            if (tr == null) { tr = new System.Windows.Media.TranslateTransform(); _progFill.RenderTransform = tr; }
            var anim = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = -108, To = PROG_LARGURA,   // varredura do trilho inteiro em 1 passada
                Duration = TimeSpan.FromMilliseconds(1500),
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut },
            };
            tr.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, anim);
        }

        private void _PararProgresso()
        {
            if (_progFill == null) return;
            (_progFill.RenderTransform as System.Windows.Media.TranslateTransform)?.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
            _progFill.BeginAnimation(FrameworkElement.WidthProperty, null);
        }

        /// <summary>
        /// Barra determinada: 0.0–1.0, ancorada a esquerda. A fracao recebida passa por
        /// _FracaoDoLote antes de ser exibida.
        /// </summary>
        public void DefinirProgresso(double pct, string etapa = null)
        {
            // After the screen stops, or before the bar is built, progress calls do nothing.
            if (_parado || _progFill == null) return;
            // The item fraction is limited to 0..1 before it is turned into the batch fraction.
            if (pct < 0) pct = 0; if (pct > 1) pct = 1;
            pct = _FracaoDoLote(pct); // a fracao do item vira a fracao correspondente do lote
            _RegistrarPctExibido(pct);

            if (!_progDeterm)
            {
                // Troca de modo: para a faixa varrendo e enche a partir do zero.
                _progDeterm = true;
                var tr = _progFill.RenderTransform as System.Windows.Media.TranslateTransform;
                tr?.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
                if (tr != null) tr.X = 0;
                _progFill.Width = 0;
            }
            double w = PROG_LARGURA * pct;
            _progFill.BeginAnimation(FrameworkElement.WidthProperty, new System.Windows.Media.Animation.DoubleAnimation
            {
                To = w, Duration = TimeSpan.FromMilliseconds(PROG_DUR_AVANCO_MS),
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut },
            });

            if (_porcLabel != null)
            {
                // Example: a fraction of 0.456 is shown as "46%".
                int p = (int)Math.Round(pct * 100.0);
                _porcLabel.Text = p + "%";
            }
            if (!string.IsNullOrEmpty(etapa)) _AtualizarEtapaAtual(etapa);
        }

        /// <summary>
        /// Volta pro indeterminado, se a barra estava determinada.
        /// </summary>
        public void ProgressoIndeterminado()
        {
            if (_parado || _progFill == null) return;
            if (_progDeterm) _IniciarIndeterminado();
        }

        // ---------- Medidos + estimativa por TEMPO ----------
        // O "~XX%" de um item vem da duracao medida de itens do mesmo tipo, ou da estimativa
        // do lote. Se o item trouxe progresso de verdade, vale o real.

        /// <summary>Tipo do item para a medicao: o prefixo do texto da linha ("HABITABILIDADE: ZONA A12" →
        /// "HABITABILIDADE").</summary>
        internal static string ChaveTempoDoItem(string nome)
        {
            if (string.IsNullOrEmpty(nome)) return "";
            int i = nome.IndexOf(':');
            // Example: "HABITABILIDADE: ZONA A12" gives "HABITABILIDADE". A colon at index 0, or
            // no colon at all, keeps the whole trimmed text.
            return (i > 0 ? nome.Substring(0, i) : nome).Trim();
        }

        // Duracao MEDIDA de um item (segundos). Guarda as 9 ultimas amostras por tipo de item.
        private static void _RegistrarDuracaoMedida(string nome, double seg)
        {
            // The check written as !(seg > 0) also rejects NaN, along with zero and negative
            // values. Infinity is rejected separately.
            if (!(seg > 0) || double.IsInfinity(seg)) return;
            string chave = ChaveTempoDoItem(nome);
            if (chave.Length == 0) return;
            lock (_histLock)
            {
                _CarregarHistoricoDoArquivo();
                List<double> lista;
                // LRU: reinserir move a chave pro fim da ordem do dicionario.
                if (_historicoDuracoes.TryGetValue(chave, out lista))
                    _historicoDuracoes.Remove(chave);
                else
                {
                    // Reaching HIST_MAX_CHAVES clears every type at once, not only the oldest one.
                    // Measured history for all types is lost, and each type shows "—" again until
                    // it is measured anew.
                    if (_historicoDuracoes.Count >= HIST_MAX_CHAVES) _historicoDuracoes.Clear();
                    lista = new List<double>();
                }
                _historicoDuracoes[chave] = lista;
                lista.Add(seg);
                if (lista.Count > 9) lista.RemoveAt(0);
                // Keys with '=', digits or line breaks are used in memory but never persisted,
                // because they could not be read back from the file.
                if (_ChaveGravavel(chave)) _histSujo = true;
            }
            _GravarHistoricoSeVenceu(false);
        }

        // Chave que pode ir para o arquivo: sem '=', sem digitos e sem quebra de linha.
        private static bool _ChaveGravavel(string chave)
        {
            if (string.IsNullOrEmpty(chave) || chave.IndexOf('=') >= 0) return false;
            for (int i = 0; i < chave.Length; i++)
            {
                char c = chave[i];
                if (char.IsDigit(c) || c == '\r' || c == '\n') return false;
            }
            return true;
        }

        private static void _CarregarHistoricoDoArquivo()
        {
            if (_histCarregado) return;
            // The flag is set before reading, so a failed or partial read is never retried in this
            // process.
            _histCarregado = true;
            try
            {
                string caminho = CaminhoHistoricoTempos;
                if (string.IsNullOrEmpty(caminho) || !File.Exists(caminho)) return;
                foreach (string bruta in File.ReadAllLines(caminho, Encoding.UTF8))
                {
                    string linha = (bruta ?? "").Trim();
                    if (linha.Length == 0 || linha.StartsWith("#")) continue;
                    int igual = linha.IndexOf('=');
                    if (igual <= 0) continue;
                    string chave = linha.Substring(0, igual).Trim();
                    // Keys already in memory win over the file, and when a key repeats in the file
                    // only its first line counts.
                    if (!_ChaveGravavel(chave) || _historicoDuracoes.ContainsKey(chave)) continue;
                    var lista = new List<double>();
                    foreach (string tok in linha.Substring(igual + 1).Split(';'))
                    {
                        double v;
                        if (double.TryParse(tok.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                            && v > 0 && v < 24 * 3600) lista.Add(v);
                    }
                    while (lista.Count > 9) lista.RemoveAt(0);
                    if (lista.Count > 0) _historicoDuracoes[chave] = lista;
                }
            }
            catch { }
        }

        // Grava so se venceu o intervalo de 10 s (forcar=true ignora o intervalo).
        internal static void _GravarHistoricoSeVenceu(bool forcar)
        {
            string conteudo;
            lock (_histLock)
            {
                if (!_histSujo) return;
                if (!forcar && (DateTime.UtcNow - _histUltimaGravacaoUtc).TotalSeconds < 10) return;
                var sb = new StringBuilder();
                sb.AppendLine("# Tempos MEDIDOS por tipo de item da Tela de Carregamento do RaltaTix.");
                sb.AppendLine("# Base do \"~42%\" do item. Pode apagar: o 1o item de cada tipo volta a mostrar \"—\".");
                var chaves = new List<string>();
                foreach (var kv in _historicoDuracoes) if (_ChaveGravavel(kv.Key) && kv.Value.Count > 0) chaves.Add(kv.Key);
                // Only the last ARQ_MAX_CHAVES keys in dictionary order are written. Re-inserting
                // a key on every measurement moves it to the end, so the most recently measured
                // types are the ones kept. Example: with 50 gravable keys and a cap of 40, the
                // first 10 are dropped from the file.
                for (int i = Math.Max(0, chaves.Count - ARQ_MAX_CHAVES); i < chaves.Count; i++)
                {
                    var parcelas = new List<string>();
                    foreach (double v in _historicoDuracoes[chaves[i]]) parcelas.Add(v.ToString("0.###", CultureInfo.InvariantCulture));
                    sb.AppendLine(chaves[i] + "=" + string.Join(";", parcelas));
                }
                conteudo = sb.ToString();
                // The data is marked clean and the time is stamped before the disk write. A failed
                // write sets the flag again below, but the retry still waits the 10 s interval
                // unless forcar is true.
                _histSujo = false;
                _histUltimaGravacaoUtc = DateTime.UtcNow;
            }
            // I/O SEMPRE fora do lock.
            try
            {
                string caminho = CaminhoHistoricoTempos;
                if (string.IsNullOrEmpty(caminho)) return;
                string pasta = Path.GetDirectoryName(caminho);
                if (!Directory.Exists(pasta)) Directory.CreateDirectory(pasta);
                string tmp = caminho + ".tmp";
                File.WriteAllText(tmp, conteudo, new UTF8Encoding(false));
                // The text goes to .tmp first and then replaces the file, so a reader never sees a
                // half-written history. File.Move is used only when there is no file to replace
                // yet.
                if (File.Exists(caminho)) File.Replace(tmp, caminho, null); else File.Move(tmp, caminho);
            }
            catch
            {
                // Only the dirty flag is restored. The measured values stay in memory, so the next
                // write rebuilds the full content.
                lock (_histLock) _histSujo = true; // a proxima rodada tenta de novo
            }
        }

        // Mediana das amostras medidas de um tipo de item.
        private static bool _MedianaDoHistorico(string chave, out double mediana, out int amostras)
        {
            mediana = 0;
            amostras = 0;
            double[] arr;
            int n;
            lock (_histLock)
            {
                _CarregarHistoricoDoArquivo();
                List<double> lista;
                if (!_historicoDuracoes.TryGetValue(chave ?? "", out lista) || lista.Count == 0) return false;
                // The samples are copied under the lock and sorted outside it, so the stored
                // order, oldest first, is left unchanged.
                arr = lista.ToArray();
            }
            Array.Sort(arr);
            n = arr.Length;
            // Odd count takes the middle value; even count averages the two middle ones. Example:
            // [3,5,8] gives 5, and [3,5,8,20] gives 6.5.
            mediana = (n % 2 == 1) ? arr[n / 2] : 0.5 * (arr[n / 2 - 1] + arr[n / 2]);
            amostras = n;
            return mediana > 0;
        }

        // Tempo esperado de um item: pela estimativa do lote em curso, ou pela mediana medida
        // no MESMO computador para o tipo do item. Sem base, nao estima.
        private bool _EsperadoDoItem(VistaItem v, out double esperadoSeg, out string dica)
        {
            esperadoSeg = 0;
            dica = null;
            if (v == null || v.InicioProc == default(DateTime)) return false;
            // LOTE EM CURSO: o esperado vem de EstimativaTempoLote, o mesmo calculo da barra do lote.
            if (_modoTempo && _estTempo != null && !_estTempo.LoteConcluido && _estTempo.IndiceAtual >= 0)
            {
                double esp2; DateTime iniEst; // iniEst: inicio da vista registrado pela estimativa
                if (!_estTempo.EsperadoDaVistaAtual(out esp2, out iniEst)) return false;
                // O esperado so vale para a vista cujo INICIO a estimativa registrou.
                if (Math.Abs((iniEst - v.InicioProc).TotalSeconds) > 2) return false;
                esperadoSeg = esp2;
                dica = "Estimado pelo tempo: " + _FormatTempoPt(esp2)
                    + " esperados para esta vista (o mesmo cálculo da barra do lote). "
                    + "Só chega a 100% quando a vista termina.";
                return true;
            }
            string chave = ChaveTempoDoItem(v.Nome);
            double med;
            int n;
            if (!_MedianaDoHistorico(chave, out med, out n)) return false;
            esperadoSeg = med;
            dica = "Estimado pelo tempo: \"" + chave + "\" levou " + _FormatTempoPt(med)
                + " (mediana dos últimos " + n + (n == 1 ? " item medido" : " itens medidos")
                + " neste computador). Só chega a 100% quando o item termina.";
            return true;
        }

        private bool _TemBaseDeTempo(VistaItem v, DateTime agoraUtc)
        {
            double esp;
            string dica;
            return _EsperadoDoItem(v, out esp, out dica);
        }

        // Porcentagem por tempo para o item CORRENTE. Se o item ja tem progresso real, nada muda aqui.
        private void _TickPctItem(VistaItem v, DateTime agoraUtc)
        {
            if (v == null || v.Estado != VistaEstado.Processando || v.Calculando) return;
            // Once real progress arrived, the time estimate never touches this item again.
            if (v.TemPctReal) return;
            double esperado;
            string dica;
            if (!_EsperadoDoItem(v, out esperado, out dica))
            {
                // sem base: a porcentagem vira "—", salvo se o tempo ja vinha estimando
                if (v.Fonte != PctFonte.Tempo) v.Fonte = PctFonte.SemBase;
                _AplicarPctNaUI(v);
                return;
            }
            double decorridos = (agoraUtc - v.InicioProc).TotalSeconds;
            double pct = EstimativaTempoLote.FracaoDaFatia(esperado, decorridos);
            // The time estimate stops at TETO_PCT_ESTIMADO. Only real progress can bring the item
            // to 100%.
            if (pct > TETO_PCT_ESTIMADO) pct = TETO_PCT_ESTIMADO; // o 100% nasce do REAL, nao do tempo
            // The percentage only rises. A larger expected time later cannot lower a value that is
            // already shown.
            if (pct > v.ProgressoPct) v.ProgressoPct = pct; // so sobe
            v.Fonte = PctFonte.Tempo;
            v.DicaTempo = dica;
            _AplicarPctNaUI(v);
        }

        // Progresso real do item: vale se for maior que o exibido; sem fonte ainda, passa a ser real.
        private void _ReceberPctReal(VistaItem v, double pct)
        {
            v.TemPctReal = true;
            // A lower real value is ignored, but an item with no source yet still becomes Real.
            // Otherwise it would keep showing "—" after real progress arrived.
            if (pct >= v.ProgressoPct) { v.ProgressoPct = pct; v.Fonte = PctFonte.Real; }
            else if (v.Fonte == default(PctFonte)) v.Fonte = PctFonte.Real;
            _AplicarPctNaUI(v);
        }

        // Texto do percentual do item: "~NN%" por tempo, "NN%" real, "—" sem base.
        private static string _TextoPct(VistaItem v)
        {
            if (v.Calculando) return "calculando";
            int p = (int)Math.Round(v.ProgressoPct * 100.0);
            switch (v.Fonte)
            {
                case PctFonte.Tempo: return "~" + p + "%";
                case PctFonte.Real: return p + "%";
                default: return "—";
            }
        }

        // Dica do percentual do item, conforme a fonte.
        private static string _DicaPct(VistaItem v)
        {
            if (v.Calculando)
                return "A vista está sendo lida e calculada sem abrir. Ela abre para lançar quando todas as etapas estiverem calculadas.";
            switch (v.Fonte)
            {
                case PctFonte.Tempo:
                    return v.DicaTempo ?? "Estimado pelo tempo de itens já medidos. Só chega a 100% quando o item termina.";
                case PctFonte.Real:
                    return "Progresso real das etapas deste item.";
                default:
                    return "Sem base para estimar o percentual: é o primeiro item deste tipo nesta sessão. O tempo ao lado é real.";
            }
        }
    }
}
