using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Artemis.FrontEnd.Shared;
using CriarVistas;
using WpfColor  = System.Windows.Media.Color;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfCursors = System.Windows.Input.Cursors;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    /// <summary>
    /// Janela de espera do "Detalhar vistas": hexágono girando, tempo decorrido, previsão,
    /// etapa atual e "Cancelar". Roda num thread dedicado (com Dispatcher próprio) ou, se um
    /// Dispatcher for informado, no fio dele.
    /// </summary>
    internal sealed class EsperaRecalculoDV
    {
        /// <summary>
        /// These flags are written on the window's thread or the caller's thread and read on the
        /// other, hence volatile.
        /// </summary>
        private volatile bool _cancelado, _fechada;
        private Window _w;
        private volatile Dispatcher _disp;
        private bool _doFio;                     // a janela foi aberta no Dispatcher informado, não num thread próprio
        private TextBlock _dec, _falta, _etapa;
        private Button _btn;
        private DateTime _ini; private double _est;
        /// <summary>
        /// A value of 0 means not cancelled. CompareExchange keeps the first click's time if
        /// Cancelar fires again.
        /// </summary>
        private long _canceladoTicks;
        /// <summary>
        /// True depois que o usuário clicou em "Cancelar".
        /// </summary>
        public bool Cancelado { get { return _cancelado; } }
        /// <summary>
        /// Hora UTC em que o usuário clicou em "Cancelar"; nulo se nunca foi cancelado.
        /// </summary>
        public DateTime? CanceladoEmUtc {
            // Interlocked.Read keeps the 64-bit read whole across threads.
            get { long t = Interlocked.Read(ref _canceladoTicks); return t == 0 ? (DateTime?)null : new DateTime(t, DateTimeKind.Utc); }
        }
        public static EsperaRecalculoDV Abrir(Rect area, string nomeVista, double estimativaSeg) {
            return Abrir(area, nomeVista, estimativaSeg, null);
        }
        public static EsperaRecalculoDV Abrir(Rect area, string nomeVista, double estimativaSeg, Dispatcher noFio) {
            EsperaRecalculoDV w = new EsperaRecalculoDV();
            w._ini = DateTime.UtcNow;
            // The estimate is at least 1 second.
            w._est = Math.Max(1, estimativaSeg);
            if (noFio != null) {
                // Janela no fio do Dispatcher informado, sem thread próprio.
                w._doFio = true;
                // If Fechar ran before this runs, nothing is built. If it ran while building,
                // _disp was still null and Fechar returned early, so the window is closed here
                // instead.
                Action montar = () => { if (w._fechada) return; try { w._Montar(area, nomeVista, IntPtr.Zero); w._disp = Dispatcher.CurrentDispatcher; if (w._fechada) { try { if (w._w != null) w._w.Close(); } catch { } } } catch (Exception ex) { SessaoRevisaoDV.Log("espera: " + ex.Message); } };
                if (noFio.CheckAccess()) montar();
                else { try { noFio.BeginInvoke(montar); } catch (Exception ex) { SessaoRevisaoDV.Log("espera: " + ex.Message); } }
                // Returns at once. When BeginInvoke was used, the window may not exist yet.
                return w;
            }
            ManualResetEventSlim pronta = new ManualResetEventSlim(false);
            // Dono = janela do Revit.
            IntPtr donoRevit = IntPtr.Zero;
            donoRevit = SessaoRevisaoDV.JanelaRevit;
            // Owner lookup falls back from the session handle to the Revit main window, then to
            // the process main window.
            if (donoRevit == IntPtr.Zero) { try { donoRevit = DonoRevit.Principal(); } catch { } }
            if (donoRevit == IntPtr.Zero) { try { donoRevit = Process.GetCurrentProcess().MainWindowHandle; } catch { } }
            Thread t = new Thread(delegate () {
                try {
                    w._Montar(area, nomeVista, donoRevit);
                    w._disp = Dispatcher.CurrentDispatcher;    // só publica depois de pronta
                    pronta.Set();
                    // Same race as in the dispatcher path: Fechar may have run before _disp was
                    // published.
                    if (w._fechada) { try { if (w._w != null) w._w.Close(); } catch { } }
                    else Dispatcher.Run();
                } catch (Exception ex) { SessaoRevisaoDV.Log("espera: " + ex.Message); pronta.Set(); }
            });
            // WPF windows need an STA thread. Background keeps this thread from holding the
            // process open.
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Name = "RaltaTix - espera do recalculo";
            t.Start();
            // Waits at most 3 s. If it returns on timeout, _disp may still be null and Fechar will
            // not reach the window.
            pronta.Wait(3000);   // Abrir() volta já com a janela criada (ou após o tempo limite, para não travar)
            return w;
        }
        private void _Montar(Rect area, string nome, IntPtr dono) {
            Window w = new Window();
            EstiloRevisaoDV.PrepararJanela(w, 300, true);
            w.Title = "RaltaTix — Recalculando";
            try { if (dono != IntPtr.Zero) new WindowInteropHelper(w).Owner = dono; } catch { }

            StackPanel box = new StackPanel();

            // hexágono girando; se falhar, um espaço vazio do mesmo tamanho
            FrameworkElement hex;
            try { hex = OverlayCarregando.CriarHexagono(46, true); }
            catch { hex = new Border { Width = 92, Height = 92 }; }
            hex.HorizontalAlignment = System.Windows.HorizontalAlignment.Center; hex.Margin = new Thickness(0, 0, 0, 12);
            box.Children.Add(hex);

            box.Children.Add(new TextBlock { Text = "Recalculando", FontSize = 15, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
            box.Children.Add(new TextBlock { Text = nome ?? "", FontSize = 12, Foreground = ArtemisTheme.TextoDicaBrush, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 2) });

            _etapa = new TextBlock { FontSize = 11, Foreground = ArtemisTheme.TextoDicaBrush, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 12) };
            box.Children.Add(_etapa);

            Grid card = new Grid(); card.Margin = new Thickness(0, 0, 0, 16);
            card.ColumnDefinitions.Add(new ColumnDefinition()); card.ColumnDefinitions.Add(new ColumnDefinition());
            _dec = new TextBlock { Text = "00:00", FontSize = 20, FontWeight = System.Windows.FontWeights.Bold, Foreground = ArtemisTheme.TextoTituloBrush, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            _falta = new TextBlock { Text = "~" + _Mmss(_est), FontSize = 20, FontWeight = System.Windows.FontWeights.Bold, Foreground = ArtemisTheme.TextoTituloBrush, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            card.Children.Add(_Celula("DECORRIDO", _dec));
            StackPanel cel = _Celula("FALTA", _falta); Grid.SetColumn(cel, 1); card.Children.Add(cel);
            box.Children.Add(card);

            _btn = EstiloRevisaoDV.Botao("Cancelar", false, delegate () {
                // The time is recorded before the flag, so a reader that sees Cancelado already
                // has CanceladoEmUtc set.
                Interlocked.CompareExchange(ref _canceladoTicks, DateTime.UtcNow.Ticks, 0);
                _cancelado = true;
                try { ((TextBlock)_btn.Content).Text = "Cancelando…"; _btn.IsEnabled = false; } catch { }
            }, 36);
            box.Children.Add(_btn);
            w.Content = EstiloRevisaoDV.Cartao(box, null, null, new CornerRadius(16));

            w.Loaded += delegate (object s, RoutedEventArgs e) {
                // The window is re-centered with its measured size. The placement before Show
                // assumes 300 × 330.
                try { w.Left = area.Left + (area.Width - w.ActualWidth) / 2.0; w.Top = area.Top + (area.Height - w.ActualHeight) / 2.0; } catch { }
            };
            // posição antes da medição para a janela nascer no lugar certo
            w.Left = area.Left + (area.Width - 300) / 2.0; w.Top = area.Top + (area.Height - 330) / 2.0;
            _w = w;
            w.Show();
            // Contador de tempo da janela.
            DispatcherTimer tm = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(250) };
            // Background priority lets the counter yield to input and rendering.
            tm.Tick += delegate (object s, EventArgs e) { if (_fechada) { try { tm.Stop(); } catch { } return; } _Atualizar(); };
            w.Closed += delegate (object s, EventArgs e) { try { tm.Stop(); } catch { } };
            tm.Start();
        }
        private static StackPanel _Celula(string rotulo, TextBlock valor) {
            StackPanel p = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            p.Children.Add(new TextBlock { Text = rotulo, FontSize = 10, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = ArtemisTheme.TextoDicaBrush, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
            p.Children.Add(valor);
            return p;
        }
        /// <summary>
        /// Seconds round up and minutes are not capped. 61.2 s shows "01:02", and 3600 s shows
        /// "60:00".
        /// </summary>
        private static string _Mmss(double seg) { if (seg < 0) seg = 0; int s = (int)Math.Ceiling(seg); return (s / 60).ToString("00") + ":" + (s % 60).ToString("00"); }
        private void _Atualizar() {
            if (_fechada) return;
            double dec = (DateTime.UtcNow - _ini).TotalSeconds;
            double falta;   // quando o cálculo informa o andamento, a previsão vem do andamento real, não da estimativa inicial
            double frac = BitConverter.Int64BitsToDouble(Interlocked.Read(ref _fracBits));
            // Rate-based remaining time: 25% done after 30 s gives 30 × 0.75 / 0.25 = 90 s. At or
            // below 8%, and before any report, the initial estimate is used instead.
            if (frac > 0.08 && frac < 1.0) falta = dec * (1 - frac) / frac;
            else falta = _est - dec;
            // Never shows less than one second, even after the estimate has run out.
            if (falta < 1) falta = 1;
            try { _dec.Text = _Mmss(dec); _falta.Text = "~" + _Mmss(falta); _etapa.Text = _textoEtapa ?? ""; } catch { }
        }
        /// <summary>Informa o andamento (0..1) e a etapa atual; pode ser chamado de qualquer fio.</summary>
        public void Progresso(double fracao, string texto) {
            // Out-of-range values are ignored and the last valid fraction stays. The value is
            // stored as its bits so the update is atomic across threads.
            if (fracao >= 0 && fracao <= 1) Interlocked.Exchange(ref _fracBits, BitConverter.DoubleToInt64Bits(fracao));
            // A null or empty text keeps the previous step.
            if (!string.IsNullOrEmpty(texto)) _textoEtapa = texto;
        }
        public void Fechar() {
            if (_fechada) return;
            _fechada = true;
            // `_disp` só é publicado após a janela existir; aqui evita NRE se o fio ainda estiver em `_Montar`.
            Dispatcher d = _disp;
            if (d == null) return;
            try {
                // Fechamento assíncrono no fio da janela.
                d.BeginInvoke((Action)delegate () { try { if (_w != null) _w.Close(); } catch { } });
                // Só encerra o Dispatcher quando ele é do thread próprio desta janela.
                if (!_doFio)
                    d.BeginInvokeShutdown(DispatcherPriority.Background);
            } catch { }
        }
        /// <summary>
        /// The sentinel -1 fails the &gt; 0.08 test, so the initial estimate is used until progress
        /// is reported.
        /// </summary>
        private long _fracBits = BitConverter.DoubleToInt64Bits(-1);   // fração do cálculo real (-1 = cálculo ainda não informou)
        private volatile string _textoEtapa = "";
    }
}
