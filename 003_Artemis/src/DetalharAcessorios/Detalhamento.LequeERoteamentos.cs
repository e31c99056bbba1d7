using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace DetalharAcessorios
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Separa as posicoes candidatas em ilhas: as diretas passam sem corte (ilha 2),
        /// as de nota boa e mais proximas ficam na ilha 0 e as de maior densidade entre
        /// as restantes na ilha 1. Nota e distancia passam pelo corte de Tukey e pelo
        /// quartil de corte antes.
        /// </summary>
        private List<PosicaoCandidataAcessorio> IlhasEOrdemAcessorio(List<PosicaoCandidataAcessorio> posOk, long idEl,
            out int nNotaBoa, out double tetoNota, out int nProximas, out int nZonas)
        {
            nNotaBoa = 0;
            tetoNota = 0d;
            nProximas = 0;
            nZonas = 0;
            if (posOk == null || posOk.Count == 0)
                return new List<PosicaoCandidataAcessorio>();
            int totalEntrada = posOk.Count;
            // Direct positions are split off before every cut and appended at the very end with
            // island 2, so no quartile or Tukey limit can ever remove them.
            var diretas = posOk.FindAll(p => p.direta);
            posOk = posOk.FindAll(p => !p.direta);
            for (int i = 0; i < diretas.Count; i++)
                diretas[i].ilha = 2;
            // With only direct positions, they all count as good-score positions and nothing else
            // is computed; the near and zone counters stay at zero.
            if (posOk.Count == 0)
            {
                nNotaBoa = diretas.Count;
                return diretas;
            }
            posOk = CorteDuroDeNotaAcessorio(posOk, idEl, out int _, out bool _);

            // Corte de Tukey na nota.
            var notas = new List<double>(posOk.Count);
            for (int i = 0; i < posOk.Count; i++)
                notas.Add(posOk[i].nota);
            double limOutNota = LimiteOutlierTukeyAcessorio(notas);
            int antesTukey = posOk.Count;
            // The Tukey limit is computed on the raw scores, duplicates included, so a crowd of
            // equal scores pulls the fences toward that value.
            posOk = posOk.FindAll(p => p.nota <= limOutNota);
            _corteTukeyNotaAcessorio += antesTukey - posOk.Count;

            // Quartil de corte sobre as notas distintas.
            var notaVals = new List<double>();
            for (int i = 0; i < posOk.Count; i++)
            {
                if (!notaVals.Contains(posOk[i].nota))
                    notaVals.Add(posOk[i].nota);
            }
            notaVals.Sort();
            LogPercentilAcessorio(idEl, posOk, notaVals);
            // Rounded up so that a fractional quartile between two integer scores keeps the upper
            // level; a quartile of 12.3 keeps every score up to 13.
            double tetoLocal = Math.Ceiling(QuartilDeCorteAcessorio(notaVals));
            tetoNota = tetoLocal;
            int antesQuartil = posOk.Count;
            // LEADER_SEG_MIN_FT is added as a small tolerance so a score equal to the ceiling is
            // not dropped by floating comparison.
            posOk = posOk.FindAll(p => p.nota <= tetoLocal + LEADER_SEG_MIN_FT);
            _corteQuartilNotaAcessorio += antesQuartil - posOk.Count;
            // nNotaBoa counts only the non-direct survivors here; direct positions are added to
            // the result later but not to this count.
            nNotaBoa = posOk.Count;

            // Proximas: Tukey e quartil da distancia.
            var proximas = new List<PosicaoCandidataAcessorio>(posOk);
            var dists = new List<double>(proximas.Count);
            for (int i = 0; i < proximas.Count; i++)
                dists.Add(proximas[i].distMm);
            double limOutDist = LimiteOutlierTukeyAcessorio(dists);
            proximas = proximas.FindAll(p => p.distMm <= limOutDist);
            var faixasDist = new List<double>();
            for (int i = 0; i < proximas.Count; i++)
            {
                // Distances are grouped into quartile bands first, so the cutting quartile works
                // on distinct bands just as the score cut works on distinct scores.
                double faixa = FaixaQuartilAcessorio(proximas[i].distMm);
                if (!faixasDist.Contains(faixa))
                    faixasDist.Add(faixa);
            }
            faixasDist.Sort();
            double tetoDist = Math.Ceiling(QuartilDeCorteAcessorio(faixasDist));
            // The band is recomputed for each position and compared with the rounded-up quartile
            // plus the tolerance, the same rule as the score cut.
            proximas = proximas.FindAll(p => FaixaQuartilAcessorio(p.distMm) <= tetoDist + LEADER_SEG_MIN_FT);
            for (int i = 0; i < proximas.Count; i++)
                proximas[i].ilha = 0;

            // Zonas: entre as restantes, as de maior densidade, amostradas ate o teto.
            var zonas = new List<PosicaoCandidataAcessorio>();
            var jaProximas = new HashSet<PosicaoCandidataAcessorio>(proximas);
            // Zones are chosen only among score survivors that are not already near, so no
            // position lands in both island 0 and island 1.
            var restantes = posOk.FindAll(p => !jaProximas.Contains(p));
            var amostra = restantes;
            if (restantes.Count > DENSIDADE_MAX_AMOSTRA_ACESSORIO)
            {
                // Ceiling division keeps the sample at or below DENSIDADE_MAX_AMOSTRA_ACESSORIO;
                // 2500 remaining positions with a cap of 1000 give a step of 3 and 834 samples.
                // Positions between the steps never get a density and cannot become zones.
                int passo = (restantes.Count + DENSIDADE_MAX_AMOSTRA_ACESSORIO - 1) / DENSIDADE_MAX_AMOSTRA_ACESSORIO;
                amostra = new List<PosicaoCandidataAcessorio>(DENSIDADE_MAX_AMOSTRA_ACESSORIO + 1);
                for (int i = 0; i < restantes.Count; i += passo)
                    amostra.Add(restantes[i]);
            }
            // Below four samples the quartiles of the density say little, so no zone is picked and
            // only near and direct positions return.
            if (amostra.Count >= 4)
            {
                double[] dens = new double[amostra.Count];
                DensidadeEntrePosicoesAcessorio(amostra, dens);
                var ordenadas = new List<double>(dens);
                ordenadas.Sort();
                double q1 = PercentilOrdenadoAcessorio(ordenadas, 0.25);
                double q3 = PercentilOrdenadoAcessorio(ordenadas, 0.75);
                double iqr = q3 - q1;
                // Zero spread means every density is about the same; the limit then becomes
                // unbounded so no sample is treated as an outlier.
                double limOutDens = iqr > 0d ? q3 + 1.5 * iqr : double.MaxValue;
                var densVals = new List<double>();
                for (int i = 0; i < dens.Length; i++)
                {
                    if (dens[i] > limOutDens)
                        continue;
                    // Densities are rounded to three decimals so nearly equal values fall into one
                    // level before the last quartile is taken.
                    double arred = Math.Round(dens[i], 3);
                    if (!densVals.Contains(arred))
                        densVals.Add(arred);
                }
                densVals.Sort();
                double pisoDens = UltimoQuartilAcessorio(densVals);
                for (int i = 0; i < amostra.Count; i++)
                {
                    // The rounding and the outlier test must match the ones used to build
                    // densVals, or a sample could sit on the floor yet fail the comparison.
                    if (dens[i] <= limOutDens && Math.Round(dens[i], 3) >= pisoDens - LEADER_SEG_MIN_FT)
                    {
                        amostra[i].ilha = 1;
                        zonas.Add(amostra[i]);
                    }
                }
            }

            var resultado = new List<PosicaoCandidataAcessorio>(proximas);
            for (int i = 0; i < zonas.Count; i++)
            {
                // The contains check is a guard; by construction zones and near positions are
                // disjoint.
                if (!resultado.Contains(zonas[i]))
                    resultado.Add(zonas[i]);
            }
            // nZonas is taken after the merge and before the direct positions are appended, so it
            // counts island 1 only.
            nZonas = resultado.Count - proximas.Count;
            nProximas = proximas.Count;
            resultado.AddRange(diretas);
            // Counts every position removed from the input across all cuts, plus score survivors
            // that became neither near nor zone.
            _telVarreCortadas += totalEntrada - resultado.Count;
            return resultado;
        }

        /// <summary>
        /// Registra, para as primeiras amostras, quantas posicoes sobram em cada
        /// percentil da nota e qual percentil esta em uso.
        /// </summary>
        private void LogPercentilAcessorio(long idEl, List<PosicaoCandidataAcessorio> posOk, List<double> notaVals)
        {
            // Only the first twelve calls are logged; the counter is an instance field, so the
            // limit applies to the whole session of this command object.
            if (_amostrasPercentilAcessorio >= 12)
                return;
            _amostrasPercentilAcessorio++;
            try
            {
                var sb = new StringBuilder();
                double[] percentis = { 0.25, 0.5, 0.75, 1d };
                for (int i = 0; i < percentis.Length; i++)
                {
                    // Each percentile is rounded up and given the same tolerance as the real cut,
                    // so the logged counts match what that percentile would keep.
                    double teto = Math.Ceiling(PercentilOrdenadoAcessorio(notaVals, percentis[i]));
                    int ficam = 0;
                    for (int k = 0; k < posOk.Count; k++)
                    {
                        if (posOk[k].nota <= teto + LEADER_SEG_MIN_FT)
                            ficam++;
                    }
                    if (i > 0)
                        sb.Append("  ");
                    sb.AppendFormat("p{0:F2}: teto {1:F0} -> {2} ({3:F0}%)",
                        percentis[i], teto, ficam, posOk.Count > 0 ? 100d * ficam / posOk.Count : 0d);
                }
                BatchLog.Log(string.Format(
                    "  [PERCENTIL-ACESSORIO] acessorio {0} | {1} posicao(oes), {2} nota(s) distinta(s) | {3} | EM USO: p{4:F2} (cfg acessorio_corte_percentil)",
                    idEl, posOk.Count, notaVals.Count, sb, CORTE_PERCENTIL_ACESSORIO));
            }
            catch
            {
            }
        }

        private void CarregarFlagsDoLequeAcessorio()
        {
            LEQUE_MAX_ACESSORIO = ClampInt(LerIntCfg("acessorio_leque_max", LEQUE_MAX_ACESSORIO), 10, 200000);
            POS_RAMIFICAM_MAX_ACESSORIO = ClampInt(LerIntCfg("acessorio_pos_ramificam_max", POS_RAMIFICAM_MAX_ACESSORIO), 4, 100000);

            // Conferência da nota por índice espacial contra a varredura completa de obstáculos. Só diagnóstico.
            CONFERIR_NOTA_ACESSORIO = LerBoolCfg("acessorio_varredura_conferir_nota", CONFERIR_NOTA_ACESSORIO);
            // The percentile is clamped to [0.05, 1], so a config value of 0 or a negative one
            // cannot discard every position.
            CORTE_PERCENTIL_ACESSORIO = ClampDouble(LerDoubleCfg("acessorio_corte_percentil", CORTE_PERCENTIL_ACESSORIO), 0.05, 1d);

            // Ruler flags load before the processing level is applied, so the level can override
            // what the ruler just read.
            CarregarFlagsDaReguaAcessorio();
            AplicarNivelDeProcessamentoAcessorio();
        }

        private void LogDivergenciaNotaAcessorio(double u, double v, int indexada, int completa)
        {
            _divergenciasNotaAcessorio++;
            // The counter keeps rising past eight even though logging stops, so the total number
            // of divergences is still held in the field.
            if (_divergenciasNotaAcessorio > 8)
            {
                return; // oito já provam o ponto cego, os outros só enchem
            }
            try
            {
                BatchLog.Log(string.Format(
                    "  [DIVERGE-NOTA] indice {0} x varredura completa {1} em (u={2:F4}, v={3:F4}) — o indice espacial esta perdendo obstaculo. MODO DIAGNOSTICO (acessorio_varredura_conferir_nota=true): os contadores de contato do [CUSTO-LEADER] estao DOBRADOS nesta vista.",
                    indexada, completa, u, v));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Nota da cabeça da tag na posição: anotações, outras tags da sessão,
        /// obstáculos físicos pelo índice espacial e ponta fora da vista. Com a
        /// conferência ligada compara com a nota da varredura completa.
        /// </summary>
        private int NotaDaCabecaAcessorio(double uC, double vC, double mu, double mv,
            System.Collections.Generic.List<(double u, double v, AlvoEntry e)> tagsSess, System.Collections.Generic.HashSet<long> ignorarIds)
        {
            // The tag half-sizes get the margin on each side, so a tag counts as touching before
            // the boxes actually overlap.
            double metUC = mu + _margem, metVC = mv + _margem;
            int notaSess = 0;
            int notaTodos = PesoAnotacaoNaCabecaAcessorio(uC, vC, mu, mv, ignorarIds, out _);
            double x0 = uC - metUC, x1 = uC + metUC, y0 = vC - metVC, y1 = vC + metVC;
            for (int ti = 0; ti < tagsSess.Count; ti++)
            {
                var t = tagsSess[ti];
                double ocu = t.u, ocv = t.v; var o = t.e;
                // Strict comparisons: session tags that only share an edge with the enlarged box
                // do not count.
                if (x0 < ocu + o.meiaU && x1 > ocu - o.meiaU && y0 < ocv + o.meiaV && y1 > ocv - o.meiaV)
                    notaSess++;
            }
            // Toque físico pelo índice espacial; sem índice cai na varredura completa.
            int obstFisico = 0;
            if (_obstPhys != null && _obstPhys.Count > 0)
            {
                var cand = PhysNoRetangulo(uC - metUC, vC - metVC, uC + metUC, vC + metVC);
                // A null from the spatial index means no index is available, so the full sweep
                // replaces it; an empty list means nothing is nearby.
                if (cand == null)
                    obstFisico = PontosFisicosDaCabeca(uC, vC, mu, mv, ignorarIds, 1);
                else if (!CUSTO_LEADER_ACESSORIO)
                {
                    // Caminho anterior: peso fixo por obstáculo tocado.
                    int obstFisicoAntigo = 0;
                    for (int k = 0; k < cand.Count; k++)
                    {
                        var f = _obstPhys[cand[k]];
                        if (ignorarIds != null && ignorarIds.Contains(f.id)) continue;
                        if (!TestaColisao(uC, vC, metUC, metVC, f)) continue;
                        obstFisicoAntigo++;
                    }
                    // Old path: every touched obstacle weighs the same whatever its type.
                    obstFisico = obstFisicoAntigo * PesoFisicoDoCaminhoAntigo(1);
                }
                else
                {
                    for (int k = 0; k < cand.Count; k++)
                    {
                        var f = _obstPhys[cand[k]];
                        if (ignorarIds != null && ignorarIds.Contains(f.id)) continue;
                        if (!TestaColisao(uC, vC, metUC, metVC, f)) continue;
                        obstFisico += PesoDoObstaculo(f.tipo);
                        _telCabecaFisico++;
                    }
                }
            }
            // Session tag touches are weighted by PENALIDADE_ANNOT, while annotation and physical
            // weights arrive already weighted.
            int cor = notaTodos + notaSess * PENALIDADE_ANNOT + obstFisico;
            if (ForaDaVista(uC, vC, mu, mv))
                cor += PESO_FORA_VISTA;
            // Diagnostic only: the full sweep runs on every call and the score returned is still
            // the indexed one.
            if (CONFERIR_NOTA_ACESSORIO)
            {
                int cheia = ScorePosCabeca(uC, vC, mu, mv, tagsSess, ignorarIds);
                if (cheia != cor)
                    LogDivergenciaNotaAcessorio(uC, vC, cor, cheia);
            }
            return cor;
        }


        /// <summary>
        /// Pontos de toque do leader no acessório: centro de conexão, ponto da
        /// caixa mais próximo da tag e os meios das quatro bordas. Com a geometria
        /// real ligada, os toques saem da silhueta.
        /// </summary>
        private List<(double u, double v, XYZ ponta)> PontosDeToqueAcessorio(AlvoEntry e, double uTag, double vTag)
        {
            // Em fase paralela cada thread usa a propria lista; na serial, a compartilhada.
            var destino = _faseParalelaAcessorio
                ? (_tsToquesAcessorio ?? (_tsToquesAcessorio = new System.Collections.Generic.List<(double u, double v, XYZ ponta)>()))
                : _toquesAcessorio;
            // The list returned is reused on the next call and gets cleared, so callers must read
            // it before asking for touches again.
            var toq = destino;
            if (!LEADER_LIVRE_ACESSORIO)
            {
                // Desligado: só o centro de conexão.
                toq.Clear();
                toq.Add((e.uConn, e.vConn, null));
                return toq;
            }
            if (TOQUE_GEOM_REAL_ACESSORIO)
            {
                var silh = SilhuetaDaAcessorio(e);
                if (silh != null && silh.Ok && silh.Pontos != null && silh.Pontos.Count > 0)
                {
                    // The silhouette path fills the list itself; whether it clears the list first
                    // is up to MontarToquesDaSilhuetaAcessorio.
                    MontarToquesDaSilhuetaAcessorio(silh, uTag, vTag, toq);
                    return toq;
                }
            }
            toq.Clear();
            double uL = e.uEl - e.raioU, uR = e.uEl + e.raioU, vB = e.vEl - e.raioV, vT = e.vEl + e.raioV;
            // Clamps the tag centre to the element box, which gives the box point closest to the
            // tag.
            double uNear = uTag < uL ? uL : (uTag > uR ? uR : uTag);
            double vNear = vTag < vB ? vB : (vTag > vT ? vT : vTag);

            toq.Add((e.uConn, e.vConn, null));
            toq.Add((uNear, vNear, null));
            toq.Add((e.uEl, vB, null));
            toq.Add((e.uEl, vT, null));
            toq.Add((uL, e.vEl, null));
            toq.Add((uR, e.vEl, null));
            return toq;
        }

        /// <summary>Cotovelo dentro da caixa da tag.</summary>
        private static bool CotoveloDentroDaTag(double cotU, double cotV, double uTag, double vTag, double mu, double mv)
        {
            return Math.Abs(cotU - uTag) < mu && Math.Abs(cotV - vTag) < mv;
        }

        /// <summary>Roteamento com cotovelo e ponta; reto quando os dois coincidem.</summary>
        private static RoteamentoTag MontarRoteamento(double cotU, double cotV, double uFim, double vFim, XYZ pFim = null)
        {
            return new RoteamentoTag
            {
                cotU = cotU, cotV = cotV, uFim = uFim, vFim = vFim,
                pFim = pFim,
                reto = Math.Abs(cotU - uFim) < LEADER_SEG_MIN_FT && Math.Abs(cotV - vFim) < LEADER_SEG_MIN_FT
            };
        }

        /// <summary>
        /// Roteamentos da tag na posição: para cada ponto de toque, cotovelo na
        /// horizontal e na vertical da tag, mais os toques de reta em U e em V.
        /// Cotovelo dentro da caixa da tag não entra.
        /// </summary>
        private void RoteamentosDaPosicaoAcessorio(AlvoEntry e, double u, double v, System.Collections.Generic.List<RoteamentoTag> saida)
        {
            saida.Clear();
            double metUTag = e.meiaU, metVTag = e.meiaV;
            var pts = PontosDeToqueAcessorio(e, u, v);
            for (int i = 0; i < pts.Count; i++)
            {
                double cotU = pts[i].u, cotV = pts[i].v;
                XYZ ponta = pts[i].ponta;
                // The elbow sits on the tag's own horizontal line; a route whose elbow falls
                // inside the tag box is skipped because the leader would start from inside the
                // head.
                if (!CotoveloDentroDaTag(cotU, v, u, v, metUTag, metVTag))
                    AcrescentarRoteamento(saida, MontarRoteamento(cotU, v, cotU, cotV, ponta), e, 0);
                if (!CotoveloDentroDaTag(u, cotV, u, v, metUTag, metVTag))
                    AcrescentarRoteamento(saida, MontarRoteamento(u, cotV, cotU, cotV, ponta), e, 1);
            }

            // Toques de reta (faixa útil do cotovelo em vez do raio cheio).
            double uEsq = e.uEl - e.raioU, uDir = e.uEl + e.raioU;
            // The band may shrink to empty, so the straight touch is added only while the right
            // end is not to the left of the left end.
            FaixaRetaUAcessorio(e, v, ref uEsq, ref uDir);
            if (uDir >= uEsq)
            {
                // The side of the band facing the tag is used, so the straight leader reaches the
                // nearer edge.
                double uFaixa = (u > e.uEl) ? uDir : uEsq;
                double uFim = uFaixa;
                if (TOQUE_MEIO_NA_RETA_ACESSORIO)
                {
                    uFim = EntrarNoCorpoAcessorio(uFaixa, uEsq, uDir);
                }
                    // The snap runs whether or not the middle-touch option is on.
                    uFim = SnapURealNaBandaAcessorio(e, v, uFim, uEsq, uDir);
                if (!CotoveloDentroDaTag(uFaixa, v, u, v, metUTag, metVTag))
                    AcrescentarRoteamento(saida, MontarRoteamento(uFaixa, v, uFim, v), e, 2);
            }
            double vBaixo = e.vEl - e.raioV, vCima = e.vEl + e.raioV;
            FaixaRetaVAcessorio(e, u, ref vBaixo, ref vCima);
            if (vCima >= vBaixo)
            {
                double vFaixa = (v > e.vEl) ? vCima : vBaixo;
                double vFim = vFaixa;
                if (TOQUE_MEIO_NA_RETA_ACESSORIO)
                {
                    vFim = EntrarNoCorpoAcessorio(vFaixa, vBaixo, vCima);
                }
                    vFim = SnapVRealNaBandaAcessorio(e, u, vFim, vBaixo, vCima);
                if (!CotoveloDentroDaTag(u, vFaixa, u, v, metUTag, metVTag))
                    AcrescentarRoteamento(saida, MontarRoteamento(u, vFaixa, u, vFim), e, 3);
            }
        }

        /// <summary>
        /// Acrescenta o roteamento sem repetir outro igual. Com o veto ligado,
        /// descarta a ponta fora da área visível do acessório e conta a rejeição
        /// pela origem do toque.
        /// </summary>
        private void AcrescentarRoteamento(System.Collections.Generic.List<RoteamentoTag> saida, RoteamentoTag r, AlvoEntry e, int origem)
        {
            if (VETO_PONTA_FORA_ACESSORIO)
            {
                Interlocked.Increment(ref _vetoPontaTestadasAcessorio);
                bool coberta = PontaNaAreaVisivelAcessorio(SilhuetaDaAcessorio(e), e, r.uFim, r.vFim, out bool veioPeloBbAcessorio);
                if (veioPeloBbAcessorio) Interlocked.Increment(ref _vetoPontaPeloBbAcessorio);
                if (!coberta)
                {
                    Interlocked.Increment(ref _vetoPontaForaAcessorio);
                    if (veioPeloBbAcessorio) Interlocked.Increment(ref _vetoPontaForaPeloBbAcessorio);
                    // Origin 0 to 3 matches the four route kinds in RoteamentosDaPosicaoAcessorio;
                    // any other origin is not counted by origin.
                    if (origem >= 0 && origem < 4) _vetoPontaPorOrigemAcessorio[origem]++;
                    return;
                }
            }
            // Dedup tolerance is 0.05 mm converted by MmP; if that comes out as zero or negative,
            // the segment minimum is used instead.
            double epsDedup = MmP(0.05);
            if (epsDedup <= 0d)
                epsDedup = LEADER_SEG_MIN_FT;
            for (int i = 0; i < saida.Count; i++)
            {
                var x = saida[i];
                if (Math.Abs(x.cotU - r.cotU) < epsDedup && Math.Abs(x.cotV - r.cotV) < epsDedup
                    && Math.Abs(x.uFim - r.uFim) < epsDedup && Math.Abs(x.vFim - r.vFim) < epsDedup)
                    return;
            }
            saida.Add(r);
        }

        /// <summary>
        /// Nota do leader: anotações e obstáculos físicos que ele cruza e, com o
        /// cruzamento ligado, cabeças e leaders das outras tags do lote.
        /// </summary>
        private int NotaDoLeaderAcessorio(double uC, double vC, RoteamentoTag r,
            HashSet<long> ids,
            List<(double u, double v, AlvoEntry e)> outras, long meuId)
        {
            // With the leader cost off, every route scores zero and the choice rests only on the
            // head score.
            if (!CUSTO_LEADER_ACESSORIO)
                return 0;
            double x0, x1, y0, y1;
            CaixaDoLeader(r, uC, vC, out x0, out y0, out x1, out y1);
            int nota = 0;
            // Anotações pelo índice por AABB.
            var candA = AnnotNoRetangulo(x0, y0, x1, y1);
            if (candA != null)
                for (int k = 0; k < candA.Count; k++)
                {
                    var o = _obstAnnot[candA[k]];
                    if (ids != null && ids.Contains(o.id)) continue;
                    if (!LeaderCruzaObstaculo(r, uC, vC, o)) continue;
                    nota += PesoDoLeaderSobreAnotacaoAcessorio(candA[k]);
                    Interlocked.Increment(ref _telLeaderAnot);
                }
            // Físico pelo índice espacial, com o peso do tipo.
            var candF = PhysNoRetangulo(x0, y0, x1, y1);
            if (candF != null)
            {
                for (int k = 0; k < candF.Count; k++)
                {
                    var f = _obstPhys[candF[k]];
                    if (ids != null && ids.Contains(f.id)) continue;
                    if (!LeaderCruzaObstaculo(r, uC, vC, f)) continue;
                    nota += PesoDoObstaculoLeader(f.tipo);
                    Interlocked.Increment(ref _telLeaderFisico);
                }
            }
            // Cabeça das outras tags do lote e cruzamento entre leaders, os dois
            // desligados reproduzem a nota de antes.
            if (outras != null && CRUZA_LEADER_ACESSORIO)
            {
                for (int k = 0; k < outras.Count; k++)
                {
                    var tg = outras[k];
                    if (tg.e == null)
                        continue;
                    long tgId;
                    // An element whose id cannot be read is skipped, not failed, so one broken tag
                    // does not stop the scoring.
                    try { tgId = tg.e.ElId; }
                    catch { continue; }
                    if (tgId == meuId)
                        continue;
                    var rTg = RoteamentoDaTag(tg.u, tg.v, tg.e);
                    double ox0, ox1, oy0, oy1;
                    CaixaDoLeader(rTg, tg.u, tg.v, out ox0, out oy0, out ox1, out oy1);
                    // A cheap AABB rejection before the segment tests, which are only run on tags
                    // whose leader boxes overlap.
                    if (CaixasDisjuntas(x0, y0, x1, y1, ox0, oy0, ox1, oy1))
                        continue;
                    // Cabeça da outra tag atravessada pelo leader.
                    var boxTag = Detalhamento.ObstaculoRect.FromAABB(tg.u - tg.e.meiaU, tg.v - tg.e.meiaV, tg.u + tg.e.meiaU, tg.v + tg.e.meiaV, tgId);
                    if (LeaderCruzaObstaculo(r, uC, vC, boxTag))
                    {
                        nota += PESO_LEADER_HEAD_ACESSORIO;
                        Interlocked.Increment(ref _telLeaderSobreCabeca);
                    }
                    if (CruzamentoEntreLeaders(r, uC, vC, rTg, tg.u, tg.v))
                    {
                        nota += PESO_CRUZA_LEADER_ACESSORIO;
                        Interlocked.Increment(ref _telCruzaLeader);
                    }
                }
            }
            return nota;
        }

        /// <summary>
        /// Diz se o leader do candidato cruza o leader de alguma outra tag do lote.
        /// </summary>
        private bool RoteamentoCruzaLeaderDoLote(double uC, double vC, RoteamentoTag r,
            System.Collections.Generic.List<(double u, double v, AlvoEntry e)> outras, long meuId)
        {
            if (outras == null)
                return false;
            double x0, x1, y0, y1;
            CaixaDoLeader(r, uC, vC, out x0, out y0, out x1, out y1);
            for (int k = 0; k < outras.Count; k++)
            {
                var tg = outras[k];
                if (tg.e == null) continue;
                long tgId;
                try { tgId = tg.e.ElId; }
                catch { continue; }
                if (tgId == meuId) continue;
                var rTg = RoteamentoDaTag(tg.u, tg.v, tg.e);
                double ox0, ox1, oy0, oy1;
                CaixaDoLeader(rTg, tg.u, tg.v, out ox0, out oy0, out ox1, out oy1);
                if (CaixasDisjuntas(x0, y0, x1, y1, ox0, oy0, ox1, oy1))
                    continue;
                if (CruzamentoEntreLeaders(r, uC, vC, rTg, tg.u, tg.v))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Faixa de 5 mm do comprimento de leader, usada no desempate do leque.
        /// </summary>
        private static int FaixaLeaderAcessorio(double mm)
        {
            // Floor of length over 5, so 0 to 4.99 mm share band 0 and 5 mm starts band 1; small
            // length differences then fall to density in the order.
            return (int)System.Math.Floor(mm / 5.0);
        }

        /// <summary>
        /// Bin de 0,1 mm do comprimento de leader, usado no corte por posição.
        /// </summary>
        private static double BinLeaderAcessorio(double mm)
        {
            // Rounds to the nearest multiple of LEADER_BIN_MM_ACESSORIO, so 12.34 mm with 0.1 mm
            // bins becomes 12.3.
            return System.Math.Round(mm / LEADER_BIN_MM_ACESSORIO) * LEADER_BIN_MM_ACESSORIO;
        }

        /// <summary>
        /// Corta, por posição, as possibilidades cujo leader passa do quartil de
        /// corte dos bins distintos de comprimento.
        /// </summary>
        private void CortarComprimentoNaPosicao(System.Collections.Generic.List<PossibilidadeTagAcessorio> daPosicao)
        {
            // With one possibility, or one distinct length, there is nothing to rank and
            // everything is kept.
            if (daPosicao.Count < 2)
                return;
            var bins = new System.Collections.Generic.List<double>();
            for (int i = 0; i < daPosicao.Count; i++)
            {
                double bn = BinLeaderAcessorio(daPosicao[i].leaderMm);
                if (!bins.Contains(bn)) bins.Add(bn);
            }
            if (bins.Count < 2)
                return;
            bins.Sort();
            double teto = QuartilDeCorteAcessorio(bins);
            int antes = daPosicao.Count;
            daPosicao.RemoveAll(p => BinLeaderAcessorio(p.leaderMm) > teto + LEADER_SEG_MIN_FT);
            _telVarreRamTruncadas += antes - daPosicao.Count;
        }

        /// <summary>
        /// Ordem do leque: nota com régua, faixa de leader, densidade, distância
        /// e, por fim, o rótulo.
        /// </summary>
        private static void OrdenarLequeAcessorio(System.Collections.Generic.List<PossibilidadeTagAcessorio> leque)
        {
            leque.Sort((a, b) =>
            {
                // Score first; length band, density, distance and label only break ties, and the
                // ordinal label comparison gives a fixed order when all else is equal.
                int z = NotaComReguaAcessorio(a).CompareTo(NotaComReguaAcessorio(b));
                if (z != 0) return z;
                z = FaixaLeaderAcessorio(a.leaderMm).CompareTo(FaixaLeaderAcessorio(b.leaderMm));
                if (z != 0) return z;
                z = a.densidade.CompareTo(b.densidade);
                if (z != 0) return z;
                z = a.distMm.CompareTo(b.distMm);
                if (z != 0) return z;
                return string.CompareOrdinal(a.rotulo ?? "", b.rotulo ?? "");
            });
        }

        /// <summary>
        /// Escolhe a possibilidade do leque ordenado. Com o cruzamento ligado,
        /// vence a primeira cujo leader não cruza o de outra tag do lote.
        /// </summary>
        private PossibilidadeTagAcessorio EscolherDoLequeAcessorio(
            System.Collections.Generic.List<PossibilidadeTagAcessorio> leque, AlvoEntry e,
            System.Collections.Generic.List<(double u, double v, AlvoEntry e)> outras, long meuId,
            out bool cruzouAssimMesmo)
        {
            cruzouAssimMesmo = false;
            // An empty fan gives null, and callers must handle that.
            if (leque.Count == 0)
                return null;
            if (CRUZA_LEADER_ACESSORIO)
            {
                // Se todas cruzam, fica a primeira do leque.
                for (int k = 0; k < leque.Count; k++)
                {
                    var p = leque[k];
                    if (RoteamentoCruzaLeaderDoLote(p.u, p.v, p.rot, outras, meuId))
                    {
                        _telVarreAnuladasCruz++;
                        continue;
                    }
                    return p;
                }
                // Every option crossed another leader, so the top-ranked one is returned and the
                // flag reports the crossing to the caller.
                cruzouAssimMesmo = true;
            }
            return leque[0];
        }
    }
}
