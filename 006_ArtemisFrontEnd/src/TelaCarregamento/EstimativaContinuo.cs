/*
 * Estimates the time left and a progress bar for a verification run that visits a fixed list of
 * views. The constructor gives each view a predicted shape, taken from per-view memory, per-type
 * memory or an average. VisitaIniciou/VisitaTerminou, CalculoIniciou/CalculoTerminou and
 * VistaPulada record observed times as the run goes. Ler turns those records into a global pace,
 * per-class corrections, pending costs, an occupancy ratio and a median over recent committed
 * readings. Ler also changes state (the reading history, the commit time and the bar maximum), so
 * repeated calls are not independent. CustosObservados and FormasPrevistas return arrays shaped
 * like what EstimativaMemoria.Salvar takes.
 */
using System;
using System.Collections.Generic;

namespace Artemis.FrontEnd.TelaCarregamento
{
    /// <summary>
    /// Estimativa contínua do tempo restante da verificação, alimentada a cada
    /// visita e a cada cálculo de motor.
    ///
    /// Cada vista tem uma forma prevista (memória da vista, do tipo ou média)
    /// que se afina pelo ritmo global e pelo ritmo da sua classe. O restante é
    /// a soma dos custos pendentes, dividida pela ocupação observada e
    /// suavizada por mediana sobre as últimas leituras gravadas.
    /// </summary>
    public sealed class EstimativaContinuo
    {
        /// <summary>
        /// Result of one Ler call. Ritmo is observed cost over predicted shape, so 1 means views
        /// take as long as predicted. Fim is true once completed plus skipped views reach Total.
        /// </summary>
        public struct Leitura
        {
            /// <summary>Segundos estimados até o fim.</summary>
            public double RestanteSeg;
            /// <summary>Progresso 0..1, monótono: B = T/(T+R).</summary>
            public double Barra;
            /// <summary>Há base para um número (ao menos 2 resolvidas).</summary>
            public bool TemNumero;
            /// <summary>Confiança fraca: poucas respostas ou gasto desconhecido dominante.</summary>
            public bool Incerto;
            public double Ritmo;
            public int Concluidas;
            public int Resolvidas;
            public bool Fim;
        }

        public const double P0 = 6800d;
        public const double K0 = 8d;
        public const double K1 = 3d;
        public const double CAP = 2.5;
        public const double PHI = 0.25;
        public const double GRAVA = 0.37;
        public const double U0 = 0.94;
        public const double TAU_MS = 60000d;
        public const double JANELA_U_MS = 120000d;
        public const double SEM_BASE = 0.25;
        public const double MU0_MS = 2000d;
        public const double K_MU = 2d;
        public const double RESTO_MIN = 0.25;
        public const double K_P = 5d;
        public const double PRIOR_PULO = 0.15;
        public const int SUAV = 7;
        public const int MIN_CONC = 2;
        public const int INCERTO_ATE = 8;
        public const int MAX_FILA = 400;
        public const double COMMIT_MS = 300d;

        readonly int _n;
        readonly DateTime _inicio;
        readonly string[] _ids;
        readonly int[] _classe;
        readonly bool[] _classeComMemoria;
        readonly bool[] _temMemVista;
        readonly double[] _forma;
        readonly double[] _formaU;
        readonly double _escalaMem;
        readonly int[] _nLeit;
        readonly bool[] _pulada;
        /// <summary>
        /// Milliseconds per view. _gasto starts at 0 and sums the time of non-recording visits.
        /// _obs starts at -1 and becomes _gasto plus the final recording visit's time.
        /// </summary>
        readonly double[] _gasto, _obs;            // -1 = desconhecido / a decorrer
        readonly Dictionary<string, int> _idx;

        // Janela de observação
        readonly double[] _a, _b;
        /// <summary>
        /// Ring buffer over the visit intervals in _a/_b. _filaI is the next slot to overwrite and
        /// _filaN the count of valid entries, capped at MAX_FILA, so the oldest intervals are
        /// overwritten first.
        /// </summary>
        int _filaN, _filaI;

