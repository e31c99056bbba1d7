/*
 * Works in a tag plan made of u and v coordinates, found by projecting onto the view's _right and
 * _up vectors, and covers two jobs. After tags are inserted, it pushes overlapping tag heads
 * apart. It also configures and runs the per-pipe fan planner, which generates candidate tag
 * positions, scores them against weighted obstacles, sorts and trims them, and picks a start.
 * CorrigirChoquePosInsercaoTubo passes the work to the negotiated or rotated routines when they
 * apply. Otherwise it moves colliding tags inside one transaction and checks each move against the
 * regenerated geometry. CarregarFlagsDaNegociacaoTubo resets the _leque counters and marks
 * obstacles unprepared, so the next fan re-types them and rebuilds their index.
 */
namespace DetalharTubos {
    public partial class Detalhamento
    {
        /// <summary>
        /// The current field values are passed as fallbacks and every result is clamped: step 0.25
        /// mm to MIN_LEN_TELA_MM, reach 2.0 mm to DENS_PESO_MAX_MM2_TUBO, and rounds 1 to 10 after
        /// rounding, so 2.6 becomes 3 and 0 becomes 1.
        /// </summary>
        private void CarregarCfgCorrigirChoqueTubo()
        {
            CORRIGIR_CHOQUE_TUBO = LerBoolCfgTubo("tubo_corrigir_choque", CORRIGIR_CHOQUE_TUBO);
            CORRIGIR_PASSO_MM_TUBO = ClampCorrTubo(LerDoubleCfgTubo("tubo_corrigir_passo_mm", CORRIGIR_PASSO_MM_TUBO), 0.25, MIN_LEN_TELA_MM);
            CORRIGIR_ALCANCE_MM_TUBO = ClampCorrTubo(LerDoubleCfgTubo("tubo_corrigir_alcance_mm", CORRIGIR_ALCANCE_MM_TUBO), 2.0, DENS_PESO_MAX_MM2_TUBO);
            CORRIGIR_RODADAS_TUBO = ClampCorrITubo((int)System.Math.Round(LerDoubleCfgTubo("tubo_corrigir_rodadas", CORRIGIR_RODADAS_TUBO)), 1, 10);
        }

        private static double ClampCorrTubo(double v, double lo, double hi) { return v < lo ? lo : (v > hi ? hi : v); }
        private static int ClampCorrITubo(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }

        /// <summary>
        /// Gets a tag's extent in the view plane by projecting all eight corners of its view
        /// bounding box onto _right and _up and keeping the min and max of each. CaixaDaTagD191Tubo
        /// then adjusts those bounds by ref. It returns false with all four outputs at 0 for a null
        /// or invalid id, a missing element, a throwing box lookup or a null box.
        /// </summary>
        private bool RetanguloRealDaTag(
            Autodesk.Revit.DB.ElementId tagId,
            out double uMin, out double vMin, out double uMax, out double vMax)
        {
            uMin = vMin = uMax = vMax = 0;
            if (tagId == null || tagId == Autodesk.Revit.DB.ElementId.InvalidElementId) return false;
            Autodesk.Revit.DB.Element tagElem = _doc.GetElement(tagId);
            if (tagElem == null) return false;

            Autodesk.Revit.DB.BoundingBoxXYZ bb;
            try { bb = Artemis.BackEnd.Detalhamento.OcultacaoAteOFim.CaixaNaVista(tagElem, _view); }
            catch { return false; }
            if (bb == null) return false;

            bool primeiro = true;
            // The low three bits of c choose min or max per axis: c = 5 (binary 101) takes Max.X,
            // Min.Y and Max.Z, so the eight values cover every corner once.
            for (int c = 0; c < 8; c++)
            {
                double x = (c & 1) == 0 ? bb.Min.X : bb.Max.X;
                double y = (c & 2) == 0 ? bb.Min.Y : bb.Max.Y;
                double z = (c & 4) == 0 ? bb.Min.Z : bb.Max.Z;
                Autodesk.Revit.DB.XYZ p = new Autodesk.Revit.DB.XYZ(x, y, z);
                double du = p.X * _right.X + p.Y * _right.Y + p.Z * _right.Z;
                double dv = p.X * _up.X + p.Y * _up.Y + p.Z * _up.Z;
                // The first corner seeds both min and max. After that a value cannot be both below
                // the min and above the max, so the else-if misses nothing.
                if (primeiro) { uMin = uMax = du; vMin = vMax = dv; primeiro = false; continue; }
                if (du < uMin) uMin = du; else if (du > uMax) uMax = du;
                if (dv < vMin) vMin = dv; else if (dv > vMax) vMax = dv;
            }
            if (primeiro) return false;

            CaixaDaTagD191Tubo(tagId, ref uMin, ref vMin, ref uMax, ref vMax);
            return true;
        }

