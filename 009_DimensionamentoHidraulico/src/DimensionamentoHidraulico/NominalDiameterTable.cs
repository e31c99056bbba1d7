namespace DimensionamentoHidraulico
{
    /// <summary>
    /// Diâmetro interno de reserva, para os materiais que a tabela Ferreto não traz: as variantes
    /// de PVC usam a série do PVC soldável.
    /// </summary>
    public static class NominalDiameterTable
    {
        /// <summary>Diâmetro interno (mm); 0 quando o material não tem tabela.</summary>
        public static double GetInternalDiameter(PipeMaterial material, double dnMm)
        {
            if (material == PipeMaterial.PVC_Normal || material == PipeMaterial.PVC_Reforcado)
                return TabelasFerreto.DiametroInternoMm(PipeMaterial.PVC_Soldavel, dnMm);
            return TabelasFerreto.DiametroInternoMm(material, dnMm);
        }
    }
}