        // Estado e contadores
        int _visita = -1;
        /// <summary>
        /// Start of the open visit, in milliseconds since _inicio. It is only meaningful while
        /// _visita is at least 0.
        /// </summary>
        double _visitaT0;
        bool _visitaGrava;
        double _busy;
        int _concluidas, _nPul;
        double _custoPul;
        /// <summary>
        /// Keyed by (view index, engine name), holding the start time in milliseconds of each
        /// engine calculation still running.
        /// </summary>
        readonly Dictionary<(int, string), double> _calc = new Dictionary<(int, string), double>();
        /// <summary>
        /// Per engine name, the sum in milliseconds and the count of finished calculations. Ler
        /// turns these into an expected duration.
        /// </summary>
        readonly Dictionary<string, (double s, int n)> _mu = new Dictionary<string, (double s, int n)>(StringComparer.Ordinal);
        /// <summary>
        /// Last seven committed raw estimates, circular. _hI is the next write slot and _hN the
        /// fill count.
        /// </summary>
        readonly double[] _h = new double[7];
        int _hN, _hI;
        double _barraMax;
        double _tAnt = double.NaN;
        /// <summary>
        /// NaN until the first Ler call, which forces the first reading to be committed.
        /// </summary>
        double _tCommit = double.NaN;

        // Acumuladores por classe
        readonly double[] _custo;
        readonly int _nClasses;
        readonly double[] _cA, _cB, _cSomaForma;
        readonly int[] _cN;

        public bool TiposDesalinhados { get; private set; }

        /// <summary>
        /// Unknown or null types all share class "?". Views with identical ids collapse to the last
        /// index in _idx.
        /// </summary>
        public EstimativaContinuo(IList<string> ids, IList<string> tipos,
            IDictionary<string, double> memTipo, IDictionary<string, double> memVista,
            DateTime inicioUtc, double escalaMem = 1d)
        {
            _n = ids.Count;
            _inicio = inicioUtc;
            // A type list of the wrong length is dropped entirely rather than misaligned. The flag
            // lets callers detect this.
            if (tipos != null && tipos.Count != ids.Count)
            {
                tipos = null;
                TiposDesalinhados = true;
            }
            _ids = new string[_n]; _classe = new int[_n]; _temMemVista = new bool[_n];
            _forma = new double[_n]; _formaU = new double[_n];
            _gasto = new double[_n]; _obs = new double[_n];
            _nLeit = new int[_n]; _pulada = new bool[_n];
            _custo = new double[_n];
            _idx = new Dictionary<string, int>(_n, StringComparer.Ordinal);
            _a = new double[MAX_FILA];
            _b = new double[MAX_FILA];
            bool temMemoria = (memTipo != null && memTipo.Count > 0) || (memVista != null && memVista.Count > 0);
            // The scale is only applied when some memory exists and the value is finite and
            // positive. Otherwise shapes stay in raw units.
            _escalaMem = temMemoria && escalaMem > 0 && !double.IsNaN(escalaMem) && !double.IsInfinity(escalaMem)
                ? escalaMem : 1d;
            // Fallback shape for views without memory: the mean of the per-type memory, or P0 when
            // there is none.
            double medio = P0; bool comMemoria = false;
            if (memTipo != null && memTipo.Count > 0)
            {
                double s = 0;
                foreach (var v in memTipo.Values) s += v;
                medio = s / memTipo.Count;
                comMemoria = true;
            }
            var classes = new Dictionary<string, int>(StringComparer.Ordinal);
            var classeComMemoria = new List<bool>();
            for (int i = 0; i < _n; i++)
            {
                _ids[i] = ids[i];
                _idx[_ids[i]] = i;
                _obs[i] = -1;
                string t = tipos != null && tipos[i] != null ? tipos[i] : "?";
                if (!classes.TryGetValue(t, out int c))
                {
                    c = classes.Count; classes[t] = c;
                    classeComMemoria.Add(memTipo != null && memTipo.ContainsKey(t));
                }
                _classe[i] = c;
                double f;
                double escala = _escalaMem;
                // Shape priority is per-view memory, then per-type memory, then the mean. The P0
                // fallback is left unscaled, since scale only maps remembered shapes.
                if (memVista != null && memVista.TryGetValue(_ids[i], out f)) { _formaU[i] = f; _temMemVista[i] = true; }
                else if (memTipo != null && memTipo.TryGetValue(t, out f)) _formaU[i] = f;
                else { _formaU[i] = medio; if (!comMemoria) escala = 1d; }
                _forma[i] = escala * _formaU[i];
            }
            _nClasses = classes.Count;
            _classeComMemoria = classeComMemoria.ToArray();
            _cA = new double[_nClasses];
            _cB = new double[_nClasses];
            _cSomaForma = new double[_nClasses];
            _cN = new int[_nClasses];
        }

