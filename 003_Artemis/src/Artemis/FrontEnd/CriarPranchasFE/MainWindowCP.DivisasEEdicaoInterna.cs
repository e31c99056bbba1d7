/*
 * Lets the user resize the side columns of a three-column page with draggable dividers, and edit
 * the internal elements of a detail view directly on the sheet canvas. Each divider's mouse
 * handlers fill the shared drag fields (_divAtiva, _divPega, _divW0 and so on) and call
 * _MoverDivisa, which clamps the widths and hands them to _AplicarLarguras. Widths are saved only
 * after a drag that actually moved or after a double-click reset. For detail editing, content
 * comes from _ConteudoInternoDe, which reads synchronously, or from _LerInternoPelaFila, which
 * queues the read. _EntrarEdicaoInterna then sets the _det* state and zoom, and
 * _DesenharEdicaoInterna builds the overlay whose element borders route presses and drags to
 * _DetApertar and _DetMover.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Artemis.Acesso;
using Artemis.FrontEnd.Shared;
using Artemis.Core;
using DrawingColor = System.Drawing.Color;
using MedidaWpf = System.Windows.Size;

namespace Artemis.FrontEnd.CriarPranchasFE {
    public partial class MainWindowCP {

        /// <summary>
        /// Builds a 12px transparent hit strip in the centre column, aligned to its left or right
        /// edge, holding a 2px line that appears on hover; z-index 41 keeps it above the column
        /// content.
        /// </summary>
        private Border _Divisa(bool daDireita) {
            var linha = new Rectangle { Width = 2, RadiusX = 1, RadiusY = 1,
                Fill = ArtemisTheme.BotaoPrimarioBrush, Visibility = Visibility.Hidden,
                HorizontalAlignment = HorizontalAlignment.Center,
                IsHitTestVisible = false, Tag = "divisa-linha" };
            var div = new Border { Width = 12, Background = Brushes.Transparent,
                Cursor = Cursors.SizeWE, HorizontalAlignment = daDireita ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                ToolTip = "Arraste para alargar ou estreitar. Dois cliques voltam ao padrão",
                Tag = daDireita ? "divisa-dir" : "divisa-esq", Child = linha };
            Grid.SetColumn(div, 1); Panel.SetZIndex(div, 41);
            div.MouseEnter += (s, e) => { linha.Visibility = Visibility.Visible; };
            // The line stays visible while a drag is active, even when the pointer slides off the
            // narrow strip.
            div.MouseLeave += (s, e) => { if (!_divAtiva) linha.Visibility = Visibility.Hidden; };
            div.MouseLeftButtonDown += (s, e) => {
                e.Handled = true;
                // A double-click resets that side to 300, applies it (which may still shrink it to
                // fit) and saves, without starting a drag.
                if (e.ClickCount >= 2) {
                    if (daDireita) _largDir = 300; else _largEsq = 300;
                    _AplicarLarguras(); _SalvarLarguras();
                    return;
                }
                // _divW0 comes from ActualWidth rather than the stored width, so the drag delta is
                // applied to what is really on screen.
                _divAtiva = true; _divAndou = false; _divDaDireita = daDireita;
                _divEl = div; _divPega = _PosMouse(e, _paginaDasColunas);
                _divW0 = daDireita ? _ColDir().ActualWidth : _ColEsq().ActualWidth;
                // Capturing the mouse keeps MouseMove and MouseLeftButtonUp arriving here after
                // the pointer leaves the 12px strip.
                div.CaptureMouse();
            };
            div.MouseMove += (s, e) => {
                if (_divAtiva && div.IsMouseCaptured)
                    _MoverDivisa(_PosMouse(e, _paginaDasColunas));
            };
            div.MouseLeftButtonUp += (s, e) => {
                if (!_divAtiva) return;
                e.Handled = true;
                // _divAndou is read before the state is cleared; a press that never passed the
                // movement threshold saves nothing.
                bool mudou = _divAndou;
                _divAtiva = false; div.ReleaseMouseCapture();
                if (!div.IsMouseOver) linha.Visibility = Visibility.Hidden;
                if (mudou) _SalvarLarguras();
            };
            // Button-up clears _divAtiva before releasing capture, so this only fires when capture
            // is taken away mid-drag; the width is then rolled back instead of kept.
            div.LostMouseCapture += (s, e) => { if (_divAtiva) _CancelarDivisa(); };
            return div;
        }
        private ColumnDefinition _ColEsq() { return _paginaDasColunas.ColumnDefinitions[0]; }
        private ColumnDefinition _ColDir() { return _paginaDasColunas.ColumnDefinitions[2]; }
        /// <summary>
        /// Natural width of an element given unlimited space. Measure cannot give that for a grid
        /// whose columns are all star-sized, so each child's need is scaled up to the whole grid:
        /// child width × total stars ÷ its column's stars, keeping the largest. Example: columns 1*
        /// and 2* (total 3); a child needing 50 in the 1* column needs 150, one needing 80 in the
        /// 2* column needs 120, result 150. Nested grids recurse, and a star grid with no children
        /// yields 0.
        /// </summary>
        private static double _Natural(UIElement el) {
            var grade = el as Grid;
            if (grade != null && grade.ColumnDefinitions.Count > 1
                && grade.ColumnDefinitions.All(c => c.Width.IsStar)) {
                double total = grade.ColumnDefinitions.Sum(c => c.Width.Value);
                double maior = 0;
                foreach (UIElement filho in grade.Children) {
                    // The column index is clamped to the last column so a child with an
                    // out-of-range index still finds a definition.
                    int col = Math.Min(Grid.GetColumn(filho), grade.ColumnDefinitions.Count - 1);
                    var def = grade.ColumnDefinitions[col];
                    maior = Math.Max(maior, _Natural(filho) * total / def.Width.Value);
                }
                return maior;
            }
            el.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return el.DesiredSize.Width;
        }
        /// <summary>
        /// Minimum width of a side card. It takes the widest visible child in the given rows of the
        /// card's Grid, adds the horizontal padding, rounds up and never returns below COLUNA_PISO.
        /// Example: widest 213.4 plus padding 12+12 gives 238. A card without a Grid child falls
        /// back to 300.
        /// </summary>
        private static double _MinDaColuna(Border card, params int[] linhas) {
            var grade = card?.Child as Grid;
            if (grade == null) return 300;
            double norte = 0;
            foreach (UIElement el in grade.Children) {
                if (!linhas.Contains(Grid.GetRow(el))) continue;
                if (el.Visibility != Visibility.Visible) continue;
                norte = Math.Max(norte, _Natural(el));
            }
            return Math.Max(COLUNA_PISO,
                Math.Ceiling(norte + card.Padding.Left + card.Padding.Right));
        }
        private double _MinEsq() { return _MinDaColuna(_cardEsq, 0, 1); }
        private double _MinDir() { return _MinDaColuna(_cardDir, 0, 2); }
        /// <summary>
        /// Minimum width of the centre column. It starts from TITULO_MIN_PX for the element in
        /// column 0 and adds the natural width of each visible element in the other columns of
        /// _topoFolha. A TextBlock that trims with an ellipsis counts at most CARIMBO_MIN_PX,
        /// because it can shrink. Two M_S6 margins are added and the total is rounded up.
        /// </summary>
        private double _MinCentro() {
            double norte = TITULO_MIN_PX;
            if (_topoFolha != null)
                foreach (UIElement el in _topoFolha.Children) {
                    if (Grid.GetColumn(el) == 0) continue;
                    if (el.Visibility != Visibility.Visible) continue;
                    norte += (el is TextBlock tb && tb.TextTrimming != TextTrimming.None)
                        ? Math.Min(_Natural(el), CARIMBO_MIN_PX) : _Natural(el);
                }
            return Math.Ceiling(norte + M_S6 + M_S6);
        }
        private void _MoverDivisa(Point pos) {
            if (!_divAtiva) return;
            double delta = pos.X - _divPega.X;
            // A 2px dead zone keeps a plain click from nudging the width; once passed, later moves
            // are not thresholded.
            if (!_divAndou && Math.Abs(delta) < 2) return;
            _divAndou = true;
            double tela = _paginaDasColunas.ActualWidth;
            double minC = _MinCentro();
            // Dragging the right divider rightwards shrinks the right column, hence _divW0 -
            // delta. The upper bound leaves room for the other column and the centre minimum, and
            // Max runs last, so the side minimum wins when the two conflict. Example: tela 1400,
            // left 300, minC 500 gives a cap of 600; _divW0 350 with delta -100 gives 450.
            if (_divDaDireita)
                _largDir = Math.Max(_MinDir(), Math.Min(tela - _ColEsq().ActualWidth - minC,
                    _divW0 - delta));
            else
                _largEsq = Math.Max(_MinEsq(), Math.Min(tela - _ColDir().ActualWidth - minC,
                    _divW0 + delta));
            _AplicarLarguras();
        }
        /// <summary>
        /// _largEsq and _largDir hold the wanted widths; this applies possibly smaller ones without
        /// changing them. When both sides plus the centre minimum exceed the page, the excess is
        /// taken from each side in proportion to its room above its own minimum. Example: tela
        /// 1000, esq 400, dir 400, minC 400 gives excess 200; with minimums 250 and 350 the rooms
        /// are 150 and 50, so esq becomes 250 and dir 350.
        /// </summary>
        private void _AplicarLarguras() {
            if (_paginaDasColunas == null) return;
            double esq = _largEsq, dir = _largDir; double tela = _paginaDasColunas.ActualWidth;
            // Before layout ActualWidth is 0, so the widths are applied unclamped.
            if (tela > 1) {
                double minC = _MinCentro();
                double excesso = esq + dir + minC - tela;
                if (excesso > 0) {
                    double cabEsq = Math.Max(0, esq - _MinEsq());
                    double cabDir = Math.Max(0, dir - _MinDir());
                    double cabem = cabEsq + cabDir;
                    if (cabem > 0) {
                        // The cut is capped at the available room, so when both sides are at their
                        // minimum the centre gets less than its minimum.
                        double corta = Math.Min(excesso, cabem);
                        esq -= corta * cabEsq / cabem;
                        dir -= corta * cabDir / cabem;
                    }
                }
            }
            _ColEsq().Width = new GridLength(esq);
            _ColDir().Width = new GridLength(dir);
        }
        /// <summary>
        /// Rolls back the side being dragged to the width it had at the press. The result is not
        /// saved. Any remaining global mouse capture is released, and the hover line is hidden if
        /// the pointer is no longer over the divider.
        /// </summary>
        private void _CancelarDivisa() {
            _divAtiva = false;
            if (_divDaDireita) { _largDir = _divW0; } else { _largEsq = _divW0; }
            _AplicarLarguras();
            if (System.Windows.Input.Mouse.Captured != null)
                System.Windows.Input.Mouse.Capture(null);
            var linha = (_divEl as Border)?.Child as UIElement;
            if (linha != null && !_divEl.IsMouseOver) linha.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// Returns cached content first. Otherwise it uses _rigLerInterno when that is set, or
        /// reads synchronously from Revit through _NoRevit, passing TETO_LEITURA_NO_GESTO_MS.
        /// Exceptions become null, and only non-null results are cached, so a failed read is tried
        /// again on the next call.
        /// </summary>
        private CriarPranchasEngine.ConteudoInterno _ConteudoInternoDe(long id) {
            if (_internosLidos != null && _internosLidos.TryGetValue(id, out var c)) return c;
            c = null;
            if (_rigLerInterno != null) c = _rigLerInterno(id);
            else if (_TemRevit) {
                try {
                    c = _NoRevit(() => CriarPranchasEngine.LeitorDoDetalhe.Interno(_doc, id),
                        null, "elementos do detalhe",
                        TETO_LEITURA_NO_GESTO_MS);
                } catch { }
            }
            if (c != null) {
                if (_internosLidos == null)
                    _internosLidos = new Dictionary<long, CriarPranchasEngine.ConteudoInterno>();
                _internosLidos[id] = c;
            }
            return c;
        }
        /// <summary>
        /// Queues a read through _NoContextoRevit: the first delegate reads, the second handles the
        /// outcome. _internosPedidos drops a repeat request for an id already pending, and the id
        /// is removed on completion so a later request can retry.
        /// </summary>
        private void _LerInternoPelaFila(long id) {
            if (_ponte == null || !_TemRevit) return;
            if (_internosPedidos == null) _internosPedidos = new HashSet<long>();
            if (!_internosPedidos.Add(id)) return;
            CriarPranchasEngine.ConteudoInterno c = null;
            _NoContextoRevit(() => {
                try { c = CriarPranchasEngine.LeitorDoDetalhe.Interno(_doc, id); }
                catch { }
            }, () => {
                _internosPedidos.Remove(id);
                if (c == null) {
                    // The failure text replaces the notice only while it still says
                    // AVISO_LENDO_LEGENDA, so a newer message is not overwritten.
                    if (_avisoTela == AVISO_LENDO_LEGENDA) {
                        _avisoTela = "Não deu para ler a legenda do Revit: tente de novo";
                        _AtualizarRodapeTelaNova();
                    }
                    return;
                }
                if (_internosLidos == null)
                    _internosLidos = new Dictionary<long, CriarPranchasEngine.ConteudoInterno>();
                _internosLidos[id] = c;
                // Editing opens automatically only if that view is still the selected one and no
                // other edit is open. When entry handles the gesture it sets its own screen state,
                // so the generic notice is skipped.
                if (_vistaSelFolha == id && _detId == 0) {
                    try {
                        if (_EntrarEdicaoInterna(id)) return;
                    } catch { }
                }
                _avisoTela = "Conteúdo da legenda lido: dois cliques nela para ajustar";
                _AtualizarRodapeTelaNova();
            }, "elementos do detalhe", true);
        }
        /// <summary>
        /// Returns false when editing cannot start (no view, not a detail, a tool active, link
        /// mode, invalid sheet geometry), letting the caller handle the gesture another way.
        /// Returns true when the gesture was handled, whether by showing a notice, by queueing a
        /// read or by entering the edit.
        /// </summary>
        private bool _EntrarEdicaoInterna(long id) {
            var p = _edicao.Prancha(_chaveSel);
            var v = p?.Vista(id);
            var item = _ItemDaVista(id);
            if (v == null || !_EhDetalhe(item) || _ferramenta != null || _eloModo || !_geoFolha.Valida)
                return false;
            var c = _ConteudoInternoDe(id);
            if (c == null || c.WMm <= 0 || c.HMm <= 0) {
                _avisoTela = c == null && _ponte != null && _TemRevit
                    ? AVISO_LENDO_LEGENDA
                    : "O conteúdo interno aparece depois de ler do Revit";
                // Only missing content triggers a queued read; content with a zero size just shows
                // the notice.
                if (c == null) _LerInternoPelaFila(id);
                _AtualizarRodapeTelaNova();
                return true;
            }
            if (c.Elementos.Count == 0) {
                _avisoTela = "Esta legenda não tem elementos para ajustar";
                _AtualizarRodapeTelaNova();
                return true;
            }
            // Entering clears the sheet's view and element selection, so normal selection does not
            // act during the edit.
            _detId = id; _detConteudo = c; _detSel = new HashSet<long>();
            _vistaSelFolha = -1; _elementoSel = 0; _LimparTab();
            var zz = _ZoomAtual(true);
            // The current zoom is kept so _SairEdicaoInterna can put it back.
            _detTinhaZoom = true; _detZ0 = zz.Z; _detDx0 = zz.Dx; _detDy0 = zz.Dy;
            _TamanhoNaFolha(v, item, out var notaW, out var notaH);
            double cw = _canvasFolha.ActualWidth, ch = _canvasFolha.ActualHeight;
            double therm = _geoBase.Escala;
            // Zoom that fits the view into the canvas with 60px spare horizontally and 90px
            // vertically, clamped to 0.5–16. Example: cw 1060, notaW 100, therm 2 gives 5; ch 790,
            // notaH 50 gives 7; the smaller, 5, is used.
            double zShow = Math.Max(0.5, Math.Min(16,
                Math.Min((cw - 60) / (notaW * therm), (ch - 90) / (notaH * therm))));
            double fator = therm * zShow;
            zz.Z = zShow;
            // The offsets place the view's mm position at the canvas centre; Y is added and the
            // sheet height subtracted, consistent with Y growing upward on the sheet.
            zz.Dx = cw / 2 - v.XMm * fator - _geoBase.OX;
            zz.Dy = ch / 2 - _geoBase.FolhaH * zShow + v.YMm * fator - _geoBase.OY;
            _RenderFolha(); _ZoomAtualizarRotulo();
            return true;
        }
        /// <summary>
        /// Does nothing outside an edit. It clears the edit state and restores the saved zoom only
        /// when a zoom object exists and one was saved.
        /// </summary>
        private void _SairEdicaoInterna() {
            if (_detId == 0) return;
            _detId = 0; _detConteudo = null; _detSel = null; _detBordas = null;
            _detArr = false;
            var zz = _ZoomAtual(false);
            if (zz != null && _detTinhaZoom) { zz.Z = _detZ0; zz.Dx = _detDx0; zz.Dy = _detDy0; }
            _RenderFolha(); _ZoomAtualizarRotulo();
        }
        /// <summary>
        /// Maps an element's mm box, shifted by dx and dy, into the view's pixel rect, flipping Y
        /// so the element's top edge is Y1. Sizes are at least 4px so tiny elements stay clickable.
        /// Example: rc 200×100 at (10,20), content 100×50 mm gives k=l=2; X0 10, X1 20, Y0 5, Y1 15
        /// map to left 30, top 90, size 20×20.
        /// </summary>
        private Rect _DetCaixa(CriarPranchasEngine.ElementoInterno e, Rect rc, double dx, double dy) {
            double k = rc.Width / _detConteudo.WMm;
            double l = rc.Height / _detConteudo.HMm;
            return new Rect(
                rc.X + (e.X0 + dx) * k,
                rc.Bottom - (e.Y1 + dy) * l,
                Math.Max(4, (e.X1 - e.X0) * k),
                Math.Max(4, (e.Y1 - e.Y0) * l));
        }
        private void _DesenharEdicaoInterna(CriarPranchasEngine.PranchaTela p) {
            // If the view or its pixel rect is gone, editing ends here by zeroing _detId, without
            // restoring the zoom.
            if (_detId == 0) return;
            var v = p?.Vista(_detId);
            if (v == null || _vistasFolhaPx == null
                || !_vistasFolhaPx.TryGetValue(_detId, out var vis)) { _detId = 0; return; }
            var rc = new Rect(Canvas.GetLeft(vis), Canvas.GetTop(vis), vis.Width, vis.Height);
            var area = new Rect(0, 0, Math.Max(1, _canvasFolha.ActualWidth),
                Math.Max(1, _canvasFolha.ActualHeight));
            // The translucent veil covers the whole canvas except the view: a click clears the
            // selection, a double-click leaves the edit.
            var veu = new Path {
                Data = new CombinedGeometry(GeometryCombineMode.Exclude,
                    new RectangleGeometry(area), new RectangleGeometry(rc)),
                Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(205, 255, 255, 255)),
                Tag = "det-fundo" };
            Panel.SetZIndex(veu, 38);
            veu.MouseLeftButtonDown += (s, e) => {
                e.Handled = true;
                if (e.ClickCount >= 2) _SairEdicaoInterna();
                else { _detSel.Clear(); _RenderFolha(); }
            };
            _canvasFolha.Children.Add(veu);
            var caixa = new Rectangle { Width = rc.Width, Height = rc.Height,
                Fill = Brushes.Transparent, Stroke = ArtemisTheme.MarcaAssociadaBrush,
                StrokeThickness = 1.5, Tag = "det-caixa" };
            Canvas.SetLeft(caixa, rc.X); Canvas.SetTop(caixa, rc.Y);
            Panel.SetZIndex(caixa, 38);
            caixa.MouseLeftButtonDown += (s, e) => {
                e.Handled = true;
                _detSel.Clear(); _RenderFolha();
            };
            _canvasFolha.Children.Add(caixa);
            _detBordas = new Dictionary<long, Border>();
            // One border per element at its moved position. A selected element gets the primary
            // brush, a moved one the associated brush, and any other stays transparent.
            foreach (var x in _detConteudo.Elementos) {
                var el = x;
                var m = _edicao.MovimentoInterno(_detId, el.Id);
                var tela = _DetCaixa(el, rc, m?.DxMm ?? 0, m?.DyMm ?? 0);
                bool esta = _detSel.Contains(el.Id);
                var b = new Border { Width = tela.Width, Height = tela.Height,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(esta ? 1.8 : 1),
                    BorderBrush = esta ? ArtemisTheme.BotaoPrimarioBrush
                        : m != null ? ArtemisTheme.MarcaAssociadaBrush : Brushes.Transparent,
                    Cursor = el.Travado ? Cursors.No : Cursors.SizeAll,
                    Tag = "det-el:" + el.Id.ToString(CultureInfo.InvariantCulture),
                    ToolTip = el.Tipo + ": " + (string.IsNullOrEmpty(el.Texto) ? el.Nome : el.Texto)
                        + (el.Travado ? "\nNão dá para mover: " + el.Motivo : "") };
                Canvas.SetLeft(b, tela.X); Canvas.SetTop(b, tela.Y);
                Panel.SetZIndex(b, 39);
                // temMarca is fixed at render time, so MouseLeave restores the border these
                // brushes gave it.
                bool temMarca = esta || m != null;
                // Hover recolouring is skipped during a drag and for selected elements, so it
                // cannot override the selection colour.
                b.MouseEnter += (s, e) => { if (!_detArr && !_detSel.Contains(el.Id))
                    b.BorderBrush = ArtemisTheme.MarcaAssociadaBrush; };
                b.MouseLeave += (s, e) => { if (!_detArr && !_detSel.Contains(el.Id))
                    b.BorderBrush = temMarca ? ArtemisTheme.MarcaAssociadaBrush : Brushes.Transparent; };
                b.MouseLeftButtonDown += (s, e) => {
                    e.Handled = true; _DetApertar(el, b, _PosMouse(e, _canvasFolha)); };
                b.MouseMove += (s, e) => { if (_detArr && b.IsMouseCaptured)
                    _DetMover(_PosMouse(e, _canvasFolha), rc); };
                b.MouseLeftButtonUp += (s, e) => { if (!_detArr) return; e.Handled = true;
                    _DetSoltar(_PosMouse(e, _canvasFolha), rc); b.ReleaseMouseCapture(); };
                // Losing capture mid-drag ends the drag and re-renders without _DetSoltar,
                // dropping the preview positions.
                b.LostMouseCapture += (s, e) => { if (_detArr) { _detArr = false; _RenderFolha(); } };
                _canvasFolha.Children.Add(b);
                _detBordas[el.Id] = b;
            }
            // A view placed on more than one sheet gets a warning that the change applies to all
            // of them.
            int folhas = _FolhasDaVista(_detId);
            var aviso = new StackPanel { Orientation = Orientation.Horizontal };
            aviso.Children.Add(new TextBlock { Text = "Editando: "
                + (_ItemDaVista(_detId)?.Name ?? v.Nome),
                FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                FontFamily = M_FONTE, Foreground = ArtemisTheme.TextoTituloBrush,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = PREVIA_W, TextTrimming = TextTrimming.CharacterEllipsis });
            aviso.Children.Add(new TextBlock {
                Text = (folhas > 1 ? "  ·  aparece em " + folhas + " pranchas: muda em todas" : "")
                    + "  ·  a imagem muda ao gravar",
                FontSize = 10.5,
                FontFamily = M_FONTE, Foreground = ArtemisTheme.TextoDicaBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0), Tag = "det-aviso" });
            var concluir = _BotaoPill("Concluir", true, null, 11);
            concluir.Padding = new Thickness(ESCALA_MAX, 1, ESCALA_MAX, 1);
            concluir.Tag = "det-concluir";
            concluir.Click += (s, e) => _SairEdicaoInterna();
            aviso.Children.Add(concluir);
            var faixa = new Border { Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.MarcaAssociadaBrush, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9), Padding = new Thickness(ESCALA_MAX, 3, 5, 3),
                Child = aviso, Tag = "det-faixa" };
            // The bar swallows presses so the veil beneath it does not clear the selection or
            // leave the edit.
            faixa.MouseLeftButtonDown += (s, e) => e.Handled = true;
            Canvas.SetLeft(faixa, 8); Canvas.SetTop(faixa, 6); Panel.SetZIndex(faixa, 46);
            _canvasFolha.Children.Add(faixa);
        }
        /// <summary>
        /// Ctrl or Shift toggles the element in the selection and starts no drag. A locked element
        /// shows its reason but can still be selected. Pressing an unselected element makes it the
        /// only selection and recolours the borders in place, without re-rendering, so the border
        /// being pressed survives to take capture. Pressing an already selected one keeps a
        /// multi-selection for a group drag.
        /// </summary>
        private void _DetApertar(CriarPranchasEngine.ElementoInterno el, Border b, Point pos) {
            if ((_Teclas & (ModifierKeys.Control | ModifierKeys.Shift)) != 0) {
                if (!_detSel.Remove(el.Id)) _detSel.Add(el.Id);
                _RenderFolha(); return;
            }
            if (el.Travado) {
                _avisoTela = "Não dá para mover: " + el.Motivo;
                _AtualizarRodapeTelaNova();
            }
            if (!_detSel.Contains(el.Id)) {
                _detSel.Clear(); _detSel.Add(el.Id);
                foreach (var kv in _detBordas)
                    kv.Value.BorderBrush = kv.Key == el.Id ? ArtemisTheme.BotaoPrimarioBrush
                        : _edicao.MovimentoInterno(_detId, kv.Key) != null ? ArtemisTheme.MarcaAssociadaBrush
                        : Brushes.Transparent;
            }
            if (el.Travado) return;
            _detArr = true; _detAndou = false; _detPega = pos; _detRotulo = null;
            b.CaptureMouse();
        }
        private void _DetMover(Point pos, Rect rc) {
            if (!_detArr) return;
            // A 3px threshold separates a click from a drag.
            if (!_detAndou) { if ((pos - _detPega).Length < 3) return; }
            _detAndou = true;
            double dxTela = pos.X - _detPega.X, dyTela = pos.Y - _detPega.Y;
            double k = rc.Width / _detConteudo.WMm, l = rc.Height / _detConteudo.HMm;
            // Each selected, unlocked element is placed at its stored position plus the screen
            // delta; nothing is recorded until release.
            foreach (long idM in _detSel) {
                var m = _detConteudo.Elementos.FirstOrDefault(x => x.Id == idM);
                if (m == null || m.Travado) continue;
                if (!_detBordas.TryGetValue(idM, out var bb)) continue;
                var mel = _edicao.MovimentoInterno(_detId, idM);
                var base0 = _DetCaixa(m, rc, mel?.DxMm ?? 0, mel?.DyMm ?? 0);
                Canvas.SetLeft(bb, base0.X + dxTela); Canvas.SetTop(bb, base0.Y + dyTela);
            }
            // The label is created once per drag, since _DetApertar resets _detRotulo.
            if (_detRotulo == null) {
                _detRotulo = new TextBlock { FontSize = ESCALA_MAX, FontFamily = M_FONTE,
                    Foreground = ArtemisTheme.BotaoPrimarioBrush,
                    Background = ArtemisTheme.FundoCardBrush, Padding = new Thickness(3, 0, 3, 0) };
                _detRotulo.IsHitTestVisible = false; _detRotulo.Tag = "det-rotulo";
                Panel.SetZIndex(_detRotulo, 47);
                _canvasFolha.Children.Add(_detRotulo);
            }
            var inv = CultureInfo.GetCultureInfo("pt-BR");
            // Screen Y grows downward while sheet Y grows upward, so dy is negated. Example:
            // dxTela 30 and dyTela -20 with k=l=2 show "15,0 x 10,0 mm" with pt-BR decimal commas.
            _detRotulo.Text = (dxTela / k).ToString("0.0", inv) + " x " + (-dyTela / l).ToString("0.0", inv) + " mm";
            Canvas.SetLeft(_detRotulo, pos.X + ESCALA_MAX);
            // The label sits 20px above the pointer but never above the canvas top.
            Canvas.SetTop(_detRotulo, Math.Max(0, pos.Y - 20));
        }
    }
}
