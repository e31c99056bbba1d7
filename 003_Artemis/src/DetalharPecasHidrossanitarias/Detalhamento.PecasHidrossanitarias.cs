/*
 * Handles space negotiation for hydro-sanitary fitting tags in a Revit view. It builds square
 * obstacle zones around each fitting connector inside the active section box, adding them to the
 * shared physical obstacle list and a per-element map. It also keeps a set of fixed tags whose
 * clash results are memoized per candidate, and scores a selection either by counting clashing
 * pairs or by summing weighted severities. A greedy, time-bounded local repair moves the worst
 * member to a lower-severity candidate, and a lone tag is placed against the fixed set. Zone
 * preparation must run before zone creation, and the fixed set must be defined before any clash
 * check.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;

namespace DetalharPecasHidrossanitarias;

public partial class Detalhamento
{
    private void LogHerancaDaVistaPeca()
    {
        var h = _herancaNegoPeca;
        if (h == null || h.Clusters == 0) return;   // caminho assíncrono ou negociação desligada/offline
        // Memo hits are queries minus newly stored cells; for example, 100 queries with 30 new
        // cells give 70 hits, which the log shows as 70%.
        long acertosMemo = h.Consultas - h.Novas;
        NegLogPeca(string.Format(
            "  [NEGOCIA-PECA] heranca da vista: {0} cluster(s) resolvido(s) | memo {1:N0} celula(s) viva(s) " +
            "(teto {2:N0}; {3:N0} nao guardada(s); {4:N0} solta(s) em {5} vez(es)) | {6:N0} de {7:N0} consulta(s) respondidas " +
            "pelo memo ({8:P0}) | mortos do filtro: {9:N0} herdado(s), {10:N0} novo(s) | " +
            "universo REORDENADO pela regua {11} vez(es) | sementes herdadas: {12} de {13} adotada(s){14}",
            h.Clusters, h.Celulas, h.CelulasMax, h.NaoGuardadas, h.Soltas, h.Solturas,
            acertosMemo, h.Consultas, h.Consultas > 0 ? (double)acertosMemo / h.Consultas : 0.0,
            h.MortosHerdados, h.MortosFiltro, h.Reordenacoes,
            h.SementesAdotadas, h.SementesTentadas,
            h.FusoesSemeadas > 0 ? $" ({h.FusoesSemeadas} por FUSAO)" : "") + Artemis.BackEnd.Detalhamento.NegoT5.SufixoPares(h.Memo));
    }

    #region Negociação de espaço — PEÇAS HIDROSSANITÁRIAS (D-086)

    // Zera as zonas de conector, relê o veto e captura a caixa de corte da vista 3D (quando ativa).
    private void PrepararZonasConectorPeca()
    {
        // The counters and the per-element zone map are reset here so that the log and later
        // lookups describe only the current run.
        _zonasConectorCriadas = _zonasConectorForaDaCaixa = _pecasComConector = 0;
        _zonasConectorDaPeca.Clear();
        try
        {
            // If reading the config throws, the veto keeps its previous value.
            VETO_PECA_SO_CONECTOR = LerBoolCfg("peca_veto_so_conector", VETO_PECA_SO_CONECTOR);
        }
        catch { }
        // The box is cleared before the capture so that a non-3D view, an inactive box or a failed
        // read all mean that no box limits the zones.
        _sbZonaConector = null;
        _sbZonaConectorInv = null;
        try
        {
            if (_view is View3D v3 && v3.IsSectionBoxActive)
            {
                _sbZonaConector = v3.GetSectionBox();
                // The inverse transform is kept so that model points can be brought into the box's
                // local frame, where Min and Max are axis-aligned.
                _sbZonaConectorInv = _sbZonaConector.Transform.Inverse;
            }
        }
        catch
        {
            _sbZonaConector = null;
            _sbZonaConectorInv = null;
        }
    }

    // Sem caixa de corte, todo ponto conta como dentro.
    private bool DentroDaCaixaZonaConector(XYZ p)
    {
        if (_sbZonaConector == null || _sbZonaConectorInv == null)
            return true;
        // The point is moved into box coordinates and compared per axis with a 1e-6 tolerance, so
        // points lying on a face still count as inside.
        var l = _sbZonaConectorInv.OfPoint(p);
        const double tol = 1e-6;
        return !(l.X < _sbZonaConector.Min.X - tol) && !(l.X > _sbZonaConector.Max.X + tol)
            && !(l.Y < _sbZonaConector.Min.Y - tol) && !(l.Y > _sbZonaConector.Max.Y + tol)
            && !(l.Z < _sbZonaConector.Min.Z - tol) && !(l.Z > _sbZonaConector.Max.Z + tol);
    }

    // Cria uma zona quadrada de obstáculo em torno de cada conector da peça, só dentro da caixa de corte.
    private void AdicionarZonasConectorPeca(Element el)
    {
        if (!CONECTOR_PECA_LIGADO || el == null) return;
        try
        {
            // Only family instances get connector zones; any other element returns without
            // changes.
            if (!(el is FamilyInstance fi))
                return;
            var cons = Artemis.BackEnd.Detalhamento.FotoDaVista.Conectores(_doc, _view, el);
            if (cons.Count == 0)
                return;
            {
                // meio lado do quadrado do conector (piso LEADER_BIN_MM_PECA), em unidades do modelo
                double ladoFt = MmP(Math.Max(LEADER_BIN_MM_PECA, CONECTOR_PECA_ZONA_MM) * 0.5);
                // This id tags every zone of the element and is also the key of the per-element
                // zone map.
                long id = ElementIdCompat.ValorId(el.Id);
                int criadas = 0;
                foreach (var c in cons)
                {
                    try
                    {
                        // Each connector is wrapped in its own try, so one connector without a
                        // usable origin does not stop the rest.
                        if (!c.TemTipo || c.Tipo == ConnectorType.Reference)
                            continue;   // sem tipo ou de referência — não é conector da peça
                        var o = c.O;
                        if (o == null)
                            continue;
                        {
                            // fora da caixa de corte o conector nem aparece
                            if (!DentroDaCaixaZonaConector(o)) { _zonasConectorForaDaCaixa++; continue; }
                            var (u, v) = UvDePt(o);
                            // The zone is an axis-aligned square in view UV centred on the
                            // connector, with half side ladoFt. For example, with a 20 mm floor
                            // and a 30 mm zone, the half side is MmP(15), which gives a 30 mm
                            // square.
                            var z = ObstaculoRect.FromAABB(u - ladoFt, v - ladoFt, u + ladoFt, v + ladoFt, id, TipoObstaculo.ConectorPecaHidro);
                            _obstPhys.Add(z);
                            // The list for the element is created on its first zone, so an element
                            // with several connectors keeps all of its zones under one id.
                            if (!_zonasConectorDaPeca.TryGetValue(id, out var lz))
                                _zonasConectorDaPeca[id] = lz = new List<ObstaculoRect>();
                            lz.Add(z);
                            criadas++;
                        }
                    }
                    catch { /* conector sem localização utilizável */ }
                }
                _zonasConectorCriadas += criadas;
                // A fitting is counted only when at least one of its connectors produced a zone.
                if (criadas > 0) _pecasComConector++;
            }
        }
        catch { /* elemento exótico — sem zonas */ }
    }

    private void LogZonasConectorPeca()
    {
        try
        {
            // The message reports the current weights for connector zones and fitting bodies, for
            // both head and leader, next to the counts gathered in this run.
            string msg = $"  [CONECTOR-PECA-PECA] (D-088) {_zonasConectorCriadas} zona(s) de conector em {_pecasComConector} peca(s) hidrossanitaria(s) " +
                $"| quadrado {CONECTOR_PECA_ZONA_MM:F1} mm de folha | peso cabeca {PesoDoObstaculo(TipoObstaculo.ConectorPecaHidro)} " +
                $"/ leader {PesoDoObstaculoLeader(TipoObstaculo.ConectorPecaHidro)} | corpo da peca: cabeca {PesoDoObstaculo(TipoObstaculo.PecaHidro)} " +
                $"/ leader {PesoDoObstaculoLeader(TipoObstaculo.PecaHidro)} | {_zonasConectorForaDaCaixa} fora da caixa de corte" +
                " — cfg peca_conector_peca / _peso_obst_conector_peca / _conector_peca_zona_mm / _peso_obst_peca_hidro";
            Artemis.BackEnd.Detalhamento.BatchLog.Log(msg);
        }
        catch { }
    }

    private void CarregarFlagsD089Peca()
    {
        // Each flag is read with its current value as the default, so a missing key leaves it
        // unchanged.
        NEGO_CONGELAR_TERMINAL_PECA = LerBoolCfg("peca_negociacao_congelar_terminal", NEGO_CONGELAR_TERMINAL_PECA);
        NEGO_REPARO_LOCAL_PECA = LerBoolCfg("peca_negociacao_reparo_local", NEGO_REPARO_LOCAL_PECA);
        // The repair weights are floored at 1, so a head clash never weighs less than a plain line
        // clash.
        NEGO_REPARO_PESO_CABECA_PECA = Math.Max(1, LerIntCfg("peca_negociacao_reparo_peso_cabeca", NEGO_REPARO_PESO_CABECA_PECA));
        NEGO_REPARO_PESO_LEADER_CABECA_PECA = Math.Max(1, LerIntCfg("peca_negociacao_reparo_peso_leader_cabeca", NEGO_REPARO_PESO_LEADER_CABECA_PECA));
        // A value of zero or less makes RepararResultadoNegoPeca derive its own time budget from
        // the negotiation ceiling.
        NEGO_REPARO_MS_PECA = LerIntCfg("peca_negociacao_reparo_ms", NEGO_REPARO_MS_PECA);
        NEGO_RELAXAR_PECA = LerBoolCfg("peca_negociacao_relaxar", NEGO_RELAXAR_PECA);
        NEGO_RELAX_MAX_PECA = LerIntCfg("peca_negociacao_relax_max", NEGO_RELAX_MAX_PECA);
        NEGO_RELAX_MS_PECA = LerIntCfg("peca_negociacao_relax_ms", NEGO_RELAX_MS_PECA);
    }

    private void ZerarTelemetriaD089Peca()
    {
        _nCongeladosPeca = _nConjCongeladosPeca = _nSozinhasPeca = _nReparosPeca = _nReparoMovsPeca = 0;
        _nRelaxPeca = _nRelaxLivrePeca = _nTiradasPeca = _nTiradasLivresPeca = _nRelaxRejeitadoPeca = 0;
        // Resetting the telemetry also clears the fixed set and its clash cache.
        DefinirFixosNegoPeca(null);
    }

    private void DefinirFixosNegoPeca(List<(PossibilidadeTagPeca pt, AlvoEntry ea)> fixos)
    {
        // An empty list is stored as null, so every other method needs only one null test to know
        // that no tags are fixed.
        _fixosNegoPeca = (fixos != null && fixos.Count > 0) ? fixos : null;
        // Cached answers were computed against the previous fixed set, so they are discarded
        // whenever that set changes.
        _cacheFixoNegoPeca.Clear();
    }

    private bool ChocaComFixoNegoPeca(PossibilidadeTagPeca p, AlvoEntry e)
    {
        if (_fixosNegoPeca == null || p == null)
            return false;
        // The cache key is the candidate alone. A later call with the same candidate but a
        // different entry gets the first stored answer.
        if (_cacheFixoNegoPeca.TryGetValue(p, out bool r))
            return r;
        r = false;
        for (int j = 0; j < _fixosNegoPeca.Count && !r; j++)
        {
            var f = _fixosNegoPeca[j];
            // A fixed entry that is this very candidate is skipped, so a tag never clashes with
            // itself.
            if (ReferenceEquals(f.pt, p)) continue;
            if (NegoChoquePeca(p, e, f.pt, f.ea)) r = true;
        }
        _cacheFixoNegoPeca[p] = r;
        return r;
    }

    private int AplicarFixosNoBlocoNegoPeca(int k, int[] win, bool[][] viva,
        List<PossibilidadeTagPeca>[] U, AlvoEntry[] E)
    {
        if (_fixosNegoPeca == null) return 0;
        int mortos = 0;
        // Only the first win[i] candidates of each member are examined. Each candidate still alive
        // that hits a fixed tag is marked dead and counted.
        for (int i = 0; i < k; i++)
            for (int d = 0; d < win[i]; d++)
                if (viva[i][d] && ChocaComFixoNegoPeca(U[i][d], E[i])) { viva[i][d] = false; mortos++; }
        return mortos;
    }

    private bool[][] MascaraSemFixosNegoPeca(int k, int[] win,
        List<PossibilidadeTagPeca>[] U, AlvoEntry[] E)
    {
        var mask = new bool[k][];
        for (int i = 0; i < k; i++)
        {
            mask[i] = new bool[win[i]];
            int vivas = 0;
            for (int d = 0; d < win[i]; d++)
            {
                mask[i][d] = !ChocaComFixoNegoPeca(U[i][d], E[i]);
                if (mask[i][d]) vivas++;
            }
            // If every candidate in the window clashes with the fixed tags, the whole window is
            // kept alive so the member still has choices. For example, with win 3 and three
            // clashes, all three entries become true.
            if (vivas == 0) for (int d = 0; d < win[i]; d++) mask[i][d] = true;
        }
        return mask;
    }

    /// <summary>
    /// D-088 — gravidade do choque da PEÇA: o delegado <see cref="_gravidadeDoRigPeca"/>
    /// quando presente; senão o <see cref="_choqueDoRigPeca"/> (sim = 1, não = 0);
    /// sem nenhum dos dois, o teste físico: cabeça = <c>NEGO_REPARO_PESO_CABECA_PECA</c>,
    /// leader = <c>NEGO_REPARO_PESO_LEADER_CABECA_PECA</c>, linha = 1 (ou a gravidade
    /// graduada, quando ligada).
    /// </summary>
    private int NegoGravidadePeca(PossibilidadeTagPeca a, AlvoEntry ea, PossibilidadeTagPeca b, AlvoEntry eb)
    {
        // An external severity delegate takes priority, then a yes/no clash delegate, and only
        // without either does the physical test below run.
        if (_gravidadeDoRigPeca != null) return _gravidadeDoRigPeca(a, b);
        if (_choqueDoRigPeca != null)
            return _choqueDoRigPeca(a, b) ? 1 : 0;
        // fallback sem rig: envelopes com margem, depois o teste do par
        double m = Math.Max(_margem, Mm1JuizPeca);
        // This is a cheap envelope rejection widened by the margin; if the envelopes are apart on
        // U or V by more than m, the pair scores 0 without the detailed test.
        if (a.envUMax + m < b.envUMin || a.envUMin - m > b.envUMax ||
            a.envVMax + m < b.envVMin || a.envVMin - m > b.envVMax)
            return 0;
        if (!TestarParChoquePeca(a, ea, b, eb, out bool aDentro, out bool bDentro, out bool toque))
            return 0;
        if (GRADUADO_PECA)
            return GravidadeGraduadaPeca(a, ea, b, eb, aDentro, bDentro, toque);
        // A head-inside clash outweighs a leader touch, which outweighs a line overlap worth 1.
        if (aDentro) return NEGO_REPARO_PESO_CABECA_PECA;
        if (toque) return NEGO_REPARO_PESO_LEADER_CABECA_PECA;
        return 1;
    }

    // Número de pares em choque físico da seleção: entre os membros e de cada
    // membro contra as tags fixas.
    private int ViolacoesComFixosNegoPeca(List<PossibilidadeTagPeca>[] U, AlvoEntry[] E, int[] sel)
    {
        // Each member pair is tested once (j > i), and each member is also tested against every
        // fixed tag. For example, three mutually clashing members and no fixed tags give 3.
        int k = U.Length, soma = 0;
        for (int i = 0; i < k; i++)
        {
            var pi = U[i][sel[i]];
            for (int j = i + 1; j < k; j++)
                if (NegoChoquePeca(pi, E[i], U[j][sel[j]], E[j]))
                    soma++;
            if (_fixosNegoPeca != null)
                foreach (var f in _fixosNegoPeca)
                    if (!ReferenceEquals(f.pt, pi) && NegoChoquePeca(pi, E[i], f.pt, f.ea))
                        soma++;
        }
        return soma;
    }

    /// <summary>
    /// The sum stops as soon as it reaches corte, so when the result is at least corte it is only a
    /// lower bound. That is enough for the strict-improvement test in the repair.
    /// </summary>
    private int GravidadeDoMembroNegoPeca(List<PossibilidadeTagPeca>[] U, AlvoEntry[] E,
        int[] sel, int m, PossibilidadeTagPeca p, int corte)
    {
        int k = U.Length, tot = 0;
        for (int j = 0; j < k; j++)
            if (j != m)
            {
                tot += NegoGravidadePeca(p, E[m], U[j][sel[j]], E[j]);
                if (tot >= corte)
                    return tot;
            }
        if (_fixosNegoPeca != null)
            foreach (var q in _fixosNegoPeca)
                if (!ReferenceEquals(q.pt, p))
                {
                    tot += NegoGravidadePeca(p, E[m], q.pt, q.ea);
                    if (tot >= corte)
                        return tot;
                }
        return tot;
    }

    private int GravidadeTotalNegoPeca(List<PossibilidadeTagPeca>[] U, AlvoEntry[] E, int[] sel)
    {
        // Unlike the per-member sum, each member pair is counted once here, plus each member
        // against every fixed tag.
        int k = U.Length, g = 0;
        for (int i = 0; i < k; i++)
        {
            var pi = U[i][sel[i]];
            for (int j = i + 1; j < k; j++)
                g += NegoGravidadePeca(pi, E[i], U[j][sel[j]], E[j]);
            if (_fixosNegoPeca != null)
                foreach (var f in _fixosNegoPeca)
                    if (!ReferenceEquals(f.pt, pi))
                        g += NegoGravidadePeca(pi, E[i], f.pt, f.ea);
        }
        return g;
    }

    private int[] RepararLocalNegoPeca(List<PossibilidadeTagPeca>[] U, AlvoEntry[] E,
        int[] sel, int msOrc, out int gravAntes, out int gravDepois, out int movs, out long ms)
    {
        var cron = Artemis.BackEnd.Detalhamento.RelogioMotor.StartNew();
        int k = U.Length;
        // The selection is cloned, so the caller's array is never modified.
        var melhor = (int[])sel.Clone();
        var grav = new int[k];
        for (int i = 0; i < k; i++)
            grav[i] = GravidadeDoMembroNegoPeca(U, E, melhor, i, U[i][melhor[i]], int.MaxValue);
        // Per-member severities count each member pair from both ends, so gravAntes counts every
        // clash between members twice and every clash with a fixed tag once.
        gravAntes = grav.Sum();
        movs = 0;
        var congelado = new bool[k];
        // The pass cap only bounds the loop; in practice the time budget usually ends it first.
        int passMax = 20 * k + DENSIDADE_PECA_PADRAO;  // (D-089) teto folgado — o relogio para antes
        for (int pass = 0; pass < passMax; pass++)
        {
            // Cancellation and the progress pulse are checked once per pass, before the clock
            // test.
            Artemis.BackEnd.Detalhamento.CancelamentoRapido.AbortarSeCancelado();
            Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso();
            if (cron.ElapsedMilliseconds > msOrc)
                break;
            // The member with the highest severity that is not yet frozen is picked; ties keep the
            // lowest index.
            int piorI = -1;
            for (int i = 0; i < k; i++)
                if (!congelado[i] && grav[i] > 0)
                    if (piorI < 0 || grav[i] > grav[piorI])
                        piorI = i;
            if (piorI < 0)
                break;  // nenhum membro com gravidade a reduzir
            int melhorD = melhor[piorI], melhorGrav = grav[piorI];
            var leque = U[piorI];
            for (int d = 0; d < leque.Count && melhorGrav > 0; d++)   // só troca por gravidade estritamente menor
            {
                if (d == melhor[piorI]) continue;
                // The clock is read only every 1024 candidates, to keep the scan cheap.
                if ((d & 1023) == 0 && cron.ElapsedMilliseconds > msOrc) break;
                // Passing the best severity so far as the cut lets worse candidates stop summing
                // early.
                int g = GravidadeDoMembroNegoPeca(U, E, melhor, piorI, leque[d], melhorGrav);
                if (g < melhorGrav) { melhorGrav = g; melhorD = d; }
            }
            // When no candidate strictly improves, the member is frozen so the next pass tries
            // another member.
            if (melhorD == melhor[piorI])
            {
                congelado[piorI] = true;
                continue;
            }
            melhor[piorI] = melhorD;
            movs++;
            // One move changes the severity of every other member, so all severities are
            // recomputed and all members are unfrozen.
            for (int j = 0; j < k; j++)
            {
                grav[j] = GravidadeDoMembroNegoPeca(U, E, melhor, j, U[j][melhor[j]], int.MaxValue);
                congelado[j] = false;
            }
        }
        gravDepois = grav.Sum();
        cron.Stop();
        ms = cron.ElapsedMilliseconds;
        return melhor;
    }

    private int[] RepararResultadoNegoPeca(List<int> comp,
         List<PossibilidadeTagPeca>[] U, AlvoEntry[] E, int[] melhor, int msTeto,
         ref int violacoes)
    {
        // When repair is off or there is no selection, the input is returned as it is and
        // violacoes is left untouched.
        if (!NEGO_REPARO_LOCAL_PECA || melhor == null)
            return melhor;
        var cc = _tsCtxNegoPeca;
        if (cc != null)
            for (int i = 0; i < U.Length; i++)
                ExporNegoPeca(cc, i, U[i].Count - 1);
        // D-089: teto do reparo (cfg em ms; sem ela, max(2000, teto/10))
        int orc = NEGO_REPARO_MS_PECA > 0 ? NEGO_REPARO_MS_PECA : Math.Max(2000, msTeto / 10);
        // For example, with no configured budget, a 30000 ms ceiling gives 3000 ms and a 10000 ms
        // ceiling gives the 2000 ms floor.
        int violAntes = ViolacoesComFixosNegoPeca(U, E, melhor);
        var r = RepararLocalNegoPeca(U, E, melhor, orc, out int gAntes, out int gDepois,
            out int movs, out long telMs);
        int violDepois = ViolacoesComFixosNegoPeca(U, E, r);
        // Counters go to the negotiation context when one is active; otherwise they go to the
        // class fields.
        if (cc != null) { cc.Reparos++; cc.ReparoMovs += movs; } else { _nReparosPeca++; _nReparoMovsPeca += movs; }
        NegLogPeca(string.Format(
            "  [NEGOCIA-PECA] " +
            "reparo local (D-089) k={0}: " +
            "gravidade {1} -> {2} (cabeca x cabeca = {3}, linha sobre cabeca = {4}, linha x linha = 1) | " +
            "pares em choque {5} -> {6} | {7} movimento(s) em {8} ms " +
            "(teto {9} ms){10}{11}",
            comp.Count, gAntes, gDepois, NEGO_REPARO_PESO_CABECA_PECA,
            NEGO_REPARO_PESO_LEADER_CABECA_PECA, violAntes, violDepois, movs, telMs, orc,
            SufixoCongeladasReparoPeca(), GRADUADO_PECA
                ? " | GRADUADA (cc 100 x area/menor, lc 10 x trecho/maior lado, maior componente, piso 1)"
                : ""));
        // The caller's violation count is replaced by the pair count after the repair.
        violacoes = violDepois;
        return r;
    }

    // D-089: peça sozinha contra as tags fixas. Elege, entre as posições livres
    // dos fixos, a de menor custo; sem nenhuma livre, a de menor gravidade contra
    // os fixos. Atualiza idxAtual com a eleita e retorna 1 se mudou de posição,
    // 0 se não; sem posição livre, retorna -1 menos esse valor.
    private int ResolverSozinhaContraFixosPeca(EscolhaPecaNego c, ref int idxAtual)
    {
        var leque = c.leque;
        // The single fan is wrapped as a one-member group so that the group cost function and
        // comparison can be reused for a lone tag.
        var s = new List<PossibilidadeTagPeca>[] { leque };
        int melhor = -1;
        int melLib = 0, melLeg = 0, melCar = 0, melInv = 0;
        double melDen = 0;
        for (int d = 0; d < leque.Count; d++)
        {
            if (ChocaComFixoNegoPeca(leque[d], c.entry))
                continue;
            CustoDaCombinacaoNegoPeca(s, new[] { d }, out int li, out int lg, out int ca, out int iv, out double dn);
            // Only candidates that do not clash with the fixed tags compete here, and the lowest
            // cost wins.
            if (melhor < 0 || CmpCustoNegoPeca(0, li, lg, ca, iv, dn, 0, melLib, melLeg, melCar, melInv, melDen) < 0)
            {
                melhor = d; melLib = li; melLeg = lg; melCar = ca; melInv = iv; melDen = dn;
            }
        }
        // fallback: sem posição livre dos fixos, a de menor gravidade contra eles
        bool livre = melhor >= 0;
        if (!livre && _fixosNegoPeca != null)
        {
            int menorGrav = int.MaxValue;
            for (int d = 0; d < leque.Count; d++)
            {
                int g = 0;
                foreach (var f in _fixosNegoPeca)
                {
                    g += NegoGravidadePeca(leque[d], c.entry, f.pt, f.ea);
                    // A candidate stops summing once it can no longer beat the best severity found
                    // so far.
                    if (g >= menorGrav) break;
                }
                if (g < menorGrav) { menorGrav = g; melhor = d; }
            }
        }
        _nSozinhasPeca++;
        // With an empty fan, melhor stays -1, so idxAtual is kept and no change is reported.
        int mudou = (melhor < 0 || melhor == idxAtual) ? 0 : 1;
        NegLogPeca(string.Format(
            "  [NEGOCIA-PECA] sozinha contra congeladas (D-089): {0} | idx {1} -> {2} de {3} | {4}",
            c.id, idxAtual, melhor, leque.Count,
            livre ? "posicao LIVRE dos fixos" : "nenhuma livre dos fixos — a de menor gravidade"));
        if (melhor >= 0) idxAtual = melhor;
        // The return codes are: free and moved gives 1; free and unmoved gives 0; no free position
        // and moved gives -2; no free position and unmoved gives -1.
        return livre ? mudou : -1 - mudou;
    }

    /// <summary>
    /// Conta, por membro do grupo, os pares de posições em choque físico com os
    /// leques dos demais membros (até <paramref name="lim"/> posições por leque);
    /// <paramref name="testados"/> recebe o número de pares testados por membro.
    /// </summary>
    private long[] ContarConflitosPorTagNegoPeca(List<EscolhaPecaNego> cols, List<int> grupo, int lim, out long[] testados)
    {
        int n = grupo.Count;
        var conf = new long[n];
        testados = new long[n];
        for (int i = 0; i < n; i++)
        {
            var L1 = cols[grupo[i]];
            // Each fan is capped at lim positions. For example, with lim 50 and fans of 80 and 30,
            // each member of the pair gets 1500 tested pairs.
            int m1 = Math.Min(lim, L1.leque.Count);
            for (int j = i + 1; j < n; j++)
            {
                var L2 = cols[grupo[j]];
                int m2 = Math.Min(lim, L2.leque.Count);
                long c = 0;
                for (int a = 0; a < m1; a++)
                {
                    // cancelamento (D-089): lido a cada 64 posições da varredura
                    if ((a & 63) == 0)
                        Artemis.BackEnd.Detalhamento.CancelamentoRapido.AbortarSeCancelado();
                    var p1 = L1.leque[a];
                    for (int b = 0; b < m2; b++)
                        if (NegoChoquePeca(p1, L1.entry, L2.leque[b], L2.entry))
                            c++;
                }
                // A clash found for a pair of members is added to both members' totals, so the sum
                // of conf counts every clash twice.
                conf[i] += c;
                conf[j] += c;
                testados[i] += (long)m1 * m2;
                testados[j] += (long)m1 * m2;
            }
        }
        return conf;
    }
    #endregion
}
