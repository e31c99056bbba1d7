/*
 * Draws the selected board's editable sheet on the sheet canvas, then sizes, draws and wires each
 * view placed on it. A full redraw clears the canvas and recomputes the sheet geometry from the
 * board's layout template, or from a default built from the sheet size. It then stacks the white
 * sheet, the stamp image and the template regions, and, unless the sheet is still pending, the
 * loose images, layout content, views, links, selection and shapes. Redraws are skipped while any
 * drag or resize is active, and put off while a text box inside the canvas has focus; the deferred
 * flag is consumed later through the dispatcher. Each view box records itself in the id-to-element
 * map and wires the mouse handlers that start, move and drop a drag, plus the X and lock buttons
 * that edit the board and trigger a redraw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Artemis.FrontEnd.Shared;
using CriarPranchasEngine;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        /// <summary>O item de uma vista pelo id dela (nulo se sumiu)</summary>
        private PlaceableItem _ItemDaVista(long id)
        {
            // Linear search over every item. When the item list is null, an empty list stands in,
            // so the result is null rather than an exception. If several items share an id, the
            // first match wins.
            return (_allItems ?? new System.Collections.Generic.List<PlaceableItem>()).FirstOrDefault(i => _IdDe(i) == id);
        }

        /// <summary>O template da folha (o da prancha, ou um padrão quando ela não diz qual usa)</summary>
        private LayoutTemplate _TemplateDaFolha(PranchaTela p)
        {
            LayoutTemplate t = null;
            // Any exception from the layout manager is swallowed and leaves t null, so the
            // fallback below is used instead.
            try { if (!string.IsNullOrEmpty(p?.LayoutId)) t = _layoutManager?.GetTemplate(p.LayoutId); } catch { }
            if (t != null) return t;
            // Fallback template with zero margins and no regions, sized from the board's sheet.
            // When the board itself is null it is 841 x 594 mm.
            return new LayoutTemplate { Id = "", Name = "", LarguraMm = p?.FolhaWMm ?? 841, AlturaMm = p?.FolhaHMm ?? 594,
                MargemEsq = 0, MargemDir = 0, MargemSup = 0, MargemInf = 0, Regions = new System.Collections.Generic.List<LayoutRegion>() };
        }

        // --- A FOLHA EDITÁVEL: quadro geométrico, preenche a área, ajusta ao mudar

        private void _RenderFolhaDeFundo()
        {
            // enquanto se digita, o desenho não pode sair de baixo do texto
            if (System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.TextBox tb
                && _canvasFolha != null && tb.IsDescendantOf(_canvasFolha))
            {
                // Records the skipped redraw. Either _RenderAdiadoSeHouver or the next full redraw
                // consumes it.
                _renderAdiado = true;
                return;
            }
            _RenderFolha();
        }

        /// <summary>Redesenha no tempo certo quando alguma coisa adiou</summary>
        private void _RenderAdiadoSeHouver()
        {
            if (!_renderAdiado) return;
            (_Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher).BeginInvoke(new System.Action(() =>
            {
                // The flag is checked again inside the queued action because a full redraw in
                // between clears it and makes this a no-op. While the zoom is busy the flag stays
                // set, so a later call can still redraw.
                if (!_renderAdiado || _ZoomOcupado()) return;
                _RenderFolha();
            }), System.Array.Empty<object>());
        }

        /// <summary>Desenha a folha (o que o usuário via: editável e ao vivo)</summary>
        private void _RenderFolha()
        {
            // Snapshots the decode counter so the log reports only the decoding done during this
            // redraw.
            long _t = System.Diagnostics.Stopwatch.GetTimestamp(); double _dec0 = _decodeMs;
            try { _RenderFolhaMiolo(); }
            finally
            {
                // Runs in finally, so the timing mark is recorded even when the redraw throws.
                _FluidezMarcar("render-folha", _t);
                double ms = _MsDe(System.Diagnostics.Stopwatch.GetTimestamp() - _t);
                // Only redraws taking 100 ms or more write a line, for example "render-folha
                // decode=70 ms de 130" when 70 of the 130 ms went to decoding.
                if (ms >= 100) _FluidezLinha("render-folha decode=" + (long)(_decodeMs - _dec0) + " ms de " + (long)ms);
            }
        }

        private void _RenderFolhaMiolo()
        {
            if (_canvasFolha is null) return;
            // no meio de um arraste o quadro não é reconstruído por baixo
            if (_arrFolhaEl != null || _arrTitEl != null || _arrImgEl != null || _alcaAtiva || _colAtiva || _escAtiva || _detArr) return;
            // These cached references point at elements that the Clear below removes, so they are
            // dropped first.
            _tabDestaque = null;
            _tabEtiqueta = null;
            _tabLista = null;
            _tabTitulo = null;
            // destaques ficam nos QUADROS desenhados agora: a caixa do editor reativo vai junto
            // com a folha que se desenha do zero, e o mouse sairia de qualquer jeito daqui
            _hoverMoldura = null;
            _hoverFolhaDe = null;
            // Clearing the flag here turns any already queued deferred redraw into a no-op.
            _renderAdiado = false;
            _canvasFolha.Children.Clear();
            // It is re-added right after the Clear, so a redraw never detaches the text editor
            // from the canvas.
            if (_caixaTextoFolha != null) _canvasFolha.Children.Add(_caixaTextoFolha);   // a caixa do texto mora aqui
            _LimparLinhaDeAvisos();
            _vistasFolhaPx ??= new Dictionary<long, FrameworkElement>();
            // The view map is emptied before the early returns, so it never keeps entries from a
            // previous draw. It is refilled by _DesenharVistaNaFolha.
            _vistasFolhaPx.Clear();

            // While this counter is positive, each redraw decrements it and throws after the
            // canvas has already been cleared; the timing in _RenderFolha still runs.
            if (_rigLancarNoRender > 0) { _rigLancarNoRender--; throw new System.InvalidOperationException("ponto de teste: o redesenho falhou"); }
            PranchaTela p = _edicao?.Prancha(_chaveSel);
            // A deleted board is handled like no board: both labels are blanked and nothing is
            // drawn on the cleared canvas.
            if (p != null && p.Apagada) p = null;
            double cw = _canvasFolha.ActualWidth, ch = _canvasFolha.ActualHeight;
            if (p == null) { _lblInfoFolha.Text = ""; _lblVistasFolha.Text = ""; return; }

            // Below 40 px in either dimension the geometry and all drawing are skipped, but the
            // info labels below are still updated.
            if (cw >= 40 && ch >= 40)
            {
                var t = _TemplateDaFolha(p);
                // The fitted geometry passes through the zoom before use; every element drawn
                // below takes its position and scale from _geoFolha.
                _geoFolha = _ComZoom(MiniaturaDeLayout.Calcular(t, cw, ch, 8, p.FolhaWMm, p.FolhaHMm));
                _zoomFila?.Clear(); // vidro novo: os pedidos do vidro velho não completam aqui
                // Reset so that the zoom only holds a stamp image when one is actually drawn in
                // this pass.
                _zoomImgCarimbo = null;
                _ZoomAtualizarRotulo();
                if (_geoFolha.Valida)
                {
                    var folha = new Border { Width = _geoFolha.FolhaW, Height = _geoFolha.FolhaH, Background = Brushes.White,
                        BorderBrush = ArtemisTheme.TextoDicaBrush, BorderThickness = new System.Windows.Thickness(1) };
                    Canvas.SetLeft(folha, _geoFolha.OX); Canvas.SetTop(folha, _geoFolha.OY);
                    // Not hit-testable, so clicks pass through to the canvas and to the elements
                    // placed over the sheet.
                    folha.IsHitTestVisible = false;
                    _canvasFolha.Children.Add(folha);

                    // o carimbo da prancha na área dele: o carimbo da prancha, ou o de outra emprestado
                    string _dono; string cf = _CaminhoDoCarimboDaPrancha(p, out _dono);
                    // The stamp path may belong to another board; _dono receives that board's
                    // name, which is kept for the borrowed-stamp note in the info label.
                    BitmapSource cIm = _Imagem(cf, _DegrauDaFolha(cf, _geoFolha.FolhaW, -1L, true, true));
                    _carimboEmprestadoDe = _dono;
                    if (cIm != null)
                    {
                        var img = new System.Windows.Controls.Image { Source = cIm, Stretch = System.Windows.Media.Stretch.Fill,
                            Width = _geoFolha.FolhaW, Height = _geoFolha.FolhaH };
                        img.IsHitTestVisible = false;
                        System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);
                        _zoomImgCarimbo = img;   // o zoom amplia esta figura no lugar, sem refazer a folha
                        Canvas.SetLeft(img, _geoFolha.OX); Canvas.SetTop(img, _geoFolha.OY);
                        _canvasFolha.Children.Add(img);
                    }

                    // a área útil e as colunas do layout
                    foreach (LayoutRegion rg in t.Regions)
                    {
                        // Regions of type "divisor" are never drawn on the sheet.
                        if (rg.RegionType == "divisor")
                            continue;
                        var el = MiniaturaDeLayout.DesenharRegiao(_canvasFolha, rg, _geoFolha, true, false);
                        el.IsHitTestVisible = false;
                    }

                    // aonde cada área do carimbo foi parar (o bloco de texto, a lista de revisões...)
                    _titulosFolhaPx ??= new Dictionary<long, FrameworkElement>();
                    // Both title maps are reset before the pending check, so a pending sheet
                    // leaves them empty.
                    _titulosFolhaPx.Clear();
                    _titulosAproximados ??= new System.Collections.Generic.HashSet<long>();
                    _titulosAproximados.Clear();
                    // a folha que ainda espera o desenho só leva a casca da marca
                    if (_FolhaPendente(p))
                    {
                        // A pending sheet returns here, before the labels at the end of the
                        // method, so the info and view labels keep their previous text.
                        _DesenharHexagonoDaFolha();
                        _ZoomIniciarMelhoria();
                        return;
                    }
                    else
                    {
                        // Draw order sets the stacking order on the canvas: later calls land above
                        // earlier ones unless a ZIndex is set.
                        _DesenharImagensSoltas(p);
                        _DesenharConteudoDoLayout(p);
                        // as vistas só nas posições já gravadas
                        foreach (var v in p.Vistas) _DesenharVistaNaFolha(p, v);
                        _ZerarPontosDeBorda();
                        _DesenharElos(p);
                        // The selected view sets _circulosDoSelecionado while it is drawn above,
                        // so this check sees the current pass's selection. The circles are drawn
                        // only outside link mode, when they are not hidden and when the board has
                        // one. The field is then cleared.
                        if (!_eloModo && _circulosDoSelecionado != null && _circulosDoSelecionado != _circulosEscondidos
                            && _TemCirculoDeAssociar(p, _circulosDoSelecionado))
                            _DesenharCirculosDeAssociar(p, _circulosDoSelecionado, true);
                        _circulosDoSelecionado = null;
                        _DesenharSelecaoDoCarimbo(p);
                        _DesenharElementosNaFolha(p);
                        _DesenharEdicaoInterna(p);
                        _DesenharCamadaDeFormas(p);
                        if (_popupTitulo != null) _PosicionarPopupTitulo();
                        _ZoomIniciarMelhoria();
                    }
                }
            }

            // The sheet size is shown in whole millimetres with invariant culture, for example
            // "841 x 594 mm". An estimated marker and the borrowed-stamp note are appended when
            // they apply.
            _lblInfoFolha.Text = (string.IsNullOrEmpty(p.CarimboNome) ? "" : "") + p.FolhaWMm.ToString("0", CultureInfo.InvariantCulture) + " x " + p.FolhaHMm.ToString("0", CultureInfo.InvariantCulture) + " mm"
                + (p.FolhaEstimada ? " (estimada)" : "") + "  ·  vistas nas posições gravadas na prancha  ·  arraste para mover"
                + (string.IsNullOrEmpty(_carimboEmprestadoDe) ? "" : "  ·  carimbo da prancha " + _carimboEmprestadoDe + ": número e nome mudam ao gravar");

            int soltas = _VistasForaDaFolha(p).Count;
            // Counts only the views on the sheet; for example, 5 views with 2 outside give "Vistas
            // nesta prancha: 3 · 2 fora da folha".
            _lblVistasFolha.Text = "Vistas nesta prancha: " + (p.Vistas.Count - soltas) + (soltas > 0 ? " · " + soltas + " fora da folha" : "");
        }

        private void _TamanhoNaFolha(VistaNaFolha v, PlaceableItem it, out double w, out double h)
        {
            // The final size is the base size times the view's scale factor; for example, a base
            // of 100 x 60 mm with a factor of 1.5 gives 150 x 90 mm.
            _TamanhoBaseNaFolha(v, it, out w, out h);
            double f = _FatorDaVista(v);
            w *= f;
            h *= f;
        }

        private void _TamanhoBaseNaFolha(VistaNaFolha v, PlaceableItem it, out double w, out double h)
        {
            // Starts from the stored size plus the column deltas. Each fallback below runs only
            // while the width or the height is still 0.5 mm or less.
            w = v.WMm + _DeltaColunas(v);
            h = v.HMm + _DeltaAlturaColunas(v);
            TabelaPrevia _t = null;
            if (w <= 0.5 || h <= 0.5)
            {
                // First fallback, for a table whose paper is unknown and which has a preview: 180
                // mm wide, with the height taken from the image aspect. For example, 1000 x 500 px
                // gives 180 x 90 mm.
                if (it != null && _EhTabela(it) && !it.Papel.Conhecido && !string.IsNullOrEmpty(it.PreviaCaminho))
                {
                    BitmapSource pi = _Imagem(it.PreviaCaminho, IMG_MEDIA);
                    if (pi != null && pi.PixelWidth > 0)
                    {
                        w = 180;
                        h = 180.0 * pi.PixelHeight / pi.PixelWidth;
                        return;
                    }
                }
            }
            if (w <= 0.5 || h <= 0.5)
            {
                if (it != null && _EhTabela(it) && _tabelasTela != null && _tabelasTela.TryGetValue(_IdDe(it), out _t))
                {
                    // The column count is the longest row across header and body, and at least 1;
                    // no rows at all also yields 1. The height is 5.5 mm per row, so 1 header row
                    // and 9 body rows give 55 mm.
                    int nCols = Math.Max(1, (_t.Cabecalho.Concat(_t.Linhas)).Select(l => l.Length).DefaultIfEmpty(1).Max());
                    w = nCols * VIGIA_PASSO_MS;
                    h = (_t.Cabecalho.Count + _t.Linhas.Count) * 5.5;
                    return;
                }
            }
            if (w <= 0.5 || h <= 0.5)
            {
                // Next fallback: the item's known paper size. If either of its dimensions is still
                // 0.5 mm or less, the last default applies.
                if (it != null && it.Papel.Conhecido)
                {
                    w = it.Papel.LarguraMm;
                    h = it.Papel.AlturaMm;
                }
            }
            if (w <= 0.5 || h <= 0.5)
            {
                // Last resort: a 180 mm width with the minimum title constant as the height.
                w = 180;
                h = TITULO_MIN_PX;
            }
        }

        private double _XDaLinhaDeBotoes(Rect rc)
        {
            // Boxes narrower than 90 px place the buttons 44 px past their right edge, wider ones
            // 9 px inside it. The result is capped at 20 px before the canvas edge and at the
            // sheet's right edge minus the chip radius. The floor of 50 is applied last, so it
            // wins whenever the caps fall below it.
            double x = rc.Width < 90 ? rc.Right + 44 : rc.Right - 9;
            return Math.Max(50, Math.Min(x, Math.Min(_canvasFolha.ActualWidth - 20, _geoFolha.OX + _geoFolha.FolhaW - M_RAIO_CHIP)));
        }
        private double _YDaLinhaDeBotoes(Rect rc)
        {
            // Narrow or short boxes lift the row 26 px above their top, others 9 px. The row never
            // goes above 4 px over the sheet top, nor above y = 2 on the canvas.
            double y = rc.Width < 90 || rc.Height < 60 ? rc.Top - 26 : rc.Top - 9;
            return Math.Max(2, Math.Max(y, _geoFolha.OY - 4));
        }

        /// <summary>Desenha uma vista na posição da folha (com o tamanho do item); clicar, arrastar e tirar</summary>
        private void _DesenharVistaNaFolha(PranchaTela p, VistaNaFolha v)
        {
            // The item can be null when it no longer exists; the code below falls back to the
            // view's stored name and a gray colour.
            PlaceableItem it = _ItemDaVista(v.VistaId);
            _TamanhoNaFolha(v, it, out double wMm, out double hMm);
            // Converts millimetres to pixels with the geometry scale, floored at ESCALA_MAX in
            // each dimension.
            double w = Math.Max(ESCALA_MAX, wMm * _geoFolha.Escala), h = Math.Max(ESCALA_MAX, hMm * _geoFolha.Escala);
            Rect rc = MiniaturaDeLayout.RetanguloPorPosicao(new PosicaoNaFolha { XMm = v.XMm, YMm = v.YMm, FolhaWMm = p.FolhaWMm, FolhaHMm = p.FolhaHMm }, w, h, _geoFolha);
            if (v.EhTabela)
            {
                // For tables, the rectangle is shifted by half the column deltas, converted to
                // pixels.
                rc.X += (_DeltaColunas(v) * _geoFolha.Escala) / 2;
                rc.Y += (_DeltaAlturaColunas(v) * _geoFolha.Escala) / 2;
            }
            bool sel = v.VistaId == _vistaSelFolha;
            // a tela do item, no degrau que cabe no vidro
            bool noVidro = rc.IntersectsWith(new Rect(0, 0, _canvasFolha.ActualWidth, _canvasFolha.ActualHeight));
            // Image priority: for tables, the column image replaces the preview; for other views,
            // the detail image replaces it. Previews are loaded only when preview rendering is on.
            BitmapSource prIm = it != null && _RenderPrevias ? _BitmapSemBranco(it.PreviaCaminho, _DegrauDaFolha(it.PreviaCaminho, rc.Width, v.VistaId, false, noVidro)) : null;
            BitmapSource tIm = v.EhTabela ? _ImagemRealDasColunas(v, rc.Width, noVidro) : null;
            if (tIm != null)
            {
                prIm = tIm;
            }
            BitmapSource dIm = v.EhTabela ? null : _ImagemRealDoDetalhe(v, it, rc.Width, noVidro);
            if (dIm != null)
            {
                prIm = dIm;
            }
            string nome = it?.Name ?? (string.IsNullOrEmpty(v.Nome) ? "Vista " + v.VistaId : v.Nome);
            Color cor = it != null ? MiniaturaDeLayout.CorDoTipo(it.Type) : Colors.Gray;
            // With an image the background is transparent; without one it is near-opaque white.
            // The border uses the primary colour when selected, is transparent in no-outline mode,
            // and uses the item-type colour otherwise.
            var box = new Border { Width = rc.Width, Height = rc.Height, Background = prIm is not null ? Brushes.Transparent : new SolidColorBrush(Color.FromArgb(235, 255, 255, 255)), BorderBrush = sel ? (Brush)ArtemisTheme.BotaoPrimarioBrush : _semContornosFolha ? Brushes.Transparent : new SolidColorBrush(cor), BorderThickness = new System.Windows.Thickness(sel ? 2 : 1), Cursor = v.VistaTravada ? System.Windows.Input.Cursors.Arrow : System.Windows.Input.Cursors.SizeAll, ToolTip = nome + (v.VistaTravada ? "\nVista travada" : sel && (v.EhTabela || _EhTabela(it)) ? "\nA largura da tabela vem das colunas: arraste a divisa de cada uma" : ""), ClipToBounds = true };
            TabelaPrevia _tb = null;
            // The captured table grid is looked up only when there is no image at all.
            if (prIm is null && it != null && _EhTabela(it) && _tabelasTela != null) _tabelasTela.TryGetValue(_IdDe(it), out _tb);
            if (prIm != null)
            {
                var img = new System.Windows.Controls.Image { Source = prIm, Stretch = System.Windows.Media.Stretch.Fill };
                img.IsHitTestVisible = false;
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);
                box.Child = img;
                if (tIm != null)
                {
                    // colada no topo e na esquerda: quando o cabeçalho mora no arquivo ele é
                    // desenhado ACIMA do corpo, fora da grade, e não pode flutuar no meio da folha
                    img.Tag = "tabela-real";
                    img.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    img.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                }
                else if (v.EhTabela)
                {
                    // a imagem única da tabela ainda não veio por colunas: vai em faixas
                    _FatiarTabelaPendente(v, box, prIm, rc);
                }
            }
            else if (_tb != null)
            {
                // enquanto a imagem real não chega, a tabela capturada aparece logo como grade simples
                box.Background = Brushes.White;
                var v0 = new System.Windows.Controls.Viewbox { Stretch = System.Windows.Media.Stretch.Fill, VerticalAlignment = System.Windows.VerticalAlignment.Top, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
                v0.IsHitTestVisible = false;
                v0.Child = _GradeSimplesDaTabela(_tb, 40);
                box.Child = v0;
            }
            else
            {
                // Last fallback content: the type icon beside the wrapped, ellipsized name, in a
                // two-column grid.
                var sp = new Grid { Margin = new System.Windows.Thickness(5, 3, 5, 3) };
                sp.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
                sp.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
                var pato = _IconePath(it != null ? MiniaturaDeLayout.IconePara(it.Type) : ICONE_FOLHA, new SolidColorBrush(cor), M_RAIO_CHIP, 1.3);
                pato.VerticalAlignment = System.Windows.VerticalAlignment.Top; pato.Margin = new System.Windows.Thickness(0, 0, 4, 0);
                Grid.SetColumn(pato, 0);
                sp.Children.Add(pato);
                var tb = new System.Windows.Controls.TextBlock { Text = nome, FontSize = 9.5, FontFamily = M_FONTE, Foreground = _TintaSobrePapel(), TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis };
                Grid.SetColumn(tb, 1);
                sp.Children.Add(tb);
                box.Child = sp;
            }
            // Compares the sizes in millimetres against the sheet's size in millimetres, not the
            // pixel rectangle.
            if (wMm > p.FolhaWMm || hMm > p.FolhaHMm)
            {
                // a caixa não cabe: o contorno vai para uma camada própria e só a parte com desenho é clicável
                Rect cABerto = _ParteComDesenho(it, rc);   // a caixa de recorte não pode comer tela quase em branco
                // The content moves into a layered grid, with a transparent border over the drawn
                // part that takes the clicks and carries the cursor, and an outline rectangle
                // copying the box's border. The box loses its border, background and cursor; with
                // a null background its empty area no longer catches clicks.
                var filho = box.Child;
                box.Child = null;
                var camadaVista = new Grid();
                if (filho != null) camadaVista.Children.Add(filho);
                var clip = new Canvas();
                var corte = new Border { Width = cABerto.Width, Height = cABerto.Height, Background = Brushes.Transparent,
                    Tag = "parte-com-desenho", Cursor = box.Cursor };
                Canvas.SetLeft(corte, cABerto.X); Canvas.SetTop(corte, cABerto.Y);
                clip.Children.Add(corte);
                camadaVista.Children.Add(clip);
                var aberto = new System.Windows.Shapes.Rectangle { Stroke = box.BorderBrush,
                    StrokeThickness = box.BorderThickness.Left, IsHitTestVisible = false };
                camadaVista.Children.Add(aberto);
                box.BorderThickness = new System.Windows.Thickness(0);
                box.Background = null;
                box.Child = camadaVista;
                box.Cursor = null;
                // The warning is shown only for the selected view.
                if (sel) _AvisoNaLinha("Caixa maior que a folha: anotação fora do recorte", "aviso-caixa");
            }
            Canvas.SetLeft(box, rc.X); Canvas.SetTop(box, rc.Y);
            // The selected view stacks above the others: 20 against 10.
            Panel.SetZIndex(box, sel ? 20 : 10);
            _canvasFolha.Children.Add(box);
            // The element is registered under the view id; a later view with the same id
            // overwrites the entry.
            _vistasFolhaPx[v.VistaId] = box;
            if (_VistaCarregando(p, v, it, prIm is not null || _tb is not null))
                _DesenharHexagonoDaVista(rc);     // a marca de carregando, até a vista ficar pronta

            // a vista saiu da folha: um aviso sobre ela
            if (_VistaForaDaFolha(p, v))
                _DesenharAvisoDeFora(p, v, it, rc);

            _DesenharRecorteDaVista(p, v, it, box, rc, sel);

            // a tabela: cada coluna tem uma divisa arrastável (só a vista selecionada)
            _DesenharColunasDaTabela(p, v, box, rc, sel);

            _DesenharAlcasDeEscala(p, v, it, box, rc, sel);
            _DesenharFaixaDosTextos(v, it, rc, sel);
            _DesenharAvisoDeCaber(p, v, it, rc, sel);
            _DesenharAvisoDoDetalhe(v, it, rc);

            _DesenharTituloDaVista(p, v, it, rc);

            long id = v.VistaId;
            box.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                // Order of checks: a ctrl-click on a link comes first, then a double-click that
                // enters internal editing, and only otherwise is the mouse captured and a drag
                // started.
                if (_EloCtrlClique(_ChaveDaVista(id))) return;   // ctrl+clique: sublinhar o vínculo
                // duplo clique entra na edição interna: o que se move passa a ser a PEÇA
                if (e.ClickCount >= 2 && _EntrarEdicaoInterna(id)) return;
                box.CaptureMouse();
                _IniciarArrasteNaFolha(box, id, _PosMouse(e, _canvasFolha));
            };
            // Moves act only while this box is the current drag element and still holds the
            // capture.
            box.MouseMove += (s, e) => { if (ReferenceEquals(_arrFolhaEl, box) && box.IsMouseCaptured) _MoverArrasteNaFolha(_PosMouse(e, _canvasFolha)); };
            box.MouseLeftButtonUp += (s, e) =>
            {
                // Ignores releases that did not start a drag on this box.
                if (!ReferenceEquals(_arrFolhaEl, box)) return;
                e.Handled = true;
                _SoltarArrasteNaFolha();
                box.ReleaseMouseCapture();
            };
            box.LostMouseCapture += (s, e) =>
            {
                // Handles capture lost while this box is still the drag element. The full redraw
                // rebuilds the box at its stored position.
                if (!ReferenceEquals(_arrFolhaEl, box)) return;
                _arrFolhaEl = null;
                _arrFolhaAtivo = false;
                _RenderFolha(); // desfaz o arraste ao vivo (soltar fora da folha)
            };

            // The X button is shown only for a selected view that is not locked.
            if (sel && !v.VistaTravada)
            {
                var xBtn = new Border { Width = TITULO_RESERVADO_MM, Height = TITULO_RESERVADO_MM, CornerRadius = new System.Windows.CornerRadius(9),
                    Background = ArtemisTheme.FundoCardBrush, BorderBrush = ArtemisTheme.BotaoPrimarioBrush, BorderThickness = new System.Windows.Thickness(ZOOM_PASSO),
                    Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Tirar da prancha" };
                var xPat = _IconePath(ICONE_X, ArtemisTheme.BotaoPrimarioBrush, 16, 1.6);
                xPat.Margin = new System.Windows.Thickness(-1.2);
                xBtn.Child = xPat;
                xBtn.MouseLeftButtonDown += (s, e) => { e.Handled = true; _TirarVistaDaFolha(id); };
                Canvas.SetLeft(xBtn, _XDaLinhaDeBotoes(rc));
                Canvas.SetTop(xBtn, _YDaLinhaDeBotoes(rc));
                Panel.SetZIndex(xBtn, VIGIA_PASSO_MS);
                _canvasFolha.Children.Add(xBtn);
            }
            if (sel || v.VistaTravada)
            {
                // trava: a vista fica no lugar; o cadeado aberto convida a travar
                var lockBtn = new Border { Width = TITULO_RESERVADO_MM, Height = TITULO_RESERVADO_MM, CornerRadius = new System.Windows.CornerRadius(9),
                    Background = ArtemisTheme.FundoCardBrush, BorderBrush = ArtemisTheme.BotaoPrimarioBrush, BorderThickness = new System.Windows.Thickness(ZOOM_PASSO),
                    Cursor = System.Windows.Input.Cursors.Hand, ToolTip = v.VistaTravada ? "Vista travada: clique para destravar" : "Travar a vista",
                    Tag = "cadeado-vista:" + id };
                var lkPat = _IconePath(v.VistaTravada ? ICONE_CADEADO : ICONE_CADEADO_ABERTO, ArtemisTheme.BotaoPrimarioBrush, 16, 1.3);
                lkPat.Margin = new System.Windows.Thickness(-0.2, -0.6, 0, 0);
                lockBtn.Child = lkPat;
                // Toggles the lock using the state captured at draw time. The redraw after the
                // edit rebuilds the buttons with the new state.
                lockBtn.MouseLeftButtonDown += (s, e) => { e.Handled = true; _edicao.TravarVista(_chaveSel, id, !v.VistaTravada); _DepoisDeEditar(false, true); };
                // When the view is selected, the lock sits 22 px left of the X and the link button
                // sits 44 px left of it; a locked view that is not selected shows only the lock,
                // at the X position.
                Canvas.SetLeft(lockBtn, _XDaLinhaDeBotoes(rc) - (sel ? 22 : 0));
                Canvas.SetTop(lockBtn, _YDaLinhaDeBotoes(rc));
                Panel.SetZIndex(lockBtn, VIGIA_PASSO_MS);
                _canvasFolha.Children.Add(lockBtn);
                if (sel && !v.VistaTravada)
                {
                    // o elo só aparece na vista selecionada
                    _DesenharBotaoElo(p, _ChaveDaVista(id), _XDaLinhaDeBotoes(rc) - 44, _YDaLinhaDeBotoes(rc));
                    // Remembered so that the pass drawing this board shows this view's association
                    // circles after all views are drawn.
                    _circulosDoSelecionado = _ChaveDaVista(id);
                }
                if (sel && !_EhTabela(it) && !v.EhTabela)
                {
                    // a etiqueta do título da vista selecionada
                    _DesenharEtiquetaDoTitulo(v, rc);
                }
            }
        }

        private Point _PosMouse(System.Windows.Input.MouseEventArgs e,
            System.Windows.IInputElement rel)   // o teste injeta o ponto do cursor no LUGAR da pista; na UI é o GetPosition de sempre
        {
            // When the injected position function is set, it replaces the event position, so
            // pointer points can be supplied without a real mouse.
            return _rigPos != null ? _rigPos(rel) : e.GetPosition(rel);
        }

        private double _TituloDxDaEscala(VistaNaFolha v, PlaceableItem it)
        {
            // Offsets the title by half of the growth from scaling, with the opposite sign. For
            // example, a base width of 100 and a factor of 1.2 give -(120 - 100) / 2 = -10. A
            // factor within 0.0005 of 1 gives 0.
            double f = _FatorDaVista(v);
            if (Math.Abs(f - 1d) < 0.0005)
            {
                return 0d;
            }
            _TamanhoBaseNaFolha(v, it, out double w, out _);
            return -((w * f) - w) / 2d;
        }

        private double _TituloDyDaEscala(VistaNaFolha v, PlaceableItem it)
        {
            // Same rule for the height; for example, a base height of 60 with a factor of 0.5
            // gives -(30 - 60) / 2 = +15.
            double f = _FatorDaVista(v);
            if (Math.Abs(f - 1d) < 0.0005)
            {
                return 0d;
            }
            _TamanhoBaseNaFolha(v, it, out _, out double h);
            return -((h * f) - h) / 2d;
        }
    }
}
