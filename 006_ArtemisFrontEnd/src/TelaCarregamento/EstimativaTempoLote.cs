using System;
using System.Collections.Generic;

namespace Artemis.FrontEnd.TelaCarregamento {

    /// <summary>
    /// Estimativa ADITIVA do tempo restante de um lote de vistas, atualizada a
    /// cada vista iniciada ou concluida.
    ///
    /// 1) Tamanho - cada vista espera o tamanho declarado para o seu tipo de
    ///    diretorio (ou o padrao quando o tipo nao esta no mapa), multiplicado
    ///    pelo ritmo do lote.
    /// 2) Ritmo - mediana das razoes (medida / tipico) das fatias ja medidas,
    ///    limitada a [FATOR_MIN ; FATOR_MAX]; 1,0 enquanto nada foi medido.
    /// 3) Realidade - ao fechar uma vista a fatia medida soma no seu tipo, e o
    ///    esperado do tipo passa a ser (3 * fator * media + soma) / (3 + n).
    ///
    /// A vista em curso entra sempre com o restante dela (decorrido ja vivido
    /// mais o que ainda falta), e a barra nunca anda para tras.
    /// </summary>
    public sealed class EstimativaTempoLote {
        // Teto da fracao antes de o lote ser concluido.
        public const double TETO_ANTES_DO_FIM = 0.99;
        // Peso da estimativa de partida no esperado dos tipos ja medidos
        // ((3 * ancora + soma) / (3 + n)).
        public const double PESO_CALIBRAGEM = 3.0;
        // Faixa do fator (mediana das razoes medida/tipico).
        public const double FATOR_MIN = 0.25;
        public const double FATOR_MAX = 8.0;
        // Limites do avanco da barra por segundo.
        public const double AVANCO_MAX_NOMINAL = 3.0;
        public const double AVANCO_MIN_POR_SEG = 0.005;
        private const double SEGUNDOS_MINIMO = 0.1;
        // Fracao real minima para confiar no ritmo da vista atual, fracao a
        // partir da qual ela recebe todo o peso, e criterios de vista parada.
        public const double F_MIN_RITMO = 0.02;
        public const double F_CONFIANCA = 0.15;
        public const double PARADO_MIN_SEG = 10;
        public const double PARADO_FRACAO_DA_VISTA = 0.25;
        public const int N_SUAVIZACAO = 7;
        public const double AVANCO_MIN_REAL_POR_SEG = 0.2;
        readonly string[] _tipos;
        readonly Dictionary<string, double> _media;
        readonly Dictionary<string, double> _tipico;
        readonly double _padrao;
        readonly DateTime _inicio;
        readonly bool[] _iniciada;
        readonly Dictionary<string, double[]> _fatiasPorTipo = new Dictionary<string, double[]>(StringComparer.Ordinal);
        readonly List<double> _razoes = new List<double>(); // razao medida/tipico de cada fatia medida
        DateTime _inicioAtual;
        bool _atualTerminada;
        bool _atualPulada;
        int _atual = -1;
        int _fatiasMedidas;
        bool _loteConcluido;
        double _fracaoMax;
        DateTime _tAnt = DateTime.MinValue;
        bool _modoReal;
        // Maior fracao real informada da vista atual e quando ela subiu.
        double _fracReal = double.NaN;
        DateTime _tFracRealSubiu;
        bool _semPrevisao;
        readonly double[] _suav = new double[N_SUAVIZACAO];
        int _nSuav;
        int _iSuav;
        bool _numeroNoLote;
        public bool Continuo;
        public EstimativaContinuo ContinuoNovo;
        public Action<string> LogEta;
        readonly List<double> _restContinuo = new List<double>();
        DateTime _ultLogEta = DateTime.MinValue;

