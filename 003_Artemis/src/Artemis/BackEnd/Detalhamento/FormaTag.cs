using System;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Forma de uma tag no plano da vista (U, V em pes): o corpo e um retangulo de meias medidas
    /// MeiaLen x MeiaAlt girado por (Cos, Sin) em torno de (U, V), mais ate dois segmentos de
    /// leader (NSeg 0, 1 = A0-A1, 2 = A0-A1 e B0-B1). O envelope (Env*) cobre corpo e leader.
    /// </summary>
    public sealed class FormaTag
    {
        public double U, V, MeiaLen, MeiaAlt;
        public double Cos = 1, Sin;
        public int NSeg;
        public double A0U, A0V, A1U, A1V, B0U, B0V, B1U, B1V;
        public double EnvUMin, EnvUMax, EnvVMin, EnvVMax;

        /// <summary>Recalcula o envelope alinhado aos eixos a partir do corpo girado e dos segmentos.</summary>
        public void CalcularEnvolvente()
        {
            double mu = GeometriaTagGirada.MeiaEnvolventeU(Cos, Sin, MeiaLen, MeiaAlt);
            double mv = GeometriaTagGirada.MeiaEnvolventeV(Cos, Sin, MeiaLen, MeiaAlt);
            EnvUMin = U - mu; EnvUMax = U + mu; EnvVMin = V - mv; EnvVMax = V + mv;
            if (NSeg >= 1) { _Incluir(A0U, A0V); _Incluir(A1U, A1V); }
            if (NSeg >= 2) { _Incluir(B0U, B0V); _Incluir(B1U, B1V); }
        }

        /// <summary>Copia deslocada de (du, dv), corpo e leader juntos.</summary>
        public FormaTag Transladada(double du, double dv)
        {
            FormaTag f = (FormaTag)MemberwiseClone();
            f.U += du; f.V += dv;
            f.A0U += du; f.A0V += dv; f.A1U += du; f.A1V += dv;
            f.B0U += du; f.B0V += dv; f.B1U += du; f.B1V += dv;
            f.EnvUMin += du; f.EnvUMax += du; f.EnvVMin += dv; f.EnvVMax += dv;
            return f;
        }

        private void _Incluir(double u, double v)
        {
            if (u < EnvUMin) EnvUMin = u;
            if (u > EnvUMax) EnvUMax = u;
            if (v < EnvVMin) EnvVMin = v;
            if (v > EnvVMax) EnvVMax = v;
        }
    }
}
