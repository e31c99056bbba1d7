/*
 * Turns one hydraulic sizing result into two export formats from the same data: a
 * semicolon-separated CSV and a printable HTML page. Both generators follow the same path:
 * validate arguments, ensure the output folder exists, build the whole text in a StringBuilder,
 * and write it in one call at the end, so nothing is written to disk before the text is complete.
 * Shared helpers pick the critical fixture, gather warnings, list the materials used and filter
 * flow assignments that were not confirmed. Each format then applies its own escaping. The project
 * title, the node list and the user notes come from instance state set in the constructor and the
 * Notes property, while the result and configuration arrive with each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace DimensionamentoHidraulico
{
    /// <summary>
    /// Gera relatórios de dimensionamento (CSV e HTML) do resultado
    /// <see cref="DimensionamentoResult"/>.
    /// CSV usa separador ';' e UTF-8 com BOM, para abrir corretamente
    /// em planilhas BR (acentos, vírgulas e símbolos preservados).
    /// </summary>
    public class ReportGenerator
    {
        // Conversão kPa → mca de coluna d'água (10 mca ≈ 98,1 kPa).
        private const double KPA_PARA_MCA = 1.0 / 9.80665;

        // Pressão estática mínima admitida para o relatório (NBR 5626): 5 kPa.
        private const double PMIN_PADRAO_KPA = 5.0;

        /// <summary>
        /// Result captured at construction. Only the parameterless GenerateExcel and
        /// GenerateHtmlReport use it; the overloads with parameters report whatever result they
        /// receive.
        /// </summary>
        private readonly DimensionamentoResult _result;
        /// <summary>
        /// Node list feeding the network summary in the CSV. It is never null after construction,
        /// so an empty list just omits that section.
        /// </summary>
        private readonly List<NetworkNode> _allNodes;
        /// <summary>
        /// May be null; every use falls back to a placeholder title, either "N/A" or "Projeto".
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Free-form user notes; a null or empty value omits the notes section from both formats.
        /// </summary>
        private string _notes;

        // --- Notas normativas exigidas no relatório ---
        private const string NOTA_NORMATIVA_PESOS =
            "Metodo dos pesos relativos — ABNT NBR 5626:1998, Tabela A.1 (edicao cancelada), " +
            "admitido pela NBR 5626:2020 como metodo empirico reconhecido.";
        /// <summary>
        /// Both normative notes are printed verbatim in the CSV and in the HTML footer, and the
        /// equivalent-length note also fills a row of the assumptions block, so editing it changes
        /// two places in each report.
        /// </summary>
        private const string NOTA_NORMATIVA_LEQ =
            "Comprimentos equivalentes: catalogo tecnico (planilha Ferreto/NBR 5626).";

        /// <summary>
        /// Set this before calling a generator; the text is read at generation time and is not
        /// stored per report.
        /// </summary>
        public string Notes
        {
            get => _notes;
            set => _notes = value;
        }

        /// <summary>
        /// Only the result is mandatory: a null result throws immediately, a null node list becomes
        /// an empty list and a null document is accepted.
        /// </summary>
        public ReportGenerator(
            DimensionamentoResult result,
            List<NetworkNode> allNodes,
            Document doc)
        {
            _result   = result ?? throw new ArgumentNullException(nameof(result));
            _allNodes = allNodes ?? new List<NetworkNode>();
            _doc      = doc;
            _notes    = null;
        }

        /// <summary>
        /// Gera CSV (planilha Excel-compatível) do dimensionamento.
        /// Mantido o nome do método público para retro-compatibilidade.
        /// </summary>
        public void GenerateExcel(string filePath)
        {
            // The configuration is loaded on every call rather than cached, so the report reflects
            // the configuration stored at generation time. No flow assignments are passed from
            // here, so the unconfirmed-elements section never appears through this entry point.
            GenerateCsv(_result, _CarregarConfigSegura(), filePath);
        }

        /// <summary>
        /// Gera relatório HTML do dimensionamento.
        /// Mantido o nome do método público para retro-compatibilidade.
        /// </summary>
        public void GenerateHtmlReport(string filePath)
        {
            // Configuration is reloaded on each call, as in GenerateExcel.
            GenerateHtmlReport(_result, _CarregarConfigSegura(), filePath);
            // Observação: sem cargas atribuídas o relatório continua válido;
            // sem este parâmetro apenas a seção "Elementos não identificados"
            // não é exibida.
        }

        // ===========================================================
        //  Auxiliares
        // ===========================================================

        private static ConfigDH _CarregarConfigSegura()
        {
            // Any exception while loading falls back to a default ConfigDH, so a broken
            // configuration never blocks report generation.
            try { return ConfigDHManager.Carregar(); }
            catch { return new ConfigDH(); }
        }

        // ===========================================================
        //  GenerateCsv — planilha com todos os resultados
        // ===========================================================

        /// <summary>
        /// Gera um arquivo CSV (separador ';', UTF-8 com BOM) com o
        /// dimensionamento completo: premissas, materiais, detalhamento
        /// por trecho, avisos e dados necessários para o check-list
        /// normativo. O BOM é necessário para o Excel detectar UTF-8 e
        /// abrir acentos corretamente no Windows.
        /// </summary>
        /// <param name="resultado">Resultado do dimensionamento.</param>
        /// <param name="config">Configuração usada no cálculo (pode ser null).</param>
        /// <param name="filePath">Caminho do arquivo .csv.</param>
        /// <param name="cargas">Atribuição de vazões usada no cálculo. Quando
        /// informados, os aparelhos com vazão ESTIMADA pela altura ou NÃO
        /// IDENTIFICADOS entram na seção de avisos do relatório.</param>
        public void GenerateCsv(DimensionamentoResult resultado,
                                ConfigDH config,
                                string filePath,
                                List<VazaoAtribuida> cargas = null)
        {
            // Both checks run before any directory or file is touched.
            if (resultado == null) throw new ArgumentNullException(nameof(resultado));
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("Caminho do arquivo nao pode ser vazio.");

            // A path with another extension or none is rewritten, e.g. "relatorio.xlsx" becomes
            // "relatorio.csv"; the caller is not told the final name.
            if (!string.Equals(Path.GetExtension(filePath), ".csv", StringComparison.OrdinalIgnoreCase))
                filePath = Path.ChangeExtension(filePath, ".csv");

            // A bare file name yields an empty directory, in which case nothing is created and the
            // relative path is resolved against the current working directory.
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var sb = new StringBuilder();

            // ---- Cabeçalho ----
            sb.AppendLine("RELATORIO DE DIMENSIONAMENTO HIDRAULICO");
            // The title goes through _CsvSafe because a semicolon in it would otherwise split the
            // row into extra columns.
            sb.AppendLine($"Projeto;{_CsvSafe(_doc != null ? _doc.Title : "N/A")}");
            // Numbers and dates in this file are formatted with the current culture, so decimal
            // and date separators follow the machine's regional settings.
            sb.AppendLine($"Data;{DateTime.Now:dd/MM/yyyy HH:mm}");
            sb.AppendLine();

            // ---- Premissas de cálculo ----
            _AppendPremissasCsv(sb, resultado, config);

            // ---- Detalhamento por trecho ----
            sb.AppendLine("DETALHAMENTO POR TRECHO");
            // Column order here must match the order of values appended for each segment below;
            // header and rows both have 18 columns.
            sb.AppendLine(string.Join(";", new[]
            {
                "Trecho", "Elemento", "Categoria", "Material", "DN (mm)", "Di interno (mm)",
                "L (m)", "Leq (m)", "Q (L/s)", "v (m/s)", "Limite v (m/s)",
                "J (m/m)", "Perda distribuida (mca)", "Perda localizada (mca)",
                "Perda total (mca)", "Desnivel (m)", "Pressao (mca)", "Critico"
            }));

            // Computed once before the loop so each row can test by reference whether it is the
            // critical fixture's segment.
            var aparelhoCritico = _AcharAparelhoCritico(resultado);
            // Row numbers start at 1 and follow the order of resultado.Segments. _ColetarAvisos
            // numbers segments the same way, so "Trecho 3" in a warning points to row 3 here.
            int idx = 1;
            foreach (var seg in resultado.Segments)
            {
                var elemName = seg.Node != null ? (seg.Node.ElementName ?? "N/A") : "N/A";
                var category = seg.Node != null ? (seg.Node.Category ?? "") : "";
                var material = _MaterialLegivel(seg.Material);
                // Matched by reference, not by value: CriticalPoint must be the same
                // HydraulicSegment instance held in Segments, otherwise no row is flagged.
                bool criticalSeg = resultado.CriticalPoint != null
                                   && ReferenceEquals(seg, resultado.CriticalPoint);
                bool ehAparelho = aparelhoCritico != null && ReferenceEquals(seg, aparelhoCritico.Segmento);
                string critico = "";
                // When the lowest-pressure node and the critical fixture are the same segment,
                // both labels are combined into one cell, so the last column holds exactly one of
                // four values, the empty string included.
                if (criticalSeg && ehAparelho) critico = "MENOR PRESSAO + APARELHO CRITICO";
                else if (criticalSeg) critico = "MENOR PRESSAO";
                else if (ehAparelho) critico = "APARELHO CRITICO";

                // Each quantity has a fixed number of decimals: flow uses 4 places and unit head
                // loss 5, so a unit loss of 0.012345 m/m prints with five places rather than as
                // 0.01.
                sb.AppendLine($"{idx};" +
                              $"{_CsvSafe(elemName)};" +
                              $"{_CsvSafe(category)};" +
                              $"{_CsvSafe(material)};" +
                              $"{seg.Diameter:F1};" +
                              $"{seg.InternalDiameter:F1};" +
                              $"{seg.Length:F2};" +
                              $"{seg.EquivalentLength:F2};" +
                              $"{seg.FlowRate:F4};" +
                              $"{seg.Velocity:F2};" +
                              $"{_LimiteVelocidadeEfetivo(seg):F2};" +
                              $"{seg.UnitHeadLoss:F5};" +
                              $"{seg.HeadLoss:F4};" +
                              $"{seg.LocalLosses:F4};" +
                              $"{seg.TotalLoss:F4};" +
                              $"{_Desnivel(seg):F2};" +
                              $"{seg.Pressure:F2};" +
                              $"{critico}");
                idx++;
            }
            sb.AppendLine();

            // ---- Resumo ----
            sb.AppendLine("RESUMO");
            // Summary figures come straight from the result object; they are not recomputed from
            // the rows above.
            sb.AppendLine($"Total de trechos;{resultado.Segments.Count}");
            sb.AppendLine($"Perda de carga total;{resultado.TotalHeadLoss:F2} mca");
            sb.AppendLine($"Pressao minima;{resultado.MinPressure:F2} mca");
            sb.AppendLine($"Velocidade maxima;{resultado.MaxVelocity:F2} m/s");
            var nodeName = "N/A";
            if (resultado.CriticalPoint != null && resultado.CriticalPoint.Node != null)
                nodeName = resultado.CriticalPoint.Node.ElementName ?? "N/A";
            sb.AppendLine($"No de menor pressao;{_CsvSafe(nodeName)}");
            // With no critical point, the pressure prints as 0.00 mca while the name line above
            // reads N/A.
            sb.AppendLine($"Pressao no no de menor pressao;{(resultado.CriticalPoint != null ? resultado.CriticalPoint.Pressure : 0):F2} mca");
            // Aparelho critico real: folga sobre a pressao
            // MINIMA NORMATIVA do APARELHO (NBR 5626), nao sobre o no da rede.
            if (aparelhoCritico != null)
            {
                // Unlike the lines above, these measure the margin against the fixture's own
                // normative minimum, converted from kPa to mca.
                sb.AppendLine($"Aparelho critico (menor folga);{_CsvSafe(aparelhoCritico.NomeAparelho)}");
                sb.AppendLine($"Pressao calculada no aparelho;{aparelhoCritico.Segmento.Pressure:F2} mca");
                // The trailing note marks fixtures whose name matched no table entry and so were
                // checked against the 5 kPa default, about 0.51 mca.
                sb.AppendLine($"Pressao minima do aparelho;{aparelhoCritico.PressaoMinimaMca:F2} mca ({aparelhoCritico.PressaoMinimaKpa:F0} kPa){(aparelhoCritico.TabelaEncontrada ? "" : " — aparelho fora da tabela, piso generico adotado")}");
                // A negative margin is tagged as not meeting the requirement. For example, 0.30
                // mca computed against a 10 kPa (1.02 mca) minimum gives -0.72.
                sb.AppendLine($"Folga no aparelho critico;{aparelhoCritico.FolgaMca:F2} mca{(aparelhoCritico.FolgaMca < 0 ? " — NAO ATENDE" : "")}");
            }
            else
            {
                // The CSV always carries this line, with N/A when no consumption point qualifies,
                // whereas the HTML summary simply omits the fixture card.
                sb.AppendLine("Aparelho critico (menor folga);N/A — nenhum ponto de consumo identificado");
            }

            // ---- Avisos ----
            var avisos = _ColetarAvisos(resultado);
            // The section heading is written only when at least one warning exists, and numbering
            // restarts at 1 here.
            if (avisos.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("AVISOS");
                int n = 1;
                foreach (var a in avisos)
                {
                    // Warning texts can include element names and free text, so they are sanitised
                    // like every other text column.
                    sb.AppendLine($"{n};{_CsvSafe(a)}");
                    n++;
                }
            }

            // ---- Aparelhos sem dado confirmado (estimado / nao identificado) ----
            // Seção condicional: só aparece quando há aparelho que NÃO teve a
            // vazão confirmada (estimada pela altura ou não identificada).
            var problematicos = _CargasProblematicas(cargas);
            // The list is empty whenever cargas is null, which is always the case when the call
            // comes through GenerateExcel.
            if (problematicos.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("ELEMENTOS NAO IDENTIFICADOS");
                sb.AppendLine("Aparelho;Fonte da vazao;Vazao (L/s);Observacao");
                foreach (var v in problematicos)
                {
                    // A fixture without a name is listed as "(sem nome)" so the first column is
                    // never blank. Several messages for one fixture are joined with " | " into a
                    // single cell.
                    sb.AppendLine($"{_CsvSafe(string.IsNullOrEmpty(v.Aparelho) ? "(sem nome)" : v.Aparelho)};" +
                                  $"{_FonteLegivel(v.Fonte)};" +
                                  $"{v.VazaoLs:F3};" +
                                  $"{_CsvSafe(string.Join(" | ", v.Avisos ?? new List<string>()))}");
                }
            }

            // ---- Detalhamento da rede ----
            if (_allNodes.Count > 0)
            {
                // These counts come from the node list given to the constructor, not from the
                // result's segments, so they can differ from the number of segment rows.
                sb.AppendLine();
                sb.AppendLine("DETALHAMENTO DA REDE");
                sb.AppendLine($"Total de nos;{_allNodes.Count}");
                sb.AppendLine($"Endpoints;{_allNodes.Count(n => n.IsEndpoint)}");
                sb.AppendLine($"Sources;{_allNodes.Count(n => n.IsSource)}");
                // Only non-empty classifications form groups, sorted alphabetically. Nodes without
                // a classification are counted in the totals above but appear in no system line.
                var systemGroups = _allNodes
                    .Where(n => !string.IsNullOrEmpty(n.SystemClassification))
                    .Select(n => n.SystemClassification)
                    .Distinct()
                    .OrderBy(s => s);
                foreach (var sys in systemGroups)
                {
                    // Counting uses exact string equality, the same rule Distinct applied, so
                    // classifications differing only in case appear as separate systems.
                    var count = _allNodes.Count(n => n.SystemClassification == sys);
                    sb.AppendLine($"Sistema {sys};{count} elementos");
                }
            }

            // ---- Observações do usuário ----
            if (!string.IsNullOrEmpty(_notes))
            {
                sb.AppendLine();
                sb.AppendLine("NOTAS");
                // Line breaks in the notes are flattened to spaces, so the whole text stays in one
                // CSV row.
                sb.AppendLine(_CsvSafe(_notes));
            }

            // ---- Notas normativas (fixas) ----
            sb.AppendLine();
            // This block is always written, even when every optional section above was skipped.
            sb.AppendLine("NOTAS NORMATIVAS");
            sb.AppendLine(_CsvSafe(NOTA_NORMATIVA_PESOS));
            sb.AppendLine(_CsvSafe(NOTA_NORMATIVA_LEQ));

            // UTF-8 com BOM para Excel detectar acentos corretamente
            var encoding = new UTF8Encoding(true);
            // The content is written in one call only after every section has been built. An
            // exception while building therefore leaves any existing file at this path untouched.
            File.WriteAllText(filePath, sb.ToString(), encoding);
        }

        // ===========================================================
        //  GenerateHtmlReport — relatório completo e imprimível
        // ===========================================================

        /// <summary>
        /// Gera um relatório HTML completo do dimensionamento, pronto para
        /// impressão (CSS @media print + page-break-inside: avoid).
        /// </summary>
        /// <param name="resultado">Resultado do dimensionamento.</param>
        /// <param name="config">Configuração usada no cálculo (pode ser null).</param>
        /// <param name="filePath">Caminho do arquivo .html.</param>
        /// <param name="cargas">Atribuição de vazões usada no cálculo. Quando
        /// informados, os aparelhos com vazão ESTIMADA pela altura ou NÃO
        /// IDENTIFICADOS entram na seção de avisos do relatório.</param>
        public void GenerateHtmlReport(DimensionamentoResult resultado,
                                       ConfigDH config,
                                       string filePath,
                                       List<VazaoAtribuida> cargas = null)
        {
            // Same validation as the CSV, but the extension is left as given.
            if (resultado == null) throw new ArgumentNullException(nameof(resultado));
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("Caminho do arquivo nao pode ser vazio.");

            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var sb = new StringBuilder();

            // ---- HEAD + CSS ----
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang=\"pt-BR\">");
            sb.AppendLine("<head>");
            // The declared charset matches the UTF-8 encoding passed when the file is written at
            // the end.
            sb.AppendLine("<meta charset=\"UTF-8\" />");
            sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\" />");
            // Every text that comes from the model passes through _EscapeHtml. Numbers are
            // inserted directly because their formatting produces no markup characters.
            sb.AppendLine($"<title>Dimensionamento Hidraulico - {_EscapeHtml(_doc != null ? _doc.Title : "Projeto")}</title>");
            sb.AppendLine("<style>");
            // Styles are embedded in the page, so the file renders and prints on its own without
            // an external stylesheet.
            sb.AppendLine(_GetCssStyles());
            sb.AppendLine("</style>");
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");

            // ---- Header ----
            sb.AppendLine("<header>");
            sb.AppendLine("  <div class=\"header-bar\">");
            sb.AppendLine("    <h1>Dimensionamento Hidraulico</h1>");
            sb.AppendLine("    <span class=\"brand\">RaltaTix Studio BIM</span>");
            sb.AppendLine("  </div>");
            sb.AppendLine("</header>");

            // ---- Projeto e data ----
            sb.AppendLine("<section class=\"project-info\">");
            sb.AppendLine("  <h2>Informacoes do Projeto</h2>");
            sb.AppendLine("  <table class=\"info-table\">");
            sb.AppendLine($"    <tr><td class=\"label\">Projeto:</td><td>{_EscapeHtml(_doc != null ? _doc.Title : "N/A")}</td></tr>");
            sb.AppendLine($"    <tr><td class=\"label\">Data do Calculo:</td><td>{DateTime.Now:dd/MM/yyyy HH:mm}</td></tr>");
            // This count equals the number of rows in the detailed table below.
            sb.AppendLine($"    <tr><td class=\"label\">Total de Trechos:</td><td>{resultado.Segments.Count}</td></tr>");
            sb.AppendLine("  </table>");
            sb.AppendLine("</section>");

            // ---- Premissas de cálculo ----
            _AppendPremissasHtml(sb, resultado, config);

            // ---- Resumo ----
            var aparelhoCritico = _AcharAparelhoCritico(resultado);
            sb.AppendLine("<section class=\"summary\">");
            sb.AppendLine("  <h2>Resumo</h2>");
            sb.AppendLine("  <div class=\"summary-cards\">");
            // Each card is one value plus a label. Adding card-warning or card-critical to the
            // class list only changes its colours through the rules in _GetCssStyles.
            sb.AppendLine($"    <div class=\"card\"><span class=\"card-value\">{resultado.TotalHeadLoss:F2}</span><span class=\"card-label\">Perda Total (mca)</span></div>");
            sb.AppendLine($"    <div class=\"card{(resultado.MinPressure < PMIN_PADRAO_KPA ? " card-warning" : "")}\"><span class=\"card-value\">{resultado.MinPressure:F2}</span><span class=\"card-label\">Pressao Minima (mca)</span></div>");
            // Uses the same 3.0 m/s ceiling that _LimiteVelocidadeEfetivo applies per segment.
            sb.AppendLine($"    <div class=\"card{(resultado.MaxVelocity > 3.0 ? " card-warning" : "")}\"><span class=\"card-value\">{resultado.MaxVelocity:F2}</span><span class=\"card-label\">Velocidade Maxima (m/s)</span></div>");
            var nodeName = "N/A";
            if (resultado.CriticalPoint != null && resultado.CriticalPoint.Node != null)
                nodeName = resultado.CriticalPoint.Node.ElementName ?? "N/A";
            sb.AppendLine($"    <div class=\"card card-critical\"><span class=\"card-value\">{_EscapeHtml(nodeName)}</span><span class=\"card-label\">No de Menor Pressao</span></div>");
            // The fixture card appears only when a consumption point was found; in that case the
            // CSV prints an N/A line instead.
            if (aparelhoCritico != null)
            {
                sb.AppendLine($"    <div class=\"card card-critical\"><span class=\"card-value\">{_EscapeHtml(aparelhoCritico.NomeAparelho)}</span><span class=\"card-label\">Aparelho Critico — folga {aparelhoCritico.FolgaMca:F2} mca (Pmin {aparelhoCritico.PressaoMinimaMca:F2} mca)</span></div>");
            }
            sb.AppendLine("  </div>");
            sb.AppendLine("</section>");

            // ---- Tabela detalhada ----
            sb.AppendLine("<section class=\"data-section\">");
            sb.AppendLine("  <h2>Detalhamento por Trecho</h2>");
            // The header has 16 columns. Unlike the CSV there is no separate limit column, because
            // the limit is shown inside the velocity cell. There is also no text column for the
            // critical flag, because row colour conveys it.
            sb.AppendLine("  <table class=\"data-table\">");
            sb.AppendLine("    <thead>");
            sb.AppendLine("      <tr>");
            sb.AppendLine("        <th>#</th>");
            sb.AppendLine("        <th>Elemento</th>");
            sb.AppendLine("        <th>Categoria</th>");
            sb.AppendLine("        <th>Material</th>");
            sb.AppendLine("        <th>DN (mm)</th>");
            sb.AppendLine("        <th>Di (mm)</th>");
            sb.AppendLine("        <th>L (m)</th>");
            sb.AppendLine("        <th>Leq (m)</th>");
            sb.AppendLine("        <th>Q (L/s)</th>");
            sb.AppendLine("        <th>v (m/s)</th>");
            sb.AppendLine("        <th>J (m/m)</th>");
            sb.AppendLine("        <th>hf (mca)</th>");
            sb.AppendLine("        <th>hk (mca)</th>");
            sb.AppendLine("        <th>hT (mca)</th>");
            sb.AppendLine("        <th>&#916;z (m)</th>");
            sb.AppendLine("        <th>P (mca)</th>");
            sb.AppendLine("      </tr>");
            sb.AppendLine("    </thead>");
            sb.AppendLine("    <tbody>");

            int idx = 1;
            foreach (var seg in resultado.Segments)
            {
                var elemName = seg.Node != null ? (seg.Node.ElementName ?? "N/A") : "N/A";
                var category = seg.Node != null ? (seg.Node.Category ?? "") : "";
                var material = _MaterialLegivel(seg.Material);
                bool criticalSeg = resultado.CriticalPoint != null
                                   && ReferenceEquals(seg, resultado.CriticalPoint);
                bool ehAparelho = aparelhoCritico != null && ReferenceEquals(seg, aparelhoCritico.Segmento);

                // A segment that is both the lowest-pressure node and the critical fixture gets
                // only the fixture class, so the row shows red rather than orange.
                string rowClass = "";
                if (ehAparelho) rowClass = " class=\"fixture-critical-row\"";
                else if (criticalSeg) rowClass = " class=\"critical-row\"";

                sb.AppendLine($"      <tr{rowClass}>");
                sb.AppendLine($"        <td>{idx}</td>");
                sb.AppendLine($"        <td class=\"elem-name\">{_EscapeHtml(elemName)}</td>");
                sb.AppendLine($"        <td>{_EscapeHtml(category)}</td>");
                sb.AppendLine($"        <td>{_EscapeHtml(material)}</td>");
                sb.AppendLine($"        <td>{seg.Diameter:F1}</td>");
                sb.AppendLine($"        <td>{seg.InternalDiameter:F1}</td>");
                sb.AppendLine($"        <td>{seg.Length:F2}</td>");
                sb.AppendLine($"        <td>{seg.EquivalentLength:F2}</td>");
                sb.AppendLine($"        <td>{seg.FlowRate:F4}</td>");
                // The cell carries both the value and its effective limit, e.g. "2.10 / lim 3.00".
                sb.AppendLine($"        <td>{_FormatVelocityCell(seg)}</td>");
                sb.AppendLine($"        <td>{seg.UnitHeadLoss:F5}</td>");
                sb.AppendLine($"        <td>{seg.HeadLoss:F4}</td>");
                sb.AppendLine($"        <td>{seg.LocalLosses:F4}</td>");
                sb.AppendLine($"        <td>{seg.TotalLoss:F4}</td>");
                sb.AppendLine($"        <td>{_Desnivel(seg):F2}</td>");
                // Pressure colouring uses fixed thresholds of 10 and 5 mca, independent of the
                // fixture minimum used in the critical-fixture search.
                sb.AppendLine($"        <td>{_FormatPressureCell(seg.Pressure)}</td>");
                sb.AppendLine("      </tr>");
                idx++;
            }

            sb.AppendLine("    </tbody>");
            sb.AppendLine("  </table>");
            sb.AppendLine("</section>");

            // ---- Avisos ----
            var avisos = _ColetarAvisos(resultado);
            // Same list as the CSV warnings, rendered as bullet items instead of numbered rows.
            if (avisos.Count > 0)
            {
                sb.AppendLine("<section class=\"avisos\">");
                sb.AppendLine("  <h2>Avisos</h2>");
                sb.AppendLine("  <ul>");
                foreach (var a in avisos)
                {
                    sb.AppendLine($"    <li>{_EscapeHtml(a)}</li>");
                }
                sb.AppendLine("  </ul>");
                sb.AppendLine("</section>");
            }

            // ---- Elementos sem dado confirmado (estimado pela altura / não identificado) ----
            var problematicos = _CargasProblematicas(cargas);
            if (problematicos.Count > 0)
            {
                sb.AppendLine("<section class=\"data-section\">");
                sb.AppendLine("  <h2>Elementos nao identificados</h2>");
                sb.AppendLine("  <table class=\"data-table\">");
                // Same four columns as the CSV section, with the source translated by
                // _FonteLegivel.
                sb.AppendLine("    <thead><tr><th>Aparelho</th><th>Fonte da vazao</th><th>Q (L/s)</th><th>Observacao</th></tr></thead>");
                sb.AppendLine("    <tbody>");
                foreach (var v in problematicos)
                {
                    sb.AppendLine("      <tr>");
                    sb.AppendLine($"        <td class=\"elem-name\">{_EscapeHtml(string.IsNullOrEmpty(v.Aparelho) ? "(sem nome)" : v.Aparelho)}</td>");
                    sb.AppendLine($"        <td>{_EscapeHtml(_FonteLegivel(v.Fonte))}</td>");
                    sb.AppendLine($"        <td>{v.VazaoLs:F3}</td>");
                    sb.AppendLine($"        <td class=\"elem-name\">{_EscapeHtml(string.Join(" | ", v.Avisos ?? new List<string>()))}</td>");
                    sb.AppendLine("      </tr>");
                }
                sb.AppendLine("    </tbody>");
                sb.AppendLine("  </table>");
                sb.AppendLine("</section>");
            }

            // ---- Notas do Usuário (quando preenchidas no campo Observações) ----
            if (!string.IsNullOrEmpty(_notes))
            {
                sb.AppendLine("<section class=\"notes\">");
                sb.AppendLine("  <h2>Observacoes</h2>");
                // The notes are escaped and placed in one paragraph; line breaks in them are not
                // converted to <br>, so the browser collapses them into spaces.
                sb.AppendLine($"  <p>{_EscapeHtml(_notes)}</p>");
                sb.AppendLine("</section>");
            }

            // ---- Footer ----
            sb.AppendLine("<footer>");
            // string.Format reuses argument 0, so date and time come from a single DateTime.Now
            // reading. The earlier "Data do Calculo" row reads the clock separately and can differ
            // by a minute at a boundary.
            sb.AppendLine(string.Format("  <p>Relatorio gerado em {0:dd/MM/yyyy} as {0:HH:mm} por <strong>RaltaTix Studio BIM</strong></p>", DateTime.Now));
            sb.AppendLine($"  <p class=\"disclaimer\">{_EscapeHtml(NOTA_NORMATIVA_PESOS)}</p>");
            sb.AppendLine($"  <p class=\"disclaimer\">{_EscapeHtml(NOTA_NORMATIVA_LEQ)}</p>");
            sb.AppendLine("  <p class=\"disclaimer\">Os resultados devem ser verificados por profissional habilitado conforme NBR 5626.</p>");
            sb.AppendLine("</footer>");

            sb.AppendLine("</body>");
            sb.AppendLine("</html>");

            // As in the CSV, nothing is written until the whole page has been built.
            File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
        }

        // ===========================================================
        //  Blocos auxiliares para GenerateCsv / GenerateHtmlReport
        // ===========================================================

        /// <summary>
        /// Anexa ao builder CSV o bloco de PREMISSAS DE CÁLCULO e o bloco
        /// MATERIAIS USADOS (rugosidades dos materiais efetivamente usados no cálculo).
        /// </summary>
        private void _AppendPremissasCsv(StringBuilder sb,
                                         DimensionamentoResult resultado,
                                         ConfigDH config)
        {
            // Called before the segment table, so assumptions and materials appear at the top of
            // the file.
            sb.AppendLine("PREMISSAS DE CALCULO");
            sb.AppendLine($"Metodo de perda de carga;{_MethodToString(resultado.Method)}");
            sb.AppendLine($"Metodo de vazao;{_CsvSafe(_DescricaoMetodoVazao(config))}");
            // Initial pressure is read from the result, not from the configuration, so it is the
            // value stored with that calculation.
            sb.AppendLine($"Pressao inicial;{resultado.InitialPressure:F2} mca");
            // With a null config these rows report defaults: 20 °C, and the radius of a freshly
            // created ConfigDH.
            sb.AppendLine($"Temperatura da agua;{_TemperaturaAgua(config):F1} C");
            sb.AppendLine($"Raio de ligacao virtual;{_RaioVirtualMm(config):F0} mm");
            sb.AppendLine($"Comprimentos equivalentes;{_CsvSafe(NOTA_NORMATIVA_LEQ)}");
            sb.AppendLine();

            // Computed separately in the CSV and HTML paths, once per generated file.
            var materiais = _MateriaisUsados(resultado, config);
            if (materiais.Count > 0)
            {
                sb.AppendLine("MATERIAIS USADOS");
                sb.AppendLine("Material;Rugosidade absoluta (mm);C Hazen-Williams");
                foreach (var m in materiais)
                {
                    // Roughness values are already formatted text and contain no semicolons; a C
                    // of zero or less prints as "-".
                    sb.AppendLine($"{_CsvSafe(m.Nome)};{m.Rugosidades};{(m.CoefC > 0 ? m.CoefC.ToString("F0") : "-")}");
                }
                sb.AppendLine();
            }
        }

        /// <summary>
        /// Anexa ao builder HTML o bloco de PREMISSAS DE CÁLCULO e a tabela
        /// MATERIAIS USADOS.
        /// </summary>
        private void _AppendPremissasHtml(StringBuilder sb,
                                          DimensionamentoResult resultado,
                                          ConfigDH config)
        {
            sb.AppendLine("<section class=\"project-info\">");
            sb.AppendLine("  <h2>Premissas de Calculo</h2>");
            sb.AppendLine("  <table class=\"info-table\">");
            sb.AppendLine($"    <tr><td class=\"label\">Metodo de perda de carga:</td><td>{_EscapeHtml(_MethodToString(resultado.Method))}</td></tr>");
            sb.AppendLine($"    <tr><td class=\"label\">Metodo de vazao:</td><td>{_EscapeHtml(_DescricaoMetodoVazao(config))}</td></tr>");
            sb.AppendLine($"    <tr><td class=\"label\">Pressao inicial:</td><td>{resultado.InitialPressure:F2} mca</td></tr>");
            sb.AppendLine($"    <tr><td class=\"label\">Temperatura da agua:</td><td>{_TemperaturaAgua(config):F1} &#176;C</td></tr>");
            sb.AppendLine($"    <tr><td class=\"label\">Raio de ligacao virtual:</td><td>{_RaioVirtualMm(config):F0} mm</td></tr>");
            sb.AppendLine($"    <tr><td class=\"label\">Comprimentos equivalentes:</td><td>{_EscapeHtml(NOTA_NORMATIVA_LEQ)}</td></tr>");
            sb.AppendLine("  </table>");

            var materiais = _MateriaisUsados(resultado, config);
            if (materiais.Count > 0)
            {
                sb.AppendLine("  <table class=\"data-table\" style=\"width:auto; margin-top:10px;\">");
                sb.AppendLine("    <thead><tr><th>Material</th><th>Rugosidade absoluta (mm)</th><th>C Hazen-Williams</th></tr></thead>");
                sb.AppendLine("    <tbody>");
                foreach (var m in materiais)
                {
                    // Same columns and "-" rule as the CSV materials block.
                    sb.AppendLine($"      <tr><td>{_EscapeHtml(m.Nome)}</td><td>{_EscapeHtml(m.Rugosidades)}</td><td>{(m.CoefC > 0 ? m.CoefC.ToString("F0") : "-")}</td></tr>");
                }
                sb.AppendLine("    </tbody>");
                sb.AppendLine("  </table>");
            }
            sb.AppendLine("</section>");
        }

        /// <summary>
        /// Agrupa os materiais realmente usados no cálculo (pelo nome do material
        /// do trecho) e coleta suas rugosidades distintas e o coeficiente C de
        /// Hazen-Williams. Quando a configuração não fornece C, usa o valor
        /// padrão do material.
        /// </summary>
        private List<_MaterialUsado> _MateriaisUsados(DimensionamentoResult resultado, ConfigDH config)
        {
            // Grouped by each segment's raw material string, sorted by that string; segments with
            // no material are left out entirely.
            var lista = new List<_MaterialUsado>();
            try
            {
                var grupos = resultado.Segments
                    .Where(s => !string.IsNullOrEmpty(s.Material))
                    .GroupBy(s => s.Material)
                    .OrderBy(g => g.Key);

                foreach (var g in grupos)
                {
                    // Distinct roughness values within one material are listed in ascending order.
                    // For example, segments with 0.0015, 0.0020 and 0.0015 give "0.0015 / 0.0020".
                    var rugosidades = g.Select(s => s.Roughness)
                                       .Distinct()
                                       .OrderBy(r => r)
                                       .Select(r => r.ToString("F4"))
                                       .ToList();

                    double coefC = 0;
                    // C is looked up only when the material string parses as a PipeMaterial value;
                    // otherwise it stays 0 and the report shows "-".
                    if (Enum.TryParse<PipeMaterial>(g.Key, out var mat))
                    {
                        // A positive configured C wins. A thrown lookup or a value of zero or less
                        // falls through to the material's built-in Hazen-Williams coefficient.
                        try { coefC = ConfigDHManager.CoefC(config, mat); }
                        catch { coefC = 0; }
                        if (coefC <= 0)
                        {
                            coefC = PipeMaterialExtensions.GetHazenWilliamsC(mat);
                        }
                    }

                    lista.Add(new _MaterialUsado
                    {
                        Nome = _MaterialLegivel(g.Key),
                        Rugosidades = string.Join(" / ", rugosidades),
                        CoefC = coefC
                    });
                }
            }
            catch
            {
                // silencioso
            }
            // An exception anywhere stops the scan and returns the materials gathered so far. If
            // that is none, the materials table is omitted.
            return lista;
        }

        /// <summary>
        /// Localiza o APARELHO crítico pela menor folga (pressão calculada no
        /// aparelho menos a pressão mínima NORMATIVA dele em mca).
        /// Diferente do "No de Menor Pressão", que é o nó da rede com o
        /// menor valor numérico. Retorna null se não houver ponto de consumo.
        /// </summary>
        private _AparelhoCritico _AcharAparelhoCritico(DimensionamentoResult resultado)
        {
            // Holds the candidate with the smallest margin seen so far; it stays null until the
            // first consumption point is found.
            _AparelhoCritico melhor = null;
            try
            {
                foreach (var seg in resultado.Segments)
                {
                    var node = seg.Node;
                    if (node == null) continue;

                    // Ponto de consumo: categoria de aparelho OU folha da rede (sem filhos)
                    var categoria = node.Category ?? "";
                    // The category test is a case-insensitive substring match, so any category
                    // containing "fixture" or "hidrossanit" qualifies regardless of case.
                    bool ehCategoriaAparelho =
                        categoria.IndexOf("fixture", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        categoria.IndexOf("hidrossanit", StringComparison.OrdinalIgnoreCase) >= 0;
                    // A leaf counts only when its segment carries flow, so a dead-end branch with
                    // zero flow is not treated as a fixture.
                    bool ehFolhaComVazao = node.IsLeaf && seg.FlowRate > 0;
                    if (!ehCategoriaAparelho && !ehFolhaComVazao) continue;

                    var nomeAparelho = node.ElementName ?? "";
                    FixtureHydraulicData dados = null;
                    // A lookup that throws is treated the same as no match, so the fixture falls
                    // back to the default minimum.
                    try { dados = FixtureHydraulicTable.FindByName(nomeAparelho); }
                    catch { dados = null; }
                    // The table's MinPressure is treated as kPa and converted with KPA_PARA_MCA;
                    // for example, 10 kPa becomes about 1.02 mca.
                    double pressaoMinimaKpa = dados != null ? dados.MinPressure : PMIN_PADRAO_KPA;
                    double pressaoMinimaMca = pressaoMinimaKpa * KPA_PARA_MCA;
                    // Example: 3.00 mca computed at a fixture with a 10 kPa minimum gives a margin
                    // of 3.00 − 1.02 = 1.98 mca.
                    double folga = seg.Pressure - pressaoMinimaMca;

                    // The strict comparison keeps the earlier segment when two margins are equal.
                    if (melhor == null || folga < melhor.FolgaMca)
                    {
                        melhor = new _AparelhoCritico
                        {
                            Segmento = seg,
                            NomeAparelho = string.IsNullOrEmpty(nomeAparelho) ? "(sem nome)" : nomeAparelho,
                            PressaoMinimaKpa = pressaoMinimaKpa,
                            PressaoMinimaMca = pressaoMinimaMca,
                            FolgaMca = folga,
                            TabelaEncontrada = dados != null
                        };
                    }
                }
            }
            catch
            {
                // silencioso
            }
            // If an exception interrupts the scan, the best candidate found before it is still
            // returned.
            return melhor;
        }

        /// <summary>Coleta os avisos gerais e os avisos por trecho.</summary>
        private List<string> _ColetarAvisos(DimensionamentoResult resultado)
        {
            var avisos = new List<string>();
            try
            {
                // General warnings come first, then segment warnings in segment order; null or
                // empty strings are dropped.
                if (resultado.AvisosGerais != null)
                {
                    foreach (var a in resultado.AvisosGerais)
                        if (!string.IsNullOrEmpty(a)) avisos.Add(a);
                }

                // idx advances for every segment, with or without warnings, so it always equals
                // that segment's row number in the tables.
                int idx = 1;
                foreach (var seg in resultado.Segments)
                {
                    if (seg.Avisos != null && seg.Avisos.Count > 0)
                    {
                        var nomeElem = seg.Node != null ? (seg.Node.ElementName ?? "N/A") : "N/A";
                        foreach (var a in seg.Avisos)
                            if (!string.IsNullOrEmpty(a)) avisos.Add($"Trecho {idx} ({nomeElem}): {a}");
                    }
                    idx++;
                }
            }
            catch
            {
                // silencioso
            }
            // On an exception, the warnings collected up to that point are still reported.
            return avisos;
        }

        /// <summary>
        /// Filtra da lista de cargas atribuídas só os aparelhos que NÃO
        /// tiveram a vazão confirmada: estimada pela altura na atribuição
        /// (<see cref="FonteVazao.AlturaEstimada"/>) ou não identificada
        /// (<see cref="FonteVazao.NaoIdentificado"/>). Retorna lista
        /// vazia quando a atribuição não foi fornecida ou não há
        /// pendências — aí a seção "Elementos não identificados" não é
        /// renderizada.
        /// </summary>
        private List<VazaoAtribuida> _CargasProblematicas(List<VazaoAtribuida> cargas)
        {
            var lista = new List<VazaoAtribuida>();
            // A null list and a list with no unconfirmed entries give the same empty result, which
            // suppresses the section in both formats.
            if (cargas == null) return lista;
            foreach (var v in cargas)
            {
                if (v == null) continue;
                // Only these two sources count as unconfirmed; every other source, Manual
                // included, is left out.
                if (v.Fonte == FonteVazao.AlturaEstimada || v.Fonte == FonteVazao.NaoIdentificado)
                {
                    lista.Add(v);
                }
            }
            return lista;
        }

        /// <summary>Nome legível da fonte de vazão do aparelho (seção Elementos não identificados).</summary>
        private string _FonteLegivel(FonteVazao fonte)
        {
            switch (fonte)
            {
                case FonteVazao.ParametroElemento: return "Parametro do elemento";
                case FonteVazao.VazaoConector: return "Vazao no conector";
                case FonteVazao.NomeAparelho: return "Nome casou com a tabela";
                case FonteVazao.AlturaEstimada: return "ESTIMADA pela altura";
                case FonteVazao.Manual: return "Digitada pelo usuario";
                case FonteVazao.NaoIdentificado: return "NAO IDENTIFICADO";
                // Any value not listed here prints as its enum name instead of throwing.
                default: return fonte.ToString();
            }
        }

        /// <summary>Temperatura da água usada no cálculo (padrão 20 °C).</summary>
        private double _TemperaturaAgua(ConfigDH config)
        {
            return config == null ? 20.0 : config.TemperaturaC;
        }

        /// <summary>Raio de busca virtual usado na montagem da rede (padrão da configuração).</summary>
        private double _RaioVirtualMm(ConfigDH config)
        {
            // A null config reads the default from a new ConfigDH, so the reported default follows
            // whatever that class initialises.
            return config == null ? new ConfigDH().RaioBuscaMm : config.RaioBuscaMm;
        }

        /// <summary>Descrição textual do método de vazão configurado.</summary>
        private string _DescricaoMetodoVazao(ConfigDH config)
        {
            // With no config, the description assumes the weights method with coefficient 0.3.
            var metodo = config != null ? config.MetodoVazao : MetodoVazao.Pesos;
            double c = config != null ? config.CoeficientePesos : 0.3;
            if (metodo == MetodoVazao.SomaVazoes)
                return "Soma direta das vazoes dos pontos de consumo";
            // The "0.##" format drops trailing zeros: 0.30 prints as 0.3 and 0.25 as 0.25, with
            // the decimal mark taken from the current culture.
            return $"Pesos relativos NBR 5626 (Q = {c:0.##} x raiz da soma dos pesos)";
        }

        // ===========================================================
        //  Utilitários de formatação / escape
        // ===========================================================

        private double _Desnivel(HydraulicSegment seg)
        {
            try
            {
                // Elevation of this node minus its parent's. For example, a node at 3.20 m under a
                // parent at 0.50 m gives 2.70; a root node or any exception gives 0.
                if (seg.Node != null && seg.Node.Parent != null)
                {
                    return seg.Node.ElevationM - seg.Node.Parent.ElevationM;
                }
            }
            catch { /* silencioso */ }
            return 0.0;
        }

        /// <summary>
        /// Limite de velocidade efetivo do trecho (VelocityLimit),
        /// limitado a 3,0 m/s (também usado quando ausente ou inválido).
        /// </summary>
        private double _LimiteVelocidadeEfetivo(HydraulicSegment seg)
        {
            double limit = seg.VelocityLimit;
            // Example: a limit of 2.5 stays 2.5, while 0, negative values or 4.0 become 3.0.
            if (limit <= 0 || limit > 3.0) limit = 3.0;
            return limit;
        }

        /// <summary>Formata a célula de velocidade destacando vel > limite.</summary>
        private string _FormatVelocityCell(HydraulicSegment seg)
        {
            double limit = _LimiteVelocidadeEfetivo(seg);
            // The highlight follows the segment's own VelocityOk flag, not a comparison with the
            // limit printed beside it.
            string velText = seg.VelocityOk
                ? $"{seg.Velocity:F2}"
                : $"<span class=\"velocity-high\">{seg.Velocity:F2}</span>";
            return $"{velText} <span class=\"velocity-limit\">/ lim {limit:F2}</span>";
        }

        /// <summary>Nome amigável do material para exibição.</summary>
        private string _MaterialLegivel(string material)
        {
            if (string.IsNullOrEmpty(material)) return "";
            // Underscores become spaces, e.g. "A_B" becomes "A B"; the same conversion feeds both
            // the segment rows and the materials table.
            return material.Replace("_", " ");
        }

        /// <summary>Bloco CSS do relatório HTML — estilo premium RaltaTix + impressão A4.</summary>
        private string _GetCssStyles()
        {
            // The generators reference class names defined here: card-warning, card-critical,
            // critical-row, fixture-critical-row, pressure-* and velocity-*. Renaming one means
            // changing the matching string in the builder code. In the print block,
            // print-color-adjust makes the header bar and table headings keep their background
            // colours on paper.
            return @"
            * { margin: 0; padding: 0; box-sizing: border-box; }
            body {
                font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif;
                font-size: 13px;
                color: #333;
                background: #fff;
                padding: 20px 30px;
                line-height: 1.5;
            }
            .header-bar {
                background: #1E50A0;
                color: #fff;
                padding: 18px 24px;
                display: flex;
                justify-content: space-between;
                align-items: center;
                border-radius: 4px 4px 0 0;
                margin-bottom: 0;
            }
            .header-bar h1 { font-size: 20px; font-weight: 600; }
            .brand { font-size: 13px; opacity: 0.85; letter-spacing: 0.5px; }
            h2 {
                font-size: 15px;
                color: #1E50A0;
                border-bottom: 2px solid #1E50A0;
                padding-bottom: 4px;
                margin: 24px 0 12px 0;
            }
            .project-info { margin-top: 0; }
            .info-table { border-collapse: collapse; }
            .info-table td { padding: 3px 12px 3px 0; }
            .info-table .label { font-weight: 600; color: #555; min-width: 180px; }
            .summary-cards {
                display: flex;
                gap: 16px;
                flex-wrap: wrap;
                margin: 12px 0;
            }
            .card {
                background: #F0F4FA;
                border: 1px solid #C8D6E8;
                border-radius: 6px;
                padding: 14px 20px;
                min-width: 160px;
                text-align: center;
            }
            .card-value { display: block; font-size: 22px; font-weight: 700; color: #1E50A0; }
            .card-label { display: block; font-size: 11px; color: #666; margin-top: 4px; text-transform: uppercase; letter-spacing: 0.3px; }
            .card-warning {
                background: #FFF3E0;
                border-color: #FFB74D;
            }
            .card-warning .card-value { color: #E65100; }
            .card-critical {
                background: #FFEBEE;
                border-color: #EF9A9A;
            }
            .card-critical .card-value { color: #C62828; font-size: 14px; }
            .data-table {
                border-collapse: collapse;
                width: 100%;
                font-size: 12px;
                margin: 8px 0;
            }
            .data-table th {
                background: #1E50A0;
                color: #fff;
                padding: 8px 6px;
                text-align: center;
                font-weight: 600;
                font-size: 11px;
                white-space: nowrap;
            }
            .data-table td {
                padding: 6px;
                text-align: center;
                border-bottom: 1px solid #E0E0E0;
            }
            .data-table td.elem-name { text-align: left; max-width: 200px; overflow: hidden; text-overflow: ellipsis; }
            .data-table tbody tr:nth-child(even) { background: #F8FAFC; }
            .data-table tbody tr:hover { background: #E8EEF6; }
            .critical-row { background: #FFF3E0 !important; }
            .critical-row td { color: #BF360C; font-weight: 600; }
            .fixture-critical-row { background: #FFEBEE !important; }
            .fixture-critical-row td { color: #C62828; font-weight: 600; }
            .pressure-ok { color: #2E7D32; }
            .pressure-low { color: #E65100; font-weight: 600; }
            .pressure-critical { color: #C62828; font-weight: 700; }
            .velocity-high { color: #E65100; font-weight: 600; }
            .velocity-limit { color: #888; font-size: 10px; }
            .avisos ul { margin: 8px 0 8px 20px; }
            .avisos li { background: #FFFDE7; border-left: 4px solid #FDD835; padding: 6px 10px; margin-bottom: 4px; list-style-position: inside; }
            .notes { margin-top: 20px; }
            .notes p { background: #FFFDE7; border-left: 4px solid #FDD835; padding: 10px 14px; }
            footer {
                margin-top: 30px;
                padding-top: 12px;
                border-top: 1px solid #CCC;
                font-size: 11px;
                color: #888;
                text-align: center;
            }
            footer .disclaimer { font-style: italic; margin-top: 4px; font-size: 10px; }
            @media print {
                body { padding: 10px; font-size: 11px; }
                .header-bar { -webkit-print-color-adjust: exact; print-color-adjust: exact; }
                .data-table th { -webkit-print-color-adjust: exact; print-color-adjust: exact; }
                .summary-cards { page-break-inside: avoid; }
                .data-section { page-break-before: auto; }
            }";
        }

        /// <summary>Formata célula de pressão com cor semafórica.</summary>
        private string _FormatPressureCell(double pressure)
        {
            string cssClass;
            // Example: 12.40 gives pressure-ok, 7.00 gives pressure-low and 4.99 gives
            // pressure-critical. Exactly 10.0 and 5.0 fall into the higher band.
            if (pressure >= 10.0) cssClass = "pressure-ok";
            else if (pressure >= 5.0) cssClass = "pressure-low";
            else cssClass = "pressure-critical";
            return $"<span class=\"{cssClass}\">{pressure:F2}</span>";
        }

        private string _EscapeHtml(string text)
        {
            // Null and empty both produce an empty string, so callers need no null check.
            if (string.IsNullOrEmpty(text)) return "";
            // "&" must be replaced first. Otherwise the "&" inside the entities added by the later
            // replacements would be escaped again (e.g. "<" would end up as "&amp;lt;").
            return text
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&#39;");
        }

        /// <summary>Sanitiza texto para CSV (remove ';' e quebras de linha).</summary>
        private string _CsvSafe(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Commas replace semicolons so the content survives but cannot open a new column; no
            // quoting is used. For example, "Bloco A; terreo" becomes "Bloco A, terreo".
            return text.Replace(";", ",").Replace("\r", " ").Replace("\n", " ");
        }

        private string _MethodToString(HydraulicMethod method)
        {
            // Any method not listed prints its enum name.
            switch (method)
            {
                case HydraulicMethod.HazenWilliams: return "Hazen-Williams";
                case HydraulicMethod.FairWhippleHsiao: return "Fair-Whipple-Hsiao";
                case HydraulicMethod.DarcyWeisbach: return "Darcy-Weisbach";
                default: return method.ToString();
            }
        }

        /// <summary>Material usado no cálculo (nome + rugosidades + C de Hazen-Williams).</summary>
        private class _MaterialUsado
        {
            public string Nome;
            /// <summary>
            /// Already-formatted roughness values joined with " / "; CoefC of zero or less means no
            /// coefficient is known and prints as "-".
            /// </summary>
            public string Rugosidades;
            public double CoefC;
        }

        /// <summary>Aparelho crítico calculado pela menor folga de pressão.</summary>
        private class _AparelhoCritico
        {
            /// <summary>
            /// The instance taken from the result's Segments list, compared by reference when the
            /// generators mark rows.
            /// </summary>
            public HydraulicSegment Segmento;
            public string NomeAparelho;
            public double PressaoMinimaKpa;
            public double PressaoMinimaMca;
            /// <summary>
            /// Negative when the computed pressure is below the fixture's minimum.
            /// </summary>
            public double FolgaMca;
            /// <summary>
            /// False when the name matched no table entry and the 5 kPa default was used.
            /// </summary>
            public bool TabelaEncontrada;
        }
    }
}
