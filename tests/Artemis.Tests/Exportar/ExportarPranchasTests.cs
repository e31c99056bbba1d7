/*
 * Exercises the sheet exporters: the PDF bold fix for Bahnschrift text and the file naming of the
 * PDF and DWG exporters. _PdfComTexto writes a one-page PDF whose only font is a hand-built
 * WinAnsi TrueType dictionary and whose content stream is given as raw operators.
 * PdfNegritoBahnschrift.Corrigir is called on that file, and _Conteudo reads page 0's content back
 * as text for substring checks. _Projeto builds a fake Revit project with a Cliente parameter and
 * two sheets. The naming tests export it through PdfExporter and DwgExporter into a fresh
 * temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using ExportarPranchas;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Artemis.Tests.Exportar
{
    public class ExportarPranchasTests
    {
        private static string _Pasta()
        {
            // A new folder on every call, named with 8 hex digits of a GUID; it is not deleted
            // afterwards.
            string p = Path.Combine(Path.GetTempPath(), "ArtemisTesteEP_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(p);
            return p;
        }

        // Uma página com uma fonte simples (WinAnsi) e o conteúdo dado, escrita com o PDFsharp.
        private static string _PdfComTexto(string pasta, string baseFont, string conteudo)
        {
            string caminho = Path.Combine(pasta, "folha.pdf");
            var doc = new PdfDocument();
            var page = doc.AddPage();
            var fonte = new PdfDictionary(doc);
            fonte.Elements.SetName("/Type", "/Font");
            fonte.Elements.SetName("/Subtype", "/TrueType");
            fonte.Elements.SetName("/BaseFont", baseFont);
            fonte.Elements.SetName("/Encoding", "/WinAnsiEncoding");
            // The font dictionary is added as an indirect object so the page's /F1 entry can point
            // to it by reference.
            doc.Internals.AddObject(fonte);
            var fontes = new PdfDictionary(doc);
            fontes.Elements["/F1"] = fonte.Reference;
            var recursos = new PdfDictionary(doc);
            recursos.Elements["/Font"] = fontes;
            page.Elements["/Resources"] = recursos;
            // Latin1 maps each char to one byte, so escapes such as \347 reach the stream exactly
            // as written.
            page.Contents.AppendContent().CreateStream(Encoding.Latin1.GetBytes(conteudo));
            doc.Save(caminho);
            return caminho;
        }

        private static string _Conteudo(string caminho)
        {
            // Each content element may be a reference or the dictionary itself; its unfiltered
            // stream is decoded with Latin1 and all of them are joined in order.
            using (var doc = PdfReader.Open(caminho, PdfDocumentOpenMode.Import))
                return string.Concat(doc.Pages[0].Contents.Elements.Select(e =>
                    Encoding.Latin1.GetString((((e as PdfReference)?.Value ?? e) as PdfDictionary).Stream.UnfilteredValue)));
        }

        [Fact]
        public void Negrito_Bahnschrift_engrossa_e_sobe_as_acentuadas_das_palavras_em_maiusculas()
        {
            string pasta = _Pasta();
            // "INSTALAçãO" (o Todas maiúsculas deixou ç e ã minúsculas) e "água" (minúscula de verdade).
            string pdf = _PdfComTexto(pasta, "/Bahnschrift,Bold", "BT /F1 10 Tf 0 0 1 rg 72 700 Td (INSTALA\\347\\343O) Tj [(\\341gua)] TJ ET");

            var r = PdfNegritoBahnschrift.Corrigir(pdf, "", true, true);

            Assert.Null(r.Erro);
            Assert.True(r.Gravado);
            // One word is corrected, with two letters raised: \347 becomes \307 and \343 becomes
            // \303, while "água" keeps \341 because its word is lowercase.
            Assert.Equal(1, r.AcentosPalavras);
            Assert.Equal(2, r.AcentosLetras);
            string c = _Conteudo(pdf);
            Assert.Contains("(INSTALA\\307\\303O)", c);
            Assert.Contains("(\\341gua)", c);
            // A stroke colour copied from the fill, a 0.3 line width and text render mode 2 (fill,
            // then stroke) make the glyphs thicker.
            Assert.Contains("0 0 1 RG 0.3 w 2 Tr", c);
            // Two pieces must be thickened, the same count as the Tj and the TJ in the stream.
            Assert.Equal(2, r.TrechosEngrossados);
        }

        [Fact]
        public void Pagina_sem_Bahnschrift_fica_como_estava()
        {
            string pasta = _Pasta();
            string pdf = _PdfComTexto(pasta, "/Arial", "BT /F1 10 Tf 72 700 Td (INSTALA\\347\\343O) Tj ET");
            byte[] antes = File.ReadAllBytes(pdf);

            var r = PdfNegritoBahnschrift.Corrigir(pdf, "", true, true);

            Assert.False(r.Gravado);
            // With no Bahnschrift font nothing is written and the file's bytes stay identical.
            Assert.Equal(antes, File.ReadAllBytes(pdf));
        }

        private static (Document, List<ViewSheet>) _Projeto()
        {
            var doc = new Document();
            doc.ProjectInformation = doc.Adicionar(new ProjectInfo { Name = "Edificio Sol" });
            doc.ProjectInformation.DefinirParametro("Cliente", StorageType.String).Set("ACME");
            var folhas = new List<ViewSheet>
            {
                doc.Adicionar(new ViewSheet { SheetNumber = "H-01", Name = "Agua fria" }),
                doc.Adicionar(new ViewSheet { SheetNumber = "H-02", Name = "Esgoto/Pluvial" }),
            };
            return (doc, folhas);
        }

        [Fact]
        public void Pdf_por_prancha_sai_com_o_nome_do_padrao()
        {
            var (doc, folhas) = _Projeto();
            string pasta = _Pasta();
            var cfg = new ExportSettings { PdfTextoDwgNaEscala = false };

            // True gives one file per sheet. For H-02, {numero} gives H-02, {nome_folha} gives
            // Esgoto_Pluvial with the slash replaced and {proj:Cliente} gives ACME. The unknown
            // {inexistente} leaves no trailing " - ".
            PdfExporter.Export(doc, folhas, pasta, "{numero} - {nome_folha} - {proj:Cliente} - {inexistente}", true, cfg);

            var nomes = Directory.GetFiles(pasta, "*.pdf").Select(Path.GetFileName).OrderBy(n => n).ToList();
            Assert.Equal(new[] { "H-01 - Agua fria - ACME.pdf", "H-02 - Esgoto_Pluvial - ACME.pdf" }, nomes);
        }

        [Fact]
        public void Pdf_combinado_e_dwg_por_prancha_chegam_aos_exportadores_do_Revit()
        {
            var (doc, folhas) = _Projeto();
            string pasta = _Pasta();
            var cfg = new ExportSettings { PdfTextoDwgNaEscala = false, DwgMaiusculasAcentuadas = false };

            // False gives one combined PDF named from the first sheet: "Edificio Sol H-01
            // (Combinado).pdf".
            PdfExporter.Export(doc, folhas, pasta, "{projeto} {numero}", false, cfg);
            // The second sheet's DWG goes into the given DWG subfolder as H-02.dwg, and that path
            // is returned.
            string dwg = DwgExporter.ExportarParaPasta(doc, folhas[1], pasta, "{numero}", cfg, Path.Combine(pasta, "DWG"));

            Assert.True(File.Exists(Path.Combine(pasta, "Edificio Sol H-01 (Combinado).pdf")));
            Assert.Equal(Path.Combine(pasta, "DWG", "H-02.dwg"), dwg);
            Assert.True(File.Exists(dwg));
        }
    }
}
