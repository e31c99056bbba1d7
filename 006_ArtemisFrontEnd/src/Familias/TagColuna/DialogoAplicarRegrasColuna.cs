/*
 * Builds a modal WPF dialog in which the user picks, for one column tag family, a type for each
 * direction (Sobe, Passa, Desce) and a set of rule boxes, then passes those picks to the panel's
 * AplicarFamiliaNasRegras. The constructor normalises the family name and type list, builds the
 * borderless window shell, then the header, body and footer in that order, and finally calls
 * _Atualizar. The combos and boxes live in _tipos and _caixas, and every click or selection change
 * goes through _Atualizar, which rewrites the summary sentence and the look of the Apply button.
 * Alvos turns the marked boxes into AplicacaoSentidos entries, _Aplicar sends them, and _Fechar
 * closes the window; every cancel path leaves Resumo null, so Mostrar reports false.
 */
using Artemis.FrontEnd.Familias.TagTubo;
using Artemis.FrontEnd.Shared;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using static Artemis.FrontEnd.Familias.TagConexao.TagConexaoPage;
using static Artemis.FrontEnd.Familias.TagTubo.TagTuboPage;

namespace Artemis.FrontEnd.Familias.TagColuna
{
    // Diálogo do botão “Aplicar às regras” da aba Tags → Colunas.
    //
    // A ideia: o usuário abre ESTA família (por exemplo COL_Eletroduto_vertical),
    // escolhe o tipo dela em cada sentido (Sobe/Passa/Desce) e as regras em que
    // ela vai ser usada; o Artemis troca, nessas linhas, o tipo de cada sentido.
    //
    // Usa o jeito da casa: janela sem borda, área de cima com ícone + título +
    // X, área de baixo com as “caixinhas” escolhíveis em grade de duas colunas
    // (feito os altos das salas na Tag Tubo).
    //
    // Cada caixa é UMA REGRA da tabela (ou a exceção), já marcada quando a regra
    // usa esta família em algum sentido. Em cima há os três combos
    // (Sobe/Passa/Desce), cada um com “(igual ao de hoje)” no topo; um link
    // “Marcar todas” ao lado da legenda “Em quais regras”.
    //
    // LEIAUTE: o botão Cancelar fica à esquerda, a frase-resumo no meio e o
    // Aplicar à direita; Fechar X ao lado do título. Cabeçalho 64, rodapé 68.
    internal sealed class DialogoAplicarRegrasColuna {
        /// <summary>
        /// The array order fixes what each index means everywhere: 0 is Sobe, 1 is Passa and 2 is
        /// Desce, in _tipos, _TipoEscolhido, Alvos and the summary sentence. Reordering it would
        /// send a chosen type to the wrong direction.
        /// </summary>
        static readonly string[] SENTIDOS = { "Sobe", "Passa", "Desce" };
        internal const string TITULO_JANELA = "Aplicar às regras da tag de coluna";
        // Item fixo do topo de cada lista: “não mexe neste sentido”.
        internal const string ITEM_IGUAL_HOJE = "(igual ao de hoje)";

        /// <summary>
        /// The window size includes the transparent shadow margin. The first clip is derived from
        /// it: 760 - 2*12 - 2 = 734 wide and 600 - 2*12 - 2 = 574 high, where the 2 is the 1px
        /// border on each side.
        /// </summary>
        const double LARGURA = 760d, ALTURA = 600d, RAIO = 14d, MARGEM_SOMBRA = 12d;

        // Para testes: a janela abre sem ser ativada.
        internal static bool NaoAtivarTeste;

        readonly Window _janela;
        readonly Grid _conteudo;
        readonly Siglas.PainelSiglas _painel;
        /// <summary>
        /// Always trimmed and never null: a null family becomes an empty string. Every match
        /// against it goes through _Usa, which ignores case.
        /// </summary>
        readonly string _familia;
        // Tipos desta família, sem repetição, na ordem recebida.
        readonly List<string> _tiposDaFamilia;

