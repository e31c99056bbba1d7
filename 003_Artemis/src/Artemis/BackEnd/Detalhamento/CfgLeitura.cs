/*
 * Converts raw preferencias.cfg values from ArtemisConfig.GetRaw into typed values, returning the
 * default when a value is missing, blank or unparseable. Every reader goes through LerStrCfg, so
 * values are trimmed first.
 */
using System;
using System.Globalization;
using Artemis.FrontEnd.Shared;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Leitura tipada das chaves do preferencias.cfg pelo ArtemisConfig, com o padrao quando a
    /// chave falta, esta vazia ou nao converte.
    /// </summary>
    public static class CfgLeitura
    {
        public static string LerStrCfg(string chave, string padrao)
        {
            // A null key is looked up as an empty string.
            string v = ArtemisConfig.GetRaw(chave ?? "", null);
            return !string.IsNullOrWhiteSpace(v) ? v.Trim() : padrao;
        }

        public static bool LerBoolCfg(string chave, bool padrao)
        {
            string v = LerStrCfg(chave, null);
            if (v == null) return padrao;
            // Matching ignores case; an unrecognised word such as "talvez" falls through to the
            // default.
            switch (v.ToLowerInvariant())
            {
                case "1": case "true": case "sim": case "s": case "yes": case "on": return true;
                case "0": case "false": case "nao": case "não": case "n": case "no": case "off": return false;
            }
            return padrao;
        }

        public static int LerIntCfg(string chave, int padrao)
        {
            int r;
            // A missing value reaches TryParse as null, which fails and returns the default.
            return int.TryParse(LerStrCfg(chave, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out r) ? r : padrao;
        }

        public static double LerDoubleCfg(string chave, double padrao)
        {
            string v = LerStrCfg(chave, null);
            double r;
            // "1,5" reads as 1.5, but "1.234,5" becomes "1.234.5", which fails and returns the
            // default.
            return v != null && double.TryParse(v.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out r) ? r : padrao;
        }
    }
}
