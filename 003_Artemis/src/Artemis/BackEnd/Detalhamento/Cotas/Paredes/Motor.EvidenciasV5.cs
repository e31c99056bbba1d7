/*
 * Assigns each kept wall axis a type by combining several kinds of evidence into one score. First,
 * axes whose ends fall in the same "escada", "grade" or "vaga" zone from ZonasDePadrao get that
 * label. Door arcs and spans are then filtered, and rooms are built from the remaining axes with
 * Comodos and LadosEmComodo. Junction counts, typicality and opening masks are summed into a
 * score, smoothed over neighbours for eight rounds, and cut with a length-weighted Otsu threshold.
 * Types are written onto the W objects in place, then whole regions are checked for frames
 * ("moldura") and for the Baixa flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes;

/// <summary>
/// Núcleo estatístico do classificador. Cada eixo vira um escore; o corte é o
/// mesmo para todas as paredes e o limiar é uma quebra natural da distribuição
/// dos escores (Otsu), e não um número escolhido.
/// </summary>
internal static partial class Motor
{
    // ------------------------------------------------------------------ V5

    public static void V5Evidencias(Tiras St, List<W> walls, List<Reg> regs,
                                    Lin M, Arcos A, List<double[]> peaks, double[] doorR, List<string> log)
    {
        // Only walls with Keep set take part, and every per-axis array below uses the same index k
        // as kw, so the order of gi fixes how t's arrays line up with kw.
        var kw = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(walls, w => w.Keep));
        // With no kept walls the method returns before touching any W or any region flag.
        if (kw.Count == 0) return;
        int b = kw.Count;
        var gi = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(kw, w => w.Gi));
        var t = St.Sub(gi);
        double[] ax0 = t.A0x, ay0 = t.A0y, ax1 = t.A1x, ay1 = t.A1y, th = t.Theta, Ln = t.Length, D = t.D;

        // ------ PASSO 1: padrões afins ------
        var series = ZonasDePadrao(M, log);
        var zP = new string[b];
        var zonaPadr = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(series, s => s.Tipo == "escada" || s.Tipo == "grade" || s.Tipo == "vaga"));
        // Each member id maps to the first zone that lists it, and later zones never override it,
        // so an id listed in two zones belongs to the earlier one in series order.
        var donoDe = new Dictionary<int, int>();
        for (int zi = 0; zi < zonaPadr.Count; zi++)
            foreach (int id in zonaPadr[zi].Membros)
                if (!donoDe.ContainsKey(id)) donoDe[id] = zi;
        // An axis takes a zone label only when both Lo and Up map to the same zone. For "vaga", D
        // must be at most 0.3; otherwise D must be within 25% of the zone period, so a period of
        // 0.2 accepts D from 0.15 to 0.25.
        for (int k = 0; k < b; k++)
            if (donoDe.TryGetValue(t.Lo[k], out int da) && donoDe.TryGetValue(t.Up[k], out int db) && da == db)
            {
                var s = zonaPadr[da];
                if (s.Tipo == "vaga") { if (D[k] <= 0.3) zP[k] = "vaga"; }
                else if (Math.Abs(D[k] - s.Periodo) <= 0.25 * s.Periodo) zP[k] = s.Tipo;
            }

        var zEsc = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(series, s => s.Tipo == "escada"));
        // This is a second chance for unlabelled axes near an "escada" zone. The axis box must
        // overlap the ZX/ZY extents, the axis must be within about 26° of perpendicular to the
        // zone (|sin| ≥ 0.9), and 70% of its length must lie inside. Ln may be at most
        // 1.15·(R1−R0)+0.5, so a step of 1.0 allows up to 1.65.
        if (zEsc.Count > 0)
            for (int k = 0; k < b; k++)
            {
                if (zP[k] != null) continue;
                double comp = Np.Hypot(ax1[k] - ax0[k], ay1[k] - ay0[k]);
                // A zero-length axis would pass the inside ≥ 0.7·comp test trivially, so it is
                // skipped.
                if (comp <= 0) continue;
                foreach (var z in zEsc)
                {
                    if (System.Math.Max(ax0[k], ax1[k]) < System.Linq.Enumerable.Min(z.ZX) || System.Math.Min(ax0[k], ax1[k]) > System.Linq.Enumerable.Max(z.ZX)
                        || System.Math.Max(ay0[k], ay1[k]) < System.Linq.Enumerable.Min(z.ZY) || System.Math.Min(ay0[k], ay1[k]) > System.Linq.Enumerable.Max(z.ZY))
                        continue;
                    if (System.Math.Abs(System.Math.Sin(th[k] - z.Theta)) < 0.9) continue;
                    double passo = z.R1 - z.R0;
                    double inside = System.Math.Max(Geom.ComprimentoDentro(ax0[k], ay0[k], ax1[k], ay1[k], z.ZX, z.ZY), 0);
                    if (inside >= 0.7 * comp && Ln[k] <= 1.15 * passo + 0.5) { zP[k] = "escada"; break; }
                }
            }

        // ------ PASSO 2: portas provadas e cômodos ------
        var doorS = new List<double[]>();
        // Arcs accepted by EhPorta for doorR become door candidates stored as [x, y, r, a0, a1].
        for (int k = 0; k < A.N; k++)
            if (EhPorta(A.R[k], A.A0[k], A.A1[k], doorR))
                doorS.Add(new[] { A.X[k], A.Y[k], A.R[k], A.A0[k], A.A1[k] });
        // Arcs with both ends attached to a line are dropped. Each end point (centre +
        // r·direction) is searched within 0.03 among all endpoints of M. A hit counts when that
        // line runs nearly perpendicular to the radius (|dot| < 0.1). Arcs with 0 or 1 attached
        // ends are kept.
        if (doorS.Count > 0 && M.N > 0)
        {
            // Slot k holds the start and slot M.N+k the end of line k, which is why the lookup
            // below uses k % M.N.
            var cx = new double[2 * M.N];
            var cyy = new double[2 * M.N];
            for (int k = 0; k < M.N; k++)
            {
                cx[k] = M.X0[k]; cyy[k] = M.Y0[k];
                cx[M.N + k] = M.X1[k]; cyy[M.N + k] = M.Y1[k];
            }
            var tarc = new KdTree(cx, cyy);
            var buf = new List<int>();
            var comPorta = new List<double[]>();
            foreach (var d in doorS)
            {
                int anexos = 0;
                foreach (double ang in new[] { d[3], d[4] })
                {
                    double ux = System.Math.Cos(Np.Rad(ang)), uy = System.Math.Sin(Np.Rad(ang));
                    tarc.Ball(d[0] + d[2] * ux, d[1] + d[2] * uy, 0.03, buf);
                    foreach (int k in buf)
                    {
                        double th2 = M.Th[k % M.N];
                        if (System.Math.Abs(System.Math.Cos(th2) * ux + System.Math.Sin(th2) * uy) < 0.1) { anexos++; break; }
                    }
                }
                if (anexos < 2) comPorta.Add(d);
            }
            doorS = comPorta;
        }
        // A door span is kept only if some surviving arc centre lies within half the span length
        // plus 0.3 of its midpoint; a 0.9 span accepts arcs up to 0.75 away. St.DoorSpans is
        // replaced, so all later reads see the filtered list. With arcs present but none
        // surviving, every span is cleared.
        if (A.N > 0)
        {
            var cm = new List<double[]>();
            foreach (var doorSpan in St.DoorSpans ?? new List<double[]>())
            {
                double mx = (doorSpan[0] + doorSpan[2]) / 2, my = (doorSpan[1] + doorSpan[3]) / 2;
                double dlen = Np.Hypot(doorSpan[2] - doorSpan[0], doorSpan[3] - doorSpan[1]);
                if (System.Linq.Enumerable.Any(doorS, a => Np.Hypot(a[0] - mx, a[1] - my) <= dlen / 2 + 0.3))
                    cm.Add(doorSpan);
            }
            St.DoorSpans = cm;
        }
        // Door and window spans go to Comodos together as one evidence list, alongside the
        // surviving arcs.
        var evidencia = new List<double[]>(St.DoorSpans ?? new List<double[]>());
        evidencia.AddRange(St.WinSpans ?? new List<double[]>());
        var cand = new List<int>();
        // Only axes without a pattern label are used to build rooms, and cand maps each local
        // index j back to k.
        for (int k = 0; k < b; k++) if (zP[k] == null) cand.Add(k);
        var vaoP = new bool[b];
        var comodos = Comodos(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(cand, k => ax0[k])),
                              System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(cand, k => ay0[k])),
                              System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(cand, k => ax1[k])),
                              System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(cand, k => ay1[k])),
                              System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(cand, k => D[k])),
                              evidencia, doorS, log);
        // The areas listing is produced only when DIAG_AREAS is set. It is sorted ascending, "*"
        // marks open rooms, and the invariant culture keeps the decimal point fixed.
        if (Diag != null)
        {
            Diag.Add(string.Format("  comodos: eixos={0} spans={1} arcos={2} -> {3} (abertos {4})", cand.Count,
                evidencia.Count, doorS.Count, comodos.Count, System.Linq.Enumerable.Count(comodos, c => c.Aberto)));
            // Áreas em ordem crescente: área + posição de cada cômodo.
            if (System.Environment.GetEnvironmentVariable("DIAG_AREAS") != null)
                Diag.Add("  areas: " + string.Join(" ", System.Linq.Enumerable.Select(System.Linq.Enumerable.OrderBy(comodos, c => c.Area),
                    c => c.Area.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)
                         + (c.Aberto ? "*" : "") + "@" + c.P.Cx.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)
                         + "," + c.P.Cy.ToString("F2", System.Globalization.CultureInfo.InvariantCulture))));
        }
        var comodoL = new bool[b];
        var regL = new bool[b];
        var salaL = new int[b];
        var ladoR = new bool[b];
        if (comodos.Count > 0)
        {
            // Per-candidate outputs are copied back through cand[j]. A label from lbl1 fills zP
            // only where it is still empty, and it sets vaoP so that the output loop will not
            // clear it.
            LadosEmComodo(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(cand, k => ax0[k])),
                          System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(cand, k => ay0[k])),
                          System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(cand, k => ax1[k])),
                          System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(cand, k => ay1[k])),
                          System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(cand, k => D[k])), comodos, out var reg1, out var rot1, out var s1, out _, out var c1, out var lbl1);
            for (int j = 0; j < cand.Count; j++)
            {
                int k = cand[j];
                comodoL[k] = c1[j]; regL[k] = reg1[j]; salaL[k] = s1[j]; ladoR[k] = rot1[j];
                if (lbl1[j] != null && zP[k] == null) { zP[k] = lbl1[j]; vaoP[k] = true; }
            }
        }

        // ------ junções por componente conectada ------
        StripComponents(ax0, ay0, ax1, ay1, D, out var pairs, OVMIN, 0.25, true);
        var contig = new int[b];
        var contigP = new int[b];
        var vizinhos = new List<int>[b];
        for (int k = 0; k < b; k++) vizinhos[k] = new List<int>();
        // A pair is ignored when its two axes lie in different regions. Otherwise it becomes a
        // neighbour link used for propagation. Pairs crossing by more than 30° (|sin| > 0.5) count
        // as junctions. Near-parallel pairs whose D differs by at most 0.03 count as
        // continuations.
        foreach (long pr in pairs)
        {
            int a = KdTree.PA(pr), c = KdTree.PB(pr);
            if (kw[a].Regiao != kw[c].Regiao) continue;
            vizinhos[a].Add(c); vizinhos[c].Add(a);
            if (System.Math.Abs(System.Math.Sin(th[a] - th[c])) > 0.5) { contig[a]++; contig[c]++; }
            else if (System.Math.Abs(D[a] - D[c]) <= 0.03) { contigP[a]++; contigP[c]++; }
        }

        // ------ escores e classificação ------
        var tipica = Tipicidade(D, peaks, 0.012);
        // The median length scales the length term; b is at least 1 here because of the early
        // return.
        double comprMed = b > 0 ? Np.Median(Ln) : 1;
        var encost = Encostados(ax0, ay0, ax1, ay1, D, th);
        var evPo = new bool[b]; var evJa = new bool[b]; var evVao = new bool[b];
        {
            // The same endpoint layout is used here: slot k is the start and slot b+k the end of
            // axis k, recovered with % b.
            var ex = new double[2 * b]; var ey = new double[2 * b];
            for (int k = 0; k < b; k++) { ex[k] = ax0[k]; ey[k] = ay0[k]; ex[b + k] = ax1[k]; ey[b + k] = ay1[k]; }
            var kt = new KdTree(ex, ey);
            var nbf = new List<int>();
            var fontes = new (List<double[]> lista, bool[] mascara)[]
            {
                (St.DoorSpans, evPo), (St.WinSpans, evJa), (St.VaoSpans, evVao)
            };
            foreach (var (lista, mascara) in fontes)
                foreach (var s in lista ?? new List<double[]>())
                    for (int e = 0; e < 2; e++)
                    {
                        // Each span endpoint marks any axis with an endpoint within 0.05 in the
                        // mask for that span kind.
                        kt.Ball(s[2 * e], s[2 * e + 1], 0.05, nbf);
                        foreach (int jj in nbf) mascara[jj % b] = true;
                    }
            if (doorS.Count > 0)
            {
                var ktd = new KdTree(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(doorS, a => a[0])), System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(doorS, a => a[1])));
                // An axis also gets door evidence when one of its endpoints lies within D/2 +
                // OVMIN of the nearest kept arc centre.
                for (int e = 0; e < 2 * b; e++)
                {
                    ktd.Nearest(ex[e], ey[e], out double dd, double.PositiveInfinity);
                    if (dd <= D[e % b] / 2 + OVMIN) evPo[e % b] = true;
                }
            }
        }

        var papelV4 = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(kw, w => w.Tipo));
        var escore = new double[b];
        var encosto = new bool[b];
        // Before the Otsu step, corte holds St.Kap and only sets the weight of gap-only evidence,
        // 1.2·(1−Kap). It is overwritten after propagation.
        double corte = St.Kap;
        for (int k = 0; k < b; k++)
        {
            // The score sums several terms: typicality centred to ±1, room side, opening evidence,
            // junction count, continuation and a clamped log length ratio. A length twice the
            // median adds GAP_MIN·ln 2. The clamp of ±1.5 is reached near 4.48× or 0.22× the
            // median, and lengths below 0.05 count as 0.05.
            double e = 0;
            e += 2 * (tipica[k] - 0.5);
            // The ternary order sets precedence: comodoL wins over regL, then ladoR, then salaL.
            e += comodoL[k] ? -1.4 : regL[k] ? 1.6 : ladoR[k] ? GAP_MIN : salaL[k] > 0 ? 0.1 : -1.0;
            e += evPo[k] || evJa[k] ? 1.2 : evVao[k] ? 1.2 * (1 - corte) : 0;
            e += contig[k] == 0 ? -0.8 : contig[k] == 1 ? CLASS_MIN_CORNER : DMAX;
            e += contigP[k] > 0 ? 0.3 : 0;
            e += GAP_MIN * System.Math.Min(System.Math.Max(System.Math.Log(System.Math.Max(Ln[k], 0.05) / System.Math.Max(comprMed, 1e-6)), -1.5), 1.5);
            e += kw[k].Seed ? 0.3 : -0.1;
            // Encostado a um vizinho mais típico (ou tão típico e mais longo), sem porta/janela: não é parede.
            int j2 = encost[k];
            // The leaning penalty applies only without door or window evidence, and only when the
            // touching axis is more typical by over 0.15, or equally typical and longer.
            if (j2 >= 0 && !evPo[k] && !evJa[k] && (tipica[j2] > tipica[k] + 0.15 || (tipica[j2] >= tipica[k] && Ln[j2] > Ln[k])))
                encosto[k] = true;
            e += encosto[k] ? -1.8 : 0;
            // Papel vindo da classificação V4
            e += papelV4[k] == "muro" ? -1.0 : papelV4[k] == "anexo_sem_porta" ? -0.8 : papelV4[k] == "escada" ? -1.5 : 0;
            // Evidência de portas da região do eixo
            var reg = System.Linq.Enumerable.First(regs, r => r.Id == kw[k].Regiao);
            // Every kept axis must have its Regiao present in regs, because First throws when none
            // matches.
            e += 3.0 * reg.LlrPortas;
            escore[k] = e;
        }

        // ------ propagação em componente: mesma parede ------
        var proba = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(escore, x => Sig(x)));
        // Each round computes every neighbour mean from the previous probabilities before any
        // update. The new value restarts from escore rather than accumulating. An axis with no
        // neighbours uses 0.35, a fixed push of 2.4·(−0.15) = −0.36.
        for (int rep = 0; rep < 8; rep++)
        {
            var media = new double[b];
            for (int k = 0; k < b; k++)
                media[k] = vizinhos[k].Count > 0 ? Np.Mean(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(vizinhos[k], j => proba[j]))) : 0.35;
            for (int k = 0; k < b; k++)
                proba[k] = Sig(escore[k] + 2.4 * (media[k] - 0.5));
        }

        // Corte: Otsu das probabilidades dos candidatos, ponderado pelo comprimento.
        var comprimentosTiras = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(cand, k => Ln[k]));
        // Without candidates the cut is 0.5; either way it is then clamped to the range [0.35,
        // DMAX].
        corte = cand.Count > 0 ? Otsu(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(cand, k => proba[k])), comprimentosTiras) : 0.5;
        corte = System.Math.Min(System.Math.Max(corte, 0.35), DMAX);

        // ------ saída ------
        for (int k = 0; k < b; k++)
        {
            var w = kw[k];
            string tipo = zP[k];
            // A pattern label on an axis with typicality above DMAX is cleared when the axis has
            // door or window evidence, unless the label came from room sides (vaoP).
            if (tipo != null && !vaoP[k] && tipica[k] > DMAX)
                if (evPo[k] || evJa[k]) tipo = null; // parede típica fora de padrão mas com porta/janela
            // This chain runs in order and the first match wins, so a kept pattern label beats
            // every V4 role and the probability cut.
            if (tipo != null) { w.Tipo = tipo; }
            else if (papelV4[k] == "porta" || papelV4[k] == "atravessa") { w.Tipo = papelV4[k]; }
            else if (papelV4[k] == "anexo_sem_porta" && !regL[k]) { w.Tipo = papelV4[k]; }
            else if (papelV4[k] == "muro" && !regL[k] && proba[k] >= corte) { w.Tipo = "muro"; }
            else if (papelV4[k] == "escada" && !regL[k]) w.Tipo = "escada";
            else if (proba[k] >= corte) w.Tipo = "parede";
            else if (encosto[k] || comodoL[k]) w.Tipo = "movel";
            else w.Tipo = "solto";
            // Escore stores the smoothed probability, not the raw summed score.
            w.Escore = proba[k];
            w.EvidenciaV5 = new EvidenciaV5
            {
                Tipica = Np.PyRound(tipica[k], 2), Comodo = comodoL[k] ? "mesmo_dos_2_lados" : regL[k] ? "aberto" : ladoR[k] ? "fechado" : "nao",
                Juncoes = contig[k], Continua = contigP[k],
                Vao = evPo[k] ? "porta" : evJa[k] ? "janela" : "",
                Encostado = encosto[k], Padrao = zP[k], V4 = papelV4[k]
            };
        }

        // ------ molduras ------
        foreach (var reg in regs)
        {
            // Only kept regions whose box has a smaller side of at least 5 are checked. The aspect
            // ratio must be between 1.3 and 1.52, or at least 2.6; a 10×14 box (1.4) passes, while
            // 10×20 (2.0) is skipped.
            if (!reg.Keep) continue;
            var mb = new List<int>();
            for (int k = 0; k < b; k++) if (kw[k].Regiao == reg.Id) mb.Add(k);
            if (mb.Count == 0) continue;
            double bx = reg.Bbox[0], by = reg.Bbox[1];
            double bw = reg.Bbox[2] - bx, bh = reg.Bbox[3] - by;
            if (System.Math.Min(bw, bh) < 5) continue;
            double asp = System.Math.Max(bw, bh) / System.Math.Min(bw, bh);
            if (!((1.3 <= asp && asp <= 1.52) || asp >= 2.6)) continue;
            // lados: membros com as duas pontas junto a uma aresta do bbox
            var porEspessura = new Dictionary<char, List<int>>();
            double hMax = System.Math.Max(bw, bh);
            foreach (int k in mb)
                foreach (var (lado, beta, eixoL) in new (char, double, double)[] { ('L', bx, bh), ('R', reg.Bbox[2], bh), ('B', by, bw), ('T', reg.Bbox[3], bw) })
                {
                    // For L and R both x ends are compared with the box x edge, and for B and T
                    // the y ends. The tolerance is 2% of the longer side, and length must reach
                    // 30% of that side. An axis can land in more than one side list.
                    double perp = (lado == 'L' || lado == 'R') ? ax0[k] : ay0[k];
                    double fim = lado == 'L' || lado == 'R' ? ax1[k] : ay1[k];
                    if (System.Math.Abs(perp - beta) < 0.02 * hMax && System.Math.Abs(fim - beta) < 0.02 * hMax && Ln[k] >= 0.3 * eixoL && !regL[k])
                    {
                        if (!porEspessura.TryGetValue(lado, out var l)) porEspessura[lado] = l = new List<int>();
                        l.Add(k);
                    }
                }
            double perimetro = System.Linq.Enumerable.Sum(porEspessura.Values, l => System.Linq.Enumerable.Sum(l, k => Ln[k]));
            // At least three sides must be present, with total length ≥ 0.8·(bw+bh)·sides/2. A
            // 10×14 box needs 28.8 with three sides or 38.4 with four. Qualifying members become
            // "moldura", overriding earlier types.
            if (porEspessura.Count >= 3 && perimetro >= 0.8 * (bw + bh) * (porEspessura.Count / 2.0))
                foreach (var l in porEspessura.Values)
                    foreach (int k in l)
                        kw[k].Tipo = "moldura";
        }

        // ------ regiões baixas ------
        // Uma região é baixa quando um padrão repetitivo domina ou quando, havendo
        // cômodos, nenhum lado dela está em cômodo aberto e não há porta/janela nem vão.
        foreach (var reg in regs)
        {
            if (!reg.Keep) continue;
            var mb = new List<int>();
            for (int k = 0; k < b; k++) if (kw[k].Regiao == reg.Id) mb.Add(k);
            if (mb.Count == 0) continue;
            // This step runs after the frame step, so axes retyped as "moldura" count toward
            // parede length only if PADRAO_TIPOS holds that label.
            double compTotal = System.Linq.Enumerable.Sum(mb, k => Ln[k]);
            double compV1 = System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(mb, k => PADRAO_TIPOS.Contains(kw[k].Tipo)), k => Ln[k]);
            double compStd = System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(mb, k => kw[k].Tipo == "parede"), k => Ln[k]);
            int stdFech = System.Linq.Enumerable.Count(mb, k => regL[k]);
            int stdFxPorta = System.Linq.Enumerable.Count(mb, k => kw[k].Tipo == "parede" && evPo[k] && regL[k]);
            // A pattern dominates when pattern length is at least 35% of the total and "parede"
            // length is below 50%. It also needs fewer than two "parede" axes with door and regL,
            // or "parede" below 25%. For a total of 20, pattern 8 and parede 9 dominate if such
            // door axes number under two.
            string catMob = compV1 >= 0.35 * compTotal && compStd < 0.5 * compTotal && (stdFxPorta < 2 || compStd < 0.25 * compTotal) ? "padrao repetitivo domina" : null;
            // The second rule needs rooms to exist, no member with regL, a total length of at
            // least 15, no door or window evidence and reg.Sim equal to 0.
            if (catMob == null && comodos.Count > 0 && stdFech == 0 && compTotal >= 15)
                if (!System.Linq.Enumerable.Any(mb, k => evPo[k] || evJa[k]) && reg.Sim == 0)
                    catMob = "nenhum comodo fechado com porta/janela e nenhum vao provado";
            // Baixa is only ever set to true here, never cleared.
            if (catMob != null) { reg.Baixa = true; reg.Motivo = catMob; }
        }
    }
}
