namespace Artemis.Shared
{
    /// <summary>
    /// Default value is Ok, the first member.
    /// </summary>
    public enum EstadoParametroTag
    {
        Ok,
        Criado,
        ConflitoTipo,
        ConflitoHomonimo,
        Falhou
    }
}
