namespace Artemis.Shared
{
    /// <summary>
    /// Default value is Ok, the first member.
    /// </summary>
    public enum EstadoParametrosNavegador
    {
        Ok,
        Criado,
        ConflitoTipo,
        ConflitoHomonimo,
        Falhou
    }
}
