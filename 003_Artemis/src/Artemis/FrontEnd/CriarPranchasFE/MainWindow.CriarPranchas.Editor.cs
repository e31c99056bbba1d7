/*
 * Draws a template editor on a WPF canvas: a sheet rectangle scaled to fit the canvas, a dashed
 * usable area inside its margins, and one rectangle per template region placed by percentages of
 * that usable area. _RefreshEditorCanvasInteractive clears and rebuilds every child on each call.
 * It also caches the sheet offset, margins and usable size in fields that the coordinate helpers
 * and hit tests read afterwards. The mouse handlers form a small state machine on _canvasMode and
 * _editorPanning: button down picks panning, dragging or rubber-band creation and captures the
 * mouse on the canvas, move updates and redraws, and button up commits and resets. Region
 * percentages measure Y upward from the bottom of the usable area, so every pixel conversion flips
 * the vertical axis. A separate helper runs looping keyframe animations that walk a dot around a
 * rectangle.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using CriarPranchasEngine;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        // ─── Estado de interação no editor ─────────────────────────────────
        private enum CanvasInteractionMode { None, CreatingRegion, DraggingRegion, ResizingRegion }

        // ─── Animações LED ────────────────────────────────────────────────────

        /// <summary>
        /// Anima um dot (Ellipse) em Canvas: percorre X até t1, desce em Y até t2,
        /// volta em X até t3 e sobe em Y até o fim do ciclo.
        /// Opacidade: acende até 3%, fica em fullOpacity até 95% e apaga no fim.
        /// Offset: toda a animação começa em beginSec para defasar os pontos.
        /// </summary>
        private void _AnimateLedDot(Ellipse dot, double W, double H,
            double t1, double t2, double t3,
            double duration, double halfSize, double beginSec, double fullOpacity)
        {
            // BeginTime delays only the first cycle; after that each cycle repeats every duration
            // seconds, so dots started with different beginSec values stay out of phase by that
            // amount.
            var offset = TimeSpan.FromSeconds(beginSec);
            var rep = RepeatBehavior.Forever;

            // X and Y run as two keyframe tracks over the same duration and together trace the
            // rectangle clockwise: top edge until t1, right edge until t2, bottom edge until t3,
            // left edge until the end. t1 < t2 < t3 are fractions between 0 and 1, not percentages
            // from 0 to 100.
            var animX = new DoubleAnimationUsingKeyFrames
            {
                RepeatBehavior = rep,
                BeginTime = offset,
                Duration = new Duration(TimeSpan.FromSeconds(duration))
            };
            // Subtracting halfSize from Canvas.Left and Canvas.Top puts the dot's centre on the
            // path rather than its top-left corner; with W = 200 and halfSize = 3, Left runs from
            // -3 to 197.
            animX.KeyFrames.Add(new LinearDoubleKeyFrame(-halfSize, KeyTime.FromPercent(0)));
            animX.KeyFrames.Add(new LinearDoubleKeyFrame(W - halfSize, KeyTime.FromPercent(t1)));
            // Repeating the value from t1 to t2 holds X still while Y travels down the right edge.
            animX.KeyFrames.Add(new LinearDoubleKeyFrame(W - halfSize, KeyTime.FromPercent(t2)));
            animX.KeyFrames.Add(new LinearDoubleKeyFrame(-halfSize, KeyTime.FromPercent(t3)));
            // Holding X from t3 to the end keeps the dot on the left edge while it climbs, and the
            // end value equals the start value, so each repeat begins without a jump.
            animX.KeyFrames.Add(new LinearDoubleKeyFrame(-halfSize, KeyTime.FromPercent(1.0)));
            dot.BeginAnimation(Canvas.LeftProperty, animX);

            var animY = new DoubleAnimationUsingKeyFrames
            {
                RepeatBehavior = rep,
                BeginTime = offset,
                Duration = new Duration(TimeSpan.FromSeconds(duration))
            };
            // Y stays at the top until t1, so the first leg is purely horizontal.
            animY.KeyFrames.Add(new LinearDoubleKeyFrame(-halfSize, KeyTime.FromPercent(0)));
            animY.KeyFrames.Add(new LinearDoubleKeyFrame(-halfSize, KeyTime.FromPercent(t1)));
            animY.KeyFrames.Add(new LinearDoubleKeyFrame(H - halfSize, KeyTime.FromPercent(t2)));
            animY.KeyFrames.Add(new LinearDoubleKeyFrame(H - halfSize, KeyTime.FromPercent(t3)));
            animY.KeyFrames.Add(new LinearDoubleKeyFrame(-halfSize, KeyTime.FromPercent(1.0)));
            dot.BeginAnimation(Canvas.TopProperty, animY);

            var animOp = new DoubleAnimationUsingKeyFrames
            {
                RepeatBehavior = rep,
                BeginTime = offset,
                Duration = new Duration(TimeSpan.FromSeconds(duration))
            };
            // Fading in over the first 3% and out over the last 5% hides the dot at the corner
            // where each loop wraps around.
            animOp.KeyFrames.Add(new LinearDoubleKeyFrame(0.0, KeyTime.FromPercent(0))); // início invisível
            animOp.KeyFrames.Add(new LinearDoubleKeyFrame(fullOpacity, KeyTime.FromPercent(0.03)));
            animOp.KeyFrames.Add(new LinearDoubleKeyFrame(fullOpacity, KeyTime.FromPercent(0.95)));
            animOp.KeyFrames.Add(new LinearDoubleKeyFrame(0.0, KeyTime.FromPercent(1.0))); // fim invisível
            // Each BeginAnimation call replaces any animation already running on that property, so
            // calling this again on the same dot restarts it with the new parameters instead of
            // stacking.
            dot.BeginAnimation(UIElement.OpacityProperty, animOp);
        }

        // ─── Desenho do canvas interativo ──────────────────────────────────

        private void _RefreshEditorCanvasInteractive()
        {
            // Nothing is drawn until both the canvas and the template exist. Clear discards every
            // rectangle, label and handle from the previous pass, which is why all their event
            // handlers are created again below.
            if (_editorCanvas == null || _editingTemplate == null) return;
            _editorCanvas.Children.Clear();

            // Fundo do canvas conforme modo
            if (_editorEditMode)
            {
                // Edit (expanded) mode shows a tinted background and a hand cursor, and it is the
                // only mode in which the pan offsets are applied.
                _editorCanvas.Background = _Brush("#F0F6FF");
                _editorCanvas.Cursor = Cursors.Hand;
            }
            else
            {
                _editorCanvas.Background = Brushes.White;
                _editorCanvas.Cursor = Cursors.Arrow;
            }

            // Falls back to "A1" when the combo box is missing, has no selection, or its item's
            // Tag is not a string.
            string sizeName = "A1";
            if (_cmbEditorSheetSize != null
                && _cmbEditorSheetSize.SelectedItem is ComboBoxItem selectedItem
                && selectedItem.Tag is string sn)
                sizeName = sn;

            // The chosen size is written into the template on every redraw, so changing the combo
            // and refreshing is enough to store it.
            _editingTemplate.SheetSizeName = sizeName;

            var allSizes = SheetSize.GetStandardSizes();
            // A name not found among the standard sizes falls back to the first standard size.
            var currentSheetSize = allSizes.FirstOrDefault(s => s.Name == sizeName) ?? allSizes[0];
            _currentSheetSize = currentSheetSize;

            double canvasW = _editorCanvas.Width;
            double canvasH = _editorCanvas.Height;

            // Calcular escala para caber a folha com margem
            double margin = 15;
            double scaleW = (canvasW - margin * 2) / currentSheetSize.WidthMm;
            double scaleH = (canvasH - margin * 2) / currentSheetSize.HeightMm;
            // The scale in pixels per millimetre is the smaller axis ratio after a 15 px margin on
            // each side, times _editorZoom. Example: a 200 x 100 mm sheet on a 430 x 330 canvas
            // gives scaleW = 400 / 200 = 2 and scaleH = 300 / 100 = 3, so the scale is 2 at zoom
            // 1.
            double scale = Math.Min(scaleW, scaleH) * _editorZoom;

            // Continuing the example, the sheet is 400 x 200 px.
            double sheetPixelW = currentSheetSize.WidthMm * scale;
            double sheetPixelH = currentSheetSize.HeightMm * scale;

            // Centralizar a folha + pan
            double sheetX = (canvasW - sheetPixelW) / 2 + (_editorEditMode ? _editorPanX : 0);
            // Centring gives ((430 - 400) / 2, (330 - 200) / 2) = (15, 65) in the example, plus
            // the pan offsets only in edit mode.
            double sheetY = (canvasH - sheetPixelH) / 2 + (_editorEditMode ? _editorPanY : 0);

            // Desenhar folha (fundo branco com borda)
            var sheetRect = new Rectangle
            {
                Width = sheetPixelW,
                Height = sheetPixelH,
                Fill = Brushes.White,
                Stroke = _Brush("#333333"),
                StrokeThickness = 1.5,
                IsHitTestVisible = false
            };
            // The sheet and margin rectangles are not hit-test visible, so clicks on them reach
            // the canvas handlers, which decide by coordinates.
            Canvas.SetLeft(sheetRect, sheetX);
            Canvas.SetTop(sheetRect, sheetY);
            _editorCanvas.Children.Add(sheetRect);

            // Desenhar margens (área utilizável)
            double marginLeftPx = currentSheetSize.MarginLeft * scale;
            // Margins are in millimetres and use the same scale; the dashed rectangle marks the
            // usable area that all region percentages refer to.
            double marginRightPx = currentSheetSize.MarginRight * scale;
            double marginTopPx = currentSheetSize.MarginTop * scale;
            double marginBottomPx = currentSheetSize.MarginBottom * scale;
            var marginRect = new Rectangle
            {
                Width = sheetPixelW - marginLeftPx - marginRightPx,
                Height = sheetPixelH - marginTopPx - marginBottomPx,
                Fill = Brushes.Transparent,
                Stroke = _Brush("#C0C8DC"),
                StrokeThickness = 0.5,
                StrokeDashArray = new DoubleCollection { 4, 2 },
                IsHitTestVisible = false
            };
            Canvas.SetLeft(marginRect, sheetX + marginLeftPx);
            Canvas.SetTop(marginRect, sheetY + marginTopPx);
            _editorCanvas.Children.Add(marginRect);

            // Armazenar offsets para conversão de coordenadas
            _sheetOffsetX = sheetX;
            // These cached values describe the latest drawing and are read by _PercentToPixels,
            // _PixelsToPercent and _IsPointInUsableArea. They only change when this method runs
            // again after a zoom, pan or size change.
            _sheetOffsetY = sheetY;
            _sheetMarginLeftPx = marginLeftPx;
            _sheetMarginTopPx = marginTopPx;
            // The usable size comes from the sheet's UsableWidth and UsableHeight rather than
            // being recomputed from the margins.
            _usableWidthPx = currentSheetSize.UsableWidth * scale;
            _usableHeightPx = currentSheetSize.UsableHeight * scale;

            // ── Desenhar Regiões ──
            for (int ri = 0; ri < _editingTemplate.Regions.Count; ri++)
            {
                // The index is copied into a loop-local so each click handler keeps the index of
                // its own region.
                int capturedRi = ri;
                var region = _editingTemplate.Regions[ri];

                // Converts the region to canvas pixels using the geometry cached just above.
                _PercentToPixels(region, out double rx, out double ry, out double rw, out double rh);

                // Regiões de divisão são desenhadas com preenchimento forte e sem nome.
                bool isDivision = region.RegionType == "divisor";

                // Selection is tracked by index into Regions, not by object.
                bool isSelected = (ri == _selectedRegionIndex);
                // The region type's colour string comes from LayoutManager and is parsed by
                // ColorConverter. The stroke uses it solid; the fill uses alpha 180 for divisors
                // and 50 for other types.
                var color = (Color)ColorConverter.ConvertFromString(
                    LayoutManager.GetRegionTypeColor(region.RegionType));

                // Width and height are kept at least 1 px so a region with zero size still shows
                // and can be clicked. Stroke thickness is 2 when selected, otherwise 0.5 for
                // divisors and 1.5 for others.
                var ellipse = new Rectangle
                {
                    Width = Math.Max(rw, 1),
                    Height = Math.Max(rh, 1),
                    Fill = isDivision
                        ? new SolidColorBrush(Color.FromArgb(180, color.R, color.G, color.B))
                        : new SolidColorBrush(Color.FromArgb(50, color.R, color.G, color.B)),
                    Stroke = new SolidColorBrush(color),
                    StrokeThickness = isSelected ? 2.0 : (isDivision ? 0.5 : 1.5),
                    Cursor = Cursors.SizeAll
                };
                Canvas.SetLeft(ellipse, rx);
                Canvas.SetTop(ellipse, ry);

                // Pressing a region selects it and starts a drag. It stores the mouse point and
                // the region's starting percentages so each move is measured from the start, not
                // accumulated.
                ellipse.MouseLeftButtonDown += (s, e) =>
                {
                    // Ignored while another interaction runs, or when the captured index is past
                    // the end because the list shrank after this rectangle was drawn.
                    if (_canvasMode != CanvasInteractionMode.None) return;
                    if (capturedRi >= _editingTemplate.Regions.Count) return;

                    // Setting Handled keeps the press from being treated again by handlers further
                    // along the route.
                    e.Handled = true;
                    _selectedRegionIndex = capturedRi;

                    // Iniciar arraste
                    _draggingRegionIndex = capturedRi;
                    _canvasMode = CanvasInteractionMode.DraggingRegion;
                    _dragStartMouse = e.GetPosition(_editorCanvas);
                    var rr = _editingTemplate.Regions[capturedRi];
                    _dragStartXPct = rr.XPercent;
                    _dragStartYPct = rr.YPercent;

                    // Capture goes to the canvas rather than the rectangle because the redraw
                    // right after removes this rectangle; canvas capture keeps move and up events
                    // reaching the canvas handlers for the whole drag.
                    _editorCanvas.CaptureMouse();
                    _RefreshEditorCanvasInteractive();
                };
                _editorCanvas.Children.Add(ellipse);

                // Nome da região (label como TextBlock para permitir duplo clique no nome)
                if (!isDivision)
                {
                    // Only non-divisor regions get a label. The text wraps within the region width
                    // less 4 px, at 8 pt when the region is wider than 60 px and 6.5 pt otherwise.
                    var label = new TextBlock
                    {
                        Text = region.Name,
                        FontSize = rw > 60 ? 8 : 6.5,
                        Foreground = new SolidColorBrush(color),
                        FontWeight = FontWeights.SemiBold,
                        FontFamily = new FontFamily("Segoe UI"),
                        TextWrapping = TextWrapping.Wrap,
                        Width = Math.Max(rw - 4, 1),
                        IsHitTestVisible = true,
                        Cursor = Cursors.IBeam,
                        ToolTip = "Clique duas vezes para renomear"
                    };
                    Canvas.SetLeft(label, rx + 2);
                    Canvas.SetTop(label, ry + 2);

                    int regIdxLabel = capturedRi;
                    // Only double clicks are handled here, starting the rename of this region;
                    // single clicks stay unhandled and continue along the route.
                    label.MouseLeftButtonDown += (s, e2) => { if (e2.ClickCount >= 2) { _IniciarEdicaoNomeRegiao(regIdxLabel); e2.Handled = true; } };

                    _editorCanvas.Children.Add(label);
                }

                // Handles de resize (apenas para a região selecionada que não seja divisão)
                if (isSelected && !isDivision)
                {
                    // Handles are added only for the selected non-divisor region, using the pixel
                    // rectangle just computed.
                    _AddResizeHandles(capturedRi, rx, ry, rw, rh);
                }
            }

            // ── Botões "+" de adjacência ─────────────────────
            _DrawAdjacencyPlusButtons();
        }

        // ─── Mouse no canvas ───────────────────────────────────────────────

        private void _EditorCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_editingTemplate == null) return;

            // Any exception from taking focus is swallowed so it cannot stop the click from being
            // processed.
            try { _editorCanvas?.Focus(); } catch { }

            // Verificar duplo clique (alternar modo de edição) antes de tudo
            if (e.ClickCount >= 2)
            {
                // Double clicks are checked before the interaction-mode test, so they act even
                // during an interaction. Outside the usable area they toggle edit mode; inside
                // they only clear the selection.
                var dblPt = e.GetPosition(_editorCanvas);
                // Duplo-clique exterior à área útil → alternar modo editar/expandido
                if (!_IsPointInUsableArea(dblPt))
                {
                    // Toggling clears the selection, the mode and any rubber band. Leaving edit
                    // mode also resets zoom to 1 and pan to zero, so the normal view is always the
                    // fitted, centred sheet.
                    _editorEditMode = !_editorEditMode;
                    _selectedRegionIndex = -1;
                    _canvasMode = CanvasInteractionMode.None;
                    if (_selectionRect != null) { _editorCanvas.Children.Remove(_selectionRect); _selectionRect = null; }
                    // Resetar zoom e pan ao sair do modo expandido
                    if (!_editorEditMode) { _editorZoom = 1.0; _editorPanX = 0; _editorPanY = 0; }
                    _RefreshEditorCanvasInteractive();
                    e.Handled = true;
                    return;
                }
                // Duplo-clique na área útil → deseleciona
                _selectedRegionIndex = -1;
                _RefreshEditorCanvasInteractive();
                e.Handled = true;
                return;
            }

            // A single press is ignored while a drag, resize or creation is already running.
            if (_canvasMode != CanvasInteractionMode.None) return;

            Point pt = e.GetPosition(_editorCanvas);

            // Modo expandido: clique fora da área útil arrasta a folha; dentro continua normal.
            if (_editorEditMode && !_IsPointInUsableArea(pt))
            {
                // Panning starts only in edit mode with the press outside the usable area. The
                // start point is moved on every mouse move.
                _editorPanning = true;
                _editorPanStart = pt;
                _editorCanvas.CaptureMouse();
                _editorCanvas.Cursor = System.Windows.Input.Cursors.SizeAll;
                e.Handled = true;
                return;
            }

            // Click único: verificar se clicou dentro da área útil
            if (!_IsPointInUsableArea(pt))
            {
                // Clique exterior à área útil → deseleciona
                if (_selectedRegionIndex >= 0)
                {
                    // In normal mode a press outside the usable area clears the selection, and
                    // redraws only if something was selected.
                    _selectedRegionIndex = -1;
                    _RefreshEditorCanvasInteractive();
                }
                return;
            }

            // Desselecionar e iniciar criação de nova região
            _selectedRegionIndex = -1;

            // A press inside the usable area starts a rubber band: a zero-size dashed rectangle at
            // the press point that the move handler grows. It is not hit-test visible, so it does
            // not take mouse events.
            _canvasMode = CanvasInteractionMode.CreatingRegion;
            _selectionStartPoint = pt;
            _selectionRect = new Rectangle
            {
                Stroke = _Brush("#1464BE"),
                StrokeThickness = 1.2,
                StrokeDashArray = new DoubleCollection { 3, 2 },
                Fill = new SolidColorBrush(Color.FromArgb(40, 20, 100, 190)),
                Width = 0,
                Height = 0,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(_selectionRect, pt.X);
            Canvas.SetTop(_selectionRect, pt.Y);
            _editorCanvas.Children.Add(_selectionRect);

            // Canvas capture keeps move and up events arriving even when the pointer leaves the
            // canvas.
            _editorCanvas.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Handles panning first, then dispatches on _canvasMode; every branch works in canvas
        /// coordinates.
        /// </summary>
        private void _EditorCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (_editingTemplate == null) return;

            // Pan da folha
            if (_editorPanning && e.LeftButton == MouseButtonState.Pressed)
            {
                var curPt = e.GetPosition(_editorCanvas);
                // Each move adds only the distance since the previous move and then resets the
                // start, so the pan sums the whole path; moving x from 100 to 110 to 125 adds 10
                // and then 15.
                _editorPanX += (curPt.X - _editorPanStart.X);
                _editorPanY += (curPt.Y - _editorPanStart.Y);
                _editorPanStart = curPt;
                _RefreshEditorCanvasInteractive();
                e.Handled = true;
                return;
            }

            // Moves do nothing outside an interaction or once the button is released; the
            // button-up handler performs the reset.
            if (_canvasMode == CanvasInteractionMode.None) return;

            if (e.LeftButton != MouseButtonState.Pressed)
                return;

            var pt = e.GetPosition(_editorCanvas);

            if (_canvasMode == CanvasInteractionMode.CreatingRegion && _selectionRect != null)
            {
                // Min and Abs let the rubber band grow in any direction: dragging from (50, 80) to
                // (30, 120) gives left 30, top 80, width 20, height 40.
                double left = Math.Min(_selectionStartPoint.X, pt.X);
                double top = Math.Min(_selectionStartPoint.Y, pt.Y);
                double width = Math.Abs(pt.X - _selectionStartPoint.X);
                double height = Math.Abs(pt.Y - _selectionStartPoint.Y);
                Canvas.SetLeft(_selectionRect, left);
                Canvas.SetTop(_selectionRect, top);
                _selectionRect.Width = width;
                _selectionRect.Height = height;
            }
            else if (_canvasMode == CanvasInteractionMode.DraggingRegion
                     && _draggingRegionIndex >= 0 && _draggingRegionIndex < _editingTemplate.Regions.Count)
            {
                double deltaX = pt.X - _dragStartMouse.X;
                double deltaY = pt.Y - _dragStartMouse.Y;

                // Pixel deltas become percentages of the usable area, so 40 px on a 400 px wide
                // area is 10%. A zero usable size yields no movement instead of dividing by zero.
                double deltaXPct = _usableWidthPx > 0 ? deltaX / _usableWidthPx * 100.0 : 0;
                double deltaYPct = _usableHeightPx > 0 ? deltaY / _usableHeightPx * 100.0 : 0;

                var region = _editingTemplate.Regions[_draggingRegionIndex];
                double newX = _dragStartXPct + deltaXPct;
                // Y is subtracted because region Y grows upward while canvas Y grows downward:
                // moving 40 px down on a 400 px tall area lowers Y by 10.
                double newY = _dragStartYPct - deltaYPct;

                // Manter a região dentro da área útil
                newX = Math.Max(0, Math.Min(100 - region.WidthPercent, newX));
                // Clamping keeps the region inside the usable area: X stays between 0 and 100
                // minus width, and Y between 0 and 100 minus height.
                newY = Math.Max(0, Math.Min(100 - region.HeightPercent, newY));

                region.XPercent = newX;
                region.YPercent = newY;
                _RefreshEditorCanvasInteractive();
                // Both redraws run on every move, so the canvas and the region list follow the
                // drag live.
                _RefreshEditorRegions();
            }
            else if (_canvasMode == CanvasInteractionMode.ResizingRegion
                     && _resizingRegionIndex >= 0 && _resizingRegionIndex < _editingTemplate.Regions.Count)
            {
                double deltaX = pt.X - _resizeStartMouse.X;
                double deltaY = pt.Y - _resizeStartMouse.Y;

                double deltaXPct = _usableWidthPx > 0 ? deltaX / _usableWidthPx * 100.0 : 0;
                double deltaYPct = _usableHeightPx > 0 ? deltaY / _usableHeightPx * 100.0 : 0;

                var region = _editingTemplate.Regions[_resizingRegionIndex];
                // Topo da região no canvas em % (Y invertido no canvas)
                double bottomMmStart = 100 - _resizeStartYPct - _resizeStartHPct;
                double xPct = _resizeStartXPct;
                double wPct = _resizeStartWPct;
                double hPct = _resizeStartHPct;

                // The handle string may name two edges, and each letter present moves its edge.
                // All edges start from the values saved when the resize began, so the deltas are
                // absolute.
                if (_resizeHandle.Contains("w"))
                {
                    double newX = xPct + deltaXPct;
                    double newW = wPct - deltaXPct;
                    // The west edge moves with the mouse while the width changes the opposite way,
                    // with a 2% minimum. From X 10, W 20, a delta of -15 gives X -5, W 35, and
                    // clamping to the border gives X 0, W 30. A delta of +25 would give W -5, so W
                    // becomes 2 and X becomes 28, keeping the right edge at 30.
                    if (newW < 2) { newX = xPct + (wPct - 2); newW = 2; }
                    if (newX < 0) { newW -= (0 - newX); newX = 0; }
                    xPct = newX; wPct = newW;
                }
                if (_resizeHandle.Contains("e"))
                {
                    double newW = wPct + deltaXPct;
                    if (newW < 2) newW = 2;
                    // The east edge grows the width with the mouse, with a 2% minimum, and is cut
                    // so X + W never passes 100.
                    if (xPct + newW > 100) newW = 100 - xPct;
                    wPct = newW;
                }
                if (_resizeHandle.Contains("n"))
                {
                    // The north edge mirrors the west edge vertically: the top follows the mouse,
                    // the height shrinks, the minimum is 2%, and the top stops at 0.
                    double newBottom = bottomMmStart + deltaYPct;
                    double newH = hPct - deltaYPct;
                    if (newH < 2) { newBottom = bottomMmStart + (hPct - 2); newH = 2; }
                    if (newBottom < 0) { newH -= (0 - newBottom); newBottom = 0; }
                    bottomMmStart = newBottom; hPct = newH;
                }
                if (_resizeHandle.Contains("s"))
                {
                    double newH = hPct + deltaYPct;
                    if (newH < 2) newH = 2;
                    // The south edge mirrors the east edge: the lower edge at top + height stays
                    // at or above 100.
                    if (bottomMmStart + newH > 100) newH = 100 - bottomMmStart;
                    hPct = newH;
                }

                region.XPercent = xPct;
                // The top offset and height are converted back to a bottom-based Y; a top of 30
                // with a height of 20 gives Y 50.
                region.YPercent = 100 - bottomMmStart - hPct;
                region.WidthPercent = wPct;
                region.HeightPercent = hPct;
                _RefreshEditorCanvasInteractive();
                _RefreshEditorRegions();
            }
        }

        private void _EditorCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_editingTemplate == null) return;

            // Releasing a pan is handled separately and returns before the try/finally, so it
            // leaves the interaction mode as it is.
            if (_editorPanning)
            {
                _editorPanning = false;
                try { _editorCanvas.ReleaseMouseCapture(); } catch { }
                if (_editorCanvas != null) _editorCanvas.Cursor = System.Windows.Input.Cursors.Arrow;
                e.Handled = true;
                return;
            }

            try
            {
                // The rubber band is always removed, but it becomes a region only when it is at
                // least 4 px on each side, so a click without a drag creates nothing.
                if (_canvasMode == CanvasInteractionMode.CreatingRegion && _selectionRect != null)
                {
                    double left = Canvas.GetLeft(_selectionRect);
                    double top = Canvas.GetTop(_selectionRect);
                    double width = _selectionRect.Width;
                    double height = _selectionRect.Height;

                    _editorCanvas.Children.Remove(_selectionRect);
                    _selectionRect = null;

                    if (width >= 4 && height >= 4)
                    {
                        // Conversion fails when the usable area has no size or the clamped band is
                        // 0.5% or less on either axis, for example a band drawn almost entirely
                        // over the margin.
                        if (_PixelsToPercent(left, top, width, height, out double lPct, out double tPct, out double wPct, out double hPct))
                        {
                            // The name numbers the region one past the current count, so it is
                            // "Regiao 4" when three exist. The top-based band becomes a
                            // bottom-based Y: a band at top 20% with height 30% gets Y 50.
                            var newRegion = new LayoutRegion
                            {
                                Name = "Regiao " + (_editingTemplate.Regions.Count + 1),
                                RegionType = "livre",
                                XPercent = Math.Max(0, lPct),
                                YPercent = Math.Max(0, 100 - tPct - hPct),
                                WidthPercent = Math.Min(100, wPct),
                                HeightPercent = Math.Min(100, hPct)
                            };

                            _editingTemplate.Regions.Add(newRegion);
                            // The newly added region becomes the selection.
                            _selectedRegionIndex = _editingTemplate.Regions.Count - 1;
                            _RefreshEditorRegions();
                        }
                    }
                }
            }
            finally
            {
                // The finally block ends every interaction the same way: it resets the mode,
                // indices and handle, releases capture and redraws, even when creation was skipped
                // or threw.
                _canvasMode = CanvasInteractionMode.None;
                _draggingRegionIndex = -1;
                _resizingRegionIndex = -1;
                _resizeHandle = "";
                if (_editorCanvas.IsMouseCaptured)
                    _editorCanvas.ReleaseMouseCapture();
                _RefreshEditorCanvasInteractive();
            }
        }

        /// <summary>
        /// Discards an unfinished rubber band, but only once the canvas no longer holds mouse
        /// capture; while it is captured, the button-up handler does the cleanup.
        /// </summary>
        private void _EditorCanvas_CancelInteraction()
        {
            if (_canvasMode == CanvasInteractionMode.CreatingRegion && _selectionRect != null
                && !_editorCanvas.IsMouseCaptured)
            {
                _editorCanvas.Children.Remove(_selectionRect);
                _selectionRect = null;
                _canvasMode = CanvasInteractionMode.None;
            }
        }

        // ─── Conversão de coordenadas ──────────────────────────────────────

        private void _PercentToPixels(LayoutRegion r, out double rx, out double ry, out double rw, out double rh)
        {
            // Maps percentages onto the cached usable area, with the top pixel at 100 - Y - H
            // percent down. A usable area at (40, 60) sized 400 x 300 px and a region X 10, Y 10,
            // W 25, H 20 give left 80, top 60 + 300 * 70 / 100 = 270, and size 100 x 60.
            rx = _sheetOffsetX + _sheetMarginLeftPx + (_usableWidthPx * r.XPercent / 100.0);
            ry = _sheetOffsetY + _sheetMarginTopPx + (_usableHeightPx * (100.0 - r.YPercent - r.HeightPercent) / 100.0);
            rw = _usableWidthPx * r.WidthPercent / 100.0;
            rh = _usableHeightPx * r.HeightPercent / 100.0;
        }

        /// <summary>Converte coordenada de pixel no canvas para percentuais (com clamping).</summary>
        private bool _PixelsToPercent(double x, double y, double w, double h,
            out double leftPct, out double topPct, out double wPct, out double hPct)
        {
            // The outputs are set to zero first, so they are defined even when false is returned.
            leftPct = 0; topPct = 0; wPct = 0; hPct = 0;

            if (_usableWidthPx <= 0 || _usableHeightPx <= 0) return false;

            double minX = _sheetOffsetX + _sheetMarginLeftPx;
            double minY = _sheetOffsetY + _sheetMarginTopPx;

            // Both corners are clamped into the usable area before conversion, so a band crossing
            // the margin keeps only its inside part. topPct is measured from the top, and the
            // caller flips it.
            double clampX = Math.Max(minX, Math.Min(minX + _usableWidthPx, x));
            double clampY = Math.Max(minY, Math.Min(minY + _usableHeightPx, y));
            double clampR = Math.Max(minX, Math.Min(minX + _usableWidthPx, x + w));
            double clampB = Math.Max(minY, Math.Min(minY + _usableHeightPx, y + h));

            leftPct = (clampX - minX) / _usableWidthPx * 100.0;
            topPct = (clampY - minY) / _usableHeightPx * 100.0;
            wPct = (clampR - clampX) / _usableWidthPx * 100.0;
            hPct = (clampB - clampY) / _usableHeightPx * 100.0;

            // Succeeds only when both the width and height percentages exceed 0.5.
            return wPct > 0.5 && hPct > 0.5;
        }

        /// <summary>
        /// Hit test against the cached usable area with inclusive edges; it reflects the geometry
        /// of the last refresh.
        /// </summary>
        private bool _IsPointInUsableArea(Point pt)
        {
            double minX = _sheetOffsetX + _sheetMarginLeftPx;
            double minY = _sheetOffsetY + _sheetMarginTopPx;
            return pt.X >= minX && pt.X <= minX + _usableWidthPx
                && pt.Y >= minY && pt.Y <= minY + _usableHeightPx;
        }
    }
}
