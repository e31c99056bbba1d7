/*
 * Keeps the sheet-creation window's previews in step, draws and drags the crop of a view placed on
 * the sheet canvas, and builds a layout package from a board. Sheet stamps, sheet images and
 * per-type carimbos are first looked up in the in-memory dictionaries, then in ArmazemDePrevias on
 * disk, and are otherwise queued with _Enfileirar. _CaminhoDoCarimboDaPrancha picks which stamp
 * drawing a board shows from those same dictionaries. Crop dragging shares the _alca* fields:
 * _IniciarAlca sets them, _MoverAlca updates them on each move, and _SoltarAlca commits them,
 * always in that order.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using CriarPranchasEngine;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        // O carimbo de UMA folha (o que ela tem, não um desenho por tipo).
        // É a FRENTE que o pede, quando chega a vez da miniatura.
        private void _GarantirCarimboDaFolha(FolhaDoProjeto f, bool naFrente)
        {
            // Returns without work for a null sheet or when _TemCarimboDaFolha is false.
            if (f == null || !_TemCarimboDaFolha) return;
            // Runs before any read of _carimbosFolha or _adiadas below.
            _GarantirEstadoPrevias();
            // A path is already held for this sheet, so there is no disk read and no new request;
            // at most a deferred renewal is promoted.
            if (_carimbosFolha.ContainsKey(f.Id))
            {
                if (naFrente)
                {
                    // Only a front request can release a renewal that was put off. Remove both
                    // tests for the key and consumes it, so the renewal is queued once, at the
                    // front, flagged Renovacao.
                    string adiada = ArmazemDePrevias.ChaveCarimboDaFolha(f.Id);
                    if (_adiadas != null && _adiadas.Remove(adiada))
                        _Enfileirar(new PedidoPrevia { Chave = adiada, CarimboFolhaId = f.Id, Marca = f.MarcaVersao, Renovacao = true }, true);
                }
                return;
            }
            string chave = ArmazemDePrevias.ChaveCarimboDaFolha(f.Id);
            string vence;
            // _plano may be null, in which case a null plan id is passed. vence receives the mark
            // stored with the cached preview.
            string guardado = ArmazemDePrevias.Obter(_plano?.Id, chave, out vence);
            if (guardado != null)
            {
                // A disk hit is shown at once and counted in _previasDoDisco, even if it proves
                // stale on the next line.
                _carimbosFolha[f.Id] = guardado;
                _previasDoDisco++;
                // When the stored mark is not stale against the sheet's current MarcaVersao, the
                // cached preview stands and nothing is queued.
                if (!_MarcaVencida(vence, _MarcaNoArmazem(f.MarcaVersao))) return;
                // For a stale hit, _RenovarAgora decides whether to ask now; if it returns false,
                // the stale image stays in use.
                if (!_RenovarAgora(chave, naFrente)) return;
            }
            // Reached on a disk miss, or on a stale hit that should be renewed now. The request
            // carries the sheet's current mark.
            _Enfileirar(new PedidoPrevia { Chave = chave, CarimboFolhaId = f.Id, Marca = f.MarcaVersao }, naFrente);
        }

        /// <summary>
        /// Same flow as _GarantirCarimboDaFolha, applied to the sheet's image: it uses
        /// _imagensFolha, ChaveImagemDaFolha and FolhaImagemId in place of the stamp ones.
        /// </summary>
        private void _GarantirImagemDaFolha(FolhaDoProjeto f, bool naFrente)
        {
            // Returns early for a null sheet or when _TemImagemDaFolha is false.
            if (f == null || !_TemImagemDaFolha) return;
            _GarantirEstadoPrevias();
            if (_imagensFolha.ContainsKey(f.Id))
            {
                if (naFrente)
                {
                    string adiada = ArmazemDePrevias.ChaveImagemDaFolha(f.Id);
                    // Promotes a deferred image renewal only for a front request, and only once,
                    // because Remove consumes the key.
                    if (_adiadas != null && _adiadas.Remove(adiada))
                        _Enfileirar(new PedidoPrevia { Chave = adiada, FolhaImagemId = f.Id, Marca = f.MarcaVersao, Renovacao = true }, true);
                }
                return;
            }
            string chave = ArmazemDePrevias.ChaveImagemDaFolha(f.Id);
            string vence;
            string guardado = ArmazemDePrevias.Obter(_plano?.Id, chave, out vence);
            if (guardado != null)
            {
                // The disk copy is shown before its mark is checked.
                _imagensFolha[f.Id] = guardado;
                _previasDoDisco++;
                if (!_MarcaVencida(vence, _MarcaNoArmazem(f.MarcaVersao))) return;
                // A stale image is re-requested only if _RenovarAgora allows it now.
                if (!_RenovarAgora(chave, naFrente)) return;
            }
            _Enfileirar(new PedidoPrevia { Chave = chave, FolhaImagemId = f.Id, Marca = f.MarcaVersao }, naFrente);
        }

        /// <summary>O caminho do DESENHO do carimbo que a prancha quer — o que estiver OPERANDO AGORA.
        /// Hoje a prancha tem uma folha só, mas o caso que mandou reabrir esta tela é o de várias folhas
        /// no projeto com carimbos DIFERENTES: gravar essa prancha com uma folha de outro carimbo seria
        /// a perda de desenho que o aviso de carimbo avisa. Por isso esta conta sai daqui; quem grava e
        /// quem mostra as miniaturas usam a MESMA regra.</summary>
        private string _CaminhoDoCarimboDaPrancha(PranchaTela p, out string emprestadoDe)
        {
            // emprestadoDe stays null unless the path is borrowed from another sheet of the same
            // carimbo type; it then holds that sheet's Numero.
            emprestadoDe = null;
            if (p == null) return null;
            // Order of precedence: the layout's carimbo, then the cached stamp of the board's own
            // sheet, then (for a new board) a same-type sheet's stamp, and last _CaminhoCarimbo by
            // type id.
            string doLayout = _CarimboDoLayout(p);
            if (doLayout != null) return doLayout;                  // o carimbo que o LAYOUT tem vale mais que qualquer lista
            _GarantirEstadoPrevias();
            string o;
            // A negative id means the board has no sheet. An empty cached path counts as missing,
            // so the search goes on.
            long fid = _IdDaFolha(p);
            if (fid >= 0 && _carimbosFolha.TryGetValue(fid, out o) && !string.IsNullOrEmpty(o))
                return o;                                           // a prancha aberta, que o Revit conhece
            // Only new boards borrow. The first matching sheet in _retrato.Folhas wins, and a null
            // snapshot yields an empty list. Example: a new board of type 7, where sheet A101 is
            // type 7 with a cached stamp, returns A101's path and sets emprestadoDe to "A101".
            if (p.Nova)
            {
                // Pasta nova é folha NOVA e folha nova não nasce sem carimbo (o Revit tem o tipo padrão
                // de carimbos do projeto): herda o carimbo do PROJETO, o das pranchas que já existem —
                // é o que o Revit faz ao criar folha, e é o que o usuário pensa que ia acontecer. Usar
                // o carimbo GANHADOR (o dono das prévias) aqui era o bug: uma folha com cara de outro
                // projeto num árduo de muitas folhas, e a tabela "não coube".
                foreach (FolhaDoProjeto f in _retrato?.Folhas ?? new List<FolhaDoProjeto>())
                    if (f.CarimboTipoId == p.CarimboTipoId && _carimbosFolha.TryGetValue(f.Id, out o) && !string.IsNullOrEmpty(o))
                    { emprestadoDe = f.Numero; return o; }
            }
            // Projeto SEM nenhum carimbo conhecido (nunca se desenhou um, nunca criou folha): daí
            // sim vale o que o backstage decidiu como dono das prévias de carimbo — nunca o primeiro
            // da lista de todos.
            return _CaminhoCarimbo(p.CarimboTipoId);
        }

        /// <summary>A folha fid empresta o carimbo à prancha nova aberta (mesmo tipo de carimbo).</summary>
        private bool _CarimboEmprestadoNaAberta(long fid)
        {
            // Looks at the currently selected board (_chaveSel); only a new board can borrow.
            PranchaTela p = _edicao?.Prancha(_chaveSel);
            if (p == null || !p.Nova) return false;
            RetratoDoProjeto r = _retrato;
            if (r == null) return false;                       // retrato ainda não chegou: não há empréstimo a temer
            // True when sheet fid is in the snapshot with the open board's carimbo type. This
            // matches the borrowing test above, except that here no cached stamp path is required.
            return System.Linq.Enumerable.Any(r.Folhas, f => f.Id == fid && f.CarimboTipoId == p.CarimboTipoId);
        }

        /// <summary>Carimbo de um tipo específico (o das prévias de carimbo continua sendo
        /// o dono — este aqui cuida da miniatura, que precisa do desenho do SEU carimbo).</summary>
        private void _GarantirCarimbo(long tipoId)
        {
            _GarantirEstadoPrevias();
            // A negative type id, or a path already held for the type, ends the call.
            if (tipoId < 0 || _carimbosCaminho.ContainsKey(tipoId)) return;
            string chave = ArmazemDePrevias.ChaveCarimbo(tipoId);
            string vence;
            string guardado = ArmazemDePrevias.Obter(_plano?.Id, chave, out vence);
            // A disk hit is used without checking vence, unlike the per-sheet stamp and image
            // methods.
            if (guardado != null) { _carimbosCaminho[tipoId] = guardado; _previasDoDisco++; return; }
            // On a miss the request goes to the back of the queue (naFrente false) and carries no
            // Marca.
            _Enfileirar(new PedidoPrevia { Chave = chave, CarimboId = tipoId }, false);
        }
        /// <summary>
        /// Refuses crop handles for a null item, for schedules (either the placement flag or the
        /// item itself), and for 3D, legend and image items; every other type accepts them.
        /// </summary>
        private bool _AceitaRecorte(VistaNaFolha v, PlaceableItem it)
        {
            if (it == null || v.EhTabela || _EhTabela(it)) return false;
            switch (it.Type)
            {
                case CriarPranchasEngine.PlaceableType.Vista3D:
                case CriarPranchasEngine.PlaceableType.Legenda:
                case CriarPranchasEngine.PlaceableType.Imagem:
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Counts the boards in the current edit that are not deleted and still place this view.
        /// This backs the warning that a crop changes every sheet showing the view.
        /// </summary>
        private int _FolhasDaVista(long id) => System.Linq.Enumerable.Count(_edicao.Pranchas, p => !p.Apagada && p.Vista(id) != null);

        /// <summary>Recorte local desta prancha, dentro da caixa já ajustada da vista.</summary>
        private void _DesenharRecorteDaVista(PranchaTela p, VistaNaFolha v, PlaceableItem it,
            System.Windows.FrameworkElement el, Rect rc, bool sel)
        {
            var g = _geoFolha;
            // escala is canvas pixels per paper mm: _IniciarAlca divides rc.Width by it to get the
            // width in mm. Crop offsets L, R, T, B are mm measured inward from each side, and a
            // negative offset enlarges the crop.
            double escala = g.Escala;
            RecorteDeVista r = _edicao.Recorte(v.VistaId);

            if (r != null && escala > 0)
            {
                // Clip coordinates are relative to el, so the origin is 0. Negative offsets clamp
                // to 0 so the clip never reaches past the element, and each size is kept at least
                // 1. Example: rc 200×100, escala 2, L 5, R 10 gives x 10 and width 200−10−20=170.
                var recorte = new Rect(System.Math.Max(0, r.L * escala), System.Math.Max(0, r.T * escala),
                    System.Math.Max(1, rc.Width - System.Math.Max(0, r.L * escala)
                        - System.Math.Max(0, r.R * escala)),
                    System.Math.Max(1, rc.Height - System.Math.Max(0, r.T * escala)
                        - System.Math.Max(0, r.B * escala)));
                el.Clip = new RectangleGeometry(recorte);

                // O limite novo aparece pontilhado: no display do Revit, ampliar o recorte mantém
                // fora só o que a folha clareia noutras vistas; aqui ele já mostra até o novo perímetro.
                var limite = new System.Windows.Shapes.Rectangle
                {
                    Stroke = Artemis.FrontEnd.Shared.ArtemisTheme.BotaoPrimarioBrush,
                    StrokeThickness = 1,
                    StrokeDashArray = new System.Windows.Media.DoubleCollection(new[] { 4.0, 3.0 }),
                    IsHitTestVisible = false,
                    Width = System.Math.Max(1, rc.Width - (r.L + r.R) * escala),
                    Height = System.Math.Max(1, rc.Height - (r.T + r.B) * escala),
                    Tag = "limite-recorte"
                };
                // Unlike the clip, the dashed frame is not clamped, so a negative offset draws it
                // outside rc and shows the enlarged boundary.
                System.Windows.Controls.Canvas.SetLeft(limite, rc.X + r.L * escala);
                System.Windows.Controls.Canvas.SetTop(limite, rc.Y + r.T * escala);
                // Z 21 keeps the frame under the handles, which sit at 31.
                System.Windows.Controls.Panel.SetZIndex(limite, 21);
                _canvasFolha.Children.Add(limite);
            }

            // Handles are drawn only for the selected view; every other view gets just its clip
            // and frame.
            if (!sel) return;
            // A 3D view gets a warning instead of handles.
            if (it != null && it.Type == CriarPranchasEngine.PlaceableType.Vista3D)
            { _AvisoNaLinha("Recorte do 3D: fica para depois", "aviso-recorte-3d"); return; }
            // Locked views, items that refuse cropping, and views with a pending scale edit
            // (_edicao.Escala not null) get no handles.
            if (v.VistaTravada || !_AceitaRecorte(v, it) || _edicao.Escala(v.VistaId) != null) return;
            // When a view template controls the crop, this only warns; the handles are still
            // drawn.
            if (it != null && it.ModeloControlaRecorte)
                _AvisoNaLinha("Modelo de vista " + it.ModeloDeVistaNome + ": controla ligar o recorte", "aviso-recorte-modelo");

            // Each draw replaces the handle list that _PosicionarAlcas moves during a drag.
            _alcas = new List<KeyValuePair<string, System.Windows.Controls.Border>>();
            foreach (var lado in new[] { "L", "R", "T", "B", "LT", "RT", "LB", "RB" })
            {
                string ld = lado;
                // _LadoCabe receives the visible crop size in pixels; a side that doesn't fit gets
                // no handle.
                bool cabe = _LadoCabe(ld, rc.Width - ((r?.L ?? 0) + (r?.R ?? 0)) * escala,
                    rc.Height - ((r?.T ?? 0) + (r?.B ?? 0)) * escala);
                if (!cabe) continue;
                var b = new System.Windows.Controls.Border
                {
                    Width = 9, Height = 9,
                    Background = Artemis.FrontEnd.Shared.ArtemisTheme.FundoCardBrush,
                    BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.BotaoPrimarioBrush,
                    BorderThickness = new System.Windows.Thickness(1.2),
                    Tag = "alca-recorte:" + ld,
                    ToolTip = "Arraste para recortar",
                    Cursor = ld.Length == 2
                        ? (ld == "LT" || ld == "RB" ? System.Windows.Input.Cursors.SizeNWSE : System.Windows.Input.Cursors.SizeNESW)
                        : (ld == "L" || ld == "R" ? System.Windows.Input.Cursors.SizeWE : System.Windows.Input.Cursors.SizeNS)
                };
                b.MouseLeftButtonDown += (s, ev) =>
                {
                    // Marking the press handled stops it from reaching elements beneath. Capturing
                    // the mouse keeps moves arriving once the pointer leaves the 9-pixel handle.
                    ev.Handled = true;
                    b.CaptureMouse();
                    _IniciarAlca(v, ld, el, rc, _PosMouse(ev, _canvasFolha));
                };
                // Acts only while a drag is active and this handle holds the capture.
                b.MouseMove += (s, ev) => { if (_alcaAtiva && b.IsMouseCaptured) _MoverAlca(_PosMouse(ev, _canvasFolha)); };
                b.MouseLeftButtonUp += (s, ev) =>
                {
                    if (!_alcaAtiva) return;
                    ev.Handled = true;
                    // _SoltarAlca runs before ReleaseMouseCapture and clears _alcaAtiva. Releasing
                    // the capture raises LostMouseCapture, which would otherwise treat the drag as
                    // abandoned.
                    _SoltarAlca();
                    b.ReleaseMouseCapture();
                };
                // Losing the capture any other way abandons the drag without saving; the re-render
                // redraws the stored crop.
                b.LostMouseCapture += (s, ev) => { if (_alcaAtiva) { _alcaAtiva = false; _RenderFolha(); } };
                System.Windows.Controls.Panel.SetZIndex(b, 31);
                _canvasFolha.Children.Add(b);
                _alcas.Add(new KeyValuePair<string, System.Windows.Controls.Border>(ld, b));
            }
            // A null crop places the handles on the edges of rc.
            _PosicionarAlcas(rc, r?.L ?? 0, r?.R ?? 0, r?.T ?? 0, r?.B ?? 0);
        }

        /// <summary>O Revit guarda o recorte no corte INTEIRO da vista e o mostra cortado no display
        /// — o corte é a caixa delimitadora da vista, que a anotação pode estender. Parte do corte
        /// anotado fora do recorte: o Revit fica com a anotação onde ela está e não a cobre.</summary>
        private static bool _CorteSoNaAnotacao(PlaceableItem it, double l, double r, double t, double b)
        {
            var g = it?.Geo;
            // Returns false when the item has no outline, no crop bounds, or a scale of zero or
            // less.
            if (g?.Outline == null || g.RecorteMin == null || g.RecorteMax == null || g.Escala <= 0) return false;
            // O que a anotação ACRESCENTA por fora do recorte, em mm de papel, de cada lado.
            var f = g.Escala;
            // Dividing the crop by the view scale gives paper units, and 304.8 turns feet into mm.
            // The formulas read Outline as min x, min y, max x, max y. Each e value is how far the
            // annotation reaches past the crop on that side.
            double eL = (g.RecorteMin[0] / f - g.Outline[0]) * 304.8;
            double eR = (g.Outline[2] - g.RecorteMax[0] / f) * 304.8;
            double eB = (g.RecorteMin[1] / f - g.Outline[1]) * 304.8;
            double eT = (g.Outline[3] - g.RecorteMax[1] / f) * 304.8;
            const double tol = 0.05;
            // True when some side is cut by more than 0.05 mm but no more than the annotation's
            // extension on that side. Example: eL 6 and l 4 gives true, because the cut lands only
            // in the annotation.
            return (l > tol && l <= eL) || (r > tol && r <= eR)
                || (t > tol && t <= eT) || (b > tol && b <= eB);
        }

        /// <summary>Posiciona as alças de uma vez, dado o recorte.</summary>
        private void _PosicionarAlcas(Rect rc, double l, double r, double t, double b)
        {
            // Returns when no handles were drawn.
            if (_alcas == null) return;
            double escala = _geoFolha.Escala;
            // x0, y0, x1 and y1 bound the inner crop rectangle in canvas pixels.
            double x0 = rc.X + l * escala, y0 = rc.Y + t * escala;
            double x1 = rc.Right - r * escala, y1 = rc.Bottom - b * escala;
            foreach (var kv in _alcas)
            {
                // A key containing L goes to the left edge, R to the right edge, and any other key
                // to the middle; T and B work the same way vertically. So "RT" is top-right and
                // "B" is bottom-middle.
                double x = kv.Key.Contains("L") ? x0 : kv.Key.Contains("R") ? x1 : (x0 + x1) / 2;
                double y = kv.Key.Contains("T") ? y0 : kv.Key.Contains("B") ? y1 : (y0 + y1) / 2;
                // 4.5 is half of the 9-pixel handle, which centres the handle on the point.
                System.Windows.Controls.Canvas.SetLeft(kv.Value, x - 4.5);
                System.Windows.Controls.Canvas.SetTop(kv.Value, y - 4.5);
            }
        }

        /// <summary>
        /// Records the drag start: the pointer, the current crop as both the start values (…0) and
        /// the live values, and the element size in mm. _alcaMoldura is cleared so the first move
        /// creates a fresh dashed frame.
        /// </summary>
        private void _IniciarAlca(VistaNaFolha v, string lados, System.Windows.FrameworkElement el, Rect rc, Point p)
        {
            RecorteDeVista r = _edicao.Recorte(v.VistaId);
            _alcaAtiva = true; _alcaVista = v.VistaId; _alcaLados = lados; _alcaP0 = p;
            _alcaEl = el; _alcaRc = rc;
            _alcaL0 = _alcaL = r?.L ?? 0; _alcaR0 = _alcaR = r?.R ?? 0; _alcaT0 = _alcaT = r?.T ?? 0; _alcaB0 = _alcaB = r?.B ?? 0;
            _alcaWMm = rc.Width / _geoFolha.Escala; _alcaHMm = rc.Height / _geoFolha.Escala;
            _alcaMoldura = null;
        }

        private void _MoverAlca(Point p)
        {
            if (!_alcaAtiva) return;
            double escala = _geoFolha.Escala;
            // Converts the pointer movement to paper mm.
            double dx = (p.X - _alcaP0.X) / escala;       // para a direita somando
            double dy = (p.Y - _alcaP0.Y) / escala;       // para baixo somando
            // Dragging right raises L and lowers R, because offsets point inward. Each side is
            // capped so at least 8 mm remain against the opposite side's start value. Example:
            // width 100 and R0 10 cap L at 82. There is no lower bound, so a side can go negative
            // and enlarge the crop.
            if (_alcaLados.Contains("L")) _alcaL = System.Math.Min(_alcaL0 + dx, _alcaWMm - _alcaR0 - 8);
            if (_alcaLados.Contains("R")) _alcaR = System.Math.Min(_alcaR0 - dx, _alcaWMm - _alcaL0 - 8);
            if (_alcaLados.Contains("T")) _alcaT = System.Math.Min(_alcaT0 + dy, _alcaHMm - _alcaB0 - 8);
            if (_alcaLados.Contains("B")) _alcaB = System.Math.Min(_alcaB0 - dy, _alcaHMm - _alcaT0 - 8);

            // Uses the same clamping as _DesenharRecorteDaVista, so the live clip matches the one
            // drawn after release.
            _alcaEl.Clip = new RectangleGeometry(new Rect(System.Math.Max(0, _alcaL * escala), System.Math.Max(0, _alcaT * escala),
                System.Math.Max(1, _alcaRc.Width - System.Math.Max(0, _alcaL * escala) - System.Math.Max(0, _alcaR * escala)),
                System.Math.Max(1, _alcaRc.Height - System.Math.Max(0, _alcaT * escala) - System.Math.Max(0, _alcaB * escala))));
            // The frame is created once per drag and then only resized and moved.
            if (_alcaMoldura == null)
            {
                _alcaMoldura = new System.Windows.Shapes.Rectangle
                {
                    Stroke = Artemis.FrontEnd.Shared.ArtemisTheme.BotaoPrimarioBrush,
                    StrokeThickness = 1,
                    StrokeDashArray = new System.Windows.Media.DoubleCollection(new[] { 4.0, 3.0 }),
                    IsHitTestVisible = false,
                    Tag = "limite-recorte"
                };
                System.Windows.Controls.Panel.SetZIndex(_alcaMoldura, 21);
                _canvasFolha.Children.Add(_alcaMoldura);
            }
            _alcaMoldura.Width = System.Math.Max(1, _alcaRc.Width - (_alcaL + _alcaR) * escala);
            _alcaMoldura.Height = System.Math.Max(1, _alcaRc.Height - (_alcaT + _alcaB) * escala);
            System.Windows.Controls.Canvas.SetLeft(_alcaMoldura, _alcaRc.X + _alcaL * escala);
            System.Windows.Controls.Canvas.SetTop(_alcaMoldura, _alcaRc.Y + _alcaT * escala);
            _PosicionarAlcas(_alcaRc, _alcaL, _alcaR, _alcaT, _alcaB);
        }

        private void _SoltarAlca()
        {
            if (!_alcaAtiva) return;
            // Cleared before anything else, so the LostMouseCapture raised by the later release
            // does nothing.
            _alcaAtiva = false;
            // Looks the view up again on the selected board; if the view is gone, nothing is
            // saved.
            VistaNaFolha v = _edicao.Prancha(_chaveSel)?.Vista(_alcaVista);
            PlaceableItem it = _ItemDaVista(_alcaVista);
            if (v == null) return;

            // DefinirRecorte receives the offsets and the element size in mm, and returns whether
            // anything changed.
            bool mudou = _edicao.DefinirRecorte(_chaveSel, _alcaVista, it?.Name ?? v.Nome,
                _alcaL, _alcaR, _alcaT, _alcaB, _alcaWMm, _alcaHMm);
            var avisos = new List<string>();
            int presas = _FolhasDaVista(_alcaVista);
            if (presas > 1) avisos.Add("O recorte é da vista: muda nas " + presas + " folhas onde ela está");
            // The tolerance of −0.01 keeps rounding noise from counting as an enlargement.
            if (_alcaL < -0.01 || _alcaR < -0.01 || _alcaT < -0.01 || _alcaB < -0.01)
                avisos.Add("Ampliar só mostra o limite até gravar e reexportar");
            if (_CorteSoNaAnotacao(it, _alcaL, _alcaR, _alcaT, _alcaB))
                avisos.Add("Parte do corte fica na anotação fora do recorte: o Revit mantém essa anotação");
            // With no change there is only a re-render, which drops the temporary frame and clip.
            if (mudou) _DepoisDeEditar();
            else _RenderFolha();
            // Warnings are joined with ". " into a single footer message.
            if (avisos.Count > 0) { _avisoTela = string.Join(". ", avisos); _AtualizarRodapeTelaNova(); }
        }

        /// <summary>
        /// The schedule flag wins. Tabela and ListaMateriais map to Tabela, Desenho to
        /// VistaDeDesenho, and a null item or any other type to VistaDeModelo.
        /// </summary>
        private static TipoDeItemDoLayout _TipoNoLayout(PlaceableItem it, bool ehTabela)
        {
            if (ehTabela) return TipoDeItemDoLayout.Tabela;
            switch (it?.Type)
            {
                case CriarPranchasEngine.PlaceableType.Legenda:
                    return TipoDeItemDoLayout.Legenda;
                case CriarPranchasEngine.PlaceableType.Desenho:
                    return TipoDeItemDoLayout.VistaDeDesenho;
                case CriarPranchasEngine.PlaceableType.Tabela:
                case CriarPranchasEngine.PlaceableType.ListaMateriais:
                    return TipoDeItemDoLayout.Tabela;
            }
            return TipoDeItemDoLayout.VistaDeModelo;
        }

        /// <summary>Centro e tamanho da caixa que envolve os pontos da forma.</summary>
        private static void _CaixaDaForma(FormaNaFolha f, out double x, out double y, out double w, out double h)
        {
            // A null or empty shape leaves all four outputs at zero.
            x = y = w = h = 0;
            if (f?.Pontos == null || f.Pontos.Count == 0) return;
            double xMin = System.Linq.Enumerable.Min(f.Pontos, q => q[0]);
            double xMax = System.Linq.Enumerable.Max(f.Pontos, q => q[0]);
            double yMin = System.Linq.Enumerable.Min(f.Pontos, q => q[1]);
            double yMax = System.Linq.Enumerable.Max(f.Pontos, q => q[1]);
            // Example: points (0,0) and (10,4) give x 5, y 2, w 10, h 4.
            x = (xMin + xMax) / 2;
            y = (yMin + yMax) / 2;
            w = xMax - xMin;
            h = yMax - yMin;
        }

        /// <summary>
        /// Writes "x,y" pairs joined by ";" with up to three decimals in invariant culture, so
        /// (1.5,2) becomes "1.5,2". A null shape or point list gives "".
        /// </summary>
        private static string _PontosEmTexto(FormaNaFolha f)
        {
            return string.Join(";", System.Linq.Enumerable.Select(f?.Pontos ?? new List<double[]>(),
                q => q[0].ToString("0.###", CultureInfo.InvariantCulture) + "," + q[1].ToString("0.###", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Builds the package item by item and fills two maps keyed by item Chave: preview image
        /// paths, and the view or element id behind each item.
        /// </summary>
        internal PacoteDeLayout _MontarPacoteDaPrancha(PranchaTela p, out Dictionary<string, string> imagens, out Dictionary<string, long> vistaDoItem)
        {
            imagens = new Dictionary<string, string>(System.StringComparer.Ordinal);
            vistaDoItem = new Dictionary<string, long>(System.StringComparer.Ordinal);
            var pacote = new PacoteDeLayout
            {
                Nome = "",
                FolhaDeOrigem = p.Chave ?? "",
                FolhaWMm = p.FolhaWMm,
                FolhaHMm = p.FolhaHMm,
                CriadoEm = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            };
            // Project title and Revit year come from _abertura when present, and otherwise from
            // _doc.
            if (_abertura != null)
            {
                pacote.ProjetoDeOrigem = _abertura.Titulo ?? "";
                pacote.AnoRevit = _abertura.AnoRevit;
            }
            else
            {
                try
                {
                    pacote.ProjetoDeOrigem = _doc?.Title ?? "";
                    // Parsing VersionNumber can throw. The catch then keeps whatever was already
                    // set, so ProjetoDeOrigem may be filled while AnoRevit is not.
                    pacote.AnoRevit = _doc != null ? int.Parse(_doc.Application.VersionNumber, CultureInfo.InvariantCulture) : 0;
                }
                catch
                {
                    // sem projeto legível: o pacote fica sem a origem
                }
            }

            int n = 0;
            // Keys run "i1", "i2", … in the order items are added: carimbo, then views, images and
            // shapes.
            System.Func<string> novaChave = () => "i" + (++n).ToString(CultureInfo.InvariantCulture);

            // The carimbo item is centred on the sheet and spans all of it.
            if (p.CarimboTipoId >= 0)
                pacote.Itens.Add(new ItemDoLayout
                {
                    Chave = novaChave(),
                    Tipo = TipoDeItemDoLayout.Carimbo,
                    Nome = string.IsNullOrEmpty(p.CarimboNome) ? "Carimbo" : p.CarimboNome,
                    Familia = p.CarimboNome ?? "",
                    XMm = p.FolhaWMm / 2,
                    YMm = p.FolhaHMm / 2,
                    WMm = p.FolhaWMm,
                    HMm = p.FolhaHMm
                });

            foreach (VistaNaFolha v in p.Vistas)
            {
                PlaceableItem it = _ItemDaVista(v.VistaId);
                var item = new ItemDoLayout
                {
                    Chave = novaChave(),
                    Tipo = _TipoNoLayout(it, v.EhTabela),
                    Nome = it?.Name ?? v.Nome ?? "",
                    XMm = v.XMm,
                    YMm = v.YMm,
                    WMm = v.WMm,
                    HMm = v.HMm,
                    TipoDeTitulo = v.TipoViewportNome ?? "",
                    TituloRelXMm = v.TituloRelXMm,
                    TituloRelYMm = v.TituloRelYMm
                };
                if (item.Tipo == TipoDeItemDoLayout.VistaDeModelo)
                {
                    // Model views get a zone type from their item, or "livre" when no item is
                    // found.
                    item.TipoDeArea = it != null ? MiniaturaDeLayout.TipoDeZonaPara(it.Type) : "livre";
                    item.TituloFixo = true;
                }
                RetratoDoProjeto r = _retrato;
                TipoDeViewport tipo = r == null ? null
                    : System.Linq.Enumerable.FirstOrDefault(r.TiposViewport, tv => tv.Id == v.TipoViewportId);
                // A pending NovoTipo overrides the project's viewport type. Either way, a null
                // name falls back to v.TipoViewportNome.
                if (v.NovoTipo != null)
                {
                    item.TipoDeTitulo = v.NovoTipo.Nome ?? item.TipoDeTitulo;
                    item.MostrarTitulo = v.NovoTipo.MostrarTitulo;
                }
                else if (tipo != null)
                {
                    item.TipoDeTitulo = tipo.Nome ?? item.TipoDeTitulo;
                    item.MostrarTitulo = tipo.MostrarTitulo;
                }
                pacote.Itens.Add(item);
                vistaDoItem[item.Chave] = v.VistaId;
                // Only items with a preview path get an image entry.
                if (!string.IsNullOrEmpty(it?.PreviaCaminho))
                    imagens[item.Chave] = it.PreviaCaminho;
            }

            foreach (ImagemNaFolha im in p.Imagens)
            {
                var item = new ItemDoLayout
                {
                    Chave = novaChave(),
                    Tipo = TipoDeItemDoLayout.Imagem,
                    Nome = im.Nome ?? "",
                    XMm = im.XMm,
                    YMm = im.YMm,
                    WMm = im.WMm,
                    HMm = im.HMm
                };
                pacote.Itens.Add(item);
                // A negative ElementoId leaves the image without an entry in vistaDoItem.
                if (im.ElementoId >= 0)
                    vistaDoItem[item.Chave] = im.ElementoId;
            }

            foreach (FormaNaFolha fo in p.Formas)
            {
                double fx, fy, fw, fh;
                // Shapes are stored by the centre and size of their bounding box.
                _CaixaDaForma(fo, out fx, out fy, out fw, out fh);
                bool ehTexto = fo.Tipo == TipoForma.Texto;
                var item = new ItemDoLayout
                {
                    Chave = novaChave(),
                    Tipo = ehTexto ? TipoDeItemDoLayout.Texto : TipoDeItemDoLayout.Forma,
                    Nome = ehTexto ? (fo.Texto ?? "") : fo.Tipo.ToString(),
                    Texto = ehTexto ? (fo.Texto ?? "") : _PontosEmTexto(fo),
                    TipoFamilia = fo.Tipo.ToString(),
                    XMm = fx,
                    YMm = fy,
                    WMm = fw,
                    HMm = fh
                };
                pacote.Itens.Add(item);
                if (fo.ElementoId >= 0)
                    vistaDoItem[item.Chave] = fo.ElementoId;
            }
            return pacote;
        }

    }
}
