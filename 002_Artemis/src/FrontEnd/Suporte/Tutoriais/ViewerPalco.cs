/*
 * Builds two kinds of tutorial stage as WPF element trees and returns each in a PalcoMontado.
 * MontarFoto puts a screenshot on a Canvas sized to the screen, draws the step's overlays, adds a
 * dimming veil with a rounded hole around the target, and adds an accent outline. MontarFaixa
 * builds a ribbon mock-up from the data's groups and measures and arranges it at once, so that the
 * tutorial button's bounds can be read. It then puts the same veil and outline on a Canvas over
 * the ribbon. Both results are wrapped by _Superficie. Icons are kept in a static dictionary that
 * lasts across calls.
 */
namespace Artemis.FrontEnd.Suporte.Tutoriais
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Shapes;
    using Shared;

    public static class ViewerPalco
    {
        // folga do alvo ao destaque e ao corte do veu.
        public const double FOLGA = 6;

        // raio/espessura do contorno que marca o que o visualizador deve olhar.
        public const double RAIO_DESTAQUE = 10d;
        public const double ESPESSURA_DESTAQUE = 2d;

        // margem transparente ao redor da superfície do conteúdo.
        public const double MARGEM = 12;
        /// <summary>
        /// Opacity of the veil path painted with the sidebar brush; at 0.55 the content under the
        /// veil stays partly visible.
        /// </summary>
        public const double OPACIDADE_VEU = 0.55;
        const string ABA_ATIVA = "RaltaTix";
        /// <summary>
        /// Heights of the ribbon row and the row below it; the third row never gets a child here,
        /// so it only reserves 150 units of blank space under the ribbon.
        /// </summary>
        const double ALTURA_FAIXA = 96;
        const double ALTURA_VISTA = 150;
        /// <summary>
        /// Corner radius of the veil geometry in the ribbon stage, equal to the 10 used on the
        /// outer border so the veil follows its rounded corners.
        /// </summary>
        const double RAIO_REVIT = 10d;
        /// <summary>
        /// Tab captions drawn left to right above the ribbon; the entry equal to ABA_ATIVA gets the
        /// active style.
        /// </summary>
        static readonly string[] ABAS_REVIT = new[]
        {
            "Arquivo", "Arquitetura", "Estrutura", "Sistemas", "Inserir", "Anotar",
            "Analisar", "Colaborar", "Vista", "Gerenciar", "Suplementos", "Modificar", "RaltaTix",
        };

        // posição e tamanho da caixa do contador do passo.
        public static readonly Rect CONTADOR = new Rect(640, 208, 137, 22);

        /// <summary>
        /// W and H are filled from t before any check, so a caller sees the screen size even on an
        /// early return; on those returns only Aviso is set and Tela, Foto and Raiz are left
        /// unassigned.
        /// </summary>
        public static PalcoMontado MontarFoto(TutoriaisDados d, Tela t, Passo p,
                                              ViewerImagens imagens, bool comDestaque)
        {
            var a = new PalcoMontado { W = t != null ? t.W : 0d, H = t != null ? t.H : 0d };
            if (t == null || t.W <= 0 || t.H <= 0) { a.Aviso = "tela sem tamanho"; return a; }
            var caminho = d != null ? d.Caminho(t.Img) : null;
            if (caminho == null) { a.Aviso = "foto ausente: " + t.Img; return a; }
            BitmapSource bmp;
            // A failure while loading the screenshot becomes a warning naming the exception type
            // instead of propagating.
            try { bmp = imagens.Carregar(caminho); }
            catch (Exception e) { a.Aviso = "foto ilegível (" + e.GetType().Name + "): " + t.Img; return a; }

            var tela = new Canvas { Width = t.W, Height = t.H };
            // Stretch.Fill forces the bitmap to the screen's declared W×H, so overlay and target
            // coordinates are in those units, whatever the bitmap's own size.
            var foto = new Image { Source = bmp, Width = t.W, Height = t.H, Stretch = Stretch.Fill };
            RenderOptions.SetBitmapScalingMode(foto, BitmapScalingMode.Fant);
            tela.Children.Add(foto);
            // Each overlay is drawn on its own, and a failing one does not stop the rest;
            // Sobreposicoes adds up the elements drawn, while Aviso keeps only the first problem
            // met.
            if (p != null)
                foreach (var o in p.Sobreposicoes)
                    try
                    {
                        var q = _Sobreposicao(tela, d, o, imagens);
                        if (q > 0) a.Sobreposicoes += q;
                        else if (a.Aviso == null) a.Aviso = "sobreposição não desenhada: " + o.Tipo;
                    }
                    catch (Exception e) { if (a.Aviso == null) a.Aviso = "sobreposição " + o.Tipo + ": " + e.Message; }

            // The target exists only when highlighting is requested and a step is given; it is
            // clipped to the screen by _AlvoNaTela.
            var alvo = comDestaque && p != null ? _AlvoNaTela(p.Alvo, t.W, t.H) : Rect.Empty;
            // veu a partir das mesmas coordenadas da tela, mascarado pela própria foto.
            var rectTela = new Rect(0, 0, t.W, t.H);
            // The mask is the same bitmap placed over the same rectangle, so the veil's opacity
            // follows the photo's alpha and transparent parts of the screenshot stay undimmed;
            // Absolute viewport units keep the brush aligned with canvas coordinates.
            var mascara = new ImageBrush(bmp) { Stretch = Stretch.Fill, ViewportUnits = BrushMappingMode.Absolute, Viewport = rectTela };
            mascara.Freeze();
            // The order matters: the veil goes in after the photo and overlays so it darkens them
            // too, and the outline after the veil so it is drawn on top.
            tela.Children.Add(_Veu(new RectangleGeometry(rectTela), alvo, mascara));
            if (!alvo.IsEmpty)
            {
                a.Destaque = _Destaque(alvo);
                tela.Children.Add(a.Destaque);
                a.Alvo = alvo;
            }

            a.Tela = tela;
            a.Foto = foto;
            // _Superficie sets the canvas margin and alignment and adds it to a new grid, so the
            // canvas must not already have another parent.
            a.Raiz = _Superficie(tela, t.W, t.H);
            return a;
        }

        /// <summary>
        /// a is [x, y, width, height]; e.g. [-10, 20, 50, 30] on a 100×100 screen intersects to (0,
        /// 20, 40, 30). A box wholly outside gives Empty, and the width/height check also rejects a
        /// box that only touches an edge.
        /// </summary>
        static Rect _AlvoNaTela(double[] a, double w, double h)
        {
            if (a == null || a.Length < 4 || a[2] <= 0 || a[3] <= 0) return Rect.Empty;
            var r = Rect.Intersect(new Rect(a[0], a[1], a[2], a[3]), new Rect(0, 0, w, h));
            return r.IsEmpty || r.Width <= 0 || r.Height <= 0 ? Rect.Empty : r;
        }

        // desenha uma sobreposição do passo («img», «clone» ou «check») e
        // devolve quantos elementos foram adicionados à tela.
        static int _Sobreposicao(Canvas tela, TutoriaisDados d, Sobreposicao o, ViewerImagens imagens)
        {
            // Returning 0 makes the caller record a "not drawn" warning for this overlay.
            if (o == null || string.IsNullOrEmpty(o.Tipo)) return 0;
            switch (o.Tipo)
            {
                case "img":
                    // Load errors here are not caught locally; they reach the catch in MontarFoto,
                    // which turns them into a warning.
                    var c1 = d.Caminho(o.Src);
                    if (c1 == null || o.W <= 0 || o.H <= 0) return 0;
                    var pic = new Image { Source = imagens.Carregar(c1), Width = o.W, Height = o.H, Stretch = Stretch.Fill };
                    RenderOptions.SetBitmapScalingMode(pic, BitmapScalingMode.Fant);
                    Canvas.SetLeft(pic, o.X); Canvas.SetTop(pic, o.Y);
                    tela.Children.Add(pic);
                    return 1;
                case "clone":
                    // De is the source rectangle [x, y, width, height] in the source image, and
                    // Para is the top-left of the copy on the screen.
                    if (o.De == null || o.De.Length < 4 || o.Para == null || o.Para.Length < 2 || o.De[2] <= 0 || o.De[3] <= 0) return 0;
                    var c2 = d.Caminho(o.Src);
                    if (c2 == null) return 0;
                    var srcImg = imagens.Carregar(c2);
                    // De is measured against SrcW/SrcH when given, else against the bitmap's
                    // Width/Height. E.g. De = [50, 20, 100, 40] with aw = 200, ah = 100 gives
                    // Viewbox (0.25, 0.2, 0.5, 0.4).
                    var aw = o.SrcW > 0 ? o.SrcW : srcImg.Width;
                    var ah = o.SrcH > 0 ? o.SrcH : srcImg.Height;
                    var pincel = new ImageBrush(srcImg) { Stretch = Stretch.Fill, ViewboxUnits = BrushMappingMode.RelativeToBoundingBox, Viewbox = new Rect(o.De[0] / aw, o.De[1] / ah, o.De[2] / aw, o.De[3] / ah) };
                    RenderOptions.SetBitmapScalingMode(pincel, BitmapScalingMode.Fant);
                    pincel.Freeze();
                    // The rectangle has the size of the source region, so the copied patch is
                    // drawn at that size at Para.
                    var cop = new System.Windows.Shapes.Rectangle { Width = o.De[2], Height = o.De[3], Fill = pincel };
                    RenderOptions.SetBitmapScalingMode(cop, BitmapScalingMode.Fant);
                    Canvas.SetLeft(cop, o.Para[0]); Canvas.SetTop(cop, o.Para[1]);
                    tela.Children.Add(cop);
                    return 1;
                case "check":
                    // caixa arredondada com o check desenhado em vetor.
                    if (o.W <= 0 || o.H <= 0) return 0;
                    // The box takes the overlay's W×H, and the 11×11 vector tick is centered in
                    // it, so the tick does not scale with the box.
                    var circulo = new Border
                    {
                        Width = o.W, Height = o.H, CornerRadius = new CornerRadius(3),
                        Background = ArtemisTheme.BotaoPrimarioBrush,
                        Child = new Path
                        {
                            Data = Geometry.Parse("M 1.83,5.73 L 4.13,8.02 L 9.17,2.98"),
                            Width = 11, Height = 11, Stretch = Stretch.None,
                            Stroke = ArtemisTheme.TextoSobreAcentoBrush, StrokeThickness = 1.56,
                            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                            StrokeLineJoin = PenLineJoin.Round,
                            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                        },
                    };
                    Canvas.SetLeft(circulo, o.X); Canvas.SetTop(circulo, o.Y);
                    tela.Children.Add(circulo);
                    var cuc = 1;
                    // The counter box always goes to the fixed CONTADOR position, not relative to
                    // o.X/o.Y, and raises the returned count to 2.
                    if (!string.IsNullOrEmpty(o.Contador))
                    {
                        // a caixa branca garante contraste para o texto do contador.
                        var caixa = new Border
                        {
                            Width = CONTADOR.Width, Height = CONTADOR.Height, Background = Brushes.White,
                            Child = new TextBlock
                            {
                                Text = o.Contador, FontFamily = new FontFamily("Segoe UI"), FontSize = 12.6,
                                Foreground = ArtemisTheme.TextoCabecalhoSubBrush,
                                TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                            },
                        };
                        Canvas.SetLeft(caixa, CONTADOR.X); Canvas.SetTop(caixa, CONTADOR.Y);
                        tela.Children.Add(caixa);
                        cuc++;
                    }
                    return cuc;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// With a target, the veil is the area minus a rounded rectangle inflated by FOLGA, which
        /// leaves a hole; without one it covers the whole area. It is not hit-test visible, so it
        /// never takes mouse input.
        /// </summary>
        static Path _Veu(Geometry area, Rect alvo, Brush mascara)
        {
            Geometry g = area;
            if (!alvo.IsEmpty)
                g = new CombinedGeometry(GeometryCombineMode.Exclude, area,
                    new RectangleGeometry(_Inflar(alvo, FOLGA), RAIO_DESTAQUE, RAIO_DESTAQUE));
            g.Freeze();
            return new Path
            {
                Data = g, Fill = ArtemisTheme.SidebarBrush, Opacity = OPACIDADE_VEU,
                OpacityMask = mascara, IsHitTestVisible = false,
            };
        }

        /// <summary>
        /// Uses the same inflation and corner radius as the veil's hole, so the outline traces the
        /// hole's edge.
        /// </summary>
        static Border _Destaque(Rect alvo)
        {
            var r = _Inflar(alvo, FOLGA);
            var b = new Border
            {
                Width = r.Width, Height = r.Height, CornerRadius = new CornerRadius(RAIO_DESTAQUE),
                BorderBrush = ArtemisTheme.AccentBrush, BorderThickness = new Thickness(ESPESSURA_DESTAQUE),
                Background = Brushes.Transparent,
            };
            Canvas.SetLeft(b, r.X); Canvas.SetTop(b, r.Y);
            return b;
        }

        /// <summary>
        /// Grows r by f on every side: (10, 10, 20, 20) with f = 6 gives (4, 4, 32, 32). With FOLGA
        /// at 6 and MARGEM at 12, an outline at the screen edge still fits inside the surrounding
        /// margin.
        /// </summary>
        static Rect _Inflar(Rect r, double f) { return new Rect(r.X - f, r.Y - f, r.Width + 2 * f, r.Height + 2 * f); }

        // envolve a tela numa grade com margem transparente em volta,
        // alinhada à esquerda e em cima.
        static FrameworkElement _Superficie(FrameworkElement tela, double w, double h)
        {
            // The grid is the content plus MARGEM on each side: a 800×600 screen gives an 824×624
            // grid.
            var grid = new Grid { Width = w + 2 * MARGEM, Height = h + 2 * MARGEM };
            tela.Margin = new Thickness(MARGEM);
            tela.HorizontalAlignment = HorizontalAlignment.Left;
            tela.VerticalAlignment = VerticalAlignment.Top;
            grid.Children.Add(tela);
            return grid;
        }

        // ===== roteiro "faixa": sequência de botões do Revit até o formulário =====
        static readonly Dictionary<string, BitmapSource> _icones = new Dictionary<string, BitmapSource>();

        /// <summary>
        /// The target button is found by comparing each item's Id with tutId; if several items
        /// match, the last one built wins.
        /// </summary>
        public static PalcoMontado MontarFaixa(TutoriaisDados d, string tutId, bool comDestaque)
        {
            var pal = new PalcoMontado();
            // Theme lookup failures fall back to light icons.
            bool dark=false; try{dark=ArtemisTheme.IsEscuro;}catch{}
            FrameworkElement btn = null;
            var place = new Border {
                CornerRadius = new CornerRadius(10),
                BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new Thickness(1),
                Background = ArtemisTheme.FundoConteudoBrush,
                SnapsToDevicePixels = true, UseLayoutRounding = true   // alinha linhas a pixel
            };
            TextOptions.SetTextFormattingMode(place, TextFormattingMode.Ideal);
            var inner = new Grid();
            inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });     // abas
            inner.RowDefinitions.Add(new RowDefinition { Height = new GridLength(ALTURA_FAIXA) });
            inner.RowDefinitions.Add(new RowDefinition { Height = new GridLength(ALTURA_VISTA) });
            place.Child = inner;

            // abas do Revit à frente da faixa, com a aba ativa em destaque.
            var ribTabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 7, 8, 0) };
            foreach (var nome in ABAS_REVIT)
            {
                // aba ativa com borda e fundo nos três lados, sem a de baixo.
                bool ativa = nome == ABA_ATIVA;
                // The bottom margin of -1 pulls each tab over the ribbon's top border, so the
                // active tab, which has no bottom border, looks joined to the ribbon.
                ribTabs.Children.Add(new Border {
                    Padding = new Thickness(9, 4, 9, 5), CornerRadius = new CornerRadius(4, 4, 0, 0),
                    Background = ativa ? ArtemisTheme.FundoCardBrush : Brushes.Transparent,
                    BorderBrush = ativa ? ArtemisTheme.BordaBrush : Brushes.Transparent,
                    BorderThickness = new Thickness(1, 1, 1, 0), Margin = new Thickness(0, 0, 2, -1),
                    Child = new TextBlock { Text = nome, FontSize = 12,
                        FontWeight = ativa ? FontWeights.SemiBold : FontWeights.Normal,
                        Foreground = ativa ? ArtemisTheme.TextoCabecalhoBrush : ArtemisTheme.TextoCorpoBrush }
                });
            }
            inner.Children.Add(new Border {
                Background = ArtemisTheme.FundoJanelaBrush, Child = ribTabs,
                CornerRadius = new CornerRadius(10, 10, 0, 0) });

            var ribPanels = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 4, 6, 0) };
            // With no data no panels are built, btn stays null and the stage ends with the
            // "outside the ribbon" warning.
            if (d != null)
                foreach (var g in d.Faixa)
                {
                    var panel = new Grid();
                    panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                    var buttons = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        VerticalAlignment = VerticalAlignment.Top,        // botões em linha no topo
                        HorizontalAlignment = HorizontalAlignment.Center       // linha toda no centro
                    };
                    foreach (var col in g.Colunas)
                    {
                        // A column holding exactly one item marked Grande becomes a large button;
                        // any other column, including one large item mixed with others, becomes a
                        // vertical stack of small buttons.
                        if (col.Count == 1 && col[0].Grande)
                        {
                            var b = _BotaoGrande(col[0], dark);
                            if (col[0].Id == tutId) btn = b;
                            buttons.Children.Add(b);
                        }
                        else
                        {
                            var stack = new StackPanel { Margin = new Thickness(2, 4, 2, 0) };
                            foreach (var it in col)
                            {
                                var b = _BotaoPequeno(it, dark);
                                if (it.Id == tutId) btn = b;
                                stack.Children.Add(b);
                            }
                            buttons.Children.Add(stack);
                        }
                    }
                    panel.Children.Add(buttons);

                    var title = new Border {
                        BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new Thickness(0, 1, 0, 0),
                        Padding = new Thickness(0, 2, 0, 3),
                        Child = new TextBlock { Text = g.Nome ?? "", FontSize = 11, Foreground = ArtemisTheme.TextoDicaBrush,
                                                TextAlignment = TextAlignment.Center }
                    };
                    Grid.SetRow(title, 1);
                    panel.Children.Add(title);

                    ribPanels.Children.Add(new Border {
                        BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new Thickness(0, 0, 1, 0),
                        Padding = new Thickness(6, 0, 6, 0),      // divisória entre painéis
                        Child = panel
                    });
                }

            // fundo de painel explícito para a faixa.
            var ribBorder = new Border {
                Background = ArtemisTheme.FundoCardBrush, Child = ribPanels,
                BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new Thickness(0, 1, 0, 1) };
            Grid.SetRow(ribBorder, 1);
            inner.Children.Add(ribBorder);

            // The first measure finds the natural size, which is rounded up to whole units and
            // fixed; the second measure and the arrange compute layout now, before the tree is
            // shown, so the button's position can be read below.
            place.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var w = Math.Ceiling(place.DesiredSize.Width);
            var h = Math.Ceiling(place.DesiredSize.Height);
            place.Width = w; place.Height = h;                   // medida em ponto inteiro
            place.Measure(new Size(w, h));
            place.Arrange(new Rect(0, 0, w, h));

            // The canvas shares the grid cell with the ribbon and has the same size, so
            // coordinates taken relative to the ribbon border also apply on the canvas.
            var grid = new Grid { Width = w, Height = h };
            grid.Children.Add(place);
            var canvas = new Canvas { Width = w, Height = h };
            grid.Children.Add(canvas);

            // posição do botão relativa à faixa
            var alvo = Rect.Empty;
            if (btn != null)
            {
                // The button's bounds are mapped into the ribbon border's space; if the transform
                // throws, the stage goes on with no target.
                try { alvo = btn.TransformToAncestor(place).TransformBounds(new Rect(0, 0, btn.ActualWidth, btn.ActualHeight)); }
                catch { alvo = Rect.Empty; }
            }
            else pal.Aviso = "botão de '" + tutId + "' fora da faixa";
            var geo = new RectangleGeometry(new Rect(0, 0, w, h), RAIO_REVIT, RAIO_REVIT);
            // A veil is always added. Without a target it dims the whole rounded ribbon with no
            // hole. No opacity mask is passed here, unlike the photo stage.
            if (comDestaque && !alvo.IsEmpty)
            {
                canvas.Children.Add(_Veu(geo, alvo, null));
                pal.Destaque = _Destaque(alvo);
                canvas.Children.Add(pal.Destaque);
                pal.Alvo = alvo;
            }
            else
                canvas.Children.Add(_Veu(geo, Rect.Empty, null));

            pal.W = w; pal.H = h;
            pal.Tela = grid;
            // The matched button element itself is returned along with its bounds.
            pal.BotaoFaixa = btn;
            pal.Raiz = _Superficie(grid, w, h);
            return pal;
        }

        // botão alto com ícone e rótulo empilhados.
        static FrameworkElement _BotaoGrande(ItemFaixa it, bool escuro)
        {
            // Large buttons have a fixed 64×70 box, with a 32-unit icon above the label.
            var sp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            sp.Children.Add(_Icone(it.Icone, 32, escuro));
            sp.Children.Add(new TextBlock {
                Text = (it.Rotulo ?? "").Replace("\r", ""),
                FontSize = 11.5, TextAlignment = TextAlignment.Center, LineHeight = 13.2,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                Foreground = ArtemisTheme.TextoCorpoBrush, Margin = new Thickness(0, 3, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center });
            return new Border { Width = 64, Height = 70,
                CornerRadius = new CornerRadius(4), Padding = new Thickness(0, 4, 0, 0),
                Margin = new Thickness(1, 0, 1, 0),
                Background = Brushes.Transparent,
                Child = sp };
        }

        static FrameworkElement _BotaoPequeno(ItemFaixa it, bool escuro)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            var ico = _Icone(it.Icone, 16, escuro);
            ico.VerticalAlignment = VerticalAlignment.Center;
            sp.Children.Add(ico);
            sp.Children.Add(new TextBlock { Text = (it.Rotulo ?? "").Replace("\n", " "),
                FontSize = 11.5, Foreground = ArtemisTheme.TextoCorpoBrush,
                Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            return new Border { Padding = new Thickness(6, 2, 6, 2), CornerRadius = new CornerRadius(3),
                Margin = new Thickness(0, 0, 0, 2),
                Background = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Left, Child = sp };
        }

        // ícone de 16 ou 32px; sem arte, uma pílula no fundo de navegação ativa.
        static FrameworkElement _Icone(string nome, double px, bool escuro)
        {
            // In the dark theme the "Dark" variant is tried first and the plain name is tried
            // second. When neither loads, a rounded square is drawn instead, with corner radius
            // px/5 (6.4 for a 32-unit icon).
            BitmapSource src = null;
            if (!string.IsNullOrEmpty(nome))
            {
                // no tema escuro tenta primeiro a variante "Dark" do ícone.
                if (escuro) src = _IconePack(nome + "Dark", px);
                if (src == null) src = _IconePack(nome, px);
            }
            if (src == null)
                return new Border { Width = px, Height = px, CornerRadius = new CornerRadius(px / 5d), Background = ArtemisTheme.NavAtivoFundoBrush };
            var img = new Image { Source = src, Width = px, Height = px, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            return img;
        }

        // lê o ícone do pack do app, com cache de sessão; decodifica o dobro do tamanho p/ nitidez.
        static BitmapSource _IconePack(string nome, double px)
        {
            // The key includes the size, so "Nome|16" and "Nome|32" are cached and decoded
            // separately.
            var key = nome + "|" + px;
            BitmapSource s;
            if (_icones.TryGetValue(key, out s)) return s;
            try
            {
                try { _ = System.IO.Packaging.PackUriHelper.UriSchemePack; } catch { } // garante o scheme pack:// registrado
                var u = TutoriaisDados.IconeFaixa(nome);
                if (u != null)
                {
                    var bmp = new BitmapImage();
                    // OnLoad reads the image fully during EndInit, which allows Freeze. The decode
                    // width is twice the display size, e.g. 64 pixels for a 32-unit icon.
                    bmp.BeginInit(); bmp.UriSource = u; bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.DecodePixelWidth = (int)(px * 2); bmp.EndInit(); bmp.Freeze();
                    s = bmp;
                }
            }
            catch { s = null; }
            // A null result is cached too, so a missing icon or a missing "Dark" variant is looked
            // up only once per session and size.
            _icones[key] = s; return s;
        }
    }
}
