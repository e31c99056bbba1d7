using Artemis.FrontEnd;
using Artemis.FrontEnd.TelaCarregamento;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using static Artemis.FrontEnd.TelaCarregamento.TelaCarregamentoPage;

namespace Artemis.FrontEnd.TelaCarregamento
{
    public partial class TelaCarregamentoPage
    {
        // ── BOLA COMPACTA (durante o processo) ─────────────────────────────────
        private bool _PosicaoSalvaVisivel(Point p)
        {
            try
            {
                var fonte = PresentationSource.FromVisual(_compacta);
                // Without a presentation source, the DPI cannot be found, so the position is
                // treated as not visible.
                if (fonte == null || fonte.CompositionTarget == null) return false;
                Matrix m = fonte.CompositionTarget.TransformToDevice;
                // The points checked are 30 px in from each side and 14 px below the top. The
                // position counts as visible if either point lies in the working area of any
                // screen.
                foreach (Point pt in new[]
                    { new Point(p.X + 30, p.Y + 14), new Point(p.X + COMPACTA_LARGURA - 30, p.Y + 14) })
                {
                    // Screen bounds from Windows Forms are in device pixels, so WPF DIPs are
                    // converted with the composition target's matrix before the comparison.
                    Point pd = m.Transform(pt);             // DIPs WPF → pixels reais (DPI)
                    var alvo = new System.Drawing.Point((int)pd.X, (int)pd.Y);
                    foreach (var tela in System.Windows.Forms.Screen.AllScreens)
                        if (tela.WorkingArea.Contains(alvo)) return true;
                }
            }
            catch { /* sem dúvida → não mexe na posição */ }
            // Reached when neither point is on a screen, or when any step above throws.
            return false;
        }

