using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Artemis.FrontEnd.Familias.Actions
{
    /// <summary>
    /// Prévia no tubo em duas camadas do mesmo tamanho: a base (tubo e vista, sem a tag) e a tag
    /// sozinha. O afastamento da tag desloca só a camada da tag, ao longo da perpendicular ao tubo
    /// (PerpX, PerpY: pixels da camada por mm de afastamento).
    /// </summary>
    public sealed class CamadasTubo
    {
        public BitmapSource Base;
        public BitmapSource Tag;
        public double PerpX;
        public double PerpY;
        public double Largura { get { return Base != null ? Base.PixelWidth : 0; } }

        /// <summary>O deslocamento (pixels da camada) da tag para o afastamento em mm.</summary>
        public static void Deslocamento(double offsetMm, double perpX, double perpY, out double dx, out double dy)
        {
            dx = offsetMm * perpX;
            dy = offsetMm * perpY;
        }

        public static ImageSource ComporBase(CamadasTubo c)
        {
            return c != null ? c.Base : null;
        }

        /// <summary>Base e tag numa imagem só, a tag deslocada pelo afastamento.</summary>
        public static ImageSource Compor(CamadasTubo c, double offsetMm)
        {
            if (c == null || c.Base == null) return null;
            if (c.Tag == null) return c.Base;
            double dx, dy;
            Deslocamento(offsetMm, c.PerpX, c.PerpY, out dx, out dy);
            var grupo = new DrawingGroup();
            var area = new Rect(0, 0, c.Base.PixelWidth, c.Base.PixelHeight);
            grupo.Children.Add(new ImageDrawing(c.Base, area));
            grupo.Children.Add(new ImageDrawing(c.Tag, new Rect(dx, dy, area.Width, area.Height)));
            grupo.ClipGeometry = new RectangleGeometry(area);
            var img = new DrawingImage(grupo);
            img.Freeze();
            return img;
        }
    }
}
