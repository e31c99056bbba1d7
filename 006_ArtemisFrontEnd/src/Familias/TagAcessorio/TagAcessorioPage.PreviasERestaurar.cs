/*
 * Draws a vector preview of the standard accessory tag once and caches it, and shows it in the
 * page's preview only for one family name. It also builds the density legend (one column per
 * accessory type) and refreshes the density preview and counts from the slider percentage. When no
 * bitmap exists for a percentage, it falls back to a drawing plus the legend. The restore members
 * hand the work to the sigla panel when it exists; otherwise they restore the default family and
 * the factory density. _MontarPreviewDensidade must run before _AtualizarPreviewDensidade, because
 * the update reads the fields it fills.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Control = System.Windows.Controls.Control;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using UserControl = System.Windows.Controls.UserControl;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Familias.Siglas;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.FrontEnd.Preferencias;

namespace Artemis.FrontEnd.Familias.TagAcessorio
{
    public partial class TagAcessorioPage : ITagPage, IPaginaReaproveitavel, IParteRestauravel
    {
        /// <summary>
        /// Trims the name and compares it without regard to case, so "  raltatix - tag acessório de
        /// tubo " matches; null, empty or blank names give false.
        /// </summary>
        internal static bool EhTagAcessorioRaltaTix(string nomeFamilia)
        {
            if (string.IsNullOrWhiteSpace(nomeFamilia)) return false;
            return string.Equals(nomeFamilia.Trim(), "RaltaTix - Tag Acessório de Tubo",
                StringComparison.OrdinalIgnoreCase);
        }

        private static readonly String[] DISCIPLINAS = { "Agua Fria", "Agua Quente", "Esgoto", "Pluvial" };
        private static readonly String[] SENTIDOS = { "Sobe", "Passa", "Desce" };

        /// <summary>
        /// Prévia vetorial da tag padrão com os textos de amostra (VMT / ø 2.1/2" / h=+1.80),
        /// desenhada uma única vez e guardada em cache; null se o desenho falhar.
        /// </summary>
        internal static DrawingImage PreviaTagAcessorioRaltaTix()
        {
            // A cached drawing is returned as is. After a failed drawing the cache stays null, so
            // every later call tries to draw again.
            if (_previaTagCache != null) return _previaTagCache;
            try
            {
                _previaTagCache = DesenharTagAcessorio(AMOSTRA_SIGLA, AMOSTRA_DIAMETRO, AMOSTRA_ALTURA);
            }
            catch
            {
                _previaTagCache = null;
            }
            return _previaTagCache;
        }

        /// <summary>
        /// Layers are added back to front: transparent bounds, frame, handles, then the three
        /// texts. Coordinates are centred near the origin.
        /// </summary>
        internal static DrawingImage DesenharTagAcessorio(string sigla, string diametro, string altura)
        {
            Brush corMoldura = _Hex("#008080");
            Brush corAlcas = _Hex("#000000");
            Brush corTexto = _Hex("#494949");

            DrawingGroup grupo = new DrawingGroup();
            // The invisible rectangle fixes the drawing's bounds at x -4.1365..4.1365 and y
            // -3.6567..3.6867, so the image size does not depend on the exact extent of the
            // handles or text.
            grupo.Children.Add(new GeometryDrawing(Brushes.Transparent, null,
                new RectangleGeometry(new Rect(-4.1365, -3.6567, 8.273, 7.3434))));

            // With EvenOdd the inner rounded rectangle is cut out of the outer one, leaving a ring
            // 0.3 thick on every side (for example, left edges -3.7865 and -3.4865).
            GeometryGroup moldura = new GeometryGroup { FillRule = FillRule.EvenOdd };
            moldura.Children.Add(new RectangleGeometry(new Rect(-3.7865, -1.2654, 7.573, 2.6), 1.3, 1.3));
            moldura.Children.Add(new RectangleGeometry(new Rect(-3.4865, -0.9654, 6.973, 2), 1, 1));
            grupo.Children.Add(new GeometryDrawing(corMoldura, null, moldura));

            // The outer radius 1 and inner radius 0.9 differ by the 0.1 gap between the outer and
            // inner edges of each handle (2.8047 vs 2.7047).
            Size raioExterno = new Size(1, 1);
            Size raioInterno = new Size(0.9, 0.9);

            // Each handle is one closed outline: out along the outer edge and back along the inner
            // edge, with arcs swept in opposite directions. The fill is therefore a U-shaped band
            // 0.1 thick, here from y -1.4391 (just above the frame top at -1.2654) up to -3.3067.
            PathFigure alcaSuperior = new PathFigure(new Point(-2.8047, -1.4391), new PathSegment[]
            {
                new LineSegment(new Point(-2.8047, -2.3067), true),
                new ArcSegment(new Point(-1.8047, -3.3067), raioExterno, 0, false, SweepDirection.Clockwise, true),
                new LineSegment(new Point(1.8047, -3.3067), true),
                new ArcSegment(new Point(2.8047, -2.3067), raioExterno, 0, false, SweepDirection.Clockwise, true),
                new LineSegment(new Point(2.8047, -1.4391), true),
                new LineSegment(new Point(2.7047, -1.4391), true),
                new LineSegment(new Point(2.7047, -2.3067), true),
                new ArcSegment(new Point(1.8047, -3.2067), raioInterno, 0, false, SweepDirection.Counterclockwise, true),
                new LineSegment(new Point(-1.8047, -3.2067), true),
                new ArcSegment(new Point(-2.7047, -2.3067), raioInterno, 0, false, SweepDirection.Counterclockwise, true),
                new LineSegment(new Point(-2.7047, -1.4391), true)
            }, true) { IsFilled = true };

            // The lower handle is wider (±3.3047) and hangs below the frame from y 1.4691 to
            // 3.3367, so its arc directions are the reverse of the upper handle's.
            PathFigure alcaInferior = new PathFigure(new Point(-3.3047, 1.4691), new PathSegment[]
            {
                new LineSegment(new Point(-3.3047, 2.3367), true),
                new ArcSegment(new Point(-2.3047, 3.3367), raioExterno, 0, false, SweepDirection.Counterclockwise, true),
                new LineSegment(new Point(2.3047, 3.3367), true),
                new ArcSegment(new Point(3.3047, 2.3367), raioExterno, 0, false, SweepDirection.Counterclockwise, true),
                new LineSegment(new Point(3.3047, 1.4691), true),
                new LineSegment(new Point(3.2047, 1.4691), true),
                new LineSegment(new Point(3.2047, 2.3367), true),
                new ArcSegment(new Point(2.3047, 3.2367), raioInterno, 0, false, SweepDirection.Clockwise, true),
                new LineSegment(new Point(-2.3047, 3.2367), true),
                new ArcSegment(new Point(-3.2047, 2.3367), raioInterno, 0, false, SweepDirection.Clockwise, true),
                new LineSegment(new Point(-3.2047, 1.4691), true)
            }, true) { IsFilled = true };

            PathGeometry alcas = new PathGeometry();
            alcas.Figures.Add(alcaSuperior);
            alcas.Figures.Add(alcaInferior);
            grupo.Children.Add(new GeometryDrawing(corAlcas, null, alcas));

            // The sigla uses the larger size 2.22 at the frame centre. The diameter and height use
            // 1.48 at y -2.3707 (upper handle area) and y 2.2306 (lower handle area).
            grupo.Children.Add(TagPecaPage._Texto(sigla, 2.22, true, new Point(0.1575, 0.0011), corTexto));
            grupo.Children.Add(TagPecaPage._Texto(diametro, 1.48, false, new Point(0.0172, -2.3707), corTexto));
            grupo.Children.Add(TagPecaPage._Texto(altura, 1.48, false, new Point(0.0032, 2.2306), corTexto));
            // Freezing the group and the image makes them immutable, which lets the static cache
            // hand the same instance to every caller.
            grupo.Freeze();

            DrawingImage imagem = new DrawingImage(grupo);
            imagem.Freeze();
            return imagem;
        }

        /// <summary>
        /// Returns false, leaving the preview untouched, when the image control or selected family
        /// is missing, the family is not the matching one, or the drawing failed. It returns true
        /// only after the drawing is set as the source.
        /// </summary>
        private bool _MostrarPreviaEmbutida()
        {
            if (_imgPreview == null || _famSelecionada == null) return false;
            if (!EhTagAcessorioRaltaTix(_famSelecionada.Nome)) return false;
            DrawingImage desenho = PreviaTagAcessorioRaltaTix();
            if (desenho == null) return false;
            // Both lets the image scale the small vector (about 8 units wide) up as well as down.
            _imgPreview.StretchDirection = StretchDirection.Both;
            _imgPreview.Source = desenho;
            DiagAba.Linha("   TagAcessorio: previa VETORIAL da tag padrao (sem EditFamily/ExportImage)");
            return true;
        }

        private void _MontarPreviewDensidade(Grid rootGrid)
        {
            _imgPreviewDensidade = _FindName<Image>(rootGrid, "imgPreviewDensidade");
            _avisoPreviewDensidade = _FindName<StackPanel>(rootGrid, "avisoPreviewDensidade");
            _lblResumoDensidade = _FindName<TextBlock>(rootGrid, "lblResumoDensidade");
            _gridLegendaDensidade = _FindName<Grid>(rootGrid, "gridLegendaDensidade");
            // The label array is sized to the number of types even when the legend grid is
            // missing, so the update loop can still run and skip null entries.
            _lblContaTipo = new TextBlock[PreviewDensidadeAcessorio.SIGLAS.Length];
            if (_gridLegendaDensidade == null) return;
            // Clearing first keeps repeated calls from adding duplicate columns and items.
            _gridLegendaDensidade.Children.Clear();
            _gridLegendaDensidade.ColumnDefinitions.Clear();
            for (int t = 0; t < PreviewDensidadeAcessorio.SIGLAS.Length; t++)
            {
                // An 8-pixel spacer column sits between items, so n types give 2n-1 columns.
                if (t > 0) _gridLegendaDensidade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                _gridLegendaDensidade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid idt = new Grid();
                idt.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                idt.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Image ico = new Image
                {
                    Source = PreviewDensidadeAcessorio.Icone(t), Width = 34, Height = 32,
                    Stretch = Stretch.None, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 0, 6, 0)
                };
                Grid.SetColumn(ico, 0);
                idt.Children.Add(ico);
                StackPanel txt = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                txt.Children.Add(new TextBlock
                {
                    Text = PreviewDensidadeAcessorio.SIGLAS[t] + " · " + PreviewDensidadeAcessorio.NOMES[t],
                    FontFamily = new FontFamily("Segoe UI"), FontSize = 11.5,
                    Foreground = ArtemisTheme.IsEscuro ? ArtemisTheme.TextoDicaBrush : _Hex("#6B748C"),
                    TextWrapping = TextWrapping.Wrap
                });
                TextBlock cnt = new TextBlock
                {
                    FontFamily = new FontFamily("Segoe UI"), FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                    Foreground = ArtemisTheme.IsEscuro ? ArtemisTheme.TextoTituloBrush : _Hex("#0D1B3E"),
                    Margin = new Thickness(0, 1, 0, 0)
                };
                // Kept so _AtualizarPreviewDensidade can rewrite this type's count without
                // searching the tree.
                _lblContaTipo[t] = cnt;
                txt.Children.Add(cnt);
                Grid.SetColumn(txt, 1);
                idt.Children.Add(txt);
                // Count-1 is the star column just added, so item t lands in column 2t; with three
                // types that is 0, 2 and 4.
                Grid.SetColumn(idt, _gridLegendaDensidade.ColumnDefinitions.Count - 1);
                _gridLegendaDensidade.Children.Add(idt);
            }
        }

        private static Brush _Hex(string hex)
        {
            // ConvertFromString throws on an unparsable string. The brush is frozen so it can be
            // shared as a constant colour.
            SolidColorBrush b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }

        private void _AtualizarPreviewDensidade()
        {
            if (_imgPreviewDensidade == null) return;
            try
            {
                // Clamps the stored density, so 130 becomes 100 and -5 becomes 0.
                int pct = Math.Max(0, Math.Min(100, _poluicaoVisual));
                System.Windows.Media.Imaging.BitmapImage real = PreviewDensidadeAcessorio.ImagemReal(pct);
                // A real bitmap for the percentage takes priority; without one, a generated
                // drawing is shown and the legend becomes visible.
                _previewDensidadeEhImagem = (real != null);
                _imgPreviewDensidade.Source = real != null
                    ? (ImageSource)real
                    : (ImageSource)PreviewDensidadeAcessorio.Desenho(pct);
                _imgPreviewDensidade.Visibility = Visibility.Visible;
                if (_avisoPreviewDensidade != null)
                    _avisoPreviewDensidade.Visibility = Visibility.Collapsed;
                if (_gridLegendaDensidade != null)
                    _gridLegendaDensidade.Visibility = _previewDensidadeEhImagem ? Visibility.Collapsed : Visibility.Visible;
                // comTag is the sum of each type's quota at this percentage, while total comes
                // from Quantidade rather than from summing the type totals.
                int comTag = 0;
                int total = PreviewDensidadeAcessorio.Quantidade;
                if (_lblContaTipo != null)
                    for (int t = 0; t < _lblContaTipo.Length; t++)
                    {
                        int totalTipo = PreviewDensidadeAcessorio.TotalDoTipo(t);
                        int cotaTipo = PreviewDensidadeAcessorio.CotaPorDensidade(totalTipo, pct);
                        comTag += cotaTipo;
                        if (_lblContaTipo[t] != null)
                            _lblContaTipo[t].Text = cotaTipo + " de " + totalTipo + " com tag";
                    }
                // With a real bitmap only the percentage is shown, for example "40%". Otherwise
                // the text carries counts, such as "40%: 6 de 15 ...".
                if (_lblResumoDensidade != null)
                    _lblResumoDensidade.Text = _previewDensidadeEhImagem
                        ? pct + "%"
                        : pct + "%: " + comTag + " de " + total + " acessórios deste exemplo recebem tag";
            }
            catch (Exception)
            {
                // Any failure hides the image and shows the warning panel; the legend and labels
                // are left as they were.
                _imgPreviewDensidade.Visibility = Visibility.Collapsed;
                if (_avisoPreviewDensidade != null)
                    _avisoPreviewDensidade.Visibility = Visibility.Visible;
            }
        }

        private void _AplicarTemaEscuroDensidade(Grid _rootGrid)
        {
            TemaEscuroCartoes.Aplicar(_rootGrid);
        }

        /// <summary>
        /// Valor de fábrica da DENSIDADE (poluição): lido do PadraoFabrica (chave
        /// "poluicao_acessorio"), com fallback 50%, limitado a 0–100.
        /// </summary>
        internal static int DensidadeAcessorioDeFabrica()
        {
            // A missing factory value gives 50, and any stored value is clamped to 0–100.
            return Math.Max(0, Math.Min(
                100,
                PadraoFabrica.ValorInt("poluicao_acessorio", 50)));
        }

        /// <summary>
        /// Restaura a DENSIDADE de fábrica no slider e na prévia. NÃO grava.
        /// </summary>
        internal void _RestaurarDensidadeDeFabrica()
        {
            int pct = DensidadeAcessorioDeFabrica();
            // The field is set first, so the factory value is kept even when the slider is not
            // built yet.
            _poluicaoVisual = pct;
            try
            {
                if (_sliderPoluicao != null)
                {
                    _sliderPoluicao.Value = pct;
                    // The value is read back from the slider, because the slider may coerce it
                    // into its own range; rounding turns it back into a whole percentage.
                    _poluicaoVisual = (int)Math.Round(_sliderPoluicao.Value);
                    _AtualizarBadgePoluicao();
                    _AtualizarPreviewDensidade();
                }
            }
            catch { }
        }

        public string NomeParteRestaurar { get { return "Tag de Acessórios"; } }

        /// <summary>
        /// Reports false without the sigla panel, yet RestaurarParte still has a path for that
        /// case.
        /// </summary>
        public bool PodeRestaurarParte { get { return _painelSiglas != null; } }

        public string TextoRestaurarParte
        {
            // Without the sigla panel the restore text is empty.
            get { return _painelSiglas != null ? _painelSiglas.TextoRestaurarSecao() : ""; }
        }

        public void RestaurarParte()
        {
            // With the panel, the panel restores the whole section. Without it, the default family
            // is restored first and then the factory density.
            if (_painelSiglas != null)
                _painelSiglas.RestaurarSecao();
            else
            {
                _RestaurarFamiliaPadrao();
                _RestaurarDensidadeDeFabrica();
            }
        }
    }
}
