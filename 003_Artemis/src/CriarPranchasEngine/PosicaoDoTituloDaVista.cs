namespace CriarPranchasEngine
{
    /// <summary>Os valores do "mostrar título" do tipo de viewport, pelo nome.</summary>
    public static class PosicaoDoTituloDaVista
    {
        public const int Oculto = TipoDeViewport.MOSTRAR_NAO;
    }
}
