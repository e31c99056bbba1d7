/*
 * Holds a learned tag pattern as public fields and converts it to and from one semicolon-separated
 * key=value line through ParaLinha and DeLinha. The Molde field packs templates keyed by an
 * integer K as "K@value@points" entries joined by '#'. Moldes re-parses that string on every call,
 * so TemMolde, LerMolde, JuntarMoldes, TemLei and GerarPelaLei all read the current text.
 * GerarPelaLei takes the template with the largest K and splits its points into a distance along
 * the tag axis and a distance across it. It then rebuilds K positions from a median or regressed
 * cross distance, side signs picked by Familia and Particao, and a linear step along the axis.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento;

/// <summary>Padrão de tag aprendido.</summary>
public sealed class PadraoTag
{
    public string Id = "", Tipo = "outro", Familia = "", Particao = "", Leader = "",
        Eixo = "N", Chave = "", Balde = "", Estado = "prova", Origem = "motor",
        UltimaVista = "", Data = "", Molde = "";
    public int Ordem;
    public double Afast0H, PassoNW, DyMedH, DyTolH, RaioH;
    public int KMin, KMax;
    public double RhoLo, RhoHi, QRef;
    public int NVal, NUsos;

    /// <summary>
    /// The invariant culture keeps '.' as the decimal separator, so stored numbers parse the same
    /// on any machine.
    /// </summary>
    static readonly CultureInfo InvM = CultureInfo.InvariantCulture;

    /// <summary>
    /// An entry is skipped unless it splits into exactly three '@' parts with a parsable integer
    /// key and number. A repeated key keeps the last entry, and an empty Molde yields an empty
    /// dictionary.
    /// </summary>
    Dictionary<int, KeyValuePair<double, string>> Moldes()
    {
        var d = new Dictionary<int, KeyValuePair<double, string>>();
        if (string.IsNullOrEmpty(Molde)) return d;
        foreach (var item in Molde.Split('#'))
        {
            var partes = item.Split('@');
            if (partes.Length == 3 && int.TryParse(partes[0], NumberStyles.Integer, InvM, out var k) &&
                double.TryParse(partes[1], NumberStyles.Float, InvM, out var av))
                d[k] = new KeyValuePair<double, string>(av, partes[2]);
        }
        return d;
    }
    public bool TemMolde(int k) => Moldes().ContainsKey(k);

    /// <summary>Soma os moldes de outro padrão aos deste: acrescenta os que faltam e troca
    /// os que o outro tem com valor menor.</summary>
    /// <returns>Se houve mudança.</returns>
    public bool JuntarMoldes(string outro)
    {
        var mine = Moldes();
        bool mudou = false;
        // A throwaway instance lets the other string go through the same parser.
        var otherP = new PadraoTag { Molde = outro };
        foreach (var kv in otherP.Moldes())
            if (!mine.TryGetValue(kv.Key, out var atual) || kv.Value.Key < atual.Key - 1e-9)
            { mine[kv.Key] = kv.Value; mudou = true; }
        // The string is rebuilt only on change, with keys ascending and values rounded to three
        // decimals, so the stored value can differ slightly from the one compared.
        if (mudou)
            Molde = string.Join("#", mine.OrderBy(x => x.Key)
                .Select(x => x.Key.ToString(InvM) + "@" + x.Value.Key.ToString("0.###", InvM) + "@" + x.Value.Value));
        return mudou;
    }

    /// <summary>
    /// Replacing the separators keeps a value from breaking the line format, but the result is
    /// lossy: ';' comes back as ',' and '=' as ':'.
    /// </summary>
    static string Esc(string s) => (s ?? "").Replace(";", ",").Replace("=", ":").Replace("\r", " ").Replace("\n", " ");
    static string N(double v) => v.ToString("0.###", Inv);

    /// <summary>
    /// Doubles keep at most three decimals, so a round trip through DeLinha can lose precision.
    /// </summary>
    public string ParaLinha() =>
        $"id={Esc(Id)};tipo={Esc(Tipo)};fam={Esc(Familia)};part={Esc(Particao)};ord={Ordem};" +
        $"lead={Esc(Leader)};eixo={Esc(Eixo)};chave={Esc(Chave)};balde={Esc(Balde)};" +
        $"a0={N(Afast0H)};pn={N(PassoNW)};dy={N(DyMedH)};dyt={N(DyTolH)};r={N(RaioH)};" +
        $"kmin={KMin};kmax={KMax};rlo={N(RhoLo)};rhi={N(RhoHi)};q={N(QRef)};" +
        $"est={Esc(Estado)};orig={Esc(Origem)};nval={NVal};nusos={NUsos};uv={Esc(UltimaVista)};data={Esc(Data)};mol={Esc(Molde)}";

    /// <summary>Lê o molde registrado para K; null se ausente ou corrompido.</summary>
    public double[][] LerMolde(int k)
    {
        if (!Moldes().TryGetValue(k, out var rec)) return null;
        // Points are separated by '|', and the count must equal k exactly.
        var pts = rec.Value.Split('|');
        if (pts.Length != k) return null;
        var m = new double[k][];
        for (int i = 0; i < k; i++)
        {
            var c = pts[i].Split(',');
            if ((c.Length != 2 && c.Length != 4) ||
                !double.TryParse(c[0], NumberStyles.Float, Inv, out double x) ||
                !double.TryParse(c[1], NumberStyles.Float, Inv, out double y)) return null;
            // Each row becomes [x, y, sx, sy, vis]. vis is 1 only when all four fields parse;
            // two-field points get zero offsets and vis 0.
            double sx = 0, sy = 0; bool vis = false;
            if (c.Length == 4)
            {
                vis = double.TryParse(c[2], NumberStyles.Float, Inv, out sx) &&
                      double.TryParse(c[3], NumberStyles.Float, Inv, out sy);
            }
            m[i] = new[] { x, y, sx, sy, vis ? 1.0 : 0.0 };
        }
        return m;
    }

    /// <summary>Indica se o padrão tem lei de geração: famílias "alterna", "coluna" e "cascata",
    /// eixo "V" ou "H" e ao menos um molde.</summary>
    public bool TemLei => (Familia == "alterna" || Familia == "coluna" || Familia == "cascata")
                          && (Eixo == "V" || Eixo == "H") && Moldes().Count > 0;

    /// <summary>Gera as posições de K tags pela lei ajustada sobre o maior molde registrado;
    /// null se não houver lei ou molde utilizável.</summary>
    public double[][] GerarPelaLei(int k)
    {
        if (!TemLei || k < 2) return null;
        int rep = Moldes().Keys.Max();
        var cw = LerMolde(rep);
        // Every point must carry its offsets, because the positions below add them to x and y.
        if (cw == null || cw.Any(o => o[4] < 0.5)) return null;

        // eixos da tag
        double tx = Eixo == "V" ? 0 : 1, ty = Eixo == "V" ? -1 : 0;
        double nx = -ty, ny = tx;                    // seção é perpendicular ao eixo da tag
        var lado = new List<int>();
        var rho = new List<double>();
        var t = new List<double>();
        foreach (var o in cw)
        {
            // r is the signed distance across the axis and t the distance along it. Each point's
            // side is the sign of r, with zero counted as +1.
            double dx = o[2] + o[0], dy = o[3] + o[1];
            double r = dx * nx + dy * ny;
            lado.Add(r >= 0 ? 1 : -1);
            rho.Add(Math.Abs(r));
            t.Add(dx * tx + dy * ty);
        }

        // Example: [1,3,2,4] sorts to [1,2,3,4], and the median is (2+3)/2 = 2.5.
        Func<List<double>, double> mediana = xs =>
        {
            var ord = xs.OrderBy(x => x).ToList();
            return ord.Count % 2 == 1 ? ord[ord.Count / 2] : 0.5 * (ord[ord.Count / 2 - 1] + ord[ord.Count / 2]);
        };

        // qRef is the least-squares slope of t against the point index, centered at mt. Example: t
        // = [0,2,4] gives mt=1, m=2, dd=2, num=4 and qRef=2. A single point gives dd=0 and qRef=0.
        double mt = (cw.Length - 1) / 2.0, m = t.Average();
        double dd = 0, num = 0;
        for (int i = 0; i < cw.Length; i++) { dd += (i - mt) * (i - mt); num += (i - mt) * (t[i] - m); }
        double qRef = dd > 0 ? num / dd : 0;
        // Majority side of the template points; a tie goes to +1.
        int lado0 = lado.Sum() >= 0 ? 1 : -1;

        int[] s = new int[k];
        double[] rhoK = new double[k];

        if (Familia == "alterna")
        {
            // The sides flip at every index, starting from the side of the template's first point.
            for (int i = 0; i < k; i++) { s[i] = (i % 2 == 0) ? lado[0] : -lado[0]; rhoK[i] = mediana(rho); }
        }
        else if (Familia == "coluna")
        {
            for (int i = 0; i < k; i++) { s[i] = lado0; rhoK[i] = mediana(rho); }
            // These partitions override only the first or last side with the template's matching
            // end, or split the sides into a leading block.
            if (Particao.StartsWith("ini(", StringComparison.Ordinal)) s[0] = lado[0];
            if (Particao.StartsWith("fim(", StringComparison.Ordinal)) s[k - 1] = lado[lado.Count - 1];
            if (Particao.StartsWith("bloco(", StringComparison.Ordinal)) AplicarBloco(s, lado);
        }
        else // cascata: mesmo lado, ρ por regressão linear no índice
        {
            var ti = new List<double>(); var ri = new List<double>();
            // Only points on the majority side feed the regression, and at least two are needed.
            for (int i = 0; i < cw.Length; i++) if (lado[i] == lado0) { ti.Add(i); ri.Add(rho[i]); }
            if (ti.Count < 2) return null;
            double mt2 = ti.Average(), mr2 = ri.Average();
            double d2 = ti.Sum(x => (x - mt2) * (x - mt2)), n2 = 0;
            for (int i = 0; i < ti.Count; i++) n2 += (ti[i] - mt2) * (ri[i] - mr2);
            double decair = d2 > 0 ? n2 / d2 : 0;
            double a = mr2 - decair * mt2;
            // A negative regressed distance is clamped to zero.
            for (int i = 0; i < k; i++) { s[i] = lado0; rhoK[i] = Math.Max(0, a + decair * i); }
            if (Particao.StartsWith("bloco(", StringComparison.Ordinal)) AplicarBloco(s, lado);
        }

        var pts = new double[k][];
        for (int i = 0; i < k; i++)
        {
            // Positions are centered on the new k, which keeps both the mean m and the step qRef.
            // Example: m=2, qRef=2 and k=3 give 0, 2 and 4.
            double tt = m + qRef * (i - (k - 1) / 2.0);
            // Output rows hold only x and y, unlike the five-value rows from LerMolde.
            pts[i] = new[]
            {
                s[i] * rhoK[i] * nx + tt * tx,
                s[i] * rhoK[i] * ny + tt * ty
            };
        }
        return pts;
    }

    /// <summary>Bloco: as primeiras tags ficam do lado da primeira do molde, na mesma proporção
    /// do molde; as demais, do lado oposto.</summary>
    static void AplicarBloco(int[] sides, List<int> lado)
    {
        // fim is the length of the leading run of points sharing the first point's side.
        int fim = 1; while (fim < lado.Count && lado[fim] == lado[0]) fim++;
        int k = sides.Length;
        // Example: k=5 with sides [1,1,-1,-1] gives fim=2 and Math.Round(2.5)=2 (round half to
        // even). The clamp to [1, k-1] leaves at least one tag on each side.
        int kBloco = Math.Max(1, Math.Min(k - 1, (int)Math.Round((double)k * fim / lado.Count)));
        for (int i = 0; i < k; i++) sides[i] = (i < kBloco) ? lado[0] : -lado[0];
    }

    public static PadraoTag DeLinha(string linha)
    {
        var p = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var itens in linha.Split(';'))
        {
            int eq = itens.IndexOf('=');
            // Items without a key before '=' are dropped, and a later duplicate key overwrites the
            // earlier one.
            if (eq > 0) p[itens.Substring(0, eq)] = itens.Substring(eq + 1);
        }
        // A line with no id or chave yields null instead of a pattern.
        if (!p.ContainsKey("chave") || !p.ContainsKey("id")) return null;
        string S(string k) => p.TryGetValue(k, out var v) ? v : "";
        // A missing or unparsable number becomes 0 and a missing string becomes "". This also
        // replaces field defaults such as Tipo "outro" and Eixo "N".
        double D(string k) => double.TryParse(S(k), NumberStyles.Float, Inv, out var v) ? v : 0;
        int I(string k) => int.TryParse(S(k), NumberStyles.Integer, Inv, out var v) ? v : 0;
        return new PadraoTag
        {
            Id = S("id"), Tipo = S("tipo"), Familia = S("fam"), Particao = S("part"),
            Ordem = I("ord"), Leader = S("lead"), Eixo = S("eixo"), Chave = S("chave"),
            Balde = S("balde"), Afast0H = D("a0"), PassoNW = D("pn"), DyMedH = D("dy"),
            DyTolH = D("dyt"), RaioH = D("r"), KMin = I("kmin"), KMax = I("kmax"),
            RhoLo = D("rlo"), RhoHi = D("rhi"), QRef = D("q"),
            Estado = S("est"), Origem = S("orig"), NVal = I("nval"), NUsos = I("nusos"),
            UltimaVista = S("uv"), Data = S("data"), Molde = S("mol")
        };
    }

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
