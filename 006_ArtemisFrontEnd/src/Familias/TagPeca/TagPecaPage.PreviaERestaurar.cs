/*
 * Draws the standard hydrosanitary part tag as a frozen WPF vector image and shows it as the
 * embedded preview for the standard family. It also lets this page act as a restorable part,
 * restoring factory state on request. DesenharTagPeca stacks shapes and three texts into one
 * DrawingGroup, and each text is centred on its ink through _Texto. When a siglas panel exists,
 * restoring is delegated to it; otherwise the family, the conditions and the piece density are
 * restored in that order.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Artemis.FrontEnd.Preferencias;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.TagPeca;

public partial class TagPecaPage : ITagPage, IPaginaReaproveitavel, IParteRestauravel
{
    // Renderiza a TAG PADRÃO como VETOR (DrawingImage), a partir de sigla/metragens.
    internal static System.Windows.Media.DrawingImage DesenharTagPeca(string sigla, string diametro, string altura)
    {
        // Both brushes are frozen up front because every drawing below shares them, and the whole
        // group is frozen at the end.
        System.Windows.Media.SolidColorBrush lara = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 128, 64));
        lara.Freeze();
        System.Windows.Media.SolidColorBrush grafite = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(73, 73, 73));
        grafite.Freeze();

        // Children paint in the order they are added, so the transparent frame goes first and the
        // texts go last, on top.
        System.Windows.Media.DrawingGroup corpo = new System.Windows.Media.DrawingGroup();
        // Recorte transparente do próprio tamanho do desenho: o DrawingImage da tag passa a medir
        // exatamente 12,071 x 6,0618.
        corpo.Children.Add(new System.Windows.Media.GeometryDrawing(
            System.Windows.Media.Brushes.Transparent, null,
            new System.Windows.Media.RectangleGeometry(new Rect(-6.0355, -3.0309, 12.0710, 6.0618))));

        // CARTUCHO de cor: cartela EvenOdd de 2 retângulos —
        // o retângulo externo com cantos arredondados (raio 1,3) e, vazado, o interno (raio 1,0).
        System.Windows.Media.GeometryGroup cartucho = new System.Windows.Media.GeometryGroup();
        cartucho.FillRule = System.Windows.Media.FillRule.EvenOdd;
        // The outer ring spans y from -2.6809 to 0.8133 (3.4942 tall), so its bottom edge meets
        // the top of the grey band at 0.8133. With the frame at ±6.0355 by ±3.0309, this leaves a
        // 0.35 margin on every side.
        cartucho.Children.Add(new System.Windows.Media.RectangleGeometry(new Rect(-5.6855, -2.6809, 11.3710, 3.4942), 1.3, 1.3));
        cartucho.Children.Add(new System.Windows.Media.RectangleGeometry(new Rect(-5.3855, -2.3809, 10.7710, 2.8942), 1.0, 1.0));
        corpo.Children.Add(new System.Windows.Media.GeometryDrawing(lara, null, cartucho));

        // CORPO DA TAG (grafite): faixa de 0,1 de espessura com cantos arredondados.
        System.Windows.Media.PathFigure corpoCinza = new System.Windows.Media.PathFigure();
        // One closed figure traces the outer edge of the band (radius-1 corners, counterclockwise)
        // and then comes back along the inner edge 0.1 further in (radius-0.9 corners, clockwise).
        // The filled area is therefore only the thin U-shaped strip, so no hole geometry is
        // needed.
        corpoCinza.StartPoint = new System.Windows.Point(-5.3047, 0.8133);
        corpoCinza.IsClosed = true;
        corpoCinza.IsFilled = true;
        corpoCinza.Segments.Add(new System.Windows.Media.LineSegment(new System.Windows.Point(-5.3047, 1.6809), true));
        corpoCinza.Segments.Add(new System.Windows.Media.ArcSegment(new System.Windows.Point(-4.3047, 2.6809), new System.Windows.Size(1.0, 1.0), 0d, false, System.Windows.Media.SweepDirection.Counterclockwise, true));
        corpoCinza.Segments.Add(new System.Windows.Media.LineSegment(new System.Windows.Point(4.3047, 2.6809), true));
        corpoCinza.Segments.Add(new System.Windows.Media.ArcSegment(new System.Windows.Point(5.3047, 1.6809), new System.Windows.Size(1.0, 1.0), 0d, false, System.Windows.Media.SweepDirection.Counterclockwise, true));
        corpoCinza.Segments.Add(new System.Windows.Media.LineSegment(new System.Windows.Point(5.3047, 0.8133), true));
        corpoCinza.Segments.Add(new System.Windows.Media.LineSegment(new System.Windows.Point(5.2047, 0.8133), true));
        corpoCinza.Segments.Add(new System.Windows.Media.LineSegment(new System.Windows.Point(5.2047, 1.6809), true));
        corpoCinza.Segments.Add(new System.Windows.Media.ArcSegment(new System.Windows.Point(4.3047, 2.5809), new System.Windows.Size(0.9, 0.9), 0d, false, System.Windows.Media.SweepDirection.Clockwise, true));
        corpoCinza.Segments.Add(new System.Windows.Media.LineSegment(new System.Windows.Point(-4.3047, 2.5809), true));
        corpoCinza.Segments.Add(new System.Windows.Media.ArcSegment(new System.Windows.Point(-5.2047, 1.6809), new System.Windows.Size(0.9, 0.9), 0d, false, System.Windows.Media.SweepDirection.Clockwise, true));
        corpoCinza.Segments.Add(new System.Windows.Media.LineSegment(new System.Windows.Point(-5.2047, 0.8133), true));
        System.Windows.Media.PathGeometry corpoTotal = new System.Windows.Media.PathGeometry();
        corpoTotal.Figures.Add(corpoCinza);
        corpo.Children.Add(new System.Windows.Media.GeometryDrawing(grafite, null, corpoTotal));

        // LINHA DE CENTRO: espessura 0,1, pontas retas.
        System.Windows.Media.Pen centro = new System.Windows.Media.Pen(grafite, 0.1);
        centro.StartLineCap = System.Windows.Media.PenLineCap.Flat;
        centro.EndLineCap = System.Windows.Media.PenLineCap.Flat;
        centro.Freeze();
        // This vertical rule splits the lower band between the diameter text on the left (x
        // -2.5113) and the height text on the right (x 2.7723).
        corpo.Children.Add(new System.Windows.Media.GeometryDrawing(null, centro,
            new System.Windows.Media.LineGeometry(new System.Windows.Point(0d, 1.0696), new System.Windows.Point(0d, 2.4199))));

        // Textos: sigla em negrito (2,96); diâmetro e altura (1,48), centrados nos pontos dados.
        corpo.Children.Add(_Texto(sigla, 2.96, true, new System.Windows.Point(0.1575, -0.934), grafite));
        corpo.Children.Add(_Texto(diametro, 1.48, false, new System.Windows.Point(-2.5113, 1.745), grafite));
        corpo.Children.Add(_Texto(altura, 1.48, false, new System.Windows.Point(2.7723, 1.745), grafite));
        // Freezing the group and then the image makes the returned DrawingImage immutable, so it
        // can be shared and used from any thread.
        corpo.Freeze();

        System.Windows.Media.DrawingImage resultado = new System.Windows.Media.DrawingImage(corpo);
        resultado.Freeze();
        return resultado;
    }

    // Texto vetorial centrado pela tinta: a geometria do texto é deslocada para que o centro
    // do seu contorno caia em "centroDaTinta".
    internal static System.Windows.Media.GeometryDrawing _Texto(string texto, double em, bool negrito, System.Windows.Point centroDaTinta, System.Windows.Media.Brush cor)
    {
        // Bahnschrift, com Segoe UI como alternativa.
        System.Windows.Media.Typeface face = new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily("Bahnschrift, Segoe UI"), System.Windows.FontStyles.Normal, negrito ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal);
        // A null text is drawn as empty. Pixels-per-dip is fixed at 1 because the output is
        // geometry, not a bitmap, and the size em is in the same units as the drawing.
        System.Windows.Media.FormattedText fmt = new System.Windows.Media.FormattedText(texto ?? "", System.Globalization.CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, face, em, cor, 1d);
        System.Windows.Media.Geometry geo = fmt.BuildGeometry(new System.Windows.Point(0, 0));
        System.Windows.Rect t = geo.Bounds;
        // Empty or whitespace text has no ink, so its bounds are empty. An empty geometry is
        // returned so the caller can still add a child without a NaN offset.
        if (t.IsEmpty)
        {
            return new System.Windows.Media.GeometryDrawing(cor, null, System.Windows.Media.Geometry.Empty);
        }
        // The offset moves the ink's bounding-box centre onto the target point. For example, if
        // the bounds are X 0.1 and width 4 (centre 2.1) and the target x is -2.5113, the shift is
        // -4.6113.
        geo.Transform = new System.Windows.Media.TranslateTransform(centroDaTinta.X - (t.X + t.Width / 2.0), centroDaTinta.Y - (t.Y + t.Height / 2.0));
        return new System.Windows.Media.GeometryDrawing(cor, null, geo);
    }

    // Prévia vetorial da tag padrão
    private bool _MostrarPreviaEmbutida()
    {
        // A false return leaves the preview unchanged; this happens when there is no image
        // control, no selected family, a family other than the standard tag, or no drawing.
        if (_imgPreview == null || _famSelecionada == null) return false;
        if (!EhTagPecaRaltaTix(_famSelecionada.Nome)) return false;
        System.Windows.Media.DrawingImage dv = PreviaTagPecaRaltaTix();
        if (dv == null) return false;
        // Both is needed because the natural size of the vector is only about 12 by 6 units, so
        // the control must be allowed to scale it up as well as down.
        _imgPreview.StretchDirection = StretchDirection.Both;
        _imgPreview.Source = dv;
        DiagAba.Linha("   TagPeca: previa VETORIAL da tag padrao (sem EditFamily/ExportImage)");
        return true;
    }

    public string NomeParteRestaurar
    {
        get { return "Tag de Peça Hidrossanitária"; }
    }

    public bool PodeRestaurarParte
    {
        // Restoring is offered only when a siglas panel is present, even though RestaurarParte
        // also has a path for when it is absent.
        get { return _painelSiglas != null; }
    }

    public string TextoRestaurarParte
    {
        get { return _painelSiglas != null ? _painelSiglas.TextoRestaurarSecao() : ""; }
    }

    public void RestaurarParte()
    {
        // With a panel, the panel alone restores its section and the three steps below are
        // skipped.
        if (_painelSiglas != null) { _painelSiglas.RestaurarSecao(); return; }
        _RestaurarFamiliaPadrao();
        _RestaurarCondicoesDeFabrica();
        _RestaurarDensidadeDeFabrica();
    }

    internal static int DensidadePecaDeFabrica()
    {
        // The stored value is clamped to the range 0 to DENSIDADE_PECA_PADRAO. A stored -3 becomes
        // 0, and anything above the constant becomes the constant.
        int v = PadraoFabrica.ValorInt("poluicao_peca", DENSIDADE_PECA_PADRAO);
        return Math.Max(0, Math.Min(DENSIDADE_PECA_PADRAO, v));
    }
    internal void _RestaurarDensidadeDeFabrica()
    {
        int vf = DensidadePecaDeFabrica();
        _densidadePecaLida = vf;
        _densidadePeca = vf;
        // After the slider is set, the current density is read back from it, rounded, because the
        // slider may hold a different value than the one assigned. Exceptions from this slider
        // step are caught and ignored.
        try { if (_sliderDensidadePeca != null) { _sliderDensidadePeca.Value = vf; _densidadePeca = (int)Math.Round(_sliderDensidadePeca.Value); _AtualizarDensidadePeca(); } }
        catch { }
    }

    // Palette colors and frozen brushes.
    private static readonly System.Windows.Media.SolidColorBrush _BrAmbarEscuro = _CongelarBr(System.Windows.Media.Color.FromRgb(200, 120, 32));
    /// <summary>
    /// These brushes are static readonly, so they are built once and shared by every instance of
    /// the page.
    /// </summary>
    private static readonly System.Windows.Media.SolidColorBrush _BrAmbarClaro = _CongelarBr(System.Windows.Media.Color.FromRgb(163, 95, 16));
}
