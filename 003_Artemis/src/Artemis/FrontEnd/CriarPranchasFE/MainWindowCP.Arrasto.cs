/*
 * Draws sheet thumbnails for the list and runs two mouse drags on the assembly page: dragging a
 * card onto a zone of the sheet, and moving a view already placed on it. Both drags capture the
 * mouse on the pressed element and become real drags only after the pointer moves more than 4
 * pixels on an axis. List drags share the _arrasto* fields and a ghost on the overlay canvas,
 * while sheet moves share the _move* fields, snap candidates and guide lines, and neither starts
 * while the other runs. Releasing capture raises LostMouseCapture, whose handler resets the state.
 * _BuildPaginaMontar creates the overlay, the page and the dictionaries the other methods read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using System.Windows.Shapes;
using Microsoft.Win32;

using CriarPranchasEngine;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        /// <summary>
        /// Miniatura de uma prancha da lista: a FOLHA desenhada dentro da área útil
        /// do formato, com cada vista na sua zona — a mesma leitura do "Montar".
        /// </summary>
        FrameworkElement _MiniaturaDaPrancha(SheetGroup g, LayoutTemplate t, double w, double h)
        {
            // The shell is not hit-testable, so the thumbnail never takes clicks from the list
            // card that holds it. The layout drawing goes in first, and the views canvas is
            // stacked above it.
            var casca = new Grid { Width = w, Height = h, IsHitTestVisible = false, ClipToBounds = true };
            casca.Children.Add(MiniaturaDeLayout.Desenhar(t, w, h));
            if (t == null)
                return casca;

            // When the geometry is invalid, only the bare layout drawing is returned and no views
            // are placed.
            var geo = MiniaturaDeLayout.Calcular(t, w, h, 3);
            if (!geo.Valida)
                return casca;

            var vistas = new Canvas { Width = w, Height = h, IsHitTestVisible = false };
            // Each resolved zone-to-view assignment is drawn. Assignments whose zone id is not in
            // the template are skipped.
            foreach (var kv in _AtribuicoesResolvidas(g, t))
            {
                var zona = t.Regions.FirstOrDefault(x => x.Id == kv.Key);
                if (zona == null) continue;
                var v = kv.Value;
                PosicaoNaFolha? pos = null;
                // A stored position is used only when the group has positions, one exists for this
                // view's id, and it is valid. Otherwise null is passed and RectDaVista places the
                // view from the zone alone.
                if (g.Posicoes != null && g.Posicoes.TryGetValue(_IdDe(v), out var p) && p.Valida)
                    pos = p;
                var rc = MiniaturaDeLayout.RectDaVista(v.Papel, zona, pos, geo,
                    out bool tipo, out _);
                var cor = MiniaturaDeLayout.CorDoTipo(v.Type);

                // Preview bitmaps are used only when _RenderPrevias is set. When it is off, or
                // _BitmapDe returns null, a tinted rectangle is drawn instead.
                var bmp = _RenderPrevias ? _BitmapDe(v.PreviaCaminho) : null;
                FrameworkElement el;
                if (bmp != null)
                {
                    // Prévia real da vista dentro da caixa da vista — a mesma imagem
                    // do grelhador, não um desenho sintético.
                    var marco = new Border
                    {
                        Width = Math.Max(2, rc.Width), Height = Math.Max(2, rc.Height),
                        Background = Brushes.White,
                        BorderBrush = new SolidColorBrush(cor),
                        BorderThickness = new Thickness(PROPRIEDADES_TETO),
                    };
                    var img = new Image
                    {
                        Source = bmp,
                        Stretch = Stretch.Uniform,
                    };
                    // Fant scaling keeps a downscaled preview smooth instead of jagged.
                    RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.Fant);
                    marco.Child = img;
                    el = marco;
                }
                else
                {
                    // The fallback is filled with the type colour at alpha LOTE_PAPEL_MS and
                    // stroked in the full colour. Math.Max(2, …) keeps even tiny views at least
                    // 2×2 pixels, so they stay visible.
                    el = new Rectangle
                    {
                        Width = Math.Max(2, rc.Width), Height = Math.Max(2, rc.Height),
                        Fill = new SolidColorBrush(Color.FromArgb((byte)LOTE_PAPEL_MS, cor.R, cor.G, cor.B)),
                        Stroke = new SolidColorBrush(cor), StrokeThickness = PROPRIEDADES_TETO,
                    };
                }
                // Views for which RectDaVista reports false in tipo are drawn at opacity
                // ESCALA_IMAGEM_TIPO.
                if (!tipo) el.Opacity = ESCALA_IMAGEM_TIPO;
                // Coordinates are relative to the views canvas, which has the same size as the
                // shell.
                Canvas.SetLeft(el, rc.X);
                Canvas.SetTop(el, rc.Y);
                vistas.Children.Add(el);
            }
            casca.Children.Add(vistas);
            return casca;
        }

        // ═════════════════════════════════════════════════════════════════
        //  ARRASTO DO CARTÃO (lista → folha)
        // ═════════════════════════════════════════════════════════════════

        void _LigarArrasto(FrameworkElement el, PlaceableItem item, string zonaOrigem)
        {
            // The press only arms the drag. Nothing moves until MouseMove passes the 4-pixel
            // threshold.
            el.MouseLeftButtonDown += (s, e) =>
            {
                // The event is marked handled so that containers of the card do not react to the
                // same press.
                e.Handled = true;
                if (_EdicaoBloqueada()) return;
                // A second card cannot start while another card owns the drag.
                if (_arrastoFonte != null && _arrastoFonte != el) return;
                if (_moveEl != null) return;   // já há um movimento a decorrer nesta página

                _arrastoItem = item;
                _arrastoZonaOrigem = zonaOrigem;
                _arrastoFonte = el;
                _arrastando = false;
                // The start point is stored in page coordinates because the ghost lives on the
                // overlay, which spans the whole page.
                _arrastoInicio = e.GetPosition(_pageMontar);

                // Focus moves to the assembly canvas before the capture. Any exception thrown by
                // Focus is swallowed, so the drag still starts.
                try { _canvasMontar?.Focus(); } catch { }
                // Capturing keeps MouseMove and MouseLeftButtonUp arriving at this element even
                // when the pointer leaves it.
                el.CaptureMouse();
            };

            el.MouseMove += (s, e) =>
            {
                // Moves are ignored unless this element holds the capture and is the current drag
                // source.
                if (!el.IsMouseCaptured || _arrastoFonte != el) return;
                if (e.LeftButton != MouseButtonState.Pressed) return;

                Point pPagina = e.GetPosition(_pageMontar);
                if (!_arrastando)
                {
                    // Example: pressed at (100,100), a move to (103,104) is still a click, while a
                    // move to (105,100) starts the drag.
                    if (Math.Abs(pPagina.X - _arrastoInicio.X) <= 4
                        && Math.Abs(pPagina.Y - _arrastoInicio.Y) <= 4) return;
                    _arrastando = true;
                    el.Opacity = 0.45;
                    // At the threshold, the source card fades and the ghost is created, once per
                    // drag.
                    _CriarGhost(item);
                }

                // The ghost follows page coordinates, but zone hit-testing uses canvas
                // coordinates.
                _MoverGhost(pPagina, e.GetPosition(_canvasMontar), item);
            };

            el.MouseLeftButtonUp += (s, e) =>
            {
                if (!el.IsMouseCaptured || _arrastoFonte != el) return;
                e.Handled = true;
                // The drag flag and drop point are read before ReleaseMouseCapture. The release
                // triggers LostMouseCapture, which calls _LimparArrasto and clears _arrastando.
                bool arrastando = _arrastando;
                Point pCanvas = e.GetPosition(_canvasMontar);
                el.ReleaseMouseCapture();

                // A plain click on a list item does nothing; on a sheet card (zonaOrigem set) it
                // selects that zone.
                if (!arrastando)
                {
                    // Clique simples: no cartão da prancha, seleciona a zona.
                    if (zonaOrigem != null) _SelecionarZona(zonaOrigem);
                    return;
                }

                var tpl = _TemplateDoGrupo(_GrupoMontarAtual());
                // The drop zone is looked up under the release point, using the current group's
                // template and _geoMontar.
                var zona = MiniaturaDeLayout.ZonaEm(pCanvas, tpl, _geoMontar);
                _SoltarEm(item, zonaOrigem, zona, pCanvas);
            };
            // LostMouseCapture runs both after a normal release and when capture is taken away, so
            // the fade and the drag state are reset either way.
            el.LostMouseCapture += (s, e) =>
            {
                el.Opacity = 1;
                _LimparArrasto();
            };
        }

        void _CriarGhost(PlaceableItem item)
        {
            // Any earlier ghost is removed first, so only one exists at a time. Without the
            // overlay no ghost is drawn, but the drag still works.
            _RemoverGhost();
            if (_overlayMontar == null) return;

            // With a known paper size and valid geometry, the ghost has the real size: for
            // example, 100×50 mm at a scale of 2 gives 200×100 px. Otherwise a 140×90 placeholder
            // with a dashed border is used. Both sizes are then raised to at least M_S6 wide and
            // TITULO_RESERVADO_MM tall.
            bool tamOk = item.Papel.Conhecido && _geoMontar.Valida;
            _ghostW = tamOk ? item.Papel.LarguraMm * _geoMontar.Escala : 140.0;
            _ghostH = tamOk ? item.Papel.AlturaMm * _geoMontar.Escala : 90.0;
            _ghostW = Math.Max(M_S6, _ghostW);
            _ghostH = Math.Max(TITULO_RESERVADO_MM, _ghostH);

            var cor = MiniaturaDeLayout.CorDoTipo(item.Type);
            _ghost = new Grid
            {
                Width = _ghostW, Height = _ghostH,
                IsHitTestVisible = false, Opacity = 0.92,
            };
            _ghostBorda = new Rectangle
            {
                Fill = new SolidColorBrush(Color.FromArgb(70, cor.R, cor.G, cor.B)),
                Stroke = ArtemisTheme.BotaoPrimarioBrush, StrokeThickness = 1.6,
                RadiusX = 3, RadiusY = 3,
            };
            if (!tamOk)
                _ghostBorda.StrokeDashArray = new DoubleCollection { 4, 3 };
            _ghost.Children.Add(_ghostBorda);
            // The name is added only when the ghost is wider than 60 px and taller than M_S6. The
            // paper size line is added only when the real size is known.
            if (_ghostW > 60 && _ghostH > M_S6)
            {
                _ghost.Children.Add(new TextBlock
                {
                    Text = item.Name, FontSize = 10.5,
                    FontWeight = FontWeights.SemiBold, FontFamily = M_FONTE,
                    Foreground = ArtemisTheme.TextoTituloBrush,
                    Margin = new Thickness(6, 4, 6, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Top,
                    MaxWidth = Math.Max(1, _ghostW - 12),
                });
                if (tamOk)
                {
                    _ghost.Children.Add(new TextBlock
                    {
                        Text = item.Papel.ToString(), FontSize = 9.5,
                        FontFamily = M_FONTE, Foreground = ArtemisTheme.TextoDicaBrush,
                        Margin = new Thickness(6, 0, 6, 4),
                        VerticalAlignment = VerticalAlignment.Bottom,
                    });
                }
            }
            // The ghost is not hit-testable, so it never blocks the zone lookups made under the
            // pointer.
            _overlayMontar.Children.Add(_ghost);
        }

        /// <summary>
        /// O fantasma segue o rato com a dimensão REAL no papel. Com o rato sobre
        /// uma zona da folha, esta acende como alvo; a borda do fantasma fica
        /// vermelha quando a vista NÃO cabe nessa zona.
        /// </summary>
        void _MoverGhost(Point pPagina, Point pCanvas, PlaceableItem item)
        {
            if (_ghost != null)
            {
                // The ghost is centred on the pointer.
                Canvas.SetLeft(_ghost, pPagina.X - _ghostW / 2);
                Canvas.SetTop(_ghost, pPagina.Y - _ghostH / 2);
            }

            var tpl = _TemplateDoGrupo(_GrupoMontarAtual());
            var zona = MiniaturaDeLayout.ZonaEm(pCanvas, tpl, _geoMontar);
            string novoAlvo = zona?.Id;
            // Zones are repainted only when the target changes. The old zone gets state 0. The new
            // zone gets state 2 when TipoCasa accepts the item type for the zone type, and state 1
            // otherwise.
            if (novoAlvo != _zonaAcesa)
            {
                if (_zonaAcesa != null) _PintarZona(_zonaAcesa, 0);
                _zonaAcesa = novoAlvo;
                if (zona != null)
                    _PintarZona(zona.Id,
                        MiniaturaDeLayout.TipoCasa(item.Type, zona.RegionType) ? 2 : 1);
            }

            // The ghost border turns to the error colour and thickens when a known paper size does
            // not fit the hovered zone. Items of unknown size are never marked as not fitting.
            if (_ghostBorda != null)
            {
                bool naoCabe = false;
                if (zona != null && item.Papel.Conhecido)
                    naoCabe = !MiniaturaDeLayout.CabeNaZona(item.Papel, zona, _geoMontar,
                        out _, out _);
                _ghostBorda.Stroke = naoCabe
                    ? ArtemisTheme.StatusErroTextoBrush : ArtemisTheme.BotaoPrimarioBrush;
                _ghostBorda.StrokeThickness = naoCabe ? 2.2 : 1.6;
            }
        }

        void _RemoverGhost()
        {
            if (_ghost != null && _overlayMontar != null)
                _overlayMontar.Children.Remove(_ghost);
            // The fields are cleared even without an overlay, so later calls do not touch an
            // element that has been discarded.
            _ghost = null;
            _ghostBorda = null;
        }

        /// <summary>Pinta uma zona: 0 normal, 1 alvo do arrasto, 2 alvo do mesmo tipo.</summary>
        void _PintarZona(string regionId, int estado)
        {
            // A null or unknown region id is ignored.
            if (regionId == null || !_zonasPx.TryGetValue(regionId, out var z)) return;
            // The zone's Tag is expected to hold {fill, stroke, thickness} as an object array.
            // State 0 restores these, and when no such Tag exists the zone is left as it is.
            var salva = z.Tag as object[];
            if (estado == 0)
            {
                if (salva != null && salva.Length >= 3)
                {
                    z.Fill = salva[0] as Brush;
                    z.Stroke = salva[1] as Brush;
                    z.StrokeThickness = (double)salva[2];
                }
                return;
            }
            var tpl = _TemplateDoGrupo(_GrupoMontarAtual());
            var reg = tpl?.Regions.Find(x => x.Id == regionId);
            // The colour comes from the zone's region type, with "livre" used when the region is
            // not in the current template.
            var cor = MiniaturaDeLayout.CorDaZona(reg?.RegionType ?? "livre");
            // A same-type target gets alpha 90 and a 2.6 stroke; an ordinary target gets alpha 45
            // and a 1.8 stroke.
            z.Fill = new SolidColorBrush(Color.FromArgb(
                estado == 2 ? (byte)90 : (byte)45,
                cor.R, cor.G, cor.B));
            z.Stroke = ArtemisTheme.BotaoPrimarioBrush;
            z.StrokeThickness = estado == 2 ? 2.6 : 1.8;
        }

        void _SoltarEm(PlaceableItem item, string zonaOrigem, LayoutRegion zona, Point pCanvas)
        {
            if (zona == null)
            {
                // Fora das zonas mas dentro da folha: arrasto espúrio, nada muda.
                // Fora da folha: remove da prancha (volta à lista).
                bool dentroFolha = _geoMontar.Valida && _geoMontar.FolhaPx.Contains(pCanvas);
                // A list item dropped outside every zone is ignored. A sheet card dropped inside
                // the sheet but off the zones reselects its zone, and one dropped outside the
                // sheet leaves the sheet.
                if (zonaOrigem == null) return;
                if (dentroFolha) { _SelecionarZona(zonaOrigem); return; }
                _RemoverDaPrancha(zonaOrigem);
                return;
            }
            // Dropping on its own zone only selects that zone, so nothing is reassigned.
            if (zonaOrigem == zona.Id)
            {
                _SelecionarZona(zona.Id);
                return;
            }
            // Any other zone receives the item, along with the origin zone it came from.
            _ColocarNaZona(item, zona, zonaOrigem);
        }

        /// <summary>Termina o arrasto (acabado ou cancelado) e limpa o fantasma.</summary>
        void _LimparArrasto()
        {
            _RemoverGhost();
            if (_zonaAcesa != null)
            {
                _PintarZona(_zonaAcesa, 0);
                _zonaAcesa = null;
            }
            // After the reset, _arrastoFonte is null again, so the next MouseLeftButtonDown on any
            // card can start a drag.
            _arrastoItem = null;
            _arrastoZonaOrigem = null;
            _arrastoFonte = null;
            _arrastando = false;
        }

        /// <summary>
        /// Pega numa VISTA já colocada e arrasta-a dentro da prancha, com pré-visualização
        /// viva. Clique simples → seleciona a zona. Pode sair da folha (remove da prancha).
        /// </summary>
        void _LigarArrastoNaFolha(FrameworkElement el, PlaceableItem item, string regionId)
        {
            el.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                if (_EdicaoBloqueada()) return;
                // A second sheet view cannot start while another moves. No move starts while a
                // list card is being dragged either.
                if (_moveEl != null && _moveEl != el) return;
                if (_arrastoFonte != null) return;   // está a chegar um item da lista

                _moveEl = el;
                _moveItem = item;
                _moveRegiao = regionId;
                _movePega = e.GetPosition(_canvasMontar);
                // The starting rectangle is read from the element's Canvas Left/Top and its
                // Width/Height. A cancel restores it.
                _moveRect0 = new Rect(Canvas.GetLeft(el), Canvas.GetTop(el),
                    el.Width, el.Height);
                _moveRect = _moveRect0;
                _movendo = false;
                _moveCancelado = false;
                var b = el as Border;
                // The original border is saved so that the red "remove" highlight can be undone.
                // Elements that are not a Border fall back to a thickness of 1.
                _moveBorda0 = b?.BorderBrush;
                _moveEspessura0 = b != null ? b.BorderThickness.Left : 1;

                try { _canvasMontar?.Focus(); } catch { }
                el.CaptureMouse();
            };

            el.MouseMove += (s, e) =>
            {
                if (!el.IsMouseCaptured || _moveEl != el) return;
                if (e.LeftButton != MouseButtonState.Pressed) return;

                Point p = e.GetPosition(_canvasMontar);
                if (!_movendo)
                {
                    if (Math.Abs(p.X - _movePega.X) <= 4 && Math.Abs(p.Y - _movePega.Y) <= 4)
                        return;
                    _movendo = true;
                    // From here on, losing capture any way other than a clean MouseUp snaps the
                    // view back to _moveRect0. MouseLeftButtonUp clears this flag just before it
                    // releases the capture.
                    _moveCancelado = true;   // até chegar um MouseUp limpo, fica cancelado
                    // Snap candidates are computed once, when the move starts, not on every mouse
                    // move.
                    _PrepararCandidatos(item);
                    // The old z-index is kept for LostMouseCapture, and the ✕ marker is hidden
                    // while its view moves.
                    _moveZ0 = Panel.GetZIndex(el);
                    Panel.SetZIndex(el, 50);   // por cima de todas as outras vistas
                    if (_xSelecaoPx != null && el == _xSelecaoDe)
                        _xSelecaoPx.Visibility = Visibility.Collapsed;
                }

                // Example: a rect at (50,80) grabbed at (60,90), with the pointer now at (75,100),
                // moves to (65,90).
                Rect rc = new Rect(_moveRect0.X + (p.X - _movePega.X),
                    _moveRect0.Y + (p.Y - _movePega.Y), _moveRect0.Width, _moveRect0.Height);
                // Dentro da folha a vista fica presa aos limites da folha e encaixa nas
                // outras vistas e nas margens (Alt desliga o encaixe), com linhas-guia.
                Rect cand = rc;
                List<MiniaturaDeLayout.Guia> guias = null;
                // Being inside the sheet is judged by the pointer, not by the rectangle, so a view
                // can be dragged out by its handle point.
                bool dentroFolha = _geoMontar.Valida && _geoMontar.FolhaPx.Contains(p);
                if (dentroFolha)
                {
                    cand = MiniaturaDeLayout.DentroDaFolha(cand, _geoMontar);
                    if ((Keyboard.Modifiers & ModifierKeys.Alt) == 0)
                    {
                        // Snapping pulls the rect toward other views' edges and the sheet margins
                        // within _TolSnapPx, and returns guide lines for the edges it matched.
                        cand = MiniaturaDeLayout.Snap(cand, _candX, _candY,
                            _TolSnapPx(), out guias);
                        // O encaixe nunca empurra para FORA da folha — se o
                        // alinhamento o pedisse, força-se outra vez (sem guia).
                        Rect dentro = MiniaturaDeLayout.DentroDaFolha(cand, _geoMontar);
                        // If snapping pushed the rect past the sheet, it is clamped again and the
                        // guides are dropped, because they no longer describe the final position.
                        if (dentro != cand) { cand = dentro; guias = null; }
                    }
                }
                _moveRect = cand;
                _PosicionarElementoPx(el, cand);
                _DesenharGuias(guias);

                // Outside the sheet the view fades and gets a red border, showing that dropping it
                // there removes it.
                _PintarRemocao(el, !dentroFolha);
            };

            el.MouseLeftButtonUp += (s, e) =>
            {
                if (!el.IsMouseCaptured || _moveEl != el) return;
                e.Handled = true;
                bool arrastando = _movendo;
                Point pCanvas = e.GetPosition(_canvasMontar);
                // The drop rect is read before the release, because LostMouseCapture resets the
                // move state.
                Rect rcDrop = _moveRect;
                // Clearing the cancel flag before the release keeps the view where it was dropped
                // instead of restoring _moveRect0.
                _moveCancelado = false;
                el.ReleaseMouseCapture();

                if (!arrastando)
                {
                    _SelecionarZona(regionId);
                    return;
                }
                // A plain click selects the view's zone; a real drag hands the drop rect to
                // _SoltarMovida.
                _SoltarMovida(item, regionId, rcDrop, pCanvas);
            };
            el.LostMouseCapture += (s, e) =>
            {
                // Cleanup restores the guides, opacity, border, z-index and ✕ marker. A cancelled
                // move is also put back at its original rect. Every _move* field is then reset, so
                // the next press can begin.
                try { _guiasMontar?.Children.Clear(); } catch { }
                el.Opacity = 1;
                if (el is Border bd && _moveBorda0 != null)
                {
                    bd.BorderBrush = _moveBorda0;
                    bd.BorderThickness = new Thickness(_moveEspessura0);
                }
                try { Panel.SetZIndex(el, _moveZ0); } catch { }
                if (_moveCancelado)
                    _PosicionarElementoPx(el, _moveRect0);
                if (_xSelecaoPx != null && el == _xSelecaoDe)
                    _xSelecaoPx.Visibility = Visibility.Visible;
                _moveEl = null;
                _moveItem = null;
                _moveRegiao = null;
                _movendo = false;
                _moveCancelado = false;
                _candX = null;
                _candY = null;
                _moveBorda0 = null;
            };
        }

        /// <summary>Cancela um arrasto de vista a meio (Esc) — repõe na origem.</summary>
        void _CancelarMovimento()
        {
            if (_moveEl == null) return;
            // The flag is set before releasing, so the LostMouseCapture handler returns the view
            // to its starting rect.
            _moveCancelado = true;
            try { _moveEl.ReleaseMouseCapture(); } catch { }
        }

        /// <summary>
        /// Tolerância de snap, em pixéis: pelo menos 3 mm no papel, crescendo até
        /// 6 pixéis em escalas pequenas.
        /// </summary>
        double _TolSnapPx()
        {
            // Invalid geometry falls back to a scale of 1.
            double esc = _geoMontar.Valida ? _geoMontar.Escala : 1;
            // The result is the larger of 3 mm in pixels and the smaller of 6 px and ESCALA_MAX ×
            // scale. For example, at a scale of 4 the tolerance is at least 12 px.
            return Math.Max(3 * esc, Math.Min(6, ESCALA_MAX * esc));
        }

        /// <summary>
        /// Regista os ALINHAMENTOS-ALVO da vista que se arrasta: as outras vistas
        /// colocadas e as margens da folha.
        /// </summary>
        void _PrepararCandidatos(PlaceableItem item)
        {
            // The dragged view's own element is skipped by its id key, so it never snaps to
            // itself.
            long chave = _IdDe(item);
            var outras = new List<Rect>();
            if (_vistasPx != null)
                foreach (var kv in _vistasPx)
                {
                    if (kv.Key == chave) continue;
                    var el = kv.Value;
                    outras.Add(new Rect(Canvas.GetLeft(el), Canvas.GetTop(el),
                        el.Width, el.Height));
                }
            var tpl = _TemplateDoGrupo(_GrupoMontarAtual());
            // The template and geometry supply the margin candidates, and the other rects supply
            // the view edges. Both end up in _candX and _candY for Snap.
            MiniaturaDeLayout.CandidatosDeSnap(_geoMontar, tpl, outras, out _candX, out _candY);
        }

        /// <summary>Coloca o canto da vista em pixéis da página (e mantém o «✕»).</summary>
        void _PosicionarElementoPx(FrameworkElement el, Rect rc)
        {
            if (el == null) return;
            Canvas.SetLeft(el, rc.X);
            Canvas.SetTop(el, rc.Y);
            if (_xSelecaoPx != null && el == _xSelecaoDe)
            {
                // The ✕ marker follows only the view that owns the selection, sitting 9 px up and
                // to the right of its top-right corner.
                Canvas.SetLeft(_xSelecaoPx, rc.Right - 9);
                Canvas.SetTop(_xSelecaoPx, rc.Top - 9);
            }
        }

        /// <summary>
        /// Linhas-guia de alinhamento: tracejado em pixéis NÍTIDOS (meio pixel) sobre o
        /// limite exacto onde dois elementos encostam.
        /// </summary>
        void _DesenharGuias(List<MiniaturaDeLayout.Guia> guias)
        {
            if (_guiasMontar == null) return;
            // Old guides are always cleared first, so passing null simply erases them.
            _guiasMontar.Children.Clear();
            if (guias == null || !_geoMontar.Valida) return;
            var geo = _geoMontar;
            foreach (var g in guias)
            {
                // Rounding and adding 0.5 centres a 1-px line on a device pixel so it stays sharp.
                // For example, 120.3 becomes 120.5.
                double p = Math.Round(g.Px) + 0.5;
                var ln = new Line
                {
                    Stroke = ArtemisTheme.BotaoPrimarioBrush, StrokeThickness = 1,
                    StrokeDashArray = new DoubleCollection { 4, 3 },
                    IsHitTestVisible = false, SnapsToDevicePixels = true,
                };
                // Vertical guides span the sheet's full height from OY, and horizontal guides span
                // its full width from OX.
                if (g.Vertical)
                {
                    ln.X1 = p; ln.X2 = p;
                    ln.Y1 = geo.OY; ln.Y2 = geo.OY + geo.FolhaH;
                }
                else
                {
                    ln.Y1 = p; ln.Y2 = p;
                    ln.X1 = geo.OX; ln.X2 = geo.OX + geo.FolhaW;
                }
                _guiasMontar.Children.Add(ln);
            }
        }

        void _PintarRemocao(FrameworkElement el, bool fora)
        {
            // Only Border elements change border; other elements show removal by opacity alone.
            // Coming back inside the sheet restores the saved border.
            el.Opacity = fora ? 0.45 : 1;
            if (el is Border b)
            {
                if (fora)
                {
                    b.BorderBrush = ArtemisTheme.StatusErroTextoBrush;
                    b.BorderThickness = new Thickness(2);
                }
                else if (_moveBorda0 != null)
                {
                    b.BorderBrush = _moveBorda0;
                    b.BorderThickness = new Thickness(_moveEspessura0);
                }
            }
        }

        void _SoltarMovida(PlaceableItem item, string regionId, Rect rcPx, Point pCanvas)
        {
            var g = _GrupoMontarAtual();
            var tpl = _TemplateDoGrupo(g);
            // Whether the view leaves the sheet is judged by the pointer at release, matching the
            // highlight shown during the move.
            bool dentroFolha = _geoMontar.Valida && _geoMontar.FolhaPx.Contains(pCanvas);
            if (!dentroFolha)
            {
                _RemoverDaPrancha(regionId);
                return;
            }
            long chave = _IdDe(item);
            // The new position is saved before any change of zone, so it is recorded in both
            // cases.
            _GravarPosicao(g, chave, rcPx);
            // The target zone is the one under the rect's centre. For example, (40,60,100,50)
            // gives (90,85).
            var alvo = MiniaturaDeLayout.ZonaEm(new Point(rcPx.X + rcPx.Width / 2,
                rcPx.Y + rcPx.Height / 2), tpl, _geoMontar);
            // With no zone there, or the same zone, the view keeps its region, which is selected
            // and refreshed. Any other zone takes the view.
            if (alvo == null || alvo.Id == regionId)
            {
                _zonaSelecionada = regionId;
                _DepoisDeMudarPrancha();
                return;
            }
            _ColocarNaZona(item, alvo, regionId);
        }

        Grid _BuildPaginaMontar()
        {
            var page = new Grid { Margin = new Thickness(16, 12, 16, 0) };
            page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // The view-element and preview-bitmap caches are recreated on each build of the page.
            _vistasPx = new Dictionary<long, FrameworkElement>();
            _bitmapsPrevia = new Dictionary<string, BitmapImage>();
            _cardLayouts = _MontarCardLayouts();
            Grid.SetRow(_cardLayouts, 0);
            page.Children.Add(_cardLayouts);

            var tri = new Grid { Margin = new Thickness(0, 12, 0, 12) };
            tri.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(236) });
            tri.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The inspector column starts with zero width.
            _colInspetor = new ColumnDefinition { Width = new GridLength(0) };
            tri.ColumnDefinitions.Add(_colInspetor);

            var leftList = _MontarPainelVistas();
            Grid.SetColumn(leftList, 0);
            tri.Children.Add(leftList);

            var centro = _MontarCentro();
            Grid.SetColumn(centro, 1);
            tri.Children.Add(centro);

            _inspetor = _MontarInspetor();
            Grid.SetColumn(_inspetor, 2);
            tri.Children.Add(_inspetor);

            Grid.SetRow(tri, 1);
            page.Children.Add(tri);

            // The overlay spans both rows and is added last, so the drag ghost is drawn above
            // everything. It never takes input.
            _overlayMontar = new Canvas
            {
                Background = null,      // transparente ao clique
                IsHitTestVisible = false,
            };
            Grid.SetRow(_overlayMontar, 0);
            Grid.SetRowSpan(_overlayMontar, 2);
            page.Children.Add(_overlayMontar);

            _pageMontar = page;
            return page;
        }
    }
}
