/*
 * Scores candidate placements of dimension lines and their texts against a drawing scene. Each
 * penalty goes into an integer slot of a Vet cost vector, and each penalty name can also be
 * counted in an optional dictionary. CustoBase scores a dimension's line and callouts against
 * tags, levels, pieces, furniture, walls, tubes and leaders. CustoTexto scores one text box, and
 * CustoPar scores the conflicts between two dimensions. DetalheEstatico runs the first two into
 * one count table, and EDuro checks that table against DUROS_NOMES. The slot index is the severity
 * class: 0 for hard conflicts, 1 for leaving the view, 5 for weighted cost, then 2 and 3 for
 * crossings, 7 for a line inside the room and 9 for distance bands.
 */
using System.Collections.Generic;
using System;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento.Cotas
{
    public static class Pontuacao
    {
        /// <summary>
        /// Adds w to slot idx but counts the name only once per call, whatever the weight, so cnt
        /// holds occurrences while k holds weighted totals. A null cnt skips counting.
        /// </summary>
        private static void Add(Vet k, OrdDict<string, int> cnt, string nome, int idx, int w)
        {
            k.Iv[idx] += w;
            if (cnt != null)
                cnt[nome] = (cnt.TryGetValue(nome, out int a) ? a : 0) + 1;
        }

        /// <summary>
        /// Reads the weighted total already in slot 5, so call it after all costs are summed. Once
        /// that total reaches TETO_DURO_NOTA, it adds one hard conflict in slot 0.
        /// </summary>
        public static Vet Fechar(ParametrosCotas P, Vet k, OrdDict<string, int> cnt = null)
        {
            if (k.Iv[5] >= P.TETO_DURO_NOTA)
                Add(k, cnt, "nota >= teto (D-076)", 0, 1);
            return k;
        }

        /// <summary>
        /// The test is inclusive on every edge, with 1e-6 of slack, so a point lying exactly on the
        /// crop border still counts as inside.
        /// </summary>
        private static bool PontoDentro(Pt pt, Caixa b) =>
            b.X1 - 1e-6 <= pt.X && pt.X <= b.X2 + 1e-6 && b.Y1 - 1e-6 <= pt.Y && pt.Y <= b.Y2 + 1e-6;

        /// <summary>
        /// True only when ln is exactly vertical or horizontal and s runs within 0.3 of the same
        /// direction. The midline of s must also lie within tol of ln. Their shared extent must
        /// exceed 1. Example: ln at y 0..10 and s at y 5..20 overlap from 5 to 10, a length of 5,
        /// so the result is true.
        /// </summary>
        private static bool ParaleloSobre(Seg ln, Seg s, double tol)
        {
            double ax = ln.X0, ay = ln.Y0, bx = ln.X1, by = ln.Y1, cx = s.X0, cy = s.Y0, dx = s.X1, dy = s.Y1;
            if (Math.Abs(ax - bx) < 1e-9 && Math.Abs(cx - dx) < 0.3 && Math.Abs(ax - (cx + dx) / 2) < tol)
            {
                double ov = Math.Max(Math.Min(ay, by), Math.Min(cy, dy));
                return Math.Min(Math.Max(ay, by), Math.Max(cy, dy)) - ov > 1;
            }
            if (Math.Abs(ay - by) < 1e-9 && Math.Abs(cy - dy) < 0.3 && Math.Abs(ay - (cy + dy) / 2) < tol)
            {
                double ov = Math.Max(Math.Min(ax, bx), Math.Min(cx, dx));
                return Math.Min(Math.Max(ax, bx), Math.Max(cx, dx)) - ov > 1;
            }
            return false;
        }

        /// <summary>
        /// Scales penalty linearly from PESO_PROXIMIDADE at distance 0 or less down toward 0 at
        /// FOLGA_VISIVEL_MM. Example: weight 10, limit 5 and d=2 give 10*3/5=6. The 1e-9 stops an
        /// exact 6 from becoming 7 through Ceiling.
        /// </summary>
        private static int Prox(ParametrosCotas P, double d)
        {
            double perto = P.FOLGA_VISIVEL_MM;
            return (int)Math.Ceiling(P.PESO_PROXIMIDADE * (perto - Math.Max(d, 0)) / perto - 1e-9);
        }

        /// <summary>
        /// Converts the target offset from centimetres to millimetres, divides by the scene scale
        /// and keeps at least ALVO_AFAST_MIN_MM. Example: 50 cm at scale 50 gives 10 mm.
        /// </summary>
        public static double AlvoAfastMm(Cena c) =>
            Math.Max(c.P.ALVO_AFAST_MIN_MM, (double)c.P.ALVO_AFAST_CM * 10 / c.Escala);

        /// <summary>
        /// Charges slot 5 only when d is below the visible gap. That keeps Prox's argument inside
        /// the range where its formula is positive.
        /// </summary>
        private static void Perto(ParametrosCotas P, Vet k, OrdDict<string, int> cnt, string nome, double d)
        {
            if (d < P.FOLGA_VISIVEL_MM)
                Add(k, cnt, nome, 5, Prox(P, d));
        }

        /// <summary>
        /// Uses the same parallel and overlap tests as ParaleloSobre but without a distance
        /// tolerance. It returns the gap from ln to the midline of s minus r, which goes negative
        /// when ln lies within the tube radius. Returns null when the segments are not parallel or
        /// overlap by 1 or less.
        /// </summary>
        private static double? FolgaParalela(Seg ln, Seg s, double r)
        {
            double ax = ln.X0, ay = ln.Y0, bx = ln.X1, by = ln.Y1, cx = s.X0, cy = s.Y0, dx = s.X1, dy = s.Y1;
            if (Math.Abs(ax - bx) < 1e-9 && Math.Abs(cx - dx) < 0.3)
            {
                double ov = Math.Max(Math.Min(ay, by), Math.Min(cy, dy));
                if (!(Math.Min(Math.Max(ay, by), Math.Max(cy, dy)) - ov > 1)) return null;
                return Math.Abs(ax - (cx + dx) / 2) - r;
            }
            if (Math.Abs(ay - by) < 1e-9 && Math.Abs(cy - dy) < 0.3)
            {
                double ov = Math.Max(Math.Min(ax, bx), Math.Min(cx, dx));
                if (!(Math.Min(Math.Max(ax, bx), Math.Max(cx, dx)) - ov > 1)) return null;
                return Math.Abs(ay - (cy + dy) / 2) - r;
            }
            return null;
        }

        /// <summary>
        /// For an exactly horizontal or vertical line beside a box, returns the distance to the
        /// nearer box edge parallel to it. Null when the overlap along the line is 1 or less, or
        /// when the line's coordinate falls inside the box's span.
        /// </summary>
        private static double? FolgaLinhaCaixaParalela(Seg ln, Caixa b)
        {
            double ax = ln.X0, ay = ln.Y0, bx = ln.X1, by = ln.Y1;
            if (Math.Abs(ay - by) < 1e-9)
            {
                double ov = Math.Max(Math.Min(ax, bx), b.X1);
                if (Math.Min(Math.Max(ax, bx), b.X2) - ov <= 1 || (b.Y1 <= ay && ay <= b.Y2)) return null;
                return Math.Min(Math.Abs(ay - b.Y1), Math.Abs(ay - b.Y2));
            }
            if (Math.Abs(ax - bx) < 1e-9)
            {
                double ov = Math.Max(Math.Min(ay, by), b.Y1);
                if (Math.Min(Math.Max(ay, by), b.Y2) - ov <= 1 || (b.X1 <= ax && ax <= b.X2)) return null;
                return Math.Min(Math.Abs(ax - b.X1), Math.Abs(ax - b.X2));
            }
            return null;
        }

        /// <summary>
        /// The weighted points are built once and stored in c.Dens. Later changes to the scene's
        /// lists do not reach this cache unless Dens is cleared.
        /// </summary>
        public static List<(double X, double Y, double W)> PontosDensidade(Cena c)
        {
            if (c.Dens != null) return c.Dens;
            var sm = c.P;
            var pts = new List<(double X, double Y, double W)>();
            // Each tag box, piece box and furniture box gives its centre, weighted by its area up
            // to DENS_CAP_AREA.
            foreach (var e in c.Tags.Select(t => t.Caixa).Concat(c.Pecas.Select(p => p.B)).Concat(c.Moveis))
                pts.Add(((e.X1 + e.X2) / 2, (e.Y1 + e.Y2) / 2, Math.Min(Geo.Area(e), sm.DENS_CAP_AREA)));
            foreach (var tb in c.Tubos)
            {
                var s = tb.S;
                // A tube's weight is the area of a band around its segment: length times twice the
                // radius, with a radius of at least 0.25, capped like the boxes.
                double comp = Math.Pow(Math.Pow(s.X1 - s.X0, 2) + Math.Pow(s.Y1 - s.Y0, 2), 0.5);
                pts.Add(((s.X0 + s.X1) / 2, (s.Y0 + s.Y1) / 2, Math.Min(comp * 2 * Math.Max(tb.R, 0.25), sm.DENS_CAP_AREA)));
            }
            c.Dens = pts;
            return pts;
        }

        /// <summary>
        /// Sums inverse squared distances, with DENS_EPS keeping a point at the query position
        /// finite. The sum is then squashed into the range 0 to below 4. Example: a sum equal to
        /// DENS_K gives 2, and an empty scene gives 0.
        /// </summary>
        public static double DensidadeLocal(Cena c, double x, double y)
        {
            double tot = 0;
            foreach (var pd in PontosDensidade(c))
            {
                double dx = pd.X - x, dy = pd.Y - y;
                tot += pd.W / (dx * dx + dy * dy + c.P.DENS_EPS);
            }
            return 4 * tot / (tot + c.P.DENS_K);
        }

        /// <summary>
        /// proprios holds the element ids of the dimension's own targets. Those are excluded from
        /// collision checks and instead charged by the own-element offset rule near the end.
        /// </summary>
        public static Vet CustoBase(Cena c, GeoCota g, HashSet<string> proprios, OrdDict<string, int> cnt = null)
        {
            var sm = c.P;
            Vet k = Vet.Z();
            var L = g.Linha;
            if (!PontoDentro(L.A, c.Crop) || !PontoDentro(L.B, c.Crop))
                Add(k, cnt, "fora da vista", 1, 1);
            // Dividing by c.F turns drawing length into centimetres. Only the part beyond
            // AFASTAMENTO_LIVRE_CM is charged, per metre. Example: 350 cm with 150 free and weight
            // 3 gives round(2*3)=6.
            double comp = Math.Sqrt(Math.Pow(L.X1 - L.X0, 2) + Math.Pow(L.Y1 - L.Y0, 2)) / c.F;
            int extra = (int)Math.Round(Math.Max(0, comp - sm.AFASTAMENTO_LIVRE_CM) / 100 * sm.PESO_AFASTAMENTO_POR_M);
            if (extra > 0) Add(k, cnt, "cota longa (D-804)", 5, extra);
            double fo = sm.FOLGA_OBST_MM;
            // Tag boxes are expanded once here and reused by the callout loop below, so both loops
            // see the same inflated boxes.
            var tagB = new List<Caixa>(); foreach (var t in c.Tags) tagB.Add(Geo.Expandir(t.Caixa, fo));
            var leads = new List<Seg>(); foreach (var t in c.Tags) if (t.Leader != null) leads.Add(t.Leader.Value); leads.AddRange(c.LeadersExtra);
            for (int i = 0; i < c.Tags.Count; i++)
                if (Geo.SegCaixa(L, tagB[i])) Add(k, cnt, "linha x tag", 0, 1);
            foreach (var nv in c.Niveis)
                if (Geo.SegCaixa(L, nv.Cabeca)) Add(k, cnt, "linha x nivel (cabeca)", 0, 1);
            for (int i = 0; i < c.Pecas.Count; i++)
            {
                var op = c.Pecas[i];
                if (proprios.Contains(op.Elem)) continue;
                if (Geo.SegCaixa(L, Geo.Expandir(op.B, fo))) Add(k, cnt, "linha x peca", 5, sm.PesoCat(op.Cat));
            }
            foreach (var m in c.Moveis)
                if (Geo.SegCaixa(L, Geo.Expandir(m, fo))) Add(k, cnt, "linha x movel", 5, sm.PESO_OUTRO_FISICO);
            foreach (var pc in c.Paredes)
                if (Geo.CompDentro(L, pc) > c.TipoCota.ExtLinhaMm + 1) Add(k, cnt, "linha dentro da parede", 5, sm.PESO_OUTRO_FISICO);
            // Builds the line's bounding box grown by r, so a tube is tested against a box around
            // the line rather than against the line itself.
            static Caixa CaixaSeg(Seg s, double r) => new Caixa(Math.Min(s.X0, s.X1) - r, Math.Min(s.Y0, s.Y1) - r, Math.Max(s.X0, s.X1) + r, Math.Max(s.Y0, s.Y1) + r);
            foreach (var tb in c.Tubos)
            {
                if (!proprios.Contains(tb.Elem) && Geo.SegCaixa(tb.S, CaixaSeg(L, tb.R)))
                    Add(k, cnt, "linha x tubo", 5, sm.PESO_TUBO);
                // A line lying along a tube within its radius plus the obstacle gap is hard, not
                // just costly.
                if (ParaleloSobre(L, tb.S, tb.R + fo))
                    Add(k, cnt, "linha sobre tubo", 0, 1);
            }
            foreach (Seg le in leads)
                if (Geo.SegSeg(L, le, 1e-4) != null) Add(k, cnt, "linha x leader", 5, sm.PESO_CRUZA_LEADER);
            // Callouts pay half the line weights, with integer division, so a weight of 1 becomes
            // 0.
            foreach (var (sg, txt) in g.Chamadas)
            {
                for (int i = 0; i < c.Tags.Count; i++)
                {
                    var t = c.Tags[i]; var cb = tagB[i];
                    double ax = t.Ancora.X, ay = t.Ancora.Y;
                    // A callout starting within 2 units of the tag anchor is tested against the
                    // bare tag box rather than the expanded one.
                    bool chama = Math.Pow(Math.Pow(sg.X0 - ax, 2) + Math.Pow(sg.Y0 - ay, 2), 0.5) < 2;
                    if (Geo.SegCaixa(sg, chama ? t.Caixa : cb))
                    {
                        if (sm.CHAMADA_SOBRE_TAG_ELIMINA) Add(k, cnt, "chamada x tag", 0, 1);
                        else Add(k, cnt, "chamada x tag (custo)", 5, sm.PESO_LEADER_CABECA);
                    }
                }
                foreach (var nv in c.Niveis)
                    if (Geo.SegCaixa(sg, nv.Cabeca)) Add(k, cnt, "chamada x nivel (cabeca)", 0, 1);
                foreach (var op in c.Pecas)
                {
                    // A piece whose element equals the callout's text key is skipped, like the
                    // dimension's own elements.
                    if (proprios.Contains(op.Elem) || op.Elem == txt) continue;
                    if (Geo.SegCaixa(sg, Geo.Expandir(op.B, fo))) Add(k, cnt, "chamada x peca", 5, sm.PesoCat(op.Cat) / 2);
                }
                foreach (var m in c.Moveis)
                    if (Geo.SegCaixa(sg, Geo.Expandir(m, fo))) Add(k, cnt, "chamada x movel", 5, sm.PESO_OUTRO_FISICO / 2);
                foreach (var tb in c.Tubos)
                    if (!proprios.Contains(tb.Elem) && Geo.SegCaixa(tb.S, CaixaSeg(sg, tb.R))) Add(k, cnt, "chamada x tubo", 5, sm.PESO_TUBO / 2);
                foreach (Seg le in leads)
                    if (Geo.SegSeg(sg, le, 1e-4) != null) Add(k, cnt, "chamada x leader", 5, sm.PESO_CRUZA_LEADER);
            }
            if (c.Comodo != null)
            {
                var cm = c.Comodo.Value;
                // P is compared with the room's extent across the axis: Y for an "x" dimension, X
                // otherwise. The check is strict, so a line exactly on a room edge is not charged.
                double a = g.Eixo == "x" ? cm.Y1 : cm.X1, b = g.Eixo == "x" ? cm.Y2 : cm.X2;
                if (a < g.P && g.P < b) Add(k, cnt, "linha dentro do comodo", 7, 1);
            }
            if (g.Perto > 0) Add(k, cnt, "linha colada no ponto medido", 5, sm.PESO_OUTRO_FISICO);
            double perto = sm.FOLGA_VISIVEL_MM;
            foreach (var tb in c.Tubos)
                if (!ParaleloSobre(L, tb.S, tb.R + fo))
                {
                    double? fo2 = FolgaParalela(L, tb.S, tb.R);
                    if (fo2 != null && fo2.Value < perto) Perto(sm, k, cnt, "linha perto de tubo", fo2.Value);
                }
            HashSet<string> divida = null;
            OrdDict<string, double> mindist = null;
            foreach (var op in c.Pecas)
            {
                if (proprios.Contains(op.Elem)) continue;
                // Pieces the line already crosses go into divida, so the proximity pass below does
                // not charge them again.
                if (Geo.SegCaixa(L, Geo.Expandir(op.B, fo))) { (divida ?? (divida = new HashSet<string>(StringComparer.Ordinal))).Add(op.Elem); continue; }
                if (!Geo.SegCaixa(L, Geo.Expandir(op.B, perto))) continue;
                double d = Geo.DistSegCaixa(L, op.B);
                if (mindist == null) mindist = new OrdDict<string, double>(StringComparer.Ordinal);
                // Keeps only the smallest distance per element id. That way an element made of
                // several boxes adds one proximity charge, not one per box.
                if (d < (mindist.TryGetValue(op.Elem, out double ex) ? ex : perto)) mindist[op.Elem] = d;
            }
            if (mindist != null)
                foreach (var kv in mindist)
                    if (divida == null || !divida.Contains(kv.Key)) Perto(sm, k, cnt, "linha perto de peca", kv.Value);
            foreach (var t in c.Tags)
                if (!Geo.SegCaixa(L, Geo.Expandir(t.Caixa, fo)) && Geo.SegCaixa(L, Geo.Expandir(t.Caixa, perto)))
                    Perto(sm, k, cnt, "linha perto de tag", Geo.DistSegCaixa(L, t.Caixa));
            foreach (var m in c.Moveis)
                if (!Geo.SegCaixa(L, Geo.Expandir(m, fo)) && Geo.SegCaixa(L, Geo.Expandir(m, perto)))
                    Perto(sm, k, cnt, "linha perto de cota/texto existente", Geo.DistSegCaixa(L, m));
            double dp = perto;
            // Only the single nearest parallel wall is charged, taking the smallest gap that is
            // below the visible threshold.
            foreach (var pc in c.Paredes) { double? d = FolgaLinhaCaixaParalela(L, pc); if (d != null && d.Value < dp) dp = d.Value; }
            if (dp < perto) Perto(sm, k, cnt, "linha perto de parede", dp);
            double ta = AlvoAfastMm(c);
            // Applies Prox's formula with the target offset ta in place of the visible gap. An own
            // element closer than ta is charged more the closer it gets. Elements at or beyond ta
            // never enter pe.
            if (ta > 0)
            {
                OrdDict<string, double> pe = null;
                foreach (var pcat in c.Pecas)
                {
                    if (!proprios.Contains(pcat.Elem)) continue;
                    double dd = Geo.DistSegCaixa(L, pcat.B);
                    if (pe == null) pe = new OrdDict<string, double>(StringComparer.Ordinal);
                    if (dd < (pe.TryGetValue(pcat.Elem, out double ex) ? ex : ta)) pe[pcat.Elem] = dd;
                }
                if (pe != null)
                    foreach (var kv in pe) Add(k, cnt, "linha perto do proprio elemento", 5, (int)Math.Ceiling(sm.PESO_PROXIMIDADE * (ta - Math.Max(kv.Value, 0)) / ta - 1e-9));
            }
            // Slot 9 counts whole FAIXA_MM bands of mean distance, and Di keeps the exact value.
            // Example: 23 with a band of 10 adds 2.
            k.Iv[9] += (int)Py.FloorDiv(g.DistMedia, sm.FAIXA_MM);
            k.Di += g.DistMedia;
            return k;
        }

        /// <summary>
        /// Mirrors CustoBase for a single text box b. The overlap tests here work box against box,
        /// with 0 slack, or 0.2 for walls.
        /// </summary>
        public static Vet CustoTexto(Cena c, Caixa b, HashSet<string> proprios, OrdDict<string, int> cnt = null)
        {
            var sm = c.P;
            Vet k = Vet.Z();
            if (!Geo.Dentro(b, c.Crop)) Add(k, cnt, "fora da vista", 1, 1);
            double fo = sm.FOLGA_OBST_MM;
            foreach (var t in c.Tags)
            {
                if (Geo.CaixasSobrepoem(b, Geo.Expandir(t.Caixa, fo), 0))
                    Add(k, cnt, "texto x tag", 0, 1);
                if (t.Leader != null && Geo.SegCaixa(t.Leader.Value, b)) Add(k, cnt, "texto x leader", 5, sm.PESO_LEADER_TEXTO);
            }
            foreach (var le in c.LeadersExtra) if (Geo.SegCaixa(le, b)) Add(k, cnt, "texto x leader", 5, sm.PESO_LEADER_TEXTO);
            foreach (var nv in c.Niveis)
            {
                if (Geo.CaixasSobrepoem(b, Geo.Expandir(nv.Cabeca, fo), 0))
                    Add(k, cnt, "texto x nivel (cabeca)", 0, 1);
                if (Geo.SegCaixa(nv.Seg, b)) Add(k, cnt, "texto x linha do nivel", 5, sm.PESO_OUTRO_FISICO);
            }
            foreach (var op in c.Pecas)
                if (Geo.CaixasSobrepoem(b, Geo.Expandir(op.B, fo), 0))
                    Add(k, cnt, "texto x peca", 5, sm.PesoCat(op.Cat));
            foreach (var m in c.Moveis)
                if (Geo.CaixasSobrepoem(b, Geo.Expandir(m, fo), 0))
                    Add(k, cnt, "texto x movel", 5, sm.PESO_OUTRO_FISICO);
            foreach (var pc in c.Paredes)
                if (Geo.CaixasSobrepoem(b, pc, 0.2)) Add(k, cnt, "texto x parede", 5, sm.PESO_OUTRO_FISICO);
            foreach (var tb in c.Tubos)
                if (Geo.SegCaixa(tb.S, Geo.Expandir(b, tb.R + fo))) Add(k, cnt, "texto x tubo", 0, 1);
            double perto = sm.FOLGA_VISIVEL_MM;
            foreach (var tb in c.Tubos)
                if (!Geo.SegCaixa(tb.S, Geo.Expandir(b, tb.R + fo)) && Geo.SegCaixa(tb.S, Geo.Expandir(b, tb.R + perto)))
                    Perto(sm, k, cnt, "texto perto de tubo", Geo.DistSegCaixa(tb.S, b) - tb.R);
            HashSet<string> divida = null; OrdDict<string, double> mindist = null;
            foreach (var op in c.Pecas)
            {
                if (Geo.CaixasSobrepoem(b, Geo.Expandir(op.B, fo), 0)) { (divida ?? (divida = new HashSet<string>(StringComparer.Ordinal))).Add(op.Elem); continue; }
                double d = Geo.FolgaCaixas(b, op.B); if (d >= perto) continue;
                if (mindist == null) mindist = new OrdDict<string, double>(StringComparer.Ordinal);
                if (d < (mindist.TryGetValue(op.Elem, out double ex) ? ex : perto)) mindist[op.Elem] = d;
            }
            if (mindist != null) foreach (var kv in mindist) if (divida == null || !divida.Contains(kv.Key)) Perto(sm, k, cnt, "texto perto de peca", kv.Value);
            foreach (var t in c.Tags)
                if (!Geo.CaixasSobrepoem(b, Geo.Expandir(t.Caixa, fo), 0) && Geo.FolgaCaixas(b, t.Caixa) < perto) Perto(sm, k, cnt, "texto perto de tag", Geo.FolgaCaixas(b, t.Caixa));
            foreach (var m in c.Moveis)
                if (!Geo.CaixasSobrepoem(b, Geo.Expandir(m, fo), 0) && Geo.FolgaCaixas(b, m) < perto) Perto(sm, k, cnt, "texto perto de cota/texto existente", Geo.FolgaCaixas(b, m));
            double dpw = perto;
            // Only walls the text does not overlap are considered, and the nearest one is clamped
            // at 0 before charging.
            foreach (var pc in c.Paredes) if (!Geo.CaixasSobrepoem(b, pc, 0.2)) { double d = Geo.FolgaCaixas(b, pc); if (d < dpw) dpw = d; }
            if (dpw < perto) Perto(sm, k, cnt, "texto perto de parede", Math.Max(dpw, 0));
            // Density at the text centre, rounded to two decimals, goes into De and not into the
            // integer slots.
            k.De += Py.Round(DensidadeLocal(c, (b.X1 + b.X2) / 2, (b.Y1 + b.Y2) / 2), 2);
            return k;
        }

        /// <summary>
        /// Returns only the name counts, which serve as a detailed breakdown for EDuro and
        /// reporting.
        /// </summary>
        public static OrdDict<string, int> DetalheEstatico(Cena c, Cota cota, GeoCota g)
        {
            var cnt = new OrdDict<string, int>(StringComparer.Ordinal);
            // An "isolada" dimension takes its own elements from the geometry. Other forms take
            // them from the dimension itself.
            HashSet<string> proprios = cota.Forma == "isolada" ? new HashSet<string>(g.Elems, StringComparer.Ordinal) : cota.Elems();
            Vet k = CustoBase(c, g, proprios, cnt);
            foreach (var (b, _, _) in g.Textos)
                k = Vet.Soma(k, CustoTexto(c, b, proprios, cnt));
            // Written straight into the counts without touching any slot. It stores the value of
            // NaoCabe, not an occurrence count.
            if (g.NaoCabe != 0) cnt["numero nao cabe no trecho"] = g.NaoCabe;
            return cnt;
        }

        /// <summary>
        /// EDuro treats a count under any of these names as hard, whatever its value. Names outside
        /// this set never make a table hard there.
        /// </summary>
        public static readonly HashSet<string> DUROS_NOMES = new HashSet<string>(StringComparer.Ordinal) { "texto x tag", "texto x texto de cota", "texto x linha de cota", "linha sobre linha de cota", "linha x tag", "chamada x tag", "texto x nivel (cabeca)", "linha x nivel (cabeca)", "chamada x nivel (cabeca)", "texto x tubo", "linha sobre tubo", "numero nao cabe no trecho", "nota >= teto (D-076)" };

        private static double ADe(string eixo, Pt pt) => eixo == "y" ? pt.Y : pt.X;

        /// <summary>
        /// Returns 0 when the two dimensions do not cross, 1 for an ordinary crossing and 2 for an
        /// inverted one.
        /// </summary>
        public static int ClasseCruzamento(GeoCota gA, GeoCota gB)
        {
            // Dimensions on the same axis and the same reference share a base point. Intersections
            // within 0.6 of RefA along the axis are ignored as that shared point.
            bool apoio = gA.Eixo == gB.Eixo && gA.RefIdx == gB.RefIdx;
            bool cruza = false;
            foreach (var a in Segs(gA))
                foreach (var b in Segs(gB))
                {
                    var pt = Geo.SegSeg(a, b, -1e-3);
                    if (pt == null) continue;
                    if (apoio && Math.Abs(ADe(gA.Eixo, pt.Value) - gA.RefA) < 0.6) continue;
                    cruza = true;
                }
            if (!cruza) return 0;
            if (gA.Eixo != gB.Eixo) return 1;
            double dEl = gA.PElem - gB.PElem, dP = gA.P - gB.P;
            // Inverted means the lines are stacked in the opposite order from their elements.
            // Example: PElem 10 and 20 with P 40 and 30 gives -10*10<0, so class 2. Element gaps
            // of 0.5 or less never count as inverted.
            if (Math.Abs(dEl) > 0.5 && dEl * dP < 0) return 2;
            return 1;
        }

        /// <summary>
        /// Yields the main line first, then every callout segment.
        /// </summary>
        private static IEnumerable<Seg> Segs(GeoCota g)
        {
            yield return g.Linha;
            foreach (var (s, _) in g.Chamadas) yield return s;
        }

        public static Vet CustoPar(ParametrosCotas P, GeoCota gA, GeoCota gB, OrdDict<string, int> cnt = null)
        {
            Vet k = Vet.Z();
            // If the two envelopes do not overlap, the result is a zero vector, and none of the
            // proximity checks below run.
            if (!Geo.CaixasSobrepoem(gA.Envelope(), gB.Envelope(), 0)) return k;
            foreach (var (ca, _, _) in gA.Textos)
                foreach (var (cb, _, _) in gB.Textos)
                    if (Geo.CaixasSobrepoem(ca, cb, 0)) Add(k, cnt, "texto x texto de cota", 0, 1);
            // Runs twice with the roles swapped, so each text is tested against the other
            // dimension's segments.
            for (int i = 0; i < 2; i++)
            {
                var x = i == 0 ? gA : gB; var y = i == 0 ? gB : gA;
                foreach (var (cx, _, _) in x.Textos)
                    foreach (Seg sg in Segs(y))
                        if (Geo.SegCaixa(sg, cx)) Add(k, cnt, "texto x linha de cota", 0, 1);
            }
            if (gA.Eixo == gB.Eixo && Math.Abs(gA.P - gB.P) < P.SEP_LINHAS_MM)
            {
                double a1 = ADe(gA.Eixo, gA.Linha.A), a2 = ADe(gA.Eixo, gA.Linha.B), b1 = ADe(gB.Eixo, gB.Linha.A), b2 = ADe(gB.Eixo, gB.Linha.B);
                double loA = Math.Min(a1, a2), hiA = Math.Max(a1, a2), loB = Math.Min(b1, b2), hiB = Math.Max(b1, b2);
                // Line extents overlap only if they share more than an endpoint. Touching ends,
                // where loA equals hiB, are not charged.
                if (!(loA >= hiB || loB >= hiA)) Add(k, cnt, "linha sobre linha de cota", 0, 1);
            }
            double perto = P.FOLGA_VISIVEL_MM;
            foreach (var (ca, _, _) in gA.Textos)
                foreach (var (cb, _, _) in gB.Textos)
                    if (!Geo.CaixasSobrepoem(ca, cb, 0))
                    {
                        double d = Geo.FolgaCaixas(ca, cb);
                        if (d < perto) Perto(P, k, cnt, "texto perto de texto de cota", d);
                    }
            for (int i = 0; i < 2; i++)
            {
                var x = i == 0 ? gA : gB; var y = i == 0 ? gB : gA;
                foreach (var (cx, _, _) in x.Textos)
                    foreach (Seg sg in Segs(y))
                        if (!Geo.SegCaixa(sg, cx) && Geo.SegCaixa(sg, Geo.Expandir(cx, perto)))
                            Perto(P, k, cnt, "texto perto de linha de cota", Geo.DistSegCaixa(sg, cx));
            }
            if (gA.Eixo == gB.Eixo)
            {
                double dp = Math.Abs(gA.P - gB.P);
                // Covers the band between the hard separation and the visible gap, so it never
                // charges the same pair as the hard check above.
                if (P.SEP_LINHAS_MM <= dp && dp < perto)
                {
                    double a1 = ADe(gA.Eixo, gA.Linha.A), a2 = ADe(gA.Eixo, gA.Linha.B), b1 = ADe(gB.Eixo, gB.Linha.A), b2 = ADe(gB.Eixo, gB.Linha.B);
                    double loA = Math.Min(a1, a2), hiA = Math.Max(a1, a2), loB = Math.Min(b1, b2), hiB = Math.Max(b1, b2);
                    if (loA < hiB && loB < hiA) Perto(P, k, cnt, "linha perto de linha de cota", dp);
                }
            }
            int cls = ClasseCruzamento(gA, gB);
            // Ordinary crossings go to slot 3 and inverted ones to slot 2.
            if (cls == 1) Add(k, cnt, "cruzamento comum", 3, 1);
            else if (cls == 2) Add(k, cnt, "cruzamento INVERTIDO", 2, 1);
            return k;
        }

        public static bool EDuro(OrdDict<string, int> cnt)
        { foreach (var kv in cnt.Keys) if (DUROS_NOMES.Contains(kv)) return true; return false; }
    }

    public class Escolha
    {
        public Cota Cota;
        public Cand Cand;
        public GeoCota G;
        public Vet K;
        public bool Provado;
        /// <summary>
        /// Hard when the cost vector holds any slot-0 conflict or any out-of-view count in slot 1.
        /// </summary>
        public bool Duro => K.Iv[0] > 0 || K.Iv[1] > 0;
        public string Teto = "";
    }

    public struct ChaveSc : IComparable<ChaveSc>
    {
        public Vet K;
        public int Ordem;
        /// <summary>
        /// Orders by the cost vector first, and Ordem only breaks ties between equal vectors.
        /// </summary>
        public int CompareTo(ChaveSc o) { int c = K.CompareTo(o.K); return c != 0 ? c : Ordem.CompareTo(o.Ordem); }
    }

    public class TabComb
    {
        public string Nome, Pedido;
        public int NCotas, Duros;
        public ChaveSc Chave;
        public OrdDict<string, Escolha> Esc;
        public List<List<string>> Partes;
        public bool Escolhida;
    }
}
