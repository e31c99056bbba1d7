/*
 * Sorts the candidate tag positions ("leque") of each piece, measures how often the top of the
 * order is a tie, picks a winner whose leader avoids the other tags, starts the piece scan engine
 * and formats telemetry lines. OrdenarLequePeca and MedirEmpateNoTopoPeca add to the _connPref*
 * and _empate* counters on every call, and ResumoConectorPrefPeca and ResumoDesempatePeca only
 * read those counters to build summaries. EscolherDoLequePeca treats leque[0] as the best
 * candidate, so it expects a leque that OrdenarLequePeca has already sorted. MotorVarreduraPeca
 * resets per-view state and builds indexes before phase 1, which runs either inline or through
 * EtapasEmVoo tasks stored in _vooTarefaPeca.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharPecasHidrossanitarias;

public partial class Detalhamento : IExternalCommand
{
    // =====================================================================================
    // ORDENAÇÃO DO LEQUE DA PEÇA
    // Nota com régua primeiro; depois a ponta do conector (se prioritária), o conector
    // preferido (silhueta pobre), a faixa do leader, a densidade, a distância, o leader real
    // (desempate) e, por fim, o rótulo.
    // =====================================================================================
    private void OrdenarLequePeca(List<PossibilidadeTagPeca> leque, AlvoEntry e)
    {
        // The tie is measured before sorting, so MedirEmpateNoTopoPeca finds the top by scanning
        // with raw nota, leader band and distance rather than taking position 0.
        MedirEmpateNoTopoPeca(leque);
        bool porLeader = DESEMPATE_LEADER_REAL_PECA;
        bool prefConn = false;
        double fracao = -1.0;
        double raioConn = 0.0;
        // With a null entry no silhouette statistics are counted, prefConn stays false and the
        // connector coordinates fall back to 0.
        if (e != null)
        {
            fracao = FracaoDaSilhuetaPeca(e);
            _connPrefPecas++;
            // A negative fraction means the piece has no usable silhouette; it is counted apart
            // and left out of the average.
            if (fracao >= 0.0)
            {
                _connPrefFracaoSoma += fracao;
                _connPrefFracaoN++;
                // The fraction is on a 0–1 scale and the threshold is a percentage: 0.12 becomes
                // 12, which is poor if SILHUETA_POBRE_PCT_PECA is above 12. Poor pieces are
                // counted even with the preference off; only the reordering depends on
                // PREFERIR_CONECTOR_POBRE_PECA.
                if (fracao * 100.0 < SILHUETA_POBRE_PCT_PECA)
                {
                    _connPrefPobres++;
                    if (PREFERIR_CONECTOR_POBRE_PECA)
                    {
                        prefConn = true;
                        raioConn = MmP(CONECTOR_PREF_RAIO_MM_PECA);
                    }
                }
            }
            else
            {
                _connPrefSemSilhueta++;
            }
        }
        double ucE = e != null ? e.uConn : 0.0;
        double vcE = e != null ? e.vConn : 0.0;
        // A square window, not a circle: both |uFim−uConn| and |vFim−vConn| must be within
        // raioConn. The test is always false when prefConn is false.
        Func<PossibilidadeTagPeca, bool> noConector = p =>
            prefConn && Math.Abs(p.uFim - ucE) <= raioConn && Math.Abs(p.vFim - vcE) <= raioConn;

        // This is only telemetry: a poor piece where no candidate ends at the connector counts as
        // SemPonto, so the preference had nothing to act on.
        if (prefConn)
        {
            int noPonto = 0;
            for (int i = 0; i < leque.Count; i++)
                if (noConector(leque[i])) noPonto++;
            if (noPonto > 0) _connPrefComPonto++;
            else _connPrefSemPonto++;
            _connPrefPontos += noPonto;
        }

        // List.Sort is not stable, so the final ordinal label comparison gives a fixed order to
        // candidates that are equal on every other key; a null label compares as empty.
        leque.Sort((a, b) =>
        {
            int s = NotaComReguaPeca(a).CompareTo(NotaComReguaPeca(b));
            if (s != 0) return s;
            // penalConn is a sort key only when the connector tip is a priority and not a filter;
            // with the filter on, this key and the connector preference are both skipped.
            if (!PONTA_CONN_FILTRO_PECA && PONTA_CONN_PRIORITARIA_PECA)
            {
                s = a.penalConn.CompareTo(b.penalConn);
                if (s != 0) return s;
            }
            if (prefConn && !PONTA_CONN_FILTRO_PECA)
            {
                bool naA = noConector(a);
                bool naB = noConector(b);
                // A candidate whose end lies at the connector sorts before one whose end does not.
                if (naA != naB) return naA ? -1 : 1;
            }
            s = FaixaLeaderPeca(a.leaderMm).CompareTo(FaixaLeaderPeca(b.leaderMm));
            if (s != 0) return s;
            s = a.densidade.CompareTo(b.densidade);
            if (s != 0) return s;
            s = a.distMm.CompareTo(b.distMm);
            if (s != 0) return s;
            // When band, density and distance are all equal, the shorter real leader wins; when
            // the flag is off, the label decides.
            if (porLeader)
            {
                s = a.leaderMm.CompareTo(b.leaderMm);
                if (s != 0) return s;
            }
            return string.CompareOrdinal(a.rotulo ?? "", b.rotulo ?? "");
        });

        // -2 marks a setting that has not been read yet, so the config is read only once; 0 or a
        // negative id leaves the dump off.
        if (_dumpEscolhaPeca == -2) _dumpEscolhaPeca = LerIntCfg("peca_dump_escolha_id", 0);
        if (_dumpEscolhaPeca > 0 && e != null && e.el != null
            && Autodesk.Revit.DB.ElementIdCompat.ValorId(e.el.Id) == _dumpEscolhaPeca)
        {
            try
            {
                // These values fingerprint the density points. The hash depends on iteration
                // order, so the same points in another order give a different value.
                double somaW = 0.0;
                double somaUv = 0.0;
                long hash = 17;
                int nPontos = _pontosDensidadePeca != null ? _pontosDensidadePeca.Count : 0;
                if (_pontosDensidadePeca != null)
                {
                    foreach (var p in _pontosDensidadePeca)
                    {
                        somaW += p.w;
                        somaUv += p.u * 1.37 + p.v;
                        hash = hash * 31 + p.id ^ BitConverter.DoubleToInt64Bits(p.u);
                    }
                }
                var sb = new StringBuilder();
                sb.AppendFormat("  [DUMP-ESCOLHA] peca {0} leque {1} | densidade: {2} ponto(s), soma w {3:R}, soma uv {4:R}, hash com ordem {5:X} | obstAnnot {6} obstPhys {7}",
                    _dumpEscolhaPeca, leque.Count, nPontos, somaW, somaUv, hash,
                    _obstAnnot != null ? _obstAnnot.Count : -1,
                    _obstPhys != null ? _obstPhys.Count : -1);
                // Only the first eight candidates after sorting are written.
                for (int q = 0; q < Math.Min(8, leque.Count); q++)
                {
                    var r = leque[q];
                    sb.AppendFormat(" || #{0} nota {1} regua {2} faixa {3} dens {4:R} dist {5:R} leader {6:R} rot {7} uv ({8:R},{9:R})",
                        q, r.nota, NotaComReguaPeca(r), FaixaLeaderPeca(r.leaderMm), r.densidade,
                        r.distMm, r.leaderMm, r.rotulo, r.u, r.v);
                }
                Artemis.BackEnd.Detalhamento.BatchLog.Log(sb.ToString());
            }
            catch { }
        }
    }

    // Mede o grupo empatado no topo (nota + faixa + distância) e o quanto de leader
    // separa o mais curto do mais longo desse grupo, em mm reais.
    private void MedirEmpateNoTopoPeca(List<PossibilidadeTagPeca> leque)
    {
        if (leque == null || leque.Count == 0) return;
        var topo = leque[0];
        for (int i = 1; i < leque.Count; i++)
        {
            var p = leque[i];
            int cmp = p.nota.CompareTo(topo.nota);
            if (cmp == 0) cmp = FaixaLeaderPeca(p.leaderMm).CompareTo(FaixaLeaderPeca(topo.leaderMm));
            if (cmp == 0) cmp = p.distMm.CompareTo(topo.distMm);
            if (cmp < 0) topo = p;
        }
        // The group always includes the top itself, so grupo is at least 1. The spread between
        // menor and maior is recorded only when grupo > 1.
        double menor = double.MaxValue;
        double maior = double.MinValue;
        int grupo = 0;
        for (int i = 0; i < leque.Count; i++)
        {
            var p = leque[i];
            // A distance difference that is not greater than LEADER_SEG_MIN_FT counts as equal.
            // Because the comparison is negated, a NaN difference is also admitted.
            if (p.nota == topo.nota
                && FaixaLeaderPeca(p.leaderMm) == FaixaLeaderPeca(topo.leaderMm)
                && !(Math.Abs(p.distMm - topo.distMm) > LEADER_SEG_MIN_FT))
            {
                grupo++;
                if (p.leaderMm < menor) menor = p.leaderMm;
                if (p.leaderMm > maior) maior = p.leaderMm;
            }
        }
        _empatePecas++;
        if (grupo > 1)
        {
            _empateComGrupo++;
            _empateTamTotal += grupo;
            // The spread goes through Ft2Mm and is divided by _escala. For example, if Ft2Mm gives
            // 50 and _escala is 50, the total grows by 1.0 and the maximum is raised if 1.0
            // exceeds it.
            _empateGanhoMm += Ft2Mm(maior - menor) / _escala;
            if (_empateMaiorMm < Ft2Mm(maior - menor) / _escala)
                _empateMaiorMm = Ft2Mm(maior - menor) / _escala;
        }
    }

    /// <summary>
    /// There are three outcomes. With the preference off and pieces measured, it reports the
    /// measurement. With the preference off and no pieces measured, it reports that nothing was
    /// evaluated. With the preference on, it reports the full counts. The average is −1 when no
    /// piece had a usable fraction.
    /// </summary>
    private string ResumoConectorPrefPeca()
    {
        if (!PREFERIR_CONECTOR_POBRE_PECA && _connPrefPecas > 0)
        {
            double mediaApos = _connPrefFracaoN > 0 ? 100.0 * _connPrefFracaoSoma / _connPrefFracaoN : -1.0;
            return string.Format("  [CONECTOR-PECA] APOSENTADO em 24/08 (cfg peca_preferir_conector_silhueta_pobre=false) — o limiar de AREA foi superado pelo classificador de conectores (05.3.25), que usa a DESCONTINUIDADE da area. A medicao continua: fracao media da silhueta {0:F1}% do BB em {1} peca(s); {2} ficariam abaixo de {3:F1}% e NAO reordenam nada; {4} sem silhueta utilizavel.",
                mediaApos, _connPrefPecas, _connPrefPobres, SILHUETA_POBRE_PCT_PECA, _connPrefSemSilhueta);
        }
        if (!PREFERIR_CONECTOR_POBRE_PECA)
            return "  [CONECTOR-PECA] APOSENTADO (cfg peca_preferir_conector_silhueta_pobre=false), 0 peca(s) avaliada(s) nesta vista.";
        if (_connPrefPecas == 0)
            return "  [CONECTOR-PECA] LIGADO, 0 peca(s) avaliada(s) nesta vista.";
        double media = _connPrefFracaoN > 0 ? 100.0 * _connPrefFracaoSoma / _connPrefFracaoN : -1.0;
        return string.Format("  [CONECTOR-PECA] {0} de {1} peca(s) com silhueta POBRE (< {2:F1}% do BB) -> conector preferido | fracao media da silhueta: {3:F1}% | {4} com ponto no conector, {5} SEM ponto (a preferencia nao teve o que preferir) | {6:N0} ponto(s) marcado(s) | {7} peca(s) sem silhueta utilizavel — cfg peca_silhueta_pobre_pct / peca_conector_pref_raio_mm",
            _connPrefPobres, _connPrefPecas, SILHUETA_POBRE_PCT_PECA, media,
            _connPrefComPonto, _connPrefSemPonto, _connPrefPontos, _connPrefSemSilhueta);
    }

    /// <summary>
    /// The average group size is the sum of group sizes over the number of tied pieces. For
    /// example, groups of 2, 3 and 4 give 9/3 = 3.0.
    /// </summary>
    private string ResumoDesempatePeca()
    {
        if (_empatePecas == 0)
            return "  [DESEMPATE-PECA] nenhum leque ordenado nesta vista.";
        string estado = DESEMPATE_LEADER_REAL_PECA
            ? "LIGADO — o mais CURTO vence o empate"
            : "DESLIGADO (cfg peca_desempate_leader_real=false) — decide o ROTULO, e o ganho abaixo e o que se deixa na mesa";
        if (_empateComGrupo == 0)
            return string.Format("  [DESEMPATE-PECA] {0} | {1} peca(s) ordenada(s), NENHUMA com empate no topo — o criterio novo nao teve o que decidir nesta vista.", estado, _empatePecas);
        return string.Format("  [DESEMPATE-PECA] {0} | {1} de {2} peca(s) com EMPATE no topo (nota+faixa+distancia iguais) | grupo medio {3:F1} possibilidade(s) | leader entre o mais curto e o mais longo do grupo: {4:F1}mm no total, maior caso {5:F1}mm — cfg peca_desempate_leader_real",
            estado, _empateComGrupo, _empatePecas,
            (double)_empateTamTotal / (double)_empateComGrupo,
            _empateGanhoMm, _empateMaiorMm);
    }

    // Com CRUZA_LEADER_PECA, a primeira possibilidade cujo leader não cruza o lote;
    // se todas cruzam, a primeira do leque (e cruzouAssimMesmo).
    private PossibilidadeTagPeca EscolherDoLequePeca(List<PossibilidadeTagPeca> leque, AlvoEntry e,
        List<(double u, double v, AlvoEntry e)> outras, long meuId, out bool cruzouAssimMesmo)
    {
        // An empty leque returns null with the flag false.
        cruzouAssimMesmo = false;
        if (leque.Count == 0) return null;
        // Candidates are tested in sorted order, and each one that crosses a batch leader
        // increments the counter. If the first two cross and the third does not, the third is
        // returned and the counter rises by 2.
        if (CRUZA_LEADER_PECA)
        {
            for (int i = 0; i < leque.Count; i++)
            {
                var p = leque[i];
                if (RoteamentoCruzaLeaderDoLote(p.u, p.v, p.rot, outras, meuId))
                    _telVarreAnuladasCruz++;
                else
                    return p;
            }
            cruzouAssimMesmo = true;
        }
        // This is reached when crossing checks are off (flag false) or when every candidate
        // crosses (flag true).
        return leque[0];
    }

    void MotorVarreduraPeca(List<AlvoEntry> entries, List<(double u, double v, AlvoEntry e)> tagsPos)
    {
        // Per-view telemetry and silhouette state are reset first, so counts from an earlier view
        // do not leak into this one.
        ZerarTelemetriaVarredura();
        var vF3m = new Artemis.BackEnd.Detalhamento.TempoPorEtapa.Voltas("pecamotor");
        ResetSilhuetaPorVistaPeca();
        _amostrasPercentilPeca = 0;
        _divergenciasNotaPeca = 0;

        // Connector touches are computed only when all three flags are on. If the computation
        // fails, every entry has ToquesD050 cleared, so no piece keeps a partial result.
        if (PONTA_POR_CONECTOR_PECA && LEADER_LIVRE_PECA && TOQUE_GEOM_REAL_PECA)
        {
            try { CalcularToquesPorConectorPeca(entries); }
            catch (Exception ex)
            {
                // Falhou? Todas com a ponta de hoje, nenhuma sem ponta.
                foreach (var e in entries) if (e != null) e.ToquesD050 = null;
                NegLogPeca("  [PONTA-CONN] FALHOU (" + ex.GetType().Name + ": " + ex.Message + ") - todas as pecas com a ponta de hoje");
            }
        }
        vF3m.Marca("silhueta_ponta");

        AbrirCronometroMotorPeca();
        ZerarUniversoNegociacaoPeca();
        AbrirPulsoPeca();
        ZerarNivelPeca();
        ConstruirIndiceObstaculosPeca();
        // The annotation veto is prepared only if it is not already prepared.
        if (!_telObstTagPeca.Preparado) PrepararVetoAnotacaoPeca();
        CarregarFlagsDaDensidadePeca();
        ConstruirMapaDensidadePeca();
        vF3m.Marca("indice_obst_veto_densidade");

        // emVoo chooses between deferred and inline execution. fase1 is a closure so the same work
        // can be either launched or called directly.
        var emVoo = Artemis.BackEnd.Detalhamento.EtapasEmVoo.PodeAdiarAgora("peca");
        Action fase1 = () => Fase1VarreduraPeca(entries, tagsPos, vF3m, emVoo);
        _vooTarefaPeca = null;
        if (emVoo)
        {
            // Silhouettes and connector classifications are computed for each piece before any
            // task is launched. An error on one piece is ignored, so the other pieces still go
            // through.
            foreach (var e in entries) if (e != null)
            {
                try { SilhuetaDaPeca(e); } catch { }
                try { if (e.el is FamilyInstance _fc) ConectoresClassificadosDaPeca(_fc, e.ElId); } catch { }
            }
            vF3m.Marca("aquecer_silhueta_conectores");

            var vidLvP = (long)Autodesk.Revit.DB.ElementIdCompat.ValorId(_view.Id);
            var tardiosLvP = Artemis.BackEnd.Detalhamento.EtapasEmVoo.CadeiaDaVistaD466(vidLvP,
                out var vetPecaTardios);
            // When the view has a D466 chain, phase 1 is launched at once. Part 2 waits for both
            // the late tasks and phase 1, and the method returns with that task stored in
            // _vooTarefaPeca.
            _d466Peca = tardiosLvP != null;
            _parte2Peca = null;
            _d466PrePeca.Clear();
            _d466FinalPeca.Clear();
            if (_d466Peca)
            {
                _d466VidPeca = vidLvP;
                _d466TardiosPeca = vetPecaTardios;
                var fase1P = Artemis.BackEnd.Detalhamento.EtapasEmVoo.Lancar(fase1);
                _vooTarefaPeca = Artemis.BackEnd.Detalhamento.EtapasEmVoo.Lancar(
                    () => Parte2VarreduraPecaD466(entries, tagsPos, vF3m, emVoo, fase1P),
                    Task.WhenAll(tardiosLvP, fase1P));
                return;
            }

            // Without a D466 chain, phase 1 waits for the view chain if there is one; otherwise it
            // is launched directly.
            var cadeiaLvP = Artemis.BackEnd.Detalhamento.EtapasEmVoo.CadeiaDaVista(vidLvP, out var tardiosVistaLvP);
            _vooTarefaPeca = cadeiaLvP == null
                ? Artemis.BackEnd.Detalhamento.EtapasEmVoo.Lancar(fase1)
                : Artemis.BackEnd.Detalhamento.EtapasEmVoo.Lancar(
                    () => Fase1VarreduraPecaAposCadeia(entries, tagsPos, vF3m, emVoo, vidLvP, tardiosVistaLvP),
                    cadeiaLvP);
            return;
        }
        // When deferral is not possible, phase 1 runs synchronously here.
        fase1();
    }

    void LogPerfilPeca(long t0)
    {
        try
        {
            // This converts Stopwatch ticks to milliseconds. InvariantCulture keeps the decimal
            // point fixed in the log.
            double mspt = 1000.0 / Stopwatch.Frequency;
            var com = System.Globalization.CultureInfo.InvariantCulture;
            // The "resto" value is the total elapsed time minus phase A, islands and branches, all
            // measured from the same t0.
            Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(com,
                "  [PECA-PERFIL] {0} peca(s) pelo motor | nucleo {1:F0} ms = fase A (conectores, varredura, cabeca) {2:F0} + ilhas/amostra {3:F0} + ramificacoes (leader) {4:F0} + resto {5:F0} | ramificacoes em paralelo em {6} peca(s) (cfg peca_paralelo)",
                _pfNPeca, (Stopwatch.GetTimestamp() - t0) * mspt,
                _pfFaseAPeca * mspt, _pfIlhasPeca * mspt, _pfRamPeca * mspt,
                (Stopwatch.GetTimestamp() - t0 - _pfFaseAPeca - _pfIlhasPeca - _pfRamPeca) * mspt,
                _fase3ParalelasPeca));
        }
        catch { }
    }
}
