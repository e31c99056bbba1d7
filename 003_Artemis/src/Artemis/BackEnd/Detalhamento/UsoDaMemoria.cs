/*
 * Decides where each label of a group lands around its anchors (au, av). Alvos builds candidate
 * target arrangements, each giving a desired U and V per member: zone targets, library molds and
 * laws with mirrored and core-centred variants, and optional synthetic factory patterns. Escolher
 * takes that list and each member's option fan, supplied as callbacks, and searches for a
 * combination with no pairwise conflict that the approval callback accepts. It tries zone targets
 * first, then each other target in place or slid as a block, then split into parts, then with fine
 * adjustment, and keeps the cheapest result by the compare callback. Each Escolher call resets and
 * sets the thread-static flags UltimoRelaxado and UltimoSemLimpa, and millisecond and node budgets
 * bound the work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// USO DA MEMORIA - decide ONDE pousa cada etiqueta de um grupo.
    ///
    /// Alvos() monta os arranjos-alvo (por zonas, pelos moldes e leis da biblioteca de
    /// padroes e pelos padroes sinteticos de fabrica). Escolher() procura, entre as opcoes
    /// do leque de cada membro, a combinacao sem choques entre si, aprovada pelo motor e de
    /// menor custo, tentando cada alvo no lugar, por zonas, deslizado em bloco, em partes
    /// e, por fim, com ajuste fino das etiquetas que nao cabem perto do alvo.
    /// </summary>
    public static class UsoDaMemoria
    {
        /// <summary>
        /// Every number written into labels and result messages goes through this culture, so
        /// decimal separators do not depend on the machine's settings.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        #region Constantes rapidas de configuracao de busca e deslize

        public const int K_MIN = 2;

        public const double TOL_H = 0.5;

        /// <summary>
        /// Caps how many library patterns Alvos takes from each source: molds and laws are capped
        /// separately.
        /// </summary>
        public const int MAX_PADROES = 3;

        /// <summary>
        /// Limit on the option ids that vizinhos returns for one member, nearest first.
        /// </summary>
        public const int OPCOES_POR_MEMBRO = 8;

        /// <summary>
        /// DFS node budget for an in-place attempt; zone, slid, part and fine-adjust attempts use
        /// the smaller ORCAMENTO_NOS_DESLIZE.
        /// </summary>
        public const long ORCAMENTO_NOS = 200000L;

        /// <summary>
        /// A gap measured in label heights. It sets the default factory gap, the reduced-gap
        /// factory variant, and the grid step used to deduplicate slide seeds.
        /// </summary>
        public const double FOLGA_H = 0.25;

        public const long ORCAMENTO_NOS_DESLIZE = 20000L;

        /// <summary>
        /// Slide seeds are taken only from options within this many heights of the target of the
        /// member that has the fewest options.
        /// </summary>
        public const double RAIO_DESLIZE_H = 4.0;

        /// <summary>
        /// Number of full-cover translations kept when the whole group slides as one block.
        /// </summary>
        public const int MAX_TRANSLACOES = 4;

        /// <summary>
        /// Number of full-cover translations kept for each part when the target is split.
        /// </summary>
        public const int MAX_TRANSLACOES_PARTE = 2;

        /// <summary>
        /// Millisecond budget used by the Escolher overload that takes no budget.
        /// </summary>
        public const int MS_ORCAMENTO_PADRAO = 400;

        public const int MS_ORCAMENTO_COM_SEMENTE = 120;

        /// <summary>
        /// Used twice in Nucleo: as the multiplier of the median distance and as the number of
        /// heights added to it.
        /// </summary>
        public const double NUCLEO_FATOR = 2.0;

        /// <summary>
        /// Number of options kept per member in each of the 8 zones, nearest first.
        /// </summary>
        public const int OPCOES_POR_ZONA = 6;

        /// <summary>
        /// When a member has no clean option, only the first this-many options of its fan enter the
        /// search.
        /// </summary>
        public const int OPCOES_SEM_LIMPA = 30;
        #endregion

        #region Flags de interruptores globais e estados da ultima busca

        /// <summary>Interruptor global dos alvos por zonas (ligado por padrao).</summary>
        public static bool ZONAS_LIGADAS = true;

        /// <summary>Indica se a ultima busca devolveu um arranjo relaxado (membros sem opcao limpa).</summary>
        [ThreadStatic] public static bool UltimoRelaxado;

        /// <summary>Indica a quantidade de membros sem opcao limpa na ultima busca relaxada.</summary>
        [ThreadStatic] public static int UltimoSemLimpa;
        #endregion

        #region Ponto de entrada de alvos e etapa de deteccao de nucleo

        /// <summary>
        /// Constroi todos os alvos candidatos do grupo, cada um com as posicoes U e V
        /// desejadas para cada membro: alvos por zonas (se ligados), moldes e leis da
        /// biblioteca (com variantes espelhadas e, para as leis, centradas no nucleo)
        /// e, se <paramref name="fabrica"/>, os padroes sinteticos de fabrica com
        /// variacoes de afastamento.
        /// </summary>
        public static List<AlvoArranjo> Alvos(BibliotecaDePadroes bib, string tipo, IList<double> au, IList<double> av, double hFt, double wFt, double ftPorMm, bool fabrica)
        {
            // k is the member count; av is indexed by the same member index as au, so both lists
            // must have k entries.
            int k = au.Count;
            var alvos = new List<AlvoArranjo>();

            #region Alvos canonicos por zonas do grupo
            // Zone targets carry a Zona array, and Escolher handles every target with Zona set
            // apart from the rest.
            if (ZONAS_LIGADAS)
                alvos.AddRange(ZonasDoGrupo.Alvos(bib, tipo, au, av));
            #endregion

            // ord maps canonical rank j to a member index; pattern rows are in canonical order, so
            // row j is applied to member ord[j].
            int[] ord = ExtratorDePadroes.OrdemCanonica(au, av);
            // Centroid of all anchors; law patterns are laid out around it, while molds use each
            // member's own anchor.
            double alvoCx = au.Average(), alvoCy = av.Average();
            string eixo = ExtratorDePadroes.EixoDasAncoras(au, av);
            // With outliers present, a second centroid is taken over the core members only. In the
            // Nucleo example, all four anchors give 5.75 on U but the core alone gives 1.
            bool[] nucleo = Nucleo(au, av, hFt);
            int nAfast = nucleo == null ? 0 : nucleo.Count(x => !x);
            double alvoCxN = alvoCx, alvoCyN = alvoCy;
            if (nAfast > 0)
            {
                alvoCxN = Enumerable.Range(0, k).Where(i => nucleo[i]).Average(i => au[i]);
                alvoCyN = Enumerable.Range(0, k).Where(i => nucleo[i]).Average(i => av[i]);
            }
            #region Alvos aprendidos da biblioteca por molde e lei
            if (bib != null)
            {
                // Each source holds the pattern, its per-row offsets in millimetres, whether it is
                // a law (offsets from the centroid) or a mold (offsets from each anchor), and a
                // label fragment.
                var fontes = new List<Tuple<PadraoTag, double[][], bool, string>>();
                foreach (var pMolde in bib.ComMolde(tipo, k, false).Take(MAX_PADROES))
                {
                    // A mold that cannot be read for k members comes back null and adds no source.
                    var mo = pMolde.LerMolde(k);
                    if (mo != null) fontes.Add(Tuple.Create(pMolde, mo, false, "molde k=" + k));
                }

                foreach (var pLei in bib.ComLei(tipo, eixo).Take(MAX_PADROES))
                {
                    // A law that cannot generate k rows comes back null and adds no source.
                    var g = pLei.GerarPelaLei(k);
                    if (g != null) fontes.Add(Tuple.Create(pLei, g, true, "lei " + pLei.Familia + " eixo " + eixo));
                }

                foreach (var f in fontes)
                {
                    // Only laws get a core-centred variant, and only when Nucleo found outliers.
                    foreach (bool nuc in nAfast > 0 && f.Item3 ? new[] { false, true } : new[] { false })
                    {
                        // Four mirror variants per source: none, U flipped, V flipped, and both
                        // flipped.
                        foreach (string esp in new[] { "", "u", "v", "uv" })
                        {
                            bool efu = esp.Contains("u"), efv = esp.Contains("v");
                            // Row order is reversed (canonical rank j takes row k-1-j) when only V
                            // is flipped on a "V" axis or only U is flipped on an "H" axis;
                            // flipping both keeps the order.
                            bool refletido = eixo == "V" && efv && !efu || eixo == "H" && efu && !efv;
                            double cxV = nuc ? alvoCxN : alvoCx, cyV = nuc ? alvoCyN : alvoCy;
                            var alv = new AlvoArranjo
                            {
                                Rotulo = f.Item1.Id + " " + f.Item1.Familia + " " + f.Item1.Particao + " (" + f.Item1.Estado + ", " + f.Item1.NVal.ToString(Inv) + " vista(s)) [" + f.Item4
                                         + (esp.Length > 0 ? " espelho-" + esp : "")
                                         + (nuc ? string.Format(Inv, " sobre o nucleo, {0} afastado(s)", nAfast) : "") + "]",
                                U = new double[k], V = new double[k]
                            };
                            for (int j = 0; j < k; j++)
                            {
                                int g = ord[j];
                                var d = f.Item2[refletido ? k - 1 - j : j];
                                // Example: a law row (10, -5) with ftPorMm 0.01, centre (3, 4) and
                                // mirror "u" gives U = 3 - 0.1 = 2.9 and V = 4 - 0.05 = 3.95.
                                alv.U[g] = (f.Item3 ? cxV : au[g]) + (efu ? -d[0] : d[0]) * ftPorMm;
                                alv.V[g] = (f.Item3 ? cyV : av[g]) + (efv ? -d[1] : d[1]) * ftPorMm;
                            }

                            alvos.Add(alv);
                        }
                    }
                }
            }
            #endregion

            #region Padroes sinteticos de fabrica e variacao de folga
            // Factory patterns are added first with the default gaps, then again with three
            // left/right gap pairs in heights (1/1, FOLGA_H/1, 1/FOLGA_H), with row and staggered
            // candidates left out of the variants.
            if (fabrica)
            {
                alvos.AddRange(Fabrica(au, av, hFt, wFt));
                foreach (var v in new[] { new[] { 1.0, 1.0 }, new[] { FOLGA_H, 1.0 }, new[] { 1.0, FOLGA_H } })
                {
                    foreach (var a in Fabrica(au, av, hFt, wFt, null, v[0], v[1]))
                        if (!a.Rotulo.Contains("linha") && !a.Rotulo.Contains("escalonado"))
                        {
                            a.Rotulo += string.Format(Inv, " (afastamento E {0:0.##}h, D {1:0.##}h)", v[0], v[1]);
                            alvos.Add(a);
                        }
                }

                // Core variant: the bounds come only from core members, but every member, outliers
                // included, still gets a position.
                if (nAfast > 0)
                    foreach (var a in Fabrica(au, av, hFt, wFt, nucleo))
                    {
                        a.Rotulo += string.Format(Inv, " (sobre o nucleo, {0} afastado(s))", nAfast);
                        alvos.Add(a);
                    }
            }
            #endregion

            return alvos;
        }

        /// <summary>
        /// Deteccao do nucleo: mede a distancia de cada ancora (<paramref name="au"/>,
        /// <paramref name="av"/>) ao ponto mediano; as que passam do maior entre
        /// 2*(mediana das distancias) e (mediana + 2 alturas) ficam afastadas. Se uma
        /// minoria (no maximo um terço) fica afastada e sobram ao menos duas no nucleo,
        /// devolve a mascara do NUCLEO. null = tudo conectado.
        /// </summary>
        public static bool[] Nucleo(IList<double> au, IList<double> av, double hFt)
        {
            // With fewer than three anchors there is never a core and outlier split.
            int k = au.Count;
            if (k < 3) return null;
            double px = Mediana(au), py = Mediana(av);
            var dist = Enumerable.Range(0, k)
                .Select(i => Math.Sqrt((au[i] - px) * (au[i] - px) + (av[i] - py) * (av[i] - py))).ToArray();
            double md = Mediana(dist);
            // Example: au = 0, 1, 2, 20 with av all 0 and hFt 1. The median point is (1.5, 0) and
            // the distances are 1.5, 0.5, 0.5, 18.5, whose median is 1.0. lim = max(2, 3) = 3, so
            // only the last anchor is far.
            double lim = Math.Max(NUCLEO_FATOR * md, md + NUCLEO_FATOR * hFt);
            var conectado = dist.Select(x => x <= lim).ToArray();
            int nConect = conectado.Count(x => x), nFora = k - nConect;
            // null when nobody is far, when fewer than two remain connected, or when more than a
            // third are far. In the example, 1 far out of 4 passes because 3 <= 4.
            if (nFora == 0 || nConect < 2 || nFora * 3 > k) return null;
            return conectado;
        }

        /// <summary>
        /// Works on a sorted copy. Empty input gives 0, and an even count averages the two middle
        /// values.
        /// </summary>
        private static double Mediana(IEnumerable<double> xs)
        {
            var v = xs.OrderBy(x => x).ToArray();
            if (v.Length == 0) return 0;
            return v.Length % 2 == 1 ? v[v.Length / 2] : 0.5 * (v[v.Length / 2 - 1] + v[v.Length / 2]);
        }
        #endregion

        #region Geradores de padroes sinteticos de fabrica (coluna, cascata, escalonado, linha, split)

        /// <summary>
        /// Gerador de padroes de fabrica, para cada lado: COLUNA lateral, CASCATA lateral
        /// com afastamento horizontal (descendo e subindo), ESCALONADO lateral (alterna a
        /// largura) e LINHA acima/abaixo; por fim o SPLIT, que parte o grupo em duas pilhas
        /// laterais centradas na linha central.
        /// </summary>
        public static List<AlvoArranjo> Fabrica(IList<double> au, IList<double> av, double hFt, double wFt, bool[] noNucleo = null, double folgaEsqH = FOLGA_H, double folgaDirH = FOLGA_H)
        {
            int k = au.Count;
            var candidatos = new List<AlvoArranjo>();
            // Gaps in feet: folga is used for vertical pitch and rows, while folgaE and folgaD set
            // the distance of the left and right columns from the anchor bounds.
            double folga = FOLGA_H * hFt, folgaE = folgaEsqH * hFt, folgaD = folgaDirH * hFt;
            // Bounds and centre come from core members when a mask is given, otherwise from all
            // members.
            var sel = Enumerable.Range(0, k).Where(i => noNucleo == null || noNucleo[i]).ToArray();
            double minU = sel.Min(i => au[i]), maxU = sel.Max(i => au[i]);
            double minV = sel.Min(i => av[i]), maxV = sel.Max(i => av[i]);
            double cy = 0.5 * (minV + maxV), cx = 0.5 * (minU + maxU);
            // dx is the vertical pitch (one label height plus gap) and dxS the horizontal pitch
            // (one width plus gap).
            double dx = hFt + folga, dxS = wFt + folga;
            // ordVcima runs top to bottom with ties broken by U; ordU runs left to right with ties
            // broken top first.
            var ordVcima = Enumerable.Range(0, k).OrderByDescending(i => av[i]).ThenBy(i => au[i]).ToArray();
            var ordU = Enumerable.Range(0, k).OrderBy(i => au[i]).ThenByDescending(i => av[i]).ToArray();
            Func<string, AlvoArranjo> novo = nome => new AlvoArranjo { Rotulo = "fabrica " + nome, U = new double[k], V = new double[k] };
            // s = 1 builds the right column and the row above; s = -1 builds the left column and
            // the row below.
            foreach (int s in new[] { 1, -1 })
            {
                string lado = s > 0 ? "D" : "E";
                // The column centre sits half a width beyond the gap past the outermost anchor, so
                // the label edge touches the gap.
                double uColuna = s > 0 ? maxU + folgaD + wFt / 2.0 : minU - folgaE - wFt / 2.0;
                var col = novo("coluna " + lado);
                for (int j = 0; j < k; j++)
                {
                    int i = ordVcima[j];
                    col.U[i] = uColuna;
                // Ranks are stacked around cy. Example: k = 3 and dx = 1.25 give V = cy + 1.25, cy
                // and cy - 1.25 from top to bottom.
                col.V[i] = cy + ((k - 1) / 2.0 - j) * dx;
                }

                candidatos.Add(col);
                foreach (int dir in new[] { 1, -1 })
                {
                    var ca = novo("cascata " + lado + (dir > 0 ? " desce-afasta" : " sobe-afasta"));
                    for (int j = 0; j < k; j++)
                    {
                        int i = ordVcima[j];
                        // Each step moves a row half a width further out. With "desce-afasta" the
                        // lowest row is furthest out; "sobe-afasta" reverses this. Example: k = 3
                        // and wFt = 2 give outward shifts 0, 1, 2.
                        int sobe = dir > 0 ? j : k - 1 - j;
                        ca.U[i] = uColuna + s * sobe * 0.5 * wFt;
                        ca.V[i] = cy + ((k - 1) / 2.0 - j) * dx;
                    }

                    candidatos.Add(ca);
                }

                var es = novo("escalonado " + lado);
                for (int j = 0; j < k; j++)
                {
                    int i = ordVcima[j];
                    // Odd ranks move one horizontal pitch further out, and the vertical pitch
                    // shrinks to 0.6h plus the gap, so neighbouring rows interleave.
                    es.U[i] = uColuna + s * (j % 2) * dxS;
                    es.V[i] = cy + ((k - 1) / 2.0 - j) * (0.6 * hFt + folga);
                }

                candidatos.Add(es);
                var li = novo("linha " + (s > 0 ? "acima" : "abaixo"));
                double vLinha = s > 0 ? maxV + folga + hFt / 2.0 : minV - folga - hFt / 2.0;
                for (int j = 0; j < k; j++)
                {
                    int i = ordU[j];
                    // The row is centred on cx in U order, one width plus gap apart.
                    li.U[i] = cx + (j - (k - 1) / 2.0) * dxS;
                    li.V[i] = vLinha;
                }

                candidatos.Add(li);
            }

            /* SPLIT: a metade da esquerda (em U) empilha na esquerda e a da direita
               na direita, cada pilha ordenada de cima para baixo e centrada na
               linha central */
            var sp = novo("split");
            // The first ceil(k/2) members in U order stack on the left and the rest on the right.
            // Example: k = 5 gives 3 left and 2 right, each stack centred on cy.
            int topN = (k + 1) / 2;
            var topIdx = ordU.Take(topN).OrderByDescending(i => av[i]).ToArray();
            var bottIdx = ordU.Skip(topN).OrderByDescending(i => av[i]).ToArray();
            for (int j = 0; j < topIdx.Length; j++)
            {
                sp.U[topIdx[j]] = minU - folgaE - wFt / 2.0;
                sp.V[topIdx[j]] = cy + ((topIdx.Length - 1) / 2.0 - j) * dx;
            }

            for (int j = 0; j < bottIdx.Length; j++)
            {
                sp.U[bottIdx[j]] = maxU + folgaD + wFt / 2.0;
                sp.V[bottIdx[j]] = cy + ((bottIdx.Length - 1) / 2.0 - j) * dx;
            }

            candidatos.Add(sp);
            return candidatos;
        }
        #endregion

        #region Algoritmo principal de busca, tentativa e aceitacao de arranjos

        /// <summary>
        /// Arranjo aprovado de menor custo entre os alvos, tentados por zonas, no lugar,
        /// deslizados em bloco, em partes e com ajuste fino. Devolve, por membro, a opcao
        /// do leque escolhida e, em <paramref name="como"/>, o balanco das tentativas.
        /// </summary>
        public static int[] Escolher(List<AlvoArranjo> alvos, IList<double> au, IList<double> av, double hFt,
            Func<int, int> nOpc, Func<int, int, double> pu, Func<int, int, double> pv,
            Func<int, int, bool> limpa, Func<int, int, int, int, bool> aresta, Func<int[], bool> aprova,
            Func<int[], int[], int> compara, Func<int[], string> custo, out string como)
        {
            // Same search with the default millisecond budget.
            return Escolher(alvos, au, av, hFt, nOpc, pu, pv, limpa, aresta, aprova, compara, custo,
                MS_ORCAMENTO_PADRAO, out como);
        }

        public static int[] Escolher(List<AlvoArranjo> alvos, IList<double> au, IList<double> av, double hFt,
            Func<int, int> nOpc, Func<int, int, double> pu, Func<int, int, double> pv,
            Func<int, int, bool> limpa, Func<int, int, int, int, bool> aresta, Func<int[], bool> aprova,
            Func<int[], int[], int> compara, Func<int[], string> custo, int msOrcamento, out string como)
        {
            // Same search, with the greedy near-solution outputs thrown away.
            return Escolher(alvos, au, av, hFt, nOpc, pu, pv, limpa, aresta, aprova, compara, custo,
                msOrcamento, out como, out int[] _, out int _);
        }

        public static int[] Escolher(List<AlvoArranjo> alvos, IList<double> au, IList<double> av, double hFt,
            Func<int, int> nOpc, Func<int, int, double> pu, Func<int, int, double> pv,
            Func<int, int, bool> limpa, Func<int, int, int, int, bool> aresta, Func<int[], bool> aprova,
            Func<int[], int[], int> compara, Func<int[], string> custo, int msOrcamento,
            out string como, out int[] quase, out int quaseViol)
        {
            // quaseViol starts at int.MaxValue so the first greedy zone arrangement always becomes
            // the near-solution.
            quase = null;
            quaseViol = int.MaxValue;
            // These flags are per thread and are only set true on the relaxed return path below.
            UltimoRelaxado = false;
            UltimoSemLimpa = 0;
            int k = au.Count;
            var sw = Stopwatch.StartNew();
            // The DFS places members in this canonical order, and every opc array is indexed by
            // canonical rank r, not by member index.
            var ordem = ExtratorDePadroes.OrdemCanonica(au, av);
            var razoes = new List<string>();
            var lq = new int[k][];
            var lu = new double[k][];
            var lv = new double[k][];
            // True marks a member with no clean option that entered the search with its first
            // OPCOES_SEM_LIMPA options instead.
            var limpaNaLista = new bool[k];
            for (int m = 0; m < k; m++)
            {
                var ok = new List<int>();
                int n = nOpc(m);
                for (int q = 0; q < n; q++)
                    if (limpa(m, q)) ok.Add(q);
                if (ok.Count == 0)
                {
                    limpaNaLista[m] = true;
                    for (int q = 0; q < n && q < OPCOES_SEM_LIMPA; q++) ok.Add(q);
                }

                // Option ids and their positions are cached once, so the closures below do not
                // call pu and pv per candidate.
                lq[m] = ok.ToArray();
                lu[m] = ok.Select(q => pu(m, q)).ToArray();
                lv[m] = ok.Select(q => pv(m, q)).ToArray();
                // Reached only when nOpc returns 0. The member is reported by its 1-based
                // canonical rank and the search stops at once.
                if (ok.Count == 0)
                {
                    como = string.Format(Inv, "0 de {0} arranjo(s): membro {1} sem nenhuma opcao no leque", alvos.Count, Array.IndexOf(ordem, m) + 1);
                    quase = null;
                    return null;
                }
            }

            int[] melhor = null;
            string melhorComo = null;
            // If any member lacks a clean option, the whole search runs relaxed: conflict-free
            // combinations are never sent to aprova and are ranked only by compara.
            int nSemLimpa = limpaNaLista.Count(x => x);
            int relaxadas = 0;
            int[] melhorRelax = null;
            string relaxComo = null;
            int aprovadas = 0, tentativas = 0;
            bool semTempo = false;
            var porNivel = new Dictionary<string, int[]>();
            // Latches: after the budget passes once, every later check returns true, and every
            // outer loop breaks at its next check.
            Func<bool> estourado = () => { if (sw.ElapsedMilliseconds > msOrcamento) semTempo = true; return semTempo; };
            // Returns option ids (not indices) of member m within tol heights of (tu, tv), sorted
            // by distance and then id, at most OPCOES_POR_MEMBRO. Example: with hFt 2, an option
            // 0.8 ft away is at 0.4h and passes tol 0.5.
            Func<int, double, double, double, List<int>> vizinhos = (m, tu, tv, tol) =>
            {
                var cand = new List<KeyValuePair<double, int>>();
                for (int q = 0; q < lq[m].Length; q++)
                {
                    double du = lu[m][q] - tu, dv = lv[m][q] - tv;
                    double d = Math.Sqrt(du * du + dv * dv) / hFt;
                    if (d <= tol) cand.Add(new KeyValuePair<double, int>(d, lq[m][q]));
                }

                return cand.OrderBy(x => x.Key).ThenBy(x => x.Value).Take(OPCOES_POR_MEMBRO).Select(x => x.Value).ToList();
            };
            // One exact attempt. tb[0] counts attempts for this level and tb[1] counts successes
            // (approved or relaxed). It returns true only for an approved combination.
            Func<List<int>[], AlvoArranjo, double[], double[], string, long, bool> tentar = (opc, alvo, du0, dv0, nivel, orc) =>
            {
                tentativas++;
                if (!porNivel.TryGetValue(nivel, out var tb)) porNivel[nivel] = tb = new int[2];
                tb[0]++;
                var esc = new int[k];
                long nos = 0;
                bool estOrc = false;
                Func<int, bool> dfs = null;
                // Backtracking: member ordem[r] takes the first option in opc[r] that has no
                // conflict with any earlier member. The first complete assignment ends the search,
                // so the cost comparison happens across attempts, not within one.
                dfs = r =>
                {
                    if (r == k) return true;
                    // Each entry counts as a node. Once the budget is exceeded, estOrc makes every
                    // level return false without trying further options.
                    if (++nos > orc) { estOrc = true; return false; }
                    int g = ordem[r];
                    foreach (int o in opc[r])
                    {
                        bool ok = true;
                        // aresta(g, o, h, p) true means option o of member g conflicts with option
                        // p of member h.
                        for (int t = 0; t < r && ok; t++) if (aresta(g, o, ordem[t], esc[ordem[t]])) ok = false;
                        if (ok)
                        {
                            esc[g] = o;
                            if (dfs(r + 1)) return true;
                            if (estOrc) return false;
                        }
                    }

                    return false;
                };
                if (!dfs(0))
                {
                    // At most 40 reasons are kept for the failure message.
                    if (razoes.Count < 40) razoes.Add(string.Format(Inv, "{0} [{1}]: nenhuma combinacao livre ({2} no(s){3})",
                        alvo.Rotulo, nivel, nos, estOrc ? ", orcamento estourado" : ""));
                    return false;
                }

                // In relaxed mode a found combination still returns false, so the callers go on
                // trying every target while the best by compara is kept.
                if (nSemLimpa > 0)
                {
                    tb[1]++;
                    relaxadas++;
                    if (melhorRelax == null || compara(esc, melhorRelax) < 0)
                    {
                        melhorRelax = (int[])esc.Clone();
                        relaxComo = string.Format(Inv, "{0} [{1}] | custo {2}", alvo.Rotulo, nivel, custo(esc));
                    }

                    return false;
                }

                // A conflict-free combination can still be rejected by the engine's approval
                // callback and is then only logged.
                if (!aprova(esc))
                {
                    if (razoes.Count < 40) razoes.Add(alvo.Rotulo + " [" + nivel + "]: livre entre si, reprovado pela regua do motor (" + custo(esc) + ")");
                    return false;
                }

                aprovadas++;
                tb[1]++;
                // compara below zero means its first argument is better.
                if (melhor == null || compara(esc, melhor) < 0)
                {
                    melhor = (int[])esc.Clone();
                    // dMax is the worst distance, in heights, between a chosen option and its slid
                    // target. dDesl is the largest slide applied to any member.
                    double dMax = 0, dDesl = 0;
                    for (int m = 0; m < k; m++)
                    {
                        double du = pu(m, esc[m]) - alvo.U[m] - du0[m];
                        double dv = pv(m, esc[m]) - alvo.V[m] - dv0[m];
                        dMax = Math.Max(dMax, Math.Sqrt(du * du + dv * dv) / hFt);
                        dDesl = Math.Max(dDesl, Math.Sqrt(du0[m] * du0[m] + dv0[m] * dv0[m]) / hFt);
                    }

                    melhorComo = string.Format(Inv, "{0} [{1}, deslize {2:0.0}h] | maior desvio alvo->leque {3:0.00}h | custo {4}",
                        alvo.Rotulo, nivel, dDesl, dMax, custo(esc));
                }

                return true;
            };
            // Slide candidates for the members at canonical ranks rs. Seeds are zero plus the
            // offsets from the target of the rank with the fewest options to each of its options
            // within the slide radius.
            Func<AlvoArranjo, int[], int, Tuple<List<double[]>, double[], int>> candidatos = (alvo, rs, max) =>
            {
                double raio = RAIO_DESLIZE_H * hFt;
                int mem = rs.OrderBy(r => lq[ordem[r]].Length).First();
                int gm = ordem[mem];
                var sementes = new List<double[]> { new[] { 0.0, 0.0 } };
                var vistos = new HashSet<long> { 0 };
                double passo0 = FOLGA_H * hFt;
                for (int m = 0; m < lq[gm].Length; m++)
                {
                    double du = lu[gm][m] - alvo.U[gm], dv = lv[gm][m] - alvo.V[gm];
                    if (du * du + dv * dv > raio * raio) continue;
                    // Seeds that round to the same FOLGA_H-height grid cell are kept once. Zero is
                    // pre-registered, so the zero slide is never added twice.
                    long chave = ((long)Math.Round(du / passo0) << 32) ^ (long)(int)Math.Round(dv / passo0);
                    if (vistos.Add(chave)) sementes.Add(new[] { du, dv });
                }

                var cheias = new List<double[]>();
                double[] melhorParc = null;
                int melhorCob = -1;
                foreach (var s in sementes)
                {
                    int cob = 0;
                    foreach (int r in rs)
                    {
                        int g = ordem[r];
                        double su = alvo.U[g] + s[0], sv = alvo.V[g] + s[1];
                        bool cabe = false;
                        for (int m = 0; m < lq[g].Length && !cabe; m++)
                        {
                            double du = lu[g][m] - su, dv = lv[g][m] - sv;
                            // FOLGA_H * hFt * hFt equals (0.5h) squared, so a member is covered
                            // when some option lies within 0.5h of its slid target, the same
                            // tolerance vizinhos uses later.
                            if (du * du + dv * dv <= FOLGA_H * hFt * hFt) cabe = true;
                        }

                        if (cabe) cob++;
                    }

                    // Partial seeds compete on coverage, with ties going to the shorter slide. If
                    // every seed covers fully, the partial stays null with coverage -1.
                    if (cob == rs.Length) cheias.Add(s);
                    else if (cob > melhorCob || (cob == melhorCob && s[0] * s[0] + s[1] * s[1] < melhorParc[0] * melhorParc[0] + melhorParc[1] * melhorParc[1]))
                    {
                        melhorParc = s;
                        melhorCob = cob;
                    }
                }

                // Returns up to max full-cover slides, shortest first, plus the best partial slide
                // and its coverage.
                return Tuple.Create(cheias.OrderBy(t => t[0] * t[0] + t[1] * t[1]).Take(max).ToList(), melhorParc, melhorCob);
            };
            // All canonical ranks, so candidatos treats the whole group as one block.
            var opcSem = Enumerable.Range(0, k).ToArray();
            /* opcoes de cada membro separadas pela zona em que caem em volta da
               propria ancora, as mais proximas primeiro */
            var naZona = new List<int>[k][];
            for (int m = 0; m < k; m++)
            {
                naZona[m] = new List<int>[8];
                var bruto = new List<KeyValuePair<double, int>>[8];
                for (int z = 0; z < 8; z++) bruto[z] = new List<KeyValuePair<double, int>>();
                for (int q = 0; q < lq[m].Length; q++)
                {
                    double du = lu[m][q] - au[m], dv = lv[m][q] - av[m];
                    // Each option is binned by the zone of its offset from the member's own
                    // anchor, with squared distance kept for ordering.
                    bruto[ZonasDoGrupo.Indice(du, dv)].Add(new KeyValuePair<double, int>(du * du + dv * dv, lq[m][q]));
                }

                for (int z = 0; z < 8; z++)
                    naZona[m][z] = bruto[z].OrderBy(x => x.Key).ThenBy(x => x.Value).Take(OPCOES_POR_ZONA).Select(x => x.Value).ToList();
            }

            // For each zone, the number of members that have at least one option in it.
            string repZonas = string.Join(" ", Enumerable.Range(0, 8).Select(z => ZonasDoGrupo.ZONAS[z] + "=" + Enumerable.Range(0, k).Count(m => naZona[m][z].Count > 0)));
            int nDistTent = 0, nDistSemVaga = 0;
            /* distribuicoes por zona: a escolha gulosa (em ordem canonica) com menos
               choques fica como quase; depois a busca exata tenta a distribuicao */
            foreach (var alvo in alvos.Where(a => a.Zona != null))
            {
                if (estourado()) break;
                var opc = new List<int>[k];
                bool tenta = true;
                for (int j = 0; j < k && tenta; j++)
                {
                    int g = ordem[j];
                    // Each member may only use options in the zone its target assigns it; an empty
                    // zone means this distribution has no room.
                    opc[j] = naZona[g][Array.IndexOf(ZonasDoGrupo.ZONAS, alvo.Zona[g])];
                    if (opc[j].Count == 0) tenta = false;
                }

                if (!tenta) { nDistSemVaga++; continue; }
                nDistTent++;
                var escAtual = new int[k];
                    for (int j = 0; j < k; j++)
                    {
                        int g = ordem[j];
                        int melhorQ = opc[j][0];
                        int melhorV = int.MaxValue;
                        foreach (int q in opc[j])
                        {
                            int viol = 0;
                            for (int t = 0; t < j; t++) if (aresta(g, q, ordem[t], escAtual[ordem[t]])) viol++;
                            if (viol < melhorV) { melhorV = viol; melhorQ = q; if (viol == 0) break; }
                        }

                        escAtual[g] = melhorQ;
                    }

                    // Counts every conflicting pair of the greedy pick; the lowest total across
                    // distributions becomes the near-solution returned on failure.
                    int viTot = 0;
                    for (int j = 1; j < k; j++)
                        for (int t = 0; t < j; t++)
                            if (aresta(ordem[j], escAtual[ordem[j]], ordem[t], escAtual[ordem[t]])) viTot++;
                    if (viTot < quaseViol) { quaseViol = viTot; quase = escAtual; }
                    var sem0 = new double[k];
                    // Exact search on the same zone lists, with no slide.
                    tentar(opc, alvo, sem0, sem0, "zona", ORCAMENTO_NOS_DESLIZE);
            }

            // At this point como holds only the zone summary, and it is appended to the end of
            // every final message.
            como = string.Format(Inv, " | zonas livres [{0}], {1} distribuicao(oes) tentada(s), {2} sem vaga{3}",
                repZonas, nDistTent, nDistSemVaga, quase != null && melhor == null ? string.Format(Inv, ", quase: {0} choque(s)", quaseViol) : "");
            // The full list is kept for the totals in the messages; every later stage works only
            // on targets without zones.
            var alvosCanon = alvos;
            alvos = alvos.Where(a => a.Zona == null).ToList();
            /* para cada alvo guarda a translacao que cobre mais membros sem cobrir
               todos; ela e o ponto de partida do ajuste fino */
            var quaseDe = new Dictionary<AlvoArranjo, Tuple<double[], int>>();
            foreach (var alvo in alvos)
            {
                if (estourado()) break;
                // The best partial translation is stored even when full-cover ones exist, because
                // the fine-adjust stage starts from it.
                var cab = candidatos(alvo, opcSem, MAX_TRANSLACOES);
                quaseDe[alvo] = Tuple.Create(cab.Item2, cab.Item3);
                if (cab.Item1.Count == 0 && razoes.Count < 40)
                    razoes.Add(string.Format(Inv, "{0}: nenhuma translacao serve a todos (o melhor bloco cobre {1} de {2})",
                        alvo.Rotulo, Math.Max(0, cab.Item3), k));
                foreach (var d in cab.Item1)
                {
                    if (estourado()) break;
                    var opc = new List<int>[k];
                    for (int j = 0; j < k; j++)
                    {
                        int g = ordem[j];
                        // Each member gets the options within 0.5h of its target moved by d.
                        opc[j] = vizinhos(g, alvo.U[g] + d[0], alvo.V[g] + d[1], 0.5);
                    }

                    var du = new double[k];
                    var dv = new double[k];
                    for (int j = 0; j < k; j++)
                    {
                        // The slide is the same for every member, so indexing by rank here gives
                        // the same arrays as indexing by member.
                        du[j] = d[0];
                        dv[j] = d[1];
                    }

                    bool igual = d[0] == 0 && d[1] == 0;
                    // A zero slide counts as "no lugar" and gets the larger node budget.
                    tentar(opc, alvo, du, dv, igual ? "no lugar" : "bloco deslizado", igual ? ORCAMENTO_NOS : ORCAMENTO_NOS_DESLIZE);
                }
            }

            /* partes: sem arranjo aprovado, o alvo e dividido em blocos contiguos
               (em ordem canonica), cada um com a sua propria translacao */
            if (melhor == null && k >= 4)
            {
                // Cut points in canonical order: halves always, thirds as well from k = 6.
                // Example: k = 7 gives {0, 3, 7} and {0, 2, 4, 7}.
                var dist = new List<int[]> { new[] { 0, k / 2, k } };
                if (k >= 6) dist.Add(new[] { 0, k / 3, 2 * k / 3, k });
                foreach (var alvo in alvos)
                {
                    if (estourado()) break;
                    foreach (var pontos in dist)
                    {
                        if (estourado()) break;
                        int nP = pontos.Length - 1;
                        var candP = new List<double[]>[nP];
                        bool ok = true;
                        for (int t = 0; t < nP && ok; t++)
                        {
                            var rs = Enumerable.Range(pontos[t], pontos[t + 1] - pontos[t]).ToArray();
                            candP[t] = candidatos(alvo, rs, MAX_TRANSLACOES_PARTE).Item1;
                            // A split is dropped if any part has no full-cover translation.
                            if (candP[t].Count == 0) ok = false;
                        }

                        if (!ok) continue;
                        var ind = new int[nP];
                        int u;
                        do
                        {
                            if (estourado()) break;
                            bool no = true;
                            var du = new double[k];
                            var dv = new double[k];
                            var opc = new List<int>[k];
                            for (int t = 0; t < nP; t++)
                            {
                                var d = candP[t][ind[t]];
                                if (d[0] != 0 || d[1] != 0) no = false;
                                for (int j = pontos[t]; j < pontos[t + 1]; j++)
                                {
                                    int g = ordem[j];
                                    du[g] = d[0];
                                    dv[g] = d[1];
                                    opc[j] = vizinhos(g, alvo.U[g] + d[0], alvo.V[g] + d[1], 0.5);
                                }
                            }

                            // A combination in which every part has zero slide is not tried.
                            if (!no) tentar(opc, alvo, du, dv, nP + " partes", ORCAMENTO_NOS_DESLIZE);
                            u = 0;
                            while (u < nP && ++ind[u] >= candP[u].Count) ind[u++] = 0;
                        } while (u != nP);
                    }
                }
            }

            /* ajuste fino: sobre a melhor translacao parcial de cada alvo, os membros
               sem opcao perto do alvo aceitam opcoes ate 0,5h mais o passo medio entre
               alvos consecutivos; so vale se faltarem no maximo um terço dos membros */
            if (melhor == null)
            {
                // At most a third of the members, and at least one, may need widening. Example: k
                // = 7 gives 2, so a target qualifies only if its best partial covers at least 5.
                int maxSobra = Math.Max(1, k / 3);
                var quaseOrd = alvos.Where(a => quaseDe.ContainsKey(a) && quaseDe[a].Item1 != null
                                                 && quaseDe[a].Item2 >= k - maxSobra)
                    .OrderByDescending(a => quaseDe[a].Item2);
                foreach (var alvo in quaseOrd)
                {
                    if (estourado()) break;
                    var dq = quaseDe[alvo].Item1;
                    // pas is the mean distance between targets of consecutive canonical members.
                    // The widened tolerance is 0.5h plus that step in heights, for example pas 3
                    // with hFt 2 gives 2.0h.
                    double pas = 0;
                    for (int j = 0; j + 1 < k; j++)
                    {
                        int a = ordem[j], b = ordem[j + 1];
                        pas += Math.Sqrt((alvo.U[b] - alvo.U[a]) * (alvo.U[b] - alvo.U[a]) + (alvo.V[b] - alvo.V[a]) * (alvo.V[b] - alvo.V[a]));
                    }

                    pas = k > 1 ? pas / (k - 1) : 0;
                    double folga = 0.5 + pas / hFt;
                    var opc = new List<int>[k];
                    var du = new double[k];
                    var dv = new double[k];
                    int emp = 0;
                    bool ok = true;
                    for (int j = 0; j < k && ok; j++)
                    {
                        int g = ordem[j];
                        du[g] = dq[0];
                        dv[g] = dq[1];
                        var v = vizinhos(g, alvo.U[g] + dq[0], alvo.V[g] + dq[1], 0.5);
                        // A member with nothing within 0.5h falls back to the widened tolerance
                        // and is counted in emp; if even that is empty, the target is skipped.
                        if (v.Count == 0)
                        {
                            v = vizinhos(g, alvo.U[g] + dq[0], alvo.V[g] + dq[1], folga);
                            if (v.Count > 0) emp++;
                        }

                        if (v.Count == 0) ok = false;
                        opc[j] = v;
                    }

                    if (ok && emp > 0)
                        tentar(opc, alvo, du, dv, string.Format(Inv, "ajuste de {0} tag(s)", emp), ORCAMENTO_NOS_DESLIZE);
                }
            }

            // Per level, shown as "level successes/attempts".
            string nivelRes = string.Join(", ", porNivel.Select(p => string.Format(Inv, "{0} {1}/{2}", p.Key, p.Value[1], p.Value[0])));
            string fim = string.Format(Inv, " | {0} tentativa(s) [{1}]{2}", tentativas, nivelRes,
                             semTempo ? string.Format(Inv, " | parou no orcamento de {0} ms", msOrcamento) : "") + como;
            // An approved result wins over a relaxed one and clears the near-solution.
            if (melhor != null)
            {
                quase = null;
                quaseViol = 0;
                como = melhorComo + string.Format(Inv, " | {0} aprovada(s) de {1} arranjo(s), ficou a de menor custo", aprovadas, alvosCanon.Count) + fim;
                return melhor;
            }

            // A relaxed result is returned only when nothing was approved, and it sets the
            // thread-static flags for the caller.
            if (melhorRelax != null)
            {
                UltimoRelaxado = true;
                UltimoSemLimpa = nSemLimpa;
                quase = null;
                quaseViol = 0;
                como = string.Format(Inv, "RELAXADO ({0} de {1} membro(s) sem opcao limpa, entraram com as melhores do leque): {2} | {3} sem choque entre si{4}",
                    nSemLimpa, k, relaxComo, relaxadas, fim);
                return melhorRelax;
            }

            // Failure message: the relaxed count if any, the totals, and the first four reasons
            // plus how many more there were. quase may still hold the greedy zone arrangement.
            como = nSemLimpa > 0 ? string.Format(Inv, "{0} de {1} membro(s) sem opcao limpa (relaxado) | ", nSemLimpa, k) : "";
            como += string.Format(Inv, "0 de {0} arranjo(s) aprovado(s){1}: ", alvosCanon.Count, fim)
                    + (razoes.Count > 0 ? string.Join(" ; ", razoes.Take(4)) + (razoes.Count > 4 ? string.Format(Inv, " ; (+{0})", razoes.Count - 4) : "") : "-");
            return null;
        }
        #endregion
    }
}
