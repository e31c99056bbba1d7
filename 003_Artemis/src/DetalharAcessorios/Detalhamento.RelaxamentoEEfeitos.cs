using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using WpfColor = System.Windows.Media.Color;
using WpfMedia = System.Windows.Media;
using WinWpfColor = System.Windows.Media.Color;
using WinMedia = System.Windows.Media;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Windows.Interop;
using Artemis.BackEnd.Detalhamento;
using Artemis.Core;
using Artemis.Acesso;

namespace DetalharAcessorios
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Relaxamento de UM cluster sem arranjo livre: tira, uma a uma, a tag com mais pares em choque
        /// (ver ContarConflitosPorTagNegoAcessorio) e recoloca o RESTO com ResolverClusterIncrementalAcessorio;
        /// para quando o resto fica LIVRE, quando o resolvedor estoura ou nos limites de segurança
        /// (NEGO_RELAX_MAX_ACESSORIO / NEGO_RELAX_MS_ACESSORIO). Cada tirada tenta depois UMA vez sozinha contra
        /// o resto + fixos de fora; com o reparo local ligado, o arranjo final passa pelo reparo. Só é aceito se
        /// a gravidade não piorar; senão volta o arranjo anterior. Devolve quantas tags saíram da posição anterior.
        /// </summary>
        private int RelaxarTerminalNegoAcessorio(List<EscolhaAcessorioNego> cols, List<int> comp, int[] idx,
            ref long paresTestados, Func<List<(PossibilidadeTagAcessorio poss, AlvoEntry entry)>> fixosDeFora)
        {
            // The time cap applies to the whole relaxation: the removal loop, the re-placement of
            // the rest and the final local repair all draw on this one clock.
            RelogioMotor relogio = RelogioMotor.StartNew();
            int n = comp.Count;
            // A positive NEGO_RELAX_MS_ACESSORIO overrides the formula. Otherwise the cap grows
            // with cluster size past 4 tags and is clipped at NEGO_MS_TETO_ABS_ACESSORIO. For
            // example, with n = 10 the budget is the cluster base plus 6 times the per-tag step.
            int tetoMs = NEGO_RELAX_MS_ACESSORIO > 0
                ? NEGO_RELAX_MS_ACESSORIO
                : Math.Min(NEGO_MS_TETO_ABS_ACESSORIO, NEGO_MS_CLUSTER_ACESSORIO + Math.Max(0, n - 4) * NEGO_MS_POR_TAG_ACESSORIO);

            // guarda o arranjo atual do cluster (para voltar a ele se o relaxamento piorar)
            int[] idxCong = new int[n];
            var lequeC = new List<PossibilidadeTagAcessorio>[n];
            var entryC = new AlvoEntry[n];
            var possC = new PossibilidadeTagAcessorio[n];
            for (int k = 0; k < n; k++)
            {
                // The previous positions are snapshotted here because the resolver calls below
                // write into idx in place. This is the only way back if the result gets worse.
                idxCong[k] = idx[comp[k]];
                lequeC[k] = cols[comp[k]].leque;
                entryC[k] = cols[comp[k]].entry;
                // The chosen possibility object is kept by reference as well as by index. The
                // rollback looks it up again with IndexOf, and the move count compares references.
                possC[k] = lequeC[k][idxCong[k]];
            }
            // The baseline severity must be measured with the same outside fixed tags as the final
            // measurement. Otherwise the comparison between before and after is not like for like.
            DefinirFixosNegoAcessorio(fixosDeFora());
            int gCong = GravidadeTotalNegoAcessorio(lequeC, entryC, idxCong);
            // The fixed tags are reset to null after every use, so no later call sees a stale set
            // of fixed tags.
            DefinirFixosNegoAcessorio(null);

            // loop de relaxamento: tira uma tag por vez e recoloca o resto
            var resto = new List<int>(comp);
            var tiradas = new List<int>();
            var logTiradas = new List<string>();
            bool liberouLivre = false, estourou = false;
            _nRelaxAcessorio++;
            // The removal limit is at least 1 even when NEGO_RELAX_MAX_ACESSORIO is 0 or negative,
            // so the loop always tries at least one removal. Fewer than 2 tags left means there is
            // nothing left to contest.
            while (resto.Count >= 2 && tiradas.Count < Math.Max(1, NEGO_RELAX_MAX_ACESSORIO))
            {
                // The clock is checked before each removal. If time runs out, the loop stops with
                // the current arrangement, and acceptance below still guards the result.
                if (relogio.ElapsedMilliseconds >= tetoMs) { estourou = true; break; }

                // tirada greedy: a tag com MAIS pares em choque contra as que seguem no resto —
                // ver ContarConflitosPorTagNegoAcessorio.
                long[] tst;
                // At least the first 10 positions of each fan are compared.
                long[] conf = ContarConflitosPorTagNegoAcessorio(cols, resto, Math.Max(10, NEGO_RELAX_RANK_CONTAGEM_ACESSORIO), out tst);
                int melhor = 0;
                // The strict > keeps the first index on ties, so the tag removed on a tie is the
                // earliest one in resto.
                for (int m = 1; m < resto.Count; m++)
                    if (conf[m] > conf[melhor]) melhor = m;
                // ranking do que se TIROU (log): as 5 maiores contagens
                var rankAc = System.Linq.Enumerable.Range(0, resto.Count).OrderByDescending(m => conf[m]).Take(5)
                    .Select(m => string.Format("{0}={1:N0}/{2:N0}", cols[resto[m]].id, conf[m], tst[m]));
                logTiradas.Add(string.Format("tirada {0}: {1} ({2:N0} par(es) em choque) | ranking: {3}",
                    tiradas.Count + 1, cols[resto[melhor]].id, conf[melhor], string.Join(" · ", rankAc)));
                tiradas.Add(resto[melhor]);
                resto.RemoveAt(melhor);
                // With one tag or none left, there are no pairs to check, so the rest counts as
                // free without calling the resolver.
                if (resto.Count < 2) { liberouLivre = true; break; }   // nada mais para disputar vaga: tudo livre

                // recoloca o RESTO
                long resteMs = Math.Max(1000L, tetoMs - relogio.ElapsedMilliseconds);
                DefinirFixosNegoAcessorio(fixosDeFora());
                // The rest is sorted on a copy, so resto keeps its own order for the greedy
                // ranking in the next round.
                var restoOrd = new List<int>(resto); restoOrd.Sort();
                bool achou, pareOuOut;
                try
                {
                    // The try/finally makes sure the fixed tags are cleared even when the resolver
                    // throws.
                    ResolverClusterIncrementalAcessorio(cols, restoOrd, idx, ref paresTestados, resteMs, out achou, out pareOuOut, false);
                }
                finally { DefinirFixosNegoAcessorio(null); }

                // "Not found and no stop" means the resolver placed the whole rest without
                // clashes. That is the success exit.
                if (!achou && !pareOuOut) { liberouLivre = true; break; }   // o resto INTEIRO coube LIVRE
                // A budget stop ends relaxation; the removed tags are still re-placed one by one
                // below.
                if (pareOuOut) { estourou = true; break; }
            }

            // cada tirada tenta UMA vez sozinha contra o resto (já recolocado) + fixos de fora
            int relaxConvergidos = 0;
            // Tags settled earlier become fixed for the ones that follow, so the removed tags are
            // re-placed in the order they were taken out, against a growing set.
            var restoSet = new HashSet<int>(resto);   // resto recolocado; cada tirada resolvida entra também
            foreach (int iTirada in tiradas)
            {
                var fixos = fixosDeFora();
                foreach (int v in restoSet)
                    fixos.Add((cols[v].leque[idx[v]], cols[v].entry));
                DefinirFixosNegoAcessorio(fixos);   // resto INTEIRO (já recolocado) + tiradas já resolvidas como fixas
                // A local copy is made because idx[...] is an array element, and the result is
                // written back straight after.
                int localIdx = idx[iTirada];
                int convLoc = ResolverSozinhaContraFixosAcessorio(cols[iTirada], ref localIdx);
                idx[iTirada] = localIdx;
                DefinirFixosNegoAcessorio(null);
                // A result of 0 or more counts as a free re-placement; a negative result leaves
                // the tag in clash, and that is only counted.
                if (convLoc >= 0) relaxConvergidos++;
                // A removed tag joins the fixed set whether it ended free or not.
                restoSet.Add(iTirada);
            }

            // arranjo final do cluster (com reparo local, se ligado) e sua gravidade
            int[] idxFinal = new int[n];
            for (int k = 0; k < n; k++)
                idxFinal[k] = idx[comp[k]];
            // The outside fixed tags stay set through the repair and the final severity
            // measurement, to match the gCong measurement.
            DefinirFixosNegoAcessorio(fixosDeFora());
            if (NEGO_REPARO_LOCAL_ACESSORIO)
            {
                int repMovs, repClusters, repPassos;
                long repPares;
                // The repair gets at least 1 s, with the same lower limit used for re-placing the
                // rest.
                idxFinal = RepararLocalNegoAcessorio(lequeC, entryC, idxFinal, (int)Math.Max(1000L, tetoMs - relogio.ElapsedMilliseconds),
                    out repMovs, out repClusters, out repPassos, out repPares);
            }
            int gDepois = GravidadeTotalNegoAcessorio(lequeC, entryC, idxFinal);
            DefinirFixosNegoAcessorio(null);

            // só aceita se a gravidade não piorar; senão volta o arranjo anterior
            bool aceitou = gDepois <= gCong;
            for (int k = 0; k < n; k++)
            {
                if (aceitou)
                {
                    idx[comp[k]] = idxFinal[k];
                }
                else
                {
                    // The old index is looked up again by reference in case the list has changed.
                    // If the object is not found, the saved index idxCong is used.
                    int j = lequeC[k].IndexOf(possC[k]);
                    idx[comp[k]] = j >= 0 ? j : idxCong[k];
                }
            }
            if (!aceitou) _nRelaxRejeitadoAcessorio++;

            // quantas tags saíram da posição anterior — para o log e o retorno
            int relaxMovs = 0;
            for (int k = 0; k < n; k++)
                if (!ReferenceEquals(lequeC[k][idx[comp[k]]], possC[k])) relaxMovs++;

            if (liberouLivre) _nRelaxLivreAcessorio++;
            _nTiradasAcessorio += tiradas.Count;
            _nTiradasLivresAcessorio += relaxConvergidos;

            NegLogAcessorio(string.Format(
                "  [NEGOCIA-ACESSORIO] relaxamento (D-090) k={0} sem livre: {1} tag(s) tirada(s) -> resto de {2} {3} | recolocadas contra o resto: {4} livre(s), {5} em choque | gravidade {9} -> {10}: {11} | {6} movimento(s) em {7} ms (teto {8} ms)",
                n, tiradas.Count, resto.Count,
                liberouLivre ? "LIVRE" : estourou ? "sem livre (relogio)" : "ainda sem livre",
                relaxConvergidos, tiradas.Count - relaxConvergidos,
                relaxMovs, relogio.ElapsedMilliseconds, tetoMs,
                gCong, gDepois, aceitou ? "ACEITO" : "REJEITADO (piorava — voltou o arranjo anterior)"));
            foreach (string linha in logTiradas)
                NegLogAcessorio("      " + linha);

            return relaxMovs;
        }

        private void LogCongelamentoNegoAcessorio()
        {
            // Without the incremental mode these counters are not reported at all.
            if (!NEGO_INCREMENTAL_ACESSORIO) return;
            NegLogAcessorio(string.Format(
                "  [NEGOCIA-ACESSORIO] congelamento (D-089): {0} | {1} conjunto(s) congelado(s), {2} tag(s) | {3} tag(s) sozinha(s) resolvida(s) contra congeladas | reparo local: {4} | {5} cluster(s) reparado(s), {6} movimento(s) | relaxamento (D-090): {7} | {8} cluster(s), {9} com o resto LIVRE, {10} tag(s) tirada(s) ({11} recolocada(s) livre(s)), {12} rejeitado(s) por piorar",
                NEGO_CONGELAR_TERMINAL_ACESSORIO ? "LIGADO" : "desligado",
                _nConjCongeladosAcessorio, _nCongeladosAcessorio, _nSozinhasAcessorio,
                NEGO_REPARO_LOCAL_ACESSORIO ? "LIGADO" : "desligado",
                _nReparosAcessorio, _nReparoMovsAcessorio,
                NEGO_RELAXAR_ACESSORIO ? "LIGADO" : "desligado",
                _nRelaxAcessorio, _nRelaxLivreAcessorio, _nTiradasAcessorio, _nTiradasLivresAcessorio, _nRelaxRejeitadoAcessorio));
        }

        /// <summary>
        /// PLANTA BAIXA (LOCAL) - ACESSÓRIOS (D-146): com a rodada do filtro da Planta Baixa (Local) ativa na
        /// vista, tira da lista os acessórios cuja tag o filtro tiraria (callout da planta-mãe não planejado).
        /// Falha ao testar = o acessório FICA. Os pulados saem também de _elegiveisVista; o resumo vai para o
        /// log do lote.
        /// </summary>
        private List<Element> PularAcessoriosQueAPblTiraria(List<Element> acessorios)
        {
            // The counter is reset at the start of every call, so the log reports only this list
            // of accessories.
            _pblAcessPulados = 0;
            // A null list is returned as it is. An empty list returns a new empty list and leaves
            // _elegiveisVista untouched.
            if (acessorios == null) return acessorios;
            bool rodada = false;
            // If the round state cannot be read, it is treated as not open, and then no accessory
            // is skipped.
            try { rodada = FiltroPlantaBaixaLocal.RodadaAtiva(_view); } catch { rodada = false; }
            // The filter cache is reset before testing, so decisions from another view or call are
            // not reused.
            try { FiltroPlantaBaixaLocal.ResetarCache(); } catch { }
            var ficam = new List<Element>(acessorios.Count);
            var pulados = new HashSet<long>();
            var exemplos = new List<string>();
            int falhas = 0;
            foreach (Element acc in acessorios)
            {
                bool baixa = false;
                if (rodada)
                {
                    try
                    {
                        FamilySymbol sym = GetSymForEl(acc);
                        // An accessory with no resolvable symbol is never skipped.
                        baixa = sym != null && FiltroPlantaBaixaLocal.AlvoSeraFiltradoNaRodada(acc, sym.FamilyName, _view);
                    }
                    catch { baixa = false; falhas++; }   // falha de leitura/estimativa = FICA (nunca perde tag)
                }
                if (baixa)
                {
                    _pblAcessPulados++;
                    long idV = ElementIdCompat.ValorId(acc.Id);
                    pulados.Add(idV);
                    // At most 12 ids go into the log. The ",..." marker shows when more were
                    // skipped.
                    if (exemplos.Count < 12) exemplos.Add(idV.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                else ficam.Add(acc);
            }
            // Skipped elements also leave the view's eligible list, so later steps do not consider
            // them. Null entries in that list are kept.
            if (pulados.Count > 0 && _elegiveisVista != null)
                _elegiveisVista = _elegiveisVista.FindAll(e => e == null || !pulados.Contains(ElementIdCompat.ValorId(e.Id)));
            // rastreabilidade no log do lote
            try
            {
                string flagPbl;
                try { flagPbl = Artemis.FrontEnd.Shared.ArtemisConfig.DetPBL_Acessorios ? "1" : "0"; } catch { flagPbl = "?"; }
                bool travaAberta;
                try { travaAberta = Artemis.Shared.TravaDetalhamento.ChaveLiberada("det_pbl_acessorios"); } catch { travaAberta = false; }
                BatchLog.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "  [PBL-ACESS] (D-146) Planta Baixa (Local): {0} acessorio(s) inteiro(s) dentro de callout da planta-mae NAO planejado(s) - o filtro do ET.07 tiraria a tag | {1} ficam | rodada do 04.1 {2} | det_pbl_acessorios={3} (liberada {4}){5}{6}",
                    _pblAcessPulados, ficam.Count, rodada ? "aberta" : "NAO aberta (fora do lote: nada e pulado)",
                    flagPbl, travaAberta ? "sim" : "nao",
                    exemplos.Count > 0 ? " | ids: " + string.Join(",", exemplos.ToArray()) + (_pblAcessPulados > exemplos.Count ? ",..." : "") : "",
                    falhas > 0 ? " | " + falhas + " falha(s) ao testar (esses FICAM)" : ""));
            }
            catch { }
            return ficam;
        }

        /// <summary>D-210 (acessório): prolonga as pontas das tags até a envoltória do hospedeiro (silhueta por bins), com a caixa de texto de cada tag.</summary>
        private void ProlongarPontasSemBolinhaAcessorio(List<TagInseridaT07> ins, List<AlvoEntry> ents)
        {
            // The telemetry and the cache start empty for each batch, so the summary and the
            // suffix cover only these tags.
            _d210TelAcessorio.Reset();
            _d210CacheAcessorio.Limpar();
            // A scale of zero or less would make the resolution divide by zero or come out
            // negative. In that case 1.0 is used.
            double escalaV = _escala > 0 ? _escala : 1.0;
            var itens = new List<ItemPontaD210>(ins.Count);
            // The two lists are matched by index, and only up to the shorter one.
            for (int k = 0; k < ins.Count && k < ents.Count; k++)
            {
                var it = new ItemPontaD210 { Tag = ins[k].Tag, Ref = ins[k].Ref, IdAlvo = ins[k].Id };
                SilhuetaAcessorio sil = null;
                // If the silhouette fails, the item is still added, just without the "inside" test
                // and without a body box.
                try { sil = SilhuetaDaAcessorio(ents[k]); } catch { }
                if (sil != null && sil.Ok && sil.BinTam > 0 && sil.FxUMin != null && sil.FxVMin != null)
                {
                    // A local copy is captured, so each lambda keeps its own silhouette.
                    SilhuetaAcessorio S = sil;
                    it.Dentro = (uu, vv) => PontaDentroDaSilhuetaAcessorio(S, uu, vv);
                    it.Regua = "envoltoria";
                    // The bin size in model feet is turned into paper millimetres. For example, a
                    // 0.05 ft bin is 15.24 mm; at scale 50 that gives about 0.30 mm.
                    it.ResolucaoMm = Ft2Mm(S.BinTam) / escalaV;
                    it.TemCaixaCorpo = true;
                    it.CorpoU0 = S.UMin;
                    it.CorpoV0 = S.VMin;
                    it.CorpoU1 = S.UMin + S.FxVMin.Length * S.BinTam;   // U varre pelo tamanho de FxVMin
                    // V spans the length of FxUMin times the bin size, the mirror of U above.
                    it.CorpoV1 = S.VMin + S.FxUMin.Length * S.BinTam;
                }
                var cx = ins[k].Cx;
                if (cx.Ok)
                {
                    it.TemCaixaTexto = true;
                    it.TxOffU = cx.OffU; it.TxOffV = cx.OffV; it.TxMeiaU = cx.MeiaU; it.TxMeiaV = cx.MeiaV;
                }
                itens.Add(it);
            }
            ProlongadorPontaD210.Prolongar(_doc, itens, _d210CacheAcessorio, _right, _up, MmP(1.0), _d210TelAcessorio);
        }

        /// <summary>D-210 (acessório): sufixo por classe a partir da distância da ponta livre ao desenho do hospedeiro.</summary>
        private string SufixoD210Acessorio(List<TagInseridaT07> ins, List<AlvoEntry> ents)
        {
            var distPonta = new List<KeyValuePair<long, double>>();
            var naLeader = new HashSet<long>();
            for (int k = 0; k < ins.Count && k < ents.Count; k++)
            {
                try
                {
                    // Only leader ends with the Free condition have a loose point to measure.
                    // Attached ends are left out of the suffix.
                    if (ins[k].Tag.LeaderEndCondition != LeaderEndCondition.Free) continue;
                    double ua, va;
                    MedidorCaixaTexto.Uv(ins[k].Tag.GetLeaderEnd(ins[k].Ref), _right, _up, out ua, out va);
                    bool dentro;
                    double d = DistPontaAoDesenhoMmAcessorio(ents[k], ua, va, out dentro);
                    // Tags whose end falls inside the drawing are counted separately from the
                    // distance.
                    if (dentro) naLeader.Add(ins[k].Id);
                    distPonta.Add(new KeyValuePair<long, double>(ins[k].Id, d));
                }
                catch { }
            }
            return PontaSemBolinhaD210.SufixoPorClasse(distPonta, _d210TelAcessorio.AlvosComBolinha,
                _d210TelAcessorio.AlvosSemBolinha, naLeader, "envoltoria por bins 0,5 mm (aproximada)", true);
        }

        /// <summary>D-210: resumo do telémetro de ACESSÓRIO.</summary>
        private string ResumoD210Acessorio()
        {
            return _d210TelAcessorio.Resumo("ACESSORIO", _d210CacheAcessorio);
        }

        // ---------------------------------------------------------------------
        //  EFEITO DO DETALHAMENTO — Indicador de Tentativas (acessórios)
        // ---------------------------------------------------------------------

        /// <summary>
        /// Fecha o efeito concorrente e o pulso; se nenhum deles estava aberto, mostra o efeito das
        /// tentativas dos acessórios. Falha ao montar só vai para o log (o cancelamento do lote segue).
        /// </summary>
        private void MostrarEfeitoTentativasAcessorio(List<AlvoEntry> entries)
        {
            try
            {
                // Both effects are always closed, even when the first one reports that it was
                // open.
                bool fechouConc = EfeitoTentativas.FecharConcorrente(_efeitoConcAcessorio, _view);
                _efeitoConcAcessorio = null;
                _efeitoSymAcessorio = null;
                int fechouPulso = EfeitoTentativas.FecharPulso(_pulsoAcessorio, _view);
                _pulsoAcessorio = null;
                _pulsoSymAcessorio = null;
                // If the concurrent effect or the pulse was on screen, that effect is what the
                // user saw. Showing the final effect as well would add a second preview.
                if (fechouConc || fechouPulso > 0) return;

                string motivo;
                if (!EfeitoTentativas.PodeMostrar(_uidoc, _view, out motivo))
                {
                    EfeitoTentativas.LogPulado("acessorio", _view, motivo);
                    return;
                }
                if (_escolhasNegoAcessorio.Count == 0)
                {
                    EfeitoTentativas.LogPulado("acessorio", _view, "sem ranking: nenhum acessorio guardou o leque (acessorio_negociacao=false, acessorio_motor_varredura=false ou todos pela busca gulosa)");
                    return;
                }
                EfeitoTentativas.Mostrar(_uidoc, _view, "acessorio", MontarItensEfeitoAcessorio(entries));
            }
            catch (CancelamentoDoLote)
            {
                // Cancelling the batch must get out, because the generic catch below would swallow
                // it.
                throw;
            }
            catch (Exception ex)
            {
                try
                {
                    BatchLog.Log("  [EFEITO] acessorio: FALHOU ao montar o efeito (" + ex.GetType().Name + ": " + ex.Message + ") - nada lancado; o detalhamento segue");
                }
                catch { }
            }
        }

        /// <summary>
        /// Entries do motor → itens do efeito, na ordem recebida. Um entry sem escolha com leque
        /// vira item de tamanho 0, sem índice final.
        /// </summary>
        private List<ItemTentativa> MontarItensEfeitoAcessorio(List<AlvoEntry> entries)
        {
            // If two choices share the same entry, the first one wins.
            var PorEntry = new Dictionary<AlvoEntry, EscolhaAcessorioNego>();
            foreach (var e in _escolhasNegoAcessorio)
                if (e != null && e.entry != null && e.leque != null && !PorEntry.ContainsKey(e.entry))
                    PorEntry[e.entry] = e;

            var itens = new List<ItemTentativa>(entries != null ? entries.Count : 0);
            if (entries == null) return itens;
            foreach (var entry in entries)
            {
                EscolhaAcessorioNego esc = null;
                // A null entry becomes an item of size 0 with index -1, so the list stays aligned
                // with entries.
                if (entry != null) PorEntry.TryGetValue(entry, out esc);
                AlvoEntry entryFixo = entry;
                EscolhaAcessorioNego escFixo = esc;
                FamilySymbol symFixo = null; bool symFeito = false;
                // The symbol is read only on the first placement, and only once per item, failure
                // included. A failure caches null.
                Func<FamilySymbol> simbolo = () =>
                {
                    if (!symFeito) { symFeito = true; try { symFixo = entryFixo != null ? GetSymForEl(entryFixo.el) : null; } catch { symFixo = null; } }
                    return symFixo;
                };
                itens.Add(new ItemTentativa
                {
                    Tamanho = esc != null ? esc.leque.Count : 0,
                    IdxFinal = esc != null ? esc.idx : -1,
                    Colocar = k => ColocacaoEfeitoAcessorio(entryFixo, escFixo, k, simbolo)
                });
            }
            return itens;
        }

        /// <summary>Abre o pulso do efeito dos acessórios, alimentado por FontePulsoAcessorio.</summary>
        private void AbrirPulsoAcessorio()
        {
            // The dictionary is recreated before opening, so symbols from a previous pulse are not
            // used.
            _pulsoAcessorio = null;
            _pulsoSymAcessorio = new Dictionary<AlvoEntry, FamilySymbol>();
            try { _pulsoAcessorio = EfeitoTentativas.AbrirPulso(_uidoc, _view, "acessorio", FontePulsoAcessorio); }
            catch { _pulsoAcessorio = null; }
        }

        /// <summary>Fonte do pulso: um item por escolha de acessório com leque não vazio, na ordem das escolhas.</summary>
        private IList<ItemTentativa> FontePulsoAcessorio()
        {
            var itens = new List<ItemTentativa>();
            foreach (var esc in _escolhasNegoAcessorio)
            {
                // An empty fan of candidate placements gives nothing to try, so it makes no item.
                if (esc == null || esc.entry == null || esc.leque == null || esc.leque.Count == 0) continue;
                AlvoEntry entryFixo = esc.entry; EscolhaAcessorioNego escFixo = esc;
                Func<FamilySymbol> simbolo = () =>
                {
                    // The dictionary is created lazily because the pulse can call this source
                    // after the field was cleared when the effect closed.
                    if (_pulsoSymAcessorio == null) _pulsoSymAcessorio = new Dictionary<AlvoEntry, FamilySymbol>();
                    FamilySymbol s;
                    if (!_pulsoSymAcessorio.TryGetValue(entryFixo, out s))
                    {
                        try { s = GetSymForEl(entryFixo.el); } catch { s = null; }
                        _pulsoSymAcessorio[entryFixo] = s;
                    }
                    return s;
                };
                itens.Add(new ItemTentativa
                {
                    Tamanho = escFixo.leque.Count, IdxFinal = -1, Tipo = "acessorio",
                    Colocar = k => ColocacaoEfeitoAcessorio(entryFixo, escFixo, k, simbolo)
                });
            }
            return itens;
        }

        // =====================================================================
        //  LOTES CONCORRENTES
        // =====================================================================

        /// <summary>Abre o efeito concorrente dos acessórios; se não abrir, fica o caminho único.</summary>
        private void AbrirEfeitoConcorrenteAcessorio()
        {
            _efeitoConcAcessorio = null;
            _efeitoSymAcessorio = null;
            try
            {
                if (_uidoc == null || _view == null) return;
                var aberto = EfeitoTentativas.AbrirConcorrente(_uidoc, _view, "acessorio");
                // A null result keeps both fields null. That is how the single path is chosen
                // later on.
                if (aberto == null) return;
                _efeitoSymAcessorio = new Dictionary<AlvoEntry, FamilySymbol>();
                _efeitoConcAcessorio = aberto;
            }
            catch { _efeitoConcAcessorio = null; }
        }

        /// <summary>Itens concorrentes dos acessórios: um item por índice de cada lote, com o leque inteiro da escolha.
        /// Índices fora da lista ou escolhas sem entry/leque ficam de fora.</summary>
        private List<ItemTentativa> ItensConcorrentesAcessorio(List<EscolhaAcessorioNego> cols, List<KeyValuePair<int, List<int>>> alvo)
        {
            var itens = new List<ItemTentativa>();
            if (cols == null || alvo == null) return itens;
            foreach (var kv in alvo)
            {
                foreach (int i in kv.Value)
                {
                    // Negative or out-of-range indices in a batch are skipped quietly, so one bad
                    // batch cannot break the others.
                    if (i < 0 || i >= cols.Count) continue;
                    var esc = cols[i];
                    if (esc == null || esc.entry == null || esc.leque == null) continue;
                    EscolhaAcessorioNego escFixo = esc;
                    AlvoEntry entryFixo = esc.entry;
                    Func<FamilySymbol> simbolo = () =>
                    {
                        if (_efeitoSymAcessorio == null) _efeitoSymAcessorio = new Dictionary<AlvoEntry, FamilySymbol>();
                        FamilySymbol s;
                        if (!_efeitoSymAcessorio.TryGetValue(entryFixo, out s))
                        {
                            try { s = GetSymForEl(entryFixo.el); } catch { s = null; }
                            _efeitoSymAcessorio[entryFixo] = s;
                        }
                        return s;
                    };
                    itens.Add(new ItemTentativa
                    {
                        Tamanho = escFixo.leque.Count,
                        IdxFinal = -1,
                        Tipo = "acessorio",
                        Colocar = k => ColocacaoEfeitoAcessorio(entryFixo, escFixo, k, simbolo)
                    });
                }
            }
            return itens;
        }
    }
}
