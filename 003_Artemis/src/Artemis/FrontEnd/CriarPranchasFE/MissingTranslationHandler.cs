namespace Artemis.FrontEnd.CriarPranchasFE
{
    /// <summary>
    /// A tradução dos textos da tela: a interface é em português e não há outra língua carregada,
    /// então o texto pedido volta como está.
    /// </summary>
    public sealed class MissingTranslationHandler
    {
        public static MissingTranslationHandler CurrentInstance { get; } = new MissingTranslationHandler();

        public string Translate(string texto) => texto;
    }
}
