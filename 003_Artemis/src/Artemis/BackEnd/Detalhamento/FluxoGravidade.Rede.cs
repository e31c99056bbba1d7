/*
 * Turns the network classification into per-tube results. Rodar runs Classificar, walks the
 * components in ordemComps, tallies each component's class, and copies that class (and its placar,
 * when one exists) to every tube the component holds. Gravity tubes also get an entry height and a
 * hint, and uncertain tubes go to the doubt list. At the end, the before/after counters set during
 * classification are copied into the Saida.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento {
    public static partial class FluxoGravidade {
        private sealed partial class Rede
        {
            /// <summary>
            /// Classifica cada rede (componente) e passa a classe para os tubos dela: na gravidade a
            /// agua entra pela ponta mais alta; a rede incerta deixa os tubos em duvida.
            /// </summary>
            public Saida Rodar()
            {
                var sw = Stopwatch.StartNew();
                var s = new Saida { Rede = R, Elementos = R.Count, PorNome = op.PorNome, InclinacaoProjeto = op.InclinacaoProjeto };
                try
                {
                    Classificar();
                    foreach (var c in ordemComps)
                    {
                        // A component with no recorded class is counted and passed on as
                        // CLASSE_NAO.
                        if (!classe.TryGetValue(c, out int cl)) cl = CLASSE_NAO;
                        if (cl == CLASSE_GRAVIDADE) s.RedesGravidade++;
                        else if (cl == CLASSE_INCERTO) s.RedesIncerto++;
                        else s.RedesNao++;
                        placar.TryGetValue(c, out int[] pl);
                        // A component without a tube list still counts toward the network totals
                        // above but marks no tube.
                        if (!compTubos.TryGetValue(c, out List<long> ts)) continue;
                        foreach (long tid in ts)
                        {
                            s.ClasseDoTubo[tid] = cl;
                            if (pl != null) s.PlacarDoTubo[tid] = pl;
                            if (cl == CLASSE_GRAVIDADE)
                            {
                                s.TubosNaGravidade++;
                                s.Entra[tid] = EntraZ(tubos[tid]);
                                // A vertical tube is tagged "vertical"; any other gravity tube is
                                // tagged "cota".
                                s.Indicio[tid] = Vertical(tubos[tid]) ? "vertical" : "cota";
                            }
                            else if (cl == CLASSE_INCERTO) { s.DuvidaDoTubo.Add(tid); s.Duvidas++; }
                        }
                    }
                    s.RedesMudaram = mudou; s.RedesMudaramPorNome = mudouNome; s.RedesMudaramPorInclinacao = mudouIncl;
                    s.ConectoresPorNome = nNome; s.TubosInclinacaoProjeto = nIncl;
                    s.RedesGravidadeAntes = gravAntes; s.RedesIncertoAntes = incAntes; s.RedesNaoAntes = naoAntes;
                }
                catch (Exception ex) { s.Erro = ex.Message; }
                // Set after the catch, so the elapsed time is reported even when an exception left
                // the counts partial and Erro filled.
                s.Ms = sw.Elapsed.TotalMilliseconds;
                return s;
            }
        }
    }
}
