namespace Artemis.Shared
{
    /// <summary>
    /// Nenhuma is zero, so an unset dimension reads as none.
    /// </summary>
    public enum DimensaoCaixa
    {

        Nenhuma,
        Comprimento,
        Largura,
        Profundidade,
        Lado,
        Volume
    }
}
