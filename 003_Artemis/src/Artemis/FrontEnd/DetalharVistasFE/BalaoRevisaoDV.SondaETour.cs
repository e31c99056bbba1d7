/*
 * Measures how long the WPF dispatcher thread stalls while the review balloon is open, and offers
 * a guided tour of the balloon the first time it is shown. SondaFluidezDV runs a 30 ms
 * DispatcherTimer and times the real gap between ticks. A long gap is logged together with the
 * labelled work spans that callers recorded through Marcar and that overlap it, and counters are
 * summarised at intervals. TourRevisaoDV builds the tour steps around the balloon's target
 * elements and reads two preference flags. On first use it queues the modal OfertaTourRevisao card
 * at idle priority, which reports the user's choice through FazerTour and can save the "hidden"
 * flag.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    internal static class SondaFluidezDV
    {
        /// <summary>
        /// Timer interval, and also the expected gap between ticks that is subtracted before a gap
        /// is compared with LIMITE_MS.
        /// </summary>
        internal const int PASSO_MS = 30;
        /// <summary>
        /// A tick counts as a stall when its gap minus PASSO_MS is at least this, so the real gap
        /// must be 180 ms or more.
        /// </summary>
        internal const int LIMITE_MS = 150;
        /// <summary>
        /// Age in ms after which a mark may be pruned, counted from the end of the newest mark.
        /// </summary>
        private const double GUARDA_MS = 30000;

        /// <summary>
        /// A labelled span of work; T0 is its start and T1 its end, both in raw Stopwatch ticks.
        /// </summary>
        private sealed class Marca { public string Rotulo; public long T0; public long T1; }

        /// <summary>
        /// Non-null exactly while the probe is on; Ligada and Marcar both test it.
        /// </summary>
        private static System.Windows.Threading.DispatcherTimer _timer;
        /// <summary>
        /// Timestamp of the previous tick; _resumo is the timestamp of the last summary.
        /// </summary>
        private static long _antes;
        private static long _resumo;
        /// <summary>
        /// Counters for the current summary window; _Resumir prints them and resets them.
        /// </summary>
        private static int _travadas;
        private static double _somaMs;
        private static double _maiorMs;
        /// <summary>
        /// Every read and write of this list happens under a lock on the list itself.
        /// </summary>
        private static readonly System.Collections.Generic.List<Marca> _marcas = new System.Collections.Generic.List<Marca>();

        /// <summary>
        /// Summary period in ms, which also sets the label as whole seconds: 30000 gives "30s".
        /// </summary>
        internal static int ResumoMs = 30000;
        /// <summary>
        /// When set, it receives every line instead of the batch log.
        /// </summary>
        internal static Action<string> Saida = null;
        /// <summary>
        /// Optional text appended to each summary after " | ". An exception it throws only drops
        /// that text.
        /// </summary>
        internal static Func<string> Extra;

        public static bool Ligada { get { return _timer != null; } }

        public static long Agora() { return Stopwatch.GetTimestamp(); }
        /// <summary>
        /// Converts a tick difference to ms. With a Frequency of 10,000,000, a difference of
        /// 3,000,000 ticks gives 3,000,000 * 1000 / 10,000,000 = 300 ms.
        /// </summary>
        public static double MsDe(long ticks) { return ticks * 1000.0 / Stopwatch.Frequency; }

        /// <summary>
        /// Any exception from the sink is swallowed, so logging can never throw into a timer tick
        /// or a UI handler.
        /// </summary>
        private static void _Linha(string s)
        {
            try { Action<string> a = Saida; if (a != null) a(s); else Artemis.BackEnd.Detalhamento.BatchLog.Log("  [REVISAO-UI] " + s); }
            catch { }
        }

        /// <summary>
        /// Starts only when the probe is off and Artemis.SaidaDeDados.Ligada is true. All counters
        /// and marks are reset, so each session starts from zero.
        /// </summary>
        public static void Ligar()
        {
            try
            {
                if (_timer != null || !Artemis.SaidaDeDados.Ligada) return;
                // Both baselines start now, so the first tick measures from this moment and the
                // first summary comes ResumoMs later.
                _antes = _resumo = Agora();
                _travadas = 0; _somaMs = 0; _maiorMs = 0;
                lock (_marcas) _marcas.Clear();
                // The tick runs on the dispatcher thread, so any work that blocks that thread
                // delays the tick; that delay is what _Tique measures.
                System.Windows.Threading.DispatcherTimer t = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal);
                t.Interval = System.TimeSpan.FromMilliseconds(PASSO_MS);
                t.Tick += _Tique;
                _timer = t;
                t.Start();
                _Linha("sonda: ligada (passo " + PASSO_MS + " ms, travada >= " + LIMITE_MS + " ms)");
            }
            catch { _timer = null; }
        }

        public static void Desligar()
        {
            // _timer is cleared before anything else, so Marcar and Ligada see the probe as off at
            // once. A second call returns here.
            System.Windows.Threading.DispatcherTimer t = _timer; _timer = null;
            if (t == null) return;
            try { t.Stop(); t.Tick -= _Tique; } catch { }
            // Prints a last summary labelled "fim" for whatever the current window has counted.
            _Resumir(Agora(), "fim");
            lock (_marcas) _marcas.Clear();
        }

        /// <summary>
        /// t0 must be a value from Agora() taken before the work; the end is taken here. Calls are
        /// ignored while the probe is off.
        /// </summary>
        public static void Marcar(string rotulo, long t0)
        {
            if (_timer == null) return;
            try
            {
                long t1 = Agora();
                lock (_marcas)
                {
                    _marcas.Add(new Marca { Rotulo = rotulo, T0 = t0, T1 = t1 });
                    // Pruning only runs above 64 entries and only drops marks that ended more than
                    // 30 s before this one, so the list can stay above 64 when every mark is
                    // recent.
                    if (_marcas.Count > 64) _marcas.RemoveAll(delegate (Marca m) { return MsDe(t1 - m.T1) > GUARDA_MS; });
                }
            }
            catch { }
        }

        private static void _Tique(object s, System.EventArgs e)
        {
            try
            {
                long agora = Agora();
                long antes = _antes;
                // Real gap since the previous tick. With ticks at 0 and 250 ms, 250 - 30 = 220 >=
                // 150, so a 250 ms stall is logged; a 170 ms gap gives 140 and is not counted.
                double desvioMs = MsDe(agora - antes);
                if (desvioMs - PASSO_MS >= LIMITE_MS)
                {
                    _travadas++; _somaMs += desvioMs; if (desvioMs > _maiorMs) _maiorMs = desvioMs;
                    _Linha("TRAVADA " + (long)desvioMs + " ms | durante: " + _Durante(antes, agora));
                }
                // The baseline moves on every tick, so each gap is judged only once.
                _antes = agora;
                if (MsDe(agora - _resumo) >= ResumoMs) _Resumir(agora, (ResumoMs / 1000) + "s");
            }
            catch { }
        }

        /// <summary>
        /// Describes what ran during the gap from ini to fim, both in Stopwatch ticks.
        /// </summary>
        private static string _Durante(long ini, long fim)
        {
            System.Collections.Generic.List<Marca> dentro, todas;
            lock (_marcas)
            {
                // A mark overlaps the gap when it ended after the gap began and began before the
                // gap ended. Both copies are taken under the lock so formatting happens outside
                // it.
                dentro = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_marcas, delegate (Marca m) { return m.T1 > ini && m.T0 < fim; }));
                todas = System.Linq.Enumerable.ToList(_marcas);
            }
            // Each overlapping mark is shown as "label N ms", where N is the mark's own duration,
            // joined by "; ".
            if (dentro.Count > 0) return string.Join("; ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(dentro, delegate (Marca m) { return m.Rotulo + " " + (long)MsDe(m.T1 - m.T0) + " ms"; })));
            // With no overlap, it picks the latest mark that ended at or before the gap began and
            // reports how long before the gap's end it finished; with none at all, the result is
            // "?".
            Marca ult = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OrderByDescending(System.Linq.Enumerable.Where(todas, delegate (Marca m) { return m.T1 <= ini; }), delegate (Marca m) { return m.T1; }));
            return ult == null ? "?" : "? (ultimo: " + ult.Rotulo + " ha " + (long)MsDe(fim - ult.T1) + " ms)";
        }

        /// <summary>
        /// Prints the current window's counters, then resets them.
        /// </summary>
        private static void _Resumir(long agora, string rotulo)
        {
            try
            {
                string extra = "";
                try { Func<string> f = Extra; if (f != null) extra = " | " + f(); } catch { }
                _Linha("RESUMO " + rotulo + " | travadas>=" + LIMITE_MS + "ms=" + _travadas + " soma=" + (long)_somaMs + " ms maior=" + (long)_maiorMs + " ms" + extra);
            }
            catch { }
            // The reset is outside the try block, so the next window starts clean even if printing
            // failed.
            _resumo = agora; _travadas = 0; _somaMs = 0; _maiorMs = 0;
        }
    }

    internal static class TourRevisaoDV
    {
        public const string CHAVE_CONCLUIDO = "tutorial_revisao_dv_concluido";
        public const string CHAVE_OCULTO = "tutorial_revisao_dv_oculto";

        /// <summary>
        /// True only when neither the finished flag nor the hidden flag is set. A failure reading
        /// the preferences returns false, so the offer is skipped.
        /// </summary>
        private static bool _Deve()
        {
            try
            {
                return !Artemis.FrontEnd.Shared.PreferenciasUI.Ler(CHAVE_CONCLUIDO, false)
                    && !Artemis.FrontEnd.Shared.PreferenciasUI.Ler(CHAVE_OCULTO, false);
            }
            catch { return false; }
        }

        // O passo só aparece se o balão o tem na tela; senão o texto vira instrução
        // solta. Alvo que vai e volta é consultado na hora.
        private static Func<FrameworkElement> _Se(Func<FrameworkElement> alvo)
        {
            return delegate ()
            {
                FrameworkElement e = alvo();
                return (e != null && e.IsVisible) ? e : null;
            };
        }

        /// <summary>
        /// Builds seven steps in a fixed order. The first step has no target. Only the hide and
        /// recalculate targets are wrapped by _Se; the others return their element even when it is
        /// hidden. The same list's count appears in the offer card.
        /// </summary>
        internal static System.Collections.Generic.List<PassoAntes> Passos(BalaoRevisaoDV b)
        {
            System.Collections.Generic.List<PassoAntes> passos = new System.Collections.Generic.List<PassoAntes>();
            passos.Add(new PassoAntes
            {
                Capitulo = "REVISÃO",
                Titulo = "Revise o que o detalhamento deixou",
                Textos = new string[]
                {
                    "O relatório virou este balão: ele leva você de vista em vista, com a vista aberta no Revit.",
                    "Você pode editar a vista à vontade com o balão aberto."
                }
            });
            passos.Add(new PassoAntes
            {
                Capitulo = "A VISTA",
                Titulo = "Nome e motivo",
                Alvo = delegate () { return b.AlvoStatus; },
                Textos = new string[]
                {
                    "O ponto de exclamação vermelho diz que a vista tem erro: tags em conflito, vista 3D destravada ou detalhamento que falhou.",
                    "O visto verde diz que está certa."
                }
            });
            passos.Add(new PassoAntes
            {
                Capitulo = "A VISTA",
                Titulo = "Círculos vermelhos",
                Alvo = _Se(delegate () { return b.AlvoOcultar; }),
                Textos = new string[]
                {
                    "Na vista do Revit, cada círculo vermelho marca onde duas tags ainda se chocam. Nada é criado no modelo.",
                    "Ocultar indicação esconde os círculos desta vista; o mesmo botão mostra de novo, e ao ir para outra vista eles voltam."
                }
            });
            passos.Add(new PassoAntes
            {
                Capitulo = "NAVEGAR",
                Titulo = "Uma vista depois da outra",
                Alvo = delegate () { return b.AlvoNavegacao; },
                Textos = new string[]
                {
                    "As setas passam para a vista anterior ou a próxima.",
                    "As vistas com erro vêm da que tem menos conflito para a que tem mais."
                }
            });
            passos.Add(new PassoAntes
            {
                Capitulo = "CORRIGIR",
                Titulo = "Recalcular",
                Alvo = _Se(delegate () { return b.AlvoRecalcular; }),
                Textos = new string[]
                {
                    "Abre os ajustes desta vista: o que detalhar, a densidade de cada tag, o modelo e Apagar detalhes existentes.",
                    "O recálculo aproveita o que o detalhamento já calculou. O hexágono mostra o tempo e tem Cancelar."
                }
            });
            passos.Add(new PassoAntes
            {
                Capitulo = "CORRIGIR",
                Titulo = "Aprovar como está",
                Alvo = delegate () { return b.AlvoAprovar; },
                Textos = new string[]
                {
                    "A vista conta como corrigida e a revisão pula para a próxima. Dá para voltar nela pelas setas."
                }
            });
            passos.Add(new PassoAntes
            {
                Capitulo = "FIM",
                Titulo = b.VoltaParaALista ? "Voltar à lista" : "Voltar ao relatório",
                Alvo = delegate () { return b.AlvoVoltar; },
                Textos = b.VoltaParaALista
                    ? new string[]
                      {
                          "Volta para a lista das vistas deste grupo, com a prévia de cada uma.",
                          "Na lista, Voltar leva ao relatório: ele mostra quantas vistas ainda têm erro e quantas estão certas."
                      }
                    : new string[]
                      {
                          "O relatório mostra quantas vistas ainda têm erro e quantas estão certas.",
                          "Concluir avisa se ainda sobrou vista com erro."
                      }
            });
            return passos;
        }

        /// <summary>
        /// Opens the tour window non-modally at step index inicio, passing the same completion key
        /// that _Deve reads. Errors are logged instead of thrown.
        /// </summary>
        public static void Iniciar(BalaoRevisaoDV balao, int inicio)
        {
            try
            {
                new TourJanela(balao, Passos(balao), inicio) { ChaveConcluido = CHAVE_CONCLUIDO }.Show();
            }
            catch (Exception ex) { SessaoRevisaoDV.Log("tour: " + ex.Message); }
        }

        public static void OfertarSePrimeiraVez(BalaoRevisaoDV balao)
        {
            if (!_Deve()) return;
            // Posted at ApplicationIdle, so it runs only after pending dispatcher work is done. By
            // then the balloon may be closed, which the visibility check below handles.
            balao.Dispatcher.BeginInvoke(new Action(delegate ()
            {
                try
                {
                    if (!balao.IsVisible) return;
                    // The step count comes from a fresh Passos call, so the number on the card
                    // matches the tour.
                    OfertaTourRevisao oferta = new OfertaTourRevisao(balao, Passos(balao).Count);
                    try
                    {
                        System.Windows.Interop.WindowInteropHelper h2 = new System.Windows.Interop.WindowInteropHelper(oferta);
                        // Fallback only when neither a WPF owner nor a native owner is set: the
                        // process main window handle becomes the native owner. A failure here is
                        // ignored.
                        if (oferta.Owner == null && h2.Owner == System.IntPtr.Zero)
                            h2.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                    }
                    catch { }
                    // Blocks until sair closes the card. A yes starts the tour at the first step.
                    oferta.ShowDialog();
                    if (oferta.FazerTour) Iniciar(balao, 0);
                }
                catch (Exception ex) { SessaoRevisaoDV.Log("oferta do tour: " + ex.Message); }
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
    }

    internal sealed class OfertaTourRevisao : Window
    {
        /// <summary>
        /// Set only by sair: true from "Fazer o tour", false from "Agora não" or Escape. It stays
        /// false if the card closes any other way.
        /// </summary>
        public bool FazerTour;

        public OfertaTourRevisao(Window dono, int passos)
        {
            Owner = dono; WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // A transparent layered window with no frame, so the rounded card and its shadow are
            // the only visible shape. The card's 14 margin leaves room for the shadow.
            WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = System.Windows.Media.Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false; SizeToContent = SizeToContent.WidthAndHeight;
            FontFamily = EstiloAntes.Fonte; UseLayoutRounding = true;
            System.Windows.Media.TextOptions.SetTextFormattingMode(this, System.Windows.Media.TextFormattingMode.Display);
            System.Windows.Media.TextOptions.SetTextRenderingMode(this, System.Windows.Media.TextRenderingMode.ClearType);
            Title = "Primeira vez aqui?";

            System.Windows.Controls.StackPanel raiz = new System.Windows.Controls.StackPanel { Width = 420 };
            System.Windows.Controls.Border card = new System.Windows.Controls.Border
            {
                Background = ArtemisTheme.FundoCardBrush, CornerRadius = new CornerRadius(14), Margin = new Thickness(14),
                Child = raiz,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = System.Windows.Media.Colors.Black, BlurRadius = 40, ShadowDepth = 10, Opacity = 0.35 }
            };
            // The clip is rebuilt on every size change so children such as the navy header are cut
            // to the 14-radius corners. Width is fixed at 420, so only the height varies.
            raiz.SizeChanged += delegate (object s, SizeChangedEventArgs e)
            {
                try { raiz.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, raiz.ActualWidth, raiz.ActualHeight), 14, 14); } catch { }
            };
            Content = card;

            System.Windows.Controls.StackPanel topo = new System.Windows.Controls.StackPanel();
            System.Windows.Controls.Border topoBorda = new System.Windows.Controls.Border { Background = EstiloAntes.GradienteNavy(), Padding = new Thickness(20, 16, 20, 14), Child = topo };
            // With no title bar, the header serves as the drag handle. DragMove failures are
            // ignored.
            topoBorda.MouseLeftButtonDown += delegate (object s, System.Windows.Input.MouseButtonEventArgs e) { try { this.DragMove(); } catch { } };
            topo.Children.Add(new System.Windows.Controls.TextBlock { Text = "PRIMEIRA VEZ AQUI?", FontSize = 11, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = EstiloAntes.CianoTexto });
            topo.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Como revisar os erros e acertos", FontSize = 17, FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White, Margin = new Thickness(0, 6, 0, 4)
            });
            topo.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Em 1 minuto: o balão, os círculos vermelhos, recalcular e aprovar.",
                FontSize = 13, TextWrapping = TextWrapping.Wrap, LineHeight = 19, Foreground = EstiloAntes.NumTexto
            });
            raiz.Children.Add(topoBorda);

            // Mirrors the checkbox; it is only persisted when the card exits through sair.
            bool marcado = false;
            // Shared exit for both options and Escape. It only ever writes true, so leaving the
            // box unchecked never clears a flag saved earlier. It then sets the result and closes
            // the card.
            System.Action<bool> sair = delegate (bool tour)
            {
                try { if (marcado) Artemis.FrontEnd.Shared.PreferenciasUI.Gravar(TourRevisaoDV.CHAVE_OCULTO, true); } catch { }
                FazerTour = tour;
                this.Close();
            };

            System.Windows.Controls.StackPanel corpo = new System.Windows.Controls.StackPanel { Margin = new Thickness(16, 14, 16, 6) };
            corpo.Children.Add(_Opcao(true, "Fazer o tour", passos + " passos, sobre o próprio balão", delegate () { sair(true); }));
            corpo.Children.Add(_Opcao(false, "Agora não", "pergunto de novo na próxima vez", delegate () { sair(false); }));
            raiz.Children.Add(corpo);

            System.Windows.Controls.DockPanel rodape = new System.Windows.Controls.DockPanel { Margin = new Thickness(16, 8, 16, 14), LastChildFill = false };
            System.Windows.Controls.CheckBox nunca = new System.Windows.Controls.CheckBox
            {
                Content = "Não exibir novamente", FontSize = 12.4, Foreground = ArtemisTheme.TextoDicaBrush,
                Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center
            };
            // If the custom template cannot be applied, the checkbox keeps its default look.
            try { nunca.Template = DetalharVistasConfigPage._TemplateCheckModerno(); } catch { }
            System.Windows.Controls.StackPanel esq = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal, Cursor = System.Windows.Input.Cursors.Hand,
                Background = System.Windows.Media.Brushes.Transparent
            };
            esq.Children.Add(nunca);
            esq.Children.Add(new System.Windows.Controls.TextBlock { Text = "Não exibir novamente", FontSize = 12.4, Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) });
            // The label moves to a separate TextBlock so the whole row can be clicked. The
            // checkbox content is cleared so the text is not shown twice.
            nunca.Content = null;
            // A click on the box toggles it by itself; the handler only copies the new state.
            nunca.Click += delegate (object s, RoutedEventArgs e) { marcado = nunca.IsChecked == true; };
            // A click elsewhere in the row, such as on the text, toggles the box by hand. It is
            // skipped when the source is the CheckBox, so a click on the box is not toggled twice.
            esq.MouseLeftButtonUp += delegate (object s, System.Windows.Input.MouseButtonEventArgs e)
            {
                if (e.OriginalSource as System.Windows.Controls.CheckBox == null)
                {
                    nunca.IsChecked = !(nunca.IsChecked == true);
                    marcado = nunca.IsChecked == true;
                }
            };
            System.Windows.Controls.DockPanel.SetDock(esq, System.Windows.Controls.Dock.Left);
            rodape.Children.Add(esq);
            System.Windows.Controls.TextBlock dica = new System.Windows.Controls.TextBlock
            {
                Text = "o ? do balão traz o tour de volta", FontSize = 12.4, Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = VerticalAlignment.Center
            };
            System.Windows.Controls.DockPanel.SetDock(dica, System.Windows.Controls.Dock.Right);
            rodape.Children.Add(dica);
            raiz.Children.Add(rodape);

            // Escape acts like "Agora não": no tour, but a checked box is still saved.
            KeyDown += delegate (object s, System.Windows.Input.KeyEventArgs e) { if (e.Key == Key.Escape) sair(false); };
        }

        /// <summary>
        /// Builds one clickable option card; pri chooses the accent colours for the primary choice.
        /// Hovering dims the card to 0.9 opacity.
        /// </summary>
        private static System.Windows.Controls.Border _Opcao(bool pri, string titulo, string sub, Action clique)
        {
            System.Windows.Controls.StackPanel textos = new System.Windows.Controls.StackPanel { VerticalAlignment = VerticalAlignment.Center };
            System.Windows.Media.Brush cor = pri ? ArtemisTheme.TextoSobreAcentoBrush : ArtemisTheme.TextoTituloBrush;
            textos.Children.Add(new System.Windows.Controls.TextBlock { Text = titulo, FontSize = 13, FontWeight = System.Windows.FontWeights.Bold, Foreground = cor });
            textos.Children.Add(new System.Windows.Controls.TextBlock { Text = sub, FontSize = 12, Opacity = 0.8, Foreground = cor, Margin = new Thickness(0, 1, 0, 0) });
            System.Windows.Media.Brush fundo = pri ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.FundoCardBrush;
            System.Windows.Controls.Border b = new System.Windows.Controls.Border
            {
                Background = fundo, BorderBrush = pri ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 8), Cursor = System.Windows.Input.Cursors.Hand, Child = textos
            };
            b.MouseEnter += delegate (object s, System.Windows.Input.MouseEventArgs e) { b.Opacity = 0.9; };
            b.MouseLeave += delegate (object s, System.Windows.Input.MouseEventArgs e) { b.Opacity = 1; };
            // The action runs on mouse press rather than release, and the event is marked handled
            // so it goes no further.
            b.MouseLeftButtonDown += delegate (object s, System.Windows.Input.MouseButtonEventArgs e) { e.Handled = true; clique(); };
            return b;
        }
    }
}