        public int Concluidas => _concluidas;
        public int Resolvidas => _concluidas + _nPul;
        public int Total => _n;
        public string[] Ids => _ids;

        /// <summary>
        /// Segundos até o conjunto estar lido e a barra de progresso. Soma o
        /// custo das vistas pendentes, divide pela ocupação observada, toma a
        /// mediana das últimas leituras gravadas e garante ao menos o restante
        /// dos cálculos de motor em curso. A barra segue B = T/(T+R), sem
        /// nunca recuar.
        /// </summary>
        public Leitura Ler(DateTime agoraUtc)
        {
            double now = Ms(agoraUtc);

            // 1) Ritmo global: Σmin(o, CAP·f) / Σf, suavizado por K0 vistas de forma média
            double rb = 0;
            for (int i = 0; i < _n; i++) rb += _forma[i];
            rb /= Math.Max(1, _n);
            // Prior of K0 average views at pace 1. Example: two views of shape 1000 give num = den
            // = 8000. One observed at 3000 is capped at CAP·f = 2500, giving ritmo = 10500/9000 ≈
            // 1.17.
            double num = K0 * rb, den = K0 * rb;
            for (int i = 0; i < _n; i++)
            {
                if (_obs[i] < 0 || _pulada[i]) continue;
                num += Math.Min(_obs[i], CAP * _forma[i]);
                den += _forma[i];
            }
            double ritmo = num / den;

            // 2) Acumuladores por classe, já no ritmo global
            Array.Clear(_cA, 0, _nClasses);
            Array.Clear(_cB, 0, _nClasses);
            Array.Clear(_cSomaForma, 0, _nClasses);
            Array.Clear(_cN, 0, _nClasses);
            for (int i = 0; i < _n; i++)
            {
                if (_obs[i] < 0 || _pulada[i]) continue;
                int c = _classe[i];
                _cN[c]++;
                _cSomaForma[c] += _forma[i];
                // Same capped-ratio idea as the global pace, but measured relative to the global
                // pace. This lets a class that runs slower or faster than average correct only its
                // own views.
                _cA[c] += Math.Min(_obs[i], CAP * ritmo * _forma[i]);
                _cB[c] += ritmo * _forma[i];
            }

            // 3) Custo restante de cada vista pendente
            double priAlvo = _nPul / (_concluidas + _nPul + K_P);
            // Average cost of a skip, seeded with two pseudo-skips totalling 0.3·rb.
            double mediaPul = (0.3 * rb + _custoPul) / (2 + _nPul);
            double soma = 0, semBase = 0;
            for (int i = 0; i < _n; i++)
            {
                if (_obs[i] >= 0 || _pulada[i]) continue;
                int c = _classe[i];
                double ion = 1;
                if (_cN[c] > 0)
                {
                    double mediaClasse = ritmo * _cSomaForma[c] / _cN[c];
                    // Class correction with K1 pseudo-views at the class mean. Example:
                    // mediaClasse 100, cA 50, cB 100 gives 350/400 = 0.875.
                    ion = (K1 * mediaClasse + _cA[c]) / (K1 * mediaClasse + _cB[c]);
                }
                double custo = ion * ritmo * _forma[i];
                // GRAVA is the share of a view's cost attributed to the recording visit, and the
                // rest to reading.
                double custoGrava = GRAVA * custo;
                double custoLeitura = custo - custoGrava;
                _custo[i] = custo;
                bool emVisita = _visita == i;
                // Time already spent reading includes the open non-recording visit, so a view
                // being read counts as read.
                double gasto = _gasto[i] + (emVisita && !_visitaGrava ? now - _visitaT0 : 0);
                bool lida = _nLeit[i] > 0 || (emVisita && !_visitaGrava);
                double resto;
                // Each remainder has a floor of RESTO_MIN of its phase cost, so a view that
                // overruns its prediction never counts as free.
                if (emVisita && _visitaGrava)
                    resto = Math.Max(custoGrava - (now - _visitaT0), RESTO_MIN * custoGrava);
                else if (lida)
                    resto = Math.Max(custoLeitura - gasto, RESTO_MIN * custoLeitura) + custoGrava;
                else
                    resto = (1 - priAlvo) * custo + priAlvo * Math.Min(custo, mediaPul);
                soma += resto;
                // Cost with no basis at all (no observed view in the class, no type or view
                // memory) feeds the Incerto flag.
                if (_cN[c] == 0 && !_classeComMemoria[c] && !_temMemVista[i]) semBase += resto;
            }

            // 4) Ocupação: total desde o início e na janela recente
            double ocupTotal = (_busy + (_visita >= 0 ? now - _visitaT0 : 0) + 56400d) / (now + TAU_MS);
            double inicioJanela = Math.Max(0, now - JANELA_U_MS);
            double ocupado = 0;
            // Overlap of each stored interval with the last JANELA_U_MS milliseconds. Intervals
            // wholly outside give 0.
            for (int k = 0; k < _filaN; k++) ocupado += Math.Max(0, Math.Min(_b[k], now) - Math.Max(_a[k], inicioJanela));
            if (_visita >= 0) ocupado += now - Math.Max(_visitaT0, inicioJanela);
            double ocupJanela = (ocupado + 28200d) / (now - inicioJanela + 30000d);
            double ocupacao = 0.5 * ocupTotal + 0.5 * ocupJanela;
            // Dividing by occupancy turns pending visit time into wall-clock time.
            double bruto = soma / ocupacao;

            // 5) Mediana das últimas leituras gravadas
            bool grava = double.IsNaN(_tCommit) || now - _tCommit >= COMMIT_MS;
            double[] amostra;
            if (grava)
            {
                _h[_hI] = bruto;
                _hI = (_hI + 1) % 7;
                if (_hN < 7) _hN++;
                _tCommit = now;
                amostra = new double[_hN];
                Array.Copy(_h, amostra, _hN);
            }
            else
            {
                int tam = _hN + 1;
                int desde = 0;
                if (tam > 7) { tam = 7; desde = 1; }
                var ordenada = new double[_hN + 1];
                // Rebuilds the history oldest first; the +14 keeps the index non-negative. When
                // the history is full, desde = 1 drops the oldest so the sample still holds seven
                // values.
                for (int k = 0; k < _hN; k++) ordenada[k] = _h[(_hI - _hN + k + 14) % 7];
                ordenada[_hN] = bruto;
                amostra = new double[tam];
                Array.Copy(ordenada, desde, amostra, 0, tam);
            }
            Array.Sort(amostra);
            int m = amostra.Length;
            // Median of an odd or even sample, which damps single spikes in the raw estimate.
            double restante = m % 2 == 1 ? amostra[m / 2] : 0.5 * (amostra[m / 2 - 1] + amostra[m / 2]);

            // 6) Cálculos de motor em curso: ao menos o que falta de cada um
            foreach (var kv in _calc)
            {
                int i = kv.Key.Item1;
                if (_obs[i] >= 0 || _pulada[i]) continue;
                double decorrido = now - kv.Value;
                var (s, n) = _mu.TryGetValue(kv.Key.Item2, out var v) ? v : (0.0, 0);
                // Expected duration with K_MU pseudo-runs of MU0_MS. With no history it is 2000
                // ms; with s = 9000 and n = 3 it is 13000/5 = 2600 ms.
                double esperado = (K_MU * MU0_MS + s) / (K_MU + n);
                // A running calculation forces the estimate up to at least its own remainder plus
                // the recording share of that view's cost.
                restante = Math.Max(restante, Math.Max(esperado - decorrido, RESTO_MIN * decorrido) + GRAVA * _custo[i]);
            }

            // 7) Leitura e barra monótona
            int resolv = _concluidas + _nPul;
            var r = new Leitura
            {
                Ritmo = ritmo,
                Concluidas = _concluidas,
                Resolvidas = resolv,
                Fim = resolv >= _n,
                TemNumero = resolv >= 2
            };
            // The literal 0.25 here is the share of pending cost without basis beyond which the
            // reading is marked uncertain.
            r.Incerto = _concluidas < INCERTO_ATE || semBase > 0.25 * soma;
            r.RestanteSeg = restante / 1000;
            double ideal = _barraMax;
            if (grava)
            {
                // Target bar from elapsed over elapsed plus remaining, capped at 0.99 until Fim is
                // reached. Example: 60 s elapsed and 60 s left give 0.5.
                double ritmoBarra = Math.Min(0.99, now / (now + restante));
                // Before two views are resolved, the bar cannot pass 95% of the share of views
                // resolved plus one.
                if (!r.TemNumero) ritmoBarra = Math.Min(ritmoBarra, 0.95 * (resolv + 1) / Math.Max(1, _n));
                if (double.IsNaN(_tAnt)) ideal = Math.Max(_barraMax, ritmoBarra);
                else
                {
                    double dt = (now - _tAnt) / 1000.0;
                    // Speed cap in bar units per second, at least 0.005. With 120 s total it is
                    // 3/120 = 0.025, so a 0.3 s step moves at most 0.0075.
                    double vel = Math.Max(0.005, 3.0 / ((now + restante) / 1000.0));
                    // The bar only moves forward, toward the target and no faster than the cap.
                    // Between commits it repeats the last committed value.
                    ideal = Math.Max(_barraMax, Math.Min(ritmoBarra, _barraMax + vel * dt));
                }
                _barraMax = ideal;
            }
            if (grava) _tAnt = now;
            r.Barra = ideal;
            return r;
        }

