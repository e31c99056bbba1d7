using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ComprasDoMeuJeito
{
    /// <summary>
    /// Parâmetro preferido para nomear cada categoria (chave = BuiltInCategory, valor = nome do
    /// parâmetro; sem linha = "Automatico"), em %AppData%\Artemis\Artemis_Parametros.cfg, uma
    /// linha categoria=parametro.
    /// </summary>
    public static class ParametrosManager
    {
        public static Dictionary<string, string> Carregar()
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "Artemis_Parametros.cfg");
            try
            {
                if (!File.Exists(p)) return d;
                foreach (string linha in File.ReadAllLines(p, Encoding.UTF8))
                {
                    int i = linha.IndexOf('=');
                    if (i > 0) d[linha.Substring(0, i).Trim()] = linha.Substring(i + 1).Trim();
                }
            }
            catch { }
            return d;
        }
    }
}
