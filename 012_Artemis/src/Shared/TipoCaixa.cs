namespace Artemis.Shared
{
    /// <summary>
    /// Nenhuma is zero, so an unset box kind reads as none, distinct from NaoCaixa.
    /// </summary>
    public enum TipoCaixa
    {

        Nenhuma,
        NaoCaixa,
        Inspecao,
        Passagem,
        Gordura,
        Areia,
        Outra,
        Espuma,
        SifonadaEspecial
    }
}
