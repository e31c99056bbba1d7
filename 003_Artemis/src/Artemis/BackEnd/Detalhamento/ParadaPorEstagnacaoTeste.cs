namespace Artemis.BackEnd.Detalhamento;

using System;

/// <summary>
/// Janela (ms) do critério de parada por estagnação do loop automático de documentação:
/// imposta por <see cref="MsSemMelhora"/> ou lida da configuração
/// (`nego_parada_estagnacao_ms`), com cache de 5 s.
/// </summary>
public static class ParadaPorEstagnacaoTeste
{
    /// <summary>
    /// Padrão de 2 s (chave `nego_parada_estagnacao_ms` ausente, ilegível ou negativa).
    /// </summary>
    public const int PADRAO_MS = 2000;

    public static int Efetivo()
    {
        // Leitura memoizada: roda a cada ciclo do loop automático; a cfg é relida no
        // máximo a cada 5 s.
        int ms = MsSemMelhora;
        // A zero or positive override wins outright, so zero is a valid forced window and only a
        // negative value falls back to the configuration.
        if (ms >= 0) return ms;
        DateTime agora = DateTime.UtcNow;
        // The int.MinValue sentinel forces the first read; after that the key is re-read once more
        // than 5 s have passed, so a 2.5 s cycle reads it on every second call.
        if (_cfgMs == int.MinValue || (agora - _lidoEm).TotalSeconds > 5)
        {
            try { _cfgMs = CfgLeitura.LerIntCfg("nego_parada_estagnacao_ms", PADRAO_MS); }
            catch { _cfgMs = PADRAO_MS; }
            // A negative configured value would mean "use the configuration" again, so it is
            // replaced by the 2 s default.
            if (_cfgMs < 0) _cfgMs = PADRAO_MS;
            _lidoEm = agora;
        }
        return _cfgMs;
    }

    /// <summary>Janela (ms) imposta; negativa = usa a configuração.</summary>
    public static int MsSemMelhora = -1;

    // Cache da leitura de nego_parada_estagnacao_ms (ver Efetivo()).
    private static int _cfgMs = int.MinValue;
    private static DateTime _lidoEm = DateTime.MinValue;
}