        /// <summary>
        /// Milliseconds since the run start, clamped at 0 for clocks earlier than inicioUtc.
        /// </summary>
        double Ms(DateTime agoraUtc)
        {
            double ms = (agoraUtc - _inicio).TotalMilliseconds;
            return ms < 0 ? 0 : ms;
        }

        // ====================== API de observação (chamada pelo corpo do motor) ======================

        public void VisitaIniciou(string id, bool grava, DateTime agoraUtc)
        {
            // An unknown id clears the open visit, so its time is neither counted nor attributed.
            if (!_idx.TryGetValue(id, out int i)) { _visita = -1; return; }
            _visita = i; _visitaGrava = grava; _visitaT0 = Ms(agoraUtc);
        }

        /// <summary>
        /// Fecha a visita em curso: com grava, o custo total da vista passa a
        /// observado; senão, o tempo soma ao gasto de leitura da vista.
        /// </summary>
        public void VisitaTerminou(string id, bool grava, DateTime agoraUtc)
        {
            // An end that does not match the open visit is discarded and closes the visit without
            // recording time.
            if (_visita < 0 || !_idx.TryGetValue(id, out int i) || i != _visita)
            {
                _visita = -1;
                return;
            }
            double now = Ms(agoraUtc);
            double dt = now - _visitaT0;
            if (dt < 0) dt = 0;
            _busy += dt;

            // entre na fila da janela
            _a[_filaI] = _visitaT0;
            _b[_filaI] = now;
            _filaI = (_filaI + 1) % MAX_FILA;
            if (_filaN < MAX_FILA) _filaN++;

            _visita = -1;
            // Time on an already skipped view counts toward occupancy but not toward its cost.
            if (_pulada[i]) return;
            // A recording visit finalises the view as reading time so far plus this visit. Any
            // other visit adds to the reading time and marks the view as read.
            if (grava) { _obs[i] = _gasto[i] + dt; _concluidas++; }
            else { _gasto[i] += dt; _nLeit[i]++; }
        }