        // Tipos de cada vista, segundos por tipo e segundos usados quando o
        // tipo nao esta no mapa; o tipico e o proprio mapa de segundos.
        public EstimativaTempoLote(IList<string> tiposPorVista, IDictionary<string, double> segundosHeuristicaPorTipo,
            double segundosHeuristicaPadrao, DateTime inicioUtc)
            : this(tiposPorVista, segundosHeuristicaPorTipo, null, segundosHeuristicaPadrao, inicioUtc) {
        }

        // mediaPorTipo: tamanho esperado de cada tipo. tipicoPorTipo:
        // referencia para as razoes do ritmo; null = usa mediaPorTipo.
        public EstimativaTempoLote(IList<string> tiposPorVista, IDictionary<string, double> mediaPorTipo,
            IDictionary<string, double> tipicoPorTipo, double segundosPadrao, DateTime inicioUtc) {
            int n = tiposPorVista != null ? tiposPorVista.Count : 0;
            _tipos = new string[n];
            // A null type becomes the empty key, which also serves as the lookup key for null
            // types later on.
            for (int i = 0; i < n; i++) _tipos[i] = tiposPorVista[i] ?? "";
            _media = _Copiar(mediaPorTipo);
            _tipico = _Copiar(tipicoPorTipo ?? mediaPorTipo);
            // The default and every map value are raised to at least SEGUNDOS_MINIMO, so the
            // divisions by the typical value never divide by zero.
            _padrao = Math.Max(SEGUNDOS_MINIMO, segundosPadrao);
            _inicio = inicioUtc;
            _iniciada = new bool[n];
        }

        static Dictionary<string, double> _Copiar(IDictionary<string, double> origem) {
            Dictionary<string, double> copia = new Dictionary<string, double>(StringComparer.Ordinal);
            if (origem == null) return copia;
            foreach (KeyValuePair<string, double> par in origem) {
                if (par.Key != null) copia[par.Key] = Math.Max(SEGUNDOS_MINIMO, par.Value);
            }
            return copia;
        }

        // ---------------- estado ----------------
        public int Total { get { return _tipos.Length; } }
        public int IndiceAtual { get { return _atual; } }
        public bool VistaAtualTerminada { get { return _atualTerminada; } }
        public bool LoteConcluido { get { return _loteConcluido; } }
        public int FatiasMedidas { get { return _fatiasMedidas; } }
        public DateTime InicioUtc { get { return _inicio; } }
        public DateTime InicioVistaAtualUtc { get { return _inicioAtual; } }

        // Fator do lote pelas fatias ja medidas (1,0 quando nao ha nenhuma).
        public double FatorDoLote { get { return _Fator(double.NaN); } }

        // Verdadeiro quando todas as vistas do lote ja foram iniciadas.
        public bool TodasIniciadas {
            get {
                for (int i = 0; i < _iniciada.Length; i++) if (!_iniciada[i]) return false;
                return true;
            }
        }

        // ---------------- registro (um evento por vista) ----------------
        // A vista anterior fecha para que sua fatia seja medida; a nova nasce
        // ja contando.
        public void IniciarVista(int indice, DateTime agoraUtc) {
            if (_loteConcluido) return;
            // The previous view is closed even when the new index is out of range. In that case
            // nothing is current afterwards.
            _FecharFatia(agoraUtc);
            if (indice < 0 || indice >= _tipos.Length) return;
            _atual = indice;
            _inicioAtual = agoraUtc;
            _atualTerminada = false;
            _atualPulada = false;
            _iniciada[indice] = true;
            _fracReal = double.NaN;
            _tFracRealSubiu = agoraUtc;
            _semPrevisao = false;
            _nSuav = 0;
            _iSuav = 0;
        }

        public void TerminarVista(int indice, bool pulada, DateTime agoraUtc) {
            // Only the current view can be marked finished. A view that was skipped is not
            // measured when its slice closes.
            if (_loteConcluido || _atual < 0 || indice != _atual) return;
            _atualTerminada = true;
            if (pulada) _atualPulada = true;
        }