        private static bool SeCruzam(RetTag a, RetTag b)
        {
            // Strict comparisons mean rectangles that only share an edge do not cross: a.UMax = 3
            // and b.UMin = 3 gives false.
            return a.UMin < b.UMax && b.UMin < a.UMax && a.VMin < b.VMax && b.VMin < a.VMax;
        }

        /// <summary>
        /// Moves colliding inserted tags along their plan direction in growing steps, trying both
        /// signs, until each tag sits clear of every other rectangle. It then counts overlapping
        /// pairs again from regenerated geometry and logs before and after figures.
        /// </summary>
        private void CorrigirChoquePosInsercaoTubo(System.Collections.Generic.List<System.ValueTuple<Plano, Autodesk.Revit.DB.ElementId>> inseridas)
        {
            // Counters are zeroed before any early return, so the log and other readers never see
            // figures from a previous run.
            _corrTotal = _corrMovidas = _corrSemVaga = _corrSemRet = 0;
            _corrParesAntes = _corrParesDepois = 0;
            _corrPrevisaoErrada = 0;

            // Two inserted tags are needed for a pair, but one is enough when fixed tags from the
            // pass exist to collide with.
            if (!CORRIGIR_CHOQUE_TUBO || inseridas == null || inseridas.Count < (TagsFixasDaPassadaTubo().Count > 0 ? 1 : 2))
                return;

            // When negotiation possibilities exist, the negotiated routine takes over completely
            // and the code below does not run.
            if (_possDoPlanoTubo.Count > 0) { CorrigirChoqueNegociadoTubo(inseridas); return; }

            if (CorrigirSemNegociacaoPeloGiradoTubo(inseridas)) return;


            // Each inserted tag whose rectangle can be measured becomes a movable entry. Its push
            // direction comes from its plan, or is (1, 0) when the plan is null. Tags without a
            // rectangle are counted in _corrSemRet and skipped.
            System.Collections.Generic.List<RetTag> rets = new System.Collections.Generic.List<RetTag>();
            foreach (System.ValueTuple<Plano, Autodesk.Revit.DB.ElementId> t in inseridas)
            {
                Plano pl = t.Item1;
                Autodesk.Revit.DB.ElementId id = t.Item2;
                double uMin, vMin, uMax, vMax;
                if (!RetanguloRealDaTag(id, out uMin, out vMin, out uMax, out vMax)) { _corrSemRet++; continue; }
                rets.Add(new RetTag
                {
                    UMin = uMin,
                    VMin = vMin,
                    UMax = uMax,
                    VMax = vMax,
                    Id = id,
                    DuDir = pl != null ? pl.DuDir : 1.0,
                    DvDir = pl != null ? pl.DvDir : 0.0,
                    Movivel = true,
                });
            }
            // Counts only the measured inserted tags, before the fixed tags are appended.
            _corrTotal = rets.Count;


            AcrescentarTagsFixasTubo(rets);
            int paresComFixa = ParesComFixasRetTubo(rets);
            // Records the fixed-pair count as both before and after, so the returns below still
            // leave a value. After the moves it is recorded again with the final count.
            RegistrarParesComFixasTubo(paresComFixa, paresComFixa);

            if (rets.Count < 2) return;

            _corrParesAntes = ContarParesCruzados(rets);
            if (_corrParesAntes == 0) return;

            // The number of offsets per sign is floor(reach / step). For example, step 0.5 mm and
            // reach 3 mm give 6, so the tries are +0.5, -0.5, +1.0, -1.0 up to ±3. Max guards
            // against division by zero.
            double passo = MmP(CORRIGIR_PASSO_MM_TUBO);
            int nPassos = (int)System.Math.Floor(MmP(CORRIGIR_ALCANCE_MM_TUBO) / System.Math.Max(passo, 1e-9));

            // Every move of every round happens in this one transaction, which is committed even
            // when some tags found no room.
            using (Autodesk.Revit.DB.Transaction tr = new Autodesk.Revit.DB.Transaction(_doc, "RaltaTix - Corrigir choque de tags"))
            {
                tr.Start();
                // Repeats rounds because moving one tag can free or take space another tag needs.
                // It stops early once a round moves nothing.
                for (int rodada = 1; rodada <= CORRIGIR_RODADAS_TUBO; rodada++)
                {
                    bool moveuNaRodada = false;
                    for (int i = 0; i < rets.Count; i++)
                    {
                        if (!rets[i].Movivel) continue;
                        // Only movable tags that currently overlap something, including fixed
                        // entries, are pushed.
                        if (!ColideComAlguem(rets, i)) continue;

                        double dirU = rets[i].DuDir, dirV = rets[i].DvDir;
                        double mag = System.Math.Sqrt(dirU * dirU + dirV * dirV);
                        // A zero direction falls back to the u axis. Normalising makes each try
                        // move exactly p steps.
                        if (mag < 1e-9) { dirU = 1; dirV = 0; mag = 1; }
                        dirU /= mag; dirV /= mag;

                        bool resolveu = false;
                        for (int p = 1; p <= nPassos && !resolveu; p++)
                        {
                            // sg 0 is the positive side and sg 1 the negative side, so nearer
                            // offsets are tried on both sides before farther ones.
                            for (int sg = 0; sg < 2 && !resolveu; sg++)
                            {
                                double passoMm = (sg == 0 ? 1 : -1) * p * passo;
                                double offU = dirU * passoMm, offV = dirV * passoMm;

                                // The candidate is the current rectangle shifted by the offset. It
                                // predicts where the tag will land, so the rejection tests below
                                // run before the model is touched.
                                RetTag cand = rets[i];
                                cand.UMin += offU; cand.UMax += offU;
                                cand.VMin += offV; cand.VMax += offV;

                                if (CruzaOutro(rets, i, cand)) continue;

                                // Candidates leaving the crop region are counted in
                                // _recorteCorrecao and skipped.
                                if (!RetanguloNoRecorteTubo(cand.UMin, cand.VMin, cand.UMax, cand.VMax))
                                {
                                    _recorteCorrecao++;
                                    continue;
                                }

                                if (!MoverCabecaTag(rets[i].Id, offU, offV)) continue;
                                // Regenerating makes the next bounding-box read reflect the new
                                // head position. A failure here is ignored.
                                try { _doc.Regenerate(); } catch { }
                                double rU, rV, rX, rY;
                                // The measured rectangle is checked against the others. If it
                                // still crosses, the head is moved back by the negative offset and
                                // the wrong prediction is counted, and the next offset is tried.
                                // If measurement fails, the predicted rectangle is kept.
                                if (RetanguloRealDaTag(rets[i].Id, out rU, out rV, out rX, out rY))
                                {
                                    RetTag real = rets[i];
                                    real.UMin = rU; real.VMin = rV; real.UMax = rX; real.VMax = rY;
                                    if (CruzaOutro(rets, i, real))
                                    {
                                        MoverCabecaTag(rets[i].Id, -offU, -offV);
                                        _corrPrevisaoErrada++;
                                        continue;
                                    }
                                    rets[i] = real;
                                }
                                else rets[i] = cand;
                                resolveu = true;
                                moveuNaRodada = true;
                                _corrMovidas++;
                            }
                        }
                        // Counted once per round in which the tag found no room, so one tag can
                        // add to _corrSemVaga several times.
                        if (!resolveu) _corrSemVaga++;
                    }
                    if (!moveuNaRodada) break;
                }
                tr.Commit();
            }

            // Measures every entry again after the commit. Entries that can no longer be measured
            // are left out of the final pair count.
            System.Collections.Generic.List<RetTag> finais = new System.Collections.Generic.List<RetTag>();
            foreach (RetTag r in rets)
            {
                double uMin2, vMin2, uMax2, vMax2;
                if (!RetanguloRealDaTag(r.Id, out uMin2, out vMin2, out uMax2, out vMax2)) continue;
                RetTag rr = r;
                rr.UMin = uMin2; rr.VMin = vMin2; rr.UMax = uMax2; rr.VMax = vMax2;
                finais.Add(rr);
            }
            _corrParesDepois = ContarParesCruzados(finais);
            RegistrarParesComFixasTubo(paresComFixa, ParesComFixasRetTubo(finais));
            LogCorrecaoChoqueTubo();
        }

