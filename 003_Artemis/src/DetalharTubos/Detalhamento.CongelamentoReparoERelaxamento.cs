using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Artemis.BackEnd.Detalhamento;
using Artemis.Core;

namespace DetalharTubos
{
    public partial class Detalhamento
    {
        // ===================================================================================
        // D-089 - negociação: o CONGELAMENTO (os fixos, julgados de fora da rodada), o REPARO
        // LOCAL (não desfazer o bloco) e o RELAXAMENTO (tirar do grupo a tag de maior conflito).
        //
        // INTERRUPTORES (ArtemisCfg, tubo): tubo_negociacao_congelar_terminal /
        // tubo_negociacao_reparo_local / tubo_negociacao_relaxar (todos padrão LIGADO); pesos e
        // tetos: tubo_negociacao_reparo_peso_cabeca / _reparo_peso_leader_cabeca /
        // _reparo_ms / _relax_max / _relax_ms.
        // ===================================================================================

        /// <summary>Interruptores do D-089 (ArtemisCfg, tubo). Chamado a cada detalhamento.
        ///
        /// CONGELAR (tubo_negociacao_congelar_terminal, padrão LIGADO).
        /// REPARO LOCAL (tubo_negociacao_reparo_local, padrão LIGADO); peso cabeca x cabeca
        /// (padrão POLUICAO_TUBO_PADRAO), peso linha sobre cabeca (padrão 10), teto em ms
        /// (0 = automatico).
        /// RELAXAR (tubo_negociacao_relaxar, padrão LIGADO); maximo de tiradas (padrão 5), teto em
        /// ms (0 = automatico).</summary>
        private void CarregarFlagsD089Tubo()
        {
            NEGO_CONGELAR_TERMINAL_TUBO = LerBoolCfgTubo("tubo_negociacao_congelar_terminal", true);
            NEGO_REPARO_LOCAL_TUBO = LerBoolCfgTubo("tubo_negociacao_reparo_local", true);
            // Weights are kept at least 1, so any clash always raises gravity and the repair can
            // see it.
            NEGO_REPARO_PESO_CABECA_TUBO = Math.Max(1, LerIntCfgTubo("tubo_negociacao_reparo_peso_cabeca", POLUICAO_TUBO_PADRAO));
            NEGO_REPARO_PESO_LEADER_CABECA_TUBO = Math.Max(1, LerIntCfgTubo("tubo_negociacao_reparo_peso_leader_cabeca", 10));
            // 0 here means the budget is derived from the caller's ceiling.
            NEGO_REPARO_MS_TUBO = LerIntCfgTubo("tubo_negociacao_reparo_ms", 0);
            NEGO_RELAXAR_TUBO = LerBoolCfgTubo("tubo_negociacao_relaxar", true);
            NEGO_RELAX_MAX_TUBO = LerIntCfgTubo("tubo_negociacao_relax_max", 5);
            NEGO_RELAX_MS_TUBO = LerIntCfgTubo("tubo_negociacao_relax_ms", 0);
        }

        /// <summary>Zera telemetria e fixos do D-089 (chamado a cada detalhamento).</summary>
        private void ZerarTelemetriaD089Tubo()
        {
            _nCongeladosTubo = _nConjCongeladosTubo = _nSozinhasTubo = _nReparosTubo = _nReparoMovsTubo = 0;
            _nRelaxTubo = _nRelaxLivreTubo = _nTiradasTubo = _nTiradasLivresTubo = _nRelaxRejeitadoTubo = 0;
            // Clearing the fixed list also empties the clash memo.
            DefinirFixosNegoTubo(null);
        }

