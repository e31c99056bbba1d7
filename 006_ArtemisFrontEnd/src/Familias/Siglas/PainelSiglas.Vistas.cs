/*
 * Builds the views of this sigla panel. The Siglas view holds a note, a migration label, a filter
 * box, a drag-and-drop rule list and an optional restore footer. The Condições view shows a
 * counter, a warning, and either a list or an empty state. A bubble selector switches between up
 * to three views. Clicking a segment calls _MostrarVistaN, which corrects the requested index,
 * toggles the three containers and repaints the highlights. Typing in the filter stores the text
 * and calls _Render, which rebuilds every card from Tabela.Regras and refills the parallel lists
 * indexed like the rules.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Artemis.FrontEnd.Preferencias;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.Siglas
{
    public sealed partial class PainelSiglas : IParteRestauravel {
        #region VISTA DAS SIGLAS
        // Vista das Siglas: nota + migração + filtro + lista + restaurar.
        private Grid _MontarVistaSiglas()
        {
            // Five rows, and only row 3 is Star, so the list takes all leftover height while the
            // other rows shrink to their content.
            Grid g = new Grid { Tag = "vista-siglas" };
            // Nota (linha 0) + migração (linha 1) + FILTRO (linha 2) + lista (3, estica) + restaurar (4).
            for (int i = 0; i < 5; i++)
                g.RowDefinitions.Add(new RowDefinition { Height = i == 3 ? new GridLength(1, GridUnitType.Star)
                                                                         : GridLength.Auto });

            TextBlock nota = new TextBlock {
                Text = "A primeira regra que casar decide a sigla. A de cima vence. O que não casar vai para a exceção, no fim.",
                FontFamily = new FontFamily("Segoe UI"), FontSize = 11,
                Foreground = BR_DESC, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8) };
            Grid.SetRow(nota, 0); g.Children.Add(nota);

            // Created collapsed and without text; it is kept in a field so other code can fill it
            // and show it later.
            _lblMigracao = new TextBlock {
                FontSize = 11,
                Foreground = BR_SUAVE, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed };
            Grid.SetRow(_lblMigracao, 1); g.Children.Add(_lblMigracao);

            Grid caixa = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            // The left padding of 28 leaves room for the magnifier drawn at left margin 10, and
            // the placeholder's margin of 29 lines its text up with the typed text.
            _txtFiltro = new TextBox {
                Padding = new Thickness(28, 6, 9, 6),
                ToolTip = "Filtra por sigla ou nome (sem acento e sem diferenciar maiúsculas). " +
                          "Não muda a ordem; com filtro, arrastar fica desligado." };
            // The TextBox, placeholder and icon share the same grid cell and overlap; turning off
            // hit testing lets clicks on the placeholder reach the TextBox below.
            _lblPlaceholder = new TextBlock {
                Text = "Filtrar sigla ou nome…", FontSize = 12.5, Foreground = BR_DESC,
                IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(29, 0, 0, 0) };
            // DESENHO de LINHAS — nunca Emoji/glifo.
            Path lupa = _Icone(LUPA, BR_SUAVE, 1.5, new Thickness(10, 0, 0, 0));
            // Turned off for the same reason as on the placeholder, so clicking the icon still
            // focuses the TextBox.
            lupa.IsHitTestVisible = false;
            lupa.HorizontalAlignment = HorizontalAlignment.Left;
            caixa.Children.Add(_txtFiltro);
            caixa.Children.Add(_lblPlaceholder);
            caixa.Children.Add(lupa);
            // Each text change toggles the placeholder on emptiness and runs a full _Render
            // through _Filtrar, with no delay or batching.
            _txtFiltro.TextChanged += delegate {
                _lblPlaceholder.Visibility = string.IsNullOrEmpty(_txtFiltro.Text)
                    ? Visibility.Visible : Visibility.Collapsed;
                _Filtrar(_txtFiltro.Text);
            };
            Grid.SetRow(caixa, 2); g.Children.Add(caixa);

            // AllowDrop is required for DragOver and Drop to fire on the list.
            _lista = new StackPanel { AllowDrop = true };
            // Só aceita o item arrastado deste painel.
            _lista.DragOver += delegate(object s, DragEventArgs e) {
                // Only data carrying FORMATO_ARRASTE gets the Move cursor; anything else shows
                // None. Handled stops the event at the list.
                e.Effects = e.Data.GetDataPresent(FORMATO_ARRASTE)
                    ? DragDropEffects.Move : DragDropEffects.None;
                e.Handled = true;
            };
            _lista.Drop += delegate(object s, DragEventArgs e) {
                e.Handled = true;
                if (!e.Data.GetDataPresent(FORMATO_ARRASTE)) return;
                // The source index comes from the drag data as an int. The target index is derived
                // from the drop's Y relative to _lista, and the list is redrawn only when
                // _MoverRegra reports a change.
                int desde = (int)e.Data.GetData(FORMATO_ARRASTE);
                int para = _IndiceAlvo(e.GetPosition(_lista).Y);
                if (_MoverRegra(desde, para)) _Render();
            };
            // Horizontal scrolling is disabled so cards take the viewport width. The right padding
            // of 4 keeps cards clear of the vertical scrollbar.
            _rolagem = new ScrollViewer { Content = _lista,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0, 0, 4, 0) };
            Grid.SetRow(_rolagem, 3); g.Children.Add(_rolagem);

            #region RODAPÉ — RESTAURAR PADRÕES
            // Without RESTAURAR_NA_PAGINA nothing goes in row 4, its Auto height collapses to
            // zero, and _btnRestaurar is not assigned here.
            if (RESTAURAR_NA_PAGINA)
            {
                StackPanel rodape = new StackPanel { Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 10, 0, 0) };
                _btnRestaurar = _BotaoRodape("Restaurar padrões",
                    HX_REST_FUNDO, HX_REST_BORDA, HX_REST_FUNDO_HOVER, HX_REST_BORDA_HOVER,
                    BR_SUAVE, false);
                _btnRestaurar.Tag = "restaurar-siglas";
                // Handled keeps the click from bubbling. Restoring always goes through
                // _PerguntarRestaurar rather than resetting directly.
                _btnRestaurar.MouseLeftButtonDown += delegate(object s, System.Windows.Input.MouseButtonEventArgs e) {
                    e.Handled = true;
                    _PerguntarRestaurar();
                };
                rodape.Children.Add(_btnRestaurar);
                Grid.SetRow(rodape, 4); g.Children.Add(rodape);
            }
            #endregion

            return g;
        }
        #endregion
        #region SELETOR DA PÁGINA
        // Seletor em bolha da página: Condições / Siglas (ou Regras) / Exceções.
        private Border _MontarSeletor()
        {
            StackPanel trilho = new StackPanel { Orientation = Orientation.Horizontal };
            _segCondicoes = _Segmento("Condições", "vista-condicoes-btn", 0);
            // For the Coluna category the middle segment reads Regras and Condições is hidden,
            // matching _MostrarVistaN, which sends view 0 to 1 for columns.
            _segSiglas = _Segmento(_cat == CategoriaSigla.Coluna ? "Regras" : "Siglas", "vista-siglas-btn", 1);
            if (_cat == CategoriaSigla.Coluna)
                _segCondicoes.Visibility = Visibility.Collapsed;
            // Exceções só aparece quando alguém entrega o conteúdo (DefinirVistaFiltros).
            _segFiltros = _Segmento("Exceções", "vista-filtros-btn", 2);
            // Exceções starts hidden and is shown only by DefinirVistaFiltros when it receives
            // content.
            _segFiltros.Visibility = Visibility.Collapsed;
            trilho.Children.Add(_segCondicoes);
            trilho.Children.Add(_segSiglas);
            trilho.Children.Add(_segFiltros);
            return new Border {
                Background = BR_FUNDO, BorderBrush = BR_BORDA,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(2), VerticalAlignment = VerticalAlignment.Center,
                Tag = "seletor-vista", Child = trilho
            };
        }

        /// <summary>
        /// The vista index is captured by the click and hover closures, so each segment always
        /// selects the same view.
        /// </summary>
        private Border _Segmento(string texto, string tag, int vista)
        {
            Border b = new Border {
                Cursor = System.Windows.Input.Cursors.Hand,
                CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1),
                BorderBrush = Brushes.Transparent, Background = Brushes.Transparent,
                Padding = new Thickness(10, 4, 10, 4),
                Tag = tag,
                Child = new TextBlock {
                    Text = texto, FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = BR_SUAVE }
            };
            b.MouseLeftButtonDown += delegate(object s, System.Windows.Input.MouseButtonEventArgs e)
            {
                e.Handled = true;
                _MostrarVistaN(vista);
            };
            // Hover brightens the text only when this segment is not the active view, so it never
            // overwrites the accent colour set by _PintarSegmento.
            b.MouseEnter += delegate
            {
                if (_vista != vista) ((TextBlock)b.Child).Foreground = BR_TEXTO;
            };
            b.MouseLeave += delegate
            {
                if (_vista != vista) ((TextBlock)b.Child).Foreground = BR_SUAVE;
            };
            return b;
        }
        #endregion
        #region CASCA COMPARTILHADA — VISTAS POR VEZ (MOSTRAR / OCULTAR)
        // Seletor de vistas em BOLHA, reutilizável: devolve a borda pronta e os segmentos.
        internal static Border CriarSeletorVistas(string[] rotulos, string[] tags,
            Action<int> aoEscolher, Func<int> vistaAtual, out Border[] segmentos)
        {
            StackPanel trilho = new StackPanel { Orientation = Orientation.Horizontal };
            // A null rotulos gives an empty array and an empty track; the tags array only supplies
            // Tag values.
            Border[] segs = new Border[rotulos != null ? rotulos.Length : 0];
            for (int i = 0; i < segs.Length; i++)
            {
                // A for-loop variable is shared across iterations in C#, so idx is copied so that
                // each handler keeps its own index instead of the final value.
                int idx = i;
                TextBlock texto = new TextBlock {
                    Text = rotulos[i], FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = BR_SUAVE };
                // A null tags array, or one shorter than rotulos, leaves Tag null for the extra
                // segments.
                Border seg = new Border {
                    Cursor = System.Windows.Input.Cursors.Hand,
                    CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1),
                    BorderBrush = Brushes.Transparent, Background = Brushes.Transparent,
                    Padding = new Thickness(10, 4, 10, 4),
                    Tag = (tags != null && i < tags.Length) ? tags[i] : null,
                    Child = texto
                };
                seg.MouseLeftButtonDown += delegate(object s, System.Windows.Input.MouseButtonEventArgs e)
                {
                    e.Handled = true;
                    if (aoEscolher != null) aoEscolher(idx);
                };
                seg.MouseEnter += delegate(object s, System.Windows.Input.MouseEventArgs e)
                {
                    // Without a vistaAtual callback no segment counts as active, so hover
                    // recolours every segment, including the highlighted one.
                    if (vistaAtual == null || vistaAtual() != idx)
                        texto.Foreground = BR_TEXTO;
                };
                seg.MouseLeave += delegate(object s, System.Windows.Input.MouseEventArgs e)
                {
                    if (vistaAtual == null || vistaAtual() != idx)
                        texto.Foreground = BR_SUAVE;
                };
                segs[i] = seg;
                trilho.Children.Add(seg);
            }
            // The caller keeps these segments to pass later to PintarSeletorVistas.
            segmentos = segs;
            return new Border {
                Background = BR_FUNDO, BorderBrush = BR_BORDA,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(2), VerticalAlignment = VerticalAlignment.Center,
                Tag = "seletor-vista", Child = trilho
            };
        }

        // Pinta o destaque da vista ativa.
        internal static void PintarSeletorVistas(Border[] segmentos, int ativo)
        {
            if (segmentos == null) return;
            // An ativo outside the range leaves every segment unhighlighted, and null entries are
            // skipped by _PintarSegmento.
            for (int i = 0; i < segmentos.Length; i++) _PintarSegmento(segmentos[i], i == ativo);
        }

        private static void _PintarSegmento(Border b, bool ativo)
        {
            if (b == null) return;
            b.Background = ativo ? BR_CARD : Brushes.Transparent;
            b.BorderBrush = ativo ? BR_BORDA : Brushes.Transparent;
            TextBlock t = b.Child as TextBlock;
            if (t != null) t.Foreground = ativo ? BR_ACC : BR_SUAVE;
        }
        #endregion
        #region CASCA COMPARTILHADA — SEGMENTO DO SELETOR (SIGLAS) E TOGGLE ENTRE VISTAS
        // Wrapper booleano do '_MostrarVistaN' (vista das Siglas = 1).
        internal void _MostrarVista(bool siglas) { _MostrarVistaN(siglas ? 1 : 0); }

        // 0 condições / 1 siglas / 2 filtros; só troca a visibilidade das vistas.
        internal void _MostrarVistaN(int vista)
        {
            // Order matters: view 2 without content falls back to 0, then out-of-range values
            // become 0, then columns move 0 to 1. Example: a column panel asking for 2 with no
            // filter content ends at 1.
            if (vista == 2 && (_vistaFiltros == null || _vistaFiltros.Child == null)) vista = 0;
            if (vista < 0 || vista > 2) vista = 0;
            // Colunas não têm a vista das Condições.
            if (_cat == CategoriaSigla.Coluna && vista == 0) vista = 1;
            _vista = vista;
            // _vistaEhSiglas is kept in step with _vista for code that only needs the two-way
            // answer.
            _vistaEhSiglas = vista == 1;
            if (_vistaCondicoes != null)
                _vistaCondicoes.Visibility = vista == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (_vistaSiglas != null)
                _vistaSiglas.Visibility = vista == 1 ? Visibility.Visible : Visibility.Collapsed;
            if (_vistaFiltros != null)
                _vistaFiltros.Visibility = vista == 2 ? Visibility.Visible : Visibility.Collapsed;
            _PintarSegmento(_segCondicoes, vista == 0);
            _PintarSegmento(_segSiglas, vista == 1);
            _PintarSegmento(_segFiltros, vista == 2);
            // Runs after _vista is updated, so the New button reflects the view just chosen.
            _AtualizarBotaoNova();
        }

        // Conteúdo da vista 'Exceções'; null esconde o segmento.
        public void DefinirVistaFiltros(UIElement conteudo)
        {
            // If the Exceções container does not exist yet, the call is ignored and the content is
            // not kept for later.
            if (_vistaFiltros == null) return;
            _vistaFiltros.Child = conteudo;
            if (_segFiltros != null)
                _segFiltros.Visibility = conteudo != null ? Visibility.Visible : Visibility.Collapsed;
            // Removing content while Exceções is active falls back to view 0 (1 for columns).
            // Otherwise the current view is reapplied to refresh visibility and highlights.
            if (conteudo == null && _vista == 2)
            {
                _MostrarVistaN(0);
                return;
            }
            _MostrarVistaN(_vista);
        }
        #endregion
        #region VISTA DAS CONDIÇÕES
        private Grid _MontarVistaCondicoes()
        {
            Grid g = new Grid { Tag = "vista-condicoes" };
            // Título (0) + descrição (1) + aviso (2) + lista ou estado vazio (3, estica).
            for (int i = 0; i < 4; i++)
                g.RowDefinitions.Add(new RowDefinition { Height = i == 3 ? new GridLength(1, GridUnitType.Star)
                                                                         : GridLength.Auto });

            // Starts at a count of 0; MostrarCondicoesAnteriores rewrites it with the real count.
            _lblAnteriores = new TextBlock {
                Text = "Condições de tag (0)", FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = BR_NAVY };
            Grid.SetRow(_lblAnteriores, 0); g.Children.Add(_lblAnteriores);

            TextBlock desc = new TextBlock {
                Text = "A primeira que casar escolhe a tag. Valem antes das regras de Siglas.",
                FontFamily = new FontFamily("Segoe UI"), FontSize = 11,
                Foreground = BR_SUAVE, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 10) };
            Grid.SetRow(desc, 1); g.Children.Add(desc);
            _descAnteriores = desc;

            _lblAvisoCondicoes = new TextBlock {
                FontFamily = new FontFamily("Segoe UI"), FontSize = 11,
                Foreground = BR_SUAVE, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed,
                Tag = "condicoes-aviso" };
            Grid.SetRow(_lblAvisoCondicoes, 2); g.Children.Add(_lblAvisoCondicoes);
            // Aplica o aviso que chegou antes da vista existir.
            AvisoCondicoes = _avisoCondicoes;

            _rolagemAnteriores = new ScrollViewer {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0, 0, 4, 0) };
            // The list section and the empty card share row 3 and only one is visible at a time.
            // The list starts collapsed, so the empty state shows until conditions arrive.
            _secaoAnteriores = new Border {
                Visibility = Visibility.Collapsed, Tag = "condicoes-anteriores",
                Child = _rolagemAnteriores };
            Grid.SetRow(_secaoAnteriores, 3); g.Children.Add(_secaoAnteriores);

            StackPanel vazio = new StackPanel();
            vazio.Children.Add(new TextBlock {
                Text = "Nenhuma condição.", FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = BR_TEXTO });
            _txtVazioAnteriores = new TextBlock {
                Text = "As siglas e a família de tag de cada " + _NomeItem + " são decididas pelas regras em Siglas.",
                FontFamily = new FontFamily("Segoe UI"), FontSize = 11,
                Foreground = BR_SUAVE, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 0), Tag = "condicoes-vazio-texto" };
            vazio.Children.Add(_txtVazioAnteriores);
            // Called only after _txtVazioAnteriores exists, since it updates that text.
            _AtualizarTextoVazio();
            _vazioAnteriores = new Border {
                Background = BR_FUNDO, BorderBrush = BR_BORDA,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10), VerticalAlignment = VerticalAlignment.Top,
                Tag = "condicoes-vazio", Child = vazio };
            Grid.SetRow(_vazioAnteriores, 3); g.Children.Add(_vazioAnteriores);

            return g;
        }

        // Recebe os cartões das condições e alterna entre a lista e o estado vazio.
        public void MostrarCondicoesAnteriores(UIElement cartoes, int quantidade)
        {
            // Does nothing before the Condições view is built, so the cards and count are not
            // kept.
            if (_secaoAnteriores == null) return;
            // Content is replaced only when a different element is passed, so resending the same
            // cards leaves the ScrollViewer's content untouched.
            if (_rolagemAnteriores.Content != cartoes) _rolagemAnteriores.Content = cartoes;
            _lblAnteriores.Text = "Condições de tag (" + quantidade.ToString() + ")";
            // Both a positive count and non-null cards are required. Example: quantidade 3 with
            // null cartoes shows the empty state while the title reads (3).
            bool temCondicoes = quantidade > 0 && cartoes != null;
            _secaoAnteriores.Visibility = temCondicoes ? Visibility.Visible : Visibility.Collapsed;
            if (_vazioAnteriores != null)
                _vazioAnteriores.Visibility = temCondicoes ? Visibility.Collapsed : Visibility.Visible;
        }
        #endregion
        #region LISTA DE REGRAS
        // Reconstrói a lista: um cartão por regra que passa no filtro, na ordem de avaliação,
        // e a exceção sempre no fim.
        internal void _Render()
        {
            if (_lista == null) return;
            // All tracking lists are cleared together with the children on every render, then
            // refilled from scratch.
            _lista.Children.Clear();
            _selos.Clear();
            _avisos.Clear();
            _cartoes.Clear();
            _herdados.Clear();
            _listasDeFamilia.Clear();

            List<RegraSigla> regras = Tabela.Regras;
            // The filter is normalized and trimmed once here; _CasaFiltro compares sigla and
            // rotulo in the same normalized form.
            string filtro = RegrasEnumeracao.Normalizar(_filtro ?? "").Trim();
            int visiveis = 0;
            for (int i = 0; i < regras.Count; i++)
            {
                // Os índices das listas acompanham os de 'Tabela.Regras'.
                _selos.Add(null);
                // A null slot is pushed before any skip, so null or filtered-out rules keep their
                // index. Example: rules [A, null, B] give _cartoes [cardA, null, cardB].
                _avisos.Add(null);
                _cartoes.Add(null);
                RegraSigla regra = regras[i];
                if (regra == null) continue;
                if (filtro.Length > 0 && !_CasaFiltro(regra, filtro)) continue;
                visiveis++;
                // Only the rule at _expandida gets the full editor card; with _expandida at -1,
                // every rule is collapsed.
                Border cartao = i == _expandida ? _CartaoExpandido(regra, i) : _LinhaRecolhida(regra, i);
                _cartoes[i] = cartao;
                _lista.Children.Add(cartao);
            }

            // An empty table gets one note, and a filter matching nothing gets another. That note
            // echoes the raw trimmed filter, not its normalized form.
            if (regras.Count == 0)
                _lista.Children.Add(_Nota("Nenhuma regra. Tudo recebe a sigla da exceção.", BR_SUAVE, 6));
            else if (filtro.Length > 0 && visiveis == 0)
                _lista.Children.Add(_Nota("Nenhuma sigla ou nome contém “" + (_filtro ?? "").Trim() + "”.", BR_SUAVE, 6));

            // The exception card is appended last on every render, whatever the filter, and the
            // warnings are refreshed after all cards exist.
            _lista.Children.Add(_CartaoExcecao());
            _AtualizarAvisos();
        }

        private static bool _CasaFiltro(RegraSigla r, string filtroNormalizado)
        {
            // This is a plain substring match. It is reached only with a non-empty filter, because
            // _Render skips the check when the filter is empty.
            return RegrasEnumeracao.Normalizar(r.Sigla ?? "").Contains(filtroNormalizado)
                || RegrasEnumeracao.Normalizar(r.Rotulo ?? "").Contains(filtroNormalizado);
        }

        internal void _Filtrar(string texto)
        {
            // Null is stored as an empty string, so _Render sees no filter.
            _filtro = texto ?? "";
            _Render();
        }

        // EDIÇÃO ISOLADA: abre a regra (ou fecha, se já aberta) e a traz à vista.
        internal void _Expandir(int idx)
        {
            // Clicking the open rule closes it (-1) and clicking another opens that one, so at
            // most one rule is expanded.
            _expandida = _expandida == idx ? -1 : idx;
            _Render();
            // The card is looked up after the render; it is null when the index is out of range or
            // the rule is filtered out, and then nothing scrolls.
            Border cartao = idx >= 0 && idx < _cartoes.Count ? _cartoes[idx] : null;
            if (cartao != null && _expandida == idx)
            {
                // Any exception from BringIntoView is caught and ignored, so the expand or
                // collapse itself still stands.
                try { cartao.BringIntoView(); }
                catch { }
            }
        }
        #endregion
    }
}