        /// <summary>
        /// Checks each unordered pair once, i &lt; j, and ignores pairs where neither side is
        /// movable. For example, if A overlaps both B and C, all movable, the result is 2.
        /// </summary>
        private static int ContarParesCruzados(System.Collections.Generic.List<RetTag> rets)
        {
            int n = 0;
            for (int i = 0; i < rets.Count; i++)
                for (int j = i + 1; j < rets.Count; j++)
                    if (SeCruzam(rets[i], rets[j]) && (rets[i].Movivel || rets[j].Movivel)) n++;
            return n;
        }

        /// <summary>
        /// Tests against every other entry, movable or not, so fixed tags also count as obstacles.
        /// </summary>
        private static bool ColideComAlguem(System.Collections.Generic.List<RetTag> rets, int i)
        {
            for (int j = 0; j < rets.Count; j++)
            {
                if (j == i) continue;
                if (SeCruzam(rets[i], rets[j])) return true;
            }
            return false;
        }

        /// <summary>
        /// Skips index i so a candidate is never compared with its own old position.
        /// </summary>
        private static bool CruzaOutro(System.Collections.Generic.List<RetTag> rets, int i, RetTag cand)
        {
            for (int j = 0; j < rets.Count; j++)
            {
                if (j == i) continue;
                if (SeCruzam(cand, rets[j])) return true;
            }
            return false;
        }

