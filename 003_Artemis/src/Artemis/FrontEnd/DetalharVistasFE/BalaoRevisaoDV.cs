using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    /// <summary>
    /// O botão do RaltaTix grudado na borda da janela da vista aberta no Revit (tela 5, modo flutuante). Janela WPF PRÓPRIA.
    /// Casca fina: a sessão (<c>SessaoRevisaoDV</c>) cola a posição e troca o conteúdo; esta classe só pinta — não pensa,
    /// não move a si mesma fora do <c>PorNoLugar</c>.
    /// O cartão e a faixa são os de <c>EstiloRevisaoDV</c>, os mesmos do corpo e dos ajustes.
    /// </summary>
    internal sealed class BalaoRevisaoDV : Window, IJanelaComCartao
    {
        // Altura extra máxima acima do cartão, onde a gaveta de ajustes desenrola. A janela cresce só pra cima: o cartão
        // fica na altura-base (338) e a extra ocupa o espaço livre acima dele.
        internal const double EXTRA_MAX = 690;

        // Sobra de gaveta que passa da altura extra. O limite da altura da gaveta é sempre a extra + esta sobra.
        private const double SOBRA_ATRAS = 38;

        /// <summary>
        /// Two layers: the drawer behind and the card in front, both the full width of the window.
        /// </summary>
        private readonly Grid _raiz;

        // A camada da gaveta de ajustes, atrás do cartão.
        private readonly Grid _camadaGaveta;

        // O cartão, ancorado na borda de baixo da janela.
        private readonly Grid _cartaoComMargem;

        // A gaveta registrada por HospedarGaveta. Null = ninguém hospedou.
        private GavetaAjustesRevisaoDV _gaveta;

        // Extra de altura acima do cartão base (344×338).
        private double _extra = EXTRA_MAX;

        private readonly TextBlock _pos;      // "1/40"
        private readonly ContentControl _selo; // COM ERRO / APROVADA / SEM ERRO
        private readonly ContentControl _icone; // ícone do status
        private readonly TextBlock _nome;
        private const double ALT_MOTIVO = 36;

        // Uma linha só; o texto completo fica no tooltip.
        private readonly TextBlock _motivo;

        // "Voltar ao relatório" / "Voltar à lista" — a Sessão pinta o rótulo certo (DefinirVoltar).
        private readonly Button _btnVoltar;

        private readonly Button _btnAnt;
        private readonly Button _btnProx;

        // O texto de cada controle é referenciado pra trocar de um rótulo pro outro sem remontar.
        private readonly Button _btnOcultar;

        private readonly Button _btnRecalc;
        private readonly Button _btnAprovar;
        private readonly TextBlock _txtOcultar;
        private readonly TextBlock _txtRecalc;

        // Conteúdo do cartão — Travar desabilita tudo junto.
        private readonly StackPanel _conteudo;

        // O botão X veta um fechamento "normal"; a sessão fecha com _fechandoPeloCodigo = true.
        private bool _fechandoPeloCodigo;
        private string _avisoTemporario;

        // ── Alvos do tour guiado. Preenchidos a partir dos painéis já montados; o tour só lê.
        internal FrameworkElement AlvoNavegacao;
        internal FrameworkElement AlvoStatus;
        internal FrameworkElement AlvoOcultar;
        internal FrameworkElement AlvoRecalcular;
        internal FrameworkElement AlvoAprovar;
        internal FrameworkElement AlvoVoltar;

        /// <summary>
        /// Kept so Closed can report the same handle even after the window is gone.
        /// </summary>
        private nint _hwnd; // HWND do balão — entregue à sessão (SessaoRevisaoDV.HwndDoBalao)

        // Ao abrir, o ícone do status vira um hexágono pulsando até a importação entregar a decisão.
        // MostrarAbrindo(true) liga; (false) devolve o ícone do status.
        private bool _abrindo;
        private FrameworkElement _iconeStatus;   // o ícone do status
        private FrameworkElement _hexAbrindo;    // hexágono pulsando — cacheado, criado sob demanda

        // Tamanho e posição numa chamada só.
        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(IntPtr h, IntPtr depois, int x, int y, int cx, int cy, uint f);

        /// <summary>
        /// The card alone, without the extra height above it, for anything that needs to point at
        /// the card.
        /// </summary>
        public FrameworkElement Cartao { get { return _cartaoComMargem; } }

        public BalaoRevisaoDV()
        {
            _raiz = new Grid();
            _camadaGaveta = new Grid();
            _camadaGaveta.ClipToBounds = true;
            _cartaoComMargem = new Grid();
            _cartaoComMargem.VerticalAlignment = VerticalAlignment.Bottom;
            _extra = EXTRA_MAX;
            _pos = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
            _selo = new ContentControl();
            _icone = new ContentControl { Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            _nome = new TextBlock
            {
                FontSize = 15, FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center
            };
            _motivo = new TextBlock
            {
                FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 4, 0, 0),
                Height = ALT_MOTIVO // altura fixa, em qualquer status
            };
            _txtOcultar = new TextBlock { Text = "Ocultar indicação" };
            _txtRecalc = new TextBlock { Text = "Recalcular" };
            _conteudo = new StackPanel();

            EstiloRevisaoDV.PrepararJanela(this, 344, true);

            // Tamanho manual: o cartão base mais a extra acima dele.
            SizeToContent = SizeToContent.Manual;
            // Starts at full height; PorNoLugar then shrinks the extra to the space free above the
            // card.
            Height = 338 + EXTRA_MAX;
            Title = "RaltaTix — Revisão";
            _pos.Foreground = ArtemisTheme.TextoDicaBrush;
            _nome.Foreground = ArtemisTheme.TextoTituloBrush;

            // Linha principal: "voltar ao relatório" na esquerda; as setas na direita: ◀ 2/2 ▶.
            var navegacao = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            _btnVoltar = EstiloRevisaoDV.Botao("Voltar ao relatório", false, () => SessaoRevisaoDV.VoltarDoBalao(), ALT_MOTIVO);
            _btnVoltar.HorizontalAlignment = HorizontalAlignment.Left;
            navegacao.Children.Add(_btnVoltar);
            var grupoSetas = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            _btnAnt = EstiloRevisaoDV.BotaoIcone(
                "M 10,2 L 4,8 L 10,14",
                "Vista anterior",
                () => SessaoRevisaoDV.Anterior(), ALT_MOTIVO);
            _btnProx = EstiloRevisaoDV.BotaoIcone(
                "M 4,2 L 10,8 L 4,14",
                "Próxima vista",
                () => SessaoRevisaoDV.Proxima(), ALT_MOTIVO);
            grupoSetas.Children.Add(_btnAnt);
            grupoSetas.Children.Add(_pos);
            grupoSetas.Children.Add(_btnProx);
            navegacao.Children.Add(grupoSetas);

            _conteudo.Children.Add(navegacao);
            AlvoVoltar = _btnVoltar;
            AlvoNavegacao = grupoSetas;

            // Linha do selo, com o botão de ajuda (tour guiado) à direita.
            var linhaAjuda = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            linhaAjuda.Children.Add(_selo);
            var btnDica = EstiloRevisaoDV.BotaoIcone(
                "M 5.5,5.5 A 2.6,2.6 0 1 1 8.6,8 C 8,8.4 7.6,8.9 7.6,9.8 M 7.6,12.4 L 7.6,12.6",
                "Como usar a revisão",
                () => TourRevisaoDV.Iniciar(this, 0),
                24);
            btnDica.HorizontalAlignment = HorizontalAlignment.Right;
            linhaAjuda.Children.Add(btnDica);
            _conteudo.Children.Add(linhaAjuda);

            // O status: ícone + nome numa fileira, e o motivo embaixo.
            var linhaStatus = new Grid();
            linhaStatus.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            linhaStatus.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            linhaStatus.Children.Add(_icone);
            Grid.SetColumn(_nome, 1);
            linhaStatus.Children.Add(_nome);
            var blocoStatus = new StackPanel();
            blocoStatus.Children.Add(linhaStatus);
            blocoStatus.Children.Add(_motivo);

            _conteudo.Children.Add(blocoStatus);
            AlvoStatus = blocoStatus;
            _conteudo.Children.Add(new Border { Height = 4 });
            _btnOcultar = EstiloRevisaoDV.Botao(_txtOcultar, false, () => SessaoRevisaoDV.AlternarIndicacao(), ALT_MOTIVO);
            _btnOcultar.PreviewMouseLeftButtonDown += (s, e) =>
            {
                // Diário do balão: "(balao)" na linha.
                SessaoRevisaoDV.Log("indicacao: clique cc=" + e.ClickCount + " t=" + e.Timestamp + " (balao)");
                // The second press of a double click would toggle the marks back at once, so it is
                // swallowed here.
                if (e.ClickCount > 1)
                {
                    e.Handled = true;
                    SessaoRevisaoDV.Log("indicacao: 2o clique de um duplo clique ignorado (balao)");
                }
            };
            _btnOcultar.Margin = new Thickness(0, 0, 0, 8);
            _conteudo.Children.Add(_btnOcultar);
            AlvoOcultar = _btnOcultar;
            _btnRecalc = EstiloRevisaoDV.Botao(_txtRecalc, false, () => SessaoRevisaoDV.AlternarGaveta(), ALT_MOTIVO);
            _btnRecalc.Margin = new Thickness(0, 0, 0, 8);
            _conteudo.Children.Add(_btnRecalc);
            AlvoRecalcular = _btnRecalc;
            _btnAprovar = EstiloRevisaoDV.Botao("Aprovar como está", true, () => SessaoRevisaoDV.Aprovar(), 40);
            _conteudo.Children.Add(_btnAprovar);
            AlvoAprovar = _btnAprovar;
            // O cartão fica NA BORDA INFERIOR da janela; a camada da gaveta é o PRIMEIRO filho da raiz (desenhada antes =
            // fica atrás), o cartão vem depois.
            var cartao = EstiloRevisaoDV.Cartao(_conteudo, null, null, null);
            _cartaoComMargem.Height = 338;
            _cartaoComMargem.Children.Add(cartao);
            // The drawer layer stops 288 above the bottom, so it slides out from behind the top
            // part of the card rather than below it.
            _camadaGaveta.Margin = new Thickness(0, 0, 0, 288);
            _raiz.Children.Add(_camadaGaveta);   // Children[0]: gaveta atrás
            _raiz.Children.Add(_cartaoComMargem); // Children[1]: cartão na frente
            Content = _raiz;

            // Fechamento "normal" (ALT+F4 / Fechar) é VETADO — só a sessão fecha o balão.
            Closing += (s, e) => { if (_fechandoPeloCodigo) return; e.Cancel = true; try { SessaoRevisaoDV.VoltarDoBalao(); } catch { } };

            SourceInitialized += (s, e) =>
            {
                // The session needs the native handle to place the balloon against the Revit view
                // window.
                try { _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle; SessaoRevisaoDV.HwndDoBalao(_hwnd, true); }
                catch { }
            };
            Closed += (s, e) => { try { SessaoRevisaoDV.HwndDoBalao(_hwnd, false); } catch { } };
        }

        /// <summary>Feedback instantâneo ao abrir: o ícone do status vira um hexágono pulsando.
        /// <c>MostrarAbrindo(false)</c> devolve o ícone do status guardado em _iconeStatus. non-fatal.</summary>
        public void MostrarAbrindo(bool sim)
        {
            // Repeated calls with the same value do nothing, so the cached hexagon and the saved
            // icon are not swapped again.
            if (_abrindo == sim) return;
            _abrindo = sim;
            try
            {
                if (sim)
                {
                    if (_hexAbrindo == null)
                    {
                        // If the hexagon cannot be created, the status icon stays in place and
                        // nothing fails.
                        try { _hexAbrindo = global::CriarVistas.OverlayCarregando.CriarHexagono(10, true); } catch { _hexAbrindo = null; }
                        if (_hexAbrindo != null) _hexAbrindo.ToolTip = "Abrindo a vista no Revit…";
                    }

                    if (_hexAbrindo != null) _icone.Content = _hexAbrindo;
                }
                else
                {
                    // _iconeStatus is set by Pintar. Before the first paint this leaves the icon
                    // empty.
                    _icone.Content = _iconeStatus; // volta pro ícone do status
                }
            }
            catch { }
        }

        // Fecha a gaveta antes do próprio balão.
        public void FecharPeloCodigo() { _fechandoPeloCodigo = true; try { if (_gaveta != null) _gaveta.Hide(); } catch { } try { Close(); } catch { } }

        /// <summary>Põe a gaveta dentro de <c>_camadaGaveta</c> (tirando-a do painel anterior, se houver) e limita a altura
        /// dela à extra atual mais a sobra. non-fatal.</summary>
        public void HospedarGaveta(GavetaAjustesRevisaoDV g)
        {
            if (g == null) return;
            try
            {
                // A WPF element can have only one logical parent, so it is detached from the old
                // panel before it is added here.
                if (!ReferenceEquals(g.Parent, _camadaGaveta))
                {
                    var antigo = g.Parent as Panel;
                    if (antigo != null) antigo.Children.Remove(g);
                    _camadaGaveta.Children.Add(g);
                }

                _gaveta = g;
                g.LimitarAltura(_extra + SOBRA_ATRAS);
            }
            catch { }
        }

        // Tamanho + posição numa chamada só, em pixels do dispositivo, sem ativar nem mudar a ordem Z.
        private bool _PosicaoETamanhoJuntos(double x, double y, double w, double h)
        {
            try
            {
                var h2 = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                var fonte = PresentationSource.FromVisual(this);
                if (h2 == IntPtr.Zero || fonte == null || fonte.CompositionTarget == null) return false;

                Matrix m = fonte.CompositionTarget.TransformToDevice;
                // WPF units are converted to device pixels through the DPI transform. Example: at
                // 150% scale, 344 becomes 516 px.
                return SetWindowPos(h2, IntPtr.Zero, (int)Math.Round(x * m.M11), (int)Math.Round(y * m.M22),
                    (int)Math.Round(w * m.M11), (int)Math.Round(h * m.M22), 0x0010 | 0x0004);
            }
            catch { return false; }
        }

        /// <summary>Único jeito do balão ficar colado na vista: a sessão decide o ponto do cartão; aqui se calcula a extra
        /// que cabe acima dele.</summary>
        public void PorNoLugar(Rect cartao, double topoDaArea)
        {
            // The extra is the gap above the card minus an 8 margin, within 0..690. Example: card
            // top 500, area top 100 gives 392.
            double extraCheia = Math.Max(0, Math.Min(EXTRA_MAX, cartao.Top - topoDaArea - 8));
            try
            {
                double altura = 338 + extraCheia;
                double y = cartao.Top - extraCheia;
                // Resizing only happens when something changed by more than half a unit, which
                // avoids resizing on every follow-up move.
                bool maisAlto = Math.Abs(extraCheia - _extra) > 0.5 || Math.Abs(Height - altura) > 0.5;
                _extra = extraCheia;
                // If the native call fails, WPF Height is used instead. Position is always set
                // through Left and Top afterwards.
                if (maisAlto && !_PosicaoETamanhoJuntos(cartao.Left, y, 344, altura)) Height = altura;
                Left = cartao.Left; Top = y;
                // Keeps the drawer cap matched to the new extra, as in HospedarGaveta.
                if (_gaveta != null) _gaveta.LimitarAltura(extraCheia + SOBRA_ATRAS);
            }
            catch { }
        }
        /// <summary>Só o rótulo do botão de voltar.</summary>
        public void DefinirVoltar(bool paraALista)
        {
            VoltaParaALista = paraALista;
            string t = paraALista ? "Voltar à lista" : "Voltar ao relatório";
            try
            {
                var tb = _btnVoltar.Content as TextBlock;
                // The button can hold either a TextBlock or plain text, depending on how Botao
                // built it, so both forms are handled.
                if (tb != null) tb.Text = t; else _btnVoltar.Content = t;
            }
            catch { }
        }

        public bool VoltaParaALista { get; private set; }

        public void Pintar(ResultadoRevisaoVista r, int indice, int total, bool ocultar)
        {
            // A fresh paint drops any temporary warning shown in the reason line.
            _avisoTemporario = null;
            _pos.Text = (indice + 1) + "/" + total;
            _nome.Text = r.Nome ?? "";
            _nome.ToolTip = r.Nome; // trimming não dá tooltip sozinho
            // "Aprovada" only counts when the status is not Ok. An approved view with no
            // conflicts shows the "SEM ERRO" seal.
            bool err = r.ComErro, done = r.Aprovada && r.Status != StatusRevisaoVista.Ok;

            if (err) _selo.Content = EstiloRevisaoDV.Selo("COM ERRO", ArtemisTheme.StatusErroFundoBrush, ArtemisTheme.StatusErroTextoBrush);
            else if (done) _selo.Content = EstiloRevisaoDV.Selo("APROVADA", ArtemisTheme.StatusOkFundoBrush, ArtemisTheme.StatusOkTextoBrush);
            else _selo.Content = EstiloRevisaoDV.Selo("SEM ERRO", ArtemisTheme.StatusOkFundoBrush, ArtemisTheme.StatusOkTextoBrush);
            _iconeStatus = EstiloRevisaoDV.IconeStatus(err, 30);
            // While opening, the new icon is saved but not shown. MostrarAbrindo(false) shows it
            // later.
            if (!_abrindo || _hexAbrindo == null) _icone.Content = _iconeStatus; // se abrindo, fica com o hexágono
            if (err)
            {
                _motivo.Text = string.IsNullOrEmpty(r.Motivo) ? "Erro no detalhamento" : r.Motivo;
                _motivo.Foreground = ArtemisTheme.StatusErroTextoBrush;
            }
            else
            {
                int res = r.Conflitos != null ? r.Conflitos.Count : 0;
                // The conflict count only matters for approved views. Example: 3 gives "Aprovada
                // com 3 conflitos residuais".
                _motivo.Text = !done ? (r.Recalculada ? "Recalculada: nenhum conflito" : "Nenhum conflito") : (res == 0 ? "Aprovada como está" : (res == 1 ? "Aprovada com 1 conflito residual" : "Aprovada com " + res + " conflitos residuais"));
                _motivo.Foreground = ArtemisTheme.StatusOkTextoBrush;
            }
            _motivo.ToolTip = _motivo.Text;

            // Ocultar só aparece quando há indicação pra esconder.
            bool temIndicacao = r.Conflitos != null && r.Conflitos.Count > 0;
            // Hidden instead of Collapsed, so the space stays reserved and the buttons below do
            // not jump.
            _btnOcultar.Visibility = temIndicacao ? Visibility.Visible : Visibility.Hidden;
            _txtOcultar.Text = ocultar ? "Mostrar indicação" : "Ocultar indicação";
            // Recalculate is not offered for an unlocked view. Hidden again keeps the layout
            // stable.
            _btnRecalc.Visibility = r.Status == StatusRevisaoVista.Destravada ? Visibility.Hidden : Visibility.Visible;
        }

        /// <summary>Aviso no motivo, com a cor de aviso.</summary>
        public void MostrarAviso(string texto)
        {
            _avisoTemporario = texto;
            _motivo.Text = texto;
            _motivo.ToolTip = texto;
            _motivo.Foreground = ArtemisTheme.AvisoTextoBrush;
        }

        /// <summary>Texto do que a gaveta trouxe — o tooltip mostra o texto inteiro.</summary>
        public void MostrarResultado(string texto, bool semConflito)
        {
            _motivo.Text = texto;
            _motivo.ToolTip = texto;
            _motivo.Foreground = semConflito ? ArtemisTheme.StatusOkTextoBrush : ArtemisTheme.StatusErroTextoBrush;
        }

        public void GavetaAberta(bool aberta)
        {
            _txtRecalc.Text = aberta ? "Fechar ajustes" : "Recalcular";
            SessaoRevisaoDV.GavetaAbertaMudou(aberta);
        }

        // Conteúdo todo — informação E ações — desabilitado e esmaecido junto.
        public void Travar(bool sim) { _conteudo.IsEnabled = !sim; _conteudo.Opacity = sim ? 0.45d : 1d; }
    }
}