        /// Bola compacta (230×230): ripple de 3 anéis + hexágono anelar de 6 lados na cor de acento,
        /// coroa no centro.
        private FrameworkElement _MontarHexagonoCompacto()
        {
            const double CENTRO = 115;                                  // centro do quadro 230×230
            // Moving each edge inward by HEX_ESPESSURA cuts the corner radius by HEX_ESPESSURA /
            // cos 30°. This keeps the ring the same thickness across its flat sides.
            double interno = HEX_RAIO - HEX_ESPESSURA / Math.Cos(Math.PI / 6);  // ÁPOTEMA do interno
            var raiz = new Grid { Width = 230, Height = 230 };
            // The clip keeps the expanding ripple rings inside the 230×230 circle.
            raiz.Clip = new EllipseGeometry(new Point(115, 115), 115, 115); // ripple fica NO botão
            foreach (double off in new[] { 0d, 1d, 2d })                // rippling: 3 anéis escalonados
            {
                const double REP = 90;   // alcance 90px
                var anel = new Ellipse
                {
                    Width = REP * 2, Height = REP * 2,
                    Stroke = new SolidColorBrush(Color.FromArgb(220, COR_ACCENT.R, COR_ACCENT.G, COR_ACCENT.B)),
                    StrokeThickness = 2.5, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false,
                    Opacity = 0, RenderTransformOrigin = new Point(0.5, 0.5),
                };
                var escala = new ScaleTransform(1, 1);
                anel.RenderTransform = escala;
                raiz.Children.Add(anel);
                _AnimarRipple(anel, escala, off);
            }
            // hexágonos: recorte do casco externo − casco interno (inset uniforme = HEX_ESPESSURA)
            var loteH = new Canvas { Width = 230, Height = 230 };
            _compactaLados = new Polygon[6];
            Func<double, int, Point> P = (r, k) =>
            {
                // Angles start at 30° and step by 60°, so vertex k and vertex k+1 bound side k. k
                // = 6 lands back on vertex 0, which closes the ring.
                double a = (30 + 60 * k) * Math.PI / 180.0;
                return new Point(CENTRO + r * Math.Cos(a), CENTRO + r * Math.Sin(a));
            };
            for (int i = 0; i < 6; i++)
            {
                _compactaLados[i] = new Polygon
                {
                    Points = new PointCollection { P(HEX_RAIO, i), P(HEX_RAIO, i + 1), P(interno, i + 1), P(interno, i) },
                    Fill = new SolidColorBrush(COR_ACCENT),
                    Opacity = HEX_OPACIDADE_BASE,
                };
                loteH.Children.Add(_compactaLados[i]);
            }
            raiz.Children.Add(loteH);
            var logo = _BuildLogoIcone(80);                // coroa 80px
            if (logo is FrameworkElement lg) { lg.HorizontalAlignment = HorizontalAlignment.Center; lg.VerticalAlignment = VerticalAlignment.Center; lg.Opacity = _temaEscuro ? 0.85 : TETO_PCT_ESTIMADO; }
            raiz.Children.Add(logo);
            // The 230 frame is scaled down to 120 by the Viewbox, so all sizes inside are in frame
            // units.
            return new Viewbox { Width = 120, Height = 120, HorizontalAlignment = HorizontalAlignment.Center, Child = raiz };
        }
        private void _TickCompacta()
        {
            if (_compacta == null) return;
            try
            {
                _compactaPct.Text    = _porcLabel?.Text ?? "";
                _compactaTempo.Text  = _cancelado ? TextoCancelandoTitulo : (_subtituloLabel?.Text ?? "");
                _compactaDecorrido.Text       = _decorridoLabel?.Text ?? "";
                _compactaDecorrido.Visibility = string.IsNullOrEmpty(_compactaDecorrido.Text)
                    ? Visibility.Collapsed : Visibility.Visible;
                // lado ATIVO 100%, o resto na opacidade base
                if (_compactaLados != null)
                    for (int i = 0; i < 6; i++ )
                        _compactaLados[i].Opacity = (i == (_hexLadoAtual % 6)) ? 1.0 : HEX_OPACIDADE_BASE;
                // lista compacta — reconstrói só quando a composição MUDA; percentuais ao vivo
                string assinatura = string.Join("|", _listaVistas.Select(v => ((int)v.Estado) + ":" + v.Nome + ":" + v.Marca + ":" + v.Calculando));
                if (assinatura != _compactaAssinatura)
                {
                    _compactaAssinatura = assinatura;
                    _RefazerListaCompacta();
                }
                foreach (var kv in _compactaPcts)
                {
                    string pxt = kv.Key.TbPct?.Text;
                    // The main row's percent text is preferred. When it is empty, the item's 0..1
                    // fraction is shown, for example 0.456 becomes "46%".
                    kv.Value.Text = !string.IsNullOrEmpty(pxt) ? pxt
                         : ((int)Math.Round(kv.Key.ProgressoPct * 100)) + "%";
                }
                _AjustarTopmostCompacta();
            }
            catch { /* best effort */ }
        }
        /// (Re)monta a barra compacta na MESMA ordem do checklist: concluídas → em processamento → pendentes.
        private void _RefazerListaCompacta()
        {
            _compactaLista.Children.Clear();
            _compactaPcts.Clear();
            // Failed views are counted with the finished ones but drawn in red.
            var concl = _listaVistas.Where(v => v.Estado == VistaEstado.Concluida || v.Estado == VistaEstado.Falhou).ToList();
            var proc  = _listaVistas.Where(v => v.Estado == VistaEstado.Processando).ToList();
            var pend  = _listaVistas.Where(v => v.Estado == VistaEstado.Pendente).ToList();
            _CabecalhoListaCompacta("CONCLUÍDAS (" + concl.Count + ")", _Hex("#1EA65B"));
            // Only the last two finished views are shown; Math.Max keeps the skip at zero when
            // there are fewer than two.
            foreach (var v in concl.Skip(Math.Max(0, concl.Count - 2)))      // últimas 2
                _compactaLista.Children.Add(_LinhaCompacta(v, v.Estado == VistaEstado.Falhou ? _Hex("#D64545") : _Hex("#1EA65B"), false));
            _CabecalhoListaCompacta("EM PROCESSAMENTO (" + proc.Count + ")", _CorAccent);
            foreach (var v in proc.Take(3))                                  // até 3
                _compactaLista.Children.Add(_LinhaCompacta(v, _CorAccent, true));
            _CabecalhoListaCompacta("PENDENTES (" + pend.Count + ")", _CorTextoSec);
            foreach (var v in pend.Take(3))                                  // até 3
                _compactaLista.Children.Add(_LinhaCompacta(v, _CorTextoSec, false));
        }
        private void _CabecalhoListaCompacta(string texto, Color cor)
        {
            _compactaLista.Children.Add(new TextBlock
            {
                Text = texto, FontFamily = new FontFamily("Segoe UI"), FontSize = 10.5,
                FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(cor),
                Margin = new Thickness(0, 8, 0, 2),
            });
        }
        /// Linha da lista compacta: bolinha 8px na cor do estado + nome; em processamento, % e botões
        /// de ação à direita, dentro de uma pílula de acento.
        private FrameworkElement _LinhaCompacta(VistaItem v, Color cor, bool emProcesso)
        {
            // texto do item NÃO VIRA CONTROL; só os botões de ação são controles.
            var grid = new Grid { Height = 28 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var bolinha = new Ellipse { Width = 8, Height = 8, Fill = new SolidColorBrush(cor),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 8, 0) };
            grid.Children.Add(bolinha);
            var tb = new TextBlock
            {
                Text = v.Nome ?? "", ToolTip = v.Nome ?? "",
                FontFamily = new FontFamily("Segoe UI"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(v.Estado == VistaEstado.Pendente ? _CorTextoSec : _CorTextoMedio),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(tb, 1);
            grid.Children.Add(tb);
            if (emProcesso)
            {
                var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                var pct = new TextBlock { FontFamily = new FontFamily("Segoe UI"), FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(_CorAccent),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 2, 0) };
                right.Children.Add(pct);
                // Only rows in progress get a live percent entry; these entries are rebuilt
                // together with the list.
                _compactaPcts.Add(new KeyValuePair<VistaItem, TextBlock>(v, pct));
                right.Children.Add(_BuildBotaoAcaoVista(
                    "M4,5 L4,19 L16,12 Z M20,5 L20,19", "Pular esta vista (grava o que já calculou)",
                    () => _PedirAcaoVista(v, "pular")));
                right.Children.Add(_BuildBotaoAcaoVista(
                    "M4,6 L13,6 M4,12 L11,12 M4,18 L11,18 M15,15 L18,18 L21,15 M18,6 L18,18",
                    "Mandar para o fim (as outras vão antes)",
                    () => _PedirAcaoVista(v, "fim")));
                Grid.SetColumn(right, 2);
                grid.Children.Add(right);
            }
            if (!emProcesso) return grid;
            // pill suave de acento (bg ~12%)
            return new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(30, _CorAccent.R, _CorAccent.G, _CorAccent.B)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(0, 0, 4, 0),
                Child = grid,
            };
        }
        private void _AjustarTopmostCompacta()
        {
            IntPtr fg = _CompactaGetForegroundWindow();
            // quem está em primeiro plano é o Revit OU a própria bola compacta → fica no topo; qualquer
            // outra janela → sai do topo.
            bool devePor = fg != IntPtr.Zero && (fg == _hwndRevitCompacta || fg == _hwndCompacta);
            // Topmost is written only when it changes, because this runs on every tick.
            if (_compacta.Topmost != devePor) _compacta.Topmost = devePor;
        }