        /// <summary>
        /// Turns a u/v offset into a model-space shift along _right and _up and adds it to the tag
        /// head. It returns false for elements that are not IndependentTag or when setting the head
        /// throws. It needs an open transaction to change the document.
        /// </summary>
        private bool MoverCabecaTag(Autodesk.Revit.DB.ElementId tagId, double dU, double dV)
        {
            try
            {
                Autodesk.Revit.DB.IndependentTag tag = _doc.GetElement(tagId) as Autodesk.Revit.DB.IndependentTag;
                if (tag == null) return false;
                Autodesk.Revit.DB.XYZ cab = tag.TagHeadPosition;
                Autodesk.Revit.DB.XYZ novo = new Autodesk.Revit.DB.XYZ(
                    cab.X + _right.X * dU + _up.X * dV,
                    cab.Y + _right.Y * dU + _up.Y * dV,
                    cab.Z + _right.Z * dU + _up.Z * dV);
                tag.TagHeadPosition = novo;
                return true;
            }
            catch { return false; }
        }

        private void LogCorrecaoChoqueTubo()
        {
            try
            {
                // The warning suffix appears only when there was overlap at the start and the
                // count did not drop. Placeholder 11 sits out of numeric order in the text but is
                // matched by the last argument. Any exception is swallowed, so logging never stops
                // the correction.
                LogTubo(string.Format(
                    "  [TUBO-CORRIGE] ligado={0} passo={1:0.#}mm alcance={2:0.#}mm rodadas={3} | " +
                    "tags={4} (sem retangulo {5}) | movidas={6} sem-vaga={7} | previsao-errada={11} | " +
                    "pares sobrepostos: {8} -> {9}{10}",
                    CORRIGIR_CHOQUE_TUBO, CORRIGIR_PASSO_MM_TUBO, CORRIGIR_ALCANCE_MM_TUBO, CORRIGIR_RODADAS_TUBO,
                    _corrTotal, _corrSemRet, _corrMovidas, _corrSemVaga,
                    _corrParesAntes, _corrParesDepois,
                    (_corrParesDepois >= _corrParesAntes && _corrParesAntes > 0) ? "   <- ATENCAO: rodou e NAO reduziu" : "",
                    _corrPrevisaoErrada));
            }
            catch { }
        }

        /// <summary>
        /// Any anchor value other than "meio", including null or blank, becomes "pe". Universe size
        /// is clamped to 10 to 200000 with default 800, and weights to 1 to 1000. Resetting the
        /// prepared flag and the index here makes the next fan re-type obstacles from the current
        /// labels.
        /// </summary>
        private void CarregarFlagsDaNegociacaoTubo()
        {
            NEGOCIACAO_TUBO = LerBoolCfgTubo("tubo_negociacao", true);
            string ancora = (LerStrCfgTubo("tubo_leader_ancora", "pe") ?? "").Trim().ToLowerInvariant();
            TUBO_LEADER_ANCORA = (ancora == "meio") ? "meio" : "pe";
            NEGO_UNIVERSO_MAX_TUBO = ClampITubo(Artemis.BackEnd.Detalhamento.CfgLeitura.LerIntCfg("tubo_negociacao_universo_max", 800), 10, 200000);
            PESO_OBST_FISICO_TUBO = PesoCfgTubo("tubo_peso_obst_fisico", 2);
            PESO_OBST_ACESSORIO_TUBO = PesoCfgTubo("tubo_peso_obst_acessorio", 4);
            PESO_OBST_OUTRO_TUBO = PesoCfgTubo("tubo_peso_obst_outro", 6);
            PESO_OBST_PECA_HIDRO_TUBO = PesoCfgTubo("tubo_peso_obst_peca_hidro", 8);
            PESO_OBST_TEXTO_TUBO = PesoCfgTubo("tubo_peso_obst_texto", 10);
            PESO_OBST_HEADTAG_TUBO = PesoCfgTubo("tubo_peso_obst_headtag", 12);
            PESO_OBST_CONECTOR_PECA_TUBO = PesoCfgTubo("tubo_peso_obst_conector_peca", 8);
            NOTA_LEADER_TUBO = LerBoolCfgTubo("tubo_nota_leader", true);
            PESO_LEADER_TEXTO_TUBO = PesoCfgTubo("tubo_peso_leader_texto", 200);
            PESO_LEADER_HEADTAG_TUBO = PesoCfgTubo("tubo_peso_leader_headtag", 300);
            NEGO_UNIVERSO_ESTRATO_TUBO = LerBoolCfgTubo("tubo_negociacao_universo_estrato", true);
            CarregarFlagsDoConflitoObbTubo();
            CarregarFlagsDaLinhaD164Tubo();
            CarregarFlagsDaReguaENivelTubo();
            CarregarFlagsDaNegociacaoEntreTagsTubo();

            _escolhasNegoTubo.Clear();
            ZerarEstadoDaNegociacaoLigadaTubo();

            _obstPreparadosTubo = false;
            _idxObstTubo = null;
            _lequeTubos = 0; _lequeCandidatas = 0; _lequeMaior = 0;
            _lequeStartF1 = 0; _lequeStartF2 = 0; _lequeSemStart = 0;
            _lequeStartNaoPrimeira = 0; _lequeComNota = 0;
            _lequeUniverso = 0; _lequeTetoCortou = 0; _lequeMs = 0; _lequeObstSemRotulo = 0;
            _lequeFalhas = 0; _lequeUniversoEstrato = 0; _lequeComNotaLeader = 0;
        }