        public void ConcluirLote(DateTime agoraUtc) {
            if (_loteConcluido) return;
            _FecharFatia(agoraUtc);
            _loteConcluido = true;
        }

        // A fatia da vista atual vira dado da sessao: soma e contagem do tipo
        // e a razao medida/tipico para o ritmo. Vista pulada nao ensina nada.
        void _FecharFatia(DateTime agoraUtc) {
            if (_atual < 0) return;
            // The slice runs from the start of the view to the next start or to the end of the
            // batch. It therefore includes any gap after TerminarVista.
            double med = (agoraUtc - _inicioAtual).TotalSeconds;
            if (med < 0) med = 0;
            if (!_atualPulada) {
                string tipoFechada = _tipos[_atual];
                double[] fatias;
                if (!_fatiasPorTipo.TryGetValue(tipoFechada, out fatias)) {
                    fatias = new double[2];
                    _fatiasPorTipo[tipoFechada] = fatias;
                }
                fatias[0] += med;
                fatias[1] += 1;
                // The ratio to the typical value feeds the batch pace. The raw seconds feed the
                // expected value of the type.
                _razoes.Add(med / _Tipico(tipoFechada));
                _fatiasMedidas++;
            }
            _atual = -1;
            _atualTerminada = false;
            _atualPulada = false;
        }

        // Media declarada do tipo de diretorio ou, sem ela, o padrao.
        double _Media(string tipo) {
            double v;
            return _media.TryGetValue(tipo ?? "", out v) ? v : _padrao;
        }

        // Referencia das razoes do ritmo: o tipico do tipo ou, sem ele, a media.
        double _Tipico(string tipo) {
            double v;
            return _tipico.TryGetValue(tipo ?? "", out v) ? v : _Media(tipo);
        }

        // Ritmo do lote: mediana das razoes medida/tipico das fatias medidas
        // (mais "extra", quando informado), limitada a [FATOR_MIN ; FATOR_MAX].
        // Sem nenhuma razao o fator e 1,0.
        double _Fator(double extra) {
            int n = _razoes.Count + (double.IsNaN(extra) ? 0 : 1);
            if (n == 0) return 1.0;
            double[] copia = new double[n];
            _razoes.CopyTo(copia, 0);
            if (!double.IsNaN(extra)) copia[n - 1] = extra;
            Array.Sort(copia);
            // Works on a sorted copy, so the stored ratios keep their insertion order. For an even
            // count the median is the mean of the two middle values, for example ratios 0.8, 1.2,
            // 2.0 and 3.0 give 1.6.
            double fator = (n % 2 == 1) ? copia[n / 2] : 0.5 * (copia[n / 2 - 1] + copia[n / 2]);
            if (fator < FATOR_MIN) fator = FATOR_MIN;
            if (fator > FATOR_MAX) fator = FATOR_MAX;
            return fator;
        }

        // Esperado de UMA vista do tipo: sem fatias medidas, fator × media;
        // com n fatias (mais "extra" como fatia adicional, quando informado),
        // (PESO_CALIBRAGEM * ancora + soma) / (PESO_CALIBRAGEM + n).
        double _Esperado(string tipo, double fator, double extra) {
            double soma = 0;
            double n = 0;
            double[] mt;
            if (_fatiasPorTipo.TryGetValue(tipo ?? "", out mt)) {
                soma = mt[0];
                n = mt[1];
            }
            if (!double.IsNaN(extra)) {
                soma += extra;
                n += 1;
            }
            double ancora = fator * _Media(tipo);
            if (n <= 0) return ancora;
            // Worked example: anchor 30 s, two measured slices summing 80 s gives (90 + 80) / 5 =
            // 34 s. With few slices the anchor still weighs three slices' worth.
            return (PESO_CALIBRAGEM * ancora + soma) / (PESO_CALIBRAGEM + n);
        }

