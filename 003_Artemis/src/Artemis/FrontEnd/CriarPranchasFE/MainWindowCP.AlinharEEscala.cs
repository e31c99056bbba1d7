/*
 * Two interactive edits on the sheet canvas live here: aligning views, images, shapes and titles
 * to a clicked target point, and dragging corner handles that rescale a view. Alignable elements
 * are keyed by strings whose first character gives the kind and whose text after the colon is the
 * id. _QuemAlinha picks the keys, _EntrarAlinhar enters link mode with them, and _AlinharEm moves
 * each one by a millimetre delta and then resets the mode state. Detail content is cached in
 * _conteudosDetalhe, while background reads drop results into the concurrent _conteudosChegando,
 * which _GuardarConteudosChegados merges into the cache before lookups.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Artemis.FrontEnd.Shared;
using CriarPranchasEngine;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        /// <summary>
        /// Ends an image resize drag. The full post-edit path runs only when the drag actually
        /// changed something; otherwise a plain redraw is enough. The active flags are cleared
        /// before either call.
        /// </summary>
        private void _SoltarAlcaImagem()
        {
            var mudou = _imgEscAndou;
            _imgEscAtiva = false;
            _alcaAtiva = false;
            _imgEscEl = null;
            if (mudou) _DepoisDeEditar();
            else _RenderFolha();
        }

        /// <summary>
        /// Aborts an image resize. It restores the position and size saved when the drag began,
        /// releases any mouse capture and redraws.
        /// </summary>
        private void _CancelarAlcaImagem()
        {
            _imgEscAtiva = false;
            _alcaAtiva = false;
            _imgEscEl = null;
            _edicao.RedimensionarImagem(_chaveSel, _imgEscId, _imgEscX0, _imgEscY0, _imgEscW0, _imgEscH0);
            if (Mouse.Captured != null) Mouse.Capture(null);
            _RenderFolha();
        }

        /// <summary>
        /// Only keys starting "v:", "i:", "f:" or "t:" can be aligned, and null is refused. Ordinal
        /// comparison keeps the current culture out of the prefix test.
        /// </summary>
        private static bool _PodeAlinhar(string? k)
            => k != null && (k.StartsWith("v:", StringComparison.Ordinal) || k.StartsWith("i:", StringComparison.Ordinal)
                             || k.StartsWith("f:", StringComparison.Ordinal) || k.StartsWith("t:", StringComparison.Ordinal));

        /// <summary>
        /// A link selection holding at least two alignable keys wins, and all of its alignable keys
        /// are returned. Otherwise a single target is used: the tab-cycle entry when its index is
        /// in range, else the first element under the point that is not a "carimbo". The result is
        /// an empty list when nothing alignable is found.
        /// </summary>
        private List<string> _QuemAlinha(PranchaTela p, Point noCanvas)
        {
            if (_eloSelecao != null && _eloSelecao.Count(_PodeAlinhar) >= 2)
                return _eloSelecao.Where(_PodeAlinhar).ToList();
            var alvo = _tabLista != null && _tabIndice >= 0 && _tabIndice < _tabLista.Count
                ? _tabLista[_tabIndice]
                : _ElementosSobOPonto(p, noCanvas).FirstOrDefault(x => x.Tipo != "carimbo");
            var k = alvo == null ? null : _ChaveDoAlvoTab(p, alvo);
            return _PodeAlinhar(k) ? new List<string> { k! } : new List<string>();
        }

        /// <summary>
        /// Returns the footer warning when the element is locked, or null when it is free or cannot
        /// be found. Shapes are matched by string id; the other kinds parse the id as an invariant
        /// long. For example, "t:42" checks the title lock of view 42, and a key with an unparsable
        /// id yields null.
        /// </summary>
        private string? _MotivoDoCadeado(PranchaTela p, string k)
        {
            if (k.StartsWith("f:", StringComparison.Ordinal))
            {
                return p.Formas.FirstOrDefault(x => x.Id == k.Substring(2))?.Travada == true
                    ? "Forma travada: destrave para alinhar" : null;
            }
            if (!long.TryParse(k.Substring(2), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out long id)) return null;
            if (k[0] == 'v') return p.Vista(id)?.VistaTravada == true ? "Vista travada: destrave para alinhar" : null;
            if (k[0] == 't') return p.Vista(id)?.TituloTravado == true ? "Título travado: destrave para alinhar" : null;
            // Any remaining prefix, including "i:", is looked up among the images.
            return p.Imagens.FirstOrDefault(x => x.ElementoId == id)?.Travada == true
                ? "Imagem travada: destrave para alinhar" : null;
        }

        /// <summary>
        /// A single locked element is refused up front with a footer message. With several keys,
        /// locks are checked per element in _AlinharEm, so the unlocked ones still move. Link mode
        /// is entered on the first key, and then the child list is replaced by all the keys.
        /// </summary>
        private void _EntrarAlinhar(List<string> chaves)
        {
            var p = _edicao.Prancha(_chaveSel);
            if (p == null || chaves.Count == 0) return;
            if (chaves.Count == 1)
            {
                var erro = _MotivoDoCadeado(p, chaves[0]);
                if (erro != null) { _avisoTela = erro; _AtualizarRodapeTelaNova(); return; }
            }
            _alinharModo = true;
            // Clearing the axis override lets the clicked target decide the axes until a chip is
            // picked.
            _alinharEixos = null;
            _EntrarEloModo(chaves[0], -1, false);
            _eloFilhos = new List<string>(chaves);
            _RenderFolha();
        }

        private void _MontarBarraAlinhar(StackPanel st)
        {
            st.Children.Add(new TextBlock
            {
                Text = (_eloFilhos!.Count > 1 ? $"Alinhar {_eloFilhos.Count} elementos" : "Alinhar") + ": clique no ponto do alvo",
                FontSize = 11, FontFamily = M_FONTE, Foreground = ArtemisTheme.TextoTituloBrush,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
                Tag = "alinhar-texto"
            });
            // Clicking the chip that is already active clears it, returning to automatic axes from
            // the target.
            void Chip(string t, string eixo, string tag)
                => st.Children.Add(_ChipElo(t, _alinharEixos == eixo, tag, () =>
                {
                    _alinharEixos = _alinharEixos == eixo ? null : eixo;
                    _RenderFolha();
                }));
            Chip("Só X", "X", "elo-eixos-x");
            Chip("Só Y", "Y", "elo-eixos-y");
            Chip("X e Y", "XY", "elo-eixos-xy");
        }

        /// <summary>
        /// A title cannot be the target while its own view is among the moving elements; for
        /// example, "t:7" is refused when "v:7" is in the list.
        /// </summary>
        private bool _AlinharRecusa(string alvo)
        {
            if (!alvo.StartsWith("t:", StringComparison.Ordinal)) return false;
            return _eloFilhos!.Contains("v:" + alvo.Substring(2));
        }

        /// <summary>
        /// An explicit middle marker on the target wins. Line targets have ids of the form
        /// "x:index" and are looked up in the snap data. Box points form a 3×3 grid numbered row by
        /// row, so 1 and 7 are middles of horizontal edges (Y only), 3 and 5 are middles of
        /// vertical edges (X only), and corners and the centre give both axes.
        /// </summary>
        private string _EixoDoAlvo(PranchaTela p, PontoElo alvo)
        {
            if (alvo.Meio != null) return alvo.Meio;
            if (alvo.Tipo == "l")
            {
                var e = alvo.Id.Split(':');
                var enc = _EncaixesDe(p);
                var lin = enc != null && e.Length == 2 && int.TryParse(e[1], out var idx)
                    ? enc.Linhas.FirstOrDefault(q => q.Indice == idx) : null;
                if (lin == null) return "XY";
                var dx = Math.Abs(lin.PX(0) - lin.PX(1));
                var dy = Math.Abs(lin.PY(0) - lin.PY(1));
                // A line is treated as vertical when one span exceeds five times the other. For
                // example, (0,0)–(1,20) gives dx=1 and dy=20, so only X is aligned; an unknown
                // line aligns both axes.
                return dy > dx * 5 ? "X" : dx > dy * 5 ? "Y" : "XY";
            }
            switch (alvo.Ponto)
            {
                case 1: case 7: return "Y";
                case 3: case 5: return "X";
                default: return "XY";
            }
        }

        /// <summary>
        /// Picks the point on the span b0..b2 that should land on the target. An explicit own part
        /// wins (0 start, 1 middle, 2 end). Otherwise the middle is used when the target is a
        /// middle, else the nearer edge: with b0=10, b2=30 and target 28, the distances are 18 and
        /// 2, so 30 is used.
        /// </summary>
        private static double _PecaDoEixo(double b0, double b2, bool meioDoAlvo, int proprio, double alvo)
        {
            var m = (b0 + b2) / 2;
            if (proprio >= 0) return proprio == 1 ? m : (proprio == 0 ? b0 : b2);
            if (meioDoAlvo) return m;
            return Math.Abs(b0 - alvo) <= Math.Abs(b2 - alvo) ? b0 : b2;
        }

        /// <summary>
        /// Shapes and titles are moved by a relative delta. Views and images are moved to an
        /// absolute position computed from their current XMm/YMm. The result is false when the
        /// element is missing or the editor refuses the move.
        /// </summary>
        private bool _AndarPor(PranchaTela p, string k, double dx, double dy)
        {
            if (k[0] == 'f') return _edicao.MoverForma(p.Chave, k.Substring(2), dx, dy);
            var id = long.Parse(k.Substring(2), System.Globalization.CultureInfo.InvariantCulture);
            if (k[0] == 't') return _edicao.MoverTitulo(p.Chave, id, dx, dy);
            if (k[0] == 'v')
            {
                var v0 = p.Vista(id);
                return v0 != null && _edicao.MoverVista(p.Chave, id, v0.XMm + dx, v0.YMm + dy);
            }
            var im = p.Imagens.FirstOrDefault(x => x.ElementoId == id);
            return im != null && _edicao.MoverImagem(p.Chave, id, im.XMm + dx, im.YMm + dy);
        }

        /// <summary>
        /// For each child, locked elements are counted and skipped, children without a box are
        /// skipped, and those whose requested axes are all held by a link count as associated. The
        /// others get a delta that is clamped to the sheet and applied unless it is negligible. The
        /// method then builds the footer summary, clears every link/align field and always returns
        /// null.
        /// </summary>
        private string? _AlinharEm(PranchaTela p, PontoElo alvo)
        {
            var eixos = _alinharEixos ?? _EixoDoAlvo(p, alvo);
            var lin = alvo.Tipo == "l";
            // The target is an X middle when marked "X" or when it is a grid point in the middle
            // column (1, 4, 7); the Y test uses the middle row (3, 4, 5).
            var alvoX = alvo.Meio == "X" || (!lin && alvo.Meio == null && alvo.Ponto % 3 == 1);
            var alvoY = alvo.Meio == "Y" || (!lin && alvo.Meio == null && alvo.Ponto / 3 == 1);
            var caixas = _CaixasDaFolha(p);
            // The grip chosen on the child in link mode only applies to a single child; with
            // several children, each one snaps by the nearest-edge rule.
            var proprio = _eloFilhos!.Count == 1 ? _eloPontoFilho : -1;
            var meioDoFilho = _eloFilhos.Count == 1 ? _eloMeioFilho : null;
            var movidos = 0; var travados = 0; var associados = 0; var arrastados = 0; var jaEstava = 0; string? motivo = null;
            foreach (var filho in _eloFilhos!)
            {
                var erroDo = _MotivoDoCadeado(p, filho);
                if (erroDo != null)
                {
                    travados++;
                    motivo = erroDo;
                    continue;
                }
                if (!caixas.TryGetValue(filho, out var cx)) continue;
                var moveX = eixos != "Y";
                var moveY = eixos != "X";
                var kLocal = filho;
                var deFormaSoX = p.Elos.Any(e => e.Filho == kLocal && e.TemX);
                var deFormaSoY = p.Elos.Any(e => e.Filho == kLocal && e.TemY);
                // Example: axes "XY" with a link holding only X gives no skip here; moveX is
                // cleared below, so only Y moves.
                if (moveX && deFormaSoX && (!moveY || deFormaSoY) || moveY && deFormaSoY && (!moveX || deFormaSoX))
                {
                    associados++;
                    continue;
                }
                moveX &= !deFormaSoX;
                moveY &= !deFormaSoY;
                var idxF = proprio >= 0 ? proprio % 3 : -1;
                var idyF = proprio >= 0 ? proprio / 3 : -1;
                // A middle grip on the child fixes that axis to its middle and leaves the other
                // axis to the nearest-edge rule.
                if (meioDoFilho == "X") { idxF = 1; idyF = -1; }
                if (meioDoFilho == "Y") { idyF = 1; idxF = -1; }
                var dx = moveX ? alvo.X - _PecaDoEixo(cx.X0, cx.X1, alvoX, idxF, alvo.X) : 0;
                // The Y bounds are passed as (Y1, Y0), so grid row 0 maps to Y1, matching the
                // pixel corner built from (X0, Y1) below.
                var dy = moveY ? alvo.Y - _PecaDoEixo(cx.Y1, cx.Y0, alvoY, idyF, alvo.Y) : 0;
                var a0 = _PxDe(cx.X0, cx.Y1);
                var a2 = _PxDe(cx.X1, cx.Y0);
                var limAtual = new Rect(a0, a2);
                // Shifts the pixel box by the millimetre delta times the scale. Y is subtracted
                // because sheet Y and canvas Y run in opposite directions here.
                var passo = new Rect(limAtual.X + dx * _geoFolha.Escala, limAtual.Y - dy * _geoFolha.Escala,
                    limAtual.Width, limAtual.Height);
                var ajustado = _LimitarNaFolha(passo, limAtual);
                // Clamp shifts over half a pixel are converted back to millimetres and folded into
                // the delta, so the element stops at the sheet edge. For example, at scale 2 a
                // clamp of −10 px in X reduces dx by 5 mm.
                if (Math.Abs(ajustado.X - passo.X) > 0.5 || Math.Abs(ajustado.Y - passo.Y) > 0.5)
                {
                    arrastados++;
                    dx += (ajustado.X - passo.X) / _geoFolha.Escala;
                    dy -= (ajustado.Y - passo.Y) / _geoFolha.Escala;
                }
                // A residual of 0.05 mm or less on both axes counts as already aligned, and no
                // edit is made.
                if (Math.Abs(dx) <= 0.05 && Math.Abs(dy) <= 0.05) { jaEstava++; continue; }
                if (_AndarPor(p, filho, dx, dy)) movidos++;
            }
            var partes = new List<string>();
            if (movidos > 0) partes.Add(movidos == 1 ? "Alinhado" : movidos + " alinhados");
            if (jaEstava > 0 && movidos == 0) partes.Add("Já estava alinhado");
            if (arrastados > 0) partes.Add("passaria da folha: ficou no limite");
            if (travados > 0) partes.Add(_eloFilhos!.Count == 1 ? motivo! : travados + " com cadeado não andaram");
            if (associados > 0) partes.Add(_eloFilhos!.Count == 1
                ? "Associada: mova o alvo, ou clique no elo roxo para soltar"
                : associados + " associadas não andaram");
            // All link and alignment state is cleared whatever the outcome, so the next click
            // starts fresh.
            _alinharModo = false; _eloModo = false; _eloArraste = false;
            _eloFilhos = null; _eloCamada = null; _eloLinhaRoxa = null; _eloRecusadoPerto = null;
            _eloUltimoPt = null; _eloMeioFilho = null; _eloPontoFilho = -1;
            if (movidos > 0) _DepoisDeEditar(false, true);
            else _RenderFolha();
            _avisoTela = string.Join(" · ", partes);
            _AtualizarRodapeTelaNova();
            return null;
        }

        /// <summary>
        /// The view's factor comes from the editor, falling back to 1.0 when there is no editor or
        /// no scale entry.
        /// </summary>
        private double _FatorDaVista(VistaNaFolha v) => _edicao?.Escala(v.VistaId)?.Fator ?? 1.0;

        private static bool _EhDetalhe(PlaceableItem? it)
            => it != null && (it.Type == PlaceableType.Legenda || it.Type == PlaceableType.Desenho);

        /// <summary>
        /// Scale handles are offered only for a placed, non-table, unlocked and uncropped view.
        /// </summary>
        private bool _AceitaAmpliar(VistaNaFolha v, PlaceableItem? it)
        {
            if (it == null || v.EhTabela || _EhTabela(it)) return false;
            if (v.VistaTravada) return false;
            if (_edicao.Recorte(v.VistaId) != null) return false;
            return true;
        }

        /// <summary>
        /// Keeps the text after the first colon and parses it, so "1:50" gives 50 and "75" gives
        /// 75. Empty, non-numeric, zero or negative input gives 0.
        /// </summary>
        private static int _EscalaInteira(string? s)
        {
            var t = (s ?? "").Trim();
            var i = t.IndexOf(':');
            if (i >= 0) t = t.Substring(i + 1);
            return int.TryParse(t, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var n) && n > 0 ? n : 0;
        }
        /// <summary>
        /// Arrived background results are merged first, then the cache is checked; with pedir
        /// false, nothing else is tried. Otherwise the sources are tried in order: the injected
        /// reader, a Revit read (any exception leaves null), or the internal model counted by
        /// element type with its smallest positive text height. Only non-null results are cached,
        /// so a later call retries a miss.
        /// </summary>
        private ConteudoDoDetalhe? _ConteudoDe(long id, bool pedir)
        {
            ConteudoDoDetalhe? c = null;
            _GuardarConteudosChegados();
            if (_conteudosDetalhe != null && _conteudosDetalhe.TryGetValue(id, out c)) return c;
            if (!pedir) return null;
            if (_rigLerConteudo != null) c = _rigLerConteudo(id);
            else if (_TemRevit)
            {
                try { c = _NoRevit(() => LeitorDoDetalhe.Ler(_doc!, id), null, "conteudo do detalhe"); }
                catch { }
            }
            else
            {
                var interno = _ConteudoInternoDe(id);
                if (interno != null)
                {
                    c = new ConteudoDoDetalhe
                    {
                        Imagens = interno.Elementos.Count(x => x.Tipo == "Imagem"),
                        Textos = interno.Elementos.Count(x => x.Tipo == "Texto"),
                        Linhas = interno.Elementos.Count(x => x.Tipo == "Linha"),
                    };
                    var alts = interno.Elementos.Where(x => x.Tipo == "Texto" && x.AlturaMm > 0).Select(x => x.AlturaMm).ToList();
                    if (alts.Count > 0) c.MenorTextoMm = alts.Min();
                }
            }
            if (c != null)
            {
                _conteudosDetalhe ??= new Dictionary<long, ConteudoDoDetalhe>();
                _conteudosDetalhe[id] = c;
            }
            return c;
        }
        private void _DesenharAlcasDeEscala(PranchaTela p, VistaNaFolha v, PlaceableItem? it,
            FrameworkElement el, Rect rc, bool sel)
        {
            if (!sel || !_AceitaAmpliar(v, it)) return;
            if (!_EhDetalhe(it) && it!.ModeloControlaEscala) return;
            // The handles sit 20 px outside the box when cropping is also offered and not
            // model-controlled; otherwise they sit on the corners.
            double r = _AceitaRecorte(v, it) && !it!.ModeloControlaRecorte ? 20 : 0;
            string[] cantos = { "LT", "LB", "RB" };
            foreach (var can in cantos)
            {
                var cant = can;
                // cx and cy are outward signs. For "LB", cx=−1 and cy=1, giving (Left−r, Bottom+r)
                // and a NESW cursor because their product is negative.
                double cx = cant[0] == 'L' ? -1 : 1, cy = cant[1] == 'T' ? -1 : 1;
                double ax = (cant[0] == 'L' ? rc.Left : rc.Right) + cx * r;
                double ay = (cant[1] == 'T' ? rc.Top : rc.Bottom) + cy * r;
                var alca = new Border
                {
                    Width = ESCALA_MAX, Height = ESCALA_MAX,
                    Background = ArtemisTheme.BotaoPrimarioBrush,
                    BorderBrush = ArtemisTheme.FundoCardBrush,
                    BorderThickness = new Thickness(ZOOM_PASSO),
                    Cursor = cx * cy > 0 ? Cursors.SizeNWSE : Cursors.SizeNESW,
                    Tag = "alca-escala:" + cant,
                    ToolTip = "Arraste para ampliar ou reduzir"
                };
                Canvas.SetLeft(alca, ax - 5);
                Canvas.SetTop(alca, ay - 5);
                Panel.SetZIndex(alca, 34);
                // Marking the event handled keeps the canvas from starting its own drag, and
                // capturing the mouse keeps move and up events coming to this handle.
                alca.MouseLeftButtonDown += (s, e) =>
                {
                    e.Handled = true;
                    alca.CaptureMouse();
                    _IniciarEscala(p, v, it!, cant, el as Border, rc, _PosMouse(e, _canvasFolha));
                };
                alca.MouseMove += (s, e) => { if (_escAtiva && alca.IsMouseCaptured) _MoverEscala(_PosMouse(e, _canvasFolha)); };
                alca.MouseLeftButtonUp += (s, e) =>
                {
                    if (!_escAtiva) return;
                    e.Handled = true;
                    _SoltarEscala();
                    alca.ReleaseMouseCapture();
                };
                // Any loss of capture while _escAtiva is still set cancels the scale.
                alca.LostMouseCapture += (s, e) => { if (_escAtiva) _CancelarEscala(); };
                _canvasFolha!.Children.Add(alca);
            }
        }

        /// <summary>
        /// Snapshots the starting factor, position, text flags, original project scale and title
        /// label position, and records this corner as the last one used for the view. Detail items
        /// then request their content: a queued background read when a bridge and Revit are
        /// present, otherwise a synchronous read.
        /// </summary>
        private void _IniciarEscala(PranchaTela p, VistaNaFolha v, PlaceableItem it,
            string canto, Border? el, Rect rc, Point pos)
        {
            _escAtiva = true; _escAndou = false;
            _escVista = v.VistaId; _escCanto = canto; _escEl = el; _escRc0 = rc; _escPega = pos;
            _escUltimoCanto ??= new Dictionary<long, string>();
            _escUltimoCanto[v.VistaId] = canto;
            _escF0 = _FatorDaVista(v); _escF = _escF0; _escXv0 = v.XMm; _escYv0 = v.YMm;
            _escRotulo = null;
            var esc = _edicao.Escala(v.VistaId);
            _escTextos0 = esc != null && esc.TextosJuntos;
            _escMinimo0 = esc != null && esc.TextoMinimo;
            _escModelo = !_EhDetalhe(it);
            _escOrigEscala = _EscalaInteira(_ValorDaVistaNoProjeto(v.VistaId, "escala"));
            _titulosFolhaPx?.TryGetValue(v.VistaId, out _escTitulo);
            if (_escTitulo != null)
                _escTitulo0 = new Point(Canvas.GetLeft(_escTitulo), Canvas.GetTop(_escTitulo));
            if (!_escModelo)
            {
                if (_ponte != null && _TemRevit)
                    _PedirConteudoPelaFila(v.VistaId);
                else
                    _ConteudoDe(v.VistaId, true);
            }
        }

        /// <summary>
        /// Each id is queued at most once: the request is skipped when the id is cached or already
        /// pending. The worker writes only into the captured concurrent inbox. The completion step
        /// clears the pending mark, merges results, and, when no scale drag is active, re-checks
        /// the text size limit for a scaled view whose content is known. Finally it redraws if the
        /// view is on the current sheet.
        /// </summary>
        private void _PedirConteudoPelaFila(long id)
        {
            _GuardarConteudosChegados();
            if (_conteudosDetalhe != null && _conteudosDetalhe.ContainsKey(id)) return;
            _conteudosPedidos ??= new HashSet<long>();
            if (!_conteudosPedidos.Add(id)) return;
            _conteudosChegando ??= new ConcurrentDictionary<long, ConteudoDoDetalhe>();
            var caixa = _conteudosChegando;
            _NoContextoRevit(() =>
            {
                try
                {
                    var conteudo = LeitorDoDetalhe.Ler(_doc!, id);
                    if (conteudo != null) caixa[id] = conteudo;
                }
                catch { }
            }, () =>
            {
                _conteudosPedidos.Remove(id);
                _GuardarConteudosChegados();
                try
                {
                    ConteudoDoDetalhe? c = null;
                    var esc2 = _edicao?.Escala(id);
                    if (!_escAtiva && esc2 != null && !esc2.SoCaixa && _conteudosDetalhe != null
                        && _conteudosDetalhe.TryGetValue(id, out c) && c != null)
                    {
                        // Remove both tests and consumes the pending undecided mark for this view.
                        var mantida = _textosSemDecisao != null && _textosSemDecisao.Remove(id);
                        // When texts scaled together would fall below the minimum, joint text
                        // scaling is switched off and the user is warned. An undecided view whose
                        // minimum flag is set and that is no longer below the minimum instead gets
                        // its setting restored.
                        if (esc2.TextosJuntos && !esc2.TextoMinimo && _AbaixoDoMinimo(c, esc2.Fator))
                        {
                            _edicao!.DefinirTextos(id, false);
                            _DepoisDeEditar();
                            _avisoTela = $"O texto ficaria abaixo de {1.0.ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))} mm: " +
                                "os textos mantêm o tamanho. Veja as opções na faixa do detalhe";
                            _AtualizarRodapeTelaNova();
                        }
                        else if (mantida && esc2.TextoMinimo && !_AbaixoDoMinimo(c, esc2.Fator))
                        {
                            _edicao!.DefinirTextos(id, esc2.TextosJuntos);
                            _DepoisDeEditar();
                        }
                    }
                }
                catch { }
                try
                {
                    if (_telaNova && !_escAtiva && _edicao?.Prancha(_chaveSel)?.Vista(id) != null) _RenderFolha();
                }
                catch { }
            }, "conteudo do detalhe", true);
        }

        /// <summary>
        /// Before saving, each shrinking view (factor below 1) that scales its texts together
        /// without the minimum flag is checked. If its texts would fall below the minimum, joint
        /// text scaling is switched off and the view's name is added to mantidos. Undecided views
        /// are then settled and the set is cleared. Any exception abandons the rest silently.
        /// </summary>
        private void _ConferirTextoMinimoAntesDeGravar(List<string> mantidos)
        {
            try
            {
                // Content is taken from the cache, then the inbox, then a direct read, which
                // yields null on failure.
                ConteudoDoDetalhe? De(long vid)
                {
                    if (_conteudosDetalhe != null && _conteudosDetalhe.TryGetValue(vid, out var c) && c != null) return c;
                    var cc = _conteudosChegando;
                    if (cc != null && cc.TryGetValue(vid, out c) && c != null) return c;
                    try { return LeitorDoDetalhe.Ler(_doc!, vid); } catch { return null; }
                }
                // The filter is materialised before the loop, which calls DefinirTextos on those
                // same views.
                foreach (var e in _edicao.Escalas.Where(x => !x.SoCaixa && x.TextosJuntos
                    && !x.TextoMinimo && x.Fator < 1.0).ToList())
                {
                    var c = De(e.VistaId);
                    if (c != null && _AbaixoDoMinimo(c, e.Fator))
                    {
                        _edicao.DefinirTextos(e.VistaId, false);
                        mantidos.Add(e.Nome);
                    }
                }
                if (_textosSemDecisao != null)
                {
                    foreach (var id in _textosSemDecisao.ToList())
                    {
                        var esc = _edicao.Escala(id);
                        if (esc != null && !esc.SoCaixa && esc.TextoMinimo)
                        {
                            var c = De(id);
                            if (c != null && !_AbaixoDoMinimo(c, esc.Fator)) _edicao.DefinirTextos(id, esc.TextosJuntos);
                        }
                    }
                    _textosSemDecisao.Clear();
                }
            }
            catch { }
        }

        /// <summary>
        /// Takes a snapshot of the inbox and removes each entry with TryRemove, so a result is
        /// taken once even if the inbox changes meanwhile. An id already in the cache keeps its
        /// existing entry.
        /// </summary>
        private void _GuardarConteudosChegados()
        {
            var cc = _conteudosChegando;
            if (cc == null || cc.IsEmpty) return;
            foreach (var item in cc.ToArray())
                if (cc.TryRemove(item.Key, out var v) && v != null)
                {
                    _conteudosDetalhe ??= new Dictionary<long, ConteudoDoDetalhe>();
                    if (!_conteudosDetalhe.ContainsKey(item.Key)) _conteudosDetalhe[item.Key] = v;
                }
        }
    }
}
