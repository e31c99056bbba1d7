using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Artemis.FrontEnd.Shared;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Ellipse = System.Windows.Shapes.Ellipse;
using Path = System.Windows.Shapes.Path;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    // Indica à pessoa, na tela, qual é o item que precisa de atenção: um CÍRCULO VERMELHO por item, desenhado
    // EM CIMA DO REVIT, na própria tela. Em vez de pedir para ela achar o objeto no modelo, a aplicação mostra
    // exatamente onde está — e ainda fura um buraco no veu dali, para o círculo aparecer por inteiro.
    // O círculo não faz clique: o mouse passa pela camada e vai parar na janela do Revit atrás.

    internal static class CamadaCirculosDV
    {
        // Chave de configuração da camada dos círculos; ligada por padrão.
        public const string CHAVE = "dv_revisao_circulos_camada";

        private const double DIAMETRO_PX = 60; // tamanho do CÍRCULO que cerca o ponto na TELA, fixo seja a vista aproximada ou de longe
        private const double TRACO_PX = 5; // espessura do RISCO do círculo: mais grossa para nunca sumir por completo quando cair sobre o vermelho do desenho
        // RAIO do furo no veu: tem que PASSAR do raio do círculo, para não sobrar faixa de veu entre o círculo e a borda do buraco.
        private const double RAIO_FURO_PX = 46;
        private const double ALFA_VEU = 0.72; // quanto o veu (na cor de fundo do Revit) cobre fora dos furos
        // ENTRA, FICA e SAI do VEU em tempos FIXOS, não em VELOCIDADES.
        private const double ENTRA_MS = 180;
        private const double FICA_MS = 1300;
        private const double SAI_MS = 700;
        private const int GWL_EXSTYLE = -20;
        /// <summary>Não recebe clique nenhum: o mouse passa por ele e vai parar na janela do Revit atrás.</summary>
        private const int WS_EX_TRANSPARENT = 0x20;
        /// <summary>Fora da barra de tarefas.</summary>
        private const int WS_EX_TOOLWINDOW = 0x80;
        /// <summary>Não rouba o foco.</summary>
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOACTIVATE = 0x0010;

        // O veu e os circulos vermelhos ficam na MESMA janela, com o veu DESENHADO EMBAIXO dos circulos
        // e furado em cada ponto.

        private static Window  _w;
        private static Canvas  _tela;      // a tela (Canvas) da camada dos circulos
        private static Path    _veu;
        private static bool    _assinado;   // Idling registrado?
        private static Func<IntPtr> _frente; // a janela do MODELO, para a camada ficar logo atrás dela
        private static bool    _veuPedido;  // o veu foi pedido por baixo dos circulos?
        private static DispatcherTimer _tmVeu; // timer do veu; null quando não tem veu agora
        private static long    _vista = -1;          // id da vista dos pontos; -1 = nenhuma
        private static List<XYZ> _pontos = new List<XYZ>();
        private static List<bool> _ehSeta = new List<bool>(); // mesma ordem de _pontos: o item também é um aviso
        private static string  _ultimo = "";         // o que está na tela: só mexe quando muda
        private static DateTime _tentarAte = DateTime.MinValue;
        private static Color    _corFundo = Colors.White; // a cor de FUNDO do Revit (o veu combina com o tom da página)
        private static string  _diagDe = ""; // a enquadração que admitiu 0 de N na ultima vez (log so quando muda)
        private static int     _diagN;    // logs de 0 de N que ja saíram
        private static bool    _diagFim;  // o log de "prazo acabou" já saiu?
        private static bool _redesenhou; // uma atualização da vista já foi pedida? Só uma por Mostrar
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr h, int i);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr h, int i, int v);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr h, IntPtr depois, int x, int y, int cx, int cy, uint f);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr h);
        private static double _veuOpacidade; // opacidade atual do veu (0..1)
        /// <summary>A preferência da camada está ligada? Em caso de erro, considera ligada.</summary>
        public static bool Ligada()
        {
            // A read error counts as switched on, the same as the default of true.
            try { return BackEnd.Detalhamento.CfgLeitura.LerBoolCfg(CHAVE, true); }
            catch { return true; }
        }

        /// <summary>A janela da camada, se a camada está visível na tela; null o restante do tempo.</summary>
        public static Window Janela
        {
            get
            {
                try { return _w != null && _w.IsVisible ? _w : null; }
                catch { return null; }
            }
        }
        /// <summary>Mostra a camada dos circulos AGORA: um círculo em cada conflito da vista.
        /// Retorna quantos pontos foram achados; 0 = a camada fica apagada.</summary>
        public static int Mostrar(UIApplication app, View v, IList<BackEnd.Detalhamento.ConflitoResidualVista> conflitos, Func<IntPtr> frente)
        {
            // Clearing first means a call that finds no points leaves the layer hidden and no
            // stale view id behind.
            Limpar();
            if (app == null || v == null || conflitos == null) return 0;
            List<XYZ> ps = new List<XYZ>();
            List<bool> somaSeta = new List<bool>();
            foreach (BackEnd.Detalhamento.ConflitoResidualVista c in conflitos)
            {
                XYZ pt = IndicacaoConflitosDV.PontoDoConflito(v, c);
                if (pt == null) continue;
                ps.Add(pt);
                somaSeta.Add(c.Aviso);
            }
            if (ps.Count == 0) return 0;
            _pontos = ps;
            _ehSeta = somaSeta;
            // The view id is set only after at least one point was found, so _vista >= 0 always
            // comes with a non-empty _pontos.
            _vista = ElementIdCompat.ValorId(v.Id);
            // This opens the retry window. Zero-point results keep retrying and logging until this
            // moment, and then give up once.
            _tentarAte = DateTime.UtcNow.AddSeconds(4);
            _diagDe = ""; _diagN = 0; _diagFim = false;
            _redesenhou = false;
            _frente = frente;
            _ultimo = "";
            try
            {
                Autodesk.Revit.DB.Color cor = app.Application.BackgroundColor;
                // An invalid or missing background colour falls back to white, so the veil always
                // has a tint.
                _corFundo = cor != null && cor.IsValid ? Color.FromRgb(cor.Red, cor.Green, cor.Blue) : Colors.White;
            }
            catch { _corFundo = Colors.White; }
            if (!_assinado)
            {
                try { app.Idling += _AoOcioso; _assinado = true; }
                catch (Exception ex) { SessaoRevisaoDV.Log("camada dos circulos: Idling: " + ex.Message); }
            }
            try { _Atualizar(app.ActiveUIDocument); }
            catch (Exception ex) { SessaoRevisaoDV.Log("camada dos circulos: " + ex.Message); }
            return ps.Count;
        }

        /// <summary>Pede o veu; começa já se a camada está visível.</summary>
        public static void PedirVeu() { _veuPedido = true; if (_w != null && _w.IsVisible) _ComecarVeu(); }
        /// <summary>
        /// This drops any pending request as well as the running fade, so the next show does not
        /// start the veil.
        /// </summary>
        public static void PararVeu() { _veuPedido = false; _PararVeu(); }

        public static void Limpar()
        {
            _vista = -1;
            _pontos = new List<XYZ>();
            _ehSeta = new List<bool>();
            _ultimo = "";
            _veuPedido = false;
            _PararVeu();
            try { if (_w != null) _w.Hide(); }
            catch { }
        }

        // ------------------------------------------------------------------ a posição na tela de um ponto 3D

        private static void _AoOcioso(object sender, IdlingEventArgs e)
        {
            UIApplication app = sender as UIApplication;
            // _vista is -1 only after Limpar, or before the first Mostrar. The handler then
            // removes itself, so an idle layer costs nothing.
            if (_vista < 0)
            {
                // a camada saiu da tela (Limpar): desfaz a assinatura
                try { if (app != null && _assinado) { app.Idling -= _AoOcioso; _assinado = false; } }
                catch { }
                return;
            }
            try { _Atualizar(app != null ? app.ActiveUIDocument : null); }
            catch { }
            // Enquanto a marca ainda não apareceu e o prazo não acabou, pede outro ciclo de ocioso sem espera.
            try
            {
                // The extra Idling cycle is only asked for while nothing is on screen and the
                // deadline has not passed. After a mark is drawn, or after 4 s, Idling goes back
                // to its normal pace.
                if (_ultimo == "" && DateTime.UtcNow < _tentarAte && e != null) e.SetRaiseWithoutDelay();
            }
            catch { }
        }

        /// <summary>A faixa entre dois valores, para o log.</summary>
        private static string _Faixa(double a, double b)
        {
            System.Globalization.CultureInfo g = System.Globalization.CultureInfo.InvariantCulture;
            return Math.Min(a, b).ToString("0.00", g) + ".." + Math.Max(a, b).ToString("0.00", g);
        }

        /// <summary>Esconde a camada e esquece o que estava desenhado.</summary>
        private static void _Esconder()
        {
            _ultimo = "";
            try { if (_w != null && _w.IsVisible) _w.Hide(); }
            catch { }
        }

        private static void _Atualizar(UIDocument uidoc)
        {
            if (_vista < 0 || uidoc == null) { _Esconder(); return; }
            View av = uidoc.ActiveView;
            if (av == null || ElementIdCompat.ValorId(av.Id) != _vista) { _Esconder(); return; }
            // Vista 3D em perspectiva: sem marca.
            View3D v3 = av as View3D;
            if (v3 != null && v3.IsPerspective) { _Esconder(); return; }
            // Janela do Revit MINIMIZADA: a camada não aparece.
            IntPtr jr = SessaoRevisaoDV.JanelaRevit;
            if (jr != IntPtr.Zero && IsIconic(jr)) { _Esconder(); return; }
            // Para cada janela aberta da vista, traduz os pontos pelos cantos do zoom para pixels da janela;
            // fica a janela que mostra mais pontos.
            XYZ dirDir = av.RightDirection, dirCima = av.UpDirection;
            List<Point> naTela = null;
            List<bool> marcaSeta = null;
            int melL=0,melT=0,melW=0,melH=0;
            int nViews = 0;
            string saida = null; double diagU0 = double.NaN, diagV0 = double.NaN; string diagEnq = null;
            foreach (UIView uiv in uidoc.GetOpenUIViews())
            {
                // Only the open windows of the active view are used. Other views can share the
                // document but have different framing.
                if (uiv.ViewId != av.Id) continue;
                nViews++;
                Autodesk.Revit.DB.Rectangle rj = uiv.GetWindowRectangle();
                IList<XYZ> cantos = uiv.GetZoomCorners();
                if (cantos == null || cantos.Count < 2) continue;
                int jl = rj.Left, jt = rj.Top, jw = rj.Right - rj.Left, jh = rj.Bottom - rj.Top;
                // Open views smaller than 40 px on either side are skipped and never chosen.
                if (jw < 40 || jh < 40) continue;
                XYZ c1 = cantos[0], c2 = cantos[1];
                XYZ dz = c2 - c1;
                double u1 = dz.DotProduct(dirDir), v1 = dz.DotProduct(dirCima);
                // enquadração sem extensão num dos eixos da tela: nao ha como traduzir ponto nenhum
                if (Math.Abs(u1) < 1e-9 || Math.Abs(v1) < 1e-9) continue;
                if (diagEnq == null)
                    diagEnq = _Faixa(c1.DotProduct(dirDir), c2.DotProduct(dirDir)) + " x " + _Faixa(c1.DotProduct(dirCima), c2.DotProduct(dirCima));
                List<Point> ponto = new List<Point>();
                List<bool> marcaSetaJanela = new List<bool>();
                for (int i = 0; i < _pontos.Count; i++)
                {
                    XYZ dp = _pontos[i] - c1;
                    // Normalise the offset against the zoom diagonal, so 0..1 on each axis spans
                    // the window. For example, a point halfway across to the right gives u = 0.5,
                    // which is x = 400 px in an 800 px wide window.
                    double u = dp.DotProduct(dirDir) / u1;
                    double v = dp.DotProduct(dirCima) / v1;
                    // Only the first point of the first usable window is kept, so the log can show
                    // where that point fell relative to 0..1.
                    if (double.IsNaN(diagU0) && ponto.Count == 0) { diagU0 = u; diagV0 = v; } // o 1o ponto, no diagnostico: "fora da janela" tem que dizer POR QUE
                    // Points up to 5% beyond any edge are still kept, so a conflict sitting right
                    // on the border keeps its circle, even if the circle is partly cut off.
                    if (u < -0.05 || u > 1.05 || v < -0.05 || v > 1.05) continue;
                    // Screen y grows downward while the view's up axis grows upward, so v is
                    // flipped. With jh = 600, v = 0.25 lands at y = 0.75 × 600 = 450 px.
                    ponto.Add(new Point(u * jw, (1 - v) * jh));
                    marcaSetaJanela.Add(i < _ehSeta.Count && _ehSeta[i]);
                }
                // The test is strictly greater, so on a tie the first open window of the view
                // wins. A window with zero points still takes the slot when none was chosen
                // before, so that the zero-of-N case below can be told apart from the case with no
                // usable window.
                if (naTela == null || ponto.Count > naTela.Count)
                {
                    naTela = ponto;
                    marcaSeta = marcaSetaJanela;
                    melL = jl; melT = jt; melW = jw; melH = jh;
                    // This key holds the window rectangle plus both zoom corners. If the same key
                    // comes back, the view has not been panned, zoomed or moved, so nothing has to
                    // be drawn again.
                    saida = melL + "," + melT + "," + melW + "," + melH + "|"
                        + c1.X.ToString("F6", System.Globalization.CultureInfo.InvariantCulture) + "," + c1.Y.ToString("F6", System.Globalization.CultureInfo.InvariantCulture) + "," + c1.Z.ToString("F6", System.Globalization.CultureInfo.InvariantCulture) + "|"
                        + c2.X.ToString("F6", System.Globalization.CultureInfo.InvariantCulture) + "," + c2.Y.ToString("F6", System.Globalization.CultureInfo.InvariantCulture) + "," + c2.Z.ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            if (naTela == null) { _Esconder(); return; }
            // This is called on every Idling cycle, so it returns early while the key is unchanged
            // and the layer is showing. Without it the canvas would be rebuilt constantly.
            if (saida == _ultimo && _w != null && _w.IsVisible) return;
            if (naTela.Count == 0 && _pontos.Count > 0)
            {
                // Nenhum ponto caiu na janela: loga (no máximo duas vezes, só quando a enquadração muda) e tenta de novo.
                if (_diagDe != saida && _diagN < 2)
                {
                    _diagN++;
                    _diagDe = saida;
                    SessaoRevisaoDV.Log("camada: 0 de " + _pontos.Count + " circulo(s) na tela da vista " + _vista + " (" + av.ViewType + ", " + nViews + " janela(s) dela; 1o ponto em "
                        + diagU0.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " x " + diagV0.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                        + " da tela, 0..1 = dentro) - tenta de novo");
                }
                // PRAZO ACABOU com 0 de N: diz a faixa dos pontos e a do que a janela enxergou da vista. Uma vez só.
                if (DateTime.UtcNow >= _tentarAte && !_diagFim)
                {
                    _diagFim = true;
                    // These are the ranges of the points along the view's right and up axes, in
                    // model feet. They are compared in the log with the framing range in diagEnq.
                    double uMin = double.MaxValue, uMax = double.MinValue, vMin = double.MaxValue, vMax = double.MinValue;
                    foreach (XYZ p in _pontos)
                    {
                        double pu = p.DotProduct(dirDir), pv = p.DotProduct(dirCima);
                        uMin = Math.Min(uMin, pu); uMax = Math.Max(uMax, pu);
                        vMin = Math.Min(vMin, pv); vMax = Math.Max(vMax, pv);
                    }
                    SessaoRevisaoDV.Log("camada: prazo de novas tentativas acabou com 0 de " + _pontos.Count + " circulo(s) na tela da vista " + _vista
                        + " - nada desenhado | tela (pes, R x U) " + (diagEnq ?? "?") + " | pontos " + _Faixa(uMin, uMax) + " x " + _Faixa(vMin, vMax));
                }
                _Esconder();
                // The active view is refreshed at most once per Mostrar. Zoom corners may not be
                // current yet, and a refresh can bring them up to date for the next Idling pass.
                if (!_redesenhou)
                {
                    _redesenhou = true;
                    try { uidoc.RefreshActiveView(); } catch { }
                }
                // Prazo acabou sem nada na tela: o veu não é mais pedido.
                if (DateTime.UtcNow >= _tentarAte) _veuPedido = false;
                return;
            }
            // Clearing _diagDe after logging the recovery means a later zero-of-N episode logs
            // again.
            if (_diagDe != "" && naTela.Count > 0) { SessaoRevisaoDV.Log("camada: " + naTela.Count + " de " + _pontos.Count + " circulo(s) na tela da vista " + _vista + " na nova tentativa"); _diagDe = ""; }
            _Desenhar(melL, melT, melW, melH, naTela, marcaSeta);
            _ultimo = saida;
        }

        // ------------------------------------------------------------------ a tela: um círculo em cada ponto

        private static void _Desenhar(int L, int T, int W, int H, List<Point> naTela, List<bool> seta = null)
        {
            // Pixels físicos para DIP, pelo DPI da janela da frente.
            Matrix dpi = DestaqueConflitosDV.PixelParaDip(_HwndDaFrente());
            // Window coordinates are physical pixels and WPF uses DIP. At 150% scaling fx is about
            // 0.667, so 1200 px becomes 800 DIP.
            double fx = dpi.M11, fy = dpi.M22;
            if (_w == null) _Criar();
            _w.Left = L * fx; _w.Top = T * fy;
            _w.Width = W * fx; _w.Height = H * fy;
            _tela.Width = W * fx; _tela.Height = H * fy;
            _tela.Children.Clear();
            // O Path do veu: o retangulo da tela com um furo redondo em cada ponto.
            GeometryGroup topo = new GeometryGroup { FillRule = FillRule.Nonzero };
            foreach (Point ponto in naTela)
                topo.Children.Add(new EllipseGeometry(new Point(ponto.X * fx, ponto.Y * fy), RAIO_FURO_PX * fx, RAIO_FURO_PX * fy));
            Path fundoEscuro = new Path
            {
                IsHitTestVisible = false,
                Fill = new SolidColorBrush(Color.FromArgb(
                    (byte)Math.Round(ALFA_VEU * 255), _corFundo.R, _corFundo.G, _corFundo.B)),
                Data = new CombinedGeometry(GeometryCombineMode.Exclude,
                    new RectangleGeometry(new Rect(0, 0, W * fx, H * fy)), topo),
                Opacity = _tmVeu != null ? _veuOpacidade : 0
            };
            _veu = fundoEscuro;
            // The veil is added before the circles, so it is drawn underneath them. _ComecarVeu
            // relies on it being exactly one child.
            _tela.Children.Add(_veu);
            double dFim = DIAMETRO_PX * fx, grossaFim = TRACO_PX * fx;
            for (int i = 0; i < naTela.Count; i++)
            {
                Point ponto = naTela[i];
                bool sSeta = seta != null && i < seta.Count && seta[i];
                Ellipse circ = new Ellipse
                {
                    Width = dFim,
                    Height = dFim,
                    Stroke = sSeta ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.StatusErroTextoBrush,
                    StrokeThickness = grossaFim,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(circ, ponto.X * fx - dFim / 2.0);
                Canvas.SetTop(circ, ponto.Y * fy - dFim / 2.0);
                _tela.Children.Add(circ);
            }
            bool novoEmpoderado = false;
            // The veil starts only when the window goes from hidden to shown. Redraws while it is
            // already visible do not restart it.
            if (!_w.IsVisible) { try { _w.Show(); novoEmpoderado = true; } catch { } }
            _Atras();
            if (novoEmpoderado && _veuPedido) _ComecarVeu();
        }

        /// <summary>A janelinha dos círculos: sem borda, sem barra de título, sem barra de tarefas, e COM o estilo estendido
        /// que faz o mouse atravessá-la (transparente) e que mantém ela fora do foco (não ativável).</summary>
        private static void _Criar()
        {
            // o fundo da tela da camada: transparente fora do que for desenhado.
            Canvas tela = new Canvas { IsHitTestVisible = false, Background = Brushes.Transparent };
            _tela = tela;
            Window w = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                ShowActivated = false,
                ResizeMode = ResizeMode.NoResize,
                Topmost = false,
                Focusable = false,
                IsHitTestVisible = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Title = "RaltaTix — Indicação de conflitos",
                Content = _tela
            };
            try
            {
                IntPtr dono = SessaoRevisaoDV.JanelaRevit;
                if (dono == IntPtr.Zero) dono = Artemis.FrontEnd.Shared.DonoRevit.Principal();
                // Having Revit as owner keeps the layer with Revit, for example when Revit is
                // minimised or activated.
                if (dono != IntPtr.Zero) new WindowInteropHelper(w).Owner = dono;
            }
            catch { }
            w.SourceInitialized += (s, e) =>
            {
                try
                {
                    IntPtr h = new WindowInteropHelper(w).Handle;
                    // The existing extended style is OR'ed, so the bits WPF set are kept. This
                    // runs in SourceInitialized because the HWND exists only from that point.
                    SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
                }
                catch { }
            };
            _w = w;
        }

        /// <summary>A janela da frente, para a camada ficar logo atrás dela (ver _Atras).</summary>
        private static IntPtr _HwndDaFrente()
        {
            try { Func<IntPtr> f = _frente; return f != null ? f() : IntPtr.Zero; }
            catch { return IntPtr.Zero; }
        }

        /// <summary>Põe a camada logo abaixo da janela da frente, em vez de trazê-la à frente de tudo.</summary>
        private static void _Atras()
        {
            try
            {
                if (_w == null) return;
                IntPtr hw = new WindowInteropHelper(_w).Handle;
                IntPtr frente = _HwndDaFrente();
                if (hw != IntPtr.Zero && frente != IntPtr.Zero)
                    SetWindowPos(hw, frente, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
            }
            catch { }
        }

        // ------------------------------------------------------------------ o veu aparece e some

        /// <summary>O veu da camada dos circulos: ENTRA, FICA e SAI em tempos fixos; os circulos ficam por cima dele.</summary>
        private static void _ComecarVeu()
        {
            // The request is used up here, so a later show does not start a second fade.
            _veuPedido = false;
            _PararVeu();
            // _Atras roda uma vez no primeiro quadro do veu.
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            // At Render priority and 15 ms, the fade gets roughly 60 updates per second. The real
            // phase comes from the stopwatch, not from counting ticks.
            DispatcherTimer tm = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(15) };
            _tmVeu = tm;
            bool primeiro = true;
            tm.Tick += (s, e) =>
            {
                // A newer timer replaced this one, or _PararVeu cleared it. This stale timer then
                // stops itself instead of fighting over the opacity.
                if (!ReferenceEquals(_tmVeu, tm)) { tm.Stop(); return; }
                if (primeiro) { primeiro = false; _Atras(); }
                double ms = sw.Elapsed.TotalMilliseconds;
                // Fase: entra (0-180 ms) -> fica fixo (180-1480 ms) -> sai (1480-2180 ms)
                if (ms < ENTRA_MS) _veuOpacidade = _Suave(ms / ENTRA_MS);
                else if (ms < ENTRA_MS + FICA_MS) _veuOpacidade = 1.0;
                else if (ms < ENTRA_MS + FICA_MS + SAI_MS) _veuOpacidade = 1.0 - _Suave((ms - ENTRA_MS - FICA_MS) / SAI_MS);
                else { _PararVeu(); return; }
                // The stored opacity is kept even when _veu is null, so a Path built later by
                // _Desenhar can pick it up.
                try { if (_veu != null) _veu.Opacity = _veuOpacidade; } catch { }
            };
            tm.Start();
            // Minus one leaves out the veil Path, so the count is circles only.
            SessaoRevisaoDV.Log("fundo opaco na camada: " + (_tela != null ? _tela.Children.Count - 1 : 0) + " circulo(s) na tela");
        }

        private static void _PararVeu()
        {
            try { if (_tmVeu != null) _tmVeu.Stop(); }
            catch { }
            _tmVeu = null;
            _veuOpacidade = 0;
            try { if (_veu != null) _veu.Opacity = 0; }
            catch { }
        }

        /// <summary>A curva do veu: devagar no começo e no fim.</summary>
        private static double _Suave(double k)
        {
            // Clamping keeps a late tick (ms slightly past a phase end) from overshooting 1.
            k = Math.Max(0, Math.Min(1, k));
            // This is the smoothstep curve: 0 at k = 0, 1 at k = 1, with zero slope at both ends.
            // For example, k = 0.25 gives 0.15625 and k = 0.5 gives 0.5.
            return k * k * (3 - 2 * k);
        }
    }
}
