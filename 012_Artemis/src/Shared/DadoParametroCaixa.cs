namespace Artemis.Shared
{
    /// <summary>
    /// Outro is the default (zero) value for any unrecognized parameter data.
    /// </summary>
    public enum DadoParametroCaixa
    {

        Outro,
        Comprimento,
        Volume,
        Numero,
        Texto,
        SimNao,
        Sim = SimNao
    }
}
