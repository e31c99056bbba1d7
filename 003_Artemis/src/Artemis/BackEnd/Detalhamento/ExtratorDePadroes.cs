using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento
{
    public static class ExtratorDePadroes
    {
        /// <summary>Ligacao entre etiquetas do mesmo motivo, em multiplos de h.</summary>
        public const double FATOR_LIGACAO = 3.0;

        /// <summary>So se separa satelite que esta bem fora da cruz que sobrou: folga de 0,15 x h.</summary>
        public const double EPS_EIXO = 0.15;

        /// <summary>Razao maxima l2/l1 pra chamar de fileira; acima disso e nuvem.</summary>
        public const double RAZAO_FILEIRA = 0.15;

        /// <summary>Tolerancia angular (graus) pra V/H.</summary>
        public const double ANG_TOL = 10.0;

        /// <summary>Tolerancia de afastamento (fracao de h) entre as etiquetas de uma coluna.</summary>
        public const double TOL_COLUNA = 0.35;

        /// <summary>Menor passo lateral de uma cascata (fracao de h).</summary>
        public const double PASSO_MIN = 0.1;

        private static double Mediana(IEnumerable<double> xs)
        {
            var a = xs.OrderBy(x => x).ToList();
            if (a.Count == 0) return 0;
            // An even count takes the mean of the two middle values. An empty input gives 0, which
            // callers treat as "no height".
            return a.Count % 2 == 1 ? a[a.Count / 2] : 0.5 * (a[a.Count / 2 - 1] + a[a.Count / 2]);
        }

        private static double Dist(double u1, double v1, double u2, double v2)
            => Math.Sqrt((u1 - u2) * (u1 - u2) + (v1 - v2) * (v1 - v2));

        // DSU com compressao de caminho: liga etiquetas a ate limiar uma da outra.
        private static List<List<int>> Componentes(IList<EtiquetaObs> e, double limiar)
        {
            int n = e.Count;
            var pai = Enumerable.Range(0, n).ToArray();
            Func<int, int> Raiz = null;
            // Path halving: each step points a node at its grandparent, which shortens later
            // lookups.
            Raiz = i => { while (pai[i] != i) { pai[i] = pai[pai[i]]; i = pai[i]; } return i; };
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                    if (Dist(e[i].Au, e[i].Av, e[j].Au, e[j].Av) <= limiar)
                    {
                        int ri = Raiz(i), rj = Raiz(j);
                        // The smaller root always becomes the parent, so a component's root is its
                        // lowest index. The SortedDictionary then yields components ordered by
                        // their first member.
                        if (ri != rj) pai[Math.Max(ri, rj)] = Math.Min(ri, rj);
                    }
            var d = new SortedDictionary<int, List<int>>();
            for (int i = 0; i < n; i++)
            {
                int r = Raiz(i);
                if (!d.ContainsKey(r)) d[r] = new List<int>();
                d[r].Add(i);
            }
            return d.Values.ToList();
        }

        private static void Pca(IList<EtiquetaObs> e, out double cu, out double cv,
            out double l1, out double l2, out double ang, out double tu, out double tv)
        {
            cu = e.Average(x => x.Au); cv = e.Average(x => x.Av);
            double sxx = 0, syy = 0, sxy = 0;
            foreach (var x in e)
            {
                double u = x.Au - cu, v = x.Av - cv;
                sxx += u * u; syy += v * v; sxy += u * v;
            }
            sxx /= e.Count; syy /= e.Count; sxy /= e.Count;
            double tr = sxx + syy, det = sxx * syy - sxy * sxy;
            // Clamping at 0 absorbs rounding when the two eigenvalues are nearly equal. Without
            // it, Sqrt of a tiny negative would give NaN.
            double disc = Math.Sqrt(Math.Max(tr * tr / 4 - det, 0));
            l1 = tr / 2 + disc; l2 = Math.Max(tr / 2 - disc, 0);
            // This is the angle of the major eigenvector of the covariance. Atan2 keeps it valid
            // when sxx equals syy, and the result lies in (-90, 90] degrees.
            double th = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
            tu = Math.Cos(th); tv = Math.Sin(th);
            // The angle is folded into [0, 180) because an axis has no direction. For example, -30
            // degrees becomes 150.
            ang = (th * 180.0 / Math.PI + 180.0) % 180.0;
        }

        private static double ResiduoAoEixo(EtiquetaObs x, double cu, double cv, double tu, double tv)
            => Math.Abs((x.Au - cu) * tv - (x.Av - cv) * tu);
        public static List<Motivo> DetectarMotivos(IList<EtiquetaObs> todas)
        {
            var motivos = new List<Motivo>();
            foreach (var g in todas.GroupBy(x => x.Tipo).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                // Sorting by position then Id fixes the index order, so components and later ties
                // do not depend on input order.
                var lista = g.OrderBy(x => x.Au).ThenBy(x => x.Av).ThenBy(x => x.Id).ToList();
                if (lista.Count < 2) continue;
                // Limiar: mediana da altura, ligacao de FATOR_LIGACAO x h.
                double h = Mediana(lista.Where(x => x.H > 0).Select(x => x.H));
                if (h <= 0) continue;
                var comps = Componentes(lista, FATOR_LIGACAO * h);
                foreach (var c in comps)
                {
                    if (c.Count < 2) continue;
                    // So da pra chamar fileira/cruz se tiver ao menos 2 posicoes distintas.
                    int uniq = c.Select(i => Math.Round(lista[i].Au, 1) + "|" + Math.Round(lista[i].Av, 1)).Distinct().Count();
                    if (uniq < 2) continue;
                    var m = new Motivo { Tipo = g.Key };
                    m.Nucleo.AddRange(c.Select(i => lista[i]));
                    SepararSatelites(m, h);
                    motivos.Add(m);
                }
            }
            return motivos;
        }

        // Tira, um por vez, a etiqueta de maior residuo ao eixo enquanto ele passa de EPS_EIXO x h
        // (no maximo um quarto do nucleo). Se o que sobra nao forma fileira, devolve tudo ao nucleo.
        private static void SepararSatelites(Motivo m, double h)
        {
            if (m.Nucleo.Count < 4) return;
            // At most a quarter of the core is removed; with fewer than 4 labels nothing is
            // removed. For example, 9 labels allow up to 2 satellites.
            int max = m.Nucleo.Count / 4;
            var sat = new List<EtiquetaObs>();
            for (int p = 0; p < max; p++)
            {
                double cu, cv, l1, l2, ang, tu, tv;
                Pca(m.Nucleo, out cu, out cv, out l1, out l2, out ang, out tu, out tv);
                // The loop stops when the core has no spread (l1 near 0) or is already roughly
                // round (l2/l1 above 0.6), because a residual to an ill-defined axis means
                // nothing.
                if (l1 <= 1e-9 || l2 / l1 > 0.6) break;
                // The Id tiebreak keeps the choice deterministic when two labels have equal
                // residuals.
                var ponto = m.Nucleo.OrderByDescending(x => ResiduoAoEixo(x, cu, cv, tu, tv)).ThenBy(x => x.Id).First();
                if (ResiduoAoEixo(ponto, cu, cv, tu, tv) <= EPS_EIXO * h) break;
                m.Nucleo.Remove(ponto);
                sat.Add(ponto);
                if (m.Nucleo.Count <= 2) break;
            }
            Pca(m.Nucleo, out _, out _, out double nL1, out double nL2, out _, out _, out _);
            // Satellites are kept apart only if the remaining core is a proper row. Otherwise they
            // go back, so a cross-shaped group is never split.
            if (nL1 > 1e-9 && nL2 / nL1 <= RAZAO_FILEIRA)
                m.Satelites.AddRange(sat);
            else
                m.Nucleo.AddRange(sat); // etiqueta de cruz: nao separa
        }

        // ----- descritor e qualidade -----

        /// <summary>Descricao do motivo: eixo (H, V, D ou N) e distancias ao vizinho mais proximo em fracoes de h. h e a mediana das alturas.</summary>
        public static Descritor Descrever(Motivo m)
        {
            var nuc = m.Nucleo;
            // If no label has a positive height, h falls back to 1.0, so the ratios stay finite.
            double h = Mediana(nuc.Where(x => x.H > 0).Select(x => x.H)); if (h <= 0) h = 1.0;
            // Distancia de cada etiqueta ao vizinho mais proximo do nucleo.
            var dmin = new List<double>();
            for (int i = 0; i < nuc.Count; i++)
            {
                double b = double.MaxValue;
                for (int j = 0; j < nuc.Count; j++) if (i != j) b = Math.Min(b, Dist(nuc[i].Au, nuc[i].Av, nuc[j].Au, nuc[j].Av));
                // A single-label core has no neighbour, so it records 0 instead of MaxValue.
                dmin.Add(b == double.MaxValue ? 0 : b);
            }
            double media = dmin.Count > 0 ? dmin.Average() : 0;
            double dp = dmin.Count > 0 ? Math.Sqrt(dmin.Average(x => (x - media) * (x - media))) : 0;

            double l1, l2, ang;
            Pca(nuc, out _, out _, out l1, out l2, out ang, out _, out _);
            string eixo = "N"; // nuvem
            if (l1 > 1e-9 && l2 / l1 <= RAZAO_FILEIRA)
                eixo = (ang < ANG_TOL || ang > 180.0 - ANG_TOL) ? "H" : (Math.Abs(ang - 90.0) <= ANG_TOL ? "V" : "D");

            return new Descritor
            {
                K = nuc.Count, S = m.Satelites.Count,
                Eixo = eixo, Angulo = ang, HMed = h,
                WRel = Mediana(nuc.Where(x => x.W > 0).Select(x => x.W)) / h,
                RhoMin = dmin.Count > 0 ? dmin.Min() / h : 0,   // minimo, nao mediana: a mediana mascara um vizinho colado
                RhoMed = media / h,
                Cv = media > 0 ? dp / media : 0,
                VizMax = dmin.Count > 0 ? dmin.Max() / h : 0,
                NSub = Componentes(nuc, 2.0 * h).Count         // componentes com ligacao de 2h
            };
        }

        private static string FaixaK(int k) { if (k <= 2) return "k2"; if (k <= 4) return "k3-4"; if (k <= 8) return "k5-8"; if (k <= 16) return "k9-16"; return "k17+"; }
        private static string FaixaRho(double r) { if (r < 0.5) return "r<0.5"; if (r < 1.0) return "r0.5-1"; if (r < 2.0) return "r1-2"; if (r < 4.0) return "r2-4"; return "r4+"; }

        /// <summary>Balde: tipo + eixo + faixas de k e rho (nao o angulo bruto).</summary>
        public static string Balde(string tipo, Descritor d)
            => tipo + "|" + (d.Eixo == "N" ? "nuvem" : "fileira-" + d.Eixo)
                    + "|" + FaixaK(d.K) + "|" + FaixaRho(d.RhoMin);

        /// <summary>Soma dos desvios entre H e A do nucleo, normalizada por k x h.</summary>
        public static double Qualidade(Motivo m, double h)
        {
            if (m.Nucleo.Count == 0 || h <= 0) return 0;
            return m.Nucleo.Sum(x => Math.Abs(x.Hu - x.Au) + Math.Abs(x.Hv - x.Av)) / (m.Nucleo.Count * h);
        }

        /// <summary>
        /// Molde: o motivo inteiro, nucleo + satelites: contagem, qualidade e, na ordem canonica,
        /// desvio e posicao relativa ao centro de cada etiqueta.
        /// </summary>
        private static string MoldeDe(Motivo m, double q)
        {
            var todos = m.Nucleo.Concat(m.Satelites).ToList();
            int[] ord = OrdemCanonica(todos.Select(x => x.Au).ToList(), todos.Select(x => x.Av).ToList());
            var inv = CultureInfo.InvariantCulture;
            double cu = todos.Average(x => x.Au), cv = todos.Average(x => x.Av);

            // Posicoes relativas ao centro do molde.
            return todos.Count.ToString(inv) + "@" + q.ToString("0.###", inv) + "@"
                + string.Join("|", ord.Select(i => (todos[i].Hu - todos[i].Au).ToString("0.###", inv) + "," + (todos[i].Hv - todos[i].Av).ToString("0.###", inv) + "," + (todos[i].Au - cu).ToString("0.###", inv) + "," + (todos[i].Av - cv).ToString("0.###", inv)));
        }

        /// <summary>Ordem canonica do molde: ao longo do eixo principal, depois ao longo da normal.</summary>
        public static int[] OrdemCanonica(IList<double> u, IList<double> v)
        {
            int n = u.Count;
            if (n == 0) return new int[0];
            double cu = u.Average(), cv = v.Average();
            double sxx = 0, syy = 0, sxy = 0;
            for (int i = 0; i < n; i++) { double ux = u[i] - cu, vx = v[i] - cv; sxx += ux * ux; syy += vx * vx; sxy += ux * vx; }
            double th = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
            double tu = Math.Cos(th), tv = Math.Sin(th);
            // This fixes the sign of the principal axis so that mirrored inputs get the same
            // order. A mostly horizontal axis is made to point to +u, and a mostly vertical one to
            // point to -v.
            if (Math.Abs(tu) >= Math.Abs(tv)) { if (tu < 0) { tu = -tu; tv = -tv; } }
            else if (tv > 0) { tu = -tu; tv = -tv; }
            double nu = -tv, nv = tu;
            // Projections are divided by the RMS radius, so rounding to 3 decimals is scale-free.
            // The 1e-18 floor avoids dividing by zero when all points coincide.
            double esc = Math.Sqrt(Math.Max(sxx + syy, 1e-18) / n);
            return Enumerable.Range(0, n)
                .OrderBy(i => Math.Round(((u[i] - cu) * tu + (v[i] - cv) * tv) / esc, 3))
                .ThenBy(i => Math.Round(((u[i] - cu) * nu + (v[i] - cv) * nv) / esc, 3))
                .ThenBy(i => i).ToArray();
        }

        /// <summary>Eixo das ancoras: H, V, D ou N.</summary>
        public static string EixoDasAncoras(IList<double> u, IList<double> v)
        {
            var e = new List<EtiquetaObs>();
            for (int i = 0; i < u.Count; i++) e.Add(new EtiquetaObs { Au = u[i], Av = v[i] });
            if (e.Count < 2) return "N";
            double l1, l2, ang;
            Pca(e, out _, out _, out l1, out l2, out ang, out _, out _);
            if (l1 <= 1e-12 || l2 / l1 > RAZAO_FILEIRA) return "N";
            if (ang < ANG_TOL || ang > 180.0 - ANG_TOL) return "H";
            if (Math.Abs(ang - 90.0) <= ANG_TOL) return "V";
            return "D";
        }

        public static PadraoTag Extrair(Motivo m, Descritor d, out string razao)
        {
            razao = "";
            double h = d.HMed;
            string leader = Leader(m.Nucleo);
            PadraoTag p = d.Eixo == "N"
                ? ExtrairRadial(m, d, h, out razao)
                : ExtrairFileira(m, d, h, out razao);
            if (p == null) return null;
            p.Tipo = m.Tipo; p.Leader = leader; p.Eixo = d.Eixo;
            p.KMin = p.KMax = d.K;
            // A window of plus or minus 0.25 h is placed around the observed minimum spacing, with
            // the lower bound clamped at 0.
            p.RhoLo = Math.Max(0, d.RhoMin - 0.25); p.RhoHi = d.RhoMin + 0.25;
            p.QRef = Qualidade(m, h); p.Balde = Balde(m.Tipo, d);
            // The key excludes volatile fields such as Data and Molde, so the same arrangement
            // always hashes to the same Id.
            p.Chave = m.Tipo + "|" + p.Familia + "|" + p.Particao + "|" + p.Ordem + "|" + leader + "|" + (d.Eixo == "N" ? "nuvem" : d.Eixo) + "|" + FaixaRho(d.RhoMin);
            p.Id = "P" + Fnv(p.Chave);                  // id pelo conteudo
            p.Data = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            p.Molde = MoldeDe(m, p.QRef);                // o motivo inteiro
            return p;
        }

        // ----- escolhe a familia por particao: nunca por angulo -----

        private static readonly string[] ZONAS = { "L", "NE", "N", "NO", "O", "SO", "S", "SE" };

        // Ordem das zonas na particao radial.
        private static readonly string[] ORDEM_ZONAS = { "N", "NE", "L", "SE", "S", "SO", "O", "NO" };

        /// <summary>Leader predominante: L (cotovelo), reto ou sem.</summary>
        private static string Leader(List<EtiquetaObs> e)
        {
            int c = e.Count(x => x.TemCotovelo), r = e.Count(x => x.TemLeader);
            if (c * 2 > e.Count) return "L";
            if (r * 2 > e.Count) return "reto";
            return "sem";
        }

        private static PadraoTag ExtrairFileira(Motivo m, Descritor d, double h, out string razao)
        {
            razao = "";
            double tu, tv;
            if (d.Eixo == "V") { tu = 0; tv = -1; }                     // uma coluna: pra baixo
            else if (d.Eixo == "H") { tu = 1; tv = 0; }                 // ao longo da fileira
            else // D: o eixo principal, orientado
            {
                Pca(m.Nucleo, out _, out _, out _, out _, out _, out tu, out tv);
                // This orients the diagonal axis toward +u, or toward -v when it is vertical, so
                // lado and dy signs do not depend on which eigenvector sign Atan2 returned.
                if (tu < 0 || (Math.Abs(tu) < 1e-9 && tv > 0)) { tu = -tu; tv = -tv; }
            }
            // Eixo perpendicular.
            double px = -tv, pv = tu;
            string oLado = d.Eixo == "V" ? "D" : d.Eixo == "H" ? "C" : "+"; // lado positivo
            string oFora = d.Eixo == "V" ? "E" : d.Eixo == "H" ? "B" : "-"; // o outro

            var ord = m.Nucleo.OrderBy(x => x.Au * tu + x.Av * tv).ThenBy(x => x.Id).ToList();
            var lado = new List<string>();
            var afast = new List<double>();
            var dy = new List<double>();
            foreach (var x in ord)
            {
                double hu = x.Hu - x.Au, hv = x.Hv - x.Av;
                double off = hu * px + hv * pv;            // perpendicular: + pra um lado, - pro outro
                // An offset of exactly 0 counts as the positive side.
                lado.Add(off >= 0 ? oLado : oFora);
                afast.Add(Math.Abs(off) / h);
                dy.Add((hu * tu + hv * tv) / h);           // desvio ao longo do eixo da linha
            }
            // partição = runs do lado na ordem canonica
            var runs = new List<KeyValuePair<string, int>>();
            foreach (var s in lado)
            {
                if (runs.Count > 0 && runs[runs.Count - 1].Key == s) runs[runs.Count - 1] = new KeyValuePair<string, int>(s, runs[runs.Count - 1].Value + 1);
                else runs.Add(new KeyValuePair<string, int>(s, 1));
            }
            string part = Particao(runs, lado.Count);
            var p = new PadraoTag { Particao = part };
            p.DyMedH = Mediana(dy);
            p.DyTolH = dy.Count > 0 ? dy.Max(v => Math.Abs(v - p.DyMedH)) : 0;

            // par: afastamento medio ao eixo, em fracoes de h
            if (d.K == 2) { p.Familia = "par"; p.Afast0H = afast.Average(); return p; }

            // colunas/cascatas exigem uma corrida >= 3 num mesmo lado
            int iMaior = 0, melhor = 0, ini = 0;
            // iMaior ends as the starting index, in canonical order, of the first longest run.
            // Ties keep the earlier run because the comparison is strict.
            for (int r = 0; r < runs.Count; r++) { if (runs[r].Value > melhor) { melhor = runs[r].Value; iMaior = ini; } ini += runs[r].Value; }
            if (melhor < 3)
            {
                // Alternation exists only when every run has length 1 and k is at least 3, so this
                // is the only family accepted without a run of 3.
                if (part.StartsWith("alterna", StringComparison.Ordinal)) { p.Familia = "alterna"; p.Afast0H = Mediana(afast); return p; }
                razao = "sem corrida de 3 ou mais no mesmo lado (" + part + ")"; return null;
            }
            var seg = afast.GetRange(iMaior, melhor);
            double medSeg = Mediana(seg);
            if (seg.All(v => Math.Abs(v - medSeg) <= TOL_COLUNA))
            {
                p.Familia = "coluna"; p.Ordem = 0; p.Afast0H = medSeg; p.PassoNW = 0; return p;
            }
            var pass = new List<double>();
            // Steps are differences in offset between consecutive labels of the run, in fractions
            // of h.
            for (int q = 1; q < seg.Count; q++) pass.Add(seg[q] - seg[q - 1]);
            // Cascata: todos os passos no mesmo sentido, de ao menos PASSO_MIN.
            bool cres = pass.All(v => v >= PASSO_MIN);
            bool decr = pass.All(v => v <= -PASSO_MIN);
            if (cres || decr)
            {
                double passo = d.WRel * h;       // largura mediana das etiquetas
                p.Familia = "cascata";
                p.Ordem = cres ? 1 : -1;
                // The starting offset is always the smallest one in the run, whichever way the
                // staircase goes.
                p.Afast0H = cres ? seg[0] : seg[seg.Count - 1];
                // Passo lateral relativo a largura da etiqueta.
                p.PassoNW = passo > 0 ? Math.Abs(Mediana(pass)) * h / passo : 0;
                return p;
            }
            razao = "corrida sem lei (nem mesma distancia, nem escada monotona)"; return null;
        }

        private static string Particao(List<KeyValuePair<string, int>> runs, int k)
        {
            if (runs.Count == 1) return "lado(" + runs[0].Key + ")";
            // A run of length 1 is tested at the start before the end, so 1 then 1 (k=2) reads as
            // ini.
            if (runs.Count == 2 && runs[0].Value == 1) return "ini(1," + runs[0].Key + ")+resto(" + runs[1].Key + ")";
            if (runs.Count == 2 && runs[1].Value == 1) return "fim(1," + runs[1].Key + ")+resto(" + runs[0].Key + ")";
            if (runs.Count == 2) return "bloco(" + runs[0].Key + "," + runs[1].Key + ")";
            // Every run has length 1 here, so the sides alternate label by label.
            if (runs.Count == k && k >= 3) return "alterna(" + runs[0].Key + "," + runs[1].Key + ")";
            return "rle(" + string.Join("", runs.Select(r => r.Key + r.Value)) + ")";
        }

        private static PadraoTag ExtrairRadial(Motivo m, Descritor d, double h, out string razao)
        {
            razao = "";
            if (d.K < 3) { razao = "nuvem com menos de 3"; return null; }
            double cu = m.Nucleo.Average(x => x.Au), cv = m.Nucleo.Average(x => x.Av);
            var cont = ZONAS.ToDictionary(z => z, z => 0);
            var raios = new List<double>();
            foreach (var x in m.Nucleo)
            {
                double du = x.Hu - cu, dv = x.Hv - cv;
                // Shifting by 22.5 degrees before dividing by 45 centres each zone on its compass
                // direction, so L covers -22.5 to 22.5 degrees. For example, 30 degrees becomes
                // 52.5, index 1, which is NE. Adding 360 keeps the modulo operand non-negative.
                double ang = (Math.Atan2(dv, du) * 180.0 / Math.PI + 360.0 + 22.5) % 360.0;
                cont[ZONAS[(int)(ang / 45.0) % 8]]++;
                raios.Add(Math.Sqrt(du * du + dv * dv) / h);
            }
            // Zones are listed clockwise from N, so the partition string does not depend on the
            // order of the labels.
            var pres = ORDEM_ZONAS.Where(z => cont[z] > 0).ToList();
            if (pres.Count < 2) { razao = "nuvem com etiquetas numa zona so"; return null; }
            var part = string.Join("+", pres.Select(z => z + cont[z]));
            return new PadraoTag { Familia = "radial", Particao = part, Ordem = 0, RaioH = Mediana(raios) };
        }

        /// <summary>FNV-1a 32-bit.</summary>
        private static string Fnv(string s)
        {
            uint h = 2166136261;
            // Each 16-bit char is XORed in whole, not its bytes. Uint multiplication wraps modulo
            // 2^32 in the default unchecked context.
            foreach (char ch in s) { h ^= ch; h *= 16777619; }
            return h.ToString("X8", CultureInfo.InvariantCulture);
        }
    }
}
