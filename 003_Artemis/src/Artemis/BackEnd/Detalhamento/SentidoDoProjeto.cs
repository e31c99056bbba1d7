/*
 * Works out the flow direction of each network in a model and gathers the outcome per element into
 * a Tabela. Resolver visits element ids in ascending order and calls RedeFluxoVista.Resolver once
 * per unvisited start element. It merges each network's upstream connectors, outcome labels and
 * counters into the table. A network with no entry can be rescued by the motor through
 * TentarMotorSemEntrada, which restores the Resultado when nothing is elected. Optional voting
 * then adds tube directions, and when Regra.Medida is set, MedirRede collects junction and
 * diameter data per network and FecharMedida closes the statistics and the hash.
 */
namespace Artemis.BackEnd.Detalhamento
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;

    public static class SentidoDoProjeto
    {
        /// <summary>
        /// Cap on the total number of entry lines kept in MedidaDaTabela.Entradas across all
        /// networks. Each call is given the remaining quota, MAX_ENTRADAS minus the lines already
        /// stored.
        /// </summary>
        private const int MAX_ENTRADAS = 300;

        /// <summary>
        /// Exceptions thrown while resolving networks do not leave this method; their message goes
        /// to Tabela.Erro and the partial table is returned. A null model returns at once with Erro
        /// "sem modelo" and no timing. A null rule is replaced by a default Regra, but only after
        /// the Medida check, so a null rule never enables measurement.
        /// </summary>
        public static Tabela Resolver(RedeFluxoVista.Modelo m, RedeFluxoVista.Regra rg)
        {
            Tabela T = new Tabela();
            Stopwatch sw = Stopwatch.StartNew();
            // Every element of a network left without an entry goes here, and the list is later
            // handed to VotarSentido.
            List<long> semEntrada = new List<long>();
            // Ids that received an upstream connector from resolution; voting receives this set
            // next to T.Montante.
            HashSet<long> comMontante = new HashSet<long>();
            // Stays null unless measurement is requested; a null list disables both MedirRede and
            // FecharMedida.
            List<JuntaMedida> juntas = null;
            if (rg != null && rg.Medida)
            {
                juntas = new List<JuntaMedida>();
                T.Medida = new MedidaDaTabela();
            }

            try
            {
                if (m == null)
                {
                    T.Erro = "sem modelo";
                    return T;
                }

                if (rg == null)
                {
                    rg = new RedeFluxoVista.Regra();
                }

                m.Preparar(rg.Borda);
                // Sorting makes the lowest unvisited id the start of each network, so the order of
                // networks and results does not depend on dictionary enumeration order.
                List<long> ids = m.Elems.Keys.ToList();
                ids.Sort();
                HashSet<long> vistos = new HashSet<long>();
                // A Resultado is stored per element only when both Conservacao and ConferenciaV2
                // are on, because each network's Resultado is kept once for every element it
                // crossed.
                bool guardarRede = rg.Conservacao && rg.ConferenciaV2;
                if (rg.Conservacao && (rg.FonteNota || rg.BordaAnda || rg.ConferenciaV2))
                {
                    T.Modelo = m;
                }

                foreach (long id in ids)
                {
                    if (vistos.Contains(id))
                    {
                        continue;
                    }

                    RedeFluxoVista.Elem el = m.Elems[id];
                    // Elements with a nonzero role never start a network, but they are still
                    // recorded if another network crosses them.
                    if (m.PapelDe(el) != 0)
                    {
                        vistos.Add(id);
                        continue;
                    }

                    RedeFluxoVista.Resultado R = RedeFluxoVista.Resolver(m, id, rg);
                    // A start element that crossed nothing is marked visited on its own and
                    // counted in no network.
                    if (R.Atravessados.Count == 0)
                    {
                        vistos.Add(id);
                        continue;
                    }

                    // Marking every crossed element as visited keeps the outer loop from resolving
                    // the same network again from another of its members.
                    foreach (long q in R.Atravessados)
                    {
                        vistos.Add(q);
                        T.Classe[q] = m.Elems[q].Classe;
                        if (guardarRede)
                        {
                            T.RedeDoElem[q] = R;
                        }
                    }

                    T.Redes++;
                    T.Atravessados += R.Atravessados.Count;
                    T.Tubos += R.Atravessados.Count(k => m.Elems[k].Tubo);
                    // A network that hit the element cap labels all its members "teto", sets Erro
                    // and stops the loop, so later networks stay unresolved. The Erro also blocks
                    // voting below.
                    if (R.Teto)
                    {
                        T.RedesTeto++;
                        foreach (long s in R.Atravessados)
                        {
                            T.Desfecho[s] = "teto";
                        }

                        T.Erro = "teto de " + rg.Teto.ToString() + " elementos numa rede";
                        break;
                    }

                    bool motorSemEntrada = false;
                    // A network with no entry is handed to the motor only under Conservacao with
                    // ClasseFirme. If the motor elects anything, the network is counted as having
                    // an entry.
                    if (R.Entradas == 0 && rg.Conservacao && rg.ClasseFirme)
                    {
                        motorSemEntrada = TentarMotorSemEntrada(T, m, R, rg);
                    }

                    // Networks with no entry and no successful rescue label every member "rede sem
                    // entrada" and are still measured, with comEntrada false.
                    if (R.Entradas == 0 && !motorSemEntrada)
                    {
                        T.RedesSemEntrada++;
                        foreach (long t in R.Atravessados)
                        {
                            T.Desfecho[t] = "rede sem entrada";
                            semEntrada.Add(t);
                        }

                        if (juntas != null)
                        {
                            MedirRede(T, m, R, id, juntas, false);
                        }
                    }
                    else
                    {
                        T.RedesComEntrada++;
                        // The motor runs here only when it did not already run in the rescue
                        // attempt, so each network goes through it at most once.
                        if (rg.Conservacao && !motorSemEntrada)
                        {
                            AplicarMotorNaRede(T, m, R, rg);
                        }

                        // TryGetValue leaves passada at 0 when the element has no Passada entry,
                        // and that falls to the default label "poda". For example, Passada 4 gives
                        // "anel (1 entrada -> saida)" and Passada 8 gives "motor".
                        foreach (KeyValuePair<long, RedeFluxoVista.Con> mt in R.Montante)
                        {
                            T.Montante[mt.Key] = mt.Value;
                            comMontante.Add(mt.Key);
                            int passada;
                            R.Passada.TryGetValue(mt.Key, out passada);
                            string desfecho;
                            switch (passada)
                            {
                                case 9:
                                    desfecho = "motor (estimado)";
                                    break;
                                case 8:
                                    desfecho = "motor";
                                    break;
                                case 5:
                                    desfecho = "por sistema";
                                    break;
                                case 4:
                                    desfecho = "anel (1 entrada -> saida)";
                                    break;
                                case 3:
                                    desfecho = "entre reservatorios";
                                    break;
                                case 2:
                                    desfecho = "desempate";
                                    break;
                                default:
                                    desfecho = "poda";
                                    break;
                            }

                            T.Desfecho[mt.Key] = desfecho;
                            // Only tube elements with an upstream connector add to
                            // TubosComSentido; other elements get a label but are not counted.
                            if (m.Elems[mt.Key].Tubo)
                            {
                                T.TubosComSentido++;
                            }
                        }

                        // Motivo is written after the Passada labels, so its text replaces them
                        // for the same element.
                        foreach (KeyValuePair<long, string> mo in R.Motivo)
                        {
                            T.Desfecho[mo.Key] = mo.Value;
                        }

                        if (juntas != null)
                        {
                            MedirRede(T, m, R, id, juntas, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The message is stored and the network loop ends; counters and labels gathered so
                // far stay in the table.
                T.Erro = ex.Message;
            }

            // Voting runs only when it is enabled and nothing failed above. A voting exception
            // goes to ErroVotos and leaves Erro untouched.
            if (rg.Votos && T.Erro == null)
            {
                try
                {
                    // Each vote replaces the element's label with the vote sum. Only votes whose
                    // LadoAntes is negative add to TubosComSentido.
                    foreach (RedeFluxoVista.VotoTubo vo in RedeFluxoVista.VotarSentido(m, rg, T.Montante, comMontante, semEntrada, T.VotosAbaixo))
                    {
                        T.Votos.Add(vo);
                        T.Desfecho[vo.Id] = "votos (" + vo.Soma.ToString() + ")";
                        if (vo.LadoAntes < 0)
                        {
                            T.TubosComSentido++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    T.ErroVotos = ex.Message;
                }
            }

            // Measurement is closed even when Erro was set, so the statistics then cover only the
            // networks processed before the failure.
            if (juntas != null)
            {
                FecharMedida(T, m, juntas);
            }

            // The elapsed time covers resolution, voting and closing the measurement, but not an
            // early return for a null model.
            T.MsConta = sw.Elapsed.TotalMilliseconds;
            return T;
        }

        /// <summary>
        /// Snapshots the direction array and shallow copies of Montante, Passada and Motivo, runs
        /// the motor, and judges success only by T.MotorEleitas growing. On failure just the
        /// Resultado is restored; counters and lines that AplicarMotorNaRede already added to T
        /// stay in place.
        /// </summary>
        private static bool TentarMotorSemEntrada(Tabela T, RedeFluxoVista.Modelo m, RedeFluxoVista.Resultado R, RedeFluxoVista.Regra rg)
        {
            int[] sentidoAntes = (int[])R.SentidoFinal.Clone();
            Dictionary<long, RedeFluxoVista.Con> montanteAntes = new Dictionary<long, RedeFluxoVista.Con>(R.Montante);
            Dictionary<long, int> passadaAntes = new Dictionary<long, int>(R.Passada);
            Dictionary<long, string> motivoAntes = new Dictionary<long, string>(R.Motivo);
            int eleitasAntes = T.MotorEleitas;
            AplicarMotorNaRede(T, m, R, rg);
            if (T.MotorEleitas > eleitasAntes)
            {
                return true;
            }

            R.SentidoFinal = sentidoAntes;
            R.Montante = montanteAntes;
            R.Passada = passadaAntes;
            R.Motivo = motivoAntes;
            return false;
        }

        /// <summary>
        /// When ClasseNota is on, the class of an element comes from the map built by
        /// ClasseDaAguaPorNota.ClassesDaRede. Elements missing from that map, or a null element,
        /// fall back to MotorDeEspera.ClasseMotor. A summary with no water tubes adds nothing to
        /// the table, not even to RedesNoMotor.
        /// </summary>
        private static void AplicarMotorNaRede(Tabela T, RedeFluxoVista.Modelo m, RedeFluxoVista.Resultado R, RedeFluxoVista.Regra rg)
        {
            try
            {
                Dictionary<long, int> nota = rg.ClasseNota ? ClasseDaAguaPorNota.ClassesDaRede(m, R) : null;
                Func<RedeFluxoVista.Elem, int> classe = e =>
                {
                    int c;
                    return nota == null || e == null || !nota.TryGetValue(e.Id, out c) ? MotorDeEspera.ClasseMotor(e) : c;
                };
                MotorDeEspera.ResumoRede resumo = MotorDeEspera.AplicarNaRede(m, R, rg, classe, null);
                if (resumo.TubosDeAgua == 0)
                {
                    return;
                }

                T.RedesNoMotor++;
                T.MotorPreenchidos += resumo.Preenchidos;
                T.MotorCedidos += resumo.Cedidos;
                T.MotorConflitos += resumo.Conflitos;
                T.MotorAcusados += resumo.Acusados;
                T.MotorBlocos += resumo.Blocos;
                T.MotorMalhas += resumo.Malhas;
                T.MotorMistos += resumo.Mistos;
                T.MotorEleitas += resumo.Eleitas;
                T.MotorDisputas.AddRange(resumo.Disputas);
                // LinhasMotor is capped at 120 across all networks. For example, with 118 lines
                // stored and 5 new ones, 2 are added and 3 are counted as omitted.
                foreach (string linha in resumo.Linhas)
                {
                    if (T.LinhasMotor.Count < 120)
                    {
                        T.LinhasMotor.Add(linha);
                    }
                    else
                    {
                        T.LinhasMotorOmitidas++;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the first motor failure is kept, with its exception type; later networks
                // are still resolved.
                if (T.ErroMotor == null)
                {
                    T.ErroMotor = ex.GetType().Name + ": " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Builds per-node adjacency from R and records junction edges into juntas, plus, for
        /// networks with an entry, grades, entry lines and diameter pairs in T.Medida. Exceptions
        /// are caught and only the first one is kept in ErroMedida. The elapsed time is added to
        /// Medida.Ms even on failure, while the network counters grow only on success.
        /// </summary>
        private static void MedirRede(
            Tabela T,
            RedeFluxoVista.Modelo m,
            RedeFluxoVista.Resultado R,
            long rede,
            List<JuntaMedida> juntas,
            bool comEntrada)
        {
            Stopwatch sw = Stopwatch.StartNew();

            try
            {
                MedidaDaTabela M = T.Medida;
                if (comEntrada)
                {
                    // Grades come from GrausDaRede: value[0] becomes the grade and value[1] the
                    // rule line. FecharMedida later fills grades for elements left without one.
                    foreach (System.Collections.Generic.KeyValuePair<long, string[]> gl in RedeFluxoVista.GrausDaRede(m, R))
                    {
                        T.Grau[gl.Key] = gl.Value[0];
                        T.RegraLinha[gl.Key] = gl.Value[1];
                    }
                    // The quota passed is what remains of MAX_ENTRADAS; lines beyond it are
                    // counted through EntradasOmitidas.
                    M.Entradas.AddRange(RedeFluxoVista.LinhasDeEntrada(m, R, rede, MAX_ENTRADAS - M.Entradas.Count, ref M.EntradasOmitidas));
                }

                // Nodes are numbered 0..Tipo.Length-1, and edge r joins nodes A[r] and B[r].
                int noCount = R.Tipo.Length;
                int[] sentido = R.SentidoFinal;
                System.Collections.Generic.List<int>[] arestas = new System.Collections.Generic.List<int>[noCount];
                System.Collections.Generic.List<int>[] saem = new System.Collections.Generic.List<int>[noCount];
                System.Collections.Generic.List<int>[] chegam = new System.Collections.Generic.List<int>[noCount];
                for (int q = 0; q < noCount; q++) { arestas[q] = new System.Collections.Generic.List<int>(); saem[q] = new System.Collections.Generic.List<int>(); chegam[q] = new System.Collections.Generic.List<int>(); }
                for (int r = 0; r < R.A.Length; r++)
                {
                    arestas[R.A[r]].Add(r);
                    // A self-loop edge is listed only once at its node.
                    if (R.B[r] != R.A[r]) { arestas[R.B[r]].Add(r); }
                    // A positive direction means A to B, a negative one B to A, and zero leaves
                    // the edge out of saem and chegam. For example, edge 3 with A=2, B=5 and
                    // direction -1 adds 2 to saem[5] and 5 to chegam[2].
                    int s = sentido[r];
                    if (s != 0)
                    {
                        int daF = s > 0 ? R.A[r] : R.B[r];
                        int paraF = s > 0 ? R.B[r] : R.A[r];
                        saem[daF].Add(paraF);
                        chegam[paraF].Add(daF);
                    }
                }

                Func<int, RedeFluxoVista.Elem> EntradaMeio = v => m.Elems[R.ElemDoNo[v]];
                for (int v = 0; v < noCount; v++)
                {
                    // Junctions are Tipo 0 non-tube nodes of a table class with at least two
                    // incident edges; any other node is skipped.
                    if (R.Tipo[v] != 0 || EntradaMeio(v).Tubo || !ClasseDaTabela(EntradaMeio(v).Classe) || arestas[v].Count < 2)
                    {
                        continue;
                    }

                    JuntaMedida jm = new JuntaMedida { Id = EntradaMeio(v).Id };
                    foreach (int r in arestas[v])
                    {
                        int outro = R.A[r] == v ? R.B[r] : R.A[r];
                        // Non-tube neighbours are settled now. They count as unknown in a network
                        // without an entry, on an undirected edge, or when the neighbour has
                        // nonzero Tipo and Natureza 1 or 16; otherwise the edge direction decides
                        // between Sai and Chega.
                        if (R.Tipo[outro] != 0 || !EntradaMeio(outro).Tubo)
                        {
                            if (!comEntrada || (R.Tipo[outro] != 0 && (R.Natureza[outro] == 1 || R.Natureza[outro] == 16)) || sentido[r] == 0)
                            {
                                jm.Desconhecidas++;
                            }
                            else if ((sentido[r] > 0 ? R.A[r] : R.B[r]) == v)
                            {
                                jm.Sai++;
                            }
                            else
                            {
                                jm.Chega++;
                            }

                            continue;
                        }

                        RedeFluxoVista.Elem tb = EntradaMeio(outro);
                        // A tube neighbour is kept as the position, in the tube's Cons, of its
                        // connector at this edge, so AplicarConserva can compare it later with the
                        // tube's final upstream side. A connector not found in Cons counts as
                        // unknown.
                        int chave = R.A[r] == outro ? R.ConA[r] : R.ConB[r];
                        int cons = tb.Cons.IndexOf(chave);
                        if (cons < 0)
                        {
                            jm.Desconhecidas++;
                            continue;
                        }

                        jm.Tubos.Add(new System.Collections.Generic.KeyValuePair<long, int>(tb.Id, cons));
                    }

                    juntas.Add(jm);
                }

                for (int v = 0; v < noCount; v++)
                {
                    if (R.Tipo[v] != 0)
                    {
                        continue;
                    }

                    RedeFluxoVista.Elem ve = EntradaMeio(v);
                    // The diameter walk only starts from Tipo 0 tubes of a table class with a
                    // positive diameter, and only in networks with an entry.
                    if (!comEntrada || !ve.Tubo || ve.DiamMm <= 0 || !ClasseDaTabela(ve.Classe))
                    {
                        continue;
                    }

                    System.Collections.Generic.Stack<System.Collections.Generic.KeyValuePair<int, int>> pilha = new System.Collections.Generic.Stack<System.Collections.Generic.KeyValuePair<int, int>>();
                    foreach (int r in saem[v])
                    {
                        pilha.Push(new System.Collections.Generic.KeyValuePair<int, int>(r, 0));
                    }

                    // Depth-first search downstream without a visited set. Nodes with nonzero Tipo
                    // end a branch; each tube reached ends its branch and, if its diameter is
                    // positive, forms a pair with the start tube.
                    while (pilha.Count > 0)
                    {
                        System.Collections.Generic.KeyValuePair<int, int> it = pilha.Pop();
                        int u = it.Key;
                        if (R.Tipo[u] != 0)
                        {
                            continue;
                        }

                        RedeFluxoVista.Elem vz = EntradaMeio(u);
                        if (vz.Tubo)
                        {
                            if (vz.DiamMm <= 0)
                            {
                                continue;
                            }

                            M.DiamPares++;
                            // The diameter must exceed the start by more than 1 to count as
                            // growth. For example, 100 to 110 counts, but 100 to 101 does not.
                            // Only the first 20 such pairs are listed.
                            if (vz.DiamMm > ve.DiamMm + 1)
                            {
                                M.DiamCresce++;
                                if (M.IdsDiam.Count < 20)
                                {
                                    M.IdsDiam.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}({1:0})->{2}({3:0})", ve.Id, ve.DiamMm, vz.Id, vz.DiamMm));
                                }
                            }

                            continue;
                        }
                        else if (it.Value < 8 && chegam[u].Count == 1)
                        {
                            foreach (int r in saem[u])
                            {
                                pilha.Push(new System.Collections.Generic.KeyValuePair<int, int>(r, it.Value + 1));
                            }
                        }
                    }
                }

                if (comEntrada)
                {
                    M.RedesMedidasComEntrada++;
                }
                else
                {
                    M.RedesMedidasSemEntrada++;
                }
            }
            catch (Exception ex)
            {
                if (T.ErroMedida == null)
                {
                    T.ErroMedida = ex.GetType().Name + ": " + ex.Message;
                }
            }

            if (T.Medida != null)
            {
                T.Medida.Ms += sw.Elapsed.TotalMilliseconds;
            }
        }

        /// <summary>
        /// Resolves each junction's tube edges against lado, which maps a tube id to the position
        /// of its upstream connector in Cons. A match with the connector stored at the junction
        /// counts as Sai, any other side as Chega, and a missing tube as unknown. Every junction
        /// adds to NosAgua; only those with no unknown edge add to NosCompletos.
        /// </summary>
        public static void AplicarConserva(System.Collections.Generic.IEnumerable<JuntaMedida> juntas, System.Collections.Generic.IDictionary<long, int> lado, MedidaDaTabela M)
        {
            foreach (JuntaMedida jm in juntas)
            {
                int sai = jm.Sai;
                int chega = jm.Chega;
                int desc = jm.Desconhecidas;
                foreach (System.Collections.Generic.KeyValuePair<long, int> tb in jm.Tubos)
                {
                    int ladoTb;
                    if (!lado.TryGetValue(tb.Key, out ladoTb))
                    {
                        desc++;
                    }
                    else if (ladoTb == tb.Value)
                    {
                        sai++;
                    }
                    else
                    {
                        chega++;
                    }
                }

                M.NosAgua++;
                if (desc > 0)
                {
                    // junta aberta pelas desconhecidas: nada a afirmar aqui
                    continue;
                }

                M.NosCompletos++;
                // A complete junction with sai 3 and chega 0 counts under TodasSaem. One with sai
                // 1 and chega 0 counts in neither this nor TodasEntram. Id lists keep only the
                // first 20.
                if (sai >= 2 && chega == 0)
                {
                    M.TodasSaem++;
                    if (M.IdsTodasSaem.Count < 20)
                    {
                        M.IdsTodasSaem.Add(jm.Id);
                    }
                }
                else if (chega >= 2 && sai == 0)
                {
                    M.TodasEntram++;
                    if (M.IdsTodasEntram.Count < 20)
                    {
                        M.IdsTodasEntram.Add(jm.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Serializes every labelled element in ascending id order as "id:elem,chave:label;",
        /// leaving the middle part empty without an upstream connector. For example,
        /// "7:12,3:motor;" or "7::poda;". Returns the first 12 hex digits, in lowercase, of the
        /// SHA-256 of the UTF-8 text, so equal tables give equal hashes whatever the dictionary
        /// order.
        /// </summary>
        public static string HashDaTabela(Tabela T)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            System.Collections.Generic.List<long> ids = new System.Collections.Generic.List<long>(T.Desfecho.Keys);
            ids.Sort();
            foreach (long id in ids)
            {
                sb.Append(id.ToString(CultureInfo.InvariantCulture)).Append(':');
                RedeFluxoVista.Con montante;
                if (T.Montante.TryGetValue(id, out montante))
                {
                    sb.Append(montante.Elem.ToString(CultureInfo.InvariantCulture)).Append(',')
                        .Append(montante.Chave.ToString(CultureInfo.InvariantCulture));
                }

                sb.Append(':').Append(T.Desfecho[id]).Append(';');
            }

            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(sb.ToString()))).Replace("-", string.Empty).Substring(0, 12).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Runs once after all networks and voting. The steps are ordered: vote grades are written
        /// first, then labels fill grades that are still missing, and the hash comes last so it
        /// reflects the final labels. Any failure keeps only the first ErroMedida and leaves Hash
        /// unset.
        /// </summary>
        private static void FecharMedida(Tabela T, RedeFluxoVista.Modelo m, List<JuntaMedida> juntas)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                MedidaDaTabela M = T.Medida;
                foreach (RedeFluxoVista.VotoTubo vo in T.Votos)
                {
                    // Vote grades replace any grade that GrausDaRede gave the same tube.
                    T.Grau[vo.Id] = "V";
                    T.RegraLinha[vo.Id] = "votos;soma=" + vo.Soma.ToString() + ";contra=" + vo.Contra.ToString() + ";" + vo.Criterios;
                }

                foreach (System.Collections.Generic.KeyValuePair<long, string> kvl in T.Desfecho)
                {
                    // Every labelled element without a grade gets "I", with its label as the rule
                    // line.
                    if (!T.Grau.ContainsKey(kvl.Key))
                    {
                        T.Grau[kvl.Key] = "I";
                        T.RegraLinha[kvl.Key] = kvl.Value;
                    }
                }

                System.Collections.Generic.Dictionary<long, int> ladoDaTabela;
                ladoDaTabela = new System.Collections.Generic.Dictionary<long, int>();
                foreach (System.Collections.Generic.KeyValuePair<long, RedeFluxoVista.Con> mt in T.Montante)
                {
                    RedeFluxoVista.Elem tb;
                    if (!m.Elems.TryGetValue(mt.Key, out tb) || !tb.Tubo)
                    {
                        continue;
                    }

                    // The side of a tube is the position of its upstream connector in Cons. A tube
                    // whose connector is not found gets no entry, and its junctions then count it
                    // as unknown.
                    int i = tb.Cons.IndexOf(mt.Value);
                    if (i >= 0)
                    {
                        ladoDaTabela[mt.Key] = i;
                    }
                }

                AplicarConserva(juntas, ladoDaTabela, M);
                foreach (System.Collections.Generic.KeyValuePair<long, RedeFluxoVista.Con> mt in T.Montante)
                {
                    RedeFluxoVista.Elem tb;
                    if (!m.Elems.TryGetValue(mt.Key, out tb) || !tb.Tubo || tb.Cons.Count != 2 || !ClasseDaTabela(tb.Classe))
                    {
                        continue;
                    }

                    RedeFluxoVista.Con p0 = tb.Cons[0];
                    RedeFluxoVista.Con p1 = tb.Cons[1];
                    // Dot product of the vector from connector 0 to connector 1 with the tube's
                    // read direction. For example, p0 (0,0,0), p1 (1,0,0) and direction (1,0,0)
                    // give d=1, so p0 is expected upstream. A near-zero value carries no direction
                    // and is skipped.
                    double d = (p1.X - p0.X) * tb.DxLido + (p1.Y - p0.Y) * tb.DyLido + (p1.Z - p0.Z) * tb.DzLido;
                    if (Math.Abs(d) < 1e-12)
                    {
                        continue;
                    }

                    RedeFluxoVista.Con esperado = d > 0 ? p0 : p1;
                    M.P0Sabe++;
                    // The match is by reference, so a different Con with the same data does not
                    // count.
                    if (ReferenceEquals(mt.Value, esperado))
                    {
                        M.P0Acerta++;
                    }
                }

                foreach (RedeFluxoVista.Elem tb in m.Elems.Values)
                {
                    if (!tb.Bomba)
                    {
                        continue;
                    }

                    M.Bombas++;
                    // Each pump connector is counted once: unread first, then Fluxo 2 as out,
                    // Fluxo 1 as in, and any other value as having no flow.
                    foreach (RedeFluxoVista.Con cn in tb.Cons)
                    {
                        if (!cn.FluxoLido) { M.BombaConNaoLido++; }
                        else if (cn.Fluxo == 2) { M.BombaConOut++; }
                        else if (cn.Fluxo == 1) { M.BombaConIn++; }
                        else { M.BombaConSem++; }
                    }
                }

                // Grades are tallied only for tubes of a table class; PorGrau sorts them by
                // ordinal key.
                foreach (System.Collections.Generic.KeyValuePair<long, string> gl in T.Grau)
                {
                    RedeFluxoVista.Elem tb;
                    if (!m.Elems.TryGetValue(gl.Key, out tb) || !tb.Tubo || !ClasseDaTabela(tb.Classe))
                    {
                        continue;
                    }

                    int atual;
                    M.PorGrau.TryGetValue(gl.Value, out atual);
                    M.PorGrau[gl.Value] = atual + 1;
                }

                T.Hash = HashDaTabela(T);
            }
            catch (Exception ex)
            {
                if (T.ErroMedida == null)
                {
                    T.ErroMedida = ex.GetType().Name + ": " + ex.Message;
                }
            }

            if (T.Medida != null)
            {
                T.Medida.Ms += sw.Elapsed.TotalMilliseconds;
            }
        }

        /// <summary>
        /// True only for classes 1, 2 and 4. This filter decides which junctions, diameter pairs,
        /// P0 checks and grade tallies enter the measurement.
        /// </summary>
        public static bool ClasseDaTabela(int classe)
        {
            return classe == 1 || classe == 2 || classe == 4;
        }

        /// <summary>
        /// Result of Resolver; every per-element dictionary is keyed by element id.
        /// </summary>
        public sealed class Tabela
        {
            /// <summary>
            /// Upstream connector of each element whose direction was resolved; every key here also
            /// receives a label in Desfecho.
            /// </summary>
            public System.Collections.Generic.Dictionary<long, RedeFluxoVista.Con> Montante = new System.Collections.Generic.Dictionary<long, RedeFluxoVista.Con>();
            public System.Collections.Generic.Dictionary<long, string> Desfecho = new System.Collections.Generic.Dictionary<long, string>();
            public System.Collections.Generic.Dictionary<long, int> Classe = new System.Collections.Generic.Dictionary<long, int>();
            public int Redes;
            public int RedesComEntrada;
            public int RedesSemEntrada;
            public int RedesTeto;
            public int Atravessados;
            public int Tubos;
            public int TubosComSentido;
            public System.Collections.Generic.List<RedeFluxoVista.VotoTubo> Votos = new System.Collections.Generic.List<RedeFluxoVista.VotoTubo>();
            public System.Collections.Generic.List<string> VotosAbaixo = new System.Collections.Generic.List<string>();
            public string ErroVotos;
            public bool VotosNoDiario;
            public double MsConta;
            public string Erro;
            /// <summary>
            /// Grau and RegraLinha are filled only when measurement is on.
            /// </summary>
            public System.Collections.Generic.Dictionary<long, string> Grau = new System.Collections.Generic.Dictionary<long, string>();
            public System.Collections.Generic.Dictionary<long, string> RegraLinha = new System.Collections.Generic.Dictionary<long, string>();
            /// <summary>
            /// Capped at 120 lines in total, with the excess counted in LinhasMotorOmitidas.
            /// </summary>
            public System.Collections.Generic.List<string> LinhasMotor = new System.Collections.Generic.List<string>();
            public int LinhasMotorOmitidas;
            public string ErroMotor;
            public bool MotorNoDiario;
            public int MotorEleitas;
            public int RedesNoMotor;
            public int MotorPreenchidos;
            public int MotorCedidos;
            public int MotorConflitos;
            public int MotorAcusados;
            public int MotorBlocos;
            public int MotorMalhas;
            public int MotorMistos;
            /// <summary>
            /// Filled only under Conservacao with ConferenciaV2; all elements of one network share
            /// the same Resultado.
            /// </summary>
            public System.Collections.Generic.Dictionary<long, RedeFluxoVista.Resultado> RedeDoElem = new System.Collections.Generic.Dictionary<long, RedeFluxoVista.Resultado>();
            public System.Collections.Generic.List<long> MotorDisputas = new System.Collections.Generic.List<long>();
            /// <summary>
            /// Set only under Conservacao together with FonteNota, BordaAnda or ConferenciaV2.
            /// </summary>
            public RedeFluxoVista.Modelo Modelo;
            public MedidaDaTabela Medida;
            public string Hash;
            public string ErroMedida;
            public bool MedidaNoDiario;
        }

        /// <summary>
        /// Counters added up by MedirRede, AplicarConserva and FecharMedida. The id lists keep at
        /// most 20 items, Entradas at most MAX_ENTRADAS, and Ms sums the time of every measuring
        /// call.
        /// </summary>
        public sealed class MedidaDaTabela
        {
            public int NosAgua;
            public int NosCompletos;
            public int TodasSaem;
            public int TodasEntram;
            public int RedesMedidasComEntrada;
            public int RedesMedidasSemEntrada;
            public int P0Sabe;
            public int P0Acerta;
            public int DiamPares;
            public int DiamCresce;
            public int Bombas;
            public int BombaConOut;
            public int BombaConIn;
            public int BombaConSem;
            public int BombaConNaoLido;
            public int EntradasOmitidas;
            public System.Collections.Generic.List<long> IdsTodasSaem = new System.Collections.Generic.List<long>();
            public System.Collections.Generic.List<long> IdsTodasEntram = new System.Collections.Generic.List<long>();
            public System.Collections.Generic.List<string> IdsDiam = new System.Collections.Generic.List<string>();
            public System.Collections.Generic.List<string> Entradas = new System.Collections.Generic.List<string>();
            public System.Collections.Generic.SortedDictionary<string, int> PorGrau = new System.Collections.Generic.SortedDictionary<string, int>(StringComparer.Ordinal);
            public double Ms;
        }

        /// <summary>
        /// A water junction as MedirRede records it: Sai, Chega and Desconhecidas hold the edges
        /// settled by non-tube neighbours. Tubos pairs a tube id with the position of its connector
        /// at the junction, and AplicarConserva resolves those edges later without changing these
        /// fields.
        /// </summary>
        public sealed class JuntaMedida
        {
            public long Id;
            public int Sai;
            public int Chega;
            public int Desconhecidas;
            public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<long, int>> Tubos = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<long, int>>();
        }

        public sealed class Pedido
        {
            public System.Threading.Tasks.Task<Tabela> Tarefa;
            public int Elementos;
            public double MsLeitura;
            public bool Paralelo;
            public int Usos;
            public string ErroLeitura;
            public string Carimbo;
        }
    }
}
