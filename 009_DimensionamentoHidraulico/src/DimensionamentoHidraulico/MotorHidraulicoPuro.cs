/*
 * Static hydraulic formulas with no shared state: flow velocity, Reynolds number, friction factor
 * (iterative Colebrook-White or explicit Swamee-Jain), unit head loss by Darcy-Weisbach,
 * Hazen-Williams or Fair-Whipple-Hsiao, localized losses for pressure registers and meters, a
 * velocity limit and a flow from summed weights. JDarcy chains Velocidade, then Reynolds (which
 * reads viscosity from TabelasFerreto), then FatorAtritoColebrook. Flows come in as L/s and
 * diameters in mm, and most methods convert them to SI inside. Non-positive inputs return 0
 * instead of throwing.
 */
using System;

namespace DimensionamentoHidraulico
{
    /// <summary>
    /// Fórmulas hidráulicas puras.
    /// Unidades de entrada: L/s, mm, °C. Saídas em m/s ou mca/m (perda unitária) quando indicado.
    /// </summary>
    public static class MotorHidraulicoPuro
    {
        public const double Gravidade = 9.81;

        /// <summary>
        /// Turns L/s into m³/s and mm into m, then divides by the circular area. For example, 1 L/s
        /// in a 25 mm bore gives an area of about 4.909e-4 m² and a velocity of about 2.04 m/s.
        /// </summary>
        public static double Velocidade(double vazaoLs, double diInternoMm)
        {
            // Returning 0 here avoids division by a zero area, and callers downstream treat 0 as
            // no flow.
            if (vazaoLs <= 0 || diInternoMm <= 0) return 0;
            double dM = diInternoMm / 1000.0;
            double area = Math.PI * dM * dM / 4.0;
            return (vazaoLs / 1000.0) / area;
        }

        public static double Reynolds(double velocidadeMs, double diInternoMm, double tempC)
        {
            if (velocidadeMs <= 0 || diInternoMm <= 0) return 0;
            // Re = v·D/ν, with D converted to metres and ν taken from TabelasFerreto at the given
            // temperature.
            return velocidadeMs * (diInternoMm / 1000.0) / TabelasFerreto.ViscosidadeCinematica(tempC);
        }

        // -------------------------------------------------------------------------
        // 1) COLEBROOK-WHITE (iterativo)
        // -------------------------------------------------------------------------
        public static double FatorAtritoColebrook(double reynolds, double rugosidadeRelativa)
        {
            // A near-zero Re returns 0 so that the laminar branch never divides by zero.
            if (reynolds < 1e-9) return 0;
            // In laminar flow f = 64/Re, with no roughness term. For example, Re 1600 gives f =
            // 0.04.
            if (reynolds < 2300) return 64.0 / reynolds;

            // Colebrook is implicit in f, so it is solved by fixed-point iteration from 0.02. It
            // stops when a step changes f by less than 1e-9, and after 60 passes it returns the
            // last value even if it has not converged.
            double f = 0.02;
            for (int i = 0; i < 60; i++)
            {
                double raiz = -2.0 * Math.Log10(rugosidadeRelativa / 3.7 + 2.51 / (reynolds * Math.Sqrt(f)));
                double fNovo = 1.0 / (raiz * raiz);
                if (Math.Abs(fNovo - f) < 1e-9) { f = fNovo; break; }
                f = fNovo;
            }
            return f;
        }

        // -------------------------------------------------------------------------
        // 2) SWAMEE-JAIN
        // -------------------------------------------------------------------------
        public static double FatorAtritoSwameeJain(double reynolds, double rugosidadeRelativa)
        {
            if (reynolds < 1e-9) return 0;
            if (reynolds < 2300) return 64.0 / reynolds;

            // The explicit approximation needs no iteration, so it costs less than Colebrook for
            // the same inputs.
            double termo = Math.Log10(rugosidadeRelativa / 3.7 + 5.74 / Math.Pow(reynolds, 0.9));
            return 0.25 / (termo * termo);
        }

        // -------------------------------------------------------------------------
        // 3) PERDA DE CARGA DISTRIBUÍDA — darcy-weisbach (mca/m)
        // -------------------------------------------------------------------------
        public static double JDarcy(double vazaoLs, double diInternoMm, double rugosidadeMm, double tempC)
        {
            if (vazaoLs <= 0 || diInternoMm <= 0) return 0;
            double v = Velocidade(vazaoLs, diInternoMm);
            double re = Reynolds(v, diInternoMm, tempC);
            // Relative roughness divides mm by mm, so roughness and diameter must be given in the
            // same unit.
            double f = FatorAtritoColebrook(re, rugosidadeMm / diInternoMm);
            double dM = diInternoMm / 1000.0;
            // Darcy-Weisbach J = f·v²/(D·2g), with 19.62 written as 2 × Gravidade. The result is
            // metres of water column per metre of pipe.
            return f * (1.0 / dM) * v * v / 19.62;
        }

