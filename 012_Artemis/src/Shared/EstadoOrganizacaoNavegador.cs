namespace Artemis.Shared
{
    /// <summary>
    /// Default value is SemProjeto, the first member.
    /// </summary>
    public enum EstadoOrganizacaoNavegador
    {
        SemProjeto,
        Desconhecido,
        ParametrosAusentes,
        SemVistasMarcadas,
        OutraOrganizacao,
        ParcialRaltaTix,
        OrganizadoPeloRaltaTix
    }
}
