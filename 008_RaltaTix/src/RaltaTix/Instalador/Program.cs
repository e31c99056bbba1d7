/*
 * Parses the installer arguments, builds JanelaInstalador with the --root value, and with
 * --silencioso calls InstalarTudoSemUi and exits; otherwise it shows that window in a WPF
 * Application.
 */
using System;
using System.Windows;

namespace RaltaTix.Instalador
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            _Instalador(args);
        }

        static void _Instalador(string[] args)
        {
            string root = null;
            bool silencioso = false;
            for (int i = 0; i < args.Length; i++)
            {
                // A trailing --root with no value is ignored, so root stays null.
                if (args[i] == "--root" && i + 1 < args.Length) root = args[i + 1];
                if (args[i] == "--silencioso") silencioso = true;
            }

            JanelaInstalador janela = new JanelaInstalador(root);
            if (silencioso)
            {
                janela.InstalarTudoSemUi();
                return;
            }

            Application app = new Application();
            app.Run(janela);
        }
    }
}
