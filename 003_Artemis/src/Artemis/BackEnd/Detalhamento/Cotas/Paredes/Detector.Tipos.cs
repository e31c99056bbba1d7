/*
 * Holds the engine's data types. PW is a wall candidate, Conf the quality verdict, RegOut a region
 * summary and Res the full output that DetectorParedes converts. Arcos holds the arcs rescaled
 * into a local frame, and Ctx caches a segment index for the current geometry.
 */
namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes;

// Tipos do detector de paredes.

internal sealed class PW
{
    public int Id, Regiao, LinhasDeFace;
    public double EspessuraM, ComprimentoM, AcabamentoM, Confianca, Escore;
    public System.Collections.Generic.List<string> Camadas = new();
    public string Tipo = "parede", Subtipo = "";
    public double[] Eixo, FaceA, FaceB, FaceNucA, FaceNucB, FaceExtA, FaceExtB;
    public bool SementeLimpa, Curva, Curto, Divisa, V21a;
    public EvidenciaV5 Evid;
    public double? EscalaV19d;

    public PW Copia()
    {
        // Copia deep-copies the layer list and the seven arrays; MemberwiseClone copies the rest,
        // so the Evid object is shared between original and copy.
        static double[] C(double[] b) => b == null ? null : (double[])b.Clone();
        var c = (PW)MemberwiseClone();
        c.Camadas = new System.Collections.Generic.List<string>(Camadas);
        c.Eixo = C(Eixo); c.FaceA = C(FaceA); c.FaceB = C(FaceB);
        c.FaceNucA = C(FaceNucA); c.FaceNucB = C(FaceNucB);
        c.FaceExtA = C(FaceExtA); c.FaceExtB = C(FaceExtB);
        return c;
    }
}

internal sealed class Conf
{
    public string Status = "OK";
    public double Nota;
    public System.Collections.Generic.List<string> Motivos = new();
    public int ArcosPortaPlantas, Apoiados;
    public int Paredes, Plantas, PlantasConfirmadas;
    public double? Cobertura;
    public double ComprimentoTotal;
}

internal sealed class RegOut
{
    public int Id, Paredes, PortasAncoradas, ArcosNaRegiao, Vaos;
    public string Tipo, Motivo;
    public double ComprimentoM, NotaPlanta, Aberturas;
    public double[] BboxM;
    public double? EscalaV19d;
}

internal sealed class Res
{
    public string UnidadeNome; public bool TemUnidade;
    public double Escala = 1.0;
    public System.Collections.Generic.List<double[]> Espessuras = new();
    public Conf Conf = new();
    public System.Collections.Generic.List<PW> Paredes = new();
    public System.Collections.Generic.List<int> Firmes = new();
    public System.Collections.Generic.List<RegOut> Regioes = new();
    public System.Collections.Generic.List<string> Log = new();
    public string V19a, V19b, V19d, V20a, V21a, Costura;
    public bool V19dAplicado, V20aAplicado;
}

internal sealed class Arcos
{
    public int N;
    public double[] X, Y, R, A0, A1;
    /// <summary>
    /// Centres are shifted by (ox, oy) and then multiplied by sc, and radii are multiplied by sc;
    /// angles are cloned unchanged. With sc 0.001 and ox 1000, a centre at x 1500 becomes 0.5.
    /// </summary>
    public static Arcos De(Geo G, double sc, double ox, double oy)
    {
        int n = G.NA;
        var a = new Arcos { N = n, X = new double[n], Y = new double[n], R = new double[n],
            A0 = (double[])G.AA0.Clone(), A1 = (double[])G.AA1.Clone() };
        for (int i = 0; i < n; i++)
        {
            a.X[i] = (G.AX[i] - ox) * sc; a.Y[i] = (G.AY[i] - oy) * sc; a.R[i] = G.AR[i] * sc;
        }
        return a;
    }
}

/// <summary>Cache de um indice por geometria (trocado quando a geometria muda).</summary>
internal sealed class Ctx
{
    private readonly System.Collections.Generic.Dictionary<Lin, IndiceSeg> cache = new();
    public IndiceSeg IndiceDe(Lin M)
    {
        // nunca serve indice de outra geometria
        if (cache.TryGetValue(M, out var idx))
        {
            return idx;
        }
        // A miss clears the cache before storing, so at most one index is held at a time.
        cache.Clear();
        cache[M] = idx = new IndiceSeg(M);
        return idx;
    }
}
