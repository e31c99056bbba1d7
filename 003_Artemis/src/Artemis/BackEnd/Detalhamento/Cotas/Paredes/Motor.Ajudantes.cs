using System;
using System.Collections.Generic;

namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes;

/// <summary>Uniao de conjuntos (union-find) com compressao de caminho: componentes ligadas por Une(a, b).</summary>
internal sealed class UniaoDeConjuntos
{
    private readonly int[] _pai;

    public UniaoDeConjuntos(int n)
    {
        _pai = new int[n];
        for (int i = 0; i < n; i++) _pai[i] = i;
    }

    private int _Raiz(int a)
    {
        while (_pai[a] != a) { _pai[a] = _pai[_pai[a]]; a = _pai[a]; }
        return a;
    }

    public void Une(int a, int b)
    {
        int ra = _Raiz(a), rb = _Raiz(b);
        if (ra != rb) _pai[Math.Max(ra, rb)] = Math.Min(ra, rb);
    }

    /// <summary>O rotulo 0..nComp-1 de cada elemento, na ordem em que as componentes aparecem.</summary>
    public int[] Rotulos(out int nComp)
    {
        var rot = new int[_pai.Length];
        var deRaiz = new Dictionary<int, int>();
        for (int i = 0; i < _pai.Length; i++)
        {
            int r = _Raiz(i);
            if (!deRaiz.TryGetValue(r, out int g)) deRaiz[r] = g = deRaiz.Count;
            rot[i] = g;
        }
        nComp = deRaiz.Count;
        return rot;
    }
}

internal static partial class Motor
{
    /// <summary>Coordenada de saida: metro com 3 casas (mm), como as demais faces e eixos.</summary>
    private static double Arredonda(double x) => Np.PyRound(x, 3);

    /// <summary>O trecho (ti..tj, no eixo da parede ai) da linha de face f, com as coordenadas arredondadas.</summary>
    private static double[] PCord(double[] f, List<double[]> ax, double[][] U, int ai, double ti, double tj)
    {
        double tf = (ax[ai][0] - f[0]) * U[ai][0] + (ax[ai][1] - f[1]) * U[ai][1];
        return new[] { Arredonda(f[0] + U[ai][0] * (tf + ti)), Arredonda(f[1] + U[ai][1] * (tf + ti)),
                       Arredonda(f[0] + U[ai][0] * (tf + tj)), Arredonda(f[1] + U[ai][1] * (tf + tj)) };
    }

    /// <summary>Pontos da face (x0, y0, x1, y1) a cada passo, pontas incluidas.</summary>
    private static void FaceAmostradaPonts(double[] face, List<double> xs, List<double> ys, double passo)
    {
        if (face == null || face.Length < 4) return;
        double dx = face[2] - face[0], dy = face[3] - face[1];
        int n = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(dx * dx + dy * dy) / passo));
        for (int i = 0; i <= n; i++) { xs.Add(face[0] + dx * i / n); ys.Add(face[1] + dy * i / n); }
    }
}
