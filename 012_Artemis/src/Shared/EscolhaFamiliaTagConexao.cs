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
        NenhumaNoDocumento,
        // Os mesmos resultados com os nomes que as ferramentas usam.
        Padrao = Configurada,
        FamiliaArtemis = NossaSemPreferencia,
        SemConfigLidaComoPadrao = NossaSemPreferencia,
        Customizada = PrimeiraSemPreferencia,
        SemConfigSemAmbas = PrimeiraSemPreferencia,
        PedidaSumiu = ConfiguradaAusente,
        SelecionadaNaoResolvida = ConfiguradaAusente,
        FamiliaFaltandoSomenteEmpacotamento = NenhumaNoDocumento
    }
}
