namespace Artemis.Shared
{
    /// <summary>
    /// Default value is TodasDiferentes, the first member.
    /// </summary>
    public enum PoliticaLigacoes
    {
        TodasDiferentes,
        SoPrincipal,
    }
}