        // --- os fixos: formatos JA CERTOS, julgados de fora da rodada atual --------------
        // Memo do choque com os fixos: chave o objeto da possibilidade; limpo a cada troca da
        // lista de fixos.
        private void DefinirFixosNegoTubo(List<PossibilidadeTagTubo> fixos)
        {
            // An empty list is stored as null, so every clash check and sum short-circuits the
            // same way as with no fixed tags.
            _fixosNegoTubo = (fixos != null && fixos.Count > 0) ? fixos : null;
            // The memo depends on the current fixed list, so it is emptied on every change of that
            // list. Without this, an answer computed against an old fixed set would be reused.
            _cacheFixoNegoTubo.Clear();
        }
        private bool ChocaComFixoNegoTubo(PossibilidadeTagTubo p)
        {
            var fs = _fixosNegoTubo;
            if (fs == null || p == null)
                return false;
            if (_cacheFixoNegoTubo.TryGetValue(p, out bool memo))
                return memo;
            bool r = false;
            for (int i = 0; i < fs.Count && !r; i++)
            {
                // A possibility that is itself in the fixed list is skipped, so it never counts as
                // clashing with itself.
                if (ReferenceEquals(fs[i], p))
                    continue;
                if (NegoChoqueTubo(p, fs[i]))
                    r = true;
            }
            _cacheFixoNegoTubo[p] = r;
            return r;
        }

        /// <summary>Marca nao-viva toda posicao do bloco que choca com uma congelada (D-089)
        /// e devolve quantas.</summary>
        private int AplicarFixosNoBlocoNegoTubo(int k, int[] win, bool[][] viva,
            List<PossibilidadeTagTubo>[] U)
        {
            if (_fixosNegoTubo == null)
                return 0;
            int mortas = 0;
            for (int a = 0; a < k; a++)
                for (int i = 0; i < win[a]; i++)
                {
                    if (!viva[a][i])
                        continue;
                    if (ChocaComFixoNegoTubo(U[a][i]))
                    {
                        viva[a][i] = false;
                        mortas++;
                    }
                }
            return mortas;
        }

        /// <summary>Mascara das posicoes que nao chocam com o que e fixo; onde a tag nao tem
        /// nenhuma assim, todas ficam vivas.</summary>
        private bool[][] MascaraSemFixosNegoTubo(int k, int[] win, List<PossibilidadeTagTubo>[] U)
        {
            var m = new bool[k][];
            for (int a = 0; a < k; a++)
            {
                m[a] = new bool[win[a]];
                int vivas = 0;
                for (int i = 0; i < win[a]; i++)
                {
                    m[a][i] = !ChocaComFixoNegoTubo(U[a][i]);
                    if (m[a][i])
                        vivas++;
                }
                // If every position of a tag clashes with a fixed tag, all of them are left alive,
                // so the tag always keeps candidates to choose from.
                if (vivas == 0)
                    for (int i = 0; i < win[a]; i++)
                        m[a][i] = true;
            }
            return m;
        }

        /// <summary>Gravidade de um par: a do rig, se houver; senao cabeca x cabeca, linha sobre
        /// cabeca ou linha x linha pelos pesos configurados.</summary>
        private int NegoGravidadeTubo(PossibilidadeTagTubo a, PossibilidadeTagTubo b)
        {
            // A gravity function from the rig overrides everything; a clash-only one counts each
            // clash as 1.
            if (_gravidadeDoRigTubo != null)
                return _gravidadeDoRigTubo(a, b);
            if (_choqueDoRigTubo != null)
                return _choqueDoRigTubo(a, b) ? 1 : 0;
            // O atalho por envelope descarta o par; um calculo de verdade decide o resto.
            AquecerJuizTubo();
            // Both envelopes are widened by the inflation margin on U and V; pairs that cannot
            // touch score 0 without the full test.
            double infl = _jzInflTubo;
            bool envolpe = a.envUMax + infl >= b.envUMin && a.envUMin - infl <= b.envUMax
                && a.envVMax + infl >= b.envVMin && a.envVMin - infl <= b.envVMax;
            if (!envolpe)
                return 0;
            if (!TestarParChoqueTubo(a, b, out bool chocaCabeca, out _, out bool chocaLeader))
                return 0;
            // A head clash outranks a leader-over-head clash, which outranks a plain one scored 1.
            if (chocaCabeca)
                return NEGO_REPARO_PESO_CABECA_TUBO;
            if (chocaLeader)
                return NEGO_REPARO_PESO_LEADER_CABECA_TUBO;
            return 1;
        }

