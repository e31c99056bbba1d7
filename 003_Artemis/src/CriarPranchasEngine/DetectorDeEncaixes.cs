using System.Collections.Generic;

namespace CriarPranchasEngine
{
    /// <summary>
    /// As linhas de encaixe da folha lidas da IMAGEM dela (BGRA32): os traços escuros retos,
    /// horizontais e verticais, de pelo menos 1/10 da folha, em mm a partir do canto de baixo-esquerda.
    /// </summary>
    public static class DetectorDeEncaixes
    {
        const int ESCURO = 96;   // soma média do RGB abaixo disso é traço

        public static EncaixesDaFolha Detectar(byte[] px, int pw, int ph, int stride, double folhaWMm, double folhaHMm, long tipoCarimboId)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var r = new EncaixesDaFolha { TipoCarimboId = tipoCarimboId };
            if (px == null || pw <= 0 || ph <= 0 || folhaWMm <= 0 || folhaHMm <= 0) return r;
            bool Escuro(int x, int y) { int i = y * stride + x * 4; return px[i + 3] > 0 && (px[i] + px[i + 1] + px[i + 2]) / 3 < ESCURO; }
            double mx = folhaWMm / pw, my = folhaHMm / ph;
            int minH = pw / 10, minV = ph / 10;
            // Linhas horizontais: as corridas escuras de cada fileira; fileiras vizinhas com a mesma corrida são o mesmo traço.
            var vistas = new HashSet<string>();
            for (int y = 0; y < ph; y++)
                for (int x = 0; x < pw; )
                {
                    if (!Escuro(x, y)) { x++; continue; }
                    int x0 = x; while (x < pw && Escuro(x, y)) x++;
                    if (x - x0 >= minH && vistas.Add("h" + (y / 3) + ":" + (x0 / 3)))
                        _Por(r, x0 * mx, folhaHMm - y * my, x * mx, folhaHMm - y * my);
                }
            for (int x = 0; x < pw; x++)
                for (int y = 0; y < ph; )
                {
                    if (!Escuro(x, y)) { y++; continue; }
                    int y0 = y; while (y < ph && Escuro(x, y)) y++;
                    if (y - y0 >= minV && vistas.Add("v" + (x / 3) + ":" + (y0 / 3)))
                        _Por(r, x * mx, folhaHMm - y0 * my, x * mx, folhaHMm - y * my);
                }
            r.Ms = sw.ElapsedMilliseconds;
            return r;
        }

        static void _Por(EncaixesDaFolha r, double x0, double y0, double x1, double y1)
            => r.Linhas.Add(new LinhaDeEncaixe { Indice = r.Linhas.Count, Origem = "imagem", X0 = x0, Y0 = y0, X1 = x1, Y1 = y1 });
    }
}
