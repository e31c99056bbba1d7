namespace ProdutividadeArtemis.BuscarSubstituir
{
    /// <summary>
    /// One search condition: the parameter (with the "  [tipo]" suffix for a type parameter), the
    /// comparison, the value, and the connector that joins it to the next condition.
    /// </summary>
    public class CondicaoFiltro
    {
        public string Parametro;
        public OperadorCondicao Operador;
        public string Valor;
        public ConectorLogico Conector;
    }
}
