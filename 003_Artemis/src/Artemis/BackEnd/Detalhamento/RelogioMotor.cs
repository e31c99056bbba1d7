using System;
using System.Diagnostics;
using System.Threading;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Cronometro dos motores de tags. Igual ao Stopwatch, mas desconta o tempo que o motor mandou
    /// pausar (medicoes de estatistica) e guarda, por thread, o contexto da negociacao (motor e k).
    /// </summary>
    public sealed class RelogioMotor
    {
        private static long _pausado;
        [ThreadStatic] private static double _contexto;
        [ThreadStatic] private static string _motorCtx;

        /// <summary>No modo deterministico o tempo e contado em passos (nos da busca), nao no relogio.</summary>
        public const long PASSOS_POR_MS = 1000;

        private long _inicio, _pausadoNoInicio, _parado = -1, _passos;
        private bool _deterministico;

        /// <summary>Com "motor_deterministico" ligado os motores nao cortam a busca pelo relogio.</summary>
        public static bool Deterministico { get { return CfgLeitura.LerBoolCfg("motor_deterministico", false); } }

        public static long Agora() { return Stopwatch.GetTimestamp(); }

        public static RelogioMotor StartNew()
        {
            return new RelogioMotor { _inicio = Agora(), _pausadoNoInicio = Interlocked.Read(ref _pausado), _deterministico = Deterministico };
        }

        public static RelogioMotor StartNewNego() { return StartNew(); }

        public static RelogioMotor StartNewNego(string motor, int k)
        {
            ContextoNego(motor, k);
            return StartNew();
        }

        /// <summary>Marca a thread como negociando o cluster k do motor.</summary>
        public static void ContextoNego(string motor, int k) { _motorCtx = motor; _contexto = k; }

        /// <summary>Tira o contexto da thread (tarefas do pool) e devolve o anterior.</summary>
        public static double LimparContextoNego()
        {
            double ant = _contexto;
            _contexto = 0; _motorCtx = null;
            return ant;
        }

        public static void RestaurarContextoNego(double ant) { _contexto = ant; }

        /// <summary>Desconta ticks do relogio de todos os motores.</summary>
        public static void Pausar(long ticks) { Interlocked.Add(ref _pausado, ticks); }

        /// <summary>Piso de tempo fino: a cada 256 nos confere o teto em ms, independente da cadencia grossa.</summary>
        public static bool EstourouFino(long nos, ref int tickFino, RelogioMotor sw, int msTeto)
        {
            if (sw == null || msTeto <= 0 || (nos & 0xFF) != 0) return false;
            int agora = Environment.TickCount;
            if (!sw._deterministico && agora == tickFino) return false;
            tickFino = agora;
            return sw.ElapsedMilliseconds > msTeto;
        }

        public long ElapsedTicks
        {
            get
            {
                long fim = _parado >= 0 ? _parado : Agora();
                return Math.Max(0, fim - _inicio - (Interlocked.Read(ref _pausado) - _pausadoNoInicio));
            }
        }

        public long ElapsedMilliseconds { get { return _deterministico ? _passos / PASSOS_POR_MS : ElapsedTicks * 1000 / Stopwatch.Frequency; } }

        public void Stop() { if (_parado < 0) _parado = Agora(); }

        public bool IsRunning { get { return _parado < 0; } }

        /// <summary>Retoma depois de Stop: o tempo parado nao conta.</summary>
        public void Start() { if (_parado >= 0) { _inicio += Agora() - _parado; _parado = -1; } }

        /// <summary>Um no da busca: e o que anda o relogio no modo deterministico.</summary>
        public void Passo() { _passos++; }
    }
}
