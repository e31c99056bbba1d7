namespace Artemis.Shared
{
    /// <summary>
    /// Default value is Tag, the first member.
    /// </summary>
    public enum CampoTagRaltaTix
    {
        Tag,
        Diametro,
        Altura
    }

    public enum CategoriaTagRaltaTix
    {
        Conexao,
        Peca,
        Acessorio,
        // Os mesmos alvos com os nomes que as ferramentas e as páginas usam.
        Tubulacao = Conexao,
        TC = Peca,
        PecaHidrossanitaria = Peca,
        TagPecaHidrossanitaria = Peca,
        TA = Acessorio,
        Acessorios = Acessorio,
        AcessorioTubulacao = Acessorio,
        PecaAcessorio = Acessorio,
        // Categorias elétricas (selos do lote), sem tag de fábrica.
        Eletroduto = 3,
        Leito = 4
    }
}
