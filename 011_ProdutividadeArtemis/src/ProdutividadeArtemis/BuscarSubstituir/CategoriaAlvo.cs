/*
 * Four target categories: Tubos, Conexoes, Acessorios and Pecas.
 */
namespace ProdutividadeArtemis.BuscarSubstituir
{
    public enum CategoriaAlvo
    {
        Tubos,
        Conexoes,
        Acessorios,
        Pecas
    }
}
