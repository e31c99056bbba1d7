using System;
using System.Collections.Generic;
using System.Linq;

namespace CriarPranchasEngine
{
    /// <summary>
    /// Onde a vista associada (corte, elevação, chamada, dependente) aparece na imagem da vista mãe:
    /// as frações (0..1, y para baixo) dentro do recorte da mãe.
    /// </summary>
    public static class MarcaDeAssociada
    {
        public static MarcaNaImagem Calcular(GeoVista mae, GeoVista filha)
        {
            var m = new MarcaNaImagem { Tipo = TipoMarca.Nenhuma };
            if (mae?.RecorteOrigem == null || mae.RecorteMin == null || mae.RecorteMax == null || filha == null)
            { m.Motivo = "sem a geometria das duas vistas"; return m; }
            if (filha.LinhaA != null && filha.LinhaB != null)
            {
                var a = _Fracao(mae, filha.LinhaA); var b = _Fracao(mae, filha.LinhaB);
                m.Tipo = TipoMarca.Linha; m.X0 = a[0]; m.Y0 = a[1]; m.X1 = b[0]; m.Y1 = b[1];
            }
            else if (filha.Cantos != null && filha.Cantos.Count > 0)
            {
                var fs = filha.Cantos.Select(c => _Fracao(mae, c)).ToList();
                m.Tipo = TipoMarca.Retangulo;
                m.X0 = fs.Min(f => f[0]); m.Y0 = fs.Min(f => f[1]); m.X1 = fs.Max(f => f[0]); m.Y1 = fs.Max(f => f[1]);
            }
            else { m.Motivo = "a associada não tem recorte nem linha"; return m; }
            // Inteira fora da imagem da mãe: não há o que marcar.
            if (Math.Max(m.X0, m.X1) < 0 || Math.Min(m.X0, m.X1) > 1 || Math.Max(m.Y0, m.Y1) < 0 || Math.Min(m.Y0, m.Y1) > 1)
            { m.Tipo = TipoMarca.Nenhuma; m.Motivo = "a associada fica fora do recorte desta vista"; return m; }
            m.OlharX = (m.X0 + m.X1) / 2; m.OlharY = (m.Y0 + m.Y1) / 2;
            return m;
        }

        /// <summary>A imagem tem a proporção do contorno da vista (2% de folga); sem contorno, não há como negar.</summary>
        public static bool AspectoConfere(GeoVista g, int larguraPx, int alturaPx)
        {
            double[] o = g?.Outline;
            if (o == null || larguraPx <= 0 || alturaPx <= 0) return true;
            double w = o[2] - o[0], h = o[3] - o[1];
            if (w <= 0 || h <= 0) return true;
            return Math.Abs(w / h - (double)larguraPx / alturaPx) <= 0.02 * (w / h);
        }

        /// <summary>O recorte da vista dentro do contorno dela, em frações (x0, y0, x1, y1; y para baixo), ou null.</summary>
        public static double[] RecorteNaImagem(GeoVista g)
        {
            if (g == null || !g.TemRecorte || g.Outline == null || g.RecorteMin == null || g.RecorteMax == null || g.Escala <= 0) return null;
            double[] o = g.Outline;
            double w = o[2] - o[0], h = o[3] - o[1];
            if (w <= 0 || h <= 0) return null;
            // O contorno está no papel: o recorte, em unidades do modelo, é dividido pela escala.
            double x0 = (g.RecorteMin[0] / g.Escala - o[0]) / w, x1 = (g.RecorteMax[0] / g.Escala - o[0]) / w;
            double y0 = 1 - (g.RecorteMax[1] / g.Escala - o[1]) / h, y1 = 1 - (g.RecorteMin[1] / g.Escala - o[1]) / h;
            return new[] { _Entre(x0), _Entre(y0), _Entre(x1), _Entre(y1) };
        }

        // o ponto do modelo nas coordenadas do recorte da mãe, em frações da caixa (y para baixo)
        static double[] _Fracao(GeoVista mae, double[] p)
        {
            double[] d = { p[0] - mae.RecorteOrigem[0], p[1] - mae.RecorteOrigem[1], p[2] - mae.RecorteOrigem[2] };
            double lx = d[0] * mae.RecorteX[0] + d[1] * mae.RecorteX[1] + d[2] * mae.RecorteX[2];
            double ly = d[0] * mae.RecorteY[0] + d[1] * mae.RecorteY[1] + d[2] * mae.RecorteY[2];
            double w = mae.RecorteMax[0] - mae.RecorteMin[0], h = mae.RecorteMax[1] - mae.RecorteMin[1];
            return new[] { w > 0 ? (lx - mae.RecorteMin[0]) / w : 0.5, h > 0 ? 1 - (ly - mae.RecorteMin[1]) / h : 0.5 };
        }

        static double _Entre(double v) => Math.Max(0, Math.Min(1, v));
    }
}
