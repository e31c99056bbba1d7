using System;

namespace RaltaTix.Instalador
{
    /// <summary>
    /// Início do "Desinstalar RaltaTix.exe", que o instalador embute e registra no Windows.
    /// </summary>
    static class ProgramDesinstalador
    {
        [STAThread]
        static void Main(string[] args)
        {
            Desinstalador.Executar(args);
        }
    }
}