        public void CalculoIniciou(string id, string motor, DateTime agoraUtc)
        {
            // A repeated start for the same view and engine overwrites the earlier start time.
            if (_idx.TryGetValue(id, out int i))
                _calc[(i, motor ?? "?")] = Ms(agoraUtc);
        }

        public void CalculoTerminou(string id, string motor, DateTime agoraUtc)
        {
            if (!_idx.TryGetValue(id, out int i)) return;
            var chave = (i, motor ?? "?");
            // An end without a matching start is ignored, so it adds nothing to the engine's
            // average.
            if (!_calc.TryGetValue(chave, out double t0)) return;
            _calc.Remove(chave);
            var (s, n) = _mu.TryGetValue(chave.Item2, out var v) ? v : (0.0, 0);
            _mu[chave.Item2] = (s + (Ms(agoraUtc) - t0), n + 1);
        }

        public void VistaPulada(string id)
        {
            if (!_idx.TryGetValue(id, out int i) || _pulada[i]) return;
            // Skipping an already completed view moves its observed cost into the skip total and
            // takes it out of Concluidas. Otherwise the reading time spent so far is counted.
            if (_obs[i] >= 0) { _custoPul += _obs[i]; _obs[i] = -1; _concluidas--; }
            else _custoPul += _gasto[i];
            _pulada[i] = true; _nPul++;
        }

        /// <summary>Custos observados no formato da memória: -1 = não lido até o fim.</summary>
        public double[] CustosObservados()
        {
            var r = new double[_n];
            // Skipped and unfinished views both report -1.
            for (int i = 0; i < _n; i++) r[i] = _pulada[i] ? -1 : _obs[i];
            return r;
        }

        /// <summary>Formas previstas na leitura, no formato da memória, para cruzar com os custos observados.</summary>
        public double[] FormasPrevistas() => (double[])_formaU.Clone();
    }
}