        // ── CONGELAR / DESCONGELAR ANIMAÇÕES (minimizar só a tela da Artemis) ───
        /// <summary>True enquanto os efeitos visuais da tela estão parados (minimizada).</summary>
        public bool AnimacoesCongeladas => _congelada;

        /// <summary>Registra um anel (ripple) para poder fixar/liberar no minimizar.
        /// Devolve false se a tela já estiver congelada.</summary>
        private bool _RegistrarAnel(Ellipse anel, ScaleTransform escala, double atraso)
        {
            try { _aneis.Add(new AnelRipple { Anel = anel, Escala = escala, Atraso = atraso }); } catch { }
            // The ring is recorded even when frozen, so unfreezing can restart it; a false result
            // tells the caller not to start the animation now.
            return !_congelada;
        }

        /// <summary>Fixa a animação de uma propriedade no VALOR ATUAL (trava visual exata durante o
        /// minimizar, em vez de voltar pro valor base).</summary>
        private static void _Segurar(DependencyObject o, DependencyProperty p)
        {
            if (o == null) return;
            try
            {
                var anim = o as IAnimatable;
                // The value is read before the animation is removed, because removing it makes the
                // property fall back to its base value; writing the read value back keeps the
                // frozen frame exactly where it was.
                object atual = o.GetValue(p);     // valor efetivo — animado OU base
                if (anim != null) anim.BeginAnimation(p, null);
                o.SetValue(p, atual);
            }
            catch { /* sem efeito */ }
        }

