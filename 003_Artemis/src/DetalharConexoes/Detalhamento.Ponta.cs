/*
 * Computes the rectangle in the drawing view's UV space that an element's visible geometry covers,
 * and counts how often that rectangle replaced the bounding box and by how much. Re-approaches
 * tags whose leaders are longer than a configured threshold by swapping each such tag's chosen
 * possibility within a window. The largest part measures, in sheet millimetres, how far a leader's
 * touch point lies from the target's silhouette, then vetoes or only counts routes beyond the
 * tolerance. Per-view counters are cleared by ResetPontaPorVista and turned into log lines by
 * ResumoPonta and ResumoPontaTag. CarregarCfgPonta and CarregarFlagsDaReaprox fill the thresholds
 * that the measuring and re-approach code read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Media;
using Artemis.BackEnd.Detalhamento;

namespace DetalharConexoes
{
    public partial class Detalhamento : Autodesk.Revit.UI.IExternalCommand
    {
        /// <summary>
        ///  Retangulo [u0,u1]x[v0,v1] (espaço UV DA VISTA de DESENHO) dos VERTICES da GEOMETRIA VISIVEL do elemento.
        ///  Falso quando nao ha geometria, quando a inversa do SectionBox falha ou quando sobram poucos pontos.
        /// </summary>
        bool RetanguloVisivelUv(Autodesk.Revit.DB.Element el, out double u0, out double v0, out double u1, out double v1)
        {
            // The out values are zeroed first, so every false return leaves a degenerate rectangle
            // at the origin.
            u0 = v0 = u1 = v1 = 0;
            // A disabled feature or a null element returns before the timer starts and is not
            // counted as a fallback.
            if (!OBST_GEOM_VISIVEL || el == null) return false;
            // The finally block adds the elapsed ticks to _geomTessTicks on every path that passes
            // this line, early returns and exceptions included.
            long t0 = RelogioMotor.Agora();
            try
            {
                // Fine por padrao; a vista manda quando tem nivel de detalhe definido
                Autodesk.Revit.DB.ViewDetailLevel det = Autodesk.Revit.DB.ViewDetailLevel.Fine;
                // The view's detail level replaces Fine only when it is defined, and any exception
                // while reading the view keeps Fine.
                try { if (_vista != null && _vista.DetailLevel != Autodesk.Revit.DB.ViewDetailLevel.Undefined) det = _vista.DetailLevel; } catch { }
                // Invisible objects are left out so the rectangle follows only what is drawn, and
                // references are not computed.
                var opt = new Autodesk.Revit.DB.Options
                {
                    DetailLevel = det,
                    IncludeNonVisibleObjects = false,
                    ComputeReferences = false
                };
                var geom = el.get_Geometry(opt);
                // No geometry counts as the "sem-geom" fallback, and the caller keeps the bounding
                // box.
                if (geom == null) { _geomFbSemGeom++; return false; }
                // Clipping to the section box happens only when both the box and its transform
                // exist.
                bool recorta = _sectionBox != null && _sbTransform != null;
                Autodesk.Revit.DB.Transform inv = null;
                if (recorta)
                {
                    // A null inverse stops here with its own fallback counter, because the points
                    // cannot be clipped without it.
                    inv = SbInverse();
                    if (inv == null) { _geomFbSemInversa++; return false; }
                }
                var pts = new List<(double u, double v)>(256);
                // Fills pts with the UV vertices of the geometry, clipped by the inverse when
                // recorta is true.
                ColetarPontosDeGeometria(geom, recorta, inv, pts);
                // Fewer than eight collected points counts as "poucos-pontos", and no rectangle is
                // produced.
                if (pts.Count < 8) { _geomFbPoucosPontos++; return false; }
                // The first point seeds both the minimum and the maximum, and the loop widens them
                // to the extremes in U and V.
                u1 = u0 = pts[0].u; v1 = v0 = pts[0].v;
                for (int i = 1; i < pts.Count; i++)
                {
                    if (pts[i].u < u0) u0 = pts[i].u;
                    if (pts[i].u > u1) u1 = pts[i].u;
                    if (pts[i].v < v0) v0 = pts[i].v;
                    if (pts[i].v > v1) v1 = pts[i].v;
                }
                // The half-millimetre margin goes through MmP, so it is in the same units as the
                // UV points.
                double mm = MmP(0.5); // folga MINIMA de meio mm por lado
                // A side narrower than 2*mm is widened around its centre to exactly 2*mm. For
                // example, with u0=1.0, u1=1.0002 and mm=0.001, the centre is 1.0001, giving
                // u0=0.9991 and u1=1.0011.
                if (u1 - u0 < 2 * mm) { double cu = (u0 + u1) / 2; u0 = cu - mm; u1 = cu + mm; }
                if (v1 - v0 < 2 * mm) { double cv = (v0 + v1) / 2; v0 = cv - mm; v1 = cv + mm; }
                return true;
            }
            catch { _geomFbErro++; return false; }
            finally { _geomTessTicks += RelogioMotor.Agora() - t0; }
        }
        /// <summary>
        /// A bounding box area at or below 1e-12 is counted as new without a BB and is not
        /// compared. Otherwise the ratio of geometry area to BB area is classified. With areaGeom=3
        /// and areaBb=4 the ratio is 0.75, below 0.90, so the rectangle counts as shrunk. Ratios
        /// from 0.90 to 1.10 are counted as swaps only.
        /// </summary>
        void ContarTrocaGeom(double areaBb, double areaGeom)
        {
            if (areaBb <= 1e-12) { _geomNovoSemBb++; return; }
            _geomTrocados++;
            double razao = areaGeom / areaBb;
            if (razao < 0.90) { _geomEncolheu++; _geomRazaoEncolheuSoma += razao; }
            else if (razao > 1.10) { _geomCresceu++; _geomRazaoCresceuSoma += razao; }
        }
        /// <summary>
        /// The average ratios divide each sum by its own count and are 0 when the count is 0. The
        /// ticks are turned into milliseconds through Stopwatch.Frequency. The fallback total is
        /// the sum of the four failure reasons in RetanguloVisivelUv.
        /// </summary>
        string ResumoGeomVisivel()
        {
            if (!OBST_GEOM_VISIVEL)
                return "  [GEOM] obstaculo pela geometria visivel DESLIGADO (cfg conexao_obstaculo_geometria_visivel=false) — mapa pelo BoundingBox";
            double rEnc = _geomEncolheu > 0 ? _geomRazaoEncolheuSoma / _geomEncolheu : 0;
            double rCre = _geomCresceu > 0 ? _geomRazaoCresceuSoma / _geomCresceu : 0;
            double msTess = _geomTessTicks * 1000.0 / Stopwatch.Frequency;
            long fbTotal = _geomFbSemGeom + _geomFbSemInversa + _geomFbPoucosPontos + _geomFbErro;
            return $"  [GEOM] obstaculo pela geometria VISIVEL: {_geomTrocados} troca(s) — " +
                $"{_geomEncolheu} encolheu(ram) (area media {rEnc:P0} do BB), {_geomCresceu} cresceu(ram) (media {rCre:P0}), " +
                $"{_geomNovoSemBb} novo(s) sem BB | fallback BB: {fbTotal} " +
                $"(sem-geom {_geomFbSemGeom}, sem-inversa {_geomFbSemInversa}, poucos-pontos {_geomFbPoucosPontos}, erro {_geomFbErro}) | " +
                $"tesselagem {msTess:F0} ms — cfg conexao_obstaculo_geometria_visivel";
        }

        void CarregarFlagsDaReaprox()
        {
            // Each key falls back to the current field value, so unset keys keep the defaults. The
            // int casts truncate, so 12.7 becomes 12.
            REAPROX_ALEM_MM = LerDoubleCfg("conexao_reaproximar_alem_mm", REAPROX_ALEM_MM);
            REAPROX_JANELA = (int)LerDoubleCfg("conexao_reaproximar_janela", REAPROX_JANELA);
            REAPROX_PASSADAS = (int)LerDoubleCfg("conexao_reaproximar_passadas", REAPROX_PASSADAS);
            // The window is at least 10 candidates and the passes are clamped to the range 1 to 5.
            if (REAPROX_JANELA < 10) REAPROX_JANELA = 10;
            if (REAPROX_PASSADAS < 1) REAPROX_PASSADAS = 1;
            if (REAPROX_PASSADAS > 5) REAPROX_PASSADAS = 5;
        }

        /// <summary>
        /// Reaproxima as tags cujo leader passa do limiar: troca pela possibilidade da janela com leader menor,
        /// nota e fora-do-crop nao piores, desde que nao choque com nenhuma outra tag escolhida.
        /// </summary>
        int ReaproximarLonges(List<ConexaoPosicionada> cols, int[] idx)
        {
            // A threshold at or below zero turns the feature off. With a single connection there
            // is nothing to compare against, but the summary line is still logged.
            bool ligado = REAPROX_ALEM_MM > 0;
            int n = cols.Count;
            int reaproximadas = 0;
            int alemNoInicio = 0;
            long testes = 0;
            RelogioMotor relogio = RelogioMotor.StartNew();
            if (ligado && n > 1)
            {
                for (int passada = 0; passada < REAPROX_PASSADAS; passada++)
                {
                    // The long-leader list is rebuilt on every pass because swaps from the
                    // previous pass change idx.
                    List<int> longas = new List<int>();
                    for (int c = 0; c < n; c++)
                        if (Universo(cols[c])[idx[c]].leaderMm > REAPROX_ALEM_MM) longas.Add(c);
                    // Longest leaders come first, and ties fall back to the lower index so the
                    // order is deterministic.
                    longas.Sort((a, b) =>
                    {
                        int x = Universo(cols[b])[idx[b]].leaderMm.CompareTo(Universo(cols[a])[idx[a]].leaderMm);
                        return x != 0 ? x : a.CompareTo(b);
                    });
                    // Only the first pass sets the count of tags beyond the threshold reported in
                    // the log.
                    if (passada == 0) alemNoInicio = longas.Count;
                    bool mexeu = false;
                    foreach (int p in longas)
                    {
                        List<PossibilidadeTag> univ = Universo(cols[p]);
                        PossibilidadeTag atual = univ[idx[p]];
                        // Only the first REAPROX_JANELA entries of the universe are candidates, or
                        // all of them when the universe is smaller.
                        int janela = Math.Min(univ.Count, REAPROX_JANELA);
                        for (int t = 0; t < janela; t++)
                        {
                            if (t == idx[p]) continue;
                            PossibilidadeTag cand = univ[t];
                            // The candidate's leader must be below the current one minus
                            // LEADER_SEG_MIN_FT, its nota must not be higher and its foraCrop must
                            // not be higher. With a current leader of 30 and a constant of 1, a
                            // candidate needs less than 29.
                            bool melhora = !(cand.leaderMm >= atual.leaderMm - LEADER_SEG_MIN_FT)
                                && cand.nota <= atual.nota && cand.foraCrop <= atual.foraCrop;
                            if (!melhora) continue;
                            bool livre = true;
                            // The candidate is checked against the current choice of every other
                            // connection, stopping at the first clash. Each check is counted in
                            // testes.
                            for (int w = 0; w < n && livre; w++)
                            {
                                if (w == p) continue;
                                testes++;
                                if (NegoChoque(cand, Universo(cols[w])[idx[w]])) livre = false;
                            }
                            if (!livre) continue;
                            NegLog(string.Format("  [REAPROX] conexao {0}: idx {1}->{2}  leader {3:F1}->{4:F1}mm  nota {5}->{6}",
                                cols[p].Id, idx[p], t, atual.leaderMm, cand.leaderMm, atual.nota, cand.nota));
                            // The first acceptable candidate in window order is taken. Later tags
                            // in this pass are checked against the updated idx.
                            idx[p] = t;
                            reaproximadas++;
                            mexeu = true;
                            break;
                        }
                    }
                    // A pass with no swap ends the loop early, since another pass would see the
                    // same state.
                    if (!mexeu) break;
                }
            }
            relogio.Stop();
            string linha = !ligado
                ? "  [REAPROX] DESLIGADO (cfg conexao_reaproximar_alem_mm<=0) — tags ficam onde a negociacao deixou"
                : string.Format("  [REAPROX] limiar {0:F0}mm: {1} tag(s) alem dele, {2} reaproximada(s), {3:N0} teste(s) de choque, {4}ms — cfg conexao_reaproximar_alem_mm / _janela / _passadas",
                    REAPROX_ALEM_MM, alemNoInicio, reaproximadas, testes, relogio.ElapsedMilliseconds);
            NegLog(linha);
            return reaproximadas;
        }

        /// <summary>
        /// The effective tolerance is the configured one, and the threshold adds PONTA_EPS_MM on
        /// top of it.
        /// </summary>
        double PontaTolEfetivaMm { get { return PONTA_TOL_MM; } }
        double PontaLimiarMm { get { return PONTA_TOL_MM + PONTA_EPS_MM; } }
        /// <summary>
        /// Negative distances mean no measurement and are never outside. With a tolerance of 2,
        /// exactly 2.0 is not outside and only values above 2 plus epsilon are.
        /// </summary>
        bool PontaForaDoLimiar(double distMm) { return distMm >= 0 && distMm > PontaLimiarMm; }
        void CarregarCfgPonta()
        {
            // The veto defaults to on and the tolerance to 0. NaN or negative tolerances become 0,
            // and tolerances above DENS_K are capped at DENS_K.
            PONTA_VETO = LerBoolCfg("conexao_ponta_veto", true);
            double tol = LerDoubleCfg("conexao_ponta_veto_tol_mm", 0.0);
            if (double.IsNaN(tol) || tol < 0) tol = 0;
            if (tol > DENS_K) tol = DENS_K;
            PONTA_TOL_MM = tol;
        }
        void ResetPontaPorVista()
        {
            // Every per-view counter, the sample, its maximum and the drawn-tag census start from
            // zero so that one view's summary never includes another's.
            _pontaMedidas = 0; _pontaDentro = 0; _pontaAte1mm = 0; _pontaAlem5mm = 0;
            _pontaSemSilhueta = 0; _pontaVetadas = 0; _pontaVetariaDryRun = 0;
            _pontaPosSemRamSeVetasse = 0; _pontaElemSemLequeSeVetasse = 0; _pontaPosTodasFora = 0;
            _pontaElemTodasFora = 0; _pontaElemTodasForaResgatadas = 0; _pontaElemTodasForaSemTag = 0;
            _pontaDistAmostra.Clear(); _pontaDistMax = 0;
            _pontaTag.Clear();
            _pontaTagInseridas = 0; _pontaTagAncoradas = 0; _pontaTagSemRegua = 0; _pontaTagNaoLidas = 0;
        }

        /// <summary>
        /// When the mask decides it alone answers, otherwise the banded envelope is used.
        /// </summary>
        static bool PontaDentroDaSilhueta(SilhuetaAlvo s, double u, double v)
        {
            // quando a mascara DECIDE, ELA manda; senao vale a envoltoria
            if (s.MascaraDecide && s.Mascara != null)
                return s.Mascara.Contem(u, v);
            return PontaDentroDaEnvoltoria(s, u, v);
        }

        /// <summary> Ponto dentro da envoltoria por faixas: a faixa de V limita U e a faixa de U limita V. </summary>
        static bool PontaDentroDaEnvoltoria(SilhuetaAlvo s, double u, double v)
        {
            // Point-in-envelope test by bands. The V bin index is floor((v-VMin)/BinTam), so
            // VMin=0, BinTam=0.5 and v=1.2 give bin 2. A bin whose minimum exceeds its maximum has
            // no interior. The same test then runs on the U band.
            int nV = s.FxUMin.Length;
            int i = (int)((v - s.VMin) / s.BinTam);
            if (i < 0 || i >= nV) return false;                 // fora da faixa de V da silhueta
            if (s.FxUMin[i] > s.FxUMax[i]) return false;        // bin sem interior
            if (u < s.FxUMin[i] || u > s.FxUMax[i]) return false;

            int nU = s.FxVMin.Length;
            int j = (int)((u - s.UMin) / s.BinTam);
            if (j < 0 || j >= nU) return false;
            if (s.FxVMin[j] > s.FxVMax[j]) return false;
            if (v < s.FxVMin[j] || v > s.FxVMax[j]) return false;
            return true;
        }

        /// <summary>Distancia em mm da folha do ponto de toque ate a silhueta do alvo.
        /// Negativo = sem silhueta</summary>
        double DistPontaAoDesenhoMm(RoteamentoLeader r, ElementEntry e) { return DistPontaAoDesenhoMm(r.uToque, r.vToque, e); }
        double DistPontaAoDesenhoMm(double uToque, double vToque, ElementEntry e)
        {
            return DistPontaAoDesenhoMm(uToque, vToque, e, true);
        }
        double DistPontaAoDesenhoMm(double uToque, double vToque, ElementEntry e, bool usarMascara)
        {
            SilhuetaAlvo sTag = SilhuetaDoAlvo(e);
            // -1 marks "no ruler": there is no usable silhouette, and callers treat this as
            // unmeasured rather than far away.
            if (sTag == null || !sTag.Ok || sTag.Pontos == null || sTag.Pontos.Count == 0) return -1;

            // distancia pela mascara, em ft, quando ela decide
            if (usarMascara && sTag.MascaraDecide && sTag.Mascara != null)
            {
                // The mask distance is in feet. It is turned into millimetres and divided by
                // _escala to give sheet millimetres. double.MaxValue means the mask gave no
                // answer, and the envelope takes over.
                double dMask = sTag.Mascara.DistUv(uToque, vToque);
                if (dMask != double.MaxValue)
                    return Ft2Mm(dMask) / _escala;
            }

            // DENTRO da envoltoria = 0
            if (PontaDentroDaEnvoltoria(sTag, uToque, vToque)) return 0;

            // Outside the envelope, the distance is to the nearest silhouette point, not to an
            // edge. Squared distances are compared so that only one square root is taken.
            List<(double u, double v)> P = sTag.Pontos;
            double best = double.MaxValue;
            for (int m = 0; m < P.Count; m++)
            {
                double du = P[m].u - uToque, dv = P[m].v - vToque;
                double d2 = du * du + dv * dv;
                if (d2 < best) best = d2;
            }
            return Ft2Mm(Math.Sqrt(best)) / _escala;
        }

        /// <summary>
        /// PONTA FORA DO DESENHO? Mede a distancia da ponta ate a silhueta do alvo e a compara com o limiar.</summary>
        /// <param name="distMm">Saida: distancia do ponto de toque ao desenho, em mm da folha (-1 sem medida)</param>
        /// <param name="foraDoLimiar">Saida: TRUE quando a medida conhecida ja excede o limiar</param>
        /// <returns>TRUE = a rota PODE ser vetada (quando o veto estiver ligado)</returns>
        bool PontaLongeDoDesenho(RoteamentoLeader r, ElementEntry e, out double distMm, out bool foraDoLimiar)
        {
            distMm = DistPontaAoDesenhoMm(r, e);
            foraDoLimiar = false;
            // Unmeasured routes only increment the no-silhouette counter and are never vetoed.
            if (distMm < 0) { Interlocked.Increment(ref _pontaSemSilhueta); return false; }
            Interlocked.Increment(ref _pontaMedidas);
            // The lock guards the sample, the maximum and the bands that are not updated through
            // Interlocked. Distances within epsilon count as inside and are left out of the
            // sample. The sample is capped at 40000 entries.
            lock (_pontaDistAmostra)
            {
                if (distMm > _pontaDistMax) _pontaDistMax = distMm;
                if (distMm <= PONTA_EPS_MM) _pontaDentro++;
                else if (_pontaDistAmostra.Count < 40000) _pontaDistAmostra.Add(distMm);
                if (distMm <= 1.0 + 1e-6) _pontaAte1mm++;
                if (distMm > 5.0) _pontaAlem5mm++;
            }
            foraDoLimiar = PontaForaDoLimiar(distMm);
            if (!foraDoLimiar) return false;
            // With the veto off, the route that would have been vetoed is only counted as dry-run
            // and still passes.
            if (!PONTA_VETO) { Interlocked.Increment(ref _pontaVetariaDryRun); return false; }
            Interlocked.Increment(ref _pontaVetadas);
            return true;
        }

        /// <summary>
        /// Devolve as rotas que passam pela regua da ponta, contando as vetadas e as com ponta ok,
        /// e acumula os totais no elemento
        /// </summary>
        List<RoteamentoLeader> FiltrarRotasPelaPonta(List<RoteamentoLeader> rots, ElementEntry e, PontaDoElemento acc,
            out int vetadas, out int comPontaOk)
        {
            vetadas = 0; comPontaOk = 0;
            List<RoteamentoLeader> passaram = new List<RoteamentoLeader>(rots.Count);
            // comPontaOk also counts unmeasured routes, because their foraDoLimiar stays false.
            // Only vetoed routes are left out of the result.
            for (int k = 0; k < rots.Count; k++)
            {
                double d;
                bool fora;
                bool veta = PontaLongeDoDesenho(rots[k], e, out d, out fora);
                if (!fora) comPontaOk++;
                if (veta) vetadas++; else passaram.Add(rots[k]);
            }
            // A position with routes but no route whose touch point is within the limit is counted
            // as "todas fora", whether or not the veto is on.
            if (rots.Count > 0 && comPontaOk == 0) Interlocked.Increment(ref _pontaPosTodasFora);
            if (acc != null)
            {
                acc.Rotas += rots.Count; acc.ComPontaOk += comPontaOk; acc.Vetadas += vetadas;
                if (rots.Count > 0) acc.Posicoes++;
                if (rots.Count > 0 && comPontaOk == 0) acc.PosTodasFora++;
            }
            return passaram;
        }
        /// <summary>
        /// Returns true only when the accumulator reports all touch points outside. Under the veto,
        /// a leque above zero counts as rescued and zero counts as left without a tag.
        /// </summary>
        bool RegistrarPontaDoElemento(PontaDoElemento acc, int lequeFinal)
        {
            if (acc == null || !acc.TodasFora) return false;
            _pontaElemTodasFora++;
            if (PONTA_VETO)
            {
                if (lequeFinal > 0) _pontaElemTodasForaResgatadas++;
                else _pontaElemTodasForaSemTag++;
            }
            return true;
        }
        /// <summary>
        /// The cost is zero within the threshold. Otherwise it is ceil(d - tolerance) times the
        /// weight, so d=3.2 with tolerance 2 gives ceil(1.2)=2 units of REPESCA_PESO_PONTA.
        /// </summary>
        int CustoPontaNaRepescagem(double dMm)
        {
            if (!PontaForaDoLimiar(dMm)) return 0;
            return (int)Math.Ceiling(dMm - PontaTolEfetivaMm) * REPESCA_PESO_PONTA;
        }
        /// <summary>
        /// The percentile sorts a copy and takes the rounded rank. With 5 values and p=0.9,
        /// round(3.6)=4 picks the largest. Empty or null input gives 0.
        /// </summary>
        static double PercentilDe(List<double> v, double p)
        {
            if (v == null || v.Count == 0) return 0;
            List<double> c = new List<double>(v); c.Sort();
            int i = (int)Math.Round((c.Count - 1) * p);
            if (i < 0) i = 0; if (i >= c.Count) i = c.Count - 1;
            return c[i];
        }
        string ResumoPonta()
        {
            int nt = _pontaMedidas;
            // The out-of-envelope count is measured minus inside. When the sample holds fewer
            // entries than that, the 40000 cap was reached and the percentiles cover only part of
            // the data.
            int fora = nt - _pontaDentro;
            bool amostraTruncada = _pontaDistAmostra.Count < fora;
            return string.Format(
                "  [PONTA] ponta x desenho — UNIVERSO DE CANDIDATOS, NAO o desenho (a ponta que foi ao papel esta em [PONTA-TAG]) ({0}): {1} ram(s) medida(s) | SOBRE a envoltoria {2} ({3:F1}%), ate {4:F1}mm {5} ({6:F1}%), alem de 5mm {7} ({8:F1}%) | max {9:F2}mm (censo das {1}) | fora: n(d>0) {10}, p50 {11:F2}mm, p90 {12:F2}mm{13} | {14} sem regua (silhueta em fallback — veto DESARMADO nelas) | vetadas {15}, vetaria-se-armado {16} (regua fixa {4:F1}mm; limiar EM USO {17:F1}mm + eps {21:0e0}mm) | posicao(oes) que ficariam sem ramificacao >={18}, conexao(oes) sem leque >={19} (LIMITES INFERIORES: contados ANTES dos 3 filtros seguintes, e a repescagem 05.4.19d nao passa por esta regua; com o veto LIGADO sao 0 por construcao) | TODAS as pontas fora: {22} posicao(oes) (com o veto ligado = eliminadas pela ponta, limite SUPERIOR), {23} conexao(oes){24} | SONDA cfg: {20} — cfg conexao_ponta_veto / conexao_ponta_veto_tol_mm (D-377)",
                PONTA_VETO ? $"VETO {PONTA_TOL_MM:F1}mm" : $"DRY-RUN, limiar {PONTA_TOL_MM:F1}mm",
                nt, _pontaDentro, nt > 0 ? 100.0 * _pontaDentro / nt : 0.0,
                1.0, _pontaAte1mm, nt > 0 ? 100.0 * _pontaAte1mm / nt : 0.0,
                _pontaAlem5mm, nt > 0 ? 100.0 * _pontaAlem5mm / nt : 0.0,
                _pontaDistMax, fora,
                PercentilDe(_pontaDistAmostra, 0.5), PercentilDe(_pontaDistAmostra, 0.9),
                amostraTruncada ? $" ⚠️ AMOSTRA TRUNCADA: {_pontaDistAmostra.Count} de {fora}" : "",
                _pontaSemSilhueta, _pontaVetadas, _pontaVetariaDryRun,
                PontaTolEfetivaMm,
                _pontaPosSemRamSeVetasse, _pontaElemSemLequeSeVetasse, _pontaCfgCru,
                PONTA_EPS_MM, _pontaPosTodasFora, _pontaElemTodasFora,
                PONTA_VETO
                    ? $" -> repescagem (a ponta vira CUSTO): {_pontaElemTodasForaResgatadas} RESGATADA(s) com a ponta fora, {_pontaElemTodasForaSemTag} SEM TAG"
                    : " (dry-run: nada eliminado)");
        }
        /// <summary>
        /// Censo da ponta das tags DESENHADAS x desenho: quantas sobre a peca, ate 1mm, alem do limiar,
        /// e as piores alem do limiar
        /// </summary>
        string ResumoPontaTag()
        {
            // The census of drawn tags counts those inside epsilon, within 1 mm and beyond the
            // threshold in use. n - ate1 is reported as the count beyond 1 mm.
            int n = _pontaTag.Count;
            int dentro = 0, ate1 = 0, acima = 0; double max = 0;
            for (int k = 0; k < n; k++)
            {
                double d = _pontaTag[k].d;
                if (d <= PONTA_EPS_MM) dentro++;
                if (d <= 1.0 + 1e-6) ate1++;
                if (PontaForaDoLimiar(d)) acima++;
                if (d > max) max = d;
            }
            // A copy is sorted by distance, largest first. The loop lists at most eight entries
            // and stops at the first one not beyond the threshold. "nenhuma" is printed when none
            // qualify.
            List<(long id, double d)> piores = new List<(long, double)>(_pontaTag);
            piores.Sort(delegate ((long id, double d) a, (long id, double d) b) { return b.d.CompareTo(a.d); });
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int k = 0; k < piores.Count && k < 8 && PontaForaDoLimiar(piores[k].d); k++)
                sb.AppendFormat("{0}{1}={2:F2}mm", sb.Length > 0 ? "; " : "", piores[k].id, piores[k].d);
            if (sb.Length == 0) sb.Append("nenhuma");
            return string.Format(
                "  [PONTA-TAG] ponta DESENHADA x desenho (CENSO — NAO e o universo de candidatos da linha [PONTA]): {0} de {1} tag(s) inserida(s) | SOBRE a peca {2} ({3:F1}%), ate {4:F1}mm {5} ({6:F1}%), ALEM de {4:F1}mm {7} | FORA do limiar EM USO ({13:F1}mm, {14}) {15} | max {8:F2}mm | piores (alem do limiar): {9} | {10} ANCORADA(s) (Attached — quem crava a ponta e o Revit, nao medivel aqui), {11} sem regua (silhueta em fallback), {12} sem leitura (GetLeaderEnd lancou)",
                n, _pontaTagInseridas, dentro, n > 0 ? 100.0 * dentro / n : 0.0,
                1.0, ate1, n > 0 ? 100.0 * ate1 / n : 0.0, n - ate1, max, sb.ToString(),
                _pontaTagAncoradas, _pontaTagSemRegua, _pontaTagNaoLidas,
                PONTA_TOL_MM, PONTA_VETO ? "veto LIGADO" : "dry-run", acima);
        }
        /// <summary> A sonda liga so para o elemento de auditoria configurado </summary>
        bool SondaLigada(long idEl) { return AUDITORIA_ID != 0 && (idEl == AUDITORIA_ID); }
        void SondaIniciar(long idEl)
        {
            // Only the configured audit element starts the probe. Its lines are cleared and a
            // semicolon-separated header is written first.
            if (!SondaLigada(idEl)) return;
            _sondaPecaAtual = idEl;
            _sondaLinhas.Clear();
            _sondaLinhas.Add("u_mm;v_mm;veredito;culpado;detalhe;nota;fx;leader_mm;dist_mm;dens;rank;toqueU_mm;toqueV_mm;cotU_mm;cotV_mm");
        }
        /// <summary>
        /// Invariant culture with up to three decimals keeps the decimal point as '.', so it never
        /// clashes with the ';' separator of the probe lines.
        /// </summary>
        static string N(double x) { return x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture); }
    }
}