        // Restante da vista EM CURSO (eC = esperado, e = decorrido): linear
        // ate a metade do esperado, depois decai sem nunca chegar a zero.
        static double _RestanteDaAtual(double eC, double e) {
            if (eC <= 0) return 0.0;
            if (e <= 0.5 * eC) return eC - e;
            // Past half of the expected time the remainder is eC²/(4e), which matches the linear
            // branch at e = eC/2 (both give eC/2) and then shrinks toward zero without reaching
            // it. Example: eC = 20 s, e = 40 s gives 400/160 = 2.5 s left.
            return eC * eC / (4.0 * e);
        }

        // fracao = decorrido / (decorrido + restante) de uma unica fatia.
        public static double FracaoDaFatia(double esperadoSeg, double decorridoSeg) {
            // Returns 0 when either argument is zero, negative or NaN.
            if (!(esperadoSeg > 0) || !(decorridoSeg > 0)) return 0;
            double r = _RestanteDaAtual(esperadoSeg, decorridoSeg);
            return decorridoSeg / (decorridoSeg + r);
        }

        // Esperado da fatia da vista ATUAL. Falso quando nao ha vista em
        // medicao.
        public bool EsperadoDaVistaAtual(out double esperadoSeg, out DateTime inicioUtc) {
            esperadoSeg = 0;
            inicioUtc = _inicioAtual;
            if (_loteConcluido || _atual < 0 || _atualPulada || _atualTerminada) return false;
            esperadoSeg = _Esperado(_tipos[_atual], _Fator(double.NaN), double.NaN);
            return esperadoSeg > 0;
        }

        // Esperado atual de um tipo de diretorio qualquer. medido e verdadeiro
        // quando o lote ja tem alguma fatia medida.
        public double SegundosPorVista(string tipo, out bool medido) {
            medido = _fatiasMedidas > 0;
            return _Esperado(tipo ?? "", _Fator(double.NaN), double.NaN);
        }