        /// <summary>
        /// Set by _Fechar before DialogResult is assigned. Mostrar also checks this flag because
        /// the fallback path in _Fechar closes the window without a DialogResult.
        /// </summary>
        bool _confirmou;

        // Uma caixa por regra da tabela (e uma para a exceção), para saber
        // para qual índice mandar.
        internal readonly List<CaixaRegra> _caixas = new List<CaixaRegra>();

        // Um combo por sentido da família: só o que está no combo é trocado.
        internal readonly ComboBox[] _tipos = new ComboBox[3];

        /// <summary>
        /// Assigned while the body and footer are built. _Atualizar does nothing until _lblFrase,
        /// _lblAplicar and _btnAplicar exist, which is why the constructor calls it once after the
        /// footer is built.
        /// </summary>
        internal TextBlock _lnkTodas;
        internal TextBlock _lblFrase;
        internal TextBlock _lblAplicar;
        internal Border _btnAplicar;
        internal Border _btnCancelar;
        internal Border _btnFechar;

        // O que sobrou para quem chamou.
        public string Resumo { get; private set; }

        // Quantas aplicações o painel recusou.
        public int Recusados { get; private set; }

        // Para o teste visual / auto-checagem.
        internal Window Janela => _janela;

        /// <summary>
        /// painel may be null: the grid then has no boxes and Apply never sends anything. tipos may
        /// be null or contain blanks and duplicates.
        /// </summary>
        internal DialogoAplicarRegrasColuna(Window dono, Siglas.PainelSiglas painel, string familia,
            IList<string> tipos) {
            _painel = painel;
            _familia = (familia ?? "").Trim();
            _tiposDaFamilia = new List<string>();
            if (tipos != null) {
                foreach (string t in tipos) {
                    // Blank entries are dropped and duplicates are detected after trimming,
                    // ignoring case; the first spelling wins. Example: {" Sobe", "sobe", "",
                    // "Desce"} becomes ["Sobe", "Desce"].
                    if (!string.IsNullOrWhiteSpace(t) && !_tiposDaFamilia.Contains(t.Trim(), StringComparer.OrdinalIgnoreCase))
                        _tiposDaFamilia.Add(t.Trim());
                }
            }

            // WPF only accepts AllowsTransparency with WindowStyle.None. The transparent
            // background lets the rounded border and its drop shadow show instead of a rectangular
            // frame.
            _janela = new Window {
                Title = TITULO_JANELA,
                Width = LARGURA,
                Height = ALTURA,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI, Arial"),
                UseLayoutRounding = true,
                SnapsToDevicePixels = true
            };
            if (NaoAtivarTeste) _janela.ShowActivated = false;

            // If assigning the owner throws, comDono stays false and the dialog centers on the
            // screen, because CenterOwner would have no owner to center on.
            bool comDono = false;
            if (dono != null) {
                try { _janela.Owner = dono; comDono = true; }
                catch { }
            }
            RenderJanela.PorSoftware(_janela);
            if (!comDono)
                _janela.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // Texto no modo Display com ClearType.
            TextOptions.SetTextFormattingMode(_janela, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(_janela, TextRenderingMode.ClearType);
            // Estilos internos da janela.
            _janela.Resources = _EstilosDialogo(true);

            // Esc cancela.
            _janela.KeyDown += (s, e) => { if (e.Key == Key.Escape) { e.Handled = true; _Fechar(false); } };

            // The margin leaves room inside the transparent window for the shadow to spread. The
            // shadow is darker on the dark theme.
            var casca = new Border {
                Background = ArtemisTheme.FundoConteudoBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(RAIO),
                Margin = new Thickness(MARGEM_SOMBRA),
                Effect = new DropShadowEffect {
                    Color = Colors.Black,
                    ShadowDepth = 2,
                    BlurRadius = 24,
                    Opacity = ArtemisTheme.IsEscuro ? 0.55 : 0.22
                },
                Tag = "dialogo-aplicar-regras"
            };
            _janela.Content = casca;

            _conteudo = new Grid();
            // The header is 64 high and the footer 68, and the star row takes the rest. Inside the
            // 574 clip height that leaves 574 - 64 - 68 = 442 for the body.
            _conteudo.RowDefinitions.Add(new RowDefinition { Height = new GridLength(64) });
            _conteudo.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            _conteudo.RowDefinitions.Add(new RowDefinition { Height = new GridLength(68) });
            casca.Child = _conteudo;
            // Uses the computed size because ActualWidth and ActualHeight are still 0 before
            // layout. SizeChanged then keeps the clip current. The corner radius RAIO - 1 = 13
            // keeps the clip inside the 1px border, so children do not paint over the rounded
            // corners.
            _AplicarClip(LARGURA - 2 * MARGEM_SOMBRA - 2, ALTURA - 2 * MARGEM_SOMBRA - 2);
            _conteudo.SizeChanged += (s, e) => _AplicarClip(_conteudo.ActualWidth, _conteudo.ActualHeight);

            var cabec = _MontarCabecalho();
            Grid.SetRow(cabec, 0);
            _conteudo.Children.Add(cabec);

            var corpo = _MontarCorpo();
            Grid.SetRow(corpo, 1);
            _conteudo.Children.Add(corpo);

            var rodape = _MontarRodape();
            Grid.SetRow(rodape, 2);
            _conteudo.Children.Add(rodape);

            _Atualizar();
        }

        // Mostra modal; devolve true se confirmou alguma coisa válida.
        internal bool Mostrar() {
            // If the window still has neither a WPF owner nor a native owner, the process's main
            // window handle becomes the native owner so the modal stays tied to it. Any error
            // there is swallowed and the dialog opens anyway.
            DonoRevit.Garantir(_janela, _janela.Owner);
            try {
                var helper = new System.Windows.Interop.WindowInteropHelper(_janela);
                if (_janela.Owner == null && helper.Owner == IntPtr.Zero)
                    helper.Owner = Process.GetCurrentProcess().MainWindowHandle;
            } catch { }
            _janela.ShowDialog();
            // The result is true only after a confirmed close that produced a Resumo. If the panel
            // call returns null, the result is still false.
            return (_janela.DialogResult == true || _confirmou) && Resumo != null;
        }

        void _AplicarClip(double l, double a) {
            // A zero or negative size, for example from a collapsed layout pass, would give an
            // empty clip, so it is ignored.
            if (l <= 0 || a <= 0) return;
            try {
                _conteudo.Clip = new RectangleGeometry(
                    new Rect(0, 0, l, a), RAIO - 1, RAIO - 1);
            } catch { }
        }

        // ================= Cabeçalho =================
        UIElement _MontarCabecalho() {
            // The right padding equals RAIO so the close button stays clear of the rounded corner.
            var cab = new Border {
                Background = Brushes.Transparent,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(22, 0, RAIO, 0)
            };
            // With no title bar, dragging the header moves the window. DragMove throws when the
            // left button is no longer down, so the exception is swallowed.
            cab.MouseLeftButtonDown += (s, e) => { try { _janela.DragMove(); } catch { } };

            var col = new Grid();
            col.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            col.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            col.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cab.Child = col;

            // Quadradinho da tag = três faixas.
            var tag = TagTuboPage._CaixaIcone("M 6.5,4 L 13.5,4 M 6.5,8 L 13.5,8 M 6.5,12 L 13.5,12 M 2.8,4 L 2.9,4 M 2.8,8 L 2.9,8 M 2.8,12 L 2.9,12", 34);
            tag.CornerRadius = new CornerRadius(9);
            col.Children.Add(tag);

            var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(MARGEM_SOMBRA, 0, 0, 0) };
            textos.Children.Add(new TextBlock {
                Text = "Aplicar às regras",
                FontSize = 16.5,
                FontWeight = FontWeights.Bold,
                Foreground = ArtemisTheme.TextoTituloBrush,
                Tag = "aplicar-regras-titulo"
            });
            textos.Children.Add(new TextBlock {
                Text = _familia,
                FontSize = 12,
                Foreground = ArtemisTheme.NavTextoBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 1, 0, 0),
                Tag = "aplicar-regras-familia"
            });
            Grid.SetColumn(textos, 1);
            col.Children.Add(textos);

