/*
 * Loads the incremental tube negotiation settings and, when the processing level is below
 * POLUICAO_TUBO_PADRAO, rescales their effective caps. It also keeps per-column inheritance state
 * between negotiation passes. Each candidate gets an idNego equal to its position in its column's
 * leque. A caller snapshots those ids before reordering a leque and compares them afterwards, and
 * any change bumps that column's version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;

namespace DetalharTubos
{
    public partial class Detalhamento
    {
        /// <summary>
        /// Le as flags da negociacao incremental de tubos na configuracao:
        /// 'tubo_negociacao_incremental', 'tubo_negociacao_heranca' e
        /// 'tubo_negociacao_semente_herdada' (padrao Verdade), alem da extensao
        /// pos-livre e do teto de memoria; por fim aplica o nivel de processamento.
        /// </summary>
        private void CarregarFlagsDaNegociacaoIncrementalTubo()
        {
            NEGO_INCREMENTAL_TUBO = LerBoolCfgTubo("tubo_negociacao_incremental", true);
            CarregarFlagsD089Tubo();
            NEGO_HERANCA_TUBO = LerBoolCfgTubo("tubo_negociacao_heranca", true);
            NEGO_SEMENTE_HERDADA_TUBO = LerBoolCfgTubo("tubo_negociacao_semente_herdada", true);
            // The value is clamped to 1..50000, and to 10,000..100,000,000 on the next line, so a
            // bad or extreme config entry cannot disable or overflow these limits.
            NEGO_EXTENSAO_POS_LIVRE_TUBO = ClampITubo(LerIntCfgTubo("tubo_negociacao_extensao_pos_livre", POLUICAO_TUBO_PADRAO), 1, 50000);
            NEGO_MEMO_MAX_TUBO = ClampITubo(LerIntCfgTubo("tubo_negociacao_memo_max", 8000000), 10000, 100000000);
            CarregarFlagsParaleloTubo();
            // This runs last so that the extension read above is already clamped when it is passed
            // through PassoPosLivre.
            AplicarNivelNaNegociacaoTubo();
        }

        // Reduz os tetos efetivos da negociacao conforme o nivel de processamento
        // atual e monta a linha de log com os valores resultantes.
        private void AplicarNivelNaNegociacaoTubo()
        {
            // The log line is cleared first and stays null on either early return, which leaves
            // every cap as loaded.
            _nivelNegoLinhaTubo = null;
            int nivel = Artemis.BackEnd.Detalhamento.NivelProcessamento.Atual;
            if (nivel >= POLUICAO_TUBO_PADRAO)
                return;
            double fator = Artemis.BackEnd.Detalhamento.NivelProcessamento.T(nivel);
            if (fator <= 0d)
                return;
            NEGO_ORCAMENTO_TUBO = Artemis.BackEnd.Detalhamento.NivelProcessamento.EscalarGeo(NEGO_ORCAMENTO_TUBO, 500000, fator);
            NEGO_ORC_PARES_TUBO = Artemis.BackEnd.Detalhamento.NivelProcessamento.EscalarGeo(NEGO_ORC_PARES_TUBO, 1000000, fator);
            NEGO_MS_TETO_ABS_TUBO = Artemis.BackEnd.Detalhamento.NivelProcessamento.EscalarGeo(NEGO_MS_TETO_ABS_TUBO, 4000, fator);
            // The cluster time limit is kept no higher than the rescaled absolute limit.
            if (NEGO_MS_CLUSTER_TUBO > NEGO_MS_TETO_ABS_TUBO)
                NEGO_MS_CLUSTER_TUBO = NEGO_MS_TETO_ABS_TUBO;
            NEGO_JANELA_TUBO = Artemis.BackEnd.Detalhamento.NivelProcessamento.EscalarGeo(NEGO_JANELA_TUBO, 10, fator);
            NEGO_PASSO_POS_LIVRE_TUBO = Artemis.BackEnd.Detalhamento.NivelProcessamento.PassoPosLivre(NEGO_PASSO_POS_LIVRE_TUBO, nivel);
            NEGO_EXTENSAO_POS_LIVRE_TUBO = Artemis.BackEnd.Detalhamento.NivelProcessamento.PassoPosLivre(NEGO_EXTENSAO_POS_LIVRE_TUBO, nivel);
            NEGO_TETO_RODADAS_TUBO = Artemis.BackEnd.Detalhamento.NivelProcessamento.Rodadas(nivel);
            int vista = Artemis.BackEnd.Detalhamento.NivelProcessamento.MsVistaNegociacao(nivel);
            if (vista > 0)
                NEGO_MS_VISTA_TUBO = NEGO_MS_VISTA_TUBO > 0 ? Math.Min(NEGO_MS_VISTA_TUBO, vista) : vista;
            _nivelNegoLinhaTubo = FormattableString.Invariant($"  [NIVEL-NEGOCIA-TUBO] {Artemis.BackEnd.Detalhamento.NivelProcessamento.Descrever(nivel)} - efetivos: nos {NEGO_ORCAMENTO_TUBO:N0} pares {NEGO_ORC_PARES_TUBO:N0} | ms cluster {NEGO_MS_CLUSTER_TUBO} (abs {NEGO_MS_TETO_ABS_TUBO}) | janela {NEGO_JANELA_TUBO} extensao {NEGO_EXTENSAO_POS_LIVRE_TUBO} | rodadas {NEGO_TETO_RODADAS_TUBO} | ms vista {(NEGO_MS_VISTA_TUBO <= 0 ? "SEM teto" : NEGO_MS_VISTA_TUBO + " ms")}");
        }

        /// <summary>
        /// Ids restart at 0 in each column, so they are unique only within one leque. They record
        /// the order at the moment this is called.
        /// </summary>
        private static void AtribuirIdsNegoTubo(List<EscolhaTuboNego> cols)
        {
            for (int c = 0; c < cols.Count; c++)
            {
                List<PossibilidadeTagTubo> leque = cols[c].leque;
                for (int k = 0; k < leque.Count; k++)
                    leque[k].idNego = k;
            }
        }

        /// <summary>
        /// Builds one slot per column. Tamanho holds the leque size at creation, Versao starts at
        /// zero and ConjuntoDe starts at -1. CelulasMax never falls below _rigMemoPisoTubo.
        /// </summary>
        private HerancaNegociacaoTubo NovaHerancaNegociacaoTubo(List<EscolhaTuboNego> cols, bool persistente)
        {
            int nCols = cols.Count;
            HerancaNegociacaoTubo h = new HerancaNegociacaoTubo
            {
                Persistente = persistente,
                N = nCols,
                Tamanho = new int[nCols],
                Versao = new int[nCols],
                ConjuntoDe = new int[nCols],
                CelulasMax = Math.Max(_rigMemoPisoTubo, NEGO_MEMO_MAX_TUBO)
            };
            for (int c = 0; c < nCols; c++)
            {
                h.Tamanho[c] = cols[c].leque.Count;
                h.ConjuntoDe[c] = -1;
            }
            return h;
        }

        /// <summary>
        /// Returns null when no inheritance state exists. MarcarOrdemMudouSeMudouTubo then does
        /// nothing with that snapshot.
        /// </summary>
        private int[] OrdemDeIdsNegoTubo(List<PossibilidadeTagTubo> leque)
        {
            if (_herancaNegoTubo == null || leque == null)
                return null;
            int[] o = new int[leque.Count];
            for (int k = 0; k < o.Length; k++)
                o[k] = leque[k].idNego;
            return o;
        }

        private void MarcarOrdemMudouSeMudouTubo(int ci, int[] antes, List<PossibilidadeTagTubo> leque)
        {
            HerancaNegociacaoTubo h = _herancaNegoTubo;
            // A missing state, a missing snapshot or a column index outside 0..N-1 is ignored, not
            // treated as an error.
            if (h == null || antes == null || ci < 0 || ci >= h.N)
                return;
            // Orders count as equal only with the same length and the same idNego at every
            // position. For example, [0,1,2] against [1,0,2] differs at position 0.
            bool igual = antes.Length == leque.Count;
            for (int k = 0; igual && k < antes.Length; k++)
                igual = antes[k] == leque[k].idNego;
            if (igual)
                return;
            // Both the column's own version and the overall reorder counter grow by one for each
            // detected change.
            h.Versao[ci]++;
            h.Reordenacoes++;
        }

        /// <summary>
        /// Passes false for the core's last flag and forwards its result and out values unchanged.
        /// </summary>
        private int ResolverClusterIncrementalTubo(List<EscolhaTuboNego> cols, List<int> comp, int[] idx, ref long paresTestados, long msRestanteVista, out bool terminal, out bool esgotado)
        {
            return ResolverClusterIncrementalTuboNucleo(cols, comp, idx, ref paresTestados, msRestanteVista, out terminal, out esgotado, false);
        }
    }
}
