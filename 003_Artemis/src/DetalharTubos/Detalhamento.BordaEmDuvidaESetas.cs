/*
 * Refines and reports the flow direction of pipes seen in a Revit view. When a view network's
 * first resolution leaves two or more boundaries in doubt, ResolverBordaEmDuvida walks the project
 * outside the view, links the passages it finds into a larger model and resolves it again, and
 * ResolverNotaDaFonteNaVista applies a note-based source tiebreak under the same condition.
 * Counters reset by ZerarBordaEmDuvida and ZerarFase3a6 build up across calls and are printed by
 * ResumoBordaEmDuvida, ResumoNotaDaFonte and LogarIndeterminados. A per-pipe map of high/low
 * endpoints is written by GuardarPontasD0711, read by PontasGuardadasD0711 and rewritten by
 * ConferirSetasV2. Both resolvers return the result they received on any error.
 */
using System.Linq;
using Artemis.BackEnd.Detalhamento;
namespace DetalharTubos {

public partial class Detalhamento : Autodesk.Revit.UI.IExternalCommand
{
    /// <summary>Diagnóstico: os votos de entrada de cada tubo na rede vista;
    /// escreve uma vez por tabela.</summary>
    private void LogarVotosDaTabela() {
        // Works on the table already built in _tabelaPronta; setting VotosNoDiario right after the
        // null check means later calls for the same table write nothing.
        var T = _tabelaPronta;
        if (T == null || T.VotosNoDiario) return;
        T.VotosNoDiario = true;
        // VotosAbaixo entries are ready-made text and are written as they are, before the per-pipe
        // lines.
        foreach (var linha in T.VotosAbaixo)
            LogTubo("  [TUBO-FLUXO-VOTOS] " + linha);
        foreach (var v in T.Votos) {
            Artemis.BackEnd.Detalhamento.RedeFluxoVista.Con con;
            // Votes for pipes with no entry connector in Montante are skipped, so only pipes whose
            // entry point is known are logged.
            if (!T.Montante.TryGetValue(v.Id, out con)) continue;
            // Coordinates are multiplied by 304.8 (millimetres per foot) and printed with no
            // decimals; the "antes" column prints "sem sentido" for a negative LadoAntes, "igual"
            // when it equals Lado, and "outra ponta" otherwise.
            LogTubo(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "  [TUBO-FLUXO-VOTOS] {0} | entra={1:0},{2:0},{3:0} | soma={4} (contra {5}) | antes={6} | {7}",
                v.Id, con.X * 304.8, con.Y * 304.8, con.Z * 304.8, v.Soma, v.Contra,
                v.LadoAntes < 0 ? "sem sentido" : v.LadoAntes == v.Lado ? "igual" : "outra ponta",
                v.Criterios));
        }
    }


    /// <summary>Zera a medida da borda em duvida e rele as cfgs a cada
    /// chamada, sem cache: trocar o tubo_fluxo_borda_duvida vale no
    /// proximo clique.</summary>
    private void ZerarBordaEmDuvida() {
        TUBO_FLUXO_BORDA_DUVIDA = LerBoolCfgTubo("tubo_fluxo_borda_duvida", true);
        // A missing cfg falls back to DENS_PESO_MAX_MM2_TUBO; the value is clamped between
        // MIN_LEN_TELA_MM and 100000 and then truncated to int.
        TUBO_FLUXO_BORDA_DUVIDA_MAX = (int)ClampD(LerDoubleCfgTubo("tubo_fluxo_borda_duvida_max", DENS_PESO_MAX_MM2_TUBO), MIN_LEN_TELA_MM, 100000.0);
        // All the counters printed by ResumoBordaEmDuvida restart here, so the summary covers only
        // calls made after this reset.
        _duvRedes = _duvBordas = _duvPares = _duvAndados = _duvResolvidas = _duvTubosMudaram = 0;
        _duvTicks = 0L;
    }

