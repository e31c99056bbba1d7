/*
 * Builds the interactive parts of the layout-template editor canvas and the final review page of
 * the sheet-creation window. Region geometry is stored as percentages of the sheet's usable area
 * inside the margins, with YPercent measured from the bottom. Each method therefore converts a
 * region to a top-down frame (top = 100 − Y − H, bottom = 100 − Y) before comparing edges or
 * placing controls. The adjacency pass finds pairs of touching regions and draws a button that
 * either inserts a thin "divisor" region between them or removes one and gives its space back to
 * its neighbours. _RefreshPaginaGerar fills the panel that _BuildPaginaGerar creates, so the build
 * must run first; until then the refresh does nothing.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Artemis.FrontEnd.Shared;
using CriarPranchasEngine;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        #region Construção do editor

        /// <summary>
        /// Draws eight 8×8 handles, one at each corner and edge midpoint of a region whose
        /// rectangle is given in canvas pixels. The key ("nw", "e", …) is stored so the resize
        /// knows which edges to move.
        /// </summary>
        private void _AddResizeHandles(int regionIndex, double rx, double ry, double rw, double rh)
        {
            double ocx = rx + rw / 2, ocy = ry + rh / 2;
            // Each handle gets the resize cursor that matches its drag direction, e.g. NW–SE on
            // the "nw" and "se" corners.
            var handles = new[] {
                new { Key = "nw", X = rx,      Y = ry,      Cur = Cursors.SizeNWSE },
                new { Key = "n",  X = ocx,     Y = ry,      Cur = Cursors.SizeNS   },
                new { Key = "ne", X = rx + rw, Y = ry,      Cur = Cursors.SizeNESW },
                new { Key = "e",  X = rx + rw, Y = ocy,     Cur = Cursors.SizeWE   },
                new { Key = "se", X = rx + rw, Y = ry + rh, Cur = Cursors.SizeNWSE },
                new { Key = "s",  X = ocx,     Y = ry + rh, Cur = Cursors.SizeNS   },
                new { Key = "sw", X = rx,      Y = ry + rh, Cur = Cursors.SizeNESW },
                new { Key = "w",  X = rx,      Y = ocy,     Cur = Cursors.SizeWE   }
            };
            foreach (var h in handles)
            {
                // The press handler reads these copies, so each handle keeps its own key and
                // region index.
                string capturedKey = h.Key;
                int capturedRi = regionIndex;
                var sq = new Rectangle { Width = 8, Height = 8,
                    Fill = Brushes.White,
                    Stroke = _Brush("#1464BE"), StrokeThickness = 1.2,
                    Cursor = h.Cur };
                // Subtracting half the handle size (4 px) centres the square on the corner or
                // midpoint.
                Canvas.SetLeft(sq, h.X - 4);
                Canvas.SetTop(sq, h.Y - 4);
                sq.MouseLeftButtonDown += (s, e) => {
                    // A press is ignored while another canvas interaction is running, or if the
                    // region list has shrunk below this index since the handles were drawn.
                    if (_canvasMode != CanvasInteractionMode.None) return;
                    if (capturedRi >= _editingTemplate.Regions.Count) return;
                    // Marking the event handled keeps the press from also reaching the canvas's
                    // own mouse handlers.
                    e.Handled = true;
                    _resizingRegionIndex = capturedRi;
                    _resizeHandle = capturedKey;
                    _canvasMode = CanvasInteractionMode.ResizingRegion;
                    // The start mouse point and the region's start percentages are kept in shared
                    // fields, so a resize can be measured against the state at press time.
                    _resizeStartMouse = e.GetPosition(_editorCanvas);
                    var r = _editingTemplate.Regions[capturedRi];
                    _resizeStartXPct = r.XPercent;
                    _resizeStartYPct = r.YPercent;
                    _resizeStartWPct = r.WidthPercent;
                    _resizeStartHPct = r.HeightPercent;
                    // Capturing the mouse on the canvas keeps the drag's mouse events on the
                    // canvas even when the pointer leaves the small handle.
                    _editorCanvas.CaptureMouse();
                };
                _editorCanvas.Children.Add(sq);
            }
        }

        /// <summary>
        /// Lays an inline TextBox over a region's top-left corner to rename it. An out-of-range
        /// index or a missing template does nothing.
        /// </summary>
        private void _IniciarEdicaoNomeRegiao(int regIdx)
        {
            if (_editingTemplate == null) return;
            if (regIdx < 0 || regIdx >= _editingTemplate.Regions.Count) return;
            var r = _editingTemplate.Regions[regIdx];

            var sizes = SheetSize.GetStandardSizes();
            // An unknown sheet size name falls back to the first standard size.
            var sz = sizes.FirstOrDefault(s => s.Name == _editingTemplate.SheetSizeName) ?? sizes[0];
            double cw = _editorCanvas.Width, ch = _editorCanvas.Height;
            double pad = 15;
            // The sheet is fitted into the canvas with a 15 px pad, using the smaller of the two
            // axis scales, then multiplied by zoom. Example: an 800×600 canvas and a 420×297 mm
            // sheet give scaleW = 770/420 ≈ 1.83 and scaleH = 570/297 ≈ 1.92, so 1.83 px/mm at
            // zoom 1.
            double scaleW = (cw - pad * 2) / sz.WidthMm;
            double scaleH = (ch - pad * 2) / sz.HeightMm;
            double scale = Math.Min(scaleW, scaleH) * _editorZoom;
            double sw = sz.WidthMm * scale, sh = sz.HeightMm * scale;
            // The sheet is centred in the canvas; pan offsets are added only in edit mode.
            double x0 = (cw - sw) / 2 + (_editorEditMode ? _editorPanX : 0);
            double y0 = (ch - sh) / 2 + (_editorEditMode ? _editorPanY : 0);
            double ml = sz.MarginLeft * scale, mt = sz.MarginTop * scale;
            double mr = sz.MarginRight * scale, mb = sz.MarginBottom * scale;
            double uw = sw - ml - mr, uh = sh - mt - mb;
            double rx = x0 + ml + (r.XPercent / 100.0) * uw;
            // YPercent counts from the bottom of the usable area, so the region's screen top lies
            // (1 − Y/100 − H/100) of the usable height below the top margin.
            double ry = y0 + mt + (1.0 - r.YPercent / 100.0 - r.HeightPercent / 100.0) * uh;
            double rw = (r.WidthPercent / 100.0) * uw;

            var tb = new TextBox
            {
                Text = r.Name ?? "",
                FontSize = 11,
                FontFamily = new FontFamily("Segoe UI"),
                FontWeight = FontWeights.SemiBold,
                Width = Math.Max(rw - 4, 60),
                Height = 20,
                Padding = new Thickness(2, 0, 2, 0),
                BorderBrush = _Brush("#1464BE"),
                BorderThickness = new Thickness(1.5),
                Background = Brushes.White
            };
            Canvas.SetLeft(tb, rx + 2);
            Canvas.SetTop(tb, ry + 2);
            _editorCanvas.Children.Add(tb);
            // Focusing and selecting all lets typing replace the old name at once.
            tb.Focus();
            tb.SelectAll();

            int idx = regIdx;
            // Escape sets this flag so a LostFocus that follows does not commit the typed text.
            bool cancelado = false;
            // Writes the trimmed text back to the region and redraws. The index is checked again
            // because the region list may have changed while the box was open. Enter followed by
            // LostFocus can run this twice, which just writes the same text again.
            Action confirmar = () => {
                if (cancelado) return;
                if (idx >= 0 && idx < _editingTemplate.Regions.Count)
                    _editingTemplate.Regions[idx].Name = (tb.Text ?? "").Trim();
                _RefreshEditorCanvasInteractive();
            };
            tb.LostFocus += (s, e) => confirmar();
            tb.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return)
                {
                    confirmar();
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    cancelado = true;
                    _RefreshEditorCanvasInteractive();
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// For every pair of non-divisor regions (i &lt; j), looks for a shared edge and draws a
        /// plus/minus button at the middle of the overlapping stretch. Fewer than two regions means
        /// no pairs.
        /// </summary>
        private void _DrawAdjacencyPlusButtons()
        {
            if (_editingTemplate == null || _editingTemplate.Regions.Count < 2) return;
            // Edges count as touching when they lie within 1.5 percentage points, and the shared
            // stretch must be longer than 1.5 points.
            const double TOL = 1.5;
            var regions = _editingTemplate.Regions;
            for (int i = 0; i < regions.Count; i++)
            {
                var a = regions[i];
                if (a.RegionType == "divisor") continue;
                for (int j = i + 1; j < regions.Count; j++)
                {
                    var b = regions[j];
                    if (b.RegionType == "divisor") continue;

                    // Edges are converted to a top-down frame so "above" and "below" match the
                    // screen.
                    double aLeft = a.XPercent, aRight = a.XPercent + a.WidthPercent;
                    double aTop  = 100.0 - a.YPercent - a.HeightPercent;
                    double aBot  = 100.0 - a.YPercent;
                    double bLeft = b.XPercent, bRight = b.XPercent + b.WidthPercent;
                    double bTop  = 100.0 - b.YPercent - b.HeightPercent;
                    double bBot  = 100.0 - b.YPercent;

                    // Divisor VERTICAL: A está à esquerda de B, encostando na borda direita de A
                    if (Math.Abs(aRight - bLeft) < TOL)
                    {
                        // The overlap along a vertical border is the lower of the two tops down to
                        // the higher of the two bottoms. Example: A spans 0–100 and B spans 0–50,
                        // so the overlap is 0–50 and the button sits at 25.
                        double overlapTop    = Math.Max(aTop, bTop);
                        double overlapBottom = Math.Min(aBot, bBot);
                        if (overlapBottom - overlapTop > TOL)
                            _AddPlusButtonAt(aRight, (overlapTop + overlapBottom) / 2.0, true, a, b, overlapTop, overlapBottom);
                    }
                    // Divisor VERTICAL: B está à esquerda de A
                    else if (Math.Abs(bRight - aLeft) < TOL)
                    {
                        double overlapTop    = Math.Max(aTop, bTop);
                        double overlapBottom = Math.Min(aBot, bBot);
                        if (overlapBottom - overlapTop > TOL)
                            _AddPlusButtonAt(bRight, (overlapTop + overlapBottom) / 2.0, true, b, a, overlapTop, overlapBottom);
                    }
                    // Divisor HORIZONTAL: A fica acima de B (bottom de A == top de B em coordenadas da tela)
                    else if (Math.Abs(aBot - bTop) < TOL)
                    {
                        double overlapLeft  = Math.Max(aLeft, bLeft);
                        double overlapRight = Math.Min(aRight, bRight);
                        if (overlapRight - overlapLeft > TOL)
                            _AddPlusButtonAt((overlapLeft + overlapRight) / 2.0, aBot, false, a, b, overlapLeft, overlapRight);
                    }
                    // Divisor HORIZONTAL: B fica acima de A
                    else if (Math.Abs(bBot - aTop) < TOL)
                    {
                        double overlapLeft  = Math.Max(aLeft, bLeft);
                        double overlapRight = Math.Min(aRight, bRight);
                        if (overlapRight - overlapLeft > TOL)
                            _AddPlusButtonAt((overlapLeft + overlapRight) / 2.0, bBot, false, b, a, overlapLeft, overlapRight);
                    }
                }
            }
        }

        /// <summary>
        /// Places one 16 px round button at a point given in usable-area percent (top-down y). If a
        /// divisor already lies there, the button removes it (red "−"); otherwise it inserts one
        /// (blue "+").
        /// </summary>
        private void _AddPlusButtonAt(double xPct, double topPct, bool isVertical,
            LayoutRegion a, LayoutRegion b, double startSpan, double endSpan)
        {
            // These pixel offsets and usable sizes are fields, so they must match the current
            // canvas drawing for the button to land on the border.
            double editorX0 = _sheetOffsetX + _sheetMarginLeftPx;
            double editorY0 = _sheetOffsetY + _sheetMarginTopPx;
            double btnX = editorX0 + _usableWidthPx  * (xPct / 100.0);
            double btnY = editorY0 + _usableHeightPx * (topPct / 100.0);

            int existingDivIdx = _FindDivisorAt(xPct, topPct, isVertical);
            bool isRemove = existingDivIdx >= 0;

            string bgColor   = isRemove ? "#C03030" : "#1464BE";
            string hoverColor = isRemove ? "#FFE5E5" : "#EEF2FF";

            // The ellipse takes every click; the sign on top is not hit-testable, so clicks on the
            // glyph still reach the ellipse.
            var bg = new Ellipse { Width = 16, Height = 16,
                Fill = Brushes.White, Stroke = _Brush(bgColor), StrokeThickness = 1.2, Cursor = Cursors.Hand };
            bg.ToolTip = isRemove ? "Remover divisor"
                       : isVertical ? "Inserir divisor vertical" : "Inserir divisor horizontal";

            var sign = new TextBlock
            {
                Text = isRemove ? "−" : "+",
                FontSize = M_RAIO_CHIP,
                FontWeight = FontWeights.Bold,
                Foreground = _Brush(bgColor),
                FontFamily = new FontFamily("Segoe UI"),
                IsHitTestVisible = false
            };

            // The button is centred on the point by shifting it half its 16 px size.
            Canvas.SetLeft(bg, btnX - 8);
            Canvas.SetTop(bg, btnY - 8);
            Canvas.SetLeft(sign, btnX - 4);
            Canvas.SetTop(sign, btnY - 10);

            string hoverCapture = hoverColor;
            bg.MouseEnter += (s, e) => bg.Fill = _Brush(hoverCapture);
            bg.MouseLeave += (s, e) => bg.Fill = Brushes.White;

            // The click handler reads these copies of the arguments and of the remove decision
            // made when the button was drawn.
            var capA = a; var capB = b;
            double capStart = startSpan, capEnd = endSpan;
            bool capVert = isVertical;
            int capDivIdx = existingDivIdx; bool capIsRemove = isRemove;

            bg.MouseLeftButtonDown += (s, e) =>
            {
                // Handled stops the click from also starting a canvas interaction underneath.
                e.Handled = true;
                if (capIsRemove)
                    _RemoveDivisorAndRestore(capDivIdx);
                else
                    _CreateDivisor(capVert, capA, capB, capStart, capEnd);
            };
            _editorCanvas.Children.Add(bg);
            _editorCanvas.Children.Add(sign);
        }

        /// <summary>
        /// Returns the index of the first divisor whose centre line lies within 2 points of the
        /// given position on the cross axis and whose length covers the other coordinate (±2).
        /// Returns −1 if there is none.
        /// </summary>
        private int _FindDivisorAt(double xPct, double topPct, bool isVertical)
        {
            if (_editingTemplate == null) return -1;
            const double TOL = 2.0;
            for (int i = 0; i < _editingTemplate.Regions.Count; i++)
            {
                var d = _editingTemplate.Regions[i];
                if (d.RegionType != "divisor") continue;
                double dLeft = d.XPercent, dRight = d.XPercent + d.WidthPercent;
                double dTop  = 100.0 - d.YPercent - d.HeightPercent;
                double dBot  = 100.0 - d.YPercent;
                if (isVertical)
                {
                    // For a vertical divisor, only its horizontal centre is compared with xPct;
                    // topPct just has to fall within its vertical extent.
                    double dCx = (dLeft + dRight) / 2.0;
                    if (Math.Abs(dCx - xPct) < TOL && topPct >= dTop - TOL && topPct <= dBot + TOL)
                        return i;
                }
                else
                {
                    double dCy = (dTop + dBot) / 2.0;
                    if (Math.Abs(dCy - topPct) < TOL && xPct >= dLeft - TOL && xPct <= dRight + TOL)
                        return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Inserts a divisor region 0.5 points thick along the shared border of a (left/upper) and
        /// b (right/lower) and trims both regions to make room. The span arguments are in top-down
        /// percent.
        /// </summary>
        private void _CreateDivisor(bool isVertical, LayoutRegion a, LayoutRegion b,
            double startSpan, double endSpan)
        {
            var divisor = new LayoutRegion { Name = "Divisor", RegionType = "divisor" };
            if (isVertical)
            {
                double borderPctFromLeft = a.XPercent + a.WidthPercent;
                // The 0.5-wide strip is centred on a's right edge. Example: a edge at 50 gives a
                // divisor at X 49.75–50.25.
                divisor.XPercent = borderPctFromLeft - 0.25;
                divisor.WidthPercent = 0.5;
                double divTopPct    = startSpan;
                double divHeightPct = endSpan - startSpan;
                divisor.YPercent    = 100.0 - divTopPct - divHeightPct;
                divisor.HeightPercent = divHeightPct;
                // a loses 0.25 on its right and b moves 0.25 right and loses 0.25, so together
                // they clear the strip. Widths are never cut below 2 points.
                a.WidthPercent = Math.Max(2, a.WidthPercent - 0.25);
                b.XPercent     = b.XPercent + 0.25;
                b.WidthPercent = Math.Max(2, b.WidthPercent - 0.25);
            }
            else
            {
                // Sistema interno y=0 embaixo; em PCT topo coincide exatamente com borderPct = 100-a.YPercent.
                double borderPct = 100.0 - a.YPercent;
                divisor.XPercent     = startSpan;
                divisor.WidthPercent = endSpan - startSpan;
                // The divisor's bottom (y-up) is set 0.5 below the old border. Example: a.YPercent
                // 50 gives a divisor at Y 49.5, H 0.5.
                divisor.YPercent     = 100.0 - borderPct - 0.5;
                divisor.HeightPercent = 0.5;
                // a keeps its top but its bottom is raised by 0.25. b keeps its bottom and its top
                // drops 0.25 through the smaller height. Heights are never cut below 2.
                a.HeightPercent = Math.Max(2, a.HeightPercent - 0.25);
                a.YPercent      = a.YPercent + 0.25;
                b.HeightPercent = Math.Max(2, b.HeightPercent - 0.25);
            }
            // The divisor is appended to the list, so the index of each existing region stays the
            // same.
            _editingTemplate.Regions.Add(divisor);
            _RefreshEditorCanvasInteractive();
            _RefreshEditorRegions();
        }

        /// <summary>
        /// Deletes a divisor and grows the regions that touch its edges by half its thickness,
        /// which undoes _CreateDivisor's trimming. A wrong index or a non-divisor region is
        /// ignored.
        /// </summary>
        private void _RemoveDivisorAndRestore(int divIdx)
        {
            if (_editingTemplate == null) return;
            if (divIdx < 0 || divIdx >= _editingTemplate.Regions.Count) return;

            var divisor = _editingTemplate.Regions[divIdx];
            if (divisor.RegionType != "divisor") return;

            // Orientation is not stored, so it comes from the shape: a strip narrower than it is
            // tall is treated as vertical.
            bool isVertical = divisor.WidthPercent < divisor.HeightPercent;

            double divYTop = 100.0 - divisor.YPercent - divisor.HeightPercent;
            double divYBot = 100.0 - divisor.YPercent;
            double divXL = divisor.XPercent;
            double divXR = divisor.XPercent + divisor.WidthPercent;
            double divisorHalfSpanPct = isVertical
                ? divisor.WidthPercent / 2.0
                : divisor.HeightPercent / 2.0;

            const double TOL     = 1.5;
            const double OVERLAP = 1.5;

            foreach (var other in _editingTemplate.Regions)
            {
                if (other == divisor) continue;
                if (other.RegionType == "divisor") continue;

                double oTop = 100.0 - other.YPercent - other.HeightPercent;
                double oBot = 100.0 - other.YPercent;
                double oL   = other.XPercent;
                double oR   = other.XPercent + other.WidthPercent;

                if (isVertical)
                {
                    // A region counts only if it overlaps the divisor's length by more than 1.5
                    // points, so regions that merely touch its end are skipped.
                    if (oBot <= divYTop + OVERLAP || oTop >= divYBot - OVERLAP) continue;
                    // The left neighbour widens to the right; the right neighbour moves left and
                    // widens. Example: a divisor at 49.75–50.25 (half 0.25) brings both back to a
                    // shared edge at 50.
                    if (Math.Abs(oR - divXL) < TOL) other.WidthPercent += divisorHalfSpanPct;
                    else if (Math.Abs(oL - divXR) < TOL) { other.XPercent -= divisorHalfSpanPct; other.WidthPercent += divisorHalfSpanPct; }
                }
                else
                {
                    if (oR <= divXL + OVERLAP || oL >= divXR - OVERLAP) continue;
                    // The upper neighbour's bottom drops through a lower YPercent and a larger
                    // height; the lower neighbour's top rises through height alone.
                    if (Math.Abs(oBot - divYTop) < TOL) { other.HeightPercent += divisorHalfSpanPct; other.YPercent -= divisorHalfSpanPct; }
                    else if (Math.Abs(oTop - divYBot) < TOL) other.HeightPercent += divisorHalfSpanPct;
                }
            }

            // Removal comes after the loop because the loop enumerates the same list.
            _editingTemplate.Regions.RemoveAt(divIdx);
            _RefreshEditorRegions();
            _RefreshEditorCanvas();
        }

        #endregion

        #region Página 4 — Gerar

        /// <summary>
        /// Builds the review page: a card whose header row holds a title and the summary label,
        /// above a scrolling list that _RefreshPaginaGerar fills.
        /// </summary>
        private Grid _BuildPaginaGerar()
        {
            var grid = new Grid { Margin = new Thickness(16, 12, 16, 12) };

            var card = _CardMontar(new Thickness(16, 12, 16, 12));
            var cardCorpo = new Grid();
            cardCorpo.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            cardCorpo.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Cabeçalho do card: título numa linha, contador logo embaixo (o botão Criar fica no rodapé da coluna)
            var cardHeader = _CabecalhoCard("Revisar e criar", "Confira cada prancha; o botao Criar prancha fica no rodape", ICONE_PRANCHA,
                out _lblGerarResumo);
            Grid.SetRow(cardHeader, 0);
            cardCorpo.Children.Add(cardHeader);

            // Lista rolável das pranchas montadas
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            // The panel is kept in a field so refreshes can replace its cards without rebuilding
            // the page.
            _gerarResumoPanel = new StackPanel();
            scroll.Content = _gerarResumoPanel;
            Grid.SetRow(scroll, 1);
            cardCorpo.Children.Add(scroll);

            card.Child = cardCorpo;
            grid.Children.Add(card);
            return grid;
        }


        /// <summary>
        /// Rebuilds the review list from _groups and updates the summary. Example: three groups,
        /// two of them holding five views in total, give "2 de 3 pranchas com vistas · 5 vistas".
        /// </summary>
        private void _RefreshPaginaGerar()
        {
            if (_gerarResumoPanel == null) return;
            _gerarResumoPanel.Children.Clear();

            int pranchasComVistas = _groups.Count(x => x.Items.Count > 0);
            int totalVistas = _groups.Sum(x => x.Items.Count);

            if (_lblGerarResumo != null)
                _lblGerarResumo.Text = _groups.Count == 0
                    ? ""
                    : (pranchasComVistas + " de " + _groups.Count + (_groups.Count == 1 ? " prancha" : " pranchas") +
                       " com vistas  ·  " + totalVistas + (totalVistas == 1 ? " vista" : " vistas"));

            if (_groups.Count == 0)
            {
                _gerarResumoPanel.Children.Add(_EstadoVazio(ICONE_PRANCHA,
                    "Nenhuma prancha montada. Volte para Montar e monte pelo menos uma."));
                return;
            }

            for (int i = 0; i < _groups.Count; i++)
                _gerarResumoPanel.Children.Add(_CartaoPranchaGerar(_groups[i], i));
        }




        /// <summary>
        /// Builds one review card for a group: a sheet thumbnail, then the name and details, then a
        /// view-count chip. A group with no views is styled with the error brushes and an alert
        /// icon.
        /// </summary>
        private Border _CartaoPranchaGerar(SheetGroup g, int indice)
        {
            var template = _TemplateDoGrupo(g);
            bool semVistas = g.Items.Count == 0;

            var card = new Border
            {
                Background = semVistas ? ArtemisTheme.StatusErroFundoBrush : ArtemisTheme.FundoSecaoSutilBrush,
                BorderBrush = semVistas ? ArtemisTheme.StatusErroTextoBrush : ArtemisTheme.BordaSutilBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 8)
            };

            var linha = new Grid();
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // ── Miniatura da folha com os destinos (compartilhada com o preview) ──
            var frame = new Border
            {
                Width = 124, Height = 88,
                CornerRadius = new CornerRadius(4), Padding = new Thickness(2),
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaSutilBrush, BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center
            };
            frame.Child = _MiniaturaDaPrancha(g, template, TITULO_MIN_PX, 84);
            Grid.SetColumn(frame, 0);
            linha.Children.Add(frame);

            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

            var tituloLinha = new Grid();
            tituloLinha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            tituloLinha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var icoFolha = _IconePath(semVistas ? ICONE_ALERTA : ICONE_FOLHA,
                semVistas ? ArtemisTheme.StatusErroTextoBrush : ArtemisTheme.BotaoPrimarioBrush, 16, 1.5);
            icoFolha.Margin = new Thickness(0, 0, 6, 0);
            icoFolha.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(icoFolha, 0);
            tituloLinha.Children.Add(icoFolha);
            var txtNomePrancha = new TextBlock
            {
                Text = (indice + 1) + ". " + g.Name,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                FontFamily = M_FONTE,
                Foreground = semVistas ? ArtemisTheme.StatusErroTextoBrush : ArtemisTheme.TextoTituloBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(txtNomePrancha, 1);
            tituloLinha.Children.Add(txtNomePrancha);
            info.Children.Add(tituloLinha);

            string texto;
            if (semVistas)
                texto = "Sem vistas: esta prancha nao sera criada.";
            else
            {
                // Divisor regions are left out of the zone count, so "aloc de nRegions" compares
                // assigned zones with real placement zones only.
                int nRegions = template != null ? template.Regions.Count(r => r.RegionType != "divisor") : 0;
                int aloc = template != null ? _AtribuicoesResolvidas(g, template).Count : 0;
                // The sheet size comes from the template, then from the group, and "?" if neither
                // has one. Layout details appear only when a template was found.
                texto = "Folha " + (template?.SheetSizeName ?? (g.SheetSizeName ?? "?")) +
                        (template != null ? "  ·  Layout " + template.Name + "  ·  " + aloc + " de " + nRegions +
                         (nRegions == 1 ? " zona" : " zonas") : "");
                int nPos = g.Posicoes != null ? g.Posicoes.Count : 0;
                if (nPos > 0) texto += "  ·  " + nPos + (nPos == 1 ? " vista em posicao livre" : " vistas em posicao livre");
            }
            info.Children.Add(new TextBlock
            {
                Text = texto,
                FontSize = 11, FontFamily = M_FONTE,
                Foreground = semVistas ? ArtemisTheme.StatusErroTextoBrush : ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(22, 3, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });

            if (!semVistas)
            {
                // Only the first four view names are listed, with " …" added when there are more;
                // six views show four names and the ellipsis.
                string nomes = string.Join(", ", g.Items.Select(x => x.Name).Take(4)) + (g.Items.Count > 4 ? " …" : "");
                info.Children.Add(new TextBlock
                {
                    Text = nomes, FontSize = 10.5, FontFamily = M_FONTE,
                    Foreground = ArtemisTheme.TextoCorpoBrush,
                    Margin = new Thickness(22, 2, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
            }

            Grid.SetColumn(info, 1);
            linha.Children.Add(info);

            var chipVistas = new Border
            {
                Background = semVistas ? ArtemisTheme.StatusErroTextoBrush : ArtemisTheme.BotaoPrimarioBrush,
                CornerRadius = new CornerRadius(M_RAIO_CHIP),
                Padding = new Thickness(ESCALA_MAX, 3, ESCALA_MAX, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };
            // The chip repeats the item count with singular or plural wording, e.g. "1 vista" or
            // "3 vistas".
            chipVistas.Child = new TextBlock
            {
                Text = g.Items.Count + (g.Items.Count == 1 ? " vista" : " vistas"),
                FontSize = 10.5, FontWeight = FontWeights.SemiBold, FontFamily = M_FONTE,
                Foreground = ArtemisTheme.TextoSobreAcentoBrush
            };
            Grid.SetColumn(chipVistas, 2);
            linha.Children.Add(chipVistas);

            card.Child = linha;
            return card;
        }
        #endregion
    }
}
