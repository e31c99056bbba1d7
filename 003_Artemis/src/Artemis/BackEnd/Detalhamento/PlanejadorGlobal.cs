/*
 * Chooses one candidate placement per tag node so that clashes between nodes of different groups
 * go down, without increasing clashes inside a group. Planejar sorts the usable nodes into
 * canonical order and hands them to a Ctx. Ctx.Rodar builds a neighbour list from candidate
 * envelopes and counts the clashes in the starting state. It then joins clashing pairs into
 * clusters with a union-find. Each cluster is solved by an iterative-deepening branch-and-bound
 * search, and Rodar keeps the result only if the overall counts did not get worse. A shared clock,
 * a pair-test budget and a memo of clash results persist across all clusters of one run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento
{
    public static class PlanejadorGlobal
    {
        /// <summary>
        /// nos vem na ORDEM DO MODELO (do coletor). Internamente é reordenado pela ordem canônica
        /// (contrato emissor P6); o Estado do resultado volta alinhado à ordem DA ENTRADA.
        /// </summary>
        public static ResultadoPlanoGlobal Planejar(IList<NoGlobal> nosEntrada, CfgNegGlobal cfg, double mmFt, string svModo, OrcamentoGlobal orc)
        {
            // The stopwatch is the fallback clock. A caller can inject its own clock through
            // orc.AgoraMs, so every timing ceiling reads from whichever clock is chosen here.
            var sw = Stopwatch.StartNew();
            if (cfg == null) cfg = new CfgNegGlobal();
            // With no budget given, the view-wide time and pair limits are copied from the
            // configuration.
            if (orc == null) orc = new OrcamentoGlobal { MsVista = cfg.MsVista, ParesVista = cfg.ParesVista };
            Func<long> agora = orc.AgoraMs ?? (() => sw.ElapsedMilliseconds);
            long t0 = agora();

            // Only the exact string "soma" turns on sum mode; any other value, including null,
            // runs per-group mode and is reported as "grupo".
            var ctx = new Ctx(nosEntrada, cfg, mmFt, svModo == "soma", orc, agora, t0);
            var r = ctx.Rodar();
            r.SvModo = svModo == "soma" ? "soma" : "grupo";
            r.Ms = agora() - t0;
            return r;
        }

        /// <summary>Canônico do contrato emissor P6: grupo, hospedeiro, símbolo, id da tag
        /// no momento da exportação e sequência. Qualquer método que depende da ordem dos
        /// nós deve chamar isto, e não ordenar cada um por si mesmo.</summary>
        public static int CmpCanonico(NoGlobal a, NoGlobal b)
        {
            // A null group sorts as the empty string, compared ordinally. Each later key only
            // breaks ties left by the earlier ones.
            int c = string.CompareOrdinal(a.Grupo ?? "", b.Grupo ?? "");   if (c != 0) return c;
            c = a.Hospedeiro.CompareTo(b.Hospedeiro);                      if (c != 0) return c;
            c = a.Simbolo.CompareTo(b.Simbolo);                            if (c != 0) return c;
            c = a.TagIdAoExportar.CompareTo(b.TagIdAoExportar);            if (c != 0) return c;
            return a.Seq.CompareTo(b.Seq);
        }

        /// <summary>
        /// Vetor de avaliação, comparado nesta ordem: cruzados, piorou, linha, distância,
        /// movidas, rank. Linha e distância em milímetros de papel.
        /// </summary>
        public struct Vetor
        {
            public int Cv, Piorou, Movidas, Rank;
            public double Linha, Dist;

            /// <summary>
            /// Lexicographic comparison: a lower cross count always wins, whatever the other fields
            /// are. Line and distance are consulted only when all earlier fields tie.
            /// </summary>
            public static int Cmp(Vetor a, Vetor b)
            {
                int c = a.Cv.CompareTo(b.Cv);             if (c != 0) return c;
                c = a.Piorou.CompareTo(b.Piorou);         if (c != 0) return c;
                c = CmpD(a.Linha, b.Linha);               if (c != 0) return c;
                c = CmpD(a.Dist, b.Dist);                 if (c != 0) return c;
                c = a.Movidas.CompareTo(b.Movidas);       if (c != 0) return c;
                return a.Rank.CompareTo(b.Rank);
            }
            private static int CmpD(double a, double b)
            {
                // Doubles within 1e-9 count as equal so that summation noise cannot decide a tie.
                // For example, 10.0000000001 and 10.0 compare as 0 and the comparison falls
                // through to Movidas.
                return Math.Abs(a - b) <= 1e-9 ? 0 : a.CompareTo(b);
            }
            public override string ToString()
            {
                var ci = System.Globalization.CultureInfo.InvariantCulture;
                return string.Format(ci, "cv {0} piorou {1} linha {2:0.###} dist {3:0.###} movidas {4} rank {5}",
                    Cv, Piorou, Linha, Dist, Movidas, Rank);
            }
        }

        // ------------------------------------------------------------------ Ctx

        private sealed class Ctx
        {
            private readonly NoGlobal[] _n;
            /// <summary>
            /// Maps each internal (canonical) index back to the caller's list. Excluded input nodes
            /// have no entry here and end up with state -1.
            /// </summary>
            private readonly int[] _deEntrada; // [interno] -> índice na entrada (ordem do modelo)
            private readonly int _nEntrada;
            private readonly CfgNegGlobal _cfg;
            private readonly double _mm;
            private readonly bool _soma;
            private readonly OrcamentoGlobal _orc;
            private readonly Func<long> _agora;
            private readonly long _t0;

            /// <summary>
            /// Memo of clash tests keyed by packed (node, candidate, node, candidate). It lives for
            /// the whole run, so later clusters and deeper layers reuse earlier tests.
            /// </summary>
            private readonly Dictionary<long, bool> _memo = new Dictionary<long, bool>();
            private readonly int[] _estado;
            private readonly List<int>[] _viz;
            private long _pares, _acertos;
            /// <summary>
            /// Sticky flags: once the view time or pair budget is exceeded, every later check
            /// returns immediately.
            /// </summary>
            private bool _tetoVista, _tetoPares;
            private int _recusadasFixa;
            /// <summary>
            /// Memo of fixed-shape vetoes keyed by (node, candidate), shared by all clusters and
            /// layers.
            /// </summary>
            private readonly Dictionary<long, bool> _vetoFixa = new Dictionary<long, bool>();

            // um cluster por vez
            private int[] _vars, _ordem, _melhor, _atual, _pos, _posOrdem;
            private int[][] _dom;
            private int[] _fixos;
            private bool[] _ehVar;
            private Vetor _vMelhor, _vInicial;
            private int[] _svIni;
            private string[] _gNome;
            private Dictionary<string, int> _gIdx;
            private int _svIniTot;
            private long _tCl0;
            private int _msCl;
            private bool _tetoCl;
            private long _passos;

            public Ctx(IList<NoGlobal> nos, CfgNegGlobal cfg, double mm, bool soma, OrcamentoGlobal orc,
                       Func<long> agora, long t0)
            {
                var idx = new List<KeyValuePair<NoGlobal, int>>();
                // Null nodes, nodes without candidates and nodes without Final are dropped and
                // never planned.
                for (int i = 0; i < nos.Count; i++)
                    if (nos[i] != null && nos[i].Cands != null && nos[i].Cands.Length > 0 && nos[i].Final != null)
                        idx.Add(new KeyValuePair<NoGlobal, int>(nos[i], i));
                // ORDEM CANÔNICA: contrato rígido do P6. Não é cosmética. O
                // resultado aplicado depende dela, porque os clusters e os pares
                // candidatos são varridos nessa ordem. Ordenar no Planejador
                // garante que todo chamador veja a mesma ordem sem precisar
                // saber disso.
                idx.Sort((a, b) =>
                {
                    int c = CmpCanonico(a.Key, b.Key);
                    // Ties in canonical order fall back to the input position, so equal nodes keep
                    // a deterministic order.
                    return c != 0 ? c : a.Value.CompareTo(b.Value);
                });
                _n = idx.Select(kv => kv.Key).ToArray();
                _deEntrada = idx.Select(kv => kv.Value).ToArray();
                _nEntrada = nos.Count;
                _cfg = cfg;
                // A non-positive scale is clamped to a tiny positive value rather than zero before
                // it is passed to the clash tests.
                _mm = mm > 0 ? mm : 1e-9;
                _soma = soma;
                _orc = orc;
                _agora = agora;
                _t0 = t0;
                _estado = new int[_n.Length];
                // The starting state is each node's IdxFinal; the search always measures moves
                // against this array.
                for (int i = 0; i < _n.Length; i++) _estado[i] = _n[i].IdxFinal;
                _viz = new List<int>[_n.Length];
            }

            /// <summary>Primeiro: vizinhança por sobreposição de envelope+margem, para não
            /// testar todos contra todos.</summary>
            private void Vizinhanca()
            {
                int n = _n.Length;
                var env = new double[n][];
                double maxM = 0;
                for (int i = 0; i < n; i++)
                {
                    // The largest margin of any node widens every envelope test, so no pair within
                    // reach of any margin is missed.
                    maxM = Math.Max(maxM, _n[i].MargemFt);
                    // Each envelope is the union of all candidate shapes of the node: u range,
                    // then v range. A node therefore neighbours anything any of its candidates
                    // could touch.
                    double ux0 = double.MaxValue, ux1 = double.MinValue, uy0 = double.MaxValue, uy1 = double.MinValue;
                    foreach (var c in _n[i].Cands)
                        if (c != null && c.Forma != null)
                        {
                            ux0 = Math.Min(ux0, c.Forma.EnvUMin); ux1 = Math.Max(ux1, c.Forma.EnvUMax);
                            uy0 = Math.Min(uy0, c.Forma.EnvVMin); uy1 = Math.Max(uy1, c.Forma.EnvVMax);
                        }
                    env[i] = new[] { ux0, ux1, uy0, uy1 };
                    _viz[i] = new List<int>();
                }
                double extra = Math.Max(maxM, _mm) + 1e-9;
                // Sweep over u: nodes are sorted by envelope start, with ties broken by index so
                // the order is deterministic.
                int[] ord = Enumerable.Range(0, n).OrderBy(i => env[i][0]).ThenBy(i => i).ToArray();
                for (int a = 0; a < n; a++)
                {
                    int i = ord[a];
                    for (int b = a + 1; b < n; b++)
                    {
                        int j = ord[b];
                        // Since later entries start even further right, none of them can overlap i
                        // in u, so the inner loop ends.
                        if (env[j][0] > env[i][1] + extra) break; // ordenado em u: acabou aqui
                        // Overlap in u alone is not enough; pairs separated in v by more than the
                        // padding are skipped.
                        if (env[i][2] > env[j][3] + extra || env[j][2] > env[i][3] + extra) continue;
                        _viz[i].Add(j);
                        _viz[j].Add(i);
                    }
                }
                // Sorted lists make the iteration order of neighbours independent of sweep order.
                for (int i = 0; i < n; i++) _viz[i].Sort();
            }

            private double Margem(int i, int j)
            {
                // Within one group only node i's margin applies; across groups the larger of the
                // two margins is used.
                return string.Equals(_n[i].Grupo, _n[j].Grupo, StringComparison.Ordinal)
                    ? _n[i].MargemFt : Math.Max(_n[i].MargemFt, _n[j].MargemFt);
            }

            private bool Cruza(int i, int j)
            {
                return !string.Equals(_n[i].Grupo, _n[j].Grupo, StringComparison.Ordinal);
            }

            private bool Choque(int i, int ci, int j, int cj)
            {
                // Swapping so that i is the lower index makes (i,ci,j,cj) and (j,cj,i,ci) share
                // one memo entry.
                if (i > j) { int t = i; i = j; j = t; t = ci; ci = cj; cj = t; }
                // Packs the four indices into one long. For example, i=3, ci=2, j=7, cj=5 gives
                // (3<<44)|(2<<32)|(7<<12)|5. Candidate indices are masked to 12 bits.
                long key = ((long)i << 44) | ((long)(ci & 0xFFF) << 32) | ((long)j << 12) | (long)(cj & 0xFFF);
                bool v;
                if (_memo.TryGetValue(key, out v)) { _acertos++; return v; }
                // _pares counts only real tests, not memo hits, and it is the quantity checked
                // against ParesVista.
                _pares++;
                v = JuizGlobal.Choca(_n[i].Cands[ci].Forma, _n[j].Cands[cj].Forma, Margem(i, j), _mm);
                _memo[key] = v;
                return v;
            }

            /// <summary>
            /// The typed variant bypasses the memo and does not add to _pares. It reports which
            /// kinds of overlap occurred through cc, ll and lc.
            /// </summary>
            private bool ChoqueTipos(int i, int ci, int j, int cj, out bool cc, out bool ll, out bool lc)
            {
                return JuizGlobal.Choca(_n[i].Cands[ci].Forma, _n[j].Cands[cj].Forma, Margem(i, j), _mm, out cc, out ll, out lc);
            }

            private bool EstourouVista()
            {
                if (_tetoVista || _tetoPares) return true;
                // Time is measured from the run start t0, not from the current cluster.
                if (_agora() - _t0 > _orc.MsVista) { _tetoVista = true; return true; }
                if (_pares > _orc.ParesVista) { _tetoPares = true; return true; }
                return false;
            }

            private void Censo(int[] est, out int cv, SortedDictionary<string, int> sv, SortedDictionary<string, int> cvPar,
                               out int cc, out int ll, out int lc, bool tipos)
            {
                cv = 0; cc = ll = lc = 0;
                for (int i = 0; i < _n.Length; i++)
                    foreach (int j in _viz[i])
                    {
                        // Each unordered neighbour pair is visited once, from its lower index.
                        if (j <= i) continue;
                        bool a = false, b = false, c = false;
                        bool choca = tipos ? ChoqueTipos(i, est[i], j, est[j], out a, out b, out c)
                                           : Choque(i, est[i], j, est[j]);
                        if (!choca) continue;
                        if (tipos)
                        {
                            if (a) cc++;
                            if (b) ll++;
                            if (c) lc++;
                        }
                        if (Cruza(i, j))
                        {
                            cv++;
                            if (cvPar != null)
                            {
                                string ga = _n[i].Grupo ?? "?", gb = _n[j].Grupo ?? "?";
                                // The pair key puts the ordinally smaller group name first, so "B
                                // x A" and "A x B" count together. A null group is shown as "?".
                                string key = string.CompareOrdinal(ga, gb) <= 0 ? ga + " x " + gb : gb + " x " + ga;
                                int k; cvPar.TryGetValue(key, out k); cvPar[key] = k + 1;
                            }
                        }
                        else if (sv != null)
                        {
                            string g = _n[i].Grupo ?? "?"; int k; sv.TryGetValue(g, out k); sv[g] = k + 1;
                        }
                    }
            }

            private double LinhaTotal(int[] est, out int nTags)
            {
                // Only leaders with positive length are summed and counted as tags; zero or
                // negative values are ignored.
                double t = 0; nTags = 0;
                for (int i = 0; i < _n.Length; i++)
                {
                    var c = _n[i].Cands[est[i]];
                    if (c.LeaderMm > 0) { t += c.LeaderMm; nTags++; }
                }
                return t;
            }

            public ResultadoPlanoGlobal Rodar()
            {
                var r = new ResultadoPlanoGlobal();
                int n = _n.Length;
                r.Nos = n; r.Grupos = _n.Select(x => x.Grupo ?? "?").Distinct(StringComparer.Ordinal).Count(); r.Moveis = _n.Count(x => x.Movel);
                r.UniversoMedio = n == 0 ? 0 : _n.Average(x => x.Cands.Length);
                // Input nodes excluded by the constructor keep -1 here. The others get their
                // starting state, so an early return for n == 0 is already complete.
                r.Estado = new int[_nEntrada];
                for (int i = 0; i < r.Estado.Length; i++) r.Estado[i] = -1;
                for (int i = 0; i < n; i++) r.Estado[_deEntrada[i]] = _estado[i];
                if (n == 0) return r;

                Vizinhanca();
                int cv; int cc, ll, lc;
                // The initial census uses the typed, uncached test so that the overlap kinds can
                // be reported. The final census uses the memoized test instead.
                Censo(_estado, out cv, r.SvAntes, r.CvParAntes, out cc, out ll, out lc, true);
                r.CvAntes = cv; r.TipoCc = cc; r.TipoLl = ll; r.TipoLc = lc;
                r.SvTotAntes = r.SvAntes.Values.Sum();
                int nt; r.LinhaMmAntes = LinhaTotal(_estado, out nt); r.LinhaTags = nt;

                // COM SAÍDA: par cruzado em que um dos nós tem outro candidato que não choca
                // com o estado atual do outro, sem mover nada.
                var pares = new List<int[]>();
                for (int i = 0; i < n; i++)
                    foreach (int j in _viz[i])
                    {
                        if (j <= i) continue;
                        bool cruza = Cruza(i, j);
                        // Same-group clashing pairs join clusters only when MesmoGrupo is set.
                        // Cross-group pairs always do.
                        if (!cruza && !_cfg.MesmoGrupo) continue;
                        if (!Choque(i, _estado[i], j, _estado[j])) continue;
                        pares.Add(new[] { i, j, cruza ? 1 : 0 });
                        if (!cruza) continue;
                        // An exit counts when either side alone could step to a clash-free
                        // candidate; this only feeds statistics.
                        if (TemSaida(i, j) || TemSaida(j, i))
                        {
                            r.ComSaida++;
                            string a = _n[i].Grupo ?? "?", b = _n[j].Grupo ?? "?";
                            string key = string.CompareOrdinal(a, b) <= 0 ? a + " x " + b : b + " x " + a;
                            int k; r.ComSaidaPar.TryGetValue(key, out k); r.ComSaidaPar[key] = k + 1;
                        }
                    }
                r.ParesCenso = _pares;

                // componentes
                var pai = Enumerable.Range(0, n).ToArray();
                Func<int, int> find = null;
                // Find with path halving. Union below always links the larger root under the
                // smaller one, so a root is the lowest index of its component.
                find = x => { while (pai[x] != x) { pai[x] = pai[pai[x]]; x = pai[x]; } return x; };
                var grau = new int[n];
                foreach (var p in pares)
                {
                    // Degree counts only cross-group clashes. It is later used to pick which nodes
                    // survive when a cluster is truncated.
                    if (p[2] == 1) { grau[p[0]]++; grau[p[1]]++; }
                    // A pair where neither node can move is never unioned. Such pairs start no
                    // cluster, and cross-group ones are counted as irremovable.
                    if (!_n[p[0]].Movel && !_n[p[1]].Movel) { if (p[2] == 1) r.Irremoviveis++; continue; }
                    int a = find(p[0]), b = find(p[1]);
                    if (a != b) { if (a < b) pai[b] = a; else pai[a] = b; }
                }
                var grupos = new Dictionary<int, List<int>>();
                var nArestas = new Dictionary<int, int>();
                foreach (var p in pares)
                {
                    if (!_n[p[0]].Movel && !_n[p[1]].Movel) continue;
                    int key = find(p[0]);
                    List<int> lst; if (!grupos.TryGetValue(key, out lst)) { lst = new List<int>(); grupos[key] = lst; }
                    if (!lst.Contains(p[0])) lst.Add(p[0]);
                    if (!lst.Contains(p[1])) lst.Add(p[1]);
                    int na; nArestas.TryGetValue(key, out na); nArestas[key] = na + 1;
                }
                // Clusters with more clashing pairs are solved first, with ties broken by root
                // index. This matters because each accepted cluster changes _estado for the ones
                // after it.
                var clusters = grupos.Keys.OrderByDescending(k => nArestas[k]).ThenBy(k => k)
                                     .Select(k => grupos[k]).ToList();
                r.Clusters = clusters.Count;
                r.KMin = int.MaxValue; r.KMax = 0;

                int ic = 0;
                foreach (var vs in clusters)
                {
                    ic++;
                    // The cancellation callback runs once per cluster and is expected to stop the
                    // run itself, for example by throwing. Its return is not read.
                    if (_orc.Cancelado != null) _orc.Cancelado();
                    vs.Sort();
                    var vars = vs.Where(i => _n[i].Movel).ToList();
                    // Cluster grande demais: ficam os nós de maior grau cruzado.
                    if (vars.Count > _cfg.NosClusterMax)
                    {
                        // Truncation keeps the NosClusterMax movable nodes with the highest cross
                        // degree (ties by lower index), then restores index order. The rest of the
                        // cluster is treated as fixed in the search.
                        vars = vars.OrderByDescending(i => grau[i]).ThenBy(i => i)
                                   .Take(_cfg.NosClusterMax).OrderBy(i => i).ToList();
                        r.ClustersCortados++;
                    }
                    int k = vars.Count;
                    if (k == 0) continue;
                    r.NosEmClusters += vs.Count;
                    r.KMin = Math.Min(r.KMin, k); r.KMax = Math.Max(r.KMax, k);
                    // After the view budget runs out, the remaining clusters are still counted in
                    // the statistics but no longer solved.
                    if (EstourouVista()) continue;

                    int camadas; bool tetoCl;
                    var melhor = ResolverCluster(vars, out camadas, out tetoCl);
                    r.CamadaMax = Math.Max(r.CamadaMax, camadas);
                    if (tetoCl) r.TetoCluster++;
                    if (melhor != null)
                    {
                        r.ClustersAceitos++;
                        for (int t = 0; t < vars.Count; t++)
                            if (melhor[t] != _estado[vars[t]])
                            {
                                _estado[vars[t]] = melhor[t];
                                // ClusterDoNo is keyed by input index. Its value is the one-based
                                // position of the cluster in solving order, and skipped clusters
                                // still consume a number.
                                r.ClusterDoNo[_deEntrada[vars[t]]] = ic;
                            }
                    }
                }
                if (r.KMin == int.MaxValue) r.KMin = 0;

                int cv2; int cc2, ll2, lc2;
                Censo(_estado, out cv2, r.SvDepois, r.CvParDepois, out cc2, out ll2, out lc2, false);
                r.CvDepois = cv2; r.SvTotDepois = r.SvDepois.Values.Sum();
                r.LinhaMmDepois = LinhaTotal(_estado, out nt);

                // Global safety check. Sum mode rejects when total same-group clashes rose. Group
                // mode rejects when any group's count rose, for example A going from 2 to 3 even
                // if B fell from 4 to 0. A rise in cross clashes rejects in either mode.
                if ((_soma ? r.SvTotDepois > r.SvTotAntes : r.SvDepois.Any(kv => kv.Value > (r.SvAntes.ContainsKey(kv.Key) ? r.SvAntes[kv.Key] : 0))) || cv2 > cv)
                {
                    r.GrupoPiorou = true;
                    // Rejection discards every cluster's changes, restores the starting state, and
                    // copies the "before" statistics into the "after" fields.
                    for (int i = 0; i < n; i++) _estado[i] = _n[i].IdxFinal;
                    r.ClusterDoNo.Clear();
                    r.CvDepois = cv; r.SvDepois = new SortedDictionary<string, int>(r.SvAntes, StringComparer.Ordinal);
                    r.CvParDepois = new SortedDictionary<string, int>(r.CvParAntes, StringComparer.Ordinal);
                    r.SvTotDepois = r.SvTotAntes; r.LinhaMmDepois = r.LinhaMmAntes;
                }

                for (int i = 0; i < n; i++)
                {
                    r.Estado[_deEntrada[i]] = _estado[i];
                    // A node counts as moved only if its final state differs from IdxFinal, not
                    // from any intermediate cluster result.
                    if (_estado[i] != _n[i].IdxFinal)
                    {
                        r.Movidos.Add(_deEntrada[i]);
                        string g = _n[i].Grupo ?? "?"; int k; r.MovidasPorGrupo.TryGetValue(g, out k);
                        r.MovidasPorGrupo[g] = k + 1;
                        var can = _n[i].Cands[_estado[i]];
                        if (can.Piorou) r.PiorouEscolhidas++;
                        if (can.Liberada) r.LiberadasEscolhidas++;
                    }
                }
                r.Movidos.Sort();
                r.ParesTestados = _pares; r.MemoAcertos = _acertos;
                r.RecusadasPorFixa = _recusadasFixa;
                r.TetoVista = _tetoVista; r.TetoPares = _tetoPares;
                return r;
            }

            private bool TemSaida(int i, int j)
            {
                // An immovable node never has an exit. Otherwise any candidate other than the
                // current one that does not clash with j's current candidate is enough.
                if (!_n[i].Movel) return false;
                for (int c = 0; c < _n[i].Cands.Length; c++)
                {
                    if (c == _estado[i]) continue;
                    if (!Choque(i, c, j, _estado[j])) return true;
                }
                return false;
            }

            // ------------------------------------------------------------- 1 cluster

            private int[] ResolverCluster(List<int> vars, out int camadas, out bool tetoCl)
            {
                camadas = 0; tetoCl = false;
                int k = vars.Count;
                _vars = vars.ToArray();
                _ehVar = new bool[_n.Length];
                foreach (int i in _vars) _ehVar[i] = true;

                var fx = new SortedSet<int>();
                // Fixed neighbours are cluster neighbours that are not variables; the search keeps
                // them at their current state.
                foreach (int i in _vars) foreach (int j in _viz[i]) if (!_ehVar[j]) fx.Add(j);
                _fixos = fx.ToArray();

                _gIdx = new Dictionary<string, int>(StringComparer.Ordinal);
                // Group indices follow first appearance among the sorted variables. They index the
                // sv arrays, and _gNome reverses the mapping.
                foreach (int i in _vars) { var g = _n[i].Grupo ?? "?"; if (!_gIdx.ContainsKey(g)) _gIdx[g] = _gIdx.Count; }
                _gNome = _gIdx.OrderBy(kv => kv.Value).Select(kv => kv.Key).ToArray();

                // variáveis do cluster, vizinhas internos primeiro: acerto cedo, poda forte
                _ordem = Enumerable.Range(0, k).OrderByDescending(t => _viz[_vars[t]].Count(j => _ehVar[j]))
                                   .ThenBy(t => _vars[t]).ToArray();
                _pos = new int[_n.Length];
                // _pos maps a node to its position in _vars, and _posOrdem maps that position to
                // its search depth. Contribuicao combines them to tell placed from unplaced
                // neighbours.
                for (int t = 0; t < k; t++) _pos[_vars[t]] = t;
                _posOrdem = new int[k];
                for (int p = 0; p < k; p++) _posOrdem[_ordem[p]] = p;

                int pool = _cfg.PoolPara(k);
                int maiorDom = 1;
                // The deepest layer is the widest domain any variable can reach, capped by the
                // pool and never below 1.
                for (int t = 0; t < k; t++) maiorDom = Math.Max(maiorDom, Math.Min(pool, _n[_vars[t]].Cands.Length));

                _atual = new int[k];
                for (int t = 0; t < k; t++) _atual[t] = _estado[_vars[t]];
                int[] svI;
                // The current assignment is the initial incumbent, so the search only records
                // configurations strictly better than doing nothing.
                _vInicial = Avaliar(_atual, out svI);
                _svIni = svI; _svIniTot = svI.Sum();
                _melhor = (int[])_atual.Clone(); _vMelhor = _vInicial;

                _tCl0 = _agora(); _msCl = _cfg.MsClusterPara(k); _tetoCl = false; _passos = 0;

                // APROFUNDAMENTO: começa pela janela menor e amplia uma camada por vez, até o
                // maior domínio do pool configurado. Para ao estourar um teto, ou 8 camadas
                // depois da primeira que zerou os cruzados.
                int primeiro = -1;
                // Each layer rebuilds domains and bounds, but _vMelhor carries over between
                // layers, so a wider layer starts with the narrower layer's best as its bound. For
                // example, if cross clashes first reach 0 at w=3, the loop stops after w=11.
                for (int w = 1; w <= maiorDom; w++)
                {
                    camadas = w;
                    MontarDominios(w, pool);
                    PreCalcularMinimos();
                    int[] pref = new int[k];
                    int[] svWork = new int[_gNome.Length];
                    Dfs(0, pref, 0, svWork, 0, 0, 0, 0, 0);
                    if (_tetoCl || _tetoVista || _tetoPares) break;
                    if (_vMelhor.Cv == 0 && primeiro < 0) primeiro = w;
                    if (primeiro > 0 && w - primeiro >= 8) break;
                }
                tetoCl = _tetoCl;

                // A cluster result is accepted only when it lowers the cross count. Gains in line,
                // distance or rank alone do not change anything.
                if (_vMelhor.Cv >= _vInicial.Cv) return null;
                if (!DependeOk(_melhor)) return null;
                var saida = new int[k];
                for (int t = 0; t < k; t++) saida[t] = _melhor[t];
                return saida;
            }

            private void MontarDominios(int w, int pool)
            {
                int k = _vars.Length;
                _dom = new int[k][];
                for (int t = 0; t < k; t++)
                {
                    var N = _n[_vars[t]];
                    var d = new List<int>();
                    // The base domain is the first w candidates, capped by the pool and the
                    // candidate count. IdxFinal, the current state and every Liberada candidate
                    // are then always added. For example, with w=2, 6 candidates,
                    // IdxFinal=current=4 and candidate 5 Liberada, the domain is {0,1,4,5}.
                    int lim = Math.Min(Math.Min(w, pool), N.Cands.Length);
                    for (int c = 0; c < lim; c++) d.Add(c);
                    if (!d.Contains(N.IdxFinal)) d.Add(N.IdxFinal);
                    if (!d.Contains(_estado[_vars[t]])) d.Add(_estado[_vars[t]]);
                    for (int c = 0; c < N.Cands.Length; c++)
                        if (N.Cands[c].Liberada && !d.Contains(c)) d.Add(c);
                    // Fixa do usuário: candidata que choca a fixa sai do domínio DESTA
                    // corrida, salvo se a posição ORIGINAL já choca a fixa (há conflito de
                    // origem e não faz sentido bloquear as outras).
                    d.RemoveAll(c => c != _estado[_vars[t]] && VetadaPorFixa(_vars[t], c));
                    _dom[t] = d.ToArray();
                }
            }

            /// <summary>Limite inferior das variáveis ainda não fixadas: se o prefixo já
            /// configurado mais esse mínimo não bate o melhor, a subida inteira é podada de
            /// uma vez.</summary>
            private double[] _minLinha, _minDist;
            /// <summary>
            /// Per-variable minimums over its domain. Summed over the unplaced variables they give
            /// a bound that can only be at or below what any completion reaches.
            /// </summary>
            private int[] _minPiorou, _minRank, _minMov;

            private void PreCalcularMinimos()
            {
                int k = _vars.Length;
                _minLinha = new double[k]; _minDist = new double[k]; _minPiorou = new int[k];
                _minRank = new int[k]; _minMov = new int[k];
                for (int t = 0; t < k; t++)
                {
                    var N = _n[_vars[t]];
                    double ml = double.MaxValue, md = double.MaxValue;
                    int mp = int.MaxValue, mr = int.MaxValue, mo = 1;
                    foreach (int c in _dom[t])
                    {
                        var can = N.Cands[c];
                        ml = Math.Min(ml, can.LeaderMm);
                        md = Math.Min(md, can.DistMm);
                        mp = Math.Min(mp, can.Piorou ? 1 : 0);
                        mr = Math.Min(mr, can.Rank);
                        // Because MontarDominios always keeps the current state, the move minimum
                        // is 0 for every variable.
                        if (c == _estado[_vars[t]]) mo = 0;
                    }
                    _minLinha[t] = ml; _minDist[t] = md; _minPiorou[t] = mp; _minRank[t] = mr; _minMov[t] = mo;
                }
            }

            // Vizinhos na ORDEM DA BUSCA: os já atribuídos usam o estado do prefixo, os
            // demais o estado original. Choque entre duas tags que não se mexem não conta.
            private void Contribuicao(int t, int c, int[] a, int prof, out int cv, int[] sv)
            {
                cv = 0;
                int g = _vars[t];
                foreach (int j in _viz[g])
                {
                    int ej;
                    if (_ehVar[j])
                    {
                        int p2 = _pos[j];
                        // Variables at this depth or deeper are not placed yet and are skipped.
                        // Their clashes are counted later, when the deeper variable is placed, so
                        // each internal pair is counted exactly once.
                        if (_posOrdem[p2] >= prof) continue;
                        ej = a[p2];
                    }
                    else ej = _estado[j];
                    // Clashes are attributed to the variable being placed. A same-group clash
                    // raises the counter of that variable's group.
                    if (!Choque(g, c, j, ej)) continue;
                    if (Cruza(g, j)) cv++;
                    else if (sv != null) sv[_gIdx[_n[g].Grupo ?? "?"]]++;
                }
            }

            private Vetor Avaliar(int[] a, out int[] sv)
            {
                // Replays the assignment in search order, so the totals match what Dfs accumulates
                // along the same path.
                int k = _vars.Length;
                sv = new int[_gIdx.Count];
                var v = new Vetor();
                for (int t = 0; t < k; t++)
                {
                    // p is a position in _vars and t is its depth; passing t makes Contribuicao
                    // see only the earlier variables.
                    int p = _ordem[t], c = a[p];
                    int d; Contribuicao(p, c, a, t, out d, sv);
                    v.Cv += d; Somar(ref v, p, c);
                }
                return v;
            }

            private void Somar(ref Vetor v, int t, int c)
            {
                var can = _n[_vars[t]].Cands[c];
                if (can.Piorou) v.Piorou++;
                v.Linha += can.LeaderMm; v.Dist += can.DistMm; v.Rank += can.Rank;
                if (c != _estado[_vars[t]]) v.Movidas++;
            }

            private void Dfs(int prof, int[] a, int cv, int[] sv, int piorou, int mov, double linha, double dist, int rank)
            {
                int k = _vars.Length;
                if (_tetoCl || _tetoVista || _tetoPares) return;
                _passos++;
                // PassosCluster counts search nodes across all layers of one cluster. Zero or less
                // disables this cap.
                if (_orc.PassosCluster > 0 && _passos > _orc.PassosCluster) { _tetoCl = true; return; }
                // The clocks are read only every 64 steps, when the step count's low six bits are
                // zero, to keep timing calls out of the hot path.
                if ((_passos & 63) == 0)
                {
                    if (_agora() - _tCl0 > _msCl) { _tetoCl = true; return; }
                    if (EstourouVista()) return;
                }
                if (prof == k)
                {
                    var v = new Vetor { Cv = cv, Piorou = piorou, Movidas = mov, Linha = linha, Dist = dist, Rank = rank };
                    // Only a strictly better vector replaces the best, so among equal vectors the
                    // first one found is kept. Configurations that break dependencies are dropped
                    // even when they are better.
                    if (Vetor.Cmp(v, _vMelhor) < 0 && DependeOk(a)) { _vMelhor = v; Array.Copy(a, _melhor, k); }
                    return;
                }
                int g = _ordem[prof];
                foreach (int c in _dom[g])
                {
                    // Each branch gets its own copy of the group counters, so sibling candidates
                    // start from the same parent counts.
                    var sv2 = (int[])sv.Clone();
                    int delta; Contribuicao(g, c, a, prof, out delta, sv2);
                    int cv2 = cv + delta;
                    // Strictly greater prunes here; an equal cross count survives so that later
                    // fields can still decide, and the bound check below handles that tie.
                    if (cv2 > _vMelhor.Cv) continue;
                    if (_soma)
                    {
                        // SOMA: vale o total do mesmo grupo; um grupo pode subir se outro
                        // descer. GRUPO: nenhum grupo pode passar do que tinha no início.
                        if (sv2.Sum() > _svIniTot) continue;
                    }
                    else
                    {
                        bool pior = false;
                        // For example, with initial counts {A:1, B:2}, a branch at {A:2, B:0} is
                        // cut in group mode but allowed in sum mode (total 2 versus 3).
                        for (int i = 0; i < sv2.Length; i++) if (sv2[i] > _svIni[i]) { pior = true; break; }
                        if (pior) continue;
                    }

                    var can = _n[_vars[g]].Cands[c];
                    int p2 = piorou + (can.Piorou ? 1 : 0);
                    int m2 = mov + (c != _estado[_vars[g]] ? 1 : 0);
                    int r2 = rank + can.Rank;
                    double l2 = linha + can.LeaderMm, d2 = dist + can.DistMm;
                    // preenche o prefixo e checa limite inferior com o que falta
                    var vTmp = new Vetor { Cv = cv2, Piorou = p2, Movidas = m2, Linha = l2, Dist = d2, Rank = r2 };
                    // limite inferior das variáveis ainda não fixadas (vizinhanças já foram
                    // descontadas no delta acima, então aqui só entra o mínimo individual):
                    for (int p3 = prof + 1; p3 < k; p3++)
                    {
                        int gp = _ordem[p3];
                        vTmp.Piorou += _minPiorou[gp]; vTmp.Movidas += _minMov[gp]; vTmp.Rank += _minRank[gp];
                        vTmp.Linha += _minLinha[gp]; vTmp.Dist += _minDist[gp];
                    }
                    if (Vetor.Cmp(vTmp, _vMelhor) >= 0) continue;
                    // a is not restored after the recursive call. That is harmless because
                    // Contribuicao only reads positions at lower depth, which are always set on
                    // the current path.
                    a[g] = c;
                    Dfs(prof + 1, a, cv2, sv2, p2, m2, l2, d2, r2);
                    // Any ceiling stops all sibling branches at once; the best found so far stays
                    // in _melhor.
                    if (_tetoCl || _tetoVista || _tetoPares) return;
                }
            }

            private bool VetadaPorFixa(int i, int c)
            {
                var fixas = _orc.Fixas;
                if (fixas == null || fixas.Count == 0) return false;
                // The memo key packs node and candidate, with the candidate masked to 20 bits.
                long key = ((long)i << 20) | (uint)(c & 0xFFFFF);
                bool r;
                if (_vetoFixa.TryGetValue(key, out r)) return r;
                r = false;
                var f = _n[i].Cands[c].Forma;
                var f0 = _n[i].Cands[_estado[i]].Forma;
                foreach (var fx in fixas)
                {
                    if (fx == null) continue;
                    // A candidate is vetoed only if it clashes with a fixed shape at zero margin
                    // while the current candidate does not. Where the current placement already
                    // clashes, the other candidates stay allowed against that shape.
                    if (JuizGlobal.Choca(f, fx, 0, _mm) && !JuizGlobal.Choca(f0, fx, 0, _mm)) { r = true; break; }
                }
                _vetoFixa[key] = r;
                // Because of the memo, each vetoed (node, candidate) pair is counted once per run,
                // not once per layer or cluster.
                if (r) _recusadasFixa++;
                return r;
            }

            /// <summary>O candidato de liberação escolhido exige que os nós das sequências
            /// em Depende existam e também saiam da posição atual; do contrário a
            /// configuração é recusada.</summary>
            private bool DependeOk(int[] a)
            {
                for (int t = 0; t < _vars.Length; t++)
                {
                    var c = _n[_vars[t]].Cands[a[t]];
                    if (!c.Liberada || c.Depende == null) continue;
                    foreach (int seq in c.Depende)
                    {
                        // A dependency is resolved to the first node with that sequence number; if
                        // none exists in the planned set, the configuration is refused.
                        int j = Array.FindIndex(_n, x => x.Seq == seq);
                        if (j < 0) return false;
                        // A dependency on a node outside the cluster always fails, because its
                        // state is its current state by definition.
                        int est = _ehVar[j] ? a[_pos[j]] : _estado[j];
                        if (est == _estado[j]) return false;
                    }
                }
                return true;
            }
        }
    }
}