    /// <summary>
    /// Retries a view network whose first result R left two or more boundaries in doubt. The
    /// lookup, neighbour, pass-through and connector callbacks below are handed to
    /// PassagemForaDaVista.ParesComParadas. The pairs it finds seed a second model search, the
    /// outside passages are linked into that model, and it is resolved again. On success m is
    /// replaced by the larger model and the new result is returned; any early exit or exception
    /// returns R with m untouched.
    /// </summary>
    private Artemis.BackEnd.Detalhamento.RedeFluxoVista.Resultado ResolverBordaEmDuvida(
        Autodesk.Revit.DB.Element inicio, ref Artemis.BackEnd.Detalhamento.RedeFluxoVista.Modelo m,
        long id0, Artemis.BackEnd.Detalhamento.RedeFluxoVista.Regra rg,
        Artemis.BackEnd.Detalhamento.RedeFluxoVista.Resultado R) {
        // Fewer than two doubtful boundaries leave nothing to pair, so R stands; a disabled cfg or
        // a null result also returns R unchanged.
        if (!TUBO_FLUXO_BORDA_DUVIDA || R == null || R.BordasEmDuvida == null || R.BordasEmDuvida.Count < 2) return R;
        // O andar por fora e Revit puro; fora do Revit a regra fica intacta.
        if (Artemis.BackEnd.Detalhamento.EtapasEmVoo.ForaDoRevit) return R;
        // The elapsed time is added to _duvTicks in finally, so early returns and exceptions
        // inside the try are timed too, while the returns above are not.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try {
            _duvRedes++;
            _duvBordas += R.BordasEmDuvida.Count;
            // Memo de elementos por chamada: o andar por fora consulta o
            // mesmo id varias vezes.
            var memoEl = new System.Collections.Generic.Dictionary<long, Autodesk.Revit.DB.Element>();
            System.Func<long, Autodesk.Revit.DB.Element> el = k => {
                Autodesk.Revit.DB.Element e;
                if (!memoEl.TryGetValue(k, out e)) {
                    // A failed or empty lookup is cached as null as well, so a bad id is queried
                    // only once per call.
                    try { e = _doc.GetElement(Autodesk.Revit.DB.ElementIdCompat.DeId(k)); } catch { e = null; }
                    memoEl[k] = e;
                }
                return e;
            };
            // Physical neighbours are reduced to distinct id values; a missing element yields an
            // empty array rather than null.
            System.Func<long, System.Collections.Generic.IList<long>> vizFisicos = k => {
                var e = el(k);
                if (e == null) return new long[0];
                return VizinhosFisicosProjeto(e).Select(o => Autodesk.Revit.DB.ElementIdCompat.ValorId(o.Id)).Distinct().ToList();
            };
            // O teste de passagem: o elemento atravessa e nao mistura frio e quente.
            System.Func<long, bool> pf = k => {
                var e = el(k);
                return e != null && AtravessaNoProjeto(e) && !MisturaFriaEQuente(e);
            };
            // cx(x, y) returns the id of y's piping End or Curve connector that links to x when
            // that connector lies outside the view. It returns -1 when y is missing, does not pass
            // through, has no connector manager, or has no such connector inside the view. It
            // returns -2 when y touches the view but no link to x was found, or the link sits on a
            // connector inside the view.
            System.Func<long, long, int> cx = (x, y) => {
                var e = el(y); if (e == null || !AtravessaNoProjeto(e)) return -1;
                var cm = ConectoresDoFluxo(e); if (cm == null) return -1;
                bool na = false, porBorda = false; int idCon = -1;
                foreach (Autodesk.Revit.DB.Connector c in cm.Connectors) {
                    try {
                        if (c.Domain != Autodesk.Revit.DB.Domain.DomainPiping
                            || (c.ConnectorType != Autodesk.Revit.DB.ConnectorType.End && c.ConnectorType != Autodesk.Revit.DB.ConnectorType.Curve)) continue;
                        bool dentro = _fluxoDentro(c.Origin);
                        if (dentro) na = true;
                        // Only the first connector linked to x is kept, but the loop goes on so
                        // that later connectors inside the view can still set na.
                        if (idCon >= 0 || !c.IsConnected) continue;
                        foreach (Autodesk.Revit.DB.Connector q in c.AllRefs) {
                            var o = q.Owner;
                            // MEPSystem owners are skipped, so only an element's own connector can
                            // count as the x side of the link, subject also to a mask on the
                            // referenced connector's type.
                            if (o != null && !(o is Autodesk.Revit.DB.MEPSystem)
                                && ((int)q.ConnectorType & 19) != 0
                                && Autodesk.Revit.DB.ElementIdCompat.ValorId(o.Id) == x) { idCon = c.Id; porBorda = dentro; break; }
                        }
                    } catch { }
                }
                if (!na) return -1;
                return idCon >= 0 && !porBorda ? idCon : -2;
            };
            // Com a medida ligada, cada parada vai para o log com tipo e familia.
            System.Collections.Generic.List<Artemis.BackEnd.Detalhamento.PassagemForaDaVista.Parada> paradas =
                TUBO_FLUXO_MEDIDA ? new System.Collections.Generic.List<Artemis.BackEnd.Detalhamento.PassagemForaDaVista.Parada>() : null;
            // Receives the doubtful boundaries of R, the four callbacks and
            // TUBO_FLUXO_BORDA_DUVIDA_MAX as the ceiling; acuFora comes back as the count of
            // outside elements walked.
            var pares = Artemis.BackEnd.Detalhamento.PassagemForaDaVista.ParesComParadas(R, vizFisicos, pf, cx,
                TUBO_FLUXO_BORDA_DUVIDA_MAX, out int acuFora, paradas);
            // paradas is only non-null with TUBO_FLUXO_MEDIDA on, so stops are collected and
            // logged only in that case.
            if (paradas != null) {
                try {
                    foreach (var p in paradas) {
                        // An Elem of 0 is not looked up; the type then logs as "nao lido" and the
                        // family as "-".
                        var pe = p.Elem == 0L ? null : el(p.Elem);
                        string tipo = pe != null ? TipoDoElementoFluxo(pe) : "nao lido";
                        string familia = (pe as Autodesk.Revit.DB.FamilyInstance)?.Symbol?.FamilyName;
                        LogTubo(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "  [TUBO-FLUXO-DUVIDA] borda {0}:{1} | andados={2} | parou={3} | tipo={4} | familia={5} | motivo={6}",
                            p.Borda.Elem, p.Borda.Chave, p.Andados, p.Elem, tipo,
                            string.IsNullOrEmpty(familia) ? "-" : familia.Replace('|', '/'),
                            p.Motivo));
                    }
                } catch (System.Exception exMedida) {
                    LogTubo("  [TUBO-FLUXO-DUVIDA] ERRO na medida das bordas (a regra de antes vale): " + exMedida.Message);
                }
            }
            _duvAndados += acuFora;
            // No pair means no outside passage was found, so the first result is kept.
            if (pares.Count == 0) return R;
            var iniciaisFora = new System.Collections.Generic.List<Autodesk.Revit.DB.Element>();
            foreach (var par in pares) { var ie = el(par.Elem); if (ie != null) iniciaisFora.Add(ie); }
            bool abortou;
            // The model is searched again from the same start, with the outside elements as extra
            // starting points; an aborted search keeps R.
            var m2 = BuscarModeloFluxoD247(inicio, rg, out abortou, iniciaisFora);
            if (abortou) return R;
            // Source distances, plate distances and return roots are taken from the original
            // model, so the second resolution uses the same values for these.
            m2.DistFonte = m.DistFonte;
            m2.DistPlaca = m.DistPlaca;
            m2.RaizesRetorno = m.RaizesRetorno;
            // Ligar returns how many pairs it linked into m2; zero means the larger model adds
            // nothing, so R is kept and m is not replaced.
            int ligados = Artemis.BackEnd.Detalhamento.PassagemForaDaVista.Ligar(m2, pares);
            if (ligados == 0) return R;
            _duvPares += ligados;
            var R2 = Artemis.BackEnd.Detalhamento.RedeFluxoVista.Resolver(m2, id0, rg);
            _duvResolvidas++;
            // A pipe counts as changed when it had no entry in the first result or its entry
            // connector key differs; non-pipe elements are not counted.
            foreach (var kv in R2.Montante) {
                if (m2.Elems.TryGetValue(kv.Key, out Artemis.BackEnd.Detalhamento.RedeFluxoVista.Elem e) && e.Tubo) {
                    Artemis.BackEnd.Detalhamento.RedeFluxoVista.Con antes;
                    if (!R.Montante.TryGetValue(kv.Key, out antes) || antes.Chave != kv.Value.Chave) _duvTubosMudaram++;
                }
            }
            m = m2;  // quem chamou passa a usar o modelo maior (com as bordas de fora).
            return R2;
        } catch (System.Exception ex) {
            // Any exception during the walk falls back to R, and m is unchanged because it is only
            // assigned at the very end.
            LogTubo("  [TUBO-FLUXO-DUVIDA] ERRO andando por fora (a regra de antes vale): " + ex.Message);
            return R;
        } finally {
            _duvTicks += sw.ElapsedTicks;
        }
    }

    /// <summary>Fonte por nota: desempate por cima do 671/675, so quando a
    /// rede tem 2+ bordas em duvida; roda depois da resolucao. Com erro,
    /// o resultado recebido vale.</summary>
    private Artemis.BackEnd.Detalhamento.RedeFluxoVista.Resultado ResolverNotaDaFonteNaVista(
        Artemis.BackEnd.Detalhamento.RedeFluxoVista.Modelo m, long id0,
        Artemis.BackEnd.Detalhamento.RedeFluxoVista.Regra rg,
        Artemis.BackEnd.Detalhamento.RedeFluxoVista.Resultado R) {
        // Needs both Conservacao and FonteNota on in the rule and two or more doubtful boundaries;
        // otherwise R comes back unchanged.
        if (!rg.Conservacao || !rg.FonteNota || R == null || R.BordasEmDuvida == null || R.BordasEmDuvida.Count < 2) return R;
        try {
            // With TUBO_FLUXO_TABELA off there is no project table, so modT is null and the tie
            // callback always answers 0.
            Artemis.BackEnd.Detalhamento.SentidoDoProjeto.Tabela T = TUBO_FLUXO_TABELA ? TabelaDoProjeto() : null;
            var modT = T != null ? T.Modelo : null;
            // Tie callback for boundary b: 0 without a table or without a table entry for b's
            // element, 1 when the table's entry connector has b's key, -1 when the key differs.
            System.Func<Artemis.BackEnd.Detalhamento.RedeFluxoVista.Con, int> empate = b => {
                Artemis.BackEnd.Detalhamento.RedeFluxoVista.Con antes;
                if (T == null) return 0;
                return !T.Montante.TryGetValue(b.Elem, out antes) ? 0 : antes.Chave == b.Chave ? 1 : -1;
            };
            var res = Artemis.BackEnd.Detalhamento.NotaDaFonte.AplicarNaVista(m, modT, id0, rg, R, empate);
            foreach (var ln in res.Linhas) LogTubo("  [TUBO-FLUXO-NOTA] " + ln);
            // Disputed ids are appended to a list that ResumoNotaDaFonte reports by count.
            foreach (long id in res.Disputas) _fluxoDisputas.Add(id);
            // _notaRedes grows only when the note acted, while candidates, sources, doubts and
            // rejections add up on every call that reaches this point.
            if (res.Agiu) _notaRedes++;
            _notaCandidatas += res.Candidatas;
            _notaFontes += res.Fontes;
            _notaDuvidas += res.Duvidas;
            _notaReprovadas += res.Reprovadas;
            return res.R;
        } catch (System.Exception ex) {
            LogTubo("  [TUBO-FLUXO-NOTA] ERRO (o desempate de hoje vale): " + ex.Message);
            return R;
        }
    }





    /// <summary>
    /// Prints the note-based counters gathered since the last ZerarFase3a6; the dispute count is
    /// the length of the list, which counts every added id, repeats included.
    /// </summary>
    private string ResumoNotaDaFonte() {
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "  [TUBO-FLUXO-NOTA] fonte por nota (cfg tubo_fluxo_fonte_nota): {0} rede(s) decididas pela nota, {1} borda(s) candidata(s): {2} fonte(s), {3} em duvida, {4} reprovada(s) | disputas D-675: {5}",
            _notaRedes, _notaCandidatas, _notaFontes, _notaDuvidas, _notaReprovadas, _fluxoDisputas.Count);
    }

    private string ResumoBordaEmDuvida() {
        // Example: 5,000,000 ticks at a Stopwatch.Frequency of 10,000,000 give 5,000,000 × 1000 /
        // 10,000,000 = 500.0 ms.
        double ms = _duvTicks * PRIORIDADE_ESCOLHA_PONTO_TUBO / System.Diagnostics.Stopwatch.Frequency;  // PRIORIDADE_ESCOLHA_PONTO_TUBO = 1000.0
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "  [TUBO-FLUXO-DUVIDA] borda em duvida andando por fora {0} (cfg tubo_fluxo_borda_duvida, teto {1}): {2} rede(s) com 2+ bordas em duvida, {3} borda(s), {4} elemento(s) de fora andado(s), {5} passagem(ns) ligada(s), {6} rede(s) resolvida(s) de novo, {7} tubo(s) mudaram | {8:0.0} ms",
            TUBO_FLUXO_BORDA_DUVIDA ? "LIGADA" : "desligada", TUBO_FLUXO_BORDA_DUVIDA_MAX, _duvRedes, _duvBordas, _duvAndados, _duvPares, _duvResolvidas, _duvTubosMudaram, ms);
    }




    /// <summary>D0711: guarda por tubo, em coordenadas Revit, as duas pontas
    /// da passada 245 (high/low), a ponta high antes da inversao por fluxo e
    /// o lado da passada 245.</summary>
    private void GuardarPontasD0711(Autodesk.Revit.DB.Element pipe,
                                    Autodesk.Revit.DB.XYZ highAntes,
                                    Autodesk.Revit.DB.XYZ high,
                                    Autodesk.Revit.DB.XYZ low, int ladoD245) {
        // Without a map nothing is stored; a second call for the same pipe replaces the earlier
        // entry under the same id value.
        if (_pontasFluxoD0711 == null || pipe == null) return;
        _pontasFluxoD0711[Autodesk.Revit.DB.ElementIdCompat.ValorId(pipe.Id)] =
            new PontasFluxoD0711 { High = high, Low = low, HighAntesInversao = highAntes, LadoD245 = ladoD245 };
    }

    /// <summary>D0711: busca a ponta guardada de um tubo. Sem mapa, durante a
    /// captura ou sem registro do tubo volta false.</summary>
    private bool PontasGuardadasD0711(Autodesk.Revit.DB.Element pipe,
                                      out Autodesk.Revit.DB.XYZ high, out Autodesk.Revit.DB.XYZ low) {
        high = null; low = null;
        // While _capturaPontasD0711 is set, reads return false even when an entry exists, so a
        // pass that is still recording gets no stored points.
        if (_pontasFluxoD0711 == null || _capturaPontasD0711 || pipe == null) return false;
        PontasFluxoD0711 g;
        long id = Autodesk.Revit.DB.ElementIdCompat.ValorId(pipe.Id);
        if (!_pontasFluxoD0711.TryGetValue(id, out g)) return false;
        high = g.High; low = g.Low;
        return true;
    }

    /// <summary>D0711: lado (low/high) de uma ponta: 1 quando fica mais perto
    /// de p1 que de p0. Empate fica low.</summary>
    private static int LadoDoPonto(Autodesk.Revit.DB.XYZ p, Autodesk.Revit.DB.XYZ p0, Autodesk.Revit.DB.XYZ p1) {
        // Example: a point 2 ft from p0 and 5 ft from p1 gives 0; equal distances also give 0.
        return p.DistanceTo(p0) <= p.DistanceTo(p1) ? 0 : 1;
    }

    /// <summary>
    /// The list always starts with the plain "tubo" engine; if reading the cfg throws, whatever was
    /// built so far is returned, which is at least that entry.
    /// </summary>
    private static System.Collections.Generic.List<string> MotoresComSetaD0711() {
        var motores = new System.Collections.Generic.List<string> { "tubo" };
        try {
            // Cada sessao de tag de tubo cujo nome indica seta entra como motor "tubo:<id>".
            int nTotal = Artemis.BackEnd.Detalhamento.CfgLeitura.LerIntCfg("tag_tubo_sessao_total", 0);
            // At most 50 sessions are read, with two-digit indices 00 to 49, whatever
            // tag_tubo_sessao_total says; a total of zero or less reads none.
            for (int i = 0; i < System.Math.Min(nTotal, 50); i++) {
                string sid = Artemis.BackEnd.Detalhamento.CfgLeitura.LerStrCfg("tag_tubo_sessao_" + i.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + "_id", "");
                string nome = Artemis.BackEnd.Detalhamento.CfgLeitura.LerStrCfg("tag_tubo_sessao_" + i.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + "_nome", "");
                if (!string.IsNullOrEmpty(sid) && NomeDeSessaoComSeta(nome)) motores.Add("tubo:" + sid);
            }
        } catch { }
        return motores;
    }

    /// <summary>D0811: uma passada registra o high/low do tubo quando e a
    /// principal, ou quando a chave esta ligada e o motor esta na lista dos
    /// motores com seta.</summary>
    internal static bool PassadaRegistraFluxoD0811(bool principal, string motor,
                                                    System.Collections.Generic.ICollection<string> motoresComSeta, bool chave)
    {
        // Example: principal false, chave true, motor "tubo:7" and list {"tubo", "tubo:7"} gives
        // true; the same call with chave false gives false.
        if (principal) return true;
        if (!chave || string.IsNullOrEmpty(motor) || motoresComSeta == null) return false;
        return motoresComSeta.Contains(motor);
    }

  /// <summary>D0811 na vista: os motores do D0711 mais as sessoes da
  /// passada marcadas SoSeta.</summary>
  private System.Collections.Generic.List<string> MotoresComSetaDaVistaD0811() {
    // Starts from the cfg-based list and adds the current pass context's sessions flagged SoSeta,
    // skipping ids already present; an exception keeps the list as it stands.
    var motores = MotoresComSetaD0711();
    try {
      var ctx = _ctxPassadasTubo;
      if (ctx != null && ctx.Sessoes != null)
        foreach (var s in ctx.Sessoes) {
          if (s != null && s.SoSeta && s.Sessao != null && !string.IsNullOrEmpty(s.Sessao.Id)) {
            string motor = "tubo:" + s.Sessao.Id;
            if (!motores.Contains(motor)) motores.Add(motor);
          }
        }
    } catch { }
    return motores;
  }

  /// <summary>Nome de sessao que indica seta ou sentido de fluxo.</summary>
  internal static bool NomeDeSessaoComSeta(string nome) {
    if (string.IsNullOrEmpty(nome)) return false;
    // The match is a case-insensitive substring test, so "Seta Fluxo" and "Sentidos" both count.
    string n = nome.ToLowerInvariant();
    return n.Contains("flux") || n.Contains("seta") || n.Contains("sentido") || n.Contains("flecha");
  }

    /// <summary>
    /// Checks arrows at junctions with ConferenciaSetas.RodarV2. For each pipe with stored D0711
    /// points it passes the side of HighAntesInversao relative to that pipe's two points, plus the
    /// points as coordinate triplets. For each pipe reported as changed, the stored High, Low and
    /// HighAntesInversao are rewritten from p0s. The junctions RodarV2 sends for review are
    /// returned.
    /// </summary>
    private System.Collections.Generic.List<Artemis.BackEnd.Detalhamento.ConferenciaSetas.Juncao> ConferirSetasV2(
        System.Collections.Generic.List<Artemis.BackEnd.Detalhamento.ConferenciaSetas.Juncao> comDois,
        System.Collections.Generic.Dictionary<long, int> lado,
        System.Collections.Generic.Dictionary<long, Autodesk.Revit.DB.XYZ[]> p0s,
        Artemis.BackEnd.Detalhamento.SentidoDoProjeto.Tabela T,
        Artemis.BackEnd.Detalhamento.RedeFluxoVista.Regra rg) {
        var ant = new System.Collections.Generic.Dictionary<long, int>();
        var apop = new System.Collections.Generic.Dictionary<long, double[][]>();
        // Pipes with no stored entry are left out of ant and apop, so RodarV2 gets no previous
        // side or points for them.
        foreach (var kv in p0s) {
            PontasFluxoD0711 pfd;
            if (_pontasFluxoD0711.TryGetValue(kv.Key, out pfd)) {
                ant[kv.Key] = LadoDoPonto(pfd.HighAntesInversao, kv.Value[0], kv.Value[1]);
                apop[kv.Key] = new[] {
                    new double[] { kv.Value[0].X, kv.Value[0].Y, kv.Value[0].Z },
                    new double[] { kv.Value[1].X, kv.Value[1].Y, kv.Value[1].Z } };
            }
        }
        var v2 = Artemis.BackEnd.Detalhamento.ConferenciaSetas.RodarV2(comDois, lado, ant, apop, T, rg);
        foreach (long id in v2.Mudados) {
            var p = p0s[id];
            var pf = _pontasFluxoD0711[id];
            // lado[id] picks which point becomes High: lado 1 makes p[1] High and p[0] Low.
            pf.High = p[lado[id]];
            pf.Low = p[1 - lado[id]];
            pf.HighAntesInversao = p[ant[id]];
            if (_fluxoDesfecho != null) _fluxoDesfecho[id] = "conferencia v2";
        }
        // Corrections also add to the general _confTrocados counter; the v2 counters are reset
        // only by ZerarFase3a6, so the closing line shows totals since that reset, not this call
        // alone.
        _confTrocados += v2.Mudados.Count;
        _confV2Corrigidos += v2.Mudados.Count;
        _confV2Acusados += v2.Acusados;
        _confV2Avisos += v2.Avisos;
        foreach (string ln in v2.Linhas)
            LogTubo("  [TUBO-FLUXO-CONFERE] v2 " + ln);
        LogTubo(string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "  [TUBO-FLUXO-CONFERE] v2: {0} tubo(s) corrigidos, {1} acusada(s), {2} aviso(s)",
            _confV2Corrigidos, _confV2Acusados, _confV2Avisos));
        return v2.ParaRevisao;
    }

    private void ZerarFase3a6() {
        // With tubo_fluxo_conservacao off, the mode is forced to "pontas" and RegraFase3a6 answers
        // false for every key.
        _fase36Mestra = LerBoolCfgTubo("tubo_fluxo_conservacao", true);
        string raw = _fase36Mestra ? (Artemis.BackEnd.Detalhamento.CfgLeitura.LerStrCfg("tubo_fluxo_indeterminado", "sem_seta") ?? "sem_seta") : "pontas";
        // Any value other than "sem_seta" after trimming and lowercasing falls back to "pontas"; a
        // null read counts as "sem_seta".
        TUBO_FLUXO_INDETERMINADO = raw.Trim().ToLowerInvariant() == "sem_seta" ? "sem_seta" : "pontas";
        _indetTubos.Clear();
        // _fluxoDisputas gets a new list, while _indetTubos is cleared in place.
        _fluxoDisputas = new System.Collections.Generic.List<long>();
        _notaRedes = _notaCandidatas = _notaFontes = _notaDuvidas = _notaReprovadas = 0;
        _confV2Corrigidos = _confV2Acusados = _confV2Avisos = 0;
    }

    private bool RegraFase3a6(string chave) {
        // Each rule key is read again on every call, defaulting to true, and only counts while the
        // master switch is on.
        return _fase36Mestra && LerBoolCfgTubo(chave, true);
    }

    private void RegistrarIndeterminado(Autodesk.Revit.DB.Element pipe) {
        if (!_fase36Mestra || pipe == null) return;
        // Undecided pipes are recorded only while the master switch is on, keyed by id value.
        _indetTubos.Add(Autodesk.Revit.DB.ElementIdCompat.ValorId(pipe.Id));
    }

    private void LogarIndeterminados() {
        if (!_fase36Mestra) return;
        // Only the 50 lowest ids are listed, in ascending order, while the count shows the full
        // total.
        var ids = _indetTubos.OrderBy(x => x).Take(50)
            .Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture));
        LogTubo(string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "  [TUBO-FLUXO-INDET] cfg tubo_fluxo_indeterminado={0}: {1} tubo(s) sem sentido decidido (p0->p1){2}{3}",
            TUBO_FLUXO_INDETERMINADO, _indetTubos.Count,
            _indetTubos.Count > 0 ? ": " + string.Join(", ", ids) : "",
            TUBO_FLUXO_INDETERMINADO == "sem_seta" ? " | sem_seta: nao ha tipo de tag sem seta na familia, a seta p0->p1 continua; so a lista neutra na revisao" : ""));
    }
}}
