using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Artemis.FrontEnd.Shared;
using CriarPranchasEngine;
using System.Diagnostics;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    /// <summary>
    /// Arrasto de vista e imagem na folha, mostrar/ocultar contornos e
    /// recortes do titulo/imagem (camada de exibicao do visor).
    /// </summary>
    public partial class MainWindowCP
    {
        void _IniciarArrasteNaFolha(FrameworkElement el, long id, Point p)
        {
            _eloSelecao?.Clear();
            _arrFolhaEl = el; _arrFolhaId = id; _arrFolhaPega = p;
            _arrFolhaAtivo = false;
            _arrFolhaRect0 = new Rect(Canvas.GetLeft(el), Canvas.GetTop(el), el.Width, el.Height);
            _arrFolhaRect = _arrFolhaRect0;
            // o titulo vai junto no arrasto (salvo com o titulo travado)
            FrameworkElement titulo = null;
            VistaNaFolha v = _edicao.Prancha(_chaveSel)?.Vista(id);
            _arrFolhaTravada = v != null && v.VistaTravada;
            // Two or more locked axes block the view from moving. A single axis only freezes that
            // coordinate while dragging.
            _arrFolhaPreso = _EixosPresos(_edicao.Prancha(_chaveSel)?.Elos, _ChaveDaVista(id)) >= 2;
            string kArr = _ChaveDaVista(id);
            _arrPresoX = (_edicao.Prancha(_chaveSel)?.Elos ?? new List<EloDeFolha>()).Any(x => x.Filho == kArr && x.TemX);
            _arrPresoY = (_edicao.Prancha(_chaveSel)?.Elos ?? new List<EloDeFolha>()).Any(x => x.Filho == kArr && x.TemY);
            // A title that is locked is left where it is while its view is dragged.
            if (_titulosFolhaPx != null && (v == null || !v.TituloTravado)) _titulosFolhaPx.TryGetValue(id, out titulo); // titulo travado: nao acompanha
            _arrTituloEl = titulo;
            if (titulo != null) _arrTitulo0 = new Point(Canvas.GetLeft(titulo), Canvas.GetTop(titulo));
            // snap contra as OUTRAS vistas e o template
            var outras = new List<Rect>();
            foreach (var kv in _vistasFolhaPx) if (kv.Key != id)
                    outras.Add(new Rect(Canvas.GetLeft(kv.Value), Canvas.GetTop(kv.Value),
                                        kv.Value.Width, kv.Value.Height));
            try
            {
                MiniaturaDeLayout.CandidatosDeSnap(_geoFolha, _TemplateDaFolha(_edicao.Prancha(_chaveSel)),
                                              outras, out _arrFolhaXs, out _arrFolhaYs);
            }
            catch { _arrFolhaXs = new List<double>(); _arrFolhaYs = new List<double>(); }
            // Nao captura o mouse aqui: so depois de passar do limite (4 px),
            // para o clique simples continuar chegando no rect (selecionar).
        }

        void _MoverArrasteNaFolha(Point p)
        {
            if (_arrFolhaEl == null) return;
            // Movement under 4 px is treated as a click. The drag only becomes active after that,
            // and from then on any movement counts.
            if (!_arrFolhaAtivo && (p - _arrFolhaPega).Length < 4) return;
            // VistaTravada: nao move e nao vira arrasto (o clique apenas seleciona)
            if (_arrFolhaTravada) { _avisoTela = "Vista travada: destrave para mover"; _AtualizarRodapeTelaNova(); return; }
            // ASSOCIADA nos dois eixos: nao se move SOZINHA
            if (_arrFolhaPreso) { _avisoTela = "Associada: mova o alvo, ou clique no elo roxo para soltar"; _AtualizarRodapeTelaNova(); return; }
            _arrFolhaAtivo = true;
            var r = new Rect(_arrFolhaRect0.X + p.X - _arrFolhaPega.X,
                             _arrFolhaRect0.Y + p.Y - _arrFolhaPega.Y,
                             _arrFolhaRect0.Width, _arrFolhaRect0.Height);
            List<MiniaturaDeLayout.Guia> mirasL;
            // If snapping fails, the unsnapped rectangle is kept so the drag continues.
            try { r = MiniaturaDeLayout.Snap(r, _arrFolhaXs, _arrFolhaYs, 5.0, out mirasL); }
            catch { }
            // The sheet limit is applied after snapping, so a snap target outside the sheet cannot
            // leave the view off the sheet.
            r = _LimitarNaFolha(r, _arrFolhaRect0);
            // Axis locks are applied last, so neither the snap nor the limit can shift an axis
            // held by an association.
            if (_arrPresoX) r.X = _arrFolhaRect0.X; // eixo PRESO pela associacao: nao empurra
            if (_arrPresoY) r.Y = _arrFolhaRect0.Y;
            _arrFolhaRect = r;
            Canvas.SetLeft(_arrFolhaEl, r.X);
            Canvas.SetTop(_arrFolhaEl, r.Y);
            if (_arrTituloEl != null) // o titulo anda junto (mesmo deslocamento)
            {
                // The title moves by the same offset as the final clamped rectangle, not by the
                // raw mouse offset.
                Canvas.SetLeft(_arrTituloEl, _arrTitulo0.X + (r.X - _arrFolhaRect0.X));
                Canvas.SetTop(_arrTituloEl, _arrTitulo0.Y + (r.Y - _arrFolhaRect0.Y));
            }
        }

        void _SoltarArrasteNaFolha()
        {
            long id = _arrFolhaId; bool mexeu = _arrFolhaAtivo; Rect r = _arrFolhaRect;
            _arrFolhaEl = null; _arrFolhaAtivo = false; _arrTituloEl = null;
            // Without an active drag, nothing is written to the edit. The click only selects.
            if (!mexeu) { _vistaSelFolha = id; _RenderFolha(); _SelecionarVistaNaAba(id); return; } // clique simples: seleciona
            var pos = MiniaturaDeLayout.CentroPxParaMm(r, _geoFolha);
            _vistaSelFolha = id;
            // The edit stores the centre in mm, not the pixel top-left corner.
            _edicao.MoverVista(_chaveSel, id, pos.XMm, pos.YMm); // grava o centro em mm
            _DepoisDeEditar(false, true);
        }

        void _TirarVistaDaFolha(long id)
        {
            VistaNaFolha v = _edicao.Prancha(_chaveSel)?.Vista(id);
            if (v != null && v.VistaTravada) { _avisoTela = "Vista travada: destrave para tirar"; _AtualizarRodapeTelaNova(); return; }
            // The selection is cleared only when the view is actually removed and was the selected
            // one.
            if (_edicao.TirarVista(_chaveSel, id)) { if (_vistaSelFolha == id) _vistaSelFolha = -1; _DepoisDeEditar(true, true); }
        }

        Rect _LimitarNaFolha(Rect r, Rect inicio)
        {
            Rect f = _geoFolha.FolhaPx;
            // vista MAIOR (ou ja fora da folha) que a largura livre: sem este limite,
            // o "encaixe no fundo/direita" empurrava o X/Y para fora da folha (negativo)
            bool eixoXPreso = r.Width > f.Width || inicio.Left < f.Left - 1 || inicio.Right > f.Right + 1;
            bool eixoYPreso = r.Height > f.Height || inicio.Top < f.Top - 1 || inicio.Bottom > f.Bottom + 1;
            Rect livre = MiniaturaDeLayout.DentroDaFolha(r, _geoFolha);
            // The view may slide until only CARIMBO_MIN_PX px of it overlaps the sheet on either
            // side. For example, if the left edge is 0, the width is 500 and the minimum is 20, X
            // is kept within [-480, Right-20].
            double x = eixoXPreso ? Math.Max(f.Left - r.Width + CARIMBO_MIN_PX, Math.Min(f.Right - CARIMBO_MIN_PX, r.X)) : livre.X;
            double y = eixoYPreso ? Math.Max(f.Top - r.Height + CARIMBO_MIN_PX, Math.Min(f.Bottom - CARIMBO_MIN_PX, r.Y)) : livre.Y;
            return new Rect(x, y, r.Width, r.Height);
        }

        /// <summary>
        /// Parte da vista/imagem que segue DENTRO da folha (para desenhar/hit-testar),
        /// em coordenada relativa ao retangulo.
        /// </summary>
        Rect _ParteComDesenho(PlaceableItem it, Rect rc)
        {
            double[] rec = MarcaDeAssociada.RecorteNaImagem(it?.Geo);
            if (rec != null)
            {
                // The crop fractions run from 0 to 1 across the rectangle. A minimum size of 6 px
                // keeps a tiny crop clickable.
                var caixa = new Rect(rec[0] * rc.Width, rec[1] * rc.Height,
                                     Math.Max(6.0, (rec[2] - rec[0]) * rc.Width),
                                     Math.Max(6.0, (rec[3] - rec[1]) * rc.Height));
                // The crop stored in Geo is used only when it actually trims at least 2% of the
                // rectangle. Otherwise the visible intersection with the sheet decides.
                if (caixa.Width < rc.Width * 0.98 || caixa.Height < rc.Height * 0.98) return caixa;
            }
            var visivel = Rect.Intersect(rc, _geoFolha.FolhaPx);
            // When the view lies fully off the sheet, a small corner box is still returned, so the
            // item stays hit-testable and draggable back.
            if (visivel.IsEmpty) return new Rect(0, 0, Math.Min(CARIMBO_MIN_PX, rc.Width), Math.Min(CARIMBO_MIN_PX, rc.Height));
            return new Rect(visivel.X - rc.X, visivel.Y - rc.Y, visivel.Width, visivel.Height);
        }

        void _PintarContornos()
        {
            if (_hostContornos == null) return;
            var chip = _Chip("Contornos", !_semContornosFolha,
                             () => { _AlternarContornos(); }, null);
            chip.Margin = new Thickness(0);
            _hostContornos.Child = chip;
        }

        void _AlternarContornos()
        {
            _semContornosFolha = !_semContornosFolha;
            _PintarContornos();
            _RenderFolha();
        }

        /// <summary>Cache da imagem com o branco como transparente (PNG do Revit
        /// vem com fundo branco). Chave inclui a imagem e a largura pedida:
        /// mudou o PNG/largura > recalcula.</summary>
        BitmapSource _BitmapSemBranco(string caminho, int largura)
        {
            if (string.IsNullOrEmpty(caminho)) return null;
            // The key includes the width, so the same file requested at two sizes is cached
            // separately. The "alfa|" prefix keeps these entries apart from the crop entries.
            string chave = "alfa|" + caminho + "|" + largura;
            var emCache = _Cache.Obter(chave);
            if (emCache != null) return emCache;
            var orig = _Imagem(caminho, largura);
            if (orig == null) return null;
            var tMedir = Stopwatch.GetTimestamp();
            var r = _BrancoParaAlfa(orig);
            // Only the alpha conversion is counted in _decodeMs. Loading through _Imagem is not
            // included.
            _decodeMs += _MsDe(Stopwatch.GetTimestamp() - tMedir);
            _Cache.Por(chave, r);
            return r;
        }

        /// <summary>Remove o fundo branco de uma imagem: o alfa vira o quanto o pixel
        /// e NAO-branco (k = 255-min(R,G,B), multiplicado pelo alfa original) e os
        /// canais sao re-esticados por 255/k. Cor preta sai identica; branco puro vira
        /// transparente; cinza some proporcional a intensidade. Nasce Frozen; se
        /// falhar, devolve a original.</summary>
        static BitmapSource _BrancoParaAlfa(BitmapSource origem)
        {
            try
            {
                var fc = new FormatConvertedBitmap(origem, PixelFormats.Bgra32, null, 0);
                int largura = fc.PixelWidth, altura = fc.PixelHeight;
                // Bgra32 is 4 bytes per pixel with no row padding. The buffer size and the loop
                // stride of 4 both depend on that conversion.
                int passo = largura * 4;
                byte[] pixels = new byte[passo * altura];
                fc.CopyPixels(pixels, passo, 0);
                for (int i = 0; i < pixels.Length; i += 4)
                {
                    // Alpha comes from how far the darkest channel sits below 255. For example, a
                    // pixel of (B=100, G=200, R=255) has minimo=100 and ex=155, so it keeps
                    // 155/255 of its original alpha.
                    byte b = pixels[i], vi = pixels[i + 1], r = pixels[i + 2], a = pixels[i + 3];
                    int minimo = Math.Min(b, Math.Min(vi, r)), ex = 255 - minimo;
                    if (ex == 0) { pixels[i + 3] = 0; continue; } // branco puro > transparente
                    // Channels are re-stretched over the remaining range, so the darkest channel
                    // always lands at 0. (b - minimo) is at most ex, so the result stays within
                    // 0..255 and never overflows the byte.
                    pixels[i] = (byte)((b - minimo) * 255 / ex);
                    pixels[i + 1] = (byte)((vi - minimo) * 255 / ex);
                    pixels[i + 2] = (byte)((r - minimo) * 255 / ex);
                    // The original alpha is multiplied in, so pixels that were already
                    // semi-transparent keep their share. Pure black (ex=255) keeps its alpha
                    // unchanged.
                    pixels[i + 3] = (byte)(ex * a / 255);
                }
                var bmp = BitmapSource.Create(largura, altura, origem.DpiX, origem.DpiY,
                                              PixelFormats.Bgra32, null, pixels, passo);
                // It is frozen so the same instance can sit in the cache and be reused across
                // renders and threads.
                bmp.Freeze();
                return bmp;
            }
            catch { return origem; } // falhou: devolve original (nunca some na folha)
        }

        /// <summary>Recorte da folha onde a imagem solta esta (mesma mecanica da vista:
        /// area visivel, sem redimensionar).</summary>
        BitmapSource _RecorteDaImagemSolta(PranchaTela p, ImagemNaFolha i, int largura = 0)
        {
            _GarantirEstadoPrevias();
            long k = _IdDaFolha(p);
            if (k < 0 || !_imagensFolha.TryGetValue(k, out var caminho)) return null;
            // This shares the "titulo|" key space with view titles. The "img" prefix keeps an
            // image id from colliding with a VistaId on the same sheet.
            string chave = "titulo|" + k + "|img" + i.ElementoId; // mesmo cache (id unico entre vistas/imagens)
            var emCache = _Cache.Obter(chave);
            if (emCache != null) return emCache;
            // Width 0 asks for the native resolution, so the crop is never an enlargement of a
            // reduced copy.
            var origem = _Imagem(caminho, 0); // recorte SEMPRE do original (nativo, sem borrar ampliando)
            if (origem == null || p.FolhaWMm <= 0 || p.FolhaHMm <= 0) return null;
            double px = origem.PixelWidth / p.FolhaWMm, py = origem.PixelHeight / p.FolhaHMm;
            // tamanho atual da edicao, posicao da base (onde a imagem esta no PNG da folha)
            var editada = _edicao.Retrato?.Folha(p.Chave)?.Imagens.FirstOrDefault(x => x.ElementoId == i.ElementoId);
            double wMm = editada != null ? editada.WMm : i.WMm;
            double hMm = editada != null ? editada.HMm : i.HMm;
            int x0 = (int)Math.Floor((i.BaseXMm - wMm / 2.0) * px);
            // The sheet Y axis in mm grows upward, while PNG rows grow downward. The distance is
            // taken from FolhaHMm. For example, on a 297 mm sheet, a title at Y=20 mm with H=10 mm
            // starts at row (297-20-5)*py.
            int y0 = (int)Math.Floor((p.FolhaHMm - i.BaseYMm - hMm / 2.0) * py);
            int x1 = (int)Math.Ceiling((i.BaseXMm + wMm / 2.0) * px);
            int y1 = (int)Math.Ceiling((p.FolhaHMm - i.BaseYMm + hMm / 2.0) * py);
            // The box is clamped to the PNG, so an image partly off the sheet yields only the part
            // that is still on it.
            x0 = Math.Max(0, x0); y0 = Math.Max(0, y0);
            x1 = Math.Min(origem.PixelWidth, x1); y1 = Math.Min(origem.PixelHeight, y1);
            // A slice narrower than 2 px in either direction produces no crop. This also covers a
            // box that lies entirely outside the PNG.
            if (x1 - x0 < 2 || y1 - y0 < 2) return null;
            try
            {
                var rec = new CroppedBitmap(origem, new System.Windows.Int32Rect(x0, y0, x1 - x0, y1 - y0));
                rec.Freeze();
                var comAlfa = _BrancoParaAlfa(rec); // reaproveita o alfa (branco vira transparente)
                _Cache.Por(chave, comAlfa);
                return comAlfa;
            }
            catch { return null; }
        }

        void _DesenharImagensSoltas(PranchaTela p)
        {
            _imagensFolhaPx ??= new Dictionary<long, FrameworkElement>();
            _imagensFolhaPx.Clear();
            double esc = _geoFolha.Escala;
            foreach (var i in p.Imagens)
            {
                long id = i.ElementoId;
                bool sel = _elementoSel == id;
                // A minimum of 6 px keeps very small images clickable.
                double pw = Math.Max(6.0, i.WMm * esc), ph = Math.Max(6.0, i.HMm * esc);
                var el = new Border
                {
                    Width = pw, Height = ph, Background = Brushes.Transparent, // hit-test do rect
                    BorderBrush = sel ? Artemis.FrontEnd.Shared.ArtemisTheme.MarcaAssociadaBrush : Brushes.Transparent,
                    BorderThickness = new Thickness(sel ? 2 : 0),
                    Cursor = i.Travada ? System.Windows.Input.Cursors.Arrow : System.Windows.Input.Cursors.SizeAll,
                    ToolTip = string.IsNullOrEmpty(i.Nome) ? "Imagem" : i.Nome,
                    Tag = "imagem-solta:" + id
                };
                var recorte = _RecorteDaImagemSolta(p, i); // desenha SO o que segue na folha (mesma regra do titulo)
                if (recorte != null)
                {
                    var img = new System.Windows.Controls.Image
                    {
                        Source = recorte,
                        Stretch = Stretch.Fill,
                        IsHitTestVisible = false
                    };
                    RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                    el.Child = img;
                }
                // Screen Y is measured from the bottom of the sheet. (YMm + HMm/2) is the top edge
                // in mm, which is converted to the rectangle's top.
                double x = _geoFolha.OX + (i.XMm - i.WMm / 2.0) * esc;
                double y = _geoFolha.OY + _geoFolha.FolhaH - (i.YMm + i.HMm / 2.0) * esc;
                Canvas.SetLeft(el, x); Canvas.SetTop(el, y);
                Panel.SetZIndex(el, 9);
                el.MouseLeftButtonDown += (s, ev) =>
                {
                    ev.Handled = true;
                    // A Ctrl+click that the link handled does not capture the mouse or start a
                    // drag.
                    if (_EloCtrlClique(_ChaveDaImagem(id))) return; // Ctrl+clique so seleciona o ELO no rodape
                    el.CaptureMouse();
                    _IniciarArrasteImagem(el, id, _PosMouse(ev, _canvasFolha));
                };
                el.MouseMove += (s, ev) =>
                {
                    if (_arrImgEl == el && el.IsMouseCaptured) _MoverArrasteImagem(_PosMouse(ev, _canvasFolha));
                };
                el.MouseLeftButtonUp += (s, ev) =>
                {
                    if (_arrImgEl != el) return;
                    ev.Handled = true;
                    _SoltarArrasteImagem();
                    el.ReleaseMouseCapture();
                };
                // Captura de mouse PERDIDA: a imagem nao trava no mouse
                el.LostMouseCapture += (s, ev) =>
                {
                    if (_arrImgEl != el) return;
                    // If capture is lost, the drag ends without writing anything, and the render
                    // puts the element back in its stored position.
                    _arrImgEl = null; _arrImgAtivo = false; _RenderFolha();
                };
                _canvasFolha.Children.Add(el);
                _imagensFolhaPx[id] = el;
                // Cadeado/alca/elo de associacao: SO quando esta imagem esta selecionada ou travada
                // (igual a vista: do contrario os pins de todo mundo enchem a folha).
                if (sel || i.Travada)
                {
                    var cad = new Border
                    {
                        Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
                        Background = Artemis.FrontEnd.Shared.ArtemisTheme.FundoCardBrush,
                        BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.BotaoPrimarioBrush, BorderThickness = new Thickness(1.2),
                        Cursor = System.Windows.Input.Cursors.Hand,
                        ToolTip = i.Travada ? "Imagem travada: clique para destravar" : "Travar a imagem",
                        Tag = "cadeado-imagem:" + id
                    };
                    var icoCad = _IconePath(i.Travada ? ICONE_CADEADO : ICONE_CADEADO_ABERTO,
                                            Artemis.FrontEnd.Shared.ArtemisTheme.BotaoPrimarioBrush, 16.0, 1.3);
                    icoCad.Margin = new Thickness(-0.2, -0.6, 0, 0); // bbox do path (sem ponto a mais)
                    cad.Child = icoCad;
                    cad.MouseLeftButtonDown += (s, ev) =>
                    {
                        ev.Handled = true;
                        _edicao.TravarImagem(_chaveSel, id, !i.Travada);
                        _DepoisDeEditar(false, true);
                        if (_abaParametros) _RefreshPainelParametros();
                    };
                    // The padlock is centred on the top-right corner, since half of 18 px is 9.
                    Canvas.SetLeft(cad, x + pw - 9); // canto sup-dir da imagem
                    Canvas.SetTop(cad, y - 9);
                    Panel.SetZIndex(cad, 30);
                    _canvasFolha.Children.Add(cad);

                    if (sel && !i.Travada)
                    {
                        // The link button sits to the left of the padlock, 22 px further over.
                        _DesenharBotaoElo(p, _ChaveDaImagem(id), x + pw - 31, y - 9, null);
                        // O CONTEXTO DE ASSOCIACAO: as ALCAS da imagem ficam no retangulo proprio.
                        _circulosDoSelecionado = _ChaveDaImagem(id);
                        _DesenharAlcasDaImagem(i, el, new Rect(x, y, pw, ph));
                    }
                }
            }
        }

        void _IniciarArrasteImagem(FrameworkElement el, long id, Point p)
        {
            _eloSelecao?.Clear();
            _arrImgEl = el; _arrImgId = id; _arrImgPega = p; _arrImgAtivo = false;
            _arrImgPos0 = new Point(Canvas.GetLeft(el), Canvas.GetTop(el));
            _arrImgTravada = _edicao.Prancha(_chaveSel)?.Imagens.FirstOrDefault(x => x.ElementoId == id)?.Travada == true;
        }

        void _MoverArrasteImagem(Point p)
        {
            if (_arrImgEl == null || ((p - _arrImgPega).Length < 4 && !_arrImgAtivo))
                return;
            if (_arrImgTravada) { _avisoTela = "Imagem travada: destrave para mover"; _AtualizarRodapeTelaNova(); return; }
            // ASSOCIADA nos dois eixos: nao se move; com um eixo PRESO, esse fica parado
            if (_EixosPresos(_edicao.Prancha(_chaveSel)?.Elos, _ChaveDaImagem(_arrImgId)) >= 2)
            { _avisoTela = "Associada: mova o alvo, ou clique no elo roxo para soltar"; _AtualizarRodapeTelaNova(); return; }
            _arrImgAtivo = true;
            var gEli = _edicao.Prancha(_chaveSel)?.Elos ?? new List<EloDeFolha>();
            string kI = _ChaveDaImagem(_arrImgId);
            // An axis locked by a link adds no offset. The other axis follows the mouse.
            Canvas.SetLeft(_arrImgEl, _arrImgPos0.X + (gEli.Any(x => x.Filho == kI && x.TemX) ? 0 : (p.X - _arrImgPega.X)));
            Canvas.SetTop(_arrImgEl, _arrImgPos0.Y + (gEli.Any(x => x.Filho == kI && x.TemY) ? 0 : (p.Y - _arrImgPega.Y)));
        }

        void _SoltarArrasteImagem()
        {
            var el = _arrImgEl; long id = _arrImgId; bool mexeu = _arrImgAtivo;
            _arrImgEl = null; _arrImgAtivo = false;
            if (el == null) return;
            if (!mexeu) { _SelecionarNaFolha(id); return; }
            var img = _edicao.Prancha(_chaveSel)?.Imagens.FirstOrDefault(x => x.ElementoId == id);
            // A zero or negative scale would divide by zero, so the move is discarded.
            if (img == null || _geoFolha.Escala <= 0) return;
            double esc = _geoFolha.Escala;
            double dxMm = (Canvas.GetLeft(el) - _arrImgPos0.X) / esc;
            // The pixel offset is converted to mm using the current scale. Y is inverted because
            // screen Y grows downward.
            double dyMm = -(Canvas.GetTop(el) - _arrImgPos0.Y) / esc; // pixel desce > mm sobe
            _edicao.MoverImagem(_chaveSel, id, img.XMm + dxMm, img.YMm + dyMm);
            _elementoSel = id; // soltar mantem o contexto (cadeado/alca)
            _DepoisDeEditar(false, true);
        }

        /// <summary>Recorte da folha onde o titulo da vista esta (branco vira
        /// transparente), do original nativo e em cache por folha e vista.</summary>
        BitmapSource _RecorteDoTitulo(PranchaTela p, VistaNaFolha v)
        {
            _GarantirEstadoPrevias();
            long k = _IdDaFolha(p);
            if (k < 0 || !_imagensFolha.TryGetValue(k, out var caminho)) return null;
            string chave = "titulo|" + k + "|" + v.VistaId;
            var emCache = _Cache.Obter(chave);
            if (emCache != null) return emCache;
            var origem = _Imagem(caminho, 0);
            if (origem == null || p.FolhaWMm <= 0 || p.FolhaHMm <= 0) return null;
            double px = origem.PixelWidth / p.FolhaWMm, py = origem.PixelHeight / p.FolhaHMm;
            int x0 = (int)Math.Floor((v.TituloXMm - v.TituloWMm / 2.0) * px);
            int y0 = (int)Math.Floor((p.FolhaHMm - v.TituloYMm - v.TituloHMm / 2.0) * py);
            int x1 = (int)Math.Ceiling((v.TituloXMm + v.TituloWMm / 2.0) * px);
            int y1 = (int)Math.Ceiling((p.FolhaHMm - v.TituloYMm + v.TituloHMm / 2.0) * py);
            x0 = Math.Max(0, x0); y0 = Math.Max(0, y0);
            x1 = Math.Min(origem.PixelWidth, x1); y1 = Math.Min(origem.PixelHeight, y1);
            if (x1 - x0 < 2 || y1 - y0 < 2) return null;
            try
            {
                var rec = new CroppedBitmap(origem, new System.Windows.Int32Rect(x0, y0, x1 - x0, y1 - y0));
                rec.Freeze();
                var comAlfa = _BrancoParaAlfa(rec);
                _Cache.Por(chave, comAlfa);
                return comAlfa;
            }
            catch { return null; }
        }

        /// <summary>O titulo da vista mudou em relacao ao projeto: campos editados,
        /// tipo novo, numero do detalhe ou tipo de viewport diferentes.</summary>
        bool _TituloEditado(PranchaTela p, VistaNaFolha v)
        {
            if (_edicao.CamposDeVista.Any(c => c.VistaId == v.VistaId)) return true;
            // Any pending type change counts as an edited title, even before comparing with the
            // project.
            if (v.NovoTipo != null) return true;
            // A new sheet has no original in the project, so only fields and type changes count
            // for it.
            VistaNaFolha orig = p.Nova ? null
                : _retrato?.Folha(p.Chave)?.Vistas.FirstOrDefault(x => x.VistaId == v.VistaId);
            if (orig != null && !string.Equals((orig.NumeroDetalhe ?? "").Trim(), (v.NumeroDetalhe ?? "").Trim(), StringComparison.Ordinal))
                return true;
            // A negative TipoViewportId means no type was chosen, so it is never treated as a
            // change.
            return orig != null && v.TipoViewportId >= 0 && v.TipoViewportId != orig.TipoViewportId;
        }
    }
}
