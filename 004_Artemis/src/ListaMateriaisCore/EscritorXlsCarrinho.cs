/*
 * Writes a ResultadoCompra as a SpreadsheetML 2003 workbook, assembled as text in one
 * StringBuilder and saved in a single write. Escrever emits the header, shared styles and two
 * sheets. _Aba lists the cart with a shaded row each time Bloco changes, and _AbaConferir lists
 * the quarantine with its reason and question. Cells go through _Cel or _CelNum, so text is
 * XML-escaped and numbers use a culture-independent format.
 */
using System;
using System.IO;
using System.Text;

namespace ListaMateriaisCore
{
    /// <summary>
    /// Gerador da lista de compra em .xls (SpreadsheetML 2003, escrito como texto) com duas abas:
    ///   - COMPRAR   : lista pronta, agrupada por bloco.
    ///   - CONFERIR  : o que ficou de fora da lista, com a pergunta escrita ao lado.
    /// </summary>
    public class EscritorXlsCarrinho : IEscritorCarrinho
    {
        public string Extensao { get { return ".xls"; } }

        public void Escrever(ResultadoCompra r, string caminho, string nomeProjeto)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            // This processing instruction marks the XML as an Excel workbook, so it opens as a
            // spreadsheet.
            sb.AppendLine("<?mso-application progid=\"Excel.Sheet\"?>");
            sb.AppendLine("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\"");
            sb.AppendLine(" xmlns:o=\"urn:schemas-microsoft-com:office:office\"");
            sb.AppendLine(" xmlns:x=\"urn:schemas-microsoft-com:office:excel\"");
            sb.AppendLine(" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\">");

            // These are the style IDs passed as estilo to _Cel; num is applied by _CelNum.
            sb.AppendLine("<Styles>");
            sb.AppendLine(" <Style ss:ID=\"tit\"><Font ss:Bold=\"1\" ss:Size=\"13\"/></Style>");
            sb.AppendLine(" <Style ss:ID=\"sub\"><Font ss:Italic=\"1\" ss:Color=\"#555555\"/></Style>");
            sb.AppendLine(" <Style ss:ID=\"cab\"><Font ss:Bold=\"1\" ss:Color=\"#FFFFFF\"/><Interior ss:Color=\"#1F3864\" ss:Pattern=\"Solid\"/><Alignment ss:Vertical=\"Center\"/></Style>");
            sb.AppendLine(" <Style ss:ID=\"blo\"><Font ss:Bold=\"1\"/><Interior ss:Color=\"#DCE6F1\" ss:Pattern=\"Solid\"/></Style>");
            sb.AppendLine(" <Style ss:ID=\"num\"><NumberFormat ss:Format=\"0.##\"/><Alignment ss:Horizontal=\"Center\"/></Style>");
            sb.AppendLine(" <Style ss:ID=\"ctr\"><Alignment ss:Horizontal=\"Center\"/></Style>");
            sb.AppendLine("</Styles>");

            _Aba(sb, "COMPRAR", nomeProjeto, r);
            _AbaConferir(sb, r);

            sb.AppendLine("</Workbook>");

            // UTF8Encoding(false) writes no byte-order mark, so the file starts directly with the
            // XML declaration that states UTF-8.
            File.WriteAllText(caminho, sb.ToString(), new UTF8Encoding(false));
        }

        // ---------------------------------------------------------------