        /// <summary>Violacoes do arranjo de um cluster sozinho - o proprio cluster mais cada
        /// fixo do contexto (os fixos julgam o cluster, nunca o contrario).</summary>
        private int ViolacoesComFixosNegoTubo(List<PossibilidadeTagTubo>[] U, int[] sel)
        {
            int k = U.Length;
            int v = 0;
            for (int a = 0; a < k; a++)
            {
                PossibilidadeTagTubo pa = U[a][sel[a]];
                for (int b = a + 1; b < k; b++)
                    if (NegoChoqueTubo(pa, U[b][sel[b]]))
                        v++;
                // Fixed tags are counted only against cluster members, never against each other,
                // so the fixed set judges the cluster and adds nothing of its own.
                if (_fixosNegoTubo != null)
                    foreach (PossibilidadeTagTubo f in _fixosNegoTubo)
                        if (!ReferenceEquals(f, pa) && NegoChoqueTubo(pa, f))
                            v++;
            }
            return v;
        }

        /// <summary>Gravidade de uma escolha p do membro m contra o resto do cluster (e contra as
        /// congeladas). corte: desiste assim que bater - o reparo local so quer a que gravar MENOS
        /// que a atual.</summary>
        private int GravidadeDoMembroNegoTubo(List<PossibilidadeTagTubo>[] U, int[] sel, int m,
            PossibilidadeTagTubo p, int corte)
        {
            int g = 0;
            for (int b = 0; b < U.Length; b++)
                if (b != m)
                {
                    g += NegoGravidadeTubo(p, U[b][sel[b]]);
                    if (g >= corte)
                        return g;
                }
            if (_fixosNegoTubo != null)
                foreach (PossibilidadeTagTubo f in _fixosNegoTubo)
                    if (!ReferenceEquals(f, p))
                    {
                        g += NegoGravidadeTubo(p, f);
                        if (g >= corte)
                            return g;
                    }
            return g;
        }

        /// <summary>Gravidade de um cluster inteiro (cada par uma vez, mais os fixos).</summary>
        private int GravidadeTotalNegoTubo(List<PossibilidadeTagTubo>[] U, int[] sel)
        {
            int k = U.Length;
            int g = 0;
            for (int a = 0; a < k; a++)
            {
                PossibilidadeTagTubo pa = U[a][sel[a]];
                for (int b = a + 1; b < k; b++)
                    g += NegoGravidadeTubo(pa, U[b][sel[b]]);
                if (_fixosNegoTubo != null)
                    foreach (PossibilidadeTagTubo f in _fixosNegoTubo)
                        if (!ReferenceEquals(f, pa))
                            g += NegoGravidadeTubo(pa, f);
            }
            return g;
        }

