/*
 * Chooses and scores candidate tag positions for elements in a view. It caps candidate lists by
 * distance band and rejects head boxes that land on existing annotations. It also measures the
 * real tag size in the view, can drop candidates with a high connector penalty (and bring them
 * back if nothing else is left), adds a distance-ruler score to each option, and applies a hard
 * score ceiling with a rescue path. Shared state lives in instance fields: the telemetry objects
 * `_telObstTagPeca`, `_telFiltroTPeca`, `_telReguaPeca` and `_telMedirPeca`, the per-target
 * `_semTPeca` / `_filtroTAlvoTevePeca` pair, and the `_tetoFaixasPeca` text. The
 * `CarregarFlags...` and `AplicarNivelDeProcessamentoPeca` methods must run before the filters and
 * ruler that read their flags. `FiltroPontaTNovoAlvoPeca` must run before each target's filtering,
 * and `ZerarTetoFaixasPeca` before a round of band selection that appends to the ceiling text.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

using Artemis.BackEnd.Detalhamento;

using System;
using System.Globalization;
using System.Collections.Generic;

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Forwards to `SelecionarPorFaixasPeca` unchanged and returns how many candidates it
        /// appended to `saida`.
        /// </summary>
        private int StrideAcrescentarPeca(List<PosicaoCandidataPeca> src, int cota,
                                          List<PosicaoCandidataPeca> saida, string rotulo)
        {
            return SelecionarPorFaixasPeca(src, cota, saida, rotulo);
        }

        private string ResumoRamificaPeca()
        {
            return _telRamificaPeca.Resumo();
        }

        private int PesoDaAnotacaoExistentePeca(int k)
        {
            // An index past the end of `_classeAnnotPeca` is passed on as class -1, so obstacles
            // without a recorded class still get a weight from `PesoDaAnotacaoPorClasse`.
            int classe = k < _classeAnnotPeca.Count ? _classeAnnotPeca[k] : -1;
            return PesoDaAnotacaoPorClasse(classe);
        }

        private int PesoDoLeaderSobreAnotacaoPeca(int k)
        {
            // Same class lookup as above, but the weight comes from the leader table instead of
            // the annotation table.
            int classe = k < _classeAnnotPeca.Count ? _classeAnnotPeca[k] : -1;
            return PesoDoLeaderPorClasse(classe);
        }

        private int PesoAnotacaoNaCabecaPeca(double uC, double vC, double mu, double mv,
                                             HashSet<long> ign, out int nTocadas)
        {
            // Convenience overload for callers that only need the score and the touch count; the
            // flat weight sum is discarded.
            return PesoAnotacaoNaCabecaPecaComHoje(uC, vC, mu, mv, ign, out nTocadas, out _);
        }

        /// <summary>
        /// Scores a tag head centred at (`uC`, `vC`) with half-sizes `mu`/`mv` against annotation
        /// obstacles. The score adds one value per obstacle that collides and is not in `ign`.
        /// `nTocadas` counts those obstacles, and `somaHoje` always sums their flat class weights,
        /// even when the returned score uses graded points. With no obstacles, every output is
        /// zero.
        /// </summary>
        private int PesoAnotacaoNaCabecaPecaComHoje(double uC, double vC, double mu,
                                                    double mv, HashSet<long> ign,
                                                    out int nTocadas, out int somaHoje)
        {
            nTocadas = 0;
            somaHoje = 0;
            if (_obstAnnot == null || _obstAnnot.Count == 0)
            {
                return 0;
            }
            // The margin widens both half-sizes, and the same widened box is used for the spatial
            // query and for `TestaColisao`. Example: `mu`=2, `mv`=1, `_margem`=0.5 gives a query
            // box from `uC`-2.5 to `uC`+2.5 and from `vC`-1.5 to `vC`+1.5.
            double qx = mu + _margem;
            double qy = mv + _margem;
            // A null result from the spatial index means a full scan: `N` becomes the obstacle
            // count and the loop counter itself is used as the obstacle index.
            List<int>? idx = AnnotNoRetangulo(uC - qx, vC - qy, uC + qx, vC + qy);
            int N = idx != null ? idx.Count : _obstAnnot.Count;
            int soma = 0;
            for (int t = 0; t < N; t++)
            {
                int k = idx != null ? idx[t] : t;
                ObstaculoRect o = _obstAnnot[k];
                // Obstacles whose id is in the ignore set never count, neither in the score nor in
                // the touch count.
                if (ign != null && ign.Contains(o.id))
                    continue;
                if (!TestaColisao(uC, vC, qx, qy, o))
                {
                    continue;
                }
                // The class weight is taken per obstacle index `k`, not per loop position, so it
                // matches `_classeAnnotPeca` whether or not the spatial index was used.
                int w = PesoDaAnotacaoExistentePeca(k);
                somaHoje += w;
                // With `GRADUADO_PECA` on, the score comes from `PontosCabecaSobreFormaPeca` for
                // this obstacle; otherwise it is the flat class weight, in which case the return
                // value equals `somaHoje`.
                soma += GRADUADO_PECA
                    ? PontosCabecaSobreFormaPeca(uC, vC, mu, mv, o, k, w)
                    : w;
                nTocadas++;
            }
            return soma;
        }

        /// <summary>
        /// Runs the normal head-over-annotation check for the greedy stage. Its
        /// `Vetadas`/`Testadas` counters are snapshotted and restored, so greedy checks are tallied
        /// only in the `Guloso*` counters. Any other effect of the inner call is not undone.
        /// </summary>
        private bool CabecaVetadaNoGulosoPeca(double u, double v,
                                              double mu, double mv,
                                              HashSet<long> ign)
        {
            long vt = _telObstTagPeca.Vetadas;
            long tt = _telObstTagPeca.Testadas;
            bool vet = CabecaSobreAnotacaoExistentePeca(u, v, mu, mv, ign);
            _telObstTagPeca.Vetadas = vt;
            _telObstTagPeca.Testadas = tt;
            _telObstTagPeca.GulosoTestadas++;
            if (vet)
            {
                _telObstTagPeca.GulosoVetadas++;
            }
            return vet;
        }

        private void GulosoAlvoPeca()
        {
            _telObstTagPeca.GulosoAlvos++;
        }

        /// <summary>
        /// Counts a greedy target left with no alternative only when the veto feature is on, the
        /// veto data exists and at least one veto shape was recorded. Element ids are kept only for
        /// the first 32 such targets.
        /// </summary>
        private void VetoGulosoSemAlternativaPeca(AlvoEntry? e)
        {
            if (!OBST_TAG_VETO_PECA || _vetaAnnotPeca == null)
            {
                return;
            }
            if (_telObstTagPeca.FormasVeto == 0)
            {
                return;
            }
            _telObstTagPeca.GulosoSemAlternativa++;
            if (_telObstTagPeca.IdsGulosoSemAlternativa.Count < 32
                && e != null && e.el != null)
            {
                _telObstTagPeca.IdsGulosoSemAlternativa.Add(e.ElId);
            }
        }

        /// <summary>
        /// Builds the points at which a tag is test-placed for measuring. The first is the centre
        /// of the element's bounding box in the view. The second, optional, is that centre pulled
        /// inside the view's UV bounds using the fallback tag half-size. The third is a point
        /// offset 30 units in X and Y with the same Z. If the bounding box is missing or throws,
        /// the list is empty, which the caller treats as failure code 1.
        /// </summary>
        private List<XYZ> PontosDeMedicaoPeca(Element f)
        {
            var pts = new List<XYZ>(3);
            BoundingBoxXYZ? bb = null;
            try
            {
                bb = f.get_BoundingBox(_view);
            }
            catch
            {
                bb = null;
            }
            if (bb == null)
            {
                return pts;
            }
            double x = (bb.Min.X + bb.Max.X) / 2.0;
            double y = (bb.Min.Y + bb.Max.Y) / 2.0;
            double z = (bb.Min.Z + bb.Max.Z) / 2.0;
            XYZ cx = new XYZ(x, y, z);
            pts.Add(cx);
            // A failure while projecting or pulling the point in is swallowed, so the centre and
            // offset points are still returned.
            try
            {
                if (_viewUvModelo != null)
                {
                    var (u, v) = UvDePt(cx);
                    // The fallback tag width and height (mm) are converted with `MmP` and halved
                    // into half-extents for the pull-in test.
                    double halfUft = MmP(TAG_LARGURA_MM_FALLBACK) / 2.0;
                    double halfVft = MmP(TAG_ALTURA_MM_FALLBACK) / 2.0;
                    var vb = _viewUvModelo.Value;
                    if (MedicaoTagNaVista.PontoPuxadoParaDentro(u, v, halfUft, halfVft,
                                                                vb.L, vb.R, vb.B, vb.T,
                                                                out double pu2, out double pv2))
                    {
                        pts.Add(PtDeUv(pu2, pv2, cx));
                    }
                }
            }
            catch
            {
            }
            // Always appended once a bounding box exists, so the list holds two or three points.
            pts.Add(new XYZ(x + 30.0, y + 30.0, z));
            return pts;
        }

        /// <summary>
        /// Measures the placed tag size in the view. Every outcome is recorded in `_telMedirPeca`:
        /// reason 0 for no symbol, 1 for no candidate points, 4 for any exception, and otherwise
        /// the reason and point origin reported by `MedicaoTagNaVista.Medir`. `wFt`/`hFt` stay 0
        /// unless measuring succeeds.
        /// </summary>
        private bool MedirUmaTagNaVistaPeca(Element f, FamilySymbol? sym,
                                            out double wFt, out double hFt)
        {
            wFt = 0; hFt = 0;
            try
            {
                if (sym == null)
                {
                    _telMedirPeca.Registrar(false, -1, 0);
                    return false;
                }
                var cand = PontosDeMedicaoPeca(f);
                if (cand.Count == 0)
                {
                    _telMedirPeca.Registrar(false, -1, 1);
                    return false;
                }
                bool ok = MedicaoTagNaVista.Medir(_doc, _view, sym.Id, f, cand,
                                                  BbParaUv, out wFt, out hFt,
                                                  out int ponto, out int motivo);
                _telMedirPeca.Registrar(ok,
                    MedicaoTagNaVista.OrigemDoIndice(ponto, cand.Count), motivo);
                return ok;
            }
            catch
            {
                _telMedirPeca.Registrar(false, -1, 4);
                return false;
            }
        }

        /// <summary>
        /// Counts keys in `chaveDe` that have no measured entry in `_tagSizes` (a null list counts
        /// 0). It passes that count and the fallback tag size to the measuring telemetry, which
        /// builds the summary text.
        /// </summary>
        private string ComplementoMedirPeca(List<(long rep, long cota)>? chaveDe)
        {
            int semT = 0;
            if (chaveDe != null)
            {
                foreach (var ch in chaveDe)
                {
                    if (!_tagSizes.ContainsKey(ch))
                    {
                        semT++;
                    }
                }
            }
            return _telMedirPeca.Complemento(semT, TAG_LARGURA_MM_FALLBACK, TAG_ALTURA_MM_FALLBACK);
        }

        /// <summary>
        /// Both flags default to true when the config has no value. Telemetry is reset here, so
        /// counters cover only the run after the flags were read.
        /// </summary>
        private void CarregarFlagsDoFiltroTPeca()
        {
            PONTA_CONN_FILTRO_PECA = LerBoolCfg("peca_ponta_conector_filtro", true);
            PONTA_CONN_PRIORITARIA_PECA = LerBoolCfg("peca_ponta_conector_prioritaria", true);
            _telFiltroTPeca.Zerar();
            _telFiltroTPeca.Ligado = PONTA_CONN_FILTRO_PECA;
            _telFiltroTPeca.Prioritaria = PONTA_CONN_PRIORITARIA_PECA;
        }

        /// <summary>
        /// Per-target reset. Without it, the fallback in `FiltroPontaTVoltaAtrasPeca` could add
        /// options removed while filtering an earlier target.
        /// </summary>
        private void FiltroPontaTNovoAlvoPeca()
        {
            _semTPeca.Clear();
            _filtroTAlvoTevePeca = false;
        }

        /// <summary>
        /// Removes, in place, every option whose `penalConn` is above 2. This happens only when the
        /// filter is on and the target has `ToquesD050` data. Removed options are stashed in
        /// `_semTPeca`, up to `SILH_MAX_BINS_PECA` entries in total for the target; beyond that
        /// they are dropped. Example: penalties 0, 3, 1, 4, 2 remove two options, giving `Testadas`
        /// +5, `Tiradas` +2 and `Mantidas` +3.
        /// </summary>
        private void FiltroPontaTPeca(List<PossibilidadeTagPeca> daPosicao,
                                      AlvoEntry? e)
        {
            if (!PONTA_CONN_FILTRO_PECA || daPosicao == null || daPosicao.Count == 0)
            {
                return;
            }
            if (e == null || e.ToquesD050 == null)
            {
                return;
            }
            int antes = daPosicao.Count;
            // Iterating backwards keeps `RemoveAt` from shifting options that have not been
            // checked yet.
            for (int i = daPosicao.Count - 1; i >= 0; i--)
            {
                if (daPosicao[i].penalConn > 2)
                {
                    if (_semTPeca.Count < SILH_MAX_BINS_PECA)
                        _semTPeca.Add(daPosicao[i]);
                    daPosicao.RemoveAt(i);
                }
            }
            int tiradas = antes - daPosicao.Count;
            if (tiradas > 0)
            {
                // Marks that this target lost options, which is what allows the fallback to
                // restore them.
                _filtroTAlvoTevePeca = true;
            }
            _telFiltroTPeca.Testadas += antes;
            _telFiltroTPeca.Tiradas += tiradas;
            _telFiltroTPeca.Mantidas += daPosicao.Count;
        }

        /// <summary>
        /// Fallback: appends the stashed options to `leque` only if the current target had removals
        /// and something was stashed. When it gets past the guard, the result is always true,
        /// because at least one option was added. Ids are recorded for the first 32 fallbacks only.
        /// </summary>
        private bool FiltroPontaTVoltaAtrasPeca(List<PossibilidadeTagPeca> leque,
                                                long meuId)
        {
            if (!_filtroTAlvoTevePeca || _semTPeca.Count == 0)
            {
                return false;
            }
            leque.AddRange(_semTPeca);
            _telFiltroTPeca.VoltaAtras++;
            if (_telFiltroTPeca.IdsVoltaAtras.Count < 32)
            {
                _telFiltroTPeca.IdsVoltaAtras.Add(meuId);
            }
            return leque.Count > 0;
        }

        /// <summary>
        /// Tallies each target's final option count. A count of 0 counts as empty, and a positive
        /// count below `PESO_CONFLITO_FISICO` counts as small. Targets are split by whether they
        /// carry `ToquesD050` data.
        /// </summary>
        private void RegistrarLequeDoFiltroTPeca(int n, AlvoEntry? e)
        {
            _telFiltroTPeca.Alvos++;
            if (e != null && e.ToquesD050 != null)
            {
                _telFiltroTPeca.AlvosComT++;
            }
            else
            {
                _telFiltroTPeca.AlvosSemT++;
            }
            _telFiltroTPeca.SomaLeque += n;
            if (n == 0)
            {
                _telFiltroTPeca.LequeVazio++;
            }
            else if (n < PESO_CONFLITO_FISICO)
            {
                _telFiltroTPeca.LequePequeno++;
            }
        }

        /// <summary>
        /// Connector penalty used during negotiation. It returns `penalConn` only when the filter
        /// is off and the priority flag is on; every other flag combination, or a null option,
        /// yields 0.
        /// </summary>
        private int PenalNegoPeca(PossibilidadeTagPeca? p)
        {
            if (p == null)
            {
                return 0;
            }
            if (PONTA_CONN_FILTRO_PECA || !PONTA_CONN_PRIORITARIA_PECA)
            {
                return 0;
            }
            return p.penalConn;
        }

        private string ResumoFiltroTPeca()
        {
            return _telFiltroTPeca.Resumo();
        }

        private void ZerarTetoFaixasPeca()
        {
            // `AnotarTetoFaixasPeca` appends to this text, so it must be cleared before a new
            // round of selections or earlier segments remain.
            _tetoFaixasPeca = "";
        }

        /// <summary>
        /// Replaces the whole text rather than appending, discarding segments already written by
        /// band selection.
        /// </summary>
        private void TetoFaixasSemCortePeca(int n, int teto)
        {
            _tetoFaixasPeca = string.Format(CultureInfo.InvariantCulture,
                " | TETO: sem corte ({0} <= {1})", n, teto);
        }

        /// <summary>
        /// Appends at most `cota` candidates from `src` to `saida` and returns how many it added.
        /// If `src` fits, all are taken. Otherwise candidates are grouped by
        /// `FaixaQuartilPeca(distMm)`, and each band is sorted best first. A first pass, from the
        /// highest band key down, takes up to `cota`/F from each band. A second pass, from the
        /// lowest key up, fills the remainder from where each band stopped. Example: cota 10, bands
        /// of sizes 2, 6, 8 (low to high key) → `cotaFaixa` 3 → first pass 3 + 3 + 2 = 8 → second
        /// pass 2 more from the middle band.
        /// </summary>
        private int SelecionarPorFaixasPeca(List<PosicaoCandidataPeca> src, int cota,
                                            List<PosicaoCandidataPeca> saida, string rotulo)
        {
            if (cota <= 0 || src == null || src.Count == 0)
            {
                return 0;
            }
            if (src.Count <= cota)
            {
                saida.AddRange(src);
                AnotarTetoFaixasPeca(rotulo, 0, 0, src.Count, 0, false,
                                     ZonasEmPeca(saida, src.Count));
                return src.Count;
            }
            // Bands are keyed by the exact double returned by `FaixaQuartilPeca`, so candidates
            // share a band only when it returns identical values.
            var porFaixa = new Dictionary<double, List<PosicaoCandidataPeca>>();
            for (int i = 0; i < src.Count; i++)
            {
                double k = FaixaQuartilPeca(src[i].distMm);
                List<PosicaoCandidataPeca>? lst;
                if (!porFaixa.TryGetValue(k, out lst))
                {
                    lst = new List<PosicaoCandidataPeca>();
                    porFaixa[k] = lst;
                }
                lst.Add(src[i]);
            }
            var faixas = new List<double>(porFaixa.Keys);
            faixas.Sort();
            foreach (double k in faixas)
            {
                // A total order within each band: lower `nota`, then shorter distance, then
                // ordinal label (null treated as empty). This makes the `[0]`/`[j]` picks below
                // repeatable.
                porFaixa[k].Sort((a, b) =>
                {
                    int c = a.nota.CompareTo(b.nota);
                    if (c != 0) return c;
                    c = a.distMm.CompareTo(b.distMm);
                    if (c != 0) return c;
                    return string.CompareOrdinal(a.rot ?? "", b.rot ?? "");
                });
            }
            int F = faixas.Count;
            // Integer division. Example: cota 5 with 8 bands gives 0, which selects the
            // one-per-band mode.
            int cotaFaixa = cota / F;
            if (cotaFaixa < 1)
            {
                int got = 0;
                // More bands than quota: takes the single best of each band, from the lowest key
                // upward, until the quota is used up.
                for (int i = 0; i < faixas.Count && got < cota; i++, got++)
                {
                    saida.Add(porFaixa[faixas[i]][0]);
                }
                AnotarTetoFaixasPeca(rotulo, F, 0, got, 0, true,
                                     ZonasEmPeca(saida, got));
                return got;
            }
            // Remembers how many each band gave in the first pass so the second pass continues
            // after them; bands not reached default to 0 through `TryGetValue`.
            var escolhidoPorFaixa = new Dictionary<double, int>(F);
            int cotaFeita = 0;
            for (int i = faixas.Count - 1; i >= 0 && cotaFeita < cota; i--)
            {
                List<PosicaoCandidataPeca> lst = porFaixa[faixas[i]];
                // A band smaller than its share gives everything it has; the shortfall is left for
                // the second pass.
                int avail = lst.Count < cotaFaixa ? lst.Count : cotaFaixa;
                if (avail > cota - cotaFeita)
                {
                    avail = cota - cotaFeita;
                }
                for (int j = 0; j < avail; j++)
                {
                    saida.Add(lst[j]);
                }
                escolhidoPorFaixa[faixas[i]] = avail;
                cotaFeita += avail;
            }
            int daCota = cotaFeita;
            for (int i = 0; i < faixas.Count && cotaFeita < cota; i++)
            {
                List<PosicaoCandidataPeca> lst = porFaixa[faixas[i]];
                int ja = 0;
                escolhidoPorFaixa.TryGetValue(faixas[i], out ja);
                for (int j = ja; j < lst.Count && cotaFeita < cota; cotaFeita++, j++)
                {
                    saida.Add(lst[j]);
                }
            }
            int daSobra = cotaFeita - daCota;
            AnotarTetoFaixasPeca(rotulo, F, cotaFaixa, daCota, daSobra, false,
                                 ZonasEmPeca(saida, cotaFeita));
            return cotaFeita;
        }

        /// <summary>
        /// Counts candidates marked `ilha == 1` among the last `n` entries of `saida`, which are
        /// the ones just appended. The `i &gt;= 0` check covers `n` larger than the list.
        /// </summary>
        private static int ZonasEmPeca(List<PosicaoCandidataPeca> saida, int n)
        {
            int z = 0;
            for (int i = saida.Count - n; i < saida.Count; i++)
            {
                if (i >= 0 && saida[i].ilha == 1)
                {
                    z++;
                }
            }
            return z;
        }

        private void AnotarTetoFaixasPeca(string rotulo, int nFaixas, int cotaFaixa,
                                          int daCota, int daSobra, bool cotaMenorQue1,
                                          int zonas)
        {
            // Appends one segment per selection call; a non-empty `rotulo` is added to the segment
            // name after a hyphen.
            _tetoFaixasPeca += string.Format(CultureInfo.InvariantCulture,
                " | TETO{0}: {1} faixa(s) de 1 mm, cota {2}, {3} da cota + {4} da sobra, {5} zona(s) afastada(s){6}",
                string.IsNullOrEmpty(rotulo) ? "" : "-" + rotulo,
                nFaixas, cotaFaixa, daCota, daSobra, zonas,
                cotaMenorQue1 ? " [MODO COTA<1: 1 por faixa, da mais PROXIMA para a mais distante]" : "");
        }

        /// <summary>
        /// Reads the ruler settings, using the current field values as defaults. Each value is
        /// clamped: minimum tags to [2, `PESO_CONFLITO_TAG`], score step to [0,
        /// `PESO_CONFLITO_TAG`], absolute limit to [0.5, 1000] and absolute step to [0.05, 1000].
        /// The clamped values are mirrored into freshly reset telemetry.
        /// </summary>
        private void CarregarFlagsDaReguaPeca()
        {
            REGUA_DIST_PECA = LerBoolCfg("peca_regua_distancia", REGUA_DIST_PECA);
            REGUA_MIN_TAGS_PECA = ClampInt(LerIntCfg("peca_regua_min_tags", REGUA_MIN_TAGS_PECA),
                                           2, PESO_CONFLITO_TAG);
            REGUA_PASSO_PECA = ClampInt(LerIntCfg("peca_regua_passo_nota", REGUA_PASSO_PECA),
                                        0, PESO_CONFLITO_TAG);
            REGUA_X_LIM_ABS_PECA = ClampDouble(
                LerDoubleCfg("peca_dist_limite_abs_x_tag", REGUA_X_LIM_ABS_PECA),
                0.5, 1000.0);
            REGUA_X_DEGRAU_ABS_PECA = ClampDouble(
                LerDoubleCfg("peca_dist_degrau_abs_x_tag", REGUA_X_DEGRAU_ABS_PECA),
                0.05, 1000.0);
            _telReguaPeca.Zerar();
            _telReguaPeca.Ligado = REGUA_DIST_PECA;
            _telReguaPeca.MinTags = REGUA_MIN_TAGS_PECA;
            _telReguaPeca.Passo = REGUA_PASSO_PECA;
            _telReguaPeca.XLimite = REGUA_X_LIM_ABS_PECA;
            _telReguaPeca.XDegrau = REGUA_X_DEGRAU_ABS_PECA;
        }

        /// <summary>
        /// Larger of tag width and height: each half-extent is doubled, passed through `Ft2Mm` and
        /// divided by `_escala`. Example: if `Ft2Mm` gives 300 for the width and 150 for the height
        /// at `_escala` 50, the result is 6. A null target gives 0.
        /// </summary>
        private double MaiorDimTagMmPeca(AlvoEntry? e)
        {
            if (e == null)
            {
                return 0;
            }
            double w = Ft2Mm(2.0 * e.meiaU) / _escala;
            double h = Ft2Mm(2.0 * e.meiaV) / _escala;
            return w > h ? w : h;
        }

        private int NotaComReguaPeca(PossibilidadeTagPeca? p)
        {
            // The option's total score is its own `nota` plus the ruler surcharge; a null option
            // scores 0.
            return p != null ? p.nota + p.notaRegua : 0;
        }

        /// <summary>
        /// Ruler for a single target's options. With the ruler off, every surcharge is reset to 0,
        /// so totals equal the plain `nota`. Otherwise the limit and step come from the shortest
        /// distance and the tag size, with no distance sample list. Each option's distance is then
        /// scored and the group is logged as size 1.
        /// </summary>
        private void AplicarReguaNoLequePeca(List<PossibilidadeTagPeca>? leque, AlvoEntry? e)
        {
            if (leque == null || leque.Count == 0)
            {
                return;
            }
            if (!REGUA_DIST_PECA)
            {
                for (int i = 0; i < leque.Count; i++)
                {
                    leque[i].notaRegua = 0;
                }
                return;
            }
            double menor = double.MaxValue;
            for (int k = 0; k < leque.Count; k++)
            {
                if (leque[k].distMm < menor) menor = leque[k].distMm;
            }
            // Falls back to 0 if no distance compared below `MaxValue`, so `LimiteEDegrau` never
            // receives the sentinel.
            if (menor == double.MaxValue) menor = 0.0;
            double dim = MaiorDimTagMmPeca(e);
            ReguaDistancia.LimiteEDegrau(null, REGUA_MIN_TAGS_PECA, dim, menor,
                                         out double limite, out double degrau, out bool tukey);
            int pagaram = 0;
            int maxNota = 0;
            for (int k = 0; k < leque.Count; k++)
            {
                int sobre = ReguaDistancia.Nota(leque[k].distMm, limite, degrau, dim,
                                                REGUA_X_LIM_ABS_PECA, REGUA_X_DEGRAU_ABS_PECA,
                                                REGUA_PASSO_PECA);
                leque[k].notaRegua = sobre;
                if (sobre > 0)
                {
                    pagaram++;
                }
                if (sobre > maxNota)
                {
                    maxNota = sobre;
                }
            }
            _telReguaPeca.Grupo(1, limite, degrau, tukey, pagaram > 0 ? 1 : 0, maxNota, dim);
            _telReguaPeca.Tag(maxNota);
        }

        /// <summary>
        /// Cluster ruler that reports to telemetry instead of storing the results.
        /// </summary>
        private void AplicarReguaNoClusterPeca(List<EscolhaPecaNego>? cols, List<int>? comp, int[]? idx)
        {
            AplicarReguaNoClusterPecaNucleo(cols, comp, idx, null);
        }

        /// <summary>
        /// Ruler for a group of negotiating elements. `comp` lists indexes into `cols`. The limit
        /// and step come from each member's shortest option distance, floored at the smallest of
        /// those, and from the largest tag size in the group. Each option is then scored using its
        /// own member's tag size. Each fan is reordered, and both the outside choice `idx[gc]` and
        /// the member's own `ph.idx` are remapped to the same option objects. When `guardar` is
        /// given, group figures go there and telemetry is skipped.
        /// </summary>
        private void AplicarReguaNoClusterPecaNucleo(List<EscolhaPecaNego>? cols, List<int>? comp,
                                                     int[]? idx,
                                                     ReguaGuardadaPeca? guardar)
        {
            if (!REGUA_DIST_PECA || cols == null || comp == null || comp.Count == 0)
            {
                return;
            }
            var dists = new List<double>(comp.Count);
            double dim = 0.0;
            for (int i = 0; i < comp.Count; i++)
            {
                EscolhaPecaNego ph = cols[comp[i]];
                // Members with no options add no distance sample and are skipped again in the
                // scoring loop.
                if (ph == null || ph.leque == null || ph.leque.Count == 0)
                {
                    continue;
                }
                double menor = double.MaxValue;
                for (int k = 0; k < ph.leque.Count; k++)
                {
                    if (ph.leque[k].distMm < menor) menor = ph.leque[k].distMm;
                }
                if (menor != double.MaxValue)
                {
                    dists.Add(menor);
                }
                double d = MaiorDimTagMmPeca(ph.entry);
                if (d > dim)
                {
                    dim = d;
                }
            }
            if (dists.Count == 0)
            {
                return;
            }
            // The floor is the smallest of the members' shortest distances and is passed
            // separately from the full sample list.
            double piso = dists[0];
            for (int k = 1; k < dists.Count; k++)
            {
                if (dists[k] < piso) piso = dists[k];
            }
            ReguaDistancia.LimiteEDegrau(dists, REGUA_MIN_TAGS_PECA, dim, piso,
                                         out double limite, out double degrau, out bool tukey);
            int pagaram = 0;
            int maxNota = 0;
            for (int i = 0; i < comp.Count; i++)
            {
                int gc = comp[i];
                EscolhaPecaNego ph = cols[gc];
                if (ph == null || ph.leque == null || ph.leque.Count == 0)
                {
                    continue;
                }
                double etiqueta = MaiorDimTagMmPeca(ph.entry);
                bool pagouNaPeca = false;
                for (int k = 0; k < ph.leque.Count; k++)
                {
                    int sobre = ReguaDistancia.Nota(ph.leque[k].distMm, limite, degrau, etiqueta,
                                                    REGUA_X_LIM_ABS_PECA, REGUA_X_DEGRAU_ABS_PECA,
                                                    REGUA_PASSO_PECA);
                    ph.leque[k].notaRegua = sobre;
                    if (sobre > 0)
                    {
                        pagouNaPeca = true;
                    }
                    if (sobre > maxNota)
                    {
                        maxNota = sobre;
                    }
                }
                if (pagouNaPeca)
                {
                    pagaram++;
                }

                // Uses the outside choice array when it covers this member; otherwise the member's
                // own `idx` stands in for it.
                int escolha = idx != null && gc < idx.Length ? idx[gc] : ph.idx;
                PossibilidadeTagPeca? euTinha = escolha >= 0 && escolha < ph.leque.Count
                    ? ph.leque[escolha] : null;
                PossibilidadeTagPeca? euEscolhi = ph.idx >= 0 && ph.idx < ph.leque.Count
                    ? ph.leque[ph.idx] : null;
                // Captures the option order before reordering so `MarcarOrdemMudouSeMudouPeca` can
                // tell whether the reordering changed anything.
                int[] jaOrdenado = OrdemDeIdsNegoPeca(ph.leque);

                OrdenarLequePeca(ph.leque, ph.entry);

                if (euTinha != null)
                {
                    // Finds the previously chosen option in its new position; if it is no longer
                    // found, the choice falls back to index 0.
                    int onde = ph.leque.IndexOf(euTinha);
                    if (onde < 0) onde = 0;
                    if (idx != null && gc < idx.Length)
                    {
                        idx[gc] = onde;
                    }
                }
                if (euEscolhi != null)
                {
                    int onde = ph.leque.IndexOf(euEscolhi);
                    ph.idx = onde < 0 ? 0 : onde;
                }
                MarcarOrdemMudouSeMudouPeca(gc, jaOrdenado, ph.leque);
            }
            if (guardar != null)
            {
                // The stored figures match those that would otherwise go to `_telReguaPeca.Grupo`,
                // so the caller can log them later.
                guardar.Valida = true;
                guardar.K = comp.Count;
                guardar.Limite = limite;
                guardar.Degrau = degrau;
                guardar.PorTukey = tukey;
                guardar.Pagaram = pagaram;
                guardar.NotaMax = maxNota;
                guardar.Dim = dim;
                return;
            }
            _telReguaPeca.Grupo(comp.Count, limite, degrau, tukey, pagaram, maxNota, dim);
        }

        private string ResumoReguaPeca()
        {
            return _telReguaPeca.Resumo();
        }

        /// <summary>
        /// Resets the per-run counters for level rescues and score-ceiling alarms, including the id
        /// list capped at 32.
        /// </summary>
        private void ZerarNivelPeca()
        {
            _nivelResgatesFinoPeca = 0;
            _nivelResgatesFalhosPeca = 0;
            _tetoNotaBarradasPeca = 0;
            _tetoNotaAlarmesPeca = 0;
            _tetoNotaElementosPeca = 0;
            _corteTukeyNotaPeca = 0;
            _corteQuartilNotaPeca = 0;
            _idsAlarmeNotaPeca.Clear();
        }

        /// <summary>
        /// Reads the level config, clamping the hard ceiling to [1, 1000000] and the rescue maximum
        /// to [1, 100000]. When `NIVEL_NO_MOTOR_PECA` is on, the current level can only coarsen the
        /// engine: the grid step only grows, the branching cap and cut percentile only drop.
        /// Example: step 2 mm with a level step of 5 becomes 5, but with a level step of 1 it stays
        /// 2. Because the fields keep these values, a later call can never undo an earlier
        /// tightening.
        /// </summary>
        private void AplicarNivelDeProcessamentoPeca()
        {
            NIVEL_NO_MOTOR_PECA = LerBoolCfg("peca_nivel_no_motor", NIVEL_NO_MOTOR_PECA);
            TETO_NOTA_DURO_PECA = ClampInt(LerIntCfg("peca_teto_nota_duro", TETO_NOTA_DURO_PECA),
                                           1, 1000000);
            TETO_NOTA_RESGATE_MAX_PECA = ClampInt(LerIntCfg("peca_teto_nota_resgate_max", TETO_NOTA_RESGATE_MAX_PECA),
                                                  1, 100000);

            int nivel = NivelProcessamento.Atual;
            _nivelAplicadoPeca = nivel;
            if (NIVEL_NO_MOTOR_PECA)
            {
                double passo = NivelProcessamento.PassoVarreduraMm(nivel);
                if (passo > VARREDURA_PASSO_MM_PECA)
                {
                    VARREDURA_PASSO_MM_PECA = passo;
                }
                int teto = NivelProcessamento.PosRamificamMax(nivel);
                if (teto < POS_RAMIFICAM_MAX_PECA)
                {
                    POS_RAMIFICAM_MAX_PECA = teto;
                }
                double ptil = NivelProcessamento.PercentilCorte(nivel);
                if (ptil < CORTE_PERCENTIL_PECA)
                {
                    CORTE_PERCENTIL_PECA = ptil;
                }
            }
            // Records the values actually in force, whether or not the level changed them.
            _nivelGradeMmPeca = VARREDURA_PASSO_MM_PECA;
            _nivelTetoPosPeca = POS_RAMIFICAM_MAX_PECA;
            _nivelPercentilPeca = CORTE_PERCENTIL_PECA;
        }

        /// <summary>
        /// Hard score ceiling. Candidates whose `NotaFunilPeca` is at or above
        /// `TETO_NOTA_DURO_PECA` are dropped whenever at least one candidate is below it. If every
        /// candidate is at or above the ceiling, the best ones, up to `TETO_NOTA_RESGATE_MAX_PECA`,
        /// are returned instead, `alarme` is set and a log line is written. Null or empty input is
        /// returned as is and not counted. Example: ceiling 10000, scores 12000/10500/30000, rescue
        /// max 2 → `barradas` 3, returns the 10500 and 12000 candidates.
        /// </summary>
        private List<PosicaoCandidataPeca>? CorteDuroDeNotaPeca(List<PosicaoCandidataPeca>? posOk,
                                                                long idEl,
                                                                out int barradas, out bool alarme)
        {
            barradas = 0;
            alarme = false;
            if (posOk == null || posOk.Count == 0)
            {
                return posOk;
            }
            _tetoNotaElementosPeca++;
            var ok = new List<PosicaoCandidataPeca>(posOk.Count);
            var ruins = new List<PosicaoCandidataPeca>();
            for (int i = 0; i < posOk.Count; i++)
            {
                if (NotaFunilPeca(posOk[i]) >= TETO_NOTA_DURO_PECA)
                {
                    ruins.Add(posOk[i]);
                }
                else
                {
                    ok.Add(posOk[i]);
                }
            }
            barradas = ruins.Count;
            _tetoNotaBarradasPeca += barradas;
            if (ok.Count > 0)
            {
                return ok;
            }
            if (ruins.Count == 0)
            {
                return ok;
            }
            // Rescue order uses the `nota` field, then distance, then label, the same ordering as
            // band selection. The ceiling test above uses `NotaFunilPeca` instead.
            ruins.Sort((a, b) =>
            {
                int c = a.nota.CompareTo(b.nota);
                if (c != 0) return c;
                c = a.distMm.CompareTo(b.distMm);
                if (c != 0) return c;
                return string.CompareOrdinal(a.rot ?? "", b.rot ?? "");
            });
            int quantos = Math.Min(TETO_NOTA_RESGATE_MAX_PECA, ruins.Count);
            List<PosicaoCandidataPeca> resgate = ruins.GetRange(0, quantos);
            alarme = true;
            _tetoNotaAlarmesPeca++;
            // Alarm ids are kept only for the first 32 elements.
            if (_idsAlarmeNotaPeca.Count < 32)
            {
                _idsAlarmeNotaPeca.Add(idEl);
            }
            LogarAlarmeTetoNotaPeca(idEl, ruins.Count, resgate);
            return resgate;
        }

        /// <summary>
        /// Writes one alarm line for the element, showing how many candidates hit the ceiling and
        /// the `NotaFunilPeca` of the best rescued one (-1 if none were rescued). Any exception
        /// from formatting or logging is swallowed so the alarm never interrupts placement.
        /// </summary>
        private void LogarAlarmeTetoNotaPeca(long idEl, int quantas,
                                             List<PosicaoCandidataPeca> resgate)
        {
            try
            {
                int melhor = resgate.Count > 0 ? NotaFunilPeca(resgate[0]) : -1;
                Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(CultureInfo.InvariantCulture,
                    "  ⚠️ [ALARME-NOTA] peca {0}: TODAS as {1} posicao(oes) tinham nota >= {2} (o teto duro D-076)" +
                    " - a menor era {3}. Resgatadas as {4} melhores para a peca NAO ficar sem tag." +
                    " Nota assim so vem de PENALIDADE artificial: 10.000 = cabeca sobre anotacao existente," +
                    " 20.000/30.000 = duas e tres, 50.000 = FORA DA VISTA. Se isto aparecer em varias pecas da" +
                    " mesma vista, o suspeito e a MEDICAO DA TAG (cabeca-fantasma: a reserva 40 x 18 mm caindo" +
                    " fora do recorte - ver [MEDIR])",
                    idEl, quantas, TETO_NOTA_DURO_PECA, melhor, resgate.Count));
            }
            catch
            {
            }
        }
    }
}
