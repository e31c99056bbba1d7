/*
 * Reads the tube-tag settings and finds, for each pipe, the pipe fittings attached at its ends and
 * the view positions of the ends that meet an elbow. Those results feed two uses: scoring
 * candidate tags that sit too close to the pipe's own end fittings, and generating extra
 * candidates placed beyond an elbowed end. It also filters pipes and obstacles by the view's depth
 * band, which is read once and cached, and it prunes the whole network using a batch-shared cache
 * and a time cap. ColetarConexoesApertoPontaTubo resets the counters and fills the per-pipe
 * dictionaries, so it must run before the scoring, generation and summary methods;
 * CarregarRedeInteiraD173 plays the same role for the network pruning.
 */
using Artemis.BackEnd.Detalhamento.Cotas.Paredes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;

namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Coleta, para cada tubo, as ids das conexoes de tubo ligadas as suas pontas (le-se AllRefs de cada connector)
        /// e, com o alem da ponta ligado, a posicao na vista das pontas que chegam a um cotovelo. Sem cfg ativo: no-op.
        /// </summary>
        private void ColetarConexoesApertoPontaTubo(List<Element> tubos)
        {
            // Each call zeroes every counter, so the summaries in ResumoApertoPontaTubo describe
            // only this pass.
            _apertoCand = _apertoTubos = _apertoStartColada = _apertoStartAfastada = _apertoStartColadaFolgada = 0;
            _apertoUltimoTubo = long.MinValue;
            // MinValue can never equal a real pipe id, so the first ApertoPontaDaCandidataTubo
            // call is forced to rebuild its box list.
            _apertoCaixasDe = long.MinValue;
            _apertoCaixas.Clear();
            // A negative configured gap is clamped to zero, and a zero gap later leaves the pinch
            // check off.
            _apertoPontaFolgaMm = Math.Max(0d, LerDoubleCfgTubo("tubo_folga_conexao_ponta_mm", 0d));
            _apertoPontaAneis = (int)Math.Max(0d, LerDoubleCfgTubo("tubo_folga_conexao_ponta_aneis", FLUXO_VIRTUAL_MM));
            _apertoPontaFolgaFt = MmP(_apertoPontaFolgaMm);
            bool planta = _view is ViewPlan;
            // The pinch check needs a positive gap and at least one ring of weight; in a plan view
            // it also needs the plan switch. For example, a 2 mm gap with 1 ring is on in a
            // section but off in a plan whose switch is false.
            _apertoPontaAtivo = _apertoPontaFolgaMm > 0d && _apertoPontaAneis > 0
                                && (!planta || LerBoolCfgTubo("tubo_folga_conexao_ponta_planta", false));
            _alemPontasUv.Clear();
            _alemTubos = _alemCand = _alemStart = 0;
            // Candidates beyond the end are never generated in plan views.
            _alemAtivo = !planta && LerBoolCfgTubo("tubo_alem_ponta", false);
            _alemSoVertical = LerBoolCfgTubo("tubo_alem_ponta_so_vertical", true);
            // The angle limit passed to QuaseVertical is kept within 0 to 90 degrees.
            _alemGraus = Math.Max(0d, Math.Min(90d, LerDoubleCfgTubo("tubo_alem_ponta_graus", ALCANCE_BORDA_FINAL_MM)));
            _alemFolgaMm = Math.Max(0d, LerDoubleCfgTubo("tubo_alem_ponta_folga_mm", 1d));
            _alemFolgaFt = MmP(_alemFolgaMm);
            // The step has a 0.25 mm floor, which keeps the offset ladder built by Afastamentos
            // moving forward.
            _alemPassoFt = MmP(Math.Max(0.25d, LerDoubleCfgTubo("tubo_alem_ponta_passo_mm", 1d)));
            _alemAlcanceMm = Math.Max(0d, LerDoubleCfgTubo("tubo_alem_ponta_alcance_mm", FLUXO_VIRTUAL_MM));
            _alemAlcanceFt = MmP(_alemAlcanceMm);
            // A half-millimetre tolerance is used by PontaPresa to match a pipe end against the
            // stored elbow ends.
            _alemTolFt = MmP(0.5d);
            // When the reach is shorter than the starting gap, the ladder would be empty, so the
            // feature is turned off; for example, gap 1 mm with reach 0.5 mm.
            if (_alemAlcanceFt < _alemFolgaFt)
            {
                _alemAtivo = false;
            }
            // Because && binds tighter than ||, this returns when both features are off or when
            // the list is null.
            if (!_apertoPontaAtivo && !_alemAtivo || tubos == null)
            {
                return;
            }
            foreach (var el in tubos)
            {
                var pipe = el as Pipe;
                if (pipe == null)
                {
                    continue;
                }
                try
                {
                    // Using a set means a fitting reached through several connectors or references
                    // is recorded only once.
                    var porId = new HashSet<long>();
                    List<double[]> alem = null;
                    foreach (Connector con in pipe.ConnectorManager.Connectors)
                    {
                        if (!con.IsConnected)
                        {
                            continue;
                        }
                        bool superConexao = false;
                        foreach (Connector outro in con.AllRefs)
                        {
                            var dono = outro.Owner;
                            // AllRefs can list the pipe itself and system objects; only other
                            // physical owners are kept.
                            if (dono == null || dono.Id == pipe.Id || dono is MEPSystem)
                            {
                                continue;
                            }
                            // Only owners in the pipe fitting category count. Their ids are
                            // compared as long values through ValorId.
                            if (dono.Category == null || Autodesk.Revit.DB.ElementIdCompat.ValorId(dono.Category.Id) != (long)BuiltInCategory.OST_PipeFitting)
                            {
                                continue;
                            }
                            porId.Add(Autodesk.Revit.DB.ElementIdCompat.ValorId(dono.Id));
                            if (EhCotoveloTubo(dono))
                            {
                                superConexao = true;
                            }
                        }
                        // One UV pair is added per connected end that meets an elbow, so a pipe
                        // with elbows at both ends stores two points.
                        if (superConexao && _alemAtivo)
                        {
                            UvDePt(con.Origin, out double cu, out double cv);
                            if (alem == null)
                            {
                                alem = new List<double[]>();
                            }
                            alem.Add(new[] { cu, cv });
                        }
                    }
                    long idT = Autodesk.Revit.DB.ElementIdCompat.ValorId(pipe.Id);
                    if (alem != null)
                    {
                        _alemPontasUv[idT] = alem;
                    }
                    // When no fitting is found, any entry left from an earlier pass is removed, so
                    // the pinch check does not use outdated ids for this pipe.
                    if (porId.Count > 0)
                    {
                        _conexPontaApertoTubo[idT] = new List<long>(porId).ToArray();
                    }
                    else
                    {
                        long[] lixo;
                        _conexPontaApertoTubo.TryRemove(idT, out lixo);
                    }
                }
                catch { /* pipe sem connectors validos (no-op) */ }
            }
        }

        /// <summary>A conexao e um cotovelo (PartType Elbow do MechanicalFitting)</summary>
        private static bool EhCotoveloTubo(Element e)
        {
            try
            {
                // A non-family element, or a family without a MechanicalFitting model, is not an
                // elbow; any exception also gives false.
                var fi = e as FamilyInstance;
                var mf = fi != null ? fi.MEPModel as MechanicalFitting : null;
                return mf != null && mf.PartType == PartType.Elbow;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>O aperto nas conexoes da PROPRIA PONTA do tubo (do candidato): caixas dos obstaculos dessas conexoes
        /// contra a candidata com a folga configurada. 0 = nada apertado (ou sem os dados)</summary>
        private int ApertoPontaDaCandidataTubo(long idTubo, double u, double v, double cos, double sin,
            double meiaLen, double meiaAlt, bool anelPrimeiro)
        {
            // An id of 0 or a disabled pinch check means no penalty.
            if (!_apertoPontaAtivo || idTubo == 0L)
            {
                return 0;
            }
            // Boxes are rebuilt only when the pipe id changes, so consecutive candidates of the
            // same pipe reuse one list; alternating between pipes rebuilds it at every switch.
            if (_apertoCaixasDe != idTubo)
            {
                // troca de tubo: caixas das conexoes DESTE tubo (emparelhadas por id)
                _apertoCaixasDe = idTubo;
                _apertoCaixas.Clear();
                long[] ids;
                if (_conexPontaApertoTubo.TryGetValue(idTubo, out ids) && ids != null && ids.Length > 0)
                {
                    // Each obstacle whose id is among this pipe's end fittings is stored as
                    // centre, cosine and sine of its angle, and half sizes, which is the layout
                    // ApertoPontaTubo.Apertada receives.
                    foreach (var ob in _obstaculos)
                    {
                        if (Array.IndexOf(ids, ob.id) >= 0)
                        {
                            _apertoCaixas.Add(new[] { ob.cU, ob.cV, ob.cosA, ob.sinA, ob.hU, ob.hV });
                        }
                    }
                }
            }
            var caixas = _apertoCaixas;
            if (caixas.Count == 0 || !ApertoPontaTubo.Apertada(u, v, cos, sin, meiaLen, meiaAlt, caixas, _apertoPontaFolgaFt))
            {
                return 0;
            }
            // _apertoCand counts pinched candidates. A pipe is counted only when it differs from
            // the last one counted, so a pipe that comes back after another pipe is counted again.
            _apertoCand++;
            if (_apertoUltimoTubo != idTubo)
            {
                _apertoUltimoTubo = idTubo;
                _apertoTubos++;
            }
            // The weight returned here is what ContarStartApertoTubo later sees as pesoApertoPonta
            // greater than zero.
            return ApertoPontaTubo.Peso(anelPrimeiro, _apertoPontaAneis, PESO_ANEL_D388, D388_ANEIS_CABECA_SUJA);
        }

        /// <summary>ALEM DA PONTA do tubo: nas pontas presas a um cotovelo, gera candidatas afastadas da ponta
        /// para fora, na escada de afastamentos da folga ao alcance. Desligado, sem pontas ou nao vertical (cfg): no-op.</summary>
        private void GerarAlemDaPontaTubo(GeradorLequeTubo g, Element pipe, List<Detalhamento.SymClass>[] variantes,
            string[] posicoes, int sentidoAlvo, double lenUv, int[] ordem)
        {
            if (!_alemAtivo || ordem == null || g == null || g.idTubo == 0L)
            {
                return;
            }
            List<double[]> pontas;
            if (!_alemPontasUv.TryGetValue(g.idTubo, out pontas) || pontas == null || pontas.Count == 0)
            {
                return;
            }
            // Verticality is judged from the pipe's view direction against the configured angle.
            bool vertical = Artemis.BackEnd.Detalhamento.ApertoPontaTubo.QuaseVertical(g.duPipe, g.dvPipe, _alemGraus);
            if (_alemSoVertical && !vertical)
            {
                return;
            }
            // A copy is taken so that adding the end-fitting ids leaves the generator's own
            // ignorar set unchanged; this copy is handed over as alemIgnorar.
            HashSet<long> ignorar = new HashSet<long>(g.ignorar ?? new HashSet<long>());
            long[] ids;
            if (_conexPontaApertoTubo.TryGetValue(g.idTubo, out ids) && ids != null)
            {
                foreach (long id in ids)
                {
                    ignorar.Add(id);
                }
            }
            bool marcou = false;
            // Phase 0 treats a0 as the end and a1 as the inner point, and phase 1 swaps them, so
            // either end can produce candidates.
            for (int fase = 0; fase < 2; fase++)
            {
                double eU = fase == 0 ? g.a0U : g.a1U, eV = fase == 0 ? g.a0V : g.a1V;
                double innU = fase == 0 ? g.a1U : g.a0U, innV = fase == 0 ? g.a1V : g.a0V;
                // An end qualifies only if it lies within tolerance of a stored elbow end.
                if (!Artemis.BackEnd.Detalhamento.ApertoPontaTubo.PontaPresa(eU, eV, pontas, _alemTolFt))
                {
                    continue;
                }
                // The outward direction points from the inner point through the end; if none is
                // produced, that end is skipped.
                if (!Artemis.BackEnd.Detalhamento.ApertoPontaTubo.DirecaoParaFora(innU, innV, eU, eV, out double outU, out double outV))
                {
                    continue;
                }
                // A downward outward direction in V selects the below label and the ring numbering
                // used by AnelDaAlem.
                bool abaixo = outV < 0d;
                // The pipe is counted once even when both of its ends qualify.
                if (!marcou)
                {
                    marcou = true;
                    _alemTubos++;
                }
                for (int q = 0; q < ordem.Length; q++)
                {
                    int v = ordem[q];
                    var simbolos = variantes[v];
                    if (simbolos == null || simbolos.Count == 0)
                    {
                        continue;
                    }
                    // A variant whose height sign is 0 is treated as 1.
                    int sentido = SinalDaAltura(PosDaVariante(posicoes, v)).Item1;
                    if (sentido == 0)
                    {
                        sentido = 1;
                    }
                    var alvo = SelecionarSymbol(simbolos, sentidoAlvo, sentido);
                    if (!TemSimboloTubo(alvo))
                    {
                        continue;
                    }
                    var medida = MedidaDoSimboloTubo(alvo, pipe);
                    if (!medida.HasValue)
                    {
                        continue;
                    }
                    double altU = medida.Value.Item1, altV = medida.Value.Item2;
                    // Symbols that do not fit along the pipe's view length are skipped.
                    if (NaoCabeNoTubo(altU, lenUv, 1d))
                    {
                        continue;
                    }
                    // The step is half the tag's extents projected onto U and V through the
                    // absolute pipe and perpendicular components. For a vertical pipe with du=0,
                    // dv=1 and perpendicular du=1, dv=0, altU 10 and altV 4 give passoU 2 and
                    // passoV 5.
                    double passoU = altU / 2d * Math.Abs(g.duPipe) + altV / 2d * Math.Abs(g.duPerp);
                    double passoV = altU / 2d * Math.Abs(g.dvPipe) + altV / 2d * Math.Abs(g.dvPerp);
                    // Phase 2 is the value ContarStartApertoTubo counts as a candidate that moved
                    // away.
                    g.Grupo(2, v, q, abaixo ? "abaixo" : "acima", 1, true, alvo, altU, altV,
                        medida.Value.Item3, medida.Value.Item4, passoU, passoV, 0d);
                    // The beyond-end state is set on the generator before Adicionar runs. The
                    // finally block clears it, so later ordinary candidates never carry it, even
                    // after an exception.
                    g.alemDaPonta = true;
                    g.alemEU = eU; g.alemEV = eV;
                    g.alemDU = outU; g.alemDV = outV;
                    g.alemIgnorar = ignorar;
                    try
                    {
                        int idx = 0;
                        // Offsets run from the gap to the reach in the configured steps. The
                        // 1-based index sets the ring for each offset.
                        foreach (double dA in Artemis.BackEnd.Detalhamento.ApertoPontaTubo.Afastamentos(
                            _alemFolgaFt, _alemPassoFt, _alemAlcanceFt))
                        {
                            idx++;
                            g.anel = Artemis.BackEnd.Detalhamento.ApertoPontaTubo.AnelDaAlem(idx, abaixo);
                            g.dAtual = dA;
                            // The centre is placed so the tag's near edge sits dA past the end.
                            // For example, end (0,0), outward (0,-1), dA 0.01 and altU 0.02 give
                            // centre (0,-0.02).
                            double cx = eU + outU * (dA + altU / 2d);
                            double cy = eV + outV * (dA + altU / 2d);
                            // A candidate is counted only if Adicionar actually grew the fan.
                            int antes = g.leque.Count;
                            g.Adicionar(this, cx, cy, 0d);
                            if (g.leque.Count > antes)
                            {
                                _alemCand++;
                            }
                        }
                    }
                    finally
                    {
                        g.alemDaPonta = false;
                        g.alemIgnorar = null;
                    }
                }
            }
        }

        private void ContarStartApertoTubo(List<PossibilidadeTagTubo> leque, int idx)
        {
            // An out-of-range index or a null fan counts nothing.
            if (leque == null || idx < 0 || idx >= leque.Count)
            {
                return;
            }
            // START com uma candidata ALEM da ponta
            if (leque[idx].alemDaPonta)
            {
                // Starts beyond the end are counted even when the pinch check is off.
                _alemStart++;
            }
            if (!_apertoPontaAtivo)
            {
                return;
            }
            bool cabecaSuja = false;
            // The pinch tallies apply only to fans where at least one candidate received a pinch
            // weight.
            foreach (var p in leque)
            {
                if (p != null && p.pesoApertoPonta > 0)
                {
                    cabecaSuja = true;
                    break;
                }
            }
            if (!cabecaSuja)
            {
                return;
            }
            var st = leque[idx];
            // The start is sorted three ways: phase 2 means it moved away, a positive weight means
            // it stayed pinched, and otherwise it is snug but clear of the gap.
            if (st.fase == 2)
            {
                _apertoStartAfastada++;
            }
            else if (st.pesoApertoPonta > 0)
            {
                _apertoStartColada++;
            }
            else
            {
                _apertoStartColadaFolgada++;
            }
        }

        private string ResumoApertoPontaTubo()
        {
            // Joins the pinch line and the beyond-end line into a two-line report.
            return ResumoApertoPontaTubo1()
                + Environment.NewLine
                + (!_alemAtivo
                    ? "  [TUBO-ALEM-PONTA] desligado nesta passada (planta, ou cfg tubo_alem_ponta=false) - o de antes"
                    : string.Format(
                        "  [TUBO-ALEM-PONTA] {0} tubo(s) vertical(is) com ponta presa a conexao visivel, {1} candidata(s) alem da ponta (folga {2:F1} a {3:F1} mm), {4} START alem da ponta (a escolha final da negociacao conta no [NEGOCIA-TUBO])",
                        _alemTubos, _alemCand, _alemFolgaMm, _alemAlcanceMm, _alemStart));
        }

        private string ResumoApertoPontaTubo1()
        {
            if (!_apertoPontaAtivo)
            {
                return "  [TUBO-APERTO-PONTA] desligado nesta passada (planta, ou cfg tubo_folga_conexao_ponta_mm=0) - o de antes";
            }
            // Placeholders 4, 5 and 6 take the moved, snug-clear and pinched start counts, in that
            // order.
            return string.Format(
                "  [TUBO-APERTO-PONTA] folga {0:F1} mm da conexao da ponta, peso de {1} anel(eis): {2} colada(s) apertada(s) em {3} tubo(s) | START desses tubos: {4} afastou com chamada, {5} colada folgada, {6} ficou na apertada (nada limpo melhor)",
                _apertoPontaFolgaMm, _apertoPontaAneis, _apertoCand, _apertoTubos,
                _apertoStartAfastada, _apertoStartColadaFolgada, _apertoStartColada);
        }

        /// <summary>A faixa de corte como CAIXA do scan em coordenadas de VISTA: largura/altura "ilimitadas",
        /// fundos = fronteiras da faixa + a folga pedida</summary>
        internal static double[] CaixaDaFaixaTubo(double zMin, double zMax, double folga)
        {
            // The array holds the minimum X, Y, Z followed by the maximum X, Y, Z. The huge X and
            // Y bounds leave only depth limiting; for example, zMin 1, zMax 3 and gap 0.1 give 0.9
            // to 3.1.
            return new[] { -1.0E12, -1.0E12, zMin - folga, 1.0E12, 1.0E12, zMax + folga };
        }

        /// <summary>As pontas do trecho do tubo em coordenadas de VISTA e a caixa da faixa de corte:
        /// folga = meio diametro do tubo + 1 mm</summary>
        private bool FaixaDoTrechoTubo(Element pipe, Autodesk.Revit.DB.Curve curva, out double[] aL, out double[] bL, out double[] caixa)
        {
            aL = bL = null;
            caixa = null;
            try
            {
                // Without a depth band or a curve, there is nothing to bound.
                var faixa = FaixaProfundidadeTubo();
                if (faixa == null || curva == null)
                {
                    return false;
                }
                double meio = 0d;
                // When the pipe has no diameter value, the half diameter stays 0 and the gap is
                // only 1 mm.
                var pDiam = pipe == null ? null : pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                if (pDiam != null && pDiam.HasValue)
                {
                    meio = pDiam.AsDouble() / 2d;
                }
                // Inv maps model points into the band's view coordinates, where Z is the depth.
                var pe1 = faixa.Inv.OfPoint(curva.GetEndPoint(0));
                var pe2 = faixa.Inv.OfPoint(curva.GetEndPoint(1));
                aL = new[] { pe1.X, pe1.Y, pe1.Z };
                bL = new[] { pe2.X, pe2.Y, pe2.Z };
                // One foot is 304.8 mm, so 1/304.8 adds one millimetre in feet.
                caixa = CaixaDaFaixaTubo(faixa.ZMin, faixa.ZMax, meio + 1d / 304.8);
                return true;
            }
            catch
            {
                // On failure, every output is reset, so callers never receive partial arrays.
                aL = bL = null;
                caixa = null;
                return false;
            }
        }

        private Artemis.BackEnd.Detalhamento.ProfundidadeDaVista.Faixa FaixaProfundidadeTubo()
        {
            // The band is read only once while _profLidaTubo stays set. When the feature is off,
            // the reason text is recorded for the log.
            if (!_profLidaTubo)
            {
                _profLidaTubo = true;
                if (!Artemis.BackEnd.Detalhamento.ProfundidadeDaVista.Ligada())
                {
                    _profFaixaTubo = null;
                    _profMotivoTubo = "cfg tubo_profundidade_corte=false";
                }
                else
                {
                    _profFaixaTubo = Artemis.BackEnd.Detalhamento.ProfundidadeDaVista.Ler(_view, out _profMotivoTubo);
                }
            }
            // Once the alarm guard is set, every caller gets null, which turns depth filtering off
            // for both pipes and obstacles for the rest of the pass.
            return _profGuardaTubo ? null : _profFaixaTubo;
        }

        /// <summary>Filtro de profundidade do coletor do tubo. Faixa ausente ou zero tubo por dentro
        /// (alarme) = a lista de sempre</summary>
        private List<Element> FiltrarProfundidadeTubo(List<Element> tubos)
        {
            if (tubos == null || tubos.Count == 0)
            {
                return tubos;
            }
            var faixa = FaixaProfundidadeTubo();
            if (faixa == null)
            {
                // Without a band, the log line is written once, only for section views with the
                // feature on, and the list is returned unchanged.
                if (!_profLogadaTubo && _view is ViewSection && Artemis.BackEnd.Detalhamento.ProfundidadeDaVista.Ligada())
                {
                    _profLogadaTubo = true;
                    LogTubo("  [TUBO-VISIVEL] (07/11 profundidade) corte/elevacao: " + _profMotivoTubo
                        + " | coletor " + tubos.Count + " | ficam " + tubos.Count);
                }
                return tubos;
            }
            Stopwatch sw = Stopwatch.StartNew();
            var ficam = new List<Element>(tubos.Count);
            var foraIds = new List<long>();
            foreach (var el in tubos)
            {
                if (Artemis.BackEnd.Detalhamento.ProfundidadeDaVista.Toca(el, faixa))
                {
                    ficam.Add(el);
                }
                else
                {
                    foraIds.Add(Autodesk.Revit.DB.ElementIdCompat.ValorId(el.Id));
                }
            }
            sw.Stop();
            // If the band would remove every pipe, the guard is set and the full list is kept. For
            // example, 5 of 5 pipes outside logs an alarm and returns all 5.
            if (ficam.Count == 0)
            {
                _profGuardaTubo = true;
                LogTubo(string.Format(CultureInfo.InvariantCulture,
                    "  [TUBO-VISIVEL] ALARME (07/11 profundidade) a faixa tiraria {0} de {0} tubo(s) da vista: IGNORADA nesta passada (lista de sempre) | {1} | {2} ms",
                    tubos.Count, faixa.Texto(), sw.ElapsedMilliseconds));
                return tubos;
            }
            // Only the first filtering of a pass is logged, listing at most 12 of the excluded
            // ids.
            if (!_profLogadaTubo)
            {
                _profLogadaTubo = true;
                LogTubo(string.Format(CultureInfo.InvariantCulture,
                    "  [TUBO-VISIVEL] (07/11 profundidade) corte/elevacao: coletor {0} | alem da profundidade -{1} | ficam {2} | {3} ms | {4}{5}",
                    tubos.Count, foraIds.Count, ficam.Count, sw.ElapsedMilliseconds, faixa.Texto(),
                    foraIds.Count > 0 ? " | fora: " + string.Join(",", foraIds.Take(12)) + (foraIds.Count > 12 ? ",..." : "") : ""));
            }
            return ficam;
        }

        /// <summary>Obstaculo fisico dentro da profundidade da vista (sem faixa: sempre vale); conta os de fora</summary>
        private bool ObstaculoNaProfundidadeTubo(Element el)
        {
            // Without a band, every obstacle is kept and nothing is counted.
            var faixa = FaixaProfundidadeTubo();
            if (faixa == null)
            {
                return true;
            }
            _profObstTotTubo++;
            if (Artemis.BackEnd.Detalhamento.ProfundidadeDaVista.Toca(el, faixa))
            {
                return true;
            }
            _profObstForaTubo++;
            return false;
        }

        private void LogObstaculosProfundidadeTubo()
        {
            // After the log line, the counters are reset, so each log reports only the obstacles
            // seen since the previous one.
            if (FaixaProfundidadeTubo() != null)
            {
                LogTubo("  [TUBO-VISIVEL] (07/11 profundidade) obstaculos fisicos alem da profundidade: -"
                    + _profObstForaTubo + " de " + _profObstTotTubo);
                _profObstForaTubo = _profObstTotTubo = 0;
            }
        }

        private void CarregarRedeInteiraD173()
        {
            // Reads the pruning settings and clears every counter and timer used by
            // TextoRedeInteiraD173 and PerfilRedeInteiraD173.
            TUBO_FLUXO_RI_GRADE = LerBoolCfgTubo("tubo_fluxo_rede_inteira_grade", true);
            TUBO_FLUXO_RI_LOTE = LerBoolCfgTubo("tubo_fluxo_rede_inteira_lote", true);
            // The time cap is clamped to zero or above, and a cap of 0 makes
            // RedeInteiraNoTetoDeTempoD173 never cut.
            TUBO_FLUXO_RI_TETO_MS = Math.Max(0d, LerDoubleCfgTubo("tubo_fluxo_rede_inteira_teto_ms", 30000d));
            _riChamadas = _riGuardadas = _riElems = _riPontas = _riBuscas = _riCortadas = _riEstouradas = 0;
            _riTicks = _riBuscaTicks = _riResTicks = 0L;
            _riRelogio = null;
            _riCortouAgora = _riEstourouAgora = false;
        }

        /// <summary>Chave da rede inteira guardada no lote: lote, documento e os cfg que afetam a poda.
        /// Fora de lote = null = sem compartilhamento</summary>
        private string ChaveRedeInteiraD173()
        {
            // Outside a batch there is no key, so PodarRedeInteiraD173 neither looks up nor stores
            // a result.
            string ch = Artemis.BackEnd.Detalhamento.FluxoDoProjeto.ChaveDoLote();
            if (ch == null)
            {
                return null;
            }
            string doc;
            try
            {
                // An unsaved document has an empty PathName, so its Title identifies it instead;
                // any exception falls back to a placeholder.
                doc = _doc.PathName;
                if (string.IsNullOrEmpty(doc))
                {
                    doc = _doc.Title;
                }
            }
            catch
            {
                doc = "?";
            }
            // The settings that change the pruning are part of the key, so runs with different
            // settings do not share a stored network. The cap is written with invariant culture.
            return ch + "|" + doc
                + "|" + TUBO_FLUXO_ANEL + "|" + TUBO_FLUXO_REDE_MAX + "|" + TUBO_FLUXO_RI_GRADE
                + "|" + TUBO_FLUXO_RI_TETO_MS.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Poda da rede inteira com a rede guardada no lote (se houver) e o teto de tempo da caminhada;
        /// marca as estouradas e guarda o resultado no lote</summary>
        private HashSet<long> PodarRedeInteiraD173(Element inicio, HashSet<long> soEstes)
        {
            // Without a subset, the body runs directly, with no cache, timer or counters.
            if (soEstes == null)
            {
                return PodarRedeInteiraD173Corpo(inicio, null, null);
            }
            long t0 = Stopwatch.GetTimestamp();
            _riChamadas++;
            try
            {
                long ancora = Autodesk.Revit.DB.ElementIdCompat.ValorId(inicio.Id);
                string chave = TUBO_FLUXO_RI_LOTE ? ChaveRedeInteiraD173() : null;
                // Stored networks are found by key together with the starting element's id.
                var guardada = chave != null ? Artemis.BackEnd.Detalhamento.RedeInteiraDoLote.Achar(chave, ancora) : null;
                if (guardada != null)
                {
                    _riGuardadas++;
                    var posGuardadas = guardada.Dados as Dictionary<long, XYZ>;
                    // Stored positions are copied into _fluxoMontante only for elements in the
                    // subset, and only when the stored walk did not overrun.
                    if (!guardada.Estourou && posGuardadas != null)
                    {
                        foreach (long e in soEstes)
                        {
                            XYZ gp;
                            if (posGuardadas.TryGetValue(e, out gp))
                            {
                                _fluxoMontante[e] = gp;
                            }
                        }
                    }
                    // A new set is returned, so the caller's changes do not alter the stored
                    // Andados.
                    return new HashSet<long>(guardada.Andados);
                }
                // Positions are gathered only when there is a key to store them under.
                var posNova = chave != null ? new Dictionary<long, XYZ>() : null;
                // This clock is what RedeInteiraNoTetoDeTempoD173 checks while the body walks.
                _riRelogio = Stopwatch.StartNew();
                _riCortouAgora = _riEstourouAgora = false;
                var resp = PodarRedeInteiraD173Corpo(inicio, soEstes, posNova);
                _riElems += resp.Count;
                if (_riEstourouAgora)
                {
                    _riEstouradas++;
                }
                if (chave != null)
                {
                    // An overrun result is still stored, flagged, so later lookups reuse the
                    // elements but skip its positions.
                    Artemis.BackEnd.Detalhamento.RedeInteiraDoLote.Guardar(chave, resp, posNova, _riEstourouAgora);
                }
                return resp;
            }
            finally
            {
                // Clearing the clock makes time checks outside a walk return false. The elapsed
                // ticks are added even when the body throws.
                _riRelogio = null;
                _riTicks += Stopwatch.GetTimestamp() - t0;
            }
        }

        /// <summary>O corte de tempo do PodarRedeInteiraD173Corpo: conta uma cortada por caminhada</summary>
        private bool RedeInteiraNoTetoDeTempoD173()
        {
            // With a 30000 ms cap, 30001 ms elapsed returns true. No clock, or a cap of 0 or less,
            // never cuts.
            if (_riRelogio == null || TUBO_FLUXO_RI_TETO_MS <= 0d || _riRelogio.ElapsedMilliseconds <= TUBO_FLUXO_RI_TETO_MS)
            {
                return false;
            }
            // _riCortouAgora is reset before each walk, so a walk that hits the cap many times
            // counts as one cut.
            if (!_riCortouAgora)
            {
                _riCortouAgora = true;
                _riCortadas++;
            }
            return true;
        }

        /// <summary>Vizinhos de um ponto: com a grade ligada, os da caixa do fluxo ou pelo filtro de categorias;
        /// senao (ou sem ambos) os Vizinhos de sempre</summary>
        private IEnumerable<Element> VizinhosRedeInteiraD173(XYZ p, double r)
        {
            // With the grid on, elements come from the flow box first, then from a
            // category-filtered neighbour search; the unfiltered search is the last resort.
            if (TUBO_FLUXO_RI_GRADE)
            {
                var via = ElementosNaCaixaFluxo(p.X - r, p.Y - r, p.Z - r, p.X + r, p.Y + r, p.Z + r);
                if (via != null)
                {
                    return via;
                }
                ElementFilter fC = FiltroCategoriasFluxo();
                if (fC != null)
                {
                    return ConexaoVirtual.Vizinhos(_doc, p, r, fC);
                }
            }
            return ConexaoVirtual.Vizinhos(_doc, p, r, null);
        }

        /// <summary>Relatorio da etapa da rede inteira</summary>
        private string TextoRedeInteiraD173()
        {
            // Stopwatch ticks are converted to milliseconds through Stopwatch.Frequency.
            double msPorTick = 1000d / Stopwatch.Frequency;
            return string.Format(CultureInfo.InvariantCulture,
                " = {0} andada(s) + {1} do lote (cfg tubo_fluxo_rede_inteira_lote {2}), {3} elemento(s), {4} ponta(s) livre(s), {5} busca(s) em volta das pontas {6:F0} ms (cfg tubo_fluxo_rede_inteira_grade {7}), reservatorios {8:F0} ms, total {9:F0} ms | estouradas {10} | teto de tempo {11:F0} ms: {12} cortada(s)",
                _riChamadas - _riGuardadas, _riGuardadas, TUBO_FLUXO_RI_LOTE ? "LIGADA" : "desligada",
                _riElems, _riPontas, _riBuscas, _riBuscaTicks * msPorTick, TUBO_FLUXO_RI_GRADE ? "LIGADA" : "desligada",
                _riResTicks * msPorTick, _riTicks * msPorTick,
                _riEstouradas, TUBO_FLUXO_RI_TETO_MS, _riCortadas).Replace("{", "(").Replace("}", ")");
        }

        private string PerfilRedeInteiraD173()
        {
            // Reports the total pruning time, the number of calls and how many of them came from
            // the batch cache.
            return string.Format(CultureInfo.InvariantCulture, " | rede inteira (D-173) {0:F0} ms ({1} chamada(s), {2} do lote)",
                _riTicks * 1000d / Stopwatch.Frequency, _riChamadas, _riGuardadas);
        }

        private string NomeDaPassadaInicioTubo()
        {
            // Session passes are named by their session id; every other pass is the main one.
            return _sessaoTubo != null ? "da sessao " + _sessaoTubo.Id : "principal";
        }

        private void InicioTuboComecar()
        {
            // Restarts the timer, the last-step mark and the step buffer before the start line is
            // logged.
            _inicioTuboRelogio = Stopwatch.StartNew();
            _inicioTuboUltMs = 0L;
            _inicioTuboPassos = new StringBuilder();
            LogTubo("  [TUBO-INICIO] (08/11) comecou o preparo da passada " + NomeDaPassadaInicioTubo());
        }
    }
}
