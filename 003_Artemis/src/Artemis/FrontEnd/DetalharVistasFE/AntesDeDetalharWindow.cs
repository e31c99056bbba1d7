/*
 * Shows a modal choice dialog before a detailing batch. In it the user decides, per linked file,
 * whether to tag and whether to enumerate, and, per group, whether to ungroup and whether to
 * enumerate. The choices live in four sets of ids. After every toggle the whole list is rebuilt
 * from those sets, so what is on screen always comes from their current contents. Perguntar builds
 * the window, shows it modally and, only on confirm, copies the sets into the shared static
 * EscolhasDoLote. While it is open, a 500 ms timer and the Deactivated event use user32 calls to
 * pull the dialog back in front of the loading screen or host window, or to flash the host window
 * otherwise. These events are counted into a telemetry string that is published after the dialog
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    /// <summary>
    /// One instance serves one Perguntar call. The four id sets start empty, so every toggle begins
    /// switched off.
    /// </summary>
    internal class AntesDeDetalharWindow : Window
    {
        /// <summary>
        /// Fixed width of both toggle columns. _Colunas uses it for the card header and for every
        /// row alike, so the column titles sit exactly above their toggles.
        /// </summary>
        private const double COL = 104;

        /// <summary>
        /// Never null after the constructor. Whether each list is empty decides which cards, banner
        /// text and tour steps appear.
        /// </summary>
        private readonly List<Artemis.Shared.EscolhasDoLote.ItemVinculo> _vinculos;
        private readonly List<Artemis.Shared.EscolhasDoLote.ItemGrupo> _grupos;
        /// <summary>
        /// Ids of links to tag. _ve stays a subset of this set: turning tagging off also removes
        /// the id from _ve, and the enumerate toggle only accepts clicks while tagging is on.
        /// </summary>
        private readonly HashSet<long> _vt = new HashSet<long>();
        /// <summary>
        /// Ids of links whose file will receive numbers. Items enter it only through
        /// _AlternarEnumVinculo, after a confirmation.
        /// </summary>
        private readonly HashSet<long> _ve = new HashSet<long>();
        /// <summary>
        /// Ids of groups to ungroup. This set is independent of _ge, but leaving a group enumerated
        /// without ungrouping it needs confirmation.
        /// </summary>
        private readonly HashSet<long> _gd = new HashSet<long>();
        /// <summary>
        /// Ids of groups to enumerate. Adding a group that is not in _gd goes through
        /// _LigarEnumGrupos and its confirmation.
        /// </summary>
        private readonly HashSet<long> _ge = new HashSet<long>();
        /// <summary>
        /// Content of the scroll viewer. _Montar clears and refills it, so nothing else should keep
        /// references to its children.
        /// </summary>
        private readonly StackPanel _lista = new StackPanel();
        /// <summary>
        /// A single help popup shared by every column "?" button. _IniciarTour closes it before the
        /// tour opens.
        /// </summary>
        private readonly AjudaPopup _ajuda = new AjudaPopup();
        // Colunas do último card montado, usadas como alvos do tour.
        private readonly List<FrameworkElement> _ultimasCols = new List<FrameworkElement>();
        /// <summary>
        /// Set only by the Detalhar button. Cancel, Escape and closing the window leave it false,
        /// and Perguntar then discards the choices.
        /// </summary>
        public bool Confirmado;

        // Alvos do tour.
        private FrameworkElement _cardVinc;
        /// <summary>
        /// Tour targets are reassigned by each _Montar run and set to null when their card is
        /// absent. The tour steps read them through lambdas, so they get the element of the latest
        /// rebuild.
        /// </summary>
        private FrameworkElement _cardGrup;
        private FrameworkElement _colTaggear;
        private FrameworkElement _colEnVinc;
        private FrameworkElement _colDesag;
        private FrameworkElement _colEnGrupo;
        private FrameworkElement _linTodos;
        /// <summary>
        /// Set by _Card to the border it just built; _Montar copies it at once because the next
        /// card overwrites it.
        /// </summary>
        private Border _ultimoCard;
        /// <summary>
        /// Footer border. Its top line is shown only while the list overflows, as the ScrollChanged
        /// handler decides.
        /// </summary>
        private Border _rodBd;

        /// <summary>
        /// Builds the fixed frame once: a header, the banner, the scrolling list and the footer.
        /// Only the list contents are rebuilt later, by _Montar. A null argument becomes an empty
        /// list.
        /// </summary>
        internal AntesDeDetalharWindow(List<Artemis.Shared.EscolhasDoLote.ItemVinculo> vinculos, List<Artemis.Shared.EscolhasDoLote.ItemGrupo> grupos)
        {
            _vinculos = vinculos ?? new List<Artemis.Shared.EscolhasDoLote.ItemVinculo>();
            _grupos = grupos ?? new List<Artemis.Shared.EscolhasDoLote.ItemGrupo>();

            Title = "Antes de detalhar";
            Width = 664;
            // The width is fixed and the height follows the content, capped in practice by the
            // scroll viewer's MaxHeight of 520.
            SizeToContent = SizeToContent.Height;
            // With no system frame, a transparent background and transparency allowed, the only
            // visible surface is the rounded fundo border with its shadow. Its 12-unit margin
            // leaves room for the shadow to draw.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI, Arial");
            // Medidas e texto alinhados ao pixel: bordas e quinas do header não caem entre dois pixels de tela.
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
            // Os estilos usados aqui são aplicados por FindResource buscando a partir da janela;
            // sem isso caem nos padrões do WPF.
            try { Resources.MergedDictionaries.Add((ResourceDictionary)System.Windows.Markup.XamlReader.Parse("<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>" + Artemis.FrontEnd.Shared.ArtemisStyles.AplicarTema(Artemis.FrontEnd.Shared.ArtemisStyles.ResourcesXaml) + "</ResourceDictionary>")); } catch { }

            // Escape closes without setting Confirmado, so it behaves like Cancelar.
            KeyDown += (s, e) => { if (e.Key == Key.Escape) Close(); };

            var fundo = new Border
            {
                Background = Artemis.FrontEnd.Shared.ArtemisTheme.FundoConteudoBrush,
                BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Margin = new Thickness(12),
                Effect = new DropShadowEffect { Color = Colors.Black, ShadowDepth = 2, BlurRadius = 24, Opacity = Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? 0.55 : 0.22 },
            };
            Content = fundo;

            // Four auto-height rows: header, banner, scroll list and footer.
            var raiz = new Grid();
            raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // O cabeçalho azul é maciço e encostava nos cantos: o arredondamento vai como recorte,
            // refeito a cada mudança de tamanho.
            raiz.SizeChanged += (s, e) => { try { raiz.Clip = new RectangleGeometry(new Rect(0, 0, raiz.ActualWidth, raiz.ActualHeight), 13, 13); } catch { } };
            fundo.Child = raiz;

            // Cabeçalho
            var cab = new Border { Background = _Br("#1E3A6A"), Padding = new Thickness(20, 14, 20, 14), Cursor = Cursors.SizeAll };
            // DragMove throws when the left button is no longer down, hence the empty catch.
            cab.MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
            var cabPainel = new DockPanel { LastChildFill = true };
            // The header "?" always starts the tour at the first step.
            var tourCab = EstiloAntes.BotaoAjuda(Brushes.White, 22, "Ver o tour desta janela", () => _IniciarTour(0));
            DockPanel.SetDock(tourCab, Dock.Right);
            cabPainel.Children.Add(tourCab);
            cabPainel.Children.Add(new TextBlock { Text = "Antes de detalhar", Foreground = Brushes.White, FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            cab.Child = cabPainel;
            Grid.SetRow(cab, 0);
            raiz.Children.Add(cab);

            // Borda âmbar: aviso de atenção. Fundo cream, sem scrim nem sombra.
            var faixa = _FaixaDeAtencao();
            Grid.SetRow(faixa, 1);
            raiz.Children.Add(faixa);

            // Rolagem com barra fina em vez da barra pesada do tema; a barra some sozinha quando o conteúdo cabe
            var sc = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 520, Padding = new Thickness(16, 14, 16, 2), Content = _lista };
            // A style keyed by the ScrollBar type inside the viewer's own resources applies
            // implicitly to this viewer's bars only.
            try { sc.Resources.Add(typeof(System.Windows.Controls.Primitives.ScrollBar), _EstiloBarra()); } catch { }
            // Shows the footer's top line only when the content is taller than the viewport by
            // more than one unit. For example, an extent of 600 and a viewport of 520 shows the
            // line, while 520.5 against 520 keeps it transparent, so layout rounding does not make
            // it flicker.
            sc.ScrollChanged += (s, e) => { try { if (_rodBd != null) _rodBd.BorderBrush = sc.ExtentHeight > sc.ViewportHeight + 1.0 ? Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush : Brushes.Transparent; } catch { } };
            Grid.SetRow(sc, 2);
            raiz.Children.Add(sc);

            // Rodapé
            var rod = new DockPanel { Margin = new Thickness(16, 12, 16, 14), LastChildFill = false };
            var cancelar = _Botao("Cancelar", "BtnPillOutline");
            cancelar.Click += (s, e) => Close();
            DockPanel.SetDock(cancelar, Dock.Left);
            rod.Children.Add(cancelar);
            var detalhar = _Botao("Detalhar", "BtnPillPrimary");
            // Confirmado is set before Close so that Perguntar reads true after ShowDialog
            // returns.
            detalhar.Click += (s, e) => { Confirmado = true; Close(); };
            DockPanel.SetDock(detalhar, Dock.Right);
            rod.Children.Add(detalhar);
            // Starts transparent; the ScrollChanged handler above switches the brush.
            _rodBd = new Border { BorderThickness = new Thickness(0, 1, 0, 0), BorderBrush = Brushes.Transparent, Child = rod };
            Grid.SetRow(_rodBd, 3);
            raiz.Children.Add(_rodBd);

            // Fills the list from the still empty sets, so every toggle starts as "Não".
            _Montar();

            // Deferred at Background priority so the foreground window has settled before
            // _ConferirFrente inspects it. The true argument makes it count the deactivation.
            Deactivated += (s, e) => { try { Dispatcher.BeginInvoke(new Action(() => _ConferirFrente(true)), System.Windows.Threading.DispatcherPriority.Background); } catch { } };
            // Stops the guard timer and any flashing before the window goes away, so no tick runs
            // against a closed window.
            Closing += (s, e) => _PararGuarda();
            // _AoAbrir runs on each ContentRendered, but _ofertou makes the tour offer happen only
            // once. ApplicationIdle lets the window finish its first paint before the offer dialog
            // opens.
            ContentRendered += (s, e) => { _AoAbrir(); if (_ofertou) return; _ofertou = true; Dispatcher.BeginInvoke(new Action(_Ofertar), System.Windows.Threading.DispatcherPriority.ApplicationIdle); };
        }

        /// <summary>
        /// Picks the banner text from the two counts: both present gives the combined text, only
        /// links gives the links text, and any other case gives the groups text, including when
        /// both lists are empty.
        /// </summary>
        internal string TextoDaFaixa()
        {
            if (_vinculos.Count > 0 && _grupos.Count > 0) return "Estas vistas têm vínculos e grupos. Escolha o que fazer antes de detalhar.";
            if (_vinculos.Count > 0) return "Estas vistas têm vínculos com tubulação. Escolha o que fazer antes de detalhar.";
            return "Estas vistas têm grupos. Escolha o que fazer antes de detalhar.";
        }

        // Ícone de alerta (triângulo com "!").
        private const string ICONE_ALERTA = "M 12,3 L 22,21 L 2,21 Z M 12,10 L 12,15 M 12,18 L 12,18.2";

        // Faixa de atenção acima da lista: fundo cream com borda âmbar. Sem scrim,
        // sem sombra: é um aviso, não um modal.
        private Border _FaixaDeAtencao()
        {
            // Computed once in the constructor; _Montar does not rebuild the banner.
            var t = TextoDaFaixa();
            var grade = new Grid();
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Stretch None draws the icon geometry at its own 24-unit coordinates instead of
            // scaling it to the box.
            var icone = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(ICONE_ALERTA),
                Stroke = Artemis.FrontEnd.Shared.ArtemisTheme.AvisoTextoBrush,
                StrokeThickness = 1.7,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Width = 24,
                Height = 24,
                Stretch = Stretch.None,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
            };
            grade.Children.Add(icone);
            // Long texts are trimmed with an ellipsis, and the full text stays in the tooltip.
            var texto = new TextBlock
            {
                Text = t,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.AvisoTextoBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = t,
            };
            Grid.SetColumn(texto, 1);
            grade.Children.Add(texto);
            return new Border
            {
                Background = Artemis.FrontEnd.Shared.ArtemisTheme.AvisoFundoBrush,
                BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.AvisoTextoBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(16, 14, 16, 0),
                Padding = new Thickness(12, 8, 14, 8),
                Child = grade,
            };
        }

        // O que a janela viu ao abrir e como fechou, para a linha do tempo do detalhamento.
        public static string UltimaTelemetria { get; private set; }

        /// <summary>
        /// IntPtr.Zero before the window has a native handle or on failure. Callers treat zero as
        /// "nothing to do".
        /// </summary>
        private IntPtr _Hwnd()
        {
            try { return new System.Windows.Interop.WindowInteropHelper(this).Handle; } catch { return IntPtr.Zero; }
        }

        // A janela principal do Revit.
        private static IntPtr _Revit()
        {
            // The main window handle of the current process, which hosts this add-in. It is zero
            // when there is none or on failure.
            try { return System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; } catch { return IntPtr.Zero; }
        }

        /// <summary>
        /// Guards the tour offer so repeated ContentRendered events do not show it again.
        /// </summary>
        private bool _ofertou;
        // Aviso de Enumerar sem desagrupar.
        private const string AVISO_GRUPO = "As cópias continuam agrupadas, e cada uma recebe seu próprio número. Em conexões, acessórios e peças, Comentários não é gravado. Se a tag ler esse parâmetro, o plugin cria uma cópia da família de tag, com “(grupo)” no nome, e troca só as tags dessas peças. A família original não muda.";

        /// <summary>
        /// Static switch. When true, the window never pulls itself forward, the guard timer is not
        /// started, _ConferirFrente returns right after counting, and the telemetry line gets a
        /// marker.
        /// </summary>
        internal static bool SemAtivar;
        /// <summary>
        /// Handle of the caller's loading screen. Zero means there is none, and the code shows "-"
        /// in telemetry and skips the z-order work.
        /// </summary>
        private nint _hTela = System.IntPtr.Zero;
        /// <summary>
        /// Exists only between _AoAbrir and _PararGuarda, and only when SemAtivar is false.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _guarda;
        /// <summary>
        /// Counters reported by _Telemetria: times pulled back to the front, deactivations, and
        /// times the host flash was started.
        /// </summary>
        private int _voltas, _desativacoes, _piscadas;
        /// <summary>
        /// True while a flash started by _Piscar is running, so ticks do not restart it every 500
        /// ms.
        /// </summary>
        private bool _piscando;
        /// <summary>
        /// MinValue makes the first comparison in _ConferirFrente pass the 800 ms throttle.
        /// </summary>
        private DateTime _ultimaVolta = DateTime.MinValue;

        /// <summary>
        /// The dialog currently inside ShowDialog, or null. It is read by TrazerAbertaParaFrente,
        /// which copies it to a local and marshals its work through the window's Dispatcher.
        /// </summary>
        private static volatile AntesDeDetalharWindow _aberta;

        /// <summary>
        /// Kept as is when _AoAbrir never records an opening, so telemetry still says that the
        /// window was never painted.
        /// </summary>
        private string _abertura = "nao chegou a pintar";

        // Quantas vezes a tela pediu esta janela para a frente.
        private int _pedidosDaTela;
        /// <summary>
        /// Starts at construction, so the time reported by _Telemetria covers everything up to the
        /// close in Perguntar.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _relogio = System.Diagnostics.Stopwatch.StartNew();

        // Estado por extenso de uma linha de grupo.
        internal static string EstadoDoGrupo(bool desagrupar, bool enumerar)
        {
            // Ungrouping takes precedence: with both flags on, the row describes ungrouping.
            if (desagrupar) return "Desfaz o grupo em todas as cópias; cada peça fica solta.";
            if (enumerar) return "Cada cópia recebe seu número onde o Revit deixa.";
            return "Fica como está: as tags saem e as peças não mudam.";
        }

        // Estado por extenso de uma linha de vínculo.
        internal static string EstadoDoVinculo(bool taggear, bool enumerar)
        {
            // Tagging off takes precedence over enumerating, matching the disabled enumerate
            // toggle.
            if (!taggear) return "As peças deste vínculo ficam sem tag.";
            if (enumerar) return "Lança as tags e grava o número de cada peça no vínculo.";
            return "Lança as tags; o arquivo do vínculo não muda.";
        }

        /// <summary>
        /// Same dialog without a loading screen handle, so _hTela stays zero.
        /// </summary>
        public static bool Perguntar(Window dono, List<Artemis.Shared.EscolhasDoLote.ItemVinculo> vinculos, List<Artemis.Shared.EscolhasDoLote.ItemGrupo> grupos)
        {
            return Perguntar(dono, vinculos, grupos, IntPtr.Zero);
        }

        // Ao confirmar, as escolhas vão para o estado estático que o Assistente lê; se o usuário
        // cancelar, nada muda.
        public static bool Perguntar(Window dono, List<Artemis.Shared.EscolhasDoLote.ItemVinculo> vinculos, List<Artemis.Shared.EscolhasDoLote.ItemGrupo> grupos, nint hTela)
        {
            // Cleared first so that, if construction throws, no telemetry from an earlier dialog
            // remains.
            UltimaTelemetria = null;
            var a = new AntesDeDetalharWindow(vinculos, grupos);
            // Must be set before ShowDialog, because _AoAbrir reads it on ContentRendered.
            a._hTela = hTela;
            // Só vira dono do diálogo se o dono já estiver na tela; senão centraliza no Revit.
            if (dono != null && dono.IsVisible)
            {
                a.Owner = dono;
                a.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                try { Artemis.FrontEnd.Shared.RevitWindowCentering.CentralizarNoRevit(a); } catch { }
            }
            // Published before ShowDialog so callers can ask for it to come to the front while it
            // blocks.
            _aberta = a;
            // Sem dono WPF, pendura o diálogo na janela principal do Revit.
            try { var hb = new System.Windows.Interop.WindowInteropHelper(a); if (a.Owner == null && hb.Owner == IntPtr.Zero) hb.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; } catch { }
            try
            {
                // Blocks until the window closes through any path.
                a.ShowDialog();
            }
            finally
            {
                // In finally so the static reference and telemetry are updated even if ShowDialog
                // throws.
                _aberta = null;
                try { UltimaTelemetria = a._Telemetria(); } catch { }
            }
            // Cancel, Escape or a plain close returns false and leaves the shared static state
            // exactly as it was.
            if (!a.Confirmado) return false;
            // Grava o que foi confirmado no estado estático lido pelo Assistente.
            Artemis.Shared.EscolhasDoLote.Limpar();
            Artemis.Shared.EscolhasDoLote.Ativas = true;
            Artemis.Shared.EscolhasDoLote.VinculosTaggear.UnionWith(a._vt);
            Artemis.Shared.EscolhasDoLote.VinculosEnumerar.UnionWith(a._ve);
            Artemis.Shared.EscolhasDoLote.GruposDesagrupar.UnionWith(a._gd);
            Artemis.Shared.EscolhasDoLote.GruposEnumerar.UnionWith(a._ge);
            return true;
        }

        // Ativa esta janela e, se houver tela de carregamento, a põe logo abaixo dela.
        private void _TrazerParaFrente()
        {
            // No native handle yet means nothing can be ordered, so it returns.
            var h = _Hwnd();
            if (h == System.IntPtr.Zero) return;
            try { Activate(); } catch { }
            try
            {
                // IsWindow drops a stale handle. SetWindowPos with this window as the insert-after
                // handle puts the loading screen just below it in z-order without moving, sizing
                // or activating it, and the async flag keeps the call from waiting on the loading
                // screen's thread.
                if (_hTela != System.IntPtr.Zero && AntesDeDetalharWindow.NatAviso.IsWindow(_hTela))
                    AntesDeDetalharWindow.NatAviso.SetWindowPos(_hTela, h, 0, 0, 0, 0, NatAviso.SWP_NOSIZE | NatAviso.SWP_NOMOVE | NatAviso.SWP_NOACTIVATE | NatAviso.SWP_NOOWNERZORDER | NatAviso.SWP_ASYNCWINDOWPOS);
            }
            catch { }
        }

        // Ao abrir: registra onde a janela nasceu, traz para a frente e liga o timer de guarda.
        private void _AoAbrir()
        {
            try
            {
                // Records the foreground and z-order state both before and after bringing the
                // window forward, so telemetry shows whether the call changed them.
                var h = _Hwnd();
                if (h == System.IntPtr.Zero) return;
                var ant = AntesDeDetalharWindow.NatAviso.GetForegroundWindow() == h;
                // "-" means no loading screen, "SIM" means it was above this window, and "nao"
                // means it was not.
                var tela = _hTela == System.IntPtr.Zero ? "-" : _TelaAcimaDe(h) ? "SIM" : "nao";
                var onde = _Onde(h);
                if (!SemAtivar) _TrazerParaFrente();
                var dpois = AntesDeDetalharWindow.NatAviso.GetForegroundWindow() == h;
                var telaD = _hTela == System.IntPtr.Zero ? "-" : _TelaAcimaDe(h) ? "SIM" : "nao";
                _abertura = "nasceu no primeiro plano " + (ant ? "sim" : "NAO") + ", tela de carregamento acima dele " + tela + " | " + onde + " | depois de trazer: primeiro plano " + (dpois ? "sim" : "NAO") + ", tela acima " + telaD;
                // With SemAtivar the opening is only recorded; no guard timer is created.
                if (SemAtivar) return;
                // Runs on this window's Dispatcher at Background priority. Every 500 ms it calls
                // _ConferirFrente without counting a deactivation.
                _guarda = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, Dispatcher)
                {
                    Interval = TimeSpan.FromMilliseconds(500),
                };
                _guarda.Tick += (s, e) => _ConferirFrente(false);
                _guarda.Start();
            }
            catch { }
        }

        // Chamado por quem abriu o aviso para pedi-lo à frente; passa pelo Dispatcher da janela.
        public static void TrazerAbertaParaFrente()
        {
            // Local copy of the volatile field, so a close that sets it to null mid-call cannot
            // null the reference in use.
            var w = _aberta;
            if (w == null) return;
            try
            {
                // Queued on the window's own Dispatcher so the UI and z-order calls run on its
                // thread, whatever thread the caller is on.
                w.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // A hidden window is skipped and not counted as a request.
                        if (!w.IsVisible) return;
                        w._pedidosDaTela++;
                        w._TrazerParaFrente();
                    }
                    catch { }
                }));
            }
            catch { }
        }

        // Se o primeiro plano for a tela, o Revit ou um dono desta janela, volta para a frente
        // (no máximo uma vez a cada 800 ms); se for de outro processo, pisca o Revit na barra.
        private void _ConferirFrente(bool desativou)
        {
            try
            {
                // Does nothing once hidden or before a native handle exists.
                if (!IsVisible) return;
                var h = _Hwnd();
                if (h == IntPtr.Zero) return;
                // Counted before the SemAtivar check, so deactivations are reported in that mode
                // too.
                if (desativou) _desativacoes++;
                if (SemAtivar) return;
                var frente = NatAviso.GetForegroundWindow();
                // The foreground is this window or a window it owns within eight levels, such as a
                // confirmation or the tour. The dialog is effectively in front, so any flashing
                // stops.
                if (frente == h || _DonoNaCadeia(frente, h))
                {
                    _PararPiscar();
                    return;
                }
                // The foreground is the loading screen, the host main window or an owner of this
                // window, so the dialog reclaims the front, at most once per 800 ms. For example,
                // with ticks at 0, 500 and 1000 ms, only the 0 and 1000 ms ticks bring it forward.
                if (frente != IntPtr.Zero && (frente == _hTela || frente == _Revit() || _DonoNaCadeia(h, frente)))
                {
                    _PararPiscar();
                    if ((DateTime.UtcNow - _ultimaVolta).TotalMilliseconds < 800) return;
                    _ultimaVolta = DateTime.UtcNow;
                    _voltas++;
                    _TrazerParaFrente();
                    return;
                }
                // Any other foreground, including none at all, starts one taskbar flash of the
                // host. _piscando keeps later ticks from restarting it.
                if (!_piscando) _Piscar();
            }
            catch { }
        }

        // Se `dono` aparece na cadeia de donos de `h` (até 8 níveis).
        private static bool _DonoNaCadeia(IntPtr h, IntPtr dono)
        {
            // A zero handle on either side can never match.
            if (h == IntPtr.Zero || dono == IntPtr.Zero) return false;
            var atual = h;
            // Climbs at most eight owner links; a longer chain or a window with no owner gives
            // false.
            for (int i = 0; i < 8; i++)
            {
                atual = NatAviso.GetWindow(atual, NatAviso.GW_OWNER);
                if (atual == IntPtr.Zero) return false;
                if (atual == dono) return true;
            }
            return false;
        }

        // Se a tela de carregamento está acima de `h` na ordem Z.
        private bool _TelaAcimaDe(IntPtr h)
        {
            // A dead or hidden loading screen counts as not above.
            if (_hTela == IntPtr.Zero || !NatAviso.IsWindow(_hTela) || !NatAviso.IsWindowVisible(_hTela)) return false;
            var atual = h;
            // Each GW_HWNDPREV step moves one window higher in z-order, so meeting the loading
            // screen means it is above h. The walk stops at the top or after 4000 steps.
            for (int i = 0; i < 4000; i++)
            {
                atual = NatAviso.GetWindow(atual, NatAviso.GW_HWNDPREV);
                if (atual == IntPtr.Zero) return false;
                if (atual == _hTela) return true;
            }
            return false;
        }

        // Posição do aviso e da tela, monitor e topmost, para a telemetria.
        private string _Onde(IntPtr h)
        {
            // Builds a text of rectangle, monitor and topmost state; a failed GetWindowRect gives
            // "?" instead of numbers.
            NatAviso.RECT r;
            // Width and height come from the edges. For example, L 100 and R 764 give a width of
            // 664.
            var s = NatAviso.GetWindowRect(h, out r) ? "aviso em " + r.L + "," + r.T + " (" + (r.R - r.L) + "x" + (r.B - r.T) + ")" : "aviso em ?";
            var revit = _Revit();
            if (revit != IntPtr.Zero)
                s = s + ", monitor do Revit " + (NatAviso.MonitorFromWindow(h, 2) == NatAviso.MonitorFromWindow(revit, 2) ? "sim" : "NAO");
            if (_hTela != IntPtr.Zero && NatAviso.GetWindowRect(_hTela, out r))
                s = s + ", tela em " + r.L + "," + r.T + " (" + (r.R - r.L) + "x" + (r.B - r.T) + ")";
            // Index -20 reads the extended window style, where bit 8 is the topmost flag.
            s = s + ", topmost " + ((NatAviso.GetWindowLong(h, -20) & 8) != 0 ? "SIM" : "nao");
            return s;
        }

        // Pisca o Revit na barra de tarefas até ele voltar ao primeiro plano.
        private void _Piscar()
        {
            // Without a host main window there is nothing to flash.
            var revit = _Revit();
            if (revit == IntPtr.Zero) return;
            // cbSize must hold the struct size for the call to accept it. The tray flag with
            // TIMERNOFG flashes the taskbar button until the host comes to the foreground, and the
            // zero count and timeout leave the rest to the system defaults.
            var fi = new NatAviso.FLASHWINFO { cbSize = (uint)Marshal.SizeOf(typeof(NatAviso.FLASHWINFO)), hwnd = revit, dwFlags = NatAviso.FLASHW_TRAY | NatAviso.FLASHW_TIMERNOFG, uCount = 0, dwTimeout = 0 };
            try
            {
                NatAviso.FlashWindowEx(ref fi);
                // Set only after the call returns, so a failed call leaves the next tick free to
                // try again.
                _piscando = true;
                _piscadas++;
            }
            catch { }
        }

        private void _PararPiscar()
        {
            // Only a flash this window started is stopped, so a host flash it did not start is
            // left alone.
            if (!_piscando) return;
            _piscando = false;
            var revit = _Revit();
            if (revit == IntPtr.Zero) return;
            var fi = new NatAviso.FLASHWINFO { cbSize = (uint)Marshal.SizeOf(typeof(NatAviso.FLASHWINFO)), hwnd = revit, dwFlags = NatAviso.FLASHW_STOP };
            try { NatAviso.FlashWindowEx(ref fi); } catch { }
        }

        /// <summary>
        /// Called from Closing. It stops the timer and any flash; each part swallows its own
        /// errors.
        /// </summary>
        private void _PararGuarda()
        {
            try
            {
                if (_guarda != null)
                {
                    _guarda.Stop();
                    _guarda = null;
                }
            }
            catch { }
            _PararPiscar();
        }

        internal string _Telemetria()
        {
            // One line with the opening record, the open time and all counters, in the same order
            // as the fields.
            return "aviso: " + _abertura + " | aberto " + _relogio.ElapsedMilliseconds + " ms, desativado " + _desativacoes + "x, voltou para a frente " + _voltas + "x, piscou o Revit " + _piscadas + "x, pedido pela tela (Ver pendencia) " + _pedidosDaTela + "x" + (SemAtivar ? " (rig, sem ativar)" : "");
        }

        /// <summary>
        /// The style comes from the merged theme dictionary; if the key is missing the button keeps
        /// the default look.
        /// </summary>
        private Button _Botao(string texto, string estilo)
        {
            var b = new Button { Content = texto, Padding = new Thickness(22, 8, 22, 8), FontSize = 13, Cursor = Cursors.Hand };
            try { b.Style = (Style)FindResource(estilo); } catch { }
            return b;
        }

        /// <summary>
        /// Frozen, so the brush cannot change and WPF can share it. A malformed hex string throws
        /// from ConvertFromString.
        /// </summary>
        private static Brush _Br(string hex)
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }

        // Remonta a lista inteira a partir das escolhas atuais.
        private void _Montar()
        {
            // Clears the list and the tour targets first, so a card that is no longer built leaves
            // its targets null and the tour skips nothing stale.
            _lista.Children.Clear();
            _linTodos = null;
            _cardVinc = _cardGrup = _colTaggear = _colEnVinc = _colDesag = _colEnGrupo = null;
            // A links card appears only when there is at least one link.
            if (_vinculos.Count > 0)
            {
                // _Card sets _ultimoCard and _ultimasCols, which are read right away because the
                // groups card overwrites them.
                var card = _Card("Vínculos", "Taggear", "Enumerar", "#EDF1FE", AZUL, "taggear", "envinc");
                _cardVinc = _ultimoCard;
                _colTaggear = _ultimasCols[0];
                _colEnVinc = _ultimasCols[1];
                foreach (var v in _vinculos)
                {
                    // States are read now and captured by the closures. id is a loop-local copy so
                    // each closure keeps its own link.
                    var tag = _vt.Contains(v.Id);
                    var enu = _ve.Contains(v.Id);
                    var id = v.Id;
                    // Piece counts use Brazilian grouping, so 12345 shows as "12.345 peças". The
                    // "Altera o arquivo do vínculo" tag shows only while enumeration is on.
                    card.Children.Add(_Linha(v.Nome, v.Pecas.ToString("N0", new System.Globalization.CultureInfo("pt-BR")) + " peças", v.Formato, enu ? "Altera o arquivo do vínculo" : null,
                        _Chave(tag, AZUL, true, () =>
                        {
                            // Remove returns false when the id is absent, so the id is added; when
                            // it was present, the link is untagged and its enumeration is dropped
                            // too. For example, id 7 in both sets leaves both after one click.
                            if (!_vt.Remove(id)) _vt.Add(id);
                            else _ve.Remove(id);
                            _Montar();
                        }),
                        _Chave(enu, AZUL, tag, () => _AlternarEnumVinculo(id)),
                        false, EstadoDoVinculo(tag, enu), AZUL));
                }
            }
            if (_grupos.Count > 0)
            {
                var card = _Card("Grupos", "Desagrupar", "Enumerar", "#F1EDF9", ROXO, "desag", "engrupo");
                _cardGrup = _ultimoCard;
                _colDesag = _ultimasCols[0];
                _colEnGrupo = _ultimasCols[1];
                // The "all groups" row is built only for two or more groups.
                if (_grupos.Count > 1)
                {
                    // True only when every listed group is already in the set, so the toggle shows
                    // "Sim" only when all of them are.
                    var td = _grupos.All(g => _gd.Contains(g.Id));
                    var te = _grupos.All(g => _ge.Contains(g.Id));
                    var todos = _Linha("Todos os grupos", null, null, null,
                        _Chave(td, ROXO, true, () =>
                        {
                            // When all groups are ungrouped, turning the column off goes through
                            // _DesligarDesagrupar, which may ask for confirmation. Otherwise every
                            // group is added with no question.
                            if (td) { _DesligarDesagrupar(_grupos.Select(g => g.Id).ToList()); return; }
                            _gd.UnionWith(_grupos.Select(g => g.Id));
                            _Montar();
                        }),
                        _Chave(te, ROXO, true, () =>
                        {
                            // When all groups are enumerated, the column is cleared without
                            // confirmation. Otherwise every id goes through _LigarEnumGrupos,
                            // which asks if any of them is not ungrouped.
                            if (te) { _ge.Clear(); _Montar(); return; }
                            _LigarEnumGrupos(_grupos.Select(g => g.Id).ToList());
                        }),
                        true, null, null);
                    _linTodos = todos;
                    card.Children.Add(todos);
                }
                foreach (var grupo in _grupos)
                {
                    var id = grupo.Id;
                    var des = _gd.Contains(id);
                    var enu = _ge.Contains(id);
                    // The detail uses the singular for one copy, so Copias 1 and Pecas 5 gives "1
                    // cópia, 5 peças". The "Mantém o grupo" tag appears when the group is
                    // enumerated but not ungrouped.
                    card.Children.Add(_Linha(grupo.Nome, grupo.Copias + (grupo.Copias == 1 ? " cópia, " : " cópias, ") + grupo.Pecas + " peças", null, enu && !des ? "Mantém o grupo" : null,
                        _Chave(des, ROXO, true, () =>
                        {
                            // Turning off ungrouping may need confirmation, while turning it on is
                            // immediate.
                            if (des) { _DesligarDesagrupar(new List<long> { id }); return; }
                            _gd.Add(id);
                            _Montar();
                        }),
                        _Chave(enu, ROXO, true, () =>
                        {
                            // Turning off enumeration is immediate; turning it on goes through the
                            // confirmation in _LigarEnumGrupos.
                            if (enu) { _ge.Remove(id); _Montar(); return; }
                            _LigarEnumGrupos(new List<long> { id });
                        }),
                        false, EstadoDoGrupo(des, enu), ROXO));
                }
            }
        }

        private void _AlternarEnumVinculo(long id)
        {
            // Turning off needs no confirmation. Turning on adds the id only after the user
            // agrees, and the list is rebuilt either way so the toggle shows the real state.
            if (_ve.Remove(id))
            {
                _Montar();
                return;
            }
            if (_Confirma("Enumerar no vínculo", "O plugin vai entrar no vínculo e alterar as informações internas. Ao recarregar o vínculo, pode ser necessário enumerar de novo."))
                _ve.Add(id);
            _Montar();
        }

        // Enumerar um grupo que não vai ser desagrupado pede confirmação.
        private void _LigarEnumGrupos(List<long> ids)
        {
            // Asks only when at least one id is not marked for ungrouping. For example, ids {1, 2}
            // with _gd {1} asks because of 2. If declined, nothing is added and the rebuild
            // restores the toggles.
            if (ids.Any(i => !_gd.Contains(i)) && !_Confirma("Enumerar sem desagrupar", AVISO_GRUPO))
            {
                _Montar();
                return;
            }
            _ge.UnionWith(ids);
            _Montar();
        }

        // Desligar Desagrupar de um grupo que vai ser enumerado pede a mesma confirmação.
        private void _DesligarDesagrupar(List<long> ids)
        {
            // Asks only when at least one of the ids is being enumerated, because removing its
            // ungrouping would leave it enumerated inside a group. If declined, _gd is unchanged.
            if (ids.Any(i => _ge.Contains(i)) && !_Confirma("Enumerar sem desagrupar", AVISO_GRUPO))
            {
                _Montar();
                return;
            }
            _gd.ExceptWith(ids);
            _Montar();
        }

        private bool _Confirma(string titulo, string texto)
        {
            // Modal over this window; true means the user pressed the agree button.
            return Artemis.FrontEnd.Shared.DialogoAviso.Confirmar(this, texto, titulo, Artemis.FrontEnd.Shared.TipoAviso.Atencao, new Artemis.FrontEnd.Shared.OpcoesAviso { RotuloOk = "Concordar mesmo assim", RotuloCancelar = "Cancelar" });
        }

        // Card com cabeçalho colorido e duas colunas com "?"; devolve o painel onde entram as linhas.
        private StackPanel _Card(string titulo, string col1, string col2, string fundoClaro, string cor, string ajuda1, string ajuda2)
        {
            // Builds the card border and a header row that uses the same three-column grid as the
            // rows. It returns the panel that receives the rows.
            var corpo = new StackPanel();
            var card = new Border
            {
                Background = Artemis.FrontEnd.Shared.ArtemisTheme.FundoCardBrush,
                BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 0, 0, 12),
                Child = corpo,
            };
            var cols = _Colunas();
            var topo = new Border
            {
                Background = Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? Artemis.FrontEnd.Shared.ArtemisTheme.FundoConteudoBrush : _Br(fundoClaro),
                CornerRadius = new CornerRadius(9, 9, 0, 0),
                Padding = new Thickness(14, 8, 14, 8),
                Child = cols,
            };
            cols.Children.Add(new TextBlock { Text = titulo, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = _Br(cor), VerticalAlignment = VerticalAlignment.Center });
            // Cleared here so the list holds exactly this card's two column headers, in column
            // order.
            _ultimasCols.Clear();
            var c1 = _ColAjuda(col1, cor, 1, ajuda1);
            var c2 = _ColAjuda(col2, cor, 2, ajuda2);
            _ultimasCols.Add(c1);
            _ultimasCols.Add(c2);
            cols.Children.Add(c1);
            cols.Children.Add(c2);
            // The card is added to the list here, so the caller only adds rows to the returned
            // panel.
            _ultimoCard = card;
            corpo.Children.Add(topo);
            _lista.Children.Add(card);
            return corpo;
        }

        // Título de coluna com o "?" que abre a ajuda daquela chave.
        private FrameworkElement _ColAjuda(string texto, string cor, int coluna, string chave)
        {
            var painel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            painel.Children.Add(new TextBlock { Text = texto, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = _Br(cor), VerticalAlignment = VerticalAlignment.Center });
            // Declared before assignment so the click lambda can pass its own button to the popup
            // as the anchor. The popup's tour link starts at the step whose key matches this
            // column.
            Border bt = null;
            bt = EstiloAntes.BotaoAjuda(_Br(cor), 18, "O que é " + texto, () => _ajuda.Abrir(bt, chave, () => _IniciarTour(_IndiceDoPasso(chave))));
            bt.Margin = new Thickness(5, 0, 0, 0);
            painel.Children.Add(bt);
            Grid.SetColumn(painel, coluna);
            return painel;
        }

        // Passos do tour desta janela.
        private List<PassoAntes> _Passos()
        {
            // Built anew on each call from the current counts, so steps match the cards on screen.
            // The intro and the footer step are always present.
            var passos = new List<PassoAntes>();
            passos.Add(new PassoAntes { Capitulo = "Antes de detalhar", Titulo = "Uma pergunta antes do lote", Textos = new[] { "Esta janela abre quando as vistas escolhidas têm vínculo com tubulação ou grupos com peças.", "Tudo vem desligado. Nada muda no projeto até você clicar em Detalhar." } });
            if (_vinculos.Count > 0)
            {
                // Alvo is a lambda, so the element is looked up when the step runs, after any
                // rebuild.
                passos.Add(new PassoAntes { Capitulo = "Vínculos", Titulo = "Cada vínculo com tubulação", RolarAoTopo = true, Alvo = () => _cardVinc, Textos = new[] { "Uma linha por arquivo vinculado, RVT ou IFC, com o número de peças que ele tem." } });
                passos.Add(new PassoAntes { Chave = "taggear", Capitulo = "Vínculos", Titulo = "Taggear", Alvo = () => _colTaggear, Textos = TextosAntesDeDetalhar.Paragrafos("taggear") });
                passos.Add(new PassoAntes { Chave = "envinc", Capitulo = "Vínculos", Titulo = "Enumerar no vínculo", Alvo = () => _colEnVinc, Textos = TextosAntesDeDetalhar.Paragrafos("envinc"), Nota = "Ao ligar, aparece o aviso “Altera o arquivo do vínculo”." });
            }
            if (_grupos.Count > 0)
            {
                passos.Add(new PassoAntes { Capitulo = "Grupos", Titulo = "Cada grupo com peças", RolarAoTopo = true, Alvo = () => _cardGrup, Textos = new[] { "Só entram os grupos que aparecem nas vistas que vão ser detalhadas e que têm peças de tubulação.", "As cópias contam o projeto todo: a cópia fora destas vistas recebe o mesmo número." } });
                passos.Add(new PassoAntes { Chave = "desag", Capitulo = "Grupos", Titulo = "Desagrupar", Alvo = () => _colDesag, Textos = TextosAntesDeDetalhar.Paragrafos("desag") });
                passos.Add(new PassoAntes { Chave = "engrupo", Capitulo = "Grupos", Titulo = "Enumerar no grupo", Alvo = () => _colEnGrupo, Textos = TextosAntesDeDetalhar.Paragrafos("engrupo"), Nota = "Ligar Enumerar sem Desagrupar pede confirmação." });
                // Added only when the "all groups" row exists, which also needs more than one
                // group.
                if (_grupos.Count > 1) passos.Add(new PassoAntes { Capitulo = "Grupos", Titulo = "Todos os grupos", Alvo = () => _linTodos, Textos = new[] { "Liga ou desliga a coluna em todos os grupos de uma vez. Depois, ajuste um por um, se quiser." } });
            }
            passos.Add(new PassoAntes { Capitulo = "Para seguir", Titulo = "Detalhar ou Cancelar", Alvo = () => _rodBd, Textos = new[] { "Detalhar segue com essas escolhas. Cancelar volta para a escolha de vistas, sem mudar nada.", "O ? de cada coluna explica de novo, e o ? do título repete este tour." } });
            return passos;
        }

        /// <summary>
        /// Index of the first step with that key, or 0. With links and groups present, "desag"
        /// gives 5; with groups only it gives 2.
        /// </summary>
        private int _IndiceDoPasso(string chave)
        {
            var passos = _Passos();
            for (int i = 0; i < passos.Count; i++)
                if (passos[i].Chave == chave) return i;
            return 0;
        }

        private void _IniciarTour(int inicio)
        {
            // Closes the help popup first so it does not stay over the tour; any failure is
            // swallowed.
            try { _ajuda.Fechar(); new TourJanela(this, _Passos(), inicio).Show(); } catch { }
        }

        // Oferece o tour na primeira abertura, quando a oferta ainda deve aparecer.
        private void _Ofertar()
        {
            try
            {
                // Skips when the window is already hidden or when OfertaTour.Deve returns false.
                if (!IsVisible || !OfertaTour.Deve()) return;
                var o = new OfertaTour(this, _Passos().Count);
                // Same native owner fallback as Perguntar: with no owner, the offer hangs on the
                // host main window.
                try { var hb = new System.Windows.Interop.WindowInteropHelper(o); if (o.Owner == null && hb.Owner == IntPtr.Zero) hb.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; } catch { }
                o.ShowDialog();
                // Accepting the offer starts the tour at its first step.
                if (o.FazerTour) _IniciarTour(0);
            }
            catch { }
        }

        // Uma barra fina, arredondada e clara em vez da barra pesada do tema; some quando o conteúdo cabe.
        private static Style _EstiloBarra()
        {
            // The thumb colours come from the theme hex values, with the primary colour on hover
            // and drag. The two page repeat buttons are invisible but still page when the track is
            // clicked, and the reversed direction puts the top of the content at the top of a
            // vertical track.
            return (Style)System.Windows.Markup.XamlReader.Parse(
                "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ScrollBar'>"
                + "<Setter Property='Width' Value='10'/><Setter Property='MinWidth' Value='10'/><Setter Property='Background' Value='Transparent'/>"
                + "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ScrollBar'>"
                + "<Grid Background='Transparent'><Track x:Name='PART_Track' IsDirectionReversed='True'>"
                + "<Track.Thumb><Thumb><Thumb.Template><ControlTemplate TargetType='Thumb'>"
                + "<Border x:Name='t' Background='" + Artemis.FrontEnd.Shared.ArtemisTheme.InputBordaHex + "' CornerRadius='4' Margin='2'/>"
                + "<ControlTemplate.Triggers>"
                + "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='t' Property='Background' Value='" + Artemis.FrontEnd.Shared.ArtemisTheme.BotaoPrimarioHex + "'/></Trigger>"
                + "<Trigger Property='IsDragging' Value='True'><Setter TargetName='t' Property='Background' Value='" + Artemis.FrontEnd.Shared.ArtemisTheme.BotaoPrimarioHex + "'/></Trigger>"
                + "</ControlTemplate.Triggers></ControlTemplate></Thumb.Template></Thumb></Track.Thumb>"
                + "<Track.IncreaseRepeatButton><RepeatButton Command='ScrollBar.PageDownCommand' Opacity='0' Focusable='False'/></Track.IncreaseRepeatButton>"
                + "<Track.DecreaseRepeatButton><RepeatButton Command='ScrollBar.PageUpCommand' Opacity='0' Focusable='False'/></Track.DecreaseRepeatButton>"
                + "</Track></Grid></ControlTemplate></Setter.Value></Setter></Style>");
        }

        private static TextBlock _Col(string texto, string cor, int coluna)
        {
            // A centred, coloured title placed in the given grid column.
            var t = new TextBlock { Text = texto, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = _Br(cor), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(t, coluna);
            return t;
        }

        private static Grid _Colunas()
        {
            // A star column for the name, then two columns of width COL for the toggles.
            return new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(COL) },
                    new ColumnDefinition { Width = new GridLength(COL) },
                },
            };
        }

        // Linha de um item, na mesma grade das colunas do card. `formato` (RVT ou IFC) vira
        // uma etiqueta ao lado do nome.
        private Border _Linha(string nome, string detalhe, string formato, string aviso, UIElement ch1, UIElement ch2, bool negrito, string estado = null, string corEstado = null)
        {
            // Uses the same grid as the card header, so ch1 and ch2 line up under their titles.
            var g = _Colunas();

            var nomePainel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var nomeTexto = new StackPanel { Orientation = Orientation.Horizontal };
            // MaxWidth trims long names with an ellipsis; the tooltip keeps the full name.
            nomeTexto.Children.Add(new TextBlock { Text = nome, FontSize = 13, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 340, FontWeight = negrito ? FontWeights.SemiBold : FontWeights.Normal, ToolTip = nome });
            if (formato != null)
            {
                // Only the exact text "IFC" gets the first colour pair; any other format gets the
                // second.
                var ifc = formato == "IFC";
                nomeTexto.Children.Add(new Border
                {
                    Background = _Br(ifc ? "#D5F2E8" : "#DCEBFA"), CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = formato, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = _Br(ifc ? "#085041" : "#0C447C") },
                });
            }
            nomePainel.Children.Add(nomeTexto);
            // Detail, warning tag and state are appended only when not null, in that order under
            // the name.
            if (detalhe != null) nomePainel.Children.Add(new TextBlock { Text = detalhe, FontSize = 12, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush });
            if (aviso != null) nomePainel.Children.Add(new Border { Background = Artemis.FrontEnd.Shared.ArtemisTheme.AvisoFundoBrush, CornerRadius = new CornerRadius(3), Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(0, 3, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Child = new TextBlock { Text = aviso, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.AvisoTextoBrush } });
            // The state uses the card colour when one is given, otherwise the body text colour.
            if (estado != null) nomePainel.Children.Add(new TextBlock { Text = estado, FontSize = 12, Foreground = corEstado != null ? _Br(corEstado) : Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = estado, Margin = new Thickness(0, 2, 0, 0) });
            g.Children.Add(nomePainel);

            // The first toggle goes in column 1 and the second in column 2, matching the header
            // titles from _Card.
            Grid.SetColumn(ch1, 1);
            g.Children.Add(ch1);
            Grid.SetColumn(ch2, 2);
            g.Children.Add(ch2);

            return new Border
            {
                BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(14, 8, 14, 8),
                Child = g,
            };
        }

        // Chave liga/desliga em pílula. `liberada=false` vale para "Enumerar" do vínculo quando
        // Taggear está desligado: vira chave apagada, sem clique.
        private UIElement _Chave(bool on, string cor, bool liberada, Action clique)
        {
            // A disabled toggle gets a lighter "off" track than an enabled one.
            var corDesligada = liberada ? "#AEB6C6" : "#E1E5ED";
            var trilho = new Border { Width = 38, Height = 20, CornerRadius = new CornerRadius(10), Background = _Br(on ? cor : corDesligada), VerticalAlignment = VerticalAlignment.Center };
            trilho.Child = new System.Windows.Shapes.Ellipse
            {
                Width = 14,
                Height = 14,
                Fill = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Margin = new Thickness(3, 0, 3, 0),
            };
            var rotulo = new TextBlock
            {
                Text = on ? "Sim" : "Não",
                Width = 24,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(7, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = !liberada ? _Br("#A5ADBD") : on ? _Br(cor) : Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush,
            };
            var painel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            painel.Children.Add(trilho);
            painel.Children.Add(rotulo);
            var alvo = new Border
            {
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(0, 3, 0, 3),
                Child = painel,
                Cursor = liberada ? Cursors.Hand : Cursors.Arrow,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // A disabled toggle gets only the tooltip and no mouse handlers, so clicks do nothing.
            if (!liberada)
            {
                alvo.ToolTip = "Habilite Taggear primeiro";
                return alvo;
            }
            alvo.MouseEnter += (s, e) => { alvo.Background = Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? Artemis.FrontEnd.Shared.ArtemisTheme.FundoRodapeBrush : _Br("#F0F3FA"); };
            alvo.MouseLeave += (s, e) => { alvo.Background = Brushes.Transparent; };
            // Handled stops the click from bubbling to parent elements. The callbacks rebuild the
            // list through _Montar, which replaces this element.
            alvo.MouseLeftButtonDown += (s, e) => { e.Handled = true; clique(); };
            return alvo;
        }

        /// <summary>
        /// Read once, when the class is first used, from the theme's hex strings; they feed _Br and
        /// the toggle colours.
        /// </summary>
        private static readonly string AZUL = Artemis.FrontEnd.Shared.ArtemisTheme.BotaoPrimarioHex, ROXO = Artemis.FrontEnd.Shared.ArtemisTheme.AccentSecundarioHex;

        /// <summary>
        /// user32 declarations used to find, order and flash windows outside WPF.
        /// </summary>
        private static class NatAviso
        {
            /// <summary>
            /// GetWindow commands: the window just above in z-order, and the owner.
            /// </summary>
            public const uint GW_HWNDPREV = 3;
            public const uint GW_OWNER = 4;
            /// <summary>
            /// SetWindowPos flags, combined in _TrazerParaFrente so only the z-order changes.
            /// </summary>
            public const uint SWP_NOSIZE = 0x0001;
            public const uint SWP_NOMOVE = 0x0002;
            public const uint SWP_NOACTIVATE = 0x0010;
            public const uint SWP_NOOWNERZORDER = 0x0200;
            public const uint SWP_ASYNCWINDOWPOS = 0x4000;
            /// <summary>
            /// FlashWindowEx flags: stop, flash the taskbar button, and flash until the window
            /// comes to the foreground.
            /// </summary>
            public const uint FLASHW_STOP = 0;
            public const uint FLASHW_TRAY = 2;
            public const uint FLASHW_TIMERNOFG = 12;

            [DllImport("user32.dll")]
            public static extern IntPtr GetForegroundWindow();

            [DllImport("user32.dll")]
            public static extern bool IsWindow(IntPtr h);

            [DllImport("user32.dll")]
            public static extern bool IsWindowVisible(IntPtr h);

            [DllImport("user32.dll")]
            public static extern IntPtr GetWindow(IntPtr h, uint cmd);

            [DllImport("user32.dll")]
            public static extern bool SetWindowPos(IntPtr h, IntPtr depoisDe, int x, int y, int cx, int cy, uint flags);

            [DllImport("user32.dll")]
            public static extern bool GetWindowRect(IntPtr h, out RECT r);

            [DllImport("user32.dll")]
            public static extern IntPtr MonitorFromWindow(IntPtr h, uint flags);

            [DllImport("user32.dll")]
            public static extern int GetWindowLong(IntPtr h, int indice);

            [DllImport("user32.dll")]
            public static extern bool FlashWindowEx(ref FLASHWINFO fi);

            /// <summary>
            /// Field order matches the Win32 FLASHWINFO layout that FlashWindowEx expects; cbSize
            /// must carry the struct size.
            /// </summary>
            public struct FLASHWINFO
            {
                public uint cbSize;
                public IntPtr hwnd;
                public uint dwFlags;
                public uint uCount;
                public uint dwTimeout;
            }

            /// <summary>
            /// Edges in screen coordinates, in the Win32 order left, top, right and bottom.
            /// </summary>
            public struct RECT
            {
                public int L;
                public int T;
                public int R;
                public int B;
            }
        }
    }
}
