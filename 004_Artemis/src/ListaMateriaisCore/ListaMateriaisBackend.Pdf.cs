using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Autodesk.Revit.DB;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;


namespace ListaMateriaisCore
{
    public static partial class ListaMateriaisBackend
    {
        /// <summary>
        /// Desenha uma LM (uma secção: PAVIMENTOS, EQUIPAMENTOS ou TOTAL GERAL) a partir de uma NOVA página PDF,
        /// quebrando em várias páginas dentro da própria secção conforme necessário.
        /// </summary>
        /// <param name="primeiraSecaoDoDocumento">true na PRIMEIRA secção do PDF — é ela que carrega o
        /// bloco de título "Lista de Materiais / Projeto / Gerado em / notas" no topo da sua primeira
        /// página. As demais secções começam direto no nome da secção.</param>
        /// <param name="nomeSecao">"PAVIMENTOS", "EQUIPAMENTOS" ou "TOTAL GERAL".</param>
        /// <param name="linhas">Linhas da secção.</param>
        private static void _RenderizarSecao(
            PdfDocument docOut,
            PdfPage paginaFundoTemplate,
            string titulo,
            string nomeSecao,
            List<ResumoLM> linhas,
            bool primeiraSecaoDoDocumento,
            PdfEstilo estilo,
            ListaMateriaisConfig cfg)
        {
            // Layout de tabela sequencial (linha por linha, quebra de página limpa quando falta espaço):
            // itens alinhados em colunas Material | Unidade | Qtd e total da secção ao final.
            // Fontes e cores vêm do config.
            XFont fonteTitulo = _TentarFonte(estilo.FonteFamilia, estilo.TamanhoTitulo, XFontStyleEx.Bold);
            XFont fonteSubInfo = _TentarFonte(estilo.FonteFamilia, estilo.FonteTamanhoLinhas, XFontStyleEx.Regular);
            XFont fonteSecao = _TentarFonte(estilo.FonteFamilia, estilo.TamanhoSecao, XFontStyleEx.Bold);
            XFont fonteHeader = _TentarFonte(estilo.FonteFamilia, estilo.TamanhoHeader, XFontStyleEx.Bold);
            XFont fonteLinha = _TentarFonte(estilo.FonteFamilia, estilo.FonteTamanhoLinhas, XFontStyleEx.Regular);
            XFont fonteLinhaBd = _TentarFonte(estilo.FonteFamilia, estilo.FonteTamanhoLinhas, XFontStyleEx.Bold);
            // The result is thrown away; only the fonts that are assigned are used when drawing.
            _ =_TentarFonte(estilo.FonteFamilia, estilo.TamanhoRodape, XFontStyleEx.Regular);

            XSolidBrush brushAzul = new XSolidBrush(_HexParaXColor(estilo.CorHeader));
            XSolidBrush brushAzulEscuro = new XSolidBrush(_HexParaXColor(estilo.CorTitulo));
            XSolidBrush brushTotal = new XSolidBrush(_HexParaXColor(estilo.CorTotal));
            XSolidBrush brushCategoria = new XSolidBrush(_HexParaXColor(estilo.CorCategoria));
            XSolidBrush brushZebra = new XSolidBrush(_HexParaXColor(estilo.CorHachura));
            XSolidBrush brushVermelho = new XSolidBrush(XColor.FromArgb(200, 60, 60));
            XSolidBrush brushTexto = new XSolidBrush(XColor.FromArgb(30, 58, 106));
            XSolidBrush brushItem = new XSolidBrush(_HexParaXColor(estilo.CorTexto));
            XSolidBrush brushHeaderTxt = new XSolidBrush(_HexParaXColor(estilo.HeaderTexto));
            XSolidBrush brushCatTxt = new XSolidBrush(_HexParaXColor(estilo.CategoriaTexto));
            XSolidBrush brushTotalTxt = new XSolidBrush(_HexParaXColor(estilo.TotalTexto));

            // As linhas são desenhadas em sequência. Se faltar espaço no fim da página, a página é
            // fechada e outra é criada, com o nome da secção "(cont.)" e o cabeçalho da tabela
            // refeitos no topo, até todo o conteúdo ser desenhado.

            // Estado de paginação da secção
            int indiceLinha = 0;
            int paginasDaSecao = 0;
            int totalLinhas = linhas.Count;

            // The "paginasDaSecao == 0" term forces at least one page, so an empty section still
            // gets its name, table header and a zero TOTAL instead of vanishing from the document.
            while (indiceLinha < totalLinhas || paginasDaSecao == 0)
            {
                // Each page is a copy of the template page, so its size and background come from
                // paginaFundoTemplate.
                PdfPage novaPagina = docOut.AddPage(paginaFundoTemplate);
                double larguraPag = novaPagina.Width.Point;
                double alturaPag = novaPagina.Height.Point;
                const double margem = 55;
                double larguraUtil = larguraPag - margem - margem;

                using (XGraphics gfx = XGraphics.FromPdfPage(novaPagina))
                {
                    // Content starts 110pt below the top of the page, leaving the area above it
                    // free for the background template header.
                    double y = 110;

                    // Título do documento (só na PRIMEIRA página da PRIMEIRA secção).
                    if (primeiraSecaoDoDocumento && paginasDaSecao == 0)
                    {
                        gfx.DrawString("Lista de Materiais", fonteTitulo, brushAzulEscuro, new XPoint(margem, y));
                        y += 22;
                        gfx.DrawString("Projeto: " + titulo, fonteSubInfo, brushTexto, new XPoint(margem, y));
                        y += 11;
                        gfx.DrawString("Gerado em " + DateTime.Now.ToString("dd/MM/yyyy HH:mm", BR), fonteSubInfo, brushTexto, new XPoint(margem, y));
                        if (_MarcadosQueEntraram.Count > 0)
                        {
                            y += 11;
                            gfx.DrawString(_NotaMarcados(), fonteSubInfo, brushTexto, new XPoint(margem, y));
                        }
                        if (_ExcluidosPorMarcador.Count > 0)
                        {
                            y += 11;
                            gfx.DrawString(_NotaExcluidos(), fonteSubInfo, brushTexto, new XPoint(margem, y));
                        }
                        // Volume geral — só quando NÃO há secção TOTAL GERAL
                        if (!_TemTotalGeral && _VolumesTotais.Count > 0)
                        {
                            string volumesTxt = _NotaVolumes();
                            if (!string.IsNullOrEmpty(volumesTxt))
                            {
                                y += 11;
                                gfx.DrawString(volumesTxt, fonteSubInfo, brushTexto, new XPoint(margem, y));
                            }
                        }
                        y += 18;
                    }

                    // Nome da secção da LM (repetido com "(cont.)" nas páginas de continuação)
                    string nomeSecaoExibido = nomeSecao + (paginasDaSecao > 0 ? "  (cont.)" : "");
                    gfx.DrawString(nomeSecaoExibido, fonteSecao, brushAzul, new XPoint(margem, y));
                    y += 16;

                    // Colunas da tabela
                    double xMaterial = margem;
                    // The 0.65 / 0.15 / 0.20 split fills exactly larguraUtil. Changing one share
                    // means changing another so the columns do not overlap or leave a gap.
                    double colMaterial = larguraUtil * 0.65;   // Material / Peça
                    double colUnidade = larguraUtil * 0.15;    // Unidade
                    double colQtd = larguraUtil * 0.20;        // Quantidade
                    gfx.DrawRectangle(brushAzul, xMaterial, y, larguraUtil, 20);
                    gfx.DrawString("Material / Peça", fonteHeader, brushHeaderTxt,
                        new XRect(xMaterial + 6, y, colMaterial - 6, 20), XStringFormats.CenterLeft);
                    gfx.DrawString("Unidade", fonteHeader, brushHeaderTxt,
                        new XRect(xMaterial + colMaterial, y, colUnidade, 20), XStringFormats.Center);
                    gfx.DrawString("Quantidade", fonteHeader, brushHeaderTxt,
                        new XRect(xMaterial + colMaterial + colUnidade, y, colQtd, 20), XStringFormats.Center);
                    y += 22;

                    // Linhas de conteúdo — seqüenciais: a próxima linha começa onde a anterior terminou;
                    // quando o final da página é atingido, cortamos o loop e criamos uma página de
                    // continuação para o restante.
                    double yLimite = alturaPag - 80 - 48;
                    double yInicioItens = y;
                    int zebraIndex = 0;
                    string categoriaAnterior = null;

                    while (indiceLinha < totalLinhas)
                    {
                        ResumoLM item = linhas[indiceLinha];
                        // A description starting with "[FALTA" marks an item in shortage. Its
                        // description is drawn bold in red, while unit and quantity keep the
                        // normal font and brush.
                        bool semEstoque = item.Descricao != null && item.Descricao.StartsWith("[FALTA");
                        XFont fonteRow = semEstoque ? fonteLinhaBd : fonteLinha;
                        XBrush brushRow = semEstoque ? brushVermelho : brushItem;

                        // The wrap width is 12pt narrower than the column: 6pt left indent plus
                        // 6pt right margin.
                        List<string> linhasDesc = _QuebrarTextoEmLinhas(gfx, _DescricaoComAngulo(item), fonteRow, colMaterial - 12);
                        // Each wrapped line of the description takes 14pt, with a minimum of one
                        // line even when the wrap returns nothing.
                        double alturaItem = Math.Max(14, linhasDesc.Count * 14);

                        // Cabeçalho de categoria (quando MostrarCategoria está ativa e a categoria muda) —
                        // o seu espaço é reservado no mesmo teste de quebra da linha.
                        string categoriaAtual = item.Categoria ?? "Sem categoria";
                        // cfg can be null here and then categories are never shown.
                        // _GerarPdfContinuo reads cfg.MostrarCategoria directly and needs a
                        // non-null cfg.
                        bool precisaCabecalho = cfg != null && cfg.MostrarCategoria && categoriaAtual != categoriaAnterior;
                        double alturaCabecalho = precisaCabecalho ? 19 : 0;

                        // O primeiro item de uma página é sempre desenhado, mesmo que não caiba, para
                        // garantir que a paginação avance.
                        bool primeiroItemNovaPagina = (zebraIndex == 0 && y <= yInicioItens + 0.5);

                        // The row and its category band are tested together, so a band is never
                        // left alone at the bottom of a page with its first row on the next one.
                        if (y + alturaItem + alturaCabecalho > yLimite && !primeiroItemNovaPagina)
                        {
                            break;  // sai do while para criar a página seguinte
                        }

                        if (precisaCabecalho)
                        {
                            string nomeCat = item.Categoria ?? "Sem categoria";
                            gfx.DrawRectangle(brushCategoria, xMaterial, y, larguraUtil, 16);
                            gfx.DrawString(nomeCat, fonteHeader, brushCatTxt,
                                new XRect(xMaterial + 8, y, larguraUtil - 16, 16), XStringFormats.CenterLeft);
                            y += 19;
                            categoriaAnterior = nomeCat;
                            // Resetting to 0 makes the first row after each band unshaded. The
                            // reset also clears the first-item-of-page condition, which only
                            // matters before a row is drawn.
                            zebraIndex = 0;    // zebra recomeça dentro da nova categoria
                        }

                        // Linha zebrada + texto da descrição + unidade + quantidade
                        if (zebraIndex % 2 == 1)
                        {
                            gfx.DrawRectangle(brushZebra, xMaterial, y - 1, larguraUtil, alturaItem);
                        }

                        for (int i = 0; i < linhasDesc.Count; i++)
                        {
                            gfx.DrawString(linhasDesc[i], fonteRow, brushRow,
                                new XPoint(xMaterial + 6, y + 10 + i * 14));
                        }

                        gfx.DrawString(_FormatarUnidade(item, cfg), fonteLinha, brushItem,
                            new XRect(xMaterial + colMaterial, y, colUnidade, alturaItem), XStringFormats.Center);
                        gfx.DrawString(_FormatarQtd(item, cfg, BR), fonteLinha, brushItem,
                            new XRect(xMaterial + colMaterial + colUnidade, y, colQtd, alturaItem), XStringFormats.Center);

                        y += alturaItem;
                        indiceLinha++;
                        zebraIndex++;
                    }

                    // TOTAL DA SECÇÃO — só quando TODAS as linhas da seção foram desenhadas. Se a seção
                    // continua numa página de continuação, o TOTAL vai para o final da última página.
                    if (indiceLinha >= totalLinhas)
                    {
                        _TotaisMetricos(linhas, cfg, out double totalMetrico, out int qtdMetrica);
                        // The volume is summed only for rows whose unit is exactly "m³". A row
                        // that writes the unit differently falls into the count sum on the next
                        // line.
                        double volTotal = linhas.Where(l => l.Unidade == "m³").Sum(l => l.Quantidade);
                        // Units other than "m" and "m³" are summed as counts and truncated to int.
                        // For example, 2.5 + 3 in a count unit gives 5.
                        int qtdTotal = (int)linhas.Where(l => l.Unidade != "m" && l.Unidade != "m³").Sum(l => l.Quantidade);

                        // _FormatarTotalSecao can return several lines separated by '\n'. Each one
                        // takes 14pt and the band grows to fit: three lines give max(20, 3*14+4) =
                        // 46pt.
                        string[] linhasTotal = _FormatarTotalSecao(totalMetrico, qtdTotal, cfg, volTotal, qtdMetrica).Split('\n');
                        double alturaTotal = Math.Max(20, linhasTotal.Length * 14 + 4);

                        y += 2;
                        gfx.DrawRectangle(brushTotal, xMaterial, y, larguraUtil, alturaTotal);
                        gfx.DrawString("TOTAL: " + nomeSecao, fonteHeader,
                            brushTotalTxt, new XRect(xMaterial + 6, y, colMaterial - 12, alturaTotal), XStringFormats.CenterLeft);
                        gfx.DrawString("-", fonteHeader, brushTotalTxt,
                            new XRect(xMaterial + colMaterial, y, colUnidade, alturaTotal), XStringFormats.Center);
                        double yTotalTexto = y + 4;
                        for (int i = 0; i < linhasTotal.Length; i++)
                        {
                            gfx.DrawString(linhasTotal[i], fonteHeader, brushTotalTxt,
                                new XRect(xMaterial + colMaterial + colUnidade, yTotalTexto + i * 14, colQtd, 14), XStringFormats.Center);
                        }
                        y += alturaTotal;

                        // Nota de volume global — só na seção TOTAL GERAL, após o total
                        if (nomeSecao != null && nomeSecao.IndexOf("TOTAL GERAL", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            string volumesNota = _NotaVolumes();
                            if (!string.IsNullOrEmpty(volumesNota))
                            {
                                y += 12;
                                gfx.DrawString(volumesNota, fonteSubInfo, brushTexto, new XPoint(margem, y));
                                y += 6;
                            }
                        }
                    }
                }

                // Counting pages after the drawing on this page finishes decides "(cont.)" and
                // whether the title block is drawn on the next page.
                paginasDaSecao++;

            }
        }

        // Gera o PDF num fluxo contínuo: pavimentos e itens seguem em sequência e a página só é
        // quebrada quando o espaço se esgota, repetindo o cabeçalho da tabela no topo da nova página.
        private static void _GerarPdfContinuo(
            PdfDocument docOut,
            PdfPage paginaFundoTemplate,
            string titulo,
            Dictionary<string, List<ResumoLM>> dados,
            PdfEstilo estilo,
            ListaMateriaisConfig cfg)
        {
            // Fontes e cores vêm do PdfEstilo.
            XFont fonteTitulo = _TentarFonte(estilo.FonteFamilia, estilo.TamanhoTitulo, XFontStyleEx.Bold);
            XFont fonteSubInfo = _TentarFonte(estilo.FonteFamilia, estilo.FonteTamanhoLinhas, XFontStyleEx.Regular);
            XFont fonteHeader = _TentarFonte(estilo.FonteFamilia, estilo.TamanhoHeader, XFontStyleEx.Bold);
            XFont fonteLinha = _TentarFonte(estilo.FonteFamilia, estilo.FonteTamanhoLinhas, XFontStyleEx.Regular);
            XFont fonteLinhaBd = _TentarFonte(estilo.FonteFamilia, estilo.FonteTamanhoLinhas, XFontStyleEx.Bold);
            XFont fontePav = _TentarFonte(estilo.FonteFamilia, estilo.TamanhoSecao, XFontStyleEx.Bold);

            XSolidBrush brushAzul = new XSolidBrush(_HexParaXColor(estilo.CorHeader));
            XSolidBrush brushAzulEscuro = new XSolidBrush(_HexParaXColor(estilo.CorTitulo));
            XSolidBrush brushTotal = new XSolidBrush(_HexParaXColor(estilo.CorTotal));
            XSolidBrush brushCategoria = new XSolidBrush(_HexParaXColor(estilo.CorCategoria));
            XSolidBrush brushZebra = new XSolidBrush(_HexParaXColor(estilo.CorHachura));
            XSolidBrush brushVermelho = new XSolidBrush(XColor.FromArgb(200, 60, 60));
            XSolidBrush brushTexto = new XSolidBrush(XColor.FromArgb(30, 58, 106));
            XSolidBrush brushItem = new XSolidBrush(_HexParaXColor(estilo.CorTexto));
            XSolidBrush brushHeaderTxt = new XSolidBrush(_HexParaXColor(estilo.HeaderTexto));
            XSolidBrush brushCatTxt = new XSolidBrush(_HexParaXColor(estilo.CategoriaTexto));
            XSolidBrush brushTotalTxt = new XSolidBrush(_HexParaXColor(estilo.TotalTexto));

            // ----------------------------------------------------------------------------------------------------------
            // Estado do canvas atual. NovaPagina fecha o XGraphics anterior e abre um novo sobre a página recém-adicio-
            // nada, recriando a variável `gfx` referenciada pelo escopo.
            // ----------------------------------------------------------------------------------------------------------
            PdfPage paginaAtual = null;
            XGraphics gfx = null;
            double y = 0;
            double larguraPag = 0, alturaPag = 0, larguraUtil = 0;
            double xMaterial = 55, colMaterial = 0, colUnidade = 0, colQtd = 0;
            bool primeiraPagina = true;
            string ultimaCategoriaDesenhada = null;
            int zebraIndex = 0;

            // Cria nova página do PDF, reabre o XGraphics a partir dela, dimensiona e reinicia o estado de layout.
            void NovaPagina()
            {
                // Primeiro limpa o gráfico de desenho anterior, se houver
                if (gfx != null)
                {
                    // PDFsharp allows only one open XGraphics per page at a time; the previous one
                    // is disposed before a new page is drawn on.
                    gfx.Dispose();
                }
                paginaAtual = docOut.AddPage(paginaFundoTemplate);
                gfx = XGraphics.FromPdfPage(paginaAtual);
                larguraPag = paginaAtual.Width.Point;
                alturaPag = paginaAtual.Height.Point;
                larguraUtil = larguraPag - 55 - 55;
                xMaterial = 55;
                colMaterial = larguraUtil * 0.65;
                colUnidade = larguraUtil * 0.15;
                colQtd = larguraUtil * 0.20;
                y = 110;

                // Título + data de geração + notas/marcados só na primeira página; o estado de
                // categoria e zebra recomeça a cada página
                if (primeiraPagina)
                {
                    gfx.DrawString("Lista de Materiais", fonteTitulo, brushAzulEscuro, new XPoint(xMaterial, y));
                    y += 22;
                    gfx.DrawString("Projeto: " + titulo, fonteSubInfo, brushTexto, new XPoint(xMaterial, y));
                    y += 11;
                    gfx.DrawString("Gerado em " + DateTime.Now.ToString("dd/MM/yyyy HH:mm", BR), fonteSubInfo, brushTexto, new XPoint(xMaterial, y));
                    if (_MarcadosQueEntraram.Count > 0)
                    {
                        y += 11;
                        gfx.DrawString(_NotaMarcados(), fonteSubInfo, brushTexto, new XPoint(xMaterial, y));
                    }
                    if (_ExcluidosPorMarcador.Count > 0)
                    {
                        y += 11;
                        gfx.DrawString(_NotaExcluidos(), fonteSubInfo, brushTexto, new XPoint(xMaterial, y));
                    }
                    // Volume geral — quando NÃO há TOTAL GERAL
                    if (!_TemTotalGeral && _VolumesTotais.Count > 0)
                    {
                        string volumesTxt = _NotaVolumes();
                        if (!string.IsNullOrEmpty(volumesTxt))
                        {
                            y += 11;
                            gfx.DrawString(volumesTxt, fonteSubInfo, brushTexto, new XPoint(xMaterial, y));
                        }
                    }
                    y += 18;
                    primeiraPagina = false;
                }
                // Category and zebra are reset on every new page, so DesenharLinha repeats the
                // category band at the top of the continuation page.
                ultimaCategoriaDesenhada = null;
                zebraIndex = 0;
            }

            // Limite Y (80pt antes do fim da página) a partir do qual o conteúdo passa para uma nova página
            double YLimite() { return alturaPag - 80; }
            // Uses <=, so content ending exactly at the limit stays on the current page.
            bool Cabe(double altura) { return y + altura <= YLimite(); }

            // Cabeçalho da tabela (Material / Unidade / Quantidade) reconstruído na página corrente após uma
            // quebra — cada página nova repete os títulos para leitura independente.
            void DesenharHeaderTabela()
            {
                gfx.DrawRectangle(brushAzul, xMaterial, y, larguraUtil, 20);
                gfx.DrawString("Material / Peça", fonteHeader, brushHeaderTxt,
                    new XRect(xMaterial + 6, y, colMaterial - 6, 20), XStringFormats.CenterLeft);
                gfx.DrawString("Unidade", fonteHeader, brushHeaderTxt,
                    new XRect(xMaterial + colMaterial, y, colUnidade, 20), XStringFormats.Center);
                gfx.DrawString("Quantidade", fonteHeader, brushHeaderTxt,
                    new XRect(xMaterial + colMaterial + colUnidade, y, colQtd, 20), XStringFormats.Center);
                y += 22;
            }

            // Faixa de separação de pavimento (nome do pavimento em destaque).
            void DesenharFaixaPavimento(string nomePav)
            {
                gfx.DrawRectangle(brushAzul, xMaterial, y, larguraUtil, 24);
                gfx.DrawString(nomePav, fontePav, brushHeaderTxt,
                    new XRect(xMaterial + 10, y, larguraUtil - 20, 24), XStringFormats.CenterLeft);
                y += 28;
            }

            // Faixa de categoria (agrupa um conjunto de materiais da mesma categoria)
            void DesenharFaixaCategoria(string nomeCat)
            {
                gfx.DrawRectangle(brushCategoria, xMaterial, y, larguraUtil, 16);
                gfx.DrawString(nomeCat, fonteHeader, brushCatTxt,
                    new XRect(xMaterial + 8, y, larguraUtil - 16, 16), XStringFormats.CenterLeft);
                y += 19;
                ultimaCategoriaDesenhada = nomeCat;
                zebraIndex = 0;    // zebra começa de novo dentro da nova categoria
            }

            // Desenha uma linha de material — altura variável conforme o número de linhas da descrição
            void DesenharLinha(ResumoLM item)
            {
                bool semEstoque = item.Descricao != null && item.Descricao.StartsWith("[FALTA");
                XFont fonteRow = semEstoque ? fonteLinhaBd : fonteLinha;
                XBrush brushRow = semEstoque ? brushVermelho : brushItem;

                List<string> linhas = _QuebrarTextoEmLinhas(gfx, _DescricaoComAngulo(item), fonteRow, colMaterial - 12);
                double alturaItem = Math.Max(14, linhas.Count * 14);

                // Reserva o espaço da faixa de categoria no mesmo teste de quebra (quando a categoria muda antes desta linha).
                string categoriaAtual = item.Categoria ?? "Sem categoria";
                bool mudouCategoria = cfg.MostrarCategoria && categoriaAtual != ultimaCategoriaDesenhada;
                double alturaCatExtra = mudouCategoria ? 19 : 0;

                // The test covers the row and its possible band together, but it has no exception
                // for the first row of a page. A row taller than a whole page still creates a
                // single new page and is drawn past the limit.
                if (!Cabe(alturaItem + alturaCatExtra))
                {
                    NovaPagina();
                    DesenharHeaderTabela();
                    // Na página nova a faixa de categoria é repetida
                    if (cfg.MostrarCategoria)
                    {
                        // The band after a break uses the current row's category even when it did
                        // not change, so the reader sees the group on the new page. mudouCategoria
                        // is cleared to avoid drawing it twice.
                        DesenharFaixaCategoria(categoriaAtual);
                        mudouCategoria = false;
                    }
                }

                // Faixa se a categoria mudou
                if (mudouCategoria)
                {
                    DesenharFaixaCategoria(categoriaAtual);
                }

                // Linha Zebrada
                if (zebraIndex % 2 == 1)
                {
                    gfx.DrawRectangle(brushZebra, xMaterial, y - 1, larguraUtil, alturaItem);
                }

                for (int i = 0; i < linhas.Count; i++)
                {
                    gfx.DrawString(linhas[i], fonteRow, brushRow, new XPoint(xMaterial + 6, y + 10 + i * 14));
                }

                gfx.DrawString(_FormatarUnidade(item, cfg), fonteLinha, brushItem,
                    new XRect(xMaterial + colMaterial, y, colUnidade, alturaItem), XStringFormats.Center);
                gfx.DrawString(_FormatarQtd(item, cfg, BR), fonteLinha, brushItem,
                    new XRect(xMaterial + colMaterial + colUnidade, y, colQtd, alturaItem), XStringFormats.Center);

                y += alturaItem;
                zebraIndex++;
            }

            // Faixa com os totais do pavimento (incluindo o volume se houver)
            void DesenharTotalPavimento(string nomePav, List<ResumoLM> linhas)
            {
                _TotaisMetricos(linhas, cfg, out double totalMetrico, out int qtdMetrica);
                double volTotal = linhas.Where(l => l.Unidade == "m³").Sum(l => l.Quantidade);
                int qtdTotal = (int)linhas.Where(l => l.Unidade != "m" && l.Unidade != "m³").Sum(l => l.Quantidade);

                string[] linhasTotal = _FormatarTotalSecao(totalMetrico, qtdTotal, cfg, volTotal, qtdMetrica).Split('\n');
                double alturaTotal = Math.Max(20, linhasTotal.Length * 14 + 4);

                // The extra 4pt covers the 2pt gap drawn above the band plus a small margin.
                if (!Cabe(alturaTotal + 4))
                {
                    NovaPagina();
                    DesenharHeaderTabela();
                }

                y += 2;
                gfx.DrawRectangle(brushTotal, xMaterial, y, larguraUtil, alturaTotal);
                gfx.DrawString("TOTAL: " + nomePav, fonteHeader, brushTotalTxt,
                    new XRect(xMaterial + 6, y, colMaterial - 12, alturaTotal), XStringFormats.CenterLeft);
                gfx.DrawString("-", fonteHeader, brushTotalTxt,
                    new XRect(xMaterial + colMaterial, y, colUnidade, alturaTotal), XStringFormats.Center);
                for (int i = 0; i < linhasTotal.Length; i++)
                {
                    gfx.DrawString(linhasTotal[i], fonteHeader, brushTotalTxt,
                        new XRect(xMaterial + colMaterial + colUnidade, y + 4 + i * 14, colQtd, 14), XStringFormats.Center);
                }
                y += alturaTotal;
            }

            // CORPO PRINCIPAL -------------------------------------------------------

            NovaPagina();
            DesenharHeaderTabela();

            bool primeiroPavimento = true;
            foreach (var kv in dados)
            {
                // Nova página caso o pavimento comece muito perto do rodapé da página
                if (!Cabe(62))
                {
                    NovaPagina();
                    DesenharHeaderTabela();
                }

                // Folga entre pavimentos
                if (!primeiroPavimento)
                {
                    y += 6;
                }
                primeiroPavimento = false;

                DesenharFaixaPavimento(kv.Key);
                // Each floor restarts category grouping even when the previous floor ended in the
                // same category, so its first band is always drawn.
                ultimaCategoriaDesenhada = null;
                zebraIndex = 0;

                foreach (ResumoLM item in kv.Value)
                {
                    DesenharLinha(item);
                }

                DesenharTotalPavimento(kv.Key, kv.Value);
            }

            // The graphics of the last page are never closed by NovaPagina and need disposing
            // here.
            if (gfx != null)
            {
                gfx.Dispose();
            }
        }

        // Corta o texto com "..." para que caiba na largura máxima.
        private static string _TruncarParaLargura(XGraphics gfx, string texto, XFont fonte, double larguraMax)
        {
            // null and empty both return "", never null.
            if (string.IsNullOrEmpty(texto)) { return ""; }
            if (gfx.MeasureString(texto, fonte).Width <= larguraMax) { return texto; }

            string loop = texto;
            // It drops one character at a time until text plus "..." fits. It stops at one
            // character, so a very narrow width can still return something wider than larguraMax.
            while (loop.Length > 1 && gfx.MeasureString((loop + "..."), fonte).Width > larguraMax)
            {
                loop = loop.Substring(0, loop.Length - 1);
            }

            return loop + "...";
        }
    }
}
