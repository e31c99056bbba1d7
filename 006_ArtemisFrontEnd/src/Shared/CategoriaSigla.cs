namespace Artemis.FrontEnd.Shared
{
    /// <summary>
    /// Agrupadores de siglas de parâmetro: Peça, Acessório e Coluna.
    /// </summary>
    public enum CategoriaSigla
    {
        /// <summary>
        /// Members are positional, so inserting a new group before Coluna shifts the stored numeric
        /// values.
        /// </summary>
        Peca,
        Acessorio,
        Coluna,
        Acessorios = Acessorio
    }
}
