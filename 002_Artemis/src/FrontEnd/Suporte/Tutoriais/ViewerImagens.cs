using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;

namespace Artemis.FrontEnd.Suporte.Tutoriais
{
    /// <summary>As fotos do visor, decodificadas uma vez por caminho e congeladas.</summary>
    public class ViewerImagens
    {
        private readonly Dictionary<string, BitmapSource> _cache = new Dictionary<string, BitmapSource>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Quantas fotos foram de fato decodificadas (as do cache não contam).</summary>
        public int Decodificadas { get; private set; }

        public BitmapSource Carregar(string caminho)
        {
            if (_cache.TryGetValue(caminho, out BitmapSource b)) return b;
            // OnLoad lê o arquivo inteiro agora, e o arquivo não fica preso enquanto o visor está aberto.
            var bmp = new BitmapImage();
            using (var fs = File.OpenRead(caminho))
            {
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = fs;
                bmp.EndInit();
            }
            bmp.Freeze();
            Decodificadas++;
            return _cache[caminho] = bmp;
        }
    }
}
