/*
 * Handles three jobs for pipe tag placement. It scores alternative tag positions against
 * annotation text and tag-head obstacles in a J0 probe, and packages candidates as CandBruta
 * records. In views that are not aligned with the model axes, it swaps a pipe fitting's projected
 * box for centre-to-connector segment obstacles. It also walks the physical piping network to
 * cache flow distances, return-pipe checks and distances from solar plates. The state these share,
 * _obstaculos, the _conTrechos counters and the return memos, is prepared by
 * ResetConexaoTrechosTubo and ZerarFluxoProjeto, so those must run before the methods that read
 * it.
 */
using System;
using System.Collections.Generic;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Builds the raw record for one fan candidate, judged against the chosen one. Only cand
        /// may be null; escolhida is dereferenced without a check. MesmaClasse needs the same
        /// variant, phase, leader flag and symbol (the same reference, or both Sym set with equal
        /// Id), and equal rotation and offset within the tolerances shown. Tier is the difference
        /// of the cabecaAnotacao flags, where null counts as 1, so it is always -1, 0 or 1.
        /// </summary>
        private static CandBruta CandBrutaTubo(PossibilidadeTagTubo cand, PossibilidadeTagTubo escolhida)
        {
            if (cand == null) return null;
            bool mesmaClasse = cand.variante == escolhida.variante
                && cand.fase == escolhida.fase
                && cand.comLeader == escolhida.comLeader
                && (ReferenceEquals(cand.sym, escolhida.sym)
                    || cand.sym != null && escolhida.sym != null && cand.sym.Sym != null && escolhida.sym.Sym != null
                       && cand.sym.Sym.Id == escolhida.sym.Sym.Id)
                && Math.Abs(cand.cosT - escolhida.cosT) <= 1e-9
                && Math.Abs(cand.sinT - escolhida.sinT) <= 1e-9
                && Math.Abs(cand.offU - escolhida.offU) <= 1e-12
                && Math.Abs(cand.offV - escolhida.offV) <= 1e-12;
            return new CandBruta
            {
                Forma = NegociacaoGlobal.FormaGiradaComReta(cand.u, cand.v, cand.cosT, cand.sinT, cand.meiaLen, cand.meiaAlt,
                    cand.comLeader, cand.ldU0, cand.ldV0, cand.ldU1, cand.ldV1),
                LeaderMm = cand.leaderMm,
                DistMm = cand.distMm,
                Piorou = CmpChaveMonotonaTubo(cand, escolhida) > 0,
                Tier = (cand.cabecaAnotacao != false ? 1 : 0) - (escolhida.cabecaAnotacao != false ? 1 : 0),
                MesmaClasse = mesmaClasse,
                ChaveNativa = NotaComReguaTubo(cand),
                Pref = cand.penalPref,
                Faixa = FaixaLeaderTubo(cand.leaderMm)
            };
        }

        /// <summary>
        /// Probes the fan of the final choice for plan p. It counts each alternative that ranks
        /// strictly better than the START position but is blocked by annotation or tag heads, and
        /// records the blocking vectors. The early returns inside the try leave before the timing
        /// and DepoisDaSondaJ0 at the end. If AntesDaSondaJ0 refuses, the probe is returned
        /// untouched.
        /// </summary>
        private SondaJ0 SondarJ0Tubo(Plano p, Dictionary<PossibilidadeTagTubo, EscolhaTuboNego> escDaFinal,
            HashSet<long> rodada, Dictionary<long, VetorJ0> cache)
        {
            SondaJ0 sonda = new SondaJ0 { Motor = "tubo", Pena = true, MargemFt = 0.0 };
            RelogioMotor relogio = RelogioMotor.StartNew();
            if (!NegociacaoGlobal.AntesDaSondaJ0(sonda)) return sonda;
            try
            {
                PossibilidadeTagTubo final = null;
                EscolhaTuboNego esc = null;
                if (p == null || !_possDoPlanoTubo.TryGetValue(p, out final) || final == null
                    || escDaFinal == null || !escDaFinal.TryGetValue(final, out esc) || esc == null
                    || esc.leque == null || esc.leque.Count == 0)
                {
                    sonda.Pulada = "sem leque (guloso)";
                    return sonda;
                }
                // idxPartida picks the START inside the fan. Without a valid START, nothing can be
                // compared, so TemStart is cleared.
                int idx = esc.idxPartida;
                if (idx < 0 || idx >= esc.leque.Count || esc.leque[idx] == null)
                {
                    sonda.TemStart = false;
                    sonda.Pulada = "sem START (sem vaga)";
                    return sonda;
                }
                PossibilidadeTagTubo start = esc.leque[idx];
                sonda.NotaStart = start.nota;
                sonda.DistStart = start.distMm;
                sonda.DistFinal = final.distMm;
                // The ring-first flag is read once and reused for every comparison in the loop.
                bool anelPrimeiro = AnelPrimeiroD388();
                foreach (PossibilidadeTagTubo alt in esc.leque)
                {
                    // Only alternatives with positive nota that CmpLimpaJ0Tubo ranks strictly
                    // below the START (a result below zero) are tested. Ties and worse ones are
                    // skipped.
                    if (alt == null || ReferenceEquals(alt, start) || alt.nota <= 0
                        || CmpLimpaJ0Tubo(alt, start, anelPrimeiro) >= 0)
                        continue;
                    sonda.Testadas++;
                    int pesoRodada;
                    List<VetorJ0> vetores = VetoresJ0Tubo(alt, esc.ignorar, rodada, cache, out pesoRodada);
                    // No blocking vectors means the alternative already fits among the heads, so
                    // it only counts as accepted.
                    if (vetores.Count == 0)
                    {
                        sonda.AceitasCabeca++;
                        continue;
                    }
                    bool soRodada = true;
                    foreach (VetorJ0 v in vetores)
                    {
                        if (!v.DaRodada) { soRodada = false; break; }
                    }
                    // The weight of obstacles from this round is taken off the alternative's
                    // score. Example: nota 5 with pesoRodada 5 gives 0. If every vector is from
                    // the round, DominaStart becomes true.
                    int nota = alt.nota - pesoRodada;
                    VetadaJ0 vetada = new VetadaJ0
                    {
                        Cabeca = NegociacaoGlobal.FormaGiradaComReta(alt.u, alt.v, alt.cosT, alt.sinT, alt.meiaLen, alt.meiaAlt,
                            false, 0.0, 0.0, 0.0, 0.0),
                        DistMm = alt.distMm,
                        Nota = nota,
                        SoRodada = soRodada,
                        Vetores = vetores
                    };
                    vetada.DominaStart = soRodada && nota <= 0;
                    if (soRodada) sonda.VetadasRodada++;
                    else sonda.VetadasOutras++;
                    NegociacaoGlobal.GuardarVetadaJ0(sonda, vetada);
                }
            }
            catch (CancelamentoDoLote)
            {
                // Batch cancellation must reach the caller. Any other failure only marks the probe
                // as skipped and still goes through the timing and DepoisDaSondaJ0.
                throw;
            }
            catch (Exception ex)
            {
                sonda.Pulada = "falhou (" + ex.GetType().Name + ")";
            }
            sonda.Ms = relogio.ElapsedMilliseconds;
            NegociacaoGlobal.DepoisDaSondaJ0(sonda);
            return sonda;
        }

        /// <summary>
        /// Orders two candidates by score, then by penalPref, then by leader band. A negative
        /// result means cand ranks lower. On the cand side the ring weight is computed fresh with
        /// PesoAnelD388 and a third argument of 0, and pesoApertoPonta is left out. The start side
        /// uses its stored pesoAnelD388 plus pesoApertoPonta.
        /// </summary>
        private static int CmpLimpaJ0Tubo(PossibilidadeTagTubo cand, PossibilidadeTagTubo start, bool anelPrimeiro)
        {
            int cmp = (cand.notaLeader + cand.notaRegua + PesoAnelD388(anelPrimeiro, cand.anel, 0))
                .CompareTo(start.notaLeader + start.notaRegua + start.pesoAnelD388 + start.pesoApertoPonta);
            if (cmp != 0) return cmp;
            cmp = cand.penalPref.CompareTo(start.penalPref);
            if (cmp != 0) return cmp;
            return FaixaLeaderTubo(cand.leaderMm).CompareTo(FaixaLeaderTubo(start.leaderMm));
        }

        /// <summary>
        /// Lists the obstacles of type TextoAnotacao or HeadTag that the candidate's rotated box
        /// really overlaps, leaving out ids in ignorar. It returns one vector per obstacle id.
        /// pesoRodada sums PesoObstaculoTubo over every colliding rectangle from this round, so an
        /// id with several rectangles adds its weight more than once.
        /// </summary>
        private List<VetorJ0> VetoresJ0Tubo(PossibilidadeTagTubo cand, HashSet<long> ignorar, HashSet<long> rodada,
            Dictionary<long, VetorJ0> cache, out int pesoRodada)
        {
            pesoRodada = 0;
            List<VetorJ0> vetores = new List<VetorJ0>();
            if (_obstaculos == null) return vetores;
            double hu = cand.aabbHU;
            double hv = cand.aabbHV;
            // The spatial query uses the axis-aligned half extents. A null result means there is
            // no index, so every obstacle is scanned by position.
            List<int> candidatos = ObstaculosNoRetanguloTubo(cand.u - hu, cand.v - hv, cand.u + hu, cand.v + hv);
            int total = candidatos == null ? _obstaculos.Count : candidatos.Count;
            List<int> colididos = new List<int>();
            for (int i = 0; i < total; i++)
            {
                int idx = candidatos == null ? i : candidatos[i];
                ObstaculoRect obst = _obstaculos[idx];
                if (obst.tipo != TipoObstaculoTubo.TextoAnotacao && obst.tipo != TipoObstaculoTubo.HeadTag) continue;
                if (ignorar != null && ignorar.Contains(obst.id)) continue;
                // The cheap AABB test goes first. The exact oriented-box test only runs when the
                // boxes overlap.
                if (TestaColisao(cand.u, cand.v, hu, hv, obst)
                    && ObbColideObstaculoTubo(cand.u, cand.v, cand.cosT, cand.sinT, cand.meiaLen, cand.meiaAlt, obst))
                    colididos.Add(idx);
            }
            HashSet<long> vistos = new HashSet<long>();
            foreach (int idx in colididos)
            {
                ObstaculoRect obst = _obstaculos[idx];
                // The kind passed is 0 for tag heads and 2 for annotation text.
                VetorJ0 vetor = NegociacaoGlobal.VetorJ0De(_doc, obst.id,
                    obst.tipo == TipoObstaculoTubo.HeadTag ? 0 : 2, rodada, cache);
                if (vetor.DaRodada) pesoRodada += PesoObstaculoTubo(obst.tipo);
                if (vistos.Add(obst.id)) vetores.Add(vetor);
            }
            return vetores;
        }

        private void CarregarFlagsConexaoTrechosTubo()
        {
            // The config value falls back to the current flag. A forced test value, when set,
            // overrides both.
            TUBO_CONEXAO_TRECHOS = LerBoolCfgTubo("tubo_conexao_trechos_fora_eixos", TUBO_CONEXAO_TRECHOS);
            if (ConexaoTrechosForcadoTeste.HasValue)
                TUBO_CONEXAO_TRECHOS = ConexaoTrechosForcadoTeste.Value;
        }

        private void ResetConexaoTrechosTubo()
        {
            // The view counts as off-axis when either its right or its up direction is not along a
            // model axis. With either vector null it counts as on-axis and no fitting is replaced.
            _conTrechosVistaFora = _right != null && _up != null
                && (!AlinhadoAEixoTubo(_right) || !AlinhadoAEixoTubo(_up));
            _conTrechosTrocadas = _conTrechosSemConector = _conTrechosSemCentro = _conTrechosOBBs = 0L;
            _conTrechosAreaCaixa = _conTrechosAreaTrechos = 0.0;
        }

        internal static bool AlinhadoAEixoTubo(XYZ d)
        {
            // Expects a unit vector. It is on an axis when one component is almost 1. Example:
            // (0.7071, 0.7071, 0) has a largest component of 0.7071, so it is not aligned.
            return Math.Max(Math.Abs(d.X), Math.Max(Math.Abs(d.Y), Math.Abs(d.Z))) > 0.999999;
        }

        // Vista fora dos eixos: a conexao vira trechos centro->conector na malha, em vez da caixa projetada.
        private bool ConexaoPorTrechosTubo(Element el, BuiltInCategory cat, string rotulo)
        {
            // Returning false leaves the fitting to the projected-box path. Only pipe fittings in
            // an off-axis view with the flag on are replaced.
            if (cat != BuiltInCategory.OST_PipeFitting || !TUBO_CONEXAO_TRECHOS || !_conTrechosVistaFora)
                return false;
            FamilyInstance fi = el as FamilyInstance;
            LocationPoint lp = fi != null ? fi.Location as LocationPoint : null;
            if (lp == null)
            {
                _conTrechosSemCentro++;
                return false;
            }
            // Connector data is stored flat as triples of u, v and half width, in the layout
            // TrechosDaConexaoUv reads.
            List<double> pontas = new List<double>();
            try
            {
                ConnectorManager cm = fi.MEPModel != null ? fi.MEPModel.ConnectorManager : null;
                if (cm != null)
                {
                    foreach (Connector con in cm.Connectors)
                    {
                        if (con.ConnectorType == ConnectorType.End || con.ConnectorType == ConnectorType.Curve)
                        {
                            double pu, pv;
                            UvDePt(con.Origin, out pu, out pv);
                            pontas.Add(pu);
                            pontas.Add(pv);
                            pontas.Add(MeiaLarguraDaPontaTubo(con));
                        }
                    }
                }
            }
            catch
            {
                // One failing connector drops all the triples collected so far, so the fitting
                // falls back to its box instead of getting partial segments.
                pontas.Clear();
            }
            if (pontas.Count == 0)
            {
                _conTrechosSemConector++;
                return false;
            }
            double cu, cv;
            UvDePt(lp.Point, out cu, out cv);
            List<double[]> trechos = TrechosDaConexaoUv(cu, cv, pontas.ToArray());
            long id = ElementIdCompat.ValorId(el.Id);
            foreach (double[] t in trechos)
            {
                // Every segment becomes its own oriented obstacle under the fitting's element id.
                // 4·halfLen·halfWidth is the full area of the rectangle, which is added up for the
                // summary ratio.
                _obstaculos.Add(ObstaculoRect.FromOBB(t[0], t[1], t[2], t[3], t[4], id));
                _conTrechosAreaTrechos += 4.0 * t[2] * t[3];
            }
            _rotuloObst[id] = rotulo;
            _conTrechosOBBs += trechos.Count;
            _conTrechosTrocadas++;
            // The projected box area is only summed for fittings that were replaced, so the
            // percentage compares like with like.
            var caixa = BbParaUv(CacheDaVista.Bb(el, _view));
            if (caixa.HasValue)
                _conTrechosAreaCaixa += Math.Abs((caixa.Value.Item3 - caixa.Value.Item1) * (caixa.Value.Item4 - caixa.Value.Item2));
            return true;
        }

        /// <summary>
        /// The half width comes first from the outer diameter of a connected element. If none is
        /// found, it comes from the connector's own profile: its radius if round, otherwise half of
        /// the larger of width and height. Errors in either source are ignored. The result is
        /// scaled by TUBO_CONEXAO_BOLSA and never drops below MmP(0.5).
        /// </summary>
        private double MeiaLarguraDaPontaTubo(Connector c)
        {
            double meia = 0.0;
            try
            {
                foreach (Connector r in c.AllRefs)
                {
                    Parameter p = r.Owner != null ? r.Owner.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER) : null;
                    if (p != null && p.HasValue && p.AsDouble() > 0.0)
                    {
                        meia = p.AsDouble() * 0.5;
                        break;
                    }
                }
            }
            catch
            {
            }
            if (meia <= 0.0)
            {
                try
                {
                    meia = c.Shape == ConnectorProfileType.Round ? c.Radius : Math.Max(c.Width, c.Height) * 0.5;
                }
                catch
                {
                }
            }
            return Math.Max(meia * TUBO_CONEXAO_BOLSA, MmP(0.5));
        }

        /// <summary>
        /// Turns each (u, v, half width) triple into an oriented box {centre u, centre v, half
        /// length, half width, angle} for the segment from the fitting centre to the connector.
        /// Example: centre (0,0) with an end at (2,0) and half width 0.1 gives {1, 0, 1, 0.1, 0}.
        /// An extra square at the centre, using the largest half width, covers the joint, giving
        /// {0, 0, 0.1, 0.1, 0} here.
        /// </summary>
        internal static List<double[]> TrechosDaConexaoUv(double cu, double cv, double[] pontas)
        {
            List<double[]> trechos = new List<double[]>();
            double maiorMeia = 0.0;
            // A trailing incomplete triple is ignored, because each step needs three values.
            for (int i = 0; i + 2 < pontas.Length; i += 3)
            {
                double pu = pontas[i];
                double pv = pontas[i + 1];
                double meia = pontas[i + 2];
                if (meia > maiorMeia) maiorMeia = meia;
                double du = pu - cu;
                double dv = pv - cv;
                double comp = Math.Sqrt(du * du + dv * dv);
                // A connector sitting on the centre would give a zero-length segment, so it adds
                // no segment. Its half width still counts toward the centre square.
                if (!(comp < 1e-9))
                    trechos.Add(new double[] { (cu + pu) * 0.5, (cv + pv) * 0.5, comp * 0.5, meia, Math.Atan2(dv, du) });
            }
            if (maiorMeia > 0.0)
                trechos.Add(new double[] { cu, cv, maiorMeia, maiorMeia, 0.0 });
            return trechos;
        }

        private string ResumoConexaoTrechosTubo()
        {
            if (!TUBO_CONEXAO_TRECHOS)
                return "[TUBO-CONEXAO-TRECHOS] (23/10) DESLIGADO (cfg tubo_conexao_trechos_fora_eixos=false) - conexao pela caixa projetada";
            if (!_conTrechosVistaFora)
                return "[TUBO-CONEXAO-TRECHOS] (23/10) vista NOS eixos do modelo - conexao pela caixa (ja e a peca), nada trocado";
            // With no box area recorded, the percentage is NaN instead of a division by zero.
            double pct = _conTrechosAreaCaixa > 0.0 ? 100.0 * _conTrechosAreaTrechos / _conTrechosAreaCaixa : double.NaN;
            return string.Format(
                "[TUBO-CONEXAO-TRECHOS] (23/10) vista FORA dos eixos: {0} conexao(oes) pelos trechos centro->conector ({1} OBB(s)), area dos trechos {2:0}% da caixa projetada | ficaram pela caixa: {3} sem conector fisico, {4} sem LocationPoint - cfg tubo_conexao_trechos_fora_eixos",
                _conTrechosTrocadas, _conTrechosOBBs, pct, _conTrechosSemConector, _conTrechosSemCentro);
        }

        private void ZerarFluxoProjeto()
        {
            // Both flow flags default to on. The cached flow and the counters are cleared for the
            // new run.
            TUBO_FLUXO_PROJETO = LerBoolCfgTubo("tubo_fluxo_projeto", true);
            _fluxoProjeto = null;
            _fluxoProjetoReaproveitado = false;
            _projEntrada = _projSaida = _projSem = 0;
            TUBO_FLUXO_RETORNO = LerBoolCfgTubo("tubo_fluxo_retorno", true);
            _retCortes = _placaLigacoes = _placaVoltas = 0;
            // The return memos are created only here in this code, so this must run before
            // TuboDeRetornoNoProjeto or JuntaRetornoNoProjeto is used.
            _memoTuboRetorno = new Dictionary<long, bool>();
            _memoJuntaRetorno = new Dictionary<long, bool>();
        }

        /// <summary>
        /// The key for the shared flow store joins the document path and title. If reading them
        /// throws, the key is an empty string.
        /// </summary>
        private static string ChaveDocFluxo(Document d)
        {
            try
            {
                return d.PathName + "|" + d.Title;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the project flow distances by element id, or null when the feature is off or the
        /// result is empty. It looks first in the instance field, then in the store shared by
        /// document key, and only then computes the result.
        /// </summary>
        private Dictionary<long, int> DistanciasDoProjeto()
        {
            if (!TUBO_FLUXO_PROJETO) return null;
            if (_fluxoProjeto != null)
                return _fluxoProjeto.Dist.Count > 0 ? _fluxoProjeto.Dist : null;
            string chave = ChaveDocFluxo(_doc);
            FluxoDoProjeto.Calculo guardado = FluxoDoProjeto.Guardado(chave);
            if (guardado != null)
            {
                _fluxoProjeto = guardado;
                _fluxoProjetoReaproveitado = true;
                // A reused result counts another use and is marked as reused for the log.
                guardado.Usos++;
            }
            else
            {
                try
                {
                    _fluxoProjeto = CalcularFluxoDoProjeto();
                }
                catch (Exception ex)
                {
                    LogTubo("  [TUBO-FLUXO-PROJETO] ERRO andando o projeto (a borda segue a regra de antes): " + ex.Message);
                    // A failed walk still stores an empty result under the key, so later calls for
                    // the same document get null without walking again.
                    _fluxoProjeto = new FluxoDoProjeto.Calculo();
                }
                _fluxoProjeto.Usos = 1;
                FluxoDoProjeto.Guardar(chave, _fluxoProjeto);
            }
            return _fluxoProjeto.Dist.Count > 0 ? _fluxoProjeto.Dist : null;
        }

        /// <summary>
        /// Walks pass through pipes and other MEP curves, pipe fittings and pipe accessories. Any
        /// other element ends a path.
        /// </summary>
        private static bool AtravessaNoProjeto(Element e)
        {
            if (e is MEPCurve) return true;
            long cat = e.Category != null ? ElementIdCompat.ValorId(e.Category.Id) : 0L;
            return cat == (long)BuiltInCategory.OST_PipeFitting || cat == (long)BuiltInCategory.OST_PipeAccessory;
        }

        /// <summary>
        /// True for a non-curve element that has both a domestic cold water and a domestic hot
        /// water piping connector, as a mixer does. A connector that throws is skipped.
        /// </summary>
        private bool MisturaFriaEQuente(Element e)
        {
            if (e is MEPCurve) return false;
            bool temFria = false;
            bool temQuente = false;
            ConnectorManager cm = ConectoresDoFluxo(e);
            if (cm == null) return false;
            foreach (Connector con in cm.Connectors)
            {
                try
                {
                    if (con.Domain != Domain.DomainPiping) continue;
                    PipeSystemType sistema = con.PipeSystemType;
                    if (sistema == PipeSystemType.DomesticColdWater) temFria = true;
                    else if (sistema == PipeSystemType.DomesticHotWater) temQuente = true;
                }
                catch
                {
                }
            }
            return temFria && temQuente;
        }

        /// <summary>
        /// Yields the physical owners on the other side of each connected piping connector, leaving
        /// out systems and the element itself. A neighbour joined through two connectors is yielded
        /// twice.
        /// </summary>
        private IEnumerable<Element> VizinhosFisicosProjeto(Element e)
        {
            ConnectorManager cm = ConectoresDoFluxo(e);
            if (cm == null) yield break;
            long id = ElementIdCompat.ValorId(e.Id);
            foreach (Connector con in cm.Connectors)
            {
                List<Element> donos = null;
                try
                {
                    if (con.Domain != Domain.DomainPiping || !con.IsConnected) continue;
                    // The owners are gathered inside the try and yielded after it, because C# does
                    // not allow yield return inside a try block that has a catch.
                    donos = new List<Element>();
                    foreach (Connector r in con.AllRefs)
                    {
                        Element dono = r.Owner;
                        if (dono != null && !(dono is MEPSystem) && ElementIdCompat.ValorId(dono.Id) != id
                            && (r.ConnectorType & ConnectorType.Physical) != 0)
                            donos.Add(dono);
                    }
                }
                catch
                {
                }
                if (donos != null)
                {
                    foreach (Element dono in donos)
                        yield return dono;
                }
            }
        }

        /// <summary>
        /// A pipe is a return pipe when the display value of its system type passes
        /// RedeFluxoVista.EhNomeRetorno. The answer is memoised per id, and a read error is stored
        /// as false.
        /// </summary>
        private bool TuboDeRetornoNoProjeto(Element e)
        {
            if (!(e is MEPCurve)) return false;
            long id = ElementIdCompat.ValorId(e.Id);
            bool retorno;
            if (_memoTuboRetorno.TryGetValue(id, out retorno)) return retorno;
            retorno = false;
            try
            {
                Parameter p = e.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
                if (p != null && p.HasValue)
                    retorno = RedeFluxoVista.EhNomeRetorno(p.AsValueString());
            }
            catch
            {
            }
            _memoTuboRetorno[id] = retorno;
            return retorno;
        }

        /// <summary>
        /// True when the cluster of connected fittings and accessories around f touches both a
        /// return pipe and a pipe that is not a return pipe. Only the starting fitting's result is
        /// memoised.
        /// </summary>
        private bool JuntaRetornoNoProjeto(Element f)
        {
            if (f == null || f is MEPCurve || !AtravessaNoProjeto(f)) return false;
            long id = ElementIdCompat.ValorId(f.Id);
            bool resultado;
            if (_memoJuntaRetorno.TryGetValue(id, out resultado)) return resultado;
            HashSet<long> visitados = new HashSet<long> { id };
            Stack<Element> pilha = new Stack<Element>();
            pilha.Push(f);
            bool temRetorno = false;
            bool temOutro = false;
            // The search stops once 16 elements have been visited. A large cluster is judged only
            // by the pipes seen up to that point.
            while (pilha.Count > 0 && visitados.Count < 16)
            {
                foreach (Element viz in VizinhosFisicosProjeto(pilha.Pop()))
                {
                    if (viz is MEPCurve)
                    {
                        if (TuboDeRetornoNoProjeto(viz)) temRetorno = true;
                        else temOutro = true;
                    }
                    else if (AtravessaNoProjeto(viz) && visitados.Add(ElementIdCompat.ValorId(viz.Id)))
                    {
                        pilha.Push(viz);
                    }
                }
            }
            resultado = temRetorno && temOutro;
            _memoJuntaRetorno[id] = resultado;
            return resultado;
        }

        // BFS de distancia a partir da saida mais alta de cada placa solar.
        private void CalcularVoltaDaPlaca(FluxoDoProjeto.Calculo calc)
        {
            Dictionary<long, int> dist = new Dictionary<long, int>();
            Queue<Element> fila = new Queue<Element>();
            foreach (Element el in new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_PlumbingFixtures).WhereElementIsNotElementType())
            {
                FamilyInstance fi = el as FamilyInstance;
                if (fi == null || fi.Symbol == null
                    || !RedeFluxoVista.EhNomePlacaSolar(fi.Symbol.FamilyName, fi.Symbol.Name)
                    || EhReservatorioFluxoD347(el))
                    continue;
                ConnectorManager cm = ConectoresDoFluxo(el);
                if (cm == null) continue;
                Connector maisAlto = null;
                foreach (Connector con in cm.Connectors)
                {
                    try
                    {
                        if (con.Domain == Domain.DomainPiping && con.IsConnected)
                        {
                            // The highest connected piping connector, by Z, is taken as the
                            // plate's outlet. A plate with no connected piping connector is not
                            // counted.
                            if (maisAlto == null || con.Origin.Z > maisAlto.Origin.Z)
                                maisAlto = con;
                        }
                    }
                    catch
                    {
                    }
                }
                if (maisAlto == null) continue;
                calc.Placas++;
                long idPlaca = ElementIdCompat.ValorId(el.Id);
                foreach (Connector r in maisAlto.AllRefs)
                {
                    Element dono = r.Owner;
                    if (dono == null || dono is MEPSystem || ElementIdCompat.ValorId(dono.Id) == idPlaca
                        || (r.ConnectorType & ConnectorType.Physical) == 0)
                        continue;
                    long idDono = ElementIdCompat.ValorId(dono.Id);
                    if (!dist.ContainsKey(idDono))
                    {
                        // Direct neighbours of the outlet get distance 1. Only elements the walk
                        // can pass through are queued to go further.
                        dist[idDono] = 1;
                        if (AtravessaNoProjeto(dono)) fila.Enqueue(dono);
                    }
                }
            }
            while (fila.Count > 0)
            {
                Element atual = fila.Dequeue();
                int d = dist[ElementIdCompat.ValorId(atual.Id)];
                foreach (Element viz in VizinhosFisicosProjeto(atual))
                {
                    long idViz = ElementIdCompat.ValorId(viz.Id);
                    if (dist.ContainsKey(idViz)) continue;
                    // Every neighbour reached gets a distance. A mixer of cold and hot water is
                    // given its distance but is not expanded, so the walk stops there.
                    dist[idViz] = d + 1;
                    if (AtravessaNoProjeto(viz) && !MisturaFriaEQuente(viz))
                        fila.Enqueue(viz);
                }
            }
            // An empty result is stored as null, not as an empty dictionary.
            calc.DistPlaca = dist.Count > 0 ? dist : null;
        }

        /// <summary>
        /// Works like VizinhosFisicosProjeto but follows only connectors whose flow direction is
        /// Out, so it yields the elements downstream of the element's outlets.
        /// </summary>
        private IEnumerable<Element> VizinhosDaSaidaDoMisturador(Element e)
        {
            ConnectorManager cm = ConectoresDoFluxo(e);
            if (cm == null) yield break;
            long id = ElementIdCompat.ValorId(e.Id);
            foreach (Connector con in cm.Connectors)
            {
                List<Element> donos = null;
                try
                {
                    if (con.Domain != Domain.DomainPiping || !con.IsConnected || con.Direction != FlowDirectionType.Out) continue;
                    donos = new List<Element>();
                    foreach (Connector r in con.AllRefs)
                    {
                        Element dono = r.Owner;
                        if (dono != null && !(dono is MEPSystem) && ElementIdCompat.ValorId(dono.Id) != id
                            && (r.ConnectorType & ConnectorType.Physical) != 0)
                            donos.Add(dono);
                    }
                }
                catch
                {
                }
                if (donos != null)
                {
                    foreach (Element dono in donos)
                        yield return dono;
                }
            }
        }
    }
}
