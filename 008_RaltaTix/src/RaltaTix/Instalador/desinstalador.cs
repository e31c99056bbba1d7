/*
 * Reads the uninstaller's command-line switches, then either removes everything without a window
 * or shows the uninstaller window in a new WPF application.
 */
using System.Windows;
using System.Windows.Controls;

namespace RaltaTix.Instalador
{
    internal static class Desinstalador
    {
        public static void Executar(string[] args)
        {
            string raiz = null, local = null, temp = null, chave = "RaltaTix";
            bool silencioso = false, dados = false;
            // Each value switch takes the following argument, and one given last with no value is
            // ignored. The key defaults to "RaltaTix", and --silencioso and --dados may appear
            // anywhere.
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string p = i + 1 < args.Length ? args[i + 1] : null;
                if (a == "--root" && p != null) raiz = p;
                if (a == "--local" && p != null) local = p;
                if (a == "--temp" && p != null) temp = p;
                if (a == "--chave" && p != null) chave = p;
                if (a == "--silencioso") silencioso = true;
                if (a == "--dados") dados = true;
            }
            JanelaDesinstalador janela = new JanelaDesinstalador(raiz, local, temp, chave);
            // In silent mode the window object is built but never shown. Its DesinstalarSemUi
            // method does the work, receiving the --dados flag.
            if (silencioso)
            {
                janela.DesinstalarSemUi(dados);
            }
            else
            {
                Application app = new Application();
                app.Run(janela);
            }
        }
    }
}
