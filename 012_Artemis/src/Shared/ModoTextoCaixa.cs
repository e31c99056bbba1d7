namespace Artemis.Shared
{
    /// <summary>
    /// Default value is Normal, the first member.
    /// </summary>
    public enum ModoTextoCaixa
    {

        Normal,
        NaoCaixa,
        Aninhado,
        SemMedida,
        Sempre,
        Descoberta,
        GorduraComVolume,
        ConexaoDeLinha,
        PorRegra
    }
}
