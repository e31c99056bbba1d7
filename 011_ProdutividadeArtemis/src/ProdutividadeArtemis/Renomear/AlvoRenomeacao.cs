/*
 * Five rename targets, from NomeVista through NumeroPrancha.
 */
namespace ProdutividadeArtemis.Renomear
{
    public enum AlvoRenomeacao
    {
        NomeVista,
        TituloNoCarimbo,
        DetalheNaPrancha,
        NomePrancha,
        NumeroPrancha
    }
}
