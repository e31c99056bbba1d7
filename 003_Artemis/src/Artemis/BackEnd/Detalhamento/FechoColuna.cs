using System;
using System.Collections.Generic;

namespace Artemis.BackEnd.Detalhamento;

/// <summary>um tubo leve (SEM tocar na API do Revit)</summary>
public sealed class TuboLeve
{
    public long Id;
    public double X, Y, ZBase, ZTopo, RaioFt;
}

/// <sumario>a regra do FECHO de prumada: liga geometrica + BFS</sumario>
public static class FechoColuna
{
    /// <sumario>a liga da prumada por GEOMETRIA: mesmo eixo XY (folga = maior entre a tolerancia e os
    /// raios dos DOIS) E faixas verticais que se tocam/sobrepoem com folga de gapZFt</sumario>
    public static bool GeometriaLiga(double ax, double ay, double azb, double azt, double ar,
        double bx, double by, double bzb, double bzt, double br, double tolEixoMinFt, double gapZFt)
    {
        // Same XY and Z test as MesmaPrumada, but no system, family or radius check.
        double tolEixo = Math.Max(tolEixoMinFt, Math.Max(ar, br));
        if (Math.Abs(ax - bx) > tolEixo || Math.Abs(ay - by) > tolEixo) return false;
        if (!(double.IsNaN(azb) || double.IsNaN(azt) || double.IsNaN(bzb) || double.IsNaN(bzt)))
            if (!(bzb <= azt + gapZFt) || !(bzt >= azb - gapZFt)) return false;
        return true;
    }

    static long Chave(long a, long b) => (a << 32) ^ (b & 0xffffffffL);

    /// <summary>assinatura do conjunto de tubos (quantos + soma das ids + hash multiplicativo)</summary>
    public static string EstadoDeIds(IList<long> ids)
    {
        long soma = 0, hash = 0;
        // XOR of products does not depend on order, so the same set of Ids gives the same
        // signature in any order; repeated Ids cancel in the hash but still add to count and sum.
        foreach (long id in ids) { soma += id; hash ^= unchecked(id * unchecked((long)0x9E3779B97F4A7C15)); }
        return ids.Count + "|" + soma + "|" + hash;
    }

    /// <sumario>ESTOUROU = candidatos ESTRITAMENTE acima do teto percentual de n; o limite exato passa
    /// e n = 0 nunca estoura</sumario>
    public static bool EstourouTeto(int candidatos, int n, int tetoPct)
        => n > 0 && (long)candidatos * 100 > (long)tetoPct * n;

    /// <sumario>os candidatos do fecho: raizes = tubos ativos com nome + os que ligam aos itens da vista,
    /// expandidos por BFS sobre a liga geometrica</sumario>
    public static List<int> Candidatos(IList<TuboLeve> leves, IList<bool> excluido, IList<bool> temNome,
                                      IList<ItemColunaProjeto> daVista, double tolEixoMinFt, double gapZFt)
    {
        int n = leves.Count;
        var visto = new bool[n];
        double cel = tolEixoMinFt;
        // Cell size also covers the radii of view items, since those are tested against grid pipes
        // too.
        for (int i = 0; i < n; i++) if (leves[i].RaioFt > cel) cel = leves[i].RaioFt;
        foreach (var f in daVista) if (f != null && f.RaioFt > cel) cel = f.RaioFt;
        if (!(cel > 1e-9)) cel = 1e-9;
        // grade por celula so dos tubos ATIVOS, nunca O(n²) ingenuo
        var grade = new Dictionary<long, List<int>>();
        for (int i = 0; i < n; i++)
        {
            // Excluded pipes never enter the grid, so they can never become candidates, not even
            // as roots.
            if (excluido[i]) continue;
            long k = Chave((long)Math.Floor(leves[i].X / cel), (long)Math.Floor(leves[i].Y / cel));
            if (!grade.TryGetValue(k, out var lst)) grade[k] = lst = new List<int>();
            lst.Add(i);
        }
        var fila = new Queue<int>();
        // expandir: enfileira todo indice da grade ainda nao visto que liga a este tubo
        Action<double, double, double, double, double> expandir = (x, y, zb, zt, r) =>
        {
            long cx = (long)Math.Floor(x / cel), cy = (long)Math.Floor(y / cel);
            for (long dx = -1; dx <= 1; dx++)
            for (long dy = -1; dy <= 1; dy++)
            {
                if (!grade.TryGetValue(Chave(cx + dx, cy + dy), out var lst)) continue;
                foreach (int j in lst)
                {
                    if (visto[j]) continue;
                    // Tested both ways because the Z test is asymmetric in form; a link in either
                    // direction counts.
                    if (FechoColuna.GeometriaLiga(x, y, zb, zt, r, leves[j].X, leves[j].Y, leves[j].ZBase, leves[j].ZTopo, leves[j].RaioFt, tolEixoMinFt, gapZFt)
                     || FechoColuna.GeometriaLiga(leves[j].X, leves[j].Y, leves[j].ZBase, leves[j].ZTopo, leves[j].RaioFt, x, y, zb, zt, r, tolEixoMinFt, gapZFt))
                    { visto[j] = true; fila.Enqueue(j); }
                }
            }
        };
        // raizes: os tubos ativos com nome
        for (int i = 0; i < n; i++) if (!excluido[i] && temNome[i]) { visto[i] = true; fila.Enqueue(i); }
        // os tubos que ligam aos itens da vista
        foreach (var f in daVista)
            if (f != null) expandir(f.X, f.Y, f.ZBase, f.ZTopo, f.RaioFt);
        while (fila.Count > 0)
        {
            int i = fila.Dequeue();
            expandir(leves[i].X, leves[i].Y, leves[i].ZBase, leves[i].ZTopo, leves[i].RaioFt);
        }
        var saida = new List<int>();
        for (int i = 0; i < n; i++) if (visto[i]) saida.Add(i);
        return saida;
    }
}
