using System.IO;

namespace Artemis.BackEnd.Detalhamento
{
    // Diario de depuracao dos motores (debug_detalhar.txt): so escreve com a chave
    // "debug_detalhar" ligada no preferencias.cfg.
    public static class DiarioDepuracao
    {
        private static readonly object _lk = new object();

        public static bool Ligado => CfgLeitura.LerBoolCfg("debug_detalhar", false);

        public static void Anexar(string caminho, string texto)
        {
            if (!Ligado || string.IsNullOrEmpty(caminho)) return;
            lock (_lk)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(caminho));
                File.AppendAllText(caminho, texto);
            }
        }
    }
}
