/*
 * Builds and caches a per-accessory menu of (u, v, XYZ) touch points (a seed, border points and an
 * interior grid) and records telemetry about it. It then compares that menu with the endpoints of
 * each accessory's fan of tag possibilities. It also measures tag size in the view at up to three
 * candidate points, splits candidate positions across distance bands under a quota, and scores
 * fans with a distance ruler, per accessory or per cluster. Configuration readers clamp settings
 * and let the processing level only coarsen or tighten them. Counters and the ceiling text are
 * shared instance state, built up across calls and printed by the summary methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Acesso;

namespace DetalharAcessorios
{
    public partial class Detalhamento
    {
        /// <summary>
        /// The menu is built once per silhouette and stored in sil.Cardapio, so later calls return
        /// that same list and add nothing to the telemetry. Callers that edit points should copy it
        /// first, as MontarToquesDoCardapioAcessorio does.
        /// </summary>
        private List<(double u, double v, XYZ p)> CardapioDoAcessorio(SilhuetaAcessorio sil)
        {
            // A cache hit returns at once, so each silhouette is counted in the telemetry only
            // once.
            if (sil.Cardapio != null) return sil.Cardapio;

            var pts = new List<(double u, double v, XYZ p)>();
            // The seed always goes in first, so the list is never empty and a count of 1 means
            // only the seed is there.
            pts.Add((sil.USemente, sil.VSemente, sil.PSemente));

            var passo = CARDAPIO_PASSO_MM_ACESSORIO;
            // The returned counts feed the border and interior totals that the summary prints next
            // to the seed count.
            int bordaN = BordaDoAcessorio(sil, pts, passo);
            int gradeN = GradeDentroDoAcessorio(sil, pts, passo);

            int refinos = 0;
            // abaixo do piso: refina o passo pela metade, ate o limite de refinos
            while (pts.Count < CARDAPIO_PISO_ACESSORIO && passo > 0 && refinos < CARDAPIO_REFINO_MAX_ACESSORIO)
            {
                // Each refinement halves the step and runs border and grid again into the same
                // list. For example, a 4 mm step with a limit of 2 refinements tries 2 mm and then
                // 1 mm, and stops early once the floor is reached.
                passo *= 0.5;
                refinos++;
                bordaN += BordaDoAcessorio(sil, pts, passo);
                gradeN += GradeDentroDoAcessorio(sil, pts, passo);
            }
            // This counts silhouettes refined at least once, not the number of halvings.
            if (refinos > 0) _cardapioAcessRefinados++;
            // a cobertura cobre TODO cardapio de 1 ponto so (a semente sozinha), nao so o vazio.
            if (pts.Count <= 1)
            {
                // Coverage runs whenever only the seed remains, including after every refinement
                // has been used up.
                CoberturaMaxMinComumAcessorio(sil, pts);
                _cardapioAcessCobertura++;
            }

            // telemetria do cardapio
            _cardapioAcessMedidas++;
            _cardapioAcessPontosTotal += pts.Count;
            _cardapioAcessBordaTotal += bordaN;
            _cardapioAcessGradeTotal += gradeN;
            // The sum of final steps is divided by the number of menus in the summary to give the
            // mean final step.
            _cardapioAcessPassoFinalSoma += passo;
            if (pts.Count > _cardapioAcessMaior) _cardapioAcessMaior = pts.Count;
            if (pts.Count < CARDAPIO_PISO_ACESSORIO) _cardapioAcessAbaixoDoPiso++;
            if (pts.Count <= 1) _cardapioAcessSoSemente++;
            // A point's XYZ may be null; points with and without a real XYZ are tallied
            // separately.
            for (int i = 0; i < pts.Count; i++)
                if (pts[i].p != null) _cardapioAcessComXyz++; else _cardapioAcessSemXyz++;

            // This caches the list so that repeat calls skip the build and the telemetry.
            sil.Cardapio = pts;
            return pts;
        }

        /// <summary>
        /// Clears the caller's list and copies the cached entries into it, so later edits to pts
        /// leave the cached menu intact.
        /// </summary>
        private void MontarToquesDoCardapioAcessorio(SilhuetaAcessorio sil, List<(double u, double v, XYZ p)> pts)
        {
            pts.Clear();
            var cardapio = CardapioDoAcessorio(sil);
            for (int i = 0; i < cardapio.Count; i++) pts.Add(cardapio[i]);
        }

        /// <summary>
        /// Quantizes every fan endpoint to a grid of tolDist in (u, v) so that nearby endpoints
        /// share a key. For example, with tolDist 0.1 an endpoint at uFim 1.26 becomes key 13. Any
        /// exception is swallowed, so this measurement never interrupts the caller.
        /// </summary>
        private void MedirPontasDoLequeAcessorio(List<PossibilidadeTagAcessorio> leque, AlvoEntry e)
        {
            try
            {
                if (leque == null || leque.Count == 0) return;
                // A non-positive tolerance falls back to LEADER_SEG_MIN_FT, which keeps the
                // division in the quantization from going by zero.
                double tolDist = MmP(0.05);
                if (tolDist <= 0) tolDist = LEADER_SEG_MIN_FT;
                _pontasLequeAcess.Clear();
                for (int i = 0; i < leque.Count; i++)
                    _pontasLequeAcess.Add(((long)Math.Round(leque[i].uFim / tolDist), (long)Math.Round(leque[i].vFim / tolDist)));
                // o cardapio e a ponta da possibilidade sao comparados no mesmo espaco (u,v).
                int nP = _pontasLequeAcess.Count;
                _cardapioAcessLeques++;
                _cardapioAcessPontasDistintas += nP;
                // The summary prints the minimum as 0 while it still holds int.MaxValue, meaning
                // no fan has been measured yet.
                if (nP < _cardapioAcessPontasMin) _cardapioAcessPontasMin = nP;
                if (nP > _cardapioAcessPontasMax) _cardapioAcessPontasMax = nP;

                // Only an already built menu is compared; this method never builds one.
                var sil = SilhuetaDaAcessorio(e);
                if (sil != null && sil.Cardapio != null)
                {
                    int noLeque = 0;
                    for (int j = 0; j < sil.Cardapio.Count; j++)
                        if (_pontasLequeAcess.Contains(((long)Math.Round(sil.Cardapio[j].u / tolDist), (long)Math.Round(sil.Cardapio[j].v / tolDist))))
                            noLeque++;
                    // Totals feed the hit rate; for example, 40 menu points of which 10 fall on
                    // quantized endpoints give 25.0% in the summary.
                    _cardapioAcessPontasNoCardapio += sil.Cardapio.Count;
                    _cardapioAcessCardapioNoLeque += noLeque;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the invariant culture so decimals always print with a dot, whatever the machine
        /// locale.
        /// </summary>
        private string ResumoCardapioAcessorio()
        {
            var ci = CultureInfo.InvariantCulture;
            string modo = CARDAPIO_POR_PECA_ACESSORIO
                ? "CONSUMIDO (D-061: toda cabeca ve o mesmo cardapio - borda + interior visivel)"
                : "DESLIGADO (cfg acessorio_cardapio_por_peca=false: semente + projecao privada + cobertura de " + TOQUES_POR_POSICAO_ACESSORIO + ", o de 415fd55)";
            // Average endpoints per fan; for example, 30 endpoints over 6 fans print as 5.0.
            string leque = _cardapioAcessLeques > 0
                ? string.Format(ci, "leque final: {0:0.0} ponta(s) distinta(s)/acessorio (min {1}, max {2}) em {3} acessorio(s)",
                    (double)_cardapioAcessPontasDistintas / _cardapioAcessLeques,
                    _cardapioAcessPontasMin == int.MaxValue ? 0 : _cardapioAcessPontasMin,
                    _cardapioAcessPontasMax, _cardapioAcessLeques)
                : "leque final: nenhum acessorio pelo motor nesta vista";
            string acerto = _cardapioAcessPontasNoCardapio > 0
                ? string.Format(ci, "; {0} de {1} ponto(s) do cardapio ({2:0.0}%) viraram ponta em alguma possibilidade",
                    _cardapioAcessCardapioNoLeque, _cardapioAcessPontasNoCardapio,
                    100.0 * _cardapioAcessCardapioNoLeque / _cardapioAcessPontasNoCardapio)
                : "";
            // With no menu built, the short form still reports the fan and hit-rate parts.
            if (_cardapioAcessMedidas == 0)
                return string.Format(ci, "  [CARDAPIO-ACESSORIO] {0} | NENHUM cardapio montado nesta vista (so e montado com a silhueta real e a chave ligada; ver [SILH-ACESSORIO]) | {1}{2}", modo, leque, acerto);
            // Despite its name, this is the total of points with and without a real XYZ, used as
            // the denominator of the XYZ figure.
            long comXyz = _cardapioAcessComXyz + _cardapioAcessSemXyz;
            // The divisions by _cardapioAcessMedidas are reached only when it is above zero.
            return string.Format(ci,
                "  [CARDAPIO-ACESSORIO] {0} | {1} acessorio(s) | media {2:0.0} ponto(s)/acessorio (maior {3}, teto {4}) = {5} da borda + {6} do interior + {1} semente(s) | grade: {7} celula(s), {8} fora da silhueta, {9} clone(s), {10} engrossada(s) | piso {11}: {12} refinado(s) (passo final medio {13:0.00} mm), {14} abaixo do piso, {15} so com a semente, {16} pela cobertura | XYZ real {17} de {18} | {19}{20} - cfg acessorio_cardapio_por_peca, acessorio_cardapio_passo_mm",
                modo, _cardapioAcessMedidas, (double)_cardapioAcessPontosTotal / _cardapioAcessMedidas, _cardapioAcessMaior, CARDAPIO_MAX_PONTOS_ACESSORIO,
                _cardapioAcessBordaTotal, _cardapioAcessGradeTotal, _cardapioAcessCelulas, _cardapioAcessFora, _cardapioAcessClones, _cardapioAcessEngrossados,
                CARDAPIO_PISO_ACESSORIO, _cardapioAcessRefinados, _cardapioAcessPassoFinalSoma / _cardapioAcessMedidas, _cardapioAcessAbaixoDoPiso, _cardapioAcessSoSemente, _cardapioAcessCobertura,
                _cardapioAcessComXyz, comXyz, leque, acerto);
        }

        #region Medicao REAL da tag na tela (cota R12 - 30/07/2026)
        // Cada acessorio e MEDIDO: uma tag e armada nos pontos candidatos e o tamanho
        // do box dela na vista e devolvido.

        private List<XYZ> PontosDeMedicaoAcessorio(Element f)
        {
            // Candidates are added in order: box center, then the center pulled inside the view,
            // then an offset point. The index that Medir returns is mapped back through this order
            // by OrigemDoIndice.
            var cand = new List<XYZ>(3);
            BoundingBoxXYZ bb = null;
            // A failing bounding-box query is treated as no box, giving an empty list that the
            // caller records with code 1.
            try { bb = f.get_BoundingBox(_view); } catch { bb = null; }
            if (bb == null) return cand;
            double cx = (bb.Min.X + bb.Max.X) / 2.0;
            double cy = (bb.Min.Y + bb.Max.Y) / 2.0;
            double cz = (bb.Min.Z + bb.Max.Z) / 2.0;
            XYZ pAcc = new XYZ(cx, cy, cz);
            cand.Add(pAcc);
            try
            {
                // Ponto puxado para DENTRO da vista, margem = meia tag (tamanho de fallback).
                if (_viewUvModelo.HasValue)
                {
                    // The center is converted to view (u, v); the margins are half the fallback
                    // tag width and height, so a tag centered there stays inside the view box.
                    var pU = UvDePt(pAcc);
                    double uM, vM;
                    var box = _viewUvModelo.Value;
                    if (Artemis.BackEnd.Detalhamento.MedicaoTagNaVista.PontoPuxadoParaDentro(
                        pU.u, pU.v, MmP(TAG_LARGURA_MM_FALLBACK) / 2.0, MmP(TAG_ALTURA_MM_FALLBACK) / 2.0,
                        box.uMin, box.vMin, box.uMax, box.vMax, out uM, out vM))
                        cand.Add(PtDeUv(uM, vM, pAcc));
                }
            }
            catch { }
            // The last candidate is offset 30 model units along X and Y from the center at the
            // same height.
            cand.Add(new XYZ(cx + 30.0, cy + 30.0, cz));
            return cand;
        }

        /// <summary>
        /// Width and height are zeroed first, so every early failure returns 0 sizes. Each outcome
        /// is recorded in telemetry: code 0 for a null symbol, 1 for no candidates, 4 for an
        /// exception, and otherwise the code Medir produced.
        /// </summary>
        private bool MedirUmaTagNaVistaAcessorio(Element f, FamilySymbol sym,
            out double wFt, out double hFt)
        {
            wFt = 0; hFt = 0;
            try
            {
                if (sym == null) { _telMedirAcessorio.Registrar(false, -1, 0); return false; }
                var cand = PontosDeMedicaoAcessorio(f);
                if (cand.Count == 0) { _telMedirAcessorio.Registrar(false, -1, 1); return false; }

                int idx, codigo;
                bool ok = Artemis.BackEnd.Detalhamento.MedicaoTagNaVista.Medir(
                    _doc, _view, sym.Id, f, cand, BbParaUv,
                    out wFt, out hFt, out idx, out codigo);
                _telMedirAcessorio.Registrar(ok,
                    Artemis.BackEnd.Detalhamento.MedicaoTagNaVista.OrigemDoIndice(idx, cand.Count),
                    codigo);
                return ok;
            }
            catch { _telMedirAcessorio.Registrar(false, -1, 4); return false; }
        }

        /// <summary>
        /// Counts the keys that have no entry in _tagSizes; a null list counts as zero. The
        /// telemetry complement reports them next to the fallback tag size.
        /// </summary>
        private string ComplementoMedirAcessorio(List<(long u, long v)> chaveDe)
        {
            int sem = 0;
            if (chaveDe != null)
                foreach (var ck in chaveDe)
                    if (!_tagSizes.ContainsKey(ck)) sem++;
            return _telMedirAcessorio.Complemento(sem, TAG_LARGURA_MM_FALLBACK, TAG_ALTURA_MM_FALLBACK);
        }
        #endregion
        #region R13 - observabilidade do teto (faixas de 1 mm) e da regua (cota R14)

        /// <summary>
        /// AnotarTetoFaixasAcessorio appends to this text, so it has to be reset before a new round
        /// or older segments stay in it.
        /// </summary>
        private void ZerarTetoFaixasAcessorio()
        {
            _tetoFaixasAcessorio = "";
        }

        /// <summary>
        /// This replaces the whole text instead of appending, leaving a single no-cut note.
        /// </summary>
        private void TetoFaixasSemCorteAcessorio(int n, int teto)
        {
            _tetoFaixasAcessorio = string.Format(CultureInfo.InvariantCulture,
                " | TETO: sem corte ({0} <= {1})", n, teto);
        }

        // Reparte a cota entre as faixas de distancia. Dentro de cada faixa a ordem e
        // nota, distMm e rotulo. Cota MENOR que o numero de faixas = 1 por faixa, da mais
        // PROXIMA para a mais distante. Senao cada faixa da ate cota/faixas (da mais
        // distante para a mais proxima) e a sobra completa a partir da mais proxima.
        private int SelecionarPorFaixasAcessorio(List<PosicaoCandidataAcessorio> src, int cota, List<PosicaoCandidataAcessorio> saida, string rotulo)
        {
            // A quota of zero or less, or a null or empty source, selects nothing and writes no
            // annotation.
            if (cota <= 0 || src == null || src.Count == 0) return 0;
            // When everything fits, all items are taken in their original order with no banding.
            if (src.Count <= cota)
            {
                saida.AddRange(src);
                AnotarTetoFaixasAcessorio(rotulo, 0, 0, src.Count, 0, false, ZonasEmAcessorio(saida, src.Count));
                return src.Count;
            }

            // Candidates are grouped by the band value of their distance; band keys are then
            // handled in ascending order.
            var faixas = new Dictionary<double, List<PosicaoCandidataAcessorio>>();
            for (int i = 0; i < src.Count; i++)
            {
                double faixa = FaixaQuartilAcessorio(src[i].distMm);
                List<PosicaoCandidataAcessorio> lst;
                if (!faixas.TryGetValue(faixa, out lst)) { lst = new List<PosicaoCandidataAcessorio>(); faixas[faixa] = lst; }
                lst.Add(src[i]);
            }
            var chaves = new List<double>(faixas.Keys);
            chaves.Sort();
            foreach (var chave in chaves)
            {
                // Within a band, lower nota comes first, then shorter distance, then ordinal label
                // with null taken as empty, so index 0 is each band's best by this order.
                faixas[chave].Sort((a, b) =>
                {
                    int c = a.nota.CompareTo(b.nota); if (c != 0) return c;
                    c = a.distMm.CompareTo(b.distMm); if (c != 0) return c;
                    return string.CompareOrdinal(a.rot ?? "", b.rot ?? "");
                });
            }
            int nFaixas = chaves.Count;
            // Integer split; for example, quota 7 over 3 bands gives 2 per band, while quota 2
            // over 3 bands gives 0 and falls into the one-per-band mode.
            int cotaFaixa = cota / nFaixas;
            if (cotaFaixa < 1)
            {
                int tint = 0;
                // Takes the first item of each band from the lowest key up until the quota runs
                // out; quota 2 with 3 bands fills only the first two bands.
                for (int k = 0; k < chaves.Count && tint < cota; tint++, k++) saida.Add(faixas[chaves[k]][0]);
                AnotarTetoFaixasAcessorio(rotulo, nFaixas, 0, tint, 0, true,
                    ZonasEmAcessorio(saida, tint));
                return tint;
            }

            var retirado = new Dictionary<double, int>(nFaixas);
            int total = 0;
            // Walks bands from the highest key down, taking up to the per-band share, capped by
            // what is left of the quota. For example, quota 7 with band sizes [5, 1, 4] in
            // ascending key order takes 2, then 1, then 2, for a total of 5.
            for (int k = chaves.Count - 1; k >= 0 && total < cota; k--)
            {
                var lst = faixas[chaves[k]];
                int pega = lst.Count < cotaFaixa ? lst.Count : cotaFaixa;
                if (pega > cota - total) pega = cota - total;
                for (int j = 0; j < pega; j++) saida.Add(lst[j]);
                // Records how many were taken from each band so the leftover pass continues after
                // them instead of repeating them.
                retirado[chaves[k]] = pega;
                total += pega;
            }
            int daCota = total;
            // The leftover pass runs from the lowest key; in the example above it takes items 2
            // and 3 of the first band, bringing the total to 7.
            for (int k = 0; k < chaves.Count && total < cota; k++)
            {
                var lst = faixas[chaves[k]];
                int jaTem;
                // Bands the first pass never reached are missing here, so jaTem stays 0 and they
                // start from their first item.
                retirado.TryGetValue(chaves[k], out jaTem);
                for (int j = jaTem; j < lst.Count && total < cota; total++, j++) saida.Add(lst[j]);
            }
            AnotarTetoFaixasAcessorio(rotulo, nFaixas, cotaFaixa, daCota, total - daCota, false,
                ZonasEmAcessorio(saida, total));
            return total;
        }

        /// <summary>
        /// Looks only at the last n items of saida, the ones this selection added, and counts those
        /// with ilha equal to 1. The i &gt;= 0 guard covers an n larger than the list.
        /// </summary>
        private static int ZonasEmAcessorio(List<PosicaoCandidataAcessorio> saida, int n)
        {
            int zonas = 0;
            for (int i = saida.Count - n; i < saida.Count; i++)
                if (i >= 0 && saida[i].ilha == 1) zonas++;
            return zonas;
        }

        /// <summary>
        /// Appends one segment per selection; a non-empty label becomes a suffix of the TETO tag.
        /// </summary>
        private void AnotarTetoFaixasAcessorio(string rotulo, int nFaixas, int cotaFaixa, int daCota, int daSobra, bool cotaMenorQue1, int zonas)
        {
            _tetoFaixasAcessorio += string.Format(CultureInfo.InvariantCulture,
                " | TETO{0}: {1} faixa(s) de 1 mm, cota {2}, {3} da cota + {4} da sobra, {5} zona(s) afastada(s){6}",
                string.IsNullOrEmpty(rotulo) ? "" : "-" + rotulo, nFaixas, cotaFaixa, daCota, daSobra, zonas,
                cotaMenorQue1 ? " [MODO COTA<1: 1 por faixa, da mais PROXIMA para a mais distante]" : "");
        }
        #endregion
        #region Regua de distancia

        /// <summary>
        /// Must run before the ruler methods, which read these fields. It clamps the minimum tags
        /// to 2..1000, the step to 0..1000, the absolute limit to 0.5..1000 and the absolute step
        /// to 0.05..1000. It then resets the ruler telemetry and copies the values into it.
        /// </summary>
        private void CarregarFlagsDaReguaAcessorio()
        {
            REGUA_DIST_ACESSORIO = LerBoolCfg("acessorio_regua_distancia",
                REGUA_DIST_ACESSORIO);
            REGUA_MIN_TAGS_ACESSORIO = ClampInt(LerIntCfg("acessorio_regua_min_tags",
                REGUA_MIN_TAGS_ACESSORIO), 2, 1000);
            REGUA_PASSO_ACESSORIO = ClampInt(LerIntCfg("acessorio_regua_passo_nota",
                REGUA_PASSO_ACESSORIO), 0, 1000);
            REGUA_X_LIM_ABS_ACESSORIO = ClampDouble(LerDoubleCfg("acessorio_dist_limite_abs_x_tag",
                REGUA_X_LIM_ABS_ACESSORIO), 0.5, 1000.0);
            REGUA_X_DEGRAU_ABS_ACESSORIO = ClampDouble(LerDoubleCfg("acessorio_dist_degrau_abs_x_tag",
                REGUA_X_DEGRAU_ABS_ACESSORIO), 0.05, 1000.0);
            _telReguaAcessorio.Zerar();
            _telReguaAcessorio.Ligado = REGUA_DIST_ACESSORIO;
            _telReguaAcessorio.MinTags = REGUA_MIN_TAGS_ACESSORIO;
            _telReguaAcessorio.Passo = REGUA_PASSO_ACESSORIO;
            _telReguaAcessorio.XLimite = REGUA_X_LIM_ABS_ACESSORIO;
            _telReguaAcessorio.XDegrau = REGUA_X_DEGRAU_ABS_ACESSORIO;
        }

        /// <summary>Maior dimensao da tag, em mm no modelo: o corpo que sai por cima da
        /// silhueta e o que dificulta a leitura (mapa - escala na conta). Defesa: se a
        /// largura vier maior que a altura, fica a largura.</summary>
        private double MaiorDimTagMmAcessorio(AlvoEntry e)
        {
            // A null entry gives 0.
            if (e == null) return 0.0;
            // meiaU and meiaV are half extents, so they are doubled, converted with Ft2Mm and
            // divided by the view scale. For example, 10 mm by 4 mm at scale 50 gives 0.2 and
            // 0.08, and 0.2 is returned.
            double wMm = Ft2Mm(2.0 * e.meiaU) / _escala;
            double hMm = Ft2Mm(2.0 * e.meiaV) / _escala;
            return wMm > hMm ? wMm : hMm;
        }

        /// <summary>Nota da possibilidade somada a nota da regua.</summary>
        private static int NotaComReguaAcessorio(PossibilidadeTagAcessorio p)
        {
            // A null possibility scores 0.
            if (p == null) return 0;
            return p.nota + p.notaRegua;
        }

        /// <summary>Regua por acessorio (fallback sem cluster): a menor distancia do proprio
        /// leque e a unica referencia; grava a nota da regua em cada possibilidade.</summary>
        private void AplicarReguaNoLequeAcessorio(List<PossibilidadeTagAcessorio> leque, AlvoEntry e)
        {
            if (leque == null || leque.Count == 0) return;
            // With the ruler off, the ruler scores are cleared so that earlier scores do not add
            // to nota.
            if (!REGUA_DIST_ACESSORIO) { for (int i = 0; i < leque.Count; i++) leque[i].notaRegua = 0; return; }
            double menorDist = double.MaxValue;
            for (int i = 0; i < leque.Count; i++) if (leque[i].distMm < menorDist) menorDist = leque[i].distMm;
            // This is reached only when no distance in the fan is below double.MaxValue, for
            // example when all are NaN; 0 is then used as the reference.
            if (menorDist == double.MaxValue) menorDist = 0.0;
            double dim = MaiorDimTagMmAcessorio(e);
            double limite, degrau; bool porTukey;
            // Passing null instead of a list of group distances makes the fan's own smallest
            // distance the only reference.
            Artemis.BackEnd.Detalhamento.ReguaDistancia.LimiteEDegrau(null,
                REGUA_MIN_TAGS_ACESSORIO, dim, menorDist, out limite, out degrau, out porTukey);
            int pagaram = 0, notaMax = 0;
            for (int i = 0; i < leque.Count; i++)
            {
                int nr = Artemis.BackEnd.Detalhamento.ReguaDistancia.Nota(leque[i].distMm, limite, degrau,
                    dim, REGUA_X_LIM_ABS_ACESSORIO, REGUA_X_DEGRAU_ABS_ACESSORIO, REGUA_PASSO_ACESSORIO);
                leque[i].notaRegua = nr;
                if (nr > 0) pagaram++;
                if (nr > notaMax) notaMax = nr;
            }
            // Reported as a group of one accessory, so the paid count is either 0 or 1.
            _telReguaAcessorio.Grupo(1, limite, degrau, porTukey, pagaram > 0 ? 1 : 0, notaMax, dim);
            _telReguaAcessorio.Tag(notaMax);
        }

        /// <summary>Regua no CLUSTER sem guardar: o resultado vai direto para a
        /// telemetria da regua.</summary>
        private void AplicarReguaNoClusterAcessorio(List<EscolhaAcessorioNego> cols, List<int> comp, int[] idx)
        {
            // A null guardar sends the result to the ruler telemetry instead of storing it.
            AplicarReguaNoClusterAcessorioNucleo(cols, comp, idx, null);
        }

        /// <summary>Nucleo da regua no cluster: cada acessorio ganha a nota da regua, o
        /// leque e reordenado e os indices voltam apontados para os mesmos toques. Com
        /// guardar != null o resultado vai para guardar; senao, para a telemetria.</summary>
        private void AplicarReguaNoClusterAcessorioNucleo(List<EscolhaAcessorioNego> cols, List<int> comp, int[] idx, ReguaGuardadaAcessorio guardar)
        {
            // With the ruler off or an empty component, this returns without touching the existing
            // ruler scores.
            if (!REGUA_DIST_ACESSORIO || cols == null || comp == null || comp.Count == 0) return;
            var dists = new List<double>(comp.Count);
            double dimMax = 0.0;
            // Collects the smallest fan distance of each accessory and the largest tag dimension
            // across the component; null or empty entries are skipped.
            for (int k = 0; k < comp.Count; k++)
            {
                var ent = cols[comp[k]];
                if (ent == null || ent.leque == null || ent.leque.Count == 0) continue;
                double menor = double.MaxValue;
                for (int i = 0; i < ent.leque.Count; i++) if (ent.leque[i].distMm < menor) menor = ent.leque[i].distMm;
                if (menor != double.MaxValue) dists.Add(menor);
                double dim = MaiorDimTagMmAcessorio(ent.entry);
                if (dim > dimMax) dimMax = dim;
            }
            if (dists.Count == 0) return;
            // The smallest distance across the whole cluster serves as the common reference for
            // every accessory in it.
            double menorAll = dists[0];
            for (int i = 1; i < dists.Count; i++) if (dists[i] < menorAll) menorAll = dists[i];
            double limite, degrau; bool porTukey;
            Artemis.BackEnd.Detalhamento.ReguaDistancia.LimiteEDegrau(dists,
                REGUA_MIN_TAGS_ACESSORIO, dimMax, menorAll, out limite, out degrau, out porTukey);
            int pagaram = 0, notaMax = 0;
            for (int k = 0; k < comp.Count; k++)
            {
                int ci = comp[k];
                var ent = cols[ci];
                if (ent == null || ent.leque == null || ent.leque.Count == 0) continue;
                double dim = MaiorDimTagMmAcessorio(ent.entry);
                bool pagou = false;
                for (int i = 0; i < ent.leque.Count; i++)
                {
                    int nr = Artemis.BackEnd.Detalhamento.ReguaDistancia.Nota(ent.leque[i].distMm, limite, degrau,
                        dim, REGUA_X_LIM_ABS_ACESSORIO, REGUA_X_DEGRAU_ABS_ACESSORIO, REGUA_PASSO_ACESSORIO);
                    ent.leque[i].notaRegua = nr;
                    if (nr > 0) pagou = true;
                    if (nr > notaMax) notaMax = nr;
                }
                if (pagou) pagaram++;
                // reordena o leque e reaponta os indices para os mesmos toques
                int pidx = idx != null && ci < idx.Length ? idx[ci] : ent.idx;
                var pedido = pidx >= 0 && pidx < ent.leque.Count ? ent.leque[pidx] : null;
                var antes = ent.idx >= 0 && ent.idx < ent.leque.Count ? ent.leque[ent.idx] : null;
                // The order is captured before sorting so that a changed order can be flagged
                // afterwards.
                var ordAntes = OrdemDeIdsNegoAcessorio(ent.leque);
                OrdenarLequeAcessorio(ent.leque);
                if (pedido != null)
                {
                    int pos = ent.leque.IndexOf(pedido);
                    // A possibility missing after the sort falls back to position 0.
                    if (pos < 0) pos = 0;
                    // The new position is written back only when idx has a slot for this
                    // accessory.
                    if (idx != null && ci < idx.Length) idx[ci] = pos;
                }
                if (antes != null)
                {
                    int pos = ent.leque.IndexOf(antes);
                    ent.idx = pos < 0 ? 0 : pos;
                }
                MarcarOrdemMudouSeMudouAcessorio(ci, ordAntes, ent.leque);
            }
            // With guardar set, the group result is stored there and marked valid instead of going
            // to telemetry.
            if (guardar != null)
            {
                guardar.Valida = true;
                guardar.K = comp.Count;
                guardar.Limite = limite;
                guardar.Degrau = degrau;
                guardar.PorTukey = porTukey;
                guardar.Pagaram = pagaram;
                guardar.NotaMax = notaMax;
                guardar.Dim = dimMax;
            }
            else _telReguaAcessorio.Grupo(comp.Count, limite, degrau, porTukey, pagaram, notaMax, dimMax);
        }

        /// <summary>
        /// Returns the ruler telemetry's own summary text.
        /// </summary>
        private string ResumoReguaAcessorio()
        {
            return _telReguaAcessorio.Resumo();
        }
        #endregion
        #region B6 (29/07/2026) - escala de agressividade no ACESSORIO

        // Zera os contadores do nivel e dos tetos de nota.
        private void ZerarNivelAcessorio()
        {
            // The chained assignment zeros both rescue counters.
            _nivelResgatesFinoAcessorio = _nivelResgatesFalhosAcessorio = 0;
            _tetoNotaBarradasAcessorio = 0L;
            _tetoNotaAlarmesAcessorio = 0;
            _tetoNotaElementosAcessorio = 0;
            _corteTukeyNotaAcessorio = 0L;
            _corteQuartilNotaAcessorio = 0L;
            _idsAlarmeNotaAcessorio.Clear();
        }

        // Nivel de agressividade: com o nivel no motor ligado, o passo so engrossa e o
        // teto de posicoes e o percentil so apertam.
        private void AplicarNivelDeProcessamentoAcessorio()
        {
            // Reads the level switch and the hard and rescue note ceilings, each clamped to its
            // range.
            NIVEL_NO_MOTOR_ACESSORIO = LerBoolCfg("acessorio_nivel_no_motor", NIVEL_NO_MOTOR_ACESSORIO);
            TETO_NOTA_DURO_ACESSORIO = ClampInt(LerIntCfg("acessorio_teto_nota_duro", TETO_NOTA_DURO_ACESSORIO), 1, 1000000);
            TETO_NOTA_RESGATE_MAX_ACESSORIO = ClampInt(LerIntCfg("acessorio_teto_nota_resgate_max", TETO_NOTA_RESGATE_MAX_ACESSORIO), 1, 100000);
            // The current level comes from NivelProcessamento.Atual and is kept for reporting.
            int nivel = Artemis.BackEnd.Detalhamento.NivelProcessamento.Atual;
            _nivelAplicadoAcessorio = nivel;
            if (NIVEL_NO_MOTOR_ACESSORIO)
            {
                double passoNivel = Artemis.BackEnd.Detalhamento.NivelProcessamento.PassoVarreduraMm(nivel);
                // Takes the larger step, so the grid only coarsens; for example, 2 mm against a
                // level value of 3 mm becomes 3 mm, while a level value of 1 mm leaves 2 mm.
                if (passoNivel > VARREDURA_PASSO_MM_ACESSORIO) VARREDURA_PASSO_MM_ACESSORIO = passoNivel;
                int posNivel = Artemis.BackEnd.Detalhamento.NivelProcessamento.PosRamificamMax(nivel);
                // The branch limit and the cut percentile only ever decrease, so the level can
                // tighten them but never loosen them.
                if (posNivel < POS_RAMIFICAM_MAX_ACESSORIO) POS_RAMIFICAM_MAX_ACESSORIO = posNivel;
                double percNivel = Artemis.BackEnd.Detalhamento.NivelProcessamento.PercentilCorte(nivel);
                if (percNivel < CORTE_PERCENTIL_ACESSORIO) CORTE_PERCENTIL_ACESSORIO = percNivel;
            }
            // R13.10: contrato unico do nivel - quem le o nivel usa estes campos
            _nivelGradeMmAcessorio = VARREDURA_PASSO_MM_ACESSORIO;
            // These are copied even with the level switch off, in which case they carry the
            // configured values unchanged.
            _nivelTetoPosAcessorio = POS_RAMIFICAM_MAX_ACESSORIO;
            _nivelPercentilAcessorio = CORTE_PERCENTIL_ACESSORIO;
        }
        #endregion
    }
}
