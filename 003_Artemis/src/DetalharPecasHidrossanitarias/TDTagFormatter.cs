using System.Text.RegularExpressions;

namespace DetalharPecasHidrossanitarias
{
    /// <summary>Textos curtos de tag montados a partir das descrições do fabricante.</summary>
    internal static class TDTagFormatter
    {
        private static readonly Regex _Medidas = new Regex(@"\d+(?:[.,]\d+)?(?:\s*[xX×]\s*\d+(?:[.,]\d+)?){1,2}", RegexOptions.Compiled);
        private static readonly Regex _Saida = new Regex(@"sa[ií]da\s*(?:de\s*)?(?:dn\s*)?(\d+(?:[.,]\d+)?)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Medidas da caixa sifonada ("150x150x50") e a saída ("saída 40"), lidas da descrição da
        /// instância, senão da do tipo, senão do nome do tipo; sem medidas, a primeira descrição não vazia.
        /// </summary>
        public static string ResumoCaixaSifonada(string descInstancia, string descTipo, string nomeTipo)
        {
            foreach (string s in new[] { descInstancia, descTipo, nomeTipo })
            {
                if (string.IsNullOrWhiteSpace(s)) continue;
                Match m = _Medidas.Match(s);
                if (!m.Success) continue;
                string medidas = Regex.Replace(m.Value, @"\s*[xX×]\s*", "x");
                Match sd = _Saida.Match(s);
                return sd.Success ? medidas + " - saída " + sd.Groups[1].Value : medidas;
            }
            foreach (string s in new[] { descInstancia, descTipo, nomeTipo })
                if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
            return "";
        }
    }
}
