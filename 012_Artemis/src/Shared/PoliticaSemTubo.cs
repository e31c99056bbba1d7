namespace Artemis.Shared
{
    /// <summary>
    /// Default value is SoComTubo, the first member.
    /// </summary>
    public enum PoliticaSemTubo
    {
        SoComTubo,
        Ignorar = SoComTubo,
        IncluirConector,
        AlturaDeTodosDiametroSoComTubo,
    }
}