        /// <summary>Reparo local (D-089): troca tag a tag por escolha direta - o membro mais grave
        /// corre a lista INTEIRA e fica com a que mais desce a gravidade, a coordenada repete ate
        /// ninguem mover, limite de movimentos e de tempo. O que DESCE e a gravidade (cabeca x
        /// cabeca, linha sobre cabeca e linha x linha pelos pesos, congeladas inclusas).</summary>
        private int[] RepararLocalNegoTubo(List<PossibilidadeTagTubo>[] U, int[] sel, int msOrc,
            out int gravAntes, out int gravDepois, out int movs, out long ms)
        {
            var sw = RelogioMotor.StartNew();
            int k = U.Length;
            // Works on a copy, so the caller's selection is unchanged if the result is discarded.
            var sel2 = (int[])sel.Clone();
            var grav = new int[k];
            for (int a = 0; a < k; a++)
                grav[a] = GravidadeDoMembroNegoTubo(U, sel2, a, U[a][sel2[a]], int.MaxValue);
            gravAntes = grav.Sum();
            movs = 0;
            var esgotado = new bool[k];
            // Move cap example: k = 3 gives 60 + POLUICAO_TUBO_PADRAO moves at most, even if the
            // clock allows more.
            int movMax = 20 * k + POLUICAO_TUBO_PADRAO;
            for (int rodada = 0; rodada < movMax; rodada++)
            {
                CancelamentoRapido.AbortarSeCancelado();
                EfeitoTentativas.Pulso();
                if (sw.ElapsedMilliseconds > msOrc)
                    break;
                int a = -1;
                for (int i = 0; i < k; i++)
                    if (!esgotado[i] && grav[i] > 0 && (a < 0 || grav[i] > grav[a]))
                        a = i;
                if (a < 0)
                    break;
                int melhorIx = sel2[a], contraIx = grav[a];
                List<PossibilidadeTagTubo> lista = U[a];
                // The scan stops as soon as a candidate with zero gravity is found. The current
                // best is passed as the cut, so a candidate's sum stops once it reaches that
                // value. Such a partial sum is never below the best, so it is never chosen.
                for (int i = 0; i < lista.Count && contraIx > 0; i++)
                {
                    if (i == sel2[a])
                        continue;
                    // The clock is checked only every 1024 candidates to keep long lists cheap.
                    if ((i & 1023) == 0 && sw.ElapsedMilliseconds > msOrc)
                        break;
                    int g = GravidadeDoMembroNegoTubo(U, sel2, a, lista[i], contraIx);
                    if (g < contraIx)
                    {
                        contraIx = g;
                        melhorIx = i;
                    }
                }
                if (melhorIx == sel2[a])
                {
                    esgotado[a] = true;
                    continue;
                }
                sel2[a] = melhorIx;
                movs++;
                // One move changes every member's gravity, so all of them are recomputed and every
                // exhausted mark is reset.
                for (int i = 0; i < k; i++) // a vizinhanca toda muda com a escolha
                {
                    grav[i] = GravidadeDoMembroNegoTubo(U, sel2, i, U[i][sel2[i]], int.MaxValue);
                    esgotado[i] = false;
                }
            }
            gravDepois = grav.Sum();
            sw.Stop();
            ms = sw.ElapsedMilliseconds;
            return sel2;
        }

        private int[] RepararResultadoNegoTubo(List<int> comp, List<PossibilidadeTagTubo>[] U,
            int[] melhor, int msTeto, ref int violacoes)
        {
            if (!NEGO_REPARO_LOCAL_TUBO || melhor == null)
                return melhor;
            CtxTarefaNegoTubo ctx = _tsCtxNegoTubo;
            if (ctx != null)
                for (int m = 0; m < U.Length; m++)
                    ExporNegoTubo(ctx, m, U[m].Count - 1);
            // Automatic budget is a tenth of the caller's ceiling but never under 2000 ms; e.g.
            // msTeto 60000 gives 6000 ms and msTeto 5000 gives 2000 ms.
            int msOrc = NEGO_REPARO_MS_TUBO > 0 ? NEGO_REPARO_MS_TUBO : Math.Max(2000, msTeto / 10);
            int violAntes = ViolacoesComFixosNegoTubo(U, melhor);
            int[] r = RepararLocalNegoTubo(U, melhor, msOrc,
                out int gAntes, out int gDepois, out int movs, out long ms);
            int violDepois = ViolacoesComFixosNegoTubo(U, r);
            // Counters go to the task context when one is active, otherwise to the instance totals
            // logged at the end.
            if (ctx != null)
            {
                ctx.Reparos++;
                ctx.ReparoMovs += movs;
            }
            else
            {
                _nReparosTubo++;
                _nReparoMovsTubo += movs;
            }
            LogNegoTubo(string.Format(
                "  [NEGOCIA-TUBO] reparo local (D-089) k={0}: gravidade {1} -> {2} " +
                "(cabeca x cabeca = {3}, linha sobre cabeca = {4}, linha x linha = 1) | pares em choque {5} -> {6} | {7} movimento(s) em {8} ms (teto {9} ms)" +
                "{10}",
                comp.Count, gAntes, gDepois,
                NEGO_REPARO_PESO_CABECA_TUBO, NEGO_REPARO_PESO_LEADER_CABECA_TUBO,
                violAntes, violDepois, movs, ms, msOrc,
                SufixoCongeladasReparoTubo()));
            violacoes = violDepois;
            return r;
        }

