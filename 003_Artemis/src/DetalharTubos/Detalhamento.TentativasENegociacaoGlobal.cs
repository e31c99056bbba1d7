/*
 * Within the Revit external command, this code logs diagnostics about pipe-tag candidate fans,
 * feeds the visual "effect" displays of tried tag positions, and exports inserted pipe tags as
 * nodes to the global negotiation. The greedy pass opens a pulse, records each tested position in
 * a current buffer, and hands that buffer to _gulosoTestadosTubo once per plan.
 * FontePulsoGulosoTubo later turns those lists into items whose Colocar delegates rebuild
 * placements only when asked. The negotiated path instead reads _escolhasNegoTubo, where each
 * choice's leque and chosen idx drive the pulse, concurrent and final effect items. Every
 * placement derives the tag head through CabecaUvEfeitoTubo and PtDeUv.
 * MostrarEfeitoTentativasTubo closes the concurrent effect and the pulse before anything else, and
 * shows the final effect only when neither of them displayed anything.
 */
using Autodesk.Revit.Attributes;
using Artemis.Acesso;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using BackEnd = Artemis.BackEnd;

namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Diagnoses a phase-2 START that sits farther than D388_DIARIO_LONGE_MM. It lists up to
        /// five fan entries that were clearly closer, so the log shows what the chosen ordering
        /// passed over.
        /// </summary>
        private void DiarioLequePertoD388(List<PossibilidadeTagTubo> leque, int idx, long idTubo)
        {
            // An out-of-range index or a null fan returns without counting anything.
            if (leque == null || idx < 0 || idx >= leque.Count) return;
            PossibilidadeTagTubo st = leque[idx];
            // The distance test is written as a negated greater-than, so a NaN distance also
            // returns here and is not counted.
            if (st.fase != 2 || !(st.distMm > D388_DIARIO_LONGE_MM)) return;
            // The counter is incremented before the 12-line cap. The summary total therefore
            // counts every far START, even after the stored lines stop growing.
            _d388Longe++;
            if (_linhasD388.Count >= 12) return;
            // Only strictly closer entries are kept: for a START at 40.0 mm, an entry must lie
            // below 40.0 minus EPS_CONSULTA_FT. Ties are broken by geracao, and at most five are
            // kept.
            List<PossibilidadeTagTubo> mais = leque
                .Where(p => !ReferenceEquals(p, st) && p.distMm < st.distMm - EPS_CONSULTA_FT)
                .OrderBy(p => p.distMm).ThenBy(p => p.geracao).Take(5).ToList();
            // Invariant culture keeps the decimal separator a dot, and the "+0.0;-0.0" pattern
            // prints an explicit sign on s and n.
            var frases = mais.Select(p => string.Format(CultureInfo.InvariantCulture,
                "[anel {0} {1} s {2:+0.0;-0.0} n {3:+0.0;-0.0} dist {4:0.0}: nota {5}, linha {6}, regua {7} | {8}]",
                p.anel, p.altura, p.s, p.n, p.distMm, p.nota, p.notaLeader, p.notaRegua, DecomporCabecaTubo(p))
            );
            _linhasD388.Add(string.Format(CultureInfo.InvariantCulture,
                "  [TUBO-LEQUE-PERTO] (18/10, D-388) tubo {0}: START de fase 2 a {1:0.0} mm de folha (anel {2}, {3} s {4:+0.0;-0.0} n {5:+0.0;-0.0}) | as {6} mais perto: {7}",
                idTubo, st.distMm, st.anel, st.altura, st.s, st.n, mais.Count, string.Join(" ", frases)
            ));
        }

        /// <summary>
        /// Writes the stored lines, then one summary with the far-START count and the threshold.
        /// The summary names the fan ordering currently selected by AnelPrimeiroD388.
        /// </summary>
        private void LogLequePertoD388()
        {
            foreach (string l in _linhasD388)
                LogTubo(l);
            LogTubo(string.Format(CultureInfo.InvariantCulture,
                "  [TUBO-LEQUE-PERTO] (18/10, D-388) ordem do leque: {0} | {1} START(s) de fase 2 alem de {2:0} mm de folha (as linhas acima decompoem as mais perto)",
                AnelPrimeiroD388() ? "o ANEL na frente (perto antes de longe; cfg tubo_leque_anel_primeiro=true)" : "a chave de antes (nota+linha+regua primeiro)",
                _d388Longe, D388_DIARIO_LONGE_MM));
        }

        private void MostrarEfeitoTentativasTubo(List<Plano> entries)
        {
            try
            {
                // Both the concurrent effect and the pulse are closed first, and their fields are
                // cleared whatever the results. A later call therefore never closes the same
                // handle twice, and the greedy buffers are dropped.
                bool conc = BackEnd.Detalhamento.EfeitoTentativas.FecharConcorrente(_efeitoConcTubo, _view);
                _efeitoConcTubo = null;
                _efeitoStartTubo = null;
                int fim = BackEnd.Detalhamento.EfeitoTentativas.FecharPulso(_pulsoTubo, _view);
                _pulsoTubo = null;
                _gulosoTestadosAtualTubo = null;
                // If the concurrent effect reports it showed something, or the pulse ended with a
                // positive count, the final effect is skipped, so each run shows at most one
                // display.
                if (conc || fim > 0) return;
                string motivo;
                if (!BackEnd.Detalhamento.EfeitoTentativas.PodeMostrar(_uidoc, _view, out motivo))
                {
                    BackEnd.Detalhamento.EfeitoTentativas.LogPulado("tubo", _view, motivo);
                    return;
                }
                // Without negotiated choices there is no fan to replay, because the greedy pass
                // keeps no ranking. The skip is logged with its reason instead.
                if (_escolhasNegoTubo.Count == 0)
                {
                    BackEnd.Detalhamento.EfeitoTentativas.LogPulado("tubo", _view,
                        "sem ranking: esta vista nao negocia as tags de tubo (corte/elevacao/3D, ou tubo_negociacao=false) - o guloso nao guarda as posicoes que testou");
                    return;
                }
                List<BackEnd.Detalhamento.ItemTentativa> itens = MontarItensEfeitoTubo(entries);
                BackEnd.Detalhamento.EfeitoTentativas.Mostrar(_uidoc, _view, "tubo", itens);
            }
            catch (BackEnd.Detalhamento.CancelamentoDoLote) { throw; }
            catch (Exception ex)
            {
                // Cancellation of the batch is rethrown above so it still stops the run. Any other
                // failure is only logged, and tagging continues with nothing displayed.
                LogTubo("  [EFEITO] tubo: FALHOU ao montar o efeito (" + ex.GetType().Name + ": " + ex.Message + ") - nada lancado; o detalhamento segue");
            }
        }

        /// <summary>Abre o PULSO do guloso puro do tubo. Nao para o guloso — so o observa.</summary>
        private void AbrirPulsoGulosoTubo()
        {
            // All three fields are reset before the attempt, so a failed open leaves no buffer
            // from an earlier run behind.
            _pulsoTubo = null;
            _gulosoTestadosAtualTubo = null;
            _gulosoTestadosTubo = null;
            try
            {
                // The per-plan list exists before AbrirPulso is called, because
                // FontePulsoGulosoTubo, passed as the source, reads _gulosoTestadosTubo.
                _gulosoTestadosTubo = new List<KeyValuePair<Plano, List<double[]>>>();
                _pulsoTubo = BackEnd.Detalhamento.EfeitoTentativas.AbrirPulso(_uidoc, _view, "tubo", FontePulsoGulosoTubo);
                // The current buffer is created only when a pulse opened. Otherwise it stays null,
                // which makes GravarTestadoGulosoTubo and GuardarTestadosGulosoTubo do nothing.
                if (_pulsoTubo != null) _gulosoTestadosAtualTubo = new List<double[]>();
                else _gulosoTestadosTubo = null;
            }
            catch
            {
                _pulsoTubo = null;
                _gulosoTestadosAtualTubo = null;
                _gulosoTestadosTubo = null;
            }
        }

        /// <summary>Registra a posicao testada pelo guloso (u cru, v cru, cos, sin, com leader),
        /// na ordem em que foi testada, sem repetir a anterior; no maximo 64 por candidato.</summary>
        private void GravarTestadoGulosoTubo(double uC, double vC, double cos, double sin)
        {
            List<double[]> l = _gulosoTestadosAtualTubo;
            // A null buffer (no pulse) or 64 stored positions turns the call into a no-op.
            if (l == null || l.Count >= 64) return;
            if (l.Count > 0)
            {
                double[] u = l[l.Count - 1];
                // Only an exact repeat of the immediately previous u and v is dropped. The angle
                // is not compared, and a position revisited later is recorded again.
                if (u[0] == uC && u[1] == vC) return;
            }
            // Each record is {u, v, cos, sin, leaderFlag}, where the fifth slot is 1.0 when the
            // greedy pass was testing with a leader.
            l.Add(new[] { uC, vC, cos, sin, _gulosoTestandoComLeaderTubo ? 1.0 : 0.0 });
        }

        /// <summary>
        /// Decides the leader for a replayed greedy position. A forced false always gives no
        /// leader, and a forced true uses the recorded flag in slot 4: for {u, v, c, s, 0}, the
        /// result is false. With no forcing, the final plan's leader state is used.
        /// </summary>
        internal static bool ComLeaderDaTestadaGulosoTubo(bool? forcarFinal, bool temLeaderFinal, double[] testada)
        {
            if (forcarFinal.HasValue && !forcarFinal.Value) return false;
            // A null or short record counts as having no leader.
            if (forcarFinal.HasValue) return testada != null && testada.Length > 4 && testada[4] != 0;
            return temLeaderFinal;
        }

        /// <summary>Guarda o que foi testado para o plano e limpa o buffer.</summary>
        private void GuardarTestadosGulosoTubo(Plano plano)
        {
            // With no current buffer there is no pulse, so nothing is stored.
            List<double[]> l = _gulosoTestadosAtualTubo;
            if (l == null) return;
            // Only a non-empty buffer belonging to a plan with a pipe is kept.
            if (plano != null && plano.Pipe != null && l.Count > 0 && _gulosoTestadosTubo != null)
                _gulosoTestadosTubo.Add(new KeyValuePair<Plano, List<double[]>>(plano, l));
            // A fresh list is allocated rather than clearing the old one, because the old instance
            // is now stored in _gulosoTestadosTubo and clearing it would empty that entry.
            _gulosoTestadosAtualTubo = new List<double[]>();
        }

        /// <summary>A fonte do pulso da PASSAGEM gulosa: um item por plano com as posicoes que testou.</summary>
        private IList<BackEnd.Detalhamento.ItemTentativa> FontePulsoGulosoTubo()
        {
            // Each item has no final index (-1), and its Colocar closure captures that plan's own
            // list, so k indexes that plan's tested positions in the order they were tested.
            List<BackEnd.Detalhamento.ItemTentativa> itens = new List<BackEnd.Detalhamento.ItemTentativa>();
            if (_gulosoTestadosTubo == null) return itens;
            foreach (KeyValuePair<Plano, List<double[]>> kv in _gulosoTestadosTubo)
            {
                Plano pl = kv.Key;
                List<double[]> lst = kv.Value;
                itens.Add(new BackEnd.Detalhamento.ItemTentativa
                {
                    Tamanho = lst.Count,
                    IdxFinal = -1,
                    Tipo = "tubo",
                    Colocar = k => ColocacaoGulosoTubo(pl, lst, k)
                });
            }
            return itens;
        }

        /// <summary>
        /// Rebuilds one greedy tested position as a placement. Any missing plan data returns null,
        /// and an out-of-range k falls back to the first recorded position.
        /// </summary>
        private BackEnd.Detalhamento.ColocacaoTentativa ColocacaoGulosoTubo(Plano p, List<double[]> l, int k)
        {
            if (p == null || p.Pipe == null || p.Sym == null || p.RefPt == null || l == null || l.Count == 0) return null;
            if (k < 0 || k >= l.Count) k = 0;
            double[] t = l[k];
            // The recorded cos and sin in t[2] and t[3] serve as the direction for rotating the
            // head offset, and the anchor is the plan's RefPt.
            bool leader = ComLeaderDaTestadaGulosoTubo(p.ForcarLeader, TemLeader(p), t);
            double hu, hv;
            CabecaUvEfeitoTubo(t[0], t[1], p.HeadOffU, p.HeadOffV, t[2], t[3], leader, out hu, out hv);
            return new BackEnd.Detalhamento.ColocacaoTentativa
            {
                Hospedeiro = p.Pipe, Simbolo = p.Sym.Id,
                Cabeca = PtDeUv(hu, hv, p.RefPt),
                ComLeader = leader,
                Orientacao = TagOrientation.AnyModelDirection,
                LeaderNoCreate = true
            };
        }

        /// <summary>
        /// Opens the pulse for the negotiated pass and starts an empty per-pipe geometry cache. An
        /// exception leaves no pulse.
        /// </summary>
        private void AbrirPulsoTubo()
        {
            _pulsoTubo = null;
            _pulsoGeoTubo = new Dictionary<long, KeyValuePair<Element, XYZ>>();
            try
            {
                _pulsoTubo = BackEnd.Detalhamento.EfeitoTentativas.AbrirPulso(
                    _uidoc, _view, "tubo", FontePulsoTubo);
            }
            catch { _pulsoTubo = null; }
        }

        /// <summary>
        /// Builds one item per negotiated choice with a non-empty fan; choices without candidates
        /// contribute nothing.
        /// </summary>
        private IList<BackEnd.Detalhamento.ItemTentativa> FontePulsoTubo()
        {
            List<BackEnd.Detalhamento.ItemTentativa> itens =
                new List<BackEnd.Detalhamento.ItemTentativa>();
            foreach (EscolhaTuboNego e in _escolhasNegoTubo)
            {
                if (e == null || e.leque == null || e.leque.Count == 0) continue;
                // The copy gives each closure the choice from its own iteration.
                EscolhaTuboNego forTrai = e;
                itens.Add(new BackEnd.Detalhamento.ItemTentativa
                {
                    Tamanho = forTrai.leque.Count,
                    IdxFinal = -1,
                    Tipo = "tubo",
                    Colocar = kk => ColocacaoPulsoTubo(forTrai, kk)
                });
            }
            return itens;
        }

        /// <summary>
        /// Places the k-th fan candidate of a choice, anchored at the midpoint of the pipe's
        /// location curve rather than at a plan's RefPt.
        /// </summary>
        private BackEnd.Detalhamento.ColocacaoTentativa ColocacaoPulsoTubo(EscolhaTuboNego e, int k)
        {
            if (e == null || e.leque == null || e.leque.Count == 0) return null;
            // An out-of-range k falls back to the first candidate.
            if (k < 0 || k >= e.leque.Count) k = 0;
            PossibilidadeTagTubo p = e.leque[k];
            if (p == null || p.sym == null || p.sym.Sym == null) return null;
            // The cache is created here as well, in case this runs without AbrirPulsoTubo having
            // set it up.
            if (_pulsoGeoTubo == null) _pulsoGeoTubo = new Dictionary<long, KeyValuePair<Element, XYZ>>();
            KeyValuePair<Element, XYZ> geo;
            // The pipe element and its midpoint are looked up once per pipe id. Failures are
            // cached as nulls, so a missing pipe is not queried again for every candidate.
            if (!_pulsoGeoTubo.TryGetValue(e.id, out geo))
            {
                Element te = null;
                XYZ mid = null;
                try
                {
                    te = _doc.GetElement(ElementIdCompat.DeId(e.id));
                    LocationCurve lc = te == null ? null : te.Location as LocationCurve;
                    // Evaluate(0.5, true) takes the normalized parameter, giving the curve's
                    // midpoint.
                    if (lc != null && lc.Curve != null) mid = lc.Curve.Evaluate(0.5, true);
                }
                catch { te = null; }
                geo = new KeyValuePair<Element, XYZ>(te, mid);
                _pulsoGeoTubo[e.id] = geo;
            }
            // A pipe that cannot be found, or that has no curve location, yields no placement.
            if (geo.Key == null || geo.Value == null) return null;
            double hu, hv;
            CabecaUvEfeitoTubo(p.u, p.v, p.offU, p.offV, p.cosT, p.sinT, p.comLeader, out hu, out hv);
            return new BackEnd.Detalhamento.ColocacaoTentativa
            {
                Hospedeiro = geo.Key,
                Simbolo = p.sym.Sym.Id,
                Cabeca = PtDeUv(hu, hv, geo.Value),
                ComLeader = p.comLeader,
                Orientacao = TagOrientation.AnyModelDirection,
                LeaderNoCreate = true
            };
        }

        /// <summary>Abre o efeito concorrente do tubo, guardando o plano START de cada escolha da fila.</summary>
        private void AbrirEfeitoConcorrenteTubo(List<ItemFilaTubo> fila)
        {
            // Records the START plan of each queued choice and opens the concurrent effect. Both
            // fields are assigned only after the effect opens, so they are either both set or both
            // null.
            _efeitoConcTubo = null;
            _efeitoStartTubo = null;
            try
            {
                if (fila == null || _uidoc == null) return;
                Dictionary<EscolhaTuboNego, Plano> start = new Dictionary<EscolhaTuboNego, Plano>();
                // The first START seen for a choice is kept; later queue items for the same choice
                // are ignored.
                foreach (ItemFilaTubo it in fila)
                    if (it != null && it.Esc != null && it.Start != null && !start.ContainsKey(it.Esc))
                        start[it.Esc] = it.Start;
                if (start.Count == 0) return;
                BackEnd.Detalhamento.EfeitoConcorrente ec = BackEnd.Detalhamento.EfeitoTentativas
                    .AbrirConcorrente(_uidoc, _view, "tubo");
                if (ec == null) return;
                _efeitoStartTubo = start;
                _efeitoConcTubo = ec;
            }
            catch { _efeitoConcTubo = null; _efeitoStartTubo = null; }
        }

        /// <summary>
        /// Turns target lists of column indices into effect items, one per valid index. The keys of
        /// alvo are not read, and an index listed under several keys yields several items.
        /// </summary>
        private List<BackEnd.Detalhamento.ItemTentativa> ItensConcorrentesTubo(
            List<EscolhaTuboNego> cols, List<KeyValuePair<int, List<int>>> alvo)
        {
            List<BackEnd.Detalhamento.ItemTentativa> itens =
                new List<BackEnd.Detalhamento.ItemTentativa>();
            if (cols == null || alvo == null) return itens;
            foreach (KeyValuePair<int, List<int>> eA in alvo)
                foreach (int k in eA.Value)
                {
                    if (k < 0 || k >= cols.Count) continue;
                    EscolhaTuboNego eC = cols[k];
                    if (eC == null || eC.leque == null) continue;
                    Plano start = null;
                    // A choice without a recorded START still gets an item, but its Colocar
                    // returns null.
                    if (_efeitoStartTubo != null) _efeitoStartTubo.TryGetValue(eC, out start);
                    EscolhaTuboNego forCol = eC;
                    Plano planoIni = start;
                    itens.Add(new BackEnd.Detalhamento.ItemTentativa
                    {
                        Tamanho = forCol.leque.Count,
                        IdxFinal = -1,
                        Tipo = "tubo",
                        Colocar = kk => planoIni == null ? null : ColocacaoEfeitoTubo(planoIni, forCol, kk)
                    });
                }
            return itens;
        }

        /// <summary>
        /// Monta os itens do efeito do TUBO com os planos deste run (entries): cada plano cujo
        /// resultado final está no ranking da negociação leva o leque e o índice escolhido;
        /// os demais levam leque vazio e caem na posição do próprio plano.
        /// </summary>
        private List<BackEnd.Detalhamento.ItemTentativa> MontarItensEfeitoTubo(List<Plano> entries)
        {
                // Maps each choice's final possibility back to its choice. When two choices share
                // a final possibility, the first one wins.
                Dictionary<PossibilidadeTagTubo, EscolhaTuboNego> poss =
                new Dictionary<PossibilidadeTagTubo, EscolhaTuboNego>();
            foreach (EscolhaTuboNego esc in _escolhasNegoTubo)
                if (esc != null && esc.leque != null && esc.idx >= 0 && esc.idx < esc.leque.Count)
                {
                    PossibilidadeTagTubo pE = esc.leque[esc.idx];
                    if (pE != null && !poss.ContainsKey(pE)) poss[pE] = esc;
                }
                        List<BackEnd.Detalhamento.ItemTentativa> itens =
                new List<BackEnd.Detalhamento.ItemTentativa>(entries != null ? entries.Count : 0);
            if (entries == null) return itens;
            // Every entry yields exactly one item, even a null plan, so item positions stay
            // aligned with entries. A plan whose final possibility is not in the ranking gets size
            // 0 and index -1, and its Colocar falls back to the plan's own head.
            foreach (var p in entries)
            {
                EscolhaTuboNego esc = null;
                PossibilidadeTagTubo pp;
                if (p != null && _possDoPlanoTubo.TryGetValue(p, out pp) && pp != null)
                    poss.TryGetValue(pp, out esc);
                Plano forTrai = p;
                EscolhaTuboNego forCol = esc;
                itens.Add(new BackEnd.Detalhamento.ItemTentativa
                {
                    Tamanho = forCol != null ? forCol.leque.Count : 0,
                    IdxFinal = forCol != null ? forCol.idx : -1,
                    Colocar = kk => ColocacaoEfeitoTubo(forTrai, forCol, kk)
                });
            }
            return itens;
        }

        /// <summary>
        /// Colocação de UMA tentativa de TUBO. k dentro do leque → usa aquela possibilidade
        /// (u/v, offU/V, comLeader, sym); qualquer outro k → a cabeça do próprio plano
        /// (p.UTag/p.VTag, p.HeadOffU/V, p.Sym). A cabeça vai por PtDeUv a partir de p.RefPt,
        /// com orientação em qualquer direção do modelo.
        /// </summary>
        private BackEnd.Detalhamento.ColocacaoTentativa ColocacaoEfeitoTubo(Plano p, EscolhaTuboNego e, int k)
        {
            // Places either fan candidate k or, for -1 or any out-of-range k, the plan's own tag.
            if (p == null || p.Pipe == null) return null;
            double pU, pV, pOU, pOV;bool pL;FamilySymbol pSym;
            // A null choice or fan also selects the plan's own values, which is how non-negotiated
            // plans are drawn.
            if (k == -1 || e == null || e.leque == null || k < 0 || k >= e.leque.Count)
            { pU = p.UTag; pV = p.VTag; pOU = p.HeadOffU; pOV = p.HeadOffV;
                pL = TemLeader(p); pSym = p.Sym; }
            else
            {
                PossibilidadeTagTubo pE = e.leque[k];
                if (pE == null) return null;
                pU = pE.u; pV = pE.v; pOU = pE.offU; pOV = pE.offV; pL = pE.comLeader;
                pSym = pE.sym != null ? pE.sym.Sym : null;
            }
            // Without a symbol there is nothing to place, so null is returned.
            if (pSym == null) return null;
            double hu, hv;
            // The offset is always rotated with the plan's own direction (DuDir, DvDir), whichever
            // candidate supplies u, v and the offset.
            CabecaUvEfeitoTubo(pU, pV, pOU, pOV, p.DuDir, p.DvDir, pL, out hu, out hv);
            return new BackEnd.Detalhamento.ColocacaoTentativa
            {
                Hospedeiro = p.Pipe,
                Simbolo = pSym.Id,
                Cabeca = PtDeUv(hu, hv, p.RefPt),
                ComLeader = pL,
                Orientacao = TagOrientation.AnyModelDirection,
                LeaderNoCreate = true
            };
        }

        /// <summary>
        /// The head equals the tag centre minus the head offset. The offset is rotated into the
        /// readable direction when TUBO_GIRAR_OFFSET is on, or for leader tags when both
        /// TUBO_CONFLITO_OBB and TUBO_GIRAR_OFFSET_LEADER are on.
        /// </summary>
        private void CabecaUvEfeitoTubo(double uC, double vC, double headOffU, double headOffV,
            double duDir, double dvDir, bool comLeader, out double uHead, out double vHead)
        {
            double sU = headOffU, sV = headOffV;
            bool girar = TUBO_GIRAR_OFFSET ||
                ((TUBO_CONFLITO_OBB && TUBO_GIRAR_OFFSET_LEADER) && comLeader);
            if (girar)
            {
                double cDx, cDy;
                DirLegivelTubo(duDir, dvDir, out cDx, out cDy);
                // Example: offset (2, 0) with readable direction (0, 1) gives sU = 0 and sV = 2,
                // so a centre at (10, 5) puts the head at (10, 3).
                sU = headOffU * cDx - headOffV * cDy;
                sV = headOffU * cDy + headOffV * cDx;
            }
            uHead = uC - sU;
            vHead = vC - sV;
        }

        private void ExportarParaNegGlobalTubo(List<(Plano p, ElementId tid)> inseridas)
        {
            // ExportadorEntrou is called before the try block, so any exit after entry, including
            // a failure, is reported through the global negotiation.
            if (!BackEnd.Detalhamento.NegociacaoGlobal.Ligada) return;
            BackEnd.Detalhamento.NegociacaoGlobal.ExportadorEntrou();
            try
            {
            // Nothing is exported without inserted tags or without the view's right and up axes.
            if (inseridas == null || inseridas.Count == 0 || _right == null || _up == null) return;
            BackEnd.Detalhamento.CfgNegGlobal cfg = BackEnd.Detalhamento.NegociacaoGlobal.Cfg
                ?? new BackEnd.Detalhamento.CfgNegGlobal();
            // The axes and a margin derived from 1 mm via MmP are sent once per call for the
            // "tubo" kind.
            double margem = MmP(1.0);
            BackEnd.Detalhamento.NegociacaoGlobal.InformarEixos("tubo",
                new[] { _right.X, _right.Y, _right.Z }, new[] { _up.X, _up.Y, _up.Z }, margem);
            // Outside a ViewPlan, nodes are built as immovable unless the configuration allows
            // pipe tags off the plan.
            bool imovel = !(_view is ViewPlan) && !cfg.TuboForaPlanta;
            // The group is "tubo:principal" without a session, "tubo:sessao" for a session with an
            // empty id, and otherwise "tubo:" followed by the session id.
            string grupo = "tubo:" + (_sessaoTubo == null ? "principal"
                : string.IsNullOrEmpty(_sessaoTubo.Id) ? "sessao" : _sessaoTubo.Id);
            // The judge is warmed up before _jzMargemTubo is read, so the margin passed to every
            // node comes from that state.
            AquecerJuizTubo();
            double jzMargem = _jzMargemTubo;
            Dictionary<PossibilidadeTagTubo, EscolhaTuboNego> escDaFinal = EscDaFinalTuboNG();
            HashSet<long> rodada = BackEnd.Detalhamento.NegociacaoGlobal.TagsDaRodadaJ0(_doc, _view);
            // One J0 vector cache is shared by all tags of this export.
            Dictionary<long, BackEnd.Detalhamento.VetorJ0> cacheJ0 =
                new Dictionary<long, BackEnd.Detalhamento.VetorJ0>();
            foreach ((Plano p, ElementId tid) in inseridas)
            {
                // A tag with a missing plan, pipe, symbol or valid id is skipped, and the rest
                // still export.
                if (p == null || p.Pipe == null || p.Sym == null || tid == null || tid == ElementId.InvalidElementId) continue;
                BackEnd.Detalhamento.NoGlobal no = NoDoTuboParaNegGlobal(p, escDaFinal,
                    ElementIdCompat.ValorId(p.Pipe.Id), ElementIdCompat.ValorId(p.Sym.Id),
                    ElementIdCompat.ValorId(tid), grupo, jzMargem, cfg, imovel);
                if (no != null) BackEnd.Detalhamento.NegociacaoGlobal.Registrar(no);
                // The J0 probe is attached only to a node that was built and registered.
                if (no != null) BackEnd.Detalhamento.NegociacaoGlobal.AnexarSondaJ0(no,
                    SondarJ0Tubo(p, escDaFinal, rodada, cacheJ0));
            }
            }
            catch (BackEnd.Detalhamento.CancelamentoDoLote) { throw; }
            catch (Exception ex)
            {
                BackEnd.Detalhamento.NegociacaoGlobal.FalhaExportador("tubo", ex);
            }
        }

        /// <summary>
        /// Maps each valid choice's final possibility to its choice, keeping the first choice for a
        /// shared possibility.
        /// </summary>
        private Dictionary<PossibilidadeTagTubo, EscolhaTuboNego> EscDaFinalTuboNG()
        {
            Dictionary<PossibilidadeTagTubo, EscolhaTuboNego> d =
                new Dictionary<PossibilidadeTagTubo, EscolhaTuboNego>();
            foreach (EscolhaTuboNego e in _escolhasNegoTubo)
                if (e != null && e.leque != null && e.idx >= 0 && e.idx < e.leque.Count)
                {
                    PossibilidadeTagTubo p = e.leque[e.idx];
                    if (p != null && !d.ContainsKey(p)) d[p] = e;
                }
            return d;
        }

        /// <summary>
        /// Builds the global-negotiation node for one inserted tag. When the plan's final
        /// possibility comes from a negotiated choice, every fan candidate is offered with the
        /// final one's index as the current order. Otherwise the node gets only the tag's own
        /// rotated box.
        /// </summary>
        private BackEnd.Detalhamento.NoGlobal NoDoTuboParaNegGlobal(Plano p,
            Dictionary<PossibilidadeTagTubo, EscolhaTuboNego> escDaFinal, long tubo, long sym,
            long tag, string grupo, double margem, BackEnd.Detalhamento.CfgNegGlobal cfg, bool imovelForaPlanta)
        {
            PossibilidadeTagTubo fin = null;
            EscolhaTuboNego esc = null;
            if (_possDoPlanoTubo.TryGetValue(p, out fin) && fin != null && escDaFinal != null)
                escDaFinal.TryGetValue(fin, out esc);
            if (esc != null && fin != null)
            {
                // If the final possibility is not found in its own fan, no node is made.
                int ordem = esc.leque.IndexOf(fin);
                if (ordem < 0) return null;
                List<BackEnd.Detalhamento.CandBruta> brutas =
                    new List<BackEnd.Detalhamento.CandBruta>(esc.leque.Count);
                // Each candidate is converted relative to the final possibility.
                foreach (PossibilidadeTagTubo c in esc.leque)
                    brutas.Add(CandBrutaTubo(c, fin));
                BackEnd.Detalhamento.NoGlobal noL = BackEnd.Detalhamento.NegociacaoGlobal.MontarNo(
                    grupo, "tubo", tubo, sym, tag, margem, brutas, ordem, cfg, false, true, imovelForaPlanta);
                double leaderU, leaderV;
                CabecaUvEfeitoTubo(fin.u, fin.v, fin.offU, fin.offV, p.DuDir, p.DvDir,
                    fin.comLeader, out leaderU, out leaderV);
                // The head is computed before the null check, and it is stored only on a built
                // node.
                if (noL == null) return null;
                noL.CabecaPlanU = leaderU;
                noL.CabecaPlanV = leaderV;
                // A node that is immovable because the pipe tag is off the plan carries that
                // reason.
                if (imovelForaPlanta) noL.MotivoImovel = "tubo fora da planta (negociacao_global_tubo_fora_planta=false)";
                return noL;
            }
            double du, dv;
            // The single shape uses the plan's tag centre, the readable direction, and half the
            // tag size as extents: for TagW 6 and TagH 2, the extents are 3 and 1.
            DirLegivelTubo(p.DuDir, p.DvDir, out du, out dv);
            BackEnd.Detalhamento.CandBruta forma = new BackEnd.Detalhamento.CandBruta
            {
                Forma = BackEnd.Detalhamento.NegociacaoGlobal.FormaGiradaComReta(
                    p.UTag, p.VTag, du, dv, p.TagW / 2.0, p.TagH / 2.0, false, 0, 0, 0, 0)
            };
            // This call passes true in the slot where the negotiated path passes imovelForaPlanta,
            // and the node is labelled "sem leque (guloso)".
            BackEnd.Detalhamento.NoGlobal n = BackEnd.Detalhamento.NegociacaoGlobal.MontarNo(grupo, "tubo",
                tubo, sym, tag, margem, new List<BackEnd.Detalhamento.CandBruta> { forma }, 0,
                cfg, false, true, true);
            if (n != null) n.MotivoImovel = "sem leque (guloso)";
            double headU, headV;
            CabecaUvEfeitoTubo(p.UTag, p.VTag, p.HeadOffU, p.HeadOffV, p.DuDir, p.DvDir,
                TemLeader(p), out headU, out headV);
            if (n == null) return null;
            n.CabecaPlanU = headU;
            n.CabecaPlanV = headV;
            // The off-plan reason replaces the greedy reason when both apply.
            if (imovelForaPlanta) n.MotivoImovel = "tubo fora da planta (negociacao_global_tubo_fora_planta=false)";
            return n;
        }
    }
}
