/*
 * Builds per-candidate feature dictionaries for each tube and ranks a tube's placement candidates
 * by a model's probability. Pistas first records each tube's start candidate, its ten lowest-I
 * candidates and the bounding box of its candidate centres. It then pairs tubes whose boxes
 * overlap, within a 0.5 margin, as neighbours. Each candidate gets the 22 NUM values copied from
 * F, plus the EXTRA features measured against those neighbours. OrdemIA scores the dictionaries
 * through Chance and IASentido.Chance, then sorts indices by descending score.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento
{
    /// Escolha do degrau do detalhamento de tubo.
    public static class IAPosicao
    {
        /// <summary>
        /// NUM[i] names F[i], so index 13 is "nota", the value that Nota returns.
        /// </summary>
        public static readonly string[] NUM = {"fase","variante","degrau","sinal","alt_pref","meio",
            "s_mm","n_mm","w","h","com_leader","leader_mm","dist_mm","nota","nota_leader","nota_regua",
            "penal_pref","cab_anot","anel","peso_anel","peso_aperto","alem_ponta"};
        public static readonly string[] EXTRA = {"toca_starts","n_vizinhos","toca_top10_viz","folga_start_min","nota_rel","rank","eh_start","escala"};
        /// <summary>
        /// Strict inequalities mean that rectangles whose edges only meet do not touch.
        /// </summary>
        private static bool Toca(Cand a, Cand b) =>
            Math.Abs(a.U - b.U) < a.HU + b.HU && Math.Abs(a.V - b.V) < a.HV + b.HV;

        public sealed class Cand { public int I; public int Ger; public bool Start; public double U,V,HU,HV; public double[] F = new double[22]; public double Nota => F[13]; }

        /// Pistas para ORDENAR (start, top-10, vizinhos, folgas) de cada candidato, por tubo.
        public static Dictionary<long, List<Dictionary<string, double>>> Pistas(Dictionary<long, List<Cand>> porTubo, double escala)
        {
            var starts = new Dictionary<long, Cand>(); var top10 = new Dictionary<long, List<Cand>>(); var b = new Dictionary<long, double[]>();
            foreach (var kv in porTubo)
            {
                var cs = kv.Value; if (cs.Count == 0) continue;
                // Falls back to the first candidate when none is flagged Start.
                starts[kv.Key] = cs.FirstOrDefault(c => c.Start) ?? cs[0];
                top10[kv.Key] = cs.OrderBy(c => c.I).Take(10).ToList();
                // The box covers centres only and ignores HU and HV.
                b[kv.Key] = new[] { cs.Min(c => c.U), cs.Max(c => c.U), cs.Min(c => c.V), cs.Max(c => c.V) };     // bbox dos candidatos do tubo
            }
            var ks = b.Keys.ToList();
            var viz = ks.ToDictionary(t => t, t => new List<long>());
            for (int i = 0; i < ks.Count; i++) for (int j = i + 1; j < ks.Count; j++)
            {
                var p = b[ks[i]]; var q = b[ks[j]];
                // Each lower bound is loosened by 0.5, so boxes up to 0.5 apart still count as
                // neighbours.
                if (p[0] - 0.5 <= q[1] && q[0] - 0.5 <= p[1] && p[2] - 0.5 <= q[3] && q[2] - 0.5 <= p[3]) { viz[ks[i]].Add(ks[j]); viz[ks[j]].Add(ks[i]); }
            }
            // 304.8 mm per unit divided by the scale, for example 304.8 / 50 = 6.096. A scale
            // below 1 is clamped to 1.
            double paraMm = 304.8 / Math.Max(1.0, escala);
            var res = new Dictionary<long, List<Dictionary<string, double>>>();
            foreach (var t in ks)
            {
                var cs = porTubo[t];
                double best = cs.Min(c => c.Nota);
                var ord = new Dictionary<int, int>(); int k0 = 0;
                // Rank by I, keyed by Ger. If two candidates share a Ger, the later rank
                // overwrites the earlier one.
                foreach (var c in cs.OrderBy(c => c.I)) ord[c.Ger] = k0++;
                var cv = viz[t].Select(o => starts[o]).ToList();
                var ps = new List<Dictionary<string, double>>();
                foreach (var c in cs)
                {
                    var d = new Dictionary<string, double>();
                    for (int i = 0; i < NUM.Length; i++) d[NUM[i]] = c.F[i];
                    d["toca_starts"] = cv.Count(s => Toca(c, s));
                    d["n_vizinhos"] = cv.Count;
                    d["toca_top10_viz"] = viz[t].Sum(o => top10[o].Count(s => Toca(c, s)));
                    // The gap is the larger of the two axis gaps, so it is negative when the
                    // rectangles overlap. It is 1.0 when the tube has no neighbours.
                    double fg = cv.Count == 0 ? 1.0 : cv.Min(s => Math.Max(Math.Abs(c.U-s.U)-c.HU-s.HU, Math.Abs(c.V-s.V)-c.HV-s.HV));
                    d["folga_start_min"] = fg * paraMm;
                    d["nota_rel"] = c.Nota - best; d["rank"] = ord[c.Ger]; d["eh_start"] = c.Start ? 1 : 0; d["escala"] = escala;
                    ps.Add(d);
                }
                res[t] = ps;
            }
            return res;
        }

        public static double Chance(IASentido.Modelo mo, Dictionary<string, double> x)
        {
            var v = new double[mo.Nomes.Length];
            // Values are ordered as in mo.Nomes. Names missing from x become NaN.
            for (int i = 0; i < v.Length; i++) v[i] = x.TryGetValue(mo.Nomes[i], out var t) ? t : double.NaN;
            return IASentido.Chance(mo, v);
        }

        /// Índices dos candidatos do tubo por chance decrescente (empate: ordem original).
        public static List<int> OrdemIA(IASentido.Modelo mo, List<Cand> cs, List<Dictionary<string, double>> pistas)
        {
            var ch = pistas.Select(p => Chance(mo, p)).ToList();
            // Ties are broken by ascending I. ch[i] assumes that pistas is index-aligned with cs.
            return Enumerable.Range(0, cs.Count).OrderByDescending(i => ch[i]).ThenBy(i => cs[i].I).ToList();
        }
    }
}
