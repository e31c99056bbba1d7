/*
 * Builds and runs a borderless modal WPF dialog that edits one pipe-tag model: its name, active
 * flag, tag family, position on the pipe, filter conditions, and the tag type and fine offset for
 * the positive and negative directions. The constructor lays out a header, two left cards, a right
 * card and a footer. Then _PreencherTudo loads the model into the controls while the _montando
 * flag keeps selection handlers from writing back. Controls edit the working model _m directly,
 * and family, type, position and offset changes lead to _PedirPrevias, which hands lambdas to an
 * AgendaPreviaNoTubo queue that builds on-pipe previews. Mostrar shows the dialog; only _Salvar
 * publishes _m as Resultado, and every other close clears it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Familias.Actions;

namespace Artemis.FrontEnd.Familias.TagTubo
{
    /// <summary>Editor de um modelo de tag de tubo (nome, família, posição, condições e
    /// tipo por sentido). Sem barra de título do Windows.</summary>
    internal sealed class EditorModeloTagTubo
    {
        internal const string TITULO_JANELA = "Modelo da tag de tubo";
        /// <summary>
        /// Preferred size in device-independent pixels. ALTURA is only a ceiling: the real height
        /// shrinks to the monitor work area, but never below ALTURA_MINIMA.
        /// </summary>
        private const double LARGURA = 1120, ALTURA = 686;
        /// <summary>
        /// Both test hooks are static, so they affect every editor built while they are set.
        /// AlturaUtilTeste replaces the work-area height in the constructor's height calculation,
        /// which lets compact layout be forced without a small screen.
        /// </summary>
        internal static double? AlturaUtilTeste;
        internal static bool NaoAtivarTeste;
        /// <summary>
        /// Floor for the window height. On a shorter work area the dialog keeps 420 and scrolls its
        /// middle instead of shrinking further.
        /// </summary>
        private const double ALTURA_MINIMA = 420;
        /// <summary>
        /// ALTURA_LINHA_OFFSET is also the height of the name box and of all three combo boxes, not
        /// just the offset row. ALTURA_PAPEL sizes both preview papers.
        /// </summary>
        internal const double ALTURA_LINHA_OFFSET = 34, ALTURA_PAPEL = 104;
        /// <summary>
        /// Corner radius of the outer border. The content clip uses RAIO - 1 so it sits inside the
        /// curve of the 1px border.
        /// </summary>
        internal const double RAIO = 14;
        /// <summary>
        /// Outer margin around the rounded border, leaving transparent room in the window for the
        /// drop shadow. The same value is also used as a spacing value elsewhere in the layout.
        /// </summary>
        private const double MARGEM_SOMBRA = 12;
        private readonly Window _janela;
        private readonly Autodesk.Revit.DB.Document _doc;
        private readonly Func<List<FamiliaInfo>> _familias;
        private readonly Func<string, string, ImageSource> _previa;
        // Prévia em posição real no tubo (vida inteira do editor, não do painel).
        private readonly Func<string, string, string, double, PreviaNoTubo> _previaNoTubo;
        /// <summary>
        /// Created near the end of the constructor; until then _PedirPrevias does nothing. It is
        /// shut down from the window's Closed event.
        /// </summary>
        private AgendaPreviaNoTubo _agenda;
        /// <summary>
        /// Preview papers for the positive and negative directions. Each is passed to the agenda as
        /// the target of its direction's preview request.
        /// </summary>
        internal PapelNoTubo _papelPos, _papelNeg;
        /// <summary>
        /// Called with an action name, the current family and the window. A null result means
        /// nothing changed; any other result is the family name to adopt (see _AcaoFamilia).
        /// </summary>
        private readonly Func<string, string, Window, string> _acaoFamilia;
        /// <summary>
        /// Working model edited by every control. It becomes Resultado only when the user saves.
        /// </summary>
        private readonly ModeloTagTubo _m;
        private readonly bool _permitirFlecha;
        /// <summary>
        /// True while controls are filled from code. The combo-box SelectionChanged handlers return
        /// at once while it is set, so loading does not overwrite model fields or re-pick types.
        /// </summary>
        private bool _montando;
        /// <summary>
        /// Set by _Fechar. Mostrar also accepts it as success in case ShowDialog does not report
        /// true.
        /// </summary>
        private bool _fechouComSalvar;

        // UI viva do editor.
        internal TextBox _txtNome;
        internal Border _toggleAtivo;
        internal ComboBox _cmbFamilia, _cmbPositivo, _cmbNegativo;
        internal Image _imgPrevia, _imgPreviaNeg;
        internal Border _linhaCondicoes;
        private TextBlock _lblCondicoes, _lblCondicoesAcao;
        private System.Windows.Shapes.Path _icoCondicoes;
        internal Border _btnSalvar, _btnCancelar, _btnFechar, _btnImportar;
        internal Border _btnOffsetZerar;
        private Grid _conteudo;

        /// <summary>
        /// Null until _Salvar succeeds, and reset to null by any close that does not save.
        /// </summary>
        public ModeloTagTubo Resultado { get; private set; }

        internal Window Janela { get { return _janela; } }

        /// <summary>Quantas prévias ainda esperam uma vez; zero quando tudo já foi gerado.</summary>
        internal int PreviasPendentes { get { return _agenda == null ? 0 : _agenda.Pendentes; } }

        /// <summary>
        /// Shortest overload: it allows the arrow flag and passes no on-pipe preview factory, so
        /// each direction's preview ends with the "Sem prévia" reason from _GerarNoTubo.
        /// </summary>
        internal EditorModeloTagTubo(Window dono, Autodesk.Revit.DB.Document doc, string rotuloGrupo,
            bool novo, ModeloTagTubo modelo, Func<List<FamiliaInfo>> familias,
            Func<string, string, ImageSource> previa, Func<string, string, Window, string> acaoFamilia)
            : this(dono, doc, rotuloGrupo, novo, modelo, familias, previa, acaoFamilia, true, null) { }

        /// <summary>
        /// Same as the overload above, but the caller chooses permitirFlecha; still no on-pipe
        /// preview factory.
        /// </summary>
        internal EditorModeloTagTubo(Window dono, Autodesk.Revit.DB.Document doc, string rotuloGrupo,
            bool novo, ModeloTagTubo modelo, Func<List<FamiliaInfo>> familias,
            Func<string, string, ImageSource> previa, Func<string, string, Window, string> acaoFamilia,
            bool permitirFlecha)
            : this(dono, doc, rotuloGrupo, novo, modelo, familias, previa, acaoFamilia, permitirFlecha, null) { }

        /// <summary>
        /// Full constructor: builds the window and the whole control tree, creates the preview
        /// queue, then fills the controls from the model. _PreencherTudo must run last, because it
        /// reads controls built by the _Montar methods and requests previews through _agenda.
        /// </summary>
        internal EditorModeloTagTubo(Window dono, Autodesk.Revit.DB.Document doc, string rotuloGrupo,
            bool novo, ModeloTagTubo modelo, Func<List<FamiliaInfo>> familias,
            Func<string, string, ImageSource> previa, Func<string, string, Window, string> acaoFamilia,
            bool permitirFlecha, Func<string, string, string, double, PreviaNoTubo> previaNoTubo)
        {
            _doc = doc;
            _familias = familias;
            _previa = previa;
            _previaNoTubo = previaNoTubo;
            _acaoFamilia = acaoFamilia;
            _permitirFlecha = permitirFlecha;
            // The model goes through TagTuboPage._Clonar. A null input or a null result falls back
            // to a fresh ModeloTagTubo, so _m is never null.
            _m = TagTuboPage._Clonar(modelo ?? new ModeloTagTubo()) ?? new ModeloTagTubo();
            // Position is normalized once up front, so segment painting, type choice and preview
            // keys all compare against the same form.
            _m.Posicao = ModelosTagTubo.NormalizarPosicao(_m.Posicao);
            // Em telas pequenas o editor (686px fixos) passava da área útil; reduz e
            // passa a rolar pelo miolo.
            double monitor = ALTURA;
            // Any failure reading the work area keeps the 686 default, which means no compact
            // layout.
            try { monitor = AlturaUtilTeste ?? SystemParameters.WorkArea.Height; } catch { }
            // Clamps the height to the range 420–686. For example, a work area of 600 gives 600
            // and compact mode, 380 gives 420, and 900 gives 686 with no scrolling.
            double altura = Math.Max(ALTURA_MINIMA, Math.Min(ALTURA, monitor));
            bool compacto = altura < ALTURA;

            // Borderless and transparent, so the rounded border and shadow drawn below are the
            // visible frame. The custom header takes over dragging and closing from the system
            // title bar.
            _janela = new Window { Title = TITULO_JANELA, Width = LARGURA, Height = altura,
                WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI, Arial"),
                UseLayoutRounding = true, SnapsToDevicePixels = true };
            // Em teste, a janela abre sem roubar o foco.
            if (NaoAtivarTeste) _janela.ShowActivated = false;
            // Records whether the owner could be set. If assigning it fails, centering falls back
            // to the screen, since CenterOwner needs an owner.
            bool localizado = false;
            if (dono != null) { try { _janela.Owner = dono; localizado = true; } catch { } }
            RenderJanela.PorSoftware(_janela);
            if (!localizado) _janela.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            TextOptions.SetTextFormattingMode(_janela, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(_janela, TextRenderingMode.ClearType);
            _janela.Resources = TagConexao.TagConexaoPage._EstilosDialogo(true);
            // Escape closes without saving, the same as the Cancel and close buttons. Handled
            // stops further processing of the key.
            _janela.KeyDown += (s, e) => { if (e.Key == Key.Escape) { e.Handled = true; _Fechar(false); } };

            // Outer frame of the dialog. The shadow is stronger in the dark theme (opacity 0.55
            // against 0.22).
            var raiz = new Border { Background = ArtemisTheme.FundoConteudoBrush, BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(RAIO), Margin = new Thickness(MARGEM_SOMBRA),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, ShadowDepth = 2, BlurRadius = 24,
                    Opacity = ArtemisTheme.IsEscuro ? 0.55 : 0.22 }, Tag = "editor-modelo" };
            _janela.Content = raiz;

            // Three-row layout: a fixed header, a stretching middle and a fixed footer.
            _conteudo = new Grid();
            _conteudo.RowDefinitions.Add(new RowDefinition { Height = new GridLength(72) });          // cabeçalho
            _conteudo.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            _conteudo.RowDefinitions.Add(new RowDefinition { Height = new GridLength(68) });          // rodapé
            raiz.Child = _conteudo;
            // O conteúdo respeita os cantos arredondados da borda do topo ao rodapé.
            _AplicarClip(LARGURA - MARGEM_SOMBRA * 2 - 2, altura - MARGEM_SOMBRA * 2 - 2);
            // Keeps the clip matched to the measured size, including the reduced compact height.
            _conteudo.SizeChanged += (s, e) => _AplicarClip(_conteudo.ActualWidth, _conteudo.ActualHeight);

            UIElement cabecalho = _MontarCabecalho(novo, rotuloGrupo); Grid.SetRow(cabecalho, 0); _conteudo.Children.Add(cabecalho);

            // Middle area: the left column stretches, then an 18px gutter, then a fixed 360px
            // column for the direction card.
            var col = new Grid { Margin = new Thickness(24, 16, 24, 16) };
            col.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            col.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            col.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });
            // In compact mode the same column grid is wrapped in a vertical-only ScrollViewer.
            // Horizontal scrolling is disabled so the star column still fits the window width.
            if (compacto)
            {
                // Em tela baixa o miolo rola em vez de ficar cortado.
                var rolagem = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = col, Tag = "editor-rolagem" };
                Grid.SetRow(rolagem, 1); _conteudo.Children.Add(rolagem);
            }
            else { Grid.SetRow(col, 1); _conteudo.Children.Add(col); }

            // The left column stacks the model card and the conditions card, with a 14px spacer
            // row between them.
            var esq = new Grid();
            esq.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // cartão modelo
            esq.RowDefinitions.Add(new RowDefinition { Height = new GridLength(14) });
            esq.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // cartão condições
            col.Children.Add(esq);

            Border cartaoModelo = _MontarCartaoModelo(); esq.Children.Add(cartaoModelo);
            // Row 2 is the row after the 14px spacer.
            Border cartaoCondicoes = _MontarCartaoCondicoes(); Grid.SetRow(cartaoCondicoes, 2); esq.Children.Add(cartaoCondicoes);

            Border cartaoTipos = _MontarCartaoTipos(); Grid.SetColumn(cartaoTipos, 2); col.Children.Add(cartaoTipos);

            UIElement rodape = _MontarRodape(); Grid.SetRow(rodape, 2); _conteudo.Children.Add(rodape);

            // The queue is tied to _conteudo and must exist before _PreencherTudo, because
            // _PedirPrevias silently does nothing while _agenda is null.
            _agenda = new AgendaPreviaNoTubo(_conteudo, "TagTubo editor");
            // Fechar a janela por qualquer caminho encerra a fila de prévias.
            _janela.Closed += (s, e) => { try { _agenda.Encerrar(); } catch { } };

            // Preenche a partir do modelo editado, depois de o layout estar montado.
            _PreencherTudo();
        }

        /// <summary>
        /// Shows the editor modally and returns true only when a save produced a Resultado.
        /// </summary>
        internal bool Mostrar()
        {
            try
            {
                var owner = new System.Windows.Interop.WindowInteropHelper(_janela);
                // With no WPF owner, the native owner is set to the process main window so the
                // dialog stays above it. Failures are ignored and the dialog still opens.
                if (_janela.Owner == null && owner.Owner == IntPtr.Zero)
                    owner.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            }
            catch { }
            bool? r = _janela.ShowDialog();
            // Either signal counts as a save: ShowDialog returning true, or the flag set by
            // _Fechar(true). Resultado must also be non-null, so a cancel always yields false.
            return (r == true || _fechouComSalvar) && Resultado != null;
        }

        /// <summary>
        /// Rounds the content corners to match the outer border. Zero or negative sizes, as
        /// reported before layout, are skipped.
        /// </summary>
        private void _AplicarClip(double l, double a)
        {
            if (l <= 0 || a <= 0) return;
            try { _conteudo.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, l, a), RAIO - 1, RAIO - 1); }
            catch { }
        }

        /// <summary>
        /// Header strip with the icon, title, group subtitle, import button and close button.
        /// Pressing anywhere else on it drags the borderless window.
        /// </summary>
        private UIElement _MontarCabecalho(bool novo, string rotuloGrupo)
        {
            var cab = new Border { Background = Brushes.Transparent,
                BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(24, 0, 16, 0), Tag = "editor-cabecalho" };
            // DragMove can throw when the left button is no longer pressed; the exception is
            // swallowed.
            cab.MouseLeftButtonDown += (s, e) => { try { _janela.DragMove(); } catch { } };

            var grid = new Grid();
            // Columns: icon, stretching text, import button, close button.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cab.Child = grid;

            var storm = TagTuboPage._CaixaIcone("M 2.5,8.5 L 2.5,2.5 L 8.5,2.5 L 13.5,7.5 L 7.5,13.5 Z M 5.4,5.4 L 5.45,5.45", 38);
            storm.CornerRadius = new CornerRadius(10);
            grid.Children.Add(storm);

            var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(MARGEM_SOMBRA, 0, 0, 0) };
            // The title depends on whether the dialog was opened for a new model.
            textos.Children.Add(new TextBlock { Text = novo ? "Novo modelo" : "Editar modelo", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = ArtemisTheme.TextoTituloBrush, Tag = "editor-titulo" });
            textos.Children.Add(new TextBlock { Text = "Tag de Tubo em Planta · " + rotuloGrupo,
                FontSize = 12.5, Foreground = ArtemisTheme.NavTextoBrush, Margin = new Thickness(0, 2, 0, 0) });
            Grid.SetColumn(textos, 1); grid.Children.Add(textos);

            // Import goes through _AcaoFamilia like the other family actions, so it also waits
            // while an on-pipe preview is running.
            _btnImportar = TagTuboPage._BotaoContorno("Importar família", "M 8,11 L 8,2.8 M 4.8,6 L 8,2.8 L 11.2,6 M 3,13.3 L 13,13.3",
                "familia-importar", () => _AcaoFamilia("importar"), 34, 12.5);
            _btnImportar.ToolTip = "Importar uma família de tag de tubo (.rfa) para o projeto e usá-la neste modelo";
            _btnImportar.VerticalAlignment = VerticalAlignment.Center;
            _btnImportar.Margin = new Thickness(MARGEM_SOMBRA, 0, 10, 0);
            Grid.SetColumn(_btnImportar, 2); grid.Children.Add(_btnImportar);

            var ico = TagTuboPage._Icone("M 4,4 L 12,12 M 12,4 L 4,12", ArtemisTheme.NavTextoBrush, 1.8, 16);
            _btnFechar = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(8), Background = Brushes.Transparent,
                Cursor = Cursors.Hand, ToolTip = "Fechar sem salvar", Tag = "fechar-modelo", VerticalAlignment = VerticalAlignment.Center,
                Child = ico };
            // Hover turns the close button red with a white cross; leaving restores the
            // transparent look.
            _btnFechar.MouseEnter += (s, e) => { _btnFechar.Background = TagTuboPage._Br("#E81123"); ico.Stroke = Brushes.White; };
            _btnFechar.MouseLeave += (s, e) => { _btnFechar.Background = Brushes.Transparent; ico.Stroke = ArtemisTheme.NavTextoBrush; };
            // Handled keeps the click from bubbling to the header's DragMove handler, since the
            // button sits inside the header.
            _btnFechar.MouseLeftButtonDown += (s, e) => { e.Handled = true; _Fechar(false); };
            Grid.SetColumn(_btnFechar, 3); grid.Children.Add(_btnFechar);
            return cab;
        }

        /// <summary>
        /// Footer with Cancel on the left, Save on the right and a stretching column between them.
        /// </summary>
        private UIElement _MontarRodape()
        {
            var rod = new Border { BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(24, 0, 24, 0) };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rod.Child = grid;

            _btnCancelar = TagTuboPage._BotaoContorno("Cancelar", null, "cancelar-modelo", () => _Fechar(false), 40, 13.5);
            _btnCancelar.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(_btnCancelar);

            _btnSalvar = TagTuboPage._BotaoPrimario("Salvar modelo",
                "M 2.8,2.8 L 11,2.8 L 13.2,5 L 13.2,13.2 L 2.8,13.2 Z M 5.2,2.8 L 5.2,6 L 10.4,6 L 10.4,2.8 M 5.2,13.2 L 5.2,9.4 L 10.8,9.4 L 10.8,13.2", "salvar-modelo", _Salvar);
            _btnSalvar.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(_btnSalvar, 2); grid.Children.Add(_btnSalvar);
            return rod;
        }

        /// <summary>Cartão "Modelo": nome + ativo, e família + ações da família.</summary>
        private Border _MontarCartaoModelo()
        {
            var cartao = _CartaoEditor();
            var pilha = new StackPanel(); cartao.Child = pilha;
            pilha.Children.Add(_CabecalhoPequeno("M 2.5,8.5 L 2.5,2.5 L 8.5,2.5 L 13.5,7.5 L 7.5,13.5 Z M 5.4,5.4 L 5.45,5.45", "Modelo"));

            // Five rows: even rows 0, 2 and 4 hold Name, Family and Position, and odd rows are
            // 10px spacers.
            var grade = new Grid { Margin = new Thickness(0, MARGEM_SOMBRA, 0, 0) };
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < 5; i++)
            {
                grade.RowDefinitions.Add(new RowDefinition
                {
                    Height = i % 2 == 1 ? new GridLength(10) : GridLength.Auto
                });
            }
            pilha.Children.Add(grade);

            _Rotulo(grade, 0, "Nome");
            var caixaNome = new Grid();
            caixaNome.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            caixaNome.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            caixaNome.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _txtNome = new TextBox { Height = ALTURA_LINHA_OFFSET, FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(3, 0, 3, 0),
                Tag = "editor-nome" };
            caixaNome.Children.Add(_txtNome);
            var ativoTxt = new TextBlock { Text = "Ativo", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoCorpoBrush,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 8, 0) };
            Grid.SetColumn(ativoTxt, 1); caixaNome.Children.Add(ativoTxt);
            // Clicking flips _m.Ativo at once and repaints the toggle. Handled keeps the click
            // from bubbling further.
            _toggleAtivo = TagTuboPage._Toggle(_m.Ativo, "editor-ativo");
            _toggleAtivo.MouseLeftButtonDown += (s, e) => { e.Handled = true; _m.Ativo = !_m.Ativo; TagTuboPage._PintarToggle(_toggleAtivo, _m.Ativo); };
            Grid.SetColumn(_toggleAtivo, 2); caixaNome.Children.Add(_toggleAtivo);
            Grid.SetRow(caixaNome, 0); Grid.SetColumn(caixaNome, 1);
            grade.Children.Add(caixaNome);

            _Rotulo(grade, 2, "Família");
            var caixaFamilia = new Grid();
            caixaFamilia.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < 3; i++) caixaFamilia.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _cmbFamilia = new ComboBox { Height = ALTURA_LINHA_OFFSET, FontSize = 12.5, MaxDropDownHeight = 320, Tag = "editor-familia" };
            // Handles the user's family choice. It is ignored while loading, and also when the
            // trimmed name equals the current family exactly (ordinal), so choosing the same entry
            // again does not reset the types.
            _cmbFamilia.SelectionChanged += (s, e) =>
            {
                if (_montando) return;
                string nova = _cmbFamilia.SelectedItem as string ?? "";
                if (string.Equals(nova.Trim(), (_m.Familia ?? "").Trim(), StringComparison.Ordinal)) return;
                _TrocarFamilia(nova);
            };
            caixaFamilia.Children.Add(_cmbFamilia);
            // Family action buttons. The action string is passed unchanged to the host callback,
            // and only "excluir" gets the danger style.
            var acoes = new[]
            {
                new { Ico = "M 6,6 L 13,6 L 13,13 L 6,13 Z M 10,6 L 10,3 L 3,3 L 3,10 L 6,10", Dica = "Copiar família", Acao = "copiar", Perigo = false },
                new { Ico = "M 3,13 L 3,10.5 L 10.5,3 L 13,5.5 L 5.5,13 Z M 9,4.5 L 11.5,7", Dica = "Renomear família", Acao = "renomear", Perigo = false },
                new { Ico = "M 3,5 L 13,5 M 6.5,5 L 6.5,3.5 L 9.5,3.5 L 9.5,5 M 4.5,5 L 5.2,13.5 L 10.8,13.5 L 11.5,5 M 7,7.5 L 7,11 M 9,7.5 L 9,11", Dica = "Excluir família do projeto", Acao = "excluir", Perigo = true }
            };
            for (int i = 0; i < acoes.Length; i++)
            {
                var a = acoes[i];
                // a is declared inside the loop body, so each lambda keeps its own action name.
                var botao = _BotaoCaixa(a.Ico, a.Dica, "familia-" + a.Acao, a.Perigo, () => _AcaoFamilia(a.Acao));
                botao.Margin = new Thickness(6, 0, 0, 0);
                // Buttons take columns 1 to 3, after the stretching combo box in column 0.
                Grid.SetColumn(botao, i + 1); caixaFamilia.Children.Add(botao);
            }
            Grid.SetRow(caixaFamilia, 2); Grid.SetColumn(caixaFamilia, 1);
            grade.Children.Add(caixaFamilia);

            _Rotulo(grade, 4, "Posição no tubo");
            var gradePos = new Grid();
            // One segment per position, each in an equal star column; only the first has no left
            // margin.
            foreach (string p in new[] { "acima", "meio", "abaixo" })
            {
                gradePos.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                string valor = p;
                var seg = _Segmento(TagTuboPage._RotuloPosicao(p), "pos-" + p, p == "acima");
                // A click switches the position through _TrocarPosicao, which may re-pick the
                // types and requests both previews again.
                seg.MouseLeftButtonDown += (s, e) => { e.Handled = true; _TrocarPosicao(valor); };
                // Hover only outlines unselected segments. MouseLeave repaints every segment from
                // the model, which also clears the hover outline.
                seg.MouseEnter += (s, e) => { if (_m.Posicao != valor) seg.BorderBrush = TagTuboPage._BrAzulTexto; };
                seg.MouseLeave += (s, e) => _PintarPosicao();
                // The index is that of the column just added, so the segments land left to right.
                Grid.SetColumn(seg, gradePos.ColumnDefinitions.Count - 1);
                gradePos.Children.Add(seg);
                // Keyed by the raw position string, which _PintarPosicao compares with the
                // normalized model position.
                _segsPos[p] = seg;
            }
            Grid.SetRow(gradePos, 4); Grid.SetColumn(gradePos, 1);
            grade.Children.Add(gradePos);
            return cartao;
        }

        /// <summary>
        /// Filled while the model card is built. As a field initializer, it exists before the
        /// constructor body runs.
        /// </summary>
        internal readonly Dictionary<string, Border> _segsPos = new Dictionary<string, Border>();

        /// <summary>
        /// Segment button shell only. Colors are applied later by _PintarSegmento, so a newly built
        /// segment has no background until it is painted.
        /// </summary>
        internal static Border _Segmento(string texto, string tag, bool primeiro)
        {
            return new Border { Height = 34, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand, Margin = new Thickness(primeiro ? 0 : 6, 0, 0, 0), Tag = tag,
                Child = new TextBlock { Text = texto, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center } };
        }

        /// <summary>Cartão "Condições": resumo das condições da linha e botão Editar.</summary>
        private Border _MontarCartaoCondicoes()
        {
            var cartao = _CartaoEditor();
            var pilha = new StackPanel(); cartao.Child = pilha;
            pilha.Children.Add(_CabecalhoPequeno("M 2.5,3.5 L 13.5,3.5 L 9.3,8.5 L 9.3,13 L 6.7,11.7 L 6.7,8.5 Z", "Condições"));

            // The whole row acts as the button: hover switches its border, background and icon to
            // the accent, and a click opens the condition builder.
            _linhaCondicoes = new Border { Background = ArtemisTheme.FundoSecaoSutilBrush, BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, MARGEM_SOMBRA, 0, 0), Cursor = Cursors.Hand, Tag = "editor-condicoes" };
            var linhaGrid = new Grid();
            linhaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            linhaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            linhaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _linhaCondicoes.Child = linhaGrid;
            _icoCondicoes = TagTuboPage._Icone("M 2.5,3.5 L 13.5,3.5 L 9.3,8.5 L 9.3,13 L 6.7,11.7 L 6.7,8.5 Z", ArtemisTheme.NavTextoBrush, 1.5, 16);
            linhaGrid.Children.Add(_icoCondicoes);
            _lblCondicoes = new TextBlock { FontSize = 13, Foreground = ArtemisTheme.TextoCorpoBrush,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), Tag = "editor-condicoes-resumo" };
            Grid.SetColumn(_lblCondicoes, 1);
            linhaGrid.Children.Add(_lblCondicoes);
            var lado = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _lblCondicoesAcao = new TextBlock { FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = TagTuboPage._BrAzulTexto, VerticalAlignment = VerticalAlignment.Center };
            lado.Children.Add(_lblCondicoesAcao);
            lado.Children.Add(TagTuboPage._Icone("M 6,3.5 L 10.5,8 L 6,12.5", TagTuboPage._BrAzulTexto, 1.8, 16));
            Grid.SetColumn(lado, 2);
            linhaGrid.Children.Add(lado);
            _linhaCondicoes.MouseEnter += (s, e) => { _linhaCondicoes.BorderBrush = TagTuboPage._BrAzulTexto; _linhaCondicoes.Background = ArtemisTheme.NavAtivoFundoBrush; _icoCondicoes.Stroke = TagTuboPage._BrAzulTexto; };
            _linhaCondicoes.MouseLeave += (s, e) => { _linhaCondicoes.BorderBrush = ArtemisTheme.BordaBrush; _linhaCondicoes.Background = ArtemisTheme.FundoSecaoSutilBrush; _icoCondicoes.Stroke = ArtemisTheme.NavTextoBrush; };
            _linhaCondicoes.MouseLeftButtonDown += (s, e) => { e.Handled = true; _EditarCondicoes(); };
            pilha.Children.Add(_linhaCondicoes);
            return cartao;
        }

        /// <summary>Cartão "Tipo por sentido": tipo do positivo (e prévia) e do negativo.</summary>
        private Border _MontarCartaoTipos()
        {
            var cartao = _CartaoEditor();
            // Top alignment keeps this card from stretching to the height of the left column.
            cartao.VerticalAlignment = VerticalAlignment.Top;
            var pilha = new StackPanel(); cartao.Child = pilha;
            pilha.Children.Add(_CabecalhoPequeno("M 2.5,5 L 13,5 M 10,2.5 L 13,5 L 10,7.5 M 13.5,11 L 3,11 M 6,8.5 L 3,11 L 6,13.5",
                "Tipo por sentido"));

            // Order in the card: the offset row, then the positive label, type box and preview
            // paper, then the same three for the negative direction.
            pilha.Children.Add(_MontarLinhaOffset());
            pilha.Children.Add(_RotuloSentido("M 2.5,8 L 13,8 M 9,4 L 13,8 L 9,12", "Positivo", 12));
            _cmbPositivo = new ComboBox { Height = ALTURA_LINHA_OFFSET, FontSize = 13, MaxDropDownHeight = 320, Tag = "editor-positivo" };
            // The positive type choice writes the model, refreshes the offset controls and
            // requests only the positive preview.
            _cmbPositivo.SelectionChanged += (s, e) => { if (_montando) return; _m.TipoPositivo = _cmbPositivo.SelectedItem as string ?? ""; _PintarOffset(); _PedirPrevias(true, false); };
            pilha.Children.Add(_cmbPositivo);
            _papelPos = new PapelNoTubo("positivo", ALTURA_PAPEL, "papel-previa-positivo");
            // Read through a lambda, so the paper always sees the model's current positive offset,
            // not the value at build time.
            _papelPos.OffsetAtual = () => _m.OffsetDoSentidoMm(1);
            pilha.Children.Add(_MontarPapelComAjuste(_papelPos, 1));
            // Alias for the paper's own Image control; _imgPreviaNeg below is the negative
            // counterpart.
            _imgPrevia = _papelPos.Img;

            pilha.Children.Add(_RotuloSentido("M 13.5,8 L 3,8 M 7,4 L 3,8 L 7,12", "Negativo", 14));
            _cmbNegativo = new ComboBox { Height = ALTURA_LINHA_OFFSET, FontSize = 13, MaxDropDownHeight = 320, Tag = "editor-negativo" };
            // Mirror of the positive handler, requesting only the negative preview.
            _cmbNegativo.SelectionChanged += (s, e) => { if (_montando) return; _m.TipoNegativo = _cmbNegativo.SelectedItem as string ?? ""; _PintarOffset(); _PedirPrevias(false, true); };
            pilha.Children.Add(_cmbNegativo);
            _papelNeg = new PapelNoTubo("negativo", ALTURA_PAPEL, "papel-previa-negativo");
            _papelNeg.OffsetAtual = () => _m.OffsetDoSentidoMm(-1);
            pilha.Children.Add(_MontarPapelComAjuste(_papelNeg, -1));
            _imgPreviaNeg = _papelNeg.Img;
            return cartao;
        }

        /// <summary>
        /// Loads the model into the controls. Filling happens under _montando so the selection
        /// handlers do not write back; painting and the single request for both previews come after
        /// the flag is cleared.
        /// </summary>
        private void _PreencherTudo()
        {
            _montando = true;
            try
            {
                _txtNome.Text = _m.Nome ?? "";
                TagTuboPage._PintarToggle(_toggleAtivo, _m.Ativo);
                _EncherFamilias(_m.Familia);
                _EncherTipos();
            }
            finally { _montando = false; }
            _PintarPosicao();
            _PintarCondicoes();
            _PintarOffset();
            _PedirPrevias(true, true);
        }

        /// <summary>
        /// Family list from the host. A missing callback, a thrown exception and a null result all
        /// give an empty list, so callers never see null.
        /// </summary>
        private List<FamiliaInfo> _Fams()
        {
            if (_familias == null) return new List<FamiliaInfo>();
            try { return _familias() ?? new List<FamiliaInfo>(); } catch { return new List<FamiliaInfo>(); }
        }

        /// <summary>
        /// Looks up the family entry by trimmed, case-insensitive name. A blank name or no match
        /// gives null; for example, " FamA " matches an entry named "fama".
        /// </summary>
        private FamiliaInfo _FamiliaInfo(string nome)
        {
            string alvo = (nome ?? "").Trim();
            if (alvo.Length == 0) return null;
            foreach (var f in _Fams())
            {
                if (f != null && string.Equals((f.Nome ?? "").Trim(), alvo, StringComparison.OrdinalIgnoreCase))
                    return f;
            }
            return null;
        }

        /// <summary>
        /// Rebuilds the family list and selects selecionar. It saves and restores the previous
        /// _montando value, so it can run inside _PreencherTudo without clearing the flag early.
        /// </summary>
        private void _EncherFamilias(string selecionar)
        {
            bool antes = _montando; _montando = true;
            try
            {
                _cmbFamilia.Items.Clear();
                foreach (var fam in _Fams())
                {
                    // Blank or null entries are skipped, and names are trimmed before being
                    // listed.
                    if (fam == null || string.IsNullOrWhiteSpace(fam.Nome)) continue;
                    _cmbFamilia.Items.Add(fam.Nome.Trim());
                }
                string escolher = (selecionar ?? "").Trim();
                int indice = -1;
                if (escolher.Length > 0)
                {
                    for (int i = 0; i < _cmbFamilia.Items.Count; i++)
                    {
                        if (string.Equals(_cmbFamilia.Items[i] as string, escolher, StringComparison.OrdinalIgnoreCase))
                        { indice = i; break; }
                    }
                    // Família do modelo que não está no projeto: entra com o próprio
                    // nome para o modelo não perder a referência ao salvar.
                    if (indice < 0) { _cmbFamilia.Items.Add(escolher); indice = _cmbFamilia.Items.Count - 1; }
                }
                // Index -1 clears the selection when no family is requested. With _montando set,
                // this selection change does not reach the model.
                _cmbFamilia.SelectedIndex = indice;
                _cmbFamilia.ToolTip = escolher.Length > 0 ? escolher : null;
            }
            finally { _montando = antes; }
        }

        /// <summary>
        /// Fills both type boxes from the current family's types, then refreshes the offset
        /// controls outside the guarded block.
        /// </summary>
        private void _EncherTipos()
        {
            bool antes = _montando; _montando = true;
            try
            {
                FamiliaInfo fi = _FamiliaInfo(_m.Familia);
                _EncherTipo(_cmbPositivo, fi, _m.TipoPositivo);
                _EncherTipo(_cmbNegativo, fi, _m.TipoNegativo);
            }
            finally { _montando = antes; }
            _PintarOffset();
        }

        /// <summary>
        /// Lists the trimmed, non-blank types and selects atual by exact ordinal match, unlike
        /// families, which match ignoring case. A type missing from the family is appended so the
        /// model keeps it; with no family info the box holds only that type, or nothing.
        /// </summary>
        private static void _EncherTipo(ComboBox cmb, FamiliaInfo fi, string atual)
        {
            cmb.Items.Clear();
            if (fi != null && fi.Tipos != null)
            {
                foreach (string t in fi.Tipos)
                {
                    if (string.IsNullOrWhiteSpace(t)) continue;
                    cmb.Items.Add(t.Trim());
                }
            }
            string alvo = (atual ?? "").Trim();
            int indice = -1;
            if (alvo.Length > 0)
            {
                for (int i = 0; i < cmb.Items.Count; i++)
                {
                    if (string.Equals(cmb.Items[i] as string, alvo, StringComparison.Ordinal))
                    { indice = i; break; }
                }
                if (indice < 0) { cmb.Items.Add(alvo); indice = cmb.Items.Count - 1; }
            }
            cmb.SelectedIndex = indice;
            cmb.ToolTip = alvo.Length > 0 ? alvo : null;
        }

        /// <summary>Troca de família: reescolhe os dois tipos pela posição e pelo
        /// Positivo/Negativo e pede de novo as duas prévias.</summary>
        internal void _TrocarFamilia(string nova)
        {
            // Clears the legacy type list and the arrow flag, then picks each direction's type by
            // name for the current position. With no family info, both types become empty.
            _m.Familia = (nova ?? "").Trim();
            _m.TiposLegados = null;
            _m.Flecha = false;
            FamiliaInfo fi = _FamiliaInfo(_m.Familia);
            _m.TipoPositivo = fi != null ? ModelosTagTubo.EscolherTipoPorNome(fi.Tipos, 1, _m.Posicao) : "";
            _m.TipoNegativo = fi != null ? ModelosTagTubo.EscolherTipoPorNome(fi.Tipos, -1, _m.Posicao) : "";
            _cmbFamilia.ToolTip = _m.Familia.Length > 0 ? _m.Familia : null;
            // _EncherTipos refills both boxes under _montando, so selecting in them here does not
            // fire another request; the explicit request for both previews follows.
            _EncherTipos();
            _PedirPrevias(true, true);
        }

        /// <summary>Troca de posição: se o modelo vinha com o tipo escolhido pelo
        /// nome da posição antiga, acompanha o tipo da posição nova.</summary>
        internal void _TrocarPosicao(string nova)
        {
            // Both values are normalized before comparing. An unchanged position only repaints the
            // segments.
            string antiga = ModelosTagTubo.NormalizarPosicao(_m.Posicao);
            string nver = ModelosTagTubo.NormalizarPosicao(nova);
            if (nver == antiga) { _PintarPosicao(); return; }
            _m.Posicao = nver;
            FamiliaInfo fi = _FamiliaInfo(_m.Familia);
            // Legacy case: the model has old-style types and no per-direction types yet. Nothing
            // is re-picked, and the previews are just requested again.
            bool temLegados = _m.TiposLegados != null && _m.TiposLegados.Count > 0
                && string.IsNullOrWhiteSpace(_m.TipoPositivo)
                && string.IsNullOrWhiteSpace(_m.TipoNegativo);
            if (!temLegados && fi != null && fi.Tipos != null && fi.Tipos.Count > 0)
            {
                // A direction's type follows the new position only when it is empty or equals the
                // name-based pick for the old position, so a type chosen by hand is kept. For
                // example, if the positive type equals the pick for the old position, it becomes
                // the pick for the new one.
                if (string.IsNullOrWhiteSpace(_m.TipoPositivo)
                    || _m.TipoPositivo == ModelosTagTubo.EscolherTipoPorNome(fi.Tipos, 1, antiga))
                    _m.TipoPositivo = ModelosTagTubo.EscolherTipoPorNome(fi.Tipos, 1, nver);
                if (string.IsNullOrWhiteSpace(_m.TipoNegativo)
                    || _m.TipoNegativo == ModelosTagTubo.EscolherTipoPorNome(fi.Tipos, -1, antiga))
                    _m.TipoNegativo = ModelosTagTubo.EscolherTipoPorNome(fi.Tipos, -1, nver);
                _EncherTipos();
            }
            _PintarPosicao();
            _PedirPrevias(true, true);
        }

        /// <summary>
        /// Paints each segment as selected when its key equals the normalized model position, and
        /// all others as unselected.
        /// </summary>
        private void _PintarPosicao()
        {
            string pos = ModelosTagTubo.NormalizarPosicao(_m.Posicao);
            foreach (var par in _segsPos) _PintarSegmento(par.Value, par.Key == pos);
        }

        internal static void _PintarSegmento(Border seg, bool sel)
        {
            seg.Background = sel ? ArtemisTheme.NavAtivoFundoBrush : ArtemisTheme.InputFundoBrush;
            seg.BorderBrush = sel ? TagTuboPage._BrAzulTexto : ArtemisTheme.InputBordaBrush;
            var txt = seg.Child as TextBlock;
            if (txt != null) { txt.Foreground = sel ? TagTuboPage._BrAzulTexto : ArtemisTheme.TextoCorpoBrush; txt.FontWeight = sel ? FontWeights.SemiBold : FontWeights.Normal; }
        }

        private void _PintarCondicoes()
        {
            bool vazio = ModelosTagTubo.SemCondicao(_m.Condicoes);
            int n = TagConexao.TagConexaoPage._ContarCondicoes(_m.Condicoes);
            _lblCondicoes.Text = vazio ? "Todos os tubos" : n == 1 ? "1 condição" : n + " condições";
            _lblCondicoesAcao.Text = vazio ? "Montar" : "Editar";
        }

        /// <summary>Pede à fila a prévia dos sentidos informados.</summary>
        internal void _PedirPrevias(bool pos, bool neg)
        {
            if (_agenda == null) return;
            // Key and generator are lambdas, so they read family, type, position and offset from
            // the model when invoked, not when queued.
            if (pos && _papelPos != null)
                _agenda.Pedir(_papelPos, () => _ChaveNoTubo(1),
                    () => _GerarNoTubo(1));
            if (neg && _papelNeg != null)
                _agenda.Pedir(_papelNeg, () => _ChaveNoTubo(-1),
                    () => _GerarNoTubo(-1));
        }

        /// <summary>Identifica a prévia pela família, pelo tipo e pela posição; sem
        /// família ou tipo não há chave.</summary>
        private string _ChaveNoTubo(int sentido)
        {
            string fam = (_m.Familia ?? "").Trim();
            string tipo = ((sentido > 0
                ? _m.TipoPositivo : _m.TipoNegativo) ?? "").Trim();
            if (fam.Length == 0 || tipo.Length == 0) return null;
            // For example, family "FamA", type "T1" and normalized position p give "FamA|T1|p".
            // Changing any of the three gives a different key; the offset is not part of the key.
            return fam + "|" + tipo + "|" + ModelosTagTubo.NormalizarPosicao(_m.Posicao);
        }

        /// <summary>
        /// Builds one direction's preview, or an object holding a reason when it cannot. Checks
        /// come in this order: missing family, missing type, then no factory given to the
        /// constructor.
        /// </summary>
        private PreviaNoTubo _GerarNoTubo(int sentido)
        {
            string fam = (_m.Familia ?? "").Trim();
            string tipo = ((sentido > 0
                ? _m.TipoPositivo : _m.TipoNegativo) ?? "").Trim();
            if (fam.Length == 0)
                return PreviaNoTubo.ComMotivo("Escolha a família", false);
            if (tipo.Length == 0)
                return PreviaNoTubo.ComMotivo("Escolha o tipo", false);
            if (_previaNoTubo == null)
                return PreviaNoTubo.ComMotivo("Sem prévia", false);
            // The factory receives the direction's current offset, so an offset change needs a new
            // preview unless the adjuster can move the existing one.
            return _previaNoTubo(fam, tipo,
                ModelosTagTubo.NormalizarPosicao(_m.Posicao), _m.OffsetDoSentidoMm(sentido));
        }

        /// <summary>Linha do ajuste fino: rótulo com a explicação na dica e botão de zerar.</summary>
        private UIElement _MontarLinhaOffset()
        {
            var linha = new Grid { Margin = new Thickness(0, MARGEM_SOMBRA, 0, 0), Height = ALTURA_LINHA_OFFSET, Tag = "editor-offset" };
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            string textoAjuda = "Ajuste fino da posição da tag em relação ao tubo, medido na folha (vale em qualquer escala). Cada sentido tem o seu: use ▲ e ▼ ao lado da prévia do Positivo e da prévia do Negativo. "
                  + "▲ leva a tag para o lado de cima do texto dela e ▼ para o de baixo (com o tubo deitado na prévia, para cima e para baixo; com o tubo em pé, para a esquerda e para a direita). "
                  + "Vale para Meio, Acima e Abaixo; o lançamento usa o mesmo ajuste.";
            var txt = new TextBlock { Text = "Ajuste vertical", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoCorpoBrush, VerticalAlignment = VerticalAlignment.Center, ToolTip = textoAjuda };
            linha.Children.Add(txt);
            // Resets both directions at once. _PintarOffset dims this button while both offsets
            // are zero.
            _btnOffsetZerar = _BotaoCaixa(ICO_OFFSET_ZERAR, "Voltar o ajuste dos dois sentidos (Positivo e Negativo) ao original", "offset-zerar", false, _ZerarOffset);
            Grid.SetColumn(_btnOffsetZerar, 1); linha.Children.Add(_btnOffsetZerar);
            return linha;
        }

        internal const string ICO_OFFSET_ZERAR = "M 3.6,8 A 4.4,4.4 0 1 0 5,4.8 M 5,2.2 L 5,4.8 L 7.6,4.8";

        /// <summary>Papel da prévia com os controles de ajuste fino do sentido.</summary>
        private UIElement _MontarPapelComAjuste(PapelNoTubo papel, int sentido)
        {
            // The adjuster reads the model through a lambda and reports changes through
            // _AjusteAplicado. It is kept per direction so _MoverOuPedir and _PintarOffset can
            // reach it.
            var ajuste = new AjusteTagTuboUi(papel, sentido, ALTURA_PAPEL, new Thickness(0, 8, 0, 0), "",
                () => _m, _AjusteAplicado);
            if (sentido < 0) _ajNeg = ajuste;
            else _ajPos = ajuste;
            return ajuste.Raiz;
        }

        /// <summary>
        /// Callback from an adjuster. It always repaints the offsets, and only moves or re-requests
        /// a preview when the value really changed.
        /// </summary>
        private void _AjusteAplicado(int sentido, double antes, double novo)
        {
            _PintarOffset();
            if (novo != antes) _MoverOuPedir(sentido, novo);
        }

        internal AjusteTagTuboUi _ajPos, _ajNeg;

        internal void _MoverOuPedir(int sentido, double novoMm)
        {
            // Retoca a prévia já pronta; sem ajuste montado, pede outra.
            AjusteTagTuboUi ajuste = sentido < 0 ? _ajNeg : _ajPos;
            if (ajuste != null)
                ajuste.MoverOuPedir(novoMm, "editor", () => { _PedirPrevias(sentido > 0, sentido < 0); });
            else _PedirPrevias(sentido > 0, sentido < 0);
        }

        /// <summary>
        /// Zeroes the shared offset and both per-direction offsets. The old values are read first,
        /// so only directions that had an offset get their preview moved; for example, positive 2
        /// mm and negative 0 mm move just the positive preview.
        /// </summary>
        internal void _ZerarOffset()
        {
            double antesPos = _m.OffsetDoSentidoMm(1);
            double antesNeg = _m.OffsetDoSentidoMm(-1);
            _m.OffsetMm = 0;
            _m.OffsetPositivoMm = 0;
            _m.OffsetNegativoMm = 0;
            _PintarOffset();
            if (antesPos != 0) _MoverOuPedir(1, 0);
            if (antesNeg != 0) _MoverOuPedir(-1, 0);
        }

        /// <summary>
        /// Repaints both adjusters, and sets the reset button to 0.45 opacity when both direction
        /// offsets are zero, or to full opacity otherwise.
        /// </summary>
        private void _PintarOffset()
        {
            double pos = _m.OffsetDoSentidoMm(1);
            double neg = _m.OffsetDoSentidoMm(-1);
            if (_ajPos != null) _ajPos.Pintar();
            if (_ajNeg != null) _ajNeg.Pintar();
            if (_btnOffsetZerar != null) _btnOffsetZerar.Opacity = pos == 0 && neg == 0 ? 0.45 : 1.0;
        }

        /// <summary>Abre o construtor de condições. Só OK devolve condições editadas.</summary>
        private void _EditarCondicoes()
        {
            // The builder's label falls back to "Modelo" when the name box is blank.
            string rotulo = string.IsNullOrWhiteSpace(_txtNome.Text) ? "Modelo" : _txtNome.Text.Trim();
            // Opens the shared condition builder limited to the pipe-curve category. A false
            // return leaves the model untouched.
            if (!TagConexao.TagConexaoPage.AbrirConstrutorCondicoes(_doc, _janela, Autodesk.Revit.DB.BuiltInCategory.OST_PipeCurves,
                _m.Condicoes, rotulo, "Monte a condição que decide para quais tubos este modelo vale.", out var condicoesNovas, true))
                return;
            // An edit that ends with zero conditions is stored as null rather than as an empty
            // set.
            _m.Condicoes = TagConexao.TagConexaoPage._ContarCondicoes(condicoesNovas) == 0 ? null : condicoesNovas;
            _PintarCondicoes();
        }

        /// <summary>
        /// Timer and pending action used to defer a family action while an on-pipe preview is
        /// running.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _esperaAcao;
        private string _acaoEsperando;

        /// <summary>
        /// Runs a family action through the host callback, then brings the family list, types and
        /// previews in line with the result.
        /// </summary>
        private void _AcaoFamilia(string acao)
        {
            if (_acaoFamilia == null) return;
            // Enquanto uma prévia no tubo ainda está no Revit, a ação de família
            // espera ela terminar e só então segue.
            if (PreviaTagNoTuboAction.EmVoo > 0)
            {
                // Only the latest requested action is kept; a second click while waiting replaces
                // the first.
                _acaoEsperando = acao;
                if (_esperaAcao == null)
                {
                    // Created once per editor, polling every 150 ms at background priority. A
                    // handler on Closed stops it, so no action runs after the window closes.
                    _esperaAcao = new System.Windows.Threading.DispatcherTimer(
                        System.Windows.Threading.DispatcherPriority.Background,
                        _janela.Dispatcher) { Interval = TimeSpan.FromMilliseconds(150) };
                    _esperaAcao.Tick += (_s, _e) =>
                    {
                        // A preview is still running, so polling continues.
                        if (PreviaTagNoTuboAction.EmVoo > 0) return;
                        _esperaAcao.Stop();
                        string pendente = _acaoEsperando;
                        _acaoEsperando = null;
                        // The pending action re-enters this method, so EmVoo is checked again. The
                        // action is dropped if the window is no longer visible.
                        if (pendente != null && _janela.IsVisible) _AcaoFamilia(pendente);
                    };
                    _janela.Closed += (_s, _e) => { try { _esperaAcao.Stop(); } catch { } };
                }
                DiagAba.Linha("   TagTubo editor: acao de familia '" + acao + "' espera a previa no tubo sair do Revit");
                // Stop followed by Start restarts the interval for each new request.
                _esperaAcao.Stop();
                _esperaAcao.Start();
                return;
            }
            string nova;
            // A thrown exception is treated the same as a null result.
            try { nova = _acaoFamilia(acao, _m.Familia, _janela); }
            catch { nova = null; }
            // Null means no change: the family list is reloaded with the current family still
            // selected.
            if (nova == null) { _EncherFamilias(_m.Familia); return; }
            // A ação mexeu nas famílias: descarta as prévias no tubo guardadas.
            try { PreviaTagNoTuboAction.Limpar(_doc); } catch { }
            string antiga = (_m.Familia ?? "").Trim();
            // A rename with a non-empty new name only updates the family name and reloads lists
            // and previews. _TrocarFamilia is not called, so the chosen types are kept.
            if (acao == "renomear" && nova.Length > 0)
            {
                // Renomear só troca o nome da família no modelo.
                _m.Familia = nova;
                _EncherFamilias(nova);
                _EncherTipos();
                _PedirPrevias(true, true);
                return;
            }
            // Other actions select the returned family. If it differs from the previous one
            // (ignoring case), the types are re-picked through _TrocarFamilia; otherwise only the
            // previews are requested again. _EncherFamilias runs under _montando, so its selection
            // change does not call _TrocarFamilia by itself.
            _EncherFamilias(nova);
            if (!string.Equals(nova, antiga, StringComparison.OrdinalIgnoreCase))
                _TrocarFamilia(nova);
            else _PedirPrevias(true, true);
        }

        /// <summary>
        /// Refuses to save without a family and shows a warning. Otherwise it stores the trimmed
        /// name, keeping the old name or "Modelo" when the box is blank, normalizes the position,
        /// publishes _m as Resultado and closes.
        /// </summary>
        private void _Salvar()
        {
            if (string.IsNullOrWhiteSpace(_m.Familia))
            {
                DialogoAviso.Alerta(_janela, "Escolha a família da tag para o modelo poder ser usado.", "Modelo sem família");
                return;
            }
            string nome = (_txtNome.Text ?? "").Trim();
            if (nome.Length > 0) _m.Nome = nome;
            else if (string.IsNullOrWhiteSpace(_m.Nome)) _m.Nome = "Modelo";
            _m.Posicao = ModelosTagTubo.NormalizarPosicao(_m.Posicao);
            Resultado = _m;
            _Fechar(true);
        }

        /// <summary>
        /// Records the outcome before closing so Mostrar can read it. Setting DialogResult closes a
        /// modal window but throws InvalidOperationException if the window was not shown with
        /// ShowDialog; in that case the window is simply closed.
        /// </summary>
        private void _Fechar(bool salvou)
        {
            _fechouComSalvar = salvou;
            if (!salvou) Resultado = null;
            try { _janela.DialogResult = salvou; }
            catch (InvalidOperationException) { try { _janela.Close(); } catch { } }
        }

        // ----- cabeçalhos e linhas de apoio -----

        private static Border _CartaoEditor()
        {
            // Common card frame shared by the three cards.
            return new Border { Background = ArtemisTheme.FundoCardBrush, BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 14, 16, 16) };
        }

        /// <summary>
        /// Card title row: a 28px icon box followed by the title text.
        /// </summary>
        private static UIElement _CabecalhoPequeno(string icone, string titulo)
        {
            return new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Children =
            { TagTuboPage._CaixaIcone(icone, 28),
              new TextBlock { Text = titulo, FontSize = 14.5, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush,
                  VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) } } };
        }

        /// <summary>
        /// Places a label in column 0 of the given grid row.
        /// </summary>
        private static void _Rotulo(Grid g, int linha, string texto)
        {
            var t = new TextBlock { Text = texto, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoCorpoBrush, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(t, linha); g.Children.Add(t);
        }

        /// <summary>
        /// topo sets the space above the label. The negative label uses 14 and the positive one 12,
        /// so the negative label sits a little further from the preview above it.
        /// </summary>
        private static UIElement _RotuloSentido(string icone, string texto, double topo)
        {
            return new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, topo, 0, 6), Children =
                { TagTuboPage._Icone(icone, TagTuboPage._BrAzulTexto, 1.8, 16),
                  new TextBlock { Text = texto, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                      Foreground = ArtemisTheme.TextoCorpoBrush, VerticalAlignment = VerticalAlignment.Center,
                      Margin = new Thickness(6, 0, 0, 0) } } };
        }

        /// <summary>
        /// Delegates to the button factory of AjusteTagTuboUi, so the editor's square buttons are
        /// built the same way as the adjuster's.
        /// </summary>
        private static Border _BotaoCaixa(string icone, string dica, string tag, bool perigo, Action acao)
        {
            return AjusteTagTuboUi.BotaoCaixa(icone, dica, tag, perigo, acao);
        }
    }
}
