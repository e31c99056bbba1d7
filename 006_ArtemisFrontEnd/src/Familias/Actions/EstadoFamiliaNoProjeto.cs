namespace Artemis.FrontEnd.Familias.Actions
{
    /// <summary>
    /// Estado da família do Registro no projeto ativo.
    /// </summary>
    public enum EstadoFamiliaNoProjeto
    {
        /// <summary>
        /// Ausente is the default value, meaning the family is not loaded in the active project.
        /// </summary>
        Ausente,

        Editavel,

        NoLocal,

        NaoEditavel,
    }
}
