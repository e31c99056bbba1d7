/*
 * Chooses and refines, for a piece, the point where it meets its connector, and builds text
 * summaries of the counters this process fills. EscolherConectorDaPeca gets the piece's connector
 * classification from ConectoresClassificadosDaPeca. That classification is built once per piece
 * id by ClassificarConectoresDaPeca from the view's connector caches and visible-id sets. It then
 * keeps the best tier and returns the connector nearest the piece node. RefinarNoConectorPeca then
 * moves that point onto the nearest ring of silhouette points. All of these read the clamped
 * settings that the two Carregar methods last stored, and they add to counters that the Resumo
 * methods format.
 */
using System;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Formats one log line of silhouette statistics for pieces. Every average or percentage is
        /// guarded so that a zero denominator prints 0 instead of dividing by zero.
        /// </summary>
        string ResumoSilhuetaPeca()
        {
            // Sums the four fallback causes, so the printed fallback total always equals the sum
            // of the four breakdown figures printed beside it.
            int fallback = _silhFbSemGeomPeca + _silhFbPoucosPontosPeca
                         + _silhFbErroPeca + _silhFbSemInversaPeca;
            // Converts Stopwatch ticks to milliseconds using the timer frequency. For example,
            // 25,000,000 ticks at a frequency of 10,000,000 gives 2500 ms.
            double ms = _silhTessTicksPeca * 1000.0
                      / System.Diagnostics.Stopwatch.Frequency;
            // Counts straight-band attempts as applied plus rejected, which is the denominator of
            // the percentage used. For example, 30 applied and 10 rejected prints 75%.
            long retaTotal = _silhRetaAplicadaPeca + _silhRetaRejeitadaTolPeca;
            // There are 27 arguments, numbered 0 to 26. Placeholder {21} sits early in the text
            // but takes the 22nd argument, _silhMedidasPobresPeca. Only the density fragment is
            // formatted with the invariant culture; the rest follows the current culture.
            return string.Format(
                "  [SILH-PECA] silhueta real ({0}): {1} peca(s) MEDIDA(s) ({21} com "
              + "POUCOS pontos) x {2} FALLBACK-BB (sem-geometria {3}, poucos-pontos {4}, "
              + "erro {5}, caixa-sem-inversa {6}) | media {7:F0} ponto(s)/peca retidos "
              + "(teto {8}) | cortados: {9} pela section box + {10} pelo crop da vista "
              + "| tesselagem total (inclui get_Geometry) {11:F0} ms | FAIXA RETA: "
              + "{12} aplicada(s) x {13} rejeitada(s) pela tolerancia ({14:F0}% "
              + "aproveitada), {15} ponta(s) levada(s) a ponto REAL, {16} sem ponto real "
              + "na banda | banda: {17} consulta(s), media {18:F2} passo(s) (1,00 = bin "
              + "cheio, O(1)) | {19} slot(s) de cobertura vazios | {20} reta(s) sem corpo "
              + "para entrar | DENSIFICACAO {22}: {23} aresta(s) subdividida(s), {24} "
              + "ponto(s) novo(s) SOBREVIVERAM as peneiras ({25:F1}/peca), {26} aresta(s) "
              + "batendo no teto de " + SILH_DENS_MAX_POR_ARESTA_PECA.ToString()
              + " — cfg peca_toque_geometria_real, peca_silhueta_densificar_mm",
                TOQUE_GEOM_REAL_PECA ? "LIGADA" : "DESLIGADA",
                _silhMedidasPeca, fallback,
                _silhFbSemGeomPeca, _silhFbPoucosPontosPeca, _silhFbErroPeca,
                _silhFbSemInversaPeca,
                _silhMedidasPeca > 0
                    ? (double)_silhPontosRetidosPeca / _silhMedidasPeca : 0.0,
                TOQUE_MAX_PONTOS_PECA,
                _silhPontosCortadosPeca, _silhPontosForaCropPeca, ms,
                _silhRetaAplicadaPeca, _silhRetaRejeitadaTolPeca,
                retaTotal > 0 ? 100.0 * _silhRetaAplicadaPeca / retaTotal : 0.0,
                _silhRetaSnapPeca, _silhRetaSemPontoRealPeca,
                _silhBandaConsultasPeca,
                _silhBandaConsultasPeca > 0
                    ? (double)_silhBandaPassosPeca / _silhBandaConsultasPeca : 0.0,
                _silhCoberturaDescartadosPeca, _silhMeioSemCorpoPeca,
                _silhMedidasPobresPeca,
                SILHUETA_DENSIFICAR_MM_PECA > 0
                    ? string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "a {0:F2}mm de folha", SILHUETA_DENSIFICAR_MM_PECA)
                    : "DESLIGADA",
                _silhDensArestasPeca, _silhDensPontosPeca,
                _silhMedidasPeca > 0
                    ? (double)_silhDensPontosPeca / _silhMedidasPeca : 0.0,
                _silhDensTetoPeca);
        }

        /// <summary>
        /// Reports how many measured pieces had subcomponents. It returns a fixed text when the
        /// option is off or when nothing was measured.
        /// </summary>
        string ResumoSilhuetaSubPeca()
        {
            if (!SILHUETA_SUBCOMP_PECA)
            {
                return "  [SILH-SUB] DESLIGADO (cfg peca_silhueta_subcomponentes=false)"
                     + " — a silhueta mede SO o hospedeiro; familia aninhada fica de fora.";
            }
            // Once this early return is taken, the Math.Max guard below never sees zero. For
            // example, 3 of 12 pieces with subcomponents prints 25%.
            if (_silhMedidasPeca == 0)
                return "  [SILH-SUB] LIGADO, 0 silhueta(s) medida(s) nesta vista.";
            return string.Format(
                "  [SILH-SUB] {0} de {1} peca(s) medidas TEM sub-componente ({2:F0}%)"
              + " | {3} sub-componente(s) tesselado(s) (media {4:F1} por peca)"
              + " | {5:N0} ponto(s) BRUTOS que SO existem por causa deles (contados"
              + " ANTES do teto de amostragem de {6}, entao NAO sao comparaveis com a"
              + " media de retidos acima)"
              + " | {7} filho(s) descartado(s) por NAO estarem visiveis na vista"
              + " — cfg peca_silhueta_subcomponentes",
                _silhSubPecas, _silhMedidasPeca,
                100.0 * _silhSubPecas / Math.Max(1, _silhMedidasPeca),
                _silhSubComponentes,
                _silhSubPecas > 0 ? (double)_silhSubComponentes / _silhSubPecas : 0.0,
                _silhSubPontos, TOQUE_MAX_PONTOS_PECA, _silhSubInvisiveis);
        }

        // Lê da configuração as flags do alvo do conector, presas aos limites.
        void CarregarFlagsDoAlvoConectorPeca()
        {
            // Each numeric setting is read, and then clamped by Clamp2 to a fixed range. For
            // example, a configured radius of 5 mm becomes 10 mm, and a step of 0.1 mm becomes
            // 0.25 mm.
            ALVO_CONECTOR_PECA =
                LerBoolCfg("peca_alvo_conector", ALVO_CONECTOR_PECA);
            ALVO_CONECTOR_RAIO_MM_PECA = Clamp2(
                Artemis.BackEnd.Detalhamento.CfgLeitura.LerDoubleCfg(
                    "peca_alvo_conector_raio_mm", ALVO_CONECTOR_RAIO_MM_PECA),
                10.0, 1000.0);
            ALVO_CONECTOR_PASSO_MM_PECA = Clamp2(
                Artemis.BackEnd.Detalhamento.CfgLeitura.LerDoubleCfg(
                    "peca_alvo_conector_passo_mm", ALVO_CONECTOR_PASSO_MM_PECA),
                0.25, 20.0);
            ALVO_CONECTOR_TOL_MM_PECA = Clamp2(
                Artemis.BackEnd.Detalhamento.CfgLeitura.LerDoubleCfg(
                    "peca_alvo_conector_tol_mm", ALVO_CONECTOR_TOL_MM_PECA),
                1.0, 500.0);
        }

        /// <summary>
        /// Clamps v to the range [lo, hi]. A NaN input returns lo rather than passing through,
        /// since every comparison with NaN is false.
        /// </summary>
        static double Clamp2(double v, double lo, double hi)
        {
            if (double.IsNaN(v)) return lo;
            return v < lo ? lo : (v > hi ? hi : v);
        }

        // Escolhe o conector da peça: primeiro entre os conectados (Valido);
        // sem eles, entre os alcançáveis (não Invalido); sem estes, entre
        // todos. Vence o mais próximo do nó (uEl, vEl), com desempate por u e
        // depois por v.
        //
        // Enquanto houver QUALQUER utilizável com vizinho visível, utilizável
        // com vizinho OCULTO não compete como alcançável.
        bool EscolherConectorDaPeca(FamilyInstance fi, long fId, double uEl, double vEl,
                                    out XYZ ptConn, out double uConn, out double vConn)
        {
            // The out values are set first, so every false return leaves a null point and zero
            // coordinates.
            ptConn = null; uConn = 0.0; vConn = 0.0;
            MEPModel mep = fi?.MEPModel;
            ConnectorManager cm = mep?.ConnectorManager;
            // Pieces without a ConnectorManager are counted here and never reach the census
            // counters below.
            if (cm == null) { _alvoConnSemMep++; return false; }
            // The list may come from the cache, so it is only read here and never modified.
            List<ConectorClassificado> cons = ConectoresClassificadosDaPeca(fi, fId);
            var lista = new List<(XYZ g, double u, double v, bool conectado, bool alcancavel)>(8);
            // This first pass decides whether any usable connector has a visible neighbour. Only
            // then are usable connectors with a hidden neighbour excluded from the reachable
            // group.
            bool alcancavelVisivel = false;
            for (int i = 0; i < cons.Count; i++)
            {
                if (cons[i].veredito == VereditoConn.Utilizavel && !cons[i].vizinhoOculto)
                    alcancavelVisivel = true;
            }
            for (int i = 0; i < cons.Count; i++)
            {
                ConectorClassificado c = cons[i];
                // A connector is reachable if it is not Invalido, unless the exclusion above
                // applies to it. Valido connectors count as connected.
                lista.Add((c.origem, c.u, c.v, c.veredito == VereditoConn.Valido,
                           c.veredito != VereditoConn.Invalido && (!alcancavelVisivel || !c.vizinhoOculto || c.veredito != VereditoConn.Utilizavel)));
                // Counts each usable connector with a hidden neighbour that was left out of the
                // reachable group.
                if (alcancavelVisivel && c.vizinhoOculto && c.veredito == VereditoConn.Utilizavel)
                    _alvoConnOcultoPulado++;
            }
            if (lista.Count == 0) { _alvoConnSemConector++; return false; }

            int conectados = 0, alcancaveis = 0;
            for (int k = 0; k < lista.Count; k++)
            {
                if (lista[k].conectado) conectados++;
                if (lista[k].alcancavel) alcancaveis++;
            }
            // Records the piece in one census bucket by its number of Valido connectors: none,
            // one, or two or more.
            if (conectados == 0) _alvoConnQual0++;
            else if (conectados == 1) _alvoConnQual1++;
            else _alvoConnQual2mais++;
            // Tier: 2 = só conectados, 1 = só alcançáveis, 0 = todos.
            int tier = conectados > 0 ? 2 : (alcancaveis > 0 ? 1 : 0);

            int vencedor = -1; double vMin = double.MaxValue;
            // Only the members of the chosen tier compete. In tier 0 every connector competes.
            for (int i = 0; i < lista.Count; i++)
            {
                if (tier == 2 && !lista[i].conectado) continue;
                if (tier == 1 && !lista[i].alcancavel) continue;
                double gu = lista[i].u - uEl, gv = lista[i].v - vEl;
                // Uses the squared distance in (u, v) to the piece node. Since only the order
                // matters, no square root is needed.
                double cand = gu * gu + gv * gv;
                bool melhor = cand < vMin - 1e-12;
                // Ties within 1e-12 go to the lower u, then to the lower v. For example, (1,0) and
                // (0,1) are equally far from the node (0,0), so (0,1) wins on u.
                if (!melhor && Math.Abs(cand - vMin) <= 1e-12 && vencedor >= 0)
                    melhor = lista[i].u < lista[vencedor].u - 1e-12
                          || (Math.Abs(lista[i].u - lista[vencedor].u) <= 1e-12
                              && lista[i].v < lista[vencedor].v - 1e-12);
                if (melhor) { vencedor = i; vMin = cand; }
            }
            if (vencedor < 0) return false;
            ptConn = lista[vencedor].g; uConn = lista[vencedor].u; vConn = lista[vencedor].v;
            return true;
        }

        // ------------------------------------------------------------------
        // Refino por silhueta: entre os pontos da silhueta dentro do raio
        // (ALVO_CONECTOR_RAIO_MM) em torno do conector, fica o do menor anel
        // (distância em passos de ALVO_CONECTOR_PASSO_MM, arredondada para
        // cima); no mesmo anel, desempata por DesempatePeca.
        // ------------------------------------------------------------------
        bool RefinarNoConectorPeca(AlvoEntry e, double uConn, double vConn,
                                   out double uOut, out double vOut, out XYZ pOut)
        {
            // The outputs default to the connector position with no XYZ point, so a false return
            // leaves the caller at the connector.
            uOut = uConn; vOut = vConn; pOut = null;
            SilhuetaPeca sil = SilhuetaDaPeca(e);
            if (sil == null || !sil.Ok || sil.Pontos == null || sil.Pontos.Count == 0)
            { _alvoConnSemSilhueta++; return false; }
            // Both limits go through M2Ft, so the comparisons below use the same units as the
            // silhouette (u, v) coordinates.
            double raio = M2Ft(ALVO_CONECTOR_RAIO_MM_PECA);
            double passo = M2Ft(ALVO_CONECTOR_PASSO_MM_PECA);
            // The negated test also rejects NaN.
            if (!(passo > 0.0) || !(raio > 0.0)) return false;
            int bestDeg = int.MaxValue; int bestIdx = -1; double bestDesempate = double.MaxValue;
            for (int i = 0; i < sil.Pontos.Count; i++)
            {
                double du = sil.Pontos[i].Item1 - uConn, dv = sil.Pontos[i].Item2 - vConn;
                // This is the Euclidean distance in the (u, v) plane. Points beyond the radius are
                // skipped.
                double chebTanque = Math.Sqrt(du * du + dv * dv);
                if (chebTanque > raio) continue;
                // The ring index is the distance divided by the step, rounded up. For example,
                // with a 2 mm step, 3.9 mm gives ring 2 and 4.5 mm gives ring 3. The ring-2 point
                // wins even if it lies farther from the piece node.
                int deg = (int)Math.Ceiling(chebTanque / passo);
                if (deg < bestDeg)
                { bestDeg = deg; bestIdx = i; bestDesempate = DesempatePeca(e, sil, i); }
                else if (deg == bestDeg)
                {
                    double desp = DesempatePeca(e, sil, i);
                    if (desp < bestDesempate) { bestIdx = i; bestDesempate = desp; }
                }
            }
            // A silhouette exists but has no point within the radius.
            if (bestIdx < 0) { _alvoConnSemSuperficie++; return false; }
            uOut = sil.Pontos[bestIdx].Item1; vOut = sil.Pontos[bestIdx].Item2; pOut = sil.Pontos[bestIdx].Item3;
            // The ring sum and maximum feed the average and maximum ring printed by
            // ResumoAlvoConectorPeca.
            _alvoConnRefinados++; _alvoConnAnelSoma += bestDeg; if (bestDeg > _alvoConnAnelMax) _alvoConnAnelMax = bestDeg;
            // Counts refinements where the chosen silhouette point also carries a 3D position.
            if (pOut != null) _alvoConnComXyz++;
            return true;
        }

        // Desempate: quadrado da distância do ponto da silhueta ao nó da peça.
        static double DesempatePeca(AlvoEntry e, SilhuetaPeca sil, int i)
        {
            // Measures from the piece node (uEl, vEl), not from the connector. On an equal ring,
            // the point nearest the node wins.
            double du = sil.Pontos[i].Item1 - e.uEl, dv = sil.Pontos[i].Item2 - e.vEl;
            return du * du + dv * dv;
        }

        /// <summary>
        /// Zeroes exactly the counters that ResumoAlvoConectorPeca prints.
        /// </summary>
        void ResetAlvoConectorPorVistaPeca()
        {
            _alvoConnSemMep = _alvoConnSemConector = 0;
            _alvoConnQual0 = _alvoConnQual1 = _alvoConnQual2mais = 0;
            _alvoConnSemSilhueta = _alvoConnSemSuperficie = 0;
            _alvoConnRefinados = _alvoConnComXyz = 0;
            _alvoConnAnelSoma = 0; _alvoConnAnelMax = 0;
        }

        string ResumoAlvoConectorPeca()
        {
            // This is the sum of the three census buckets, which is the number of pieces that had
            // a ConnectorManager and at least one positioned connector.
            int conectados = _alvoConnQual0 + _alvoConnQual1 + _alvoConnQual2mais;
            // The average ring is multiplied by the step to give the mean distance in millimetres.
            // For example, an average ring of 2.5 with a 2 mm step prints 5 mm.
            double anelMed = (_alvoConnRefinados > 0)
                ? (double)_alvoConnAnelSoma / _alvoConnRefinados : 0.0;
            return string.Format(
                "  [ALVO-CONN] ligado={0} raio={1:0}mm passo={2:0.##}mm tol={3:0}mm"
              + " | censo: qual0={4} qual1={5} qual2+={6} (tot={7}) semMEP={8} semConn={9}"
              + " | varredura: refinados={10} comXYZ={11} semSuperficie={12} semSilhueta={13}"
              + " anel(med={14:0.0} max={15}) = {16:0.#}mm medios",
                ALVO_CONECTOR_PECA, ALVO_CONECTOR_RAIO_MM_PECA, ALVO_CONECTOR_PASSO_MM_PECA,
                ALVO_CONECTOR_TOL_MM_PECA,
                _alvoConnQual0, _alvoConnQual1, _alvoConnQual2mais, conectados,
                _alvoConnSemMep, _alvoConnSemConector,
                _alvoConnRefinados, _alvoConnComXyz, _alvoConnSemSuperficie, _alvoConnSemSilhueta,
                anelMed, _alvoConnAnelMax,
                anelMed * ALVO_CONECTOR_PASSO_MM_PECA);
        }

        /// <summary>
        /// Reads the classifier settings. The virtual radius may be set to 0, which turns off the
        /// virtual search in ClassificarConectoresDaPeca. The cosine is capped at 0.999, so the
        /// alignment cone never narrows to an exact match.
        /// </summary>
        void CarregarFlagsDoClassificadorConectorPeca()
        {
            CONN_DIAG_PECA = LerBoolCfg("peca_conn_diag", CONN_DIAG_PECA);
            CONN_REGRA_PECA = LerBoolCfg("peca_conn_regra", CONN_REGRA_PECA);
            CONN_ILHA_SEP_MM_PECA = Clamp2(Artemis.BackEnd.Detalhamento.CfgLeitura.LerDoubleCfg(
                "peca_conn_ilha_sep_mm", CONN_ILHA_SEP_MM_PECA), 0.1, 200.0);
            CONN_ILHA_MIN_PCT_PECA = Clamp2(Artemis.BackEnd.Detalhamento.CfgLeitura.LerDoubleCfg(
                "peca_conn_ilha_min_pct", CONN_ILHA_MIN_PCT_PECA), 0.0, 50.0);
            CONN_DIST_OUTROS_MM_PECA = Clamp2(Artemis.BackEnd.Detalhamento.CfgLeitura.LerDoubleCfg(
                "peca_conn_dist_outros_mm", CONN_DIST_OUTROS_MM_PECA), 0.0, 500.0);
            CONN_VIRTUAL_RAIO_MM_PECA = Clamp2(Artemis.BackEnd.Detalhamento.CfgLeitura.LerDoubleCfg(
                "peca_conn_virtual_raio_mm", CONN_VIRTUAL_RAIO_MM_PECA), 0.0, 5000.0);
            CONN_VIRTUAL_COS_PECA = Clamp2(Artemis.BackEnd.Detalhamento.CfgLeitura.LerDoubleCfg(
                "peca_conn_virtual_cos", CONN_VIRTUAL_COS_PECA), 0.0, 0.999);
        }

        // Classificação dos conectores da peça, em cache por id da peça.
        List<ConectorClassificado> ConectoresClassificadosDaPeca(FamilyInstance fi, long fId)
        {
            List<ConectorClassificado> hit;
            // On a cache hit the same list instance is returned. The classification counters
            // therefore grow only on the first lookup of each piece id.
            if (_connClsCache.TryGetValue(fId, out hit)) return hit;
            List<ConectorClassificado> cons = ClassificarConectoresDaPeca(fi, fId);
            _connClsCache[fId] = cons;
            return cons;
        }

        // Ids da família da peça; sem instância, só o próprio id.
        HashSet<long> IdsDaFamiliaPeca(FamilyInstance fi, long fId)
        {
            // If the family has more than one id, the caller counts the piece as having
            // subcomponents. Every neighbour search skips these ids.
            if (fi != null)
                return Artemis.BackEnd.Detalhamento.LigacoesDaPeca.IdsDaFamilia(_doc, fi);
            return new HashSet<long> { fId };
        }

        // Enumera os conectores da peça e, para cada um, apura: vizinho ligado
        // (oculto ou visível na vista), vizinho mais próximo no cache da vista
        // (fora da própria família), conector virtual à frente e distância
        // aos demais conectores da peça. Por fim dá o veredito de cada um.
        private List<ConectorClassificado> ClassificarConectoresDaPeca(
            FamilyInstance fi, long fId)
        {
            var lista = new List<ConectorClassificado>(4);
            MEPModel mep = fi?.MEPModel;
            if (mep?.ConnectorManager == null) return lista;

            HashSet<long> idsFamilia = IdsDaFamiliaPeca(fi, fId);
            if (idsFamilia.Count > 1) _connFamComSub++;
            // Squares the tolerance once, so that it can be compared directly with squared
            // distances below.
            double tolFt = M2Ft(ALVO_CONECTOR_TOL_MM_PECA)
                         * M2Ft(ALVO_CONECTOR_TOL_MM_PECA);
            double virtualFt = M2Ft(CONN_VIRTUAL_RAIO_MM_PECA);
            double virtualFt2 = virtualFt * virtualFt;

            var conectores = new List<Connector>(4);
            // If enumeration throws midway, the connectors already collected are kept and
            // classified.
            try
            {
                foreach (Connector c in mep.ConnectorManager.Connectors)
                    conectores.Add(c);
            }
            catch { }

            for (int k = 0; k < conectores.Count; k++)
            {
                Connector c = conectores[k];
                XYZ origem = null;
                try { origem = c.Origin; } catch { }
                // Because skipped connectors still use up a value of k, idx keeps the position in
                // the collected list and may have gaps.
                if (origem == null) continue;  // Conector sem posição fica de fora.
                var conn = new ConectorClassificado
                {
                    idx = k,
                    origem = origem,
                };
                (conn.u, conn.v) = UvDePt(origem);
                try { conn.sistema = c.PipeSystemType.ToString(); }
                catch { conn.sistema = "?"; }
                try { conn.conectadoApi = c.IsConnected; } catch { conn.conectadoApi = false; }
                if (conn.conectadoApi)
                {
                    try
                    {
                        bool vizHasFisico = false, vizFisicoVisivel = false;
                        // A neighbour counts only if it is a connector owned by an element outside
                        // this family and is not an MEPSystem. The loop stops at the first
                        // neighbour found in either visible-id set.
                        foreach (object o in c.AllRefs)
                        {
                            Connector alvo = o as Connector;
                            Element elemVizinho = alvo?.Owner;
                            if (elemVizinho == null || elemVizinho is MEPSystem) continue;
                            long vid = Autodesk.Revit.DB.ElementIdCompat.ValorId(elemVizinho.Id);
                            if (idsFamilia.Contains(vid)) continue;  // a própria família
                            vizHasFisico = true;
                            if (_idsFisicosVisiveis.Contains(vid) || _idsFlexVisiveis.Contains(vid))
                            { vizFisicoVisivel = true; break; }
                        }
                        // Hidden means at least one physical neighbour exists but none is visible.
                        // With no physical neighbour, both flags stay false.
                        conn.vizinhoOculto = vizHasFisico && !vizFisicoVisivel;
                        conn.ligadoVisivel = vizHasFisico && vizFisicoVisivel;
                    }
                    catch { conn.vizinhoOculto = false; }
                }

                // Vizinho físico se houver: conector mais próximo no cache da vista.
                conn.vizinhoId = -1; conn.vizinhoDistMm = double.MaxValue;
                // While searching, vizinhoDistMm holds the squared 3D distance. It is replaced by
                // the real distance after the loop.
                for (int i = 0; i < _connCache.Count; i++)
                {
                    (XYZ c2, long id2) = _connCache[i];
                    // _connAutoQualif counts every skipped cache entry, not every piece.
                    if (idsFamilia.Contains(id2)) { _connAutoQualif++; continue; }  // a própria peça (e sub-membros)
                    double dx = origem.X - c2.X, dy = origem.Y - c2.Y, dz = origem.Z - c2.Z;
                    double d = dx * dx + dy * dy + dz * dz;
                    if (d < conn.vizinhoDistMm) { conn.vizinhoDistMm = d; conn.vizinhoId = id2; }
                }
                if (conn.vizinhoId >= 0)
                {
                    // The neighbour is visible when it lies within the tolerance, comparing the
                    // squared distance with the squared tolerance.
                    conn.vizinhoVisivel = conn.vizinhoDistMm <= tolFt;
                    conn.vizinhoDistMm = Ft2Mm(Math.Sqrt(conn.vizinhoDistMm));
                }
                else conn.vizinhoDistMm = -1.0;

                // Virtual: conector de outro elemento à frente deste, no sentido
                // do eixo, e com eixo oposto ao dele.
                conn.virtualId = -1; conn.virtualDistMm = -1.0;
                // The virtual search runs only when no neighbour is within tolerance and the
                // virtual radius is positive.
                if (!conn.vizinhoVisivel && virtualFt > 0.0)
                {
                    XYZ axis = null;
                    try { axis = c.CoordinateSystem?.BasisZ; } catch { }
                    if (axis != null)
                    {
                        double melhorV = double.MaxValue;
                        for (int i = 0; i < _connCacheEx.Count; i++)
                        {
                            var v = _connCacheEx[i];
                            if (idsFamilia.Contains(v.Item4)) { _connAutoQualif++; continue; }
                            // Skips entries whose Item3 flag is set or which have no axis.
                            if (v.Item3 || v.Item2 == null) continue;
                            double dx = v.Item1.X - origem.X, dy = v.Item1.Y - origem.Y, dz = v.Item1.Z - origem.Z;
                            double d2 = dx * dx + dy * dy + dz * dz;
                            // Keeps candidates within the radius. A candidate at exactly the same
                            // point is excluded, which also prevents division by zero below.
                            if (d2 > virtualFt2 || d2 <= 0.0) continue;
                            // The candidate axis must point against this one. For example, with a
                            // cosine of 0.9, the dot product of the two axes must be at most -0.9.
                            if (axis.X * v.Item2.X + axis.Y * v.Item2.Y + axis.Z * v.Item2.Z > -CONN_VIRTUAL_COS_PECA) continue;
                            double sep = Math.Sqrt(d2);
                            // The direction to the candidate must lie within the cone around this
                            // connector's axis. This means the candidate is ahead of the
                            // connector, not behind it.
                            if ((dx * axis.X + dy * axis.Y + dz * axis.Z) / sep < CONN_VIRTUAL_COS_PECA) continue;
                            if (d2 < melhorV) { melhorV = d2; conn.virtualId = v.Item4; }
                        }
                        if (conn.virtualId >= 0)
                        {
                            conn.virtualVisivel = true;
                            conn.virtualDistMm = Ft2Mm(Math.Sqrt(melhorV));
                            _connVirtuaisAchados++;
                        }
                    }
                }

                lista.Add(conn);
            }

            // Distância ao conector mais próximo da mesma peça.
            for (int i = 0; i < lista.Count; i++)
            {
                double best = double.MaxValue;
                for (int j = 0; j < lista.Count; j++)
                {
                    if (j == i) continue;
                    double du = lista[i].u - lista[j].u, dv = lista[i].v - lista[j].v;
                    double d2 = du * du + dv * dv;
                    if (d2 < best) best = d2;
                }
                lista[i].distOutrosMm = best < double.MaxValue
                    ? Ft2Mm(Math.Sqrt(best)) / _escala : -1.0;
            }

            // Veredito: visível (vizinho, virtual ou ligado visível) e sem
            // vizinho oculto = Valido; longe demais dos outros = Invalido;
            // senão Utilizavel.
            for (int i = 0; i < lista.Count; i++)
            {
                ConectorClassificado cc = lista[i];
                // Being linked to a visible neighbour makes a connector Valido only when
                // LIGADO_VISIVEL_VALIDO_PECA is set. A hidden neighbour always blocks Valido.
                if ((cc.vizinhoVisivel || cc.virtualVisivel
                     || (cc.ligadoVisivel && LIGADO_VISIVEL_VALIDO_PECA))
                    && !cc.vizinhoOculto)
                {
                    cc.veredito = VereditoConn.Valido;
                    _connVeredValido++;
                    continue;
                }
                // A distance of -1, as with a single connector, can never lead to Invalido. With
                // the limit set to 0, any separation above zero makes a non-valid connector
                // Invalido.
                if (cc.distOutrosMm >= 0.0 && cc.distOutrosMm > CONN_DIST_OUTROS_MM_PECA)
                {
                    cc.veredito = VereditoConn.Invalido;
                    _connVeredInvalido++;
                }
                else
                {
                    cc.veredito = VereditoConn.Utilizavel;
                    _connVeredUtilizavel++;
                }
            }

            return lista;
        }
    }
}
