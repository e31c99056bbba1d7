using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>Passagem com ligacao do que esta fora da vista, medida sobre a
    /// rede: a cadeia de elementos anda por baixo da vista e, onde ramifica,
    /// termina sem ligar nada.</summary>
    public static class PassagemForaDaVista
    {
        /// <summary>Nenhum tubo visivel bate nessa borda.</summary>
        public const int NAO_VISIVEL = -1;
        /// <summary>Existe o tubo visivel mas ele nao desenha borda neste vao: a
        /// cadeia nao segue por ele.</summary>
        public const int VISIVEL_SEM_BORDA = -2;

        public sealed class Par
        {
            public RedeFluxoVista.Con Borda;
            /// <summary>O tubo visivel do outro lado.</summary>
            public long Elem;
            public int Chave;
            /// <summary>Indices atravessados no caminho.</summary>
            public int Andados;
        }

        /// <summary>Pares por cadeia de elementos.
        /// <paramref name="vizinhos"/> e a fisica da rede;
        /// <paramref name="atravessa"/> diz quais elementos a cadeia pode passar por baixo;
        /// <paramref name="bordaVisivel"/> devolve a chave do tubo visivel que passa nesse
        /// elemento, <see cref="NAO_VISIVEL"/> ou <see cref="VISIVEL_SEM_BORDA"/>.
        /// Nao decide entre tubos - a medida fica nos dois.</summary>
        public static List<Par> Pares(RedeFluxoVista.Resultado R, Func<long, IList<long>> vizinhos,
            Func<long, bool> atravessa, Func<long, long, int> bordaVisivel, int teto, out int andados)
        {
            return ParesComParadas(R, vizinhos, atravessa, bordaVisivel, teto, out andados, null);
        }

        /// <summary>Por que cada borda nao pareou; so se <c>paradas</c> vier preenchido.</summary>
        public sealed class Parada
        {
            public RedeFluxoVista.Con Borda;
            public string Motivo;
            /// <summary>Ultimo elemento: o vizinho do sinal ou onde a cadeia parou.</summary>
            public long Elem;
            public int Andados;
        }

        /// <summary>O que a cadeia encontrou ate terminar.</summary>
        public sealed class ContagemFora
        {
            public int Consumos;
            public int Fontes;
            public int Retornos;
            public int Desconhecidos;
            public int Andados;
            public long Parou;
            public string Motivo = "fim da cadeia";
        }

        /// <summary><see cref="Pares"/>, mais por que cada borda nao pareou, se
        /// <paramref name="paradas"/> vier preenchido.</summary>
        public static List<Par> ParesComParadas(RedeFluxoVista.Resultado R, Func<long, IList<long>> vizinhos,
            Func<long, bool> atravessa, Func<long, long, int> bordaVisivel, int teto, out int andados,
            List<Parada> paradas)
        {
            andados = 0;
            var pares = new List<Par>();
            if (R == null || R.BordasEmDuvida == null || R.BordasEmDuvida.Count < 2
                || vizinhos == null || atravessa == null || bordaVisivel == null) return pares;
            // Memo dos vizinhos: varios inicios e rodadas visitam os mesmos nos.
            var memoViz = new Dictionary<long, System.Collections.Generic.IList<long>>();
            Func<long, System.Collections.Generic.IList<long>> vizinhosM = k =>
            {
                System.Collections.Generic.IList<long> v;
                if (!memoViz.TryGetValue(k, out v))
                    memoViz[k] = v = vizinhos(k) ?? new long[0];
                return v;
            };
            var feitas = new HashSet<string>();
            // Determinismo: ordena as bordas por elemento e chave.
            foreach (var b in R.BordasEmDuvida.Distinct().OrderBy(x => x.Elem).ThenBy(x => x.Chave))
            {
                // Once an edge has been paired, both of its keys are added to this set, so the
                // partner edge is skipped here instead of being paired a second time.
                if (feitas.Contains(b.Elem + "|" + b.Chave)) continue;
                long[] fora;
                // Only an edge with exactly one outside element can start a chain. None means
                // nothing to walk, and more than one means the net branches at the edge, so no
                // pair is tried.
                if (!R.ForaDaBorda.TryGetValue(b, out fora) || fora == null || fora.Length != 1)
                {
                    if (paradas != null)
                        paradas.Add(new Parada { Borda = b,
                            Motivo = fora == null || fora.Length == 0 ? "sem elemento de fora"
                                : "sai por " + fora.Length + " elementos (ramifica)",
                            Elem = fora != null && fora.Length != 0 ? fora[0] : 0 });
                    continue;
                }
                // BFS sobre os nos: so anda pelo que pode ser atravessado; o primeiro
                // vizinho por onde um tubo visivel passa com borda e o par.
                var cad = new HashSet<long>(); cad.Add(b.Elem);
                var fila = new Queue<long>();
                // The first outside element is not queued if it is already among the traversed
                // ones, so the chain never starts beneath the view.
                if (!R.Atravessados.Contains(fora[0]) && cad.Add(fora[0])) fila.Enqueue(fora[0]);
                Par par = null;
                int ai = 0;
                string porque = null;
                long ondeParou = 0, ultimoVisitado = 0;
                while (fila.Count > 0 && par == null)
                {
                    // The cap is checked against the visited set, not against dequeues. This stops
                    // a wide search even when the queue still holds nodes.
                    if (cad.Count > teto)
                    {
                        porque = "teto de " + teto;
                        ondeParou = ultimoVisitado;
                        break;
                    }
                    long k = fila.Dequeue();
                    ultimoVisitado = k;
                    andados++; ai++;
                    // A node that cannot be crossed ends only that branch. Other queued nodes
                    // still run, and the last reason found is the one reported.
                    if (!atravessa(k))
                    {
                        porque = "nao atravessa (peca, equipamento, misturador, ou elemento nao lido)";
                        ondeParou = k;
                        continue;
                    }
                    var vizK = vizinhosM(k);
                    // An element with more than two neighbours is a tee outside the view. A
                    // pass-through would be ambiguous there, so the search does not go past it.
                    if (vizK.Count > 2)
                    {
                        porque = "ramifica (" + vizK.Count + " vizinhos: um te la fora)";
                        ondeParou = k;
                        continue;
                    }
                    foreach (long o in vizK)
                    {
                        // No primeiro passo nao volta ao elemento da propria borda.
                        if (o == b.Elem && ai == 1) continue;
                        int ch = bordaVisivel(k, o);
                        if (ch >= 0)
                        {
                            string ja = o + "|" + ch;
                            // A visible pipe whose key is the starting edge, or one already
                            // paired, does not count as a partner, and the search carries on past
                            // it.
                            if (ja == b.Elem + "|" + b.Chave || feitas.Contains(ja)) continue;
                            par = new Par { Borda = b, Elem = o, Chave = ch };
                            break;
                        }
                        // A visible pipe with no edge here blocks the chain. A pipe with no
                        // visible pipe at all is queued, unless it is traversed or already seen.
                        if (ch != VISIVEL_SEM_BORDA && !R.Atravessados.Contains(o) && cad.Add(o))
                            fila.Enqueue(o);
                    }
                }
                if (paradas != null)
                    paradas.Add(new Parada { Borda = b, Andados = ai,
                        Motivo = par != null ? "passagem" : porque ?? "fim da cadeia",
                        Elem = par != null ? par.Elem : ondeParou != 0 ? ondeParou : ultimoVisitado });
                if (par != null)
                {
                    par.Andados = ai;
                    pares.Add(par);
                    // Both sides are marked, so each edge key appears in at most one pair.
                    feitas.Add(b.Elem + "|" + b.Chave);
                    feitas.Add(par.Elem + "|" + par.Chave);
                }
            }
            return pares;
        }

        /// <summary>Os sem ligacao: anda por cadeias de elementos a partir dos
        /// elementos iniciais e conta a ponta da cadeia: a fonte, o ponto de consumo,
        /// o retorno a um elemento visivel, o tubo de retorno ou o desconhecido.
        /// Para no teto da borda e no orcamento global.</summary>
        public static ContagemFora Andar(RedeFluxoVista.Modelo mt, IEnumerable<long> iniciais,
            long elemBorda, int classe, Func<long, bool> visivel, RedeFluxoVista.Regra rg,
            int tetoBorda, ref int orcamentoGlobal)
        {
            var c = new ContagemFora();
            var vis = new HashSet<long>(); vis.Add(elemBorda);
            var fila = new Queue<long>();
            // Start nodes are ordered, so the counts and the stop element come out the same on
            // every run.
            foreach (long n in iniciais.OrderBy(x => x))
                if (vis.Add(n)) fila.Enqueue(n);
            while (fila.Count > 0)
            {
                // A hit on either cap is counted as unknown. Callers that need a clear answer
                // treat any unknown as "no decision".
                if (vis.Count > tetoBorda) { c.Motivo = "teto da borda (" + tetoBorda + ")"; c.Desconhecidos++; break; }
                if (orcamentoGlobal <= 0) { c.Motivo = "teto global"; c.Desconhecidos++; break; }
                // The global budget is shared by reference across calls, so many edges together
                // cannot go past one total.
                long id = fila.Dequeue(); c.Andados++; orcamentoGlobal--;
                c.Parou = id;
                if (visivel != null && visivel(id)) { c.Retornos++; c.Motivo = "retorno a elemento visivel"; continue; }
                RedeFluxoVista.Elem el;
                if (!mt.Elems.TryGetValue(id, out el)) { c.Desconhecidos++; c.Motivo = "elemento nao lido"; continue; }
                int pap = mt.PapelDe(el);
                // An element of another class is skipped without being counted. A zero on either
                // side means no class, and that matches anything.
                if (classe != 0 && el.Classe != 0 && el.Classe != classe) continue;
                if (pap == 1)
                { if (NotaDaFonte.Produtor(el, classe)) c.Fontes++; else c.Consumos++; c.Motivo = "terminal"; }
                else if (pap == 2 || pap == 4)
                { c.Consumos++; c.Motivo = "terminal"; }
                else if (pap == 3)
                {
                    // Equipment counts as a source if it is a producer, or if none of its
                    // connectors consumes.
                    if (NotaDaFonte.Produtor(el, classe) || el.Cons.All(k => !RedeFluxoVista.EquipamentoConsome(el, k)))
                        c.Fontes++; else c.Consumos++;
                    c.Motivo = "terminal";
                }
                else if (el.Tubo && el.Retorno)
                { c.Retornos++; c.Motivo = "tubo de retorno"; }
                else
                {
                    foreach (RedeFluxoVista.Con k in el.Cons.OrderBy(x => x.Chave))
                    {
                        if (!k.Livre)
                        {
                            // A connected connector keeps the walk going through every physical
                            // neighbour. A free connector, handled below, is a chain end.
                            foreach (long f in k.FisElem.OrderBy(x => x))
                                if (vis.Add(f)) fila.Enqueue(f);
                            continue;
                        }
                        // A free end on a vertical pipe at least PrumadaMinM long is taken as a
                        // riser, so it feeds the chain. Any other free end consumes.
                        if (el.Tubo && el.Vertical && el.CompM >= rg.PrumadaMinM) c.Fontes++; else c.Consumos++;
                        c.Motivo = "terminal";
                    }
                }
            }
            return c;
        }

        /// <summary>Registra em <c>Modelo.Passagens</c> os pares ligados, nos dois
        /// sentidos. Cada conector entra em uma so passagem; sem nenhuma, fica null.</summary>
        public static int Ligar(RedeFluxoVista.Modelo m, IEnumerable<Par> pares)
        {
            int feitos = 0;
            var eleito = new Dictionary<RedeFluxoVista.Con, RedeFluxoVista.Con>();
            foreach (var p in pares)
            {
                var a = m.ConDe(p.Borda.Elem, p.Borda.Chave);
                var oPar = m.ConDe(p.Elem, p.Chave);
                // The first pair wins. A later pair that touches a connector already elected is
                // dropped, which keeps each connector in only one passage.
                if (a != null && oPar != null && !eleito.ContainsKey(a) && !eleito.ContainsKey(oPar))
                {
                    eleito[a] = oPar;
                    eleito[oPar] = a;
                    feitos++;
                }
            }
            m.Passagens = eleito.Count > 0 ? eleito : null;
            return feitos;
        }
    }
}
