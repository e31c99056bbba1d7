/*
 * Shows a borderless modal dialog that offers a tutorial's guided tour or a search, with a "Não
 * exibir novamente" checkbox and an "Agora não" button, and hands the result back as a
 * RespostaOferta. Perguntar builds the window, sets its owner, shows it modally and returns
 * Resposta. It can also return an injected answer at once without ever showing the window. The
 * constructor merges the theme styles, builds the visual tree and seeds Resposta with AgoraNao
 * plus the caller's hidden flag. The card buttons, Esc and "Agora não" all end in Sair, while
 * OnClosing refreshes the checkbox value for closes that pick no option. Rounded corners come from
 * clip geometries that are recomputed whenever the size is known or changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Suporte.Tutoriais
{
    /// <summary>
    /// Pergunta se o aprendiz quer o tour guiado nesta janela ou se
    /// prefere procurar algo específico. O rodapé traz o checkbox
    /// "Não exibir novamente" e o botão "Agora não". Não é o tour nem
    /// é o campo de busca: é o degrauzinho entre os dois.
    /// </summary>
    public class OfertaTutorialWindow : Window
    {
        /// <summary>
        /// Set only on the injected-answer path of Perguntar, so the window built there can still
        /// be inspected even though it is never shown.
        /// </summary>
        public static OfertaTutorialWindow UltimaMontada { get; private set; }

        /// <summary>
        /// Incremented on every Perguntar call, on both the injected and the shown path, and never
        /// reset in this class.
        /// </summary>
        public static int Perguntas { get; private set; }

        /// <summary>
        /// Copied from tu.Id, so it stays null when the window is built with a null tutorial.
        /// </summary>
        public string TutorialId { get; private set; }

        /// <summary>Escolhas do aprendiz e o "Não exibir novamente"
        /// marcado (se sair pelo X, conta como "Agora não").</summary>
        public RespostaOferta Resposta { get; private set; } = new RespostaOferta();

        /// <summary>
        /// Builds the window and returns the injected answer if one is set. Otherwise it finds an
        /// owner and shows the dialog modally. The returned Resposta is whatever Sair or OnClosing
        /// left in it, or the constructor's default AgoraNao with ocultoAtual when nothing changed
        /// it.
        /// </summary>
        public static RespostaOferta Perguntar(Window dono, Tutorial tu,
            bool ocultoAtual)
        {
            // Counted before construction, so a constructor that throws still leaves the counter
            // raised.
            Perguntas++;
            var janela = new OfertaTutorialWindow(tu, ocultoAtual);
            // Resposta injetada pelo teste: preenche sem exibir (nada
            // de dono, posição nem ShowDialog).
            if (_respostaTeste is RespostaOferta teste)
            {
                UltimaMontada = janela;
                return teste;
            }
            // Dono antes de qualquer posicionamento.
            FrontEnd.Shared.DonoRevit.Garantir(janela, dono);
            // Screen centering applies only when no owner was passed and none got attached; a
            // caller-supplied dono that Garantir did not attach leaves the startup location
            // untouched.
            if (janela.Owner == null && dono == null)
            {
                // Sem dono: centraliza na tela.
                janela.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            // Failures while reading the process or setting the native owner are swallowed, and
            // the dialog is still shown.
            try
            {
                // Sem dono, a modal pode nascer atrás do Revit: usa a
                // janela principal do processo como dona.
                var ajuda = new WindowInteropHelper(janela);
                // The native owner handle is consulted only when there is no WPF Owner;
                // IntPtr.Zero means no native owner is set either.
                if (janela.Owner == null && ajuda.Owner == IntPtr.Zero)
                {
                    // MainWindowHandle is IntPtr.Zero when the process has no main window, and in
                    // that case the dialog stays unowned.
                    ajuda.Owner = System.Diagnostics.Process
                        .GetCurrentProcess().MainWindowHandle;
                }
            }
            catch
            {
            }
            // Blocks until the window closes, either through Sair's Close or through a system
            // close such as Alt+F4.
            janela.ShowDialog();
            return janela.Resposta;
        }

        /// <summary>
        /// The fixed window width, also used to measure the root and size the first clip before
        /// layout runs.
        /// </summary>
        public const double LARGURA = 500;

        /// <summary>
        /// The corner radius of the root card, reused as the inner clip radius (minus the border)
        /// and as a 14-unit spacing inside the option cards.
        /// </summary>
        private const double RAIO = 14;

        // Os testes montam a janela sem exibi-la; com isto ligado ela
        // não é centralizada sobre o Revit.
        private static bool _semCentralizar;

        /// <summary>
        /// Typed object and read through a pattern match, so only a RespostaOferta value changes
        /// Perguntar's behavior.
        /// </summary>
        private static object _respostaTeste;

        /// <summary>
        /// The outer rounded card; it is the window content and the target of the outer clip.
        /// </summary>
        private Border _raiz;
        /// <summary>
        /// The three-row grid inside the root, clipped separately so the header background does not
        /// spill past the rounded border.
        /// </summary>
        private Grid _grade;
        /// <summary>
        /// Raised when a focus attempt happens while the window is inactive; the Activated handler
        /// then retries.
        /// </summary>
        private bool _focoPendente;

        public Border Raiz => _raiz;

        public Border Selo { get; private set; }

        public TextBlock TextoSelo { get; private set; }

        public TextBlock Titulo { get; private set; }

        public TextBlock Texto { get; private set; }

        public Button BotaoTour { get; private set; }

        public Button BotaoProcurar { get; private set; }

        public Button BotaoAgoraNao { get; private set; }

        public CheckBox CaixaNaoExibir { get; private set; }

        public bool FocoPendente => _focoPendente;

        /// <summary>
        /// The order matters here: styles are merged before MontarCasca because the footer button
        /// looks up BtnPillOutline from this window's resources. Resposta is seeded only after the
        /// checkbox exists.
        /// </summary>
        public OfertaTutorialWindow(Tutorial tu, bool ocultoAtual)
        {
            TutorialId = tu?.Id;
            Title = "RaltaTix - Tutorial";
            // WPF requires WindowStyle.None when AllowsTransparency is true, and the transparent
            // background lets the rounded card's corners show through.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Width = LARGURA;
            // The width is fixed at LARGURA while the height follows the content, so longer
            // welcome text makes the window taller.
            SizeToContent = SizeToContent.Height;
            FontFamily = new FontFamily("Segoe UI");
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;

            MesclarEstilosGlobais();
            Content = MontarCasca(tu, ocultoAtual);
            // This default means a close with no button click still yields AgoraNao, carrying the
            // stored preference passed in as ocultoAtual.
            Resposta = new RespostaOferta(
                EscolhaOferta.AgoraNao, ocultoAtual);

            // O Clip precisa dos cantos arredondados desde a 1ª passagem;
            // medir na hora evita janela quadrada num frame.
            try
            {
                // Measuring at width 500 with infinite height gives the natural height. For
                // example, a desired height of 310 yields a 500x310 clip before the first render.
                _raiz.Measure(new Size(LARGURA, double.PositiveInfinity));
                AtualizarClip(LARGURA, _raiz.DesiredSize.Height);
            }
            catch
            {
            }

            // Actual sizes exist only after load, so the clip is redone from them; the focus
            // attempt may be deferred if the window is not yet active.
            Loaded += (s, e) =>
            {
                AtualizarClip();
                FocarPrimario();
            };
            // Completes a focus attempt that FocarPrimario postponed because the window was
            // inactive at the time.
            Activated += (s, e) =>
            {
                if (_focoPendente)
                {
                    FocarPrimario();
                }
            };
            // With SizeToContent.Height, content changes resize the window, and the clip has to
            // follow or the corners would be cut at the old size.
            SizeChanged += (s, e) => AtualizarClip();
            // PreviewKeyDown tunnels from the window down to the focused child, so Esc is caught
            // before any child sees it; marking it handled stops further processing.
            PreviewKeyDown += (s, e) =>
            {
                if (TratarTecla(e.Key))
                {
                    e.Handled = true;
                }
            };
        }

        // Estilos compartilhados (cards, pills) num dicionário mesclado
        // próprio: a oferta é uma janela separada, então precisa buscar
        // os recursos do tema ela mesma.
        private void MesclarEstilosGlobais()
        {
            // A parse or theme failure is only logged, and the window carries on with default WPF
            // styles.
            try
            {
                // Wraps the themed resource markup in a ResourceDictionary root declaring the
                // standard presentation and x namespaces, so XamlReader.Parse can read it on its
                // own.
                var xaml = "<ResourceDictionary " +
                    "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                    "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>" +
                    ArtemisStyles.AplicarTema(ArtemisStyles.ResourcesXaml) +
                    "</ResourceDictionary>";
                // Merged into this window's own resources, so later TryFindResource calls from the
                // window resolve the theme keys.
                Resources.MergedDictionaries.Add(
                    (ResourceDictionary)XamlReader.Parse(xaml));
            }
            catch (Exception ex)
            {
                CentralTutoriaisWindow.Log($"oferta: estilos: {ex.Message}");
            }

            // Os TextBlocks herdam o estilo do tema, mas com o modo de
            // texto Display e ClearType da janela.
            try
            {
                // tema is null when no implicit TextBlock style exists; a Style with a null
                // BasedOn is still valid.
                var tema = TryFindResource(typeof(TextBlock)) as Style;
                var setter = new Style(typeof(TextBlock), tema);
                setter.Setters.Add(new Setter(TextOptions.TextFormattingModeProperty,
                    TextFormattingMode.Display));
                setter.Setters.Add(new Setter(TextOptions.TextRenderingModeProperty,
                    TextRenderingMode.ClearType));
                // Keys in the window's own dictionary take precedence over merged dictionaries, so
                // this derived style replaces the theme's implicit TextBlock style inside this
                // window.
                Resources[typeof(TextBlock)] = setter;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the root card and a grid with three auto-height rows: the draggable header in row
        /// 0, the two option cards in row 1 and the footer in row 2. It fills the public control
        /// properties and returns the root.
        /// </summary>
        private UIElement MontarCasca(Tutorial tu, bool ocultoAtual)
        {
            _raiz = new Border
            {
                CornerRadius = new CornerRadius(RAIO),
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
            };
            _grade = new Grid();
            _grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _raiz.Child = _grade;

            // Faixa de cima (arrastável): selo + título + texto.
            var faixa = new Border
            {
                Background = ArtemisTheme.CabecalhoBrush,
                Padding = new Thickness(28, 24, 28, 4),
            };
            var coluna = new StackPanel();
            faixa.Child = coluna;
            Selo = CentralVisual.Selo(
                "Primeira vez aqui?".ToUpperInvariant(),
                ArtemisTheme.NavAtivoFundoBrush, CentralVisual.TintaTonal);
            // NaN restores automatic width, so the badge sizes to its uppercase text.
            Selo.Width = double.NaN;
            Selo.Padding = new Thickness(8, 3, 8, 3);
            Selo.HorizontalAlignment = HorizontalAlignment.Left;
            // Left null if the badge's child is not a TextBlock.
            TextoSelo = Selo.Child as TextBlock;
            coluna.Children.Add(Selo);
            // Falls back from BoasVindasTitulo to Nome and then to "Tutorial", treating whitespace
            // as missing. For example, a title of "  " with Nome "Vistas" gives "Vistas".
            string titulo = tu != null && !string.IsNullOrWhiteSpace(tu.BoasVindasTitulo)
                ? tu.BoasVindasTitulo
                : tu != null && !string.IsNullOrWhiteSpace(tu.Nome)
                    ? tu.Nome
                    : "Tutorial";
            // Only BoasVindasTexto is tried here; a null tutorial or a blank value gets the fixed
            // default sentence.
            string texto = tu != null && !string.IsNullOrWhiteSpace(tu.BoasVindasTexto)
                ? tu.BoasVindasTexto
                : "Um tour curto pela janela: cada parte fica em destaque e você clica nela para seguir.";
            Titulo = new TextBlock
            {
                Text = titulo,
                FontSize = 21,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0),
            };
            coluna.Children.Add(Titulo);
            Texto = new TextBlock
            {
                FontSize = 13.5,
                LineHeight = 21,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
            };
            // The body text goes through ViewerTexto.Preencher instead of a plain Text assignment.
            ViewerTexto.Preencher(Texto, texto);
            coluna.Children.Add(Texto);
            // Dragging the header moves the whole window, which is needed because WindowStyle.None
            // removes the title bar.
            faixa.MouseLeftButtonDown += (s, e) =>
            {
                // DragMove throws unless the left button is down, so the handler checks first and
                // also swallows any exception from it.
                if (e.ButtonState != MouseButtonState.Pressed) return;
                try
                {
                    DragMove();
                }
                catch
                {
                }
            };
            _grade.Children.Add(faixa);

            // Par de opções: o tour (com a descrição do tutorial como
            // subtítulo) e a busca.
            var opcoes = new StackPanel { Margin = new Thickness(28, 18, 28, 0) };
            Grid.SetRow(opcoes, 1);
            // tu?.Desc becomes the subtitle; a null or empty description leaves the card with just
            // its title line.
            BotaoTour = BotaoOpcao(
                "Fazer o tour",
                tu?.Desc,
                primario: true, IconePlay(), () => Sair(EscolhaOferta.Tour));
            BotaoTour.Name = "ofertaTour"; // ponto para os testes headless
            // With IsDefault set, Enter activates this card and so picks the tour.
            BotaoTour.IsDefault = true; // Enter = o tour
            opcoes.Children.Add(BotaoTour);
            BotaoProcurar = BotaoOpcao(
                "Procurar algo específico",
                "Pesquise ou escolha uma receita “Como fazer…”",
                primario: false,
                CentralVisual.Icone(CentralIcones.Busca, CentralVisual.TintaTonal, 20),
                () => Sair(EscolhaOferta.Procurar));
            BotaoProcurar.Name = "ofertaProcurar";
            opcoes.Children.Add(BotaoProcurar);
            _grade.Children.Add(opcoes);

            // Rodapé: checkbox + "Agora não" (canto direito).
            var rodape = new Grid { Margin = new Thickness(28, 8, 28, 22) };
            rodape.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rodape.ColumnDefinitions.Add(
                new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetRow(rodape, 2);

            // Starts checked when the preference is already hidden, so closing without touching it
            // keeps that value.
            CaixaNaoExibir = NovaCaixa("Não exibir novamente", ocultoAtual, true);
            CaixaNaoExibir.Name = "ofertaNaoExibir";
            CaixaNaoExibir.VerticalAlignment = VerticalAlignment.Center;
            rodape.Children.Add(CaixaNaoExibir);

            BotaoAgoraNao = new Button
            {
                Content = "Agora não",
                FontSize = 13,
                Padding = new Thickness(20, 9, 20, 9),
                MinWidth = 104,
                Cursor = Cursors.Hand,
                FocusVisualStyle = null,
                Name = "ofertaAgoraNao",
            };
            // The pill style is applied only when the merged theme supplied it; otherwise the
            // button keeps its default look.
            if (TryFindResource("BtnPillOutline") is Style pill)
            {
                BotaoAgoraNao.Style = pill;
            }
            BotaoAgoraNao.Click += (s, e) => Sair(EscolhaOferta.AgoraNao);
            Grid.SetColumn(BotaoAgoraNao, 1);
            rodape.Children.Add(BotaoAgoraNao);
            _grade.Children.Add(rodape);

            return _raiz;
        }

        /// <summary>
        /// Records the choice together with the checkbox state at click time, then closes. Close
        /// runs OnClosing, which for AgoraNao re-reads the same checkbox value. Exceptions are
        /// logged rather than thrown, and Resposta is already replaced if Close is the step that
        /// fails.
        /// </summary>
        private void Sair(EscolhaOferta escolha)
        {
            try
            {
                // Comparing with true treats an unchecked or indeterminate (null) checkbox as
                // false.
                Resposta = new RespostaOferta(escolha,
                    CaixaNaoExibir?.IsChecked == true);
                Close();
            }
            catch (Exception ex)
            {
                CentralTutoriaisWindow.Log($"oferta: sair: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>Esc = "Agora não". Teclado testável sem abrir
        /// janela: o teste chama direto.</summary>
        public bool TratarTecla(Key tecla)
        {
            // Only Escape is handled. The return value tells the PreviewKeyDown handler whether to
            // mark the key as handled.
            if (tecla == Key.Escape)
            {
                Sair(EscolhaOferta.AgoraNao);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Covers closes that bypass Sair, such as Alt+F4, where Resposta still holds the
        /// constructor's AgoraNao. NaoExibir is updated in place from the checkbox, while a Tour or
        /// Procurar answer keeps the value Sair captured.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // X, Esc, Alt+F4: todos contam como "Agora não", e o
            // checkbox da hora do fechamento vale.
            try
            {
                if (Resposta != null
                    && Resposta.Escolha == EscolhaOferta.AgoraNao)
                {
                    Resposta.NaoExibir = CaixaNaoExibir?.IsChecked == true;
                }
            }
            catch
            {
            }
            // The base call still raises the Closing event, so other handlers can observe or
            // cancel the close.
            base.OnClosing(e);
        }

        /// <summary>
        /// Focus moves only when the window is active; otherwise the attempt is flagged and the
        /// Activated handler calls this method again.
        /// </summary>
        public void FocarPrimario()
        {
            try
            {
                if (!IsActive)
                {
                    _focoPendente = true;
                    return;
                }
                _focoPendente = false;
                Keyboard.Focus(BotaoTour);
            }
            catch
            {
            }
        }

        // Com o HWND pronto, centraliza a janela sobre o Revit.
        protected override void OnSourceInitialized(EventArgs e)
        {
            // The base runs first so the native source exists before the window is positioned.
            base.OnSourceInitialized(e);
            // When the flag is set, the window keeps whatever position the owner or startup
            // location gave it.
            if (_semCentralizar)
            {
                return;
            }
            try
            {
                // A centering failure is swallowed and leaves the earlier placement in place.
                FrontEnd.Shared.RevitWindowCentering.CentralizarNoRevit(this);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Before layout, ActualWidth and ActualHeight are 0, which the overload's guard rejects,
        /// so early calls do nothing.
        /// </summary>
        private void AtualizarClip()
        {
            if (_raiz == null) return;
            AtualizarClip(_raiz.ActualWidth, _raiz.ActualHeight);
        }

        // Recorta a raiz e a grade nos cantos arredondados, com a grade
        // descontando a espessura da borda.
        private void AtualizarClip(double l, double a)
        {
            // Rejects NaN and sizes of 2 or less. With the 1-unit border, a width of 2 would give
            // an inner clip of width 0, and anything smaller would go negative.
            if (_raiz == null || double.IsNaN(l) || double.IsNaN(a)
                || l <= 2 || a <= 2)
            {
                return;
            }
            // The outer clip matches the root's CornerRadius, so the transparent window shows
            // rounded corners.
            _raiz.Clip = new RectangleGeometry(
                new Rect(0, 0, l, a), RAIO, RAIO);
            // The left thickness stands in for all sides, since the border is set uniformly to 1.
            // For a 500x310 root, the inner clip is 498x308 with radius 13.
            double borda = _raiz.BorderThickness.Left;
            if (_grade != null)
            {
                _grade.Clip = new RectangleGeometry(
                    new Rect(0, 0, l - 2 * borda, a - 2 * borda),
                    RAIO - borda, RAIO - borda);
            }
        }

        // Card de opção: pastilha com ícone, título, subtítulo opcional
        // e chevron. O card primário esmaece um pouco no hover; o
        // secundário ganha fundo e borda de realce no hover e no foco.
        private Button BotaoOpcao(string titulo, string sub, bool primario,
            FrameworkElement icone, Action acao)
        {
            // Casca do botão: borda + fundo ligados às propriedades do Button.
            var modelo = new ControlTemplate(typeof(Button));
            // The root border is named "bg" so the triggers below can target it by TargetName.
            var fundo = new FrameworkElementFactory(typeof(Border), "bg");
            fundo.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
            // TemplateBindings make the Background, BorderBrush, BorderThickness and Padding set
            // on the Button drive this border, and trigger setters override them in the template.
            fundo.SetValue(Border.BackgroundProperty,
                new TemplateBindingExtension(BackgroundProperty));
            fundo.SetValue(Border.BorderBrushProperty,
                new TemplateBindingExtension(BorderBrushProperty));
            fundo.SetValue(Border.BorderThicknessProperty,
                new TemplateBindingExtension(BorderThicknessProperty));
            fundo.SetValue(Border.PaddingProperty,
                new TemplateBindingExtension(PaddingProperty));
            var conteudo = new FrameworkElementFactory(
                typeof(ContentPresenter));
            // The presenter stretches horizontally so the three-column row spans the card and the
            // chevron lands at the right edge.
            conteudo.SetValue(HorizontalAlignmentProperty,
                HorizontalAlignment.Stretch);
            conteudo.SetValue(VerticalAlignmentProperty,
                VerticalAlignment.Center);
            fundo.AppendChild(conteudo);
            modelo.VisualTree = fundo;

            // Os dois realces: mouse por cima e foco do teclado.
            var realce = new Trigger
            {
                Property = IsMouseOverProperty,
                Value = true,
            };
            var foco = new Trigger
            {
                Property = IsKeyboardFocusedProperty,
                Value = true,
            };
            // The primary card only drops to 0.9 opacity on hover. The secondary card swaps its
            // background and border on hover and its border on keyboard focus.
            if (primario)
            {
                // Card principal: só esmaece levemente no hover.
                realce.Setters.Add(new Setter(
                    Border.OpacityProperty, 0.9, "bg"));
            }
            else
            {
                realce.Setters.Add(new Setter(
                    Border.BackgroundProperty,
                    ArtemisTheme.NavAtivoFundoBrush, "bg"));
                realce.Setters.Add(new Setter(Border.BorderBrushProperty,
                    ArtemisTheme.BotaoPrimarioBrush, "bg"));
                foco.Setters.Add(new Setter(Border.BorderBrushProperty,
                    ArtemisTheme.BotaoPrimarioBrush, "bg"));
            }
            modelo.Triggers.Add(realce);
            // Only the secondary branch fills foco, so the primary template carries just the hover
            // trigger.
            if (foco.Setters.Count > 0)
            {
                modelo.Triggers.Add(foco);
            }

            // The title brush is chosen for contrast: text meant to sit on the accent fill for the
            // primary card, and the normal title color for the other.
            var marca = primario
                ? ArtemisTheme.TextoSobreAcentoBrush
                : ArtemisTheme.TextoTituloBrush;
            // Three columns hold the icon tile, the text (which takes the free width) and the
            // chevron.
            var linha = new Grid();
            linha.ColumnDefinitions.Add(
                new ColumnDefinition { Width = GridLength.Auto });
            linha.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star),
            });
            linha.ColumnDefinitions.Add(
                new ColumnDefinition { Width = GridLength.Auto });
            var pastilha = new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(10),
                VerticalAlignment = VerticalAlignment.Center,
            };
            pastilha.Background = primario
                ? CentralVisual.Tom(
                    ArtemisTheme.TextoSobreAcentoBrush,
                    0.18)
                : ArtemisTheme.NavAtivoFundoBrush;
            pastilha.Child = icone;
            // RAIO is reused here as a 14-unit gap between the icon tile and the text.
            pastilha.Margin = new Thickness(0, 0, RAIO, 0);
            icone.HorizontalAlignment = HorizontalAlignment.Center;
            icone.VerticalAlignment = VerticalAlignment.Center;
            linha.Children.Add(pastilha);
            var coluna = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            coluna.Children.Add(new TextBlock
            {
                Text = titulo ?? "",
                FontSize = 14.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = marca,
                TextWrapping = TextWrapping.Wrap,
            });
            // Only null or empty skips the subtitle; a whitespace-only string still adds a line.
            if (!string.IsNullOrEmpty(sub))
            {
                coluna.Children.Add(new TextBlock
                {
                    Text = sub,
                    FontSize = 12.5,
                    LineHeight = 18,
                    Margin = new Thickness(0, 2, 0, 0),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = primario
                        ? ArtemisTheme.TextoSobreAcentoBrush
                        : ArtemisTheme.TextoDicaBrush,
                    // No card primário o subtítulo fica um pouco mais
                    // apagado que o título.
                    Opacity = primario
                        ? 0.85
                        : 1.0,
                });
            }
            Grid.SetColumn(coluna, 1);
            linha.Children.Add(coluna);
            // Chevron à direita nos dois cards.
            var seta = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 4,2 L 8,6 L 4,10"),
                Width = 12,
                Height = 12,
                Stretch = Stretch.None,
                Stroke = primario
                    ? ArtemisTheme.TextoSobreAcentoBrush
                    : ArtemisTheme.TextoDicaBrush,
                StrokeThickness = 1.6,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0),
            };
            Grid.SetColumn(seta, 2);
            linha.Children.Add(seta);

            // These Background and BorderBrush values feed the template's TemplateBindings: the
            // accent fill for the primary card, and the card fill with a neutral border for the
            // other.
            var botao = new Button
            {
                Template = modelo,
                Content = linha,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = primario
                    ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.FundoCardBrush,
                BorderBrush = primario
                    ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(RAIO, 12, 16, 12),
                Margin = new Thickness(0, 0, 0, 10),
                Cursor = Cursors.Hand,
                FocusVisualStyle = null,
                // Os testes distinguem os dois cards sem depender do texto.
                Tag = primario ? "primario" : "secundario",
            };
            // Exceptions from the action are logged with the card title and not rethrown, so a
            // failing choice leaves the dialog open.
            botao.Click += (s, e) =>
            {
                try
                {
                    acao();
                }
                catch (Exception ex)
                {
                    CentralTutoriaisWindow.Log($"oferta: {titulo}: {ex.Message}");
                }
            };
            return botao;
        }

        // Play num canvas 24x24 reduzido a 5/6 (20x20 na tela).
        private static FrameworkElement IconePlay()
        {
            // Stretch.None keeps the triangle in its 24x24 coordinates instead of scaling it to
            // the path's bounds.
            var play = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 8,5 L 8,19 L 19,12 Z"),
                Fill = ArtemisTheme.TextoSobreAcentoBrush,
                Width = 24,
                Height = 24,
                Stretch = Stretch.None,
                IsHitTestVisible = false,
            };
            // LayoutTransform scales the grid during layout, so 24 x 5/6 = 20 and the tile centers
            // a 20x20 icon, the same size as the search icon.
            var icone = new Grid
            {
                Width = 24,
                Height = 24,
                IsHitTestVisible = false,
                LayoutTransform = new ScaleTransform(
                    5.0 / 6.0, 5.0 / 6.0),
            };
            icone.Children.Add(play);
            return icone;
        }

        // Caixa customizada: quadrado de cantos suaves com borda neutra,
        // realce azul no hover e no foco, e marca ✓ quando marcada.
        internal static CheckBox NovaCaixa(string texto, bool marcada,
            bool focavel = true)
        {
            // A null label becomes an empty string. The custom template replaces the default
            // checkbox look, and the transparent background keeps the whole control hit-testable.
            var caixa = new CheckBox
            {
                Content = new TextBlock
                {
                    Text = texto ?? "",
                    FontSize = 12.5,
                    Foreground = ArtemisTheme.TextoCorpoBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                },
                IsChecked = marcada,
                Template = TemplateCaixa(),
                Cursor = Cursors.Hand,
                Focusable = focavel,
                FocusVisualStyle = null,
                Background = Brushes.Transparent,
            };
            return caixa;
        }

        /// <summary>
        /// Builds a new template on each call: a 16x16 box followed by the label, with triggers for
        /// the checked, hover and keyboard-focus states.
        /// </summary>
        internal static ControlTemplate TemplateCaixa()
        {
            var modelo = new ControlTemplate(typeof(CheckBox));
            var stack = new FrameworkElementFactory(typeof(StackPanel));
            stack.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            // A transparent brush, unlike a null one, is hit-tested, so clicks in the gap between
            // the box and the label still toggle the checkbox.
            stack.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
            // The box is named "caixa" so the triggers can restyle it by TargetName.
            var faixa = new FrameworkElementFactory(typeof(Border), "caixa");
            faixa.SetValue(WidthProperty, 16.0);
            faixa.SetValue(HeightProperty, 16.0);
            faixa.SetValue(Border.CornerRadiusProperty,
                new CornerRadius(4));
            faixa.SetValue(Border.BorderThicknessProperty,
                new Thickness(1.5));
            faixa.SetValue(Border.BorderBrushProperty, ArtemisTheme.InputBordaBrush);
            faixa.SetValue(Border.BackgroundProperty, ArtemisTheme.InputFundoBrush);
            faixa.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            faixa.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));
            // ✓ desenhado cedo; a visibilidade segue o IsChecked do pai.
            var marca = Geometry.Parse("M 2.5,6.6 L 5.4,9.4 L 10.4,3.6");
            // Freezing the geometry lets every instance of this template share it unchanged.
            marca.Freeze();
            var caminho = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path), "marca");
            caminho.SetValue(System.Windows.Shapes.Path.DataProperty, marca);
            caminho.SetValue(System.Windows.Shapes.Path.StrokeProperty, ArtemisTheme.TextoSobreAcentoBrush);
            caminho.SetValue(System.Windows.Shapes.Path.StrokeThicknessProperty, 1.8);
            caminho.SetValue(System.Windows.Shapes.Path.StrokeStartLineCapProperty, PenLineCap.Round);
            caminho.SetValue(System.Windows.Shapes.Path.StrokeEndLineCapProperty, PenLineCap.Round);
            caminho.SetValue(System.Windows.Shapes.Path.StrokeLineJoinProperty, PenLineJoin.Round);
            caminho.SetValue(System.Windows.Shapes.Path.StretchProperty, Stretch.None);
            caminho.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            caminho.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            // The check mark starts collapsed; only the checked trigger makes it visible.
            caminho.SetValue(VisibilityProperty, Visibility.Collapsed);
            faixa.AppendChild(caminho);
            stack.AppendChild(faixa);
            var conteudo = new FrameworkElementFactory(typeof(ContentPresenter));
            conteudo.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            stack.AppendChild(conteudo);
            modelo.VisualTree = stack;
            // This matches IsChecked true only, so the indeterminate (null) state keeps the
            // unchecked look.
            var marcada = new Trigger
            {
                Property = ToggleButton.IsCheckedProperty,
                Value = true,
            };
            marcada.Setters.Add(new Setter(Border.BackgroundProperty,
                ArtemisTheme.BotaoPrimarioBrush, "caixa"));
            marcada.Setters.Add(new Setter(Border.BorderBrushProperty,
                ArtemisTheme.BotaoPrimarioBrush, "caixa"));
            marcada.Setters.Add(new Setter(VisibilityProperty,
                Visibility.Visible, "marca"));
            // The hover and focus triggers come after this one but set the same border brush, so a
            // checked box under the mouse looks the same either way.
            modelo.Triggers.Add(marcada);
            // Borda de realce da caixa com o mouse por cima.
            var apontada = new Trigger { Property = IsMouseOverProperty, Value = true };
            apontada.Setters.Add(new Setter(Border.BorderBrushProperty,
                ArtemisTheme.BotaoPrimarioBrush, "caixa"));
            modelo.Triggers.Add(apontada);
            // Borda de realce da caixa com o foco do teclado.
            var foco = new Trigger { Property = IsKeyboardFocusedProperty, Value = true };
            foco.Setters.Add(new Setter(Border.BorderBrushProperty,
                ArtemisTheme.BotaoPrimarioBrush, "caixa"));
            modelo.Triggers.Add(foco);
            return modelo;
        }
    }
}
