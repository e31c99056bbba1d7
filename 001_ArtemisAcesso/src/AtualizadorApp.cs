namespace Artemis.Acesso
{
    /// <summary>Versão do plugin que roda, informada ao backend no login e na telemetria.</summary>
    public static class AtualizadorApp
    {
        public static string VersaoAtual => typeof(AtualizadorApp).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
