using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Artemis.FrontEnd.Shared;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Leitura tipada das chaves "chave=valor" do %AppData%\Artemis\preferencias.cfg (o arquivo do
    /// ArtemisConfig), com o padrao quando a chave falta ou nao converte. Rele quando o arquivo muda.
    /// </summary>
    public static class CfgLeitura
    {
        /// <summary>O arquivo lido; pode ser trocado (testes).</summary>
        public static string Caminho = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "preferencias.cfg");

        private static readonly object _lk = new object();
        private static Dictionary<string, string> _vals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static string _lido;
        private static DateTime _mtime = DateTime.MinValue;

        public static string LerStrCfg(string chave, string padrao)
        {
            string v;
            return _Valores().TryGetValue(chave ?? "", out v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : padrao;
        }

        public static bool LerBoolCfg(string chave, bool padrao)
        {
            string v = LerStrCfg(chave, null);
            if (v == null) return padrao;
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
            return int.TryParse(LerStrCfg(chave, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out r) ? r : padrao;
        }

        public static double LerDoubleCfg(string chave, double padrao)
        {
            string v = LerStrCfg(chave, null);
            double r;
            return v != null && double.TryParse(v.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out r) ? r : padrao;
        }

        private static Dictionary<string, string> _Valores()
        {
            lock (_lk)
            {
                DateTime mt = DateTime.MinValue;
                try { if (File.Exists(Caminho)) mt = File.GetLastWriteTimeUtc(Caminho); } catch { }
                if (_lido == Caminho && mt == _mtime) return _vals;
                var vals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    if (mt != DateTime.MinValue)
                        foreach (string linha in CfgTexto.LerLinhas(Caminho))
                        {
                            string c = (linha ?? "").Trim();
                            int eq = c.IndexOf('=');
                            if (c.Length == 0 || c.StartsWith("#") || eq < 1) continue;
                            vals[c.Substring(0, eq).Trim()] = c.Substring(eq + 1).Trim();
                        }
                }
                catch { }
                _vals = vals; _lido = Caminho; _mtime = mt;
                return _vals;
            }
        }
    }
}
