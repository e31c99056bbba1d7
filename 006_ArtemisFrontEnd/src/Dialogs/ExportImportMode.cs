namespace Artemis.FrontEnd.Dialogs
{
    //================================================================
    /// <summary>
    /// Modo de operação do Exportar/Importar unificado.
    /// </summary>
    public enum ExportImportMode
    {
        /// <summary>
        /// Export is the default value of an unset mode.
        /// </summary>
        Export,
        Import
    }
}