        // ---------------- estimativa ----------------
        // fracao = decorrido / (decorrido + restante). O restante soma o da
        // vista em curso e o esperado de cada vista ainda nao iniciada.
        // restanteMedido e verdadeiro quando ja ha fatias medidas, a vista em
        // curso nao passou do esperado e o restante e positivo.
        public void Calcular(DateTime agoraUtc, out double fracao, out double restanteSeg, out bool restanteMedido) {
            if (_loteConcluido) {
                fracao = 1.0;
                restanteSeg = 0;
                restanteMedido = true;
                return;
            }
            double decorrido = (agoraUtc - _inicio).TotalSeconds;
            if (decorrido < 0) decorrido = 0;
            // Fator do lote e, se a vista em curso esta mais lenta, o fator
            // com a razao dela incluida.
            double g0 = _Fator(double.NaN);
            double g = g0;
            double restanteCalc = 0;
            bool atualSoEsperado = false;
            string tA = null;
            double ta = 0;
            // 1) Vista EM CURSO.
            if (_atual >= 0 && !_atualPulada) {
                tA = _tipos[_atual];
                ta = (agoraUtc - _inicioAtual).TotalSeconds;
                if (ta < 0) ta = 0;
                double eC = _Esperado(tA, g0, double.NaN);
                restanteCalc += _RestanteDaAtual(eC, ta);
                atualSoEsperado = (ta > eC);
                double razao = ta / _Tipico(tA);
                // Only a slower current view can raise the factor. A view running faster than the
                // batch ratio is not measured yet and never lowers it.
                if (razao > g0) g = _Fator(razao);
            }
            // 2) Vistas ainda nao iniciadas: cada uma espera o esperado do seu
            // tipo; as do tipo da vista em curso, se ela ja passou do
            // esperado, contam o decorrido dela como fatia adicional.
            for (int j = 0; j < _tipos.Length; j++) {
                if (_iniciada[j]) continue;
                string tj = _tipos[j];
                // The elapsed time of the overrunning view is counted for its own type only. Views
                // of other types are affected just through g.
                double es = (atualSoEsperado && tj == tA)
                    ? _Esperado(tj, g, ta)
                    : _Esperado(tj, g, double.NaN);
                restanteCalc += es;
            }
            double total = decorrido + restanteCalc;
            double f = (total > 0) ? decorrido / total : 0;
            if (f < 0) f = 0;
            double fBruta = f;
            // On the first call no earlier time exists, so only the ceiling and the floor apply.
            if (_tAnt != DateTime.MinValue) {
                double dtA = (agoraUtc - _tAnt).TotalSeconds;
                if (dtA < 0) dtA = 0;
                // Each call may advance the bar by at most AVANCO_MAX_NOMINAL seconds' worth of
                // the projected total per second. Example: total 600 s gives 0.005 per second, and
                // the minimum keeps the bar moving even when the total is long or zero.
                double maxAvanco = (total > 0) ? (AVANCO_MAX_NOMINAL / total) : AVANCO_MIN_POR_SEG;
                if (maxAvanco < AVANCO_MIN_POR_SEG) maxAvanco = AVANCO_MIN_POR_SEG;
                double limite = _fracaoMax + maxAvanco * dtA;
                if (fBruta > limite) fBruta = limite;
            }
            // 3) Trava: 100% so no encerramento.
            if (fBruta > TETO_ANTES_DO_FIM) fBruta = TETO_ANTES_DO_FIM;
            // _fracaoMax is shared by Calcular, Ler and _LerContinuo. Raising the value to it here
            // keeps the bar from moving backwards, whichever of these computed the previous
            // reading.
            if (fBruta < _fracaoMax) fBruta = _fracaoMax;
            _fracaoMax = fBruta;
            _tAnt = agoraUtc;
            fracao = fBruta;
            restanteSeg = restanteCalc;
            // The remainder is flagged as unmeasured while the current view is past its expected
            // time, because it then only decays.
            restanteMedido = (_fatiasMedidas > 0 && !atualSoEsperado && restanteCalc > 0);
        }

        // ---------------- leitura para a tela ----------------
        public enum Confianca { Estimando = 0, Incerta = 1, Normal = 2 }

        // Leitura instantanea para a tela.
        public struct Leitura {
            public double Fracao;
            public double RestanteSeg;
            public Confianca Confianca;
            // Indica que o numero veio do ritmo REAL do lote.
            public bool PeloRitmoReal;
        }

        public bool ModoReal { get { return _modoReal; } }
        public double FracaoRealDaVista { get { return _fracReal; } }

        public void AtivarModoReal() { _modoReal = true; }

        // Fracao real informada da vista em curso. So guarda um novo valor
        // quando ele sobe, e registra quando subiu.
        public void RegistrarFracaoReal(double fracao, bool semPrevisao, DateTime agoraUtc) {
            if (_loteConcluido || _atual < 0) return;
            if (double.IsNaN(fracao) || fracao < 0) fracao = 0;
            if (fracao > TETO_ANTES_DO_FIM) fracao = TETO_ANTES_DO_FIM;
            // Keeps only increases, with a 1e-9 tolerance, so repeated equal reports do not reset
            // the time of the last rise used for stall detection.
            if (double.IsNaN(_fracReal) || fracao > _fracReal + 1e-9) {
                _fracReal = fracao;
                _tFracRealSubiu = agoraUtc;
            }
            // Clears the smoothing when semPrevisao changes value.
            if (semPrevisao != _semPrevisao) { _nSuav = 0; _iSuav = 0; }   // Falta/volta da previsao zera a suavizacao.
            _semPrevisao = semPrevisao;
        }

