using System;
using System.Collections.Generic;

namespace Artemis.BackEnd.Detalhamento;

/// <summary>regra UNICA da prumada de pes (coluna): ponto + sistema + familia + fase</summary>
public static class PrumadaColuna
{
    /// <summary>
    /// Axis tolerance in millimetres; callers pass tolerances in feet, so a value in mm needs
    /// dividing by 304.8 before use as tolEixoMinFt.
    /// </summary>
    public const double TOL_EIXO_MM = 50.0;
    public const double GAP_Z_MM = 1000.0;
    public const double TOL_RAIO_MM = 1.0;

    /// <summary>mesma prumada: mesmo eixo XY (folga = maior entre a tolerancia e os raios dos dois),
    /// faixas verticais que se tocam com folga de gapZFt, mesmo sistema, familia e raio (e fase, se pedido)</summary>
    public static bool MesmaPrumada(ItemColunaProjeto a, ItemColunaProjeto b, bool usarFase, double tolEixoMinFt, double gapZFt)
    {
        if (a == null || b == null) return false;
        // The XY slack grows with the larger radius, so two wide pipes on the same axis still
        // match when their centres differ by less than that radius.
        double tolEixo = Math.Max(tolEixoMinFt, Math.Max(a.RaioFt, b.RaioFt));
        if (Math.Abs(a.X - b.X) > tolEixo || Math.Abs(a.Y - b.Y) > tolEixo) return false;
        // faixas verticais (ZBase..ZTopo) SEPARADAS por mais que gapZFt NAO formam prumada,
        // mesmo no mesmo eixo XY
        if (!(double.IsNaN(a.ZBase) || double.IsNaN(a.ZTopo) || double.IsNaN(b.ZBase) || double.IsNaN(b.ZTopo)))
            if (!(b.ZBase <= a.ZTopo + gapZFt) || !(b.ZTopo >= a.ZBase - gapZFt)) return false;
        if (!string.Equals(a.Sistema ?? "", b.Sistema ?? "", StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.Equals(a.FamiliaTubo ?? "", b.FamiliaTubo ?? "", StringComparison.OrdinalIgnoreCase)) return false;
        // Radii are compared in feet with a 1 mm window (1/304.8 ft), so pipes of the same nominal
        // size with small rounding differences still match.
        if (!(Math.Abs(a.RaioFt - b.RaioFt) < TOL_RAIO_MM / 304.8)) return false;
        if (usarFase) return string.Equals(a.Fase ?? "", b.Fase ?? "", StringComparison.OrdinalIgnoreCase);
        return true;
    }
    /// <summary>o representante que escreve o nome = o tubo mais alto (empate: Id menor); tubo
    /// condicional so serve se nao sobrar nenhum outro; indices dentro do proprio grupo. fallback=-1.</summary>
    public static int IndiceDoRepresentante(IList<double> topos, IList<long> ids, IList<bool> condicionais)
    {
        int melhor = -1;
        // Second pass runs only when the first found nothing, which happens when every pipe is
        // conditional; an empty group returns -1.
        for (int passada = 0; passada < 2 && melhor < 0; passada++)
        {
            for (int k = 0; k < topos.Count; k++)
            {
                if (passada == 0 && condicionais != null && condicionais[k]) continue;
                // Exact equality on the top is intended: on a tie the smaller Id wins, so the
                // choice does not depend on list order.
                if (melhor < 0 || topos[k] > topos[melhor]
                    || (topos[k] == topos[melhor] && ids[k] < ids[melhor])) melhor = k;
            }
        }
        return melhor;
    }
    /// <summary>Prumada logica = componente conexo dos itens coletados mais as pontes: so entram as
    /// correntes que tem ao menos um item coletado</summary>
    public static List<CorrentePrumada> CorrentesComPontes(IList<ItemColunaProjeto> coletados, IList<ItemColunaProjeto> pontes, bool usarFase, double tolEixoMinFt, double gapZFt)
    {
        var correntes = new List<CorrentePrumada>();
        var universo = new List<ItemColunaProjeto>();
        var naVista = new HashSet<ItemColunaProjeto>();
        // Collected items are added first so a pipe present in both lists counts as collected, not
        // as a bridge.
        if (coletados != null) foreach (var t in coletados) if (t != null) { universo.Add(t); naVista.Add(t); }
        if (pontes != null) foreach (var t in pontes) if (t != null && !naVista.Contains(t)) universo.Add(t);
        foreach (var corrente in Componentes(universo, usarFase, tolEixoMinFt, gapZFt))
        {
            var c = new CorrentePrumada();
            foreach (var t in corrente)
            {
                c.Todos.Add(t);
                if (naVista.Contains(t)) c.Coletados.Add(t);
            }
            // Chains made only of bridges are dropped; bridges matter only when they join
            // collected items.
            if (c.Coletados.Count > 0) correntes.Add(c);
        }
        return correntes;
    }

    /// <summary>Componentes conexos (uniao-busca) por MesmaPrumada - geometria em grade por celula,
    /// nunca O(n^2) ingenuo</summary>
    public static List<List<ItemColunaProjeto>> Componentes(IList<ItemColunaProjeto> l, bool usarFase, double tolEixoMinFt, double gapZFt)
    {
        var comps = new List<List<ItemColunaProjeto>>();
        if (l == null || l.Count == 0) return comps;
        int n = l.Count;

        var pai = new int[n];
        for (int i = 0; i < n; i++) pai[i] = i;
        // Path halving keeps trees short, so repeated finds stay close to constant time.
        int Achar(int i) { while (pai[i] != i) { pai[i] = pai[pai[i]]; i = pai[i]; } return i; }

        // Cell size is at least the largest radius, so any pair MesmaPrumada can accept lies in
        // the same or an adjacent cell and the 3x3 scan misses none.
        double cel = tolEixoMinFt;
        foreach (var it in l) if (it != null && it.RaioFt > cel) cel = it.RaioFt;
        // Guards against zero or negative tolerance, which would divide by zero when computing
        // cell indices.
        if (!(cel > 1e-9)) cel = 1e-9;
        var grade = new Dictionary<long, List<int>>();
        // Packs two cell indices into one key; gy is masked to 32 bits so negative values do not
        // spill into the gx half.
        long Chave(long gx, long gy) => (gx << 32) ^ (gy & 0xFFFFFFFFL);
        for (int k = 0; k < n; k++)
        {
            if (l[k] == null) continue;
            long gx = (long)Math.Floor(l[k].X / cel), gy = (long)Math.Floor(l[k].Y / cel);
            for (long dx = -1; dx <= 1; dx++)
            for (long dy = -1; dy <= 1; dy++)
            {
                if (!grade.TryGetValue(Chave(gx + dx, gy + dy), out var b)) continue;
                foreach (var j in b)
                    if (MesmaPrumada(l[k], l[j], usarFase, tolEixoMinFt, gapZFt))
                    {
                        int rk = Achar(k), rj = Achar(j);
                        // The smaller index always becomes the root, so a group's root is its
                        // first item and groups come out in input order.
                        if (rk != rj) { if (rk < rj) pai[rj] = rk; else pai[rk] = rj; }
                    }
            }
            long ch = Chave(gx, gy);
            if (!grade.TryGetValue(ch, out var bucket)) { bucket = new List<int>(); grade[ch] = bucket; }
            bucket.Add(k);
        }
        var grupos = new Dictionary<int, List<ItemColunaProjeto>>();
        for (int k = 0; k < n; k++)
        {
            if (l[k] == null) continue;
            int r = Achar(k);
            // The group list is added to comps when first seen, so output order follows the first
            // item of each component.
            List<ItemColunaProjeto> g; if (!grupos.TryGetValue(r, out g)) { grupos[r] = g = new List<ItemColunaProjeto>(); comps.Add(g); }
            g.Add(l[k]);
        }
        return comps;
    }
}
