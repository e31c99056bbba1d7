namespace Artemis.Shared
{
    /// <summary>
    /// Default value is Milimetro, the first member.
    /// </summary>
    public enum UnidadeDiametro
    {
        Milimetro,
        Polegada,
    }
}