        /// <summary>A tag sozinha do cluster contra as CONGELADAS: entre as posicoes livres dos
        /// fixos fica a de menor custo. Sem nenhuma livre: a de menor gravidade contra os fixos.
        /// Devolve >= 0 se ficou LIVRE (1 = trocou de posicao), senao -1 (manteve) ou -2
        /// (trocou).</summary>
        private int ResolverSozinhaContraFixosTubo(EscolhaTuboNego c, ref int idxAtual)
        {
            List<PossibilidadeTagTubo> lista = c.leque;
            var unico = new[] { lista };
            int melhor = -1;
            int go = 0, gc = 0, pd = 0, hc = 0;
            double pt = 0;
            for (int i = 0; i < lista.Count; i++)
            {
                if (ChocaComFixoNegoTubo(lista[i]))
                    continue;
                CustoDaCombinacaoNegoTubo(unico, new[] { i },
                    out int o, out int cc, out int pd2, out int hc2, out double pt2);
                // The first free position is taken outright; later ones replace it only if
                // CmpCustoNegoTubo ranks them lower.
                if (melhor < 0 || CmpCustoNegoTubo(0, o, cc, pd2, hc2, pt2, 0, go, gc, pd, hc, pt) < 0)
                {
                    melhor = i;
                    go = o;
                    gc = cc;
                    pd = pd2;
                    hc = hc2;
                    pt = pt2;
                }
            }
            bool livre = melhor >= 0;
            // The fallback runs only when a fixed set exists; without one, melhor stays -1, the
            // index is left unchanged and -1 is returned.
            if (!livre && _fixosNegoTubo != null)
            {
                // ninguem escapa dos fixos: a gravidade contra os fixos decide
                int bom = int.MaxValue;
                for (int i = 0; i < lista.Count; i++)
                {
                    int g = 0;
                    foreach (PossibilidadeTagTubo f in _fixosNegoTubo)
                    {
                        g += NegoGravidadeTubo(lista[i], f);
                        // Stops summing once this position can no longer beat the best found.
                        if (g >= bom)
                            break;
                    }
                    if (g < bom)
                    {
                        bom = g;
                        melhor = i;
                    }
                }
            }
            _nSozinhasTubo++;
            // 0 when no position was found or the best is the current one.
            int r = melhor < 0 || melhor == idxAtual ? 0 : 1;
            LogTubo(string.Format(
                "  [NEGOCIA-TUBO] sozinha contra congeladas (D-089): {0} | idx {1} -> {2} de {3} | {4}",
                c.id, idxAtual, melhor, lista.Count, livre ? "posicao LIVRE dos fixos" : "nenhuma livre dos fixos - a de menor gravidade"));
            if (melhor >= 0)
                idxAtual = melhor;
            // Return code: a free result is 0 (kept) or 1 (moved), and a non-free one is -1 (kept)
            // or -2 (moved), so the caller only needs `res >= 0` to count a tag that came back
            // free.
            return livre ? r : (-1 - r);
        }

