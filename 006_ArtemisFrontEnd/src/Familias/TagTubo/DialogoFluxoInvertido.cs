/*
 * Builds and runs a borderless modal WPF dialog inside Revit, where the user edits the conditions
 * under which a pipe tag's flow arrow is reversed. The constructor assembles a rounded card with a
 * header, a body and a footer. The body puts a PainelExcecoes condition list, seeded from the
 * incoming list, beside a preview card showing the calculated and the inverted pipe, each with its
 * tag paper. Mostrar shows the window modally and returns true only after _Aplicar has stored a
 * copy of the panel's filters in Resultado. Cancel, Esc and the close button all go through
 * _Fechar(false), which clears Resultado.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using ListaMateriaisCore.CondicoesAvancadas;
using Artemis.FrontEnd.Familias.Siglas;
using Artemis.FrontEnd.Familias.TagConexao;
using Artemis.FrontEnd.Shared;
using Grid = System.Windows.Controls.Grid;
using Rectangle = System.Windows.Shapes.Rectangle;
namespace Artemis.FrontEnd.Familias.TagTubo
{
    internal sealed class DialogoFluxoInvertido
    {
        // Uma anatomia so, a da tela Configurar: cabecalho, corpo e rodape.
        // A coluna da direita mostra os tubos de entrada e saida do fluxo
        // calculado como fica nesse modelo e como fica quando a regra
        // onde o tubo e inverso, para confrontar os dois antes de gravar.
        internal const string TITULO_JANELA = "Fluxo invertido da tag de tubo";

        /// <summary>
        /// Outer window size, which includes the transparent shadow margin on every side, so the
        /// visible card is 900 - 2*12 = 876 by 560 - 2*12 = 536.
        /// </summary>
        private const double LARGURA = 900;
        private const double ALTURA = 560;
        /// <summary>
        /// Corner radius of the card; it also sets the header's right padding.
        /// </summary>
        private const double RAIO = 14;
        // Folga do render transparente: as sombras moram nessa folga e nao sao
        // recortadas, para nao cortar a borda da janela no WPF.
        private const double MARGEM_SOMBRA = 12;
        /// <summary>
        /// Fixed width of the right-hand preview column in the body grid.
        /// </summary>
        internal const double LARGURA_COMO_FICA = 330;
        // Altura fixa dos dois papeis do par, iguais nos dois.
        internal const double ALTURA_PAPEL_PAR = 66;

        private readonly Window _janela;
        private readonly Grid _conteudo;
        /// <summary>
        /// Set only by _Fechar; Mostrar reads it when the window had to be closed with Close
        /// instead of through DialogResult.
        /// </summary>
        private bool _confirmou;

        // Quando ligado, a janela abre sem ser ativada.
        internal static bool NaoAtivarTeste;
        /// <summary>
        /// Null until Aplicar runs, and reset to null by every cancelling close, so a non-null
        /// value always means the user confirmed.
        /// </summary>
        public List<FiltroIgnorar> Resultado { get; private set; }

        internal Window Janela { get => _janela; }

        /// <summary>
        /// Widgets kept in internal fields so other code in the assembly can reach them after
        /// construction; the Tag strings set on them identify each element.
        /// </summary>
        internal PainelExcecoes _painel;
        internal Border _btnAplicar, _btnCancelar, _btnFechar;
        internal TextBlock _lblModelo;
        // Par de linhas do como fica.
        internal FrameworkElement _parCalculado, _parInvertido;

        /// <summary>
        /// dono may be null, and papelPos and papelNeg may be null, in which case blank papers of
        /// the same fixed height are drawn instead.
        /// </summary>
        internal DialogoFluxoInvertido(Window dono, Document doc, List<FiltroIgnorar> lista,
            string modelo, FrameworkElement papelPos, FrameworkElement papelNeg)
        {
            _janela = new Window
            {
                Title = TITULO_JANELA,
                Width = LARGURA,
                Height = ALTURA,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Display, Segoe UI, Arial"),
                UseLayoutRounding = true,
                SnapsToDevicePixels = true
            };
            // Only changes activation; the window is still shown modally by Mostrar.
            if (NaoAtivarTeste) _janela.ShowActivated = false;
            bool owned = false;
            if (dono != null)
            {
                // Setting Owner can throw, so the failure is swallowed and tracked in owned
                // instead of aborting the dialog.
                try { _janela.Owner = dono; owned = true; }
                catch { }
            }
            RenderJanela.PorSoftware(_janela);
            // CenterOwner needs an owner, so without one the window is centred on the screen.
            if (!owned) _janela.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            TextOptions.SetTextFormattingMode(_janela, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(_janela, TextRenderingMode.ClearType);
            // Shared dialog styles from the connection tag page, so this window's controls get the
            // same look.
            _janela.Resources = TagConexaoPage._EstilosDialogo(true);
            // Esc fecha sem aplicar.
            _janela.KeyDown += (s_a, e_a) => {
                if (e_a.Key == Key.Escape) { e_a.Handled = true; _Fechar(false); }
            };

            // The card sits inside MARGEM_SOMBRA so its drop shadow falls in the transparent
            // margin, and the shadow is stronger on the dark theme (0.55 against 0.22).
            Border card = new Border
            {
                Background = ArtemisTheme.FundoConteudoBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(RAIO),
                Margin = new Thickness(MARGEM_SOMBRA),
                Effect = new DropShadowEffect { Color = Colors.Black, ShadowDepth = 2, BlurRadius = 24,
                    Opacity = ArtemisTheme.IsEscuro ? 0.55 : 0.22 },
            Tag = "dialogo-fluxo-invertido"
            };
            _janela.Content = card;

            _conteudo = new Grid();
            // Header and footer rows are fixed at 64; the body row takes the rest, 536 - 128 = 408
            // before the card border.
            _conteudo.RowDefinitions.Add(new RowDefinition { Height = new GridLength(64) });
            _conteudo.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            _conteudo.RowDefinitions.Add(new RowDefinition { Height = new GridLength(64) });
            card.Child = _conteudo;
            // Initial clip from the constants, 876 by 536, until layout runs; SizeChanged then
            // replaces it with the real size of the grid, which sits inside the 1-unit border.
            _AplicarClip(LARGURA - MARGEM_SOMBRA * 2, ALTURA - MARGEM_SOMBRA * 2);
            _conteudo.SizeChanged += (s_a, e_a) => _AplicarClip(_conteudo.ActualWidth, _conteudo.ActualHeight);

            UIElement cab = _MontarCabecalho();
            Grid.SetRow(cab, 0);
            _conteudo.Children.Add(cab);
            UIElement corpo = _MontarCorpo(doc, lista, modelo, papelPos, papelNeg);
            Grid.SetRow(corpo, 1);
            _conteudo.Children.Add(corpo);
            UIElement rodape = _MontarRodape();
            Grid.SetRow(rodape, 2);
            _conteudo.Children.Add(rodape);
        }

        internal bool Mostrar()
        {
            // Owner fallback chain: DonoRevit.Garantir first, then, if there is still neither a
            // WPF owner nor a native owner handle, the current process's main window handle.
            DonoRevit.Garantir(_janela, _janela.Owner);
            try
            {
                WindowInteropHelper helper = new WindowInteropHelper(_janela);
                if (_janela.Owner == null && helper.Owner == IntPtr.Zero)
                    helper.Owner = Process.GetCurrentProcess().MainWindowHandle;
            }
            catch { /* ShowDialog segue sem o dono */ }

            // ShowDialog blocks until DialogResult is set or the window closes.
            bool? ok = _janela.ShowDialog();
            // Accepts either a true dialog result or the _confirmou flag, which covers the path
            // where _Fechar fell back to Close and ShowDialog did not return true.
            return (ok == true || _confirmou) && Resultado != null;
        }

        private void _AplicarClip(double l, double a)
        {
            // Skips zero or negative sizes, which SizeChanged can report before layout, so no
            // empty clip is applied.
            if (l <= 0 || a <= 0) return;
            try { _conteudo.Clip = new RectangleGeometry(new Rect(0, 0, l, a), 13, 13); } catch { }
        }

        private UIElement _MontarCabecalho()
        {
            Border faixa = new Border
            {
                Background = System.Windows.Media.Brushes.Transparent,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(22, 0, RAIO, 0)
            };
            // Dragging the header moves the borderless window; DragMove throws when the left
            // button is no longer down, and that error is swallowed.
            faixa.MouseLeftButtonDown += (s_a, e_a) => { try { _janela.DragMove(); } catch { } };
            Grid grade = new Grid();
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            faixa.Child = grade;

            Border caixa = TagTuboPage._CaixaIcone("M 2.5,5 L 13,5 M 10,2.5 L 13,5 L 10,7.5 M 13.5,11 L 3,11 M 6,8.5 L 3,11 L 6,13.5", 34);
            caixa.CornerRadius = new CornerRadius(9);
            grade.Children.Add(caixa);
            StackPanel textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            textos.Children.Add(new TextBlock { Text = "Fluxo invertido", FontSize = 16.5, FontWeight = FontWeights.Bold,
                Foreground = ArtemisTheme.TextoTituloBrush, Tag = "fluxo-titulo" });
            textos.Children.Add(new TextBlock { Text = "Tag de Tubo em Planta", FontSize = 12,
                Foreground = ArtemisTheme.NavTextoBrush, Margin = new Thickness(0, 1, 0, 0) });
            Grid.SetColumn(textos, 1);
            grade.Children.Add(textos);

            Path ico = TagTuboPage._Icone("M 4,4 L 12,12 M 12,4 L 4,12", ArtemisTheme.NavTextoBrush, 1.8, 16);
            _btnFechar = new Border
            {
                Width = 32, Height = 32, CornerRadius = new CornerRadius(8),
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = Cursors.Hand, ToolTip = "Fechar sem aplicar", Tag = "fluxo-fechar",
                VerticalAlignment = VerticalAlignment.Center, Child = ico
            };
            _btnFechar.MouseEnter += (s_a, e_a) => { _btnFechar.Background = ArtemisTheme.StatusErroFundoBrush; ico.Stroke = ArtemisTheme.StatusErroTextoBrush; };
            _btnFechar.MouseLeave += (s_a, e_a) => { _btnFechar.Background = System.Windows.Media.Brushes.Transparent; ico.Stroke = ArtemisTheme.NavTextoBrush; };
            // Marking the event handled stops it from bubbling to the header strip, so clicking
            // the close button does not also start a DragMove.
            _btnFechar.MouseLeftButtonDown += (s_a, e_a) => { e_a.Handled = true; _Fechar(false); };
            Grid.SetColumn(_btnFechar, 2);
            grade.Children.Add(_btnFechar);
            return faixa;
        }

        // Textos da lista de inversoes.
        internal static TextosPainelExcecoes TextosDaLista()
        {
            return new TextosPainelExcecoes
            {
                Titulo = "Inverter o sentido do fluxo quando",
                Frase = "O tubo que casar recebe a seta do sentido contrário ao calculado, em todas as abas e sessões.",
                Adicionar = "+  Adicionar condição",
                DicaAdicionar = "Abre a janela de condições: o tubo que casar tem o fluxo invertido",
                Vazio = "Nenhuma condição.", VazioDica = "Nenhum tubo tem o fluxo invertido.",
                PrefixoResumo = "inverte se ", Remover = "Remover a condição",
                ArvoreInicial = () => InversaoFluxoTubo.ArvoreInicial()
            };
        }

        private UIElement _MontarCorpo(Document doc, List<FiltroIgnorar> lista, string modelo,
            FrameworkElement papelPos, FrameworkElement papelNeg)
        {
            Grid corpo = new Grid { Margin = new Thickness(24, 18, 24, 12 + 0) };
            corpo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            corpo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            corpo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LARGURA_COMO_FICA) });

            // Arguments: a key prefix, the pipe category, the document, a lambda that returns the
            // window at the time it is called, the subject noun, the texts, and the callback that
            // opens the condition builder through _ConstruirAbrir.
            _painel = new PainelExcecoes("tubo_fluxo_inverter_", BuiltInCategory.OST_PipeCurves,
                doc, () => _janela, "O tubo", TextosDaLista(),
                (ListaMateriaisCore.CondicoesAvancadas.No atual, string rotulo, out ListaMateriaisCore.CondicoesAvancadas.No resultado) =>
                    _ConstruirAbrir(doc, atual, rotulo, out resultado));
            // The panel is given the result of Clonar rather than the caller's list, and Resultado
            // is built the same way on Aplicar.
            _painel.Definir(InversaoFluxoTubo.Clonar(lista));
            // Raiz is only tagged when it is a FrameworkElement; it is added to the grid either
            // way and lands in column 0.
            FrameworkElement painelEl = _painel.Raiz as FrameworkElement;
            if (painelEl != null) painelEl.Tag = "fluxo-lista";
            corpo.Children.Add(_painel.Raiz);

            // Coluna da direita: um cartao so mostra o fluxo calculado e o
            // invertido; a altura e a do conteudo, sem esticar ate o rodape.
            Border preview = new Border
            {
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16, 14, 16, 14),
                VerticalAlignment = VerticalAlignment.Top,
                Tag = "fluxo-como-fica"
            };
            Grid.SetColumn(preview, 2);
            corpo.Children.Add(preview);
            StackPanel conteudoPreview = new StackPanel();
            preview.Child = conteudoPreview;
            conteudoPreview.Children.Add(TagTuboPage._CabecalhoCartao(
                "M 1.8,8 C 3.6,4.6 5.6,3.4 8,3.4 C 10.4,3.4 12.4,4.6 14.2,8 C 12.4,11.4 10.4,12.6 8,12.6 C 5.6,12.6 3.6,11.4 1.8,8 Z M 5.9,8 A 2.1,2.1 0 1 1 10.1,8 A 2.1,2.1 0 1 1 5.9,8 Z",
                "Como fica"));
            // A null, empty or blank model name shows a fixed placeholder instead.
            _lblModelo = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(modelo) ? "Nenhum modelo selecionado" : modelo,
                FontSize = 12, Foreground = ArtemisTheme.NavTextoBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 10, 0, 4), Tag = "fluxo-modelo"
            };
            conteudoPreview.Children.Add(_lblModelo);

            // Cada linha ganha o seu par, com a seta do sentido: em cima o fluxo
            // calculado, embaixo o fluxo invertido.
            _parCalculado = _LinhaDoPar("Calculado", 1, papelPos, "fluxo-par-calculado");
            conteudoPreview.Children.Add(_parCalculado);
            _parInvertido = _LinhaDoPar("Invertido", -1, papelNeg, "fluxo-par-invertido");
            conteudoPreview.Children.Add(_parInvertido);
            return corpo;
        }

        // Rotulo e tubo com a seta numa linha, o papel da tag logo abaixo.
        private static FrameworkElement _LinhaDoPar(string rotulo, int sentido, FrameworkElement papel, string tag)
        {
            // Child tags are derived from tag, for example fluxo-par-calculado gives
            // fluxo-par-calculado-tubo and fluxo-par-calculado-papel.
            StackPanel linha = new StackPanel { Margin = new Thickness(0, 10, 0, 0), Tag = tag };
            Grid tubos = new Grid();
            // A fixed 86-wide label column keeps both pipes starting at the same x.
            tubos.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(86) });
            tubos.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tubos.Children.Add(new TextBlock { Text = rotulo, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoCorpoBrush, VerticalAlignment = VerticalAlignment.Center });
            FrameworkElement tubo = TagTuboPage._TuboComSeta(sentido, 180, tag + "-tubo");
            tubo.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetColumn(tubo, 1);
            tubos.Children.Add(tubo);
            linha.Children.Add(tubos);
            linha.Children.Add(_EspelhoDoPapel(papel, tag + "-papel"));
            return linha;
        }

        // Papel da data tag que a page manda espelhar. Sem espelho (chamada
        // sem a page) desenha o papel vazio no mesmo tamanho fixo dos dois.
        private static FrameworkElement _EspelhoDoPapel(FrameworkElement papel, string tag)
        {
            // With no paper to mirror, _Papel draws an empty one of height ALTURA_PAPEL_PAR; the
            // image and the label it returns through out are not used here.
            if (papel == null)
            {
                System.Windows.Controls.Image sem;
                TextBlock marca;
                FrameworkElement post = TagTuboPage._Papel(ALTURA_PAPEL_PAR, out sem, out marca);
                post.Margin = new Thickness(0, 6, 0, 0);
                post.Tag = tag;
                return post;
            }
            // A VisualBrush paints the page's own element, so the preview follows that element's
            // current look; Uniform keeps its aspect inside the fixed height of 66.
            Rectangle preview = new Rectangle { Height = ALTURA_PAPEL_PAR, Margin = new Thickness(0, 6, 0, 0) };
            preview.Fill = new VisualBrush(papel) { Stretch = Stretch.Uniform, AlignmentX = AlignmentX.Center };
            preview.Tag = tag;
            return preview;
        }

        private UIElement _MontarRodape()
        {
            Border rodape = new Border
            {
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(22, 0, 22, 0)
            };
            Grid grade = new Grid();
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Cancel sits in column 0 and Aplicar in column 2, with the star column pushing them
            // to opposite edges.
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rodape.Child = grade;
            _btnCancelar = TagTuboPage._BotaoContorno("Cancelar", null, "fluxo-cancelar", () => _Fechar(false), 38, 13);
            _btnCancelar.VerticalAlignment = VerticalAlignment.Center;
            grade.Children.Add(_btnCancelar);
            _btnAplicar = TagTuboPage._BotaoPrimario("Aplicar", null, "fluxo-aplicar", _Aplicar);
            _btnAplicar.Height = 38;
            _btnAplicar.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(_btnAplicar, 2);
            grade.Children.Add(_btnAplicar);
            return rodape;
        }

        // Abre o construtor da regra de inversao do fluxo.
        private bool _ConstruirAbrir(Document doc, ListaMateriaisCore.CondicoesAvancadas.No atual, string rotulo,
            out ListaMateriaisCore.CondicoesAvancadas.No resultado)
        {
            // Passes this dialog's window as the builder's owner, so the builder opens over this
            // dialog.
            return TagConexaoPage.AbrirConstrutorInversaoFluxo(doc, _janela, atual, rotulo, out resultado);
        }

        internal void _Aplicar()
        {
            // Copies the panel's current filters with Clonar before closing; this is the only
            // place Resultado gets a value.
            Resultado = InversaoFluxoTubo.Clonar(_painel != null ? _painel.Filtros : null);
            _Fechar(true);
        }

        private void _Fechar(bool confirmou)
        {
            _confirmou = confirmou;
            // Cancelling always discards any result.
            if (!confirmou) Resultado = null;
            // Setting DialogResult closes a modal window; it throws InvalidOperationException when
            // the window was not shown with ShowDialog, and in that case the window is closed
            // directly.
            try { _janela.DialogResult = confirmou; }
            catch (InvalidOperationException) { try { _janela.Close(); } catch { } }
        }
    }
}
