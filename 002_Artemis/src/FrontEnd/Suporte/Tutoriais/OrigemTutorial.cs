namespace Artemis.FrontEnd.Suporte.Tutoriais;

/// <summary>De onde o tutorial partiu.</summary>
public enum OrigemTutorial
{
    /// <summary>
    /// Suporte is the value 0 and the default when no origin is assigned.
    /// </summary>
    Suporte,
    Comando
}