        /// <summary>
        /// For example, a configured 0 becomes 1 and 5000 becomes 1000, so every obstacle always
        /// adds a positive weight.
        /// </summary>
        private static int PesoCfgTubo(string chave, int padrao)
        {
            return ClampITubo(Artemis.BackEnd.Detalhamento.CfgLeitura.LerIntCfg(chave, padrao), 1, 1000);
        }
        private static int ClampITubo(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }

        /// <summary>
        /// Matching is exact and case-sensitive. A null or unrecognised label falls to
        /// ElementoFisico.
        /// </summary>
        private static TipoObstaculoTubo TipoDoRotuloTubo(string rotulo)
        {
            switch (rotulo)
            {
                case "acessorio": return TipoObstaculoTubo.Acessorio;
                case "PECA HIDRO": return TipoObstaculoTubo.PecaHidro;
                case "equipamento": return TipoObstaculoTubo.OutroFisico;
                case "anotacao":
                case "TEXTO": return TipoObstaculoTubo.TextoAnotacao;
                case "TAG existente": return TipoObstaculoTubo.HeadTag;
                case "CONECTOR PECA": return TipoObstaculoTubo.ConectorPecaHidro;
                default: return TipoObstaculoTubo.ElementoFisico;
            }
        }

        /// <summary>
        /// With the defaults read in CarregarFlagsDaNegociacaoTubo, the weights are physical 2,
        /// accessory 4, other 6, hydraulic piece 8, piece connector 8, text 10 and head tag 12.
        /// </summary>
        private int PesoObstaculoTubo(TipoObstaculoTubo t)
        {
            switch (t)
            {
                case TipoObstaculoTubo.Acessorio: return PESO_OBST_ACESSORIO_TUBO;
                case TipoObstaculoTubo.PecaHidro: return PESO_OBST_PECA_HIDRO_TUBO;
                case TipoObstaculoTubo.OutroFisico: return PESO_OBST_OUTRO_TUBO;
                case TipoObstaculoTubo.TextoAnotacao: return PESO_OBST_TEXTO_TUBO;
                case TipoObstaculoTubo.HeadTag: return PESO_OBST_HEADTAG_TUBO;
                case TipoObstaculoTubo.ConectorPecaHidro: return PESO_OBST_CONECTOR_PECA_TUBO;
                default: return PESO_OBST_FISICO_TUBO;
            }
        }

        /// <summary>
        /// Runs once until the flag is reset. Each obstacle gets its type from its label by id,
        /// then is written back to the list, and unlabelled ones are counted and typed as physical.
        /// The spatial index is built only after typing.
        /// </summary>
        private void PrepararObstaculosDoLequeTubo()
        {
            if (_obstPreparadosTubo) return;
            _obstPreparadosTubo = true;

            _lequeObstSemRotulo = 0;
            for (int i = 0; i < _obstaculos.Count; i++)
            {
                ObstaculoRect o = _obstaculos[i];
                string rotulo;
                if (!_rotuloObst.TryGetValue(o.id, out rotulo)) { rotulo = null; _lequeObstSemRotulo++; }
                o.tipo = TipoDoRotuloTubo(rotulo);
                _obstaculos[i] = o;
            }
            ConstruirIndiceObstaculosTubo();
        }

