namespace Artemis.Shared
{
    /// <summary>
    /// Default value is CentroDaPassagem, the first member.
    /// </summary>
    public enum PoliticaPassagem
    {
        CentroDaPassagem,
        PontaAPonta = CentroDaPassagem,
        CadaPonta,
    }
}
