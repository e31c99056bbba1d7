/*
 * Holds part of the Detalhamento command: a fallback pass that re-scores rejected tag positions,
 * the pairwise clash test used during tag negotiation, and the wrapper around a negotiation run.
 * RepescarLeque sorts candidate positions, builds leader routings for the best few, and turns
 * connection and annotation crossings into score penalties instead of rejections; each result gets
 * its envelope computed so that NegoChoque can later screen pairs by envelope before calling
 * TestarParChoque. Both paths update shared counters, either on the instance or on _tsCtxNego when
 * that is set, and the fallback counters feed DiagRepescagem. NegociarEntreTags resets shared
 * negotiation state in a finally block.
 */
using System;
using Artemis.Acesso;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace DetalharConexoes
{
    public partial class Detalhamento : IExternalCommand
    {
        // Recorta o segmento a→b no ponto em que ele entra no retângulo [uMin,uMax]×[vMin,vMax].
        // Devolve false quando a já está dentro (nada a recortar).
        private static bool RecortarAteEntrarNoRetangulo(
            double aU,
            double aV,
            double bUin,
            double bVin,
            double uMin,
            double vMin,
            double uMax,
            double vMax,
            out double bU,
            out double bV) {
            // The outputs start as the original end point, so every early return leaves b
            // unchanged.
            bU = bUin;
            bV = bVin;
            double du = bUin - aU;
            double dv = bVin - aV;
            double tEntrada = 0.0;
            double tSaida = 1.0;
            // Liang–Barsky setup: for the four edges (uMin, uMax, vMin, vMax), p is the signed
            // direction component and q is the distance from a to that edge; p < 0 marks an
            // entering edge, p > 0 an exiting one.
            double[] p = new double[] { -du, du, -dv, dv };
            double[] q = new double[] { aU - uMin, uMax - aU, aV - vMin, vMax - aV };
            for (int i = 0; i < 4; i++) {
                // The segment runs parallel to this edge, so if a lies outside it (q < 0) the
                // segment can never enter; this returns true with b untouched.
                if (Math.Abs(p[i]) < 1e-12) {
                    if (q[i] < 0.0) {
                        return true;
                    }
                } else {
                    // Example: a=(-2,0), b=(2,0), rectangle [-1,1]×[-1,1]: edge uMin gives p=-4,
                    // q=-1, t=0.25 (entry); edge uMax gives p=4, q=3, t=0.75 (exit); the v edges
                    // are parallel with q=1, so tEntrada=0.25.
                    double t = q[i] / p[i];
                    if (p[i] < 0.0) {
                        if (t > tEntrada) {
                            tEntrada = t;
                        }
                    } else if (t < tSaida) {
                        tSaida = t;
                    }
                }
            }
            // Entry happens after exit, so the line misses the rectangle; b is left as given.
            if (tEntrada > tSaida) {
                return true;
            }
            // tEntrada is only raised by a positive t, so it stays at 0 when a is inside or on the
            // boundary.
            if (tEntrada <= 0.0) {
                return false;
            }
            // b is moved to the entry point. In the example above, b becomes (-2+0.25·4, 0) = (-1,
            // 0).
            bU = aU + tEntrada * du;
            bV = aV + tEntrada * dv;
            return true;
        }

        private static void NegLog(string msg)
        {
            // A true return means the buffered logger took the message; otherwise it goes to
            // BatchLog, and any exception is swallowed so logging cannot break negotiation.
            if (NegLogBufferizado(msg)) return;
            try { Artemis.BackEnd.Detalhamento.BatchLog.Log(msg); } catch { }
        }

        private bool NegoChoque(
            Detalhamento.PossibilidadeTag a,
            Detalhamento.PossibilidadeTag b)
        {
            double eps; bool la; bool lb; bool hcomum; bool r;
            // An injected test delegate replaces the whole geometric test, including the envelope
            // guard, and only the total and conflict counters are updated.
            if (_choqueDoRig != null) {
                r = _choqueDoRig(a, b);
                // Counters go to the negotiation context when one is active, otherwise to the
                // instance fields; the same split is repeated below.
                var cr = _tsCtxNego;
                if (cr == null) {
                    _chqTestes++; if (r) _chqConflitos++;
                } else {
                    cr.ChqTestes++; if (r) cr.ChqConflitos++;
                }
                return r; // rig de teste: só o choque injetado
            }
            // Guarda de escape: envelopes afastados além da margem ⇒ par disjunto, sem choque.
            eps = Math.Max(_margem, MmP(1.0));
            // Pairs rejected here are not counted in the test counters; only pairs that reach
            // TestarParChoque are.
            if (a.envUMax + eps < b.envUMin || a.envUMin - eps > b.envUMax
                || a.envVMax + eps < b.envVMin || a.envVMin - eps > b.envVMax) {
                return false;
            }
            // la, lb and hcomum classify where the clash came from and are used only for the
            // breakdown counters.
            r = TestarParChoque(a, b, out la, out lb, out hcomum);
            var c = _tsCtxNego;
            if (c == null) {
                _chqTestes++;
                if (r) {
                    _chqConflitos++;
                    if (la && !lb && !hcomum) _chqSoCabeca++; // conflito vindo SÓ da head
                    if (lb || hcomum) _chqComLeader++;        // contribuição do leader
                }
            } else {
                c.ChqTestes++;
                if (r) {
                    c.ChqConflitos++;
                    if (la && !lb && !hcomum) c.ChqSoCabeca++;
                    if (lb || hcomum) c.ChqComLeader++;
                }
            }
            return r;
        }

        private System.Collections.Generic.List<Detalhamento.PossibilidadeTag> RepescarLeque(
            Detalhamento.ElementEntry entry,
            System.Collections.Generic.List<Detalhamento.PosicaoCandidata> posOk,
            System.Collections.Generic.List<Detalhamento.ElementEntry> alvosPerto,
            System.Collections.Generic.HashSet<long> ign,
            long idEl) {
            var resg = new System.Collections.Generic.List<Detalhamento.PossibilidadeTag>();
            // With the feature off or no candidates, an empty list is returned and the attempt is
            // not counted.
            if (!REPESCAGEM || posOk == null || posOk.Count == 0) {
                return resg;
            }
            _repescaTentativas++;
            // menor nota primeiro; no empate, a menor distância
            var ordenadas = new System.Collections.Generic.List<Detalhamento.PosicaoCandidata>(posOk);
            ordenadas.Sort((a, b) =>
            {
                var c = a.nota.CompareTo(b.nota);
                return c == 0 ? a.distMm.CompareTo(b.distMm) : c;
            });
            // Only the first REPESCA_POS_MAX positions in this order are evaluated.
            int n = Math.Min(REPESCA_POS_MAX, ordenadas.Count);
            // a 2ª passada (D-092) só existe com REPESCA_ANOTACAO e só roda se a 1ª nada resgatou
            int fases = (REPESCA_ANOTACAO ? 2 : 1);
            int pass00 = 0;
            // The second pass runs only if the first produced nothing; pass00 keeps the index of
            // the last pass run, which later tells whether the rescue came from the annotation
            // pass.
            for (int fase = 0; fase < fases && resg.Count == 0; fase++) {
                pass00 = fase;
                for (int p = 0; p < n; p++) {
                    double bu = ordenadas[p].u, bv = ordenadas[p].v;
                    int rotBase = ordenadas[p].nota;
                    double denP = DensidadeNormalizada(bu, bv, ign);
                    double dMm = ordenadas[p].distMm;
                    System.Collections.Generic.List<Detalhamento.RoteamentoLeader> leader;
                    // Non-extreme positions try every valid routing; extreme positions get a
                    // single straight routing.
                    if (!ordenadas[p].extremo) {
                        leader = RoteamentosValidos(bu, bv, entry);
                    } else {
                        leader = [RoteamentoRetoDireto(bu, bv, entry)];
                    }
                    for (int k = 0; k < leader.Count; k++) {
                        // The elbow split is applied in place before any filtering, so every test
                        // below sees the adjusted routing.
                        leader[k] = SepararCotovelo(leader[k], bu, bv);
                    }
                    foreach (var rt in leader) {
                        if (LeaderForaDaVista(rt, bu, bv)) {
                            continue;
                        }
                        // 1ª passada: rota que cruza anotação existente fica de fora;
                        // 2ª passada: entra, tarifada abaixo.
                        int cruzAnot = ConflitoDoRoteamento(rt, bu, bv, entry, ign);
                        if (cruzAnot > 0 && fase == 0) {
                            continue;
                        }
                        // métrica P2: distância da ponta ao desenho
                        var distP = DistPontaAoDesenhoMm(rt, entry);
                        // A negative distance means no measurement was available. These counters
                        // are not reset in this method, so the log below shows totals accumulated
                        // across calls.
                        if (distP < 0) {
                            _repescaPontaSemRegua++;
                        } else if (PontaForaDoLimiar(distP)) {
                            _repescaPontaLonge++;
                        } else {
                            _repescaPontaOk++;
                        }
                        int notaPonta = CustoPontaNaRepescagem(distP);
                        int cruz = ConexoesCruzadasPeloLeader(
                            rt,
                            bu,
                            bv,
                            entry,
                            alvosPerto,
                            false);
                        int notaCruzAnot = cruzAnot * REPESCA_PESO_ANOTACAO;
                        // Example: with rotBase 2, no physical penalty, one crossed connection and
                        // a hypothetical weight of 10 per connection, no tip cost and no
                        // annotation crossing, nota = 12.
                        int nota = rotBase
                                    + NotaLeaderContraFisicos(rt, bu, bv, entry, ign)
                                    + (cruz * REPESCA_PESO_POR_CONEXAO)
                                    + notaPonta
                                    + notaCruzAnot;
                        // notaExtra keeps only the penalties added by this fallback, apart from
                        // the base and physical-object score; foraCrop is 1 unless
                        // TagForaDoCropDaVista returns false.
                        var poss = new Detalhamento.PossibilidadeTag {
                            u = bu,
                            v = bv,
                            dir = ordenadas[p].rot,
                            rot = rt,
                            nota = nota,
                            densidade = denP,
                            distMm = dMm,
                            notaExtra = (cruz * REPESCA_PESO_POR_CONEXAO) + notaPonta + notaCruzAnot,
                            leaderMm = ComprimentoLeaderMm(rt, bu, bv, entry),
                            uEl = entry.UEl,
                            vEl = entry.VEl,
                            foraCrop = (TagForaDoCropDaVista(bu, bv) != false ? 1 : 0)
                        };
                        // The envelope must be filled before the possibility is used, because
                        // NegoChoque's guard reads the env fields.
                        CalcularEnvolvente(poss);
                        resg.Add(poss);
                        _repescaCruzamentos += cruz;
                    }
                }
            }
            if (resg.Count > 0) {
                _repescadas++;
                // The extra log line appears only when the rescue came from the second pass, where
                // leaders cross existing annotation.
                if (pass00 == 1) {
                    _repescadasAnotacao++;
                    LogMotor(string.Format(
                        "  [REPESCA] conexao {0}: 2a passada (D-092) — so saiu tag com a linha de chamada CRUZANDO anotacao existente (custo {1} por cruzamento; sem isto ficaria SEM TAG) — cfg conexao_repesca_anotacao / conexao_repesca_peso_anotacao",
                        idEl, REPESCA_PESO_ANOTACAO));
                }
                // Finds the lowest score among the rescued possibilities, for the log only.
                int melhorNota = Int32.MaxValue;
                for (int q = 0; q < resg.Count; q++) {
                    if (resg[q].nota < melhorNota) {
                        melhorNota = resg[q].nota;
                    }
                }
                LogMotor(string.Format(
                    "  [REPESCA] conexao {0} RESGATADA — {1} ramificacao(oes) com sobre-conexao rebaixado a custo (peso {2}/conexao), {3} posicao(oes) reavaliada(s) de {4} | melhor nota {5} | [P2] ponta: {6} ja encostam, {7} alem de {8:F1}mm, {9} sem regua",
                    idEl,
                    resg.Count,
                    REPESCA_PESO_POR_CONEXAO,
                    n,
                    posOk.Count,
                    melhorNota,
                    _repescaPontaOk,
                    _repescaPontaLonge,
                    PontaTolEfetivaMm,
                    _repescaPontaSemRegua));
            }
            return resg;
        }

        // Id do primeiro vizinho cujo corpo (uv) contém inteiramente o corpo de `e`; 0 se nenhum.
        private long VizinhoQueCobreOCorpo(
            Detalhamento.ElementEntry e,
            System.Collections.Generic.List<Detalhamento.ElementEntry> todas) {
            // Null inputs, or an entry whose id resolves to 0, give 0.
            if (todas == null || e == null) {
                return 0L;
            }
            long idE = IdDoEntry(e);
            if (idE == 0L) {
                return 0L;
            }
            var corpo = CorpoUv(e);
            foreach (var outro in todas) {
                if (outro == null) {
                    continue;
                }
                long idOutro = IdDoEntry(outro);
                // Skips the entry itself and neighbours without an id.
                if (idOutro == 0L || idOutro == idE) {
                    continue;
                }
                var corpoOutro = CorpoUv(outro);
                // Item1/Item2 act as lower bounds and Item3/Item4 as upper bounds; containment is
                // inclusive, so an identical body counts, and the first match in list order wins.
                if (corpoOutro.Item1 <= corpo.Item1 && corpoOutro.Item3 >= corpo.Item3
                    && corpoOutro.Item2 <= corpo.Item2 && corpoOutro.Item4 >= corpo.Item4) {
                    return idOutro;
                }
            }
            return 0L;
        }

        private string DiagRepescagem() {
            // Returns empty when RepescarLeque never got past its early exit, so nothing is added
            // to the diagnostic line.
            if (_repescaTentativas == 0) {
                return "";
            }
            return string.Format(
                " | REPESCAGEM: {0} de {1} conexao(oes) resgatada(s) ({2} cruzamento(s) de conexao aceitos como custo; {3} so pela 2a passada, cruzando anotacao existente - D-092)",
                _repescadas,
                _repescaTentativas,
                _repescaCruzamentos,
                _repescadasAnotacao);
        }

        private static void SomarCombinacoesNego(long n) {
            // Metric failures are ignored so they cannot interrupt negotiation.
            try {
                Artemis.BackEnd.Detalhamento.BatchMetrics.IncrementarCombinacoes(n);
            } catch {
            }
        }

        // posição da tag relativa ao elemento, em mm com sinal
        private string NegPosMm(Detalhamento.PossibilidadeTag p, Detalhamento.ElementEntry e) {
            double mm = MmP(1.0);
            // Rounds to whole millimetres and always shows a sign, e.g. an offset of -12.4 mm
            // gives "-12"; a value that rounds to zero uses the third section, "+0".
            return string.Format("({0:+0;-0;+0},{1:+0;-0;+0})", (p.u - e.UEl) / mm, (p.v - e.VEl) / mm);
        }

        // leque amplo quando existir; senão o leque comum
        private static System.Collections.Generic.List<Detalhamento.PossibilidadeTag> Universo(Detalhamento.ConexaoPosicionada c) {
            // A null or empty wide fan falls back to the normal fan, which is returned as is.
            if (c.lequeAmplo == null || c.lequeAmplo.Count <= 0) {
                return c.leque;
            }
            return c.lequeAmplo;
        }

        private void NegociarEntreTags(
            Detalhamento.ResultadoFase1 resultado,
            System.Collections.Generic.List<(double, double, Detalhamento.ElementEntry)> tagsPosicionadas) {
            try {
                // Cleared first so that inheritance from an earlier run is not reused when the
                // condition below fails.
                _herancaNego = null;
                IAPosInicioNegoConexao(resultado);
                // Inheritance is set up only in incremental mode and with at least two positioned
                // connections.
                if (resultado != null && resultado.posicionadas != null && resultado.posicionadas.Count >= 2 && NEGO_INCREMENTAL) {
                    AtribuirIdsNego(resultado.posicionadas);
                    _herancaNego = NovaHerancaNegociacao(resultado.posicionadas, NEGO_HERANCA);
                }
                NegociarEntreTagsInterno(resultado, tagsPosicionadas);
                IAPosFimNegoConexao();
            } finally {
                _herancaNego = null;
                DefinirFixosNego(null);
                _msTetoOverrideNego = 0;
            }
        }
    }
}
