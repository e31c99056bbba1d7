/*
 * Checks the flow direction of the pipes meeting at each junction and, where the directions
 * disagree, reports them or corrects them. Conferir only counts, per junction, how many pipes
 * leave and how many arrive according to the stored side in `lado`. RodarV2 rebuilds each
 * junction's mouths from its neighbours, classifies them with ClassificarV2, and then writes an
 * ACUSA line, writes an AVISA line, or asks MotorDeEspera to release non-firm pipes and writes the
 * new upstream side into `lado` and `ladoFis`. Solutions found at one junction are kept and read
 * at later ones, so the ascending Id order of junctions affects the result. Corrigir instead
 * applies a known project side to every pipe of the given junctions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>Conferencia das setas nas juncoes: grava o que viu e onde parou,
    /// acusa o desacordo e, quando ha tubo nao firme que possa ser solto, corrige
    /// a ponta de montante.</summary>
    public static class ConferenciaSetas
    {
        /// <summary>
        /// B_LIVRE marks both a free connector and a neighbour whose direction the off-view walk
        /// could not settle; either one silences the junction in ClassificarV2.
        /// </summary>
        public const int B_SAI = 1, B_CHEGA = 2, B_LIVRE = 3, B_DESCONHECIDA = 4;
        public const int V_SILENCIO = 0, V_ACUSA = 1, V_CORRIGE = 2, V_AVISA = 3;

        public sealed class Juncao
        {
            /// <summary>
            /// Each entry in Pontas pairs a pipe id with a side value; Conferir counts the pipe as
            /// leaving when that value equals the pipe's entry in `lado`. Conectores is the total
            /// connector count, and any connector without a known side is treated as unknown.
            /// </summary>
            public long Id;
            public int Conectores;
            public List<KeyValuePair<long, int>> Pontas = new List<KeyValuePair<long, int>>();
        }

        /// <summary>
        /// Firme starts true, so mouths decided by element type or by the off-view walk never
        /// become candidates for release; Tubo stays -1 for mouths that are not pipes.
        /// </summary>
        public sealed class BocaV2
        {
            public int Estado;
            public long Tubo = -1;
            public bool Firme = true;
            public string Texto = "";
        }

        public sealed class JuncaoV2
        {
            public long Id;
            public List<BocaV2> Bocas = new List<BocaV2>();
        }

        public sealed class SaidaV2
        {
            public int Acusados;
            public int Avisos;
            public List<Juncao> ParaRevisao = new List<Juncao>();
            public List<string> Linhas = new List<string>();
            /// <summary>
            /// Holds the ids of pipes whose entry in `lado` was changed.
            /// </summary>
            public HashSet<long> Mudados = new HashSet<long>();
        }

        /// <summary>O unico criterio: desacordo inequivoco (pelo menos duas bocas
        /// apontando o mesmo lado e nenhuma o outro) sem uma unica boca desconhecida.</summary>
        public static bool Inconsistente(int sai, int chega, int desconhecido)
        {
            // For example, sai=2, chega=0 is inconsistent, while sai=2, chega=1 is not, and
            // neither is sai=1, chega=0, because a single mouth cannot disagree. Any unknown mouth
            // makes the result false.
            return desconhecido == 0 && ((sai >= 2 && chega == 0) || (chega >= 2 && sai == 0));
        }

        /// <summary><see cref="Inconsistente"/> por juncao, dado o lado de cada tubo;
        /// os conectores sem lado conhecido contam como desconhecidos.</summary>
        public static List<Juncao> Conferir(IEnumerable<Juncao> juncoes, IDictionary<long, int> lado)
        {
            var irre = new List<Juncao>();
            foreach (var j in juncoes)
            {
                // A negative side counts as unknown, in the same way as a pipe missing from
                // `lado`.
                int sai = 0, chega = 0, conhec = 0;
                foreach (var p in j.Pontas)
                    if (lado.TryGetValue(p.Key, out var l) && l >= 0)
                    { conhec++; if (l == p.Value) sai++; else chega++; }
                // Math.Max keeps the unknown count at zero or above. For example, with 3
                // connectors and 2 known pipes that both leave, one connector is unknown, so the
                // junction is not reported.
                if (Inconsistente(sai, chega, Math.Max(0, j.Conectores - conhec))) irre.Add(j);
            }
            return irre;
        }

        /// <summary>Veredito da juncao: silencio com boca desconhecida ou livre, ou
        /// sem desacordo; acusa se todas as bocas forem firmes, senao corrige.</summary>
        public static int ClassificarV2(JuncaoV2 j)
        {
            int sai = 0, chega = 0, livre = 0;
            foreach (var b in j.Bocas)
            {
                // One unknown mouth returns silence at once, without counting the remaining
                // mouths.
                if (b.Estado == B_DESCONHECIDA) return V_SILENCIO;
                if (b.Estado == B_SAI) sai++;
                else if (b.Estado == B_CHEGA) chega++;
                else livre++;
            }
            if (livre > 0) return V_SILENCIO;
            if (!Inconsistente(sai, chega, 0)) return V_SILENCIO;
            // When all mouths are firm nothing can be released, so the junction is only reported;
            // otherwise a correction is attempted.
            return j.Bocas.All(x => x.Firme) ? V_ACUSA : V_CORRIGE;
        }

        /// <summary>A boca que o papel do elemento decide sozinho.</summary>
        /// <returns>1 sai, 2 chega, null quando o papel nao decide</returns>
        public static System.Nullable<int> BocaPeloTipo(RedeFluxoVista.Modelo m, RedeFluxoVista.Elem x, RedeFluxoVista.Con conDele)
        {
            int pap = m.PapelDe(x);
            // Roles 1 to 4 decide the mouth from the element alone; for role 3 the result depends
            // on whether the equipment consumes through the connector that faces the junction.
            if (pap == 1) return x.Reservatorio || x.Placa ? B_CHEGA : B_SAI;
            if (pap == 2 || pap == 4) return B_SAI;
            if (pap == 3) return RedeFluxoVista.EquipamentoConsome(x, conDele) ? B_SAI : B_CHEGA;
            return null;
        }

        /// <summary>0 se o ponto fica mais perto da primeira ponta, senao 1.</summary>
        private static int LadoDoPontoV2(double x, double y, double z, double[][] ab)
        {
            Func<double[], double> d2 = p =>
                (p[0] - x) * (p[0] - x) + (p[1] - y) * (p[1] - y) + (p[2] - z) * (p[2] - z);
            // A point at the same distance from both ends is assigned to end 0.
            return d2(ab[0]) <= d2(ab[1]) ? 0 : 1;
        }

        /// <summary>Os tubos nao firmes em cadeia a partir da juncao, passando por
        /// encaixes de dois conectores, ate um tubo firme, um terminal ou uma ramificacao.</summary>
        public static List<long> CadeiaSolta(RedeFluxoVista.Modelo mt, long juncao, long tubo, Func<long, bool> firme)
        {
            var cadeia = new List<long>();
            long de = juncao;
            long atual = tubo;
            // The 500-step cap bounds the walk even if the connectors form a loop.
            for (int passo = 0; passo < 500; passo++)
            {
                RedeFluxoVista.Elem el;
                if (!mt.Elems.TryGetValue(atual, out el)) break;
                if (el.Tubo)
                {
                    // The starting pipe is always taken, even when it is firm; later pipes end the
                    // chain as soon as one is firm.
                    if (atual != tubo && firme(atual)) break;
                    if (!cadeia.Contains(atual)) cadeia.Add(atual);
                }
                else if (mt.PapelDe(el) != 0 || el.Cons.Count != 2) break;
                // The way out is the connector that does not touch the element just left. The walk
                // stops if that connector is free or is attached to anything other than exactly
                // one element.
                var saida = el.Cons.FirstOrDefault(k => !k.FisElem.Contains(de));
                if (saida == null || saida.Livre || saida.FisElem.Count != 1) break;
                de = atual;
                atual = saida.FisElem[0];
            }
            return cadeia;
        }

        /// <summary>Confere cada juncao da tabela pelas bocas dos vizinhos e, onde
        /// ha tubo nao firme que possa ser solto, corrige a ponta de montante.</summary>
        public static SaidaV2 RodarV2(IEnumerable<Juncao> juncoes, IDictionary<long, int> lado,
            IDictionary<long, int> ladoFis, IDictionary<long, double[][]> pontas,
            SentidoDoProjeto.Tabela T, RedeFluxoVista.Regra rg)
        {
            var saida = new SaidaV2();
            var mt = T.Modelo;
            // Tubos cujo lado gravado difere do lado fisico.
            var invertido = new Dictionary<long, bool>();
            foreach (var kv in ladoFis)
            {
                int l;
                invertido[kv.Key] = lado.TryGetValue(kv.Key, out l) && l != kv.Value;
            }
            // Upstream connectors from earlier corrections, checked before T.Montante so that
            // later junctions see the corrected direction.
            var resolvidas = new Dictionary<long, RedeFluxoVista.Con>();
            Func<long, bool> firme = id =>
            {
                string g;
                T.Grau.TryGetValue(id, out g);
                // Only grades "F" and "P" count as firm; a pipe with no grade gets null and is not
                // firm.
                return g == "F" || g == "P";
            };
            foreach (var j in juncoes.OrderBy(x => x.Id))
            {
                RedeFluxoVista.Elem el;
                if (!mt.Elems.TryGetValue(j.Id, out el) || !SentidoDoProjeto.ClasseDaTabela(el.Classe)) continue;
                var jv = new JuncaoV2 { Id = j.Id };
                bool temRetorno = false, temTubo = false;
                var retornos = new List<BocaV2>();
                foreach (var k in el.Cons.OrderBy(x => x.Chave))
                {
                    if (k.Livre)
                    {
                        // A free connector counts as free, and its state is sent on to
                        // ClassificarV2.
                        jv.Bocas.Add(new BocaV2 { Estado = B_LIVRE, Texto = "ponta solta" });
                        continue;
                    }
                    // The neighbour is the smallest id among the connector's physical elements.
                    long viz = k.FisElem.Min();
                    RedeFluxoVista.Elem ev;
                    if (!mt.Elems.TryGetValue(viz, out ev))
                    {
                        jv.Bocas.Add(new BocaV2 { Estado = B_DESCONHECIDA, Texto = viz + " nao lido" });
                        continue;
                    }
                    // Uses the neighbour's connector that touches this junction, falling back to
                    // its first connector.
                    var conViz = ev.Cons.FirstOrDefault(x => x.FisElem.Contains(j.Id)) ?? ev.Cons[0];
                    int? porTipo = !ev.Tubo ? BocaPeloTipo(mt, ev, conViz) : null;
                    if (porTipo.HasValue)
                    {
                        jv.Bocas.Add(new BocaV2 { Estado = porTipo.Value, Texto = viz + " por tipo" });
                        continue;
                    }
                    string grau;
                    T.Grau.TryGetValue(viz, out grau);
                    var boca = new BocaV2 { Tubo = ev.Tubo ? viz : -1, Firme = firme(viz),
                        Texto = viz + " grau " + (grau ?? "?") };
                    int lf;
                    double[][] pts;
                    RedeFluxoVista.Con mont;
                    if (ev.Tubo && ladoFis.TryGetValue(viz, out lf) && pontas.TryGetValue(viz, out pts))
                        boca.Estado = lf == LadoDoPontoV2(conViz.X, conViz.Y, conViz.Z, pts) ? B_SAI : B_CHEGA;
                    else if (resolvidas.TryGetValue(viz, out mont) || T.Montante.TryGetValue(viz, out mont))
                        boca.Estado = mont.Elem == conViz.Elem && mont.Chave == conViz.Chave ? B_SAI : B_CHEGA;
                    else
                    {
                        // A fresh budget of 400 with a ceiling of 200 elements limits the walk
                        // beyond the view for this single mouth.
                        int orcamento = 400;
                        var cont = PassagemForaDaVista.Andar(mt, new long[] { viz }, j.Id, el.Classe, null, rg, 200, ref orcamento);
                        // Only pure consumption ahead fixes the mouth as leaving and firm. Any
                        // source, return or unknown element makes it free, which silences the
                        // junction.
                        if (cont.Consumos > 0 && cont.Fontes == 0 && cont.Retornos == 0 && cont.Desconhecidos == 0)
                        {
                            boca.Estado = B_SAI;
                            boca.Firme = true;
                            boca.Tubo = -1;
                            boca.Texto += " (so consumo adiante)";
                        }
                        else boca.Estado = B_LIVRE;
                    }
                    if (ev.Tubo && ev.Retorno) { temRetorno = true; retornos.Add(boca); }
                    else if (ev.Tubo) temTubo = true;
                    jv.Bocas.Add(boca);
                }
                // Tubo de retorno ao lado de tubo comum: o retorno corre ao contrario.
                if (temRetorno && temTubo)
                    foreach (var r in retornos)
                    {
                        // The state of a return pipe is flipped only when ordinary pipes also meet
                        // here; it is then marked firm so it is never released.
                        if (r.Estado == B_SAI) r.Estado = B_CHEGA;
                        else if (r.Estado == B_CHEGA) r.Estado = B_SAI;
                        r.Firme = true;
                        r.Texto += " (retorno)";
                    }
                int veredito = ClassificarV2(jv);
                if (veredito == V_SILENCIO) continue;
                string bocas = string.Join(",", jv.Bocas.Select(x => x.Texto + "="
                    + (x.Estado == B_SAI ? "sai" : x.Estado == B_CHEGA ? "chega" : x.Estado == B_LIVRE ? "livre" : "?")
                    + (x.Firme ? "" : "(nao firme)")));
                string idTxt = j.Id.ToString(CultureInfo.InvariantCulture);
                if (veredito == V_ACUSA)
                {
                    saida.Acusados++;
                    // An accused junction keeps `lado` unchanged and goes only to the review list.
                    saida.Linhas.Add("ACUSA conexao=" + idTxt + " | " + bocas + " | todas as bocas firmes: nao alterado");
                    saida.ParaRevisao.Add(j);
                    continue;
                }
                string motivo = "rede nao guardada";
                Dictionary<long, RedeFluxoVista.Con> solucao = null;
                RedeFluxoVista.Resultado rede;
                if (T.RedeDoElem.TryGetValue(j.Id, out rede))
                {
                    var soltos = new HashSet<long>();
                    // Only non-firm pipe mouths seed chains, and only chain pipes crossed by the
                    // stored network can be released.
                    foreach (var solta in jv.Bocas.Where(x => !x.Firme && x.Tubo >= 0))
                        foreach (long t in CadeiaSolta(mt, j.Id, solta.Tubo, firme))
                            if (rede.Atravessados.Contains(t)) soltos.Add(t);
                    motivo = "sem tubo nao firme que possa ser solto";
                    if (soltos.Count > 0)
                        solucao = MotorDeEspera.ResolverSoltando(mt, rede, rg, MotorDeEspera.ClasseMotor, j.Id, soltos, out motivo);
                }
                if (solucao == null)
                {
                    saida.Avisos++;
                    saida.Linhas.Add("AVISA conexao=" + idTxt + " | " + bocas + " | " + motivo);
                    saida.ParaRevisao.Add(j);
                    continue;
                }
                foreach (var kv in solucao.OrderBy(x => x.Key))
                {
                    // Every connector in the solution is remembered for later junctions, even when
                    // the pipe has no endpoints or no entry in `lado`.
                    resolvidas[kv.Key] = kv.Value;
                    double[][] pp;
                    if (!pontas.TryGetValue(kv.Key, out pp) || !lado.ContainsKey(kv.Key)) continue;
                    int fis = LadoDoPontoV2(kv.Value.X, kv.Value.Y, kv.Value.Z, pp);
                    bool inv;
                    invertido.TryGetValue(kv.Key, out inv);
                    int novo = inv ? 1 - fis : fis;
                    int antigo = lado[kv.Key];
                    // `ladoFis` always takes the new physical end, while `lado` is written only
                    // when the value actually changes.
                    ladoFis[kv.Key] = fis;
                    if (antigo != novo)
                    {
                        lado[kv.Key] = novo;
                        saida.Mudados.Add(kv.Key);
                        saida.Linhas.Add("CORRIGE conexao=" + idTxt + " | tubo "
                            + kv.Key.ToString(CultureInfo.InvariantCulture)
                            + ": ponta de montante " + antigo + " -> " + novo);
                    }
                }
            }
            return saida;
        }

        /// <summary>Nas juncoes inconsistentes, poe em cada tubo o lado do projeto
        /// quando ele e conhecido e difere do atual.</summary>
        public static List<long> Corrigir(IEnumerable<Juncao> inconsistentes, IDictionary<long, int> lado,
            IDictionary<long, int> ladoProjeto)
        {
            var mudados = new List<long>();
            // With no project sides there is nothing to apply, so the list comes back empty.
            if (ladoProjeto == null) return mudados;
            foreach (var j in inconsistentes)
                foreach (var p in j.Pontas)
                {
                    int proj, atual;
                    // A pipe shared by several junctions is changed only once, because on later
                    // visits `atual` already equals `proj`; a negative project side counts as
                    // unknown.
                    if (ladoProjeto.TryGetValue(p.Key, out proj) && proj >= 0
                        && lado.TryGetValue(p.Key, out atual) && atual != proj)
                    {
                        lado[p.Key] = proj;
                        mudados.Add(p.Key);
                    }
                }
            return mudados;
        }
    }
}
