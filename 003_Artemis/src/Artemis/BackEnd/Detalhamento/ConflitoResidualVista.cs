using System;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Um conflito que ficou na vista depois do lote (dois motores, ou um aviso de fluxo): quem
    /// e com quem, onde (U, V no plano da vista; X, Y, Z no modelo) e o raio do destaque, em pes.
    /// </summary>
    public sealed class ConflitoResidualVista
    {
        public string MotorA, MotorB, Tipo;
        public long AlvoA, AlvoB, TagA;
        public double U, V, X, Y, Z, RaioPes;
        /// <summary>Aviso (nao e choque de tags): os de fluxo entram por RevisaoDoLote.RegistrarAvisosFluxo.</summary>
        public bool Aviso;
        /// <summary>Aviso que nao aponta erro de sentido (contado a parte).</summary>
        public bool Neutro;

        public ConflitoResidualVista Copia() { return (ConflitoResidualVista)MemberwiseClone(); }
    }

    /// <summary>Uma juncao da rede (o elemento onde os tubos se encontram) e os tubos que chegam nela.</summary>
    public sealed class JuncaoFluxo
    {
        public long Juncao;
        public long[] Tubos;
    }

    /// <summary>Uma seta de fluxo lancada na vista: o tubo alvo, o motor, a tag e a caixa no plano (U, V, meias medidas).</summary>
    public sealed class SetaNaVista
    {
        public long Alvo, TagId;
        public string Motor;
        public double U, V, MeiaLen, MeiaAlt;
    }
}
