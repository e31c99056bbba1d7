/*
 * Produces candidate tag positions (u, v) for one pipe group, with one entry per pipe in hwg.grupo
 * order, in several layouts: diagonal staircases, wall-side, left/right and upper/lower splits,
 * columns or rows around the bundle, and a vertically centred staircase. Most layouts fill a
 * context object with the group size, an index order and anchors taken from uEsqBase, uDirBase,
 * vTopo and vBase, then pass its Candidatos() sequence to hwj. FormacaoContorno does its own
 * search instead: it keeps the lowest hwh score, then the smallest displacement, and then shifts
 * whole quadrants outward. The smaller classes compute single positions from the shared
 * FormacoesDoGrupo fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        // ====================================================================
        // Formações candidatas para as tags de um grupo de tubos
        // ====================================================================
        private sealed partial class FormacoesDoGrupo
        {
            // Escada diagonal a partir da base do lado escolhido.
            internal List<(double u, double v)> FormacaoEscada(string lado)
            {
                // Side "esq" anchors at uEsqBase and steps toward negative u. Any other string is
                // treated as the right side.
                double uBase = lado == "esq" ? uEsqBase : uDirBase;
                double folga = hwg.huz.huw.MmP(0.5);
                // Tags shift horizontally by half a tag width plus the gap, while vStep keeps them
                // a full _tagAltura plus the gap apart vertically. For example, _meiaU = 2 and
                // folga = 0.1 give a left-side uStep of -2.1.
                double uStep = lado == "esq" ? -(hwg.huz.huw._meiaU + folga) : hwg.huz.huw._meiaU + folga;
                double vStep = hwg.huz.huw._tagAltura + folga;
                // Tag i sits i steps down from vTopo, so the first pipe in the list gets the top
                // tag. For example, i = 2, uStep = 2.1 and vStep = 1.1 give (uBase + 4.2, vTopo -
                // 2.2).
                return hwg.grupo.Select((e, i) => (uBase + i * uStep, vTopo - i * vStep)).ToList();
            }

            /// <summary>
            /// AvaliarA, AvaliarB, AvaliarC and AvaliarD all forward to hwi unchanged, so they
            /// return the same value for the same positions.
            /// </summary>
            internal int AvaliarA(List<(double u, double v)> pos) => hwi(pos);

            internal int AvaliarB(List<(double u, double v)> pos) => hwi(pos);

            // Formação encostada na parede do lado escolhido.
            internal List<List<(double u, double v)>> FormacaoParede(string lado)
            {
                // Candidatos reads these fields, so every field must be set before the sequence is
                // handed to hwj.
                var ctx = new GeradorParede();
                ctx.pai = this;
                ctx.lado = lado;
                ctx.n = hwg.grupo.Count;
                // uAlvo is the base on the chosen side and uOutro the opposite one. A lado other
                // than "esq" makes the right side the target.
                ctx.uAlvo = ctx.lado == "esq" ? uEsqBase : uDirBase;
                ctx.uOutro = ctx.lado == "esq" ? uDirBase : uEsqBase;
                ctx.vCentro = (vTopo + vBase) / 2.0;
                // Pipes are ordered top to bottom by vPipe, with equal heights kept in original
                // index order so the order is deterministic.
                ctx.ordem = Enumerable.Range(0, ctx.n)
                    .OrderByDescending(i => hwg.grupo[i].vPipe)
                    .ThenBy(i => i)
                    .ToList();
                return hwj(ctx.Candidatos());
            }

            // Divide os tubos entre esquerda e direita pela média de u.
            internal List<List<(double u, double v)>> FormacaoEsqDir()
            {
                var ctx = new GeradorEsqDir();
                ctx.pai = this;
                ctx.n = hwg.grupo.Count;
                ctx.vCentroG = (vTopo + vBase) / 2.0;
                // Enumerable.Average throws on an empty sequence, so this layout needs at least
                // one pipe.
                double uMedio = hwg.grupo.Average(e => e.uPipe);
                ctx.esq0 = new List<int>();
                ctx.dir0 = new List<int>();
                for (int i = 0; i < ctx.n; i++)
                {
                    double u = hwg.grupo[i].uPipe;
                    // Pipes strictly left of the mean go left and pipes strictly right go right. A
                    // pipe exactly at the mean goes to the currently smaller side, or to the left
                    // when sizes are equal.
                    var destino = u < uMedio ? ctx.esq0
                        : u > uMedio ? ctx.dir0
                        : ctx.esq0.Count <= ctx.dir0.Count ? ctx.esq0 : ctx.dir0;
                    destino.Add(i);
                }
                // One side can stay empty, for example with a single pipe. The fallback then sorts
                // by u and puts the first ceil(n/2) on the left: n = 5 gives 3 left and 2 right,
                // and n = 1 still leaves the right empty.
                if (ctx.esq0.Count == 0 || ctx.dir0.Count == 0)
                {
                    var porU = Enumerable.Range(0, ctx.n).OrderBy(i => hwg.grupo[i].uPipe).ToList();
                    int metade = (ctx.n + 1) / 2;
                    ctx.esq0 = porU.Take(metade).ToList();
                    ctx.dir0 = porU.Skip(metade).ToList();
                }
                return hwj(ctx.Candidatos());
            }

            // Divide os tubos entre superior e inferior pelo centro vertical.
            internal List<List<(double u, double v)>> FormacaoSupInf()
            {
                var ctx = new GeradorSupInf();
                ctx.pai = this;
                ctx.n = hwg.grupo.Count;
                // The split line is the midpoint of the plan between vBase and vTopo, not the
                // pipes' mean. A larger v counts as upper.
                double vCentro = (vTopo + vBase) / 2.0;
                ctx.sup0 = new List<int>();
                ctx.inf0 = new List<int>();
                for (int i = 0; i < ctx.n; i++)
                {
                    double v = hwg.grupo[i].vPipe;
                    var destino = v > vCentro ? ctx.sup0
                        : v < vCentro ? ctx.inf0
                        : ctx.sup0.Count <= ctx.inf0.Count ? ctx.sup0 : ctx.inf0;
                    destino.Add(i);
                }
                // Because the centre is the plan midpoint, every pipe can fall on one side. In
                // that case the ceil(n/2) highest pipes, with ties broken by index, become the
                // upper set.
                if (ctx.sup0.Count == 0 || ctx.inf0.Count == 0)
                {
                    var porV = Enumerable.Range(0, ctx.n)
                        .OrderByDescending(i => hwg.grupo[i].vPipe)
                        .ThenBy(i => i)
                        .ToList();
                    int metade = (ctx.n + 1) / 2;
                    ctx.sup0 = porV.Take(metade).ToList();
                    ctx.inf0 = porV.Skip(metade).ToList();
                }
                return hwj(ctx.Candidatos());
            }

            // Tags em colunas (laterais) ou em linhas (acima/abaixo) do feixe,
            // escolhendo a divisão com menos colisões e menor deslocamento.
            internal List<(double u, double v)> FormacaoContorno(string lado)
            {
                int n = hwg.grupo.Count;
                // This is the bounding box of the pipe centres; largura and altura are its width
                // and height.
                double uMin = hwg.grupo.Min(e => e.uPipe);
                double uMax = hwg.grupo.Max(e => e.uPipe);
                double vMin = hwg.grupo.Min(e => e.vPipe);
                double vMax = hwg.grupo.Max(e => e.vPipe);
                double largura = uMax - uMin;
                double altura = vMax - vMin;
                double folga = hwg.huz.huw.MmP(0.5);
                int[] linha = new int[n];
                int[] coluna = new int[n];
                // The row tolerance is the larger of MmP(0.5) and 1% of the bundle height. Pipes
                // whose v lies within it of a row's top pipe join that row.
                double tolLinha = Math.Max(hwg.huz.huw.MmP(0.5), altura * 0.01);

                // Agrupa os tubos em linhas horizontais (de cima para baixo)
                var ordemV = Enumerable.Range(0, n).OrderByDescending(i => hwg.grupo[i].vPipe).ToList();
                int nLinhas = 0;
                double? vLinhaAtual = null;
                var linhas = new Dictionary<int, List<int>>();
                foreach (int i in ordemV)
                {
                    // A new row starts when a pipe is more than tolLinha below the first pipe of
                    // the current row, so rows are anchored on their top pipe rather than chained.
                    // With tolLinha = 1 and v = 10, 9.5 and 8.8, the third pipe opens a new row.
                    if (!vLinhaAtual.HasValue || vLinhaAtual.Value - hwg.grupo[i].vPipe > tolLinha)
                    {
                        nLinhas++;
                        vLinhaAtual = hwg.grupo[i].vPipe;
                        linhas[nLinhas] = new List<int>();
                    }
                    linhas[nLinhas].Add(i);
                    linha[i] = nLinhas;
                }
                // Within each row, pipes are numbered from 1 left to right. The maximum of coluna
                // is therefore the size of the widest row.
                foreach (var membros in linhas.Values)
                {
                    var porU = membros.OrderBy(i => hwg.grupo[i].uPipe).ToList();
                    for (int k = 0; k < porU.Count; k++)
                        coluna[porU[k]] = k + 1;
                }

                // The largest pipe radius sets the clearance for every tag.
                double raio = hwg.grupo.Max(e => e.raioFt);
                double diam = 2.0 * raio;
                double maior = Math.Max(largura, altura);
                // When width and height differ by less than 5% of the larger, the side decides:
                // "esq" gives columns and anything else gives rows. Otherwise a wider bundle gets
                // columns and a taller one gets rows. A single pipe has maior = 0 and largura >
                // altura is false, so it gets rows.
                bool emColunas = maior > 0 && Math.Abs(largura - altura) < maior * 0.05
                    ? lado == "esq"
                    : largura > altura;

                var resultado = new (double u, double v)[n];

                if (emColunas)
                {
                    double vMeio = (vMax + vMin) / 2.0;
                    int nLinhasMax = n > 0 ? linha.Max() : 0;
                    double larguraTag = 2.0 * hwg.huz.huw._meiaU;
                    double alturaTag = 2.0 * hwg.huz.huw._meiaV;
                    ParametrosColunas colunas = default;
                    // Each side has two columns: the inner one half a tag width plus the gap
                    // beyond the largest diameter, and the outer one a further tag width plus the
                    // gap out. With uMin = 0, diam = 1, folga = 0.1 and larguraTag = 4, xCol1Esq =
                    // -3.1 and xCol2Esq = -7.2.
                    colunas.xCol1Esq = uMin - diam - folga - larguraTag / 2.0;
                    colunas.xCol2Esq = uMin - diam - 2.0 * folga - 3.0 * larguraTag / 2.0;
                    colunas.xCol1Dir = uMax + diam + folga + larguraTag / 2.0;
                    colunas.xCol2Dir = uMax + diam + 2.0 * folga + 3.0 * larguraTag / 2.0;
                    colunas.yBaseSup = vMax + diam / 2.0;
                    colunas.yBaseInf = vMin - diam / 2.0;
                    colunas.passoY = alturaTag / 2.0 + folga;

                    var divisoes = new List<(List<int> primeiro, List<int> segundo)>();
                    // With a single row, the pipes sorted by u are tried all in the first list and
                    // then all in the second.
                    if (nLinhasMax == 1)
                    {
                        var porU = Enumerable.Range(0, n).OrderBy(i => hwg.grupo[i].uPipe).ToList();
                        divisoes.Add((porU, new List<int>()));
                        divisoes.Add((new List<int>(), porU));
                    }
                    else
                    {
                        // Otherwise the pipes are split at the bundle's vertical midpoint, with
                        // pipes exactly at vMeio going up. The two undivided variants are added as
                        // well, giving three divisions.
                        var sup = new List<int>();
                        var inf = new List<int>();
                        for (int i = 0; i < n; i++)
                        {
                            if (hwg.grupo[i].vPipe >= vMeio) sup.Add(i);
                            else inf.Add(i);
                        }
                        divisoes.Add((
                            sup.OrderBy(i => hwg.grupo[i].uPipe).ToList(),
                            inf.OrderBy(i => hwg.grupo[i].uPipe).ToList()));
                        var todos = Enumerable.Range(0, n).OrderBy(i => hwg.grupo[i].uPipe).ToList();
                        divisoes.Add((todos, new List<int>()));
                        divisoes.Add((new List<int>(), todos));
                    }

                    (double u, double v)[]? melhor = null;
                    int melhorScore = int.MaxValue;
                    double melhorDesloc = double.MaxValue;
                    // The search is exhaustive: every k1 in 0..primeiro.Count is paired with every
                    // k2 in 0..segundo.Count. Lists of 4 and 3 pipes therefore give 5 × 4 = 20
                    // candidates for that division.
                    foreach (var (primeiro, segundo) in divisoes)
                    {
                        for (int k1 = 0; k1 <= primeiro.Count; k1++)
                        {
                            for (int k2 = 0; k2 <= segundo.Count; k2++)
                            {
                                var cand = new (double u, double v)[n];
                                DistribuirEmDuasColunas(primeiro, segundo, k1, k2, cand, ref colunas);
                                var candLista = cand.ToList();
                                int score = hwh(candLista);
                                // A candidate that scores worse than the current best skips the
                                // displacement calculation.
                                if (score > melhorScore) continue;
                                double desloc = hwg.huz.huw.DeslocamentoFormacaoMm(candLista, hwg.grupo);
                                // A candidate wins on a lower score, or on an equal score with a
                                // displacement smaller by more than LEADER_SEG_MIN_FT. Near-equal
                                // displacements keep the earlier candidate, so enumeration order
                                // breaks ties.
                                if (score < melhorScore || desloc < melhorDesloc - LEADER_SEG_MIN_FT)
                                {
                                    melhorScore = score;
                                    melhorDesloc = desloc;
                                    melhor = cand;
                                }
                            }
                        }
                    }

                    // If no candidate was kept, resultado keeps its default (0, 0) entries.
                    if (melhor != null)
                        melhor = RefinarPorQuadrante(melhor, melhorScore);
                    if (melhor != null)
                        for (int i = 0; i < n; i++) resultado[i] = melhor[i];
                }
                else
                {
                    double uMeio = (uMax + uMin) / 2.0;
                    // nColunasMax is the largest number of pipes in any one row.
                    int nColunasMax = n > 0 ? coluna.Max() : 0;
                    double larguraTag = 2.0 * hwg.huz.huw._meiaU;
                    double alturaTag = 2.0 * hwg.huz.huw._meiaV;
                    ParametrosLinhas linhasTag = default;
                    // Rows mirror the column case, using tag height in place of width. With vMax =
                    // 10, diam = 1, folga = 0.1 and alturaTag = 2, yLin1Sup = 12.1 and yLin2Sup =
                    // 14.2.
                    linhasTag.yLin1Sup = vMax + diam + folga + alturaTag / 2.0;
                    linhasTag.yLin2Sup = vMax + diam + 2.0 * folga + 3.0 * alturaTag / 2.0;
                    linhasTag.yLin1Inf = vMin - diam - folga - alturaTag / 2.0;
                    linhasTag.yLin2Inf = vMin - diam - 2.0 * folga - 3.0 * alturaTag / 2.0;
                    linhasTag.xBaseEsq = uMin - diam / 2.0;
                    linhasTag.xBaseDir = uMax + diam / 2.0;
                    linhasTag.passoX = larguraTag / 2.0 + folga;

                    var divisoes = new List<(List<int> primeiro, List<int> segundo)>();
                    // When no row holds more than one pipe, all pipes are tried in one list,
                    // sorted top to bottom.
                    if (nColunasMax == 1)
                    {
                        var porV = Enumerable.Range(0, n).OrderByDescending(i => hwg.grupo[i].vPipe).ToList();
                        divisoes.Add((porV, new List<int>()));
                        divisoes.Add((new List<int>(), porV));
                    }
                    else
                    {
                        // Otherwise the pipes are split at the horizontal midpoint, with pipes
                        // exactly at uMeio going left. Each side is ordered top to bottom, and the
                        // two undivided variants are added.
                        var esq = new List<int>();
                        var dir = new List<int>();
                        for (int i = 0; i < n; i++)
                        {
                            if (hwg.grupo[i].uPipe <= uMeio) esq.Add(i);
                            else dir.Add(i);
                        }
                        divisoes.Add((
                            esq.OrderByDescending(i => hwg.grupo[i].vPipe).ToList(),
                            dir.OrderByDescending(i => hwg.grupo[i].vPipe).ToList()));
                        var todos = Enumerable.Range(0, n).OrderByDescending(i => hwg.grupo[i].vPipe).ToList();
                        divisoes.Add((todos, new List<int>()));
                        divisoes.Add((new List<int>(), todos));
                    }

                    (double u, double v)[]? melhor = null;
                    int melhorScore = int.MaxValue;
                    double melhorDesloc = double.MaxValue;
                    // The search and tie rule here match the column branch.
                    foreach (var (primeiro, segundo) in divisoes)
                    {
                        for (int k1 = 0; k1 <= primeiro.Count; k1++)
                        {
                            for (int k2 = 0; k2 <= segundo.Count; k2++)
                            {
                                var cand = new (double u, double v)[n];
                                DistribuirEmDuasLinhas(primeiro, segundo, k1, k2, cand, ref linhasTag);
                                var candLista = cand.ToList();
                                int score = hwh(candLista);
                                if (score > melhorScore) continue;
                                double desloc = hwg.huz.huw.DeslocamentoFormacaoMm(candLista, hwg.grupo);
                                if (score < melhorScore || desloc < melhorDesloc - LEADER_SEG_MIN_FT)
                                {
                                    melhorScore = score;
                                    melhorDesloc = desloc;
                                    melhor = cand;
                                }
                            }
                        }
                    }

                    if (melhor != null)
                        melhor = RefinarPorQuadrante(melhor, melhorScore);
                    if (melhor != null)
                        for (int i = 0; i < n; i++) resultado[i] = melhor[i];
                }

                return resultado.ToList();

                // Desloca cada quadrante (sup-esq, sup-dir, inf-esq, inf-dir) para fora
                // em passos de 10 mm enquanto o número de colisões diminuir.
                (double u, double v)[] RefinarPorQuadrante((double u, double v)[] origem, int scoreAtual)
                {
                    // Each tag's quadrant is found relative to the pipe bounding box: above vMax
                    // and left of uMin gives 0, above otherwise gives 1, not above and left gives
                    // 2, and anything else gives 3. A tag beside or below the bundle still lands
                    // in 2 or 3.
                    int[] quadrante = new int[n];
                    for (int t = 0; t < n; t++)
                    {
                        bool acima = origem[t].v > vMax;
                        bool esquerda = origem[t].u < uMin;
                        quadrante[t] = acima ? (esquerda ? 0 : 1) : (esquerda ? 2 : 3);
                    }

                    double passo = hwg.huz.huw.MmP(10.0);
                    double[] du = new double[4];
                    double[] dv = new double[4];
                    // This is coordinate-wise descent over up to four rounds. Each round tries
                    // every 16 × 16 offset per quadrant while the other quadrants keep their
                    // current offsets, and the loop stops after a round with no gain.
                    for (int rodada = 0; rodada < 4; rodada++)
                    {
                        bool melhorou = false;
                        for (int q = 0; q < 4; q++)
                        {
                            // The signs push quadrants 0 and 2 toward negative u, and 0 and 1
                            // toward positive v, so every move is away from the bundle.
                            int sinalU = q == 0 || q == 2 ? -1 : 1;
                            int sinalV = q == 0 || q == 1 ? 1 : -1;
                            double melhorDu = du[q];
                            double melhorDv = dv[q];
                            int melhorQ = scoreAtual;
                            // Each axis takes 0 to 15 steps, so a quadrant moves at most 15 ×
                            // passo in each direction.
                            for (int passosU = 0; passosU <= 15; passosU++)
                            {
                                for (int passosV = 0; passosV <= 15; passosV++)
                                {
                                    double tu = sinalU * passosU * passo;
                                    double tv = sinalV * passosV * passo;
                                    // The quadrant's current offset is skipped because it
                                    // reproduces the current score.
                                    if (Math.Abs(tu - du[q]) < LEADER_SEG_MIN_FT && Math.Abs(tv - dv[q]) < LEADER_SEG_MIN_FT)
                                        continue;

                                    var teste = new (double u, double v)[n];
                                    for (int t = 0; t < n; t++)
                                    {
                                        int qt = quadrante[t];
                                        teste[t] = (origem[t].u + (qt == q ? tu : du[qt]), origem[t].v + (qt == q ? tv : dv[qt]));
                                    }
                                    int s = hwh(teste.ToList());
                                    // Only a strictly lower score is taken, and melhorQ starts at
                                    // scoreAtual, so a tie never moves a quadrant.
                                    if (s < melhorQ)
                                    {
                                        melhorQ = s;
                                        melhorDu = tu;
                                        melhorDv = tv;
                                    }
                                }
                            }
                            // scoreAtual is updated immediately, so later quadrants in the same
                            // round must beat the improved score.
                            if (melhorQ < scoreAtual)
                            {
                                scoreAtual = melhorQ;
                                du[q] = melhorDu;
                                dv[q] = melhorDv;
                                melhorou = true;
                            }
                        }
                        if (!melhorou) break;
                    }

                    // When no quadrant moved, the input array itself is returned instead of a new
                    // one.
                    if (du.All(x => x == 0.0) && dv.All(x => x == 0.0))
                        return origem;

                    var ajustado = new (double u, double v)[n];
                    for (int t = 0; t < n; t++)
                    {
                        int qt = quadrante[t];
                        ajustado[t] = (origem[t].u + du[qt], origem[t].v + dv[qt]);
                    }
                    return ajustado;
                }
            }

            // Escada centrada verticalmente no meio da planta.
            internal List<List<(double u, double v)>> FormacaoEscadaCentrada(string lado)
            {
                var ctx = new GeradorEscadaCentrada();
                ctx.pai = this;
                ctx.n = hwg.grupo.Count;
                ctx.uBase = lado == "esq" ? uEsqBase : uDirBase;
                double folga = hwg.huz.huw.MmP(0.5);
                ctx.uStep = lado == "esq" ? -(hwg.huz.huw._meiaU + folga) : hwg.huz.huw._meiaU + folga;
                ctx.vStepEsc = hwg.huz.huw._tagAltura + folga;
                double vCentro = (vTopo + vBase) / 2.0;
                // The staircase is centred on the plan midpoint, (n - 1)/2 steps above and below
                // it. For example, n = 3, vStepEsc = 1.1 and a centre of 0 give vPrimeiro = 1.1
                // and vUltimo = -1.1.
                ctx.vPrimeiro = vCentro + (ctx.n - 1) * ctx.vStepEsc / 2.0;
                ctx.vUltimo = vCentro - (ctx.n - 1) * ctx.vStepEsc / 2.0;
                return hwj(ctx.Candidatos());
            }

            internal int AvaliarC(List<(double u, double v)> pos) => hwi(pos);

            internal int AvaliarD(List<(double u, double v)> pos) => hwi(pos);
        }

        // Tags em duas linhas horizontais, sem sobreposição em u.
        private sealed class GeradorDuasLinhas
        {
            public int n;
            /// <summary>
            /// The first nPrim entries of idx go on row vPrim and the rest on vSec. pos is indexed
            /// by pipe index, so any pipe missing from idx keeps (0, 0).
            /// </summary>
            public List<int> idx = null!;
            public double vPrim;
            public double vSec;
            public FormacoesDoGrupo pai = null!;

            internal List<(double u, double v)> Posicionar(int nPrim, double du)
            {
                var pos = new (double u, double v)[n];
                // double.MinValue marks that the current row has no tag yet.
                double uAnterior = double.MinValue;
                for (int k = 0; k < idx.Count; k++)
                {
                    // The reset at the row change stops the first tag of the second row from being
                    // pushed against the last tag of the first row.
                    if (k == nPrim) uAnterior = double.MinValue;
                    int i = idx[k];
                    double u = pai.hwg.grupo[i].uPipe + du;
                    if (uAnterior != double.MinValue)
                        u = Math.Max(u, uAnterior + 2.0 * pai.hwg.huz.huw._meiaU + pai.hwg.huz.huw._espaco);
                    uAnterior = u;
                    pos[i] = (u, k < nPrim ? vPrim : vSec);
                }
                return pos.ToList();
            }

            internal IEnumerable<List<(double u, double v)>> Candidatos()
            {
                // The first candidates put all tags on the first row: once with no shift, then
                // with shifts of plus or minus one and two half tag widths.
                yield return Posicionar(n, 0.0);
                double meiaU = pai.hwg.huz.huw._meiaU;
                double[] deslocs = { -meiaU, meiaU, -2.0 * meiaU, 2.0 * meiaU };
                foreach (double d in deslocs)
                    yield return Posicionar(n, d);

                // The split then moves from n - 1 down to ceil(n/2), each with the same five
                // shifts, so the first row always holds at least half the tags. With n = 5, nPrim
                // takes 4 and then 3, giving 5 + 10 = 15 candidates.
                for (int nPrim = n - 1; nPrim >= (n + 1) / 2; nPrim--)
                {
                    yield return Posicionar(nPrim, 0.0);
                    foreach (double d in deslocs)
                        yield return Posicionar(nPrim, d);
                }
            }
        }

        // Ziguezague: tubos ímpares deslocados em u e meio passo abaixo.
        private sealed class PosicionadorZigueZague
        {
            public double uBase;
            public double uDesl;
            public FormacoesDoGrupo pai = null!;

            internal (double u, double v) Posicao(TuboEntry e, int i)
            {
                // Pipes are taken in pairs, each pair sharing one _vStep level, with the odd
                // member shifted by uDesl and half a step lower. For example, i = 3 gives v =
                // vTopo - 1.5 × _vStep and u = uBase + uDesl.
                int par = i / 2;
                bool impar = i % 2 == 1;
                double u = impar ? uBase + uDesl : uBase;
                double v = pai.vTopo - par * pai.hwg.huz.huw._vStep - (impar ? pai.hwg.huz.huw._vStep / 2.0 : 0.0);
                return (u, v);
            }
        }

        // Escada com passos fixos em u e v a partir do topo.
        private sealed class PosicionadorEscada
        {
            public double uBase;
            public double uStep;
            public double vStep;
            public FormacoesDoGrupo pai = null!;

            internal (double u, double v) Posicao(TuboEntry e, int i)
            {
                // This is the same staircase as FormacaoEscada, computed for a single index.
                return (uBase + i * uStep, pai.vTopo - i * vStep);
            }
        }

        private sealed partial class GeradorParede
        {
            public int n;
            public double vCentro;
            /// <summary>
            /// FormacaoParede fills these fields, with ordem listing pipe indices from top to
            /// bottom.
            /// </summary>
            public List<int> ordem = null!;
            public double uAlvo;
            public string lado = null!;
            public double uOutro;
            public FormacoesDoGrupo pai = null!;
        }
    }
}
