/*
 * Holds scope objects that carry state between the phases of the connection-tagging engine inside
 * the partial Detalhamento command. Each scope reaches the shared command object through dono,
 * directly or by the chain fase3.externo.dono, and writes its counters and results there.
 * EscopoCandidatos filters raw tag positions (phase A) and turns each accepted position into
 * ranked leader possibilities (phase B). EscopoFase3 closes phase 1: it drops unpositioned
 * connections, stores the result snapshot, logs the diagnostics and runs the negotiation between
 * tags. EscopoFase1.ExportarEfeito then hands the result to the owner and clears the per-run
 * caches. EscopoTardias injects late planned positions for one view before positioning runs again.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using Artemis.Acesso;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;

namespace DetalharConexoes
{
    public partial class Detalhamento : IExternalCommand
    {
        sealed partial class EscopoFase1
        {
            /// <summary>
            /// Publishes the phase 1 result to the owner and resets per-run state, so the fans,
            /// result snapshot and silhouette cache of this run are not seen by a later one.
            /// </summary>
            internal void ExportarEfeito()
            {
                // Each connection that ran in degraded mode is flagged on the owner, one call per
                // entry.
                foreach (ElementEntry ofensor in degradadasJ0)
                    dono.MarcarDegradadaJ0Conexao(ofensor);

                LogMotor(dono.ResumoReguaConexao());

                // Export to global negotiation depends on the NegociacaoGlobal.Ligada switch, but
                // planned registration and the attempt effect always run.
                if (NegociacaoGlobal.Ligada)
                    dono.ExportarParaNegGlobalConexao(resultado);
                dono.RegistrarPlanejadasConexao(resultado);
                dono.GuardarEfeitoTentativasConexao(resultado);
                dono._lequeMotor.Clear();
                // Drops the snapshot that ConcluirFase3 stored in _resultadoFase1.
                dono._resultadoFase1 = null;
                dono._silhCache.Clear();
                vF3m.Marca("export_efeito");
            }
        }

        /// <summary>
        /// Closes phase 1, using the tick counts of phases A and B with msPorTick to report their
        /// times in milliseconds.
        /// </summary>
        sealed class EscopoFase3
        {
            public long tickA;
            public double msPorTick;
            public long tickB;
            public EscopoFase1 externo;

            internal void ConcluirFase3()
            {
                // Fans are adapted per connection only when the _d466Conexao flag is on; otherwise
                // the fans from positioning are kept as they are.
                if (externo.dono._d466Conexao)
                    externo.dono.AdaptarLequesD466Conexao(externo.resultado, externo.tagsPosicionadas);
                externo.vF3m.Marca("leque_por_conexao");

                if (externo.semPosicao.Count > 0)
                {
                    // Connections without a valid position are matched to paraTagear by element
                    // id, not by reference, so an equal element held in a different entry object
                    // is removed too.
                    var idsFora = new HashSet<long>();
                    // An entry whose id throws is left out of the set and does not stop the loop.
                    foreach (ElementEntry e in externo.semPosicao) { try { idsFora.Add(IdDoEntry(e)); } catch { } }
                    // If reading an id throws, the predicate returns false and the entry stays in
                    // paraTagear.
                    externo.paraTagear.RemoveAll(e => { try { return idsFora.Contains(IdDoEntry(e)); } catch { return false; } });
                    LogMotor($"  [MOTOR] {externo.semPosicao.Count} conexao(oes) SEM posicao valida — fora do fluxo (nao serao tagueadas)");
                }
                externo.resultado.semPosicao = externo.semPosicao;
                // Stored before the logs and the negotiation, so code that checks consistency
                // between views during this call sees the current result.
                externo.dono._resultadoFase1 = externo.resultado;  // snapshot para a baliza de consistência entre vistas
                LogMotor($"  [FASE 1] SAIDA: {externo.resultado.posicionadas.Count} posicionada(s), {externo.resultado.semPosicao.Count} sem posicao, {externo.resultado.TotalPossibilidades} possibilidade(s) no total (de {externo.resultado.TotalConexoes} conexao(oes) na entrada) em {externo.swFase1.ElapsedMilliseconds} ms{(externo.nDegradadas > 0 ? $" — ⚠️ {externo.nDegradadas} em modo DEGRADADO (so candidatos diretos)" : "")}{(externo.dono._nivelResgatesFino > 0 ? $" — {externo.dono._nivelResgatesFino} resgatada(s) a 1 mm (grade do nivel sem posicao)" : "")}");
                // The branching ratio is generated routings divided by evaluated positions, with 0
                // when no position was evaluated; for example 366 routings over 200 positions
                // prints 1.83. Phase times are tick counts times msPorTick.
                LogMotor($"  [AMPLIA] leader={(externo.dono.LEADER_LIVRE ? "LIVRE" : "ANCORADO")} fonte={(externo.dono.TOQUE_GEOM_REAL ? "SILHUETA" : "GRADE-BB")} toque={externo.dono.TOQUE_PONTOS_POR_LADO} pt/lado{(externo.dono.TOQUE_GEOM_REAL ? " (inerte fora do fallback)" : "")} ({externo.dono._toquePontosUltimo} pontos REAIS) percentil={CORTE_PERCENTIL:F2} | rams geradas {externo.dono._rotsGeradas} / {externo.dono._posAvaliadasB} posicao(oes) avaliadas = {(externo.dono._posAvaliadasB > 0 ? (double)externo.dono._rotsGeradas / externo.dono._posAvaliadasB : 0):F2} por posicao (referencia sem os toques: 1,83) | {externo.dono._posComLeader} posicao(oes) ficaram com linha, sendo {externo.dono._posResgatadas} RESGATADAS pelos toques novos ({(externo.dono._posComLeader > 0 ? 100.0 * externo.dono._posResgatadas / externo.dono._posComLeader : 0):F1}%) | truncadas pelo teto de {externo.dono.RAMS_POR_POSICAO_MAX}/pos: {externo.dono._rotsTruncadas} | Fase A {tickA * msPorTick:F0} ms x Fase B {tickB * msPorTick:F0} ms (paralela em {externo.dono._faseBParalelasConexao} conexao(oes); cfg conexao_paralelo)");
                // The effective step is stored in internal units; with _escala above zero it is
                // divided by the scale and multiplied by 304.8 mm per foot, so a step of 0.01 at
                // scale 1 prints 3.05 mm. Without a scale the raw value is printed.
                if (externo.dono.TOQUE_PASSO_MM > 0 && externo.dono._gradePassoEfetivo > 0)
                    LogMotor($"  [AMPLIA] grade de toque (COBERTURA): passo pedido {externo.dono.TOQUE_PASSO_MM:F2} mm, EFETIVO na ultima peca {(externo.dono._escala > 0 ? externo.dono._gradePassoEfetivo / externo.dono._escala * 304.8 : externo.dono._gradePassoEfetivo):F2} mm (teto {externo.dono.TOQUE_GRADE_MAX_PONTOS} pontos) | {externo.dono._toquePontosOferecidos} ponto(s) OFERECIDOS, dos quais {externo.dono._toquePontosNaoConsumidos} ({(externo.dono._toquePontosOferecidos > 0 ? 100.0 * externo.dono._toquePontosNaoConsumidos / externo.dono._toquePontosOferecidos : 0):F1}%) o teto de {externo.dono.RAMS_POR_POSICAO_MAX} ramificacao(oes)/posicao nunca consumiu | {externo.dono._toqueGradeDescartados} slot(s) da grade ficaram vazios (peca ja coberta) — cfg conexao_toque_passo_mm / conexao_rams_por_posicao_max");
                if (externo.dono._lequesCortados > 0)
                    LogMotor($"  [AMPLIA] ⚠️ {externo.dono._lequesCortados} leque(s) passaram de {externo.dono.LEQUE_AMPLO_MAX} e foram truncados (-{externo.dono._lequeCortadoTotal} possibilidade(s) no total, sempre a CAUDA da ordenacao) — cfg conexao_leque_amplo_max");
                // Both menu lines divide by _cardapioPecas, so they are logged only when at least
                // one piece has a grid.
                if (externo.dono._cardapioPecas > 0)
                {
                    LogMotor($"  [CARDAPIO] {externo.dono._cardapioPecas} peca(s) com grade: {externo.dono._cardapioCelulas:N0} celula(s), {externo.dono._cardapioFora:N0} fora da silhueta ({(externo.dono._cardapioCelulas > 0 ? 100.0 * externo.dono._cardapioFora / externo.dono._cardapioCelulas : 0):F0}%), {externo.dono._cardapioClones:N0} clone(s) -> media {(double)externo.dono._cardapioPontosTotal / externo.dono._cardapioPecas:F1} ponto(s) por peca | {externo.dono._cardapioEngrossados} peca(s) com passo ENGROSSADO pelo teto — cfg conexao_cardapio_passo_mm / _max_pontos");
                    LogMotor($"  [CARDAPIO] fronteira: {externo.dono._cardapioFronteiraTotal:N0} ponto(s) de borda no total (media {(double)externo.dono._cardapioFronteiraTotal / externo.dono._cardapioPecas:F1}/peca) | piso {externo.dono.CARDAPIO_PISO}: {externo.dono._cardapioRefinados} peca(s) precisaram REFINAR o passo (1,0 -> 0,5 -> ...), {externo.dono._cardapioAbaixoDoPiso} continuaram ABAIXO DO PISO — cfg conexao_cardapio_fronteira / _piso / _refino_max");
                }
                if (externo.dono.LEADER_LIVRE)
                    LogMotor(externo.dono.ResumoSilhueta());
                { string resumoS0 = externo.dono.ResumoS0(); if (resumoS0 != null) LogMotor(resumoS0); }
                if (externo.dono.LEADER_LIVRE)
                    LogMotor(externo.dono.ResumoPonta());
                if (externo.dono._cotoveloSeparados > 0)
                    LogMotor($"  [COTOVELO] {externo.dono._cotoveloSeparados} roteamento(s) com o cotovelo colado na ponta (< {externo.dono.COTOVELO_SEP_MIN_MM:F1}mm) — movido para o MEIO da linha, para o ponto final ficar identificavel — cfg conexao_cotovelo_meio_reta");
                if (externo.dono._cotoveloEmLPreservado > 0)
                    LogMotor($"  [COTOVELO] {externo.dono._cotoveloEmLPreservado} L de perna curta preservado(s) (antes viravam diagonal)");
                { string resumoGeom = externo.dono.ResumoGeomVisivel(); if (resumoGeom != null) LogMotor(resumoGeom); }
                // Every percentage here guards its denominator and prints 0 when the total is
                // zero.
                LogMotor($"  [MORTALIDADE] vista: {externo.dono._vistaSemTag} conexao(oes) sem tag de {externo.dono._vistaTotalConexoes} ({(externo.dono._vistaTotalConexoes>0?100.0*externo.dono._vistaSemTag/externo.dono._vistaTotalConexoes:0):F0}%) | ramificacoes mortas por filtro — fora-vista {externo.dono._vistaRamForaVista}, sobre-conexao {externo.dono._vistaRamSobreConexao}, conflito {externo.dono._vistaRamConflito} | posicoes sem roteamento nenhum: {externo.dono._vistaRotsVazio} | corpo em FALLBACK-PONTO: {externo.dono._vistaCorpoFallback} de {externo.dono._vistaTotalConexoes} conexoes | amostras neste log: {externo.dono._amostrasMorte} [MORTE] + {externo.dono._amostrasVive} [VIVE]" + externo.dono.DiagRepescagem());
                LogMotor($"  [CAUSA] sobre-si=0: {externo.dono._vistaMortasSobreSiZero}/{externo.dono._vistaMortasTotal} das MORTAS x {externo.dono._vistaVivasSobreSiZero}/{externo.dono._vistaVivasTotal} das VIVAS | mortas na FASE A (nenhuma posicao de cabeca): {externo.dono._vistaMortasNaFaseA} | veto de leader por segmento — 1o (cabeca->cotovelo) {externo.dono._vetoSeg1}, 2o (cotovelo->ponta) {externo.dono._vetoSeg2} | conexoes com VIZINHO COBRINDO o corpo: {externo.dono._vistaComVizinhoCobridor} no total, {externo.dono._vistaMortasComVizinhoCobridor} entre as mortas");
                if (externo.dono._toqueMeioSemCorpo > 0)
                    LogMotor($"  [TOQUE] {(externo.dono.TOQUE_GEOM_REAL ? "" : "⚠️ ")}{externo.dono._toqueMeioSemCorpo} toque(s) sem corpo para entrar (metade <= 0) — a ponta ficou na borda em vez do meio{(externo.dono.TOQUE_GEOM_REAL ? " (com a silhueta, banda de 1 ponto e legitima: a borda E peca)" : "")}");

                externo.vF3m.Marca("resumos");
                // The concurrent effect is opened only when no run is already in flight (emVoo),
                // but the negotiation below still runs in both cases.
                if (externo.dono.NEGOCIACAO_LEQUE && !externo.emVoo) externo.dono.AbrirEfeitoConcorrenteConexao();
                if (externo.dono.NEGOCIACAO_LEQUE)
                {
                    // Any failure other than CancelamentoDoLote is logged and ignored, so each
                    // connection keeps its first fan entry; a batch cancellation still propagates
                    // to stop the run.
                    try { externo.dono.NegociarEntreTags(externo.resultado, externo.tagsPosicionadas); }
                    catch (Exception exNego) when (!(exNego is CancelamentoDoLote))
                    {
                        LogMotor($"  [NEGOCIA] FALHOU ({exNego.GetType().Name}: {exNego.Message}) — mantendo leque[0] de todas as conexoes");
                    }
                }
                externo.vF3m.Marca("negociacao");
            }
        }

        /// <summary>
        /// Per-connection working state for candidate search: the fPos* counters record why phase A
        /// rejected positions, and the *ParB arrays hold the phase B results indexed by the
        /// position's slot in posOk.
        /// </summary>
        sealed class EscopoCandidatos
        {
            public int fPosForaVista = 0;
            public long idEl;
            public List<ElementEntry> alvosPerto;
            public int fPosVeto = 0;
            public int fPosSobreProprio = 0;
            public HashSet<long> ign;
            public int fPosSobreAnotacao = 0;
            public List<PosicaoCandidata> posOk;
            public double limOutNota;
            public double tetoNota;
            public double limOutDist;
            public double tetoDist;
            public HashSet<PosicaoCandidata> jaProximas;
            public HashSet<long> ignB;
            public ElementEntry entryB;
            public int[,] cntParB;
            public PontaDoElemento[] accParB;
            public List<ElementEntry> alvosPertoB;
            public List<PossibilidadeTag>[] ramsParB;
            public double tetoNotaB;
            public EscopoFase3 fase3;

            /// <summary>
            /// Checks run in a fixed order and the first one that fails rejects the position, so
            /// each rejected position counts under one reason only. Entries at index nVar and
            /// beyond are marked as extremes.
            /// </summary>
            internal void FiltrarPosicoes(List<(double, double, string)> lista, int nVar, ref ConexaoDaVez unidade)
            {
                for (int k = 0; k < lista.Count; k++)
                    {
                        // Coordinates are clamped before any check, so every test and stored
                        // position uses the clamped values.
                        var ptc = fase3.externo.dono.ClampUvMotor(lista[k].Item1, lista[k].Item2);
                        double cu = ptc.Item1, cv = ptc.Item2;

                        if (fase3.externo.dono.ForaDaVista(cu, cv)) { fPosForaVista++; fase3.externo.dono.SondaMorteFaseA(idEl, cu, cv, unidade.entry, "FORA_VISTA", 0L); continue; }
                        // Measurement only; it does not reject the position.
                        if (fase3.externo.dono.S0_MEDIR) fase3.externo.dono.MedirS0(cu, cv, unidade.entry, alvosPerto);
                        if (fase3.externo.dono.VETO_TAG_SOBRE_CONEXAO && fase3.externo.dono.TagCobreOutraConexaoAlvo(cu, cv, unidade.entry, alvosPerto))
                        { fPosVeto++; fase3.externo.dono.SondaMorteFaseA(idEl, cu, cv, unidade.entry, "VETO_TAG_SOBRE_CONEXAO", 0L); continue; }
                        if (fase3.externo.dono.TagSobreProprioCorpo(cu, cv, unidade.entry))
                        { fPosSobreProprio++; fase3.externo.dono.SondaMorteFaseA(idEl, cu, cv, unidade.entry, "SOBRE_PROPRIO_CORPO", 0L); continue; }

                        int nota;
                        bool emAnot;
                        // CorpoAceitavel returns the grid score in nota and sets emAnot when the
                        // spot lies over an annotation.
                        if (fase3.externo.dono.CorpoAceitavel(cu, cv, ign, out nota, out emAnot))
                            posOk.Add(new PosicaoCandidata { u = cu, v = cv, rot = lista[k].Item3,
                                                             extremo = (k >= nVar), nota = nota, distMm = fase3.externo.dono.DistAoCorpoMm(cu, cv, unidade.entry) });
                        else { if (emAnot) fPosSobreAnotacao++; fase3.externo.dono.SondaMorteFaseA(idEl, cu, cv, unidade.entry, emAnot ? "SOBRE_ANOTACAO" : "CORPO_INACEITAVEL", 0L); }
                    }
            }

            internal bool DentroLimiteNota(PosicaoCandidata p)
            {
                return p.nota <= limOutNota;
            }

            /// <summary>
            /// LEADER_SEG_MIN_FT is added as a tolerance, so scores just above the ceiling still
            /// pass.
            /// </summary>
            internal bool DentroTetoNota(PosicaoCandidata p)
            {
                return p.nota <= tetoNota + LEADER_SEG_MIN_FT;
            }

            internal bool DentroLimiteDist(PosicaoCandidata p)
            {
                return p.distMm <= limOutDist;
            }

            /// <summary>
            /// The distance is first reduced to its quartile band by FaixaQuartil and then compared
            /// with the ceiling plus the same tolerance.
            /// </summary>
            internal bool DentroTetoDist(PosicaoCandidata p)
            {
                return FaixaQuartil(p.distMm) <= tetoDist + LEADER_SEG_MIN_FT;
            }

            /// <summary>
            /// Membership uses the set's equality for PosicaoCandidata, so a position already
            /// chosen as near is skipped.
            /// </summary>
            internal bool AindaNaoProxima(PosicaoCandidata p)
            {
                return !jaProximas.Contains(p);
            }

            /// <summary>
            /// Expands posOk[k] into leader possibilities and writes only row k of cntParB and slot
            /// k of accParB and ramsParB, so results of different positions stay apart. Row k keeps
            /// 0 routings, 1 cut by the tip filter, 2 out of view, 3 over another connection, 4 in
            /// conflict, 5 from the centre, 6 tip level, 7 possibilities kept.
            /// </summary>
            internal void AvaliarPosicao(int k)
            {
                    double posU = posOk[k].u, posV = posOk[k].v;
                    int notaGrade = posOk[k].nota;
                    double densidade = fase3.externo.dono.DensidadeNormalizada(posU, posV, ignB);
                    double distMm = posOk[k].distMm;

                    List<RoteamentoLeader> locs;
                    // Extreme positions get only one straight direct leader instead of the full
                    // set of valid routings.
                    if (!posOk[k].extremo) locs = fase3.externo.dono.RoteamentosValidos(posU, posV, entryB);
                    else
                    {
                        locs = new List<RoteamentoLeader>();
                        locs.Add(fase3.externo.dono.RoteamentoRetoDireto(posU, posV, entryB));
                    }

                    // Elbows are separated before filtering, so every later check sees the final
                    // shape of the leader.
                    for (int ri = 0; ri < locs.Count; ri++) locs[ri] = fase3.externo.dono.SepararCotovelo(locs[ri], posU, posV);  // [RN-09]
                    cntParB[k, 0] = locs.Count;
                    List<PossibilidadeTag> possibilidades = new List<PossibilidadeTag>();
                    var accPosRica = new PontaDoElemento();
                    accParB[k] = accPosRica;
                    int nTruncP, ptLvlP;
                    // The tip filter can drop routings; it reports how many in nTruncP and fills
                    // accPosRica, which is already stored in accParB[k].
                    List<RoteamentoLeader> locsF = fase3.externo.dono.FiltrarRotasPelaPonta(locs, entryB, accPosRica, out nTruncP, out ptLvlP);
                    cntParB[k, 1] = nTruncP;
                    cntParB[k, 6] = ptLvlP;
                    foreach (RoteamentoLeader rot in locsF)
                    {
                        // The first failing check rejects a routing and only its own counter
                        // grows.
                        if (fase3.externo.dono.LeaderForaDaVista(rot, posU, posV)) { cntParB[k, 2]++; continue; }
                        if (fase3.externo.dono.LeaderSobreOutraConexao(rot, posU, posV, entryB, alvosPertoB)) { cntParB[k, 3]++; continue; }
                        if (fase3.externo.dono.ConflitoDoRoteamento(rot, posU, posV, entryB, ignB) > 0) { cntParB[k, 4]++; continue; }  // [RN-03]
                        // Final score is the position's grid score plus the penalty of the leader
                        // against physical elements.
                        int con = notaGrade + fase3.externo.dono.NotaLeaderContraFisicos(rot, posU, posV, entryB, ignB);
                        PossibilidadeTag poss = new PossibilidadeTag {
                            u = posU, v = posV, dir = posOk[k].rot, rot = rot, nota = con,
                            densidade = densidade, distMm = distMm,
                            leaderMm = fase3.externo.dono.ComprimentoLeaderMm(rot, posU, posV, entryB),
                            uEl = entryB.UEl, vEl = entryB.VEl,
                            foraCrop = (fase3.externo.dono.TagForaDoCropDaVista(posU, posV) ? 1 : 0) };
                        fase3.externo.dono.CalcularEnvolvente(poss);
                        possibilidades.Add(poss);
                        if (rot.doCentro) cntParB[k, 5]++;
                    }
                    cntParB[k, 7] = possibilidades.Count;

                    // With no possibilities the empty list is stored and the length cut is
                    // skipped, since it would run on an empty level list.
                    if (possibilidades.Count == 0) { ramsParB[k] = possibilidades; return; }

                    // Collects the distinct leader length bins in ascending order; for example
                    // bins 3, 3, 5 and 8 give the levels 3, 5 and 8.
                    List<double> niveisL = new List<double>(); for (int _i = 0; _i < possibilidades.Count; _i++) { double _b = BinLeader(possibilidades[_i].leaderMm); if (!niveisL.Contains(_b)) niveisL.Add(_b); } niveisL.Sort();
                    // The cut is rounded up to a whole level; if QuartilDeCorte gave 4.2 for the
                    // levels above, tetoComp would be 5.
                    double tetoComp = Math.Ceiling(QuartilDeCorte(niveisL));

                    // Keeps the possibilities whose bin is at most the cut plus LEADER_SEG_MIN_FT;
                    // with a cut of 5, bins 3 and 5 stay and 8 stays only if the tolerance is at
                    // least 3.
                    ramsParB[k] = possibilidades.FindAll(x => BinLeader(x.leaderMm) <= tetoComp + LEADER_SEG_MIN_FT);
            }

            internal bool DentroTetoNotaRegua(PossibilidadeTag p)
            {
                // Same tolerance rule as the grid score ceiling, applied to the score after
                // NotaComRegua.
                return NotaComRegua(p) <= tetoNotaB + LEADER_SEG_MIN_FT;
            }
        }

        /// <summary>
        /// Holds the view id and the set of late keys for one re-run of phase 1 positioning.
        /// </summary>
        sealed class EscopoTardias
        {
            public long vidLv;
            public HashSet<string> tardiosLv;
            public EscopoFase1 externo;

            internal void InjetarTardias()
            {
                // Late planned positions are injected for view vidLv before PosicionarFase1 is called.
                externo.dono.InjetarPlanejadasTardiasConexao(vidLv, tardiosLv);
                externo.PosicionarFase1();
            }
        }
    }
}
