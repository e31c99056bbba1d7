/*
 * Five problem kinds, from SistemaInexistente through SimboloNulo.
 */
namespace ProdutividadeArtemis.CorrigirInexistentes
{
    public enum TipoProblema
    {
        SistemaInexistente,
        TipoInexistente,
        SemMEPSystem,
        ParametroLixo,
        SimboloNulo
    }
}