        /// <summary>Contagem de choque de cada membro do grupo contra os demais, registrando
        /// QUANTOS pares cada um teve de fato testados (a amostra e limitada a lim por tag).</summary>
        private long[] ContarConflitosPorTagNegoTubo(List<EscolhaTuboNego> cols, List<int> grupo,
            int lim, out long[] testados)
        {
            int n = grupo.Count;
            var conf = new long[n];
            testados = new long[n];
            for (int a = 0; a < n; a++)
            {
                EscolhaTuboNego ca = cols[grupo[a]];
                int la = Math.Min(lim, ca.leque.Count);
                for (int b = a + 1; b < n; b++)
                {
                    EscolhaTuboNego cb = cols[grupo[b]];
                    int lb = Math.Min(lim, cb.leque.Count);
                    long par = 0;
                    for (int i = 0; i < la; i++)
                    {
                        // The cancellation check runs every 64 outer positions.
                        if ((i & 63) == 0)
                            CancelamentoRapido.AbortarSeCancelado();
                        PossibilidadeTagTubo pa = ca.leque[i];
                        for (int j = 0; j < lb; j++)
                            if (NegoChoqueTubo(pa, cb.leque[j]))
                                par++;
                    }
                    conf[a] += par;
                    conf[b] += par;
                    // Pairs actually tested are counted on both sides: with 10 and 8 sampled
                    // positions, each tag gets 80 added.
                    testados[a] += (long)la * lb;
                    testados[b] += (long)la * lb;
                }
            }
            return conf;
        }

