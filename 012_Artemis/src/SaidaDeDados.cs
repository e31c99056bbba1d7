namespace Artemis;

/// <summary>
/// Interruptor unico da saida de dados do diagnostico.
///
/// Ordem: o arquivo <c>saida_de_dados.off</c> na pasta Artemis do perfil
/// desliga sempre; senao liga na maquina fixa ou com a variavel
/// <c>RALTATIX_SAIDA_DADOS</c> COM O VALOR <c>1</c> — exigir o VALOR fecha o
/// caminho acidental. Calculado uma vez por sessao.
/// </summary>
public static class SaidaDeDados
{
    /// <summary>Maquina que grava sem a variavel de ambiente.</summary>
    public const string MAQUINA_DO_TORTATIX = "MAQUINA-EXEMPLO";

    /// <summary>Variavel de ambiente que liga a saida com o valor <c>1</c>.</summary>
    public const string VARIAVEL_AMBIENTE = "RALTATIX_SAIDA_DADOS";
    /// <summary>
    /// Always false when the computation throws; the value is fixed for the whole session, so
    /// creating or deleting the off file only takes effect on the next start.
    /// </summary>
    public static bool Ligada
    {
        get
        {
            try { return _ligada.Value; } catch { return false; }
        }
    }

    /// <summary>
    /// Order: the off file is checked first, then the machine name, then the variable; the first
    /// rule that matches decides.
    /// </summary>
    private static bool Calcular()
    {
        try
        {
            var pasta = System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.ApplicationData);

            // Cancela por arquivo na pasta do perfil.
            if (System.IO.File.Exists(System.IO.Path.Combine(pasta, "Artemis", "saida_de_dados.off")))
                return false;

            // A ordem importa: o cancelamento prevalece sobre a propria maquina escolhida.
            if (string.Equals(System.Environment.MachineName,
                    MAQUINA_DO_TORTATIX, System.StringComparison.OrdinalIgnoreCase))
                return true;

            // A variavel so liga com o valor exato 1.
            if (System.Environment.GetEnvironmentVariable(VARIAVEL_AMBIENTE) == "1")
                return true;
        }
        catch
        {
            // Diagnostico nunca atrapalha o assistente: na duvida NAO liga.
        }
        return false;
    }

    /// <summary>
    /// Lazy makes Calcular run at most once per session, on the first read of Ligada.
    /// </summary>
    private static readonly System.Lazy<bool> _ligada = new System.Lazy<bool>(Calcular);
}
