namespace Artemis.Shared
{
    /// <summary>
    /// Default value is Configurada, the first member.
    /// </summary>
    public enum EscolhaFamiliaTagConexao
    {
        Configurada,
        NossaSemPreferencia,
        PrimeiraSemPreferencia,
        ConfiguradaAusente,
        NenhumaNoDocumento
    }
}
