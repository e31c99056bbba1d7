using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Artemis.FrontEnd.Shared;
using Color = System.Windows.Media.Color;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Artemis.FrontEnd.Suporte.Tutoriais
{
    /// <summary>
    /// A janela do tutorial em si: uma casca redonda com o mesmo cabeçalho
    /// das outras janelas do Artemis, o palco com a foto da tela à esquerda
    /// e, à direita, o painel com o texto do passo, ou um cartão central
    /// quando o passo não tem destaque. Desenha qualquer tutorial: a classe
    /// só olha os ids na hora de montar tudo, e o mesmo vale para os
    /// capítulos e as receitas, que entram no fluxo um tutorial de cada vez.
    /// </summary>
    public class ViewerJanela : Window
    {
        #region Constantes do layout
        public const double LARGURA_PAINEL = 380;
        /// <summary>
        /// Um pouco mais larga que o painel lateral quando o cartão de texto
        /// é o principal: mais respiro para o título e o texto, sem pesar
        /// mais que uma coluna de leitura confortável.
        /// </summary>
        public const double LARGURA_CARTAO_CENTRO = 420;
        private const double ALTURA_CABECALHO = 52;
        private const double MARGEM_PALCO = 24;
        private const double RAIO_JANELA = 16;
        private const double RAIO_CARTAO = 14;
        #endregion

        #region Estado
        readonly TutoriaisDados _d;
        string _tutId;
        string _capId;
        string _telaAtual;
        int _k0;
        bool _emFim;
        FimDoTutorial _aoFechar;
        Border _raiz;
        Border _palco;
        Border _painel;
        Border _centro;
        Grid _grade;
        Viewbox _viewbox;

        /// <summary>
        /// Só para a medição sem janela e sem Revit (TutorialUi.Auditoria);
        /// no uso normal é sempre falso.
        /// </summary>
        private static bool _semCentralizar;
        TextBlock _titulo;
        readonly ViewerImagens _imagens = new ViewerImagens();
        List<Passo> _fluxo = new List<Passo>();
        int _k = -1;

        // O tutorial com que o comando abriu a janela, quando a origem é o
        // comando: enquanto o usuário passeia por outros tutoriais, o "Usar
        // agora" do fim leva de volta a ele.
        string _tutDoComando;

        /// <summary>
        /// De onde a janela foi aberta: pelo Suporte ou pelo botão Tutorial
        /// de um comando. Muda os rótulos das opções do fim.
        /// </summary>
        public OrigemTutorial Origem { get; set; }

        /// <summary>
        /// O que a janela acabou fazendo, lido pelo comando depois do
        /// ShowDialog para fechar o Revit pelo caminho certo (fechar de
        /// verdade, usar agora, concluir, ou voltar ao Suporte).
        /// </summary>
        public FimDoTutorial Resultado { get; private set; }

        /// <summary>
        /// Aonde o Suporte vai depois deste tutorial acabar, quando o botão
        /// pede a volta, a mesma convenção dos links da casca: "vistas",
        /// "prefjan", ou nada, e nada abre na página "como".
        /// </summary>
        public string CentralPedida { get; private set; }

        /// <summary>
        /// O passo em que o tutorial está agora, para quem de fora precisa
        /// ler (a auditoria mede as margens com ele). Não existe no fim do
        /// tutorial.
        /// </summary>
        public Passo PassoAtual
        {
            // Null whenever no step is on screen: at the end screen, before any Iniciar, and after
            // _MostrarIndisponivel sets _k to -1.
            get { return _emFim || _k < 0 || _k >= _fluxo.Count ? null : _fluxo[_k]; }
        }

        /// <summary>
        /// O palco montado para o passo de agora, para medir o que ele mostra
        /// de fato (o tracejado do destaque, o tamanho da foto). Pode ser
        /// null.
        /// </summary>
        public PalcoMontado PalcoAtual { get; private set; }
        public string TutorialAtual { get { return _tutId; } }
        public string CapituloAtual { get { return _capId; } }

        /// <summary>Em que passo estamos no fluxo atual, a partir de zero.</summary>
        public int PosicaoNoFluxo { get { return _k - _k0; } }
        /// <summary>
        /// Counts only from _k0, so steps skipped at the start by pularFaixa are not part of the
        /// visible flow. For example, with 10 steps and _k0 = 1 this gives 9.
        /// </summary>
        public int TamanhoDoFluxo { get { return _fluxo.Count - _k0; } }
        public bool EmFim { get { return _emFim; } }

        /// <summary>
        /// Se o cartão de texto é o elemento principal do passo (sem destaque
        /// no palco): nesse caso ele sai do painel lateral fino e ocupa o
        /// centro da casca.
        /// </summary>
        public bool CartaoNoCentro { get; private set; }

        /// <summary>Os textos do passo de agora, para quem de fora precisa ler sem procurar dentro das árvores.</summary>
        public string RotuloAtual { get; private set; }
        public string TituloAtual { get; private set; }
        public bool AvisoFotoAusente { get; private set; }
        public bool MostraDicaClique { get; private set; }

        /// <summary>
        /// O viewbox em que o palco do passo é mostrado.
        /// </summary>
        public Viewbox Palco { get { return _viewbox; } }
        public Border Raiz { get { return _raiz; } }

        public Button BotaoVoltar { get; private set; }
        public Button BotaoProximo { get; private set; }
        public Button BotaoPular { get; private set; }
        public Button BotaoFechar { get; private set; }
        public CheckBox CaixaNaoAbrirSozinho { get; private set; }
        public FrameworkElement BarraTrilho { get; private set; }
        public FrameworkElement BarraPreenchida { get; private set; }
        public int FotosDecodificadas { get { return _imagens.Decodificadas; } }
        public List<Button> BotoesDoFim { get; } = new List<Button>();
        #endregion

        public ViewerJanela(TutoriaisDados dados, System.Windows.Size areaUtil)
        {
            _d = dados;
            Title = "Tutorial RaltaTix";
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI, Arial");
            FontSize = 13;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;

            // A mesma janela em qualquer monitor: ver TutorialUi.
            System.Windows.Size jan = ViewerMonitor.TamanhoJanela(areaUtil);
            Width = jan.Width;
            Height = jan.Height;

            _CarregarEstilos();
            Content = _MontarCasca();
            _AtualizarClip();
            // The clip is recomputed once the layout has real sizes. Focus is tried here, and if
            // the window is not active yet it is left for Activated.
            Loaded += delegate { _AtualizarClip(); _FocarSeAtiva(); };
            Activated += delegate { if (_focoPendente) _FocarSeAtiva(); };
            SizeChanged += delegate { _AtualizarClip(); };
            // PreviewKeyDown sees the keys before any child control does. _Seguro logs a failure
            // and swallows it, so a throwing handler never escapes to the Revit host.
            PreviewKeyDown += (s, e) => _Seguro("teclado", () => _Teclado(e));
        }

        bool _focoPendente;

        void _FocarSeAtiva()
        {
            try
            {
                // Com o TopMost ligado e o Focus() chamado enquanto a janela
                // não é a ativa, o Revit sobe para a frente no lugar, e é isso
                // que acabava fechando o tutorial. O foco fica para depois, no
                // Activated, quando a janela de fato ativar.
                if (!IsActive)
                {
                    // Focus is postponed, not dropped. The Activated handler retries it only while
                    // this flag is set.
                    _focoPendente = true;
                    return;
                }

                _focoPendente = false;
                Focus();
            }
            catch { }
        }

        void _CarregarEstilos()
        {
            try
            {
                // The shared style markup is wrapped into a ResourceDictionary at runtime. If
                // parsing fails, the failure is only logged, and every later TryFindResource
                // returns null, so the buttons keep their default look.
                var rd = (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(
                    "<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'"
                    + " xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>"
                    + ArtemisStyles.ResourcesXaml
                    + "</ResourceDictionary>");
                Resources.MergedDictionaries.Add(rd);
            }
            catch (Exception ex) { TutorialViewer.Registrar("estilos: " + ex.Message); }
        }

        #region Casca
        UIElement _MontarCasca()
        {
            _raiz = new Border
            {
                CornerRadius = new CornerRadius(RAIO_JANELA),
                Background = ArtemisTheme.FundoConteudoBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1)
            };

            var grade = new Grid();
            _grade = grade;
            grade.RowDefinitions.Add(new RowDefinition { Height = new GridLength(ALTURA_CABECALHO) });
            grade.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            _raiz.Child = grade;

            // Cabeçalho: o mesmo das outras janelas do Artemis.
            var cabecalho = new Border
            {
                Background = ArtemisTheme.CabecalhoBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            var ch = new Grid();
            ch.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ch.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ch.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cabecalho.Child = ch;

            var icone = new System.Windows.Controls.Image
            {
                Width = 22,
                Height = 22,
                Margin = new Thickness(20, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // A missing or broken logo leaves the icon empty instead of stopping the window from
            // being built.
            try { icone.Source = LogoArtemis.Icone; } catch { }
            RenderOptions.SetBitmapScalingMode(icone, BitmapScalingMode.HighQuality);
            ch.Children.Add(icone);

            _titulo = new TextBlock
            {
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoCabecalhoBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(_titulo, 1);
            ch.Children.Add(_titulo);

            var bf = new Button
            {
                Width = 36,
                Height = 30,
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = ArtemisTheme.TextoCabecalhoSubBrush,
                Focusable = false,
                FocusVisualStyle = null,
                Content = _IconeFechar()
            };
            BotaoFechar = bf;
            var stBF = TryFindResource("BtnFechar") as Style;
            if (stBF != null) BotaoFechar.Style = stBF;
            // The close button reports _aoFechar, which is Fechou during the steps and Concluiu
            // once the end screen has been reached.
            BotaoFechar.Click += (s, e) => _Seguro("fechar", () => _Fechar(_aoFechar));
            Grid.SetColumn(BotaoFechar, 2);
            ch.Children.Add(BotaoFechar);

            // The header has no system chrome, so it acts as the drag handle. DragMove throws if
            // the button is no longer down, which is why both the check and the try are there.
            cabecalho.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState != MouseButtonState.Pressed) return;
                try { DragMove(); } catch { }
            };
            grade.Children.Add(cabecalho);

            // Coluna esquerda (palco) e coluna direita (painel de texto); o
            // cartão central ocupa as duas quando é ele o principal, ver
            // _Hospedar. O palco fica na coluna 0, largura livre, e o painel
            // abre a coluna 1.
            var meio = new Grid();
            meio.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            meio.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetRow(meio, 1);
            grade.Children.Add(meio);

            // O viewbox é transparente por fora da imagem: o fundo continua do palco,
            // e é no palco que ClipToBounds corta tracejado e balão na casca.
            _viewbox = new Viewbox
            {
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly,
                Margin = new Thickness(MARGEM_PALCO),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The viewbox scales its content, so Ideal text formatting is used here instead of the
            // window's Display mode, which is tied to the pixel grid.
            TextOptions.SetTextFormattingMode(_viewbox, TextFormattingMode.Ideal);
            _palco = new Border
            {
                Background = ArtemisTheme.FundoJanelaBrush,
                ClipToBounds = true,
                Child = _viewbox
            };
            meio.Children.Add(_palco);

            _painel = new Border
            {
                Width = LARGURA_PAINEL,
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1, 0, 0, 0)
            };
            Grid.SetColumn(_painel, 1);
            meio.Children.Add(_painel);

            _centro = new Border
            {
                Width = LARGURA_CARTAO_CENTRO,
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(RAIO_CARTAO),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(MARGEM_PALCO),
                Visibility = Visibility.Collapsed,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 30,
                    ShadowDepth = 6,
                    Direction = 270,
                    Opacity = 0.18
                }
            };
            // The card spans both columns so it centres across the whole middle area. It starts
            // collapsed, and _Hospedar switches between it and the side panel.
            Grid.SetColumnSpan(_centro, 2);
            meio.Children.Add(_centro);

            return _raiz;
        }

        void _AtualizarClip()
        {
            if (_raiz == null) return;
            double w = _raiz.ActualWidth;
            double h = _raiz.ActualHeight;
            // Before the first layout pass ActualWidth and ActualHeight are 0. The requested Width
            // and Height, already fixed in the constructor, stand in until then.
            if (w <= 0 || h <= 0)
            {
                w = Width;
                h = Height;
            }
            // Width and Height can still be NaN, meaning auto. Without a usable size no clip is
            // set at all.
            if (double.IsNaN(w) || double.IsNaN(h) || w <= 0 || h <= 0) return;
            _raiz.Clip = new RectangleGeometry(new Rect(0, 0, w, h), RAIO_JANELA, RAIO_JANELA);

            if (_grade == null) return;

            // Cabeçalho e palco seguem a casca, mas o recorte deles fica para
            // dentro da borda, para não riscarem por cima dos cantos
            // arredondados.
            double borda = _raiz.BorderThickness.Left;
            // The inner content sits inside the 1-pixel border, so it loses one border on each
            // side, and its corner radius shrinks by the same amount. For example, a 1000×700
            // window gives a 998×698 clip with radius 15.
            double w2 = w - 2 * borda;
            double h2 = h - 2 * borda;
            if (w2 > 0 && h2 > 0)
                _grade.Clip = new RectangleGeometry(new Rect(0, 0, w2, h2), RAIO_JANELA - borda, RAIO_JANELA - borda);
        }
        #endregion

        #region Onde a janela abre (centralizada no Revit, nunca na tela)
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The measuring path has no Revit window to centre on, so it skips this step entirely.
            if (_semCentralizar) return;
            try { RevitWindowCentering.CentralizarNoRevit(this); }
            catch (Exception ex) { TutorialViewer.Registrar("centralizar: " + ex.GetType().Name + ": " + ex.Message); }
        }
        #endregion

        #region Fluxo
        /// <summary>
        /// Começa a passear por um tutorial. Se <paramref name="capId"/> vier
        /// preenchido, só os passos daquele capítulo entram no fluxo, se não,
        /// o tutorial inteiro. <paramref name="pularFaixa"/> faz o fluxo
        /// começar no passo da tela que já estava aberta, ou, sem ela, saltar
        /// a faixa 'revit' do primeiro passo; para os tutoriais que não pedem
        /// faixa não muda nada.
        /// </summary>
        public void Iniciar(string tutId, string capId = null, int passoIndice = -1, bool pularFaixa = false)
        {
            _emFim = false;
            _aoFechar = FimDoTutorial.Fechou;
            BotoesDoFim.Clear();
            // All end-screen and step state is reset first, because Iniciar is also called again
            // from the end-screen options while the window is still open.
            CaixaNaoAbrirSozinho = null;

            // Only the first tutorial opened from a command is remembered. Tutorials opened later
            // from the end options never replace it, so "Usar agora" can still lead back to the
            // command.
            if (Origem == OrigemTutorial.Comando && _tutDoComando == null
                && !string.IsNullOrEmpty(tutId))
                _tutDoComando = tutId;

            Capitulo cap = null;
            // A valid chapter overrides tutId with the tutorial it belongs to. An unknown or empty
            // chapter id is dropped, and the whole tutorial is shown instead.
            if (!string.IsNullOrEmpty(capId) && _d != null && _d.Capitulos.TryGetValue(capId, out cap))
            {
                if (!string.IsNullOrEmpty(cap.TutId)) tutId = cap.TutId;
            }
            else capId = null;

            _tutId = tutId;
            _capId = capId;
            var tu = _Tut(tutId);
            _titulo.Text = tu != null ? tu.Nome : "Tutoriais";

            // The list is replaced before the try, so a failing PassosDoFluxo leaves an empty
            // flow, and the window falls through to the "not available" screen.
            _fluxo = new List<Passo>();
            try
            {
                if (_d != null && !string.IsNullOrEmpty(tutId))
                    _fluxo = _d.PassosDoFluxo(tutId, capId);
            }
            catch (Exception ex) { TutorialViewer.Registrar("fluxo " + tutId + ": " + ex.Message); }

            if (_fluxo.Count == 0) { _MostrarIndisponivel(tu); return; }

            int inicio = 0;
            // _k0 stays 0 unless pularFaixa moves the start. That is why an explicit passoIndice
            // start still lets the user go back to the first step.
            _k0 = 0;
            if (passoIndice >= 0)
            {
                // passoIndice is matched against Passo.Indice, not against the position in the
                // list. An index that is not found silently starts at the first step.
                int achado = _fluxo.FindIndex(p => p.Indice == passoIndice);
                if (achado >= 0) inicio = achado;
            }
            else if (pularFaixa && capId == null)
            {
                // Começa na tela atual (a que o usuário já abriu), no primeiro
                // passo dela que não seja a faixa; sem ela, só salta a faixa
                // quando já houver outro passo depois.
                int achado = string.IsNullOrEmpty(_telaAtual)
                    ? -1
                    : _fluxo.FindIndex(p => !p.AlvoFaixa && p.TelaId == _telaAtual);
                // With no matching screen, the 'revit' strip step is skipped only when another
                // step follows it. A flow made of a single strip step still shows that step.
                if (achado < 0) achado = (_fluxo[0].AlvoFaixa && _fluxo.Count > 1) ? 1 : 0;

                inicio = achado;
                // Because the skipped steps sit below _k0, Voltar cannot reach them, and the
                // progress bar and the "x de y" counter do not count them.
                _k0 = achado;
            }
            _IrPara(inicio);
        }

        public void Proximo()
        {
            if (_emFim || _fluxo.Count == 0) return;
            // Próximo on the last step ends the tutorial instead of moving.
            if (_k < _fluxo.Count - 1) _IrPara(_k + 1);
            else Concluir();
        }

        public void Voltar()
        {
            if (_emFim || _fluxo.Count == 0) return;
            // Going back stops at _k0, not at 0.
            if (_k > _k0) _IrPara(_k - 1);
        }

        /// <summary>
        /// Skipping always reports Fechou, even for a flow that has not started.
        /// </summary>
        public void Pular() { _Fechar(FimDoTutorial.Fechou); }

        void _IrPara(int k)
        {
            if (k < 0 || k >= _fluxo.Count) return;
            _k = k;
            _emFim = false;
            var p = _fluxo[k];

            var palco = _MontarPalco(p, true);
            PalcoAtual = palco;
            // A strip step records "revit" as the current screen. A later Iniciar with pularFaixa
            // then looks for a non-strip step whose TelaId equals this value.
            _telaAtual = p.AlvoFaixa ? "revit" : p.TelaId;

            bool temConteudo = palco != null && palco.TemConteudo;
            bool temDestaque = temConteudo && palco.Destaque != null;
            // When the photo is missing, the viewbox is emptied so the previous step's picture
            // does not stay on the stage.
            _viewbox.Child = temConteudo ? palco.Raiz : null;

            // Quando o passo permite, clicar no próprio destaque avança como
            // o "Próximo".
            if (temDestaque && p.Clique)
            {
                palco.Destaque.Cursor = Cursors.Hand;
                palco.Destaque.MouseLeftButtonDown += (s, e) =>
                {
                    e.Handled = true;
                    // The click is honoured only if this exact step is still the one shown and the
                    // end screen is not up. This keeps a late click on an old highlight from
                    // advancing the flow twice.
                    _Seguro("destaque", () => { if (!_emFim && _k == k) Proximo(); });
                };
            }

            // A step without a highlight moves its text into the centre card. It has no footer of
            // its own, so the footer is passed in with the content.
            _Hospedar(_ConteudoPasso(p, temConteudo, temDestaque), _RodapePasso(), !temDestaque);
        }

        PalcoMontado _MontarPalco(Passo p, bool comDestaque)
        {
            try
            {
                // Strip steps draw the Revit strip of the tutorial and never look at Telas.
                if (p.AlvoFaixa) return ViewerPalco.MontarFaixa(_d, p.TutId, comDestaque);

                Tela t = null;
                if (string.IsNullOrEmpty(p.TelaId) || _d == null
                    || !_d.Telas.TryGetValue(p.TelaId, out t))
                    return new PalcoMontado { Aviso = "tela '" + p.TelaId + "' fora do conteúdo" };

                if (string.IsNullOrEmpty(t.Img))
                    return new PalcoMontado { W = t.W, H = t.H, Aviso = "tela '" + t.Id + "' ainda sem foto" };

                return ViewerPalco.MontarFoto(_d, t, p, _imagens, comDestaque);
            }
            catch (Exception ex)
            {
                TutorialViewer.Registrar("palco do passo " + p.Indice + ": " + ex.GetType().Name + ": " + ex.Message);
                // Any failure while building the stage becomes a warning on an empty stage, so one
                // broken step never stops the tutorial.
                return new PalcoMontado { Aviso = ex.GetType().Name + ": " + ex.Message };
            }
        }
        #endregion

        #region Conteúdo dos passos
        FrameworkElement _ConteudoPasso(Passo p, bool temPalco, bool temDestaque)
        {
            var cont = new StackPanel();

            RotuloAtual = _Rotulo(p);
            cont.Children.Add(_TextoRotulo(RotuloAtual));

            // Both values are measured from _k0, the same base used by PosicaoNoFluxo and
            // TamanhoDoFluxo.
            int total = _fluxo.Count - _k0;
            int neste = _k - _k0;
            var linha = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // A trilha vira uma barra de progresso de verdade, preenchida com
            // a cor da marca até o passo em que o usuário está, leitura de
            // relance de "onde estou" sem precisar ler o indicador "2 de 9".
            var trilho = new Grid { Height = 4, VerticalAlignment = VerticalAlignment.Center };
            // The two star columns split the track in proportion. For example, on step 2 of 9
            // (neste = 1) they get 2* and 7*, so 2/9 of the track is filled.
            trilho.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(neste + 1, GridUnitType.Star) });
            // Max keeps the width at 0 or more. On the last step the second column is 0*, so the
            // fill covers the whole track.
            trilho.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0, total - neste - 1), GridUnitType.Star) });
            var trilhoFundo = new Border
            {
                CornerRadius = new CornerRadius(2),
                Background = ArtemisTheme.BordaBrush
            };
            Grid.SetColumnSpan(trilhoFundo, 2);
            trilho.Children.Add(trilhoFundo);
            var trilhoPreenchido = new Border
            {
                CornerRadius = new CornerRadius(2),
                Background = ArtemisTheme.BotaoPrimarioBrush
            };
            trilho.Children.Add(trilhoPreenchido);
            BarraTrilho = trilho;
            BarraPreenchida = trilhoPreenchido;
            linha.Children.Add(trilho);

            var indic = new TextBlock
            {
                Text = (neste + 1) + " de " + total,
                FontSize = 12,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(indic, 1);
            linha.Children.Add(indic);
            cont.Children.Add(linha);

            TituloAtual = ViewerTexto.SemMarcas(p.Tit);
            cont.Children.Add(new TextBlock
            {
                Text = TituloAtual,
                FontSize = 19,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 18, 0, 0)
            });

            var txt = new TextBlock
            {
                FontSize = 13.5,
                LineHeight = 21,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0)
            };
            ViewerTexto.Preencher(txt, p.Txt);
            cont.Children.Add(txt);

            // A nota é uma dica que vale ler mas não precisa decorar: vai num
            // cartão discreto separado do texto principal.
            if (!string.IsNullOrEmpty(p.Nota))
            {
                var notaTxt = new TextBlock
                {
                    FontSize = 12.5,
                    LineHeight = 19,
                    Foreground = ArtemisTheme.TextoCabecalhoSubBrush,
                    TextWrapping = TextWrapping.Wrap
                };
                ViewerTexto.Preencher(notaTxt, p.Nota);
                cont.Children.Add(new Border
                {
                    Background = ArtemisTheme.FundoSecaoSutilBrush,
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12, 9, 12, 10),
                    Margin = new Thickness(0, 14, 0, 0),
                    Child = notaTxt
                });
            }

            // The hint appears only when the highlight really exists and the step allows clicking
            // it, matching the handler attached in _IrPara.
            MostraDicaClique = p.Clique && temDestaque;
            if (MostraDicaClique)
            {
                var dica = new Grid { Margin = new Thickness(0, 16, 0, 0) };
                dica.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                dica.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var mao = _IconeMao();
                dica.Children.Add(mao);

                var txtDica = new TextBlock
                {
                    Text = "Clique no destaque para continuar",
                    FontSize = 12.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = ArtemisTheme.AcaoLinkBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                };
                Grid.SetColumn(txtDica, 1);
                dica.Children.Add(txtDica);
                cont.Children.Add(dica);
            }

            // The warning follows the absence of stage content, not the Aviso text of the stage.
            AvisoFotoAusente = !temPalco;
            if (AvisoFotoAusente)
            {
                cont.Children.Add(new TextBlock
                {
                    Text = "Foto desta tela indisponível.",
                    FontSize = 12,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    Margin = new Thickness(0, 14, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
            }
            return cont;
        }

        FrameworkElement _RodapePasso()
        {
            // The first step here is _k0, so Voltar is disabled on the first visible step even
            // when earlier strip steps exist.
            bool primeiro = _k <= _k0;
            bool ultimo = _k >= _fluxo.Count - 1;

            var grade = new Grid();
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            BotaoVoltar = _BotaoCasa("Voltar", "BtnPillOutline");
            BotaoVoltar.IsEnabled = !primeiro;
            BotaoVoltar.Opacity = primeiro ? 0.4 : 1;
            BotaoVoltar.Click += (s, e) => _Seguro("voltar", Voltar);
            grade.Children.Add(BotaoVoltar);

            BotaoProximo = _BotaoCasa(ultimo ? "Concluir" : "Próximo", "BtnPillPrimary");
            BotaoProximo.Click += (s, e) => _Seguro("proximo", Proximo);
            Grid.SetColumn(BotaoProximo, 2);
            grade.Children.Add(BotaoProximo);

            // A saída e o "não abrir de novo" ficam abaixo da dupla de ação
            // principal, sem disputar o mesmo nível de atenção: o padrão de
            // mercado deixa ir embora à vontade mas não convida dispensar cedo.
            var saida = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            saida.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            saida.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            saida.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetRow(saida, 1);
            Grid.SetColumnSpan(saida, 3);
            grade.Children.Add(saida);

            BotaoPular = _BotaoLink("Pular tutorial");
            BotaoPular.Click += (s, e) => _Seguro("pular", Pular);
            BotaoPular.VerticalAlignment = VerticalAlignment.Center;
            saida.Children.Add(BotaoPular);

            // Um tutorial que abre sozinho à primeira vez cansa rápido para
            // quem já é do time: oferecer "não abrir de novo" aqui, no próprio
            // passeio, resolve na hora sem precisar ir até o Painel.
            CaixaNaoAbrirSozinho = null;
            // The option is offered only for whole tutorials, not for single chapters. The id is
            // copied into a local, so the handlers keep acting on the tutorial that built this
            // footer even after Iniciar changes _tutId.
            if (_capId == null && !string.IsNullOrEmpty(_tutId))
            {
                string idDesteTutorial = _tutId;
                bool jaOculto = false;
                // If reading the progress state fails, the box starts unchecked.
                try { jaOculto = TutoriaisProgresso.Oculto(idDesteTutorial); }
                catch { }
                var caixa = OfertaTutorialWindow.NovaCaixa("Não abrir sozinho", jaOculto, false);
                ((TextBlock)caixa.Content).Foreground = ArtemisTheme.TextoDicaBrush;
                caixa.ToolTip = "Este tutorial não abre mais sozinho; continua no Suporte";
                caixa.VerticalAlignment = VerticalAlignment.Center;
                caixa.Margin = new Thickness(12, 0, 0, 0);
                caixa.Checked += (s, e) => _Seguro("nao abrir sozinho", () => TutoriaisProgresso.Ocultar(idDesteTutorial, true));
                caixa.Unchecked += (s, e) => _Seguro("nao abrir sozinho", () => TutoriaisProgresso.Ocultar(idDesteTutorial, false));
                Grid.SetColumn(caixa, 2);
                saida.Children.Add(caixa);
                CaixaNaoAbrirSozinho = caixa;
            }

            return grade;
        }

        void _Hospedar(FrameworkElement conteudo, FrameworkElement rodape, bool noCentro)
        {
            CartaoNoCentro = noCentro;
            if (noCentro)
            {
                // Cartão central, largo de leitura: o painel lateral fino (e
                // tudo que ele hospedaria) sai do caminho por inteiro.
                _painel.Child = null;
                _painel.Visibility = Visibility.Collapsed;

                var pilhaCentro = new StackPanel
                {
                    Margin = new Thickness(26, MARGEM_PALCO, 26, 22)
                };
                pilhaCentro.Children.Add(conteudo);
                if (rodape != null)
                {
                    rodape.Margin = new Thickness(0, 22, 0, 0);
                    pilhaCentro.Children.Add(rodape);
                }
                _centro.Child = pilhaCentro;
                _centro.Visibility = Visibility.Visible;
                return;
            }

            _centro.Child = null;
            _centro.Visibility = Visibility.Collapsed;

            // The footer docks at the bottom before the scroller fills the rest. Long text
            // scrolls, and the navigation buttons stay in view.
            var pilha = new DockPanel { LastChildFill = true, Margin = new Thickness(26, MARGEM_PALCO, 26, 22) };
            if (rodape != null)
            {
                rodape.Margin = new Thickness(0, 18, 0, 0);
                DockPanel.SetDock(rodape, Dock.Bottom);
                pilha.Children.Add(rodape);
            }
            var rolagem = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Focusable = false,
                Content = conteudo
            };
            pilha.Children.Add(rolagem);
            _painel.Child = pilha;
            _painel.Visibility = Visibility.Visible;
        }

        string _Rotulo(Passo p)
        {
            var tu = _Tut(p.TutId);
            // With no tutorial data, the label falls back to the raw id, or to an empty text.
            string raiz = tu == null ? (p.TutId ?? "") : tu.Nome;

            Capitulo cap = null;
            if (_d == null || p.CapId == null || !_d.Capitulos.TryGetValue(p.CapId, out cap))
                return raiz;
            // Recipes are labelled on their own and never carry the tutorial name.
            if (cap.Receita) return "Como fazer · " + cap.Titulo;
            if (cap.Extra) return raiz + " · " + cap.Titulo;

            var mais = new List<Capitulo>();
            // Chapter numbers count only the regular chapters of the same tutorial, in
            // CapitulosEmOrdem order, so extras and recipes do not shift the numbering.
            foreach (var c in _d.CapitulosEmOrdem)
                if (c.TutId == p.TutId && !c.Receita && !c.Extra) mais.Add(c);
            int i = mais.IndexOf(cap);
            return raiz + " · " + (i + 1) + ". " + cap.Titulo;
        }

        Tutorial _Tut(string id)
        {
            Tutorial t = null;
            if (_d != null && !string.IsNullOrEmpty(id)) _d.Tutoriais.TryGetValue(id, out t);
            return t;
        }

        public void Concluir()
        {
            // This guard keeps a second call on the end screen, or a call on an empty flow, from
            // rebuilding the end screen and marking the tutorial done again.
            if (_emFim || _fluxo.Count == 0) return;
            Capitulo cap = null;
            if (_capId != null && _d != null) _d.Capitulos.TryGetValue(_capId, out cap);
            var tu = _Tut(_tutId);
            string tutId = _tutId;
            // Only a full tutorial is marked as done. Finishing a chapter or a recipe never counts
            // as finishing the tutorial.
            if (cap == null) TutoriaisProgresso.MarcarFeito(tutId);

            var ops = new List<OpcaoFim>();
            string rotulo, titulo;
            string texto = null;

            if (cap != null && cap.Receita)
            {
                rotulo = "Como fazer · " + cap.Titulo;
                titulo = "Pronto";
                ops.Add(new OpcaoFim(_RotuloUsarAgora(tutId, true), null, true,
                    () => _Fechar(FimDoTutorial.UsarAgora)));
                ops.Add(_OpcaoSuporte("como"));
            }
            else if (cap != null)
            {
                // The label is taken from the last step of the flow, so a finished chapter keeps
                // its chapter label and number.
                rotulo = _Rotulo(_fluxo[_fluxo.Count - 1]);
                titulo = "Pronto";
                ops.Add(new OpcaoFim("Fazer o tutorial completo", tu != null ? tu.Nome : null, true,
                    () => Iniciar(tutId, null, -1, true)));
                ops.Add(new OpcaoFim("Outros tópicos", null, false,
                    () => _VoltarAoSuporte(tutId)));
                ops.Add(new OpcaoFim("Fechar", null, false,
                    () => _Fechar(FimDoTutorial.UsarAgora)));
            }
            else
            {
                rotulo = tu != null ? tu.Nome : tutId;
                titulo = tu != null && !string.IsNullOrEmpty(tu.FimTitulo) ? tu.FimTitulo : "Pronto";
                texto = tu != null && !string.IsNullOrEmpty(tu.FimTexto) ? tu.FimTexto : "Você viu o essencial deste comando.";

                var proximos = tu != null ? tu.Proximos : new List<ProximoTutorial>();
                var usarAgora = new OpcaoFim(_RotuloUsarAgora(tutId, false), null, false,
                    () => _Fechar(FimDoTutorial.UsarAgora));

                // Only "pref" reverses the priority. Its first next-tutorial option becomes the
                // primary button, and "Usar agora" drops below the others.
                if (tutId == "pref" && proximos.Count > 0)
                {
                    // Com opções guardadas nas Preferências, o primeiro
                    // próximo passa a ser o primário (botão escuro), para o
                    // fim do tutorial convidar a rever as opções antes de
                    // fechar: o "Usar agora" volta a ser um botão do meio.
                    for (int i = 0; i < proximos.Count; i++)
                        ops.Add(_OpcaoProximo(proximos[i], i == 0));
                    ops.Add(usarAgora);
                }
                else
                {
                    usarAgora.Primario = true;
                    ops.Add(usarAgora);
                    foreach (var px in proximos)
                        ops.Add(_OpcaoProximo(px, false));
                }

                ops.Add(_OpcaoSuporte(null));
            }

            // From here on, Escape, the X and next-tutorial options without a target all report
            // Concluiu instead of Fechou.
            _aoFechar = FimDoTutorial.Concluiu;
            _MostrarFim(rotulo, titulo, texto, ops, true);
        }

        /// <summary>
        /// O rótulo da opção que tira o usuário do tutorial para ele usar
        /// agora o que acabou de aprender. Quando o tutorial foi aberto pelo
        /// botão Tutorial de um comando e o usuário passou para outro
        /// tutorial, o rótulo leva de volta ao comando que abriu a janela.
        /// </summary>
        string _RotuloUsarAgora(string tutId, bool receita)
        {
            // The "go back" wording appears only when the window was opened from a command and the
            // user has since moved to another tutorial. Unknown command ids fall back to "Usar
            // agora".
            if (Origem == OrigemTutorial.Comando && _tutDoComando != null
                && tutId != _tutDoComando)
            {
                if (_tutDoComando == "cv") return "Voltar ao Criar Vistas";
                if (_tutDoComando == "dv") return "Voltar a detalhar";
                if (_tutDoComando == "prefjan") return "Voltar às Preferências";
                return "Usar agora";
            }
            return _RotuloUsar(tutId, receita);
        }

        static string _RotuloUsar(string tutId, bool receita)
        {
            if (tutId == "dv") return "Detalhar agora";
            // For "pref" and "fam", a recipe leads straight to detailing, while the whole tutorial
            // leads back to it.
            if (tutId == "pref" || tutId == "fam") return receita ? "Detalhar agora" : "Voltar a detalhar";
            return "Usar agora";
        }

        OpcaoFim _OpcaoProximo(ProximoTutorial px, bool primario)
        {
            if (!string.IsNullOrEmpty(px.TutId))
            {
                string id = px.TutId;
                return new OpcaoFim(px.Titulo, px.Sub, primario, () => Iniciar(id, null, -1, false));
            }
            if (!string.IsNullOrEmpty(px.Central))
            {
                string central = px.Central;
                return new OpcaoFim(px.Titulo, px.Sub, primario, () => _VoltarAoSuporte(central));
            }
            // An entry with neither a tutorial nor a Central page simply closes the window, with
            // the current end result.
            return new OpcaoFim(px.Titulo, px.Sub, primario, () => _Fechar(_aoFechar));
        }

        OpcaoFim _OpcaoSuporte(string pagina)
        {
            // Aberto pelo comando, o Suporte ficou para trás e a opção o
            // abre; aberto do Suporte, ela só volta a ele.
            if (Origem == OrigemTutorial.Comando)
                return new OpcaoFim("Outros tutoriais", "Abre o Suporte", false,
                    () => _VoltarAoSuporte(pagina));

            return new OpcaoFim("Voltar ao Suporte", null, false,
                () => _VoltarAoSuporte(pagina));
        }

        void _VoltarAoSuporte(string pagina)
        {
            // This must be set before _Fechar, because the caller reads it after ShowDialog
            // returns.
            CentralPedida = pagina;
            _Fechar(FimDoTutorial.VoltarAoSuporte);
        }

        void _MostrarIndisponivel(Tutorial tu)
        {
            // With _k at -1, PassoAtual is null, and _MostrarFim draws no stage.
            _k = -1;
            _k0 = 0;
            // Sem passo nenhum para mostrar, a janela oferece só a saída.
            var ops = new List<OpcaoFim>
            {
                // Aberto do comando, é fechar mesmo; nos outros casos, volta
                // ao Suporte.
                Origem == OrigemTutorial.Comando
                    ? new OpcaoFim("Fechar", null, true, () => _Fechar(FimDoTutorial.Fechou))
                    : new OpcaoFim("Voltar ao Suporte", null, true, () => _VoltarAoSuporte(null))
            };
            _MostrarFim(tu != null ? tu.Nome : "Tutoriais", tu != null ? tu.Nome : "Tutorial",
                "Este tutorial ainda está sendo montado.", ops, false);
        }

        void _MostrarFim(string rotulo, string titulo, string texto, List<OpcaoFim> ops, bool comPalco)
        {
            _emFim = true;
            PalcoMontado palco = null;
            // The end screen shows the last step's photo without the highlight. Without a photo,
            // the end options move to the centre card.
            if (comPalco && _k >= 0 && _k < _fluxo.Count)
                palco = _MontarPalco(_fluxo[_k], false);
            PalcoAtual = palco;
            bool temConteudo = palco != null && palco.TemConteudo;
            _viewbox.Child = temConteudo ? palco.Raiz : null;

            MostraDicaClique = false;
            AvisoFotoAusente = false;
            BotaoVoltar = null;
            BotaoProximo = null;
            BotaoPular = null;
            BarraTrilho = null;
            BarraPreenchida = null;
            CaixaNaoAbrirSozinho = null;

            var cont = new StackPanel();
            RotuloAtual = rotulo;
            TituloAtual = titulo;
            if (!string.IsNullOrEmpty(rotulo)) cont.Children.Add(_TextoRotulo(rotulo));
            cont.Children.Add(new TextBlock
            {
                Text = titulo ?? "",
                FontSize = 21,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0)
            });
            if (!string.IsNullOrEmpty(texto))
            {
                var t = new TextBlock
                {
                    FontSize = 13.5,
                    LineHeight = 21,
                    Foreground = ArtemisTheme.TextoCorpoBrush,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 10, 0, 0)
                };
                ViewerTexto.Preencher(t, texto);
                cont.Children.Add(t);
            }

            var opcoes = new StackPanel { Margin = new Thickness(0, 22, 0, 0) };
            BotoesDoFim.Clear();
            foreach (var op in ops)
            {
                var b = _BotaoOpcao(op);
                opcoes.Children.Add(b);
                BotoesDoFim.Add(b);
            }
            cont.Children.Add(opcoes);
            // End screens have no footer, so navigation, skipping and the "não abrir sozinho" box
            // all disappear, and their properties were nulled above.
            _Hospedar(cont, null, !temConteudo);
        }
        #endregion

        #region Teclado e cabeçalho
        void _Teclado(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Escape closes with _aoFechar, which is Fechou during the steps and Concluiu
                // after the end screen.
                _Fechar(_aoFechar);
                return;
            }
            // On the end screen only Escape is handled. Arrow keys and Enter are left to the
            // option buttons.
            if (_emFim) return;
            if (e.Key == Key.Right || e.Key == Key.Enter)
            {
                e.Handled = true;
                Proximo();
            }
            else if (e.Key == Key.Left)
            {
                e.Handled = true;
                Voltar();
            }
        }

        void _Fechar(FimDoTutorial r)
        {
            // Resultado is set before Close, so the ShowDialog caller reads the right outcome even
            // if Close throws and the failure is only logged.
            Resultado = r;
            try { Close(); } catch (Exception ex) { TutorialViewer.Registrar("fechar: " + ex.Message); }
        }

        /// <summary>
        /// Every user action goes through this method. A failure is logged with where it happened
        /// and then swallowed, so an exception never reaches the Revit host.
        /// </summary>
        static void _Seguro(string onde, Action a)
        {
            try { a(); }
            catch (Exception ex) { TutorialViewer.Registrar(onde + ": " + ex.GetType().Name + ": " + ex.Message); }
        }

        #region Botões e fábricas visuais
        static TextBlock _TextoRotulo(string s)
        {
            return new TextBlock
            {
                Text = s ?? "",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoDicaBrush,
                TextWrapping = TextWrapping.Wrap
            };
        }

        Button _BotaoCasa(string texto, string estilo)
        {
            var b = new Button
            {
                Content = texto,
                FontSize = 13,
                Padding = new Thickness(20, 9, 20, 9),
                MinWidth = 104,
                Focusable = false,
                FocusVisualStyle = null,
                Cursor = Cursors.Hand
            };
            // If the style is missing, for example because the style parse failed, the button
            // keeps the default WPF look.
            var st = TryFindResource(estilo) as Style;
            if (st != null) b.Style = st;
            return b;
        }

        static Button _BotaoLink(string texto)
        {
            var tb = new TextBlock
            {
                Text = texto,
                FontSize = 12.5,
                Foreground = ArtemisTheme.TextoDicaBrush
            };
            var b = new Button
            {
                Content = tb,
                HorizontalAlignment = HorizontalAlignment.Left,
                Cursor = Cursors.Hand,
                Focusable = false,
                FocusVisualStyle = null,
                Background = Brushes.Transparent,
                Padding = new Thickness(0, 2, 0, 2)
            };
            // The link look comes from swapping the text colour on hover, since the button itself
            // has a transparent background.
            b.MouseEnter += (s, e) => tb.Foreground = ArtemisTheme.AcaoLinkBrush;
            b.MouseLeave += (s, e) => tb.Foreground = ArtemisTheme.TextoDicaBrush;
            return b;
        }

        // Desenhado, sem caractere unicode: o traço segue o Foreground do
        // botão em que o X está.
        static UIElement _IconeFechar()
        {
            var x = new Path
            {
                Data = Geometry.Parse("M 1,1 L 9,9 M 9,1 L 1,9"),
                Width = 10,
                Height = 10,
                Stretch = Stretch.None,
                StrokeThickness = 1.5,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
            // The stroke is bound to the inherited Foreground, so the X follows whatever colour
            // the header button or its style sets.
            x.SetBinding(Path.StrokeProperty, new System.Windows.Data.Binding
            {
                Path = new PropertyPath(System.Windows.Documents.TextElement.ForegroundProperty),
                RelativeSource = System.Windows.Data.RelativeSource.Self
            });
            return x;
        }

        // Mão de indicar, desenhada em traço com a cor de link da casca.
        static UIElement _IconeMao()
        {
            var mao = new Path
            {
                Data = Geometry.Parse(
                    // Polegar em L: da base da palma até a ponta encurvada
                    "M9,11 V6 A2,2 0 0 1 13,6 V11 "
                    // Indicador, esticado
                    + "M13,10 A2,2 0 0 1 17,10 V12 "
                    // Médio
                    + "M17,12 A2,2 0 0 1 21,12 V15 "
                    // Palma, punho inteiro até voltar à base do polegar
                    + "A6,6 0 0 1 15,21 H13 A6,6 0 0 1 8,18.3 L5,14.5 A1.8,1.8 0 0 1 8,12.5 L9,14"),
                Width = 24,
                Height = 24,
                Stretch = Stretch.None,
                Stroke = ArtemisTheme.AcaoLinkBrush,
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round
            };
            // The path is drawn on a 24-unit grid, and the Viewbox scales it down to 16 pixels to
            // sit next to the hint text.
            var caixa = new Viewbox { Width = 16, Height = 16, Child = mao, VerticalAlignment = VerticalAlignment.Center };
            return caixa;
        }
        #endregion

        sealed class OpcaoFim
        {
            public string Titulo;
            public string Sub;
            public bool Primario;
            public Action Acao;

            public OpcaoFim(string titulo, string sub, bool primario, Action acao)
            {
                Titulo = titulo;
                Sub = sub;
                Primario = primario;
                Acao = acao;
            }
        }

        Button _BotaoOpcao(OpcaoFim op)
        {
            // Cartão redondo que se destaca da folha conforme o mouse passa:
            // o fundo escuro já não fica atrás de cada botão gritando junto
            // com o texto, o hover é sutil mas dá a sensação de "clicável",
            // igual aos outros botões do Artemis.
            var tpl = new ControlTemplate(typeof(Button));
            // The template part is named "bg" so the triggers below can target the border by name.
            var bg = new FrameworkElementFactory(typeof(Border), "bg");
            bg.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            bg.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            bg.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
            bg.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
            bg.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
            var pres = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            pres.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            pres.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            bg.AppendChild(pres);
            tpl.VisualTree = bg;

            var gatilho = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
            // The primary button only fades on hover. Secondary buttons change both background and
            // border.
            if (op.Primario) gatilho.Setters.Add(new Setter(Button.OpacityProperty, 0.9, "bg"));
            else
            {
                gatilho.Setters.Add(new Setter(Border.BackgroundProperty, ArtemisTheme.NavAtivoFundoBrush, "bg"));
                gatilho.Setters.Add(new Setter(Border.BorderBrushProperty, ArtemisTheme.BotaoPrimarioBrush, "bg"));
            }
            tpl.Triggers.Add(gatilho);
            Brush fg = op.Primario ? ArtemisTheme.TextoSobreAcentoBrush : ArtemisTheme.TextoTituloBrush;
            var conteudo = new Grid();
            conteudo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            conteudo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var cont = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            cont.Children.Add(new TextBlock
            {
                Text = op.Titulo ?? "",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = fg,
                TextWrapping = TextWrapping.Wrap
            });
            if (!string.IsNullOrEmpty(op.Sub))
                cont.Children.Add(new TextBlock
                {
                    Text = op.Sub,
                    FontSize = 12,
                    Margin = new Thickness(0, 2, 0, 0),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = op.Primario ? ArtemisTheme.TextoSobreAcentoBrush : ArtemisTheme.TextoDicaBrush,
                    Opacity = op.Primario ? 0.85 : 1
                });
            conteudo.Children.Add(cont);

            var seta = new Path
            {
                Data = Geometry.Parse("M 4,2 L 8,6 L 4,10"),
                Width = 12,
                Height = 12,
                Stretch = Stretch.None,
                Stroke = op.Primario ? ArtemisTheme.TextoSobreAcentoBrush : ArtemisTheme.TextoDicaBrush,
                StrokeThickness = 1.6,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };
            Grid.SetColumn(seta, 1);
            conteudo.Children.Add(seta);

            var b = new Button
            {
                Template = tpl,
                Content = conteudo,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = op.Primario ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.FundoCardBrush,
                BorderBrush = op.Primario ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(16, 11, 14, 11),
                Margin = new Thickness(0, 0, 0, 8),
                Cursor = Cursors.Hand,
                Focusable = false,
                FocusVisualStyle = null,
                Tag = op.Primario ? "primario" : "secundario"
            };
            // The title is used only as a label in the log if the action fails.
            b.Click += (s, e) => _Seguro("fim: " + op.Titulo, op.Acao);
            return b;
        }
        #endregion
    }
}
