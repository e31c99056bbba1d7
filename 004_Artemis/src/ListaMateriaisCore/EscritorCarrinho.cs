/*
 * Writes a purchase result to disk as a CSV or a JSON file. Each writer exposes its file extension
 * and builds the whole text in a StringBuilder before writing it in one call. Both writers pass
 * every cart line's unit through EscritaUtil.Unidade to get a short unit and a bar length, number
 * the items from 1, and format numbers with EscritaUtil.N. The CSV holds only the cart lines,
 * while the JSON also carries header fields and the items held for review (Quarentena).
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace ListaMateriaisCore
{
    // =========================================================================
    // CSV — o formato do almoxarifado
    // =========================================================================
    public class EscritorCsvCarrinho : IEscritorCarrinho
    {
        public string Extensao { get { return ".csv"; } }

        public void Escrever(ResultadoCompra r, string caminho, string nomeProjeto)
        {
            var sb = new StringBuilder();
            // The header's column order must match the per-row appends below, so adding or moving
            // a column means changing both places.
            sb.AppendLine(
                "item_id,bloco,descricao,categoria,bitola_mm,unidade_compra," +
                "quantidade_compra,comprimento_barra_m,quantidade_projeto,unidade_projeto,observacao");

            // The id is a running counter starting at 1 for each written line, not a value taken
            // from the input.
            int id = 0;
            foreach (var l in r.Carrinho)
            {
                id++;
                string unid; double barra;
                // For example, "barra 6 m" gives unid "barra" and barra 6, any other unit passes
                // through with barra 0, and a null unit becomes "un".
                EscritaUtil.Unidade(l.Unidade, out unid, out barra);
                double proj = l.QuantidadeProjeto;
                // When the line has no project unit, the short purchase unit is reused.
                string unProj = l.UnidadeProjeto ?? unid;

                sb.Append(id.ToString(CultureInfo.InvariantCulture)).Append(',');
                sb.Append(EscritaUtil.Csv(l.Bloco)).Append(',');
                sb.Append(EscritaUtil.Csv(l.Descricao)).Append(',');
                sb.Append(EscritaUtil.Csv(l.Categoria)).Append(',');
                // A gauge or bar length of zero or less becomes an empty cell rather than "0".
                sb.Append(l.BitolaMm > 0 ? EscritaUtil.N(l.BitolaMm) : "").Append(',');
                sb.Append(EscritaUtil.Csv(unid)).Append(',');
                sb.Append(EscritaUtil.N(l.Quantidade)).Append(',');
                sb.Append(barra > 0 ? EscritaUtil.N(barra) : "").Append(',');
                sb.Append(EscritaUtil.N(proj)).Append(',');
                sb.Append(EscritaUtil.Csv(unProj)).Append(',');
                sb.Append(EscritaUtil.Csv(l.Observacao));
                // Rows end with an explicit CRLF, while the header uses AppendLine, whose line
                // ending follows Environment.NewLine.
                sb.Append("\r\n");
            }

            // UTF8Encoding(false) writes no byte order mark, and WriteAllText replaces any
            // existing file at the path.
            File.WriteAllText(caminho, sb.ToString(), new UTF8Encoding(false));
        }
    }

    // =========================================================================
    // JSON — para o dia em que alguém quiser ler isso pelo programa
    // =========================================================================
    public class EscritorJsonCarrinho : IEscritorCarrinho
    {
        public string Extensao { get { return ".json"; } }

        public void Escrever(ResultadoCompra r, string caminho, string nomeProjeto)
        {
            var sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine("  \"versao_formato\": \"1.0\",");
            sb.AppendLine("  \"origem\": \"RaltaTix - Compras do Meu Jeito\",");
            // EscritaUtil.Json returns "" for null, so null names come out as empty strings rather
            // than JSON null.
            sb.AppendLine("  \"projeto\": \"" + EscritaUtil.Json(nomeProjeto) + "\",");
            sb.AppendLine("  \"regra_de_sobra\": \"" + EscritaUtil.Json(r.RegraDeSobra) + "\",");
            sb.AppendLine("  \"total_itens\": " + r.Carrinho.Count.ToString(CultureInfo.InvariantCulture) + ",");
            sb.AppendLine("  \"total_em_conferencia\": " + r.Quarentena.Count.ToString(CultureInfo.InvariantCulture) + ",");
            sb.AppendLine("  \"itens\": [");

            for (int i = 0; i < r.Carrinho.Count; i++)
            {
                var l = r.Carrinho[i];
                string unid; double barra;
                EscritaUtil.Unidade(l.Unidade, out unid, out barra);
                double proj = l.QuantidadeProjeto;
                string unProj = l.UnidadeProjeto ?? unid;

                sb.Append("    {");
                sb.Append("\"item_id\": ").Append((i + 1).ToString(CultureInfo.InvariantCulture)).Append(", ");
                sb.Append("\"bloco\": \"").Append(EscritaUtil.Json(l.Bloco)).Append("\", ");
                sb.Append("\"descricao\": \"").Append(EscritaUtil.Json(l.Descricao)).Append("\", ");
                sb.Append("\"categoria\": \"").Append(EscritaUtil.Json(l.Categoria)).Append("\", ");
                // Unlike the CSV, a missing gauge or bar length is written as the JSON literal
                // null.
                sb.Append("\"bitola_mm\": ").Append(l.BitolaMm > 0 ? EscritaUtil.N(l.BitolaMm) : "null")
                  .Append(", ");
                sb.Append("\"unidade_compra\": \"").Append(EscritaUtil.Json(unid)).Append("\", ");
                sb.Append("\"quantidade_compra\": ").Append(EscritaUtil.N(l.Quantidade)).Append(", ");
                sb.Append("\"comprimento_barra_m\": ").Append(barra > 0 ? EscritaUtil.N(barra) : "null")
                  .Append(", ");
                sb.Append("\"quantidade_projeto\": ").Append(EscritaUtil.N(proj)).Append(", ");
                // The JSON item has no observacao field, although the CSV row includes one.
                sb.Append("\"unidade_projeto\": \"").Append(EscritaUtil.Json(unProj)).Append("\"");
                sb.Append("}");
                // A comma follows every object except the last, so an empty list yields an empty,
                // valid array.
                sb.Append(i < r.Carrinho.Count - 1 ? "," : "");
                sb.Append("\r\n");
            }

            sb.AppendLine("  ],");
            sb.AppendLine("  \"em_conferencia\": [");

            // Review entries are written with their raw unit and are not split by Unidade.
            for (int i = 0; i < r.Quarentena.Count; i++)
            {
                var q = r.Quarentena[i];
                sb.Append("    {");
                sb.Append("\"descricao\": \"").Append(EscritaUtil.Json(q.Descricao)).Append("\", ");
                sb.Append("\"quantidade\": ").Append(EscritaUtil.N(q.Quantidade)).Append(", ");
                sb.Append("\"unidade\": \"").Append(EscritaUtil.Json(q.Unidade)).Append("\", ");
                sb.Append("\"motivo\": \"").Append(EscritaUtil.Json(q.Motivo)).Append("\", ");
                sb.Append("\"pergunta\": \"").Append(EscritaUtil.Json(q.Pergunta)).Append("\"");
                sb.Append("}");
                sb.Append(i < r.Quarentena.Count - 1 ? "," : "");
                sb.Append("\r\n");
            }

            sb.AppendLine("  ]");
            sb.AppendLine("}");

            File.WriteAllText(caminho, sb.ToString(), new UTF8Encoding(false));
        }
    }

    // =========================================================================
    // Utilitários de escrita
    // =========================================================================
    internal static class EscritaUtil
    {
        /// <summary>
        /// Entrada: (unidadeCarrinho).
        /// Saída: (nomeCurto, comprimentoBarraM) — ex.: "barra 6 m" → ("barra", 6.0).
        /// </summary>
        public static void Unidade(string u, out string unid, out double barraM)
        {
            unid = u ?? "un"; barraM = 0;
            if (unid.StartsWith("barra", StringComparison.OrdinalIgnoreCase))
            {
                // The unit is split on single spaces, and the first token that parses as a
                // positive number becomes the length; commas become dots first, so "barra 6,5 m"
                // gives 6.5.
                var partes = unid.Split(' ');
                double b;
                foreach (var p in partes)
                    if (double.TryParse(p.Replace(',', '.'),
                        NumberStyles.Any, CultureInfo.InvariantCulture, out b) && b > 0)
                    { barraM = b; break; }
                // Any unit starting with "barra" is reduced to "barra" even when no length was
                // found, and in that case barraM stays 0.
                unid = "barra"; // no CSV a unidade é "barra" e a coluna barra_m traz o tamanho
            }
        }

        public static string N(double v)
        {
            // Gives at most two rounded decimals with a dot and no trailing zeros, so 3.456
            // becomes "3.46" and 4.0 becomes "4".
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        public static string Csv(string s)
        {
            if (s == null) s = "";
            // Quoting is applied only when the field holds a quote, a comma or a line break, and
            // inner quotes are doubled, so a"b becomes "a""b".
            bool q = s.IndexOf('"') >= 0 || s.IndexOf(',') >= 0
                  || s.IndexOf('\n') >= 0 || s.IndexOf('\r') >= 0;
            return q ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        }

        public static string Json(string s)
        {
            if (s == null) return "";
            var sb = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Escapa uma string para uso como valor de texto XML
        /// (&amp; antes de &lt;, &gt; e &quot;; o apóstrofo fica
        /// como está, porque o atributo dentro do qual o valor vai aparecer
        /// usa aspa dupla).
        /// </summary>
        public static string Xml(string s)
        {
            if (s == null) return "";
            // The ampersand is replaced first so that entities made by the later replacements are
            // not escaped again: "<" becomes "&lt;", not "&amp;lt;".
            return s.Replace("&", "&amp;").Replace("<", "&lt;")
                    .Replace(">", "&gt;").Replace("\"", "&quot;");
        }
    }
}
