/*
 * Accumulates per-run counters about where tag leaders leave the real text box and turns them into
 * three log lines. RegistrarMedida records a measure from MedidorCaixaTexto, and DecidirCabeca may
 * replace the head using the box offset. Deviations, the orthogonal-network check and its
 * corrections, and final angles are then tallied against the box centre, which is taken as head
 * plus OffU/OffV. Lengths arrive in feet and are logged as sheet millimetres through Escala. Reset
 * zeroes counters and lists but keeps the settings.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    internal sealed class TelemetriaSaidaReal
    {
        /// <summary>
        /// Sheet-millimetre threshold for CabecaCompensadaUv, converted to feet with FtDeMm at each
        /// call.
        /// </summary>
        internal const double EPS_MM = 0.002;

        /// <summary>
        /// Tolerance, in sheet mm, for calling a leader straight in EhReta and for the network
        /// classification helpers.
        /// </summary>
        internal const double RETA_TOL_MM = 0.01;

        /// <summary>
        /// Minimum separation, in sheet mm, passed to the network helpers; ResumoRede prints it as
        /// the short second-leg threshold.
        /// </summary>
        internal const double SEP_MIN_MM = 0.8;

        public readonly string Motor;
        public readonly string TagSaida;
        public readonly string PrefixoCfg;
        public bool RedeCorrige;

        /// <summary>
        /// Candidates seen by DecidirCabeca; with SaidaRealLigada true, Cand = SemMedida +
        /// Compensadas + SemOffset.
        /// </summary>
        public int Cand;
        public int SemMedida;
        public int Compensadas;
        public int SemOffset;
        public int MeiaEnvolvente;
        public int BbNulo;
        public int ErroMedida;
        public bool RegenerateFalhou;
        public int Acima1Antes;
        public int Acima1Depois;
        public int AcimaLimAntes;
        public int AcimaLimDepois;
        public double PiorAntes;
        public double PiorDepois;
        public double MaxOffUMm;
        public double MaxOffVMm;
        public int SemLeader;
        public int Classicas;
        public int DoMotor;
        public int RetasDoMotor;
        public int RetasViraramL;
        public int CaixaMaiorQueAvaliada;
        public double RetasViraramLPernaMaxMm;

        public int RedeMedidas;
        public int RedeFora;
        public int RedeCorrigidas;
        public int RedeResiduais;
        public int RedeRecusadas;
        public int RedeForaL;
        public int RedeForaReta;
        public int RedeDentroL;
        public int RedeRetaSobCaixa;
        public int RedeErro;
        public int RedeSemCaixa;
        public int RedeNaoLidas;
        public int RedeLCurto;
        public int RedeEstimada;

        public int AngMedidas;
        public int AngRuim1;
        public int AngRuimLim;
        public int AngNaoLidas;
        public int AngDentro;
        public int AngSemCaixa;
        public int AngApiRuim;
        public double AngMax;
        public double AngMaxApi;

        /// <summary>
        /// These settings through ModoCabeca, and RedeCorrige, keep their values across Reset;
        /// LimiarGraus is the degree threshold for every above-limit counter.
        /// </summary>
        public bool SaidaRealLigada = true;
        public double LimiarGraus = 0.5;
        public double Escala = 1.0;
        public bool ModoCabeca = true;

        /// <summary>
        /// Indexed by the mode that DesvioLeaderRealGraus returns; ResumoSaida prints slots 0 to 5
        /// as DIR, ESQ, CIMA, BAIXO, DENTRO and DIAG.
        /// </summary>
        public readonly int[] Modos = new int[6];
        /// <summary>
        /// Id lists for the log; AvaliarRede caps RedeIds at 12 entries and the other three lists
        /// at 8.
        /// </summary>
        public readonly List<string> RedeIds = new List<string>();
        public readonly List<string> RedeIdsRetaSobCaixa = new List<string>();
        public readonly List<string> RedeIdsLCurto = new List<string>();
        public readonly List<string> RedeIdsEstimada = new List<string>();
        /// <summary>
        /// Holds an (id, deviation) pair for every tag measured in MedirAngulo, with no cap;
        /// ResumoAngulo sorts it and prints the top 8.
        /// </summary>
        private readonly List<KeyValuePair<long, double>> _angPiores = new List<KeyValuePair<long, double>>();

        public TelemetriaSaidaReal(string motor, string tagSaida, string prefixoCfg)
        {
            Motor = motor;
            TagSaida = tagSaida;
            PrefixoCfg = prefixoCfg;
            Reset();
        }

        public double FtDeMm(double mmFolha)
        {
            // Sheet mm times Escala gives model mm, and dividing by 304.8 mm per foot gives feet;
            // at Escala 50, SEP_MIN_MM 0.8 becomes 40 mm, about 0.131 ft.
            return mmFolha * Escala / 304.8;
        }

        public double MmDeFt(double ft)
        {
            // The negated comparison also catches NaN, so a zero, negative or NaN scale yields 0
            // instead of dividing by it; 0.1 ft at Escala 50 gives 0.6096 mm.
            if (!(Escala > 0.0)) return 0.0;
            return ft * 304.8 / Escala;
        }

        public void Reset()
        {
            Cand = 0;
            SemMedida = 0;
            Compensadas = 0;
            SemOffset = 0;
            MeiaEnvolvente = 0;
            BbNulo = 0;
            ErroMedida = 0;
            RegenerateFalhou = false;
            Acima1Antes = 0;
            Acima1Depois = 0;
            AcimaLimAntes = 0;
            AcimaLimDepois = 0;
            PiorAntes = 0.0;
            PiorDepois = 0.0;
            MaxOffUMm = 0.0;
            MaxOffVMm = 0.0;
            SemLeader = 0;
            Classicas = 0;
            DoMotor = 0;
            RetasDoMotor = 0;
            RetasViraramL = 0;
            RetasViraramLPernaMaxMm = 0.0;
            CaixaMaiorQueAvaliada = 0;
            for (int i = 0; i < Modos.Length; i++) Modos[i] = 0;

            RedeMedidas = 0;
            RedeFora = 0;
            RedeCorrigidas = 0;
            RedeResiduais = 0;
            RedeRecusadas = 0;
            RedeForaL = 0;
            RedeForaReta = 0;
            RedeDentroL = 0;
            RedeRetaSobCaixa = 0;
            RedeErro = 0;
            RedeSemCaixa = 0;
            RedeNaoLidas = 0;
            RedeLCurto = 0;
            RedeIds.Clear();
            RedeIdsRetaSobCaixa.Clear();
            RedeIdsLCurto.Clear();
            RedeEstimada = 0;
            RedeIdsEstimada.Clear();

            AngMedidas = 0;
            AngRuim1 = 0;
            AngRuimLim = 0;
            AngNaoLidas = 0;
            AngDentro = 0;
            AngSemCaixa = 0;
            AngApiRuim = 0;
            AngMax = 0.0;
            AngMaxApi = 0.0;
            _angPiores.Clear();
        }

        public void RegistrarMedida(CaixaTextoTag cx, int falha)
        {
            // A failure is counted once by type; MeiaEnvolvente counts only good measures whose
            // half-size came from the corner envelope.
            if (falha == MedidorCaixaTexto.FALHA_BB_NULO) BbNulo++;
            else if (falha == MedidorCaixaTexto.FALHA_ERRO) ErroMedida++;
            if (cx.Ok && !cx.MeiaExata) MeiaEnvolvente++;
        }

        public bool DecidirCabeca(double uTag, double vTag, CaixaTextoTag cx, out double uH, out double vH)
        {
            // uH/vH start as the engine head, so a false return leaves the head where it was.
            uH = uTag;
            vH = vTag;
            Cand++;
            if (!cx.Ok)
            {
                SemMedida++;
                return false;
            }
            // Largest offsets are tracked even when compensation is switched off, so the log still
            // shows how far the box sits from the head.
            double offUMm = MmDeFt(Math.Abs(cx.OffU));
            double offVMm = MmDeFt(Math.Abs(cx.OffV));
            if (offUMm > MaxOffUMm) MaxOffUMm = offUMm;
            if (offVMm > MaxOffVMm) MaxOffVMm = offVMm;
            // When switched off, neither Compensadas nor SemOffset changes.
            if (!SaidaRealLigada) return false;

            // The threshold passed is EPS_MM in feet; the helper's bool decides between
            // Compensadas and SemOffset, and ResumoSaida prints the latter as below EPS_MM.
            bool compensou = SaidaRealComum.CabecaCompensadaUv(uTag, vTag, cx.OffU, cx.OffV, FtDeMm(EPS_MM), out uH, out vH);
            if (compensou) Compensadas++;
            else SemOffset++;
            return compensou;
        }

        public void CompararComAvaliada(CaixaTextoTag cx, double meiaUAvaliada, double meiaVAvaliada)
        {
            // Only exact boxes are compared; a box counts as larger when either half exceeds the
            // evaluated one by more than 0.05 sheet mm.
            if (!cx.Ok || !cx.MeiaExata) return;
            double folga = FtDeMm(0.05);
            if (cx.MeiaU > meiaUAvaliada + folga || cx.MeiaV > meiaVAvaliada + folga)
                CaixaMaiorQueAvaliada++;
        }

        public void RegistrarDesvio(CaixaTextoTag cx, double uTag, double vTag, double uH, double vH,
                                    double euA, double evA, double tuA, double tvA,
                                    double euD, double evD, double tuD, double tvD, bool doMotor)
        {
            // Origin is counted before the box check, so tags without a measure still show up as
            // engine or classic; the straight test uses the after elbow and end against the tag
            // point.
            if (doMotor) DoMotor++;
            else Classicas++;
            if (doMotor && EhReta(uTag, vTag, euD, evD, tuD, tvD)) RetasDoMotor++;
            if (!cx.Ok) return;

            // Both deviations are taken at the box centre (head plus offset), once for the engine
            // head and once for the drawn head; only the after mode feeds Modos, and modes outside
            // 0 to 5 are dropped.
            double antes = SaidaRealComum.DesvioLeaderRealGraus(uTag + cx.OffU, vTag + cx.OffV, cx.MeiaU, cx.MeiaV,
                                                                euA, evA, tuA, tvA, out int _, out double _, out double _);
            double depois = SaidaRealComum.DesvioLeaderRealGraus(uH + cx.OffU, vH + cx.OffV, cx.MeiaU, cx.MeiaV,
                                                                 euD, evD, tuD, tvD, out int modoDepois, out double _, out double _);
            if (antes > PiorAntes) PiorAntes = antes;
            if (depois > PiorDepois) PiorDepois = depois;
            if (antes >= 1.0) Acima1Antes++;
            if (depois >= 1.0) Acima1Depois++;
            if (antes >= LimiarGraus) AcimaLimAntes++;
            if (depois >= LimiarGraus) AcimaLimDepois++;
            if (modoDepois >= 0 && modoDepois < Modos.Length) Modos[modoDepois]++;
        }

        public int AvaliarRede(long id, CaixaTextoTag cx, double hu, double hv, double eu, double ev, double tu, double tv,
                               out double nu, out double nv)
        {
            // nu/nv start at the current elbow and are then overwritten by RedeOrtogonalUv, so
            // they hold the helper's values even when this method returns 0 below.
            nu = eu;
            nv = ev;
            if (!cx.Ok)
            {
                RedeSemCaixa++;
                return 0;
            }
            // Box centre in the plane is head plus measured offset; the tolerances convert to feet
            // at the current Escala.
            double uCaixa = hu + cx.OffU;
            double vCaixa = hv + cx.OffV;
            double tolReta = FtDeMm(RETA_TOL_MM);
            double sepMin = FtDeMm(SEP_MIN_MM);
            int resultado = SaidaRealComum.RedeOrtogonalUv(uCaixa, vCaixa, cx.MeiaU, cx.MeiaV, eu, ev, tu, tv, LimiarGraus,
                                                           tolReta, sepMin,
                                                           SaidaRealComum.RedeCorrigeNestaCaixa(RedeCorrige, cx.MeiaExata),
                                                           out int classe, out double desvio, out nu, out nv);
            RedeMedidas++;

            // Short second legs are counted only on exact boxes and do not change the returned
            // result.
            if (cx.MeiaExata && SaidaRealComum.LDePernaCurta(uCaixa, vCaixa, cx.MeiaU, cx.MeiaV, eu, ev, tu, tv,
                                                             tolReta, sepMin, out double perna))
            {
                RedeLCurto++;
                if (RedeIdsLCurto.Count < 8)
                    RedeIdsLCurto.Add(string.Format("{0}={1:F2}mm", id, MmDeFt(perna)));
            }

            // Class 0 is inside the criterion: it is counted as measured and the helper's result
            // is returned unchanged.
            if (classe == 0) return resultado;

            // This test comes before the class checks, so a tag in the estimated bucket never
            // reaches RedeFora or the collinear count, and 0 is returned.
            if (SaidaRealComum.RedeBaldeEstimada(cx.MeiaExata))
            {
                RedeEstimada++;
                if (RedeIdsEstimada.Count < 8)
                    RedeIdsEstimada.Add(string.Format("{0}={1:F1}grau({2})", id, desvio, SaidaRealComum.NomeClasseRede(classe)));
                return 0;
            }

            // Class 4, which ResumoRede labels a straight leader collinear with the elbow under
            // the box, is only logged, and 0 is returned.
            if (classe == 4)
            {
                RedeRetaSobCaixa++;
                if (RedeIdsRetaSobCaixa.Count < 8)
                    RedeIdsRetaSobCaixa.Add(id.ToString());
                return 0;
            }

            RedeFora++;
            // Class 1 counts as an L outside, 2 as a straight leader outside, and any other
            // nonzero class as an L with its elbow inside; a result of 2 is also counted as
            // refused.
            if (classe == 1) RedeForaL++;
            else if (classe == 2) RedeForaReta++;
            else RedeDentroL++;
            if (RedeIds.Count < 12)
                RedeIds.Add(string.Format("{0}={1:F1}grau({2})", id, desvio, SaidaRealComum.NomeClasseRede(classe)));
            if (resultado == 2) RedeRecusadas++;
            return resultado;
        }

        public void RegistrarCorrecao(CaixaTextoTag cx, double hu, double hv, double nu, double nv, double tu, double tv)
        {
            double uCaixa = hu + cx.OffU;
            double vCaixa = hv + cx.OffV;
            // Reclassifies with the new elbow (nu, nv) at the box centre: 0 counts as corrected,
            // anything else as residual.
            if (SaidaRealComum.ClassificarLeaderReal(uCaixa, vCaixa, cx.MeiaU, cx.MeiaV, nu, nv, tu, tv, LimiarGraus,
                                                     FtDeMm(RETA_TOL_MM), out double _) == 0)
            {
                RedeCorrigidas++;
                return;
            }
            RedeResiduais++;
        }

        public int RedeAlterou
        {
            // Every tag the network changed, corrected or not; EstadoDaRedeParaAnguloTag uses it
            // to tell whether angles were measured after changes.
            get { return RedeCorrigidas + RedeResiduais; }
        }

        public void MedirAngulo(long id, CaixaTextoTag cx, double hu, double hv, double eu, double ev, double tu, double tv)
        {
            // The API measure is the worse of head-to-elbow and elbow-to-end orthogonality, taken
            // at the API head without the box, so it is counted even when there is no box.
            double api = Math.Max(SaidaRealComum.DesvioOrtogonalGraus(hu, hv, eu, ev),
                                  SaidaRealComum.DesvioOrtogonalGraus(eu, ev, tu, tv));
            if (api > AngMaxApi) AngMaxApi = api;
            if (api >= 1.0) AngApiRuim++;
            if (!cx.Ok)
            {
                AngSemCaixa++;
                return;
            }
            double desvio = SaidaRealComum.DesvioLeaderRealGraus(hu + cx.OffU, hv + cx.OffV, cx.MeiaU, cx.MeiaV,
                                                                 eu, ev, tu, tv, out int modo, out double _, out double _);
            AngMedidas++;
            // Mode 4 is the DENTRO slot of Modos: the elbow sits inside the box.
            if (modo == 4) AngDentro++;
            if (desvio > AngMax) AngMax = desvio;
            if (desvio >= 1.0) AngRuim1++;
            if (desvio >= LimiarGraus) AngRuimLim++;
            // Recorded only for tags with a box, so the worst list excludes those counted in
            // AngSemCaixa.
            _angPiores.Add(new KeyValuePair<long, double>(id, desvio));
        }

        internal bool EhReta(double uTag, double vTag, double eu, double ev, double tu, double tv)
        {
            double tol = FtDeMm(RETA_TOL_MM);
            // Straight when elbow and end both lie within tol of the tag's v (horizontal run) or
            // both lie within tol of its u (vertical run); at Escala 100, tol is 1 model mm, about
            // 0.00328 ft.
            return (Math.Abs(ev - vTag) <= tol && Math.Abs(tv - vTag) <= tol)
                || (Math.Abs(eu - uTag) <= tol && Math.Abs(tu - uTag) <= tol);
        }

        public void RegistrarModoCotovelo(double uTag, double vTag, double uCot, double vCot, double uP, double vP,
                                          double uCotNovo, double vCotNovo)
        {
            // Only leaders the engine drew straight matter; one counts as turned into an L when
            // the new elbow breaks straightness and moved more than tol on U or V.
            if (!EhReta(uTag, vTag, uCot, vCot, uP, vP)) return;
            RetasDoMotor++;
            double tol = FtDeMm(RETA_TOL_MM);
            if (EhReta(uTag, vTag, uCotNovo, vCotNovo, uP, vP)) return;
            if (Math.Abs(uCotNovo - uCot) <= tol && Math.Abs(vCotNovo - vCot) <= tol) return;
            RetasViraramL++;
            // The second leg runs from the new elbow to the end point; its longest length is kept
            // in sheet mm.
            double du = uP - uCotNovo;
            double dv = vP - vCotNovo;
            double pernaMm = MmDeFt(Math.Sqrt(du * du + dv * dv));
            if (pernaMm > RetasViraramLPernaMaxMm) RetasViraramLPernaMaxMm = pernaMm;
        }

        public string SufixoModoCotovelo()
        {
            return string.Format(
                " | modo COTOVELO (24/08): {0} reta(s) do motor, {1} desenhada(s) como L (2a perna max {2:F2} mm = o offset; o modo cabeca as mantem retas) - cfg {3}_leader_saida_real_modo",
                RetasDoMotor, RetasViraramL, RetasViraramLPernaMaxMm, PrefixoCfg);
        }

        public string ResumoSaida()
        {
            // Placeholders are not in argument order ({30} is PrefixoCfg, {31} RetasDoMotor, {32}
            // CaixaMaiorQueAvaliada), so the array below is matched by position; removing an entry
            // shifts every later index, and an index beyond the array throws FormatException.
            string formato = "  [{0}] {1} | {2} | {3} tag(s): {4} com cabeca COMPENSADA, {5} sem offset (< {6:F3} mm), {7} sem medida (BB nulo {8}, erro {9}{10}) | offset max |U| {11:F3} mm, |V| {12:F3} mm de folha | meia-caixa pela envolvente (vista girada) em {13} | DESVIO pela saida real, cabeca do motor -> desenhada: pior {14:F2} -> {15:F2} grau, >= 1 grau {16} -> {17}, >= {18:F2} grau {19} -> {20} | modos DIR {21} ESQ {22} CIMA {23} BAIXO {24} DENTRO {25} DIAG {26} | rota do motor {27} (destas, {31} RETA - continuam retas), classica {28}, {29} sem leader | {32} com caixa REAL maior que a avaliada pelo motor (tamanho do TIPO, ET.05.1: o cotovelo pode cair DENTRO do texto) - cfg {30}_leader_saida_real";
            return string.Format(formato, new object[]
            {
                TagSaida,
                Motor,
                SaidaRealLigada ? "CABECA COMPENSADA (LIGADA)" : "DESLIGADA",
                Cand,
                Compensadas,
                SemOffset,
                EPS_MM,
                SemMedida,
                BbNulo,
                ErroMedida,
                RegenerateFalhou ? ", REGENERATE FALHOU" : "",
                MaxOffUMm,
                MaxOffVMm,
                MeiaEnvolvente,
                PiorAntes,
                PiorDepois,
                Acima1Antes,
                Acima1Depois,
                LimiarGraus,
                AcimaLimAntes,
                AcimaLimDepois,
                Modos[0],
                Modos[1],
                Modos[2],
                Modos[3],
                Modos[4],
                Modos[5],
                DoMotor,
                Classicas,
                SemLeader,
                PrefixoCfg,
                RetasDoMotor,
                CaixaMaiorQueAvaliada
            });
        }

        public string ResumoRede()
        {
            // The same positional rule applies: {21} is PrefixoCfg, {22} RedeEstimada and {23} its
            // ids; empty id lists print nenhum or nenhuma.
            string formato = "  [REDE-ORTOGONAL] {0} | {1} | {2} tag(s) medida(s) pela saida real: {3} FORA do criterio ANTES da rede - esperado 0; > 0 = FALHA do algoritmo principal, investigar (L com perna >= {4:F2} grau {5}, RETA saindo torta da caixa {6} [o conserto e a cabeca; a rede nunca toca reta], L com cotovelo dentro da caixa {7}) | ids: {8} | reta colinear com o cotovelo SOB a caixa de texto (0 grau, NAO e falha, nunca tocada) {9}: {10} | L de 2a perna < {11:F1} mm (cotovelo sobre a ponta; decisao pendente, so contado) {12}: {13} | correcao: alteradas {14} (corrigidas {15}, residuais {16}), RECUSADAS {17}, erro {18} | sem caixa {19}, nao lidas {20} | caixa ESTIMADA (vista girada: meia-caixa = teto projetado; classe nao e veredito, nunca corrigida) {22}: {23} - cfg {21}_leader_rede_ortogonal (padrao false = so identifica)";
            return string.Format(formato, new object[]
            {
                Motor,
                RedeCorrige ? "CORRIGE L" : "SO IDENTIFICA",
                RedeMedidas,
                RedeFora,
                LimiarGraus,
                RedeForaL,
                RedeForaReta,
                RedeDentroL,
                RedeIds.Count > 0 ? string.Join(", ", RedeIds.ToArray()) : "nenhum",
                RedeRetaSobCaixa,
                RedeIdsRetaSobCaixa.Count > 0 ? string.Join(", ", RedeIdsRetaSobCaixa.ToArray()) : "nenhuma",
                SEP_MIN_MM,
                RedeLCurto,
                RedeIdsLCurto.Count > 0 ? string.Join(", ", RedeIdsLCurto.ToArray()) : "nenhum",
                RedeAlterou,
                RedeCorrigidas,
                RedeResiduais,
                RedeRecusadas,
                RedeErro,
                RedeSemCaixa,
                RedeNaoLidas,
                PrefixoCfg,
                RedeEstimada,
                RedeIdsEstimada.Count > 0 ? string.Join(", ", RedeIdsEstimada.ToArray()) : "nenhuma"
            });
        }

        public string EstadoDaRedeParaAnguloTag()
        {
            // No tag changed, so the angle figures describe the engine output, with wording that
            // depends on RedeCorrige.
            if (RedeAlterou == 0)
            {
                if (!RedeCorrige) return "rede SO IDENTIFICA (estado medido = o do motor)";
                return "rede CORRIGE L, mas nao alterou nenhuma tag (estado medido = o do motor)";
            }
            return string.Format("rede CORRIGE L: {0} cotovelo(s) refeito(s) ANTES desta medida - este numero NAO mede o motor; o do motor e o FORA do [REDE-ORTOGONAL]", RedeAlterou);
        }

        public string ResumoAngulo()
        {
            // In-place sort by deviation, largest first; the list keeps this order afterwards.
            _angPiores.Sort((x, y) => y.Value.CompareTo(x.Value));
            StringBuilder piores = new StringBuilder();
            for (int i = 0; i < _angPiores.Count && i < 8; i++)
            {
                piores.Append(i == 0 ? "" : ", ")
                      .Append(_angPiores[i].Key)
                      .Append('=')
                      .Append(_angPiores[i].Value.ToString("F2"))
                      .Append("graus");
            }
            string formato = "  [ANGULO-TAG] {0} | {1} tag(s) medida(s) pela SAIDA REAL da caixa de texto: {2} com desvio >= 1 grau, {3} >= {4:F2} grau (esperado 0), pior {5:F2} grau(s), {6} com cotovelo DENTRO da caixa, {7} sem caixa medida, {8} nao lida(s). Piores: {9} | controle, regua ANTIGA pela cabeca da API (cega a saida real; sobe com a compensacao): {10} >= 1 grau, pior {11:F2} | {12}";
            return string.Format(formato, new object[]
            {
                Motor,
                AngMedidas,
                AngRuim1,
                AngRuimLim,
                LimiarGraus,
                AngMax,
                AngDentro,
                AngSemCaixa,
                AngNaoLidas,
                piores.ToString(),
                AngApiRuim,
                AngMaxApi,
                EstadoDaRedeParaAnguloTag()
            });
        }
    }
}
#pragma warning restore CS0108, CS1591
