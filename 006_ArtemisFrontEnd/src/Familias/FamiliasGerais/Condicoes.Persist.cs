/*
 * Writes a named condition and its rules as one line of text, and parses that line back.
 * Serializar percent-escapes the free-text fields so that the separators '|', ',' and ':' cannot
 * occur inside them. It joins each rule's four fields with ':', the rules with ',', and the
 * condition fields with '|'. Desserializar splits in the same order and unescapes. The type tag
 * goes last, so strings with fewer parts still load and leave it at its default.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.FrontEnd.Familias.FamiliasGerais
{
    public class CondicaoViewer
    {
        public string Nome { get; set; } = "";
        public string TagFamiliaNome { get; set; } = "";
        public string TagTipoNome { get; set; } = "";
        public List<RegraViewer> Regras { get; set; } = new List<RegraViewer>();
        public string OperadorLogico { get; set; } = "E"; // E ou OU

        public string Serializar()
        {
            // A null rule connector is written as 'E', the same default the reader applies when a
            // rule has only three fields.
            var regras = string.Join(",", Regras.Select(r =>
                Uri.EscapeDataString(r.Parametro) + ":" +
                Uri.EscapeDataString(r.Operador) + ":" +
                Uri.EscapeDataString(r.Valor) + ":" +
                Uri.EscapeDataString(r.Conector ?? "E")));
            // Example: name 'A B', family tag 'F', operator 'E', no rules and a null type tag give
            // 'A%20B|F|E||'.
            return Uri.EscapeDataString(Nome) + "|" +
                   Uri.EscapeDataString(TagFamiliaNome) + "|" +
                   OperadorLogico + "|" + regras + "|" +
                   Uri.EscapeDataString(TagTipoNome ?? "");
        }

        public static CondicaoViewer Desserializar(string s)
        {
            // Any exception, for example from a null input, reaches the catch below and becomes a
            // null result.
            try
            {
                var partes = s.Split('|');
                // Without the name, family tag and operator parts, the line is rejected as null
                // rather than returned as a partial condition.
                if (partes.Length < 3) return null;
                var c = new CondicaoViewer
                {
                    Nome = Uri.UnescapeDataString(partes[0]),
                    TagFamiliaNome = Uri.UnescapeDataString(partes[1]),
                    OperadorLogico = partes[2]
                };
                if (partes.Length > 3 && !string.IsNullOrEmpty(partes[3]))
                {
                    foreach (var rs in partes[3].Split(','))
                    {
                        var rp = rs.Split(':');
                        // A rule with fewer than three fields is skipped on its own, and the
                        // remaining rules still load.
                        if (rp.Length >= 3)
                            c.Regras.Add(new RegraViewer
                            {
                                Parametro = Uri.UnescapeDataString(rp[0]),
                                Operador = Uri.UnescapeDataString(rp[1]),
                                Valor = Uri.UnescapeDataString(rp[2]),
                                Conector = rp.Length > 3 ? Uri.UnescapeDataString(rp[3]) : "E"
                            });
                    }
                }
                // The fifth part is the type tag. When it is absent, TagTipoNome keeps its empty
                // default.
                if (partes.Length > 4) c.TagTipoNome = Uri.UnescapeDataString(partes[4]);
                return c;
            }
            catch { return null; }
        }
    }

    public class RegraViewer
    {
        public string Parametro { get; set; } = "";
        public string Operador { get; set; } = "";
        public string Valor { get; set; } = "";
        public string Conector { get; set; } = "E"; // E ou OU
    }
}
