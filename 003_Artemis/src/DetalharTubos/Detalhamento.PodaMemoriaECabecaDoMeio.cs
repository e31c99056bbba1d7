/*
 * Builds a node-and-edge graph of a piping network by breadth-first traversal over Revit piping
 * connectors, classifies its dead ends as finals or entries, and passes parallel arrays to the
 * back-end pruning and orientation routines. From the result it writes one point per oriented pipe
 * into `_fluxoMontante` and an optional dictionary. It also logs a summary of the shared flow
 * counters, computes tag anchors for a cluster and asks the pattern memory for an arrangement. For
 * tags without leader it keeps per-tag plans so later box and centre queries can use them;
 * `ZerarD191Tubo` resets that state before tags are registered.
 */
#nullable disable warnings
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        // Percorre a rede inteira a partir de 'inicio' e grava, para cada tubo,
        // o ponto de montante encontrado pela orientação da rede.
        private HashSet<long> PodarRedeInteiraD173Corpo(Element inicio, HashSet<long> soEstes, Dictionary<long, XYZ> todos)
        {
            // Node type per node index: 0 is an element node that gets expanded, 1 is a final and
            // 2 is an entry. `tipo`, `elemDoNo` and `pesoNo` are always appended together, so one
            // index addresses all three.
            var tipo = new List<int>();
            var elemDoNo = new List<long>();
            var noDoElem = new Dictionary<long, int>();
            // Edges are four parallel lists: the node index at each end and the connector origin
            // at each end. Edge index k is valid in all four.
            var arestaDe = new List<int>();
            var arestaPara = new List<int>();
            var pontoDe = new List<XYZ>();
            var pontoPara = new List<XYZ>();
            // Holds string keys for connections already turned into edges. Both elements of a
            // joint see the same connection, so without this set each joint would produce two
            // edges.
            var chavesVistas = new HashSet<string>();
            var fila = new Queue<Element>();
            int finais0 = 0;
            int entradas0 = 0;
            int virtuais = 0;
            int misturadorFim = 0;
            int misturadorSaida = 0;
            var resNo = new HashSet<int>();
            var reservatorios = new HashSet<long>();
            var pesoNo = new List<double>();

            // Returns the existing node for an element id, or creates a type-0 node. Only on
            // creation does it store a weight (the drop reported by `TuboVerticalFluxo` for an
            // `MEPCurve`, otherwise 0) and enqueue the element. Because of this, each element is
            // expanded at most once.
            Func<Element, int> noDoElemento = (Element e) =>
            {
                long idNovo = ElementIdCompat.ValorId(e.Id);
                int novo;
                if (noDoElem.TryGetValue(idNovo, out novo))
                    return novo;
                novo = tipo.Count;
                tipo.Add(0);
                elemDoNo.Add(idNovo);
                noDoElem[idNovo] = novo;
                double peso = 0d;
                if (e is MEPCurve)
                    TuboVerticalFluxo(e, out peso);
                pesoNo.Add(peso);
                fila.Enqueue(e);
                return novo;
            };

            // Always creates a fresh node and never enqueues it, so terminals are leaves and are
            // not deduplicated by id. Loose ends pass -1 as id. Only types 1 and 2 are counted.
            Func<int, long, int> noTerminal = (int t, long idTerminal) =>
            {
                int novo = tipo.Count;
                tipo.Add(t);
                elemDoNo.Add(idTerminal);
                pesoNo.Add(0d);
                if (t == 1)
                    finais0++;
                else if (t == 2)
                    entradas0++;
                return novo;
            };

            noDoElemento(inicio);
            bool estourou = false;
            while (fila.Count > 0)
            {
                // Caps the count of distinct element nodes. When the cap is hit, traversal stops
                // and the partial graph is returned unoriented by the early return below.
                if (noDoElem.Count > TUBO_FLUXO_REDE_MAX)
                {
                    estourou = true;
                    break;
                }
                // The time ceiling applies only to calls limited to a subset (`soEstes` not null);
                // full-network calls are bounded by the size cap alone.
                if (soEstes != null && RedeInteiraNoTetoDeTempoD173())
                {
                    estourou = true;
                    break;
                }
                Element elem = fila.Dequeue();
                long idElem = ElementIdCompat.ValorId(elem.Id);
                int noAtual = noDoElem[idElem];
                ConnectorManager conectores = ConectoresDoFluxo(elem);
                // An element without flow connectors stays as a node with no edges.
                if (conectores == null)
                    continue;

                // Elapsed time of the reservoir lookup accumulates into `_riResTicks` for the
                // summary log.
                long inicioRes = Stopwatch.GetTimestamp();
                Element resContem = ReservatorioQueContemD347(elem, false);
                _riResTicks += Stopwatch.GetTimestamp() - inicioRes;

                foreach (Connector con in conectores.Connectors)
                {
                    // Only piping connectors of type End or Curve become edges; other connector
                    // types on the same element are ignored.
                    if (con.Domain != Domain.DomainPiping)
                        continue;
                    if (con.ConnectorType != ConnectorType.End && con.ConnectorType != ConnectorType.Curve)
                        continue;

                    long inicioJuncao = Stopwatch.GetTimestamp();
                    Element resJuncao = ReservatorioNaJuncaoD347(elem, con);
                    _riResTicks += Stopwatch.GetTimestamp() - inicioJuncao;

                    // A reservoir at this junction adds an entry node joined by a zero-length edge
                    // at `con.Origin`. Its key includes element, connector and reservoir, so a
                    // repeated visit adds nothing.
                    if (resJuncao != null)
                    {
                        long idRes = ElementIdCompat.ValorId(resJuncao.Id);
                        string chaveRes = "res|" + idElem + "|" + con.Id + "|" + idRes;
                        if (chavesVistas.Add(chaveRes))
                        {
                            int noRes = noTerminal(2, idRes);
                            resNo.Add(noRes);
                            reservatorios.Add(idRes);
                            arestaDe.Add(noAtual);
                            arestaPara.Add(noRes);
                            pontoDe.Add(con.Origin);
                            pontoPara.Add(con.Origin);
                        }
                    }

                    // Neighbours are physical connectors owned by other elements, excluding
                    // `MEPSystem` owners. An exception while reading references is swallowed and
                    // keeps whatever was gathered before it.
                    var vizinhos = new List<Connector>();
                    try
                    {
                        if (con.IsConnected)
                        {
                            foreach (Connector outro in con.AllRefs)
                            {
                                Element dono = outro.Owner;
                                if (dono != null && !(dono is MEPSystem) && ElementIdCompat.ValorId(dono.Id) != idElem && (outro.ConnectorType & ConnectorType.Physical) != 0)
                                    vizinhos.Add(outro);
                            }
                        }
                    }
                    catch
                    {
                    }

                    // An unconnected connector on an element contained in a reservoir ends as a
                    // reservoir entry. The `continue` skips the nearby-reservoir and virtual
                    // searches.
                    if (vizinhos.Count == 0 && resContem != null)
                    {
                        long idRes = ElementIdCompat.ValorId(resContem.Id);
                        int noRes = noTerminal(2, idRes);
                        resNo.Add(noRes);
                        reservatorios.Add(idRes);
                        arestaDe.Add(noAtual);
                        arestaPara.Add(noRes);
                        pontoDe.Add(con.Origin);
                        pontoPara.Add(con.Origin);
                        if (soEstes == null)
                            SomarPontasNaCaixaD347(1);
                        continue;
                    }

                    // Fallbacks for an unconnected connector run in order: first a nearby
                    // reservoir connector, then a virtual connector. Each search is timed and
                    // counted, and a hit counts as a virtual connection.
                    if (vizinhos.Count == 0)
                    {
                        _riPontas++;
                        long inicioBusca = Stopwatch.GetTimestamp();
                        Connector perto = ConectorReservatorioPertoD347(con, idElem);
                        _riBuscaTicks += Stopwatch.GetTimestamp() - inicioBusca;
                        _riBuscas++;
                        if (perto != null)
                        {
                            vizinhos.Add(perto);
                            virtuais++;
                        }
                    }
                    if (vizinhos.Count == 0)
                    {
                        long inicioBusca = Stopwatch.GetTimestamp();
                        Connector conVirtual = ConectorVirtualFluxo(con, idElem);
                        _riBuscaTicks += Stopwatch.GetTimestamp() - inicioBusca;
                        _riBuscas++;
                        if (conVirtual != null)
                        {
                            vizinhos.Add(conVirtual);
                            virtuais++;
                        }
                    }
                    // With no neighbour at all, the connector is a loose end. A vertical
                    // `MEPCurve` whose drop is at least `FLUXO_PRUMADA_MIN_M` becomes an entry
                    // (type 2); anything else becomes a final (type 1).
                    if (vizinhos.Count == 0)
                    {
                        double desnivel;
                        bool prumada = elem is MEPCurve && TuboVerticalFluxo(elem, out desnivel) && desnivel >= FLUXO_PRUMADA_MIN_M;
                        int noPonta = noTerminal(prumada ? 2 : 1, -1L);
                        arestaDe.Add(noAtual);
                        arestaPara.Add(noPonta);
                        pontoDe.Add(con.Origin);
                        pontoPara.Add(con.Origin);
                        continue;
                    }

                    foreach (Connector viz in vizinhos)
                    {
                        Element dono = viz.Owner;
                        long idDono = ElementIdCompat.ValorId(dono.Id);
                        // The key puts the smaller element id first so both sides build the same
                        // string. Example: element 10 connector 1 meeting element 7 connector 3
                        // gives "7|3|10|1", and the visit from element 7 gives the same key.
                        string chave = idElem >= idDono
                            ? idDono + "|" + viz.Id + "|" + idElem + "|" + con.Id
                            : idElem + "|" + con.Id + "|" + idDono + "|" + viz.Id;
                        if (!chavesVistas.Add(chave))
                            continue;

                        int noViz;
                        // Branch order matters. A reservoir, or a plug, equipment, fitting or
                        // element with fewer than two pipe connectors that sits inside a
                        // reservoir, is an entry. A fitting or plug becomes a final, and equipment
                        // becomes an entry. A mixer is an entry when reached at its outlet
                        // (directly or through the branch test), otherwise a final.
                        if (EhReservatorioFluxoD347(dono) || ((EhPlugFluxo(dono) || EhEquipamentoFluxo(dono) || EhPecaFluxo(dono) || ConectoresTubulacaoFluxo(dono) < 2) && ReservatorioQueContemD347(dono, true) != null))
                        {
                            noViz = noTerminal(2, idDono);
                            resNo.Add(noViz);
                            reservatorios.Add(idDono);
                        }
                        else if (EhPecaFluxo(dono) || EhPlugFluxo(dono))
                        {
                            noViz = noTerminal(1, idDono);
                        }
                        else if (EhEquipamentoFluxo(dono))
                        {
                            noViz = noTerminal(2, idDono);
                        }
                        else if (EhMisturadorFluxo(dono))
                        {
                            if (SaidaDoMisturadorFluxo(dono, viz) || SaidaPeloRamalFluxoD0811(dono, viz))
                            {
                                noViz = noTerminal(2, idDono);
                                misturadorSaida++;
                            }
                            else
                            {
                                noViz = noTerminal(1, idDono);
                                misturadorFim++;
                            }
                        }
                        else
                        {
                            // Every other owner becomes an ordinary node and is queued if new,
                            // which is how the traversal spreads.
                            noViz = noDoElemento(dono);
                        }
                        arestaDe.Add(noAtual);
                        arestaPara.Add(noViz);
                        pontoDe.Add(con.Origin);
                        pontoPara.Add(viz.Origin);
                    }
                }
            }

            // Taken before the early return, so callers get the set of reached element ids in both
            // outcomes.
            var visitados = new HashSet<long>(noDoElem.Keys);
            // Global counters and `_fluxoVisto` change only on full-network calls; subset calls
            // leave them untouched.
            if (soEstes == null)
            {
                SomarMisturadorRedeInteiraD347(misturadorFim);
                SomarMisturadorSaidaD347(misturadorSaida);
                _fluxoRedes++;
                _fluxoElementos += noDoElem.Count;
                _fluxoFinais += finais0;
                _fluxoEntradas += entradas0;
                _fluxoVirtuais += virtuais;
                foreach (long idVisto in noDoElem.Keys)
                    _fluxoVisto.Add(idVisto);
            }

            if (estourou)
            {
                _riEstourouAgora = true;
                if (soEstes == null)
                    _fluxoTeto++;
                return visitados;
            }

            bool[] podados;
            int[] arestaDoNo;
            // `Podar` returns one orientation value per edge and fills `arestaDoNo` with an edge
            // index per node. The loop at the end reads a negative index as no edge and
            // orientation 0 as unoriented.
            int[] orientacao = Artemis.BackEnd.Detalhamento.PodaDeRedeFluxo.Podar(tipo.ToArray(), arestaDe.ToArray(), arestaPara.ToArray(), out podados, out arestaDoNo);
            int[] tiposFinal = tipo.ToArray();

            // With reservoirs present, node types are first tie-broken by reservoir and `Podar` is
            // rerun on the new types. The orientation between reservoirs then replaces both arrays
            // only when it returns non-null.
            if (resNo.Count > 0)
            {
                Func<int, bool> ehReservatorio = (int no) => resNo.Contains(no);
                int desempates;
                int[] tiposDesempatados = Artemis.BackEnd.Detalhamento.RedeFluxoVista.DesempatarPeloReservatorio(tipo.ToArray(), arestaDe.ToArray(), arestaPara.ToArray(), orientacao, ehReservatorio, out desempates);
                if (tiposDesempatados != null)
                    orientacao = Artemis.BackEnd.Detalhamento.PodaDeRedeFluxo.Podar(tiposDesempatados, arestaDe.ToArray(), arestaPara.ToArray(), out podados, out arestaDoNo);

                int[] arestaDoNoEntre;
                int entreReservatorios;
                int[] orientacaoEntre = Artemis.BackEnd.Detalhamento.RedeFluxoVista.OrientarEntreReservatorios(arestaDe.ToArray(), arestaPara.ToArray(), orientacao, tiposDesempatados ?? tipo.ToArray(), ehReservatorio, arestaDoNo, out arestaDoNoEntre, out entreReservatorios);
                if (orientacaoEntre != null)
                {
                    orientacao = orientacaoEntre;
                    arestaDoNo = arestaDoNoEntre;
                    if (soEstes == null)
                        SomarEntreReservatoriosD347(entreReservatorios);
                }

                // The reservoir node count is passed only for full-network calls (0 otherwise).
                // The tie-break count is passed only when a tie-break happened.
                SomarReservatorioD347(reservatorios, soEstes == null ? resNo.Count : 0, tiposDesempatados != null ? desempates : 0);
                if (tiposDesempatados != null)
                    tiposFinal = tiposDesempatados;
            }

            // Ring orientation uses the final types and the per-node pipe weights. It replaces
            // orientation and edge-per-node only on a non-null result.
            if (TUBO_FLUXO_ANEL)
            {
                int[] arestaDoNoAnel;
                int arestasAnel;
                int aneis;
                int[] orientacaoAnel = Artemis.BackEnd.Detalhamento.RedeFluxoVista.OrientarAneis(arestaDe.ToArray(), arestaPara.ToArray(), orientacao, tiposFinal, pesoNo.ToArray(), arestaDoNo, out arestaDoNoAnel, out arestasAnel, out aneis);
                if (orientacaoAnel != null)
                {
                    orientacao = orientacaoAnel;
                    arestaDoNo = arestaDoNoAnel;
                    if (soEstes == null)
                    {
                        _anelAneis += aneis;
                        _anelArestas += arestasAnel;
                    }
                }
            }

            // Only element nodes (type 0) whose assigned edge is oriented get a point. The point
            // is the connector origin at this node's own end of that edge. Example: edge 4 runs
            // from node 3 to node 5; node 3 takes `pontoDe[4]` and node 5 takes `pontoPara[4]`.
            for (int indice = 0; indice < tipo.Count; indice++)
            {
                if (tipo[indice] != 0 || arestaDoNo[indice] < 0)
                    continue;
                int aresta = arestaDoNo[indice];
                if (orientacao[aresta] == 0)
                    continue;
                XYZ montante = arestaDe[aresta] == indice ? pontoDe[aresta] : pontoPara[aresta];
                if (todos != null)
                    todos[elemDoNo[indice]] = montante;
                if (soEstes == null || soEstes.Contains(elemDoNo[indice]))
                    _fluxoMontante[elemDoNo[indice]] = montante;
            }
            return visitados;
        }

        /// <summary>
        /// Loads the flow data first when `_fluxoMontante` is still null. Timestamp ticks convert
        /// to milliseconds by dividing by `Stopwatch.Frequency`; for example, ticks equal to half
        /// the frequency give 500.0 ms.
        /// </summary>
        private string ResumoFluxoRedeTubo()
        {
            if (_fluxoMontante == null)
                CarregarFluxoRedeTubo();
            double ms = _fluxoTicks * 1000.0 / Stopwatch.Frequency;
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Placeholder indexes are not in argument order: {12} is the milliseconds, and {13}
            // and {14} come after it. The argument list follows the index numbers.
            string formato = "  [TUBO-FLUXO] {0} (cfg tubo_fluxo_rede, D-173) | tubos SEM desnivel: {1} pela rede, {2} sem fluxo na rede (p0->p1 de antes) | com desnivel (pelo Z): {3} | {4} rede(s), {5} elemento(s), {6} final(is) (ponta solta/peca/plug), {7} entrada(s) (prumada solta >= {8} m / equipamento), {9} conexao(oes) virtual(is), {10} rede(s) no teto de {11} | micro-desnivel sem inclinacao pela rede {13} (cfg tubo_fluxo_z_inclinacao {14}, LUVA-2410) | {12:0.0} ms";
            LogTubo(string.Format(inv, formato,
                TUBO_FLUXO_REDE ? "LIGADO" : "desligado",
                _fluxoPelaRede,
                _fluxoSemRede,
                _fluxoComZ,
                _fluxoRedes,
                _fluxoElementos,
                _fluxoFinais,
                _fluxoEntradas,
                FLUXO_PRUMADA_MIN_M,
                _fluxoVirtuais,
                _fluxoTeto,
                TUBO_FLUXO_REDE_MAX,
                ms,
                _fluxoZRuido,
                TUBO_FLUXO_Z_INCLINACAO ? "LIGADO" : "desligado"));
            LogTubo(ResumoReservatorioD347());
            // Each extra section is logged inside its own empty catch, so a failure in one leaves
            // the rest of the summary intact.
            try
            {
                LogTubo(ResumoTabelaDoProjeto());
            }
            catch
            {
            }
            try
            {
                LogarVotosDaTabela();
            }
            catch
            {
            }
            try
            {
                LogarMedidaDaTabela();
            }
            catch
            {
            }
            try
            {
                LogarMotorDaTabela();
            }
            catch
            {
            }
            try
            {
                if (TUBO_FLUXO_FONTE_NOTA)
                    LogTubo(ResumoNotaDaFonte());
                LogarIndeterminados();
            }
            catch
            {
            }
            try
            {
                LogTubo(ResumoBordaEmDuvida());
            }
            catch
            {
            }
            try
            {
                LogTubo(ResumoAguaIA());
            }
            catch
            {
            }
            return ResumoFluxoBordaD247(_fluxoPerguntados);
        }

        /// <summary>
        /// Computes one anchor per member from that member's first possibility. The sheet offset
        /// (s, n) is converted to feet by dividing by the factor, rotated by (cosT, sinT) and
        /// subtracted from (u, v). Example: factor 10, s 20, n 0, cosT 1, sinT 0, u 5 gives anchor
        /// u 3. The result is false for a non-positive factor, an empty member, or a zero maximum
        /// height or width. The lists may be partly filled on false.
        /// </summary>
        private bool AncorasClusterTubo(List<PossibilidadeTagTubo>[] U, int k, out List<double> au, out List<double> av, out double hFt, out double wFt)
        {
            au = new List<double>();
            av = new List<double>();
            hFt = 0d;
            wFt = 0d;
            double fator = FatorMmDeFolhaTubo();
            if (fator <= 0d)
                return false;
            for (int membro = 0; membro < k; membro++)
            {
                if (U[membro] == null || U[membro].Count == 0)
                    return false;
                PossibilidadeTagTubo primeira = U[membro][0];
                double sFt = primeira.s / fator;
                double nFt = primeira.n / fator;
                au.Add(primeira.u - (sFt * primeira.cosT - nFt * primeira.sinT));
                av.Add(primeira.v - (sFt * primeira.sinT + nFt * primeira.cosT));
                hFt = Math.Max(hFt, primeira.h);
                wFt = Math.Max(wFt, primeira.w);
            }
            return hFt > 0d && wFt > 0d;
        }

        /// <summary>
        /// Needs at least two members and a known scale. It computes anchors and the largest tag
        /// size the same way as the anchor helper, setting `como` to the reason when it gives up.
        /// `Escolher` also writes `como`.
        /// </summary>
        private int[] TentarMemoriaTubo(List<EscolhaTuboNego> cols, List<int> comp, List<PossibilidadeTagTubo>[] U, Func<int, int, int, int, bool> aresta, int msOrc, out string como)
        {
            int k = comp.Count;
            como = "";
            if (k < 2)
            {
                como = "k<" + 2;
                return null;
            }
            double fator = FatorMmDeFolhaTubo();
            if (fator <= 0d)
            {
                como = "escala desconhecida";
                return null;
            }
            var ancU = new List<double>();
            var ancV = new List<double>();
            double hFt = 0d;
            double wFt = 0d;
            for (int membro = 0; membro < k; membro++)
            {
                if (U[membro] == null || U[membro].Count == 0)
                {
                    como = "membro sem leque";
                    return null;
                }
                PossibilidadeTagTubo primeira = U[membro][0];
                double sFt = primeira.s / fator;
                double nFt = primeira.n / fator;
                ancU.Add(primeira.u - (sFt * primeira.cosT - nFt * primeira.sinT));
                ancV.Add(primeira.v - (sFt * primeira.sinT + nFt * primeira.cosT));
                hFt = Math.Max(hFt, primeira.h);
                wFt = Math.Max(wFt, primeira.w);
            }
            if (hFt <= 0d || wFt <= 0d)
            {
                como = "tamanho da tag desconhecido";
                return null;
            }

            // Targets come from the library patterns for "tubo", using the member anchors, tag
            // size and 1/factor as scale.
            List<Artemis.BackEnd.Detalhamento.AlvoArranjo> alvos = Artemis.BackEnd.Detalhamento.UsoDaMemoria.Alvos(Artemis.BackEnd.Detalhamento.MemoriaDePadroesRevit.BibliotecaParaUso(), "tubo", ancU, ancV, hFt, wFt, 1d / fator, true);

            // Both helpers recompute the full combination cost, so each comparison in `Escolher`
            // calls `CustoDaCombinacaoNegoTubo` four times.
            Func<int[], int[]> chave = (int[] escolha) =>
            {
                int custo1, custo2, custo3, custo4;
                double distancia;
                CustoDaCombinacaoNegoTubo(U, escolha, out custo1, out custo2, out custo3, out custo4, out distancia);
                return new int[] { custo1, custo2, custo3, custo4 };
            };
            Func<int[], double> dist = (int[] escolha) =>
            {
                int custo1, custo2, custo3, custo4;
                double distancia;
                CustoDaCombinacaoNegoTubo(U, escolha, out custo1, out custo2, out custo3, out custo4, out distancia);
                return distancia;
            };

            // Callbacks supplied: option count and position per member, an option is acceptable
            // when its ruler score is 0, a combination is acceptable when its first cost is 0, a
            // comparator over the four costs plus distance, and a scalar cost.
            return Artemis.BackEnd.Detalhamento.UsoDaMemoria.Escolher(alvos, ancU, ancV, hFt,
                (int membro) => U[membro].Count,
                (int membro, int opcao) => U[membro][opcao].u,
                (int membro, int opcao) => U[membro][opcao].v,
                (int membro, int opcao) => NotaComReguaTubo(U[membro][opcao]) == 0,
                aresta,
                (int[] escolha) => chave(escolha)[0] == 0,
                (int[] primeira, int[] segunda) =>
                {
                    int[] custoA = chave(primeira);
                    int[] custoB = chave(segunda);
                    return CmpCustoNegoTubo(0, custoA[0], custoA[1], custoA[2], custoA[3], dist(primeira), 0, custoB[0], custoB[1], custoB[2], custoB[3], dist(segunda));
                },
                (int[] escolha) =>
                {
                    int custo1, custo2, custo3, custo4;
                    double distancia;
                    CustoDaCombinacaoNegoTubo(U, escolha, out custo1, out custo2, out custo3, out custo4, out distancia);
                    return CustoT0Tubo(custo1, custo2, custo3, custo4, distancia);
                },
                msOrc, out como);
        }

        /// <summary>
        /// Projects the vector from (uP, vP) to (hU, hV) onto (pu, pv), flips its sign when
        /// inverted, and subtracts the offset. Example: h (3,4), P (0,0), p (0,1), offset 1 gives
        /// 3; inverted gives -5.
        /// </summary>
        internal static double ErroDaCabecaDoMeioD191Tubo(double hU, double hV, double uP, double vP, double pu, double pv, double offFt, bool invertido)
        {
            double projecao = (hU - uP) * pu + (hV - vP) * pv;
            return (invertido ? -projecao : projecao) - offFt;
        }

        /// <summary>
        /// The minimum starts at `MaxValue` and the maximum at `MinValue` so the first sample
        /// replaces both; worst ids start at -1. The tag-to-plan map is not cleared here, only the
        /// pending list and counters.
        /// </summary>
        private void ZerarD191Tubo()
        {
            _d191Meio = 0;
            _d191Lado = 0;
            _d191LadoAlinhado = 0;
            _d191LadoInvade = 0;
            _d191MeioPiorId = -1L;
            _d191LadoPiorId = -1L;
            _d191LadoPiorMm = 0d;
            _d191LadoRigida = 0;
            ZerarRigidaD343Tubo();
            _d191MeioMaxMm = 0d;
            _d191LadoMinMm = double.MaxValue;
            _d191LadoMaxMm = double.MinValue;
            _d191EixoNaEnvolvente = 0;
            _d191EixoExcessoMaxMm = 0d;
            _d191LadoDesvioMaxMm = 0d;
            _d191LadoAlturaPlanejada = 0;
            _d191LadoMundo = 0;
            _d191MundoSemConta = 0;
            _d191MundoResiduoMax = 0d;
            _d191Pendentes = new List<(Plano, IndependentTag)>();
            ZerarD343Tubo();
            _modeloMeioD372 = false;
        }

        /// <summary>
        /// Maps the tag id to its plan, so a later registration of the same tag overwrites it. It
        /// also appends to the pending list and registers with the D343 state. Null input returns
        /// early, and all exceptions are swallowed.
        /// </summary>
        private void RegistrarTagSemLeaderD191Tubo(Plano p, IndependentTag tag)
        {
            try
            {
                if (p == null || tag == null)
                    return;
                if (_planoSemLeaderD191 == null)
                    _planoSemLeaderD191 = new Dictionary<long, Plano>();
                _planoSemLeaderD191[ElementIdCompat.ValorId(tag.Id)] = p;
                if (_d191Pendentes == null)
                    _d191Pendentes = new List<(Plano, IndependentTag)>();
                _d191Pendentes.Add((p, tag));
                RegistrarTagD343Tubo(p, tag);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Needs a positive tag height (NaN also fails the `!(&gt; 0)` test) and a view aligned
        /// with model axes. It tries the screen box first. Otherwise it uses the rotated variant,
        /// fed with the tag's signed distance from the pipe along the screen perpendicular. The ref
        /// bounds and excess are whatever the helpers set; an exception returns false.
        /// </summary>
        private bool CaixaSemOEixoD191Tubo(Plano p, ref double uMin, ref double vMin, ref double uMax, ref double vMax, out double excessoFt)
        {
            excessoFt = 0d;
            try
            {
                if (p == null || !(p.TagH > 0d))
                    return false;
                if (!VistaNosEixosDoModeloTubo())
                    return false;
                if (Artemis.FrontEnd.Shared.PosicaoTagTubo.CaixaSemOEixoTela(p.DuDir, p.DvDir, p.UPipe, p.VPipe, p.TagH, MmP(0.05), ref uMin, ref vMin, ref uMax, ref vMax, ref excessoFt))
                    return true;
                double perpU, perpV;
                Artemis.FrontEnd.Shared.PosicaoTagTubo.PerpDaTela(p.DuDir, p.DvDir, out perpU, out perpV);
                double afastamento = (p.UTag - p.UPipe) * perpU + (p.VTag - p.VPipe) * perpV;
                return Artemis.FrontEnd.Shared.PosicaoTagTubo.CaixaSemOEixoTelaGirada(p.DuDir, p.DvDir, p.UPipe, p.VPipe, p.TagW, p.TagH, afastamento, MmP(0.05), ref uMin, ref vMin, ref uMax, ref vMax, ref excessoFt);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only tags registered through `RegistrarTagSemLeaderD191Tubo` are found. The rigid D343
        /// box takes precedence, and the box without the axis is the fallback.
        /// </summary>
        private bool CaixaDaTagD191Tubo(ElementId tagId, ref double uMin, ref double vMin, ref double uMax, ref double vMax)
        {
            try
            {
                Plano plano;
                if (tagId == null || _planoSemLeaderD191 == null || !_planoSemLeaderD191.TryGetValue(ElementIdCompat.ValorId(tagId), out plano))
                    return false;
                if (CaixaRigidaDaTagD343Tubo(plano, tagId, ref uMin, ref vMin, ref uMax, ref vMax))
                    return true;
                double excesso;
                return CaixaSemOEixoD191Tubo(plano, ref uMin, ref vMin, ref uMax, ref vMax, out excesso);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The bounds are passed by value, so the caller's box is untouched and only the centre is
        /// written back. Example: u from 2 to 6 gives cU 4.
        /// </summary>
        private bool CentroSemOEixoD191Tubo(Plano p, double uMin, double vMin, double uMax, double vMax, ref double cU, ref double cV, out double excessoFt)
        {
            if (!CaixaSemOEixoD191Tubo(p, ref uMin, ref vMin, ref uMax, ref vMax, out excessoFt))
                return false;
            cU = (uMin + uMax) / 2d;
            cV = (vMin + vMax) / 2d;
            return true;
        }
    }
}