            var fechar = TagTuboPage._Icone("M 4,4 L 12,12 M 12,4 L 4,12", ArtemisTheme.NavTextoBrush, 1.8, 16);
            _btnFechar = new Border {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(8),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                ToolTip = "Fechar sem aplicar",
                Tag = "aplicar-regras-fechar",
                VerticalAlignment = VerticalAlignment.Center,
                Child = fechar
            };
            _btnFechar.MouseEnter += (s, e) => {
                _btnFechar.Background = ArtemisTheme.StatusErroFundoBrush;
                fechar.Stroke = ArtemisTheme.StatusErroTextoBrush;
            };
            _btnFechar.MouseLeave += (s, e) => {
                _btnFechar.Background = Brushes.Transparent;
                fechar.Stroke = ArtemisTheme.NavTextoBrush;
            };
            // The event is marked handled so it does not bubble to the header's DragMove handler.
            _btnFechar.MouseLeftButtonDown += (s, e) => { e.Handled = true; _Fechar(false); };
            Grid.SetColumn(_btnFechar, 2);
            col.Children.Add(_btnFechar);

            return cab;
        }

        // Legenda com ícone pequeno, como “Salas" e “Alturas" na Tag Tubo.
        static UIElement _TituloSecao(string icone, string texto) {
            var linha = new StackPanel {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 8)
            };
            var ico = TagTuboPage._Icone(icone, ArtemisTheme.AccentBrush, 1.6, 16);
            ico.Margin = new Thickness(0, 0, 8, 0);
            ico.VerticalAlignment = VerticalAlignment.Center;
            linha.Children.Add(ico);
            linha.Children.Add(new TextBlock {
                Text = texto,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush,
                VerticalAlignment = VerticalAlignment.Center
            });
            return linha;
        }

        // ================= Corpo =================
        UIElement _MontarCorpo() {
            // The rows hold the type combos, the rules caption with its link, and a scroll list
            // that takes the remaining height.
            var corpo = new Grid { Margin = new Thickness(22, 16, 22, 12) };
            corpo.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            corpo.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            corpo.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Os comboboxes: um por sentido (Sobe, Passa, Desce). O Passa começa
            // sempre em “igual ao de hoje”.
            var tiposSec = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
            tiposSec.Children.Add(_TituloSecao("M 2.5,8.5 L 2.5,2.5 L 8.5,2.5 L 13.5,7.5 L 7.5,13.5 Z M 5.4,5.4 L 5.45,5.45", "Tipo da família em cada sentido"));
            var tiposGrid = new Grid();
            // This creates five columns (star, 12 gap, star, 12 gap, star). Combo i goes into
            // column i*2, that is 0, 2 and 4.
            for (int i = 0; i < 3; i++) {
                tiposGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                if (i < 2) tiposGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            }
            for (int i = 0; i < 3; i++) {
                var col = new StackPanel();
                col.Children.Add(new TextBlock {
                    Text = SENTIDOS[i],
                    FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    Margin = new Thickness(2, 0, 0, 4)
                });
                // Passa gets null, so it starts on index 0. Sobe and Desce preselect a type whose
                // name equals the direction. Example: with types ["Sobe", "Reto"], the Sobe combo
                // selects "Sobe" and Desce stays on "(igual ao de hoje)".
                var combo = _ComboTipo(i == 1 ? null
                                              : _TipoDeNome(SENTIDOS[i]));
                combo.Tag = "tipo-" + SENTIDOS[i].ToLowerInvariant();
                // The handler is attached after _ComboTipo has set SelectedIndex, so the initial
                // selection does not trigger an update.
                combo.SelectionChanged += (s, e) => _Atualizar();
                col.Children.Add(combo);
                _tipos[i] = combo;
                Grid.SetColumn(col, i * 2);
                tiposGrid.Children.Add(col);
            }
            tiposSec.Children.Add(tiposGrid);
            Grid.SetRow(tiposSec, 0);
            corpo.Children.Add(tiposSec);

            var cabec = new DockPanel { LastChildFill = true };
            _lnkTodas = new TextBlock {
                Text = "Marcar todas",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = _BrAzulTexto,
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 2, 8),
                Tag = "marcar-todas"
            };
            _lnkTodas.MouseEnter += (s, e) => _lnkTodas.TextDecorations = TextDecorations.Underline;
            _lnkTodas.MouseLeave += (s, e) => _lnkTodas.TextDecorations = null;
            _lnkTodas.MouseLeftButtonDown += (s, e) => { e.Handled = true; _MarcarTodas(); };
            // The link is docked right and added first, so the caption added next fills the
            // remaining width.
            DockPanel.SetDock(_lnkTodas, Dock.Right);
            cabec.Children.Add(_lnkTodas);
            cabec.Children.Add(_TituloSecao("M 2.5,3.5 L 13.5,3.5 L 9.3,8.5 L 9.3,13 L 6.7,11.7 L 6.7,8.5 Z", "Em quais regras"));
            Grid.SetRow(cabec, 1);
            corpo.Children.Add(cabec);

            // Uma caixinha por regra, em duas colunas; a exceção vem no fim.
            var grade = new System.Windows.Controls.Primitives.UniformGrid {
                Columns = 2,
                // Respiro para a barra de rolagem.
                Margin = new Thickness(0, 0, 4, 0)
            };
            // Without a panel or a table the grid stays empty, every count is zero and Apply never
            // sends anything.
            var tab = _painel != null ? _painel.Tabela : null;
            if (tab != null) {
                for (int i = 0; i < tab.Regras.Count; i++) {
                    var r = tab.Regras[i];
                    // A null rule is skipped but i still advances, so Indice stays the real table
                    // index and the fallback label "Linha N" uses the 1-based position.
                    if (r == null) continue;
                    string sigla = r.Sigla;
                    string nome = string.IsNullOrWhiteSpace(r.Rotulo) ? "Linha " + (i + 1) : r.Rotulo.Trim();
                    // A box starts marked when any of the three direction fields names this
                    // family. Disabled rules are listed too, with " (desligada)" added.
                    bool usa = _Usa(r.TagFamiliaSobe) || _Usa(r.TagFamilia) || _Usa(r.TagFamiliaDesce);
                    grade.Children.Add(_Caixa(i, sigla, nome + (r.Ativa ? "" : " (desligada)"), usa));
                }
                var ex = tab.Excecao;
                if (ex != null) {
                    bool usa = _Usa(ex.ColunaTagFamiliaSobe) || _Usa(ex.ColunaTagFamilia) || _Usa(ex.ColunaTagFamiliaDesce);
                    // The exception uses index -1. Its label keeps the parentheses even when
                    // Rotulo is null, which shows as "Exceção ()".
                    grade.Children.Add(_Caixa(-1, ex.SiglaEfetiva, "Exceção (" + (ex.Rotulo ?? "").Trim() + ")", usa));
                }
            }

            // Horizontal scrolling is disabled so the UniformGrid gets a fixed width and splits it
            // into two equal columns.
            var rolagem = new ScrollViewer {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = grade,
                Tag = "aplicar-regras-lista"
            };
            Grid.SetRow(rolagem, 2);
            corpo.Children.Add(rolagem);

            return corpo;
        }

        // A família está hoje nesta regra (num sentido qualquer; desligada também conta — ela já era daqui antes).
        bool _Usa(string f) => !string.IsNullOrWhiteSpace(f)
            && string.Equals(f.Trim(), _familia, StringComparison.OrdinalIgnoreCase);

        // O tipo da família cujo nome é o próprio sentido; null se não houver.
        string _TipoDeNome(string sentido) {
            // The types are already trimmed and deduplicated, so the first case-insensitive match
            // is the only one.
            return _tiposDaFamilia.FirstOrDefault(t => string.Equals(t, sentido, StringComparison.OrdinalIgnoreCase));
        }

        // Combo de tipos: o item fixo do topo, SEMPRE na lista, com a seleção;
        // “igual” = não mexe neste sentido.
        ComboBox _ComboTipo(string selecionado) {
            // Index 0 is always the fixed "(igual ao de hoje)" item. The search starts at index 1,
            // so a selection that is blank or not found falls back to 0.
            var combo = new ComboBox {
                Height = 32,
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand
            };
            combo.Items.Add(ITEM_IGUAL_HOJE);
            foreach (string t in _tiposDaFamilia) combo.Items.Add(t);
            int indice = 0;
            if (!string.IsNullOrWhiteSpace(selecionado)) {
                for (int i = 1; i < combo.Items.Count; i++) {
                    if (string.Equals((string)combo.Items[i], selecionado.Trim(), StringComparison.OrdinalIgnoreCase)) {
                        indice = i;
                        break;
                    }
                }
            }
            combo.SelectedIndex = indice;
            return combo;
        }

        // Uma caixinha escolhível. Pintura em _Pintar.
        Border _Caixa(int indice, string sigla, string nome, bool marcada) {
            // The box's initial marked state comes from whether the rule already uses this family.
            var cx = new CaixaRegra { Indice = indice, Marcada = marcada };
            var linha = new Grid();
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var selo = Siglas.PainelSiglas.SeloDaSigla(sigla);
            cx.Selo = selo;
            linha.Children.Add(selo);

            var txt = new TextBlock {
                Text = nome,
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(10, 0, 0, 0),
                ToolTip = nome
            };
            cx.Nome = txt;
            Grid.SetColumn(txt, 1);
            linha.Children.Add(txt);

            cx.Raiz = new Border {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 0, 8, 8),
                Cursor = Cursors.Hand,
                Tag = indice < 0 ? "caixa-excecao" : "caixa-regra",
                Child = linha
            };
            // The event is marked handled so a click toggles only this box. It then repaints the
            // box and refreshes the summary.
            cx.Raiz.MouseLeftButtonDown += (s, e) => {
                e.Handled = true;
                cx.Marcada = !cx.Marcada;
                _Pintar(cx);
                _Atualizar();
            };
            cx.Raiz.MouseEnter += (s, e) => {
                // Only unmarked boxes get the hover tint. MouseLeave repaints from Marcada, which
                // removes the tint.
                if (!cx.Marcada) cx.Raiz.Background = ArtemisTheme.FundoSecaoSutilBrush;
            };
            cx.Raiz.MouseLeave += (s, e) => _Pintar(cx);

            // Registered before the first paint, so the list order matches the order the boxes
            // appear in the grid.
            _caixas.Add(cx);
            _Pintar(cx);
            return cx.Raiz;
        }

        static void _Pintar(CaixaRegra cx) {
            // The badge colors are the reverse of the box background: a marked box gets the card
            // color on its badge, an unmarked box gets the active-nav color. This keeps the badge
            // visible against the box in both states.
            cx.Raiz.Background = cx.Marcada ? ArtemisTheme.NavAtivoFundoBrush : ArtemisTheme.FundoCardBrush;
            cx.Raiz.BorderBrush = cx.Marcada ? _BrAzulTexto : ArtemisTheme.BordaBrush;
            cx.Nome.Foreground = cx.Marcada ? _BrAzulTexto : ArtemisTheme.TextoCorpoBrush;
            cx.Nome.FontWeight = cx.Marcada ? FontWeights.SemiBold : FontWeights.Normal;
            // O seletinho da sigla invertido (azul pintado)
            if (cx.Selo != null) {
                var borda = cx.Marcada ? ArtemisTheme.FundoCardBrush : ArtemisTheme.NavAtivoFundoBrush;
                cx.Selo.Background = borda;
                cx.Selo.BorderBrush = borda;
            }
        }

        // Desmarca todas OU marca todas, dependendo do estado atual.
        void _MarcarTodas() {
            // If every box is marked, all are unmarked; otherwise, including a partial selection,
            // all are marked. With no boxes, tudoMarcado is false and the loop does nothing.
            bool tudoMarcado = _caixas.Count > 0 && _caixas.All(c => c.Marcada);
            foreach (var cx in _caixas) {
                cx.Marcada = !tudoMarcado;
                _Pintar(cx);
            }
            _Atualizar();
        }

        // Tipo escolhido num combo (null = "igual ao de hoje", não troca).
        string _TipoEscolhido(int i) {
            var combo = _tipos[i];
            // Index 0 is the "(igual ao de hoje)" item and -1 means no selection; both return
            // null, meaning this direction is not changed.
            if (combo == null || combo.SelectedIndex <= 0) return null;
            return combo.SelectedItem as string;
        }

        // Monta os alvos: cada caixa marcada com os três tipos (ou null).
        internal List<Siglas.PainelSiglas.AplicacaoSentidos> Alvos() {
            var lista = new List<Siglas.PainelSiglas.AplicacaoSentidos>();
            string sobe = _TipoEscolhido(0);
            string passa = _TipoEscolhido(1);
            string desce = _TipoEscolhido(2);
            // If all three combos are on "(igual ao de hoje)", the result is empty even when boxes
            // are marked. _Aplicar then returns without closing.
            if (sobe == null && passa == null && desce == null) return lista;
            foreach (var cx in _caixas) {
                if (!cx.Marcada) continue;
                // Every target gets the same three values. Indice is the rule's table index, or -1
                // for the exception.
                lista.Add(new Siglas.PainelSiglas.AplicacaoSentidos {
                    Indice = cx.Indice,
                    Sobe = sobe,
                    Passa = passa,
                    Desce = desce
                });
            }
            return lista;
        }

        // ================= Atualiza contagem + botões =================
        void _Atualizar() {
            // The summary is built from the marked count and the chosen directions. Example: two
            // boxes marked, Sobe "Reto" and Desce "Curvo" gives "2 regras vão usar esta família:
            // sobe Reto, desce Curvo".
            if (_lblFrase == null || _lblAplicar == null || _btnAplicar == null) return;
            int nRegras = _caixas.Count(c => c.Marcada);
            var coisas = new List<string>();
            for (int i = 0; i < 3; i++) {
                string t = _TipoEscolhido(i);
                if (t != null) coisas.Add(SENTIDOS[i].ToLowerInvariant() + " " + t);
            }
            bool temAlgo = nRegras > 0 && coisas.Count > 0;
            if (nRegras == 0)
                _lblFrase.Text = "Marque as regras que vão usar esta família.";
            else if (coisas.Count == 0)
                _lblFrase.Text = "Escolha o tipo de pelo menos um sentido.";
            else
                _lblFrase.Text = (nRegras == 1 ? "1 regra vai usar esta família: " : nRegras + " regras vão usar esta família: ") + string.Join(", ", coisas.ToArray());

            // The label shows the count even when it is zero, as "Aplicar em 0 regras".
            _lblAplicar.Text = nRegras == 1 ? "Aplicar em 1 regra" : "Aplicar em " + nRegras + " regras";
            // Only the opacity and cursor change; the button is not disabled. Clicks still reach
            // _Aplicar, which does nothing when Alvos is empty.
            _btnAplicar.Opacity = temAlgo ? 1.0 : 0.5;
            _btnAplicar.Cursor = temAlgo ? Cursors.Hand : Cursors.Arrow;
            // The link text follows the same all-marked test that _MarcarTodas uses, so it always
            // names the action the next click will perform.
            if (_lnkTodas != null)
                _lnkTodas.Text = (_caixas.Count > 0 && _caixas.All(c => c.Marcada))
                    ? "Desmarcar todas" : "Marcar todas";
        }

        // ================= Rodapé =================
        UIElement _MontarRodape() {
            var rod = new Border {
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(22, 0, 22, 0)
            };
            var l = new Grid();
            l.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            l.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            l.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rod.Child = l;

            // Cancelar sozinho à esquerda, com destino via BotaoContorno.
            _btnCancelar = _BotaoContorno("Cancelar", null, "aplicar-regras-cancelar", () => _Fechar(false), 38, 13);
            _btnCancelar.VerticalAlignment = VerticalAlignment.Center;
            l.Children.Add(_btnCancelar);

            // Frase-resumo do que vai acontecer.
            _lblFrase = new TextBlock {
                FontSize = 12,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 16, 0),
                Tag = "aplicar-regras-frase"
            };
            Grid.SetColumn(_lblFrase, 1);
            l.Children.Add(_lblFrase);

            // Aplicar à direita, com destino via BotaoPrimario.
            _btnAplicar = _BotaoPrimario("Aplicar", null, "aplicar-regras-aplicar", _Aplicar);
            _btnAplicar.Height = 38;
            _btnAplicar.VerticalAlignment = VerticalAlignment.Center;
            // The label to update is taken as the last TextBlock inside the button's StackPanel.
            // If the child is not a StackPanel, _lblAplicar stays null and _Atualizar never
            // updates anything.
            if (_btnAplicar.Child is StackPanel aplicarPanel)
                _lblAplicar = aplicarPanel.Children.OfType<TextBlock>().LastOrDefault();
            Grid.SetColumn(_btnAplicar, 2);
            l.Children.Add(_btnAplicar);

            return rod;
        }

        // Ação do botão Aplicar; interno para a auto-checagem.
        internal void _Aplicar() {
            var alvos = Alvos();
            // Nothing is sent and the dialog stays open when there are no targets or no panel.
            if (alvos.Count == 0 || _painel == null) return;
            int aplicadas, recusadas;
            // The text the panel returns becomes Resumo, and the refused count is kept in
            // Recusados for the caller.
            Resumo = _painel.AplicarFamiliaNasRegras(_familia, alvos, out aplicadas, out recusadas);
            Recusados = recusadas;
            // The dialog closes as confirmed even when some applications were refused.
            _Fechar(true);
        }

        void _Fechar(bool confirmou) {
            // The flag is stored before DialogResult is assigned, because that assignment closes
            // the window and lets ShowDialog return to Mostrar.
            _confirmou = confirmou;
            if (!confirmou) Resumo = null;
            try { _janela.DialogResult = confirmou; }
            catch (InvalidOperationException) {
                // ShowDialog não chegou a rodar (ex.: build/auto-checagem com
                // o diálogo montado e oculto): fecha sem DialogResult.
                try { _janela.Close(); } catch { }
            }
        }

        // Uma caixa escolhível na grade: o índice dela na tabela de regras (ou -1 para a exceção) e o que for preciso para pintar e para ler.
        internal sealed class CaixaRegra
        {
            /// <summary>
            /// The rule's index in the table, or -1 for the exception. Alvos copies it unchanged
            /// into each target.
            /// </summary>
            internal int Indice;
            internal bool Marcada;
            internal Border Raiz;
            internal TextBlock Nome;
            internal Border Selo;
        }
    }
}
