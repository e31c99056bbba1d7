/*
 * Builds and queries 2D silhouettes of target pieces for tag placement. It finds the V extent of a
 * silhouette column nearest a given u, projects a tag onto the closest outline point, and builds a
 * cached list of candidate touch points per piece. That list is made from a seed, thinned outline
 * points, a grid clipped to the silhouette and a greedy max-min cover. FaixaRetaU and FaixaRetaV
 * narrow a straight leader's range to the band found near the tag; DecomporNota and TextoDaNota
 * split a position's score into obstacles under the tag body and obstacles the leader crosses,
 * then render it as text. ConferirAlvoDasTagsConexao pairs the view's tags with a host and
 * expected number and runs the correction inside one transaction. Counters accumulated along the
 * way are zeroed per view by ResetSilhuetaPorVista and ResetGeomVisivelPorVista and reported by
 * ResumoSilhueta.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Shared;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Text;


namespace DetalharConexoes
{
    #region Detalhamento

    // ============================================================
    // COMANDO PRINCIPAL
    // ============================================================
    public partial class Detalhamento : IExternalCommand
    {
        // Faixa V da silhueta na coluna (bin) de u; se o bin estiver vazio,
        // procura o bin preenchido mais proximo, alternando para os dois lados.
        private bool FaixaVDaBanda(SilhuetaAlvo s, double u, out double vMin, out double vMax, out int binAchado)
        {
            // Outputs are set first so a false return always leaves 0, 0 and bin -1.
            vMin = 0;
            vMax = 0;
            binAchado = -1;
            int nBins = s.FxVMin.Length;
            // Column index from u, e.g. UMin 0, BinTam 0.5, u 1.3 gives bin 2; u outside the range
            // is clamped to the first or last column, and with zero columns the clamp yields -1
            // and the loop below never runs.
            int binInicial = (int)((u - s.UMin) / s.BinTam);
            if (binInicial < 0)
                binInicial = 0;
            if (binInicial >= nBins)
                binInicial = nBins - 1;
            // ResumoSilhueta divides _silhBandaPassos by this count, so an average of 1.00 means
            // the starting column was filled on every query.
            _silhBandaConsultas++;
            // Searches outward from the starting column; nBins steps always reach both ends, so
            // false is returned only when every column is empty. A column counts as filled when
            // its min does not exceed its max.
            for (int passo = 0; passo < nBins; passo++)
            {
                _silhBandaPassos++;
                int esquerda = binInicial - passo;
                int direita = binInicial + passo;
                // The left side is tested before the right at each step, so when two filled
                // columns are equally far the lower index wins.
                if (esquerda >= 0 && s.FxVMin[esquerda] <= s.FxVMax[esquerda])
                {
                    vMin = s.FxVMin[esquerda];
                    vMax = s.FxVMax[esquerda];
                    binAchado = esquerda;
                    return true;
                }
                // passo > 0 stops step 0 from testing the starting column a second time.
                if (passo > 0 && direita < nBins && s.FxVMin[direita] <= s.FxVMax[direita])
                {
                    vMin = s.FxVMin[direita];
                    vMax = s.FxVMax[direita];
                    binAchado = direita;
                    return true;
                }
            }
            return false;
        }

        // Ponto da silhueta mais proximo da tag.
        private static (double, double) ProjecaoNaSilhueta(SilhuetaAlvo s, double uTag, double vTag)
        {
            // Linear scan comparing squared distances, which keeps the same order as true
            // distances without a square root; ties keep the earliest point.
            List<(double, double)> pontos = s.Pontos;
            int melhor = 0;
            double menorDist2 = double.MaxValue;
            for (int i = 0; i < pontos.Count; i++)
            {
                double du = pontos[i].Item1 - uTag;
                double dv = pontos[i].Item2 - vTag;
                double dist2 = du * du + dv * dv;
                if (dist2 < menorDist2)
                {
                    menorDist2 = dist2;
                    melhor = i;
                }
            }
            // Pontos must hold at least one point; with an empty list this indexing throws.
            return pontos[melhor];
        }

        // Acrescenta pontos da silhueta que ainda nao tem vizinho a menos de um passo.
        private int FronteiraDaPeca(SilhuetaAlvo sil, List<(double, double)> pts, double passoMm)
        {
            // With the config flag off, nothing is added and 0 is returned.
            if (!CARDAPIO_FRONTEIRA)
                return 0;
            if (sil == null || !sil.Ok || sil.Pontos == null || sil.Pontos.Count == 0)
                return 0;
            double passo = MmP(passoMm);
            if (passo <= 0)
                return 0;
            // The step is squared once so the neighbour test below can compare squared distances.
            double passo2 = passo * passo;
            int antes = pts.Count;
            List<(double, double)> contorno = sil.Pontos;
            // Each outline point that is kept is appended to pts at once, so later outline points
            // are also tested against it; the outline is thinned to roughly one point per step.
            // Cost grows with outline size times list size.
            for (int i = 0; i < contorno.Count; i++)
            {
                // Stops adding once the list reaches the cap, even if outline points remain
                // uncovered.
                if (pts.Count >= CARDAPIO_MAX_PONTOS)
                    break;
                double u = contorno[i].Item1;
                double v = contorno[i].Item2;
                bool perto = false;
                for (int j = 0; j < pts.Count; j++)
                {
                    double du = pts[j].Item1 - u;
                    double dv = pts[j].Item2 - v;
                    if (du * du + dv * dv < passo2)
                    {
                        perto = true;
                        break;
                    }
                }
                if (!perto)
                    pts.Add((u, v));
            }
            // Returns only the number of points added by this call, not the list size.
            return pts.Count - antes;
        }

        // Cardapio de toques da peca: semente + fronteira + grade; refina o passo
        // enquanto nao atingir o piso. Fica em cache na propria silhueta.
        private List<(double, double)> CardapioDaPeca(SilhuetaAlvo sil)
        {
            // The list is cached on the silhouette, so later calls for the same SilhuetaAlvo
            // return the same list instance without recomputing it.
            if (sil.Cardapio != null)
                return sil.Cardapio;

            List<(double, double)> pts = new List<(double, double)>();
            // The seed goes in first, so index 0 of the list is always the seed.
            pts.Add((sil.USemente, sil.VSemente));
            double passo = CARDAPIO_PASSO_MM;
            // Only the first boundary pass is counted in daFronteira; points added by the
            // refinement passes are not.
            int daFronteira = FronteiraDaPeca(sil, pts, passo);
            if (passo > 0)
                GradeDentroDaPeca(sil, pts, passo);

            int refinos = 0;
            // Halves the step until the list reaches the floor, bounded by the refinement limit;
            // e.g. a 4 mm step with limit 3 tries 2, 1 and 0.5 mm. Each pass adds onto the
            // existing list, and the neighbour and clone tests keep earlier points from being
            // repeated.
            while (pts.Count < CARDAPIO_PISO && passo > 0 && refinos < CARDAPIO_REFINO_MAX)
            {
                passo *= 0.5;
                refinos++;
                FronteiraDaPeca(sil, pts, passo);
                GradeDentroDaPeca(sil, pts, passo);
            }
            if (refinos > 0)
                _cardapioRefinados++;
            // If only the seed survived, for instance because the boundary flag is off and the
            // grid added nothing, the max-min cover fills in outline points.
            if (pts.Count <= 1)
                CoberturaMaxMin(sil, pts);

            _cardapioPecas++;
            _cardapioPontosTotal += pts.Count;
            _cardapioFronteiraTotal += daFronteira;
            // Pieces that still end below the floor after refinement are counted separately for
            // the log.
            if (pts.Count < CARDAPIO_PISO)
                _cardapioAbaixoDoPiso++;

            sil.Cardapio = pts;
            return pts;
        }

        /// <summary>
        /// Appends touch candidates to the caller's list. In per-piece mode the cached list is
        /// copied with the seed first. Otherwise the seed is added and the cover is measured
        /// against everything already in pts, including any points the caller put there.
        /// </summary>
        private void MontarToquesDaSilhueta(SilhuetaAlvo sil, double uTag, double vTag, List<(double, double)> pts)
        {
            if (CARDAPIO_POR_PECA)
            {
                List<(double, double)> cardapio = CardapioDaPeca(sil);
                if (cardapio.Count > 0)
                    pts.Add(cardapio[0]);
                for (int i = 1; i < cardapio.Count; i++)
                    pts.Add(cardapio[i]);
                return;
            }
            pts.Add((sil.USemente, sil.VSemente));
            CoberturaMaxMin(sil, pts);
        }

        // Grade regular dentro do retangulo da silhueta; so entram as celulas que
        // caem dentro da silhueta e nao repetem um ponto ja existente.
        private bool GradeDentroDaPeca(SilhuetaAlvo sil, List<(double, double)> pts, double passoMm)
        {
            // Returns false for an unusable silhouette, true only when at least one grid point was
            // added, and true without adding anything when both spans are shorter than one step.
            if (sil == null || !sil.Ok || sil.Pontos == null || sil.Pontos.Count == 0)
                return false;

            // Bounding rectangle of the outline points; the grid is laid over it and then clipped
            // by the inside test.
            double uMin = double.MaxValue;
            double uMax = double.MinValue;
            double vMin = double.MaxValue;
            double vMax = double.MinValue;
            for (int i = 0; i < sil.Pontos.Count; i++)
            {
                (double, double) p = sil.Pontos[i];
                if (p.Item1 < uMin) uMin = p.Item1;
                if (p.Item1 > uMax) uMax = p.Item1;
                if (p.Item2 < vMin) vMin = p.Item2;
                if (p.Item2 > vMax) vMax = p.Item2;
            }

            double passo = MmP(passoMm);
            if (passo <= 0)
                return false;
            // Counts of whole steps per axis; the grid has one more line than steps, e.g. a span
            // of 10 with step 3 gives nU 3 and four columns.
            int nU = (int)Math.Floor((uMax - uMin) / passo);
            int nV = (int)Math.Floor((vMax - vMin) / passo);
            if (nU < 1 && nV < 1)
                return true;

            // engrossa o passo enquanto a grade passar do teto de pontos
            int engrossos = 0;
            // Coarsens the step by 1.5 up to 12 times while the cell count exceeds the cap; long
            // arithmetic keeps the product from overflowing. For example, 31 x 31 = 961 cells
            // become 21 x 21 = 441 after one pass. If the count is still high after 12 passes, the
            // grid is built anyway.
            for (; (long)(nU + 1) * (long)(nV + 1) > CARDAPIO_MAX_PONTOS && engrossos < 12; engrossos++)
            {
                passo *= 1.5;
                nU = (int)Math.Floor((uMax - uMin) / passo);
                nV = (int)Math.Floor((vMax - vMin) / passo);
            }
            if (engrossos > 0)
                _cardapioEngrossados++;

            // Centres the grid in the rectangle by splitting the leftover span evenly; with a span
            // of 10, step 3 and nU 3, the leftover 1 puts u0 at uMin + 0.5.
            double u0 = uMin + (uMax - uMin - nU * passo) * 0.5;
            double v0 = vMin + (vMax - vMin - nV * passo) * 0.5;
            // Clone tolerance is 0.05 mm through MmP, squared for comparison with squared
            // distances.
            double tolClone2 = MmP(0.05);
            tolClone2 *= tolClone2;

            int antes = pts.Count;
            int celulas = 0;
            int fora = 0;
            int clones = 0;
            for (int iu = 0; iu <= nU; iu++)
            {
                double u = u0 + iu * passo;
                for (int iv = 0; iv <= nV; iv++)
                {
                    double v = v0 + iv * passo;
                    celulas++;
                    // Cells outside the silhouette are only counted, never added.
                    if (!PontaDentroDaSilhueta(sil, u, v))
                    {
                        fora++;
                        continue;
                    }
                    bool clone = false;
                    // A cell within the clone tolerance of any existing point, including grid
                    // points added earlier in this call, is dropped as a duplicate.
                    for (int k = 0; k < pts.Count; k++)
                    {
                        double du = pts[k].Item1 - u;
                        double dv = pts[k].Item2 - v;
                        if (du * du + dv * dv < tolClone2)
                        {
                            clone = true;
                            break;
                        }
                    }
                    if (clone)
                        clones++;
                    else
                        pts.Add((u, v));
                }
            }

            _cardapioCelulas += celulas;
            _cardapioFora += fora;
            _cardapioClones += clones;

            // Only the first six calls are logged; this counter is not zeroed by either reset
            // method in this code.
            if (_cardapioAmostras < 6)
            {
                _cardapioAmostras++;
                LogMotor(string.Format(
                    "  [CARDAPIO] peca: retangulo {0:F1}x{1:F1}mm de papel, passo {2:F2}mm -> {3} celula(s) | fora da silhueta {4} ({5:F0}%) | clone {6} -> CARDAPIO {7} ponto(s) (semente + {8} da grade)",
                    Ft2Mm(uMax - uMin) / _escala,
                    Ft2Mm(vMax - vMin) / _escala,
                    Ft2Mm(passo) / _escala,
                    celulas,
                    fora,
                    celulas > 0 ? 100.0 * fora / celulas : 0.0,
                    clones,
                    pts.Count,
                    pts.Count - antes));
            }
            return pts.Count > antes;
        }

        // Cobertura gulosa max-min: escolhe sempre o ponto da silhueta mais
        // distante dos toques ja escolhidos.
        private void CoberturaMaxMin(SilhuetaAlvo sil, List<(double, double)> pts)
        {
            // An empty outline leaves pts untouched.
            List<(double, double)> contorno = sil.Pontos;
            if (contorno.Count > 0)
            {
                // Number of picks is between 1 and the outline size.
                int slots = Math.Max(1, CARDAPIO_PONTOS);
                if (slots > contorno.Count)
                    slots = contorno.Count;

                // Reuses a shared scratch buffer and grows it only when it is too small; entries
                // past contorno.Count are left stale and never read.
                double[] dist2 = _tsGradeDist;
                if (dist2 == null || dist2.Length < contorno.Count)
                    dist2 = _tsGradeDist = new double[contorno.Count];

                // dist2[i] starts as the squared distance from outline point i to its nearest
                // existing touch. When pts is empty it stays MaxValue, so the first pick is
                // outline point 0.
                for (int i = 0; i < contorno.Count; i++)
                {
                    double menor = double.MaxValue;
                    for (int j = 0; j < pts.Count; j++)
                    {
                        double du = contorno[i].Item1 - pts[j].Item1;
                        double dv = contorno[i].Item2 - pts[j].Item2;
                        double d2 = du * du + dv * dv;
                        if (d2 < menor)
                            menor = d2;
                    }
                    dist2[i] = menor;
                }

                // Points within 0.05 mm of a touch are treated as covered, because the search
                // below starts from this threshold.
                double minimo2 = MmP(0.05);
                minimo2 *= minimo2;
                for (int slot = 0; slot < slots; slot++)
                {
                    int escolhido = -1;
                    // Strict > means ties keep the lowest index.
                    double maior = minimo2;
                    for (int i = 0; i < contorno.Count; i++)
                    {
                        if (dist2[i] > maior)
                        {
                            maior = dist2[i];
                            escolhido = i;
                        }
                    }
                    // When every point is already within the threshold, the remaining slots are
                    // counted as discarded and the method stops early.
                    if (escolhido < 0)
                    {
                        _silhCoberturaDescartados += slots - slot;
                        return;
                    }
                    pts.Add(contorno[escolhido]);
                    double uEsc = contorno[escolhido].Item1;
                    double vEsc = contorno[escolhido].Item2;
                    // After each pick, every point's distance is lowered to its distance from the
                    // new touch, so the next pick is the point farthest from all touches chosen so
                    // far.
                    for (int i = 0; i < contorno.Count; i++)
                    {
                        double du = contorno[i].Item1 - uEsc;
                        double dv = contorno[i].Item2 - vEsc;
                        double d2 = du * du + dv * dv;
                        if (d2 < dist2[i])
                            dist2[i] = d2;
                    }
                }
            }
        }

        // Estreita [uMin, uMax] para a faixa real da silhueta na altura vTag (caso reto).
        private void FaixaRetaU(ElementEntry e, double vTag, ref double uMin, ref double uMax)
        {
            // Needs both the real-geometry flag and the free-leader flag; otherwise the caller's
            // bounds are kept.
            if (!TOQUE_GEOM_REAL || !LEADER_LIVRE)
                return;
            SilhuetaAlvo sil = SilhuetaDoAlvo(e);
            if (sil == null || !sil.Ok)
                return;
            // Accepts tags up to two bins beyond the covered v range; the top is VMin plus rows
            // times bin size.
            double folga = 2.0 * sil.BinTam;
            double vTopo = sil.VMin + sil.FxUMin.Length * sil.BinTam;
            if (vTag < sil.VMin - folga || vTag > vTopo + folga)
                return;
            double faixaMin, faixaMax;
            int binAchado;
            // A failed lookup or an inverted range leaves the bounds unchanged.
            if (!FaixaUDaBanda(sil, vTag, out faixaMin, out faixaMax, out binAchado) || faixaMax < faixaMin)
                return;
            // The tag's own row is clamped like the lookup's starting row, so it can be compared
            // with the row actually found.
            int binDaTag = (int)((vTag - sil.VMin) / sil.BinTam);
            if (binDaTag < 0)
                binDaTag = 0;
            if (binDaTag >= sil.FxUMin.Length)
                binDaTag = sil.FxUMin.Length - 1;
            // If the nearest filled row is more than two rows from the tag, e.g. tag row 5 and
            // found row 8, that band is not trusted and the bounds stay as given.
            if (Math.Abs(binAchado - binDaTag) > 2)
                return;
            // The bounds are replaced, not intersected, with the band found.
            uMin = faixaMin;
            uMax = faixaMax;
        }

        // Estreita [vMin, vMax] para a faixa real da silhueta na posicao uTag (caso reto).
        private void FaixaRetaV(ElementEntry e, double uTag, ref double vMin, ref double vMax)
        {
            // Mirror of FaixaRetaU for a column at uTag, using FaixaVDaBanda and the same two-bin
            // margin and two-bin distance limit.
            if (!TOQUE_GEOM_REAL || !LEADER_LIVRE)
                return;
            SilhuetaAlvo sil = SilhuetaDoAlvo(e);
            if (sil == null || !sil.Ok)
                return;
            double folga = 2.0 * sil.BinTam;
            double uFim = sil.UMin + sil.FxVMin.Length * sil.BinTam;
            if (uTag < sil.UMin - folga || uTag > uFim + folga)
                return;
            double faixaMin, faixaMax;
            int binAchado;
            if (!FaixaVDaBanda(sil, uTag, out faixaMin, out faixaMax, out binAchado) || faixaMax < faixaMin)
                return;
            int binDaTag = (int)((uTag - sil.UMin) / sil.BinTam);
            if (binDaTag < 0)
                binDaTag = 0;
            if (binDaTag >= sil.FxVMin.Length)
                binDaTag = sil.FxVMin.Length - 1;
            if (Math.Abs(binAchado - binDaTag) > 2)
                return;
            vMin = faixaMin;
            vMax = faixaMax;
        }

        /// <summary>
        /// Clears the silhouette cache and every counter that ResumoSilhueta reports, so the
        /// summary covers only the work done since the last reset, and then resets the mask state.
        /// </summary>
        private void ResetSilhuetaPorVista()
        {
            _silhCache.Clear();
            _silhMedidas = 0;
            _silhFallbackBb = 0;
            _silhPontosRetidos = 0;
            _silhTessTicks = 0;
            _silhBandaConsultas = 0;
            _silhBandaPassos = 0;
            _silhFbSemGeom = 0;
            _silhFbSemInversa = 0;
            _silhFbPoucosPontos = 0;
            _silhFbErro = 0;
            _silhCoberturaDescartados = 0;
            ResetMascaraPorVista();
        }

        private string ResumoSilhueta()
        {
            // Stopwatch ticks are turned into milliseconds with Stopwatch.Frequency.
            double tessMs = _silhTessTicks * 1000.0 / Stopwatch.Frequency;
            string resumo = string.Format(
                "  [SILH] silhueta real ({0}): {1} peca(s) MEDIDA(s) x {2} FALLBACK-BB (sem-geometria {3}, sem-inversa {4}, poucos-pontos {5}, erro {6}) | media {7:F0} ponto(s)/peca retidos (teto {8}) | tesselagem total {9:F0} ms | banda (caso reto): {10} consulta(s), media {11:F2} passo(s) (1,00 = bin cheio, O(1)) — cfg conexao_toque_geometria_real",
                TOQUE_GEOM_REAL ? "LIGADA" : "DESLIGADA",
                _silhMedidas,
                _silhFallbackBb,
                _silhFbSemGeom,
                _silhFbSemInversa,
                _silhFbPoucosPontos,
                _silhFbErro,
                _silhMedidas > 0 ? (double)_silhPontosRetidos / _silhMedidas : 0.0,
                TOQUE_GRADE_MAX_PONTOS,
                tessMs,
                _silhBandaConsultas,
                _silhBandaConsultas > 0 ? (double)_silhBandaPassos / _silhBandaConsultas : 0.0);
            // The discarded-slot note is appended only when CoberturaMaxMin stopped early at least
            // once.
            return resumo + (_silhCoberturaDescartados > 0
                ? string.Format(" | {0} slot(s) de cobertura vazios (peca ja coberta)", _silhCoberturaDescartados)
                : "");
        }

        // Decompoe a nota de uma posicao: obstaculos fisicos sob o corpo da tag
        // e os que o leader atravessa.
        private List<LinhaDaNota> DecomporNota(double u, double v, RoteamentoLeader r, ElementEntry e, HashSet<long> ign)
        {
            // Returns an empty list when no obstacle map is loaded.
            List<LinhaDaNota> linhas = new List<LinhaDaNota>(8);
            if (_obstaculos == null)
                return linhas;

            long idAlvo = IdDoEntry(e);
            // The tag's half-sizes are widened by the margin before the collision tests.
            double meiaU = _meiaU + _margem;
            double meiaV = _meiaV + _margem;

            // When the nearby query returns null, every obstacle is scanned instead.
            List<int> pertoDoCorpo = ObstaculosPerto(u, v, meiaU, meiaV);
            int nCorpo = pertoDoCorpo != null ? pertoDoCorpo.Count : _obstaculos.Count;
            for (int i = 0; i < nCorpo; i++)
            {
                ObstaculoRect o = pertoDoCorpo != null ? _obstaculos[pertoDoCorpo[i]] : _obstaculos[i];
                if (ign != null && ign.Contains(o.id))
                    continue;
                // Only physical obstacle types that overlap the tag body are listed. The target
                // itself is skipped only in the leader loop below.
                if (ColideTagComObstaculo(u, v, meiaU, meiaV, o) && EhFisico(o.tipo))
                    linhas.Add(new LinhaDaNota { peso = PesoDoObstaculo(o.tipo), tipo = NomeDoTipo(o.tipo), id = o.id, doLeader = false });
            }

            double cuMin, cuMax, cvMin, cvMax;
            // The bounding box of the leader limits which obstacles are tested against its
            // segments.
            CaixaDoLeader(r, u, v, out cuMin, out cuMax, out cvMin, out cvMax);
            List<int> noLeader = ObstaculosNoRetangulo(cuMin, cuMax, cvMin, cvMax);
            int nLeader = noLeader != null ? noLeader.Count : _obstaculos.Count;
            for (int i = 0; i < nLeader; i++)
            {
                ObstaculoRect o = noLeader != null ? _obstaculos[noLeader[i]] : _obstaculos[i];
                if (o.id == idAlvo)
                    continue;
                if (ign != null && ign.Contains(o.id))
                    continue;
                if (!EhFisico(o.tipo))
                    continue;
                // Always tests the segment from the tag to the elbow; for a non-straight leader,
                // the elbow-to-touch segment is also tested. An obstacle crossed by both segments
                // is listed only once.
                if (SegmentoCruzaObstaculoUv(u, v, r.cotU, r.cotV, o)
                    || (!r.reto && SegmentoCruzaObstaculoUv(r.cotU, r.cotV, r.uToque, r.vToque, o)))
                {
                    linhas.Add(new LinhaDaNota { peso = PesoDoObstaculoLeader(o.tipo), tipo = NomeDoTipo(o.tipo), id = o.id, doLeader = true });
                }
            }
            return linhas;
        }

        /// <summary>
        /// Any type not listed, such as tubes and fittings, falls to the default label.
        /// </summary>
        private static string NomeDoTipo(TipoObstaculo t)
        {
            switch (t)
            {
                case TipoObstaculo.Acessorio: return "acessorio";
                case TipoObstaculo.PecaHidro: return "PECA HIDRO";
                case TipoObstaculo.ConectorPecaHidro: return "CONECTOR PECA";
                case TipoObstaculo.OutroFisico: return "outro";
                case TipoObstaculo.MarcadorDetalheCabeca: return "marcador";
                case TipoObstaculo.MarcadorDetalheLinha: return "linha-det";
                case TipoObstaculo.HeadTag: return "TAG";
                case TipoObstaculo.TextoAnotacao: return "TEXTO";
                case TipoObstaculo.LinhaChamada: return "INDICACAO";
                default: return "tubo/conexao";
            }
        }

        // Texto legivel da nota de uma possibilidade (corpo | leader | repesca = soma).
        private string TextoDaNota(PossibilidadeTag p, ElementEntry e, HashSet<long> ign)
        {
            // Any exception becomes a "falhou:" text, so a failure here never interrupts the
            // caller.
            try
            {
                List<LinhaDaNota> linhas = DecomporNota(p.u, p.v, p.rot, e, ign);
                // An empty breakdown with a nonzero stored score is flagged with "(!)".
                if (linhas.Count == 0)
                    return p.nota == 0 ? "nada" : "VAZIO mas nota=" + p.nota.ToString() + " (!)";

                StringBuilder sb = new StringBuilder();
                int soma = 0;
                // Two passes put body lines first and leader lines second, each group prefixed
                // once, e.g. "corpo +5 TAG(12) | leader +3 outro(40) | repesca +2 = 10".
                for (int grupo = 0; grupo < 2; grupo++)
                {
                    bool doLeader = grupo == 1;
                    bool primeira = true;
                    foreach (LinhaDaNota linha in linhas)
                    {
                        if (linha.doLeader != doLeader)
                            continue;
                        if (primeira)
                        {
                            if (sb.Length > 0)
                                sb.Append(" | ");
                            sb.Append(doLeader ? "leader " : "corpo ");
                            primeira = false;
                        }
                        else
                        {
                            sb.Append(" ");
                        }
                        sb.AppendFormat("+{0} {1}({2})", linha.peso, linha.tipo, linha.id);
                        soma += linha.peso;
                    }
                }
                if (p.notaExtra != 0)
                {
                    if (sb.Length > 0)
                        sb.Append(" | ");
                    sb.AppendFormat("repesca +{0}", p.notaExtra);
                    soma += p.notaExtra;
                }
                sb.Append(" = ").Append(soma);
                // The score is recomputed from the current obstacle map, so it can differ from the
                // score stored when the possibility was evaluated; the mismatch is shown rather
                // than hidden.
                if (soma != p.nota)
                    sb.AppendFormat("  ⚠\uFE0F DIVERGE da nota guardada ({0}) — o mapa mudou entre o calculo e agora", p.nota);
                return sb.ToString();
            }
            catch (Exception ex)
            {
                return "falhou: " + ex.Message;
            }
        }

        // Confere se cada tag de conexao da vista le o parametro que tem o numero
        // esperado; corrige o que a familia de tag realmente le.
        private void ConferirAlvoDasTagsConexao(List<ElementEntry> entries)
        {
            // Does nothing without entries, a document and view, or numbering turned on.
            if (entries == null || entries.Count == 0)
                return;
            if (_doc == null || _vista == null)
                return;
            if (!_numerar)
                return;

            try
            {
                // Indexes entries by element id; when ids repeat, the last entry wins.
                Dictionary<long, ElementEntry> porId = new Dictionary<long, ElementEntry>();
                foreach (ElementEntry entry in entries)
                {
                    try
                    {
                        if (entry?.El?.Id != null)
                            porId[ElementIdCompat.ValorId(entry.El.Id)] = entry;
                    }
                    catch
                    {
                    }
                }
                if (porId.Count == 0)
                    return;

                // If reading IsWorkshared fails, the document is treated as not workshared.
                bool workshared = false;
                try
                {
                    workshared = _doc.IsWorkshared;
                }
                catch
                {
                }

                HashSet<long> donoOutro = new HashSet<long>();
                HashSet<long> desatualizadas = new HashSet<long>();
                List<SeltaDex.ParTagHospedeiro> pares = new List<SeltaDex.ParTagHospedeiro>();

                foreach (IndependentTag tag in Artemis.BackEnd.Detalhamento.OcultacaoAteOFim.TagsDaVistaComEscondidas(_doc, _vista))
                {
                    try
                    {
                        IList<ElementId> hospedeiros = null;
                        try
                        {
                            // Tags whose hosts cannot be read or have no hosts are skipped.
                            ISet<ElementId> ids = tag.GetTaggedLocalElementIds();
                            hospedeiros = ids?.ToList();
                        }
                        catch
                        {
                            hospedeiros = null;
                        }
                        if (hospedeiros == null || hospedeiros.Count == 0)
                            continue;

                        foreach (ElementId id in hospedeiros)
                        {
                            ElementEntry entry;
                            if (!porId.TryGetValue(ElementIdCompat.ValorId(id), out entry))
                                continue;

                            // The expected value comes from ParametroDaPeca when
                            // ConexaoTagParametro.EstaOk(_estadoX) holds, and falls back to
                            // ParametroEspelho when that parameter is missing or blank; blank
                            // results skip the host.
                            string esperado = null;
                            try
                            {
                                Parameter par = null;
                                if (ConexaoTagParametro.EstaOk(_estadoX))
                                    par = ParametroDaPeca(entry.El);
                                if (par == null || string.IsNullOrWhiteSpace(par.AsString()))
                                    par = ParametroEspelho(entry.El);
                                esperado = par?.AsString();
                            }
                            catch
                            {
                            }
                            if (string.IsNullOrWhiteSpace(esperado))
                                continue;
                            // In a workshared file, hosts that fail _EditavelNoWorksharing are
                            // skipped; the two sets passed in are what the log below reports.
                            if (workshared && !_EditavelNoWorksharing(entry.El, donoOutro, desatualizadas))
                                continue;

                            pares.Add(new SeltaDex.ParTagHospedeiro { Tag = tag, Hospedeiro = entry.El, ValorEsperado = esperado });
                            // Only the first host with an expected value is paired, so each tag
                            // yields at most one pair.
                            break;
                        }
                    }
                    catch
                    {
                    }
                }

                if (donoOutro.Count + desatualizadas.Count > 0)
                {
                    try
                    {
                        Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(
                            "  ConferirAlvoDasTagsConexao -- fora da conferencia (worksharing): dono outro usuario {0}{1} | desatualizadas no central {2}{3}",
                            donoOutro.Count, _Ids(donoOutro), desatualizadas.Count, _Ids(desatualizadas)));
                    }
                    catch
                    {
                    }
                }
                if (pares.Count == 0)
                    return;

                // All corrections for the view run in one transaction, so they are committed or
                // undone together.
                using (Transaction t = new Transaction(_doc, "RaltaTix — Conferir alvo da tag (conexoes)"))
                {
                    t.Start();
                    try
                    {
                        Action<string> log = msg =>
                        {
                            try
                            {
                                Artemis.BackEnd.Detalhamento.BatchLog.Log("  [alvo-tag] " + msg);
                            }
                            catch
                            {
                            }
                        };
                        // Returns the number of elements corrected; the callbacks record or
                        // withdraw a per-family label warning in BatchMetrics.
                        int corrigidos = SeltaDex.AlvoParametroTag.Conferir(_doc, pares, "Detalhar Conexoes", log,
                            new SeltaDex.OpcoesConferencia
                            {
                                CandidatoPorTexto = true,
                                SobrescreverTexto = true,
                                PrefixosDoPlugin = _PrefixosConhecidos(),
                                AoRotuloSemCampo = fam => Artemis.BackEnd.Detalhamento.BatchMetrics.RegistrarAvisoRotulo(fam, "o número"),
                                AoRotuloResolvido = fam => Artemis.BackEnd.Detalhamento.BatchMetrics.RetirarAvisoRotulo(fam)
                            });

                        TransactionStatus status = t.Commit();
                        // A commit that does not reach Committed is logged with the count of
                        // corrections it dropped.
                        if (status != TransactionStatus.Committed)
                        {
                            try
                            {
                                Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(
                                    "  ConferirAlvoDasTagsConexao -- transacao NAO confirmada (status {0}) - {1} correcao(oes) desta vista desfeita(s)",
                                    status, corrigidos));
                            }
                            catch
                            {
                            }
                        }
                        else if (corrigidos > 0)
                        {
                            try
                            {
                                Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(
                                    "  ConferirAlvoDasTagsConexao -- {0} elemento(s) preenchido(s) no parametro que a familia de tag realmente le",
                                    corrigidos));
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // Rolls back only a transaction that started and has not ended.
                            if (t.HasStarted() && !t.HasEnded())
                                t.RollBack();
                        }
                        catch
                        {
                        }
                        try
                        {
                            Artemis.BackEnd.Detalhamento.BatchLog.Log("  ConferirAlvoDasTagsConexao -- transacao desfeita (excecao " + ex.GetType().Name + ": " + ex.Message + ")");
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged and swallowed, so the detailing run continues.
                try
                {
                    Artemis.BackEnd.Detalhamento.BatchLog.Log("  ConferirAlvoDasTagsConexao -- falhou (ignorado): " + ex.Message);
                }
                catch
                {
                }
            }
        }

        private void CarregarFlagsDaGeomVisivel()
        {
            // Reads the config key, using the current flag value as the default.
            OBST_GEOM_VISIVEL = LerBoolCfg("conexao_obstaculo_geometria_visivel", OBST_GEOM_VISIVEL);
        }

        private void ResetGeomVisivelPorVista()
        {
            // Zeroes the visible-geometry counters for a new view.
            _geomTrocados = _geomEncolheu = _geomCresceu = _geomNovoSemBb = 0;
            _geomFbSemGeom = _geomFbSemInversa = _geomFbPoucosPontos = _geomFbErro = 0;
            _geomRazaoEncolheuSoma = _geomRazaoCresceuSoma = 0;
            _geomTessTicks = 0;
        }
    } // FIM — Detalhamento
    #endregion
}
