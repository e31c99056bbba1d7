/*
 * Corrects collisions between pipe tags just placed in the Revit view. Each inserted tag's real
 * rectangle is read, and a leaderless measurement is taken in a transaction that is always rolled
 * back, to check whether the drawing matches its planned candidate. Tags already fixed by an
 * earlier pass are added as immovable walls. Inside one Transaction, each colliding tag then
 * slides along its direction, and a move is kept only if the rectangle re-measured afterwards
 * crosses no other tag. The _corr… fields gather the counts across these stages and
 * LogCorrecaoNegociadaTubo writes them as one line; CORR_PELA_CABECA_TUBO switches to a head-based
 * path that rebuilds each tag's drawing (oriented head plus leader) and judges collisions on it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;

namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>Confirma a tag DESENHADA no plano previsto: centro, meia-medida e envolvente com
        /// leader do retangulo real dentro da tolerancia de confirmacao. As divergencias voltam em mm
        /// havendo ou nao leader.</summary>
        private bool ConfirmaDesenhoTubo(PossibilidadeTagTubo p,
            double sU0, double sV0, double sU1, double sV1,
            double cU0, double cV0, double cU1, double cV1,
            out double divCentroMm, out double divMeiaMm, out double divLeaderMm)
        {
            // fator turns internal lengths into mm for the reported divergences; the 1e-9 added to
            // tol lets a divergence exactly at the configured mm limit pass despite rounding.
            double fator = FatorMmDeFolhaTubo();
            double tol = MmP(CORR_CONFIRMA_MM_TUBO) + 1e-9;
            // The leaderless head box gives a measured centre and half-size. Example: U from 2 to
            // 4 gives centre 3 and half 1; a planned u of 3.1 with aabbHU 1 leaves a centre gap of
            // 0.1 on U and no half-size gap.
            double cx = (sU0 + sU1) * 0.5, cy = (sV0 + sV1) * 0.5;
            double meiaU = (sU1 - sU0) * 0.5, meiaV = (sV1 - sV0) * 0.5;
            double divC = Math.Sqrt((cx - p.u) * (cx - p.u) + (cy - p.v) * (cy - p.v));
            // The half-size divergence is the worse of the two axes.
            double divM = Math.Max(Math.Abs(meiaU - p.aabbHU), Math.Abs(meiaV - p.aabbHV));
            // The planned envelope starts as the planned head box around (p.u, p.v).
            double exU0 = p.u - p.aabbHU, exU1 = p.u + p.aabbHU;
            double exV0 = p.v - p.aabbHV, exV1 = p.v + p.aabbHV;
            // The real rectangle cU0..cV1 includes the leader, so with a planned leader the
            // envelope grows to cover both leader endpoints before the edges are compared.
            if (p.comLeader)
            {
                exU0 = Math.Min(exU0, Math.Min(p.ldU0, p.ldU1));
                exU1 = Math.Max(exU1, Math.Max(p.ldU0, p.ldU1));
                exV0 = Math.Min(exV0, Math.Min(p.ldV0, p.ldV1));
                exV1 = Math.Max(exV1, Math.Max(p.ldV0, p.ldV1));
            }
            // divL is the largest gap between any edge of the real rectangle and the matching edge
            // of the planned envelope.
            double divL = Math.Max(
                Math.Max(Math.Abs(cU0 - exU0), Math.Abs(cU1 - exU1)),
                Math.Max(Math.Abs(cV0 - exV0), Math.Abs(cV1 - exV1)));
            // The outputs are filled before the test, so the caller gets them for failing tags as
            // well as confirmed ones.
            divCentroMm = divC * fator;
            divMeiaMm = divM * fator;
            divLeaderMm = divL * fator;
            // All three divergences must be within tolerance to confirm.
            return divC <= tol && divM <= tol && divL <= tol;
        }

        /// <summary>
        /// The rectangle-based path. It collects the inserted tags, confirms each drawing against
        /// its plan, adds fixed tags, then moves colliding tags, and it logs once whether it stops
        /// early, succeeds or fails.
        /// </summary>
        private void CorrigirChoqueNegociadoTuboD116(List<(Plano plano, ElementId tagId)> inseridas)
        {
            var vp = RelogioMotor.StartNew();
            var t = new List<TagCorrNegoTubo>();
            // ids must stay aligned by index with t, because the mover and remedir callbacks below
            // reach the document through ids[i].
            var ids = new List<ElementId>();   // id da tag por indice da lista t
            foreach (var p in inseridas)
            {
                double u0, v0, u1, v1;
                // A tag whose rectangle cannot be read is left out and counted in _corrSemRet, so
                // it is neither moved nor treated as an obstacle.
                if (!RetanguloRealDaTag(p.tagId, out u0, out v0, out u1, out v1))
                {
                    _corrSemRet++;
                    continue;
                }
                PossibilidadeTagTubo poss = null;
                // poss stays null when there is no plan or the plan has no stored candidate; such
                // a tag still takes part in collisions but skips confirmation.
                if (p.plano != null) _possDoPlanoTubo.TryGetValue(p.plano, out poss);
                // Without a plan the slide direction falls back to (1, 0), the U axis, and the
                // pipe id to -1.
                t.Add(new TagCorrNegoTubo
                {
                    UMin = u0, VMin = v0, UMax = u1, VMax = v1,
                    DuDir = p.plano != null ? p.plano.DuDir : 1.0,
                    DvDir = p.plano != null ? p.plano.DvDir : 0.0,
                    Poss = poss,
                    IdTubo = p.plano != null ? SafeId(p.plano.Pipe) : -1L
                });
                ids.Add(p.tagId);
            }
            _corrTotal = t.Count;
            // With fixed tags from an earlier pass, one new tag can already collide; otherwise at
            // least two tags are needed to form a pair. The early exit still records elapsed time
            // and logs.
            if (t.Count < (TagsFixasDaPassadaTubo().Count > 0 ? 1 : 2))
            {
                _corrNegMs = vp.ElapsedMilliseconds;
                LogCorrecaoNegociadaTubo();
                return;
            }

            // Geometria das cabecas pelo BoundingBox na view, com o leader suprimido.
            var medidas = MedirCabecasSemLeaderTubo(ids);

            // Confirmacao por tag: desenho (retangulo real da tag) == plano.
            for (int i = 0; i < t.Count; i++)
            {
                var x = t[i];
                // Tags without a candidate are not counted as negotiated.
                if (x.Poss == null) continue;
                _corrNegNegociadas++;
                if (x.Poss.comLeader) _corrNegComLeader++;
                var m = medidas[i];
                // A null measurement means the tag could not be read or bounded during the
                // rollback measurement.
                if (m == null) { _corrNegSemMedida++; continue; }
                double dc, dm, dl;
                x.Confirmada = ConfirmaDesenhoTubo(x.Poss, m[0], m[1], m[2], m[3],
                    x.UMin, x.VMin, x.UMax, x.VMax, out dc, out dm, out dl);
                // The maxima cover every measured negotiated tag, whether confirmed or not.
                if (dc > _corrNegDivCentroMax) _corrNegDivCentroMax = dc;
                if (dm > _corrNegDivMeiaMax) _corrNegDivMeiaMax = dm;
                if (dl > _corrNegDivLeaderMax) _corrNegDivLeaderMax = dl;
                if (x.Confirmada) { _corrNegConfirmadas++; if (x.Poss.comLeader) _corrNegLeaderConfirmadas++; continue; }
                // Mismatch detail lines are logged only while _corrNegImpressas is below 15.
                if (_corrNegImpressas < 15)
                {
                    _corrNegImpressas++;
                    LogTubo(string.Format(CultureInfo.InvariantCulture,
                        "  [TUBO-CORRIGE] tubo {0}: desenho != plano ({1}) - centro {2:0.00} mm, meia-medida {3:0.00} mm, com leader {4:0.00} mm (tolerancia {5:0.##} mm) -> julgada pela envolvente real, como na 05.2.23",
                        x.IdTubo, x.Poss.Rotulo, dc, dm, dl, CORR_CONFIRMA_MM_TUBO));
                }
            }

            // FIXAS REAIS do plantio anterior entram SO como parede para NUNCA repor uma tag em
            // cima de outra ja instalada.
            AcrescentarFixasCabecaTubo(t, ids);

            // With CORRIGIR_CHOQUE_TUBO off, confirmation and counts still run and are logged, but
            // no tag moves.
            if (CORRIGIR_CHOQUE_TUBO)
            {
                double passoFt = MmP(CORRIGIR_PASSO_MM_TUBO);
                double alcanceFt = MmP(CORRIGIR_ALCANCE_MM_TUBO);
                // All moves share one transaction, so a failure anywhere undoes every move
                // together.
                using (var tx = new Transaction(_doc, "RaltaTix - Corrigir choque de tags"))
                {
                    tx.Start();
                    try
                    {
                        NucleoCorrecaoNegociadaTubo(t, passoFt, alcanceFt, CORRIGIR_RODADAS_TUBO,
                            (i, dU, dV, regen) =>
                            {
                                // A move that fails is reported as false, and the core then tries
                                // the next candidate offset.
                                if (!MoverCabecaTag(ids[i], dU, dV)) return false;
                                // Regenerate runs only for forward moves, so the rectangle
                                // re-measured next reflects the move; its failures are ignored.
                                if (regen)
                                {
                                    // Regenerar para atualizar o retangulo da propria tag.
                                    try { _doc.Regenerate(); } catch { }
                                }
                                return true;
                            },
                            i =>
                            {
                                double ru0, rv0, ru1, rv1;
                                // Returning null makes the core keep its predicted rectangle for
                                // this tag.
                                if (!RetanguloRealDaTag(ids[i], out ru0, out rv0, out ru1, out rv1))
                                    return null;
                                return new[] { ru0, rv0, ru1, rv1 };
                            });
                        tx.Commit();
                    }
                    catch (Exception ex)
                    {
                        // Rollback runs only while the transaction is still open. The message goes
                        // to the log, and the tags stay as inserted.
                        if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                        // Falhou: a transacao foi desfeita. Registra e segue.
                        _corrNegFalha = ex.GetType().Name + ": " + ex.Message;
                    }
                }
            }
            _corrNegMs = vp.ElapsedMilliseconds;
            LogCorrecaoNegociadaTubo();
        }

        // Opera SO sobre o estado em memoria: `mover(i,dU,dV,regen)` desloca a cabeca da tag i este
        // montante; `remedir(i)` devolve o retangulo real atual (uMin,vMin,uMax,vMax) ou null quando
        // nao sabe medir. Um movimento que, medido depois, ainda cruza outra tag e revertido.
        private void NucleoCorrecaoNegociadaTubo(List<TagCorrNegoTubo> t, double passo, double alcance, int rodadas,
            Func<int, double, double, bool, bool> mover, Func<int, double[]> remedir)
        {
            // Per-run counters are reset here; the "after" values start equal to "before", so an
            // early return reports no change.
            _corrMovidas = 0; _corrSemVaga = 0; _corrPrevisaoErrada = 0;
            int dispAntes;
            _corrParesAntes = ContarParesCorrNegoTubo(t, out dispAntes);
            _corrNegDispensadosAntes = dispAntes;
            _corrParesDepois = _corrParesAntes;
            _corrNegDispensadosDepois = dispAntes;
            // Without colliding pairs there is nothing to move.
            if (_corrParesAntes == 0) return;

            // Example: alcance 20 mm and passo 3 mm give 6 steps and a largest shift of 18 mm; the
            // Max guard avoids dividing by zero.
            int nPassos = (int)Math.Floor(alcance / Math.Max(passo, 1e-9));
            // Rounds repeat because moving one tag can clear or create collisions for tags already
            // visited.
            for (int rodada = 1; rodada <= rodadas; rodada++)
            {
                bool moveuAlguma = false;
                for (int i = 0; i < t.Count; i++)
                {
                    // Fixa = tag JA INSTALADA no plantio anterior: parede imovel. Conta nos pares
                    // mas NUNCA desloca.
                    if (t[i].Fixa || !ColideComAlguemCorrNegoTubo(t, i)) continue;
                    // The direction is normalised; a zero vector falls back to the U axis.
                    double du = t[i].DuDir, dv = t[i].DvDir;
                    double nn = Math.Sqrt(du * du + dv * dv);
                    if (nn < 1e-9) { du = 1; dv = 0; nn = 1; }
                    du /= nn; dv /= nn;

                    bool determinou = false;
                    // Offsets grow by passo and each one is tried on the + side before the − side,
                    // so the nearest free spot wins. With passo 2 the order is +2, −2, +4, −4 and
                    // so on.
                    for (int k = 1; k <= nPassos && !determinou; k++)
                    {
                        for (int lado = 0; lado < 2 && !determinou; lado++)
                        {
                            double s = (lado == 0 ? 1 : -1) * k * passo;
                            var x = t[i];
                            double nu0 = x.UMin + du * s, nv0 = x.VMin + dv * s;
                            double nu1 = x.UMax + du * s, nv1 = x.VMax + dv * s;
                            // The predicted rectangle is tested against the others before the
                            // document is touched.
                            if (CruzaOutroCorrNegoTubo(t, i, nu0, nv0, nu1, nv1)) continue;
                            // O retangulo deslocado tem de ficar dentro do recorte.
                            if (!RetanguloNoRecorteTubo(nu0, nv0, nu1, nv1)) { _recorteCorrecao++; continue; }
                            if (!mover(i, du * s, dv * s, true)) continue;
                            var ap = remedir(i);
                            // COLLECT-AFTER-WRITE: o deslocamento e verificado no retangulo
                            // medido DEPOIS do Regenerate.
                            if (ap != null && ap.Length >= 4
                                && CruzaOutroCorrNegoTubo(t, i, ap[0], ap[1], ap[2], ap[3]))
                            {
                                // The undo passes regen false, and the stored rectangle is
                                // unchanged, so the next offset is tried from the original
                                // position.
                                mover(i, -du * s, -dv * s, false);
                                _corrPrevisaoErrada++;
                                continue;
                            }
                            // Storing the measured rectangle, or the predicted one if measuring
                            // fails, lets later tags in the same round test against the new
                            // position.
                            if (ap != null && ap.Length >= 4)
                            { x.UMin = ap[0]; x.VMin = ap[1]; x.UMax = ap[2]; x.VMax = ap[3]; }
                            else { x.UMin = nu0; x.VMin = nv0; x.UMax = nu1; x.VMax = nv1; }
                            x.Movida = true;
                            determinou = true;
                            moveuAlguma = true;
                            _corrMovidas++;
                        }
                    }
                    // No free spot within range: the tag stays put, counts as sem-vaga, and is
                    // tried again in the next round.
                    if (!determinou) _corrSemVaga++;
                }
                // Stops as soon as a full round moves nothing.
                if (!moveuAlguma) break; // nenhuma tag se moveu nesta rodada
            }

            // Ultima medicao: retangulo real de cada tag.
            for (int i = 0; i < t.Count; i++)
            {
                // Every tag is re-measured, fixed and unmoved ones included, so the final pair
                // count reflects the document.
                var ap = remedir(i);
                if (ap != null && ap.Length >= 4)
                { t[i].UMin = ap[0]; t[i].VMin = ap[1]; t[i].UMax = ap[2]; t[i].VMax = ap[3]; }
            }
            // dispAntes is reused here as the out variable for the "after" count.
            _corrParesDepois = ContarParesCorrNegoTubo(t, out dispAntes);
            _corrNegDispensadosDepois = dispAntes;
        }

        /// <summary>
        /// CORR_PELA_CABECA_TUBO chooses the head-based path; otherwise the rectangle-based path
        /// runs.
        /// </summary>
        private void CorrigirChoqueNegociadoTubo(List<(Plano plano, ElementId tagId)> inseridas)
        {
            if (CORR_PELA_CABECA_TUBO)
            {
                CorrigirChoquePelaCabecaTubo(inseridas);
                return;
            }
            CorrigirChoqueNegociadoTuboD116(inseridas);
        }

        // Mede o retangulo de cada tag sem leader numa transacao que e sempre desfeita.
        private List<double[]> MedirCabecasSemLeaderTubo(List<ElementId> ids)
        {
            // The list is pre-filled with nulls so entries line up with ids; any tag that cannot
            // be measured keeps null.
            var medidas = new List<double[]>(ids.Count);
            for (int i = 0; i < ids.Count; i++) medidas.Add(null);
            // The finally block always rolls back, so the leaders switched off here never persist.
            using (var tx = new Transaction(_doc, "RaltaTix - medir tags sem leader (ROLLBACK)"))
            {
                tx.Start();
                try
                {
                    var tags = new IndependentTag[ids.Count];
                    for (int i = 0; i < ids.Count; i++)
                    {
                        try
                        {
                            var tag = _doc.GetElement(ids[i]) as IndependentTag;
                            if (tag == null) continue;
                            // With the leader off, the bounding box covers only the head.
                            if (tag.HasLeader) tag.HasLeader = false;
                            tags[i] = tag;
                        }
                        catch { }
                    }
                    // One Regenerate after all the leader changes refreshes every bounding box at
                    // once.
                    _doc.Regenerate();
                    for (int i = 0; i < ids.Count; i++)
                    {
                        if (tags[i] == null) continue;
                        try
                        {
                            // BbParaUv may give no value. CaixaDaTagD191Tubo can adjust the box in
                            // place before it is stored, and a per-tag exception leaves only that
                            // entry null.
                            var bb = BbParaUv(tags[i].get_BoundingBox(_view));
                            if (bb.HasValue)
                            {
                                double u0 = bb.Value.Item1;
                                double v0 = bb.Value.Item2;
                                double u1 = bb.Value.Item3;
                                double v1 = bb.Value.Item4;
                                CaixaDaTagD191Tubo(ids[i], ref u0, ref v0, ref u1, ref v1);
                                medidas[i] = new[] { u0, v0, u1, v1 };
                            }
                        }
                        catch { }
                    }
                }
                catch { }
                finally
                {
                    tx.RollBack();
                }
            }
            return medidas;
        }

        /// <summary>
        /// The whole format call is wrapped in try/catch, so a failure here cannot stop the
        /// command.
        /// </summary>
        private void LogCorrecaoNegociadaTubo()
        {
            try
            {
                // A warning suffix is added when the pairs after are not fewer than a positive
                // number before, and a failure suffix when _corrNegFalha is set.
                LogTubo(string.Format(CultureInfo.InvariantCulture,
                    "  [TUBO-CORRIGE] NEGOCIADO (05.2.35) ligado={0} juiz={1} passo={2:0.#}mm alcance={3:0.#}mm rodadas={4} | tags={5} (sem retangulo {6}) | negociadas {7}, CONFIRMADAS {8} (desenho = plano <= {9:0.##} mm; com leader {10} de {11}; sem medida {12}) - maior divergencia: centro {13:0.00} mm, meia-medida {14:0.00} mm, com leader {15:0.00} mm | pares sobrepostos pela envolvente real: {16} em choque + {17} so de envolvente (duas confirmadas sem choque orientado: NAO mexe) | movidas={18} sem-vaga={19} previsao-errada={20} | pares em choque: {16} -> {21} (+{22} so de envolvente) | {23} ms{24}{25}",
                    CORRIGIR_CHOQUE_TUBO,
                    CORR_JUIZ_ORIENTADO_TUBO ? "ORIENTADO nas confirmadas" : "ENVOLVENTE em todos (cfg tubo_corrigir_juiz_orientado=false)",
                    CORRIGIR_PASSO_MM_TUBO,
                    CORRIGIR_ALCANCE_MM_TUBO,
                    CORRIGIR_RODADAS_TUBO,
                    _corrTotal,
                    _corrSemRet,
                    _corrNegNegociadas,
                    _corrNegConfirmadas,
                    CORR_CONFIRMA_MM_TUBO,
                    _corrNegLeaderConfirmadas,
                    _corrNegComLeader,
                    _corrNegSemMedida,
                    _corrNegDivCentroMax,
                    _corrNegDivMeiaMax,
                    _corrNegDivLeaderMax,
                    _corrParesAntes,
                    _corrNegDispensadosAntes,
                    _corrMovidas,
                    _corrSemVaga,
                    _corrPrevisaoErrada,
                    _corrParesDepois,
                    _corrNegDispensadosDepois,
                    _corrNegMs,
                    _corrParesDepois >= _corrParesAntes && _corrParesAntes > 0 ? "   <- ATENCAO: rodou e NAO reduziu" : "",
                    _corrNegFalha != null ? "   <- FALHOU (" + _corrNegFalha + "): transacao desfeita, as tags ficaram como inseridas" : ""));
            }
            catch { }
        }
        // ================= FIM da CORRECAO NEGOCIADA do tubo =================

        // ====================================================================
        // BRIDGE "PELA CABECA" do tubo
        // ====================================================================
        private static PossibilidadeTagTubo CopiaGeometriaTubo(PossibilidadeTagTubo b)
        {
            // The env… envelope fields are not copied, so callers run EnvelopeDoDesenhoTubo on the
            // copy.
            return new PossibilidadeTagTubo
            {
                u = b.u, v = b.v, cosT = b.cosT, sinT = b.sinT,
                meiaLen = b.meiaLen, meiaAlt = b.meiaAlt, w = b.w, h = b.h,
                offU = b.offU, offV = b.offV, aabbHU = b.aabbHU, aabbHV = b.aabbHV,
                s = b.s, n = b.n, variante = b.variante, fase = b.fase, degrau = b.degrau,
                altura = b.altura, sinal = b.sinal, alturaPreferida = b.alturaPreferida, sym = b.sym,
                comLeader = b.comLeader, ldU0 = b.ldU0, ldV0 = b.ldV0, ldU1 = b.ldU1, ldV1 = b.ldV1,
                leaderMm = b.leaderMm, distMm = b.distMm, nota = b.nota, notaLeader = b.notaLeader,
                notaRegua = b.notaRegua, penalPref = b.penalPref, geracao = b.geracao, idNego = b.idNego
            };
        }

        // Envolvente do desenho: retangulo orientado da cabeca mais o segmento do leader.
        private static void EnvelopeDoDesenhoTubo(PossibilidadeTagTubo d)
        {
            // Axis-aligned half-extents of the rotated head. Example: meiaLen 3 and meiaAlt 1 at
            // 90° (cos 0, sin 1) give hu 1 and hv 3.
            double ac = Math.Abs(d.cosT);
            double asn = Math.Abs(d.sinT);
            double hu = d.meiaLen * ac + d.meiaAlt * asn;
            double hv = d.meiaLen * asn + d.meiaAlt * ac;
            d.envUMin = d.u - hu;
            d.envUMax = d.u + hu;
            d.envVMin = d.v - hv;
            d.envVMax = d.v + hv;
            // A drawn leader widens the envelope to both of its endpoints.
            if (d.comLeader)
            {
                d.envUMin = Math.Min(d.envUMin, Math.Min(d.ldU0, d.ldU1));
                d.envUMax = Math.Max(d.envUMax, Math.Max(d.ldU0, d.ldU1));
                d.envVMin = Math.Min(d.envVMin, Math.Min(d.ldV0, d.ldV1));
                d.envVMax = Math.Max(d.envVMax, Math.Max(d.ldV0, d.ldV1));
            }
        }

        // Reconstroi o leader do desenho a partir do segmento do tubo: sai da borda da cabeca voltada
        // para o tubo e chega no meio do segmento ou no pe da perpendicular.
        private bool LinhaDoDesenhoTubo(PossibilidadeTagTubo d, TagCorrNegoTubo t)
        {
            // The pipe segment is required; a missing or zero-length segment returns false and
            // leaves the leader untouched.
            if (t == null || !t.TemSegmento) return false;
            double su = t.SegU1 - t.SegU0;
            double sv = t.SegV1 - t.SegV0;
            double len = Math.Sqrt(su * su + sv * sv);
            if (len < 1e-12) return false;
            // (nu, nv) is the unit normal of the segment, its direction rotated by 90°.
            double nu = -sv / len;
            double nv = su / len;
            double mu = (t.SegU0 + t.SegU1) * 0.5;
            double mv = (t.SegV0 + t.SegV1) * 0.5;
            // lado says which side of the segment line the head centre lies on; a centre exactly
            // on the line counts as +1.
            double lado = (d.u - mu) * nu + (d.v - mv) * nv >= 0 ? 1.0 : -1.0;
            // The leader starts on the head edge facing the pipe, meiaAlt from the centre along
            // the segment normal.
            double u0 = d.u - lado * nu * d.meiaAlt;
            double v0 = d.v - lado * nv * d.meiaAlt;
            double u1, v1;
            // The "meio" anchor ends at the segment midpoint; any other value ends at the foot
            // point given by PeNoSegmentoTubo.
            if (TUBO_LEADER_ANCORA == "meio")
            {
                u1 = mu;
                v1 = mv;
            }
            else
            {
                PeNoSegmentoTubo(u0, v0, t.SegU0, t.SegV0, t.SegU1, t.SegV1, out u1, out v1);
            }
            d.ldU0 = u0;
            d.ldV0 = v0;
            d.ldU1 = u1;
            d.ldV1 = v1;
            return true;
        }

        /// <summary>
        /// Returns a shifted copy of the base drawing; the base itself is never modified.
        /// </summary>
        private PossibilidadeTagTubo DeslocarDesenhoTubo(PossibilidadeTagTubo b, double dU, double dV, TagCorrNegoTubo t, bool comLeader)
        {
            var d = CopiaGeometriaTubo(b);
            d.u += dU;
            d.v += dV;
            d.comLeader = comLeader;
            if (comLeader)
            {
                // An existing leader keeps its start attached to the head. Its end stays fixed
                // under "meio" and otherwise is re-projected onto the segment.
                if (b.comLeader)
                {
                    d.ldU0 += dU;
                    d.ldV0 += dV;
                    if (TUBO_LEADER_ANCORA != "meio")
                    {
                        if (t != null && t.TemSegmento)
                        {
                            PeNoSegmentoTubo(d.ldU0, d.ldV0, t.SegU0, t.SegV0, t.SegU1, t.SegV1, out d.ldU1, out d.ldV1);
                        }
                        else
                        {
                            // Without a segment, the end slides along the tag axis by the
                            // projection of the shift. Example: a shift of (2, 0) with cosT 0.6
                            // and sinT 0.8 gives aoLongo 1.2 and moves the end by (0.72, 0.96).
                            double aoLongo = dU * d.cosT + dV * d.sinT;
                            d.ldU1 += aoLongo * d.cosT;
                            d.ldV1 += aoLongo * d.sinT;
                        }
                    }
                }
                else if (!LinhaDoDesenhoTubo(d, t))
                {
                    d.comLeader = false;
                }
            }
            // The envelope is recomputed after every shift, because the copy does not carry it.
            EnvelopeDoDesenhoTubo(d);
            return d;
        }

        // Medido menos planejado: pela cabeca quando ha leader no desenho, senao pelo centro do retangulo.
        private static bool MedidoMenosPlanejadoTubo(TagCorrNegoTubo x, double u0, double v0, double u1, double v1,
            bool temCabeca, double hU, double hV, out double dU, out double dV)
        {
            // With a drawn leader, the measured head point is compared with the planned head;
            // without one, the shift is zero and the result is false.
            if (x.LeaderDesenho)
            {
                if (!temCabeca)
                {
                    dU = dV = 0;
                    return false;
                }
                dU = hU - x.HeadPlanU;
                dV = hV - x.HeadPlanV;
                return true;
            }
            // Without a leader, the rectangle centre is compared with the planned centre.
            dU = (u0 + u1) * 0.5 - x.Base.u;
            dV = (v0 + v1) * 0.5 - x.Base.v;
            return true;
        }

        private PossibilidadeTagTubo DesenhoDoMedidoTubo(TagCorrNegoTubo x, double[] r)
        {
            // r holds the rectangle in its first four values and, when it has six, the head
            // position in r[4] and r[5].
            if (x == null || x.Base == null || r == null || r.Length < 4) return null;
            bool temCabeca = r.Length >= 6;
            double dU, dV;
            if (!MedidoMenosPlanejadoTubo(x, r[0], r[1], r[2], r[3], temCabeca,
                    temCabeca ? r[4] : 0.0, temCabeca ? r[5] : 0.0, out dU, out dV))
                return null;
            return DeslocarDesenhoTubo(x.Base, dU, dV, x, x.LeaderDesenho);
        }

        private void PrepararDesenhoCabecaTubo(List<TagCorrNegoTubo> t)
        {
            // tel (_corrCab) only accumulates here; its counters are not reset by this method.
            var tel = _corrCab;
            double fator = FatorMmDeFolhaTubo();
            double tol = MmP(CORR_CONFIRMA_MM_TUBO) + 1e-9;
            foreach (var x in t)
            {
                // Per-tag state is cleared first, so running the method again starts fresh.
                x.Confirmada = false;
                x.Movida = false;
                x.AoLongo = 0;
                x.Medida = false;
                x.DivMm = x.DivAoLongoMm = x.DivPerpMm = 0;
                if (x.Poss != null) tel.Negociadas++;
                else tel.SemPlano++;
                // Without a base there is no drawing; collision checks treat a null Des as no
                // collision.
                if (x.Base == null)
                {
                    x.Des = x.DesEntrada = null;
                    continue;
                }
                if (x.LeaderDesenho) tel.ComLeader++;
                else tel.SemLeader++;
                if (x.LeaderDesenho != x.Base.comLeader) tel.LeaderDiverge++;

                double dU, dV;
                // When not measured, dU and dV come back as zero, so div and its components are
                // zero.
                x.Medida = MedidoMenosPlanejadoTubo(x, x.UMin, x.VMin, x.UMax, x.VMax, x.TemCabeca, x.HeadU, x.HeadV, out dU, out dV);
                if (!x.Medida) tel.SemMedida++;
                double div = Math.Sqrt(dU * dU + dV * dV);
                double cosT = x.Base.cosT, sinT = x.Base.sinT;
                x.DivMm = div * fator;
                // The gap is split in the tag's own frame: along = d·(cosT, sinT) and across =
                // d·(−sinT, cosT).
                x.DivAoLongoMm = (dU * cosT + dV * sinT) * fator;
                x.DivPerpMm = (-dU * sinT + dV * cosT) * fator;
                if (x.Medida)
                {
                    if (x.LeaderDesenho)
                    {
                        tel.NCabeca++;
                        tel.DivCabecaSoma += x.DivMm;
                        if (x.DivMm > tel.DivCabecaMax) tel.DivCabecaMax = x.DivMm;
                        if (Math.Abs(x.DivAoLongoMm) > tel.DivAoLongoMax) tel.DivAoLongoMax = Math.Abs(x.DivAoLongoMm);
                        if (Math.Abs(x.DivPerpMm) > tel.DivPerpMax) tel.DivPerpMax = Math.Abs(x.DivPerpMm);
                        // These compare mm values directly with the mm constant.
                        if (Math.Abs(x.DivPerpMm) > CORR_CONFIRMA_MM_TUBO) tel.ForaPerp++;
                        if (Math.Abs(x.DivAoLongoMm) > CORR_CONFIRMA_MM_TUBO) tel.ForaAoLongo++;
                    }
                    else
                    {
                        tel.NCentro++;
                        tel.DivCentroSoma += x.DivMm;
                        if (x.DivMm > tel.DivCentroMax) tel.DivCentroMax = x.DivMm;
                        // The half-size gap is taken only for leaderless tags, whose rectangle is
                        // the head alone.
                        double meia = Math.Max(
                            Math.Abs((x.UMax - x.UMin) * 0.5 - x.Base.aabbHU),
                            Math.Abs((x.VMax - x.VMin) * 0.5 - x.Base.aabbHV)) * fator;
                        if (x.Poss != null && meia > tel.MeiaMedidaMax) tel.MeiaMedidaMax = meia;
                    }
                }
                // Confirmation needs a plan, a measurement, a leader state that matches the plan,
                // and a gap within tol.
                x.Confirmada = x.Poss != null && x.Medida && x.LeaderDesenho == x.Base.comLeader && div <= tol;
                if (x.Confirmada)
                {
                    if (x.LeaderDesenho) tel.LeaderConfirmadas++;
                    else tel.SemLeaderConfirmadas++;
                    // A confirmed tag keeps its planned geometry exactly.
                    x.Des = CopiaGeometriaTubo(x.Base);
                    EnvelopeDoDesenhoTubo(x.Des);
                }
                else
                {
                    // Otherwise the base is shifted by the measured gap, or left in place when
                    // unmeasured, and the leader is rebuilt as needed.
                    x.Des = x.Medida
                        ? DeslocarDesenhoTubo(x.Base, dU, dV, x, x.LeaderDesenho)
                        : DeslocarDesenhoTubo(x.Base, 0, 0, x, x.LeaderDesenho);
                    // Counts drawn leaders that could not be rebuilt from the segment.
                    if (x.LeaderDesenho && !x.Des.comLeader) tel.LinhaNaoModelada++;
                }
                // DesEntrada keeps the drawing as it was at entry, while Des may change later.
                x.DesEntrada = x.Des;
            }
        }

        private double InflCabecaTubo()
        {
            // The margin is never below 1 mm.
            return Math.Max(MmP(NEGO_MARGEM_MM_TUBO), MmP(1.0));
        }

        // Par de choque no DESENHO REAL: envolvente somada a uma margem antes do SAT refinado.
        private bool ParChoqueDesenhoTubo(PossibilidadeTagTubo a, PossibilidadeTagTubo b, double infl,
            out bool cc, out bool ll, out bool lc)
        {
            cc = ll = lc = false;
            if (a == null || b == null) return false;
            // Boxes that stay apart even after inflating by infl are rejected early, with all
            // three flags false; only overlapping ones go to TestarParChoqueTubo.
            if (a.envUMax + infl < b.envUMin || a.envUMin - infl > b.envUMax
                || a.envVMax + infl < b.envVMin || a.envVMin - infl > b.envVMax)
                return false;
            return TestarParChoqueTubo(a, b, out cc, out ll, out lc);
        }

        // Conta as outras tags cujo desenho choca com o desenho g da tag i.
        private int ChoquesDaTagCabecaTubo(List<TagCorrNegoTubo> t, int i, PossibilidadeTagTubo g, double infl)
        {
            // g may be a candidate drawing for tag i that is not stored yet; it is tested against
            // every other tag's current Des.
            int cont = 0;
            {
                bool cc, ll, lc;
                for (int j = 0; j < t.Count; j++)
                {
                    if (j == i) continue;
                    if (ParChoqueDesenhoTubo(g, t[j].Des, infl, out cc, out ll, out lc))
                        cont++;
                }
            }
            return cont;
        }

        /// <summary>Pares em choque pelo DESENHO REAL agora mesmo. soEnvolvente conta o que o
        /// retangulo marca e o desenho nao confirma.</summary>
        private int ContarParesCabecaTubo(List<TagCorrNegoTubo> t, out int cc, out int ll, out int lc, out int soEnvolvente)
        {
            cc = ll = lc = soEnvolvente = 0;
            double infl = InflCabecaTubo();
            int n = 0;
            for (int i = 0; i < t.Count; i++)
            {
                for (int j = i + 1; j < t.Count; j++)
                {
                    // Pairs of two fixed tags are skipped; only pairs with a movable tag count.
                    if (t[i].Fixa && t[j].Fixa) continue;
                    bool a, b, d;
                    if (ParChoqueDesenhoTubo(t[i].Des, t[j].Des, infl, out a, out b, out d))
                    {
                        n++;
                        // The three flags are counted independently, so one pair can add to
                        // several of them.
                        if (a) cc++; if (b) ll++; if (d) lc++;
                    }
                    else if (SeCruzamCorrNego(t[i].UMin, t[i].VMin, t[i].UMax, t[i].VMax, t[j]))
                        soEnvolvente++;
                }
            }
            return n;
        }
    }
}
