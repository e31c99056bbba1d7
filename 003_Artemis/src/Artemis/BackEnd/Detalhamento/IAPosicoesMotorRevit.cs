/*
 * Builds the position IA for one motor and view: flags come from configuration keys named after
 * the motor, the model loads when ordering or shadow is on, and with recording on it prepares the
 * motor's CSV and marks the view before returning.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    // Abre a IA de posicoes de um motor para a vista: as chaves ia_posicoes_<motor>_* do
    // preferencias.cfg e o modelo %AppData%\Artemis\IA\modelo_posicoes_v1.txt.
    public static class IAPosicoesMotorRevit
    {
        public static IAPosicoesMotor NovaVista(string motor, string rotulo, Action<string> log, Document doc, View view, double escala,
            string zerados, string significado)
        {
            string pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "IA");
            var m = new IAPosicoesMotor
            {
                Motor = motor,
                Log = log,
                Gravar = CfgLeitura.LerBoolCfg("ia_posicoes_" + motor + "_gravar", false),
                Sombra = CfgLeitura.LerBoolCfg("ia_posicoes_" + motor + "_sombra", false),
                Partida = CfgLeitura.LerBoolCfg("ia_posicoes_" + motor + "_partida", true),
            };
            // Shadow alone also loads the model; if loading fails it is only logged and Modelo
            // stays null, so OrdemPronta returns false.
            if (CfgLeitura.LerBoolCfg("ia_posicoes_" + motor + "_aplica", false) || m.Sombra)
            {
                try { m.Modelo = IASentido.Carregar(Path.Combine(pasta, "modelo_posicoes_v1.txt")); }
                catch (Exception e) { log?.Invoke("  [IA-POSICOES] (" + rotulo + ") modelo NAO carregado (segue a ordem de hoje): " + e.Message); }
            }
            if (m.Gravar)
            {
                Directory.CreateDirectory(pasta);
                m.Arquivo = Path.Combine(pasta, "posicoes_" + motor + ".csv");
                // The header goes in only when the file is created, so later views just append
                // their marker line to the same file.
                if (!File.Exists(m.Arquivo))
                    File.WriteAllText(m.Arquivo, "# zerados: " + zerados + "\n# " + significado + "\n");
                // InvariantCulture keeps the scale's decimal separator a dot, like the rows
                // GravarTag writes.
                File.AppendAllText(m.Arquivo, string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "# vista {0} '{1}' escala {2}\n", ElementIdCompat.ValorId(view.Id), view.Name, escala));
            }
            return m;
        }
    }
}
