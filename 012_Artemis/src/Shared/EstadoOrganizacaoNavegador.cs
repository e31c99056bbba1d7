namespace Artemis.Shared
{
    /// <summary>
    /// Default value is SemProjeto, the first member.
    /// </summary>
    public enum EstadoOrganizacaoNavegador
    {
        SemProjeto,
        SemDocumento = SemProjeto,
        Desconhecido,
        Indisponivel = Desconhecido,
        ParametrosAusentes,
        SemVistasMarcadas,
        OutraOrganizacao,
        ParcialRaltaTix,
        OrganizadoPeloRaltaTix,
        BasePadrao = OrganizadoPeloRaltaTix
    }
}