        // Modo continuo: usa a estimativa nova quando existe; senao, fracao
        // pelas vistas concluidas e restante pela mediana das ultimas leituras.
        Leitura _LerContinuo(DateTime agoraUtc) {
            Leitura lc = new Leitura { PeloRitmoReal = true };
            if (_loteConcluido) { lc.Fracao = 1.0; lc.RestanteSeg = 0; lc.Confianca = Confianca.Normal; return lc; }
            if (ContinuoNovo != null) {
                EstimativaContinuo.Leitura r = ContinuoNovo.Ler(agoraUtc);
                lc.Fracao = r.Barra;
                lc.RestanteSeg = r.RestanteSeg;
                lc.Confianca = !r.TemNumero ? Confianca.Estimando : (r.Incerto ? Confianca.Incerta : Confianca.Normal);
                // Writes a log line at most once every 30 s. Errors from the log delegate are
                // swallowed so they cannot break the reading.
                if (LogEta != null && (agoraUtc - _ultLogEta).TotalSeconds >= 30) {
                    _ultLogEta = agoraUtc;
                    try { LogEta(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "  [ETA] t={0:0}s resolvidas={1}/{2} concluidas={3} restante={4:0}s barra={5:0.0}% ritmo={6:0.00} incerto={7}",
                        (agoraUtc - _inicio).TotalSeconds, r.Resolvidas, ContinuoNovo.Total, r.Concluidas, r.RestanteSeg, r.Barra * 100.0, r.Ritmo, r.Incerto)); } catch { }
                }
                return lc;
            }
            double decorrido = (agoraUtc - _inicio).TotalSeconds;
            if (decorrido < 0) decorrido = 0;
            double den = 0;
            double num = 0;
            int concluidosReais = 0;
            for (int i = 0; i < _tipos.Length; i++) {
                double peso = 1.0;
                den += peso;
                if (_iniciada[i]) {
                    // A view in progress counts as half done. Views that were started and are not
                    // current count as done.
                    if (i == _atual && !_atualTerminada) num += 0.5 * peso;
                    else { num += peso; concluidosReais++; }
                }
            }
            double f = den > 0 ? num / den : 0;
            // Cap SO 100% na conclusao
            if (f > TETO_ANTES_DO_FIM) f = TETO_ANTES_DO_FIM;
            if (f < _fracaoMax) f = _fracaoMax;
            _fracaoMax = f;
            lc.Fracao = f;
            if (num > 0 && concluidosReais >= 3) {
                // Simple extrapolation: remaining = elapsed × pending / done. Example: 100 s with
                // 4 of 10 done gives 150 s.
                double r = decorrido * (den - num) / num;
                _restContinuo.Add(r);
                // Keeps only the last N_SUAVIZACAO values. The reported remainder is their upper
                // median.
                if (_restContinuo.Count > N_SUAVIZACAO) _restContinuo.RemoveAt(0);
                List<double> ordenado = new List<double>(_restContinuo);
                ordenado.Sort();
                lc.RestanteSeg = ordenado[ordenado.Count / 2];
                lc.Confianca = concluidosReais >= 8 ? Confianca.Normal : Confianca.Incerta;
            } else {
                lc.RestanteSeg = 0;
                lc.Confianca = Confianca.Estimando;
            }
            return lc;
        }

