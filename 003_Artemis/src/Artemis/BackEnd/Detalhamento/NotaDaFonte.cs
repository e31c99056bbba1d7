/*
 * Scores each boundary connection that the draft flow resolution left undecided, to judge whether
 * the neighbour beyond the view feeds it. AplicarNaVista solves the view again without
 * tie-breaking and builds a Registro for each candidate with Montar. Montar measures the vertical
 * run with MedirPrumada, classifies the cut with CorteDoLimite and walks the resolved graph
 * looking for a ring or a fitting at the end. Walk counts from outside the view are added, then
 * Calcular scores the record. RebaixarNaoDisputa demotes some winners, and the resulting states
 * are handed to MotorDeEspera; if it acts, entries the new result lost are copied back from the
 * original.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento
{
    // Nota da borda do vizinho fora da vista que o rascunho devolveu "em duvida".
    // A verticalidade entra como um ponto a favor que soma nota, nao um criterio que
    // separa os grupos. Uma nota por borda candidata: de MINIMO para cima e fonte,
    // de DUVIDA_MINIMA para cima fica em duvida, abaixo nao e fonte.
    public static class NotaDaFonte
    {
        public const int MINIMO = 5;
        public const int DUVIDA_MINIMA = 3;
        /// <summary>
        /// Cut codes returned by CorteDoLimite and read by Calcular; CORTE_TOPO_E_BASE means both
        /// ends of the vertical pipe lie outside the view.
        /// </summary>
        public const int CORTE_NENHUM = 0;
        public const int CORTE_TOPO = 1;
        public const int CORTE_BASE = 2;
        public const int CORTE_TOPO_E_BASE = 3;
        public const int CORTE_LATERAL = 4;
        /// <summary>
        /// Extensions are in metres: EXT_MIN_M earns one point in Calcular, EXT_CHEIA_M earns two.
        /// </summary>
        public const double EXT_MIN_M = 1.0;
        public const double EXT_CHEIA_M = 1.5;
        public const double EIXO_TOL_FT = 0.9842519685039369; // tolerancia do eixo: medida em pes, 0,30m
        /// <summary>
        /// Depth limit for the fitting search in MedirPrumada: a pipe can be reached through at
        /// most two fittings.
        /// </summary>
        public const int SALTOS = 3;

        // Informativo: nunca corta nem soma nota.
        public static bool PassaGeometria(Registro r) =>
            r.ExtensaoEixoM >= EXT_MIN_M ||
            (r.ExtensaoEixoM >= 0.5 && r.ExtTotalM >= EXT_MIN_M);

        /// <summary>
        /// Worked example: a vertical pipe with 1.6 m on axis, cut at the top, running in line, a
        /// source found by the walk and a neutral table gives C1=2, C2=3, C4=1, C6=3, total 9, so
        /// Estado 2. A horizontal lateral cut that the table favours gets only C2=1 and C7=1, total
        /// 2, so -1.
        /// </summary>
        public static Nota Calcular(Registro r)
        {
            var n = new Nota();
            // 1,5m ou mais soma 2; 1,0m soma 1; abaixo fica 0.
            if (r.Vertical)
                n.C1 = r.ExtensaoEixoM >= EXT_CHEIA_M ? 2 : r.ExtensaoEixoM >= EXT_MIN_M ? 1 : 0;
            // Corte no topo ou na base de uma prumada vertical soma 3; na horizontal e no corte lateral soma 1.
            if (r.Corte == CORTE_TOPO || r.Corte == CORTE_BASE || r.Corte == CORTE_TOPO_E_BASE)
                n.C2 = r.Vertical ? 3 : 1;
            else if (r.Corte == CORTE_LATERAL) n.C2 = 1;
            // Ponta em anel ou peca na ponta tira 3.
            if (r.TerminaEmAnel || r.PecaNaPonta)
                n.C3 = -3;
            // Only a vertical run whose whole measured extension stayed on the axis has
            // SegueEmLinha set, so this point never reaches a horizontal boundary.
            if (r.SegueEmLinha) n.C4 = 1;
            if (r.Andou)
            {
                // Fonte achada no andar soma 3; so consumo, sem retorno nem desconhecido, tira 3.
                if (r.ContFontes > 0) n.C6 = 3;
                else if (r.ContConsumos > 0 && r.ContRetornos == 0 && r.ContDesconhecidos == 0)
                    n.C6 = -3;
            }
            // O veredito da tabela entra na nota: +1 a favor, -1 contra.
            n.C7 = r.TabelaDiz > 0 ? 1
                : r.TabelaDiz < 0 ? -1 : 0;
            n.Total = n.C1 + n.C2 + n.C3 + n.C4 + n.C6 + n.C7;
            // Estado is 2 for a source, 1 for doubt and -1 otherwise; 0 is never produced here, so
            // 0 in AplicarNaVista's state array marks a node that was never scored.
            n.Estado = n.Total >= MINIMO ? 2 : n.Total >= DUVIDA_MINIMA ? 1 : -1;
            // The format "+0;-0;0" prints a sign on both positive and negative points and a bare 0
            // for zero; this text becomes part of the log lines in AplicarNaVista.
            n.Texto = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "C1={0:+0;-0;0} C2={1:+0;-0;0} C3={2:+0;-0;0} C4={3:+0;-0;0} C6={4:+0;-0;0} C7={5:+0;-0;0} total={6} => {7}",
                n.C1, n.C2, n.C3, n.C4, n.C6, n.C7, n.Total,
                n.Estado == 2 ? "FONTE" : n.Estado == 1 ? "DUVIDA" : "NAO E FONTE");
            return n;
        }

        /// <summary>
        /// A null input or a connector inside the view gives no cut, and anything other than a
        /// two-connector vertical pipe counts as lateral. Otherwise the opposite end decides: if it
        /// is also outside, both ends are cut. If it is inside, the boundary end at or above it is
        /// the top; with b.Z 12 and the other end at 2 the result is CORTE_TOPO.
        /// </summary>
        public static int CorteDoLimite(RedeFluxoVista.Elem e, RedeFluxoVista.Con b)
        {
            if (e == null || b == null || b.Dentro) return CORTE_NENHUM;
            if (!e.Tubo || !e.Vertical || e.Cons.Count != 2) return CORTE_LATERAL;
            var outra = ReferenceEquals(e.Cons[0], b) ? e.Cons[1] : e.Cons[0];
            if (!outra.Dentro) return CORTE_TOPO_E_BASE;
            return b.Z >= outra.Z ? CORTE_TOPO : CORTE_BASE;
        }

        /// <summary>
        /// Reservoirs, plates and pumps always produce. Other elements produce when any connector
        /// has Fluxo 2 with a matching class, where classe 0 or a connector class of 0 matches
        /// anything.
        /// </summary>
        public static bool Produtor(RedeFluxoVista.Elem e, int classe)
        {
            if (e == null) return false;
            if (e.Reservatorio || e.Placa || e.Bomba) return true;
            foreach (var c in e.Cons)
                if (c.Fluxo == 2 && (classe == 0 || c.Classe == 0 || c.Classe == classe)) return true;
            return false;
        }
        /// <summary>
        /// The role from PapelDe must be 1 or 3, and the element must not produce under any class.
        /// </summary>
        static bool Aparelho(RedeFluxoVista.Modelo m, RedeFluxoVista.Elem x)
        {
            var p = m.PapelDe(x);
            return (p == 1 || p == 3) && !Produtor(x, 0);
        }
        // extTotal = tudo o que a peca corta, so sobe. extEixo e a parte que segue a
        // coluna; se a prumada desvia do eixo, extEixo congela e extTotal segue.
        static void MedirPrumada(RedeFluxoVista.Modelo M, RedeFluxoVista.Elem tubo,
            out double extM, out double extTotalM, out bool pecaEmCima, out bool emLinha)
        {
            // Both measures start from the pipe's own length, and the axis is the pipe's XY
            // midpoint, fixed for both directions. The passados set is shared by the upward and
            // downward passes, so nothing seen on one pass is visited on the other.
            extM = tubo.CompM; extTotalM = tubo.CompM; pecaEmCima = false; emLinha = false;
            double ex = (tubo.Cons[0].X + tubo.Cons[1].X) / 2, ey = (tubo.Cons[0].Y + tubo.Cons[1].Y) / 2;
            var passados = new HashSet<long> { tubo.Id };
            // sinal 1 climbs from the highest connector and -1 descends from the lowest; each
            // direction adds at most 30 segments.
            foreach (int sinal in new[] { 1, -1 })
            {
                var atual = tubo;
                var virou = false;
                for (int lado = 0; lado < 30; lado++)
                {
                    var sub = sinal > 0 ? atual.Cons.OrderByDescending(k => k.Z).First()
                        : atual.Cons.OrderBy(k => k.Z).First();
                    RedeFluxoVista.Elem proximo = null;
                    var q = new Queue<KeyValuePair<long, int>>();
                    // The breadth-first search starts from the elements attached to that end at
                    // depth 1, taken in id order so the first accepted pipe is deterministic.
                    foreach (var fid in sub.FisElem.OrderBy(x => x)) q.Enqueue(new KeyValuePair<long, int>(fid, 1));
                    while (q.Count > 0)
                    {
                        var par = q.Dequeue();
                        // An id is marked even when the model lacks it, so each id is examined at
                        // most once over the whole measurement.
                        if (!passados.Add(par.Key) || !M.Elems.TryGetValue(par.Key, out RedeFluxoVista.Elem tx)) continue;
                        // Devices are only looked for going up; the search records one and does
                        // not go through it.
                        if (sinal > 0 && Aparelho(M, tx)) { pecaEmCima = true; continue; }
                        if (tx.Tubo)
                        {
                            // So trecho vertical que segue no sentido da busca conta extensao,
                            // e so o primeiro achado.
                            if (proximo == null && tx.Cons.Count == 2)
                            {
                                // The 0.01 margin rejects segments level with the connector; a
                                // segment must reach past it in the search direction.
                                bool sobe = sinal > 0 ? System.Math.Max(tx.Cons[0].Z, tx.Cons[1].Z) > sub.Z + 0.01
                                    : System.Math.Min(tx.Cons[0].Z, tx.Cons[1].Z) < sub.Z - 0.01;
                                // Fora do eixo o trecho ainda conta na extensao total, mas a
                                // partir dai o lado ja desviou.
                                var cx = (tx.Cons[0].X + tx.Cons[1].X) / 2;
                                var cy = (tx.Cons[0].Y + tx.Cons[1].Y) / 2;
                                // A vertical segment whose midpoint is within 0.3 m of the axis
                                // extends both measures. Once a segment lies off the axis, virou
                                // stays set for this direction, so later segments add only to the
                                // total even if they return to the axis.
                                if (sobe && !virou && tx.Vertical
                                    && System.Math.Sqrt((cx - ex) * (cx - ex) + (cy - ey) * (cy - ey)) <= EIXO_TOL_FT)
                                    proximo = tx;
                                else if (sobe && tx.Vertical)
                                { proximo = tx; virou = true; }
                            }
                            // Any pipe ends its branch, whether or not it was accepted, so the
                            // search never crosses a pipe.
                            continue;
                        }
                        // Depth counts start at 1. A fitting at depth 3 is still examined but not
                        // expanded.
                        if (par.Value >= SALTOS) continue;
                        var papel = M.PapelDe(tx);
                        // Only elements whose role is 0 are crossed; any other role stops that
                        // branch.
                        if (papel != 0) continue;
                        foreach (var b in tx.Cons) foreach (long f in b.FisElem.OrderBy(x => x))
                            if (!passados.Contains(f)) q.Enqueue(new KeyValuePair<long, int>(f, par.Value + 1));
                    }
                    if (proximo == null) break;
                    // The Z span is converted from feet to metres; ends at Z 10 and 15 give 5 ft,
                    // which is 1.524 m.
                    double trecho = Math.Abs(proximo.Cons[0].Z - proximo.Cons[1].Z) * 0.3048;
                    extTotalM += trecho;
                    if (!virou) { extM += trecho; emLinha = true; }
                    atual = proximo;
                }
            }
            // Um trecho que desviou do eixo nao segue em linha.
            if (extTotalM - extM > 1e-6) { emLinha = false; }
        }
        public static Registro Montar(RedeFluxoVista.Modelo mv, RedeFluxoVista.Modelo mt,
            RedeFluxoVista.Con b, RedeFluxoVista.Resultado R, bool[] ciclo, int tabelaDiz)
        {
            var r = new Registro { Elem = b.Elem, Chave = b.Chave, TabelaDiz = tabelaDiz };
            // When the view model lacks the element, the record keeps only its ids and the table
            // verdict, so Calcular can score at most C7.
            if (!mv.Elems.TryGetValue(b.Elem, out RedeFluxoVista.Elem e)) return r;
            r.Vertical = e.Tubo && e.Vertical && e.Cons.Count == 2;
            r.Corte = CorteDoLimite(e, b);
            // The run is measured in mt when it holds the same element with the same connector
            // count; otherwise the view model and element are used.
            var lado = mt ?? mv;
            if (!lado.Elems.TryGetValue(b.Elem, out RedeFluxoVista.Elem et) || et.Cons.Count != e.Cons.Count)
            { et = e; lado = mv; }
            if (r.Vertical)
            {
                MedirPrumada(lado, et, out double extEixo, out double extTotalM, out bool pCima, out bool eLinha);
                r.ExtensaoEixoM = extEixo; r.ExtTotalM = extTotalM;
                r.PecaNaPonta = pCima; r.SegueEmLinha = eLinha;
            }
            if (R != null && R.Tipo != null && ciclo != null)
            {
                // si is the first node of type 0 that belongs to the element; if there is none it
                // stays -1 and the walk does not run.
                int si = -1;
                for (int i = 0; i < R.Tipo.Length; i++)
                    if (R.Tipo[i] == 0 && R.ElemDoNo[i] == b.Elem) { si = i; break; }
                // The walk follows an unbranched chain. At each node it drops the edge it arrived
                // by and, at the start, the edge through b itself, and it stops unless exactly one
                // edge remains; it takes at most 200 steps.
                int cur = si, vindo = -1;
                for (int k = 0; cur >= 0 && k < 200; k++)
                {
                    var vizinhos = new List<int>();
                    for (int a = 0; a < R.A.Length; a++)
                        if (R.A[a] == cur || R.B[a] == cur)
                        {
                            if (a == vindo) continue;
                            if (cur == si && (R.A[a] == si ? R.ConA[a] : R.ConB[a]) == b) continue;
                            vizinhos.Add(a);
                        }
                    if (vizinhos.Count != 1) break;
                    int ar = vizinhos[0];
                    int outro = R.A[ar] == cur ? R.B[ar] : R.A[ar];
                    // The walk ends at the first node of another type. Only Natureza 2 there marks
                    // a piece at the tip, and that only adds to what MedirPrumada found.
                    if (R.Tipo[outro] != 0)
                    {
                        if (R.Natureza[outro] != 2) break;
                        r.PecaNaPonta = true; break;
                    }
                    // A node touching any edge flagged in ciclo ends the walk with the ring mark.
                    bool sai = true;
                    for (int a = 0; a < R.A.Length && sai; a++)
                        if ((R.A[a] == outro || R.B[a] == outro) && ciclo[a]) sai = false;
                    if (!sai) { r.TerminaEmAnel = true; break; }
                    vindo = ar;
                    cur = outro;
                }
            }
            return r;
        }
        /// <summary>
        /// These are the inputs Calcular reads. Montar fills the geometry and graph fields, and
        /// AplicarNaVista fills Andou and the walk counts.
        /// </summary>
        public sealed class Registro
        {
            public long Elem;
            public int Chave;
            public bool Vertical;
            public double ExtensaoEixoM;
            public double ExtTotalM;
            public int Corte;
            public bool TerminaEmAnel, PecaNaPonta, SegueEmLinha;
            public bool Andou;
            public int ContFontes, ContConsumos, ContRetornos, ContDesconhecidos;
            public int TabelaDiz;
        }
        public sealed class Nota
        {
            public int C1, C2, C3, C4, C6, C7, Total, Estado;
            public string Texto;
        }
        public static SaidaVista AplicarNaVista(RedeFluxoVista.Modelo mv, RedeFluxoVista.Modelo mt,
            long inicio, RedeFluxoVista.Regra rg, RedeFluxoVista.Resultado R, Func<RedeFluxoVista.Con, int> tabelaDiz)
        {
            var o = new SaidaVista { R = R };
            // The method does nothing unless both rule flags are on, at least two boundaries are
            // in doubt and the view has no Passagens; it then returns with the original result.
            if (rg == null || !rg.Conservacao || !rg.FonteNota || R == null || R.BordasEmDuvida == null
                || R.BordasEmDuvida.Count < 2 || mv.Passagens != null) return o;
            // Rascunho sem desempate: a nota precisa ver o que a borda encontra, nao o que o
            // desempate da por definido.
            var ra = rg.Copia(); ra.Desempate = false;
            var R2 = RedeFluxoVista.Resolver(mv, inicio, ra);
            var candidatas = new HashSet<RedeFluxoVista.Con>(R.BordasEmDuvida);
            // Ring flags and node indices come from R2, because Montar walks R2's edges.
            var emCiclo = MotorDeEspera.ArestasEmCiclo(R2);
            var estado = new int[R2.Tipo.Length];
            // The global walk budget is at least 1 and is passed by ref to every boundary's walk,
            // so all candidates share one value.
            int andaG = Math.Max(1, rg.AndaGlobal);
            Func<long, bool> passou = id => R2.Atravessados.Contains(id);
            // The candidates are type-2 nodes whose connector is among the original doubtful
            // boundaries, ordered by element and key so that scoring, logs and demotion follow a
            // stable order.
            var ordem = Enumerable.Range(0, R2.Tipo.Length)
                .Where(v => R2.Tipo[v] == 2 && R2.ConDoNo[v] != null && candidatas.Contains(R2.ConDoNo[v]))
                .OrderBy(v => R2.ConDoNo[v].Elem).ThenBy(v => R2.ConDoNo[v].Chave).ToList();
            foreach (int v in ordem)
            {
                var b = R2.ConDoNo[v];
                // A null verdict function counts as neutral, 0.
                var r = Montar(mv, mt, b, R2, emCiclo, tabelaDiz != null ? tabelaDiz(b) : 0);
                var sb = "";
                // O andar fora da vista parte das passagens da borda e o que ele conta entra na nota.
                if (rg.BordaAnda && mt != null && R2.ForaDaBorda.TryGetValue(b, out long[] pasSeed)
                    && pasSeed != null && pasSeed.Length > 0)
                {
                    var pc = PassagemForaDaVista.Andar(mt, pasSeed, b.Elem,
                        ClasseDaBorda(mv, b), passou, rg, Math.Max(1, rg.AndaBorda), ref andaG);
                    r.Andou = true;
                    r.ContFontes = pc.Fontes; r.ContConsumos = pc.Consumos;
                    r.ContRetornos = pc.Retornos; r.ContDesconhecidos = pc.Desconhecidos;
                    sb = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        " | andar: {0} andados, {1} consumo(s), {2} fonte(s), {3} retorno(s), {4} desconhecido(s), motivo={5}, parou={6}",
                        pc.Andados, pc.Consumos, pc.Fontes, pc.Retornos, pc.Desconhecidos, pc.Motivo, pc.Parou);
                }
                var n = Calcular(r);
                estado[v] = n.Estado;
                o.Candidatas++;
                // Each candidate counts once, in exactly one of the three buckets; demotions later
                // move counts from Fontes to Reprovadas.
                if (n.Estado == 2) o.Fontes++; else if (n.Estado == 1) o.Duvidas++; else o.Reprovadas++;
                o.Linhas.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "borda {0}:{1} | ext={2:0.00}m exttotal={3:0.00}m vertical={4} corte={5} | {6}{7}",
                    b.Elem, b.Chave, r.ExtensaoEixoM, r.ExtTotalM, r.Vertical ? 1 : 0, r.Corte, n.Texto, sb));
            }
            RebaixarNaoDisputa(mv, R2, ordem, estado, o);
            // With no source left after demotion, o keeps the original R and Agiu stays false.
            if (o.Candidatas == 0 || o.Fontes == 0)
            {
                if (o.Candidatas > 0) o.Linhas.Add("nenhuma fonte com nota valida: fica o desempate de hoje (D-247 ii)");
                return o;
            }
            var mot = MotorDeEspera.AplicarNaRede(mv, R2, rg, MotorDeEspera.ClasseMotor, estado);
            // If the motor finds no water pipes, o keeps the original result, but the scoring
            // lines stay in Linhas.
            if (mot.TubosDeAgua == 0) return o;
            o.R = R2; o.Agiu = true; foreach (var d in mot.Disputas) o.Disputas.Add(d);
            foreach (var l in mot.Linhas) o.Linhas.Add(l);
            // Elements that were upstream in the original result but missing from R2 are copied
            // back with their Passada, and their Motivo is cleared. Elements whose R2 Motivo
            // carries the marker checked below are skipped.
            foreach (var kv in R.Montante)
            {
                if (R2.Montante.ContainsKey(kv.Key)) continue;
                // A marca do D-675 no Motivo do no impede que o elemento volte como desempate.
                if (R2.Motivo.TryGetValue(kv.Key, out string mA) && mA != null && mA.Contains("D-675")) continue;
                R2.Montante[kv.Key] = kv.Value;
                if (R.Passada.TryGetValue(kv.Key, out int pa)) R2.Passada[kv.Key] = pa;
                R2.Motivo.Remove(kv.Key);
                o.Restaurados++;
            }
            if (o.Restaurados > 0) o.Linhas.Add(o.Restaurados + " elemento(s) que a nota nao decidiu ficaram como hoje");
            return o;
        }

        static void RebaixarNaoDisputa(RedeFluxoVista.Modelo mv, RedeFluxoVista.Resultado R2,
            List<int> ordem, int[] estado, SaidaVista o)
        {
            // The axis of a boundary is the XY midpoint of its two-connector vertical pipe, or
            // null for anything else.
            Func<int, double[]> eixo = v =>
            {
                if (!mv.Elems.TryGetValue(R2.ConDoNo[v].Elem, out RedeFluxoVista.Elem x)
                    || !x.Tubo || !x.Vertical || x.Cons.Count != 2) return null;
                return new[] { (x.Cons[0].X + x.Cons[1].X) / 2, (x.Cons[0].Y + x.Cons[1].Y) / 2 };
            };
            Action<int, string> rebaixa = (v, porQue) =>
            {
                // Demotion always goes to -1, and the counts follow.
                estado[v] = -1;
                o.Fontes--; o.Reprovadas++;
                // A nota so rebaixa para nao e fonte, nunca para duvida.
                o.Linhas.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "borda {0}:{1} nao e fonte: {2}", R2.ConDoNo[v].Elem, R2.ConDoNo[v].Chave, porQue));
            };
            // The list of winners is fixed before any demotion; ja stops a boundary from being
            // grouped twice.
            var ganhou = ordem.Where(v => estado[v] == 2).ToList();
            var ja = new HashSet<int>();
            foreach (int v in ganhou)
            {
                var ev = eixo(v);
                if (ev == null || ja.Contains(v)) continue;
                // The group includes v itself and is measured only from v's axis, not chained, so
                // a group needs at least two winners within the tolerance.
                var mesma = ganhou.Where(w =>
                {
                    var ew = eixo(w);
                    return ew != null && Math.Sqrt((ew[0] - ev[0]) * (ew[0] - ev[0]) + (ew[1] - ev[1]) * (ew[1] - ev[1])) <= EIXO_TOL_FT;
                }).ToList();
                if (mesma.Count < 2) continue;
                // The highest boundary keeps its win; ties are broken by element id, then by key.
                int quem = mesma.OrderByDescending(w => R2.ConDoNo[w].Z).ThenBy(w => R2.ConDoNo[w].Elem)
                    .ThenBy(w => R2.ConDoNo[w].Chave).First();
                foreach (int w in mesma)
                {
                    ja.Add(w);
                    if (w != quem) rebaixa(w, "mesma prumada atravessando a vista, vale a ponta mais alta");
                }
            }
            // Uma borda que ganhou deixa de ser fonte quando a componente nao resolvida dela
            // ja tem uma saida declarada (equipamento ou misturador).
            var comp = RedeFluxoVista.ComponentesNaoResolvidos(R2.Tipo.Length, R2.A, R2.B, R2.SentidoFinal);
            var comEquip = new HashSet<int>();
            for (int i = 0; i < R2.Tipo.Length; i++)
                if (R2.Tipo[i] == 2 && comp[i] >= 0
                    && (R2.Natureza[i] == 8 || R2.Natureza[i] == 11))
                    comEquip.Add(comp[i]);
            // Winners demoted in the axis step already have state -1, so they are not counted
            // twice here.
            foreach (int v in ordem)
                if (estado[v] == 2 && comp[v] >= 0 && comEquip.Contains(comp[v]))
                    rebaixa(v, "o trecho tem saida declarada (equipamento ou misturador)");
        }

        static int ClasseDaBorda(RedeFluxoVista.Modelo m, RedeFluxoVista.Con b)
        {
            // An element missing from the model gives class 0, which Produtor treats as matching
            // any class.
            return m.Elems.TryGetValue(b.Elem, out RedeFluxoVista.Elem x) ? x.Classe : 0;
        }

        /// <summary>
        /// Results for the caller: R is the original result unless the motor acted, in which case
        /// it is R2. Linhas holds the log text, and the counts split the candidates.
        /// </summary>
        public sealed class SaidaVista
        {
            public RedeFluxoVista.Resultado R;
            public bool Agiu;
            public int Candidatas, Fontes, Duvidas, Reprovadas, Restaurados;
            public List<string> Linhas = new List<string>();
            public List<long> Disputas = new List<long>();
        }
    }
}
