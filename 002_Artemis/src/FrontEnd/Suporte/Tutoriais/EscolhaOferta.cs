namespace Artemis.FrontEnd.Suporte.Tutoriais;

/// <summary>Resultado da caixinha de oferta de tutorial.</summary>
public enum EscolhaOferta
{
    /// <summary>"Fazer o tour" — abre o tutorial.</summary>
    Tour,
    /// <summary>"Procurar algo específico" — abre o Suporte normalmente.</summary>
    Procurar,
    /// <summary>"Agora não" — fecha sem abrir nada.</summary>
    AgoraNao
}