        /// <summary>
        /// Adds up the weights of obstacles whose box collides with the candidate box centred on
        /// (uC, vC) with half-sizes tHU and tHV, skipping ignored ids. For example, a text (10)
        /// plus an accessory (4) gives 14, while 0 means a free spot. When the index query returns
        /// null, every obstacle is scanned.
        /// </summary>
        private int NotaEstaticaTubo(double uC, double vC, double tHU, double tHV,
            System.Collections.Generic.HashSet<long> ignorar)
        {
            int soma = 0;
            System.Collections.Generic.List<int> kc = ObstaculosNoRetanguloTubo(uC - tHU, vC - tHV, uC + tHU, vC + tHV);
            if (kc == null)
            {
                for (int i = 0; i < _obstaculos.Count; i++)
                {
                    ObstaculoRect o = _obstaculos[i];
                    if (ignorar != null && ignorar.Contains(o.id)) continue;
                    if (!TestaColisao(uC, vC, tHU, tHV, o)) continue;
                    soma += PesoObstaculoTubo(o.tipo);
                }
                return soma;
            }
            for (int k = 0; k < kc.Count; k++)
            {
                ObstaculoRect o = _obstaculos[kc[k]];
                if (ignorar != null && ignorar.Contains(o.id)) continue;
                if (!TestaColisao(uC, vC, tHU, tHV, o)) continue;
                soma += PesoObstaculoTubo(o.tipo);
            }
            return soma;
        }

        /// <summary>
        /// Text and head-tag crossings by a leader have their own weights, 200 and 300 by default.
        /// Other types use half their body weight, at least 1, so physical 2 gives 1 and other 6
        /// gives 3.
        /// </summary>
        private int PesoLeaderObstaculoTubo(TipoObstaculoTubo t)
        {
            switch (t)
            {
                case TipoObstaculoTubo.TextoAnotacao: return PESO_LEADER_TEXTO_TUBO;
                case TipoObstaculoTubo.HeadTag: return PESO_LEADER_HEADTAG_TUBO;
                default: return System.Math.Max(1, PesoObstaculoTubo(t) / 2);
            }
        }

        /// <summary>
        /// Queries the index with the segment's bounding box, or scans all obstacles when the query
        /// returns null. It then tests the segment exactly against each oriented box and sums
        /// leader weights for hits.
        /// </summary>
        private int NotaLeaderEstaticaTubo(
            double a0U, double a0V, double a1U, double a1V,
            System.Collections.Generic.HashSet<long> ignorar)
        {
            int soma = 0;
            double uMin = System.Math.Min(a0U, a1U), uMax = System.Math.Max(a0U, a1U);
            double vMin = System.Math.Min(a0V, a1V), vMax = System.Math.Max(a0V, a1V);
            System.Collections.Generic.List<int> kc = ObstaculosNoRetanguloTubo(uMin, vMin, uMax, vMax);
            int total = kc != null ? kc.Count : _obstaculos.Count;
            for (int j = 0; j < total; j++)
            {
                ObstaculoRect o = _obstaculos[kc != null ? kc[j] : j];
                if (ignorar != null && ignorar.Contains(o.id)) continue;
                if (!Artemis.BackEnd.Detalhamento.GeometriaTagGirada.SegmentoColideObb(
                        a0U, a0V, a1U, a1V, o.cU, o.cV, o.cosA, o.sinA, o.hU, o.hV, 0.0))
                    continue;
                soma += PesoLeaderObstaculoTubo(o.tipo);
            }
            return soma;
        }

