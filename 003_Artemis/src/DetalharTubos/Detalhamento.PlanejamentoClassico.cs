/*
 * Plans where a pipe tag goes on the classic (section/3D) path and writes diagnostic summaries for
 * the pass. PlanejarClassicoTuboD293 walks each model variant and each side in two rounds.
 * Middle-side searches go through BuscarMeioDoTempoD343, which picks an ignore set with or without
 * the tag width and records the set it used in _meioUsadoD343. Found plans and the middle
 * reference point then look that set up again. ZerarMeioParaleloD343Tubo clears this shared middle
 * state. Failures are counted and described by reason, and the geometry helpers test on-screen
 * overlap of parallel runs and the visible half-width of ducts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Acesso;
using Artemis.Core;
using Artemis.FrontEnd.Shared;

namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        // Resumo por passada do sentido dos tubos pela borda da vista (D-247).
        private string ResumoFluxoBordaD247(IEnumerable<long> tubosPerguntados)
        {
            // The outcome map is loaded lazily on the first summary of a pass; null means it is
            // not loaded yet.
            if (_fluxoDesfecho == null)
            {
                CarregarFluxoBordaD247();
            }
            SortedDictionary<string, int> porDesfecho = new SortedDictionary<string, int>(StringComparer.Ordinal);
            List<string> semFluxo = new List<string>();
            foreach (long idTubo in tubosPerguntados)
            {
                string desfecho;
                if (!_fluxoDesfecho.TryGetValue(idTubo, out desfecho))
                {
                    // A pipe missing from the map gets a default outcome that depends on
                    // TUBO_FLUXO_BORDA, so every asked pipe is counted somewhere.
                    desfecho = TUBO_FLUXO_BORDA ? "fora de rede" : "regra D-173";
                }
                int qtd;
                // TryGetValue leaves qtd at 0 when the key is absent, so the first occurrence
                // stores 1.
                porDesfecho.TryGetValue(desfecho, out qtd);
                porDesfecho[desfecho] = qtd + 1;
                // Outcomes outside the known set with a direction are sampled into semFluxo, at
                // most 12 of them; porDesfecho still counts them all.
                if (desfecho != "poda" && desfecho != "desempate" && desfecho != "por sistema"
                    && desfecho != "entre reservatorios" && desfecho != "regra D-173"
                    && desfecho != "rede inteira (D-173)" && desfecho != "anel (1 entrada -> saida)"
                    && !desfecho.StartsWith("gravidade[", StringComparison.Ordinal)
                    && !desfecho.StartsWith("projeto[", StringComparison.Ordinal)
                    && semFluxo.Count < 12)
                {
                    semFluxo.Add(idTubo.ToString() + " " + desfecho);
                }
            }
            // Accumulated Stopwatch ticks are converted to milliseconds, e.g. 5,000,000 ticks at a
            // frequency of 10,000,000 give 500.0 ms.
            double ms = _d247Ticks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            // Each auxiliary log is wrapped on its own, so an exception in one does not stop the
            // others or the summary line.
            try
            {
                LogTubo(ResumoFluxoProjeto());
            }
            catch { }
            try
            {
                LogTubo(ResumoGravidade());
            }
            catch { }
            try
            {
                LogarSentidoPorTubo(tubosPerguntados);
            }
            catch { }
            // The measurement header and the kept entries are logged only when TUBO_FLUXO_MEDIDA
            // is on, with a final line for entries dropped by the cap.
            if (TUBO_FLUXO_MEDIDA)
            {
                try
                {
                    LogTubo("  [TUBO-FLUXO-D247] cabecalho | " + IdentificacaoDaDllFluxo()
                        + " | tubo_fluxo_por_sistema=" + (TUBO_FLUXO_POR_SISTEMA ? "1" : "0")
                        + " | tubo_fluxo_medida=1");
                    foreach (string entrada in _d247EntradasLog)
                    {
                        LogTubo("  [TUBO-FLUXO-D247] " + entrada);
                    }
                    if (_d247EntradasOmitidas > 0)
                    {
                        LogTubo("  [TUBO-FLUXO-D247] entrada | mais " + _d247EntradasOmitidas.ToString() + " omitida(s) pelo teto de 300 por passada");
                    }
                }
                catch (Exception ex)
                {
                    LogTubo("  [TUBO-FLUXO-D247] ERRO no cabecalho da medida: " + ex.Message);
                }
            }
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            // Placeholder indices follow positions in the valores array, not their order in the
            // text: {22} appears before {21}, and {24} is the elapsed ms formatted with one
            // decimal. _d247Dentro, the D-173 text, the per-system flag and the AF/AQ counters are
            // concatenated straight into the format string instead.
            string formato = "  [TUBO-FLUXO-D247] borda da vista {0} (cfg tubo_fluxo_borda, D-247) | volume: {1} | tubos SEM desnivel por desfecho: {2} | {3} rede(s), {4} sem borda (= a regra de hoje) | bordas {5} (sai da vista {6}, vao para fora {7}, olha para fora {8}) | vaos colineares {9}, virtuais 20 mm {10} (dentro do acessorio "
                + _d247Dentro.ToString()
                + "), recusadas por sistema {11}, misturadores {12} | desempates (2+ entradas, HIPOTESE) {13}, sem preferida {14} | lidos em volta das pontas {15}, incompletos {16} | sem fluxo (ate 12): {17} | D-245 vertical fora de planta {18} (cfg tubo_vertical_fora_planta): {19} na tela, seta pela rede {20}, pressurizado sem rede p0->p1 {22}, pelo Z: gravidade {21}, sem classe {23} | equipamento pelo lado que CONSOME (final) {25} | rede inteira (D-173) para trecho sem preferida: {26} busca(s), {27} tubo(s)"
                + TextoRedeInteiraD173()
                + " | por sistema (cfg tubo_fluxo_por_sistema " + (TUBO_FLUXO_POR_SISTEMA ? "LIGADO" : "desligado") + "): "
                + _d247Mistos.ToString() + " trecho(s) com AF e AQ, "
                + _d247PorSistema.ToString() + " tubo(s) pela entrada do proprio sistema | anel com 1 entrada {28} (cfg tubo_fluxo_anel, ANEL-2410): {29} anel(eis), {30} aresta(s) | {24:0.0} ms";
            // The order here must match placeholders 0 to 30 of formato; moving an item shifts
            // every later label.
            object[] valores = new object[]
            {
                TUBO_FLUXO_BORDA ? "LIGADA" : "desligada (regra D-173)",
                _fluxoVolume ?? "-",
                porDesfecho.Count == 0 ? "-" : string.Join(", ", porDesfecho.Select(kv => kv.Key + " " + kv.Value.ToString())),
                _d247Redes,
                _d247SemBorda,
                _d247Bordas,
                _d247BordasFora,
                _d247BordasVao,
                _d247BordasOlha,
                _d247Vaos,
                _d247Virtuais,
                _d247Recusas,
                _d247Misturadores,
                _d247Desempates,
                _d247SemPreferida,
                _d247Lidos,
                _d247Incompletos,
                semFluxo.Count == 0 ? "-" : string.Join("; ", semFluxo),
                TUBO_VERTICAL_FORA_PLANTA ? "LIGADO" : "desligado",
                _d245VertLinha,
                _d245SetaRede,
                _d245SetaZGravidade,
                _d245SetaZSemRede,
                _d245SetaZSemClasse,
                ms,
                _d247EquipConsome,
                _d247RedeInteira,
                _d247RedeInteiraTubos,
                TUBO_FLUXO_ANEL ? "LIGADO" : "desligado",
                _anelAneis,
                _anelArestas
            };
            // InvariantCulture keeps the ms value with a dot decimal whatever the machine culture
            // is.
            return string.Format(inv, formato, valores);
        }

        internal static double FitFatorCabeTubo(bool planta)
        {
            // Outside plan views the tag must fit the full pipe length (factor 1.0); in plan
            // FIT_FATOR scales the test.
            if (!planta)
            {
                return 1.0;
            }
            return FIT_FATOR;
        }

        // Caminho classico (corte/3D): tenta cada variante de modelo e cada lado;
        // no segundo tempo so o meio, com o conjunto ignorado sem a largura da tag.
        private Plano PlanejarClassicoTuboD293(Element pipe, List<SymClass>[] variantes, int sentidoAlvo, double uMid, double vMid, XYZ mid, double duPipe, double dvPipe, double duPerp, double dvPerp, double lenUv, double raioTubo, double margem, double passoAlong, HashSet<long> ignorar)
        {
            // Counts every pipe that enters the classic path; _classicoPlanejadosD293 counts those
            // that end with a plan.
            _classicoTubosD293++;
            bool algumaCoube = false;
            bool semDim = false;
            bool semSym = false;
            // wMin keeps the narrowest tag width measured across all variants and sides for the
            // "too short" message; it stays at MaxValue when no tag could be measured.
            double wMin = double.MaxValue;
            string ladosCabem = "";
            // The classic path always uses the non-plan factor, so fit is 1.0 here.
            double fit = FitFatorCabeTubo(false);
            Plano plano = null;
            if (variantes != null)
            {
                // Round 1 tries every side of every variant. Round 2 runs only if round 1 found
                // nothing and retries just the middle side with an ignore set built without the
                // tag width. Both loops stop as soon as plano is set.
                for (int tempo = 1; tempo <= 2 && plano == null; tempo++)
                {
                    foreach (List<SymClass> variante in variantes)
                    {
                        if (plano != null)
                        {
                            break;
                        }
                        if (variante == null || variante.Count == 0)
                        {
                            continue;
                        }
                        // The variant's position gives the model sign, the middle-model flag
                        // stored in a shared field, and the list of sides to try (+1 above, -1
                        // below, 0 middle).
                        string posicao = PosicaoDaVarianteClassicoTubo(variante);
                        int sinalModelo = SinalDoModeloClassicoTubo(posicao);
                        _modeloMeioD372 = ModeloMeioD372(posicao);
                        int[] ladosModelo = LadosDoModeloClassicoTubo(posicao, TUBO_FALLBACK_ALTURAS);
                        for (int q = 0; q < ladosModelo.Length; q++)
                        {
                            int sinal = ladosModelo[q];
                            // In round 2 only the middle side (sinal 0) is retried.
                            if (tempo == 2 && sinal != 0)
                            {
                                continue;
                            }
                            SymClass symSel = SelecionarSymbol(variante, sentidoAlvo, sinal);
                            if (!TemSimboloTubo(symSel))
                            {
                                // A missing symbol or a missing measure only raises a flag and
                                // moves on; the flags later choose which failure counter grows.
                                semSym = true;
                                continue;
                            }
                            (double, double, double, double)? dim = MedidaDaTagTubo(symSel, pipe);
                            if (!dim.HasValue)
                            {
                                semDim = true;
                                continue;
                            }
                            // The measure tuple holds the width, the height and two more values
                            // passed to the offset and to the search.
                            double w = dim.Value.Item1;
                            double h = dim.Value.Item2;
                            if (w < wMin)
                            {
                                wMin = w;
                            }
                            // A tag whose width does not fit the run length under the fit factor
                            // skips this side, but it still counted toward wMin.
                            if (NaoCabeNoTubo(w, lenUv, fit))
                            {
                                continue;
                            }
                            algumaCoube = true;
                            // Sides that fit are listed only in round 1, so the failure message
                            // reads e.g. "acima,meio" without repeats from round 2.
                            if (tempo == 1)
                            {
                                ladosCabem = ladosCabem + (ladosCabem.Length > 0 ? "," : "")
                                    + (sinal > 0 ? "acima" : sinal < 0 ? "abaixo" : "meio");
                            }
                            // For the middle side, when there is no valid pipe reference, a
                            // pending reference point is placed off the midpoint along the
                            // perpendicular: (uMid + duPerp*off, vMid + dvPerp*off). It is cleared
                            // otherwise so a point from an earlier side is not marked.
                            if (sinal == 0 && !_tuboRefOk)
                            {
                                double offMeio = OffsetDoMeioOuLadoClassicoTubo(OffsetFtTubo(symSel), sinalModelo, 0, raioTubo, h, dim.Value.Item4, margem);
                                _refMeioPendenteD343 = new double[] { uMid + duPerp * offMeio, vMid + dvPerp * offMeio };
                            }
                            else
                            {
                                _refMeioPendenteD343 = null;
                            }
                            double offArgP = OffsetDoMeioOuLadoClassicoTubo(OffsetFtTubo(symSel), sinalModelo, sinal, raioTubo, h, dim.Value.Item4, margem);
                            // The search is a closure over the ignore set so the middle search can
                            // run it again with a different set.
                            Func<HashSet<long>, Plano> buscar = ign => TentarBuscaUmLado(pipe, symSel.Sym, w, h, dim.Value.Item3, dim.Value.Item4, uMid, vMid, mid, duPipe, dvPipe, duPerp, dvPerp, sinal, lenUv, raioTubo, margem, passoAlong, ign, offArgP);
                            // The middle side goes through BuscarMeioDoTempoD343, which picks the
                            // ignore set by round; the other sides search with the caller's set as
                            // given.
                            Plano achado = sinal == 0
                                ? BuscarMeioDoTempoD343<Plano>(tempo, ignorar, uMid, vMid, duPipe, dvPipe, lenUv, raioTubo, w, buscar, x => x != null)
                                : buscar(ignorar);
                            // The pending reference is marked after the search, so the lookup
                            // returns the set the search actually used, including the no-width set
                            // that round 2 records.
                            if (_refMeioPendenteD343 != null)
                            {
                                MarcarRefDoMeioD343(_refMeioPendenteD343[0], _refMeioPendenteD343[1], IgnorarDoMeioJaCalculadoD343(ignorar, w));
                                _refMeioPendenteD343 = null;
                            }
                            if (achado != null)
                            {
                                // A found plan gets its offset, is marked as glued, and has the
                                // offset mirrored by model sign. A middle plan also stores its
                                // ignore set for IgnorarDoPlanoD343.
                                MarcarOffsetNoPlanoTubo(achado, symSel);
                                MarcarColadaClassicaTubo(achado);
                                EspelharOffsetDoPlanoClassicoTubo(achado, sinalModelo, sinal);
                                if (sinal == 0)
                                {
                                    RegistrarMeioDoPlanoD343(achado, IgnorarDoMeioJaCalculadoD343(ignorar, w));
                                }
                                plano = achado;
                                break;
                            }
                        }
                    }
                }
            }
            // The D-359 search that moves away on the model's side runs only when some tag fitted
            // by length and no glued position was free.
            if (plano == null && algumaCoube)
            {
                plano = AfastarNoLadoDoModeloD359Tubo(pipe, variantes, sentidoAlvo, uMid, vMid, mid, duPipe, dvPipe, duPerp, dvPerp, lenUv, raioTubo, margem, ignorar, fit);
            }
            if (!algumaCoube)
            {
                // The failure counters are chosen in order: a missing measure, then a missing
                // symbol, then "did not fit". When a tag fitted but no plan came out, the pipe
                // counts as having no position.
                if (semDim)
                {
                    _tuboSemDimensao++;
                }
                else if (semSym)
                {
                    _tuboSemSimbolo++;
                }
                else
                {
                    _tuboNaoCoube++;
                }
            }
            else if (plano == null)
            {
                _tuboSemPosicao++;
            }
            if (plano != null)
            {
                _classicoPlanejadosD293++;
            }
            if (plano == null)
            {
                RegistrarSemTagClassicoD343(pipe, lenUv, wMin, fit, algumaCoube, semDim, semSym, ladosCabem, variantes);
            }
            // The short-pipe flag is read before ContarDestinoCurtoTubo runs; a short pipe that
            // fitted yet got no plan is counted separately.
            bool curto = _tuboCorrenteCurto;
            ContarDestinoCurtoTubo(algumaCoube, semDim || semSym);
            if (curto && algumaCoube && plano == null)
            {
                _curtoSemVagaD293++;
            }
            // This is true only when every measured tag was too long and no symbol or measure was
            // missing.
            ContarSemTagPelaPoluicaoTubo(!algumaCoube && !semDim && !semSym);
            return plano;
        }

        private void RegistrarSemTagClassicoD343(Element pipe, double lenUv, double wMin, double fit, bool algumaCoube, bool semDim, bool semSym, string lados, List<SymClass>[] variantes)
        {
            // Keeps the first 20 reasons for the summary and only counts the rest; any exception
            // is swallowed so this log never breaks planning.
            try
            {
                if (_semTagD343 == null)
                {
                    _semTagD343 = new List<string>();
                }
                if (_semTagD343.Count >= 20)
                {
                    _semTagD343Omitidos++;
                    return;
                }
                // A null pipe is logged with id -1.
                long idTubo = pipe != null ? ElementIdCompat.ValorId(pipe.Id) : -1L;
                System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
                string motivo;
                if (semSym)
                {
                    motivo = "sem simbolo do modelo";
                }
                else if (semDim)
                {
                    motivo = "sem medida da tag (ET.05)";
                }
                else if (!algumaCoube)
                {
                    // Run and narrowest tag are converted to paper mm; with no width measured,
                    // tagMm is NaN and the reason is always "curto demais".
                    double trechoMm = FtParaMmPapel(lenUv);
                    double tagMm = wMin == double.MaxValue ? double.NaN : FtParaMmPapel(wMin);
                    double fator = _fatorCabeTubo > 0.0 ? _fatorCabeTubo : 1.0;
                    // The "!(>=)" form also sends a NaN length to "curto demais". Otherwise the
                    // tag would fit at 100 % and only the density factor rules it out. Example:
                    // run 12 mm, tag 10 mm, fit 1, factor 1.5 gives 12 >= 10, so the message
                    // reports 10 x 1.5 = 15 mm. A non-positive _fatorCabeTubo falls back to 1.0.
                    if (double.IsNaN(tagMm) || !(trechoMm >= tagMm * fit))
                    {
                        motivo = string.Format(inv, "curto demais: trecho {0:0.0} mm < tag {1:0.0} mm (mesmo a 100 %)", trechoMm, tagMm);
                    }
                    else
                    {
                        motivo = string.Format(inv, "SO pela DENSIDADE: trecho {0:0.0} mm < tag {1:0.0} x fator {2:0.00} = {3:0.0} mm (a 100 % caberia)",
                            trechoMm, tagMm, fator, tagMm * fator * fit);
                    }
                }
                else
                {
                    // Counts variants with a non-empty symbol list to report how many models were
                    // available.
                    int modelosAtivos = 0;
                    if (variantes != null)
                    {
                        foreach (List<SymClass> variante in variantes)
                        {
                            if (variante != null && variante.Count > 0)
                            {
                                modelosAtivos++;
                            }
                        }
                    }
                    // Index {2} appears before {1} in the text; the radial reach is printed with
                    // no decimals, and an empty side list shows "-".
                    motivo = string.Format(inv, "SEM posicao livre no(s) lado(s) do modelo ({0}): toda posicao ao longo do trecho choca com obstaculo/tag ou sai do recorte, colada E afastando no mesmo lado ate {2:0} mm com linha de chamada (D-359); {1} modelo(s) ativo(s) na lista (D-343 item A)",
                        lados.Length > 0 ? lados : "-", modelosAtivos, TUBO_ALCANCE_RADIAL_MM);
                }
                _semTagD343.Add(idTubo.ToString(inv) + ": " + motivo);
            }
            catch { }
        }

        private string ResumoSemTagD343()
        {
            // The total adds kept and omitted entries, e.g. 20 listed plus 5 omitted reports "25
            // tubo(s)".
            List<string> linhas = _semTagD343 ?? new List<string>();
            return "  [TUBO-SEM-TAG] (15/10, D-343 item H) caminho classico (corte/3D): "
                + (linhas.Count + _semTagD343Omitidos).ToString() + " tubo(s) planejados sem tag"
                + (linhas.Count == 0 ? "" : " | " + string.Join(" | ", linhas))
                + (_semTagD343Omitidos > 0 ? " | +" + _semTagD343Omitidos.ToString() + " omitido(s)" : "");
        }

        // Outro trecho quase paralelo que, na tela, cobre o tubo dentro da soma dos raios.
        internal static bool ParaleloSobrepostoNaTelaTubo(double uMid, double vMid, double duPipe, double dvPipe, double meiaLen, double raio, double oCU, double oCV, double oCos, double oSin, double oMeiaLen, double oRaio, double tolGraus, double larguraTag)
        {
            // A zero-length direction for either run cannot define parallelism, so it returns
            // false.
            double len = Math.Sqrt(duPipe * duPipe + dvPipe * dvPipe);
            if (!(len > 1e-12))
            {
                return false;
            }
            double ux = duPipe / len;
            double uy = dvPipe / len;
            double oLen = Math.Sqrt(oCos * oCos + oSin * oSin);
            if (!(oLen > 1e-12))
            {
                return false;
            }
            double ox = oCos / oLen;
            double oy = oSin / oLen;
            // With both directions unit length, the cross product is the sine of the angle between
            // them. Abs accepts opposite directions too. Example: tolGraus 5 allows |sin| up to
            // about 0.087.
            if (Math.Abs(ux * oy - uy * ox) > Math.Sin(tolGraus * Math.PI / 180.0))
            {
                return false;
            }
            // The other run's end points, taken relative to this midpoint, are split into s along
            // this pipe and t across it.
            double iniU = oCU - ox * oMeiaLen - uMid;
            double iniV = oCV - oy * oMeiaLen - vMid;
            double fimU = oCU + ox * oMeiaLen - uMid;
            double fimV = oCV + oy * oMeiaLen - vMid;
            double sIni = ux * iniU + uy * iniV;
            double tIni = -uy * iniU + ux * iniV;
            double sFim = ux * fimU + uy * fimV;
            double tFim = -uy * fimU + ux * fimV;
            // No span along s means nothing to interpolate, and it also avoids dividing by zero
            // below.
            if (Math.Abs(sFim - sIni) < 1e-12)
            {
                return false;
            }
            // The other run is clipped to this pipe's extent [-meiaLen, meiaLen]; an overlap of
            // 1e-9 or less does not count.
            double sMin = Math.Max(-meiaLen, Math.Min(sIni, sFim));
            double sMax = Math.Min(meiaLen, Math.Max(sIni, sFim));
            if (!(sMax - sMin > 1e-09))
            {
                return false;
            }
            // t is interpolated linearly at both clip ends, and both must lie within the sum of
            // radii. Example: radii 0.1 and 0.05 allow |t| < 0.15.
            double tA = tIni + (tFim - tIni) * (sMin - sIni) / (sFim - sIni);
            double tB = tIni + (tFim - tIni) * (sMax - sIni) / (sFim - sIni);
            double somaRaios = raio + oRaio;
            if (!(Math.Abs(tA) < somaRaios) || !(Math.Abs(tB) < somaRaios))
            {
                return false;
            }
            // With a tag width, the overlap blocks the pipe only if neither free stretch can hold
            // the tag. Example: meiaLen 1, overlap [-0.2, 0.5], tag 0.6 leaves 0.8 free before it,
            // so the result is false.
            if (larguraTag > 0.0)
            {
                if (sMin + meiaLen >= larguraTag || meiaLen - sMax >= larguraTag)
                {
                    return false;
                }
            }
            return true;
        }

        internal static bool ObbTemEixoNaTelaD343(double meiaLen, double meiaLarg)
        {
            // The box reads as a strip with an axis when its length is over twice its width, e.g.
            // half-length 0.5 against half-width 0.2 is true.
            return meiaLen > 2.0 * meiaLarg;
        }

        internal static double MeiaLarguraVisivelRetanguloTubo(double w, double h, double bxX, double bxY, double bxZ, double byX, double byY, double byZ, double pX, double pY, double pZ)
        {
            // Each box axis is projected on the screen perpendicular p. Half the summed spans is
            // the visible half-width. Example: w 0.4, h 0.2, p along the X axis gives 0.2.
            double projX = Math.Abs(bxX * pX + bxY * pY + bxZ * pZ);
            double projY = Math.Abs(byX * pX + byY * pY + byZ * pZ);
            return (Math.Abs(w) * projX + Math.Abs(h) * projY) / 2.0;
        }

        private void MarcarObbComEixoD343Tubo(long id)
        {
            // The set is created on the first mark and emptied, not dropped, by
            // ZerarMeioParaleloD343Tubo.
            if (_obbComEixoD343 == null)
            {
                _obbComEixoD343 = new HashSet<long>();
            }
            _obbComEixoD343.Add(id);
        }

        private void ZerarMeioParaleloD343Tubo()
        {
            // Resets every piece of middle-search state, including the no-width sets recorded per
            // key, so nothing from a previous pass is reused. It then resets the D-359 state.
            if (_obbComEixoD343 != null)
            {
                _obbComEixoD343.Clear();
            }
            _ignorarMeioCacheD343 = null;
            _meioIdsParalelosD343 = null;
            _meioTubosD343 = null;
            _meioIdsSemEixoD343 = null;
            _meioIdsDutoSemLadoD343 = null;
            _meioDoPlanoD343 = null;
            _refMeioD343 = null;
            _refMeioConjD343 = null;
            _refMeioPendenteD343 = null;
            _meioUsadoD343 = null;
            _meioSegundoTempoD343 = 0;
            ZerarAfastaD359Tubo();
        }

        private void MarcarSeFaixaD343Tubo(long id, string rotulo, double meiaLen, double meiaLarg, double cosA, double sinA)
        {
            try
            {
                double larg = meiaLarg;
                // For ducts, the half-width seen across the screen direction replaces the box
                // half-width when it is a positive number.
                if (rotulo == "duto")
                {
                    double visivel = MeiaLarguraVisivelDutoD343(id, cosA, sinA);
                    if (!double.IsNaN(visivel) && visivel > 0.0)
                    {
                        larg = visivel;
                    }
                }
                // Any failure in the duct lookup is swallowed and the id is simply left unmarked.
                if (ObbTemEixoNaTelaD343(meiaLen, larg))
                {
                    MarcarObbComEixoD343Tubo(id);
                }
            }
            catch { }
        }

        private static void ContarIdD343(ref HashSet<long> conj, long id)
        {
            // The set is passed by ref so a null field in the caller gets the newly created set.
            if (conj == null)
            {
                conj = new HashSet<long>();
            }
            conj.Add(id);
        }

        private HashSet<long> IgnorarDoMeioJaCalculadoD343(HashSet<long> ignorar, double larguraTag)
        {
            // A null ignore set is returned as is. The lookup prefers the set recorded by a
            // successful round 2, then the cache, then the original. The key pairs the set
            // instance with the width; HashSet uses reference equality here, so only the same
            // instance matches.
            if (ignorar == null)
            {
                return ignorar;
            }
            HashSet<long> conj;
            Tuple<HashSet<long>, double> chave = Tuple.Create(ignorar, larguraTag);
            if (_meioUsadoD343 != null && _meioUsadoD343.TryGetValue(chave, out conj) && conj != null)
            {
                return conj;
            }
            if (_ignorarMeioCacheD343 != null && _ignorarMeioCacheD343.TryGetValue(chave, out conj) && conj != null)
            {
                return conj;
            }
            return ignorar;
        }

        private void MarcarMeioUsadoD343(HashSet<long> ignorar, double larguraTag, HashSet<long> usado, bool contar = true)
        {
            // Stores the set that worked for this set-and-width key; contar also counts one more
            // round-2 success.
            if (ignorar == null || usado == null)
            {
                return;
            }
            if (_meioUsadoD343 == null)
            {
                _meioUsadoD343 = new Dictionary<Tuple<HashSet<long>, double>, HashSet<long>>();
            }
            _meioUsadoD343[Tuple.Create(ignorar, larguraTag)] = usado;
            if (contar)
            {
                _meioSegundoTempoD343++;
            }
        }

        private T BuscarMeioDoTempoD343<T>(int tempo, HashSet<long> ignorar, double uMid, double vMid, double duPipe, double dvPipe, double lenUv, double raio, double larguraTag, Func<HashSet<long>, T> buscar, Func<T, bool> achou) where T : class
        {
            // Round 1 searches once with the tag width included in the ignore set.
            HashSet<long> comLargura = IgnorarNoMeioClassicoTubo(ignorar, uMid, vMid, duPipe, dvPipe, lenUv, raio, larguraTag);
            if (tempo <= 1)
            {
                return buscar(comLargura);
            }
            // Round 2 needs a positive width, because without one both sets would be the same.
            if (!(larguraTag > 0.0))
            {
                return null;
            }
            HashSet<long> semLargura = IgnorarNoMeioClassicoTubo(ignorar, uMid, vMid, duPipe, dvPipe, lenUv, raio, 0.0);
            // When the no-width set equals the width set, round 2 would repeat round 1, so it
            // returns null without searching.
            if (ReferenceEquals(semLargura, comLargura) || comLargura != null && semLargura != null && comLargura.SetEquals(semLargura))
            {
                return null;
            }
            T resultado = buscar(semLargura);
            // The no-width set is recorded only on success, so IgnorarDoMeioJaCalculadoD343
            // returns it only for searches that found something.
            if (!achou(resultado))
            {
                return null;
            }
            MarcarMeioUsadoD343(ignorar, larguraTag, semLargura, true);
            return resultado;
        }

        private T BuscarMeioEmDoisTemposD343<T>(HashSet<long> ignorar, double uMid, double vMid, double duPipe, double dvPipe, double lenUv, double raio, double larguraTag, Func<HashSet<long>, T> buscar, Func<T, bool> achou) where T : class
        {
            // Both rounds run in one call. The first result is kept unless it failed, the width is
            // positive, the sets differ, and the second search succeeds.
            HashSet<long> comLargura = IgnorarNoMeioClassicoTubo(ignorar, uMid, vMid, duPipe, dvPipe, lenUv, raio, larguraTag);
            T primeiro = buscar(comLargura);
            if (achou(primeiro) || !(larguraTag > 0.0))
            {
                return primeiro;
            }
            HashSet<long> semLargura = IgnorarNoMeioClassicoTubo(ignorar, uMid, vMid, duPipe, dvPipe, lenUv, raio, 0.0);
            if (ReferenceEquals(semLargura, comLargura) || comLargura != null && semLargura != null && comLargura.SetEquals(semLargura))
            {
                return primeiro;
            }
            T segundo = buscar(semLargura);
            if (!achou(segundo))
            {
                return primeiro;
            }
            MarcarMeioUsadoD343(ignorar, larguraTag, semLargura, true);
            return segundo;
        }

        private void RegistrarMeioDoPlanoD343(Plano p, HashSet<long> conj)
        {
            // Maps each middle plan to the ignore set used to find it; null plans or sets are not
            // stored.
            if (p == null || conj == null)
            {
                return;
            }
            if (_meioDoPlanoD343 == null)
            {
                _meioDoPlanoD343 = new Dictionary<Plano, HashSet<long>>();
            }
            _meioDoPlanoD343[p] = conj;
        }

        private HashSet<long> IgnorarDoPlanoD343(Plano p, long dono)
        {
            HashSet<long> conj;
            // Without a stored set, the fallback ignores only the owner's id.
            if (p != null && _meioDoPlanoD343 != null && _meioDoPlanoD343.TryGetValue(p, out conj) && conj != null)
            {
                return conj;
            }
            return new HashSet<long> { dono };
        }

        private void MarcarRefDoMeioD343(double u, double v, HashSet<long> conj)
        {
            // The point and its set are kept together so IgnorarDaRefD343 can check that they
            // still belong to the current reference.
            _refMeioD343 = new double[] { u, v };
            _refMeioConjD343 = conj;
        }

        private HashSet<long> IgnorarDaRefD343(long dono)
        {
            // The stored set applies only when the point equals the current pipe reference exactly
            // (double ==); otherwise only the owner is ignored.
            if (_tuboRefOk && _refMeioD343 != null && _refMeioConjD343 != null
                && _refMeioD343[0] == _tuboRefU && _refMeioD343[1] == _tuboRefV)
            {
                return _refMeioConjD343;
            }
            return new HashSet<long> { dono };
        }

        // Meia largura do duto vista na tela, na perpendicular da direcao (du, dv).
        private double MeiaLarguraVisivelDutoD343(long id, double du, double dv)
        {
            try
            {
                // A delegate in _meiaVisivelDoRigTubo takes precedence over the document lookup.
                // NaN is returned when the document or the view vectors are missing.
                if (_meiaVisivelDoRigTubo != null)
                {
                    return _meiaVisivelDoRigTubo(id);
                }
                if (_doc == null || _right == null || _up == null)
                {
                    return double.NaN;
                }
                ConectorDutoD343 conector;
                bool emCache;
                // The connector cache is read and written under a lock on the dictionary; the
                // Revit read between the two locks runs outside it.
                lock (_conectorDutoD343)
                {
                    emCache = _conectorDutoD343.TryGetValue(id, out conector);
                }
                if (!emCache)
                {
                    // Document reads made while _lequeNaVagaAgora is set are counted with
                    // Interlocked.
                    if (_lequeNaVagaAgora)
                    {
                        System.Threading.Interlocked.Increment(ref _apiNaVagaTubo);
                    }
                    conector = null;
                    MEPCurve curva = _doc.GetElement(ElementIdCompat.DeId(id)) as MEPCurve;
                    if (curva != null && curva.ConnectorManager != null)
                    {
                        // The first usable connector decides: a round one gives its radius;
                        // otherwise one with a coordinate system gives width, height and its X and
                        // Y axes.
                        foreach (Connector con in curva.ConnectorManager.Connectors)
                        {
                            if (con == null)
                            {
                                continue;
                            }
                            if (con.Shape == ConnectorProfileType.Round)
                            {
                                conector = new ConectorDutoD343 { Redondo = true, Raio = con.Radius };
                                break;
                            }
                            Transform sistema = con.CoordinateSystem;
                            if (sistema != null)
                            {
                                conector = new ConectorDutoD343
                                {
                                    W = con.Width,
                                    H = con.Height,
                                    Xx = sistema.BasisX.X,
                                    Xy = sistema.BasisX.Y,
                                    Xz = sistema.BasisX.Z,
                                    Yx = sistema.BasisY.X,
                                    Yy = sistema.BasisY.Y,
                                    Yz = sistema.BasisY.Z
                                };
                                break;
                            }
                        }
                    }
                    // The result is cached even when null, so an element with no usable connector
                    // is not read again in this pass.
                    lock (_conectorDutoD343)
                    {
                        _conectorDutoD343[id] = conector;
                    }
                }
                if (conector == null)
                {
                    return double.NaN;
                }
                // A round duct shows the same half-width, its radius, in every direction.
                if (conector.Redondo)
                {
                    return conector.Raio;
                }
                double perpU;
                double perpV;
                // The screen perpendicular of (du, dv) is turned into a model-space vector through
                // the view's right and up vectors, then used in the box projection.
                PosicaoTagTubo.PerpDaTela(du, dv, out perpU, out perpV);
                double pX = _right.X * perpU + _up.X * perpV;
                double pY = _right.Y * perpU + _up.Y * perpV;
                double pZ = _right.Z * perpU + _up.Z * perpV;
                return MeiaLarguraVisivelRetanguloTubo(conector.W, conector.H, conector.Xx, conector.Xy, conector.Xz, conector.Yx, conector.Yy, conector.Yz, pX, pY, pZ);
            }
            catch
            {
                // Any failure reads as NaN, which callers skip in favour of the box half-width.
                return double.NaN;
            }
        }
    }
}
