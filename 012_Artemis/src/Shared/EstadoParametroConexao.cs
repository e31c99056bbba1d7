namespace Artemis.Shared
{
    /// <summary>
    /// Members mirror EstadoParametroTag by name; they are separate types, not interchangeable.
    /// </summary>
    public enum EstadoParametroConexao
    {
        Ok,
        Criado,

        ConflitoTipo,
        ConflitoHomonimo,
        Falhou,
        InexistenteOuFoiRemovido
    }
}
