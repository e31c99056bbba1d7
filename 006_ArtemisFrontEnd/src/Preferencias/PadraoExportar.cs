using ExportarPranchas;

namespace Artemis.FrontEnd.Preferencias;

/// <summary>
/// Fonte única de <em>onde</em> estão as configurações de exportar.
/// </summary>
internal static class PadraoExportar
{
    // Desvio de caminho só para testes automatizados. Produção não toca nisto.
    private static string? _caminhoTeste;
    /// <summary>
    /// An empty path counts as not redirected, the same as null.
    /// </summary>
    internal static bool Desviado => !string.IsNullOrEmpty(_caminhoTeste);

    /// <summary>Cfg efetivo (produção ou desvio de teste).</summary>
    internal static ExportarPranchasConfig Cfg()
        => new ExportarPranchasConfig(_caminhoTeste);

    /// <summary>Lê o padrão de DWG único da configuração; false se a leitura falhar.</summary>
    internal static bool LerPadrao()
    {
        // Any exception, including a missing or unreadable file, is read as false, meaning one DWG
        // per sheet.
        try { return Cfg().PadraoDwgUnico(); }
        catch { return false; } // nunca quebrar a página
    }
}
