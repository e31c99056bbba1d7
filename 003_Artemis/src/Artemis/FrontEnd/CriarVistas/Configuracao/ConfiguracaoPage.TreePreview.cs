/*
 * Builds the area, sub and detail views of the configuration page: the sub and detail card lists,
 * a preview tree grouped by level › area › sub › detail, and the top bar with the active level and
 * the top-level combo. Each discipline checkbox reads and writes a nested dictionary (sigla, then
 * node key from RegraCheckVista), one per tier: _checksArea, _checksSub and _checksDet. A change
 * is stored first, then cascaded from an area to its subs, and then handed to
 * _AposMudarDisciplina. That method queues one redraw on the dispatcher, rebuilds the affected
 * card lists, restores the selection and finally rebuilds the preview. The tree's handlers ignore
 * changes while _atualizando is set, which is how the redraw avoids re-entering itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;
using CriarVistas;

namespace Artemis.FrontEnd.CriarVistas.Configuracao
{
    public partial class ConfiguracaoPage
    {
        /// <summary>
        /// Rebuilds the sub cards of the selected area _area. The header reads "Ambientes" with no
        /// area, the screen name for an implicit area, or "Ambientes de: " plus the name otherwise.
        /// The add button depends on _nivel rather than on the area.
        /// </summary>
        private void _RefreshSubs()
        {
            _lstSubs.Items.Clear();

            var temArea = _area != null;
            _lblHeaderSub.Text = _area == null ? "Ambientes" : _area.Implicita ? _NomeTela(_area)
                                                        : "Ambientes de: " + _area.Nome;
            _lstSubs.Visibility = temArea ? Visibility.Visible : Visibility.Collapsed;
            _lblSubVazio.Visibility = temArea ? Visibility.Collapsed : Visibility.Visible;
            _btnAddSub.IsEnabled = _nivel != null && !_bloquearCriacao;
            _btnDelArea.IsEnabled = temArea;
            _btnRenArea.IsEnabled = temArea;

            if (_area != null)
                foreach (var s in _area.Subs)
                {
                    // This key addresses the sub in every sigla dictionary, so the cards and the
                    // preview tree read the same entry.
                    var chave = RegraCheckVista.ChaveSub(_area, s);

                    var siglas = _Siglas();
                    // chks is parallel to siglas: chks[j] is the checkbox for siglas[j], and
                    // CartaoItem receives both arrays in that order.
                    var chks = new CheckBox[siglas.Length];
                    for (int j = 0; j < siglas.Length; j++)
                        chks[j] = _MakeCheckBox(_Chk(_Dic(_checksSub, siglas[j]), chave, siglas[j]));
                    // Picking a scale on the card writes it straight into the sub and redraws via
                    // _RedesenharAposEscala with the "sub" tier.
                    var cbEscala = _ComboEscalaCartao(s.Escala, nova => { s.Escala = nova; _RedesenharAposEscala("sub"); });
                    var capturedKey = chave;
                    for (int k = 0; k < siglas.Length; k++)
                    {
                        // sg copies siglas[k] because the for variable k is shared by all
                        // iterations; without the copy, every handler would read k's final value
                        // when it fires.
                        var sg = siglas[k];
                        var dicS = _Dic(_checksSub, sg);
                        // _CascataDisciplina returns at once for "sub". With veioDoCartao true,
                        // _AposMudarDisciplina("sub") skips rebuilding the sub cards and rebuilds
                        // only the details and the preview, so the clicked card stays in place.
                        chks[k].Checked   += (sender, ev) => { dicS[capturedKey] = true;  _CascataDisciplina("sub", capturedKey, sg, true);  _AposMudarDisciplina("sub", true); };
                        chks[k].Unchecked += (sender, ev) => { dicS[capturedKey] = false; _CascataDisciplina("sub", capturedKey, sg, false); _AposMudarDisciplina("sub", true); };
                    }
                    var card = CartaoItem(
                        s.Nome, s.Detalhes.Count + " detalhe(s)", siglas, chks, null, false,
                        cbEscala, _AcoesDisciplina(), null);
                    _lstSubs.Items.Add(new ListBoxItem { Content = card });
                }

            // The list was just recreated with nothing selected, so the actions that need a
            // selected sub start disabled.
            _btnDelSub.IsEnabled = false;
            _btnRenSub.IsEnabled = false;
        }

        /// <summary>
        /// Rebuilds the detail cards of _sub in the same way. Detail cards are built only when both
        /// _sub and _area are set, because the key and the adjusted name need the area.
        /// </summary>
        private void _RefreshDets()
        {
            _lstDets.Items.Clear();

            var temSub = _sub != null;
            _lstDets.Visibility = temSub ? Visibility.Visible : Visibility.Collapsed;
            _lblDetVazio.Visibility = temSub ? Visibility.Collapsed : Visibility.Visible;
            _btnAddCorte.IsEnabled = temSub && !_bloquearCriacao;
            // _btnAddElevacao is null-checked here, unlike the other add buttons.
            if (_btnAddElevacao != null) _btnAddElevacao.IsEnabled = temSub && !_bloquearCriacao;
            _btnAdd3D.IsEnabled = temSub && !_bloquearCriacao;

            if (temSub && _area != null)
                foreach (var d in _sub.Detalhes)
                {
                    var chave = RegraCheckVista.ChaveDet(_area, _sub, d);

                    var captDChave = chave;
                    var siglas = _Siglas();
                    var chks = new CheckBox[siglas.Length];
                    for (int k = 0; k < siglas.Length; k++)
                    {
                        var dicD = _Dic(_checksDet, siglas[k]);
                        var chk = _MakeCheckBox(_Chk(dicD, chave, siglas[k]));
                        // Details are leaves, so nothing cascades. _AposMudarDisciplina("det",
                        // true) matches neither rebuild branch and only refreshes the preview.
                        chk.Checked   += (sender, ev) => { dicD[captDChave] = true;  _AposMudarDisciplina("det", true); };
                        chk.Unchecked += (sender, ev) => { dicD[captDChave] = false; _AposMudarDisciplina("det", true); };
                        chks[k] = chk;
                    }
                    var cbEscala = _ComboEscalaCartao(d.Escala, nova => { d.Escala = nova; _RedesenharAposEscala("det"); });

                    // aj is the adjusted name NomeAjustadoCV finds for this area/sub/detail name
                    // triple. When it is non-null, the card receives it and the row gets the
                    // warning background.
                    var aj = NomeAjustadoCV.DoDetalhe(NomeAjustadoCV.ChaveDetalhe(_area.Nome, _sub.Nome, d.Nome));

                    var card = CartaoItem(
                        d.Nome, RotuloTipo(d.Tipo) + "  ·  " + d.Direcao, siglas, chks,
                        PastilhaTipo(d.Tipo), true, cbEscala, _AcoesDisciplina(), aj);

                    var item = new ListBoxItem { Content = card };
                    if (aj != null) item.Background = ArtemisTheme.AvisoFundoBrush;
                    _lstDets.Items.Add(item);
                }

            _btnDelDet.IsEnabled = false;
            _btnRenDet.IsEnabled = false;
        }

        /// <summary>
        /// Corte and Elevacao get their own labels; any other TipoDetalhe value falls through to
        /// "Vista 3D".
        /// </summary>
        internal static string RotuloTipo(TipoDetalhe t) =>
            t == TipoDetalhe.Corte ? "Corte" : t == TipoDetalhe.Elevacao ? "Elevação" : "Vista 3D";

        /// <summary>
        /// Upper-case badge text for the detail card, with the same fall-through to "3D".
        /// </summary>
        internal static string PastilhaTipo(TipoDetalhe t) =>
            t == TipoDetalhe.Corte ? "CORTE" : t == TipoDetalhe.Elevacao ? "ELEVAÇÃO" : "3D";

        // ---------------- Prévia (árvore Pavimento › Área › Ambiente › vistas) ----------------

        private void _RefreshPrevia()
        {
            _previaTree.Children.Clear();

            // With no areas, the tree shows a single hint line and nothing else.
            if (!_areas.Any())
            {
                _previaTree.Children.Add(new TextBlock
                {
                    Text = "Nenhuma área definida ainda.", FontSize = 11,
                    Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(4),
                });
                return;
            }

            // Com mais de 1 pavimento distinto, mostra cabeçalho de pavimento.
            bool multiPavimento = _areas.Select(x => x.LevelId).Distinct().Count() > 1;

            // Areas are grouped by consecutive LevelId. A header is emitted each time the level
            // changes from the previous area, so the list order decides the grouping: areas on
            // levels 5, 7, 5 would produce three headers.
            long pavCorrente = long.MinValue;
            foreach (var area in _areas)
            {
                if (area.LevelId != pavCorrente)
                {
                    pavCorrente = area.LevelId;
                    // With one distinct level, e.g. LevelIds 5, 5, the group still changes on the
                    // first area but no header is added.
                    if (multiPavimento) _previaTree.Children.Add(CabecalhoNivel(area.LevelName ?? "?"));
                }

                var chaveNoArea = RegraCheckVista.ChaveArea(area);
                // The node's count is the number of checked siglas. Its open state is read from
                // _previaAbertos and written back through _MarcarNoAberto, so the nodes the user
                // expanded survive each rebuild of the tree.
                _previaTree.Children.Add(NoArvore(0, _NomeTela(area), "1:" + area.Escala,
                    _Ligadas(_checksArea, chaveNoArea), true,
                    _previaAbertos.Contains(chaveNoArea), ab => _MarcarNoAberto(chaveNoArea, ab),
                    out var corpoArea, out var filhosArea));

                // Area rows use the "area" tier, which is the only tier whose change cascades to
                // the subs.
                _AddDisciplinas(corpoArea, 1, _checksArea,
                    RegraCheckVista.ChaveArea(area), "area");

                foreach (var sub in area.Subs)
                {
                    var chaveSub = RegraCheckVista.ChaveSub(area, sub);
                    var chaveNoSub = chaveSub;
                    filhosArea.Children.Add(NoArvore(1, sub.Nome, "1:" + sub.Escala,
                        _Ligadas(_checksSub, chaveSub), true,
                        _previaAbertos.Contains(chaveNoSub), ab => _MarcarNoAberto(chaveNoSub, ab),
                        out var corpoSub, out var filhosSub));

                    _AddDisciplinas(corpoSub, 2, _checksSub,
                        RegraCheckVista.ChaveSub(area, sub), "sub");

                    foreach (var det in sub.Detalhes)
                    {
                        // Detail label joins the name and type, e.g. "Corte A  · Corte".
                        var nome = det.Nome + "  · " + RotuloTipo(det.Tipo);

                        var chaveDet = RegraCheckVista.ChaveDet(area, sub, det);
                        var chaveNoDet = chaveDet;
                        // Details pass false and discard the children panel because they have no
                        // child nodes, only discipline rows.
                        filhosSub.Children.Add(NoArvore(2, nome, "1:" + det.Escala,
                            _Ligadas(_checksDet, chaveDet), false,
                            _previaAbertos.Contains(chaveNoDet), ab => _MarcarNoAberto(chaveNoDet, ab),
                            out var corpoDet, out _));
                        _AddDisciplinas(corpoDet, 3, _checksDet,
                            RegraCheckVista.ChaveDet(area, sub, det), "det");
                    }
                }
            }
        }

        // Guarda quais nós da prévia estão abertos, pela chave estável de cada nó.
        private void _MarcarNoAberto(string chave, bool aberto)
        {
            // The key is built from the area/sub/detail the node shows, so the same node gets the
            // same key on every rebuild.
            if (aberto) _previaAbertos.Add(chave); else _previaAbertos.Remove(chave);
        }



        /// <summary>
        /// Only area-tier changes propagate. Unchecking sigla X on area A sets X to false in
        /// _checksSub for each sub of A. Details and other siglas are left as they were.
        /// </summary>
        private void _CascataDisciplina(string nivel, string chave, string sigla, bool ligado)
        {
            if (nivel != "area") return;
            var dicS = _Dic(_checksSub, sigla);
            foreach (var a in _areas)
            {
                if (RegraCheckVista.ChaveArea(a) != chave) continue;
                foreach (var s in a.Subs)
                    dicS[RegraCheckVista.ChaveSub(a, s)] = ligado;
            }
        }

        /// <summary>
        /// BeginInvoke queues the redraw, so the checkbox event that called this finishes before
        /// its own control is destroyed and recreated. With veioDoCartao false (a tree click), the
        /// tier's own card list is rebuilt too; from a card, that list is skipped because the card
        /// already shows the new state.
        /// </summary>
        private void _AposMudarDisciplina(string nivel, bool veioDoCartao)
        {
            // Redesenha os cartões afetados e a prévia num único passo, preservando a seleção atual.
            _root.Dispatcher.BeginInvoke((Action)(() =>
            {
                // _area, _sub and _det are captured when the queued work runs, then written back
                // after each rebuild.
                var ai = _area; var su = _sub; var di = _det;
                // The previous flag is saved and restored rather than reset to false, so a redraw
                // inside another update keeps that update's state.
                var antes = _atualizando;
                _atualizando = true; // os checks recriados não devem disparar cascata
                try
                {
                    if (!veioDoCartao)
                    {
                        if (nivel == "area") _RefreshAreas();
                        // IndexOf gives -1 when the sub is no longer in the area; the selection is
                        // then left unset instead of pointing at another item.
                        if (nivel == "sub") { _RefreshSubs(); _sub = su; var ui = ai != null && su != null ? ai.Subs.IndexOf(su) : -1; if (ui >= 0) _lstSubs.SelectedIndex = ui; }
                        if (nivel == "det") { _RefreshDets(); _det = di; var ud = su != null && di != null ? su.Detalhes.IndexOf(di) : -1; if (ud >= 0) _lstDets.SelectedIndex = ud; }
                    }
                    // An area change from either source always rebuilds the sub cards, and then
                    // (next line) the detail cards.
                    if (nivel == "area") { _RefreshSubs(); _sub = su; var u1 = ai != null && su != null ? ai.Subs.IndexOf(su) : -1; if (u1 >= 0) _lstSubs.SelectedIndex = u1; }
                    if (nivel == "area" || nivel == "sub") { _RefreshDets(); _det = di; var u2 = su != null && di != null ? su.Detalhes.IndexOf(di) : -1; if (u2 >= 0) _lstDets.SelectedIndex = u2; }
                }
                catch (Exception exRep) { DiagVistas.Erro("_AposMudarDisciplina/cartoes", exRep); }
                finally { _atualizando = antes; }
                // A prévia fora do try dos cartões: se eles falharem, a prévia ainda reflete a marcação.
                try { _RefreshPrevia(); }
                catch (Exception exPv) { DiagVistas.Erro("_AposMudarDisciplina/previa", exPv); }
            }));
        }
        /// <summary>
        /// Adds one row per sigla to a tree node's body. A single handler serves both Checked and
        /// Unchecked by reading IsChecked. The change is stored in mapa under the node key,
        /// cascaded for the area tier, and then followed by a full redraw that includes that tier's
        /// card list.
        /// </summary>
        private void _AddDisciplinas(StackPanel corpo, int depth,
                                     Dictionary<string, Dictionary<string, bool>> mapa,
                                     string chave, string nivel)
        {
            foreach (var sigla in _Siglas())
            {
                var dic = _Dic(mapa, sigla);
                var marcado = _Chk(dic, chave, sigla);
                var sg = sigla;
                var chk = _MakeCheckBox(marcado);
                // IsChecked is set before the handler is attached, so it raises nothing here.
                chk.IsChecked = marcado;
                chk.Cursor = System.Windows.Input.Cursors.Hand;
                // The tooltip is fixed at build time. It stays correct because every change
                // rebuilds the preview and this row with it.
                chk.ToolTip = marcado ? "Desmarque para nao criar esta vista" : "Marque para criar esta vista";
                RoutedEventHandler handler = (s2, e2) =>
                {
                    // Recreated rows can change state while _AposMudarDisciplina holds
                    // _atualizando; those changes must not be stored again or cascade again.
                    if (_atualizando) return;
                    var mudou = ((CheckBox)s2).IsChecked.GetValueOrDefault();
                    dic[chave] = mudou;
                    if (nivel == "area" || nivel == "sub")
                        _CascataDisciplina(nivel, chave, sg, mudou);
                    _AposMudarDisciplina(nivel, false);
                };
                chk.Checked += handler;
                chk.Unchecked += handler;
                corpo.Children.Add(LinhaVistaDisciplina(depth, sg, chk, marcado));
            }
        }



        /// <summary>
        /// Counts the siglas checked for this key in the given tier. With three siglas and two
        /// checked, it returns 2, which is shown on the tree node.
        /// </summary>
        private int _Ligadas(Dictionary<string, Dictionary<string, bool>> mapa, string chave)
        {
            int c = 0;
            foreach (var sigla in _Siglas())
                if (_Chk(_Dic(mapa, sigla), chave, sigla)) c++;
            return c;
        }

        // ---------------- Montagem da interface — as faixas do topo ----------------
        // Faixa do topo: nível ativo, nível de topo e, se houver ação, o botão de presets à direita.
        internal static Border BarraNivel(string? nivelNome, string[] opcoesTopo, int idxTopo,
                                           out TextBlock lblNivel, out ComboBox cmbTopo,
                                           Action? onPresets = null)
        {
            // The dark theme uses a fixed dark fill; the light theme uses plain white.
            bool escuro = ArtemisTheme.IsEscuro;
            var barra = new Border
            {
                Background = escuro ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(17, 22, 42)) : System.Windows.Media.Brushes.White,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(10),
                Margin = new Thickness(16, 14, 16, 0),
                Padding = new Thickness(18, 9, 18, 9),
            };

            // Four columns: the active level, the top level, a star spacer that pushes the presets
            // button to the right edge, and that button. The spacer column holds nothing.
            var outer = new Grid();
            outer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            outer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            outer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            outer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var nivelCard = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Bolha #ECF3FC com o glifo de nível em #1464BE.
            var blobNivel = new Border
            {
                Width = 28, Height = 28,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(236, 243, 252)),
                CornerRadius = new System.Windows.CornerRadius(7),
                Margin = new Thickness(0, 0, 10, 0),
                Child = new System.Windows.Shapes.Path
                {
                    Data = System.Windows.Media.Geometry.Parse("M 8,3 L 14,6.5 L 8,10 L 2,6.5 Z M 2,9.5 L 8,13 L 14,9.5"),
                    Stroke = new SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 100, 190)),
                    StrokeThickness = 1.3,
                    Fill = System.Windows.Media.Brushes.Transparent,
                    StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                    Stretch = System.Windows.Media.Stretch.None,
                    Width = 16, Height = 16,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                },
            };
            nivelCard.Children.Add(blobNivel);
            nivelCard.Children.Add(new TextBlock
            {
                Text = "Nível ativo:", FontSize = 12,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 9, 0),
            });
            // lblNivel is returned through out so the caller can change its text later. With no
            // level name, it shows the hint, and its ToolTip is null.
            lblNivel = new TextBlock
            {
                Text = nivelNome ?? "Abra uma Planta Baixa antes de usar esta ferramenta.",
                FontSize = 11.5, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(13, 43, 87)),
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 300, TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = nivelNome,
            };
            // A named level sits inside a pill border. Without a name, the label is added bare,
            // with normal weight and the hint colour.
            if (nivelNome != null)
                nivelCard.Children.Add(new Border
                {
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(236, 243, 252)),
                    BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 222, 246)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new System.Windows.CornerRadius(6),
                    Padding = new Thickness(10, 3, 10, 4),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = lblNivel,
                });
            else
            {
                lblNivel.FontWeight = FontWeights.Normal;
                lblNivel.Foreground = ArtemisTheme.TextoDicaBrush;
                nivelCard.Children.Add(lblNivel);
            }
            Grid.SetColumn(nivelCard, 0);
            outer.Children.Add(nivelCard);

            var topoCard = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(26, 0, 0, 0) };
            topoCard.Children.Add(new Border
            {
                Width = 28, Height = 28,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(236, 243, 252)),
                CornerRadius = new System.Windows.CornerRadius(7),
                Margin = new Thickness(0, 0, 10, 0),
                Child = _IconeTopo(),
            });
            topoCard.Children.Add(new TextBlock
            {
                Text = "Nível de topo:", FontSize = 12,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 9, 0),
            });
            // cmbTopo is returned through out as well. It is styled by PastilhaSuspensa before
            // PreencherOpcoesTopo fills it.
            cmbTopo = new ComboBox
            {
                MaxWidth = 300,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Nível que delimita o TOPO dos cortes, das elevações, das vistas 3D e da faixa de vista das "
                        + "plantas deste pavimento. O sugerido é o nível imediatamente acima; a escolha vale só "
                        + "para este pavimento, nesta janela.",
            };
            Artemis.FrontEnd.Shared.PastilhaSuspensa.Aplicar(cmbTopo, false);
            PreencherOpcoesTopo(cmbTopo, opcoesTopo, idxTopo);

            topoCard.Children.Add(cmbTopo);
            Grid.SetColumn(topoCard, 1);
            outer.Children.Add(topoCard);

            // The presets button exists only when a callback is given. Without one, column 3 stays
            // empty and the bar holds two groups.
            if (onPresets != null)
            {
                var pillPresets = _BotaoPastilha("Presets", ICONE_SLIDERS,
                    "Abrir as Preferências › Vistas: modelos de vista, faixas, escalas e nomes de cada disciplina",
                    onPresets);
                Grid.SetColumn(pillPresets, 3);
                outer.Children.Add(pillPresets);
            }

            barra.Child = outer;
            return barra;
        }

        // Cada opção traz seus campos separados por tabulação. Sem nenhuma opção, o combo fica
        // bloqueado num único item que avisa o motivo.
        internal static void PreencherOpcoesTopo(ComboBox? cmb, string[] opcoes, int idx)
        {
            // A null combo is a no-op. A null array counts as empty, and a null entry becomes "",
            // giving one part.
            if (cmb is null) return;
            cmb.Items.Clear();
            foreach (var opt in opcoes ?? Array.Empty<string>())
            {
                // An entry "A\tB" yields parts ["A", "B"]: "A" is passed as both of the first two
                // arguments, "B" as the third, and the fourth is null because only two parts
                // exist.
                var partes = (opt ?? "").Split('\t');
                cmb.Items.Add(Artemis.FrontEnd.Shared.PastilhaSuspensa.Item(
                    partes[0], partes[0], partes.Length > 1 ? partes[1] : null,
                    partes.Length > 2 ? partes[2] : null));
            }
            if (cmb.Items.Count == 0)
            {
                // With no entries, the combo shows one SEM_NIVEL_ACIMA item, selected and
                // disabled, so there is nothing to choose.
                cmb.Items.Add(Artemis.FrontEnd.Shared.PastilhaSuspensa.Item(SEM_NIVEL_ACIMA, SEM_NIVEL_ACIMA));
                cmb.IsEnabled = false;
                cmb.SelectedIndex = 0;
                return;
            }
            cmb.IsEnabled = true;
            // An out-of-range idx such as -1, or 5 with three items, falls back to the first
            // option.
            cmb.SelectedIndex = idx >= 0 && idx < cmb.Items.Count ? idx : 0;
        }

        // Glifo do nível de topo (#1464BE, 16px).
        private static UIElement _IconeTopo()
        {
            // Two paths share a 16×16 grid: a filled diamond drawn over an open chevron. Stretch
            // None keeps the geometry coordinates as given, so both paths line up.
            var escuro = new SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 100, 190));
            var g = new Grid { Width = 16, Height = 16,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center };
            g.Children.Add(new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M 8,3 L 14,6.5 L 8,10 L 2,6.5 Z"),
                Fill = escuro, Stroke = escuro, StrokeThickness = 1.3,
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                Stretch = System.Windows.Media.Stretch.None,
            });
            g.Children.Add(new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M 2,9.5 L 8,13 L 14,9.5"),
                Stroke = escuro, StrokeThickness = 1.3, Fill = System.Windows.Media.Brushes.Transparent,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                Stretch = System.Windows.Media.Stretch.None,
            });
            return g;
        }
    }
}
