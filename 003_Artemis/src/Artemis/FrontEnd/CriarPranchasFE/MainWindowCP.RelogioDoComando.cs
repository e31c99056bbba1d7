namespace Artemis.FrontEnd.CriarPranchasFE;

public partial class MainWindowCP
{
    /// <summary>Marco do clique na ribbon (o comando o liga); a janela lê o tempo até abrir e o desliga.</summary>
    public static System.Diagnostics.Stopwatch RelogioDoComando;
}
