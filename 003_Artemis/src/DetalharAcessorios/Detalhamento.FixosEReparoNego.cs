/*
 * Supports the accessory-tag negotiation in several ways. It keeps a list of sibling tags already
 * fixed in place, and vetoes or scores each proposal against that list. It builds square obstacles
 * around the connectors of hydraulic parts, kept only where they fall inside the view's section
 * box. It also runs a time-bounded local repair that moves one member at a time to lower the
 * collision severity. DefinirFixosNegoAcessorio sets the fixed list and resets the per-proposal
 * clash cache that ChocaComFixoNegoAcessorio fills, and the severity methods feed
 * RepararLocalNegoAcessorio through RepararResultadoNegoAcessorio. PrepararZonasConectorPeca must
 * run for a view before AdicionarZonasConectorPeca, because it resets the counters and resolves
 * the section box those calls read.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;
using Artemis.Core;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;

namespace DetalharAcessorios
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Define a lista de etiquetas irmãs já fixadas contra a qual as propostas são vetadas. `null` = desligado.
        /// </summary>
        private void DefinirFixosNegoAcessorio(List<(PossibilidadeTagAcessorio p, AlvoEntry e)> fixos)
        {
            // An empty list is stored as null, so every consumer needs only the null test to know
            // the veto is off. The cache is cleared because its verdicts were computed against the
            // previous list.
            _fixosNegoAcessorio = fixos != null && fixos.Count > 0 ? fixos : null;
            _cacheFixoNegoAcessorio.Clear();
        }

        void LogHerancaDaVistaAcessorio()
        {
            var h = _herancaNegoAcessorio;
            // With no memo record or no resolved cluster, nothing is logged.
            if (h == null || h.Clusters == 0) return;   // sem memo = nada a dizer

            // Queries minus new cells gives the ones the memo answered: 1000 queries with 250 new
            // gives 750, printed as 75%. The ratio below is guarded so zero queries prints 0
            // instead of dividing by zero.
            long resp = h.Consultas - h.Novas;          // respondidas pelo memo
            NegLogAcessorio(string.Format("  [NEGOCIA-ACESSORIO] heranca da vista: {0} cluster(s) resolvido(s) | memo {1:N0} celula(s) viva(s) (teto {2:N0}; {3:N0} nao guardada(s); {4:N0} solta(s) em {5} vez(es)) | {6:N0} de {7:N0} consulta(s) respondidas pelo memo ({8:P0}) | mortos do filtro: {9:N0} herdado(s), {10:N0} novo(s) | universo REORDENADO pela regua {11} vez(es) | sementes herdadas: {12} de {13} adotada(s){14}",
                h.Clusters, h.Celulas, h.CelulasMax, h.NaoGuardadas, h.Soltas, h.Solturas,
                resp, h.Consultas, h.Consultas > 0 ? (double)resp / h.Consultas : 0,
                h.MortosHerdados, h.MortosFiltro, h.Reordenacoes,
                h.SementesAdotadas, h.SementesTentadas, h.FusoesSemeadas > 0 ? $" ({h.FusoesSemeadas} por FUSAO)" : "")
                + Artemis.BackEnd.Detalhamento.NegoT5.SufixoPares(h.Memo));
        }

        // ─── ACESSÓRIO HIDROSSANITÁRIO: ZONA DO CONECTOR COMO OBSTÁCULO ───

        void PrepararZonasConectorPeca()
        {
            // Counters and the per-part zone index are reset here, so the log covers only the
            // current view.
            _zonasConectorCriadas = _zonasConectorForaDaCaixa = _pecasComConector = 0;
            _zonasConectorDaPeca.Clear();

            // o VETO do conector é recarregado aqui, junto da preparação das zonas, no início de cada vista.
            try { VETO_PECA_SO_CONECTOR = LerBoolCfg("acessorio_veto_so_conector", VETO_PECA_SO_CONECTOR); }
            catch { }

            // a caixa de corte da vista, resolvida UMA vez por vista.
            _sbZonaConector = null;
            // Both the box and its inverse are cleared first, so a view without an active box
            // leaves them null, and DentroDaCaixaZonaConector then accepts every point.
            _sbZonaConectorInv = null;
            try
            {
                if (_view is View3D v3 && v3.IsSectionBoxActive)
                {
                    _sbZonaConector = v3.GetSectionBox();
                    // The inverse transform carries model points into the box's own frame, where
                    // Min and Max form an axis-aligned range.
                    _sbZonaConectorInv = _sbZonaConector.Transform.Inverse;
                }
            }
            catch { _sbZonaConector = null; _sbZonaConectorInv = null; }
        }

        /// <summary>
        /// TRUE se o ponto está dentro da caixa de corte da vista (ou se não há caixa ativa).
        /// </summary>
        bool DentroDaCaixaZonaConector(XYZ p)
        {
            // Without a resolved box, every point counts as inside.
            if (_sbZonaConector == null || _sbZonaConectorInv == null) return true;
            // The small tolerance keeps points lying exactly on a face of the box inside.
            const double tol = 1e-6;
            // The point is moved into the box's local frame before its coordinates are compared
            // with Min and Max on each axis.
            var q = _sbZonaConectorInv.OfPoint(p);
            if (q.X < _sbZonaConector.Min.X - tol || q.X > _sbZonaConector.Max.X + tol ||
                q.Y < _sbZonaConector.Min.Y - tol || q.Y > _sbZonaConector.Max.Y + tol ||
                q.Z < _sbZonaConector.Min.Z - tol || q.Z > _sbZonaConector.Max.Z + tol) return false;
            return true;
        }

        /// <summary>
        /// Cria um quadrado de obstáculo em volta de cada conector da peça visível na caixa de corte.
        /// </summary>
        void AdicionarZonasConectorPeca(Element el)
        {
            if (!CONECTOR_PECA_LIGADO || el == null) return;
            try
            {
                // Only family instances get connector zones.
                if (!(el is FamilyInstance)) return;
                var cons = Artemis.BackEnd.Detalhamento.FotoDaVista.Conectores(_doc, _view, el);
                if (cons.Count == 0) return;
                // Half the side of the square is the larger of the leader bin and the zone size,
                // halved, then passed through MmP. With a 10 mm bin and a 30 mm zone the half is
                // 15 mm, giving a 30 mm square.
                double meio = MmP(Math.Max(LEADER_BIN_MM_ACESSORIO, CONECTOR_PECA_ZONA_MM) * 0.5);
                long id = ElementIdCompat.ValorId(el.Id);
                int criadas = 0;
                foreach (var ci in cons)
                {
                    try
                    {
                        // Connectors without a type, or of Reference type, produce no zone.
                        if (!ci.TemTipo || ci.Tipo == ConnectorType.Reference) continue;
                        var o = ci.O;
                        if (o == null) continue;
                        // A connector outside the section box is only counted, so the log can
                        // report how many were dropped.
                        if (!DentroDaCaixaZonaConector(o)) { _zonasConectorForaDaCaixa++; continue; }
                        var (u, v) = UvDePt(o);
                        // The square is centred on the connector's projected (u, v) and carries
                        // the element id and the ConectorPecaHidro type, so it is weighted apart
                        // from the part body.
                        var zona = ObstaculoRect.FromAABB(u - meio, v - meio, u + meio, v + meio, id, TipoObstaculo.ConectorPecaHidro);
                        // Each zone goes into the shared physical obstacle list and also into the
                        // per-part index keyed by numeric element id.
                        _obstPhys.Add(zona);
                        if (!_zonasConectorDaPeca.TryGetValue(id, out var lista))
                        {
                            lista = new List<ObstaculoRect>();
                            _zonasConectorDaPeca[id] = lista;
                        }
                        lista.Add(zona);
                        criadas++;
                    }
                    catch { }
                }
                // A failing connector is skipped alone, and the zones already created for the same
                // part still count here.
                _zonasConectorCriadas += criadas;
                // A part is counted once, and only if at least one of its connectors produced a
                // zone.
                if (criadas > 0) _pecasComConector++;
            }
            catch { }
        }

        void LogZonasConectorPeca()
        {
            try
            {
                // Any failure while formatting or writing the log is swallowed, so logging never
                // interrupts the run.
                Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format("  [CONECTOR-PECA-ACESSORIO] (D-088) {0} zona(s) de conector em {1} peca(s) hidrossanitaria(s) | quadrado {2:F1} mm de folha | peso cabeca {3} / leader {4} | corpo da peca: cabeca {5} / leader {6} | {7} fora da caixa de corte — cfg acessorio_conector_peca / _peso_obst_conector_peca / _conector_peca_zona_mm / _peso_obst_peca_hidro",
                    _zonasConectorCriadas, _pecasComConector, CONECTOR_PECA_ZONA_MM,
                    PesoDoObstaculo(TipoObstaculo.ConectorPecaHidro), PesoDoObstaculoLeader(TipoObstaculo.ConectorPecaHidro),
                    PesoDoObstaculo(TipoObstaculo.PecaHidro), PesoDoObstaculoLeader(TipoObstaculo.PecaHidro),
                    _zonasConectorForaDaCaixa));
            }
            catch { }
        }

        private void CarregarFlagsD089Acessorio()
        {
            // Each setting is re-read with its current value as the default, so a missing key
            // keeps the previous setting.
            NEGO_CONGELAR_TERMINAL_ACESSORIO = LerBoolCfg("acessorio_negociacao_congelar_terminal", NEGO_CONGELAR_TERMINAL_ACESSORIO);
            NEGO_REPARO_LOCAL_ACESSORIO = LerBoolCfg("acessorio_negociacao_reparo_local", NEGO_REPARO_LOCAL_ACESSORIO);
            // Both head weights are clamped to at least 1, so a head clash never weighs less than
            // the plain line-against-line clash, which counts 1.
            NEGO_REPARO_PESO_CABECA_ACESSORIO = Math.Max(1, LerIntCfg("acessorio_negociacao_reparo_peso_cabeca", NEGO_REPARO_PESO_CABECA_ACESSORIO));
            NEGO_REPARO_PESO_LEADER_CABECA_ACESSORIO = Math.Max(1, LerIntCfg("acessorio_negociacao_reparo_peso_leader_cabeca", NEGO_REPARO_PESO_LEADER_CABECA_ACESSORIO));
            // A value of zero or less here makes RepararResultadoNegoAcessorio derive the repair
            // budget from the search limit.
            NEGO_REPARO_MS_ACESSORIO = LerIntCfg("acessorio_negociacao_reparo_ms", NEGO_REPARO_MS_ACESSORIO);
            NEGO_RELAXAR_ACESSORIO = LerBoolCfg("acessorio_negociacao_relaxar", NEGO_RELAXAR_ACESSORIO);
            NEGO_RELAX_MAX_ACESSORIO = LerIntCfg("acessorio_negociacao_relax_max", NEGO_RELAX_MAX_ACESSORIO);
            NEGO_RELAX_MS_ACESSORIO = LerIntCfg("acessorio_negociacao_relax_ms", NEGO_RELAX_MS_ACESSORIO);
        }

        void ZerarTelemetriaD089Acessorio()
        {
            _nCongeladosAcessorio = _nConjCongeladosAcessorio = _nSozinhasAcessorio = 0;
            _nReparosAcessorio = _nReparoMovsAcessorio = 0;
            _nRelaxAcessorio = _nRelaxLivreAcessorio = _nTiradasAcessorio = _nTiradasLivresAcessorio = 0;
            _nRelaxRejeitadoAcessorio = 0;
            // Resetting the telemetry also switches off the fixed-sibling veto and empties its
            // cache.
            DefinirFixosNegoAcessorio(null);
        }

        /// <summary>
        /// Retorna TRUE se a proposta CHOCA com alguma irma ja fixada.
        /// </summary>
        private bool ChocaComFixoNegoAcessorio(PossibilidadeTagAcessorio p, AlvoEntry e)
        {
            // With no fixed list or no proposal, there is no clash.
            if (_fixosNegoAcessorio == null || p == null) return false;
            // The cache key is the proposal alone, so the verdict computed with the first entry is
            // reused on later calls with the same proposal.
            if (_cacheFixoNegoAcessorio.TryGetValue(p, out bool cached)) return cached;
            bool ch = false;
            // The scan stops at the first clash. A fixed item that is the very same proposal
            // object is skipped, so a tag never clashes with itself.
            for (int x = 0; x < _fixosNegoAcessorio.Count && !ch; x++)
                if (!ReferenceEquals(_fixosNegoAcessorio[x].p, p) &&
                    NegoChoqueAcessorio(p, e, _fixosNegoAcessorio[x].p, _fixosNegoAcessorio[x].e))
                    ch = true;
            _cacheFixoNegoAcessorio[p] = ch;
            return ch;
        }

        /// <summary>
        /// Corta do leque de cada membro do bloco toda posição que choca com
        /// possibilidades ja fixadas; retorna quantas foram cortadas.
        /// </summary>
        private int AplicarFixosNoBlocoNegoAcessorio(int k, int[] win, bool[][] viva,
                                                     List<PossibilidadeTagAcessorio>[] U, AlvoEntry[] E)
        {
            // Only live positions inside each member's window win[b] are tested. Unlike
            // MascaraSemFixosNegoAcessorio, this can leave a member with no live position.
            if (_fixosNegoAcessorio == null) return 0;
            int cortadas = 0;
            for (int b = 0; b < k; b++)
                for (int a = 0; a < win[b]; a++)
                {
                    if (!viva[b][a]) continue;
                    if (ChocaComFixoNegoAcessorio(U[b][a], E[b]))
                    {
                        viva[b][a] = false;
                        cortadas++;
                    }
                }
            return cortadas;
        }

        private bool[][] MascaraSemFixosNegoAcessorio(int k, int[] win,
            List<PossibilidadeTagAcessorio>[] U, AlvoEntry[] E)
        {
            var viva = new bool[k][];
            for (int b = 0; b < k; b++)
            {
                viva[b] = new bool[win[b]];
                int n = 0;
                for (int a = 0; a < win[b]; a++)
                {
                    viva[b][a] = !ChocaComFixoNegoAcessorio(U[b][a], E[b]);
                    if (viva[b][a]) n++;
                }
                // If every position in a member's window clashes, the whole window is revived so
                // the member still has options: a window of 3 with all 3 clashing comes back as 3
                // live positions.
                if (n == 0)
                    for (int a = 0; a < win[b]; a++) viva[b][a] = true;
            }
            return viva;
        }

        /// <summary>
        /// A gravidade do choque entre duas propostas.
        /// </summary>
        private int NegoGravidadeAcessorio(PossibilidadeTagAcessorio a, AlvoEntry ea,
                                           PossibilidadeTagAcessorio b, AlvoEntry eb)
        {
            // A severity function set on the rig takes precedence, then a boolean clash function
            // mapped to 1 or 0, and only then the geometric test below.
            if (_gravidadeDoRigAcessorio != null) return _gravidadeDoRigAcessorio(a, b);
            if (_choqueDoRigAcessorio != null)    return _choqueDoRigAcessorio(a, b) ? 1 : 0;
            // o COARSE: dois envelopes que nem se tocam na folga não conflitam.
            var mg = Math.Max(_margem, Mm1JuizAcessorio);
            // Coarse test: if the two envelopes are apart by more than the margin on either axis,
            // severity is 0 and the detailed pair test is skipped.
            if (a.envUMax + mg < b.envUMin || a.envUMin - mg > b.envUMax ||
                a.envVMax + mg < b.envVMin || a.envVMin - mg > b.envVMax) return 0;
            bool cc, ll, lc;
            if (!TestarParChoqueAcessorio(a, ea, b, eb, out cc, out ll, out lc)) return 0;
            // Head-against-head ranks first, then leader over a head, and any other clash counts
            // 1. With weights 5 and 3, a pair flagged both cc and lc returns 5.
            if (cc) return NEGO_REPARO_PESO_CABECA_ACESSORIO;
            if (lc) return NEGO_REPARO_PESO_LEADER_CABECA_ACESSORIO;
            return 1;
        }

        private int ViolacoesComFixosNegoAcessorio(
            List<PossibilidadeTagAcessorio>[] U, AlvoEntry[] E, int[] sel)
        {
            // Each member pair is counted once (b > a), plus each member against each fixed item
            // other than itself. A member clashing with two fixed items adds 2.
            int k = U.Length, v = 0;
            for (int a = 0; a < k; a++)
            {
                var pa = U[a][sel[a]];
                for (int b = a + 1; b < k; b++)
                    if (NegoChoqueAcessorio(pa, E[a], U[b][sel[b]], E[b])) v++;
                if (_fixosNegoAcessorio != null)
                    foreach (var fx in _fixosNegoAcessorio)
                        if (!ReferenceEquals(fx.p, pa) && NegoChoqueAcessorio(pa, E[a], fx.p, fx.e)) v++;
            }
            return v;
        }

        private int GravidadeDoMembroNegoAcessorio(
            List<PossibilidadeTagAcessorio>[] U, AlvoEntry[] E, int[] sel, int m,
            PossibilidadeTagAcessorio p, int corte)
        {
            // Gives the severity member m would have with proposal p, with every other member held
            // at sel. The sum stops once it reaches corte, so the result then only proves it is at
            // least corte, which is enough for a caller comparing against its best. Passing
            // int.MaxValue yields the exact sum.
            int g = 0;
            for (int b = 0; b < U.Length; b++)
                if (b != m)
                {
                    g += NegoGravidadeAcessorio(p, E[m], U[b][sel[b]], E[b]);
                    if (g >= corte) return g;
                }
            if (_fixosNegoAcessorio != null)
                foreach (var fx in _fixosNegoAcessorio)
                    if (!ReferenceEquals(fx.p, p))
                    {
                        g += NegoGravidadeAcessorio(p, E[m], fx.p, fx.e);
                        if (g >= corte) break;
                    }
            return g;
        }

        /// <summary>
        /// A gravidade DA CONFIGURAÇÃO (a soma dos pares e dos fixos).
        /// </summary>
        private int GravidadeTotalNegoAcessorio(
            List<PossibilidadeTagAcessorio>[] U, AlvoEntry[] E, int[] sel)
        {
            // Each pair is visited once here, whereas summing every member's own severity, as the
            // repair does, takes each member pair from both sides.
            int k = U.Length, g = 0;
            for (int a = 0; a < k; a++)
            {
                var pa = U[a][sel[a]];
                for (int b = a + 1; b < k; b++)
                    g += NegoGravidadeAcessorio(pa, E[a], U[b][sel[b]], E[b]);
                if (_fixosNegoAcessorio != null)
                    foreach (var fx in _fixosNegoAcessorio)
                        if (!ReferenceEquals(fx.p, pa))
                            g += NegoGravidadeAcessorio(pa, E[a], fx.p, fx.e);
            }
            return g;
        }

        /// <summary>
        /// O REPARO LOCAL.
        /// </summary>
        private int[] RepararLocalNegoAcessorio(
            List<PossibilidadeTagAcessorio>[] U, AlvoEntry[] E, int[] sel, int msOrc,
            out int gravAntes, out int gravDepois, out int movs, out long ms)
        {
            var oprep = Artemis.BackEnd.Detalhamento.RelogioMotor.StartNew();
            int k = U.Length;
            // The repair works on a copy, so the caller's selection stays intact.
            var atual = (int[])sel.Clone();
            var gem = new int[k];
            for (int b = 0; b < k; b++)
                gem[b] = GravidadeDoMembroNegoAcessorio(U, E, atual, b, U[b][atual[b]], int.MaxValue);
            gravAntes = gem.Sum();
            movs = 0;
            var esgotado = new bool[k];
            // The step cap grows with the block size: k = 5 allows 200 steps.
            int passosMax = 20 * k + 100;   // teto de passos do reparo
            for (int passo = 0; passo < passosMax; passo++)
            {
                Artemis.BackEnd.Detalhamento.CancelamentoRapido.AbortarSeCancelado();
                Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso();
                if (oprep.ElapsedMilliseconds > msOrc) break;
                int v = -1;
                // The worst member still open is picked. The strict > sends ties to the lowest
                // index, and members at zero are never picked.
                for (int b = 0; b < k; b++)
                    if (!esgotado[b] && gem[b] > 0 && (v < 0 || gem[b] > gem[v])) v = b;
                if (v < 0) { break; }
                int best = atual[v], bestG = gem[v];
                var lv = U[v];
                // Every other candidate of that member is tried, stopping once a zero-severity one
                // is found. Each evaluation is cut off at bestG, so only a strictly better
                // candidate can replace the current one.
                for (int p = 0; p < lv.Count && bestG > 0; p++)
                {
                    if (p == atual[v]) continue;
                    // The clock is checked every 1024 candidates, so a long candidate list still
                    // honours the budget.
                    if ((p & 1023) == 0 && oprep.ElapsedMilliseconds > msOrc) break;
                    int g = GravidadeDoMembroNegoAcessorio(U, E, atual, v, lv[p], bestG);
                    if (g < bestG) { bestG = g; best = p; }
                }
                // When no candidate beats the current one, the member is closed until some other
                // member moves.
                if (best == atual[v]) { esgotado[v] = true; }
                else
                {
                    atual[v] = best; movs++;
                    // recalcula a gravidade de todos os membros e reabre o rodízio.
                    for (int b = 0; b < k; b++) { gem[b] = GravidadeDoMembroNegoAcessorio(U, E, atual, b, U[b][atual[b]], int.MaxValue); esgotado[b] = false; }
                }
            }
            // The reported result comes from the final gem, so it follows the per-member sum, not
            // GravidadeTotalNegoAcessorio.
            gravDepois = gem.Sum();
            oprep.Stop();
            ms = oprep.ElapsedMilliseconds;
            return atual;
        }

        private int[] RepararResultadoNegoAcessorio(List<int> comp,
            List<PossibilidadeTagAcessorio>[] U, AlvoEntry[] E, int[] melhor,
            int msTeto, ref int violacoes)
        {
            // With repair off or no result, the input selection is returned unchanged.
            if (!NEGO_REPARO_LOCAL_ACESSORIO || melhor == null) return melhor;
            var cr = _tsCtxNegoAcessorio;
            if (cr != null)
                for (int b = 0; b < U.Length; b++) ExporNegoAcessorio(cr, b, U[b].Count - 1);
            // A configured budget wins. Otherwise a tenth of the search limit, with a floor of
            // 2000 ms.
            int msRep = NEGO_REPARO_MS_ACESSORIO > 0 ? NEGO_REPARO_MS_ACESSORIO : Math.Max(2000, msTeto / 10);
            // Clash counts before and after are taken for the log, and the count after the repair
            // replaces the caller's violacoes.
            int violAntes = ViolacoesComFixosNegoAcessorio(U, E, melhor);
            int gAntes, gDepois, movs;
            long mrep;
            var reparada = RepararLocalNegoAcessorio(U, E, melhor, msRep, out gAntes, out gDepois, out movs, out mrep);
            int violDepois = ViolacoesComFixosNegoAcessorio(U, E, reparada);
            var op = _tsCtxNegoAcessorio;
            // Counters go to the shared negotiation context when one exists, otherwise to the
            // instance fields.
            if (op == null)
            {
                _nReparosAcessorio++;
                _nReparoMovsAcessorio += movs;
            }
            else
            {
                op.Reparos++;
                op.ReparoMovs += movs;
            }
            NegLogAcessorio(string.Format("  [NEGOCIA-ACESSORIO] reparo local (D-089) k={0}: gravidade {1} -> {2} (cabeca x cabeca = {3}, linha sobre cabeca = {4}, linha x linha = 1) | pares em choque {5} -> {6} | {7} movimento(s) em {8} ms (teto {9} ms){10}",
                comp.Count, gAntes, gDepois, NEGO_REPARO_PESO_CABECA_ACESSORIO, NEGO_REPARO_PESO_LEADER_CABECA_ACESSORIO, violAntes, violDepois,
                movs, mrep, msRep, SufixoCongeladasReparoAcessorio()));
            violacoes = violDepois;
            return reparada;
        }

        /// <summary>
        /// Posiciona a tag SOZINHA contra as etiquetas IRMÃS ja fixadas.
        /// </summary>
        private int ResolverSozinhaContraFixosAcessorio(EscolhaAcessorioNego c, ref int idxAtual)
        {
            var l = c.leque;
            // The single leque is wrapped as a one-member block, so the combination cost routine
            // can score index a alone.
            var lv = new[] { l };
            int melhor = -1;
            int mBr = 0, mBm = 0, mCc = 0; double mLin = 0;
            for (int a = 0; a < l.Count; a++)
            {
                // The first pass considers only positions free of the fixed items and keeps the
                // cheapest one, where a negative CmpCustoNegoAcessorio means better.
                if (ChocaComFixoNegoAcessorio(l[a], c.entry)) continue;
                CustoDaCombinacaoNegoAcessorio(lv, new[] { a }, out int nbr, out int nbm, out int ncc, out double nlin);
                if (melhor < 0 || CmpCustoNegoAcessorio(0, nbr, nbm, ncc, nlin, 0, mBr, mBm, mCc, mLin) < 0)
                { melhor = a; mBr = nbr; mBm = nbm; mCc = ncc; mLin = nlin; }
            }
            bool liv = melhor >= 0;
            // When none is free, the second pass picks the position with the lowest total severity
            // against the fixed items, cutting each sum at the current minimum. Ties keep the
            // earlier index.
            if (!liv && _fixosNegoAcessorio != null)
            {
                int gmin = int.MaxValue;
                for (int a = 0; a < l.Count; a++)
                {
                    int g = 0;
                    foreach (var fx in _fixosNegoAcessorio)
                    {
                        g += NegoGravidadeAcessorio(l[a], c.entry, fx.p, fx.e);
                        if (g >= gmin) break;
                    }
                    if (g < gmin) { gmin = g; melhor = a; }
                }
            }
            _nSozinhasAcessorio++;
            // troca is 1 only when a position was found and it differs from the current index.
            int troca = (melhor < 0 || melhor == idxAtual) ? 0 : 1;
            NegLogAcessorio(string.Format("  [NEGOCIA-ACESSORIO] sozinha contra congeladas (D-089): {0} | idx {1} -> {2} de {3} | {4}",
                c.id, idxAtual, melhor, l.Count, liv ? "posicao LIVRE dos fixos" : "nenhuma livre dos fixos — a de menor gravidade"));
            // With an empty leque no position is chosen and idxAtual is left as it was.
            if (melhor >= 0) idxAtual = melhor;
            // The result encodes both outcomes: 0 or 1 for a free position without or with a
            // change, and -1 or -2 for the least-severe fallback without or with a change. A move
            // to the fallback returns -2.
            return liv ? troca : -1 - troca;
        }

        /// <summary>
        /// Choques FÍSICOS de um agrupamento, CONTADOS POR TAG.
        /// </summary>
        private long[] ContarConflitosPorTagNegoAcessorio(
            List<EscolhaAcessorioNego> cols, List<int> grupo, int lim, out long[] testados)
        {
            // Only the first lim positions of each tag are crossed. With lim 10 and leques of 4
            // and 20, a pair tests 4 × 10 = 40 combinations, and both tags record those 40 and the
            // same conflict count.
            int g = grupo.Count;
            var conflitos = new long[g];
            testados = new long[g];
            for (int a = 0; a < g; a++)
            {
                var ca = cols[grupo[a]];
                int na = Math.Min(lim, ca.leque.Count);
                for (int b = a + 1; b < g; b++)
                {
                    var cb = cols[grupo[b]];
                    int nb = Math.Min(lim, cb.leque.Count);
                    long conf = 0;
                    for (int pa = 0; pa < na; pa++)
                    {
                        // Cancellation is checked every 64 outer positions, so a large pair can
                        // still be aborted quickly.
                        if ((pa & 63) == 0) Artemis.BackEnd.Detalhamento.CancelamentoRapido.AbortarSeCancelado();
                        var x = ca.leque[pa];
                        for (int pb = 0; pb < nb; pb++)
                            if (NegoChoqueAcessorio(x, ca.entry, cb.leque[pb], cb.entry)) conf++;
                    }
                    conflitos[a] += conf;
                    conflitos[b] += conf;
                    // The product is taken in long so that large leques cannot overflow an int.
                    testados[a] += (long)na * nb;
                    testados[b] += (long)na * nb;
                }
            }
            return conflitos;
        }
    }
}
