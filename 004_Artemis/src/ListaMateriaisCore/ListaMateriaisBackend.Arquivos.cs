/*
 * Builds a SpreadsheetML workbook from a list of materials grouped by floor and writes it to disk,
 * and holds formatting helpers that the Excel and PDF outputs share. GerarXmlExcel reads colours
 * from the PDF style settings and appends the whole XML to one StringBuilder through local
 * helpers. In tabbed mode each floor gets its own worksheet; in continuous mode all floors go on
 * one sheet. Each table has note rows, a header, optional category bands, item rows and a section
 * total. _TentarEscrever wraps a file writer and turns each failure into a message box. Other
 * helpers clean file and sheet names, wrap PDF text, convert hex colours and fall back to
 * installed fonts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Loader;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.Windows.Threading;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.Serialization.Json;
using PdfSharp.Drawing;

namespace ListaMateriaisCore
{
    // =========================================================================
    // GERAÇÃO DE ARQUIVOS
    // =========================================================================
    public static partial class ListaMateriaisBackend
    {
        // =====================================================================
        // EXCEL — gerado em XML SpreadsheetML.
        // No modo abas, cada pavimento vira uma WorkSheet separada, nomeada
        // após o pavimento; no modo contínuo, todos ficam numa aba única.
        // =====================================================================
        public static void GerarXmlExcel(string path, string titulo,
            Dictionary<string, List<ResumoLM>> dados, ListaMateriaisConfig cfg)
        {
            // =================================================================
            // CORES customizáveis via Estilos > PDF (mesma fonte do PDF)
            // =================================================================
            PdfEstilo estilo   = PdfEstiloManager.Carregar();
            // A style value that is null falls back to a fixed default colour. Each value is
            // placed unchanged into an ss:Color attribute, so it is expected in "#RRGGBB" form.
            string    corHeader    = estilo.CorHeader    ?? "#1E50A0";
            string    corTotal     = estilo.CorTotal     ?? "#E8F5E8";
            string    corCategoria = estilo.CorCategoria ?? "#6B4FA0";
            string    corTexto     = estilo.CorTexto     ?? "#2A2A2A";
            string    textoHeader  = estilo.HeaderTexto  ?? "#FFFFFF";
            string    textoCateg   = estilo.CategoriaTexto ?? "#FFFFFF";
            string    textoTotal   = estilo.TotalTexto   ?? "#0F2A1A";

            // Every local helper below appends to this one builder, so the order of the calls is
            // the order of the rows in the file.
            StringBuilder sb = new StringBuilder(8192);

            // ----- Helpers que escrevem o header da tabela e cada seção -----
            void EscreverHeaderTabela()
            {
                // Up to three note rows come before the column header, one for each non-empty
                // shared collection. MergeAcross="2" makes a note span all three columns. In
                // tabbed mode the notes repeat on every sheet.
                if (_MarcadosQueEntraram.Count > 0)
                {
                    sb.AppendLine($"   <Row><Cell ss:StyleID=\"LeftWrap\" ss:MergeAcross=\"2\"><Data ss:Type=\"String\">{_EscXmlSimples(_NotaMarcados())}</Data></Cell></Row>");
                }
                if (_ExcluidosPorMarcador.Count > 0)
                {
                    sb.AppendLine($"   <Row><Cell ss:StyleID=\"LeftWrap\" ss:MergeAcross=\"2\"><Data ss:Type=\"String\">{_EscXmlSimples(_NotaExcluidos())}</Data></Cell></Row>");
                }
                if (_VolumesTotais.Count > 0)
                {
                    sb.AppendLine($"   <Row><Cell ss:StyleID=\"LeftWrap\" ss:MergeAcross=\"2\"><Data ss:Type=\"String\">{_EscXmlSimples(_NotaVolumes())}</Data></Cell></Row>");
                }
                sb.AppendLine("   <Row ss:Height=\"22\">");
                sb.AppendLine("    <Cell ss:StyleID=\"Header\"><Data ss:Type=\"String\">Material / Peça</Data></Cell>");
                sb.AppendLine("    <Cell ss:StyleID=\"Header\"><Data ss:Type=\"String\">Unidade</Data></Cell>");
                sb.AppendLine("    <Cell ss:StyleID=\"Header\"><Data ss:Type=\"String\">Quantidade</Data></Cell>");
                sb.AppendLine("   </Row>");
            }
            // Writes a floor band across all three columns. Only continuous mode uses it, because
            // in tabbed mode the sheet name already shows the floor.
            void EscreverFaixaPavimento(string nomePav)
            {
                sb.AppendLine("   <Row ss:Height=\"24\">");
                sb.AppendLine($"    <Cell ss:StyleID=\"PavimentoRow\" ss:MergeAcross=\"2\"><Data ss:Type=\"String\">{_EscXmlSimples(nomePav)}</Data></Cell>");
                sb.AppendLine("   </Row>");
            }
            void EscreverFaixaCategoria(string nomeCat)
            {
                sb.AppendLine("   <Row ss:Height=\"19\">");
                sb.AppendLine($"    <Cell ss:StyleID=\"CategoriaRow\" ss:MergeAcross=\"2\"><Data ss:Type=\"String\">{_EscXmlSimples(nomeCat)}</Data></Cell>");
                sb.AppendLine("   </Row>");
            }
            // Writes one item as three cells: description, unit label and quantity. The quantity
            // becomes a numeric cell when possible, so Excel can add it up.
            void EscreverLinhaItem(ResumoLM ap)
            {
                string un   = _FormatarUnidade(ap, cfg);
                string qtdF = _FormatarQtd(ap, cfg, BR);
                sb.AppendLine("   <Row>");
                sb.AppendLine($"    <Cell ss:StyleID=\"LeftWrap\"><Data ss:Type=\"String\">{_EscXmlSimples(_DescricaoComAngulo(ap))}</Data></Cell>");
                sb.AppendLine($"    <Cell ss:StyleID=\"Center\"><Data ss:Type=\"String\">{_EscXmlSimples(un)}</Data></Cell>");
                // Quantidade simples (um único número) vira célula numérica
                double qtdNum;
                // The unit text is stripped and a decimal comma becomes a dot before parsing. In
                // Metros mode, "13,50m" parses to 13.5 and is written as a Number. An Ambos text
                // such as "13,50m / 3 Barras" or a Barras text such as "3 Barras" fails to parse
                // and stays a String. Text that spans several lines is always kept as a String.
                if (double.TryParse(qtdF.Replace("m", "").Replace("un", "").Replace(",", ".").Trim(),
                                    NumberStyles.Float, INV, out qtdNum) && !qtdF.Contains("\n"))
                {
                    // The number is written with the invariant format "0.####", because
                    // SpreadsheetML expects a dot as the decimal separator whatever the display
                    // culture is.
                    sb.AppendLine($"    <Cell ss:StyleID=\"Center\"><Data ss:Type=\"Number\">{qtdNum.ToString("0.####", INV)}</Data></Cell>");
                }
                else
                {
                    sb.AppendLine($"    <Cell ss:StyleID=\"Center\"><Data ss:Type=\"String\">{_EscXmlSimples(qtdF)}</Data></Cell>");
                }
                sb.AppendLine("   </Row>");
            }
            // The section total joins three separate sums. Lengths and bars come from
            // _TotaisMetricos, volumes from the "m³" lines, and pieces from every other unit.
            void EscreverTotalSecao(string nomePav, List<ResumoLM> linhas)
            {
                double totM; int totB;
                _TotaisMetricos(linhas, cfg, out totM, out totB);
                double totV = linhas.Where(l => l.Unidade == "m³").Sum(l => l.Quantidade);
                // Every unit other than "m" and "m³" counts as pieces. The double sum is cut to
                // int, so a fractional part is dropped, not rounded.
                int    totP = (int)linhas.Where(l => l.Unidade != "m" && l.Unidade != "m³").Sum(l => l.Quantidade);
                // Passing totB makes the total show bars counted line by line, not bars recomputed
                // from the summed length.
                string totalTxt = _FormatarTotalSecao(totM, totP, cfg, totV, totB);

                sb.AppendLine("   <Row ss:Height=\"32\">");
                sb.AppendLine($"    <Cell ss:StyleID=\"TotalRowLeft\"><Data ss:Type=\"String\">TOTAL: {_EscXmlSimples(nomePav)}</Data></Cell>");
                sb.AppendLine($"    <Cell ss:StyleID=\"TotalRow\"><Data ss:Type=\"String\">-</Data></Cell>");
                sb.AppendLine($"    <Cell ss:StyleID=\"TotalRow\"><Data ss:Type=\"String\">{_EscXmlSimples(totalTxt)}</Data></Cell>");
                sb.AppendLine("   </Row>");
            }
            // A category band is written whenever an item's category differs from the one before
            // it. The lines must already be grouped by category, or the same category would appear
            // in several bands.
            void EscreverLinhasPavimento(List<ResumoLM> linhas)
            {
                if (cfg != null && cfg.MostrarCategoria)
                {
                    string cur = null;
                    foreach (ResumoLM ap in linhas)
                    {
                        // A null category becomes "Sem categoria", so items without one still form
                        // their own band.
                        string cat = ap.Categoria ?? "Sem categoria";
                        if (cat != cur) { EscreverFaixaCategoria(cat); cur = cat; }
                        EscreverLinhaItem(ap);
                    }
                }
                else foreach (ResumoLM ap in linhas) EscreverLinhaItem(ap);
            }

            // Sheet names already taken. The comparison ignores case, so two floors whose names
            // differ only in case are treated as duplicates and get a numeric suffix.
            HashSet<string> usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // The mso-application line makes Excel open this XML file as a workbook. The Styles
            // block defines each StyleID used by the row helpers.
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.AppendLine("<?mso-application progid=\"Excel.Sheet\"?>");
            sb.AppendLine("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\"");
            sb.AppendLine(" xmlns:o=\"urn:schemas-microsoft-com:office:office\"");
            sb.AppendLine(" xmlns:x=\"urn:schemas-microsoft-com:office:excel\"");
            sb.AppendLine(" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\">");
            sb.AppendLine(" <Styles>");
            sb.AppendLine($"  <Style ss:ID=\"Header\"><Alignment ss:Horizontal=\"Center\" ss:Vertical=\"Center\" ss:WrapText=\"1\"/><Font ss:Bold=\"1\" ss:Color=\"{textoHeader}\"/><Interior ss:Color=\"{corHeader}\" ss:Pattern=\"Solid\"/></Style>");
            sb.AppendLine($"  <Style ss:ID=\"PavimentoRow\"><Alignment ss:Horizontal=\"Left\" ss:Vertical=\"Center\" ss:WrapText=\"1\"/><Font ss:Bold=\"1\" ss:Color=\"{textoHeader}\" ss:Size=\"12\"/><Interior ss:Color=\"{corHeader}\" ss:Pattern=\"Solid\"/></Style>");
            sb.AppendLine($"  <Style ss:ID=\"Center\"><Alignment ss:Horizontal=\"Center\" ss:Vertical=\"Center\" ss:WrapText=\"1\"/><Font ss:Color=\"{corTexto}\"/></Style>");
            sb.AppendLine($"  <Style ss:ID=\"LeftWrap\"><Alignment ss:Horizontal=\"Left\" ss:Vertical=\"Center\" ss:WrapText=\"1\"/><Font ss:Color=\"{corTexto}\"/></Style>");
            sb.AppendLine($"  <Style ss:ID=\"CategoriaRow\"><Alignment ss:Horizontal=\"Left\" ss:Vertical=\"Center\" ss:WrapText=\"1\"/><Font ss:Bold=\"1\" ss:Color=\"{textoCateg}\"/><Interior ss:Color=\"{corCategoria}\" ss:Pattern=\"Solid\"/></Style>");
            sb.AppendLine($"  <Style ss:ID=\"TotalRow\"><Alignment ss:Horizontal=\"Center\" ss:Vertical=\"Center\" ss:WrapText=\"1\"/><Font ss:Bold=\"1\" ss:Color=\"{textoTotal}\"/><Interior ss:Color=\"{corTotal}\" ss:Pattern=\"Solid\"/></Style>");
            sb.AppendLine($"  <Style ss:ID=\"TotalRowLeft\"><Alignment ss:Horizontal=\"Left\" ss:Vertical=\"Center\" ss:WrapText=\"1\"/><Font ss:Bold=\"1\" ss:Color=\"{textoTotal}\"/><Interior ss:Color=\"{corTotal}\" ss:Pattern=\"Solid\"/></Style>");
            sb.AppendLine(" </Styles>");

            // ----- MODO CONTÍNUO: UMA aba com TODOS os pavimentos em sequência -----
            if (cfg != null && cfg.ModoLayoutPavimentos == ModoLayoutPavimentos.Continuo)
            {
                // Continuous mode puts everything on one sheet with a fixed name. The column
                // widths are set once for the three cells each row uses.
                sb.AppendLine(" <Worksheet ss:Name=\"Lista de Materiais\"><Table>");
                sb.AppendLine("   <Column ss:Width=\"320\"/><Column ss:Width=\"95\"/><Column ss:Width=\"130\"/>");
                // The notes and column header are written once at the top. Each floor then adds
                // its band, its items and its own total.
                EscreverHeaderTabela();
                bool primeiro = true;
                foreach (KeyValuePair<string, List<ResumoLM>> kv in dados)
                {
                    // A 6-point blank row goes between floors only, not before the first one.
                    if (!primeiro)
                        sb.AppendLine("   <Row ss:Height=\"6\"><Cell/></Row>"); // respiro entre pavimentos
                    primeiro = false;
                    EscreverFaixaPavimento(kv.Key);
                    EscreverLinhasPavimento(kv.Value);
                    EscreverTotalSecao(kv.Key, kv.Value);
                }
                sb.AppendLine("  </Table></Worksheet>");
            }
            // ----- MODO ABAS: uma WorkSheet por pavimento -----
            else
            {
                // Floors are written in the dictionary's enumeration order, one worksheet each,
                // with the header repeated on every sheet.
                foreach (KeyValuePair<string, List<ResumoLM>> kv in dados)
                {
                    string base0 = _SanitizarNomeAba(kv.Key);
                    string nomeAba = base0;
                    // If the cleaned name is already in use, suffixes are tried from 2 upward. For
                    // example, two floors both named "Térreo" give the sheets "Térreo" and "Térreo
                    // (2)".
                    if (usados.Contains(nomeAba))
                    {
                        int sufixo = 2;
                        // The base is cut to 27 characters before " (n)" is appended, so a
                        // single-digit suffix keeps the name within Excel's 31-character sheet
                        // limit; suffixes of 10 or more can go past it.
                        string baseTrunc = base0.Length > 27 ? base0.Substring(0, 27) : base0;
                        while (usados.Contains(baseTrunc + " (" + sufixo + ")")) sufixo++;
                        nomeAba = baseTrunc + " (" + sufixo + ")";
                    }
                    // The final name, suffix included, is recorded so that a later floor cannot
                    // take it.
                    usados.Add(nomeAba);

                    sb.AppendLine($" <Worksheet ss:Name=\"{_EscXmlSimples(nomeAba)}\"><Table>");
                    sb.AppendLine("   <Column ss:Width=\"320\"/><Column ss:Width=\"95\"/><Column ss:Width=\"130\"/>");
                    EscreverHeaderTabela();
                    EscreverLinhasPavimento(kv.Value);
                    // The total row uses the original floor name, not the cleaned sheet name, so
                    // removed characters still show there.
                    EscreverTotalSecao(kv.Key, kv.Value);
                    sb.AppendLine("  </Table></Worksheet>");
                }
            }
            sb.AppendLine("</Workbook>");

            // The file is written as UTF-8 without a byte-order mark, matching the XML
            // declaration. I/O errors are not caught here and pass to the caller.
            File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(false));
        }

        /// <summary>
        /// Returns "" for null or empty input, so the helpers can interpolate any field without
        /// checking it first.
        /// </summary>
        private static string _EscXmlSimples(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // "&" has to be replaced first, or the ampersands in the entities added after it would
            // be escaped again. Line breaks become &#10; so they survive as real newlines inside
            // the XML attribute and cell text.
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
                    .Replace("\"", "&quot;").Replace("'", "&apos;")
                    .Replace("\r\n", "&#10;").Replace("\n", "&#10;").Replace("\r", "&#10;");
        }

        /// <summary>
        /// Sets a status label's text through the owner window's Dispatcher. A null owner or label
        /// does nothing, and any exception is swallowed.
        /// </summary>
        private static void _SetStatus(Window owner, System.Windows.Controls.TextBlock lbl, string txt)
        {
            if (owner == null) return;
            try
            {
                // On the UI thread the update runs synchronously through Invoke. From another
                // thread it is queued with BeginInvoke, so the caller does not wait.
                if (owner.Dispatcher.CheckAccess())
                {
                    owner.Dispatcher.Invoke(() => { if (lbl != null) lbl.Text = txt; });
                }
                else
                {
                    owner.Dispatcher.BeginInvoke(
                        new Action(() => { try { if (lbl != null) lbl.Text = txt; } catch { } }));
                }
            }
            catch { }
        }

        // Rodeia cada etapa de escrita de arquivo. Erros viram MessageBox
        // simples (biblioteca ausente, "arquivo em uso", "sem permissão", etc.).
        private static bool _TentarEscrever(string path, Action<string> escritor)
        {
            // Runs the writer on the path and returns true on success. On failure it shows a
            // message box describing the error and returns false, and the exception is not
            // rethrown.
            try
            {
                escritor(path);
                return true;
            }
            catch (System.IO.FileLoadException fle)
            {
                System.Windows.MessageBox.Show(
                    "Falha ao carregar biblioteca necessaria para gerar o arquivo:\n\n" + path +
                    "\n\nDetalhe: " + fle.Message +
                    (string.IsNullOrEmpty(fle.FusionLog) ? "" : "\n\nFusionLog:\n" + fle.FusionLog),
                    "RaltaTix - Lista de Materiais", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return false;
            }
            catch (System.IO.FileNotFoundException fnf)
            {
                System.Windows.MessageBox.Show(
                    "Biblioteca necessaria nao encontrada para gerar o arquivo:\n\n" + path +
                    "\n\nDetalhe: " + fnf.Message +
                    (string.IsNullOrEmpty(fnf.FusionLog) ? "" : "\n\nFusionLog:\n" + fnf.FusionLog),
                    "RaltaTix - Lista de Materiais", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return false;
            }
            catch (System.BadImageFormatException bie)
            {
                System.Windows.MessageBox.Show(
                    "Biblioteca com formato invalido (32/64-bit ou versao .NET):\n\n" + path +
                    "\n\nDetalhe: " + bie.Message,
                    "RaltaTix - Lista de Materiais", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return false;
            }
            catch (System.IO.IOException ioEx)
            {
                System.Windows.MessageBox.Show(
                    "Nao foi possivel escrever o arquivo:\n\n" + path +
                    "\n\nO arquivo pode estar aberto em outro programa (Excel/visualizador). Feche-o e tente novamente." +
                    "\n\nDetalhe: " + ioEx.Message,
                    "RaltaTix - Lista de Materiais", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return false;
            }
            catch (System.UnauthorizedAccessException uae)
            {
                System.Windows.MessageBox.Show(
                    "Sem permissao para gravar em:\n\n" + path +
                    "\n\nEscolha outra pasta com permissao de escrita." +
                    "\n\nDetalhe: " + uae.Message,
                    "RaltaTix - Lista de Materiais", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return false;
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "Falha ao gerar o arquivo:\n\n" + path +
                    "\n\nDetalhe: " + ex.Message,
                    "RaltaTix - Lista de Materiais", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Gera um nome seguro: troca caracteres inválidos do SO por "_".
        /// </summary>
        private static string _SanitizarNomeArquivo(string nome)
        {
            // Null or blank input gets a fixed default name.
            if (string.IsNullOrWhiteSpace(nome)) return "Lista_de_Materiais";
            char[] invalido = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder();
            // Each character that Path.GetInvalidFileNameChars lists is replaced one for one, so
            // the length stays the same. Only the ends are trimmed afterwards.
            foreach (char c in nome)
                sb.Append(Array.IndexOf(invalido, c) >= 0 ? '_' : c);
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Aba do Excel: máximo 31 caracteres, sem : \ / ? * [ ]
        /// </summary>
        private static string _SanitizarNomeAba(string nome)
        {
            // The characters Excel forbids in sheet names are removed, not replaced. For example,
            // "Pav. 1/2" becomes "Pav. 12".
            string s = nome
                .Replace(":", "").Replace("/", "").Replace("\\", "")
                .Replace("?", "").Replace("*", "").Replace("[", "").Replace("]", "");
            // The name is cut to 31 characters after the removal. A name left empty or blank
            // becomes "Aba".
            if (s.Length > 31) s = s.Substring(0, 31);
            return string.IsNullOrWhiteSpace(s) ? "Aba" : s;
        }

        // ---- Helpers de formatação compartilhados Excel + PDF ----

        /// <summary>Rótulo de unidade conforme o modo de exibição de tubos.</summary>
        private static string _FormatarUnidade(ResumoLM r, ListaMateriaisConfig cfg)
        {
            if (r == null) return "";
            // Only "m" lines get a label that depends on the mode. Other units are returned as
            // they are, and a null unit becomes "".
            if (r.Unidade != "m") return r.Unidade ?? "";
            // A null cfg counts as Ambos, here and in the quantity and total helpers, so all three
            // agree when no config is given.
            ModoTubos modo = cfg?.ModoTubos ?? ModoTubos.Ambos;
            switch (modo)
            {
                case ModoTubos.Metros:  return "m";
                case ModoTubos.Barras:  return "barras";
                case ModoTubos.Ambos:   return "m / barras";
                default:                return "m";
            }
        }

        /// <summary>Quantidade formatada conforme modo de tubos.</summary>
        private static string _FormatarQtd(ResumoLM r, ListaMateriaisConfig cfg, System.Globalization.CultureInfo cult)
        {
            if (r == null) return "";
            // Volumes show two decimals. Every other unit except "m" is a count and shows no
            // decimals.
            if (r.Unidade == "m³")  return r.Quantidade.ToString("F2", cult);
            if (r.Unidade != "m")   return r.Quantidade.ToString("F0", cult);

            double val = r.Quantidade;
            // The bar length comes from the line's own value if positive, then from the config,
            // then 6.0. A zero or negative config value also falls back to 6.0, so the division
            // below never divides by zero.
            double bar = r.TamanhoBarra > 0 ? r.TamanhoBarra
                        : (cfg?.TamanhoBarra ?? 6.0);
            if (bar <= 0) bar = 6.0;

            // Bars are rounded up. For example, 13.5 m with 6 m bars gives ceil(2.25) = 3, so
            // Ambos shows 13.5 with two decimals, then "m / 3 Barras".
            int barras = (int)Math.Ceiling(val / bar);
            string textoBarra = (barras == 1) ? "Barra" : "Barras";

            ModoTubos modo = cfg?.ModoTubos ?? ModoTubos.Ambos;
            switch (modo)
            {
                case ModoTubos.Metros:  return val.ToString("F2", cult) + "m";
                case ModoTubos.Barras:  return $"{barras} {textoBarra}";
                case ModoTubos.Ambos:   return $"{val.ToString("F2", cult)}m / {barras} {textoBarra}";
                default:                return val.ToString("F2", cult);
            }
        }

        /// <summary>Total métrico de uma seção (linear + ceil barras).</summary>
        private static void _TotaisMetricos(List<ResumoLM> linhas, ListaMateriaisConfig cfg, out double totM, out int totB)
        {
            // This default bar length is used for lines that have no positive bar length of their
            // own.
            double barPad = (cfg?.TamanhoBarra ?? 6.0);
            if (barPad <= 0) barPad = 6.0;

            totM = 0; totB = 0;
            foreach (ResumoLM l in linhas)
            {
                if (l.Unidade != "m") continue;
                // Each length is rounded to two decimals before the ceiling. This keeps something
                // like 6.0000001 m from counting as 2 bars of 6 m.
                double arred = Math.Round(l.Quantidade, 2);
                totM += arred;
                double barraLocal = l.TamanhoBarra > 0 ? l.TamanhoBarra : barPad;
                // Bars are rounded up line by line, not on the total. Two 3 m lines with 6 m bars
                // give 1 + 1 = 2 bars, while ceil(6 / 6) would give 1.
                totB += (int)Math.Ceiling(arred / barraLocal);
            }
            // The summed length is rounded again, so floating-point addition cannot leave long
            // decimal tails.
            totM = Math.Round(totM, 2);
        }

        /// <summary>String formatada do total de uma seção (linear + peças + volumes).</summary>
        private static string _FormatarTotalSecao(double totM, int totP, ListaMateriaisConfig cfg,
            double totV = 0, int totB = -1)
        {
            // Only the kinds that are present are listed: pieces first, then volume, then length.
            // A section with nothing counted returns "-".
            List<string> partes = new List<string>();
            if (totP > 0)
                partes.Add(totP.ToString("0", ListaMateriaisBackend.BR) + " " + (totP == 1 ? "peça" : "peças"));
            // Volumes under 0.0005 m³ are treated as none, so floating-point leftovers do not show
            // as "0,00 m³".
            if (totV > 0.0005)
                partes.Add(totV.ToString("F2", ListaMateriaisBackend.BR) + " m³");
            if (totM > 0)
            {
                double barPad = (cfg?.TamanhoBarra ?? 6.0);
                if (barPad <= 0) barPad = 6.0;
                // The default totB of -1 means no per-line bar count was supplied. The bars are
                // then worked out as ceil(totM / bar length).
                int barras = (totB >= 0) ? totB : (int)Math.Ceiling(totM / barPad);
                string textoBarra = (barras == 1) ? "Barra" : "Barras";

                ModoTubos modo = cfg?.ModoTubos ?? ModoTubos.Ambos;
                switch (modo)
                {
                    case ModoTubos.Metros: partes.Add(totM.ToString("F2", ListaMateriaisBackend.BR) + " m"); break;
                    case ModoTubos.Barras: partes.Add($"{barras} {textoBarra}"); break;
                    case ModoTubos.Ambos:
                        partes.Add($"{totM.ToString("F2", ListaMateriaisBackend.BR)} m / {barras} {textoBarra}");
                        break;
                }
            }
            // The parts are joined with "\n", which _EscXmlSimples turns into &#10; so they show
            // as separate lines in the wrapped total cell. If nothing is counted, the cell shows
            // "-".
            return partes.Count > 0 ? string.Join("\n", partes) : "-";
        }

        /// <summary>Quebra texto em linhas que cabem na largura máxima (word-wrap).</summary>
        private static List<string> _QuebrarTextoEmLinhas(XGraphics gfx, string texto, XFont fonte, double larguraMax)
        {
            // Empty text gives one empty line, so callers always get at least one line to draw.
            List<string> linhas = new List<string>();
            if (string.IsNullOrEmpty(texto)) { linhas.Add(""); return linhas; }

            // Greedy word wrap on single spaces: each word is added to the current line while the
            // measured width still fits larguraMax.
            string[] palavras = texto.Split(' ');
            string linhaAtual = "";
            foreach (string pal in palavras)
            {
                string teste = string.IsNullOrEmpty(linhaAtual) ? pal : linhaAtual + " " + pal;
                double w = gfx.MeasureString(teste, fonte).Width;
                if (w <= larguraMax)
                {
                    linhaAtual = teste;
                }
                else
                {
                    if (!string.IsNullOrEmpty(linhaAtual))
                        linhas.Add(linhaAtual);

                    // A word wider than the whole width is broken character by character. Each
                    // full chunk is emitted, and the last chunk becomes the current line, so the
                    // next words can continue on it.
                    if (gfx.MeasureString(pal, fonte).Width > larguraMax)
                    {
                        string quebrada = "";
                        foreach (char ch in pal)
                        {
                            if (gfx.MeasureString(quebrada + ch, fonte).Width <= larguraMax)
                                quebrada += ch;
                            else
                            {
                                if (quebrada.Length > 0) linhas.Add(quebrada);
                                quebrada = ch.ToString();
                            }
                        }
                        linhaAtual = quebrada;
                    }
                    else linhaAtual = pal;
                }
            }
            if (!string.IsNullOrEmpty(linhaAtual)) linhas.Add(linhaAtual);
            if (linhas.Count == 0) linhas.Add("");
            return linhas;
        }

        /// <summary>
        /// Converte string hex pra XColor do PDFsharp. Aceita "#RRGGBB" ou "RRGGBB".
        /// Retorna fallback azul se inválido.
        /// </summary>
        private static XColor _HexParaXColor(string hex)
        {
            // Blank input, a length other than six after removing "#", and non-hex digits all
            // return RGB 30,80,160. That is the same colour as the Excel default header "#1E50A0".
            if (string.IsNullOrWhiteSpace(hex)) return XColor.FromArgb(30, 80, 160);
            string h = hex.Trim();
            if (h.StartsWith("#")) h = h.Substring(1);
            if (h.Length != 6) return XColor.FromArgb(30, 80, 160);
            try
            {
                // Convert.ToInt32 with base 16 throws on non-hex characters. The catch below turns
                // that into the fallback colour.
                int r = Convert.ToInt32(h.Substring(0, 2), 16);
                int g = Convert.ToInt32(h.Substring(2, 2), 16);
                int b = Convert.ToInt32(h.Substring(4, 2), 16);
                return XColor.FromArgb(r, g, b);
            }
            catch { return XColor.FromArgb(30, 80, 160); }
        }
        /// <summary>
        /// Tries the requested font family, then "Segoe UI", then "Arial", skipping blank names and
        /// any that fail to construct. The last Arial attempt has no try block, so if even that
        /// fails the exception reaches the caller.
        /// </summary>
        private static XFont _TentarFonte(string familia, double tamanho, XFontStyleEx style)
        {
            string[] candidatos = { familia, "Segoe UI", "Arial" };
            foreach (string f in candidatos)
            {
                if (string.IsNullOrWhiteSpace(f)) continue;
                try { return new XFont(f, tamanho, style); }
                catch { continue; }
            }
            return new XFont("Arial", tamanho, style);
        }
    }
}
