using System;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Nivel de processamento do lote (0 = mais rapido, 100 = qualidade cheia): os motores escalam
    /// seus orcamentos pelo fator t = (100 - nivel) / 100, de forma geometrica ate um piso.
    /// </summary>
    public static partial class NivelProcessamento
    {
        /// <summary>O nivel em vigor (o que a tela do lote aplicou; 100 quando nada foi aplicado).</summary>
        public static int Atual { get; private set; } = 100;

        public static void Aplicar(int nivel) { Atual = Clamp(nivel); }

        public static int Clamp(int nivel) { return Math.Max(0, Math.Min(100, nivel)); }

        /// <summary>Fator de velocidade do nivel: 0 na qualidade cheia, 1 no mais rapido.</summary>
        public static double T(int nivel) { return (100 - Clamp(nivel)) / 100.0; }

        /// <summary>Degrau de 10 em 10 do nivel (amostras de tempo de niveis do mesmo degrau se somam).</summary>
        public static int ParaDegrau(int nivel) { return Clamp(nivel) / 10 * 10; }

        /// <summary>v escalado de forma geometrica para o piso pelo fator t: t 0 da v, t 1 da o piso; nunca abaixo do piso.</summary>
        public static int EscalarGeo(int v, int piso, double t)
        {
            if (t <= 0 || v <= piso || piso <= 0) return v;
            if (t >= 1) return piso;
            return Math.Max(piso, (int)Math.Round(v * Math.Pow((double)piso / v, t)));
        }
    }
}
