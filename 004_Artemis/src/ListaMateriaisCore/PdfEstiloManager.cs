/*
 * Stores the PDF style of the materials list in a UTF-8 key=value file beside the behaviour
 * settings, under the Artemis application-data folder. Carregar starts from a default PdfEstilo
 * and overrides only keys that parse, with colours checked by _SanitizarHex against the current
 * value as fallback. Salvar writes every key, ResetarParaPadrao deletes the file, and
 * FontesSugeridas offers a fixed list of font names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ListaMateriaisCore
{
    public static class PdfEstiloManager
    {
        public static string GetConfigPath()
        {
            string pasta = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Artemis");
            // Creates the folder on every lookup, so Salvar never writes into a missing directory.
            Directory.CreateDirectory(pasta);
            return Path.Combine(pasta, "Artemis_PdfEstilo.cfg");
        }

        public static PdfEstilo Carregar()
        {
            PdfEstilo e = new PdfEstilo();
            string path = GetConfigPath();
            if (!File.Exists(path)) return e;

            try
            {
                foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    // Only the first '=' splits key and value; keys match ignoring case and
                    // unknown ones are ignored.
                    if (!raw.Contains("=")) continue;
                    int i = raw.IndexOf('=');
                    string chave = raw.Substring(0, i).Trim().ToLowerInvariant();
                    string valor = raw.Substring(i + 1).Trim();
                    switch (chave)
                    {
                        // Each colour falls back to the value it already had, so an invalid entry
                        // keeps the default and a repeated key keeps its last valid value.
                        case "corheader":     e.CorHeader     = _SanitizarHex(valor, e.CorHeader);     break;
                        case "cortotal":      e.CorTotal      = _SanitizarHex(valor, e.CorTotal);      break;
                        case "cortitulo":     e.CorTitulo     = _SanitizarHex(valor, e.CorTitulo);     break;
                        case "corcategoria":  e.CorCategoria  = _SanitizarHex(valor, e.CorCategoria);  break;
                        case "cortexto":      e.CorTexto      = _SanitizarHex(valor, e.CorTexto);      break;
                        case "corhachura":    e.CorHachura    = _SanitizarHex(valor, e.CorHachura);    break;
                        case "headertexto":   e.HeaderTexto   = _SanitizarHex(valor, e.HeaderTexto);   break;
                        case "categoriatexto":e.CategoriaTexto= _SanitizarHex(valor, e.CategoriaTexto);break;
                        case "totaltexto":    e.TotalTexto    = _SanitizarHex(valor, e.TotalTexto);    break;
                        case "fontefamilia":
                            // Any non-blank name is accepted as is; nothing here checks that the
                            // font is installed.
                            if (!string.IsNullOrWhiteSpace(valor)) e.FonteFamilia = valor;
                            break;
                        case "fontetamanholinhas":
                            double ft;
                            // Size must be between 6 and 24 inclusive, read with '.' as decimal
                            // point; '10,5' parses as 105 and is rejected.
                            if (double.TryParse(valor, System.Globalization.NumberStyles.Any,
                                    System.Globalization.CultureInfo.InvariantCulture, out ft) && (ft >= 6 && ft <= 24))
                                e.FonteTamanhoLinhas = ft;
                            break;
                    }
                }
            }
            catch { /* fica no default */ }
            // A read failure keeps everything parsed before it.
            return e;
        }

        public static void Salvar(PdfEstilo e)
        {
            if (e == null) return;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# Artemis - Estilo do PDF da Lista de Materiais");
            sb.AppendLine("# Cores em #RRGGBB. Fonte deve existir no Windows.");
            sb.AppendLine("CorHeader="     + e.CorHeader);
            sb.AppendLine("CorTotal="      + e.CorTotal);
            sb.AppendLine("CorTitulo="     + e.CorTitulo);
            sb.AppendLine("CorCategoria="  + e.CorCategoria);
            sb.AppendLine("CorTexto="      + e.CorTexto);
            sb.AppendLine("CorHachura="    + e.CorHachura);
            sb.AppendLine("HeaderTexto="   + e.HeaderTexto);
            sb.AppendLine("CategoriaTexto="+ e.CategoriaTexto);
            sb.AppendLine("TotalTexto="    + e.TotalTexto);
            sb.AppendLine("FonteFamilia="  + e.FonteFamilia);
            // At most two decimals in the invariant culture, matching what Carregar parses.
            sb.AppendLine("FonteTamanhoLinhas=" + e.FonteTamanhoLinhas.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            File.WriteAllText(GetConfigPath(), sb.ToString(), new UTF8Encoding(false));
        }

        public static void ResetarParaPadrao()
        {
            string path = GetConfigPath();
            if (File.Exists(path))
            {
                // A failed delete is ignored.
                try { File.Delete(path); } catch { }
            }
        }

        /// <summary>
        /// Aceita "#RRGGBB" ou "RRGGBB". Qualquer outra coisa devolve o fallback.
        /// </summary>
        private static string _SanitizarHex(string entrada, string fallback)
        {
            if (string.IsNullOrWhiteSpace(entrada)) return fallback;
            string s = entrada.Trim();
            // The '#' is added when absent, so 'RRGGBB' and '#RRGGBB' reach the same check.
            if (!s.StartsWith("#")) s = "#" + s;

            // Only exactly six characters after one '#' pass: '#FFF' and '##123456' both return
            // the fallback.
            if (s.Length == 7)
            {
                for (int i = 1; i < 7; i++)
                {
                    char c = s[i];
                    bool ok =
                        (c >= '0' && c <= '9') ||
                        (c >= 'a' && c <= 'f') ||
                        (c >= 'A' && c <= 'F');
                    if (!ok) return fallback;
                }
                // Normalised to upper case, e.g. ' 1a2b3c ' becomes '#1A2B3C'.
                return s.ToUpperInvariant();
            }

            return fallback;
        }

        /// <summary>
        /// Fontes sugeridas.
        /// </summary>
        public static List<string> FontesSugeridas()
        {
            // Builds a new list on each call, so a caller may change it without affecting later
            // calls.
            return new List<string>
            {
                "Segoe UI", "Arial", "Calibri", "Verdana", "Tahoma",
                "Times New Roman", "Georgia", "Consolas"
            };
        }
    }
}
