namespace Artemis.DwgUnico {
    /// <summary>O que fazer com referências externas no DWG.</summary>
    public enum PoliticaXref {
        Recusar,    // aborta com XrefPrecisaBind se houver XREF no grupo
        Rejeitar = Recusar,
        /// <summary>
        /// Manter writes the XREFs without resolving them.
        /// </summary>
        Manter,     // grava as XREFs como estão, sem bind nem resolução
    }
}
