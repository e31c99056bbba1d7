namespace Artemis.Exportar.IFCColorido
{
    #region Enums auxiliares

    /// <summary>
    /// Define o nível de tesselagem (aproximação geométrica) da exportação.
    /// </summary>
    public enum IFCTessellationLOD
    {
        /// <summary>
        /// Order runs from coarsest to finest, so numeric comparison reflects detail level.
        /// </summary>
        ExtraBaixo,
        Baixo,
        Medio,
        Alto
    }

    /// <summary>
    /// Members ending in InTN are the true-north variants of Project and Internal.
    /// </summary>
    public enum IFCSitePlacement
    {
        Shared,
        Site,
        Project,
        Internal,
        ProjectInTN,
        InternalInTN
    }

    public enum IFCFileFormat
    {
        /// <summary>IFC em formato STEP nativo (.ifc)</summary>
        IFC,
        /// <summary>IFC em formato XML (.ifcxml)</summary>
        IFCXML,
        /// <summary>IFC em formato ZIP comprimido (.ifczip)</summary>
        IFCZIP
    }

    /// <summary>
    /// Define como os vínculos Revit serão exportados na mesma operação.
    /// </summary>
    public enum IFCLinkedFileExport
    {
        NaoExportar,
        ComoMesclados,
        ComoSeparados
    }

    /// <summary>
    /// Status de um vínculo IFC avaliado para exportação individualizada.
    /// </summary>
    public enum StatusVinculoIFC
    {
        /// <summary>
        /// Only Incluido marks a link that will be exported; every other member is a reason for
        /// skipping it.
        /// </summary>
        Incluido,
        NaoCarregado,
        ForaDaVista,
        SemGeometria,
        SaltInvalido,
        NaoSuportado
    }

    #endregion
}
