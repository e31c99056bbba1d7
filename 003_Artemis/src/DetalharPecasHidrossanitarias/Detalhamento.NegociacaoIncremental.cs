/*
 * Loads and level-tunes the settings for incremental piece negotiation, builds a one-line summary
 * of the piece-level filtering counters, and tracks the identity and ordering of each column's
 * option list for inherited negotiation state. Config loading reads and clamps values, then
 * applies the processing level last so that it scales the values config has already set. Option
 * ids are position indexes written by AtribuirIdsNegoPeca. OrdemDeIdsNegoPeca snapshots those ids
 * before a reordering, and MarcarOrdemMudouSeMudouPeca compares the reordered list against that
 * snapshot to bump the column's version.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

 namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento
    {
        private string ResumoNivelPeca()
        {
            // Invariant culture keeps decimals written with a dot in the log. Placeholder {3} is
            // used twice, so the fixed 1.0 mm appears both as the default grade and as the rescue
            // grade.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            return string.Format(inv,
                "  [NIVEL-PECA] nivel {0} % ({1}) | grade {2:0.0} mm (padrao {3:0.0}) | teto de posicoes {4} | percentil p{5:0.00} | corte DURO de nota (>= {6}) barrou {7} posicao(oes) em {8} peca(s) | Tukey tirou {9}, quartil tirou {10} | resgate a {3:0.0} mm: {11} peca(s) salva(s), {12} sem salvar | ALARME de nota: {13} peca(s) (ids {14})",
                _nivelAplicadoPeca,
                NIVEL_NO_MOTOR_PECA ? "o nivel manda neste motor" : "cfg peca_nivel_no_motor=false",
                _nivelGradeMmPeca, 1.0,
                _nivelTetoPosPeca, _nivelPercentilPeca,
                TETO_NOTA_DURO_PECA, _tetoNotaBarradasPeca, _tetoNotaElementosPeca,
                _corteTukeyNotaPeca, _corteQuartilNotaPeca,
                _nivelResgatesFinoPeca, _nivelResgatesFalhosPeca,
                _tetoNotaAlarmesPeca, IdsAlarmeNotaPeca());
        }

        private string IdsAlarmeNotaPeca()
        {
            // An empty list prints "nenhum" rather than an empty string.
            if (_idsAlarmeNotaPeca.Count == 0) return "nenhum";
            var sb = new System.Text.StringBuilder();
            // At most 12 ids are printed; with 15 ids, the first 12 are joined by commas and
            // ",..." is appended.
            for (int i = 0; i < _idsAlarmeNotaPeca.Count && i < 12; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(_idsAlarmeNotaPeca[i]);
            }
            if (_idsAlarmeNotaPeca.Count > 12) sb.Append(",...");
            return sb.ToString();
        }

        private void CarregarFlagsDaNegociacaoIncrementalPeca()
        {
            NEGO_INCREMENTAL_PECA = LerBoolCfg("peca_negociacao_incremental", NEGO_INCREMENTAL_PECA);
            CarregarFlagsD089Peca();
            NEGO_HERANCA_PECA = LerBoolCfg("peca_negociacao_heranca", NEGO_HERANCA_PECA);
            NEGO_SEMENTE_HERDADA_PECA = LerBoolCfg(
                "peca_negociacao_semente_herdada", NEGO_SEMENTE_HERDADA_PECA);
            // The configured extension is forced into the range 1 to PESO_FORA_VISTA.
            NEGO_EXTENSAO_POS_LIVRE_PECA = ClampInt(
                LerIntCfg("peca_negociacao_extensao_pos_livre", NEGO_EXTENSAO_POS_LIVRE_PECA),
                1, PESO_FORA_VISTA);
            NEGO_MEMO_MAX_PECA = ClampInt(
                LerIntCfg("peca_negociacao_memo_max", NEGO_MEMO_MAX_PECA),
                PENALIDADE_ANNOT, 100_000_000);
            CarregarFlagsParaleloPeca();
            // This runs after every read so that level scaling acts on the final configured
            // values, not on defaults that config would overwrite.
            AplicarNivelNaNegociacaoPeca();
        }

        private void AplicarNivelNaNegociacaoPeca()
        {
            var nivel = Artemis.BackEnd.Detalhamento.NivelProcessamento.Atual;
            // At or above the default density, or with a non-positive factor, all negotiation
            // limits stay exactly as configured.
            if (nivel >= DENSIDADE_PECA_PADRAO) return;
            var t = Artemis.BackEnd.Detalhamento.NivelProcessamento.T(nivel);
            if (t <= 0) return;

            NEGO_ORCAMENTO_PECA = Artemis.BackEnd.Detalhamento.NivelProcessamento
                .EscalarGeo(NEGO_ORCAMENTO_PECA, 500_000, t);
            NEGO_ORC_PARES_PECA = Artemis.BackEnd.Detalhamento.NivelProcessamento
                .EscalarGeo(NEGO_ORC_PARES_PECA, 1_000_000, t);
            NEGO_MS_TETO_ABS_PECA = Artemis.BackEnd.Detalhamento.NivelProcessamento
                .EscalarGeo(NEGO_MS_TETO_ABS_PECA, 4000, t);
            // The cluster time can never exceed the absolute ceiling, so it is cut down when the
            // ceiling shrinks.
            if (NEGO_MS_CLUSTER_PECA > NEGO_MS_TETO_ABS_PECA)
                NEGO_MS_CLUSTER_PECA = NEGO_MS_TETO_ABS_PECA;
            NEGO_JANELA_PECA = Artemis.BackEnd.Detalhamento.NivelProcessamento
                .EscalarGeo(NEGO_JANELA_PECA, PESO_CONFLITO_FISICO, t);
            NEGO_PASSO_POS_LIVRE_PECA = Artemis.BackEnd.Detalhamento.NivelProcessamento
                .PassoPosLivre(NEGO_PASSO_POS_LIVRE_PECA, nivel);
            NEGO_EXTENSAO_POS_LIVRE_PECA = Artemis.BackEnd.Detalhamento.NivelProcessamento
                .PassoPosLivre(NEGO_EXTENSAO_POS_LIVRE_PECA, nivel);
            NEGO_TETO_RODADAS_PECA =
                Artemis.BackEnd.Detalhamento.NivelProcessamento.Rodadas(nivel);
            int visao = Artemis.BackEnd.Detalhamento.NivelProcessamento
                .MsVistaNegociacao(nivel);
            // The level's view time only tightens the limit: an existing 3000 with a view time of
            // 1500 becomes 1500, and 0 (meaning no ceiling) adopts 1500.
            if (visao > 0)
                NEGO_MS_VISTA_PECA = NEGO_MS_VISTA_PECA > 0
                    ? Math.Min(NEGO_MS_VISTA_PECA, visao) : visao;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            NegLogPeca(string.Format(inv,
                "  [NIVEL-NEGOCIA-PECA] {0} — efetivos: nos {1:N0} pares {2:N0} | "
                + "ms cluster {3} (abs {4}) | janela {5} extensao {6} | "
                + "rodadas {7} | ms vista {8}",
                Artemis.BackEnd.Detalhamento.NivelProcessamento.Descrever(nivel),
                NEGO_ORCAMENTO_PECA, NEGO_ORC_PARES_PECA,
                NEGO_MS_CLUSTER_PECA, NEGO_MS_TETO_ABS_PECA,
                NEGO_JANELA_PECA, NEGO_EXTENSAO_POS_LIVRE_PECA,
                NEGO_TETO_RODADAS_PECA,
                NEGO_MS_VISTA_PECA > 0
                    ? NEGO_MS_VISTA_PECA.ToString() + " ms" : "SEM teto"));
        }

        private static void AtribuirIdsNegoPeca(List<EscolhaPecaNego> cols)
        {
            // Ids restart at 0 in every column because they are indexes within that column's list,
            // not across columns.
            for (int ci = 0; ci < cols.Count; ci++)
            {
                var leque = cols[ci].leque;
                for (int k = 0; k < leque.Count; k++)
                    leque[k].idNego = k;
            }
        }

        private HerancaNegociacaoPeca NovaHerancaNegociacaoPeca(List<EscolhaPecaNego> cols, bool persistente)
        {
            int n = cols.Count;
            // CelulasMax takes the larger of the memo floor and the configured memo maximum.
            var heranca = new HerancaNegociacaoPeca
            {
                Persistente = persistente,
                N = n,
                Tamanho = new int[n],
                Versao = new int[n],
                ConjuntoDe = new int[n],
                CelulasMax = Math.Max(_rigMemoPisoPeca, NEGO_MEMO_MAX_PECA)
            };
            for (int ci = 0; ci < n; ci++)
            {
                heranca.Tamanho[ci] = cols[ci].leque.Count;
                // Every column starts with no set, marked as -1.
                heranca.ConjuntoDe[ci] = -1;
            }
            return heranca;
        }

        private int[] OrdemDeIdsNegoPeca(List<PossibilidadeTagPeca> leque)
        {
            // Returns null when no inheritance is active, which makes the later comparison a
            // no-op.
            if (_herancaNegoPeca == null || leque == null) return null;
            var ordem = new int[leque.Count];
            for (int k = 0; k < ordem.Length; k++)
                ordem[k] = leque[k].idNego;
            return ordem;
        }

        private void MarcarOrdemMudouSeMudouPeca(int ci, int[] antes, List<PossibilidadeTagPeca> leque)
        {
            var heranca = _herancaNegoPeca;
            if (heranca == null || antes == null || ci < 0 || ci >= heranca.N) return;
            // A length change counts as a change outright. Otherwise ids are compared position by
            // position, stopping at the first difference: [0,1,2] becoming [1,0,2] is detected at
            // k=0.
            bool mudou = antes.Length != leque.Count;
            for (int k = 0; k < antes.Length && !mudou; k++)
                mudou = antes[k] != leque[k].idNego;
            if (mudou)
            {
                // Both the column's own version and the overall reordering count grow by one per
                // detected change.
                heranca.Versao[ci]++;
                heranca.Reordenacoes++;
            }
        }
    }
}
