namespace Artemis.Acesso
{
    /// <summary>
    /// Acesso da Biblioteca de Famílias. A janela da Biblioteca só a nomeia (alias BK);
    /// o botão já é liberado pelo AcessoManager com a chave "botao_biblioteca".
    /// </summary>
    public static class BibliotecaAcesso
    {
    }
}
