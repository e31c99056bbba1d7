/*
 * Does two jobs for the pipe detailing. The first is to re-center leaderless pipe tags, over
 * several measured passes, in views that are not aligned with the model axes, and then log a
 * summary of that work. The second is to decide which plumbing fixtures are water tanks that act
 * as flow sources, and to count how the network connects to them. Tag correction takes the queue
 * _d343Fila, which is filled elsewhere, measures which planes show inverted text, moves the tags,
 * and leaves counters for LogResumoD343Tubo. Reservoir state is reset by ZerarReservatorioD347,
 * and every helper rebuilds it lazily if it is still null. Classification is cached per element
 * Id, and ResumoReservatorioD347 formats all the counters. A static helper picks a reliable 3D
 * height.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;

namespace DetalharTubos
{
    public partial class Detalhamento
    {
        // pós-passo D-343: corrige, em voltas, o centro das tags SEM leader nas
        // vistas fora dos eixos do modelo; na planta / corte alinhado nada muda.
        private void CorrigirCentroIterativoD343Tubo()
        {
            // The finally block clears _d343Fila on every exit, including the early returns below
            // and any swallowed exception, so a queued tag is handled by one call only.
            try
            {
                if (_d343Fila == null || _d343Fila.Count == 0) return;
                // Missing view axes, or a view aligned with the model axes, leave the tags
                // untouched. The flag only selects the mode text written by LogResumoD343Tubo.
                if (_right == null || _up == null || VistaNosEixosDoModeloTubo())
                {
                    _d343Planta = true; return;
                }
                // The config key defaults to true, so the correction runs unless it is explicitly
                // turned off.
                if (!LerBoolCfgTubo("tubo_correcao_iterativa_3d", true))
                {
                    _d343Desligado = true; return;
                }
                double TolFt = MmP(0.05);  // tolerância de convergência: 0,05 mm no papel
                List<KeyValuePair<KeyValuePair<Plano, IndependentTag>, EstadoCorrecaoD343Tubo>> cortes =
                    new List<KeyValuePair<KeyValuePair<Plano, IndependentTag>, EstadoCorrecaoD343Tubo>>();
                // Null planes, null tags and tags whose element is no longer valid are dropped
                // here. Only the survivors get a fresh correction state and are added to
                // _d343Tags.
                foreach (KeyValuePair<Plano, IndependentTag> it in _d343Fila)
                {
                    if (it.Key == null || it.Value == null || !it.Value.IsValidObject) continue;
                    KeyValuePair<KeyValuePair<Plano, IndependentTag>, EstadoCorrecaoD343Tubo> slot =
                        new KeyValuePair<KeyValuePair<Plano, IndependentTag>, EstadoCorrecaoD343Tubo>(it, new EstadoCorrecaoD343Tubo());
                    cortes.Add(slot);
                }
                _d343Tags += cortes.Count;
                if (cortes.Count == 0) return;
                // Regenerates so that the bounding boxes and head positions read below match the
                // current model. Every Regenerate in this method is counted for the log.
                _doc.Regenerate();
                _d343Regens++;
                // mede o meio e detecta o texto invertido antes de mover
                DetectarTextoInvertidoD343(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(cortes, x => x.Key)));
                // Runs passes 0 to 6, and each pass measures every unfinished tag. A tag can move
                // at most six times (passes 0 to 5). Pass 6 only measures the effect of the last
                // move.
                for (int volta = 0; volta <= 6; volta++)
                {
                    bool movida = false;
                    foreach (KeyValuePair<KeyValuePair<Plano, IndependentTag>, EstadoCorrecaoD343Tubo> it in cortes)
                    {
                        EstadoCorrecaoD343Tubo est = it.Value;
                        if (est.Feito) continue;
                        Plano p = it.Key.Key;
                        IndependentTag tag = it.Key.Value;
                        double cu, cv, ncu, ncv;
                        // A tag whose center cannot be read is marked finished and is never
                        // measured again.
                        if (!CentroAtualD343Tubo(p, tag, out cu, out cv)) { est.Feito = true; continue; }
                        RegistrarRealizadoD343Tubo(est, cu, cv);
                        // When ProximoMovimentoD343Tubo reports no move, the tag is skipped in
                        // this pass but remains eligible in the next one.
                        if (!ProximoMovimentoD343Tubo(est, p.UTag, p.VTag, cu, cv, TolFt, out ncu, out ncv)) continue;
                        if (volta == 6) { est.Pendente = false; continue; }  // já não cabia movimento: ficou o que ficou
                        MoverTagD343Tubo(p, tag, ncu, ncv);
                        movida = true;
                    }
                    // If no tag moved, the next pass would repeat the same measurements, so the
                    // loop stops early. Otherwise it regenerates so the next pass measures the new
                    // positions.
                    if (!movida) break;
                    _doc.Regenerate();
                    _d343Regens++;
                }
                // volta ao melhor ponto já medido quando o erro final piorou
                bool voltou = false;
                // VoltarAoMelhorD343Tubo decides for each tag whether to return it to the best
                // point measured. The final residual is then set to that best value without
                // measuring again.
                foreach (KeyValuePair<KeyValuePair<Plano, IndependentTag>, EstadoCorrecaoD343Tubo> it in cortes)
                {
                    double vu, vv;
                    if (!VoltarAoMelhorD343Tubo(it.Value, TolFt, out vu, out vv)) continue;
                    MoverTagD343Tubo(it.Key.Key, it.Key.Value, vu, vv);
                    it.Value.ResFim = it.Value.MelhorRes;
                    _d343Voltaram++;
                    voltou = true;
                }
                // One extra Regenerate happens, and only when at least one tag was moved back.
                if (voltou)
                {
                    _doc.Regenerate();
                    _d343Regens++;
                }
                // Tallies each tag. Zero steps counts as already in place, and any step counts as
                // corrected. A final residual above TolFt counts as not converged. Residuals pass
                // through FtParaMmPapel, a NaN (never measured) counts as 0, and only the maxima
                // are kept. For example, residuals of 0.02 and 0.08 mm give a maximum of 0.08.
                foreach (KeyValuePair<KeyValuePair<Plano, IndependentTag>, EstadoCorrecaoD343Tubo> it in cortes)
                {
                    EstadoCorrecaoD343Tubo est = it.Value;
                    _d343Passos += est.Passos;
                    if (est.Passos == 0) _d343JaNoLugar++; else _d343Corrigidas++;
                    if (!double.IsNaN(est.ResFim) && est.ResFim > TolFt) _d343SemConvergir++;
                    double vIni = double.IsNaN(est.ResIni) ? 0 : FtParaMmPapel(est.ResIni);
                    double vFim = double.IsNaN(est.ResFim) ? 0 : FtParaMmPapel(est.ResFim);
                    if (vIni > _d343ResIniMax) _d343ResIniMax = vIni;
                    if (vFim > _d343ResFimMax) _d343ResFimMax = vFim;
                }
            }
            catch { }
            finally
            {
                if (_d343Fila != null) _d343Fila.Clear();
            }
        }

        // D-343 (item 3b): mede o desvio da cabeça da tag em relação ao centro da
        // caixa do texto, na perpendicular do tubo, e marca os planos cujo texto
        // sai invertido no tubo em pé.
        private void DetectarTextoInvertidoD343(List<KeyValuePair<Plano, IndependentTag>> itens)
        {
            // The set is replaced on every call, so marks from an earlier run do not carry over.
            // It stays empty if the measurement throws.
            _d343Invertidos = new HashSet<Plano>();
            try
            {
                List<Tuple<Plano, double, long>> meios = new List<Tuple<Plano, double, long>>();
                foreach (KeyValuePair<Plano, IndependentTag> it in itens)
                {
                    Plano p = it.Key;
                    IndependentTag tag = it.Value;
                    // Only planes accepted by PlanoDoMeioTubo are measured, and tags without a
                    // bounding box in the view are skipped.
                    if (p == null || tag == null || !PlanoDoMeioTubo(p)) continue;
                    System.Nullable<ValueTuple<double,double,double,double>> bb = BbParaUv(tag.get_BoundingBox(_view));
                    if (!bb.HasValue) continue;
                    double ph, pv;
                    UvDePt(tag.TagHeadPosition, out ph, out pv);
                    double pu, pw;
                    Artemis.FrontEnd.Shared.PosicaoTagTubo.PerpDaTela(p.DuDir, p.DvDir, out pu, out pw);
                    // The box center is the midpoint of Item1/Item3 in U and of Item2/Item4 in V.
                    // The deviation is the head-to-center offset projected on the screen
                    // perpendicular of the pipe direction. For example, head (1.0, 2.0), center
                    // (1.0, 1.9) and perpendicular (0, 1) give 0.1; the sign tells which side of
                    // the text the head lies on.
                    double cu = (bb.Value.Item1 + bb.Value.Item3) / 2.0;
                    double cv = (bb.Value.Item2 + bb.Value.Item4) / 2.0;
                    double desvio = (ph - cu) * pu + (pv - cv) * pw;
                    long idTipo = p.Sym != null ? Autodesk.Revit.DB.ElementIdCompat.ValorId(p.Sym.Id) : -1;
                    meios.Add(Tuple.Create(p, desvio, idTipo));
                }
                _d343MeioMedidos += meios.Count;
                double tol = MmP(0.05);
                // Each deviation is checked against the sign predicted from the pipe direction and
                // the head offset. A predicted sign of 0 is counted as having no reference. Planes
                // judged inverted by TextoInvertidoNoEmPeD343 go into _d343Invertidos.
                for (int z = 0; z < meios.Count; z++)
                {
                    Plano p = meios[z].Item1;
                    int sinal = SinalPrevistoDoTextoD343(p.DuDir, p.DvDir, p.HeadOffU, p.HeadOffV, tol);
                    if (sinal == 0) _d343RefSemReferencia++;
                    if (TextoInvertidoNoEmPeD343(p.DuDir, meios[z].Item2, sinal, tol))
                    {
                        _d343Invertidos.Add(p);
                        _d343InvertidosN++;
                    }
                }
            }
            catch { }
        }

        private void LogResumoD343Tubo()
        {
            // The two log steps sit in separate try blocks. If building the no-tag summary
            // (written for any view that is not a plan) fails, the D343 line is still written.
            try { if (!(_view is ViewPlan)) LogTubo(ResumoSemTagD343()); } catch { }
            try
            {
                // The mode follows the early exits of CorrigirCentroIterativoD343Tubo. "Disabled
                // by config" takes precedence over "plan / aligned view"; any other case means the
                // correction ran.
                string modo = _d343Desligado ? "DESLIGADA (cfg tubo_correcao_iterativa_3d=false: o passo unico de antes)"
                             : _d343Planta ? "planta / corte alinhado: nada (o passo unico de sempre)"
                             : "LIGADA (fora dos eixos do modelo)";
                // The tolerance is printed as the literal 0.05, which matches the MmP(0.05) used
                // as TolFt. The warning suffix appears only when some tag ended above that
                // tolerance.
                string log = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "  [TUBO-D343] correcao iterativa do centro das tags SEM leader: " + modo
                    + " | {0} tag(s): {1} ja no lugar, {2} corrigida(s) em {3} movimento(s), "
                    + "{4} Regenerate(s) | erro do centro ANTES max {5:0.00} mm -> DEPOIS max "
                    + "{6:0.00} mm (tolerancia {7:0.00}; {8} acima dela{9}) | {10} voltaram ao "
                    + "melhor visto | (18/10, item 3b) Meio: {11} medido(s), {12} com o texto "
                    + "INVERTIDO no tubo em pe (cabeca espelhada: a seta no eixo), {13} sem "
                    + "referencia fora do em pe (+1)",
                    _d343Tags, _d343JaNoLugar, _d343Corrigidas, _d343Passos, _d343Regens,
                    _d343ResIniMax, _d343ResFimMax, 0.05, _d343SemConvergir,
                    _d343SemConvergir > 0 ? " - AVISO: nao convergiu, ficou o melhor visto; ver [TUBO-D191] 'caixa x plano'" : "",
                    _d343Voltaram, _d343MeioMedidos, _d343InvertidosN, _d343RefSemReferencia);
                LogTubo(log);
            }
            catch { }
        }

        // D-347: reservatório (caixa d'água) como FONTE do fluxo da rede.
        private void ZerarReservatorioD347()
        {
            // Resets all reservoir state for a new scan. Setting _reservatoriosDocD347 to null
            // forces the fixture list to be collected again. Clearing the read flag makes the
            // sigla table load again on the next classification.
            _tabelaSiglaPecaD347 = null;
            _tabelaSiglaPecaD347Lida = false;
            _reservatorioD347 = new Dictionary<long, bool>();
            _reservatoriosFonteD347 = new HashSet<long>();
            _ligacoesReservatorioD347 = _desempatesReservatorioD347 = _pecasAvaliadasD347 = _falhasD347 = 0;
            _redesD347 = _redesComReservatorioD347 = _virtuaisReservatorioD347 = 0;
            _pontasNaCaixaD347 = 0;
            _foraDaVistaD347 = 0;
            _entreReservatoriosD347 = 0;
            _misturadorRedeInteiraD347 = 0;
            _misturadorSaidaD347 = 0;
            _misturadorRamalD0811 = 0;
            _saidasJuncaoD347 = new HashSet<string>();
            _saidasContemD347 = new HashSet<string>();
            _dentroD347 = new HashSet<long>();
            _reservatoriosDocD347 = null;
        }

        // os reservatórios do documento, lidos uma vez por varrimento
        private List<Element> ReservatoriosDoDocD347()
        {
            // The reservoir helpers call ZerarReservatorioD347 whenever one of their collections
            // is still null, so it does not matter which helper is called first.
            if (_reservatorioD347 == null) ZerarReservatorioD347();
            if (_reservatoriosDocD347 != null) return _reservatoriosDocD347;
            // The list is assigned before collecting, so if the enumeration throws, the partial
            // list is cached and returned. This method never returns null.
            _reservatoriosDocD347 = new List<Element>();
            try
            {
                // Only instances in the plumbing fixtures category are candidates. Each one is
                // classified through EhReservatorioFluxoD347, which also fills that method's
                // per-Id cache.
                foreach (Element el in new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_PlumbingFixtures).WhereElementIsNotElementType())
                {
                    if (EhReservatorioFluxoD347(el)) _reservatoriosDocD347.Add(el);
                }
            }
            catch { }
            return _reservatoriosDocD347;
        }

        private void SomarLigacoesSaidasD347(IEnumerable<string> ligacoes, IEnumerable<long> dentro)
        {
            if (_saidasJuncaoD347 == null) ZerarReservatorioD347();
            if (ligacoes != null)
            {
                foreach (string lig in ligacoes)
                {
                    // The key is the text up to the second '|', or the whole string if it has
                    // fewer than two. For example, '12|3|juncao' gives the key '12|3' and goes to
                    // the junction set. Sets keep keys distinct, so a repeated connection counts
                    // once in the summary.
                    int p1 = lig.IndexOf('|');
                    int p2 = p1 < 0 ? -1 : lig.IndexOf('|', p1 + 1);
                    string chave = p2 < 0 ? lig : lig.Substring(0, p2);
                    if (lig.IndexOf("|juncao", StringComparison.Ordinal) >= 0) _saidasJuncaoD347.Add(chave);
                    else _saidasContemD347.Add(chave);
                }
            }
            if (dentro != null)
            {
                // Ids are added to _dentroD347, the same set that ReservatorioQueContemD347 adds
                // to.
                foreach (long id in dentro) _dentroD347.Add(id);
            }
        }

        // reservatório cuja saída LIVRE fica na junção do conector `c` do elemento
        // `e` (até 50 mm, ou dentro da caixa do elemento e mais perto de `c`)
        private Element ReservatorioNaJuncaoD347(Element e, Connector c)
        {
            try
            {
                // Flow pieces, elements inside a reservoir and elements touching something inside
                // one never get a junction reservoir.
                if (e == null || c == null || EhPecaFluxo(e)) return null;
                if (DentroDeReservatorioD347(e)) return null;
                if (TocaDentroD347(e)) return null;
                try
                {
                    // The element is also rejected when anything connected at `c` is inside, or
                    // touches inside, a reservoir; systems and `e` itself are ignored. Connector
                    // errors at this step are swallowed and the search continues.
                    if (c.IsConnected)
                    {
                        foreach (Connector r in c.AllRefs)
                        {
                            Element dono = r.Owner;
                            if (dono == null || dono is MEPSystem || dono.Id == e.Id) continue;
                            if (DentroDeReservatorioD347(dono) || TocaDentroD347(dono)) return null;
                        }
                    }
                }
                catch { }
                // Distances are in feet: 50/304.8 and 5/304.8.
                double raio = 0.16404199475065617;  // 50 mm
                double folga = 0.016404199475065617;  // 5 mm
                BoundingBoxXYZ bb = null;
                try { bb = e.get_BoundingBox(null); } catch { }
                // Reservoirs are scanned in collection order and the first match is returned. Only
                // unconnected piping connectors, meaning free outlets, are candidates.
                foreach (Element res in ReservatoriosDoDocD347())
                {
                    ConnectorManager cm = ConectoresDoFluxo(res);
                    if (cm == null) continue;
                    foreach (Connector saida in cm.Connectors)
                    {
                        try
                        {
                            if (saida.Domain != Domain.DomainPiping || saida.IsConnected) continue;
                            XYZ o = saida.Origin;
                            if (o.DistanceTo(c.Origin) <= raio) return res;
                            // Handles an outlet that is more than 50 mm away but inside the
                            // element box grown by 5 mm. It belongs to `c` only if `c` is the
                            // element's nearest connector to it, with 1e-9 ft allowing ties.
                            if (bb != null
                                && o.X >= bb.Min.X - folga && o.X <= bb.Max.X + folga
                                && o.Y >= bb.Min.Y - folga && o.Y <= bb.Max.Y + folga
                                && o.Z >= bb.Min.Z - folga && o.Z <= bb.Max.Z + folga)
                            {
                                double dMeu = o.DistanceTo(c.Origin);
                                double dMin = double.MaxValue;
                                ConnectorManager cmE = ConectoresDoFluxo(e);
                                if (cmE != null)
                                {
                                    foreach (Connector ce in cmE.Connectors)
                                    {
                                        try
                                        {
                                            double d = o.DistanceTo(ce.Origin);
                                            if (d < dMin) dMin = d;
                                        }
                                        catch { }
                                    }
                                }
                                if (dMeu <= dMin + 1e-9) return res;
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return null;
        }

        // o elemento está ligado a algo que fica dentro de um reservatório
        private bool TocaDentroD347(Element e)
        {
            try
            {
                // Returns true as soon as one connected neighbour lies inside a reservoir; systems
                // and the element itself are ignored. Any exception gives false.
                ConnectorManager cm = ConectoresDoFluxo(e);
                if (cm == null) return false;
                foreach (Connector con in cm.Connectors)
                {
                    if (!con.IsConnected) continue;
                    foreach (Connector r in con.AllRefs)
                    {
                        Element dono = r.Owner;
                        if (dono != null && !(dono is MEPSystem) && dono.Id != e.Id && DentroDeReservatorioD347(dono)) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        private bool DentroDeReservatorioD347(Element o)
        {
            // Because aceitaPeca is false, a flow piece is never reported as inside.
            return ReservatorioQueContemD347(o, false) != null;
        }

        // reservatório cuja caixa (com folga de 10 mm) contém a caixa do elemento
        private Element ReservatorioQueContemD347(Element o, bool aceitaPeca = false)
        {
            try
            {
                // Since && binds before ||, this returns null for a null element. It also returns
                // null for a flow piece, unless aceitaPeca is true and the piece is not itself a
                // reservoir.
                if (o == null || EhPecaFluxo(o) && (!aceitaPeca || EhReservatorioFluxoD347(o))) return null;
                List<Element> reservatorios = ReservatoriosDoDocD347();
                if (reservatorios.Count == 0) return null;
                BoundingBoxXYZ bb = o.get_BoundingBox(null);
                if (bb == null) return null;
                // 10 mm in feet. The element's whole box must fit inside the reservoir box grown
                // by this margin on every side. The first containing reservoir is returned and the
                // element Id goes into a set, so repeated queries do not inflate the count.
                double folga = 0.03280839895013123;  // 10 mm
                foreach (Element res in reservatorios)
                {
                    BoundingBoxXYZ rb = res.get_BoundingBox(null);
                    if (rb != null
                        && bb.Min.X >= rb.Min.X - folga && bb.Min.Y >= rb.Min.Y - folga && bb.Min.Z >= rb.Min.Z - folga
                        && bb.Max.X <= rb.Max.X + folga && bb.Max.Y <= rb.Max.Y + folga && bb.Max.Z <= rb.Max.Z + folga)
                    {
                        _dentroD347.Add(Autodesk.Revit.DB.ElementIdCompat.ValorId(o.Id));
                        return res;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The Somar helpers only add to counters used by ResumoReservatorioD347. Each one first
        /// resets the state if this scan has not initialised it yet.
        /// </summary>
        private void SomarPontasNaCaixaD347(int n)
        {
            if (_saidasJuncaoD347 == null) ZerarReservatorioD347();
            _pontasNaCaixaD347 += n;
        }

        private void SomarMisturadorSaidaD347(int n)
        {
            if (_saidasJuncaoD347 == null) ZerarReservatorioD347();
            _misturadorSaidaD347 += n;
        }

        private void SomarMisturadorRamalD0811(int n)
        {
            if (_saidasJuncaoD347 == null) ZerarReservatorioD347();
            _misturadorRamalD0811 += n;
        }

        private void SomarMisturadorRedeInteiraD347(int n)
        {
            if (_saidasJuncaoD347 == null) ZerarReservatorioD347();
            _misturadorRedeInteiraD347 += n;
        }

        private void SomarEntreReservatoriosD347(int n)
        {
            if (_saidasJuncaoD347 == null) ZerarReservatorioD347();
            _entreReservatoriosD347 += n;
        }

        private void SomarForaDaVistaD347(int n)
        {
            if (_saidasJuncaoD347 == null) ZerarReservatorioD347();
            _foraDaVistaD347 += n;
        }

        private void SomarRedeD347(bool chegou, int virtuais)
        {
            if (_reservatoriosFonteD347 == null) ZerarReservatorioD347();
            // Counts one network per call. chegou marks networks that reached a reservoir, and
            // virtuais adds the connections made by proximity.
            _redesD347++;
            if (chegou) _redesComReservatorioD347++;
            _virtuaisReservatorioD347 += virtuais;
        }

        // conector de tubulação de um reservatório a até 20 mm da ponta `con`
        private Connector ConectorReservatorioPertoD347(Connector con, long meuId)
        {
            try
            {
                XYZ origem = con.Origin;
                double raio = 0.06561679790026247;  // 20 mm
                Connector melhor = null;
                double melhorDist = double.MaxValue;
                // Only reservoirs other than meuId found near the point are examined. Unlike
                // ReservatorioNaJuncaoD347, connectors that are already connected are accepted.
                foreach (Element viz in VizinhosRedeInteiraD173(origem, raio))
                {
                    if (Autodesk.Revit.DB.ElementIdCompat.ValorId(viz.Id) == meuId || !EhReservatorioFluxoD347(viz)) continue;
                    ConnectorManager cm = ConectoresDoFluxo(viz);
                    if (cm == null) continue;
                    foreach (Connector cr in cm.Connectors)
                    {
                        try
                        {
                            if (cr.Domain != Domain.DomainPiping) continue;
                            double d = cr.Origin.DistanceTo(origem);
                            // The strict < keeps the first connector found when two are at equal
                            // distance. Each call that finds a connector adds one to the proximity
                            // counter.
                            if (d <= raio && d < melhorDist)
                            {
                                melhor = cr;
                                melhorDist = d;
                            }
                        }
                        catch { }
                    }
                }
                if (melhor != null) _virtuaisReservatorioD347++;
                return melhor;
            }
            catch
            {
                return null;
            }
        }

        // peça de fluxo que é reservatório pela regra de sigla (cache por Id)
        private bool EhReservatorioFluxoD347(Element e)
        {
            // Elements that are not flow pieces return false without being cached.
            if (e == null || !EhPecaFluxo(e)) return false;
            if (_reservatorioD347 == null) ZerarReservatorioD347();
            long id = Autodesk.Revit.DB.ElementIdCompat.ValorId(e.Id);
            bool eh;
            if (_reservatorioD347.TryGetValue(id, out eh)) return eh;
            eh = false;
            try
            {
                // The read flag is set before loading, so a failed load is not retried in this
                // scan and the null table is passed on to the sigla check.
                if (!_tabelaSiglaPecaD347Lida)
                {
                    _tabelaSiglaPecaD347Lida = true;
                    try
                    {
                        _tabelaSiglaPecaD347 = Artemis.FrontEnd.Shared.RegrasSigla.Carregar(Artemis.Shared.CategoriaTagRaltaTix.Peca);
                    }
                    catch
                    {
                        _tabelaSiglaPecaD347 = null;
                    }
                }
                ContextoConexao ctx = Artemis.BackEnd.Detalhamento.GravacaoTagPecaAcessorio.ContextoDaPeca(_doc ?? e.Document, e);
                eh = Artemis.BackEnd.Detalhamento.GravacaoTagPecaAcessorio.EhCaixaDaguaPelaSigla(_tabelaSiglaPecaD347, ctx);
                _pecasAvaliadasD347++;
            }
            catch
            {
                // A failed classification is cached as false and counted, so that element is not
                // retried until the next reset.
                eh = false;
                _falhasD347++;
            }
            _reservatorioD347[id] = eh;
            return eh;
        }

        private void SomarReservatorioD347(IEnumerable<long> fontes, int ligacoes, int desempates)
        {
            if (_reservatoriosFonteD347 == null) ZerarReservatorioD347();
            if (fontes != null)
            {
                foreach (long id in fontes) _reservatoriosFonteD347.Add(id);
            }
            _ligacoesReservatorioD347 += ligacoes;
            _desempatesReservatorioD347 += desempates;
        }

        private string ResumoReservatorioD347()
        {
            if (_reservatoriosFonteD347 == null) ZerarReservatorioD347();
            int reservatorios = 0;
            // Counts the distinct elements classified as reservoirs, whether or not they became a
            // source.
            foreach (KeyValuePair<long, bool> kv in _reservatorioD347)
            {
                if (kv.Value) reservatorios++;
            }
            // Placeholders {0} to {18} map in order to the 19 values in the array below, so adding
            // a field means changing both together.
            string formato = "  [TUBO-FLUXO-D347] reservatorio = FONTE (a regra de sigla da CXA, D-306/D-290): {0} reservatorio(s) viraram fonte em {1} ligacao(oes) da rede | {2} trecho(s) desempatado(s) por ele (as outras entradas viraram saida) | pecas avaliadas {3} ({4} reservatorio(s){5}) | tabela de siglas {6} | a alimentacao que chega nele: pela lista 'Fluxo invertido' ([TUBO-FLUXO-INV]) | (item D) redes da vista: {7}, {8} chegaram num reservatorio | ligacoes ao reservatorio pela PROXIMIDADE (ponta a <= 20 mm da saida da caixa, sem exigir o eixo): {9} | (item F) saidas LIVRES da caixa ligadas: por JUNCAO (conector ate 50 mm, mesmo ligado) {10}, por CONTEM (a caixa do elemento contem a saida) {11} | elementos DENTRO da caixa {12} (item G: o que atravessa entra na rede; plug/equipamento conta como ela) | (item G) pontas livres DENTRO da caixa = a caixa (ENTRADA): {13} | (item H) conectores FORA da vista ligados na caixa = a caixa (nao borda): {14} | (item I) trecho com 2+ saidas de reservatorio: {15} aresta(s) da caixa para a saida (nenhuma caixa vira saida) | (item J) misturadores na rede inteira (barreira, AF e AQ separadas): {16} | (item J2) ligacoes pela SAIDA do misturador (fonte do ramal): {17}, {18} delas pelo ramal de consumo (cfg tubo_fluxo_misturador_ramal)";
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, formato, new object[]
            {
                _reservatoriosFonteD347.Count,
                _ligacoesReservatorioD347,
                _desempatesReservatorioD347,
                _pecasAvaliadasD347,
                reservatorios,
                _falhasD347 > 0 ? ", " + _falhasD347.ToString() + " falha(s)" : "",
                !_tabelaSiglaPecaD347Lida ? "nao lida (nenhuma peca na rede)" : _tabelaSiglaPecaD347 == null ? "ILEGIVEL" : "lida",
                _redesD347,
                _redesComReservatorioD347,
                _virtuaisReservatorioD347,
                _saidasJuncaoD347.Count,
                _saidasContemD347.Count,
                _dentroD347.Count,
                _pontasNaCaixaD347,
                _foraDaVistaD347,
                _entreReservatoriosD347,
                _misturadorRedeInteiraD347,
                _misturadorSaidaD347,
                _misturadorRamalD0811
            });
        }

        private void ZerarAltura3DD343()
        {
            // Resets the 3D height counters. The before-minimum and after-maximum start as NaN
            // rather than 0.
            _alt3DCorrigidas = _alt3DSemCorte = _alt3DTentadas = 0;
            _alt3DAntesMin = double.NaN;
            _alt3DDepoisMax = double.NaN;
        }

        // altura do solver só é confiável com |ddotD| <= 0,1; senão vale a do
        // corte quando ela é válida e maior que a do solver
        internal static double AlturaConfiavel3DD343(double hSolver, double ddotD, double hCorte, out bool confiavel)
        {
            // A NaN ddotD makes the comparison false, so the solver height counts as reliable and
            // hSolver is returned. If |ddotD| is above 0.1 and hCorte is invalid or not positive,
            // the result is hSolver with confiavel false. Otherwise the result is reliable and is
            // the larger of the two heights, or hCorte when hSolver is NaN. For example, ddotD
            // 0.3, hSolver 2.0 and hCorte 2.5 give 2.5, while hCorte 1.5 gives 2.0.
            confiavel = !(Math.Abs(ddotD) > 0.1);
            if (confiavel) return hSolver;
            if (double.IsNaN(hCorte) || double.IsInfinity(hCorte) || !(hCorte > 0.0)) return hSolver;
            confiavel = true;
            if (double.IsNaN(hSolver) || hSolver < hCorte) return hCorte;
            return hSolver;
        }
    }
}
