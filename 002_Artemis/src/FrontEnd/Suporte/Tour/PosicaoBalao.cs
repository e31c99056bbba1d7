namespace Artemis.FrontEnd.Suporte.Tour;

/// <summary>Onde o balão do tour prefere encostar relativo ao elemento.</summary>
public enum PosicaoBalao
{
    /// <summary>
    /// Auto is the first member, so it is the value 0 and the default for an uninitialized field of
    /// this type.
    /// </summary>
    Auto,
    Direita,
    Esquerda,
    Acima,
    Abaixo,
    Centro
}
