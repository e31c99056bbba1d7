using System;
using System.Collections.Generic;
using System.Linq;

// Dados em colunas do motor de paredes: cada campo e um vetor com uma entrada por item (N itens).
namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes
{
    // Geometria do DWG: segmentos (S*), arcos (A*) e lacos de hachura (H*; o laco i vai de HOff[i] a HOff[i+1]).
    internal sealed class Geo
    {
        public int? InsUnits;
        public List<string> Layers = new List<string>();
        public double[] SX0 = new double[0], SY0 = new double[0], SX1 = new double[0], SY1 = new double[0], SLay = new double[0], SWid = new double[0];
        public double[] AX = new double[0], AY = new double[0], AR = new double[0], AA0 = new double[0], AA1 = new double[0], ALay = new double[0];
        public double[] HX = new double[0], HY = new double[0];
        public int[] HOff = new int[] { 0 };
        public double[][] HInfo = new double[0][];
        public int NS => SX0.Length;
        public int NA => AX.Length;
        public int NLoops => HInfo.Length;

        public Geo Copia() => new Geo
        {
            InsUnits = InsUnits, Layers = new List<string>(Layers),
            SX0 = (double[])SX0.Clone(), SY0 = (double[])SY0.Clone(), SX1 = (double[])SX1.Clone(), SY1 = (double[])SY1.Clone(),
            SLay = (double[])SLay.Clone(), SWid = (double[])SWid.Clone(),
            AX = (double[])AX.Clone(), AY = (double[])AY.Clone(), AR = (double[])AR.Clone(),
            AA0 = (double[])AA0.Clone(), AA1 = (double[])AA1.Clone(), ALay = (double[])ALay.Clone(),
            HX = (double[])HX.Clone(), HY = (double[])HY.Clone(), HOff = (int[])HOff.Clone(), HInfo = HInfo.Select(h => (double[])h?.Clone()).ToArray(),
        };
    }

    // Linhas fundidas: extremos, camada, comprimento, angulo e distancia a origem (forma normal).
    internal sealed class Lin
    {
        public int N;
        public double[] X0, Y0, X1, Y1, Lay, Len, Th, Rho;
        public static Lin Vazia() => new Lin { X0 = new double[0], Y0 = new double[0], X1 = new double[0], Y1 = new double[0], Lay = new double[0], Len = new double[0], Th = new double[0], Rho = new double[0] };
    }

    // Pares de linhas paralelas candidatos a parede: linhas I e J, distancia D, trecho comum [Tlo, Thi] no eixo.
    internal sealed class Pares
    {
        public int N;
        public int[] I, J;
        public double[] D, Ri, Rj, Th, Thi, Tlo;
    }

    // Atributos de cada par: linha de baixo/de cima, sobreposicao, cobertura, linhas entre e fora, hachura, mesma camada.
    internal sealed class Feat
    {
        public int[] Lo, Up, Extra, ExtraOut;
        public double[] Ov, Cov, D;
        public bool[] Hatok, Same;
    }

    // Tiras de parede: faces A e B, eixo, espessura, e os vaos achados (portas, janelas, vaos livres).
    internal sealed class Tiras
    {
        public int N;
        public double[] FA0x, FA0y, FA1x, FA1y, FB0x, FB0y, FB1x, FB1y;
        public double[] A0x, A0y, A1x, A1y, D, Length, Theta, Cov;
        public double[] Fd, FMa0x, FMa0y, FMple, FTheta;
        public int[] Lo, Up, Extra, ExtraOut;
        public bool[] Hat;
        public double Kap;
        public List<double[]> DoorSpans = new List<double[]>(), WinSpans = new List<double[]>(), VaoSpans = new List<double[]>();

        // Indices onde a mascara e verdadeira.
        public static List<int> Mascara(bool[] m)
        {
            var r = new List<int>();
            for (int i = 0; i < m.Length; i++) if (m[i]) r.Add(i);
            return r;
        }

        // Subconjunto das tiras nos indices dados, na ordem dada; os vaos e Kap seguem iguais.
        public Tiras Sub(IList<int> idx)
        {
            T[] P<T>(T[] a) => a == null ? null : idx.Select(i => a[i]).ToArray();
            return new Tiras
            {
                N = idx.Count,
                FA0x = P(FA0x), FA0y = P(FA0y), FA1x = P(FA1x), FA1y = P(FA1y), FB0x = P(FB0x), FB0y = P(FB0y), FB1x = P(FB1x), FB1y = P(FB1y),
                A0x = P(A0x), A0y = P(A0y), A1x = P(A1x), A1y = P(A1y), D = P(D), Length = P(Length), Theta = P(Theta), Cov = P(Cov),
                Fd = P(Fd), FMa0x = P(FMa0x), FMa0y = P(FMa0y), FMple = P(FMple), FTheta = P(FTheta),
                Lo = P(Lo), Up = P(Up), Extra = P(Extra), ExtraOut = P(ExtraOut), Hat = P(Hat),
                Kap = Kap, DoorSpans = DoorSpans, WinSpans = WinSpans, VaoSpans = VaoSpans,
            };
        }
    }

    // Amostragem dos eixos: pontos a cada step ao longo de cada segmento, com os dois extremos; dono = indice do segmento.
    internal static class Amostra
    {
        public static void Eixos(double[] x0, double[] y0, double[] x1, double[] y1, IList<int> idx, double step,
            out double[] px, out double[] py, out int[] dono)
        {
            var l = new double[x0.Length];
            foreach (int i in idx) l[i] = Math.Sqrt((x1[i] - x0[i]) * (x1[i] - x0[i]) + (y1[i] - y0[i]) * (y1[i] - y0[i]));
            _Amostra(x0, y0, x1, y1, idx, l, step, out px, out py, out dono);
        }

        public static void EixosL(double[] x0, double[] y0, double[] x1, double[] y1, double[] l, double step,
            out double[] px, out double[] py, out int[] dono)
            => _Amostra(x0, y0, x1, y1, Enumerable.Range(0, x0.Length).ToList(), l, step, out px, out py, out dono);

        private static void _Amostra(double[] x0, double[] y0, double[] x1, double[] y1, IList<int> idx, double[] l, double step,
            out double[] px, out double[] py, out int[] dono)
        {
            var ax = new List<double>(); var ay = new List<double>(); var ao = new List<int>();
            foreach (int i in idx)
            {
                int k = Math.Max(1, (int)Math.Ceiling(l[i] / step));
                for (int j = 0; j <= k; j++)
                {
                    double t = (double)j / k;
                    ax.Add(x0[i] + t * (x1[i] - x0[i])); ay.Add(y0[i] + t * (y1[i] - y0[i])); ao.Add(i);
                }
            }
            px = ax.ToArray(); py = ay.ToArray(); dono = ao.ToArray();
        }
    }
}