        /// <summary>
        /// Same as JDarcy, but for callers that already have the velocity, so the step from flow to
        /// velocity is skipped.
        /// </summary>
        public static double JDarcyDeVelocidade(double velocidadeMs, double diInternoMm, double rugosidadeMm, double tempC)
        {
            if (velocidadeMs <= 0 || diInternoMm <= 0) return 0;
            double re = Reynolds(velocidadeMs, diInternoMm, tempC);
            double f = FatorAtritoColebrook(re, rugosidadeMm / diInternoMm);
            double dM = diInternoMm / 1000.0;
            return f * (1.0 / dM) * velocidadeMs * velocidadeMs / 19.62;
        }

        // -------------------------------------------------------------------------
        // 4) PERDA DE CARGA DISTRIBUÍDA — hazen-williams (mca/m)
        // -------------------------------------------------------------------------
        public static double JHazenWilliams(double vazaoLs, double diInternoMm, double coefC)
        {
            if (vazaoLs <= 0 || diInternoMm <= 0 || coefC <= 0) return 0;
            double qM3S = vazaoLs / 1000.0;
            double dM = diInternoMm / 1000.0;
            // Takes Q in m³/s and D in m, which is why both are converted first.
            return 10.643 * Math.Pow(qM3S, 1.852) / (Math.Pow(coefC, 1.852) * Math.Pow(dM, 4.87));
        }

        // -------------------------------------------------------------------------
        // 5) PERDA DE CARGA DISTRIBUÍDA — fair-whipple-hsiao (mca/m)
        //    J = 8.69E6 * Q^1.75 * D^-4.75 / 10
        // -------------------------------------------------------------------------
        public static double JFairWhippleHsiao(double vazaoLs, double diInternoMm)
        {
            if (vazaoLs <= 0 || diInternoMm <= 0) return 0;
            // Unlike the other loss formulas, this one uses L/s and mm directly, with no
            // conversion to SI.
            return 8.69e6 * Math.Pow(vazaoLs, 1.75) * Math.Pow(diInternoMm, -4.75) / 10.0;
        }

        // -------------------------------------------------------------------------
        // 6) PERDAS LOCALIZADAS — registro de pressão (mca)
        //    hLoc = 3.2e8 * Q^2 * π^-2 * D^-4 / 10
        //    Depois multiplicado pela quantidade de registros.
        // -------------------------------------------------------------------------
        public static double PerdaRegistroPressao(double vazaoLs, double diInternoMm, int quantidade)
        {
            if (vazaoLs <= 0 || diInternoMm <= 0 || quantidade <= 0) return 0;
            double valor = 3.2e8 * Math.Pow(vazaoLs, 2.0) * Math.Pow(Math.PI, -2.0) * Math.Pow(diInternoMm, -4.0) / 10.0;
            // The loss for one register is scaled linearly by the count, and a count of 0 or less
            // gives 0.
            return valor * quantidade;
        }

        // -------------------------------------------------------------------------
        // 7) PERDAS LOCALIZADAS — hidrômetro (mca)
        //    ΔP = 2.5 × (Qi/Q3)^2, com Qi e Q3 em m³/h.
        // -------------------------------------------------------------------------
        public static double PerdaHidrometro(double vazaoM3h, double q3M3h)
        {
            if (vazaoM3h <= 0 || q3M3h <= 0) return 0;
            double razao = vazaoM3h / q3M3h;
            // For example, 1.5 m³/h through a meter with Q3 of 2.5 m³/h gives a ratio of 0.6 and a
            // loss of 2.5·0.36 = 0.9 mca.
            return 2.5 * razao * razao;
        }

        // -------------------------------------------------------------------------
        // 8) Velocidade máxima NBR 5626/92: 14 * sqrt(D[m]) limitada a 3 m/s
        // -------------------------------------------------------------------------
        public static double LimiteVelocidade(double diInternoMm)
        {
            // A non-positive diameter returns the 3 m/s cap.
            if (diInternoMm <= 0) return 3.0;
            // For example, 25 mm gives 14·√0.025 ≈ 2.21 m/s, below the cap. The 3 m/s cap only
            // applies from about 45.9 mm upward.
            double limiteNorma = 14.0 * Math.Sqrt(diInternoMm / 1000.0);
            return Math.Min(3.0, limiteNorma);
        }

        // -------------------------------------------------------------------------
        // 9) Vazão de simultaneidade a partir de soma de pesos
        //    Q = K * sqrt(soma_pesos), K padrão = 0.3 L/s
        // -------------------------------------------------------------------------
        public static double VazaoPelosPesos(double somaPesos, double coefC = 0.3)
        {
            if (somaPesos <= 0) return 0;
            // For example, weights summing to 4 give 0.3·√4 = 0.6 L/s with the default
            // coefficient.
            return coefC * Math.Sqrt(somaPesos);
        }
    }
}
