namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Alvo fixo de reprodução do arranjo: rótulo, direções por eixo e zona por eixo.
    /// </summary>
    public sealed class AlvoArranjo
    {
        /// <summary>Rótulo para o trace.</summary>
        public string Rotulo;
        /// <summary>Direção ao longo do eixo.</summary>
        public double[] U;
        /// <summary>Direção perpendicular ao eixo.</summary>
        public double[] V;
        /// <summary>Zona por eixo.</summary>
        public string[] Zona;
        /// <summary>
        /// All fields start null. The caller fills in U, V and Zona for each axis.
        /// </summary>
        public AlvoArranjo()
        {
        }
    }
}
