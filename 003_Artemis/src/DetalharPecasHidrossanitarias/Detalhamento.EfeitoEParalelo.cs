/*
 * Handles the per-piece side of tag detailing. It builds the suffix that measures free leader tips
 * against the drawing. It drives the display of the candidate positions tried for each piece: live
 * while clusters are negotiated, as a pulse, or replayed afterwards, and every display item turns
 * a candidate index into a placement through ColocacaoEfeitoPeca. EspecularRodadaPeca resolves
 * each eligible conflicting cluster in a Parallel.For, with each cluster working on its own copy
 * of the index array and buffering its log lines. ResolverOuUsarEspeculadoPeca later checks each
 * speculated result against the live state and either merges it or redoes that cluster serially.
 * Around each parallel task, the context, frozen tags, cache and culture are swapped in and
 * restored.
 */
#pragma warning disable CS0169, CS8981

using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UiTaskDialog = Autodesk.Revit.UI.TaskDialog;

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento : IExternalCommand
    {
        // ========================================= SUFIXOS D_210 POR-PECA =========================================
        private string SufixoD210Peca(List<TagInseridaT07> ins, List<AlvoEntry> ents)
        {
            // Each inserted tag is paired with the entry at the same position, and the loop stops
            // at the shorter list, so extra tags or entries are never measured.
            var pontas = new List<KeyValuePair<long, double>>();
            var semBolinhaIds = new HashSet<long>();
            for (int k = 0; k < ins.Count && k < ents.Count; k++)
            {
                try
                {
                    // Only tags with a Free leader end are measured. Any exception while measuring
                    // one pair skips just that pair, and the loop goes on.
                    if (ins[k].Tag.LeaderEndCondition != LeaderEndCondition.Free) continue;
                    double uP, vP;
                    // The leader end is projected onto the view's right and up axes, so the tip
                    // distance is taken in the same uv plane as the drawing.
                    MedidorCaixaTexto.Uv(ins[k].Tag.GetLeaderEnd(ins[k].Ref), _right, _up, out uP, out vP);
                    bool semBolinha;
                    double dt = DistPontaAoDesenhoMmPeca(ents[k], uP, vP, out semBolinha);
                    // Tips reported with no dot are also remembered by tag id, so the suffix can
                    // class them apart from the plain distance list.
                    if (semBolinha) semBolinhaIds.Add(ins[k].Id);
                    pontas.Add(new KeyValuePair<long, double>(ins[k].Id, dt));
                }
                catch { }
            }
            // The suffix is built per class from the tip distances, from the with-dot and
            // without-dot target sets kept in _d210TelPeca, and from the ids without a dot.
            return PontaSemBolinhaD210.SufixoPorClasse(pontas, _d210TelPeca.AlvosComBolinha,
                _d210TelPeca.AlvosSemBolinha, semBolinhaIds, "envoltoria por bins 0,5 mm (aproximada)", true);
        }

        private string ResumoD210Peca()
            => _d210TelPeca.Resumo("PECA", _d210CachePeca);
        // ====================================================================================================================================

        // ========================================= efeito-tentativas por-peca =========================================

        private void MostrarEfeitoTentativasPeca(List<AlvoEntry> entries)
        {
            try
            {
                // Any live concurrent display or pulse is closed first. If either one was open,
                // its attempts were already shown during negotiation, so the after-the-fact replay
                // is skipped. The fields are cleared so that a later call does not close them
                // again.
                bool encerrouConcorrente = EfeitoTentativas.FecharConcorrente(_efeitoConcPeca, _view);
                _efeitoConcPeca = null; _efeitoSymPeca = null;
                int encerrouPulso = EfeitoTentativas.FecharPulso(_pulsoPeca, _view);
                _pulsoPeca = null; _pulsoSymPeca = null;
                if (encerrouConcorrente || encerrouPulso > 0) return;
                string motivo;
                // EfeitoTentativas may refuse to display for this document and view; in that case
                // the reason is logged and nothing is shown.
                if (!EfeitoTentativas.PodeMostrar(_uidoc, _view, out motivo))
                {
                    EfeitoTentativas.LogPulado("peca", _view, motivo);
                    return;
                }
                // With no recorded negotiation choices there is no candidate fan to replay, so
                // only the skip is logged.
                if (_escolhasNegoPeca.Count == 0)
                {
                    EfeitoTentativas.LogPulado("peca", _view,
                        "sem ranking: nenhuma peca guardou o leque (peca_negociacao=false, peca_motor_varredura=false ou todas pela busca gulosa)");
                    return;
                }
                EfeitoTentativas.Mostrar(_uidoc, _view, "peca", MontarItensEfeitoPeca(entries));
            }
            catch (CancelamentoDoLote)
            {
                // A batch cancellation is rethrown so it stops the whole batch; any other failure
                // is only logged, and detailing continues.
                throw;
            }
            catch (Exception ex)
            {
                try { BatchLog.Log("  [EFEITO] peca: FALHOU ao montar o efeito (" + ex.GetType().Name + ": " + ex.Message + ") - nada lancado; o detalhamento segue"); } catch { }
            }
        }

        private void AbrirEfeitoConcorrentePeca()
        {
            // Both fields are cleared before the attempt, so a failed or refused open leaves no
            // stale display behind. The symbol cache is created only when the display actually
            // opened.
            _efeitoConcPeca = null; _efeitoSymPeca = null;
            try
            {
                if (_uidoc == null || _view == null) return;
                var conc = EfeitoTentativas.AbrirConcorrente(_uidoc, _view, "peca");
                if (conc == null) return;
                _efeitoSymPeca = new Dictionary<AlvoEntry, FamilySymbol>();
                _efeitoConcPeca = conc;
            }
            catch { _efeitoConcPeca = null; }
        }

        private List<Artemis.BackEnd.Detalhamento.ItemTentativa> ItensConcorrentesPeca(List<EscolhaPecaNego> cols, List<KeyValuePair<int, List<int>>> alvos)
        {
            // One item is produced per member of each target cluster, for display while the
            // clusters are negotiated. Members whose index falls outside cols, or whose entry or
            // fan is missing, are skipped.
            var itens = new List<Artemis.BackEnd.Detalhamento.ItemTentativa>();
            if (cols == null || alvos == null) return itens;
            foreach (var par in alvos)
            {
                foreach (int i in par.Value)
                {
                    if (i < 0 || i >= cols.Count) continue;
                    var col = cols[i];
                    if (col == null || col.entry == null || col.leque == null) continue;
                    var esc = col; var alvo = col.entry;
                    // The symbol is looked up only when a candidate is placed, and it is cached
                    // per AlvoEntry in _efeitoSymPeca. A failed lookup stores null, so it is not
                    // retried, and every placement for that target returns null.
                    Func<FamilySymbol> simbolo = () => {
                        if (_efeitoSymPeca == null) _efeitoSymPeca = new Dictionary<AlvoEntry, FamilySymbol>();
                        FamilySymbol s;
                        if (!_efeitoSymPeca.TryGetValue(alvo, out s)) { try { s = GetSymForEl(alvo.el); } catch { s = null; } _efeitoSymPeca[alvo] = s; }
                        return s; };
                    // IdxFinal is -1 because the final choice is not yet known while negotiation
                    // is still running.
                    itens.Add(new Artemis.BackEnd.Detalhamento.ItemTentativa
                    {
                        Tamanho = esc.leque.Count,
                        IdxFinal = -1,
                        Tipo = "peca",
                        Colocar = (k) => ColocacaoEfeitoPeca(alvo, esc, k, simbolo)
                    });
                }
            }
            return itens;
        }

        private void AbrirPulsoPeca()
        {
            // Each pulse gets a fresh symbol cache. FontePulsoPeca is passed as the source, so the
            // item list is rebuilt from _escolhasNegoPeca each time the pulse asks for it.
            _pulsoPeca = null; _pulsoSymPeca = new Dictionary<AlvoEntry, FamilySymbol>();
            try { _pulsoPeca = EfeitoTentativas.AbrirPulso(_uidoc, _view, "peca", FontePulsoPeca); }
            catch { _pulsoPeca = null; }
        }

        private IList<Artemis.BackEnd.Detalhamento.ItemTentativa> FontePulsoPeca()
        {
            var itens = new List<Artemis.BackEnd.Detalhamento.ItemTentativa>();
            foreach (var e in _escolhasNegoPeca)
            {
                // Unlike the concurrent items, choices with an empty fan are also skipped here,
                // since there is nothing to cycle through.
                if (e == null || e.entry == null || e.leque == null || e.leque.Count == 0) continue;
                var esc = e; var alvo = e.entry;
                // The cache in _pulsoSymPeca is shared across rebuilds, so each target's symbol is
                // resolved at most once per pulse, even when the list is rebuilt many times.
                Func<FamilySymbol> simbolo = () => {
                    if (_pulsoSymPeca == null) _pulsoSymPeca = new Dictionary<AlvoEntry, FamilySymbol>();
                    FamilySymbol s;
                    if (!_pulsoSymPeca.TryGetValue(alvo, out s)) { try { s = GetSymForEl(alvo.el); } catch { s = null; } _pulsoSymPeca[alvo] = s; }
                    return s; };
                var itm = new Artemis.BackEnd.Detalhamento.ItemTentativa { Tamanho = esc.leque.Count, IdxFinal = -1, Tipo = "peca" };
                itm.Colocar = (k) => ColocacaoEfeitoPeca(alvo, esc, k, simbolo);
                itens.Add(itm);
            }
            return itens;
        }


        private List<Artemis.BackEnd.Detalhamento.ItemTentativa> MontarItensEfeitoPeca(List<AlvoEntry> entries)
        {
            // Escolha final indexada por objeto AlvoEntry, 1a ocorrencia.
            var escolhaPorAlvo = new Dictionary<AlvoEntry, EscolhaPecaNego>();
            foreach (var e in _escolhasNegoPeca)
            {
                if (e == null || e.entry == null || e.leque == null) continue;
                if (!escolhaPorAlvo.ContainsKey(e.entry)) escolhaPorAlvo[e.entry] = e;
            }
            // One item is built per entry, in the order of entries, including entries that have no
            // choice. Those get Tamanho 0 and IdxFinal -1, so only their original position can be
            // placed. A null entry yields an item whose placement is always null.
            var itens = new List<Artemis.BackEnd.Detalhamento.ItemTentativa>(entries != null ? entries.Count : 0);
            if (entries == null) return itens;
            foreach (var en in entries)
            {
                EscolhaPecaNego esc = null;
                if (en != null) escolhaPorAlvo.TryGetValue(en, out esc);
                var alvo = en; var esc0 = esc;
                // o simbolo so e resolvido quando alguma via e colocada
                FamilySymbol sym = null; bool symFeito = false;
                Func<FamilySymbol> simbolo = () => {
                    // The flag is set before the lookup, so a failing lookup is tried once and
                    // null is kept for that item.
                    if (!symFeito) { symFeito = true; try { sym = alvo != null ? GetSymForEl(alvo.el) : null; } catch { sym = null; } }
                    return sym; };
                // Tipo is left unset here, unlike in the concurrent and pulse items.
                var itm = new Artemis.BackEnd.Detalhamento.ItemTentativa
                {
                    Tamanho = esc != null ? esc.leque.Count : 0,
                    IdxFinal = esc != null ? esc.idx : -1,
                    Colocar = (k) => ColocacaoEfeitoPeca(alvo, esc0, k, simbolo)
                };
                itens.Add(itm);
            }
            return itens;
        }

        private Artemis.BackEnd.Detalhamento.ColocacaoTentativa ColocacaoEfeitoPeca(AlvoEntry en, EscolhaPecaNego e, int k, Func<FamilySymbol> simbolo)
        {
            // A missing entry, element or connection point gives no placement at all.
            if (en == null || en.el == null || en.connPt == null) return null;
            // k == -1 ou fora do leque: posicao original do alvo
            double tu, tv;
            // For example, with a fan of 3 candidates, k = 5 falls back to uTag/vTag; a missing
            // choice or a missing fan falls back the same way.
            if (k == -1 || e == null || e.leque == null || k < 0 || k >= e.leque.Count) { tu = en.uTag; tv = en.vTag; }
            else
            {
                var c = e.leque[k];
                // A null candidate inside the fan yields no placement rather than the original
                // position.
                if (c == null) return null;
                tu = c.u; tv = c.v;
            }
            FamilySymbol symR = simbolo();
            if (symR == null) return null;
            // The head point is built from the chosen uv relative to the entry's connection point,
            // always with a leader and in horizontal orientation.
            return new Artemis.BackEnd.Detalhamento.ColocacaoTentativa
            {
                Hospedeiro = en.el,
                Simbolo = symR.Id,
                Cabeca = PtDeUv(tu, tv, en.connPt),
                ComLeader = true,
                Orientacao = TagOrientation.Horizontal,
                LeaderNoCreate = false
            };
        }

        // ========================================= negociacao paralela por-peca (D-384) =========================================
        private void CarregarFlagsParaleloPeca()
        {
            NEGO_PARALELO_PECA = LerBoolCfg("peca_negociacao_paralela", true);
            // The thread count defaults to 4 and is clamped to 1..16, so 32 becomes 16 and 0
            // becomes 1. EspecularRodadaPeca further caps the parallelism at 6.
            NEGO_THREADS_PECA = ClampInt(LerIntCfg("peca_negociacao_threads", 4), 1, 16);
            NEGO_K_UNICO_PECA = NegoT5.LerKUnico();
            DumpClusterNego.Recarregar();
            NegoT4.Recarregar();
            NegoParadaIA.Recarregar();
        }

        private List<(PossibilidadeTagPeca pt, AlvoEntry ea)> _fixosNegoPeca
        {
            // The property only forwards to _tsFixosNegoPeca, which the parallel loop swaps per
            // task. Code that reads the frozen tags through it while a task runs therefore sees
            // that task's list.
            get { return _tsFixosNegoPeca; }
            set { _tsFixosNegoPeca = value; }
        }

        /// <summary>
        /// The dictionary is created on first read. The parallel loop installs a fresh one per
        /// task, so results cached against one frozen set are not reused by another task.
        /// </summary>
        private Dictionary<PossibilidadeTagPeca, bool> _cacheFixoNegoPeca
            => _tsCacheFixoNegoPeca ?? (_tsCacheFixoNegoPeca = new Dictionary<PossibilidadeTagPeca, bool>());

        private static void ExporNegoPeca(CtxTarefaNegoPeca ctx, int m, int p)
        {
            int[] exposto = ctx != null ? ctx.Exposto : null;
            // Keeps the highest p seen for member m. With Exposto[2] = 3, p = 5 raises it to 5,
            // while p = 1 leaves it at 3. A missing context, a missing array or an out-of-range m
            // changes nothing.
            if (exposto != null && m >= 0 && m < exposto.Length && p > exposto[m]) exposto[m] = p;
        }

        private static bool NegLogBufferizadoPeca(string msg)
        {
            var ctx = _tsCtxNegoPeca;
            // Returns false outside a parallel task so the caller writes the line directly; inside
            // a task, the line is buffered in the task context and printed later.
            if (ctx == null) return false;
            var sw = ctx.Secao != null ? ctx.Secao.Sw : null;
            string prefixo = sw != null
                ? string.Format(CultureInfo.InvariantCulture, "[t+{0}ms T{1}] ", sw.ElapsedMilliseconds, Thread.CurrentThread.ManagedThreadId)
                : "";
            // The time-and-thread prefix is inserted after the leading spaces so indentation is
            // kept. For example, "  foo" at 120 ms on thread 7 becomes "  [t+120ms T7] foo".
            int n = 0;
            while (n < msg.Length && msg[n] == ' ') n++;
            ctx.Log.Add(msg.Substring(0, n) + prefixo + msg.Substring(n));
            return true;
        }

        private string SufixoCongeladasHerancaPeca(int mortosFixo)
        {
            if (_tsCtxNegoPeca != null)
                return "\u0001H" + mortosFixo.ToString(CultureInfo.InvariantCulture) + "\u0001";
            if (_fixosNegoPeca == null) return "";
            return string.Format(", {0:N0} por {1} tag(s) congelada(s) (D-089)", mortosFixo, _fixosNegoPeca.Count);
        }

        private string SufixoCongeladasReparoPeca()
        {
            // Works like the H marker, but R carries no number: only the frozen-tag count is
            // filled in at resolution.
            if (_tsCtxNegoPeca != null) return "\u0001R\u0001";
            if (_fixosNegoPeca == null) return "";
            return " | contra " + _fixosNegoPeca.Count.ToString() + " tag(s) congelada(s)";
        }

        private string ResolverMarcasCongeladasPeca(string linha)
        {
            // A line without any marker character is returned unchanged.
            if (linha.IndexOf('\u0001') < 0) return linha;
            var fixos = _fixosNegoPeca;
            var sb = new StringBuilder(linha.Length + 32);
            int i = 0;
            while (i < linha.Length)
            {
                char ch = linha[i];
                // A marker character with no closing partner is copied literally, together with
                // the rest of the line.
                int fim = ch == '\u0001' ? linha.IndexOf('\u0001', i + 1) : -1;
                if (fim < 0)
                {
                    sb.Append(ch);
                    i++;
                    continue;
                }
                string marca = linha.Substring(i + 1, fim - i - 1);
                if (marca.Length > 0 && marca[0] == 'H')
                {
                    int mortos = int.Parse(marca.Substring(1), CultureInfo.InvariantCulture);
                    if (fixos != null)
                        sb.Append(string.Format(", {0:N0} por {1} tag(s) congelada(s) (D-089)", mortos, fixos.Count));
                }
                else if (marca == "R" && fixos != null)
                {
                    sb.Append(" | contra " + fixos.Count.ToString() + " tag(s) congelada(s)");
                }
                i = fim + 1;
            }
            return sb.ToString();
        }

        private void AquecerJuizPeca()
        {
            // The converted lengths are cached for the current _escala and recomputed only when
            // the scale changes. Warming them before the parallel loop means workers reading
            // Mm1JuizPeca find the scale matching and do not write these fields.
            if (_juizEscalaPeca == _escala) return;
            _juizMm1Peca = MmP(1d);
            _juizTolLatPeca = MmP(1d);
            _juizMinOvlPeca = MmP(2d);
            _juizEscalaPeca = _escala;
        }

        private double Mm1JuizPeca
        {
            get
            {
                if (_juizEscalaPeca != _escala) AquecerJuizPeca();
                return _juizMm1Peca;
            }
        }

        private void ZerarTelemetriaParaleloPeca()
        {
            // All parallel and single-cluster counters are reset here; EspecularRodadaPeca and
            // ResolverOuUsarEspeculadoPeca accumulate them afterwards.
            _parRodadasPeca = _parClustersPeca = _parUsadosPeca = _parThreadsUsadasPeca = _parCongeladaLongePeca = 0;
            _parRefeitoCongeladaPeca = _parRefeitoReparoPeca = _parRefeitoMemoPeca = _parPuladasMemoPeca = 0;
            _parMsParaleloPeca = 0L;
            _t5RodadasPeca = _t5SolturasPeca = _t5SerialMemoPeca = _t5SerialSozinhaPeca = _t5SerialSemEfeitoPeca = 0;
        }

        private static int SozinhasAntesDoClusterPeca(Dictionary<int, List<int>> porRaiz, HashSet<int> raizConflita,
            bool congelar, bool[] congelado, int raizAlvo)
        {
            // Walks porRaiz in enumeration order up to raizAlvo, counting single-member
            // conflicting roots whose member is not frozen. It returns 0 when freezing is off and
            // counts every root if raizAlvo is absent. For example, A (1 member, conflicting),
            // then B (3 members), then target C gives 1.
            if (!congelar) return 0;
            int sozinhas = 0;
            foreach (var par in porRaiz)
            {
                if (par.Key == raizAlvo) break;
                var membros = par.Value;
                if (membros.Count == 1 && raizConflita.Contains(par.Key) && !congelado[membros[0]]) sozinhas++;
            }
            return sozinhas;
        }

        private Dictionary<int, EspeculadoNegoPeca> EspecularRodadaPeca(List<EscolhaPecaNego> cols, int[] idx,
            Dictionary<int, List<int>> porRaiz, HashSet<int> raizConflita, bool congelar, bool[] congelado,
            List<HashSet<int>> terminais, List<HashSet<int>> esgotadosTempo,
            Func<HashSet<int>, List<(PossibilidadeTagPeca pt, AlvoEntry ea)>> fixosFora, out FotoRodadaNegoPeca foto)
        {
            foto = null;
            // A null result tells the caller to resolve serially; this happens whenever
            // incremental negotiation is off or no persistent inheritance exists.
            if (!NEGO_INCREMENTAL_PECA) return null;
            var heranca = _herancaNegoPeca;
            if (heranca == null || !heranca.Persistente) return null;

            var alvos = new List<KeyValuePair<int, List<int>>>();
            // A cluster is speculated only when all of these hold: it has at least two members,
            // its root conflicts, its first member is not frozen (when freezing is on), it lies
            // inside no terminal set, and it equals no time-exhausted set.
            foreach (var par in porRaiz)
            {
                var membros = par.Value;
                if (membros.Count < 2 || !raizConflita.Contains(par.Key)) continue;
                if (congelar && congelado[membros[0]]) continue;
                if (EhSubconjuntoDe(terminais, membros) || EhIgualAAlgum(esgotadosTempo, membros)) continue;
                alvos.Add(par);
            }

            bool passaria = false;
            var memo = NegoT5.Memo.CabeSemSoltura;
            // With exactly one target, NegoT5 decides from the cluster's memo fit, the gate
            // derived from the view budget and thread count, the earlier singles and whether a
            // display is on. A dry-run line is logged.
            if (alvos.Count == 1)
            {
                var unico = alvos[0].Value;
                long celulasCluster = CelulasDoClusterPeca(heranca, unico);
                int sozinhas = SozinhasAntesDoClusterPeca(porRaiz, raizConflita, congelar, congelado, alvos[0].Key);
                memo = NegoT5.AvaliarMemo(heranca.Celulas, celulasCluster, heranca.CelulasMax);
                string portao = NegoT5.Portao(NEGO_MS_VISTA_PECA, NEGO_THREADS_PECA);
                bool comEfeito = _efeitoConcPeca != null || _rigEfeitoT5Peca;
                NegLogPeca(NegoT5.LinhaSeco("peca", unico.Count, NEGO_K_UNICO_PECA, comEfeito, sozinhas,
                    heranca.Celulas, celulasCluster, heranca.CelulasMax, portao));
                passaria = NegoT5.Passaria(unico.Count, NEGO_K_UNICO_PECA, comEfeito, sozinhas, memo, portao);
                // When a large enough single cluster stays serial while parallel is enabled, one
                // counter records the first matching reason, in this order: no display, earlier
                // singles, memo does not fit.
                if (!passaria && NEGO_K_UNICO_PECA > 0 && unico.Count >= NEGO_K_UNICO_PECA && NEGO_PARALELO_PECA)
                {
                    if (!comEfeito) _t5SerialSemEfeitoPeca++;
                    else if (sozinhas > 0) _t5SerialSozinhaPeca++;
                    else if (memo == NegoT5.Memo.NaoCabe) _t5SerialMemoPeca++;
                }
            }

            // Parallel resolution needs the flag on, no positive per-view time budget and at least
            // two threads. A lone cluster that did not pass is left to the serial path.
            if (!NEGO_PARALELO_PECA || NEGO_MS_VISTA_PECA > 0 || NEGO_THREADS_PECA < 2) return null;
            if (alvos.Count == 0 || (alvos.Count == 1 && !passaria)) return null;

            string linhaSoltura = null;
            // A single cluster whose memo fits only after a release first frees the memo outside
            // that cluster, keeping the log line for later. Otherwise the round is skipped when
            // held cells exceed half the maximum, for example 600 of 1000.
            if (alvos.Count == 1 && memo == NegoT5.Memo.CabeComSoltura)
            {
                if (!_rigT5SemSolturaPeca) linhaSoltura = SoltarMemoForaDoClusterPecaT5(heranca, alvos[0].Value);
                _t5SolturasPeca++;
            }
            else if (heranca.Celulas > heranca.CelulasMax / 2L)
            {
                _parPuladasMemoPeca++;
                return null;
            }
            if (alvos.Count == 1) _t5RodadasPeca++;

            AquecerJuizPeca();
            var res = new EspeculadoNegoPeca[alvos.Count];
            for (int q = 0; q < alvos.Count; q++)
            {
                var comp = alvos[q].Value;
                // The member list is sorted in place and is the same list held in porRaiz.
                // IdxMembros is copied back by position through comp, so the member order must
                // match when the result is consumed.
                comp.Sort();
                var regua = new ReguaGuardadaPeca();
                AplicarReguaNoClusterPecaNucleo(cols, comp, idx, regua);
                res[q] = new EspeculadoNegoPeca { Comp = comp.ToArray(), Regua = regua };
            }
            if (linhaSoltura != null) res[0].LinhaSolturaT5 = linhaSoltura;

            // The frozen tags outside the clusters are computed once on the calling thread and
            // shared by every task; an empty list becomes null.
            var fixos0 = congelar ? fixosFora(null) : null;
            if (fixos0 != null && fixos0.Count == 0) fixos0 = null;
            // This snapshot of the frozen flags and the release count lets ConferirEspeculadoPeca
            // detect whether the state the tasks saw has changed since.
            foto = new FotoRodadaNegoPeca { Congelado = (bool[])congelado.Clone(), Solturas = heranca.Solturas };

            // With 4 threads on 16 processors: max(2, 8) = 8, min(4, 6) = 4, giving 4, and only 3
            // with 3 clusters. With 16 threads on 4 processors: min(6, max(2, 2)) = 2.
            int dop = Math.Max(1, Math.Min(Math.Min(NEGO_THREADS_PECA, 6), Math.Max(2, Environment.ProcessorCount / 2)));
            dop = Math.Min(dop, alvos.Count);
            // secao is shared by every task of the round. It holds the stopwatch used for log
            // prefixes, the abort flag, and the caller's cultures, which each worker adopts so
            // formatting matches the calling thread.
            var secao = new SecaoNegoPeca
            {
                CelulasFoto = heranca.Celulas,
                CelulasMax = heranca.CelulasMax,
                Unico = alvos.Count == 1,
                tetoMs = NEGO_MS_TETO_ABS_PECA,
                Sw = RelogioMotor.StartNew(),
                Cultura = Thread.CurrentThread.CurrentCulture,
                CulturaUi = Thread.CurrentThread.CurrentUICulture
            };
            Exception primeira = null;
            object lk = new object();
            Action rodar = () =>
            {
                Parallel.For(0, alvos.Count, new ParallelOptions { MaxDegreeOfParallelism = dop, TaskScheduler = TaskScheduler.Default }, i =>
                {
                    // Once any task has failed, tasks that have not yet started return at once.
                    if (secao.Aborto) return;
                    var esp = res[i];
                    var comp = alvos[i].Value;
                    var ctx = new CtxTarefaNegoPeca { Secao = secao };
                    var th = Thread.CurrentThread;
                    // The previous values are saved before being overwritten so the finally block
                    // can restore them, since a pool thread goes on to run other work after this
                    // task.
                    var ctxAnt = _tsCtxNegoPeca;
                    double relogioAnt = RelogioMotor.LimparContextoNego();
                    var fixosAnt = _tsFixosNegoPeca;
                    var cacheAnt = _tsCacheFixoNegoPeca;
                    var culturaAnt = th.CurrentCulture;
                    var culturaUiAnt = th.CurrentUICulture;
                    try
                    {
                        _tsCtxNegoPeca = ctx;
                        _tsFixosNegoPeca = fixos0;
                        _tsCacheFixoNegoPeca = new Dictionary<PossibilidadeTagPeca, bool>();
                        th.CurrentCulture = secao.Cultura;
                        th.CurrentUICulture = secao.CulturaUi;
                        // Each task works on its own copy of idx, so clusters never see each
                        // other's moves; only the members' final indexes are kept.
                        int[] idxLocal = (int[])idx.Clone();
                        long pares = 0L;
                        bool terminalLocal, esgotadoLocal;
                        esp.Movimentos = ResolverClusterIncrementalPeca(cols, comp, idxLocal, ref pares, long.MaxValue, out terminalLocal, out esgotadoLocal, true);
                        esp.Terminal = terminalLocal;
                        esp.Esgotado = esgotadoLocal;
                        esp.Pares = pares;
                        esp.IdxMembros = new int[comp.Count];
                        for (int m = 0; m < comp.Count; m++) esp.IdxMembros[m] = idxLocal[comp[m]];
                    }
                    catch (Exception ex)
                    {
                        esp.Erro = ex;
                        lock (lk)
                        {
                            // The first error is kept, but a batch cancellation replaces an
                            // earlier error of any other kind, so the cancellation is what gets
                            // rethrown.
                            if (primeira == null || (ex is CancelamentoDoLote && !(primeira is CancelamentoDoLote)))
                                primeira = ex;
                        }
                        secao.Aborto = true;
                    }
                    finally
                    {
                        // The context is kept even after a failure, so its buffered log can still
                        // be flushed.
                        esp.Ctx = ctx;
                        _tsCtxNegoPeca = ctxAnt;
                        RelogioMotor.RestaurarContextoNego(relogioAnt);
                        _tsFixosNegoPeca = fixosAnt;
                        _tsCacheFixoNegoPeca = cacheAnt;
                        th.CurrentCulture = culturaAnt;
                        th.CurrentUICulture = culturaUiAnt;
                    }
                });
            };

            // The parallel section is entered and left even if the loop throws. With a live
            // concurrent display open, the loop runs through that display, which receives items
            // for every cluster member.
            EfeitoTentativas.EntrarSecaoParalela();
            try
            {
                if (_efeitoConcPeca != null) _efeitoConcPeca.Rodar(rodar, ItensConcorrentesPeca(cols, alvos));
                else rodar();
            }
            finally
            {
                EfeitoTentativas.SairSecaoParalela();
            }
            secao.Sw.Stop();

            if (primeira != null)
            {
                // On failure, every task's buffered lines are printed with their markers resolved,
                // genuine errors from other tasks are logged, and the chosen exception is rethrown
                // with its original stack trace.
                foreach (var esp in res)
                {
                    if (esp == null || esp.Ctx == null) continue;
                    foreach (string linha in esp.Ctx.Log)
                        NegLogPeca("  [paralelo abortado] " + ResolverMarcasCongeladasPeca(linha.TrimStart()));
                    if (esp.Erro != null && esp.Erro != primeira && !(esp.Erro is OperationCanceledException) && !(esp.Erro is CancelamentoDoLote))
                        NegLogPeca("  [NEGOCIA-PECA] paralelo (D-384): erro em outra tarefa: " + esp.Erro.GetType().Name + ": " + esp.Erro.Message);
                }
                ExceptionDispatchInfo.Capture(primeira).Throw();
            }

            // These totals grow only for rounds that finished without error, since a failure
            // rethrows before this point.
            _parRodadasPeca++;
            _parClustersPeca += alvos.Count;
            _parMsParaleloPeca += secao.Sw.ElapsedMilliseconds;
            if (dop > _parThreadsUsadasPeca) _parThreadsUsadasPeca = dop;

            // Results are keyed by cluster root and merged into the main state only when
            // ResolverOuUsarEspeculadoPeca uses them. When _rigJuncaoForaDeOrdemPeca is set, they
            // are instead merged here in reverse order.
            var porRaizEspec = new Dictionary<int, EspeculadoNegoPeca>();
            for (int x = 0; x < alvos.Count; x++) porRaizEspec[alvos[x].Key] = res[x];
            if (_rigJuncaoForaDeOrdemPeca)
            {
                for (int y = alvos.Count - 1; y >= 0; y--) JuntarEspeculadoPeca(res[y]);
            }
            return porRaizEspec;
        }

        private int ResolverOuUsarEspeculadoPeca(List<EscolhaPecaNego> cols, List<int> comp, int[] idx, ref long paresTestados,
            long restaVista, out bool terminal, out bool esgotado, int raizComp, Dictionary<int, EspeculadoNegoPeca> espec,
            FotoRodadaNegoPeca foto, bool[] congelado)
        {
            EspeculadoNegoPeca esp;
            // With no speculated result for this root, or no snapshot to check against, the
            // cluster is resolved serially as usual.
            if (espec == null || foto == null || !espec.TryGetValue(raizComp, out esp) || esp == null)
                return ResolverClusterIncrementalPeca(cols, comp, idx, ref paresTestados, restaVista, out terminal, out esgotado, false);

            // The release line saved during speculation is printed once and then cleared, so a
            // second use does not repeat it.
            if (esp.LinhaSolturaT5 != null)
            {
                NegLogPeca(esp.LinhaSolturaT5);
                esp.LinhaSolturaT5 = null;
            }
            var regua = esp.Regua;
            // The ruler telemetry is recorded here on the calling thread, when the result is
            // consumed, rather than inside the task.
            if (regua != null && regua.Valida)
                _telReguaPeca.Grupo(regua.K, regua.Limite, regua.Degrau, regua.PorTukey, regua.Pagaram, regua.NotaMax, regua.Dim);

            // ConferirEspeculadoPeca returns a reason when the speculated result no longer fits
            // the current state; the speculation is then discarded and the cluster is redone
            // serially.
            string motivo = ConferirEspeculadoPeca(cols, comp, idx, esp, foto, congelado);
            if (motivo != null)
            {
                NegLogPeca(string.Format("  [NEGOCIA-PECA] paralelo (D-384): cluster k={0} REFEITO em serie — {1}", comp.Count, motivo));
                return ResolverClusterIncrementalPeca(cols, comp, idx, ref paresTestados, restaVista, out terminal, out esgotado, true);
            }

            // Once the result is accepted, its buffered effects are merged, each member's index is
            // copied into idx by position (comp[d] takes IdxMembros[d]), and its pair count is
            // added.
            _parUsadosPeca++;
            JuntarEspeculadoPeca(esp);
            for (int d = 0; d < comp.Count; d++) idx[comp[d]] = esp.IdxMembros[d];
            paresTestados = paresTestados + esp.Pares;
            terminal = esp.Terminal;
            esgotado = esp.Esgotado;
            return esp.Movimentos;
        }
    }
}
