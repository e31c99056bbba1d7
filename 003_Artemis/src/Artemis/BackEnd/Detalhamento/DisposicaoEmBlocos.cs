/*
 * Lays out the tags of clusters of nearby elements as one block beside each cluster, and reports
 * counts of what was tried, rejected and placed. Resolver drops elements without a positive tag
 * size or with an anchor outside the crop. It joins the rest into groups by anchor distance, and
 * for each large enough group it tries every family and mirror over a range of clearances,
 * building slots with _Pegada and testing them with _Valido. Lengths are given in paper
 * millimetres and turned into view units with FtPorMm. Heads and leaders of each accepted block go
 * into lists that later groups are tested against, so earlier groups take space first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>Obstaculo da disposicao em blocos: retangulo girado (centro, meias medidas, angulo).
    /// Duro (tag, texto, linha de chamada): nem cabeca nem linha. Mole (fisico): a cabeca nao pousa e a
    /// linha nao cruza (D-412). LinhaPodeCruzar: so a cabeca desvia.</summary>
    public sealed class ObstBloco
    {
        /// <summary>
        /// Centre, half sizes and rotation as cosine and sine; the defaults cosA 1 and sinA 0 give
        /// an unrotated rectangle, which is how _Cabeca and the element bodies are built.
        /// </summary>
        public double cU, cV, hU, hV, cosA = 1.0, sinA;
        public long Id;
        public bool Duro;
        public bool LinhaPodeCruzar;
    }

    /// <summary>
    /// Disposicao em blocos: as tags de um grupo de elementos proximos saem juntas, numa pegada
    /// (coluna, cascata, escalonado, linha, split, lateral) ao lado do grupo, com leader em L ate a
    /// ponta de cada elemento. O bloco so e aceito com todas as cabecas no recorte e livres, e nenhuma
    /// linha cruzando fisico, anotacao, corpo alheio, outra linha, outra cabeca ou bloco ja aceito; o
    /// resto segue o motor de sempre.
    /// </summary>
    public static class DisposicaoEmBlocos
    {
        /// <summary>
        /// For each group, picks the valid slot set with the lowest total leader length (head to
        /// corner plus corner to tip). For each family and mirror it takes only the smallest
        /// clearance that validates.
        /// </summary>
        public static ResultadoBlocos Resolver(List<ElemBloco> elems, List<ObstBloco> obst, double[] viewUv, ParamBlocos p)
        {
            Stopwatch sw = Stopwatch.StartNew();
            double ft = p.FtPorMm;
            ResultadoBlocos res = new ResultadoBlocos { KMin = p.KMin, Total = elems.Count, AfastamentoMmLog = p.AfastamentoMm, AfastamentoFt = p.AfastamentoMm * ft };
            obst = obst ?? new List<ObstBloco>();
            // Bodies stay index-aligned with elems, with null where an element has no body, so
            // _Valido can skip the slot's own element by index.
            List<ObstBloco> corpos = elems.Select(e => e.TemCorpo ? new ObstBloco { cU = 0.5 * (e.BuMin + e.BuMax), cV = 0.5 * (e.BvMin + e.BvMax), hU = 0.5 * (e.BuMax - e.BuMin), hV = 0.5 * (e.BvMax - e.BvMin), Id = e.Id } : null).ToList();
            List<int> validos = new List<int>();
            for (int i = 0; i < elems.Count; i++)
            {
                // The negated comparisons also reject NaN sizes.
                if (!(elems[i].W > 0) || !(elems[i].H > 0)) { res.SemCaixa++; continue; }
                // A zero half size and a zero margin make this a plain inclusive point-in-crop
                // test on the anchor.
                if (viewUv != null && !_DentroDoRecorte(elems[i].Au, elems[i].Av, 0, 0, viewUv, 0)) { res.ForaRecorte++; continue; }
                validos.Add(i);
            }
            var aceitasCabecas = new List<ObstBloco>();
            var aceitasLinhas = new List<double[]>();
            foreach (List<int> grupo in _Grupos(elems, validos, p.RaioGrupoMm * ft))
            {
                res.Grupos++;
                // Histogram of group sizes, including groups that are then skipped for being below
                // KMin.
                res.TamGrupos[grupo.Count] = res.TamGrupos.TryGetValue(grupo.Count, out int n) ? n + 1 : 1;
                if (grupo.Count < p.KMin) continue;
                Stopwatch swGrupo = Stopwatch.StartNew();
                BlocoBloco melhor = null;
                int validosAchados = 0, aposPrimeiro = 0;
                bool parar = false;
                foreach (string familia in p.Familias)
                {
                    foreach (bool espelho in new[] { false, true })
                    {
                        if (parar) break;
                        res.Tentados++;
                        // Clearances run from AfastMinMm to AfastMaxMm in PassoMm steps; the small
                        // epsilon keeps the last step when float accumulation lands just past the
                        // maximum.
                        for (double afMm = p.AfastMinMm; afMm <= p.AfastMaxMm + 1e-9; afMm += p.PassoMm)
                        {
                            // The time budget is per group and is only checked here, so a single
                            // _Pegada and _Valido pass can run past it.
                            if (swGrupo.ElapsedMilliseconds > p.MsOrcamento) { res.EstourouTempo = true; parar = true; break; }
                            List<SlotBloco> slots = _Pegada(familia, espelho, grupo, elems, afMm * ft, p);
                            // Null only comes from the mirrored split, which has no layout.
                            if (slots == null) break;
                            res.Posicoes += slots.Count;
                            // Once a first valid block exists, each further candidate position
                            // counts toward CandidatosAposPrimeiro, whether or not it turns out
                            // valid.
                            if (melhor != null && ++aposPrimeiro > p.CandidatosAposPrimeiro) { parar = true; break; }
                            if (!_Valido(slots, elems, corpos, obst, viewUv, aceitasCabecas, aceitasLinhas, p, res)) continue;
                            double custo = slots.Sum(s => _Len(s.Hu, s.Hv, s.Cu, s.Cv) + _Len(s.Cu, s.Cv, s.Tu, s.Tv));
                            if (melhor == null || custo < melhor.Custo)
                                melhor = new BlocoBloco { Familia = familia, Lado = _Lado(familia, espelho), Espelho = espelho, Slots = slots, Custo = custo, Folga = afMm, Densidade = slots.Count };
                            if (++validosAchados >= p.ValidosParaEscolher) parar = true;
                            // After the first valid clearance for this family and mirror, larger
                            // clearances for it are not tried.
                            break;
                        }
                        // Split ignores the mirror, so its second pass is skipped.
                        if (familia == "split") break;
                    }
                    if (parar) break;
                }
                if (melhor == null) continue;
                res.Blocos.Add(melhor);
                res.Aceitos++;
                res.Colocadas += melhor.Slots.Count;
                // Afastados counts blocks whose chosen clearance reached the configured
                // AfastamentoMm.
                if (melhor.Folga >= p.AfastamentoMm - 1e-9) res.Afastados++;
                foreach (SlotBloco s in melhor.Slots)
                {
                    // Heads are stored without the obstacle margin; _Valido grows the new head
                    // instead, so the margin is applied once.
                    aceitasCabecas.Add(_Cabeca(s, 0));
                    aceitasLinhas.Add(new[] { s.Hu, s.Hv, s.Cu, s.Cv });
                    aceitasLinhas.Add(new[] { s.Cu, s.Cv, s.Tu, s.Tv });
                }
            }
            res.Ms = sw.ElapsedMilliseconds;
            return res;
        }

        // Grupos por vizinhanca das pontas (uniao-busca): duas pontas a ate o raio ficam juntas.
        private static List<List<int>> _Grupos(List<ElemBloco> elems, List<int> validos, double raio)
        {
            // Union-find over element indices, with path compression in the recursive raiz. Every
            // pair of valid anchors within raio is joined, and joins chain: anchors at u 0, 3 and
            // 6 with raio 4 form one group even though the ends are 6 apart.
            int[] pai = new int[elems.Count];
            for (int i = 0; i < pai.Length; i++) pai[i] = i;
            Func<int, int> raiz = null;
            raiz = i => pai[i] == i ? i : (pai[i] = raiz(pai[i]));
            for (int a = 0; a < validos.Count; a++)
                for (int b = a + 1; b < validos.Count; b++)
                    if (_Len(elems[validos[a]].Au, elems[validos[a]].Av, elems[validos[b]].Au, elems[validos[b]].Av) <= raio)
                        pai[raiz(validos[a])] = raiz(validos[b]);
            // Groups are keyed by root after all unions, so each valid index lands in exactly one
            // group.
            return validos.GroupBy(i => raiz(i)).Select(g => g.ToList()).ToList();
        }

        private static string _Lado(string familia, bool espelho)
        {
            if (familia == "split") return "ambos";
            if (familia == "linha") return espelho ? "abaixo" : "acima";
            return espelho ? "esquerda" : "direita";
        }

        // A pegada da familia: cabecas empilhadas ao lado do grupo (ou em linha acima/abaixo), leader em L.
        private static List<SlotBloco> _Pegada(string familia, bool espelho, List<int> grupo, List<ElemBloco> elems, double afast, ParamBlocos p)
        {
            // Bounding box of the group's anchors, used to centre the block and to place it beyond
            // the outermost anchor.
            double folga = p.FolgaMm * p.FtPorMm;
            double u0 = grupo.Min(i => elems[i].Au), u1 = grupo.Max(i => elems[i].Au);
            double v0 = grupo.Min(i => elems[i].Av), v1 = grupo.Max(i => elems[i].Av);
            var slots = new List<SlotBloco>();
            if (familia == "linha")
            {
                // Heads sit in one row ordered by anchor u and centred on the group's mid u, above
                // the highest anchor, or below the lowest when mirrored. Example: widths 2 and 2,
                // gap 1 and anchors at u 0 and 10 give a row width of 5 starting at 2.5, so the
                // heads centre at 3.5 and 6.5.
                List<int> ord = grupo.OrderBy(i => elems[i].Au).ToList();
                double largura = ord.Sum(i => elems[i].W) + folga * (ord.Count - 1);
                double hMax = ord.Max(i => elems[i].H);
                double hv = espelho ? v0 - afast - hMax / 2 : v1 + afast + hMax / 2;
                double u = 0.5 * (u0 + u1) - largura / 2;
                foreach (int i in ord)
                {
                    ElemBloco e = elems[i];
                    double hu = u + e.W / 2;
                    // The leader goes vertically from the head to the anchor's v, then
                    // horizontally to the anchor.
                    slots.Add(new SlotBloco { Elem = i, Id = e.Id, W = e.W, H = e.H, Hu = hu, Hv = hv, Cu = hu, Cv = e.Av, Tu = e.Au, Tv = e.Av, PrimeiroVertical = true });
                    u += e.W + folga;
                }
                return slots;
            }
            if (familia == "split")
            {
                if (espelho) return null;
                List<int> porU = grupo.OrderBy(i => elems[i].Au).ToList();
                // The left column takes the lower half by u, rounding down: 5 elements give 2 left
                // and 3 right.
                int meio = porU.Count / 2;
                List<SlotBloco> esq = _Pegada("coluna", true, porU.Take(meio).ToList(), elems, afast, p);
                List<SlotBloco> dir = _Pegada("coluna", false, porU.Skip(meio).ToList(), elems, afast, p);
                if (esq == null || dir == null) return null;
                esq.AddRange(dir);
                return esq;
            }
            if (grupo.Count == 0) return slots;
            double s = espelho ? -1 : 1;
            // Columns stack heads top to bottom in anchor v order, centred on the group's mid v,
            // with the column centre afast plus half the widest tag beyond the outermost anchor.
            List<int> porV = grupo.OrderByDescending(i => elems[i].Av).ToList();
            double wMax = porV.Max(i => elems[i].W);
            double baseU = espelho ? u0 - afast - wMax / 2 : u1 + afast + wMax / 2;
            // Cascata stretches each row height by 1 plus CascataPassoW and shifts row k outward
            // by k times CascataPassoW times its height; escalonado shifts odd rows outward by
            // EscalonadoW times the width.
            double passoV = familia == "cascata" ? 1.0 + p.CascataPassoW : 1.0;
            double altura = porV.Sum(i => elems[i].H * passoV) + folga * (porV.Count - 1);
            double v = 0.5 * (v0 + v1) + altura / 2;
            for (int k = 0; k < porV.Count; k++)
            {
                ElemBloco e = elems[porV[k]];
                double du = familia == "cascata" ? k * p.CascataPassoW * e.H
                    : familia == "escalonado" ? (k % 2) * p.EscalonadoW * e.W : 0.0;
                double hu = baseU + s * du;
                double hv = v - e.H * passoV / 2;
                // Here the leader is horizontal from the head to the anchor's u, then vertical to
                // the anchor.
                slots.Add(new SlotBloco { Elem = porV[k], Id = e.Id, W = e.W, H = e.H, Hu = hu, Hv = hv, Cu = e.Au, Cv = hv, Tu = e.Au, Tv = e.Av, PrimeiroVertical = false });
                v -= e.H * passoV + folga;
            }
            return slots;
        }

        // Todas as cabecas no recorte e livres; nenhuma linha por cima do que nao pode.
        private static bool _Valido(List<SlotBloco> slots, List<ElemBloco> elems, List<ObstBloco> corpos, List<ObstBloco> obst, double[] viewUv,
                                    List<ObstBloco> aceitasCabecas, List<double[]> aceitasLinhas, ParamBlocos p, ResultadoBlocos res)
        {
            double ft = p.FtPorMm;
            double folgaObst = p.FolgaObstMm * ft, folgaPonta = p.FolgaPontaMm * ft;
            // Heads of this block without margin, for the leader-versus-head tests below.
            List<ObstBloco> cabecas = slots.Select(s => _Cabeca(s, 0)).ToList();
            foreach (SlotBloco s in slots)
            {
                // Only the first failing reason is counted in res, because each test returns at
                // once.
                if (viewUv != null && !_DentroDoRecorte(s.Hu, s.Hv, s.W / 2, s.H / 2, viewUv, p.MargemCropMm * ft)) { res.RejRecorte++; return false; }
                ObstBloco cab = _Cabeca(s, folgaObst);
                // The grown head is tested against every body, including the body of the element
                // it labels.
                if (obst.Any(o => _Sobrepoe(cab, o)) || corpos.Any(c => c != null && _Sobrepoe(cab, c))
                    || aceitasCabecas.Any(c => _Sobrepoe(cab, c))) { res.RejCabeca++; return false; }
            }
            for (int a = 0; a < slots.Count; a++)
            {
                SlotBloco s = slots[a];
                // O ultimo trecho para um pouco antes da ponta: o tubo ligado nela nao conta como cruzamento.
                double len = _Len(s.Cu, s.Cv, s.Tu, s.Tv);
                // Example: a 10 ft last segment with a 2 ft tip clearance keeps f at 0.8, so the
                // test stops 2 ft short. A segment no longer than the clearance shrinks to the
                // corner point and is skipped below.
                double f = len > folgaPonta ? (len - folgaPonta) / len : 0.0;
                double[][] trechos = { new[] { s.Hu, s.Hv, s.Cu, s.Cv }, new[] { s.Cu, s.Cv, s.Cu + (s.Tu - s.Cu) * f, s.Cv + (s.Tv - s.Cv) * f } };
                foreach (double[] q in trechos)
                {
                    if (_Len(q[0], q[1], q[2], q[3]) < 1e-9) continue;
                    foreach (ObstBloco o in obst)
                    {
                        // Hard and soft obstacles both block leaders; only LinhaPodeCruzar lets
                        // one through, and the two counters just record which kind blocked.
                        if (o.LinhaPodeCruzar || !_SegCruza(q, o)) continue;
                        if (o.Duro) res.RejLinhaDuro++; else res.RejLinhaFisico++;
                        return false;
                    }
                    for (int i = 0; i < corpos.Count; i++)
                        if (i != s.Elem && corpos[i] != null && _SegCruza(q, corpos[i])) { res.RejLinhaCorpo++; return false; }
                    for (int b = 0; b < slots.Count; b++)
                    {
                        if (b == a) continue;
                        if (_SegCruza(q, cabecas[b])) { res.RejLinhaCabeca++; return false; }
                        SlotBloco t = slots[b];
                        // Other slots' segments are tested at full length; touching at an end does
                        // not count as crossing in _SegSeg.
                        if (_SegSeg(q, new[] { t.Hu, t.Hv, t.Cu, t.Cv }) || _SegSeg(q, new[] { t.Cu, t.Cv, t.Tu, t.Tv })) { res.RejLinhaLinha++; return false; }
                    }
                    if (aceitasCabecas.Any(c => _SegCruza(q, c)) || aceitasLinhas.Any(l => _SegSeg(q, l))) { res.RejLinhaAceita++; return false; }
                }
            }
            return true;
        }

        private static ObstBloco _Cabeca(SlotBloco s, double folga)
        {
            // Axis-aligned hard rectangle of the tag head, grown on each side by folga.
            return new ObstBloco { cU = s.Hu, cV = s.Hv, hU = s.W / 2 + folga, hV = s.H / 2 + folga, Id = s.Id, Duro = true };
        }

        private static bool _DentroDoRecorte(double u, double v, double hu, double hv, double[] uv, double margem)
        {
            // uv holds uMin, uMax, vMin and vMax; the box with half sizes hu and hv must lie
            // inside the crop shrunk by margin on every side.
            return u - hu >= uv[0] + margem && u + hu <= uv[1] - margem && v - hv >= uv[2] + margem && v + hv <= uv[3] - margem;
        }

        private static double _Len(double u0, double v0, double u1, double v1)
        {
            return Math.Sqrt((u1 - u0) * (u1 - u0) + (v1 - v0) * (v1 - v0));
        }

        // Dois retangulos girados se sobrepoem (eixos separadores dos dois).
        private static bool _Sobrepoe(ObstBloco a, ObstBloco b)
        {
            // Separating-axis test on the two edge directions of each rectangle. On each axis the
            // projected half extents are summed and compared with the projected centre distance.
            // The strict comparison means rectangles that only touch still count as overlapping.
            double du = b.cU - a.cU, dv = b.cV - a.cV;
            foreach (double[] eixo in new[] { new[] { a.cosA, a.sinA }, new[] { -a.sinA, a.cosA }, new[] { b.cosA, b.sinA }, new[] { -b.sinA, b.cosA } })
            {
                double ra = a.hU * Math.Abs(eixo[0] * a.cosA + eixo[1] * a.sinA) + a.hV * Math.Abs(-eixo[0] * a.sinA + eixo[1] * a.cosA);
                double rb = b.hU * Math.Abs(eixo[0] * b.cosA + eixo[1] * b.sinA) + b.hV * Math.Abs(-eixo[0] * b.sinA + eixo[1] * b.cosA);
                if (Math.Abs(du * eixo[0] + dv * eixo[1]) > ra + rb) return false;
            }
            return true;
        }

        // O segmento entra no retangulo girado (recorte de Liang-Barsky no referencial do retangulo).
        private static bool _SegCruza(double[] q, ObstBloco o)
        {
            // Endpoints are rotated into the rectangle's frame, so the rectangle becomes the box
            // from -hU to hU and -hV to hV.
            double x0 = (q[0] - o.cU) * o.cosA + (q[1] - o.cV) * o.sinA, y0 = -(q[0] - o.cU) * o.sinA + (q[1] - o.cV) * o.cosA;
            double x1 = (q[2] - o.cU) * o.cosA + (q[3] - o.cV) * o.sinA, y1 = -(q[2] - o.cU) * o.sinA + (q[3] - o.cV) * o.cosA;
            double t0 = 0, t1 = 1, dx = x1 - x0, dy = y1 - y0;
            double[] pp = { -dx, dx, -dy, dy }, qq = { x0 + o.hU, o.hU - x0, y0 + o.hV, o.hV - y0 };
            for (int i = 0; i < 4; i++)
            {
                // A segment parallel to a side and outside it misses. Otherwise each side narrows
                // the kept interval [t0, t1], and any interval left, even a single touch point,
                // counts as entering.
                if (Math.Abs(pp[i]) < 1e-12) { if (qq[i] < 0) return false; continue; }
                double r = qq[i] / pp[i];
                if (pp[i] < 0) t0 = Math.Max(t0, r); else t1 = Math.Min(t1, r);
                if (t0 > t1) return false;
            }
            return true;
        }

        // Cruzamento proprio de dois segmentos (tocar na ponta nao conta).
        private static bool _SegSeg(double[] a, double[] b)
        {
            // or gives twice the signed area of the triangle, that is, which side of the first
            // line the third point lies on.
            Func<double, double, double, double, double, double, double> or = (ax, ay, bx, by, cx, cy) => (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
            double d1 = or(a[0], a[1], a[2], a[3], b[0], b[1]), d2 = or(a[0], a[1], a[2], a[3], b[2], b[3]);
            double d3 = or(b[0], b[1], b[2], b[3], a[0], a[1]), d4 = or(b[0], b[1], b[2], b[3], a[2], a[3]);
            // Each segment's ends must lie strictly on opposite sides of the other segment's line;
            // collinear or touching cases fall inside the 1e-12 band and return false.
            return ((d1 > 1e-12 && d2 < -1e-12) || (d1 < -1e-12 && d2 > 1e-12)) && ((d3 > 1e-12 && d4 < -1e-12) || (d3 < -1e-12 && d4 > 1e-12));
        }
    }
}
