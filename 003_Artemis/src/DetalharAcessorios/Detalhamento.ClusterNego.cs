/*
 * Holds the working state for negotiating one cluster of accessory tags: k members, each with a
 * list U[i] of candidate options and an entry E[i], plus caches, clocks and limits. Callers ask
 * ParCompativel whether two choices clash, pass whole combinations to Considerar, which keeps the
 * cheapest clash-free one as the incumbent, and poll DeveParar or DevePararNaSecao to stop. Pair
 * results are cached in dPar, while oPar and the inherited memo in h are consulted before a pair
 * is computed anew. Only fresh computations count in pares against tetoPares. Time limits use swc
 * with msTeto and msEstag, and msUltMelhoraEst is reset at every improvement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Artemis.BackEnd.Detalhamento;

namespace DetalharAcessorios
{
    public partial class Detalhamento
    {
        /// <summary>
        /// Estado de um cluster na negociação incremental (ResolverClusterIncrementalAcessorio):
        /// leques e entradas dos membros, relógio e tetos, cache de pares e a melhor combinação
        /// livre achada até agora (a incumbente), com o seu custo.
        /// </summary>
        private sealed class EstadoClusterNegoAcessorio
        {
            public Detalhamento dono;
            public List<EscolhaAcessorioNego> cols;
            public List<int> comp;
            public int k;
            public List<PossibilidadeTagAcessorio>[] U;
            public AlvoEntry[] E;
            public CtxTarefaNegoAcessorio ctx;
            public SecaoNegoAcessorio secao;
            public HerancaNegociacaoAcessorio h;
            public RelogioMotor swc;
            public SondaClusterNego sonda;
            public ParadaRendimentoNego paradaT4;
            public string viaT0;
            public EstatisticaBuscaNegoAcessorio estT0;
            public int msTeto;
            public int msEstag;
            public long msUltMelhoraEst;
            public long pares, tetoPares, consultas, novas, bitsDominio;
            public bool paresEstourados;
            public Dictionary<long, byte>[,] dPar;
            public Dictionary<long, byte>[,] oPar;
            public DominioBitsNego bits;
            public Func<bool> estagnou;
            public int[] melhorLivre;
            public int mlNota, mlMaxFx, mlSomaFx;
            public double mlDist;

            // Par (tag, possibilidade) x (tag, possibilidade) livre; cada par novo é testado uma
            // vez só e conta no orçamento de pares.
            internal bool ParCompativel(int ti, int vi, int tj, int vj)
            {
                consultas++;
                // The order is normalized to ti ≤ tj, so (ti,vi,tj,vj) and (tj,vj,ti,vi) share one
                // key and one cache cell.
                if (ti > tj) { (ti, tj) = (tj, ti); (vi, vj) = (vj, vi); }
                // Each value contributes only its low 16 bits. For example, (1,2,3,4) packs to
                // 1<<48 | 2<<32 | 3<<16 | 4.
                long ab = ((long)(ti & 0xFFFF) << 48) | ((long)(vi & 0xFFFF) << 32) | ((long)(tj & 0xFFFF) << 16) | (long)(vj & 0xFFFF);
                var mapa = dPar[ti, tj];
                if (mapa != null && mapa.TryGetValue(ab, out byte livre)) return livre == 1;
                // An entry in oPar marks the pair as clashing, whatever value it holds.
                if (oPar != null && oPar[ti, tj] != null && oPar[ti, tj].ContainsKey(ab)) return false;
                // A hit in the inherited memo is returned without being cached locally or counted
                // in pares.
                if (h.ParMemo.TryGetValue(ab, out byte heranca)) return heranca == 1;
                bool res = !dono.NegoChoqueAcessorio(U[ti][vi], E[ti], U[tj][vj], E[tj]);
                if (mapa == null) dPar[ti, tj] = mapa = new Dictionary<long, byte>();
                mapa[ab] = (byte)(res ? 1 : 0);
                novas++;
                // Only fresh computations consume the tetoPares budget.
                pares++;
                return res;
            }

            // A combinação entra como incumbente se é livre (nenhum par choca, nenhuma contra as
            // congeladas) e custa menos que a atual.
            internal bool Considerar(int[] c)
            {
                if (c == null || c.Length != k) return false;
                for (int i = 0; i < k; i++)
                {
                    // A combination is rejected as soon as any member's index is out of its list's
                    // range, or any member clashes with the frozen elements or with any later
                    // member.
                    if (c[i] < 0 || c[i] >= U[i].Count) return false;
                    if (dono.ChocaComFixoNegoAcessorio(U[i][c[i]], E[i])) return false;
                    for (int j = i + 1; j < k; j++)
                        if (!ParCompativel(i, c[i], j, c[j])) return false;
                }
                dono.CustoDaCombinacaoNegoAcessorio(U, c, out int nota, out int maxFx, out int somaFx, out double dist);
                // A comparison result ≥ 0 means the new combination is not strictly cheaper, so a
                // tie keeps the current incumbent.
                if (melhorLivre != null && CmpCustoNegoAcessorio(0, nota, maxFx, somaFx, dist, 0, mlNota, mlMaxFx, mlSomaFx, mlDist) >= 0)
                    return false;
                // The array is cloned, so later changes to the caller's array leave the incumbent
                // intact.
                melhorLivre = (int[])c.Clone();
                mlNota = nota; mlMaxFx = maxFx; mlSomaFx = somaFx; mlDist = dist;
                // Restarts the stagnation clock used by EstagnouPorTempo and the probe.
                msUltMelhoraEst = swc.ElapsedMilliseconds;
                return true;
            }

            /// <summary>
            /// True when option valv of member clu does not clash with the frozen elements.
            /// </summary>
            internal bool EhFixo(int clu, int valv) => !dono.ChocaComFixoNegoAcessorio(U[clu][valv], E[clu]);

            internal void NotificarBits(long lo, long hi) { bitsDominio += hi - lo; }

            /// <summary>
            /// A value of msEstag ≤ 0 disables this check. For example, with msEstag 500, elapsed
            /// 1200 and the last improvement at 600, the gap is 600 &gt; 500, so it has stagnated.
            /// A negative last-improvement time counts as 0.
            /// </summary>
            internal bool EstagnouPorTempo() => msEstag > 0 && swc.ElapsedMilliseconds - Math.Max(0L, msUltMelhoraEst) > msEstag;

            internal bool EstagnouPelaSonda() => sonda.Estagnou(swc.ElapsedMilliseconds, msUltMelhoraEst, msEstag);

            // Para pelo orçamento de pares, pelo teto de tempo do cluster ou pela estagnação.
            internal bool DeveParar()
            {
                // The pair budget is checked first and flagged in paresEstourados, so callers can
                // tell this stop reason from the time limits.
                if (pares >= tetoPares) { paresEstourados = true; return true; }
                if (swc.ElapsedMilliseconds >= msTeto) return true;
                // The probe is updated before estagnou is called, and estagnou must be set before
                // polling.
                sonda.Consulta(pares, consultas, msTeto, msEstag);
                return estagnou();
            }

            // Numa seção paralela, a falha de uma tarefa irmã também para.
            internal bool DevePararNaSecao()
            {
                // A sibling task's abort wins over every other stop check.
                if (secao.Aborto) return true;
                return DeveParar();
            }

            /// <summary>
            /// Every Leque accessor, including the SemLivre and Gravar variants, reads the same
            /// uFim/vFim of option vi of member ti.
            /// </summary>
            internal int LequeContagem(int ti) => U[ti].Count;
            internal double LequeU(int ti, int vi) => U[ti][vi].uFim;
            internal double LequeV(int ti, int vi) => U[ti][vi].vFim;
            internal int LequeContagemSemLivre(int ti) => U[ti].Count;
            internal double LequeUSemLivre(int ti, int vi) => U[ti][vi].uFim;
            internal double LequeVSemLivre(int ti, int vi) => U[ti][vi].vFim;
            internal double LequeUGravar(int ti, int vi) => U[ti][vi].uFim;
            internal double LequeVGravar(int ti, int vi) => U[ti][vi].vFim;
            internal double LequeUGravarSemLivre(int ti, int vi) => U[ti][vi].uFim;
            internal double LequeVGravarSemLivre(int ti, int vi) => U[ti][vi].vFim;

            /// <summary>
            /// All four accessors return the same cols[m].id.
            /// </summary>
            internal long IdDoAcessorioDesfecho(int m) => cols[m].id;
            internal long IdDoAcessorioUso(int m) => cols[m].id;
            internal long IdDoAcessorioEstagnacao(int m) => cols[m].id;
            internal long IdDoAcessorioResumo(int m) => cols[m].id;

            /// <summary>
            /// Describes the incumbent's cost. Before any incumbent exists, the ml fields still
            /// hold their default values.
            /// </summary>
            internal string DescreverSemente() => Custo(mlNota, mlMaxFx, mlSomaFx, mlDist);

            internal string DescreverCombinacao(int[] c)
            {
                dono.CustoDaCombinacaoNegoAcessorio(U, c, out int nota, out int maxFx, out int somaFx, out double dist);
                return Custo(nota, maxFx, somaFx, dist);
            }

            internal long RankDaCombinacao(int[] c) => dono.RankDaCombinacaoNegoAcessorio(c);

            /// <summary>
            /// The invariant culture keeps '.' as the decimal separator, and dist is shown with one
            /// decimal place.
            /// </summary>
            private static string Custo(int nota, int maxFx, int somaFx, double dist)
                => string.Format(CultureInfo.InvariantCulture, "nota {0}, faixa max {1}, soma {2}, dist {3:F1}", nota, maxFx, somaFx, dist);
        }
    }
}
