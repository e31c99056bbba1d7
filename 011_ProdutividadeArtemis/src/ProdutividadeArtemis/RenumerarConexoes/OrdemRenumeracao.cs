/*
 * The same three orders, XY, YX and PorNivel, as a separate type for connections.
 */
namespace ProdutividadeArtemis.RenumerarConexoes
{
    public enum OrdemRenumeracao { XY, YX, PorNivel }
}
