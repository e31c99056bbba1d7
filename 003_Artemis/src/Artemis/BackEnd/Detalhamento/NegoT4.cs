using System;
using System.Globalization;

namespace Artemis.BackEnd.Detalhamento
{
    // Teste tardio 4 do nego: a PARADA antecipada com os quadrinhos congelados.
    // Modo pela chave nego_parada_modo (desligado/traco/ligado; "true", "1" e "sim" = ligado).
    // N0 por faixa de k (k2a4, k5a7, k8a11, k12), com override por faixa e por motor+faixa.
    // C pela chave nego_parada_c, com override por motor.
    /// <summary>
    /// Leitura do interruptor e dos parametros da parada antecipada, de faca.
    /// </summary>
    internal static class NegoT4
    {
        public const string CHAVE_MODO = "nego_parada_modo";
        public const string CHAVE_C = "nego_parada_c";
        public const string PREFIXO_N0 = "nego_parada_n0_";
        public static readonly string[] FAIXAS = { "k2a4", "k5a7", "k8a11", "k12" };
        public static readonly long[] N0_PADRAO = { 500_000, 1_000_000, 2_000_000, 4_000_000 };
        public const double C_PADRAO = 2.0;
        // Em velocidade maxima o N0 cai ate um decimo (com piso de 1000) e o C desce ate 0.5.
        public const int N0_DIVISOR_EM_VELOCIDADE = 10;
        public const double C_EM_VELOCIDADE = 0.5;
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        static volatile int _modo;
        public static ModoParadaNego Modo { get { return (ModoParadaNego)_modo; } }
        public static string ModoCru { get { return _cfgModoCru; } }
        public static string NomeModo(ModoParadaNego m)
            => m == ModoParadaNego.Traco ? "traco" : m == ModoParadaNego.Ligado ? "ligado" : "desligado";

        public static void Recarregar()
        {
            string raw = CfgLeitura.LerStrCfg(CHAVE_MODO, "");
            // The raw text is kept for display, with null stored as empty.
            _cfgModoCru = raw ?? "";
            _modo = (int)ParseModo(raw);
        }

        private static string _cfgModoCru = "";
        public static ModoParadaNego ParseModo(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return ModoParadaNego.Desligado;
            s = s.Trim().ToLowerInvariant();
            // The accented "traço" is accepted because the comparison is made after lowercasing
            // only.
            if (s == "traco" || s == "traço" || s == "trace") return ModoParadaNego.Traco;
            if (s == "ligado" || s == "true" || s == "1" || s == "sim") return ModoParadaNego.Ligado;
            // Any unrecognized text, such as "false", turns the stop off.
            return ModoParadaNego.Desligado;
        }

        /// <summary>
        /// Any k below 2 also falls into the first band.
        /// </summary>
        public static int Faixa(int k) => k <= 4 ? 0 : k <= 7 ? 1 : k <= 11 ? 2 : 3;

        // Override por motor+faixa (ex: "nego_parada_n0_<motor>_k12") le na frente de nego_parada_n0_k12.
        public static long N0Cfg(string motor, int k)
        {
            int i = Faixa(k);
            long v = N0_PADRAO[i];
            int gui = CfgLeitura.LerIntCfg(PREFIXO_N0 + FAIXAS[i], -1);
            // Only positive overrides apply. The -1 fallback and 0 keep the previous value.
            if (gui > 0) v = gui;
            int guiMotor = CfgLeitura.LerIntCfg(PREFIXO_N0 + motor + "_" + FAIXAS[i], -1);
            if (guiMotor > 0) v = guiMotor;
            if (v < 1L) v = 1L;
            // The upper cap keeps the value within int range, because N0PeloNivel casts it to int.
            if (v > 2_000_000_000L) v = 2_000_000_000L;
            return v;
        }

        // C padrao pela chave nego_parada_c, override por "nego_parada_c_<motor>"; limitado a [0, 1000].
        public static double CCfg(string motor)
        {
            double v = CfgLeitura.LerDoubleCfg(CHAVE_C, C_PADRAO);
            v = CfgLeitura.LerDoubleCfg("nego_parada_c_" + motor, v);
            // Written as !(v >= 0) so that NaN also becomes 0.
            if (!(v >= 0.0)) v = 0.0;
            if (v > 1000.0) v = 1000.0;
            return v;
        }

        // Escala geometrica do N0 pelo nivel t, com piso de 1000 ou um decimo do N0.
        public static long N0PeloNivel(long n0, double t)
        {
            // At 1000 or below there is nothing to scale down, since the floor would be at least
            // n0.
            if (t <= 0.0 || n0 <= 1000L) return n0;
            // For example, n0 5,000,000 gives a floor of 500,000, while n0 8,000 gives a floor of
            // 1000 instead of 800.
            int piso = (int)Math.Max(1000L, n0 / N0_DIVISOR_EM_VELOCIDADE);
            return NivelProcessamento.EscalarGeo((int)Math.Min(int.MaxValue, n0), piso, t);
        }

        // Escala geometrica do C pelo nivel t, descendo ate C_EM_VELOCIDADE em t >= 1.
        public static double CPeloNivel(double c, double t)
        {
            if (t <= 0.0 || c <= C_EM_VELOCIDADE) return c;
            if (t >= 1.0) return C_EM_VELOCIDADE;
            // This interpolates geometrically: with c=2 and t=0.5 the result is 2*(0.25)^0.5 =
            // 1.0.
            return c * Math.Pow(C_EM_VELOCIDADE / c, t);
        }
    }
}
