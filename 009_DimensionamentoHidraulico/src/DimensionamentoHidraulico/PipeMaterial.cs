namespace DimensionamentoHidraulico
{
    /// <summary>
    /// Material do tubo. Os nomes valem como chave da configuração ("rugosidade.PVC_Soldavel") e
    /// como texto de <see cref="HydraulicSegment.Material"/>.
    /// </summary>
    public enum PipeMaterial
    {
        PVC_Soldavel,
        PVC_Normal,
        PVC_Reforcado,
        CPVC,
        PPR,
        Cobre,
        AcoGalvanizado,
        Inox,
        PEAD,
        Unknown
    }
}
