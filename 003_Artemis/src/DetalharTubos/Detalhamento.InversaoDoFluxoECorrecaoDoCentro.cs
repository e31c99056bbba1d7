/*
 * Handles three jobs for pipe tagging: diagnostic log lines for tag measurement and for tags
 * placed without a leader, a per-pipe decision on whether to invert flow direction, and an
 * iterative correction that moves a tag until its centre reaches a target. The flow decision loads
 * a filter list once and caches the result per element id in the _invFluxo fields.
 * CarregarInversaoFluxoD313 resets those fields, and the methods call it lazily when the list is
 * still null. The tag correction is a quasi-Newton loop. Each step is planned with
 * ProximoMovimentoD343Tubo, applied with MoverTagD343Tubo, and fed back to
 * RegistrarRealizadoD343Tubo, while VoltarAoMelhorD343Tubo can finally return the tag to its best
 * position. ZerarD343Tubo resets the correction queue and its counters.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Diagnostics;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;
using Microsoft.Win32;
using Microsoft.CSharp.RuntimeBinder;

namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Writes the measurement summary built from the _med counters. Any exception is swallowed,
        /// so a logging failure never interrupts the caller.
        /// </summary>
        private void LogMedidaDeitadaTubo()
        {
            try
            {
                // Refreshes the per-type representative counters before they are read into the
                // format arguments.
                ContarRepresentantesDaMedidaTubo();
                // Lists only entries whose mode text lacks the standard lying-tag prefix, keeping
                // the first 8 in dictionary order. A null dictionary gives an empty list, which is
                // logged as "nenhuma".
                List<string> foraDoPadrao = _modoMedidaTubo == null
                    ? new List<string>()
                    : _modoMedidaTubo
                        .Where(kv => !kv.Value.StartsWith("deitada (representante deitado", StringComparison.Ordinal))
                        .Take(8)
                        .Select(kv => kv.Key + "=" + kv.Value)
                        .ToList();

                // Placeholders run from {0} to {24} and must match the 25 arguments below by
                // position. {19} receives the residual already scaled to a percentage, and {22}
                // receives the fixed 0.1 threshold.
                string formato = "  [TUBO-MEDIDA-ET05] (08/10, sessao propria) a medida da tag DEITADA por simbolo x tipo de tubo | representante por tipo: {0} tipo(s) - deitado/ponto {1}, em pe {2}, diagonal {3} (o 1o do tipo na lista, a regra de antes, TROCADO em {4}) | medidas: deitadas {5}, familia que nao gira com o tubo {6}, em pe desgiradas {7}, emprestadas de outro tipo {8}, GIRADAS sem correcao {9} (provas TagOrientation.Vertical {10}, reusadas do simbolo {14}, sem prova = como lidas {11}), na vista fora dos eixos do modelo (3D/corte girado) {13}: REAIS pela caixa do mundo {17} com o tubo + {18} horizontal(is) (residuo max {19:0.0}%), como lidas {20} (a regra de antes) | doadoras herdadas de outra passada {15} | sonda do giro em outro tubo do tipo {16} | (15/10, D-343) REAIS cujo tubo SAI do plano da vista (|d.D| > {22:0.00}: a conta supoe o retangulo no plano - NAO confiavel, so o Revit prova): {21} (|d.D| max {23:0.00}) | {24} | fora do padrao (ate 8): {12}";

                string linha = string.Format(CultureInfo.InvariantCulture, formato,
                    _medTipos,
                    _medTiposDeitado,
                    _medTiposEmPe,
                    _medTiposDiagonal,
                    _medTiposPrimeiroTrocado,
                    _medDeitadas,
                    _medNaoSegue,
                    _medEmPe,
                    _medEmprestadas,
                    _medGiradas,
                    _medProvas,
                    _medSemProva,
                    foraDoPadrao.Count == 0 ? "nenhuma" : string.Join("; ", foraDoPadrao),
                    _medVistaFora,
                    _medProvasReusadas,
                    _medDoadorHerdado,
                    _sondaOutroTubo,
                    _med3DReais,
                    _med3DReaisHorizontal,
                    _med3DResiduoMax * 100.0,
                    _med3DComoLidas,
                    _med3DForaDoPlanoD343,
                    0.1,
                    _med3DMaxDDotD343,
                    TrechoAltura3DD343());

                LogTubo(linha + string.Format(CultureInfo.InvariantCulture, " | (17/10) representante em pe (ponta sobre ponta) so no tipo sem outro tubo: {0}", _medTiposPonto));
                LogTubo(LinhaFalhasDaMedidaTubo());
            }
            catch { }
        }

        /// <summary>
        /// Reads the switch for removing leaders on classic-path tags, which defaults to true when
        /// absent. It also zeroes both counters so each run reports only its own tags.
        /// </summary>
        private void CarregarCfgColadaClassicaTubo()
        {
            CLASSICO_COLADA_SEM_LEADER_TUBO = LerBoolCfgTubo("tubo_classico_colada_sem_leader", true);
            _classicoSemLeader = 0;
            _classicoSemLeaderDeslizou = 0;
        }

        /// <summary>
        /// When the switch is on, stops forcing a leader on the plan and counts it. Tags that had a
        /// leader before are also counted as slid. Null plans and exceptions are ignored.
        /// </summary>
        private void MarcarColadaClassicaTubo(Plano p)
        {
            try
            {
                if (p == null || !CLASSICO_COLADA_SEM_LEADER_TUBO)
                    return;

                // The leader state has to be read before ForcarLeader is cleared, or the slid
                // count would lose it.
                bool tinhaLeader = TemLeader(p);
                p.ForcarLeader = false;
                _classicoSemLeader++;
                if (tinhaLeader)
                    _classicoSemLeaderDeslizou++;
            }
            catch { }
        }

        /// <summary>
        /// The 2.0 mm figure is only printed in the text; nothing here compares against it.
        /// </summary>
        private string TrechoColadaClassicaTubo()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "caminho classico (corte/3D): {0} tag(s) colada(s) SEM linha de chamada (cfg tubo_classico_colada_sem_leader={1}), {2} delas deslizaram > {3:0.#} mm ao longo (a regra de antes poria linha de chamada)",
                _classicoSemLeader,
                CLASSICO_COLADA_SEM_LEADER_TUBO ? "true" : "false",
                _classicoSemLeaderDeslizou,
                2.0);
        }

        /// <summary>
        /// Loads the inversion filter list, falling back to the factory list if loading throws. It
        /// then clears the per-id cache, the set of inverted pipes, both tallies and the timing, so
        /// every evaluation after this starts fresh.
        /// </summary>
        private void CarregarInversaoFluxoD313()
        {
            try
            {
                _invFluxoLista = InversaoFluxoTubo.Carregar();
            }
            catch
            {
                _invFluxoLista = InversaoFluxoTubo.Fabrica();
            }
            _invFluxoCasa = new Dictionary<long, bool>();
            _invFluxoTubos = new HashSet<long>();
            // Uses ordinal sorted dictionaries so the summary lists keys in a stable order.
            _invFluxoPorDesfecho = new SortedDictionary<string, int>(StringComparer.Ordinal);
            _invFluxoPorCondicao = new SortedDictionary<string, int>(StringComparer.Ordinal);
            _invFluxoAvaliados = 0;
            _invFluxoTicks = 0L;
        }

        /// <summary>
        /// Returns false for a null pipe. Otherwise it exposes a water-connector check for this
        /// pipe only while the cached evaluation runs.
        /// </summary>
        private bool TuboInverteFluxoD313(Element pipe)
        {
            if (pipe == null)
                return false;

            _invFluxoEhAgua = () => TuboTemConectorDeAgua(pipe);
            try
            {
                return CasaInversaoPorIdD313(ElementIdCompat.ValorId(pipe.Id), () => MontarContextoDoTubo(pipe), out FiltroIgnorar _);
            }
            finally
            {
                // Clearing the delegate in finally keeps a later id-based evaluation from testing
                // the previous pipe's connectors.
                _invFluxoEhAgua = null;
            }
        }

        /// <summary>
        /// Returns whether any active filter matches the element with this id, building the
        /// connection context only on a cache miss. On a cache hit, qual stays null even when the
        /// result is true.
        /// </summary>
        private bool CasaInversaoPorIdD313(long id, Func<ContextoConexao> montar, out FiltroIgnorar qual)
        {
            qual = null;
            if (_invFluxoLista == null)
                CarregarInversaoFluxoD313();

            // With no active filters it returns false without caching, so enabling filters later
            // still takes effect.
            if (InversaoFluxoTubo.Ativas(_invFluxoLista) == 0)
                return false;

            if (_invFluxoCasa.TryGetValue(id, out bool casa))
                return casa;

            RelogioMotor relogio = RelogioMotor.StartNew();
            ContextoConexao contexto = null;
            try
            {
                // A context builder that throws or is missing leaves a null context, which is
                // passed on to the filter match.
                contexto = montar != null ? montar() : null;
            }
            catch
            {
                contexto = null;
            }

            qual = InversaoFluxoTubo.Qual(_invFluxoLista, contexto);
            // When the first match carries the ventilation mark but the pipe has a water
            // connector, the match is redone without any ventilation-marked filter. The pipe can
            // then still match another condition or none.
            if (qual != null && qual.Marca == "d583_ventilacao" && _invFluxoEhAgua != null && _invFluxoEhAgua())
            {
                qual = InversaoFluxoTubo.Qual(_invFluxoLista.Where(f => f == null || f.Marca != "d583_ventilacao").ToList(), contexto);
            }

            casa = qual != null;
            // The result is cached for the element id, and the elapsed time and the evaluation
            // count are added only on this uncached path.
            _invFluxoCasa[id] = casa;
            _invFluxoAvaliados++;
            _invFluxoTicks += relogio.ElapsedTicks;
            if (casa)
                SomarD313(_invFluxoPorCondicao, string.IsNullOrWhiteSpace(qual.Rotulo) ? "(sem rotulo)" : qual.Rotulo.Trim());

            return casa;
        }

        /// <summary>
        /// Swaps the high and low ends when the pipe matches. Each pipe's outcome category is
        /// tallied only the first time it is inverted.
        /// </summary>
        private void InverterPontasSeCasaD313(Element pipe, int ladoD245, XYZ p0, XYZ p1, ref XYZ pHigh, ref XYZ pLow)
        {
            if (!TuboInverteFluxoD313(pipe))
                return;

            InversaoFluxoTubo.TrocarSeInverte(true, ref pHigh, ref pLow);
            long id = ElementIdCompat.ValorId(pipe.Id);
            if (_invFluxoTubos.Add(id))
            {
                string desfecho = null;
                if (_fluxoDesfecho != null)
                    _fluxoDesfecho.TryGetValue(id, out desfecho);

                bool pelaRede = _fluxoMontante != null && _fluxoMontante.ContainsKey(id);
                // A non-negative ladoD245 counts as vertical. Any end-to-end Z difference of at
                // least 1e-9 counts as sloped.
                SomarD313(_invFluxoPorDesfecho, DesfechoDoSentidoD313(ladoD245 >= 0, Math.Abs(p1.Z - p0.Z) >= 1e-09, pelaRede, desfecho));
            }
        }

        /// <summary>
        /// Checks conditions in priority order. For example, a pipe that is both sloped and
        /// resolved by the network returns "Z", because the slope check comes before the network
        /// check.
        /// </summary>
        internal static string DesfechoDoSentidoD313(bool vertical, bool comDesnivel, bool pelaRede, string desfechoDaRede)
        {
            if (vertical)
                return "vertical";

            if (comDesnivel)
                return "Z";

            if (pelaRede)
                return "rede: " + (string.IsNullOrWhiteSpace(desfechoDaRede) ? "poda" : desfechoDaRede.Trim());

            return "p0->p1";
        }

        /// <summary>
        /// A missing key reads as 0, so the first add stores 1.
        /// </summary>
        private static void SomarD313(IDictionary<string, int> d, string k)
        {
            d.TryGetValue(k, out int atual);
            d[k] = atual + 1;
        }

        private string ResumoFluxoInvertidoD313()
        {
            if (_invFluxoLista == null)
                CarregarInversaoFluxoD313();

            // Converts the accumulated ticks to milliseconds using Stopwatch.Frequency.
            double ms = _invFluxoTicks * 1000.0 / Stopwatch.Frequency;
            return string.Format(CultureInfo.InvariantCulture,
                "  [TUBO-FLUXO-INV] lista Fluxo invertido (cfg {0}*, D-313): {1} | {2} tubo(s) avaliado(s), {3} invertido(s) | por desfecho: {4} | por condicao: {5} | {6:0.0} ms",
                "tubo_fluxo_inverter_",
                InversaoFluxoTubo.Resumo(_invFluxoLista),
                _invFluxoAvaliados,
                _invFluxoTubos.Count,
                _invFluxoPorDesfecho.Count == 0 ? "-" : string.Join(", ", _invFluxoPorDesfecho.Select(kv => kv.Key + " " + kv.Value.ToString())),
                _invFluxoPorCondicao.Count == 0 ? "-" : string.Join(", ", _invFluxoPorCondicao.Select(kv => kv.Key + " " + kv.Value.ToString())),
                ms);
        }

        /// <summary>
        /// Builds a bare instance carrying only the document and the loaded filter list, for
        /// callers that need just the flow-inversion evaluation.
        /// </summary>
        internal static Detalhamento AvaliadorDeInversaoParaSentidoDeFluxo(Document doc)
        {
            Detalhamento avaliador = new Detalhamento { _doc = doc };
            avaliador.CarregarInversaoFluxoD313();
            return avaliador;
        }

        internal bool InverteFluxoNoSentidoDeFluxo(Element pipe)
        {
            if (!TuboInverteFluxoD313(pipe))
                return false;

            // Pipes inverted through this path are tallied under one fixed category, and only once
            // per id.
            if (_invFluxoTubos.Add(ElementIdCompat.ValorId(pipe.Id)))
                SomarD313(_invFluxoPorDesfecho, "05.9 (direcao do modelo)");

            return true;
        }

        internal string ResumoParaSentidoDeFluxo()
        {
            return ResumoFluxoInvertidoD313();
        }

        /// <summary>
        /// Plans one correction move in view UV toward the target. B is the current 2x2 estimate of
        /// how the tag centre responds to a move. It returns false, with a zero move, when the
        /// state is null, the residual is not finite (marking the state done), or the residual is
        /// within tol. For example, with B equal to identity and a gap of (3, 4), the residual is 5
        /// and the move is (3, 4).
        /// </summary>
        internal static bool ProximoMovimentoD343Tubo(EstadoCorrecaoD343Tubo s, double alvoU, double alvoV, double cU, double cV, double tol, out double mu, out double mv)
        {
            mu = 0.0;
            mv = 0.0;
            if (s == null)
                return false;

            double du = alvoU - cU;
            double dv = alvoV - cV;
            double residuo = Math.Sqrt(du * du + dv * dv);
            if (double.IsNaN(residuo) || double.IsInfinity(residuo))
            {
                s.Feito = true;
                return false;
            }

            // ResIni is recorded once, on the first call, while ResFim always holds the latest
            // residual.
            if (double.IsNaN(s.ResIni))
                s.ResIni = residuo;

            s.ResFim = residuo;
            // Records the cumulative move at the best residual so far, for use by
            // VoltarAoMelhorD343Tubo.
            if (residuo < s.MelhorRes)
            {
                s.MelhorRes = residuo;
                s.MelhorSomaU = s.SomaU;
                s.MelhorSomaV = s.SomaV;
            }

            if (residuo <= tol)
            {
                s.Feito = true;
                return false;
            }

            double det = s.B00 * s.B11 - s.B01 * s.B10;
            double escala = Math.Max(1e-12, Math.Abs(s.B00) + Math.Abs(s.B01) + Math.Abs(s.B10) + Math.Abs(s.B11));
            // Resets B to identity when it is near singular. The test is |det| below 0.05 times
            // the square of half the absolute-entry sum. With identity that threshold is 0.05,
            // against a determinant of 1.
            if (Math.Abs(det) < 0.05 * escala * escala / 4.0 || double.IsNaN(det))
            {
                s.B00 = 1.0;
                s.B01 = 0.0;
                s.B10 = 0.0;
                s.B11 = 1.0;
                det = 1.0;
            }

            // Solves B·m = d by Cramer's rule.
            mu = (s.B11 * du - s.B01 * dv) / det;
            mv = (-s.B10 * du + s.B00 * dv) / det;
            double passo = Math.Sqrt(mu * mu + mv * mv);
            // Caps the step length at three times the residual so a poor B estimate cannot throw
            // the tag far away.
            if (passo > 3.0 * residuo && passo > 0.0)
            {
                mu = mu * (3.0 * residuo / passo);
                mv = mv * (3.0 * residuo / passo);
            }

            // Stores the planned move and the pre-move centre, and marks it pending for
            // RegistrarRealizadoD343Tubo.
            s.Mu = mu;
            s.Mv = mv;
            s.PreU = cU;
            s.PreV = cV;
            s.Pendente = true;
            return true;
        }

        /// <summary>
        /// Called after the move is applied, with the new centre. It is ignored unless a move is
        /// pending. The move is added to the running sums even when B is not updated.
        /// </summary>
        internal static void RegistrarRealizadoD343Tubo(EstadoCorrecaoD343Tubo s, double cU, double cV)
        {
            if (s == null || !s.Pendente)
                return;

            s.Pendente = false;
            s.Passos++;
            s.SomaU += s.Mu;
            s.SomaV += s.Mv;
            double realU = cU - s.PreU;
            double realV = cV - s.PreV;
            double norma = s.Mu * s.Mu + s.Mv * s.Mv;
            // A near-zero move or a NaN observation leaves B unchanged, because the update divides
            // by the squared move length.
            if (!(norma > 1e-24) || double.IsNaN(realU) || double.IsNaN(realV))
                return;

            // Applies a Broyden-style rank-one update so B reproduces the observed displacement.
            // For example, with B equal to identity, a move of (1, 0) and an observed shift of (2,
            // 0), B00 becomes 2.
            double erroU = realU - (s.B00 * s.Mu + s.B01 * s.Mv);
            double erroV = realV - (s.B10 * s.Mu + s.B11 * s.Mv);
            s.B00 += erroU * s.Mu / norma;
            s.B01 += erroU * s.Mv / norma;
            s.B10 += erroV * s.Mu / norma;
            s.B11 += erroV * s.Mv / norma;
        }

        /// <summary>
        /// Returns the move that takes the tag from its current cumulative offset back to the
        /// offset with the best residual. It does so only when the last residual is worse than the
        /// best by more than tol and the move is not negligible.
        /// </summary>
        internal static bool VoltarAoMelhorD343Tubo(EstadoCorrecaoD343Tubo s, double tol, out double mu, out double mv)
        {
            mu = 0.0;
            mv = 0.0;
            if (s == null || double.IsNaN(s.ResFim) || s.MelhorRes == double.MaxValue)
                return false;

            if (s.ResFim <= s.MelhorRes + tol)
                return false;

            mu = s.MelhorSomaU - s.SomaU;
            mv = s.MelhorSomaV - s.SomaV;
            return Math.Abs(mu) > 1e-12 || Math.Abs(mv) > 1e-12;
        }

        /// <summary>
        /// Majority vote on the side of the offsets, with values within ±1e-6 ignored. A tie or an
        /// empty or null list gives 0.
        /// </summary>
        internal static int SinalReferenciaTextoD343(IList<double> dNForaDoEmPe)
        {
            int positivos = 0;
            int negativos = 0;
            if (dNForaDoEmPe != null)
            {
                foreach (double d in dNForaDoEmPe)
                {
                    if (d > 1e-06)
                        positivos++;
                    else if (d < -1e-06)
                        negativos++;
                }
            }

            if (positivos > negativos)
                return 1;

            if (negativos > positivos)
                return -1;

            return 0;
        }

        /// <summary>
        /// Predicts the text side by placing the head at the origin and projecting the resulting
        /// rigid centre onto the screen perpendicular with the sign flipped. A projection within
        /// tol gives 0.
        /// </summary>
        internal static int SinalPrevistoDoTextoD343(double du, double dv, double offU, double offV, double tol)
        {
            CentroRigidoPelaCabecaTubo(0.0, 0.0, du, dv, offU, offV, out double centroU, out double centroV);
            PosicaoTagTubo.PerpDaTela(du, dv, out double perpU, out double perpV);
            double projecao = -(centroU * perpU + centroV * perpV);
            if (!(Math.Abs(projecao) > tol))
                return 0;

            return Math.Sign(projecao);
        }

        internal static bool TextoInvertidoNoEmPeD343(double du, double dN, int sinalRef, double tol)
        {
            // Only near-vertical directions, where |du| is below D343_COS_EM_PE, can be flagged.
            // Offsets within tol or a zero reference never count as inverted.
            if (Math.Abs(du) >= D343_COS_EM_PE)
                return false;

            if (!(Math.Abs(dN) > tol))
                return false;

            if (sinalRef == 0)
                return false;

            return Math.Sign(dN) != sinalRef;
        }

        /// <summary>
        /// Reflects a point across the line through (au, av) whose normal is (pu, pv), with the
        /// normal assumed to be of unit length. For example, the point (2, 3) across the U axis
        /// with normal (0, 1) becomes (2, -3).
        /// </summary>
        internal static void EspelharNoEixoD343(double u, double v, double au, double av, double pu, double pv, out double ru, out double rv)
        {
            double distancia = (u - au) * pu + (v - av) * pv;
            ru = u - 2.0 * distancia * pu;
            rv = v - 2.0 * distancia * pv;
        }

        /// <summary>
        /// Empties the tag queue and zeroes all counters and flags for a new run.
        /// </summary>
        private void ZerarD343Tubo()
        {
            _d343Fila = new List<KeyValuePair<Plano, IndependentTag>>();
            _d343Tags = _d343JaNoLugar = _d343Corrigidas = _d343SemConvergir = _d343Voltaram = _d343Passos = _d343Regens = 0;
            _d343ResIniMax = 0.0;
            _d343ResFimMax = 0.0;
            _d343Desligado = false;
            _d343Planta = false;
            _d343Invertidos = null;
            _d343MeioMedidos = _d343InvertidosN = _d343RefSemReferencia = 0;
        }

        /// <summary>
        /// Queues a plan and tag pair for later correction. Null inputs are skipped.
        /// </summary>
        private void RegistrarTagD343Tubo(Plano p, IndependentTag tag)
        {
            try
            {
                if (p == null || tag == null)
                    return;

                if (_d343Fila == null)
                    _d343Fila = new List<KeyValuePair<Plano, IndependentTag>>();

                _d343Fila.Add(new KeyValuePair<Plano, IndependentTag>(p, tag));
            }
            catch { }
        }

        /// <summary>
        /// Gives the tag centre in view UV, or NaN with false on failure.
        /// </summary>
        private bool CentroAtualD343Tubo(Plano p, IndependentTag tag, out double cU, out double cV)
        {
            cU = double.NaN;
            cV = double.NaN;
            try
            {
                // The rigid centre derived from the head is used only when the box is judged to
                // follow the head in this view.
                if (p != null && CaixaPresaACabecaValeTubo(VistaNosEixosDoModeloTubo(), p.DuDir, p.DvDir, PlanoDoMeioTubo(p)) && CentroRigidoDaTagTubo(p, tag, out cU, out cV))
                {
                    // For a plan marked inverted, the head is reflected across the pipe axis
                    // before the centre is rebuilt. This matches the mirrored moves applied in
                    // MoverTagD343Tubo.
                    if (_d343Invertidos != null && _d343Invertidos.Contains(p))
                    {
                        UvDePt(tag.TagHeadPosition, out double cabecaU, out double cabecaV);
                        PosicaoTagTubo.PerpDaTela(p.DuDir, p.DvDir, out double perpU, out double perpV);
                        EspelharNoEixoD343(cabecaU, cabecaV, p.UPipe, p.VPipe, perpU, perpV, out double espelhoU, out double espelhoV);
                        CentroRigidoPelaCabecaTubo(espelhoU, espelhoV, p.DuDir, p.DvDir, p.HeadOffU, p.HeadOffV, out cU, out cV);
                    }
                    return true;
                }

                // Fallback: the centre of the tag's bounding box in this view, adjusted by
                // CentroSemOEixoD191Tubo.
                var caixa = BbParaUv(tag.get_BoundingBox(_view));
                if (!caixa.HasValue)
                    return false;

                cU = (caixa.Value.Item1 + caixa.Value.Item3) / 2.0;
                cV = (caixa.Value.Item2 + caixa.Value.Item4) / 2.0;
                CentroSemOEixoD191Tubo(p, caixa.Value.Item1, caixa.Value.Item2, caixa.Value.Item3, caixa.Value.Item4, ref cU, ref cV, out double _);
                return !double.IsNaN(cU) && !double.IsNaN(cV);
            }
            catch
            {
                return false;
            }
        }

        private void MoverTagD343Tubo(IndependentTag tag, double mu, double mv)
        {
            MoverTagD343Tubo(null, tag, mu, mv);
        }

        private void MoverTagD343Tubo(Plano p, IndependentTag tag, double mu, double mv)
        {
            // For inverted plans the move's component along the screen perpendicular is negated.
            // That mirrors it the same way the measured centre is mirrored, so the correction loop
            // still converges.
            if (p != null && _d343Invertidos != null && _d343Invertidos.Contains(p))
            {
                PosicaoTagTubo.PerpDaTela(p.DuDir, p.DvDir, out double perpU, out double perpV);
                double projecao = mu * perpU + mv * perpV;
                mu -= 2.0 * projecao * perpU;
                mv -= 2.0 * projecao * perpV;
            }

            // Converts the UV move into a model translation along the view's right and up vectors.
            XYZ translacao = new XYZ(_right.X * mu + _up.X * mv, _right.Y * mu + _up.Y * mv, _right.Z * mu + _up.Z * mv);
            ElementTransformUtils.MoveElement(_doc, tag.Id, translacao);
        }
    }
}
