namespace Artemis.Acesso
{
    /// <summary>
    /// Estado da sessão.
    /// </summary>
    public enum StatusSessao
    {
        /// <summary>Nunca logaram neste usuário Windows.</summary>
        NaoAutenticado,

        /// <summary>Logados e sessão validada.</summary>
        Autenticado,

        /// <summary>Sem validação online — usando cache local dentro da janela de graça.</summary>
        AutenticadoOffline,

        /// <summary>Assinatura venceu.</summary>
        AssinaturaVencida,

        /// <summary>Outra máquina entrou; esta sessão foi revogada.</summary>
        EncerradaEmOutroPc,
    }
}