        public Leitura Ler(DateTime agoraUtc) {
            if (Continuo) return _LerContinuo(agoraUtc);
            Leitura lr = new Leitura();
            // sem modo real: o mesmo calculo de Calcular().
            if (!_modoReal) {
                bool medido;
                Calcular(agoraUtc, out lr.Fracao, out lr.RestanteSeg, out medido);
                lr.Confianca = medido ? Confianca.Normal : Confianca.Estimando;
                return lr;
            }
            // modo real: a vista em curso entra pela fracao real informada.
            if (_loteConcluido) {
                lr.Fracao = 1.0;
                lr.RestanteSeg = 0;
                lr.Confianca = Confianca.Normal;
                lr.PeloRitmoReal = true;
                return lr;
            }
            double dec = (agoraUtc - _inicio).TotalSeconds;
            if (dec < 0) dec = 0;
            double lrFator = _Fator(double.NaN);
            bool emC = (_atual >= 0 && !_atualPulada);
            string emCTipo = emC ? _tipos[_atual] : null;
            double emCDec = emC ? (agoraUtc - _inicioAtual).TotalSeconds : 0;
            if (emCDec < 0) emCDec = 0;
            double emCEsp = emC ? _Esperado(emCTipo, lrFator, double.NaN) : 0;

            // Fracao real da tarefa em curso; so e confiavel a partir de
            // F_MIN_RITMO e enquanto a vista nao terminou.
            double emCFrac = _fracReal;
            bool emCFracConf = emC && !_atualTerminada && !double.IsNaN(emCFrac) && emCFrac >= F_MIN_RITMO;

            double emCConc;      // duracao total projetada da vista atual
            double emCRestRaw;   // parte dela ja feita
            if (!emC) {
                emCConc = 0;
                emCRestRaw = 0;
            } else if (_atualTerminada) {
                // A finished view that was not closed yet counts as fully done at its elapsed
                // length, so it adds nothing to the remainder.
                emCConc = emCDec;
                emCRestRaw = emCDec;
            } else if (emCFracConf) {
                // Projects the whole view from the reported fraction. Example: 12 s at 0.10 gives
                // 120 s.
                emCConc = emCDec / emCFrac;
                emCRestRaw = emCDec;
            } else {
                // Sem base confiavel, a duracao da vista atual nunca fica
                // abaixo do tempo ja gasto.
                emCConc = Math.Max(emCEsp, emCDec);
                // Without a trusted fraction the done part is the reported fraction of the
                // projected length, or zero when nothing has been reported.
                emCRestRaw = (double.IsNaN(emCFrac) ? 0 : emCFrac) * emCConc;
            }

            // Com fracao baixa, a projecao pela fracao real e misturada com a
            // do esperado ate F_CONFIANCA.
            double emCConc2 = emCConc;
            if (emCFracConf) {
                double wFr = emCFrac / F_CONFIANCA;
                if (wFr > 1.0) wFr = 1.0;
                // Blends the two projections by weight wFr. Example: real fraction 0.06 gives wFr
                // = 0.4, so 60% comes from max(expected, elapsed) and 40% from elapsed / fraction.
                emCConc2 = (1.0 - wFr) * Math.Max(emCEsp, emCDec) + wFr * emCConc;
                if (emCConc2 < emCDec) emCConc2 = emCDec;
            }

            // Fator para os ESPERADOS: se a vista em curso esta mais lenta que
            // o fator do lote, a razao dela entra na mediana; se ela passou do
            // esperado, as vistas do mesmo tipo a contam como fatia adicional.
            double emCFator = lrFator;
            double extraPropiciado = double.NaN;
            if (emC) {
                // With a trusted fraction the projected length stands in for the measured one, so
                // a slow view pushes the factor up before it ends.
                double emCMedidasEfetivas = emCFracConf ? emCConc2 : emCDec;
                double emCRatio = emCMedidasEfetivas / _Tipico(emCTipo);
                if (emCRatio > lrFator) emCFator = _Fator(emCRatio);
                if (emCMedidasEfetivas > emCEsp) extraPropiciado = emCMedidasEfetivas;
            }
            double emCRestAnt = 0;
            for (int rest = 0; rest < _tipos.Length; rest++) {
                if (_iniciada[rest]) continue;
                string tipoRest = _tipos[rest];
                emCRestAnt += _Esperado(tipoRest, emCFator,
                    (emC && tipoRest == emCTipo) ? extraPropiciado : double.NaN);
            }

            // Concluido = decorrido fora da vista atual + parte feita dela;
            // restante = o que falta dela + vistas nao iniciadas.
            double emCDecParaConc = emC ? emCDec : 0;
            // Time spent outside the current view counts as done as it stands. Inside it, only the
            // estimated done part counts.
            double concluido = dec - emCDecParaConc;
            if (concluido < 0) concluido = 0;
            concluido += emCRestRaw;
            double restante = Math.Max(0, emCConc - emCRestRaw) + emCRestAnt;
            double total = concluido + restante;
            double fracao = total > 0 ? concluido / total : 0;

            if (_tAnt != DateTime.MinValue) {
                double dt = (agoraUtc - _tAnt).TotalSeconds;
                if (dt < 0) dt = 0;
                double maxAvanco = (total > 0)
                    ? (AVANCO_MAX_NOMINAL / total)
                    : AVANCO_MIN_REAL_POR_SEG;
                // Ler uses a higher minimum step per second than Calcular, so in real mode the bar
                // can catch up faster.
                if (maxAvanco < AVANCO_MIN_REAL_POR_SEG) maxAvanco = AVANCO_MIN_REAL_POR_SEG;
                double limite = _fracaoMax + maxAvanco * dt;
                if (fracao > limite) fracao = limite;
            }
            // 3) Trava: 100% so no encerramento.
            if (fracao > TETO_ANTES_DO_FIM) fracao = TETO_ANTES_DO_FIM;
            if (fracao < _fracaoMax) fracao = _fracaoMax;
            _fracaoMax = fracao;
            _tAnt = agoraUtc;
            lr.Fracao = fracao;
            // restante + confianca + suavizacao pela mediana das ultimas leituras.
            if (emCFracConf) {
                double reportado = Math.Max(0, emCConc2 - emCDec) + emCRestAnt;
                // The circular buffer holds the last N_SUAVIZACAO readings. It is cleared by
                // IniciarVista and whenever semPrevisao toggles, so readings made on different
                // bases never mix.
                _suav[_iSuav] = reportado;
                _iSuav = (_iSuav + 1) % N_SUAVIZACAO;         _nSuav = (_nSuav < N_SUAVIZACAO ? _nSuav + 1 : N_SUAVIZACAO);
                double[] cop = new double[_nSuav];
                Array.Copy(_suav, cop, _nSuav);
                Array.Sort(cop);
                double restSuav = (_nSuav % 2 == 1 ? cop[_nSuav / 2] : 0.5 * (cop[_nSuav / 2 - 1] + cop[_nSuav / 2]));
                lr.RestanteSeg = restSuav;
                lr.Confianca = Confianca.Normal;
                lr.PeloRitmoReal = true;
                // Sem previsao, fracao ainda baixa ou fracao parada: incerta.
                bool paradaReal = (agoraUtc - _tFracRealSubiu).TotalSeconds > Math.Max(PARADO_MIN_SEG, 0.25 * emCDec);
                if ((_semPrevisao || _fracReal < F_CONFIANCA) || paradaReal) lr.Confianca = Confianca.Incerta;
            } else {
                lr.RestanteSeg = restante;
                bool emCPassada = emC && !_atualTerminada && (emCDec > emCEsp);
                bool temMedida = (_fatiasMedidas > 0) || (emC && _atualTerminada);
                lr.Confianca = (temMedida && !emCPassada && restante > 0) ? Confianca.Normal : Confianca.Estimando;
                if (emC && _atualTerminada && emCRestAnt <= 0) {
                    // Ultima vista terminada e nada mais pendente.
                    lr.Confianca = Confianca.Normal;
                }
                // _numeroNoLote is never reset, so once a number has been shown it is not replaced
                // by the estimating state later in the batch.
                if (lr.Confianca == Confianca.Estimando && _numeroNoLote && restante > 0) {
                    // Uma vez mostrado, o numero continua na tela como incerto.
                    lr.Confianca = Confianca.Incerta;
                }
                lr.PeloRitmoReal = false;
            }
            if (lr.Confianca != Confianca.Estimando) _numeroNoLote = true;   // O numero entrou na tela.
            return lr;
        }
    }
}
