/*
 * Decides how pipe tags are judged against obstacles and other tags, using the rotated tag
 * rectangle instead of only its axis-aligned envelope, and controls how much clutter is allowed
 * around a tag. The rotated rectangle of the loaded reference position is stored so later
 * diagnostics can reuse it. Scores are split into one line per colliding obstacle or tag placed in
 * this run, which is used to recheck accepted positions, explain pipes left without a tag, and
 * fill log summaries. Flow-arrow checks reuse the tag check but move its counter changes into
 * arrow counters. Head offsets of tags with a leader are rotated, and large annotations are
 * replaced by four thin perimeter strips. A pollution index read from config, per session, slope
 * tab or view region, becomes the factor that decides whether a tag fits along a pipe.
 * CarregarFlagsDaLinhaD164Tubo and CarregarPoluicaoTubo reset the shared counters and must run
 * before the per-pipe calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;

namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        #region [TUBO-OBB] (D-154): o retangulo GIRADO da referencia e a nota decomposta

        // Guarda o retangulo orientado so quando bate com a referencia [POSTA] da vista carregada.
        private void RegistrarObbDaReferenciaTubo(double u, double v, double hU, double hV, double cos, double sin, double meiaLen, double meiaAlt)
        {
            // The four values are compared with exact double equality against the loaded
            // reference, so the rotated data is only kept for that same envelope; any other
            // position is dropped.
            if(!_tuboRefOk || _tuboRefU != u || _tuboRefV != v || _tuboRefHU != hU || _tuboRefHV != hV)
            {
                return;
            }
            // The first registration for a given envelope wins: a later call with the same box but
            // another angle or size does not overwrite the stored cos/sin and half sizes.
            if(_tuboRefObbOk && _tuboRefObbU == u && _tuboRefObbV == v && _tuboRefObbHU == hU && _tuboRefObbHV == hV)
            {
                return;
            }
            // The envelope fields are stored next to the rotated data so
            // DiagnosticarTuboSemPosicaoObbTubo can check that both still describe the current
            // reference before it uses them.
            _tuboRefObbOk = true;
            _tuboRefObbU = u;
            _tuboRefObbV = v;
            _tuboRefObbHU = hU;
            _tuboRefObbHV = hV;
            _tuboRefObbCos = cos;
            _tuboRefObbSin = sin;
            _tuboRefObbML = meiaLen;
            _tuboRefObbMA = meiaAlt;
        }

        // [NOTA-TUBO] (D-154): dado o ponto {u,v}, que obstaculos e tags desta rodada colidem, peso a peso.
        private List<LinhaDaNotaTubo> DecomporNotaObbTubo(double u, double v, double cos, double sin, double meiaLen, double meiaAlt, double hU, double hV, HashSet<long> ignorar, long donoIgnorado)
        {
            // Each line has weight 1, so the score of the position is simply the number of lines
            // returned.
            List<LinhaDaNotaTubo> linhas = new List<LinhaDaNotaTubo>(8);
            foreach(ObstaculoRect obst in _obstaculos)
            {
                // The ignore set may be null, in which case no obstacle is skipped by id.
                if(ignorar != null && ignorar.Contains(obst.id))
                    continue;
                // The cheap envelope test runs first as a broad phase, and the oriented test only
                // runs when it passes; both must report a hit for the obstacle to count.
                if(TestaColisao(u, v, hU, hV, obst) && ObbColideObstaculoTubo(u, v, cos, sin, meiaLen, meiaAlt, obst))
                {
                    linhas.Add(new LinhaDaNotaTubo { peso = 1, tipo = RotuloDoObstaculo(obst.id), id = obst.id, daRodada = false });
                }
            }
            for(int i = 0; i < _tagsColocadas.Count; i++)
            {
                var tag = _tagsColocadas[i];
                // Placed tags whose Item5 equals the given owner id are skipped, so a pipe's own
                // tags never count against it.
                if(tag.Item5 == donoIgnorado)
                    continue;
                if(ignorar != null && ignorar.Contains(tag.Item5))
                    continue;
                // The envelope comes from tuple items 1 to 4, but the rotated box is fetched by
                // list index i, so _tagsColocadas must stay in the same order as the data
                // ObbDaTagColocadaTubo reads.
                if(TestaColisao(u, v, hU, hV, ObstaculoRect.FromAABB(tag.Item1, tag.Item2, tag.Item3, tag.Item4, tag.Item5))
                    && ObbColideTagColocadaTubo(u, v, cos, sin, meiaLen, meiaAlt, ObbDaTagColocadaTubo(i)))
                {
                    linhas.Add(new LinhaDaNotaTubo { peso = 1, tipo = "tag desta rodada", id = tag.Item5, daRodada = true });
                }
            }
            return linhas;
        }

        /// <summary>
        /// A negative stored score means there is nothing to compare against, while zero or more
        /// enables the divergence warning; for example two lines with stored score 0 give "+1 a(10)
        /// +1 tag desta rodada(22) = 2" followed by the warning.
        /// </summary>
        private static string TextoDasLinhasDaNotaTubo(List<LinhaDaNotaTubo> linhas, int notaGuardada)
        {
            if(linhas == null || linhas.Count == 0)
            {
                // No collisions and no positive stored score reads as "nada"; no collisions with a
                // positive stored score is flagged as suspicious.
                if(notaGuardada <= 0)
                    return "nada";
                return "VAZIO mas nota=" + notaGuardada.ToString() + " (!)";
            }
            StringBuilder sb = new StringBuilder();
            int soma = 0;
            foreach(LinhaDaNotaTubo linha in linhas)
            {
                if(sb.Length > 0)
                    sb.Append(" ");
                sb.AppendFormat("+{0} {1}({2})", linha.peso, linha.tipo, linha.id);
                soma += linha.peso;
            }
            sb.Append(" = ").Append(soma);
            if(notaGuardada >= 0 && soma != notaGuardada)
            {
                sb.AppendFormat("  ⚠\uFE0F DIVERGE do valor guardado ({0}) — o mapa mudou entre a decisao e agora", notaGuardada);
            }
            return sb.ToString();
        }

        // [NOTA-TUBO] (D-154): reconta a nota da posicao aceita pelo retangulo GIRADO; imprime no maximo 25 divergencias.
        private bool ConferirNotaEscolhidaObbTubo(Plano p)
        {
            // Returning false tells the caller that the rotated check is off and nothing was done;
            // true means the call handled the plan, even when nothing was logged.
            if(!TUBO_CONFLITO_OBB)
                return false;
            if(p == null || p.Pipe == null)
                return true;
            try
            {
                long idTubo = ElementIdCompat.ValorId(p.Pipe.Id);
                HashSet<long> ignorar = IgnorarDoPlanoD343(p, idTubo);
                // The plan's direction DuDir/DvDir is used as cos/sin and half of TagW/TagH as the
                // rotated half sizes, with the AABB half sizes for the broad phase.
                List<LinhaDaNotaTubo> linhas = DecomporNotaObbTubo(p.UTag, p.VTag, p.DuDir, p.DvDir, p.TagW / 2d, p.TagH / 2d, p.AabbHalfU, p.AabbHalfV, ignorar, idTubo);
                int nota = 0;
                foreach(LinhaDaNotaTubo linha in linhas)
                    nota += linha.peso;
                _notaConferidas++;
                // Zero is the expected result for an accepted position, so only nonzero scores
                // count as divergent.
                if(nota == 0)
                    return true;
                _notaDivergentes++;
                // Divergences keep being counted after the 25th, but only the first 25 are written
                // to the log.
                if(_notaDivergImpressas >= 25L)
                    return true;
                _notaDivergImpressas++;
                // A stored score of 0 is passed so any nonzero recount shows the divergence
                // warning in the text.
                LogTubo("  [NOTA-TUBO] ⚠\uFE0F tubo " + idTubo.ToString() + " | a posicao ACEITA (nota 0 por construcao — a busca e gulosa; pelo retangulo GIRADO, D-154) recontada da " + nota.ToString() + ": " + TextoDasLinhasDaNotaTubo(linhas, 0));
            }
            catch
            {
            }
            return true;
        }

        // [NOTA-TUBO] (D-154): holofote sobre a vaga classica quando a tag NAO cabe; no maximo 15 amostras no log.
        private bool DiagnosticarTuboSemPosicaoObbTubo(Element pipe)
        {
            // Needs the feature on, a pipe, and a loaded reference position.
            if(!TUBO_CONFLITO_OBB || pipe == null || !_tuboRefOk)
                return false;
            // Returns false when the stored rotated rectangle belongs to a different envelope than
            // the current reference, so stale angles or sizes are never used.
            if(!_tuboRefObbOk || _tuboRefObbU != _tuboRefU || _tuboRefObbV != _tuboRefV || _tuboRefObbHU != _tuboRefHU || _tuboRefObbHV != _tuboRefHV)
                return false;
            try
            {
                long idTubo = IdTuboF(pipe);
                HashSet<long> ignorar = IgnorarDaRefD343(idTubo);
                List<LinhaDaNotaTubo> linhas = DecomporNotaObbTubo(_tuboRefU, _tuboRefV, _tuboRefObbCos, _tuboRefObbSin, _tuboRefObbML, _tuboRefObbMA, _tuboRefHU, _tuboRefHV, ignorar, idTubo);
                // The blocked count and the per-label blame are updated before the sample cap, so
                // the statistics cover every diagnosed pipe and not only the logged ones.
                _notaBloqueiosMedidos++;
                foreach(LinhaDaNotaTubo linha in linhas)
                {
                    // Each colliding line adds one to the tally of its label, starting at 1 for a
                    // new label.
                    _notaCulpaPorTipo[linha.tipo] = _notaCulpaPorTipo.TryGetValue(linha.tipo, out int contagem) ? contagem + 1 : 1;
                }
                if(_notaAmostras >= 15L)
                    return true;
                _notaAmostras++;
                // Passing -1 as the stored score turns off the divergence warning, since there is
                // no decided value for a pipe without a tag.
                LogTubo("  [NOTA-TUBO] tubo " + idTubo.ToString() + " SEM tag | na vaga classica (midpoint, altura preferida, maior variante que coube; retangulo GIRADO, D-154): " + TextoDasLinhasDaNotaTubo(linhas, -1));
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// Tests every unordered pair once: with 4 plans that is 6 tests. The env value is only
        /// logged next to the rotated count for comparison.
        /// </summary>
        private int PlanejadoPeloGiradoTubo(List<Plano> planos, int env)
        {
            int pares = 0;
            for(int i = 0; i < planos.Count; i++)
            {
                for(int j = i + 1; j < planos.Count; j++)
                {
                    Plano pa = planos[i];
                    Plano pb = planos[j];
                    if(pa != null && pb != null && PlanosColidemPeloGiradoTubo(pa, pb))
                        pares++;
                }
            }
            LogTubo(string.Format(CultureInfo.InvariantCulture, "  [TUBO-CHOQUE] PLANEJADO sem negociacao pelo retangulo GIRADO (D-154, o teste do guloso): {0} par(es) | pela ENVOLVENTE (o criterio de antes): {1}", pares, env));
            return pares;
        }

        private static bool PlanosColidemPeloGiradoTubo(Plano a, Plano b)
        {
            if(a == null || b == null)
                return false;
            // Margin 0, so rectangles that only touch do not count as colliding.
            return GeometriaTagGirada.ObbColideObb(a.UTag, a.VTag, a.DuDir, a.DvDir, a.TagW / 2d, a.TagH / 2d, b.UTag, b.VTag, b.DuDir, b.DvDir, b.TagW / 2d, b.TagH / 2d, 0d);
        }

        private string ResumoObbTubo()
        {
            // With the rotated check off, the summary only states that the envelope is in use and
            // prints no counters.
            if(!TUBO_CONFLITO_OBB)
            {
                return "  [TUBO-OBB] DESLIGADO (cfg tubo_conflito_obb=false): o conflito da tag de tubo e a ENVOLVENTE AABB de antes (nota, START, guloso e corte/3D)";
            }
            string formato = "  [TUBO-OBB] LIGADO (cfg tubo_conflito_obb=true, D-154): o conflito da tag de tubo e o retangulo GIRADO (SAT, margem 0, encostar nao colide); a envolvente so como broad-phase | guloso/corte: {0} posicao(oes) testadas, {1} a envolvente RECUSARIA e o girado aceitou | leque: {2} candidata(s), {3} com nota 0 pelo girado e > 0 pela envolvente | START x tags ja postas: {4} teste(s), {5} em que so a envolvente chocava | tag ja posta testada pelo retangulo deitado (sem espelho girado): {6}";
            return string.Format(CultureInfo.InvariantCulture, formato,
                _obbGulosoPos, _obbGulosoSoEnv, _obbLequeCand, _obbLequeSoEnv, _obbStartTestes, _obbStartSoEnv, _obbTagSemEspelho);
        }

        // [TUBO-OBB] (D-154, revisao 30/09): a flecha de fluxo pelo juiz ORIENTADO; os contadores do guloso sao restaurados.
        private int ContarConflitosFlechaTubo(double uC, double vC, double cos, double sin, double meiaLen, double meiaAlt, double tHU, double tHV, HashSet<long> ignorar)
        {
            // With the rotated check off, arrows are judged by the envelope counter alone.
            if(!TUBO_CONFLITO_OBB)
                return ContarConflitosObb(uC, vC, tHU, tHV, ignorar);
            // ContarConflitosTagTubo adds to the greedy counters; their values are saved here so
            // the increase can be moved to the arrow counters and the greedy totals put back. For
            // example greedy positions 100 before and 103 after gives +3 arrow positions and
            // greedy back at 100.
            long gulosoPos = _obbGulosoPos;
            long gulosoSoEnv = _obbGulosoSoEnv;
            long tagSemEspelho = _obbTagSemEspelho;
            // This counter is restored like the others, but its increase is not carried into any
            // arrow counter.
            long cardGuloso = _cardGulosoPosTubo;
            int conflitos = ContarConflitosTagTubo(uC, vC, cos, sin, meiaLen, meiaAlt, tHU, tHV, ignorar);
            _obbFlechaPos += _obbGulosoPos - gulosoPos;
            _obbFlechaSoEnv += _obbGulosoSoEnv - gulosoSoEnv;
            _obbFlechaTextoReal += _obbTagSemEspelho - tagSemEspelho;
            _obbGulosoPos = gulosoPos;
            _obbGulosoSoEnv = gulosoSoEnv;
            _obbTagSemEspelho = tagSemEspelho;
            _cardGulosoPosTubo = cardGuloso;
            return conflitos;
        }

        private string ResumoObbFlechaTubo()
        {
            // Returns null when the rotated check is off, so callers get no arrow line.
            if(!TUBO_CONFLITO_OBB)
                return null;
            return string.Format(CultureInfo.InvariantCulture, "  [TUBO-OBB] FLECHA (D-154, revisao 30/09): o conflito da flecha de fluxo pelo retangulo GIRADO (o mapa estatico e as flechas ja planejadas; o texto desenhado pelo retangulo real dele) | {0} posicao(oes) testadas, {1} a envolvente RECUSARIA e o girado aceitou | {2} teste(s) contra o retangulo real do texto", _obbFlechaPos, _obbFlechaSoEnv, _obbFlechaTextoReal);
        }

        private bool CorrecaoSemNegociacaoPeloGiradoTubo()
        {
            return TUBO_CONFLITO_OBB && CORR_PELA_CABECA_TUBO;
        }

        private bool CorrigirSemNegociacaoPeloGiradoTubo(List<(Plano, ElementId)> inseridas)
        {
            // Returns false without touching anything when either flag is off, leaving the caller
            // to use its usual correction.
            if(!CorrecaoSemNegociacaoPeloGiradoTubo())
                return false;
            // Set before the correction runs so TrechoCorrecaoSemNegociacaoTubo adds its note to
            // this view's log line.
            _corrPelaCabecaSemNegoTubo = true;
            CorrigirChoquePelaCabecaTubo(inseridas);
            return true;
        }

        private string TrechoCorrecaoSemNegociacaoTubo()
        {
            if(!_corrPelaCabecaSemNegoTubo)
                return "";
            return " | SEM negociacao nesta vista (D-154, revisao 30/09): as tags pela geometria do Plano, o juiz ORIENTADO (o do guloso) no lugar da envolvente do BoundingBox - cfg tubo_conflito_obb / tubo_corrigir_pela_cabeca";
        }

        #endregion

        #region D-164: offset girado com leader, cabeca sobre anotacao e moldura de anotacao

        /// <summary>
        /// All three flags default to true when the config has no value. NaN marks the frame
        /// threshold as not computed, so LimiarMolduraTubo measures it again for this run.
        /// </summary>
        private void CarregarFlagsDaLinhaD164Tubo()
        {
            TUBO_GIRAR_OFFSET_LEADER = LerBoolCfgTubo("tubo_girar_offset_leader", true);
            NEGO_CABECA_ANOTACAO_TUBO = LerBoolCfgTubo("tubo_nego_cabeca_anotacao", true);
            MOLDURA_ANOTACAO_TUBO = LerBoolCfgTubo("tubo_moldura_anotacao", true);
            _d164PlanosGirados.Clear();
            _d164DeslocSoma = 0d;
            _d164DeslocMax = 0d;
            _d164CabAnotCand = 0L;
            _d164Molduras = 0;
            _d164MolduraFaixas = 0;
            _d164AnotInteiras = 0;
            _limiarMolduraTubo = double.NaN;
        }

        private bool GiraOffsetDaTagComLeaderTubo(Plano p)
        {
            // A rotated offset only applies when both the rotated check and the leader flag are on
            // and the plan has a leader.
            if(p == null || !TUBO_CONFLITO_OBB || !TUBO_GIRAR_OFFSET_LEADER)
                return false;
            return TemLeader(p);
        }

        // Gira o offset da cabeca pela direcao legivel; o deslocamento (mm de papel) e so informativo.
        private void OffsetGiradoDaTagComLeaderTubo(Plano p, out double offU, out double offV)
        {
            // The raw offset is rotated by the readable direction used as cos/sin; with direction
            // (0,1) an offset (1,0) becomes (0,1).
            DirLegivelTubo(p.DuDir, p.DvDir, out double dirU, out double dirV);
            offU = p.HeadOffU * dirU - p.HeadOffV * dirV;
            offV = p.HeadOffU * dirV + p.HeadOffV * dirU;
            // HashSet.Add is true only the first time a plan is seen, so repeated calls for the
            // same plan do not inflate the sum and maximum.
            if(_d164PlanosGirados.Add(p))
            {
                double dU = offU - p.HeadOffU;
                double dV = offV - p.HeadOffV;
                // The shift is the distance between the rotated and the raw offset, converted to
                // paper millimetres.
                double deslocMm = FtParaMmPapel(Math.Sqrt(dU * dU + dV * dV));
                _d164DeslocSoma += deslocMm;
                if(deslocMm > _d164DeslocMax)
                    _d164DeslocMax = deslocMm;
            }
        }

        private string RotuloGiroOffsetTubo()
        {
            // The global offset flag takes precedence over the leader-only mode.
            if(TUBO_GIRAR_OFFSET)
                return "LIGADO";
            if(TUBO_CONFLITO_OBB && TUBO_GIRAR_OFFSET_LEADER)
                return "so COM leader (D-164, tubo_girar_offset_leader)";
            return "desligado";
        }

        private bool NegoCabecaAnotacaoTuboLigada()
        {
            return TUBO_CONFLITO_OBB && NEGO_CABECA_ANOTACAO_TUBO;
        }

        private bool CabecaSobreAnotacaoTubo(double uC, double vC, double cos, double sin, double meiaLen, double meiaAlt, double tHU, double tHV, HashSet<long> ignorar)
        {
            // A spatial query narrows the obstacles to the envelope; a null result falls back to
            // scanning the whole list by position.
            List<int> indices = ObstaculosNoRetanguloTubo(uC - tHU, vC - tHV, uC + tHU, vC + tHV);
            int total = indices == null ? _obstaculos.Count : indices.Count;
            for(int i = 0; i < total; i++)
            {
                ObstaculoRect obst = _obstaculos[indices == null ? i : indices[i]];
                // Only annotation text and head tags count here; every other obstacle type is
                // ignored.
                if(obst.tipo != TipoObstaculoTubo.TextoAnotacao && obst.tipo != TipoObstaculoTubo.HeadTag)
                    continue;
                if(ignorar != null && ignorar.Contains(obst.id))
                    continue;
                // Like the score decomposition, the envelope test filters first and the oriented
                // test decides.
                if(TestaColisao(uC, vC, tHU, tHV, obst) && ObbColideObstaculoTubo(uC, vC, cos, sin, meiaLen, meiaAlt, obst))
                    return true;
            }
            return false;
        }

        // Limiar da moldura: 1,5x a maior largura medida COM inclinacao (ou a SEM, se nao houver).
        private double LimiarMolduraTubo()
        {
            // Computed once and cached until CarregarFlagsDaLinhaD164Tubo resets it to NaN.
            if(!double.IsNaN(_limiarMolduraTubo))
                return _limiarMolduraTubo;
            double maiorCom = 0d;
            double maiorSem = 0d;
            // Item1 of each cached measurement is taken as the width, keeping the largest for
            // sloped and for unsloped entries separately.
            foreach(var porDiametro in _cacheDimMedido.Values)
            {
                foreach(var medida in porDiametro)
                {
                    if(ClasseDaInclinacaoTubo.EhSemValor(medida.Key))
                    {
                        if(medida.Value.Item1 > maiorSem)
                            maiorSem = medida.Value.Item1;
                    }
                    else if(medida.Value.Item1 > maiorCom)
                    {
                        maiorCom = medida.Value.Item1;
                    }
                }
            }
            // Falls back to the unsloped width when no sloped width was measured; if neither
            // exists the threshold is infinite and no frame is ever built.
            if(maiorCom <= 1e-09)
                maiorCom = maiorSem;
            // For example a largest width of 0.02 ft gives a threshold of 0.03 ft.
            _limiarMolduraTubo = maiorCom > 1e-09 ? 3d * maiorCom / 2d : double.PositiveInfinity;
            return _limiarMolduraTubo;
        }

        private bool AdicionarMolduraTubo(double uMin, double vMin, double uMax, double vMax, long id)
        {
            // Returns false without adding anything when either flag is off.
            if(!TUBO_CONFLITO_OBB || !MOLDURA_ANOTACAO_TUBO)
                return false;
            return AdicionarMolduraTubo(uMin, vMin, uMax, vMax, id, LimiarMolduraTubo());
        }

        // A anotacao grande vira 4 faixas pelo perimetro; a pequena fica pelo BB cheio.
        private bool AdicionarMolduraTubo(double uMin, double vMin, double uMax, double vMax, long id, double limiar)
        {
            // Both sides must exceed the threshold. The comparison is negated so an infinite
            // threshold or NaN size also leaves the annotation whole and counts it as whole.
            if(!(uMax - uMin > limiar) || !(vMax - vMin > limiar))
            {
                _d164AnotInteiras++;
                return false;
            }
            // Each strip is twice this half thickness wide and runs past the corners by the same
            // amount, so the four strips bottom, top, left and right close the frame.
            double meia = MmP(0.05);
            _obstaculos.Add(ObstaculoRect.FromAABB(uMin - meia, vMin - meia, uMax + meia, vMin + meia, id));
            _obstaculos.Add(ObstaculoRect.FromAABB(uMin - meia, vMax - meia, uMax + meia, vMax + meia, id));
            _obstaculos.Add(ObstaculoRect.FromAABB(uMin - meia, vMin - meia, uMin + meia, vMax + meia, id));
            _obstaculos.Add(ObstaculoRect.FromAABB(uMax - meia, vMin - meia, uMax + meia, vMax + meia, id));
            // All four strips share the annotation id, so ignoring that id ignores the whole
            // frame, and the label shown in score lines becomes "anotacao".
            _rotuloObst[id] = "anotacao";
            _d164Molduras++;
            _d164MolduraFaixas += 4;
            return true;
        }

        private string ResumoLinhaD164Tubo()
        {
            if(!TUBO_CONFLITO_OBB)
            {
                return "  [TUBO-D164] DESLIGADO com o D-154 (cfg tubo_conflito_obb=false): offset cru na tag com leader, cabeca sobre texto/tag pelo peso 10/12 na negociacao, anotacao generica pelo BB cheio (o de antes)";
            }
            int finaisSobreAnotacao = 0;
            int finais = 0;
            // Only choices whose index falls inside their candidate list count as final; the rest
            // are skipped.
            foreach(EscolhaTuboNego escolha in _escolhasNegoTubo)
            {
                if(escolha != null && escolha.leque != null && escolha.idx >= 0 && escolha.idx < escolha.leque.Count)
                {
                    finais++;
                    if(escolha.leque[escolha.idx].cabecaAnotacao)
                        finaisSobreAnotacao++;
                }
            }
            int girados = _d164PlanosGirados.Count;
            string formato = "  [TUBO-D164] a linha de chamada conferida | offset da tag COM leader: {0} ({1} tag(s) com o offset girado; sem o giro o texto cairia a media {2:F2} / max {3:F2} mm do planejado) | cabeca sobre texto/anotacao/tag na negociacao: {4} ({5} candidata(s) marcada(s); na escolha final {6} de {7}) | moldura de anotacao generica: {8} ({9} moldura(s) pelo perimetro, {10} faixa(s); {11} anotacao(oes) pelo BB cheio; limiar {12}) — cfg tubo_girar_offset_leader, tubo_nego_cabeca_anotacao, tubo_moldura_anotacao";
            // The threshold prints in three states: never computed, infinite because nothing was
            // measured, or its value in paper millimetres.
            string limiar = double.IsNaN(_limiarMolduraTubo)
                ? "nao calculado"
                : double.IsPositiveInfinity(_limiarMolduraTubo)
                    ? "sem medida (nenhuma moldura)"
                    : FtParaMmPapel(_limiarMolduraTubo).ToString("0.0", CultureInfo.InvariantCulture) + " mm";
            return string.Format(CultureInfo.InvariantCulture, formato,
                TUBO_GIRAR_OFFSET ? "girado para TODAS (tubo_girar_offset)" : TUBO_GIRAR_OFFSET_LEADER ? "LIGADO" : "desligado",
                girados,
                girados > 0 ? _d164DeslocSoma / girados : 0d,
                _d164DeslocMax,
                NEGO_CABECA_ANOTACAO_TUBO ? "so vence para tirar violacao (+1.000.000 na chave)" : "desligado (peso 10/12)",
                _d164CabAnotCand,
                finaisSobreAnotacao,
                finais,
                MOLDURA_ANOTACAO_TUBO ? "LIGADO" : "desligado",
                _d164Molduras,
                _d164MolduraFaixas,
                _d164AnotInteiras,
                limiar);
        }

        #endregion

        #region [POLUICAO-TUBO]: indice 0..100, 100 = a tag so precisa caber

        internal static double FatorCabePorPoluicaoTubo(int indice)
        {
            // The index is clamped to 0 to the default cap, and each point below the cap adds 0.02
            // to the factor. With a cap of 100, an index of 100 gives 1.0, 50 gives 2.0 and 0
            // gives 3.0.
            int limitado = Math.Max(0, Math.Min(POLUICAO_TUBO_PADRAO, indice));
            return 1d + 0.02 * (POLUICAO_TUBO_PADRAO - limitado);
        }

        internal static int PoluicaoTuboDoCfg(string bruto)
        {
            // The text is trimmed and parsed; values out of range are clamped, and empty, null or
            // non-numeric text gives the default.
            if(int.TryParse((bruto ?? "").Trim(), out int valor))
                return Math.Max(0, Math.Min(POLUICAO_TUBO_PADRAO, valor));
            return POLUICAO_TUBO_PADRAO;
        }

        internal static bool NaoCabePelaPoluicaoTubo(double w, double lenUv, double fitFator, double fator, out bool soPelaPoluicao)
        {
            // The first test is the raw fit and the second is the fit with the tag width inflated
            // by the factor. With length 10 and fit factor 0.8 the space is 8; width 5 fits raw,
            // but with factor 2 it needs 10, so it fails only because of pollution.
            double disponivel = lenUv * fitFator;
            soPelaPoluicao = false;
            if(w > disponivel)
                return true;
            if(w * fator > disponivel)
            {
                soPelaPoluicao = true;
                return true;
            }
            return false;
        }

        private bool NaoCabeNoTubo(double w, double lenUv, double fitFator)
        {
            bool naoCabe = NaoCabePelaPoluicaoTubo(w, lenUv, fitFator, _fatorCabeTubo, out bool soPelaPoluicao);
            // The flag stays set until ContarSemTagPelaPoluicaoTubo clears it, so any failed
            // candidate for the current pipe marks it.
            if(soPelaPoluicao)
                _poluicaoBarrouNoTubo = true;
            return naoCabe;
        }

        private static string OrigemPoluicaoTubo(string proprio, string legado)
        {
            // A value of the tab's own wins over the legacy key; with neither, the default is
            // used.
            if(int.TryParse((proprio ?? "").Trim(), out _))
                return "propria";
            if(int.TryParse((legado ?? "").Trim(), out _))
                return "herdada da poluicao_tubo";
            return "padrao 100";
        }

        private void CarregarPoluicaoTubo()
        {
            string legado;
            string brutoCom;
            string brutoSem;
            string brutoSessao = null;
            // Each config read has its own try so one failing key only turns that value into null,
            // which then behaves like an unset key.
            try
            {
                legado = LerStrCfgTubo("poluicao_tubo", "");
            }
            catch
            {
                legado = null;
            }
            try
            {
                brutoCom = LerStrCfgTubo(SessoesTagTubo.ChaveDensidade("cominc"), "");
            }
            catch
            {
                brutoCom = null;
            }
            try
            {
                brutoSem = LerStrCfgTubo(SessoesTagTubo.ChaveDensidade("seminc"), "");
            }
            catch
            {
                brutoSem = null;
            }
            _poluicaoTuboCom = SessoesTagTubo.DensidadeDaAba(brutoCom, legado);
            _poluicaoTuboSem = SessoesTagTubo.DensidadeDaAba(brutoSem, legado);
            string idSessao = _sessaoTubo != null ? _sessaoTubo.Id : null;
            // With a session id, one value read from the session's key replaces both slope tabs.
            if(!string.IsNullOrEmpty(idSessao))
            {
                try
                {
                    brutoSessao = LerStrCfgTubo(SessoesTagTubo.ChaveDensidade(idSessao), "");
                }
                catch
                {
                    brutoSessao = null;
                }
                _poluicaoTubo = SessoesTagTubo.DensidadeDaAba(brutoSessao, legado);
                _poluicaoTuboCom = _poluicaoTuboSem = _poluicaoTubo;
                _origemPoluicaoTubo = "sessao " + idSessao + " " + _poluicaoTubo.ToString() + " % (" + OrigemPoluicaoTubo(brutoSessao, legado) + ")";
            }
            else
            {
                _poluicaoTubo = _poluicaoTuboCom;
                _origemPoluicaoTubo = "com inclinacao " + _poluicaoTuboCom.ToString() + " % (" + OrigemPoluicaoTubo(brutoCom, legado) + "), sem inclinacao " + _poluicaoTuboSem.ToString() + " % (" + OrigemPoluicaoTubo(brutoSem, legado) + ")";
            }
            // The factor is derived from the chosen value and all per-run pollution counters are
            // reset, so this must run before any pipe is measured.
            _fatorCabeTubo = FatorCabePorPoluicaoTubo(_poluicaoTubo);
            _poluicaoBarrouNoTubo = false;
            _tuboSemTagPelaPoluicao = 0;
            _flechaBarradaPelaPoluicao = 0;
            _tubosPoluicaoCom = _tubosPoluicaoSem = 0;
            _tubosEmRegiao = 0;
            _tubosDesligadosNoAmbiente = 0;
        }

        private void SelecionarPoluicaoDoTubo(bool comInc, int regiao = -1)
        {
            // The tab value is the base, and a region index of 0 or more replaces it with that
            // region's density when regions exist; -1 keeps the tab value.
            _poluicaoTubo = comInc ? _poluicaoTuboCom : _poluicaoTuboSem;
            DensidadePorRegiao regioes = SubAreasDoTubo(comInc);
            if(regiao >= 0 && regioes != null)
            {
                _poluicaoTubo = regioes.Densidade(regiao, _poluicaoTubo);
                _tubosEmRegiao++;
            }
            _fatorCabeTubo = FatorCabePorPoluicaoTubo(_poluicaoTubo);
            if(comInc)
            {
                _tubosPoluicaoCom++;
                return;
            }
            _tubosPoluicaoSem++;
        }

        private bool EhSessaoTubo
        {
            get { return _sessaoTubo != null && !string.IsNullOrEmpty(_sessaoTubo.Id); }
        }

        internal DensidadePorRegiao SubAreasDoTubo(bool comInc)
        {
            // The non-short-circuit | evaluates both sides: in a session every pipe uses
            // _regioesTubo, and outside one only unsloped pipes use _regioesTuboSem.
            if(!(EhSessaoTubo | comInc))
                return _regioesTuboSem;
            return _regioesTubo;
        }

        // As regioes da vista sao lidas uma vez por passada.
        private int RegiaoDoTubo(Element pipe, bool comInc)
        {
            if(!_regioesTuboLidas)
            {
                // The flag is set before reading, so a failed read is not retried in the same run
                // and leaves both region sets null.
                _regioesTuboLidas = true;
                try
                {
                    if(EhSessaoTubo)
                    {
                        _regioesTubo = DensidadePorRegiao.DaVista(_view, "05.2 tubos", _sessaoTubo.Id);
                    }
                    else
                    {
                        _regioesTubo = DensidadePorRegiao.DaVista(_view, "05.2 tubos", "cominc");
                        _regioesTuboSem = DensidadePorRegiao.DaVista(_view, "05.2 tubos", "seminc");
                    }
                }
                catch
                {
                    _regioesTubo = _regioesTuboSem = null;
                }
            }
            DensidadePorRegiao regioes = SubAreasDoTubo(comInc);
            // No regions or no pipe gives -1, which SelecionarPoluicaoDoTubo treats as no region.
            if(regioes == null || pipe == null)
                return -1;
            try
            {
                return regioes.Indice(pipe);
            }
            catch
            {
                return -1;
            }
        }

        private void ContarSemTagPelaPoluicaoTubo(bool nenhumaCoube)
        {
            // A pipe counts as left untagged by pollution only when no candidate fit and pollution
            // alone barred at least one; the flag is then cleared for the next pipe.
            if(nenhumaCoube && _poluicaoBarrouNoTubo)
                _tuboSemTagPelaPoluicao++;
            _poluicaoBarrouNoTubo = false;
        }

        #endregion
    }
}
