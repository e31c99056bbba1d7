using System;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>Gravidade de um choque entre duas formas de tag ja planejadas, para a negociacao graduada.</summary>
    public static class PlanejadasAnteriores
    {
        /// <summary>
        /// 3 = corpos sobrepostos alem da tolerancia nos dois eixos, 2 = leader atravessa corpo,
        /// 1 = so encostam (ou leaders cruzados). So e chamada para pares que ja chocam.
        /// </summary>
        public static int Gravidade(FormaTag a, FormaTag b, double tolU, double tolV)
        {
            bool cc, ll, lc;
            JuizGlobal.Choca(a, b, 0, Math.Max(tolU, tolV), out cc, out ll, out lc);
            if (cc)
            {
                double ou = Math.Min(a.EnvUMax, b.EnvUMax) - Math.Max(a.EnvUMin, b.EnvUMin);
                double ov = Math.Min(a.EnvVMax, b.EnvVMax) - Math.Max(a.EnvVMin, b.EnvVMin);
                if (ou > tolU && ov > tolV) return 3;
            }
            return lc ? 2 : 1;
        }
    }
}
