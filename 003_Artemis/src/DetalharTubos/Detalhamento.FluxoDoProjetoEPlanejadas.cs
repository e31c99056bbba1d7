/*
 * Works out how many connection stages separate each pipe element from the reservoirs, and passes
 * tag placements and their alternative positions on to later stages. CalcularFluxoDoProjeto runs a
 * breadth-first walk from the reservoirs and fills a Calculo with its distance map and counters.
 * ResumoFluxoProjeto formats those counters into one log line, together with the edge totals that
 * SomarFluxoProjeto accumulates. RegistrarPlanejadasTubo turns the placement plans into shapes,
 * each tagged with the pipe it anchors, and swaps them in under the key from MotorPlanejadasTubo.
 * It then offers each tag's candidate positions for negotiation through RegistrarNegoPlanoTubo,
 * whose apply callback rebuilds the plans behind a flag so the rebuild does not register the
 * negotiation again.
 */
using System;
using System.Globalization;
using System.IO;
using Autodesk.Revit.DB;
using RevitMEP = Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using System.Runtime.InteropServices;
using Artemis.BackEnd.Detalhamento;
using System.Diagnostics;
using Artemis.Acesso;
using System.Text;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using System.Collections.Generic;
using Art = Artemis.BackEnd.Detalhamento;

namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Distances count stages. For example, a reservoir gets 0, a pipe connected to it 1, the
        /// fitting after that 2, and a hybrid mixer beyond it 3, which is held back; the pipe at
        /// the mixer outlet then gets 4. Each element keeps the first distance it is given, so the
        /// path reached first wins. Alcancados also counts the reservoirs themselves.
        /// </summary>
        Art.FluxoDoProjeto.Calculo CalcularFluxoDoProjeto()
        {
            var sw = Stopwatch.StartNew();
            var calc = new Art.FluxoDoProjeto.Calculo();
            // The solar-plate return is computed into the same result before any reservoir work,
            // and only when the return option is on.
            if (TUBO_FLUXO_RETORNO) CalcularVoltaDaPlaca(calc);

            var reservatorios = ReservatoriosDoDocD347();
            calc.Reservatorios = reservatorios.Count;
            // With no reservoirs, only the elapsed time and the zero count are filled in.
            if (reservatorios.Count == 0) { calc.Ms = sw.Elapsed.TotalMilliseconds; return calc; }

            Dictionary<long, int> dist = calc.Dist;
            var fila = new Queue<Element>();

            foreach (var r in reservatorios)
            {
                // Reservoirs are seeded at distance 0 before any other step, so the ContainsKey
                // checks below never reassign them.
                dist[Autodesk.Revit.DB.ElementIdCompat.ValorId(r.Id)] = 0;
            }

            // a procura das saidas livres em volta do conector usa uma caixinha pequena
            const double RAIO_SAIDA_PES = 0.16404199475065617;               // 50 mm

            // An unconnected piping outlet of a reservoir can still feed an element that is not
            // modelled as connected. A candidate must have a bounding box that meets a cube of
            // half-side RAIO_SAIDA_PES around the outlet, and at least one connector within that
            // same radius of it. Such an element gets distance 1.
            foreach (var r in reservatorios)
            {
                var mgrR = ConectoresDoFluxo(r);
                if (mgrR == null) continue;
                foreach (Connector conR in mgrR.Connectors)
                {
                    try
                    {
                        // Only free piping connectors are examined here; connected ones are
                        // handled by the VizinhosFisicosProjeto pass that follows. An exception
                        // while reading a connector skips only that connector.
                        if (conR.Domain != Domain.DomainPiping || conR.IsConnected) continue;
                        XYZ o = conR.Origin;
                        var colS = new FilteredElementCollector(_doc)
                            .WherePasses(new BoundingBoxIntersectsFilter(new Outline(
                                new XYZ(o.X - RAIO_SAIDA_PES, o.Y - RAIO_SAIDA_PES, o.Z - RAIO_SAIDA_PES),
                                new XYZ(o.X + RAIO_SAIDA_PES, o.Y + RAIO_SAIDA_PES, o.Z + RAIO_SAIDA_PES))))
                            .WhereElementIsNotElementType();
                        var filtroS = FiltroCategoriasFluxo();
                        // When FiltroCategoriasFluxo returns null, the box query has no category
                        // restriction.
                        if (filtroS != null) colS = colS.WherePasses(filtroS);

                        foreach (Element c in colS)
                        {
                            long cid = Autodesk.Revit.DB.ElementIdCompat.ValorId(c.Id);
                            // Elements that already have a distance, or that cannot be crossed,
                            // are skipped. A free end near the outlet therefore gets no distance
                            // from this step.
                            if (dist.ContainsKey(cid) || !AtravessaNoProjeto(c)) continue;
                            ConnectorManager mgr = ConectoresDoFluxo(c);
                            if (mgr == null) continue;
                            bool emCima = false;
                            foreach (Connector con in mgr.Connectors)
                            {
                                // The box query is coarse, so each connector is also checked by
                                // true distance to the outlet. Connectors whose Origin throws are
                                // ignored.
                                try { if (con.Origin.DistanceTo(o) <= RAIO_SAIDA_PES) { emCima = true; break; } }
                                catch { }
                            }
                            if (emCima) { dist[cid] = 1; fila.Enqueue(c); calc.SaidasLivresLigadas++; }
                        }
                    }
                    catch { continue; }
                }
            }

            // o que ja esta LIGADO ao reservatorio entra direto na distancia 1.
            foreach (var r in reservatorios)
            {
                // Every element actually connected to a reservoir gets distance 1. Only
                // traversable non-mixers are enqueued, though. A mixer touching a reservoir is not
                // put on the mixer queue, so nothing is walked through it from this point.
                foreach (Element viz in VizinhosFisicosProjeto(r))
                {
                    long vid = Autodesk.Revit.DB.ElementIdCompat.ValorId(viz.Id);
                    if (dist.ContainsKey(vid)) continue;
                    dist[vid] = 1;
                    if (!AtravessaNoProjeto(viz) || MisturaFriaEQuente(viz)) continue;       // hibrido: a agua quente TAMBEM circula
                    fila.Enqueue(viz);                                                        // pelo ramal de agua fria
                }
            }

            // um misturador hibrido fica para uma etapa seguinte: depois da saida dele a agua e dos dois. a frente obedece a ordem
            // de proximidade (distancia em estagios a partir do reservatorio).
            var misturadores = new Queue<Element>();
            // Drains fila and gives each neighbour not yet reached the current distance plus one.
            // The argument is false for the first pass and true for the passes run after each
            // mixer.
            Action<bool> propaga = (etapa2) =>
            {
                while (fila.Count > 0)
                {
                    Element atual = fila.Dequeue();
                    long aid = Autodesk.Revit.DB.ElementIdCompat.ValorId(atual.Id);
                    int d = dist[aid];
                    // Worked out once per dequeued element and reused for all of its neighbours.
                    bool atualE = TUBO_FLUXO_RETORNO && TuboDeRetornoNoProjeto(atual);      // o retorno cuida dos ramais que pendem
                    foreach (Element viz in VizinhosFisicosProjeto(atual))
                    {
                        long vid = Autodesk.Revit.DB.ElementIdCompat.ValorId(viz.Id);
                        if (TUBO_FLUXO_RETORNO)
                        {
                            // as opcoes 1 a 3 da recirculacao - ver a conclusao D-426 / BASE-ARESTA-DE-FLUXO.
                            if (atualE && !(viz is MEPCurve) && JuntaRetornoNoProjeto(viz)) continue;        // ninguem atravessa uma junta
                            // In the first pass, a return pipe reached from a non-curve return
                            // junction records a root "neighbourId|junctionId" if it has no
                            // distance yet. It still receives its distance below. In the second
                            // stage this edge is dropped completely.
                            if (TuboDeRetornoNoProjeto(viz) && !(atual is MEPCurve) && JuntaRetornoNoProjeto(atual))
                            {
                                if (etapa2) continue;     // na etapa 2 o corte do te ja foi decidido - senao ele vira cabeca de ramal de novo
                                if (!dist.ContainsKey(vid)) calc.RaizesRetorno.Add(vid + "|" + aid);
                            }
                            // In the second stage no return pipe is entered from any element.
                            if (etapa2 && TuboDeRetornoNoProjeto(viz)) continue;  // na etapa 2 o ramal ja e de ida: nao volta a ninguem
                        }
                        if (dist.ContainsKey(vid)) continue;                                // o que ja tem distancia, ela ja foi decidida
                        // Elements that cannot be crossed still get a distance, but they become
                        // leaves.
                        dist[vid] = d + 1;
                        if (!AtravessaNoProjeto(viz)) continue;      // conector livre/end-cap nao propaga (D-434)
                        // Mixers stay off fila, so their outlets advance only after the whole
                        // first pass is done.
                        if (MisturaFriaEQuente(viz)) misturadores.Enqueue(viz);
                        else fila.Enqueue(viz);
                    }
                }
            };
            propaga(false);
            // With the return option off, queued mixers are never processed. They keep their
            // distance, but nothing is reached through their outlets.
            if (TUBO_FLUXO_RETORNO)
            {
                // Mixers are taken one at a time in FIFO order. Each one seeds its outlet
                // neighbours and then runs a full second-stage pass before the next mixer starts.
                // A mixer found downstream joins the end of this queue as the next stage.
                while (misturadores.Count > 0)
                {
                    Element m = misturadores.Dequeue();
                    int d = dist[Autodesk.Revit.DB.ElementIdCompat.ValorId(m.Id)];
                    calc.MisturadoresPassados++;
                    // Only outlet-side neighbours are considered, and return pipes are excluded,
                    // so the mixed water does not flow back into the recirculation.
                    foreach (Element viz in VizinhosDaSaidaDoMisturador(m))
                    {
                        long vid = Autodesk.Revit.DB.ElementIdCompat.ValorId(viz.Id);
                        if (dist.ContainsKey(vid) || TuboDeRetornoNoProjeto(viz)) continue;   // o retorno fica de fora
                        dist[vid] = d + 1;
                        if (!AtravessaNoProjeto(viz)) continue;      // conector livre/end-cap nao propaga (D-434)
                        if (MisturaFriaEQuente(viz)) { misturadores.Enqueue(viz); continue; }   // misturador apos outro: proximo estagio
                        fila.Enqueue(viz);
                    }
                    propaga(true);                           // e alimenta o RESTO (o que esta diretamente conectado)
                }
            }
            calc.Alcancados = dist.Count;
            calc.Ms = sw.Elapsed.TotalMilliseconds;
            return calc;
        }

        /// <summary>
        /// Adds one call's counts of edges decided as entry, exit or undecided to running totals
        /// that ResumoFluxoProjeto reports.
        /// </summary>
        void SomarFluxoProjeto(int entrada, int saida, int sem)
        {
            _projEntrada += entrada;
            _projSaida += saida;
            _projSem += sem;
        }

        /// <summary>
        /// With the option on and no result, the line says "not used". A reused result shows its
        /// pass number from Usos; a fresh one shows its time in ms. The counters read from fx fall
        /// back to 0 when it is null, while the edge, cut and plate counters come from the class
        /// fields.
        /// </summary>
        string ResumoFluxoProjeto()
        {
            var fx = _fluxoProjeto;
            string cust = TUBO_FLUXO_PROJETO
                ? (fx == null ? "nao usado (nenhuma borda)"
                   : string.Format(CultureInfo.InvariantCulture, "{0} reservatorio(s), {1} elemento(s) alcancado(s), {2} saida(s) livre(s) ligada(s) | {3}",
                       fx.Reservatorios, fx.Alcancados, fx.SaidasLivresLigadas,
                       _fluxoProjetoReaproveitado ? "REAPROVEITADO do lote (" + fx.Usos + "a passada)" : string.Format(CultureInfo.InvariantCulture, "calculado agora em {0:0} ms", fx.Ms)))
                : "desligado";
            return string.Format(CultureInfo.InvariantCulture,
                "  [TUBO-FLUXO-PROJETO] borda pelo projeto inteiro (cfg tubo_fluxo_projeto): {0} | bordas: ENTRADA {1} (o lado de fora mais perto do reservatorio), SAIDA {2} (o de dentro mais perto), sem decisao {3} (= a regra de antes) | recirculacao (cfg tubo_fluxo_retorno): {4} corte(s) no te, {5} raiz(es), {6} misturador(es) passado(s) | placa solar: {7} placa(s), {8} ligacao(oes), {9} volta(s) ao reservatorio",
                cust, _projEntrada, _projSaida, _projSem, _retCortes,
                fx == null ? 0 : fx.RaizesRetorno.Count, fx == null ? 0 : fx.MisturadoresPassados,
                fx == null ? 0 : fx.Placas, _placaLigacoes, _placaVoltas);
        }

        // D-448 - o caminho continuo nao lanca o lote, roda o dispatch inteiro. Sessao tubo:<id> para a trava.
        string MotorPlanejadasTubo()
        {
            // Without a tubo session the key is plain "tubo". With one, the key is "tubo:" plus
            // the session id, or "tubo:sessao" when that id is null, empty or throws on read.
            if (_sessaoTubo == null) return "tubo";
            string sid = null;
            try { if (_sessaoTubo.Sessao != null) sid = _sessaoTubo.Sessao.Id; } catch { }
            return "tubo:" + (string.IsNullOrEmpty(sid) ? "sessao" : sid);
        }

        // D-404 - o leque do tubo. Por tag: a escolhida na frente, depois o resto do leque ja notado.
        // Monta o pacote da negociacao no plano e leva a funcao de aplicar - que refaz o plano trocando escs[k].idx.
        void RegistrarNegoPlanoTubo(long vid)
        {
            // Nothing is registered when negotiation is off, there are no recorded choices, or the
            // queue field is null.
            if (!Art.NegociacaoNoPlano.Ligado || _colsNegoTubo == null || _colsNegoTubo.Count == 0 || _filaNegoTubo == null) return;
            try
            {
                var prov = new Art.NegociacaoNoPlano.Provedor { Motor = MotorPlanejadasTubo() };
                var escs = new List<EscolhaTuboNego>();
                var idxs = new List<List<int>>();
                foreach (EscolhaTuboNego e in _colsNegoTubo)
                {
                    // Choices with an out-of-range index, or with fewer than two candidates, have
                    // nothing to offer.
                    if (e == null || e.leque == null || e.idx < 0 || e.idx >= e.leque.Count || e.leque.Count < 2) continue;
                    PossibilidadeTagTubo f0 = e.leque[e.idx];
                    // Atual 0 points to the first slot of Rank, Formas and lst, which always holds
                    // the chosen position.
                    var alt = new Art.NegociacaoNoPlano.Alternativas { Alvo = e.id, Atual = 0 };
                    var lst = new List<int> { e.idx };
                    alt.Rank.Add(e.idx);
                    alt.Formas.Add(Art.NegociacaoGlobal.FormaGiradaComReta(
                        f0.u, f0.v, f0.cosT, f0.sinT, f0.meiaLen, f0.meiaAlt, f0.comLeader, f0.ldU0, f0.ldV0, f0.ldU1, f0.ldV1));
                    // The first band holds positions no worse than the chosen one in both scores,
                    // capped at MaxFormas including the chosen one. Example: idx 2, nota values
                    // [5,3,4,4,7], equal leader scores, MaxFormas 3. Then lst becomes [2,1,3];
                    // index 0 fails on score and the loop stops at the cap.
                    for (int i = 0; i < e.leque.Count && lst.Count < Art.NegociacaoNoPlano.MaxFormas; i++)
                    {
                        PossibilidadeTagTubo p = e.leque[i];
                        if (i == e.idx || p == null || p.nota > f0.nota || p.notaLeader > f0.notaLeader) continue;
                        lst.Add(i);
                        alt.Rank.Add(i);
                        alt.Formas.Add(Art.NegociacaoGlobal.FormaGiradaComReta(
                            p.u, p.v, p.cosT, p.sinT, p.meiaLen, p.meiaAlt, p.comLeader, p.ldU0, p.ldV0, p.ldU1, p.ldV1));
                    }
                    // a 2a faixa - as que ficam ATE NotaExtra PIOR que a escolhida.
                    for (int i = 0, extras = 0; i < e.leque.Count && extras < Art.NegociacaoNoPlano.MaxFormas2 && Art.NegociacaoNoPlano.NotaExtra > 0; i++)
                    {
                        PossibilidadeTagTubo p = e.leque[i];
                        if (i == e.idx || p == null) continue;
                        const int PESO_ANEL = PESO_ANEL_D388;
                        if (!(p.nota > f0.nota || p.notaLeader > f0.notaLeader)) continue;   // na 1a ja foi
                        // The second band holds positions worse in at least one score but by no
                        // more than NotaExtra in either. It is capped separately by MaxFormas2,
                        // and its rank is offset by PESO_ANEL. Continuing the example with
                        // NotaExtra 2: score 5 fits within 4+2 and is added, while 7 does not, so
                        // lst becomes [2,1,3,0].
                        if (p.nota > f0.nota + Art.NegociacaoNoPlano.NotaExtra || p.notaLeader > f0.notaLeader + Art.NegociacaoNoPlano.NotaExtra) continue;
                        lst.Add(i);
                        alt.Rank.Add(PESO_ANEL + i);
                        extras++;
                        alt.Formas.Add(Art.NegociacaoGlobal.FormaGiradaComReta(    // sempre a forma INTEIRA junto
                            p.u, p.v, p.cosT, p.sinT, p.meiaLen, p.meiaAlt, p.comLeader, p.ldU0, p.ldV0, p.ldU1, p.ldV1));
                    }
                    // The dump runs before the fewer-than-two check, so tags left without
                    // alternatives are logged too.
                    DumpNegoPlanoTubo(vid, e, f0, lst);
                    if (lst.Count < 2) continue;
                    prov.Tags.Add(alt);
                    escs.Add(e);
                    idxs.Add(lst);
                }
                if (prov.Tags.Count == 0) return;
                // Aplicar receives one position per registered tag. escs and idxs were filled
                // together with prov.Tags, so k lines up across all three. A position of 0 or one
                // out of range leaves the tag unchanged; in the example, position 3 sets idx to 0.
                // The flag stops RegistrarPlanejadasTubo from registering again during the
                // rebuild, and finally clears it even if the rebuild throws.
                prov.Aplicar = ix =>
                {
                    for (int k = 0; k < ix.Count && k < escs.Count; k++)
                        if (ix[k] > 0 && ix[k] < idxs[k].Count) escs[k].idx = idxs[k][ix[k]];
                    _negoPlanoAplicandoTubo = true;
                    try { RefazerPlanosDaNegociacaoTubo(); }
                    finally { _negoPlanoAplicandoTubo = false; }
                };
                Art.NegociacaoNoPlano.Registrar(vid, prov);
            }
            catch (Art.CancelamentoDoLote) { throw; }
            catch { /* experimento nao derruba a triagem */ }
        }

        // A aba de rejeicao EXPANDIDA do tubo: por tag, TODA posicao do leque classificada, com s/n, distancia e linha de cota,
        // a nota, o porque de nao ter sido escolhida e os obstaculos que a cabeca toca. Liga com a pasta na cfg (vazia = desligado).
        void DumpNegoPlanoTubo(long vid, EscolhaTuboNego esc, PossibilidadeTagTubo f0, List<int> lst)
        {
            // An empty folder setting, or output being globally off, disables the dump.
            string pasta = Art.CfgLeitura.LerStrCfg("dv_nego_plano_dump_tubo", "");
            if (string.IsNullOrEmpty(pasta)) return;
            if (!Artemis.SaidaDeDados.Ligada) return;
            try
            {
                Directory.CreateDirectory(pasta);
                // Files are keyed by view and session. The ':' is replaced because Windows does
                // not allow it in file names. Calls keep appending, and the header is written only
                // when the file is new.
                string arq = Path.Combine(pasta, "leque_" + vid + "_" + MotorPlanejadasTubo().Replace(':', '-') + ".tsv");
                var c = CultureInfo.InvariantCulture;
                var sb = new StringBuilder();
                if (!File.Exists(arq)) sb.AppendLine("tubo\tk\tescolhida\tentrou\tmotivo\tfase\tanel\taltura\ts_mm\tn_mm\tdist_mm\tleader_mm\tnota\tnotaLeader\tnotaRegua\tanelPeso\tanotacao\tchave\tpenalPref\tgeracao");
                var naLista = new HashSet<int>(lst);
                int natas = 0;                                        // quantas ENTRARAM pela 1a faixa (ate a cabeca)
                for (int i = 0; i < esc.leque.Count; i++)
                {
                    PossibilidadeTagTubo p = esc.leque[i];
                    if (p == null) continue;
                    // Listed positions are labelled 1a when no worse in both scores, otherwise 2a.
                    // An unlisted position gets the first score it exceeds as its reason, marked
                    // "2a faixa cheia" when it fell within NotaExtra, meaning the second-band cap
                    // was reached. An unlisted position that is no worse in either score was cut
                    // by MaxFormas.
                    bool natadoExpand = p.nota <= f0.nota && p.notaLeader <= f0.notaLeader;
                    string entrou, motivo;
                    if (i == esc.idx) { entrou = "escolhida"; motivo = "-"; }
                    else if (naLista.Contains(i)) { entrou = natadoExpand ? "1a" : "2a"; motivo = natadoExpand ? "nao pior que a escolhida" : "ate +" + Art.NegociacaoNoPlano.NotaExtra + " (2a faixa)"; }
                    else if (p.nota > f0.nota) { entrou = "nao"; motivo = "nota da cabeca " + p.nota + " > " + f0.nota + (p.nota <= f0.nota + Art.NegociacaoNoPlano.NotaExtra ? " (2a faixa cheia)" : ""); }
                    else if (p.notaLeader > f0.notaLeader) { entrou = "nao"; motivo = "nota da linha " + p.notaLeader + " > " + f0.notaLeader + (p.notaLeader <= f0.notaLeader + Art.NegociacaoNoPlano.NotaExtra ? " (2a faixa cheia)" : ""); }
                    else { entrou = "nao"; motivo = "teto dv_nego_plano_max_formas " + "(" + Art.NegociacaoNoPlano.MaxFormas + ")"; }
                    if (entrou == "1a") natas++;
                    sb.Append(esc.id).Append('\t').Append(i).Append('\t').Append(i == esc.idx ? 1 : 0).Append('\t').Append(entrou).Append('\t').Append(motivo)
                        .Append('\t').Append(p.fase).Append('\t').Append(p.anel).Append('\t').Append(p.altura)
                        .Append('\t').Append(p.s.ToString("0.0", c)).Append('\t').Append(p.n.ToString("0.0", c))
                        .Append('\t').Append(p.distMm.ToString("0.0", c)).Append('\t').Append(p.leaderMm.ToString("0.0", c))
                        .Append('\t').Append(p.nota).Append('\t').Append(p.notaLeader)
                        .Append('\t').Append(p.notaRegua).Append('\t').Append(p.pesoAnelD388).Append('\t').Append(p.cabecaAnotacao ? 1 : 0)
                        .Append('\t').Append(NotaComReguaTubo(p)).Append('\t').Append(p.penalPref).Append('\t').Append(p.geracao).AppendLine();
                }
                File.AppendAllText(arq, sb.ToString());
                // os obstaculos contra o retangulo da cabeca, escolhida E a melhor-nota-da-colada
                PossibilidadeTagTubo porNota = null;
                // Picks the phase-1 position with the lowest NotaComReguaTubo, with the first one
                // winning ties. It stays null when there is no phase-1 position, and that row is
                // then skipped.
                foreach (PossibilidadeTagTubo q in esc.leque)
                    if (q != null && q.fase == 1 && (porNota == null || NotaComReguaTubo(q) < NotaComReguaTubo(porNota))) porNota = q;
                var sbO = new StringBuilder();
                foreach (var par in new[] { new KeyValuePair<string, PossibilidadeTagTubo>("escolhida", f0), new KeyValuePair<string, PossibilidadeTagTubo>("melhor_colada", porNota) })
                {
                    PossibilidadeTagTubo f = par.Value;
                    if (f == null) continue;
                    var hit = new List<string>();
                    // A null candidate list from the spatial lookup means every obstacle is
                    // scanned.
                    List<int> cands = ObstaculosNoRetanguloTubo(f.u - f.aabbHU, f.v - f.aabbHV, f.u + f.aabbHU, f.v + f.aabbHV);
                    int nC = cands == null ? _obstaculos.Count : cands.Count;
                    for (int k = 0; k < nC; k++)
                    {
                        ObstaculoRect o = _obstaculos[cands == null ? k : cands[k]];
                        if (esc.ignorar != null && esc.ignorar.Contains(o.id)) continue;
                        // An obstacle counts as hit only when both the axis-aligned box test and
                        // the rotated-box test pass; the cheaper test runs first.
                        if (TestaColisao(f.u, f.v, f.aabbHU, f.aabbHV, o) && ObbColideObstaculoTubo(f.u, f.v, f.cosT, f.sinT, f.meiaLen, f.meiaAlt, o))
                            hit.Add(RotuloDoObstaculo(o.id) + ":" + o.id + ":" + o.tipo);
                    }
                    sbO.Append(esc.id).Append('\t').Append(par.Key).Append('\t').Append(f.fase).Append('\t').Append(f.anel).Append('\t').Append(f.nota)
                       .Append('\t').Append(string.Join(", ", hit)).AppendLine();
                }
                File.AppendAllText(Path.Combine(pasta, "obst_" + vid + "_" + MotorPlanejadasTubo().Replace(':', '-') + ".tsv"), sbO.ToString());
            }
            catch { /* o registro nao pode derrubar a triagem */ }
        }

        void RegistrarStartTubo(List<Plano> entries)
        {
            if (!Art.TagsPlanejadas.Ligado || entries == null || _view == null) return;
            // Starting positions are stored under the session key plus "~start", so they sit apart
            // from the final planned tags.
            try { Art.TagsPlanejadas.TrocarDoMotor(VidTuboF(), MotorPlanejadasTubo() + "~start", ListaPlanejadasTubo(entries)); }
            catch (Art.CancelamentoDoLote) { throw; }
            catch (Exception ex) { LogTubo("  [CONTINUO] (tubo) ERRO registrando as posicoes iniciais: " + ex.Message); }
        }

        long VidTuboF()
        {
            // Returns the cached id when it is nonzero. Otherwise it reads the view id through
            // LerNoRevit, which falls back to 0.
            if (_vidTubo != 0 || _view == null) return _vidTubo;
            var v = _view;
            return Art.EtapasEmVoo.LerNoRevit(() => Autodesk.Revit.DB.ElementIdCompat.ValorId(v.Id), 0L);
        }

        List<Art.TagsPlanejadas.Planejada> ListaPlanejadasTubo(List<Plano> entries)
        {
            var lst = new List<Art.TagsPlanejadas.Planejada>();
            foreach (Plano p in entries)
            {
                if (p == null) continue;
                PossibilidadeTagTubo f;
                Art.FormaTag forma;
                // o GEOMETRICO (10-persistir-planejadas.md): a forma completa da possibilidade escolhida na colocacao. O fallback
                // (so se a possibilidade nao estiver no dict) usa o retangulo do plano, sem a reta.
                if (_possDoPlanoTubo.TryGetValue(p, out f) && f != null)
                    forma = Art.NegociacaoGlobal.FormaGiradaComReta(
                        f.u, f.v, f.cosT, f.sinT, f.meiaLen, f.meiaAlt, f.comLeader, f.ldU0, f.ldV0, f.ldU1, f.ldV1);
                else
                {
                    // Used when no candidate was recorded for the plan. It takes the tag's
                    // readable direction and half of its width and height, and draws no leader.
                    DirLegivelTubo(p.DuDir, p.DvDir, out double legCos, out double legSin);
                    forma = Art.NegociacaoGlobal.FormaGiradaComReta(
                        p.UTag, p.VTag, legCos, legSin, p.TagW / 2.0, p.TagH / 2.0, false, 0, 0, 0, 0);
                }
                // E o Alvo (3-tags-planejadas-LAB.md secao c): o tubo que isso ancora. Sem ele a trava por faixa espalha a planejada do
                // tubo 1 nos tubos 2/3... - e a igualdade ponto-a-ponto perderia a bijecao.
                long alvo = 0;
                // The anchor stays 0 when the plan has no pipe or its id lookup throws.
                try { if (p.Pipe != null) alvo = IdTuboF(p.Pipe); } catch { }
                lst.Add(new Art.TagsPlanejadas.Planejada { Alvo = alvo, Forma = forma });
            }
            return lst;
        }

        void RegistrarPlanejadasTubo(List<Plano> entries)
        {
            if (!Art.TagsPlanejadas.Ligado || entries == null || _view == null) return;
            try
            {
                var lst = ListaPlanejadasTubo(entries);
                Art.TagsPlanejadas.TrocarDoMotor(VidTuboF(), MotorPlanejadasTubo(), lst);
                // Skipped while Aplicar is rebuilding the plans, because negotiating again from
                // inside its own apply step would re-register the tags.
                if (!_negoPlanoAplicandoTubo) RegistrarNegoPlanoTubo(VidTuboF());
                LogTubo("  [CONTINUO] (" + MotorPlanejadasTubo() + ") " + lst.Count + " tag(s) planejada(s) entregue(s) as etapas seguintes sem lancar (D-448)");
            }
            catch (Art.CancelamentoDoLote) { throw; }
            catch (Exception ex) { LogTubo("  [CONTINUO] (tubo) ERRO registrando as planejadas: " + ex.Message); }
        }

        void ObstaculosPlanejadosTubo()
        {
            if (!Art.TagsPlanejadas.Ligado || _view == null) return;
            // Does nothing when planned tags are off or there is no view, and passes false to the
            // shared overload.
            ObstaculosPlanejadosTubo(VidTuboF(), false);
        }

        void ObstaculosPlanejadosTubo(long vid)      // com vid (o Execute apura)
        {
            // The explicit-id path passes true and then clears _obstPreparadosTubo, so the
            // obstacles are prepared again before their next use.
            ObstaculosPlanejadosTubo(vid, true);
            _obstPreparadosTubo = false;
        }
    }
}