        /// <summary>
        /// Notes the current count of placed tags before planning. If planning throws anything
        /// other than a batch cancellation, it trims both placed-tag lists back to that mark and
        /// clears _tuboRefOk. It then plans the pipe with PlanejarTagMotor instead. Only the first
        /// three failures are logged, but all are counted.
        /// </summary>
        private Plano PlanejarTagPeloLeque(
            Autodesk.Revit.DB.Element pipe,
            System.Collections.Generic.List<SymClass>[] variantes,
            string[] posicoes, int sentidoAlvo,
            double uMid, double vMid, Autodesk.Revit.DB.XYZ mid,
            double duPipe, double dvPipe, double duPerp, double dvPerp,
            double lenUv, double raioTubo, double margem,
            System.Collections.Generic.HashSet<long> ignorar)
        {
            int marca = _tagsColocadas.Count;
            try
            {
                return PlanejarTagPeloLequeNucleo(pipe, variantes, posicoes, sentidoAlvo, uMid, vMid, mid,
                    duPipe, dvPipe, duPerp, dvPerp, lenUv, raioTubo, margem, ignorar);
            }
            catch (Artemis.BackEnd.Detalhamento.CancelamentoDoLote) { throw; }
            catch (System.Exception ex)
            {
                if (_tagsColocadas.Count > marca) _tagsColocadas.RemoveRange(marca, _tagsColocadas.Count - marca);
                // The same mark trims both lists, so they are expected to grow in step.
                if (_tagsColocadasObb.Count > marca) _tagsColocadasObb.RemoveRange(marca, _tagsColocadasObb.Count - marca);
                _lequeFalhas++;
                if (_lequeFalhas <= 3)
                    LogTubo(string.Format(
                        "  [LEQUE-TUBO] ⚠\uFE0F o leque FALHOU num tubo ({0}: {1}) - ele foi planejado pelo " +
                        "guloso de sempre (05.2.19)",
                        ex.GetType().Name, ex.Message));
                _tuboRefOk = false;
                return PlanejarTagMotor(pipe, variantes, posicoes, sentidoAlvo, uMid, vMid, mid,
                    duPipe, dvPipe, duPerp, dvPerp, lenUv, raioTubo, margem, ignorar);
            }
        }

