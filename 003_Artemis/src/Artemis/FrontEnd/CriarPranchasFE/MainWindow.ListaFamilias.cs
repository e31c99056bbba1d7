/*
 * Places the title popup and the drop-down list of viewport types on the page canvas, fills that
 * list, and applies the type the user picks. It also builds the lock button for the open sheet.
 * The selection fields _chaveSel (sheet) and _tituloSel (view) are read again on every action, not
 * captured, so each handler acts on whatever is selected at that moment. Edits go through _edicao,
 * then _DepoisDeEditar runs, and then the popup is rebuilt. A type's preview image comes from a
 * cached export, from a crop of a loaded sheet image, or from a queued request. The list exists
 * only while _listaFamilias and _itensFamilia are non-null.
 */
using CriarPranchasEngine;
using Artemis.FrontEnd.Shared;
using static Artemis.FrontEnd.Shared.ArtemisTheme;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CriarVistas;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        /// <summary>
        /// Puts the popup 6 px below the selected view's title frame, or 6 px above it when it
        /// would run past the bottom. Without a frame it falls back to x = PREVIA_W, y = 80. The
        /// result is then clamped inside the page with a 4 px margin. The family list is
        /// re-anchored at the end because it is placed relative to the page as well.
        /// </summary>
        private void _PosicionarPopupTitulo()
        {
            if (_popupTitulo == null || _camadaPopupTitulo == null || _pageTelaNova == null) return;
            FrameworkElement quadro = null;
            if (_titulosFolhaPx != null) _titulosFolhaPx.TryGetValue(_tituloSel, out quadro);

            // Measuring with unlimited space gives the popup's natural size even before the canvas
            // has arranged it.
            _popupTitulo.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double w = _popupTitulo.DesiredSize.Width;
            double h = _popupTitulo.DesiredSize.Height;
            double area = _pageTelaNova.ActualWidth;
            double arH = _pageTelaNova.ActualHeight;

            double left = PREVIA_W;
            double top = 80;
            if (quadro != null)
            {
                try
                {
                    // UpdateLayout makes TranslatePoint use the current positions. TranslatePoint
                    // throws when the two elements share no visual ancestor, and the empty catch
                    // then keeps the fallback position.
                    quadro.UpdateLayout();
                    var p = quadro.TranslatePoint(new Point(0, 0), _pageTelaNova);
                    double fPx = quadro.ActualHeight;
                    left = p.X;
                    top = p.Y + fPx + 6;
                    // Example with arH = 600, frame at p.Y = 500, fPx = 20 and h = 100: top is
                    // first 526. Since 626 > 596, the popup flips to 500 - 100 - 6 = 394.
                    if (top + h > arH - 4) top = p.Y - h - 6;
                }
                catch { }
            }
            // When the popup is wider than the page minus 8, the inner Min goes below 4 and the
            // outer Max pins it to 4.
            left = Math.Max(4, Math.Min(left, area - w - 4));
            top = Math.Max(4, Math.Min(top, arH - h - 4));
            Canvas.SetLeft(_popupTitulo, left);
            Canvas.SetTop(_popupTitulo, top);

            _PosicionarListaFamilias();
        }
        /// <summary>
        /// Flips the title lock of the given view on the selected sheet. The popup is rebuilt only
        /// if it is currently shown, so it reflects the new lock state.
        /// </summary>
        private void _AlternarTravaTitulo(long id)
        {
            PranchaTela p = _edicao.Prancha(_chaveSel);
            VistaNaFolha v = p?.Vista(id);
            if (v == null) return;
            _edicao.TravarTitulo(p.Chave, id, !v.TituloTravado);
            _DepoisDeEditar(false, true);
            if (_popupTitulo != null) _MontarPopupTitulo(p, v);
        }
        /// <summary>
        /// Same flow as the title lock, but flips the lock on the view itself.
        /// </summary>
        private void _AlternarTravaVista(long id)
        {
            PranchaTela p = _edicao.Prancha(_chaveSel);
            VistaNaFolha v = p?.Vista(id);
            if (v == null) return;
            _edicao.TravarVista(p.Chave, id, !v.VistaTravada);
            _DepoisDeEditar(false, true);
            if (_popupTitulo != null) _MontarPopupTitulo(p, v);
        }
        /// <summary>
        /// Acts as a toggle: the call that finds the list open closes it. Otherwise it builds a
        /// bordered, vertically scrolling list on the popup layer and fills it. It then asks for
        /// every type's preview with no priority and as a non-click request.
        /// </summary>
        private void _AlternarListaFamilias()
        {
            if (_listaFamilias != null) { _FecharListaFamilias(); return; }
            _itensFamilia = new StackPanel();
            var rolagem = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = _itensFamilia
            };
            _listaFamilias = new Border
            {
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BotaoPrimarioBrush,
                BorderThickness = new Thickness(ZOOM_PASSO),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(6),
                Child = rolagem,
                Tag = "lista-familias"
            };
            _camadaPopupTitulo.Children.Add(_listaFamilias);
            _RefreshListaFamilias();
            foreach (TipoDeViewport t in (_retrato?.TiposViewport ?? new List<TipoDeViewport>()))
                _PedirImagemDoTipo(t, false, false);
        }
        /// <summary>
        /// Nulling both fields is what marks the list as closed. _RefreshListaFamilias and
        /// _PosicionarListaFamilias return early while they are null.
        /// </summary>
        private void _FecharListaFamilias()
        {
            if (_listaFamilias != null) _camadaPopupTitulo?.Children.Remove(_listaFamilias);
            _listaFamilias = null;
            _itensFamilia = null;
        }
        /// <summary>
        /// Rebuilds the items from the current selection. The single "Sem título" entry appears
        /// whenever the project reports any type. Types with MostrarTitulo == 0 are left out of the
        /// per-type items, so they are reached only through that entry.
        /// </summary>
        private void _RefreshListaFamilias()
        {
            if (_itensFamilia == null) return;
            PranchaTela p = _edicao.Prancha(_chaveSel);
            VistaNaFolha v = p?.Vista(_tituloSel);
            _itensFamilia.Children.Clear();
            List<TipoDeViewport> tipos = _retrato?.TiposViewport ?? new List<TipoDeViewport>();
            if (tipos.Count > 0)
                _itensFamilia.Children.Add(_ItemSemTitulo(p, v));
            foreach (TipoDeViewport t in tipos.Where(x => x.MostrarTitulo != 0))
                _itensFamilia.Children.Add(_ItemDaListaFamilia(p, v, t));
            // The hint is shown only when nothing was added, which happens only when the project
            // lists no types at all.
            if (_itensFamilia.Children.Count == 0)
                _itensFamilia.Children.Add(new TextBlock
                {
                    Text = "O projeto não informou tipos de viewport.",
                    FontSize = 11, FontFamily = M_FONTE,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    Margin = new Thickness(8)
                });
            _PosicionarListaFamilias();
        }
        /// <summary>
        /// Anchors the list 3 px below _botaoFamilia. Its width is capped at the page width minus
        /// 16, but never below 240. It is pushed left to keep an 8 px right margin, and it opens
        /// upward when less than 220 px remain below and more space is available above.
        /// </summary>
        private void _PosicionarListaFamilias()
        {
            if (_listaFamilias == null || _botaoFamilia == null || _pageTelaNova == null) return;
            double w = _pageTelaNova.ActualWidth, h = _pageTelaNova.ActualHeight;
            Point pos;
            try
            {
                _botaoFamilia.UpdateLayout();
                pos = _botaoFamilia.TranslatePoint(new Point(0, _botaoFamilia.ActualHeight + 3), _pageTelaNova);
            }
            catch { return; }
            double l = pos.X, t = pos.Y;
            _listaFamilias.MaxWidth = Math.Max(240, w - 16);
            _listaFamilias.Measure(new Size(_listaFamilias.MaxWidth, double.PositiveInfinity));
            double lw = _listaFamilias.DesiredSize.Width;
            if (l + lw > w - 8) l = Math.Max(8, w - lw - 8);
            double abaixo = h - t - 8;
            // pos.Y is already below the button, so subtracting its height and 6 gives the room
            // above it. Example: h = 700, button height 30, pos.Y = 600 gives abaixo = 92 and
            // acima = 564, so the list opens upward with MaxHeight 556.
            double acima = pos.Y - _botaoFamilia.ActualHeight - 6;
            if (abaixo < 220 && acima > abaixo)
            {
                _listaFamilias.MaxHeight = Math.Max(TITULO_MIN_PX, acima - 8);
                _listaFamilias.Measure(new Size(_listaFamilias.MaxWidth, _listaFamilias.MaxHeight));
                // The list is measured again with the capped height so its bottom edge sits just
                // above the button. It is kept at least 8 px from the top.
                t = Math.Max(8, acima - _listaFamilias.DesiredSize.Height);
            }
            else
                _listaFamilias.MaxHeight = Math.Max(TITULO_MIN_PX, abaixo);
            Canvas.SetLeft(_listaFamilias, l);
            Canvas.SetTop(_listaFamilias, t);
        }
        /// <summary>
        /// The entry is highlighted when the view's pending new type hides the title. With no
        /// pending type, it is highlighted when the view's current project type hides the title.
        /// </summary>
        private FrameworkElement _ItemSemTitulo(PranchaTela p, VistaNaFolha v)
        {
            TipoDeViewport tipoDoQuadro = v == null ? null
                : (_retrato?.TiposViewport ?? new List<TipoDeViewport>()).FirstOrDefault(t => t.Id == v.TipoViewportId);
            bool semTituloAberto = v != null && (v.NovoTipo != null ? v.NovoTipo.MostrarTitulo == 0
                : (tipoDoQuadro != null && tipoDoQuadro.MostrarTitulo == 0));
            var item = new Border
            {
                Background = semTituloAberto ? ArtemisTheme.NavAtivoFundoBrush : Brushes.Transparent,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 2, 12, 2),
                Margin = new Thickness(0, 0, 0, 1),
                Cursor = Cursors.Hand,
                Tag = "tipo:sem-titulo",
                Child = new TextBlock
                {
                    Text = "Sem título", FontSize = 10,
                    FontWeight = semTituloAberto ? FontWeights.SemiBold : FontWeights.Normal,
                    FontFamily = M_FONTE,
                    Foreground = semTituloAberto ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.TextoCorpoBrush
                }
            };
            // Marking the event handled keeps the bubbling click from reaching handlers on the
            // popup and canvas underneath.
            item.MouseLeftButtonDown += (s, e) => { e.Handled = true; _EscolherSemTitulo(); };
            return item;
        }
        /// <summary>
        /// Sends the selected view to a no-title type. A non-null result from UsarSemTitulo means
        /// the project had no such type and one will be created on save. That is shown as a warning
        /// in the rebuilt popup, so the popup must be rebuilt before the warning is set.
        /// </summary>
        private void _EscolherSemTitulo()
        {
            PranchaTela p = _edicao.Prancha(_chaveSel);
            VistaNaFolha v = p?.Vista(_tituloSel);
            if (v == null) return;
            long vistaId = v.VistaId;
            NovoTipoDeViewport semTitulo = _edicao.UsarSemTitulo(p.Chave, vistaId);
            _DepoisDeEditar(false, true);
            // The selection is set back to the same view so the rebuilt popup stays on it.
            _tituloSel = vistaId;
            _FecharListaFamilias();
            _MontarPopupTitulo(p, v);
            if (semTitulo != null && _avisoPopupTitulo != null)
                _avisoPopupTitulo.Text = "O projeto não tem tipo sem título. Ao gravar, cria o tipo " + semTitulo.Nome + ".";
        }
        /// <summary>
        /// An item counts as selected only when the view has no pending new type and its current
        /// type id matches. Types that show a title from a title family get a preview slot. The
        /// slot holds the image if one is found; otherwise a note when no image source exists and
        /// no sheet uses the type; otherwise a loading hexagon.
        /// </summary>
        private FrameworkElement _ItemDaListaFamilia(PranchaTela p, VistaNaFolha v, TipoDeViewport t)
        {
            bool aberta = v != null && v.NovoTipo == null && v.TipoViewportId == t.Id;
            var corpo = new StackPanel();
            if (t.MostrarTitulo != 0 && t.FamiliaTituloId >= 0)
            {
                var img = _BitmapDoTipo(t, p, v);
                if (img != null)
                {
                    var bmp = new Image
                    {
                        Source = img, Stretch = Stretch.Uniform,
                        Width = Math.Min(img.PixelWidth, 620) * ESCALA_IMAGEM_TIPO,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                        Margin = new Thickness(0, 0, 0, 2),
                        Tag = "imagem"
                    };
                    RenderOptions.SetBitmapScalingMode(bmp, BitmapScalingMode.HighQuality);
                    corpo.Children.Add(bmp);
                    corpo.MinWidth = Math.Min(img.PixelWidth, 620);
                }
                else if (!_TemImagemDoTipo && !_TipoEmUso(t.Id))
                    corpo.Children.Add(new TextBlock
                    {
                        Text = "prévia só no Revit",
                        FontSize = 9, FontStyle = FontStyles.Italic,
                        FontFamily = M_FONTE,
                        Foreground = ArtemisTheme.TextoDicaBrush,
                        Tag = "sem-previa"
                    });
                else
                {
                    // The second argument tells the hexagon whether an image may still arrive,
                    // which comes from _ImagemDoTipoAindaPodeChegar.
                    var hex = global::CriarVistas.OverlayCarregando.CriarHexagono(10, _ImagemDoTipoAindaPodeChegar(t));
                    hex.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    hex.Tag = "hexagono";
                    corpo.Children.Add(hex);
                }
            }
            corpo.Children.Add(new TextBlock
            {
                Text = t.Nome, FontSize = 10,
                FontWeight = aberta ? FontWeights.SemiBold : FontWeights.Normal,
                FontFamily = M_FONTE,
                Foreground = aberta ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.TextoCorpoBrush
            });
            var item = new Border
            {
                Background = aberta ? ArtemisTheme.NavAtivoFundoBrush : Brushes.Transparent,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 2, 12, 2),
                Margin = new Thickness(0, 0, 0, 1),
                Cursor = Cursors.Hand,
                Tag = "tipo:" + t.Id,
                Child = corpo,
                ToolTip = string.IsNullOrEmpty(t.FamiliaTituloNome) ? t.Nome : t.FamiliaTituloNome
            };
            // Hover colouring is attached only to unselected items, so the selected item keeps its
            // highlight.
            if (!aberta)
            {
                item.MouseEnter += (s, e) => item.Background = ArtemisTheme.FundoSecaoSutilBrush;
                item.MouseLeave += (s, e) => item.Background = Brushes.Transparent;
            }
            item.MouseLeftButtonDown += (s, e) => { e.Handled = true; _EscolherTipoNoPopup(t); };
            return item;
        }
        /// <summary>
        /// Applies the chosen type to the selected view and rebuilds the popup. If the type needs
        /// no preview, or its image is already at hand, the list closes. Otherwise it stays open:
        /// the image is requested at the front as a click, and the list is refreshed so the new
        /// item shows its loading state.
        /// </summary>
        private void _EscolherTipoNoPopup(TipoDeViewport t)
        {
            PranchaTela p = _edicao.Prancha(_chaveSel);
            VistaNaFolha v = p?.Vista(_tituloSel);
            if (v == null || t == null) return;
            _edicao.TrocarTipoViewport(p.Chave, v.VistaId, t);
            bool imagemJaNoResumo = t.MostrarTitulo == 0 || t.FamiliaTituloId < 0 || _BitmapDoTipo(t, p, v) != null;
            _DepoisDeEditar(false, true);
            _MontarPopupTitulo(p, v);
            if (imagemJaNoResumo) _FecharListaFamilias();
            else { _PedirImagemDoTipo(t, true, true); _RefreshListaFamilias(); }
        }
        /// <summary>
        /// Looks for a preview in three places, in order. First, a cached export file for the type
        /// id. Second, a crop of the title from the open saved sheet, when the project's copy of
        /// that view uses this type with a title wider than ESCALA_MIN. Third, a crop from any
        /// project sheet whose view uses the type. Returns null when none is found.
        /// </summary>
        private BitmapSource _BitmapDoTipo(TipoDeViewport t, PranchaTela aberta, VistaNaFolha vistaAberta)
        {
            _GarantirEstadoPrevias();
            // Maps a type id to the path of its exported image. It is created on first use.
            if (_imagensTipoTitulo == null) _imagensTipoTitulo = new Dictionary<long, string>();
            if (_imagensTipoTitulo.TryGetValue(t.Id, out string arq))
            {
                var bmp = _Imagem(arq, 0);
                if (bmp != null) return bmp;
            }
            // The type is checked on the project's recorded copy of the view, not on the edited
            // view. New sheets have no recorded copy, so they skip this step.
            if (vistaAberta != null && aberta != null && !aberta.Nova)
            {
                VistaNaFolha vna = _retrato?.Folha(aberta.Chave)?.Vistas
                    .FirstOrDefault(x => x.VistaId == vistaAberta.VistaId);
                if (vna != null && vna.TipoViewportId == t.Id && vna.TituloWMm > ESCALA_MIN)
                {
                    var rec = _RecorteDoTitulo(aberta, vna);
                    if (rec != null) return rec;
                }
            }
            foreach (FolhaDoProjeto f in (_retrato?.Folhas ?? new List<FolhaDoProjeto>()))
                foreach (VistaNaFolha v in f.Vistas)
                {
                    if (v.TipoViewportId != t.Id || v.TituloWMm <= ESCALA_MIN) continue;
                    // A sheet whose image is not loaded yet is requested and skipped. A later call
                    // can then find the crop once the image exists.
                    if (!_imagensFolha.ContainsKey(f.Id))
                    {
                        _GarantirImagemDaFolha(f, true);
                        continue;
                    }
                    PranchaTela folha = _edicao.Prancha(f.UniqueId);
                    if (folha == null) continue;
                    var rec = _RecorteDoTitulo(folha, v);
                    if (rec != null) return rec;
                }
            return null;
        }
        /// <summary>
        /// A type counts as in use when any view on any project sheet carries it with a title wider
        /// than ESCALA_MIN. Such types get their preview from sheet crops, not from requests.
        /// </summary>
        private bool _TipoEmUso(long tipoId)
        {
            return (_retrato?.Folhas ?? new List<FolhaDoProjeto>()).Any(f =>
                f.Vistas.Any(o => o.TipoViewportId == tipoId && o.TituloWMm > ESCALA_MIN));
        }
        /// <summary>
        /// An image for a type can be produced only when Revit is available or the export rig is
        /// set.
        /// </summary>
        private bool _TemImagemDoTipo => _TemRevit || _rigExportarTituloDoTipo != null;
        private static string _ChaveTituloDoTipo(long tipoId) { return "tipo-titulo-" + tipoId; }
        /// <summary>
        /// In-use types can always still get an image through sheet crops. Other types need an
        /// image source and fewer than 4 recorded attempts under their request key. For example,
        /// "tipo-titulo-" plus the id with n = 4 returns false.
        /// </summary>
        private bool _ImagemDoTipoAindaPodeChegar(TipoDeViewport t)
        {
            if (_TipoEmUso(t.Id)) return true;
            if (!_TemImagemDoTipo) return false;
            _GarantirEstadoPrevias();
            return !_tentativasPrevia.TryGetValue(_ChaveTituloDoTipo(t.Id), out int n) || n < 4;
        }
        /// <summary>
        /// Queues a preview request for the type. It returns early for a null type, when no source
        /// exists, for types in use, for types without a title family, and for types already
        /// cached. The request carries a viewport element to use.
        /// </summary>
        private void _PedirImagemDoTipo(TipoDeViewport t, bool naFrente, bool clique)
        {
            if (t == null || !_TemImagemDoTipo || _TipoEmUso(t.Id)) return;
            if (t.MostrarTitulo == 0 || t.FamiliaTituloId < 0) return;
            _GarantirEstadoPrevias();
            if (_imagensTipoTitulo != null && _imagensTipoTitulo.ContainsKey(t.Id)) return;
            long vpId = -1;
            PranchaTela p = _edicao.Prancha(_chaveSel);
            FolhaDoProjeto folha = p is { Nova: false } ? _retrato?.Folha(p.Chave) : null;
            // The element is taken from the open view when the sheet is saved and that view is a
            // real non-schedule element. Otherwise it is the first such view on any sheet, and it
            // stays -1 when there is none.
            VistaNaFolha vAberta = folha?.Vistas.FirstOrDefault(v => v.VistaId == _tituloSel && v.ElementoId >= 0 && !v.EhTabela);
            if (vAberta != null) vpId = vAberta.ElementoId;
            else
                foreach (FolhaDoProjeto f in (_retrato?.Folhas ?? new List<FolhaDoProjeto>()))
                {
                    VistaNaFolha vp = f.Vistas.FirstOrDefault(v => v.ElementoId >= 0 && !v.EhTabela);
                    if (vp != null) { vpId = vp.ElementoId; break; }
                }
            var pedido = new PedidoPrevia
            {
                Chave = _ChaveTituloDoTipo(t.Id),
                TipoTituloId = t.Id,
                ViewportDoTipoId = vpId
            };
            // naFrente and clique are passed through unchanged, so the queue can tell user clicks
            // apart from background requests.
            _EnfileirarOuRepetir(pedido, naFrente, clique);
        }
        /// <summary>
        /// Collects one lock handle for every lockable item on the sheet: views, images, shapes,
        /// then remaining screen elements. Each handle holds the current state and a setter that
        /// calls the matching _edicao lock method.
        /// </summary>
        private List<TravaDeItem> _ItensDaPrancha(PranchaTela p)
        {
            var lista = new List<TravaDeItem>();
            if (p == null) return lista;
            foreach (VistaNaFolha v in p.Vistas)
            {
                VistaNaFolha item = v;
                lista.Add(new TravaDeItem
                {
                    Travado = v.VistaTravada,
                    Definir = t => _edicao.TravarVista(p.Chave, item.VistaId, t)
                });
            }
            foreach (ImagemNaFolha im in p.Imagens)
            {
                ImagemNaFolha item = im;
                lista.Add(new TravaDeItem
                {
                    Travado = im.Travada,
                    Definir = t => _edicao.TravarImagem(p.Chave, item.ElementoId, t)
                });
            }
            foreach (FormaNaFolha fm in p.Formas)
            {
                FormaNaFolha item = fm;
                lista.Add(new TravaDeItem
                {
                    Travado = fm.Travada,
                    Definir = t => _edicao.TravarForma(p.Chave, item.Id, t)
                });
            }
            foreach (ElementoNaFolha el in _ElementosNaTela(p))
            {
                ElementoNaFolha item = el;
                // Elements already covered are skipped so they are not counted twice: the sheet,
                // view, schedule and image categories, ids that are not positive, elements tied to
                // a view, and elements already listed as shapes or images.
                if (item.Categoria == "Prancha" || item.Categoria == "Vistas" || item.Categoria == "Tabelas" || item.Categoria == "Imagens")
                    continue;
                if (item.Id <= 0) continue;
                if (item.VistaId >= 0) continue;
                if (p.Formas.Any(x => x.ElementoId == item.Id)) continue;
                if (p.Imagens.Any(x => x.ElementoId == item.Id)) continue;
                lista.Add(new TravaDeItem
                {
                    Travado = _edicao.ElementoTravado(item),
                    Definir = t => _edicao.TravarElemento(p.Chave, item, t)
                });
            }
            return lista;
        }
        /// <summary>
        /// Creates the sheet lock button with its click and hover handlers. Its icon, tag, cursor
        /// and tooltip are set later by _RefreshTravaPrancha.
        /// </summary>
        private Border _MontarTravaPrancha()
        {
            _travaPrancha = new Border
            {
                Width = M_S6, Height = M_S6,
                CornerRadius = new CornerRadius(5),
                Background = Brushes.Transparent,
                Margin = new Thickness(0, 0, 5, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Cursor = Cursors.Hand,
                Tag = "trava-prancha"
            };
            _travaPrancha.MouseLeftButtonDown += (s, e) => { e.Handled = true; _AlternarTravaDaPrancha(); };
            _travaPrancha.MouseEnter += (s, e) => _travaPrancha.Background = ArtemisTheme.FundoSecaoSutilBrush;
            _travaPrancha.MouseLeave += (s, e) => _travaPrancha.Background = Brushes.Transparent;
            return _travaPrancha;
        }
        /// <summary>
        /// Hides the button when no sheet is selected or the sheet is deleted. Otherwise it counts
        /// locked items to choose the icon, colour and text. New or empty sheets are dimmed, shown
        /// with the hint colour and an arrow cursor. Example: 5 items with 2 locked gives parcial,
        /// a closed padlock in the warning colour, and the tooltip "2 de 5 travados".
        /// </summary>
        private void _RefreshTravaPrancha()
        {
            if (_travaPrancha == null) return;
            PranchaTela p = _edicao?.Prancha(_chaveSel);
            if (p == null || p.Apagada) { _travaPrancha.Visibility = Visibility.Collapsed; return; }
            _travaPrancha.Visibility = Visibility.Visible;
            List<TravaDeItem> itens = _ItensDaPrancha(p);
            int total = itens.Count;
            int feitos = itens.Count(i => i.Travado);
            bool nova = p.Nova;
            bool vazia = total == 0;
            bool todos = !vazia && feitos == total;
            bool parcial = feitos > 0 && feitos < total;

            System.Windows.Media.Brush cor = nova || vazia ? ArtemisTheme.TextoDicaBrush
                : parcial ? ArtemisTheme.AvisoTextoBrush
                : todos ? ArtemisTheme.MarcaAssociadaBrush
                : ArtemisTheme.BotaoPrimarioBrush;
            // Both the all-locked and partly-locked states show the closed padlock; they differ
            // only in colour and tag.
            var path = _IconePath(todos || parcial ? ICONE_CADEADO : ICONE_CADEADO_ABERTO, cor, 16, 1.3);
            path.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            path.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            _travaPrancha.Child = path;
            _travaPrancha.Tag = "trava-prancha:" + (todos ? "tudo" : parcial ? "parte" : "nada");
            _travaPrancha.Cursor = nova || vazia ? Cursors.Arrow : Cursors.Hand;
            _travaPrancha.Opacity = nova || vazia ? 0.5 : 1;
            _travaPrancha.ToolTip = nova ? "Prancha nova: aplique antes de travar"
                : vazia ? "Prancha sem elementos"
                : todos ? "Tudo travado (" + total + "). Um clique destrava a prancha inteira, inclusive o que você travou um a um"
                : parcial ? feitos + " de " + total + " travados. Um clique trava todos"
                : "Travar os " + total + " elementos desta prancha. Ao gravar, ficam fixados no Revit";
        }
    }
}
