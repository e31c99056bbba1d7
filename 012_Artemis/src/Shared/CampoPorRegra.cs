namespace Artemis.Shared
{

    /// <summary>
    /// Nenhum comes first, so a default-initialized field reads as no rule.
    /// </summary>
    public enum CampoPorRegra
    {

        Nenhum,
        RaloLinear,
        Calha,
        Sumidouro,
        FiltroAnaerobio,
        FossaSeptica,
        CaixaDagua,
        CaixaInfiltracao
    }
}