        private Plano PlanejarTagPeloLequeNucleo(
            Autodesk.Revit.DB.Element pipe,
            System.Collections.Generic.List<SymClass>[] variantes,
            string[] posicoes, int sentidoAlvo,
            double uMid, double vMid, Autodesk.Revit.DB.XYZ mid,
            double duPipe, double dvPipe, double duPerp, double dvPerp,
            double lenUv, double raioTubo, double margem,
            System.Collections.Generic.HashSet<long> ignorar)
        {
            // The time ceiling is checked once per pipe. The degraded flag is set and logged only
            // the first time it is exceeded.
            if (!_tuboDegradado && _swMotorTubos != null && _swMotorTubos.ElapsedMilliseconds > TUBO_MOTOR_MS_VISTA)
            {
                _tuboDegradado = true;
                LogTubo(string.Format(
                    "  [TUBO-MOTOR] TETO DE TEMPO ({0} ms) — tubos restantes so com a fase associada " +
                    "(cfg tubo_motor_ms_vista)",
                    TUBO_MOTOR_MS_VISTA));
            }
            double passo = MmP(TUBO_PASSO_ALONG_MM_F1);
            // A step of zero or less cannot generate positions, so the pipe gets no plan and is
            // counted as having none.
            if (passo <= 1e-9) { _tuboSemPosicao++; return null; }

            PrepararObstaculosDoLequeTubo();
            Artemis.BackEnd.Detalhamento.RelogioMotor relog = Artemis.BackEnd.Detalhamento.RelogioMotor.StartNew();
            _lequeTubos++;
            // Without a pipe, the running fan count serves as the key for the per-pipe stores.
            long idTubo = (pipe != null) ? IdTuboF(pipe) : _lequeTubos;

            // Cleared before generation so the flag reflects only this pipe. When the text did not
            // fit, the geometry is saved in _geoFlechaTubo.
            _textoNaoCoubeTubo = false;
            _geoFlechaTubo = null;
            System.Collections.Generic.List<PossibilidadeTagTubo> leque =
                GerarLequeTubo(pipe, variantes, posicoes, sentidoAlvo,
                    uMid, vMid, duPipe, dvPipe, duPerp, dvPerp, lenUv, raioTubo, margem, ignorar, passo);
            if (_textoNaoCoubeTubo)
                _geoFlechaTubo = new GeoFlechaTubo
                {
                    UMid = uMid, VMid = vMid, Mid = mid,
                    DuPipe = duPipe, DvPipe = dvPipe, DuPerp = duPerp, DvPerp = dvPerp,
                    LenUv = lenUv, RaioTubo = raioTubo, Margem = margem,
                    SentidoAlvo = sentidoAlvo, Ignorar = ignorar, FatorCabe = _fatorCabeTubo
                };
            _lequeCandidatas += leque.Count;
            if (leque.Count > _lequeMaior) _lequeMaior = leque.Count;
            for (int i = 0; i < leque.Count; i++)
            {
                if (leque[i].nota > 0) _lequeComNota++;
                if (leque[i].notaLeader > 0) _lequeComNotaLeader++;
            }

            // Captured before the hard cut and sorting, so renegotiation can still see every
            // phase-1 candidate with no tip squeeze.
            System.Collections.Generic.List<PossibilidadeTagTubo> cabemSemApertoD466 =
                leque.FindAll(x => x.fase == 1 && x.pesoApertoPonta == 0);
            // The ruler size comes from the uncut fan. The session snapshot stores a separate
            // list, so later removals do not change it.
            double dimRegua = DimReguaDoLequeTuboMm(leque);
            if (_d466SessaoTubo)
                _d466LequeTubo[idTubo] = new LequeD466Tubo
                {
                    Leque = new System.Collections.Generic.List<PossibilidadeTagTubo>(leque),
                    Dim = dimRegua,
                    Ignorar = ignorar
                };

            // The order matters: cut by score, apply the ruler, sort, and only then choose the
            // start, whose index refers to the sorted list.
            leque = CorteDuroDeNotaTubo(leque, idTubo);
            AplicarReguaNoLequeTubo(leque, dimRegua);
            OrdenarLequeTubo(leque);
            int idxStart = EscolherStartTubo(leque);
            ContarStartApertoTubo(leque, idxStart);

            try { DiarioLequePertoD388(leque, idxStart, idTubo); } catch { }
            // With no start, or a start that needs a leader (phase 2), renegotiation is tried. On
            // success the fan becomes that single candidate with score 0 and start 0.
            if (idxStart < 0 || leque[idxStart].fase == 2)
            {
                PossibilidadeTagTubo renegociada = RenegociarNoTuboD386(
                    cabemSemApertoD466, ignorar, uMid, vMid, duPipe, dvPipe, lenUv, idTubo);
                if (renegociada != null)
                {
                    renegociada.nota = 0;
                    renegociada.pesoAnelD388 = PesoAnelD388(AnelPrimeiroD388(), renegociada.anel, 0);
                    leque = new System.Collections.Generic.List<PossibilidadeTagTubo> { renegociada };
                    idxStart = 0;
                }
            }
            if (idxStart > 0) _lequeStartNaoPrimeira++;

            // The ceiling never drops below the start index plus one, so trimming keeps the chosen
            // candidate. For example, a ceiling of 5 with start 7 keeps 8 entries.
            int teto = System.Math.Max(TetoDoLequeTubo(), idxStart + 1);
            if (leque.Count > teto)
            {
                leque.RemoveRange(teto, leque.Count - teto);
                _lequeTetoCortou++;
            }
            // The universe is stored and timing is recorded even when no start was found.
            GuardarUniversoNegociacaoTubo(idTubo, leque, idxStart, dimRegua, ignorar);
            relog.Stop();
            _lequeMs += relog.ElapsedMilliseconds;

            if (idxStart < 0) { _lequeSemStart++; _tuboSemPosicao++; return null; }

            PossibilidadeTagTubo p = leque[idxStart];
            if (p.fase == 1) { _lequeStartF1++; if (p.alturaPreferida) _tuboF1Pref++; else _tuboF1Fallback++; }
            else { _lequeStartF2++; _tuboF2Leader++; }

            // A candidate without a symbol passes null as the symbol.
            Plano plano = MontarPlano(pipe, p.sym != null ? p.sym.Sym : null, p.u, p.v,
                uMid, vMid, mid, p.w, p.h, duPipe, dvPipe, p.offU, p.offV, p.aabbHU, p.aabbHV);
            if (p.altura == "meio" && p.fase == 1)
                RegistrarMeioDoPlanoD343(
                    plano, IgnorarDoMeioJaCalculadoD343(ignorar, p.w));
            plano.ForcarLeader = p.comLeader;
            if (p.fase == 1) MarcarOffsetNoPlanoTubo(plano, p.sym);
            return plano;
        }

        /// <summary>
        /// Returns false as soon as a phase-1 candidate from ini onward has score 0 and does not
        /// hit an already placed tag. Otherwise, including an empty range, it returns true.
        /// </summary>
        private bool LequeMeioSemVagaD343(
            System.Collections.Generic.List<PossibilidadeTagTubo> leque, int ini)
        {
            for (int i = ini; i < leque.Count; i++)
            {
                PossibilidadeTagTubo x = leque[i];
                if (x == null || x.fase != 1) continue;
                if (x.nota == 0 && !ChocaComTagJaPostaTubo(x)) return false;
            }
            return true;
        }

        /// <summary>
        /// A delegate in _simboloDoRigTubo, when set, decides instead of the Sym check. A null
        /// input is always false.
        /// </summary>
        private bool TemSimboloTubo(SymClass s)
        {
            if (s == null) return false;
            if (_simboloDoRigTubo != null) return _simboloDoRigTubo(s);
            return s.Sym != null;
        }

        private System.Nullable<System.ValueTuple<double, double, double, double>> MedidaDoSimboloTubo(SymClass s, Autodesk.Revit.DB.Element pipe)
        {
            return MedidaDaTagTubo(s, pipe);
        }
    }
}