        private void _CongelarAnimacoes()
        {
            _congelada = true;
            // para o timer do hexágono e fixa as animações no valor atual
            try { _hexTimer?.Stop(); _hexTimer = null; } catch { }
            try
            {
                if (_hexLados != null)
                    foreach (var p in _hexLados)
                    {
                        if (p == null) continue;
                        _Segurar(p, UIElement.OpacityProperty);
                        if (p.Effect is System.Windows.Media.Effects.DropShadowEffect eh)
                            _Segurar(eh, System.Windows.Media.Effects.DropShadowEffect.BlurRadiusProperty);
                    }
            }
            catch { }
            foreach (var an in _aneis)
            {
                _Segurar(an.Anel, UIElement.OpacityProperty);
                _Segurar(an.Escala, ScaleTransform.ScaleXProperty);
                _Segurar(an.Escala, ScaleTransform.ScaleYProperty);
            }
            // The logo storyboard is paused, not removed, so resuming continues from the same
            // frame.
            try { if (_sbLogo != null && _sbLogoAlvo != null) _sbLogo.Pause(_sbLogoAlvo); } catch { }
            _Segurar(_glowLogo, System.Windows.Media.Effects.DropShadowEffect.BlurRadiusProperty);
            // border LED — para o storyboard infinito
            try { _PararBorderLed(); } catch { }
        }
        private void _DescongelarAnimacoes()
        {
            if (!_congelada) return;
            // The flag is cleared before restarting anything, because _AnimarRipple goes through
            // _RegistrarAnel, which reports false while the screen is still frozen.
            _congelada = false;   // declara o retorno ANTES das reinicializações
            // 1) hexágono — religa o timer que troca _hexLadoAtual.
            try
            {
                // Started only when there is no timer and the full-screen hexagon exists, so a
                // second timer never runs.
                if (_hexTimer == null && _hexLados != null) _IniciarHexagono();
            }
            catch { }
            // 2) listas → limpa a marca "pausada" e reconstrói
            try
            {
                // The "pausada" mark set while frozen is dropped before the sections are rebuilt.
                foreach (var v in _listaVistas) if (v.Marca == "pausada") v.Marca = null;
                _ReconstruirSecoes();
            }
            catch { }
            // 3) anéis: cada anel ganha uma nova animação de ripple (_AnimarRipple re-registra).
            var lista = new List<AnelRipple>(_aneis);
            _aneis.Clear();
            foreach (var an in lista)
            {
                try
                {
                    // Each ring starts again from invisible, so the restarted ripple does not
                    // begin at the opacity held during the freeze.
                    an.Anel.Opacity = 0;
                    _AnimarRipple(an.Anel, an.Escala, an.Atraso);
                }
                catch { }
            }
            // 4) logo do minimize — INTACTA, só volta a animar
            try { if (_sbLogo != null && _sbLogoAlvo != null) _sbLogo.Resume(_sbLogoAlvo); } catch { }
            // 5) brilho da logo — volta a pulsar o BlurRadius
            try { var g = _glowLogo; if (g == null) return; g.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.BlurRadiusProperty, new DoubleAnimation { From = 10, To = 22, Duration = TimeSpan.FromSeconds(3), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } }); } catch { }
        }

        /// <summary>Vistas concluídas do último snapshot do lote, cortadas ao menor tamanho comum.</summary>
        public void ConcluidasDoLote(out string[] nomes, out double[] tempos, out bool[] falhou)
        {
            nomes = _snapNomes; tempos = _snapTempos; falhou = _snapFalhou;
            // The three snapshot arrays can differ in length; they are cut to the shortest so
            // callers can index all three with the same position.
            int n = Math.Min(nomes.Length, Math.Min(tempos.Length, falhou.Length));
            if (n != nomes.Length)
            {
                Array.Resize(ref nomes, n);
                Array.Resize(ref tempos, n);
                Array.Resize(ref falhou, n);
            }
        }
        /// <summary>Decorrido do lote no momento da pausa (segundos).</summary>
        public double DecorridoNaPausaSeg { get { return _decorridoNaPausaSeg; } }
        /// <summary>Resumo do decorrido por vista da PARTE ANTERIOR do mesmo lote — alimenta a
        /// retomada.</summary>
        public void ContinuarLote(string[] nomes, double[] tempos, bool[] falhou, int totalLote, double decorridoSeg)
            => ContinuarLote(nomes, tempos, falhou, totalLote, decorridoSeg, 0);
        public void ContinuarLote(string[] nomes, double[] tempos, bool[] falhou, int totalLote, double decorridoSeg, double barraAntes)
        {
            // estado capturado na PAUSA, nunca em campo móvel da tela.
            var pa = new ParteAnterior
            {
                Nomes      = nomes ?? new string[0],
                Tempos     = tempos ?? new double[0],
                Falhou     = falhou ?? new bool[0],
                Total      = Math.Max(totalLote, nomes == null ? 0 : nomes.Length),
                DecorridoSeg = Math.Max(0, decorridoSeg),
                // nunca negativo; nunca passa do teto.
                BarraAntes = Math.Max(0, Math.Min(TETO_PCT_REAL, barraAntes)),
            };
            _parteAnterior = pa;
            _DispatchUI(() =>
            {
                try
                {
                    _AplicarDecorridoAntes();
                    // Ghost items from an earlier part (Indice -2) are removed before the new ones
                    // are inserted, so calling this again does not duplicate them.
                    _listaVistas.RemoveAll(v => v.Indice == -2);                 // idempotente
                    // Earlier views go at the front so they list before the views of this part.
                    _listaVistas.InsertRange(0, _ItensAnteriores(pa));
                    _ReconstruirSecoes();
                    // The bar restarts at zero for this part; _FracaoDoLote then lifts it onto the
                    // earlier baseline.
                    DefinirProgresso(0, null);                                   // barra volta ao zero
                }
                catch { }
            });
        }

        /// <summary>Itens-fantasma das vistas JÁ feitas no mesmo lote (Indice=-2).</summary>
        private List<VistaItem> _ItensAnteriores(ParteAnterior pa)
        {
            var lst = new List<VistaItem>();
            if (pa == null) return lst;
            // The loop count is Feitas, not the array lengths; failure state and time are read
            // with bounds checks and fall back to "not failed" and 0, but names are indexed
            // directly.
            for (int i = 0; i < pa.Feitas; i++)
            {
                bool falhou = i < pa.Falhou.Length && pa.Falhou[i];
                lst.Add(new VistaItem
                {
                    Indice = -2,
                    Nome   = pa.Nomes[i],
                    Estado = falhou ? VistaEstado.Falhou : VistaEstado.Concluida,
                    TempoSeg = i < pa.Tempos.Length ? pa.Tempos[i] : 0,
                    ProgressoPct = 1,              // concluída: pill FILL=100%
                });
            }
            return lst;
        }

        /// <summary>Re-adiciona os itens das vistas anteriores que o reset sumiu da lista.</summary>
        private void _ReporAnterioresNaLista()
        {
            var pa = _parteAnterior;
            // With nothing done before, there is nothing to restore, and no empty insert is made.
            if (pa == null || pa.Feitas == 0) return;
            _listaVistas.InsertRange(0, _ItensAnteriores(pa));
        }

        /// <summary>Mapeia a fração do lote atual (0..1 de ESTA parte) na barra geral do lote TODO.</summary>
        private double _FracaoDoLote(double f)
        {
            var pa = _parteAnterior;
            // With no earlier part, a zero total, or nothing done and no saved bar, the fraction
            // passes through unchanged. This also keeps the division in the baseline away from a
            // zero total.
            if (pa == null || pa.Total <= 0 || (pa.Feitas <= 0 && pa.BarraAntes <= 0)) return f;
            // The baseline is the larger of the share of views already done and the bar value
            // saved at the pause. Example: 4 of 10 done with BarraAntes 0.3 gives 0.4, so f = 0.5
            // maps to 0.4 + 0.5 × 0.6 = 0.7.
            double baseln = Math.Max(Math.Min(1.0, (double)pa.Feitas / pa.Total), pa.BarraAntes);
            return baseln + f * (1.0 - baseln);
        }

        /// <summary>Vistas feitas antes (do lote anterior) — soma no contador geral do lote.</summary>
        private int _ResolvidasAntes => _parteAnterior?.Feitas ?? 0;

        /// <summary>Total GERAL do lote (totalDestaParte, da parte atual + feitas das anteriores).</summary>
        private int _TotalDoLote(int totalDestaParte)
        {
            var pa = _parteAnterior;
            // The larger of the recorded batch total and this part plus the earlier finished
            // views. Example: Total 10, 3 done before, 9 in this part gives 12, so the counter
            // never shows fewer views than are known.
            return pa == null ? totalDestaParte : Math.Max(pa.Total, totalDestaParte + pa.Feitas);
        }

        private double _DecorridoAntesSeg => _parteAnterior?.DecorridoSeg ?? 0;

        private void _GuardarSnapConcluidas()
        {
            try
            {
                var ns = new System.Collections.Generic.List<string>();
                var ts = new System.Collections.Generic.List<double>();
                var fs = new System.Collections.Generic.List<bool>();
                foreach (var v in _listaVistas)
                    if (v.Estado == VistaEstado.Concluida || v.Estado == VistaEstado.Falhou)
                    { ns.Add(v.Nome); ts.Add(v.TempoSeg); fs.Add(v.Estado == VistaEstado.Falhou); }
                _snapNomes = ns.ToArray(); _snapTempos = ts.ToArray(); _snapFalhou = fs.ToArray();
            }
            catch { }
        }

        /// <summary>UMA vez por lote: empurra o início do lote pra trás o decorrido guardado,
        /// assim o decorrido segue de onde parou.</summary>
        private void _AplicarDecorridoAntes()
        {
            var pa = _parteAnterior;
            // Applies at most once per batch and only after the batch start is known; otherwise
            // the earlier elapsed time would be subtracted twice, or from an unset start, and the
            // clock would jump.
            if (_decorridoAntesAplicado || pa == null || _inicioBatch == DateTime.MinValue) return;
            _inicioBatch -= TimeSpan.FromSeconds(pa.DecorridoSeg);
            _decorridoAntesAplicado = true;
        }

        /// <summary>Guarda o decorrido do lote no momento da pausa, pra retomar.</summary>
        private void _MarcarDecorridoDaPausa()
        {
            // Skipped while the batch start is still unset; otherwise subtracting
            // DateTime.MinValue from the current time would give a huge elapsed time.
            try { if (_inicioBatch != DateTime.MinValue) _decorridoNaPausaSeg = (DateTime.UtcNow - _inicioBatch).TotalSeconds; }
            catch { }
        }

        // ── CORES — paleta por tema (escuro / claro) ──
        private Color _CorFundoTopo     => _temaEscuro ? _Hex("#0E1220") : _Hex("#FFFFFF");            // fundo do topo
        private Color _CorFundoBase     => _temaEscuro ? _Hex("#0A0E1A") : _Hex("#F4F7FB");            // fundo da base
        private Color _CorBorda         => _temaEscuro ? _Hex("#1F2540") : _Hex("#D8DEEC");            // borda discreta
        private Color _CorAccent        => _temaEscuro ? _Hex("#50A0E6") : _Hex("#1464BE");            // cor de acento
        private Color _CorAccentForte   => _temaEscuro ? _Hex("#1464BE") : _Hex("#0D1B3E");            // cor FORTE positiva
        private Color _CorTextoForte    => _temaEscuro ? _Hex("#F0F2F8") : _Hex("#0D1B3E");            // destaque/título
        private Color _CorTextoMedio    => _temaEscuro ? _Hex("#D4D7E0") : _Hex("#1A3A6E");            // texto do CHECKLIST
        private Color _CorTextoSec      => _temaEscuro ? _Hex("#7A88AA") : _Hex("#7B8AA8");            // texto secundário cinza-azulado
        private Color _CorCardBg        => _temaEscuro ? _Hex("#13182A") : _Hex("#F8FAFD");            // card surface
        private Color _CorCardBorda     => _temaEscuro ? _Hex("#202747") : _Hex("#E0E6F0");            // borda card
        private Color _CorTrilho        => _temaEscuro ? _Hex("#1A2138") : _Hex("#E0E6F0");            // trilho do pill de progresso
        private Color _CorBotaoHover    => _temaEscuro ? Color.FromArgb(40, 255, 255, 255) : Color.FromArgb(40, 0, 30, 80);
        private Color _CorBotaoFecharHover => _Hex("#D64545");

        // Aliases (código legado usa esses nomes — mantém pra reduzir refactor)
        private Color COR_FUNDO_TOPO        => _CorFundoTopo;
        private Color COR_FUNDO_BASE        => _CorFundoBase;
        private Color COR_ACCENT            => _CorAccent;
        private Color COR_TEXTO             => _CorTextoMedio;

        /// <summary>Registra o TIPO DE OPERAÇÃO pra textos dinâmicos no cancelar/header/título.</summary>
        public void DefinirContexto(ContextoTela contexto)
        {
            _contexto = contexto;
        }

        /// <summary>Contexto EFETIVO: o explícito; se Padrão, deduz pelo título (rede de segurança).</summary>
        internal ContextoTela ContextoEfetivo
        {
            get
            {
                // A context set explicitly always wins; the title prefix is used only while the
                // context is still Padrao.
                if (_contexto != ContextoTela.Padrao) return _contexto;
                string t = (_titulo ?? "").TrimStart();
                if (t.StartsWith("Export", StringComparison.OrdinalIgnoreCase))    return ContextoTela.Exportacao;
                if (t.StartsWith("Detalh", StringComparison.OrdinalIgnoreCase))    return ContextoTela.Detalhamento;
                return ContextoTela.Padrao;
            }
        }

        /// <summary>Título durante cancelamento, conforme a operação (fallback "Cancelando...").</summary>
        internal string TextoCancelandoTitulo => ContextoEfetivo switch
        {
            ContextoTela.Exportacao     => "Cancelando exportação...",
            ContextoTela.Detalhamento   => "Cancelando detalhamento...",
            _                           => "Cancelando...",
        };
        /// <summary>Subtítulo durante cancelamento, conforme a operação.</summary>
        internal string TextoCancelandoSubtitulo => ContextoEfetivo switch
        {
            ContextoTela.Exportacao     => "Aguarde — finalizando o arquivo atual antes de parar.",
            _                           => "Aguarde — terminando a etapa atual antes de parar.",
        };

    }
}
