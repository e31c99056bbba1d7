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
        private static string _Caminho()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "Artemis_Parametros.cfg");
        }

        public static Dictionary<string, string> Carregar()
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string p = _Caminho();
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

        public static void Salvar(Dictionary<string, string> d)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_Caminho()));
            var sb = new StringBuilder();
            foreach (var kv in d) sb.AppendLine(kv.Key + "=" + kv.Value);
            File.WriteAllText(_Caminho(), sb.ToString(), Encoding.UTF8);
        }
    }
}
