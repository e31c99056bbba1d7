/*
 * Finds the sheets cited by draft lines and reads them, handles clicking sheets in the list, runs
 * the sheet numbering dialog, and shows the hover balloon with a sheet preview. List order comes
 * from `_GruposNaOrdem` and `_edicao.DoGrupo`, and both selection handling and numbering scopes
 * depend on that order. Selection state is shared in `_selecaoPranchas`, `_ancoraSelecao` and
 * `_chaveSel`. The numbering dialog rebuilds its preview through `NumeradorDePranchas.Previa` on
 * every edit, and only applies it through `_edicao.AplicarNumeracao` when no conflicts remain. The
 * hover balloon waits one second on a `DispatcherTimer`, then lives in `_balaoPrancha` and
 * `_balaoChave` until it is closed or refreshed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CriarPranchasEngine;
using CriarVistas;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Artemis.Core;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        /// <summary>As folhas com leitura pendente que as linhas do rascunho citam, pelo UniqueId
        /// ou pelo id de uma das suas vistas.</summary>
        internal static System.Collections.Generic.List<CriarPranchasEngine.FolhaDoProjeto> FolhasCitadasNoRascunho(
            CriarPranchasEngine.RetratoDoProjeto retrato, System.Collections.Generic.IEnumerable<string> linhas)
        {
            // A null snapshot gives an empty list. Only sheets flagged DentroPendente can be
            // returned, but the full list is kept because UniqueId matching below checks every
            // sheet.
            var folhas = retrato?.Folhas ?? new List<CriarPranchasEngine.FolhaDoProjeto>();
            var dentro = folhas.Where(f => f.DentroPendente).ToList();
            // With no pending sheets or no lines, nothing can be cited, so the scan is skipped.
            if (dentro.Count == 0 || linhas == null)
            {
                return new List<CriarPranchasEngine.FolhaDoProjeto>();
            }
            var lidas = new HashSet<long>();
            foreach (var l in linhas)
            {
                // Lines that start with "EDP|" are ignored whatever else they contain.
                if (l.StartsWith("EDP|", StringComparison.Ordinal))
                {
                    continue;
                }
                var partes = l.Split('|');
                // When the second field is "=" plus a UniqueId that no sheet has, the line is
                // dropped. It never falls back to view-id matching, so "X|=abc" with no sheet
                // "abc" cites nothing.
                if (partes.Length > 1 && partes[1].StartsWith("=", StringComparison.Ordinal)
                    && !folhas.Any(fz => "=" + fz.UniqueId == partes[1]))
                {
                    continue;
                }
                // Every field becomes an ordinal token, so a UniqueId or id can match in any
                // field, not only the second.
                var tokens = new HashSet<string>(partes, StringComparer.Ordinal);
                var citadas = dentro.Where(f => tokens.Contains("=" + f.UniqueId)).ToList();
                // When the line names any sheet by UniqueId, pending or not, only the pending
                // sheets it names are kept and view matching is skipped. A line that names a sheet
                // that isn't pending therefore marks nothing through view ids.
                if (citadas.Count > 0 || folhas.Any(f => tokens.Contains("=" + f.UniqueId)))
                {
                    foreach (var c in citadas) lidas.Add(c.Id);
                    continue;
                }
                foreach (var f in dentro)
                {
                    // Otherwise a pending sheet is cited when any of its views has its VistaId, or
                    // a positive ElementoId, as an invariant decimal token. For example, a view
                    // with id 1234 matches a field "1234".
                    if (!f.Vistas.Any(v => tokens.Contains(v.VistaId.ToString(CultureInfo.InvariantCulture))
                        || (v.ElementoId > 0 && tokens.Contains(v.ElementoId.ToString(CultureInfo.InvariantCulture)))))
                    {
                        continue;
                    }
                    lidas.Add(f.Id);
                }
            }
            // The result follows the order of the pending list, and each sheet appears once
            // because ids are collected in a set.
            return dentro.Where(x => lidas.Contains(x.Id)).ToList();
        }

        private void _LerFolhasDoRascunho(IEnumerable<string> linhas)
        {
            // Does nothing while `_abertura` is set.
            if (_abertura != null)
            {
                return;
            }
            foreach (var f in FolhasCitadasNoRascunho(_retrato, linhas))
            {
                // Each sheet is read and then completed on its own. An exception on one sheet is
                // swallowed so the remaining sheets are still processed.
                try { _LerDentroDaFolhaAgora(f); _edicao.CompletarFolha(f, null); }
                catch { }
            }
        }

        private void _DesenharHexagonoDaFolha()
        {
            // Size is the sheet width divided by 16, capped at 26 but never below M_RAIO_CHIP; the
            // floor wins over the cap. For example, a 320-wide sheet gives 20.
            var hex = OverlayCarregando.CriarHexagono(Math.Max(M_RAIO_CHIP, Math.Min(26, _geoFolha.FolhaW / 16.0)), true);
            // Not hit-testable, so clicks pass through to the sheet canvas underneath.
            hex.IsHitTestVisible = false;
            hex.Tag = "hexagono-folha";
            // Centred on the sheet by offsetting from the sheet origin OX/OY by half the leftover
            // width and height.
            Canvas.SetLeft(hex, _geoFolha.OX + (_geoFolha.FolhaW - hex.Width) / 2);
            Canvas.SetTop(hex, _geoFolha.OY + (_geoFolha.FolhaH - hex.Height) / 2);
            Panel.SetZIndex(hex, 25);
            _canvasFolha.Children.Add(hex);
        }

        /// <summary>
        /// When `_rigTeclas` is set it replaces the real keyboard modifiers.
        /// </summary>
        private ModifierKeys _Teclas => _rigTeclas ?? Keyboard.Modifiers;

        /// <summary>Todas as pranchas na ordem da lista: grupo por grupo, como estão na barra.</summary>
        private List<PranchaTela> _PranchasNaOrdemDaLista()
        {
            var lista = new List<PranchaTela>();
            // Sheets come group by group in `_GruposNaOrdem` order, and within a group in
            // `_edicao.DoGrupo` order. Shift ranges and numbering depend on this order.
            foreach (var g in _GruposNaOrdem()) lista.AddRange(_edicao.DoGrupo(g));
            return lista;
        }

        /// <summary>O clique na lista: o comum troca a seleção; Ctrl alterna a prancha na seleção;
        /// Shift estende do ponto de ancoragem até a prancha clicada, na ordem da lista.</summary>
        void _CliqueNaPrancha(string chave)
        {
            // The selection set is created on first use.
            _selecaoPranchas ??= new HashSet<string>();
            var teclas = _Teclas;
            if ((teclas & ModifierKeys.Control) != 0)
            {
                // On a first Ctrl-click with an empty set, the current sheet is added first, so
                // two sheets end up selected. Remove returning false means the key was absent, so
                // it is added: this is a toggle.
                if (_selecaoPranchas.Count == 0 && _chaveSel != null) _selecaoPranchas.Add(_chaveSel);
                if (!_selecaoPranchas.Remove(chave)) _selecaoPranchas.Add(chave);
                // The toggled sheet becomes the anchor for a later Shift-click.
                _ancoraSelecao = chave;
                _RefreshListaPranchas();
                return;
            }
            if ((teclas & ModifierKeys.Shift) != 0)
            {
                var ordem = _PranchasNaOrdemDaLista().Select(p => p.Chave).ToList();
                // The anchor falls back to the current sheet. With order [A,B,C,D], anchor B and a
                // click on D, the selection becomes B, C and D.
                int de = ordem.IndexOf(_ancoraSelecao ?? _chaveSel), ate = ordem.IndexOf(chave);
                // If either end is not in the list, this falls through to a plain click.
                if (de >= 0 && ate >= 0)
                {
                    _selecaoPranchas.Clear();
                    for (int i = Math.Min(de, ate); i <= Math.Max(de, ate); i++) _selecaoPranchas.Add(ordem[i]);
                    _RefreshListaPranchas();
                    return;
                }
            }
            // A plain click drops the multi-selection, makes the clicked sheet the anchor and
            // selects it alone.
            _selecaoPranchas.Clear();
            _ancoraSelecao = chave;
            _SelecionarPranchaTela(chave);
        }

        /// <summary>As pranchas do escopo, na ordem da lista: <c>selecao</c>, <c>grupo</c> (o da prancha
        /// em edição) ou todas.</summary>
        private List<PranchaTela> _ListaDoEscopo(string escopo)
        {
            var todas = _PranchasNaOrdemDaLista();
            if (escopo == "selecao")
            {
                // An empty selection means just the current sheet. The result follows list order,
                // not click order.
                var sel = (_selecaoPranchas?.Count ?? 0) > 0 ? _selecaoPranchas : new HashSet<string> { _chaveSel };
                return todas.Where(p => sel.Contains(p.Chave)).ToList();
            }
            if (escopo == "grupo")
            {
                // Groups compare case-insensitively with null treated as "". A current sheet
                // without a group therefore matches every ungrouped sheet.
                var grupo = _edicao.Prancha(_chaveSel)?.Grupo ?? "";
                return todas.Where(p => string.Equals(p.Grupo ?? "", grupo, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            return todas;
        }

        private void _AbrirNumerar(string escopo = null)
        {
            // The default scope is the selection when more than one sheet is selected, all sheets
            // when the current sheet has no group, and its group otherwise.
            if (escopo == null)
                escopo = (_selecaoPranchas?.Count ?? 0) > 1 ? "selecao"
                       : string.IsNullOrEmpty(_edicao.Prancha(_chaveSel)?.Grupo) ? "todas" : "grupo";
            // Kept in a field because the preview closure reads it. Each scope chip calls this
            // method again, rebuilding the whole dialog with boxes reset from saved defaults.
            _escopoNumerar = escopo;
            var p = _Padroes();
            var panel = new StackPanel();
            panel.Children.Add(_TituloDialogo("Numerar pranchas"));
            var segs = new StackPanel { Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 12) };
            // Counts are computed up front only for the chip labels.
            var nSel = _ListaDoEscopo("selecao").Count;
            var nGrupo = _edicao.Prancha(_chaveSel)?.Grupo ?? "";
            foreach (var e in new[] {
                new[] { "selecao", "Seleção (" + nSel + ")" },
                new[] { "grupo", (nGrupo.Length == 0 ? "Sem grupo" : nGrupo) + " (" + _ListaDoEscopo("grupo").Count + ")" },
                new[] { "todas", "Todas (" + _ListaDoEscopo("todas").Count + ")" } })
            {
                var esc = e[0];
                var sp = _Chip(e[1], escopo == esc, () => _AbrirNumerar(esc));
                sp.Margin = new Thickness(0, 0, 6, 0);
                sp.Tag = "num-escopo:" + esc;
                segs.Children.Add(sp);
            }
            panel.Children.Add(segs);
            var linha = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The model comes from the saved "num_modelo", then the plan's mask, then
            // "{disc}-{n}". The start comes from the saved "num_inicio" or 1.
            var boxMod = _CaixaDialogo(p.Valor("num_modelo", _plano?.MascaraNumero ?? "{disc}-{n}"), CARIMBO_MIN_PX);
            boxMod.Tag = "num-modelo";
            var boxInicio = _CaixaDialogo(p.Inteiro("num_inicio", 1).ToString(CultureInfo.InvariantCulture), CARIMBO_MIN_PX);
            boxInicio.Tag = "num-inicio";
            var boxSigla = _CaixaDialogo("", CARIMBO_MIN_PX);
            boxSigla.Tag = "num-sigla";
            boxSigla.ToolTip = "Vazio: cada prancha mantém a sua, e o {n} conta por sigla";
            // Stacks a label over a field and places it in column k, with an 8 px left gap for
            // every column but the first.
            Func<string, UIElement, int, StackPanel> rotulado = (r, c, k) =>
            {
                var s = new StackPanel { Margin = new Thickness(k == 0 ? 0 : 8, 0, 0, 0) };
                s.Children.Add(_RotuloCampoPlano(r));
                s.Children.Add(c);
                Grid.SetColumn(s, k);
                return s;
            };
            linha.Children.Add(rotulado("Modelo ({disc}, {n})", boxMod, 0));
            linha.Children.Add(rotulado("Início", boxInicio, 1));
            linha.Children.Add(rotulado("{disc} (vazio = a de cada uma)", boxSigla, 2));
            panel.Children.Add(linha);
            var cabecalho = new Grid { Margin = new Thickness(0, 0, 0, 2) };
            cabecalho.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(PROPRIEDADES_ROLAGEM_MIN) });
            cabecalho.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(PROPRIEDADES_ROLAGEM_MIN) });
            cabecalho.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cabecalho.Children.Add(_RotuloPopup("Antes"));
            var rotuloDepois = _RotuloPopup("Depois");
            Grid.SetColumn(rotuloDepois, 1);
            cabecalho.Children.Add(rotuloDepois);
            panel.Children.Add(cabecalho);
            var previa = new StackPanel { Tag = "num-previa" };
            var scrollPrevia = new ScrollViewer { MaxHeight = 250,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = previa };
            panel.Children.Add(scrollPrevia);
            var resumo = new TextBlock { FontSize = 11, FontFamily = M_FONTE,
                Foreground = ArtemisTheme.TextoDicaBrush, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0), Tag = "num-resumo" };
            panel.Children.Add(resumo);
            var grid = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var cancelar = _BotaoPill("Cancelar", false, null, 12.5);
            cancelar.Click += (s, e) => _FecharDialogo();
            grid.Children.Add(cancelar);
            var padrao = _BotaoPill("Salvar como padrão", false, null, 12.5);
            padrao.Margin = new Thickness(6, 0, 0, 0);
            padrao.Tag = "num-padrao";
            padrao.Click += (s, e) =>
            {
                // Only the model and start text are saved as defaults, trimmed; the sigla box is
                // not saved.
                _GravarPadroes(new Dictionary<string, string> { { "num_modelo", (boxMod.Text ?? "").Trim() },
                    { "num_inicio", (boxInicio.Text ?? "").Trim() } }, false);
                resumo.Text = "Padrão salvo: " + (boxMod.Text ?? "").Trim() + ", início " + (boxInicio.Text ?? "").Trim();
            };
            Grid.SetColumn(padrao, 1);
            grid.Children.Add(padrao);
            var ok = _BotaoPill("Numerar", true, null, 12.5);
            ok.Tag = "num-ok";
            Grid.SetColumn(ok, 3);
            grid.Children.Add(ok);
            panel.Children.Add(grid);
            // Shared between the preview and the OK handler. Null means the current input is
            // invalid.
            List<LinhaDeNumeracao> linhas = null;
            Action atualiza = () =>
            {
                int inicio;
                // Parsing uses the invariant culture after trimming: "  3 " gives 3. A parse
                // failure becomes -1, and any negative value, such as "-2", leads to the invalid
                // branch.
                if (!int.TryParse((boxInicio.Text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out inicio))
                    inicio = -1;
                previa.Children.Clear();
                if (inicio < 0)
                {
                    linhas = null;
                    resumo.Text = "Início precisa ser um número.";
                    ok.IsEnabled = false;
                    return;
                }
                // Recomputed from the current scope and box contents on every edit. The preview is
                // rebuilt from scratch each time.
                linhas = NumeradorDePranchas.Previa(_edicao, _ListaDoEscopo(_escopoNumerar),
                    boxMod.Text, inicio, boxSigla.Text);
                // Counts of rows that change and rows in conflict drive the summary and the OK
                // button.
                int muda = 0, conf = 0;
                foreach (var l in linhas)
                {
                    if (l.Muda) muda++;
                    if (l.Conflito != null) conf++;
                    var lg = new Grid { Margin = new Thickness(0, 0, 4, 1) };
                    lg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(PROPRIEDADES_ROLAGEM_MIN) });
                    lg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(PROPRIEDADES_ROLAGEM_MIN) });
                    lg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    lg.Children.Add(new TextBlock { Text = l.Antes, FontSize = 11.5, FontFamily = M_FONTE,
                        Foreground = ArtemisTheme.TextoDicaBrush, TextTrimming = TextTrimming.CharacterEllipsis });
                    // A changed number is shown semi-bold and a conflicting one in the error
                    // colour. The third column shows the conflict message in place of the name.
                    var depois = new TextBlock { Text = l.Depois, FontSize = 11.5,
                        FontWeight = l.Muda ? FontWeights.SemiBold : FontWeights.Normal, FontFamily = M_FONTE,
                        Foreground = l.Conflito != null ? ArtemisTheme.StatusErroTextoBrush : ArtemisTheme.TextoTituloBrush,
                        TextTrimming = TextTrimming.CharacterEllipsis };
                    Grid.SetColumn(depois, 1);
                    lg.Children.Add(depois);
                    var nome = new TextBlock { Text = l.Conflito ?? l.Nome, FontSize = 10.5, FontFamily = M_FONTE,
                        Foreground = l.Conflito != null ? ArtemisTheme.StatusErroTextoBrush : ArtemisTheme.TextoDicaBrush,
                        TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = l.Conflito ?? l.Nome };
                    Grid.SetColumn(nome, 2);
                    lg.Children.Add(nome);
                    previa.Children.Add(lg);
                }
                resumo.Foreground = conf > 0 ? ArtemisTheme.StatusErroTextoBrush : ArtemisTheme.TextoDicaBrush;
                resumo.Text = conf > 0
                    ? conf + (conf == 1 ? " número em conflito: ajuste antes de numerar."
                                        : " números em conflito: ajuste antes de numerar.")
                    : muda + " de " + linhas.Count + (muda == 1 ? " muda" : " mudam")
                      + ". Fica pendente até Aplicar no Revit.";
                // Numbering is allowed only with zero conflicts and at least one change. The label
                // shows the count, for example "Numerar 3".
                ok.IsEnabled = conf == 0 && muda > 0;
                ok.Content = muda > 0 ? "Numerar " + muda : "Numerar";
            };
            // Each of the three boxes re-runs the preview on every keystroke.
            boxMod.TextChanged += (s, e) => atualiza();
            boxInicio.TextChanged += (s, e) => atualiza();
            boxSigla.TextChanged += (s, e) => atualiza();
            ok.Click += (s, e) =>
            {
                // Nothing is applied while the start value is invalid.
                if (linhas == null) return;
                var mudadas = _edicao.AplicarNumeracao(linhas);
                // If nothing actually changed, the dialog stays open.
                if (mudadas == 0) return;
                _FecharDialogo();
                _DepoisDeEditar(true, true);
            };
            // Runs once so the preview, summary and OK state are filled before the dialog is shown
            // 560 wide.
            atualiza();
            _AbrirDialogo(panel, 560);
        }

        private void _HoverEntrouPrancha(string chave, FrameworkElement linha)
        {
            // Hover is ignored while `_arrPranchaChave` is set.
            if (_arrPranchaChave != null) return;
            _hoverPrancha = chave;
            _hoverLinha = linha;
            // The timer is created once with a 1000 ms interval. The handler is removed before
            // being added so it is never attached twice, and Stop/Start restarts the countdown so
            // the balloon appears one second after the last row entered.
            _timerHoverPrancha ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
            _timerHoverPrancha.Stop();
            _timerHoverPrancha.Tick -= _TickHoverPrancha;
            _timerHoverPrancha.Tick += _TickHoverPrancha;
            _timerHoverPrancha.Start();
        }

        private void _TickHoverPrancha(object s, EventArgs e)
        {
            // Stopping makes the timer fire once. The state is checked again because hover may
            // have been cancelled, or `_arrPranchaChave` set, during the wait.
            _timerHoverPrancha.Stop();
            if (_hoverPrancha != null && _arrPranchaChave == null) _MostrarBalaoPrancha(_hoverPrancha, _hoverLinha);
        }

        private void _CancelarHoverPrancha()
        {
            _timerHoverPrancha?.Stop();
            _hoverPrancha = null;
            _hoverLinha = null;
            _FecharBalaoPrancha();
        }

        private void _FecharBalaoPrancha()
        {
            // Clearing `_balaoChave` as well makes `_RefreshBalaoPrancha` a no-op until a new
            // balloon opens.
            if (_balaoPrancha != null) _overlayTela?.Children.Remove(_balaoPrancha);
            _balaoPrancha = null;
            _balaoChave = null;
        }

        private void _MostrarBalaoPrancha(string chave, FrameworkElement linha)
        {
            var p = _edicao?.Prancha(chave);
            if (p == null || _overlayTela == null) return;
            // Any previous balloon is removed first, so at most one is shown.
            _FecharBalaoPrancha();
            _pedidosAoAbrirBalao = _pedidosAoRevit;
            var col = new StackPanel();
            col.Children.Add(new TextBlock { Text = p.Numero + "  " + p.Nome, FontSize = 12,
                FontWeight = FontWeights.SemiBold, FontFamily = M_FONTE,
                Foreground = ArtemisTheme.TextoTituloBrush, TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 0, 6) });
            // The thumbnail width matches the balloon width minus its 10 px left and right
            // padding.
            col.Children.Add(_MiniaturaDaFolha(p, BALAO_PRANCHA_W - 20));
            _balaoPrancha = new Border { Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BotaoPrimarioBrush, BorderThickness = new Thickness(1.2), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10, 8, 10, 10), Width = BALAO_PRANCHA_W,
                Child = col, IsHitTestVisible = false, Tag = "balao-prancha:" + chave };
            _balaoChave = chave;
            // Emendado na linha da prancha quando couber, senão na margem da lista.
            double y = 60;
            try
            {
                y = linha.TranslatePoint(new Point(0, 0), _pageTelaNova).Y - 10;
            }
            catch { }
            // Measuring with unbounded size gives the balloon's natural height before it is added
            // to the overlay.
            _balaoPrancha.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var hBalao = _balaoPrancha.DesiredSize.Height;
            // A height of 700 is assumed when the page is not a FrameworkElement.
            var jan = (_pageTelaNova as FrameworkElement)?.ActualHeight ?? 700;
            // The top is clamped to 4 px inside the window. With a window of 700, a balloon of 300
            // and a row at 500, y becomes min(500, 396) = 396. If the balloon is taller than the
            // window, the Max puts it at 4.
            y = Math.Max(4, Math.Min(y, jan - hBalao - 4));
            Canvas.SetLeft(_balaoPrancha, 308);
            Canvas.SetTop(_balaoPrancha, y);
            _overlayTela.Children.Add(_balaoPrancha);
        }

        /// <summary>Se o balão estiver aberto para a mesma prancha, troca a miniatura pelo estado atual: um
        /// comentário gravado aparece sem o mouse ter que sair e voltar.</summary>
        private void _RefreshBalaoPrancha()
        {
            // Only acts while a balloon is open.
            if (_balaoPrancha == null || _balaoChave == null) return;
            if (!(_balaoPrancha.Child is StackPanel col)) return;
            var p = _edicao?.Prancha(_balaoChave);
            // The thumbnail is always child 1, below the title. It is removed and a new one
            // appended, so the title stays first and the order is kept.
            if (p == null || col.Children.Count < 2) return;
            col.Children.RemoveAt(1);
            col.Children.Add(_MiniaturaDaFolha(p, BALAO_PRANCHA_W - 20));
        }
    }
}
