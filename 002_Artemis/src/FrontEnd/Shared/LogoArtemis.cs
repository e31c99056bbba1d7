using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>O logo do plugin nas janelas; o pacote não traz a arte: é um quadrado em branco (transparente).</summary>
    public static class LogoArtemis
    {
        private static ImageSource _icone;

        public static ImageSource Icone
        {
            get
            {
                if (_icone != null) return _icone;
                var bmp = BitmapSource.Create(32, 32, 96, 96, PixelFormats.Bgra32, null, new byte[32 * 32 * 4], 32 * 4);
                bmp.Freeze();
                return _icone = bmp;
            }
        }
    }
}
