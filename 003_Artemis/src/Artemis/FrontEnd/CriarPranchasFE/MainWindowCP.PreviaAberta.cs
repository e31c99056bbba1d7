/*
 * Builds and maintains the open preview cards of a view: the scale field, the edits of its text
 * fields, the preview image with the mark of an associated view, and the tree of associated views.
 * Each edit is recorded through _edicao.EditarCampoDaVista, and the other open previews with the
 * same Id are then refilled or resynced so they all show the same values. Values on screen come
 * from _ValorDaVistaNaTela, which passes the project value to _edicao.ValorDoCampo. Each preview's
 * SincEscala flag mutes the scale combo while the combo is refilled by code. The mark is fitted to
 * the same raster the image shows, so the two line up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using CriarPranchasEngine;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.CriarPranchasFE;

public partial class MainWindowCP {

    /// <summary>
    /// Builds one row with a 42-pixel label column and a star column shared by the combo, the
    /// hidden free-entry box and, when the template controls the scale, a badge. Combo and box are
    /// stored on the preview because the later scale methods reach them only through p.
    /// </summary>
    private FrameworkElement _CampoEscala(PreviaAberta p, bool habilitado) {
        var linha = new Grid { Margin = new Thickness(0, 2, 0, 0), Height = M_S6 };
        linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
        linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        linha.Children.Add(new TextBlock { Text = "Escala", FontSize = 10.5, FontFamily = M_FONTE,
            Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = VerticalAlignment.Center });
        var combo = new ComboBox {
            Height = M_S6, FontSize = 11, FontFamily = M_FONTE, IsEnabled = habilitado,
            Tag = "escala", ToolTip = "Escala",
        }; _AplicarEstiloCombo(combo);
        combo.Padding = new Thickness(7, 2, 20, 2);
        if (!habilitado) combo.Opacity = 0.55;
        Grid.SetColumn(combo, 1);
        linha.Children.Add(combo);
        // digitação livre, escondida até "Personalizar..." — a lista traz as usuais
        var caixa = _CaixaDialogo("", M_S6, false);
        caixa.FontSize = 11; caixa.Padding = new Thickness(6, 1, 6, 1);
        caixa.Visibility = Visibility.Collapsed;
        Grid.SetColumn(caixa, 1);
        linha.Children.Add(caixa);
        p.ComboEscala = combo; p.CaixaEscala = caixa;
        // A disabled field is never filled, so its combo stays empty.
        if (habilitado) _PreencherComboEscala(p);
        if (p.Item is { ModeloControlaEscala: true }) {
            // o modelo manda: o combo mostra a escala do modelo e não aceita trocá-la
            combo.IsEnabled = false;
            var motivo = "Escala controlada pelo modelo de vista " + p.Item.ModeloDeVistaNome;
            combo.ToolTip = motivo;
            // WPF hides tooltips on disabled controls by default, so the reason would otherwise
            // never show.
            ToolTipService.SetShowOnDisabled(combo, true);
            // The badge sits over the right side of the combo in the same cell and ignores hit
            // tests, so it never takes the mouse.
            var selo = new TextBlock { Text = "do modelo", FontSize = 9.5, FontFamily = M_FONTE,
                Foreground = ArtemisTheme.AvisoTextoBrush,
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, M_S6, 0), IsHitTestVisible = false,
                Tag = "escala-do-modelo", ToolTip = motivo };
            Grid.SetColumn(selo, 1);
            linha.Children.Add(selo);
        }
        // _PreencherComboEscala sets SincEscala while it clears and reselects items, so a refill
        // does not turn into a scale edit.
        combo.SelectionChanged += (_, _) => { if (p.SincEscala) return;
            var escolhida = (combo.SelectedItem as ComboBoxItem)?.Tag as string;
            if (escolhida == "*") { // "Personalizar..."
                combo.IsDropDownOpen = false;
                // Deferred at Background priority so the swap to the text box runs only after this
                // selection change has finished.
                combo.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => _AbrirEscalaPersonalizada(p)));
                return;
            }
            // The tag is null when nothing is selected.
            if (escolhida != null) _DefinirEscalaNaPrevia(p, escolhida);
        };
        caixa.KeyDown += (_, e) => {
            // Enter commits and Escape goes back to the list. Both mark the key handled so it goes
            // no further.
            if (e.Key == Key.Enter) { e.Handled = true; _ConfirmarEscalaPersonalizada(p); }
            else if (e.Key == Key.Escape) { e.Handled = true; _FecharEscalaPersonalizada(p); }
        };
        // Leaving the box commits it. The visibility check skips the commit once Enter or Escape
        // has already collapsed the box.
        caixa.LostFocus += (_, _) => { if (caixa.Visibility == Visibility.Visible) _ConfirmarEscalaPersonalizada(p); };
        return linha;
    }

    /// <summary>
    /// Rebuilds the list in this order: the usual scales, the current scale when it is not among
    /// them, then "Personalizar..." tagged "*".
    /// </summary>
    private void _PreencherComboEscala(PreviaAberta p) {
        var combo = p.ComboEscala; if (combo == null) return;
        p.SincEscala = true;
        try {
            // This is null when the screen value is empty or invalid, and then nothing gets
            // selected.
            var atual = _NormalizarEscala(_ValorDaVistaNaTela(p.Item, "escala"));
            combo.Items.Clear();
            foreach (var e in ESCALAS_USUAIS) combo.Items.Add(new ComboBoxItem { Content = e, Tag = e });
            if (atual != null && !ESCALAS_USUAIS.Contains(atual)) {
                // escala fora das usuais (ex.: 1:60): entra na lista, no seu lugar,
                // para aparecer selecionada em vez de virar "Personalizar..."
                var n = int.Parse(atual[2..]); // atual é "1:N" válido (_NormalizarEscala)
                // The position counts the leading usual entries with a smaller denominator. If the
                // list were 1:50, 1:100 and the current scale were 1:60, pos stops at 1, so 1:60
                // lands between them.
                var pos = 0; while (pos < ESCALAS_USUAIS.Length && int.Parse(ESCALAS_USUAIS[pos][2..]) < n) pos++;
                combo.Items.Insert(pos, new ComboBoxItem { Content = atual, Tag = atual });
            }
            combo.Items.Add(new ComboBoxItem { Content = "Personalizar...", Tag = "*" });
            // Cleared first, so with no valid current scale the combo shows no selection.
            combo.SelectedIndex = -1;
            if (atual != null) _Selecionar(combo, atual);
        } finally { p.SincEscala = false; }
    }

    /// <summary>
    /// Puts the box in the combo's place, prefilled with the screen value and fully selected so
    /// typing replaces it.
    /// </summary>
    private void _AbrirEscalaPersonalizada(PreviaAberta p) {
        p.CaixaEscala!.Text = _ValorDaVistaNaTela(p.Item, "escala");
        p.ComboEscala!.Visibility = Visibility.Collapsed;
        p.CaixaEscala.Visibility = Visibility.Visible;
        p.CaixaEscala.Focus(); p.CaixaEscala.SelectAll();
    }

    private void _FecharEscalaPersonalizada(PreviaAberta p) {
        p.CaixaEscala!.Visibility = Visibility.Collapsed;
        p.ComboEscala!.Visibility = Visibility.Visible;
        // Selecting "Personalizar..." left "*" selected, so the refill reselects the scale that is
        // still in effect.
        _PreencherComboEscala(p); // volta à lista preservando a escala atual
    }

    /// <summary>
    /// Invalid text shows a footer warning and restores the list, changing nothing. Valid text goes
    /// through _DefinirEscalaNaPrevia, which also refills the combo.
    /// </summary>
    private void _ConfirmarEscalaPersonalizada(PreviaAberta p) {
        var norm = _NormalizarEscala(p.CaixaEscala!.Text);
        if (norm == null) { _avisoTela = "Escala inválida: use 1:50."; _AtualizarRodapeTelaNova(); _FecharEscalaPersonalizada(p); return; }
        p.CaixaEscala.Visibility = Visibility.Collapsed;
        p.ComboEscala!.Visibility = Visibility.Visible;
        _DefinirEscalaNaPrevia(p, norm);
    }

    private bool _DefinirEscalaNaPrevia(PreviaAberta p, string texto) {
        // Returns false only for invalid text. The edit is recorded only when the normalized value
        // differs from the screen value, and the project value and item name go along with it.
        var norm = _NormalizarEscala(texto); if (norm == null) return false;
        if (!string.Equals(norm, _ValorDaVistaNaTela(p.Item, "escala"), StringComparison.Ordinal)) {
            _edicao.EditarCampoDaVista(p.Id, "escala", norm, _ValorDaVistaNoProjeto(p.Id, "escala"), p.Item.Name);
            _DepoisDeEditar(false, false);
        }
        // Refilled even when nothing changed. Other previews of the same view are refilled too, so
        // every combo shows the same scale.
        _PreencherComboEscala(p);
        foreach (var o in _previasAbertas.Where(x => x.Id == p.Id && !ReferenceEquals(x, p))) _PreencherComboEscala(o);
        return true;
    }

    // o valor da VISTA no projeto
    private string _ValorDaVistaNoProjeto(long id, string campo) {
        var it = _ItemDaVista(id);
        if (it == null) return "";
        return campo == "nome" ? it.Name ?? ""
            : campo == "escala" ? (it.Scale == "—" ? "" : it.Scale ?? "")
            : it.TituloNaFolha ?? "";
    }

    private string _ValorDaVistaNaTela(PlaceableItem it, string campo) =>
        _edicao.ValorDoCampo(_IdDe(it), campo, _ValorDaVistaNoProjeto(_IdDe(it), campo));

    // "1:50" → "1:50", "150" → "1:150"; null se inválida
    private static string? _NormalizarEscala(string? s) {
        // Only the text after the first colon counts. " 1 : 75 " gives "1:75", "2:50" gives
        // "1:50", and "0", "-5", "1:abc" or "" give null.
        s = (s ?? "").Trim();
        if (s.Contains(':')) s = s[(s.IndexOf(':') + 1)..].Trim();
        return int.TryParse(s, out var n) && n > 0 ? "1:" + n : null;
    }

    /// <summary>
    /// Commits a text box. A scale is normalized or rejected with the box restored, an empty name
    /// is reverted, and a value equal to the screen value is dropped.
    /// </summary>
    private void _EditarCampoNaPrevia(PreviaAberta p, string campo, TextBox t) {
        var valor = (t.Text ?? "").Trim();
        // Read before the edit so the value from before the change is what gets passed to _edicao.
        var anterior = _ValorDaVistaNoProjeto(p.Id, campo);
        if (campo == "escala") {
            var norm = _NormalizarEscala(valor);
            if (norm == null) { t.Text = _ValorDaVistaNaTela(p.Item, campo);
                _avisoTela = "Escala inválida: use 1:50."; _AtualizarRodapeTelaNova(); return; }
            valor = norm;
        } else if (campo == "nome" && valor.Length == 0) { t.Text = _ValorDaVistaNaTela(p.Item, campo); return; }
        // The comparison is with the screen value, not the project value, so retyping a value
        // already on screen records no second edit.
        if (string.Equals(valor, _ValorDaVistaNaTela(p.Item, campo), StringComparison.Ordinal)) return;
        _edicao.EditarCampoDaVista(p.Id, campo, valor, anterior, p.Item.Name);
        // Writes the normalized form back, so "75" typed shows as "1:75".
        t.Text = valor;
        // Only the other previews of the same view are resynced, because this box already holds
        // the new value.
        foreach (var o in _previasAbertas.Where(x => x.Id == p.Id && !ReferenceEquals(x, p))) _SincronizarCampos(o);
        _DepoisDeEditar(false, false);
    }

    // repõe, em quem está aberto, o valor salvo
    private void _SincronizarCampos(PreviaAberta p) {
        foreach (var t in _CaixasDe(p.Card)) {
            // Each box's Tag names its field. Boxes without a Tag are skipped.
            var campo = t.Tag as string; if (campo == null) continue;
            t.Text = _ValorDaVistaNaTela(p.Item, campo);
        }
        _PreencherComboEscala(p);
    }

    /// <summary>
    /// Depth-first walk of the visual tree that yields each TextBox and does not descend into it.
    /// </summary>
    private static IEnumerable<TextBox> _CaixasDe(DependencyObject? o) {
        if (o == null) yield break;
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(o); i++) {
            var c = System.Windows.Media.VisualTreeHelper.GetChild(o, i);
            if (c is TextBox tb) yield return tb;
            else foreach (var x in _CaixasDe(c)) yield return x;
        }
    }


    /// <summary>
    /// Tries in order: the raster with its mark, the cached table grid for a table, then a text
    /// saying the preview is queued or giving the reason there is none.
    /// </summary>
    private void _DesenharImagem(PreviaAberta p) {
        p.HostImagem.Children.Clear();
        var it = p.Item;
        var raster = _Imagem(it.PreviaCaminho, IMG_GRANDE);
        if (raster != null) {
            var img = new Image { Source = raster, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            p.HostImagem.Children.Add(img);
            // The mark is drawn only over a raster, never over a table grid or a message.
            _DesenharMarca(p);
            return;
        }
        if (_EhTabela(it)) {
            TabelaPrevia? grade = null;
            if (_tabelasTela != null) _tabelasTela.TryGetValue(p.Id, out grade);
            if (grade != null) { p.HostImagem.Children.Add(_GradeDaTabela(grade)); return; }
        }
        var aFila = _NaFilaDePrevias(it); // está na fila de prévias
        p.HostImagem.Children.Add(new TextBlock {
            Text = aFila ? "A prévia chega quando o Revit estiver livre."
                : (string.IsNullOrEmpty(it.PreviaMotivo) ? "Sem prévia." : "Sem prévia: " + it.PreviaMotivo),
            FontSize = 10.5, FontFamily = M_FONTE,
            Foreground = ArtemisTheme.TextoDicaBrush, TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center, Margin = new Thickness(4),
        });
    }

    // repinta a imagem das prévias abertas deste item
    private void _DesenharConteudoPrevia(PlaceableItem it) {
        if (_previasAbertas == null || it == null) return;
        // Matches by reference, so a different PlaceableItem instance for the same view is not
        // repainted.
        foreach (var p in _previasAbertas.Where(x => ReferenceEquals(x.Item, it)).ToList()) {
            _DesenharImagem(p);
        }
    }

    // a tabela pede a prévia pela chave de tabela; a vista, pela chave de vista
    private void _AtualizarPrevia(PreviaAberta p) {
        bool ehTabela = _EhTabela(p.Item);
        // Tables and views use different store keys for the same Id.
        _Enfileirar(new PedidoPrevia {
            Chave = ehTabela ? ArmazemDePrevias.ChaveTabela(p.Id)
                             : ArmazemDePrevias.ChaveVista(p.Id),
            Item = p.Item, Tabela = ehTabela }, true, true);
        // Repaints right away, so the card shows the current image or the queued message until the
        // new preview arrives.
        _DesenharImagem(p);
    }

    // repinta a prévia aberta que não veio de outra
    private void _AtualizarPreviaAberta() { var p0 = _previasAbertas?.FirstOrDefault(x => x.Origem == null); if (p0 != null) _AtualizarPrevia(p0); }

    // --- marca de associada na imagem da prévia ---
    private void _DesenharMarca(PreviaAberta p) {
        // Mark state is reset on every redraw, so a stale mark never survives. A negative FilhaId
        // means no associated view.
        p.Camada.Children.Clear(); p.Marca = null; p.MarcaCalc = default;
        if (p.FilhaId < 0) return;                                   // sem associada, sem marca
        var filho = _ItemDaVista(p.FilhaId);
        var m = CriarPranchasEngine.MarcaDeAssociada.Calcular(p.Item.Geo, filho?.Geo);
        p.MarcaCalc = m;
        if (m.Tipo == TipoMarca.Nenhuma) return;
        var raster = _Imagem(p.Item.PreviaCaminho, IMG_GRANDE);      // o mesmo raster da imagem
        if (raster == null || raster.PixelWidth <= 0 || raster.PixelHeight <= 0) return;
        if (!CriarPranchasEngine.MarcaDeAssociada.AspectoConfere(p.Item.Geo, raster.PixelWidth, raster.PixelHeight))
        { m.Tipo = TipoMarca.Nenhuma; m.Motivo = "a imagem desta vista não corresponde ao contorno dela"; p.MarcaCalc = m; return; }
        // Before layout gives real sizes, 300 by PREVIA_IMG_H is used as the capsule size.
        var box = p.Capa is { ActualWidth: > 1 } ? p.Capa.ActualWidth : 300;                       // melhor esforço antes do layout assentar
        var alt = p.Capa is { ActualHeight: > 1 } ? p.Capa.ActualHeight : PREVIA_IMG_H;
        // Repeats Uniform stretch and centering. A 300×200 capsule and a 600×300 raster give esc =
        // min(0.5, 0.667) = 0.5, an image of 300×150, ox 0 and oy 25.
        var esc = Math.Min(box / raster.PixelWidth, alt / raster.PixelHeight);
        var iw = raster.PixelWidth * esc; var ih = raster.PixelHeight * esc;
        var ox = (box - iw) / 2; var oy = (alt - ih) / 2;             // a imagem é centralizada na cápsula
        p.Marca = _DesenharFormaDaMarca(p.Camada, m, ox, oy, iw, ih, filho, esp: 2);
    }

    // a forma da marca na cápsula (imagem em ox/oy, iw×ih): RETÂNGULO ou LINHA com setas
    private static FrameworkElement _DesenharFormaDaMarca(Canvas c, CriarPranchasEngine.MarcaNaImagem m,
        double ox, double oy, double iw, double ih, PlaceableItem? filho, double esp) {
        // The mark's coordinates are fractions of the image size, scaled by iw and ih and offset
        // by ox and oy.
        var brush = ArtemisTheme.MarcaAssociadaBrush;
        if (m.Tipo == TipoMarca.Retangulo) {
            var l = ox + m.X0 * iw; var t = oy + m.Y0 * ih;
            // Each side is at least 3 pixels, so a tiny area still shows.
            var r = new System.Windows.Shapes.Rectangle { Width = Math.Max(3, (m.X1 - m.X0) * iw), Height = Math.Max(3, (m.Y1 - m.Y0) * ih),
                Stroke = brush, StrokeThickness = esp, Fill = Brushes.Transparent };
            Canvas.SetLeft(r, l); Canvas.SetTop(r, t); c.Children.Add(r);
            if (filho is { Type: PlaceableType.Vista3D }) { // 3D: um X sobre o retângulo
                var W = Math.Max(3, (m.X1 - m.X0) * iw); var H = Math.Max(3, (m.Y1 - m.Y0) * ih);
                // Both diagonals of the same rectangle, drawn thinner than its border.
                c.Children.Add(new System.Windows.Shapes.Line { X1 = l, Y1 = t, X2 = l + W, Y2 = t + H, Stroke = brush, StrokeThickness = 0.8, Tag = "x-3d" });
                c.Children.Add(new System.Windows.Shapes.Line { X1 = l + W, Y1 = t, X2 = l, Y2 = t + H, Stroke = brush, StrokeThickness = 0.8, Tag = "x-3d" });
            }
            return r;
        }
        // Any type other than Retangulo is drawn as a line between the two points.
        var x0 = ox + m.X0 * iw; var y0 = oy + m.Y0 * ih; var x1 = ox + m.X1 * iw; var y1 = oy + m.Y1 * ih;
        var ln = new System.Windows.Shapes.Line { X1 = x0, Y1 = y0, X2 = x1, Y2 = y1, Stroke = brush, StrokeThickness = esp };
        c.Children.Add(ln);
        var hx = m.OlharX * iw; var hy = m.OlharY * ih; // "para onde a vista olha"
        // The direction is scaled into pixel space before normalizing, so arrows follow the
        // on-screen direction even when the image is not square.
        var hl = Math.Sqrt(hx * hx + hy * hy);
        // With a zero direction no arrows are drawn.
        if (hl > 1e-9) {
            var ux = hx / hl; var uy = hy / hl;
            // With esp 2 the shaft is 16 and the head 7. The triangle's tip lies 7 ahead of the
            // shaft end, and its base corners lie 4.9 to each side along the perpendicular (-uy,
            // ux).
            var seta = 12 + esp * 2; var cabeca = 5 + esp;
            foreach (var pt in new[] { new Point(x0, y0), new Point(x1, y1) }) {
                var ax = pt.X + ux * seta; var ay = pt.Y + uy * seta;
                c.Children.Add(new System.Windows.Shapes.Line { X1 = pt.X, Y1 = pt.Y, X2 = ax, Y2 = ay, Stroke = brush, StrokeThickness = esp, Tag = "seta" });
                var ponta = new System.Windows.Shapes.Polygon { Fill = brush, Tag = "seta" };
                ponta.Points.Add(new Point(ax + ux * cabeca, ay + uy * cabeca));
                ponta.Points.Add(new Point(ax - uy * cabeca * .7, ay + ux * cabeca * .7));
                ponta.Points.Add(new Point(ax + uy * cabeca * .7, ay - ux * cabeca * .7));
                c.Children.Add(ponta);
            }
        }
        return ln;
    }


    /// <summary>
    /// Shows a header, then the children not on the preview's path. When there are none it shows
    /// the parents under "Ligada a", and ends with the general section.
    /// </summary>
    private void _DesenharArvore(PreviaAberta p) {
        if (p.Arvore == null) return;
        p.Arvore.Children.Clear();
        p.Arvore.Children.Add(new TextBlock { Text = "Associadas", FontSize = 11, FontWeight = FontWeights.SemiBold, FontFamily = M_FONTE,
            Foreground = ArtemisTheme.BotaoPrimarioBrush, Margin = new Thickness(0, 0, 0, 3) });
        // Without a graph only the header remains, but the card is still resized.
        var g = _grafoVistas; if (g == null) { _AjustarBaloes(p); return; }
        var caminho = _CaminhoAte(p);                                // ancestrais da prévia (p/ não repetir)
        var kids = g.FilhosDe(p.Id).Where(x => !caminho.Contains(x)).ToList();
        // Seeded with the path and the preview itself. The same set is passed to every row and to
        // the general section.
        var visitados = new HashSet<long>(caminho) { p.Id };
        if (kids.Count == 0) {                                       // sem filhas: mostra os pais
            if (g.Pais.TryGetValue(p.Id, out var pais)) {
                var pa = pais.Where(x => !caminho.Contains(x)).ToList();
                if (pa.Count > 0) p.Arvore.Children.Add(new TextBlock { Text = "Ligada a", FontSize = 10.5, FontFamily = M_FONTE,
                    Foreground = ArtemisTheme.TextoDicaBrush });
                foreach (var x in pa) _LinhaDaArvore(p, x, 0, visitados, fonteDada: g.FonteDe(x, p.Id));
            }
        } else {
            foreach (var k in kids) _LinhaDaArvore(p, k, 0, visitados, paiNaArvore: p.Item);
        }
        _SecaoGeralDaArvore(p, visitados);
        _AjustarBaloes(p);
    }

    // há algo para mostrar no balão: filhas ou pais fora do caminho da prévia
    private bool _TemAssociadas(PreviaAberta? p) {
        if (_grafoVistas == null || p == null) return false;
        var caminho = _CaminhoAte(p);
        if (_grafoVistas.FilhosDe(p.Id).Any(x => !caminho.Contains(x))) return true;
        return _grafoVistas.Pais.TryGetValue(p.Id, out var pais) && pais.Any(x => !caminho.Contains(x));
    }

    // sem associadas, o balão some e o card encolhe
    private void _AjustarBaloes(PreviaAberta? p) {
        // Needs the card to be a Grid with rows 1 and 2, and a Baixo panel.
        if (p?.Card is not Grid card || p.Baixo == null) return;
        var temBaloes = _TemAssociadas(p);
        p.Baixo.Visibility = temBaloes ? Visibility.Visible : Visibility.Collapsed;
        card.RowDefinitions[1].Height = new GridLength(temBaloes ? 8 : 0); // gap entre os cards
        card.RowDefinitions[2].Height = new GridLength(temBaloes ? PREVIA_ARVORE_H : 0);
        var altura = _AlturaDasPrevias();
        // Without balloons the card loses the tree row and the 8-pixel gap, but is never shorter
        // than 300.
        card.Height = temBaloes ? altura : Math.Max(300, altura - PREVIA_ARVORE_H - 8);
    }
}
