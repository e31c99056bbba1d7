/*
 * Ten condition operators, plus ConectorLogico with the values E and OU to join conditions.
 */
namespace ProdutividadeArtemis.BuscarSubstituir
{
    public enum OperadorCondicao
    {
        Igual,
        Diferente,
        Contem,
        NaoContem,
        Maior,
        Menor,
        MaiorIgual,
        MenorIgual,
        Existe,
        NaoExiste
    }

    public enum ConectorLogico { E, OU }
}
