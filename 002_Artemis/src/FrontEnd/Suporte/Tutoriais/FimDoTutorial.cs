namespace Artemis.FrontEnd.Suporte.Tutoriais;

/// <summary>Como o tutorial terminou.</summary>
public enum FimDoTutorial
{
    /// <summary>
    /// Fechou is the value 0, so an unset result reads as a plain close.
    /// </summary>
    Fechou,
    Concluiu,
    VoltarAoSuporte,
    UsarAgora
}
