/*
 * Scores and picks tag layouts for groups of pieces, answers set questions over lists of index
 * sets, tests leader crossings against a batch of tags and formats the tip-veto summary line.
 * ScorePosicoes turns one candidate set of positions into an integer penalty where lower is
 * better. SelecionarLayout takes the already scored options of each group and keeps the cheapest.
 * It writes those positions into the group's entries and into the shared tagsPos list that
 * crossing checks read. The negotiation loop uses the two set helpers to skip clusters already
 * tried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento
    {
        // Os mesmos dos acessórios: conjuntos da herança, score e escolha do layout de grupo,
        // cruzamento de leaders no lote e o resumo do veto de ponta.
        private static bool EhSubconjuntoDe(List<HashSet<int>> conjuntos, List<int> comp)
        {
            // Returns true as soon as one set holds every index of comp. With an empty comp this
            // is true whenever conjuntos has any set, and with no sets it is false.
            for (int k = 0; k < conjuntos.Count; k++)
            {
                var c = conjuntos[k]; bool todos = true;
                for (int q = 0; q < comp.Count && todos; q++) todos = c.Contains(comp[q]);
                if (todos) return true;
            }
            return false;
        }

        /// <summary>
        /// Same test as EhSubconjuntoDe, but the set must also have the same count. For a comp of
        /// distinct indices this means the very same set: {1,2} against {1,2,3} is false here but
        /// true for the subset test.
        /// </summary>
        private static bool EhIgualAAlgum(List<HashSet<int>> conjuntos, List<int> comp)
        {
            for (int k = 0; k < conjuntos.Count; k++)
            {
                var c = conjuntos[k]; if (c.Count != comp.Count) continue;
                bool todos = true;
                for (int q = 0; q < comp.Count && todos; q++) todos = c.Contains(comp[q]);
                if (todos) return true;
            }
            return false;
        }

        /// <summary>
        /// Penalty for placing grupo[i] at posicoes[i]. Both lists are read by the same index, so
        /// grupo needs at least as many items as posicoes. Lower is better, since SelecionarLayout
        /// keeps the lowest score.
        /// </summary>
        private int ScorePosicoes(List<(double u, double v)> posicoes, List<AlvoEntry> grupo, HashSet<long> idsGrupo, List<(double u, double v, AlvoEntry e)> tagsPos)
        {
            // The group's own tags are left out, so a candidate is never compared against its own
            // group's current spots.
            var tagsFixos = tagsPos.Where(x => !idsGrupo.Contains(x.e.ElId)).Select(x => (x.u, x.v, x.e)).ToList();

            int score = 0;

            for (int i = 0; i < posicoes.Count; i++)
            {
                var (uPos, vPos) = posicoes[i];
                var myLocal = grupo[i];

                // Checa fisico + anotação (bounding boxes de elementos do modelo)
                score += PontosFisicosDaCabeca(uPos, vPos, myLocal.meiaU, myLocal.meiaV, idsGrupo, FatorNotaFisicoEt07());
                score += PESO_CONFLITO_ANOTACAO * CheckLista(uPos, vPos, myLocal.meiaU, myLocal.meiaV, _obstAnnot, idsGrupo);

                // Checa anotação ao longo das linhas do leader
                score += PontosDoLeader(uPos, vPos, myLocal, idsGrupo, tagsFixos, PESO_CONFLITO_ANOTACAO, FatorNotaFisicoEt07(), false);

                // Checa overlap com TODAS as tags que não são do grupo atual
                foreach (var o in tagsFixos)
                {
                    // Overlap of axis-aligned boxes by half sizes. With half widths 2 and 3,
                    // centers closer than 5 on u (and likewise on v) count as a clash. Boxes that
                    // only come within the extra _espacoG margin pay the smaller proximity weight.
                    double oDu = Math.Abs(uPos - o.u);
                    double oDv = Math.Abs(vPos - o.v);
                    double oMinU = myLocal.meiaU + o.e.meiaU;
                    double oMinV = myLocal.meiaV + o.e.meiaV;

                    if (oDu < oMinU && oDv < oMinV)
                    {
                        score += PESO_CONFLITO_TAG;
                    }
                    else if (oDu < oMinU + _espacoG && oDv < oMinV + _espacoG)
                    {
                        score += PESO_PROXIMIDADE_TAG;
                    }
                }

                // Peso de distância do conector
                double dU = uPos - myLocal.uConn;
                double dV = vPos - myLocal.vConn;
                // Distance in sheet millimetres: feet to model mm, then divided by the scale. 0.5
                // ft is 152.4 mm, which at scale 50 gives about 3.05 mm.
                double dMm = (Ft2Mm(Math.Sqrt(dU * dU + dV * dV))) / _escala;

                // Bands add up: every entry whose maxDist is exceeded adds its weight, so a
                // farther tag pays for each band it passes.
                foreach (var (maxDist, peso) in TABELA_DISTANCIA)
                {
                    if (dMm > maxDist) score += peso;
                }

                // Peso fixo se a posição candidata deixa a bbox da peça fora da viewport
                if (ForaDaVista(uPos, vPos, myLocal.meiaU, myLocal.meiaV))
                    score += PESO_FORA_VISTA;
            }

            // Checa overlap ENTRE tags do mesmo grupo (para grupos com 2+ peças)
            for (int a = 0; a < posicoes.Count; a++)
            {
                // Each unordered pair is tested once; for a one-piece group this loop does
                // nothing.
                for (int b = a + 1; b < posicoes.Count; b++)
                {
                    double du = Math.Abs(posicoes[a].u - posicoes[b].u);
                    double dv = Math.Abs(posicoes[a].v - posicoes[b].v);
                    double minU = grupo[a].meiaU + grupo[b].meiaU;
                    double minV = grupo[a].meiaV + grupo[b].meiaV;

                    if (du < minU && dv < minV)
                        score += PESO_CONFLITO_GRUPO;

                    // Leader routes of both tags are rebuilt from the candidate positions. The
                    // crossing counter is bumped with Interlocked, so the increment is atomic if
                    // scoring runs on several threads.
                    if (CUSTO_LEADER_PECA && CRUZA_LEADER_PECA)
                    {
                        var rotA = RoteamentoDaTag(posicoes[a].u, posicoes[a].v, grupo[a]);
                        var rotB = RoteamentoDaTag(posicoes[b].u, posicoes[b].v, grupo[b]);
                        if (CruzamentoEntreLeaders(rotA, posicoes[a].u, posicoes[a].v, rotB, posicoes[b].u, posicoes[b].v))
                        {
                            score += PESO_CRUZA_LEADER_PECA;
                            Interlocked.Increment(ref _telCruzaLeader);
                        }
                    }
                }
            }

            return score;
        }

        /// <summary>
        /// For each group keeps the option with the lowest score. Ties go to the lower prioridade
        /// and, on a full tie, to the earlier option. A group with no options gets melhor null and
        /// its entries are not touched.
        /// </summary>
        private void SelecionarLayout(List<GrupoLayout> grupos, List<(double u, double v, AlvoEntry e)> tagsPos)
        {
            // Pré-indexa posição de cada elemento em tagsPos (evita IndexOf O(n²) no loop)
            var idxById = new Dictionary<long, int>();
            // If two entries share an ElId, the later index wins.
            for (int i = 0; i < tagsPos.Count; i++)
                idxById[tagsPos[i].e.ElId] = i;

            // Single-pass: avalia tudo e seleciona o melhor por score (desempate pela prioridade)
            foreach (var g in grupos)
            {
                OpcaoLayout melhorOpcao = null;
                foreach (var opcao in g.opcoes)
                {
                    if (melhorOpcao == null) { melhorOpcao = opcao; continue; }
                    if (opcao.score < melhorOpcao.score)
                        melhorOpcao = opcao;
                    else if (opcao.score == melhorOpcao.score && opcao.prioridade < melhorOpcao.prioridade)
                        melhorOpcao = opcao;
                }

                g.melhor = melhorOpcao;

                if (melhorOpcao != null)
                {
                    // The scores were computed before this call, so updating tagsPos here does not
                    // change which option any other group gets. posicoes must have one item per
                    // group member.
                    for (int i = 0; i < g.grupo.Count; i++)
                    {
                        g.grupo[i].uTag = melhorOpcao.posicoes[i].u;
                        g.grupo[i].vTag = melhorOpcao.posicoes[i].v;
                        g.grupo[i].conflitos = 0;

                        if (idxById.TryGetValue(g.grupo[i].ElId, out int idx))
                            tagsPos[idx] = (melhorOpcao.posicoes[i].u, melhorOpcao.posicoes[i].v, g.grupo[i]);
                    }
                }
            }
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
            // The candidate's leader box is computed once. Other tags whose leader box does not
            // touch it are skipped before the exact crossing test.
            CaixaDoLeader(r, uC, vC, out x0, out y0, out x1, out y1);
            for (int k = 0; k < outras.Count; k++)
            {
                var tg = outras[k];
                if (tg.e == null) continue;
                long tgId;
                // An entry whose ElId throws is skipped rather than ending the check. The
                // candidate's own tag, matched by meuId, is skipped too.
                try { tgId = tg.e.ElId; }
                catch { continue; }
                if (tgId == meuId) continue;
                var rTg = RoteamentoDaTag(tg.u, tg.v, tg.e);
                double ox0, ox1, oy0, oy1;
                CaixaDoLeader(rTg, tg.u, tg.v, out ox0, out oy0, out ox1, out oy1);
                if (CaixasDisjuntas(x0, y0, x1, y1, ox0, oy0, ox1, oy1))
                    continue;
                // Stops at the first crossing found; tag order only affects how soon it returns.
                if (CruzamentoEntreLeaders(r, uC, vC, rTg, tg.u, tg.v))
                    return true;
            }
            return false;
        }

        private string ResumoVetoPontaPeca()
        {
            // Three outcomes: veto off, veto on with nothing tested, or the counts. The zero test
            // also keeps the percentage below from dividing by zero.
            if (!VETO_PONTA_FORA_PECA)
                return "  [VETO-PONTA-PECA] DESLIGADO (cfg peca_veto_ponta_fora=false) — ponta fora da area visivel da peca NAO e barrada nesta rodada.";
            if (_vetoPontaTestadasPeca == 0L)
                return "  [VETO-PONTA-PECA] LIGADO, 0 roteamento(s) testado(s) — o motor nao gerou roteamento nenhum nesta vista (nao e o veto que zerou).";
            var sb = new StringBuilder();
            // Percentage example: 25 barred out of 200 tested gives 12.5%.
            sb.AppendFormat("  [VETO-PONTA-PECA] {0:N0} de {1:N0} roteamento(s) BARRADO(S) ({2:F1}%) — a ponta caia FORA da area visivel da peca | folga {3:F1}mm de folha",
                _vetoPontaForaPeca,
                _vetoPontaTestadasPeca,
                100d * _vetoPontaForaPeca / _vetoPontaTestadasPeca,
                VETO_PONTA_TOL_MM_PECA);
            sb.Append(" | por ORIGEM:");
            // The loop assumes exactly 4 origins in both _nomeOrigemPeca and
            // _vetoPontaPorOrigemPeca.
            for (int i = 0; i < 4; i++)
                sb.AppendFormat(" {0} {1:N0}{2}", _nomeOrigemPeca[i], _vetoPontaPorOrigemPeca[i], i < 3 ? "," : "");
            sb.AppendFormat(" | sem silhueta (pelo RETANGULO do corpo): {0:N0} testado(s), {1:N0} barrado(s)", _vetoPontaPeloBbPeca, _vetoPontaForaPeloBbPeca);
            sb.Append(" — cfg peca_veto_ponta_fora / peca_veto_ponta_tol_mm");
            return sb.ToString();
        }
    }
}
