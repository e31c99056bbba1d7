/*
 * Three kinds of library item: Familia, Modelo and Imagem.
 */
namespace ProdutividadeArtemis.Biblioteca
{
    public enum TipoItem { Familia, Modelo, Imagem }
}
