/*
 * Replaces each {Name} marker in a text with the matching field of a CondicaoContext, ignoring
 * case in the name. Text without '{' comes back unchanged, and so does any text when the context
 * is null. Null text comes back as "".
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ListaMateriaisCore.CondicoesAvancadas
{
    /// <summary>
    /// Troca os marcadores de um texto ("{NomeFamilia} {Diametro}") pelos campos do item.
    /// Marcador desconhecido fica como veio.
    /// </summary>
    public static class PlaceholderResolver
    {
        /// <summary>
        /// Only ASCII letters between braces form a marker, so "{Nome_Familia}" or "{1}" are never
        /// touched.
        /// </summary>
        private static readonly Regex _rx = new Regex(@"\{([A-Za-z]+)\}", RegexOptions.Compiled);

        public static string Resolver(string texto, CondicaoContext ctx)
        {
            if (string.IsNullOrEmpty(texto) || texto.IndexOf('{') < 0 || ctx == null) return texto ?? "";
            return _rx.Replace(texto, m =>
            {
                // The name is lowercased, so "{NomeFamilia}" and "{NOMEFAMILIA}" resolve to the
                // same field.
                switch (m.Groups[1].Value.ToLowerInvariant())
                {
                    case "nomematerial": return ctx.NomeMaterial ?? "";
                    case "nomefamilia": return ctx.NomeFamilia ?? "";
                    case "nometipo": return ctx.NomeTipo ?? "";
                    case "nomesistema": return ctx.NomeSistema ?? "";
                    case "descricao": return ctx.Descricao ?? "";
                    case "diametro": return ctx.Diametro ?? "";
                    // Uses invariant culture with "0.##", so 12.5 gives "12.5", 20 gives "20" and
                    // 3.456 gives "3.46".
                    case "diametronum": return ctx.DiametroNum.ToString("0.##", CultureInfo.InvariantCulture);
                    case "angulo": return ctx.Angulo ?? "";
                    // Só o número do ângulo, sem colchetes nem texto ("[INEXISTENTE: 30]" → "30").
                    case "angulolimpo": var a = Regex.Match(ctx.Angulo ?? "", @"\d+([.,]\d+)?"); return a.Success ? a.Value : "";
                    case "classerevit": return ctx.ClasseRevit ?? "";
                    case "categoria": return ctx.Categoria ?? "";
                    // Returns the whole match, braces included, so the marker stays in the text.
                    default: return m.Value;
                }
            });
        }
    }
}
