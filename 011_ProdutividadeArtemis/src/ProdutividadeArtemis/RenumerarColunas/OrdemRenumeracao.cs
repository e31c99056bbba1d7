/*
 * Three renumbering orders for columns: XY, YX and PorNivel.
 */
namespace ProdutividadeArtemis.RenumerarColunas
{
    public enum OrdemRenumeracao { XY, YX, PorNivel }
}