        private static void _Aba(StringBuilder sb, string nome, string nomeProjeto, ResultadoCompra r)
        {
            // The sheet name is escaped because it sits inside an attribute. The project name and
            // rule text are escaped later by _Cel.
            sb.AppendLine("<Worksheet ss:Name=\"" + EscritaUtil.Xml(nome) + "\">");
            sb.AppendLine("<Table>");
            // Four column widths in points, one for each cell in every header and item row.
            sb.AppendLine(" <Column ss:Width=\"420\"/><Column ss:Width=\"70\"/><Column ss:Width=\"90\"/><Column ss:Width=\"210\"/>");

            _Linha(sb, "tit", "Lista de compra - " + nomeProjeto);
            _Linha(sb, "sub", r.RegraDeSobra);
            _Linha(sb, null, "");

            sb.AppendLine(" <Row ss:Height=\"20\">");
            _Cel(sb, "cab", "Material"); _Cel(sb, "cab", "Qtd."); _Cel(sb, "cab", "Unidade"); _Cel(sb, "cab", "Confere com o projeto");
            sb.AppendLine(" </Row>");

            // bloco starts as null, so the first item gets a block row unless its own Bloco is
            // null. The block row repeats whenever Bloco differs from the previous item, so blocks
            // A, A, B, A give three block rows. The cart must be grouped to get one row per block.
            string bloco = null;
            foreach (var l in r.Carrinho)
            {
                if (l.Bloco != bloco)
                {
                    bloco = l.Bloco;
                    sb.AppendLine(" <Row>");
                    _Cel(sb, "blo", l.Bloco); _Cel(sb, "blo", ""); _Cel(sb, "blo", ""); _Cel(sb, "blo", "");
                    sb.AppendLine(" </Row>");
                }

                sb.AppendLine(" <Row>");
                _Cel(sb, null, l.Descricao);
                // The quantity is stored with up to four decimals but shown with up to two by the
                // num style. For example, 2.3456 is stored as 2.3456 and shown as 2.35.
                _CelNum(sb, l.Quantidade);
                _Cel(sb, "ctr", l.Unidade);
                _Cel(sb, "sub", l.Observacao);
                sb.AppendLine(" </Row>");
            }

            sb.AppendLine("</Table></Worksheet>");
        }

        private static void _AbaConferir(StringBuilder sb, ResultadoCompra r)
        {
            sb.AppendLine("<Worksheet ss:Name=\"CONFERIR\">");
            sb.AppendLine("<Table>");
            // Five columns here; the last one holds the question to ask.
            sb.AppendLine(" <Column ss:Width=\"420\"/><Column ss:Width=\"70\"/><Column ss:Width=\"90\"/><Column ss:Width=\"200\"/><Column ss:Width=\"380\"/>");

            _Linha(sb, "tit", "Itens que ficaram de fora da compra");
            // The subtitle depends on whether the quarantine is empty. The header row and loop
            // still run either way, giving an empty table when it is.
            _Linha(sb, "sub", r.Quarentena.Count == 0
                ? "Nenhum. Todos os materiais do projeto entraram na lista de compra."
                : "Estes materiais existem no projeto, mas falta uma informacao para comprar. "
                + "Responda a pergunta e eles entram na proxima geracao.");
            _Linha(sb, null, "");

            sb.AppendLine(" <Row ss:Height=\"20\">");
            _Cel(sb, "cab", "Material"); _Cel(sb, "cab", "Qtd."); _Cel(sb, "cab", "Unidade");
            _Cel(sb, "cab", "Por que parou aqui"); _Cel(sb, "cab", "O que perguntar");
            sb.AppendLine(" </Row>");

            foreach (var q in r.Quarentena)
            {
                sb.AppendLine(" <Row>");
                _Cel(sb, null, q.Descricao);
                _CelNum(sb, q.Quantidade);
                _Cel(sb, "ctr", q.Unidade);
                _Cel(sb, null, q.Motivo);
                _Cel(sb, "sub", q.Pergunta);
                sb.AppendLine(" </Row>");
            }

            sb.AppendLine("</Table></Worksheet>");
        }

        private static void _Linha(StringBuilder sb, string estilo, string txt)
        {
            sb.AppendLine(" <Row>");
            _Cel(sb, estilo, txt);
            sb.AppendLine(" </Row>");
        }

        private static void _Cel(StringBuilder sb, string estilo, string txt)
        {
            // A null estilo leaves out the StyleID attribute, so the cell takes the default style.
            sb.Append("  <Cell").Append(estilo != null ? " ss:StyleID=\"" + estilo + "\"" : "")
              .Append("><Data ss:Type=\"String\">").Append(EscritaUtil.Xml(txt)).AppendLine("</Data></Cell>");
        }

        private static void _CelNum(StringBuilder sb, double v)
        {
            // Invariant culture keeps "." as the decimal separator, which the Number type
            // requires. Under a pt-BR culture, 1.5 would come out as 1,5.
            sb.Append("  <Cell ss:StyleID=\"num\"><Data ss:Type=\"Number\">")
              .Append(v.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)).AppendLine("</Data></Cell>");
        }
    }
}
