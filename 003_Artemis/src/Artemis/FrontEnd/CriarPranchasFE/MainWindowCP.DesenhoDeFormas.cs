/*
 * Draws sheet shapes onto a WPF Canvas and runs the mouse and keyboard interaction for creating,
 * selecting, dragging, reshaping and deleting them. Mouse presses arrive at _DesenhoDown, which
 * either starts a drag (one shape, several selected shapes, or a single vertex) or appends
 * millimetre points to _pontosTmp. _DesenhoMove then moves the dragged points in memory or redraws
 * the dashed preview, and _DesenhoUp or _FecharForma commits the result through _edicao and
 * _DepoisDeEditar. The drag fields (_formaArrId, _formaArrIni, _formaArrPontos0, _formaArrVarios,
 * _formaVerticeAtivo, _formaArrAtivo) are set together on press and reset together on release or
 * cancel. Ortho mode snaps a point onto the horizontal or vertical through a reference point,
 * combining the _ortoLigado toggle with a held Shift.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Artemis.FrontEnd.Shared;
using CriarPranchasEngine;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        /// <summary>
        /// Adds the elements for one shape to canvas c in back-to-front order: selection halo,
        /// hatch fill, then the stroked polyline. Text shapes become a single TextBlock instead.
        /// Points are converted from mm to pixels with _PxDoMm, and sizes are multiplied by
        /// _geoFolha.Escala.
        /// </summary>
        private void _DesenharForma(Canvas c, FormaNaFolha f, bool sel)
        {
            var cor = new SolidColorBrush(Color.FromRgb((byte)f.R, (byte)f.G, (byte)f.B));
            // Stroke width is the weight's mm thickness times the scale, clamped to at least 1.
            // For example, 0.25 mm at scale 2 gives 0.5, which is raised to 1.0 so thin weights
            // stay visible.
            double wMm = Math.Max(1.0, EstiloDeForma.MmDoPeso(f.Peso) * _geoFolha.Escala);
            if (f.Tipo == TipoForma.Texto)
            {
                // A text shape with no anchor point draws nothing.
                if (f.Pontos.Count == 0) { return; }
                var pos = _PxDoMm(f.Pontos[0]);
                // Font size is the text height in mm times the scale times 1.3, with a floor of 5.
                // The block ignores hit testing, so picking is done by geometry in _FormaNoPonto
                // instead.
                var tb = new TextBlock
                {
                    Text = f.Texto,
                    FontSize = Math.Max(5.0, f.AlturaMm * _geoFolha.Escala * 1.3),
                    FontFamily = M_FONTE,
                    Foreground = cor,
                    IsHitTestVisible = false
                };
                // Selected text gets a highlight background in place of the halo that other shapes
                // get.
                if (sel) { tb.Background = ArtemisTheme.NavAtivoFundoBrush; }
                Canvas.SetLeft(tb, pos.X);
                Canvas.SetTop(tb, pos.Y);
                c.Children.Add(tb);
                return;
            }
            var pts = new PointCollection();
            // Amostrar turns every non-text shape into a sampled point list, so arcs and circles
            // are drawn as polylines like the rest.
            foreach (var p in CriarPranchasEngine.GeometriaDeForma.Amostrar(f)) { pts.Add(_PxDoMm(p)); }
            if (sel)
            {
                // The halo is 5 wider than the stroke and is added first, so it shows only as a
                // border behind the stroke.
                var halo = new Polyline { Points = pts, Stroke = ArtemisTheme.NavAtivoFundoBrush, StrokeThickness = wMm + 5.0, IsHitTestVisible = false };
                halo.StrokeLineJoin = PenLineJoin.Round;
                c.Children.Add(halo);
            }
            // Hachura: a região recebe um preenchimento de linhas meio transparente
            if (f.Tipo == TipoForma.Hachura)
            {
                // The fill reuses the same points; a Polygon closes itself, so the region is
                // filled even if the outline is open.
                var preenche = new Polygon { Points = pts, Fill = _PincelHachura(cor), IsHitTestVisible = false };
                c.Children.Add(preenche);
            }
            var pl = new Polyline { Points = pts, Stroke = cor, StrokeThickness = wMm, IsHitTestVisible = false };
            pl.StrokeLineJoin = PenLineJoin.Round;
            var traco = EstiloDeForma.Traco(f.Padrao);
            if (traco.Length > 0)
            {
                var dash = new DoubleCollection();
                // Dash lengths come in mm, but StrokeDashArray counts in multiples of the stroke
                // thickness. Each length is therefore scaled and divided by wMm, with a floor of
                // 0.5. For example, 3 mm at scale 2 with width 1 gives 6.
                foreach (var t in traco) { dash.Add(Math.Max(0.5, t * _geoFolha.Escala / wMm)); }
                pl.StrokeDashArray = dash;
            }
            // Only the main stroke carries the shape id in its Tag; the halo and the fill stay
            // untagged.
            pl.Tag = "forma:" + f.Id;
            c.Children.Add(pl);
        }

        /// <summary>
        /// Builds an 8 by 8 tile holding one diagonal from bottom-left to top-right. It uses a 0.8
        /// pen in the given colour and repeats in absolute pixel units, so the line spacing stays 8
        /// whatever the size of the region.
        /// </summary>
        private static System.Windows.Media.Brush _PincelHachura(System.Windows.Media.Brush cor)
        {
            // Linhas a 45º, bem espacadas
            var grupo = new System.Windows.Media.GeometryGroup();
            grupo.Children.Add(new System.Windows.Media.LineGeometry(new Point(0, 8), new Point(8, 0)));
            var pin = new System.Windows.Media.DrawingBrush(new System.Windows.Media.GeometryDrawing(null, new System.Windows.Media.Pen(cor, 0.8), grupo));
            pin.TileMode = System.Windows.Media.TileMode.Tile;
            pin.Viewport = new Rect(0, 0, 8, 8);
            pin.ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute;
            pin.Viewbox = new Rect(0, 0, 8, 8);
            pin.ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute;
            pin.Opacity = 0.75;
            return pin;
        }

        /// <summary>
        /// Builds a shape from the clicked points, with the live cursor point appended when
        /// comElastico is set. Each pair is copied, so the result shares no arrays with _pontosTmp.
        /// It returns null when there are no points or the tool is unknown.
        /// </summary>
        private FormaNaFolha _FormaEmCurso(bool comElastico)
        {
            var pts = _pontosTmp.Select(p => new[] { p[0], p[1] }).ToList();
            if (comElastico && _pontoElastico != null) { pts.Add(new[] { _pontoElastico[0], _pontoElastico[1] }); }
            if (pts.Count == 0) { return null; }
            string kind;
            switch (_ferramenta)
            {
                case "linha": kind = "Linha"; break;
                // An arc needs exactly three points; with fewer it previews as a polyline.
                case "arco": kind = pts.Count == 3 ? "Arco" : "Polilinha"; break;
                case "circulo": kind = "Circulo"; break;
                case "retangulo": kind = "Retangulo"; break;
                // Hatch, triangle and polygon also preview as a polyline until three points exist.
                // For example, a polygon with two clicks plus the cursor makes three and becomes a
                // Poligono.
                case "hachura": kind = pts.Count >= 3 ? "Hachura" : "Polilinha"; break;
                case "triangulo":
                case "poligono": kind = pts.Count >= 3 ? "Poligono" : "Polilinha"; break;
                default: return null;
            }
            var lista = new List<double>();
            if (kind == "Arco")
            {
                // Clicado: inicio, fim, depois o ponto do meio do arco. A forma guarda:
                // inicio, passagem, fim
                pts = new List<double[]> { pts[0], pts[2], pts[1] };
            }
            // Flattens the points to x0, y0, x1, y1 and so on, the layout FabricaDeForma.Nova
            // receives.
            foreach (var p in pts) { lista.Add(p[0]); lista.Add(p[1]); }
            // Colour, weight and dash pattern come from the current brush settings.
            var f = FabricaDeForma.Nova(kind, lista.ToArray(), _corR, _corG, _corB, _pesoForma, _padraoForma);
            if (kind == "Hachura")
            {
                f.TipoRegiaoId = _tipoRegiaoSel;
                // The region name is looked up by the selected type id in _retrato.TiposRegiao. It
                // becomes empty when the snapshot or the list is missing or the id is not found.
                f.NomeTipoRegiao = _retrato != null && _retrato.TiposRegiao != null
                    ? (_retrato.TiposRegiao.FirstOrDefault(t => t.Id == _tipoRegiaoSel) != null ? _retrato.TiposRegiao.FirstOrDefault(t => t.Id == _tipoRegiaoSel).Nome : null) ?? ""
                    : "";
            }
            return f;
        }

        // Linha amarela tracejada viva durante a definicao da forma (nao entra no salvar)
        private void _DesenharElastica()
        {
            // Old preview elements are found by their "elastica" tag and removed first, so only
            // one preview ever exists.
            if (this._camadaDesenho == null || _pontosTmp == null) { return; }
            var velhos = _camadaDesenho.Children.OfType<FrameworkElement>().Where(x => string.Equals("elastica", x.Tag)).ToList();
            foreach (var el in velhos) { _camadaDesenho.Children.Remove(el); }
            // When the points have just been cleared, f is null and the method only removes the
            // old preview.
            var f = _FormaEmCurso(true);
            if (f == null) { return; }
            var pts = new PointCollection();
            foreach (var p in CriarPranchasEngine.GeometriaDeForma.Amostrar(f)) { pts.Add(_PxDoMm(p)); }
            // The preview has a fixed 1.2 width and a 4-3 dash pattern, independent of the shape's
            // own style.
            var pl = new Polyline { Points = pts, Stroke = ArtemisTheme.BotaoPrimarioBrush, StrokeThickness = 1.2, StrokeDashArray = new DoubleCollection { 4, 3 }, IsHitTestVisible = false };
            pl.Tag = "elastica";
            _camadaDesenho.Children.Add(pl);
        }

        // ----- Orto: restringe o arraste ao eixo dominante (horizontal ou vertical) -----

        // Liga pelo chip ou pela tecla F8; o Shift reverte por um momento sem mexer no chip
        private bool _OrtoAtivo
        {
            // Shift inverts the toggle rather than forcing ortho on: toggle on plus Shift gives
            // off, and toggle off plus Shift gives on.
            get { return _ortoLigado ^ ((_Teclas & ModifierKeys.Shift) != 0); }
        }

        /// <summary>
        /// Flips the persistent toggle, repaints the chip and replays the last mouse position under
        /// the new mode.
        /// </summary>
        private void _AlternarOrto()
        {
            _ortoLigado = !_ortoLigado;
            _RefreshChipOrto();
            // Mudar com o mouse parado refaz o ponto na hora (linha elastica, forma, pontas)
            _OrtoReaplicar();
        }

        private void _RefreshChipOrto()
        {
            // The chip may not exist yet, so the call is skipped quietly.
            if (_chipOrto == null) { return; }
            _chipOrto.Background = _ortoLigado ? ArtemisTheme.BotaoPrimarioBrush : Brushes.Transparent;
            _chipOrto.BorderBrush = ArtemisTheme.BotaoPrimarioBrush;
            ((TextBlock)_chipOrto.Child).Foreground = _ortoLigado ? ArtemisTheme.TextoSobreAcentoBrush : ArtemisTheme.BotaoPrimarioBrush;
        }

        /// <summary>
        /// Keeps the axis with the larger displacement from the reference and takes the other
        /// coordinate from the reference. For example, reference (0,0) and cursor (10,4) give
        /// (10,0), and the tie (3,3) gives (3,0). The point is returned unchanged when ortho is off
        /// or there is no reference.
        /// </summary>
        private double[] _MmEmOrto(double[] referencia, double[] mm)
        {
            // Empata no horizontal
            return _OrtoAtivo && referencia != null
                ? (Math.Abs(mm[0] - referencia[0]) >= Math.Abs(mm[1] - referencia[1]) ? new double[] { mm[0], referencia[1] } : new double[] { referencia[0], mm[1] })
                : mm;
        }

        // Linha, poligono e hachura seguem o orto, com o ultimo ponto como referencia
        private double[] _MmComOrto(double[] mm)
        {
            // The reference is the last placed point. Nothing snaps before the first click, and
            // circle, rectangle, arc and triangle never snap.
            return _pontosTmp == null || _pontosTmp.Count == 0 || (_ferramenta != "linha" && _ferramenta != "poligono" && _ferramenta != "hachura")
                ? mm
                : _MmEmOrto(_pontosTmp[_pontosTmp.Count - 1], mm);
        }

        // Referencia de uma ponta da forma: a outra ponta da mesma aresta (Python)
        private double[] _ReferenciaDaPonta(FormaNaFolha f, int i)
        {
            // The neighbour is read from _formaArrPontos0, the snapshot taken at press time, so
            // the reference does not move with the dragged vertex.
            if (f.Pontos.Count < 2) { return null; }
            // A line snaps against its other end.
            if (f.Tipo == TipoForma.Linha) { return _formaArrPontos0[i == 0 ? 1 : 0]; }
            // A polyline or polygon snaps against the previous vertex, and vertex 0 takes the last
            // vertex. Any other type gets null, so no snapping happens.
            if (
                f.Tipo == TipoForma.Polilinha
                || f.Tipo == TipoForma.Poligono
            ) { return _formaArrPontos0[(i > 0) ? (i - 1) : (f.Pontos.Count - 1)]; }
            return null;
        }

        private void _OrtoReaplicar()
        {
            // Nothing to replay until some mouse move has been recorded.
            if (!_ortoUltimoPx.HasValue) { return; }
            // Replays only during a vertex drag already past the movement threshold, or while
            // points are being placed.
            if ((_formaArrId != null && _formaVerticeAtivo && _formaArrAtivo) || (_pontosTmp != null && _pontosTmp.Count > 0))
            {
                _DesenhoMove(_ortoUltimoPx.Value);
            }
        }

        /// <summary>
        /// px is the canvas pixel position and cliques is the click count. Selection, erasing and
        /// text are handled in the first switch and return; the drawing tools fall through to the
        /// second switch.
        /// </summary>
        private void _DesenhoDown(Point px, int cliques)
        {
            var p = _PranchaDesenho();
            if (p == null || !_geoFolha.Valida || _ferramenta == null) { return; }
            var mm = _MmDoPx(px);
            // Kept for the 4-pixel drag threshold checked in _DesenhoMove and _DesenhoUp.
            _downPx = px;
            switch (_ferramenta)
            {
                case "selecionar":
                    // A forma selecionada ganha a ponta mais perto do clique; senao pega a
                    // forma clicada e o pincel a imita
                    var selecionada = _FormaSelecionada();
                    // Vertex grabbing is tried only with a single selected, unlocked shape; with
                    // extra selections the click goes to whole-shape handling.
                    var vert = ((_formasExtras == null || _formasExtras.Count == 0) && selecionada != null && !selecionada.Travada)
                        ? _VerticeNoPonto(selecionada, px)
                        : -1;
                    // Hatch vertices are editable only when EdicaoPranchas.HachuraLigada is set.
                    // Otherwise a footer warning is shown and the press is ignored.
                    if (vert >= 0 && selecionada.Tipo == TipoForma.Hachura && !CriarPranchasEngine.EdicaoPranchas.HachuraLigada)
                    {
                        _avisoTela = "A ponta da região não muda por aqui: arraste a região inteira"; _AtualizarRodapeTelaNova(); return;
                    }
                    // Starts a vertex drag. The point copy serves as the reference for ortho and
                    // as the restore data for cancel. _formaArrAtivo stays false until the mouse
                    // moves 4 pixels, and the mouse is captured so moves outside the canvas still
                    // arrive.
                    if (vert >= 0)
                    {
                        _formaVerticeAtivo = true;
                        _formaVertice = vert;
                        _formaArrId = selecionada.Id;
                        _formaArrIni = mm;
                        _formaArrAtivo = false;
                        _formaArrPontos0 = selecionada.Pontos.Select(q => new[] { q[0], q[1] }).ToList();
                        _formaArrVarios = null;
                        _camadaDesenho.CaptureMouse();
                        return;
                    }
                    var acertada = _FormaNoPonto(p, mm);
                    // Ctrl or Shift toggles membership in a primary _formaSelId plus the
                    // _formasExtras set. Clicking the primary promotes an extra to primary,
                    // clicking an extra removes it, and clicking any other shape adds it. For
                    // example, primary A with extras {B}: clicking A gives primary B and no
                    // extras.
                    if ((_Teclas & (ModifierKeys.Control | ModifierKeys.Shift)) != 0)
                    {
                        // Soma ou tira formas da selecao (a do pincel fica)
                        if (acertada == null) { return; }
                        if (_formasExtras == null) { _formasExtras = new HashSet<string>(); }
                        if (_formaSelId == null) { _formaSelId = acertada.Id; }
                        else if (acertada.Id == _formaSelId) { _formaSelId = _formasExtras.FirstOrDefault(); if (_formaSelId != null) { _formasExtras.Remove(_formaSelId); } }
                        else if (!_formasExtras.Remove(acertada.Id)) { _formasExtras.Add(acertada.Id); }
                        _RefreshEstiloDesenho();
                        _RenderFolha();
                        return;
                    }
                    if (acertada == null)
                    {
                        // Sem forma no ponto: seleciona o elemento da prancha que estiver ali
                        var envolvido = _ElementosSobOPonto(p, px).FirstOrDefault(q => q.Tipo != "forma");
                        // With no shape under the click, the first non-shape board element there
                        // is selected through the selection tool.
                        if (envolvido != null) { _EscolherFerramenta("selecionar"); _SelecionarAlvo(envolvido); return; }
                    }
                    // A plain click replaces the selection, or clears it on empty space. The
                    // exception is a click on an already selected shape while several are
                    // selected: the group is kept so it can be dragged together.
                    if (!(acertada != null && _EhFormaSelecionada(acertada.Id) && _formasExtras != null && _formasExtras.Count > 0))
                    {
                        _formaSelId = acertada != null ? acertada.Id : null;
                        _formasExtras?.Clear();
                        _CarregarEstiloDaForma();
                    }
                    // Forma trancada nao arrasta
                    if (acertada != null && !acertada.Travada)
                    {
                        // Starts a whole-shape drag. It snapshots the clicked shape's points and,
                        // in _formaArrVarios, those of every unlocked selected shape, so moves and
                        // cancel work from the press-time positions.
                        _formaVerticeAtivo = false;
                        _formaArrId = acertada.Id;
                        _formaArrIni = mm;
                        _formaArrAtivo = false;
                        _formaArrPontos0 = acertada.Pontos.Select(q => new[] { q[0], q[1] }).ToList();
                        // Leva junto as formas selecionadas destravadas
                        _formaArrVarios = new Dictionary<string, List<double[]>>();
                        foreach (var q in _FormasSelecionadas()) { if (!q.Travada) { _formaArrVarios[q.Id] = q.Pontos.Select(z => new[] { z[0], z[1] }).ToList(); } }
                        _camadaDesenho.CaptureMouse();
                    }
                    _RefreshEstiloDesenho();
                    _RenderFolha();
                    return;
                case "apagar":
                    {
                        // Locked shapes are refused with a warning. Otherwise the refresh runs
                        // only when _edicao reports that the deletion happened.
                        var q = _FormaNoPonto(p, mm);
                        if (q != null && q.Travada) { _avisoTela = "Forma travada: destrave para apagar"; _AtualizarRodapeTelaNova(); return; }
                        if (q != null && _edicao.ApagarForma(p.Chave, q.Id)) { _DepoisDeEditar(false, true); }
                        return;
                    }
                case "texto":
                    _AbrirCaixaDeTexto(mm);
                    return;
            }
            // Forma por cliques
            switch (_ferramenta)
            {
                // Two-point tools close on the second click. After the first click the mouse is
                // captured and _arrastoDeForma is set, so _DesenhoUp can also close the shape with
                // press, drag and release.
                case "linha":
                case "circulo":
                case "retangulo":
                    _pontosTmp.Add(_MmComOrto(mm));
                    if (_pontosTmp.Count == 2) { _FecharForma(); return; }
                    else { _arrastoDeForma = true; _camadaDesenho.CaptureMouse(); }
                    break;
                case "arco":
                    // Arc points are taken raw, without ortho: start, end, then a point on the
                    // arc.
                    _pontosTmp.Add(mm);
                    if (_pontosTmp.Count == 3) { _pontoElastico = null; _FecharForma(); return; }
                    break;
                case "triangulo":
                    // The triangle closes on its third click and becomes a polygon in
                    // _FormaEmCurso.
                    _pontosTmp.Add(mm);
                    if (_pontosTmp.Count == 3) { _pontoElastico = null; _FecharForma(); return; }
                    break;
                case "hachura":
                case "poligono":
                    // With three or more points, a double click or a click within 7 pixels of the
                    // first point closes the shape; that closing click is not added. For example,
                    // at scale 2 the ring around the first point is 3.5 mm.
                    if (_pontosTmp.Count >= 3 && (cliques >= 2 || CriarPranchasEngine.GeometriaDeForma.Dist(mm, _pontosTmp[0]) * _geoFolha.Escala <= 7.0))
                    {
                        _pontoElastico = null; _FecharForma(); return;
                    }
                    else
                    {
                        _pontosTmp.Add(_MmComOrto(mm));
                    }
                    break;
            }
            // After a point is added, the cursor becomes the preview end and the preview is
            // redrawn.
            _pontoElastico = _MmComOrto(mm);
            _DesenharElastica();
        }

        /// <summary>
        /// Handles a move in one of two modes: an active selection drag, or the preview of a shape
        /// being placed.
        /// </summary>
        private void _DesenhoMove(Point px)
        {
            if (!_geoFolha.Valida || _ferramenta == null) { return; }
            var mm = _MmDoPx(px);
            // O orto refaz o ponto quando muda no meio do arraste (tecla segura)
            _ortoUltimoPx = px;
            // Arrasta a forma selecionada (mover ou esticar uma ponta), em memoria
            if (_formaArrId != null)
            {
                // Until the cursor leaves the 4-pixel ring around the press point, a press without
                // movement edits nothing. Once passed, the drag stays active.
                if (!_formaArrAtivo && (px - _downPx).Length < 4.0) { return; }
                _formaArrAtivo = true;
                var fp = _PranchaDesenho();
                var fa = fp?.Formas.FirstOrDefault(x => x.Id == _formaArrId);
                if (fa == null) { return; }
                // The offset is measured from the press point and applied to the snapshot, not
                // added to the current points, so repeated moves never accumulate error.
                double dx = mm[0] - _formaArrIni[0], dy = mm[1] - _formaArrIni[1];
                if (_formaVerticeAtivo)
                {
                    // Only the grabbed vertex moves, snapped by ortho against its neighbour.
                    var ponto = _MmEmOrto(_ReferenciaDaPonta(fa, _formaVertice), mm);
                    fa.Pontos[_formaVertice][0] = ponto[0];
                    fa.Pontos[_formaVertice][1] = ponto[1];
                }
                else if (_formaArrVarios != null && _formaArrVarios.Count > 0)
                {
                    // Varias destravadas juntas: arrasta tudo de uma vez
                    foreach (var fq in _PranchaDesenho().Formas)
                    {
                        if (!_formaArrVarios.TryGetValue(fq.Id, out var ini)) { continue; }
                        // Each loop is bounded by both counts, so a shape whose point count
                        // changed cannot index past its snapshot.
                        for (int i = 0; i < fq.Pontos.Count && i < ini.Count; i++) { fq.Pontos[i][0] = ini[i][0] + dx; fq.Pontos[i][1] = ini[i][1] + dy; }
                    }
                }
                else
                {
                    for (int i = 0; i < fa.Pontos.Count && i < _formaArrPontos0.Count; i++) { fa.Pontos[i][0] = _formaArrPontos0[i][0] + dx; fa.Pontos[i][1] = _formaArrPontos0[i][1] + dy; }
                }
                // Clears the whole drawing layer and redraws every shape, plus the handles of the
                // dragged one. Nothing is saved until the mouse is released.
                foreach (var el in _camadaDesenho.Children.OfType<FrameworkElement>().ToList()) { _camadaDesenho.Children.Remove(el); }
                foreach (var q in _PranchaDesenho().Formas) { _DesenharForma(_camadaDesenho, q, _EhFormaSelecionada(q.Id)); }
                _DesenharPontasDaForma(_camadaDesenho, fa);
                return;
            }
            if (_pontosTmp == null || _pontosTmp.Count == 0) { return; }
            // Moves the preview end to the cursor, snapped by ortho when that applies.
            _pontoElastico = _MmComOrto(mm);
            _DesenharElastica();
        }

        private void _DesenhoUp(Point px)
        {
            // The points were already changed in memory during the move; they are saved only when
            // the drag actually passed the threshold.
            if (_formaArrId != null)
            {
                bool movida = _formaArrAtivo;
                _formaArrId = null; _formaArrAtivo = false; _formaVerticeAtivo = false; _formaArrVarios = null;
                if (_camadaDesenho != null && _camadaDesenho.IsMouseCaptured) { _camadaDesenho.ReleaseMouseCapture(); }
                if (movida) { _DepoisDeEditar(false, true); }
                return;
            }
            if (!_arrastoDeForma) { return; }
            _arrastoDeForma = false;
            // A press-drag-release of at least 4 pixels supplies the second point from the release
            // position. A shorter release leaves the tool waiting for a second click; capture is
            // released either way.
            if ((px - _downPx).Length >= 4.0 && _pontosTmp.Count == 1)
            {
                _pontosTmp.Add(_MmComOrto(_MmDoPx(px)));
                _pontoElastico = null;
                _FecharForma();
            }
            if (_camadaDesenho != null && _camadaDesenho.IsMouseCaptured) { _camadaDesenho.ReleaseMouseCapture(); }
        }

        private FormaNaFolha _FormaNoPonto(PranchaTela p, double[] mm)
        {
            // The tolerance is 7 pixels converted to mm. The nearest shape within it wins, and on
            // equal distance the earlier shape in the list is kept because of the strict
            // comparison.
            double toler = 7.0 / _geoFolha.Escala;
            double melhor = double.MaxValue; FormaNaFolha alvo = null;
            foreach (var f in p.Formas)
            {
                double d = CriarPranchasEngine.GeometriaDeForma.Distancia(f, mm[0], mm[1]);
                if (d <= toler && d < melhor) { melhor = d; alvo = f; }
            }
            return alvo;
        }

        private void _FecharForma()
        {
            // The shape is built without the cursor point, and the temporary state is cleared
            // before validation. An invalid shape is simply dropped, and the _DesenharElastica
            // call then only removes the leftover preview.
            var p = _PranchaDesenho();
            var f = _FormaEmCurso(false);
            _pontosTmp.Clear();
            _pontoElastico = null;
            _arrastoDeForma = false;
            if (_camadaDesenho != null && _camadaDesenho.IsMouseCaptured) { _camadaDesenho.ReleaseMouseCapture(); }
            if (p == null || f == null || !CriarPranchasEngine.GeometriaDeForma.Valida(f)) { _DesenharElastica(); return; }
            _edicao.DesenharForma(p.Chave, f);
            _DepoisDeEditar(false, true);
        }

        // ----- Texto da folha: caixa inline no canvas -----

        // Desenho em curso da folha (forma em cliques, texto digitado, arraste)
        private bool _TemFormaEmCurso()
        {
            // Any one of placed points, a selection drag or an open text box counts as work in
            // progress.
            return (_pontosTmp != null && _pontosTmp.Count > 0) || _formaArrId != null || _caixaTextoFolha != null;
        }

        /// <summary>
        /// Cancel puts the snapshot lists back as the shapes' point lists, resets all drag and
        /// placement state and closes the text box without confirming it. It re-renders only if
        /// something was in progress.
        /// </summary>
        private void _CancelarFormaEmCurso()
        {
            bool algo = _TemFormaEmCurso();
            // Arraste da forma selecionada: volta aos pontos de antes (em memoria, sem gravar)
            if (_formaArrId != null)
            {
                var fa = _PranchaDesenho()?.Formas.FirstOrDefault(x => x.Id == _formaArrId);
                if (fa != null) { fa.Pontos = _formaArrPontos0; }
                if (_formaArrVarios != null)
                {
                    foreach (var fz in _PranchaDesenho()?.Formas ?? new List<FormaNaFolha>())
                    {
                        // The primary shape is skipped here because it was already restored from
                        // _formaArrPontos0.
                        if (_formaArrVarios.TryGetValue(fz.Id, out var ini) && fz.Id != _formaArrId) { fz.Pontos = ini; }
                    }
                }
            }
            _formaArrId = null;
            _formaArrAtivo = false;
            _arrastoDeForma = false;
            _formaVerticeAtivo = false;
            _formaArrVarios = null;
            _pontosTmp?.Clear();
            _pontoElastico = null;
            _FecharCaixaDeTexto();
            if (_camadaDesenho != null && _camadaDesenho.IsMouseCaptured) { _camadaDesenho.ReleaseMouseCapture(); }
            if (algo) { _RenderFolha(); }
        }

        // Tecla da ferramenta em uso: sai ou confirma sem mover o mouse (igual ao Python)
        private bool _TeclaDesenho(Key k)
        {
            // Returns true when the key is consumed. F8 toggles ortho unless a text box has focus
            // or the sheet text box is open.
            if (k == Key.F8 && !(Keyboard.FocusedElement is TextBox) && _caixaTextoFolha == null) { _AlternarOrto(); return true; }
            // Shift only replays the last position under the inverted ortho and returns false, so
            // other handlers still see the key.
            if (k == Key.LeftShift || k == Key.RightShift) { _OrtoReaplicar(); return false; }
            if (_ferramenta == null) { return false; }
            // Escape cancels work in progress; otherwise it calls _EscolherFerramenta with the
            // current tool.
            if (k == Key.Escape) { if (_TemFormaEmCurso()) { _CancelarFormaEmCurso(); } else { _EscolherFerramenta(_ferramenta); } return true; }
            // While text is being typed, the remaining keys are left to the text box.
            if (_caixaTextoFolha != null) { return false; }
            if (Keyboard.FocusedElement is TextBox) { return false; }
            // Enter closes a polygon or hatch with three or more points, like a double click.
            if (k == Key.Enter && (_ferramenta == "poligono" || _ferramenta == "hachura") && _pontosTmp.Count >= 3)
            {
                _pontoElastico = null; _FecharForma(); return true;
            }
            // Deletes the unlocked selected shapes on the board _chaveSel. If all of them are
            // locked, it warns and deletes none. The selection is always cleared, and a mixed
            // selection warns that the locked ones remain.
            if ((k == Key.Delete || k == Key.Back) && _FormaSelecionada() != null)
            {
                var selecionadas = _FormasSelecionadas();
                if (selecionadas.All(f => f.Travada)) { _avisoTela = "Forma travada: destrave para apagar"; _AtualizarRodapeTelaNova(); return true; }
                int apagadas = 0;
                foreach (var f in selecionadas)
                {
                    if (f.Travada) { continue; }
                    if (_edicao.ApagarForma(_chaveSel, f.Id)) { apagadas++; }
                }
                _formaSelId = null;
                _formasExtras?.Clear();
                if (apagadas > 0) { _DepoisDeEditar(false, true); }
                if (selecionadas.Any(f => f.Travada)) { _avisoTela = "As travadas ficaram: destrave para apagar"; _AtualizarRodapeTelaNova(); }
                return true;
            }
            return false;
        }

        // Caixa de texto no ponto clicado; Enter confirma, Esc desfaz, clique fora confirma
        private void _AbrirCaixaDeTexto(double[] mm)
        {
            // A non-blank box still open is confirmed before a new one opens; a blank one is
            // discarded.
            if (!string.IsNullOrWhiteSpace(_caixaTextoFolha?.Text)) { _ConfirmarTextoDaFolha(); }
            _FecharCaixaDeTexto();
            _pontoTextoFolha = mm;
            var px = _PxDoMm(mm);
            _caixaTextoFolha = _CaixaDialogo("", 26, false);
            _caixaTextoFolha.MinWidth = 150;
            Canvas.SetLeft(_caixaTextoFolha, px.X);
            Canvas.SetTop(_caixaTextoFolha, px.Y);
            // Z-index 35 puts the box above the other sheet elements.
            Canvas.SetZIndex(_caixaTextoFolha, 35);
            _caixaTextoFolha.KeyDown += (s, e) =>
            {
                // Marked handled so Enter does not reach other key handlers.
                if (e.Key == Key.Enter) { e.Handled = true; _ConfirmarTextoDaFolha(); }
            };
            // Focus waits for Loaded, because a WPF element cannot take keyboard focus before it
            // is in the visual tree.
            _caixaTextoFolha.Loaded += (s, e) => { _caixaTextoFolha?.Focus(); };
            // The box goes on _canvasFolha rather than _camadaDesenho, so the drag redraws that
            // clear the drawing layer do not remove it.
            _canvasFolha.Children.Add(_caixaTextoFolha);
        }

        private void _FecharCaixaDeTexto()
        {
            // Does nothing when no box is open. After removing the box it calls
            // _RenderAdiadoSeHouver.
            if (_caixaTextoFolha == null) { return; }
            _canvasFolha?.Children.Remove(_caixaTextoFolha);
            _caixaTextoFolha = null;
            _RenderAdiadoSeHouver();
        }
    }
}
