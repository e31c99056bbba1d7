/*
 * Builds the Parameters panel's element tree for the selected sheet and the clickable outlines
 * drawn over the sheet preview, and keeps the element selection in step between the two.
 * _ElementosNaTela merges what was read for the sheet's key in _elementosPorFolha with the sheet's
 * own images and views into one list. The tree rows, selection, locking and title-block hit test
 * all reuse that list. Selection lives in the shared fields _elementoSel and _vistaSelFolha. Tree
 * rows, sheet outlines and clicks on title-block ink all end in _SelecionarElemento, which sets
 * those fields, redraws the sheet and rebuilds the tree from scratch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Input;
using CriarPranchasEngine;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        /// <summary>
        /// The result starts with exactly one "Prancha" entry, followed by the kept read elements,
        /// then any images and views the read did not return; it is never null.
        /// </summary>
        private List<ElementoNaFolha> _ElementosNaTela(PranchaTela p)
        {
            var lista = new List<ElementoNaFolha>();
            // With no sheet the list is empty, so the tree shows only its heading.
            if (p == null) return lista;
            // 1) o que o Revit declara na folha, com o Id de cada um.
            ElementosDaFolha el = null;
            // A sheet with no read entry leaves el null, so lidos becomes empty and the list is
            // built only from the sheet's own images and views.
            if (_elementosPorFolha != null) _elementosPorFolha.TryGetValue(p.Chave, out el);
            var lidos = el != null ? el.Elementos : null;
            if (lidos == null) lidos = new List<ElementoNaFolha>();

            // A folha é sempre um elemento — só falta o Id quando a prancha é nova e ainda não existe no Revit.
            var prancha = lidos.FirstOrDefault(e => e.Categoria == "Prancha")
                          ?? new ElementoNaFolha { Id = _IdDaFolha(p) >= 0 ? _IdDaFolha(p) : -1L, Categoria = "Prancha" };
            // The name is always rebuilt from the current sheet number, so a renumbered sheet
            // shows its new number before the change is applied.
            prancha.Nome = "Folha " + p.Numero;
            lista.Add(prancha);
            foreach (var e in lidos)
            {
                // a Prancha lida repete a folha própria: usa só a própria, sempre com o número da prancha.
                if (e.Categoria == "Prancha") continue;
                // uma vista ou tabela lida do Revit que já não consta na prancha não aparece.
                if ((e.Categoria == "Vistas" || e.Categoria == "Tabelas") && p.Vista(e.VistaId) == null) continue;
                // Elements in every other category are kept exactly as read.
                lista.Add(e);
            }
            // 2) as imagens e as vistas da prancha que a leitura ainda não trouxe.
            foreach (var im in p.Imagens)
                if (!lidos.Any(e => e.Id == im.ElementoId))
                    lista.Add(new ElementoNaFolha { Id = im.ElementoId, Categoria = "Imagens", Nome = string.IsNullOrEmpty(im.Nome) ? "Imagem " + im.ElementoId : im.Nome,
                        TemCaixa = true, XMm = im.XMm, YMm = im.YMm, WMm = im.WMm, HMm = im.HMm });
            // An unread view gets the negated view id as its Id, e.g. view 512 becomes -512;
            // selection and the lock lookups then match on that Id.
            foreach (var v in p.Vistas)
                if (!lidos.Any(e => e.VistaId == v.VistaId))
                    lista.Add(new ElementoNaFolha { Id = -v.VistaId, Categoria = v.EhTabela ? "Tabelas" : "Vistas", Nome = _ItemDaVista(v.VistaId)?.Name ?? v.Nome, VistaId = v.VistaId });
            // The Name comes from _ItemDaVista when it finds the view, otherwise from the view's
            // own Nome.
            return lista;
        }

        private ElementoNaFolha _ElementoSelecionado(PranchaTela p, List<ElementoNaFolha> l)
        {
            // This returns null when no element in the list carries the Id stored in _elementoSel,
            // and then no row is highlighted.
            return l.FirstOrDefault(x => x.Id == _elementoSel);
        }

        // ---------- painel de parâmetros (só construído quando alterna p/ ele) ----------
        private void _RefreshPainelParametros()
        {
            // Nothing is built until the tree panel and the edit session both exist.
            if (_arvoreElementos == null || _edicao == null) return;
            var p = _edicao.Prancha(_chaveSel);
            // A deleted sheet is handled like no sheet, so only the heading is shown.
            if (p != null && p.Apagada) p = null;   // no Revit já não existe
            _RefreshArvoreElementos(p);
            _RefreshCamposElemento(p);
        }

        private void _RefreshArvoreElementos(PranchaTela p)
        {
            _arvoreElementos.Children.Clear();
            // Initialised once, with every category except "Outros" expanded; being a field, the
            // open/closed state survives each rebuild.
            if (_categoriasAbertas == null) _categoriasAbertas = new HashSet<string>(ElementoNaFolha.OrdemDasCategorias.Where(c => c != "Outros"));
            var l = _ElementosNaTela(p);
            // The counter includes the sheet entry itself, so a sheet with two views shows 3.
            if (_abaParametros && _lblQtdVistas != null) _lblQtdVistas.Text = l.Count.ToString();
            var cab = new TextBlock { Text = "Na prancha", FontSize = 11.5, FontWeight = FontWeights.SemiBold, FontFamily = M_FONTE, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.BotaoPrimarioBrush, Margin = new System.Windows.Thickness(0, 0, 0, 3) };
            _arvoreElementos.Children.Add(cab);
            ElementosDaFolha el = null;
            if (p != null && _elementosPorFolha != null) _elementosPorFolha.TryGetValue(p.Chave, out el);
            var selecionado = _ElementoSelecionado(p, l);
            string[] ordem = ElementoNaFolha.OrdemDasCategorias;
            // Categories are walked in the fixed OrdemDasCategorias order, and only categories
            // listed there get a header and rows.
            for (int oI = 0; oI < ordem.Length; oI++)
            {
                string cat = ordem[oI];
                // ComparadorDeNumero orders the names within each category.
                var daCategoria = l.Where(e => e.Categoria == cat).OrderBy(e => e.Nome, ComparadorDeNumero.Instancia).ToList();
                // A category with no elements gets no header.
                if (daCategoria.Count == 0) continue;
                bool aberta = _categoriasAbertas.Contains(cat);
                _arvoreElementos.Children.Add(_CabecalhoCategoria(cat, daCategoria.Count, aberta));
                if (aberta)
                    foreach (var e in daCategoria)
                        _arvoreElementos.Children.Add(_LinhaDoElemento(p, e, selecionado != null && e.Id == selecionado.Id));
            }
            // aviso: a leitura ainda não trouxe esta prancha (as vistas aplicadas aparecem na hora)
            if (p != null && !p.Nova && el == null && _TemLeituraDeElementos)
                _arvoreElementos.Children.Add(new TextBlock { Text = "Lendo os elementos da prancha...", FontSize = 10.5, FontFamily = M_FONTE, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush, Margin = new System.Windows.Thickness(4, 4, 0, 0) });
            // This reports how many elements the read skipped for this sheet.
            if (el != null && el.Omitidos > 0)
                _arvoreElementos.Children.Add(new TextBlock { Text = el.Omitidos + " elementos a mais não foram lidos.", FontSize = 10.5, FontFamily = M_FONTE, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush, Margin = new System.Windows.Thickness(4, 4, 0, 0) });
        }

        // cabeçalho de categoria: chevron + nome + quantidade — a linha inteira recolhe/expande
        private Border _CabecalhoCategoria(string cat, int qtd, bool aberta)
        {
            // The "cat:" tag marks the row as a category header and keeps it apart from element
            // rows tagged "EL:".
            var linha = new Border { Background = Brushes.Transparent, Cursor = Cursors.Hand, Padding = new System.Windows.Thickness(0, 3, 2, 2), Tag = "cat:" + cat };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });   // chevron + um respiro até o texto
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var seta = _IconePath(ICONE_CHEVRON, Artemis.FrontEnd.Shared.ArtemisTheme.BotaoPrimarioBrush, 16, 1.6);
            seta.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            var tg = new TransformGroup();
            tg.Children.Add(new ScaleTransform(0.8, 0.8));       // um pouco menor que os outros ícones
            // The chevron is drawn pointing down, so a collapsed category turns it -90 degrees to
            // point right.
            tg.Children.Add(new RotateTransform(aberta ? 0 : -90));  // desenhado apontando para baixo
            seta.RenderTransform = tg;
            grid.Children.Add(seta);
            var nome = new TextBlock { Text = cat, FontSize = 11, FontWeight = FontWeights.SemiBold, FontFamily = M_FONTE, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.BotaoPrimarioBrush };
            Grid.SetColumn(nome, 1); grid.Children.Add(nome);
            var q = new TextBlock { Text = qtd.ToString(), FontSize = 10, FontFamily = M_FONTE, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush };
            Grid.SetColumn(q, 2); grid.Children.Add(q);
            linha.Child = grid;
            linha.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                // Remove returns false when the category was closed, and it is then added, so each
                // click flips the state.
                if (!_categoriasAbertas.Remove(cat)) _categoriasAbertas.Add(cat);
                // The tree is rebuilt from the sheet currently selected, not from a sheet captured
                // when the header was made.
                _RefreshArvoreElementos(_edicao.Prancha(_chaveSel));
            };
            return linha;
        }

        private bool _ElementoTemPendencia(PranchaTela p, ElementoNaFolha e)
        {
            // Any field or pin edit recorded for this element Id counts as pending, whatever the
            // category.
            if (_edicao.CamposDeElemento.Any(c => c.ElementoId == e.Id) || _edicao.PinosDeElemento.Any(c => c.ElementoId == e.Id))
                return true;
            // na prancha e no carimbo conta também o número/nome alterado em relação à folha do projeto
            if (e.Categoria == "Prancha" || e.Categoria == "Carimbos")
            {
                // There is no snapshot to compare against when p is null, the sheet is new, or
                // _retrato is missing, so only recorded edits count in those cases.
                var atual = p != null && !p.Nova ? _retrato != null ? _retrato.Folha(p.Chave) : null : null;
                // Pending when the number or name edited on the sheet differs from the project's
                // current sheet.
                return atual != null && (atual.Numero != p.Numero || atual.Nome != p.Nome);
            }
            return false;
        }

        private Border _LinhaDoElemento(PranchaTela p, ElementoNaFolha e, bool sel)
        {
            // identação de 16 à esquerda do texto
            var linha = new Border { Background = sel ? Artemis.FrontEnd.Shared.ArtemisTheme.NavAtivoFundoBrush : Brushes.Transparent, CornerRadius = new System.Windows.CornerRadius(6), Cursor = Cursors.Hand,
                              Padding = new System.Windows.Thickness(16, 3, 4, 3), Margin = new System.Windows.Thickness(0, 0, 4, 1), Tag = "EL:" + e.Id };
            // The tooltip adds the group name on a second line only when the element belongs to a
            // group.
            linha.ToolTip = e.Nome + (string.IsNullOrEmpty(e.NomeGrupo) ? "" : "\nNo grupo " + e.NomeGrupo);
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var nomeTb = new TextBlock { Text = e.Nome, FontSize = 11, FontFamily = M_FONTE, FontWeight = sel ? FontWeights.SemiBold : FontWeights.Normal, Foreground = sel ? (Brush)Artemis.FrontEnd.Shared.ArtemisTheme.BotaoPrimarioBrush : (Brush)Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush, TextTrimming = TextTrimming.CharacterEllipsis };
            grid.Children.Add(nomeTb);
            // The sheet entry never shows a lock; the lock state comes from _ElementoEstaTravado.
            if (p != null && e.Categoria != "Prancha" && _ElementoEstaTravado(p, e))
            {
                // cadeado como indicador (não botão), 16 px
                var cd = _IconePath(ICONE_CADEADO, Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush, 16, ZOOM_PASSO);
                cd.Margin = new System.Windows.Thickness(2, -1, 0, -1); cd.VerticalAlignment = System.Windows.VerticalAlignment.Center; cd.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                cd.ToolTip = "Travado";
                Grid.SetColumn(cd, 1); grid.Children.Add(cd);
            }
            // a pendência (alteração ainda não aplicada na prancha) vira um PONTO discreto à direita
            if (_ElementoTemPendencia(p, e))
            {
                var pt = new Border { Width = 6, Height = 6, CornerRadius = new System.Windows.CornerRadius(3), Background = Artemis.FrontEnd.Shared.ArtemisTheme.BotaoPrimarioBrush, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                               Margin = new System.Windows.Thickness(4, 0, 0, 0), ToolTip = "Alteração pendente", Tag = "pendente" };
                Grid.SetColumn(pt, 1);
                grid.Children.Add(pt);
            }
            linha.Child = grid;
            linha.MouseLeftButtonDown += (s, ev) =>
            {
                ev.Handled = true;
                // The Id was captured when the row was built, and the click selects by it even
                // though the tree is rebuilt afterwards.
                _SelecionarElemento(e.Id);
            };
            return linha;
        }

        private void _SelecionarElemento(long id)
        {
            // The order matters: both selection fields are set before _RenderFolha and the panel
            // rebuild read them.
            _elementoSel = id;
            var p = _edicao.Prancha(_chaveSel);
            var sel = _ElementosNaTela(p).FirstOrDefault(x => x.Id == id);
            // o elemento que é uma vista da prancha também a seleciona na folha
            _vistaSelFolha = sel != null && sel.VistaId >= 0 && p?.Vista(sel.VistaId) != null ? sel.VistaId : -1L;
            _RenderFolha();
            _RefreshPainelParametros();
        }

        private void _SelecionarNaFolha(long elementoId)
        {
            // A link selection is cleared first so it does not linger beside the new element
            // selection.
            _eloSelecao?.Clear();
            _elementoSel = elementoId;
            // The flag records that the Parameters tab was opened by a click, so
            // _LimparSelecaoDaFolha closes it again and returns to Views.
            if (!_abaParametros) { _abaAbertaPorClique = true; _DefinirAbaParametros(true); }
            _SelecionarElemento(elementoId);
        }

        private void _SelecionarVistaNaAba(long vistaId)
        {
            var p = _edicao.Prancha(_chaveSel);
            var sel = _ElementosNaTela(p).FirstOrDefault(x => x.VistaId == vistaId);
            // Nothing happens when the view has no entry in the current list.
            if (sel != null) _SelecionarNaFolha(sel.Id);
        }

        // desenha sobre a folha os contornos clicáveis dos elementos LIDOS no Revit; o carimbo selecionado ganha uma
        // borda em volta da folha inteira.
        private void _DesenharElementosNaFolha(PranchaTela p)
        {
            ElementosDaFolha el = null;
            if (_elementosPorFolha != null && p != null) _elementosPorFolha.TryGetValue(p.Chave, out el);
            // Only elements read for this sheet get outlines; unread images and views are not
            // drawn here. Nothing is drawn until the sheet geometry has a positive scale.
            if (el == null || _geoFolha.Escala <= 0) return;
            double escala = _geoFolha.Escala;
            foreach (var e in el.Elementos)
            {
                if (e.Categoria == "Carimbos")
                {
                    // carimbo selecionado: borda na folha inteira, posicionada pela geometria da folha
                    if (_abaParametros && e.Id == _elementoSel)
                    {
                        var b = new Border { Width = _geoFolha.FolhaW, Height = _geoFolha.FolhaH,
                                              BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.MarcaAssociadaBrush, BorderThickness = new System.Windows.Thickness(2), IsHitTestVisible = false, Tag = "sel-carimbo" };
                        System.Windows.Controls.Canvas.SetLeft(b, _geoFolha.OX);
                        System.Windows.Controls.Canvas.SetTop(b, _geoFolha.OY);
                        System.Windows.Controls.Panel.SetZIndex(b, 5);
                        _canvasFolha.Children.Add(b);
                    }
                    continue;
                }
                // Views, tables, images and the sheet entry are skipped here.
                if (e.Categoria != "Anotações" && e.Categoria != "Grupos") continue;       // só anotações e grupos ganham contorno aqui
                if (!e.TemCaixa) continue;
                // mínimo de 8 px para continuar clicável
                double w = Math.Max(8, e.WMm * escala), h = Math.Max(8, e.HMm * escala);
                bool sel = _abaParametros && e.Id == _elementoSel;
                var b2 = new Border { Width = w, Height = h, Background = Brushes.Transparent,
                                      BorderBrush = sel ? (Brush)Artemis.FrontEnd.Shared.ArtemisTheme.MarcaAssociadaBrush : Brushes.Transparent, BorderThickness = new System.Windows.Thickness(1.5),
                                      Cursor = Cursors.Hand, ToolTip = e.Nome, Tag = "EL-folha:" + e.Id };
                long id = e.Id;
                b2.MouseLeftButtonDown += (s, ev) => { ev.Handled = true; _SelecionarNaFolha(id); };
                // XMm and YMm give the box centre, so half the width and height are subtracted.
                Canvas.SetLeft(b2, _geoFolha.OX + e.XMm * escala - w / 2);
                // YMm runs up from the sheet's bottom edge, so it is flipped: with FolhaH 600, YMm
                // 100, scale 2 and h 20, Top = OY + 600 - 200 - 10 = OY + 390.
                Canvas.SetTop(b2, _geoFolha.OY + _geoFolha.FolhaH - e.YMm * escala - h / 2);
                // Z-index 15 keeps the outlines above the title-block border, which sits at 5.
                Panel.SetZIndex(b2, 15);
                _canvasFolha.Children.Add(b2);
            }
        }

        // o clique na tinta do carimbo (não no papel em branco) seleciona o carimbo da prancha; a tinta é lida no
        // PNG GRANDE do carimbo.
        private bool _CliqueNoCarimbo(PranchaTela p, System.Windows.Point pt)
        {
            // Only clicks inside the sheet's pixel rectangle are tested, and only when the
            // geometry is valid.
            if (p == null || !_geoFolha.Valida || !_geoFolha.FolhaPx.Contains(pt)) return false;
            var folhaEl = _ElementosNaTela(p).FirstOrDefault(e => e.Categoria == "Carimbos");
            // The title-block element must be in the list and the clicked pixel must be ink,
            // otherwise the click is left unhandled.
            if (folhaEl == null || !_TemTintaDoCarimbo(p, pt)) return false;
            _SelecionarNaFolha(folhaEl.Id);
            _RenderFolha();
            return true;
        }

        private bool _TemTintaDoCarimbo(PranchaTela p, System.Windows.Point pt)
        {
            try
            {
                string caminho = _CaminhoDoCarimboDaPrancha(p, out _);
                var bi = _Imagem(caminho, IMG_GRANDE);
                if (bi == null || bi.PixelWidth <= 0 || _geoFolha.FolhaW <= 0 || _geoFolha.FolhaH <= 0) return false;
                // The click is mapped proportionally onto the image: 100 px into a 400 px sheet on
                // a 4000 px image gives column 1000.
                int px = (int)((pt.X - _geoFolha.OX) / _geoFolha.FolhaW * bi.PixelWidth);
                int py = (int)((pt.Y - _geoFolha.OY) / _geoFolha.FolhaH * bi.PixelHeight);
                // A 7×7 window from px-3 to px+3 is sampled, clipped to the image edges.
                int x0 = Math.Max(0, px - 3), y0 = Math.Max(0, py - 3);
                int x1 = Math.Min(bi.PixelWidth, px + 4), y1 = Math.Min(bi.PixelHeight, py + 4);
                // The window is empty when the click maps outside the image.
                if (x1 <= x0 || y1 <= y0) return false;
                // After conversion to Bgra32 each pixel is 4 bytes, in blue, green, red, alpha
                // order.
                var src = new FormatConvertedBitmap(bi, PixelFormats.Bgra32, null, 0);
                int lar = x1 - x0;
                int stride = lar * 4;
                var buf = new byte[stride * (y1 - y0)];
                src.CopyPixels(new Int32Rect(x0, y0, lar, y1 - y0), buf, stride, 0);
                for (int i = 0; i < buf.Length; i += 4)
                {
                    // Ink is a pixel with alpha above 40 and at least one colour channel below
                    // 215, so transparent areas and near-white paper do not count.
                    if (buf[i + 3] > 40 && (buf[i] < 215 || buf[i + 1] < 215 || buf[i + 2] < 215)) return true;
                }
            }
            catch { }
            // Reached when no pixel in the window is ink, and also after any exception while
            // loading or reading the image.
            return false;
        }

        // limpa a seleção da prancha: fecha a aba Parâmetros / tira a vista / tira o elo
        private void _LimparSelecaoDaFolha()
        {
            // Whether anything was selected is worked out before the fields are cleared, so the
            // sheet is redrawn only when a selection actually went away.
            bool mudou = _vistaSelFolha != -1 || _elementoSel != 0 || (_eloSelecao != null && _eloSelecao.Count > 0);
            _circulosEscondidos = null;
            _eloSelecao?.Clear();
            _vistaSelFolha = -1L;
            _elementoSel = 0L;
            // The Parameters tab is closed only when a click opened it; a tab the user opened
            // stays open and is just refreshed.
            if (_abaParametros && _abaAbertaPorClique) { _abaAbertaPorClique = false; _DefinirAbaParametros(false); }   // volta para "Vistas"
            else if (_abaParametros) _RefreshPainelParametros();
            if (mudou) _RenderFolha();
        }

        private bool _ElementoEstaTravado(PranchaTela p, ElementoNaFolha e)
        {
            // The lock flag is looked up in order: the placed view's flag, then the sheet image's
            // flag, then the edit session's flag for other elements.
            if (e.VistaId >= 0 && p?.Vista(e.VistaId) != null) return p.Vista(e.VistaId).VistaTravada;
            var img = p != null ? p.Imagens.FirstOrDefault(x => x.ElementoId == e.Id) : null;
            if (img != null) return img.Travada;
            return _edicao.ElementoTravado(e);
        }

        private void _AlternarTravaDoElemento(PranchaTela p, ElementoNaFolha e)
        {
            // The same lookup order as _ElementoEstaTravado is used, so the toggle writes the flag
            // that is read back.
            bool prox = !_ElementoEstaTravado(p, e);
            if (e.VistaId >= 0 && p?.Vista(e.VistaId) != null)
                _edicao.TravarVista(p.Chave, e.VistaId, prox);
            else if (p != null && p.Imagens.Any(x => x.ElementoId == e.Id))
                _edicao.TravarImagem(p.Chave, e.Id, prox);
            else
                _edicao.TravarElemento(p != null ? p.Chave : null, e, prox);
            _DepoisDeEditar(false, true);
            // The panel is rebuilt so the lock icon on the row reflects the new state.
            _RefreshPainelParametros();
        }

        // helper do painel de parâmetros: rótulo + editor em uma linha (rótulo fixo à esquerda, editor no resto)
        private Grid _LinhaCampo(string rotulo, UIElement editor, string dica = null)
        {
            var g = new Grid(); g.Margin = new System.Windows.Thickness(0, 0, 0, 4);
            // The label column gets 0.4 of every 1.4 star units, about 29% of the width, and never
            // less than 96 px.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.4, GridUnitType.Star), MinWidth = 96 });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var l = new TextBlock { Text = rotulo, FontSize = 10.5, FontFamily = M_FONTE, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush, VerticalAlignment = System.Windows.VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = dica ?? rotulo, Margin = new System.Windows.Thickness(0, 0, 4, 0) };
            g.Children.Add(l);
            Grid.SetColumn(editor, 1); g.Children.Add(editor);
            return g;
        }

        private System.Windows.Controls.TextBox _CaixaCampo(string valor, string tag)
        {
            // The dialog text box is made smaller, with a smaller font and padding, to fit one
            // panel row, and the tag is stored on it unchanged.
            var tb = _CaixaDialogo(valor, M_S6, false);
            tb.FontSize = 11; tb.Padding = new System.Windows.Thickness(6, 1, 6, 1);
            tb.Tag = tag;
            return tb;
        }
    }
}
