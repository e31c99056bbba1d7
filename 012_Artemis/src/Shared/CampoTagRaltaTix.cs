namespace Artemis.Shared
{
    /// <summary>
    /// Default value is Tag, the first member.
    /// </summary>
    public enum CampoTagRaltaTix
    {
        Tag,
        Diametro,
        Altura
    }

    public enum CategoriaTagRaltaTix
    {
        Conexao,
        Peca,
        Acessorio
    }
}