        /// <summary>Relaxamento do terminal (D-090): tira do grupo a tag de MAIOR conflito e
        /// re-resolve o resto contra os fixos de fora, ate o resto fechar LIVRE, o relogio acabar
        /// ou o limite de tiradas. As tiradas voltam uma a uma contra os fixos e o resto; o
        /// arranjo final passa pelo reparo local e so e aceito se a gravidade TOTAL nao piorou -
        /// senao volta o arranjo anterior. Devolve quantas tags mudaram de posicao.</summary>
        private int RelaxarTerminalNegoTubo(List<EscolhaTuboNego> cols, List<int> comp, int[] idx,
            ref long paresTestados, Func<List<PossibilidadeTagTubo>> fixosDeFora)
        {
            var sw = RelogioMotor.StartNew();
            int c = comp.Count;
            // Teto PROPRIO, mais folgado que o da coordenada (NEGO_MS_CLUSTER_TUBO), crescendo por
            // tag acima de 4 e limitado ao teto absoluto.
            int msMax = NEGO_RELAX_MS_TUBO > 0 ? NEGO_RELAX_MS_TUBO
                : Math.Min(NEGO_MS_TETO_ABS_TUBO, NEGO_MS_CLUSTER_TUBO + Math.Max(0, c - 4) * NEGO_MS_POR_TAG_TUBO);

            var idxOrig = new int[c];
            var U = new List<PossibilidadeTagTubo>[c];
            var melhorF = new PossibilidadeTagTubo[c]; // o arranjo de antes do relaxamento
            for (int a = 0; a < c; a++)
            {
                idxOrig[a] = idx[comp[a]];
                U[a] = cols[comp[a]].leque;
                melhorF[a] = U[a][idxOrig[a]];
            }
            // Fixed tags from outside are in force only while the starting gravity is measured,
            // then cleared. Every later step sets its own fixed list, and this one must not leak
            // into the ranking counts.
            DefinirFixosNegoTubo(fixosDeFora());
            int gravOrig = GravidadeTotalNegoTubo(U, idxOrig);
            DefinirFixosNegoTubo(null);

            var resto = new List<int>(comp);
            var tiradas = new List<int>();
            var ranking = new List<string>();
            bool comLimpo = false, semLimpo = false;
            _nRelaxTubo++;
            // At least one removal is tried even if the configured maximum is 0 or negative.
            while (resto.Count >= 2 && tiradas.Count < Math.Max(1, NEGO_RELAX_MAX_TUBO))
            {
                if (sw.ElapsedMilliseconds >= msMax)
                {
                    semLimpo = true;
                    break;
                }
                long[] conf = ContarConflitosPorTagNegoTubo(cols, resto,
                    Math.Max(10, NEGO_RELAX_RANK_CONTAGEM_TUBO), out long[] tst);
                int tiro = 0;
                // On equal counts the first tag in the list is removed.
                for (int a = 1; a < resto.Count; a++)
                    if (conf[a] > conf[tiro])
                        tiro = a;
                IEnumerable<string> top = Enumerable.Range(0, resto.Count)
                    .OrderByDescending(a => conf[a]).Take(5)
                    .Select(a => string.Format("{0}={1:N0}/{2:N0}", cols[resto[a]].id, conf[a], tst[a]));
                ranking.Add(string.Format("tirada {0}: {1} ({2:N0} par(es) em choque) | ranking: {3}",
                    tiradas.Count + 1, cols[resto[tiro]].id, conf[tiro], string.Join(" · ", top)));
                tiradas.Add(resto[tiro]);
                resto.RemoveAt(tiro);
                // A single remaining tag has no pair, so the rest counts as free.
                if (resto.Count < 2)
                {
                    comLimpo = true; // a tag que sobra sozinha nao tem par nenhum
                    break;
                }
                // re-resolve o resto contra os fixos de fora
                long msResto = Math.Max(1000L, msMax - sw.ElapsedMilliseconds);
                DefinirFixosNegoTubo(fixosDeFora());
                var restoOrd = new List<int>(resto);
                // The solver gets a sorted copy; resto keeps its own order for the ranking.
                restoOrd.Sort();
                bool semL, exaurido;
                try
                {
                    ResolverClusterIncrementalTubo(cols, restoOrd, idx, ref paresTestados,
                        msResto, out semL, out exaurido);
                }
                finally { DefinirFixosNegoTubo(null); }
                if (!semL && !exaurido)
                {
                    comLimpo = true; // resto fechou LIVRE: a tirada valeu
                    break;
                }
                // An exhausted search ends the removals; a run that is only not free goes on to
                // remove another tag.
                if (exaurido)
                {
                    semLimpo = true;
                    break;
                }
            }
            int aceitas = 0;
            // Each returning tag is judged against the outside fixed tags plus every tag already
            // placed. It then joins the residents, so later returns see it. The order of removal
            // is the order of return.
            var residentes = new HashSet<int>(resto); // as que ja estao postas, contra as quais as tiradas voltam
            foreach (int g in tiradas)
            {
                // The outside list is requested again on every return because it is extended with
                // the residents just below.
                List<PossibilidadeTagTubo> fx = fixosDeFora();
                foreach (int r in residentes)
                    fx.Add(cols[r].leque[idx[r]]);
                DefinirFixosNegoTubo(fx);
                int idxG = idx[g];
                int res = ResolverSozinhaContraFixosTubo(cols[g], ref idxG);
                idx[g] = idxG;
                DefinirFixosNegoTubo(null);
                if (res >= 0)
                    aceitas++;
                residentes.Add(g);
            }
            var after = new int[c];
            for (int a = 0; a < c; a++)
                after[a] = idx[comp[a]];
            DefinirFixosNegoTubo(fixosDeFora());
            if (NEGO_REPARO_LOCAL_TUBO)
                after = RepararLocalNegoTubo(U, after, (int)Math.Max(1000L, msMax - sw.ElapsedMilliseconds),
                    out _, out _, out _, out _);
            int gravDep = GravidadeTotalNegoTubo(U, after);
            DefinirFixosNegoTubo(null);
            // A tie is accepted, so an arrangement with the same total gravity but different
            // positions can replace the old one.
            bool aceito = gravDep <= gravOrig;
            for (int a = 0; a < c; a++)
                idx[comp[a]] = aceito ? after[a] : U[a].IndexOf(melhorF[a]);
            if (!aceito)
                _nRelaxRejeitadoTubo++;
            // Counts every tag whose possibility differs from before, whether it got better or
            // worse.
            int pioradas = 0;
            for (int a = 0; a < c; a++)
                if (!ReferenceEquals(U[a][idx[comp[a]]], melhorF[a]))
                    pioradas++;
            if (comLimpo)
                _nRelaxLivreTubo++;
            _nTiradasTubo += tiradas.Count;
            _nTiradasLivresTubo += aceitas;
            LogTubo(string.Format(
                "  [NEGOCIA-TUBO] relaxamento (D-090) k={0} sem livre: {1} tag(s) tirada(s) -> resto de {2} {3} | recolocadas contra o resto: {4} livre(s), {5} em choque | gravidade {9} -> {10}: {11} | {6} movimento(s) em {7} ms (teto {8} ms)",
                c, tiradas.Count, resto.Count, comLimpo ? "LIVRE" : (semLimpo ? "sem livre (relogio)" : "ainda sem livre"),
                aceitas, tiradas.Count - aceitas, pioradas, sw.ElapsedMilliseconds, msMax,
                gravOrig, gravDep, aceito ? "ACEITO" : "REJEITADO (piorava - voltou o arranjo anterior)"));
            foreach (string rk in ranking)
                LogTubo("      " + rk);
            return pioradas;
        }

