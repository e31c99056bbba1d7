/*
 * Chooses, for every member of a cluster of tag entries, one option from that member's ranked
 * candidate list so that the pairwise compatibility test finds no conflict. Where that fails, it
 * applies the choice with the fewest violations found, writes the choices back into the shared
 * index array and returns how many entries changed. One state object carries the cluster, clocks,
 * pair caches, the incumbent and its cost through every step, and its methods are handed as
 * delegates to the search, filter, seed and memory helpers. Control runs from time and pair
 * budgets through optional starting points (inherited seed, recorded outcome, pattern memory) into
 * a loop that widens a block of ranks and searches it layer by layer, then to a short fallback
 * search with repair when nothing free was found. Counters go to the inheritance object, or to the
 * parallel context when one is present, and the run ends with summary log lines.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Windows.Interop;
using Artemis.Core;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Artemis.BackEnd.Detalhamento;
namespace DetalharAcessorios
{
    public partial class Detalhamento
    {
        /// <summary>
        /// comp holds indices into cols for the cluster's members; idx is indexed by those column
        /// indices and is updated in place with the chosen ranks. paresTestados enters as the
        /// running pair count and leaves as the state's count. terminal becomes true only after an
        /// uninterrupted search ends without a free combination. esgotado becomes true when an
        /// interrupted or memory-sourced result still has violations. When reguaJaAplicada is true,
        /// AplicarReguaNoClusterAcessorio is skipped.
        /// </summary>
        private int ResolverClusterIncrementalAcessorio(List<EscolhaAcessorioNego> cols, List<int> comp, int[] idx, ref long paresTestados, long msRestanteVista, out bool terminal, out bool esgotado, bool reguaJaAplicada = false)
        {
            // Every delegate built below (pair test, stop checks, Considerar, stagnation, leque
            // accessors) is bound to this one object, so they all read and update the same
            // counters, caches and incumbent.
            EstadoClusterNegoAcessorio estado = new EstadoClusterNegoAcessorio();
            estado.comp = comp;
            estado.dono = this;
            estado.cols = cols;
            terminal = false;
            esgotado = false;
            // k is the cluster size; all per-cluster arrays below are sized k and indexed by
            // position c within comp, not by column index, so comp[c] is needed to reach cols or
            // idx.
            estado.k = estado.comp.Count;
            estado.swc = RelogioMotor.StartNewNego("acessorio", estado.k);
            // Kept so the summary log can report only the pairs tested during this call, as
            // estado.pares minus this starting value.
            long paresIniciais = paresTestados;
            estado.sonda = new SondaClusterNego();
            estado.paradaT4 = ParadaRendimentoNego.Criar("acessorio", estado.k);
            // viaT0 labels where the next candidate handed to Considerar came from; each
            // non-search source sets it just before the call and restores "busca" right after.
            estado.viaT0 = "busca";
            estado.estT0 = null;
            estado.ctx = _tsCtxNegoAcessorio;
            // A section exists only when a parallel context exists; its presence later selects the
            // section-aware stop check and cuts the bit-domain memory budget to a sixth.
            estado.secao = estado.ctx != null ? estado.ctx.Secao : null;
            if (!reguaJaAplicada)
            {
                AplicarReguaNoClusterAcessorio(estado.cols, estado.comp, idx);
            }
            // Reuses the shared inheritance object when one is set; otherwise a fresh one is
            // created for these columns, and the false argument is passed as given.
            estado.h = _herancaNegoAcessorio ?? NovaHerancaNegociacaoAcessorio(estado.cols, false);
            // The same split recurs throughout: with no parallel context the counters live on the
            // inheritance object, while with one they accumulate in the context's H fields
            // instead.
            if (estado.ctx == null)
            {
                estado.h.Clusters++;
            }
            else
            {
                estado.ctx.HClusters++;
            }
            // Without persistence, memo cells, their count and the dead set are cleared, so
            // nothing learned by earlier clusters reaches this one; a parallel context requires
            // persistence and throws instead.
            if (!estado.h.Persistente)
            {
                if (estado.ctx != null)
                {
                    throw new InvalidOperationException("D-384: tarefa paralela sem heranca persistente");
                }
                estado.h.Memo.Clear();
                estado.h.Celulas = 0L;
                estado.h.Mortos.Clear();
            }
            else if (estado.ctx == null && estado.h.Celulas > estado.h.CelulasMax / 2L)
            {
                // Single-threaded and persistent: once the memo holds more than half its cell
                // limit, entries outside this cluster are released before the search adds more.
                SoltarMemoForaDoClusterAcessorio(estado.h, estado.comp);
            }
            // Inherited cell count and the description of inherited sets are computed only for the
            // heritage log line; a non-persistent object reports zero cells.
            long celulasHerdadas = estado.h.Persistente ? CelulasDoClusterAcessorio(estado.h, estado.comp) : 0L;
            string descricaoHerdados = DescreverConjuntosHerdadosAcessorio(estado.h, estado.comp);
            // Snapshot of the choices before any change, used only by the dump at the end to show
            // the starting state.
            int[] idxInicial = new int[estado.k];
            for (int c = 0; c < estado.k; c++)
            {
                idxInicial[c] = idx[estado.comp[c]];
            }

            // U[c] is the candidate list of the c-th member and E[c] its entry; maxLeque is the
            // longest list and bounds how far blocks grow, e.g. lists of 3, 7 and 5 give 7.
            estado.U = new List<PossibilidadeTagAcessorio>[estado.k];
            estado.E = new AlvoEntry[estado.k];
            int maxLeque = 0;
            for (int c = 0; c < estado.k; c++)
            {
                estado.U[c] = estado.cols[estado.comp[c]].leque;
                estado.E[c] = estado.cols[estado.comp[c]].entry;
                if (estado.U[c].Count > maxLeque)
                {
                    maxLeque = estado.U[c].Count;
                }
            }
            // Each member's exposed rank starts at -1, meaning none yet; in the block loop
            // ExporNegoAcessorio receives the last rank of each block per member.
            if (estado.ctx != null)
            {
                estado.ctx.Exposto = new int[estado.k];
                for (int c = 0; c < estado.k; c++)
                {
                    estado.ctx.Exposto[c] = -1;
                }
            }

            // Time ceiling: base allowance plus a per-tag allowance for each member beyond four,
            // capped by the absolute ceiling and then by the time left for the view with a 200 ms
            // floor; with k 6 it is base plus two per-tag allowances, and 50 ms left gives 200.
            estado.msTeto = NEGO_MS_CLUSTER_ACESSORIO + Math.Max(0, estado.k - 4) * NEGO_MS_POR_TAG_ACESSORIO;
            RelogioMotor.ContextoNego("acessorio", estado.k);
            if (estado.msTeto > NEGO_MS_TETO_ABS_ACESSORIO)
            {
                estado.msTeto = NEGO_MS_TETO_ABS_ACESSORIO;
            }
            if (estado.msTeto > msRestanteVista)
            {
                estado.msTeto = (int)Math.Max(200L, msRestanteVista);
            }
            // Window, post-free extension and node budget are clamped to at least 1, 1 and 1000,
            // so zero or negative settings still let blocks grow and searches run.
            int janela = Math.Max(1, NEGO_JANELA_ACESSORIO);
            int extensao = Math.Max(1, NEGO_EXTENSAO_POS_LIVRE_ACESSORIO);
            int orcamento = Math.Max(1000, NEGO_ORCAMENTO_ACESSORIO);
            estado.pares = paresTestados;
            // The pair ceiling is relative to the count at entry: at least 50000 more pair tests
            // are allowed in this call.
            estado.tetoPares = estado.pares + Math.Max(50000L, NEGO_ORC_PARES_ACESSORIO);
            estado.paresEstourados = false;
            estado.consultas = 0L;
            estado.novas = 0L;
            // A k by k grid of dictionaries, one slot per member pair, used by the state's pair
            // methods; the second grid exists only with a parallel context, and both start with
            // empty slots.
            estado.dPar = new Dictionary<long, byte>[estado.k, estado.k];
            estado.oPar = estado.ctx != null ? new Dictionary<long, byte>[estado.k, estado.k] : null;
            Action<long, long> notificarBits = new Action<long, long>(estado.NotificarBits);
            estado.bits = null;
            // The optional bit domain gets its memory from config, divided by six inside a section
            // with a 1 MB minimum; a forced byte ceiling of zero or more overrides it. Example: 60
            // MB becomes 10 MB, i.e. 10485760 bytes.
            if (DominioBitsCfg.Ligado())
            {
                long mb = DominioBitsCfg.Mb();
                if (estado.secao != null)
                {
                    mb = Math.Max(1L, mb / 6L);
                }
                int[] tamanhos = new int[estado.k];
                for (int c = 0; c < estado.k; c++)
                {
                    tamanhos[c] = estado.U[c].Count;
                }
                long tetoBytes = DominioBitsCfg.TetoBytesForcado >= 0L ? DominioBitsCfg.TetoBytesForcado : mb * 1024L * 1024L;
                estado.bits = new DominioBitsNego(estado.k, tamanhos, tetoBytes, null, null, notificarBits);
            }
            // The one pair test shared by the seed, the reconstructions, the filter and every
            // search below, so pair counting and caching go through the state.
            Func<int, int, int, int, bool> compativel = new Func<int, int, int, int, bool>(estado.ParCompativel);
            // -1 means no improvement seen yet; deadlines built from it clamp it to zero before
            // adding the stagnation window.
            estado.msUltMelhoraEst = -1L;
            estado.msEstag = ParadaPorEstagnacaoTeste.Efetivo();
            estado.estagnou = new Func<bool>(estado.EstagnouPorTempo);
            // When the probe arms, stagnation is judged by the probe and its Prazo also sets each
            // sub-search deadline; otherwise elapsed time since the last improvement decides.
            bool sondaArmada = estado.sonda.Armar("acessorio", estado.k);
            if (sondaArmada)
            {
                estado.estagnou = new Func<bool>(estado.EstagnouPelaSonda);
            }
            Func<bool> deveParar = estado.secao == null ? new Func<bool>(estado.DeveParar) : new Func<bool>(estado.DevePararNaSecao);
            // Incumbent reset: no free combination and every cost part at its maximum, so the
            // first real cost Considerar compares will be lower.
            estado.melhorLivre = null;
            estado.mlNota = int.MaxValue;
            estado.mlMaxFx = int.MaxValue;
            estado.mlSomaFx = int.MaxValue;
            estado.mlDist = double.MaxValue;
            Func<int[], bool> considerar = new Func<int[], bool>(estado.Considerar);

            // alvo is the number of ranks the loop aims to cover; it starts at one window and is
            // stretched once, after the first free combination, to that combination's block
            // ceiling plus the extension.
            int alvo = janela;
            bool alvoEsticado = false;
            int rankPrimeira = 0;
            string descricaoSemente = "desligada (cfg acessorio_negociacao_semente_herdada=false)";
            // Inherited seed: counts the attempt, builds the fixed-entry predicate (null when
            // there are no fixed entries, wrapped for parallel use when a context exists) and asks
            // for a combination from what earlier clusters settled.
            if (NEGO_SEMENTE_HERDADA_ACESSORIO)
            {
                if (estado.ctx == null)
                {
                    estado.h.SementesTentadas++;
                }
                else
                {
                    estado.ctx.HSementesTentadas++;
                }
                bool fusao;
                Func<int, int, bool> fixo = _fixosNegoAcessorio == null ? null : new Func<int, int, bool>(estado.EhFixo);
                if (estado.ctx != null)
                {
                    FixoParaleloNegoAcessorio paralelo = new FixoParaleloNegoAcessorio();
                    paralelo.estado = estado;
                    paralelo.fixo = fixo;
                    fixo = new Func<int, int, bool>(paralelo.EhFixo);
                }
                // fusao reports whether the seed came from merging earlier sets; it only feeds the
                // fusion counters when the seed is accepted.
                int[] semente = SementeHerdadaAcessorio(estado.comp, estado.U, idx, compativel, estado.h, janela, extensao, out descricaoSemente, out fusao, fixo);
                if (semente != null)
                {
                    estado.viaT0 = "semente";
                    bool aceita = considerar(semente);
                    estado.viaT0 = "busca";
                    // Acceptance by Considerar makes the seed the incumbent and stretches alvo
                    // now; e.g. window 10, a block ceiling of 20 for the seed's rank and extension
                    // 5 give alvo 25.
                    if (aceita)
                    {
                        if (estado.ctx == null)
                        {
                            estado.h.SementesAdotadas++;
                            if (fusao)
                            {
                                estado.h.FusoesSemeadas++;
                            }
                        }
                        else
                        {
                            estado.ctx.HSementesAdotadas++;
                            if (fusao)
                            {
                                estado.ctx.HFusoesSemeadas++;
                            }
                        }
                        rankPrimeira = RankDaCombinacaoNegoAcessorio(semente);
                        estado.sonda.RankPrimeira = rankPrimeira;
                        alvo = Math.Max(alvo, TetoDoBlocoNegoAcessorio(rankPrimeira, janela) + extensao);
                        alvoEsticado = true;
                        if (estado.paradaT4 != null)
                        {
                            estado.paradaT4.TetoBase = TetoDoBlocoNegoAcessorio(rankPrimeira, janela);
                        }
                    }
                    else
                    {
                        // A refused seed is only described in the log; alvo, rankPrimeira and the
                        // T4 base stay as they were.
                        descricaoSemente += " — RECUSADA na checagem final (nao entra como incumbente, o alvo nao estica)";
                    }
                }
            }

            // encerrado set to true skips the block loop entirely; semLivreMemoria holds a
            // non-free result from outcome memory or the shortcut, used only when no free
            // combination appears.
            bool encerrado = false;
            int[] semLivreMemoria = null;
            int choquesMemoria = 0;
            List<double> mediasU = new List<double>();
            List<double> mediasV = new List<double>();
            // Mean u and v of each member's candidates (0 for an empty list) form the shape
            // signature for outcome lookups and records, e.g. u values 1, 2, 3 give 2.
            for (int c = 0; c < estado.k; c++)
            {
                double somaU = 0d;
                double somaV = 0d;
                int quantos = 0;
                foreach (PossibilidadeTagAcessorio possibilidade in estado.U[c])
                {
                    somaU += possibilidade.uFim;
                    somaV += possibilidade.vFim;
                    quantos++;
                }
                mediasU.Add(quantos > 0 ? somaU / quantos : 0d);
                mediasV.Add(quantos > 0 ? somaV / quantos : 0d);
            }
            // 304.8 is millimetres per foot; when no tag height is set, the fallback height is
            // five scale feet, e.g. _escala 100 gives about 1.64.
            double escalaPes = _escala / 304.8;
            double alturaTag = _tagAlturaG > 0d ? _tagAlturaG : 5d * escalaPes;
            string tipo = "acessorio";

            // Outcome memory is consulted only in use mode and for clusters of two or more
            // members; free outcomes are keyed under the type name, non-free ones under the type
            // name plus "!".
            if (MemoriaDePadroesRevit.ModoUsar && estado.k >= 2)
            {
                long msInicio = estado.swc.ElapsedMilliseconds;
                string relato = "sem registro desta forma";
                DesfechoDeCluster.Registro registro = DesfechoDeCluster.Buscar(DesfechoDeCluster.Assinatura(tipo, mediasU, mediasV, 1d / escalaPes));
                if (registro != null)
                {
                    // If the seed already costs no more than the recorded outcome, the search ends
                    // here without reconstructing anything.
                    if (estado.melhorLivre != null && DesfechoDeCluster.NaoPior(new int[] { estado.mlNota, estado.mlMaxFx, estado.mlSomaFx }, estado.mlDist, registro))
                    {
                        encerrado = true;
                        relato = "a semente ja alcanca o custo da busca completa anterior";
                    }
                    else
                    {
                        // The recorded choice is mapped onto this cluster's candidate lists
                        // through the leque delegates and the shared pair test; relato receives
                        // the reconstruction's own report.
                        int[] reconstruida = DesfechoDeCluster.Reconstruir(registro, mediasU, mediasV, escalaPes, alturaTag, new Func<int, int>(estado.LequeContagem), new Func<int, int, double>(estado.LequeU), new Func<int, int, double>(estado.LequeV), compativel, out relato);
                        if (reconstruida != null)
                        {
                            int nota, maxFx, somaFx;
                            double dist;
                            // Cost is computed before Considerar so the comparison with the record
                            // holds even when Considerar refuses; the search ends only when the
                            // reconstruction is no worse and actually became the incumbent.
                            CustoDaCombinacaoNegoAcessorio(estado.U, reconstruida, out nota, out maxFx, out somaFx, out dist);
                            estado.viaT0 = "memoria de desfechos";
                            considerar(reconstruida);
                            estado.viaT0 = "busca";
                            bool naoPior = DesfechoDeCluster.NaoPior(new int[] { nota, maxFx, somaFx }, dist, registro);
                            encerrado = naoPior && estado.melhorLivre != null && estado.melhorLivre.SequenceEqual(reconstruida);
                            relato = (encerrado ? "reconstruido e aprovado" : naoPior ? "reconstruido, mas a semente era melhor ou o considerar recusou" : "reconstruido PIOR que o de antes - entra como incumbente") + " | custo " + CustoT0Acessorio(nota, maxFx, somaFx, dist);
                        }
                    }
                    // Appends the stored key, distance, search time and use count of the record so
                    // the log shows what was matched.
                    relato += string.Format(" | antes: chave {0}, dist {1:0.0} mm, {2} ms de busca, {3} uso(s)", string.Join<int>("/", registro.Chave), registro.Dist, registro.Ms, registro.Usos);
                }
                else if (estado.melhorLivre == null)
                {
                    // With no incumbent and no free record, a non-free record for the same shape
                    // is tried, reconstructed with the non-free leque accessors and the record's
                    // stored conflict count.
                    DesfechoDeCluster.Registro registroSemLivre = DesfechoDeCluster.Buscar(DesfechoDeCluster.Assinatura(tipo + "!", mediasU, mediasV, 1d / escalaPes));
                    if (registroSemLivre != null)
                    {
                        int choques;
                        int[] reconstruidaSemLivre = DesfechoDeCluster.Reconstruir(registroSemLivre, mediasU, mediasV, escalaPes, alturaTag, new Func<int, int>(estado.LequeContagemSemLivre), new Func<int, int, double>(estado.LequeUSemLivre), new Func<int, int, double>(estado.LequeVSemLivre), compativel, registroSemLivre.Chave[0], out choques, out relato);
                        if (reconstruidaSemLivre != null)
                        {
                            int nota, maxFx, somaFx;
                            double dist;
                            CustoDaCombinacaoNegoAcessorio(estado.U, reconstruidaSemLivre, out nota, out maxFx, out somaFx, out dist);
                            // Non-free keys lead with the conflict count and then the three cost
                            // parts, e.g. 2 conflicts and costs 5, 3, 9 give 2/5/3/9, matching how
                            // they are recorded at the end.
                            List<int> chave = new List<int> { choques };
                            chave.AddRange(new int[] { nota, maxFx, somaFx });
                            if (DesfechoDeCluster.NaoPior(chave.ToArray(), dist, registroSemLivre))
                            {
                                semLivreMemoria = reconstruidaSemLivre;
                                choquesMemoria = choques;
                                encerrado = true;
                                relato = string.Format("desfecho SEM livre reconstruido ({0} choque(s), custo {1})", choques, CustoT0Acessorio(nota, maxFx, somaFx, dist));
                            }
                            else
                            {
                                relato = "desfecho SEM livre reconstruido PIOR - busca normal";
                            }
                        }
                        // If the reconstruction did not end things, a short shortcut search runs
                        // over at most the first 150 ranks of each member, e.g. a list of 400 is
                        // cut to 150 and one of 40 stays 40.
                        if (!encerrado)
                        {
                            int[] limitesAtalho = new int[estado.k];
                            for (int c = 0; c < estado.k; c++)
                            {
                                limitesAtalho[c] = Math.Min(estado.U[c].Count, 150);
                            }
                            bool[][] mascaraAtalho = new bool[estado.k][];
                            for (int c = 0; c < estado.k; c++)
                            {
                                mascaraAtalho[c] = new bool[limitesAtalho[c]];
                                for (int r = 0; r < limitesAtalho[c]; r++)
                                {
                                    mascaraAtalho[c][r] = true;
                                }
                            }
                            // With fixed entries present, the full mask is replaced by one that
                            // excludes them.
                            if (_fixosNegoAcessorio != null)
                            {
                                mascaraAtalho = MascaraSemFixosNegoAcessorio(estado.k, limitesAtalho, estado.U, estado.E);
                            }
                            RelogioMotor relogioAtalho = RelogioMotor.StartNewNego();
                            bool livreAtalho, esgotouAtalho;
                            int choquesAtalho;
                            // The shortcut runs on its own clock with max(500, teto/10) ms, e.g.
                            // 3000 gives 500 and 8000 gives 800, seeded by a greedy pick over the
                            // same mask.
                            int[] atalho = BuscarMelhorCombinacaoAcessorio(estado.comp, estado.cols, mascaraAtalho, limitesAtalho, compativel, false, orcamento, SeedGulosoLivreAcessorio(estado.comp, estado.cols, mascaraAtalho, limitesAtalho, compativel), relogioAtalho, Math.Max(500, estado.msTeto / 10), out livreAtalho, out choquesAtalho, out esgotouAtalho, int.MaxValue, -1, -1, true, null, null, null);
                            if (atalho != null)
                            {
                                // A conflicted result, or any result while fixed entries exist, is
                                // repaired; it counts as free only if repair leaves zero
                                // conflicts.
                                if (!livreAtalho || _fixosNegoAcessorio != null)
                                {
                                    atalho = RepararResultadoNegoAcessorio(estado.comp, estado.U, estado.E, atalho, estado.msTeto, ref choquesAtalho);
                                    livreAtalho = choquesAtalho == 0;
                                }
                            }
                            // A free shortcut becomes the incumbent, but encerrado stays false, so
                            // the block loop still searches for a better one.
                            if (atalho != null && livreAtalho)
                            {
                                estado.viaT0 = "atalho (busca curta)";
                                considerar(atalho);
                                estado.viaT0 = "busca";
                                relato += " | atalho: a busca curta achou LIVRE (entra como incumbente)";
                            }
                            else if (atalho != null && choquesAtalho != int.MaxValue)
                            {
                                // A conflicted shortcut with a real count (int.MaxValue means
                                // none) ends the search only if its key is no worse than the
                                // non-free record.
                                int nota, maxFx, somaFx;
                                double dist;
                                CustoDaCombinacaoNegoAcessorio(estado.U, atalho, out nota, out maxFx, out somaFx, out dist);
                                if (DesfechoDeCluster.NaoPior(new int[] { choquesAtalho, nota, maxFx, somaFx }, dist, registroSemLivre))
                                {
                                    semLivreMemoria = atalho;
                                    choquesMemoria = choquesAtalho;
                                    encerrado = true;
                                    relato = string.Format("ATALHO forma sem livre conhecida: busca curta direto ({0} choque(s), custo {1}, {2} ms)", choquesAtalho, CustoT0Acessorio(nota, maxFx, somaFx, dist), relogioAtalho.ElapsedMilliseconds);
                                }
                                else
                                {
                                    relato += string.Format(" | atalho pior ({0} choque(s)) - busca normal", choquesAtalho);
                                }
                            }
                        }
                        // Appends the details of the non-free record that was matched.
                        relato += string.Format(" | antes: chave {0}, dist {1:0.0} mm, {2} ms de busca, {3} uso(s)", string.Join<int>("/", registroSemLivre.Chave), registroSemLivre.Dist, registroSemLivre.Ms, registroSemLivre.Usos);
                    }
                }
                // One log line per cluster reports whether outcome memory ended the search and how
                // long the lookup took.
                NegLogAcessorio(string.Format("  [PADRAO-DESFECHO] (acessorio) cluster [{0}] k={1}: {2} - {3} | {4} ms",
                    string.Join<long>(",", estado.comp.Select<int, long>(estado.IdDoAcessorioDesfecho)),
                    estado.k,
                    encerrado ? "USADO, busca encerrada" : "nao encerrou",
                    relato,
                    estado.swc.ElapsedMilliseconds - msInicio));
            }

            // Pattern memory is tried only when nothing has ended the search; it may look at 120
            // candidates with an incumbent and 400 without, and any exception becomes report text
            // rather than stopping the negotiation.
            if (!encerrado && MemoriaDePadroesRevit.ModoUsar)
            {
                bool temSemente = estado.melhorLivre != null;
                bool entrou = false;
                bool relaxado = false;
                Func<string> descreverSemente = new Func<string>(estado.DescreverSemente);
                string sementeAntes = temSemente ? descreverSemente() : "-";
                long msInicioUso = estado.swc.ElapsedMilliseconds;
                string relatoUso;
                int[] daMemoria = null;
                try
                {
                    daMemoria = TentarMemoriaAcessorio(estado.cols, estado.comp, estado.U, compativel, temSemente ? 120 : 400, out relatoUso);
                }
                catch (Exception ex)
                {
                    relatoUso = "erro: " + ex.Message;
                }
                // Read from UsoDaMemoria right after the attempt, so it reflects this call.
                relaxado = UsoDaMemoria.UltimoRelaxado;
                if (daMemoria != null)
                {
                    estado.viaT0 = relaxado ? "memoria de padroes (relaxado)" : "memoria de padroes";
                    considerar(daMemoria);
                    estado.viaT0 = "busca";
                    // With an incumbent or a relaxed match, the memory result is only a starting
                    // point and entrou records whether it displaced the incumbent; otherwise its
                    // acceptance ends the search.
                    if (temSemente || relaxado)
                    {
                        entrou = estado.melhorLivre != null && estado.melhorLivre.SequenceEqual(daMemoria);
                    }
                    else
                    {
                        encerrado = estado.melhorLivre != null;
                    }
                    if (!temSemente && !relaxado && !encerrado)
                    {
                        relatoUso += " | RECUSADO pelo considerar (congelada)";
                    }
                    if (relaxado)
                    {
                        relatoUso = relatoUso + " | PONTO DE PARTIDA relaxado " + (entrou ? "ENTROU" : "recusado") + " | semente antes: " + sementeAntes;
                    }
                }
                // The log distinguishes four results: ended the search, no approval with a seed, a
                // better starting point, or a seed that stayed better.
                NegLogAcessorio(string.Format("  [PADRAO-USO] (acessorio) cluster [{0}] k={1}: {2} | {3} ms",
                    string.Join<long>(",", estado.comp.Select<int, long>(estado.IdDoAcessorioUso)),
                    estado.k,
                    encerrado ? "USADO, busca encerrada - " + relatoUso : temSemente ? (daMemoria == null ? "com semente, nada aprovado, busca segue - " : entrou ? "PONTO DE PARTIDA (melhor que a semente), busca segue - " : "com semente, a semente era melhor, busca segue - ") + relatoUso : "nao usado, busca normal - " + relatoUso,
                    estado.swc.ElapsedMilliseconds - msInicioUso));
            }

            // rank is the layer bound; the first layer runs one unpinned sub-search at min(2,
            // bloco), and each later layer raises rank by one and pins each member in turn to rank
            // minus one.
            int rank = 2;
            bool primeiraCamada = true;
            // fronteira is the last rank fully covered and goes to the log and set records;
            // provadoAte is the last block the mutual filter proved has no free combination.
            int fronteira = 0;
            int camadas = 0;
            int subBuscas = 0;
            int melhorias = 0;
            int dobras = 0;
            int provadoAte = 0;
            int blocos = 0;
            int puladas = 0;
            int camadasProvadas = 0;
            int mortosHerdados = 0;
            int mortosFiltro = 0;
            int congeladas = 0;
            bool interrompido = false;
            bool porTempo = false;
            bool porRendimento = false;
            // Shared with every sub-search, which add node, completion and pruning counts; it is
            // also attached to the state and to the T4 stop.
            EstatisticaBuscaNegoAcessorio estatistica = new EstatisticaBuscaNegoAcessorio();
            estatistica.T4 = estado.paradaT4;
            estado.estT0 = estatistica;
            int[] limites = new int[estado.k];
            // Holds the most recent greedy free combination found while there was no incumbent,
            // offered to Considerar at the end if nothing better appeared.
            int[] gulosoBloco = null;
            bool[][] mascara = null;
            int bloco = 0;
            // Each pass covers a block made of the first bloco ranks of every member, then decides
            // whether to widen it.
            while (true)
            {
                if (encerrado)
                {
                    break;
                }
                CancelamentoRapido.AbortarSeCancelado();
                EfeitoTentativas.Pulso();
                // Stopping for time or pairs marks the run interrupted; porTempo is false only
                // when the pair budget was the cause.
                if (deveParar())
                {
                    interrompido = true;
                    porTempo = !estado.paresEstourados;
                    break;
                }
                // Block size is alvo capped by the longest list, e.g. alvo 10 and maxLeque 7 give
                // 7.
                bloco = Math.Min(alvo, maxLeque);
                blocos++;
                if (estado.paradaT4 != null)
                {
                    estado.paradaT4.AbrirBloco(alvoEsticado, estatistica.Nos, bloco, Math.Min(alvo, maxLeque), rank);
                }
                // Per-member limit is the block capped by that member's list, e.g. block 7 and a
                // list of 3 give 3.
                for (int c = 0; c < estado.k; c++)
                {
                    limites[c] = Math.Min(bloco, estado.U[c].Count);
                }
                // In parallel mode each member's last rank in the block is exposed, unless the rig
                // flag disables that.
                if (estado.ctx != null && !_rigExpostoSemJanelaAcessorio)
                {
                    for (int c = 0; c < estado.k; c++)
                    {
                        ExporNegoAcessorio(estado.ctx, c, limites[c] - 1);
                    }
                }
                // A fresh all-true mask per block is narrowed by inherited dead cells, fixed
                // entries and the mutual filter, whose counts add to the totals.
                mascara = new bool[estado.k][];
                for (int c = 0; c < estado.k; c++)
                {
                    mascara[c] = new bool[limites[c]];
                    for (int r = 0; r < limites[c]; r++)
                    {
                        mascara[c][r] = true;
                    }
                }
                mortosHerdados += AplicarMortosHerdadosNegoAcessorio(estado.h, estado.comp, limites, mascara, estado.U);
                congeladas += AplicarFixosNoBlocoNegoAcessorio(estado.k, limites, mascara, estado.U, estado.E);
                int mortosNoFiltro;
                bool filtroInterrompido;
                // The filter returns true when it shows that no free combination exists inside
                // this block; its dead cells are stored in the inheritance object for later
                // clusters.
                bool semLivreNoBloco = FiltroMutuoNegoAcessorio(estado.k, limites, mascara, compativel, deveParar, out mortosNoFiltro, out filtroInterrompido);
                mortosFiltro += mortosNoFiltro;
                GuardarMortosDoFiltroNegoAcessorio(estado.h, estado.comp, limites, mascara, estado.U);
                if (filtroInterrompido || deveParar())
                {
                    interrompido = true;
                    porTempo = !estado.paresEstourados;
                    break;
                }
                // A block with no free combination is covered as a whole: rank jumps past it so
                // the next block starts its layers at bloco+1, e.g. block 10 with rank 4 gives
                // rank 11 and fronteira 10.
                if (semLivreNoBloco)
                {
                    fronteira = bloco;
                    if (rank <= bloco)
                    {
                        rank = bloco + 1;
                    }
                    primeiraCamada = false;
                    provadoAte = bloco;
                }
                else
                {
                    // In the first layer the bound is pulled down to the block size, e.g. block 1
                    // runs the first layer at rank 1.
                    if (primeiraCamada && rank > bloco)
                    {
                        rank = bloco;
                    }
                    int[] guloso = null;
                    int rankGuloso = int.MaxValue;
                    // The greedy pick is only built while there is no incumbent, and its rank
                    // decides from which layer on it may serve as the search's incumbent.
                    if (estado.melhorLivre == null)
                    {
                        guloso = SeedGulosoLivreAcessorio(estado.comp, estado.cols, mascara, limites, compativel);
                        if (guloso != null)
                        {
                            rankGuloso = RankDaCombinacaoNegoAcessorio(guloso);
                            gulosoBloco = guloso;
                        }
                    }
                    // Per-block floor: Comparar returning 2 marks that member proved for the rest
                    // of the block, and 1 skips only this pinned sub-search; both avoid a search
                    // that cannot beat the incumbent.
                    PisoDoBlocoNegoAcessorio piso = new PisoDoBlocoNegoAcessorio(this, estado.U, mascara, limites, IAPosSemMonoAcessorio(estado.cols, estado.comp));
                    bool[] provados = new bool[estado.k];
                    for (; rank <= bloco; rank++)
                    {
                        if (deveParar())
                        {
                            interrompido = true;
                            porTempo = !estado.paresEstourados;
                            break;
                        }
                        // First layer: no pinned member, and the inner loop runs once with id -1;
                        // later layers pin each member id to rank minus one.
                        int rankFixo = primeiraCamada ? -1 : rank - 1;
                        int inicio = primeiraCamada ? -1 : 0;
                        int fim = primeiraCamada ? -1 : estado.k - 1;
                        // A layer is proved without search only if it is pinned, an incumbent
                        // exists, and every member was skipped by the floor; any dead pinned cell
                        // or any actual search clears this.
                        bool camadaProvada = !primeiraCamada && estado.melhorLivre != null;
                        for (int id = inicio; id <= fim; id++)
                        {
                            if (id >= 0)
                            {
                                // Members whose list ends before the pinned rank, or that the
                                // floor already proved, need no sub-search in this layer.
                                if (rankFixo >= limites[id] || provados[id])
                                {
                                    continue;
                                }
                                if (!mascara[id][rankFixo])
                                {
                                    camadaProvada = false;
                                    continue;
                                }
                                if (estado.melhorLivre != null)
                                {
                                    int comparacao = piso.Comparar(id, rankFixo, estado.mlNota, estado.mlMaxFx, estado.mlSomaFx, estado.mlDist);
                                    if (comparacao == 2)
                                    {
                                        provados[id] = true;
                                        puladas++;
                                        continue;
                                    }
                                    if (comparacao == 1)
                                    {
                                        camadaProvada = false;
                                        puladas++;
                                        continue;
                                    }
                                }
                                camadaProvada = false;
                            }
                            // The search gets the free incumbent if one exists, else the greedy
                            // pick once the layer reaches its rank, else none.
                            int[] incumbente = estado.melhorLivre ?? (rankGuloso <= rank ? guloso : null);
                            // T4 yield control: the layer and rank are recorded, and crossing its
                            // frontier stops the whole run as a yield stop rather than a time
                            // stop.
                            if (estado.paradaT4 != null)
                            {
                                estado.paradaT4.R = rank;
                                estado.paradaT4.RankPrimeira = rankPrimeira;
                                estado.paradaT4.AbrirSe(rank, estatistica.Nos);
                                if (estado.paradaT4.CruzouNaFronteira(estatistica.Nos, estado.swc.ElapsedMilliseconds, estado.melhorLivre))
                                {
                                    interrompido = true;
                                    porTempo = false;
                                    porRendimento = true;
                                    break;
                                }
                            }
                            bool achouLivre, estourou;
                            int violacoesBusca;
                            // Deadline: the probe's Prazo when armed; else, with a stagnation
                            // window, min(teto, last improvement plus window), e.g. teto 5000,
                            // improvement at 1200 and window 800 give 2000; else teto.
                            int[] achada = BuscarMelhorCombinacaoAcessorio(estado.comp, estado.cols, mascara, limites, compativel, true, orcamento, incumbente, estado.swc, sondaArmada ? estado.sonda.Prazo(estado.msTeto, estado.msUltMelhoraEst, estado.msEstag) : estado.msEstag > 0 ? (int)Math.Min(estado.msTeto, Math.Max(0L, estado.msUltMelhoraEst) + estado.msEstag) : estado.msTeto, out achouLivre, out violacoesBusca, out estourou, rank, rankFixo, id, false, estatistica, estado.bits, null);
                            subBuscas++;
                            // An improvement counts only when the search found a free combination
                            // and Considerar accepted it.
                            if (achada != null && achouLivre && considerar(achada))
                            {
                                melhorias++;
                                // The first free combination fixes rankPrimeira and stretches alvo
                                // once, unless the seed already did.
                                if (rankPrimeira == 0)
                                {
                                    rankPrimeira = RankDaCombinacaoNegoAcessorio(estado.melhorLivre);
                                    estado.sonda.RankPrimeira = rankPrimeira;
                                    if (!alvoEsticado)
                                    {
                                        alvo = Math.Max(alvo, TetoDoBlocoNegoAcessorio(rankPrimeira, janela) + extensao);
                                        alvoEsticado = true;
                                    }
                                }
                            }
                            // A sub-search cut by the T4 node budget either stops the run or, via
                            // id--, repeats the same member with the same bound.
                            if (estado.paradaT4 != null)
                            {
                                estado.paradaT4.NoPendente = -1L;
                                if (estourou && estatistica.UltimaPorT4)
                                {
                                    if (estado.paradaT4.DeveParar(estatistica.Nos))
                                    {
                                        interrompido = true;
                                        porTempo = false;
                                        porRendimento = true;
                                        break;
                                    }
                                    id--;
                                    continue;
                                }
                            }
                            // Other overruns stop the run on time or on the stop check; otherwise
                            // the node budget doubles and the same member is retried, saturating
                            // at int.MaxValue above 1073741823 to avoid overflow, e.g. 1000
                            // becomes 2000.
                            if (estourou)
                            {
                                if (estatistica.UltimaPorTempo || deveParar())
                                {
                                    interrompido = true;
                                    porTempo = !estado.paresEstourados;
                                    break;
                                }
                                orcamento = orcamento >= 1073741823 ? int.MaxValue : orcamento * 2;
                                dobras++;
                                id--;
                            }
                        }
                        if (interrompido)
                        {
                            break;
                        }
                        // A finished layer moves the frontier to its rank and ends the unpinned
                        // first layer.
                        camadas++;
                        fronteira = rank;
                        primeiraCamada = false;
                        // A proved layer covers the rest of the block: e.g. rank 5 and block 9 add
                        // 4 proved layers and set rank 9, so the loop's increment to 10 leaves the
                        // block.
                        if (camadaProvada && rank < bloco)
                        {
                            camadasProvadas += bloco - rank;
                            camadas += bloco - rank;
                            fronteira = bloco;
                            rank = bloco;
                        }
                    }
                    if (interrompido)
                    {
                        break;
                    }
                }
                // Once the block covers the longest list, every rank has been considered and the
                // loop ends.
                if (bloco >= maxLeque)
                {
                    break;
                }
                // Since bloco is min(alvo, maxLeque), bloco below alvo here means alvo was
                // stretched during this block, so the loop widens once more; without an incumbent
                // alvo moves one window on, e.g. block 10 and window 10 give 20.
                if (estado.melhorLivre != null)
                {
                    if (bloco < alvo)
                    {
                        continue;
                    }
                    break;
                }
                alvo = bloco + janela;
            }

            // Hands the pair count back to the caller before any further logging.
            paresTestados = estado.pares;
            if (estado.bits != null)
            {
                estado.bits.Fechar();
            }
            // Search totals go to the inheritance object or to the parallel context, with the same
            // split as at the start.
            if (estado.ctx == null)
            {
                estado.h.Consultas += estado.consultas;
                estado.h.Novas += estado.novas;
                estado.h.MortosHerdados += mortosHerdados;
                estado.h.MortosFiltro += mortosFiltro;
            }
            else
            {
                estado.ctx.HConsultas += estado.consultas;
                estado.ctx.HNovas += estado.novas;
                estado.ctx.HMortosHerdados += mortosHerdados;
                estado.ctx.HMortosFiltro += mortosFiltro;
            }
            // Thrown only after counters are merged, so a failed sibling task aborts this one
            // without losing its totals.
            if (estado.secao != null && estado.secao.Aborto)
            {
                throw new OperationCanceledException("D-384: tarefa irma falhou");
            }
            // Logs the stagnation stop when the active stagnation check reports it, with the
            // probe's own suffix.
            if (estado.estagnou())
            {
                NegLogAcessorio(string.Format("  [ESTAGNACAO-TESTE] (acessorio) cluster [{0}] k={1}: parou em {2} ms, ultima melhoria em {3} ms (janela {4} ms, teto {5} ms)",
                    string.Join<long>(",", estado.comp.Select<int, long>(estado.IdDoAcessorioEstagnacao)),
                    estado.k,
                    estado.swc.ElapsedMilliseconds,
                    estado.msUltMelhoraEst,
                    estado.msEstag,
                    estado.msTeto) + estado.sonda.SufixoEstagnacao(estado.msUltMelhoraEst, estado.msEstag));
            }

            int[] resultado = null;
            bool livre = false;
            bool parcial = false;
            int violacoes = 0;
            // With no free incumbent, the last greedy free pick gets a final chance through
            // Considerar.
            if (estado.melhorLivre == null && gulosoBloco != null)
            {
                estado.viaT0 = "guloso do bloco (D-104)";
                considerar(gulosoBloco);
            }
            // A conflicted result from memory or the shortcut is used only when no free
            // combination exists; it is repaired when fixed entries exist and is always reported
            // as partial.
            if (estado.melhorLivre == null && semLivreMemoria != null)
            {
                resultado = semLivreMemoria;
                livre = false;
                violacoes = choquesMemoria;
                if (_fixosNegoAcessorio != null)
                {
                    resultado = RepararResultadoNegoAcessorio(estado.comp, estado.U, estado.E, resultado, estado.msTeto, ref violacoes);
                    livre = violacoes == 0;
                }
                parcial = true;
                esgotado = !livre;
                paresTestados = estado.pares;
            }
            else if (estado.melhorLivre != null)
            {
                // The free incumbent wins; it counts as partial only when the search was
                // interrupted before covering its target.
                resultado = estado.melhorLivre;
                livre = true;
                parcial = interrompido;
            }
            else
            {
                // Final fallback: a short search over the last block's limits, with fixed entries
                // removed from the mask and the same max(500, teto/10) ms rule as the shortcut.
                bool[][] mascaraFinal = new bool[estado.k][];
                for (int c = 0; c < estado.k; c++)
                {
                    mascaraFinal[c] = new bool[limites[c]];
                    for (int r = 0; r < limites[c]; r++)
                    {
                        mascaraFinal[c][r] = true;
                    }
                }
                if (_fixosNegoAcessorio != null)
                {
                    mascaraFinal = MascaraSemFixosNegoAcessorio(estado.k, limites, estado.U, estado.E);
                }
                RelogioMotor relogioFinal = RelogioMotor.StartNewNego();
                int msFinal = Math.Max(500, estado.msTeto / 10);
                // Marks for the probe the elapsed time at which the fallback began.
                estado.sonda.FbBaseMs = estado.swc.ElapsedMilliseconds;
                bool esgotouFinal;
                resultado = BuscarMelhorCombinacaoAcessorio(estado.comp, estado.cols, mascaraFinal, limites, compativel, false, orcamento, SeedGulosoLivreAcessorio(estado.comp, estado.cols, mascaraFinal, limites, compativel), relogioFinal, msFinal, out livre, out violacoes, out esgotouFinal, int.MaxValue, -1, -1, true, null, null, estado.sonda.SeGravando);
                if (resultado != null)
                {
                    if (!livre || _fixosNegoAcessorio != null)
                    {
                        // The result is cloned before repair only while the probe records, so the
                        // probe can tell whether repair changed it and log the repaired cost.
                        int[] antesDoReparo = estado.sonda.Gravando ? (int[])resultado.Clone() : null;
                        resultado = RepararResultadoNegoAcessorio(estado.comp, estado.U, estado.E, resultado, estado.msTeto, ref violacoes);
                        livre = violacoes == 0;
                        if (antesDoReparo != null && estado.sonda.ReparoMudou(antesDoReparo, resultado))
                        {
                            int nota, maxFx, somaFx;
                            double dist;
                            CustoDaCombinacaoNegoAcessorio(estado.U, resultado, out nota, out maxFx, out somaFx, out dist);
                            estado.sonda.Reparo(estado.swc.ElapsedMilliseconds, violacoes, CustoT0Acessorio(nota, maxFx, somaFx, dist));
                        }
                    }
                    else if (estado.ctx != null)
                    {
                        // Records for the parallel context that repair was skipped because the
                        // fallback was already free and no fixed entries exist.
                        estado.ctx.PulouReparoSemFixos = true;
                    }
                }
                // terminal is set only after an uninterrupted run, i.e. the whole universe was
                // searched and the result still has violations; an interrupted run sets esgotado
                // instead.
                if (interrompido)
                {
                    parcial = true;
                    esgotado = !livre;
                }
                else
                {
                    terminal = !livre;
                }
                paresTestados = estado.pares;
            }
            // A free result that did not come from the incumbent is reported to the probe as a
            // fallback improvement with its cost.
            if (estado.melhorLivre == null && livre && resultado != null)
            {
                int nota, maxFx, somaFx;
                double dist;
                CustoDaCombinacaoNegoAcessorio(estado.U, resultado, out nota, out maxFx, out somaFx, out dist);
                estado.sonda.Melhoria(estado.swc.ElapsedMilliseconds, estatistica.Nos, "fallback (busca curta/reparo)", CustoT0Acessorio(nota, maxFx, somaFx, dist), true);
            }
            // In learn or use mode, outcomes with a real violation count are recorded under the
            // same keys the lookups above use: free under the type name, non-free under type plus
            // "!" with the conflict count leading the key.
            if (resultado != null && estado.k >= 2 && violacoes != int.MaxValue)
            {
                string modo = MemoriaDePadroesRevit.Modo;
                if (modo == "aprender" || modo == "usar")
                {
                    int nota, maxFx, somaFx;
                    double dist;
                    CustoDaCombinacaoNegoAcessorio(estado.U, resultado, out nota, out maxFx, out somaFx, out dist);
                    if (livre)
                    {
                        DesfechoDeCluster.Gravar(tipo, mediasU, mediasV, escalaPes, resultado, new Func<int, int, double>(estado.LequeUGravar), new Func<int, int, double>(estado.LequeVGravar), new int[] { nota, maxFx, somaFx }, dist, estado.swc.ElapsedMilliseconds);
                    }
                    else
                    {
                        List<int> chaveSemLivre = new List<int> { violacoes };
                        chaveSemLivre.AddRange(new int[] { nota, maxFx, somaFx });
                        DesfechoDeCluster.Gravar(tipo + "!", mediasU, mediasV, escalaPes, resultado, new Func<int, int, double>(estado.LequeUGravarSemLivre), new Func<int, int, double>(estado.LequeVGravarSemLivre), chaveSemLivre.ToArray(), dist, estado.swc.ElapsedMilliseconds);
                    }
                }
            }

            // Writes each member's choice back to idx and counts changes; a null result leaves idx
            // untouched and returns 0.
            int movimentos = 0;
            if (resultado != null)
            {
                for (int c = 0; c < estado.k; c++)
                {
                    if (idx[estado.comp[c]] != resultado[c])
                    {
                        idx[estado.comp[c]] = resultado[c];
                        movimentos++;
                    }
                }
            }
            // In parallel mode the set waits in the context; otherwise it is appended with Id
            // equal to its position in the list, and every member column is mapped to that Id.
            if (estado.ctx != null)
            {
                estado.ctx.Conj = new ConjuntoPendenteNegoAcessorio { Tags = estado.k, Fronteira = fronteira, Livre = livre, Comp = estado.comp.ToArray() };
            }
            else
            {
                ConjuntoNegociadoAcessorio conjunto = new ConjuntoNegociadoAcessorio { Id = estado.h.Conjuntos.Count, Tags = estado.k, Fronteira = fronteira, Livre = livre };
                estado.h.Conjuntos.Add(conjunto);
                for (int c = 0; c < estado.k; c++)
                {
                    estado.h.ConjuntoDe[estado.comp[c]] = conjunto.Id;
                }
            }
            estado.swc.Stop();

            // Column ids for the summary lines, produced by the state's resolver.
            string idsCluster = string.Join<long>(",", estado.comp.Select<int, long>(estado.IdDoAcessorioResumo));
            string desfecho;
            // Four outcomes: free and complete, free but stopped early, conflicted and stopped
            // early, or conflicted with the whole universe searched.
            if (livre && !parcial)
            {
                desfecho = string.Format("combinacao LIVRE, {0} movimento(s)", movimentos);
            }
            else if (livre)
            {
                desfecho = string.Format("combinacao LIVRE, {0} movimento(s) — o {1} encerrou a procura por uma MELHOR", movimentos, porRendimento ? "PARADA POR RENDIMENTO (T4, nego_parada_modo=ligado)" : porTempo ? "teto de TEMPO" : "orcamento de pares");
            }
            else if (parcial)
            {
                desfecho = string.Format("{0} sem combinacao livre (esgotamento NAO provado) — aplicada a melhor achada ({1} violacao(oes)), {2} movimento(s)", porRendimento ? "PARADA POR RENDIMENTO (T4, nego_parada_modo=ligado)" : porTempo ? "teto de TEMPO" : "orcamento de pares", violacoes == int.MaxValue ? -1 : violacoes, movimentos);
            }
            else
            {
                desfecho = string.Format("SEM combinacao livre no universo inteiro (PROVADO) — aplicada a de menos violacoes ({0}), {1} movimento(s)", violacoes == int.MaxValue ? -1 : violacoes, movimentos);
            }
            // Summary line: ceiling, target, layers, sub-searches and blocks, swept frontier, node
            // and pruning counts, floor skips, pair and consultation counts, elapsed time and
            // outcome.
            NegLogAcessorio(string.Format("  [NEGOCIA-ACESSORIO] cluster [{0}] k={1} INCREMENTAL teto={2}ms: alvo {3} (bloco {4}{5}), {6} camada(s) de passo 1 ({7} sub-busca(s)) em {8} bloco(s), fronteira rank<{9} varrida INTEIRA{10} | busca: {11:N0} no(s), {12:N0} combinacao(oes) completa(s), podas {13:N0} conflito + {14:N0} custo + {15:N0} beco{16}, piso: {17:N0} sub-busca(s) pulada(s) e {18} camada(s) provada(s) sem busca | {19:N0} par(es) novo(s), {20:N0} consulta(s), {21}ms -> {22}",
                idsCluster,
                estado.k,
                estado.msTeto,
                Math.Min(alvo, maxLeque),
                janela,
                rankPrimeira > 0 ? string.Format(", 1a livre no rank {0}, +{1} uma unica vez", rankPrimeira, extensao) : ", nenhuma livre",
                camadas,
                subBuscas,
                blocos,
                fronteira,
                provadoAte > 0 ? string.Format(" (o filtro mutuo PROVOU ausencia ate rank<{0})", provadoAte) : "",
                estatistica.Nos,
                estatistica.Completas,
                estatistica.PodaConflito,
                estatistica.PodaCusto,
                estatistica.PodaBeco,
                dobras > 0 ? string.Format(", orcamento de nos DOBRADO {0}x", dobras) : "",
                puladas,
                camadasProvadas,
                estado.pares - paresIniciais,
                estado.consultas,
                estado.swc.ElapsedMilliseconds,
                desfecho));
            // Consultations answered by the memo are those not counted as new, e.g. 1000
            // consultations with 250 new give 750 and 75%.
            long respondidasMemo = estado.consultas - estado.novas;
            NegLogAcessorio(string.Format("  [NEGOCIA-ACESSORIO] heranca: conjunto [{0}] | {1} | memo herdado {2:N0} celula(s), {3:N0} de {4:N0} consulta(s) respondidas pelo memo ({5:P0}) | mortos: {6:N0} herdado(s), {7:N0} pelo filtro{10} | semente: {8}{9}",
                idsCluster,
                descricaoHerdados,
                celulasHerdadas,
                respondidasMemo,
                estado.consultas,
                estado.consultas > 0L ? (double)respondidasMemo / (double)estado.consultas : 0d,
                mortosHerdados,
                mortosFiltro,
                descricaoSemente,
                estado.h.Persistente ? "" : " | memo e mortos por CLUSTER (cfg acessorio_negociacao_heranca=false)",
                SufixoCongeladasHerancaAcessorio(congeladas)));
            // Emits any lines the probe gathered during the search before its own summary lines.
            if (estado.sonda.TemLinhasNovas)
            {
                foreach (string linha in estado.sonda.LinhasNovas(idsCluster, estado.swc.ElapsedMilliseconds))
                {
                    NegLogAcessorio(linha);
                }
            }
            NegLogAcessorio(estado.sonda.LinhaMelhorias("acessorio", idsCluster, estado.k, estatistica.Nos, estado.consultas));
            if (estado.paradaT4 != null)
            {
                Func<int[], string> descrever = new Func<int[], string>(estado.DescreverCombinacao);
                Func<int[], long> rankear = new Func<int[], long>(estado.RankDaCombinacao);
                NegLogAcessorio(estado.paradaT4.Linha(idsCluster, estatistica.Nos, estado.swc.ElapsedMilliseconds, estado.melhorLivre != null, descrever, rankear, estado.melhorLivre));
            }
            NegLogAcessorio(estado.sonda.LinhaTempo("acessorio", idsCluster, estado.k, estado.swc.ElapsedMilliseconds, estatistica.Nos, estado.consultas, estado.novas));
            // The dump runs only when DumpClusterNego.Deve accepts the elapsed time, and it uses
            // the snapshot taken before any change.
            if (DumpClusterNego.Deve(estado.swc.ElapsedMilliseconds))
            {
                DumparClusterAcessorio(estado.cols, estado.comp, idxInicial, estado.U, estado.E, estado.h, estado.ctx, estado.swc.ElapsedMilliseconds);
            }
            // The return value is the number of members whose rank changed, not the number of
            // violations.
            return movimentos;
        }
    }
}
