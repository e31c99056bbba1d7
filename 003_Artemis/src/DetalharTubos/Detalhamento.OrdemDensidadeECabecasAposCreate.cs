/*
 * Measures and reports what happens to a batch of pipe tags around their insertion. A telemetry
 * line counts the batch's own tags that overlap in the drawing. It also chooses the order in which
 * a pipe's tag variants are tried, and builds a point-based density map that orders candidate
 * positions along the pipe. After Create, each tag head is moved back to its requested spot. The
 * shared `_d117` object caches the density map and its skip mask and accumulates counters:
 * `ZerarEstadoD117Tubo` replaces it, `GarantirMapaDensidadeTubo` fills it on demand and
 * `ResumoD117Tubo` prints it. Head reassignment touches the model only through caller-supplied
 * delegates (read head, read snapshot string, read box, apply, close), and it writes its counters
 * to the telemetry object that `CarregarCfgCabecaCreateTubo` creates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Artemis.BackEnd.Detalhamento;
using Artemis.Core;
using System.Security.Cryptography;

namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>Linha de telemetria [TUBO-CHOQUE]: pares de tags do proprio lote que se sobrepoem no desenho
        /// (final da correcao 05.2.35 ou, se ela nao rodou, o desenho como inserido) e a divergencia desenho x plano.
        /// Devolve null quando a correcao pela cabeca esta desligada ou nao ha nada a medir.</summary>
        private string ResumoChoqueDesenhadoCabecaTubo(List<(Plano, ElementId)> inseridas, int nPlanos, int nLeader,
                                                       int planejado, int desenhadoAntes, int comLeaderAntes,
                                                       int medidasAntes, int falhasAntes,
                                                       double divCLMed, double divCLMax, int nCL,
                                                       double divSLMed, double divSLMax, int nSL)
        {
            // Nothing is measured when head correction is off, or when there are no planned
            // positions and `CorrecaoSemNegociacaoPeloGiradoTubo` returns false.
            if (!CORR_PELA_CABECA_TUBO || (_possDoPlanoTubo.Count == 0 && !CorrecaoSemNegociacaoPeloGiradoTubo())) return null;
            try
            {
                // Uses the final drawing kept by the correction when there is one; when that list
                // is null, the drawing is rebuilt from the inserted tags and the label says so.
                List<TagCorrNegoTubo> des = _corrCabFinal;
                string rotulo = "o desenho FINAL da correcao 05.2.35";
                if (des == null)
                {
                    int antes = _corrSemRet;   // o censo do desenho e de telemetria, nao pode mexer na contagem dos pares sem medida
                    des = MontarDesenhoCabecaTubo(inseridas, null);
                    _corrSemRet = antes;
                    rotulo = "o desenho como INSERIDO (a correcao nao rodou nesta vista)";
                }
                // The out values feed the message's breakdown: text×text, line×line, line×text
                // pairs, and the pairs found only with the real box including the line.
                int np = ContarParesCabecaTubo(des, out int antesT, out int antesL, out int paEnv, out int pdEnv);
                int nConf = 0, nMov = 0;
                double divCom = 0, divComMax = 0, divComAoMax = 0, divComPerMax = 0,
                       divSem = 0, divSemMax = 0;
                int nCom = 0, nSem = 0;
                foreach (TagCorrNegoTubo t in des)
                {
                    // Tags with no drawn reading are skipped by every counter, but `des.Count`
                    // still includes them, so the "of N" total in the message can exceed the tags
                    // actually examined.
                    if (t.Des == null) continue;
                    // A tag counts as diverging when it is unconfirmed or moved; moved tags are
                    // also counted on their own, so `nMov` never exceeds `nConf`.
                    if (!t.Confirmada || t.Movida) nConf++;
                    if (t.Movida) nMov++;
                    // Only measured tags enter the divergence figures. Leader tags also keep the
                    // largest absolute along-pipe and perpendicular components, so readings of
                    // -3.2 and 1.5 mm along the pipe give a maximum of 3.2.
                    if (!t.Medida) continue;
                    if (t.LeaderDesenho)
                    {
                        nCom++;
                        divCom += t.DivMm;
                        if (t.DivMm > divComMax) divComMax = t.DivMm;
                        if (Math.Abs(t.DivAoLongoMm) > divComAoMax) divComAoMax = Math.Abs(t.DivAoLongoMm);
                        if (Math.Abs(t.DivPerpMm) > divComPerMax) divComPerMax = Math.Abs(t.DivPerpMm);
                    }
                    else
                    {
                        nSem++;
                        divSem += t.DivMm;
                        if (t.DivMm > divSemMax) divSemMax = t.DivMm;
                    }
                }
                // Invariant culture keeps the decimal point a dot whatever the machine's locale,
                // so the log line parses the same everywhere.
                var MO = System.Globalization.CultureInfo.InvariantCulture;
                // Arguments are not in placeholder order: {32} is the offset-rotation label and
                // {33} the head-create excerpt. Each average falls back to 0.0 when its count is
                // zero, which avoids dividing by zero.
                return string.Format(MO,
                    "  [TUBO-CHOQUE] tag sobre tag do PROPRIO lote — {0} plano(s), {1} com leader, {2} insercao(oes) falharam | pares que se sobrepoem: PLANEJADO (o que o veto testou) {3} · DESENHADO (D-127: texto x texto + a linha como segmento separado, a cabeca LIDA sem mexer no leader; {4}) {5} (texto x texto {6}, linha x linha {7}, linha x texto {8}; +{9} so da caixa real com a linha) | desenho x plano: {10} de {11} tag(s) nao confirmada(s) ou movida(s) ({12} movida(s) pela 05.2.35); ANTES do deslize: com leader (cabeca) media {13:F2} / max {14:F2} mm (ao longo max {15:F2}, perpendicular max {16:F2}; n={17}), sem leader (centro) media {18:F2} / max {19:F2} mm (n={20}); tolerancia {21:0.##} mm | {33} | o de ANTES (a caixa com o leader DESLIGADO numa transacao RollBack, envolvente AABB): {22} par(es) ({23} envolvendo leader), {24} medida(s) ({25} sem medida), divergencia COM leader media {26:F2} / max {27:F2} mm (n={28}), SEM leader media {29:F2} / max {30:F2} mm (n={31}) | giro do offset: {32} — cfg tubo_girar_offset, tubo_censo_desenhado, tubo_corrigir_pela_cabeca, tubo_reatribuir_cabeca",
                    nPlanos, nLeader, _tuboInsercaoFalhou,
                    planejado, rotulo, np, antesT, antesL, paEnv, pdEnv,
                    nConf, des.Count, nMov,
                    nCom > 0 ? divCom / nCom : 0.0, divComMax, divComAoMax, divComPerMax, nCom,
                    nSem > 0 ? divSem / nSem : 0.0, divSemMax, nSem,
                    CORR_CONFIRMA_MM_TUBO,
                    desenhadoAntes, comLeaderAntes, medidasAntes, falhasAntes,
                    divCLMed, divCLMax, nCL, divSLMed, divSLMax, nSL,
                    RotuloGiroOffsetTubo(), TrechoCabecaCreateTubo());
            }
            catch { return null; }   // o resumo e auxiliar: nunca falha a execucao
        }

        /// <summary>
        /// Swaps in a new state object, dropping the cached density map, the skip mask and every
        /// counter accumulated so far.
        /// </summary>
        private void ZerarEstadoD117Tubo()
        {
            _d117 = new EstadoD117Tubo();
        }

        /// <summary>D-147: ordem da <b>lista</b> — as variantes com largura medida, pela ordem em que vem.</summary>
        private static int[] OrdemDaListaTubo(bool[] temW)
        {
            // Keeps only the variants with a measured width, in their original order; for example,
            // temW = {true, false, true} gives {0, 2}.
            var ord = new List<int>(temW.Length);
            for (int j = 0; j < temW.Length; j++) if (temW[j]) ord.Add(j);
            return ord.ToArray();
        }

        /// <summary>Ordem pelo comprimento MEDIDO (criterio de D-117). So entra como contagem na telemetria:
        /// cada variante entra antes da primeira que seja mais curta que ela por mais de <paramref name="tol"/>.</summary>
        private static int[] OrdemPorComprimentoTubo(double[] w, bool[] temW, double tol)
        {
            // Insertion sort, longest first: each index goes before the first placed index whose
            // width is below its own by more than `tol`, so near-ties keep list order.
            var ord = new List<int>(w.Length);
            for (int j = 0; j < w.Length; j++)
            {
                if (!temW[j]) continue;
                int pos = 0;
                while (pos < ord.Count && !(w[ord[pos]] < w[j] - tol)) pos++;
                ord.Insert(pos, j);
            }
            return ord.ToArray();
        }

        /// <summary>Ordem em que as variantes de um tubo sao experimentadas: a da lista. A ordem pelo
        /// comprimento medido so se compara com ela para a telemetria D-117.</summary>
        private int[] OrdemDasVariantesTubo(List<SymClass>[] variantes, string[] posicoes, int sentidoAlvo,
                                            Func<SymClass, bool> temSimbolo, Func<SymClass, double?> larguraMedida,
                                            ref bool viuSemSimbolo, ref bool viuSemDimensao)
        {
            // A null variant array gives n = 0 and empty orders, but the pipe is still counted in
            // `_d117.Tubos`.
            int n = variantes == null ? 0 : variantes.Length;
            double[] w = new double[n];
            bool[] temW = new bool[n];
            for (int g = 0; g < n; g++)
            {
                List<SymClass> lista = variantes[g];
                if (lista == null || lista.Count == 0) continue;
                // The symbol is picked from the variant's position height sign and the target
                // direction. A variant with no symbol or no measurable width sets the matching ref
                // flag and is left out of both orders.
                var sinal = SinalDaAltura(PosDaVariante(posicoes, g));
                SymClass sym = SelecionarSymbol(lista, sentidoAlvo, sinal.Item2);
                if (!temSimbolo(sym))
                {
                    viuSemSimbolo = true;
                    continue;
                }
                double? largura = larguraMedida(sym);
                if (!largura.HasValue)
                {
                    viuSemDimensao = true;
                    continue;
                }
                w[g] = largura.Value;
                temW[g] = true;
            }
            int[] ordLista = OrdemDaListaTubo(temW);
            // The 0.1 mm tie tolerance is converted through `MmP` into the same units as the
            // measured widths.
            int[] ordComp = OrdemPorComprimentoTubo(w, temW, MmP(0.1));
            _d117.Tubos++;
            if (n > _d117.MaiorN) _d117.MaiorN = n;
            // Both orders come from the same `temW`, so they have equal length; the first
            // differing slot counts the pipe once as reordered. The list order is returned either
            // way.
            for (int j = 0; j < ordLista.Length; j++)
            {
                if (ordLista[j] != ordComp[j])
                {
                    _d117.OrdemTrocada++;
                    break;
                }
            }
            return ordLista;
        }

        /// <summary>Mapa de densidade (metodo dos pontos): cada obstaculo vira um ponto no seu centro, em mm de
        /// folha, com peso = area do rectangulo em mm2 limitada a <see cref="DENS_PESO_MAX_MM2_TUBO"/>.
        /// So se refaz quando o numero de obstaculos muda.</summary>
        private void GarantirMapaDensidadeTubo()
        {
            if (_d117.Pontos != null && _d117.MontadoCom == _obstaculos.Count) return;
            long t0 = RelogioMotor.Agora();
            // `mm` is the length `MmP` gives for one sheet millimetre. Dividing by it converts to
            // sheet mm, and a near-zero value leaves the map empty instead of dividing by it.
            double mm = MmP(1.0);
            var pontos = new List<PontoDensidadeTubo>(_obstaculos.Count);
            if (mm > 1e-12)
            {
                for (int i = 0; i < _obstaculos.Count; i++)
                {
                    ObstaculoRect ob = _obstaculos[i];
                    // The half-extents are doubled, so hU = hV = 2.5 mm gives a 5 × 5 = 25 mm²
                    // weight before the cap is applied.
                    double peso = 2.0 * ob.hU / mm * (2.0 * ob.hV / mm);
                    // `!(peso > 0)` also rejects NaN, so zero, negative, NaN and infinite weights
                    // never enter the map.
                    if (!(peso > 0) || double.IsInfinity(peso)) continue;
                    if (peso > DENS_PESO_MAX_MM2_TUBO) peso = DENS_PESO_MAX_MM2_TUBO;
                    pontos.Add(new PontoDensidadeTubo { u = ob.cU / mm, v = ob.cV / mm, w = peso, id = ob.id });
                }
            }
            _d117.Pontos = pontos.ToArray();
            _d117.MontadoCom = _obstaculos.Count;
            // The skip mask is indexed by point position, so it must be dropped whenever the
            // points are rebuilt.
            _d117.Pular = null;
            _d117.PularDe = null;
            _d117.NPontos = _d117.Pontos.Length;
            _d117.Ticks += RelogioMotor.Agora() - t0;
        }

        /// <summary>Densidade em cada posicao ao longo do tubo: soma de peso / (dist² + 25), dist em mm de folha.
        /// Os pontos cujo id esta em <paramref name="ignorar"/> nao contam.</summary>
        private double[] DensidadesNaLinhaTubo(double[] pos, double uBase, double vBase, double duPipe, double dvPipe,
                                               HashSet<long> ignorar)
        {
            GarantirMapaDensidadeTubo();
            long t0 = RelogioMotor.Agora();
            double[] dens = new double[pos.Length];
            PontoDensidadeTubo[] pontos = _d117.Pontos;
            double mm = MmP(1.0);
            if (pontos.Length != 0 && mm > 1e-12)
            {
                // The cached skip mask is reused only when it was built for the same ignore set:
                // both null, or a non-null copy with equal contents. Otherwise it is rebuilt and a
                // copy of the set is stored.
                bool reaproveita = _d117.Pular != null
                    && (ignorar == null
                        ? _d117.PularDe == null
                        : _d117.PularDe != null && _d117.PularDe.SetEquals(ignorar));
                if (!reaproveita)
                {
                    bool[] pular = new bool[pontos.Length];
                    if (ignorar != null)
                        for (int p = 0; p < pontos.Length; p++) pular[p] = ignorar.Contains(pontos[p].id);
                    _d117.Pular = pular;
                    _d117.PularDe = ignorar == null ? null : new HashSet<long>(ignorar);
                }
                bool[] salta = _d117.Pular;
                for (int i = 0; i < pos.Length; i++)
                {
                    // `pos[i]` is a distance along the pipe from the base point in the direction
                    // (duPipe, dvPipe); the result is converted to sheet mm before comparing with
                    // the points.
                    double u = (uBase + duPipe * pos[i]) / mm;
                    double v = (vBase + dvPipe * pos[i]) / mm;
                    double soma = 0;
                    for (int p = 0; p < pontos.Length; p++)
                    {
                        if (salta[p]) continue;
                        double du = u - pontos[p].u;
                        double dv = v - pontos[p].v;
                        // The +25 mm² keeps a point lying exactly on the position finite (w/25).
                        // For example, weight 100 at 5 mm contributes 100/(25+25) = 2.
                        soma += pontos[p].w / (du * du + dv * dv + 25.0);
                    }
                    dens[i] = soma;
                }
            }
            _d117.Avaliacoes += pos.Length;
            _d117.Ticks += RelogioMotor.Agora() - t0;
            return dens;
        }

        /// <summary>Posicoes ao longo do tubo, de -maxAlong a +maxAlong em passos de <paramref name="passo"/>
        /// (com as pontas exactas quando nao caem num passo). Comeca pela de menor densidade (empate: a mais
        /// perto do meio) e segue para fora, alternando os lados, o de menor densidade primeiro.</summary>
        private List<double> SequenciaAoLongoTubo(double uBase, double vBase, double duPipe, double dvPipe,
                                                  double maxAlong, double passo, HashSet<long> ignorar)
        {
            var seq = new List<double>();
            // A non-positive or NaN step yields no positions, while a negative or NaN `maxAlong`
            // collapses to 0, leaving the single position 0.
            if (!(passo > 1e-9)) return seq;
            if (!(maxAlong > 0)) maxAlong = 0;
            // Example: maxAlong 10 and step 3 give nPassos 3 with 1 left over, so the ends are
            // added: -10, -9, -6, -3, 0, 3, 6, 9, 10. The 1e-9 keeps 9/3 from flooring to 2.
            int nPassos = (int)Math.Floor(maxAlong / passo + 1e-9);
            bool comPontas = maxAlong - nPassos * passo > 1e-9;
            int total = 2 * nPassos + 1 + (comPontas ? 2 : 0);
            double[] pos = new double[total];
            int k = 0;
            if (comPontas) pos[k++] = -maxAlong;
            for (int j = -nPassos; j <= nPassos; j++) pos[k++] = j * passo;
            if (comPontas) pos[k++] = maxAlong;

            double[] dens = DensidadesNaLinhaTubo(pos, uBase, vBase, duPipe, dvPipe, ignorar);
            // The layout is symmetric, so the middle index always holds position 0; in the example
            // above that is index 4 of 9.
            int meio = (total - 1) / 2;
            int inicio = meio;
            // Scans outward with strict comparisons, so ties keep the candidate nearest the
            // middle. At equal distance the upper side is tested first, and the lower side wins
            // only if it is strictly lower still.
            for (int d = 1; d <= meio; d++)
            {
                if (dens[meio + d] < dens[inicio]) inicio = meio + d;
                if (dens[meio - d] < dens[inicio]) inicio = meio - d;
            }

            seq.Capacity = total;
            seq.Add(pos[inicio]);
            // Grows in rings around `inicio`: at each distance both neighbours are added, the
            // lower density first (ties put the upper one first), and once one side runs out the
            // other continues alone. Each position appears exactly once.
            for (int d = 1; ; d++)
            {
                int acima = inicio + d;
                int abaixo = inicio - d;
                bool temAcima = acima < total;
                bool temAbaixo = abaixo >= 0;
                if (!temAcima && !temAbaixo) break;
                if (temAcima && temAbaixo)
                {
                    if (dens[abaixo] < dens[acima])
                    {
                        seq.Add(pos[abaixo]);
                        seq.Add(pos[acima]);
                    }
                    else
                    {
                        seq.Add(pos[acima]);
                        seq.Add(pos[abaixo]);
                    }
                }
                else
                {
                    seq.Add(temAcima ? pos[acima] : pos[abaixo]);
                }
            }
            _d117.Sequencias++;
            if (inicio != meio) _d117.InicioForaDoMeio++;
            return seq;
        }

        private string ResumoD117Tubo()
        {
            // The accumulated ticks are converted to milliseconds using the Stopwatch frequency.
            double ms = _d117.Ticks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            var MO = System.Globalization.CultureInfo.InvariantCulture;
            // The 0.1 mm tie tolerance and the fit factor 1.0 are printed as fixed values, not
            // read from configuration.
            return string.Format(MO,
                "  [TUBO-D117] ordem = a da LISTA (D-123/D-142): {0} tubo(s), ate {3} variante(s) num tubo; pelo comprimento MEDIDO (a D-117) seria outra em {1} (empate <= {2} mm) | so a posicao ESCOLHIDA (tubo_fallback_alturas={4}) | cabe = entre as pontas (fator {5}) | curto demais para TODAS as variantes: {6} tubo(s) SEM tag (nem com linha de chamada) | densidade (metodo dos pontos do 05.1.16): {7} ponto(s), {8} sequencia(s), comecou FORA do meio em {9}, {10} avaliacao(oes), {11:0.0} ms",
                _d117.Tubos, _d117.OrdemTrocada, 0.1, _d117.MaiorN,
                TUBO_FALLBACK_ALTURAS ? "true - ESCAPE: as reservas de altura LIGADAS" : "false",
                1.0, _tuboNaoCoube,
                _d117.NPontos, _d117.Sequencias, _d117.InicioForaDoMeio, _d117.Avaliacoes, ms);
        }

        private void CarregarCfgCabecaCreateTubo()
        {
            // Both flags default to true when the configuration does not set them.
            REATRIBUIR_CABECA_TUBO = LerBoolCfgTubo("tubo_reatribuir_cabeca", true);
            CONFERIR_CABECA_TUBO = LerBoolCfgTubo("tubo_reatribuir_cabeca_confere", true);
            // Each load starts a new telemetry object, so head counters cover only the run that
            // follows.
            _cabecaCreateTubo = new TelemetriaCabecaCreateTubo();
            _caixaVistaNoModeloTubo = true;
            CarregarCfgColadaClassicaTubo();
        }

        /// <summary>05.5.1 (D-143): depois do Create, le onde cada cabeca ficou e reatribui-a ao lugar pedido.
        /// A escrita vai em ate duas passadas; com conferencia ligada, cada tag e conferida (cabeca, orientacao
        /// e leader, caixa ao longo do tubo) e as que quebraram fazem RollBack da passada e ficam onde o Create as pos.</summary>
        private void CabecasAposCreateTubo(IList<CabecaCreateTubo> lote, Func<int, double[]> lerCabeca,
                                           Func<int, string> lerRetrato, Func<int, double[]> lerCaixa,
                                           Func<IList<int>, bool> aplicar, Action<bool> fechar)
        {
            TelemetriaCabecaCreateTubo tel = _cabecaCreateTubo;
            // An empty or null batch returns before any counter is touched.
            if (lote == null || lote.Count == 0) return;
            // `k` converts model-unit differences into sheet mm, and every distance below is
            // multiplied by it before being compared with the mm tolerances.
            double k = FatorMmDeFolhaTubo();
            double tol = CORR_CONFIRMA_MM_TUBO;

            var aReatribuir = new List<int>();
            for (int j = 0; j < lote.Count; j++)
            {
                CabecaCreateTubo cab = lote[j];
                tel.ComLeader++;
                int idx = j;
                cab.Criado = LerCabecaSeguroTubo(() => lerCabeca(idx));
                if (cab.Criado == null)
                {
                    tel.SemLeitura++;
                    cab.Estado = "cabeca NAO lida depois do Create";
                    continue;
                }
                // The error is split against the unit pipe axis. With axis (1, 0), error (3, 4)
                // and k = 1: distance 5, along 3, perpendicular 4.
                EixoUnitarioTubo(cab, out double du, out double dv);
                double eu = cab.Criado[0] - cab.UPed;
                double ev = cab.Criado[1] - cab.VPed;
                double dist = Math.Sqrt(eu * eu + ev * ev) * k;
                tel.NCriado++;
                tel.CriadoSoma += dist;
                if (dist > tel.CriadoMax) tel.CriadoMax = dist;
                double aoLongo = Math.Abs(eu * du + ev * dv) * k;
                double afast = Math.Abs(-eu * dv + ev * du) * k;
                if (aoLongo > tel.CriadoAoLongoMax) tel.CriadoAoLongoMax = aoLongo;
                if (afast > tel.CriadoAfastMax) tel.CriadoAfastMax = afast;
                if (dist > tol) tel.ForaAposCreate++;

                // With reassignment disabled the head is still measured, so the post-Create
                // statistics are complete.
                if (!REATRIBUIR_CABECA_TUBO)
                {
                    tel.NaoReatribuidas++;
                    cab.Estado = "NAO reatribuida (cfg tubo_reatribuir_cabeca=false): fica onde o Create pos";
                    continue;
                }
                // Heads already within the in-place distance are not written, but their Create
                // reading still serves as the final position.
                if (dist <= CABECA_NO_LUGAR_MM_TUBO)
                {
                    tel.JaNoLugar++;
                    cab.Estado = "ja no lugar (fora do lote)";
                    continue;
                }
                // The snapshot string is taken before writing so that the check after writing can
                // compare it; a '?' in it is counted as a partial read.
                cab.Retrato = LerRetratoSeguroTubo(lerRetrato, j);
                if (cab.Retrato != null && cab.Retrato.IndexOf('?') >= 0) tel.RetratoParcial++;
                // A NaN box means the box is not checked after writing. The counters record why:
                // the box is not seen in the model, the pipe is diagonal, or the box could not be
                // read.
                if (!_caixaVistaNoModeloTubo)
                {
                    cab.Caixa = double.NaN;
                    tel.CaixaVistaFora++;
                }
                else
                {
                    cab.Caixa = CaixaAoLongoTubo(LerCaixaSeguroTubo(lerCaixa, j), du, dv, k);
                    if (!double.IsNaN(cab.Caixa)) tel.CaixaConferivel++;
                    else if (!EixoAlinhadoTubo(du, dv)) tel.CaixaDiagonal++;
                    else tel.CaixaSemLeitura++;
                }
                aReatribuir.Add(j);
            }
            tel.TagsNoLote += aReatribuir.Count;

            var motivos = new Dictionary<int, string>();
            List<int> pendentes = aReatribuir;
            List<int> aceites = new List<int>();
            // At most two passes. A failed or throwing `aplicar` closes with false, marks every
            // pending tag as a write failure and stops.
            for (int passada = 1; passada <= 2 && pendentes.Count > 0; passada++)
            {
                bool ok;
                try { ok = aplicar(pendentes); }
                catch { ok = false; }
                tel.Lotes++;
                if (!ok)
                {
                    try { fechar(false); } catch { }
                    foreach (int x in pendentes)
                    {
                        tel.FalhaEscrita++;
                        motivos[x] = "a reatribuicao FALHOU (escrita/Regenerate do lote): RollBack, fica onde o Create pos";
                    }
                    break;
                }
                // Without checking, the pass is committed and every pending tag is accepted.
                if (!CONFERIR_CABECA_TUBO)
                {
                    try { fechar(true); } catch { }
                    tel.NaoConferidas += pendentes.Count;
                    aceites = pendentes;
                    break;
                }
                var quebradas = new List<int>();
                foreach (int y in pendentes)
                {
                    string motivo = PosCondicaoCabecaTubo(lote[y], y, k, tol, lerCabeca, lerRetrato, lerCaixa);
                    if (motivo != null)
                    {
                        motivos[y] = motivo;
                        quebradas.Add(y);
                    }
                }
                if (quebradas.Count == 0)
                {
                    try { fechar(true); } catch { }
                    aceites = pendentes;
                    break;
                }
                // Any broken tag rolls back the whole pass, good tags included; the good ones are
                // written again in the second pass.
                try { fechar(false); } catch { }
                tel.RollBacks++;
                var seguintes = new List<int>();
                foreach (int z in pendentes)
                    if (!motivos.ContainsKey(z)) seguintes.Add(z);
                // In the second pass a new break also undoes the good tags. For example, with
                // {1,2,3} pending, 2 breaks first, then 3 breaks in pass 2, so 1 is recorded as
                // returning with the others.
                if (passada == 2)
                {
                    foreach (int z in seguintes)
                    {
                        tel.VoltouCarona++;
                        motivos[z] = "voltou ao Create no RollBack da 2a passada (outra tag do lote quebrou de novo)";
                    }
                    seguintes = new List<int>();
                }
                pendentes = seguintes;
            }

            // `aceites` is set only by a committed pass; if the loop ends on a rollback, no tag is
            // marked as reassigned.
            foreach (int a in aceites)
            {
                tel.Reatribuidas++;
                lote[a].Estado = CONFERIR_CABECA_TUBO
                    ? "REATRIBUIDA (conferida: cabeca, orientacao, leader" + (double.IsNaN(lote[a].Caixa) ? "; caixa NAO conferida)" : ", caixa ao longo)")
                    : "REATRIBUIDA (NAO conferida: cfg tubo_reatribuir_cabeca_confere=false)";
            }
            // Motives override the accepted state. Check failures start with "VOLTOU" and
            // ride-alongs with "voltou", so both count as returned, while write failures do not.
            foreach (KeyValuePair<int, string> kv in motivos)
            {
                lote[kv.Key].Estado = kv.Value;
                if (kv.Value.StartsWith("VOLTOU", StringComparison.Ordinal) || kv.Value.StartsWith("voltou", StringComparison.Ordinal))
                    tel.Voltaram++;
            }

            // Only tags that went through a write are read again; the others reuse their Create
            // reading, so no extra read is needed.
            var tocadas = new HashSet<int>(aReatribuir);
            for (int j = 0; j < lote.Count; j++)
            {
                CabecaCreateTubo cab = lote[j];
                if (cab.Criado != null)
                {
                    int idx = j;
                    cab.Fim = tocadas.Contains(j) ? LerCabecaSeguroTubo(() => lerCabeca(idx)) : cab.Criado;
                    if (cab.Fim == null)
                    {
                        tel.SemLeitura++;
                    }
                    else
                    {
                        double fu = cab.Fim[0] - cab.UPed;
                        double fv = cab.Fim[1] - cab.VPed;
                        double dist = Math.Sqrt(fu * fu + fv * fv) * k;
                        tel.NFinal++;
                        tel.FinalSoma += dist;
                        if (dist > tel.FinalMax) tel.FinalMax = dist;
                        // The 1e-9 slack keeps a head sitting exactly at the tolerance from
                        // counting as off-plan.
                        if (dist <= tol + 1e-9) tel.NoPlanoFinal++;
                        else tel.ForaFinal++;
                    }
                }
                // Called for every tag, including those whose head could not be read.
                LinhaCabecaCreateTubo(cab, k);
            }
        }

        /// <summary>Confere uma tag depois da escrita: devolve null se ficou bem, ou o motivo por que volta ao Create.</summary>
        private string PosCondicaoCabecaTubo(CabecaCreateTubo c, int i, double k, double tol,
                                             Func<int, double[]> lerCabeca, Func<int, string> lerRetrato,
                                             Func<int, double[]> lerCaixa)
        {
            TelemetriaCabecaCreateTubo tel = _cabecaCreateTubo;
            var MO = System.Globalization.CultureInfo.InvariantCulture;
            double[] cabeca = LerCabecaSeguroTubo(() => lerCabeca(i));
            // An unread head gives NaN, and the null test catches it before the comparison,
            // because `NaN > tol` alone would be false.
            double dist = cabeca == null
                ? double.NaN
                : Math.Sqrt((cabeca[0] - c.UPed) * (cabeca[0] - c.UPed) + (cabeca[1] - c.VPed) * (cabeca[1] - c.VPed)) * k;
            if (cabeca == null || dist > tol + 1e-9)
            {
                tel.VoltouCabeca++;
                if (cabeca == null) return "VOLTOU ao Create (RollBack): a cabeca NAO lida depois do set";
                return string.Format(MO, "VOLTOU ao Create (RollBack): a cabeca ficou a {0:0.00} mm da pedida depois do set (> {1:0.##})", dist, tol);
            }
            string retrato = LerRetratoSeguroTubo(lerRetrato, i);
            // The snapshot must match exactly by ordinal comparison, and a missing reading on
            // either side also fails, so a tag whose pre-write snapshot was unreadable always
            // returns.
            if (c.Retrato == null || retrato == null || !string.Equals(c.Retrato, retrato, StringComparison.Ordinal))
            {
                tel.VoltouRetrato++;
                return string.Format(MO, "VOLTOU ao Create (RollBack): orientacao/leader mudou no set: '{0}' -> '{1}'",
                                     c.Retrato ?? "(sem leitura)", retrato ?? "(sem leitura)");
            }
            // The box is checked only when a baseline was read. It may shrink by up to 1 mm: with
            // a baseline of 20.0, 19.2 passes and 18.9 returns the tag.
            if (!double.IsNaN(c.Caixa))
            {
                EixoUnitarioTubo(c, out double du, out double dv);
                double caixa = CaixaAoLongoTubo(LerCaixaSeguroTubo(lerCaixa, i), du, dv, k);
                if (double.IsNaN(caixa) || caixa < c.Caixa - 1.0)
                {
                    tel.VoltouCaixa++;
                    if (double.IsNaN(caixa)) return "VOLTOU ao Create (RollBack): a caixa NAO lida depois do set";
                    return string.Format(MO, "VOLTOU ao Create (RollBack): a caixa ao longo do tubo encolheu {0:0.00} -> {1:0.00} mm (a tag deitou?)", c.Caixa, caixa);
                }
            }
            return null;
        }

        private static void EixoUnitarioTubo(CabecaCreateTubo c, out double du, out double dv)
        {
            // A zero-length direction falls back to the +U axis, so later projections still have a
            // unit vector.
            double norma = Math.Sqrt(c.DuDir * c.DuDir + c.DvDir * c.DvDir);
            du = norma > 1e-12 ? c.DuDir / norma : 1.0;
            dv = norma > 1e-12 ? c.DvDir / norma : 0.0;
        }

        private static bool EixoAlinhadoTubo(double du, double dv)
        {
            // The axis counts as aligned when either component's magnitude is at least 0.99985.
            return Math.Abs(du) >= 0.99985 || Math.Abs(dv) >= 0.99985;
        }

        /// <summary>Largura da caixa [minU, minV, maxU, maxV] ao longo do tubo, em mm; NaN sem leitura ou com tubo na diagonal.</summary>
        private static double CaixaAoLongoTubo(double[] r, double du, double dv, double k)
        {
            if (r == null || r.Length < 4 || !EixoAlinhadoTubo(du, dv)) return double.NaN;
            // The box is [minU, minV, maxU, maxV]; the U extent is used when the axis runs mostly
            // along U, otherwise the V extent. A negative or NaN extent becomes NaN.
            double largura = Math.Abs(du) >= Math.Abs(dv) ? r[2] - r[0] : r[3] - r[1];
            if (!(largura >= 0)) return double.NaN;
            return largura * k;
        }

        private static double[] LerCabecaSeguroTubo(Func<double[]> ler)
        {
            try
            {
                // A reading with fewer than two coordinates is treated as no reading, as is any
                // exception from the reader.
                double[] p = ler != null ? ler() : null;
                return p != null && p.Length >= 2 ? p : null;
            }
            catch { return null; }
        }

        private static string LerRetratoSeguroTubo(Func<int, string> ler, int i)
        {
            try { return ler != null ? ler(i) : null; }
            catch { return null; }
        }

        private static double[] LerCaixaSeguroTubo(Func<int, double[]> ler, int i)
        {
            try { return ler != null ? ler(i) : null; }
            catch { return null; }
        }
    }
}
