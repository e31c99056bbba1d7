/*
 * Lays out and drives the top of the tag-tube page: a scrollable strip of session tabs, a bar for
 * the current session, and a red pill that warns about family and type pairs repeated across tabs.
 * _AjustarTopo measures the tab host, the buttons and the session bar at natural size and caps the
 * strip width. _PintarSetasAbas and _RolarAbas use the on-screen positions of the _segsGrupo
 * segments to enable the arrows and to scroll whole tabs into view. _AtualizarBarraSessao syncs
 * the bar with _SessaoAtual. _AtualizarAvisoRepetidos builds warning lines with LinhasDoAviso and
 * fills the pill, its tooltip and a popup card, which a click on the pill toggles.
 * _MontarDetalheAviso reads _avisoRepetidos as the popup target, so the pill must be built first.
 */
using Artemis.FrontEnd.Familias.Siglas;
using Artemis.FrontEnd.Preferencias;
using Artemis.FrontEnd.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Artemis.FrontEnd.Familias.TagTubo
{
    /// <summary>
    /// Página TAG TUBO: sessões de modelos de tag de tubo em abas, com a barra da sessão atual
    /// e o aviso de família e tipo repetidos entre grupos.
    /// </summary>
    public partial class TagTuboPage : ITagPage, IParteRestauravel
    {
        /// <summary>Ajusta a largura da faixa de abas ao espaço livre do topo e mostra as setas quando não cabe.</summary>
        internal void _AjustarTopo()
        {
            // Returns early until every element that the measurement touches exists, so a call
            // made before the top is built does nothing. _btnFluxoInvertido and the two arrow
            // buttons are optional and are checked later.
            if (_topo == null || _hostSeletor == null || _barraSessao == null ||
                _rolagemAbas == null || _btnNovaSessao == null || _hostBarraLinha1 == null) return;

            var larguraTopo = _topo.ActualWidth;
            // ActualWidth is 0 before the first layout pass; going on would cap the strip at zero
            // width.
            if (larguraTopo <= 0) return;

            // Measuring with infinite space yields each element's natural width, so the tab host
            // reports its full width even while the scroll viewer clips it.
            var medidaLivre = new Size(double.PositiveInfinity, double.PositiveInfinity);
            _hostSeletor.Measure(medidaLivre);
            _btnNovaSessao.Measure(medidaLivre);
            _barraSessao.Measure(medidaLivre);

            var larguraHost = _hostSeletor.DesiredSize.Width;
            var larguraBotao = _btnNovaSessao.DesiredSize.Width;
            if (_btnFluxoInvertido != null)
            {
                _btnFluxoInvertido.Measure(medidaLivre);
                larguraBotao += _btnFluxoInvertido.DesiredSize.Width;
            }

            var larguraBarra = FOLGA_BARRA_SESSAO + _barraSessao.DesiredSize.Width;
            // Example: a 900-wide top, 100 of buttons and a 350-wide bar with its gap leave 450
            // for the tabs. Math.Max keeps the result from going negative.
            var larguraDisponivel = Math.Max(0, larguraTopo - larguraBotao - larguraBarra);

            // The half-pixel tolerance stops rounding noise from switching the arrows on and off.
            var precisaSetas = larguraHost > larguraDisponivel + 0.5;
            var larguraSetas = 0.0;
            if (precisaSetas && _btnAbasEsq != null && _btnAbasDir != null)
            {
                _btnAbasEsq.Measure(medidaLivre);
                _btnAbasDir.Measure(medidaLivre);
                larguraSetas = _btnAbasEsq.DesiredSize.Width + _btnAbasDir.DesiredSize.Width;
                // A collapsed element measures to zero width, so arrows still hidden at this point
                // report 0; a fixed 60 is then reserved so the strip leaves room for them once
                // they appear.
                if (larguraSetas <= 0) larguraSetas = 60;
            }

            // Example: 450 available minus 60 for the arrows caps the strip at 390.
            var maxFaixa = Math.Max(0, larguraDisponivel - larguraSetas);
            _rolagemAbas.MaxWidth = maxFaixa;

            var visibilidadeSetas = precisaSetas ? Visibility.Visible : Visibility.Collapsed;
            // True only when the left arrow exists and its visibility is about to change; this and
            // a change in the cap are the two triggers for re-centering the active tab.
            var antigoSetas = _btnAbasEsq != null && _btnAbasEsq.Visibility != visibilidadeSetas;
            if (_btnAbasEsq != null) _btnAbasEsq.Visibility = visibilidadeSetas;
            if (_btnAbasDir != null) _btnAbasDir.Visibility = visibilidadeSetas;
            // Runs after the visibility change so the arrows' enabled state matches the new
            // layout.
            _PintarSetasAbas();

            // Se as setas ou a largura da faixa mudaram, re-traz a aba ativa à vista.
            var maxMudou = Math.Abs(maxFaixa - _maxFaixaAbas) > 0.5;
            // _maxFaixaAbas keeps the previous cap, so the next call can tell whether the width
            // really changed.
            _maxFaixaAbas = maxFaixa;
            if (antigoSetas || maxMudou) _TrazerAbaAtivaAVista();
        }

        /// <summary>Indica se há abas cortadas à esquerda ou à direita da faixa visível; falso se não deu para medir.</summary>
        bool _AbasForaDaVista(out bool aEsquerda, out bool aDireita)
        {
            aEsquerda = false;
            aDireita = false;
            var rolagem = _rolagemAbas;
            var segs = _segsGrupo;
            // A null strip or host, or a viewport not yet laid out, counts as "not measured", and
            // callers then fall back to scroll offsets.
            if (rolagem == null || segs == null || _hostSeletor == null) return false;
            var off = rolagem.HorizontalOffset;
            var view = rolagem.ViewportWidth;
            if (view <= 0) return false;
            var medida = false;
            try
            {
                foreach (var seg in segs)
                {
                    if (seg == null || seg.ActualWidth <= 0) continue;
                    // Each segment's left edge is taken relative to _hostSeletor and compared
                    // directly with the scroll offset and the viewport width.
                    var x = seg.TransformToAncestor(_hostSeletor).Transform(new Point(0, 0)).X;
                    medida = true;
                    // TOL_ABAS lets a segment overhang an edge slightly without counting as cut.
                    if (x < off - TOL_ABAS) aEsquerda = true;
                    if (x + seg.ActualWidth > off + view + TOL_ABAS) aDireita = true;
                }
            }
            catch { aEsquerda = false; aDireita = false; return false; }
            // Stays false when every segment had zero width, i.e. no tab has been laid out yet.
            return medida;
        }

        /// <summary>Pinta as setas só se há sessões escondidas.</summary>
        void _PintarSetasAbas()
        {
            _PintarSetasAbas(false);
        }

        /// <summary>
        /// tardio marks the deferred second attempt, so the fallback queues at most one repaint per
        /// call chain instead of re-queuing forever.
        /// </summary>
        void _PintarSetasAbas(bool tardio)
        {
            var rolagem = _rolagemAbas;
            if (rolagem == null) return;
            if (!_AbasForaDaVista(out var esq, out var dir))
            {
                // Fallback from scroll state alone: left is enabled once scrolled past 0.5, and
                // right while more than 0.5 of scrollable width remains.
                var offset = rolagem.HorizontalOffset;
                var max = rolagem.ScrollableWidth;
                esq = offset > 0.5;
                dir = offset < max - 0.5;
                // Sem medida das abas, repinta uma vez depois do passe do dispatcher.
                if (!tardio)
                    rolagem.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() => _PintarSetasAbas(true)));
            }
            // Disabled arrows are also dimmed by _Habilitar.
            _Habilitar(_btnAbasEsq, esq);
            _Habilitar(_btnAbasDir, dir);
        }

        /// <summary>sentido: -1 esquerda, +1 direita; sessão cortada na borda vai inteira, sem migalha.</summary>
        internal void _RolarAbas(int sentido)
        {
            var rolagem = _rolagemAbas;
            // When the content fits, ScrollableWidth is 0 and there is nothing to scroll.
            if (rolagem == null || rolagem.ScrollableWidth <= 0) return;
            var off = rolagem.HorizontalOffset;
            var view = rolagem.ViewportWidth;
            // 80% da faixa visível quando não há medida das abas.
            var alvo = off + sentido * view * 0.8;
            var segs = _segsGrupo;
            if (segs != null && _hostSeletor != null)
            {
                try
                {
                    // Example of the default step: offset 100 and viewport 400 give a target of
                    // 420 to the right or −220 to the left, which the final clamp turns into 0.
                    if (sentido > 0)
                    {
                        // Scans forward for the first segment whose right edge passes the
                        // viewport. Its right edge is aligned with the viewport's right edge so
                        // the whole tab shows; e.g. offset 0, viewport 400 and a segment at x 350
                        // with width 120 give a target of 70. The last segment goes to the very
                        // end instead.
                        for (int i = 0; i < segs.Length; i++)
                        {
                            var seg = segs[i];
                            if (seg == null || seg.ActualWidth <= 0) continue;
                            var x = seg.TransformToAncestor(_hostSeletor).Transform(new Point(0, 0)).X;
                            if (x + seg.ActualWidth > off + view + TOL_ABAS)
                            {
                                alvo = (i == segs.Length - 1)
                                    ? rolagem.ScrollableWidth
                                    : (x + seg.ActualWidth) - view;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Scans backward for the nearest segment starting left of the viewport and
                        // puts its left edge at the viewport start. The first segment goes to 0 so
                        // that no sliver is left.
                        for (int i = segs.Length - 1; i >= 0; i--)
                        {
                            var seg = segs[i];
                            if (seg == null || seg.ActualWidth <= 0) continue;
                            var x = seg.TransformToAncestor(_hostSeletor).Transform(new Point(0, 0)).X;
                            if (x < off - TOL_ABAS)
                            {
                                alvo = (i == 0) ? 0 : x;
                                break;
                            }
                        }
                    }
                }
                catch { /* medida indisponível: rolagem fracionada padrão */ }
            }
            // Clamps the target to 0..ScrollableWidth.
            rolagem.ScrollToHorizontalOffset(Math.Max(0, Math.Min(rolagem.ScrollableWidth, alvo)));
        }

        /// <summary>Traz a aba do grupo ativo à vista depois do layout.</summary>
        void _TrazerAbaAtivaAVista()
        {
            var segs = _segsGrupo;
            var ativo = _IndiceGrupo;
            // _IndiceGrupo must index an existing, non-null segment; otherwise nothing is
            // scrolled.
            if (_rolagemAbas == null || segs == null || ativo < 0 || ativo >= segs.Length || segs[ativo] == null) return;
            // The segment is captured now. The deferred call skips it if it is no longer visible
            // by then and swallows any layout exception.
            var seg = segs[ativo];
            // Depois do layout, para a medida da aba estar fechada.
            _rolagemAbas.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                new Action(() => { try { if (seg.IsVisible) seg.BringIntoView(); } catch { } }));
        }

        /// <summary>Dica do "Usar em" conforme a opção: com, sem ou com e sem inclinação.</summary>
        private static string _DicaUsar(string? usar)
        {
            // Anything NormalizarUsar returns other than "com" or "sem", null included, gets the
            // "both" hint.
            switch (SessoesTagTubo.NormalizarUsar(usar))
            {
                case "com": return "Tubos com inclinação";
                case "sem": return "Tubos sem inclinação";
                default: return "Tubos com e sem inclinação";
            }
        }

        /// <summary>Monta a barra da sessão atual: rótulo "Usar em", seletor de três opções e as ações mover, renomear e remover. Devolve o <c>barraSessao</c> e atribui <c>_segsUsar</c>, <c>_btnSessaoEsq</c>, <c>_btnSessaoDir</c>, <c>_btnRenomearSessao</c>, <c>_btnRemoverSessao</c>.</summary>
        FrameworkElement _MontarBarraSessao()
        {
            var painel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Tag = "barra-sessao"
            };

            painel.Children.Add(new TextBlock
            {
                Text = "Usar em",
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.NavTextoBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });

            Border[] segs;
            // The selector's click callback maps segment 0, 1 and 2 to "com", "sem" and "ambos".
            // _IndiceUsar is passed as the getter for the current choice, and the segment borders
            // come back through segs.
            var seletor = Artemis.FrontEnd.Familias.Siglas.PainelSiglas.CriarSeletorVistas(
                new[] { "Com inclinação", "Sem inclinação", "Ambos" },
                new[] { "usar-com", "usar-sem", "usar-ambos" },
                i => _MudarUsar(i == 0 ? "com" : i == 1 ? "sem" : "ambos"),
                () => _IndiceUsar(),
                out segs);
            // Kept so _AtualizarBarraSessao can repaint the selection when the session changes.
            _segsUsar = segs;
            painel.Children.Add(seletor);

            // The move buttons pass −1 and +1 to _MoverSessao. Whether they are enabled is decided
            // later in _AtualizarBarraSessao, not here.
            _btnSessaoEsq = _BotaoAcao(ICO_CHEVRON_ESQ, "Mover para a esquerda", "sessao-esquerda", false, () => _MoverSessao(-1), 30);
            _btnSessaoEsq.Margin = new Thickness(14, 0, 0, 0);
            painel.Children.Add(_btnSessaoEsq);

            _btnSessaoDir = _BotaoAcao(ICO_CHEVRON, "Mover para a direita", "sessao-direita", false, () => _MoverSessao(1), 30);
            painel.Children.Add(_btnSessaoDir);

            _btnRenomearSessao = _BotaoAcao(ICO_LAPIS, "Renomear sessão", "sessao-renomear", false, _RenomearSessao, 30);
            _btnRenomearSessao.Margin = new Thickness(10, 0, 0, 0);
            painel.Children.Add(_btnRenomearSessao);

            _btnRemoverSessao = _BotaoAcao(ICO_LIXEIRA, "Remover sessão", "sessao-remover", true, _RemoverSessao, 30);
            painel.Children.Add(_btnRemoverSessao);

            // The order of the children fixes the visual order: label, selector, move arrows,
            // rename, remove.
            return painel;
        }

        /// <summary>índice 0..2 do segmento do "Usar em" da sessão atual, ou -1 sem sessão.</summary>
        int _IndiceUsar()
        {
            var sessao = _SessaoAtual();
            if (sessao == null) return -1;
            // Uses the same normalization as _DicaUsar, so the selected segment and the hint
            // agree. Index 2 covers "ambos" and any unrecognized value.
            switch (SessoesTagTubo.NormalizarUsar(sessao.Usar))
            {
                case "com": return 0;
                case "sem": return 1;
                default: return 2;
            }
        }

        /// <summary>Sincroniza a barra com a sessão ativa: seletor pintado e setas de ordem habilitadas; sem sessão a barra esconde.</summary>
        internal void _AtualizarBarraSessao()
        {
            if (_barraSessao == null) return;
            var sessao = _SessaoAtual();
            // Hidden, unlike Collapsed, keeps the bar's space in layout, so the tab strip width
            // set by _AjustarTopo does not jump when no session is active.
            _barraSessao.Visibility = sessao != null ? Visibility.Visible : Visibility.Hidden;
            // Without a session the selector is repainted with index −1.
            Artemis.FrontEnd.Familias.Siglas.PainelSiglas.PintarSeletorVistas(_segsUsar, _IndiceUsar());
            // The session's position in _sessoes drives the move arrows; with 3 sessions and index
            // 2, left is enabled and right disabled. Index −1 disables both.
            var indice = sessao != null && _sessoes != null ? _sessoes.IndexOf(sessao) : -1;
            _Habilitar(_btnSessaoEsq, indice > 0);
            _Habilitar(_btnSessaoDir, indice >= 0 && _sessoes != null && indice < _sessoes.Count - 1);
        }

        /// <summary>Habilita ou desabilita o botão, esmaecendo-o quando desabilitado.</summary>
        static void _Habilitar(Border? b, bool sim)
        {
            if (b == null) return;
            b.IsEnabled = sim;
            // Disabled buttons drop to 35% opacity.
            b.Opacity = sim ? 1 : 0.35;
        }

        /// <summary>Pílula vermelha do aviso de repetidos; o clique alterna o detalhe.</summary>
        Border _MontarAvisoRepetidos()
        {
            // Fundo e texto saem dos tokens de erro do tema.
            var vermelho = ArtemisTheme.StatusErroTextoBrush;
            // Kept in a field so _AtualizarAvisoRepetidos can set the text. Ellipsis trimming
            // applies when the text outgrows the space the dock panel leaves it.
            _lblAvisoRepetidos = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = vermelho,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0),
                Tag = "aviso-repetidos-texto"
            };

            var icone = _Icone(ICO_AVISO, vermelho, 1.6, 16);
            DockPanel.SetDock(icone, Dock.Left);

            // The chevron rotates about its center; 90° shows the closed state, and
            // _GirarChevronAviso turns it to −90° while the popup is open.
            _avisoChevron = _Icone(ICO_CHEVRON, vermelho, 1.6, 16);
            _avisoChevron!.RenderTransformOrigin = new Point(0.5, 0.5);
            _avisoChevron.RenderTransform = new RotateTransform(90);

            var setaPilula = new Border
            {
                Background = Brushes.Transparent,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Tag = "aviso-repetidos-ver",
                Child = _avisoChevron
            };
            DockPanel.SetDock(setaPilula, Dock.Right);

            // The icon and chevron are docked before the label is added, so the label, as the last
            // child, fills the space between them.
            var painel = new DockPanel { LastChildFill = true, VerticalAlignment = VerticalAlignment.Center };
            painel.Children.Add(icone);
            painel.Children.Add(setaPilula);
            painel.Children.Add(_lblAvisoRepetidos);

            // The hover border is the error red at 45% alpha.
            var bordaHover = _Alfa(vermelho, 0.45);
            var caixa = new Border
            {
                Height = 28,
                Background = ArtemisTheme.StatusErroFundoBrush,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 0, 6, 0),
                Margin = new Thickness(12, 0, 12, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand,
                Visibility = Visibility.Collapsed,
                Tag = "aviso-repetidos",
                Child = painel
            };
            caixa.MouseEnter += (s, e) => caixa.BorderBrush = bordaHover;
            caixa.MouseLeave += (s, e) => caixa.BorderBrush = Brushes.Transparent;
            // Press and release must both land on the pill. The flag is set on press, cleared on
            // leave, and the toggle runs only on release with the flag set, so dragging onto the
            // pill and releasing does nothing.
            caixa.MouseLeftButtonDown += (s, e) =>
            {
                // Marca o clique como tratado e lembra que a pílula foi apertada.
                e.Handled = true;
                _pilulaApertada = true;
            };
            caixa.MouseLeftButtonUp += (s, e) =>
            {
                if (!_pilulaApertada) return;
                _pilulaApertada = false;
                e.Handled = true;
                _AlternarDetalheAviso();
            };
            caixa.MouseLeave += (s, e) => _pilulaApertada = false;
            return caixa;
        }

        /// <summary>Monta o cartão do detalhe do aviso e o Popup que o exibe abaixo da pílula.</summary>
        Border _MontarDetalheAviso()
        {
            _avisoDetalheLinhas = new StackPanel();
            var caixa = new Border
            {
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = _Alfa(ArtemisTheme.StatusErroTextoBrush, 0.45),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 10, 14, 10),
                MaxWidth = 560,
                Tag = "aviso-repetidos-detalhe",
                Child = _avisoDetalheLinhas
            };
            // The shadow is stronger on the dark theme.
            caixa.Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 16,
                ShadowDepth = 2,
                Opacity = ArtemisTheme.IsEscuro ? 0.45 : 0.18
            };

            var pintura = caixa;
            // The transparent padding wrapper gives the shadow room inside the popup; the −8
            // horizontal offset below lines the card up with the pill again.
            var margemSombra = new Border
            {
                Background = null,
                Padding = new Thickness(8),
                Child = pintura
            };
            TextOptions.SetTextFormattingMode(margemSombra, TextFormattingMode.Display);

            // This reads _avisoRepetidos as the PlacementTarget, so the pill must already be
            // assigned when this runs. StaysOpen false makes any click outside the popup close it,
            // the pill included.
            _avisoPopup = new PopupAviso
            {
                PlacementTarget = _avisoRepetidos,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true,
                PopupAnimation = PopupAnimation.None,
                HorizontalOffset = -8,
                VerticalOffset = -4,
                Child = margemSombra
            };

            // While open, a non-staying popup holds mouse capture, so cursor queries go to it;
            // this restores the hand cursor over the pill.
            _avisoPopup.QueryCursor += (s, e) =>
            {
                if (_avisoPopup.IsOpen && _MouseSobreAPilula())
                {
                    e.Cursor = Cursors.Hand;
                    e.Handled = true;
                }
            };

            // The close time feeds the 250 ms guard in _AlternarDetalheAviso, and the chevron
            // follows every open or close, however it happened.
            _avisoPopup.AoMudarAberto = aberto =>
            {
                if (!aberto) _avisoFechadoEm = DateTime.UtcNow;
                _GirarChevronAviso(aberto);
            };

            // Returns the card itself; the padding wrapper exists only as the popup's child.
            return pintura;
        }

        /// <summary>
        /// Indica se o mouse está sobre a pílula do aviso.
        /// </summary>
        internal bool _MouseSobreAPilula()
        {
            if (_avisoRepetidos == null || !_avisoRepetidos.IsVisible) return false;
            // The position is relative to the pill, and the mouse counts as inside when it lies in
            // [0, width) × [0, height).
            var posicao = Mouse.GetPosition(_avisoRepetidos);
            return posicao.X >= 0
                && posicao.Y >= 0
                && posicao.X < _avisoRepetidos.ActualWidth
                && posicao.Y < _avisoRepetidos.ActualHeight;
        }

        /// <summary>Clique alterna; se o Popup acabou de fechar pelo mesmo clique (StaysOpen=False), não o reabre.</summary>
        void _AlternarDetalheAviso()
        {
            if (_avisoPopup == null) return;
            var aBrirPorClique = !_avisoPopup.IsOpen;
            // Clicking the pill while the popup is open closes it first through StaysOpen, and the
            // release then finds it closed. A release within 250 ms of that close, e.g. 80 ms
            // later, is taken as the same click and does not reopen it.
            if (aBrirPorClique && (DateTime.UtcNow - _avisoFechadoEm).TotalMilliseconds < 250)
                return;
            _avisoPopup.IsOpen = !_avisoPopup.IsOpen;
        }

        /// <summary>Fecha o detalhe quando o aviso não está visível.</summary>
        void _MostrarDetalheAviso()
        {
            if (_avisoPopup == null) return;
            // Only ever closes the popup. A visible pill leaves an open popup open, so its
            // refreshed lines show in place.
            if (_avisoRepetidos == null || _avisoRepetidos.Visibility != Visibility.Visible)
            {
                _avisoPopup.IsOpen = false;
                return;
            }
        }

        /// <summary>Gira a setinha da pílula conforme o detalhe está aberto ou fechado.</summary>
        void _GirarChevronAviso(bool aberto)
        {
            if (_avisoChevron != null)
                _avisoChevron.RenderTransform = new RotateTransform(aberto ? -90 : 90);
        }

        /// <summary>Preenche o detalhe do aviso com as linhas e, se houver, a explicação.</summary>
        void _PreencherDetalheAviso(IList<string> linhas, string? explicacao)
        {
            if (_avisoDetalheLinhas == null) return;
            // Cleared first so repeated updates replace the lines instead of stacking. Null lines
            // are treated as empty.
            _avisoDetalheLinhas.Children.Clear();
            foreach (var linha in linhas ?? new List<string>())
                _avisoDetalheLinhas.Children.Add(new TextBlock
                {
                    Text = linha,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = ArtemisTheme.StatusErroTextoBrush,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 1, 0, 1),
                    Tag = "aviso-repetidos-linha"
                });
            // The explanation comes last, in body text color rather than red.
            if (!string.IsNullOrEmpty(explicacao))
                _avisoDetalheLinhas.Children.Add(new TextBlock
                {
                    Text = explicacao,
                    FontSize = 12,
                    Foreground = ArtemisTheme.TextoCorpoBrush,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0)
                });
        }

        /// <summary>Cor do token com a opacidade dada, num pincel congelado.</summary>
        static Brush _Alfa(Brush token, double opacidade)
        {
            var c = token as SolidColorBrush;
            // Non-solid brushes fall back to gray.
            var cor = c?.Color ?? Colors.Gray;
            // Example: opacity 0.45 gives alpha round(114.75) = 115. The brush is frozen so it is
            // immutable and can be shared between elements.
            var pincel = new SolidColorBrush(Color.FromArgb((byte)Math.Round(255.0 * opacidade), cor.R, cor.G, cor.B));
            pincel.Freeze();
            return pincel;
        }

        /// <summary>Linhas do aviso por família e grupos envolvidos, com os tipos repetidos; <paramref name="resumo"/> lista os grupos pelo nome do modelo, ou pelo rótulo quando nenhum modelo casa.</summary>
        internal static List<string> LinhasDoAviso(IDictionary<string, List<ModeloTagTubo>>? listas, IList<string[]>? rep, Func<string, string>? rotulo, out List<string> resumo)
        {
            var linhas = new List<string>();
            resumo = new List<string>();
            // With no repeats, both the lines and the summary come back empty.
            if (rep == null) return linhas;
            var ordem = new List<string>();
            var familia = new Dictionary<string, string>(StringComparer.Ordinal);
            var vistos = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            var explicacaoDaChave = new Dictionary<string, string>(StringComparer.Ordinal);
            var detalheDaChave = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var r in rep)
            {
                // Each entry holds a "family|type" key at r[0] and group ids after it; entries
                // with fewer than two items are skipped.
                if (r == null || r.Length < 2) continue;
                var chave0 = r[0] ?? "";
                // Splits at the first '|': "F|T" gives family F and type T, "A|B|C" gives A and
                // "B|C", and a key without '|' is all family with an empty type.
                var i = chave0.IndexOf('|');
                var fam = i >= 0 ? chave0.Substring(0, i) : chave0;
                var tipo = i >= 0 ? chave0.Substring(i + 1) : "";
                var naListagemMostrada = new List<string>();
                var rotuloLiteralGrupos = new List<string>();
                for (int k = 1; k < r.Length; k++)
                {
                    var id = r[k];
                    var rot = rotulo != null ? rotulo(id) : id;
                    List<ModeloTagTubo>? modelos;
                    var usouModelo = false;
                    // Every model of the group whose family-type pairs equal the key, ignoring
                    // case, adds "name (label)"; blank names show as "(sem nome)". Several
                    // matching models in one group each add an entry.
                    if (listas != null && id != null && listas.TryGetValue(id, out modelos) && modelos != null)
                    {
                        foreach (var m in modelos)
                        {
                            var bate = false;
                            foreach (var par in SessoesTagTubo.ParesFamiliaTipo(m))
                                if (string.Equals(par, chave0, StringComparison.OrdinalIgnoreCase)) { bate = true; break; }
                            if (bate)
                            {
                                var nomeModelo = string.IsNullOrWhiteSpace(m.Nome) ? "(sem nome)" : m.Nome.Trim();
                                naListagemMostrada.Add(nomeModelo + " (" + rot + ")");
                                rotuloLiteralGrupos.Add(nomeModelo);
                                usouModelo = true;
                            }
                        }
                    }
                    // A group with no matching model is listed by its label alone.
                    if (!usouModelo)
                    {
                        naListagemMostrada.Add(rot);
                        rotuloLiteralGrupos.Add(rot);
                    }
                }
                // Example: model X in group G1 and model Y in G2 give "X (G1) e Y (G2)".
                var linhaTagDoGrupo = string.Join(" e ", naListagemMostrada.ToArray());
                var chaveConcat = fam.Trim().ToUpperInvariant() + "\u0001" + linhaTagDoGrupo;
                if (!vistos.ContainsKey(chaveConcat))
                {
                    ordem.Add(chaveConcat);
                    detalheDaChave[chaveConcat] = linhaTagDoGrupo;
                    familia[chaveConcat] = fam;
                    vistos[chaveConcat] = new List<string>();
                    // The summary text joins the bare names, e.g. "X = Y"; the first occurrence of
                    // a merge key sets it.
                    explicacaoDaChave[chaveConcat] = string.Join(" = ", rotuloLiteralGrupos.ToArray());
                }
                // Types are collected once each with exact, case-sensitive comparison; an empty
                // type is not added.
                if (tipo.Length > 0 && !vistos[chaveConcat].Contains(tipo)) vistos[chaveConcat].Add(tipo);
            }
            foreach (var c in ordem)
            {
                var relacao = vistos[c];
                // Line format, e.g. "X (G1) e Y (G2) — F · T1 / T2"; without types there is no
                // suffix.
                linhas.Add(detalheDaChave[c] + " — " + familia[c] + (relacao.Count > 0 ? " · " + string.Join(" / ", relacao.ToArray()) : ""));
                // The summary is de-duplicated and keeps first-seen order.
                if (!resumo.Contains(explicacaoDaChave[c])) resumo.Add(explicacaoDaChave[c]);
            }
            return linhas;
        }

        /// <summary>Pares família e tipo que aparecem em mais de uma aba.</summary>
        internal List<string[]> _Repetidos()
        {
            // Compares the current _listas across the ids of the open tabs.
            return SessoesTagTubo.Repetidos(_listas, _IdsDasAbas());
        }

        /// <summary>Sincroniza a pílula com <c>_avisoRepetidos</c> na recompilação.</summary>
        internal void _AtualizarAvisoRepetidos()
        {
            if (_avisoRepetidos == null) return;
            var rep = _Repetidos();
            // Sem repetidos, o aviso do padrão aparece se houver.
            if (rep.Count == 0)
            {
                // The fixed-text notice shows only when _avisoPadraoD284 holds text; the label
                // shows that field, and the tooltip and detail add the constant text after it.
                if (!string.IsNullOrEmpty(_avisoPadraoD284))
                {
                    const string avisoPadraoD284 = "O padrão traz os modelos Acima / Centralizada / Abaixo / Fluxo Centralizado com a família “RaltaTix - Tubo em Planta” e as sessões Materiais e Comprimento. Ao salvar esta página o aviso não volta.";
                    _lblAvisoRepetidos!.Text = _avisoPadraoD284;
                    _avisoRepetidos.ToolTip = _avisoPadraoD284 + "\n\n" + avisoPadraoD284;
                    _PreencherDetalheAviso(new List<string> { _avisoPadraoD284 }, avisoPadraoD284);
                    _avisoRepetidos.Visibility = Visibility.Visible;
                    _MostrarDetalheAviso();
                    return;
                }
                // With nothing to show, the pill is hidden, and the following _MostrarDetalheAviso
                // call then closes any open popup.
                _avisoRepetidos.Visibility = Visibility.Collapsed;
                _avisoRepetidos.ToolTip = null;
                _MostrarDetalheAviso();
                return;
            }
            // Os grupos saem pelo modelo do catálogo; o que não casa nenhum modelo fica com o rótulo do grupo.
            List<string> resumoDosGrupos;
            var linhas = LinhasDoAviso(_listas, rep, _RotuloGrupo, out resumoDosGrupos);
            // When LinhasDoAviso produced no lines, each raw entry is formatted by _TextoRepetido
            // instead.
            if (linhas.Count == 0) foreach (var r in rep) linhas.Add(_TextoRepetido(r));
            var explicacao = "Na vista, a tag de um grupo conta como já lançada no outro.";
            // The label lists the summary with commas, or falls back to the first line when the
            // summary is empty.
            _lblAvisoRepetidos!.Text = "Família e tipo repetidos entre abas: " + (resumoDosGrupos.Count > 0 ? string.Join(", ", resumoDosGrupos.ToArray()) : linhas[0]);
            _avisoRepetidos.ToolTip = string.Join("\n", linhas.ToArray()) + "\n\n" + explicacao;
            _PreencherDetalheAviso(linhas, explicacao);
            _avisoRepetidos.Visibility = Visibility.Visible;
            _MostrarDetalheAviso();
        }

        /// <summary>Monta o rótulo de um repetido: "<c>fam · tipo</c> (A e B)"; sem tipo, só a família.</summary>
        string _TextoRepetido(string[] r)
        {
            var chave0 = r[0] ?? "";
            var i = chave0.IndexOf('|');
            var fam = i >= 0 ? chave0.Substring(0, i) : chave0;
            var tipo = i >= 0 ? chave0.Substring(i + 1) : "";
            var grupos = new List<string>();
            for (int k = 1; k < r.Length; k++) grupos.Add(_RotuloGrupo(r[k]));
            // Zero groups give an empty list, one gives its label, and more give "A, B e C", with
            // the last pair joined by " e ".
            var listagem = grupos.Count <= 1
                ? string.Join("", grupos.ToArray())
                : string.Join(", ", grupos.GetRange(0, grupos.Count - 1).ToArray()) + " e " + grupos[grupos.Count - 1];
            return fam + (tipo.Length > 0 ? " · " + tipo : "") + " (" + listagem + ")";
        }
    }
}