        private void LogCongelamentoNegoTubo()
        {
            if (!NEGO_INCREMENTAL_TUBO)
                return;
            LogTubo(string.Format(
                "  [NEGOCIA-TUBO] congelamento (D-089): {0} | {1} conjunto(s) congelado(s), {2} tag(s) | {3} tag(s) sozinha(s) resolvida(s) contra congeladas | reparo local: {4} | {5} cluster(s) reparado(s), {6} movimento(s) | relaxamento (D-090): {7} | {8} cluster(s), {9} com o resto LIVRE, {10} tag(s) tirada(s) ({11} recolocada(s) livre(s)), {12} rejeitado(s) por piorar",
                NEGO_CONGELAR_TERMINAL_TUBO ? "LIGADO" : "desligado", _nConjCongeladosTubo, _nCongeladosTubo,
                _nSozinhasTubo,
                NEGO_REPARO_LOCAL_TUBO ? "LIGADO" : "desligado", _nReparosTubo, _nReparoMovsTubo,
                NEGO_RELAXAR_TUBO ? "LIGADO" : "desligado", _nRelaxTubo, _nRelaxLivreTubo,
                _nTiradasTubo, _nTiradasLivresTubo, _nRelaxRejeitadoTubo));
        }

        // ===================================================================================
        // REAPROXIMAR (tubo).
        //
        // As flags da reaproximacao:
        //  - tubo_reaproximar_alem_mm: folga em mm (padrao 50)
        //  - tubo_reaproximar_janela: janela da reaproximacao (padrao 400, minimo 10)
        //  - tubo_reaproximar_passadas: numero de passadas (padrao 2, entre 1 e 5)
        // ===================================================================================

        /// <summary>Configurações (ArtemisCfgTubo) da reaproximação: margem, janela e passadas,
        /// com a janela e as passadas presas aos seus limites.</summary>
        private void CarregarFlagsDaReaproxTubo()
        {
            REAPROX_ALEM_MM_TUBO = LerDoubleCfgTubo("tubo_reaproximar_alem_mm", 50d);
            // The cast truncates, e.g. 400.9 becomes 400.
            REAPROX_JANELA_TUBO = (int)LerDoubleCfgTubo("tubo_reaproximar_janela", 400d);
            REAPROX_PASSADAS_TUBO = (int)LerDoubleCfgTubo("tubo_reaproximar_passadas", 2d);
            // Window is at least 10 and passes are kept between 1 and 5.
            if (REAPROX_JANELA_TUBO < 10) REAPROX_JANELA_TUBO = 10;
            if (REAPROX_PASSADAS_TUBO < 1) REAPROX_PASSADAS_TUBO = 1;
            if (REAPROX_PASSADAS_TUBO > 5) REAPROX_PASSADAS_TUBO = 5;
        }
    }
}
