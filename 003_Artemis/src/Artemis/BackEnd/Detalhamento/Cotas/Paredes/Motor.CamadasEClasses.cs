/*
 * Runs post-recognition filters and thickness-class searches over a wall result. EtapaV19b builds
 * door-layer statistics in CamadasSemPorta and, with Poupa and PerpJuncao, moves the firm walls of
 * layers that lack doors out of `Firmes`. V20a does the same for firm walls in door-free regions
 * that look like non-plan drawing. ClassesNovas and ClassesFinas find new thickness peaks among
 * reliable pairs, using strip corner support or perpendicular contact through Toca. ClassesFinas
 * is the only method here that adds to `est.Fortes`, which EtapaV19b reads to spare walls.
 * TiraDisputa flags contested new candidate pairs, and JuntaV21a appends selected second-pass
 * walls to the first result in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes
{
    /// <summary>
    /// Traducao de Motor.py (v21): porte das leituras da parede por partes entrega medidas,
    /// classes de espessura, reconhecimento espacial e classificador.
    /// </summary>
    internal static partial class Motor
    {
        // ------------------------------------------------------------ v19b: camadas sem porta
        /// <summary>Traducao de Motor.camadas_sem_porta.</summary>
        private static List<int> CamadasSemPorta(List<WV19> W, bool poupaV19e, out string info)
        {
            // `por` counts door walls per layer, `L` sums wall length per layer, and `ordemC`
            // keeps layers in first-seen order so later lists follow input order.
            var por = new Dictionary<string, int>();
            var L = new Dictionary<string, double>();
            var ordemC = new List<string>();
            foreach (var w in W)
            {
                // Distinct makes a wall that lists a layer twice add its length and its door only
                // once to that layer.
                foreach (var c in w.Cams.Distinct())
                {
                    // Layers in SEM_INFO are left out of every count and are never flagged.
                    if (SEM_INFO.Contains(c))
                    {
                        continue;
                    }
                    if (!L.ContainsKey(c))
                    {
                        L[c] = 0.0;
                        ordemC.Add(c);
                    }
                    L[c] += w.C;
                    if (w.Vao == "porta")
                    {
                        por[c] = (por.TryGetValue(c, out var g) ? g : 0) + 1;
                    }
                }
            }
            // The totals above are built first, but with fewer than 3 door walls overall there is
            // no door convention to measure against, so nothing is removed.
            if (W.Count(w => w.Vao == "porta") < 3)
            {
                info = "sem convencao de porta";
                return new List<int>();
            }
            // Only layers holding at least 3 door walls define the convention length per door.
            var comConv = ordemC.Where(l => (por.TryGetValue(l, out var g) ? g : 0) >= 3).ToList();
            if (comConv.Count == 0)
            {
                info = "nenhuma camada com >= 3 portas";
                return new List<int>();
            }
            // Mean wall length per door over convention layers. Example: layer A has 30 m and 3
            // doors, layer B has 50 m and 5 doors, so m = 80 / 8 = 10 m per door.
            double m = comConv.Sum(l => L[l]) / comConv.Sum(l => por[l]);
            var sem = new List<string>();
            foreach (var l in ordemC)
            {
                // Ratio is the number of doors this layer's length would hold at the convention
                // rate. With m = 10, a 40 m layer gives 4. Only layers with at most one door are
                // then tested against Cdf below 0.02.
                double ratio = L[l] / m;
                int p = por.TryGetValue(l, out var g) ? g : 0;
                if (p <= 1 && Cdf(p, ratio) < 0.02)
                {
                    sem.Add(l);
                }
            }
            // Layers with no door are also tested as one pooled group. Several short doorless
            // layers that each pass alone can fail together, for example two 15 m layers with m =
            // 10 give a pooled ratio of 3.
            var ausentes = ordemC.Where(l => !por.ContainsKey(l) || por[l] == 0).ToList();
            double ratioAus = ausentes.Sum(l => L[l]) / m;
            // The Count check keeps an empty group, whose ratio would be 0, from adding anything.
            if (ausentes.Count > 0 && Cdf(0, ratioAus) < 0.02)
            {
                foreach (var l in ausentes)
                {
                    if (!sem.Contains(l))
                    {
                        sem.Add(l);
                    }
                }
            }
            // When sparing is on, layers chosen by Poupa are taken back out of the flagged list
            // before any wall ids are chosen.
            if (poupaV19e && sem.Count > 0)
            {
                foreach (var l in Poupa(sem, W))
                {
                    sem.Remove(l);
                }
            }
            // A wall is reported only if it has a flagged layer and none of its other, unflagged
            // layers has a door. A door-bearing layer on the same wall keeps it. Walls whose
            // layers are all in SEM_INFO are never reported.
            var semS = new HashSet<string>(sem);
            var saida = new List<int>();
            foreach (var w in W)
            {
                var cams = w.Cams.Distinct().Where(l => !SEM_INFO.Contains(l)).ToList();
                if (cams.Count > 0)
                {
                    if (cams.Any(l => semS.Contains(l)))
                    {
                        if (!cams.Any(l => !semS.Contains(l)
                            && (por.TryGetValue(l, out var g) ? g : 0) > 0))
                        {
                            saida.Add(w.Id);
                        }
                    }
                }
            }
            // Info and the returned ids come from the same pass, so the count in the text matches
            // the list length.
            info = "aplicado: " + saida.Count + " fora";
            return saida;
        }

        /// <summary>
        /// Traducao de Motor._poupa. Poupa a camada sem porta que e sobretudo muro (>= 10 m), ou que, com ao menos 4 paredes e
        /// 10 m, tem fracao de comprimento em juncao perpendicular com paredes de suporte de pelo menos GAP_MIN.
        /// </summary>
        private static List<string> Poupa(List<string> sem, List<WV19> W)
        {
            // Support walls are computed once from the full flagged list, so a layer spared later
            // in the loop still does not count as support for the others.
            var poupa = new List<string>();
            var semS = new HashSet<string>(sem);
            // WV19s de suporte, fora de toda camada sem porta
            var surv = W.Where(w => !w.Cams.Distinct().Where(l => !SEM_INFO.Contains(l))
                .Any(l => semS.Contains(l))).ToList();
            foreach (var l in sem)
            {
                // Membership here uses the raw layer list without the SEM_INFO filter.
                var weg = W.Where(w => w.Cams.Contains(l)).ToList();
                double c = weg.Sum(w => w.C);
                // Skipping empty or zero-length layers keeps the two length fractions below from
                // dividing by zero.
                if (weg.Count == 0 || c <= 0)
                {
                    continue;
                }
                // Mostly-wall layers are spared outright. Example: a 12 m layer with 7 m flagged
                // `Muro` has a fraction of 0.58 and a total of 12 m or more, so it stays.
                if (weg.Where(w => w.Muro).Sum(w => w.C) / c >= 0.5 && c >= 10.0)
                {
                    poupa.Add(l);    // muro em camada sem porta
                    continue;
                }
                // The junction test needs at least 4 walls and 10 m in the layer. Smaller layers
                // stay flagged.
                if (weg.Count < 4 || c < 10.0)
                {
                    continue;
                }
                // `pj` becomes the length fraction of the layer's walls that meet a support wall
                // at a perpendicular junction. It is compared with GAP_MIN.
                double pj = 0.0;
                foreach (var w in weg)
                {
                    if (PerpJuncao(w, surv))
                    {
                        pj += w.C;
                    }
                }
                pj /= c;
                if (pj >= GAP_MIN)
                {
                    poupa.Add(l);
                }
            }
            return poupa;
        }

        /// <summary>
        /// Traducao de Motor._perp_juncao: uma ponta da parede desse WV19 encosta num WV19 de suporte e
        /// as direcoes cruzam com angulo maior que 45 graus.
        /// </summary>
        private static bool PerpJuncao(WV19 w, List<WV19> surv)
        {
            if (surv.Count == 0)
            {
                return false;
            }
            // Direction of this wall's axis, read as x0, y0, x1, y1 in Eixo.
            double ex = w.Eixo[2] - w.Eixo[0];
            double ey = w.Eixo[3] - w.Eixo[1];
            double wl = Np.Hypot(ex, ey);
            // Each of the two endpoints is tested. The first support wall that qualifies for
            // either endpoint ends the search with true.
            for (int i = 0; i < 2; i++)
            {
                double px = w.Eixo[2 * i];
                double py = w.Eixo[2 * i + 1];
                foreach (var s in surv)
                {
                    double dx = s.Eixo[2] - s.Eixo[0];
                    double dy = s.Eixo[3] - s.Eixo[1];
                    // The squared length is floored so that a zero-length support axis does not
                    // divide by zero.
                    double s2 = Math.Max(dx * dx + dy * dy, 1e-9);
                    // Projects the endpoint onto the support segment, with t clamped to [0, 1].
                    // (qx, qy) is then the nearest point on the segment, not on the infinite line.
                    double t = Math.Min(Math.Max(((px - s.Eixo[0]) * dx + (py - s.Eixo[1]) * dy) / s2, 0.0), 1.0);
                    double qx = s.Eixo[0] + t * dx;
                    double qy = s.Eixo[1] + t * dy;
                    // Contact tolerance is half of each thickness plus 8 cm, with this wall's
                    // thickness floored at 0.1 m. Example: support 0.15 m and wall 0.05 m give
                    // 0.075 + 0.05 + 0.08 = 0.205 m.
                    if (Np.Hypot(px - qx, py - qy) <= s.Esp / 2.0 + Math.Max(w.Esp, 0.1) / 2.0 + 0.08)
                    {
                        // A zero-length wall has no direction, so it can touch a support wall
                        // without ever counting as perpendicular.
                        if (wl > 1e-9)
                        {
                            double sl = Math.Sqrt(s2);
                            // The absolute cosine ignores which way each axis runs, so the angle
                            // falls in 0 to 90 degrees.
                            double cos = Math.Abs(dx / sl * (ex / wl) + dy / sl * (ey / wl));
                            // The clamp keeps rounding just above 1 from making Acos return NaN.
                            double ang = Np.Deg(Math.Acos(Math.Min(Math.Max(cos, 0.0), 1.0)));
                            if (ang > 45.0)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Traducao de Motor._etapa_v19b: aplica V19b sobre o resultado do reconhecimento.
        /// </summary>
        private static void EtapaV19b(Res res, Estado est)
        {
            // Only firm walls still typed "parede" enter the statistics. `Vao` is null when the
            // wall has no evidence.
            var setF = new HashSet<int>(res.Firmes);
            var W = new List<WV19>();
            foreach (var p in res.Paredes)
            {
                if (setF.Contains(p.Id) && p.Tipo == "parede")
                {
                    W.Add(new WV19
                    {
                        Id = p.Id, Cams = p.Camadas, Vao = p.Evid?.Vao, C = p.ComprimentoM,
                        Eixo = p.Eixo, Esp = p.EspessuraM, Muro = p.Evid != null && p.Evid.V4 == "muro"
                    });
                }
            }
            // The info text is stored even when no wall is removed.
            var sem = CamadasSemPorta(W, true, out string info);
            res.V19b = info;
            // Thickness-based sparing runs only when V21Aplica is set and ClassesFinas has already
            // put strong classes into `est.Fortes`.
            if (sem.Count > 0 && est.V21Aplica && est.Fortes.Count > 0)
            {
                // parede com espessura de classe forte, fora das espessuras velhas, nao entra
                var esp = new Dictionary<int, double>();
                // The thickness lookup covers every wall, not only firm ones. An id missing from
                // it is read as 0.0 below.
                foreach (var p in res.Paredes)
                {
                    esp[p.Id] = p.EspessuraM;
                }
                // A flagged wall is spared when its thickness is within 15 mm of a strong class
                // and more than 15 mm from every old thickness in `V21bVelhas`.
                var poupar = sem.Where(i =>
                    est.Fortes.Any(c => Math.Abs((esp.TryGetValue(i, out var e) ? e : 0.0) - c) <= 0.015)
                    && est.V21bVelhas.All(v => Math.Abs((esp.TryGetValue(i, out var e) ? e : 0.0) - v) > 0.015))
                    .ToList();
                if (poupar.Count > 0)
                {
                    var ps = new HashSet<int>(poupar);
                    sem = sem.Where(i => !ps.Contains(i)).ToList();
                }
            }
            // Removed walls stay in `Paredes` with their new type. Only their ids leave `Firmes`.
            if (sem.Count > 0)
            {
                var S = new HashSet<int>(sem);
                foreach (var p in res.Paredes)
                {
                    if (S.Contains(p.Id))
                    {
                        p.Tipo = "camada_sem_porta";
                    }
                }
                res.Firmes = res.Firmes.Where(i => !S.Contains(i)).ToList();
            }
        }

        // ------------------------------------------------------------ v20a: regioes sem porta
        /// <summary>
        /// Traducao de Motor._v20a_aplica: as paredes firmes de uma regiao sem porta ancorada nem arco saem como
        /// "nao_planta_v20a" quando o grupo soma ao menos 3 m quase todo ortogonal (>= 85 %), ou tem 6 ou mais trechos
        /// com media abaixo de 1,2 m.
        /// </summary>
        private static void V20a(Res res)
        {
            // Without walls or firm ids there is nothing to group, and V20aAplicado keeps its
            // previous value.
            if (res.Paredes.Count == 0 || res.Firmes.Count == 0)
            {
                return;
            }
            // Groups firm "parede" walls by region in first-seen region order.
            var setF = new HashSet<int>(res.Firmes);
            var porRegiao = new Dictionary<int, List<PW>>();
            var ordemR = new List<int>();
            foreach (var p in res.Paredes)
            {
                if (setF.Contains(p.Id) && p.Tipo == "parede")
                {
                    if (!porRegiao.TryGetValue(p.Regiao, out var lista))
                    {
                        porRegiao[p.Regiao] = lista = new List<PW>();
                        ordemR.Add(p.Regiao);
                    }
                    lista.Add(p);
                }
            }
            // Regions are looked up by id. A group whose region is absent from `Regioes` is never
            // removed.
            var ptoPorId = new Dictionary<int, RegOut>();
            foreach (var r in res.Regioes)
            {
                ptoPorId[r.Id] = r;
            }
            var sai = new HashSet<int>();
            // tan(12°) is about 0.2126, the slope limit for the length fraction below.
            double tg = Math.Tan(Np.Rad(12.0));
            foreach (var rid in ordemR)
            {
                var grupo = porRegiao[rid];
                // Only regions with no anchored doors and no arcs are tested.
                if (ptoPorId.TryGetValue(rid, out var rg) && rg.PortasAncoradas + rg.ArcosNaRegiao <= 0)
                {
                    double L = grupo.Sum(p => p.ComprimentoM);
                    if (L <= 0)
                    {
                        continue;
                    }
                    // Counts the length of walls whose axis lies within 12 degrees of the x axis,
                    // for example dx = 4 and dy = 0.8, since 0.8 ≤ 0.85. The 1e-9 lets exactly
                    // horizontal zero-length axes count.
                    double frOrt = grupo.Where(p => Math.Abs(p.Eixo[3] - p.Eixo[1])
                        <= tg * Math.Abs(p.Eixo[2] - p.Eixo[0]) + 1e-9).Sum(p => p.ComprimentoM) / L;
                    // Example of the second rule: 6 walls totalling 6 m average 1.0 m, below 1.2
                    // m, so the whole group leaves.
                    bool nao = (L >= 3.0 && frOrt >= 0.85) || (grupo.Count >= 6 && L / grupo.Count < 1.2);
                    if (nao)
                    {
                        foreach (var p in grupo)
                        {
                            p.Tipo = "nao_planta_v20a";
                            sai.Add(p.Id);
                        }
                    }
                }
            }
            // The flag is reset to false when this run removes nothing.
            res.V20aAplicado = sai.Count > 0;
            if (sai.Count > 0)
            {
                res.Firmes = res.Firmes.Where(i => !sai.Contains(i)).ToList();
            }
        }

        // ------------------------------------------------------------ v13e: classes novas de espessura
        /// <summary>
        /// Traducao de Motor._classes_novas: picos de espessura dos pares confiaveis entre DMIN e 0,45 m, a mais de 22 mm dos
        /// picos antigos e com peso de ao menos 8. `sep` abaixo de 3 acrescenta picos a mais de 10 mm dos ja achados. Um pico
        /// novo fica quando ao menos 35 % do comprimento das tiras dessa espessura tem apoio de canto.
        /// </summary>
        private static List<double[]> ClassesNovas(Lin M, Pares P, Feat F, bool[] sdc,
            List<double[]> peaksAntigos, int sep, List<double[]> peaksConf)
        {
            // Thickness `D` and weight `Ov` are taken only from pairs marked reliable in `sdc`.
            var dconf = new List<double>();
            var ovconf = new List<double>();
            for (int i = 0; i < P.N; i++)
            {
                if (sdc[i])
                {
                    dconf.Add(F.D[i]);
                    ovconf.Add(F.Ov[i]);
                }
            }
            // Peak rows hold thickness in [0] and weight in [1]. The second call with the caller's
            // `sep` adds only peaks more than 10 mm from the first set.
            var pk = ThicknessPeaks(dconf.ToArray(), ovconf.ToArray(), 0.005, 2.5, 3);
            if (sep < 3)
            {
                var extra = ThicknessPeaks(dconf.ToArray(), ovconf.ToArray(), 0.005, 2.5, sep)
                    .Where(q => pk.All(p => Math.Abs(q[0] - p[0]) > 0.010)).ToList();
                pk.AddRange(extra);
            }
            // Peaks outside DMIN to 0.45 m are dropped before comparing with the old peaks.
            pk = pk.Where(p => DMIN <= p[0] && p[0] <= 0.45).ToList();
            // A new peak must be more than 22 mm from every old peak and weigh at least 8.
            var novos = pk.Where(q => peaksAntigos.All(p => Math.Abs(q[0] - p[0]) > 0.022) && q[1] >= 8).ToList();
            if (novos.Count == 0)
            {
                return new List<double[]>();
            }
            // Strips and corner support are only built when at least one new peak survives.
            var St = StripsFromPairs(M, P, F, sdc);
            var fine = CornerSupport(St, 0.02, 0.30, 0.1);
            var saida = new List<double[]>();
            foreach (var pk1 in novos)
            {
                double d1 = pk1[0];
                var smt = new bool[St.N];
                var ssp = new bool[St.N];
                for (int i = 0; i < St.N; i++)
                {
                    // A strip matches a peak when its thickness is within 15 mm of it. Supported
                    // strips are matches that also have corner support.
                    smt[i] = Math.Abs(St.D[i] - d1) <= 0.015;
                    ssp[i] = smt[i] && fine[i];
                }
                double lAmSp = Np.SumMask(St.Length, ssp);
                double lAmSa = Np.SumMask(St.Length, smt);
                // The supported share of matched strip length, floored in the denominator against
                // no matches. Example: 10 m matched with 4 m supported gives 0.4, kept as
                // [thickness, weight, 0.4].
                double frac = lAmSp / Math.Max(lAmSa, 1e-9);
                if (frac >= 0.35)
                {
                    saida.Add(new[] { d1, pk1[1], frac });
                }
            }
            return saida;
        }

        /// <summary>
        /// Traducao de Motor._toca: marca as tiras de A que, a ate `rad`, encontram amostra de uma tira de B quase perpendicular
        /// (|sen| > 0,9). A grade usa a tira A, a busca a arvore de B, como no Python.
        /// </summary>
        private static bool[] Toca(Tiras St, bool[] A, bool[] B, double rad = 0.30, double step = 0.1)
        {
            // Result is indexed by strip. Strips outside A stay false.
            var saida = new bool[St.N];
            var idxA = Tiras.Mascara(A);
            var idxB = Tiras.Mascara(B);
            if (idxA.Count == 0 || idxB.Count == 0)
            {
                return saida;
            }
            // Both sets of axes are sampled every `step`. tA and tB map each sample to its
            // position in idxA and idxB.
            Amostra.Eixos(St.A0x, St.A0y, St.A1x, St.A1y, idxA, step, out var xA, out var yA, out var tA);
            Amostra.Eixos(St.A0x, St.A0y, St.A1x, St.A1y, idxB, step, out var xB, out var yB, out var tB);
            // The tree holds only B samples, so each A sample searches B and never A directly.
            var arv = new KdTree(xB, yB);
            var resultado = new List<int>();
            for (int k = 0; k < xA.Length; k++)
            {
                int i = idxA[tA[k]];
                // Once a strip is marked, its remaining samples are skipped.
                if (saida[i])
                {
                    continue;
                }
                arv.Ball(xA[k], yA[k], rad, resultado);
                foreach (int j in resultado)
                {
                    // |sin| > 0.9 accepts angles between about 64 and 116 degrees between the two
                    // strip directions.
                    if (Math.Abs(Math.Sin(St.Theta[i] - St.Theta[idxB[tB[j]]])) > 0.9)
                    {
                        saida[i] = true;
                        break;
                    }
                }
            }
            return saida;
        }

        /// <summary>
        /// Traducao de Motor._classes_finas: picos de um histograma fino (passo de 3 mm, janela de 6 mm) das espessuras dos pares
        /// confiaveis, a mais de 16 mm dos picos conhecidos. Um pico fica quando ao menos 25 % do comprimento das tiras dessa
        /// espessura toca tira da mesma espessura quase perpendicular; a partir de 50 % entra em `est.Fortes`.
        /// </summary>
        private static List<double[]> ClassesFinas(Lin M, Pares P, Feat F, bool[] sdc, List<double[]> peaksConf, Estado est)
        {
            var dconf = new List<double>();
            var ovconf = new List<double>();
            for (int i = 0; i < P.N; i++)
            {
                if (sdc[i])
                {
                    dconf.Add(F.D[i]);
                    ovconf.Add(F.Ov[i]);
                }
            }
            // With no reliable pair there is no histogram to build.
            if (dconf.Count == 0)
            {
                return new List<double[]>();
            }
            const double GRID_FINO = 0.003;
            const double MIN_PEAK_LEN_FINO = 6.0;
            const double MIN_FRAC_NOVA_FINO = 0.004;
            const double SEP_OLD_FINO = 0.016;
            const double FRAC_MIN_FINAS = 0.25;
            // 3 mm bins centred on DMIN, DMIN + 0.003 and so on up to about 0.45 m.
            var edges = Np.Arange(DMIN - GRID_FINO / 2.0, 0.450 + GRID_FINO, GRID_FINO);
            var hf = Np.Histogram(dconf.ToArray(), ovconf.ToArray(), edges);
            int nf = hf.Length;
            // jan is round(0.006 / 0.003) = 2 bins, so each smoothed value sums 5 bins, about ±6
            // mm, truncated at the ends.
            int jan = Math.Max((int)Math.Round(0.006 / GRID_FINO, MidpointRounding.ToEven), 1);
            var hsF = new double[nf];
            for (int i = 0; i < nf; i++)
            {
                double s = 0.0;
                for (int k = i - jan; k <= i + jan; k++)
                {
                    if (k >= 0 && k < nf)
                    {
                        s += hf[k];
                    }
                }
                hsF[i] = s;
            }
            // Total weight, used to scale the stop threshold.
            double mF = Np.Sum(hf);
            var cF = new double[nf];
            for (int i = 0; i < nf; i++)
            {
                cF[i] = (edges[i] + edges[i + 1]) / 2.0;
            }
            var marca = new bool[nf];
            var regF = new List<double[]>();
            // satur is 4 bins. After a peak, the loop below marks bins i0-3 to i0+3, so no other
            // peak can start within about 9 mm.
            int satur = (int)Math.Round(0.012 / GRID_FINO, MidpointRounding.ToEven);
            // Bins are visited by falling smoothed weight. The stable sort takes the lower bin
            // first on ties.
            foreach (int i0 in Np.ArgsortStable(hsF.Select(v => -v).ToArray()))
            {
                // Stops at the first bin below max(0.4 % of total, 6). Example: a total of 2000
                // sets the floor at 8.
                if (hsF[i0] < Math.Max(MIN_FRAC_NOVA_FINO * mF, MIN_PEAK_LEN_FINO))
                {
                    break;
                }
                if (marca[i0])
                {
                    continue;
                }
                // Keeps only local maxima. An end bin is compared with itself on its missing side.
                if (!(hsF[i0] >= hsF[Math.Max(i0 - 1, 0)] && hsF[i0] >= hsF[Math.Min(i0 + 1, nf - 1)]))
                {
                    continue;
                }
                // Peak position is the centroid of bin centres weighted by raw counts. The 1e-9
                // floor makes an empty window give the plain mean of its centres.
                int lo = Math.Max(i0 - jan, 0);
                int hi = Math.Min(i0 + jan + 1, nf);
                double s1 = 0.0, s2 = 0.0;
                for (int k = lo; k < hi; k++)
                {
                    double w = Math.Max(hf[k], 1e-9);
                    s2 += cF[k] * w;
                    s1 += w;
                }
                regF.Add(new[] { s2 / s1, hsF[i0] });
                for (int k = Math.Max(i0 - satur + 1, 0); k < Math.Min(i0 + satur, nf); k++)
                {
                    marca[k] = true;
                }
            }
            var ant = peaksConf.Select(p => p[0]).ToList();
            // New fine peaks must be more than 16 mm from every known confident peak.
            var novosF = regF.Where(q => ant.All(a => Math.Abs(q[0] - a) > SEP_OLD_FINO)).ToList();
            if (novosF.Count == 0)
            {
                return new List<double[]>();
            }
            var St = StripsFromPairs(M, P, F, sdc);
            var saida = new List<double[]>();
            foreach (var pk1 in novosF)
            {
                double d1 = pk1[0];
                var smt = new bool[St.N];
                bool algum = false;
                for (int i = 0; i < St.N; i++)
                {
                    smt[i] = Math.Abs(St.D[i] - d1) <= 0.015;
                    algum |= smt[i];
                }
                if (!algum)
                {
                    continue;
                }
                // Passing the same mask as A and B marks strips that touch a nearly perpendicular
                // strip of the same thickness class.
                var toca = Toca(St, smt, smt);
                var sp = toca;
                // Share of matched strip length that has such contact. Peaks below 25 % are
                // dropped.
                double frac = Np.SumMask(St.Length, sp) / Math.Max(Np.SumMask(St.Length, smt), 1e-9);
                if (frac < FRAC_MIN_FINAS)
                {
                    continue;
                }
                saida.Add(new[] { d1, pk1[1], frac });
                // At 50 % or more, the thickness rounded to 4 decimals becomes a strong class,
                // which EtapaV19b uses to spare walls.
                if (frac >= 0.5)
                {
                    est.Fortes.Add(Np.PyRound(d1, 4));
                }
            }
            return saida;
        }

        /// <summary>
        /// Traducao de Parede._tira_disputa: marca o par candidato novo cujo trecho, em algum dos dois bordos, e coberto em mais
        /// de 35 % pelos trechos dos pares candidatos antigos no mesmo bordo.
        /// </summary>
        private static bool[] TiraDisputa(Pares P, Feat F, bool[] cand, bool[] nova)
        {
            // Old candidates' intervals are keyed by boundary and side. Lo index i becomes 2i+1
            // and Up index i becomes 2i, so Lo 5 and Up 5 map to 11 and 10 and never mix.
            var perimAr = new Dictionary<long, List<(double, double)>>();
            for (int i = 0; i < P.N; i++)
            {
                if (cand[i] && !nova[i])
                {
                    foreach (long bd in new[] { ((long)F.Lo[i] << 1) | 1L, (long)F.Up[i] << 1 })
                    {
                        if (!perimAr.TryGetValue(bd, out var l))
                        {
                            perimAr[bd] = l = new List<(double, double)>();
                        }
                        // Every old candidate adds its Tlo..Thi interval on both of its
                        // boundaries.
                        l.Add((P.Tlo[i], P.Thi[i]));
                    }
                }
            }
            var disputa = new bool[P.N];
            for (int i = 0; i < P.N; i++)
            {
                if (!cand[i] || !nova[i])
                {
                    continue;
                }
                double p0 = P.Tlo[i];
                double p1 = P.Thi[i];
                // A new pair's own interval length sets the 35 % limit.
                double comp = p1 - p0;
                foreach (long bd in new[] { ((long)F.Lo[i] << 1) | 1L, (long)F.Up[i] << 1 })
                {
                    double so = 0.0;
                    if (perimAr.TryGetValue(bd, out var lista))
                    {
                        foreach (var t in lista)
                        {
                            double q0 = t.Item1;
                            double q1 = t.Item2;
                            // Overlap of the two intervals. Only positive overlaps add to `so`,
                            // which sums over all old intervals on that boundary.
                            double o = Math.Min(p1, q1) - Math.Max(p0, q0);
                            if (o > 0)
                            {
                                so += o;
                            }
                        }
                    }
                    // Example: a 2 m interval overlapped by 0.5 m and 0.3 m gives 0.8 > 0.7, so
                    // the pair is disputed. One disputed side is enough.
                    if (so > 0.35 * comp)
                    {
                        disputa[i] = true;
                        break;
                    }
                }
            }
            return disputa;
        }

        /// <summary>
        /// Traducao de Artemis.mod2 v21a: junta ao resultado da primeira passada as paredes firmes, retas, da segunda passada
        /// cuja espessura e de uma camada nova e de nenhuma das espessuras ja medidas, salvo as que tem as duas faces sobre as
        /// faces firmes da primeira passada. As paredes acrescentadas recebem ids novos apos o maior existente.
        /// </summary>
        private static Res JuntaV21a(Res res, Res r2, List<double> novas)
        {
            // Faces of first-pass firm walls are sampled every 5 cm to build the echo test set.
            var setF = new HashSet<int>(res.Firmes);
            var xs1 = new List<double>();
            var ys1 = new List<double>();
            foreach (var p in res.Paredes)
            {
                if (setF.Contains(p.Id))
                {
                    FaceAmostradaPonts(p.FaceA, xs1, ys1, 0.05);
                    FaceAmostradaPonts(p.FaceB, xs1, ys1, 0.05);
                }
            }
            // With no samples the tree stays null and the echo test is skipped.
            KdTree T1 = xs1.Count > 0 ? new KdTree(xs1.ToArray(), ys1.ToArray()) : null;
            // Old thicknesses are the first column of each row in `res.Espessuras`.
            var velhas = res.Espessuras.Select(e => e[0]).ToList();
            var setF2 = new HashSet<int>(r2.Firmes);
            // New ids start right after the largest existing id, or at 0 when the result has no
            // walls.
            int idNovo = (res.Paredes.Count > 0 ? res.Paredes.Max(w => w.Id) : -1) + 1;
            var saida = new List<PW>();
            foreach (var p in r2.Paredes)
            {
                // Only firm, straight "parede" walls of the second pass are considered.
                if (!setF2.Contains(p.Id) || p.Tipo != "parede" || p.Curva)
                {
                    continue;
                }
                double e = p.EspessuraM;
                if (!novas.Any(c => Math.Abs(e - c) <= 0.015))
                {
                    continue; // so a camada nova cria espessura nova
                }
                if (velhas.Any(c => Math.Abs(e - c) <= 0.015))
                {
                    continue; // a espessura ja existia antes da 2a leitura
                }
                // T1 is checked first, so FracArMold only runs when the tree exists.
                if (T1 != null && FracArMold(p.FaceA) >= 0.5
                               && FracArMold(p.FaceB) >= 0.5)
                {
                    continue; // as duas faces ja estao sobre paredes da primeira leitura: eco
                }
                // The added wall gets the next free id and the V21a flag.
                var q = p.Copia();
                q.Id = idNovo++;
                q.V21a = true;
                saida.Add(q);
            }
            // Walls are appended only after the scan, so new entries never change the thickness or
            // echo tests made during it.
            foreach (var q in saida)
            {
                res.Paredes.Add(q);
                res.Firmes.Add(q.Id);
            }
            res.V21a = "acrescentadas " + saida.Count;
            res.Log.Add("v21a: 2a passada acrescentou " + saida.Count + " parede(s)");
            // The same `res` instance is returned after being changed in place.
            return res;

            // Fracao dos pontos amostrados da face a ate 3 cm das faces firmes da primeira leitura.
            double FracArMold(double[] face)
            {
                var fx = new List<double>();
                var fy = new List<double>();
                FaceAmostradaPonts(face, fx, fy, 0.05);
                int nar = 0;
                for (int i = 0; i < fx.Count; i++)
                {
                    // `dq` is the distance to the nearest first-pass face sample. Samples within 3
                    // cm count as lying on an existing wall.
                    T1.Nearest(fx[i], fy[i], out double dq, double.PositiveInfinity);
                    if (dq <= 0.03)
                    {
                        nar++;
                    }
                }
                // A face that yields no samples gives 0/0 = NaN, which fails the ≥ 0.5 test, so
                // that wall is not treated as an echo.
                return (double)nar / fx.Count;
            }
        }
    }
}
